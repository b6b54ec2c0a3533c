/*
 * Draws three Lab Evolution console views with IMGUI: the organ grid with its health bars, the
 * scrolling bar lists, and the brain hologram panel, whose offscreen rendering it also drives.
 * DriveBrain is ticked with a frame delta and redraws at most every 0.05 s. It renders the picked
 * life's brain through _holo into a Canvas2D and copies the result into a cached RenderTexture.
 * DrawBrainCanvas stretches that texture over the rect that DrawBrain or DrawBrainWide last
 * stored, then overlays text scaled from a logical space 560 units wide by _brLastH high. Setting
 * _brDrawT to 99 anywhere forces the next tick to redraw, and DisposeBrain frees the canvas and
 * texture.
 */
using System.Collections.Generic;
using Buddies.Evolution;
using Buddies.PeldeMex;
using Buddies.Evolution.View;
using Buddies.UI;
using UnityEngine;
using Organism = Buddies.Evolution.Organism;

namespace Buddies.Lab
{
    /// LAB: EVOLUTION — organs with short- and long-term health bars, and the HOLOGRAM — the
    /// selected life's brain as lobes, scroll to zoom, drag / swipe to swivel, double-tap to
    /// reset, any lobe can be picked.
    internal sealed partial class LabEvolution
    {
        /// <summary>
        /// One scroll offset serves every list DrawBars shows, so changing lists keeps the old
        /// offset.
        /// </summary>
        private Vector2 _conScroll;

        /// <summary>
        /// Built on first use and cached in _wrapConS; DrawBars wraps the hormone tab's age text
        /// with it.
        /// </summary>
        private GUIStyle _wrapCon => _wrapConS ?? (_wrapConS = new GUIStyle(LabStyle.Small) { wordWrap = true, clipping = TextClipping.Clip, fontSize = 12 });

        /// <summary>
        /// True only when the brain tab is open, wide mode is on, a vale view exists and a life is
        /// picked.
        /// </summary>
        private bool BrainWide => _con == ConTab.Brain && _brWideOn && _v != null && PickedLife != null;

