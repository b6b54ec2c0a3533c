/*
 * Draws timed "life" effects and applies temporary pose, light, eye and heart changes to resident
 * figures in the vale. Callers either start or refresh an act each frame (Link, Compile,
 * FirstExecution) or queue a one-frame pose request (Groom, Ill, Stance, Drink). Tick then runs
 * Frame once per frame, which works in a fixed order: it clears every Touch accumulator, opens the
 * glyph batches, resolves and draws each act, consumes the drink, groom, stance and illness
 * queues, closes the batches, and finally writes the accumulated Touch values into the views. An
 * act whose caller stops refreshing it fades, or plays its failure collapse, and is then returned
 * to a pool. Three exceptions in consecutive ticks switch the whole effect off.
 */
using System;
using System.Collections.Generic;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Evolution.View.Form;
using Buddies.Evolution.View.Live;
using Buddies.Evolution.View.Stage;
using Buddies.Habitat.Kit;
using UnityEngine;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;

namespace Buddies.Evolution.View {
    /// <summary>Life effects drawn over the residents in the vale: a link
    /// between two carriers (they step closer and lean in, their hearts glow,
    /// a code beam runs between them with a braid and rings of glyphs), a
    /// compile around a carrier, and a child's first execution with its sigil
    /// and a typed feed. Grooming, illness, drinking and stance poses are
    /// queued per frame and applied to the figures.</summary>
    public sealed class EvoLifeFx : IDisposable {
        /// <summary>
        /// Scale handed to LifeFeed.Place when the typed feed panel is positioned.
        /// </summary>
        private const float FEED_TEXEL = 0.017f;
        public const float GROOM_LEAN = 26f;
        public const float GROOMED_LEAN = 9f;
        public const float GROOM_NUZZLE = 3f;
        private const int GROOM_MOTES = 7;
        private const int GROOM_FAMILY = 5;
        public const float ILL_LEAN = 9f;
        /// <summary>
        /// GAP is the flat distance two linking carriers try to leave between themselves. At dist 6
        /// each would step (6 - 2.6) / 2 = 1.7, but LinkReach caps this at 1.2, which leaves 3.6
        /// between them.
        /// </summary>
        public const float TOUCH_GAP = 2.6f;
        private const float GAP = 2.6f;
        /// <summary>
        /// BROW_H and BROW_F are the height and forward offset of the brow, measured from the feet.
        /// TouchReach and LeanFor treat the brow as the tip of an arm of length sqrt(1.8² + 0.42²)
        /// ≈ 1.85 that pivots at the feet.
        /// </summary>
        private const float BROW_H = 1.8f;
        private const float BROW_F = 0.42f;
        /// <summary>
        /// LEAN_MAX is the largest lean, in degrees, that a link can apply. YEARN is the lean used
        /// while the partners are still too far apart for their brows to meet.
        /// </summary>
        private const float LEAN_MAX = 40f;
        private const float YEARN = 12f;
        public const float REACH_SIM = 1.2f;
        /// <summary>
        /// An act counts as called when its last Link/Compile/FirstExecution call was no more than
        /// this many seconds of unscaled time ago.
        /// </summary>
        private const float ORPHAN_S = 0.3f;
        /// <summary>
        /// Seconds an uncalled act takes to fade from full to zero. While it is called, Fade
        /// recovers at 4 per second instead.
        /// </summary>
        private const float FADE_S = 0.45f;
        /// <summary>
        /// These values are passed to the sigil, batch and feed constructors respectively.
        /// </summary>
        private const int Q_GROUND = 2712;
        private const int Q_AIR = 3100;
        private const int Q_FEED = 3106;
        private const float RIM = 0.6f;
        private const float KNEE = 0.24f;
        private const float CAP = 0.5f;
        public const float DRINK_LEAN = 26f;
        /// <summary>
        /// Length of the failure collapse that a compile plays once its calls stop.
        /// </summary>
        private const float GUTTER_S = 2.6f;
        /// <summary>
        /// A full turn in radians.
        /// </summary>
        private const float TAU = 6.2831855f;

        /// <summary>
        /// Number of entries queued in each per-frame request list. Frame consumes the entries and
        /// sets each count back to zero.
        /// </summary>
        private int _nGroom;
        private int _nIll;
        private int _nStance;
        private int _nDrink;
        /// <summary>
        /// Number of points held in the stroke scratch arrays between SBegin and SEndCam/SEndFlat.
        /// </summary>
        private int _sn;

        private readonly Transform _root;
        private readonly List<ResidentView> _views;
        /// <summary>
        /// Maps a view index to the seed of its resident. SeedAt wraps every call so that
        /// exceptions and empty results both become null.
        /// </summary>
        private readonly Func<int, string> _seedAt;
        /// <summary>
        /// Batch that draws hex-digit glyphs. It is created on first use by HexBatch.
        /// </summary>
        private LifeBatch _hex;
        private Texture2D _hexAtlas;
        private LifeSigils _sigils;
        /// <summary>
        /// Set after the first attempt to build the sigil system, so a failed build is never tried
        /// again.
        /// </summary>
        private bool _sigilsTried;
        private Camera _cam;
        /// <summary>
        /// May be null. Ground heights then fall back to the supplied y, and ground normals to
        /// straight up.
        /// </summary>
        private ValeMath.Terrain _terrain;
        private Vector3 _camPos;
        /// <summary>
        /// _t is the time passed to Tick and drives the groom, illness and glint animation. _sigT
        /// sums dt only while sigils work and is pushed to shaders every frame.
        /// </summary>
        private float _t;
        private float _sigT;
        /// <summary>
        /// _faults counts consecutive failed ticks. _off, once set, makes every public entry point
        /// return at once.
        /// </summary>
        private int _faults;
        private bool _off;
        private bool _disposed;

        /// <summary>
        /// Each request queue is kept as parallel arrays that all grow together, so index i in
        /// every array belongs to the same request.
        /// </summary>
        private int[] _gmView = new int[8];
        private int[] _gmPart = new int[8];
        private float[] _gmK = new float[8];
        private float[] _gmHue = new float[8];
        private ulong[] _gmH = new ulong[8];
        private int[] _illView = new int[16];
        private float[] _illLevel = new float[16];
        private float[] _illFever = new float[16];
        private float[] _illTired = new float[16];
        private float[] _illHue = new float[16];
        private ulong[] _illPat = new ulong[16];
        private int[] _stView = new int[8];
        private Vector3[] _stDir = new Vector3[8];
        private float[] _stK = new float[8];
        private float[] _stLean = new float[8];
        /// <summary>
        /// Upper limit on how far each carrier steps toward its partner during a link. A negative
        /// value is treated as zero.
        /// </summary>
        public float LinkReach = 1.2f;
        /// <summary>
        /// Unity objects created for this effect: the atlases built here, plus whatever the
        /// batches, sigils and feeds add to this list. Dispose destroys all of them.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Acts and touches are taken from and returned to these stacks, so steady use creates no
        /// new objects.
        /// </summary>
        private readonly List<Act> _acts = new List<Act>();
        private readonly Stack<Act> _actPool = new Stack<Act>();
        private readonly List<Touch> _touches = new List<Touch>();
        private readonly Stack<Touch> _touchPool = new Stack<Touch>();
        private readonly List<LifeFeed> _feeds = new List<LifeFeed>();
        /// <summary>
        /// One lazily created batch and atlas per glyph family in LifePal.FAMILIES.
        /// </summary>
        private readonly LifeBatch[] _fam = new LifeBatch[LifePal.FAMILIES.Length];
        private readonly Texture2D[] _famAtlas = new Texture2D[LifePal.FAMILIES.Length];
        /// <summary>
        /// Camera basis cached by Frame. These defaults stay in place when no camera is passed.
        /// </summary>
        private Vector3 _camRight = Vector3.right;
        private Vector3 _camUp = Vector3.up;
        private Quaternion _camRot = Quaternion.identity;
        private int[] _drinkView = new int[8];
        private float[] _drinkK = new float[8];
        private Vector3[] _drinkDir = new Vector3[8];
        /// <summary>
        /// Stroke scratch buffers holding positions, half widths and colours, filled by SPoint.
        /// </summary>
        private Vector3[] _sp = new Vector3[64];
        private float[] _sw = new float[64];
        private Color32[] _sc = new Color32[64];

        /// <summary>
        /// Static buffer holding per-line typing progress. Feed rewrites all five entries before
        /// every Place call.
        /// </summary>
        private static readonly float[] _typed = new float[5];
        private static readonly Vector4 Grey = new Vector4(0.42f, 0.46f, 0.52f, 1f);
        private static readonly Vector4 FeverLin = new Vector4(0.95f, 0.28f, 0.05f, 1f);
        /// <summary>
        /// Brow-to-brow gap at which two carriers leaning LEAN_MAX would touch, about 2.96.
        /// </summary>
        private static readonly float TOUCH_REACH = TouchReach();
        private static readonly int IdOpacity = Shader.PropertyToID("_Opacity");
        private static readonly Vector4 White = new Vector4(1f, 1f, 1f, 1f);
        private static readonly int IdArenaTime = Shader.PropertyToID("_ArenaTime");

        /// <summary>
        /// Builds an empty root object under the parent to hold everything this effect creates. The
        /// views list is held by reference, and every int index in the public methods is a position
        /// in that list.
        /// </summary>
        public EvoLifeFx(Transform parent, List<ResidentView> views, Func<int, string> seedAt) {
            _root = new GameObject("evo-life-fx").transform;
            _root.SetParent(parent, false);
            _views = views;
            _seedAt = seedAt;
        }

        /// <summary>
        /// Counts every live act, including those that are fading out or collapsing.
        /// </summary>
        public int Active {
            get { return _acts.Count; }
        }

        /// <summary>
        /// Stays null until the effect switches itself off after three consecutive failed ticks.
        /// </summary>
        public string Problem { get; private set; }

        /// <summary>
        /// GroomLooks is the number of groom pairs drawn in the last frame. GroomFrames counts the
        /// frames in which at least one pair was drawn.
        /// </summary>
        public int GroomLooks { get; private set; }

        public long GroomFrames { get; private set; }

        /// <summary>
        /// Number of ill residents whose static was drawn in the last frame, meaning their level
        /// was above 0.02.
        /// </summary>
        public int IllNow { get; private set; }

