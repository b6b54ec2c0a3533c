/*
 * Draws the FIGHTS tab and runs a scripted fights demo for the lab window. DrawFights lays out
 * four stacked sections (the vale's contest log, the picked life's record, the live battle and the
 * war read) inside one scroll view. It only reads cached _fi* fields and draws them.
 * DriveFightsDemo is meant to be called each frame with a time step. It steps _fdState from
 * waiting, to searching pairs ranked by FdPairs, to following the started contest through the
 * vale's ContestFeed ring and BoutOf, and finally to a pause. FormDemoSeeds and KitchenSinkPlan
 * are separate static builders for demo seeds and a fixed body plan.
 */
using System.Collections.Generic;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Evolution;
using Buddies.PeldeMex;
using Buddies.Evolution.Organism;
using Buddies.Evolution.Pixels;
using Buddies.Evolution.View;
using Buddies.Evolution.View.Form;
using UnityEngine;

namespace Buddies.Lab
{
    // The FIGHTS tab shows this vale's contests, the picked life's contest record, its battle and its war read.
    //
    // The demo (FightsDemoArg) waits two seconds for the founders. It then looks for the two living adult FORM
    // lives whose war power is closest and starts their contest over space. It opens the FIGHTS tab on one of
    // them, has the camera frame the pair and logs the contest until it ends.
    internal sealed partial class LabEvolution
    {
        // ---- The contests, this vale and one life's record. --------------------------------------------

