/*
 * Turns the eye state in sim.Eye into the text the mind panel and status lines show. Lobe appends
 * one line per lobe kind to a caller's StringBuilder. Notable, Learned, Stage, Schema and Thought
 * each return one string, or null or an empty string when there is no eye or nothing to say.
 * ItemName and ThingName resolve workspace sources and slot kinds to names, and WayWords caches
 * the open way's words on the EyeLife itself, keyed by WaySerial.
 */
using System;
using System.Globalization;
using System.Text;

namespace Buddies.Evolution.Organism
{
    /// <summary>Track C's words: the mind panel's lobe lines, the notable action
    /// line, the learned-act line and the stage, schema and thought lines.</summary>
    public static class MindEyeText
    {
        private static string ThingName(Sim sim, EyeLife E, int s)
        {
            // Slot kinds outside KIND_INFO, negatives included, read as "something" instead of
            // throwing.
            int k = E.SlotKind[s];
            return k < 0 || k >= Norvanor.KIND_INFO.Length ? "something" : Norvanor.KIND_INFO[k].Name;
        }

        private static string ItemName(Sim sim, EyeLife E, int j)
        {
            // Sources 0 to 3 are the four tracked slots and higher values index SOURCE; s = 6
            // gives "a buddy", and s = 4 with no pain region falls back to SOURCE[4].
            int s = E.WsSrc[j];
            if (s < 0) return "nothing";
            if (s < 4)
            {
                string n = ThingName(sim, E, s);
                return E.SlotMiss[s] > 0 ? n + " (out of sight)" : n;
            }
            if (s == 4 && E.PainRegion >= 0) return "a hurt (" + REGION[E.PainRegion] + ")";
            return SOURCE[s];
        }

        /// <summary>The mind panel's line for one lobe kind. Kinds with no line
        /// append nothing.</summary>
        public static void Lobe(StringBuilder sb, Sim sim, int kind)
        {
            EyeLife E = sim.Eye;
            if (E == null) return;
            switch (kind)
            {
                case 18:
                    sb.Append("holds now: ");
                    if (E.K == 0) sb.Append("nothing");
                    // Each held item is followed by its score at two decimals, e.g. "a buddy
                    // 0.75".
                    for (int j = 0; j < E.K; j++)
                        sb.Append(j > 0 ? ", " : "").Append(ItemName(sim, E, j)).Append(' ').Append(F2(E.WsScore[j]));
                    // The 12 Cand entries above 0.02 are counted even with an empty workspace,
                    // e.g. "nothing  (3 of 12 wanting in)".
                    int on = 0;
                    for (int K = 0; K < 12; K++) if (E.Cand[K] > 0.02f) on++;
                    sb.Append("  (").Append(on).Append(" of ").Append(12).Append(" wanting in)");
                    sb.Append('\n');
                    break;
                case 21:
                    // SchAcc is a fraction shown as a truncated percentage: 0.876 prints 87.
                    sb.Append("expects to notice next: ")
                        .Append(E.SchPred >= 0 ? MindEye.CLASSES[E.SchPred] : "-")
                        .Append("  (right ").Append((int)(E.SchAcc * 100f)).Append("% lately)");
                    if (sim.Chem.Length > 339 && E.SchErr > 0f)
                        sb.Append(" - surprised by where its attention went");
                    sb.Append('\n');
                    break;
                case 19:
                {
                    sb.Append("sure of: ");
                    bool any = false;
                    for (int s = 0; s < 4; s++)
                        if (E.SlotId[s] >= 0)
                        {
                            sb.Append(any ? ", " : "").Append(ThingName(sim, E, s)).Append(' ').Append(F2(E.Conf[s]));
                            any = true;
                        }
                    if (!any) sb.Append("nothing in view");
                    // The length check keeps index 342 in range for shorter Chem arrays; Thought
                    // tests the same entry against 64 instead of 32.
                    if (sim.Chem.Length > 342 && sim.Chem[342] > 32f)
                        sb.Append(" - wants a closer look");
                    sb.Append('\n');
                    break;
                }
                case 20:
                    // A target wins over the stop-to-think state here; Notable and Thought check
                    // CtrlStep first, so when both are set the panel says heading while they say
                    // stopping. Place numbers print one-based.
                    if (E.CtrlTarget >= 0)
                        sb.Append("heading for where it expects ").Append(E.CtrlNeed == (int)Channels.Basic.Water ? "water" : "food")
                            .Append(" (place ").Append(E.CtrlTarget + 1).Append(", sure ").Append(F2(E.CtrlConf)).Append(")\n");
                    else if (E.CtrlStep >= 0) sb.Append("stuck, thinking it through: ").Append(QUERY[Math.Min(4, E.CtrlStep >= 3 ? 4 : E.CtrlDigits % 10)]).Append('\n');
                    else sb.Append("not stuck\n");
                    break;
                case 22:
                {
                    // Keeps the strongest belief above 0.05; strict > keeps the first index on
                    // ties. Each kind owns 16 places, so bi = 37 reads as kind 2 at place 6.
                    int bi = -1; double bs = 0.05;
                    for (int i = 0; i < E.Bel.Length; i++)
                        if (E.Bel[i] > bs)
                        {
                            bs = E.Bel[i];
                            bi = i;
                        }
                    if (bi < 0)
                        sb.Append("believes nothing strongly yet\n");
                    else
                    {
                        int ck = bi / 16;
                        sb.Append("strongest belief: ").Append(ck < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[ck].Name : "a thing of its own kind " + ck).Append(" at place ").Append(bi % 16 + 1).Append(" (").Append(F2(bs)).Append(")\n");
                    }
                    break;
                }
                case 17:
                {
                    // Sums prediction error over the four slots and counts tracked slots now
                    // missing; the sum prints truncated, so 2.9 shows as 2.
                    double surprise = 0d;
                    int miss = 0;
                    for (int s = 0; s < 4; s++)
                    {
                        surprise += E.SlotErr[s];
                        if (E.SlotId[s] >= 0 && E.SlotMiss[s] > 0) miss++;
                    }
                    // Reality under 0.5 adds the rehearsal note.
                    sb.Append("surprise now ").Append((int)surprise)
                        .Append(miss > 0 ? " - keeping " + miss + " thing" + (miss > 1 ? "s" : "") + " in mind out of sight" : "")
                        .Append(E.Reality < 0.5f ? " - not from its eyes (rehearsal)" : "")
                        .Append('\n');
                    break;
                }
                case 23:
                    sb.Append(E.PainRegion >= 0 ? "hurt signal " + ((int)E.Pain) + " (" + REGION[E.PainRegion] + ")" : "no hurt signal").Append('\n');
                    break;
            }
        }

