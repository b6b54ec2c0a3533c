/*
 * Drives one short-circuit effect around a fighter from a seeded random stream. The constructor
 * turns the fighter's trait tree and family into colours and tuning values; Begin then places a
 * main globe, rings, a light and an opening burst of particles. From then on the globe's OnTick
 * callback (Step) re-centres everything on the fighter each tick and spawns arcs, bolts and
 * particles at rates scaled by a decaying energy. Per-family helper shapes, either two globules or
 * two coils, follow the same state through SubStep and wind down once the main globe stops. Begin
 * must run before any tick, because Frame and the spawners read the Fx2 and fighter it stores.
 */
using System;
using Buddies.Arena.Fighters;
using Buddies.Arena.Kit;
using Buddies.Body;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using UnityEngine;

namespace Buddies.Arena.Fx
{
    /// <summary>
    /// SHORT CIRCUIT: a capacitor discharge — the costume's glowing mesh dissolves into drifting energy, and little brights crawl from limb to limb like a current on a rail.
    /// </summary>
    public sealed class Fx2Circuit
    {
        /// <summary>
        /// Every R() call here consumes generator state, so adding, removing or reordering a draw
        /// changes all later tuning values for the same seed. A null fighter is allowed: each
        /// trait-based value then falls back to a fixed default.
        /// </summary>
        internal Fx2Circuit(FighterView f)
        {
            TraitTree t = f != null ? f.T : null;
            // An unknown or null family gives -1 and falls back to BIPEDAL. The family constants
            // below are compared with this index, so they depend on the order of
            // MoveCatalog.Families.
            int i = f != null ? Array.IndexOf(MoveCatalog.Families, f.Family) : -1;
            Family = i < 0 ? BIPEDAL : i;
            uint k = SeedOf(t, f != null ? f.Side : 0);
            // An xorshift state of zero stays zero forever, so a zero hash is replaced with a
            // nonzero constant.
            _s = k != 0 ? k : 0x9E3779B9U;
            // Advances the generator four steps, so the first tuning value is not the generator's
            // first output after seeding.
            for (int w = 0; w < 4; w++) R();
            // Maps hue degrees into [0,1). Without traits, side 1 gets 0.97 and every other side
            // gets 0.53.
            float hf = t != null ? Mathf.Repeat(t.hue / 360f, 1f) : f != null && f.Side == 1 ? 0.97f : 0.53f;
            // The spark hue is offset 150 degrees from the body hue, plus up to 59 more from
            // markHue. Example: hue 200, markHue 75 gives 200+150+15=365, and 365/360 wraps to
            // about 0.014.
            float hs = t != null ? Mathf.Repeat((t.hue + 150 + (t.markHue % 60)) / 360f, 1f) : Mathf.Repeat(hf + 0.45f, 1f);
            ColField = Color.HSVToRGB(hf, 0.78f + 0.16f * R(), 1f);
            ColDeep = Color.HSVToRGB(Mathf.Repeat(hf + (R() - 0.5f) * 0.06f, 1f), 0.95f, 0.42f + 0.12f * R());
            ColSpark = Color.HSVToRGB(hs, 0.6f + 0.22f * R(), 1f);
            ColField.a = ColDeep.a = ColSpark.a = 1f;
            // A near-white hot colour with 12% of the spark tint.
            ColHot = Color.Lerp(Color.white, ColSpark, 0.12f);
            // The four traits are normalised to [0,1], tempo to [0.5,1.6]. Example: glow 0.3 or
            // less gives 0, glow 1.0 gives 1; wire reaches 1 at 0.55.
            float glow = t != null ? Mathf.Clamp01(((float)t.glow - 0.3f) / 0.7f) : 0.5f;
            float wire = t != null ? Mathf.Clamp01((float)t.wire / 0.55f) : 0.4f;
            float tempo = t != null ? Mathf.Clamp((float)t.tempo, 0.5f, 1.6f) : 1f;
            float transl = t != null ? Mathf.Clamp01((float)t.translu / 0.62f) : 0.3f;
            // _density spans 0.7 to 1.35, _arcK 0.65 to 1.65. With tempo 1, _speed is 0.95 plus or
            // minus 0.15. _opacity runs from 1 down to 0.65 as translucency rises.
            _density = 0.8f + 0.45f * glow + 0.1f * S();
            _arcK = 0.75f + 0.8f * wire + 0.1f * S();
            _speed = Mathf.Clamp(0.5f + 0.45f * tempo + 0.15f * S(), 0.55f, 1.5f);
            _opacity = 1f - 0.35f * transl;
            // Random spin direction with a magnitude of 0.6 to 1.
            _twist = (R() < 0.5f ? -1f : 1f) * (0.6f + 0.4f * R());
            _arcWhite = 0.15f + 0.5f * R();
            // Radians in [0, 2π), used to offset every sine the shapes and sub-shapes evaluate.
            _phase = R() * 6.2831855f;
            _turns = 1 + (R() < 0.5f ? 0 : 1);
            // Lifetime of the main globe and its sub-shapes, 1.8 to 2.2 seconds.
            LifeS = 1.8f + 0.4f * R();
            // Flare points as fractions of the decay phase: _f1 lies in [0.15,0.4) and _f2 in
            // [0.5,0.75), so the first flare always comes before the second.
            _f1 = 0.15f + 0.25f * R();
            _f2 = 0.5f + 0.25f * R();
            // c scales the swell by 0.85 to 1.15, and coverJit shifts the cover by up to 0.06
            // either way.
            float c = 0.85f + 0.3f * R();
            float coverJit = 0.06f * S();
            // _kRa, _kHl and _kC size the field against the fighter in Frame. The other values
            // feed the shape knobs packed in Knobs. Default covers BIPEDAL and any unlisted index.
            switch (Family)
            {
                case QUADRUPEDAL:
                    _kRa = 1.08f; _kHl = 0.6f; _kC = 0.46f; _swell = 0.07f; _shiver = 0.025f; _cover = 0.48f;
                    _sparkle = 1f; _shimmer = 0.15f; _veinSpd = 0.9f;
                    break;
                case AERIAL:
                    _kRa = 1.12f; _kHl = 0.66f; _kC = 0.52f; _swell = 0.1f; _shiver = 0.02f; _cover = 0.52f;
                    _sparkle = 1.1f; _shimmer = 0.2f; _veinSpd = 1.4f;
                    break;
                case SERPENTINE:
                    _kRa = 1.06f; _kHl = 0.64f; _kC = 0.48f; _swell = 0.08f; _shiver = 0.02f; _cover = 0.58f;
                    _sparkle = 0.9f; _shimmer = 0.2f; _veinSpd = 1f;
                    break;
                case ARACHNOID:
                    _kRa = 1.15f; _kHl = 0.56f; _kC = 0.44f; _swell = 0.05f; _shiver = 0.03f; _cover = 0.38f;
                    _sparkle = 1f; _shimmer = 0.1f; _veinSpd = 1.2f;
                    break;
                case GEOMETRIC:
                    _kRa = 1.12f; _kHl = 0.6f; _kC = 0.48f; _swell = 0.12f; _shiver = 0.04f; _cover = 0.55f;
                    _sparkle = 0.8f; _shimmer = 0f; _veinSpd = 1.6f;
                    break;
                case MONOLITHIC:
                    _kRa = 1.1f; _kHl = 0.6f; _kC = 0.48f; _swell = 0.04f; _shiver = 0.012f; _cover = 0.6f;
                    _sparkle = 0.7f; _shimmer = 0.05f; _veinSpd = 0.6f;
                    break;
                case AMORPHOUS:
                    _kRa = 1.2f; _kHl = 0.6f; _kC = 0.48f; _swell = 0.22f; _shiver = 0.015f; _cover = 0.62f;
                    _sparkle = 1f; _shimmer = 0.65f; _veinSpd = 0.5f;
                    break;
                default:
                    _kRa = 1.12f; _kHl = 0.6f; _kC = 0.48f; _swell = 0.07f; _shiver = 0.025f; _cover = 0.5f;
                    _sparkle = 1f; _shimmer = 0.15f; _veinSpd = 0.9f;
                    break;
            }
            _swell = _swell * c;
            // Cover is clamped to [0.3,0.72] after jitter, so AMORPHOUS at 0.62+0.06 still fits.
            _cover = Mathf.Clamp(_cover + coverJit, 0.3f, 0.72f);
            // Sparkle follows density, but only within a factor of 0.7 to 1.3.
            _sparkle = _sparkle * Mathf.Clamp(_density, 0.7f, 1.3f);
            _shimmer = Mathf.Clamp01(_shimmer + 0.1f * S());
            _veinSpd = _veinSpd * (0.85f + 0.3f * R());
            // Alive and Kill compare a shape's OnTick with these stored delegates to tell whether
            // that shape still runs this circuit's callbacks.
            _stepFn = Step;
            _subFn = SubStep;
        }

