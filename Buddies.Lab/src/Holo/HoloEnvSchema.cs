/*
 * Builds a single registry of controllables: each env or physics setting gets a path, a label, a
 * range, a group and accessors. Readers and writers then reach values by path through TryGet,
 * TrySet, TryGetText and TrySetText, which clamp and round on the way in. The static constructor
 * fills the registry group by group: it sets the current group name before each batch, and every
 * helper stamps that name onto the controls it makes. The rest of the class builds envs and
 * changes them as a whole: light presets, capturing and blending the night / golden / day looks by
 * time of day, and the default env, whose pad can grow to cover a saved vale's placed objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Buddies.Habitat.Kit;

namespace Buddies.Lab.Holo
{
    /// <summary>
    /// The Holo cave's master-env schema: every controllable in the env file, with its path, its range and
    /// its group. TryGet / TrySet / TryGetText / TrySetText reach the values through the registered accessors.
    /// </summary>
    public static class HoloEnvSchema
    {
        // one entry per path; the group rooms slice the registry on Group
        public static readonly string[] GROUPS = { "SKY", "TERRAIN", "FIELD", "DEEP-FIELD", "LIGHT", "GRASS", "CIRCUIT", "RIVER", "WEATHER" };

        /// <summary>
        /// Physics groups, kept apart from GROUPS; every P registration lands in one of these five
        /// and goes to the Phys list rather than Env.
        /// </summary>
        public static readonly string[] PHYS_GROUPS = { "BUDDY BODY", "SOLID", "CLIMB", "SOFT", "GRID" };
        // an unknown preset writes nothing -- every control keeps its value
        public static readonly string[] LIGHT_PRESETS = { "studio", "sunset", "neon", "noir", "holo" };

        /// <summary>
        /// Path of the time-of-day value, registered but unlisted, so group rooms built from Env do
        /// not show it.
        /// </summary>
        public const string TodPath = "todT";
        /// <summary>
        /// The two registrations made with listed = false: they can be found by path but appear in
        /// neither Env nor Phys.
        /// </summary>
        public static readonly string[] EXTRA_PATHS = { TodPath, "sky.neb.seed" };

        /// <summary>
        /// Listed env controls in registration order, which is the order of the static
        /// constructor's calls.
        /// </summary>
        static readonly List<EnvCtl> _env = new List<EnvCtl>();
        /// <summary>
        /// Listed physics controls in registration order; only accessors whose Phys flag is set go
        /// here.
        /// </summary>
        static readonly List<EnvCtl> _phys = new List<EnvCtl>();
        /// <summary>
        /// Every registered path, listed or not, mapped to its accessor. Lookups are ordinal and
        /// case-sensitive, so "Sky.top" does not find "sky.top".
        /// </summary>
        static readonly Dictionary<string, Acc> _acc = new Dictionary<string, Acc>(StringComparer.Ordinal);
        /// <summary>
        /// The group stamped on each new control by Mk; the static constructor must set it before
        /// each batch, or the batch inherits the previous group.
        /// </summary>
        static string _g = "SKY";

        /// <summary>
        /// Read-only views of the lists; callers cannot add to or reorder the registry through
        /// them.
        /// </summary>
        public static IReadOnlyList<EnvCtl> Env => _env;
        public static IReadOnlyList<EnvCtl> Phys => _phys;

        /// <summary>
        /// Returns the control for any registered path, including the unlisted ones; gives null for
        /// a null or unknown path instead of throwing.
        /// </summary>
        public static EnvCtl Find(string path)
            => path != null && _acc.TryGetValue(path, out var a) ? a.Ctl : null;

        /// <summary>
        /// Pairs a control with the delegates that reach its value. Only the pair matching the
        /// control's kind and side is set: numeric env delegates for Float, Int and Bool; string
        /// env delegates for Color and Choice; physics delegates when Phys is true.
        /// </summary>
        sealed class Acc
        {
            /// <summary>
            /// The control's metadata; its Path is the dictionary key.
            /// </summary>
            public EnvCtl Ctl;
            /// <summary>
            /// True for physics tunables; TryGet and TrySet then use L.Phys and GetP/SetP instead
            /// of L.Env.
            /// </summary>
            public bool Phys;
            /// <summary>
            /// Numeric env accessors; left null for Color and Choice, which makes TryGet and TrySet
            /// return false for those paths.
            /// </summary>
            public Func<ValeEnv, double> GetE;   public Action<ValeEnv, double> SetE;
            /// <summary>
            /// String env accessors used by TryGetText / TrySetText; left null for numeric
            /// controls.
            /// </summary>
            public Func<ValeEnv, string> GetEs;  public Action<ValeEnv, string> SetEs;
            /// <summary>
            /// Numeric accessors on the physics tune object.
            /// </summary>
            public Func<PhysTune, double> GetP;  public Action<PhysTune, double> SetP;
        }

        /// <summary>
        /// Makes the metadata only; Group comes from _g at the moment of the call, not from any
        /// argument.
        /// </summary>
        static EnvCtl Mk(string path, string label, EnvKind kind, double min, double max,
            double step, string help, bool live, string scope) => new EnvCtl
        {
            Path = path, Label = label, Group = _g, Help = help, Kind = kind,
            Min = min, Max = max, Step = step, Live = live, Scope = scope,
        };

        /// <summary>
        /// Every path goes into the dictionary; listed ones are also appended to Env or Phys,
        /// chosen by the Phys flag.
        /// </summary>
        static void Reg(Acc a, bool listed = true)
        {
            // A plain indexer store, so a later registration with the same path would replace the
            // earlier accessor.
            _acc[a.Ctl.Path] = a;
            if (listed) (a.Phys ? _phys : _env).Add(a.Ctl);
        }

        /// <summary>
        /// Float env control. The trailing flags come in the order (live, scope), unlike Co, where
        /// they are (scope, live), and I, where they are (scope, listed).
        /// </summary>
        static void N(string path, string label, double min, double max, double step, string help,
            Func<ValeEnv, double> get, Action<ValeEnv, double> set, bool live = false, string scope = "all")
            => Reg(new Acc { Ctl = Mk(path, label, EnvKind.Float, min, max, step, help, live, scope), GetE = get, SetE = set });

        /// <summary>
        /// A hue in degrees: fixed at 0..360 with step 1, not live, and marked Hue so a UI can tell
        /// it apart from a plain float.
        /// </summary>
        static void Hu(string path, string label, string help, Func<ValeEnv, double> get, Action<ValeEnv, double> set, string scope)
        {
            var c = Mk(path, label, EnvKind.Float, 0, 360, 1, help, false, scope); c.Hue = true;
            Reg(new Acc { Ctl = c, GetE = get, SetE = set });
        }

        /// <summary>
        /// Integer env control; set listed to false to register a path without showing it in Env.
        /// </summary>
        static void I(string path, string label, double min, double max, double step, string help, Func<ValeEnv, double> get, Action<ValeEnv, double> set,
            string scope = "all", bool listed = true)
            => Reg(new Acc { Ctl = Mk(path, label, EnvKind.Int, min, max, step, help, false, scope), GetE = get, SetE = set }, listed);

        /// <summary>
        /// Booleans travel as numbers: the getter yields 1 or 0 and the setter treats any value of
        /// 0.5 or more as true, so 0.49 writes false and 0.5 writes true.
        /// </summary>
        static void B(string path, string label, string help, Func<ValeEnv, bool> get, Action<ValeEnv, bool> set, string scope = "all")
            => Reg(new Acc { Ctl = Mk(path, label, EnvKind.Bool, 0, 1, 1, help, false, scope), GetE = e => get(e) ? 1 : 0, SetE = (e, v) => set(e, v >= 0.5) });

        /// <summary>
        /// Colour control: range and step are all 0 because the value is a hex string handled only
        /// by the text accessors.
        /// </summary>
        static void Co(string path, string label, string help, Func<ValeEnv, string> get, Action<ValeEnv, string> set, string scope = "all", bool live = false)
            => Reg(new Acc { Ctl = Mk(path, label, EnvKind.Color, 0, 0, 0, help, live, scope), GetEs = get, SetEs = set });

        /// <summary>
        /// Choice control: Min..Max spans the choice indices (0..Length-1), but the value itself is
        /// read and written as the choice's string.
        /// </summary>
        static void Ch(string path, string label, string[] choices, string help, Func<ValeEnv, string> get, Action<ValeEnv, string> set, string scope = "all")
        {
            // The choices array is shared by reference with the control; TrySetText checks
            // incoming strings against it.
            var c = Mk(path, label, EnvKind.Choice, 0, choices.Length - 1, 1, help, false, scope); c.Choices = choices;
            Reg(new Acc { Ctl = c, GetEs = get, SetEs = set });
        }

        /// <summary>
        /// Physics control: scope is always "phys", and isInt picks the Int kind so TrySet rounds
        /// to a whole number before the setter casts.
        /// </summary>
        static void P(string path, string label, double min, double max, double step, string help,
            Func<PhysTune, double> get, Action<PhysTune, double> set, bool isInt = false)
            => Reg(new Acc { Phys = true, Ctl = Mk(path, label, isInt ? EnvKind.Int : EnvKind.Float, min, max, step, help, false, "phys"), GetP = get, SetP = set });

        /// <summary>
        /// Creates the atmosphere block with every value at zero the first time a setter needs it.
        /// The atmos getters below read 0 when it is missing and never create it, so reading a path
        /// does not change the env.
        /// </summary>
        static AtmosEnv Atm(ValeEnv e) => e.Sky.Atmos == null ? (e.Sky.Atmos = new AtmosEnv { Stars = 0, Planets = 0, CodeRain = 0 }) : e.Sky.Atmos;

        /// <summary>
        /// Runs once, before the first use of any static member, so Env, Phys and Find see the full
        /// registry. The batches run in order, and each sets _g first.
        /// </summary>
        static HoloEnvSchema()
        {
            // ---------------------------------------------------------------- SKY ----
            _g = "SKY";
            Ch("sky.pattern", "pattern", new[] { "gradient", "aurora", "banded", "clouds" }, "the sky's painted pattern",
                e => e.Sky.Pattern, (e, s) => e.Sky.Pattern = s, "sky");
            Co("sky.top", "sky top", "the sky colour at the top of the dome", e => e.Sky.Top, (e, s) => e.Sky.Top = s, "sky", false);
            Co("sky.mid", "sky mid", "the sky colour halfway down", e => e.Sky.Mid, (e, s) => e.Sky.Mid = s, "sky", false);
            Co("sky.horiz", "horizon", "the sky colour at the horizon", e => e.Sky.Horiz, (e, s) => e.Sky.Horiz = s, "sky", false);
            // One of the few env controls flagged Live (the true before "sky"); most pass false.
            N("sky.domeBright", "bright", 0.3, 1.8, 0.01, "the sky dome's brightness (a multiplier)",
                e => e.Sky.DomeBright, (e, v) => e.Sky.DomeBright = v, true, "sky");

            N("sky.neb.density", "nebula", 0, 1.6, 0.02, "how thick the nebula clouds are",
                e => e.Sky.Neb.Density, (e, v) => e.Sky.Neb.Density = v, false, "sky");
            N("sky.neb.softness", "soft", 0, 1, 0.02, "how soft the nebula edges are",
                e => e.Sky.Neb.Softness, (e, v) => e.Sky.Neb.Softness = v, false, "sky");
            // Int kind, so TrySet turns 3.6 into 4 before the setter's (int) cast.
            I("sky.neb.count", "neb#", 0, 24, 1, "how many nebula clouds",
                e => e.Sky.Neb.Count, (e, v) => e.Sky.Neb.Count = (int)v, "sky", true);
            Hu("sky.neb.hueA", "neb hue", "the first nebula's hue (degrees)", e => e.Sky.Neb.HueA, (e, v) => e.Sky.Neb.HueA = v, "sky");
            Hu("sky.neb.hueB", "neb hue2", "the second nebula's hue (degrees)", e => e.Sky.Neb.HueB, (e, v) => e.Sky.Neb.HueB = v, "sky");
            Hu("sky.neb.hueC", "neb hue3", "the third nebula's hue (degrees)", e => e.Sky.Neb.HueC, (e, v) => e.Sky.Neb.HueC = v, "sky");
            // Unlisted (the trailing false). Its 0..1e9 range matches the bound ReseedNebula
            // keeps.
            I("sky.neb.seed", "nebula seed", 0, 1000000000, 1, "which nebula layout (RESEED NEBULA adds 1)",
                e => e.Sky.Neb.Seed, (e, v) => e.Sky.Neb.Seed = (int)v, "sky", false);

            I("sky.stars.count", "stars", 0, 500, 10, "how many stars on the dome",
                e => e.Sky.Stars.Count, (e, v) => e.Sky.Stars.Count = (int)v, "sky", true);
            N("sky.stars.brightness", "star br", 0, 1.4, 0.02, "how bright the dome's stars are",
                e => e.Sky.Stars.Brightness, (e, v) => e.Sky.Stars.Brightness = v, false, "sky");
            N("sky.stars.size", "star sz", 0.4, 3, 0.05, "how big the dome's stars are",
                e => e.Sky.Stars.Size, (e, v) => e.Sky.Stars.Size = v, false, "sky");

            // The getter falls back to 0 when Atmos is null; the setter goes through Atm, which
            // creates the block on first write.
            N("sky.atmos.stars", "stars 3d", 0, 2.5, 0.05, "the 3-D stars around the vale (0 = none)",
                e => e.Sky.Atmos != null ? e.Sky.Atmos.Stars : 0, (e, v) => Atm(e).Stars = v, false, "atmos");
            I("sky.atmos.planets", "planets", 0, 6, 1, "how many planets hang in the sky (0 = none)",
                e => e.Sky.Atmos != null ? e.Sky.Atmos.Planets : 0, (e, v) => Atm(e).Planets = v, "atmos", true);
            N("sky.atmos.codeRain", "code rain", 0, 1, 0.02, "falling glyph columns in the sky (0 = none)",
                e => e.Sky.Atmos != null ? e.Sky.Atmos.CodeRain : 0, (e, v) => Atm(e).CodeRain = v, false, "atmos");
            B("sky.city", "city", "the far city skyline on the horizon", e => e.Sky.City, (e, b) => e.Sky.City = b, "atmos");

            // ---------------------------------------------------------- TERRAIN ------
            _g = "TERRAIN";
            Ch("terrain.shape", "shape", new[] { "rect", "round", "oval", "hex" }, "the footprint of the pad",
                e => e.Terrain.Shape, (e, s) => e.Terrain.Shape = s, "all");
            // TrySet clamps width to 30..160 and depth to 24..120; DefaultEnvFor caps its widening
            // at these same maxima.
            N("terrain.w", "width", 30, 160, 1, "the pad's width (x)", e => e.Terrain.W, (e, v) => e.Terrain.W = v, false, "all");
            N("terrain.d", "depth", 24, 120, 1, "the pad's depth (z)", e => e.Terrain.D, (e, v) => e.Terrain.D = v, false, "all");
            // The -50..0 range here is the same range DefaultEnvFor uses when it re-centres the
            // pad.
            N("terrain.cz", "centre z", -50, 0, 1, "where the pad sits along z (the front edge faces the viewer)",
                e => e.Terrain.Cz, (e, v) => e.Terrain.Cz = v, false, "all");
            N("terrain.cornerR", "corners", 0, 1, 0.02, "rounded corners of a rectangular pad",
                e => e.Terrain.CornerR, (e, v) => e.Terrain.CornerR = v, false, "all");
            N("terrain.roughness", "rough", 0, 2.2, 0.05, "how bumpy the ground is",
                e => e.Terrain.Roughness, (e, v) => e.Terrain.Roughness = v, false, "all");
            N("terrain.height", "relief", 0, 2.5, 0.05, "how high the hills rise (0 = flat)",
                e => e.Terrain.Height, (e, v) => e.Terrain.Height = v, false, "all");
            // Unlike most colours here, the ground colour is flagged live.
            Co("terrain.ground", "ground", "the ground colour", e => e.Terrain.Ground, (e, s) => e.Terrain.Ground = s, "ground", true);
            Ch("terrain.material", "material", new[] { "lambert", "toon", "matte" }, "how the ground is shaded",
                e => e.Terrain.Material, (e, s) => e.Terrain.Material = s, "all");
            Ch("terrain.edge", "edge", new[] { "slab", "none" }, "a dark slab under the pad, or none",
                e => e.Terrain.Edge, (e, s) => e.Terrain.Edge = s, "all");

            // ----------------------------------------------------------- FIELD -------
            _g = "FIELD";
            Ch("field.style", "style", new[] { "lines", "glass", "energy", "none" }, "the containment field's look",
                e => e.Field.Style, (e, s) => e.Field.Style = s, "field");
            Co("field.color", "colour", "the field's colour", e => e.Field.Color, (e, s) => e.Field.Color = s, "field", false);
            N("field.opacity", "opacity", 0, 0.6, 0.01, "how solid the field wall is", e => e.Field.Opacity, (e, v) => e.Field.Opacity = v, true, "field");
            N("field.height", "height", 2, 40, 1, "how tall the field wall is", e => e.Field.Height, (e, v) => e.Field.Height = v, false, "field");
            N("field.cornerR", "corners", 0, 1, 0.02, "rounded corners of the field", e => e.Field.CornerR, (e, v) => e.Field.CornerR = v, false, "field");
            N("field.pulse", "pulse", 0, 1, 0.02, "how fast an energy field pulses", e => e.Field.Pulse, (e, v) => e.Field.Pulse = v, false, "field");
            N("field.grid", "grid", 0, 1, 0.02, "the floor grid's strength", e => e.Field.Grid, (e, v) => e.Field.Grid = v, false, "field");
            Co("field.pad.color", "pad", "the slab under the pad", e => e.Field.Pad.Color, (e, s) => e.Field.Pad.Color = s, "all", false);
            B("field.pad.cap", "bottom cap", "close the slab's underside", e => e.Field.Pad.Cap, (e, b) => e.Field.Pad.Cap = b, "all");

            // ----------------------------------------------------- DEEP-FIELD --------
            _g = "DEEP-FIELD";
            // These deep-field paths begin with "sky." but sit in the DEEP-FIELD group, because
            // the group comes from _g and not from the path.
            N("sky.deepField.density", "density", 0, 3, 0.05, "the void starfield's density (seen when zoomed out)",
                e => e.Sky.DeepField.Density, (e, v) => e.Sky.DeepField.Density = v, false, "void");
            N("sky.deepField.clustering", "cluster", 0, 1, 0.02, "how clumped the void stars are",
                e => e.Sky.DeepField.Clustering, (e, v) => e.Sky.DeepField.Clustering = v, false, "void");
            N("sky.deepField.brightness", "bright", 0, 2, 0.05, "the void stars' brightness",
                e => e.Sky.DeepField.Brightness, (e, v) => e.Sky.DeepField.Brightness = v, false, "void");
            N("sky.deepField.size", "star sz", 0.4, 2.5, 0.05, "the void stars' size",
                e => e.Sky.DeepField.Size, (e, v) => e.Sky.DeepField.Size = v, false, "void");
            I("sky.deepField.nebCount", "nebulae", 0, 6, 1, "how many void nebulae",
                e => e.Sky.DeepField.NebCount, (e, v) => e.Sky.DeepField.NebCount = (int)v, "void", true);
            Hu("sky.deepField.nebHueA", "neb hue", "the first void nebula's hue (degrees)", e => e.Sky.DeepField.NebHueA, (e, v) => e.Sky.DeepField.NebHueA = v, "void");
            Hu("sky.deepField.nebHueB", "neb hue2", "the second void nebula's hue (degrees)", e => e.Sky.DeepField.NebHueB, (e, v) => e.Sky.DeepField.NebHueB = v, "void");
            Hu("sky.deepField.nebHueC", "neb hue3", "the third void nebula's hue (degrees)", e => e.Sky.DeepField.NebHueC, (e, v) => e.Sky.DeepField.NebHueC = v, "void");
            N("sky.deepField.nebBright", "neb br", 0, 2, 0.05, "the void nebulae's brightness",
                e => e.Sky.DeepField.NebBright, (e, v) => e.Sky.DeepField.NebBright = v, false, "void");

            // ---------------------------------------------------------- LIGHT ----------
            _g = "LIGHT";
            Co("light.keyColor", "key", "the key light's colour", e => e.Light.KeyColor, (e, s) => e.Light.KeyColor = s, "light", true);
            N("light.keyI", "key I", 0, 3, 0.05, "the key light's strength", e => e.Light.KeyI, (e, v) => e.Light.KeyI = v, true, "light");
            Co("light.ambColor", "ambient", "the ambient light's colour", e => e.Light.AmbColor, (e, s) => e.Light.AmbColor = s, "light", true);
            N("light.ambI", "amb I", 0, 2, 0.05, "the ambient light's strength", e => e.Light.AmbI, (e, v) => e.Light.AmbI = v, true, "light");
            Co("light.rimColor", "rim", "the rim light's colour", e => e.Light.RimColor, (e, s) => e.Light.RimColor = s, "light", true);
            N("light.rimI", "rim I", 0, 2.5, 0.05, "the rim light's strength (0 = off)", e => e.Light.RimI, (e, v) => e.Light.RimI = v, true, "light");
            // The top-level glow sits in the LIGHT group; ApplyPreset and ApplyTod both write it
            // alongside the light colours.
            N("glow", "glow", 0, 1.4, 0.02, "how much the glow twins shine", e => e.Glow, (e, v) => e.Glow = v, false, "all");

            // ---------------------------------------------------------- GRASS ----------
            _g = "GRASS";
            N("grass.coverage", "coverage", 0, 1, 0.02, "how much of the pad the grass carpet covers", e => e.Grass.Coverage, (e, v) => e.Grass.Coverage = v, false, "grass");
            N("grass.bladeH", "height", 0.3, 2.4, 0.05, "blade height", e => e.Grass.BladeH, (e, v) => e.Grass.BladeH = v, false, "grass");
            N("grass.bladeW", "width", 0.4, 2, 0.05, "blade width", e => e.Grass.BladeW, (e, v) => e.Grass.BladeW = v, false, "grass");
            N("grass.variance", "variance", 0, 1.6, 0.05, "how much the blades differ", e => e.Grass.Variance, (e, v) => e.Grass.Variance = v, false, "grass");
            Co("grass.color", "colour", "the grass tint (white = the kit's own colour)", e => e.Grass.Color, (e, s) => e.Grass.Color = s, "grass", false);

            // --------------------------------------------------------- CIRCUIT ---------
            _g = "CIRCUIT";
            B("circuit.on", "enabled", "glowing circuit traces on the ground", e => e.Circuit.On, (e, b) => e.Circuit.On = b, "circuit");
            Co("circuit.color", "colour", "the traces' colour", e => e.Circuit.Color, (e, s) => e.Circuit.Color = s, "circuit", false);
            N("circuit.density", "density", 0.2, 2.5, 0.05, "how many seeded traces (hand-drawn ones replace them)", e => e.Circuit.Density, (e, v) => e.Circuit.Density = v, false, "circuit");
            N("circuit.speed", "speed", 0, 3, 0.05, "how fast the pulses run along the traces", e => e.Circuit.Speed, (e, v) => e.Circuit.Speed = v, false, "circuit");

            // ----------------------------------------------------------- RIVER ---------
            _g = "RIVER";
            B("textRiver.on", "enabled", "a river of flowing code text", e => e.TextRiver.On, (e, b) => e.TextRiver.On = b, "river");
            Co("textRiver.color", "colour", "the river's colour", e => e.TextRiver.Color, (e, s) => e.TextRiver.Color = s, "river", false);
            // The 0.01 minimum means TrySet can never store 0 here: a request for 0 is clamped up
            // to 0.01.
            N("textRiver.speed", "speed", 0.01, 3, 0.05, "how fast the text flows (0.01 = nearly still; the app reads 0 as 1)", e => e.TextRiver.Speed, (e, v) => e.TextRiver.Speed = v, false, "river");
            N("textRiver.width", "width", 0.5, 4, 0.1, "the river's width", e => e.TextRiver.Width, (e, v) => e.TextRiver.Width = v, false, "river");

            // ------------------------------------------------------------ WEATHER --------
            _g = "WEATHER";
            // A Choice control, so TrySetText accepts only these three strings, compared exactly
            // and case-sensitively.
            Ch("weather.mode", "rain", new[] { "sim", "on", "off" }, "sim = the vale's own weather; on / off force it",
                e => e.Weather.Mode, (e, s) => e.Weather.Mode = s, "weather");
            // Negative values are allowed; TrySet clamps anything outside -1..1 to the nearer end.
            N("weather.wind", "wind", -1, 1, 0.05, "the wind (-1 left .. 1 right)", e => e.Weather.Wind, (e, v) => e.Weather.Wind = v, false, "weather");

            // ------------------------------------- the time of day (registered, not listed) ------------
            _g = "LIGHT";
            // Registered straight through Reg with listed = false, in the LIGHT group. A TrySet on
            // this path writes TodT alone; only ApplyTod also blends the sky and light.
            Reg(new Acc { Ctl = Mk(TodPath, "time of day", EnvKind.Float, 0, 1, 0.01, "0 night, 0.5 golden, 1 day", true, "sky"), GetE = e => e.TodT, SetE = (e, v) => e.TodT = v }, false);

            // ---------------------------------------------------------- BUDDY BODY ----
            _g = "BUDDY BODY";
            // The physics groups start here; every P call goes to the Phys list and is reached
            // through L.Phys.
            P("phys.buddyR", "body radius", 0.3, 2.5, 0.02, "how wide a buddy is for collisions", t => t.BuddyR, (t, v) => t.BuddyR = v);
            P("phys.buddyH", "body height", 1, 6, 0.1, "how tall a buddy is for collisions", t => t.BuddyH, (t, v) => t.BuddyH = v);
            P("phys.stepUp", "step up", 0.5, 6, 0.1, "the highest step a buddy climbs onto", t => t.StepUp, (t, v) => t.StepUp = v);

            // ------------------------------------------------------------ SOLID -------
            _g = "SOLID";
            P("phys.solidFactor", "radius x", 0.2, 1.5, 0.02, "a solid's blocking radius = its footprint x this", t => t.SolidFactor, (t, v) => t.SolidFactor = v);
            P("phys.solidMinR", "min radius", 0.1, 1.5, 0.02, "the smallest blocking radius of a solid", t => t.SolidMinR, (t, v) => t.SolidMinR = v);
            // isInt = true, so TrySet rounds, for example 2.5 to 3, and the (int) cast sees a
            // whole number.
            P("phys.deflectPasses", "passes", 1, 8, 1, "how many times a buddy slides round solids per step",
                t => t.DeflectPasses, (t, v) => t.DeflectPasses = (int)v, true);
            P("phys.brushTol", "brush tol", 0, 0.5, 0.01, "how far a buddy may brush a solid before it blocks", t => t.BrushTol, (t, v) => t.BrushTol = v);
            P("phys.backtrackSteps", "backtrack", 1, 8, 1, "how many steps back a buddy retreats when wedged",
                t => t.BacktrackSteps, (t, v) => t.BacktrackSteps = (int)v, true);

            // ------------------------------------------------------------ CLIMB -------
            _g = "CLIMB";
            P("phys.climbFactor", "top radius x", 0.3, 1.5, 0.02, "a climbable's top radius = its footprint x this", t => t.ClimbFactor, (t, v) => t.ClimbFactor = v);
            P("phys.climbEase", "climb ease", 1, 14, 0.5, "how smoothly a buddy rises onto a climbable", t => t.ClimbEase, (t, v) => t.ClimbEase = v);
            P("phys.climbMaxTop", "max top", 0, 10, 0.1, "kept in the file for a future wiring: the climb gate uses step up", t => t.ClimbMaxTop, (t, v) => t.ClimbMaxTop = v);

            // ------------------------------------------------------------ SOFT --------
            _g = "SOFT";
            P("phys.softFactor", "radius x", 0.5, 2, 0.02, "a soft plant's radius = its footprint x this", t => t.SoftFactor, (t, v) => t.SoftFactor = v);
            P("phys.softMinBendTop", "min top", 0, 1, 0.02, "plants shorter than this never bend", t => t.SoftMinBendTop, (t, v) => t.SoftMinBendTop = v);
            P("phys.bendMax", "bend max", 0, 1.2, 0.02, "the most a soft plant leans", t => t.BendMax, (t, v) => t.BendMax = v);
            P("phys.bendIn", "bend in", 1, 16, 0.5, "how fast a plant leans away", t => t.BendIn, (t, v) => t.BendIn = v);
            P("phys.bendOut", "spring back", 1, 12, 0.5, "how fast a plant springs back", t => t.BendOut, (t, v) => t.BendOut = v);

            // ------------------------------------------------------------ GRID --------
            _g = "GRID";
            // Registered as Float even though its step is 1, so TrySet keeps 7.3 as 7.3 rather
            // than rounding it to 7.
            P("phys.cell", "cell size", 2, 14, 1, "the collision lookup grid's cell size", t => t.Cell, (t, v) => t.Cell = v);
        }

        // ------------------------------------------------------------------ get / set (by path) ------------
        // rounds to the nearest 1/scale; the + 0 turns a -0 into 0
        static double Rd(double v, double scale) => Math.Floor(v * scale + 0.5) / scale + 0;
        /// <summary>
        /// Shared guard: TrySet and ApplyTod reject NaN and infinities with it before clamping,
        /// since clamping cannot repair them.
        /// </summary>
        static bool Fin(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>
        /// Reads a numeric value by path. Returns false, with v = 0, for a null layout or path, an
        /// unknown path, a missing Env or Phys block, a Color or Choice path (no numeric getter),
        /// or any exception from a getter.
        /// </summary>
        public static bool TryGet(ValeLayout L, string path, out double v)
        {
            // Set before the try so v is defined on every false return, including when a getter
            // throws.
            v = 0;
            try
            {
                if (L == null || path == null) return false;
                if (!_acc.TryGetValue(path, out var a)) return false;
                // Physics paths never fall back to L.Env, even when L.Phys is null.
                if (a.Phys)
                {
                    if (L.Phys == null || a.GetP == null) return false;
                    v = a.GetP(L.Phys);
                    return true;
                }
                // A null GetE marks a Color or Choice control; its value has to be read with
                // TryGetText.
                if (L.Env == null || a.GetE == null) return false;
                v = a.GetE(L.Env);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Writes a numeric value by path after coercing it to the control's kind and range;
        /// returns false without writing when anything is missing. It never creates L.Env or
        /// L.Phys.
        /// </summary>
        public static bool TrySet(ValeLayout L, string path, double v)
        {
            try
            {
                // NaN and infinities are refused outright, not clamped.
                if (L == null || path == null || !Fin(v)) return false;
                if (!_acc.TryGetValue(path, out var a)) return false;
                var c = a.Ctl;
                // Bools snap to 0 or 1 with no clamping; every other kind is clamped first. Colour
                // and Choice controls, whose range is 0..0 or an index span, get no further than
                // the missing SetE check below.
                double x = c.Kind == EnvKind.Bool ? (v >= 0.5 ? 1 : 0) : Math.Min(c.Max, Math.Max(c.Min, v));
                // Int rounds half up (7.5 becomes 8); other kinds keep four decimals, so 0.123456
                // becomes floor(1234.56 + 0.5) / 10000 = 0.1235.
                x = c.Kind == EnvKind.Int ? Math.Floor(x + 0.5) : Rd(x, 10000);
                x = Math.Min(c.Max, Math.Max(c.Min, x));  // the rounding can step past the bound
                // The clamp and rounding above are the same for both sides; only the target object
                // differs.
                if (a.Phys)
                {
                    if (L.Phys == null || a.SetP == null) return false;
                    a.SetP(L.Phys, x);
                    return true;
                }
                if (L.Env == null || a.SetE == null) return false;
                a.SetE(L.Env, x);
                return true;
            }
            catch (Exception) { return false; }
        }

        // colours and the buddy classes step away from the numeric accessors
        public static bool TryGetText(ValeLayout L, string path, out string s)
        {
            // Null on every false path, so callers can test s as well as the return value.
            s = null;
            try
            {
                if (L == null || path == null) return false;
                // "phys.class.<kind>" paths are not in the registry; they read the class for that
                // kind from the physics tune instead.
                if (ClassKind(path, out var kind))
                {
                    if (L.Phys == null) return false;
                    s = ValePhys.ClassOf(kind, L.Phys);
                    return true;
                }
                // Numeric paths have no GetEs, so they come back false here rather than as text.
                if (!_acc.TryGetValue(path, out var a) || a.GetEs == null || L.Env == null) return false;
                s = a.GetEs(L.Env);
                // A registered colour or choice that is still null counts as a failed read.
                return s != null;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Writes a colour, a choice or a class override by path. Each accepted value is checked or
        /// normalised first, and a rejected one leaves the target as it was.
        /// </summary>
        public static bool TrySetText(ValeLayout L, string path, string s)
        {
            try
            {
                // A null string is refused; the empty string is meaningful only for class paths,
                // where it clears the override.
                if (L == null || path == null || s == null) return false;
                if (ClassKind(path, out var kind))
                {
                    if (L.Phys == null) return false;
                    // "" and "default" both clear the override, so the kind returns to its derived
                    // class.
                    if (s == "" || s == "default") L.Phys.ClassOverride.Remove(kind);
                    else
                    {
                        // Unknown class names are refused before any change to the overrides.
                        if (!ValePhys.IsClass(s)) return false;
                        // writing the kind's derived default removes the override
                        if (ValePhys.DefaultClassOf(kind) == s) L.Phys.ClassOverride.Remove(kind);
                        // a new key at the cap is refused, leaving the overrides untouched
                        else
                        {
                            // An existing key can still be changed at the cap; only a 257th
                            // distinct kind is refused.
                            if (!L.Phys.ClassOverride.ContainsKey(kind) && L.Phys.ClassOverride.Count >= 256) return false;
                            L.Phys.ClassOverride[kind] = s;
                        }
                    }
                    return true;
                }
                // Only string-backed controls get past here; numeric paths have no SetEs.
                if (!_acc.TryGetValue(path, out var a) || a.SetEs == null || L.Env == null) return false;
                var c = a.Ctl;
                // Colours are stored normalised: "#AbC" is written as "#aabbcc".
                if (c.Kind == EnvKind.Color)
                {
                    var norm = NormColor(s);
                    if (norm == null) return false;
                    a.SetEs(L.Env, norm);
                    return true;
                }
                // Choices must match an entry exactly: "Clouds" is refused for sky.pattern, which
                // lists "clouds".
                if (c.Kind == EnvKind.Choice)
                {
                    if (Array.IndexOf(c.Choices, s) < 0) return false;
                    a.SetEs(L.Env, s);
                    return true;
                }
                // Reached only by a string-backed control that is neither Colour nor Choice.
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Callers pass a non-null path. A "phys.class." prefix followed by a name IsKind rejects
        /// returns false, and the path then fails the registry lookup, since no registered path
        /// starts this way.
        /// </summary>
        static bool ClassKind(string path, out string kind)
        {
            kind = null;
            if (!path.StartsWith("phys.class.", StringComparison.Ordinal)) return false;
            // 11 is the length of "phys.class.", so the remainder is the kind name.
            kind = path.Substring(11);
            return ValeLayoutJson.IsKind(kind);
        }

        /// <summary>The colour as lowercased hex (#rgb -> #rrggbb); null when it is not a colour.</summary>
        public static string NormColor(string s)
        {
            // Whatever IsColor rejects, including null, gives null; TrySetText treats that as a
            // failed write.
            if (!ValeLayoutJson.IsColor(s)) return null;
            s = s.ToLowerInvariant();
            // A four-character value is the short #rgb form, each digit doubled: "#f0a" becomes
            // "#ff00aa". Other accepted lengths are only lowercased.
            if (s.Length == 4) s = "#" + s[1] + s[1] + s[2] + s[2] + s[3] + s[3];
            return s;
        }

        /// <summary>
        /// Replaces the whole tune object, so every physics value and class override reverts
        /// together to what a new PhysTune holds.
        /// </summary>
        public static void ResetPhys(ValeLayout L) { if (L != null) L.Phys = new PhysTune(); }
        // adds 1 to the nebula seed, kept within 0..1e9
        public static void ReseedNebula(ValeEnv E)
        {
            // A negative seed is clamped to 0 after the increment (-5 gives -4, then 0), and a
            // seed already at 1e9 stays at 1e9.
            if (E != null && E.Sky != null && E.Sky.Neb != null)
                E.Sky.Neb.Seed = Math.Min(1000000000, Math.Max(0, E.Sky.Neb.Seed + 1));
        }

        // --- light presets: key / ambient / rim colours and strengths plus glow ---
        static LP Lp(string key, double keyI, string amb, double ambI, string rim, double rimI, double glow)
            => new LP { KeyColor = key, KeyI = keyI, AmbColor = amb, AmbI = ambI, RimColor = rim, RimI = rimI, Glow = glow };

        /// <summary>
        /// One light preset: three colours, their three strengths, and the glow.
        /// </summary>
        sealed class LP { public string KeyColor, AmbColor, RimColor; public double KeyI, AmbI, RimI, Glow; }

        /// <summary>
        /// The five cases match LIGHT_PRESETS; matching is exact, so "Neon" falls to default and
        /// gives null.
        /// </summary>
        static LP PresetOf(string name)
        {
            switch (name)
            {
                case "studio": return Lp("#fff4e0", 1.6, "#c8d6e4", 0.95, "#bfe0ff", 0.4, 0.3);
                case "sunset": return Lp("#ffbf7a", 1.8, "#a8785a", 0.65, "#ff9a6a", 0.8, 0.6);
                case "neon": return Lp("#7ab8ff", 1.0, "#2a3558", 0.55, "#e07aff", 1.4, 1.2);
                case "noir": return Lp("#cfd8e4", 0.9, "#1c2430", 0.35, "#8fb8e0", 1.0, 0.5);
                case "holo": return Lp("#9ff0dc", 1.3, "#28503f", 0.8, "#53e6ff", 0.9, 1.0);
                default: return null;
            }
        }

        /// <summary>
        /// Writes only the six light fields and Glow, leaving sky, TodT and the cycle slots alone.
        /// A later ApplyTod with both slots present overwrites these same values.
        /// </summary>
        public static void ApplyPreset(ValeEnv E, string preset)
        {
            // A null preset is turned away here, before the switch.
            var p = preset != null ? PresetOf(preset) : null;
            if (E == null || p == null) return;
            // The light block is created if missing; the env itself is not.
            if (E.Light == null) E.Light = new LightEnv();
            E.Light.KeyColor = p.KeyColor; E.Light.KeyI = p.KeyI;
            E.Light.AmbColor = p.AmbColor; E.Light.AmbI = p.AmbI;
            E.Light.RimColor = p.RimColor; E.Light.RimI = p.RimI;
            E.Glow = p.Glow;
        }

        // a copy of the sky fields a cycle slot carries (colours, brightness, pattern, nebula, stars)
        static SkyEnv CycleSky(SkyEnv s) => new SkyEnv
        {
            Top = s.Top, Mid = s.Mid, Horiz = s.Horiz, DomeBright = s.DomeBright, Pattern = s.Pattern,
            Neb = new NebEnv
            {
                Count = s.Neb.Count, Density = s.Neb.Density, Softness = s.Neb.Softness,
                HueA = s.Neb.HueA, HueB = s.Neb.HueB, HueC = s.Neb.HueC, Seed = s.Neb.Seed,
            },
            Stars = new StarsEnv
            {
                Count = s.Stars.Count, Brightness = s.Stars.Brightness, Size = s.Stars.Size,
                Twinkle = s.Stars.Twinkle,
            },
        };

        /// <summary>
        /// A fresh object, so later edits to the live light do not reach a captured slot.
        /// </summary>
        static LightEnv CloneLight(LightEnv l) => new LightEnv
        {
            KeyColor = l.KeyColor, KeyI = l.KeyI, AmbColor = l.AmbColor,
            AmbI = l.AmbI, RimColor = l.RimColor, RimI = l.RimI,
        };

        // stores the current sky / light / glow into the night, golden or day slot
        public static void CaptureCycle(ValeEnv E, string which)
        {
            // CycleSky also reads E.Sky.Neb and E.Sky.Stars, so those need to be present as well.
            if (E == null || E.Sky == null || E.Light == null) return;
            // Only these three exact lowercase names are slots; anything else is ignored.
            if (which != "night" && which != "golden" && which != "day") return;
            // Replaces any earlier look in the slot. Sky fields outside CycleSky's copy (city,
            // atmosphere, deep field) are not stored.
            E.Cycles[which] = new CycleLook
            {
                Sky = CycleSky(E.Sky),
                Light = CloneLight(E.Light),
                Glow = E.Glow,
            };
        }

        // night -> golden over t 0..0.5, golden -> day over t 0.5..1; nothing changes while a slot is missing
        public static void ApplyTod(ValeEnv E, double t)
        {
            // A non-finite t changes nothing, not even TodT.
            if (E == null || !Fin(t)) return;
            t = Math.Min(1, Math.Max(0, t));
            // TodT is written before the slot check, so it records t even when the blend below is
            // skipped.
            E.TodT = t;
            CycleLook a = null, b = null;
            double f = 0;
            E.Cycles.TryGetValue("night", out var night);
            E.Cycles.TryGetValue("golden", out var gold);
            E.Cycles.TryGetValue("day", out var day);
            // t = 0.3 blends night into golden with f = 0.6; t = 0.75 blends golden into day with
            // f = 0.5. At t = 0.5, f = 1, giving the golden look.
            if (t <= 0.5) { a = night; b = gold; f = t / 0.5; }
            else { a = gold; b = day; f = (t - 0.5) / 0.5; }
            // Both ends of the active half must exist; the other half's slot does not matter.
            if (a == null || b == null) return;
            // Sky, light and glow are each blended only when both slots carry that part; a missing
            // part leaves the current value as it is.
            if (a.Sky != null && b.Sky != null && E.Sky != null) LerpSky(a.Sky, b.Sky, f, E.Sky);
            if (a.Light != null && b.Light != null && E.Light != null)
            {
                E.Light.KeyColor = LerpHex(a.Light.KeyColor, b.Light.KeyColor, f);
                E.Light.KeyI = Lerp(a.Light.KeyI, b.Light.KeyI, f);
                E.Light.AmbColor = LerpHex(a.Light.AmbColor, b.Light.AmbColor, f);
                E.Light.AmbI = Lerp(a.Light.AmbI, b.Light.AmbI, f);
                E.Light.RimColor = LerpHex(a.Light.RimColor, b.Light.RimColor, f);
                E.Light.RimI = Lerp(a.Light.RimI, b.Light.RimI, f);
            }
            // Glow is optional in a slot, so a look captured without it leaves the current glow
            // alone.
            if (a.Glow.HasValue && b.Glow.HasValue) E.Glow = Lerp(a.Glow.Value, b.Glow.Value, f);
        }

        /// <summary>
        /// Not clamped: f outside 0..1 would extrapolate, and ApplyTod keeps f within 0..1 by
        /// clamping t first.
        /// </summary>
        static double Lerp(double a, double b, double f) => a + (b - a) * f;
        // rounds half up
        static int LerpI(int a, int b, double f) => (int)Math.Floor(Lerp(a, b, f) + 0.5);
        /// <summary>
        /// Writes into o's existing Neb and Stars objects, so o must already have both; a and b
        /// need Neb and Stars too.
        /// </summary>
        static void LerpSky(SkyEnv a, SkyEnv b, double f, SkyEnv o)
        {
            o.Top = LerpHex(a.Top, b.Top, f);
            o.Mid = LerpHex(a.Mid, b.Mid, f);
            o.Horiz = LerpHex(a.Horiz, b.Horiz, f);
            o.DomeBright = Lerp(a.DomeBright, b.DomeBright, f);
            // Pattern and twinkle cannot be blended, so they switch at the midpoint: below f = 0.5
            // they come from a, from 0.5 on from b.
            o.Pattern = f < 0.5 ? a.Pattern : b.Pattern;
            // Counts round half up: from night's 19 nebulae to golden's 7 at f = 0.6 gives 19 -
            // 7.2 = 11.8, floor(12.3) = 12.
            o.Neb.Count = LerpI(a.Neb.Count, b.Neb.Count, f);
            o.Neb.Density = Lerp(a.Neb.Density, b.Neb.Density, f);
            o.Neb.Softness = Lerp(a.Neb.Softness, b.Neb.Softness, f);
            o.Neb.HueA = Lerp(a.Neb.HueA, b.Neb.HueA, f);
            o.Neb.HueB = Lerp(a.Neb.HueB, b.Neb.HueB, f);
            o.Neb.HueC = Lerp(a.Neb.HueC, b.Neb.HueC, f);
            // The seed is interpolated like a count, so a blend between two different seeds passes
            // through the seeds in between.
            o.Neb.Seed = LerpI(a.Neb.Seed, b.Neb.Seed, f);
            o.Stars.Count = LerpI(a.Stars.Count, b.Stars.Count, f);
            o.Stars.Brightness = Lerp(a.Stars.Brightness, b.Stars.Brightness, f);
            o.Stars.Size = Lerp(a.Stars.Size, b.Stars.Size, f);
            o.Stars.Twinkle = f < 0.5 ? a.Stars.Twinkle : b.Stars.Twinkle;
        }

        // mixes two hex colours in linear light (ValeMath.HexToLinear / LinearToSrgb)
        public static string LerpHex(string a, string b, double f)
        {
            // Each colour is first turned into linear-light components, which are mixed channel by
            // channel.
            ValeMath.HexToLinear(a, out double ar, out double ag, out double ab);
            ValeMath.HexToLinear(b, out double br, out double bg, out double bb);
            // The result is always "#" followed by six lowercase hex digits, since each channel is
            // clamped before formatting.
            return "#" + Byte(Lerp(ar, br, f)) + Byte(Lerp(ag, bg, f)) + Byte(Lerp(ab, bb, f));
        }
        /// <summary>
        /// Converts back to sRGB, clamps to 0..1, scales to 0..255 rounding half up, then formats
        /// as two lowercase hex digits.
        /// </summary>
        static string Byte(double lin)
            => ((int)Math.Floor(Math.Min(1, Math.Max(0, ValeMath.LinearToSrgb(lin))) * 255 + 0.5)).ToString("x2", CultureInfo.InvariantCulture);

        // --- the fresh env: the built-in defaults ---
        public static ValeEnv DefaultEnv()
        {
            // TodT = 1 is full day, and the top-level sky, light and glow below match the "day"
            // slot field for field.
            var E = new ValeEnv { Glow = 0.35, TodT = 1 };
            E.Sky = new SkyEnv
            {
                Top = "#7fb0d4", Mid = "#a8cbe4", Horiz = "#d8ecf2",
                DomeBright = 1, Pattern = "gradient", City = false,
                Atmos = new AtmosEnv { Stars = 2.5, Planets = 6, CodeRain = 0 },
                Neb = new NebEnv { Count = 7, Density = 0.2, Softness = 0.55, HueA = 286, HueB = 196, HueC = 320, Seed = 0 },
                Stars = new StarsEnv { Count = 200, Brightness = 0.15, Size = 1, Twinkle = 0 },
            };
            // These pad sizes are what DefaultEnvFor starts from before any widening.
            E.Terrain = new TerrainEnv { W = 64, D = 44, Cz = -22, Shape = "rect", CornerR = 0.1, Roughness = 1, Height = 0, Ground = "#8fbf8a", Material = "lambert", Edge = "slab" };
            E.Field = new FieldEnv { Style = "energy", CornerR = 0, Height = 6, Color = "#58a8fe", Opacity = 0.1, Pulse = 0, Grid = 0.3, Pad = new PadEnv { Color = "#1e2a33", Cap = true } };
            E.Light = new LightEnv { KeyColor = "#fff4e0", KeyI = 1.5, AmbColor = "#bfd0e0", AmbI = 0.85, RimColor = "#bfe0ff", RimI = 0 };
            // Coverage 0 means no grass carpet at first, though the blade settings are already
            // filled in.
            E.Grass = new GrassEnv { Coverage = 0, Density = 1, BladeH = 1.45, BladeW = 1.35, Color = "#ffffff", Variance = 1.6 };
            E.Circuit = new CircuitEnv { On = false, Density = 0.2, Color = "#516fe6", Speed = 0, Style = "traces" };
            E.TextRiver = new TextRiverEnv();
            E.Weather = new WeatherEnv { Mode = "sim", Wind = 0 };
            // the built-in night/golden/day looks
            E.Cycles["night"] = new CycleLook
            {
                Sky = new SkyEnv
                {
                    Top = "#000633", Mid = "#00010a", Horiz = "#000485", DomeBright = 0.3, Pattern = "gradient",
                    Neb = new NebEnv { Count = 19, Density = 0.16, Softness = 0.55, HueA = 286, HueB = 196, HueC = 320, Seed = 0 },
                    Stars = new StarsEnv { Count = 500, Brightness = 0.38, Size = 0.4, Twinkle = 0 },
                },
                Light = new LightEnv { KeyColor = "#9fb8dd", KeyI = 0.85, AmbColor = "#2a3c58", AmbI = 0.6, RimColor = "#4a6a95", RimI = 0 },
                Glow = 1,
            };
            // Golden is the midpoint look: ApplyTod arrives at it exactly at t = 0.5.
            E.Cycles["golden"] = new CycleLook
            {
                Sky = new SkyEnv
                {
                    Top = "#7a5f9e", Mid = "#c98d5e", Horiz = "#f2d9a8", DomeBright = 1, Pattern = "gradient",
                    Neb = new NebEnv { Count = 7, Density = 0.45, Softness = 0.55, HueA = 286, HueB = 196, HueC = 320, Seed = 0 },
                    Stars = new StarsEnv { Count = 200, Brightness = 0.35, Size = 1, Twinkle = 0 },
                },
                Light = new LightEnv { KeyColor = "#ffd9a0", KeyI = 1.7, AmbColor = "#b08a68", AmbI = 0.7, RimColor = "#ffcf9a", RimI = 0 },
                Glow = 0.55,
            };
            // The day slot repeats the top-level values above, so capturing "day" straight away
            // stores the same look.
            E.Cycles["day"] = new CycleLook
            {
                Sky = new SkyEnv
                {
                    Top = "#7fb0d4", Mid = "#a8cbe4", Horiz = "#d8ecf2", DomeBright = 1, Pattern = "gradient",
                    Neb = new NebEnv { Count = 7, Density = 0.2, Softness = 0.55, HueA = 286, HueB = 196, HueC = 320, Seed = 0 },
                    Stars = new StarsEnv { Count = 200, Brightness = 0.15, Size = 1, Twinkle = 0 },
                },
                Light = new LightEnv { KeyColor = "#fff4e0", KeyI = 1.5, AmbColor = "#bfd0e0", AmbI = 0.85, RimColor = "#bfe0ff", RimI = 0 },
                Glow = 0.35,
            };
            // The Cycles dictionary is filled in place, so the env comes back with all three slots
            // ready for ApplyTod.
            return E;
        }

        // the default env for a saved vale: when a placed object lies off the default pad, the pad is
        // re-centred on z and only widened (capped at 160 x 120) so it can hold all of them; a pad that
        // already holds every object comes back untouched.
        public static ValeEnv DefaultEnvFor(ValeLayout L)
        {
            // Always starts from a fresh default env, so the layout's own env is neither read nor
            // changed.
            var E = DefaultEnv();
            // L.Placed must be non-null; an empty list keeps the default pad.
            if (L == null || L.Placed.Count == 0) return E;
            var t = E.Terrain;
            var wd = ValeMath.WorldOf(t);
            // Stays true only while every placed object lies inside the default footprint with
            // margin 0.
            bool rest = true;
            double x0 = double.MaxValue, x1 = double.MinValue, z0 = double.MaxValue, z1 = double.MinValue;
            // Null entries are skipped for both the bounds and the footprint test.
            for (int i = 0; i < L.Placed.Count; i++)
            {
                var p = L.Placed[i];
                if (p == null) continue;
                if (p.X < x0) x0 = p.X;
                if (p.X > x1) x1 = p.X;
                if (p.Z < z0) z0 = p.Z;
                if (p.Z > z1) z1 = p.Z;
                // The footprint test uses the unchanged default terrain, since t is modified only
                // after the loop.
                if (!ValeMath.InFoot(t, wd, p.X, p.Z, 0)) rest = false;
            }
            // x0 > x1 means no non-null object was seen, so there are no bounds to fit.
            if (rest || x0 > x1) return E;
            // Cz: the z span's mid, rounded and clamped to -50..0; W/D reach the farthest object plus 3
            double cz = Math.Floor((z0 + z1) / 2 + 0.5);
            cz = Math.Min(0, Math.Max(-50, cz));
            // Width is measured from x = 0 because the pad is not moved on x: in that example gx =
            // 70, so W = 2 * ceil(73) = 146.
            double gx = Math.Max(Math.Abs(x0), Math.Abs(x1));
            // Depth is measured from the new centre: in that example gz = 25, so D = max(44, 2 *
            // 28) = 56.
            double gz = Math.Max(Math.Abs(z0 - cz), Math.Abs(z1 - cz));
            // Max with the current size means the pad only grows; Min keeps it within the 160 and
            // 120 caps shared with the terrain controls, even when that leaves objects outside.
            t.W = Math.Min(160, Math.Max(t.W, 2 * Math.Ceiling(gx + 3)));
            t.D = Math.Min(120, Math.Max(t.D, 2 * Math.Ceiling(gz + 3)));
            t.Cz = cz;
            return E;
        }
    }
}
