using System;
using System.Globalization;
using UnityEngine;
using Buddies.UI;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Cards.Consoles;
using Buddies.Habitat.Live;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen
    {
        /// <summary>Live console text. Drawn in its own GUI.BeginGroup(r)
        /// so it can never spill outside its panel, clipped to r, and
        /// wheel-scrolled -- instead of one endless string overlapping
        /// the graph under it. Everything here is re-read from the sim
        /// every ~CS_GAP seconds, never every frame.</summary>
        private void ConsoleText(Rect r, bool brain, int tab, float top)
        {
            float k = UIKit.Scale;
            // Only Repaint events advance the timer: IMGUI calls this several times a frame
            // (Layout, input, Repaint), so adding time on every pass would run the clock several
            // times too fast.
            _conTextT += Time.unscaledDeltaTime * (Event.current.type == EventType.Repaint ? 1f : 0f);
            // Readings change only on a Repaint, so Layout and the Repaint after it within one
            // frame see the same strings and counts.
            if (_conTextT >= CS_GAP && Event.current.type == EventType.Repaint)
            {
                _conTextT = 0;
                ConsoleTextRead();
            }
            Sim s = _conR.Sim;
            // The last real reading of the brain activity.
            BrainActivityReport ba = _liveBA.R;
            GUI.BeginGroup(r);
            // Content is laid out in group-local space and shifted up by the scroll offset; the
            // group clip hides whatever falls above or below r.
            float y = top - _conTextScroll;
            float w = r.width;
            // `KV`, `Bar` and `Para` wrap, and stack by their measured
            // height.
            if (_conSp && brain && tab == 0)
            {
                // A caller with _conSp set takes the brain's first tab and every body tab away
                // from the normal branches below.
                y = SpHoloText(y, w, s);
            }
            else if (_conSp && !brain)
            {
                y = SpVitalsText(y, w);
            }
            else if (brain && tab == 0)
            {
                _holo.SelText(out string name, out string how, out string hunt, out int hue);
                y += Para(new Rect(0, y, w, 0),
                    name, Sty(Canvas2D.Hsla(hue, 78f, 70f, 1f), true));
                if (!string.IsNullOrEmpty(how))
                    y += Para(new Rect(0, y, w, 0), how, Sty(HudMuted, true));
                if (!string.IsNullOrEmpty(hunt))
                {
                    y += Para(new Rect(0, y, w, 0), hunt, Sty(HudInk, true));
                }
                y += 4f * k;
                // Four mode buttons, then spin, then reset -- six across.
                float bw = (w - 20 * k) / 6f;
                float bh = BtnH(HudTab(false), ECHO_LINGER);
                for (int i = 0; i < 4; i++)
                    if (UIKit.FitButton(new Rect(i * (bw + 4 * k), y, bw, bh),
                                HoloBrain.MODES[i].ToUpperInvariant(), HudTab(_holo.Mode == i)))
                    {
                        _holo.Mode = i;
                        // 99 is well past any redraw gap, so the picture timer fires on the next
                        // pass instead of waiting out its interval.
                        _conDrawT = 99; // swap the picture the moment it changes
                    }
                if (UIKit.FitButton(new Rect(4 * (bw + 4 * k), y, bw, bh), "SPIN", HudTab(_holo.Spin)))
                    _holo.SetSpin(!_holo.Spin, _t);
                if (UIKit.FitButton(new Rect(5 * (bw + 4 * k), y, bw, bh), "RESET", HudTab(false)))
                {
                    _holo.ResetView(_t);
                    _conDrawT = 99;
                }
                y += bh + 6 * k;
                // `NowText`: what it is deciding, the learn meter and the
                // cell counts.
                y = NowText(y, w);
            }
            else if (brain && tab == 1)
            {
                // The firing stream: one row per lobe.
                y += Para(new Rect(0, y, w, 0), "What it is thinking about right now", HeadSty(HudTeal));
                // The trailing 2 * k adds space under the caption, before the first row.
                y += Para(new Rect(0, y, w, 0), "The longer the bar, the louder the thought. The top one wins.", Sty(HudDim, true)) + 2f * k;
                // An empty stream gets a sentence instead of a blank panel. The loop below draws
                // nothing when the count is zero.
                if (_nFire == 0)
                    y += Para(new Rect(0, y, w, 0),
                        FireStream.Empty(s), Sty(HudDim, true));
                for (int i = 0; i < _nFire; i++)
                    // Each row fits its wrapped name and steps down by its
                    // real height.
                    y += FireRow(y, w, _fireRows[i]) + 4f * k;
            }
            else if (brain && tab == 2)
            {
                // Rewiring. Where there is no reading the row says so in
                // words.
                if (_rwHead != null)
                {
                    y += Para(new Rect(0, y, w, 0), _rwHead, HeadSty(_rwHue));
                    y += Para(new Rect(0, y, w, 0), _rwText, Sty(HudMuted, true));
                    y += 2 * k;
                    // The bar's top is kept so the gold tick can be drawn over it after Bar has
                    // moved y down.
                    float bo = y;
                    y += Bar(y, w, "life so far", _rwLife, _rwHue, _rwLifeT);
                    if (Event.current.type == EventType.Repaint)
                    {
                        // The gold tick where rewiring comes on. Repaint only.
                        float bgh = BarH();
                        // Bar puts the meter at 0.37 of its own width (w less LIFT_IN), while this
                        // tick works from w. So 0.34 + 0.42 * 0.3 is a fixed guess at the 30%
                        // point, minus half the 2 px tick width. At w = 400 it lands at x of about
                        // 185.
                        Tint(new Rect(w * 0.34f + w * 0.42f * 0.3f - 1 * k, bo + 1 * k, 2 * k, bgh - 2 * k), Plain.ACT);
                    }
                    if (_rwMig != null)
                    {
                        // Loose ends are shown only together with links changed. With no migration
                        // figure both rows drop out.
                        y += KV(y, w, "links changed", _rwMig);
                        y += KV(y, w, "loose ends", _rwLoose);
                    }
                    if (_rwGrown != null)
                        y += KV(y, w, "its brain", _rwGrown);
                }
                else
                    y += Para(new Rect(0, y, w, 0), "-", Sty(HudMuted, true));
            }
            else if (!brain && tab == 0)
            {
                // Five buttons across with four 4 px gaps (16 * k). More than five systems would
                // run past the right edge.
                float bw = (w - 16 * k) / 5f;
                float bh = BtnH(HudTab(false), ECHO_LINGER);
                for (int i = 0; i < BodyMap.BM_SYS.Length; i++)
                {
                    // A button is lit only for the system the map is really
                    // showing, and a click re-reads at once.
                    if (UIKit.FitButton(new Rect(i * (bw + 4 * k), y, bw, bh),
                                BodyMap.BM_BTN[i].Replace(" SYSTEMS", ""),
                                HudTab(_body.Sys == BodyMap.BM_SYS[i] && string.IsNullOrEmpty(_body.Sel))))
                    {
                        _body.SetSystem(BodyMap.BM_SYS[i]);
                        // Setting both timers past their gaps makes the text re-read on the next
                        // Repaint, so the new system's words never lag a click.
                        _conTextT = 99;  // re-read this frame
                        _conDrawT = 99;  // and the picture with it
                    }
                }
                y += bh + 6 * k;
                if (_bmTitle != null)
                {
                    y += Para(new Rect(0, y, w, 0), _bmTitle, Sty(HudAccent, true));
                    y += Para(new Rect(0, y, w, 0), _bmBody, Sty(HudMuted, true));
                    if (!string.IsNullOrEmpty(_bmLive))
                        y += Para(new Rect(0, y, w, 0), _bmLive, Sty(HudAccent2, true));
                }
                // The colour key for the motions: one cell per motion in the
                // same hue the figure is painted in, naming it, with its live
                // value underneath.
                if (_bmKey != null)
                {
                    float kx = 0f;
                    float cw = (w - 16 * k) / 5f;
                    float fontH = UIKit.LineH(UIKit.Small);
                    // A key cell holds a label line and a value line. It is at least 34 px scaled,
                    // and taller when the font needs it.
                    float ch = Mathf.Max(34 * k, 2f * fontH + 4f * k);
                    for (int i = 0; i < _bmKey.Length; i++)
                    {
                        BodyMap.KeyCell cell = _bmKey[i];
                        Rect cr = new Rect(kx, y + 4 * k, cw, ch);
                        UIKit.DrawPanel(cr, Canvas2D.Hsla(cell.Hue, 70f, 55f, 0.09f),
                            Canvas2D.Hsla(cell.Hue, 70f, 55f, 0.34f));
                        FitLine(new Rect(cr.x + 4 * k, cr.y + 2 * k, cr.width - 8 * k, fontH),
                            cell.Label.ToUpperInvariant(), Sty(Canvas2D.Hsla(cell.Hue, 78f, 68f, 1f), false));
                        FitLine(new Rect(cr.x + 4 * k, cr.y + 2 * k + fontH, cr.width - 8 * k, fontH),
                            cell.Value, Sty(HudInk, false));
                        // Cells run left to right with no wrap. Six or more keys spill past w and
                        // are clipped by the group.
                        kx += cw + 4 * k;
                    }
                    y += ch + 8 * k;
                }
            }
            else if (!brain && tab == 1)
            {
                for (int i = 0; i < _nVb; i++)
                {
                    VitalsBars.Bar vb = _vbars[i];
                    if (!string.IsNullOrEmpty(vb.Section))
                    {
                        float sh = UIKit.LineH(UIKit.Small);
                        // A section header goes before the first bar of each group; bars with an
                        // empty Section just keep stacking.
                        y += 4 * k;
                        UIKit.Label(new Rect(0, y, w, sh), vb.Section.ToUpperInvariant(), Sty(HudDim, false));
                        y += Mathf.Max(16 * k, sh);
                    }
                    // Pct is 0..100 and Bar takes 0..1.
                    y += Bar(y, w, vb.Label, vb.Pct / 100f, vb.Color, vb.Text);
                }
            }
            else if (!brain && tab == 2)
            {
                if (_nEnz == 0)
                    y += Para(new Rect(0, y, w, 0),
                        EnergyMap.EnzEmpty(ba) ?? "-", Sty(HudDim, true));
                for (int i = 0; i < _nEnz; i++)
                {
                    EnergyMap.EnzBar eb = _enz[i];
                    // Direction sets the colour: falling is dim, rising is accent, steady is
                    // muted.
                    y += Bar(y, w, eb.Name, eb.Frac,
                        eb.Dir < 0 ? HudDim : eb.Dir > 0 ? HudAccent : HudMuted,
                        eb.Value);
                }
                y += 4 * k;
                string organ = EnergyMap.OrganLine(ba);
                string dial = EnergyMap.GlobalLine(ba);
                string now = EnergyMap.NowLine(ba);
                // Each line is optional; a null from the map drops its row instead of drawing an
                // empty key.
                if (organ != null) y += KV(y, w, "metabolism, right now", organ);
                if (dial != null) y += KV(y, w, "the old global dial", dial);
                if (now != null) y += Para(new Rect(0, y + 2 * k, w, 0), now, Sty(HudInk, true));
            }
            else if (!brain && tab == 3)
            {
                // ba may be null before the first reading. The null-conditional read skips every
                // health bar until then.
                HealthReport h = ba?.M31;
                if (h != null)
                {
                    // G255 turns a 0..255 reading into 0..1. The label converts back and rounds,
                    // so it shows the raw count again.
                    y += Bar(y, w, "reserve", G255(h.Reserve), HudAccent,
                        Mathf.RoundToInt(G255(h.Reserve) * 255f).ToString());
                    y += Bar(y, w, "immune capacity", G255(h.Capacity), HudTeal,
                        Mathf.RoundToInt(G255(h.Capacity) * 255f).ToString());
                    y += Bar(y, w, "stress", G255(h.Stress), new Color(1f, 0.71f, 0.33f),
                        Mathf.RoundToInt(G255(h.Stress) * 255f).ToString());
                    // Under 60 raw the illness bar stays teal; from 60 on it turns red.
                    y += Bar(y, w, "how ill", G255(h.Load), h.Load < 60 ? HudTeal : new Color(1f, 0.45f, 0.45f),
                        Mathf.RoundToInt(G255(h.Load) * 255f).ToString());
                    if (!h.Open)
                        y += Bar(y, w, "life so far", Mathf.Clamp01((float)ba.LifeFrac), HudDim,
                            Mathf.RoundToInt((float)ba.LifeFrac * 100f) + "%");
                    y += 4 * k;
                }
                // What it is carrying, next to how many it has coped with in
                // its life.
                if (_nIm >= 6)
                {
                    y += KV(y, w, _imRows[1].Label, _imRows[1].Value);
                    y += KV(y, w, _imRows[5].Label, _imRows[5].Value);
                }
                y += 4 * k;
                float head = UIKit.LineH(UIKit.Small);
                UIKit.Label(new Rect(0, y, w, head),
                    "what it can fight, and what is fighting it".ToUpperInvariant(),
                    Sty(HudDim, false));
                // The header is at least 18 px scaled tall, even with a small font.
                y += Mathf.Max(18 * k, head + 2 * k);
                // Every titre, scored now; the ones it is carrying are red.
                if (_nTitre == 0)
                    y += Para(new Rect(0, y, w, 0),
                        ImmuneMap.TitreEmpty(ba) ?? "-", Sty(HudDim, true));
                for (int i = 0; i < _nTitre; i++)
                {
                    ImmuneMap.TitreBar tb = _titre[i];
                    y += Bar(y, w, tb.Label, tb.Pct / 100f,
                        tb.Here ? new Color(1f, 0.45f, 0.45f) : HudTeal, tb.Value);
                }
                string nowLine = ImmuneMap.NowLine(ba);
                if (nowLine != null)
                {
                    // No fixed height: the wrapped sentence can span several
                    // lines on a narrow screen.
                    y += Para(new Rect(0, y + 4 * k, w, 0), nowLine, Sty(HudInk, true));
                }
            }
            // EndGroup must match the BeginGroup above on every path, or IMGUI's clip stack
            // breaks. No branch may return between them.
            GUI.EndGroup();
            // Real scroll extent.
            float total = y + _conTextScroll;
            // Content shorter than the panel gives 0, so it can't scroll.
            _conScrollMax = Mathf.Max(0f, total - r.height);
            // When content shrinks (tab change, shorter reading) the offset is pulled back so the
            // panel never scrolls into empty space.
            if (_conTextScroll > _conScrollMax)
            {
                _conTextScroll = _conScrollMax;
            }
            if (!_conCol) ConsoleScrollBar(r);
            Event ev = Event.current;
            // A drag is taken as a scroll only when no canvas, title or scrollbar drag is in
            // progress, so those gestures keep their events.
            if (ev.type == EventType.MouseDrag && r.Contains(ev.mousePosition)
                && !_conDragCanvas && !_conDragTitle && !_conDragBar)
            {
                // Dragging down (positive delta) moves the content down, which lowers the offset.
                _conTextScroll = Mathf.Clamp(_conTextScroll - ev.delta.y, 0f, _conScrollMax);
                ev.Use();
            }
            else if (!_conCol && ev.type == EventType.ScrollWheel && r.Contains(ev.mousePosition))
            {
                // Each wheel unit moves 20 scaled px. Clamping keeps the offset within 0..max.
                _conTextScroll = Mathf.Clamp(_conTextScroll + UIKit.WheelY(ev) * 20f * UIKit.Scale,
                    0f, _conScrollMax);
                ev.Use();
            }
        }

        // ---- text helpers -------------------------------------------
        // One GUIStyle per distinct colour and wrap mode, cached.

        private static GUIStyle Sty(Color c, bool wrap)
        {
            // UIKit.Small is rebuilt on a font recreation: a cached style
            // would keep the dead font and quietly blank the text.
            if (!ReferenceEquals(_stySrc, UIKit.Small))
            {
                // The whole cache is dropped, not one entry, because every style in it was cloned
                // from the old font.
                _sty.Clear();
                _stySrc = UIKit.Small;
            }
            // Colour channels packed into one key, 8 bits each at 32/24/16/8 bits, with the wrap
            // flag in bit 0. Colours that round to the same 0..255 channels share a style.
            long key = ((long)Mathf.RoundToInt(c.r * 255) << 32) | ((long)Mathf.RoundToInt(c.g * 255) << 24)
                     | ((long)Mathf.RoundToInt(c.b * 255) << 16) | ((long)Mathf.RoundToInt(c.a * 255) << 8)
                     | (wrap ? 1L : 0L);
            GUIStyle st;
            if (_sty.TryGetValue(key, out st)) return st;
            // Past 256 entries the cache is cleared outright, not trimmed. Continuously changing
            // hues would otherwise grow it without bound.
            if (_sty.Count > 256) _sty.Clear(); // bounded against hue swings
            // Rich text is on, so values can carry their own colour tags.
            st = new GUIStyle(UIKit.Small) { wordWrap = wrap, richText = true };
            st.normal.textColor = c;
            _sty[key] = st;
            return st;
        }
        // ---- rewiring ------------------------------------------------
        // Everything the Rewiring tab says comes out of the brain's own
        // report or, for the part count, out of the brain map.
        private void RewireRead(Sim sim, BrainActivityReport ba)
        {
            M21Report m = ba?.M21;
            // The part count is cleared on every read, so it shows only when this read fills it.
            _rwGrown = null;
            if (m == null)
            {
                // No report to read: say honestly where it stands instead of
                // leaving a stale reading.
                if (!_conSp)
                {
                    // With no report and _conSp off, a null head makes the tab show a dash.
                    _rwHead = null;
                    return;
                }
                _rwHead = sim.Alive
                    ? "Its brain is still taking shape" : "Its brain is still";
                _rwHue = HudDim;
                _rwLife = 0;
                _rwLifeT = "0%";
                _rwMig = null;
                _rwLoose = null;
                _rwText = sim.Alive
                    ? "Rewiring starts once its brain has grown. Check back a little later."
                    : "The shape a whole life of learning left behind.";
                return;
            }
            // The maturity fraction the gold tick marks.
            const float MATURE = 0.30f;
            // Rewiring counts only in a living brain that reports it is recycling.
            bool rewiring = sim.Alive && m.Recycling;
            _rwLife = Mathf.Clamp01((float)ba.LifeFrac);
            _rwLifeT = Mathf.RoundToInt(_rwLife * 100) + "%";
            _rwHue = !sim.Alive ? HudDim : rewiring ? Plain.GOOD : HudTeal;
            _rwHead = !sim.Alive ? "Its brain is still"
                : rewiring ? "Rewiring its brain" : "Too young to rewire yet";
            _rwText = !sim.Alive ? "The shape a whole life of learning left behind."
                : rewiring ? "Links it no longer uses come loose and grow back toward what it is doing now."
                : "Its wiring settles first. Rewiring starts at the gold mark, once it has lived " + Mathf.RoundToInt(MATURE * 100) + "% of its life.";
            // The migration count shows when it is non-zero or rewiring is on. Otherwise the
            // "links changed" row, and loose ends with it, are hidden.
            _rwMig = m.Migrations > 0 || rewiring ? m.Migrations.ToString() : null;
            _rwLoose = m.LooseDends.ToString();
            if (_conSp)
            {
                BrainMap bm = Reports.BrainMapOf(sim);
                if (bm != null && bm.Lobes != null)
                {
                    int grown = 0;
                    // Count and array length can differ; the smaller one bounds the loop so it
                    // never reads past either.
                    int n2 = Mathf.Min(bm.Count, bm.Lobes.Length);
                    for (int i = 0; i < n2; i++)
                        if (bm.Lobes[i] != null && bm.Lobes[i].Origin == 2) grown++; // copied by growth
                    _rwGrown = n2 + " brain parts" + (grown > 0 ? ", " + grown + " grown by copying" : "");
                }
                // "0" is only shown while rewiring is on.
                if (m.Migrations == 0 && !rewiring) _rwMig = null;
            }
        }
        private void NowRead(Sim sim, BrainActivityReport ba)
        {
            if (ba == null)
            {
                // With no reading, NowText draws nothing.
                _nowLine = null;
                return;
            }
            if (!sim.Alive)
            {
                // It has stopped deciding, and a board that still says so is
                // lying.
                _nowLine = "Its brain is still. It has passed on.";
                // -1 tells NowText to stop after the headline lines and skip the learn bar and
                // cell counts.
                _nowLearn = -1f;
                _nowCells = null;
                return;
            }
            // A notable intention when there is one, otherwise the action.
            _nowLine = "Deciding: " + (MindEyeText.Notable(sim) ?? Buddies.Habitat.Live.ThoughtWords.Act(sim));
            // The stage, the learned schema and its own act, from the sim.
            _eyeStage = MindEyeText.Stage(sim);
            _eyeSchema = MindEyeText.Schema(sim);
            _eyeWay = sim.Eye != null && sim.Eye.WaySerial > 0
                ? "Its own act: " + MindWays.ProgramWords(sim.Eye.WayProg)
                  + (sim.Eye.WayHow == 2 ? " (learned by watching)" : " (worked out by trying)")
                : null;
            // The learn bar: how many links have taken a firmer hold, as a
            // fraction of all of them.
            float openness = ba.DendCount > 0
                ? Mathf.Clamp01((float)ba.PlasticDends / ba.DendCount) : 0f;
            _nowLearn = openness;
            // CARE_HOLD_S and CS_GAP are used here as fraction thresholds, the higher first.
            // Anything under CS_GAP reads "set in its ways".
            _nowLearnT = openness >= CARE_HOLD_S ? "learning fast"
                : openness >= CS_GAP ? "still learning" : "set in its ways";
            _nowLearnC = openness >= CARE_HOLD_S ? Plain.GOOD
                : openness >= CS_GAP ? Plain.INFO : HudMuted;
            // Invariant "N0" gives grouped whole numbers, e.g. 12,345, in every locale.
            _nowCells = ba.NeuronCount.ToString("N0", CultureInfo.InvariantCulture) + " brain cells  -  "
                + ba.DendCount.ToString("N0", CultureInfo.InvariantCulture) + " links between them";
        }

        /// <summary>The sim's current read as lines: what it is deciding,
        /// its stage, its schema, its own act, the learn bar, and how much
        /// is in that brain. Returns the new y so a caller can keep
        /// stacking.</summary>
        private float NowText(float y, float w)
        {
            // A null headline means there is nothing to show yet, so the whole block is skipped.
            if (_nowLine == null) return y;
            float k = UIKit.Scale;
            y += 8f * k;
            y += Para(new Rect(0, y, w, 0), _nowLine, HeadSty(Plain.ACT));
            if (_eyeStage != null)
                y += Para(new Rect(0, y + 2 * k, w, 0), _eyeStage, Sty(Color.white, true)) + 2 * k;
            if (_eyeSchema != null)
                y += Para(new Rect(0, y, w, 0), _eyeSchema, Sty(HudDim, true));
            if (_eyeWay != null)
                y += Para(new Rect(0, y + 2 * k, w, 0), _eyeWay, Sty(Plain.GOOD, true));
            // The -1 sentinel from a dead creature's read ends the block here.
            if (_nowLearn < 0f) return y;
            y += Bar(y, w, "open to learning", _nowLearn, _nowLearnC, _nowLearnT);
            if (_nowCells != null)
                y += Para(new Rect(0, y + 2 * k, w, 0), _nowCells, Sty(HudDim, true));
            return y;
        }

        /// <summary>One row of a key and a rich-text value, wrapping and
        /// stacking by its own height. The value is drawn with a white
        /// content colour so its markup supplies the colours.</summary>
        private float KVR(float y, float w, string k, string rich)
        {
            float k2 = UIKit.Scale;
            float kw = w * 0.42f - 4 * k2;
            float kh = Mathf.Max(18 * k2, UIKit.LineH(UIKit.Small));
            FitLine(new Rect(0, y, kw, kh), k, Sty(HudMuted, false));
            GUIStyle ss = Sty(Color.white, true);
            // The row is as tall as the wrapped value and never shorter than one key line.
            float vh = Mathf.Max(kh, WrapH(ss, rich, w * 0.58f));
            {
                Color sc = UnityEngine.GUI.contentColor;
                // The global content colour tints every label. Setting white lets the markup
                // colours show as written; putting the old colour back keeps later controls as
                // they were.
                UnityEngine.GUI.contentColor = Color.white; // change-then-restore
                UIKit.Label(new Rect(w * 0.42f, y, w * 0.58f, vh), rich ?? "", ss);
                UnityEngine.GUI.contentColor = sc;
            }
            return vh + 2 * k2;
        }

        /// <summary>A key and its value, the value WRAPPING and the row
        /// STACKING BY ITS OWN HEIGHT. The key goes through `FitLine`,
        /// which narrows a key straddling its column.</summary>
        private float KV(float y, float w, string k, string v)
        {
            float k2 = UIKit.Scale;
            float kw = w * 0.42f - 4 * k2;
            float kh = Mathf.Max(18 * k2, UIKit.LineH(UIKit.Small));
            FitLine(new Rect(0, y, kw, kh), k, Sty(HudMuted, false));
            GUIStyle vs = Sty(HudInk, true);
            float vh = Mathf.Max(kh, WrapH(vs, v, w * 0.58f));
            UIKit.Label(new Rect(w * 0.42f, y, w * 0.58f, vh), v ?? "", vs);
            return vh + 2 * k2;
        }

        private static float BarH()
        {
            // At least CON_GRAB scaled px tall, and taller when the small font needs more than its
            // line plus 6 px.
            return Mathf.Max(CON_GRAB * UIKit.Scale, UIKit.LineH(UIKit.Small) + 6f * UIKit.Scale);
        }

        /// <summary>A labelled 0..1 bar. Wide: label, bar and value on one row.
        /// Narrow (under 330 scaled px): label and value on one line, the bar
        /// on the row below.</summary>
        private float Bar(float y, float w, string label, float frac, Color col, string val)
        {
            float k = UIKit.Scale;
            float bh = BarH();
            float fontH = UIKit.LineH(UIKit.Small);
            // A rich value keeps its own colours; a plain one is the bar's
            // colour lifted toward white.
            GUIStyle vs = Sty(val != null && val.Length > 7 && val[0] == '<'
                ? Color.white : Color.Lerp(col, Color.white, CS_GAP), false);
            float bw = w - LIFT_IN * k;

            // Under 330 scaled px the label, meter and value will not fit on one row, so the meter
            // goes on its own line below.
            if (w < 330 * k)
            {
                FitLine(new Rect(0, y, bw * 0.64f, fontH), label, Sty(HudInk, false));
                // The alignment is set on a cached style shared with every other user of that
                // colour, so it is put back to UpperLeft right after the draw.
                vs.alignment = TextAnchor.UpperRight;
                FitLine(new Rect(bw * 0.64f, y, bw * 0.36f, fontH), val ?? "", vs);
                vs.alignment = TextAnchor.UpperLeft;
                Plain.Meter(new Rect(0, y + fontH + 1 * k, bw, 8 * k), frac, col);
                // One text line, a 1 px gap, the 8 px meter and 4 px of spacing: fontH + 13 * k.
                return fontH + 13 * k;
            }
            // Wide layout: label in the left 36%, meter from 37% to 75%, value right-aligned in
            // the last 24%. The label is centred vertically in the bar height.
            FitLine(new Rect(0, y + (bh - fontH) * 0.5f, bw * 0.36f, fontH), label, Sty(HudInk, false));
            Plain.Meter(new Rect(bw * 0.37f, y, bw * 0.38f, bh), frac, col);
            vs.alignment = TextAnchor.MiddleRight;
            FitLine(new Rect(bw * 0.76f, y, bw * 0.24f, bh), val ?? "", vs);
            vs.alignment = TextAnchor.UpperLeft;
            return bh + 3 * k;
        }

        private static GUIStyle HeadSty(Color c)
        {
            // Same font check as Sty, against the heading font this time.
            if (!ReferenceEquals(_headSrc, UIKit.H2))
            {
                _head.Clear();
                _headSrc = UIKit.H2;
            }
            // No wrap bit here: every heading style wraps.
            long key = ((long)Mathf.RoundToInt(c.r * 255) << 32) | ((long)Mathf.RoundToInt(c.g * 255) << 24)
                     | ((long)Mathf.RoundToInt(c.b * 255) << 16) | ((long)Mathf.RoundToInt(c.a * 255) << 8);
            GUIStyle st;
            if (_head.TryGetValue(key, out st)) return st;
            st = new GUIStyle(UIKit.H2) { wordWrap = true, richText = false,
                alignment = TextAnchor.UpperLeft, clipping = TextClipping.Overflow };
            st.normal.textColor = c;
            _head[key] = st;
            return st;
        }

        /// <summary>One row of the firing stream: the lobe in its hue, the
        /// wrapped thought under it, and a small meter on the right. The
        /// winning row is drawn in the act colour. Returns its height.</summary>
        private float FireRow(float y, float w, FireStream.Row row)
        {
            float k = UIKit.Scale;
            float lh = UIKit.LineH(UIKit.Small);
            GUIStyle ns = row.Win ? Sty(Plain.ACT, true) : row.Learned ? Sty(HudMuted, true) : Sty(HudInk, true);
            // The name wraps in the width left after the 70 px meter column, and takes at least
            // one line.
            float nh = Mathf.Max(Mathf.Max(18 * k, lh), WrapH(ns, row.Name, w - 70 * k));
            // The row is the lobe line, the wrapped name and GUIDE_ORBIT_MIN scaled px of padding.
            Rect rr = new Rect(0, y, w, lh + nh + GUIDE_ORBIT_MIN * k);
            // Tints are drawn on Repaint only; other event passes have nothing to draw them into.
            if (Event.current.type == EventType.Repaint)
            {
                Tint(rr, row.Win ? new Color(Plain.ACT.r, Plain.ACT.g, Plain.ACT.b, 0.14f)
                    : Canvas2D.Hsla(row.Hue, 70f, 50f, 0.08f));
                Tint(new Rect(rr.x, rr.y, 3 * k, rr.height),
                    row.Win ? Plain.ACT : Canvas2D.Hsla(row.Hue, 80f, 60f, 1f));
            }
            FitLine(new Rect(LIFT_IN * k, y + 5 * k, w - 70 * k, lh), PlainLobe(row.Lobe),
                Sty(Canvas2D.Hsla(row.Hue, 78f, 70f, 1f), false));
            UIKit.Label(new Rect(LIFT_IN * k, y + 5 * k + lh, w - 70 * k, nh), row.Name, ns);
            // The meter is centred vertically in the row, 6 px up from the middle.
            Plain.Meter(new Rect(w - 54 * k, rr.center.y - 6 * k, 48 * k, GUIDE_ORBIT_MIN * k), row.Pct / 100f,
                row.Win ? Plain.ACT : Canvas2D.Hsla(row.Hue, 85f, 62f, 1f));
            return rr.height;
        }

        /// <summary>One lobe inside a firing row, named in plain words;
        /// the grown copies say so.</summary>
        private static string PlainLobe(string kind)
        {
            // This runs for every row on every repaint, and the substring
            // searches allocate. A lobe kind never changes, so the answer is
            // cached the first time it is asked.
            if (string.IsNullOrEmpty(kind)) return "";
            // The key is the raw kind, so the same kind in different case or spacing gets its own
            // entry.
            string cached;
            if (_plainLobe.TryGetValue(kind, out cached)) return cached;

            string s = kind.ToLowerInvariant();
            string copy = "";
            int c = s.IndexOf(" copy", StringComparison.Ordinal);
            // c > 0, not >= 0: a kind starting with " copy" is left whole.
            if (c > 0) { s = s.Substring(0, c); copy = " (copy)"; }
            int i = Array.IndexOf(Norvanor.LOBES, s);
            if (i < 0)
            {
                // On a miss, search by name from index 13 on. The lookup below uses KIND_INFO by
                // the same index.
                for (int j = 13; j < HoloMind.KIND_INFO.Length; j++)
                    if (HoloMind.KIND_INFO[j][0] == s) { i = j; break; }
            }
            // A kind found nowhere is shown lower-cased as given, with the copy note added.
            string name = (i >= 0 && i < HoloMind.KIND_INFO.Length ? HoloMind.KIND_INFO[i][0] : s) + copy;

            // The lobe-name cache is capped at 256 entries and cleared whole, as the style cache
            // is.
            if (_plainLobe.Count > 256) _plainLobe.Clear();
            _plainLobe[kind] = name;
            return name;
        }
        /// <summary>Paragraph of WRAPPING text whose height is the height it
        /// WILL WRAP TO -- computed first, from the same style and width it
        /// is drawn with, so the next block starts below the last wrapped
        /// line. A line that fits a single row comes back as that one
        /// row.</summary>
        private static float Para(Rect r, string text, GUIStyle st)
        {
            // Height is measured with the same style and width used to draw, so the next block
            // starts right under the last wrapped line.
            float h = WrapH(st, text, r.width);
            UIKit.Label(new Rect(r.x, r.y, r.width, h), text ?? "", st);
            // The 3 px scaled after each paragraph is part of the returned height.
            return h + 3 * UIKit.Scale;
        }

        // ---- create ------------------------------------------------------

        private void CraftOpen()
        {
            // Any earlier scene is closed first, so opening twice never leaves two scenes or stale
            // bindings.
            CraftClose();
            _craftOff = null;
            _craftPerfT = 0;
            // The knob state is kept as it stood when the view opened.
            _craftKnobWas = ThingLook.KnobOn;
            // With no run or stage the view stays closed, and _craftOff stays null since nothing
            // failed.
            if (_run == null || _stage == null) return;
            ValeShared shared = _run.Vale;
            DevCraftStart();
            if (_assets == null || _assets.Craft == null)
            {
                // The things are still made (the sim runs); they are just not
                // drawn. Say that loudly.
                _craftOff = _assets != null && !string.IsNullOrEmpty(_assets.CraftProblem)
                    ? _assets.CraftProblem : "the craft kit did not load";
                // A missing kit is logged as an error and put in a banner, not just left as an
                // empty view.
                UnityEngine.Debug.LogError("[VALE] the craft view is OFF: " + _craftOff
                    + " -- the things are still made (the sim runs), they are just not drawn");
                Banner("THE THINGS ARE NOT DRAWN - " + WildsClip(_craftOff));
                if (_devCraft) UnityEngine.Debug.LogError(
                    "[CRAFT] demo cannot play: the craft view is off (" + WildsClip(_craftOff) + ")");
                return;
            }
            try
            {
                // The scene is built first, so a failure in the check or the log below still
                // reaches the catch and disposes it.
                _craft = new CraftScene(_world, _assets.Craft, _assets.CraftInfo, _W, _terrain);
                // The art loaded; check it against the recipe table.
                string checkProblem = ThingLook.CheckTable(out int knobPieces, out int pieceTotal);
                CraftKitInfo kitNow = _assets.CraftInfo;
                int stoneNow = 0;
                int bridgeNow = 0;
                int built = Craft.ThingCount(shared);
                for (int i = 0; i < built; i++)
                {
                    ThingView tv = default;
                    // A slot that can't be read is skipped, not counted.
                    if (!Craft.ThingAt(shared, i, out tv)) continue;
                    if (tv.Recipe == 2) stoneNow++;
                    if (tv.Stage >= 2) bridgeNow++;
                }
                int bridgeAt = Craft.BridgeIndex(shared);
                UnityEngine.Debug.Log("[CRAFT] view open: things " + built
                    + " (done " + bridgeNow + ", stones " + stoneNow + "), bridge "
                    + (bridgeAt >= 0
                        ? BridgeForm.KEYS[UnityEngine.Mathf.Clamp(
                              Craft.BridgeFormOf(shared, shared.Structures[bridgeAt]), 0, 8)]
                            + " stage " + shared.Structures[bridgeAt].Stage
                        : "none")
                    + ", kit " + _assets.Craft.Pieces.Count
                    + " pieces md5 " + _assets.Craft.Md5
                    + " (thing pieces " + (pieceTotal - knobPieces) + " / " + pieceTotal + ")"
                    + ", parts list " + (kitNow != null
                        ? kitNow.Anchors.Count + " trinket designs anchored, "
                          + kitNow.Ornaments.Count + " ornament sets"
                        : "NONE")
                    + ", knob " + (ThingLook.KnobOn ? "on" : "OFF")
                    + (Craft.Faulted(shared) ? ", THE CRAFT IS FAULTED THIS SESSION (the things stand as they were)" : ""));
                // A kit that lacks pieces still opens; the gap is reported and the view stays on.
                if (checkProblem != null)
                {
                    UnityEngine.Debug.LogError("[VALE] the craft kit vs the recipe table: " + checkProblem);
                    Banner("THE CRAFT KIT LACKS PIECES - " + WildsClip(checkProblem));
                }
            }
            catch (Exception e)
            {
                _craftOff = "the craft view failed to open: " + e.GetType().Name + ": " + e.Message;
                UnityEngine.Debug.LogError("[VALE] " + _craftOff + "\n" + e);
                Banner("THE THINGS ARE NOT DRAWN - " + WildsClip(_craftOff));
                // A scene built before the failure is disposed. Any error in disposing is
                // swallowed so the first one is the one reported.
                if (_craft != null)
                {
                    try { _craft.Dispose(); } catch { }
                    _craft = null;
                }
            }
        }

        /// <summary>The one place the craft scene is destroyed. Idempotent;
        /// also unbinds the thing looks.</summary>
        private void CraftClose()
        {
            if (_craft != null)
            {
                // A failed dispose is logged, and the field is cleared anyway, so the next close
                // doesn't try again.
                try { _craft.Dispose(); } catch (Exception e) { UnityEngine.Debug.LogError("[VALE] craft close: " + e.Message); }
                _craft = null;
            }
            // Unbind runs even when no scene existed, so the thing looks never keep a binding to a
            // scene that is gone.
            ThingLook.Unbind();
        }
    } // end class
} // end namespace