        /// <summary>
        /// Index into MoveCatalog.Families, or BIPEDAL when not found; compared with the constants
        /// below.
        /// </summary>
        public readonly int Family;
        public readonly Color ColField, ColDeep, ColSpark, ColHot;
        public readonly float LifeS;
        public const int BIPEDAL = 0, QUADRUPEDAL = 1, AERIAL = 2, SERPENTINE = 3, ARACHNOID = 4, GEOMETRIC = 5, MONOLITHIC = 6, AMORPHOUS = 7;
        /// <summary>
        /// BURST and CRACKLE are reused as plain factors in many places, for ring sizes, floor
        /// bounce, tilt, a sprite threshold and the start of decay. Changing either one shifts all
        /// of those.
        /// </summary>
        public const float BURST = 0.25f;
        public const float CRACKLE = 0.45f;

        /// <summary>
        /// Tuning fixed at construction; Knobs and the spawn rates read them every tick.
        /// </summary>
        readonly float _density;
        readonly float _arcK;
        readonly float _speed;
        readonly float _twist;
        readonly float _arcWhite;
        readonly float _opacity;
        readonly float _phase;
        readonly float _swell;
        readonly float _shiver;
        readonly float _cover;
        readonly float _sparkle;
        readonly float _shimmer;
        readonly float _veinSpd;
        readonly float _f1;
        readonly float _f2;
        readonly int _turns;
        readonly float _kRa;
        readonly float _kHl;
        readonly float _kC;
        /// <summary>
        /// Set in Begin. _field is the main globe, and _a and _b are the family sub-shapes, null
        /// for most families.
        /// </summary>
        Fx2 _x;
        FighterView _f;
        Fx2Shape _field;
        Fx2Shape _a;
        Fx2Shape _b;
        readonly Action<Fx2Shape, float> _stepFn;
        readonly Action<Fx2Shape, float> _subFn;
        /// <summary>
        /// xorshift state, reseeded per Begin with the static serial.
        /// </summary>
        uint _s;
        /// <summary>
        /// Globe age seen on the previous tick, used to derive dt.
        /// </summary>
        float _last;
        /// <summary>
        /// Countdowns in seconds for the flicker refresh, the GEOMETRIC position glitch and the
        /// ARACHNOID web.
        /// </summary>
        float _flT;
        float _glitchT;
        float _webT;
        /// <summary>
        /// Fractional spawn accumulators, one per stream and each fed through Due.
        /// </summary>
        float _accArc;
        float _accBody;
        float _accBolt;
        float _accSpark;
        float _accPx;
        float _accGl;
        float _accCode;
        float _accX;
        /// <summary>
        /// _sz, _ct and _lf snapshot FxScale at Begin and are re-pushed around every spawn batch.
        /// _e is the current energy in [0,1], and _fl is the current flicker factor.
        /// </summary>
        float _sz = 1f, _ct = 1f, _lf = 1f, _e = 1f, _fl = 1f;
        bool _hazeOn;
        bool _flared1;
        bool _flared2;
        bool _done;
        bool _failed;
        /// <summary>
        /// -1 marks no light or haze handle; _flareT below 0 means no flare boost is pending.
        /// </summary>
        int _light = -1;
        int _haze = -1;
        float _flareT = -1f;
        /// <summary>
        /// Frame fills these each tick: centre, fighter axes, foot position, horizontal radius _ra,
        /// half-height _hl, stand height _H and half-width _hw.
        /// </summary>
        Vector3 _c;
        Vector3 _up;
        Vector3 _rt;
        Vector3 _fw;
        Vector3 _feet;
        float _ra;
        float _hl;
        float _H;
        float _hw;
        P2Spec _pSpark;
        P2Spec _pPx;
        P2Spec _pGl;
        P2Spec _pCode;
        P2Spec _pX;

