/*
 * Runs two scripted lab demos and draws the thought card and MIND tab for the picked resident, all
 * through fields shared across the partial class: the vale _v, the 3-D view _v3, the selection
 * index _sel, the map flag and the console tab. Both demos are per-frame state machines timed in
 * unscaled seconds. Each one waits for its vale to qualify, then sets speed, selection and tabs
 * and writes status lines to the Unity log. DriveThought picks and debounces the text that
 * DrawThoughtCard later draws, and DrawThoughtKey toggles the card. BuildMind copies a SelfReport
 * into cached strings and arrays, so DrawMind only reads those caches on every GUI pass.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution;
using Buddies.PeldeMex;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View;
using Buddies.Evolution.View.Live;
using UnityEngine;

namespace Buddies.Lab
{
    internal sealed partial class LabEvolution
    {
        // ---- LIVING GERMS -------------------------------------------------------------------

        /// THE GERM DEMO (GermDemoArg). Once a built body vale with germs is up, it runs at
        /// speed MAX, follows the sickest resident (re-picked every 6 s), cycles every 9 s
        /// through 3-D + IMMUNE tab, MAP + GERMS overlay and 3-D + GERMS pane, queues
        /// MEDICINE and WARM for the followed life once at 16 s, and logs a status line
        /// every 5 s. A vale without germs stops the demo after 12 s.
        void DriveGermDemo(float dt)
        {
            // _gdStopped latches after the no-germs timeout, so from then on every frame returns
            // here at once.
            if (!GermDemoArg || _gdStopped || _v == null) return;
            // b3 is true only when the 3-D view exists and has finished building; every selection
            // and zoom call below waits on it.
            bool b3 = _v3 != null && _v3.Built;
            // A pending selection is applied only when the view is built, the map is off and a
            // resident is selected; otherwise _gdNeedSel stays set and is retried on the next
            // frame.
            if (_gdNeedSel && b3 && !_map && _sel >= 0)
            {
                _gdNeedSel = false;
                // The view is called with -1 and false before the picked index and true, the same
                // pair of calls the mind demo makes when it re-selects.
                _v3.SetSelected(-1, false);
                _v3.SetSelected(_sel, true);
                _v3.ZoomTo(11f, 1.1f);
            }
            if (!_gdOn)
            {
                // The start-up wait only advances on frames where the 3-D view is built, so a slow
                // build does not use up the 1.5 s grace or the 12 s timeout.
                if (!b3) return;
                _gdWait += dt;
                if (_gdWait < 1.5f) return;
                // Example: on a vale without germs, built-view frames between 1.5 s and 12 s
                // return here silently; the first frame past 12 s stops the demo and logs once.
                if (!_v.BodyVale || _v.Germs == null)
                {
                    if (_gdWait > 12f)
                    {
                        _gdStopped = true;
                        Debug.Log("[EVO-GERM] demo: this vale has no germs (not a body vale?) -- the demo stops");
                    }
                    return;
                }
                // Schedule times are reset to 0 relative to _gdT0, so the pick and phase blocks
                // below fire on the first running frame, while the first status line waits until 5
                // s.
                _gdOn = true;
                _gdT0 = Time.unscaledTime;
                _gdNext = 0f; _gdStat = 0f; _gdPick = 0f;
                _speedIx = 4; // MAX
                _map = false;
                var gr = Reports.GermReport(_v);
                Debug.Log("[EVO-GERM] demo +0.0 s: body vale of " + _v.Residents.Count +
                          " (tick " + _v.Tick.ToString(IC) + "), strains alive " + gr.StrainsAlive +
                          ", carrying " + gr.Infected + " of " + gr.Alive + "; speed MAX");
            }
            // t counts unscaled real seconds since the demo started, so the 6 s, 9 s, 16 s and 5 s
            // schedule does not change with simulation speed.
            float t = Time.unscaledTime - _gdT0;
            // the carrier to follow is the sickest life alive right now -- re-picked every 6 s
            if (t >= _gdPick)
            {
                // The next pick time is set before the search, so even a search that finds nobody
                // waits another 6 s before it runs again.
                _gdPick = t + 6f;
                int s = SickestIndex();
                // A result of -1 (nobody with an immune state) or the resident already selected
                // leaves the pick alone; only a real change refreshes and queues a new 3-D
                // selection.
                if (s >= 0 && s != _sel)
                {
                    _sel = s; Refresh(); _gdNeedSel = true;
                    Debug.Log("[EVO-GERM] demo +" + t.ToString("0.0", IC) + " s: following the sickest " +
                              LabText.Ascii(NameOf(_v.Residents[s].GenomeSeed)) + "  " +
                              GdVitals(_v.Residents[s]));
                }
            }
            if (t >= _gdNext)
            {
                // _gdPhase steps 0, 1, 2 and wraps; the first phase shown is one past whatever
                // value it held before the demo began.
                _gdPhase = (_gdPhase + 1) % 3;
                _gdNext = t + 9f;
                // Scroll resets so each new tab or pane opens at its top.
                _conScroll = Vector2.zero;
                if (_gdPhase == 0)
                {
                    _map = false; _germMap = false; _con = ConTab.Immune;
                }
                else if (_gdPhase == 1)
                {
                    _map = true; _germMap = true;
                    _con = ConTab.Immune;
                }
                else
                {
                    _map = false; _germMap = false; _con = ConTab.Germs;
                }
                // The two phases that leave the map need the followed resident selected again in
                // the 3-D view, which the deferred block at the top carries out.
                if (!_map) _gdNeedSel = true;
                Refresh();
                var gv = Reports.GermReport(_v);
                Debug.Log("[EVO-GERM] demo +" + t.ToString("0.0", IC) + " s: " +
                          (_gdPhase == 0 ? "3-D + IMMUNE tab" : _gdPhase == 1 ? "MAP + GERMS overlay" : "3-D + GERMS pane") +
                          "  tick " + _v.Tick.ToString(IC) + "  carrying " + gv.Infected + " sick " + gv.Sick + " of " + gv.Alive +
                          "  strains alive " + gv.StrainsAlive + " (ever " + gv.StrainsEver + ")  sick drawn " + (_v3 != null ? _v3.SickDrawn : 0));
            }
            // midway: care reaches the followed body -- MEDICINE and WARM
            if (!_gdCared && t >= 16f && PickedLife != null && PickedLife.Alive)
            {
                // The flag latches before queuing, so care is sent once per demo. If nobody is
                // picked or the followed life is dead at 16 s, the check repeats each frame until
                // a living pick exists.
                _gdCared = true;
                QueueCare(PickedLife, CareType.Drug, 0d, 0d);  // MEDICINE
                QueueCare(PickedLife, CareType.Warm, 0d, 0d);  // WARM
                Debug.Log("[EVO-GERM] demo +" + t.ToString("0.0", IC) + " s: CARE -- MEDICINE + WARM queued for " + LabText.Ascii(NameOf(PickedLife.GenomeSeed)));
            }
            // _gdStat starts at 0, so the first status line comes at 5 s; each later line is timed
            // from the frame that logged the last one, not from a fixed 5 s grid.
            if (t >= _gdStat + 5f)
            {
                _gdStat = t;
                // PickedLife may be null; the line then reads "nobody picked" instead of a name
                // and vitals.
                Sim b = PickedLife;
                Debug.Log("[EVO-GERM] demo +" + t.ToString("0.0", IC) + " s: tick " + _v.Tick.ToString(IC) +
                          "  " + (b != null ? LabText.Ascii(NameOf(b.GenomeSeed)) + " " + GdVitals(b) : "nobody picked") +
                          "  sick drawn " + (b3 ? _v3.SickDrawn : 0));
            }
        }

        /// <summary>The living resident with the highest immune signal (and the most load
        /// right now, as the tie-break) -- the demo's carrier to follow. -1 if no living
        /// resident has an immune state.</summary>
        int SickestIndex()
        {
            // The best signal and load start at -1, so the first living resident with an immune
            // state wins even with signal 0 and load 0.
            int best = -1; long bestLoad = -1; int bestSignal = -1;
            for (int i = 0; i < _v.Residents.Count; i++)
            {
                Sim r = _v.Residents[i];
                // Null, dead and world-less residents are skipped here, and residents without an
                // immune state just below.
                if (r == null || !r.Alive || r.World == null) continue;
                var im = Immune.Of(r);
                if (im == null) continue;
                long load = im.TotalLoad;
                // Example: signal 200 with load 50, then signal 200 with load 80, picks the
                // second; a later signal 201 with load 0 beats both. Equal signal and equal load
                // keep the earlier index.
                if (im.Signal > bestSignal || (im.Signal == bestSignal && load > bestLoad))
                {
                    bestSignal = im.Signal; bestLoad = load; best = i;
                }
            }
            return best;
        }

        /// <summary>One carrier's immune state: the signal, the fever above the neutral
        /// setpoint, the infections, what is still running (load), what memory holds and
        /// the last act -- the watch's per-line detail.</summary>
        string GdVitals(Sim r)
        {
            var im = Immune.Of(r);
            if (im == null) return "(no immune state)";
            // Fever is the setpoint minus 128 and is clamped at 0 when printed, so a setpoint of
            // 131.5 shows +3.5 and any setpoint at or below 128 shows +0.0.
            double fever = Immune.SetPoint(r) - 128d;
            // LastAction is clamped into the ACTIONS range, so an out-of-range value prints the
            // first or last action name instead of throwing.
            return "sickness " + im.Signal + "/255  fever +" + Math.Max(0, fever).ToString("0.0", IC) +
                   "  infections " + im.InfectionCount + "  load " + N0(im.TotalLoad) +
                   "  memory " + CountMem(im) + " slots  act " + Norvanor.ACTIONS[Mathf.Clamp(r.LastAction, 0, Norvanor.ACTIONS.Length - 1)];
        }

        /// <summary>
        /// Counts the filled slots of an immune memory array, where null entries are empty slots
        /// and the array length is the capacity.
        /// </summary>
        static int CountMem(ImmuneLife im)
        {
            int n = 0;
            for (int i = 0; i < im.Mem.Length; i++) if (im.Mem[i] != null) n++;
            return n;
        }


        // ---- THOUGHTS ON SCREEN --------------------------------------------------------------

        void EnsureThoughtStyles()
        {
            // _thSt doubles as the built flag for all three styles, which are created together on
            // first use from LabStyle.Small.
            if (_thSt != null) return;
            // Only the main thought text wraps; the sub line and the tag stay on one clipped line.
            _thSt = new GUIStyle(LabStyle.Small)
            {
                wordWrap = true, clipping = TextClipping.Clip, richText = false,
                fontSize = 13, alignment = TextAnchor.UpperLeft,
            };
            _thSubSt = new GUIStyle(LabStyle.Small)
            {
                wordWrap = false, clipping = TextClipping.Clip, richText = false,
                fontSize = 11, alignment = TextAnchor.UpperLeft,
            };
            _thTagSt = new GUIStyle(LabStyle.Small)
            {
                wordWrap = false, clipping = TextClipping.Clip, richText = false,
                fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft,
            };
        }

        /// The picked life's thought line: its own self-text and the moment's line take
        /// turns every TH_ALT_S; a new line must hold for 0.5 s and the shown one for
        /// TH_MIN_S before it changes. The sub line is mood and need.
        void DriveThought()
        {
            Sim life = PickedLife;
            float now = Time.unscaledTime;
            // With nobody picked or the map shown, the line state is cleared; because _thLife
            // becomes null, the next picked life starts fresh.
            if (life == null || _map)
            {
                _thFor = -1;
                _thLife = null;
                _thShown = _thCand = null;
                return;
            }
            // A new picked life resets the candidate, the shown line and the sub line, and
            // restarts the alternation clock at now.
            if (_thLife != life)
            {
                _thLife = life;
                _thFor = Picked;
                _thShown = _thCand = null;
                _thSub = null;
                _thNeedRef = _thMoodRef = null;
                _thPhase0 = now;
            }
            string selfText = life.Alive ? _thSelf.Text(life, _nameFn) : null;
            // Elapsed time divided by TH_ALT_S counts periods, and odd periods show the self-text.
            // The first period after a pick is even, so the moment's line comes first; with no
            // self-text, for a dead life or when Text returns null, the moment's line is used
            // throughout.
            bool showSelf = selfText != null && ((int)((now - _thPhase0) / TH_ALT_S) & 1) == 1;
            string line = showSelf ? selfText : ThoughtWords.Line(life);
            // The first line after a reset is shown at once, without the hold rules.
            if (_thShown == null)
            {
                _thShown = _thCand = line;
                _thShownSelf = _thCandSelf = showSelf;
                _thShownT = _thCandT = now;
                ThoughtShownLog();
            }
            else
            {
                // Any change in the wanted text restarts the candidate's 0.5 s hold, so text that
                // changes faster than that never reaches the screen.
                if (!string.Equals(line, _thCand, StringComparison.Ordinal))
                {
                    _thCand = line;
                    _thCandSelf = showSelf;
                    _thCandT = now;
                }
                // Example: a line is swapped in at 10.0 s and a new candidate appears at 10.2 s.
                // It is swapped in no earlier than 10.7 s and no earlier than 10.0 s plus
                // TH_MIN_S, whichever comes later.
                if (!string.Equals(_thCand, _thShown, StringComparison.Ordinal) &&
                    now - _thCandT >= 0.5f && now - _thShownT >= TH_MIN_S)
                {
                    _thShown = _thCand;
                    _thShownSelf = _thCandSelf;
                    _thShownT = now;
                    ThoughtShownLog();
                }
            }
            string need = ThoughtWords.Need(life);
            string mood = ThoughtWords.Mood(life);
            // ReferenceEquals compares string objects, not contents: the sub line is rebuilt only
            // when Need or Mood returns a different object, and an equal but newly built string
            // also triggers a rebuild.
            if (_thSub == null || !ReferenceEquals(need, _thNeedRef) || !ReferenceEquals(mood, _thMoodRef))
            {
                _thNeedRef = need;
                _thMoodRef = mood;
                _thSub = mood + "  -  " + need;
            }
        }

        /// <summary>
        /// Draws the shown line as a box above the picked resident's label point in the 3-D view.
        /// Nothing is drawn when the card is off, no line is shown, nothing is selected or the view
        /// gives no label point.
        /// </summary>
        void DrawThoughtCard(Rect r)
        {
            if (!_thOn || _thShown == null || _sel < 0 || _v3 == null) return;
            Vector2 vp = default;
            if (!_v3.LabelVp(_sel, out vp)) return;
            EnsureThoughtStyles();
            bool self = _thShownSelf;
            // Self-text cards carry no sub line; the mood and need line appears only under the
            // moment's line.
            string sub = self ? null : _thSub;
            float maxW = Mathf.Min(400f, r.width * FX_GAP_S);
            // Sizes are measured only when the text object, the sub string or the width limit
            // changes; DrawThoughtKey clears _thMeasText to force a new measurement.
            if (!ReferenceEquals(_thMeasText, _thShown) || !ReferenceEquals(_thMeasSub, sub) || _thMeasMaxW != maxW)
            {
                _thMeasText = _thShown;
                _thMeasSub = sub;
                _thMeasMaxW = maxW;
                _thGc.text = _thShown;
                // Width is the natural text width plus 3, capped at maxW less the 20 px padding.
                // Height is the wrapped height at that width, plus 20 padding, 16 for a sub line
                // and 4 spare. Example: maxW 400 and a natural width of 500 give textW 380 and
                // _thW 400.
                float textW = Mathf.Min(maxW - 20f, _thSt.CalcSize(_thGc).x + 3f);
                _thW = textW + 20f;
                _thH = _thSt.CalcHeight(_thGc, textW) + 20f + (sub != null ? 16f : 0f) + 4f;
            }
            // fade rises from 0 to 1 over 0.25 s after the shown line last changed, and every
            // colour below scales its alpha by it.
            float fade = Mathf.Clamp01((Time.unscaledTime - _thShownT) / 0.25f);
            // vp is taken as a 0..1 fraction of the rect; the anchor sits 30 px above the label
            // point.
            float ax = r.x + vp.x * r.width;
            float ay = r.y + vp.y * r.height - 30f;
            // The box is centred on the anchor and kept 4 px inside both sides; the Max keeps the
            // clamp range valid when the box is wider than the rect. The box top never rises above
            // 40 px below the rect's top.
            var box = new Rect(Mathf.Clamp(ax - _thW / 2f, r.x + 4f, Mathf.Max(r.x + 4f, r.xMax - _thW - 4f)),
                               Mathf.Max(r.y + 40f, ay - _thH), _thW, _thH);
            Color hue = self ? LabStyle.Gold : LabStyle.Teal;
            Bx(box, new Color(0.03f, 0.08f, 0.15f, 0.88f * fade));
            Frame1(box, new Color(hue.r, hue.g, hue.b, 0.7f * fade));
            // The pointer dots under the box are drawn only when a dot texture exists and the
            // anchor lies horizontally inside the rect.
            if (_dot != null && ax > r.x && ax < r.xMax)
            {
                // GUI.color is saved and restored so the dot tint does not leak into later GUI
                // calls.
                Color was = GUI.color;
                GUI.color = new Color(0.03f, 0.08f, 0.15f, 0.9f * fade);
                GUI.DrawTexture(new Rect(ax - 3f, box.yMax + 2f, 7f, 7f), _dot);
                GUI.DrawTexture(new Rect(ax - 7f, box.yMax + MD_PROGRESS_S, 4f, 4f), _dot);
                GUI.color = was;
            }
            _thTagSt.normal.textColor = new Color(hue.r, hue.g, hue.b, fade);
            GUI.Label(new Rect(box.x + 8f, box.y + 3f, box.width - 12f, 14f), self ? "SELF" : "NOW", _thTagSt);
            _thSt.normal.textColor = new Color(LabStyle.Ink.r, LabStyle.Ink.g, LabStyle.Ink.b, fade);
            GUI.Label(new Rect(box.x + MD_PROGRESS_S, box.y + 17f, box.width - 20f, box.height - 18f - (sub != null ? 16f : 0f)), _thShown, _thSt);
            if (sub != null)
            {
                _thSubSt.normal.textColor = new Color(LabStyle.Dim.r, LabStyle.Dim.g, LabStyle.Dim.b, fade);
                GUI.Label(new Rect(box.x + MD_PROGRESS_S, box.yMax - 18f, box.width - 16f, 16f), sub, _thSubSt);
            }
        }

        /// <summary>
        /// Places the toggle in the rect's top-right corner. The button and hover state are handled
        /// on every GUI event, but the backing texture is painted only during Repaint.
        /// </summary>
        void DrawThoughtKey(Rect r)
        {
            EnsureThoughtStyles();
            var key = new Rect(r.xMax - 96f, r.y + 8f, 86f, 24f);
            // Hover is read from the current event's mouse position, so it updates on every GUI
            // event.
            _thHover = key.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                Color was = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, FX_GAP_S);
                GUI.DrawTexture(new Rect(key.x - 3f, key.y - 3f, key.width + 6f, key.height + 6f), LabStyle.TexDeep);
                GUI.color = was;
            }
            if (GUI.Button(key, ThoughtKeyC, _thOn ? LabStyle.BtnOn : LabStyle.Btn))
            {
                _thOn = !_thOn;
                // Clearing the measurement cache makes DrawThoughtCard size the card again the
                // next time it draws.
                _thMeasText = null;
            }
        }


        // ---- THE MIND ------------------------------------------------------------------------

        void RefreshMind()
        {
            // The mind cache is rebuilt only while the MIND tab is open; other tabs leave the
            // cached values as they are.
            if (_con != ConTab.Mind) return;
            BuildMind(PickedLife);
        }

        /// <summary>
        /// Counts are zeroed first, so a build that stops early leaves every list empty. _mdOk
        /// stays false and _mdNote holds the reason when there is no life, it is not a MIND life or
        /// its report is not valid yet.
        /// </summary>
        void BuildMind(Sim sim)
        {
            _mdOk = false;
            _mdKnowN = 0;
            _mdMemN = 0;
            _mdOthN = 0;
            _mdTraceN = 0;
            if (sim == null)
            {
                _mdNote = "pick a buddy on the map or in the list";
                return;
            }
            if (!MindSelf.Is(sim))
            {
                _mdNote = "THE MIND: " + NameOf(sim.GenomeSeed) + " is not a MIND life (" + KindTag(sim) +
                          " genome) -- a self (self-concept, self-model, memories) is a mind-genome feature";
                return;
            }
            SelfReport rep = Reports.SelfReportOf(sim);
            if (!rep.Valid)
            {
                _mdNote = "THE MIND: no self yet -- it forms from the first biotick of this life";
                return;
            }
            _mdOk = true;
            _mdGood = SelfWords.GoodAt(rep);
            _mdLoves = SelfWords.Loves(rep, _nameFn);
            _mdBelongs = SelfWords.Belongs(rep);
            _mdAfraid = SelfWords.Afraid(rep);
            // _mdHas flags the four self parts in the order good-at, loves, belongs, afraid;
            // MdPart uses each flag for its bar colour and text ink.
            _mdHas[0] = rep.GoodAtAct >= 0;
            _mdHas[1] = rep.LovesSeed != null;
            _mdHas[2] = rep.BelongsLandmark >= 0 || rep.BelongsHome;
            _mdHas[3] = rep.AfraidKind >= 0;
            // The trace is clamped to 0..64 bars. _mdTraceMax starts at 0.01, so an all-zero trace
            // never divides by zero when DrawMind scales the bars.
            _mdTraceN = Mathf.Clamp(rep.TraceN, 0, 64);
            _mdTraceMax = 0.01f;
            for (int i = 0; i < _mdTraceN; i++)
            {
                _mdTrace[i] = rep.Trace[i];
                if (rep.Trace[i] > _mdTraceMax) _mdTraceMax = rep.Trace[i];
            }
            _mdSurNow = "now " + rep.SurpriseTotal.ToString("0.00", IC);
            _mdSurParts = "energy " + rep.SurpriseEnergy.ToString("0.00", IC) +
                          "   water " + rep.SurpriseWater.ToString("0.00", IC) +
                          "   pain + sickness " + rep.SurprisePain.ToString("0.00", IC);
            // With no bars yet, the scale note changes wording but still quotes the bioticks per
            // bar.
            _mdSurScale = _mdTraceN > 0
                ? "one bar = " + rep.TraceEvery.ToString(IC) + " bioticks; " + _mdTraceN.ToString(IC) + " bars so far"
                : "the trace starts after " + rep.TraceEvery.ToString(IC) + " bioticks";
            _mdSurLine = _mdSurParts + "   (" + _mdSurScale + ")";
            // Counts are capped at the cache array lengths, so extra knowledge lines or memories
            // in the report are dropped.
            _mdKnowN = Mathf.Min(rep.KnowN, _mdKnow.Length);
            for (int i = 0; i < _mdKnowN; i++) _mdKnow[i] = SelfWords.Know(rep, i);
            _mdMemN = Mathf.Min(rep.TopN, _mdMem.Length);
            // A null top memory becomes an empty string, so the remaining memories keep their
            // positions.
            for (int i = 0; i < _mdMemN; i++)
                _mdMem[i] = rep.Top[i] != null ? SelfWords.Memory(rep.Top[i], sim.Clocks.Bio, _nameFn) : "";
            _mdBook = "autobiography: " + rep.AutobioCount.ToString(IC) + " kept (of " + 256 + "), " +
                      rep.Consolidated.ToString(IC) + " consolidated in sleep, " +
                      rep.Forgotten.ToString(IC) + " forgotten; " + rep.ShortCount.ToString(IC) + " fresh";
            // Without play state or a friends list the others list stays empty, while the self
            // parts above are already filled.
            List<Friend> friends = sim.Play != null ? sim.Play.Friends : null;
            if (friends == null) return;
            // the strongest bonds, strongest first, each friend once
            for (int k = 0; k < _mdOth.Length; k++)
            {
                // A selection sort: each pass takes the highest bond not already chosen, checked
                // against _mdOthIx[0..k-1]. Only bonds above 0 qualify, ties keep the earlier
                // friend, and the loop ends once no candidate is left. Example: bonds 0.2, 0.9,
                // 0.5 list friends 1, 2, 0.
                int bestIx = -1;
                double bestBond = 0;
                for (int f = 0; f < friends.Count; f++)
                {
                    bool taken = false;
                    for (int p = 0; p < k; p++)
                    {
                        if (_mdOthIx[p] == f) { taken = true; break; }
                    }
                    if (!taken && friends[f].Bond > bestBond)
                    {
                        bestBond = friends[f].Bond;
                        bestIx = f;
                    }
                }
                if (bestIx < 0) break;
                _mdOthIx[k] = bestIx;
                Friend fr = friends[bestIx];
                // A negative Kin means the friend stores none; kinship is then computed from the
                // vale, or taken as 0 when there is no vale.
                double kin = fr.Kin >= 0f ? fr.Kin : _v != null ? Link.Kinship(_v, sim.GenomeSeed, fr.Seed) : 0d;
                _mdOth[k] = SelfWords.Other(fr, kin, _nameFn);
                _mdOthN = k + 1;
            }
        }

        /// <summary>
        /// Lays out the cached mind in one scroll view, or shows only the note while the cache is
        /// not valid.
        /// </summary>
        void DrawMind(Rect r)
        {
            EnsureConStyles();
            EnsureThoughtStyles();
            if (!_mdOk)
            {
                GUI.Label(new Rect(r.x, r.y + 4f, r.width, 90f), _mdNote, LabStyle.Help);
                return;
            }
            float w = r.width - 18f;
            // Content height is estimated up front from fixed section heights plus one row per
            // item, each list counting at least one row for its empty-state line. It must track
            // the y steps below, or the scroll range cuts off content or leaves blank space.
            float h = 292f + Mathf.Max(1, _mdKnowN) * 20f + MD_PROGRESS_S + 24f +
                      Mathf.Max(1, _mdMemN) * 36f + 20f + MD_PROGRESS_S + 24f +
                      Mathf.Max(1, _mdOthN) * 20f + 8f;
            _conScroll = GUI.BeginScrollView(r, _conScroll, new Rect(0f, 0f, w, h));
            float y = 0f;
            MdHead(ref y, w, "THE SELF  -  what it has made of its own life");
            MdPart(ref y, w, MD_GOOD, _mdHas[0], _mdGood);
            MdPart(ref y, w, MD_LOVE, _mdHas[1], _mdLoves);
            MdPart(ref y, w, MD_BELONG, _mdHas[2], _mdBelongs);
            MdPart(ref y, w, MD_FEAR, _mdHas[3], _mdAfraid);
            y += MD_PROGRESS_S;

            MdHead(ref y, w, "HOW WELL IT PREDICTS ITS OWN BODY");
            _lineR.normal.textColor = LabStyle.Gold;
            // The current total sits on the header row that MdHead just advanced past, in the 90
            // px that MdHead leaves free at the right.
            GUI.Label(new Rect(0f, y - 22f, w, 18f), _mdSurNow, _lineR);
            var chart = new Rect(0f, y, w, 52f);
            Bx(chart, BAR_BG);
            // Bars are drawn only on Repaint. Each is scaled against the largest trace value, so
            // the tallest is 48 px and none is under 1 px. Example: 20 bars with w 300 give
            // min(14, 296/20 = 14.8) = 14 px each; the newest bar is gold.
            if (Event.current.type == EventType.Repaint && _mdTraceN > 0)
            {
                float bw = Mathf.Min(14f, (w - 4f) / Mathf.Max(1, _mdTraceN));
                for (int i = 0; i < _mdTraceN; i++)
                {
                    float bh = Mathf.Max(1f, 48f * Mathf.Clamp01(_mdTrace[i] / _mdTraceMax));
                    Bx(new Rect(2f + i * bw, chart.yMax - 2f - bh, Mathf.Max(1f, bw - 1f), bh),
                       i == _mdTraceN - 1 ? LabStyle.Gold : LabStyle.Mix(LabStyle.Teal, LabStyle.Deep, 0.25f));
                }
            }
            y += 54f;
            _tiny.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(0f, y, w, 16f), _mdSurLine, _tiny);
            y += 16f;
            _wrapCon.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(0f, y, w, 32f),
                "how well it predicts its own body: lower = it knows itself; a sudden rise = something is wrong with its body", _wrapCon);
            y += 42f;

            MdHead(ref y, w, "WHAT IT KNOWS OF ITS ACTS  -  learned by doing");
            if (_mdKnowN == 0)
            {
                _line.normal.textColor = LabStyle.Dim2;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), MD_KNOW_NONE, _line);
                y += 20f;
            }
            for (int i = 0; i < _mdKnowN; i++)
            {
                _line.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _mdKnow[i], _line);
                y += 20f;
            }
            y += MD_PROGRESS_S;

            MdHead(ref y, w, "ITS STRONGEST MEMORIES");
            if (_mdMemN == 0)
            {
                _line.normal.textColor = LabStyle.Dim2;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), "none yet (memories are kept in sleep)", _line);
                // The empty-state line advances 36 px, the same as one memory row, matching the
                // height estimate.
                y += 36f;
            }
            for (int i = 0; i < _mdMemN; i++)
            {
                Bx(new Rect(0f, y + 3f, 3f, 28f), LabStyle.Mix(LabStyle.Teal, LabStyle.Deep, 0.35f));
                _wrapCon.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(8f, y, w - 8f, 34f), _mdMem[i], _wrapCon);
                y += 36f;
            }
            _tiny.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(0f, y, w, 16f), _mdBook, _tiny);
            y += 30f;

            MdHead(ref y, w, "THE OTHERS IT KNOWS  -  its strongest bonds");
            if (_mdOthN == 0)
            {
                _line.normal.textColor = LabStyle.Dim2;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), "no one yet", _line);
                y += 20f;
            }
            for (int i = 0; i < _mdOthN; i++)
            {
                _line.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _mdOth[i], _line);
                y += 20f;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Writes a section title that stops 90 px short of the right edge, advances y by 22 and
        /// draws a rule just under the title.
        /// </summary>
        void MdHead(ref float y, float w, string text)
        {
            _line.normal.textColor = LabStyle.Teal;
            GUI.Label(new Rect(0f, y, w - 90f, 18f), text, _line);
            y += 22f;
            Bx(new Rect(0f, y - 3f, w, 1f), LabStyle.Line);
        }

        /// <summary>
        /// With the part present, the 3 px bar takes the part's colour and the text is ink; without
        /// it, the bar takes the line colour and the text is dim.
        /// </summary>
        void MdPart(ref float y, float w, Color hue, bool has, string text)
        {
            Bx(new Rect(0f, y + 3f, 3f, 16f), has ? hue : LabStyle.Line);
            _line.normal.textColor = has ? LabStyle.Ink : LabStyle.Dim2;
            GUI.Label(new Rect(8f, y, w - 8f, 20f), text, _line);
            y += 22f;
        }

        /// <summary>The living MIND resident with the fullest self: most self parts, then
        /// the longest autobiography. -1 if there is none.</summary>
        int MdFullest(out int parts)
        {
            int best = -1;
            long bestScore = -1;
            // parts stays 0 when no resident qualifies.
            parts = 0;
            for (int i = 0; i < _v.Residents.Count; i++)
            {
                Sim r = _v.Residents[i];
                if (r == null || !r.Alive || !MindSelf.Is(r)) continue;
                SelfReport rep = Reports.SelfReportOf(r);
                if (!rep.Valid) continue;
                int n = SelfCardText.Parts(rep);
                // Each part is worth 1,000,000, so the autobiography count only decides between
                // equal part counts while it stays below that. Example: 3 parts and 40 entries
                // score 3,000,040 and beat 2 parts and 900 entries.
                long score = n * 1_000_000L + rep.AutobioCount;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                    parts = n;
                }
            }
            return best;
        }

        /// THE MIND DEMO (MindDemoArg): runs at MAX until a buddy holds a full enough self
        /// (or the tick / real-time caps are reached), then picks it, drops to 10x, opens
        /// the MIND tab with the thought card on, and logs a status line every 5 s.
        void DriveMindDemo(float dt)
        {
            // _mdState runs 0 waiting, 1 fast run, 2 showing, 3 stopped; once it is 3, every frame
            // returns here.
            if (!MindDemoArg || _mdState == 3 || _v == null) return;
            float now = Time.unscaledTime;
            if (_mdState == 0)
            {
                // Unlike the germ demo, this wait counts every frame, whether or not the 3-D view
                // is built.
                _mdWait += dt;
                if (_mdWait < 1.5f) return;
                int minds = 0;
                for (int i = 0; i < _v.Residents.Count; i++)
                    if (_v.Residents[i] != null && _v.Residents[i].Alive && MindSelf.Is(_v.Residents[i])) minds++;
                if (minds == 0)
                {
                    if (_mdWait > 12f)
                    {
                        _mdState = 3;
                        Debug.Log("[EVO-MIND] demo: no living MIND buddy in this vale -- the demo stops");
                    }
                    return;
                }
                // One living MIND life is enough to start the fast run; the run clock and the
                // first progress time start here.
                _mdState = 1;
                _mdRunT0 = now;
                _mdNextProg = now + MD_PROGRESS_S;
                _speedIx = 4; // MAX
                _map = false;
                Debug.Log("[EVO-MIND] demo +0.0 s: mind vale of " + _v.Residents.Count + " (" + minds +
                          " living MIND lives, tick " + _v.Tick.ToString(IC) + "); speed MAX until tick " + MD_FAST_TICKS +
                          " and a buddy holds all four self parts (three after tick " + MD_FAST_SOFT +
                          ", whatever it has at tick " + MD_FAST_CAP + " or " + MD_REAL_CAP_S.ToString("0", IC) +
                          " s); then 10x, the MIND tab, the thought card");
                return;
            }
            if (_mdState == 1)
            {
                // Speed is set back to MAX on every frame of the fast run, overriding any change
                // made meanwhile.
                _speedIx = 4;
                // MdFullest takes a self report for every living MIND resident on each frame of
                // this state.
                int best = MdFullest(out int parts);
                long tick = _v.Tick;
                float runT = now - _mdRunT0;
                if (now >= _mdNextProg)
                {
                    _mdNextProg = now + MD_PROGRESS_S;
                    int alive = 0;
                    foreach (Sim r in _v.Residents) if (r != null && r.Alive) alive++;
                    Debug.Log("[EVO-MIND] demo +" + runT.ToString("0.0", IC) + " s: running MAX  tick " + tick.ToString(IC) +
                              "  " + alive + " alive  fullest self " + parts + " of 4 parts" +
                              (best >= 0 ? " (" + LabText.Ascii(NameOf(_v.Residents[best].GenomeSeed)) + ")" : "") +
                              "  " + _rateShown.ToString("0", IC) + " ticks/s");
                }
                // A valid best resident is needed, plus any one of: the fast tick count with four
                // parts, MD_FAST_SOFT with three, the tick cap, or the real-time cap. With best at
                // -1, none of the caps ends the run.
                bool ready = best >= 0 &&
                             ((tick >= MD_FAST_TICKS && parts >= 4) || (tick >= MD_FAST_SOFT && parts >= 3) ||
                              tick >= MD_FAST_CAP || runT > MD_REAL_CAP_S);
                if (!ready) return;
                _mdState = 2;
                _mdT0 = now;
                _mdNextLog = 0f;
                _speedIx = 2; // 10x
                _thOn = true;
                _sel = best;
                _con = ConTab.Mind;
                _conScroll = Vector2.zero;
                // Clearing _thLife makes DriveThought treat the pick as new and reset its lines.
                _thLife = null;
                Refresh();
                if (_v3 != null && _v3.Built)
                {
                    _v3.SetSelected(-1, false);
                    _v3.SetSelected(_sel, true);
                    _v3.ZoomTo(11f, 1.1f);
                }
                Debug.Log("[EVO-MIND] demo +" + runT.ToString("0.0", IC) + " s: tick " + tick.ToString(IC) + " reached; picked " +
                          LabText.Ascii(NameOf(_v.Residents[best].GenomeSeed)) + " (the fullest self: " + parts +
                          " of 4 parts); speed 10x; the MIND tab opens, the thought card stays on it; a status line every 5 s");
                return;
            }
            float t = now - _mdT0;
            Sim life = PickedLife;
            // If the shown life is gone, the current fullest self replaces it; with none left, the
            // frame returns and the search repeats on later frames.
            if (life == null || !life.Alive)
            {
                int next = MdFullest(out int nextParts);
                if (next >= 0)
                {
                    _sel = next;
                    _thLife = null;
                    Refresh();
                    if (_v3 != null && _v3.Built)
                    {
                        _v3.SetSelected(-1, false);
                        _v3.SetSelected(_sel, true);
                    }
                    Debug.Log("[EVO-MIND] demo +" + t.ToString("0.0", IC) + " s: the picked buddy ended; showing " +
                              LabText.Ascii(NameOf(_v.Residents[next].GenomeSeed)) + " (" + nextParts + " of 4 parts)");
                }
                return;
            }
            // The MIND tab, the thought card and the 3-D view are set again each frame, so changes
            // made by hand do not last while the demo runs.
            _con = ConTab.Mind;
            _thOn = true;
            _map = false;
            // _mdNextLog was set to 0, so the first status line comes on the first showing frame
            // and then every 5 s.
            if (t < _mdNextLog) return;
            _mdNextLog = t + 5f;
            // If the cache is still not valid, for example because no tab rebuild has filled it,
            // it is built here before MdLog writes the line.
            if (_mdState == 2 && !_mdOk) BuildMind(life);
            MdLog(life, t);
        }
    }
}
