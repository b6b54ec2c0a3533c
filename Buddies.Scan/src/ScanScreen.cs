/*
 * Drives the scan scene through three acts. The chamber asks for senses and offers to begin or to
 * finish a pending recovery. The ritual feeds the frame time and pointer to the Ritual and draws
 * its texts, pops and chips. The execution steps the new buddy's first run and reveals it before
 * the commit. A pending-recovery preference ties the acts together. It is written when the ritual
 * completes, read back in Start to offer a resume, and cleared by Commit, so leaving during the
 * execution can be finished later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Buddies.Data;
using Buddies.Evolution.Pixels;
using Buddies.UI;

namespace Buddies.Scan
{
    /// <summary>THE SCAN SCENE'S ROOT: the wrapper panel that hosts the Ritual. The chamber
    /// (senses, the plan, a recovery left pending), the ritual fed the frame, the pointer and the
    /// draw, then the first execution of the minted seed and its commit into the archive.</summary>
    public sealed class ScanScreen : MonoBehaviour
    {
        /// <summary>
        /// Set in Start and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        public static ScanScreen Live { get; private set; }

        enum Act { Chamber, Ritual, Execution }
        Act _act = Act.Chamber;
        /// <summary>"Chamber", "Ritual" or "Execution".</summary>
        public string ActName => _act.ToString();
        public bool MicOn => _senses != null && _senses.Mic.Granted;
        public bool CamOn => _senses != null && _senses.Cam.Granted;
        /// <summary>The phase being played, null outside the ritual.</summary>
        public string PhaseKey => _act == Act.Ritual && _ritual != null && _ritual.Cur != null ? _ritual.Cur.Key : null;

        /// <summary>
        /// Preference key holding the encoded PendingRecovery between the ritual's end and the
        /// commit.
        /// </summary>
        const string PendingPref = "pending_recovery";

        Senses _senses;
        StageRenderer _stage;
        Ritual _ritual;
        ArchiveStore _store;
        PendingRecovery _pending;
        FirstExecution _fx;
        /// <summary>
        /// _note is the one line of trouble shown to the player and starts empty so the length
        /// checks in OnGUI hold.
        /// </summary>
        string _seed, _name, _felt, _note = "";
        bool _seasonal, _granting;
        /// <summary>
        /// _reveal is -1 until the first execution completes, then steps 0 to 3 as Reveal's timer
        /// passes its marks.
        /// </summary>
        int _pay, _reveal = -1;
        float _revealT;
        /// <summary>
        /// Stim kinds collected when chips are spent; Commit adds them as feats only when the
        /// archive keeps its own ledger.
        /// </summary>
        readonly List<string> _stims = new List<string>();

        // the pointer, in stage units
        readonly List<Vector2> _pts = new List<Vector2>(4);
        /// <summary>
        /// _away latches a press that began off the stage until every finger lifts; _last and
        /// _lastN hold the previous frame's first point and count.
        /// </summary>
        bool _down, _away;
        Vector2 _last;
        int _lastN;

        GUIStyle _stageText;

        void Start()
        {
            Live = this;
            _senses = new Senses();
            _stage = gameObject.AddComponent<StageRenderer>();
            _stage.Init(Screen.width, Screen.height);
            try
            {
                _store = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active) { Log = Debug.Log };
                // A capture whose buddy is already in the archive is no longer pending.
                _pending = PendingRecovery.Parse(_store.Pref(PendingPref, ""));
                // A record without a seed, or whose buddy the archive already holds, is dropped,
                // so FINISH THE RECOVERY is offered only for an uncommitted capture.
                if (_pending != null && (_pending.Seed == null || _store.Get(_pending.Seed) != null)) _pending = null;
            }
            catch (Exception e)
            {
                Debug.LogError("[SCAN] the archive could not be opened: " + e);
                _note = "THE ARCHIVE COULD NOT BE OPENED";
            }
            Debug.Log("[SCAN] chamber: senses " + _senses.Mask + (_pending != null ? ", a recovery pending " + _pending.Seed.Substring(0, 12) : ""));
        }

        void OnDestroy()
        {
            if (Live == this) Live = null;
            if (_senses != null) _senses.Dispose();
            if (_store != null) { try { _store.Dispose(); } catch { } _store = null; }
        }

        // ---------------------------------------------------------------- the chamber

        IEnumerator Grant()
        {
            _granting = true;
            // The mic request completes before the camera one is made, and _granting hides the
            // grant button meanwhile.
            yield return _senses.Request("mic");
            yield return _senses.Request("cam");
            _granting = false;
            Guide.Mark("scan.grantall");
        }

        void Begin()
        {
            // Without an open archive there is no soul or count to mint from, so BEGIN does
            // nothing.
            if (_store == null) return;
            string soul = SeedMint.Soul(_store.CuratorSoul());
            string salt = SeedMint.Salt(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _store.Count, () => UnityEngine.Random.value);
            // The run's own random source comes from its salt, so a plan and its ritual replay
            // alike for the same salt.
            var rnd = new System.Random(Convert.ToInt32(SeedMint.Sha256Hex(salt).Substring(0, 7), 16));
            Blueprint plan;
            string why = null;
            // The induction request is used once and cleared; its refusal reason feeds the note
            // below.
            if (InductionPlan.Want) { plan = InductionPlan.Prepare(_senses.Mask, out why); InductionPlan.Want = false; }
            else plan = SequenceBuilder.Build(_senses.Mask, () => (float)rnd.NextDouble(), SeedMint.FinaleOf(soul, salt));
            if (plan == null) { _note = "THE PLAN FAILED: " + why; Debug.LogWarning("[SCAN] plan refused: " + why); return; }
            _ritual = new Ritual(_senses, _stage, plan, soul, salt, rnd.Next());
            _ritual.PhaseStarted = p => Guide.Mark("scan.phase", p.Key);
            _ritual.PhaseLocked = p => Guide.Mark("scan.lock", p.Key);
            _ritual.Completed = Completed;
            _act = Act.Ritual;
            Debug.Log("[SCAN] begin: " + plan);
            Guide.Mark("scan.begin");
            _ritual.Begin();
        }

        /// <summary>LEAVE QUIETLY: the in-scan bits are dropped and nothing is paid.</summary>
        void Leave()
        {
            // Only a running ritual is aborted; from the execution the scene changes without
            // touching the pending record.
            if (_ritual != null && _act == Act.Ritual) _ritual.Abort();
            SceneManager.LoadScene("Archive");
        }

        // ---------------------------------------------------------------- the end

        void Completed()
        {
            bool seasonal;
            _seed = _ritual.Mint(s => Entity.GenerateComplexEntity(s).Biome, DateTime.UtcNow, out seasonal);
            _seasonal = seasonal;
            _pay = _ritual.ScanBits;
            _felt = _ritual.FeltLine();
            // Kept whole until the commit (the run's salt names its ticket), so a scan closed
            // before it can be finished later with what it earned.
            if (_store != null) _store.SetPref(PendingPref, new PendingRecovery { Ticket = SeedMint.Sha256Hex(_ritual.Salt).Substring(0, 32), ClientSeed = _seed, Seed = _seed, Seasonal = _seasonal, Earn = _pay }.Encode());
            Guide.Mark("scan.done");
            Execute();
        }

        void Resume()
        {
            // A resumed run has no Ritual or felt line, so the felt text is not shown and Commit
            // skips the ritual's feats and salvage.
            _seed = _pending.Seed;
            _seasonal = _pending.Seasonal;
            _pay = _pending.Earn;
            _pending = null;
            Debug.Log("[SCAN] resume the recovery of " + _seed.Substring(0, 12));
            Execute();
        }

        void Execute()
        {
            _act = Act.Execution;
            _name = Entity.GenerateComplexEntity(_seed).Name;
            _fx = new FirstExecution(_seed);
            _fx.CreateAsync();
            // Resetting the reveal makes Reveal begin again at the felt line once the first
            // execution completes.
            _reveal = -1;
        }

        void Commit()
        {
            try
            {
                // A full archive throws here, before any bits, feats or pref change, so the
                // pending record survives to try again.
                var row = _store.AddEntity(_seed, "scan", _fx.Life);
                // When the server keeps the ledger, earned bits and stims are not added locally.
                if (!_store.ServerLedger)
                {
                    if (_pay > 0) _store.EarnBits(_pay, "recovery");
                    foreach (var k in _stims) _store.AddFeat("stim:" + k);
                }
                DateTime now = DateTime.Now;
                _store.TaskEvent("scan", now);
                if (_ritual != null)
                {
                    if (_ritual.SpentCount > 0) _store.TaskEvent("salvage", now, null, null, _ritual.SpentCount);
                    if (_ritual.SawSunbeam) _store.AddFeat("sunbeam");
                    if (_ritual.Plan.Finale == Finale.Compile && _ritual.HarmTotal == 0) _store.AddFeat("cleanBuild");
                }
                // Local hour of the commit: before 04:00 counts as night owl, 04:00 to 06:59 as
                // early bird. Example: 05:30 sets earlyBird.
                if (now.Hour < 4) _store.SetFeatMax("nightOwl", 1);
                else if (now.Hour < 7) _store.SetFeatMax("earlyBird", 1);
                // The pending record is cleared only after the entity and its events are written.
                _store.SetPref(PendingPref, "");
                Debug.Log("[SCAN] committed " + row.Id.Substring(0, 12) + " " + row.Name + " (+" + _pay + " bits)");
                Guide.Mark("scan.committed", _seed);
                SceneManager.LoadScene("Archive");
            }
            catch (ArchiveFullException e) { _note = "THE ARCHIVE IS FULL"; Debug.LogWarning("[SCAN] " + e.Message); }
            catch (Exception e) { _note = "THE COMMIT FAILED"; Debug.LogError("[SCAN] commit: " + e); }
        }

        // ---------------------------------------------------------------- the frame

        void Update()
        {
            float dt = Time.deltaTime;
            if (_stage.ScreenW != Screen.width || _stage.ScreenH != Screen.height) { _stage.ScreenW = Screen.width; _stage.ScreenH = Screen.height; }
            // The stage rect is recomputed every frame, so a rotation or resize moves it without
            // other bookkeeping.
            _stage.Stage = StageRect();
            if (_act == Act.Ritual)
            {
                // Pointer runs before the ritual's Update, so this frame's presses are seen in
                // this frame's step.
                Pointer();
                _ritual.Update(dt);
            }
            else if (_act == Act.Execution)
            {
                if (_ritual != null) _ritual.TickAfterFinish(dt);
                // The first execution is stepped once per frame after its async setup is Ready,
                // and Reveal begins only once it is Complete.
                if (_fx.Ready && !_fx.Complete) _fx.Step();
                if (_fx.Complete) Reveal(dt);
            }
            if (_ritual != null) _ritual.Draw();
            _stage.RenderFrame(dt);
        }

        /// <summary>The execution's words come one after another: the felt line, the eyes, the
        /// name, then the commit.</summary>
        void Reveal(float dt)
        {
            // The first call only starts the timer. Later marks fall at 1.2, 2.4 and 3.2 seconds,
            // one step per frame at most.
            if (_reveal < 0) { _reveal = 0; _revealT = 0f; Guide.Mark("scan.felt"); return; }
            _revealT += dt;
            if (_reveal == 0 && _revealT > 1.2f) { _reveal = 1; Guide.Mark("scan.eyes"); }
            else if (_reveal == 1 && _revealT > 2.4f) { _reveal = 2; Guide.Mark("scan.name", _seed); }
            else if (_reveal == 2 && _revealT > 3.2f) { _reveal = 3; Guide.Mark("scan.commitshown"); }
        }

        /// <summary>The Input System's touches, else the mouse as one finger, handed to the
        /// ritual in stage units. A press must land on the stage.</summary>
        void Pointer()
        {
            _pts.Clear();
            var ts = Touchscreen.current;
            if (ts != null)
                foreach (var t in ts.touches)
                    if (t.press.isPressed) _pts.Add(ToStage(t.position.ReadValue()));
            var m = Mouse.current;
            Vector2 raw = m != null ? m.position.ReadValue() : Vector2.zero;
            // The mouse counts only when no touch is down, so a touch device does not also produce
            // a mouse point.
            if (_pts.Count == 0 && m != null && m.leftButton.isPressed) _pts.Add(ToStage(raw));
            if (_pts.Count > 0)
            {
                Vector2 p = _pts[0];
                // While a press is latched away, nothing reaches the ritual until all points lift.
                if (_away) return;
                if (!_down)
                {
                    // a press that starts off the stage (a chip, a button) stays away until it lifts
                    if (p.x < 0f || p.x > 300f || p.y < 0f || p.y > 310f || Guide.OverInput(raw)) { _away = true; return; }
                    _down = true;
                    _ritual.Input(PtrKind.Down, p, _pts);
                }
                else if (_pts.Count > _lastN) _ritual.Input(PtrKind.Down, p, _pts);
                else if (p != _last || _pts.Count != _lastN) _ritual.Input(PtrKind.Drag, p, _pts);
                _last = p;
                _lastN = _pts.Count;
            }
            else if (_away) _away = false;
            else if (_down)
            {
                _down = false;
                _lastN = 0;
                // Up reports the last known position, since no point is present anymore.
                _ritual.Input(PtrKind.Up, _last, _pts);
            }
        }

        Vector2 ToStage(Vector2 screen)
        {
            Rect r = _stage.Stage;
            float k = _stage.PxPerUnit;
            // Input System screen positions count up from the bottom, so y is flipped before
            // subtracting the stage's top. Example: screen 1080x1920, stage at (32.4, 326.4) with
            // k 3.384; a touch at (540, 1000) maps to about (150, 175.4).
            return new Vector2((screen.x - r.x) / k, (Screen.height - screen.y - r.y) / k);
        }

        /// <summary>The 300 x 310 stage, as large as the screen allows below the header and above
        /// the chip row.</summary>
        static Rect StageRect()
        {
            float top = Screen.height * 0.17f, room = Screen.height * 0.72f;
            // The scale is the smaller of height fit and 94% width fit. Example: 1080x1920 gives
            // min(4.46, 3.38) = 3.38, so the stage is about 1015 by 1049 pixels, centred at x
            // 32.4.
            float k = Mathf.Min(room / 310f, Screen.width * 0.94f / 300f);
            return new Rect((Screen.width - 300f * k) * 0.5f, top, 300f * k, 310f * k);
        }

        // ---------------------------------------------------------------- the draw

        void OnGUI()
        {
            float s = UIKit.Scale;
            Rect st = _stage.Stage;
            Guide.Target("scan.stage", st);
            StageTexts(st);
            Pops(st);
            Rect back = new Rect(12f * s, 12f * s, 150f * s, 40f * s);
            float cx = Screen.width * 0.5f, w = Mathf.Min(Screen.width - 24f * s, 520f * s);
            // Each act draws its own block and returns, so only one act's controls appear per
            // frame.
            if (_act == Act.Chamber)
            {
                UIKit.Label(new Rect(cx - w / 2, 14f * s, w, 34f * s), "THE RECOVERY CHAMBER", UIKit.H1);
                float y = 56f * s;
                UIKit.Label(new Rect(cx - w / 2, y, w, 22f * s), "MIC " + Sense(_senses.Mic) + "   CAMERA " + Sense(_senses.Cam) + "   MOTION " + Sense(_senses.Mot), UIKit.Small);
                if (_store != null)
                {
                    Rect bits = new Rect(cx - w / 2, y + 22f * s, w, 22f * s);
                    UIKit.Label(bits, _store.Bits + " BITS", UIKit.Small);
                    Guide.Target("scan.bits", bits);
                }
                if (_note.Length > 0) UIKit.Label(new Rect(cx - w / 2, y + 44f * s, w, 22f * s), _note, UIKit.Dim);
                float by = st.yMax - 60f * s;
                if (_pending != null)
                {
                    // A pending recovery replaces the begin and grant buttons, so a new ritual
                    // cannot start over an uncommitted capture.
                    if (UIKit.Button(new Rect(cx - w / 2, by - 108f * s, w, 46f * s), "FINISH THE RECOVERY", UIKit.BtnPri)) Resume();
                }
                else
                {
                    // The grant button shows while mic or camera lacks permission and no request
                    // is running.
                    if (!(MicOn && CamOn) && !_granting && UIKit.Button(new Rect(cx - w / 2, by - 54f * s, w, 46f * s), "GRANT THE SENSES", UIKit.Btn))
                        StartCoroutine(Grant());
                    if (UIKit.Button(new Rect(cx - w / 2, by, w, 46f * s), "BEGIN THE RECOVERY", UIKit.BtnPri)) Begin();
                }
                if (UIKit.Button(back, "BACK", UIKit.Btn)) SceneManager.LoadScene("Archive");
                return;
            }
            if (_act == Act.Ritual)
            {
                Phase ph = _ritual.Cur;
                if (ph != null)
                {
                    UIKit.Label(new Rect(cx - w / 2, 8f * s, w, 30f * s), ph.Info.Title, UIKit.H1);
                    UIKit.Label(new Rect(cx - w / 2, 38f * s, w, 20f * s), PhaseCatalog.SubOf(ph), UIKit.Dim);
                    UIKit.Label(new Rect(cx - w / 2, 58f * s, w, 34f * s), ph.Info.Instr, UIKit.Small);
                    UIKit.Label(new Rect(Screen.width - 232f * s, 16f * s, 220f * s, 22f * s),
                        "PHASE " + (_ritual.Idx + 1) + "/" + _ritual.Seq.Count + "   " + Mathf.RoundToInt(_ritual.Progress * 100f) + "%   +" + _ritual.ScanBits + " BITS", UIKit.Small);
                }
                Chips(st, s);
                if (UIKit.Button(back, "LEAVE QUIETLY", UIKit.Btn)) Leave();
                return;
            }
            // the execution: LATER leaves the recovery pending
            if (UIKit.Button(back, "LATER", UIKit.Btn)) SceneManager.LoadScene("Archive");
            float ey = st.y + st.height * 0.55f;
            UIKit.Label(new Rect(cx - w / 2, 14f * s, w, 34f * s), "FIRST EXECUTION " + (_fx.Ticks) + "/" + FirstExecution.Target, UIKit.H1);
            if (_fx.Error != null) UIKit.Label(new Rect(cx - w / 2, 52f * s, w, 22f * s), "THE FIRST EXECUTION FAILED: " + _fx.Error, UIKit.Dim);
            if (_reveal >= 0 && _felt != null) UIKit.Label(new Rect(cx - w / 2, ey, w, 24f * s), _felt, UIKit.Body);
            if (_reveal >= 1) UIKit.Label(new Rect(cx - w / 2, ey + 26f * s, w, 22f * s), "ITS EYES OPEN" + (_seasonal ? " - IN SEASON" : ""), UIKit.Small);
            if (_reveal >= 2) UIKit.Label(new Rect(cx - w / 2, ey + 50f * s, w, 34f * s), _name + "  " + _seed.Substring(0, 12), UIKit.H2);
            if (_reveal >= 3)
            {
                if (_pay > 0) UIKit.Label(new Rect(cx - w / 2, ey + 86f * s, w, 22f * s), "+" + _pay + " BITS", UIKit.Small);
                if (_note.Length > 0) UIKit.Label(new Rect(cx - w / 2, ey + 108f * s, w, 22f * s), _note, UIKit.Dim);
                // The commit button appears only after the last reveal step and with an archive
                // open.
                if (_store != null && UIKit.Button(new Rect(cx - w / 2, st.yMax - 50f * s, w, 46f * s), "COMMIT " + _name.ToUpperInvariant(), UIKit.BtnPri)) Commit();
            }
        }

        /// <summary>
        /// A granted sense that has died reads DOWN; a denied one shows its reason, or OFF when
        /// none is given.
        /// </summary>
        static string Sense(SenseStatus x) => x.Granted ? (x.Dead ? "DOWN" : "ON") : (x.Why.Length > 0 ? x.Why.ToUpperInvariant() : "OFF");

        /// <summary>The crack chips under the stage: one per part, spent for a surge once its
        /// phase is locked. Their stage-unit centres are where the locked parts fly.</summary>
        void Chips(Rect st, float s)
        {
            int n = _ritual.Chips.Count;
            if (n == 0) return;
            // Chips are up to 64 units wide and centred under the stage at y 322. Example: 5 chips
            // give width 56.8 starting at x 0; 3 chips give 64 starting at x 50.
            float k = _stage.PxPerUnit, gap = 4f, cw = Mathf.Min(64f, (300f - gap * (n - 1)) / n), x0 = 150f - (cw * n + gap * (n - 1)) / 2f, y = 322f;
            for (int i = 0; i < n; i++)
            {
                Chip c = _ritual.Chips[i];
                float x = x0 + i * (cw + gap);
                // The centre is written every draw, so locked parts fly to where the chip is
                // currently laid out.
                _ritual.ChipAt[i] = new Vector2(x + cw / 2f, y + 9f);
                float pop;
                _ritual.ChipPop.TryGetValue(i, out pop);
                Rect r = new Rect(st.x + x * k, st.y + (y - pop * 4f) * k, cw * k, 18f * k);
                // A chip can be spent only after its phase has passed, only once, and never when
                // its label is EXEC.
                bool can = c.Phase < _ritual.Idx && !c.Spent && c.Label != "EXEC";
                GUIStyle style = c.Spent ? UIKit.Dim : can ? UIKit.Chip : UIKit.Small;
                if (UIKit.Button(r, c.Label, style) && can) _ritual.SpendPart(i, kind => _stims.Add(kind));
            }
        }

        /// <summary>The stage canvas's text lines, placed in screen units.</summary>
        void StageTexts(Rect st)
        {
            if (_ritual == null) return;
            // The style is created on the first draw because GUI.skin is only available inside
            // OnGUI.
            if (_stageText == null) _stageText = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Overflow };
            float k = _stage.PxPerUnit;
            foreach (StageText t in _stage.Canvas.Texts)
            {
                float size = t.size * k, wide = 600f * k;
                _stageText.fontSize = Mathf.Max(6, Mathf.RoundToInt(size));
                _stageText.fontStyle = t.bold ? FontStyle.Bold : FontStyle.Normal;
                _stageText.alignment = t.align == Align.Center ? TextAnchor.MiddleCenter : t.align == Align.Right ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
                _stageText.normal.textColor = new Color(t.c.r, t.c.g, t.c.b, t.alpha);
                float x = st.x + t.x * k, y = st.y + t.y * k - size * 0.35f;
                // Each label gets a 600-unit-wide rect placed left, centred or right of the text's
                // x, so alignment does the positioning without measuring the text.
                float left = t.align == Align.Center ? x - wide / 2f : t.align == Align.Right ? x - wide : x;
                GUI.Label(new Rect(left, y - size * 0.7f, wide, size * 1.4f), t.s, _stageText);
            }
        }

        /// <summary>The ritual's pops, newest lowest, fading over their life.</summary>
        void Pops(Rect st)
        {
            if (_ritual == null) return;
            float s = UIKit.Scale, y = st.y + st.height * 0.22f;
            Color keep = GUI.color;
            for (int i = _ritual.Pops.Count - 1; i >= 0; i--)
            {
                Pop p = _ritual.Pops[i];
                // Alpha falls to zero over the last half second of a pop's life. Example: Life 2
                // and T 1.75 gives 0.5.
                GUI.color = new Color(p.Col.r, p.Col.g, p.Col.b, Mathf.Clamp01((p.Life - p.T) / 0.5f));
                UIKit.Label(new Rect(st.x, y, st.width, 24f * s), p.Text, p.Kind == 2 ? UIKit.H2 : UIKit.Body);
                y += 24f * s;
            }
            // GUI.color is restored so the tint does not carry into later draws.
            GUI.color = keep;
        }
    }
}