        /// <summary>
        /// Lays cells out in three columns. When _grid holds more cells than ORGAN_GRID, a wide
        /// layout adds body-care buttons, uses fixed 50 px cells and puts the cells and the
        /// _hurtLines list beneath them in a scroll view. Negative grid entries draw the legend
        /// cell instead of an organ.
        /// </summary>
        private void DrawOrgans(Rect r)
        {
            _line.normal.textColor = LabStyle.Teal;
            GUI.Label(new Rect(r.x, r.y, r.width, 18f), _orgHead, _line);
            if (!_conBody)
            {
                GUI.Label(new Rect(r.x, r.y + 22f, r.width, 80f), _orgNote, LabStyle.Help);
                return;
            }
            bool wide = _grid.Length > ORGAN_GRID.Length;
            if (wide)
                DrawBodyCare(new Rect(r.x + r.width * 0.42f, r.y, r.width * 0.58f, 18f));
            float gap = 5f;
            // Three columns share the width less two gaps; wide mode also keeps 18 px for the
            // scrollbar, e.g. width 400 gives (400 - 18 - 10) / 3 = 124 px cells.
            float cw = (r.width - (wide ? 18f : 0f) - 2 * gap) / 3;
            // Rounds up, so 7 cells give (7 + 2) / 3 = 3 rows.
            int rows = (_grid.Length + 2) / 3;
            // The narrow layout fits six rows into what the header and footer leave, clamped to
            // 44–58 px; height 400 gives (400 - 42 - 25) / 6 ≈ 55.5.
            float ch = wide ? 50f : Mathf.Clamp((r.height - 20f - 22f - 5 * gap) / 6f, 44f, 58f);
            float ox = r.x, oy = r.y + 20f;
            float w = cw;
            if (wide)
            {
                // Content height covers every row, a 6 px spacer and 16 px per hurt line, so the
                // scroll reaches the last line.
                float total = rows * (ch + gap) + 6 + _hurtLines.Count * 16f;
                _orgScroll = GUI.BeginScrollView(new Rect(r.x, r.y + 20f, r.width, r.height - 42), _orgScroll,
                    new Rect(0, 0, r.width - 18, total));
                // Inside the scroll view positions are relative to its origin, not to r.
                ox = 0f;
                oy = 0f;
            }
            for (int i = 0; i < _grid.Length; i++)
            {
                // _orgCells is read with the same index as _grid, so it must be at least as long.
                var c = _orgCells[i];
                // i % 3 picks the column and i / 3 the row.
                var cr = new Rect(ox + (i % 3) * (w + gap), oy + (i / 3) * (ch + gap), w, ch);
                if (_grid[i] < 0)
                {
                    DrawKey(cr);
                    continue;
                }
                // Dead and absent organs share the dark background and dim name colour.
                Bx(cr, c.Dead || c.Absent ? CONT_DEAD : CONT_BG);
                Frame1(cr, c.Edge);
                if (c.HasSrc && !c.Dead)
                    Bx(new Rect(cr.x, cr.y, 3f, cr.height), c.FootHue); // a genome organ's edge mark
                _line.normal.textColor = c.Dead || c.Absent ? LabStyle.Dim2 : LabStyle.Ink;
                GUI.Label(new Rect(cr.x + 6, cr.y + 1, cr.width - 52, 16f), c.Name, _line);
                // The efficiency text is shown only for organs that are present and alive.
                if (!c.Absent && !c.Dead)
                {
                    _lineR.normal.textColor = c.Hue;
                    GUI.Label(new Rect(cr.xMax - 50, cr.y + 1, 44, 16f), c.Eff, _lineR);
                }
                float iw = cr.width - 12f;
                float by = cr.y + 19f;
                // Both tracks are drawn even for absent organs, so every cell keeps the same
                // shape.
                Bx(new Rect(cr.x + 6, by, iw, 8), BAR_BG);
                Bx(new Rect(cr.x + 6, by + MD_PROGRESS_S, iw, 5), BAR_BG);
                if (!c.Absent)
                {
                    // A dead organ gets a full dark short-term bar in place of its values.
                    if (c.Dead)
                        Bx(new Rect(cr.x + 6, by, iw, 8), new Color(0.16f, 0.17f, 0.2f, 1f));
                    else
                    {
                        // short-term = full battery bar; long-term = the thin bar beneath it
                        Bx(new Rect(cr.x + 6, by + 10, iw * Mathf.Clamp01(c.Ltl / 255f), 5), LabStyle.Mix(LabStyle.Teal, LabStyle.Deep, FX_FAIL_AT));
                        // Health values are on a 0–255 scale: Stl 128 fills 128 / 255 ≈ half the
                        // width, and the clamp keeps larger values inside the track.
                        Bx(new Rect(cr.x + 6, by, iw * Mathf.Clamp01((c.Stl / 255f)), 8), c.Hue);
                    }
                }
                _tiny.normal.textColor = c.FootHue;
                GUI.Label(new Rect(cr.x + 6, cr.y + ch - 17f, cr.width - MD_PROGRESS_S, 16f), c.Foot, _tiny);
            }
            if (wide)
            {
                // Hurt lines start 6 px below the last row of cells.
                float echoO = oy + rows * (ch + gap) + 6;
                for (int k = 0; k < _hurtLines.Count; k++)
                {
                    // The first hurt line is teal and the rest use the ink colour.
                    _tiny.normal.textColor = k == 0 ? LabStyle.Teal : LabStyle.Ink;
                    GUI.Label(new Rect(ox, echoO + k * 16f, r.width - 24, 16f), _hurtLines[k], _tiny);
                }
                GUI.EndScrollView();
            }
            _line.normal.textColor = LabStyle.Dim;
            // The note sits at the foot of the rect in both layouts, outside the scroll view.
            GUI.Label(new Rect(r.x, r.yMax - 20f, r.width, 18f), _orgNote, _line);
        }

