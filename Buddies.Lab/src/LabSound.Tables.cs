/*
 * Holds the sound lab's constant tables: cached button captions with tooltips for its EVENTS,
 * THEME and MUSIC modes, the Fd slider rows for theme, patch, recipe and gesture fields, and the
 * parallel arrays behind the music slots and the REEL. Each Fd row bundles a key, a label, a
 * tooltip, a range, a whole-number flag, and a getter and setter lambda. That lets one generic
 * routine edit any field of its type. The static constructor runs before first use and fills the
 * label and settings-key arrays that are declared empty here, reading the bus labels from
 * SoundBuses. Several tables are matched only by index, so their lengths and orders must change
 * together.
 */
using Buddies.Scan.Theme;
using UnityEngine;

namespace Buddies.Lab
{
    internal sealed partial class LabSound : IPresetHost
    {
        /// <summary>The library ledger's keys (library.json) -- one per clip.</summary>
        static readonly string[] LedgerKeys = { "id", "file", "md5", "category", "source", "pack",
                                                "page_url", "author", "licence", "licence_file", "original_name" };
        /// <summary>The music's three sections.</summary>
        static readonly string[] MUS_SLOT = { "menu", "battle", "victory" };
        /// <summary>
        /// Upper-case labels in the same order as MUS_SLOT. Index 0/1/2 means menu/battle/victory
        /// in both arrays.
        /// </summary>
        static readonly string[] MUS_SLOT_UP = { "MENU", "BATTLE", "VICTORY" };

        /// <summary>
        /// Thirteen genre keys for the FAMILY picker. The table's own family, shown by M_FAMDEF, is
        /// not in this list: picking it means no override rather than one of these keys.
        /// </summary>
        static readonly string[] MUS_FAMILY = { "funk", "night", "pastoral", "epic", "synth", "ambient", "chip", "classical", "rock", "jazz", "world", "metal", "hiphop" };

        /// <summary>
        /// Every caption is a static GUIContent built once. An immediate-mode GUI that redraws many
        /// times a second then reuses the same objects instead of allocating a caption and tooltip
        /// each frame. The M_ prefix gathers the MUSIC mode's controls.
        /// </summary>
        static readonly GUIContent M_MUSIC = new GUIContent("MUSIC", "the studio's real music: pick a pack, RENDER it (python tools\\music\\make.py), hear it, tune it, SHIP it into the game");
        /// <summary>
        /// PACK names the single selection that every MUSIC button acts on, and it changes only
        /// when a row in the list is clicked.
        /// </summary>
        static readonly GUIContent M_PACK = new GUIContent("PACK", "the music pack the buttons work on -- click one in the list");
        /// <summary>
        /// The three slot PLAY buttons follow MUS_SLOT's order: menu, battle, victory. Only the
        /// victory sting plays once; the two loops run until STOP.
        /// </summary>
        static readonly GUIContent M_PLAYM = new GUIContent("PLAY MENU", "the studio's render of the pack's MENU loop (the archive, a card, the vale by day) -- loops until STOP");
        static readonly GUIContent M_PLAYB = new GUIContent("PLAY BATTLE", "the studio's render of the pack's BATTLE loop -- loops until STOP");
        static readonly GUIContent M_PLAYV = new GUIContent("PLAY VICTORY", "the studio's render of the pack's VICTORY sting (the reveal, a won match) -- plays once");
        /// <summary>
        /// The single-button form for a shared piece, which has one render rather than three slots.
        /// M_CLASSICS is its A/B partner.
        /// </summary>
        static readonly GUIContent M_PLAYS = new GUIContent("PLAY RENDER", "the studio's render of this shared piece -- loops until STOP");
        static readonly GUIContent M_STOP = new GUIContent("STOP", "silence the music audition");
        static readonly GUIContent M_FIND = new GUIContent("FIND", "type part of a pack's name or key");
        /// <summary>
        /// The folders are also relisted when a pack is picked and when a job ends. REFRESH is only
        /// needed after changes made outside the lab.
        /// </summary>
        static readonly GUIContent M_REFRESH = new GUIContent("REFRESH", "list the render and track folders again (it also happens when you pick a pack and when a job ends)");
        /// <summary>
        /// The amber label and the d button give each tune knob two states: equal to the table's
        /// value, or overridden and revertible. Edits reach the audio only after a RENDER, because
        /// the render tool reads tune.json.
        /// </summary>
        static readonly GUIContent M_TUNEHEAD = new GUIContent("THE TUNE", "tools\\music\\tune.json: what the studio changes about a pack. Amber label = away from the table; d = back to the table's value. Saved as it settles; RENDER to hear it.");
        /// <summary>
        /// The range is the table's tempo plus or minus 25%. For example, a table tempo of 120 bpm
        /// allows 90 to 150 bpm.
        /// </summary>
        static readonly GUIContent M_TEMPOM = new GUIContent("tempo menu", "the MENU loop's tempo in bpm (the table's tempo +-25%). RENDER to hear it.");
        static readonly GUIContent M_TEMPOB = new GUIContent("tempo battle", "the BATTLE loop's tempo in bpm (the table's tempo +-25%). RENDER to hear it.");
        static readonly GUIContent M_SWING = new GUIContent("swing", "how late the off-beats fall: 0 straight .. 0.4 heavy. RENDER to hear it.");
        /// <summary>
        /// A family override keeps the pack's key, scale and progression and changes only the genre
        /// that plays them.
        /// </summary>
        static readonly GUIContent M_FAMHEAD = new GUIContent("FAMILY", "the genre that composes the pack: its drums, bass, chords, lead and arrangement. The table gives every pack one; pick another to hear the pack's key, scale and progression played as that genre.");
        static readonly GUIContent M_FAMDEF = new GUIContent("TABLE", "the family the table gives this pack (no override)");
        /// <summary>
        /// Changes the motif seed alone, so key, scale, progression and tempo stay as they were.
        /// </summary>
        static readonly GUIContent M_NEWMEL = new GUIContent("NEW MELODY", "a new motif seed: the same key, scale, progression and tempo, a different tune. RENDER to hear it.");
        /// <summary>
        /// RESET deletes the pack's whole entry from tune.json instead of writing the table's
        /// values into it.
        /// </summary>
        static readonly GUIContent M_RESET = new GUIContent("RESET", "remove this pack's entry from tune.json: every number back to the table");
        /// <summary>
        /// RENDER and SHIP share one runner. Two jobs never overlap, and by the tooltip's rule each
        /// one is capped at fifteen minutes.
        /// </summary>
        static readonly GUIContent M_JOBS = new GUIContent("THE JOBS", "RENDER and SHIP run the studio's python tools, one at a time, 15 minutes at most");
        /// <summary>
        /// RENDER produces all three slots in one job and reads tune.json when it starts, so the
        /// knobs above must be settled before it is pressed.
        /// </summary>
        static readonly GUIContent M_RENDER = new GUIContent("RENDER", "python -I tools\\music\\make.py <pack>: composes + renders menu, battle and victory into D:\\BuddiesStudio\\renders (about a minute or more). Reads tune.json.");
        /// <summary>
        /// SHIP turns the renders into OGG tracks with licence rows. The game hears them only after
        /// a BUILD.
        /// </summary>
        static readonly GUIContent M_SHIP = new GUIContent("SHIP", "python -I tools\\music\\ship_music.py <pack>: the renders become OGG tracks in Assets\\_Project\\Audio\\Resources\\Music with their licence rows. BUILD afterwards to hear them in the game.");
        /// <summary>
        /// CANCEL ends the tool and every process it started, not just the top one.
        /// </summary>
        static readonly GUIContent M_CANCEL = new GUIContent("CANCEL", "end the running job (the tool and everything it started)");
        /// <summary>
        /// The mode tab's caption. Its text matches M_MUSIC but its tooltip differs, and it sits
        /// with T_EVENTS and T_THEME among the mode buttons.
        /// </summary>
        static readonly GUIContent T_MUSIC = new GUIContent("MUSIC", "the studio's real music: render, hear, tune and ship every pack's menu, battle and victory tracks");

