/*
 * Turns either a chosen seed's creature or a saved .pin source into one solid for printing, shows
 * that mesh on the stage in place of the gameplay figures, and writes it out as a binary STL.
 * Update runs once per frame. It keeps the seed valid, hides or restores the figures, starts a
 * delayed forge when _forgeAt comes due, and hands a finished result to Finish on the main thread.
 * The forge itself runs on a worker thread, which passes its result back only through the volatile
 * _done field. DrawPanel edits the PrintKnobs; any change clamps them, saves them as JSON and
 * schedules a re-forge. Headless runs the same capture, forge and save for a comma-separated seed
 * list and logs a pass/fail tally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Buddies.Body;
using Buddies.Body.Print;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Lab
{
    // =====================================================================
    // PRINT: the creature as ONE watertight solid for the 3D printer.
    // A page of the Style Lab: pick a seed or a saved .pin source, forge it
    // off the main thread, show it, and save it as a binary STL.
    // =====================================================================
    sealed class LabPrint
    {
        /// <summary>
        /// Seconds to wait after a knob edit. Each edit calls Invalidate(DELAY), which pushes
        /// _forgeAt later, so dragging a slider gives one forge after it rests rather than one per
        /// frame.
        /// </summary>
        public const float DELAY = 0.8f;     // decide quiet, then forge once

        readonly StyleLabApp _app;
        readonly LabBuddy _lab;

        /// <summary>
        /// Null means the seed's buddy is captured live; otherwise it holds the full path of a .pin
        /// file that PrintInputIO reads.
        /// </summary>
        internal string Source;              // null = forge the seed's own buddy; else a .pin from sources
        /// <summary>
        /// Parallel lists: _sources[i] is a full path and _srcNames[i] its display label. They stay
        /// null until DrawPanel first calls ListSources.
        /// </summary>
        List<string> _sources, _srcNames;    // the source ledger, newest first

        /// <summary>
        /// Last and LastSeed are the newest finished result and the label it was forged for.
        /// Comparing LastSeed with Shown tells whether the displayed model belongs to the current
        /// pick.
        /// </summary>
        internal PrintResult Last;
        internal string LastSeed;
        /// <summary>
        /// True while the page is on and the print model stands in for the creatures. Its flips
        /// drive the one-time hide and restore work in Update.
        /// </summary>
        bool _shown;
        /// <summary>
        /// Non-null from Start until Finish clears it, which is what Busy reports. _done is written
        /// by the worker and read on the main thread, hence volatile.
        /// </summary>
        Thread _job;
        volatile PrintResult _done;
        PrintInput _jobIn;
        /// <summary>
        /// Copy of Shown taken when the forge starts, so LastSeed and the log name what was
        /// actually forged even if the pick changed meanwhile.
        /// </summary>
        string _jobSeed;

        /// <summary>
        /// Created on the first Show, reused for every later result, and destroyed in Dispose.
        /// </summary>
        GameObject _go;
        Mesh _mesh;
        Material _mat;
        Vector2 _scroll;

        internal bool Busy { get { return _job != null; } }

        /// <summary>
        /// Label width passed to every knob widget.
        /// </summary>
        const float LW = 150f;

        internal PrintKnobs K = new PrintKnobs();
        internal string Seed = "";
        string _srcTitle = "";
        /// <summary>
        /// Unscaled time at which a forge is due; -1 means none is pending. Time.unscaledTime keeps
        /// the countdown running when timeScale is zero.
        /// </summary>
        float _forgeAt = -1f;

        internal LabPrint(StyleLabApp app, LabBuddy lab)
        {
            _app = app;
            _lab = lab;
            // Loading here means the very first forge already uses the saved knobs.
            LoadKnobs();
        }

        /// <summary>
        /// STLs and the knob JSON go in this folder; the .pin sources go in its "sources"
        /// subfolder.
        /// </summary>
        internal static string Dir   { get { return Path.Combine(LabPaths.Lab, "prints"); } }
        internal static string SourceDir { get { return Path.Combine(Dir, "sources"); } }

        /// <summary>
        /// Both lists are recreated before the try, so a failed directory read still leaves them
        /// non-null (possibly empty) for DrawPanel.
        /// </summary>
        void ListSources()
        {
            _sources = new List<string>();
            _srcNames = new List<string>();
            try
            {
                Directory.CreateDirectory(SourceDir);
                var fi = new DirectoryInfo(SourceDir).GetFiles("*.pin");
                // The comparer takes b before a, which sorts newest write time first.
                Array.Sort(fi, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                foreach (var f in fi)
                {
                    // The label starts as the file name and becomes title, two spaces, then Sub
                    // when the pin has a title. A pin that throws on read is still listed, marked
                    // "(unreadable)", so it can be picked and its error seen at forge time.
                    var t = Path.GetFileNameWithoutExtension(f.Name);
                    try
                    {
                        var pin = PrintInputIO.Read(f.FullName);
                        if (!string.IsNullOrEmpty(pin.Title)) t = pin.Title + "  " + pin.Sub;
                    }
                    catch { t = t + " (unreadable)"; }
                    _sources.Add(f.FullName);
                    _srcNames.Add(LabText.Ascii(t));
                }
            }
            catch (Exception e) { _app.Say("print sources: " + e.Message, true); }
        }

        static string KnobFile { get { return Path.Combine(Dir, "print-knobs.json"); } }

        /// <summary>
        /// A missing file or a parse error leaves the defaults in K. A parsed object is clamped
        /// before it replaces K, so out-of-range values in an edited file land inside the slider
        /// ranges.
        /// </summary>
        void LoadKnobs()
        {
            try
            {
                if (File.Exists(KnobFile))
                {
                    var k = JsonUtility.FromJson<PrintKnobs>(File.ReadAllText(KnobFile));
                    if (k != null) { k.Clamp(); K = k; }
                }
            }
            catch (Exception e) { Debug.LogWarning("[LAB] print knobs unreadable, the defaults stand: " + LabText.Ascii(e.Message)); }
        }

        /// <summary>
        /// Writes pretty-printed JSON. A failure is reported through Say, never thrown.
        /// </summary>
        void SaveKnobs()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(KnobFile, JsonUtility.ToJson(K, true));
            }
            catch (Exception e) { _app.Say("print knobs not saved: " + e.Message, true); }
        }

        // ----- driven every frame -----
        internal void Update(bool on)
        {
            // on is whether the page is open. While on with a stage, the print takes over the
            // scene. When it turns off, the figures come back once. The _done check at the end
            // runs either way, so a forge that finishes after the page closes is still collected.
            var stage = _lab.Stage;
            if (on && stage != null)
            {
                var seeds = _lab.SeedList();
                if (Source == null)
                {
                    // If nothing is chosen yet or the chosen seed left the list, the first seed is
                    // picked and forged with no delay.
                    if (Seed.Length == 0 || !seeds.Contains(Seed))
                    {
                        Seed = seeds[0];
                        Invalidate(0f);
                    }
                }
                // the gameplay figure steps aside: the print is the creature now
                foreach (var c in stage.Creatures)
                {
                    // activeSelf is checked first so the per-frame pass skips SetActive calls on
                    // objects already hidden.
                    if (c.Fig != null && c.Fig.Space != null && c.Fig.Space.gameObject.activeSelf)
                        c.Fig.Space.gameObject.SetActive(false);
                    if (c.Shadow != null && c.Shadow.gameObject.activeSelf) c.Shadow.gameObject.SetActive(false);
                }
                if (_go != null && !_go.activeSelf) _go.SetActive(true);
                // First frame after opening: re-forge if there is no result or it belongs to
                // another label; otherwise only re-aim the camera at the existing mesh.
                if (!_shown)
                {
                    _shown = true;
                    if (Last == null || LastSeed != Shown) Invalidate(0f);
                    else Frame();
                }
                // Fires only when the deadline has passed and no job runs. A request made
                // mid-forge keeps _forgeAt set and starts on a later frame, once Finish has
                // cleared _job.
                if (_forgeAt > 0f && Time.unscaledTime >= _forgeAt && _job == null)
                {
                    _forgeAt = -1f;
                    Start();
                }
            }
            else if (_shown)
            {
                // On leaving, every figure and shadow is reactivated, the model is hidden, and the
                // camera frames the whole stage again.
                _shown = false;
                if (stage != null) foreach (var c in stage.Creatures)
                {
                    if (c.Fig != null && c.Fig.Space != null) c.Fig.Space.gameObject.SetActive(true);
                    if (c.Shadow != null) c.Shadow.gameObject.SetActive(true);
                }
                if (_go != null) _go.SetActive(false);
                if (stage != null) stage.FrameAll();
            }
            // Collected outside the on branch so a result is picked up whether or not the page is
            // open.
            if (_done != null) Finish();
        }

        /// <summary>
        /// Each call replaces the deadline, so the latest request wins. A delay of 0 forges on the
        /// next Update where the other conditions hold.
        /// </summary>
        internal void Invalidate(float delay) { _forgeAt = Time.unscaledTime + delay; }

        /// <summary>
        /// Label of the current pick: the source title set in Start, or the seed itself.
        /// </summary>
        string Shown { get { return Source != null ? _srcTitle : Seed; } }

        // ----- the forge, OFF the main thread -----
        void Start()
        {
            // The input is built here on the calling thread, and only PrintForge.Run moves to the
            // worker. If capture fails, no job starts, and since _forgeAt was already reset,
            // nothing retries until the next Invalidate.
            if (_lab.Stage == null) return;
            PrintInput inp;
            try { inp = Source != null ? PrintInputIO.Read(Source) : Capture(_app, _lab, Seed, K); }
            catch (Exception e)
            {
                _app.Say("PRINT: the " + (Source != null ? "source" : "capture") + " failed: " + e.Message, true);
                Debug.LogError("[LAB] print capture " + LabText.Ascii(e.ToString()));
                return;
            }
            // Uses the pin's title, or the file name when the title is empty.
            if (Source != null) _srcTitle = !string.IsNullOrEmpty(inp.Title) ? inp.Title : Path.GetFileNameWithoutExtension(Source);

            // Sets PrintForge's static MAXN before every interactive forge; Headless does not set
            // it.
            PrintForge.MAXN = 250000000L;
            _jobIn = inp;
            _jobSeed = Shown;
            // The worker gets its own copy, so slider edits made during the forge cannot change
            // the knobs it is reading.
            var k = K.Clone();
            // A background thread does not keep the process alive at exit. The delegate's only
            // output is the write to _done.
            _job = new Thread(delegate () { _done = PrintForge.Run(inp, k); }) { IsBackground = true, Name = "print-forge" };
            _job.Start();
        }

        void Finish()
        {
            // Clearing _done and _job first drops Busy, so a pending _forgeAt can start on the
            // next frame. A failed result still becomes Last, which makes DrawPanel show its
            // summary and SaveStl refuse it.
            var r = _done;
            _done = null; _job = null;
            Last = r;
            LastSeed = _jobSeed;
            Debug.Log("[LAB] print " + LabText.Ascii(_jobSeed) + ": " + LabText.Ascii(PrintForge.Summary(r)));
            if (r.Error == null) Show(r);
            else _app.Say("PRINT: the forge failed -- " + r.Error, true);
            _ = _forgeAt;
        }

        // ----- the surface out -----
        void Show(PrintResult r)
        {
            // Built once under the stage's parent. A scale of -1 on every axis turns the model
            // through the origin. UInt32 indices let the mesh exceed 65535 vertices.
            if (_go == null)
            {
                _go = new GameObject("print-model");
                _go.transform.SetParent(_lab.Stage.Parent, false);
                _go.transform.localScale = new Vector3(-1f, -1f, -1f);
                _mesh = new Mesh { name = "print", indexFormat = IndexFormat.UInt32, hideFlags = HideFlags.DontSave };
                var mf = _go.AddComponent<MeshFilter>();
                mf.sharedMesh = _mesh;
                _mat = new Material(BuddyLook.Shader("Clay"));
                // a neutral grey
                _mat.SetVector("_Color", new Vector4(0.42f, 0.43f, 0.45f, 1f));
                var mr = _go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;       // it IS the subject
            }
            // Model is a flat x,y,z float array, so 30 floats give 10 vertices. Tri holds indices
            // into that vertex array.
            var n = r.Model.Length / 3;
            var v = new Vector3[n];
            for (int i = 0; i < n; i++) v[i] = new Vector3(r.Model[i * 3], r.Model[i * 3 + 1], r.Model[i * 3 + 2]);
            // Clearing first stops old triangles from pointing past a shorter new vertex array
            // when the vertices are replaced.
            _mesh.Clear();
            _mesh.vertices = v;
            _mesh.triangles = r.Tri;
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
            // The active state follows _shown, so a result that lands after the page closed
            // updates the mesh but stays hidden.
            _go.SetActive(_shown);
            Frame();
        }

        /// <summary>
        /// Aims at the bounds centre. The radius is the larger of width and height times 1.3, plus
        /// 1.5; for bounds 2 wide and 4 high that is 4 × 1.3 + 1.5 = 6.7. Depth is ignored.
        /// </summary>
        void Frame()
        {
            if (_mesh == null || _lab.Stage == null) return;
            var b = _mesh.bounds;
            _lab.Stage.CamTarget = b.center;
            _lab.Stage.CamRadius = Mathf.Max(b.size.x, b.size.y) * 1.3f + 1.5f;
        }

        internal void Dispose()
        {
            if (_go != null) UnityEngine.Object.Destroy(_go);
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
        }

        // ----- capture: the ledger's loose parts print as plain
        //       solids, named in the log -----
        internal static PrintInput Capture(StyleLabApp app, LabBuddy lab, string seed, PrintKnobs K)
        {
            // PrintCapture fills this list with the names of parts it prints as plain solids, and
            // they are logged only when there are any.
            var loose = new System.Collections.Generic.List<string>();
            var pin = PrintCapture.Capture(app.Kit, lab.Tune, lab.Anim, lab.Fx, lab.Preview,
                seed, loose, null);
            if (loose.Count > 0) Debug.Log("[LAB] print: parts printed as plain solids: " + LabText.Ascii(string.Join(", ", loose.ToArray())));
            return pin;
        }

        // one STL per click, named by seed and time so the sizing tests stack up
        internal string SaveStl()
        {
            // Refuses when nothing has been forged, the forge failed, or the solid is not
            // watertight. Returns the written path, or null.
            if (Last == null || Last.Error != null) { _app.Say("nothing forged yet", true); return null; }
            if (!Last.Watertight)
            {
                _app.Say("REFUSED: the solid is not watertight (" + PrintForge.Summary(Last) + ") -- nothing written", true);
                return null;
            }
            try
            {
                Directory.CreateDirectory(Dir);
                // File name: the ASCII seed with spaces and invalid characters turned to
                // underscores, cut to 40 characters, then a dash and LabDisk.Stamp(). For example,
                // "Big Fox" becomes "Big_Fox-" plus the stamp plus ".stl".
                var seed = LabText.Ascii(LastSeed).Replace(' ', '_');
                foreach (var c in Path.GetInvalidFileNameChars()) seed = seed.Replace(c, '_');
                if (seed.Length > 40) seed = seed.Substring(0, 40);
                var f = Path.Combine(Dir, seed + "-" + LabDisk.Stamp() + ".stl");
                // The header text is the forged label, then the current knob height to one decimal
                // and cell size to two decimals.
                PrintForge.WriteStl(f, Last,
                    LastSeed + " " + K.heightMm.ToString("0.0") + "mm " + K.voxelMm.ToString("0.00") + "mm");
                _app.Say("STL saved (" + LabText.Bytes(new FileInfo(f).Length) + "): " + f, false);
                return f;
            }
            catch (Exception e) { _app.Say("STL not saved: " + e.Message, true); return null; }
        }

        // ----- the page -----
        internal void DrawPanel()
        {
            // IMGUI code, run on every GUI event. Seed labels longer than 14 characters show their
            // first 12 followed by "..".
            var seeds = _lab.SeedList();
            GUILayout.BeginHorizontal();
            GUILayout.Label("SEED", LabStyle.Head, GUILayout.Width(44));
            foreach (var s in seeds)
                if (LabGui.Pick(s == Seed, s.Length > 14 ? s.Substring(0, 12) + ".." : s, GUILayout.Height(24)))
                { Seed = s; Invalidate(0f); }
            GUILayout.EndHorizontal();

            // One snapshot of Last is used for the whole draw.
            var r = Last;

            // Sources are listed lazily on the first draw; REFRESH lists them again.
            if (_sources == null) ListSources();
            GUILayout.BeginHorizontal();
            GUILayout.Label("SOURCE", LabStyle.Head, GUILayout.Width(60));
            if (LabGui.Pick(Source == null, "THE SEED", GUILayout.Height(22))) { Source = null; Invalidate(0f); }
            if (GUILayout.Button(new GUIContent("REFRESH", "read StyleLab\\prints\\sources again (tools/print/pull_sources.py fills it from the phone)"), LabStyle.Btn, GUILayout.Height(22))) ListSources();
            GUILayout.EndHorizontal();
            // Only the first 24 entries, which are the newest, get buttons.
            for (int i = 0; i < _sources.Count && i < 24; i++)
                if (LabGui.Pick(Source == _sources[i], _srcNames[i], GUILayout.Height(22)))
                { Source = _sources[i]; Invalidate(0f); }
            if (_sources.Count == 0)
                GUILayout.Label("no print sources yet -- open a buddy's 3D PRINT on the phone, then run tools\\print\\pull_sources.py", LabStyle.Small);

            // Shows busy, not forged, or the summary. The summary is prefixed with LastSeed in
            // parentheses when the result belongs to a different label than the one picked. The
            // Value style is used only for a watertight result while idle.
            GUILayout.Label(Busy ? "forging " + Shown + " ..." :
                (r == null ? "not forged yet" : (LastSeed != Shown ? "(" + LastSeed + ")  " : "") + PrintForge.Summary(r)),
                Wrap((r != null && r.Watertight && !Busy) ? LabStyle.Value : LabStyle.LabelOn));
            // the printability receipt: watertight AND on its feet
            if (r != null && r.Error == null && !Busy)
            {
                // Watertight: mentions any struts. Otherwise it lists the shell count when it is
                // not exactly one, and the open-edge count when there are any.
                GUILayout.Label(r.Watertight
                    ? "ONE PIECE, WATERTIGHT: every edge closed, one shell" + (r.Struts > 0 ? ", " + r.Struts + " strut(s) tie loose parts on" : "") + "  -- ready for the slicer"
                    : "NOT printable yet: " + (r.Shells != 1 ? r.Shells + " shells " : "") + (r.OpenEdges > 0 ? r.OpenEdges + " open edges" : ""),
                    r.Watertight ? LabStyle.Small : LabStyle.LabelOn);
                // The stand line is highlighted when it begins with "STANDS" or "on its".
                if (r.Stand.Length > 0)
                    GUILayout.Label(r.Stand, Wrap(r.Stand.StartsWith("STANDS", StringComparison.Ordinal) || r.Stand.StartsWith("on its", StringComparison.Ordinal) ? LabStyle.Value : LabStyle.LabelOn));
                foreach (var n in r.Notes) GUILayout.Label(n, LabStyle.Small);
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("SAVE STL", "write the solid as a binary STL in millimetres (Z up) to StyleLab\\prints -- only when it is watertight"), LabStyle.BtnPri, GUILayout.Height(26))) SaveStl();
            if (GUILayout.Button(new GUIContent("FORGE NOW", "re-forge this seed now"), LabStyle.Btn, GUILayout.Height(26))) Invalidate(0f);
            if (GUILayout.Button(new GUIContent("OPEN FOLDER", "StyleLab\\prints in Explorer"), LabStyle.Btn, GUILayout.Height(26)))
            {
                try { Directory.CreateDirectory(Dir); System.Diagnostics.Process.Start("explorer.exe", "\"" + Dir + "\""); }
                catch (Exception e) { _app.Say(e.Message, true); }
            }
            // Fresh defaults are saved at once and forged with no delay.
            if (GUILayout.Button(new GUIContent("DEFAULTS", "every print knob back to its default"), LabStyle.Btn, GUILayout.Height(26)))
            { K = new PrintKnobs(); SaveKnobs(); Invalidate(0f); }
            GUILayout.EndHorizontal();

            // def supplies each widget's reset value.
            var def = new PrintKnobs();
            // Collects every widget's changed flag. |= evaluates every call, so all widgets are
            // drawn even after one has reported a change.
            bool any = false;

            Head("SIZE + DETAIL");
            any |= F("print.h", "height (mm)", "the print's height: 50.8 mm = 2 inches (the slicer can still scale it)", ref K.heightMm, 15f, 120f, def.heightMm);
            any |= F("print.v", "detail (mm)", "the solid's cell size: smaller = finer + slower (0.15-0.25 for a 2 inch print)", ref K.voxelMm, 0.1f, 0.6f, def.voxelMm);
            any |= I("print.s", "smoothing", "smoothing passes over the surface (0 = the raw cells)", ref K.smooth, 0, 12, def.smooth);

            Head("FUR");
            any |= B("print.fur", "fur on", "the coat as thick tufts (off = the bare body)", ref K.fur, def.fur);
            any |= F("print.fl",  "length x", "x the seed's own coat length", ref K.furLen, 0.2f, 2.5f, def.furLen);
            any |= F("print.ft",  "thickness x", "x the tuft's thickness -- thicker clumps print stronger and read better small", ref K.furThick, 0.4f, 2.5f, def.furThick);
            any |= F("print.fd",  "density x", "x the tufts per area", ref K.furDensity, 0.2f, 2.5f, def.furDensity);
            any |= F("print.fdr", "droop x", "x the seed's droop (how the tufts hang)", ref K.furDroop, 0f, 3f, def.furDroop);
            any |= F("print.fc",  "face clear (deg)", "no fur within this cone around the face", ref K.faceClear, 0f, 120f, def.faceClear);

            Head("THE GRAIN (v48.2)");
            any |= I("print.coat", "coat (2 / 3)", "3 = THE GRAIN: the coat the genes pick (locks / carved strands / spikes / a ruff); 2 = v42's even tufts", ref K.coat, 2, 3, def.coat);
            any |= F("print.fv",  "variation x", "x the coat's length + density changes over the body (regions, the seeded field)", ref K.furVar, 0f, 3f, def.furVar);
            any |= F("print.fk",  "clumping x", "x how far the lock tips gather into clumps", ref K.furClump, 0f, 3f, def.furClump);
            any |= F("print.fm",  "combing x", "x the crown whorl, the spine's part, the cowlicks", ref K.furComb, 0f, 3f, def.furComb);
            any |= F("print.fp",  "pattern x", "x the coat pattern on the print (raised patches; longer locks in the pattern)", ref K.furPattern, 0f, 3f, def.furPattern);
            any |= B("print.fpt", "fur on parts", "ear tufts, the tail's brush, the legs' cuffs", ref K.furParts, def.furParts);
            any |= F("print.sw",  "strand (mm)", "a sleek coat's carved strand: its width", ref K.strandMm, 0.2f, 1.5f, def.strandMm);
            any |= F("print.sd",  "strand depth (mm)", "a sleek coat's carved strand: its depth", ref K.strandDepthMm, 0f, 1.2f, def.strandDepthMm);
            any |= B("print.dt",  "detail", "the species' detail in relief: scars, horn bands, claws, pads, lashes, the iris collar", ref K.detail, def.detail);
            any |= F("print.scd", "scar depth (mm)", "a scar's groove", ref K.scarDepthMm, 0f, 1.5f, def.scarDepthMm);
            any |= F("print.pad", "pads (mm)", "a paw pad stands at least this far off the paw", ref K.padMm, 0f, 1.5f, def.padMm);
            any |= I("print.pl",  "base (0/1/2)", "0 = AUTO (only when it would tip), 1 = ROUND, 2 = THE NAME PLATE (a source's name + GEN + id engraved)", ref K.plate, 0, 2, def.plate);
            any |= F("print.plt", "plate text (mm)", "the name line's height at 50 mm (it scales with the size)", ref K.plateTextMm, 1.5f, 8f, def.plateTextMm);
            any |= F("print.pld", "plate depth (mm)", "the letters' depth", ref K.plateDepthMm, 0.2f, 1.2f, def.plateDepthMm);

            Head("FACE");
            any |= I("print.em",  "eye marks (0/1)", "0 = RAISED (the game's iris + pupil as layers), 1 = ENGRAVED (an iris ring + a pupil dimple)", ref K.eyeMarks, 0, 1, def.eyeMarks);
            any |= F("print.eg",  "iris ring (mm)", "the iris ring's width", ref K.grooveMm, 0.1f, 1.5f, def.grooveMm);
            any |= F("print.ed",  "ring depth (mm)", "the iris ring's depth", ref K.eyeDepthMm, 0.05f, 1.5f, def.eyeDepthMm);
            any |= F("print.pd",  "pupil depth (mm)", "the pupil dimple's depth", ref K.pupilDepthMm, 0.05f, 2f, def.pupilDepthMm);
            any |= B("print.mc",  "mouth engraved", "the mouth cut in (off = raised as drawn)", ref K.mouthCarve, def.mouthCarve);
            any |= F("print.md",  "mouth depth (mm)", "how deep the mouth's cut runs", ref K.mouthDepthMm, 0f, 2f, def.mouthDepthMm);
            any |= F("print.mw",  "mouth width x", "x the mouth groove's width", ref K.mouthWidth, 0.4f, 3f, def.mouthWidth);
            any |= F("print.cp",  "cheeks x", "x the cheeks' size", ref K.cheekPuff, 0.3f, 2f, def.cheekPuff);
            any |= F("print.ci",  "cheeks in (mm)", "move the cheeks toward the head's centre (less poking out); minus = out", ref K.cheekInMm, -2f, 8f, def.cheekInMm);
            any |= F("print.cu",  "cheeks up (mm)", "move the cheeks up the face (minus = down)", ref K.cheekUpMm, -3f, 3f, def.cheekUpMm);
            any |= F("print.bt",  "brows x", "x the brows' size", ref K.browThick, 0.5f, 3f, def.browThick);
            any |= F("print.bi",  "brows in (mm)", "move the brows toward the head (less poking out); minus = out", ref K.browInMm, -2f, 4f, def.browInMm);
            any |= F("print.bd",  "brows down (mm)", "move the brows down onto the eyes (minus = up)", ref K.browDownMm, -3f, 3f, def.browDownMm);
            any |= F("print.hr",  "heart relief (mm)", "the chest heart stands this far off the body", ref K.heartReliefMm, 0f, 3f, def.heartReliefMm);
            any |= F("print.hs",  "heart size x", "x the heart's size", ref K.heartSize, 0.3f, 2.5f, def.heartSize);

            Head("STRENGTH + ONE PIECE");
            any |= F("print.mw", "min wall (mm)", "a thin part (brows, ears, horns, fur tips) is at least this thick", ref K.minWallMm, 0.3f, 3f, def.minWallMm);
            any |= F("print.br", "bridge gaps (mm)", "parts closer than this fuse together", ref K.bridgeMm, 0f, 3f, def.bridgeMm);
            any |= F("print.se", "seat (mm)", "a face part / ear / horn grows a root up to this far into the head", ref K.seatMm, 0f, 6f, def.seatMm);
            any |= F("print.st", "strut (mm)", "the thickness of a strut that ties a still-loose piece on", ref K.strutMm, 0.6f, 4f, def.strutMm);

            Head("STAND + BASE");
            any |= F("print.so", "flat sole (mm)", "the flat underside: cut this far up from the feet's lowest point -- hair hanging lower is trimmed level so it stands", ref K.soleMm, 0f, 3f, def.soleMm);
            any |= B("print.ab", "auto base", "add a base by itself when the centre of mass is not safely over the footprint (it would tip)", ref K.autoBase, def.autoBase);
            any |= B("print.bo", "base always", "always a round base under the feet (else only when it would tip, with auto base)", ref K.baseOn, def.baseOn);
            any |= F("print.bh", "base height (mm)", "the base's thickness", ref K.baseMm, 0.5f, 8f, def.baseMm);
            any |= F("print.bm", "base margin (mm)", "how far the base reaches past the figure", ref K.baseMarginMm, 0f, 15f, def.baseMarginMm);

            // At most once per draw: clamp, save, then the delayed re-forge.
            if (any) { K.Clamp(); SaveKnobs(); Invalidate(DELAY); }
        }

        // ----- one CI seed, end to end -----
        internal IEnumerator Headless(string seeds)
        {
            // a couple of frames first, so the seed catalogue is built
            // before the first print walks it
            yield return null;
            yield return null;
            // Each non-empty trimmed seed is captured, forged on a thread polled once per frame,
            // logged, and saved if watertight. n counts seeds tried and ok counts STLs written. A
            // capture failure adds to n but not ok, so "a, ,b" gives n = 2.
            int ok = 0, n = 0;
            foreach (var s0 in seeds.Split(','))
            {
                var s = s0.Trim();
                if (s.Length == 0) continue;
                n++;
                PrintInput pin;
                try { pin = Capture(_app, _lab, s, K); }
                catch (Exception e) { Debug.LogError("[LAB] print " + LabText.Ascii(s) + " capture FAILED: " + LabText.Ascii(e.Message)); continue; }
                PrintResult r = null;
                // The worker writes the local r, and the loop below yields a frame while the
                // thread is alive.
                var t = new Thread(delegate () { r = PrintForge.Run(pin, K.Clone()); }) { IsBackground = true };
                t.Start();
                while (t.IsAlive) yield return null;
                // Set so that SaveStl writes this result under this seed's name.
                Last = r;
                LastSeed = s;
                Debug.Log("[LAB] print " + LabText.Ascii(s) + ": " + LabText.Ascii(PrintForge.Summary(r)) + "  parts " + pin.Parts.Count + "  eyes " + pin.Eyes.Count + (pin.Heart != null ? "  heart" : ""));
                foreach (var note in r.Notes) Debug.Log("[LAB] print " + LabText.Ascii(s) + "   " + LabText.Ascii(note));
                // ok rises only when SaveStl returns a path.
                if (r.Watertight && SaveStl() != null) ok++;
                yield return null;
            }
            // PASS needs ok == n, which an empty list (0 == 0) also meets.
            Debug.Log("[LAB] print headless: " + ok + " / " + n + " watertight + saved" + (ok == n ? "  PASS" : "  FAIL"));
        }

        // ----- widgets -----
        static readonly Dictionary<GUIStyle, GUIStyle> _wrap = new Dictionary<GUIStyle, GUIStyle>();
        /// <summary>
        /// Caches one word-wrapping copy per source style, so a new GUIStyle is not built on every
        /// GUI event.
        /// </summary>
        static GUIStyle Wrap(GUIStyle st)
        {
            GUIStyle w;
            if (!_wrap.TryGetValue(st, out w)) { w = new GUIStyle(st) { wordWrap = true }; _wrap[st] = w; }
            return w;
        }

        /// <summary>
        /// Space, then a group label heading the knobs that follow.
        /// </summary>
        static void Head(string t) { GUILayout.Space(6); GUILayout.Label(t, LabStyle.Group, GUILayout.Height(22)); }
        static bool F(string key, string l, string tip, ref float v, float lo, float hi, float d)
        { return LabGui.Float(key, new GUIContent(l, tip), ref v, lo, hi, d, LW); }
        static bool I(string key, string l, string tip, ref int v, int lo, int hi, int d)
        { return LabGui.Int(key, new GUIContent(l, tip), ref v, lo, hi, d, LW); }
        static bool B(string key, string l, string tip, ref bool v, bool d)
        { return LabGui.Bool(key, new GUIContent(l, tip), ref v, d, LW); }
    }
}
