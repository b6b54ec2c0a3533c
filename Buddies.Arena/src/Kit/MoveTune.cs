/*
 * Holds one editable preset of the arena's move presentation and moves it between live objects,
 * dotted paths and JSON text. Defaults fills every row from the shipped catalogue, the palette and
 * a few fixed tables, and Clone copies a preset row by row. A static catalogue of Ctl entries
 * (GROUPS for the cards, plus the hidden rows in ALL) gives each path its kind and range. The
 * catalogue indexes Leaves and ByPath. TryGet, TrySet and their text and float variants check a
 * path against that catalogue, then send the read or write to the single Field switch. ToJson and
 * FromJson walk the same Leaves order, so a file is written and read leaf by leaf in one order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Buddies.Habitat.Kit;
using DON = System.Collections.Generic.Dictionary<string, object>;

namespace Buddies.Arena.Kit
{
    /// <summary>
    /// A preset of the arena's move presentation: slot feel, element and move colours,
    /// reaction beats, per-family animation intensity and the global effect dials. Every
    /// value is reached by a dotted path, clamped to its catalogue range, and saved or
    /// loaded as a JSON file.
    /// </summary>
    public sealed class MoveTune
    {
        /// <summary>
        /// This string has three jobs. It is written as the file's "kind", FromJson compares
        /// against it, and it is both the JSON key and the path root of the moves map
        /// ("moves.&lt;id&gt;.&lt;leaf&gt;"), so changing it changes all three at once.
        /// </summary>
        public const string Kind = "moves";
        /// <summary>
        /// ToJson writes this as the file's "v" field.
        /// </summary>
        public const int Version = 1;

        /// <summary>The default per-buddy move particle budget.</summary>
        public const int BUDGET = 1400;

        /// <summary>The default v2 effect particle budget.</summary>
        public const int BUDGET2 = 2400;

        /// <summary>The animation families a card can carry, in catalogue order, read from
        /// <see cref="MoveCatalog"/> rather than kept as a second copy.</summary>
        public static string[] FAMILIES { get { return MoveCatalog.Families; } }

        /// <summary>The slot order: basic, heavy, tactical, ultimate, then guard and catalyst.</summary>
        public static readonly string[] SLOTS =
            { "basic", "heavy", "tactical", "ultimate", "guard", "catalyst" };

        /// <summary>The element names, in enum order.</summary>
        public static readonly string[] ELEMS =
            { "Thermal", "Volt", "Cryo", "Corrosive", "Void", "Plasma", "Kinetic", "Neutral" };

        /// <summary>Every named move.</summary>
        public static readonly string[] MOVES =
        {
            "pulse_strike", "kinetic_impact", "static_discharge", "thermal_singe", "cryo_shard",
            "overload_slam", "tectonic_crush", "voltage_torrent", "magma_burst", "glacial_spike",
            "signal_jammer", "armor_etch", "neural_dampener", "system_overclock", "repair_protocol",
            "singularity_collapse", "supernova_flare", "absolute_zero", "gigavolt_storm", "omega_protocol",
            "standard_guard", "catalyst_overclock", "catalyst_refract", "catalyst_regrow",
            "catalyst_surge", "catalyst_phase",
            "generic_basic", "generic_heavy", "generic_tactical", "generic_ultimate", "generic_self",
        };

        /// <summary>The camera shots a slot can fire, in the index order the game reads.</summary>
        public static readonly string[] SHOTS =
            { "attack", "heavy", "impact", "wide", "broadcast", "cutin", "hold" };

        /// <summary>The element colour table, RGB24: core, main and deep colour per element.</summary>
        internal static readonly int[][] PAL =
        {
            new[] { 0xFFE0A8,0xFF7A3C,0xC8321A },   // Thermal
            new[] { 0xFFFBE0,0xFFD23F,0xFF9A1A },   // Volt
            new[] { 0xF2FCFF,0x5CD0FF,0x2A78D8 },   // Cryo
            new[] { 0xECFFC4,0x8AE84E,0x3F9A1E },   // Corrosive
            new[] { 0xF2DCFF,0xB06CFF,0x34106A },   // Void
            new[] { 0xFFE8FB,0xFF5EC8,0x8A2CFF },   // Plasma
            new[] { 0xFFF0F0,0xFF5D6C,0xB82A3A },   // Kinetic
            new[] { 0xE6FBFF,0x57E6FF,0x1E8AA8 },   // Neutral
        };

        /// <summary>The tab card row, in order.</summary>
        public static readonly string[] TABS =
            { "SLOTS", "ELEMENTS", "MOVES", "REACTIONS", "FAMILIES", "GLOBAL" };

        /// <summary>
        /// On load CleanName sets this: printable ASCII only, at most 48 characters, then trimmed.
        /// ToJson writes an empty string when it is null.
        /// </summary>
        public string name = "";
        /// <summary>
        /// One row per SLOTS entry, at the same index. Slot() and Field find a row by the name's
        /// position in SLOTS, so the two must stay in step.
        /// </summary>
        public readonly SlotT[] slots = new SlotT[6];
        /// <summary>
        /// One row per ELEMS entry, in the same order, which is also the PAL row order Defaults
        /// reads.
        /// </summary>
        public readonly ElemT[] elems = new ElemT[8];
        /// <summary>
        /// One row per MOVES entry, at the same index; 31 is the current length of MOVES.
        /// </summary>
        public readonly MoveT[] moves = new MoveT[31];
        public React react = new React();
        /// <summary>
        /// Indexed by a family's position in MoveCatalog.Families. Defaults fills all eight rows
        /// whatever the catalogue holds.
        /// </summary>
        public readonly FamT[] families = new FamT[8];
        public Glob global = new Glob();

        /// <summary>
        /// Per-slot feel. Defaults seeds the four timing values from MoveCatalog.Feel, power from
        /// PowerOf and the shot from ShotOf.
        /// </summary>
        public sealed class SlotT
        {
            /// <summary>
            /// Catalogue ranges: hitStop 0–0.6 s, trauma 0–1, knock 0–3, hold 0–2 s. Guard and
            /// catalyst keep these too, even though their cards don't show them.
            /// </summary>
            public float hitStop, trauma, knock, hold;
            /// <summary>
            /// Effect power is clamped to 0.1–5 by the catalogue.
            /// </summary>
            public float power;
            /// <summary>
            /// The camera shot name the slot FIRES (<see cref="SHOTS"/>). STORED as the
            /// NAME and not an index into that list, so adding a shot to the game later does not
            /// silently change which one a saved preset means.
            /// </summary>
            public string shot = "attack";
            /// <summary>
            /// A memberwise copy is a full copy here, because every field is a value type or an
            /// immutable string.
            /// </summary>
            public SlotT Clone() { return (SlotT)MemberwiseClone(); }
        }

        /// <summary>
        /// One element's colours and scale. The three colours are RGB24 ints taken from PAL, and
        /// count (0–4) and size (0.2–4) are multipliers starting at 1.
        /// </summary>
        public sealed class ElemT
        {
            /// <summary>
            /// Packed 0xRRGGBB. Writes through TrySet are clamped to 0..0xFFFFFF.
            /// </summary>
            public int core, main, deep;
            public float count = 1f, size = 1f;
            public ElemT Clone() { return (ElemT)MemberwiseClone(); }
        }

        /// <summary>
        /// Per-move tuning. The colours are seeded by MovePal and only mean something when recolor
        /// is on.
        /// </summary>
        public sealed class MoveT
        {
            /// <summary>
            /// Catalogue ranges: size 0.2–4, count 0–4, linger 0.25–4.
            /// </summary>
            public float size = 1f, count = 1f, linger = 1f;
            /// <summary>Whether the move paints with its own colours below.</summary>
            public bool recolor;
            /// <summary>The three colours a named move paints with.</summary>
            public int core, main, deep;
            /// <summary>
            /// Memberwise copy; all fields are value types.
            /// </summary>
            public MoveT Clone() { return (MoveT)MemberwiseClone(); }
        }

        /// <summary>
        /// The reaction beat — how every move LANDS on a buddy. These shape the moment the
        /// result is readable, never whether a buddy was hit, blocked or knocked out.
        /// </summary>
        public sealed class React
        {
            // Hit stop, seconds per beat. Bigger = a heavier pause on the exchange.
            public float critStop = 0.15f, weakStop = 0.11f, resistStop = 0.04f;
            /// <summary>
            /// Same units as the line above: seconds of hit stop per beat, each clamped to 0–0.6.
            /// </summary>
            public float heavyStop = 0.12f, ultStop = 0.22f, koStop = 0.25f, guardStop = 0.07f;

            // Shake + knock. Trauma drives the camera shake; knock is how far a buddy is
            // pushed; the shake fields are the body-level twitch.
            public float critTrauma = 0.45f, weakTrauma = 0.3f, koTrauma = 0.6f;
            /// <summary>
            /// critKnock and guardKnock are multipliers (0–4); ultLift runs 0–2.
            /// </summary>
            public float critKnock = 1.4f, guardKnock = 0.5f, ultLift = 0.4f;
            /// <summary>
            /// Body twitch amounts, each clamped to 0–0.2.
            /// </summary>
            public float critShake = 0.04f, hitShake = 0.022f, atkShake = 0.012f;

            // Punch.
            public float critPunch = 0.04f, heavyPunch = 0.03f, hitPunch = 0.01f, koPunch = 0.1f;

            // The screen's own flash / chromatic-aberration pops.
            public float critFlash = 0.25f, critFlashDecay = 9f;
            /// <summary>
            /// critAberrationSec is held to at least 0.01 s by the catalogue, so the pop can't be
            /// set to zero length.
            /// </summary>
            public float critAberration = 0.25f, critAberrationSec = 0.08f;

            // The per-buddy body flash.
            public float bodyFlash = 0.6f, bodyFlashCrit = 0.8f;

            // The defeat + ultimate slow motion (time scale + duration).
            public float koSlow = 0.25f, koSlowSec = 0.6f;
            /// <summary>
            /// Time scales are held to 0.05–1. ultSlowSec defaults to 0, which the catalogue label
            /// calls off.
            /// </summary>
            public float ultSlow = 0.35f, ultSlowSec = 0f;

            // Screen-wide flash cap and multipliers.
            public float flashMax = 0.45f;
            /// <summary>
            /// Screen-wide multipliers, 0–4, except pops, which keeps a floor of 0.25.
            /// </summary>
            public float flash = 1f, aberration = 1f, punch = 1f, pops = 1f;

            // Beat holds, seconds.
            public float holdTick = 0.42f, holdSkip = 0.75f, holdGuard = 0.55f, holdFail = 0.85f;
            /// <summary>
            /// Each hold is clamped to 0.05–3 s except holdKo, which has its own range below.
            /// </summary>
            public float holdRefract = 0.55f, holdApply = 0.32f, holdHeal = 0.45f;
            public float holdPassive = 0.36f, holdExpire = 0.18f, holdKo = 2.3f;
            /// <summary>
            /// holdCatalystK is a multiplier on the catalyst clip (0–2), not a time in seconds.
            /// </summary>
            public float holdCatalyst = 0.7f, holdCatalystK = 0.85f, holdAttack = 0.4f;

            /// <summary>
            /// Memberwise copy; every field is a float.
            /// </summary>
            public React Clone() { return (React)MemberwiseClone(); }
        }

        /// <summary>
        /// The per-FAMILY animation intensity — how much each family's clip plays, and how high
        /// a flyer hovers.
        /// </summary>
        public sealed class FamT
        {
            /// <summary>Aerial + Geometric ONLY — how high the in-place hover reaches.
            /// <c>0</c> grounds them.</summary>
            public float hover = 1f;

            /// <summary>The MULTIPLIER on the card's own playback speed.</summary>
            public float speed = 1f;

            /// <summary>The MULTIPLIER on the family's SIGNATURE amount only — a gait's stride,
            /// a jump's arc, a head-bob's bob.</summary>
            public float style = 1f;

            /// <summary>
            /// Memberwise copy; three floats.
            /// </summary>
            public FamT Clone() { return (FamT)MemberwiseClone(); }
        }

        /// <summary>The global dials — not a slot, a move or a family: the effect scale and
        /// particle budget, the camera shake, and the v2 effect switch with its glow,
        /// distortion, light, floor-mark and particle dials.</summary>
        public sealed class Glob
        {
            /// <summary>A multiplier on the move effects.</summary>
            public float fxScale = 1f;

            /// <summary>The per-buddy move particle budget.</summary>
            public int budget = BUDGET;

            /// <summary>A multiplier on the camera shake (0 = still).</summary>
            public float shake = 1f;

            /// <summary>Whether the v2 effects play.</summary>
            public bool fx2 = true;

            /// <summary>A multiplier on the v2 glow.</summary>
            public float glow = 1f;

            /// <summary>A multiplier on the v2 distortion.</summary>
            public float distort = 1f;

            /// <summary>A multiplier on the v2 effect light.</summary>
            public float light = 1f;

            /// <summary>A multiplier on the v2 floor marks.</summary>
            public float ground = 1f;

            /// <summary>A multiplier on the v2 particle density.</summary>
            public float density = 1f;

            /// <summary>The v2 effect particle budget.</summary>
            public int budget2 = BUDGET2;

            /// <summary>
            /// Memberwise copy; all fields are value types.
            /// </summary>
            public Glob Clone() { return (Glob)MemberwiseClone(); }
        }

        /// <summary>
        /// Private, so an instance comes only from Defaults, Clone or FromJson. A bare instance
        /// would leave the row arrays full of nulls, which Field and Clone would then dereference.
        /// </summary>
        MoveTune() { }

        /// <summary>Today's shipped values on every row.</summary>
        public static MoveTune Defaults()
        {
            // React and Glob take their shipped values from their field initialisers; only the
            // arrays need filling here.
            MoveTune t = new MoveTune();
            for (int i = 0; i < SLOTS.Length; i++)
            {
                // The four timing values come from the game's own slot feel, so a fresh preset
                // matches what plays without a preset.
                SlotFeel f = MoveCatalog.Feel(SLOTS[i]);
                t.slots[i] = new SlotT
                {
                    hitStop = f.HitStop,
                    trauma = f.Trauma,
                    knock = f.Knock,
                    hold = f.Hold,
                    power = PowerOf(SLOTS[i]),
                    shot = ShotOf(SLOTS[i]),
                };
            }
            // PAL and ELEMS share one order, so index i picks the matching colour row.
            for (int i = 0; i < ELEMS.Length; i++)
            {
                int[] c = PAL[i];
                // The ints are copied out, so editing this preset never changes the shared PAL
                // table.
                t.elems[i] = new ElemT { core = c[0], main = c[1], deep = c[2] };
            }
            for (int i = 0; i < MOVES.Length; i++)
            {
                // MovePal may return a shared PAL row; only its three values are copied into the
                // new MoveT.
                int[] p = MovePal(MOVES[i]);
                t.moves[i] = new MoveT { core = p[0], main = p[1], deep = p[2] };
            }
            // Loops over the array's own length (8), not over MoveCatalog.Families, so every row
            // is non-null.
            for (int i = 0; i < t.families.Length; i++) t.families[i] = new FamT();
            return t;
        }

        // The shipped effect power of each slot.
        private static float PowerOf(string slot)
        {
            // Example: "ultimate" gives 2.4. "basic", "guard" and "catalyst", along with any
            // unlisted name, all fall to 1.
            switch (slot)
            {
                case "heavy": return 1.5f;
                case "tactical": return 1.1f;
                case "ultimate": return 2.4f;
                default: return 1f;
            }
        }

        // The shipped camera shot each slot fires: the Heavy its own `heavy` push-in, the
        // Ultimate the cutin, a guard the `hold`, everything else the `attack` read.
        private static string ShotOf(string slot)
        {
            // Every result is an entry of SHOTS; a name outside that list would read back as index
            // 0 in ShotIndex.
            switch (slot)
            {
                case "heavy": return "heavy";
                case "ultimate": return "cutin";
                case "guard": return "hold";
                default: return "attack";
            }
        }

        // A named move's colours: its own element's where it names one, a catalyst's base
        // colour lifted and deepened, else the neutral row.
        private static int[] MovePal(string id)
        {
            // A move the catalogue registers takes its element's PAL row. The catalyst and neutral
            // branches below are reached only when SpecOf finds nothing.
            MoveSpec spec = SpecOf(id);
            if (spec != null)
            {
                int i = Array.IndexOf(ELEMS, spec.Element);
                // An element name outside ELEMS falls back to the last row, Neutral.
                return PAL[i >= 0 ? i : ELEMS.Length - 1];
            }
            // Catalyst ids are split on their prefix. "catalyst_phase", like any other unlisted
            // suffix, takes the default branch.
            if (id.StartsWith("catalyst_", StringComparison.Ordinal))
                switch (id.Substring("catalyst_".Length))
                {
                    // Each catalyst builds its triple from one base colour: lifted 60% towards
                    // white for the core, the base as main, halved towards black for deep.
                    case "overclock": { int c = 0xFF9D40; return new[] { Lift(c, .6), c, Lift(c, -.5) }; }
                    case "refract": { int c = 0x7FE8FF; return new[] { Lift(c, .6), c, Lift(c, -.5) }; }
                    case "regrow": { int c = 0x7CF0C0; return new[] { Lift(c, .6), c, Lift(c, -.5) }; }
                    case "surge": { int c = 0xFF5DA8; return new[] { Lift(c, .6), c, Lift(c, -.5) }; }
                    default: { int c = 0xB08CFF; return new[] { Lift(c, .6), c, Lift(c, -.5) }; }
                }
            // Any id that is neither registered nor a catalyst gets the Neutral row.
            return PAL[ELEMS.Length - 1];
        }

        private static int Lift(int rgb, double k) // towards white for k > 0, towards black below
        {
            // Splits the packed colour into 0–255 channels and scales each one separately.
            int r = (rgb >> 16) & 255, g = (rgb >> 8) & 255, b = rgb & 255;
            // Example for one channel of 100: k = 0.6 gives 100 + 155 × 0.6 = 193, and k = -0.5
            // gives 100 × 0.5 = 50. Math.Round here rounds halves to even.
            Func<int, int> c = v => (int)Math.Round(k >= 0 ? v + (255 - v) * k : v * (1 + k));
            // For k between -1 and 1 each channel stays within 0–255, so repacking can't bleed
            // into the next channel.
            return (c(r) << 16) | (c(g) << 8) | c(b);
        }

        // Match through the one catalogue the game registers from.
        private static MoveSpec SpecOf(string id)
        {
            // Linear scan by identity; the first match wins and null means the catalogue does not
            // register the id.
            foreach (MoveSpec s in MoveCatalog.Named) if (s.Identity == id) return s;
            return null;
        }

        /// <summary>
        /// Resolves a slot name to its live row, not a copy. An unknown name falls back to the
        /// basic row at index 0, never null.
        /// </summary>
        public SlotT Slot(string slot)
        {
            int i = Array.IndexOf(SLOTS, slot);
            // Callers that edit the result edit this preset directly.
            return slots[i >= 0 ? i : 0];
        }

        /// <summary>
        /// An unknown element falls back to the Neutral row (the last index), so this never returns
        /// null.
        /// </summary>
        public ElemT Elem(string element)
        {
            int i = Array.IndexOf(ELEMS, element);
            return elems[i >= 0 ? i : ELEMS.Length - 1];
        }

        /// <summary>
        /// Unlike Slot and Elem, an unknown move id gives null, so callers must check.
        /// </summary>
        public MoveT Move(string identity)
        {
            int i = Array.IndexOf(MOVES, identity);
            return i < 0 ? null : moves[i];
        }

        /// <summary>
        /// Looks the name up in MoveCatalog.Families. A name it doesn't list gives null.
        /// </summary>
        public FamT Family(string family)
        {
            int i = Array.IndexOf(MoveCatalog.Families, family);
            return i < 0 ? null : families[i];
        }

        /// <summary>The <see cref="SHOTS"/> index a slot fires.</summary>
        public int ShotIndex(string slot)
        {
            // Maps the stored shot name back to its position in SHOTS. A name no longer in the
            // list reads as 0 ("attack").
            int i = Array.IndexOf(SHOTS, Slot(slot).shot);
            return i < 0 ? 0 : i;
        }

        // -----------------------------------------------------------------------------------

        public MoveTune Clone()
        {
            // A deep copy: the reaction and global blocks and every row are cloned, so edits to
            // the copy never reach this preset.
            MoveTune t = new MoveTune { name = name, react = react.Clone(), global = global.Clone() };
            for (int i = 0; i < slots.Length; i++) t.slots[i] = slots[i].Clone();
            for (int i = 0; i < elems.Length; i++) t.elems[i] = elems[i].Clone();
            for (int i = 0; i < moves.Length; i++) t.moves[i] = moves[i].Clone();
            for (int i = 0; i < families.Length; i++) t.families[i] = families[i].Clone();
            return t;
        }

        /// <summary>Parses a preset, naming the first fault. Missing keys fall back to today's
        /// defaults — a preset saved before a row existed still opens, and still plays. A file
        /// with the wrong <c>kind</c> is refused WHOLE.</summary>
        public static MoveTune FromJson(string json)
        {
            string why;
            // Convenience overload that drops the reason. The result is always a usable preset.
            return FromJson(json, out why);
        }

        /// <summary>
        /// On any failure the result is still a full preset, and why holds the first reason; why
        /// stays null on success.
        /// </summary>
        public static MoveTune FromJson(string json, out string why)
        {
            why = null;
            // Start from defaults, so every key the file leaves out keeps its shipped value.
            MoveTune t = Defaults();
            try
            {
                string perr;
                DON root = KitJson.Parse(json, out perr) as DON;
                // Unparseable text gives back the untouched defaults together with the parser's
                // message.
                if (perr != null) { why = "unreadable JSON: " + perr; return t; }
                // A valid document whose root is not an object (an array or a number, say) is
                // refused the same way.
                if (root == null) { why = "not a JSON object"; return t; }
                string kind = KitJson.Str(root, "kind");
                // A missing kind is accepted. A different kind is refused whole, with its text cut
                // to 24 printable characters for the message.
                if (kind != null && kind != Kind) { why = "kind '" + Ascii(kind, 24) + "' is not 'moves'"; return t; }
                // Read only overwrites keys the file carries and the catalogue knows.
                t.Read(root);
                return t;
            }
            catch (Exception e) { why = "moves preset: " + e.GetType().Name; return Defaults(); }
        }

        private void Read(DON root)
        {
            // A missing name reaches Ascii as null and becomes "".
            name = CleanName(KitJson.Str(root, "name"));
            // A missing section comes back as null, and ReadGroup ignores a null map, so whole
            // sections can be absent.
            DON s = KitJson.Obj(root, "slots");
            for (int i = 0; i < SLOTS.Length; i++) ReadGroup(KitJson.Obj(s, SLOTS[i]), "slots." + SLOTS[i]);
            DON e = KitJson.Obj(root, "elements");
            for (int i = 0; i < ELEMS.Length; i++) ReadGroup(KitJson.Obj(e, ELEMS[i]), "elements." + ELEMS[i]);
            // The moves map lives under the key Kind ("moves"), matching the path root Field
            // switches on.
            DON m = KitJson.Obj(root, Kind);
            for (int i = 0; i < MOVES.Length; i++) ReadGroup(KitJson.Obj(m, MOVES[i]), "moves." + MOVES[i]);
            // Reactions and global are flat objects, so their prefix has no second segment.
            ReadGroup(KitJson.Obj(root, "reactions"), "reactions");
            DON f = KitJson.Obj(root, "families");
            for (int i = 0; i < MoveCatalog.Families.Length; i++)
                ReadGroup(KitJson.Obj(f, MoveCatalog.Families[i]), "families." + MoveCatalog.Families[i]);
            ReadGroup(KitJson.Obj(root, "global"), "global");
        }

        /// <summary>
        /// Only catalogue leaves are looked up, so unknown keys in the file are ignored and every
        /// write goes through the clamping setters.
        /// </summary>
        private void ReadGroup(DON d, string prefix)
        {
            if (d == null) return;
            List<Ctl> group;
            // A prefix with no catalogue leaves (a family the catalogue lists without rows, say)
            // is skipped.
            if (!Leaves.TryGetValue(prefix, out group)) return;
            foreach (Ctl c in group)
            {
                // Strips "prefix." to get the JSON key. For example "slots.heavy.knock" under
                // "slots.heavy" becomes "knock".
                string leaf = c.p.Substring(prefix.Length + 1);
                switch (c.kind)
                {
                    case CtlKind.Float:
                    // Ints go through TrySet too, so 150 for global.budget is clamped up to 200
                    // and 2.6 is rounded to 3.
                    case CtlKind.Int: { double? n = KitJson.Num(d, leaf); if (n.HasValue) TrySet(c.p, n.Value); break; }
                    // A JSON boolean becomes 1 or 0 for TrySet; a number in a bool slot isn't read
                    // here.
                    case CtlKind.Bool: { bool? b = KitJson.Bool(d, leaf); if (b.HasValue) TrySet(c.p, b.Value ? 1 : 0); break; }
                    case CtlKind.Color:
                    // Colours are expected as hex text and shots as a listed name. Text that fails
                    // to parse or isn't in the list leaves the default in place.
                    case CtlKind.Choice: { string t = KitJson.Str(d, leaf); if (t != null) TrySetText(c.p, t); break; }
                }
            }
        }

        /// <summary>
        /// Writes a fixed key order: kind, v, name, the four maps, reactions, global. Each group is
        /// one line in Leaves order, so the same preset always gives the same text.
        /// </summary>
        public string ToJson()
        {
            // An 8 KB starting capacity; the builder grows if the text needs more.
            StringBuilder sb = new StringBuilder(8 * 1024);
            sb.Append("{\n  \"kind\": \"").Append(Kind).Append("\",\n  \"v\": ")
              .Append(Version.ToString(CultureInfo.InvariantCulture)).Append(",\n  \"name\": ");
            // KitJson.Str writes the name as a quoted JSON string.
            KitJson.Str(sb, name ?? "");
            sb.Append(",\n");
            // Every map passes last = false because reactions or global always follows, which is
            // why each closes with a comma.
            WriteMap(sb, "slots", SLOTS, "slots.", false);
            WriteMap(sb, "elements", ELEMS, "elements.", false);
            WriteMap(sb, Kind, MOVES, "moves.", false);
            sb.Append("  \"reactions\": ");
            WriteLeaves(sb, "reactions");
            sb.Append(",\n");
            WriteMap(sb, "families", MoveCatalog.Families, "families.", false);
            sb.Append("  \"global\": ");
            WriteLeaves(sb, "global");
            sb.Append("\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one nested object: a key per entry of keys, each holding that group's leaves on a
        /// single line.
        /// </summary>
        private void WriteMap(StringBuilder sb, string key, string[] keys, string prefix, bool last)
        {
            sb.Append("  \"").Append(key).Append("\": {\n");
            for (int i = 0; i < keys.Length; i++)
            {
                sb.Append("    "); KitJson.Str(sb, keys[i]); sb.Append(": ");
                WriteLeaves(sb, prefix + keys[i]);
                // A comma after every entry but the last keeps the object valid JSON.
                sb.Append(i < keys.Length - 1 ? ",\n" : "\n");
            }
            sb.Append("  }").Append(last ? "\n" : ",\n");
        }

        /// <summary>
        /// Writes one group as a single-line object in Leaves order, so the file lists leaves the
        /// way ReadGroup reads them.
        /// </summary>
        private void WriteLeaves(StringBuilder sb, string prefix)
        {
            sb.Append('{');
            bool first = true;
            List<Ctl> group;
            // An unknown prefix still writes "{}" rather than failing, so the surrounding JSON
            // stays valid.
            if (!Leaves.TryGetValue(prefix, out group)) group = new List<Ctl>();
            foreach (Ctl c in group)
            {
                string leaf = c.p.Substring(prefix.Length + 1);
                if (!first) sb.Append(", ");
                first = false;
                KitJson.Str(sb, leaf);
                sb.Append(": ");
                switch (c.kind)
                {
                    // FloatText keeps the text short but exact, so a save and reload gives the
                    // same float.
                    case CtlKind.Float: { float v; TryGetFloat(c.p, out v); sb.Append(FloatText(v)); break; }
                    // Int leaves are whole numbers already, because TrySet and the defaults round
                    // them.
                    case CtlKind.Int: { double v; TryGet(c.p, out v); sb.Append(((int)v).ToString(CultureInfo.InvariantCulture)); break; }
                    case CtlKind.Bool: { double v; TryGet(c.p, out v); sb.Append(v != 0 ? "true" : "false"); break; }
                    // Colour and Choice leaves: colours as "#rrggbb", shots by name.
                    default: { string s; TryGetText(c.p, out s); KitJson.Str(sb, s ?? ""); break; }
                }
            }
            sb.Append('}');
        }

        // -------------------------------------------------------------- strings

        /// <summary>The SHORTEST WRITING that parses back to the SAME float, independent of
        /// the machine's decimal point.</summary>
        public static string FloatText(float f)
        {
            // Non-finite values are written as 0 so the file stays valid JSON, which has no NaN or
            // Infinity.
            if (float.IsNaN(f) || float.IsInfinity(f)) return "0";
            // Both +0 and -0 match here and print as "0".
            if (f == 0f) return "0";
            // Tries 6 significant digits first, then up to 9. Example: 0.1f prints as "0.1" at G6
            // and parses back to the same float, so it stops there.
            for (int digits = 6; digits <= 9; digits++)
            {
                string s = f.ToString("G" + digits.ToString(CultureInfo.InvariantCulture),
                                      CultureInfo.InvariantCulture);
                // The round trip is checked with KitNumber.Parse, the same parser family the
                // loader's numbers come through.
                if ((float)KitNumber.Parse(s) == f) return s;
            }
            // Nine significant digits are always enough to recover a float, so this fallback is
            // exact.
            return f.ToString("G9", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The 48-character cut happens before the trim, so a name padded with spaces can end up
        /// shorter than 48.
        /// </summary>
        public static string CleanName(string s) { return Ascii(s, 48).Trim(); }

        /// <summary>
        /// Keeps only printable ASCII (space through '~') and stops at max characters. Null or
        /// empty gives "".
        /// </summary>
        private static string Ascii(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s)
            {
                if (sb.Length >= max) break;
                // Controls, tabs, newlines and all non-ASCII characters are dropped rather than
                // replaced.
                if (c >= 32 && c <= 126) sb.Append(c);
            }
            return sb.ToString();
        }

        // -------------------------------------------------------------- catalogue

        /// <summary>One editable value.</summary>
        public struct Ctl
        {
            /// <summary>
            /// p is the dotted path every lookup keys on; l holds the label text given to the
            /// helpers below.
            /// </summary>
            public string p, l;
            /// <summary>
            /// min and max are the clamp TrySet applies. For Choice they span the option indices,
            /// for Color 0..0xFFFFFF.
            /// </summary>
            public float min, max;
            /// <summary>
            /// The constructor sets Float; the helpers below override it with an initialiser.
            /// </summary>
            public CtlKind kind;
            /// <summary>
            /// Only Choice entries carry options; TryGet and TrySet index them by position.
            /// </summary>
            public string[] choices;
            public Ctl(string p, string l, float min, float max)
            { this.p = p; this.l = l; this.min = min; this.max = max; kind = CtlKind.Float; choices = null; }
        }

        public enum CtlKind { Float, Int, Bool, Color, Choice }

        /// <summary>
        /// One catalogue group: g is the heading text, tab one of TABS, key the row name (empty for
        /// reaction and global groups), c its entries in display order.
        /// </summary>
        public struct Sellenor { public string g, tab, key; public Ctl[] c; }

        private static Ctl F(string p, string l, float a, float b) { return new Ctl(p, l, a, b); }
        /// <summary>
        /// Int entries keep their whole-number bounds as floats; TrySet rounds after clamping.
        /// </summary>
        private static Ctl I(string p, string l, int a, int b) { return new Ctl(p, l, a, b) { kind = CtlKind.Int }; }
        private static Ctl B(string p, string l) { return new Ctl(p, l, 0, 1) { kind = CtlKind.Bool }; }
        /// <summary>
        /// A Color range spans the full 24-bit RGB value.
        /// </summary>
        private static Ctl C(string p, string l) { return new Ctl(p, l, 0, 0xFFFFFF) { kind = CtlKind.Color }; }
        private static Ctl Ch(string p, string l, string[] opts)
        { return new Ctl(p, l, 0, opts.Length - 1) { kind = CtlKind.Choice, choices = opts }; }

        /// <summary>One named group per card, in tab order.</summary>
        private static Sellenor[] BuildGroups()
        {
            // Groups are added in TABS order: slots, elements, moves, reaction groups, families,
            // global.
            List<Sellenor> gs = new List<Sellenor>();
            foreach (string slot in SLOTS)
            {
                string p = "slots." + slot + ".";
                // Guard and catalyst cards show only power and shot. Their four timing values are
                // added as hidden rows in BuildAll, so they still save and load.
                if (slot == "guard" || slot == "catalyst")
                {
                    // Neither shows the hit/hold/knock/trauma rows; only power and the
                    // camera shot are on their cards.
                    gs.Add(new Sellenor { g = slot.ToUpperInvariant(), tab = "SLOTS", key = slot, c = new[]
                    {
                        F(p + "power", "effect power", 0.1f, 5f),
                        Ch(p + "shot", "camera shot", SHOTS),
                    }});
                    continue;
                }
                // Leaf order here (hitStop, trauma, knock, hold, power, shot) is the order
                // FixOrder rebuilds for every slot.
                gs.Add(new Sellenor { g = slot.ToUpperInvariant(), tab = "SLOTS", key = slot, c = new[]
                {
                    F(p + "hitStop", "hit-stop (s)", 0, .6f), F(p + "trauma", "shake trauma", 0, 1),
                    F(p + "knock", "knockback", 0, 3), F(p + "hold", "hold after (s)", 0, 2),
                    F(p + "power", "effect power", .1f, 5),
                    Ch(p + "shot", "camera shot", SHOTS),
                }});
            }
            foreach (string el in ELEMS)
            {
                string p = "elements." + el + ".";
                gs.Add(new Sellenor { g = el.ToUpperInvariant(), tab = "ELEMENTS", key = el, c = new[]
                {
                    C(p + "core", "core colour"), C(p + "main", "main colour"), C(p + "deep", "deep colour"),
                    F(p + "count", "particle count x", 0, 4), F(p + "size", "effect size x", .2f, 4),
                }});
            }
            foreach (string mv in MOVES)
            {
                string p = "moves." + mv + ".";
                // The heading turns underscores into spaces and upper-cases, so "pulse_strike"
                // shows as "PULSE STRIKE".
                gs.Add(new Sellenor { g = mv.Replace('_', ' ').ToUpperInvariant(), tab = "MOVES", key = mv, c = new[]
                {
                    F(p + "size", "size x", .2f, 4), F(p + "count", "particle count x", 0, 4),
                    F(p + "linger", "linger x", .25f, 4), B(p + "recolor", "own colours"),
                    C(p + "core", "core colour"), C(p + "main", "main colour"), C(p + "deep", "deep colour"),
                }});
            }
            // The reaction groups all use the prefix "reactions", so Leaves joins them into one
            // list in the order the groups are added here.
            gs.Add(new Sellenor { g = "Hit-stop (s)", tab = "REACTIONS", key = "", c = new[]
            {
                F("reactions.critStop", "crit", 0, .6f), F("reactions.weakStop", "weak", 0, .6f),
                F("reactions.resistStop", "resist / immune", 0, .6f), F("reactions.heavyStop", "heavy (at least)", 0, .6f),
                F("reactions.ultStop", "ultimate", 0, .6f), F("reactions.koStop", "KO", 0, .6f),
                F("reactions.guardStop", "guarded (at most)", 0, .6f),
            }});
            gs.Add(new Sellenor { g = "Shake & knock", tab = "REACTIONS", key = "", c = new[]
            {
                F("reactions.critTrauma", "crit trauma", 0, 1), F("reactions.weakTrauma", "weak trauma", 0, 1),
                F("reactions.koTrauma", "KO trauma (at least)", 0, 1), F("reactions.critKnock", "crit knock x", 0, 4),
                F("reactions.guardKnock", "guarded knock x", 0, 4), F("reactions.ultLift", "ultimate lift", 0, 2),
                F("reactions.critShake", "victim shake (crit)", 0, .2f), F("reactions.hitShake", "victim shake", 0, .2f),
                F("reactions.atkShake", "attacker shake", 0, .2f),
            }});
            gs.Add(new Sellenor { g = "Punch & flash", tab = "REACTIONS", key = "", c = new[]
            {
                F("reactions.critPunch", "crit punch", 0, .3f), F("reactions.heavyPunch", "heavy punch", 0, .3f),
                F("reactions.hitPunch", "hit punch", 0, .3f), F("reactions.koPunch", "KO punch", 0, .3f),
                F("reactions.critFlash", "crit flash", 0, 1), F("reactions.critFlashDecay", "crit flash decay", .5f, 30),
                F("reactions.critAberration", "crit aberration", 0, 1), F("reactions.critAberrationSec", "crit aberration (s)", .01f, 1),
                F("reactions.bodyFlash", "body flash", 0, 2), F("reactions.bodyFlashCrit", "body flash (crit)", 0, 2),
            }});
            gs.Add(new Sellenor { g = "Slow motion", tab = "REACTIONS", key = "", c = new[]
            {
                F("reactions.koSlow", "KO time scale", .05f, 1), F("reactions.koSlowSec", "KO slow (s)", 0, 3),
                F("reactions.ultSlow", "ultimate time scale", .05f, 1), F("reactions.ultSlowSec", "ultimate slow (s; 0 = off)", 0, 3),
            }});
            gs.Add(new Sellenor { g = "The screen", tab = "REACTIONS", key = "", c = new[]
            {
                F("reactions.flashMax", "flash cap", 0, 1), F("reactions.flash", "every flash x", 0, 4),
                F("reactions.aberration", "every aberration x", 0, 4), F("reactions.punch", "every punch x", 0, 4),
                F("reactions.pops", "text pops x", .25f, 4),
            }});
            // holdKo is the one hold with its own range, 0.3–6 s. holdCatalystK is a 0–2
            // multiplier.
            gs.Add(new Sellenor { g = "Beat holds (s)", tab = "REACTIONS", key = "", c = new[]
            {
                F("reactions.holdAttack", "attack (at least)", .05f, 3), F("reactions.holdGuard", "guard", .05f, 3),
                F("reactions.holdCatalyst", "catalyst (at least)", .05f, 3), F("reactions.holdCatalystK", "catalyst x its clip", 0, 2),
                F("reactions.holdRefract", "refract", .05f, 3), F("reactions.holdKo", "KO", .3f, 6),
                F("reactions.holdTick", "status tick", .05f, 3), F("reactions.holdSkip", "stunned / frozen", .05f, 3),
                F("reactions.holdFail", "no energy", .05f, 3), F("reactions.holdApply", "status lands", .05f, 3),
                F("reactions.holdHeal", "heal", .05f, 3), F("reactions.holdPassive", "passive", .05f, 3),
                F("reactions.holdExpire", "status ends", .05f, 3),
            }});
            foreach (string fam in MoveCatalog.Families)
            {
                string p = "families." + fam + ".";
                List<Ctl> c = new List<Ctl>();
                // Only Aerial and Geometric show hover, and Bipedal has no style row. BuildAll
                // supplies the missing leaves as hidden rows.
                if (fam == "Aerial" || fam == "Geometric") c.Add(F(p + "hover", "hover x", 0, 3));
                c.Add(F(p + "speed", "clip speed x", .25f, 3));
                if (fam != "Bipedal") c.Add(F(p + "style", "style amount x", 0, 3));
                gs.Add(new Sellenor { g = fam.ToUpperInvariant(), tab = "FAMILIES", key = fam, c = c.ToArray() });
            }
            gs.Add(new Sellenor { g = "Global", tab = "GLOBAL", key = "", c = new[]
            {
                F("global.fxScale", "effect scale x", .25f, 4), I("global.budget", "particle budget", 200, 4000),
                F("global.shake", "camera shake x", 0, 4),
                B("global.fx2", "v2 effects (B16 look)"), F("global.glow", "v2 glow x", 0, 4),
                F("global.distort", "v2 distortion x", 0, 4), F("global.light", "v2 FX light x", 0, 4),
                F("global.ground", "v2 floor marks x", 0, 4), F("global.density", "v2 particle density x", .1f, 4),
                I("global.budget2", "v2 particle budget", 400, 4000),
            }});
            return gs.ToArray();
        }

        /// <summary>
        /// Static initialisers run in textual order. GROUPS must come before ALL, and ALL before
        /// ByPath and Leaves, or the later builders would read null.
        /// </summary>
        public static readonly Sellenor[] GROUPS = BuildGroups();

        /// <summary>
        /// Every stored value: the card entries plus the hidden rows. Saving, loading, lookup and
        /// SameAs all walk this list.
        /// </summary>
        public static readonly Ctl[] ALL = BuildAll();

        private static Ctl[] BuildAll()
        {
            List<Ctl> all = new List<Ctl>();
            // Card entries come first, in group order.
            foreach (Sellenor g in GROUPS) all.AddRange(g.c);
            foreach (string fam in MoveCatalog.Families)
            {
                // Hover rows for every family whose card lacks one, so FamT.hover is still saved
                // and compared for all of them.
                if (fam != "Aerial" && fam != "Geometric") all.Add(F("families." + fam + ".hover", "hover x", 0, 3));
                // The same for Bipedal's style, which its card leaves out.
                if (fam == "Bipedal") all.Add(F("families." + fam + ".style", "style amount x", 0, 3));
            }
            // The four timing values that the guard and catalyst cards hide, with the same ranges
            // the other slots use.
            foreach (string one in new[] { "guard", "catalyst" })
            {
                string p = "slots." + one + ".";
                all.Add(F(p + "hitStop", "hit-stop (s)", 0, .6f));
                all.Add(F(p + "trauma", "shake trauma", 0, 1));
                all.Add(F(p + "knock", "knockback", 0, 3));
                all.Add(F(p + "hold", "hold after (s)", 0, 2));
            }
            return all.ToArray();
        }

        /// <summary>
        /// Separate from ALL so SameAs reads as going through every stored value.
        /// </summary>
        private static IEnumerable<Ctl> AllCtls()
        {
            // Every stored value, including the rows no card shows.
            return ALL;
        }

        /// <summary>
        /// Path to entry, used by TryCtl to check a path and find its kind and range before Field
        /// is called.
        /// </summary>
        private static readonly Dictionary<string, Ctl> ByPath = BuildIndex();

        private static Dictionary<string, Ctl> BuildIndex()
        {
            Dictionary<string, Ctl> d = new Dictionary<string, Ctl>(StringComparer.Ordinal);
            // A repeated path would overwrite the earlier entry, so the last one in ALL wins.
            foreach (Ctl c in ALL) d[c.p] = c;
            return d;
        }

        /// <summary>Group prefix → its leaves, IN ORDER, so a file reads the same way it is built
        /// (hitStop, trauma, knock, hold, power, shot) rather than in whatever order a dictionary
        /// hands them back.</summary>
        private static readonly Dictionary<string, List<Ctl>> Leaves = BuildLeaves();

        /// <summary>
        /// Groups ALL by everything before the last dot, so "slots.guard.power" falls under
        /// "slots.guard".
        /// </summary>
        private static Dictionary<string, List<Ctl>> BuildLeaves()
        {
            Dictionary<string, List<Ctl>> d = new Dictionary<string, List<Ctl>>(StringComparer.Ordinal);
            foreach (Ctl c in ALL)
            {
                int cut = c.p.LastIndexOf('.');
                string prefix = c.p.Substring(0, cut);
                List<Ctl> g;
                // Creates each group's list on first sight, and adds entries in ALL order.
                if (!d.TryGetValue(prefix, out g)) d[prefix] = g = new List<Ctl>();
                g.Add(c);
            }
            // The rows no card shows are appended after the cards, so put each slot's and
            // family's leaves back in their written order.
            foreach (string s in SLOTS)
            {
                // Without this, guard and catalyst would list power and shot before the hidden
                // timing rows appended later in ALL.
                FixOrder(d, "slots." + s, new[] { "hitStop", "trauma", "knock", "hold", "power", "shot" });
            }
            foreach (string fam in MoveCatalog.Families)
            {
                // Example: Bipedal arrives as speed, hover, style and is reordered to hover,
                // speed, style.
                FixOrder(d, "families." + fam, new[] { "hover", "speed", "style" });
            }
            return d;
        }

        /// <summary>
        /// Rebuilds a group's list in the given leaf order. An entry whose leaf is not named in
        /// leaves is dropped from the new list.
        /// </summary>
        private static void FixOrder(Dictionary<string, List<Ctl>> d, string prefix, string[] leaves)
        {
            List<Ctl> g;
            if (!d.TryGetValue(prefix, out g)) return;
            List<Ctl> order = new List<Ctl>(leaves.Length);
            foreach (string leaf in leaves)
                foreach (Ctl c in g)
                    if (c.p.EndsWith("." + leaf, StringComparison.Ordinal)) order.Add(c);
            d[prefix] = order;
        }

        /// <summary>
        /// Null or unknown paths give false with a default entry, so callers branch on the result,
        /// not on the entry.
        /// </summary>
        public static bool TryCtl(string path, out Ctl ctl)
        {
            if (path != null && ByPath.TryGetValue(path, out ctl)) return true;
            ctl = default(Ctl); return false;
        }

        // -------------------------------------------------------------- path access

        /// <summary>Reads any leaf by its dotted path. An entry that does not exist is <b>false</b>
        /// and leaves <paramref name="v"/> 0.</summary>
        public bool TryGet(string path, out double v)
        {
            // v is set to 0 first, so an unknown path always reports 0.
            v = 0;
            float f; int n; bool b; string s;
            // Field does the read; the catalogue entry then decides which of its outputs becomes
            // the number.
            if (Field(path, out f, out n, out b, out s, false, 0, null, false)) {
                Ctl c; TryCtl(path, out c);
                switch (c.kind) {
                    case CtlKind.Float: v = f; break;
                    // Colours come back as their packed 0xRRGGBB value.
                    case CtlKind.Int: case CtlKind.Color: v = n; break;
                    case CtlKind.Bool: v = b ? 1 : 0; break;
                    // A choice reads as its option index. A stored name that isn't listed reads as
                    // 0.
                    case CtlKind.Choice: v = Math.Max(0, Array.IndexOf(c.choices, s)); break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the float output is meaningful. For other kinds this returns true with v left at 0.
        /// </summary>
        public bool TryGetFloat(string path, out float v) { int n; bool b; string s;
            return Field(path, out v, out n, out b, out s, false, 0, null, false); }

        /// <summary>Writes a leaf, clamped to its catalogue range. Refuses non-finites and an
        /// unknown path.</summary>
        public bool TrySet(string path, double v)
        {
            // Unknown paths, NaN and infinities are refused before anything is written, so a bad
            // value never reaches a field.
            Ctl c; if (!TryCtl(path, out c) || double.IsNaN(v) || double.IsInfinity(v)) return false;
            float f; int n; bool b; string s;
            switch (c.kind)
            {
                case CtlKind.Float: return Field(path, out f, out n, out b, out s, true, Clamp(v, c.min, c.max), null, false);
                // Clamp then round. Example: budget 5000 becomes 4000, and 1234.6 becomes 1235.
                case CtlKind.Int: return Field(path, out f, out n, out b, out s, true, Math.Round(Clamp(v, c.min, c.max)), null, false);
                // Colours are clamped to the 24-bit range and rounded, so Field's int cast stores
                // a whole value.
                case CtlKind.Color: return Field(path, out f, out n, out b, out s, true, Math.Round(Clamp(v, 0, 0xFFFFFF)), null, false);
                // Any nonzero value counts as true.
                case CtlKind.Bool: return Field(path, out f, out n, out b, out s, true, v == 0 ? 0 : 1, null, false);
                case CtlKind.Choice:
                    // Picks an option by rounded position. Example: 2.6 on a shot becomes index 3,
                    // "wide"; -5 becomes 0, "attack".
                    int i = (int)Math.Round(Clamp(v, 0, c.choices.Length - 1));
                    return Field(path, out f, out n, out b, out s, true, 0, c.choices[i], false);
            }
            return false;
        }

        /// <summary>Writes a FLOAT leaf exactly as given, clamped — NOT routed through
        /// the double path of <see cref="TrySet"/>.</summary>
        public bool TrySetFloat(string path, float v)
        {
            // Only Float entries are accepted, and non-finite values are refused.
            Ctl c; if (!TryCtl(path, out c) || c.kind != CtlKind.Float
                   || float.IsNaN(v) || float.IsInfinity(v)) return false;
            if (v < c.min) v = (float)c.min;
            if (v > c.max) v = (float)c.max;
            // FieldF passes exact = true, so Field stores v itself instead of the double argument.
            return FieldF(path, v);
        }

        /// <summary>
        /// Text form of Colour and Choice leaves only. Any other kind gives false with text null.
        /// </summary>
        public bool TryGetText(string path, out string text)
        {
            text = null; Ctl c; if (!TryCtl(path, out c)) return false;
            float f; int n; bool b; string s;
            if (!Field(path, out f, out n, out b, out s, false, 0, null, false)) return false;
            // Six lowercase hex digits with a leading '#'. Example: 255 becomes "#0000ff".
            if (c.kind == CtlKind.Color) { text = "#" + n.ToString("x6", CultureInfo.InvariantCulture); return true; }
            if (c.kind == CtlKind.Choice) { text = s; return true; }
            return false;
        }

        public bool TrySetText(string path, string text)
        {
            // Null text and unknown paths are refused.
            Ctl c; if (!TryCtl(path, out c) || text == null) return false;
            float f; int n; bool b; string s;
            if (c.kind == CtlKind.Color)
            {
                // Needs exactly six hex digits. Six digits can't exceed 0xFFFFFF, so no clamp is
                // needed.
                int rgb; if (!ParseHex(text, out rgb)) return false;
                return Field(path, out f, out n, out b, out s, true, rgb, null, false);
            }
            if (c.kind == CtlKind.Choice)
            {
                // Only an exact, case-sensitive option name is accepted; anything else leaves the
                // value unchanged.
                if (Array.IndexOf(c.choices, text) < 0) return false;
                return Field(path, out f, out n, out b, out s, true, 0, text, false);
            }
            return false;
        }

        /// <summary>
        /// Returns a when v is below it and b when above; callers check for NaN before calling.
        /// </summary>
        private static double Clamp(double v, double a, double b) { return v < a ? a : v > b ? b : v; }

        /// <summary>
        /// Parses "#rrggbb" or "rrggbb" in either case. Anything else, including three-digit short
        /// forms, gives false with rgb at 0.
        /// </summary>
        public static bool ParseHex(string t, out int rgb)
        {
            rgb = 0; if (t == null) return false;
            // One leading '#' is optional; the rest must be exactly six characters.
            string s = t.StartsWith("#", StringComparison.Ordinal) ? t.Substring(1) : t;
            if (s.Length != 6) return false;
            for (int i = 0; i < 6; i++)
            {
                char c = s[i];
                int d = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
                if (d < 0) return false;
                // Builds the value one hex digit at a time. Example: "0a0B0c" becomes 0x0A0B0C.
                rgb = rgb * 16 + d;
            }
            return true;
        }

        /// <summary>
        /// The only caller passing exact = true; the double argument is unused on this path.
        /// </summary>
        private bool FieldF(string path, float v)
        { int n; bool b; string s; float f;
          return Field(path, out f, out n, out b, out s, true, 0, null, true, v); }

        /// <summary>The ONE table every number lives in: each leaf's GET and its SET. A path not
        /// in this table is not part of the preset — so a hand-edited file cannot write a key the
        /// panel never named. <paramref name="exact"/> writes <paramref name="fv"/> UNROUNDED
        /// (see <see cref="TrySetFloat"/>); it is ignored on reads and on every other type.</summary>
        private bool Field(string path, out float f, out int n, out bool b, out string s, bool set, double v, string text, bool exact, float fv = 0)
        {
            // Every output is reset first, so a false result never leaves stale values behind.
            f = 0; n = 0; b = false; s = null;
            if (string.IsNullOrEmpty(path)) return false;
            // The part count is checked per section: three for rows ("slots.heavy.knock"), two for
            // the flat reaction and global blocks.
            string[] parts = path.Split('.');
            // The float to store is worked out once, either the exact float or the double
            // narrowed.
            float fin = exact ? fv : (float)v;
            switch (parts[0])
            {
                case "slots":
                    if (parts.Length != 3) return false;
                    // The row is found by its name's position in the fixed list, the same index
                    // Defaults filled.
                    int i = Array.IndexOf(SLOTS, parts[1]);
                    if (i < 0) return false;
                    SlotT t = slots[i];
                    switch (parts[2])
                    {
                        case "hitStop": if (set) t.hitStop = fin; f = t.hitStop; return true;
                        case "trauma": if (set) t.trauma = fin; f = t.trauma; return true;
                        case "knock": if (set) t.knock = fin; f = t.knock; return true;
                        case "hold": if (set) t.hold = fin; f = t.hold; return true;
                        case "power": if (set) t.power = fin; f = t.power; return true;
                        // A shot is only replaced when text is given, so a numeric write through
                        // TrySet must supply the option name.
                        case "shot": if (set && text != null) t.shot = text; s = t.shot; return true;
                    }
                    return false;
                case "elements":
                    if (parts.Length != 3) return false;
                    int j = Array.IndexOf(ELEMS, parts[1]);
                    if (j < 0) return false;
                    ElemT el = elems[j];
                    switch (parts[2])
                    {
                        // Colour ints take (int)v directly; TrySet and TrySetText have already
                        // rounded or parsed them.
                        case "core": if (set) el.core = (int)v; n = el.core; return true;
                        case "main": if (set) el.main = (int)v; n = el.main; return true;
                        case "deep": if (set) el.deep = (int)v; n = el.deep; return true;
                        case "count": if (set) el.count = fin; f = el.count; return true;
                        case "size": if (set) el.size = fin; f = el.size; return true;
                    }
                    return false;
                // The moves section switches on the Kind constant ("moves"), the same key ToJson
                // writes.
                case Kind:
                    if (parts.Length != 3) return false;
                    int k = Array.IndexOf(MOVES, parts[1]);
                    if (k < 0) return false;
                    MoveT mv = moves[k];
                    switch (parts[2])
                    {
                        case "size": if (set) mv.size = fin; f = mv.size; return true;
                        case "count": if (set) mv.count = fin; f = mv.count; return true;
                        case "linger": if (set) mv.linger = fin; f = mv.linger; return true;
                        // Booleans store any nonzero value as true and read back into b.
                        case "recolor": if (set) mv.recolor = v != 0; b = mv.recolor; return true;
                        case "core": if (set) mv.core = (int)v; n = mv.core; return true;
                        case "main": if (set) mv.main = (int)v; n = mv.main; return true;
                        case "deep": if (set) mv.deep = (int)v; n = mv.deep; return true;
                    }
                    return false;
                case "reactions":
                    // Reaction paths have no row segment; "reactions.critStop" splits into two
                    // parts.
                    if (parts.Length != 2) return false;
                    React r = react;
                    switch (parts[1])
                    {
                        case "critStop": if (set) r.critStop = fin; f = r.critStop; return true;
                        case "weakStop": if (set) r.weakStop = fin; f = r.weakStop; return true;
                        case "resistStop": if (set) r.resistStop = fin; f = r.resistStop; return true;
                        case "heavyStop": if (set) r.heavyStop = fin; f = r.heavyStop; return true;
                        case "ultStop": if (set) r.ultStop = fin; f = r.ultStop; return true;
                        case "koStop": if (set) r.koStop = fin; f = r.koStop; return true;
                        case "guardStop": if (set) r.guardStop = fin; f = r.guardStop; return true;
                        case "critTrauma": if (set) r.critTrauma = fin; f = r.critTrauma; return true;
                        case "weakTrauma": if (set) r.weakTrauma = fin; f = r.weakTrauma; return true;
                        case "koTrauma": if (set) r.koTrauma = fin; f = r.koTrauma; return true;
                        case "critKnock": if (set) r.critKnock = fin; f = r.critKnock; return true;
                        case "guardKnock": if (set) r.guardKnock = fin; f = r.guardKnock; return true;
                        case "ultLift": if (set) r.ultLift = fin; f = r.ultLift; return true;
                        case "critShake": if (set) r.critShake = fin; f = r.critShake; return true;
                        case "hitShake": if (set) r.hitShake = fin; f = r.hitShake; return true;
                        case "atkShake": if (set) r.atkShake = fin; f = r.atkShake; return true;
                        case "critPunch": if (set) r.critPunch = fin; f = r.critPunch; return true;
                        case "heavyPunch": if (set) r.heavyPunch = fin; f = r.heavyPunch; return true;
                        case "hitPunch": if (set) r.hitPunch = fin; f = r.hitPunch; return true;
                        case "koPunch": if (set) r.koPunch = fin; f = r.koPunch; return true;
                        case "critFlash": if (set) r.critFlash = fin; f = r.critFlash; return true;
                        case "critFlashDecay": if (set) r.critFlashDecay = fin; f = r.critFlashDecay; return true;
                        case "critAberration": if (set) r.critAberration = fin; f = r.critAberration; return true;
                        case "critAberrationSec": if (set) r.critAberrationSec = fin; f = r.critAberrationSec; return true;
                        case "bodyFlash": if (set) r.bodyFlash = fin; f = r.bodyFlash; return true;
                        case "bodyFlashCrit": if (set) r.bodyFlashCrit = fin; f = r.bodyFlashCrit; return true;
                        case "koSlow": if (set) r.koSlow = fin; f = r.koSlow; return true;
                        case "koSlowSec": if (set) r.koSlowSec = fin; f = r.koSlowSec; return true;
                        case "ultSlow": if (set) r.ultSlow = fin; f = r.ultSlow; return true;
                        case "ultSlowSec": if (set) r.ultSlowSec = fin; f = r.ultSlowSec; return true;
                        case "flashMax": if (set) r.flashMax = fin; f = r.flashMax; return true;
                        case "flash": if (set) r.flash = fin; f = r.flash; return true;
                        case "aberration": if (set) r.aberration = fin; f = r.aberration; return true;
                        case "punch": if (set) r.punch = fin; f = r.punch; return true;
                        case "pops": if (set) r.pops = fin; f = r.pops; return true;
                        case "holdTick": if (set) r.holdTick = fin; f = r.holdTick; return true;
                        case "holdSkip": if (set) r.holdSkip = fin; f = r.holdSkip; return true;
                        case "holdGuard": if (set) r.holdGuard = fin; f = r.holdGuard; return true;
                        case "holdFail": if (set) r.holdFail = fin; f = r.holdFail; return true;
                        case "holdRefract": if (set) r.holdRefract = fin; f = r.holdRefract; return true;
                        case "holdApply": if (set) r.holdApply = fin; f = r.holdApply; return true;
                        case "holdHeal": if (set) r.holdHeal = fin; f = r.holdHeal; return true;
                        case "holdPassive": if (set) r.holdPassive = fin; f = r.holdPassive; return true;
                        case "holdExpire": if (set) r.holdExpire = fin; f = r.holdExpire; return true;
                        case "holdKo": if (set) r.holdKo = fin; f = r.holdKo; return true;
                        case "holdCatalyst": if (set) r.holdCatalyst = fin; f = r.holdCatalyst; return true;
                        case "holdCatalystK": if (set) r.holdCatalystK = fin; f = r.holdCatalystK; return true;
                        case "holdAttack": if (set) r.holdAttack = fin; f = r.holdAttack; return true;
                    }
                    return false;
                case "families":
                    if (parts.Length != 3) return false;
                    // Families are resolved against MoveCatalog.Families, the same order used to
                    // fill and index the array.
                    int fi = Array.IndexOf(MoveCatalog.Families, parts[1]);
                    if (fi < 0) return false;
                    FamT fa = families[fi];
                    switch (parts[2])
                    {
                        case "hover": if (set) fa.hover = fin; f = fa.hover; return true;
                        case "speed": if (set) fa.speed = fin; f = fa.speed; return true;
                        case "style": if (set) fa.style = fin; f = fa.style; return true;
                    }
                    return false;
                case "global":
                    // Global paths are flat too, with two parts.
                    if (parts.Length != 2) return false;
                    Glob g = global;
                    switch (parts[1])
                    {
                        case "fxScale": if (set) g.fxScale = fin; f = g.fxScale; return true;
                        // Budgets are stored as ints; TrySet has already clamped and rounded them.
                        case "budget": if (set) g.budget = (int)v; n = g.budget; return true;
                        case "shake": if (set) g.shake = fin; f = g.shake; return true;
                        case "fx2": if (set) g.fx2 = v != 0; b = g.fx2; return true;
                        case "glow": if (set) g.glow = fin; f = g.glow; return true;
                        case "distort": if (set) g.distort = fin; f = g.distort; return true;
                        case "light": if (set) g.light = fin; f = g.light; return true;
                        case "ground": if (set) g.ground = fin; f = g.ground; return true;
                        case "density": if (set) g.density = fin; f = g.density; return true;
                        case "budget2": if (set) g.budget2 = (int)v; n = g.budget2; return true;
                    }
                    return false;
            }
            // An unknown first segment is not part of the preset, so nothing is read or written.
            return false;
        }

        /// <summary>True when every value matches <paramref name="o"/>. A float compares with
        /// <c>Equals</c>, so two NaNs count as the same.</summary>
        public bool SameAs(MoveTune o)
        {
            // A null preset is never the same.
            if (o == null) return false;
            // Walks every stored value, including the rows no card shows. The name is not part of
            // the comparison.
            foreach (Ctl c in AllCtls())
            {
                if (c.kind == CtlKind.Float)
                {
                    float a, b2; TryGetFloat(c.p, out a); o.TryGetFloat(c.p, out b2);
                    // Equals makes NaN equal to NaN and keeps the test exact, with no tolerance.
                    if (!a.Equals(b2)) return false;
                    continue;
                }
                if (c.kind == CtlKind.Choice)
                {
                    // Choices compare by stored name, so two unlisted names count as different,
                    // not as index 0.
                    string a, b2; TryGetText(c.p, out a); o.TryGetText(c.p, out b2);
                    if (a != b2) return false;
                    continue;
                }
                // Int, Bool and Colour leaves compare through TryGet's double, which holds each
                // value exactly.
                double a2, b3; TryGet(c.p, out a2); o.TryGet(c.p, out b3);
                if (a2 != b3) return false;
            }
            return true;
        }
    }
}