        /// <summary>
        /// xorshift32 with shifts 13, 17 and 5. The top 24 bits of the state are scaled by 1/2^24,
        /// so the result lies in [0,1).
        /// </summary>
        float R() { _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5; return (_s >> 8) * (1f / 16777216f); }
        /// <summary>
        /// Uniform in [-1,1).
        /// </summary>
        float S() { return R() * 2f - 1f; }

        /// <summary>
        /// Shared across all instances and bumped in each Begin, so two circuits with the same
        /// trait seed still draw different streams.
        /// </summary>
        static uint _serial;

        /// <summary>
        /// Picks one seed source in priority order: each character of cacheKey, otherwise four hues
        /// and tempo in thousandths, otherwise only the side. The same trait tree therefore always
        /// starts from the same hash.
        /// </summary>
        static uint SeedOf(TraitTree t, int side)
        {
            // Each step xors in a value and multiplies by a fixed odd prime, starting from a fixed
            // offset.
            uint h = 2166136261u;
            if (t != null && t.cacheKey != null)
                for (int i = 0; i < t.cacheKey.Length; i++) { h = h ^ t.cacheKey[i]; h = h * 16777619u; }
            else if (t != null)
            {
                h = Mix(h, t.hue);
                h = Mix(h, t.markHue);
                h = Mix(h, t.irisHue);
                h = Mix(h, t.hornHue);
                h = Mix(h, (int)(t.tempo * 1000d));
            }
            else h = Mix(h, 31 + side);
            return h;
        }

        /// <summary>
        /// Like the loop above, but also folds the high bits down with h &gt;&gt; 15 after the
        /// multiply.
        /// </summary>
        static uint Mix(uint h, int v) { h = h ^ (uint)v; h = h * 16777619u; h = h ^ (h >> 15); return h; }

        /// <summary>
        /// k sets burst strength. Order matters: _x and _f must be stored before Frame, which reads
        /// both, and Frame must run before any shape is placed at _c.
        /// </summary>
        internal void Begin(Fx2 x, FighterView f, float k)
        {
            _x = x; _f = f;
            _sz = FxScale.Size; _ct = FxScale.Count; _lf = FxScale.Life;
            _serial++;
            // Mixes the per-call serial into the constructor's state; a zero result is replaced,
            // as in the constructor.
            _s = _s ^ (_serial * 2654435769u);
            if (_s == 0) _s = 0x2545F491U;
            // Example: k 1.44 gives kl 1.2, so the outer ring and light grow by 20% while particle
            // counts grow by 44%.
            float kc = Mathf.Clamp(k, 0.5f, 1.6f);
            float kl = Mathf.Sqrt(kc);
            Frame();
            // Sizes handed to shapes are divided by w; StepField recomputes w from the shape's own
            // SizeK. Max keeps w from reaching zero.
            float w = FxScale.W * Mathf.Max(0.05f, FxScale.Size);
            BuildSpecs();
            _field = x.M.Globe(_c, _ra / w, ColField, ColDeep, LifeS, GlobeStyle.Circuit);
            if (_field != null && _field.Alive)
            {
                _field.Col3 = ColHot;
                _field.Up = _up;
                _field.H0 = 0.4f * _hl / w;
                _field.H1 = _hl / w;
                Knobs(_field, 1f);
                _field.Energy = 1f;
                _field.Flick = 1f;
                // From here the globe's ticks drive the whole effect through Step.
                _field.OnTick = _stepFn;
                _last = 0f;
            }
            x.M.Ring(_c, Vector3.zero, ColField, Color.white, BURST * _ra / w, 1.75f * _ra / w * kl, 0.32f, 0.1f).Fade = 0.7f;
            // A second ring lies on the floor under the centre, lifted 0.04 so it sits just above
            // the floor.
            Vector3 lo = new Vector3(_c.x, x.FloorY + 0.04f, _c.z);
            x.M.Ring(lo, Vector3.up, ColField, ColSpark, 0.3f * _ra / w, 1.5f * _ra / w * kl, CRACKLE, 0.07f).Fade = 0.6f;
            Fx2Kit.Glint(x, _c + _up * (0.12f * _hl), ColSpark, 0.55f);
            x.D.Bulge(_c, 1.1f * _ra / w, 0.022f, 0.26f);
            x.D.Ring(_c, BURST * _ra / w, 1.7f * _ra / w, 0.016f, 0.34f, false);
            _light = x.L.Add(_c, Fx2Kit.Mix(ColField, Color.white, 0.3f), 0.75f * kl, 2.3f, LifeS, 0.7f, null);
            // Spawn counts go through Cnt, which reads FxScale.Count, so the snapshot is pushed
            // here. finally keeps the push and pop paired even if a spawner throws.
            FxScale.Push(_sz, _ct, _lf);
            try
            {
                // Example: density 1, kc 1, _x.Density 1 and Count 1 give 34 sparks, 16 pixels and
                // about 14 glints.
                int n1 = Cnt(34f * _density * kc);
                int n2 = Cnt(16f * _density * kc);
                int n3 = Cnt(14f * _sparkle);
                for (int i = 0; i < n1; i++) SparkOut(0.55f, 1.25f);
                for (int i = 0; i < n2; i++) PixelOut();
                for (int i = 0; i < n3; i++) Sparkle();
                int na = Fx2Kit.ShapeCount(x, 5f);
                for (int i = 0; i < na; i++) BodyArc();
                // Extra shapes by family: AMORPHOUS gets two globules half a turn apart plus
                // wisps, SERPENTINE two coils, MONOLITHIC flying chunks, AERIAL and GEOMETRIC
                // extra particles. Other families get none.
                switch (Family)
                {
                    case AMORPHOUS:
                        _a = Globule(w, 0f);
                        _b = Globule(w, Mathf.PI);
                        { int n4 = Cnt(6f); for (int i = 0; i < n4; i++) Extra(); }
                        break;
                    case SERPENTINE:
                        _a = Coil(w);
                        _b = Coil(w);
                        break;
                    case MONOLITHIC:
                    {
                        int nm = Fx2Kit.ShapeCount(x, 4f);
                        for (int i = 0; i < nm; i++) ChunkOut();
                        break;
                    }
                    case AERIAL:
                    case GEOMETRIC:
                    {
                        int nz = Cnt(8f);
                        for (int i = 0; i < nz; i++) Extra();
                        break;
                    }
                }
            }
            finally { FxScale.Pop(); }
        }