        // The same three songs through today's synth -- the A in an A/B against the render.
        static readonly GUIContent[] M_CLASSIC = {
            new GUIContent("PLAY CLASSIC (MENU)", "today's synth (MusicGen) for this pack in its MENU mode, alone -- the A in an A/B against the render. Click a PLAY button first to pick the slot. Runs until STOP."),
            new GUIContent("PLAY CLASSIC (BATTLE)", "today's synth (MusicGen) for this pack in its BATTLE mode, alone -- the A in an A/B against the render. Runs until STOP."),
            new GUIContent("PLAY CLASSIC (VICTORY)", "today's synth (MusicGen) for this pack in its VICTORY mode, alone -- the A in an A/B against the render. Runs until STOP."),
        };
        /// <summary>
        /// The CLASSIC button for a shared piece and the partner of M_PLAYS, just as M_CLASSIC's
        /// three entries pair by index with the three slot PLAY buttons.
        /// </summary>
        static readonly GUIContent M_CLASSICS = new GUIContent("PLAY CLASSIC", "today's synth (MusicGen) in this piece's mode (funk pack), alone -- the A in an A/B against the render. Runs until STOP.");
        /// <summary>
        /// The G_ prefix gathers the EVENTS mode's controls. FIND matches an event's name, where it
        /// plays, or its state word: layered, classic or silent.
        /// </summary>
        static readonly GUIContent G_FIND = new GUIContent("FIND", "type part of an event's name, where it plays, or its state (layered / classic / silent)");
        /// <summary>
        /// SELECTED is the one target of both the PLAY keys and the inspector.
        /// </summary>
        static readonly GUIContent G_SELECTED = new GUIContent("SELECTED", "the event or bed the PLAY keys and the inspector work on -- click one in the list");
        /// <summary>
        /// The listening volume is the game's master level, stored on this machine only rather than
        /// in the shared tune.
        /// </summary>
        static readonly GUIContent G_VOL = new GUIContent("volume", "the lab's listening volume (the game's master level, saved on this PC only)");
        /// <summary>
        /// An event's bus decides its level, the SYS level times the tune's. It also decides
        /// whether the bus's CLASSIC switch replaces the event with its classic recipe.
        /// </summary>
        static readonly GUIContent G_BUS = new GUIContent("bus", "where this event is heard: the bus's level (SYS x the tune) and its CLASSIC switch apply");
        /// <summary>The classic recipe row's and its row slider's tooltips.</summary>
        static readonly GUIContent G_CLASSIC = new GUIContent("classic recipe", "today's synth recipe (one of the 45 the game had) played as a layer of its own. A bus switched CLASSIC plays this alone at 0 dB.");
        /// <summary>
        /// The classic layer's level inside an upgraded event. -60 dB acts as off, and a new event
        /// starts at 0 dB, so at first it sounds like the classic recipe alone.
        /// </summary>
        static readonly GUIContent G_CLASSICGAIN = new GUIContent("classic gain", "the classic layer's level inside the upgraded sound (dB). -60 = left out. A new event starts at 0 dB, so it first sounds exactly like today.");
        static readonly GUIContent G_GAIN = new GUIContent("gain", "the whole event's level (dB), on top of its bus");
        /// <summary>
        /// The ration only thins repeats in the game. The lab's PLAY bypasses it so every take can
        /// be heard.
        /// </summary>
        static readonly GUIContent G_RATION = new GUIContent("ration", "BD-162: a repeat sooner than this many ms is skipped in the game (PLAY here ignores it so you can hear every take)");
        /// <summary>
        /// By these tooltips: with a step of 2 semitones, a max of 3 and a window above 120 ms,
        /// PLAY x5 climbs 0, 2, 4 and 6 semitones, then stays at 6 for the fifth take. A gap longer
        /// than the window starts again from 0.
        /// </summary>
        static readonly GUIContent G_STREAKSTEP = new GUIContent("streak step", "THE STREAK: each repeat inside the window climbs this many semitones (chains of hits, coins, taps) -- PLAY x5 hears the ladder");
        /// <summary>
        /// A max of 0 turns the streak off, whatever the step is set to.
        /// </summary>
        static readonly GUIContent G_STREAKMAX = new GUIContent("streak max", "how many steps the streak climbs at most (0 = no streak)");
        static readonly GUIContent G_STREAKWIN = new GUIContent("streak window", "a repeat within this many ms continues the streak; a longer gap resets it (PLAY x5 repeats every 120 ms)");
        /// <summary>
        /// The beds take half the dip the music takes, and the dip is held for the duck hold below
        /// before the music returns.
        /// </summary>
        static readonly GUIContent G_DUCK = new GUIContent("duck", "THE DUCK: the music (the beds half as much) dips by this much while this plays -- a KO, a crit, a rare reveal cut through");
        static readonly GUIContent G_DUCKHOLD = new GUIContent("duck hold", "how long (ms) the dip is held before the music comes back");
        /// <summary>
        /// When all 20 voices are busy, the lowest priority voice is taken first, so a priority 9
        /// sound holds its voice longest.
        /// </summary>
        static readonly GUIContent G_PRIO = new GUIContent("priority", "0..9: when all 20 voices are busy the lowest priority is taken first");
        /// <summary>
        /// The nine layer knobs appear in the same order as layerKeys in the static constructor,
        /// which fixes LK's second index: gain, gain random, pitch, pitch random, delay, start,
        /// pan, pan random, chance.
        /// </summary>
        static readonly GUIContent G_LGAIN = new GUIContent("gain", "this layer's level (dB)");
        static readonly GUIContent G_LGAINR = new GUIContent("gain random", "a random +- dB on every play of this layer");
        static readonly GUIContent G_LPITCH = new GUIContent("pitch", "semitones");
        /// <summary>
        /// Random spreads are plus or minus and are drawn fresh on every play. For example, pitch 0
        /// with a random of 2 lands anywhere from -2 to +2 semitones.
        /// </summary>
        static readonly GUIContent G_LPITCHR = new GUIContent("pitch random", "a random +- semitones on every play");
        static readonly GUIContent G_LDELAY = new GUIContent("delay", "ms after the event before this layer starts");
        static readonly GUIContent G_LSTART = new GUIContent("start", "where in the clip it starts (ms)");
        static readonly GUIContent G_LPAN = new GUIContent("pan", "stereo place -1 left .. 1 right");
        static readonly GUIContent G_LPANR = new GUIContent("pan random", "a random +- pan on every play");
        /// <summary>
        /// A chance below certainty makes the layer an occasional sweetener rather than part of
        /// every play.
        /// </summary>
        static readonly GUIContent G_LCHANCE = new GUIContent("chance", "the chance this layer plays at all (a sweetener now and then)");
        static readonly GUIContent G_BGAIN = new GUIContent("gain", "the bed's level (dB), on its bus");
        /// <summary>
        /// A bed is a loop, so its pitch is held to one octave either way, -12 to 12 semitones.
        /// </summary>
        static readonly GUIContent G_BPITCH = new GUIContent("pitch", "semitones (a bed is a loop: -12 .. 12)");
        /// <summary>
        /// The same fade time governs both the rise to the vale's level and the fade out.
        /// </summary>
        static readonly GUIContent G_BFADE = new GUIContent("fade", "seconds the bed takes to reach the level the vale sets (and to fade out)");
        /// <summary>
        /// The audition level exists only in the lab and is never saved. The bed fades toward it
        /// over the fade time, as it would toward the level the vale sets.
        /// </summary>
        static readonly GUIContent G_BLVL = new GUIContent("audition level", "LAB ONLY: the level the vale would set (0 .. 1) -- the bed fades toward it, as in the game; never saved");
        /// <summary>
        /// Plays a library clip through the selected layer's gain, pitch and pan, so it is heard as
        /// it would sit in the event.
        /// </summary>
        static readonly GUIContent G_AUD = new GUIContent("play", "hear this clip (at the layer's gain, pitch and pan)");
        /// <summary>
        /// ADD lands in the layer that LAYER_ON marks, the one last clicked in the layer list.
        /// </summary>
        static readonly GUIContent G_ADD = new GUIContent("ADD", "add this clip to the selected layer / bed");
        static readonly GUIContent G_REMOVELAYER = new GUIContent("REMOVE", "remove this layer (UNDO brings it back)");
        static readonly GUIContent G_LIB = new GUIContent("LIBRARY", "the sourced candidates: D:\\BuddiesAudio\\library\\library.json");
        /// <summary>
        /// The library is also watched every 3 seconds, so this reread only matters when the file
        /// changes between checks.
        /// </summary>
        static readonly GUIContent G_REFRESH = new GUIContent("REFRESH", "read the library again now (it is also watched every 3 s)");
        static readonly GUIContent G_FOLDER = new GUIContent("FOLDER", "open the library folder");
        /// <summary>
        /// Clicking the SLOT or KIND name clears that filter and shows all clips again.
        /// </summary>
        static readonly GUIContent G_SLOT = new GUIContent("SLOT", "the event a clip was proposed for -- click the name for all");
        static readonly GUIContent G_CAT = new GUIContent("KIND", "the clip's category -- click the name for all");
        /// <summary>
        /// Narrows the library to the clips proposed for the selected event, the same filter the
        /// SLOT column can give for any event.
        /// </summary>
        static readonly GUIContent G_THISEVENT = new GUIContent("= EVENT", "filter to the clips proposed for the selected event");
        /// <summary>
        /// At most six layers, which matches LAYER_ON, LAYER_OFF and LK's first index.
        /// </summary>
        static readonly GUIContent G_ADDLAYER = new GUIContent("ADD LAYER", "add a layer (up to 6): then ADD clips to it from the library");
        /// <summary>
        /// An empty caption that carries only a tooltip, so it can sit over a layer row without
        /// adding text.
        /// </summary>
        static readonly GUIContent G_LAYERTIP = new GUIContent("", "click a layer to make it the one the library's ADD fills");
        /// <summary>
        /// Filled by the static constructor with each bus's label and tooltip, indexed 0 to 6 by
        /// bus number.
        /// </summary>
        static readonly GUIContent[] BUS_GC = new GUIContent[7];
        /// <summary>
        /// Built in the static constructor for layer indexes 0 to 5. The number shown on screen is
        /// the index plus one.
        /// </summary>
        static readonly string[] LAYER_ON = new string[6];    // "v   LAYER n     -- ..." (the ADD lands here)
        static readonly string[] LAYER_OFF = new string[6];   // ">   LAYER n"
        /// <summary>
        /// Seven headings, one for each layer count from 0 through 6, built in the static
        /// constructor.
        /// </summary>
        static readonly string[] LAYERS_HEAD = new string[7];
        /// <summary>
        /// Sized MaxG + 1 so that every count from 0 up to and including MaxG has a prebuilt label.
        /// </summary>
        static readonly string[] CLIPS_TXT = new string[MaxG + 1];
        /// <summary>
        /// Indexed by the number of layers from 0 to 6. A single layer reads "LAYERED" and no
        /// layers gives an empty string.
        /// </summary>
        static readonly string[] LAYERED_TXT = { "", "LAYERED", "LAYERED x2", "LAYERED x3", "LAYERED x4", "LAYERED x5", "LAYERED x6" };
        /// <summary>
        /// Prebuilt settings keys, laid out as [layer 0..5, key 0..8]. The second index follows the
        /// order of layerKeys in the static constructor.
        /// </summary>
        static readonly string[,] LK = new string[6, 9];
        /// <summary>"snd:bus:0..6" -- the bus keys the settings store writes.</summary>
        static readonly string[] BUS_KEY = new string[7];

