namespace Buddies.Evolution.Organism
{
    // Friendship between buddies: bonds grow from shared bouts and talk, fade slowly,
    // and a buddy holds only so many. Friends pass words to each other in earshot.
    public static class World2DKin
    {
        public const int    MAX_FRIENDS = 8;
        public const double FRIEND      = 60.0;   // bond >= this is a friend
        public const double BOND_MAX    = 255.0;
        public const double BOND_BOUT   = 24.0;   // a mutual bout, counted when it ENDS
        public const double BOND_TALK   = 0.5;    // a bout-buddy says "play" in earshot
        public const double BOND_ADDRESS= 1.5;    // heard being addressed by name (+0.5 base)
        public const double BOND_LESSON = 2.0;    // a real lesson heard from a friend
        public const double BOND_MEET   = 4.0;    // each NEW encounter with a friend resumed
        public const double BOND_FADE   = 0.0015; // per Fade call
        public const double TALK_U = 10.0;
        public const int    TALK_COOL = 120;
        public const int    PARTING_ROUNDS = 48;  // showing-cooldown span meaning goodbye again
        public const int    MEETING_BIOTICKS = 12;// meeting window

        // Friends a buddy can hold: at least 8. A vivarium grows it to residents - 1,
        // elsewhere to half the residents. Read-only - no record change.
        public static int MaxFriends(Sim sim)
        {
            ValeShared v = (sim != null && sim.World != null) ? sim.World.Shared : null;
            int n = (v != null) ? v.Residents.Count : 0;
            // Both branches floor at MAX_FRIENDS. With 20 residents, a vivarium allows 19 friends
            // and elsewhere 10; with 6 residents, both allow 8.
            if (v != null && v.Vivarium) return (n - 1 <= MAX_FRIENDS) ? MAX_FRIENDS : n - 1;
            return (n / 2 <= MAX_FRIENDS) ? MAX_FRIENDS : n / 2;
        }

        // The bond held for a seed, or null if never peers.
        public static Friend FriendOf(Sim sim, string seed)
        {
            PlayState p = (sim != null) ? sim.Play : null;
            if (p == null || seed == null) return null;
            for (int i = 0; i < p.Friends.Count; i++) if (p.Friends[i].Seed == seed) return p.Friends[i];
            return null;
        }

        public static double BondOf(Sim sim, string seed)
        {
            Friend f = FriendOf(sim, seed);
            return (f != null) ? f.Bond : 0.0;
        }

        public static bool IsFriend(Sim sim, string seed) { return BondOf(sim, seed) >= FRIEND; }

        // ---- the bond ladder ----
        // Add (if needed) + raise a peer's bond, capped 255. If full, evict the lowest,
        // least-recent peer - in a vivarium one no longer living here goes first. New
        // friends append at list END so every seed keeps its position.
        public static Friend Bump(Sim sim, string seed, double amount)
        {
            // Refuses self-bonds and NaN or infinite amounts, so a bond never turns NaN and never
            // names its own seed.
            if (sim == null || sim.Play == null || seed == null || (seed == sim.GenomeSeed) || !Js.IsFinite(amount)) return null;
            PlayState p = sim.Play;
            Friend f = FriendOf(sim, seed);
            if (f == null)
            {
                // Eviction only happens when an unknown seed arrives while the list is full.
                // Raising an existing bond never evicts anyone.
                if (p.Friends.Count >= MaxFriends(sim))
                {
                    int victim = 0;
                    for (int i = 1; i < p.Friends.Count; i++)
                    {
                        Friend a = p.Friends[i], b = p.Friends[victim];
                        // Lowest bond loses. On equal bonds, the older Last loses, so a freshly
                        // bumped peer survives.
                        if (a.Bond < b.Bond || (a.Bond == b.Bond && a.Last < b.Last)) victim = i;
                    }
                    // A buddy long gone is nobody's "loved one" - if anyone here is
                    // away, they leave the list first.
                    ValeShared v = (sim.World != null) ? sim.World.Shared : null;
                    if (v != null && v.Vivarium)
                    {
                        int alive = -1;
                        for (int i = 0; i < p.Friends.Count; i++)
                        {
                            Friend a = p.Friends[i];
                            bool here = false;
                            for (int k = 0; k < v.Residents.Count; k++)
                            {
                                Sim r = v.Residents[k];
                                if (r != null && r.Alive && r.GenomeSeed == a.Seed) { here = true; break; }
                            }
                            if (here) continue;
                            // The same lowest-bond, oldest-Last rule is applied, but only among
                            // peers not alive here. If any such peer exists, it replaces the
                            // overall pick.
                            if (alive < 0 || a.Bond < p.Friends[alive].Bond
                                || (a.Bond == p.Friends[alive].Bond && a.Last < p.Friends[alive].Last)) alive = i;
                        }
                        if (alive >= 0) victim = alive;
                    }
                    // This removal shifts the entries after it down by one. Only the appended new
                    // entry keeps its old index untouched.
                    p.Friends.RemoveAt(victim);
                }
                f = new Friend { Seed = seed, Bond = 0, Last = sim.Clocks.Bio };
                p.Friends.Add(f);
            }
            double nb = f.Bond + amount;
            // Clamped to the range 0 to 255, so a negative amount can lower a bond but never push
            // it below zero.
            f.Bond = nb < 0.0 ? 0.0 : (nb > BOND_MAX ? BOND_MAX : nb);
            f.Last = sim.Clocks.Bio;
            // The milestone is logged once per life, guarded by DidFriend, even if the bond later
            // falls and rises again.
            if (f.Bond >= FRIEND && !p.DidFriend)
            {
                p.DidFriend = true;
                WorldStep.LogLife(sim, "milestone", "made a friend");
            }
            return f;
        }

