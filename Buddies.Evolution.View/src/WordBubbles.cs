/*
 * Turns the speech feed into on-screen bubbles and sparks, called once per frame with the shared
 * vale state and the current time. Update first expires bubbles and sparks whose life has run out.
 * It then walks the feed's ring window, using per-slot id registers to find events it has not yet
 * taken in. Each new event that is neither throttled nor stale starts a bubble at its speaker, and
 * every shown event spawns sparks for hearers added since the last scan. Residents are re-resolved
 * by genome seed, and a change of vale or feed resets all registers.
 */
using System;
using System.Text;
using UnityEngine;
using Buddies.Evolution.Organism;

namespace Buddies.Evolution.View
{
    /// <summary>
    /// The word readout: every speech event spawns a bubble at the
    /// SPEAKER carrying its word; every newly-heard-by-someone name
    /// travels a spark to ITS hearer. A coined word dwells 4 s and
    /// names its meaning; a reused one fades quicker. A hearer that
    /// heard a different form gets a spark tagged with that variant.
    /// This overlay only renders what SpeechEvent already carries.
    /// </summary>
    public sealed class WordBubbles
    {
        public const int MAX_BUB = 5;
        public const int MAX_SPARK = 14;
        /// <summary>
        /// Throttle for new events per Update: with 7 unseen events, skip is 4, so the four oldest
        /// reused-name events are dropped; a coined event among them still lands but uses up one
        /// skip.
        /// </summary>
        public const int MAX_NEW_PER_FRAME = 3;
        public const int MOTES = 6;
        public const float BUB_LIFE_S = 2.6f;   // reused name
        public const float BUB_NEW_S = 4f;      // a coined word
        public const float TRAVEL_S = 0.8f;     // the spark's road to the hearer
        public const float ARRIVE_S = 0.5f;
        public const float VARIANT_S = 1.9f;    // a spark carrying a mis-heard form
        /// <summary>
        /// Compared against v.Tick - ev.Tick; a stale event is still registered, so it is never
        /// reconsidered, never bubbled and never sparked.
        /// </summary>
        const long STALE_TICKS = 90L;           // events older than this are not shown

        public sealed class Bub
        {
            public bool On, New, Seen;
            public int Speaker = -1;
            public LexWord Word;
            public string Sub;      // "means: ..." - under a new word only
            public float T0, Life;
            public UnityEngine.Color Hue;
            public long Ev;         // the ring event this shows
        }

        public sealed class Spark
        {
            public bool On, Seen, TagSeen;
            public int From = -1, To = -1;
            public float T0, Life;
            public UnityEngine.Color Hue;
            public string Variant;  // the mis-heard form, or null - reused name
        }

        /// <summary>
        /// Fixed pools filled once in the constructor; slots are reused through their On flag
        /// rather than reallocated.
        /// </summary>
        public readonly Bub[] Bubs = new Bub[MAX_BUB];
        public readonly Spark[] Sparks = new Spark[MAX_SPARK];

        /// <summary>Render-side registers for the feed's last 32 event
        /// ids (indexed id % 32): how many hearers were already scanned
        /// for spread, and whether a bubble was BUILT for it.</summary>
        readonly long[] _evId = new long[32];
        readonly int[] _hn = new int[32];
        readonly bool[] _show = new bool[32];
        /// <summary>
        /// Cache of "~ " + word text keyed by word id, grown on demand by VariantText, so the same
        /// variant string is reused across sparks.
        /// </summary>
        string[] _vtxt = new string[64];            // variant text per word id

        public Func<string, UnityEngine.Color> HueOf;   // dialect hue by seed
        public Func<string, string> NameOf;             // seed -> name
        public Action<string> Log;
        /// <summary>
        /// The pools must be filled before Clear runs, since Clear dereferences every slot.
        /// </summary>
        public WordBubbles() { for (int i = 0; i < MAX_BUB; i++) Bubs[i] = new Bub(); for (int i = 0; i < MAX_SPARK; i++) Sparks[i] = new Spark(); Clear(); }