        /// <summary>
        /// Same order as T_BASE, so a button's index picks its theme id. NEON is first because it
        /// is the default.
        /// </summary>
        static readonly string[] BASE_IDS = { "neon", "glass", "warm", "neon1" };

        /// <summary>
        /// Indexed by semitone within the octave. For example, MIDI 57 % 12 = 9 gives "A", and 57 /
        /// 12 - 1 = 3 gives the octave in "A3".
        /// </summary>
        static readonly string[] NOTE_NAMES = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
        static readonly string[] N_TXT = new string[40];
        static readonly string[] GEST_TXT = new string[13];

        /// <summary>
        /// One slider row per theme field, covering its range, whether it is whole-number only, and
        /// its getter and setter.
        /// </summary>
        static readonly Fd<ThemeSpec>[] SpecDefs = new Fd<ThemeSpec>[] {
            new Fd<ThemeSpec>("s", 1, "bodyStart", 1, "body start", "BODY (thumps, landings, impacts): the pitch starts this many times above the note and drops to it. 1 = no drop.",
                1f, 12f, false, h => h.BodyStart, (h, v) => h.BodyStart = v),
            new Fd<ThemeSpec>("s", 1, "bodyDrop", 1, "body drop", "BODY: seconds the pitch takes to fall to the note -- short = a click, long = a boom.",
                .005f, .2f, false, h => h.BodyDrop, (h, v) => h.BodyDrop = v),
            new Fd<ThemeSpec>("s", 1, "bodyDecay", 1, "body decay", "BODY: how long it rings, as a share of the gesture's length.",
                .05f, 1.5f, false, h => h.BodyDecay, (h, v) => h.BodyDecay = v),
            new Fd<ThemeSpec>("s", 1, "bodyDrive", 1, "body drive", "BODY: saturation -- punch and weight.",
                0f, 1f, false, h => h.BodyDrive, (h, v) => h.BodyDrive = v),
            new Fd<ThemeSpec>("s", 1, "bodyClick", 1, "body click", "BODY: the noise click at the very front of every thump.",
                0f, 1.5f, false, h => h.BodyClick, (h, v) => h.BodyClick = v),
            new Fd<ThemeSpec>("s", 1, "airQ", 2, "air Q", "AIR (whooshes, sheets, swells): how narrow the swept noise band is -- low = a wash, high = a whistle.",
                .5f, 8f, false, h => h.AirQ, (h, v) => h.AirQ = v),
            new Fd<ThemeSpec>("s", 1, "airBright", 2, "air bright", "AIR: scales where the band sits (1 = the note's own pitch, an octave up).",
                .3f, 3f, false, h => h.AirBright, (h, v) => h.AirBright = v),
            new Fd<ThemeSpec>("s", 1, "airWidth", 2, "air width", "AIR: how different left and right noise are (0 = mono, 1 = wide).",
                0f, 1f, false, h => h.AirWidth, (h, v) => h.AirWidth = v),
            new Fd<ThemeSpec>("s", 1, "gritQ", 3, "grit Q", "GRIT (crackle, crunch, the edge of a hit): how resonant the crushed noise band is.",
                .5f, 10f, false, h => h.GritQ, (h, v) => h.GritQ = v),
            new Fd<ThemeSpec>("s", 1, "gritDrive", 3, "grit drive", "GRIT: saturation.",
                0f, 1f, false, h => h.GritDrive, (h, v) => h.GritDrive = v),
            new Fd<ThemeSpec>("s", 1, "gritCrush", 3, "grit crush", "GRIT: sample-and-hold crush -- 1 = clean, higher = lo-fi. A whole number.",
                1f, 16f, true, h => h.GritCrush, (h, v) => h.GritCrush = v),
            new Fd<ThemeSpec>("s", 1, "roomSize", 4, "room size", "THE ROOM every sound shares: the size of its delay lines.",
                .3f, 1.6f, false, h => h.RoomSize, (h, v) => h.RoomSize = v),
            new Fd<ThemeSpec>("s", 1, "roomDecay", 4, "room decay", "THE ROOM: how long it rings (the feedback).",
                0f, 1f, false, h => h.RoomDecay, (h, v) => h.RoomDecay = v),
            new Fd<ThemeSpec>("s", 1, "roomDamp", 4, "room damp", "THE ROOM: how fast the highs die away in it.",
                0f, 1f, false, h => h.RoomDamp, (h, v) => h.RoomDamp = v),
            new Fd<ThemeSpec>("s", 1, "roomSend", 4, "room send", "THE ROOM: how much of every sound goes into it (each instrument has its own send on top).",
                0f, 1f, false, h => h.RoomSend, (h, v) => h.RoomSend = v),
            new Fd<ThemeSpec>("s", 1, "bright", 0, "bright (Hz)", "THE SET: a final lowpass over everything -- lower = warmer, higher = glassier.",
                1500f, 20000f, false, h => h.Bright, (h, v) => h.Bright = v),
            new Fd<ThemeSpec>("s", 1, "width", 0, "width", "THE SET: stereo width of the whole sound.",
                0f, 1f, false, h => h.Width, (h, v) => h.Width = v),
            new Fd<ThemeSpec>("s", 1, "drive", 0, "set drive", "THE SET: saturation over everything.",
                0f, 1f, false, h => h.Drive, (h, v) => h.Drive = v)
        };