        /// <summary>
        /// Reads the fighter's Motion transform each call, so the effect follows movement and tilt.
        /// </summary>
        void Frame()
        {
            Transform bt = _f.Motion;
            _H = _f.StandHeight;
            _hw = _f.HalfWidth;
            _up = bt.up;
            _rt = bt.right;
            _fw = bt.forward;
            _hl = _kHl * _H;
            // Example: H 2, hw 0.4, QUADRUPEDAL gives hl 1.2 and candidates 0.432, 0.6 and 0.6, so
            // _ra is 0.6.
            _ra = Mathf.Max(_kRa * _hw, 0.5f * _hl, 0.3f * _H);
            if (Family == AMORPHOUS) _ra = Mathf.Max(_ra, 0.8f * _hl);
            _feet = bt.position;
            // With _kC 0.48 and H 2, the centre sits 0.96 up the fighter's axis from its feet.
            _c = _feet + _up * (_kC * _H);
            // Keeps the field from sinking into the floor: the centre stays at least 0.32·_ra
            // above FloorY.
            float floor = (_x != null ? _x.FloorY : 0f) + 0.32f * _ra;
            if (_c.y < floor) _c.y = floor;
        }

        void Knobs(Fx2Shape s, float swellK)
        {
            s.Knob0 = new Vector4(_swell * swellK, _speed, _shiver, _twist);
            s.Knob1 = new Vector4(_cover, _sparkle, _shimmer, _turns);
            s.Knob2 = new Vector4(ColSpark.r, ColSpark.g, ColSpark.b, _opacity);
            // z is the height-to-radius ratio clamped to [0.5,2.2]; for example 1.2/0.6 gives 2.
            s.Knob3 = new Vector4(Family, _phase, Mathf.Clamp(_hl / Mathf.Max(0.05f, _ra), 0.5f, 2.2f), _veinSpd);
        }

        void BuildSpecs()
        {
            _pSpark = P2Spec.Make(Spr2.Spark, FxBlend.Add, Color.white, Fx2Kit.Al(ColSpark, 0.75f), 0.085f, 0.03f, 0.6f, 3.4f);
            _pSpark.Stretch = 0.045f; _pSpark.Hot = 0.9f; _pSpark.Drag = 1.7f;
            // Sparks drift on AERIAL fighters (gravity 1.5) and fall with gravity 7 otherwise.
            _pSpark.Gravity = Family == AERIAL ? 1.5f : 7f;
            _pSpark.Floor = FloorHit.Bounce; _pSpark.Bounce = 0.4f; _pSpark.SpeedJit = 0.5f; _pSpark.LifeJit = 0.35f;
            _pPx = P2Spec.Make(Spr2.PxSquare, FxBlend.Add, ColField, Fx2Kit.Al(ColField, 0f), 0.09f, 0.05f, 0.55f, 1.5f);
            _pPx.Drag = 3f; _pPx.Gravity = -0.2f; _pPx.Flicker = 0.55f; _pPx.Hot = 0.35f; _pPx.LifeJit = 0.4f;
            _pGl = P2Spec.Make(Spr2.Glint, FxBlend.Add, Color.white, Fx2Kit.Al(Fx2Kit.Mix(ColSpark, ColField, 0.4f), 0f), 0.1f, 0.04f, 0.36f, BURST);
            _pGl.Flicker = 0.9f; _pGl.Hot = 1f; _pGl.Drag = 2.5f; _pGl.Gravity = 0f; _pGl.LifeJit = CRACKLE; _pGl.FadeIn = 0.15f;
            _pCode = P2Spec.Make(Spr2.Code1, FxBlend.Add, Fx2Kit.Al(ColField, 0.9f), Fx2Kit.Al(ColSpark, 0f), 0.15f, 0.12f, 0.9f, 0f);
            _pCode.Gravity = -0.9f; _pCode.Drag = 1.5f; _pCode.Flicker = 0.3f; _pCode.FadeIn = 0.1f; _pCode.Hot = 0.2f;
            switch (Family)
            {
                case AMORPHOUS:
                    _pX = P2Spec.Make(Spr2.EnergyWisp, FxBlend.Glow, Fx2Kit.Al(ColField, 0.55f), Fx2Kit.Al(ColDeep, 0f), 0.3f, 0.5f, 0.8f, 0.4f);
                    _pX.Swirl = 1.4f; _pX.Drag = 1.2f; _pX.Gravity = -0.3f; _pX.FadeIn = 0.3f; _pX.Hot = 0.15f;
                    break;
                case AERIAL:
                    _pX = P2Spec.Make(Spr2.EnergyWisp, FxBlend.Add, Fx2Kit.Al(ColField, 0.8f), Fx2Kit.Al(ColSpark, 0f), 0.16f, 0.3f, 0.75f, 0.6f);
                    _pX.Gravity = -3f; _pX.Drag = 1f; _pX.Swirl = 0.8f; _pX.Hot = 0.3f; _pX.FadeIn = 0.1f;
                    break;
                case GEOMETRIC:
                    _pX = P2Spec.Make(Spr2.HexFill, FxBlend.Add, ColField, Fx2Kit.Al(ColSpark, 0f), 0.13f, 0.06f, 0.5f, 2.4f);
                    _pX.Spin = 300f; _pX.Drag = 2.5f; _pX.Flicker = 0.5f; _pX.Hot = 0.5f; _pX.LifeJit = 0.3f;
                    break;
                case MONOLITHIC:
                    _pX = P2Spec.Make(Spr2.RockA, FxBlend.Add, Fx2Kit.Mix(ColField, Color.white, 0.3f), Fx2Kit.Al(ColField, 0f), 0.12f, 0.09f, 0.9f, 1.6f);
                    _pX.Gravity = 9f; _pX.Spin = 300f; _pX.Floor = FloorHit.Settle; _pX.Hot = 0.4f; _pX.Up = 1f; _pX.LifeJit = 0.3f;
                    break;
                default:
                    // Families without a dedicated extra spec reuse the pixel spec.
                    _pX = _pPx;
                    break;
            }
        }

