/*
 * Drives the habitat screen's per-frame visuals for grooming pairs, care actions, speech bubbles
 * and contest bouts, plus the species console's brain-map readout. Contest turns come from the
 * vale's ContestFeed ring: ContestFxPass reads new kind-2 events, CsEnqueue turns each into a
 * CsTurn in a four-slot ring (_csQ, _csHead, _csCount), and ContestShowPass plays at most one turn
 * per call once both views are free and CS_GAP has passed. ContestStagePass and ContestStatusPass
 * rebuild their per-resident flags from the live bout list on every call and clear view state for
 * residents that have left a bout. SpLobeRead caches its lobe text and only rebuilds it when the
 * hologram's read serial or selection changes.
 */
using System;
using System.Globalization;
using Buddies.Cards.Consoles;
using Buddies.Cards.Life;
using Buddies.UI;
using Buddies.Data;
using Buddies.Habitat.Live;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using UnityEngine;
using LifeHash = Buddies.Habitat.Live.LifeHash;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        /// <summary>
        /// Keeps five parallel arrays indexed by view position: the view that owns the slot, the
        /// eased groom strength, a hold timer, the partner index and a genome hash. The first loop
        /// claims slots and the second drives _life.Groom from them.
        /// </summary>
        void GroomPass(float dt)
        {
            var vale = _run.Vale;
            if (vale == null || !vale.Vivarium) return;
            int n = _views.Count;
            // All five arrays grow together and at least double, because index i must address
            // every one of them. For example, 9 views against a length of 4 gives a length of 9,
            // and 5 views against 4 gives 8.
            if (n > _gmK.Length)
            {
                int to = Math.Max(n, _gmK.Length * 2);
                Array.Resize(ref _gmWho, to);
                Array.Resize(ref _gmK, to);
                Array.Resize(ref _gmHold, to);
                Array.Resize(ref _gmPart, to);
                Array.Resize(ref _gmH, to);
            }
            for (int i = 0; i < n; i++)
            {
                var v = _views[i];
                if (v == null || v.R == null || v.R.Sim == null) continue;
                // A different view object now sits at index i, for example after the list was
                // reordered, so the old slot state would belong to someone else and is reset.
                if (!ReferenceEquals(_gmWho[i], v))
                {
                    _gmWho[i] = v;
                    _gmK[i] = 0f; _gmHold[i] = 0f; _gmPart[i] = -1;
                    // The genome hash is cached once per slot owner, so the pair key below does
                    // not rehash the seed on every frame.
                    _gmH[i] = LifeHash.Of(v.R.Sim.GenomeSeed);
                }
            }
            for (int i = 0; i < n; i++)
            {
                var v = _views[i];
                if (v == null || v.R == null || v.R.Sim == null) continue;
                var sim = v.R.Sim;
                var w = sim.World;
                int with = sim.GroomWith;

                // GroomWith is only an index, so the partner's GenomeSeed must also match
                // GroomSeed. A stale index that now points at another resident fails this check,
                // as do self-pairing, an out-of-range index, sleep, being carried or held, and a
                // LastAction other than 9.
                if (sim.Alive && w != null && !w.Carried && !v.Held && with >= 0 && with < n && with != i
                    && sim.LastAction == 9 && !Mind.IsAsleep(sim)
                    && _views[with] != null && _views[with].R != null && _views[with].R.Sim != null
                    && _views[with].R.Sim.Alive
                    && string.Equals(_views[with].R.Sim.GenomeSeed, sim.GroomSeed, StringComparison.Ordinal))
                {
                    // Refreshing the hold to 0.45 s keeps grooming wanted for up to 0.45 s of
                    // accumulated dt after the conditions lapse, which bridges frames where they
                    // flicker off.
                    _gmHold[i] = 0.45f;
                    _gmPart[i] = with;
                }
                else
                {
                    // The hold keeps falling below zero with no floor. The next match sets it
                    // straight back to 0.45.
                    _gmHold[i] -= dt;
                }

                bool want = _gmHold[i] > 0f && _gmPart[i] >= 0 && _gmPart[i] < n;
                // Frame-rate-independent exponential approach toward 1 or 0. With dt = 0.1 and a
                // rise rate of 4.5, the factor is 1 - e^-0.45 ≈ 0.36, so k goes from 0 to about
                // 0.36 in one frame. Decay uses BUB_LIFE as its rate.
                _gmK[i] += ((want ? 1f : 0f) - _gmK[i]) * (1f - Mathf.Exp(-dt * (want ? 4.5f : BUB_LIFE)));

                // Groom keeps being called while k fades above 0.01 after want turns false.
                // _gmPart still holds the last partner, so the fade-out stays attached to that
                // pair.
                if (_gmK[i] > 0.01f && _gmPart[i] >= 0 && _gmPart[i] < n)
                {
                    // The partner's hash is multiplied before the XOR, so the key for (i, j)
                    // generally differs from the key for (j, i).
                    ulong pair = _gmH[i] ^ (_gmH[_gmPart[i]] * 0x9E3779B97F4A7C15UL);
                    // The hue falls back to 200 when the resident has no T.
                    _life.Groom(i, _gmPart[i], _gmK[i], v.R.T != null ? v.R.T.hue : 200f, pair);
                }
            }
        }
        /// <summary>
        /// Validation happens at call time, but the care itself is applied inside the runner's
        /// queue. The locals sim and run are captured so the delegate uses this call's resident and
        /// runner. verb must be 0..3 because it indexes CARE_SAID and CARE_NOPE.
        /// </summary>
        void CareGive(ValeRunner.Resident r, ResidentView v, int verb)
        {

            if (_run == null || _run.ViewOnly || r == null || r.Sim == null || verb < 0 || verb > 3) return;
            var sim = r.Sim;
            var run = _run;
            run.Enqueue(delegate
            {

                // The resident may have left before the queued delegate runs. The Contains check
                // then makes the bubble show the refusal text instead of applying care.
                bool took = run.Residents.Contains(r) && CareDoors.Apply(sim, verb, 0, 0);
                if (v != null) BubbleTo(v, took ? CARE_SAID[verb] : CARE_NOPE[verb], BubbleCare);
            });
        }

        void WordsPass()
        {
            var wb = _wbub;
            if (wb == null) return;
            var vale = _run.Vale;
            if (vale == null) return;
            float now = Time.unscaledTime;
            wb.Update(vale, now);

            // Scans the fixed five bubble slots. Seen is set before the speaker and word checks,
            // so a bubble is flagged even when it is then dropped.
            for (int i = 0; i < 5; i++)
            {
                var b = wb.Bubs[i];
                if (!b.On || b.Seen) continue;
                b.Seen = true;
                if (b.Speaker < 0 || b.Speaker >= _views.Count || b.Word == null) continue;
                // A new word is always offered, while a known word needs Loud for its speaker.
                // SayGate then makes the final call on each bubble.
                if (!b.New && !Loud(b.Speaker)) continue;
                if (SayGate(b.Speaker, b.Word.Text, b.New))
                    BubbleTo(_views[b.Speaker], "~ " + b.Word.Text + " ~" + (b.New ? "  NEW" : ""), BubbleWord);
            }

            // Scans the fixed fourteen spark slots the same way, flagging TagSeen before the
            // filters.
            for (int i = 0; i < 14; i++)
            {
                var s = wb.Sparks[i];
                if (!s.On || s.TagSeen) continue;
                s.TagSeen = true;
                if (s.Variant == null || s.To < 0 || s.To >= _views.Count) continue;
                if (!Loud(s.To)) continue;
                // The tag goes over the receiving view. The sender's view is passed as an extra
                // argument when From is in range, and null otherwise.
                BubbleTo(_views[s.To], "~ " + s.Variant, BubbleWord,
                         s.From >= 0 && s.From < _views.Count ? _views[s.From] : null);
            }
        }

        /// <summary>
        /// Maps an attack slot to an offence summon strength: slot 3 gives 1.0, slot 1 gives 0.8,
        /// slot 2 gives 0.6, and any other slot, including 0, gives 0.35. OnSpeciesStrike only uses
        /// it for non-guard shows.
        /// </summary>
        static float SummonStrengthOf(int slot)
        {
            switch (slot)
            {
                case 3: return 1.0f;
                case 2: return 0.6f;
                case 1: return 0.8f;
                default: return 0.35f;
            }
        }

        /// <summary>
        /// Picks a reaction code for the receiver. Slot 4 always gives 0, and zero or negative
        /// damage gives 3 when guarding or 2 otherwise. Slot 0 never reaches 1, so its damage falls
        /// through to 0.
        /// </summary>
        static int ReactOf(int slot, int damage, bool receiverGuarding, int maxHp)
        {
            if (slot == 4) return 0;
            if (damage <= 0) return receiverGuarding ? 3 : 2;
            // A hit counts when damage is at least a fifth of maxHp. With maxHp 50, damage 10
            // gives 50 ≥ 50 and returns 1, while damage 9 gives 45 and returns 0.
            if (slot >= 1 && maxHp > 0 && damage * 5 >= maxHp)
                return 1;             // a real hit only -- anything weaker would flinch twice a second
            return 0;
        }
        /// <summary>
        /// _cfSeen is a cursor into the feed's running Written count.
        /// </summary>
        void ContestFxPass()
        {
            var vale = _run.Vale;
            if (vale == null || !vale.FormVale) return;
            var feed = vale.ContestFeed;
            // On a vale change the cursor jumps to the current count and returns, so events from
            // before the switch are never replayed.
            if (!ReferenceEquals(_cfVale, vale)) { _cfVale = vale; _cfSeen = feed != null ? feed.Written : 0L; return; }
            if (feed == null) { _cfSeen = 0L; return; }
            long w = feed.Written;
            // If Written went backwards, the feed was restarted, so the cursor restarts at 0.
            if (w < _cfSeen) _cfSeen = 0L;
            if (w == _cfSeen) return;

            // Only the newest 32 events can still be in the ring, so older ones are skipped. For
            // example, a cursor of 10 with Written at 50 reads events 18 through 49.
            long from = Math.Max(_cfSeen, w - 32L);
            _cfSeen = w;
            for (long k = from; k < w; k++)
            {
                // Event k lives at k mod 32, matching the ring's 32 entries.
                var ev = feed.Ring[(int)(k % 32L)];
                if (ev == null || ev.Kind != 2) continue;

                CsEnqueue(ev);
            }
        }
        ResidentView RosterOfView(string seed)
        {
            int r = RosterOf(seed);
            return r >= 0 && r < _views.Count ? _views[r] : null;
        }
        /// <summary>
        /// Snapshots a feed event as a CsTurn, with the acting view resolved now. Actor 0 is side A
        /// and 1 is side B, and other values are ignored.
        /// </summary>
        void CsEnqueue(ContestEvent ev)
        {
            if (ev.Actor < 0 || ev.Actor > 1) return;
            string actorSeed = ev.Actor == 0 ? ev.ASeed : ev.BSeed;
            var av = RosterOfView(actorSeed);
            if (av == null) return;

            // The bout is matched on the ordered pair of A and B seeds. Its per-side entity is
            // used, and the actor view's War is the fallback when no bout or entity is found.
            ContestBout b = null;
            var bouts = _run.Vale.Contests;
            if (bouts != null)
                for (int i = 0; i < bouts.Count; i++)
                {
                    var c = bouts[i];
                    if (c != null && string.Equals(c.A, ev.ASeed, StringComparison.Ordinal) && string.Equals(c.B, ev.BSeed, StringComparison.Ordinal)) { b = c; break; }
                }
            var war = b != null ? (ev.Actor == 0 ? b.EA : b.EB) : null;
            if (war == null) war = av.War;

            bool receiverGuarding = false;
            // maxHp and guarding are taken from the receiver, meaning the side opposite the actor,
            // at index 1 - Actor.
            int maxHp = ev.Actor == 0 ? ev.MaxHpB : ev.MaxHpA;
            if (b != null && b.Battle != null && b.Battle.Participants != null)
                receiverGuarding = b.Battle.Participants[1 - ev.Actor].Guarding;

            if (_csCount == 4) { _csHead = (_csHead + 1) % 4; _csCount--; _csShed++; }   // lag must shed, never grow -- a nudge minutes late is wrong
            // Writes at the ring's tail. For example, head 3 with count 2 writes into slot 1.
            int slot = (_csHead + _csCount) % 4;
            _csQ[slot] = new CsTurn
            {
                Actor = ev.Actor, Slot = ev.Slot, Damage = ev.Damage,
                React = ReactOf(ev.Slot, ev.Damage, receiverGuarding, maxHp),
                ASeed = ev.ASeed, BSeed = ev.BSeed,
                Move = ev.Move,
                War = war,
                Turn = ev.Turn
            };
            // _csQueued counts every enqueue, including turns that are later shed.
            _csCount++; _csQueued++;
        }
        void ContestShowPass(float dt)
        {
            var vale = _run.Vale;
            if (vale == null || !vale.FormVale) return;
            // The stage and status passes run on every call, even when no turn is queued.
            ContestStagePass(dt);
            ContestStatusPass();
            if (_csCount == 0) return;
            var mv = ValeMoves.Impl as ISpeciesMoves;
            float now = Time.unscaledTime;
            var h = _csQ[_csHead];
            var actor = RosterOfView(h.Actor == 0 ? h.ASeed : h.BSeed);
            var recv = RosterOfView(h.Actor == 0 ? h.BSeed : h.ASeed);
            if (actor == null || recv == null || actor.R.Sim == null || !actor.R.Sim.Alive)
            { _csHead = (_csHead + 1) % 4; _csCount--; return; }     // the actor left or died in flight -- drop, never retarget
            if (mv != null && !_movesOff)
            {
                // A busy view leaves the turn at the head without removing it, so it plays once
                // both views are free.
                if (mv.Busy(actor) || mv.Busy(recv)) return;
            }
            // The gap is measured in unscaled time, so game speed does not stretch the spacing
            // between turns.
            if (now - _csLast < CS_GAP) return;
            // The turn is dequeued before PlayTurn, so it is consumed whether or not any move
            // actually plays.
            _csHead = (_csHead + 1) % 4; _csCount--; _csLast = now;
            PlayTurn(mv, actor, recv, h.Slot, h.React, h.War);
            _csPlayed++;
        }
        /// <summary>
        /// Chooses a detail level: 0 when the run is faster than 1.5, 1 when the pair is far from
        /// the focus or another pair holds full detail, and 2 otherwise. Returning 2 claims full
        /// detail for this pair for 2.4 s, and calling again with the same pair extends the claim.
        /// </summary>
        int ContestDetail(ResidentView a, ResidentView b, int ia, int ib)
        {

            if (_run.Speed > 1.5f) return 0;
            // The midpoint's height is set to _tgt's, so only horizontal distance is compared. The
            // test uses a squared radius of 18 and needs no square root.
            Vector3 m = (a.Pos + b.Pos) * 0.5f; m.y = _tgt.y;
            if ((m - _tgt).sqrMagnitude >= 18f * 18f) return 1;
            // The pair is ordered as min and max, so (3, 7) and (7, 3) hold the same claim.
            int p = Math.Min(ia, ib), q = Math.Max(ia, ib);
            if (Time.unscaledTime < _fullUntil && (p != _fullA || q != _fullB)) return 1;

            _fullUntil = Time.unscaledTime + 2.4f; _fullA = p; _fullB = q;
            return 2;
        }
        /// <summary>
        /// A negative slot or slot 4 is shown as a guard on slot 4. The summon fallback runs when
        /// no moves implementation exists, moves are off, PlayWar returns false, or PlayWar throws.
        /// </summary>
        void PlayTurn(ISpeciesMoves mv, ResidentView a, ResidentView b, int slot, int react, Buddies.Evolution.Pixels.Entity war)
        {
            bool guardShow = slot < 0 || slot == 4;
            int showSlot = guardShow ? 4 : slot;
            bool played = false;
            if (mv != null && !_movesOff)
            {
                int ia = _views.IndexOf(a), ib = _views.IndexOf(b);
                try { played = mv.PlayWar(a, b, showSlot, war, react, ContestDetail(a, b, ia, ib), true); }
                catch (Exception e) { MovesFailed("PlayWar", e); }
            }
            if (!played) OnSpeciesStrike(a, b, showSlot, guardShow);
        }
        /// <summary>
        /// Only species views summon. The direction is flattened to the ground plane and stays zero
        /// without a receiver. A guard uses Defence at 0.8, and an attack uses Offence at the
        /// slot's strength.
        /// </summary>
        void OnSpeciesStrike(ResidentView shower, ResidentView receiver, int slot, bool guardShow)
        {
            if (shower == null || !shower.IsSpecies) return;
            Vector3 dir = Vector3.zero;
            if (receiver != null) { dir = receiver.Pos - shower.Pos; dir.y = 0f; }
            bool guard = guardShow || slot == 4;
            var mv = ValeMoves.Impl as ISpeciesMoves;
            SummonKind kind = guard ? SummonKind.Defence : SummonKind.Offence;
            float str = guard ? 0.8f : SummonStrengthOf(slot);
            Live.SummonMove spec = FormSummon.MoveOf(kind, str);
            // With a moves implementation, the summon is timed to its strike peak and end.
            // Otherwise it summons untimed.
            if (mv != null) shower.SummonTimed(kind, str, dir, mv.StrikePeakIn, mv.StrikeEndIn, spec);
            else shower.Summon(kind, str, dir, spec);
        }

        void ContestStagePass(float dt)
        {
            int n = _views.Count;
            // _csTuss and _csStat are resized together to at least 16 entries, or twice the view
            // count.
            if (_csTuss.Length < n) { int to = Math.Max(16, n * 2); Array.Resize(ref _csTuss, to); Array.Resize(ref _csStat, to); }
            var now = _csTussNow;
            // The per-frame scratch array is reallocated only when it is shorter than _csTuss.
            if (now == null || now.Length < _csTuss.Length) now = _csTussNow = new bool[_csTuss.Length];
            for (int i = 0; i < now.Length; i++) now[i] = false;        // a bout is a short-lived relation -- nothing per-bout is stored
            var bouts = _run.Vale.Contests;
            if (bouts != null)
                for (int i = 0; i < bouts.Count; i++)
                {
                    var b = bouts[i];
                    if (b == null) continue;
                    int ia = RosterOf(b.A), ib = RosterOf(b.B);
                    if (ia < 0 || ib < 0 || ia == ib) continue;
                    var VA = _views[ia]; var VB = _views[ib];
                    // Uses the horizontal offset between drawn positions. Pairs closer than 0.001
                    // are skipped because dividing by that distance would blow up.
                    Vector3 u = VB.DrawnPos - VA.DrawnPos; u.y = 0f;
                    float dist = u.magnitude;
                    if (dist < 0.001f) continue;
                    Vector3 n2 = u / dist;
                    float off, k, puff, stir;
                    // Sets stance offset, stance strength, puff and stir for each phase. A phase
                    // outside 0..3 hits continue, which skips the whole bout.
                    switch (b.Phase)
                    {
                        case 0: off = -6f; k = 1.00f; puff = 1.00f; stir = 0.7f; break;  // draw tight + puff
                        case 1: off = -2f; k = 0.90f; puff = 0.5f; stir = 0.4f; break;
                        case 2: off = 5f; k = 0.70f; puff = 0f; stir = 0f; break;    // tussle appears AFTER the gap
                        case 3: off = 0f; k = 1.00f; puff = 0f; stir = 0f; break;
                        default: continue;
                    }
                    if (_life != null)
                    {
                        // The two sides get opposite directions, so they face each other.
                        _life.Stance(ia, n2, k, off);
                        _life.Stance(ib, -n2, k, off);
                    }
                    if (puff > 0f)
                    {
                        Puff(VA, puff); Puff(VB, puff);
                    }
                    if (stir > 0f)
                    {
                        if (VA.SummonView != null) VA.SummonView.Stir(stir);
                        if (VB.SummonView != null) VB.SummonView.Stir(stir);
                    }
                    if (b.Phase == 2)
                    {
                        now[ia] = now[ib] = true;
                        // The lead alternates with the parity of Tussles: an even count lets A
                        // lead.
                        bool aLeads = (b.Tussles & 1) == 0;
                        VA.ContestTussle = VB.ContestTussle = true;
                        VA.ContestLeads = aLeads; VB.ContestLeads = !aLeads;
                        VA.ContestBoutRound = VB.ContestBoutRound = b.R0;
                        VA.ContestDist = VB.ContestDist = dist;
                    }
                }

            // _csTuss still holds last frame's flags, so a view flagged then but not now had its
            // bout end this frame.
            for (int i = 0; i < n && i < _csTuss.Length; i++)
            {
                if (_csTuss[i] && !now[i]) _views[i].ContestTussle = false;     // the bout left this frame -- restore the pose now
                _csTuss[i] = now[i];
            }
        }
        /// <summary>
        /// Scales ActRoot relative to its current scale: by 1 + EDGE_BAND·k horizontally and by 1 +
        /// 0.03·k vertically, so k = 1 stretches the height by 3%. Puppets and views without an
        /// Actor are skipped.
        /// </summary>
        static void Puff(ResidentView v, float k)
        {
            if (v == null || v.Puppet || v.Actor == null) return;
            var r = v.ActRoot;
            if (r == null) return;
            float hm = 1f + EDGE_BAND * k;
            float vm = 1f + 0.03f * k;
            r.localScale = new Vector3(r.localScale.x * hm, r.localScale.y * vm, r.localScale.z * hm);
        }

        /// <summary>
        /// Shows battle statuses only for bouts in phase 3 that have participants. SetStatus is
        /// called only when a code changes, and residents no longer seen in such a bout are reset
        /// to code 0 with 0f.
        /// </summary>
        void ContestStatusPass()
        {
            int n = _views.Count;
            if (_csStat.Length < n) Array.Resize(ref _csStat, Math.Max(16, n * 2));

            var now = _csSeenNow;
            if (now == null || now.Length < _csStat.Length) now = _csSeenNow = new bool[_csStat.Length];
            for (int i = 0; i < now.Length; i++) now[i] = false;

            var bouts = _run.Vale.Contests;
            if (bouts != null)
                for (int i = 0; i < bouts.Count; i++)
                {
                    var b = bouts[i];
                    if (b == null || b.Battle == null || b.Phase != 3 || b.Battle.Participants == null) continue;
                    for (int s = 0; s < 2; s++)
                    {
                        int ri = RosterOf(s == 0 ? b.A : b.B);
                        if (ri < 0 || ri >= now.Length) continue;
                        var p = b.Battle.Participants[s];
                        int code = StatusCodeOf(p);
                        now[ri] = true;
                        // Comparing with the cached code avoids calling SetStatus again on every
                        // frame for an unchanged status.
                        if (code != _csStat[ri]) { _csStat[ri] = code; _views[ri].SetStatus(code, 1f); }
                    }
                }

            for (int i = 0; i < n && i < _csStat.Length; i++)
            {
                if (!now[i] && _csStat[i] != 0) { _csStat[i] = 0; _views[i].SetStatus(0, 0f); }
            }
        }

        /// <summary>
        /// Picks one code by priority. Burn returns 1 at once, freeze (2) overrides everything
        /// after it, shock (3) overrides poison and stun, and poison (4) and stun (5) only apply
        /// while no code is set. For example, [poison, shock] gives 3, [stun, poison] stays 5, and
        /// an empty list gives 0.
        /// </summary>
        static int StatusCodeOf(Participant p)
        {
            if (p == null || p.Statuses == null) return 0;
            int code = 0;
            for (int i = 0; i < p.Statuses.Count; i++)
            {
                string k = p.Statuses[i].Kind;
                if (k == "burn") return 1;
                if (k == "freeze") code = 2;
                else if (k == "shock" && code != 2) code = 3;
                else if (k == "poison" && code == 0) code = 4;
                else if (k == "stun" && code == 0) code = 5;
            }
            return code;
        }

        /// <summary>
        /// Hands out pooled rows: the first _spN rows have been handed out, and rows beyond that
        /// are reused after their fields are reset. New rows are allocated only when the pool runs
        /// out.
        /// </summary>
        SpRow NewRow(int kind)
        {
            if (_spN < _spRows.Count)
            {
                var r = _spRows[_spN++];
                r.Kind = kind; r.Label = r.Text = ""; r.V = 0f; r.Hue = HudTeal;
                return r;
            }
            var f = new SpRow { Kind = kind, Label = "", Text = "", V = 0f, Hue = HudTeal };
            _spRows.Add(f); _spN++;
            return f;
        }
        /// <summary>
        /// Row kinds used here are 0 for a heading, 1 for a line, 2 for a meter and 3 for a
        /// headline. A meter's value is clamped to 0..1.
        /// </summary>
        void SpHead(string t)          { NewRow(0).Label = t.ToUpperInvariant(); }
        void SpLine(string t, Color c) { var l = NewRow(1); l.Label = t; l.Hue = c; }
        void SpHeadline(string t, Color c) { var h = NewRow(3); h.Label = t; h.Hue = c; }
        void SpMeter(string label, float v01, string word, Color c)
        { var m = NewRow(2); m.Label = label; m.V = Mathf.Clamp01(v01); m.Text = word; m.Hue = c; }

        string[] ConsoleTabNames(bool brain)
        {
            if (brain) return BRAIN_TABS;
            return _conSp ? SP_VITAL_TABS : VITAL_TABS;
        }

        void SpeciesConsoleFor(ValeRunner.Resident r)
        {

            // _conSp is set before the tab check because ConsoleTabNames reads it.
            _conSp = r != null && Identity.IsForm(r.Sim);
            if (_vitalTab >= ConsoleTabNames(false).Length) _vitalTab = 0;      // the label row changes with _conSp -- never show the wrong tab

            // Species consoles start with no lobe selected.
            if (_conSp) _hm.Select(-1);

            _spLobeSerial = -1;                                        // the annotation redraws on selection, never per frame
            _li.Reset();
        }

        /// <summary>
        /// The hologram is laid out on a fixed 560 by 430 canvas that is mapped onto the pixel
        /// size. If Begin returns false, nothing is drawn and End is skipped, but the readout and
        /// lobe text are still refreshed.
        /// </summary>
        void SpHoloDraw(Sim sim, float T, int pxW, int pxH)
        {
            _conCanvasW = 560f; _conCanvasH = 430f;

            var map = Reports.BrainMapOf(sim);
            if (map == null) return;
            if (_conCanvas.Begin(560f, 430f, pxW, pxH, Canvas2D.Rgba(12f, 32f, 56f, 1f)))
            {
                _hm.Draw(_conCanvas, sim, map, 430f, T, false);
                _conCanvas.End();
            }
            if (_hm.ReadoutDirty) _hm.BuildReadout(sim);
            SpLobeRead(sim);
        }

        /// <summary>
        /// Each hologram input goes to the species map when _conSp is set, and to the other
        /// hologram otherwise.
        /// </summary>
        void HoloZoom(float f, float x, float y) { if (_conSp) _hm.ZoomAt(f, x, y); else _holo.ZoomAt(f, x, y); }
        void HoloDrag(float dx, float dy)        { if (_conSp) _hm.Drag(dx, dy, _t); else _holo.Drag(dx, dy, _t); }
        void HoloPick(float x, float y)          { if (_conSp) _hm.Pick(x, y); else _holo.Pick(x, y); }
        void HoloReset()         { if (_conSp) _hm.ResetView(_t); else _holo.ResetView(_t); }

        void SpHoloLabels(Rect cr, Rect clip)
        {

            // Labels are drawn only on Repaint events. The styles are created on first use because
            // they copy GUI.skin.
            if (Event.current.type != EventType.Repaint || !_hm.HasMap) return;
            if (_spLbl == null)
            {
                _spLbl = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Overflow, richText = false, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                _spHud = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Overflow, richText = false, alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold };
            }
            // These factors scale the 560 by 430 canvas coordinates to the on-screen rect.
            float kx = cr.width / 560f, ky = cr.height / 430f;

            // Drawing is clipped to the overlap of the canvas rect and the clip rect. ox and oy
            // shift canvas positions into the group's local origin.
            Rect visible = Rect.MinMaxRect(Mathf.Max(cr.x, clip.x), Mathf.Max(cr.y, clip.y),
                                           Mathf.Min(cr.xMax, clip.xMax), Mathf.Min(cr.yMax, clip.yMax));
            if (visible.width <= 2f || visible.height <= 2f) return;
            GUI.BeginGroup(visible);                       // children coordinates are panel-local
            float ox = cr.x - visible.x, oy = cr.y - visible.y;
            // A font floor applies: at ky = 1, 9.89 rounds to 10, and UIKit.Fs(10.5) can raise
            // that.
            int hf = Mathf.Max(UIKit.Fs(10.5f), Mathf.RoundToInt(9.89f * ky));
            _spHud.fontSize = hf;
            _spHud.alignment = TextAnchor.UpperLeft;
            _spHud.normal.textColor = Canvas2D.Hsla(190f, 80f, 74f, 0.85f);
            int md = Mathf.Clamp(_hm.Mode, 0, SP_MODE_BTN.Length - 1);
            float hy = oy + 8f * ky;
            GUI.Label(new Rect(ox + GUIDE_ORBIT_MIN * kx + 4f, hy, cr.width * 0.45f, hf * 1.5f), SP_MODE_BTN[md], _spHud);
            if (_spHudR != null)
            {
                _spHud.alignment = TextAnchor.UpperRight;
                _spHud.normal.textColor = Canvas2D.Hsla(45f, 95f, 66f, 0.95f);
                GUI.Label(new Rect(ox + cr.width * 0.4f - GUIDE_ORBIT_MIN * kx - 4f, hy, cr.width * 0.6f, hf * 1.5f), _spHudR, _spHud);
            }

            int f = Mathf.Max(UIKit.Fs(LIFT_IN), Mathf.RoundToInt(_hm.LblSize * ky));
            _spLbl.fontSize = f;
            // Each label is centred in a 240-wide box around its scaled canvas point.
            for (int i = 0; i < _hm.LblN; i++)
            {
                int k = _hm.LblIx[i];
                string nm = PlainLobe(_hm.LblText(k));
                float tx = ox + _hm.LblX[i] * kx, ty = oy + _hm.LblY[i] * ky;
                HoloMind.DrawName(new Rect(tx - 120f, ty - f * 0.75f, 240f, f * 1.5f), nm, _spLbl,
                                  _hm.LblInk(i), _hm.LblOutline(i));
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// The action text is rebuilt on every call, and the summary only when the lobe, grown or
        /// cell counts change. The lobe explanation is rebuilt only when ReadSerial or Sel differs
        /// from the cached values.
        /// </summary>
        void SpLobeRead(Sim sim)
        {
            _spHudR = sim != null && sim.Alive ? ThoughtWords.Act(sim) : "resting for good";
            if (_hm.HasMap)
            {
                int grown = _hm.NewLobes + _hm.CopiedLobes;
                int lobes = _hm.LobeCount, cells = _hm.CellCount;
                if (_spSummary == null || lobes != _spSumL || grown != _spSumNew || cells != _spSumC)
                {
                    _spSumL = lobes; _spSumNew = grown; _spSumC = cells;
                    // For example, 14 lobes, 1 grown and 12000 cells give "14 brain parts, 1 of
                    // them new in its kind", the separator, then the cell count formatted with N0
                    // under IC.
                    _spSummary = lobes.ToString() + " brain parts"
                               + (grown > 0 ? ", " + grown.ToString() + " of them new in its kind" : "")
                               + THOUGHT_SELF_SEP + cells.ToString("N0", IC) + " brain cells";
                }
            }
            if (_hm.ReadSerial == _spLobeSerial && _hm.Sel == _spLobeSel) return;
            _spLobeSerial = _hm.ReadSerial;
            _spLobeSel = _hm.Sel;
            int sel = _hm.Sel;
            if (sel < 0 || !_hm.HasMap) { _spLobeHead = null; return; }

            string name = _hm.NameOfLobe(sel);
            string key = name != null ? name.ToLowerInvariant() : "";
            int kind = Array.IndexOf(Norvanor.LOBES, key);
            // Lobe names not in Norvanor.LOBES are looked up in KIND_INFO from index 13 on.
            if (kind < 0)
                for (int m = 13; m < HoloMind.KIND_INFO.Length; m++)
                    if (HoloMind.KIND_INFO[m][0] == key) { kind = m; break; }
            // A name found in neither list gets a two-entry fallback that uses the key, or "a new
            // part" when the key is empty.
            string[] info = kind < 0 || kind >= HoloMind.KIND_INFO.Length
                ? new[] { key.Length > 0 ? key : "a new part", "a part this buddy's own genes grew" }
                : HoloMind.KIND_INFO[kind];

            string head = info[0];
            // The first letter is capitalised. The text also gains a full stop, and empty strings
            // pass through unchanged.
            _spLobeHead = head.Length > 0 ? char.ToUpperInvariant(head[0]) + head.Substring(1) : head;
            string text = info[1];
            _spLobeText = text.Length > 0 ? char.ToUpperInvariant(text[0]) + text.Substring(1) + "." : text;
            _spLobeHue = Canvas2D.Hsla((float)_hm.LblHue(sel), 85f, 70f, 1f);

            string origin = _hm.OriginText(sel) ?? "";
            if (origin.StartsWith("one of the 13", StringComparison.Ordinal))
                _spLobeOrigin = "Every buddy has this part.";
            else if (origin.StartsWith("new in", StringComparison.Ordinal))
                _spLobeOrigin = "New in its kind -- its family grew it.";
            else if (origin.StartsWith("copied from ", StringComparison.Ordinal))
            {
                // 12 is the length of "copied from ". The name is cut at the first comma, and a
                // comma at index 0 is ignored.
                string from = origin.Substring(12);
                int comma = from.IndexOf(',');
                if (comma > 0) from = from.Substring(0, comma);
                _spLobeOrigin = "A copy of its " + PlainLobe(from) + " part, made by a change in its genes.";
            }
            else if (origin.Length > 0)
                _spLobeOrigin = "It grew this part itself.";
            else
                _spLobeOrigin = null;

            _spLobeBusy = -1f;
            _spLobeBusyT = null;
            string rt = _hm.RText;
            // The busy meter reads the digits just before the last "% output" in RText. For "...
            // 37% output", q walks back over 7 and 3, so pct is 37, giving 0.37 and "busy".
            int at = rt != null ? rt.LastIndexOf("% output", StringComparison.Ordinal) : -1;
            if (at > 0)
            {
                int q = at;
                while (q > 0 && char.IsDigit(rt[q - 1])) q--;
                int pct;
                if (q < at && int.TryParse(rt.Substring(q, at - q), NumberStyles.Integer, IC, out pct))
                {
                    _spLobeBusy = Mathf.Clamp01(pct / 100f);
                    // The thresholds are: above 55 is working hard, above 22 is busy, above 6 is
                    // ticking over, and anything lower is quiet. With no digits, the meter stays
                    // at -1 and its text stays null.
                    _spLobeBusyT = pct > 55 ? "working hard" : pct > 22 ? "busy" : pct > 6 ? "ticking over" : "quiet";
                }
            }
        }
    }
}