        /// <summary>
        /// Patch rows pass 2 as the second argument, where SpecDefs passes 1. Whole-number rows
        /// cast the slider value with (int), which truncates toward zero, so a wave of 2.9 becomes
        /// 2, SAW. The wave row is Hidden, and its value, 0 to 3, is the index into WAVE_TXT's four
        /// captions.
        /// </summary>
        static readonly Fd<ThemePatch>[] PatchDefs = new Fd<ThemePatch>[] {
            new Fd<ThemePatch>("p", 2, "wave", 0, "wave", "0 sine, 1 triangle, 2 saw, 3 pulse. FM voices (FM index above 0) are a sine carrier.",
                0f, 3f, true, h => h.Wave, (h, v) => h.Wave = (int)v) { Hidden = true },
            new Fd<ThemePatch>("p", 2, "pulseWidth", 0, "pulse width", "A pulse wave's width: 0.5 = square (hollow), small = thin and nasal.",
                .05f, .95f, false, h => h.PulseWidth, (h, v) => h.PulseWidth = v),
            new Fd<ThemePatch>("p", 2, "fmRatio", 0, "fm ratio", "FM: the modulator's frequency as a multiple of the note (whole numbers = harmonic, others = bells).",
                .25f, 12f, false, h => h.FmRatio, (h, v) => h.FmRatio = v),
            new Fd<ThemePatch>("p", 2, "fmIndex", 0, "fm index", "FM: depth. 0 = no FM (the wave above plays); higher = brighter, glassier.",
                0f, 8f, false, h => h.FmIndex, (h, v) => h.FmIndex = v),
            new Fd<ThemePatch>("p", 2, "fmTau", 0, "fm decay (s)", "FM: how fast the depth dies -- the bright strike that settles to a pure tone.",
                .005f, 1f, false, h => h.FmTau, (h, v) => h.FmTau = v),
            new Fd<ThemePatch>("p", 2, "transpose", 0, "transpose", "Semitones added to every note of this instrument (an ACCENT an octave up = 12).",
                -24f, RowH, false, h => h.Transpose, (h, v) => h.Transpose = v),
            new Fd<ThemePatch>("p", 2, "attackMs", 0, "attack (ms)", "Fade-in time: tiny = a click, longer = soft.",
                .2f, 200f, false, h => h.AttackMs, (h, v) => h.AttackMs = v),
            new Fd<ThemePatch>("p", 2, "decay", 0, "decay", "How fast it dies, as a share of the gesture's length (1 = rings the whole note).",
                .1f, 2f, false, h => h.Decay, (h, v) => h.Decay = v),
            new Fd<ThemePatch>("p", 2, "cutoff", 0, "cutoff", "Lowpass cutoff as a multiple of the note's pitch (keytracked): low = dark, high = bright.",
                .5f, 30f, false, h => h.Cutoff, (h, v) => h.Cutoff = v),
            new Fd<ThemePatch>("p", 2, "filterPluck", 0, "filter pluck", "The cutoff STARTS this many times higher and falls: the pluck / the strike.",
                .2f, 12f, false, h => h.FilterPluck, (h, v) => h.FilterPluck = v),
            new Fd<ThemePatch>("p", 2, "filterTau", 0, "pluck decay (s)", "How fast the pluck falls to the cutoff.",
                .005f, .5f, false, h => h.FilterTau, (h, v) => h.FilterTau = v),
            new Fd<ThemePatch>("p", 2, "q", 0, "resonance Q", "The filter's resonance: higher = more ring and bite.",
                .5f, 8f, false, h => h.Q, (h, v) => h.Q = v),
            new Fd<ThemePatch>("p", 2, "unison", 0, "unison", "Voices stacked (1 to 3), spread by DETUNE.",
                1f, 3f, true, h => h.Unison, (h, v) => h.Unison = (int)v),
            new Fd<ThemePatch>("p", 2, "detune", 0, "detune (cents)", "The spread of the unison voices.",
                0f, 40f, false, h => h.Detune, (h, v) => h.Detune = v),
            new Fd<ThemePatch>("p", 2, "sub", 0, "sub", "A sine an octave BELOW, blended under (weight).",
                0f, 1f, false, h => h.Sub, (h, v) => h.Sub = v),
            new Fd<ThemePatch>("p", 2, "shimmer", 0, "shimmer", "A sine an octave ABOVE that fades fast (sparkle).",
                0f, 1f, false, h => h.Shimmer, (h, v) => h.Shimmer = v),
            new Fd<ThemePatch>("p", 2, "soft", 0, "soft", "A triangle at the same pitch blended under the wave -- warmth under a pulse.",
                0f, 1f, false, h => h.Soft, (h, v) => h.Soft = v),
            new Fd<ThemePatch>("p", 2, "drive", 0, "drive", "Saturation of this instrument.",
                0f, 1f, false, h => h.Drive, (h, v) => h.Drive = v),
            new Fd<ThemePatch>("p", 2, "send", 0, "room send", "How much of this instrument goes to THE ROOM (times the set's send).",
                0f, 2f, false, h => h.Send, (h, v) => h.Send = v),
        };