        /// <summary>
        /// Draws six equal buttons across the strip, and a click runs tool index t on the selected
        /// resident. Nothing is drawn when there is no view, the selection is out of range, or the
        /// resident is null or dead.
        /// </summary>
        private void DrawBodyCare(Rect r)
        {
            if (_v == null) return;
            if (_sel < 0 || _sel >= _v.Residents.Count) return;
            var s = _v.Residents[_sel];
            if (s == null || !s.Alive) return;
            int nm = 6;
            // Each button gets a sixth of the width less 2 px, which leaves a gap between
            // neighbours.
            float bw = r.width / nm;
            for (int t = 0; t < nm; t++)
                if (GUI.Button(new Rect(r.x + t * bw, r.y, bw - 2, r.height), Organism.BodyCare.TOOL_NAMES[t], _tiny))
                    Organism.BodyCare.Operator(s, t);
        }

        /// <summary>
        /// Fills an organ-sized cell with a text legend for the bars and three SRC_HUE swatches
        /// stacked at its right edge.
        /// </summary>
        private void DrawKey(Rect cr)
        {
            Bx(cr, new Color(0.04f, 0.09f, 0.17f, 1f));
            Frame1(cr, LabStyle.Outline);
            _tiny.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(cr.x + 6, cr.y + 2, cr.width - 8, 14), "top bar = short-term health", _tiny);
            GUI.Label(new Rect(cr.x + 6, cr.y + 15, cr.width - 8, 14), "thin bar = long-term (scars)", _tiny);
            GUI.Label(new Rect(cr.x + 6, cr.y + 28, cr.width - 8, 14), "% = function, paid = upkeep", _tiny);
            Bx(new Rect(cr.xMax - 20, cr.y + 4, 14, 5), SRC_HUE[0]);
            Bx(new Rect(cr.xMax - 20, cr.y + 11, 14, 5), SRC_HUE[1]);
            Bx(new Rect(cr.xMax - 20, cr.y + 18, 14, 5), SRC_HUE[2]);
        }