        /// <summary>The notable action line for the eye's current action, or null.</summary>
        public static string Notable(Sim sim)
        {
            // Returns the first match in priority order: stopping to think, heading for a believed
            // place, action 32, then the open way's act. No eye or a dead animal gives null.
            EyeLife E = sim != null ? sim.Eye : null;
            if (E == null || !sim.Alive) return null;
            // The phrase index is 4 from step 3 on, otherwise the last digit of CtrlDigits capped
            // at 4: CtrlStep 1 with CtrlDigits 27 gives 7, capped to 4, the deciding phrase;
            // CtrlDigits 23 gives the weighing phrase.
            if (E.CtrlStep >= 0) return STOP[Math.Min(4, E.CtrlStep >= 3 ? 4 : E.CtrlDigits % 10)];
            if (E.CtrlTarget >= 0) return E.CtrlNeed == (int)Channels.Basic.Water ? GO_WATER : GO_FOOD;
            if (sim.LastAction == 32) return UNSURE;
            if (E.WaySerial > 0 && sim.LastAction == MindWays.OpenWayAct(sim)) return WayDoing(E);
            return null;
        }

        /// <summary>The open-way "doing that" line, cached by the opened way's
        /// serial.</summary>
        private static string WayDoing(EyeLife E)
        {
            WayWords(E);
            return E.WayWords;
        }

        private static void WayWords(EyeLife E)
        {
            // Recomputes only when the serial moved or nothing is cached; the null test covers a
            // first call where both serials already match.
            if (E.WayWordsSerial == E.WaySerial && E.WayWords != null) return;
            string words = MindWays.ProgramWords(E.WayProg);
            E.WayWordsSerial = E.WaySerial;
            // An empty program description falls back to the trying-something-new phrase.
            E.WayWords = words.Length == 0 ? WAY_DO_NEW : "doing what it learned: " + words;
        }

        /// <summary>The "it learned a new act" line for the most recent method
        /// (2 = copied, otherwise worked out by trying). Null while no new
        /// method has been completed.</summary>
        public static string Learned(Sim sim, Func<string, string> nameOf)
        {
            EyeLife E = sim != null ? sim.Eye : null;
            if (E == null || E.WaySerial == 0) return null;
            string words = MindWays.ProgramWords(E.WayProg);
            // The name is used only when WayHow is 2; a null callback, missing WayFrom or empty
            // result all become "a friend".
            string about = E.WayFrom != null && nameOf != null ? nameOf(E.WayFrom) : null;
            // Example: WayHow 2, no name and no words gives "learned a new act by watching a
            // friend!".
            return (E.WayHow == 2
                ? WAY_LEARNED_COPY + (string.IsNullOrEmpty(about) ? "a friend" : about)
                : WAY_LEARNED_OWN)
                + (words.Length > 0 ? ": " + words : WAY_LEARNED_NEW_END);
        }