        // Bonds slowly fade back toward zero.
        public static void Fade(Sim sim)
        {
            PlayState p = (sim != null) ? sim.Play : null;
            if (p == null) return;
            // Each call subtracts 0.0015. A full 255 bond needs 170,000 calls to reach zero, and a
            // bond of exactly 60 drops out of friendship on the first call.
            for (int i = 0; i < p.Friends.Count; i++) { Friend f = p.Friends[i]; double b = f.Bond - BOND_FADE; f.Bond = b < 0.0 ? 0.0 : b; }
        }

        // The strongest friend's seed, most recent on equal bonds; in a vivarium only
        // one still living here counts. Null if none.
        public static string BestFriend(Sim sim)
        {
            PlayState p = (sim != null) ? sim.Play : null;
            if (p == null) return null;
            ValeShared v = (sim.World != null) ? sim.World.Shared : null;
            bool vivarium = v != null && v.Vivarium;
            Friend best = null;
            for (int i = 0; i < p.Friends.Count; i++)
            {
                Friend f = p.Friends[i];
                if (f.Bond < FRIEND) continue;
                if (best == null || f.Bond > best.Bond || (f.Bond == best.Bond && f.Last > best.Last))
                {
                    // In a vivarium, a stronger friend who is away is skipped, and the best living
                    // one so far is kept.
                    if (!vivarium || LivesHere(v, f.Seed)) best = f;
                }
            }
            return (best != null) ? best.Seed : null;
        }

        private static bool LivesHere(ValeShared v, string seed)
        {
            for (int i = 0; i < v.Residents.Count; i++)
            {
                Sim r = v.Residents[i];
                if (r != null && r.Alive && r.GenomeSeed == seed) return true;
            }
            return false;
        }

        // The ledger slot holding a word, or -1 if the buddy doesn't know it.
        public static int SlotOfKnown(Sim sim, string word)
        {
            WordSlot[] ledger = (sim != null) ? sim.WordsLedger : null;
            if (ledger == null || word == null) return -1;
            for (int i = 0; i < ledger.Length; i++)
                if (ledger[i] != null && ledger[i].W == word) return i;
            return -1;
        }

        // Whether anyone awake and free is in earshot and the talk cooldown is over.
        public static bool CanTalk(Sim sim)
        {
            World w = (sim != null) ? sim.World : null;
            ValeShared v = (w != null) ? w.Shared : null;
            // A carried world cannot talk.
            if (v == null || v.Snap == null || sim.Play == null || w.Carried) return false;
            if (v.Round < sim.Play.TalkCool) return false;
            int me = v.Residents.IndexOf(sim);
            if (me < 0 || me >= v.Snap.Length) return false;
            NeighbourSnap sm = v.Snap[me];
            // Bounded by both collections, in case Snap and Residents differ in length.
            for (int i = 0; i < v.Snap.Length && i < v.Residents.Count; i++)
            {
                if (i == me) continue;
                NeighbourSnap s = v.Snap[i];
                if (s != null && v.Residents[i] != null && s.Alive && !s.Asleep && !s.Carried
                    && World2D.DistU(v.Span, sm.X, sm.Y, s.X, s.Y) <= TALK_U) return true;
            }
            return false;
        }

