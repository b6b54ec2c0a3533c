/*
 * Draws the FORM tab of the species card and runs two scripted demos and the LIFE FX preview for
 * the lab's vale. DrawFormTab only reads _ft fields that BuildFormTab fills for one life (_ftFor),
 * so the card shows whatever was last built. DriveFormTabDemo picks the living FORM buddy with the
 * highest FtInterest, opens its tab and logs the card every five seconds. The LIFE FX side is a
 * small state machine: FxPress or FxLoopStart choose actors by genome seed, FxBegin starts a step
 * and frames the camera, and DriveFx advances its clock each frame. When a looping step ends,
 * DriveFx waits out a gap and then calls FxNext for the following step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Buddies.Evolution;
using Buddies.PeldeMex;
using Buddies.Evolution.View;
using Buddies.Evolution.Organism;

namespace Buddies.Lab
{
    /// <summary>
    /// The FORM tab: the species card reads from the life itself -- segment count, limb
    /// pairs, the head, growth, proportions, the coat and its pattern, the carried wounds,
    /// and the rarity score. The demo leg walks a FORM buddy onto that tab and holds long
    /// enough to read it.
    /// LIFE FX: the life's acts, marked where they happen -- LINK (two lives drift together),
    /// COMPILE (a young life being built), FAILED COMPILE (the dud that gutters out) and
    /// FIRST EXECUTION. Each plays on the picked buddy and, when it can, its nearest neighbour.
    /// </summary>
    internal sealed partial class LabEvolution
    {
        private void DrawFormTab(Rect r)
        {
            // Both style sets must exist before any label below uses _line, _tiny or _wrapCon.
            EnsureConStyles();
            EnsureThoughtStyles();
            // If the last build gave no readable form, the note is shown in place of the card and
            // nothing else is drawn.
            if (!_ftOk)
            {
                GUI.Label(new Rect(r.x, r.y + 4f, r.width, 90f), _ftNote, LabStyle.Help);
                return;
            }
            float cw = r.width - 18f;
            // Adds up the heights the sections below step y through, so the scroll view's content
            // rect covers them. The scar section counts at least one row because the "none" line
            // takes a row when there are no scars. Changing a section's spacing below needs the
            // matching change here.
            float content = 174f + _ftSegN * 18f + 60f + MD_PROGRESS_S + 24f + 70f + 18f + 32f + MD_PROGRESS_S + 24f + 60f + MD_PROGRESS_S + 24f + 40f + 20f + 20f + MD_PROGRESS_S + 24f + Mathf.Max(1, _ftScarN) * 18f + MD_PROGRESS_S + 24f + 34f + 20f + 20f + _ftRarTopN * 20f + 12f;
            _conScroll = GUI.BeginScrollView(r, _conScroll, new Rect(0f, 0f, cw, content));
            float y = 0f;
            MdHead(ref y, cw, "THE PLAN  -  what it is built from");
            _line.normal.textColor = LabStyle.Gold; GUI.Label(new Rect(0f, y, cw, 18f), _ftTitle, _line); y += 20f;
            _line.normal.textColor = LabStyle.Teal; GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftRule, _line); y += 20f;
            // The plan box is centred in the content width, with its left edge clamped to 0 when
            // the panel is narrower than FT_PW.
            Rect pr = new Rect(Mathf.Max(0f, (cw - FT_PW) * 0.5f), y, FT_PW, FT_PH);
            Bx(pr, BAR_BG);
            // The plan rectangles are drawn only on Repaint events; IMGUI also calls this code for
            // layout and input events, where drawing would be wasted.
            if (Event.current.type == EventType.Repaint)
            {
                for (int i = 0; i < _ftRectN; i++)
                {
                    // Stored rects are relative to the plan box, so each one is shifted by the box
                    // origin.
                    Rect q = _ftRect[i];
                    Color c = FtColor(_ftRectKind[i]);
                    Bx(new Rect(pr.x + q.x, pr.y + q.y, q.width, q.height), c);
                }
            }
            // Skips past the plan box to the colour key below it.
            y += 104f;
            float lx = pr.x;
            // The key starts at kind 1, so the head colour (kind 0) gets no key entry; the six
            // other kinds are spaced 66 px apart from the plan box's left edge.
            for (int k = 1; k < 7; k++)
            {
                Bx(new Rect(lx, y + 5f, 8f, 8f), FtColor(k));
                _tiny.normal.textColor = LabStyle.Dim;
                GUI.Label(new Rect(lx + 11f, y + 1f, 56f, 16f), FT_KIND_KEY[k], _tiny);
                lx += 66f;
            }
            y += 20f;
            for (int i = 0; i < _ftSegN; i++)
            {
                _line.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftSegLines[i], _line);
                y += 18f;
            }
            _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftPlanCover, _line); y += 20f;
            GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftHeadLine, _line); y += 20f;
            GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftWeapons, _line); y += 30f;

            MdHead(ref y, cw, "GROWTH  -  its mass over its life");
            Rect gr = new Rect(0f, y, cw, 66f);
            Bx(gr, BAR_BG);
            if (Event.current.type == EventType.Repaint)
            {
                // The bar width splits the graph into 48 slots, and i / 47 maps bar 0 to 0 and bar
                // 47 to 1, the same 0..1 scale as _ftGrowNowX.
                float bw = (cw - 4f) / 48f;
                for (int i = 0; i < FT_GN; i++)
                {
                    // Each bar is its mass as a share of _ftGrowMax, clamped to 0..1, times 60 px,
                    // with a floor of 1 px so a zero sample stays visible.
                    float bh = Mathf.Max(1f, 60f * Mathf.Clamp01(_ftGrow[i] / _ftGrowMax));
                    float hrz = i / 47f;
                    // Bars at or before the life's current point on the axis get the lighter mix;
                    // later bars get the darker one.
                    Bx(new Rect(2f + i * bw, gr.yMax - 3f - bh, Mathf.Max(1f, bw - 1f), bh), hrz <= _ftGrowNowX ? LabStyle.Mix(LabStyle.Teal, LabStyle.Deep, 0.25f) : LabStyle.Mix(LabStyle.Teal, LabStyle.Deep, 0.6f));
                }
                // The gold marker sits at the current age's x and the current mass's height, on a
                // thin vertical line through the graph.
                float nx = 2f + _ftGrowNowX * (cw - 4f);
                float ny = gr.yMax - 3f - 60f * Mathf.Clamp01(_ftGrowNowY / _ftGrowMax);
                Bx(new Rect(nx - 0.5f, gr.y + 2f, 1f, gr.height - 4f), LabStyle.Mix(LabStyle.Gold, LabStyle.Deep, 0.4f));
                Bx(new Rect(nx - 4f, ny - 4f, 8f, 8f), LabStyle.Gold);
                // A faint horizontal line marks the peak mass on the same scale as the bars.
                float peak = gr.yMax - 3f - 60f * Mathf.Clamp01(_ftGrowPeakY / _ftGrowMax);
                Bx(new Rect(2f, peak, cw - 4f, 1f), new Color(1f, 1f, 1f, 0.18f));
            }
            y += 70f;
            _tiny.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(0f, y, cw, 16f), _ftGrowLine, _tiny); y += 18f;
            _wrapCon.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(0f, y, cw, 32f), _ftGrowNote, _wrapCon); y += 42f;

            MdHead(ref y, cw, "PROPORTIONS  -  as multiples of today's buddy");
            _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftProp1, _line); y += 20f;
            GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftProp2, _line); y += 20f;
            GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftAllo, _line); y += 30f;

            MdHead(ref y, cw, "PIGMENT + PATTERN");
            float cx = 8f;
            // Each Swatch call returns the x for the next one, so the swatches run left to right
            // with an 8 px gap between them.
            cx = Swatch(cx, y, 46f, _ftCoat, "coat");
            cx = Swatch(cx, y, 46f, _ftCoatB, "spread");
            cx = Swatch(cx, y, 30f, _ftIrisA, "iris");
            cx = Swatch(cx, y, 30f, _ftIrisB, "iris 2");
            cx = Swatch(cx, y, 30f, _ftMark, "mark");
            DrawPatternSwatch(new Rect(cx + MD_PROGRESS_S, y, 120f, 34f)); y += 40f;
            _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftPigment, _line); y += 20f;
            GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftIris, _line); y += 20f;
            GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftPattern, _line); y += 30f;

            MdHead(ref y, cw, _ftScarHead);
            // With no scars, a single dim line takes the row that the content height reserves.
            if (_ftScarN == 0) { _line.normal.textColor = LabStyle.Dim2; GUI.Label(new Rect(8f, y, cw - 8f, 18f), "none - no wound has marked this body yet", _line); y += 18f; }
            for (int i = 0; i < _ftScarN; i++)
            {
                // A scar line ending in "FRESH" gets a pink tick and full ink text; older scars
                // are dimmed.
                bool fresh = _ftScarLines[i].EndsWith("FRESH", StringComparison.Ordinal);
                Bx(new Rect(0f, y + 4f, 3f, 11f), fresh ? new Color(1f, 0.5f, 0.64f) : LabStyle.Dim2);
                _line.normal.textColor = fresh ? LabStyle.Ink : LabStyle.Dim; GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftScarLines[i], _line); y += 18f;
            }
            y += MD_PROGRESS_S;

            MdHead(ref y, cw, _ftRarHead);
            if (_ftRarOk)
            {
                float tx = 0f;
                // Eight tier cells with 2 px gaps (7 gaps = 14 px) fit the width, and each cell is
                // at most 54 px wide.
                float tw = Mathf.Min(54f, (cw - 14f) / 8f);
                for (int i = 0; i < 8; i++)
                {
                    Rect tr = new Rect(tx + i * (tw + 2f), y, tw, 14f);
                    // The cell colours run from Dim2 at tier 0 to Gold at tier 7; only the life's
                    // own tier is drawn at its full colour.
                    Color c = LabStyle.Mix(LabStyle.Dim2, LabStyle.Gold, i / 7f);
                    Bx(tr, i == _ftTier ? c : LabStyle.Mix(LabStyle.Deep, c, 0.18f));
                    Frame1(tr, LabStyle.Mix(LabStyle.Line, c, i == _ftTier ? 0.9f : 0.3f));
                }
                y += 20f;
                _line.normal.textColor = LabStyle.Gold; GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftRarScore, _line); y += 20f;
                _line.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftRarNovel, _line); y += 20f;
                for (int i = 0; i < _ftRarTopN; i++) { _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(8f, y, cw - 8f, 18f), _ftRarTop[i], _line); y += 20f; }
            }
            else { _line.normal.textColor = LabStyle.Dim2; GUI.Label(new Rect(8f, y, cw - 8f, 18f), "the rarity score is not available for this life", _line); }
            GUI.EndScrollView();
        }

        /// <summary>The FORM kinds' colours, by kind index.</summary>
        private static Color FtColor(int kind)
        {
            // Any kind index outside 0..5, negative ones included, falls to the tail colour.
            switch (kind)
            {
                case 0: return FT_HEAD;
                case 1: return FT_SEG;
                case 2: return FT_LEG;
                case 3: return FT_ARM;
                case 4: return FT_WING;
                case 5: return FT_FIN;
                default: return FT_TAIL;
            }
        }

        private float Swatch(float x, float y, float w, Color c, string label)
        {
            // The label sits just under the 22 px chip and may run 8 px past it into the gap
            // before the next swatch.
            Bx(new Rect(x, y, w, 22f), c);
            Frame1(new Rect(x, y, w, 22f), LabStyle.Line);
            _tiny.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(x, y + 21f, w + 8f, 14f), label, _tiny);
            return x + w + 8f;
        }

        /// <summary>The pattern rendered small over the coat: a staggered spot grid, upright
        /// bars, or nested rings -- the mark contrast sets how far it pulls from the coat.</summary>
        private void DrawPatternSwatch(Rect q)
        {
            Bx(q, _ftCoat);
            Frame1(q, LabStyle.Line);
            // Pattern kind 0 is a plain coat, and the marks are painted only on Repaint events.
            if (Event.current.type != EventType.Repaint || _ftPatKind == 0) return;
            // Contrast 0 puts the mark 35% of the way from coat to pattern colour, and contrast 1
            // puts it fully at the pattern colour.
            Color mk = Color.Lerp(_ftCoat, _ftPat, 0.35f + 0.65f * _ftPatContrast);
            if (_ftPatKind == 1)
            {
                for (int row = 0; row < 3; row++)
                    for (int s = 0; s < 9; s++)
                    {
                        // Odd rows shift by half a spot pitch, which gives the staggered grid.
                        float off = (row % 2) * 6f;
                        Bx(new Rect(q.x + 4f + s * 13f + off, q.y + 4f + row * MD_PROGRESS_S, 6f, 6f), mk);
                    }
            }
            else if (_ftPatKind == 2)
            {
                for (int s = 0; s < 10; s++)
                    Bx(new Rect(q.x + 3f + s * 12f, q.y + 2f, 6f, q.height - 4f), mk);
            }
            else
            {
                // Each ring is inset 6 px on the sides and 3 px top and bottom; rings that shrink
                // below 4 by 3 px are skipped. In the 120 by 34 swatch, all five rings are drawn.
                for (int ring = 0; ring < 5; ring++)
                {
                    Rect rr = new Rect(q.x + 3f + ring * 6f, q.y + 3f + ring * 3f,
                        q.width - 6f - ring * 12f, q.height - 6f - ring * 6f);
                    if (rr.width > 4f && rr.height > 3f) Frame1(rr, mk);
                }
            }
        }

        /// <summary>The FORM tab demo's vale: under the fight demos the germ write is held
        /// off, the vale is stepped on and every FORM founder is brought to the adult stage;
        /// a few more steps give the tab a life to read.</summary>
        private ValeShared FoundFormTabVale(List<string> seeds)
        {
            // Saves the global germ flag so the finally block can restore it even if Found throws.
            bool germs = EvoVale.FoundGerms;
            if (FightsDemoArg || FightDemoArg) EvoVale.FoundGerms = false;
            ValeShared va;
            try { va = EvoVale.Found(_home, seeds, _lifeScale, "sgwhc", "lab-evolution-" + _deed, EvoFounders.Birds); }
            finally { EvoVale.FoundGerms = germs; }
            int advanced = 0;
            if (FightsDemoArg || FightDemoArg)
            {
                // Under the fight demos, 400 single steps run first so the vale is settled before
                // any age is forced.
                for (int pre = 0; pre < 400; pre++) ValeShared.Step(va, 1);
                int adult = Norvanor.LIFE_STAGES.Length - 1;
                foreach (Sim o in va.Residents)
                {
                    if (o == null || !FormGenome.Is(o) || o.Lifespan <= 0) continue;
                    // Sets the age to ceil(Lifespan * 4 / adult) with integer maths. For example,
                    // with adult = 5 and Lifespan 101 this gives (404 + 4) / 5 = 81, the smallest
                    // whole age that is at least 4/5 of the span.
                    Buddies.Evolution.Organism.Body.SetAge(o, ((long)o.Lifespan * 4L + adult - 1) / adult);
                    o.LifeStageIdx = 4;
                    Step.LogLife(o, "lifeEvent", "demo: brought to the adult stage");
                    advanced++;
                }
            }
            // A few more steps after the setup, and then a snapshot, give the tab a life to read.
            for (int i = 0; i < 5; i++) ValeShared.Step(va, 1);
            ValeShared.Snapshot(va);
            Debug.Log("[EVO-FORM-TAB] demo setup: FORM vale of " + va.Residents.Count
                + " founders" + (FightsDemoArg || FightDemoArg
                    ? "; " + advanced + " brought to the adult stage (the contest gate refuses younger)" : ""));
            return va;
        }

        // -- the picker's demo pick: the most examinable living FORM buddy -----------------
        private int FtInterest(Sim s)
        {
            // An invalid form returns -1, which is still above the picker's starting -2, so such a
            // buddy can be picked when no valid one exists.
            FormReport form = Reports.FormOf(s);
            if (!form.Valid) return -1;
            // For example, 4 segments, pairs 1+1+0+0, 2 claws, spines 70, a tail, no alternate
            // form and a pattern, with one scar, gives 12+4+2+2+1+2+1 = 24.
            int score = form.Segments * 3
                      + (form.Pairs[0] + form.Pairs[1] + form.Pairs[2] + form.Pairs[3]) * 2
                      + form.Claws
                      + (form.Spines >= 64 ? 2 : 0) + (form.Jaws >= 64 ? 2 : 0) + (form.TailClub >= 64 ? 2 : 0)
                      + (form.Tail > 0 ? 1 : 0)
                      + (form.Form != 0 ? 3 : 0) + (form.PatKind != 0 ? 2 : 0)
                      + form.ScarCount;
            RarityReport r = Reports.RarityOf(s, _ftRarD);
            // Rarity dominates: each tier adds 10, so tier 3 lifts that example to 54.
            if (r != null && r.Valid) score += 10 * r.Tier;
            return score;
        }

        // -- the FORM tab demo: pick a FORM buddy, land on its own tab ----------------------
        private void DriveFormTabDemo(float dt)
        {
            // State 0 waits and then picks, state 1 holds the tab and logs, and state 2 means the
            // demo is over.
            if (!FormTabDemoArg || _ftdState >= 2 || _v == null) return;
            float now = Time.unscaledTime;
            if (_ftdState == 0)   // wait out the first frames, then pick
            {
                _ftdWait += dt;
                // The pick waits 1.5 s of accumulated frame time so the vale's first frames pass.
                if (_ftdWait < 1.5f) return;
                int best = -1, bestI = -2;
                for (int i = 0; i < _v.Residents.Count; i++)
                {
                    Sim s = _v.Residents[i];
                    if (s == null || !s.Alive || !FormGenome.Is(s)) continue;
                    int iv = FtInterest(s);
                    // The comparison is strict, so on a tie the buddy with the lower index wins.
                    if (iv > bestI) { bestI = iv; best = i; }
                }
                if (best < 0)
                {
                    // If no living FORM buddy appears within 12 s, the demo ends for good.
                    if (_ftdWait > 12f) { _ftdState = 2; Debug.Log("[EVO-FORM-TAB] demo: no living FORM buddy in this vale -- the demo stops"); }
                    return;
                }
                // _ftdNext = 0 makes the first log line come on the very next frame.
                _ftdState = 1; _ftdT0 = now; _ftdNext = 0f;
                _speedIx = 1;
                _map = false;
                _sel = best; _con = ConTab.Form; _conScroll = Vector2.zero;
                Refresh();
                if (_v3 != null && _v3.Built)
                {
                    // Clearing the selection before setting it makes the 3-D view take the new
                    // pick afresh.
                    _v3.SetSelected(-1, false);
                    _v3.SetSelected(_sel, true);
                    _v3.ZoomTo(11f, 1f);
                }
                Debug.Log("[EVO-FORM-TAB] demo +0.0 s: picked " + LabText.Ascii(NameOf(_v.Residents[best].GenomeSeed))
                    + " (interest " + bestI + " of " + _v.Residents.Count + " founders); the FORM tab opens");
                return;
            }

            Sim pick = PickedLife;
            float el = now - _ftdT0;
            // the FORM tab is held on through the whole demo
            _con = ConTab.Form; _map = false;
            if (pick == null || !pick.Alive) return;
            // Logging is throttled to one line every 5 s of demo time.
            if (el < _ftdNext) return;
            _ftdNext = el + 5f;
            // The card is rebuilt only when it is missing or was built for another life.
            if (!_ftOk || !ReferenceEquals(_ftFor, pick)) BuildFormTab(pick);
            var sb = new StringBuilder(480);
            sb.Append("[EVO-FORM-TAB] demo +").Append(el.ToString("0.0", IC)).Append(" s: ").Append(LabText.Ascii(_ftTitle))
              .Append(" | ").Append(LabText.Ascii(_ftRule))
              .Append(" | plan ").Append(LabText.Ascii(_ftPlan))
              .Append(" | ").Append(LabText.Ascii(_ftCover)).Append(" | ").Append(LabText.Ascii(_ftPattern))
              .Append(" | scars ").Append(_ftScarN)
              .Append(" | ").Append(_ftRarOk ? "rarity " + LabText.Ascii(_ftTierName) + " (" + _ftTier + ") " + LabText.Ascii(_ftRarScore) : "rarity -");
            for (int i = 0; i < _ftRarTopN; i++) sb.Append(" | top").Append(i + 1).Append(' ').Append(LabText.Ascii(_ftRarTop[i]));
            Debug.Log(sb.ToString());
        }

        /// <summary>How long each LIFE FX act plays, in seconds.</summary>
        private static float FxDur(FxStep s)
        {
            switch (s)
            {
                case FxStep.Fail: return 6f;
                case FxStep.Compile: return 9f;
                case FxStep.Link: return 6f;
                default: return 5f;
            }
        }

        /// <summary>The life FX's view duties, once per frame while the 3-D stage is up:
        /// the demo's start, the current act's clock, framing and caption, and the LinkReach
        /// the attraction reads -- 6 while a LINK plays, 1.2 otherwise. Returns whether this
        /// frame's orbit drag should register (not while the cursor is over the LIFE FX panel).</summary>
        private bool DriveFx(float dt, bool input)
        {
            // Without a built 3-D stage or a vale, no FX runs, but the orbit-drag rule still
            // applies.
            if (_v3 == null || !_v3.Built || _v == null) return input && !_fxHover;
            EvoLifeFx life = _v3.Life;

            // the demo starts once the vale has settled and two buddies live
            if (FxDemoArg && !_fxDemo && !_fxDemoStopped)
            {
                _fxDemoWait += dt;
                // The demo needs at least two living buddies, because its loop opens with a LINK.
                if (_fxDemoWait >= 1.5f && Living() >= 2)
                {
                    _fxDemo = true; _fxDemoT0 = Time.unscaledTime;
                    FxLoopStart(FirstLiving());
                }
            }

            if (_fxStep != FxStep.None)
            {
                // A positive gap is the pause between looped steps; the step clock is frozen until
                // the gap runs out and FxNext starts the following step.
                if (_fxGap > 0f)
                {
                    _fxGap -= dt;
                    if (_fxGap <= 0f) FxNext();
                }
                // The step is checked again because FxNext may have stopped the preview, and the
                // gap because it may still be running.
                if (_fxStep != FxStep.None && _fxGap <= 0f)
                {
                    _fxClock += dt;
                    float tk = Mathf.Clamp01(_fxClock / FxDur(_fxStep));
                    // Actors are looked up by seed every frame, so a buddy that left the vale ends
                    // the preview with a message.
                    if (!FxCall(life, tk)) FxStop("a buddy of the LIFE FX preview is no longer in the vale");
                    else
                    {
                        // The close-up fires once, at 18% of a LINK that FxBegin judged near
                        // enough.
                        if (_fxCloseUp && _fxStep == FxStep.Link && tk >= 0.18f)
                        {
                            _fxCloseUp = false;        // once per link -- the reader is free after
                            _v3.ZoomTo(13f, 1.2f);
                        }
                        FxCaption(tk);
                        if (tk >= 1f)
                        {
                            // A looping step ends by opening the gap, and a single step ends the
                            // preview.
                            if (_fxLoop) { _fxGap = FX_GAP_S; }
                            else FxStop(null);
                        }
                    }
                }
            }
            // The wider reach applies only while a LINK is actually playing, not during the gap
            // after it.
            life.LinkReach = _fxStep == FxStep.Link && _fxGap <= 0f ? 6f : 1.2f;
            return input && !_fxHover;
        }

        /// <summary>Drives the current step's act at t; false when a buddy this step rides
        /// on is no longer in the vale.</summary>
        private bool FxCall(EvoLifeFx life, float t)
        {
            switch (_fxStep)
            {
                case FxStep.Link:
                {
                    // Actors are held as seeds and turned back into indices here, so a change in
                    // the residents' order does not move the act to another buddy.
                    int oa = FxIndex(_fxA), ob = FxIndex(_fxB);
                    if (oa < 0 || ob < 0) return false;
                    life.Link(oa, ob, t);
                    return true;
                }
                case FxStep.Compile:
                {
                    int oa = FxIndex(_fxA);
                    if (oa < 0) return false;
                    life.Compile(oa, t, _fxChild);
                    return true;
                }
                case FxStep.Fail:
                {
                    int oa = FxIndex(_fxA);
                    if (oa < 0) return false;
                    // The failed compile plays the compile scaled to stop at FX_FAIL_AT, and
                    // passes that cutoff on as well.
                    life.Compile(oa, t * FX_FAIL_AT, _fxChild, FX_FAIL_AT);
                    return true;
                }
                case FxStep.Boot:
                {
                    // The first execution runs on the child's seed. For a single press the child
                    // is the picked buddy itself, and in the loop it is the partner.
                    int oc = FxIndex(_fxChild);
                    if (oc < 0) return false;
                    life.FirstExecution(oc, _fxChild, t);
                    return true;
                }
            }
            // FxStep.None, or any other value, reports failure.
            return false;
        }

        /// <summary>A click on a LIFEFX pill: the step on the picked buddy, with its nearest
        /// neighbour when there is one (a LINK with no neighbour is refused).</summary>
        private void FxPress(FxStep s)
        {
            // A press always plays a single step, and it cancels the loop.
            _fxLoop = false;
            if (_fxDemo) _fxDemoStopped = true;   // a click takes the panel back from the demo
            int oa = FxPickedOrFirst();
            if (oa < 0) { _app.Say("LIFE FX: no living buddy to show it on", true); return; }
            string sa = _v.Residents[oa].GenomeSeed;
            switch (s)
            {
                case FxStep.Link:
                {
                    // LINK is the only step refused when there is no neighbour.
                    int ob = FxNearest(oa);
                    if (ob < 0) { _app.Say("LIFE FX: a LINK needs two living buddies", true); return; }
                    _fxA = sa; _fxB = _v.Residents[ob].GenomeSeed; _fxChild = null;
                    FxBegin(s);
                    return;
                }
                case FxStep.Compile:
                case FxStep.Fail:
                {
                    // the nearest neighbour as partner, the young's code previewed from the pair
                    int ob = FxNearest(oa);
                    _fxA = sa;
                    _fxB = ob >= 0 ? _v.Residents[ob].GenomeSeed : null;
                    // Without a neighbour, the young's code is previewed from the picked seed
                    // paired with itself.
                    _fxChild = EvoLifeFx.PreviewCode(sa, _fxB ?? sa);
                    FxBegin(s);
                    return;
                }
                default:
                    // FIRST EXECUTION shows the picked buddy as its own child.
                    _fxA = sa; _fxB = null; _fxChild = sa;
                    FxBegin(s);
                    return;
            }
        }

        private void FxLoopStart(int loopIx)
        {
            if (loopIx < 0) { _app.Say("LIFE FX: no living buddy to show it on", true); FxStop(null); return; }
            int ob = FxNearest(loopIx);
            if (ob < 0) { _app.Say("LIFE FX: the loop needs two living buddies", true); FxStop(null); return; }
            // Each loop run increments the counter used in the demo's log lines.
            _fxLoop = true; _fxLoopN++;
            _fxA = _v.Residents[loopIx].GenomeSeed; _fxB = _v.Residents[ob].GenomeSeed;
            // The loop's young is the partner, so COMPILE and FIRST EXECUTION follow the partner's
            // seed.
            _fxChild = _fxB;
            FxBegin(FxStep.Link);
        }

        private void FxNext()
        {
            // The loop runs LINK, then COMPILE, then FIRST EXECUTION, then starts over. FAIL never
            // reaches here, because FxBegin turns looping off for it.
            switch (_fxStep)
            {
                case FxStep.Link:
                    _fxChild = _fxB;
                    FxBegin(FxStep.Compile);
                    return;
                case FxStep.Compile:
                    FxBegin(FxStep.Boot);
                    return;
                default:
                {
                    // the loop starts over from its origin, or from the first living buddy
                    // when the origin is gone or dead
                    int oa = FxIndex(_fxA);
                    // FxIndex does not check life, so a found but dead origin is also replaced.
                    if (oa < 0 || !_v.Residents[oa].Alive) oa = FirstLiving();
                    FxLoopStart(oa);
                    return;
                }
            }
        }

        private void FxBegin(FxStep s)
        {
            // _fxPct = -1 forces FxCaption to write the first percentage.
            _fxStep = s; _fxClock = 0f; _fxGap = 0f; _fxPct = -1;
            if (s == FxStep.Fail) _fxLoop = false;   // a failed compile is a single demonstration
            // the camera rides to the act: the actor becomes the selection and is framed
            int af = FxIndex(s == FxStep.Boot ? _fxChild : _fxA);
            if (af >= 0 && _v3 != null)
            {
                if (af != _sel) { _sel = af; Refresh(); }
                // The selection is reset before it is set unless the view already follows this
                // buddy.
                if (!_v3.Following || _v3.Selected != _sel)
                    _v3.SetSelected(-1, false);
                _v3.SetSelected(_sel, true);
                _fxCloseUp = false;
                if (s == FxStep.Link)
                {
                    int ob = FxIndex(_fxB);
                    float d0 = ob >= 0 ? FxDist(af, ob) : 4f;
                    // The zoom grows with the pair's gap. A gap of 4 gives 10.5 + 6.4 = 16.9, and
                    // results are held within 12 to 32.
                    _v3.ZoomTo(Mathf.Clamp(10.5f + d0 * 1.6f, 12f, 32f), 1.18f);
                    // a LINK closes in during its act only when the pair starts near enough
                    _fxCloseUp = Mathf.Max(2.6f, d0 - 12f) <= 3.35f;
                }
                else if (s == FxStep.Compile || s == FxStep.Fail)
                    _v3.ZoomTo(10.5f, 1.05f);
                else
                    _v3.ZoomTo(MD_PROGRESS_S, 1.1f);
            }
            switch (s)
            {
                case FxStep.Link: _fxCapBase = "LINK   " + FxName(_fxA) + " + " + FxName(_fxB); break;
                case FxStep.Compile: _fxCapBase = "COMPILE   inside " + FxName(_fxA) + "   the young's code " + FxShort(_fxChild); break;
                case FxStep.Fail: _fxCapBase = "FAILED COMPILE   inside " + FxName(_fxA) + "   the light gutters out"; break;
                default: _fxCapBase = "FIRST EXECUTION   " + FxName(_fxChild); break;
            }
            // The prefix tells the demo loop, a user loop and a single press apart in the caption.
            _fxCapBase = (_fxDemo && _fxLoop ? "LIFE FX DEMO   " : _fxLoop ? "LIFE FX LOOP   " : "LIFE FX   ") + _fxCapBase;
            _fxCap = _fxCapBase;
            if (_fxDemo && _fxLoop)
                Debug.Log("[EVO-FX] demo loop " + _fxLoopN + " +" + (Time.unscaledTime - _fxDemoT0).ToString("0.0", CultureInfo.InvariantCulture) + " s: " + LabText.Ascii(_fxCapBase) + " (" + FxDur(s).ToString("0", CultureInfo.InvariantCulture) + " s)");
        }

        /// <summary>Ends the preview; with a reason it is said, and a running demo goes back
        /// to waiting for its start.</summary>
        private void FxStop(string why)
        {
            if (why != null)
            {
                _app.Say("LIFE FX: " + why, true);
                // Only a stop with a reason sends a running demo back to waiting. A demo the user
                // took over, or a stop without a reason, does not restart it.
                if (_fxDemo && !_fxDemoStopped) { _fxDemo = false; _fxDemoWait = 0f; }
            }
            _fxStep = FxStep.None; _fxGap = 0f; _fxLoop = false; _fxCap = ""; _fxPct = -1;
            // The reach is reset here directly, because DriveFx does not run once the stage is
            // gone.
            if (_v3 != null) _v3.Life.LinkReach = 1.2f;
        }

        private void FxCaption(float t01)
        {
            // The caption string is rebuilt only when the floored value changes, not on every
            // frame.
            int pct = Mathf.FloorToInt(t01 * FT_PH);
            if (pct == _fxPct) return;
            _fxPct = pct;
            _fxCap = _fxCapBase + "   " + pct.ToString(CultureInfo.InvariantCulture) + "%";
        }

        // -- names and lookups in the vale ---------------------------------------------------

        private string FxName(string seed) { return seed == null ? "?" : LabText.Ascii(NameOf(seed)); }

        private static string FxShort(string seed)
        {
            // Long seeds are cut to their first 8 characters, and ".." is added in every case. For
            // example, "abcdefghij" becomes "abcdefgh..".
            return string.IsNullOrEmpty(seed) ? "?" : (seed.Length > 8 ? seed.Substring(0, 8) : seed) + "..";
        }
        private int FxIndex(string seed)
        {
            // Returns the first resident whose seed matches exactly, or -1 when the seed or the
            // vale is null.
            if (seed == null || _v == null) return -1;
            var r = _v.Residents;
            for (int i = 0; i < r.Count; i++)
                if (r[i] != null && string.Equals(r[i].GenomeSeed, seed, StringComparison.Ordinal)) return i;
            return -1;
        }
        private int Living()
        {
            int n = 0;
            // Counts living buddies whether or not they are placed, so it can be higher than the
            // set FirstLiving chooses from.
            foreach (var o in _v.Residents) if (o != null && o.Alive) n++;
            return n;
        }
        private int FirstLiving()
        {
            for (int i = 0; i < _v.Residents.Count; i++)
            {
                Sim o = _v.Residents[i];
                // Only a living buddy with a world position qualifies, because the camera and
                // FxNearest need one.
                if (o != null && o.Alive && o.World != null) return i;
            }
            return -1;
        }
        private int FxPickedOrFirst()
        {
            // The current selection is kept when it is in range, alive and placed; otherwise the
            // first such buddy is used.
            if (_sel >= 0 && _sel < _v.Residents.Count && _v.Residents[_sel].Alive && _v.Residents[_sel].World != null) return _sel;
            return FirstLiving();
        }
        /// <summary>The living buddy standing nearest in world space.</summary>
        private int FxNearest(int a)
        {
            World wa = _v.Residents[a].World;
            if (wa == null) return -1;
            int best = -1; double bestD = double.MaxValue;
            for (int i = 0; i < _v.Residents.Count; i++)
            {
                Sim o = _v.Residents[i];
                if (i == a || o == null || !o.Alive || o.World == null) continue;
                // Squared distances are enough to compare, so no square root is taken. Ties keep
                // the lower index.
                double dx = o.World.X - wa.X, dy = o.World.Y - wa.Y, d = dx * dx + dy * dy;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
        /// <summary>The gap between two buddies scaled by the habitat's span; 4 when either
        /// has no place.</summary>
        private float FxDist(int a, int b)
        {
            World wa = _v.Residents[a].World, wb = _v.Residents[b].World;
            if (wa == null || wb == null || _home == null || _home.W == null) return 4f;
            double dx = wa.X - wb.X, dy = wa.Y - wb.Y;
            // The gap is measured in world units and scaled by the habitat's span. For example, dx
            // 0.03 and dy 0.04 give 0.05, which becomes 5 if Span were 100.
            return (float)(Math.Sqrt(dx * dx + dy * dy) * _home.W.Span);
        }
    }
}