        /// <summary>
        /// These recipe knobs apply per event. The theme's own knobs are in SpecDefs and PatchDefs.
        /// </summary>
        static readonly Fd<Recipe>[] RecipeDefs = new Fd<Recipe>[] {
            new Fd<Recipe>("r", 1, "level", 0, "level (dB)", "Against the bus's loudness: a hover softer, a crit louder. The render is loudness-matched, so this is the ONLY level knob of a sound.",
                -24f, 12f, false, y => y.Level, (y, v) => y.Level = v),
            new Fd<Recipe>("r", 1, "variants", 0, "variants", "1 = the same sound every time (the interface); 2-3 = a little alive (battle, vale): the game plays them round robin.",
                1f, 3f, true, y => y.Variants, (y, v) => y.Variants = (int)v),
            new Fd<Recipe>("r", 1, "steps", 0, "steps", "0 = none. Otherwise a chain (coins, locks, hearts) climbs the SCALE this many steps: step k transposes every gesture k degrees up.",
                0f, 12f, true, y => y.Steps, (y, v) => y.Steps = (int)v),
            new Fd<Recipe>("r", 1, "bus", 0, "bus", "The bus whose loudness this recipe is matched to.",
                0f, 6f, true, y => y.Bus, (y, v) => y.Bus = (int)v) { Hidden = true }
        };

