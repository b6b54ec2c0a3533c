/*
 * Runs two lab reads over the shared vale `_v`. The first is a scripted brain demo: it picks a
 * living MIND buddy, then cycles the hologram `_holo` through its modes and logs each step once
 * the picture has caught up. The second fills the FIGHTS tab's many `_fi` fields. `RefreshFights`
 * calls `BuildFights`, which clears the fields, writes the vale-wide totals and log, and then, for
 * a FORM life only, its record, `BuildBattle` and `BuildWar`. The battle read relies on
 * `_fiBatLive` being reset first. `BoutOf` and `FiStatus01` are helpers, and `FdBringTogether`
 * moves one resident next to another.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;
using Buddies.Evolution.Pixels;
using Buddies.Evolution.View;
using UnityEngine;
namespace Buddies.Lab {
    internal sealed partial class LabEvolution {
        // The brain demo: once the vale has held a living MIND buddy for a moment it picks one (the demo seed, else the first with a copied lobe, else the first), opens the BRAIN tab, selects it and zooms the 3D view to it. It then steps through the picture's modes every seven seconds, panel view on one pass and wide view on the next, and writes each step to the log as "[EVO-BRAIN] demo".
        void DriveBrainDemo(float dt) {
            // `_brdStop` is set only by the twelve-second give-up below, so once set the demo
            // stays off for the session.
            if (!BrainDemoArg || _brdStop || _v == null) return;
            if (!_brdOn) {
                // `_brdWait` keeps adding frame time until the demo starts, so the same counter
                // gives both the 1.5 s settling delay and the 12 s give-up.
                _brdWait += dt; if (_brdWait < 1.5f) return;
                var rs = _v.Residents; int pickI = -1, anyI = -1, nMind = 0;
                for (int i = 0; i < rs.Count; i++) {
                    Sim x = rs[i]; if (x == null || !x.Alive || !MindGenome.Is(x)) continue;
                    // `pickI` lands on the first resident that either has `_brdSeed` or carries a
                    // copied lobe with a live instance; `anyI` keeps the first living MIND
                    // resident as the fallback.
                    nMind++; if (anyI < 0) anyI = i; if (pickI < 0 && x.GenomeSeed == _brdSeed) pickI = i;
                    if (pickI < 0) { BrainMap bm = Reports.BrainMapOf(x); for (int L = 0; L < bm.Lobes.Length; L++) if (bm.Lobes[L].Origin == 2 && bm.Lobes[L].Inst > 0) { pickI = i; break; } } // origin 2: a copied lobe
                }
                if (pickI < 0 && anyI >= 0) { pickI = anyI; Debug.Log("[EVO-BRAIN] demo: no mind buddy carries a copied lobe in this vale -- showing " + LabText.Ascii(NameOf(rs[anyI].GenomeSeed)) + " (no copy to select)"); }
                if (pickI < 0) { if (_brdWait > 12f) { _brdStop = true; Debug.Log("[EVO-BRAIN] demo: no living MIND buddy in this vale -- the demo stops"); } return; }
                // Setting `_brdOn` makes this pick block run once, and `_brdNext = 0` makes the
                // first mode step fire on this same frame.
                _brdOn = true; _brdT0 = Time.unscaledTime; _brdNext = 0f; _brdStep = 0; _speedIx = 2; _map = false;
                _sel = pickI; _con = ConTab.Brain; _conScroll = Vector2.zero; _brWideOn = false; Refresh();
                // The 3D selection is cleared before the pick is selected, so an earlier highlight
                // does not linger.
                if (_v3 != null && _v3.Built) { _v3.SetSelected(-1, false); _v3.SetSelected(_sel, true); _v3.ZoomTo(11f, 1.1f); }
                Sim pk = _v.Residents[pickI]; BrainMap b = Reports.BrainMapOf(pk); int copies = 0, inst = -1, bornG = 0;
                // `copies` counts every copied lobe, but `inst` and `bornG` keep only the last one
                // found, so with several copies the log reports the last.
                for (int j = 0; j < b.Lobes.Length; j++) if (b.Lobes[j].Origin == 2 && b.Lobes[j].Inst > 0) { copies++; inst = b.Lobes[j].Inst; bornG = b.Lobes[j].BornGen; }
                Debug.Log("[EVO-BRAIN] demo +0.0 s: mind vale of " + _v.Residents.Count + " (" + nMind + " living MIND lives, tick " + _v.Tick.ToString(IC) + "); picked " + LabText.Ascii(NameOf(pk.GenomeSeed)) + " -- " + b.Lobes.Length + " lobes, " + pk.Brain.NeuronCount + " cells, " + copies + " copied lobe" + (copies == 1 ? "" : "s") + (copies > 0 ? " (instance " + inst + ", born GEN " + bornG + ")" : "") + "; speed 10x; the BRAIN tab opens, a new mode every 7 s");
            }
            // Unscaled time keeps the seven-second rhythm steady whatever `Time.timeScale` the
            // speed setting applies.
            float t = Time.unscaledTime - _brdT0;
            Sim p = PickedLife;
            // The replacement is the first living MIND resident; the step schedule is kept and the
            // frame ends here. If none is left, `_sel` is unchanged and the search repeats next
            // frame.
            if (p == null || !p.Alive) { // the picked life died: move on to another living MIND buddy
                for (int i = 0; i < _v.Residents.Count; i++) { Sim x = _v.Residents[i]; if (x != null && x.Alive && MindGenome.Is(x)) { _sel = i; Refresh(); Debug.Log("[EVO-BRAIN] demo +" + t.ToString("0.0", IC) + " s: the picked buddy ended; showing " + LabText.Ascii(NameOf(x.GenomeSeed))); break; } }
                return;
            }
            // Reasserted every frame, so the console snaps back to BRAIN if it is switched away
            // during the demo.
            _con = ConTab.Brain;
            if (t >= _brdNext) {
                // The slot cycles through the modes and the pass counts full cycles. With four
                // modes, step 5 gives slot 1 and pass 1 (wide), and step 9 gives slot 1 and pass 2
                // (panel).
                int sl = _brdStep % BRD_MODES.Length, pass = _brdStep / BRD_MODES.Length;
                // The frame count is taken here so the step's log waits for pictures drawn after
                // the mode change.
                _holo.SetMode(BRD_MODES[sl]); _brWideOn = (pass % 2) == 1; _brdSelWanted = BRD_SEL[sl]; _brdPending = true; _brdStepAt = t; _brdFramesAtStep = (int)_holo.Frames;
                _holo.Select(-1); _brDrawT = 99f;
                _brdStep++; _brdNext = t + 7f;
            }
            if (_brdPending) {
                // The hologram must be showing the picked life and must have drawn at least two
                // pictures since the step; a step taken at frame 40 logs at frame 42 or later.
                if (_holo.IsFor(p) && _holo.Frames > _brdFramesAtStep + 1) {
                    // When no copied lobe exists, `Sel` stays below zero and the log line below
                    // flags it.
                    if (_brdSelWanted) { int org = _holo.FirstOfOrigin(2); _holo.Select(org); } // select the first copied lobe
                    _brdPending = false; _brDrawT = 99f;
                    // `LastAction` is clamped into the `ACTIONS` range before indexing.
                    Debug.Log("[EVO-BRAIN] demo +" + _brdStepAt.ToString("0.0", IC) + " s: mode " + HoloMind.MODES[_holo.Mode].ToUpperInvariant()
                        + "  view " + (_brWideOn ? "WIDE" : "PANEL") + "  lobes " + _holo.LobeCount + " (founder " + _holo.FounderLobes + ", new " + _holo.NewLobes + ", copied " + _holo.CopiedLobes + ")  cells " + _holo.CellCount + "  selected " + _holo.SelectedLine()
                        + (_brdSelWanted && _holo.Sel < 0 ? " [asked for the copy: none in this brain]" : "") + "  firing " + _holo.Fires + "  pictures " + _holo.Frames + "  tick " + _v.Tick.ToString(IC) + "  " + LabText.Ascii(NameOf(p.GenomeSeed)) + " act " + Norvanor.ACTIONS[Mathf.Clamp(p.LastAction, 0, Norvanor.ACTIONS.Length - 1)]);
                } else if (t - _brdStepAt > 4f) { // not there a few seconds on: say so, so a stalled demo is visible in the log instead of silent
                    // Moving `_brdStepAt` spaces the waiting lines about 4 s apart, and a later
                    // success line then carries that newer time.
                    _brdStepAt = t;
                    Debug.Log("[EVO-BRAIN] demo +" + t.ToString("0.0", IC) + " s: waiting for the hologram's picture (panel rect " + _brPanelRect.width.ToString("0", IC) + " x " + _brPanelRect.height.ToString("0", IC) + ", wide rect " + _brWideRect.width.ToString("0", IC) + " x " + _brWideRect.height.ToString("0", IC) + ", pictures " + _holo.Frames + ")");
                }
            }
        }

        // --- the FIGHTS drive --------------------------------------------------------------
        // The FIGHTS tab's read, rebuilt only while that tab is open.
        void RefreshFights() {
            // With any other tab open nothing is rebuilt, and the fields keep their last values.
            if (_con != ConTab.Fights) return;
            RefreshBench();
            BuildFights(PickedLife);
        }

        string Nm(string seed) => seed != null ? NameOf(seed) : "?"; // a participant's name, "?" when there is no seed

        // What the FIGHTS tab shows: the vale's contest totals and finished-contest log, then the picked FORM life's record, its battle and its war card.
        void BuildFights(Sim sim) {
            // Every count and flag is cleared first, so a shorter read never shows lines left over
            // from an earlier one.
            _fiOk = _v != null; _fiLogN = 0; _fiRecOk = false; _fiBatAny = false; _fiBatLive = false; _fiTurnN = 0; _fiRivN = 0; _fiWarOk = false; _fiEndLine = "";
            if (_v == null) { _fiNote = "no vale"; _fiOk = false; return; }
            ValeShared vs = _v;
            // A non-FORM vale only sets this note; the totals and log are still built.
            if (!vs.FormVale) _fiNote = "this vale's founders are not FORM lives - contests are a form-genome feature (none will start here)";
            var tot = vs.ContestTotals;
            // `ByCause` is printed by index 0–3 as mate, space, home and food.
            _fiTotals = tot == null ? "contests this session: none yet" : "started " + tot.Started.ToString(IC) + "   battles " + tot.Battles.ToString(IC) + "   wounds " + tot.Wounds.ToString(IC) + "   knock-outs " + tot.Kos.ToString(IC) + "   by cause: mate " + tot.ByCause[0] + ", space " + tot.ByCause[1] + ", home " + tot.ByCause[2] + ", food " + tot.ByCause[3];
            int cn = vs.Contests == null ? 0 : vs.Contests.Count;
            // A faulted contest round replaces the live count text; the finished count is appended
            // whenever a log exists.
            _fiLive = (vs.ContestsDisabled ? "THE CONTEST ROUND FAULTED - contests are off in this vale" : cn.ToString() + (cn == 1 ? " contest" : " contests") + " on now") + (vs.ContestLog == null ? "" : "   -   " + vs.ContestLog.Written.ToString(IC) + " finished so far (the last 16 are listed)");
            var lg = vs.ContestLog;
            // The log is walked from index 0 and stops at 16 lines; null entries are skipped
            // without using a line.
            if (lg != null) for (int i = 0; i < lg.Count && _fiLogN < 16; i++) {
                ContestLogEntry e = lg.At(i);
                if (e == null) continue;
                // `Winner` 0 names side A and 1 names side B; any other value adds no winner text.
                string na = Nm(e.ASeed), nb = Nm(e.BSeed), won = e.Winner == 0 ? na : e.Winner == 1 ? nb : null;
                // The clamps keep indexes inside the name tables (cause 0–3, outcome 0–6); a cause
                // of 9 would print as index 3.
                _fiLogLine[_fiLogN] = "tick " + e.Tick.ToString(IC) + "   " + na + " vs " + nb + "   over " + ContestCause.NAMES[Mathf.Clamp(e.Cause, 0, 3)] + "   " + ContestOutcome.NAMES[Mathf.Clamp(e.Outcome, 0, 6)] + (won != null ? " - " + won + " won" : "") + (e.Turns > 0 ? "  (" + e.Turns.ToString() + (e.Turns == 1 ? " turn)" : " turns)") : "");
                _fiLogOut[_fiLogN] = e.Outcome;
                _fiLogN++;
            }
            // With no pick, or a pick that is not FORM, only the record header is set; the record,
            // battle and war stay at their cleared values.
            if (sim == null || !FormGenome.Is(sim)) { _fiWho = sim == null ? "" : Nm(sim.GenomeSeed) + " is not a FORM life"; _fiRecHead = "ITS RECORD  -  " + _fiWho; return; }
            _fiWho = Nm(sim.GenomeSeed); _fiRecHead = "ITS RECORD  -  " + _fiWho;
            var rep = Reports.ContestOf(sim, _fiRep);
            if (rep.Valid) {
                _fiRecOk = true;
                _fiRec1 = "status " + rep.Status.ToString() + "   contests " + rep.Contests.ToString() + "   won " + rep.Wins.ToString() + "   lost " + rep.Losses.ToString() + "   yielded " + rep.Yields.ToString();
                _fiRec2 = "withdrew " + rep.Withdrew.ToString() + "   knocked out " + rep.Kos.ToString() + "   draws " + rep.Draws.ToString() + "   defeats in a row " + rep.DefeatsInRow.ToString() + (rep.Passive ? "   PASSIVE (it has stopped starting contests until it wins)" : "");
                // Drive is read on a 0–255 scale, so 128 fills the bar to about 0.50.
                _fiDrive = Mathf.Clamp01(rep.Drive / 255f);
                _fiRec3 = "contest drive " + rep.Drive.ToString() + " of 255";
                _fiCue = rep.Cue >= 0 ? "senses a rivalry: " + ContestCause.NAMES[Mathf.Clamp(rep.Cue, 0, 3)] + (rep.CueRival != null ? " - " + Nm(rep.CueRival) : "") : "no rivalry sensed now";
                _fiAfraid = rep.AfraidOf != null ? "afraid of " + Nm(rep.AfraidOf) : "afraid of no one";
                // At most five rivals are shown, in the order the report lists them.
                _fiRivN = Math.Min(5, rep.Rivals.Count);
                for (int i = 0; i < _fiRivN; i++) {
                    RivalRecord q = rep.Rivals[i];
                    _fiRivLine[i] = Nm(q.Seed) + "   " + q.Contests.ToString() + (q.Contests == 1 ? " contest" : " contests") + ": won " + q.Wins.ToString() + ", lost " + q.Losses.ToString() + ", yielded " + q.Yields.ToString() + "   over " + ContestCause.NAMES[Mathf.Clamp(q.Cause, 0, 3)];
                    _fiRivFear[i] = Mathf.Clamp01(q.Fear / 255f);
                }
            }
            // Both run even when the report is invalid; each checks `rep.Valid` where it reads the
            // report.
            BuildBattle(sim, rep);
            BuildWar(sim, rep);
        }

        // The battle to show: the life's live bout, else its newest battle in the feed, else the newest battle in the vale; then its phase, HP, turns and ending from the feed (kept newest first, walked back to the battle's start).
        void BuildBattle(Sim sim, ContestReport rep) {
            ContestFeed feed = _v.ContestFeed;
            string me = sim.GenomeSeed, ka = null, kb = null;
            bool mine = false;
            _fiPhase = -1;
            // A live bout counts only when the report names an opponent and `BoutOf` finds the
            // pair in the vale's running contests.
            if (rep.Valid && rep.InContest && rep.Opponent != null) {
                ContestBout bout = BoutOf(me, rep.Opponent);
                if (bout != null) { ka = bout.A; kb = bout.B; mine = true; _fiBatLive = true; _fiPhase = bout.Phase; }
            }
            // The first feed event with this life in either seat is the battle taken, and `mine`
            // marks the header as "LAST BATTLE".
            if (ka == null && feed != null) {
                for (int i = 0; i < feed.Count; i++) {
                    ContestEvent e = feed.At(i);
                    if (e == null || e.ASeed == null) continue;
                    if (string.Equals(e.ASeed, me, StringComparison.Ordinal) || string.Equals(e.BSeed, me, StringComparison.Ordinal)) { ka = e.ASeed; kb = e.BSeed; mine = true; break; }
                }
            }
            // The fallback is the feed's first event; `mine` stays false, so the header reads
            // "NEWEST BATTLE IN THE VALE".
            if (ka == null && feed != null && feed.Count > 0) {
                ContestEvent e0 = feed.At(0);
                if (e0 != null && e0.ASeed != null) { ka = e0.ASeed; kb = e0.BSeed; }
            }
            if (ka == null) { _fiBatHead = "no battle yet - a contest ends at display or sizing up unless the two are evenly matched"; return; }
            // The key joins the two seeds, so "s1|s2" and "s2|s1" are different pairs.
            string key = ka + "|" + kb;
            if (key != _fiLastKey) _fiLastKey = key;
            _fiNameA = Nm(ka); _fiNameB = Nm(kb); _fiBatAny = true; _fiHpA = _fiMaxA = _fiHpB = _fiMaxB = 0; bool fromFeed = false; ContestEvent fin = null;
            if (feed != null) {
                for (int i = 0; i < feed.Count; i++) {
                    ContestEvent e = feed.At(i);
                    if (e == null) continue;
                    // Events match only when A and B sit in the same seats as the chosen pair.
                    if (!string.Equals(e.ASeed, ka, StringComparison.Ordinal) || !string.Equals(e.BSeed, kb, StringComparison.Ordinal)) continue;
                    if (e.Kind == 3) { // outcome
                        // An ending is kept only for a battle that is not live, and it is the
                        // first outcome met in the walk.
                        if (fin == null && !_fiBatLive) fin = e;
                        // An outcome met before any phase event sets phase 4, but only if a live
                        // bout or an earlier event has not set it already.
                        if (_fiPhase < 0) _fiPhase = 4;
                    }
                    if (e.Kind == 1 && _fiPhase < 0) _fiPhase = e.Phase; // phase
                    // HP comes from the first matching event that carries a maximum; a live battle
                    // overwrites it from the report further down.
                    if (e.MaxHpA > 0 && !fromFeed) { _fiHpA = e.HpA; _fiMaxA = e.MaxHpA; _fiHpB = e.HpB; _fiMaxB = e.MaxHpB; fromFeed = true; }
                    // At most eight turn lines are kept, in feed order.
                    if (e.Kind == 2 && _fiTurnN < 8) { // turn
                        string who = e.Actor == 0 ? _fiNameA : _fiNameB;
                        // A named move wins over the slot name; slot 4 prints as guarding, and
                        // otherwise the damage or "(no damage)" is shown.
                        _fiTurnLine[_fiTurnN] = "turn " + e.Turn.ToString() + "   " + who + "   " + (e.Move ?? FI_SLOT[Mathf.Clamp(e.Slot, 0, 4)]) + (e.Slot == 4 ? "  (guards)" : e.Damage > 0 ? "  -" + e.Damage.ToString() : "  (no damage)") + "      HP " + e.HpA.ToString() + "/" + e.MaxHpA.ToString() + "  vs  " + e.HpB.ToString() + "/" + e.MaxHpB.ToString();
                        _fiTurnActor[_fiTurnN] = e.Actor;
                        _fiTurnN++;
                    }
                    // The walk stops at this battle's start event, so older battles between the
                    // same pair are not read.
                    if (e.Kind == 0) break; // start
                }
            }
            // The report's HP is laid out to follow the header's seats. If this life sits in seat
            // B, column A shows the opponent's HP.
            if (_fiBatLive && rep.Valid && rep.MaxHp > 0) { bool fi = string.Equals(ka, me, StringComparison.Ordinal); _fiHpA = fi ? rep.Hp : rep.OppHp; _fiMaxA = fi ? rep.MaxHp : rep.OppMaxHp; _fiHpB = fi ? rep.OppHp : rep.Hp; _fiMaxB = fi ? rep.OppMaxHp : rep.MaxHp; }
            // A column with no known maximum prints "-".
            _fiHpTextA = _fiMaxA > 0 ? _fiHpA.ToString() + " / " + _fiMaxA.ToString() : "-"; _fiHpTextB = _fiMaxB > 0 ? _fiHpB.ToString() + " / " + _fiMaxB.ToString() : "-";
            _fiBatHead = (_fiBatLive ? "NOW: " : (mine ? "LAST BATTLE: " : "NEWEST BATTLE IN THE VALE: ")) + _fiNameA + " vs " + _fiNameB + (_fiBatLive && rep.Valid ? "   over " + ContestCause.NAMES[Mathf.Clamp(rep.Cause, 0, 3)] + "   turn " + rep.Turn.ToString() : "");
            if (fin != null) _fiEndLine = "ended: " + ContestOutcome.NAMES[Mathf.Clamp(fin.Outcome, 0, 6)] + (fin.Winner == 0 ? " - " + _fiNameA + " won" : fin.Winner == 1 ? " - " + _fiNameB + " won" : "");
        }

        /// <summary>
        /// Finds the running bout for the pair in either seat order and returns the first match, or
        /// null when there is no contest list or no match.
        /// </summary>
        ContestBout BoutOf(string s1, string s2) { List<ContestBout> l = _v.Contests; if (l == null) return null; for (int i = 0; i < l.Count; i++) { ContestBout b = l[i]; if (b != null && ((string.Equals(b.A, s1, StringComparison.Ordinal) && string.Equals(b.B, s2, StringComparison.Ordinal)) || (string.Equals(b.A, s2, StringComparison.Ordinal) && string.Equals(b.B, s1, StringComparison.Ordinal)))) return b; } return null; }
        void FdBringTogether(int ia, int ib) { // the FD demo: when the two stand more than 6 u apart, stage B on open ground 4 u from A (a contest breaks off past 24 u)
            Sim sa = _v.Residents[ia], sb = _v.Residents[ib];
            if (sa == null || sb == null || sa.World == null || sb.World == null) return;
            // Positions are fractions of the span, so the 4 u offset is divided by `_v.Span`; with
            // a span of 100 that is 0.04 in each axis unit.
            double dist = World2D.DistU(_v.Span, sa.World.X, sa.World.Y, sb.World.X, sb.World.Y);
            if (dist <= 6.0) return;
            // Eight spots 45° apart are tried, starting due east of A. The first spot strictly
            // inside the map and open for a foot wins.
            for (int k = 0; k < 8; k++) { // a few open spots 4 u off A
                double ang = k * (Math.PI / 4.0), nx = sa.World.X + (4.0 * Math.Cos(ang)) / _v.Span, ny = sa.World.Y + (4.0 * Math.Sin(ang)) / _v.Span;
                if (nx <= 0 || nx >= 1 || ny <= 0 || ny >= 1 || !World2DFoot.OpenFor(_v, nx, ny)) continue;
                sb.World.X = nx; sb.World.Y = ny; ValeShared.Snapshot(_v);
                Debug.Log("[EVO-FIGHTS] demo: staged " + LabText.Ascii(NameOf(sb.GenomeSeed)) + " 4 u from " + LabText.Ascii(NameOf(sa.GenomeSeed)) + " (they stood " + dist.ToString("0.0", IC) + " u apart; a contest breaks off past 24 u)");
                return;
            }
            Debug.Log("[EVO-FIGHTS] demo: no open ground 4 u from " + LabText.Ascii(NameOf(sa.GenomeSeed)) + " -- the pair stays " + dist.ToString("0.0", IC) + " u apart");
        }
        /// <summary>
        /// Gives 0 for a missing or invalid report; otherwise it passes the status through
        /// `Contest.Status01`.
        /// </summary>
        static double FiStatus01(ContestReport rep) { return rep == null || !rep.Valid ? 0 : Contest.Status01(rep.Status); }


        // The war card for a FORM life, from the engine's own numbers: stats, moves, elements, affinities and temperament. True only when the card is shown.
        void BuildWar(Sim sim, ContestReport rep) {
            _fiWarOk = false;
            try {
                // Five use and watch counts are copied into `_fiUses`, or zeros when the report is
                // invalid. They feed `EntityOf` and the move lines.
                for (int i = 0; i < 5; i++) { _fiUses.Uses[i] = rep.Valid ? rep.Uses[i] : 0; _fiUses.Watched[i] = rep.Valid ? rep.Watched[i] : 0; }
                RarityReport rar = Reports.RarityOf(sim, _fiRar);
                string rn = rar != null && rar.Valid ? rar.Name : null;
                double st = FiStatus01(rep);
                // The rarity name is null when the rarity report is missing or invalid, and the
                // status comes from `FiStatus01`.
                Entity fe = FormWar.EntityOf(sim, Nm(sim.GenomeSeed), rn, _fiUses, st);
                EvoWar ev = fe.Evo;
                // An entity without war numbers leaves `_fiWarOk` false, and the card shows only
                // this note.
                if (ev == null) { _fiWarNote = "no war numbers on this entity"; return; }
                _fiWarOk = true;
                _fiWarHead = "WAR READ  -  " + Nm(sim.GenomeSeed) + "  (" + fe.FormFactor + ", " + fe.Rarity + ")";
                int[] vs = { fe.Stats.Hp, fe.Stats.Atk, fe.Stats.Def, fe.Stats.Spd, fe.Stats.Int, fe.Stats.Spr };
                // Each stat bar is scaled on 0–255, and the detail line shows the genetic and
                // state factors at that index.
                for (int i = 0; i < 6; i++) { _fiStat[i] = Mathf.Clamp01(vs[i] / 255f); _fiStatName[i] = FormWar.STAT_NAMES[i] + " " + vs[i].ToString(); _fiStatDetail[i] = "(genetic " + ev.Gen[i].ToString("0", IC) + " x state " + ev.State[i].ToString("0.00", IC) + ")"; }
                // Slot 4 gets a move line but no use text.
                for (int i = 0; i < 5; i++) { _fiMoveLine[i] = FI_SLOT[i] + ":  " + FormWar.MoveText(fe, i); _fiMoveUse[i] = i < 4 ? "used " + _fiUses.Uses[i].ToString() + "  watched " + _fiUses.Watched[i].ToString() : ""; }
                // `bg` starts at 0.0001 so that all-zero elements never divide by zero.
                float bg = 0.0001f; _fiElTop = 0;
                // `_fiElTop` ends at the first index holding the largest value, while `bg` becomes
                // the largest absolute value.
                for (int i = 0; i < 7; i++) { if (ev.Elements[i] > ev.Elements[_fiElTop]) _fiElTop = i; bg = Mathf.Max(bg, (float)Math.Abs(ev.Elements[i])); }
                // Bars are scaled by `bg` and clamped. With elements 0.5 and -1.0, `bg` is 1.0, so
                // the bars are 0.5 and 0.
                for (int i = 0; i < 7; i++) { _fiEl[i] = Mathf.Clamp01((float)ev.Elements[i] / bg); _fiElText[i] = _fiElName[i] + " " + ev.Elements[i].ToString("0.00", IC); }
                // Only the first resistance and first weakness are shown, and "-" is shown when a
                // list is null or empty.
                string resist = fe.Affinities.Resistant != null && fe.Affinities.Resistant.Length > 0 ? fe.Affinities.Resistant[0] : "-", weak = fe.Affinities.Weak != null && fe.Affinities.Weak.Length > 0 ? fe.Affinities.Weak[0] : "-";
                _fiWarAff = "resists " + resist + "   weak to " + weak + (fe.Affinities.Immune != null && fe.Affinities.Immune.Length > 0 ? "   immune to " + fe.Affinities.Immune[0] : "");
                _fiWarClass = fe.Classification + "   catalyst " + fe.Catalyst;
                _fiWarPassive = "passive: " + fe.Moves.Passive.Name + " - " + fe.Moves.Passive.Description;
                // Boldness above 0.15 reads as bold and below -0.15 as wary. `YieldBelow` is a
                // fraction, so 0.25 prints as "25%".
                _fiWarTemper = "temperament: boldness " + ev.Boldness.ToString("+0.00;-0.00;0.00", IC) + (ev.Boldness > 0.15 ? " (bold: favours the ultimate and the heavy blow)" : ev.Boldness < -0.15 ? " (wary: favours guarding and repair)" : " (even)") + "   yields below " + (ev.YieldBelow * 100).ToString("0", IC) + "% HP" + (ev.Prefer != null ? "   prefers " + ev.Prefer : "");
                _fiWarInit = "who strikes first: the quicker - speed " + fe.Stats.Spd.ToString() + " (the engine compares the two fighters' speed; equal speed is settled by the battle's seed)";
            } catch (Exception ex) { _fiWarNote = "the war read failed: " + LabText.Ascii(ex.Message); }
        }
    }
}
