using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Body.Kit;
using Buddies.Cards;
using Buddies.Core.Traits;
using Buddies.Data;
using Buddies.Evolution.Organism;
using Buddies.Evolution.Traits;
using Buddies.Habitat.Kit;
using UnityEngine;
using Entity = Buddies.Evolution.Pixels.Entity;
using Resident = Buddies.Habitat.Live.ValeRunner.Resident;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// One resident's body in the 3-D vale. The vale says where the life is (Pos, from its world's
    /// unit position); the body is drawn there (DrawnPos), walking after it, held in the hand,
    /// falling back to the ground. Its face and acts come from the actor (ValeActor) and the
    /// expression (ResidentExpr), its home and craft work from the hearth and craft cues, its
    /// summons from the form light (FormSummon, species only), and its voice from the voice bus.
    ///
    /// The body hangs as body (place and facing) → Anchor (scale K, the hide's shrink and sink) →
    /// ActRoot (the actor's hop, sit and roll) → the figure, which faces its local -Z.
    /// </summary>
    public sealed class ResidentView : IDisposable
    {
        /// <summary>World units per figure unit: a figure HT (2.2) tall stands about 1.87 high.</summary>
        public const float K = 0.85f;
        const float HT = 2.2f;
        const float HEAD_Y = 1.872f;       // the head over the feet, full size
        const float FOLLOW = 7f;           // how fast the drawn body closes on the vale's place
        const float FALL_G = 22f;          // a body let go falls this fast (units/s²)

        /// <summary>The clips' speed: the vale's viewing speed (faster viewing animates up).</summary>
        public static float PlaySpeed = 1f;
        /// <summary>The wilds' weather kind the bodies read (-1: no weather).</summary>
        public static int WildsWeather = -1;

        public readonly Resident R;
        public readonly int Index;
        public readonly ResidentExpr Expr;

        public BuddyFigure Fig { get; private set; }
        public Transform Anchor { get; private set; }
        public Transform ActRoot { get; private set; }
        public ValeActor Actor { get; private set; }
        public FormSummon SummonView { get; private set; }
        public VoiceActor Voice { get; private set; }
        public Rig LastRig { get; private set; }

        /// <summary>Where the vale has this life (the ground under its unit position).</summary>
        public Vector3 Pos { get; private set; }
        /// <summary>Where the body is drawn: its feet.</summary>
        public Vector3 DrawnPos { get; private set; }
        public bool Held { get; private set; }
        public bool Fright { get; private set; }
        /// <summary>True while the body walks after its place (this frame).</summary>
        public bool Walking { get; private set; }
        /// <summary>How long the figure took to build, in ms.</summary>
        public float BuildMs { get; private set; }
        /// <summary>True for the one update in which a let-go body touched the ground.</summary>
        public bool JustLanded { get; private set; }
        public bool InBout { get; private set; }
        public BoutView Bout;
        public bool WildsAny { get; private set; }
        public WildsActView WildsNow { get; private set; }

        public bool Night;
        /// <summary>0 shown .. 1 gone: the body shrinks away (an echo fading, a hide).</summary>
        public float Vanish;
        /// <summary>Effects' hold on the body: a shift, a lean (degrees), a heading (radians) by weight.</summary>
        public Vector3 FxShift;
        public float FxLean, FxYaw, FxYawK;
        /// <summary>A ghost stands at GhostAt instead of its life's place.</summary>
        public bool Ghost;
        public Vector3 GhostAt;
        /// <summary>Set while a move player drives this body.</summary>
        public bool Puppet;
        public bool ContestTussle, ContestLeads;
        public long ContestBoutRound = -1;
        public float ContestDist;
        public long ShowMovesRound = -1;

        public string LessonLine;
        public float LessonT0;
        public Texture2D GlyphTex;
        public bool GlyphBad;
        public float GlyphT0;

        readonly PartsKit _kit;
        readonly BuddyTuneFile _tune;
        readonly Transform _body;
        readonly ExprFrame _exprFrame = new ExprFrame();
        readonly Dictionary<string, double> _verbCh = new Dictionary<string, double>();
        HearthCues _hearth;
        CraftCues _craft;
        BuddyMotes _motes;
        ValeKits _kits;
        Transform _prop;
        MeshFilter _propMesh;
        int _propKind = -1;
        ArmMemo _arms;
        ValeWorld _W;
        ValeMath.Terrain _T;
        bool _placed, _falling;
        float _fallV;
        Vector3 _hand;
        float _yaw, _walkP, _reachK;
        Vector3? _reachAt;
        Vector3 _glanceAt;
        float _glanceUntil = -1f, _now;
        double _nextBlink = double.NaN;
        Sim _sim;
        Entity _war;
        int _status;
        float _bodyT;
        BuddyDetail _detail;

        public ResidentView(Resident r, int index, PartsKit kit, BuddyTuneFile tune, Transform world)
        {
            R = r;
            Index = index;
            _kit = kit;
            _tune = tune;
            Expr = new ResidentExpr(index);
            _body = new GameObject("resident-" + index).transform;
            _body.SetParent(world, false);
            Anchor = new GameObject("anchor").transform;
            Anchor.SetParent(_body, false);
            Anchor.localScale = Vector3.one * K;
            ActRoot = new GameObject("act").transform;
            ActRoot.SetParent(Anchor, false);
            string seed = r != null ? r.Seed : null;
            TraitTree tt = r != null ? r.T : null;
            // A body that cannot be built (no parts kit) still stands in the vale as a place; the
            // callers read Fig null as no figure.
            try
            {
                if (kit != null && tt != null)
                {
                    float t0 = Time.realtimeSinceStartup;
                    var fig = new BuddyFigure(kit, tune != null ? tune.form : new BuddyTune());
                    fig.Build(tt, ActRoot);
                    Fig = fig;
                    BuildMs = (Time.realtimeSinceStartup - t0) * 1000f;
                }
            }
            catch (Exception e) { Debug.LogError("[VALE] the body of " + seed + " could not be built: " + e.Message); Fig = null; }
            try
            {
                Actor = new ValeActor(seed, tt != null ? tt.tempo : 1.0, index);
                _hearth = new HearthCues(Actor, seed);
                _craft = new CraftCues(Actor, seed);
            }
            catch (Exception e) { Debug.LogError("[VALE] the actor of " + seed + " could not start: " + e.Message); Actor = null; _hearth = null; _craft = null; }
            Voice = MakeVoice(seed, tt);
            if (Fig != null && IsSpecies)
            {
                try { SummonView = new FormSummon(Fig, kit, AuraForm, seed, tt.hue, tt.irisHue); }
                catch (Exception e) { Debug.LogError("[VALE] the form light of " + seed + ": " + e.Message); SummonView = null; }
            }
            _sim = r != null ? r.Sim : null;
        }

        VoiceActor MakeVoice(string seed, TraitTree tt)
        {
            if (Actor == null || tt == null || !Application.isPlaying) return null;
            try
            {
                if (!VoiceBus.Ensure()) return null;
                string mat = null, reg = null;
                Entity ent = War;
                if (ent != null) { mat = ent.Materiality; reg = ent.Voice != null ? ent.Voice.Register : null; }
                return VoiceBus.MakeActor(VoiceIdentity.Of(seed, tt.stature, tt.girth, tt.tempo, mat, reg, 0.5, VoiceBus.Tune));
            }
            catch (Exception e) { Debug.LogError("[VOICE] " + seed + ": " + e.Message); return null; }
        }

        // ------------------------------------------------------------ what it is

        public bool IsSpecies => R != null && Identity.IsSpecies(R.Sim);

        /// <summary>The life's war read (its moves and make), read once per life.</summary>
        public Entity War
        {
            get
            {
                if (R == null) return null;
                if (_war == null || !ReferenceEquals(_sim, R.Sim))
                {
                    _sim = R.Sim;
                    try { _war = Identity.Prime(R.Row, R.Sim); } catch (Exception) { _war = null; }
                }
                return _war;
            }
        }

        /// <summary>The war read under the evolution vale's name.</summary>
        public Entity EvoWar => War;

        /// <summary>The body plan its summons take (FormGenes.FORM_NAMES): its war read's form
        /// factor, else the one its seed gives.</summary>
        public int AuraForm
        {
            get
            {
                Entity w = War;
                string f = w != null ? w.FormFactor : null;
                if (f != null)
                    for (int i = 0; i < FormGenes.FORM_NAMES.Length; i++)
                        if (string.Equals(FormGenes.FORM_NAMES[i], f, StringComparison.OrdinalIgnoreCase)) return i;
                return R != null && !string.IsNullOrEmpty(R.Seed) ? FormGenes.WarForm(R.Seed) : 0;
            }
        }

        /// <summary>The status look set on it (FormSummon.ST_*), 0 for none.</summary>
        public int StatusCode => SummonView != null ? SummonView.Status : _status;

        public Vector3 Head
        {
            get
            {
                if (Fig != null && Fig.Root != null && _body.gameObject.activeSelf) return Fig.Root.TransformPoint(Fig.HeadPos);
                return DrawnPos + Vector3.up * HEAD_Y * SizeK;
            }
        }

        float SizeK => _detail != null ? _detail.SizeK : 1f;

        public bool HasKits => _kits != null;
        public void UseKits(ValeKits kits) { _kits = kits; }

        // ------------------------------------------------------------ places

        /// <summary>A unit point of the vale on the ground, in Unity space (z is the vale's -z).</summary>
        public static Vector3 UnitToUnity(ValeWorld W, ValeMath.Terrain T, double ux, double uy)
        {
            ValeSpace.UnitToWorld(W, ux, uy, out double x, out double z);
            float y = T != null ? (float)T.Y(x, z) : 0f;
            return new Vector3((float)x, y, (float)-z);
        }

        public static void UnityToUnit(ValeWorld W, Vector3 p, out double u, out double v)
        {
            ValeSpace.WorldToUnit(W, p.x, -p.z, out u, out v);
        }

        float GroundY(Vector3 p) { return _T != null ? (float)_T.Y(p.x, -p.z) : p.y; }

        // ------------------------------------------------------------ the hand

        public void BeginHeld(Vector3 hand) { Held = true; _hand = hand; _falling = false; Fright = false; }
        public void MoveHeld(Vector3 hand) { if (Held) _hand = hand; }
        public void SetFright(bool fright) { Fright = fright; }

        /// <summary>Let go over <paramref name="land"/>: the body falls there from where it hangs.</summary>
        public void EndHeld(Vector3 land)
        {
            if (!Held) return;
            Held = false;
            DrawnPos = new Vector3(land.x, DrawnPos.y, land.z);
            _falling = true; _fallV = 0f;
        }

        /// <summary>The ground under the held body.</summary>
        public Vector3 LandingPoint
        {
            get { Vector3 p = DrawnPos; p.y = GroundY(p); return p; }
        }

        /// <summary>The vale put the life somewhere else: the body is there at once.</summary>
        public void Relocate(Vector3 p)
        {
            Pos = p;
            if (!Held) { DrawnPos = p; _falling = false; }
            _placed = true;
        }

        /// <summary>Reach toward a held thing (null: stop reaching); k is how far, 0..1+.</summary>
        public void ReachFor(Vector3? at, float k) { _reachAt = at; _reachK = at.HasValue ? Mathf.Max(0f, k) : 0f; }

        public void GlanceAt(Vector3 at, float seconds) { _glanceAt = at; _glanceUntil = _now + Mathf.Max(0f, seconds); }

        public void Cue(ValeCue c) { if (Actor != null) Actor.Cue(c); }

        /// <summary>Where its paws are: between the hands, else in front of its chest.</summary>
        public Vector3 PawsPoint()
        {
            if (Fig != null && Fig.Root != null)
                return Fig.Root.TransformPoint((Fig.HandPos[0] + Fig.HandPos[1]) * 0.5f);
            return DrawnPos + Vector3.up * 0.9f * SizeK + Facing * 0.35f;
        }

        Vector3 Facing => Quaternion.Euler(0f, _yaw * Mathf.Rad2Deg, 0f) * Vector3.back;

        /// <summary>Whether the ray meets the body (a capsule over its feet) and how far along.</summary>
        public bool Hit(Ray ray, out float dist)
        {
            dist = float.MaxValue;
            if (Vanish >= 1f || !_body.gameObject.activeSelf) return false;
            float h = Mathf.Max(0.6f, Head.y - DrawnPos.y), r = 0.55f * SizeK + 0.15f;
            Vector3 a = DrawnPos + Vector3.up * r, b = DrawnPos + Vector3.up * Mathf.Max(r, h);
            // The nearest approach of the ray to the segment a..b.
            Vector3 d1 = ray.direction, d2 = b - a, w0 = ray.origin - a;
            float A = Vector3.Dot(d1, d1), B = Vector3.Dot(d1, d2), C = Vector3.Dot(d2, d2),
                  D = Vector3.Dot(d1, w0), E = Vector3.Dot(d2, w0), den = A * C - B * B;
            float s = den > 1e-6f ? (B * E - C * D) / den : 0f;
            float u = C > 1e-6f ? Mathf.Clamp01((B * s + E) / C) : 0f;
            s = Mathf.Max(0f, (B * u - D) / A);
            Vector3 pr = ray.origin + d1 * s, ps = a + d2 * u;
            if ((pr - ps).sqrMagnitude > r * r) return false;
            dist = s;
            return true;
        }

        // ------------------------------------------------------------ summons

        public void Summon(SummonKind kind, float strength, Vector3 towardWorld, SummonMove move = SummonMove.Auto)
        {
            if (SummonView != null) SummonView.Summon(kind, strength, towardWorld, move, FormSummon.VARIANT_AUTO);
        }

        public void SummonTimed(SummonKind kind, float strength, Vector3 towardWorld, float peakIn, float endIn, SummonMove move = SummonMove.Auto)
        {
            if (SummonView != null) SummonView.SummonTimed(kind, strength, towardWorld, peakIn, endIn, move, FormSummon.VARIANT_AUTO);
        }

        public void SetStatus(int code, float strength)
        {
            _status = code;
            if (SummonView != null) SummonView.SetStatus(code, strength);
        }

        // ------------------------------------------------------------ the frame

        public void Update(float dt, float t, ValeWorld W, ValeMath.Terrain T, Camera cam, Vector3? finger, IList<ResidentView> views)
        {
            _W = W; _T = T; _now = t;
            JustLanded = false;
            Sim sim = R != null ? R.Sim : null;
            World w = sim != null ? sim.World : null;
            bool alive = sim != null && sim.Alive;

            // where the vale has it
            if (Ghost) Pos = GhostAt;
            else if (w != null)
            {
                Vector3 p = UnitToUnity(W, T, w.X, w.Y);
                if (w.Lv != 0) p.y = Mathf.Max(p.y, (float)Ground.FeetY(w));
                Pos = p;
            }
            if (!_placed) { DrawnPos = Pos; _placed = true; _yaw = HeadingOf(w, _yaw); }

            // where the body is drawn
            Vector3 was = DrawnPos;
            if (Held)
            {
                // The body hangs under the hand and swings a little after it.
                Vector3 under = _hand - Vector3.up * (HEAD_Y * 0.8f * SizeK);
                DrawnPos = Vector3.Lerp(DrawnPos, under, 1f - Mathf.Exp(-dt * 14f));
            }
            else if (_falling)
            {
                _fallV += FALL_G * dt;
                Vector3 p = DrawnPos;
                float floor = GroundY(p);
                p.y -= _fallV * dt;
                if (p.y <= floor) { p.y = floor; _falling = false; JustLanded = true; }
                DrawnPos = p;
            }
            else if (w == null || w.Carried)
            {
                DrawnPos = Pos;
            }
            else
            {
                Vector3 p = Vector3.Lerp(DrawnPos, Pos, 1f - Mathf.Exp(-dt * FOLLOW * Mathf.Max(1f, PlaySpeed)));
                // A jump of more than a few units (a relocation the body missed) is not walked.
                if ((Pos - DrawnPos).sqrMagnitude > 64f) p = Pos;
                p.y = Ghost ? Pos.y : Mathf.Max(GroundY(p), w.Lv != 0 ? Pos.y : float.MinValue);
                DrawnPos = p;
            }
            Vector3 step = DrawnPos - was; step.y = 0f;
            float speed = dt > 0f ? step.magnitude / dt : 0f;
            bool moving = !Held && !_falling && alive && speed > 0.25f;
            Walking = moving;

            // which way it faces: along its walk, else its heading, else the effects' hold
            float want = _yaw;
            if (moving) want = Mathf.Atan2(-step.x, -step.z);
            else if (w != null && !Held) want = HeadingOf(w, _yaw);
            _yaw = Mathf.LerpAngle(_yaw * Mathf.Rad2Deg, want * Mathf.Rad2Deg, 1f - Mathf.Exp(-dt * 6f)) * Mathf.Deg2Rad;
            float yaw = FxYawK > 0f ? Mathf.LerpAngle(_yaw * Mathf.Rad2Deg, FxYaw * Mathf.Rad2Deg, Mathf.Clamp01(FxYawK)) : _yaw * Mathf.Rad2Deg;

            // the bout, the wilds
            BoutView b = default(BoutView);
            InBout = sim != null && Reports.BoutOf(sim, out b);
            Bout = InBout ? b : default(BoutView);
            WildsActView wa = default(WildsActView);
            WildsAny = sim != null && Reports.WildsActOf(sim, out wa);
            WildsNow = WildsAny ? wa : default(WildsActView);

            bool asleep = alive && Reports.IsAsleep(sim);
            bool visible = OnScreen(cam);
            int carry = sim != null ? Reports.CarryKind(sim) : -1;

            // the expression and the actor
            Expr.Tick(dt, sim, moving, w != null && w.Carried, _exprFrame);
            _exprFrame.ToVerbCh(_verbCh);
            if (Actor != null)
            {
                var av = new ActorView
                {
                    Walking = moving, Held = Held, Fright = Fright, Asleep = asleep, Dead = !alive,
                    Reaching = _reachK > 0.01f, Carrying = carry >= 0,
                    FingerNear = finger.HasValue && (finger.Value - DrawnPos).sqrMagnitude < 2.5f * 2.5f,
                    Want = sim != null && alive ? (float)Reports.Reach(sim) : 0f,
                    Play = PlayOf(sim, views, visible),
                };
                try
                {
                    Actor.Tick(dt, t, sim, Expr, av);
                    HearthActView ha = default(HearthActView);
                    bool hAny = sim != null && Reports.HearthActOf(sim, out ha);
                    if (!hAny) ha = default(HearthActView);
                    if (_hearth != null) _hearth.Tick(t, sim, av, hAny, ha, PlaySpeed);
                    CraftActView ca = default(CraftActView);
                    bool cAny = sim != null && Reports.CraftActOf(sim, out ca);
                    if (!cAny) ca = default(CraftActView);
                    if (_craft != null)
                        _craft.Tick(t, sim, av, cAny, ca, Reports.GroundOf(sim), _hearth != null && _hearth.Playing != null, true, true, PlaySpeed);
                }
                catch (Exception e) { Debug.LogError("[VALE] the actor of " + (R != null ? R.Seed : "?") + " stopped: " + e.Message); Actor = null; }
            }

            // the body: place, facing, lean
            bool gone = Vanish >= 1f;
            if (_body.gameObject.activeSelf == gone) _body.gameObject.SetActive(!gone);
            _body.localPosition = DrawnPos + FxShift;
            _body.localRotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(-FxLean, 0f, 0f);
            float hide = Mathf.Clamp01(Vanish);
            Anchor.localScale = Vector3.one * K * SizeK * Mathf.Max(0.001f, 1f - hide * hide * (3f - 2f * hide));
            if (gone) { JustLanded = false; return; }

            Pose(dt, t, sim, w, alive, asleep, moving, speed);
            Prop(carry);
            if (SummonView != null && LastRig != null)
            {
                float camDist = cam != null ? Vector3.Distance(cam.transform.position, Head) : 10f;
                try { SummonView.Tick(dt, t, LastRig, Fig.HeadPos, K * SizeK, camDist); }
                catch (Exception e) { Debug.LogError("[VALE] the form light stopped: " + e.Message); SummonView.Destroy(); SummonView = null; }
            }
            if (Voice != null && Actor != null)
            {
                var vv = new VoiceView { OnScreen = visible, Asleep = asleep, Dead = !alive, Night = Night };
                if (cam != null && visible) { Vector3 sp = cam.WorldToScreenPoint(Head); vv.ScreenX = sp.x; vv.HeadPx = sp.y; }
                try { Voice.Tick(t, Actor.Player, vv, _hearth != null ? _hearth.Playing : null, 0f, _craft != null ? _craft.Playing : null, 0f); }
                catch (Exception e) { Debug.LogError("[VOICE] " + e.Message); Voice = null; }
            }
            if (_motes != null) _motes.Tick(t);
        }

        static float HeadingOf(World w, float fallback)
        {
            if (w == null || (Math.Abs(w.Hx) < 1e-6 && Math.Abs(w.Hy) < 1e-6)) return fallback;
            // The unit y runs along the vale's z, which Unity flips: the heading (hx, hy) is
            // (hx, -hy) on the Unity ground.
            return Mathf.Atan2(-(float)w.Hx, (float)w.Hy);
        }

        bool OnScreen(Camera cam)
        {
            if (cam == null) return true;
            Vector3 vp = cam.WorldToViewportPoint(DrawnPos + Vector3.up * 0.9f);
            return vp.z > 0f && vp.x > -0.1f && vp.x < 1.1f && vp.y > -0.1f && vp.y < 1.1f;
        }

        PlayView PlayOf(Sim sim, IList<ResidentView> views, bool visible)
        {
            var p = new PlayView { ShowSlot = -1, React = -1, ShowRound = -1, BoutRound = -1, Puppet = Puppet, Visible = visible, Speed = PlaySpeed };
            if (ContestTussle)
            {
                // A contest's tussle is a bout the body wrestles, the lead flipping with each one.
                p.InBout = true; p.Phase = 1; p.Leads = ContestLeads; p.BoutRound = ContestBoutRound; p.Dist = ContestDist;
                return p;
            }
            if (!InBout) return p;
            p.InBout = true; p.Phase = Bout.Phase; p.Leads = Bout.Leads; p.ShowMine = Bout.ShowMine;
            p.BoutRound = Bout.BoutRound; p.ShowRound = Bout.ShowRound; p.ShowSlot = Bout.ShowSlot; p.React = Bout.React;
            p.ByMoves = Bout.ShowRound >= 0 && ShowMovesRound == Bout.ShowRound;
            ResidentView o = views != null && Bout.Partner >= 0 && Bout.Partner < views.Count ? views[Bout.Partner] : null;
            if (o != null)
            {
                Vector3 d = o.DrawnPos - DrawnPos; d.y = 0f;
                p.Dist = d.magnitude;
                if (sim != null && o.R != null) p.Friend = World2DKin.IsFriend(sim, o.R.Seed);
            }
            return p;
        }

        void Pose(float dt, float t, Sim sim, World w, bool alive, bool asleep, bool moving, float speed)
        {
            if (Fig == null || R == null || R.T == null) return;
            if (moving) _walkP = (_walkP + speed * dt / (1.6f * K * SizeK)) % 1f;
            // a form's body (pattern, mass, scars) is read again every few seconds
            _bodyT -= dt;
            if (_bodyT <= 0f && sim != null && Identity.IsForm(sim))
            {
                _bodyT = 4f;
                try { BuddyLife life = SpeciesLook.FromSim(R.Row, sim); _detail = life != null ? life.Detail : null; }
                catch (Exception) { _detail = null; }
            }
            var P = new PoseState
            {
                cx = 0, floorY = 0, Ht = HT, walkP = _walkP, moving = moving, yaw = 0,
                lifeF = _detail != null ? _detail.LifeF : (sim != null && sim.Lifespan > 0 ? Math.Min(1.0, sim.Clocks.Bio / (double)sim.Lifespan) : 0.5),
                act = Held ? 4 : moving ? 1 : 0, sleep = asleep, alive = alive, t = t + Index * 0.6, face = 1, moodHue = 190,
            };
            if (_verbCh.Count > 0) P.verbCh = _verbCh;
            P.pose = Rig2D.PoseOf(P);
            var S = new BuddyState { dt = Math.Min(0.1, Math.Max(0.0, dt)), t = P.t, act = P.act, moving = moving, walkP = _walkP, sleep = asleep, eyeOpen = asleep ? 0.05 : 1.0, arousal = 0.18 };
            Gaze(S, asleep, alive);

            ActFrame act = Actor != null ? Actor.Frame : null;
            if (act != null) { ActHost.BeginFrame(Fig, ref _arms); ActHost.AddPose(P.pose, act, 1); }
            Rig rig = Rig2D.RigOf(R.T, P);
            LastRig = rig;
            if (Actor != null) Fig.Face = Actor.Mix.Out;
            if (act != null) ActHost.Overlays(Fig, act, 1, 1, rig.rH, HT, ref _arms);
            if (_detail != null) Fig.SetBody(_detail);
            // reaching toward a held thing
            Fig.ReachK = _reachAt.HasValue ? Mathf.Clamp01(_reachK) : 0f;
            if (_reachAt.HasValue && Fig.Root != null) Fig.ReachLocal = Fig.Root.InverseTransformPoint(_reachAt.Value);
            Fig.Pose(rig, S);
            if (Fig.Root != null) Fig.Root.localPosition = new Vector3((float)-rig.cxb, (float)-rig.floorY, 0f);
            ActHost.Root(ActRoot, act ?? _noAct, act != null ? 1f : 0f, HT, (float)P.t);
        }

        static readonly ActFrame _noAct = new ActFrame();

        // the eyes: a glance asked for, else the work the cues point at, else blinks
        void Gaze(BuddyState S, bool asleep, bool alive)
        {
            if (!alive || asleep) return;
            Vector3? at = null;
            if (_now < _glanceUntil) at = _glanceAt;
            else if (_hearth != null && _hearth.GazeOn && _W != null) at = UnitToUnity(_W, _T, _hearth.GazeX, _hearth.GazeY) + Vector3.up * (float)_hearth.GazeH;
            else if (_craft != null && _craft.GazeOn && _W != null) at = UnitToUnity(_W, _T, _craft.GazeX, _craft.GazeY) + Vector3.up * (float)_craft.GazeH;
            if (at.HasValue && Anchor != null)
            {
                Vector3 d = Anchor.InverseTransformDirection(at.Value - Head);
                if (d.sqrMagnitude > 1e-6f)
                {
                    d.Normalize();
                    S.gazeX = Mathf.Clamp(d.x, -0.6f, 0.6f);
                    S.gazeY = Mathf.Clamp(d.y, -0.5f, 0.5f);
                    S.gazeK = 1;
                }
            }
            // blinks at seeded intervals, slower or quicker as the actor's mood asks
            double now = S.t;
            if (double.IsNaN(_nextBlink)) _nextBlink = now + 1.5 + Index * 0.37;
            double since = now - _nextBlink, close = 0.16;
            if (since >= 0 && since < close) S.eyeOpen = 1 - Math.Sin(since / close * Math.PI);
            else if (since >= close)
            {
                double scale = Actor != null ? Actor.BlinkScale : 1.0;
                _nextBlink = now + (2.2 + (Math.Sin(Math.Round(now * 10 + Index * 7) * 45.13) * 0.5 + 0.5) * 3.0) / Math.Max(0.5, scale);
            }
        }

        // what it carries, in its paws: the kind's item piece
        void Prop(int kind)
        {
            if (kind == _propKind) { if (_prop != null && kind >= 0) _prop.position = PawsPoint(); return; }
            _propKind = kind;
            KitMeshData km = null;
            if (kind >= 0 && _kits != null && _kits.Item != null && kind < Norvanor.KIND_INFO.Length)
                km = _kits.Item.Get(Norvanor.KIND_INFO[kind].Name);
            if (km == null) { if (_prop != null) _prop.gameObject.SetActive(false); return; }
            if (_prop == null)
            {
                var go = new GameObject("carried");
                go.transform.SetParent(_body, false);
                _propMesh = go.AddComponent<MeshFilter>();
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = Stage.ValeMats.Make("ValeLit", "carried", 2000, Stage.ValeBlend.Opaque, true, true, UnityEngine.Rendering.CullMode.Off, null);
                _prop = go.transform;
            }
            if (_propMesh.sharedMesh != null) UnityEngine.Object.Destroy(_propMesh.sharedMesh);
            _propMesh.sharedMesh = HomeBake.ToMesh(km, "carried-" + kind, 0f, 0f);
            _prop.gameObject.SetActive(true);
            _prop.position = PawsPoint();
        }

        /// <summary>A burial's frame, 0..1: the body sinks into the ground and shrinks away.</summary>
        public void BuryFrame(float u)
        {
            u = Mathf.Clamp01(u);
            Vector3 p = DrawnPos;
            p.y = GroundY(DrawnPos) - u * HEAD_Y * SizeK;
            _body.localPosition = p;
            Anchor.localScale = Vector3.one * K * SizeK * Mathf.Max(0.001f, 1f - u * u);
        }

        // ------------------------------------------------------------ the many

        /// <summary>The nearest <paramref name="n"/> living bodies to the camera carry motes; the
        /// others drop theirs.</summary>
        public static void PickMotes(IList<ResidentView> views, Vector3 camPos, int n)
        {
            if (views == null) return;
            var order = new List<ResidentView>(views.Count);
            foreach (var v in views)
                if (v != null && v.Fig != null && v.R != null && v.R.Sim != null && v.R.Sim.Alive && v.Vanish < 1f) order.Add(v);
            order.Sort((a, b) => (a.DrawnPos - camPos).sqrMagnitude.CompareTo((b.DrawnPos - camPos).sqrMagnitude));
            var keep = new HashSet<ResidentView>();
            for (int i = 0; i < order.Count && i < n; i++) keep.Add(order[i]);
            foreach (var v in views)
            {
                if (v == null) continue;
                if (keep.Contains(v))
                {
                    if (v._motes == null)
                    {
                        var cfg = v._tune != null && v._tune.fx != null ? v._tune.fx.motes : null;
                        try { v._motes = BuddyMotes.Attach(v.Fig, BuddyMotes.BucketOf(v.R.Seed), cfg, MotesTarget.Vale); }
                        catch (Exception e) { Debug.LogError("[MOTES] " + v.R.Seed + ": " + e.Message); v._motes = null; }
                    }
                }
                else if (v._motes != null) { v._motes.Dispose(); v._motes = null; }
            }
        }

        /// <summary>Reads the species residents' war reads ahead, so their first summon or show
        /// does not wait on it.</summary>
        public static void PrewarmSpecies(IList<Resident> residents)
        {
            if (residents == null) return;
            foreach (var r in residents)
            {
                if (r == null || !Identity.IsSpecies(r.Sim)) continue;
                try { Identity.Prime(r.Row, r.Sim); }
                catch (Exception e) { Debug.LogError("[VALE] the war read of " + r.Seed + ": " + e.Message); }
            }
        }

        public void Dispose()
        {
            if (_motes != null) { _motes.Dispose(); _motes = null; }
            if (SummonView != null) { SummonView.Destroy(); SummonView = null; }
            if (Fig != null) { Fig.Dispose(); Fig = null; }
            if (_propMesh != null && _propMesh.sharedMesh != null) UnityEngine.Object.Destroy(_propMesh.sharedMesh);
            if (Voice != null) { Voice.Dispose(); Voice = null; }
            if (_body != null) UnityEngine.Object.Destroy(_body.gameObject);
        }
    }
}