        /// <summary>
        /// Draws a child's first execution along act.T from 0 to 1: a swirl falling inward, a light
        /// column, a glyph helix that widens as it releases, rising scan rings, a flash with a
        /// ground wave, eye and heart glow, sparks, and finally the typed feed. The child's look is
        /// built once and cached in the act.
        /// </summary>
        private void DrawBoot(Act act) {
            ResidentView view = act.A;
            if (act.Kid == null) {
                int hue = view.R.T != null ? view.R.T.hue : 200;
                int iris = view.R.T != null ? view.R.T.irisHue : 160;
                // Resolve may have found the resident by its carrier seed rather than by the child
                // seed. In that case the hues come from the child's own traits rather than from
                // the figure.
                if (!Same(view.R.Seed, act.Child)) {
                    HuesOf(act.Child, out hue, out iris);
                }
                act.Kid = ChildLook.Of(act.Child, hue, iris);
            }
            ChildLook look = act.Kid;
            float t = act.T;
            float alpha = act.Fade * act.In;
            float age = act.Age;
            // Pose, eye, heart and light changes need a figure that is alive and not held. Without
            // one, only the floating effects are drawn.
            Touch touch = view.R.Sim.Alive && !view.Held ? TouchOf(view) : null;
            LifeBatch batch = HexBatch();
            Vector3 feet = Feet(view);
            Vector3 chest = feet + Vector3.up * 1.15f;
            // The figure starts fully hidden and grows in while the scan runs. hide is 1 up to t
            // 0.18 and 0 from t 0.54 on.
            float hide = 1f - Up(t, 0.18f, 0.54f);
            if (touch != null) {
                touch.Hiding = true;
                // The deepest hide requested this frame wins. Multiplying by Fade lets the figure
                // reappear as the act fades out.
                touch.Hide = Mathf.Max(touch.Hide, hide * act.Fade);
            }
            // Each Win rises from its first to its second time and falls from its third to its
            // fourth. For example, at t 0.05 the swirl is S01(0.5) = 0.5 times alpha.
            float swirl = Win(t, 0f, 0.1f, 0.5f, 0.62f) * alpha;
            float column = Win(t, 0.02f, 0.14f, 0.62f, 0.8f) * alpha;
            float helix = Win(t, 0.1f, 0.25f, 0.72f, 0.95f) * alpha;
            float scan = Seg(t, 0.18f, 0.54f);
            float rings = Win(t, 0.16f, 0.21f, 0.52f, 0.58f) * alpha;
            float flash = Win(t, 0.5f, 0.55f, 0.56f, 0.72f) * alpha;
            float typing = Win(t, 0.42f, 0.46f, 0.92f, 1f) * alpha;
            float release = Seg(t, 0.62f, 0.95f);
            // The sigil reveals over t 0 to 0.12 and its opacity fades out over t 0.8 to 1.
            Sigil(ref act.S0, feet, look.Sigil, look.SigilSize * 0.62f, look.SigilPhase + age * look.SpinDeg, look.C, look.CAccent, Seg(t, 0f, 0.12f), 0.55f * Down(t, 0.8f, 1f) * alpha, age);
            // The column is drawn in two passes up to 3.2 high: a wide, soft, flickering stroke,
            // then a thin whitened core.
            if (column > 0.004f) {
                float flicker = 0.8f + 0.2f * Mathf.Sin(age * 7f);
                SBegin();
                for (int i = 0; i <= 8; i++) {
                    float u = i / 8f;
                    SPoint(feet + Vector3.up * (u * 3.2f), 0.34f * (1f - 0.5f * u), C32(look.C, 0.22f * column * flicker * (1f - u) * Up(u, 0f, 0.08f)));
                }
                SEndCam(batch);
                SBegin();
                for (int i = 0; i <= 8; i++) {
                    float u = i / 8f;
                    SPoint(feet + Vector3.up * (u * 3.2f), 0.05f, C32(Mix(look.CCore, White, 0.3f), 0.6f * column * (1f - u) * Up(u, 0f, 0.05f)));
                }
                SEndCam(batch);
            }
            if (swirl > 0.004f) {
                // 36 glyphs fall inward in a spiral. fall cycles from 0 to 1 at 0.55 per second,
                // which shrinks the radius from 2.52 to 0.12, and Bump fades each glyph at both
                // ends of its cycle.
                for (int i = 0; i < 36; i++) {
                    float fall = Frac(i / 36f + age * 0.55f);
                    float radius = 2.4f * (1f - fall) + 0.12f;
                    float angle = i * 2.39996f + fall * 4.5f + age * 1.1f;
                    float height = 0.15f + 2.4f * LifeHash.H01(look.H, i) * (1f - 0.35f * fall);
                    Vector3 at = feet + new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
                    // The index is masked as (i + offset) & 63, so look.Digits needs at least 64
                    // entries.
                    Glyph(batch, at, 0.08f, look.Digits[i + (int)(age * 2f) & 63], Mix(look.C, White, 0.2f), swirl * Bump(fall));
                }
            }
            if (helix > 0.004f) {
                // At least one strand is drawn even when the look asks for none.
                int strands = Mathf.Max(1, look.Strands);
                for (int s = 0; s < strands; s++) {
                    for (int i = 0; i < 26; i++) {
                        float u = Frac(i / 26f + age * 0.3f);
                        // release runs over t 0.62 to 0.95. At release 1 the helix reaches u × 5.2
                        // high, its radius grows 2.2 times and its alpha falls to 40%.
                        float height = u * 3f + release * 2.2f * u;
                        float radius = look.HelixR * (1f - 0.25f * u) * (1f + release * 1.2f);
                        float angle = TAU * look.Turns * u + s * TAU / strands + age * 1.5f;
                        Vector3 at = feet + new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
                        float k = helix * Up(u, 0f, 0.08f) * (1f - Up(u, 0.8f, 1f)) * (1f - 0.6f * release);
                        Glyph(batch, at, 0.08f, look.Digits[i * strands + s + (int)(age * 1.5f) & 63], Mix(look.C, look.CAccent, strands > 1 ? s / (strands - 1f) : 0f), k);
                        // From strand 0, every third point joins a rung of three pixels, placed at
                        // quarter steps, to the next strand at the same height.
                        if (s == 0 && strands >= 2 && i % 3 == 0) {
                            float across = angle + TAU / strands;
                            Vector3 other = feet + new Vector3(Mathf.Cos(across) * radius, height, Mathf.Sin(across) * radius);
                            for (int r = 1; r <= 3; r++) {
                                Pixel(batch, Vector3.Lerp(at, other, r / 4f), 0.028f, look.CCore, k * 0.6f);
                            }
                        }
                    }
                }
            }
            // Ring r climbs with scan to 2.7 high, trailing by 0.22 per ring and shrinking by 0.1
            // in radius. At scan 0.5, ring 0 sits at 1.35 and ring 1 at 1.13.
            if (rings > 0.004f) {
                for (int r = 0; r < look.ScanRings; r++) {
                    float height = Mathf.Max(0f, scan * 2.7f - r * 0.22f);
                    float radius = 0.95f - 0.1f * r;
                    Vector3 centre = feet + Vector3.up * height;
                    Color32 col = C32(Mix(look.CCore, look.C, r * 0.4f), rings * (1f - 0.3f * r));
                    SBegin();
                    for (int i = 0; i <= 40; i++) {
                        float angle = i * TAU / 40f;
                        SPoint(centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius), 0.035f, col);
                    }
                    SEndCam(batch);
                }
            }
            if (flash > 0.004f) {
                Glow(batch, chest + Vector3.up * 0.15f, 0.5f + 2.2f * flash, Mix(look.CCore, White, 0.5f), 0.8f * flash);
                Glow(batch, chest, 3.2f * flash, look.C, 0.18f * flash);
            }
            // A ground ring spreads from radius 0.5 to 2.6 over t 0.52 to 0.82. Its alpha falls as
            // (1 - wave)², and the early Up keeps the ring from popping in.
            float wave = Seg(t, 0.52f, 0.82f);
            if (wave > 0f && wave < 1f) {
                GroundRing(batch, feet, 0.5f + 2.1f * wave, 0.03f + 0.03f * (1f - wave), look.C, 0.42f * (1f - wave) * (1f - wave) * Up(t, 0.52f, 0.545f) * alpha, 56, 1f, 0f);
            }
            if (touch != null) {
                float eye = 0.95f * Win(t, 0.5f, 0.55f, 0.62f, 0.92f) * alpha;
                if (eye > 0.004f) {
                    Eye(touch, eye, look.CEye);
                }
                float heart = Win(t, 0.5f, 0.56f, 0.7f, 0.96f) * alpha;
                float beat = Beat(age * 1.25f, true);
                if (heart > 0.004f) {
                    // Taking the maximum means a stronger heart request from another act on the
                    // same figure is never dimmed.
                    touch.HeartK = Mathf.Max(touch.HeartK, heart * (0.65f + 0.35f * beat));
                    touch.HeartPump = Mathf.Max(touch.HeartPump, 0.28f * beat * heart);
                    HeartGlow(batch, HeartOf(view, touch), look.C, heart, beat);
                }
                float light = 0.45f * flash + 0.12f * column + 0.1f * helix;
                if (light > 0.004f) {
                    AddLight(touch, Disp(Mix(White, look.C, Seg(t, 0.5f, 0.7f))), light, Vector3.up, 0.8f);
                }
            }
            // 14 sparks rise through 2.6 units. Their angles, radii and phases are fixed by the
            // look's hash, and the whole group dims to half as sparks approaches 1.
            float sparks = Seg(t, 0.56f, 1f);
            if (sparks > 0f && sparks < 1f) {
                for (int i = 0; i < 14; i++) {
                    float rise = Frac(sparks * 1.6f + LifeHash.H01(look.H, 500 + i));
                    float angle = LifeHash.H01(look.H, 600 + i) * TAU + age * 0.4f;
                    float radius = 0.5f + 0.7f * LifeHash.H01(look.H, 700 + i);
                    Vector3 at = feet + new Vector3(Mathf.Cos(angle) * radius, 0.3f + 2.6f * rise, Mathf.Sin(angle) * radius);
                    Glint(batch, at, 0.1f + 0.08f * (1f - rise), LifeHash.H01(look.H, 800 + i), (i & 1) == 0 ? look.C : look.CAccent, Bump(rise) * (1f - sparks * 0.5f) * alpha);
                }
            }
            // While typing is visible the feed is drawn and the method stops. Otherwise any feed
            // from earlier frames is hidden, so it cannot linger at its last position.
            if (typing > 0.004f) {
                Feed(act, view, look, t, typing);
                return;
            }
            if (act.Feed != null) {
                act.Feed.Hide();
            }
        }

        private void Feed(Act act, ResidentView view, ChildLook look, float t, float alpha) {
            if (act.Feed == null) {
                act.Feed = GetFeed();
                act.Lines = FeedLines(view, look);
                Color32[] colours = new Color32[5];
                Color32 blue = new Color32(110, 175, 255, 255);
                Color32 last = C32(Mix(look.C, White, 0.35f), 1f);
                colours[0] = C32(Mix(look.CAccent, White, 0.4f), 1f);
                colours[1] = blue;
                colours[2] = blue;
                colours[3] = blue;
                colours[4] = last;
                act.Feed.Write(act.Lines, colours, C32(Mix(look.C, White, 0.2f), 1f), new Color32(90, 240, 160, 255));
            }
            for (int i = 0; i < _typed.Length; i++) {
                float start = 0.46f + 0.07f * i;
                _typed[i] = Seg(t, start, start + 0.06f);
            }
            float width = 2.482f;
            // The panel is offset along the camera's right by 0.95 plus half its width, raised
            // 2.05 above the feet, and turned to face the camera.
            Vector3 at = Feet(view) + Vector3.up * 2.05f + _camRight * (0.95f + width * 0.5f) + _camUp * 0.25f;
            act.Feed.Place(at, _camRot, FEED_TEXEL, _typed, alpha);
        }

        /// <summary>
        /// Builds the five feed lines. The seed is cut to 12 characters and the name to 13, both
        /// are upper-cased, and characters the font lacks are blanked. A missing view or resident
        /// gives an empty name.
        /// </summary>
        private static string[] FeedLines(ResidentView view, ChildLook look) {
            string seed = look.Seed ?? "";
            string code = seed.Length > 12 ? seed.Substring(0, 12) : seed;
            string name = view == null || view.R == null ? "" : (view.R.Name ?? "");
            if (name.Length > 13) {
                name = name.Substring(0, 13);
            }
            return new string[] {
                Clean("> FIRST EXECUTION"),
                Clean("> CODE " + code.ToUpperInvariant()),
                Clean("> SIGIL " + look.SigilName + "  HUE " + Mathf.RoundToInt(look.Hue).ToString()),
                Clean("> HEART         OK"),
                Clean("> " + name.ToUpperInvariant() + " ONLINE")
            };
        }