        ValeShared _vale;
        SpeechFeed _feed;

        public void Clear()
        {
            for (int m = 0; m < MAX_BUB; m++) Bubs[m].On = false;
            for (int m = 0; m < MAX_SPARK; m++) Sparks[m].On = false;
            for (int i = 0; i < 32; i++) { _evId[i] = -1; _hn[i] = 0; _show[i] = false; }
            Events = Started = NewStarted = SparksStarted = VariantSparks = Skipped = Evicted = SparkDropped = Stale = 0;
            BubSeen = NewSeen = SparkSeen = TagSeen = BubCalls = SparkCalls = MoteCalls = PeakBub = PeakSpark = 0;
            // Forgetting the feed makes the next Update with a live feed wipe the id registers
            // again; _vale is left alone so the caller's comparison still holds.
            _feed = null;
        }

        public int BubsOn { get { int n = 0; for (int i = 0; i < MAX_BUB; i++) if (Bubs[i].On) n++; return n; } }
        public int SparksOn { get { int n = 0; for (int i = 0; i < MAX_SPARK; i++) if (Sparks[i].On) n++; return n; } }

        public int Events, Started, NewStarted, SparksStarted, VariantSparks,
                   Skipped, Evicted, SparkDropped, Stale;
        public int BubSeen, NewSeen, SparkSeen, TagSeen;
        public int BubCalls, SparkCalls, MoteCalls;
        public int PeakBub, PeakSpark;

        /// <summary>
        /// Fades in over the first 0.25 s and out over the last 0.6 s; with Life 2.6, age 0.1 gives
        /// 0.4 and age 2.3 gives 0.5.
        /// </summary>
        public static float Alpha(Bub b, float now)
        {
            float age = now - b.T0;
            return Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((b.Life - age) / 0.6f);
        }

        static string[] _sub;
        /// <summary>
        /// Lazily built table shifted by one, so slot 0 holds the fallback; kind -1 or any kind
        /// past the table returns "meaning unknown".
        /// </summary>
        public static string MeaningSub(int kind)
        {
            if (_sub == null)
            {
                _sub = new string[Norvanor.KIND_INFO.Length + 1];
                for (int i = 0; i < Norvanor.KIND_INFO.Length; i++) _sub[i + 1] = "means: " + Norvanor.KIND_INFO[i].Name;
                _sub[0] = "meaning unknown";
            }
            return kind >= 0 && kind < Norvanor.KIND_INFO.Length ? _sub[kind + 1] : _sub[0];
        }

        string VariantText(LexWord w)
        {
            // Grows to at least double, or to exactly fit a larger id, so any non-negative id can
            // be cached.
            if (w.Id >= _vtxt.Length) Array.Resize(ref _vtxt, Math.Max(_vtxt.Length * 2, w.Id + 1));
            return _vtxt[w.Id] ?? (_vtxt[w.Id] = "~ " + w.Text);
        }

        /// <summary>
        /// Prefers the stored index when the seed still matches there, otherwise searches by seed;
        /// a null seed trusts the index only if it is in range, and -1 means the resident is gone.
        /// </summary>
        static int Resolve(ValeShared v, int idx, string seed)
        {
            if (seed == null) return idx >= 0 && idx < v.Residents.Count ? idx : -1;
            if (idx >= 0 && idx < v.Residents.Count && v.Residents[idx] != null && v.Residents[idx].GenomeSeed == seed) return idx;
            for (int i = 0; i < v.Residents.Count; i++) if (v.Residents[i] != null && v.Residents[i].GenomeSeed == seed) return i;
            return -1;
        }

