/*
 * Draws transient visual effects over resident bodies and bends their poses to match. The host
 * drives it two ways. Link, Compile and FirstExecution create or refresh pooled acts that are
 * keyed by seed and live as long as they keep being called. Groom, Lick, Tend, Release, Ill,
 * Stance and Drink append one-frame requests to growable parallel arrays. Tick runs Frame, which
 * resolves each act to views, fades it, draws glyphs, glows, ribbons and sigils into lazily made
 * batches, then consumes and empties the request queues. Body changes accumulate in one Touch per
 * view and are written back by ApplyTouches; untouched bodies ease back to rest, and three
 * consecutive throwing frames switch everything off.
 */
using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// The life layer: links between two residents, the compile over a carrier and the first
    /// execution (boot) of a newborn, plus the per-frame poses a host asks for (groom, lick, tend,
    /// release, illness, stance, drink). Every effect is additive: it leans, turns and lights the
    /// bodies and draws glyphs, beams and rings over them.
    /// </summary>
    public sealed class SpeciesFx : IDisposable
    {
        /// <summary>
        /// World size of one terminal texel, handed to LifeFeed.Place when the first-execution
        /// terminal is positioned.
        /// </summary>
        private const float FEED_TEXEL = 0.017f;
        /// <summary>
        /// Degrees of forward lean for the groomer at full strength; GROOM_NUZZLE adds a sinusoidal
        /// wobble on top, and the groomed body leans only GROOMED_LEAN.
        /// </summary>
        public const float GROOM_LEAN = 26f;
        public const float GROOMED_LEAN = 9f;
        public const float GROOM_NUZZLE = 3f;
        /// <summary>
        /// Number of rising glyph motes drawn over the paw of each grooming pair.
        /// </summary>
        private const int GROOM_MOTES = 7;
        /// <summary>
        /// Glyph-family index passed to FamBatch for grooming; FamBatch wraps it into range, so any
        /// integer is accepted.
        /// </summary>
        private const int GROOM_FAMILY = 5;
        public const float LICK_LEAN = 30f;
        public const float LICK_BOB = 4f;
        /// <summary>
        /// CARE_FAMILY serves both the lick drops and the tend glints; RELEASE_FAMILY serves the
        /// release burst.
        /// </summary>
        private const int CARE_FAMILY = 5;
        private const int RELEASE_FAMILY = 1;
        /// <summary>
        /// Upper count of release motes; fewer are drawn as the release nears its end.
        /// </summary>
        private const int RELEASE_MOTES = 18;
        /// <summary>
        /// Number of mending glints drawn around each tended partner per frame.
        /// </summary>
        private const int MEND_GLINTS = 6;
        /// <summary>
        /// Degrees of lean applied to an ill body at full tiredness.
        /// </summary>
        public const float ILL_LEAN = 9f;
        public const float TOUCH_GAP = 2.6f;
        /// <summary>
        /// Spacing a linked pair is drawn toward: each body steps half of (distance − GAP), capped
        /// by LinkReach. At distance 5 with LinkReach 1.2, each steps 1.2 and the drawn distance
        /// becomes 2.6.
        /// </summary>
        private const float GAP = 2.6f;
        /// <summary>
        /// Brow height above the feet and its forward offset; together they form the arm that
        /// TouchReach and LeanFor rotate about the feet.
        /// </summary>
        private const float BROW_H = 1.8f;
        private const float BROW_F = 0.42f;
        /// <summary>
        /// Largest lean in degrees a link may ask for; it also sets TOUCH_REACH.
        /// </summary>
        private const float LEAN_MAX = 40f;
        /// <summary>
        /// Lean used when a linked pair stands farther apart than TOUCH_REACH, so the bodies still
        /// incline toward each other.
        /// </summary>
        private const float YEARN = 12f;
        public const float REACH_SIM = 1.2f;
        /// <summary>
        /// An act counts as live while its last host call is at most this many unscaled seconds
        /// old.
        /// </summary>
        private const float ORPHAN_S = 0.3f;
        /// <summary>
        /// Seconds for a non-live act's Fade to drop from 1 to 0 before it is released.
        /// </summary>
        private const float FADE_S = 0.45f;
        /// <summary>
        /// Queue values handed to the ground sigils, the glyph batches and the terminal feeds; the
        /// feed's value is the highest of the three.
        /// </summary>
        private const int Q_GROUND = 2712;
        private const int Q_AIR = 3100;
        private const int Q_FEED = 3106;
        /// <summary>
        /// Passed as the fourth component of the direction vector in SetFxLight.
        /// </summary>
        private const float RIM = 0.6f;
        /// <summary>
        /// Light peaks above KNEE are compressed toward KNEE + 0.26, which equals CAP; the peak
        /// approaches CAP but never reaches it.
        /// </summary>
        private const float KNEE = 0.24f;
        private const float CAP = 0.5f;
        /// <summary>
        /// Degrees of lean a drinking body reaches at full strength.
        /// </summary>
        public const float DRINK_LEAN = 26f;
        /// <summary>
        /// Seconds a failing compile keeps drawing at full fade, sinking and greying, after its
        /// calls stop.
        /// </summary>
        private const float GUTTER_S = 2.6f;

        /// <summary>How far each body may step toward its partner while linked.</summary>
        public float LinkReach = 1.2f;

        /// <summary>Settled acts.</summary>
        public int Active { get { return _acts.Count; } }
        /// <summary>
        /// Set only when the effects switch off after three consecutive throws; holds the exception
        /// type name and message.
        /// </summary>
        public string Problem { get; private set; }
        /// <summary>
        /// Count of grooming pairs actually drawn in the last frame; GroomFrames counts frames in
        /// which at least one was drawn.
        /// </summary>
        public int GroomLooks { get; private set; }
        public long GroomFrames { get; private set; }
        /// <summary>
        /// Count of bodies that drew illness static in the last frame (level above 0.02).
        /// </summary>
        public int IllNow { get; private set; }

        /// <summary>
        /// Parent of every object this class creates; created in the constructor and destroyed in
        /// Dispose.
        /// </summary>
        private readonly Transform _root;
        /// <summary>
        /// The host's list; every view index passed in by a call is an index into it and is
        /// range-checked on use.
        /// </summary>
        private readonly List<ResidentView> _views;
        /// <summary>
        /// Host callback from view index to seed; SeedAt swallows its exceptions and treats empty
        /// results as no seed.
        /// </summary>
        private readonly Func<int, string> _seedAt;
        /// <summary>
        /// Shared hex-digit batch and its atlas, created on first use by HexBatch.
        /// </summary>
        private LifeBatch _hex;
        private Texture2D _hexAtlas;
        /// <summary>
        /// Sigil pool, attempted only once; _sigilsTried stops a failed construction from being
        /// retried every frame.
        /// </summary>
        private LifeSigils _sigils;
        private bool _sigilsTried;
        /// <summary>
        /// Camera and terrain cached by Frame for the drawing helpers; _camPos stays at its last
        /// value when a frame passes a null camera.
        /// </summary>
        private Camera _cam;
        private ValeMath.Terrain _terrain;
        private Vector3 _camPos;
        private float _t;
        /// <summary>
        /// Clock pushed to the global _ArenaTime shader float; it advances only while the sigils
        /// are usable.
        /// </summary>
        private float _sigT;
        /// <summary>
        /// Consecutive throwing Ticks; any successful Tick resets it to zero.
        /// </summary>
        private int _faults;
        /// <summary>
        /// Once set, every host call and Tick returns at once; only a new instance brings the
        /// effects back.
        /// </summary>
        private bool _off;
        private bool _disposed;
        /// <summary>
        /// Number of points currently held in the scratch polyline (_sp, _sw, _sc).
        /// </summary>
        private int _sn;

        /// <summary>
        /// Number of requests of each kind queued since the last Frame; each consumer loop resets
        /// its count to zero.
        /// </summary>
        private int _nGroom, _nLick, _nTend, _nRel, _nIll, _nStance, _nDrink;

        /// <summary>
        /// Grooming queue as parallel arrays indexed by request; they start at 8 and double
        /// together when full.
        /// </summary>
        private int[] _gmView = new int[8], _gmPart = new int[8];
        private float[] _gmK = new float[8], _gmHue = new float[8];
        private ulong[] _gmH = new ulong[8];

        /// <summary>
        /// Lick queue: view, strength and hash per request.
        /// </summary>
        private int[] _lkView = new int[8];
        private float[] _lkK = new float[8];
        private ulong[] _lkH = new ulong[8];

        /// <summary>
        /// Tend queue: partner, strength and hash; the groomer's half goes through the grooming
        /// queue.
        /// </summary>
        private int[] _tdPart = new int[8];
        private float[] _tdK = new float[8];
        private ulong[] _tdH = new ulong[8];

        /// <summary>
        /// Release queue: view, progress, hue and hash.
        /// </summary>
        private int[] _rlView = new int[8];
        private float[] _rlT = new float[8], _rlHue = new float[8];
        private ulong[] _rlH = new ulong[8];

        /// <summary>
        /// Illness queue; it starts at 16 slots and doubles like the others.
        /// </summary>
        private int[] _illView = new int[16];
        private float[] _illLevel = new float[16], _illFever = new float[16], _illTired = new float[16];
        private float[] _illHue = new float[16];
        private ulong[] _illPat = new ulong[16];

        /// <summary>
        /// Stance queue: view, world direction, strength and signed lean.
        /// </summary>
        private int[] _stView = new int[8];
        private Vector3[] _stDir = new Vector3[8];
        private float[] _stK = new float[8], _stLean = new float[8];

        /// <summary>
        /// Textures and objects created by this class and its batches, sigils and feeds are
        /// registered here so Dispose can destroy them.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Acts in progress, with a pool of released acts for reuse.
        /// </summary>
        private readonly List<Act> _acts = new List<Act>();
        private readonly Stack<Act> _actPool = new Stack<Act>();
        /// <summary>
        /// One Touch per affected view, with a pool of dropped ones for reuse.
        /// </summary>
        private readonly List<Touch> _touches = new List<Touch>();
        private readonly Stack<Touch> _touchPool = new Stack<Touch>();
        /// <summary>
        /// Terminal feeds kept for reuse; Busy marks the ones an act currently holds.
        /// </summary>
        private readonly List<LifeFeed> _feeds = new List<LifeFeed>();
        /// <summary>
        /// One glyph batch and atlas per family in LifePal.FAMILIES, each made on first use.
        /// </summary>
        private readonly LifeBatch[] _fam = new LifeBatch[LifePal.FAMILIES.Length];
        private readonly Texture2D[] _famAtlas = new Texture2D[LifePal.FAMILIES.Length];
        /// <summary>
        /// Camera basis used for billboarded text; it keeps these defaults until a camera is seen.
        /// </summary>
        private Vector3 _camRight = Vector3.right, _camUp = Vector3.up;
        private Quaternion _camRot = Quaternion.identity;
        /// <summary>
        /// Drink queue: view, strength and world direction.
        /// </summary>
        private int[] _drinkView = new int[8];
        private float[] _drinkK = new float[8];
        private Vector3[] _drinkDir = new Vector3[8];

        // screen-space polyline scratch, reused every frame
        private Vector3[] _sp = new Vector3[64];
        /// <summary>
        /// Half-widths and colours matching each point in _sp; all three arrays are grown together
        /// by SPoint.
        /// </summary>
        private float[] _sw = new float[64];
        private Color32[] _sc = new Color32[64];

        /// <summary>
        /// Per-line typing progress for the terminal; static, so every instance shares one buffer,
        /// which is filled just before each Place.
        /// </summary>
        private static readonly float[] _typed = new float[5];
        /// <summary>
        /// Colours in linear space: the grey a failing compile blends toward and the fever light.
        /// </summary>
        private static readonly Vector4 Grey = new Vector4(0.42f, 0.46f, 0.52f, 1f);
        private static readonly Vector4 FeverLin = new Vector4(0.95f, 0.28f, 0.05f, 1f);
        /// <summary>
        /// Computed once from BROW_H, BROW_F and LEAN_MAX (about 2.96); a drawn gap at or below it
        /// counts as touching.
        /// </summary>
        private static readonly float TOUCH_REACH = TouchReach();
        /// <summary>
        /// Cached shader property ids for the heart opacity and the global sigil clock.
        /// </summary>
        private static readonly int IdOpacity = Shader.PropertyToID("_Opacity");
        private static readonly Vector4 White = new Vector4(1f, 1f, 1f, 1f);
        private static readonly int IdArenaTime = Shader.PropertyToID("_ArenaTime");

        /// <summary>
        /// Only stores references and creates the root; batches, atlases, sigils and feeds are made
        /// lazily while drawing.
        /// </summary>
        public SpeciesFx(Transform parent, List<ResidentView> views, Func<int, string> seedAt)
        {
            // The root is parented without keeping world position, so it takes on the parent's
            // space.
            _root = new GameObject("evo-life-fx").transform;
            _root.SetParent(parent, false);
            _views = views;
            _seedAt = seedAt;
        }

        // ================= calls from the host =======================================================

        /// <summary>The pair is linked; <paramref name="t01"/> is the link's progress.</summary>
        public void Link(int a, int b, float t01)
        {
            // A link of a view with itself is dropped before any seed lookup.
            if (_disposed || _off || a == b) return;
            var sa = SeedAt(a);
            var sb = SeedAt(b);
            // Both seeds must exist and differ; two views sharing one seed are never linked.
            if (sa == null || sb == null || string.Equals(sa, sb, StringComparison.Ordinal)) return;

            // Looks for an existing link between the same two seeds in either order, so repeated
            // calls refresh one act.
            Act hit = null; bool swap = false;
            for (int i = 0; i < _acts.Count; i++)
            {
                var q = _acts[i];
                if (q.K != Kind.Link) continue;
                if (Same(q.SeedA, sa) && Same(q.SeedB, sb)) { hit = q; break; }
                // A match with the seeds reversed sets swap, so that IdxA stays the hint for SeedA
                // and IdxB for SeedB.
                if (Same(q.SeedA, sb) && Same(q.SeedB, sa)) { hit = q; swap = true; break; }
            }
            // No match: a fresh pooled act is made, starting at full Fade with In at zero.
            if (hit == null)
            {
                hit = NewAct(Kind.Link);
                hit.SeedA = sa; hit.SeedB = sb;
            }
            // Indices are refreshed on every call because a seed can move to a different view
            // index between calls.
            hit.IdxA = swap ? b : a;
            hit.IdxB = swap ? a : b;
            // Stores the progress and stamps the call time; the act stays live for ORPHAN_S after
            // this.
            Called(hit, t01);
        }

        /// <summary>
        /// A code compiling over the CARRIER; <c>childSeed</c> names the newborn's sigil and hue.
        /// </summary>
        public void Compile(int carrier, float t01, string childSeed)
        {
            // A failure point of -1 means the compile succeeds.
            Compile(carrier, t01, childSeed, -1f);
        }

        /// <summary>
        /// failAt01 in 0..1 marks where the compile fails; an act with a failure point that stops
        /// being called turns into a gutter instead of fading.
        /// </summary>
        public void Compile(int carrier, float t01, string childSeed, float failAt01)
        {
            if (_disposed || _off) return;
            var host = SeedAt(carrier);
            // The carrier must have a seed; it keys the act along with the child seed.
            if (host == null) return;
            // An empty child seed makes the newborn's look come from the carrier's own seed.
            var child = string.IsNullOrEmpty(childSeed) ? host : childSeed;

            Act hit = null;
            for (int i = 0; i < _acts.Count; i++)
            {
                var q = _acts[i];
                if (q.K != Kind.Compile) continue;
                // One act per carrier seed and child seed pair; a different child over the same
                // carrier gets its own act.
                if (Same(q.SeedA, host) && Same(q.Child, child)) { hit = q; break; }
            }
            if (hit == null)
            {
                hit = NewAct(Kind.Compile);
                hit.SeedA = host;
                hit.Child = child;
            }
            // The carrier index is only a hint; Resolve finds the carrier by seed each frame.
            hit.IdxA = carrier;
            // Negative or NaN means success (-1); anything else is clamped, so 1.4 becomes 1. The
            // gutter rule tests FailAt >= 0, so 0 still counts as failing there.
            hit.FailAt = failAt01 >= 0f && !float.IsNaN(failAt01) ? Mathf.Clamp01(failAt01) : -1f;
            Called(hit, t01);
        }

        /// <summary>
        /// A body drinking: it leans toward the water and turns to face it.
        /// </summary>
        public void Drink(int view, float k01, Vector3 dir)
        {
            // The !(k01 > 0.004f) form also rejects NaN strengths.
            if (_disposed || _off || !(k01 > 0.004f)) return;
            // Queue full: the three arrays double together, 8 to 16 to 32.
            if (_nDrink == _drinkView.Length)
            {
                Array.Resize(ref _drinkView, _nDrink * 2);
                Array.Resize(ref _drinkK, _nDrink * 2);
                Array.Resize(ref _drinkDir, _nDrink * 2);
            }
            _drinkView[_nDrink] = view;
            _drinkK[_nDrink] = Mathf.Clamp01(k01);
            _drinkDir[_nDrink] = dir;
            _nDrink++;
        }

        /// <summary>The first execution: the boot sequence of a newborn, ending in its terminal.</summary>
        public void FirstExecution(int child, string childSeed, float t01)
        {
            // Requests are queued only while the effects are running; Frame reads them once and
            // resets the count.
            if (_disposed || _off) return;
            var host = SeedAt(child);
            // The given child seed takes priority; otherwise the seed now at that view is used,
            // and with neither the call is dropped.
            var code = !string.IsNullOrEmpty(childSeed) ? childSeed : host;
            if (string.IsNullOrEmpty(code)) return;

            Act hit = null;
            for (int i = 0; i < _acts.Count; i++)
            {
                var q = _acts[i];
                if (q.K != Kind.Boot) continue;
                // Boot acts are keyed by the child seed alone, so the same newborn keeps one act
                // even if its index changes.
                if (Same(q.Child, code)) { hit = q; break; }
            }
            if (hit == null)
            {
                hit = NewAct(Kind.Boot);
                hit.Child = code;
            }
            // The host seed is refreshed every call; Resolve falls back to it when no view yet
            // carries the child seed.
            hit.SeedA = host;
            hit.IdxA = child;
            Called(hit, t01);
        }

        /// <summary>Let go everything at once (a map change).</summary>
        public void Clear()
        {
            // Runs backwards because ReleaseAct removes from the list; releasing also frees each
            // act's sigils and feed.
            for (int i = _acts.Count - 1; i >= 0; i--) ReleaseAct(i);
            for (int i = _touches.Count - 1; i >= 0; i--)
            {
                var tc = _touches[i];
                // Poses are reset only on views that are still in the host list and still have a
                // figure.
                if (tc.V != null && _views.Contains(tc.V) && tc.V.Fig != null) Restore(tc);
                _touchPool.Push(tc);
                tc.V = null;
            }
            _touches.Clear();
            // Batches and sigils are hidden, not destroyed, so they can be reused after a map
            // change.
            if (_hex != null) _hex.Hide();
            for (int i = 0; i < _fam.Length; i++) if (_fam[i] != null) _fam[i].Hide();
            if (_sigils != null) _sigils.HideAll();
            // By this point released acts have already freed their feeds; this also frees any feed
            // left Busy.
            for (int i = 0; i < _feeds.Count; i++) { _feeds[i].Busy = false; _feeds[i].Hide(); }
        }

        public void Dispose()
        {
            // Idempotent: a second Dispose returns at once.
            if (_disposed) return;
            // Clear runs first, while _disposed is still false, so bodies are restored before the
            // objects are destroyed.
            Clear();
            _disposed = true;
            // Destroys every texture and object registered in _owned, then the root with whatever
            // remains under it.
            foreach (var o in _owned) if (o != null) UnityEngine.Object.Destroy(o);
            _owned.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        /// <summary>
        /// Where this resident's link FX sits, and how much screen it wants. False when the resident
        /// is in no visible link.
        /// </summary>
        public bool Focus(int view, out Vector3 at, out float need)
        {
            // Outputs are zeroed first so a false return leaves defined values.
            at = Vector3.zero;
            need = 0f;
            // An out-of-range view returns false rather than throwing.
            if (view < 0 || view >= _views.Count) return false;
            var v = _views[view];
            for (int i = 0; i < _acts.Count; i++)
            {
                var a = _acts[i];
                if (a.K != Kind.Link) continue;
                if (a.A == null || a.B == null) continue;
                if (a.A != v && a.B != v) continue;
                // Only links that have faded in past 0.05 count, so a link that is fading away
                // stops claiming focus.
                if (a.Fade <= 0.05f) continue;
                var pa = a.A.DrawnPos;
                var pb = a.B.DrawnPos;
                // Aims 1.9 above the midpoint of the drawn positions; the first matching link
                // wins.
                at = (pa + pb) * 0.5f + Vector3.up * 1.9f;
                // Screen need grows with separation: bodies 2 apart give 10.5 + 2 × 1.6 = 13.7.
                need = 10.5f + Vector3.Distance(pa, pb) * 1.6f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the host the mixed code for two seeds without creating any act.
        /// </summary>
        public static string PreviewCode(string a, string b) { return LifeHash.Mix(a, b); }

        /// <summary>A grooming pair: the groomer leans in and nuzzles, the groomed one leans a little.</summary>
        public void Groom(int view, int partner, float k01, float hueDeg, ulong h)
        {
            // Rejects self-grooming and strengths at or below 0.004 (NaN included).
            if (_disposed || _off || view == partner || !(k01 > 0.004f)) return;
            if (_nGroom == _gmView.Length)
            {
                // All five grooming arrays are resized together so one index stays aligned across
                // them.
                int n = _nGroom * 2;
                Array.Resize(ref _gmView, n); Array.Resize(ref _gmPart, n); Array.Resize(ref _gmK, n);
                Array.Resize(ref _gmHue, n); Array.Resize(ref _gmH, n);
            }
            _gmView[_nGroom] = view; _gmPart[_nGroom] = partner;
            _gmK[_nGroom] = Mathf.Clamp01(k01); _gmHue[_nGroom] = hueDeg; _gmH[_nGroom] = h;
            _nGroom++;
        }

        /// <summary>A small pink lap lifted to a struck buddy's brow, three drops rising.</summary>
        public void Lick(int view, float k01, ulong h)
        {
            if (_disposed || _off || !(k01 > 0.004f)) return;
            if (_nLick == _lkView.Length)
            {
                int n = _nLick * 2;
                Array.Resize(ref _lkView, n); Array.Resize(ref _lkK, n); Array.Resize(ref _lkH, n);
            }
            _lkView[_nLick] = view; _lkK[_nLick] = Mathf.Clamp01(k01); _lkH[_nLick] = h;
            _nLick++;
        }

        /// <summary>A groom plus mending glints rising around the partner being healed.</summary>
        public void Tend(int view, int partner, float k01, float hueDeg, ulong h)
        {
            if (_disposed || _off || view == partner || !(k01 > 0.004f)) return;
            // A tend first queues a full groom with the same values, then adds its own entry for
            // the mending glints around the partner.
            Groom(view, partner, k01, hueDeg, h);
            if (_nTend == _tdPart.Length)
            {
                int n = _nTend * 2;
                Array.Resize(ref _tdPart, n); Array.Resize(ref _tdK, n); Array.Resize(ref _tdH, n);
            }
            _tdPart[_nTend] = partner; _tdK[_nTend] = Mathf.Clamp01(k01); _tdH[_nTend] = h;
            _nTend++;
        }

        /// <summary>A short burst of rising glyphs that fades out as <paramref name="t01"/> reaches 1.</summary>
        public void Release(int view, float t01, float hueDeg, ulong h)
        {
            // Only progress in [0, 1) is drawn; at 1 the burst has finished and the call is
            // ignored.
            if (_disposed || _off || t01 < 0f || t01 >= 1f) return;
            if (_nRel == _rlView.Length)
            {
                int n = _nRel * 2;
                Array.Resize(ref _rlView, n); Array.Resize(ref _rlT, n); Array.Resize(ref _rlHue, n); Array.Resize(ref _rlH, n);
            }
            _rlView[_nRel] = view; _rlT[_nRel] = t01; _rlHue[_nRel] = hueDeg; _rlH[_nRel] = h;
            _nRel++;
        }

        /// <summary>
        /// Illness for this slot: a fever light and glow, a tired lean, and static over the body.
        /// </summary>
        public void Ill(int view, float level01, float fever01, float tired01,
                        ulong pattern, float hueDeg)
        {
            // Illness takes no strength threshold; IllFrame decides what is visible from the
            // clamped values.
            if (_disposed || _off) return;
            if (_nIll == _illView.Length)
            {
                int n = _nIll * 2;
                Array.Resize(ref _illView, n); Array.Resize(ref _illLevel, n); Array.Resize(ref _illFever, n);
                Array.Resize(ref _illTired, n); Array.Resize(ref _illHue, n); Array.Resize(ref _illPat, n);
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
        /// A body turning toward a direction and leaning by <paramref name="leanDeg"/>.
        /// </summary>
        public void Stance(int view, Vector3 dirWorld, float k01, float leanDeg)
        {
            // Only the strength is clamped; the lean keeps its sign and size, since StanceFrame
            // compares magnitudes.
            if (_disposed || _off || !(k01 > 0.004f)) return;
            if (_nStance == _stView.Length)
            {
                int n = _nStance * 2;
                // The four stance arrays grow together to keep one index per request.
                Array.Resize(ref _stView, n); Array.Resize(ref _stDir, n); Array.Resize(ref _stK, n); Array.Resize(ref _stLean, n);
            }
            _stView[_nStance] = view;
            _stDir[_nStance] = dirWorld;
            _stK[_nStance] = Mathf.Clamp01(k01);
            _stLean[_nStance] = leanDeg;
            _nStance++;
        }

        // ================= per-frame =================================================================

        /// <summary>
        /// Drive every act and apply them. Call once per frame with the frame's time and camera;
        /// <c>dt</c> is the wall-clock seconds since the previous frame.
        /// </summary>
        public void Tick(float dt, float t, Camera cam, ValeMath.Terrain terrain)
        {
            // Disposed or switched-off instances do no work, including no touch settling.
            if (_disposed || _off) return;
            try
            {
                Frame(dt, t, cam, terrain);
                // A clean frame clears the fault count, so only consecutive failures lead to
                // shutdown.
                _faults = 0;
            }
            catch (Exception ex)
            {
                _faults++;
                // Logs only the first throw of a run, so a repeating fault does not log every
                // frame.
                if (_faults == 1) Debug.LogError("[EVO-FX] the life FX threw: " + ex);
                // The third consecutive throw records Problem, clears everything and switches the
                // effects off for good.
                if (_faults >= 3)
                {
                    Problem = ex.GetType().Name + ": " + ex.Message;
                    Debug.LogError("[EVO-FX] the life FX stopped: " + Problem);
                    // Clear is wrapped so that a second exception during shutdown cannot escape
                    // Tick.
                    try { Clear(); } catch { }
                    _off = true;
                }
            }
        }

        private void Frame(float dt, float t, Camera cam, ValeMath.Terrain terrain)
        {
            // Cached for the drawing helpers; a null camera keeps the previous camera basis.
            _t = t;
            _cam = cam;
            _terrain = terrain;
            if (cam != null)
            {
                var ct = cam.transform;
                _camPos = ct.position;
                _camRight = ct.right;
                _camUp = ct.up;
                _camRot = ct.rotation;
            }
            // Act liveness is measured in unscaled time, matching the stamp written by Called.
            float now = Time.unscaledTime;

            // The sigil clock moves only while sigils exist and are usable, and it moves with dt.
            if (_sigils != null && _sigils.Ok)
            {
                _sigT += dt;
                Shader.SetGlobalFloat(IdArenaTime, _sigT);
            }

            // Each Touch is reset before drawing, so leans, yaws and lights are rebuilt from this
            // frame's requests only.
            for (int i = 0; i < _touches.Count; i++) _touches[i].Begin();
            if (_hex != null) _hex.Begin();
            // Family batches made later in the frame call Begin themselves when they are created.
            for (int i = 0; i < _fam.Length; i++) if (_fam[i] != null) _fam[i].Begin();

            // Runs backwards because acts may be released mid-loop.
            for (int i = _acts.Count - 1; i >= 0; i--)
            {
                var a = _acts[i];
                // Example: with ORPHAN_S 0.3, an act last called 0.25 s ago is live, and one
                // called 0.35 s ago is not.
                bool live = now - a.LastCall <= ORPHAN_S;
                if (!Resolve(a))
                {
                    // An act whose residents are missing is released only once orphaned; a live
                    // one is just hidden until its residents reappear.
                    if (!live) ReleaseAct(i);
                    else HideAct(a);
                    continue;
                }
                // An orphaned compile with a failure point over a living carrier enters the gutter
                // instead of fading.
                if (!live && a.K == Kind.Compile && a.FailAt >= 0f && !a.Gutter && a.A.R.Sim.Alive)
                {
                    a.Gutter = true;
                    a.GutterAge = 0f;
                }

                if (live)
                {
                    // Live acts regain Fade at 4 per second (0 to 1 in 0.25 s), and a call that
                    // resumes cancels any gutter.
                    a.Fade = Mathf.Min(1f, a.Fade + dt * 4f);
                    a.Gutter = false;
                }
                else if (a.Gutter)
                {
                    a.GutterAge += dt;
                    // A gutter holds Fade at 1 and ends by release after GUTTER_S seconds of its
                    // own clock.
                    a.Fade = 1f;
                    if (a.GutterAge >= GUTTER_S)
                    {
                        ReleaseAct(i);
                        continue;
                    }
                }
                else
                {
                    // Plain fade-out: from 1 it reaches 0 after FADE_S (0.45 s), and the act is
                    // then released.
                    a.Fade -= dt / FADE_S;
                    if (a.Fade <= 0f) { ReleaseAct(i); continue; }
                }
                // In ramps to 1 over 0.25 s from the act's creation; drawing multiplies it with
                // Fade.
                a.In = Mathf.Min(1f, a.In + dt * 4f);
                a.Age += dt;

                switch (a.K)
                {
                    case Kind.Link: DrawLink(a, dt); break;
                    case Kind.Compile: DrawCompile(a); break;
                    default: DrawBoot(a); break;
                }
            }

            // Each drink request leans the body by up to DRINK_LEAN and turns it toward the water
            // with the request's strength.
            for (int i = 0; i < _nDrink; i++)
            {
                var v = ViewAt(_drinkView[i]);
                if (v == null || v.Fig == null || v.R == null || v.R.Sim == null || !v.R.Sim.Alive) continue;
                var tc = TouchOf(v);
                float k = _drinkK[i];
                // Max keeps the strongest lean from all sources this frame instead of adding them.
                tc.Lean = Mathf.Max(tc.Lean, DRINK_LEAN * k);
                var dir = Flat(_drinkDir[i]);
                // A direction with no horizontal part changes only the lean, not the yaw.
                if (dir.sqrMagnitude > 1e-6f) YawTo(tc, YawOf(dir.normalized), k);
            }
            _nDrink = 0;

            // Order matters: grooming leans come first, StanceFrame may replace them with a
            // larger-magnitude lean, and IllFrame can then only raise the lean further.
            GroomFrame();
            StanceFrame();
            IllFrame();
            HurtFrame();

            // Batches are closed before the touches are written to the bodies.
            if (_hex != null) _hex.End();
            for (int i = 0; i < _fam.Length; i++) if (_fam[i] != null) _fam[i].End();
            ApplyTouches(dt);
        }

        // ================= act book ==================================================================

        /// <summary>Resolve an act's endpoint residents by seed.</summary>
        private bool Resolve(Act a)
        {
            switch (a.K)
            {
                case Kind.Link:
                    a.A = Find(a.SeedA, a.IdxA);
                    a.B = Find(a.SeedB, a.IdxB);
                    // A link needs two distinct views; both seeds resolving to one view counts as
                    // unresolved.
                    return a.A != null && a.B != null && a.A != a.B;
                case Kind.Compile:
                    a.A = Find(a.SeedA, a.IdxA);
                    a.B = null;
                    return a.A != null;
                default:
                    // A boot looks for the child seed first, then falls back to the host seed it
                    // was reported with.
                    a.A = Find(a.Child, a.IdxA);
                    if (a.A == null) a.A = Find(a.SeedA, a.IdxA);
                    a.B = null;
                    return a.A != null;
            }
        }

        private ResidentView ViewAt(int i)
        {
            // Out-of-range indices give null instead of throwing.
            return (i < 0 || i >= _views.Count) ? null : _views[i];
        }

        /// <summary>
        /// Find by seed; <paramref name="hint"/> is checked first, and a seed found at another index
        /// means the act follows it there.
        /// </summary>
        private ResidentView Find(string seed, int hint)
        {
            // Null or empty seeds never match anything.
            if (string.IsNullOrEmpty(seed)) return null;
            var hit = ViewAt(hint);
            // Fast path at the hinted index; a match whose Sim.World is null returns null at once,
            // without searching other views.
            if (hit != null && Same(hit.R.Seed, seed)) return hit.R.Sim.World == null ? null : hit;
            for (int i = 0; i < _views.Count; i++)
            {
                hit = _views[i];
                // Otherwise the first view in list order with this seed wins, so the act follows
                // its seed to a new index.
                if (Same(hit.R.Seed, seed)) return hit.R.Sim.World == null ? null : hit;
            }
            return null;
        }

        private static bool Same(string a, string b)
        {
            // Ordinal comparison: seeds match only when identical character by character.
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        /// <summary>The seed the host reports at <paramref name="i"/>, or null when there is none.</summary>
        private string SeedAt(int i)
        {
            if (_seedAt == null) return null;
            string s = null;
            // Any exception from the host callback counts as no seed.
            try { s = _seedAt(i); } catch { s = null; }
            return string.IsNullOrEmpty(s) ? null : s;
        }

        private Act NewAct(Kind k)
        {
            // Reuses a pooled act when one exists; Reset clears every field before the kind is
            // set.
            var a = _actPool.Count > 0 ? _actPool.Pop() : new Act();
            a.Reset();
            a.K = k;
            // A new act starts at full Fade, so it counts as visible at once while In still ramps
            // it up.
            a.Fade = 1f;
            a.In = 0f;
            _acts.Add(a);
            return a;
        }

        private void Called(Act a, float t01)
        {
            // Progress is clamped to 0..1, and NaN becomes 0.
            a.T = float.IsNaN(t01) ? 0f : Mathf.Clamp01(t01);
            a.LastCall = Time.unscaledTime;
        }

        /// <summary>
        /// Frees the act's sigils and terminal, removes it from the list, and pools it after a
        /// Reset.
        /// </summary>
        private void ReleaseAct(int i)
        {
            var a = _acts[i];
            if (_sigils != null) { _sigils.Release(a.S0); _sigils.Release(a.S1); _sigils.Release(a.S2); }
            // The feed is marked free and hidden, so GetFeed can hand it to the next boot.
            if (a.Feed != null) { a.Feed.Busy = false; a.Feed.Hide(); }
            _acts.RemoveAt(i);
            a.Reset();
            _actPool.Push(a);
        }

        // ================= the boot ==================================================================

        private void DrawBoot(Act a)
        {
            // Draws the boot timeline on one body, driven by a.T in 0..1; each layer has its own
            // window within that range.
            var K = a.A;
            if (a.Kid == null)
            {
                // The newborn's look is built once and cached; it uses the body's own hues when
                // the body already carries the child seed.
                int hue = K.R.T != null ? K.R.T.hue : 200, iris = K.R.T != null ? K.R.T.irisHue : 160;
                // When the body's seed differs from the child seed, hues are computed from the
                // child seed's traits (200 and 160 if that fails).
                if (!Same(K.R.Seed, a.Child)) HuesOf(a.Child, out hue, out iris);
                a.Kid = ChildLook.Of(a.Child, hue, iris);
            }
            var L = a.Kid;
            float t = a.T, alpha = a.Fade * a.In, age = a.Age;
            // Dead or held bodies get no Touch, so their poses, light and hiding are left alone.
            var TcK = K.R.Sim.Alive && !K.Held ? TouchOf(K) : null;
            var bg = HexBatch();
            var feet = Feet(K);
            var head = feet + Vector3.up * 1.15f;

            // The body starts hidden and reappears as t runs from 0.18 to 0.54; at t 0.36 the hide
            // is 0.5 (times Fade).
            float showK = 1f - Up(t, 0.18f, 0.54f);
            if (TcK != null) { TcK.Hiding = true; TcK.Hide = Mathf.Max(TcK.Hide, showK * a.Fade); }

            // Each Win rises over its first two bounds and falls over the last two; onSwirl is
            // full from t 0.1 to 0.5 and gone by 0.62.
            float onSwirl = Win(t, 0f, 0.1f, 0.5f, 0.62f) * alpha;
            float onRise = Win(t, 0.02f, 0.14f, 0.62f, 0.8f) * alpha;
            float onHelix = Win(t, 0.1f, 0.25f, 0.72f, 0.95f) * alpha;
            // hold runs linearly from 0 to 1 over the hiding phase and drives how high the scan
            // rings climb.
            float hold = Seg(t, 0.18f, 0.54f);
            float onScan = Win(t, 0.16f, 0.21f, 0.52f, 0.58f) * alpha;
            float onFlash = Win(t, 0.5f, 0.55f, 0.56f, 0.72f) * alpha;
            float onFeed = Win(t, 0.42f, 0.46f, 0.92f, 1f) * alpha;
            // lift runs from 0 to 1 late in the boot and widens and raises the helix as it
            // dissolves.
            float lift = Seg(t, 0.62f, 0.95f);

            // the code, written: a rotating sigil under the body
            Sigil(ref a.S0, feet, L.Sigil, L.SigilSize * 0.62f, L.SigilPhase + age * L.SpinDeg,
                  L.C, L.CAccent, Seg(t, 0.00f, 0.12f), 0.55f * Down(t, 0.80f, 1.0f) * alpha, age);

            // rise: the code rises as light out of the ground
            if (onRise > 0.004f)
            {
                // A flicker between 0.6 and 1.0 times the light, driven by age.
                float flick = 0.8f + 0.2f * Mathf.Sin(age * 7f);
                SBegin();
                const int Z = 8;
                // Nine points from the feet to 3.2 units up form a wide glow that fades toward the
                // top.
                for (int i = 0; i <= Z; i++)
                {
                    float s = i / (float)Z;
                    SPoint(feet + Vector3.up * (s * 3.2f), 0.34f * (1f - 0.5f * s),
                           C32(L.C, 0.22f * onRise * flick * (1f - s) * Up(s, 0f, 0.08f)));
                }
                SEndCam(bg);
                // the core: bright and narrow
                SBegin();
                for (int i = 0; i <= Z; i++)
                {
                    float s = i / (float)Z;
                    SPoint(feet + Vector3.up * (s * 3.2f), 0.05f,
                           C32(Mix(L.CCore, White, 0.3f), 0.6f * onRise * (1f - s) * Up(s, 0f, 0.05f)));
                }
                SEndCam(bg);
            }

            // the digits swirl inward around the body
            if (onSwirl > 0.004f)
            {
                // 36 digits, each at its own phase; the phase cycles with age so digits keep
                // entering at the rim.
                const int N = 36;
                for (int i = 0; i < N; i++)
                {
                    float ph = Frac(i / (float)N + age * 0.55f);
                    // The radius shrinks from 2.52 at phase 0 to 0.12 at phase 1, so each digit
                    // spirals in toward the body.
                    float rr = 2.4f * (1f - ph) + 0.12f;
                    float ang = i * 2.39996f + ph * 4.5f + age * 1.1f;
                    float y = 0.15f + 2.4f * LifeHash.H01(L.H, i) * (1f - 0.35f * ph);
                    var at = feet + new Vector3(Mathf.Cos(ang) * rr, y, Mathf.Sin(ang) * rr);
                    // The digit index wraps with & 63 into 0..63, and the offset advances two
                    // digits per second of age.
                    Glyph(bg, at, 0.08f, L.Digits[(i + (int)(age * 2f)) & 63],
                          Mix(L.C, White, 0.2f), onSwirl * Bump(ph));
                }
            }

            // the helix of digits, rising and widening as it lifts
            if (onHelix > 0.004f)
            {
                // At least one strand, so a look with zero strands still draws a helix.
                int strands = Mathf.Max(1, L.Strands);
                for (int sI = 0; sI < strands; sI++)
                {
                    for (int i = 0; i < 26; i++)
                    {
                        float ph = Frac(i / 26f + age * 0.3f);
                        // Height climbs with phase, and lift stretches it by up to 2.2 × phase
                        // more.
                        float y = ph * 3f + lift * 2.2f * ph;
                        float rr = L.HelixR * (1f - 0.25f * ph) * (1f + lift * 1.2f);
                        float th = Mathf.PI * 2f * L.Turns * ph + sI * Mathf.PI * 2f / strands + age * 1.5f;
                        var at = feet + new Vector3(Mathf.Cos(th) * rr, y, Mathf.Sin(th) * rr);
                        // Each digit fades in over the first 8% of its phase and out over the last
                        // 20%; lift dims the whole helix by up to 60%.
                        float env = onHelix * Up(ph, 0f, 0.08f) * (1f - Up(ph, 0.8f, 1f)) * (1f - 0.6f * lift);
                        Glyph(bg, at, 0.08f, L.Digits[(i * strands + sI + (int)(age * 1.5f)) & 63],
                              Mix(L.C, L.CAccent, strands > 1 ? sI / (strands - 1f) : 0f), env);
                        // Only along the first strand, at every third digit, three pixels join it
                        // to the next strand like rungs.
                        if (sI == 0 && strands >= 2 && i % 3 == 0)
                        {
                            float th2 = th + Mathf.PI * 2f / strands;
                            var at2 = feet + new Vector3(Mathf.Cos(th2) * rr, y, Mathf.Sin(th2) * rr);
                            const int X = 3;
                            for (int xI = 1; xI <= X; xI++)
                                Pixel(bg, Vector3.Lerp(at, at2, xI / (X + 1f)), 0.028f, L.CCore, env * 0.6f);
                        }
                    }
                }
            }

            // scan rings climbing the body
            if (onScan > 0.004f)
            {
                for (int ring = 0; ring < L.ScanRings; ring++)
                {
                    // Rings climb with hold up to 2.7 units, each later ring trailing 0.22 below
                    // the one before.
                    float hh = Mathf.Max(0f, hold * 2.7f - ring * 0.22f);
                    float rr = 0.95f - 0.1f * ring;
                    var c0 = feet + Vector3.up * hh;
                    var col = C32(Mix(L.CCore, L.C, ring * 0.4f), onScan * (1f - 0.3f * ring));
                    SBegin();
                    const int Og = 40;
                    for (int i = 0; i <= Og; i++)
                    {
                        float th = i * Mathf.PI * 2f / Og;
                        SPoint(c0 + new Vector3(Mathf.Cos(th) * rr, 0f, Mathf.Sin(th) * rr), 0.035f, col);
                    }
                    SEndCam(bg);
                }
            }

            // the flash at the head
            if (onFlash > 0.004f)
            {
                // A small bright flash and a wide faint halo at the head, both sized by onFlash.
                Glow(bg, head + Vector3.up * 0.15f, 0.5f + 2.2f * onFlash, Mix(L.CCore, White, 0.5f), 0.8f * onFlash);
                Glow(bg, head, 3.2f * onFlash, L.C, 0.18f * onFlash);
            }

            // The ground ring grows from radius 0.5 to 2.6 as t runs 0.52 to 0.82, fading with the
            // square of what remains.
            float ringT = Seg(t, 0.52f, 0.82f);
            if (ringT > 0f && ringT < 1f)
                GroundRing(bg, feet, 0.5f + 2.1f * ringT, 0.03f + 0.03f * (1f - ringT), L.C,
                           0.42f * (1f - ringT) * (1f - ringT) * Up(t, 0.52f, 0.545f) * alpha, 56, 1f, 0f);

            if (TcK != null)
            {
                // Eye glow, heart beat and light are written only through the Touch, and only for
                // a living body that is not held.
                float eye = 0.95f * Win(t, 0.5f, 0.55f, 0.62f, 0.92f) * alpha;
                if (eye > 0.004f) Eye(TcK, eye, L.CEye);
                float heart = Win(t, 0.5f, 0.56f, 0.7f, 0.96f) * alpha;
                float beat = Beat(age * 1.25f, true);
                if (heart > 0.004f)
                {
                    // The heart gets both opacity and a scale pump; Max keeps the strongest
                    // request this frame.
                    TcK.HeartK = Mathf.Max(TcK.HeartK, heart * (0.65f + 0.35f * beat));
                    TcK.HeartPump = Mathf.Max(TcK.HeartPump, 0.28f * beat * heart);
                    HeartGlow(bg, HeartOf(K, TcK), L.C, heart, beat);
                }
                // Body light is a weighted sum of the flash, the rise and the helix windows.
                float light = 0.45f * onFlash + 0.12f * onRise + 0.1f * onHelix;
                // The light's colour moves from white toward the newborn's colour as t runs 0.5 to
                // 0.7.
                if (light > 0.004f)
                    AddLight(TcK, Disp(Mix(White, L.C, Seg(t, 0.5f, 0.7f))), light, Vector3.up, 0.8f);
            }

            // motes rising after the hatch
            float motes = Seg(t, 0.56f, 1f);
            // Fourteen motes run only while t is between 0.56 and 1; each starts at its own hashed
            // phase.
            if (motes > 0f && motes < 1f)
            {
                for (int j = 0; j < 14; j++)
                {
                    float ph = Frac(motes * 1.6f + LifeHash.H01(L.H, 500 + j));
                    float ang = LifeHash.H01(L.H, 600 + j) * Mathf.PI * 2f + age * 0.4f;
                    float rr = 0.5f + 0.7f * LifeHash.H01(L.H, 700 + j);
                    var at = feet + new Vector3(Mathf.Cos(ang) * rr, 0.3f + 2.6f * ph, Mathf.Sin(ang) * rr);
                    Glint(bg, at, 0.1f + 0.08f * (1f - ph), LifeHash.H01(L.H, 800 + j),
                          (j & 1) == 0 ? L.C : L.CAccent, Bump(ph) * (1f - motes * 0.5f) * alpha);
                }
            }

            // The terminal shows during its window; outside it the feed is hidden but stays
            // claimed until the act is released.
            if (onFeed > 0.004f)
            {
                Feed(a, K, L, t, onFeed);
                return;
            }
            if (a.Feed != null) a.Feed.Hide();
        }

        /// <summary>The first-execution terminal beside the newborn, typed line by line.</summary>
        private void Feed(Act a, ResidentView K, ChildLook L, float t, float alpha)
        {
            // On first use a free feed is claimed and the lines and colours are written once;
            // later frames only place it.
            if (a.Feed == null)
            {
                a.Feed = GetFeed();
                a.Lines = FeedLines(K, L);
                var cols = new Color32[5];
                var blue = new Color32(110, 175, 255, 255);
                var nameCol = C32(Mix(L.C, White, 0.35f), 1f);
                cols[0] = C32(Mix(L.CAccent, White, 0.4f), 1f);
                cols[1] = blue;
                cols[2] = blue;
                cols[3] = blue;
                cols[4] = nameCol;
                a.Feed.Write(a.Lines, cols, C32(Mix(L.C, White, 0.2f), 1f), new Color32(90, 240, 160, 255));
            }
            for (int i = 0; i < _typed.Length; i++)
            {
                float at = 0.46f + 0.07f * i;
                _typed[i] = Seg(t, at, at + 0.06f);
            }
            float width = 2.482f;
            // Placed to the body's right in camera space, 2.05 up, so the panel faces the camera
            // beside the newborn.
            var pos = Feet(K) + Vector3.up * 2.05f + _camRight * (0.95f + width * 0.5f) + _camUp * 0.25f;
            a.Feed.Place(pos, _camRot, FEED_TEXEL, _typed, alpha);
        }

        private static string[] FeedLines(ResidentView K, ChildLook L)
        {
            // A null seed becomes empty; the code shows at most 12 characters and the name at most
            // 13.
            string seed = L.Seed ?? "";
            string code = seed.Length > 12 ? seed.Substring(0, 12) : seed;
            string name = K == null || K.R == null ? "" : (K.R.Name ?? "");
            if (name.Length > 13) name = name.Substring(0, 13);
            return new[]
            {
                Clean("> FIRST EXECUTION"),
                Clean("> CODE " + code.ToUpperInvariant()),
                Clean("> SIGIL " + L.SigilName + "  HUE " + Mathf.RoundToInt(L.Hue)),
                Clean("> HEART         OK"),
                Clean("> " + name.ToUpperInvariant() + " ONLINE")
            };
        }

        /// <summary>Blanks every character the terminal font cannot draw.</summary>
        private static string Clean(string s)
        {
            // Characters above '~' become spaces, as do any non-space characters the font cannot
            // draw.
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] > '~' || chars[i] != ' ' && !ValeFontHas(chars[i])) chars[i] = ' ';
            return new string(chars);
        }

        private static bool ValeFontHas(char ch)
        {
            // The font's own answer decides which characters survive Clean.
            return ValeFont.Has(ch);
        }

        // ================= the compile ===============================================================

        /// <summary>
        /// The compile over a carrier: a pulsing glow at its core, orbits of the newborn's digits,
        /// digits rising off the glow and a progress ring on the ground. A failing compile scrambles
        /// and greys out; a gutter (the call stopped on a failing compile) sinks and fades.
        /// </summary>
        private void DrawCompile(Act a)
        {
            // Draws the compile over the carrier from a.T; a set failure point makes it scramble
            // and grey, and a gutter makes it sink and fade.
            var K = a.A;
            if (a.Kid == null)
            {
                // The look's hues always come from the child seed's traits, with 200 and 160 if
                // that fails.
                int hue, iris;
                HuesOf(a.Child, out hue, out iris);
                a.Kid = ChildLook.Of(a.Child, hue, iris);
            }
            var L = a.Kid;
            float t = a.T, age = a.Age;
            // Visibility eases in over the first 1.6 s of the act's age, times Fade; a dead
            // carrier drops it to 0 so the act is hidden.
            float k = a.Fade * S01(age / 1.6f);
            bool alive = K.R.Sim.Alive;
            if (!alive) k = 0f;
            // gut runs 0 to 1 over the gutter's GUTTER_S seconds and drives sinking, shrinking and
            // greying.
            float gut = a.Gutter ? Mathf.Clamp01(a.GutterAge / GUTTER_S) : 0f;
            // While live, failure ramps 0 to 1 as t runs from 0.55·FailAt to FailAt; with FailAt
            // 0.8 it is 0.5 at t 0.62.
            float fail = a.FailAt > 0f && !a.Gutter ? Seg(t, a.FailAt * 0.55f, a.FailAt) : 0f;
            float scramble = 1f, grey = 0f;
            if (a.Gutter || fail > 0f)
            {
                // Flicker rate in hash steps per second; a roll below 0.5 takes the full hit,
                // otherwise 12% of it.
                float rate = a.Gutter ? 9f + 9f * gut : 5f + 5f * fail;
                float roll = LifeHash.H01(7919ul * (ulong)(a.IdxA + 3), (int)(age * rate));
                float hit = a.Gutter ? 0.75f * (1f - 0.5f * gut) : 0.5f * fail;
                // Example with fail 0.5: rate 7.5, hit 0.25, scramble 0.875 × 0.75 ≈ 0.66 on a bad
                // roll and 0.875 × 0.97 ≈ 0.85 on a good one.
                scramble = (a.Gutter ? Mathf.Pow(1f - gut, 1.6f) : 1f - 0.25f * fail) * (1f - hit * (roll < 0.5f ? 1f : 0.12f));
                // A gutter greys fully once gut reaches about 0.71; a live failure greys at most
                // 35%.
                grey = a.Gutter ? Mathf.Clamp01(gut * 1.4f) : 0.35f * fail;
            }
            k *= scramble;
            // When the scrambled visibility is gone the act's sigil and feed are hidden for this
            // frame.
            if (!(k > 0.004f)) { HideAct(a); return; }

            var bg = HexBatch();
            var TcK = alive && !K.Held ? TouchOf(K) : null;
            // The glow grows from 30% to full as t goes from 0 to 1, eased.
            float grow = 0.3f + 0.7f * S01(t);
            float pulse = Beat(age / L.PulsePeriod, L.DoubleBeat);
            var col = grey > 0.001f ? Mix(L.C, Grey, 0.7f * grey) : L.C;
            var core = grey > 0.001f ? Mix(L.CCore, Grey, 0.7f * grey) : L.CCore;
            var mid = CoreOf(K);
            var feet = Feet(K);
            // Direction toward the camera with its vertical part cut to 30%; the carrier's facing
            // is the fallback when it degenerates.
            var toCam = _camPos - mid;
            toCam.y *= 0.3f;
            toCam = toCam.sqrMagnitude > 1e-6f ? toCam.normalized : Fwd(K);
            // The core glow sits 0.6 toward the camera from the body's centre, so it is not hidden
            // inside the body.
            var glowAt = mid + toCam * 0.6f - Vector3.up * 0.08f;
            // A gutter shrinks the glows to 45% of size by its end.
            float sink = 1f - 0.55f * gut;
            Glow(bg, glowAt, (0.4f + 0.3f * grow + 0.16f * pulse) * sink, Mix(col, White, 0.25f * pulse), (0.28f + 0.45f * pulse) * grow * k);
            Glow(bg, glowAt, (0.14f + 0.06f * pulse) * sink, Mix(core, White, 0.4f), (0.35f + 0.5f * pulse) * grow * k);
            Glow(bg, mid + toCam * 0.5f, (1.2f + 0.4f * grow) * sink, col, 0.09f * grow * k * (0.7f + 0.3f * pulse));
            if (TcK != null) AddLight(TcK, Disp(col), (0.1f + 0.22f * pulse) * grow * k, toCam, 1f);

            // orbits of digits, more of them as the compile runs
            int n = 6 + Mathf.RoundToInt(14f * t);
            // Orbits tilt about the carrier's facing; digit count per orbit is 6 at t 0 and 20 at
            // t 1.
            var fwd = Fwd(K);
            for (int o = 0; o < L.Orbits; o++)
            {
                // Each further orbit is 0.17 wider; the gutter shrinks radius and slows spin as
                // gut grows.
                float rr = (0.55f + 0.17f * o) * (1f - 0.35f * gut);
                // The first orbit turns one way at full speed, the others turn back at 80%.
                float speed = L.OrbitSpeed * (o == 0 ? 1f : -0.8f) * (1f - 0.6f * gut);
                var tilt = Quaternion.AngleAxis(L.OrbitTilt * (o == 0 ? 1f : -1f), fwd);
                for (int i = 0; i < n; i++)
                {
                    float th = age * speed + i * Mathf.PI * 2f / n;
                    var at = mid + tilt * new Vector3(Mathf.Cos(th) * rr, 0.05f * Mathf.Sin(age * 1.3f + i), Mathf.Sin(th) * rr);
                    // In a gutter each digit drops by gut squared times a hashed 0.84 to 1.54, so
                    // they fall at slightly different rates.
                    if (gut > 0f) at.y -= gut * gut * (0.6f + 0.5f * LifeHash.H01(L.H, 90 + i)) * 1.4f;
                    Glyph(bg, at, 0.065f, L.Digits[(i + o * 32 + (int)(age * 0.8f)) & 63],
                          Mix(Mix(L.C, L.CAccent, (i & 1) * 0.5f), Grey, 0.7f * grey), 0.55f * grow * k * (0.65f + 0.35f * pulse));
                }
            }

            // digits rising off the glow
            var side = Vector3.Cross(Vector3.up, toCam);
            // The sideways axis for the risers, with world right as the fallback when the camera
            // direction is straight up or down.
            side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
            for (int j = 0; j < 3; j++)
            {
                // Three risers with periods 1.9, 2.35 and 2.8 s; a new round picks a new digit and
                // a new side offset.
                float period = 1.9f + 0.45f * j;
                float cyc = age / period + j * 0.37f;
                int round = Mathf.FloorToInt(cyc);
                float ph = cyc - round;
                var at = glowAt + Vector3.up * (0.1f + 1.4f * ph) + side * ((LifeHash.H01(L.H, round * 3 + j) - 0.5f) * 0.6f);
                // Double modulo keeps the digit index in 0..63 even if round is negative.
                Glyph(bg, at, 0.075f, L.Digits[((round * 7 + j * 13) % 64 + 64) % 64], Mix(L.C, White, 0.3f), Bump(ph) * 0.7f * grow * k);
            }

            // the progress ring on the ground, with a glint at its head
            float groundY = feet.y;
            // The ring uses the feet's height as fallback ground, and GroundRing lays each point
            // on the terrain.
            var ringAt = new Vector3(feet.x, groundY, feet.z);
            // A faint full ring under a brighter arc that covers the fraction t; 0.004 keeps a
            // tiny arc visible at t 0.
            GroundRing(bg, ringAt, 0.92f, 0.02f, col, 0.08f * k, 64, 1f, 0f);
            GroundRing(bg, ringAt, 0.92f, 0.028f, Mix(col, White, 0.08f), 0.3f * k, 64, Mathf.Max(0.004f, t), 0f);
            // The glint sits at the arc's head, angle 2π·t, lifted 0.12 above the terrain.
            float tip = Mathf.PI * 2f * t;
            float tx = feet.x + Mathf.Cos(tip) * 0.92f;
            float tz = feet.z + Mathf.Sin(tip) * 0.92f;
            Glint(bg, new Vector3(tx, GroundAt(tx, tz, groundY) + 0.12f, tz), 0.2f, 0f, core, 0.8f * k);
            Sigil(ref a.S0, feet, L.Sigil, 1.05f, age * L.SpinDeg * 0.4f, col, L.CAccent, 1f, (0.07f + 0.07f * pulse) * grow * k, 99f);
        }

        // ================= grooming, care, illness ====================================================

        private void GroomFrame()
        {
            // Draws each queued grooming pair, then empties the queue and publishes GroomLooks and
            // GroomFrames.
            int looks = 0;
            for (int i = 0; i < _nGroom; i++)
            {
                var v = ViewAt(_gmView[i]);
                var w = ViewAt(_gmPart[i]);
                // Skips pairs with a missing, figureless, simless or dead body, and self-pairs.
                if (v == null || w == null || v == w || v.Fig == null || w.Fig == null || v.R == null || w.R == null
                    || v.R.Sim == null || w.R.Sim == null || !v.R.Sim.Alive || !w.R.Sim.Alive) continue;
                var from = v.DrawnPos;
                var to = Flat(w.DrawnPos - from);
                float dist = to.magnitude;
                // Pairs standing on the same spot have no direction and are skipped.
                if (dist < 0.001f) continue;
                var dir = to / dist;
                // Strength fades with distance: full within 3.8, zero past 5.4, half at 4.6.
                float k = _gmK[i] * (1f - Seg(dist, 3.8f, 5.4f));
                if (!(k > 0.004f)) continue;

                ulong h = _gmH[i];
                // A hashed phase per request keeps different pairs from nuzzling in step.
                float ph0 = LifeHash.H01(h, 1) * Mathf.PI * 2f;
                float t = _t;
                var tv = TouchOf(v);
                var tw = TouchOf(w);
                float nuzzle = Mathf.Sin(t * 2.3f + ph0);
                // The groomer's lean swings by ±GROOM_NUZZLE around GROOM_LEAN, scaled by
                // strength.
                tv.Lean = Mathf.Max(tv.Lean, (GROOM_LEAN + GROOM_NUZZLE * nuzzle) * k);
                YawTo(tv, YawOf(dir), k);
                tw.Lean = Mathf.Max(tw.Lean, GROOMED_LEAN * k);
                // The groomed body turns back toward the groomer at 85% of the strength.
                YawTo(tw, YawOf(-dir), k * 0.85f);
                // Each body glances at the other's head.
                v.GlanceAt(w.Head, 0.3f);
                w.GlanceAt(v.Head, 0.3f);

                var browV = BrowOf(v);
                var browW = BrowOf(w);
                var span = browW - browV;
                float len = span.magnitude;
                // Coincident brows give no span, and the pair's glow layer is skipped.
                if (len < 0.001f) continue;
                var across = Vector3.Cross(Vector3.up, span / len);
                // Falls back to world right when the span is vertical.
                if (across.sqrMagnitude < 1e-6f) across = Vector3.right;
                else across.Normalize();
                float sway = Mathf.Sin(t * 2.6f + ph0);
                // The paw sits 0.34 back from the groomed brow toward the groomer, 0.22 down, and
                // sways side to side.
                var paw = browW - span / len * 0.34f + Vector3.down * 0.22f + across * (0.2f * sway);
                var fb = FamBatch(GROOM_FAMILY);
                var lin = LifePal.Lin(_gmHue[i], 0.74f, 0.66f);
                // The paw glow is the pair's hue warmed 40% toward orange.
                var warm = Mix(lin, new Vector4(1f, 0.82f, 0.62f, 1f), 0.4f);
                float throb = 0.5f + 0.5f * Mathf.Sin(t * 2.6f + ph0 - 1.2f);
                Glow(fb, paw, 0.4f + 0.12f * throb, warm, 0.3f * k * (0.55f + 0.45f * throb));
                Glow(fb, paw, 0.15f, Mix(lin, White, 0.6f), 0.55f * k);

                // beads flowing from the groomer's mouth to the paw
                var mouth = browV + Vector3.down * 0.62f + Fwd(v) * 0.18f;
                // flow cycles 0 to 1 at 1.1 per second; each bead brightens as flow passes its
                // spot along the line.
                float flow = Frac(t * 1.1f + LifeHash.H01(h, 2));
                for (int j = 0; j < 3; j++)
                {
                    // Beads sit at 1/4, 2/4 and 3/4 from mouth to paw; brightness is a Gaussian of
                    // width 0.22 around flow.
                    float s = (j + 1f) / 4f;
                    float d = (s - flow) / 0.22f;
                    float bead = Mathf.Exp(-d * d);
                    Glow(fb, Vector3.Lerp(mouth, paw, s), 0.1f + 0.05f * bead, Mix(lin, White, 0.2f + 0.3f * bead), k * (0.18f + 0.34f * bead));
                }
                for (int j = 0; j < GROOM_MOTES; j++)
                {
                    // Motes rise 0.85 above the paw over each cycle, with hashed phase offsets so
                    // they do not move in step.
                    float ph = Frac(t * 0.42f + j / (float)GROOM_MOTES + LifeHash.H01(h, 10 + j) * 0.3f);
                    float sx = Mathf.Sin(ph * 9f + j * 1.9f + ph0) * 0.1f;
                    float sz = Mathf.Cos(ph * 7f + j * 2.3f) * 0.07f;
                    var at = paw + Vector3.up * (0.06f + ph * 0.85f) + across * sx + span / len * sz;
                    // The glyph cell is a hashed 0..15 start plus a running offset; Glyph wraps it
                    // into 16 cells.
                    int cell = (int)(LifeHash.H01(h, 30 + j) * 16f) + (int)(t * 1.1f + j * 0.7f);
                    // Fades in over the first 14% of the rise and out over the last 45%.
                    float env = k * 0.85f * Up(ph, 0f, 0.14f) * (1f - Up(ph, 0.55f, 1f));
                    Glyph(fb, at, 0.075f - 0.02f * ph, cell, Mix(lin, White, 0.28f), env);
                }
                // Only pairs that got this far are counted as drawn.
                looks++;
            }
            _nGroom = 0;
            GroomLooks = looks;
            if (looks > 0) GroomFrames++;
        }

        /// <summary>
        /// Consumes the lick, tend and release queues in turn, resetting each count after its loop.
        /// </summary>
        private void HurtFrame()
        {
            var t = _t;
            for (int i = 0; i < _nLick; i++)
            {
                var v = ViewAt(_lkView[i]);
                if (v == null || v.Fig == null || v.R == null || v.R.Sim == null || !v.R.Sim.Alive) continue;
                float k = _lkK[i];
                ulong h = _lkH[i];
                float ph0 = LifeHash.H01(h, 3) * Mathf.PI * 2f;
                var tc = TouchOf(v);
                // The lick bob runs at 5.2 radians per second around LICK_LEAN.
                tc.Lean = Mathf.Max(tc.Lean, (LICK_LEAN + LICK_BOB * Mathf.Sin(t * 5.2f + ph0)) * k);
                var bg = FamBatch(CARE_FAMILY);
                // Drops start just ahead of and below the brow and rise 0.35 over each cycle.
                var land = BrowOf(v) + Fwd(v) * 0.32f + Vector3.down * 0.55f;
                var lim = new Vector4(1f, 0.62f, 0.78f, 1f);
                for (int j = 0; j < 3; j++)
                {
                    // Three drops spaced a third of a cycle apart, with small hashed offsets.
                    float ph = Frac(t * 0.9f + j / 3f + LifeHash.H01(h, 20 + j) * 0.2f);
                    float a = k * 0.7f * Up(ph, 0f, 0.2f) * (1f - Up(ph, 0.5f, 1f));
                    Glow(bg, land + Vector3.up * (ph * 0.35f) + Vector3.right * (Mathf.Sin(ph * 8f + j) * 0.05f), 0.06f, lim, a);
                }
            }
            _nLick = 0;

            // Tend glints are drawn around the partner; the groomer's pose came from the groom the
            // tend queued.
            for (int i = 0; i < _nTend; i++)
            {
                var v = ViewAt(_tdPart[i]);
                if (v == null || v.Fig == null || v.R == null || v.R.Sim == null || !v.R.Sim.Alive) continue;
                float k = _tdK[i];
                ulong h = _tdH[i];
                var bg = FamBatch(CARE_FAMILY);
                var centre = v.DrawnPos + Vector3.up * 0.7f;
                var mend = new Vector4(0.45f, 0.95f, 1f, 1f);
                for (int j = 0; j < MEND_GLINTS; j++)
                {
                    // Six glints on a 0.38 ring at hashed angles, each rising 0.9 per cycle and
                    // shrinking as it goes.
                    float ph = Frac(t * 0.55f + j / (float)MEND_GLINTS + LifeHash.H01(h, 40 + j) * 0.3f);
                    float ang = LifeHash.H01(h, 50 + j) * Mathf.PI * 2f;
                    var at = centre + new Vector3(Mathf.Cos(ang) * 0.38f, ph * 0.9f, Mathf.Sin(ang) * 0.38f);
                    float a = k * 0.8f * Up(ph, 0f, 0.15f) * (1f - Up(ph, 0.5f, 1f));
                    Glow(bg, at, 0.07f - 0.02f * ph, Mix(mend, White, 0.3f * ph), a);
                }
            }
            _nTend = 0;

            for (int i = 0; i < _nRel; i++)
            {
                var v = ViewAt(_rlView[i]);
                // A release only needs the view to exist; it draws even over a dead or figureless
                // body.
                if (v == null) continue;
                float rt = _rlT[i];
                ulong h = _rlH[i];
                var bg = FamBatch(RELEASE_FAMILY);
                var lin = LifePal.Lin(_rlHue[i], 0.7f, 0.72f);
                var centre = v.DrawnPos + Vector3.up * 0.5f;
                // left runs from 1 at the start of the release to 0 at its end, dimming the glow
                // and the motes.
                float left = 1f - rt;
                Glow(bg, centre, 0.55f * (0.6f + 0.4f * left), lin, 0.22f * left);
                for (int j = 0; j < RELEASE_MOTES; j++)
                {
                    // Fewer motes as the release ends: with left 0.5 the loop stops after mote 11,
                    // so 12 are drawn.
                    if (j > (float)RELEASE_MOTES * left + 2f) break;
                    float ph = Frac(t * 0.35f + j / (float)RELEASE_MOTES + LifeHash.H01(h, 60 + j) * 0.4f);
                    float ang = LifeHash.H01(h, 80 + j) * Mathf.PI * 2f + ph * 1.4f;
                    // Motes spiral outward from 0.15 to 0.6 as they rise 2.2.
                    float rr = 0.15f + 0.45f * ph;
                    var at = centre + new Vector3(Mathf.Cos(ang) * rr, ph * 2.2f, Mathf.Sin(ang) * rr);
                    int cell = (int)(LifeHash.H01(h, 100 + j) * 16f) + (int)(t * 0.8f + j);
                    float a = left * 0.9f * Up(ph, 0f, 0.12f) * (1f - Up(ph, 0.6f, 1f));
                    Glyph(bg, at, 0.09f - 0.03f * ph, cell, Mix(lin, White, 0.35f), a);
                }
            }
            _nRel = 0;
        }

        /// <summary>
        /// Applies tired lean, fever light and static to each queued ill body; held bodies are
        /// skipped entirely.
        /// </summary>
        private void IllFrame()
        {
            int ill = 0;
            for (int i = 0; i < _nIll; i++)
            {
                var v = ViewAt(_illView[i]);
                if (v == null || v.Fig == null || v.R == null || v.R.Sim == null || !v.R.Sim.Alive || v.Held) continue;
                float level = _illLevel[i];
                float fever = _illFever[i];
                float tired = _illTired[i];
                var tc = TouchOf(v);
                // Tiredness above 0.01 raises the lean to ILL_LEAN × tired if that is larger.
                if (tired > 0.01f) tc.Lean = Mathf.Max(tc.Lean, ILL_LEAN * tired);
                // The flicker phase depends on the queue slot, so different ill bodies pulse out
                // of step.
                float flick = 0.88f + 0.12f * Mathf.Sin(_t * 1.7f + i * 0.9f);
                var mid = Feet(v) + Vector3.up * 1.2f;
                var toCam = _camPos - mid;
                toCam.y *= 0.3f;
                toCam = toCam.sqrMagnitude > 1e-6f ? toCam.normalized : Fwd(v);
                if (fever > 0.02f)
                {
                    AddLight(tc, Disp(FeverLin), (0.07f + 0.2f * fever) * flick, Vector3.up, 0.75f);
                    // A wide faint fever glow set slightly behind the body, away from the camera.
                    Glow(HexBatch(), mid - toCam * 0.25f, 1.5f + 0.4f * fever, FeverLin, (0.03f + 0.09f * fever) * flick);
                }
                if (level > 0.02f)
                {
                    // Only bodies whose level exceeds 0.02 draw static and are counted in IllNow.
                    DrawStatic(v, i, level, _illPat[i], _illHue[i], mid, toCam);
                    ill++;
                }
            }
            IllNow = ill;
            _nIll = 0;
        }

        /// <summary>Static snow in front of an ill body: bars, glyphs and pixels, plus a glyph over its head.</summary>
        private void DrawStatic(ResidentView v, int slot, float lvl, ulong pat, float hueDeg, Vector3 mid, Vector3 toCam)
        {
            // All randomness comes from hashes of the pattern and a tick counter, so the static is
            // repeatable for a given pattern and time.
            var bg = HexBatch();
            var col = LifePal.Lin(hueDeg, 0.9f, 0.6f);
            var hot = Mix(col, White, 0.5f);
            // Ticks per second from the pattern's low three bits, 5 to 14.1; the slot offset keeps
            // bodies apart.
            float rate = 5f + (pat & 7ul) * 1.3f;
            int tick = (int)(_t * rate) + slot * 3;
            // The static plane sits 0.55 in front of the body toward the camera and spans up to
            // 2.4 tall.
            var screen = mid + toCam * 0.55f;
            var right = _camRight;
            var up = Vector3.up;
            float tall = 2.4f;
            // Each XOR constant gives a separate hash stream from the same pattern.
            float flick = 0.6f + 0.4f * LifeHash.H01(pat ^ 0x1234ul, tick);
            Glow(bg, mid + toCam * 0.3f, 0.9f + 0.3f * lvl, col, (0.025f + 0.06f * lvl) * flick);

            // Bar count grows with level: at level 0.5 with pattern bits 3–4 equal to 2, 1 +
            // (int)2.5 = 3 bars.
            int bars = 1 + (int)(lvl * (3 + (int)(pat >> 3 & 3ul)));
            // Bar length from bits 5–7, 0.3 to 1.14; bit 8 picks the drift direction.
            float barLen = 0.3f + 0.12f * (pat >> 5 & 7ul);
            float drift = (pat >> 8 & 1ul) == 0ul ? 1f : -1f;
            float barA = 0.1f + 0.28f * lvl;
            for (int s = 0; s < bars; s++)
            {
                // A bar is drawn only when its roll is at or below 0.3 + 0.55·level, so higher
                // levels show more bars per tick.
                if (LifeHash.H01(pat + (ulong)(s * 131 + 7), tick) > 0.3f + 0.55f * lvl) continue;
                float y = LifeHash.H01(pat ^ 0x77ul, tick * 5 + s);
                float x = (LifeHash.H01(pat ^ 0x99ul, tick * 7 + s) - 0.5f) * 0.6f + drift * 0.08f;
                float w = barLen * (0.5f + LifeHash.H01(pat ^ 0x55ul, tick * 11 + s));
                float hgt = 0.018f + 0.03f * LifeHash.H01(pat ^ 0x31ul, tick * 13 + s);
                var c = screen + up * ((y - 0.5f) * tall * 0.9f) + right * x;
                var l = c - right * (w * 0.5f);
                var r = c + right * (w * 0.5f);
                var th = up * hgt;
                float a = barA * (0.6f + 0.4f * LifeHash.H01(pat ^ 0x2Bul, tick * 17 + s));
                // Each bar is a thin quad across the camera's right axis, bright hot on one side
                // and dimmer on the other.
                bg.Ribbon(l - th, r - th, r + th, l + th, C32(hot, a), C32(col, a * 0.35f));
            }

            // Glyph count rises with level, 2 to 9, each kept with 65% chance per tick.
            int glyphs = 2 + (int)(lvl * 7f);
            for (int g = 0; g < glyphs; g++)
            {
                if (LifeHash.H01(pat ^ 0xC3ul, tick * 19 + g) > 0.65f) continue;
                float x = (LifeHash.H01(pat ^ 0x41ul, tick * 23 + g) - 0.5f) * 1.2f;
                float y = LifeHash.H01(pat ^ 0x59ul, tick * 29 + g);
                int cell = (int)(LifeHash.H01(pat ^ 0x6Bul, tick * 31 + g) * 16f);
                Glyph(bg, screen + up * ((y - 0.5f) * tall * 0.95f) + right * x, 0.08f + 0.05f * LifeHash.H01(pat ^ 0x7Dul, g), cell, col, 0.22f + 0.34f * lvl);
            }

            // Pixel count rises with level, 3 to 11, each kept with 55% chance per tick.
            int pixels = 3 + (int)(lvl * 8f);
            for (int p = 0; p < pixels; p++)
            {
                if (LifeHash.H01(pat ^ 0xD9ul, tick * 37 + p) > 0.55f) continue;
                float x = (LifeHash.H01(pat ^ 0x8Ful, tick * 41 + p) - 0.5f) * 1.1f;
                float y = LifeHash.H01(pat ^ 0xA1ul, tick * 43 + p);
                Pixel(bg, screen + up * ((y - 0.5f) * tall * 0.95f) + right * x, 0.032f, hot, 0.25f + 0.35f * lvl);
            }

            float beat = 0.75f + 0.25f * Mathf.Sin(_t * 2.6f + slot);
            var crown = v.Head + up * 0.62f;
            Glow(bg, crown, 0.55f + 0.15f * lvl, col, (0.06f + 0.1f * lvl) * beat);
            // The crown glyph is fixed by pattern bits 11–14, so one pattern always shows the same
            // symbol.
            Glyph(bg, crown, 0.3f + 0.06f * lvl, (int)(pat >> 11 & 15ul), hot, (0.45f + 0.45f * lvl) * beat);
        }

        /// <summary>
        /// Turns each queued body toward its direction and sets its lean; empties the queue
        /// afterward.
        /// </summary>
        private void StanceFrame()
        {
            for (int i = 0; i < _nStance; i++)
            {
                var v = ViewAt(_stView[i]);
                if (v == null || v.Fig == null || v.R == null || v.R.Sim == null || !v.R.Sim.Alive) continue;
                var tc = TouchOf(v);
                var d = Flat(_stDir[i]);
                // Only the horizontal part of the direction sets the yaw; a vertical or zero
                // direction leaves yaw alone.
                if (d.sqrMagnitude > 1e-6f) YawTo(tc, YawOf(d.normalized), _stK[i]);
                // Replaces the lean when the stance's magnitude is larger, keeping its sign, so a
                // stance can set a backward lean.
                if (Mathf.Abs(_stLean[i]) > Mathf.Abs(tc.Lean)) tc.Lean = _stLean[i];
            }
            _nStance = 0;
        }

        // ================= the link ==================================================================

        /// <summary>The brow-to-brow distance two bodies reach at the full lean.</summary>
        private static float TouchReach()
        {
            // The arm from feet to brow; the literal is BROW_H² + BROW_F², so arm ≈ 1.848.
            float arm = Mathf.Sqrt(3.4163997f);   // BROW_H^2 + BROW_F^2
            float tilt = Mathf.Atan2(BROW_F, BROW_H);
            // The two brows are an arm's length from each feet, tilted by about 13.1° plus the
            // lean: 2 × 1.848 × sin(53.1°) ≈ 2.96.
            return 2f * arm * Mathf.Sin(LEAN_MAX * Mathf.Deg2Rad + tilt);
        }

        /// <summary>The lean that closes a gap of <paramref name="d"/>; beyond reach, only a yearning lean.</summary>
        private static float LeanFor(float d)
        {
            // The inverse of TouchReach: asin(d / 2 / arm) − tilt. A gap of 2.6 needs about 31.6°;
            // a gap under 0.84 clamps to 0.
            if (d > TOUCH_REACH) return YEARN;
            float arm = Mathf.Sqrt(3.4163997f);
            float tilt = Mathf.Atan2(BROW_F, BROW_H);
            return Mathf.Clamp((Mathf.Asin(Mathf.Clamp(d * 0.5f / arm, -1f, 1f)) - tilt) * Mathf.Rad2Deg, 0f, LEAN_MAX);
        }

        private static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, float t)
        {
            // Quadratic Bézier from a to c with control point b.
            float u = 1f - t;
            return a * (u * u) + b * (2f * u * t) + c * (t * t);
        }

        private static Vector3 BeamAt(Vector3 a, Vector3 b, float s, float len)
        {
            // A straight line bowed upward by a half sine; a beam 5 long peaks 0.4 above its
            // midpoint, and beams over 7.5 long cap at 0.6.
            return Vector3.Lerp(a, b, s) + Vector3.up * (Mathf.Sin(s * Mathf.PI) * Mathf.Min(0.6f, 0.08f * len));
        }

        /// <summary>
        /// Sums Gaussian pulses at s from each end: pa moves A to B, pb moves B to A at 87% of the
        /// rate, both capped at 1.5.
        /// </summary>
        private static void Pulses(PairLook L, float s, float age, out float pa, out float pb)
        {
            pa = 0f;
            pb = 0f;
            int n = Mathf.Max(1, L.BeamPulses);
            for (int i = 0; i < n; i++)
            {
                float ca = Frac(age * L.BeamHz + (float)i / n);
                float da = (s - ca) / 0.07f;
                pa += Mathf.Exp(-da * da);
                float cb = Frac(age * L.BeamHz * 0.87f + (float)i / n + 0.37f);
                float db = (1f - s - cb) / 0.07f;
                pb += Mathf.Exp(-db * db);
            }
            pa = Mathf.Min(pa, 1.5f);
            pb = Mathf.Min(pb, 1.5f);
        }

        /// <summary>
        /// Draws a link between two bodies over a.T and moves them: a step toward each other, a
        /// lean, a yaw and a glance.
        /// </summary>
        private void DrawLink(Act a, float dt)
        {
            var A = a.A;
            var B = a.B;
            if (a.Pair == null)
                a.Pair = PairLook.Of(A.R.Seed, A.R.T != null ? A.R.T.hue : 200, B.R.Seed, B.R.T != null ? B.R.T.hue : 40);
            var L = a.Pair;
            float t = a.T, alpha = a.Fade * a.In, age = a.Age;
            // Dead or held bodies get no Touch, so only the living, free bodies are moved and lit.
            bool liveA = A.R.Sim.Alive && !A.Held;
            bool liveB = B.R.Sim.Alive && !B.Held;
            var ta = liveA ? TouchOf(A) : null;
            var tb = liveB ? TouchOf(B) : null;
            var fb = FamBatch(L.Family);
            var hb = HexBatch();
            // Spacing uses the resolved positions, while drawing uses the drawn positions and the
            // brows.
            var pa = A.Pos;
            var pb = B.Pos;
            var gap = Flat(pb - pa);
            float dist = gap.magnitude;
            // Bodies on the same spot fall back to A's facing as the direction.
            var dir = dist > 0.001f ? gap / dist : Fwd(A);
            float close = Win(t, 0f, 0.2f, 0.86f, 1f) * alpha;
            // Each body steps at most LinkReach; a negative LinkReach counts as zero.
            float step = Mathf.Min(Mathf.Max(0f, dist - GAP) * 0.5f, Mathf.Max(0f, LinkReach)) * close;
            float drawn = dist - 2f * step;
            // touching compares the drawn gap after stepping with TOUCH_REACH.
            bool touching = drawn <= TOUCH_REACH;
            float onLean = Win(t, 0.12f, 0.26f, 0.8f, 0.94f) * alpha;
            float onYaw = Win(t, 0f, 0.1f, 0.88f, 1f) * alpha;
            var browA = BrowOf(A);
            var browB = BrowOf(B);

            // the lean is trimmed while held so the brows actually meet
            if (touching && onLean > 0.9f)
            {
                // Feedback trim: the leftover brow distance beyond 0.08 adjusts the lean by 60°
                // per unit per second, kept within ±10°.
                float miss = Vector3.Distance(browA, browB) - 0.08f;
                a.LeanFix = Mathf.Clamp(a.LeanFix + miss * 60f * dt, -10f, 10f);
            }
            else a.LeanFix *= Mathf.Max(0f, 1f - dt * 3f);
            // Stepping first and then leaning closes the gap; the trim applies only while
            // touching.
            float lean = Mathf.Clamp(LeanFor(drawn) + (touching ? a.LeanFix : 0f), 0f, LEAN_MAX) * onLean;

            if (ta != null)
            {
                var shift = dir * step;
                // The vertical shift follows the terrain so a stepping body stays on the ground.
                shift.y = GroundAt(pa.x + shift.x, pa.z + shift.z, pa.y) - GroundAt(pa.x, pa.z, pa.y);
                // Shifts add up, so a body in two links steps toward both partners.
                ta.Shift += shift;
                ta.Lean = Mathf.Max(ta.Lean, lean);
                YawTo(ta, YawOf(dir), onYaw);
                A.GlanceAt(B.Head, 0.3f);
            }
            if (tb != null)
            {
                var shift = -dir * step;
                shift.y = GroundAt(pb.x + shift.x, pb.z + shift.z, pb.y) - GroundAt(pb.x, pb.z, pb.y);
                tb.Shift += shift;
                tb.Lean = Mathf.Max(tb.Lean, lean);
                YawTo(tb, YawOf(-dir), onYaw);
                B.GlanceAt(A.Head, 0.3f);
            }

            var feetA = Feet(A);
            var feetB = Feet(B);
            var mid = (feetA + feetB) * 0.5f;
            var heartA = HeartOf(A, ta);
            var heartB = HeartOf(B, tb);
            // span uses the drawn feet and sizes the lattice sigil and the glyph rings.
            float span = Flat(feetB - feetA).magnitude;
            float beat = Beat(age * L.BeatHz, true);
            // The feet sigils stay full until t 0.84 and fade by 1.
            float onSigil = Down(t, 0.84f, 1f) * alpha;
            float onHeart = Win(t, 0.22f, 0.34f, 0.84f, 0.97f) * alpha;
            float onBeam = Win(t, 0.26f, 0.36f, 0.7f, 0.8f) * alpha;
            float onBraid = Win(t, L.Braid0, L.Braid0 + 0.12f, 0.8f, 0.95f) * alpha;
            float onRing = Win(t, 0.04f, 0.22f, 0.84f, 1f) * alpha;
            float onHatch = Win(t, 0.66f, 0.76f, 0.8f, 0.93f) * alpha;
            float spin = L.SigilPhase + age * L.SpinDeg;
            // Sigils reveal as t runs 0.02 to 0.14.
            float reveal = Seg(t, 0.02f, 0.14f);

            // The two feet sigils spin in opposite directions, B's offset by 30°.
            Sigil(ref a.S0, feetA, L.SigilA, L.SigilSize, spin, L.CA, L.CCore, reveal, 0.9f * onSigil, age);
            Sigil(ref a.S1, feetB, L.SigilB, L.SigilSize, -spin + 30f, L.CB, L.CCore, reveal, 0.9f * onSigil, age);
            // The lattice sigil between the bodies is drawn only when they stand under 10 apart;
            // its size is capped at 12.
            if (span < 10f)
            {
                var ground = mid;
                ground.y = GroundAt(mid.x, mid.z, mid.y);
                Sigil(ref a.S2, ground, L.Lattice, Mathf.Min(12f, span + 2.8f), -spin * 0.35f, L.CMid, L.CAccent,
                      Seg(t, 0.08f, 0.24f), 0.42f * Win(t, 0.08f, 0.24f, 0.84f, 1f) * alpha, age);
            }
            else Hide(a.S2);

            // the touch: a glow where the brows meet, with a spark as they first close
            if (touching && onLean > 0.004f)
            {
                // Where the brows meet; a spark adds on top just as the lean comes in.
                var kiss = (browA + browB) * 0.5f;
                Glow(fb, kiss, 0.24f + 0.08f * beat, L.CMid, 0.38f * onLean);
                float spark = Win(t, 0.2f, 0.25f, 0.3f, 0.48f) * alpha;
                if (spark > 0.004f)
                {
                    Glint(fb, kiss, 0.42f + 0.5f * spark, 0f, Mix(L.CCore, White, 0.5f), spark);
                    Glow(fb, kiss, 0.2f + 0.5f * spark, L.CCore, 0.7f * spark);
                }
            }

            // the hearts beat together, each drifting toward the other's colour
            if (onHeart > 0.004f)
            {
                // Over t 0.3 to 0.72 each heart's colour moves halfway toward the partner's.
                float swap = Seg(t, 0.3f, 0.72f);
                HeartGlow(fb, heartA, Mix(L.CA, L.CB, 0.5f * swap), onHeart, beat);
                HeartGlow(fb, heartB, Mix(L.CB, L.CA, 0.5f * swap), onHeart, beat);
                if (ta != null)
                {
                    ta.HeartK = Mathf.Max(ta.HeartK, onHeart * (0.6f + 0.4f * beat));
                    ta.HeartPump = Mathf.Max(ta.HeartPump, 0.22f * beat * onHeart);
                }
                if (tb != null)
                {
                    tb.HeartK = Mathf.Max(tb.HeartK, onHeart * (0.6f + 0.4f * beat));
                    tb.HeartPump = Mathf.Max(tb.HeartPump, 0.22f * beat * onHeart);
                }
            }

            // the beam between the hearts, pulses and digits flowing both ways
            var beam = heartB - heartA;
            // The beam runs between the heart positions, using the heart node when one is found.
            float beamLen = beam.magnitude;
            if (onBeam > 0.004f && beamLen > 0.05f)
            {
                // Point count grows with length, 8 + 5 per unit, clamped to 10..30; a beam 2 long
                // gets 18.
                int n = Mathf.Clamp(8 + (int)(beamLen * 5f), 10, 30);
                SBegin();
                for (int i = 0; i < n; i++)
                {
                    float s = i / (n - 1f);
                    float fa, fbp;
                    Pulses(L, s, age, out fa, out fbp);
                    // Both ends taper over their last 6% so the ribbon does not end bluntly.
                    float ends = Up(s, 0f, 0.06f) * (1f - Up(s, 0.94f, 1f));
                    // Pulses tint the beam with their origin colour as they pass.
                    var c = Mix(L.CA, L.CB, s) + L.CA * (fa * 0.6f) + L.CB * (fbp * 0.6f);
                    SPoint(BeamAt(heartA, heartB, s, beamLen), L.BeamW * 2.6f * (0.85f + 0.3f * (fa + fbp)),
                           C32(c, onBeam * (0.22f + 0.4f * (fa + fbp)) * ends));
                }
                SEndCam(fb);
                // A second, narrow and brighter core ribbon along the same points.
                SBegin();
                for (int i = 0; i < n; i++)
                {
                    float s = i / (n - 1f);
                    float fa, fbp;
                    Pulses(L, s, age, out fa, out fbp);
                    float ends = Up(s, 0f, 0.06f) * (1f - Up(s, 0.94f, 1f));
                    float p = Mathf.Min(1f, fa + fbp);
                    SPoint(BeamAt(heartA, heartB, s, beamLen), L.BeamW * 0.55f,
                           C32(Mix(L.CCore, White, 0.3f * p), onBeam * (0.5f + 0.5f * p) * ends));
                }
                SEndCam(fb);

                // A frame around the beam so the digit streams can twist about it.
                var along = beam / beamLen;
                var side = Vector3.Cross(along, Vector3.up);
                if (side.sqrMagnitude < 1e-6f) side = Vector3.right;
                else side.Normalize();
                var lift = Vector3.Cross(along, side);
                // Digit count per direction scales with length, clamped to 4..40.
                int flow = Mathf.Clamp(Mathf.RoundToInt(L.FlowN * Mathf.Clamp(beamLen / 2.5f, 0.4f, 1.6f)), 4, 40);
                for (int w = 0; w < 2; w++)
                {
                    byte[] digits = w == 0 ? L.DigitsA : L.DigitsB;
                    var c = Mix(w == 0 ? L.CA : L.CB, White, 0.25f);
                    for (int i = 0; i < flow; i++)
                    {
                        // The second stream is offset by half a slot and runs from B to A.
                        float ph = Frac(age * L.FlowSpeed + (float)i / flow + w * 0.5f / flow);
                        float s = w == 0 ? ph : 1f - ph;
                        float th = s * L.FlowTwist * Mathf.PI * 2f + i * 2.4f + w * Mathf.PI;
                        var at = BeamAt(heartA, heartB, s, beamLen) + (side * Mathf.Cos(th) + lift * Mathf.Sin(th)) * 0.1f;
                        // Each side's own 64-digit table, indexed with & 63.
                        Glyph(hb, at, 0.075f, digits[(i * 5 + (int)(age * 2.5f)) & 63], c,
                              onBeam * 0.95f * Up(ph, 0f, 0.08f) * (1f - Up(ph, 0.86f, 1f)));
                    }
                }
            }

            // the braid: two streams rise off the brows and twist together over the pair
            if (onBraid > 0.004f)
            {
                // The braid meets 0.95 above the middle of the two brows.
                var top = (browA + browB) * 0.5f + Vector3.up * 0.95f;
                for (int w = 0; w < 2; w++)
                {
                    var from = (w == 0 ? browA : browB) + Vector3.up * 0.1f;
                    var ctl = from + Vector3.up * 0.85f + (top - from) * 0.25f;
                    var c = w == 0 ? L.CA : L.CB;
                    for (int i = 0; i < L.BraidN; i++)
                    {
                        float ph = Frac((float)i / L.BraidN + age * L.BraidRise);
                        Vector3 at;
                        Vector4 gc;
                        float size;
                        // For the first 35% of its cycle a glyph follows a curve from its brow to
                        // the top; after that it spirals upward.
                        if (ph < 0.35f)
                        {
                            at = Bez(from, ctl, top, ph / 0.35f);
                            gc = c;
                            size = 0.085f;
                        }
                        else
                        {
                            float s = (ph - 0.35f) / 0.65f;
                            float th = Mathf.PI * 2f * L.BraidTwist * s + age * L.BraidSpin + w * Mathf.PI;
                            // The spiral narrows from 0.2 to about 0.13 as it climbs by BraidH.
                            float rr = 0.17f * (1f - 0.4f * s) + 0.03f;
                            at = top + Vector3.up * (s * L.BraidH) + new Vector3(Mathf.Cos(th) * rr, 0f, Mathf.Sin(th) * rr);
                            gc = Mix(c, L.CMid, s);
                            size = 0.085f * (1f - 0.3f * s);
                        }
                        Glyph(fb, at, size, (i * 5 + w * 7 + (int)(age * 3f)) & 15, Mix(gc, White, 0.2f),
                              onBraid * Up(ph, 0f, 0.06f) * (1f - Up(ph, 0.82f, 1f)));
                    }
                }
                SBegin();
                // A faint column along the braid's axis, fading toward the top.
                for (int i = 0; i <= 8; i++)
                {
                    float s = i / 8f;
                    SPoint(top + Vector3.up * (s * L.BraidH), 0.03f * (1f - 0.5f * s), C32(L.CMid, onBraid * 0.45f * (1f - s) * Up(s, 0f, 0.1f)));
                }
                SEndCam(fb);
                Glow(fb, top, 0.5f + 0.15f * beat, L.CMid, onBraid * 0.4f);
            }

            // rings of glyphs around the pair
            if (onRing > 0.004f)
            {
                // Ring radius clears the pair by 1.05, but is never below 1.7.
                float r0 = Mathf.Max(span * 0.5f + 1.05f, 1.7f);
                // Rings tilt about the pair's direction, alternating one way and back.
                var tilt = Quaternion.AngleAxis(L.RingTilt, dir);
                var untilt = Quaternion.Inverse(tilt);
                for (int r = 0; r < L.Rings; r++)
                {
                    float rr = r0 + 0.32f * r;
                    var c0 = mid + Vector3.up * ((0.9f + 0.55f * r) * L.RingLift);
                    var rot = (r & 1) == 0 ? tilt : untilt;
                    // Glyph count from circumference times density, clamped to 14..96.
                    int n = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * 2f * rr * L.RingDensity), 14, 96);
                    float turn = age * L.RingSpeed[r] * Mathf.PI * 2f;
                    for (int i = 0; i < n; i++)
                    {
                        float th = turn + i * Mathf.PI * 2f / n;
                        float tw = 0.5f + 0.5f * Mathf.Sin(age * 3.1f + i * 1.7f + r);
                        var at = c0 + rot * new Vector3(Mathf.Cos(th) * rr, 0f, Mathf.Sin(th) * rr);
                        Glyph(fb, at, 0.085f, (i * 7 + r * 5 + (int)(age * 1.3f + i * 0.13f)) & 15,
                              Mix(L.CAccent, L.CMid, (i % 3) * 0.5f), onRing * (0.4f + 0.35f * tw));
                    }
                    SBegin();
                    var line = C32(L.CAccent, onRing * 0.2f);
                    for (int i = 0; i <= 48; i++)
                    {
                        float th = i * Mathf.PI * 2f / 48f;
                        SPoint(c0 + rot * new Vector3(Mathf.Cos(th) * rr, 0f, Mathf.Sin(th) * rr), 0.012f, line);
                    }
                    SEndCam(fb);
                }
            }

            // the hatch: a flash where the pair meets, a ground ring and falling sparks
            var hatch = touching ? (browA + browB) * 0.5f : BeamAt(heartA, heartB, 0.5f, beamLen);
            // The hatch flashes at the meeting brows when touching, otherwise at the middle of the
            // beam.
            if (onHatch > 0.004f)
            {
                Glow(fb, hatch, 0.5f + 1.1f * onHatch, Mix(L.CMid, White, 0.45f), 0.65f * onHatch);
                Glow(fb, hatch, 0.3f + 2.2f * onHatch, L.CMid, 0.2f * onHatch);
            }
            // The ground ring grows from 0.6 to 4.0 over t 0.7 to 0.92, fading with the square of
            // what remains.
            float ringT = Seg(t, 0.7f, 0.92f);
            if (ringT > 0f && ringT < 1f)
            {
                var ground = mid;
                ground.y = GroundAt(mid.x, mid.z, mid.y);
                GroundRing(fb, ground, 0.6f + 3.4f * ringT, 0.05f + 0.05f * (1f - ringT), L.CMid,
                           0.6f * (1f - ringT) * (1f - ringT) * Up(t, 0.7f, 0.72f) * alpha, 56, 1f, 0f);
            }
            float burst = Seg(t, 0.72f, 0.97f);
            if (burst > 0f && burst < 1f)
            {
                // Sparks fly out along hashed directions and fall with burst squared, fading as
                // burst nears 1.
                for (int i = 0; i < L.SparkN; i++)
                {
                    float az = LifeHash.H01(L.H, 100 + i) * Mathf.PI * 2f;
                    float el = 0.15f + 0.7f * LifeHash.H01(L.H, 200 + i);
                    float reach = 1.4f + 1.2f * LifeHash.H01(L.H, 300 + i);
                    var d = new Vector3(Mathf.Cos(az) * Mathf.Cos(el), Mathf.Sin(el), Mathf.Sin(az) * Mathf.Cos(el));
                    var at = hatch + d * (0.25f + reach * burst) + Vector3.down * (1.1f * burst * burst);
                    Glint(fb, at, 0.08f + 0.2f * (1f - burst), LifeHash.H01(L.H, 400 + i),
                          (i & 1) == 0 ? L.CAccent : L.CCore, (1f - burst) * alpha);
                }
            }

            // Each body is lit in its partner's colour from the direction of the partner's heart.
            float light = 0.22f * onBeam + 0.3f * onHatch + 0.08f * onHeart * beat;
            if (light > 0.004f)
            {
                if (ta != null) AddLight(ta, Disp(Mix(L.CB, L.CCore, 0.4f)), light, heartB - heartA, 0.45f);
                if (tb != null) AddLight(tb, Disp(Mix(L.CA, L.CCore, 0.4f)), light, heartA - heartB, 0.45f);
            }
            float eye = 0.32f * onHatch + 0.1f * onBeam;
            if (eye > 0.004f)
            {
                if (ta != null) Eye(ta, eye, L.CMid);
                if (tb != null) Eye(tb, eye, L.CMid);
            }
        }

        /// <summary>
        /// Two layers: a beating halo and a small bright core that is steady apart from size.
        /// </summary>
        private void HeartGlow(LifeBatch b, Vector3 at, Vector4 c, float e, float beat)
        {
            Glow(b, at, 0.36f + 0.24f * beat, c, e * (0.35f + 0.45f * beat));
            Glow(b, at, 0.13f + 0.05f * beat, Mix(c, White, 0.65f), e * 0.9f);
        }

        // ================= batches, sigils, feeds ===================================================

        private LifeBatch HexBatch()
        {
            // Lazily made; Begin is called at creation because Frame's Begin pass only reaches
            // batches that already exist.
            if (_hex == null)
            {
                if (_hexAtlas == null) _hexAtlas = Atlas("0123456789ABCDEF", "life-fx-glyphs-hex");
                _hex = new LifeBatch(_root, "life-fx-code", _hexAtlas, Q_AIR, 256, _owned);
                _hex.Begin();
            }
            return _hex;
        }

        private LifeBatch FamBatch(int fam)
        {
            // Wraps any family number into range, negatives included: -1 becomes the last family.
            fam = (fam % _fam.Length + _fam.Length) % _fam.Length;
            if (_fam[fam] == null)
            {
                if (_famAtlas[fam] == null) _famAtlas[fam] = Atlas(LifePal.FAMILIES[fam], "life-fx-glyphs-" + fam);
                _fam[fam] = new LifeBatch(_root, "life-fx-link-" + fam, _famAtlas[fam], Q_AIR, 512, _owned);
                _fam[fam].Begin();
            }
            return _fam[fam];
        }

        private LifeSigils Sigils()
        {
            // Construction is tried only once; an instance that is not Ok makes Sigils return null
            // from then on.
            if (!_sigilsTried)
            {
                _sigilsTried = true;
                _sigils = new LifeSigils(_root, Q_GROUND, _owned);
            }
            return _sigils == null || !_sigils.Ok ? null : _sigils;
        }

        private LifeFeed GetFeed()
        {
            // Reuses the first feed not Busy, otherwise creates one; either way it comes back
            // marked Busy.
            for (int i = 0; i < _feeds.Count; i++)
            {
                if (!_feeds[i].Busy)
                {
                    _feeds[i].Busy = true;
                    return _feeds[i];
                }
            }
            var feed = new LifeFeed(_root, Q_FEED, _owned) { Busy = true };
            _feeds.Add(feed);
            return feed;
        }

        /// <summary>A 32x32 atlas of 16 glyphs (4x4 cells of 8 px) drawn from the 5x7 terminal font.</summary>
        private Texture2D Atlas(string glyphs, string name)
        {
            // All pixels start as transparent white; glyph pixels become opaque white, so the tint
            // comes from vertex colour.
            var px = new Color32[32 * 32];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 0);
            for (int g = 0; g < 16; g++)
            {
                // Glyph g goes in cell (g % 4, g / 4) of 8-pixel cells; missing characters draw as
                // blanks.
                byte[] rows = ValeFont.Glyph(g < glyphs.Length ? glyphs[g] : ' ');
                int x0 = g % 4 * 8;
                int y0 = g / 4 * 8;
                for (int r = 0; r < 7; r++)
                    for (int c = 0; c < 5; c++)
                        if ((rows[r] & (16 >> c)) != 0)
                            px[(y0 + (6 - r)) * 32 + x0 + c] = new Color32(255, 255, 255, 255);
            }
            // Linear, point-filtered and without mipmaps, so glyph pixels stay crisp.
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false, true)
            {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            tex.SetPixels32(px);
            // Uploads once and drops the CPU copy, so the texture can no longer be read or
            // changed.
            tex.Apply(false, true);
            _owned.Add(tex);
            return tex;
        }

        // ================= touches: what the acts do to the bodies ==================================

        private Touch TouchOf(ResidentView v)
        {
            // One Touch per view; a repeat request marks it seen for this frame and returns the
            // same record.
            for (int i = 0; i < _touches.Count; i++)
            {
                if (_touches[i].V == v)
                {
                    _touches[i].Seen = true;
                    return _touches[i];
                }
            }
            var tc = _touchPool.Count > 0 ? _touchPool.Pop() : new Touch();
            tc.V = v;
            tc.Begin();
            tc.Seen = true;
            // A pooled Touch may carry flags from a previous view, so they are cleared before use.
            tc.WasLit = tc.WasEye = tc.WasHide = false;
            tc.HeartLooked = false;
            tc.Heart = null;
            tc.HeartMat = null;
            _touches.Add(tc);
            return tc;
        }

        private static void LookHeart(Touch tc)
        {
            // Looks up the heart once per Touch; the cached result, found or not, stays until the
            // Touch is dropped.
            if (tc.HeartLooked) return;
            tc.HeartLooked = true;
            var root = tc.V != null && tc.V.Fig != null ? tc.V.Fig.Root : null;
            tc.Heart = root != null ? root.Find("bodyG/heart") : null;
            if (tc.Heart != null)
            {
                var mr = tc.Heart.GetComponent<MeshRenderer>();
                tc.HeartMat = mr != null ? mr.sharedMaterial : null;
            }
        }

        private void ApplyTouches(float dt)
        {
            // Backwards because touches are dropped mid-loop.
            for (int i = _touches.Count - 1; i >= 0; i--)
            {
                var tc = _touches[i];
                // Views that left the list or lost their figure are dropped without resetting;
                // seen ones are applied; the rest ease back and are dropped once settled.
                if (tc.V == null || tc.V.Fig == null || !_views.Contains(tc.V)) DropTouch(i);
                else if (tc.Seen) Apply(tc);
                else if (Settle(tc, dt)) DropTouch(i);
            }
        }

        private void DropTouch(int i)
        {
            // Clears the references before pooling so no Touch holds a view or heart it no longer
            // serves.
            var tc = _touches[i];
            _touches.RemoveAt(i);
            tc.V = null;
            tc.Heart = null;
            tc.HeartMat = null;
            _touchPool.Push(tc);
        }

        /// <summary>
        /// Writes this frame's accumulated touch to the view and figure.
        /// </summary>
        private void Apply(Touch tc)
        {
            var v = tc.V;
            BuddyFigure fig = v.Fig;
            // Shift, lean and yaw always overwrite the view's values, so a Touch holds the full
            // effect for this frame.
            v.FxShift = tc.Shift;
            v.FxLean = tc.Lean;
            v.FxYaw = tc.Yaw;
            v.FxYawK = Mathf.Clamp01(tc.YawK);
            if (tc.Lit)
            {
                float r = tc.LR, g = tc.LG, b = tc.LB;
                float peak = Mathf.Max(r, Mathf.Max(g, b));
                // soft knee: light above KNEE rolls off toward CAP
                if (peak > KNEE)
                {
                    // Soft knee example: peak 0.5 is KNEE + 0.26, so it becomes 0.24 + 0.26 × (1 −
                    // e⁻¹) ≈ 0.404 and every channel is scaled by 0.808.
                    float s = (KNEE + 0.26f * (1f - Mathf.Exp(-(peak - KNEE) / 0.26f))) / peak;
                    r *= s;
                    g *= s;
                    b *= s;
                }
                // The summed direction, weighted by luminance, is normalized; with none it
                // defaults to straight up.
                var dir = tc.LDir.sqrMagnitude > 1e-8f ? tc.LDir.normalized : Vector3.up;
                fig.SetFxLight(true, new Vector4(r, g, b, Mathf.Clamp01(tc.LWrap)), new Vector4(dir.x, dir.y, dir.z, RIM));
                tc.WasLit = true;
            }
            else if (tc.WasLit)
            {
                // Lighting is switched off only on the frame after it was last on.
                fig.SetFxLight(false, Vector4.zero, Vector4.zero);
                tc.WasLit = false;
            }
            if (tc.EyeK > 0.004f)
            {
                // Eye glow takes the strongest request this frame; on the next frame without one
                // it is zeroed once.
                fig.EyeGlowColor = new Color(tc.EyeCol.x, tc.EyeCol.y, tc.EyeCol.z, 1f);
                fig.EyeGlowK = Mathf.Clamp01(tc.EyeK);
                tc.WasEye = true;
            }
            else if (tc.WasEye)
            {
                fig.EyeGlowK = 0f;
                tc.WasEye = false;
            }
            if (tc.HeartK > 0.004f || tc.HeartPump > 0.001f)
            {
                LookHeart(tc);
                if (tc.HeartMat != null && tc.HeartK > 0.004f)
                {
                    // Heart opacity moves toward 1 by HeartK each frame it is asked for.
                    float op = tc.HeartMat.GetFloat(IdOpacity);
                    tc.HeartMat.SetFloat(IdOpacity, Mathf.Lerp(op, 1f, Mathf.Clamp01(tc.HeartK)));
                }
                if (tc.Heart != null && tc.HeartPump > 0.001f) tc.Heart.localScale *= 1f + tc.HeartPump;
            }
            // While hiding and alive, the body is shrunk and sunk by Hide and nothing below runs.
            if (tc.Hiding && v.R.Sim.Alive)
            {
                SetHide(v, tc.Hide);
                tc.WasHide = true;
                return;
            }
            if (tc.WasHide)
            {
                // Once hiding stops, a living body is shown in full again.
                if (v.R.Sim.Alive) SetHide(v, 0f);
                tc.WasHide = false;
            }
        }

        /// <summary>Eases an untouched body back to rest; true once it has settled.</summary>
        private bool Settle(Touch tc, float dt)
        {
            // Eases toward rest frame by frame; at 60 frames per second k ≈ 0.14.
            var v = tc.V;
            float k = 1f - Mathf.Exp(-dt * 9f);
            v.FxShift = Vector3.Lerp(v.FxShift, Vector3.zero, k);
            v.FxLean = Mathf.Lerp(v.FxLean, 0f, k);
            v.FxYawK = Mathf.Lerp(v.FxYawK, 0f, k);
            // Light and eye glow are switched off at once rather than eased.
            if (tc.WasLit)
            {
                v.Fig.SetFxLight(false, Vector4.zero, Vector4.zero);
                tc.WasLit = false;
            }
            if (tc.WasEye)
            {
                v.Fig.EyeGlowK = 0f;
                tc.WasEye = false;
            }
            bool hiding = false;
            if (tc.WasHide)
            {
                if (v.R.Sim.Alive)
                {
                    // Hiding unwinds at 3 per second: a fully hidden body takes about a third of a
                    // second to reappear.
                    float h = Mathf.Max(0f, v.Vanish - dt * 3f);
                    SetHide(v, h);
                    hiding = h > 0f;
                }
                if (!hiding) tc.WasHide = false;
            }
            // Settled only when shift, lean and yaw weight are all near zero and nothing is still
            // hiding; they are then zeroed exactly.
            bool done = v.FxShift.sqrMagnitude < 1e-6f && Mathf.Abs(v.FxLean) < 0.05f && v.FxYawK < 0.01f && !hiding;
            if (done)
            {
                v.FxShift = Vector3.zero;
                v.FxLean = 0f;
                v.FxYawK = 0f;
            }
            return done;
        }

        /// <summary>
        /// Immediate reset used by Clear: pose zeroed, light and eyes off, vanish set to 0 for a
        /// living body.
        /// </summary>
        private void Restore(Touch tc)
        {
            var v = tc.V;
            v.FxShift = Vector3.zero;
            v.FxLean = 0f;
            v.FxYawK = 0f;
            if (tc.WasLit) v.Fig.SetFxLight(false, Vector4.zero, Vector4.zero);
            if (tc.WasEye) v.Fig.EyeGlowK = 0f;
            if (tc.WasHide && v.R.Sim.Alive) v.Vanish = 0f;
            tc.WasLit = tc.WasEye = tc.WasHide = false;
        }

        /// <summary>Shrinks and sinks the body's anchor by the hide amount.</summary>
        private static void SetHide(ResidentView v, float h)
        {
            // Does nothing when the hide amount did not change or the view has no anchor.
            h = Mathf.Clamp01(h);
            float was = Mathf.Clamp01(v.Vanish);
            v.Vanish = h;
            if (Mathf.Abs(h - was) < 1e-5f || v.Anchor == null) return;
            // Scale follows one minus smoothstep of the hide: 0.5 gives half of ResidentView.K,
            // full hide gives a floor of 0.001.
            float s = 1f - h * h * (3f - 2f * h);
            v.Anchor.localScale = Vector3.one * ResidentView.K * Mathf.Max(0.001f, s);
            // The anchor sinks 0.35 per unit of change, so un-hiding raises it back by the same
            // amount.
            v.Anchor.position += Vector3.down * (0.35f * (h - was));
        }

        private static void YawTo(Touch tc, float yaw, float k)
        {
            // The strongest yaw request wins; weaker ones this frame are ignored.
            if (k > tc.YawK)
            {
                tc.YawK = k;
                tc.Yaw = yaw;
            }
        }

        private static void AddLight(Touch tc, Vector4 disp, float k, Vector3 dirTo, float wrap)
        {
            // Light colours add up, but very dim contributions (luminance under 0.0005) are
            // skipped.
            float r = disp.x * k, g = disp.y * k, b = disp.z * k;
            // Luminance uses the standard Rec. 709 weights.
            float lum = r * 0.2126f + g * 0.7152f + b * 0.0722f;
            if (!(lum > 0.0005f)) return;
            tc.LR += r;
            tc.LG += g;
            tc.LB += b;
            // The light direction is a luminance-weighted sum, so brighter sources pull it harder;
            // the wrap keeps the largest request.
            tc.LDir += (dirTo.sqrMagnitude > 1e-8f ? dirTo.normalized : Vector3.up) * lum;
            tc.LWrap = Mathf.Max(tc.LWrap, wrap);
            tc.Lit = true;
        }

        private static void Eye(Touch tc, float k, Vector4 col)
        {
            // The strongest eye glow wins along with its colour.
            if (k > tc.EyeK)
            {
                tc.EyeK = k;
                tc.EyeCol = col;
            }
        }

        // ================= maths =====================================================================

        private static float S01(float x)
        {
            // Smoothstep on x clamped to 0..1.
            x = x < 0f ? 0f : x > 1f ? 1f : x;
            return x * x * (3f - 2f * x);
        }

        private static float Seg(float t, float a, float b)
        {
            // A degenerate range acts as a step at b.
            if (!(b > a)) return t >= b ? 1f : 0f;
            // Linear 0..1 over [a, b]: Seg(0.3, 0.2, 0.4) = 0.5.
            return Mathf.Clamp01((t - a) / (b - a));
        }

        /// <summary>
        /// Up is the eased rise and Down its complement.
        /// </summary>
        private static float Up(float t, float a, float b) { return S01(Seg(t, a, b)); }

        private static float Down(float t, float a, float b) { return 1f - S01(Seg(t, a, b)); }

        /// <summary>
        /// Eased rise over [a, b] times eased fall over [c, d]; Win(0.5, 0, 0.1, 0.5, 0.62) is 1
        /// and it reaches 0 at 0.62.
        /// </summary>
        private static float Win(float t, float a, float b, float c, float d) { return Up(t, a, b) * (1f - Up(t, c, d)); }

        /// <summary>
        /// Half sine that is zero outside the open range 0..1.
        /// </summary>
        private static float Bump(float x)
        {
            return x <= 0f || x >= 1f ? 0f : Mathf.Sin(x * Mathf.PI);
        }

        /// <summary>
        /// Fractional part, also for negatives: Frac(-0.25) = 0.75.
        /// </summary>
        private static float Frac(float x) { return x - Mathf.Floor(x); }

        /// <summary>A heartbeat: one pulse per cycle, or a lub-dub when <paramref name="dbl"/>.</summary>
        private static float Beat(float ph, bool dbl)
        {
            // A Gaussian beat at 6% of each cycle; the double form adds a 0.62 beat at 30%. The
            // sum is capped at 1.
            float f = Frac(ph);
            float a = (f - 0.06f) / 0.055f;
            float b = (f - 0.3f) / 0.07f;
            float v = Mathf.Exp(-a * a);
            if (dbl) v += 0.62f * Mathf.Exp(-b * b);
            return Mathf.Min(1f, v);
        }

        /// <summary>
        /// Linear blend of all four components, alpha included.
        /// </summary>
        private static Vector4 Mix(Vector4 a, Vector4 b, float t) { return a + (b - a) * t; }

        /// <summary>
        /// Clamps to 0..1, then rounds to the nearest byte: 0.5 gives 128.
        /// </summary>
        private static byte B8(float v)
        {
            return (byte)(v <= 0f ? 0 : v >= 1f ? 255 : (int)(v * 255f + 0.5f));
        }

        /// <summary>
        /// The colour's own alpha is dropped; a is used instead.
        /// </summary>
        private static Color32 C32(Vector4 c, float a)
        {
            return new Color32(B8(c.x), B8(c.y), B8(c.z), B8(a));
        }

        /// <summary>
        /// Converts a linear colour to its display form through the viewer's own conversion.
        /// </summary>
        private static Vector4 Disp(Vector4 lin) { return ThreeCol.Display(lin); }

        /// <summary>
        /// Removes the vertical component; the result is not normalized.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        /// <summary>
        /// Yaw in radians from a horizontal direction: -z gives 0 and +x gives -π/2.
        /// </summary>
        private static float YawOf(Vector3 dir) { return Mathf.Atan2(-dir.x, -dir.z); }

        // ================= drawing ===================================================================

        private float GlintPar(float off) { return Frac(0.25f - _t * 2.3f / (Mathf.PI * 2f) + off); }

        /// <summary>
        /// Billboards are skipped below 0.004 alpha; the third argument picks the kind: 1 glow, 3
        /// glyph, 4 glint, 0 pixel.
        /// </summary>
        private void Glow(LifeBatch b, Vector3 at, float size, Vector4 col, float a)
        {
            if (a > 0.004f) b.Bill(at, size, 1f, 0f, C32(col, a));
        }

        /// <summary>
        /// Glyph cells wrap into 0..15 to match the 16-cell atlas.
        /// </summary>
        private void Glyph(LifeBatch b, Vector3 at, float size, int cell, Vector4 col, float a)
        {
            if (a > 0.004f) b.Bill(at, size, 3f, cell & 15, C32(col, a));
        }

        /// <summary>
        /// Glint passes an animated phase from GlintPar instead of a cell.
        /// </summary>
        private void Glint(LifeBatch b, Vector3 at, float size, float off, Vector4 col, float a)
        {
            if (a > 0.004f) b.Bill(at, size, 4f, GlintPar(off), C32(col, a));
        }

        private void Pixel(LifeBatch b, Vector3 at, float size, Vector4 col, float a)
        {
            if (a > 0.004f) b.Bill(at, size, 0f, 0f, C32(col, a));
        }

        /// <summary>
        /// Starts a new polyline; points go through SPoint and end with SEndCam or SEndFlat.
        /// </summary>
        private void SBegin() { _sn = 0; }

        /// <summary>
        /// The scratch arrays double together when full, so a polyline of any length fits.
        /// </summary>
        private void SPoint(Vector3 p, float halfW, Color32 c)
        {
            if (_sn >= _sp.Length)
            {
                int n = _sp.Length * 2;
                Array.Resize(ref _sp, n);
                Array.Resize(ref _sw, n);
                Array.Resize(ref _sc, n);
            }
            _sp[_sn] = p;
            _sw[_sn] = halfW;
            _sc[_sn] = c;
            _sn++;
        }

        /// <summary>
        /// Unit side vector perpendicular to the tangent and the camera direction, world right when
        /// they are parallel.
        /// </summary>
        private static Vector3 Side(Vector3 tan, Vector3 toCam)
        {
            var s = Vector3.Cross(tan, toCam);
            float m = s.magnitude;
            return m > 1e-6f ? s / m : Vector3.right;
        }

        /// <summary>Ends the polyline as a camera-facing ribbon.</summary>
        private void SEndCam(LifeBatch b)
        {
            // Tangents come from neighbouring points at the inner points, or the segment itself at
            // the ends, so joints meet without gaps.
            for (int i = 0; i + 1 < _sn; i++)
            {
                var p0 = _sp[i];
                var p1 = _sp[i + 1];
                var t0 = i > 0 ? p1 - _sp[i - 1] : p1 - p0;
                var t1 = i + 2 < _sn ? _sp[i + 2] - p0 : p1 - p0;
                var s0 = Side(t0, _camPos - p0) * _sw[i];
                var s1 = Side(t1, _camPos - p1) * _sw[i + 1];
                // Each segment becomes one quad, with colour blending from one point to the next.
                b.Ribbon(p0 - s0, p1 - s1, p1 + s1, p0 + s0, _sc[i], _sc[i + 1]);
            }
        }

        /// <summary>Ends the polyline as a flat ribbon widened away from <paramref name="centre"/>.</summary>
        private void SEndFlat(LifeBatch b, Vector3 centre)
        {
            // Widens each point horizontally away from the centre, so a ring lies flat on the
            // ground.
            for (int i = 0; i + 1 < _sn; i++)
            {
                var p0 = _sp[i];
                var p1 = _sp[i + 1];
                var s0 = Flat(p0 - centre);
                var s1 = Flat(p1 - centre);
                // A point directly above the centre gets zero width.
                s0 = s0.sqrMagnitude > 1e-8f ? s0.normalized * _sw[i] : Vector3.zero;
                s1 = s1.sqrMagnitude > 1e-8f ? s1.normalized * _sw[i + 1] : Vector3.zero;
                b.Ribbon(p0 - s0, p1 - s1, p1 + s1, p0 + s0, _sc[i], _sc[i + 1]);
            }
        }

        private void GroundRing(LifeBatch b, Vector3 c, float r, float halfW, Vector4 col, float alpha, int segs, float arc, float a0)
        {
            // Skips almost invisible rings and empty arcs.
            if (!(alpha > 0.004f) || !(arc > 0f)) return;
            // Point count follows the drawn fraction of segs, with at least 2 segments.
            int n = Mathf.Max(2, Mathf.CeilToInt(segs * Mathf.Clamp01(arc)));
            var c32 = C32(col, alpha);
            SBegin();
            for (int i = 0; i <= n; i++)
            {
                // Angles start at a0 and cover arc × 2π; each point sits 0.06 above the terrain.
                float th = a0 + Mathf.PI * 2f * Mathf.Clamp01(arc) * i / n;
                float x = c.x + Mathf.Cos(th) * r;
                float z = c.z + Mathf.Sin(th) * r;
                SPoint(new Vector3(x, GroundAt(x, z, c.y) + 0.06f, z), halfW, c32);
            }
            SEndFlat(b, c);
        }

        private float GroundAt(float x, float z, float fallback)
        {
            // Without a terrain the fallback height is returned; otherwise the terrain is sampled
            // with z negated.
            if (_terrain == null) return fallback;
            return (float)_terrain.Y(x, -z);
        }

        private Vector3 GroundNormal(float x, float z)
        {
            if (_terrain == null) return Vector3.up;
            // Central differences across one unit in x and z give the slope; flat or no terrain
            // gives straight up.
            float dx = (float)(_terrain.Y(x + 0.5f, -z) - _terrain.Y(x - 0.5f, -z));
            float dz = (float)(_terrain.Y(x, -(z + 0.5f)) - _terrain.Y(x, -(z - 0.5f)));
            var n = new Vector3(-dx, 1f, -dz);
            return n.sqrMagnitude > 1e-8f ? n.normalized : Vector3.up;
        }

        /// <summary>
        /// Feet are the drawn position, so effects follow the body's drawn motion.
        /// </summary>
        private static Vector3 Feet(ResidentView v) { return v.DrawnPos; }

        private static Vector3 Fwd(ResidentView v)
        {
            // The facing is minus the anchor's forward, flattened; world forward when there is no
            // anchor or it points straight up.
            var f = v.Anchor != null ? -v.Anchor.forward : Vector3.forward;
            f.y = 0f;
            return f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
        }

        private static Vector3 HeartOf(ResidentView v, Touch tc)
        {
            // Uses the figure's heart node, nudged forward, when a Touch found one; otherwise a
            // point 1.15 up and BROW_F forward.
            if (tc != null)
            {
                LookHeart(tc);
                if (tc.Heart != null) return tc.Heart.position + Fwd(v) * 0.04f;
            }
            return Feet(v) + Vector3.up * 1.15f + Fwd(v) * BROW_F;
        }

        private static Vector3 BrowOf(ResidentView v)
        {
            Rig rig = v.LastRig;
            BuddyFigure fig = v.Fig;
            if (rig != null && fig != null && fig.Root != null)
            {
                // With a rig and figure the brow is placed relative to the head by rig height;
                // otherwise at the head plus BROW_F forward.
                float h = (float)rig.rH;
                return fig.Root.TransformPoint(fig.HeadPos + new Vector3(0f, -0.28f * h, 0.9f * h));
            }
            return v.Head + Fwd(v) * BROW_F;
        }

        private static Vector3 CoreOf(ResidentView v)
        {
            var fig = v.Fig;
            // The body group's position, or 1.1 above the feet without one.
            if (fig != null && fig.BodyG != null) return fig.BodyG.position;
            return Feet(v) + Vector3.up * 1.1f;
        }

        private void Sigil(ref LifeSigil s, Vector3 ground, int cell, float size, float angleDeg, Vector4 colLin, Vector4 col2Lin, float reveal, float opacity, float age)
        {
            // Without usable sigils nothing is drawn and the slot stays empty.
            var sigils = Sigils();
            if (sigils == null) return;
            // An almost transparent sigil is hidden but keeps its slot, so it reappears without a
            // new Get.
            if (!(opacity > 0.003f))
            {
                if (s != null) s.Show(false);
                return;
            }
            if (s == null)
            {
                // A pool that returns no sigil leaves the slot empty; the call is repeated next
                // frame.
                s = sigils.Get();
                if (s == null) return;
            }
            // a brief flicker as a sigil first appears
            float flick = age < 0.2f ? (LifeHash.H01((ulong)cell * 977ul, (int)(age * 60f)) < 0.45f ? 0.3f : 1f) : 1f;
            // The second rotation runs at twice the spin in the opposite sense; colours are
            // converted to display form.
            sigils.Place(s, ground, GroundNormal(ground.x, ground.z), size, angleDeg, cell, Disp(colLin), Disp(col2Lin),
                         reveal, -angleDeg * Mathf.Deg2Rad * 2f, flick, opacity);
        }

        /// <summary>
        /// Hides without releasing, so the sigil stays owned by its act.
        /// </summary>
        private static void Hide(LifeSigil s)
        {
            if (s != null) s.Show(false);
        }

        /// <summary>
        /// Hides every visual of an act while keeping it, for acts that are unresolved or scrambled
        /// to nothing.
        /// </summary>
        private static void HideAct(Act a)
        {
            Hide(a.S0);
            Hide(a.S1);
            Hide(a.S2);
            if (a.Feed != null) a.Feed.Hide();
        }

        /// <summary>
        /// Defaults to hue 200 and iris 160 when the seed yields no trait tree or the computation
        /// throws.
        /// </summary>
        private static void HuesOf(string seed, out int hue, out int iris)
        {
            hue = 200;
            iris = 160;
            try
            {
                TraitTree tree = TraitsFor.Compute(seed);
                if (tree != null)
                {
                    hue = tree.hue;
                    iris = tree.irisHue;
                }
            }
            catch { }
        }

        /// <summary>
        /// One pooled entry per link, compile or boot, keyed by seeds so it survives view index
        /// changes; Reset returns it to a blank state.
        /// </summary>
        private sealed class Act
        {
            public Kind K;
            public int IdxA = -1, IdxB = -1;
            public string SeedA, SeedB, Child;   // the seeds the act belongs to (lookup survives a remap)
            public ResidentView A, B;            // resolved each frame
            public float T;                      // progress 0..1 as last reported
            public float Age;                    // this drawn activation's clock
            public float LastCall, LeanFix;
            public float GutterAge;              // compile only: seconds since the gutter began
            public bool Gutter;                  // compile only: a failing compile the caller stopped reporting
            public float FailAt = -1f;           // compile only: <0 success; else failure point 0..1
            public float Fade, In;
            public PairLook Pair;
            public ChildLook Kid;
            public LifeSigil S0, S1, S2;
            public LifeFeed Feed;                // the first-execution terminal (boot only)
            public string[] Lines;

            /// <summary>
            /// Clears every field so a pooled act carries nothing over; FailAt goes back to -1,
            /// meaning success.
            /// </summary>
            public void Reset()
            {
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
        /// Per-view accumulator: requests raise or add to these fields during a frame, then Apply
        /// writes them to the body.
        /// </summary>
        private sealed class Touch
        {
            public ResidentView V;
            public bool Seen;
            public Vector3 Shift;
            public float Lean;
            public float Yaw, YawK;
            public float LR, LG, LB, LWrap;
            public Vector3 LDir;
            public bool Lit, WasLit;
            public float EyeK;
            public Vector4 EyeCol;
            public bool WasEye;
            public float HeartK, HeartPump;
            public float Hide;
            public bool Hiding, WasHide;
            public Transform Heart;
            public Material HeartMat;
            public bool HeartLooked;

            /// <summary>
            /// Clears this frame's accumulators only; the Was flags and heart lookup survive so the
            /// next frame can undo last frame's effects.
            /// </summary>
            public void Begin()
            {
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

        /// <summary>
        /// The three act kinds; Resolve and Frame switch on it, and Boot is the default branch of
        /// both.
        /// </summary>
        private enum Kind : byte
        {
            Link = 0,
            Compile = 1,
            Boot = 2,
        }
    }
}