        /// <summary>
        /// Any character above '~', and any non-space character that ValeFont cannot draw, becomes
        /// a space. The string keeps its length, so the columns still line up.
        /// </summary>
        private static string Clean(string s) {
            char[] chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++) {
                if (chars[i] > '~' || chars[i] != ' ' && !ValeFontHas(chars[i])) {
                    chars[i] = ' ';
                }
            }
            return new string(chars);
        }

        private static bool ValeFontHas(char ch) {
            return ValeFont.Has(ch);
        }

        /// <summary>
        /// Draws a compile around a carrier: a beating heart glow, orbiting digit rings, glyphs
        /// rising from the heart, a ground progress ring with a tip glint, and a sigil. A compile
        /// with a fail point flickers and greys before that point, and after its calls stop it
        /// collapses over GUTTER_S.
        /// </summary>
        private void DrawCompile(Act act) {
            ResidentView view = act.A;
            if (act.Kid == null) {
                int hue, iris;
                HuesOf(act.Child, out hue, out iris);
                act.Kid = ChildLook.Of(act.Child, hue, iris);
            }
            ChildLook look = act.Kid;
            float t = act.T;
            float age = act.Age;
            // The effect fades in over the first 1.6 seconds of age, whatever value t has.
            float alpha = act.Fade * S01(age / 1.6f);
            bool alive = view.R.Sim.Alive;
            if (!alive) {
                alpha = 0f;
            }
            // gutter is the collapse progress from 0 to 1. failing ramps up from 55% of the fail
            // point to the fail point itself, so a FailAt of 0.8 ramps over t 0.44 to 0.8.
            float gutter = act.Gutter ? Mathf.Clamp01(act.GutterAge / GUTTER_S) : 0f;
            float failing = act.FailAt > 0f && !act.Gutter ? Seg(t, act.FailAt * 0.55f, act.FailAt) : 0f;
            float flicker = 1f;
            float grey = 0f;
            if (act.Gutter || failing > 0f) {
                float rate = act.Gutter ? 9f + 9f * gutter : 5f + 5f * failing;
                // The roll is re-drawn rate times per second from a hash of the act index. Below
                // 0.5 it dips the alpha fully, otherwise by 12%.
                float roll = LifeHash.H01(7919ul * (ulong)(act.IdxA + 3), (int)(age * rate));
                float dip = act.Gutter ? 0.75f * (1f - 0.5f * gutter) : 0.5f * failing;
                // During collapse, alpha falls as (1 - gutter)^1.6 and is then dipped. At gutter
                // 0.5: 0.33 × (1 - 0.5625) ≈ 0.14 on a low roll.
                flicker = (act.Gutter ? Mathf.Pow(1f - gutter, 1.6f) : 1f - 0.25f * failing) * (1f - dip * (roll < 0.5f ? 1f : 0.12f));
                grey = act.Gutter ? Mathf.Clamp01(gutter * 1.4f) : 0.35f * failing;
            }
            alpha *= flicker;
            // The negated test also catches NaN. The act's sigil and feed are hidden, but the act
            // stays alive.
            if (!(alpha > 0.004f)) {
                HideAct(act);
                return;
            }
            LifeBatch batch = HexBatch();
            Touch touch = alive && !view.Held ? TouchOf(view) : null;
            float grow = 0.3f + 0.7f * S01(t);
            float beat = Beat(age / look.PulsePeriod, look.DoubleBeat);
            Vector4 col = grey > 0.001f ? Mix(look.C, Grey, 0.7f * grey) : look.C;
            Vector4 core = grey > 0.001f ? Mix(look.CCore, Grey, 0.7f * grey) : look.CCore;
            Vector3 centre = CoreOf(view);
            Vector3 feet = Feet(view);
            // Halving the vertical part of the view direction, and then some, keeps the heart
            // offset close to horizontal. If the camera sits at the centre, the figure's facing is
            // used instead.
            Vector3 toCam = _camPos - centre;
            toCam.y *= 0.3f;
            toCam = toCam.sqrMagnitude > 1e-06f ? toCam.normalized : Fwd(view);
            Vector3 heart = centre + toCam * 0.6f - Vector3.up * 0.08f;
            float shrink = 1f - 0.55f * gutter;
            Glow(batch, heart, (0.4f + 0.3f * grow + 0.16f * beat) * shrink, Mix(col, White, 0.25f * beat), (0.28f + 0.45f * beat) * grow * alpha);
            Glow(batch, heart, (0.14f + 0.06f * beat) * shrink, Mix(core, White, 0.4f), (0.35f + 0.5f * beat) * grow * alpha);
            Glow(batch, centre + toCam * 0.5f, (1.2f + 0.4f * grow) * shrink, col, 0.09f * grow * alpha * (0.7f + 0.3f * beat));
            if (touch != null) {
                AddLight(touch, Disp(col), (0.1f + 0.22f * beat) * grow * alpha, toCam, 1f);
            }
            // Glyphs per orbit grow from 6 at t 0 to 20 at t 1.
            int count = 6 + Mathf.RoundToInt(14f * t);
            Vector3 fwd = Fwd(view);
            for (int o = 0; o < look.Orbits; o++) {
                float radius = (0.55f + 0.17f * o) * (1f - 0.35f * gutter);
                // The first orbit turns forward, every later orbit turns backward at 0.8 speed,
                // and their tilts alternate about the facing axis.
                float speed = look.OrbitSpeed * (o == 0 ? 1f : -0.8f) * (1f - 0.6f * gutter);
                Quaternion tilt = Quaternion.AngleAxis(look.OrbitTilt * (o == 0 ? 1f : -1f), fwd);
                for (int i = 0; i < count; i++) {
                    float angle = age * speed + i * TAU / count;
                    Vector3 at = centre + tilt * new Vector3(Mathf.Cos(angle) * radius, 0.05f * Mathf.Sin(age * 1.3f + i), Mathf.Sin(angle) * radius);
                    if (gutter > 0f) {
                        // While collapsing, each glyph sinks as gutter², by up to about 1.54 at
                        // gutter 1, with the amount varied per glyph by the hash.
                        at.y -= gutter * gutter * (0.6f + 0.5f * LifeHash.H01(look.H, 90 + i)) * 1.4f;
                    }
                    Glyph(batch, at, 0.065f, look.Digits[i + o * 32 + (int)(age * 0.8f) & 63], Mix(Mix(look.C, look.CAccent, (i & 1) * 0.5f), Grey, 0.7f * grey), 0.55f * grow * alpha * (0.65f + 0.35f * beat));
                }
            }
            Vector3 side = Vector3.Cross(Vector3.up, toCam);
            side = side.sqrMagnitude > 1e-06f ? side.normalized : Vector3.right;
            // Three glyphs rise 1.4 units from the heart on different periods. Each new cycle
            // picks a fresh sideways offset and digit, and the double modulo keeps the index
            // between 0 and 63.
            for (int i = 0; i < 3; i++) {
                float period = 1.9f + 0.45f * i;
                float phase = age / period + i * 0.37f;
                int cycle = Mathf.FloorToInt(phase);
                float rise = phase - cycle;
                Vector3 at = heart + Vector3.up * (0.1f + 1.4f * rise) + side * ((LifeHash.H01(look.H, cycle * 3 + i) - 0.5f) * 0.6f);
                Glyph(batch, at, 0.075f, look.Digits[((cycle * 7 + i * 13) % 64 + 64) % 64], Mix(look.C, White, 0.3f), Bump(rise) * 0.7f * grow * alpha);
            }
            float groundY = feet.y;
            Vector3 ring = new Vector3(feet.x, groundY, feet.z);
            // A faint full ring is drawn under a brighter arc that grows from angle 0 as t rises.
            // The 0.004 floor keeps the arc drawn at t 0.
            GroundRing(batch, ring, 0.92f, 0.02f, col, 0.08f * alpha, 64, 1f, 0f);
            GroundRing(batch, ring, 0.92f, 0.028f, Mix(col, White, 0.08f), 0.3f * alpha, 64, Mathf.Max(0.004f, t), 0f);
            float tip = TAU * t;
            float tipX = feet.x + Mathf.Cos(tip) * 0.92f;
            float tipZ = feet.z + Mathf.Sin(tip) * 0.92f;
            Glint(batch, new Vector3(tipX, GroundAt(tipX, tipZ, groundY) + 0.12f, tipZ), 0.2f, 0f, core, 0.8f * alpha);
            // Passing an age of 99 skips the sigil's startup flicker, which Sigil applies only
            // while age is under 0.2.
            Sigil(ref act.S0, feet, look.Sigil, 1.05f, age * look.SpinDeg * 0.4f, col, look.CAccent, 1f, (0.07f + 0.07f * beat) * grow * alpha, 99f);
        }

        /// <summary>
        /// Queues a grooming pose and effect for this frame only. Self pairs and weights of 0.004
        /// or less, or NaN, are ignored. The queue doubles in size when full.
        /// </summary>
        public void Groom(int view, int partner, float k01, float hueDeg, ulong h) {
            if (_disposed || _off || view == partner || !(k01 > 0.004f)) {
                return;
            }
            if (_nGroom == _gmView.Length) {
                int size = _nGroom * 2;
                Array.Resize(ref _gmView, size);
                Array.Resize(ref _gmPart, size);
                Array.Resize(ref _gmK, size);
                Array.Resize(ref _gmHue, size);
                Array.Resize(ref _gmH, size);
            }
            _gmView[_nGroom] = view;
            _gmPart[_nGroom] = partner;
            _gmK[_nGroom] = Mathf.Clamp01(k01);
            _gmHue[_nGroom] = hueDeg;
            _gmH[_nGroom] = h;
            _nGroom++;
        }

        /// <summary>
        /// Draws each queued groom pair and leans the pair toward each other, then empties the
        /// queue. Pairs with a missing view, figure, resident or simulation, or with either side
        /// dead, are skipped.
        /// </summary>
        private void GroomFrame() {
            int looks = 0;
            for (int g = 0; g < _nGroom; g++) {
                ResidentView groomer = ViewAt(_gmView[g]);
                ResidentView partner = ViewAt(_gmPart[g]);
                if (groomer == null || partner == null || groomer == partner || groomer.Fig == null || partner.Fig == null
                    || groomer.R == null || partner.R == null || groomer.R.Sim == null || partner.R.Sim == null
                    || !groomer.R.Sim.Alive || !partner.R.Sim.Alive) {
                    continue;
                }
                Vector3 from = groomer.DrawnPos;
                Vector3 gap = Flat(partner.DrawnPos - from);
                float dist = gap.magnitude;
                if (dist < 0.001f) {
                    continue;
                }
                Vector3 dir = gap / dist;
                // Weight fades with flat distance: full up to 3.8 and zero at 5.4. At 4.6 the
                // weight is halved.
                float k = _gmK[g] * (1f - Seg(dist, 3.8f, 5.4f));
                if (!(k > 0.004f)) {
                    continue;
                }
                ulong hash = _gmH[g];
                // The phase comes from the pair's hash, so pairs with different hashes sway out of
                // step.
                float phase = LifeHash.H01(hash, 1) * TAU;
                float now = _t;
                Touch groomerTouch = TouchOf(groomer);
                Touch partnerTouch = TouchOf(partner);
                float nuzzle = Mathf.Sin(now * 2.3f + phase);
                // The groomer leans 26° ± 3° of nuzzle, scaled by the weight, and the partner 9°.
                // Both use the maximum, so a stronger lean from a link or other request wins.
                groomerTouch.Lean = Mathf.Max(groomerTouch.Lean, (GROOM_LEAN + GROOM_NUZZLE * nuzzle) * k);
                YawTo(groomerTouch, YawOf(dir), k);
                partnerTouch.Lean = Mathf.Max(partnerTouch.Lean, GROOMED_LEAN * k);
                YawTo(partnerTouch, YawOf(-dir), k * 0.85f);
                groomer.GlanceAt(partner.Head, 0.3f);
                partner.GlanceAt(groomer.Head, 0.3f);
                Vector3 browA = BrowOf(groomer);
                Vector3 browB = BrowOf(partner);
                Vector3 span = browB - browA;
                float len = span.magnitude;
                if (len < 0.001f) {
                    continue;
                }
                Vector3 side = Vector3.Cross(Vector3.up, span / len);
                if (side.sqrMagnitude < 1e-06f) {
                    side = Vector3.right;
                } else {
                    side.Normalize();
                }
                float sway = Mathf.Sin(now * 2.6f + phase);
                // The glow spot sits on the partner's brow, pulled 0.34 toward the groomer and
                // 0.22 down, and it sways sideways.
                Vector3 spot = browB - span / len * 0.34f + Vector3.down * 0.22f + side * (0.2f * sway);
                LifeBatch batch = FamBatch(GROOM_FAMILY);
                Vector4 col = LifePal.Lin(_gmHue[g], 0.74f, 0.66f);
                Vector4 warm = Mix(col, new Vector4(1f, 0.82f, 0.62f, 1f), 0.4f);
                float pulse = 0.5f + 0.5f * Mathf.Sin(now * 2.6f + phase - 1.2f);
                Glow(batch, spot, 0.4f + 0.12f * pulse, warm, 0.3f * k * (0.55f + 0.45f * pulse));
                Glow(batch, spot, 0.15f, Mix(col, White, 0.6f), 0.55f * k);
                Vector3 muzzle = browA + Vector3.down * 0.62f + Fwd(groomer) * 0.18f;
                // Three beads sit at a quarter, a half and three quarters of the way from the
                // groomer's muzzle to the spot. Each brightens as a Gaussian when travel passes
                // over it.
                float travel = Frac(now * 1.1f + LifeHash.H01(hash, 2));
                for (int i = 0; i < 3; i++) {
                    float u = (i + 1f) / 4f;
                    float d = (u - travel) / 0.22f;
                    float bead = Mathf.Exp(-d * d);
                    Glow(batch, Vector3.Lerp(muzzle, spot, u), 0.1f + 0.05f * bead, Mix(col, White, 0.2f + 0.3f * bead), k * (0.18f + 0.34f * bead));
                }
                for (int i = 0; i < GROOM_MOTES; i++) {
                    float rise = Frac(now * 0.42f + i / 7f + LifeHash.H01(hash, 10 + i) * 0.3f);
                    float wobbleSide = Mathf.Sin(rise * 9f + i * 1.9f + phase) * 0.1f;
                    float wobbleFwd = Mathf.Cos(rise * 7f + i * 2.3f) * 0.07f;
                    Vector3 at = spot + Vector3.up * (0.06f + rise * 0.85f) + side * wobbleSide + span / len * wobbleFwd;
                    // The cell can exceed 15, and Glyph masks it back into the 16-cell atlas.
                    int cell = (int)(LifeHash.H01(hash, 30 + i) * 16f) + (int)(now * 1.1f + i * 0.7f);
                    float a = k * 0.85f * Up(rise, 0f, 0.14f) * (1f - Up(rise, 0.55f, 1f));
                    Glyph(batch, at, 0.075f - 0.02f * rise, cell, Mix(col, White, 0.28f), a);
                }
                looks++;
            }
            // GroomLooks counts only pairs that reached the drawing code.
            _nGroom = 0;
            GroomLooks = looks;
            if (looks > 0) {
                GroomFrames++;
            }
        }

        /// <summary>
        /// Queues the illness look for this frame. Unlike the other queues, there is no weight
        /// threshold here, and each value is clamped to 0 to 1.
        /// </summary>
        public void Ill(int view, float level01, float fever01, float tired01, ulong pattern, float hueDeg) {
            if (_disposed || _off) {
                return;
            }
            if (_nIll == _illView.Length) {
                int size = _nIll * 2;
                Array.Resize(ref _illView, size);
                Array.Resize(ref _illLevel, size);
                Array.Resize(ref _illFever, size);
                Array.Resize(ref _illTired, size);
                Array.Resize(ref _illHue, size);
                Array.Resize(ref _illPat, size);
            }
            _illView[_nIll] = view;
            _illLevel[_nIll] = Mathf.Clamp01(level01);
            _illFever[_nIll] = Mathf.Clamp01(fever01);
            _illTired[_nIll] = Mathf.Clamp01(tired01);
            _illPat[_nIll] = pattern;
            _illHue[_nIll] = hueDeg;
            _nIll++;
        }

        /// <summary>
        /// Applies each queued illness and then empties the queue. Held or dead residents are
        /// skipped. Tiredness leans the figure up to 9°, fever adds warm light and a glow behind
        /// the figure, and levels above 0.02 draw static.
        /// </summary>
        private void IllFrame() {
            int showing = 0;
            for (int i = 0; i < _nIll; i++) {
                ResidentView view = ViewAt(_illView[i]);
                if (view == null || view.Fig == null || view.R == null || view.R.Sim == null || !view.R.Sim.Alive || view.Held) {
                    continue;
                }
                float level = _illLevel[i];
                float fever = _illFever[i];
                float tired = _illTired[i];
                Touch touch = TouchOf(view);
                if (tired > 0.01f) {
                    touch.Lean = Mathf.Max(touch.Lean, ILL_LEAN * tired);
                }
                // A slow pulse between 0.76 and 1, offset per queue slot.
                float pulse = 0.88f + 0.12f * Mathf.Sin(_t * 1.7f + i * 0.9f);
                Vector3 mid = Feet(view) + Vector3.up * 1.2f;
                Vector3 toCam = _camPos - mid;
                toCam.y *= 0.3f;
                toCam = toCam.sqrMagnitude > 1e-06f ? toCam.normalized : Fwd(view);
                if (fever > 0.02f) {
                    AddLight(touch, Disp(FeverLin), (0.07f + 0.2f * fever) * pulse, Vector3.up, 0.75f);
                    Glow(HexBatch(), mid - toCam * 0.25f, 1.5f + 0.4f * fever, FeverLin, (0.03f + 0.09f * fever) * pulse);
                }
                if (level > 0.02f) {
                    DrawStatic(view, i, level, _illPat[i], _illHue[i], mid, toCam);
                    showing++;
                }
            }
            IllNow = showing;
            _nIll = 0;
        }

        /// <summary>
        /// Draws flickering static on a plane 0.55 toward the camera, 2.4 tall: bars, glyphs and
        /// pixels chosen by hashing the pattern with a frame counter. The pattern's low 3 bits set
        /// the frame rate (5 to 14.1 per second), bits 3 and 4 add bars, bits 5 to 7 set the bar
        /// length and bit 8 sets the drift side.
        /// </summary>
        private void DrawStatic(ResidentView view, int slot, float level, ulong pattern, float hueDeg, Vector3 mid, Vector3 toCam) {
            LifeBatch batch = HexBatch();
            Vector4 col = LifePal.Lin(hueDeg, 0.9f, 0.6f);
            Vector4 hot = Mix(col, White, 0.5f);
            float rate = 5f + (pattern & 7ul) * 1.3f;
            // A new frame of noise starts rate times per second. Slots are offset by 3 frames, so
            // residents with the same pattern do not match.
            int frame = (int)(_t * rate) + slot * 3;
            Vector3 plane = mid + toCam * 0.55f;
            Vector3 across = _camRight;
            Vector3 up = Vector3.up;
            float height = 2.4f;
            float flicker = 0.6f + 0.4f * LifeHash.H01(pattern ^ 4660ul, frame);
            Glow(batch, mid + toCam * 0.3f, 0.9f + 0.3f * level, col, (0.025f + 0.06f * level) * flicker);
            // With level 0.5 and bits 3 and 4 equal to 2, bars = 1 + (int)(0.5 × 5) = 3.
            int bars = 1 + (int)(level * (3 + (int)(pattern >> 3 & 3ul)));
            float barLen = 0.3f + 0.12f * (pattern >> 5 & 7ul);
            float drift = (pattern >> 8 & 1ul) == 0ul ? 1f : -1f;
            float barAlpha = 0.1f + 0.28f * level;
            for (int i = 0; i < bars; i++) {
                // A bar is shown when its hash is at most 0.3 + 0.55 × level. At level 1 that is
                // 85% of frames.
                if (LifeHash.H01(pattern + (ulong)(i * 131 + 7), frame) > 0.3f + 0.55f * level) {
                    continue;
                }
                float y = LifeHash.H01(pattern ^ 119ul, frame * 5 + i);
                float x = (LifeHash.H01(pattern ^ 153ul, frame * 7 + i) - 0.5f) * 0.6f + drift * 0.08f;
                float len = barLen * (0.5f + LifeHash.H01(pattern ^ 85ul, frame * 11 + i));
                float thick = 0.01f + 0.02f * LifeHash.H01(pattern ^ 49ul, frame * 13 + i);
                Vector3 centre = plane + up * ((y - 0.5f) * height * 0.9f) + across * x;
                Vector3 left = centre - across * (len * 0.5f);
                Vector3 right = centre + across * (len * 0.5f);
                Vector3 half = up * thick;
                float a = barAlpha * (0.6f + 0.4f * LifeHash.H01(pattern ^ 43ul, frame * 17 + i));
                batch.Ribbon(left - half, right - half, right + half, left + half, C32(hot, a), C32(col, a * 0.35f));
            }
            // 2 to 9 glyph slots, each shown about 65% of frames. The pixels that follow use 3 to
            // 11 slots at about 55%.
            int glyphs = 2 + (int)(level * 7f);
            for (int i = 0; i < glyphs; i++) {
                if (LifeHash.H01(pattern ^ 195ul, frame * 19 + i) > 0.65f) {
                    continue;
                }
                float x = (LifeHash.H01(pattern ^ 65ul, frame * 23 + i) - 0.5f) * 1.2f;
                float y = LifeHash.H01(pattern ^ 89ul, frame * 29 + i);
                int cell = (int)(LifeHash.H01(pattern ^ 107ul, frame * 31 + i) * 16f);
                Glyph(batch, plane + up * ((y - 0.5f) * height * 0.95f) + across * x, 0.045f + 0.03f * LifeHash.H01(pattern ^ 125ul, i), cell, col, 0.16f + 0.3f * level);
            }
            int pixels = 3 + (int)(level * 8f);
            for (int i = 0; i < pixels; i++) {
                if (LifeHash.H01(pattern ^ 217ul, frame * 37 + i) > 0.55f) {
                    continue;
                }
                float x = (LifeHash.H01(pattern ^ 143ul, frame * 41 + i) - 0.5f) * 1.1f;
                float y = LifeHash.H01(pattern ^ 161ul, frame * 43 + i);
                Pixel(batch, plane + up * ((y - 0.5f) * height * 0.95f) + across * x, 0.018f, hot, 0.25f + 0.35f * level);
            }
        }

        /// <summary>
        /// The brow is treated as the tip of an arm pivoting at the feet, tilted forward by
        /// atan2(0.42, 1.8) ≈ 13.1°. Two figures each leaning LEAN_MAX meet when the gap is 2 ×
        /// 1.85 × sin(53.1°) ≈ 2.96.
        /// </summary>
        private static float TouchReach() {
            float arm = Mathf.Sqrt(BROW_H * BROW_H + BROW_F * BROW_F);
            float tilt = Mathf.Atan2(BROW_F, BROW_H);
            return 2f * arm * Mathf.Sin(LEAN_MAX * Mathf.Deg2Rad + tilt);
        }

        /// <summary>
        /// Inverts TouchReach for one gap: lean = asin(gap / 2 / arm) - tilt, clamped to 0 to 40°.
        /// A gap of 2.6 gives asin(0.703) ≈ 44.7° - 13.1° ≈ 31.6°. Gaps under about 0.84 give 0,
        /// and gaps beyond reach give YEARN.
        /// </summary>
        private static float LeanFor(float gap) {
            if (gap > TOUCH_REACH) {
                return YEARN;
            }
            float arm = Mathf.Sqrt(BROW_H * BROW_H + BROW_F * BROW_F);
            float tilt = Mathf.Atan2(BROW_F, BROW_H);
            return Mathf.Clamp((Mathf.Asin(Mathf.Clamp(gap * 0.5f / arm, -1f, 1f)) - tilt) * Mathf.Rad2Deg, 0f, LEAN_MAX);
        }

        /// <summary>
        /// Quadratic Bezier point from a through control b to c.
        /// </summary>
        private static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, float t) {
            float u = 1f - t;
            return a * (u * u) + b * (2f * u * t) + c * (t * t);
        }

        /// <summary>
        /// The beam arcs upward as sin(sπ). Its peak is 8% of the length, capped at 0.6, so a beam
        /// of length 5 rises 0.4 at its middle.
        /// </summary>
        private static Vector3 BeamAt(Vector3 a, Vector3 b, float s, float len) {
            return Vector3.Lerp(a, b, s) + Vector3.up * (Mathf.Sin(s * Mathf.PI) * Mathf.Min(0.6f, 0.08f * len));
        }

        /// <summary>
        /// Sums Gaussian pulses of width 0.07 at beam position s. pa travels from A to B at BeamHz,
        /// and pb travels from B to A at 0.87 times that rate, offset by 0.37. Each sum is capped
        /// at 1.5.
        /// </summary>
        private static void Pulses(PairLook look, float s, float age, out float pa, out float pb) {
            pa = 0f;
            pb = 0f;
            int count = Mathf.Max(1, look.BeamPulses);
            for (int i = 0; i < count; i++) {
                float headA = Frac(age * look.BeamHz + (float)i / count);
                float da = (s - headA) / 0.07f;
                pa += Mathf.Exp(-da * da);
                float headB = Frac(age * look.BeamHz * 0.87f + (float)i / count + 0.37f);
                float db = (1f - s - headB) / 0.07f;
                pb += Mathf.Exp(-db * db);
            }
            pa = Mathf.Min(pa, 1.5f);
            pb = Mathf.Min(pb, 1.5f);
        }

        /// <summary>
        /// Draws a link between two carriers. They step toward each other and lean until their
        /// brows meet, turn and glance at each other, and then get sigils, a ground lattice, heart
        /// glows, a pulsing code beam with flowing digits, braids rising from their brows, glyph
        /// rings, a bloom, a ground wave and a burst. Their lights and eyes are tinted by the
        /// partner.
        /// </summary>
        private void DrawLink(Act act, float dt) {
            ResidentView viewA = act.A;
            ResidentView viewB = act.B;
            if (act.Pair == null) {
                // Built once per act. Residents without traits default to hues 200 and 40.
                act.Pair = PairLook.Of(viewA.R.Seed, viewA.R.T != null ? viewA.R.T.hue : 200, viewB.R.Seed, viewB.R.T != null ? viewB.R.T.hue : 40);
            }
            PairLook look = act.Pair;
            float t = act.T;
            float alpha = act.Fade * act.In;
            float age = act.Age;
            bool freeA = viewA.R.Sim.Alive && !viewA.Held;
            bool freeB = viewB.R.Sim.Alive && !viewB.Held;
            Touch touchA = freeA ? TouchOf(viewA) : null;
            Touch touchB = freeB ? TouchOf(viewB) : null;
            LifeBatch batch = FamBatch(look.Family);
            LifeBatch hex = HexBatch();
            Vector3 posA = viewA.Pos;
            Vector3 posB = viewB.Pos;
            Vector3 gap = Flat(posB - posA);
            float dist = gap.magnitude;
            Vector3 dir = dist > 0.001f ? gap / dist : Fwd(viewA);
            float approach = Win(t, 0f, 0.2f, 0.86f, 1f) * alpha;
            // Each side steps half of the surplus over GAP, capped by LinkReach and scaled by the
            // approach window. left is the flat gap that remains.
            float step = Mathf.Min(Mathf.Max(0f, dist - GAP) * 0.5f, Mathf.Max(0f, LinkReach)) * approach;
            float left = dist - 2f * step;
            bool touching = left <= TOUCH_REACH;
            float lean = Win(t, 0.12f, 0.26f, 0.8f, 0.94f) * alpha;
            float turn = Win(t, 0f, 0.1f, 0.88f, 1f) * alpha;
            Vector3 browA = BrowOf(viewA);
            Vector3 browB = BrowOf(viewB);
            // Once touching at nearly full lean, the correction term integrates the real brow
            // distance minus 0.08 at 60° per unit per second, clamped to ±10°. Brows 0.2 apart add
            // 7.2° per second. Otherwise the term decays at 3 per second.
            if (touching && lean > 0.9f) {
                float miss = Vector3.Distance(browA, browB) - 0.08f;
                act.LeanFix = Mathf.Clamp(act.LeanFix + miss * 60f * dt, -10f, 10f);
            } else {
                act.LeanFix *= Mathf.Max(0f, 1f - dt * 3f);
            }
            float leanDeg = Mathf.Clamp(LeanFor(left) + (touching ? act.LeanFix : 0f), 0f, LEAN_MAX) * lean;
            if (touchA != null) {
                Vector3 shift = dir * step;
                // The vertical part of the shift follows the terrain difference between the start
                // point and the stepped point, so the figure stays on the ground.
                shift.y = GroundAt(posA.x + shift.x, posA.z + shift.z, posA.y) - GroundAt(posA.x, posA.z, posA.y);
                touchA.Shift += shift;
                touchA.Lean = Mathf.Max(touchA.Lean, leanDeg);
                YawTo(touchA, YawOf(dir), turn);
                viewA.GlanceAt(viewB.Head, 0.3f);
            }
            if (touchB != null) {
                Vector3 shift = -dir * step;
                shift.y = GroundAt(posB.x + shift.x, posB.z + shift.z, posB.y) - GroundAt(posB.x, posB.z, posB.y);
                touchB.Shift += shift;
                touchB.Lean = Mathf.Max(touchB.Lean, leanDeg);
                YawTo(touchB, YawOf(-dir), turn);
                viewB.GlanceAt(viewA.Head, 0.3f);
            }
            Vector3 feetA = Feet(viewA);
            Vector3 feetB = Feet(viewB);
            Vector3 mid = (feetA + feetB) * 0.5f;
            Vector3 heartA = HeartOf(viewA, touchA);
            Vector3 heartB = HeartOf(viewB, touchB);
            float apart = Flat(feetB - feetA).magnitude;
            float beat = Beat(age * look.BeatHz, true);
            float sigils = Down(t, 0.84f, 1f) * alpha;
            float hearts = Win(t, 0.22f, 0.34f, 0.84f, 0.97f) * alpha;
            float beam = Win(t, 0.26f, 0.36f, 0.7f, 0.8f) * alpha;
            float braid = Win(t, look.Braid0, look.Braid0 + 0.12f, 0.8f, 0.95f) * alpha;
            float rings = Win(t, 0.04f, 0.22f, 0.84f, 1f) * alpha;
            float bloom = Win(t, 0.66f, 0.76f, 0.8f, 0.93f) * alpha;
            float spin = look.SigilPhase + age * look.SpinDeg;
            float reveal = Seg(t, 0.02f, 0.14f);
            Sigil(ref act.S0, feetA, look.SigilA, look.SigilSize, spin, look.CA, look.CCore, reveal, 0.9f * sigils, age);
            Sigil(ref act.S1, feetB, look.SigilB, look.SigilSize, -spin + 30f, look.CB, look.CCore, reveal, 0.9f * sigils, age);
            // A shared lattice sigil lies under the pair only while their feet are less than 10
            // apart. Its size is apart + 2.8, capped at 12.
            if (apart < 10f) {
                Vector3 ground = mid;
                ground.y = GroundAt(mid.x, mid.z, mid.y);
                Sigil(ref act.S2, ground, look.Lattice, Mathf.Min(12f, apart + 2.8f), -spin * 0.35f, look.CMid, look.CAccent, Seg(t, 0.08f, 0.24f), 0.42f * Win(t, 0.08f, 0.24f, 0.84f, 1f) * alpha, age);
            } else {
                Hide(act.S2);
            }
            if (touching && lean > 0.004f) {
                Vector3 meet = (browA + browB) * 0.5f;
                Glow(batch, meet, 0.24f + 0.08f * beat, look.CMid, 0.38f * lean);
                float spark = Win(t, 0.2f, 0.25f, 0.3f, 0.48f) * alpha;
                if (spark > 0.004f) {
                    Glint(batch, meet, 0.42f + 0.5f * spark, 0f, Mix(look.CCore, White, 0.5f), spark);
                    Glow(batch, meet, 0.2f + 0.5f * spark, look.CCore, 0.7f * spark);
                }
            }
            if (hearts > 0.004f) {
                // Over t 0.3 to 0.72, each heart tints halfway toward the partner's colour.
                float swap = Seg(t, 0.3f, 0.72f);
                HeartGlow(batch, heartA, Mix(look.CA, look.CB, 0.5f * swap), hearts, beat);
                HeartGlow(batch, heartB, Mix(look.CB, look.CA, 0.5f * swap), hearts, beat);
                if (touchA != null) {
                    touchA.HeartK = Mathf.Max(touchA.HeartK, hearts * (0.6f + 0.4f * beat));
                    touchA.HeartPump = Mathf.Max(touchA.HeartPump, 0.22f * beat * hearts);
                }
                if (touchB != null) {
                    touchB.HeartK = Mathf.Max(touchB.HeartK, hearts * (0.6f + 0.4f * beat));
                    touchB.HeartPump = Mathf.Max(touchB.HeartPump, 0.22f * beat * hearts);
                }
            }
            Vector3 span = heartB - heartA;
            float len = span.magnitude;
            if (beam > 0.004f && len > 0.05f) {
                // Beam sample count is 8 plus 5 per unit of length, clamped to 10 to 30. A length
                // of 2 gives 18.
                int points = Mathf.Clamp(8 + (int)(len * 5f), 10, 30);
                SBegin();
                for (int i = 0; i < points; i++) {
                    float s = i / (points - 1f);
                    float pa, pb;
                    Pulses(look, s, age, out pa, out pb);
                    float ends = Up(s, 0f, 0.06f) * (1f - Up(s, 0.94f, 1f));
                    Vector4 col = Mix(look.CA, look.CB, s) + look.CA * (pa * 0.6f) + look.CB * (pb * 0.6f);
                    SPoint(BeamAt(heartA, heartB, s, len), look.BeamW * 2.6f * (0.85f + 0.3f * (pa + pb)), C32(col, beam * (0.22f + 0.4f * (pa + pb)) * ends));
                }
                SEndCam(batch);
                SBegin();
                for (int i = 0; i < points; i++) {
                    float s = i / (points - 1f);
                    float pa, pb;
                    Pulses(look, s, age, out pa, out pb);
                    float ends = Up(s, 0f, 0.06f) * (1f - Up(s, 0.94f, 1f));
                    SPoint(BeamAt(heartA, heartB, s, len), look.BeamW * 0.55f, C32(Mix(look.CCore, White, 0.3f * Mathf.Min(1f, pa + pb)), beam * (0.5f + 0.5f * Mathf.Min(1f, pa + pb)) * ends));
                }
                SEndCam(batch);
                Vector3 along = span / len;
                // normal and binormal form a frame around the beam. Flowing digits circle the beam
                // at radius 0.1 in that frame.
                Vector3 normal = Vector3.Cross(along, Vector3.up);
                if (normal.sqrMagnitude < 1e-06f) {
                    normal = Vector3.right;
                } else {
                    normal.Normalize();
                }
                Vector3 binormal = Vector3.Cross(along, normal);
                // FlowN is scaled by length / 2.5, clamped to 0.4 to 1.6, then limited to 4 to 40.
                // FlowN 20 on a beam of length 5 gives 32.
                int flow = Mathf.Clamp(Mathf.RoundToInt(look.FlowN * Mathf.Clamp(len / 2.5f, 0.4f, 1.6f)), 4, 40);
                for (int side = 0; side < 2; side++) {
                    byte[] digits = side == 0 ? look.DigitsA : look.DigitsB;
                    Vector4 col = Mix(side == 0 ? look.CA : look.CB, White, 0.25f);
                    for (int i = 0; i < flow; i++) {
                        float run = Frac(age * look.FlowSpeed + (float)i / flow + side * 0.5f / flow);
                        // Side 1 runs from B to A, half a turn around the beam from side 0.
                        float s = side == 0 ? run : 1f - run;
                        float angle = s * look.FlowTwist * TAU + i * 2.4f + side * Mathf.PI;
                        Vector3 at = BeamAt(heartA, heartB, s, len) + (normal * Mathf.Cos(angle) + binormal * Mathf.Sin(angle)) * 0.1f;
                        // The mask & 63 means DigitsA and DigitsB each need at least 64 entries.
                        Glyph(hex, at, 0.075f, digits[i * 5 + (int)(age * 2.5f) & 63], col, beam * 0.95f * Up(run, 0f, 0.08f) * (1f - Up(run, 0.86f, 1f)));
                    }
                }
            }
            // For each brow, glyphs rise along a Bezier to a point 0.95 above the brows' midpoint
            // during the first 35% of their cycle. They then spiral up a narrowing column of
            // height BraidH, with the two sides half a turn apart.
            if (braid > 0.004f) {
                Vector3 top = (browA + browB) * 0.5f + Vector3.up * 0.95f;
                for (int side = 0; side < 2; side++) {
                    Vector3 start = (side == 0 ? browA : browB) + Vector3.up * 0.1f;
                    Vector3 ctrl = start + Vector3.up * 0.85f + (top - start) * 0.25f;
                    Vector4 own = side == 0 ? look.CA : look.CB;
                    for (int i = 0; i < look.BraidN; i++) {
                        float u = Frac((float)i / look.BraidN + age * look.BraidRise);
                        Vector3 at;
                        Vector4 col;
                        float size;
                        if (u < 0.35f) {
                            at = Bez(start, ctrl, top, u / 0.35f);
                            col = own;
                            size = 0.085f;
                        } else {
                            float v = (u - 0.35f) / 0.65f;
                            float angle = TAU * look.BraidTwist * v + age * look.BraidSpin + side * Mathf.PI;
                            float radius = 0.17f * (1f - 0.4f * v) + 0.03f;
                            at = top + Vector3.up * (v * look.BraidH) + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                            col = Mix(own, look.CMid, v);
                            size = 0.085f * (1f - 0.3f * v);
                        }
                        Glyph(batch, at, size, i * 5 + side * 7 + (int)(age * 3f) & 15, Mix(col, White, 0.2f), braid * Up(u, 0f, 0.06f) * (1f - Up(u, 0.82f, 1f)));
                    }
                }
                SBegin();
                for (int i = 0; i <= 8; i++) {
                    float u = i / 8f;
                    SPoint(top + Vector3.up * (u * look.BraidH), 0.03f * (1f - 0.5f * u), C32(look.CMid, braid * 0.45f * (1f - u) * Up(u, 0f, 0.1f)));
                }
                SEndCam(batch);
                Glow(batch, top, 0.5f + 0.15f * beat, look.CMid, braid * 0.4f);
            }
            if (rings > 0.004f) {
                // The rings surround both carriers: the base radius is half their distance plus
                // 1.05, never under 1.7. Odd rings tilt the other way.
                float baseRadius = Mathf.Max(apart * 0.5f + 1.05f, 1.7f);
                Quaternion tilt = Quaternion.AngleAxis(look.RingTilt, dir);
                Quaternion untilt = Quaternion.Inverse(tilt);
                for (int r = 0; r < look.Rings; r++) {
                    float radius = baseRadius + 0.32f * r;
                    Vector3 centre = mid + Vector3.up * ((0.9f + 0.55f * r) * look.RingLift);
                    Quaternion rot = (r & 1) == 0 ? tilt : untilt;
                    // Glyph count follows the circumference times RingDensity, clamped to 14 to
                    // 96. RingSpeed is indexed by ring, so it needs at least Rings entries.
                    int count = Mathf.Clamp(Mathf.RoundToInt(TAU * radius * look.RingDensity), 14, 96);
                    float turn0 = age * look.RingSpeed[r] * TAU;
                    for (int i = 0; i < count; i++) {
                        float angle = turn0 + i * TAU / count;
                        float twinkle = 0.5f + 0.5f * Mathf.Sin(age * 3.1f + i * 1.7f + r);
                        Vector3 at = centre + rot * new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                        Glyph(batch, at, 0.085f, i * 7 + r * 5 + (int)(age * 1.3f + i * 0.13f) & 15, Mix(look.CAccent, look.CMid, i % 3 * 0.5f), rings * (0.4f + 0.35f * twinkle));
                    }
                    SBegin();
                    Color32 line = C32(look.CAccent, rings * 0.2f);
                    for (int i = 0; i <= 48; i++) {
                        float angle = i * TAU / 48f;
                        SPoint(centre + rot * new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius), 0.012f, line);
                    }
                    SEndCam(batch);
                }
            }
            // The bloom and burst centre on the meeting brows when touching, and otherwise on the
            // middle of the beam.
            Vector3 focus = touching ? (browA + browB) * 0.5f : BeamAt(heartA, heartB, 0.5f, len);
            if (bloom > 0.004f) {
                Glow(batch, focus, 0.5f + 1.1f * bloom, Mix(look.CMid, White, 0.45f), 0.65f * bloom);
                Glow(batch, focus, 0.3f + 2.2f * bloom, look.CMid, 0.2f * bloom);
            }
            float wave = Seg(t, 0.7f, 0.92f);
            if (wave > 0f && wave < 1f) {
                Vector3 ground = mid;
                ground.y = GroundAt(mid.x, mid.z, mid.y);
                GroundRing(batch, ground, 0.6f + 3.4f * wave, 0.05f + 0.05f * (1f - wave), look.CMid, 0.6f * (1f - wave) * (1f - wave) * Up(t, 0.7f, 0.72f) * alpha, 56, 1f, 0f);
            }
            float burst = Seg(t, 0.72f, 0.97f);
            if (burst > 0f && burst < 1f) {
                for (int i = 0; i < look.SparkN; i++) {
                    float yaw = LifeHash.H01(look.H, 100 + i) * TAU;
                    float pitch = 0.15f + 0.7f * LifeHash.H01(look.H, 200 + i);
                    float speed = 1.4f + 1.2f * LifeHash.H01(look.H, 300 + i);
                    Vector3 ray = new Vector3(Mathf.Cos(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Sin(yaw) * Mathf.Cos(pitch));
                    // Sparks fly outward from the focus and fall by 1.1 × burst², which gives a
                    // gravity-like drop.
                    Vector3 at = focus + ray * (0.25f + speed * burst) + Vector3.down * (1.1f * burst * burst);
                    Glint(batch, at, 0.08f + 0.2f * (1f - burst), LifeHash.H01(look.H, 400 + i), (i & 1) == 0 ? look.CAccent : look.CCore, (1f - burst) * alpha);
                }
            }
            // Each carrier is lit in its partner's colour, from the direction of the partner's
            // heart.
            float light = 0.22f * beam + 0.3f * bloom + 0.08f * hearts * beat;
            if (light > 0.004f) {
                if (touchA != null) {
                    AddLight(touchA, Disp(Mix(look.CB, look.CCore, 0.4f)), light, heartB - heartA, 0.45f);
                }
                if (touchB != null) {
                    AddLight(touchB, Disp(Mix(look.CA, look.CCore, 0.4f)), light, heartA - heartB, 0.45f);
                }
            }
            float eye = 0.32f * bloom + 0.1f * beam;
            if (eye > 0.004f) {
                if (touchA != null) {
                    Eye(touchA, eye, look.CMid);
                }
                if (touchB != null) {
                    Eye(touchB, eye, look.CMid);
                }
            }
        }

        /// <summary>
        /// A pulsing soft glow with a smaller whitened core. The beat value, from 0 to 1, sets both
        /// size and strength.
        /// </summary>
        private void HeartGlow(LifeBatch batch, Vector3 at, Vector4 col, float k, float beat) {
            Glow(batch, at, 0.36f + 0.24f * beat, col, k * (0.35f + 0.45f * beat));
            Glow(batch, at, 0.13f + 0.05f * beat, Mix(col, White, 0.65f), k * 0.9f);
        }

        /// <summary>
        /// Queues a facing direction and lean for this frame. leanDeg may be negative. StanceFrame
        /// compares magnitudes, so a stance lean replaces the current lean only when it is larger
        /// in size.
        /// </summary>
        public void Stance(int view, Vector3 dirWorld, float k01, float leanDeg) {
            if (_disposed || _off || !(k01 > 0.004f)) {
                return;
            }
            if (_nStance == _stView.Length) {
                int size = _nStance * 2;
                Array.Resize(ref _stView, size);
                Array.Resize(ref _stDir, size);
                Array.Resize(ref _stK, size);
                Array.Resize(ref _stLean, size);
            }
            _stView[_nStance] = view;
            _stDir[_nStance] = dirWorld;
            _stK[_nStance] = Mathf.Clamp01(k01);
            _stLean[_nStance] = leanDeg;
            _nStance++;
        }

        /// <summary>
        /// Turns each queued resident toward its flattened direction and applies the stance lean,
        /// then empties the queue. It runs after links, drinking and grooming, and before illness.
        /// </summary>
        private void StanceFrame() {
            for (int i = 0; i < _nStance; i++) {
                ResidentView view = ViewAt(_stView[i]);
                if (view == null || view.Fig == null || view.R == null || view.R.Sim == null || !view.R.Sim.Alive) {
                    continue;
                }
                Touch touch = TouchOf(view);
                Vector3 dir = Flat(_stDir[i]);
                if (dir.sqrMagnitude > 1e-06f) {
                    YawTo(touch, YawOf(dir.normalized), _stK[i]);
                }
                if (Mathf.Abs(_stLean[i]) > Mathf.Abs(touch.Lean)) {
                    touch.Lean = _stLean[i];
                }
            }
            _nStance = 0;
        }

        /// <summary>
        /// Starts or refreshes the link between two residents. It is ignored for a single index, a
        /// missing seed or two equal seeds. A matching act is found whichever order the seeds come
        /// in, and a swapped call also swaps the indices, so IdxA always pairs with SeedA.
        /// </summary>
        public void Link(int indexA, int indexB, float t01) {
            if (_disposed || _off || indexA == indexB) {
                return;
            }
            string seedA = SeedAt(indexA);
            string seedB = SeedAt(indexB);
            if (seedA == null || seedB == null || Same(seedA, seedB)) {
                return;
            }
            Act act = null;
            bool swapped = false;
            for (int i = 0; i < _acts.Count; i++) {
                Act existing = _acts[i];
                if (existing.K == Kind.Link) {
                    if (Same(existing.SeedA, seedA) && Same(existing.SeedB, seedB)) {
                        act = existing;
                        break;
                    }
                    if (Same(existing.SeedA, seedB) && Same(existing.SeedB, seedA)) {
                        act = existing;
                        swapped = true;
                        break;
                    }
                }
            }
            if (act == null) {
                act = NewAct(Kind.Link);
                act.SeedA = seedA;
                act.SeedB = seedB;
            }
            act.IdxA = swapped ? indexB : indexA;
            act.IdxB = swapped ? indexA : indexB;
            Called(act, t01);
        }

        /// <summary>
        /// Compile with no fail point, marked by -1.
        /// </summary>
        public void Compile(int carrier, float t01, string childSeed) {
            Compile(carrier, t01, childSeed, -1f);
        }

        /// <summary>
        /// Starts or refreshes a compile, keyed by the carrier's seed and the child seed. An empty
        /// child seed falls back to the carrier's own seed. A negative or NaN fail point means the
        /// compile never fails. Otherwise the value is clamped to 0 to 1 and sets when the flicker
        /// peaks.
        /// </summary>
        public void Compile(int carrier, float t01, string childSeed, float failAt01) {
            if (_disposed || _off) {
                return;
            }
            string seed = SeedAt(carrier);
            if (seed == null) {
                return;
            }
            string child = string.IsNullOrEmpty(childSeed) ? seed : childSeed;
            Act act = null;
            for (int i = 0; i < _acts.Count; i++) {
                Act existing = _acts[i];
                if (existing.K == Kind.Compile && Same(existing.SeedA, seed) && Same(existing.Child, child)) {
                    act = existing;
                    break;
                }
            }
            if (act == null) {
                act = NewAct(Kind.Compile);
                act.SeedA = seed;
                act.Child = child;
            }
            act.IdxA = carrier;
            act.FailAt = failAt01 >= 0f && !float.IsNaN(failAt01) ? Mathf.Clamp01(failAt01) : -1f;
            Called(act, t01);
        }

        /// <summary>
        /// Queues a drinking lean and facing for this frame. Frame applies it before grooming.
        /// </summary>
        public void Drink(int view, float k01, Vector3 dir) {
            if (_disposed || _off || !(k01 > 0.004f)) {
                return;
            }
            if (_nDrink == _drinkView.Length) {
                Array.Resize(ref _drinkView, _nDrink * 2);
                Array.Resize(ref _drinkK, _nDrink * 2);
                Array.Resize(ref _drinkDir, _nDrink * 2);
            }
            _drinkView[_nDrink] = view;
            _drinkK[_nDrink] = Mathf.Clamp01(k01);
            _drinkDir[_nDrink] = dir;
            _nDrink++;
        }

        /// <summary>
        /// Starts or refreshes a first execution, keyed by the child seed. If no child seed is
        /// given, the seed at that index is used. SeedA is updated on every call, so Resolve can
        /// fall back to it when no resident carries the child seed yet.
        /// </summary>
        public void FirstExecution(int child, string childSeed, float t01) {
            if (_disposed || _off) {
                return;
            }
            string seed = SeedAt(child);
            string kid = !string.IsNullOrEmpty(childSeed) ? childSeed : seed;
            if (string.IsNullOrEmpty(kid)) {
                return;
            }
            Act act = null;
            for (int i = 0; i < _acts.Count; i++) {
                Act existing = _acts[i];
                if (existing.K == Kind.Boot && Same(existing.Child, kid)) {
                    act = existing;
                    break;
                }
            }
            if (act == null) {
                act = NewAct(Kind.Boot);
                act.Child = kid;
            }
            act.SeedA = seed;
            act.IdxA = child;
            Called(act, t01);
        }

        /// <summary>
        /// Releases every act, undoes the figure changes for touches whose view is still listed and
        /// still has a figure, returns every touch to the pool, and hides all batches, sigils and
        /// feeds. The effect stays usable afterwards.
        /// </summary>
        public void Clear() {
            for (int i = _acts.Count - 1; i >= 0; i--) {
                ReleaseAct(i);
            }
            for (int i = _touches.Count - 1; i >= 0; i--) {
                Touch touch = _touches[i];
                // A touch whose view has left the list, or lost its figure, is pooled without
                // being undone.
                if (touch.V != null && _views.Contains(touch.V) && touch.V.Fig != null) {
                    Restore(touch);
                }
                _touchPool.Push(touch);
                touch.V = null;
            }
            _touches.Clear();
            if (_hex != null) {
                _hex.Hide();
            }
            for (int i = 0; i < _fam.Length; i++) {
                if (_fam[i] != null) {
                    _fam[i].Hide();
                }
            }
            if (_sigils != null) {
                _sigils.HideAll();
            }
            for (int i = 0; i < _feeds.Count; i++) {
                _feeds[i].Busy = false;
                _feeds[i].Hide();
            }
        }

        /// <summary>
        /// Runs only once. Clear runs first, while the figures and owned objects still exist, and
        /// then every owned object and the root are destroyed.
        /// </summary>
        public void Dispose() {
            if (_disposed) {
                return;
            }
            Clear();
            _disposed = true;
            foreach (UnityEngine.Object obj in _owned) {
                if (obj != null) {
                    UnityEngine.Object.Destroy(obj);
                }
            }
            _owned.Clear();
            if (_root != null) {
                UnityEngine.Object.Destroy(_root.gameObject);
            }
        }

        /// <summary>
        /// Gives a camera target for the first visible link act (Fade over 0.05) that involves the
        /// view: the midpoint 1.9 above the carriers, with a distance need of 10.5 + 1.6 × their
        /// separation. Carriers 4 apart give 16.9. It uses the views resolved in the last frame.
        /// </summary>
        public bool Focus(int view, out Vector3 at, out float need) {
            at = Vector3.zero;
            need = 0f;
            if (view < 0 || view >= _views.Count) {
                return false;
            }
            ResidentView target = _views[view];
            for (int i = 0; i < _acts.Count; i++) {
                Act act = _acts[i];
                if (act.K != Kind.Link || act.A == null || act.B == null) {
                    continue;
                }
                if (act.A != target && act.B != target) {
                    continue;
                }
                if (act.Fade <= 0.05f) {
                    continue;
                }
                Vector3 posA = act.A.DrawnPos;
                Vector3 posB = act.B.DrawnPos;
                at = (posA + posB) * 0.5f + Vector3.up * 1.9f;
                need = 10.5f + Vector3.Distance(posA, posB) * 1.6f;
                return true;
            }
            return false;
        }

        public static string PreviewCode(string seedA, string seedB) {
            return LifeHash.Mix(seedA, seedB);
        }

        private static bool Same(string a, string b) {
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>
        /// Exceptions from the callback and empty seeds both come back as null, so callers treat
        /// them as an unknown resident.
        /// </summary>
        private string SeedAt(int i) {
            if (_seedAt == null) {
                return null;
            }
            string seed = null;
            try {
                seed = _seedAt(i);
            } catch {
                seed = null;
            }
            if (!string.IsNullOrEmpty(seed)) {
                return seed;
            }
            return null;
        }

        /// <summary>
        /// A new act starts at full Fade but with In at 0, so it fades in over 0.25 s through In.
        /// </summary>
        private Act NewAct(Kind kind) {
            Act act = _actPool.Count > 0 ? _actPool.Pop() : new Act();
            act.Reset();
            act.K = kind;
            act.Fade = 1f;
            act.In = 0f;
            _acts.Add(act);
            return act;
        }

        /// <summary>
        /// NaN progress becomes 0. The timestamp uses the same unscaled clock that Frame's orphan
        /// check reads.
        /// </summary>
        private void Called(Act act, float t01) {
            act.T = float.IsNaN(t01) ? 0f : Mathf.Clamp01(t01);
            act.LastCall = Time.unscaledTime;
        }

        /// <summary>
        /// Returns the act's sigils and feed, removes the act from the list and pools it. Callers
        /// loop backwards, so removing an entry does not skip the next one.
        /// </summary>
        private void ReleaseAct(int i) {
            Act act = _acts[i];
            if (_sigils != null) {
                _sigils.Release(act.S0);
                _sigils.Release(act.S1);
                _sigils.Release(act.S2);
            }
            if (act.Feed != null) {
                act.Feed.Busy = false;
                act.Feed.Hide();
            }
            _acts.RemoveAt(i);
            act.Reset();
            _actPool.Push(act);
        }

        private ResidentView ViewAt(int i) {
            if (i < 0 || i >= _views.Count) {
                return null;
            }
            return _views[i];
        }

        /// <summary>
        /// Looks at the hint index first and then scans the whole list. The first resident with a
        /// matching seed decides the result: if that resident has no World, the result is null.
        /// </summary>
        private ResidentView Find(string seed, int hint) {
            if (string.IsNullOrEmpty(seed)) {
                return null;
            }
            ResidentView view = ViewAt(hint);
            if (view != null && Same(view.R.Seed, seed)) {
                if (view.R.Sim.World == null) {
                    return null;
                }
                return view;
            }
            for (int i = 0; i < _views.Count; i++) {
                view = _views[i];
                if (Same(view.R.Seed, seed)) {
                    if (view.R.Sim.World == null) {
                        return null;
                    }
                    return view;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs every frame, so acts follow their residents even when list positions change. A boot
        /// act looks for the child seed first and then the carrier seed. A link whose two seeds
        /// resolve to the same view fails.
        /// </summary>
        private bool Resolve(Act act) {
            switch (act.K) {
            case Kind.Link:
                act.A = Find(act.SeedA, act.IdxA);
                act.B = Find(act.SeedB, act.IdxB);
                return act.A != null && act.B != null && act.A != act.B;
            case Kind.Compile:
                act.A = Find(act.SeedA, act.IdxA);
                act.B = null;
                return act.A != null;
            default:
                act.A = Find(act.Child, act.IdxA);
                if (act.A == null) {
                    act.A = Find(act.SeedA, act.IdxA);
                }
                act.B = null;
                return act.A != null;
            }
        }

        /// <summary>
        /// Created in the middle of a frame, after Frame has begun the existing batches. That is
        /// why Begin is called here, so Frame's End can close the batch consistently.
        /// </summary>
        private LifeBatch HexBatch() {
            if (_hex == null) {
                if (_hexAtlas == null) {
                    _hexAtlas = Atlas("0123456789ABCDEF", "life-fx-glyphs-hex");
                }
                _hex = new LifeBatch(_root, "life-fx-code", _hexAtlas, Q_AIR, 256, _owned);
                _hex.Begin();
            }
            return _hex;
        }

        private LifeBatch FamBatch(int fam) {
            // Wraps any index, including negative ones, into the family range. With n families, -1
            // becomes n - 1.
            fam = (fam % _fam.Length + _fam.Length) % _fam.Length;
            if (_fam[fam] == null) {
                if (_famAtlas[fam] == null) {
                    _famAtlas[fam] = Atlas(LifePal.FAMILIES[fam], "life-fx-glyphs-" + fam.ToString());
                }
                _fam[fam] = new LifeBatch(_root, "life-fx-link-" + fam.ToString(), _famAtlas[fam], Q_AIR, 512, _owned);
                _fam[fam].Begin();
            }
            return _fam[fam];
        }

        /// <summary>
        /// Returns null when the sigil system could not be built or is not Ok. Sigil then draws
        /// nothing.
        /// </summary>
        private LifeSigils Sigils() {
            if (!_sigilsTried) {
                _sigilsTried = true;
                _sigils = new LifeSigils(_root, Q_GROUND, _owned);
            }
            if (_sigils == null || !_sigils.Ok) {
                return null;
            }
            return _sigils;
        }

        /// <summary>
        /// Reuses the first feed that is not busy, or adds a new one. Busy is cleared again when
        /// the act is released or Clear runs.
        /// </summary>
        private LifeFeed GetFeed() {
            for (int i = 0; i < _feeds.Count; i++) {
                if (!_feeds[i].Busy) {
                    _feeds[i].Busy = true;
                    return _feeds[i];
                }
            }
            LifeFeed feed = new LifeFeed(_root, Q_FEED, _owned) { Busy = true };
            _feeds.Add(feed);
            return feed;
        }

        /// <summary>
        /// Builds a 32×32 atlas as a 4×4 grid of 8-pixel cells holding the first 16 characters. Any
        /// cell without a character gets a space. Each 5×7 glyph row is read from its high bit (16)
        /// leftward, and rows are flipped because texture y runs upward. The background is
        /// transparent white, with point filtering and a linear colour texture.
        /// </summary>
        private Texture2D Atlas(string glyphs, string name) {
            Color32[] pixels = new Color32[1024];
            for (int i = 0; i < pixels.Length; i++) {
                pixels[i] = new Color32(255, 255, 255, 0);
            }
            for (int cell = 0; cell < 16; cell++) {
                byte[] rows = ValeFont.Glyph(cell < glyphs.Length ? glyphs[cell] : ' ');
                int x0 = cell % 4 * 8;
                int y0 = cell / 4 * 8;
                for (int row = 0; row < 7; row++) {
                    for (int col = 0; col < 5; col++) {
                        if ((rows[row] & 16 >> col) != 0) {
                            pixels[(y0 + (6 - row)) * 32 + x0 + col] = new Color32(255, 255, 255, 255);
                        }
                    }
                }
            }
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false, true);
            tex.name = name;
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            _owned.Add(tex);
            return tex;
        }

        /// <summary>
        /// One tick that throws counts as a fault, and a clean tick resets the count. Only the
        /// first fault in a run is logged. The third consecutive fault records Problem, clears
        /// everything and switches the effect off. A throw, then a clean tick, then a throw never
        /// stops it.
        /// </summary>
        public void Tick(float dt, float t, Camera cam, ValeMath.Terrain terrain) {
            if (_disposed || _off) {
                return;
            }
            try {
                Frame(dt, t, cam, terrain);
                _faults = 0;
            } catch (Exception e) {
                _faults++;
                if (_faults == 1) {
                    Debug.LogError("[EVO-FX] the life FX threw: " + e);
                }
                if (_faults >= 3) {
                    Problem = e.GetType().Name + ": " + e.Message;
                    Debug.LogError("[EVO-FX] the life FX stopped: " + Problem);
                    try {
                        Clear();
                    } catch {
                    }
                    _off = true;
                }
            }
        }

        /// <summary>
        /// Per-frame work. The order matters: touch accumulators and batches are reset first, acts
        /// and queues add to them, the batches end, and only then are the touches written to the
        /// figures.
        /// </summary>
        private void Frame(float dt, float t, Camera cam, ValeMath.Terrain terrain) {
            _t = t;
            _cam = cam;
            _terrain = terrain;
            if (cam != null) {
                Transform camTransform = cam.transform;
                _camPos = camTransform.position;
                _camRight = camTransform.right;
                _camUp = camTransform.up;
                _camRot = camTransform.rotation;
            }
            float now = Time.unscaledTime;
            // Sigil shader time advances only while sigils exist and work.
            if (_sigils != null && _sigils.Ok) {
                _sigT += dt;
                Shader.SetGlobalFloat(IdArenaTime, _sigT);
            }
            // Begin clears each touch's inputs and its Seen flag. Touches that nothing refreshes
            // this frame are settled back toward rest in ApplyTouches.
            for (int i = 0; i < _touches.Count; i++) {
                _touches[i].Begin();
            }
            if (_hex != null) {
                _hex.Begin();
            }
            for (int i = 0; i < _fam.Length; i++) {
                if (_fam[i] != null) {
                    _fam[i].Begin();
                }
            }
            // The loop runs backwards because ReleaseAct removes entries.
            for (int i = _acts.Count - 1; i >= 0; i--) {
                Act act = _acts[i];
                bool called = now - act.LastCall <= ORPHAN_S;
                // An act whose residents cannot be found is kept but hidden while it is still
                // called, and released once it is orphaned.
                if (!Resolve(act)) {
                    if (!called) {
                        ReleaseAct(i);
                    } else {
                        HideAct(act);
                    }
                    continue;
                }
                // A compile with a fail point that stops being called while its carrier lives
                // starts its collapse instead of fading.
                if (!called && act.K == Kind.Compile && act.FailAt >= 0f && !act.Gutter && act.A.R.Sim.Alive) {
                    act.Gutter = true;
                    act.GutterAge = 0f;
                }
                // A call again restores Fade at 4 per second and cancels any collapse.
                if (called) {
                    act.Fade = Mathf.Min(1f, act.Fade + dt * 4f);
                    act.Gutter = false;
                } else if (act.Gutter) {
                    act.GutterAge += dt;
                    act.Fade = 1f;
                    if (act.GutterAge >= GUTTER_S) {
                        ReleaseAct(i);
                        continue;
                    }
                } else {
                    // Other uncalled acts fade to zero over FADE_S and are then released.
                    act.Fade -= dt / FADE_S;
                    if (act.Fade <= 0f) {
                        ReleaseAct(i);
                        continue;
                    }
                }
                // In ramps to 1 over 0.25 s, and age counts seconds the act has been drawn.
                act.In = Mathf.Min(1f, act.In + dt * 4f);
                act.Age += dt;
                switch (act.K) {
                case Kind.Link:
                    DrawLink(act, dt);
                    break;
                case Kind.Compile:
                    DrawCompile(act);
                    break;
                default:
                    DrawBoot(act);
                    break;
                }
            }
            // Drinking leans the figure up to 26° by weight and turns it toward the flattened
            // direction, when there is one.
            for (int i = 0; i < _nDrink; i++) {
                ResidentView view = ViewAt(_drinkView[i]);
                if (view == null || view.Fig == null || view.R == null || view.R.Sim == null || !view.R.Sim.Alive) {
                    continue;
                }
                Touch touch = TouchOf(view);
                float k = _drinkK[i];
                touch.Lean = Mathf.Max(touch.Lean, DRINK_LEAN * k);
                Vector3 dir = Flat(_drinkDir[i]);
                if (dir.sqrMagnitude > 1e-06f) {
                    YawTo(touch, YawOf(dir.normalized), k);
                }
            }
            _nDrink = 0;
            GroomFrame();
            StanceFrame();
            IllFrame();
            if (_hex != null) {
                _hex.End();
            }
            for (int i = 0; i < _fam.Length; i++) {
                if (_fam[i] != null) {
                    _fam[i].End();
                }
            }
            ApplyTouches(dt);
        }

        /// <summary>
        /// Returns the touch for this view and marks it seen, creating one from the pool if needed.
        /// A new touch starts with nothing applied and no cached heart.
        /// </summary>
        private Touch TouchOf(ResidentView view) {
            for (int i = 0; i < _touches.Count; i++) {
                if (_touches[i].V == view) {
                    _touches[i].Seen = true;
                    return _touches[i];
                }
            }
            Touch touch = _touchPool.Count > 0 ? _touchPool.Pop() : new Touch();
            touch.V = view;
            touch.Begin();
            touch.Seen = true;
            touch.WasLit = touch.WasEye = touch.WasHide = false;
            touch.HeartLooked = false;
            touch.Heart = null;
            touch.HeartMat = null;
            _touches.Add(touch);
            return touch;
        }

        /// <summary>
        /// Searches once per touch lifetime for "bodyG/heart" under the figure root and caches its
        /// transform and material. A missing heart is not searched for again.
        /// </summary>
        private static void LookHeart(Touch touch) {
            if (touch.HeartLooked) {
                return;
            }
            touch.HeartLooked = true;
            Transform root = touch.V != null && touch.V.Fig != null ? touch.V.Fig.Root : null;
            touch.Heart = root != null ? root.Find("bodyG/heart") : null;
            if (touch.Heart != null) {
                MeshRenderer renderer = touch.Heart.GetComponent<MeshRenderer>();
                touch.HeartMat = renderer != null ? renderer.sharedMaterial : null;
            }
        }

        /// <summary>
        /// A touch whose view is gone or has no figure is dropped without being undone. A seen
        /// touch is applied. An unseen touch eases back to rest and is dropped once settled.
        /// </summary>
        private void ApplyTouches(float dt) {
            for (int i = _touches.Count - 1; i >= 0; i--) {
                Touch touch = _touches[i];
                if (touch.V == null || touch.V.Fig == null || !_views.Contains(touch.V)) {
                    DropTouch(i);
                } else if (touch.Seen) {
                    Apply(touch);
                } else if (Settle(touch, dt)) {
                    DropTouch(i);
                }
            }
        }

        private void DropTouch(int i) {
            Touch touch = _touches[i];
            _touches.RemoveAt(i);
            touch.V = null;
            touch.Heart = null;
            touch.HeartMat = null;
            _touchPool.Push(touch);
        }

        /// <summary>
        /// Writes the accumulated shift, lean and yaw into the view. It sets or clears the figure's
        /// effect light, eye glow, heart opacity, heart pulse and hide, and the Was flags record
        /// what must be undone later.
        /// </summary>
        private void Apply(Touch touch) {
            ResidentView view = touch.V;
            var fig = view.Fig;
            view.FxShift = touch.Shift;
            view.FxLean = touch.Lean;
            view.FxYaw = touch.Yaw;
            view.FxYawK = Mathf.Clamp01(touch.YawK);
            if (touch.Lit) {
                float r = touch.LR;
                float g = touch.LG;
                float b = touch.LB;
                float peak = Mathf.Max(r, Mathf.Max(g, b));
                // Soft knee on the summed light: peaks above 0.24 approach 0.5. A peak of 0.5
                // becomes 0.24 + 0.26 × (1 - e⁻¹) ≈ 0.40, so every channel is scaled by about
                // 0.81.
                if (peak > KNEE) {
                    float scale = (KNEE + 0.26f * (1f - Mathf.Exp(-(peak - KNEE) / 0.26f))) / peak;
                    r *= scale;
                    g *= scale;
                    b *= scale;
                }
                Vector3 dir = touch.LDir.sqrMagnitude > 1e-08f ? touch.LDir.normalized : Vector3.up;
                fig.SetFxLight(true, new Vector4(r, g, b, Mathf.Clamp01(touch.LWrap)), new Vector4(dir.x, dir.y, dir.z, 0.6f));
                touch.WasLit = true;
            } else if (touch.WasLit) {
                fig.SetFxLight(false, Vector4.zero, Vector4.zero);
                touch.WasLit = false;
            }
            if (touch.EyeK > 0.004f) {
                fig.EyeGlowColor = new Color(touch.EyeCol.x, touch.EyeCol.y, touch.EyeCol.z, 1f);
                fig.EyeGlowK = Mathf.Clamp01(touch.EyeK);
                touch.WasEye = true;
            } else if (touch.WasEye) {
                fig.EyeGlowK = 0f;
                touch.WasEye = false;
            }
            if (touch.HeartK > 0.004f || touch.HeartPump > 0.001f) {
                LookHeart(touch);
                if (touch.HeartMat != null && touch.HeartK > 0.004f) {
                    // Opacity is pulled toward 1 in proportion to HeartK.
                    float opacity = touch.HeartMat.GetFloat(IdOpacity);
                    touch.HeartMat.SetFloat(IdOpacity, Mathf.Lerp(opacity, 1f, Mathf.Clamp01(touch.HeartK)));
                }
                if (touch.Heart != null && touch.HeartPump > 0.001f) {
                    touch.Heart.localScale *= 1f + touch.HeartPump;
                }
            }
            // Hiding applies only to living residents. A hide left from an earlier frame is reset
            // to 0 once no act requests it.
            if (touch.Hiding && view.R.Sim.Alive) {
                SetHide(view, touch.Hide);
                touch.WasHide = true;
                return;
            }
            if (touch.WasHide) {
                if (view.R.Sim.Alive) {
                    SetHide(view, 0f);
                }
                touch.WasHide = false;
            }
        }

        /// <summary>
        /// Eases shift, lean and yaw weight toward zero with rate 9: at dt 1/60, k ≈ 0.14 per
        /// frame. Light and eye glow are switched off at once. Hide shrinks at 3 per second. It
        /// returns true when all values are near zero, and then zeroes them exactly.
        /// </summary>
        private bool Settle(Touch touch, float dt) {
            ResidentView view = touch.V;
            float k = 1f - Mathf.Exp(-dt * 9f);
            view.FxShift = Vector3.Lerp(view.FxShift, Vector3.zero, k);
            view.FxLean = Mathf.Lerp(view.FxLean, 0f, k);
            view.FxYawK = Mathf.Lerp(view.FxYawK, 0f, k);
            if (touch.WasLit) {
                view.Fig.SetFxLight(false, Vector4.zero, Vector4.zero);
                touch.WasLit = false;
            }
            if (touch.WasEye) {
                view.Fig.EyeGlowK = 0f;
                touch.WasEye = false;
            }
            bool stillHidden = false;
            if (touch.WasHide) {
                if (view.R.Sim.Alive) {
                    float hide = Mathf.Max(0f, view.Vanish - dt * 3f);
                    SetHide(view, hide);
                    stillHidden = hide > 0f;
                }
                if (!stillHidden) {
                    touch.WasHide = false;
                }
            }
            bool settled = view.FxShift.sqrMagnitude < 1e-06f && Mathf.Abs(view.FxLean) < 0.05f && view.FxYawK < 0.01f && !stillHidden;
            if (settled) {
                view.FxShift = Vector3.zero;
                view.FxLean = 0f;
                view.FxYawK = 0f;
            }
            return settled;
        }

        /// <summary>
        /// Undoes everything at once, unlike Settle, for use when touches are cleared.
        /// </summary>
        private void Restore(Touch touch) {
            ResidentView view = touch.V;
            view.FxShift = Vector3.zero;
            view.FxLean = 0f;
            view.FxYawK = 0f;
            if (touch.WasLit) {
                view.Fig.SetFxLight(false, Vector4.zero, Vector4.zero);
            }
            if (touch.WasEye) {
                view.Fig.EyeGlowK = 0f;
            }
            if (touch.WasHide && view.R.Sim.Alive) {
                SetHide(view, 0f);
            }
            touch.WasLit = touch.WasEye = touch.WasHide = false;
        }

        /// <summary>
        /// Stores the hide amount in Vanish. Unless the change is under 1e-5 or there is no anchor,
        /// it scales the anchor by 1 - smoothstep(h) (never below 0.001 × ResidentView.K) and
        /// lowers it by 0.35 per unit of change. Going from 0 to 1 shrinks the figure to almost
        /// nothing and sinks it 0.35.
        /// </summary>
        private static void SetHide(ResidentView view, float h) {
            h = Mathf.Clamp01(h);
            float was = Mathf.Clamp01(view.Vanish);
            view.Vanish = h;
            if (Mathf.Abs(h - was) < 1e-05f || view.Anchor == null) {
                return;
            }
            float scale = 1f - h * h * (3f - 2f * h);
            view.Anchor.localScale = Vector3.one * ResidentView.K * Mathf.Max(0.001f, scale);
            view.Anchor.position += Vector3.down * (0.35f * (h - was));
        }

        /// <summary>
        /// The strongest weight wins. On a tie, the yaw that came first is kept.
        /// </summary>
        private static void YawTo(Touch touch, float yaw, float k) {
            if (k > touch.YawK) {
                touch.YawK = k;
                touch.Yaw = yaw;
            }
        }

        /// <summary>
        /// Adds the light colour into the touch and adds its direction weighted by luma, so
        /// brighter sources steer the final direction more. Near-black contributions are dropped.
        /// </summary>
        private static void AddLight(Touch touch, Vector4 disp, float k, Vector3 dirTo, float wrap) {
            float r = disp.x * k;
            float g = disp.y * k;
            float b = disp.z * k;
            float luma = r * 0.2126f + g * 0.7152f + b * 0.0722f;
            if (!(luma > 0.0005f)) {
                return;
            }
            touch.LR += r;
            touch.LG += g;
            touch.LB += b;
            touch.LDir += (dirTo.sqrMagnitude > 1e-08f ? dirTo.normalized : Vector3.up) * luma;
            touch.LWrap = Mathf.Max(touch.LWrap, wrap);
            touch.Lit = true;
        }

        /// <summary>
        /// The strongest eye request decides both the strength and the colour.
        /// </summary>
        private static void Eye(Touch touch, float k, Vector4 col) {
            if (k > touch.EyeK) {
                touch.EyeK = k;
                touch.EyeCol = col;
            }
        }

        /// <summary>
        /// Smoothstep clamped to 0 to 1.
        /// </summary>
        private static float S01(float x) {
            x = x < 0f ? 0f : x > 1f ? 1f : x;
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Linear progress of t from a to b, clamped. When b ≤ a it becomes a step at b.
        /// </summary>
        private static float Seg(float t, float a, float b) {
            if (!(b > a)) {
                return t >= b ? 1f : 0f;
            }
            return Mathf.Clamp01((t - a) / (b - a));
        }

        private static float Up(float t, float a, float b) {
            return S01(Seg(t, a, b));
        }

        private static float Down(float t, float a, float b) {
            return 1f - S01(Seg(t, a, b));
        }

        /// <summary>
        /// Smoothly rises over a to b and falls over c to d. Win(0.9, 0, 0.2, 0.8, 1) = 1 × (1 -
        /// S01(0.5)) = 0.5.
        /// </summary>
        private static float Win(float t, float a, float b, float c, float d) {
            return Up(t, a, b) * (1f - Up(t, c, d));
        }

        /// <summary>
        /// One sine hump over 0 to 1, and zero outside that range.
        /// </summary>
        private static float Bump(float x) {
            if (x > 0f && x < 1f) {
                return Mathf.Sin(x * Mathf.PI);
            }
            return 0f;
        }

        private static float Frac(float x) {
            return x - Mathf.Floor(x);
        }

        /// <summary>
        /// A heartbeat on a cycle from 0 to 1: a Gaussian spike at phase 0.06 and, when double, a
        /// second spike of 0.62 at phase 0.3. The sum is capped at 1.
        /// </summary>
        private static float Beat(float ph, bool dbl) {
            float p = Frac(ph);
            float a = (p - 0.06f) / 0.055f;
            float b = (p - 0.3f) / 0.07f;
            float beat = Mathf.Exp(-a * a);
            if (dbl) {
                beat += 0.62f * Mathf.Exp(-b * b);
            }
            return Mathf.Min(1f, beat);
        }

        private static Vector4 Mix(Vector4 a, Vector4 b, float t) {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Turns 0 to 1 into a byte with rounding, clamping values outside that range.
        /// </summary>
        private static byte B8(float v) {
            return (byte)(v <= 0f ? 0 : v >= 1f ? 255 : (int)(v * 255f + 0.5f));
        }

        private static Color32 C32(Vector4 c, float a) {
            return new Color32(B8(c.x), B8(c.y), B8(c.z), B8(a));
        }

        private static Vector4 Disp(Vector4 lin) {
            return ThreeCol.Display(lin);
        }

        private static Vector3 Flat(Vector3 v) {
            v.y = 0f;
            return v;
        }

        /// <summary>
        /// Yaw in radians from a flat direction. (0, 0, -1) gives 0 and (0, 0, 1) gives π, which
        /// matches Fwd's use of the negated anchor forward.
        /// </summary>
        private static float YawOf(Vector3 dir) {
            return Mathf.Atan2(-dir.x, -dir.z);
        }

        /// <summary>
        /// Glint phase moves backward by 2.3 / TAU per second. off shifts each glint's phase.
        /// </summary>
        private float GlintPar(float off) {
            return Frac(0.25f - _t * 2.3f / TAU + off);
        }

        /// <summary>
        /// Each draw helper skips near-invisible alpha and passes Bill its own third argument. The
        /// fourth argument is zero, the glyph cell masked to 15, or the glint phase.
        /// </summary>
        private void Glow(LifeBatch batch, Vector3 at, float size, Vector4 col, float a) {
            if (a > 0.004f) {
                batch.Bill(at, size, 1f, 0f, C32(col, a));
            }
        }

        private void Glyph(LifeBatch batch, Vector3 at, float size, int cell, Vector4 col, float a) {
            if (a > 0.004f) {
                batch.Bill(at, size, 3f, cell & 15, C32(col, a));
            }
        }

        private void Glint(LifeBatch batch, Vector3 at, float size, float off, Vector4 col, float a) {
            if (a > 0.004f) {
                batch.Bill(at, size, 4f, GlintPar(off), C32(col, a));
            }
        }

        private void Pixel(LifeBatch batch, Vector3 at, float size, Vector4 col, float a) {
            if (a > 0.004f) {
                batch.Bill(at, size, 0f, 0f, C32(col, a));
            }
        }

        private void SBegin() {
            _sn = 0;
        }

        /// <summary>
        /// All three scratch arrays double together when full.
        /// </summary>
        private void SPoint(Vector3 p, float halfW, Color32 c) {
            if (_sn >= _sp.Length) {
                int size = _sp.Length * 2;
                Array.Resize(ref _sp, size);
                Array.Resize(ref _sw, size);
                Array.Resize(ref _sc, size);
            }
            _sp[_sn] = p;
            _sw[_sn] = halfW;
            _sc[_sn] = c;
            _sn++;
        }

        /// <summary>
        /// Unit vector across the stroke, perpendicular to both its tangent and the view direction.
        /// When they are parallel it falls back to world right.
        /// </summary>
        private static Vector3 Side(Vector3 tan, Vector3 toCam) {
            Vector3 side = Vector3.Cross(tan, toCam);
            float len = side.magnitude;
            if (!(len > 1e-06f)) {
                return Vector3.right;
            }
            return side / len;
        }

        /// <summary>
        /// Turns the scratch points into camera-facing ribbon quads between neighbouring points,
        /// using central-difference tangents and each point's own half width and colour. Fewer than
        /// two points draw nothing.
        /// </summary>
        private void SEndCam(LifeBatch batch) {
            for (int i = 0; i + 1 < _sn; i++) {
                Vector3 p0 = _sp[i];
                Vector3 p1 = _sp[i + 1];
                Vector3 tan0 = i > 0 ? p1 - _sp[i - 1] : p1 - p0;
                Vector3 tan1 = i + 2 < _sn ? _sp[i + 2] - p0 : p1 - p0;
                Vector3 side0 = Side(tan0, _camPos - p0) * _sw[i];
                Vector3 side1 = Side(tan1, _camPos - p1) * _sw[i + 1];
                batch.Ribbon(p0 - side0, p1 - side1, p1 + side1, p0 + side0, _sc[i], _sc[i + 1]);
            }
        }

        /// <summary>
        /// Like SEndCam, but each quad is widened horizontally away from the centre, so ground
        /// rings lie flat.
        /// </summary>
        private void SEndFlat(LifeBatch batch, Vector3 centre) {
            for (int i = 0; i + 1 < _sn; i++) {
                Vector3 p0 = _sp[i];
                Vector3 p1 = _sp[i + 1];
                Vector3 out0 = Flat(p0 - centre);
                Vector3 out1 = Flat(p1 - centre);
                out0 = out0.sqrMagnitude > 1e-08f ? out0.normalized * _sw[i] : Vector3.zero;
                out1 = out1.sqrMagnitude > 1e-08f ? out1.normalized * _sw[i + 1] : Vector3.zero;
                batch.Ribbon(p0 - out0, p1 - out1, p1 + out1, p0 + out0, _sc[i], _sc[i + 1]);
            }
        }

        /// <summary>
        /// Draws a ring, or an arc of fraction arc starting at angle a0, hugging the terrain 0.06
        /// above it. Segment count scales with the arc, with at least 2: segs 64 with arc 0.5 gives
        /// 32 segments and 33 points.
        /// </summary>
        private void GroundRing(LifeBatch batch, Vector3 centre, float r, float halfW, Vector4 col, float alpha, int segs, float arc, float a0) {
            if (!(alpha > 0.004f) || !(arc > 0f)) {
                return;
            }
            int segments = Mathf.Max(2, Mathf.CeilToInt(segs * Mathf.Clamp01(arc)));
            Color32 c = C32(col, alpha);
            SBegin();
            for (int i = 0; i <= segments; i++) {
                float angle = a0 + TAU * Mathf.Clamp01(arc) * i / segments;
                float x = centre.x + Mathf.Cos(angle) * r;
                float z = centre.z + Mathf.Sin(angle) * r;
                SPoint(new Vector3(x, GroundAt(x, z, centre.y) + 0.06f, z), halfW, c);
            }
            SEndFlat(batch, centre);
        }

        private float GroundAt(float x, float z, float fallback) {
            if (_terrain == null) {
                return fallback;
            }
            // The terrain is queried with z negated.
            return (float)_terrain.Y(x, -z);
        }

        /// <summary>
        /// Central differences one unit apart give the slope. The normal (-dx, 1, -dz) is then
        /// normalised, falling back to straight up.
        /// </summary>
        private Vector3 GroundNormal(float x, float z) {
            if (_terrain == null) {
                return Vector3.up;
            }
            float dx = (float)(_terrain.Y(x + 0.5f, -z) - _terrain.Y(x - 0.5f, -z));
            float dz = (float)(_terrain.Y(x, -(z + 0.5f)) - _terrain.Y(x, -(z - 0.5f)));
            Vector3 normal = new Vector3(-dx, 1f, -dz);
            if (!(normal.sqrMagnitude > 1e-08f)) {
                return Vector3.up;
            }
            return normal.normalized;
        }

        private static Vector3 Feet(ResidentView view) {
            return view.DrawnPos;
        }

        /// <summary>
        /// The figure's facing is the negated anchor forward, flattened. World forward is used when
        /// there is no anchor or the result is vertical.
        /// </summary>
        private static Vector3 Fwd(ResidentView view) {
            Vector3 fwd = view.Anchor != null ? -view.Anchor.forward : Vector3.forward;
            fwd.y = 0f;
            if (!(fwd.sqrMagnitude > 1e-06f)) {
                return Vector3.forward;
            }
            return fwd.normalized;
        }

        /// <summary>
        /// Uses the figure's heart transform when a touch can find one. Otherwise it uses a point
        /// 1.15 up and 0.42 forward from the feet.
        /// </summary>
        private static Vector3 HeartOf(ResidentView view, Touch touch) {
            if (touch != null) {
                LookHeart(touch);
                if (touch.Heart != null) {
                    return touch.Heart.position + Fwd(view) * 0.04f;
                }
            }
            return Feet(view) + Vector3.up * 1.15f + Fwd(view) * 0.42f;
        }

        /// <summary>
        /// With a rig and figure, the brow is the head position moved 0.28 down and 0.9 forward,
        /// both scaled by the rig's rH, and transformed to world space. Otherwise it is the head
        /// plus BROW_F forward.
        /// </summary>
        private static Vector3 BrowOf(ResidentView view) {
            var rig = view.LastRig;
            var fig = view.Fig;
            if (rig != null && fig != null && fig.Root != null) {
                float scale = (float)rig.rH;
                return fig.Root.TransformPoint(fig.HeadPos + new Vector3(0f, -0.28f * scale, 0.9f * scale));
            }
            return view.Head + Fwd(view) * BROW_F;
        }

        private static Vector3 CoreOf(ResidentView view) {
            var fig = view.Fig;
            if (fig != null && fig.BodyG != null) {
                return fig.BodyG.position;
            }
            return Feet(view) + Vector3.up * 1.1f;
        }

        /// <summary>
        /// Takes a sigil slot on first need and keeps it in the act. Opacity of 0.003 or less hides
        /// the slot without releasing it. For the first 0.2 s of age, the sigil flickers between
        /// 0.3 and 1 on a per-1/60-second hash.
        /// </summary>
        private void Sigil(ref LifeSigil s, Vector3 ground, int cell, float size, float angleDeg, Vector4 colLin, Vector4 col2Lin, float reveal, float opacity, float age) {
            LifeSigils sigils = Sigils();
            if (sigils == null) {
                return;
            }
            if (!(opacity > 0.003f)) {
                if (s != null) {
                    s.Show(false);
                }
                return;
            }
            if (s == null) {
                s = sigils.Get();
                if (s == null) {
                    return;
                }
            }
            float flicker = age < 0.2f ? (LifeHash.H01((ulong)cell * 977ul, (int)(age * 60f)) < 0.45f ? 0.3f : 1f) : 1f;
            sigils.Place(s, ground, GroundNormal(ground.x, ground.z), size, angleDeg, cell, Disp(colLin), Disp(col2Lin), reveal, -angleDeg * Mathf.Deg2Rad * 2f, flicker, opacity);
        }

        private static void Hide(LifeSigil s) {
            if (s != null) {
                s.Show(false);
            }
        }

        /// <summary>
        /// Hides an act's visuals without releasing anything, so the act can show again on a later
        /// frame.
        /// </summary>
        private static void HideAct(Act act) {
            Hide(act.S0);
            Hide(act.S1);
            Hide(act.S2);
            if (act.Feed != null) {
                act.Feed.Hide();
            }
        }

        /// <summary>
        /// Defaults to hue 200 and iris 160 when the traits cannot be computed or come back null.
        /// </summary>
        private static void HuesOf(string seed, out int hue, out int iris) {
            hue = 200;
            iris = 160;
            try {
                TraitTree traits = TraitsFor.Compute(seed);
                if (traits != null) {
                    hue = traits.hue;
                    iris = traits.irisHue;
                }
            } catch {
            }
        }

        /// <summary>
        /// One running effect. It is identified by its seeds, and IdxA and IdxB only speed up the
        /// search. A and B are re-resolved every frame, and the pooled instance is wiped by Reset
        /// on release.
        /// </summary>
        private sealed class Act {
            public Kind K;
            public string SeedA;
            public string SeedB;
            public string Child;
            public int IdxA = -1;
            public int IdxB = -1;
            public ResidentView A;
            public ResidentView B;
            public float T;
            public float Age;
            public float LastCall;
            /// <summary>
            /// Lean correction in degrees, clamped to ±10, learned while the carriers touch.
            /// </summary>
            public float LeanFix;
            /// <summary>
            /// Fail point on t. The default of -1 means the compile never collapses.
            /// </summary>
            public float FailAt = -1f;
            public float GutterAge;
            public bool Gutter;
            /// <summary>
            /// Fade falls when calls stop and rises again with them. In ramps up only once, after
            /// creation.
            /// </summary>
            public float Fade;
            public float In;
            public PairLook Pair;
            public ChildLook Kid;
            /// <summary>
            /// Ground sigil slots: S0 and S1 under each carrier, S2 for the link lattice.
            /// </summary>
            public LifeSigil S0;
            public LifeSigil S1;
            public LifeSigil S2;
            public LifeFeed Feed;
            public string[] Lines;

            public void Reset() {
                SeedA = SeedB = Child = null;
                IdxA = IdxB = -1;
                A = B = null;
                T = Age = Fade = In = LastCall = LeanFix = 0f;
                FailAt = -1f;
                GutterAge = 0f;
                Gutter = false;
                Pair = null;
                Kid = null;
                S0 = S1 = S2 = null;
                Feed = null;
                Lines = null;
            }
        }

        /// <summary>
        /// Accumulates, per view for one frame, what every effect wants from the figure: strongest
        /// lean, yaw and eye, summed light and shift, heart and hide. The Was flags and the heart
        /// cache carry over between frames.
        /// </summary>
        private sealed class Touch {
            public ResidentView V;
            public bool Seen;
            public Vector3 Shift;
            public float Lean;
            public float Yaw;
            public float YawK;
            public float LR;
            public float LG;
            public float LB;
            public float LWrap;
            public Vector3 LDir;
            public bool Lit;
            public bool WasLit;
            public float EyeK;
            public Vector4 EyeCol;
            public bool WasEye;
            public float HeartK;
            public float HeartPump;
            public float Hide;
            public bool Hiding;
            public bool WasHide;
            public Transform Heart;
            public Material HeartMat;
            public bool HeartLooked;

            /// <summary>
            /// Clears only the per-frame inputs. The Was flags and heart cache are kept, so Apply
            /// and Settle can undo earlier output.
            /// </summary>
            public void Begin() {
                Seen = false;
                Shift = Vector3.zero;
                Lean = 0f;
                Yaw = 0f;
                YawK = 0f;
                LR = LG = LB = 0f;
                LWrap = 0f;
                LDir = Vector3.zero;
                Lit = false;
                EyeK = 0f;
                HeartK = 0f;
                HeartPump = 0f;
                Hide = 0f;
                Hiding = false;
            }
        }

        private enum Kind : byte {
            Link = 0,
            Compile = 1,
            Boot = 2,
        }
    }
}
