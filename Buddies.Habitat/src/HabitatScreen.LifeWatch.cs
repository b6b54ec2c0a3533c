using System;
using Buddies.Cards;
using Buddies.Cards.Life;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Net;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Habitat
{
    /// The rooted habitat: a sunlit 3-D world with small residents living in it; the live residents are
    /// ValeRunner's residents.
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        void GuideBuddyBox()
        {
            if (_cam == null || _views.Count == 0) return;
            // A negative followed index falls back to the first view. An index past the end means
            // nothing is boxed.
            int i = FollowedIndex; if (i < 0) i = 0;
            if (i >= _views.Count) return;
            var v = _views[i];
            // the WHOLE figure — feet, head and crown — and the hand-sized button the board points at
            var feet = WorldToScreen(v.Pos);
            var head = WorldToScreen(v.Pos + Vector3.up * 2.4f);
            var mid  = WorldToScreen(v.Pos + Vector3.up * 1.08f);
            var edge = WorldToScreen(v.Pos + Vector3.up * 1.08f + _cam.transform.right * 1.008f);
            // Bail when any of the sampled points is behind the camera (z <= 0), since their
            // screen coordinates would be mirrored.
            if (feet.z <= 0f || head.z <= 0f || mid.z <= 0f) return;
            float s = UIKit.Scale;
            // Half-width is never below the grab size, even when the resident is far away and its
            // projected width shrinks.
            float half = Mathf.Max(CON_GRAB * s, Mathf.Abs(edge.x - mid.x));
            // Screen-space y grows upward while GUI rects grow downward, so both are flipped
            // against Screen.height, and min/max keep top above bottom at any camera tilt.
            float top = Screen.height - Mathf.Max(feet.y, head.y);
            float bot = Screen.height - Mathf.Min(feet.y, head.y);
            float h = Mathf.Max(44f * s, bot - top);
            Guide.TargetScreen("vale.buddy", new Rect(mid.x - half, (top + bot) * 0.5f - h * 0.5f, half * 2f, h));
        }
        void GuideZoomed(float rad0)
        {
            if (_zoomBase < 0f) _zoomBase = rad0;
            // Percent change of the zoom radius from the gesture's baseline. A base of 10 and a
            // radius of 11.5 give 15, which passes the 8 floor. Max() keeps a zero base from
            // dividing by zero.
            float pct = Mathf.Abs(_rad / Mathf.Max(0.001f, _zoomBase) - 1f) * 100f;
            if (pct < 8f || Time.unscaledTime - _zoomMarkT < 0.4f) return;
            // The baseline moves to the current radius after each mark, so one long pinch reports
            // in steps of at least 8% and no faster than every 0.4 s.
            _zoomMarkT = Time.unscaledTime; _zoomBase = _rad;
            Guide.Mark("vale.zoom", null, Mathf.RoundToInt(pct));
        }
        void GuideGestureEnd()
        {
            if (_g == G.Drag)
            {
                // Total orbit is the length of the combined theta/phi sweep. 30° on one axis and
                // 40° on the other give 50°.
                float deg = Mathf.Sqrt(_orbTh * _orbTh + _orbPh * _orbPh) * Mathf.Rad2Deg;
                if (deg >= GUIDE_ORBIT_MIN) Guide.Mark("vale.orbit", null, Mathf.RoundToInt(deg));
            }
            // Orbit angles and the zoom baseline reset at every gesture end, whether or not a mark
            // fired, so the next gesture starts measuring from zero.
            _orbTh = 0f; _orbPh = 0f; _zoomBase = -1f;
        }
        void GuidePetAnswer(bool ok, bool hold)
        {
            int a = ok ? 1 : 2;
            // A held answer marks only when it differs from the last held one (1 ok, 2 no), so
            // holding on the pet does not repeat the same mark every frame.
            if (hold) { if (a == _petAnswer) return; _petAnswer = a; }
            Guide.Mark(ok ? "vale.pet.ok" : "vale.pet.no", null, 0);
        }
        void GuideMilestones(int i, Sim s, int from, int to)
        {
            for (int k = from; k < to; k++)
            {
                var le = s.LifeLog[k];
                if (le != null && le.Kind == "milestone" && !string.IsNullOrEmpty(le.Note))
                    Guide.Mark("vale.milestone", Buddies.UI.Words.Shown(le.Note), i);
            }
        }
        /// True when the guide is waiting on a "vale.key." target.
        bool GuideWantsCare()
        {
            string want = Guide.WantedId;
            return want != null && want.StartsWith("vale.key.", StringComparison.Ordinal);
        }
        /// The "let go" promise: nothing keeps being HELD by this hand after the screen sleeps — the
        /// carried resident sets down where it stood, a picked-up glyph drops, therapy and gifting are
        /// abandoned.
        void LetGoNow()
        {
            MovesStopAll();
            if (_run == null) return;
            FlushFeats();
            if (_carry != null)
            {
                var v = _carry; _carry = null;
                v.EndHeld(v.LandingPoint);
            }
            if (_g == G.Pet && _gRes >= 0 && _gRes < _views.Count) _views[_gRes].Expr.Release(0.8);
            if (_g == G.CarryRes || _g == G.CarryObj || _g == G.Pet) _g = G.None;
            _run.Flush();    // place the carried resident's true spot before it is let go — no snap back
            // Flush must run before SetDownAllNow so the carried resident's true spot is placed
            // first; set down earlier, it would snap back to a stale position.
            int set = _run.SetDownAllNow(); bool hand = _run.DropNow();
            if (set > 0 | hand) Debug.Log("[VALE] the hand let go: " + set + " resident(s) set down" + (hand ? ", the held thing dropped" : ""));
            if (_heldIdx >= 0 || _giftPending) CancelHeld();
            _plIdx = -1; _plArm = -1; _plLast = -1; _plCarry = false; _tkIdx = -1;
        }
        // ------- life channels → whispers / journal / aloud (presentation edge, after the steps) -------
        void PrimeWatch()
        {
            for (int i = 0; i < _views.Count && i < _lastSpoke.Length; i++) PrimeSlot(i, _views[i].R.Sim);
            // Slots past the live views are cleared so a later resident in that slot fails the
            // ReferenceEquals check and is primed.
            for (int i = _views.Count; i < _watchOf.Length; i++) _watchOf[i] = null;
        }
        /// Baseline a watched slot against the sim it now holds (a fresh start, or its life handed over).
        void PrimeSlot(int i, Sim s)
        {
            _watchOf[i] = s;
            PlayPrime(i, s);
            _lastSpoke[i] = s.Spoke;
            _sayWord[i] = null; _sayT[i] = -999f; _meetT[i] = -999f;
            _lastLog[i] = s.LifeLog != null ? s.LifeLog.Count : 0;
            var so = s.Soc;
            _lastLessons[i] = so != null ? so.Lessons : 0;
            // Baselines the buddy-taught count the same way WatchLives computes it (total minus
            // curator), so only rises after priming become feats.
            _lastBuddyL[i] = so != null ? so.Lessons - so.FromCurator : 0;
            _lastGentle[i] = so != null ? so.GentleCarries : 0;
            // Each primed resident's seed is queued once for the residentsEver feat. NoteResident
            // ignores empty and already-known seeds.
            if (i < _views.Count) NoteResident(_views[i].R.Seed);
        }
        static string ReactName(int f)
        {
            string[] n = { "pain", "startle", "greet", "mark", "home", "play", "meet", "heard", "learn" };
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < n.Length; i++) if ((f & (1 << i)) != 0)
            { if (sb.Length > 0) sb.Append('+'); sb.Append(n[i]); }
            return sb.ToString();
        }
        /// Only the followed resident talks while bubbles are quiet (the rest fire silently).
        bool Loud(int i) { return i == _sel || !BubblesQuiet; }
        /// Dedupe a repeated utterance (a pattern word cycling, a name said again) — `isNew` is first-ever.
        bool SayGate(int i, string w, bool isNew)
        {
            // Out-of-range slots and null words are never gated, so they always pass.
            if (i < 0 || i >= _sayWord.Length || w == null) return true;
            float now = Time.unscaledTime;
            // The same word from the same resident within 20 s is held back unless isNew. Another
            // word, or the same one after 20 s, passes and restarts the clock.
            if (!isNew && string.Equals(_sayWord[i], w, StringComparison.Ordinal) && now - _sayT[i] < 20f)
            { _sayHeld++; return false; }
            _sayWord[i] = w; _sayT[i] = now;
            return true;
        }
        bool MeetGate(int i)
        {
            if (i < 0 || i >= _meetT.Length) return true;
            float now = Time.unscaledTime;
            if (now - _meetT[i] < MEET_S) { _meetHeld++; return false; }
            _meetT[i] = now; return true;
        }
        /// Cheap per-frame change scans: speech edges, new log entries, social lesson edges,
        /// and marker-strobe fire edges.
        void WatchLives(float dt)
        {
            // Night is the first quarter of the day clock. A negative clock never counts as night.
            bool night = _todT >= 0 && _todT < 0.25;
            for (int i = 0; i < _views.Count && i < _lastSpoke.Length; i++)
            {
                var v = _views[i]; var s = v.R.Sim;
                // A slot whose sim changed (a fresh start or a life handed over) is rebaselined
                // first, so the new life's old speech, log and lessons are not replayed as new
                // events.
                if (!ReferenceEquals(_watchOf[i], s)) PrimeSlot(i, s); // a new life in this slot
                if (!v.HasKits && _assets != null) v.UseKits(_assets.Kits);
                v.Night = night;
                if (s.Spoke != _lastSpoke[i])
                {
                    if (s.Spoke >= 0)
                    {
                        string w = Doors.WordOfSlot(s, s.Spoke);
                        if (!string.IsNullOrEmpty(w))
                        {
                            // Counted whether or not the resident is loud or the word is gated, so
                            // quiet residents still feed the wordsSpoken feat.
                            _featWords++;                                // a real named thing (not babble) was said — feat wordsSpoken
                            if (Loud(i) && SayGate(i, w, false)) { Bubble(v, "\"" + w + "\"", BubbleWord); if (v.Voice != null) v.Voice.Say(w); }
                        }
                    }
                    _lastSpoke[i] = s.Spoke;
                }
                int lc = s.LifeLog != null ? s.LifeLog.Count : 0;
                // Entries from the last seen count up to the current count are new this frame.
                // With the mark at 3 and a count of 5, entries 3 and 4 are shown, marked and
                // journaled once.
                if (lc > _lastLog[i])
                {
                    if (Loud(i)) for (int k = _lastLog[i]; k < lc; k++)
                    {
                        var le = s.LifeLog[k];
                        if (le != null && le.Kind == "milestone" && !string.IsNullOrEmpty(le.Note)) Bubble(v, Buddies.UI.Words.Shown(le.Note), BubbleGold);
                    }
                    if (Guide.On) GuideMilestones(i, s, _lastLog[i], lc);
                    MomentsFrom(i, s, _lastLog[i], lc);
                    _lastLog[i] = lc;
                }
                else if (lc < _lastLog[i]) _lastLog[i] = lc; // log rolled off — resync
                int fired = v.Expr.LastFired;
                if (fired != 0)
                {
                    bool loud = Loud(i);
                    // landmark struck first: the chime lands before the resident's "found X".
                    if ((fired & 8) != 0 && s.MarkIn >= 0 && s.MarkIn < _markNames.Count)
                    {
                        if (loud) Bubble(v, "found " + _markNames[s.MarkIn].ToLowerInvariant(), BubbleMint);
                        _fx.MarkArrive(s.MarkIn); ValeFeel.Landmark();     // the landmark's chime and feel
                    }
                    if ((fired & 64) != 0 && loud && MeetGate(i)) Bubble(v, "~ hello, friend ~", BubbleMint); // at most once per MEET_S per resident
                    if ((fired & 4) != 0) { if (loud) Bubble(v, "comes to your hand", BubbleCare); }
                    if ((fired & 2) != 0) { if (loud) Bubble(v, "!", BubbleWarn); }
                }
                var so = s.Soc;
                if (so != null)
                {
                    int lessons = so.Lessons, bud = lessons - so.FromCurator, gc = so.GentleCarries;
                    if (lessons > _lastLessons[i]) OnLesson(i, v, s, so);
                    // Only the rise in lessons not from the curator is counted. From 5 total and 2
                    // curator (3) to 7 and 3 (4), the feat gains 1.
                    if (bud > _lastBuddyL[i]) _featLessons += (bud - _lastBuddyL[i]);   // feat lessons (taught by buddies, not the curator)
                    if (gc > _lastGentle[i]) _featGentle += (gc - _lastGentle[i]);   // feat liftedCalm — the gentle carry home
                    _lastLessons[i] = lessons; _lastBuddyL[i] = bud; _lastGentle[i] = gc;
                }
            }
            // The landmark strobe scan runs at most every half second, not every frame.
            _watchT -= dt;
            double px = 0, py = 0;
            if (_watchT <= 0f)
            {
                _watchT = 0.5f;
                // strobe tours: a resident acting under a landmark's pull flashes that landmark.
                foreach (var r in _run.Residents)
                    if (r.Sim.Alive && r.Sim.LastAction == 1)
                        if (World2DStep.MarkPull2D(r.Sim, out px, out py))
                        {
                            var hit = World2DStep.MarkTarget2D(r.Sim);
                            if (hit != null) _fx.MarkTour(hit.Idx, 0.7f);
                        }
            }
            _featT += dt;
            if (_featT >= 4f)
            {
                bool pend = _featLessons > 0 || _featGentle > 0 || _featWords > 0 || _wokeNew.Count > 0;
                // FlushFeats() RESETS its counters BEFORE the save — so a flush the in-flight save's
                // snapshot missed would count a lesson that nothing ever wrote. Hold the pending feats
                // until the worker is free.
                if (pend && !_saveBusy) { _featT = 0f; FlushFeats(); }
            }
            _elderT += dt;
            // Each elder is counted once per seed through _elderKnown, and the check waits while a
            // save is in flight like the feats.
            if (_elderT >= 4f && !_saveBusy) { _elderT = 0f; NoteElders(); } // feat elders: read-only sim check; held while a save is in flight
            PillsTick(dt); // the hand's PLANT / TAKE pills — after every life stepped this frame
            JournalTick(dt); // the keeper's listening post — AFTER PillsStep so a plant this frame never raises the surprise
        }
        /// A teacher finished a lesson: glance at them, a soft cue at the student, a feeling word over the
        /// student ("we talk about"), and — when the lesson felt strongly — a glyph above the student's head
        /// + one feel if they're selected.
        void OnLesson(int i, ResidentView v, Sim s, SocState so)
        {
            if (!s.Alive) return; // out of the story — no glance, no words
            int teacher = so.LastTeacher, kind = so.LastKind;
            // A teacher of -1 is the curator. Other out-of-range or self teachers get no glance.
            bool fromCurator = teacher == -1;
            if (teacher >= 0 && teacher < _views.Count && teacher != i)
                v.GlanceAt(_views[teacher].Head, GLANCE_S);
            else if (fromCurator && _run.Vale.CuratorEv != null)
            {
                var ev = _run.Vale.CuratorEv;
                v.GlanceAt(ResidentView.UnitToUnity(_W, _terrain, ev.X, ev.Y) + Vector3.up * (ev.Kind == 7 ? 2.4f : 0.6f), GLANCE_S);
            }
            v.LessonLine = ThoughtWords.Lesson(teacher >= 0 && teacher < _run.Residents.Count ? _run.Residents[teacher].Shown : null, fromCurator, so.LastAction, kind);
            v.LessonT0 = Time.unscaledTime; // the lesson line's clock
            // At or above GLYPH_MIN strength the cue is good or bad by sign. Below it the student
            // only watched.
            v.Cue(Math.Abs(so.LastVs) >= GLYPH_MIN ? (so.LastVs < 0 ? ValeCue.LessonBad : ValeCue.LessonGood) : ValeCue.LessonWatch);
            if (Math.Abs(so.LastVs) >= GLYPH_MIN && Loud(i))
            {
                var gtex = ValeGlyphs.ForKind(kind, so.LastVs < 0);
                if (gtex != null)
                { v.GlyphTex = gtex; v.GlyphBad = so.LastVs < 0; v.GlyphT0 = Time.unscaledTime;
                  if (i == _sel) ValeFeel.Lesson(); }
            }
        }
        /// Writes the pending feats: the lessons buddies taught (FromCurator==0), the gentle carries,
        /// the words spoken, and each resident ever woken — the last read-once.
        void FlushFeats()
        {
            int les = _featLessons, gc = _featGentle, wd = _featWords;
            // Counters are zeroed before any write is tried, so a throw in the store calls below
            // drops this batch instead of retrying it on the next flush.
            _featLessons = 0; _featGentle = 0; _featWords = 0; _featT = 0f;
            // In showcase mode the counters and the woken list are discarded unwritten.
            if (_showcase) { _wokeNew.Clear(); return; } // the installation stages its own feats
            if (_store == null || les <= 0 && gc <= 0 && wd <= 0 && _wokeNew.Count == 0) return;
            try
            {
                if (les > 0) _store.AddFeat("lessons", les);
                if (gc > 0) _store.AddFeat("liftedCalm", gc);
                if (wd > 0) _store.AddFeat("wordsSpoken", wd);
                int we = 0;
                // Walks backward so RemoveAt(i) never shifts an index still to be visited.
                // AddFeatOnce counts each seed once, so a seed already stored adds nothing to
                // residentsEver.
                for (int i = _wokeNew.Count - 1; i >= 0; i--)
                {
                    if (_store.AddFeatOnce("woke:" + _wokeNew[i], "residentsEver")) we++;
                    _wokeNew.RemoveAt(i);
                }
                Debug.Log("[VALE] feats: lessons +" + les + " liftedCalm +" + gc + " wordsSpoken +" + wd + " residentsEver +" + we);
            }
            catch (Exception ex) { Debug.LogError("[VALE] THE FEATS WERE NOT WRITTEN: " + ex.GetType().Name + ": " + ex.Message); }
        }
        void NoteResident(string seed)
        {
            if (string.IsNullOrEmpty(seed) || !_wokeKnown.Add(seed)) return;
            _wokeNew.Add(seed);
        }
        /// feat elders — read-once per "elder:"+seed: a resident that aged into its last life stage.
        void NoteElders()
        {
            if (_store == null || _showcase) return;                 // a victory lap is not a vale grown
            for (int i = 0; i < _views.Count; i++)
            {
                var r = _views[i].R; var s = r.Sim;
                if (s.Alive && s.LifeStageIdx >= ELDER_STAGE && _elderKnown.Add(r.Seed))
                {
                    try { if (_store.AddFeatOnce("elder:" + r.Seed, "elders")) Debug.Log("[VALE] feat elders: " + r.Name + " reached old age (stage " + Norvanor.LIFE_STAGES[s.LifeStageIdx] + ")"); }
                    catch (Exception ex) { Debug.LogError("[VALE] THE ELDER WAS NOT COUNTED: " + ex.GetType().Name + ": " + ex.Message); }
                }
            }
        }
        /// feat handFed: a fed GIFT (Keep items are the hand's own baggage, not a gift).
        void NoteHandFed(Buddies.Habitat.Live.Provisions.Item it)
        {
            if (it == null || it.Keep || _store == null || _showcase) return;
            try
            {
                int n = _store.AddFeat("handFed", 1);
                Debug.Log("[VALE] feat handFed (" + n + "): " + it.Name);
            }
            catch (Exception ex) { Debug.LogError("[VALE] THE GIFT WAS NOT COUNTED: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// feat valesFounded: every vale the user has ever founded, one feat per deed id, so arriving
        /// counts the deed you stood in AND any the store already lists.
        void NoteFounded(string deed)
        {
            if (_store == null || _showcase) return;
            try
            {
                int n = 0;
                // "preview" deeds never count. The deed being entered is tried first, and the
                // store's listed deeds skip it so it is not tried twice.
                if (deed != "preview" && _store.AddFeatOnce("founded:" + deed, "valesFounded")) n++;
                foreach (string id in _store.FoundedDeedIds())
                    if (id != "preview" && id != deed && _store.AddFeatOnce("founded:" + id, "valesFounded")) n++;
                if (n > 0) Debug.Log("[VALE] feat valesFounded +" + n + " (" + _store.Feat("valesFounded") + " founded)");
            }
            catch (Exception ex) { Debug.LogError("[VALE] THE VALES WERE NOT COUNTED: " + ex.GetType().Name + ": " + ex.Message); }
        }
// ---------------- the hand's PLANT / TAKE pills ----------------
        void PillsTick(float dt)
        {
            PickTick(dt);
            if (_htT > 0f) _htT -= dt;
            if (_pillsFault || _run == null) return;
            // One throw disables the pills for this screen's life and clears their picks, so a
            // repeating fault cannot spam errors each frame.
            try { PillsStep(dt); }
            catch (Exception e) { _pillsFault = true; _plIdx = -1; _plArm = -1; _tkIdx = -1; Debug.LogError("[VALE] the hand's PLANT / TAKE pills stopped: " + e); Banner("THE PLANT / TAKE PILLS STOPPED - " + e.GetType().Name); }
        }
        void PillsStep(float dt)
        {
            var v = _run.Vale;
            // With pills off or no wilds, the pick state clears but _plLast keeps tracking the
            // hold, so turning pills on mid-hold does not read as a pick that just ended.
            if (v.Wilds == null || !UiLayout.KB(UiSchema.ValeHandPills)) { _plIdx = -1; _plArm = -1; _plLast = _heldIdx; _tkIdx = -1; return; }
            int held = _heldIdx;
            _plCarry = false;
            if (held >= 0)
            { // holding a glyph HERE means "plant it HERE" — the other pill list is one tap away and said so.
                _plIdx = -1;
                if (v.Held == held && Wilds.CanPlant(v, held)) { _plArm = held; _plArmId = v.Objects[held].Id; }
                else if (held != _plArm) _plArm = -1; // the rule only ever covers THIS screen's pick
                _plCarry = _plArm == held && _g == G.CarryObj;
            }
            else if (_plLast >= 0)
            { // the pick ENDED this frame:
                int p = _plLast;
                // A pick that ended offers PLANT only if it was armed, or is still the vale's hold
                // and plantable, and its object slot still exists.
                if ((_plArm == p || v.Held == p && Wilds.CanPlant(v, p)) && p < v.Objects.Count && v.Objects[p] != null)
                { _plIdx = p; _plId = _plArm == p ? _plArmId : v.Objects[p].Id; _plUntil = Time.unscaledTime + UiLayout.K(UiSchema.ValeHandPlantS); }
                _plArm = -1; // the rule covers exactly one lift: letting go without a tap retires it
            }
            _plLast = held;
            if (_plIdx >= 0)
            {
                var po = _plIdx < v.Objects.Count ? v.Objects[_plIdx] : null;
                // The PLANT offer expires when the object moved, was carried or locked, was
                // replaced (id changed), stopped being wild, or its time ran out.
                if (po == null || !po.Present || po.Carried || po.Locked || po.Id != _plId || Time.unscaledTime > _plUntil || !Wilds.IsWild(v, _plIdx)) _plIdx = -1;
                else _plAt = ResidentView.UnitToUnity(_W, _terrain, po.X, po.Y);
            }
            _tkScanT -= dt; // scan the offers twice a second:
            if (_tkScanT <= 0f)
            {
                _tkScanT = 0.5f; TakeScan(v);
            }
            else if (_tkIdx >= 0)
            { // between scans, just confirm the pick is still the same offer still standing:
                var to = _tkIdx < v.Objects.Count ? v.Objects[_tkIdx] : null;
                // Between scans the TAKE offer is dropped as soon as its object changes, is held
                // by anyone, or a different resident now offers it.
                if (to == null || !to.Present || to.Carried || to.Id != _tkId || _tkIdx == v.Held || _tkIdx == _heldIdx || Wilds.OfferedBy(v, _tkIdx) != _tkG) _tkIdx = -1;
            }
        }
        /// Which resident, if any, holds an offer of its own right now — the nearest such slot to the
        /// view's target, held slots excluded (one offer per screen).
        void TakeScan(ValeShared v)
        {
            _tkIdx = -1; _tkG = -1;
            float best = float.MaxValue;
            for (int x = 0; x < v.Objects.Count; x++)
            {
                var go = v.Objects[x];
                // Only locked, present, uncarried objects not held by the vale or this hand can be
                // offers. The one nearest the view target wins.
                if (go == null || !go.Present || !go.Locked || go.Carried || x == v.Held || x == _heldIdx) continue;
                int gi = Wilds.OfferedBy(v, x);
                if (gi < 0) continue;
                Vector3 w = ResidentView.UnitToUnity(_W, _terrain, go.X, go.Y);
                float d = (w - _tgt).sqrMagnitude;
                if (d < best) { best = d; _tkIdx = x; _tkId = go.Id; _tkG = gi; _tkAt = w; }
            }
        }
        /// THE pills overlay: STRICTLY filling the Rect handed in.
        void HandPills(Rect free)
        {
            if (_run == null || _cam == null || free.width <= 0 || free.height <= 0) return;
            PickTag(free); // the pick's vocabulary rides the same overlay, the same Rect, the same rules
            if (_htT > 0f && _htText != null) DrawHandToast(free);
            // Pick tags and toasts still draw here, but the pills themselves hide during the
            // guide, placing, tours, open sheets in classic layout, or when disabled.
            if (_pillsFault || Guide.On || Placing || _tour >= 0 || Classic && AnySheet || _run.Vale.Wilds == null || !UiLayout.KB(UiSchema.ValeHandPills)) return;
            // PLANT leads when a glyph is in the hand: the ground is unambiguous and reversible.
            // TAKE follows when a resident holds an offer of its own.
            if (_plCarry && _heldIdx >= 0) HandPill(free, _heldPoint, "PLANT", false);
            else if (_plIdx >= 0 && HandPill(free, _plAt, "PLANT", true)) PlantTap();
            if (_tkIdx >= 0 && HandPill(free, _tkAt, "TAKE", true)) TakeTap();
        }
        /// One pill above a world point; live == false just draws it disabled. True the press frame.
        bool HandPill(Rect free, Vector3 at, string word, bool live)
        {
            Vector3 s = WorldToScreen(at + Vector3.up * 0.45f);
            // A point behind the camera draws no pill.
            if (s.z <= 0) return false;
            float sc = UIKit.Scale;
            float x = s.x, y = Screen.height - s.y;
            if (x < free.xMin || x > free.xMax || y < free.yMin || y > free.yMax) return false; // off the frame
            var st = UIKit.BtnPri;
            float h = Mathf.Max(MEET_S * sc, UIKit.LineH(st) + LIFT_IN * sc), w = Mathf.Max(66f * sc, UIKit.Width(word, st) + GLYPH_DP * sc);
            Rect r = new Rect(x - w / 2f, y - UiLayout.K(UiSchema.ValeHandPillLift) * sc - h, w, h);
            // The pill is clamped inside the free rect. The Max keeps the clamp range valid when
            // the pill is wider or taller than the rect.
            r.x = Mathf.Clamp(r.x, free.xMin, Mathf.Max(free.xMin, free.xMax - r.width));
            r.y = Mathf.Clamp(r.y, free.yMin, Mathf.Max(free.yMin, free.yMax - r.height));
            r = UiLayout.Place(UiSchema.ValeHandPill, r, UiAnchor.Bottom);
            // A disabled pill is drawn with GUI.enabled off and then restored, so later controls
            // are unaffected, and it never reports a press.
            if (!live) { bool was = GUI.enabled; GUI.enabled = false; UIKit.FitButton(r, word, st); GUI.enabled = was; return false; }
            Ui(r);
            return UIKit.FitButton(r, word, st);
        }
        void PlantTap()
        {
            // The slot is copied and cleared first, so a second tap before the callback cannot
            // plant again, and the planted slot is the pill's, not the current hold.
            int slot = _plIdx; _plIdx = -1;           // the pill's own slot — never whichever glyph the hand holds NOW
            var run = _run; var v = run.Vale;
            if (slot < 0 || slot >= v.Objects.Count || v.Objects[slot] == null) return;
            int kind = v.Objects[slot].Kind;
            Vector3 at = _plAt;
            ValeFeel.Chip();
            run.Take(slot);                            // settle into the hand's hold; PlantHeld finishes the planting
            run.PlantHeld(slot, ok =>
            {
                if (ok) { _fx.Pulse(at, TouchFx.MINT, 0.3f, 1.8f, 0.8f, 0.6f); _fx.Sparkles(at + Vector3.up * 0.3f, TouchFx.MINT, 10, 1.4f); ValeFeel.SetDown(); HandToast(Txt.Say("planted"), BubbleMint, at); _jDirty = true; SaveFull("planted by hand");
                        Debug.Log("[VALE] the hand planted a wild " + PillKind(kind) + " (object " + slot + "; " + (run.Vale.Wilds != null ? run.Vale.Wilds.HandPlanted : 0) + " planted by hand)"); }
                else
                {
                    // A refused plant puts the held object down only if the hand still holds this
                    // same slot.
                    if (run.Vale.Held == slot) run.DropNow(); // set down gently, nothing lost
                    ValeFeel.Refuse(); HandToast(Txt.Say("it would not take root here"), BubbleWarn, at);
                    Debug.Log("[VALE] the hand's PLANT was refused (object " + slot + ")");
                }
            });
        }
        void TakeTap()
        {
            int slot = _tkIdx, gi = _tkG; _tkIdx = -1;
            // The scan is pushed back a little so the taken object is not offered again while the
            // take settles.
            _tkScanT = 0.6f;                           // ~the tap's dwell before the scan picks up whatever lands next
            var run = _run; var v = run.Vale;
            if (slot < 0 || slot >= v.Objects.Count || v.Objects[slot] == null || gi < 0 || gi >= v.Residents.Count) return;
            var grantor = v.Residents[gi];
            ValeRunner.Resident giver = null;
            // The offering sim is matched to its runner resident by reference. Without a match the
            // take is abandoned.
            for (int k = 0; k < run.Residents.Count; k++) if (ReferenceEquals(run.Residents[k].Sim, grantor)) { giver = run.Residents[k]; break; }
            if (giver == null) return;
            int kind = v.Objects[slot].Kind;
            Vector3 at = _tkAt;
            ValeFeel.Chip();
            run.TakeKeepsake(giver, slot, ok =>
            {
                if (!ok) { ValeFeel.Refuse(); Debug.Log("[VALE] keepsake TAKE refused (object " + slot + ")"); return; }
                int gs = run.IndexOf(giver);            // the giver's view cues a gift
                if (gs >= 0 && gs < _views.Count) { var gv = _views[gs]; gv.Cue(ValeCue.Gift); _fx.Hearts(gv.Head + Vector3.up * 0.5f, 3); }
                _fx.Sparkles(at + Vector3.up * 0.4f, TouchFx.PINK, 14, 1.8f); ValeFeel.Give(); HandToast(Txt.Say("a gift from") + " " + giver.Shown, BubbleCare, at);
                _jDirty = true; SaveFull("keepsake from " + giver.Name);
                Debug.Log("[VALE] keepsake taken: a " + PillKind(kind) + " from " + giver.Name + " (" + (run.Vale.Wilds != null ? run.Vale.Wilds.Keepsakes : 0) + " in this vale)");
            });
        }
        static string PillKind(int kind) { return kind < 0 || kind >= Norvanor.KIND_INFO.Length ? "thing" : Norvanor.KIND_INFO[kind].Name; }
        void HandToast(string text, Color col, Vector3 at)
        {
            // The toast lasts at least half a second, whatever the layout setting says.
            _htText = text; _htCol = col; _htAt = at; _htT = Mathf.Max(0.5f, UiLayout.K(UiSchema.ValeHandToastS)); // the toast's floor — a verb must READ
        }
    }
}