        /// <summary>
        /// Any exception ends the effect: it is logged once for both callbacks, the globe is
        /// killed, and _done makes the sub-shapes end on their next tick.
        /// </summary>
        void Step(Fx2Shape s, float k)
        {
            try { StepField(s); }
            catch (Exception e)
            {
                if (!_failed) { _failed = true; Debug.LogError("[FX2] short circuit: " + e.Message); }
                _done = true;
                s.Kill();
            }
        }

        /// <summary>
        /// Per tick: follow the fighter, breathe the size, compute energy and flicker, update
        /// light, glitch and haze, then spawn on rate accumulators.
        /// </summary>
        void StepField(Fx2Shape s)
        {
            float dt = s.Age - _last;
            _last = s.Age;
            // Written as a negated comparison, so a NaN dt also becomes 0 along with zero or
            // negative steps.
            if (!(dt > 0f)) dt = 0f;
            // If the fighter or host is gone, the globe ends over 0.2 s, once.
            if (_f == null || _f.Fig == null || _f.Motion == null || _x == null)
            {
                if (!_done) { _done = true; s.End(0.2f); }
                return;
            }
            Frame();
            float w = FxScale.W * s.SizeK;
            s.Pos = _c;
            s.Up = _up;
            // Size breathes by 2%, or by 5% for AMORPHOUS.
            float br = 1f + (Family == AMORPHOUS ? 0.05f : 0.02f) * Mathf.Sin(s.Age * 3.1f * _speed + _phase);
            s.R1 = _ra * br / w;
            s.R0 = 0.4f * s.R1;
            s.H1 = _hl * br / w;
            s.H0 = 0.4f * s.H1;
            float at = s.Age;
            float L = s.Life;
            // Energy stays at 1 until CRACKLE of the life has passed. Then tau runs 0 to 1 over
            // the rest, and u decays as (1-tau)^1.35 plus two short bumps. Example: life 2 s
            // starts decay at 0.9 s; at 1.45 s tau is 0.5 and the base is about 0.39.
            float f1 = CRACKLE * L;
            float u = 1f;
            float tau = 0f;
            if (at > f1)
            {
                tau = Mathf.Clamp01((at - f1) / Mathf.Max(0.05f, L - f1));
                u = Mathf.Pow(1f - tau, 1.35f) + Flare(tau, _f1) + Flare(tau, _f2);
                // Each flare burst fires once, on the first tick that reaches its point.
                if (!_flared1 && tau >= _f1) { _flared1 = true; Reflare(); }
                if (!_flared2 && tau >= _f2) { _flared2 = true; Reflare(); }
            }
            // Clamping caps any flare bump that would push energy above 1.
            _e = Mathf.Clamp01(u);
            s.Energy = _e;
            _flT -= dt;
            // Every 30 to 80 ms a new flicker value is drawn. The chance of a dim 0.2 to 0.55
            // value rises from 0.1 at full energy to 0.35 at zero; otherwise it is 0.8 to 1.15.
            if (_flT <= 0f)
            {
                _flT = 0.03f + 0.05f * R();
                float p = 0.1f + 0.25f * (1f - _e);
                _fl = R() < p ? 0.2f + 0.35f * R() : 0.8f + 0.35f * R();
            }
            s.Flick = _fl;
            // After Reflare's 0.09 s boost, the light fades back to 0.75 over BURST seconds.
            if (_flareT >= 0f)
            {
                _flareT -= dt;
                if (_flareT < 0f && _light > 0) _x.L.Fade(_light, 0.75f, BURST);
            }
            // While a glitch runs, the globe is offset sideways by 0.06·_ra. A new 35 to 65 ms
            // glitch starts at about 4.5 per second times energy.
            if (Family == GEOMETRIC)
            {
                if (_glitchT > 0f) { _glitchT -= dt; s.Pos = s.Pos + _rt * (0.06f * _ra); }
                else if (R() < 4.5f * dt * _e) _glitchT = 0.035f + 0.03f * R();
            }
            if (_light > 0) _x.L.Move(_light, _c);
            // Haze starts once at 0.3 s. Its duration is the remaining life divided by the life
            // scale, less 0.2 and never under 0.1; life 2 at 0.3 s with scale 1 gives 1.5 s.
            if (!_hazeOn && at >= 0.3f)
            {
                _hazeOn = true;
                FxScale.Push(_sz, _ct, _lf);
                try { _haze = _x.D.Haze(_c - _up * (0.3f * _hl), 2f * _ra / w, 0.007f, Mathf.Max(0.1f, (L - at) / Mathf.Max(0.05f, _lf) - 0.2f), 0.5f); }
                finally { FxScale.Pop(); }
            }
            if (_haze >= 0) _x.D.Move(_haze, _c - _up * (0.3f * _hl));
            // No spawning while the globe is ending or when no time passed.
            if (s.EndDur > 0f || dt <= 0f) return;
            float den = _x.Density * _ct;
            // Spawning stops once energy falls to about 0.14 or below, where _e² no longer exceeds
            // 0.02.
            float g = _e * _e > 0.02f ? _e : 0f;
            if (g <= 0f) return;
            FxScale.Push(_sz, _ct, _lf);
            try
            {
                // At Tier 2 or higher, arc and bolt rates are halved.
                float lod = _x.Tier >= 2 ? 0.5f : 1f;
                float ar = (Family == ARACHNOID ? 18f : 14f) * _arcK * lod;
                float bolt = Family == QUADRUPEDAL ? 1.7f : Family == MONOLITHIC ? 0.5f : 0.8f;
                int n;
                // Rates are per second. Example: 14 arcs/s at 60 fps adds about 0.23 per tick,
                // giving one arc every fifth tick or so.
                n = Due(ref _accArc, ar * g * dt, 2);
                for (int i = 0; i < n; i++) SurfArc();
                n = Due(ref _accBody, 4.5f * _arcK * lod * g * dt, 2);
                for (int i = 0; i < n; i++) BodyArc();
                n = Due(ref _accBolt, bolt * lod * g * dt, 1);
                for (int i = 0; i < n; i++) GroundBolt();
                n = Due(ref _accSpark, 26f * _density * den * g * dt, 3);
                for (int i = 0; i < n; i++) SparkOut(0.8f, 1f);
                n = Due(ref _accPx, 14f * _density * den * g * dt, 2);
                for (int i = 0; i < n; i++) PixelOut();
                // Glints follow energy more loosely, at 0.4 to 1 times their rate; code glyphs
                // ignore energy.
                n = Due(ref _accGl, 30f * _sparkle * den * (0.4f + 0.6f * _e) * dt, 3);
                for (int i = 0; i < n; i++) Sparkle();
                n = Due(ref _accCode, 2.2f * den * dt, 1);
                for (int i = 0; i < n; i++) CodeOut();
                // Extra-particle rate per family; 0 skips families with no Extra case.
                float rate = Family == AERIAL ? 14f : Family == GEOMETRIC ? 9f : Family == AMORPHOUS ? 7f : Family == MONOLITHIC ? 3f : 0f;
                if (rate > 0f)
                {
                    n = Due(ref _accX, rate * den * g * dt, 2);
                    for (int i = 0; i < n; i++) Extra();
                }
                // ARACHNOID draws a web every 0.22 to 0.36 s after the first BURST seconds.
                if (Family == ARACHNOID && at >= BURST)
                {
                    _webT -= dt;
                    if (_webT <= 0f) { _webT = 0.22f + 0.14f * R(); Web(); }
                }
            }
            finally { FxScale.Pop(); }
        }