        public void Update(ValeShared v, float now)
        {
            // A different vale object resets everything by reference comparison.
            if (v != _vale) { Clear(); _vale = v; }
            // Expiry runs before the early returns, so bubbles keep timing out even while the feed
            // or lexicon is missing.
            for (int i = 0; i < MAX_BUB; i++) { Bub b = Bubs[i]; if (b.On && now - b.T0 >= b.Life) b.On = false; }
            for (int i = 0; i < MAX_SPARK; i++) { Spark k = Sparks[i]; if (k.On && now - k.T0 >= k.Life) k.On = false; }
            if (v == null) return;
            var feed = v.Speech; var lex = v.Lexicon;
            if (feed == null || lex == null) return;
            // Ids from another feed would collide in the registers, so they are wiped on a feed
            // swap.
            if (feed != _feed)
            {
                _feed = feed;
                for (int i = 0; i < 32; i++) { _evId[i] = -1; _hn[i] = 0; _show[i] = false; }
            }
            long written = feed.Written; int count = feed.Count;
            if (count <= 0) return;
            int total = 0;
            // The live window is ids written-count up to written-1; with written 40 and count 10
            // that is ids 30 to 39, each in slot id % 32.
            for (long id = written - count; id < written; id++) if (_evId[(int)(id % 32)] != id) total++;
            int skip = total - MAX_NEW_PER_FRAME;
            for (long id = written - count; id < written; id++)
            {
                int slot = (int)(id % 32); var ev = feed.Ring[slot];
                if (_evId[slot] != id)
                {
                    _evId[slot] = id; _hn[slot] = 0; Events++;
                    bool coined = ev.Coined;
                    bool stale = v.Tick - ev.Tick > STALE_TICKS;
                    bool switch_ = false;
                    // Skips are spent oldest first, so the newest MAX_NEW_PER_FRAME events are the
                    // ones kept.
                    if (skip > 0) { skip--; if (!coined) switch_ = true; } // a reused name may go on skipping; a NEW word must land
                    if (stale) { switch_ = true; Stale++; }
                    else if (switch_) Skipped++;
                    // Set from the throttle decision, not from whether StartBub found the word and
                    // speaker.
                    _show[slot] = !switch_;
                    if (!switch_) StartBub(v, lex, ev, id, now);
                }
                // sparks - its heard names only, each at its own hearer's ear
                if (_show[slot] && ev.HearerN > _hn[slot])
                {
                    StartSparks(v, lex, ev, _hn[slot], Math.Min(ev.HearerN, 16), now);
                    _hn[slot] = ev.HearerN;
                }
            }
            int nb = BubsOn, ns = SparksOn;
            // Peaks record the most bubbles and sparks alive after any Update.
            if (nb > PeakBub) PeakBub = nb; if (ns > PeakSpark) PeakSpark = ns;
        }

