using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Evolution.Organism
{
    // -----------------------------------------------------------------------
    // The words of one vale, as a data structure instead of a log line.
    //
    // A word is (text, meaning). Every coinage, variant and arrival gets an
    // entry; the knower counts are recounted from the residents' word slots.
    // -----------------------------------------------------------------------
    public sealed class MindLexicon
    {
        // Past the cap a coinage, a variant or an arrival is refused and
        // counted (Refused), never grown without limit.
        public const int LEX_MAX = 1024;

        public readonly List<LexWord> Words = new List<LexWord>();
        readonly Dictionary<string, int> _byText = new Dictionary<string, int>(StringComparer.Ordinal);

        public int Refused;          // coinages, variants and arrivals refused at the cap
        public int Coinages;         // original inventions, all time
        public int Variants;         // near-miss hearings drifted, all time
        public int Arrived;          // words found in a resident's slots but not in the lexicon
        public int KinHeard;         // hearings taken as coming from a parent

        public int AliveN;           // recounted: words someone still knows
        public int Known2N;          // recounted: words known by two or more minds
        public int DialectN;         // recounted: alive words whose coiner is dead

        // Dirty asks for a recount on the next round; RecountTick is the
        // tick of the last recount. Ordinal only.
        public bool Dirty;
        public long RecountTick = -1;

        public int IdOf(string text) =>
            text != null && _byText.TryGetValue(text, out var id) ? id : -1;

        public LexWord ById(int id) =>
            id >= 0 && id < Words.Count ? Words[id] : null;

        /// <summary>
        /// Assumes the text is not already present. A repeated text would leave two entries and
        /// point _byText at the newer id, so callers check IdOf first.
        /// </summary>
        public LexWord Add(string text, int meaning, string coiner, long born, int parent, int origin)
        {
            var w = new LexWord
            {
                Id = Words.Count,
                Text = text,
                Meaning = meaning,
                Coiner = coiner,
                Born = born,
                Parent = parent,
                Origin = origin
            };
            Words.Add(w);
            // Ids are list positions, so ById and IdOf stay in step only while Words is appended
            // to and never reordered or removed from.
            _byText[text] = w.Id;
            return w;
        }
    }

    // One utterance: who said which word on which round, and who heard it.
    // Only the first MAX_HEARERS hearers of an utterance are recorded.
    // -----------------------------------------------------------------------
    public sealed class SpeechEvent
    {
        public long Round = -1;
        public long Tick = -1;
        public int Speaker = -1;           // the Sim's index in Residents
        public string SpeakerSeed;         // the index is not an identity
        public int WordId = -1;            // the lexicon entry, or -1
        public bool Coined;                // this utterance made its lexicon entry
        public int HearerN;
        public readonly int[] Hearers = new int[SpeechFeed.MAX_HEARERS];
        // Parallel to Hearers: each hearer's seed.
        public readonly string[] HearerSeeds = new string[SpeechFeed.MAX_HEARERS];
        // Parallel to Hearers: the lexicon id of what each hearer HEARD AS,
        // or -1 when it is not in the lexicon.
        public readonly int[] HeardAs = new int[SpeechFeed.MAX_HEARERS];
    }

    public sealed class SpeechFeed
    {
        public const int N = 32;
        public const int MAX_HEARERS = 16;
        public long Written;
        /// <summary>
        /// Written only grows, so Count tops out at N once the ring has filled.
        /// </summary>
        public int Count => Written >= N ? N : (int)Written;
        public readonly SpeechEvent[] Ring = new SpeechEvent[N];

        public SpeechFeed()
        {
            for (int k = 0; k < N; k++) Ring[k] = new SpeechEvent();
        }

        /// <summary>
        /// k counts back from the newest event: k = 0 is the last written, k = Count - 1 the oldest
        /// still held. With Written = 40 and N = 32, k = 0 reads Ring[39 % 32] = Ring[7].
        /// </summary>
        public SpeechEvent At(int k) =>
            k < 0 || k >= Count ? null : Ring[(int)((Written - 1 - k) % N)];

        /// <summary>
        /// Reuses the oldest slot once the ring has wrapped. Only HearerN is reset, so every other
        /// field keeps the overwritten event's values until the caller sets them.
        /// </summary>
        internal SpeechEvent Next()
        {
            var e = Ring[Written % N];
            Written++;
            e.HearerN = 0;
            return e;
        }
    }

    // One Sim's voice, read from its voice gene: eight syllables, a coinage
    // attention, a coinage rate and a hearing fidelity, plus the seed hash
    // every word draw of this Sim is keyed on.
    // -----------------------------------------------------------------------
    public sealed class MindVoice
    {
        public readonly string[] Syl = new string[MindWords.V_SYL];
        public int CoinAtt;          // in hundredths of attention
        public int CoinRate;         // invented-word chance, in 1/100000
        public int Fidelity;         // perception noise gate, 0..255
        public uint SeedHash;
        public int Coined;           // words this voice has coined

        // The word this voice last coined: its slot, its lexicon entry and
        // the round it was said on. -1 until this life coins one.
        public int CoinedSlot = -1;
        public int CoinedId = -1;
        public long CoinedRound = -1;
    }

    public static class MindWords
    {
        // 84 syllables, 14 consonants by 6 vowels; a voice holds eight of
        // them, then its three attributes.
        public const int N_SYL = 84;
        public const int V_SYL = 8;
        public const int V_COIN_ATT = 8;
        public const int V_COIN_RATE = 9;
        public const int V_FIDELITY = 10;
        public const int V_N = 11;
        public const int COIN_ATT0 = 60;
        public const int COIN_RATE0 = 8000;
        public const int FIDELITY0 = 216;
        // A coinage binds its meaning at least this strongly.
        public const float COIN_BIND = 0.60f;

        public const double KIN_X = 2;
        // Every this many ticks a full recount runs and adopts new words.
        public const int RECOUNT_EVERY = 1000;

        public static string SylText(int s)
        {
            // An out-of-range syllable index falls back to syllable 0 rather than throwing, so a
            // damaged gene still prints and speaks.
            if (s < 0 || s >= N_SYL) s = 0;
            // Consonant-major order: s = 13 gives CONS[13 / 6] = 'g' and VOWS[13 % 6] = 'e', so
            // "ge".
            return new string(new[] { CONS[s / VOWS.Length], VOWS[s % VOWS.Length] });
        }
        public static int VoiceDefault(int i) => i == V_FIDELITY ? FIDELITY0 :
                                                  i == V_COIN_RATE ? COIN_RATE0 :
                                                  i == V_COIN_ATT ? COIN_ATT0 : 0;
        public static void VoiceRange(int i, out int lo, out int hi)
        {
            lo = 0;
            // Syllable fields span 0..83; coinAtt 0..1000, coinRate 0..100000; fidelity and any
            // other index 0..255.
            hi = i < V_SYL ? N_SYL - 1 : i == V_COIN_ATT ? 1000 :
                 i == V_COIN_RATE ? 100000 : 255;
        }
        public static string VoiceField(int i) => i < V_SYL ? "syllable" + i :
            i == V_COIN_ATT ? "coinAtt" : i == V_COIN_RATE ? "coinRate" :
            i == V_FIDELITY ? "fidelity" : "v" + i;
        public static string VoiceText(int[] v)
        {
            if (v == null) return "-";
            var sb = new StringBuilder("voice ");
            for (int s = 0; s < V_SYL && s < v.Length; s++)
            {
                if (s > 0) sb.Append('-');
                sb.Append(SylText(v[s]));
            }
            // A voice array shorter than V_N prints only its syllables, so short or truncated
            // genes can still be shown.
            if (v.Length >= V_N)
                sb.Append(" coin at ").Append(v[V_COIN_ATT] / 100.0)
                  .Append(" rate ").Append(v[V_COIN_RATE]).Append("/100k")
                  .Append(" fidelity ").Append(v[V_FIDELITY]);
            return sb.ToString();
        }

        // The founder voice of a seed: FNV-1a of the salt and the seed, then
        // one mixing step per syllable; the attributes take their defaults.
        public static int[] FounderVoice(string seedHex)
        {
            var v = new int[V_N];
            uint h = Rng.Fnv1a("VB-VOICE|" + seedHex);
            for (int s = 0; s < V_SYL; s++)
            {
                // Each syllable mixes in a different odd multiple of the constant, so the eight
                // draws differ even though they start from one hash.
                h = Rng.Fmix32(h + (uint)(unchecked(0x9E3779B9 * (s + 1))));
                v[s] = (int)(h % N_SYL);
            }
            v[V_COIN_ATT] = COIN_ATT0; v[V_COIN_RATE] = COIN_RATE0;
            v[V_FIDELITY] = FIDELITY0;
            return v;
        }

        // A point mutation of a voice gene: a syllable swap at 6 in 8, else
        // one attribute stepped up or down, mirrored and then held at its
        // bounds.
        internal static void PointVoice(Allele a, GeneRng rng,
            Func<long, int, int> stepAbs, MutationRecord rec)
        {
            // Draws 0..5 swap a syllable (6 in 8). A 6 steps coinAtt or coinRate with even odds
            // between them, and a 7 steps fidelity, so each attribute gets 1 in 8.
            int pick = rng.Below(8);
            if (pick < 6) { SwapSyllable(a, rng, rec); return; }
            var vals = a.Gene.Vals;
            int idx = pick == 6 ? rng.Below(2) == 0 ? V_COIN_ATT : V_COIN_RATE
                                : V_FIDELITY;
            VoiceRange(idx, out int lo, out int hi);
            int cur = vals[idx];
            // Fidelity steps on its full 255 range, while the other attributes step on their
            // current value. The floor of 1 keeps a zero value able to move.
            int step = stepAbs(Math.Max(1, idx == V_FIDELITY ? 255 : cur), a.Degree);
            long t = (long)cur + step;
            // When the step would leave the range it is tried in the other direction; only if that
            // fails too is the value clamped.
            if (t < lo || t > hi) t = (long)cur - step;     // mirrors MutationEngine
            if (t < lo || t > hi)
            {
                MindTrace.Hit(null, "Voice " + VoiceField(idx) + " held at its bound");
                t = t < lo ? lo : hi;
            }
            vals[idx] = (int)t;
            rec.Field = VoiceField(idx); rec.Before = cur; rec.After = vals[idx];
        }
        internal static void SwapSyllable(Allele a, GeneRng rng, MutationRecord rec)
        {
            var vals = a.Gene.Vals;
            int s = rng.Below(V_SYL);
            int old = vals[s];
            // Drawing from N_SYL - 1 and skipping past the old value ensures the new syllable
            // always differs. With old = 10, nj = 10 gives 11 and nj = 9 gives 9.
            int nj = rng.Below(N_SYL - 1);
            int n = nj >= old ? nj + 1 : nj;
            vals[s] = n;
            rec.Field = VoiceField(s); rec.Before = old; rec.After = n;
        }

        // A founder's voice gene, added to its founder block.
        internal static void FounderBlock(FounderBlock b, int slot, int chrom)
        {
            b.Add(slot, chrom, new Gene { Type = GeneType.Voice,
                Vals = FounderVoice(b.SeedHex), Header = GeneHeader.Mk(new[] { "*" }, 0) }, false);
        }

        // The voice of one Sim, or null. Built lazily and cached on the Sim.
        public static MindVoice VoiceOf(Sim sim)
        {
            if (sim == null || sim.Brain == null || !sim.Brain.Mind) return null;
            // The cache is never refreshed here, so a gene change after the first call does not
            // reach a cached voice.
            if (sim.Voice != null) return sim.Voice;
            int[] vals = null;
            var g = sim.Genome;
            if (g != null && g.Genes != null)
                for (int i = 0; i < g.Genes.Count; i++)
                    if (g.Genes[i].Type == GeneType.Voice && g.Genes[i].Vals != null &&
                        g.Genes[i].Vals.Length == V_N)
                    { vals = g.Genes[i].Vals; break; }
            if (vals == null)
            {
                // No voice gene: fall back to the seed's founder voice.
                MindTrace.Hit(sim.Brain, "no voice gene -- the seed's own voice");
                vals = FounderVoice(sim.GenomeSeed);
            }
            var v = new MindVoice
            {
                CoinAtt = vals[V_COIN_ATT],
                CoinRate = vals[V_COIN_RATE],
                Fidelity = vals[V_FIDELITY],
                SeedHash = Rng.Fnv1a("VB-WORDS|" + sim.GenomeSeed)
            };
            for (int s = 0; s < V_SYL; s++) v.Syl[s] = SylText(vals[s]);
            sim.Voice = v;
            return v;
        }

        // A hash of the voice seed, a clock, a small index and a salt.
        static uint H(uint seed, long a, int b, uint salt) =>
            Rng.Fmix32((seed ^ Rng.Fmix32((uint)a * 2654435761u ^
                (uint)(a >> 32) * 2146121005u ^ (uint)(b * -2048144777) ^ salt)) + salt);

        // 4 or 6 characters, all syllabic: what can be a coined word.
        public static bool IsSyllabic(string w)
        {
            // Only two or three syllables qualify: length 4 or 6. A 5-character string fails the
            // odd-length test.
            if (w == null || w.Length < 4 || w.Length > 6 || (w.Length & 1) != 0) return false;
            for (int i = 0; i < w.Length; i += 2)
                if (Array.IndexOf(CONS, w[i]) < 0 || Array.IndexOf(VOWS, w[i + 1]) < 0) return false;
            return true;
        }

        // ---- Talk: coinage ----------------------------------------------------

        // Called with the action a Sim takes; coins a word for what it
        // attends to. Gate counts how far each call got.
        internal static void Coin(Sim sim, int action)
        {
            Gate[0]++;
            // Only action 5 can coin. The Gate counters after each check record how many calls got
            // that far.
            if (action != 5) return;
            Gate[1]++;
            if (MindEye.Referent(sim, 131072L) == null) return;
            Gate[2]++;
            // One utterance per Sim per round: a Sim that has already set Spoke does not coin.
            if (sim.Spoke >= 0) return;            // already spoke
            Gate[3]++;
            World w = sim.World;
            ValeShared v = w != null ? w.Shared : null;
            if (v == null || !v.MindVale || v.WordsDisabled) return;
            try
            {
                if (Mind.IsAsleep(sim) || !World2DKin.CanTalk(sim)) return;
                var mv = VoiceOf(sim);
                // Salience is scaled by 100 to match CoinAtt's hundredths. The negated comparison
                // also rejects a NaN salience.
                if (mv == null || !(sim.Attend.Sal * 100.0 >= mv.CoinAtt)) return;
                Gate[4]++;
                int k = sim.Attend.Kind;
                if (k < 0 || k >= 20) return;
                // Coins with probability CoinRate / 100000. The default 8000 gives 8%, and the
                // draw is fixed for a given brain clock and kind.
                if (H(mv.SeedHash, sim.Clocks.Brain, k, 786705u) % 100000u >=
                    (uint)mv.CoinRate) return;
                Gate[5]++;
                uint hash = H(mv.SeedHash, sim.Clocks.Brain, k, 368923u);
                // The low bit picks two or three syllables. Each syllable then takes its own 3
                // bits (from bit 1, 4, 7) to choose one of the voice's eight.
                int n = 2 + (int)(hash & 1);
                var sb = new StringBuilder(6);
                for (int i = 0; i < n; i++)
                    sb.Append(mv.Syl[(int)(hash >> (1 + 3 * i)) & 7]);
                string word = sb.ToString();
                // A word that matches built-in vocabulary is never coined.
                if (Array.IndexOf(Norvanor.VOCAB, word) >= 0) return;

                var lex = v.Lexicon ?? (v.Lexicon = new MindLexicon());
                int lexId = lex.IdOf(word);
                // A word already in the lexicon is still coined when it is full; only a new entry
                // is refused.
                if (lexId < 0 && lex.Words.Count >= MindLexicon.LEX_MAX)
                {
                    // A refusal is counted, and named the first time.
                    if (lex.Refused++ == 0) v.Trace(
                        "lexicon full at " + MindLexicon.LEX_MAX + " words -- coinages refused");
                    return;
                }
                int slot = Doors.WordSlotOf(sim, word);
                if (slot < 0) return;
                // Each word slot holds one association per kind.
                const int SLOT_STRIDE = 20;
                int idx = slot * SLOT_STRIDE + k;
                if (sim.Assoc != null && idx < sim.Assoc.Length &&
                    sim.Assoc[idx] < COIN_BIND) sim.Assoc[idx] = COIN_BIND;

                var lword = lexId >= 0 ? lex.Words[lexId] :
                    lex.Add(word, k, sim.GenomeSeed, v.Tick, -1, 0);
                sim.Spoke = slot;
                mv.CoinedSlot = slot;
                mv.CoinedId = lword.Id;
                mv.CoinedRound = v.Round;
                mv.Coined++;
                lex.Coinages++;
            }
            catch (Exception e) { v.FaultWords(e); }
        }

        // The slot of the word this Sim coined THIS round, or -1 when there
        // is none or its slot is gone.
        internal static int CoinedNow(Sim sim, ValeShared v)
        {
            var mv = sim.Voice;
            // Compares rounds, so a word coined in an earlier round returns -1 even though
            // CoinedSlot is still set.
            if (mv == null || v == null || v.WordsDisabled || mv.CoinedRound != v.Round)
                return -1;
            var row = sim.WordsLedger;
            int slot = mv.CoinedSlot;
            if (slot < 0 || row == null || slot >= row.Length || row[slot] == null) return -1;
            return slot;
        }

        // A word was said: count it and record the utterance in the feed.
        internal static void OnSaid(ValeShared v, int i, Sim sim, string word, bool coinedNow)
        {
            if (v == null || !v.MindVale || v.WordsDisabled || v.Lexicon == null) return;
            try
            {
                int id = v.Lexicon.IdOf(word);
                // Words not in the lexicon are neither counted nor fed.
                if (id < 0) return;
                v.Lexicon.Words[id].Said++;
                // The feed is created on first use; the event's hearers are filled in later by
                // OnHeard.
                var e = (v.Speech ?? (v.Speech = new SpeechFeed())).Next();
                e.Round = v.Round; e.Tick = v.Tick;
                e.Speaker = i; e.SpeakerSeed = sim.GenomeSeed;
                e.WordId = id; e.Coined = coinedNow;
            }
            catch (Exception e2) { v.FaultWords(e2); }
        }

        // The lexicon id a raw word is bound to right now, or -1.
        internal static int LexIdOf(ValeShared v, string word)
        {
            if (v == null || !v.MindVale || v.WordsDisabled || v.Lexicon == null) return -1;
            return v.Lexicon.IdOf(word);
        }

        // What a listener heard. A word the hearer already knows, or one
        // that passes its fidelity gate, is heard as it is; otherwise one
        // syllable is misheard as one of the hearer's own, and the variant
        // enters the lexicon.
        internal static string Hearing(ValeShared v, Sim hearer, int wordId, string word)
        {
            try
            {
                var mv = VoiceOf(hearer);
                if (mv == null || !IsSyllabic(word)) return word;
                // A word already known is never misheard.
                if (World2DKin.SlotOfKnown(hearer, word) >= 0) return word;
                uint hash = H(mv.SeedHash, v.Round, wordId, 15947u);
                // The gate passes when the hash mod 255 falls below Fidelity. The default 216
                // passes about 216 / 255, roughly 85% of hearings.
                if ((int)(hash % 255u) < mv.Fidelity) return word;
                int n = word.Length / 2;
                // j is a syllable index, so 2 * j is its first character.
                int j = (int)((hash >> 8) % (uint)n);
                // A changed syllable reads as another of the hearer's sounds;
                // the same syllable is no change at all.
                string ns = mv.Syl[(int)(hash >> 16) & 7];
                if (word[2 * j] == ns[0] && word[2 * j + 1] == ns[1])
                    return word;
                string variant = word.Substring(0, 2 * j) + ns +
                    word.Substring(2 * j + 2);
                // A variant that would match built-in vocabulary is dropped and the original is
                // heard instead.
                if (Array.IndexOf(Norvanor.VOCAB, variant) >= 0) return word;

                var lex = v.Lexicon;
                // An existing variant is reused, not added again, and Variants counts only new
                // entries.
                if (lex.IdOf(variant) < 0)
                {
                    if (lex.Words.Count >= MindLexicon.LEX_MAX)
                    {
                        if (lex.Refused++ == 0) v.Trace(
                            "lexicon full at " + MindLexicon.LEX_MAX + " words -- variants refused");
                        return word;
                    }
                    // The SPEAKER's meaning, so a variant still says the
                    // same thing.
                    var src = lex.Words[wordId];
                    lex.Add(variant, src.Meaning, hearer.GenomeSeed, v.Tick, wordId, 1);
                    lex.Variants++;
                }
                return variant;
            }
            catch (Exception e) { v.FaultWords(e); return word; }
        }

        // After a hearer has learned the word. `heard` is what the hearer
        // came to hold -- the variant when the noise model landed.
        internal static void OnHeard(ValeShared v, int k, Sim speaker, int h, Sim hearer,
                                     string heard, bool learned)
        {
            try
            {
                if (hearer.Brain == null || !hearer.Brain.Mind) return;
                // A young hearer marks a word heard from a parent as kin.
                if (hearer.LifeStageIdx <= 1 && IsParent(v, hearer, speaker) && hearer.Ring != null)
                {
                    int slot = World2DKin.SlotOfKnown(hearer, heard);
                    for (int r = 0; r < hearer.Ring.Count; r++)
                        if (hearer.Ring[r].Tok == slot) hearer.Ring[r].Kin = 1;
                    // Assumes a lexicon exists whenever a mind hears.
                    v.Lexicon.KinHeard++;
                }

                if (!learned || v.Speech == null) return;
                var s = v.Speech;
                for (int i = 0; i < s.Count; i++)
                {
                    var e = s.At(i);
                    // Events are read newest first, so the scan stops at the first one older than
                    // the previous round.
                    if (e.Round < v.Round - 1) break;
                    // Matches the speaker's utterance from the previous round, since hearing takes
                    // effect one round after speech.
                    if (e.Speaker == k && e.Round == v.Round - 1)
                    {
                        // A full event drops further hearers without error.
                        if (e.HearerN >= SpeechFeed.MAX_HEARERS) break;
                        e.Hearers[e.HearerN] = h;
                        e.HearerSeeds[e.HearerN] = hearer.GenomeSeed;
                        e.HeardAs[e.HearerN] = v.Lexicon.IdOf(heard);
                        e.HearerN++;
                        break;
                    }
                }
            }
            catch (Exception ex) { v.FaultWords(ex); }
        }

        // ---- the lexicon: recount and queries ---------------------------------

        // True when the ledger names `parent` as the carrier or sire of `child`.
        public static bool IsParent(ValeShared v, Sim child, Sim parent)
        {
            if (v == null || child == null || parent == null) return false;
            int bi = Link.BirthRow(v.Ledger, child.GenomeSeed);
            if (bi < 0) return false;
            var b = v.Ledger.Births[bi];
            return b != null && (b.Carrier == parent.GenomeSeed || b.Sire == parent.GenomeSeed);
        }
        // Once per round: a full recount every RECOUNT_EVERY ticks, else a
        // recount without adoption when something changed.
        internal static void Round(ValeShared v)
        {
            var lex = v.Lexicon;
            // A tick divisible by RECOUNT_EVERY always recounts with adoption, even when nothing
            // is marked dirty and the lexicon is null.
            if (v.Tick % RECOUNT_EVERY == 0)
                Recount(v, true);
            else if (lex != null && lex.Dirty)
                Recount(v, false);
        }
        public static void Recount(ValeShared v, bool adopt)
        {
            if (v == null || !v.MindVale) return;
            var lex = v.Lexicon;
            if (lex == null)
            {
                // Only an adopting recount creates the lexicon, and only when
                // some living mind holds a coined-looking word.
                if (!adopt) return;
                bool any = false;
                foreach (var r in v.Residents)
                    if (r != null && r.Alive && r.Brain != null && r.Brain.Mind && r.WordsLedger != null)
                        foreach (var ow in r.WordsLedger)
                            if (ow != null && IsSyllabic(ow.W) &&
                                Array.IndexOf(Norvanor.VOCAB, ow.W) < 0) { any = true; break; }
                if (!any) return; // No lexicon and nothing coined: leave it null.
                lex = v.Lexicon = new MindLexicon();
            }
            // Knowers is rebuilt from zero every recount, so counts loaded from a save last only
            // until the first recount.
            foreach (var w in lex.Words) w.Knowers = 0;
            var living = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in v.Residents)
            {
                if (r == null || !r.Alive || r.Brain == null || !r.Brain.Mind ||
                    r.WordsLedger == null) continue;
                living.Add(r.GenomeSeed);
                var row = r.WordsLedger;
                // Slots below 16 are skipped; only slots 16 and up are counted or adopted.
                for (int s = 16; s < row.Length; s++)
                {
                    var ew = row[s];
                    if (ew == null) continue;
                    int id = lex.IdOf(ew.W);
                    if (id < 0 && adopt && IsSyllabic(ew.W) &&
                        Array.IndexOf(Norvanor.VOCAB, ew.W) < 0)
                    {
                        // A word that arrived outside the lexicon. Meaning =
                        // the kind the slot is most strongly bound to, or -1
                        // when it is bound to none.
                        if (lex.Words.Count >= MindLexicon.LEX_MAX)
                        {
                            if (lex.Refused++ == 0) v.Trace(
                                "lexicon full at " + MindLexicon.LEX_MAX +
                                " words -- arrivals refused");
                            continue;
                        }
                        int meaning = -1; double best = 0;
                        var a = r.Assoc;
                        int width = 20;
                        if (a != null && (s + 1) * width <= a.Length)
                            for (int k = 0; k < width; k++)
                                if (a[s * width + k] > best) { best = a[s * width + k]; meaning = k; }
                        id = lex.Add(ew.W, meaning, null, v.Tick, -1, 2).Id;
                        lex.Arrived++;
                    }
                    // A resident holding the same word in two slots adds two knowers.
                    if (id >= 0) lex.Words[id].Knowers++;
                }
            }
            int alive = 0, known2 = 0, dialect = 0;
            foreach (var w in lex.Words)
            {
                w.Alive = w.Knowers > 0;
                // A word with no recorded coiner, such as an arrival, counts as dialect whenever
                // it is alive.
                w.Dialect = w.Alive && (w.Coiner == null || !living.Contains(w.Coiner));
                if (w.Alive) alive++;
                if (w.Knowers >= 2) known2++;
                if (w.Dialect) dialect++;
            }
            lex.AliveN = alive; lex.Known2N = known2; lex.DialectN = dialect;
            lex.RecountTick = v.Tick; lex.Dirty = false;
        }

        // ---- save and the vale line -------------------------------------------

        public static void WriteVale(Json.W w, ValeShared v)
        {
            var lex = v.Lexicon;
            // An empty lexicon writes no key, and reading that save leaves the lexicon null.
            if (lex == null || lex.Words.Count == 0) return;
            w.Key("lexicon").Obj().Key("n").Arr()
                .Int(lex.Coinages).Int(lex.Variants).Int(lex.Arrived)
                .Int(lex.KinHeard).Int(lex.Refused).EndArr()
                .Key("words").Arr();
            foreach (var e in lex.Words)
                w.Arr().Str(e.Text).Int(e.Meaning).Str(e.Coiner ?? "")
                       .Int(e.Born).Int(e.Parent).Int(e.Origin)
                       .Int(e.Said).Int(e.Knowers).Bool(e.Alive).EndArr();
            w.EndArr().End();
        }
        public static void ReadVale(JObj raw, ValeShared v)
        {
            // Lexicon and speech are both cleared first, so a save without a lexicon leaves none
            // behind and the speech feed is never restored.
            v.Lexicon = null;
            v.Speech = null;
            var lo = raw != null ? Json.AsObj(raw["lexicon"]) : null;
            if (lo == null) return;
            var lex = new MindLexicon();
            var n = Json.AsArr(lo["n"]);
            if (n != null && n.Count >= 5)
            {
                lex.Coinages = Json.ClampInt(n[0], 0, 2000000000); lex.Variants = Json.ClampInt(n[1], 0, 2000000000);
                lex.Arrived = Json.ClampInt(n[2], 0, 2000000000); lex.KinHeard = Json.ClampInt(n[3], 0, 2000000000);
                lex.Refused = Json.ClampInt(n[4], 0, 2000000000);
            }
            var ws = Json.AsArr(lo["words"]);
            if (ws != null)
                for (int i = 0; i < ws.Count && lex.Words.Count < MindLexicon.LEX_MAX; i++)
                {
                    var e = Json.AsArr(ws[i]);
                    // Seven columns are required. Knowers and Alive are optional, from column 9.
                    if (e == null || e.Count < 7) continue;
                    var text = Words.Sanitize(e[0] as string);
                    if (text.Length == 0 || lex.IdOf(text) >= 0) // no twice-known word: the lexicon is a SET
                    { MindTrace.Hit(null, "lexicon entry " + i + " dropped on load (empty or twice)"); continue; }
                    var coiner = e[2] as string;
                    var le = lex.Add(text, Json.ClampInt(e[1], -1, 4095),
                        string.IsNullOrEmpty(coiner) ? null : coiner,
                        (long)Json.ClampNum(e[3], 0, 1e15, 0),
                        Json.ClampInt(e[4], -1, MindLexicon.LEX_MAX - 1),
                        Json.ClampInt(e[5], 0, 2));
                    le.Said = Json.ClampInt(e[6], 0, 2000000000);
                    // The recounted truth is what we saved, if present.
                    if (e.Count >= 9) { le.Knowers = Json.ClampInt(e[7], 0, 2000000000); le.Alive = Json.Truthy(e[8]); }
                    // Ids are assigned in load order, so skipped entries shift later ids. A parent
                    // that no longer comes before its word is cut to -1.
                    if (le.Parent >= le.Id) le.Parent = -1;     // a parent must come before its word
                }
            lex.Dirty = true;                   // a loaded lexicon waits for the next round's recount
            v.Lexicon = lex;
        }

        // The save-line payload: ';X'-fenced, '/'-columned -- neither can
        // appear in a word built from this syllabary.
        public static string ValeText(ValeShared v)
        {
            var lex = v.Lexicon;
            if (lex == null || lex.Words.Count == 0) return "";
            // Roughly 32 characters per word is reserved up front.
            var sb = new StringBuilder(32 + lex.Words.Count * 32);
            sb.Append(";X").Append(lex.Coinages).Append(',').Append(lex.Variants).Append(',')
              .Append(lex.Arrived).Append(',').Append(lex.KinHeard).Append(',').Append(lex.Refused);
            foreach (var e in lex.Words)
                sb.Append(';').Append(e.Text).Append('/').Append(e.Meaning).Append('/')
                  .Append(e.Coiner ?? "-").Append('/').Append(JsNum.IntStr(e.Born)).Append('/')
                  .Append(e.Parent).Append('/').Append(e.Origin).Append('/').Append(e.Said);
            return sb.ToString();
        }

        // One greppable line per word.
        public static string Lines(ValeShared v)
        {
            var lex = v?.Lexicon;
            if (lex == null) return "(no words)\n";
            var sb = new StringBuilder(64 + lex.Words.Count * 64);
            var org = new[] { "coined", "variant", "arrived" };
            foreach (var e in lex.Words)
                sb.Append(e.Id).Append(' ').Append(e.Text)
                  .Append(" means=").Append(e.Meaning >= 0 && e.Meaning < Norvanor.KIND_INFO.Length
                      ? Norvanor.KIND_INFO[e.Meaning].Name : "-")
                  .Append(" by=").Append(e.Coiner != null && e.Coiner.Length >= 8
                      ? e.Coiner.Substring(0, 8) : "?")
                  .Append(" born=").Append(e.Born)
                  .Append(" parent=").Append(e.Parent)
                  .Append(' ').Append(org[e.Origin < 0 || e.Origin > 2 ? 0 : e.Origin])
                  .Append(" said=").Append(e.Said)
                  .Append(" knowers=").Append(e.Knowers)
                  .Append(e.Dialect ? " DIALECT" : e.Alive ? " alive" : " dead")
                  .Append('\n');
            return sb.ToString();
        }

        // The syllabary: a consonant then a vowel.
        public static readonly char[] CONS = { 'b', 'd', 'g', 'h', 'k', 'l', 'm', 'n', 'p', 'r', 's', 't', 'v', 'z' };
        public static readonly char[] VOWS = { 'a', 'e', 'i', 'o', 'u', 'y' };
        // How far each Coin call got, gate by gate.
        public static readonly long[] Gate = new long[6];
        /// <summary>
        /// Nothing in these files reads or writes this flag.
        /// </summary>
        public static bool SayBound = true;
    }
}