        /// <summary>
        /// A Gaussian bump of width 0.05 centred on at, shrinking as u nears 1. Its peak at u = 0.3
        /// is 0.55·0.7 = 0.385.
        /// </summary>
        static float Flare(float u, float at)
        {
            float d = (u - at) / 0.05f;
            return 0.55f * (1f - u) * Mathf.Exp(-d * d);
        }

        /// <summary>
        /// Called from StepField outside its spawn block, so it pushes the scale snapshot itself.
        /// </summary>
        void Reflare()
        {
            // Briefly raises the light to 1.15 over 30 ms and arms the 0.09 s countdown that
            // returns it to 0.75.
            if (_light > 0) { _x.L.Fade(_light, 1.15f, 0.03f); _flareT = 0.09f; }
            FxScale.Push(_sz, _ct, _lf);
            try
            {
                int n = Fx2Kit.ShapeCount(_x, 3f);
                for (int i = 0; i < n; i++) SurfArc();
                n = Cnt(10f * _density);
                for (int i = 0; i < n; i++) SparkOut(0.7f, 1.1f);
            }
            finally { FxScale.Pop(); }
        }

        /// <summary>
        /// Adds the rate share to acc and returns its whole part, at most cap, keeping the fraction
        /// for later ticks.
        /// </summary>
        static int Due(ref float acc, float add, int cap)
        {
            acc = acc + add;
            int whole = (int)acc;
            if (whole <= 0) return 0;
            // The full whole part is removed even when capped. After a long hitch, acc 3.5 with
            // cap 2 spawns 2, leaves 0.5 and drops the third.
            acc = acc - whole;
            return whole > cap ? cap : whole;
        }

        /// <summary>
        /// Scales a base count by host density and FxScale.Count, never returning less than 1.
        /// </summary>
        int Cnt(float n) { return Mathf.Max(1, Mathf.RoundToInt(n * (_x != null ? _x.Density : 1f) * FxScale.Count)); }

        /// <summary>
        /// Uniform y and uniform angle give directions spread evenly over the sphere band between
        /// heights ylo and yhi.
        /// </summary>
        Vector3 Dir(float ylo, float yhi)
        {
            float uy = ylo + (yhi - ylo) * R();
            float a = R() * 6.2831855f;
            float bb = Mathf.Sqrt(Mathf.Max(0f, 1f - uy * uy));
            return new Vector3(bb * Mathf.Cos(a), uy, bb * Mathf.Sin(a));
        }

        /// <summary>
        /// Maps a unit direction onto the field's ellipsoid, radius _ra sideways and _hl up, scaled
        /// by k.
        /// </summary>
        Vector3 On(Vector3 d, float k)
        {
            Vector3 p = _c + (_rt * (d.x * _ra) + _up * (d.y * _hl) + _fw * (d.z * _ra)) * k;
            float floor = _x.FloorY + 0.05f;
            // Points below the floor are folded back above it by a quarter of their depth: floor
            // 0.05 and y -0.15 give 0.1.
            if (p.y < floor) p.y = floor + (floor - p.y) * BURST;
            return p;
        }

        /// <summary>
        /// Turns a local direction into a world unit vector, falling back to straight up when it is
        /// near zero.
        /// </summary>
        Vector3 Out(Vector3 d)
        {
            Vector3 o = _rt * d.x + _up * d.y + _fw * d.z;
            return o.sqrMagnitude > 1e-6f ? o.normalized : Vector3.up;
        }

        /// <summary>
        /// A point on the body axis at fraction u of the stand height, within 0.35·_hw of it.
        /// Radius is linear in R(), so points gather toward the axis.
        /// </summary>
        Vector3 BodyIn(float u)
        {
            float a = R() * 6.2831855f;
            float rr = 0.35f * _hw * R();
            return _feet + _up * (u * _H) + (_rt * Mathf.Cos(a) + _fw * Mathf.Sin(a)) * rr;
        }

        /// <summary>
        /// BIPEDAL arcs keep to the upper shell, QUADRUPEDAL to a mid band (y 0.2 to 0.85), and
        /// other families use almost the whole sphere.
        /// </summary>
        Vector3 ArcDir()
        {
            switch (Family)
            {
                case BIPEDAL: return Dir(-0.1f, 0.95f);
                case QUADRUPEDAL: return Dir(0.2f, 0.85f);
                default: return Dir(-0.95f, 0.95f);
            }
        }

        /// <summary>
        /// 70% of arcs use the spark colour whitened by _arcWhite; the rest use the field colour.
        /// </summary>
        Color ArcCol()
        {
            return R() < 0.7f ? Fx2Kit.Mix(ColSpark, Color.white, _arcWhite) : ColField;
        }

        void SurfArc()
        {
            Vector3 d = ArcDir();
            // The second endpoint is a jittered neighbour of the first; if jitter cancels it out,
            // the arc crosses to the opposite point.
            Vector3 e = d + new Vector3(S(), S() * 0.6f, S()) * 0.55f;
            e = e.sqrMagnitude > 1e-6f ? e.normalized : -d;
            Fx2Shape a = _x.M.Arc(On(d, 1f), On(e, 1f), ArcCol(), 0.035f + 0.02f * R(), 0.06f + 0.06f * R());
            if (Family == GEOMETRIC && a.Alive) a.Jag = 0.15f;
        }