        void StartBub(ValeShared v, MindLexicon lex, SpeechEvent ev, long evIx, float now)
        {
            var w = lex.ById(ev.WordId);
            int sp = Resolve(v, ev.Speaker, ev.SpeakerSeed);
            if (w == null || sp < 0) return;
            Bub slot = null;
            // Slot choice: the speaker's live bubble first, then a free one, then the oldest
            // non-new bubble, and if every bubble is new, the oldest of all.
            for (int m = 0; m < MAX_BUB && slot == null; m++) if (Bubs[m].On && Bubs[m].Speaker == sp) slot = Bubs[m];
            for (int m = 0; m < MAX_BUB && slot == null; m++) if (!Bubs[m].On) slot = Bubs[m];
            if (slot == null)
            {
                Bub oldest = null;
                for (int m = 0; m < MAX_BUB; m++) { var b = Bubs[m]; if (!b.New && (oldest == null || b.T0 < oldest.T0)) oldest = b; }
                if (oldest == null) { for (int m = 0; m < MAX_BUB; m++) { var b = Bubs[m]; if (oldest == null || b.T0 < oldest.T0) oldest = b; } }
                slot = oldest; Evicted++;
            }
            slot.On = true; slot.Speaker = sp; slot.Word = w; slot.New = ev.Coined;
            slot.Sub = ev.Coined ? MeaningSub(w.Meaning) : null;
            // A coined word dwells 4 s; a reused one 2.6 s.
            slot.T0 = now; slot.Life = ev.Coined ? BUB_NEW_S : BUB_LIFE_S; slot.Seen = false;
            slot.Ev = evIx;
            // Falls back to white when no hue function is set; sparks do the same.
            slot.Hue = HueOf != null ? HueOf(ev.SpeakerSeed) : UnityEngine.Color.white;
            Started++; if (ev.Coined) NewStarted++;
            if (Log != null)
            {
                // The log line is built only when Log is set.
                var b = new StringBuilder(160);
                b.Append("event #").Append(evIx).Append(" tick ").Append(ev.Tick).Append(": ")
                    .Append(Nm(ev.SpeakerSeed)).Append(" says \"").Append(w.Text).Append("\" (")
                    .Append(MeaningSub(w.Meaning)).Append(")");
                if (ev.Coined) b.Append(" [NEW]");
                b.Append("  -> bubble ").Append(BubsOn).Append(" alive");
                Log(b.ToString());
            }
        }

        void StartSparks(ValeShared v, MindLexicon lex, SpeechEvent ev, int from, int to, float now)
        {
            var word = lex.ById(ev.WordId);
            int sp = Resolve(v, ev.Speaker, ev.SpeakerSeed);
            // A missing word aborts; an unresolved speaker still logs each hearer but starts no
            // spark.
            if (word == null) return;
            var b = Log != null ? new StringBuilder(200) : null;
            if (b != null) b.Append("SPREAD \"").Append(word.Text).Append("\" by ").Append(Nm(ev.SpeakerSeed)).Append(" ->");
            for (int i = from; i < to; i++)
            {
                int h = Resolve(v, ev.Hearers[i], ev.HearerSeeds[i]);
                int hw = ev.HeardAs[i];
                // A variant needs a different, non-negative heard id; an id the lexicon cannot
                // find is treated as plain learning.
                bool variant = hw != ev.WordId && hw >= 0;
                LexWord heard = variant ? lex.ById(hw) : null;
                if (variant && heard == null) variant = false;
                if (b != null) b.Append(' ').Append(Nm(ev.HearerSeeds[i])).Append(variant ? " heard \"" + heard.Text + "\" (VARIANT of \"" + word.Text + "\")" : " learned it").Append(';');
                if (sp < 0 || h < 0) continue;
                Spark slot = null;
                // Sparks never evict: a full pool drops the spark and counts it.
                for (int m = 0; m < MAX_SPARK; m++) if (!Sparks[m].On) { slot = Sparks[m]; break; }
                if (slot == null) { SparkDropped++; continue; }
                slot.On = true; slot.From = sp; slot.To = h; slot.T0 = now;
                slot.Seen = slot.TagSeen = false;
                slot.Hue = HueOf != null ? HueOf(ev.SpeakerSeed) : UnityEngine.Color.white;
                slot.Variant = variant ? VariantText(heard) : null;
                // A plain spark lives 0.8 + 0.5 = 1.3 s; a variant one 0.8 + 1.9 = 2.7 s.
                slot.Life = TRAVEL_S + (variant ? VARIANT_S : 0.5f);
                SparksStarted++; if (variant) VariantSparks++;
            }
            if (b != null) { b.Append(" (").Append(to - from).Append(" new hearer").Append(to - from == 1 ? "" : "s").Append(", sparks alive ").Append(SparksOn).Append(')'); Log(b.ToString()); }
        }
        /// <summary>
        /// Without NameOf the seed itself is shown, or "?" when it is null.
        /// </summary>
        string Nm(string seed) => NameOf != null ? NameOf(seed) : seed ?? "?";
    }
}