        /// <summary>
        /// Gesture rows pass MaxG as the second argument. Role, 0 to 4, indexes ROLE_TXT and is
        /// Hidden like the patch's wave. The (int) casts truncate toward zero, so a degree of -1.7
        /// becomes -1. The repeat rows combine as their tooltips describe: rep 3, gap 100 ms, step
        /// 2 and fade 6 dB give takes at 0, 100 and 200 ms, 0, 2 and 4 degrees up, at 0, -6 and -12
        /// dB.
        /// </summary>
        static readonly Fd<Gesture>[] GestDefs = new Fd<Gesture>[] {
            new Fd<Gesture>("g", MaxG, "role", 0, "role", "TONE, ACCENT, BODY, AIR or GRIT.",
                0f, 4f, true, g => g.Role, (g, v) => g.Role = (int)v) { Hidden = true },
            new Fd<Gesture>("g", MaxG, "at", 0, "at (ms)", "When the gesture starts, from the start of the sound.",
                0f, 2000f, false, g => g.At, (g, v) => g.At = v),
            new Fd<Gesture>("g", MaxG, "dur", 0, "length (ms)", "How long it lasts (it rings a little longer on a TONE).",
                5f, 2000f, false, g => g.Dur, (g, v) => g.Dur = v),
            new Fd<Gesture>("g", MaxG, "degree", 0, "degree", "The note in the theme's SCALE: 0 the root, 1 the 2nd, 2 the 3rd, 3 the 5th, 4 the 6th, 5 the octave; negative = below. Every pitch, even an air band or a thump, comes from the key.",
                -10f, 15f, true, g => g.Degree, (g, v) => g.Degree = (int)v),
            new Fd<Gesture>("g", MaxG, "octave", 0, "octave", "Octaves from the theme's root.",
                -3f, 3f, true, g => g.Octave, (g, v) => g.Octave = (int)v),
            new Fd<Gesture>("g", MaxG, "glide", 0, "glide (st)", "Semitones the pitch (or the band) glides over the gesture.",
                -24f, RowH, false, g => g.Glide, (g, v) => g.Glide = v),
            new Fd<Gesture>("g", MaxG, "gain", 0, "gain (dB)", "This gesture against the others in the recipe.",
                -40f, 12f, false, g => g.Gain, (g, v) => g.Gain = v),
            new Fd<Gesture>("g", MaxG, "sweep", 0, "sweep", "AIR / GRIT / BODY: the band's (or the thump's) start-to-end ratio -- 2 rises an octave, 0.5 falls. TONE / ACCENT: extra filter pluck.",
                .05f, 8f, false, g => g.Sweep, (g, v) => g.Sweep = v),
            new Fd<Gesture>("g", MaxG, "q", 0, "Q x", "A multiplier on the theme's Q for this gesture.",
                .2f, 5f, false, g => g.Q, (g, v) => g.Q = v),
            new Fd<Gesture>("g", MaxG, "pan", 0, "pan", "Stereo place -1 left .. 1 right.",
                -1f, 1f, false, g => g.Pan, (g, v) => g.Pan = v),
            new Fd<Gesture>("g", MaxG, "swell", 0, "swell", "AIR / GRIT: how much of the gesture is its swell (0 = a hit, 0.8 = a riser).",
                0f, 1f, false, g => g.Swell, (g, v) => g.Swell = v),
            new Fd<Gesture>("g", MaxG, "rep", 0, "repeats", "How many times the gesture repeats (an arpeggio, a roll).",
                1f, 8f, true, g => g.Rep, (g, v) => g.Rep = (int)v),
            new Fd<Gesture>("g", MaxG, "repMs", 0, "repeat gap (ms)", "Milliseconds between repeats.",
                10f, 400f, false, g => g.RepMs, (g, v) => g.RepMs = v),
            new Fd<Gesture>("g", MaxG, "repStep", 0, "repeat step", "Scale degrees each repeat climbs (negative = falls).",
                -5f, 5f, true, g => g.RepStep, (g, v) => g.RepStep = (int)v),
            new Fd<Gesture>("g", MaxG, "repFade", 0, "repeat fade (dB)", "dB each repeat loses.",
                0f, 12f, false, g => g.RepFade, (g, v) => g.RepFade = v)
        };

        static readonly string[] OF_TXT = new string[14];
        static readonly string[] GESTS_HEAD = new string[13];
        /// <summary>
        /// Seven group titles, which match the seven-entry G_OPEN and G_SHUT arrays.
        /// </summary>
        static readonly string[] GROUP_TITLE = { "KEY AND THE SET   (the scale, the colour of everything)", "TONE   (the main instrument)", "ACCENT   (the sparkle on a reward)",
                                                 "BODY   (thumps, landings, impacts)", "AIR   (whooshes, sheets, swells)", "GRIT   (crackle, the edge of a hit)", "THE ROOM   (every sound rings in it)" };
        static readonly string[] G_OPEN = new string[7];
        static readonly string[] G_SHUT = new string[7];

