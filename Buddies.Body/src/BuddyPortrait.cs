/*
 * Loads the parts kit in a coroutine, builds a one-creature BuddyStage from the seed text, and
 * then steps that stage every frame, applying two-finger pinch zoom and re-placing the camera.
 * OnGUI draws a panel whose buttons change the seed, camera view, day or night and scene, and
 * calls Rebuild where the creature must change; a mouse drag below the panel orbits the camera.
 * Stage stays null until the kit loads, and until then Rebuild, View and Update do nothing.
 * OnDestroy disposes the stage and calls BuddyLook.SetRaw(false).
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using Buddies.Core;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.UI;

namespace Buddies.Body
{
    /// <summary>
    /// Single-creature portrait viewer: builds a creature from a seed and lets the
    /// user orbit, pinch-zoom, switch views, toggle night and reroll.
    /// </summary>
    public sealed class BuddyPortrait : MonoBehaviour
    {
        Camera _cam;
        BuddyView _view;
        /// <summary>
        /// Parent for everything the stage builds; it is handed to the BuddyStage constructor.
        /// </summary>
        Transform _world;
        PartsKit _kit;

        public BuddyStage Stage;
        public string SeedText = "aurora-7";
        /// <summary>
        /// Scene that BACK loads: "Boot" by default, or "Archive" when the creature came in through
        /// OpenSeed.
        /// </summary>
        string _back = "Boot";
        string _status = "loading kit...";
        static readonly string[] Named = { "aurora-7", "ember-5", "glacier-14", "harbor-2" };
        /// <summary>
        /// Read once in Start: it is copied into SeedText and then cleared, so the next portrait
        /// opened without it falls back to the default seed.
        /// </summary>
        public static string OpenSeed;        // a creature opened from an archive folder

        /// <summary>
        /// The frame rate is averaged over windows of at least half a second of clamped frame time.
        /// </summary>
        float _fps, _fpsAcc; int _fpsN;

        GUIStyle _h, _b, _btn, _tf;
        /// <summary>
        /// _pinchDist of 0 means there is no earlier two-finger distance to compare with. _touches
        /// lets OnGUI suppress drag orbiting while two fingers are down.
        /// </summary>
        float _pinchDist; int _touches;

        IEnumerator Start()
        {
            Application.targetFrameRate = 60;
            _world = new GameObject("world").transform; _world.SetParent(transform, false);
            _cam = Camera.main;
            // Creates a tagged camera when the scene has none, so the view and stage always have
            // one.
            if (_cam == null)
            {
                var g = new GameObject("Main Camera"); g.tag = "MainCamera"; _cam = g.AddComponent<Camera>();
            }
            _view = gameObject.AddComponent<BuddyView>();
            _view.Init(_cam);

            // Waits for the kit load; its callback assigns _kit.
            yield return PartsKit.Load(k => _kit = k);
            // Leaves Stage null on failure, so the rest of the viewer stays inert and only shows
            // this status.
            if (_kit == null || !_kit.Ok) { _status = "KIT NOT READY: " + (_kit != null ? _kit.Warning : "null"); yield break; }

            if (!string.IsNullOrEmpty(OpenSeed)) { SeedText = OpenSeed; OpenSeed = null; _back = "Archive"; }

            var tune = BuddyTuneFile.LoadBaked();
            Stage = new BuddyStage(_kit, _world) { Tune = tune.form, Anim = tune.anim, Fx = tune.fx, Actors = true };
            _view.Fx = Stage.Fx;

            Rebuild();
        }

        /// <summary>
        /// Sets night or day lights and the background before building. Any exception is caught
        /// into _status, so the GUI keeps running.
        /// </summary>
        public void Rebuild()
        {
            if (Stage == null) return;
            BuddyLook.SetLights(Stage.Night, rawTarget: true, sh: Stage.Tune.shade);
            _view.SetBackground(BuddyStage.Background(Stage.Night));
            try
            {
                Stage.Build(new[] { SeedText });
                if (Stage.Creatures.Count > 0 && Stage.Creatures[0].Actor != null)
                    Stage.Creatures[0].Actor.SetMood(Stage.Night ? "mood.asleep" : "mood.content");
                // Fits the view before PlaceCamera, so the camera is placed with the fitted radius
                // and target.
                View("fit");
                Stage.PlaceCamera(_cam);
                // If Build produced no creature, this index throws, and the catch reports the
                // error in _status.
                var c = Stage.Creatures[0];
                _status = Archetypes.ARCHNAMES[c.T.archetype] + " / " + Archetypes.STYLES[c.T.style]
                        + "  ear=" + c.Fig.B.ear.ToString() + " horn=" + c.Fig.B.horn.ToString() + " eyes=" + c.Fig.B.eyes.ToString();
                Debug.Log("[BODY] built " + SeedText + " -> " + _status);
            }
            catch (Exception ex)
            {
                _status = "BUILD ERROR " + ex.GetType().Name + ": " + ex.Message;
                Debug.LogError("[BODY] " + ex);
            }
        }

        void Update()
        {
            // The step is capped at 50 ms, so a hitch of, say, 0.5 s advances the stage by only
            // 0.05 s. Unscaled time ignores Time.timeScale.
            float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
            _fpsAcc += dt; _fpsN++;
            // For example, 30 frames in 0.5 s gives 60 fps.
            if (_fpsAcc >= 0.5f) { _fps = _fpsN / _fpsAcc; _fpsAcc = 0; _fpsN = 0; }

            if (Stage == null || Stage.Creatures.Count == 0) return;
            Stage.Step(dt);
            HandlePinch();
            Stage.PlaceCamera(_cam);
        }

        void HandlePinch()
        {
            // Two pressed touches pinch the camera radius; the first two found are used.
            var ts = UnityEngine.InputSystem.Touchscreen.current;
            int n = 0; Vector2 p0 = Vector2.zero, p1 = Vector2.zero;
            if (ts != null)
                foreach (var t in ts.touches)
                    if (t.press.isPressed) { if (n == 0) p0 = t.position.ReadValue(); else if (n == 1) p1 = t.position.ReadValue(); n++; }
            _touches = n;
            if (n == 2)
            {
                float d = (p0 - p1).magnitude;
                // The radius scales by the old distance over the new one. With 200 px then 250 px
                // and a radius of 10, the result is 8, so spreading the fingers zooms in.
                // Distances of 1 px or less are skipped to avoid dividing by near zero.
                if (_pinchDist > 0 && d > 1f) Stage.CamRadius = Mathf.Clamp(Stage.CamRadius * _pinchDist / d, 1.5f, 40f);
                _pinchDist = d;
            }
            else _pinchDist = 0;
        }

        public void View(string v)
        {
            if (Stage == null) return;
            if (v == "front") { Stage.CamTheta = 0.0f;     Stage.CamPhi = Mathf.PI * 0.5f; }
            if (v == "34") { Stage.CamTheta = 0.70f;    Stage.CamPhi = Mathf.PI * 0.5f - 0.25f; }
            if (v == "side") { Stage.CamTheta = Mathf.PI * 0.5f;  Stage.CamPhi = Mathf.PI * 0.5f; }
            // "fit" keeps the current angles and changes only the radius and target; an unknown
            // name changes nothing.
            if (v == "fit") FitPortrait();
        }

        /// <summary>
        /// Fits the camera radius to the bounds of every visible renderer of the
        /// creatures (motes excluded), with a vertical half-FOV of 20 deg, and
        /// lowers the target by a sixth of the height.
        /// </summary>
        void FitPortrait()
        {
            // FrameAll pins the pivot over the visible geometry before any bound is
            // measured, so every read below is against the pivot the camera will use.
            Stage.FrameAll();
            bool any = false; Bounds b = new Bounds();
            foreach (var c in Stage.Creatures)
                foreach (var r in c.Fig.Space.GetComponentsInChildren<Renderer>())
                {
                    if (!r.enabled || BuddyMotes.IsMotes(r)) continue;
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
            if (!any) return;

            // th and tw are the tangents of the vertical and horizontal half-angles. The 1.15 and
            // 1.45 factors add margin, and adding extents.z measures from the near face. Example:
            // with aspect 0.5, extents (0.8, 1, 0.5) give max(5.05, 3.98) + 0.5 ≈ 5.55.
            float aspect = (float)Screen.width / Screen.height, th = Mathf.Tan(20 * Mathf.Deg2Rad), tw = th * aspect;
            float r1 = Mathf.Max(b.extents.x * 1.15f / tw, b.extents.y * 1.45f / th) + b.extents.z;

            Stage.CamRadius = Mathf.Clamp(r1, 1.5f, 40f);
            Stage.CamTarget = new Vector3(Stage.CamTarget.x, Stage.CamTarget.y - b.size.y * 0.16f, Stage.CamTarget.z);
        }

        void OnGUI()
        {
            // Styles are rebuilt when first needed and whenever UIKit.Btn becomes a different
            // style object.
            if (_h == null || _btn != UIKit.Btn) InitStyles();
            var s = Screen.safeArea;
            // Screen.safeArea is measured from the bottom of the screen, while GUI coordinates
            // start at the top, so Screen.height - s.yMax gives the top inset.
            float x = s.x + 16f, y = Screen.height - s.yMax + 14f, w = s.width - 32f;
            float ch = _btn.fontSize * 2.3f;
            GUI.Label(new Rect(x, y, w, ch), "THE BODY  " + Application.version + "   " + _fps.ToString("0") + " fps", _h);
            y += ch + 2f;
            SeedText = GUI.TextField(new Rect(x, y, w - ch * 2.1f, ch), SeedText, _tf);
            if (GUI.Button(new Rect(x + w - ch * 2f, y, ch * 2f, ch), "BUILD", _btn)) Rebuild();
            y += ch + 4f;

            // Four columns share the width, with three 4-pixel gaps between them (12 pixels in
            // all).
            float bw = (w - 12) / 4f;
            for (int i = 0; i < Named.Length; i++)
                if (UIKit.FitButton(new Rect(x + i * (bw + 4), y, bw, ch), Named[i], _btn))
                { SeedText = Named[i]; Rebuild(); }
            y += ch + 4f;
            string[] tips = { "FRONT", "3/4", "SIDE", "FIT" };
            string[] vv = { "front", "34", "side", "fit" };
            for (int i = 0; i < tips.Length; i++)
                if (UIKit.FitButton(new Rect(x + i * (bw + 4), y, bw, ch), tips[i], _btn)) View(vv[i]);
            y += ch + 4f;

            // The label shows the mode a click switches to; the click acts only once Stage exists.
            if (UIKit.FitButton(new Rect(x, y, bw, ch), Stage != null && Stage.Night ? "DAY" : "NIGHT", _btn) && Stage != null)
            {
                Stage.Night = !Stage.Night; Rebuild();
            }
            if (UIKit.FitButton(new Rect(x + bw + 4, y, bw, ch), "REROLL", _btn))
            {
                // A random non-negative integer in hex becomes the new seed.
                SeedText = UnityEngine.Random.Range(0, int.MaxValue).ToString("x"); Rebuild();
            }
            if (UIKit.FitButton(new Rect(x + (bw + 4) * 3, y, bw, ch), "BACK", _btn))
                SceneManager.LoadScene(_back);
            y += ch + 4f;

            GUI.Label(new Rect(x, y, w, ch * 1.6f), _status + (_kit != null && _kit.Warning.Length > 0 ? "  [" + _kit.Warning + "]" : ""), _b);

            // Rotate the camera by dragging below the panel.
            float panelBottom = y + ch * 1.6f;
            var ev = Event.current;
            // A drag orbits only below the panel and not during a two-finger pinch; ev.Use stops
            // other controls from also handling it.
            if (Stage != null && ev.type == EventType.MouseDrag && ev.mousePosition.y > panelBottom && _touches < 2)
            {
                Stage.CamTheta -= ev.delta.x * 0.01f;
                // Phi is kept 0.15 rad away from 0 and PI.
                Stage.CamPhi = Mathf.Clamp(Stage.CamPhi - ev.delta.y * 0.008f, 0.15f, Mathf.PI - 0.15f);
                ev.Use();
            }
        }

        void InitStyles()
        {
            var p = ArchiveTheme.P;
            _h = UIKit.Colored(UIKit.H2, p.Teal);
            _b = UIKit.Colored(UIKit.Small, p.Ink); _b.wordWrap = true;
            _btn = UIKit.Btn; _tf = UIKit.Field;
        }

        void OnDestroy()
        {
            if (Stage != null) Stage.Dispose();
            BuddyLook.SetRaw(false);
        }
    }
}