        /// <summary>
        /// Draws the first n rows in a scroll view. Header rows are teal labels. Other rows draw a
        /// track, a Lo–Hi band when Hi is not negative, a bar filled to V and the value text. The
        /// hormone list adds 96 px below for the age text.
        /// </summary>
        private void DrawBars(Rect r, List<BarRow> rows, int n, string noBody)
        {
            // The store list needs a body; without one it shows the note and the genome kind of
            // the selected resident, read from _v.Residents[_sel].
            if (rows == _storeRows && !_conBody)
            {
                GUI.Label(new Rect(r.x, r.y + 4, r.width, 60), noBody + "  (" + KindTag(_v.Residents[_sel]) + " genome)", LabStyle.Help);
                return;
            }
            bool horm = rows == _hormRows;
            float extra = horm ? 96f : 0f;
            var view = new Rect(r.x, r.y, r.width, r.height);
            // Content height is 22 px per row plus the extra and 6 px; ten hormone rows give 220 +
            // 96 + 6 = 322.
            _conScroll = GUI.BeginScrollView(view, _conScroll, new Rect(0, 0, r.width - 18, n * 22f + extra + 6));
            float w = r.width - 18;
            float lw = 92f;
            float vw = 62f;
            float bx0 = lw + 4;
            // The bar takes what the 92 px label, the 62 px value column and 8 px padding leave,
            // and never less than 60 px.
            float bw = Mathf.Max(60f, w - lw - vw - 8);
            for (int i = 0; i < n; i++)
            {
                var row = rows[i];
                float y = i * 22f;
                if (row.Header)
                {
                    _line.normal.textColor = LabStyle.Teal;
                    GUI.Label(new Rect(0, y + 3, w, 18), row.Label, _line);
                    continue;
                }
                _line.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(0, y + 2, lw, 18), row.Tip, _line);
                var bar = new Rect(bx0, y + 6, bw, 10f);
                Bx(bar, BAR_BG);
                // Lo and Hi are fractions of the bar width; the band is at least 2 px wide and 2
                // px taller than the track on each side.
                if (row.Hi >= 0f)
                    Bx(new Rect(bar.x + bar.width * row.Lo, bar.y - 2, Mathf.Max(2f, bar.width * (row.Hi - row.Lo)), bar.height + 4), new Color(0.18f, 0.36f, 0.3f, 0.55f));
                // V is used as a 0–1 fraction of the width and is not clamped here.
                Bx(new Rect(bar.x, bar.y + 1, bar.width * row.V, bar.height - 2), row.Hue);
                _line.normal.textColor = row.Hue;
                GUI.Label(new Rect(bx0 + bw + 4, y + 2, vw, 18), row.Text, _line);
            }
            if (horm)
            {
                // The age text starts under the last row, after a 1 px separator.
                float ay = n * 22f + 6;
                Bx(new Rect(0, ay, w, 1), LabStyle.Line);
                _wrapCon.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(0, ay + 4, w, 90), _ageText, _wrapCon);
            }
            GUI.EndScrollView();
        }

        private void EnsureBrainStyles()
        {
            // All six styles are created together, so checking one of them is enough to build them
            // only once.
            if (_brLbl != null) return;
            _brLbl = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Overflow, richText = false, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _brHud = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Overflow, richText = false, alignment = TextAnchor.UpperLeft };
            _brHead = new GUIStyle(LabStyle.Small) { wordWrap = true, clipping = TextClipping.Clip, richText = false, fontSize = 14, fontStyle = FontStyle.Bold };
            _brWrap = new GUIStyle(LabStyle.Small) { wordWrap = true, clipping = TextClipping.Clip, richText = false, fontSize = 12 };
            _brBtn = new GUIStyle(LabStyle.Btn) { fontSize = 11, padding = new RectOffset(2, 2, 0, 0) };
            _brBtnOn = new GUIStyle(LabStyle.BtnOn) { fontSize = 11, padding = new RectOffset(2, 2, 0, 0) };
        }

        /// <summary>
        /// Per-frame tick that runs only on the brain tab for a life with a brain. Each redraw uses
        /// 560 logical units of width, a height that keeps the area's aspect, and a pixel size
        /// taken from the UI scale.
        /// </summary>
        private void DriveBrain(float dt)
        {
            if (_con != ConTab.Brain) return;
            var life = PickedLife;
            if (life == null || life.Brain == null) return;
            // The rect comes from the last draw call; before any draw it is empty, and the size
            // check below skips the tick.
            Rect area = _brWideOn ? _brWideRect : _brPanelRect;
            if (area.width < 24f || area.height < 24f) return;
            _brDrawT += dt;
            // Throttles redraws to one per 0.05 s; the value 99 set elsewhere passes this check on
            // the next tick.
            if (_brDrawT < 0.05f) return;
            _brDrawT = 0f;
            // Keeps the area's aspect: a 400×300 area gives 560 × 300 / 400 = 420 logical units,
            // clamped to 160–900.
            float hh = Mathf.Clamp(560f * area.height / area.width, 160f, 900f);
            // Pixel size follows UI scale, e.g. width 400 at scale 1.5 gives 600 px, clamped to
            // 8–2048.
            int pw = Mathf.Clamp(Mathf.RoundToInt(area.width * _app.UiScale), 8, 2048);
            int ph = Mathf.Clamp(Mathf.RoundToInt(area.height * _app.UiScale), 8, 2048);
            if (_hc == null) _hc = new Canvas2D();
            var map = Organism.Reports.BrainMapOf(life);
            if (_hc.Begin(560f, hh, pw, ph, Canvas2D.Rgba(12f, 32f, 56f, 1f)))
            {
                _holo.Draw(_hc, life, map, hh, Time.unscaledTime, false);
                _hc.End();
                var tex = _hc.Texture;
                if (tex != null)
                {
                    // The RenderTexture is rebuilt only when the size changes; the old one is
                    // released and destroyed first so its GPU memory is freed.
                    if (_hrt == null || _hrt.width != tex.width || _hrt.height != tex.height)
                    {
                        if (_hrt != null)
                        {
                            _hrt.Release();
                            Object.Destroy(_hrt);
                        }
                        _hrt = new RenderTexture(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                        {
                            name = "evo-holo",
                            filterMode = FilterMode.Bilinear,
                            wrapMode = TextureWrapMode.Clamp
                        };
                        _hrt.Create();
                    }
                    Canvas2D.DecodeInto(tex, _hrt);
                    // Records the logical height of this frame so the overlays and ToHolo map into
                    // the same space as the image.
                    _brLastH = hh;
                    _brDrawn = true;
                }
            }
            // The readout is rebuilt here only on ticks that get past the throttle and only when
            // the hologram marks it dirty.
            if (_holo.ReadoutDirty) _holo.BuildReadout(life);
        }

        /// <summary>
        /// Rebuilds the readout only when the hologram has a map that belongs to the picked life.
        /// </summary>
        private void RefreshBrain()
        {
            if (_con != ConTab.Brain || !_holo.HasMap) return;
            var life = PickedLife;
            if (life != null && _holo.IsFor(life)) _holo.BuildReadout(life);
        }

        private void DisposeBrain()
        {
            if (_hc != null)
            {
                _hc.Release();
                _hc = null;
            }
            if (_hrt != null)
            {
                _hrt.Release();
                Object.Destroy(_hrt);
                _hrt = null;
            }
            // Clearing _brDrawn makes the canvas show its placeholder until the next render.
            _brDrawn = false;
        }

        /// <summary>
        /// Storing the rect lets DriveBrain render at the wide size.
        /// </summary>
        private void DrawBrainWide(Rect r)
        {
            EnsureBrainStyles();
            _brWideRect = r;
            DrawBrainCanvas(r);
        }

        /// <summary>
        /// The panel layout shows the canvas (or a wide-mode note), then a row of mode buttons, the
        /// summary line and a scrolling readout of the lobe head and text.
        /// </summary>
        private void DrawBrain(Rect r)
        {
            EnsureBrainStyles();
            EnsureConStyles();
            var life = PickedLife;
            if (life == null || life.Brain == null)
            {
                GUI.Label(new Rect(r.x, r.y, r.width, 40), "pick a buddy with a brain", LabStyle.Help);
                return;
            }
            float y = r.y;
            float w = r.width;
            if (!_brWideOn)
            {
                // The canvas is about 0.768 of the width but leaves 168 px for the controls,
                // clamped to 150–440; width 300 and height 600 give min(230.4, 432) = 230.4.
                float ch = Mathf.Clamp(Mathf.Min(w * 0.768f, r.height - 168f), 150f, 440f);
                var cr = new Rect(r.x, y, w, ch);
                _brPanelRect = cr;
                DrawBrainCanvas(cr);
                y += ch + 4;
            }
            else
            {
                _line.normal.textColor = LabStyle.Teal;
                GUI.Label(new Rect(r.x, y, w, 18), "WIDE: the hologram fills the viewport (the 3-D vale waits behind it)", _line);
                y += 20;
            }
            // Sized for five buttons across with four 4 px gaps.
            float bw = (w - 16f) / 5f;
            for (int m = 0; m < HoloMind.MODES.Length; m++)
            {
                if (GUI.Button(new Rect(r.x + m * (bw + 4), y, bw, 24), new GUIContent(HoloMind.MODES[m].ToUpperInvariant(), BR_TIPS[m]), _holo.Mode == m ? LabStyle.BtnOn : LabStyle.Btn))
                {
                    _holo.SetMode(m);
                    // A mode change forces an immediate redraw and scrolls the readout back to the
                    // top.
                    _brDrawT = 99f;
                    _brScroll = Vector2.zero;
                }
            }
            y += 28;
            _line.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(r.x, y, w, 18), _holo.RSum, _line);
            y += 18;
            var view = new Rect(r.x, y, w, Mathf.Max(30f, r.yMax - y));
            // Text heights are measured only when the readout serial changes, and the reused _brGc
            // carries each string to CalcHeight. The width w - 20 matches the label width.
            if (_brMeasured != _holo.ReadSerial)
            {
                _brMeasured = _holo.ReadSerial;
                float tw = w - 20;
                _brGc.text = _holo.RHead;
                _brHeadH = _brHead.CalcHeight(_brGc, tw);
                _brGc.text = _holo.RText;
                // Empty body text measures 0, so its label is skipped below.
                _brTextH = string.IsNullOrEmpty(_holo.RText) ? 0f : _brWrap.CalcHeight(_brGc, tw);
            }
            _brScroll = GUI.BeginScrollView(view, _brScroll, new Rect(0, 0, w - 18, _brHeadH + _brTextH + 10f));
            _brHead.normal.textColor = Canvas2D.Hsla((float)_holo.RHue, 78f, 70f, 1f);
            GUI.Label(new Rect(0, 0, w - 20, _brHeadH), _holo.RHead, _brHead);
            if (_brTextH > 0f)
            {
                _brWrap.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(0, _brHeadH + 4, w - 20, _brTextH), _holo.RText, _brWrap);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Painting happens only on Repaint: the texture or a placeholder, then the HUD text and
        /// lobe labels scaled by sx = width / 560 and sy = height / _brLastH. The buttons and
        /// BrainCanvasInput run for every event type, because IMGUI handles clicks outside Repaint.
        /// </summary>
        private void DrawBrainCanvas(Rect cr)
        {
            if (Event.current.type == EventType.Repaint)
            {
                if (_hrt != null && _brDrawn)
                    GUI.DrawTexture(cr, _hrt, ScaleMode.StretchToFill, true);
                else
                    Bx(cr, new Color(0.04f, 0.12f, 0.22f, 1f));
                if (_brDrawn && _holo.HasMap)
                {
                    GUI.BeginGroup(cr);
                    float sx = cr.width / 560f;
                    float sy = cr.height / _brLastH;
                    // With _brLastH 420 and a 315 px canvas, sy = 0.75 and 420 × 0.023 × 0.75 ≈ 7,
                    // which is raised to the 8 px minimum.
                    int hud = Mathf.Max(8, Mathf.RoundToInt(_brLastH * 0.023f * sy));
                    _brHud.fontSize = hud;
                    _brHud.alignment = TextAnchor.UpperLeft;
                    _brHud.normal.textColor = Canvas2D.Hsla(190f, 80f, 72f, 0.7f);
                    GUI.Label(new Rect(31f * sx, 9f * sy, cr.width * 0.6f, hud * 1.5f), _holo.HudL, _brHud);
                    _brHud.alignment = TextAnchor.UpperRight;
                    _brHud.normal.textColor = Canvas2D.Hsla(45f, 90f, 70f, 0.8f);
                    GUI.Label(new Rect(cr.width - 31f * sx - cr.width * 0.4f, 9f * sy, cr.width * 0.4f, hud * 1.5f), _holo.HudR, _brHud);
                    int lbl = Mathf.Max(9, Mathf.RoundToInt(_holo.LblSize * sy));
                    _brLbl.fontSize = lbl;
                    // Each label is drawn twice, a dark shadow offset by 1 px and then the
                    // coloured text, both faded by its alpha and centred in a 240 px box.
                    for (int j = 0; j < _holo.LblN; j++)
                    {
                        int ix = _holo.LblIx[j];
                        string text = _holo.LblText(ix);
                        float lx = _holo.LblX[j] * sx;
                        float ly = _holo.LblY[j] * sy;
                        float alpha = _holo.LblA[j];
                        var lr = new Rect(lx - 120f, ly - lbl * 0.75f, 240f, lbl * 1.5f);
                        _brLbl.normal.textColor = new Color(0.02f, 0.06f, 0.12f, 0.75f * alpha);
                        GUI.Label(new Rect(lr.x + 1, lr.y + 1, lr.width, lr.height), text, _brLbl);
                        _brLbl.normal.textColor = Canvas2D.Hsla(_holo.HueOf(ix), 85f, _holo.LblL[j], alpha);
                        GUI.Label(lr, text, _brLbl);
                    }
                    float ky = cr.height - 8f - hud * 1.3f;
                    _brHud.alignment = TextAnchor.UpperLeft;
                    // Mode 4 shows three origin swatches left to right, advancing by an estimated
                    // 0.62 × font size per character; other modes show one BR_KEY line.
                    if (_holo.Mode == 4)
                    {
                        float kx = 14f;
                        for (int o = 0; o < 3; o++)
                        {
                            string s = _holo.LegendText(o);
                            Bx(new Rect(kx, ky + hud * 0.25f, hud * 0.8f, hud * 0.8f), Canvas2D.Hsla((float)HoloMind.OriginHue(o), 90f, 62f, 1f));
                            _brHud.normal.textColor = Canvas2D.Hsla((float)HoloMind.OriginHue(o), 85f, 76f, 0.95f);
                            GUI.Label(new Rect(kx + hud, ky, 160f, hud * 1.4f), s, _brHud);
                            kx += hud * 1.2f + s.Length * hud * 0.62f + 10f;
                        }
                    }
                    else
                    {
                        _brHud.normal.textColor = Canvas2D.Hsla(190f, 60f, 76f, 0.55f);
                        GUI.Label(new Rect(14f, ky, cr.width - 150f, hud * 1.4f), BR_KEY[_holo.Mode], _brHud);
                    }
                    GUI.EndGroup();
                }
            }
            // The buttons sit in the bottom-right corner and are placed right to left, each step
            // moving left by its width plus 3 px.
            float bh = 18f;
            float bw = 46f;
            float bx = cr.xMax - 6f - bw;
            float by = cr.yMax - 6f - bh;
            if (GUI.Button(new Rect(bx, by, bw, bh), new GUIContent(_brWideOn ? "PANEL" : "WIDE", _brWideOn ? "back to the panel's small hologram (the 3-D vale shows again)" : "the hologram fills the whole viewport"), _brWideOn ? _brBtnOn : _brBtn))
            {
                // Clearing _brDrawn stops the old-size texture from being stretched over the new
                // rect until DriveBrain renders again.
                _brWideOn = !_brWideOn;
                _brDrawT = 99f;
                _brDrawn = false;
            }
            bx -= bw + 3f;
            if (GUI.Button(new Rect(bx, by, bw, bh), new GUIContent("RESET", "back to the home view (a double click does too)"), _brBtn))
            {
                _holo.ResetView(Time.unscaledTime);
                _brDrawT = 99f;
            }
            bx -= bw + 3f;
            if (GUI.Button(new Rect(bx, by, bw, bh), new GUIContent("SPIN", "turn / hold the hologram (dragging holds it)"), _holo.Spin ? _brBtnOn : _brBtn))
                _holo.SetSpin(!_holo.Spin, Time.unscaledTime);
            bx -= bw + 3f;
            // The && means the CLEAR button exists only while a lobe is selected.
            if (_holo.Sel >= 0 && GUI.Button(new Rect(bx, by, bw, bh), new GUIContent("CLEAR", "no lobe selected (a click on the lobe again does too)"), _brBtn))
            {
                _holo.Select(-1);
                _brDrawT = 99f;
            }
            // Runs after the buttons, so a click a button has already used never reaches the
            // canvas as a press.
            BrainCanvasInput(cr);
        }

        /// <summary>
        /// Maps a GUI point into logical space: with cr.x 100 and width 400, mouse x 300 gives 200
        /// / 400 × 560 = 280.
        /// </summary>
        private Vector2 ToHolo(Rect cr, Vector2 gui)
        {
            return new Vector2((gui.x - cr.x) / cr.width * 560f, (gui.y - cr.y) / cr.height * _brLastH);
        }

        private void BrainCanvasInput(Rect cr)
        {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && cr.Contains(e.mousePosition))
            {
                var p = ToHolo(cr, e.mousePosition);
                // Wheel up zooms by 1.14 and wheel down by 0.877193 ≈ 1 / 1.14, so one step each
                // way cancels; the zoom is anchored at the cursor.
                _holo.ZoomAt(e.delta.y < 0f ? 1.14f : 0.877193f, p.x, p.y);
                _brDrawT = 99f;
                e.Use();
                return;
            }
            if (e.type == EventType.MouseDown && e.button == 0 && cr.Contains(e.mousePosition))
            {
                _brDrag = true;
                // _brPressed marks the press as a possible tap until it moves too far.
                _brPressed = true;
                _brPress = e.mousePosition;
                _brPressT = Time.unscaledTime;
                e.Use();
                return;
            }
            if (!_brDrag) return;
            if (e.type == EventType.MouseDrag)
            {
                // Moving more than 6 px from the press turns it into a drag, and screen deltas are
                // scaled into logical units.
                if ((e.mousePosition - _brPress).magnitude > 6f) _brPressed = false;
                if (!_brPressed)
                {
                    _holo.Drag(e.delta.x / cr.width * 560f, e.delta.y / cr.height * _brLastH, Time.unscaledTime);
                    _brDrawT = 99f;
                }
                e.Use();
                return;
            }
            if (e.type == EventType.MouseUp)
            {
                _brDrag = false;
                // A tap is a press that moved no more than 6 px and was released within 0.5 s. A
                // second tap within 0.32 s of the last resets the view; otherwise the lobe under
                // the release point is picked.
                if (_brPressed && Time.unscaledTime - _brPressT < 0.5f)
                {
                    var p = ToHolo(cr, e.mousePosition);
                    bool doubleTap = Time.unscaledTime - _brLastTap < 0.32f;
                    _brLastTap = Time.unscaledTime;
                    if (doubleTap)
                        _holo.ResetView(Time.unscaledTime);
                    else
                        _holo.Pick(p.x, p.y);
                    _brDrawT = 99f;
                }
                e.Use();
            }
        }

        /// <summary>
        /// Founds a vale from the seeds. The seed at index 3, or the last one if there are fewer,
        /// is built through Founders.Build with a forced copy recorded in _brdCopyInst and
        /// _brdSeed, while every other seed is a plain founder. The list needs at least one seed.
        /// </summary>
        private Organism.ValeShared FoundBrainDemo(List<string> seeds)
        {
            string copySeed = seeds[System.Math.Min(3, seeds.Count - 1)];
            System.Func<string, Organism.Sim> make = s =>
            {
                // Seeds are matched by string, so any duplicate of copySeed also takes this branch
                // and overwrites the recorded copy.
                if (s == copySeed)
                {
                    var g = Organism.Founders.Build(s, false, true, true, true);
                    _brdCopyInst = Organism.MindMut.ForceCopy(g, 0, 8, 4, "brain-demo");
                    _brdSeed = s;
                    return Organism.DiploidLife.NewSim(g);
                }
                return Organism.DiploidLife.NewFounder(s, true, true);
            };
            return EvoVale.Found(_home, seeds, _lifeScale, "sgwhc", "lab-evolution-" + _deed, make, true);
        }
    }
}