        /// <summary>The REEL: the events it plays, the chain step of each, and the seconds before the next.</summary>
        static readonly string[] REEL_ID = { "tap", "confirm", "back", "coin", "coin", "coin", "coin", "reveal", "hit", "crit", "ko", "vale.praise" };
        /// <summary>
        /// Parallel to REEL_ID and REEL_GAP: all three arrays must keep the same length (12) and
        /// order. Only the four "coin" entries climb, through steps 0, 1, 2 and 3, so the reel
        /// plays one coin chain.
        /// </summary>
        static readonly int[] REEL_STEP = { 0, 0, 0, 0, 1, 2, 3, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Seconds to wait after each reel event before the next one. The three 0.18 s gaps keep
        /// the coin chain tight, and the 0.6 s after the last coin separates it from the reveal.
        /// One pass sums to 8.64 s.
        /// </summary>
        static readonly double[] REEL_GAP = { 0.4, 0.6, 0.7, 0.18, 0.18, 0.18, 0.6, 1.7, 0.7, 0.9, 1.5, 1.0 };

        /// <summary>
        /// The T_ prefix gathers the mode tabs and the THEME mode's controls. EVENTS edits layered
        /// clips, THEME renders every sound from one theme, and MUSIC handles the rendered packs.
        /// </summary>
        static readonly GUIContent T_MODE = new GUIContent("MODE", "EVENTS = the layered tune (clips, buses, beds).  THEME = the whole game's sound as ONE theme: the instruments, the key, the room, and a recipe per event.  MUSIC = the studio's real music: render, hear, tune and ship every pack");
        static readonly GUIContent T_EVENTS = new GUIContent("EVENTS", "the layered tune: every event's layers, clips and buses, the beds");
        static readonly GUIContent T_THEME = new GUIContent("THEME", "the sound THEME: one set of instruments, one key, one room -- every sound of the game rendered from it");
        /// <summary>
        /// PLAY renders afresh from the working theme on every press. That is why a slider change
        /// is heard on the next play without a save.
        /// </summary>
        static readonly GUIContent T_TPLAY = new GUIContent("PLAY", "render the selected event's recipe on the WORKING theme and play it (Space) -- every slider is heard on the next play");
        /// <summary>
        /// PLAY ALL depends on the recipe: a chain plays every step, climbing, 0.2 s apart; any
        /// other recipe plays each variant in turn.
        /// </summary>
        static readonly GUIContent T_TALL = new GUIContent("PLAY ALL", "a chain: every step climbing, 0.2 s apart; else every variant in turn");
        static readonly GUIContent T_TSHIP = new GUIContent("PLAY SHIPPED", "the clip the game ships for this event (the last BAKE THEME) -- the A in an A/B against PLAY");
        /// <summary>
        /// REEL plays REEL_ID in order, each event at its REEL_STEP and followed by its REEL_GAP.
        /// </summary>
        static readonly GUIContent T_TREEL = new GUIContent("REEL", "a short reel on the working theme: tap, confirm, back, a coin chain, a reveal, a hit, a crit, a KO, the vale's praise");
        static readonly GUIContent T_TSTOP = new GUIContent("STOP", "silence the theme audition");
        static readonly GUIContent T_VARIANT = new GUIContent("VARIANT", "which variant PLAY renders (the battle and the vale have three: the game plays them round robin)");
        static readonly GUIContent T_STEP = new GUIContent("STEP", "which step of a chain PLAY renders (a coin chain climbs the scale one step each)");
        static readonly GUIContent T_THEMEHEAD = new GUIContent("THE THEME", "the instruments, the key, the room and the colour every recipe is played on");
        /// <summary>
        /// Picking a start theme replaces only the theme sliders and keeps the recipes. Afterwards
        /// every d button reverts to this start theme.
        /// </summary>
        static readonly GUIContent T_START = new GUIContent("start from", "the theme the sliders began from -- every d button goes back to it. Picking one replaces the theme sliders (the recipes stay)");
        /// <summary>
        /// Baked clips are named th-&lt;id&gt;-&lt;event&gt;, so id "x" with event "coin" gives
        /// th-x-coin. A new id makes a new set, and the old set leaves the game at the next bake.
        /// </summary>
        static readonly GUIContent T_CLIPID = new GUIContent("clip id", "names the baked clips: th-<id>-<event>.  A new id makes a new set of clips (the old ones leave the game at the bake)");
        /// <summary>
        /// The root is a MIDI note, named through NOTE_NAMES: 60 % 12 = 0 gives "C", and 60 / 12 -
        /// 1 = 4 gives the octave, so middle C is C4.
        /// </summary>
        static readonly GUIContent T_ROOT = new GUIContent("root note", "the key: a MIDI note (57 = A3, 60 = middle C)");
        /// <summary>
        /// Five scale notes, each 0 to 11 semitones above the root. Per the gesture degree tooltip,
        /// degrees 0 to 4 pick these five notes and degree 5 is the octave above the root.
        /// </summary>
        static readonly GUIContent T_SCALE = new GUIContent("scale", "five notes, in semitones above the root (0..11). A major pentatonic is 0 2 4 7 9; a minor one 0 3 5 7 10");
        static readonly GUIContent T_WAVE = new GUIContent("wave", "the oscillator: sine, triangle, saw or pulse (an FM voice, FM index above 0, is a sine carrier)");
        /// <summary>
        /// This d resets all five scale notes together to the start theme's scale.
        /// </summary>
        static readonly GUIContent T_SCALED = new GUIContent("d", "all five notes back to the start theme's scale");
        static readonly GUIContent T_SAVE = new GUIContent("SAVE", "write the theme and every recipe into the working theme file");
        /// <summary>
        /// SAVE AS and BAKE AS both accept only lower-case letters, digits and hyphens.
        /// </summary>
        static readonly GUIContent T_SAVEAS = new GUIContent("SAVE AS", "save as a NEW theme file in StyleLab\\themes (a-z, 0-9, '-')");
        static readonly GUIContent T_LOAD = new GUIContent("LOAD", "list the saved themes; click one to load it");
        /// <summary>
        /// A baked preset name is never reused, so each bake needs a new name.
        /// </summary>
        static readonly GUIContent T_BAKENAME = new GUIContent("BAKE AS", "the NEW sound preset's name (a-z, 0-9, '-'). A baked name is never reused (BD-27)");
        /// <summary>
        /// BAKE takes two clicks. T_BAKE2 is the caption asking for the second click, which renders
        /// every recipe by variant by step, ships the clips and rewrites the sound preset.
        /// </summary>
        static readonly GUIContent T_BAKE = new GUIContent("BAKE THEME", "render EVERY recipe x variant x step of the working theme into D:\\BuddiesAudio\\bake\\<id>\\, then run tools\\sound\\theme_ship.py: the clips ship as OGG with their licence rows and the `sound` preset is rewritten. It CHANGES THE GAME. Two clicks.");
        static readonly GUIContent T_BAKE2 = new GUIContent("CLICK AGAIN: BAKE INTO THE GAME", "this renders the theme, ships its clips and REWRITES the sound preset (the playback table comes from the ship tool; UNDO brings the old tune back in EVENTS)");
        /// <summary>
        /// A new gesture starts as a TONE at the root, an octave up. A recipe holds at most twelve,
        /// and REMOVE stops at one.
        /// </summary>
        static readonly GUIContent T_ADDG = new GUIContent("ADD GESTURE", "add a gesture to this recipe (up to 12): a TONE at the root, an octave up");
        static readonly GUIContent T_REMG = new GUIContent("REMOVE", "remove this gesture (a recipe keeps at least one)");
        /// <summary>
        /// These return recipes to the ones defined in code without touching the theme. The
        /// all-recipes form also needs two clicks.
        /// </summary>
        static readonly GUIContent T_RTC = new GUIContent("RECIPE TO CODE", "put this recipe back to the one in the code (ThemeRecipes.cs)");
        static readonly GUIContent T_ARTC = new GUIContent("ALL RECIPES TO CODE", "every recipe back to the code's (the theme is untouched) -- two clicks");
        /// <summary>
        /// An autosave is written 3 s after a change. RESTORE loads it and DISCARD deletes it.
        /// </summary>
        static readonly GUIContent T_RESTORE = new GUIContent("RESTORE", "load the autosaved theme work");
        static readonly GUIContent T_DISCARD = new GUIContent("DISCARD", "delete the autosave");
        /// <summary>
        /// The four starting themes, in the same order as BASE_IDS, so button i loads BASE_IDS[i]
        /// and NEON at index 0 is the default "neon". A new theme needs an entry at the same index
        /// in both arrays.
        /// </summary>
        static readonly GUIContent[] T_BASE = {
            new GUIContent("NEON", "the DEFAULT: detuned pulses with a pluck, a soft triangle and a sub; A major pentatonic; punchy body"),
            new GUIContent("GLASS", "FM glass bells in a D pentatonic with the major 7th; airy highs, a bright shimmering room (a future sound pack)"),
            new GUIContent("WARM", "rounded triangles and a sub in F major pentatonic; mellow mallets, a small warm room (a future sound pack)"),
            new GUIContent("NEON (FIRST)", "the first NEON the curator heard (2026-11-02), kept for comparison"),
        };
        /// <summary>
        /// Indexed by the patch's wave value, 0..3.
        /// </summary>
        static readonly GUIContent[] WAVE_TXT = { new GUIContent("SINE"), new GUIContent("TRI"), new GUIContent("SAW"), new GUIContent("PULSE") };
        /// <summary>
        /// Indexed by the gesture's role value, 0..4. It must stay in step with the role range in
        /// GestDefs.
        /// </summary>
        static readonly GUIContent[] ROLE_TXT = {
            new GUIContent("TONE", "the main instrument, on a note of the scale"),
            new GUIContent("ACCENT", "the second instrument (the sparkle), on a note of the scale"),
            new GUIContent("BODY", "a thump: a sine that drops to the note"),
            new GUIContent("AIR", "a whoosh: noise through a band that sweeps"),
            new GUIContent("GRIT", "crackle / crunch: crushed noise through a band"),
        };
        /// <summary>
        /// One shared instance built once, never a per-gesture copy.
        /// </summary>
        static readonly Gesture BLANK_G = new Gesture();
        /// <summary>
        /// A blank caption made of the three leading spaces that T_UNSAVED begins with, and no
        /// tooltip.
        /// </summary>
        static readonly GUIContent T_NOTDIRTY = new GUIContent("   ", "");
        /// <summary>
        /// SAVE writes the theme file itself, while the autosave written 3 s after a change is kept
        /// apart from it until RESTORE or DISCARD.
        /// </summary>
        static readonly GUIContent T_UNSAVED = new GUIContent("   unsaved", "changes not in a theme file yet -- SAVE keeps them; an autosave is written 3 s after a change");
        /// <summary>
        /// A role value from 0 to 4 picks one of these five kinds through ROLE_TXT.
        /// </summary>
        static readonly GUIContent T_ROLE = new GUIContent("role", "what plays this gesture: TONE / ACCENT (the theme's two instruments), BODY (a thump), AIR (a whoosh), GRIT (crackle)");

        /// <summary>
        /// Runs once before the class is first used. Every repeated label and settings key is built
        /// here, so drawing a frame does no string building.
        /// </summary>
        static LabSound()
        {
            // The order here fixes the second index of LK. A new key must also raise the 9 in LK's
            // size and in the loop below.
            string[] layerKeys = { "gain", "gainRand", "pitch", "pitchRand", "delay", "start", "pan", "panRand", "chance" };
            // Six layers per event, matching the "up to 6" of ADD LAYER and the sizes of LAYER_ON
            // and LAYER_OFF.
            for (int l = 0; l < 6; l++)
            {
                // Labels count from 1 for display, while the settings keys below count from 0. So
                // LAYER 3 reads its values from "snd:L2:...".
                LAYER_ON[l] = "v   LAYER " + (l + 1) + "     -- the library's ADD fills this one";
                // For example, l = 2 gives "v   LAYER 3     -- ..." in LAYER_ON and ">   LAYER 3"
                // here.
                LAYER_OFF[l] = ">   LAYER " + (l + 1);
                // The bound 9 must equal layerKeys' length and LK's second size. For example,
                // LK[2, 4] is "snd:L2:delay", the delay key behind the label LAYER 3.
                for (int k = 0; k < 9; k++)
                    LK[l, k] = "snd:L" + l + ":" + layerKeys[k];
            }
            // The bound is inclusive, so there are seven headings: "LAYERS   0 / 6" through
            // "LAYERS   6 / 6".
            for (int n = 0; n <= 6; n++)
                LAYERS_HEAD[n] = "LAYERS   " + n + " / " + 6;
            // Only a count of 1 takes the singular, so 0 reads "0 clips".
            for (int c = 0; c <= MaxG; c++)
                CLIPS_TXT[c] = c + (c == 1 ? " clip" : " clips");
            // Seven buses. Both arrays are indexed by the bus number that the recipe's bus field
            // and the bus slider use.
            for (int b = 0; b < 7; b++)
            {
                // This reads SoundBuses.LABELS[0..6], so that table must hold at least seven
                // labels or the constructor throws.
                BUS_GC[b] = new GUIContent(Buddies.Scan.SoundBuses.LABELS[b], "the " + Buddies.Scan.SoundBuses.LABELS[b] + " bus");
                // Keys take the form "snd:bus:0" through "snd:bus:6", keyed by bus index rather
                // than label. Renaming a label therefore keeps saved levels.
                BUS_KEY[b] = "snd:bus:" + b;
            }
        }
    }
}
