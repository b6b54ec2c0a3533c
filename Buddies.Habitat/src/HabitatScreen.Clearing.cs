/*
 * Draws the selected resident's overlays in the clearing with immediate-mode GUI: a name tag with
 * a mood row and a need pill, a thought bubble with an optional plan strip, and a radial halo of
 * care keys. Each routine projects a world point of the selected view through WorldToScreen and
 * gives up when that point is behind the camera (z <= 0). They share per-frame layout state:
 * ThoughtFit caches measured text in the _thf fields, PlanStripH fills _plan for PlanStripW and
 * DrawPlanStrip to read, and HaloLift pushes the thought above the halo using _haloTop, not the
 * _haloTopNext the halo writes. Halo taps end in CareKey, which can also be called by slot.
 */
using System;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Cards.Life;
using Buddies.Habitat.Live;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
		/// <summary>
		/// Lays out the tag under the feet point in GUI space, sized to the wider of the name and
		/// the mood row plus padding, and adds a need pill beneath it only for living residents
		/// with something to say.
		/// </summary>
		void DrawTag(Rect free, bool live) {
            if (_cam == null || Event.current.type != EventType.Repaint) return;
            var p = Buddies.UI.ArchiveTheme.P;
            float s = Buddies.UI.UIKit.Scale;
            // Indexes Residents and _views with _sel unchecked, so callers must keep _sel valid
            // for both lists.
            var r = _run.Residents[_sel]; var v = _views[_sel]; var sim = r.Sim;
            var sp = WorldToScreen(v.Pos);
            if (sp.z <= 0f) return;
            var rar = Buddies.UI.ArchiveTheme.Rarity(r.Row.Rarity);
            // A dead resident gets the fixed mood "echo", and speak below becomes null, so no need
            // pill is drawn.
            string mood = sim.Alive ? ThoughtWords.Mood(sim) : "echo";
            string life = ThoughtWords.StageMood(sim, mood);
            var st = Buddies.UI.UIKit.Colored(Buddies.UI.UIKit.Body, rar); st.fontStyle = FontStyle.Bold; st.alignment = TextAnchor.MiddleCenter;
            var ss = Buddies.UI.UIKit.Colored(Buddies.UI.UIKit.Small, MoodColor(mood)); ss.alignment = TextAnchor.MiddleLeft;
            float hN = Buddies.UI.UIKit.LineH(Buddies.UI.UIKit.Body), hS = Buddies.UI.UIKit.LineH(Buddies.UI.UIKit.Small);
            float need = Buddies.UI.UIKit.Width(r.Shown, st);
            float modeW = Buddies.UI.UIKit.Width(life, ss) + 14f * s;
            // Example at s=1: a 120-wide name and a 90-wide mood row give max(120,90)+26 = 146,
            // unless free.width-8 is smaller.
            float w = Mathf.Min(free.width - 8f * s, Mathf.Max(need, modeW) + 26f * s);
            float boxH = hN + hS + 12f * s;
            string speak = sim.Alive ? ThoughtWords.Need(sim) : null;
            float lineH = string.IsNullOrEmpty(speak) ? 0f : hS + 10f * s;
            float x = Mathf.Clamp(sp.x - w / 2f, free.x + 4f * s, free.xMax - w - 4f * s);
            // The Mathf.Max keeps the upper bound from dropping below the lower one when the free
            // area is shorter than the tag, so the tag pins to the top margin instead.
            float y = Mathf.Clamp(Screen.height - sp.y + UiLayout.K(UiSchema.ValeTagGap) * s,
                free.y + 4f * s, Mathf.Max(free.y + 4f * s, free.yMax - boxH - 4f * s - lineH));
            // With the stage on, publishes how much room the tag needs below the body and lets
            // CfDock move x and y.
            if (_cfStageOn) { _cfBotNeed = UiLayout.K(UiSchema.ValeTagGap) * s + boxH + lineH + 6f * s; CfDock(ref x, ref y, w, boxH + lineH, free); }
            var box = UiLayout.Place(UiSchema.ValeTag, new Rect(x, y, w, boxH), UiAnchor.N);
            Buddies.UI.UIKit.DrawPanel(box, A(p.Deep, UiLayout.K(UiSchema.ValeTagA)), rar, UiSchema.ValeTag, 10f, 1.8f, 0f, 2f);
            FitLine(new Rect(box.x + 8f * s, box.y + 5f * s, box.width - 16f * s, hN), r.Shown, st);
            float mdX = box.center.x - modeW / 2f;
            var mdCol = MoodColor(mood);
            // Tints the white disc with the mood colour while keeping the current GUI alpha, then
            // restores the colour.
            var oc = GUI.color; GUI.color = new Color(mdCol.r, mdCol.g, mdCol.b, oc.a);
            GUI.DrawTexture(new Rect(mdX, box.y + 6f * s + hN + (hS - 8f * s) / 2f, 8f * s, 8f * s), Buddies.UI.UIKit.Disc(Color.white, Color.white, 0.09f));
            GUI.color = oc;
            Buddies.UI.UIKit.Label(new Rect(mdX + 14f * s, box.y + 5f * s + hN, modeW, hS), life, ss);
            if (string.IsNullOrEmpty(speak)) return;
            int band = ThoughtWords.NeedBand(sim, out bool watched);
            // Colour choice: band 0 is GOOD, band 1 or any watched need is INFO, band 2 is OKAY,
            // anything higher is BAD.
            var col = band == 0 ? Plain.GOOD : watched || band == 1 ? Plain.INFO : band == 2 ? Plain.OKAY : Plain.BAD;
            var sn = Buddies.UI.UIKit.Colored(Buddies.UI.UIKit.Small, col); sn.alignment = TextAnchor.MiddleLeft;
            float nw = Mathf.Min(free.width - 8f * s, Buddies.UI.UIKit.Width(speak, sn) + 30f * s);
            float nh = hS + 8f * s;
            var nr = UiLayout.Place(UiSchema.ValeNeed, new Rect(Mathf.Clamp(box.center.x - nw / 2f, free.x + 4f * s, free.xMax - nw - 4f * s),
                box.yMax + 4f * s, nw, nh), UiAnchor.N);
            Buddies.UI.UIKit.DrawPanel(nr, A(p.Deep, 0.82f), col, UiSchema.ValeNeed, nh / s / 2f, 1.6f, 0f, 0f);
            // An unwatched band of 3 or more draws a second, glowing copy of the pill whose alpha
            // pulses as |sin(3t)|, about one beat per 1.05 s.
            if (band >= 3 && !watched) { var od = GUI.color; GUI.color = new Color(od.r, od.g, od.b, od.a * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f))); Buddies.UI.UIKit.DrawPanel(nr, A(p.Deep, 0.82f), col, UiSchema.ValeNeed, nh / s / 2f, 1.6f, 6f, 0f); GUI.color = od; }
            float dot = 8f * s;
            var oc2 = GUI.color; GUI.color = new Color(col.r, col.g, col.b, oc2.a);
            GUI.DrawTexture(new Rect(nr.x + 9f * s, nr.center.y - dot / 2f, dot, dot), Buddies.UI.UIKit.Disc(Color.white, Color.white, 0.09f));
            GUI.color = oc2;
            // Text starts 21s in: a 9s inset, the 8s dot, then a 4s gap.
            FitLine(new Rect(nr.x + 21f * s, nr.y, nr.width - 26f * s, nr.height), speak, sn);
        }

        /// <summary>
        /// Draws the selected resident's thought bubble above its head. A lesson line shown within
        /// the last 4 s wins over the current thought.
        /// </summary>
        void DrawThought(float now, float s) {
            if (Classic || _sel < 0 || _sel >= _views.Count || _sel >= _run.Residents.Count || _cam == null) return;
            var v = _views[_sel];
            bool lesson = v.LessonLine != null && (now - v.LessonT0) < 4f;
            string text = lesson ? v.LessonLine : _thShown;
            if (string.IsNullOrEmpty(text)) return;
            var sp = WorldToScreen(v.Head + Vector3.up * 0.95f);
            if (sp.z <= 0f) return;
            // Bubble bottom in GUI coordinates, raised by HaloLift so it clears the halo's top
            // key.
            float bby = Screen.height - sp.y - HaloLift(sp, s);
            var ink = lesson ? BubbleMint : ThoughtCol;
            // Fades in over 0.25 s from _thShownT; 0.1 s after the change gives alpha 0.4.
            float fade = Mathf.Clamp01((now - _thShownT) / 0.25f);
            var st = Buddies.UI.UIKit.Colored(Buddies.UI.UIKit.Body, A(ink, fade)); st.alignment = TextAnchor.UpperCenter; st.wordWrap = true;
            var ss = Buddies.UI.UIKit.Colored(Buddies.UI.UIKit.Small, A(ThoughtSelfCol, fade)); ss.alignment = TextAnchor.UpperCenter; ss.wordWrap = true;
            // Fills _thfW, _thfH, _thfIW and the split lines used below.
            ThoughtFit(text, st, ss, s);
            float w = _thfW, h = _thfH;
            var sim = _run.Residents[_sel].Sim;
            // The thought's own plan spine — its behind-the-scenes departure and
            // arrival read card-style above its life, never the verdict.
            float strip2 = lesson ? 0f : PlanStripH(sim, s);
            // Widens the bubble to fit the plan strip, capped at 90% of screen width, and adds the
            // strip's height.
            if (strip2 > 0f) { w = Mathf.Max(w, Mathf.Min(Screen.width * 0.9f, PlanStripW(s) + CON_GRAB * s)); h += strip2; }
            float x = Mathf.Clamp(sp.x - w / 2f, 6f * s, Mathf.Max(6f * s, Screen.width - w - 6f * s));
            float y = bby - h;
            if (_cfStageOn) {
                // The thought is deterministic — project the top point it lifts
                // over the body (its settle) exactly as BodySprite's own formula
                // does, so DrawCfStage clears it and Draw() keeps it clear.
                if (Event.current.type == EventType.Repaint) {
                    var jp = WorldToScreen(v.Head);
                    // Records the height the bubble needs above the head, from the head up to the
                    // bubble anchor plus the bubble and a 6s margin, and when it was measured.
                    if (jp.z > 0f) { _cfTopNeed = sp.y - jp.y + h + 6f * s; _cfTopT = now; }
                }
                // Docks only when there is a usable free area, first pushing the bubble below its
                // top margin.
                if (_free.height > 8f) { if (y < _free.y + 4f * s) y = _free.y + 4f * s; CfDock(ref x, ref y, w, h, _free); }
            }
            var box = UiLayout.Place(UiSchema.ValeThought, new Rect(x, y, w, h), UiAnchor.S);
            var oc = GUI.color; GUI.color = new Color(1f, 1f, 1f, fade * 0.92f);
            Buddies.UI.UIKit.DrawPanel(box, A(Buddies.UI.ArchiveTheme.P.Deep, 0.82f), A(ink, 0.55f), UiSchema.ValeThought, 10f, 1.5f, 0f, 0f);
            // Keeps the trail dots 14s inside the box edges even when the head is off to one side.
            float tcx = Mathf.Clamp(sp.x, box.x + 14f * s, box.xMax - 14f * s);   // the little trail
            GUI.DrawTexture(new Rect(tcx - 3f * s, box.yMax + 2f * s, 6f * s, 6f * s), Buddies.UI.UIKit.Disc(A(Buddies.UI.ArchiveTheme.P.Deep, 0.85f), A(ink, 0.6f), 0.09f));
            GUI.DrawTexture(new Rect(tcx - 8f * s, box.yMax + 9f * s, 4f * s, 4f * s), Buddies.UI.UIKit.Disc(A(Buddies.UI.ArchiveTheme.P.Deep, 0.85f), A(ink, 0.6f), 0.09f));
            GUI.color = oc;
            float lw = Mathf.Min(_thfIW, box.width - 18f * s);
            float lx = box.x + (box.width - lw) / 2f;
            float y0 = box.y + 4f * s;
            Buddies.UI.UIKit.Label(new Rect(lx, y0, lw, _thfH1), _thfAct, st);
            // The self line sits 2s under the action line, in the smaller style.
            if (_thfSelf != null) Buddies.UI.UIKit.Label(new Rect(lx, y0 + _thfH1 + 2f * s, lw, _thfH2), _thfSelf, ss);
            // The strip fills the bottom strip2 of the box, the height added to h above.
            if (strip2 > 0f) DrawPlanStrip(new Rect(box.x, box.yMax - strip2, box.width, strip2), sim, fade, s);
        }

        // ——— the thought's word, fitted to the phone: measured once per
        // change; wraps inside one readable width, never clips, never fits flat ———

        void ThoughtFit(string text, GUIStyle st, GUIStyle ss, float s) {
            // Maximum bubble width is 55% of the screen in landscape and 90% in portrait, capped
            // at 760s; a 1080-wide portrait screen at s=1 gets min(972,760) = 760.
            float max = Mathf.Min(Screen.width * (Screen.width > Screen.height ? 0.55f : 0.9f), 760f * s);
            // Skips measuring when text, width limit and font size all match the last call.
            if (text == _thfFor && Mathf.Abs(max - _thfMax) < 0.5f && st.fontSize == _thfFs) return;
            _thfFor = text; _thfMax = max; _thfFs = st.fontSize;
            // A separator at index 0 or absent counts as no split, so the whole text is the action
            // line.
            int sep = text.IndexOf(THOUGHT_SELF_SEP, StringComparison.Ordinal);
            _thfAct = sep > 0 ? text.Substring(0, sep) : text;
            if (_thfAct.Length > 0 && char.IsLower(_thfAct[0])) _thfAct = char.ToUpperInvariant(_thfAct[0]) + _thfAct.Substring(1);
            // No self line when nothing follows the separator.
            _thfSelf = sep > 0 && sep + THOUGHT_SELF_SEP.Length < text.Length ? text.Substring(sep + THOUGHT_SELF_SEP.Length) : null;
            float pad = 26f * s;                                           // side-inset + the band's own bleed
            float need = Buddies.UI.UIKit.Width(_thfAct, st);
            float need2 = _thfSelf != null ? Buddies.UI.UIKit.Width(_thfSelf, ss) : 0f;
            // Inner width is the wider line plus 2, kept between 8s and max minus pad, so long
            // lines wrap rather than clip.
            _thfIW = Mathf.Max(8f * s, Mathf.Min(max - pad, Mathf.Max(need, need2) + 2f));
            _thfH1 = Buddies.UI.UIKit.TextH(st, _thfAct, _thfIW);
            _thfH2 = _thfSelf != null ? Buddies.UI.UIKit.TextH(ss, _thfSelf, _thfIW) : 0f;
            _thfW = _thfIW + pad;
            // Height is both lines plus padding, never below 28s.
            _thfH = Mathf.Max(28f * s, _thfH1 + _thfH2 + (_thfSelf != null ? 10f * s : 8f * s));
        }

        // ——— the plan spine — the mind's behind-the-scenes plan, read card-by-
        // card (never a new pipeline): completed steps ticked, the current
        // step lit, the rest dim, each joined by a small arrow; the verdict
        // never shows ———

		static float PlanTile(float s) { return Mathf.Max(CON_GRAB * s, Buddies.UI.UIKit.LineH(Buddies.UI.UIKit.Small) + 8f * s); }

		/// <summary>
		/// Returns the strip band height, or 0 when the resident is dead or asleep, the option is
		/// off, or there is no plan. It also fills _plan through PlanOf, so it must run before
		/// PlanStripW or DrawPlanStrip in the same frame.
		/// </summary>
		float PlanStripH(Sim sim, float s) { return sim == null || !sim.Alive || !UiLayout.KB(UiSchema.ValeThoughtPlan) || Reports.IsAsleep(sim) || !Reports.PlanOf(sim, ref _plan) || _plan.N <= 0 ? 0f : PlanTile(s) + 10f * s; }

		/// <summary>
		/// n tiles plus n-1 gaps of 0.45 tile; n=3 with a 32 tile gives 96 + 28.8 = 124.8.
		/// </summary>
		float PlanStripW(float s) { float t = PlanTile(s); return _plan.N * t + Mathf.Max(0, _plan.N - 1) * t * 0.45f; }

		void DrawPlanStrip(Rect r, Sim sim, float a, float s) {
            // Reads _plan as PlanStripH last left it.
            int n = _plan.N;
            if (n <= 0) return;
            float t = PlanTile(s), gap = t * 0.45f;
            float x = r.center.x - PlanStripW(s) / 2f;
            float y = r.y + 3f * s;
            Color oc0 = GUI.color, bg = A(Buddies.UI.ArchiveTheme.P.Deep, 0.9f);
            for (int i = 0; i < n; i++) {
                // Steps before _plan.Step are done, the one equal to it is current, and later ones
                // are pending.
                bool up = i < _plan.Step;
                bool cur = i == _plan.Step;
                var rr = new Rect(x, y, t, t);
                GUI.color = new Color(1f, 1f, 1f, a * (cur ? 1f : up ? 0.85f : 0.6f));
                // A paused current step uses the dim border and no glow; a running one glows with
                // the lit colour.
                if (cur) Buddies.UI.UIKit.DrawPanel(rr, bg, A(_plan.Paused ? PlanDim : PlanLit, 0.95f), 6f, 2f, _plan.Paused ? 0f : 4f);
                else Buddies.UI.UIKit.DrawPanel(rr, bg, A(up ? PlanLit : PlanDim, 0.55f), 6f, 1.2f);
                // A null icon leaves the tile bare.
                var icon = CraftGlyphs.Plan(ThoughtWords.StepGlyph(sim, ref _plan, i, out int gs), gs);
                // The icon is inset 17% of the tile on each side.
                if (icon != null) { GUI.color = new Color(1f, 1f, 1f, a * (cur ? 1f : up ? 0.7f : 0.38f)); float g = t * 0.17f; GUI.DrawTexture(new Rect(rr.x + g, rr.y + g, t - 2f * g, t - 2f * g), icon); }
                GUI.color = new Color(1f, 1f, 1f, a);
                // Done steps get a tick overhanging the tile's top-right corner.
                if (up) { float k = t * 0.42f; GUI.DrawTexture(new Rect(rr.xMax - k * 0.7f, rr.y - k * 0.3f, k, k), CraftGlyphs.Tick()); }
                if (cur && _plan.Paused) { float k = t * 0.5f; GUI.DrawTexture(new Rect(rr.xMax - k * 0.75f, rr.yMax - k * 0.75f, k, k), CraftGlyphs.Pause()); }
                x += t;
                if (i + 1 < n) {
                    GUI.color = new Color(1f, 1f, 1f, a * 0.6f);
                    // The arrow sits in the middle of the gap after each tile except the last.
                    GUI.DrawTexture(new Rect(x + gap * 0.2f, y + t * 0.5f - gap * 0.3f, gap * 0.6f, gap * 0.6f), CraftGlyphs.Arrow());
                    x += gap;
                }
            }
            GUI.color = oc0;
        }

		/// <summary>
		/// Draws the care keys fanned around a point 1.05 above the feet. A dead resident gets a
		/// single rebirth key at 40 degrees instead.
		/// </summary>
		void DrawHalo(Rect free, bool live) {
            var p = Buddies.UI.ArchiveTheme.P; float s = Buddies.UI.UIKit.Scale; float now = Time.unscaledTime;
            var r = _run.Residents[_sel]; var v = _views[_sel];
            var sp = WorldToScreen(v.Pos + Vector3.up * 1.05f);
            var head = WorldToScreen(v.Head);
            var feet = WorldToScreen(v.Pos);
            if (sp.z <= 0f) return;
            // Auto-fades after its set idle delay; a tour target
            // keeps it up without changing what any touch does.
            float idle = UiLayout.K(UiSchema.ValeHaloIdle);
            // Visibility fades from 1 to 0 over 0.45 s once idle seconds have passed since the
            // last touch, and an idle of 0 or less never fades; with idle 3, a touch 3.2 s ago
            // gives 1 - 0.2/0.45 ≈ 0.56.
            float vis = idle > 0f ? Mathf.Clamp01(1f - (now - _haloTouchT - idle) / 0.45f) : 1f;
            if (vis < 1f && Guide.On && GuideWantsCare()) { _haloTouchT = now; vis = 1f; }
            // A fully faded halo also closes the more menu.
            if (vis <= 0.01f) { if (_moreOpen) MoreShut(); return; }
            var c = new Vector2(sp.x, Screen.height - sp.y);      // screen space: y down, angles as ↗
            float head2 = Mathf.Abs(head.y - feet.y);
            // Radius grows with the body's on-screen height, so close-up residents get a wider
            // ring, and never drops below the schema radius.
            float radius = Mathf.Max(UiLayout.K(UiSchema.ValeHaloR) * s, head2 * 0.62f + 30f * s);
            float key = UiLayout.K(UiSchema.ValeHaloD) * s;
            bool alive = r.Sim.Alive;
            int n = alive ? CARE_LABELS.Length : 1;
            var oc = GUI.color;
            var lab = Buddies.UI.UIKit.Colored(Buddies.UI.UIKit.Small, p.Ink); lab.alignment = TextAnchor.UpperCenter; lab.fontStyle = FontStyle.Bold;
            int pressed = -1;
            for (int i = 0; i < n; i++) {
                // Each key starts 0.03 s after the previous one and eases out over 0.26 s.
                float u = Ease((now - _haloOpenT - i * 0.03f) / 0.26f);
                float ang = (alive ? HALO_ANGLES[i] : 40f) * Mathf.Deg2Rad;
                // Subtracts the sine because GUI y grows downward, so positive angles open upward.
                var kc = new Vector2(c.x + Mathf.Cos(ang) * radius * u, c.y - Mathf.Sin(ang) * radius * u);
                kc.x = Mathf.Clamp(kc.x, free.x + key * 0.5f + 2f * s, free.xMax - key * 0.5f - 2f * s);
                // The bottom clamp leaves an extra 18s for the label under the key.
                kc.y = Mathf.Clamp(kc.y, free.y + key * 0.5f + 2f * s, free.yMax - key * 0.5f - 18f * s);
                // Keys grow from 55% to full size as they open.
                float shown = key * (0.55f + 0.45f * Mathf.Clamp01(u));
                var rk = UiLayout.Place(UiSchema.ValeHaloKey, new Rect(kc.x - shown / 2f, kc.y - shown / 2f, shown, shown), UiAnchor.Center);
                if (alive) Guide.Target(CARE_TARGETS[i], rk);
                float a = Mathf.Clamp01(u * 1.4f) * vis * oc.a;
                // The first two keys of a living resident are drawn highlighted.
                bool hot = alive && i < 2;
                if (Event.current.type == EventType.Repaint) {
                    GUI.color = new Color(0.42f, 0.78f, 1f, 0.22f * a);
                    var mid = (c + rk.center) * 0.5f;
                    // The spoke stops short of the key and 18s from the centre, and is skipped
                    // when under 4s long.
                    float len = (rk.center - c).magnitude - shown * 0.5f - 18f * s;
                    if (len > 4f * s) {
                        var m = GUI.matrix;
                        // Rotates the GUI matrix around the spoke midpoint to its angle; the saved
                        // matrix is restored right after drawing.
                        GUIUtility.RotateAroundPivot(Mathf.Atan2(rk.center.y - c.y, rk.center.x - c.x) * Mathf.Rad2Deg, mid);
                        GUI.DrawTexture(new Rect(mid.x - len / 2f, mid.y - 1f * s, len, 2f * s), Buddies.UI.UIKit.Solid(Color.white));
                        GUI.matrix = m;
                    }
                    GUI.color = new Color(1f, 1f, 1f, a);
                    if (!UiLayout.PlateOff(UiSchema.ValeHaloKey)) GUI.DrawTexture(rk, Buddies.UI.UIKit.Disc(hot ? A(p.Blue, 0.95f) : A(p.Deep, 0.92f), hot ? Buddies.UI.ArchiveTheme.C("#6cc8ff") : p.Border, 0.09f));
                    Buddies.UI.UIKit.DrawPix(rk, alive ? CARE_ICONS[i] : "plus", hot ? Color.white : p.Ink, 0.5f);
                    var labR = new Rect(rk.center.x - 40f * s, rk.yMax + 2f * s, 80f * s, Buddies.UI.UIKit.LineH(lab));
                    // The offset dark copy is a drop shadow for the label.
                    GUI.color = new Color(0f, 0f, 0f, 0.55f * a);
                    Buddies.UI.UIKit.Label(new Rect(labR.x + 1f, labR.y + 1f, labR.width, labR.height), alive ? CARE_LABELS[i] : "REBIRTH", lab);
                    GUI.color = new Color(1f, 1f, 1f, a);
                    Buddies.UI.UIKit.Label(labR, alive ? CARE_LABELS[i] : (Armed("rebirth:" + r.Row.Id) ? "TAP AGAIN" : "REBIRTH"), lab);
                }
                // Keys take taps only when input is live and the halo is more than half visible.
                if (live && vis > 0.5f) { Ui(rk); if (Buddies.UI.UIKit.Button(Buddies.UI.Modal.Hit(rk), "", GUIStyle.none)) pressed = i; }
                // The key's top edge, for the purely visual speech lift — no tap.
                if (Event.current.type == EventType.Repaint && a > 0.05f) _haloTopNext = Mathf.Min(_haloTopNext, rk.y);
                // Slot 5's rect anchors the more menu.
                if (alive && i == 5) _moreAnchor = rk;
                if (alive) _careKeyR[i] = rk;
            }
            _careKeyN = alive ? n : 0;
            GUI.color = oc;
            if (pressed < 0) return;
            // Rebirth needs two taps: the first arms the key, the second clears _armKey and
            // rebirths. Either tap keeps the halo up.
            if (!alive) { string k = "rebirth:" + r.Row.Id; if (!Armed(k)) Arm(k); else { _armKey = null; RebirthHere(r); } _haloTouchT = now; return; }
            CareKey(pressed);
        }

		// The spoken band's lift clears the halo (plan D.2): the top edge captured
		// the previous frame (the keys fade, the move is imperceptible) — no input.
		// Below the head's own lift either way: the key/ring frame glows whenever
		// the halo is open, so above it the lines stack instead of share it.
		float ThoughtLift(Buddies.Habitat.Live.ResidentView v, float s) {
			// Gives the upward lift the selected view's spoken band needs to clear its thought
			// bubble, the halo and the plan strip; any other view gets 0.
			if (Classic || _sel < 0 || _sel >= _views.Count || !ReferenceEquals(_views[_sel], v)) return 0f;
			bool lesson = v.LessonLine != null && Time.unscaledTime - v.LessonT0 < 4f;
			if (!lesson && string.IsNullOrEmpty(_thShown)) return 0f;
			float halo = 0f;
			if (_haloTop < float.MaxValue && _cam != null) { var sp = WorldToScreen(v.Head + Vector3.up * 0.95f); if (sp.z > 0f) halo = HaloLift(sp, s); }
			float strip = !lesson && v.R != null ? PlanStripH(v.R.Sim, s) : 0f;   // the spine's own band clears its thought exactly
			// Uses the cached bubble height only when the shown string is the same reference
			// ThoughtFit measured, otherwise estimates one body line; the 16s is the gap to the
			// band.
			return (ReferenceEquals(lesson ? v.LessonLine : _thShown, _thfFor) ? _thfH : Mathf.Max(28f * s, Buddies.UI.UIKit.LineH(Buddies.UI.UIKit.Body) + 8f * s)) + 16f * s + halo + strip;
		}

		// Stabilized upward delta if the thought's bottom runs into the halo's
		// top key. Deliberately ignores
		// _haloTopNext — that's what keeps this free of feedback.
		float HaloLift(Vector3 headSp, float s) {
			// float.MaxValue means no halo key was recorded, so there is no lift.
			if (_haloTop >= float.MaxValue) return 0f;
			float headGap = Screen.height - headSp.y;
			float bottom = _haloTop - 6f * s;
			// Example at s=1: head at 400 from the top and _haloTop at 390 put the bottom at 384,
			// so the lift is 16.
			return bottom < headGap ? (headGap - bottom) : 0f;
		}

		/// <summary>One halo key, addressed by slot — so the tour can fire the same key by id. Reads the clearing's current resident.</summary>
		void CareKey(int k) {
			// Assumes _sel is valid, as in DrawHalo.
			var r = _run.Residents[_sel]; var v = _views[_sel];
			_haloTouchT = Time.unscaledTime;                 // a key touching keeps the halo up a beat
			// In showcase mode the first three keys (speak, give, praise) show a closed notice
			// instead of acting.
			if (_showcase && k <= 2) { ShowcaseNo(); return; }   // a Gallery key reads No Admittance: closed, never a silent nothing
			switch (k) {
				case 0: _sheet = Sheet.Speak; Buddies.Habitat.Live.ValeFeel.Sheet(); break;
				case 1: _sheet = Sheet.Give; Buddies.Habitat.Live.ValeFeel.Sheet(); break;
				case 2: PraiseOnce(r, v); break;
				case 3: OpenConsole(r, Con.Brain); break;
				case 4: OpenConsole(r, Con.Vitals); break;
				case 5:
					// Slot 5 toggles the more menu and stamps when it opened.
					if (_moreOpen) MoreShut(); else { _moreOpen = true; _moreT = Time.unscaledTime; }
					Buddies.Habitat.Live.ValeFeel.Chip(); break;
			}
		}
	}
}