        private void DrawFights(Rect r)
        {
            EnsureConStyles();
            EnsureThoughtStyles();
            // When _fiOk is false the tab shows only _fiNote and returns, so no scroll view is
            // begun and no EndScrollView is needed.
            if (!_fiOk) { GUI.Label(new Rect(r.x, r.y + 4f, r.width, 60f), _fiNote, LabStyle.Help); return; }
            float w = r.width - 18f;
            // The content height is a fixed sum of section heights plus per-row heights, and it
            // has to track the y increments below or the scroll area clips or leaves blank space.
            // Mathf.Max(1, n) reserves one row for each empty list, matching the single
            // placeholder line drawn in that case. For example, with _fiLogN = 0 one 18-pixel row
            // is kept for the v_formNote line.
            float total = BenchBlockH() + 24f + 40f + Mathf.Max(1, _fiLogN) * 18f + 14f + 24f
                        + 20f + 60f + 20f + 18f + Mathf.Max(1, _fiRivN) * 20f + 14f + 24f
                        + 24f + 48f + 14f + Mathf.Max(1, _fiTurnN) * 18f + 24f + 14f + 24f
                        + 120f + 8f + FD_TOTAL_S + 8f + 126f + 120f + 14f;
            // The content rectangle is 18 pixels narrower than r, and every y below is in content
            // coordinates starting at 0.
            _conScroll = GUI.BeginScrollView(r, _conScroll, new Rect(0f, 0f, w, total));
            float y = 0f;
            DrawBench(ref y, w);
            MdHead(ref y, w, "THE VALE'S CONTESTS  -  newest first");
            _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiTotals, _line); y += 20f;
            // The live line turns red while the vale has contests disabled and is teal otherwise.
            _line.normal.textColor = _v.ContestsDisabled ? LabStyle.Red : LabStyle.Teal;
            GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiLive, _line); y += 20f;
            // An empty log gets one line whose wording depends on whether the vale is a FORM vale
            // (see v_formNote).
            if (_fiLogN == 0) { _line.normal.textColor = LabStyle.Dim2; GUI.Label(new Rect(8f, y, w - 8f, 18f), v_formNote(), _line); y += 18f; }
            for (int i = 0; i < _fiLogN; i++)
            {
                // Each log row gets a 3-pixel tick at the left edge, coloured from its outcome
                // code by OutcomeHue.
                Bx(new Rect(0f, y + 3f, 3f, 12f), OutcomeHue(_fiLogOut[i]));
                _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiLogLine[i], _line); y += 18f;
            }
            y += 14f;

            MdHead(ref y, w, _fiRecHead);
            if (!_fiRecOk)
            {
                _line.normal.textColor = LabStyle.Dim2;
                // With no residents or no picked life the hint asks for a pick. Otherwise the
                // picked life simply has no record to show.
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _v.Residents.Count == 0 || PickedLife == null ? "pick a buddy on the map or in the list" : "no contest record (not a FORM life, or no report yet)", _line);
                y += 20f;
            }
            else
            {
                _line.normal.textColor = LabStyle.Gold;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiRec1, _line); y += 20f;
                _line.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiRec2, _line); y += 20f;
                // Fear as a bar.
                Rect fb = new Rect(8f, y + 4f, Mathf.Min(220f, w - 200f), 8f);
                Bx(fb, BAR_BG);
                // Both the fill width and the amber-to-red blend use _fiDrive. At 0.5 the fill is
                // 110 of 220 pixels and the colour is halfway between the two.
                Bx(new Rect(fb.x, fb.y, fb.width * _fiDrive, fb.height), LabStyle.Mix(LabStyle.Amber, LabStyle.Red, _fiDrive));
                _line.normal.textColor = LabStyle.Dim;
                GUI.Label(new Rect(fb.xMax + 8f, y, w - fb.xMax - 8f, 18f), _fiRec3, _line); y += 20f;
                // A negative Cue draws the cue line dim, and any other value draws it amber.
                _line.normal.textColor = _fiRep.Cue >= 0 ? LabStyle.Amber : LabStyle.Dim2;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiCue, _line); y += 20f;
                _line.normal.textColor = _fiRep.AfraidOf != null ? LabStyle.Red : LabStyle.Dim2;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiAfraid, _line); y += 20f;
                if (_fiRivN == 0) { _line.normal.textColor = LabStyle.Dim2; GUI.Label(new Rect(8f, y, w - 8f, 18f), "no rivals yet - a rival record starts with a first contest", _line); y += 20f; }
                // Each rival row ends in a right-aligned 90-pixel fear bar with a small "fear"
                // label 34 pixels to its left. The rival text stops 20 pixels short of the bar so
                // the two don't overlap.
                for (int i = 0; i < _fiRivN; i++)
                {
                    float wfear = 90f;
                    Rect f = new Rect(w - wfear - 4f, y + 5f, wfear, 8f);
                    Bx(f, BAR_BG); Bx(new Rect(f.x, f.y, f.width * _fiRivFear[i], f.height), LabStyle.Mix(LabStyle.Amber, LabStyle.Red, _fiRivFear[i]));
                    _line.normal.textColor = LabStyle.Ink;
                    GUI.Label(new Rect(8f, y, w - wfear - 20f, 18f), _fiRivLine[i], _line);
                    _tiny.normal.textColor = LabStyle.Dim;
                    GUI.Label(new Rect(f.x - 34f, y + 1f, 32f, 16f), "fear", _tiny);
                    y += 20f;
                }
            }
            y += 14f;

            MdHead(ref y, w, "THE BATTLE  -  phases, HP, the turn log");
            if (!_fiBatAny)
            {
                _line.normal.textColor = LabStyle.Dim2;
                GUI.Label(new Rect(8f, y, w - 8f, 36f), _fiBatHead, _line);
                // The placeholder label is 36 pixels tall but y moves 72, which is more than the
                // rows drawn here.
                y += 72f;
            }
            else
            {
                _line.normal.textColor = _fiBatLive ? LabStyle.Gold : LabStyle.Dim;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiBatHead, _line); y += 24f;
                // The five phases as five cells; the one in progress highlighted.
                float cw = (w - 8f) / 5f;
                for (int i = 0; i < 5; i++)
                {
                    Rect pc = new Rect(i * cw + 2f, y, cw - 4f, 16f);
                    bool on = i == _fiPhase;
                    Bx(pc, on ? LabStyle.Mix(LabStyle.Deep, LabStyle.Gold, 0.6f) : LabStyle.Mix(LabStyle.Deep, LabStyle.Teal, 0.12f));
                    Frame1(pc, on ? LabStyle.Gold : LabStyle.Line);
                    // _tiny is centred only for the cell label and set back to MiddleLeft at once,
                    // because the same style is used later for left-aligned detail and move
                    // labels.
                    _tiny.alignment = TextAnchor.MiddleCenter;
                    _tiny.normal.textColor = on ? LabStyle.Ink : LabStyle.Dim2;
                    GUI.Label(pc, ContestPhase.NAMES[i], _tiny);
                    _tiny.alignment = TextAnchor.MiddleLeft;
                }
                y += 24f;
                // Each side's HP row carries its side colour, FI_A or FI_B. The turn-log ticks
                // below use the same colours.
                HpBar(ref y, w, _fiNameA, _fiHpTextA, _fiHpA, _fiMaxA, FI_A);
                HpBar(ref y, w, _fiNameB, _fiHpTextB, _fiHpB, _fiMaxB, FI_B);
                y += 14f;
                if (_fiTurnN == 0) { _line.normal.textColor = LabStyle.Dim2; GUI.Label(new Rect(8f, y, w - 8f, 18f), "no battle turns yet (the two have not escalated)", _line); y += 18f; }
                for (int i = 0; i < _fiTurnN; i++)
                {
                    // Actor 0 takes side A's colour, and any other actor value takes side B's.
                    Bx(new Rect(0f, y + 3f, 3f, 12f), _fiTurnActor[i] == 0 ? FI_A : FI_B);
                    // Only the first turn row is drawn in full ink; the rest are dimmed.
                    _line.normal.textColor = i == 0 ? LabStyle.Ink : LabStyle.Dim;
                    GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiTurnLine[i], _line);
                    y += 18f;
                }
                _line.normal.textColor = LabStyle.Teal;
                GUI.Label(new Rect(8f, y + 4f, w - 8f, 18f), _fiEndLine, _line); y += 24f;
            }
            y += 14f;

            // The heading falls back to the plain "WAR READ" whenever there is no read.
            MdHead(ref y, w, _fiWarOk ? _fiWarHead : "WAR READ");
            if (!_fiWarOk)
            {
                _line.normal.textColor = LabStyle.Dim2;
                // An empty or null _fiWarNote is replaced by a prompt to pick a FORM buddy.
                GUI.Label(new Rect(8f, y, w - 8f, 18f), string.IsNullOrEmpty(_fiWarNote) ? "pick a FORM buddy" : _fiWarNote, _line);
            }
            else
            {
                // There are six stat bars starting at x = 150 and at most 260 pixels wide. Each
                // stat value sets both the fill fraction and the teal-to-gold blend.
                for (int i = 0; i < 6; i++)
                {
                    Rect b = new Rect(150f, y + 5f, Mathf.Min(260f, w - 170f), 8f);
                    Bx(b, BAR_BG); Bx(new Rect(b.x, b.y, b.width * _fiStat[i], b.height), LabStyle.Mix(LabStyle.Teal, LabStyle.Gold, _fiStat[i]));
                    _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(8f, y, 140f, 18f), _fiStatName[i], _line);
                    _tiny.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(b.xMax + 8f, y + 1f, w - b.xMax - 8f, 16f), _fiStatDetail[i], _tiny);
                    y += 20f;
                }
                y += 8f;
                for (int i = 0; i < 5; i++)
                {
                    _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiMoveLine[i], _line);
                    _tiny.normal.textColor = LabStyle.Dim2; GUI.Label(new Rect(24f, y + 17f, w - 24f, 16f), _fiMoveUse[i], _tiny);
                    y += 36f;
                }
                y += 8f;
                // There are seven element rows. The one at _fiElTop draws in gold, and Mathf.Max
                // clamps negative values to an empty bar.
                for (int i = 0; i < 7; i++)
                {
                    bool top = i == _fiElTop;
                    Rect e = new Rect(150f, y + 5f, Mathf.Min(200f, w - 170f), 8f);
                    Bx(e, BAR_BG); Bx(new Rect(e.x, e.y, e.width * Mathf.Max(0f, _fiEl[i]), e.height), top ? LabStyle.Gold : LabStyle.Mix(LabStyle.Teal, LabStyle.Deep, 0.35f));
                    _line.normal.textColor = top ? LabStyle.Gold : LabStyle.Ink; GUI.Label(new Rect(8f, y, 140f, 18f), _fiElText[i], _line);
                    y += 18f;
                }
                y += 4f;
                _line.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiWarAff, _line); y += 20f;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiWarClass, _line); y += 20f;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiWarPassive, _line); y += 20f;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiWarTemper, _line); y += 20f;
                _line.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(8f, y, w - 8f, 18f), _fiWarInit, _line); y += 20f;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// A null vale is treated like a FORM vale here, so it gets the "no contest has finished
        /// yet" wording.
        /// </summary>
        private string v_formNote() { return _v == null || _v.FormVale ? "no contest has finished yet in this vale" : "this vale's founders are not FORM lives - no contests happen here"; }

        /// <summary>
        /// Outcome codes map to colours: 4 red, 3 amber, 1 teal, 5 blue, 2 dim. Every other code,
        /// including 0 and negatives, gets Dim2.
        /// </summary>
        private static Color OutcomeHue(int outcome)
        {
            switch (outcome) { case 4: return LabStyle.Red; case 3: return LabStyle.Amber;
                               case 1: return LabStyle.Teal; case 5: return LabStyle.Blue; case 2: return LabStyle.Dim;
                               default: return LabStyle.Dim2; }
        }

        /// <summary>
        /// Draws one fighter row and advances y by 22. The fill is hp / max clamped to 0..1, and 0
        /// when max is not positive. Above 0.5 the fill is green, above 0.25 amber, otherwise red.
        /// For example, 30/100 is amber, while exactly 25/100 is red because the test is strict.
        /// The bar is w - 250 pixels wide but never under 60.
        /// </summary>
        private void HpBar(ref float y, float w, string name, string text, int hp, int max, Color tag)
        {
            float wbar = max > 0 ? Mathf.Clamp01(hp / (float)max) : 0f;
            Bx(new Rect(0f, y + 2f, 3f, 14f), tag);
            _line.normal.textColor = LabStyle.Ink; GUI.Label(new Rect(8f, y, 130f, 18f), name, _line);
            Rect bar = new Rect(140f, y + 4f, Mathf.Max(60f, w - 140f - 110f), MD_PROGRESS_S);
            Bx(bar, BAR_BG); Bx(new Rect(bar.x, bar.y, bar.width * wbar, bar.height), wbar > 0.5f ? LabStyle.Green : wbar > 0.25f ? LabStyle.Amber : LabStyle.Red);
            _lineR.normal.textColor = LabStyle.Dim; GUI.Label(new Rect(bar.xMax + 4f, y, FT_PH, 18f), text, _lineR);
            y += 22f;
        }

        // ---- The demo. ---------------------------------------------------------------------------------

        // The pairs of living adult FORM lives with a war read, closest in power first; two different forms rank a little higher.
        private List<FdPair> FdPairs()
        {
            // Three parallel lists grow together: ix holds the resident index, pw the power and
            // form the form number of each eligible life.
            List<int> ix = new List<int>();
            List<double> pw = new List<double>();
            List<int> form = new List<int>();
            for (int i = 0; i < _v.Residents.Count; i++)
            {
                Sim s = _v.Residents[i];
                // Null, dead and non-FORM residents are skipped, and so is any resident with
                // LifeStageIdx below 4.
                if (s == null || !s.Alive || !FormGenome.Is(s) || s.LifeStageIdx < 4) continue;
                try
                {
                    // Any exception while building a resident's war entity or form report is
                    // swallowed by the empty catch.
                    Entity e = FormWar.EntityOf(s, null, null, null, 0d);
                    // Power is max(1, Hp) * max(1, Atk + Def), so a zero stat still counts as 1.
                    // For example, Hp 40, Atk 6 and Def 4 give 40 * 10 = 400.
                    ix.Add(i); pw.Add(System.Math.Max(1d, (double)e.Stats.Hp) * System.Math.Max(1d, (double)(e.Stats.Atk + e.Stats.Def)));
                    form.Add(Reports.FormOf(s).Form);
                }
                catch { }
            }
            List<FdPair> o = new List<FdPair>();
            // Each unordered pair is listed once (b > a), so n eligible lives give n(n-1)/2 pairs.
            for (int a = 0; a < ix.Count; a++)
                for (int b = a + 1; b < ix.Count; b++)
                    o.Add(new FdPair { A = ix[a], B = ix[b],
                                       Score = System.Math.Abs(System.Math.Log(pw[a] / pw[b])) - (form[a] != form[b] ? 0.05 : 0d) });
            // The sort is ascending, so the best-matched pair comes first. List.Sort is not
            // stable, so pairs with equal scores may come in any order.
            o.Sort(delegate(FdPair p, FdPair q) { return p.Score.CompareTo(q.Score); });
            return o;
        }

        private void FdFocus(int i, int j)
        {
            // Selects life i, opens the FIGHTS tab at the top, leaves the map and thought views,
            // and refreshes before the camera is touched.
            _sel = i; _con = ConTab.Fights; _conScroll = Vector2.zero; _map = false; _thOn = false;
            Refresh();
            // Camera framing happens only when the 3D view exists and is built.
            if (_v3 != null && _v3.Built)
            {
                _v3.FrameContestPair = true;
                _v3.SetSelected(-1, false);
                _v3.SetSelected(i, true);
                _v3.ZoomTo(9f, 0.95f);
            }
        }

        /// <summary>
        /// Uses Time.unscaledTime for its clocks, so changing _speedIx does not stretch the demo's
        /// own timeouts. States are 0 wait, 1 search, 2 follow, 3 linger and 4 stopped. Once state
        /// 4 is reached, or while the flag is off or there is no vale, every call returns at once.
        /// </summary>
        private void DriveFightsDemo(float dt)
        {
            if (!FightsDemoArg || _fdState >= 4 || _v == null) return;
            float now = Time.unscaledTime;

            if (_fdState == 0)                                  // wait for the founders to be chosen
            {
                // The wait is counted in dt, unlike the later clocks, until two seconds have
                // passed.
                _fdWait += dt;
                if (_fdWait < 2f) return;
                if (!_v.FormVale) { _fdState = 4; Debug.Log("[EVO-FIGHTS] demo: this vale is not a FORM vale - the demo stops"); return; }
                // _fdT0 restarts at each state change. _fdAll0 is set only here, so FD_TOTAL_S
                // bounds the whole demo across repeated searches.
                _fdState = 1; _fdT0 = now; _fdAll0 = now; _fdNextTry = 0f;
                _speedIx = 2; _map = false; _con = ConTab.Fights;
                Buddies.Evolution.View.EvoValeView.FightLog = true;
                int forms = 0; foreach (Sim s in _v.Residents) if (s != null && s.Alive && FormGenome.Is(s) && s.LifeStageIdx >= 4) forms++;
                Debug.Log("[EVO-FIGHTS] demo +0.0 s: FORM vale of " + _v.Residents.Count + " (" + forms + " adult); looking for the best-matched pair by their war reads; speed 10x");
                return;
            }

            float t = now - _fdT0;

            if (_fdState == 1)                                  // search
            {
                _con = ConTab.Fights;                            // the FIGHTS page
                // A search attempt runs at most once every three seconds of t.
                if (t < _fdNextTry) return;
                _fdNextTry = t + 3f;
                // Search stops after 120 s in the current round, or once the demo's total budget
                // is spent. t restarts each time a contest without a battle sends the demo back
                // here.
                if (t > 120f || now - _fdAll0 > FD_TOTAL_S)
                {
                    _fdState = 4;
                    Debug.Log("[EVO-FIGHTS] demo +" + t.ToString("0.0", IC) + " s: no pair would start a contest in " + 120f.ToString("0", IC) + " s (" + _fdRefusals + " refusals) - the demo stops");
                    return;
                }
                List<FdPair> pairs = FdPairs();
                // The post-increment logs on tries 0, 4, 8 and so on, so only every fourth empty
                // attempt is reported.
                if (pairs.Count == 0) { if (_fdTries++ % 4 == 0) Debug.Log("[EVO-FIGHTS] demo +" + t.ToString("0.0", IC) + " s: no two living adult FORM lives yet"); return; }
                // At most the twelve best-matched pairs are tried per attempt.
                for (int k = 0; k < pairs.Count && k < 12; k++)
                {
                    FdPair p = pairs[k];
                    // The key joins the seeds in the order FdPairs gives. A key is added only
                    // after a successful start, so refused pairs stay eligible for later attempts.
                    string key = _v.Residents[p.A].GenomeSeed + "|" + _v.Residents[p.B].GenomeSeed;
                    if (_fdTried.Contains(key)) continue;
                    string na = LabText.Ascii(NameOf(_v.Residents[p.A].GenomeSeed));
                    string nb = LabText.Ascii(NameOf(_v.Residents[p.B].GenomeSeed));
                    // Each candidate pair goes through FdBringTogether before DevStart is asked to
                    // start them.
                    FdBringTogether(p.A, p.B);
                    string why = null;
                    if (Contest.DevStart(_v, _v.Residents[p.A].GenomeSeed, _v.Residents[p.B].GenomeSeed, 1, ref why))
                    {
                        // The seeds are kept alongside the indices, because seeds are what PairIs
                        // and BoutOf match against later.
                        _fdA = p.A; _fdB = p.B; _fdSeedA = _v.Residents[p.A].GenomeSeed; _fdSeedB = _v.Residents[p.B].GenomeSeed;
                        _fdState = 2; _fdT0 = now; _fdPhaseLogged = -1; _fdSawBout = _fdEnded = false; _fdSawBattle = false; _fdTried.Add(key);
                        // Starting from the feed's current Written count means only events written
                        // after this start are read.
                        _fdFeedSeen = _v.ContestFeed != null ? _v.ContestFeed.Written : 0L;
                        FdFocus(_fdA, _fdB);
                        Debug.Log("[EVO-FIGHTS] demo +" + t.ToString("0.0", IC) + " s: START " + na + " (" + FormName(_v.Residents[p.A]) + ") vs " + nb + " (" + FormName(_v.Residents[p.B]) + ") over space; |ln power ratio| " + p.Score.ToString("0.000", IC) + " (pair " + (k + 1) + " of " + pairs.Count + " by match); the FIGHTS tab opens on " + na + ", the camera frames the pair");
                        return;
                    }
                    _fdRefusals++;
                    Debug.Log("[EVO-FIGHTS] demo +" + t.ToString("0.0", IC) + " s: DevStart refused " + na + " vs " + nb + ": " + LabText.Ascii(why ?? "?"));
                }
                return;
            }

            t = now - _fdT0;
            _con = ConTab.Fights;
            _map = false;
            // While following, the selection is pulled back to life A whenever it has moved.
            if (_sel != _fdA && _fdState == 2) { _sel = _fdA; Refresh(); }

            ContestFeed feed = _v.ContestFeed;
            if (feed != null && feed.Written > _fdFeedSeen)
            {
                // The ring holds 32 events and Written counts every event ever written. If more
                // than 32 arrived since the last read, the older ones are gone, so reading starts
                // at Written - 32. For example, seen 10 and Written 50 reads q = 18..49 from slots
                // q % 32.
                long from = System.Math.Max(_fdFeedSeen, feed.Written - 32L);
                _fdFeedSeen = feed.Written;
                for (long q = from; q < feed.Written; q++)
                {
                    ContestEvent ev = feed.Ring[(int)(q % 32L)];
                    // Events of other pairs are skipped. Kind 2 marks a battle turn and kind 3
                    // marks the end.
                    if (ev == null || !PairIs(ev.ASeed, ev.BSeed)) continue;
                    FdLog(ev, t);
                    if (ev.Kind == 2) _fdSawBattle = true;
                    if (ev.Kind == 3) _fdEnded = true;
                }
            }

            if (_fdState == 2)
            {
                ContestBout b = BoutOf(_fdSeedA, _fdSeedB);
                if (b != null) _fdSawBout = true;
                int ph = b != null ? b.Phase : -1;
                // The speed is set only when the bout's phase changes, so a speed chosen by hand
                // lasts until the next phase.
                if (ph >= 0 && ph != _fdPhaseLogged)
                {
                    _fdPhaseLogged = ph;
                    // Phase 3 runs at speed 1, every other phase at speed 2.
                    _speedIx = ph == 3 ? 1 : 2;
                }
                // The contest counts as over on an end event, or when a bout that was once seen is
                // no longer found.
                if (_fdEnded || (_fdSawBout && b == null))
                {
                    // A contest that ended without a battle gives way to the next pair while time is left.
                    if (!_fdSawBattle && now - _fdAll0 < FD_TOTAL_S)
                    {
                        FdEndLog(t);
                        Debug.Log("[EVO-FIGHTS] demo +" + t.ToString("0.0", IC) + " s: that contest ended without a battle - on to the next pair (" + (now - _fdAll0).ToString("0", IC) + " s of " + FD_TOTAL_S.ToString("0", IC) + " s used)");
                        _fdState = 1; _fdT0 = now; _fdNextTry = 0f; _speedIx = 2;
                        return;
                    }
                    _fdState = 3; _fdEndT = now; FdEndLog(t);
                }
                else if (!_fdSawBout && t > 30f)
                {
                    _fdState = 4; Debug.Log("[EVO-FIGHTS] demo +" + t.ToString("0.0", IC) + " s: DevStart said yes but no contest of the pair appeared in 30 s - the demo stops");
                }
                // A contest still running after 600 s stops the demo, even if it was already
                // stopped in this same call.
                if (t > 600f) { _fdState = 4; Debug.Log("[EVO-FIGHTS] demo +" + t.ToString("0.0", IC) + " s: the contest did not end in 600 s - the demo stops"); return; }
            }
            else if (_fdState == 3 && (now - _fdEndT) > 14f)
            {
                _fdState = 4; _speedIx = 0; Debug.Log("[EVO-FIGHTS] demo done; the vale is paused on the FIGHTS tab");
            }
        }

        /// <summary>
        /// True only when both seeds are non-null and match the demo pair in either order, compared
        /// ordinally.
        /// </summary>
        private bool PairIs(string a, string b)
        {
            return a != null && b != null && ((string.Equals(a, _fdSeedA, System.StringComparison.Ordinal) && string.Equals(b, _fdSeedB, System.StringComparison.Ordinal))
                || (string.Equals(a, _fdSeedB, System.StringComparison.Ordinal) && string.Equals(b, _fdSeedA, System.StringComparison.Ordinal)));
        }

        private static string FormName(Sim s)
        {
            FormReport r = Reports.FormOf(s);
            // The form is clamped into 0..7 before indexing FORM_NAMES. An invalid report gives
            // "?".
            return r.Valid ? FormGenes.FORM_NAMES[Mathf.Clamp(r.Form, 0, 7)] : "?";
        }

        private void FdLog(ContestEvent ev, float t)
        {
            // Writes one log line per feed event: kind 0 is a start, 1 a phase, 2 a turn, and
            // every other kind is written as an end. Each code is clamped before it indexes a
            // NAMES table.
            string na = LabText.Ascii(NameOf(ev.ASeed)), nb = LabText.Ascii(NameOf(ev.BSeed));
            System.Text.StringBuilder sb = new System.Text.StringBuilder(220);
            sb.Append("[EVO-FIGHTS] demo +").Append(t.ToString("0.0", IC)).Append(" s: tick ").Append(ev.Tick.ToString(IC)).Append(' ');
            switch (ev.Kind)
            {
                case 0:
                    sb.Append("START ").Append(na).Append(" vs ").Append(nb).Append(" over ").Append(ContestCause.NAMES[Mathf.Clamp(ev.Cause, 0, 3)]);
                    break;
                case 1:
                    sb.Append("PHASE ").Append(ContestPhase.NAMES[Mathf.Clamp(ev.Phase, 0, 4)]);
                    // HP is appended to a phase line only when side A has a positive maximum.
                    if (ev.MaxHpA > 0) sb.Append("  HP ").Append(ev.HpA).Append('/').Append(ev.MaxHpA).Append(" vs ").Append(ev.HpB).Append('/').Append(ev.MaxHpB);
                    break;
                case 2:
                    // Slot 4 prints as a guard with no damage. Turn lines also carry the 3D view's
                    // contest summon counters, or 0 and "-" without a view.
                    sb.Append("TURN ").Append(ev.Turn).Append(' ').Append(ev.Actor == 0 ? na : nb).Append(' ').Append(LabText.Ascii(ev.Move ?? "?"))
                      .Append(ev.Slot == 4 ? " (guard)" : " -" + ev.Damage.ToString()).Append("  HP ").Append(ev.HpA).Append('/').Append(ev.MaxHpA).Append(" vs ").Append(ev.HpB).Append('/').Append(ev.MaxHpB)
                      .Append("  | summons fired ").Append(_v3 != null ? _v3.ContestSummonsFired : 0L).Append(" (last: ").Append(_v3 != null && _v3.LastContestSummonDefence ? "defence" : "offence").Append(' ')
                      .Append(_v3 != null ? _v3.LastContestSummonStrength.ToString("0.00", IC) : "-").Append(')');
                    break;
                default:
                    sb.Append("END ").Append(ContestOutcome.NAMES[Mathf.Clamp(ev.Outcome, 0, 6)])
                      .Append(ev.Winner == 0 ? " - " + na + " won" : ev.Winner == 1 ? " - " + nb + " won" : " - no winner");
                    break;
            }
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Writes one summary line for both fighters, found by a linear scan for their seeds. A
        /// seed no longer among the residents is left out of the line.
        /// </summary>
        private void FdEndLog(float t)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(360);
            sb.Append("[EVO-FIGHTS] demo +").Append(t.ToString("0.0", IC)).Append(" s: the contest is over");
            string[] seeds = new string[] { _fdSeedA, _fdSeedB };
            for (int k = 0; k < 2; k++)
            {
                string seed = seeds[k];
                Sim s = null;
                foreach (Sim m in _v.Residents) if (m != null && string.Equals(m.GenomeSeed, seed, System.StringComparison.Ordinal)) { s = m; break; }
                if (s == null) continue;
                ContestReport c = Reports.ContestOf(s, null);
                FormReport f = Reports.FormOf(s);
                sb.Append(" | ").Append(LabText.Ascii(NameOf(seed))).Append(": status ").Append(c.Status).Append(" W").Append(c.Wins).Append(" L").Append(c.Losses).Append(" Y").Append(c.Yields)
                  .Append(" injury ").Append(s.Injury.ToString("0", IC)).Append(" scars ").Append(f.ScarCount).Append(c.AfraidOf != null ? " afraid of " + LabText.Ascii(NameOf(c.AfraidOf)) : "");
            }
            sb.Append(" | summons fired ").Append(_v3 != null ? _v3.ContestSummonsFired : 0L);
            Debug.Log(sb.ToString());
        }

        // ---- The form demo seeds and the kitchen-sink plan. ------------------------------------------

        // The first seed of each of the eight forms, the golden seeds searched first, and a ninth: a further seed of form 0.
        internal static List<string> FormDemoSeeds()
        {
            // first[f] holds the first seed found of form f. sink holds the next form-0 seed found
            // after first[0].
            string[] first = new string[8];
            string sink = null;
            List<string> order = new List<string>(EvoVale.GoldenSeeds());
            // Candidates are the golden seeds in their order, then SHA-256 hex of "FORMDEMO|i" for
            // i past the golden count. The loop ends once all eight forms and the sink are found,
            // or after 6000 candidates.
            for (int i = 0; i < 6000 && (System.Array.IndexOf(first, null) >= 0 || sink == null); i++)
            {
                string s = i < order.Count ? order[i] : Sha("FORMDEMO|" + i);
                int f = EvoFormLook.FormOfSeed(s);
                // A repeat of form 0 fills sink once; repeats of the other forms are ignored.
                if (first[f] == null) first[f] = s; else if (f == 0 && sink == null) sink = s;
            }
            List<string> outp = new List<string>();
            // A form never found falls back to the golden seed at its own index. The list always
            // has nine entries, with the sink last.
            for (int f = 0; f < 8; f++) outp.Add(first[f] ?? EvoVale.GoldenSeeds()[f]);
            outp.Add(sink ?? Sha("FORMDEMO|sink"));
            return outp;
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, so the same input
        /// always gives the same seed.
        /// </summary>
        private static string Sha(string s)
        {
            using (System.Security.Cryptography.SHA256 h = System.Security.Cryptography.SHA256.Create())
            {
                byte[] b = h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
                System.Text.StringBuilder o = new System.Text.StringBuilder(64);
                foreach (byte x in b) o.Append(x.ToString("x2"));
                return o.ToString();
            }
        }

        // One buddy with many non-default levers: three segments with limb pairs 2+2+1, a cover, a long tail
        // with a club, claws, spines and jaws. A fixed plan, not a search.
        internal static EvoPlan KitchenSinkPlan(TraitTree T)
        {
            // Starts from template 2 and overrides fields. Pairs and SegGirth are indexed by
            // segment, and Kind's second index is the limb pair within a segment. SegGirth[0]
            // keeps the template's value.
            EvoPlan p = EvoPlan.FromTemplate(2, T);
            p.Segments = 3; p.Cover = 3; p.Elongation = 150;
            p.Pairs[0] = 2; p.Kind[0, 0] = 3; p.Kind[0, 1] = 1;
            p.Pairs[1] = 2; p.Kind[1, 0] = 4; p.Kind[1, 1] = 2;
            p.Pairs[2] = 1; p.Kind[2, 0] = 1; p.Kind[2, 1] = 0;
            p.SegGirth[1] = 120; p.SegGirth[2] = 100;
            p.Tail = 3; p.TailLen = 190;
            p.Claws = 3; p.Spines = 3;
            p.Jaws = 2; p.TailClub = 1;
            return p;
        }
    }
}