        /// <summary>What is on the animal's mind, in workspace order.</summary>
        public static string Stage(Sim sim)
        {
            EyeLife E = sim != null ? sim.Eye : null;
            if (E == null) return null;
            if (E.K == 0) return WAY_IDLE;
            StringBuilder sb = new StringBuilder(64);
            sb.Append(WAY_HAS);
            for (int j = 0; j < E.K; j++)
            {
                string name = ItemName(sim, E, j);
                if (j > 0) sb.Append(", ");
                // Only slot-backed sources, those below 4, get "the", while entries such as "a
                // buddy" stay as they are.
                sb.Append(E.WsSrc[j] < 4 ? "the " + name : name);
            }
            return sb.ToString();
        }

        /// <summary>The schema-expectation line.</summary>
        public static string Schema(Sim sim)
        {
            EyeLife E = sim != null ? sim.Eye : null;
            if (E == null || E.SchPred < 0) return null;
            // Here SchPred indexes the local SCHEMA_WORDS, whereas the kind-21 lobe line uses
            // MindEye.CLASSES.
            return WAY_EXPECTS + SCHEMA_WORDS[E.SchPred]
                + WAY_NEXT_ACC + ((int)(E.SchAcc * 100f)) + WAY_NEXT_ACC_END;
        }

        /// <summary>The eye's own bit for the command line.</summary>
        public static string Thought(Sim sim)
        {
            EyeLife E = sim != null ? sim.Eye : null;
            if (E == null) return "";
            // Same order as Notable for the first two cases, then the closer look when Chem[342]
            // exceeds 64, then the first workspace item, else an empty string.
            if (E.CtrlStep >= 0)
                return WAY_THINKING + QUERY[Math.Min(4, E.CtrlStep >= 3 ? 4 : E.CtrlDigits % 10)];
            if (E.CtrlTarget >= 0)
                return WAY_GO + (E.CtrlNeed == (int)Channels.Basic.Water ? WAY_WATER : WAY_FOOD) + WAY_IS;
            if (sim.Chem.Length > 342 && sim.Chem[342] > 64f) return UNSURE;
            if (E.K > 0) return WAY_WATCH + ItemName(sim, E, 0);
            return "";
        }

        private const string WAY_DO_NEW = "trying something new";
        private const string WAY_IS = " is";

        /// <summary>
        /// Twelve entries, one per workspace source 0 to 11, read by ItemName.
        /// </summary>
        private static readonly string[] SOURCE = { "a thing", "a thing", "a thing", "a thing", "a hurt", "its body", "a buddy", "a memory", "its plan", "a forecast", "a word", "your hand" };
        private static readonly string[] REGION = { "head", "front", "hind", "belly" };
        private static readonly string[] QUERY = { "", "remembering", "asking where it believes", "weighing the trip", "deciding" };

        private const string GO_FOOD = "going where it thinks food is";
        private const string GO_WATER = "going where it thinks water is";
        private const string UNSURE = "not sure about that - taking a closer look";
        private const string WAY_HAS = "On its mind: ";
        private const string WAY_IDLE = "On its mind: nothing in particular";
        private const string WAY_EXPECTS = "It expects to notice ";
        private const string WAY_NEXT_ACC = " next (right ";
        private const string WAY_NEXT_ACC_END = "% of the time lately)";
        private const string WAY_THINKING = "stops to think: ";
        private const string WAY_GO = "going where it thinks ";
        private const string WAY_WATER = "water";
        private const string WAY_FOOD = "food";
        private const string WAY_WATCH = "watching ";
        private const string WAY_LEARNED_NEW_END = "!";
        private const string WAY_LEARNED_COPY = "learned a new act by watching ";
        private const string WAY_LEARNED_OWN = "worked out a new act by trying";

        /// <summary>
        /// Invariant culture keeps the decimal point a dot in every locale; 0.456 prints 0.46.
        /// </summary>
        private static string F2(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Indexed by the same rule as QUERY, so entry 4 pairs with "deciding". The WAY_STOPS
        /// constants are declared below, but as consts they are fixed at compile time, so the array
        /// is built complete.
        /// </summary>
        private static readonly string[] STOP =
        {
            WAY_STOPS,
            WAY_STOPS + WAY_STOPS_REMEMBERING,
            WAY_STOPS + WAY_STOPS_ASKING,
            WAY_STOPS + WAY_STOPS_WEIGHING,
            WAY_STOPS + WAY_STOPS_DECIDING
        };
        private const string WAY_STOPS = "stops to think";
        private const string WAY_STOPS_REMEMBERING = ": remembering where it found some";
        private const string WAY_STOPS_ASKING = ": where does it believe there is some?";
        private const string WAY_STOPS_WEIGHING = ": is it worth the trip?";
        private const string WAY_STOPS_DECIDING = ", then makes up its mind";

        private static readonly string[] SCHEMA_WORDS = { "food", "a thing", "a hurt", "a friend", "a memory", "its plan", "a word", "your hand" };
    }
}
