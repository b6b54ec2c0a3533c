/*
 * Builds a side-by-side comparison sheet of the baked and the working buddy look for every seed in
 * the buddy's seed list, saves it as a PNG and shows it in the viewport. Run starts the Render
 * coroutine on the app. Render makes four temporary stages (baked/working × day/night), shoots
 * each creature from two angles into one render texture, and adds bloom on the CPU when asked. It
 * copies each shot into a single Color32 buffer, then draws the text and writes the file.
 * DrawViewport shows the resulting _sheet using the zoom and pan state held in _zoom and _pan, and
 * Dispose frees the sheet and the bloom material.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Buddies.Body;
using Buddies.Body.Kit;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;

namespace Buddies.Lab
{
    /// <summary>
    /// The judge sheet.  It is rendered far from the island with the real stage, the real look
    /// code and the real figure.  Each seed is built with the baked look and with the working
    /// look, shot from the front and at three-quarter, by day and by night.  The shots are read
    /// back into grid cells.  A bridge line goes above each row: seed, archetype, archetype %,
    /// type mix, resolved rH and bucket.  That way the 3D result can be read against the text.
    /// The sheet is saved as a PNG and shown, zoomable, in the viewport.
    /// </summary>
    internal sealed class LabCompare : IDisposable
    {
        readonly StyleLabApp _app;
        Texture2D _sheet;
        bool _showing;
        bool _busy;
        /// <summary>
        /// Zero or less means "fit to the area"; any positive value is a fixed
        /// pixels-per-sheet-pixel scale, clamped by the wheel to at most 4.
        /// </summary>
        float _zoom;
        /// <summary>
        /// Screen offset of the sheet's centre from the centre of the viewing area, in GUI pixels.
        /// </summary>
        Vector2 _pan;
        static readonly Color32 BG = new Color32(8, 18, 32, 255);
        static readonly Color32 INK = new Color32(228, 238, 252, 255);
        static readonly Color32 DIM = new Color32(159, 187, 230, 255);
        static readonly Color32 TEAL = new Color32(57, 216, 224, 255);
        static readonly Color32 GOLD = new Color32(205 + 50, 150 + 44, 0 + 63, 255);
        static readonly Color32 AMBER = new Color32(205 + 50, 140 + 40, 60 + 24, 255);
        static readonly Color32 BOX = new Color32(4, 10, 20, 190);
        static readonly Color32 LINE = new Color32(43, 90, 146, 255);
        Material _fx;                // the bloom passes over the raw 3D buffer
        string _path = "";
        /// <summary>
        /// Shown in the toolbar: the saved path, or the reason the save failed.
        /// </summary>
        string _note = "";

        public LabCompare(StyleLabApp app)
        {
            _app = app;
        }

        public bool Showing => _showing;
        public bool Busy => _busy;

        const int C = 280;           // raw 3D cell
        const int P = 4;             // MSAA samples
        const int G = 14;            // gap between columns
        const int M = 16;            // page margin
        /// <summary>
        /// Title band: the title at y 12, the baked line at 44, the working line at 66, then the
        /// column headers at HEAD + 6.
        /// </summary>
        const int HEAD = 92;
        const int COLH = 30;
        /// <summary>
        /// Band above each row's cells that holds the bridge line, drawn at its top + 8.
        /// </summary>
        const int STRIP = 30;
        const int ROWGAP = 14;       // empty pixels under each row

        public void Run()
        {
            if (_busy) return;
            // A new render needs the live stage (for pose, night and tune) and the kit to build
            // probe stages from.
            if (_app.Buddy.Stage == null || _app.Kit == null) { _app.Say("the buddies are not built yet", true); return; }
            // Set before the coroutine so the viewport switches at once and shows "rendering" or
            // the previous sheet while it runs.
            _showing = true;
            _app.StartCoroutine(Render());
        }

        public void Close() { _showing = false; }

        IEnumerator Render()
        {
            _busy = true;
            _app.Say("rendering the judge sheet ... (baked + working, front + 3/4, day + night)");
            // Yields one frame so the status message can appear before the heavy work starts.
            yield return null;

            var b = _app.Buddy;
            var seeds = b.SeedList();
            var baked = LabDisk.BakedTune(out var bst);
            var work = new BuddyTuneFile { form = b.Tune.Clone(), anim = b.Anim.Clone(), fx = b.Fx.Clone(), name = b.WorkingName };
            var pose = b.Stage.Pose;
            var preview = b.Preview;
            var motesBucket = b.MotesBucket;
            int n = seeds.Count;
            // Each of the four column groups is 578 wide: two cells of C plus a 4-pixel seam
            // (564), then the gap G; the last gap is dropped. With C = 280 that gives W = 16 +
            // 2312 − 14 + 16 = 2330.
            int W = M + 4 * 578 - G + M;
            // Each row takes STRIP + C + ROWGAP = 324 pixels, so three seeds give H = 92 + 30 +
            // 972 + 16 = 1110.
            int H = HEAD + COLH + n * (C + STRIP + ROWGAP) + M;
            var px = new Color32[W * H];
            for (int i = 0; i < px.Length; i++) px[i] = BG;

            // the bloom passes, built on the look's own shader
            if (_fx == null)
            {
                _fx = new Material(BuddyLook.Shader("Fx")) { hideFlags = HideFlags.HideAndDontSave };
            }
            // far away from the island and the game's own buddies
            var root = new GameObject("lab-compare").transform;
            root.position = new Vector3(0f, 0f, 5000f);
            var camGo = new GameObject("lab-compare-cam");
            var cam = camGo.AddComponent<Camera>();
            cam.enabled = false;                                          // renders only when asked
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.allowHDR = false;
            cam.allowMSAA = true;
            // int.MaxValue sets bits 0–30, so every layer except layer 31 is drawn.
            cam.cullingMask = int.MaxValue;
            var rt = new RenderTexture(C, C, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { antiAliasing = P, name = "lab-compare-raw" };
            rt.Create();
            // Quarter-size bloom buffers: 280 >> 2 = 70, never smaller than 8.
            int bw = Mathf.Max(8, C >> 2), bh = Mathf.Max(8, C >> 2);
            var b1 = new RenderTexture(bw, bh, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { filterMode = FilterMode.Bilinear, name = "lab-compare-b1" };
            var b2 = new RenderTexture(bw, bh, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { filterMode = FilterMode.Bilinear, name = "lab-compare-b2" };
            b1.Create(); b2.Create();
            var readTex = new Texture2D(C, C, TextureFormat.RGBA32, false, true);
            var bloomTex = new Texture2D(bw, bh, TextureFormat.RGBA32, false, true);
            var rows = new string[n];

            string error = null;
            int step = 0;
            // Four passes in total (side × light). After the first failure, the error check stops
            // both loops, but the sheet is still composed with whatever cells were filled.
            for (int side = 0; side < 2 && error == null; side++)
            {
                var tf = side == 0 ? baked : work;
                for (int light = 0; light < 2 && error == null; light++)
                {
                    bool night = light == 1;
                    step++;
                    Buddies.Body.BuddyStage probe = null;
                    // The yield sits after the try/catch/finally, because C# does not allow yield
                    // return inside a try block that has a catch clause.
                    try
                    {
                        // immediate build, no idle life: every cell is a still frame
                        probe = new Buddies.Body.BuddyStage(_app.Kit, root)
                        { Immediate = true, Night = night, IdleLife = false, Tune = tf.form, Anim = tf.anim, Fx = tf.fx, Pose = pose };
                        probe.Preview = preview;
                        probe.MotesPreview = true;   // motes on, as in the game
                        probe.MotesBucket = motesBucket;
                        probe.Build(seeds);
                        probe.Step(0.3);
                        BuddyLook.SetLights(night, true, tf.form.shade);
                        BuddyLook.SetRaw(true);
                        cam.backgroundColor = Buddies.Body.BuddyStage.Background(night).gamma;
                        for (int i = 0; i < probe.Creatures.Count && i < n; i++)
                        {
                            var c = probe.Creatures[i];
                            // Bridge lines are taken only in the first pass (baked, day); if that
                            // pass fails, the row falls back to its seed entry below.
                            if (side == 0 && light == 0) rows[i] = Bridge(c);
                            for (int view = 0; view < 2; view++)
                            {
                                // one framing for every cell: the same ground point and distance;
                                // view 0 is straight from the front, view 1 turns to three-quarter
                                // and looks down a little.
                                probe.CamTarget = new Vector3((float)c.Cx, -1.1f, 0f);
                                probe.CamRadius = 4.2f;
                                // View 1 turns 0.70 around and lowers phi by 0.25 from the front
                                // view's π/2.
                                probe.CamTheta = view == 0 ? 0f : 0.70f;
                                probe.CamPhi = view == 0 ? 1.5707964f : 1.3207964f;
                                probe.PlaceCamera(cam);
                                cam.targetTexture = rt;
                                cam.aspect = 1f;
                                cam.Render();
                                var cell = Read(rt, readTex);
                                // Bloom is applied only when the tune has polish on and a positive
                                // intensity; otherwise the raw MSAA shot is used as it is.
                                if (tf.fx.polish && tf.fx.bloomIntensity > 0f)
                                {
                                    Bloom(rt, b1, b2, bloomTex, tf.fx, cell);
                                }
                                int col = light * 2 + view;
                                // Working, night, 3/4 view: col = 3, so x = 16 + 1734 + 284 =
                                // 2034, and the cell ends at 2314 = W − M.
                                int x = M + col * 578 + side * (C + 4);
                                // The cell starts below the row's STRIP band.
                                int yTop = HEAD + COLH + i * (C + STRIP + ROWGAP) + STRIP;
                                Put(px, W, H, x, yTop, cell, C, C);
                                LabFont.Tag(px, W, H, x + 4, yTop + 4, (side == 0 ? "BAKED " : "WORKING ") + (view == 0 ? "front " : "3/4 ") + (night ? "night" : "day"),
                                    side == 0 ? DIM : TEAL, BOX, 2);
                            }
                        }
                        cam.targetTexture = null;
                    }
                    catch (Exception e)
                    {
                        // Only the message is kept for the sheet; the full exception goes to the
                        // log.
                        error = e.Message;
                        Debug.LogError("[LAB] compare: " + LabText.Ascii(e.ToString()));
                    }
                    finally
                    {
                        // Each pass builds its own stage, so it is disposed whatever happened,
                        // before the next one is made.
                        if (probe != null) probe.Dispose();
                    }
                    _app.Say("rendering the judge sheet ... " + step + " / 4");
                    yield return null;
                }
            }

            // Hand the global look state back to the live 3D view.
            BuddyLook.SetLights(b.Stage.Night, true, b.Tune.shade);
            LabFont.Draw(px, W, H, M, 12, "A.R.C.H.I.V.E. STYLE LAB  -  JUDGE SHEET", TEAL, 3);
            // There are three cases: a readable baked preset (name and md5), a recorded preset
            // that could not be read, or nothing baked at all.
            string bakedLine = bst.Ok ? "BAKED: '" + bst.Name + "'  md5 " + bst.Entry.md5
                : bst.Problem != null ? "BAKED: PROBLEM (" + bst.Problem + ") -> the code defaults"
                : "BAKED: nothing baked -> the code defaults (today's look)";
            // An empty WorkingName means the working tune has never been saved under a name.
            string workName = b.WorkingName.Length > 0 ? "'" + b.WorkingName + "'" : "(not saved)";
            LabFont.Draw(px, W, H, M, 44, LabText.Ascii(bakedLine), DIM, 2);
            // The line turns amber when the working tune differs from the baked one.
            LabFont.Draw(px, W, H, M, 66, LabText.Ascii("WORKING: " + workName + (b.Unsaved ? " + unsaved changes" : "") +
                (b.ChangedVsBaked ? "" : "  (= baked)") + "   pose " + pose + "   polish " + (work.fx.polish ? "on" : "off") +
                (b.PreviewOn ? "   PREVIEW AS " + b.PreviewLine() + " (both sides, never baked)" : "") + (motesBucket != null ? "   motes as " + motesBucket : "") +
                "   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")),
                b.ChangedVsBaked ? AMBER : DIM, 2);
            for (int c = 0; c < 4; c++)
            {
                string[] cols = { "FRONT  -  DAY", "3/4  -  DAY", "FRONT  -  NIGHT", "3/4  -  NIGHT" };
                int x = M + c * 578;
                LabFont.Block(px, W, H, x, HEAD + 24, 578 - G, 2, LINE);
                // The title is centred over the column's 564-pixel width, with a rule at HEAD +
                // 24; the day columns are gold and the night columns teal.
                LabFont.Draw(px, W, H, x + (578 - G - LabFont.Width(cols[c], 2)) / 2, HEAD + 6, cols[c], c < 2 ? GOLD : TEAL, 2);
            }
            for (int i = 0; i < n; i++)
            {
                int y = HEAD + COLH + i * (C + STRIP + ROWGAP);
                // rows[i] is null when the first pass failed before reaching this creature.
                LabFont.Draw(px, W, H, M, y + 8, LabText.Ascii(rows[i] ?? seeds[i]), INK, 2);
            }
            if (error != null)
            {
                // The error tag goes near the sheet's bottom edge.
                LabFont.Tag(px, W, H, M, H - 40, "RENDER ERROR: " + LabText.Ascii(error), AMBER, BOX, 2);
            }

            // The previous sheet texture is released before it is replaced, so rendering again
            // does not pile up textures.
            if (_sheet != null) UnityEngine.Object.Destroy(_sheet);
            _sheet = new Texture2D(W, H, TextureFormat.RGBA32, false, false)
                { name = "lab-judge-sheet", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            _sheet.SetPixels32(px);
            _sheet.Apply(false);
            _zoom = 0f; _pan = Vector2.zero;   // a fresh sheet opens at fit
            try
            {
                // Failing to save still leaves the new sheet on screen; only the note and the
                // status change.
                Directory.CreateDirectory(LabPaths.Sheets);
                _path = Path.Combine(LabPaths.Sheets, "judge-" + LabDisk.Stamp() + ".png");
                File.WriteAllBytes(_path, _sheet.EncodeToPNG());
                _note = _path;
                _app.Say((error != null ? "judge sheet written WITH AN ERROR (" + error + "): " : "judge sheet saved: ") + _path, error != null);
            }
            catch (Exception e)
            {
                _note = "not saved: " + e.Message;
                _app.Say("judge sheet NOT saved: " + e.Message, true);
            }
            // Frees all temporary textures, buffers, the camera and the probe root made by this
            // run.
            UnityEngine.Object.Destroy(readTex);
            UnityEngine.Object.Destroy(bloomTex);
            rt.Release(); UnityEngine.Object.Destroy(rt);
            b1.Release(); UnityEngine.Object.Destroy(b1);
            b2.Release(); UnityEngine.Object.Destroy(b2);
            UnityEngine.Object.Destroy(camGo);
            UnityEngine.Object.Destroy(root.gameObject);
            // Clearing _busy lets Run and the RENDER AGAIN button work again.
            _busy = false;
        }

        /// <summary>
        /// Returns the text line above a row: seed, archetype name and number, archetype amount as
        /// a percent, type mix, rH and bucket. A null trait set gives arch −1 and 0%; a missing rig
        /// gives rH "?".
        /// </summary>
        static string Bridge(Buddies.Body.BuddyStage.Creature c)
        {
            var T = c.T;
            string rh = c.LastRig != null ? c.LastRig.rH.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "?";
            // For example, an archAmt of 0.456 rounds to 46%; rH always uses a dot and three
            // decimals whatever the machine's culture.
            return c.Seed + "  -  " + LabBuddy.ArchName(T) + " (arch " + (T != null ? T.archetype : -1) + ", " + (T != null ? Mathf.RoundToInt((float)T.archAmt * 100f) : 0) + "%)  -  " + (T != null ? LabBuddy.TypesLine(T) : "?") + "  -  rH " + rh + "  -  " + LabBuddy.BucketOf(c.Seed);
        }

        static Color32[] Read(RenderTexture rt, Texture2D into)
        {
            // The active render texture is saved and restored so callers keep their own render
            // target.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            into.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            into.Apply(false);
            RenderTexture.active = prev;
            // Rows come back bottom-up, which is why Put flips them.
            return into.GetPixels32();
        }

        /// <summary>
        /// The buddy's own bloom controls over one grid cell.  The raw buffer is prefiltered into
        /// the quarter-size buffer and blurred twice each way.  It is then added back over the
        /// cell with bilinear sampling, scaled by the bloom intensity.
        /// </summary>
        void Bloom(RenderTexture raw, RenderTexture b1, RenderTexture b2, Texture2D bloomTex, BuddyFx fx, Color32[] cell)
        {
            // Pass 0 cuts to the bright parts above the threshold and downsizes into b1 in the
            // same blit.
            _fx.SetFloat("_Threshold", fx.bloomThreshold);
            Graphics.Blit(raw, b1, _fx, 0);
            // Two rounds of a horizontal then a vertical blur; the second round doubles the
            // radius, and the result always ends in b1.
            for (int r = 0; r < 2; r++)
            {
                _fx.SetVector("_Dir", new Vector4(fx.bloomRadius * (1 + r), 0f, 0f, 0f));
                Graphics.Blit(b1, b2, _fx, 1);
                _fx.SetVector("_Dir", new Vector4(0f, fx.bloomRadius * (1 + r), 0f, 0f));
                Graphics.Blit(b2, b1, _fx, 1);
            }
            var bl = Read(b1, bloomTex);
            int bw = b1.width, bh = b1.height, cw = raw.width, ch = raw.height;
            float k = fx.bloomIntensity;
            for (int row = 0; row < ch; row++)
            {
                // Maps a cell row to the centre of the quarter-size grid. Row 0: 0.5/280·70 − 0.5
                // = −0.375, clamped to 0. Row 139: 34.875 − 0.5 = 34.375, so it blends rows 34 and
                // 35 with weight 0.375.
                float gy = Mathf.Clamp((row + 0.5f) / ch * bh - 0.5f, 0f, bh - 1f);
                int y0 = (int)gy, y1 = Mathf.Min(bh - 1, y0 + 1); float ty = gy - y0;
                for (int col = 0; col < cw; col++)
                {
                    float gx = Mathf.Clamp((col + 0.5f) / cw * bw - 0.5f, 0f, bw - 1f);
                    int x0 = (int)gx, x1 = Mathf.Min(bw - 1, x0 + 1); float tx = gx - x0;
                    var p00 = bl[y0 * bw + x0]; var p10 = bl[y0 * bw + x1]; var p01 = bl[y1 * bw + x0]; var p11 = bl[y1 * bw + x1];
                    float rr = Lerp2(p00.r, p10.r, p01.r, p11.r, tx, ty), gg = Lerp2(p00.g, p10.g, p01.g, p11.g, tx, ty), bb = Lerp2(p00.b, p10.b, p01.b, p11.b, tx, ty);
                    var c = cell[row * cw + col];
                    // The bloom is added per channel and scaled by k; alpha is forced opaque.
                    cell[row * cw + col] = new Color32(Add(c.r, rr, k), Add(c.g, gg, k), Add(c.b, bb, k), 255);
                }
            }
        }

        /// <summary>
        /// Bilinear blend of four samples: first across x on both rows, then between the two rows
        /// by ty.
        /// </summary>
        static float Lerp2(byte a, byte b, byte c, byte d, float tx, float ty)
        {
            float ab = a + (b - a) * tx, cd = c + (d - c) * tx;
            return ab + (cd - ab) * ty;
        }

        /// <summary>
        /// Rounds the sum and clamps it to 0–255, so a strong bloom saturates rather than wraps.
        /// </summary>
        static byte Add(byte raw, float bloom, float k) { return (byte)Mathf.Clamp(Mathf.RoundToInt(raw + bloom * k), 0, 255); }

        /// <summary>Copy a cell (cw x ch, rows bottom-up as read back) into the sheet buffer, whose
        /// row 0 is the BOTTOM, at x and yTop counted from the sheet's top.</summary>
        static void Put(Color32[] px, int w, int h, int x, int yTop, Color32[] cell, int cw, int ch)
        {
            for (int row = 0; row < ch; row++)
            {
                // Cell row ch − 1 (its top) lands on sheet row h − 1 − yTop, the yTop-th row from
                // the top; lower cell rows go further down. Rows and columns off the sheet are
                // skipped.
                int gy = h - 1 - (yTop + (ch - 1 - row));
                if (gy < 0 || gy >= h) continue;
                for (int col = 0; col < cw; col++)
                {
                    int gx = x + col;
                    if (gx < 0 || gx >= w) continue;
                    var c = cell[row * cw + col];
                    // Alpha is set opaque so the PNG has no see-through cells.
                    c.a = 255;
                    px[gy * w + gx] = c;
                }
            }
        }

        /// <summary>The sheet in the viewport: toolbar on top, then the sheet, wheel to zoom around
        /// the mouse, drag to pan.</summary>
        internal void DrawViewport(Rect vr)
        {
            LabStyle.Fill(vr, LabStyle.TexPage);
            GUILayout.BeginArea(new Rect(vr.x + 8f, vr.y + 6f, vr.width - 16f, 30f));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("BACK TO 3D", LabStyle.BtnPri, GUILayout.Width(110f), GUILayout.Height(26f)))
            {
                _showing = false;
                LabGui.Relayout();
            }
            if (GUILayout.Button("FIT", LabStyle.Btn, GUILayout.Width(50f), GUILayout.Height(26f)))
            {
                _zoom = 0f; _pan = Vector2.zero;
            }
            if (GUILayout.Button("100%", LabStyle.Btn, GUILayout.Width(60f), GUILayout.Height(26f)))
            {
                _zoom = 1f; _pan = Vector2.zero;
            }
            // RENDER AGAIN is greyed out while a render runs.
            GUI.enabled = !_busy;
            if (GUILayout.Button("RENDER AGAIN", LabStyle.Btn, GUILayout.Width(120f), GUILayout.Height(26f))) Run();
            GUI.enabled = true;
            if (GUILayout.Button("OPEN SHEETS FOLDER", LabStyle.Btn, GUILayout.Width(160f), GUILayout.Height(26f))) LabPaths.Open(LabPaths.Sheets);
            GUILayout.Label(_busy ? "rendering ..." : _note, LabStyle.Small, GUILayout.Height(26f));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            var area = new Rect(vr.x, vr.y + 40f, vr.width, vr.height - 40f);
            // Before the first render finishes there is nothing to draw but a message.
            if (_sheet == null)
            {
                GUI.Label(new Rect(area.x + 20f, area.y + 20f, 400f, 30f), _busy ? "rendering the judge sheet ..." : "no sheet yet", LabStyle.Head);
                return;
            }
            // The largest scale at which the whole sheet fits inside the area.
            float fit = Mathf.Min(area.width / _sheet.width, area.height / _sheet.height);
            float scale = _zoom <= 0f ? fit : _zoom;
            var ev = Event.current;
            if (area.Contains(ev.mousePosition))
            {
                if (ev.type == EventType.ScrollWheel)
                {
                    // Wheel down zooms out by 1/1.15, wheel up zooms in by 1.15; the result is
                    // kept between half the fit scale and 4.
                    float next = Mathf.Clamp(scale * (ev.delta.y > 0f ? 1f / 1.15f : 1.15f), fit * 0.5f, 4f);
                    var centre = new Vector2(area.x + area.width / 2f + _pan.x, area.y + area.height / 2f + _pan.y);
                    // The sheet point under the mouse, in sheet pixels from the sheet's centre.
                    var anchor = (ev.mousePosition - centre) / scale;
                    _zoom = next;
                    // Moves the centre so that the same sheet point stays under the mouse. For
                    // example, at scale 1 with the mouse 100 pixels right of the centre, zooming
                    // to 1.15 shifts the pan by 100 − 115 = −15.
                    _pan += ev.mousePosition - centre - anchor * next;
                    ev.Use();
                    scale = next;
                }
                else if (ev.type == EventType.MouseDrag)
                {
                    // Dragging moves the sheet by the mouse movement, at any scale.
                    _pan += ev.delta;
                    ev.Use();
                }
            }
            float sw = _sheet.width * scale, sh = _sheet.height * scale;
            // The sheet is centred in the area, then offset by the pan.
            var dst = new Rect(area.x + (area.width - sw) / 2f + _pan.x, area.y + (area.height - sh) / 2f + _pan.y, sw, sh);
            // The group clips the zoomed sheet to the area below the toolbar.
            GUI.BeginGroup(area);
            GUI.DrawTexture(new Rect(dst.x - area.x, dst.y - area.y, sw, sh), _sheet, ScaleMode.StretchToFill, false);
            GUI.EndGroup();
        }

        /// <summary>
        /// Only the sheet and the bloom material outlive a render; everything else is freed at the
        /// end of Render.
        /// </summary>
        public void Dispose()
        {
            if (_sheet != null) UnityEngine.Object.Destroy(_sheet);
            if (_fx != null) UnityEngine.Object.Destroy(_fx);
        }
    }
}