        void BodyArc()
        {
            Vector3 d = ArcDir();
            // The inner end's height follows the direction: _kC 0.48 and d.y 0.9 start the arc at
            // 84% of the stand height.
            float k = Mathf.Clamp01(_kC + d.y * 0.4f);
            Fx2Shape a = _x.M.Arc(BodyIn(k), On(d, 0.95f + 0.1f * R()), ArcCol(), 0.04f, 0.07f + 0.06f * R());
            if (Family == GEOMETRIC && a.Alive) a.Jag = 0.15f;
        }

        /// <summary>
        /// Joins a low body point (12 to 37% of height) to a floor point 0.9 to 1.4·_ra from the
        /// centre, then throws three sparks up from the strike.
        /// </summary>
        void GroundBolt()
        {
            Vector3 f = BodyIn(0.12f + 0.25f * R());
            float a = R() * 6.2831855f;
            float rr = _ra * (0.9f + 0.5f * R());
            Vector3 g = new Vector3(_c.x + Mathf.Cos(a) * rr, _x.FloorY + 0.03f, _c.z + Mathf.Sin(a) * rr);
            _x.M.Bolt(f, g, Color.white, ColSpark, 0.045f, 0.14f, 1, 0.42f, 0.04f);
            P2Spec ps = _pSpark; ps.Speed = 2.4f;
            _x.P.Burst(g + Vector3.up * 0.04f, 3, in ps, Vector3.up, 1.3f, 0f);
        }

        void SparkOut(float kIn, float kSp)
        {
            Vector3 d = Dir(-0.7f, 0.95f);
            Vector3 o = Out(d);
            // Velocity is outward, tilted up by 0.35 along the fighter's axis and 0.4 world-up, at
            // 0.6 to 1.4 times the spec speed.
            _x.P.Emit(On(d, kIn + 0.2f * R()), (o + _up * 0.35f) * (_pSpark.Speed * kSp * (0.6f + 0.8f * R())) + Vector3.up * 0.4f, in _pSpark);
        }

        void PixelOut()
        {
            Vector3 d = Dir(-0.6f, 0.95f);
            // The shared spec's sprite is rewritten before every emit, so each pixel picks one of
            // two sprites at random.
            _pPx.Sprite = R() < 0.5f ? Spr2.WarHex : Spr2.PxLead;
            _x.P.Emit(On(d, 0.9f + 0.15f * R()), Out(d) * (_pPx.Speed * (0.5f + R())), in _pPx);
        }

        void Sparkle()
        {
            Vector3 d = Dir(-0.85f, 0.95f);
            float t = R();
            // Draws split 45% glow, 35% star and 20% thin ring.
            _pGl.Sprite = t < CRACKLE ? Spr2.Glow : t < 0.8f ? Spr2.Star4 : Spr2.RingThin;
            _x.P.Emit(On(d, 0.97f + 0.06f * R()), Out(d) * (0.15f + 0.2f * R()), in _pGl);
        }

        void CodeOut()
        {
            Vector3 d = Dir(0f, 0.9f);
            _pCode.Sprite = R() < 0.5f ? Spr2.Code0 : Spr2.Code1;
            _x.P.Emit(On(d, 0.9f), Vector3.up * 0.3f, in _pCode);
        }

        /// <summary>
        /// Families without a case here emit nothing.
        /// </summary>
        void Extra()
        {
            switch (Family)
            {
                case AMORPHOUS:
                {
                    Vector3 d = Dir(-0.6f, 0.9f);
                    _x.P.Emit(On(d, CRACKLE + 0.35f * R()), Out(d) * BURST, in _pX);
                    break;
                }
                case AERIAL:
                {
                    Vector3 d = Dir(0.1f, 1f);
                    _x.P.Emit(On(d, 0.9f), Out(d) * 0.3f + Vector3.up * 0.4f, in _pX);
                    break;
                }
                case GEOMETRIC:
                {
                    Vector3 d = Dir(-0.6f, 0.95f);
                    _pX.Sprite = R() < 0.5f ? Spr2.RingHexStroke : Spr2.HexStroke;
                    _x.P.Emit(On(d, 0.95f), Out(d) * (_pX.Speed * (0.5f + 0.7f * R())), in _pX);
                    break;
                }
                case MONOLITHIC:
                {
                    Vector3 d = Dir(-0.3f, 0.95f);
                    float t = R();
                    _pX.Sprite = t < 0.34f ? Spr2.RockA : t < 0.67f ? Spr2.RockB : Spr2.RockC;
                    _x.P.Emit(On(d, 0.9f), Out(d) * (_pX.Speed * (0.5f + 0.6f * R())), in _pX);
                    break;
                }
            }
        }

        /// <summary>
        /// n spokes run from a hub in the body to the shell, consecutive tips are linked, and a
        /// last arc closes the loop from the final tip to the first.
        /// </summary>
        void Web()
        {
            int n = _x.Tier >= 2 ? 3 : 5;
            Vector3 hub = BodyIn(_kC);
            Vector3 first = Vector3.zero, prev = Vector3.zero;
            float a0 = R() * 6.2831855f;
            float tilt = S() * 0.5f;
            // tilt stays within ±0.5, so st is at least about 0.87; the spoke direction is
            // normalised after its vertical jitter.
            float st = Mathf.Sqrt(1f - tilt * tilt);
            Color c = ArcCol();
            for (int i = 0; i < n; i++)
            {
                // Spokes are spaced evenly, 72° apart for n 5, each jittered by up to 0.3 rad.
                float a = a0 + i * 6.2831855f / n + S() * 0.3f;
                Vector3 d = new Vector3(st * Mathf.Cos(a), tilt + S() * BURST, st * Mathf.Sin(a)).normalized;
                Vector3 tip = On(d, 0.98f);
                _x.M.Arc(hub, tip, c, 0.03f, 0.1f + 0.05f * R());
                if (i > 0) _x.M.Arc(prev, tip, c, 0.025f, 0.08f + 0.05f * R()); else first = tip;
                prev = tip;
            }
            if (n > 2) _x.M.Arc(prev, first, c, 0.025f, 0.08f);
        }

