/*
 * Turns a phase key into a running Phase. The static constructor fills All with one PhaseInfo row
 * per key (texts, pool, family, sense flags, palette), then fills Factories with a constructor per
 * key, so both registries are complete before any PhaseCatalog member is first used. Make looks a
 * key up in both, builds a fresh phase, and attaches its row and part words. SubOf later writes
 * those part words into the row's sub line. Phase is the base each built phase derives from, with
 * default no-op input hooks, and ScanBot holds the scripted pointer state and sense values handed
 * to AutoPlay.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Buddies.Core;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>
    /// One catalog row per key, written only by Px or Pb below; Icon is set equal to Pool there,
    /// and Fam records which of the two builders wrote the row.
    /// </summary>
    public sealed class PhaseInfo
    {
        public string Key, Title, Sub, Instr, Part, Accent, Pool, Icon;
        public Family Fam;
        /// <summary>
        /// Which sense machines the phase reads; all three are false unless the builder call passes
        /// them.
        /// </summary>
        public bool UsesMic, UsesCam, UsesMot;
        /// <summary>
        /// Px rows get a palette derived from Accent by PalOf; Pb rows carry an explicit one.
        /// </summary>
        public ScenePal Pal;
    }

    /// <summary>
    /// Placement of the shared cluster body for the current phase; a phase hands one out through
    /// Phase.Cluster.
    /// </summary>
    public struct ClusterHint
    {
        public bool Visible;   // draw the shared cluster body?
        public float Cx, Cy, S; // local coords + radius, in the stage's 300-unit local space
        public float Dim;       // 0..1 suppression of the shared body's own geometry
        /// <summary>
        /// Ambient and Hidden share the same centre and radius and differ only in Visible and Dim,
        /// so switching between them does not move the body.
        /// </summary>
        public static ClusterHint Ambient { get { return new ClusterHint { Visible = true, Cx = 150f, Cy = 142.6f, S = 30f, Dim = .50f }; } }
        public static ClusterHint Hidden { get { return new ClusterHint { Visible = false, Cx = 150f, Cy = 142.6f, S = 30f, Dim = 0f }; } }
        /// <summary>
        /// The only builder that takes a custom position; it sets Visible to true on every call.
        /// </summary>
        public static ClusterHint At(float cx, float cy, float s, float dim) { return new ClusterHint { Visible = true, Cx = cx, Cy = cy, S = s, Dim = dim }; }
    }

    /// <summary>
    /// One ported phase: its scene, its logic and its progress. Parts names
    /// the fragment word(s) it is played for; that is rendering text only.
    /// </summary>
    public abstract class Phase
    {
        /// <summary>
        /// Make sets this from the All row; a phase built by invoking its factory directly has null
        /// here, and Key and Accent then fall back.
        /// </summary>
        public PhaseInfo Info;
        public IScanContext R;
        public bool Resist;
        /// <summary>
        /// Never null after construction; Make replaces it with a copy of the caller's words or
        /// with the row's Part, and SubOf reads its first two entries.
        /// </summary>
        public string[] Parts = new string[0];
        public float Prog;
        public float Need = 1f;
        public bool Done;
        public string SwapTo; // non-null = transmute this phase into that key

        /// <summary>
        /// Shorthands for angle maths in subclasses; TAU is a full turn in radians.
        /// </summary>
        protected const float PI = Mathf.PI, TAU = Mathf.PI * 2f;
        /// <summary>
        /// Falls back to the concrete type name when no row is attached, so a PbRock built outside
        /// Make reports "PbRock".
        /// </summary>
        public string Key { get { return Info == null ? GetType().Name : Info.Key; } }
        /// <summary>
        /// Falls back to a fixed colour string when no row is attached.
        /// </summary>
        public string Accent { get { return Info == null ? "#8fb8ff" : Info.Accent; } }

        /// <summary>Called ONCE when the phase becomes the current one.</summary>
        public virtual void Enter() { }
        public abstract void Tick(float dt);
        public abstract void Draw(StageCanvas c, float t);
        /// <summary>Drives the phase with a scripted player.</summary>
        public abstract void AutoPlay(ScanBot bot, float t, float dt);

        // --- pointer, gesture and drag input ---
        public virtual void Pointer(float x, float y, PtrKind kind) { }
        /// <summary>
        /// The input hooks default to doing nothing, so a phase overrides only the ones its gesture
        /// uses; Points receives the whole set of touch points in one call.
        /// </summary>
        public virtual void Points(IList<Vector2> pts, PtrKind kind) { }
        public virtual void Gesture(char dir) { }
        /// <summary>Extra sprites to draw. -1 = the default.</summary>
        public virtual int FxCount { get { return -1; } }
        /// <summary>
        /// Default effect anchor, in the same 300-unit local space as ClusterHint.
        /// </summary>
        public virtual Vector2 FxXY { get { return new Vector2(150f, 139.5f); } }
        /// <summary>Where this phase's block sits, for the shared cluster body.</summary>
        public virtual ClusterHint Cluster { get { return ClusterHint.Ambient; } }
        /// <summary>Near-miss feedback.</summary>
        public virtual bool Boost(float frac) { return false; }
        /// <summary>Mild wrongness penalty.</summary>
        public virtual int Harm { get { return 0; } }
    }

    /// <summary>
    /// A scripted player for AutoPlay: a main pointer, extra touch points and
    /// the sense values it feeds.
    /// </summary>
    public sealed class ScanBot
    {
        /// <summary>
        /// Down with X and Y form the main pointer: Press sets all three, MoveTo only moves, and
        /// Release lifts.
        /// </summary>
        public bool Down;
        public float T0, A, B;
        public int Step;
        /// <summary>
        /// Readonly, so the same SenseValues instance lasts as long as the bot, and a held
        /// reference keeps seeing later values.
        /// </summary>
        public readonly SenseValues V = new SenseValues();
        /// <summary>
        /// The starting pointer position; Reset restores exactly these values.
        /// </summary>
        public float X = 150f, Y = 155f;
        public readonly List<Vector2> Extra = new List<Vector2>();

        public void Press(float x, float y) { Down = true; X = x; Y = y; }
        public void MoveTo(float x, float y) { X = x; Y = y; }
        /// <summary>
        /// Also drops every extra touch point, so a later Press starts with only the main pointer.
        /// </summary>
        public void Release() { Down = false; Extra.Clear(); }
        /// <summary>
        /// Returns each mutable field to its initial value, except V, whose readings are left as
        /// they were.
        /// </summary>
        public void Reset()
        {
            Down = false;
            Extra.Clear();
            T0 = 0f; A = 0f; B = 0f;
            Step = 0;
            X = 150f; Y = 155f;
        }
    }

    /// <summary>
    /// Builds a phase from its key and parts, from two registries: the
    /// factories and the PhaseInfo rows.
    /// </summary>
    public static class PhaseCatalog
    {
        /// <summary>
        /// Fragment words used as part words; each Pb row takes one of these as its Part, while Px
        /// rows carry their own word.
        /// </summary>
        public const string FRAG_MIC = "PULSE", FRAG_CAM = "LUMEN", FRAG_MOT = "LATTICE",
                            FRAG_TCH = "WARMTH", FRAG_SEAM = "SEAM";
        /// <summary>
        /// All and Factories share the same keys; Make and the plan check both need a key present
        /// in both. Each key registered below has both a row and a factory.
        /// </summary>
        public static readonly Dictionary<string, PhaseInfo> All = new Dictionary<string, PhaseInfo>();
        public static readonly Dictionary<string, Func<Phase>> Factories = new Dictionary<string, Func<Phase>>();
        /// <summary>
        /// Key pools by sense: each list holds exactly the six keys whose row has that pool, mixing
        /// Px and Pb keys.
        /// </summary>
        public static readonly string[] MIC = { "hold", "mic_pitch", "mic_clap", "mic_echo", "lullaby", "hush" };
        public static readonly string[] CAM = { "cam_light", "cam_motion", "cam_color", "cam_shadow", "sunbeam", "firstlight" };
        public static readonly string[] MOT = { "mot_tilt", "mot_shake", "mot_flip", "mot_orbit", "rock", "still" };
        public static readonly string[] TCH = { "tch_pin", "tch_swipe", "sigil", "tch_weave", "soothe", "tuck" };
        /// <summary>
        /// Each fallback key is a row with pool "tch" and no sense flags set, so it needs no
        /// microphone, camera or motion machine.
        /// </summary>
        public static readonly string[] FALLBACK = { "pulse", "cradle", "tuck", "soothe" };

        /// <summary>
        /// Rows first, then factories. Each builder writes through the indexer, so a repeated key
        /// would silently replace the earlier row rather than throw.
        /// </summary>
        static PhaseCatalog()
        {
            // A positional true after the accent is the mic flag; the camera and motion flags are
            // passed by name.
            Px("hold", "mic", "RESONANCE CHAMBER", "Atmospheric Vibration Lock", "BLOW into the mic / hold to keep the level in the band", "RESONATOR", "#ffcc00", true);
            Px("mic_pitch", "mic", "FREQUENCY LOCK", "Harmonic Pitch Alignment", "HUM or WHISTLE to raise your pitch into the moving band", "OSCILLATOR", "#ffb454", true);
            Px("mic_clap", "mic", "ACOUSTIC STRIKE", "Transient Impulse Capture", "CLAP or SNAP the instant a ring locks the target", "IMPACTOR", "#ff8a3f", true);
            Px("mic_echo", "mic", "ECHO CASCADE", "Rhythmic Impulse Return", "CLAP or TAP each time the orb lands in the strike window", "ECHOPLEX", "#ffa04a", true);
            Px("cam_light", "cam", "LIGHT SIPHON", "Photonic Flux Harvest", "COVER / UNCOVER the camera to match the luminance band", "OPTIC", "#aa44ff", cam: true);
            Px("cam_motion", "cam", "FLUX FIELD", "Optical Motion Agitation", "WAVE a hand across the lens / sweep the phone", "FIELD", "#8b5cf6", cam: true);
            Px("cam_color", "cam", "SPECTRUM HUNT", "Chromatic Resonance", "POINT the camera at the colour the substrate demands", "PRISM", "#d83bd8", cam: true);
            Px("cam_shadow", "cam", "SHADOW PULSE", "Luminance State Matching", "COVER or EXPOSE the lens to match the demanded shadow state", "IRIS", "#c05cff", cam: true);
            Px("mot_tilt", "mot", "GRAVITY WELL", "Inertial Vector Steering", "TILT the phone to roll the core into the ring", "FRAME", "#7c6cff", mot: true);
            Px("mot_shake", "mot", "KINETIC CHARGE", "Accelerometric Capacitor", "SHAKE to charge -- keep it in the green, do not overload", "CAPACITOR", "#5b8cff", mot: true);
            Px("mot_flip", "mot", "GIMBAL LOCK", "Axial Alignment", "ROTATE / FLIP the phone to align the gimbal", "GYRO", "#3f6dff", mot: true);
            Px("mot_orbit", "mot", "ORBIT SLING", "Centripetal Vector Harvest", "STIR the phone flat in steady circles (like swirling a glass) -- or DRAG your finger around the ring", "ROTOR", "#6c8cff", mot: true);
            Px("tch_pin", "tch", "LATTICE PIN", "Multi-point Surface Bind", "HOLD all nodes at once (multi-touch) -- or tap each to pin", "PLATING", "#44ccff");
            Px("tch_swipe", "tch", "VECTOR CARVE", "Directional Gesture Etch", "SWIPE the vector combo shown on screen", "ETCHING", "#3bd6e6");
            Px("sigil", "tch", "SIGIL TRACE", "Surface Pinch-Field Resonance", "TRACE the sigil -- connect the nodes in order", "CIRCUIT", "#44ccff");
            Px("tch_weave", "tch", "PULSE WEAVER", "Reflex Node Chase", "TAP the lit node before its ring collapses", "WEAVE", "#3fd0d6");
            Px("signal", "sig", "SIGNAL TRIANGULATION", "Decoding Substrate Telemetry", "Each chip shows a BAND letter + a signal number. TAP only the chips whose band matches the target and whose signal is at or above the number shown. Wrong taps add noise.", "CORE", "#2563ff");
            Px("breach", "fin", "SYNTHESIS BREACH", "Harvesting Final Entropy", "TAP RAPIDLY to contain the breach!", "BINDING", "#ff4444");
            Px("cryst", "fin", "CRYSTALLIZATION", "Vessel Bind - Finalizing Synthesis", "stabilizing the lattice...", "VESSEL", "#7c6cff");
            Px("idle", "idle", "RECALIBRATING", "Gathering fragments - planning vector", "stand by -- device is harvesting ambient entropy", "BUFFER", "#8aa0c0");
            // Pb sub lines hold %F (and, in fusion rows, %G), which SubOf replaces with the
            // phase's part words; each Pb Part is one of the FRAG_ words.
            Pb("lullaby", "mic", "LULLABY RESONANCE", "the %F fragment listens", "hum, or speak softly, and hold your voice inside the drifting band -- steadiness, not strikes", FRAG_MIC, "#8fb8ff",
               new ScenePal("#101c46", "#060a1e", "#4aa8ff", "#9d7cff", "#9fd0ff"), true);
            Pb("hush", "mic", "HUSH & SWELL", "the %F fragment breathes with you", "let your hum SWELL up to the bright line, then HUSH below the dim one -- three slow rounds of sound-breath", FRAG_MIC, "#a8ccff",
               new ScenePal("#1a1440", "#080a20", "#b06cff", "#4a90ff", "#cfa8ff"), true);
            Pb("pulse", "tch", "PULSE HOLD", "the %F fragment settles", "press and HOLD the ring -- breathe with it through three slow cycles; a steady hand, nothing more", FRAG_MIC, "#8fb8ff",
               new ScenePal("#0c2a4a", "#061426", "#46c8ff", "#7c9cff", "#9fd8ff"));
            Pb("sunbeam", "cam", "SUNBEAM CRADLE", "the %F fragment basks", "let gentle light fall on the camera and hold it inside the drifting band -- flooding or starving stresses the signal", FRAG_CAM, "#ffd9a0",
               new ScenePal("#2c1c0a", "#0a1424", "#ffce4a", "#ff9d5c", "#ffe2a0"), cam: true);
            Pb("firstlight", "cam", "FIRST LIGHT", "dawn reaches the %F fragment", "bring the light up SLOWLY -- dusk to dawn in four gentle steps; hold each new brightness until it takes", FRAG_CAM, "#ffcf8a",
               new ScenePal("#241a10", "#081020", "#ffb454", "#ff7ad0", "#ffd9b0"), cam: true);
            Pb("cradle", "tch", "DRIFT ALIGNMENT", "slow, and slower -- the %F fragment settles", "drag side to side -- sway the fragments in long gentle arcs and let them find their places; a jolt scatters them", FRAG_MOT, "#9fd0ff",
               new ScenePal("#0e2440", "#06101f", "#5b8cff", "#46e0a0", "#a8c8ff"));
            Pb("rock", "mot", "THE ROCKING CRADLE", "the %F fragment rides your hands", "tip the device slowly side to side -- rock them in long gentle arcs; a jolt scatters them", FRAG_MOT, "#9fd0ff",
               new ScenePal("#0e2440", "#06101f", "#5b8cff", "#46e0d0", "#a8c8ff"), mot: true);
            Pb("still", "mot", "STILL WATER", "the %F fragment settles through quiet", "hold the device perfectly still -- stillness itself is the gift; a jolt ripples it away", FRAG_MOT, "#7cd6d0",
               new ScenePal("#062c2a", "#04141f", "#46e0d0", "#7cd6ff", "#a0f0e0"), mot: true);
            Pb("soothe", "tch", "WARMTH TRACE", "warmth in circles -- the %F fragment glows", "stroke slow circles around the cluster -- warmth coaxes the fragments closer", FRAG_TCH, "#ffc9a0",
               new ScenePal("#2a140e", "#10081f", "#ff9d5c", "#ffd23f", "#ffc9a0"));
            Pb("tuck", "tch", "TUCKING IN", "a blanket of light for the %F fragment", "stroke slow lines DOWN across them -- smooth the light like a blanket, five gentle passes", FRAG_TCH, "#b8cbe6",
               new ScenePal("#1c1434", "#0a0f22", "#b06cff", "#7c9cff", "#d0b8ff"));
            // Fusion rows set two sense flags; here true, true sets UsesMic and UsesCam, and the
            // second part word fills %G.
            Pb("dawnchorus", "fus", "DAWN CHORUS", "two fragments braid -- %F and %G", "hum inside the band while gentle light falls on the camera -- song and sun together, braided", FRAG_MIC, "#ffe2b0",
               new ScenePal("#22203c", "#081226", "#ffd23f", "#4aa8ff", "#ffe2b0"), true, true);
            Pb("cradlesong", "fus", "CRADLE SONG", "two fragments braid -- %F and %G", "tip the device in slow arcs AND keep a soft song going -- rocked and sung to at once", FRAG_MIC, "#b0b8ff",
               new ScenePal("#161e44", "#080e24", "#9d7cff", "#46e0a0", "#c0c8ff"), true, mot: true);
            Pb("sunlitdrift", "fus", "SUNLIT DRIFT", "two fragments braid -- %F and %G", "tip the device in slow arcs while gentle light falls -- sway them through the sun", FRAG_CAM, "#ffd9b8",
               new ScenePal("#262008", "#081422", "#ffce4a", "#5b8cff", "#ffe0a8"), cam: true, mot: true);
            // compile is the key the induction plan requires as its last phase; its Part is the
            // seam word.
            Pb("compile", "fin", "THE COMPILE", "the fragments link from within", "the fragments reach for each other -- press and HOLD each glowing seam to link them into one program. rushing forces the build.", FRAG_SEAM, "#7cf0b0",
               new ScenePal("#0c2818", "#06101f", "#46e08a", "#ffd23f", "#a0f0c0"));
            // Runs after every row exists, so both registries are filled before the constructor
            // returns and before Make can be called.
            RegisterFactories();
        }

        /// <summary>
        /// Px rows: Fam is Family.Px and the palette is computed from the accent, so the same
        /// accent yields the same palette.
        /// </summary>
        static void Px(string key, string pool, string title, string sub, string instr,
                       string part, string accent, bool mic = false, bool cam = false, bool mot = false)
        {
            All[key] = new PhaseInfo
            {
                Key = key, Pool = pool, Title = title, Sub = sub, Instr = instr, Part = part,
                Accent = accent, Fam = Family.Px, UsesMic = mic, UsesCam = cam, UsesMot = mot,
                Pal = PalOf(accent), Icon = pool
            };
        }
        /// <summary>
        /// Pb rows: like Px, but Fam is Family.Pb and the caller's palette is stored as given.
        /// </summary>
        static void Pb(string key, string pool, string title, string sub, string instr,
                       string part, string accent, ScenePal pal, bool mic = false, bool cam = false, bool mot = false)
        {
            All[key] = new PhaseInfo
            {
                Key = key, Pool = pool, Title = title, Sub = sub, Instr = instr, Part = part,
                Accent = accent, Fam = Family.Pb, UsesMic = mic, UsesCam = cam, UsesMot = mot,
                Pal = pal, Icon = pool
            };
        }
        // A scene palette from an accent: two deep grounds from its hue, a
        // second accent from its rotated channels, and a lightened star.
        static ScenePal PalOf(string accent)
        {
            // RGBToHSV gives h, s and v in the range 0..1; h is scaled to degrees for Hex.Hsl
            // below.
            Color a = Hex.C(accent);
            float h, s, v;
            Color.RGBToHSV(a, out h, out s, out v);
            // Both grounds keep the accent's hue (bg1 shifted by 18 degrees) at low lightness,
            // with saturation capped: s = 1 gives .62 for bg0 (1 × .7 + .1 = .8, capped) and .5
            // for bg1.
            Color bg0 = Hex.Hsl(h * 360, Mathf.Min(.62f, s * .7f + .10f), .12f, 1), bg1 = Hex.Hsl(h * 360 + 18, Mathf.Min(.5f, s * .6f), .045f, 1);
            // Channels as integers from 0 to 255, for the rotation below.
            int r = Mathf.RoundToInt(a.r * 255f), g = Mathf.RoundToInt(a.g * 255f), bl = Mathf.RoundToInt(a.b * 255f);
            // Second accent: green + 40 becomes red, blue + 30 becomes green, red + 60 becomes
            // blue, each wrapped at 256; channels 255, 204, 0 give 244, 30, 59.
            var ab = new Color((g + 40) % 256 / 255f, (bl + 30) % 256 / 255f, (r + 60) % 256 / 255f);
            // The star is the accent passed through Hex.Lighten with 70; the accent string itself
            // is kept unchanged as a1.
            return new ScenePal(Hex.ToHex(bg0), Hex.ToHex(bg1), accent, Hex.ToHex(ab), Hex.ToHex(Hex.Lighten(a, 70)));
        }
        /// <summary>
        /// The single construction door. Null when the key has no factory or
        /// no PhaseInfo.
        /// </summary>
        public static Phase Make(string key, string[] parts)
        {
            // Returns null rather than throwing when either registry lacks the key.
            Func<Phase> f;
            PhaseInfo info;
            if (!Factories.TryGetValue(key, out f) || !All.TryGetValue(key, out info)) return null;
            // Each call runs the factory, so every Make returns a new instance with its own state.
            var p = f();
            p.Info = info;
            // Cloned so later changes to the caller's array do not reach the phase; null or empty
            // parts fall back to the row's single Part word.
            p.Parts = parts != null && parts.Length > 0 ? (string[])parts.Clone() : new[] { info.Part };
            return p;
        }
        /// <summary>The active part-word(s) switched into the sub line.</summary>
        public static string SubOf(Phase p)
        {
            // A missing row or word becomes an empty string, and words are lowercased. With Parts
            // {"PULSE"} and sub "the %F fragment listens" the result is "the pulse fragment
            // listens"; Px subs contain no markers and pass through unchanged.
            string s = p.Info != null ? p.Info.Sub : "";
            string f = p.Parts.Length > 0 ? p.Parts[0].ToLowerInvariant() : "";
            string g = p.Parts.Length > 1 ? p.Parts[1].ToLowerInvariant() : "";
            return s.Replace("%F", f).Replace("%G", g);
        }

        /// <summary>
        /// One entry per key, using the same strings as the rows; each lambda builds a fresh
        /// instance every time it is invoked.
        /// </summary>
        static void RegisterFactories()
        {
            Func<Phase> mk;
            mk = () => new PbCompile();
            Factories["compile"] = mk;
            mk = () => new PbCradle();
            Factories["cradle"] = mk;
            mk = () => new PbCradleSong();
            Factories["cradlesong"] = mk;
            mk = () => new PbDawnChorus();
            Factories["dawnchorus"] = mk;
            mk = () => new PbFirstLight();
            Factories["firstlight"] = mk;
            mk = () => new PbHush();
            Factories["hush"] = mk;
            mk = () => new PbLullaby();
            Factories["lullaby"] = mk;
            mk = () => new PbPulse();
            Factories["pulse"] = mk;
            mk = () => new PbRock();
            Factories["rock"] = mk;
            mk = () => new PbSoothe();
            Factories["soothe"] = mk;
            mk = () => new PbStill();
            Factories["still"] = mk;
            mk = () => new PbSunbeam();
            Factories["sunbeam"] = mk;
            mk = () => new PbSunlitDrift();
            Factories["sunlitdrift"] = mk;
            mk = () => new PbTuck();
            Factories["tuck"] = mk;
            mk = () => new PxBreach();
            Factories["breach"] = mk;
            mk = () => new PxCamColor();
            Factories["cam_color"] = mk;
            mk = () => new PxCamLight();
            Factories["cam_light"] = mk;
            mk = () => new PxCamMotion();
            Factories["cam_motion"] = mk;
            mk = () => new PxCamShadow();
            Factories["cam_shadow"] = mk;
            mk = () => new PxCryst();
            Factories["cryst"] = mk;
            mk = () => new PxHold();
            Factories["hold"] = mk;
            mk = () => new PxIdle();
            Factories["idle"] = mk;
            mk = () => new PxMicClap();
            Factories["mic_clap"] = mk;
            mk = () => new PxMicEcho();
            Factories["mic_echo"] = mk;
            mk = () => new PxMicPitch();
            Factories["mic_pitch"] = mk;
            mk = () => new PxMotFlip();
            Factories["mot_flip"] = mk;
            mk = () => new PxMotOrbit();
            Factories["mot_orbit"] = mk;
            mk = () => new PxMotShake();
            Factories["mot_shake"] = mk;
            mk = () => new PxMotTilt();
            Factories["mot_tilt"] = mk;
            mk = () => new PxSigil();
            Factories["sigil"] = mk;
            mk = () => new PxSignal();
            Factories["signal"] = mk;
            mk = () => new PxTchPin();
            Factories["tch_pin"] = mk;
            mk = () => new PxTchSwipe();
            Factories["tch_swipe"] = mk;
            mk = () => new PxTchWeave();
            Factories["tch_weave"] = mk;
        }
    }
}