        // Say one word to someone in earshot: the bout partner first, then the
        // strongest friend, then the nearest buddy. The word follows the bout phase,
        // an ask or a parting; a coined or spoken mind word takes over.
        public static void Talk(Sim sim)
        {
            World w = (sim != null) ? sim.World : null;
            ValeShared v = (w != null) ? w.Shared : null;
            if (v == null || v.Snap == null || sim.Play == null) return;
            PlayState p = sim.Play;
            if (v.Round < p.TalkCool) return;
            int me = v.Residents.IndexOf(sim);
            if (me < 0 || me >= v.Snap.Length) return;
            NeighbourSnap sm = v.Snap[me];
            int bi = World2DPlay.BoutIndex(v, sim.GenomeSeed);
            Bout bo = bi >= 0 ? v.Bouts[bi] : null;
            string boutBuddy = (bo != null) ? (bo.A == sim.GenomeSeed ? bo.B : bo.A) : null;
            int best = -1, friendBest = -1, near = -1;
            // This starting bar means only a bond of 60 or more can win. It is also a strict
            // greater-than, so on equal bonds the first index found is kept.
            double friendBestBond = 59.999999999, nearD = double.MaxValue;  // just under FRIEND
            for (int i = 0; i < v.Snap.Length && i < v.Residents.Count; i++)
            {
                if (i == me) continue;
                NeighbourSnap s = v.Snap[i];
                Sim buddy = v.Residents[i];
                if (s == null || buddy == null || !s.Alive || s.Asleep || s.Carried) continue;
                double d = World2D.DistU(v.Span, sm.X, sm.Y, s.X, s.Y);
                if (d > TALK_U) continue;
                // The bout partner wins whenever they are in earshot, whatever their bond.
                if (boutBuddy != null && buddy.GenomeSeed == boutBuddy) best = i;
                double bond = World2DKin.BondOf(sim, buddy.GenomeSeed);
                if (bond > friendBestBond) { friendBestBond = bond; friendBest = i; }
                if (near < 0 || d < nearD) { near = i; nearD = d; }
            }
            // No cooldown is set here, so the buddy tries again next round.
            if (near < 0) return;                // nobody in earshot - the word waits
            if (best < 0) best = (friendBest >= 0) ? friendBest : near;
            Sim to = v.Residents[best];
            string word = null;
            if (bo != null)
            {
                int mine = (bo.A == sim.GenomeSeed) ? 0 : 1;
                // Phase 4 splits the word by role: the lead says "you" and the other says "away".
                if (bo.Phase == 4) word = (bo.Lead == mine) ? "you" : "away";
                else if (bo.Phase == 2 || (bo.ShowRound >= 0 && v.Round - bo.ShowRound <= 30)) word = "again";
                else word = "play";
            }
            else if (p.Intent >= 0 || (p.AskRound >= 0 && v.Round - p.AskRound <= 2)) word = "play";
            else if (p.Parted >= 0 && v.Round - p.Parted <= World2DKin.PARTING_ROUNDS) word = "goodbye";
            else if (sim.LastMeetT.HasValue && sim.Clocks.Bio - sim.LastMeetT.Value <= World2DKin.MEETING_BIOTICKS && World2DKin.IsFriend(sim, to.GenomeSeed)) word = "hello";
            int slot = (word != null) ? SlotOfKnown(sim, word) : -1;
            int id = (sim.Voice != null) ? MindWords.CoinedNow(sim, v) : -1;
            // A freshly coined mind word overrides any phase word. In a mind vale, the bound
            // spoken slot comes next.
            if (id >= 0) slot = id;
            else if (v.MindVale && MindWords.SayBound
                && sim.Brain != null && sim.Brain.Mind
                && sim.Spoke >= 0 && sim.WordsLedger != null && sim.Spoke < sim.WordsLedger.Length
                && sim.WordsLedger[sim.Spoke] != null)
            {
                slot = sim.Spoke;
            }
            // This fallback runs only when no phase word is known and no mind slot was chosen.
            if (slot < 0 && sim.Spoke >= 0 && sim.Spoke < Words.SlotsOf(sim)) slot = sim.Spoke; // echo a real slot
            WordSlot[] ledger = sim.WordsLedger;
            // Nothing is recorded and no cooldown starts unless the slot resolves to a real ledger
            // entry.
            if (slot < 0 || ledger == null || slot >= ledger.Length || ledger[slot] == null) return;
            p.TalkRound = v.Round; p.TalkSlot = slot; p.TalkWord = ledger[slot].W; p.TalkTo = to.GenomeSeed;
            // For example, talking at round 500 blocks any further talk until round 620.
            p.TalkCool = v.Round + World2DKin.TALK_COOL;
            p.Talks = p.Talks + 1;
            if (v.MindVale)
                MindWords.OnSaid(v, me, sim, p.TalkWord, id >= 0 && id == slot);
        }