        /// <summary>
        /// Chunks leave at 75% of the shell with 2.2 to 3.6 outward and 1.8 to 2.8 upward speed.
        /// </summary>
        void ChunkOut()
        {
            Vector3 d = Dir(-0.2f, 0.9f);
            Vector3 v = Out(d) * (2.2f + 1.4f * R()) + Vector3.up * (1.8f + R());
            _x.M.Shard(On(d, 0.75f), v, Fx2Kit.Mix(ColField, Color.white, BURST), 0.2f + 0.1f * R(), 1.5f + 0.5f * R());
        }

        /// <summary>
        /// Returns null if the globe could not be made; a half-turn phase separates the two
        /// globules.
        /// </summary>
        Fx2Shape Globule(float w, float phase)
        {
            Fx2Shape s = _x.M.Globe(_c, 0.42f * _ra / w, ColField, ColDeep, LifeS, GlobeStyle.Circuit);
            if (s == null || !s.Alive) return null;
            s.Col3 = ColHot;
            s.Up = _up;
            // Height equals radius, so the globule stays round; Knob3.z is forced to 1 for the
            // same ratio.
            s.H0 = s.R0;
            s.H1 = s.R1;
            Knobs(s, 1.4f);
            s.Knob3.z = 1f;
            s.Angle = phase * Mathf.Rad2Deg;
            s.OnTick = _subFn;
            return s;
        }

        /// <summary>
        /// Starts with zero alpha; StepSub fades it in over the first BURST seconds.
        /// </summary>
        Fx2Shape Coil(float w)
        {
            Fx2Shape s = _x.M.Ring(_c, _up, ColField, ColSpark, _ra / w, _ra / w, LifeS, 0.06f);
            if (s == null || !s.Alive) return null;
            s.GrowTime = 0.01f;
            s.Fade = 0.2f;
            s.Col.a = 0f;
            s.OnTick = _subFn;
            return s;
        }

        /// <summary>
        /// Unlike Step, a failure here kills only this sub-shape and leaves the main field running.
        /// </summary>
        void SubStep(Fx2Shape s, float k)
        {
            try { StepSub(s); }
            catch (Exception e)
            {
                if (!_failed) { _failed = true; Debug.LogError("[FX2] short circuit: " + e.Message); }
                s.Kill();
            }
        }

        void StepSub(Fx2Shape s)
        {
            // Sub-shapes end over 0.15 s once the field is done, killed or no longer driven by
            // Step.
            if (_done || !Alive || _x == null)
            {
                if (s.EndDur <= 0f) s.End(0.15f);
                return;
            }
            float w = FxScale.W * s.SizeK;
            float t = s.Age;
            // _a moves at phase 0 and every other shape at π, so the pair stays opposite.
            float ph = s == _a ? 0f : Mathf.PI;
            if (Family == AMORPHOUS)
            {
                float a = t * 1.7f * _speed + ph + _phase;
                // Orbit radius swings between 0.15 and 0.75 of _ra, with a vertical bob up to
                // 0.45·_hl.
                float rr = _ra * (CRACKLE + 0.3f * Mathf.Sin(t * 2.3f * _speed + ph));
                Vector3 orb = _rt * (Mathf.Cos(a) * rr) + _fw * (Mathf.Sin(a) * rr) + _up * (_hl * CRACKLE * Mathf.Sin(a * 0.7f + ph));
                s.Pos = _c + orb;
                s.Up = _up;
                float br = _ra * (0.36f + 0.06f * Mathf.Sin(t * 3.7f + ph)) / w;
                s.R1 = br;
                s.R0 = 0.4f * br;
                s.H1 = br;
                s.H0 = 0.4f * br;
                s.Energy = _e;
                s.Flick = _fl;
                // Keeps the globule's lower half above the floor, using its world radius br·w.
                float fy = _x.FloorY + br * w * 0.5f;
                if (s.Pos.y < fy) s.Pos = new Vector3(s.Pos.x, fy, s.Pos.z);
            }
            else
            {
                // Coils slide along the axis within ±0.72·_hl. Their radius follows the ellipsoid
                // cross-section, floored at 0.2; u 0.6 gives 0.8.
                float u = Mathf.Sin(t * 1.6f * _speed + ph + _phase) * 0.72f;
                float rh = Mathf.Sqrt(Mathf.Max(0.04f, 1f - u * u));
                s.Pos = _c + _up * (u * _hl);
                Vector3 tilt = _rt * (BURST * Mathf.Sin(t * 2.1f + ph)) + _fw * (BURST * Mathf.Cos(t * 1.7f + ph));
                s.Up = (_up + tilt).normalized;
                s.R1 = s.R0 = _ra * rh * 1.03f / w;
                // Alpha follows energy and flicker and ramps up linearly over the first BURST
                // seconds.
                s.Col.a = Mathf.Clamp01(_e * 1.1f) * _fl * (s.Age < BURST ? s.Age / BURST : 1f);
            }
        }

        /// <summary>How long this circuit has been alive; -1 once it is no longer alive.</summary>
        public float Age { get { return Alive ? _field.Age : -1f; } }

        /// <summary>
        /// A globe whose OnTick no longer matches this circuit's Step delegate is treated as not
        /// belonging to it.
        /// </summary>
        public bool Alive { get { return _field != null && _field.Alive && _field.OnTick == _stepFn; } }

        /// <summary>
        /// A graceful stop. The globe starts ending only if it is not already ending, _done makes
        /// the sub-shapes end on their next tick, and the light fades over at least 0.05 s.
        /// </summary>
        public void End(float seconds = 0.3f)
        {
            if (Alive && _field.EndDur <= 0f) _field.End(seconds);
            _done = true;
            if (_light > 0 && _x != null) { _x.L.Fade(_light, 0f, Mathf.Max(0.05f, seconds)); _light = -1; }
            if (_haze >= 0 && _x != null) { _x.D.Kill(_haze); _haze = -1; }
        }

        /// <summary>
        /// Immediate stop. Sub-shapes are killed only while they still run this circuit's SubStep,
        /// and the light goes to zero at once.
        /// </summary>
        public void Kill()
        {
            if (Alive) _field.Kill();
            if (_a != null && _a.Alive && _a.OnTick == _subFn) _a.Kill();
            if (_b != null && _b.Alive && _b.OnTick == _subFn) _b.Kill();
            _done = true;
            if (_light > 0 && _x != null) { _x.L.Fade(_light, 0f, 0f); _light = -1; }
            if (_haze >= 0 && _x != null) { _x.D.Kill(_haze); _haze = -1; }
        }
    }
}
