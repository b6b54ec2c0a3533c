/*
 * Builds, while the type initializes, one numbered list of tuning sliders for a creature voice,
 * plus a catalogue of named sounds whose parameters are sliders in that same list. Every
 * registration goes through Add, which numbers the slider by its position in All, files it under
 * the tab and group last set by Tab or Group, and indexes it by name. The public int fields
 * therefore hold slider ids, not settings. Sounds are built between BeginSound and EndSound, which
 * share _cur and two scratch lists with X, XI and NT. The static constructor registers the fixed
 * tabs, the syllable accent table and pacing first, then every sound, then the moment sliders, and
 * that order fixes every id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Body.Kit
{
    /// <summary>
    /// The first access to any member runs the field initializers and then the static constructor,
    /// so all registration is finished before a caller can read All, Sounds or an id field. Nothing
    /// in this class adds to All, Sounds or the two maps after the static constructor returns.
    /// </summary>
    public static class VoiceSchema
    {
        /// <summary>
        /// The first seven entries follow TONES, offset by one for "own". That lets the "tone (0
        /// own .. 6 click)" extras (0..6) use the same numbering.
        /// </summary>
        public static readonly string[] NOTE_TONES = {
            "own", "coo", "blip", "bloop", "squeak", "purr", "click",
            "own (coo if blip)", "bloop (coo if squeak)" };

        /// <summary>
        /// These constants index NOTE_TONES and must stay in step with it. NT_CLICK = 6 is "click",
        /// and 7 and 8 are the two mixed choices. The note "tone" slider uses this array as its
        /// choices, so reordering the array changes what stored values mean.
        /// </summary>
        public const int NT_OWN = 0, NT_COO = 1, NT_BLIP = 2, NT_BLOOP = 3,
            NT_SQUEAK = 4, NT_PURR = 5, NT_CLICK = 6, NT_OWN_BLIP2COO = 7,
            NT_BLOOP_SQK2COO = 8;

        /// <summary>
        /// A sound's position in this list equals its Index.
        /// </summary>
        public static readonly List<SoundT> Sounds = new List<SoundT>();
        /// <summary>
        /// Names are compared ordinally, which is case-sensitive and ignores culture. "Purr" and
        /// "purr" would be different sounds.
        /// </summary>
        static readonly Dictionary<string, SoundT> _sound =
            new Dictionary<string, SoundT>(StringComparer.Ordinal);
        /// <summary>
        /// _cur is the sound being built. It is non-null only between BeginSound and EndSound.
        /// </summary>
        static SoundT _cur;
        /// <summary>
        /// Holds the notes NT registers for the sound being built. EndSound copies them into Notes
        /// in declaration order, and BeginSound empties the list before the next sound starts
        /// adding.
        /// </summary>
        static readonly List<NoteT> _curNotes = new List<NoteT>();
        /// <summary>
        /// This holds the ids of the current sound's extra sliders, copied into SoundT.X by
        /// EndSound.
        /// </summary>
        static readonly List<int> _curX = new List<int>();

        /// <summary>
        /// This is a public const, so code compiled against the class holds its own copy of the
        /// string. A change reaches that code only when it is rebuilt. No member of this class
        /// reads the value.
        /// </summary>
        public const string Kind = "voice";
        /// <summary>
        /// The same copy-at-build rule applies to this number, and it is likewise not read anywhere
        /// in this class.
        /// </summary>
        public const int FileVersion = 1;

        /// <summary>
        /// Every slider of every tab lives here, indexed by its id.
        /// </summary>
        public static readonly List<VDef> All = new List<VDef>();
        /// <summary>
        /// Maps each slider name to its id, the reverse of All[id].Name. Add checks it before
        /// inserting, so each name appears at most once and Id resolves a registered name with one
        /// lookup.
        /// </summary>
        static readonly Dictionary<string, int> _byName =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Tab names as assigned to sliders. "MOMENTS" is filled by BuildMoments and "SOUNDS" by
        /// BeginSound.
        /// </summary>
        public static readonly string[] TABS = {
            "TONE", "LAYERS", "IDENTITY", "BABBLE", "SOUNDS", "MOMENTS", "PACING" };
        /// <summary>
        /// These track the tab and group for the next registration. They are set by Tab and Group
        /// during static construction.
        /// </summary>
        static string _tab = "TONE";
        /// <summary>
        /// Starts empty, but the static constructor calls Tab before its first registration. No
        /// slider is therefore filed under an empty group.
        /// </summary>
        static string _group = "";

        /// <summary>
        /// These are the six fixed tones in the order used by NOTE_TONES positions 1..6.
        /// </summary>
        public static readonly string[] TONES = { "coo", "blip", "bloop", "squeak", "purr", "click" };

        /// <summary>
        /// Each field holds a slider id, that is, a position in All and the key for Def, not a
        /// setting. All are assigned once in the static constructor. ON is the first registration
        /// and gets id 0, and the first TONE group runs on from there: TONE_LEVEL is 1, TOP is 2
        /// and VIB_RAMP is 9.
        /// </summary>
        public static readonly int ON, TOP, KNEE, KNEE_K, PITCH_MIN, ATK_FLOOR, REL_FLOOR,
            SCOOP_TAU, VIB_RAMP;
        /// <summary>
        /// These are the ids of the onset-tick group (13 to 16), which the help texts tie to the
        /// tick at the start of any note. They are separate sliders from the CLKT_ ids of the CLICK
        /// tone group below.
        /// </summary>
        public static readonly int CLICK_HZ, CLICK_LVL, CLICK_LEN, CLICK_TAU;
        /// <summary>
        /// These are declared in the order they are registered, so COO_H2 through COO_GAIN take the
        /// consecutive ids 17 to 21.
        /// </summary>
        public static readonly int COO_H2, COO_H2B, COO_H3, COO_H3B, COO_GAIN;
        /// <summary>
        /// The BLIP group follows straight on with ids 22 to 27, BLIP_DUTY first and BLIP_GAIN
        /// last.
        /// </summary>
        public static readonly int BLIP_DUTY, BLIP_CUT, BLIP_CUTB, BLIP_CUTMAX, BLIP_DAMP, BLIP_GAIN;
        /// <summary>
        /// The BLOOP group takes ids 28 to 33, in the order declared here.
        /// </summary>
        public static readonly int BLOOP_IDX, BLOOP_IDXB, BLOOP_SET, BLOOP_SETK, BLOOP_TAU, BLOOP_GAIN;
        /// <summary>
        /// The SQUEAK group takes ids 34 to 36.
        /// </summary>
        public static readonly int SQK_IDX, SQK_IDXB, SQK_GAIN;
        /// <summary>
        /// The PURR tone group takes ids 37 to 41. It is a different group from the purr sound
        /// built in BuildSounds, whose sliders all carry the "s.purr." prefix.
        /// </summary>
        public static readonly int PURR_DUTY, PURR_CUT, PURR_CUTB, PURR_POW, PURR_GAIN;
        /// <summary>
        /// These three close the TONE tab with ids 42 to 44.
        /// </summary>
        public static readonly int CLKT_HZ, CLKT_TAU, CLKT_GAIN;
        /// <summary>
        /// Declaration order is not id order here. TRILL_K is listed first but registered after
        /// BR_BASE and BR_BY, so its id is 12 against their 10 and 11. TONE_LEVEL, listed last, is
        /// id 1.
        /// </summary>
        public static readonly int TRILL_K, BR_BASE, BR_BY, TONE_LEVEL;
        /// <summary>
        /// These open the LAYERS tab: BASS is id 45 and BASS_REL is 48.
        /// </summary>
        public static readonly int BASS, BASS_PURR, BASS_ATK, BASS_REL;
        /// <summary>
        /// The softness group takes ids 49 to 52.
        /// </summary>
        public static readonly int DETUNE, WANDER, MIN_ATK, VIB_MAX;
        /// <summary>
        /// The fourteen murmur ids run from 53 to 66 in the order listed.
        /// </summary>
        public static readonly int MUR_LEVEL, MUR_TILT, MUR_TILTB, MUR_JIT, MUR_SHIM, MUR_ROLL,
            MUR_ROLLHZ, MUR_CLOSED, MUR_CLOSEDBW, MUR_CLOSED2, MUR_OPEN, MUR_OPEN2, MUR_OPENBY, MUR_NORM;
        /// <summary>
        /// The thirteen purr-bed ids run from 67 to 79 in the order listed.
        /// </summary>
        public static readonly int BED_LEVEL, BED_TALK, BED_MUMBLE, BED_RATE, BED_JIT, BED_RES1,
            BED_BW1, BED_RES2, BED_BW2, BED_MIX2, BED_BREATH, BED_INHALE, BED_SMOOTH;
        /// <summary>
        /// These are ids 80 to 83, registered in the order shown.
        /// </summary>
        public static readonly int NOISE_LEVEL, NOISE_HZ, NOISE_Q, NOISE_ONSET;
        /// <summary>
        /// These are registered in a different order from their declaration. MASTER through WIDTH
        /// take 84 to 93, then DRIVE is registered first in its group (94), followed by PRESENCE,
        /// PRESENCE_HZ and AIR, with COMP last at 98.
        /// </summary>
        public static readonly int MASTER, LOWCUT, HIGHCUT, WARMTH, WARMTH_HZ, ROOM_WET, ROOM_FB,
            ROOM_DAMP, ROOM_PRE, WIDTH, COMP, PRESENCE, PRESENCE_HZ, AIR, DRIVE;
        /// <summary>
        /// IDENTITY ids run from 99 (ID_F0) to 126 (ID_DETACHED). ID_PAN, declared last, is
        /// registered right after ID_VIBSEED and gets 113.
        /// </summary>
        public static readonly int ID_F0, ID_F0SIZE, ID_F0SEED, ID_F0MIN, ID_F0MAX, ID_RANGE,
            ID_RANGESEED, ID_RATE, ID_RATESEED, ID_RATETEMPO, ID_BRIGHT, ID_BRIGHTSEED, ID_VIB,
            ID_VIBSEED, ID_TONE_CRYS, ID_TONE_METAL, ID_TONE_ORG, ID_TONE_PLASMA, ID_TONE_CER,
            ID_YOUNG, ID_OLD, ID_OLDRATE, ID_BRUTAL, ID_BRUTALTRILL, ID_ARCHAIC, ID_CLINICAL,
            ID_DETACHED, ID_PAN;
        /// <summary>
        /// BABBLE ids run from 127 to 160. BB_SECONDS and BB_SECONDS_MUSE, declared at the end, are
        /// registered first and get 127 and 128.
        /// </summary>
        public static readonly int BB_RATE_EXC, BB_RATE_MUSE, BB_LIFT_CHAT, BB_LIFT_EXC, BB_LIFT_MUSE,
            BB_SYLS, BB_FIRST, BB_SYLLEN, BB_SYLRAND, BB_CONTOUR, BB_JIT, BB_BOOST, BB_ASKFROM, BB_ASK,
            BB_ASKLEN, BB_ENDFROM, BB_END, BB_ENDLEN, BB_FILL, BB_GAIN, BB_GAIN_EXC, BB_GAP,
            BB_GAPRAND, BB_P1, BB_P2, BB_SOFTBR, BB_ENDBR, BB_CLICK, BB_TRILLHZ, BB_SOFTATK, BB_ATK,
            BB_REL, BB_SECONDS, BB_SECONDS_MUSE;
        /// <summary>
        /// MB_SECONDS is declared last but registered first in its group, so it gets id 161 and
        /// MB_TAIL ends the group at 179.
        /// </summary>
        public static readonly int MB_RATE, MB_START, MB_STEP, MB_LO, MB_HI, MB_LEN, MB_LENRAND,
            MB_FILL, MB_P1, MB_BR, MB_BRBY, MB_B1, MB_GAIN, MB_ATK, MB_REL, MB_TRILL, MB_TRILLHZ,
            MB_TAIL, MB_SECONDS;
        /// <summary>
        /// These are registered in the order declared, WD_LEN at 180 through WD_BR_U at 203.
        /// </summary>
        public static readonly int WD_LEN, WD_FILL, WD_FIRST, WD_OTHER, WD_ASK, WD_JIT, WD_P1,
            WD_P1ASK, WD_FALL, WD_RISEASK, WD_SOFTBR, WD_GAIN, WD_CLICK, WD_SCOOP, WD_TRILL,
            WD_TRILLHZ, WD_SOFTATK, WD_ATK, WD_TAIL, WD_BR_A, WD_BR_E, WD_BR_I, WD_BR_O, WD_BR_U;

        /// <summary>
        /// There is one slot per entry in SYLLABLES, so these lengths and SYLLABLES' length must
        /// stay 16 together.
        /// </summary>
        public static readonly int[] SYL_BRIGHT = new int[16];
        /// <summary>
        /// Slot i holds the id of the tick slider for SYLLABLES[i]. It is always one more than
        /// SYL_BRIGHT[i], because the loop registers the five sliders of a syllable back to back.
        /// </summary>
        public static readonly int[] SYL_CLICK = new int[16];
        /// <summary>
        /// Slot i is SYL_BRIGHT[i] + 2, the glide slider of the same syllable.
        /// </summary>
        public static readonly int[] SYL_SCOOP = new int[16];
        /// <summary>
        /// Slot i is SYL_BRIGHT[i] + 3, the roll slider of the same syllable.
        /// </summary>
        public static readonly int[] SYL_TRILL = new int[16];
        /// <summary>
        /// Slot i is SYL_BRIGHT[i] + 4. These are Bool sliders, so their stored values are 0 or 1
        /// rather than a float amount.
        /// </summary>
        public static readonly int[] SYL_SOFT = new int[16];
        /// <summary>
        /// These syllables become part of slider names ("acc.ka.bright"), so renaming one renames
        /// its five sliders.
        /// </summary>
        public static readonly string[] SYLLABLES = {
            "ka", "ze", "mi", "ro", "tu", "va", "ly", "ne",
            "so", "ki", "ba", "de", "go", "hu", "ji", "ko" };

        /// <summary>
        /// These are the last fixed sliders, ids 284 (PC_MAX) to 298 (PC_LOOPGAP), registered in
        /// declaration order. Every sound slider comes after them.
        /// </summary>
        public static readonly int PC_MAX, PC_GAP0, PC_GAP1, PC_GAP2, PC_BUDGET, PC_HAB_WIN,
            PC_HAB1, PC_HAB2, PC_FAR_PX, PC_FAR_MIN, PC_LOD_PX, PC_NIGHT, PC_BUS, PC_LATENCY,
            PC_LOOPGAP;

        /// <summary>
        /// This counts every registered slider, sound and moment sliders included, so the valid ids
        /// for Def are 0 to Count - 1.
        /// </summary>
        public static int Count { get { return All.Count; } }

        /// <summary>
        /// An unknown name gives -1 rather than throwing. Check for it before passing the result to
        /// Def.
        /// </summary>
        public static int Id(string name)
        {
            // The out variable gets no value on a miss, and the ternary below replaces it with -1.
            int id;
            // TryGetValue on a Dictionary throws ArgumentNullException for a null key, so a null
            // name throws here rather than returning -1.
            return _byName.TryGetValue(name, out id) ? id : -1;
        }

        /// <summary>
        /// There is no bounds check here: -1 or an id at or past Count throws from the List
        /// indexer.
        /// </summary>
        public static VDef Def(int id) { return All[id]; }

        /// <summary>
        /// Starting a tab also replaces the group, so each Tab call names its first group.
        /// </summary>
        static void Tab(string t, string g) { _tab = t; _group = g; }

        /// <summary>
        /// This changes only the group; later sliders stay in the current tab.
        /// </summary>
        static void Group(string g) { _group = g; }

        /// <summary>
        /// This is the one registration path. F, I, B, C and the sound helpers all come through
        /// here, so the duplicate check and the id numbering cover every slider.
        /// </summary>
        static int Add(string name, string label, double min, double max, double def,
            VKind kind, string help, string[] choices = null)
        {
            // Names must be unique across every tab. Sound sliders are prefixed "s.<sound>." and
            // note sliders "s.<sound>.<note>.", so two sounds may reuse a key like "gap". Reusing
            // a whole name throws while the type initializes, which leaves the entire class
            // unusable.
            if (_byName.ContainsKey(name))
                throw new InvalidOperationException("voice slider '" + name + "' registered twice");
            // A slider takes whatever tab and group Tab() or Group() set last. A null help becomes
            // an empty string, so Help is never null.
            var d = new VDef
            {
                Id = All.Count, Name = name, Label = label, Tab = _tab, Group = _group,
                Help = help ?? "", Min = min, Max = max, Def = def, Kind = kind, Choices = choices
            };
            // The id is taken from All.Count before the add, so All[d.Id] == d always holds.
            All.Add(d);
            // Add has already thrown on a repeated name, so this indexer assignment only ever
            // inserts and never overwrites an earlier id.
            _byName[name] = d.Id;
            // The id is returned so the static constructor can store it in the readonly fields,
            // and the sound helpers can keep it in SoundT or NoteT.
            return d.Id;
        }

        /// <summary>
        /// The help parameter defaults to null, which Add turns into an empty string. Sliders
        /// registered without a help text still have a non-null Help.
        /// </summary>
        static int F(string name, string label, double min, double max, double def, string help = null)
        { return Add(name, label, min, max, def, VKind.Float, help); }

        /// <summary>
        /// Int ranges widen to double in VDef, and Kind alone marks them as whole numbers.
        /// </summary>
        static int I(string name, string label, int min, int max, int def, string help = null)
        { return Add(name, label, min, max, def, VKind.Int, help); }

        /// <summary>
        /// A bool is stored as the numbers 0 and 1, so its default is 1 for true and 0 for false.
        /// </summary>
        static int B(string name, string label, bool def, string help = null)
        { return Add(name, label, 0, 1, def ? 1 : 0, VKind.Bool, help); }

        /// <summary>
        /// The range is 0 .. choices.Length - 1, with the value as an index into choices. A
        /// four-entry array gives a range of 0..3, and an empty array would give a max of -1.
        /// </summary>
        static int C(string name, string label, string[] choices, int def, string help = null)
        { return Add(name, label, 0, choices.Length - 1, def, VKind.Choice, help, choices); }

        /// <summary>
        /// An unknown sound name gives null, not an exception.
        /// </summary>
        public static SoundT Sound(string name)
        {
            // As with Id, the out variable is only used when the lookup succeeds.
            SoundT s;
            // A null name throws ArgumentNullException from the dictionary instead of returning
            // null.
            return _sound.TryGetValue(name, out s) ? s : null;
        }

        /// <summary>
        /// This mirrors Id: -1 when no sound has that name.
        /// </summary>
        public static int SoundIndex(string name)
        { var s = Sound(name); return s != null ? s.Index : -1; }

        /// <summary>
        /// BeginSound must come before any X, XI or NT call, because those read _cur. EndSound must
        /// close it before the next BeginSound, or the unfinished sound is lost. Each sound becomes
        /// its own group in SOUNDS, named by its label.
        /// </summary>
        static void BeginSound(string name, string label, string help,
            double len, double jitter = 1.2)
        {
            // Tab replaces both the tab and the group, so every slider of this sound lands under
            // SOUNDS with the sound's label as its group. Two sounds given the same label would
            // share a group, though their slider names still differ. After the last sound, _tab
            // stays "SOUNDS" until BuildMoments calls Tab again.
            Tab("SOUNDS", label);
            // Index is taken from Sounds.Count, which EndSound adds to, so Sounds[s.Index] == s
            // for every finished sound.
            _cur = new SoundT { Index = Sounds.Count, Name = name, Label = label, Help = help };
            // The note and extra lists are shared between sounds, so they are emptied here.
            // EndSound copied the previous sound's entries out before this runs.
            _curNotes.Clear(); _curX.Clear();
            // Every sound gets these four sliders first, for example "s.giggle.on",
            // "s.giggle.level", "s.giggle.jitter" and "s.giggle.len".
            _cur.On = B("s." + name + ".on", "on", true, "play this sound at all");
            // The level range is 0..3 with default 1, for every sound.
            _cur.Level = F("s." + name + ".level", "level (x)", 0, 3, 1.0,
                "this sound's loudness, x its notes'");
            // The default parameter gives 1.2 unless a caller passes a value. The five babble
            // sounds pass 0 explicitly.
            _cur.Jitter = F("s." + name + ".jitter", "pitch variety (st)", 0, 12, jitter,
                "each play moves the whole sound up or down by up to this (never twice the same)");
            // The range is 0..10 seconds. Sounds built from extras pass 0 here, while note-based
            // sounds pass a length, for example 0.52 for whee.
            _cur.Len = F("s." + name + ".len", "length (s)", 0, 10, len,
                "how long the sound counts as playing (what follows waits for it)");
        }

        /// <summary>
        /// An extra is a plain float slider that belongs to the current sound. Its id is also kept
        /// in the sound's X array in the order it was declared.
        /// </summary>
        static int X(string key, string label, double min, double max, double def, string help)
        { int id = F("s." + _cur.Name + "." + key, label, min, max, def, help);
          // The id is appended after the slider is registered, so X[k] is the k-th extra in source
          // order. For giggle, X[0] is countMin and X[1] is countRand.
          _curX.Add(id); return id; }

        /// <summary>
        /// This is the whole-number counterpart of X. The slider's Kind is Int, but its id joins
        /// the same _curX list, so X mixes Int and Float extras in declaration order.
        /// </summary>
        static int XI(string key, string label, int min, int max, int def, string help)
        { int id = I("s." + _cur.Name + "." + key, label, min, max, def, help);
          // Both helpers read _cur.Name. Called with no sound open, _cur is null and the string
          // concatenation throws NullReferenceException before anything is registered.
          _curX.Add(id); return id; }

        /// <summary>
        /// Each note registers 19 sliders named "s.&lt;sound&gt;.&lt;note&gt;.&lt;field&gt;". A
        /// note name must therefore be unique within its sound, or Add throws. The default tone,
        /// NT_OWN, follows the buddy's own tone.
        /// </summary>
        static NoteT NT(string nm, double at, double dur, double p0, double p1, double p2,
            double b0, double b1, double gain, double atk = 0.008, double rel = 0.05,
            double scoop = 0, double vib = 0, double vibHz = 7,
            double trill = 0, double trillHz = 24, double click = 0, double jp = 1.0,
            int tone = NT_OWN)
        {
            // Example: note "end" of "laugh" gives the prefix "s.laugh.end.", and then
            // "s.laugh.end.at", "s.laugh.end.p0" and so on.
            string P = "s." + _cur.Name + "." + nm + ".";
            // Object initializer members are evaluated in the order written. The 19 registrations
            // therefore run at, dur, p0 ... click, tone, and a note's ids are consecutive, with At
            // the lowest and Tone (a Choice slider with range 0..8) the highest.
            var n = new NoteT
            {
                At = F(P + "at", nm + ": start (s)", 0, 10, at,
                    "when this note starts after the sound begins"),
                Dur = F(P + "dur", nm + ": length (s)", 0.005, 5, dur, "how long the note sounds"),
                P0 = F(P + "p0", nm + ": pitch start (st)", -36, 36, p0,
                    "the note's pitch at its start, in semitones over the buddy's own"),
                P1 = F(P + "p1", nm + ": pitch middle (st)", -36, 36, p1, "its pitch halfway"),
                P2 = F(P + "p2", nm + ": pitch end (st)", -36, 36, p2, "its pitch at the end"),
                Jp = F(P + "jp", nm + ": follows variety (x)", 0, 2, jp,
                    "how much the play's pitch variety moves this note"),
                B0 = F(P + "b0", nm + ": colour start", 0, 2, b0, "dark (0) .. bright at its start"),
                B1 = F(P + "b1", nm + ": colour end", 0, 2, b1, "its colour at the end"),
                Gain = F(P + "gain", nm + ": loudness", 0, 2, gain, "how loud the note is"),
                Atk = F(P + "atk", nm + ": attack (s)", 0.0005, 2, atk,
                    "how fast it starts (small = a crisp onset)"),
                Rel = F(P + "rel", nm + ": release (s)", 0.002, 2, rel, "how fast it ends"),
                Scoop = F(P + "scoop", nm + ": scoop (st)", -24, 24, scoop,
                    "it slides into its pitch from this far below (a glide)"),
                Vib = F(P + "vib", nm + ": vibrato (st)", 0, 4, vib,
                    "a warble on the note"),
                VibHz = F(P + "vibHz", nm + ": vibrato speed (Hz)", 0.5, 30, vibHz,
                    "the warble's rate"),
                Trill = F(P + "trill", nm + ": trill", 0, 1, trill,
                    "a rolled 'rrr' on the note"),
                TrillHz = F(P + "trillHz", nm + ": trill speed (Hz)", 1, 80, trillHz,
                    "the roll's rate (for a PURR note: its motor)"),
                Click = F(P + "click", nm + ": tick", 0, 2, click, "a consonant tick at its start"),
                Tone = C(P + "tone", nm + ": tone", NOTE_TONES, tone,
                    "which tone it plays: the buddy's own, or a fixed one")
            };
            // Notes keep their declaration order in the sound's Notes array.
            _curNotes.Add(n); return n;
        }

        /// <summary>
        /// ToArray copies the lists, so clearing them in the next BeginSound leaves this sound's
        /// arrays untouched. Setting _cur to null makes a stray X or NT call outside a Begin/End
        /// pair throw.
        /// </summary>
        static void EndSound()
        {
            // ToArray on an empty list gives an empty array. Notes is never null for a finished
            // sound, even for sounds like giggle that declare no notes.
            _cur.Notes = _curNotes.ToArray();
            // The same holds for X. Sounds without extras, such as whee, get a zero-length array
            // rather than null.
            _cur.X = _curX.ToArray();
            // The sound is added to the list and the name map together. A second sound with the
            // same name would already have thrown in BeginSound, when its "s.<name>.on" slider was
            // registered.
            Sounds.Add(_cur); _sound[_cur.Name] = _cur; _cur = null;
        }

        /// <summary>
        /// Moment sliders go in their own MOMENTS tab. The register call receives only the C and F
        /// wrappers, so every moment slider passes through the same duplicate check and id
        /// numbering.
        /// </summary>
        static void BuildMoments()
        {
            // The tab here switches away from SOUNDS. The long phrase becomes the group of every
            // moment slider until Register's own calls, if any, change nothing else, since only C
            // and F are handed over.
            Tab("MOMENTS", "which sound each acting moment makes");
            // The C and F wrappers are passed as lambdas because they are private. Moment sliders
            // registered this way still land in All and _byName.
            VoiceMap.Register(
                (n, l, ch, d, h) => C(n, l, ch, d, h),
                (n, l, a, b, d, h) => F(n, l, a, b, d, h),
                Sounds);
        }

        /// <summary>
        /// Registers 38 sounds in the order written, so their Index values run from giggle at 0,
        /// through mumble at 9 and babble at 33, to word at 37. Each block must end with EndSound
        /// before the next BeginSound, because Begin clears the shared lists and End copies them.
        /// Sound slider ids follow straight on from PACING: giggle's four base sliders take ids 299
        /// to 302.
        /// </summary>
        static void BuildSounds()
        {
            // -- LAUGH / GIGGLE -------------------------------------------
            BeginSound("giggle", "giggle", "quick bright chirps stepping down: 'hee-hee-hee'", 0);
            // Chirps per giggle are countMin plus up to countRand more, so the defaults give 4 up
            // to about 6.5.
            XI("countMin", "chirps (at least)", 1, 12, 4, "how many chirps a giggle has, at least");
            // countRand is a Float extra while countMin (registered just above as XI) is Int. The
            // "up to" amount can therefore be fractional, such as the default 2.5.
            X("countRand", "extra chirps (up to)", 0, 8, 2.5, "up to this many more (random)");
            // The pitch range is -24..36 semitones, wider upward than the per-chirp p0..p2 offsets
            // below, which stay within -12..12.
            X("pitch", "first chirp (st)", -24, 36, 9, "the first chirp's pitch");
            // The range allows negative values even though the label says step down. The sign is
            // not fixed by registration.
            X("step", "step down (st)", -12, 12, 1.3, "each chirp sits this much lower");
            X("pitchJ", "chirp pitch variety (st)", 0, 6, 0.6, "each chirp's own wobble");
            // The minimum of 0.01 s keeps a chirp from being set to zero length through this
            // slider.
            X("dur", "chirp length (s)", 0.01, 1, 0.07, "a chirp's length");
            X("durJ", "length variety (s)", 0, 0.2, 0.01, "how much a chirp's length varies");
            X("p0", "chirp start (st)", -12, 12, -1.5, "a chirp starts this far from its pitch");
            X("p1", "chirp middle (st)", -12, 12, 0.8, "its middle");
            X("p2", "chirp end (st)", -12, 12, 0.0, "its end");
            X("b0", "colour start", 0, 2, 0.9, "a chirp's colour at its start");
            X("b1", "colour end", 0, 2, 0.7, "at its end");
            X("gain", "first loudness", 0, 2, 0.42, "the first chirp's loudness");
            // gainStep ranges over -0.3..0.3, so the same slider can fade the chirps or make them
            // louder.
            X("gainStep", "fade per chirp", -0.3, 0.3, 0.03, "each chirp is this much softer");
            X("atk", "attack (s)", 0.0005, 0.5, 0.006, "a chirp's attack");
            X("rel", "release (s)", 0.002, 0.5, 0.04, "a chirp's release");
            X("scoop", "scoop (st)", -12, 12, 1.5, "a chirp's glide in");
            // The spacing minimum is 0.01 s. The spacing and the chirp length are independent
            // sliders, so a chirp may be set longer than the gap to the next one.
            X("gap", "chirp spacing (s)", 0.01, 1, 0.115, "from one chirp to the next");
            X("gapJ", "spacing variety (s)", 0, 0.2, 0.012, "how much the spacing varies");
            X("tail", "tail (s)", 0, 1, 0.05, "silence counted after the last chirp");
            // This is registered with X, so it is a Float slider, not a Choice. Its range 0..6
            // covers NOTE_TONES positions 0 to 6 but not the two mixed entries 7 and 8.
            X("tone", "tone (0 own .. 6 click)", 0, 6, 0, "the chirps' tone (0 = the buddy's own)");
            // Giggle ends with 21 extras and no notes. Its sliders are ids 299 to 323, with the
            // extras at 303 to 323.
            EndSound();

            // -- LAUGH (a real one, prototype 3's) ------------------------
            BeginSound("laugh", "laugh", "bouncy notes stepping down, a squeak at the end: 'ha-ha-ha-ha-hee'", 0);
            // Laugh reuses giggle's keys, such as countMin and gap, without clashing because each
            // name carries its own "s.laugh." prefix. Positions in X differ per sound, though:
            // X[4] is dur here but pitchJ in giggle, so any reading of extras by position depends
            // on the sound.
            XI("countMin", "has (at least)", 1, 12, 5, "how many 'ha's, at least");
            X("countRand", "extra (up to)", 0, 8, 2.0, "up to this many more");
            X("pitch", "first 'ha' (st)", -24, 36, 6, "the first 'ha''s pitch");
            X("step", "step down (st)", -12, 12, 0.8, "each 'ha' lower by this");
            X("dur", "'ha' length (s)", 0.01, 1, 0.1, "a 'ha''s length");
            X("p0", "'ha' start (st)", -12, 12, -1, "a 'ha' starts this far from its pitch");
            X("p1", "'ha' middle (st)", -12, 12, 1.5, "its hump");
            X("p2", "'ha' end (st)", -12, 12, -0.5, "its end");
            X("b0", "colour start", 0, 2, 0.75, "its colour at the start");
            X("b1", "colour end", 0, 2, 0.55, "at the end");
            X("gain", "loudness", 0, 2, 0.45, "a 'ha''s loudness");
            X("atk", "attack (s)", 0.0005, 0.5, 0.008, "its attack");
            X("rel", "release (s)", 0.002, 0.5, 0.05, "its release");
            // This per-sound tick extra has the same 0..2 range as a note's click slider.
            X("click", "tick", 0, 2, 0.25, "a tick at each 'ha'");
            X("gap", "spacing (s)", 0.01, 1, 0.16, "from one 'ha' to the next");
            X("gapJ", "spacing variety (s)", 0, 0.2, 0.015, "how much it varies");
            // The tail range is 0..1 s here. Several later sounds (hum, cry, cheer, win) allow up
            // to 2 s.
            X("tail", "tail (s)", 0, 1, 0.15, "silence counted after the end squeak");
            // Positional arguments follow NT's parameter order: at, dur, p0, p1, p2, b0, b1, gain,
            // atk, rel, scoop, vib, vibHz, trill, trillHz, click, jp, tone. Shifting one value
            // silently moves it into the wrong field.
            NT("end", 0, 0.09, 10, 12, 11, 0.9, 0.9, 0.30, 0.008, 0.05, 2, 0, 7, 0, 24, 0, 1.0, NT_OWN);
            // Laugh has both kinds of parameter: base sliders 324 to 327, seventeen extras 328 to
            // 344, and the "end" note's nineteen sliders 345 to 363.
            EndSound();

            // Chuckle's extras land in X as count, step, gap and tail, in that order.
            BeginSound("chuckle", "chuckle", "three soft low 'hm-hm-hm'", 0);
            // The count is an Int slider with range 1..12, so at least one chuckle is always
            // configured.
            XI("count", "chuckles", 1, 12, 3, "how many");
            X("step", "step down (st)", -12, 12, 0.4, "each one lower by this");
            X("gap", "spacing (s)", 0.01, 1, 0.15, "from one to the next");
            X("tail", "tail (s)", 0, 1, 0.05, "silence counted after");
            // Only ten arguments are given. The rest take NT's defaults: no scoop, vibrato or
            // trill, vibHz 7, trillHz 24, click 0, jp 1.0 and tone NT_OWN.
            NT("hm", 0, 0.09, 1, 2, 1, 0.15, 0.10, 0.38, 0.012, 0.05);
            // Chuckle's X has four entries and its Notes array one.
            EndSound();

            // -- the physics words ----------------------------------------
            BeginSound("whee", "whee", "one long rising whistle", 0.52);
            // The tone is NT_OWN_BLIP2COO (7), one of the two mixed choices. The note also carries
            // vibrato of 0.25 at 11 Hz. It ends at 0.42 s, inside the sound's counted length of
            // 0.52 s.
            NT("whee", 0, 0.42, 1, 6, 12, 0.5, 0.9, 0.42, 0.020, 0.08, 0, 0.25, 11, 0, 24, 0, 1.0, NT_OWN_BLIP2COO);
            EndSound();

            // The counted length of 0.48 s runs past note b, which starts at 0.14 s and lasts 0.24
            // s, ending at 0.38 s.
            BeginSound("yay", "yay", "two quick rising notes, the second rolled", 0.48);
            // The eleventh argument, 2, is the scoop. Vibrato, trill and the rest stay at NT's
            // defaults.
            NT("a", 0, 0.10, 3, 4.5, 4, 0.7, 0.8, 0.42, 0.008, 0.05, 2);
            // vibHz 7 and vib 0 are written out only to reach the trill slots: a trill of 0.35 at
            // 13 Hz.
            NT("b", 0.14, 0.24, 7, 9.5, 8.5, 0.9, 0.85, 0.46, 0.008, 0.08, 0, 0, 7, 0.35, 13);
            EndSound();

            // -- WONDER / A-HA / PURR / COO --------------------------------
            BeginSound("ooh", "ooh", "a soft rising 'oo-ooh' (wonder)", 0.65);
            // The final argument 1 is NT_COO written as a number. Both notes of ooh play the coo
            // tone.
            NT("a", 0, 0.16, 1, 2.5, 3, 0.15, 0.25, 0.36, 0.030, 0.05, 0, 0, 7, 0, 24, 0, 1.0, 1);
            // Note b starts at 0.19 s, just after note a ends at 0.16 s, and adds vibrato of 0.15
            // at 8 Hz.
            NT("b", 0.19, 0.34, 4, 6.5, 4.5, 0.25, 0.15, 0.40, 0.030, 0.10, 0, 0.15, 8, 0, 24, 0, 1.0, 1);
            EndSound();

            // Both aha notes use the default tone, NT_OWN, because neither passes a tone argument.
            BeginSound("aha", "aha", "'a-ha!' (a lesson learned)", 0.36);
            NT("a", 0, 0.08, 2, 3, 2.5, 0.55, 0.6, 0.38, 0.008, 0.05);
            // Here the eleventh argument, 2.5, is a scoop on the second note only.
            NT("b", 0.12, 0.17, 6, 9, 8, 0.8, 0.9, 0.44, 0.008, 0.05, 2.5);
            EndSound();

            // Purr combines fourteen extras with one fixed note. Its counted length of 2.75 s is
            // the longest default passed to BeginSound here.
            BeginSound("purr", "purr", "the cosy 'rrrr' in two swells, a soft hum under it (petted)", 2.75);
            // The swell count is an Int slider with range 1..8.
            XI("swells", "swells", 1, 8, 2, "how many breaths of purring");
            X("every", "swell every (s)", 0.1, 5, 1.35, "from one swell to the next");
            X("dur", "swell length (s)", 0.05, 5, 1.15, "how long a swell purrs");
            // This extra is a multiplier on the buddy's pitch, range 0.05..2, not a semitone
            // offset like p0..p2.
            X("f0", "purr pitch (x voice)", 0.05, 2, 0.28, "the purr's buzz, x the buddy's pitch");
            X("p0", "pitch start (st)", -24, 24, 0, "the swell's pitch at its start");
            X("p1", "pitch middle (st)", -24, 24, 0.6, "halfway");
            X("p2", "pitch end (st)", -24, 24, 0, "at the end");
            // The colour extras of purr and snore range only 0..1, narrower than a note's 0..2
            // colour sliders.
            X("b0", "colour start", 0, 1, 0.30, "the purr's colour at the start (raw, not the buddy's)");
            X("b1", "colour end", 0, 1, 0.45, "at the end");
            X("gain", "purr loudness", 0, 3, 0.30, "the purr's loudness");
            // The motor range is 5..60 Hz with default 23. motorJ below adds up to 10 Hz of
            // variety on top.
            X("motor", "motor (Hz)", 5, 60, 23, "the purr's motor: how fast it rolls");
            X("motorJ", "motor variety (Hz)", 0, 10, 1.5, "how much the motor varies per swell");
            X("atk", "swell in (s)", 0.005, 3, 0.25, "how softly a swell rises");
            X("rel", "swell out (s)", 0.005, 3, 0.25, "how softly it fades");
            // The hum note under the purr is quiet (gain 0.07) and plays NT_COO, starting 0.15 s
            // in and lasting 0.85 s, with slow 0.25 s attack and release.
            NT("mm", 0.15, 0.85, -5, -4.5, -5.5, 0.05, 0.05, 0.07, 0.25, 0.25, 0, 0, 7, 0, 24, 0, 1.0, NT_COO);
            EndSound();

            // Both coo notes pass 1 (NT_COO) as their tone, and note a also scoops by 1.5.
            BeginSound("coo", "coo", "a soft two-note coo (a nuzzle)", 0.62);
            NT("a", 0, 0.20, 2, 4.5, 4, 0.1, 0.1, 0.34, 0.04, 0.05, 1.5, 0, 7, 0, 24, 0, 1.0, 1);
            NT("b", 0.24, 0.26, 5, 5.5, 3, 0.1, 0.05, 0.30, 0.03, 0.12, 0, 0, 7, 0, 24, 0, 1.0, 1);
            EndSound();

            // Mumble has one extra and no notes, so its Notes array is empty. Its other shaping
            // lives in the MB_ sliders of the BABBLE tab.
            BeginSound("mumble", "mumble", "muffled legato 'mm-mrr-mm' (content, thinking) -- the BABBLE tab's mumble sliders shape it", 0);
            X("rise", "ends rising (st)", -12, 12, 0.0, "the last mumbled syllable's end step");
            EndSound();

            // The hmm notes keep the default tone. Note b rises from p0 1 to p2 5 semitones.
            BeginSound("hmm", "hmm", "a thinking 'mm-mm?'", 0.52);
            NT("a", 0, 0.16, 0, 0.5, 0, 0.05, 0.08, 0.34, 0.020, 0.05);
            NT("b", 0.22, 0.22, 1, 2.5, 5, 0.08, 0.20, 0.36, 0.020, 0.08);
            EndSound();

            // Hum's extras start with t0..t4, so X[0] to X[4] are the five tune notes and X[5] is
            // the count.
            BeginSound("hum", "hum", "a little tune of soft coos", 0);
            X("t0", "note 1 (st)", -24, 24, 0, "the tune's first note");
            X("t1", "note 2 (st)", -24, 24, 2, "its second");
            X("t2", "note 3 (st)", -24, 24, 4, "its third");
            X("t3", "note 4 (st)", -24, 24, 7, "its fourth");
            X("t4", "note 5 (st)", -24, 24, 4, "its last");
            // The range stops at 5 to match the five tune sliders t0..t4.
            XI("count", "notes", 1, 5, 5, "how many of the five it sings");
            // The shift range is -24..24 semitones with default -2.
            X("shift", "tune shift (st)", -24, 24, -2, "the whole tune up or down");
            // This extra takes the place of a note's jp slider, since hum builds its tune from
            // extras rather than NT notes.
            X("jpK", "follows variety (x)", 0, 2, 0.5, "how much the play's variety moves it");
            X("dur", "note length (s)", 0.02, 2, 0.17, "each note's length");
            // lastDur allows up to 3 s against 2 s for the other notes.
            X("lastDur", "last note length (s)", 0.02, 3, 0.30, "the last note's length");
            X("b", "colour", 0, 2, 0.08, "the tune's colour");
            X("gain", "loudness", 0, 2, 0.28, "its loudness");
            X("atk", "attack (s)", 0.0005, 1, 0.04, "each note's attack");
            X("rel", "release (s)", 0.002, 1, 0.06, "each note's release");
            X("gap", "note spacing (s)", 0.02, 2, 0.20, "from one note to the next");
            X("tail", "tail (s)", 0, 2, 0.20, "silence counted after");
            // The tone defaults to 1, the coo position in NOTE_TONES. As a Float slider with max
            // 6, it cannot reach the mixed entries.
            X("tone", "tone (0 own .. 6 click)", 0, 6, 1, "the tune's tone (1 = coo, as prototype 2)");
            EndSound();

            // -- SURPRISE / PAIN / HMPH / YAWN / SIGH / SNEEZE -------------
            BeginSound("eep", "eep", "a sharp high 'eep!' (lifted, scared)", 0.36);
            // The very short attack (0.004 s) and a scoop of 3 are the only departures from NT's
            // defaults after the first ten values.
            NT("a", 0, 0.10, 10, 13, 12, 0.95, 0.9, 0.46, 0.004, 0.05, 3);
            // Note b adds vibrato of 0.5 at 13 Hz. Its scoop is written as 0 to reach those slots.
            NT("b", 0.15, 0.14, 9, 8, 6, 0.7, 0.5, 0.26, 0.008, 0.05, 0, 0.5, 13);
            EndSound();

            // Both hmph notes sit at or below the buddy's own pitch, with p values from 0 down to
            // -5.
            BeginSound("hmph", "hmph", "a short low 'hmph' (a pet refused)", 0.32);
            NT("a", 0, 0.10, -1, 0, -2, 0.10, 0.05, 0.40, 0.010, 0.05);
            NT("b", 0.14, 0.12, -3, -3.5, -5, 0.05, 0.03, 0.28, 0.008, 0.05);
            EndSound();

            // Both yawn notes pass 1 (NT_COO) as their tone.
            BeginSound("yawn", "yawn", "a soft rising-falling coo, then a little 'mm'", 0.78);
            NT("a", 0, 0.42, 2, 4, -3, 0.15, 0.35, 0.34, 0.06, 0.05, 2, 0, 7, 0, 24, 0, 1.0, 1);
            NT("b", 0.50, 0.14, -2, -1.5, -3, 0.05, 0.05, 0.22, 0.03, 0.10, 0, 0, 7, 0, 24, 0, 1.0, 1);
            EndSound();

            // Sigh's notes use only the ten leading arguments. Everything after rel stays at NT's
            // defaults.
            BeginSound("sigh", "sigh", "a soft two-note droop", 0.55);
            NT("a", 0, 0.16, 2, 2.5, 1, 0.12, 0.08, 0.30, 0.03, 0.05);
            NT("b", 0.20, 0.24, 0, -1, -3, 0.08, 0.03, 0.26, 0.03, 0.12);
            EndSound();

            // Sneeze's three notes start at 0, 0.17 and 0.42 s. The last ends at 0.55 s, inside
            // the counted length of 0.62 s.
            BeginSound("sneeze", "sneeze", "'ah-ah-tchoo!'", 0.62);
            NT("a", 0, 0.08, 3, 4, 4, 0.6, 0.6, 0.30, 0.008, 0.05);
            NT("b", 0.17, 0.09, 6, 7, 7, 0.7, 0.7, 0.34, 0.008, 0.05);
            // The sixteenth argument, 0.9, is the click, so only the final "tchoo" note gets an
            // onset tick.
            NT("c", 0.42, 0.13, 12, 10, 4, 1.0, 0.6, 0.46, 0.003, 0.05, 0, 0, 7, 0, 24, 0.9);
            EndSound();

            // Hiccup has the shortest non-zero counted length here, 0.12 s.
            BeginSound("hiccup", "hiccup", "a tiny 'hic!'", 0.12);
            // This note sets click 0.5 and the fixed tone NT_SQUEAK (4).
            NT("hic", 0, 0.05, 9, 12, 11, 0.8, 0.8, 0.38, 0.003, 0.03, 0, 0, 7, 0, 24, 0.5, 1.0, NT_SQUEAK);
            EndSound();

            // -- OW / CRY-OUT / WHIMPER / crying -----------------------------
            BeginSound("ow", "ow", "a quick high note falling: 'ow'", 0.36);
            // Note a of ow uses the default tone and no extras beyond rel.
            NT("a", 0, 0.07, 9, 11, 10, 0.9, 0.9, 0.44, 0.004, 0.05);
            // Note b falls from p0 8 to p2 1 and carries vibrato of 0.35 at 12 Hz.
            NT("b", 0.09, 0.18, 8, 5, 1, 0.6, 0.3, 0.40, 0.008, 0.08, 0, 0.35, 12);
            EndSound();

            // The label "cry-out" differs from the name "cryout". Slider names and Sound lookups
            // use the name, and the group uses the label.
            BeginSound("cryout", "cry-out", "a sharp yip, then a falling cry (a critical hit)", 0.45);
            // The eleventh argument, 3, is a scoop on the opening yip.
            NT("a", 0, 0.06, 11, 14, 13, 1.0, 1.0, 0.48, 0.003, 0.05, 3);
            NT("b", 0.08, 0.26, 12, 7, 0, 0.8, 0.3, 0.44, 0.008, 0.10, 0, 0.4, 12);
            EndSound();

            // Whimper's count is an Int slider with range 1..8.
            BeginSound("whimper", "whimper", "three tiny soft notes stepping down", 0);
            XI("count", "notes", 1, 8, 3, "how many");
            X("pitch", "first (st)", -24, 36, 7, "the first note's pitch");
            X("step", "step down (st)", -12, 12, 1.5, "each one lower");
            X("dur", "length (s)", 0.01, 1, 0.13, "each note's length");
            X("p1", "middle (st)", -12, 12, 0.5, "a note's middle step");
            X("p2", "end (st)", -12, 12, -1.5, "its end step");
            X("b0", "colour start", 0, 2, 0.2, "its colour at the start");
            X("b1", "colour end", 0, 2, 0.1, "at the end");
            X("gain", "first loudness", 0, 2, 0.22, "the first note's loudness");
            // As with giggle, gainStep accepts either sign.
            X("gainStep", "fade per note", -0.3, 0.3, 0.03, "each softer by this");
            X("vib", "vibrato (st)", 0, 4, 0.3, "its warble");
            X("vibHz", "vibrato speed (Hz)", 0.5, 30, 11, "the warble's rate");
            X("atk", "attack (s)", 0.0005, 1, 0.02, "its attack");
            X("rel", "release (s)", 0.002, 1, 0.07, "its release");
            X("gap", "spacing (s)", 0.01, 2, 0.26, "from one to the next");
            // The default 1 is the coo position. This Float slider's range stops at 6.
            X("tone", "tone (0 own .. 6 click)", 0, 6, 1, "the tone (1 = coo, as prototype 2)");
            EndSound();

            // Cry mixes eighteen extras with two sniffle notes. Sounds may carry both, and
            // EndSound copies each list into its own array.
            BeginSound("cry", "cry", "a little sad tune, then two sniffles (a lost match)", 0);
            X("t0", "note 1 (st)", -24, 24, 6, "the sad tune's first note");
            X("t1", "note 2 (st)", -24, 24, 4.5, "its second");
            X("t2", "note 3 (st)", -24, 24, 5, "its third");
            X("t3", "note 4 (st)", -24, 24, 2, "its last");
            X("p0", "note start (st)", -12, 12, 0.5, "each note starts this far above");
            X("p2", "note end (st)", -12, 12, -1.5, "and ends this far below");
            X("dur", "note length (s)", 0.02, 2, 0.17, "each note's length");
            X("lastDur", "last length (s)", 0.02, 3, 0.30, "the last note's length");
            X("b0", "colour start", 0, 2, 0.3, "a note's colour at the start");
            X("b1", "colour end", 0, 2, 0.15, "at the end");
            X("gain", "loudness", 0, 2, 0.34, "the tune's loudness");
            X("vib", "vibrato (st)", 0, 4, 0.25, "its warble");
            X("vibHz", "vibrato speed (Hz)", 0.5, 30, 10, "the warble's rate");
            X("atk", "attack (s)", 0.0005, 1, 0.025, "each note's attack");
            X("rel", "release (s)", 0.002, 1, 0.08, "each note's release");
            X("gap", "spacing (s)", 0.02, 2, 0.24, "from one note to the next");
            // gap2 is a separate extra from gap, so the pause after note 2 can be set on its own.
            X("gap2", "after note 2 (s)", 0.02, 2, 0.34, "the longer pause after the second note (a sob)");
            X("tail", "tail (s)", 0, 2, 0.32, "silence counted after the sniffles");
            X("tone", "tone (0 own .. 6 click)", 0, 6, 1, "the tune's tone (1 = coo)");
            // The sniffle notes keep NT's defaults after rel: tone NT_OWN, jp 1.0, no click.
            NT("sniff1", 0.12, 0.04, 8, 9, 8, 0.5, 0.5, 0.16, 0.008, 0.05);
            NT("sniff2", 0.20, 0.04, 9, 10, 9, 0.5, 0.5, 0.14, 0.008, 0.05);
            EndSound();

            // -- battle cries / effort: rolled forceful notes ------------
            BeginSound("haa", "battle cry HAA", "a punchy rolled 'bwah!'", 0.32);
            // The sixteenth argument, 0.4, is a click, alongside a scoop of 2 and a trill of 0.2
            // at 16 Hz.
            NT("haa", 0, 0.20, 1, 6, 5, 0.7, 1.0, 0.52, 0.004, 0.08, 2, 0, 7, 0.2, 16, 0.4);
            EndSound();
            BeginSound("hoo", "battle cry HOO", "a round 'boo!'", 0.32);
            // This tone is NT_BLOOP_SQK2COO (8), the second mixed choice.
            NT("hoo", 0, 0.20, 2, 6, 4, 0.3, 0.5, 0.50, 0.006, 0.08, 2, 0, 7, 0, 24, 0, 1.0, NT_BLOOP_SQK2COO);
            EndSound();
            BeginSound("hnng", "effort HNNG", "a strained rolled note rising", 0.36);
            // The note carries a trill of 0.45 at 19 Hz and no scoop.
            NT("hnng", 0, 0.28, -1, 1, 3, 0.15, 0.4, 0.42, 0.03, 0.06, 0, 0, 7, 0.45, 19);
            EndSound();
            BeginSound("grr", "grr", "a soft rolled growl (cross)", 0.70);
            // This is the deepest trill among the fixed notes here, 0.7 at 21 Hz.
            NT("grr", 0, 0.55, -5, -4, -5.5, 0.1, 0.15, 0.36, 0.05, 0.10, 0, 0, 7, 0.7, 21);
            EndSound();

            // -- UH-OH (low HP), PHEW (status off), YES (lands a crit), CHEER --
            BeginSound("uhoh", "uh-oh", "two notes, the second lower (low HP)", 0.52);
            // Uh-oh's first note uses only the ten leading arguments.
            NT("a", 0, 0.12, 3, 4, 3.5, 0.30, 0.30, 0.38, 0.008, 0.05);
            // Note b starts at 0.18 s and sits below the buddy's own pitch, from p0 -1 to p2 -2.5.
            NT("b", 0.18, 0.24, -1, -1.5, -2.5, 0.20, 0.10, 0.38, 0.008, 0.10);
            EndSound();

            // Both phew notes keep the default tone and take no arguments past rel.
            BeginSound("phew", "phew", "two soft falling notes (a status off)", 0.50);
            NT("a", 0, 0.10, 6, 7, 6, 0.7, 0.6, 0.34, 0.008, 0.05);
            NT("b", 0.14, 0.22, 2, 1, -2, 0.30, 0.10, 0.30, 0.008, 0.12);
            EndSound();

            // The counted length of 0.32 s runs past note b, which starts at 0.10 s and lasts 0.16
            // s.
            BeginSound("yes", "yes!", "a quick rising pair (a crit landed)", 0.32);
            // The sixteenth argument, 0.5, gives this first note a click.
            NT("a", 0, 0.07, 3, 4, 4, 0.8, 0.8, 0.44, 0.008, 0.05, 0, 0, 7, 0, 24, 0.5);
            // Note b scoops by 2 and trills at 0.2, 14 Hz.
            NT("b", 0.10, 0.16, 9, 11, 10, 1.0, 0.9, 0.48, 0.008, 0.05, 2, 0, 7, 0.2, 14);
            EndSound();

            // Cheer has extras only. Its Notes array is empty and its X has seventeen entries.
            BeginSound("cheer", "cheer", "rising chirps, the last rolled: 'wee-wee-wee!'", 0);
            XI("count", "chirps", 1, 10, 4, "how many");
            X("pitch", "first (st)", -24, 36, 4, "the first chirp's pitch");
            X("step", "step up (st)", -12, 12, 2.5, "each chirp higher by this");
            X("dur", "chirp length (s)", 0.01, 1, 0.08, "a chirp's length");
            X("lastDur", "last length (s)", 0.01, 2, 0.22, "the last chirp's length");
            X("p0", "chirp start (st)", -12, 12, -1, "a chirp starts this far from its pitch");
            X("p1", "chirp middle (st)", -12, 12, 1, "its middle");
            X("p2", "chirp end (st)", -12, 12, 0.5, "its end");
            X("b0", "colour start", 0, 2, 0.9, "its colour at the start");
            X("b1", "colour end", 0, 2, 0.9, "at the end");
            X("gain", "first loudness", 0, 2, 0.40, "the first chirp's loudness");
            // The same gainStep key as giggle and whimper, but here a positive value is labelled
            // louder. Registration does not fix the sign's meaning.
            X("gainStep", "louder per chirp", -0.3, 0.3, 0.02, "each louder by this");
            X("scoop", "scoop (st)", -12, 12, 2, "each chirp's glide in");
            // These trill extras are labelled for the last chirp only. Unlike NT notes, they have
            // no per-chirp counterparts.
            X("trill", "last chirp's trill", 0, 1, 0.35, "the last chirp's roll");
            X("trillHz", "trill speed (Hz)", 1, 80, 14, "its rate");
            X("gap", "spacing (s)", 0.01, 1, 0.12, "from one chirp to the next");
            X("tail", "tail (s)", 0, 2, 0.25, "silence counted after");
            EndSound();

            // -- KO (the fall), WIN (the trill + arpeggio), SNORE (asleep) --
            BeginSound("ko", "knocked out", "a long falling whistle, then a soft plop", 0.85);
            // Note fall uses NT_COO and drops from p0 9 to p2 -10 over 0.55 s.
            NT("fall", 0, 0.55, 9, 0, -10, 0.5, 0.1, 0.42, 0.010, 0.06, 0, 0, 7, 0, 24, 0, 1.0, NT_COO);
            // A jp of 0 keeps this note fixed while the rest of the play shifts with its pitch
            // variety. The snore whistle does the same.
            NT("plop", 0.66, 0.06, -12, -13, -14, 0.4, 0.2, 0.36, 0.003, 0.08, 0, 0, 7, 0, 24, 0, 0.0, NT_BLOOP);
            // Ko ends with two notes and no extras.
            EndSound();

            // Win's arpeggio offsets a0..a3 become X[0] to X[3], ahead of its other extras.
            BeginSound("win", "the win", "a happy trill, then four notes rising", 0);
            X("a0", "arpeggio 1 (st)", -24, 36, 0, "the rising notes' first");
            X("a1", "arpeggio 2 (st)", -24, 36, 4, "second");
            X("a2", "arpeggio 3 (st)", -24, 36, 7, "third");
            X("a3", "arpeggio 4 (st)", -24, 36, 12, "fourth");
            // The arpeggio start range is 0..3 s with default 0.36. The trill note below lasts 0.3
            // s from time 0.
            X("start", "arpeggio starts (s)", 0, 3, 0.36, "after the trill");
            X("dur", "note length (s)", 0.01, 1, 0.07, "each rising note's length");
            X("lastDur", "last length (s)", 0.01, 2, 0.24, "the last note's length");
            X("p1", "note middle (st)", -12, 12, 0.5, "a note's middle step");
            X("b0", "colour start", 0, 2, 0.8, "a note's colour at the start");
            X("b1", "colour end", 0, 2, 0.9, "at the end");
            X("gain", "loudness", 0, 2, 0.42, "the notes' loudness");
            X("scoop", "scoop (st)", -12, 12, 1, "each note's glide in");
            X("gap", "spacing (s)", 0.01, 1, 0.09, "from one note to the next");
            X("tail", "tail (s)", 0, 2, 0.25, "silence counted after");
            // The fixed trill note uses a trill of 0.6 at 15 Hz and the default tone.
            NT("trill", 0, 0.3, 7, 8, 7.5, 0.9, 0.9, 0.40, 0.008, 0.05, 0, 0, 7, 0.6, 15);
            EndSound();

            // Snore's counted length is 2.3 s. Its whistle note, starting at 1.5 s and lasting
            // 0.35 s, ends at 1.85 s.
            BeginSound("snore", "snore", "asleep: a slow soft purr, then a tiny whistle", 2.3);
            X("f0", "purr pitch (x voice)", 0.05, 2, 0.22, "the snore's buzz, x the buddy's pitch");
            X("dur", "snore length (s)", 0.05, 5, 1.0, "how long it purrs");
            X("p0", "pitch start (st)", -24, 24, 0, "its pitch at the start");
            X("p1", "pitch middle (st)", -24, 24, 0.4, "halfway");
            X("p2", "pitch end (st)", -24, 24, -0.5, "at the end");
            // As with purr, snore's colour extras have range 0..1.
            X("b0", "colour start", 0, 1, 0.1, "its colour at the start (raw)");
            X("b1", "colour end", 0, 1, 0.15, "at the end");
            X("gain", "loudness", 0, 3, 0.16, "its loudness");
            X("motor", "motor (Hz)", 5, 60, 17, "the snore's roll");
            X("atk", "in (s)", 0.005, 3, 0.45, "how softly it rises");
            X("rel", "out (s)", 0.005, 3, 0.45, "how softly it fades");
            // Along with ko's plop, this whistle passes jp 0. Its last argument is NT_COO.
            NT("whistle", 1.5, 0.35, 8, 5, 2, 0.05, 0.02, 0.05, 0.15, 0.20, 0, 0, 7, 0, 24, 0, 0.0, NT_COO);
            EndSound();

            // the babble words (the engine builds these from BABBLE)
            BeginSound("babble", "babble (chatting)", "talk-back: words in the buddy's accent, a sing-song arch, the end falling", 0, 0);
            // Ending a sound straight after BeginSound leaves both its Notes and X arrays empty.
            // Each of these five sounds registers only its four base sliders.
            EndSound();
            // These babble sounds pass 0 for both length and jitter, so their default pitch
            // variety is 0 rather than BeginSound's 1.2.
            BeginSound("ask", "babble (asking)", "talk-back that rises at the end, like a question", 0, 0);
            EndSound();
            // As with babble and ask, no extras or notes are added. Sound("excited") still returns
            // a SoundT with its four base ids.
            BeginSound("excited", "babble (excited)", "faster, higher talk-back", 0, 0);
            EndSound();
            // Muse is registered as its own sound, separate from the BB_ sliders that mention
            // musing.
            BeginSound("muse", "babble (musing)", "slower, lower talk-back", 0, 0);
            EndSound();
            // Word is the last sound registered, so its Index is 37 and its base sliders are the
            // last sound sliders before BuildMoments adds more.
            BeginSound("word", "a word", "the word in the bubble, said in creature-speak", 0, 0);
            EndSound();
        }

        /// <summary>
        /// The static field initializers (All, _byName, Sounds, the arrays) run before this body,
        /// so Add can use them here. The order of the calls below is the order of the ids: Def(id)
        /// is All[id], so inserting or moving a registration shifts every later id.
        /// </summary>
        static VoiceSchema()
        {
            // The first Tab call sets both tab and group before any registration. Every call below
            // inherits them until the next Tab or Group.
            Tab("TONE", "the voice");
            // As the first registration, this slider gets id 0. B stores true as the number 1.
            ON = B("on", "voices on", true, "the whole voice: off = every buddy silent, in the lab and (once baked) in the game");
            Group("every tone");
            // This slider gets id 1. The range 0..2 with default 1 means a value of 1 leaves the
            // level unscaled, as its help text says.
            TONE_LEVEL = F("tone.level", "tone layer level", 0, 2, 1, "the tone layer's loudness (x)");
            // Float literals like 0.48f are widened to double, so the stored default is the
            // float's nearest value (0.4799999892…) rather than exactly 0.48. Values written
            // without f, like 0.75, are exact to double precision.
            TOP = F("tone.top", "soft top", 0.02, 1, 0.48f, "the gentle top filter on every note: lower = softer, darker (0.48 = prototype 2, ~5 kHz)");
            // Whole-number literals such as 1300 convert to double exactly, so only the f-suffixed
            // defaults carry float rounding.
            KNEE = F("tone.knee", "pitch ceiling (Hz)", 400, 3000, 1300, "above this pitch a contour is squeezed: a squeal stays a squeal");
            // 0.3f widens to about 0.30000001192. Code comparing this stored default with the
            // double 0.3 sees two different values.
            KNEE_K = F("tone.kneeK", "squeeze above it", 0, 1, 0.3f, "how much of the pitch past the ceiling still sounds (0 = a hard ceiling, 1 = none)");
            // The floor range (20..400 Hz) and the ceiling range (400..3000 Hz) meet only at 400.
            PITCH_MIN = F("tone.pitchMin", "pitch floor (Hz)", 20, 400, 40, "the lowest pitch a note may reach");
            // The same widening applies here: 0.002f is stored as about 0.00200000009.
            ATK_FLOOR = F("tone.atkFloor", "shortest attack (s)", 0.0005, 0.05, 0.002f, "no note starts faster than this (a click guard)");
            // The range 0.002..0.2 s keeps this floor above zero whatever the slider is set to.
            REL_FLOOR = F("tone.relFloor", "shortest release (s)", 0.002, 0.2, 0.01f, "no note ends faster than this");
            SCOOP_TAU = F("tone.scoopTau", "scoop glide time (s)", 0.005, 0.2, 0.035f, "how long a note's onset scoop takes to reach its pitch (a 'w' / 'l' glide)");
            VIB_RAMP = F("tone.vibRamp", "vibrato fade-in (s)", 0.005, 0.5, 0.08f, "how long a vibrato takes to reach its depth");
            // As the help states, colour = sound colour × (floor + brightness × this). With the
            // defaults and a buddy brightness of 0.52, a 0.9 note gets 0.9 × (0.6 + 0.52 × 0.8) ≈
            // 0.914.
            BR_BASE = F("tone.brBase", "colour floor", 0, 2, 0.6f, "a note's colour = its sound's colour x (floor + buddy brightness x 'colour by buddy')");
            // BR_BY is id 11, registered right after BR_BASE's id 10.
            BR_BY = F("tone.brBy", "colour by buddy", 0, 2, 0.8f, "how much a buddy's own brightness colours its notes");
            // TRILL_K is registered after the two colour sliders, so it takes id 12 and closes the
            // first TONE group.
            TRILL_K = F("tone.trillK", "trill depth (x)", 0, 1.5, 1, "scales every trill (the rolled 'rrr' on a note)");
            // Group changes the group but not the tab, so the onset-tick sliders are still in
            // TONE.
            Group("onset tick (consonants)");
            // The default 2900 lies inside 500..8000. Hz values go through F and are Float sliders
            // even when written as whole numbers.
            CLICK_HZ = F("tone.clickHz", "tick pitch (Hz)", 500, 8000, 2900, "the little tick at a note's start (a 'k' / 't')");
            CLICK_LVL = F("tone.clickLvl", "tick level", 0, 1.5, 0.35f, "how loud the onset tick is (x the sound's click)");
            CLICK_LEN = F("tone.clickLen", "tick length (s)", 0.002, 0.05, 0.012f, "how long the tick lasts");
            CLICK_TAU = F("tone.clickTau", "tick decay (s)", 0.0005, 0.02, 0.003f, "how fast the tick dies away");
            Group("COO (round whistle)");
            // Each harmonic comes as a base amount followed by a "by colour" amount, and the base
            // is always registered first in this group.
            COO_H2 = F("coo.h2", "2nd harmonic", 0, 1, 0.06f, "the coo's octave overtone at the darkest colour");
            COO_H2B = F("coo.h2b", "2nd by colour", 0, 1.5, 0.3f, "how much more octave a bright note adds");
            COO_H3 = F("coo.h3", "3rd harmonic", 0, 1, 0.015f, "the coo's third overtone at the darkest colour");
            COO_H3B = F("coo.h3b", "3rd by colour", 0, 1, 0.12f, "how much more third a bright note adds (x colour squared)");
            COO_GAIN = F("coo.gain", "coo level", 0, 2, 0.8f, "the coo tone's loudness");
            Group("BLIP (toy trumpet)");
            // The pulse width range 0.05..0.95 stops short of both 0 and 1.
            BLIP_DUTY = F("blip.duty", "pulse width", 0.05, 0.95, 0.32f, "the pulse's shape: 0.5 = hollow, low = nasal");
            BLIP_CUT = F("blip.cut", "filter (x pitch)", 0.2, 10, 1.4f, "the 'wa' filter at its darkest, in multiples of the note's pitch");
            BLIP_CUTB = F("blip.cutB", "filter by colour", 0, 20, 5, "how far a bright note opens the filter");
            // The default is the int 5000, stored as a double like every F default.
            BLIP_CUTMAX = F("blip.cutMax", "filter max (Hz)", 300, 9000, 5000, "the filter never opens past this");
            BLIP_DAMP = F("blip.damp", "filter damping", 0.05, 2, 0.55f, "low = a ringing 'wow', high = smooth");
            BLIP_GAIN = F("blip.gain", "blip level", 0, 2, 0.55f, "the blip tone's loudness");
            Group("BLOOP (bubbly)");
            BLOOP_IDX = F("bloop.idx", "bubble depth", 0, 4, 0.35f, "the bloop's self-modulation at the darkest colour");
            BLOOP_IDXB = F("bloop.idxB", "depth by colour", 0, 6, 1.9f, "how much deeper a bright note bubbles");
            BLOOP_SET = F("bloop.set", "settled share", 0, 2, 0.7f, "the depth after the onset (x)");
            BLOOP_SETK = F("bloop.setK", "onset burst", 0, 2, 0.6f, "the extra depth right at the onset (x), decaying");
            BLOOP_TAU = F("bloop.tau", "burst decay (s)", 0.002, 0.5, 0.045f, "how fast the onset burst settles");
            // 0.75 has no f suffix, but it is exact in both float and double, so its stored
            // default is exactly 0.75.
            BLOOP_GAIN = F("bloop.gain", "bloop level", 0, 2, 0.75, "the bloop tone's loudness");
            Group("SQUEAK (rubber toy)");
            // 0.25 is likewise exact in float and double, so the missing suffix changes nothing.
            SQK_IDX = F("squeak.idx", "squeak edge", 0, 3, 0.25, "the squeak's octave modulation at the darkest colour");
            SQK_IDXB = F("squeak.idxB", "edge by colour", 0, 4, 0.8f, "how much edgier a bright note squeaks");
            SQK_GAIN = F("squeak.gain", "squeak level", 0, 2, 0.7f, "the squeak tone's loudness");
            Group("PURR tone (the gated 'rrrr')");
            PURR_DUTY = F("purr.duty", "pulse width", 0.02, 0.9, 0.18f, "the purr tone's pulse: narrow = buzzier");
            // The base cutoff (100..6000 Hz) and the "by colour" amount (0..6000 Hz) are separate
            // sliders with overlapping ranges.
            PURR_CUT = F("purr.cut", "warmth filter (Hz)", 100, 6000, 700, "the purr tone's low-pass at its darkest");
            PURR_CUTB = F("purr.cutB", "filter by colour", 0, 6000, 900, "how far a bright purr opens");
            // The sharpness range is 0.3..8 with default 3.
            PURR_POW = F("purr.pow", "motor sharpness", 0.3, 8, 3, "how sharply the motor gates the buzz (3 = prototype 2)");
            PURR_GAIN = F("purr.gain", "purr tone level", 0, 3, 0.9f, "the purr tone's loudness");
            Group("CLICK tone (a tick on its own)");
            // CLKT_HZ (default 3200) and CLICK_HZ (default 2900) are different sliders. Changing
            // one leaves the other alone.
            CLKT_HZ = F("clk.hz", "tick pitch (Hz)", 300, 9000, 3200, "a CLICK note's pitch");
            CLKT_TAU = F("clk.tau", "tick decay (s)", 0.0005, 0.05, 0.004f, "how fast a CLICK note dies");
            CLKT_GAIN = F("clk.gain", "tick level", 0, 2, 0.6f, "a CLICK note's loudness");

            // LAYERS begins here. Tab also resets the group, so "depth: the octave below" covers
            // only the four bass sliders.
            Tab("LAYERS", "depth: the octave below");
            // BASS starts at 0, as do BASS_PURR, DETUNE, WANDER, MIN_ATK, VIB_MAX, MUR_LEVEL,
            // BED_LEVEL and NOISE_LEVEL below. Each of their ranges includes 0.
            BASS = F("bass.level", "bass layer", 0, 1.5, 0, "a soft sine an octave below every note (depth). 0 = prototype 2");
            BASS_PURR = F("bass.purr", "purr rumble", 0, 2, 0, "the purr tone's own rumble at its pitch, gated with its motor");
            // This is a multiplier (0.2..5, default 1.6f) rather than seconds, while BASS_REL
            // below is in seconds.
            BASS_ATK = F("bass.atk", "bass attack (x)", 0.2, 5, 1.6f, "the bass layer's attack, x the note's");
            BASS_REL = F("bass.rel", "bass tail (s)", 0, 0.5, 0.05f, "how much longer the bass rings after the note");
            Group("softness: never a keyboard");
            DETUNE = F("soft.detune", "detuned pair (cents)", 0, 40, 0, "every note becomes two slightly detuned oscillators (a gentle chorus). 0 = one");
            WANDER = F("soft.wander", "pitch wander (cents)", 0, 40, 0, "a slow organic drift of every note's pitch. 0 = steady");
            MIN_ATK = F("soft.minAtk", "softest attack (s)", 0, 0.1, 0, "no attack is faster than this (0 = the sound's own)");
            // The range starts at 0, so the "no cap" setting named in the help is reachable.
            VIB_MAX = F("soft.vibMax", "vibrato speed cap (Hz)", 0, 20, 0, "no vibrato is faster than this (0 = no cap)");
            Group("MURMUR voice (a solid closed-mouth voice under each note)");
            // The murmur group begins at id 53 and runs to MUR_NORM at 66.
            MUR_LEVEL = F("mur.level", "murmur level", 0, 2, 0, "a voiced murmur at every note's pitch (the 'solid voice'). 0 = off");
            MUR_TILT = F("mur.tilt", "buzz brightness", 0.5, 12, 3, "the murmur's buzz: low = soft, high = buzzy (x pitch)");
            MUR_TILTB = F("mur.tiltB", "brightness by colour", 0, 12, 4.5, "a bright note's murmur is buzzier by this much");
            // 0.012 has no f, so this default is the double nearest 0.012 and is not rounded
            // through float.
            MUR_JIT = F("mur.jitter", "jitter", 0, 0.1, 0.012, "a living voice's tiny pitch wobble per cycle");
            MUR_SHIM = F("mur.shimmer", "shimmer", 0, 0.6, 0.08, "its tiny loudness wobble per cycle");
            MUR_ROLL = F("mur.roll", "trill roll", 0, 1, 0, "the cat-trill 'rrr' on the murmur (on top of a note's own trill)");
            MUR_ROLLHZ = F("mur.rollHz", "roll speed (Hz)", 5, 60, 25, "the trill's rate");
            // The closed and open resonances are independent sliders. Nothing in registration ties
            // one to the other.
            MUR_CLOSED = F("mur.closed", "closed hum (Hz)", 150, 1200, 300, "the closed-mouth resonance (it rides at least on the pitch)");
            MUR_CLOSEDBW = F("mur.closedBw", "closed width (Hz)", 40, 600, 130, "the closed resonance's width");
            MUR_CLOSED2 = F("mur.closed2", "closed partner (Hz)", 400, 4000, 900, "the closed hum's upper partner");
            MUR_OPEN = F("mur.open", "open mouth (Hz)", 300, 2000, 650, "the open-mouth resonance (a little 'a')");
            MUR_OPEN2 = F("mur.open2", "open partner (Hz)", 600, 5000, 1250, "the open mouth's upper partner");
            MUR_OPENBY = F("mur.openBy", "opens with colour", 0, 2, 0.8, "how much a bright note opens the murmur's mouth");
            MUR_NORM = F("mur.norm", "evenness", 0, 1, 0.85, "evens the murmur's loudness across pitches and openings (0 = raw)");
            Group("PURR BED (a real purr's pulses under the voice)");
            // The purr-bed group spans ids 67 to 79.
            BED_LEVEL = F("bed.level", "purr bed level", 0, 3, 0, "~25 pulses a second ringing warm resonances, under every PURR note. 0 = off");
            BED_TALK = F("bed.talk", "under babble", 0, 1, 0, "the purr bed's share under talk-back babble (the low + high mixed in)");
            BED_MUMBLE = F("bed.mumble", "under mumbles", 0, 1, 0, "its share under mumbles and hums");
            // The default 25.5 lies within the 10..60 range.
            BED_RATE = F("bed.rate", "pulses a second", 10, 60, 25.5, "the purr's pulse rate (real cats: 25-30)");
            BED_JIT = F("bed.jitter", "pulse wobble", 0, 0.3, 0.04, "how irregular the pulses are (organic)");
            BED_RES1 = F("bed.res1", "warm body (Hz)", 60, 1200, 180, "the purr's low resonance");
            BED_BW1 = F("bed.bw1", "body width (Hz)", 20, 800, 120, "its width");
            BED_RES2 = F("bed.res2", "upper body (Hz)", 150, 3000, 520, "the purr's upper resonance");
            BED_BW2 = F("bed.bw2", "upper width (Hz)", 30, 1500, 300, "its width");
            BED_MIX2 = F("bed.mix2", "upper share", 0, 2, 0.55, "the upper resonance's share");
            // The breathing rate ranges from 0.1 to 3 per second.
            BED_BREATH = F("bed.breath", "breaths a second", 0.1, 3, 0.6, "the purr's breathing rate (out, then in)");
            BED_INHALE = F("bed.inhale", "breath-in level", 0, 1.5, 0.72, "the purr on the breath in, x the breath out");
            BED_SMOOTH = F("bed.smooth", "fade (s)", 0.005, 1, 0.12, "how smoothly the bed follows its notes");
            Group("NOISE (air, sparkle)");
            // NOISE_LEVEL defaults to 0, the bottom of its 0..1 range.
            NOISE_LEVEL = F("noise.level", "noise level", 0, 1, 0, "band noise on every note (air / sparkle). 0 = none (the curator: no breath noises)");
            NOISE_HZ = F("noise.hz", "noise band (Hz)", 200, 10000, 3000, "the noise band's centre");
            NOISE_Q = F("noise.q", "noise narrowness", 0.2, 10, 1, "how narrow the noise band is");
            // This slider ranges continuously over 0..1, though the help describes only its two
            // ends.
            NOISE_ONSET = F("noise.onset", "only at the onset", 0, 1, 0, "1 = a puff at each note's start only, 0 = all along");
            // No Tab call comes between, so the MASTER and PRODUCTION groups are still filed in
            // the LAYERS tab.
            Group("MASTER (every voice)");
            MASTER = F("master.level", "master level", 0, 3, 1, "all voices together");
            // Both cut ranges start at 0, the value their help texts give as off.
            LOWCUT = F("master.lowCut", "low cut (Hz)", 0, 1000, 0, "removes rumble below this (0 = off)");
            HIGHCUT = F("master.highCut", "high cut (Hz)", 0, 16000, 0, "removes brightness above this (0 = off)");
            // Warmth is in decibels, -12..12, centred on 0.
            WARMTH = F("master.warmth", "warmth (dB)", -12, 12, 0, "a low shelf: + = warmer, - = thinner");
            WARMTH_HZ = F("master.warmthHz", "warmth below (Hz)", 60, 1500, 400, "where the warmth shelf works");
            ROOM_WET = F("room.wet", "room", 0, 1, 0, "a small soft room around the voices (0 = dry, prototype 2)");
            // The slider name is "room.size", not a form of ROOM_FB. A name lookup through Id must
            // use "room.size".
            ROOM_FB = F("room.size", "room size", 0, 0.95, 0.7, "how long the room rings");
            ROOM_DAMP = F("room.damp", "room darkness", 0, 0.99, 0.45, "how dark the room's tail is");
            ROOM_PRE = F("room.pre", "room delay (s)", 0, 0.1, 0.012, "the gap before the room answers");
            // This slider's name starts with "master." although it follows the room sliders in the
            // same group.
            WIDTH = F("master.width", "stereo by place", 0, 1, 0.3, "how far a buddy's voice pans with where it stands on screen (game)");
            Group("PRODUCTION (every voice: the mix a phone speaker hears)");
            // DRIVE is declared last but registered first in this group, at id 94.
            DRIVE = F("master.drive", "warm drive", 0, 1, 0, "soft harmonic saturation: a small speaker hears the voice fuller (0 = off)");
            PRESENCE = F("master.presence", "presence (dB)", -6, 9, 0, "clarity where a phone speaker is strongest (0 = off)");
            PRESENCE_HZ = F("master.presenceHz", "presence at (Hz)", 1000, 6000, 2800, "where the presence works");
            AIR = F("master.air", "air (dB)", 0, 9, 0, "a soft lift above 9 kHz (0 = off)");
            // COMP is the last LAYERS slider, id 98. IDENTITY starts at 99.
            COMP = F("master.comp", "leveller", 0, 1, 0, "evens every voice's loudness -- a gentle compressor after the room (0 = off)");

            // IDENTITY begins here, and Tab resets the group to the pitch group.
            Tab("IDENTITY", "pitch: who sounds high or low");
            // The default 620 Hz lies between the default floor (380) and ceiling (950) registered
            // just below.
            ID_F0 = F("id.f0", "middle pitch (Hz)", 150, 1500, 620, "a middle-sized buddy's speaking pitch");
            // Negative values are allowed and are the default (-14), matching the help's "negative
            // = big buddies lower".
            ID_F0SIZE = F("id.f0Size", "bigger = lower (st)", -24, 24, -14, "semitones from the smallest to the biggest body (negative = big buddies lower)");
            ID_F0SEED = F("id.f0Seed", "own pitch spread (st)", 0, 12, 3, "each buddy's own random step up or down (from its seed)");
            // The floor's range is 80..1200 Hz and the ceiling's is 200..2000 Hz.
            ID_F0MIN = F("id.f0Min", "lowest voice (Hz)", 80, 1200, 380, "no buddy speaks lower");
            ID_F0MAX = F("id.f0Max", "highest voice (Hz)", 200, 2000, 950, "no buddy speaks higher");
            Group("expression");
            ID_RANGE = F("id.range", "melody range", 0.2, 3, 1.05, "how far a buddy's pitch moves when it talks (x every contour)");
            ID_RANGESEED = F("id.rangeSeed", "range spread", 0, 1, 0.1, "each buddy's own range step (from its seed)");
            ID_RATE = F("id.rate", "syllables a second", 1, 15, 6.8, "a middle buddy's talking speed");
            ID_RATESEED = F("id.rateSeed", "speed spread", 0, 5, 0.8, "each buddy's own speed step");
            ID_RATETEMPO = F("id.rateTempo", "speed by temperament", 0, 6, 1.5, "a quick archetype (a gremlin) talks faster, a slow one (a giant) slower");
            ID_BRIGHT = F("id.bright", "brightness", 0, 1, 0.52, "a buddy's tone colour");
            ID_BRIGHTSEED = F("id.brightSeed", "brightness spread", 0, 0.5, 0.08, "each buddy's own colour step");
            ID_VIB = F("id.vib", "vibrato", 0, 1, 0.17, "a buddy's vibrato on held notes");
            ID_VIBSEED = F("id.vibSeed", "vibrato spread", 0, 0.5, 0.1, "each buddy's own vibrato step");
            // Though labelled reserved, this is registered like any other slider. It takes id 113,
            // and removing it would shift every later id down by one.
            ID_PAN = F("id.pan", "(reserved)", 0, 1, 0, "reserved");
            Group("tone by material (ruling: a buddy sounds like what it is made of)");
            // The four material choices are a separate list from TONES. Index 0 here is "coo", not
            // "own", so these values cannot be read as NOTE_TONES indices.
            ID_TONE_CRYS = C("id.toneCrystal", "crystalline", new[] { "coo", "blip", "bloop", "squeak" }, 0, "the tone a crystalline buddy speaks in");
            // Each C call gets a new array literal, so each material slider's Choices is its own
            // array object. The defaults pick positions 0, 1, 2, 3 and 0.
            ID_TONE_METAL = C("id.toneMetal", "metallic", new[] { "coo", "blip", "bloop", "squeak" }, 1, "the tone a metallic buddy speaks in");
            ID_TONE_ORG = C("id.toneOrganic", "organic", new[] { "coo", "blip", "bloop", "squeak" }, 2, "the tone an organic buddy speaks in");
            ID_TONE_PLASMA = C("id.tonePlasma", "plasma", new[] { "coo", "blip", "bloop", "squeak" }, 3, "the tone a plasma buddy speaks in");
            ID_TONE_CER = C("id.toneCeramic", "ceramic", new[] { "coo", "blip", "bloop", "squeak" }, 0, "the tone a ceramic buddy speaks in");
            // Life stage and register sliders take ids 119 to 126.
            Group("life stage + register (ruling: all shape it)");
            // The range is asymmetric (-6..12), so the default step of 2 can go further up than
            // down.
            ID_YOUNG = F("id.youngSt", "young: higher (st)", -6, 12, 2, "a young buddy's pitch step");
            ID_OLD = F("id.oldSt", "elder: lower (st)", -12, 6, -1.5, "an elder's pitch step");
            ID_OLDRATE = F("id.oldRate", "elder: slower (x)", 0.5, 1.5, 0.92, "an elder's talking speed");
            // This slider and ID_OLD share the range -12..6 and the default -1.5.
            ID_BRUTAL = F("id.brutalSt", "BRUTAL: lower (st)", -12, 6, -1.5, "a BRUTAL register's pitch step (its Pixels voice)");
            ID_BRUTALTRILL = F("id.brutalTrill", "BRUTAL: gruffer", 0, 1, 0.1, "extra roll on a BRUTAL buddy's notes");
            ID_ARCHAIC = F("id.archaicRate", "ARCHAIC: slower (x)", 0.5, 1.5, 0.92, "an ARCHAIC register's talking speed");
            ID_CLINICAL = F("id.clinicalBright", "CLINICAL: crisper", -0.5, 0.5, 0.06, "a CLINICAL register's colour step");
            ID_DETACHED = F("id.detachedRange", "DETACHED: flatter (x)", 0.2, 1.5, 0.75, "a DETACHED register's melody range");

            // BABBLE begins with a Tab call, which also sets the group to "talk-back babble".
            Tab("BABBLE", "talk-back babble");
            // BB_SECONDS is the first BABBLE slider, id 127.
            BB_SECONDS = F("bb.seconds", "phrase length (s)", 0.3, 6, 2, "how long one babbled phrase lasts");
            BB_SECONDS_MUSE = F("bb.secondsMuse", "musing length (s)", 0.3, 8, 2.4, "how long a musing phrase lasts");
            // 1.35f widens to a double a little off 1.35, like the other f defaults.
            BB_RATE_EXC = F("bb.rateExcited", "excited: faster (x)", 0.3, 3, 1.35f, "an excited phrase's speed");
            BB_RATE_MUSE = F("bb.rateMuse", "musing: slower (x)", 0.2, 2, 0.75, "a musing phrase's speed");
            BB_LIFT_CHAT = F("bb.liftChatter", "chatting pitch (st)", -12, 12, 1, "a chatty phrase's pitch step");
            BB_LIFT_EXC = F("bb.liftExcited", "excited pitch (st)", -12, 12, 4, "an excited phrase's pitch step");
            BB_LIFT_MUSE = F("bb.liftMuse", "musing pitch (st)", -12, 12, -1.5, "a musing phrase's pitch step");
            // As the help states, a word has 1 + up to this many syllables. At 3.2 that is 1 to
            // about 4.2.
            BB_SYLS = F("bb.syls", "word length", 0, 8, 3.2f, "syllables a babbled word has: 1 + up to this many");
            // The first-syllable multiplier (0.2..3) is separate from BB_SYLLEN, which covers the
            // other syllables.
            BB_FIRST = F("bb.first", "first syllable (x)", 0.2, 3, 1.25, "a word's first syllable is longer (stressed)");
            BB_SYLLEN = F("bb.sylLen", "syllable length (x)", 0.2, 3, 0.85f, "the other syllables' length");
            BB_SYLRAND = F("bb.sylRand", "length variety", 0, 2, 0.3f, "how much syllable lengths vary");
            BB_CONTOUR = F("bb.contour", "phrase arch (st)", -12, 12, 2.5, "the phrase's rise and fall (a sing-song arch)");
            BB_JIT = F("bb.jitter", "syllable pitch variety (st)", 0, 12, 1.8f, "how far each syllable's pitch strays");
            BB_BOOST = F("bb.boost", "stress lift (st)", -6, 12, 1.2f, "a word's first syllable sits higher");
            // ASKFROM and ENDFROM are positions within a phrase, limited to 0..1.
            BB_ASKFROM = F("bb.askFrom", "question rises from", 0, 1, 0.75, "where in an asking phrase the rise begins (0..1)");
            BB_ASK = F("bb.ask", "question rise (st)", -12, 24, 4, "how far an asking phrase rises at the end");
            // The lower bound 0.01 keeps the spread from being set to zero.
            BB_ASKLEN = F("bb.askLen", "rise spread over", 0.01, 1, 0.25, "the share of the phrase the question rise spreads over");
            BB_ENDFROM = F("bb.endFrom", "statement falls from", 0, 1, 0.8f, "where a statement starts to fall (0..1)");
            BB_END = F("bb.end", "statement fall (st)", -12, 24, 2.5, "how far a statement falls at the end");
            BB_ENDLEN = F("bb.endLen", "fall spread over", 0.01, 1, 0.2f, "the share of the phrase the statement fall spreads over");
            // The fill range goes above 1, to 1.5.
            BB_FILL = F("bb.fill", "syllable fill", 0.1, 1.5, 0.82f, "how much of its time a syllable sounds (the rest: a small gap)");
            BB_GAIN = F("bb.gain", "babble level", 0, 2, 0.36f, "talk-back loudness");
            BB_GAIN_EXC = F("bb.gainExcited", "excited level", 0, 2, 0.42f, "an excited phrase's loudness");
            // The pause minimum is 0 here, unlike the per-sound gap extras, which start at 0.01.
            BB_GAP = F("bb.gap", "pause between words (s)", 0, 1, 0.07, "the rest between babbled words");
            BB_GAPRAND = F("bb.gapRand", "pause variety (s)", 0, 1, 0.08, "how much the rests vary");
            BB_P1 = F("bb.p1", "syllable lift (st)", -12, 12, 0.7f, "each syllable's mid-point pitch step (its little hump)");
            BB_P2 = F("bb.p2", "syllable end (st)", -12, 12, -0.3f, "each syllable's end pitch step");
            BB_SOFTBR = F("bb.softBr", "soft onset colour (x)", 0, 2, 0.4f, "an m / n / b / h syllable starts this much darker");
            BB_ENDBR = F("bb.endBr", "syllable end colour (x)", 0, 2, 0.85f, "a syllable's colour at its end (x its start)");
            BB_CLICK = F("bb.click", "consonant ticks (x)", 0, 2, 0.6f, "how strongly k / t / p syllables tick");
            BB_TRILLHZ = F("bb.trillHz", "rolled r speed (Hz)", 2, 60, 22, "an r syllable's roll");
            BB_SOFTATK = F("bb.softAtk", "soft onset (s)", 0.001, 0.2, 0.03f, "an m / n / b / h syllable's attack");
            BB_ATK = F("bb.atk", "onset (s)", 0.001, 0.2, 0.008f, "every other syllable's attack");
            BB_REL = F("bb.rel", "release (s)", 0.005, 0.5, 0.04f, "a syllable's release");
            // The mumble group stays in BABBLE and begins at id 161.
            Group("mumbles + hums ('mm-mrr-mm')");
            MB_SECONDS = F("mb.seconds", "mumble length (s)", 0.3, 6, 1.6f, "how long a mumble lasts");
            MB_RATE = F("mb.rate", "mumble speed (x)", 0.1, 3, 0.7f, "a mumble's syllables, x the buddy's speed");
            MB_START = F("mb.start", "start spread (st)", 0, 12, 1, "a mumble's random starting pitch");
            MB_STEP = F("mb.step", "step size (st)", 0, 12, 1.6f, "how far each mumbled syllable steps");
            // MB_LO's range ends at 0 and MB_HI's begins at 0. Any pair of settings inside these
            // ranges keeps lo at or below hi.
            MB_LO = F("mb.lo", "lowest (st)", -24, 0, -3, "a mumble never goes lower");
            MB_HI = F("mb.hi", "highest (st)", 0, 24, 3, "a mumble never goes higher");
            MB_LEN = F("mb.len", "syllable length (x)", 0.1, 3, 0.8f, "a mumbled syllable's length");
            MB_LENRAND = F("mb.lenRand", "length variety", 0, 2, 0.5, "how much it varies");
            // The legato fill, like BB_FILL, can exceed 1, up to 1.5.
            MB_FILL = F("mb.fill", "legato", 0.1, 1.5, 0.9f, "how much of its time a syllable sounds (1 = joined)");
            MB_P1 = F("mb.p1", "syllable lift (st)", -12, 12, 0.4f, "each mumbled syllable's mid-point step");
            MB_BR = F("mb.br", "mumble colour", 0, 1, 0.06f, "a mumble's darkness (low = muffled)");
            MB_BRBY = F("mb.brBy", "colour by syllable", 0, 1, 0.1f, "how much the accent's syllables colour it");
            MB_B1 = F("mb.b1", "end colour", 0, 1, 0.04f, "a mumbled syllable's colour at its end");
            MB_GAIN = F("mb.gain", "mumble level", 0, 2, 0.3f, "a mumble's loudness");
            MB_ATK = F("mb.atk", "mumble onset (s)", 0.001, 0.3, 0.025f, "a mumbled syllable's attack");
            MB_REL = F("mb.rel", "mumble release (s)", 0.005, 0.5, 0.05f, "its release");
            MB_TRILL = F("mb.trill", "rolled syllables", 0, 1, 0.35f, "the roll on the accent's rolled syllables");
            MB_TRILLHZ = F("mb.trillHz", "roll speed (Hz)", 2, 60, 20, "their roll's rate");
            MB_TAIL = F("mb.tail", "mumble tail (s)", 0, 1, 0.05f, "silence kept after a mumble");
            // The words group is still in BABBLE and spans ids 180 to 203.
            Group("words (the bubble's word, said in creature-speak)");
            // WD_LEN's range is 0.2..4, a multiplier rather than seconds.
            WD_LEN = F("wd.len", "syllable time (x)", 0.2, 4, 1.15f, "a word's syllable length, x 1 / the buddy's speed");
            WD_FILL = F("wd.fill", "syllable fill", 0.1, 1.5, 0.85f, "how much of its time a word's syllable sounds");
            WD_FIRST = F("wd.first", "first syllable pitch (st)", -12, 12, 3, "a word starts here");
            WD_OTHER = F("wd.other", "other syllables (st)", -12, 12, 1, "the rest of a word");
            WD_ASK = F("wd.ask", "question lift (st)", -12, 24, 4, "a 'word?' lifts its last syllable");
            WD_JIT = F("wd.jitter", "pitch variety (st)", 0, 6, 0.6f, "how much a word's syllables vary");
            WD_P1 = F("wd.p1", "syllable hump (st)", -12, 12, 0.6f, "a syllable's mid-point step");
            WD_P1ASK = F("wd.p1Ask", "question hump (st)", -12, 12, 2, "the asking syllable's mid-point step");
            WD_FALL = F("wd.fall", "syllable fall (st)", -12, 12, 0.8f, "a syllable's fall at its end");
            WD_RISEASK = F("wd.riseAsk", "question end rise (st)", -12, 12, 1, "an asking word's end rise");
            WD_SOFTBR = F("wd.softBr", "soft onset colour (x)", 0, 2, 0.4f, "an m / n / b / h onset starts darker");
            WD_GAIN = F("wd.gain", "word level", 0, 2, 0.44f, "a spoken word's loudness");
            WD_CLICK = F("wd.click", "k / t / p tick", 0, 2, 0.55f, "a hard consonant's tick");
            // The glide range is 0..12 semitones, so it cannot be set downward.
            WD_SCOOP = F("wd.scoop", "l / w / y / r glide (st)", 0, 12, 2.5, "a gliding consonant's scoop");
            WD_TRILL = F("wd.trill", "r roll", 0, 1, 0.4f, "an r's roll");
            WD_TRILLHZ = F("wd.trillHz", "r roll speed (Hz)", 2, 60, 22, "an r's roll rate");
            WD_SOFTATK = F("wd.softAtk", "soft onset (s)", 0.001, 0.2, 0.03f, "an m / n / b / h onset's attack");
            WD_ATK = F("wd.atk", "onset (s)", 0.001, 0.2, 0.008f, "every other onset's attack");
            WD_TAIL = F("wd.tail", "word tail (s)", 0, 1, 0.1f, "silence kept after a word");
            // The five vowel colours share the range 0..1. Only WD_BR_E's default, 0.75, is
            // written without f.
            WD_BR_A = F("wd.brA", "vowel a colour", 0, 1, 0.55f, "an 'a' syllable's colour");
            WD_BR_E = F("wd.brE", "vowel e colour", 0, 1, 0.75, "an 'e' syllable's colour");
            WD_BR_I = F("wd.brI", "vowel i / y colour", 0, 1, 0.92f, "an 'i' or 'y' syllable's colour");
            WD_BR_O = F("wd.brO", "vowel o colour", 0, 1, 0.3f, "an 'o' syllable's colour");
            WD_BR_U = F("wd.brU", "vowel u colour", 0, 1, 0.15f, "a 'u' syllable's colour");

            // No Tab call comes before this group, so the accent sliders are filed in BABBLE too.
            Group("THE ACCENT (how each Pixels name syllable sounds)");
            // The five tables are read in parallel with SYLLABLES. Entry i belongs to
            // SYLLABLES[i]: index 0 is "ka", with colour 0.6 and tick 0.7. A table shorter than 16
            // throws inside the loop.
            float[] bright = { 0.6f, 0.78f, 0.92f, 0.28f, 0.15f, 0.55f, 0.85f, 0.72f, 0.3f, 0.92f, 0.55f, 0.72f, 0.3f, 0.15f, 0.9f, 0.3f };
            // Every value in the five tables lies inside the range the loop registers for its
            // column: 0..1 for colour and roll, 0..1.5 for tick, and 0..12 for glide.
            float[] click = { 0.7f, 0f, 0f, 0f, 0.55f, 0f, 0f, 0f, 0.25f, 0.75f, 0.2f, 0.4f, 0.3f, 0f, 0f, 0.65f };
            float[] scoop = { 0f, 1f, 0f, 0f, 0f, 2f, 3f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 1.5f, 0f };
            float[] trill = { 0f, 0.3f, 0f, 0.45f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f };
            // These defaults pass through B, so true becomes a stored default of 1 and false of 0.
            bool[] soft = { false, false, true, false, false, false, false, true, false, false, true, false, false, true, false, false };
            // The bound is the literal 16, not the arrays' lengths, so adding a syllable means
            // changing this loop too.
            for (int i = 0; i < 16; i++)
            {
                // The syllable text becomes part of each slider name, label and help string in
                // this iteration.
                string s = SYLLABLES[i];
                // For i = 0 this registers "acc.ka.bright" with label "ka: colour" and id 204. The
                // five sliders of each syllable take consecutive ids, so syllable i's colour
                // slider is 204 + 5i and the last soft slider, "acc.ko.soft", is 283.
                SYL_BRIGHT[i] = F("acc." + s + ".bright", s + ": colour", 0, 1, bright[i], "how bright '" + s + "' sounds (the vowel)");
                SYL_CLICK[i] = F("acc." + s + ".click", s + ": tick", 0, 1.5, click[i], "how hard '" + s + "' starts (the consonant)");
                SYL_SCOOP[i] = F("acc." + s + ".scoop", s + ": glide (st)", 0, 12, scoop[i], "how far '" + s + "' slides up into its pitch");
                SYL_TRILL[i] = F("acc." + s + ".trill", s + ": roll", 0, 1, trill[i], "how much '" + s + "' rolls");
                // This is the only Bool registration in the loop, so SYL_SOFT's sliders have range
                // 0..1 and whole-number values.
                SYL_SOFT[i] = B("acc." + s + ".soft", s + ": soft onset", soft[i], "'" + s + "' swells in softly (an m / n / b / h)");
            }

            // PACING begins here. Its sliders are the last fixed ones, ids 284 to 298.
            Tab("PACING", "the pacing law (the game)");
            // PC_MAX is the only Int slider in the fixed tabs, with range 1..8 and default 3.
            PC_MAX = I("pace.max", "voices at once", 1, 8, 3, "how many buddies may sound at the same moment");
            // The three gap sliders are in seconds, with upper bounds of 120, 120 and 60.
            PC_GAP0 = F("pace.gap0", "quiet moments: gap (s)", 0, 120, 14, "a buddy's own idle sounds (hums, sighs) at most this often");
            PC_GAP1 = F("pace.gap1", "verb sounds: gap (s)", 0, 120, 8, "the same verb sound (a yawn, a sneeze) at most this often per buddy");
            PC_GAP2 = F("pace.gap2", "reactions: gap (s)", 0, 60, 3, "a buddy's reactions (pain, startle, a meeting) at most this often");
            PC_BUDGET = F("pace.budget", "vale idle budget (s)", 0, 60, 5, "across the whole vale, one idle sound starts at most this often");
            PC_HAB_WIN = F("pace.habit", "repeat window (s)", 0, 120, 20, "a repeat inside this window plays softer");
            // Both habit steps are in decibels with range -30..0, so neither can be set above 0
            // dB.
            PC_HAB1 = F("pace.habit1", "first repeat (dB)", -30, 0, -3, "the first repeat's step");
            PC_HAB2 = F("pace.habit2", "later repeats (dB)", -30, 0, -6, "every later repeat's step");
            // The full-voice size (10..600 px) and the silent size (0..200 px) are separate
            // sliders with overlapping ranges.
            PC_FAR_PX = F("pace.farPx", "full voice from (px)", 10, 600, 120, "a buddy smaller than this on screen (its height in pixels) whispers -- the vale's far ones");
            PC_FAR_MIN = F("pace.farMin", "farthest whisper (x)", 0, 1, 0.35, "the whisper's floor");
            PC_LOD_PX = F("pace.lodPx", "silent below (px)", 0, 200, 40, "a buddy smaller than this on screen keeps its idle sounds to itself");
            // This slider is in dB, -30..0, with default -3.
            PC_NIGHT = F("pace.night", "night (dB)", -30, 0, -3, "idle sounds at night");
            // The range is 0..2 with default 0.8.
            PC_BUS = F("pace.bus", "voices in the mix", 0, 2, 0.8, "the voices' level against the game's music and effects");
            PC_LATENCY = F("pace.latency", "lead (s)", 0, 0.2, 0.03, "how far ahead a sound is scheduled (smooth starts)");
            // This is the last fixed slider, id 298. The first sound slider, "s.giggle.on",
            // follows at 299.
            PC_LOOPGAP = F("pace.loopGap", "loop rest (s)", 0, 3, 0.15, "the rest between repeats of a looping sound (petting, talking)");

            // The sound catalogue is built after the PACING sliders. Each sound's sliders
            // therefore get ids after all the fixed settings, so moving this call renumbers every
            // id that follows it.
            BuildSounds();
            // This must run after BuildSounds, because the Sounds list handed to VoiceMap.Register
            // has to be complete by then. Its sliders are also added after every sound's sliders,
            // so they take the highest ids.
            BuildMoments();
        }
    }
}