        // Deliver last round's words: every awake buddy in earshot of a speaker hears
        // the word; a word that lands may be learned and lifts the bond with the
        // speaker, more when the listener was the one addressed.
        public static void Deliver(ValeShared v)
        {
            for (int i = 0; i < v.Residents.Count && i < v.Snap.Length; i++)
            {
                Sim talker = v.Residents[i];
                if (talker == null || talker.Play == null || v.IsFaulted(talker)) continue;
                PlayState p = talker.Play;
                // Only words spoken in the previous round are delivered, so speech reaches
                // listeners one round late.
                if (p.TalkRound != v.Round - 1 || p.TalkWord == null) continue;
                NeighbourSnap t = v.Snap[i];
                if (t == null) continue;
                for (int j = 0; j < v.Residents.Count && j < v.Snap.Length; j++)
                {
                    if (j == i) continue;
                    Sim listener = v.Residents[j];
                    NeighbourSnap s = v.Snap[j];
                    if (listener == null || s == null || !s.Alive || s.Asleep || s.Carried || v.IsFaulted(listener)) continue;
                    if (World2D.DistU(v.Span, t.X, t.Y, s.X, s.Y) > TALK_U) continue;
                    // A listener with queued speech of its own hears nothing this round.
                    if (listener.SayQ != null && listener.SayQ.Count > 0) continue; // its own voice first
                    string heardW = p.TalkWord;
                    int lex = v.MindVale ? MindWords.LexIdOf(v, heardW) : -1;
                    if (lex >= 0 && listener.Brain != null && listener.Brain.Mind)
                        heardW = MindWords.Hearing(v, listener, lex, heardW);
                    // Checked before Hear, because Hear may add the word and would hide that it
                    // was new.
                    bool knownBefore = World2DKin.SlotOfKnown(listener, heardW) >= 0;
                    bool taught = Doors.Hear(listener, heardW);
                    if (taught)
                    {
                        if (lex >= 0) MindWords.OnHeard(v, i, talker, j, listener, heardW, !knownBefore);
                        if (!knownBefore && listener.Play != null) { listener.Play.WordsLearned = listener.Play.WordsLearned + 1; if (!listener.Play.DidWord) { listener.Play.DidWord = true; WorldStep.LogLife(listener, "milestone", "learned a word from another buddy"); } }
                        // Base 0.5 per word heard, plus 1.5 when the listener was the one
                        // addressed, giving 2.0 in total.
                        Friend heardFrom = World2DKin.Bump(listener, talker.GenomeSeed, 0.5 + (p.TalkTo == listener.GenomeSeed ? World2DKin.BOND_ADDRESS : 0.0));
                        if (heardFrom != null) heardFrom.Talks = heardFrom.Talks + 1;
                    }
                }
            }
        }

        // The best friend's snapshot index when they're in sight - not too close and
        // not too far; -1 if none.
        public static int FriendTarget(Sim sim)
        {
            World w = (sim != null) ? sim.World : null;
            ValeShared v = (w != null) ? w.Shared : null;
            if (v == null || v.Snap == null) return -1;
            string b = BestFriend(sim);
            if (b == null) return -1;
            for (int j = 0; j < v.Snap.Length && j < v.Residents.Count; j++)
            {
                Sim r = v.Residents[j];
                if (r == null || r.GenomeSeed != b) continue;
                NeighbourSnap n = v.Snap[j];
                // Stops at the first seed match even when that buddy is unusable, rather than
                // looking further.
                if (n == null || !n.Alive || n.Carried) return -1;
                double d = World2D.DistU(v.Span, w.X, w.Y, n.X, n.Y);
                // Exclusive bounds: strictly closer than 30 units and farther than 3.4.
                return (d < 30.0 && d > 3.4) ? j : -1;
            }
            return -1;
        }
    }
}
