/*
 * Turns the engine's per-resident play counters into visible and audible reactions, and also
 * drives a tap-to-name tag for world objects, the stored look and frame-rate preferences, and
 * immersive mode. PlayWatch runs once per frame. It compares each watched resident's PlayState
 * counters with snapshot arrays indexed by roster position, reacts once per change, then stores
 * the new value. After the scan, ResolveAsks settles asks that are still pending. For the object
 * tag, PickSelect fills the tag's text, PickTick keeps it alive or clears it, and PickTag draws it
 * during the GUI repaint pass. ImmersiveTick fades the chrome alpha that ImmTop uses to draw its
 * strip.
 */
using System;
using Buddies.Body;
using Buddies.Body.Kit;
using Buddies.Cards;
using Buddies.Cards.Life;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using UnityEngine.InputSystem;
using Words = Buddies.UI.Words;

namespace Buddies.Habitat {
public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows {

    bool TwoTap => UiLayout.KB(UiSchema.ValeHandTwoTap) && !_devHand && !_devB8 && !_devGuide;

    // ============================ Plays, told ==================================
    // The engine decides everything about two residents meeting; this only
    // watches the counters it writes (PlayState) and shows what just happened,
    // so an ask is never silent and an answer is never unexplained.
    void PlayWatch(float dt) {
        if (_run == null || _cam == null) { return; }
        // PlaySpeed is set through the type, so every view shares the same speed value from the
        // run.
        ResidentView.PlaySpeed = (float)_run.Speed;
        SpeciesTick(dt);
        float now = Time.unscaledTime;
        // Residents beyond the length of the snapshot arrays are not watched.
        int n = Math.Min(_views.Count, _pAsk.Length);
        IValeMoves moves = ValeMoves.Impl;
        BoutView bout = default;
        for (int i = 0; i < n; i++) {
            ResidentView v = _views[i]; Sim s = v.R.Sim; PlayState ps = s.Play;
            if (ps == null || !s.Alive) { continue; }
            // If a held resident is in the middle of a move animation, all move playback stops.
            if (moves != null && !_movesOff && v.Held && moves.Busy(v)) { MovesStopAll(); }
            // A negative AskRound means no ask has been made yet. Comparing with the snapshot cues
            // each new ask only once. Kind 0 cues a pounce, kind 1 a side ask, and any other kind
            // a toy ask.
            if (ps.AskRound >= 0L && ps.AskRound != _pAsk[i]) {
                _pAsk[i] = ps.AskRound;
                int to = RosterOf(ps.AskTo);
                v.Cue(ps.AskKind == 0 ? ValeCue.AskPounce : ps.AskKind == 1 ? ValeCue.AskSide : ValeCue.AskToy);
                // A pending ask is recorded only when the asked resident is someone else, is awake
                // and is not in a bout. Otherwise ResolveAsks never shows a "no" for that ask.
                if (to >= 0 && to != i && Awake(_views[to]) && !_views[to].InBout) {
                    _views[to].GlanceAt(v.Head, 1.3f); _views[to].Cue(ValeCue.Asked);
                    _pendTo[i] = to; _pendRound[i] = ps.AskRound; _pendT[i] = now;
                }
            }
            // A change in either BoutRound or ShowRound starts a show. The snapshot is stored
            // before StartShow runs, so a show that StartShow declines (off screen, held) is not
            // tried again.
            if (Reports.BoutOf(s, out bout) && bout.ShowMine && bout.ShowRound >= 0L
                && (bout.BoutRound != _pShowBout[i] || bout.ShowRound != _pShowRound[i])) {
                _pShowBout[i] = bout.BoutRound; _pShowRound[i] = bout.ShowRound;
                StartShow(i, v, bout);
            }
            // Any change in Talks triggers OnTalk, a decrease included. WordsLearned reacts only
            // to increases, but the snapshot also follows decreases, so the next rise is measured
            // from the lower value.
            if (ps.Talks != _pTalks[i]) { _pTalks[i] = ps.Talks; OnTalk(i, v, s, now); }
            if (ps.WordsLearned != _pWordsL[i]) {
                if (ps.WordsLearned > _pWordsL[i]) { OnWordLearned(i, v, s, now); }
                _pWordsL[i] = ps.WordsLearned;
            }
            if (ps.Seen != _pSeen[i]) {
                // The Discoveries snapshot is refreshed only when Seen changes. "fresh" therefore
                // means discoveries rose since the last change to Seen.
                bool fresh = ps.Discoveries > _pDisc[i];
                if (ps.Seen > _pSeen[i]) { OnMoveSeen(i, v, s, ps, fresh, now); }
                _pSeen[i] = ps.Seen; _pDisc[i] = ps.Discoveries;
            }
            // When the 64 bit is set in the expression's LastFired mask, OnMeet looks for a nearby
            // friend.
            if ((v.Expr.LastFired & 64) != 0) { OnMeet(i, v, s, now); }
        }
        // This runs after the full scan, so a bout that started this frame can clear a pending ask
        // before a "no" is shown.
        ResolveAsks(n, now);
    }

    // An ask that the asked one never took up gets a visible "no" once a round has passed.
    void ResolveAsks(int n, float now) {
        long round = _run.Vale.Round;
        BoutView bout = default;
        for (int i = 0; i < n; i++) {
            int to = _pendTo[i];
            if (to < 0) { continue; }
            // The checks run in order. A vanished target or more than 3 s passed drops the ask
            // silently. The asker now being in a bout with the target also drops it silently.
            // Otherwise a "no" appears once the round has advanced. Example: an ask at round 10,
            // t=5.0. At t=5.4 in round 11 it waits for 0.6 s. At t=5.6 it shows AnswerNo. If the
            // round is still 10 at t=8.1, the ask is dropped without a cue.
            if (to >= _views.Count || now - _pendT[i] > 3f) { _pendTo[i] = -1; }
            else if (Reports.BoutOf(_views[i].R.Sim, out bout) && bout.Partner == to) { _pendTo[i] = -1; }
            else if (round >= _pendRound[i] + 1L && now - _pendT[i] >= 0.6f) {
                _pendTo[i] = -1;
                if (Awake(_views[to]) && !_views[to].InBout) { _views[to].Cue(ValeCue.AnswerNo); }
            }
        }
    }

    void StartShow(int i, ResidentView v, BoutView bout) {
        // The partner must be a valid roster index other than the resident itself.
        if (bout.Partner < 0 || bout.Partner >= _views.Count || bout.Partner == i) { return; }
        ResidentView other = _views[bout.Partner];
        IValeMoves moves = ValeMoves.Impl;
        if (moves == null || _movesOff || v.Held || other.Held) { return; }
        // At least one of the two must be within the padded viewport.
        if (!OnScreen(v) && !OnScreen(other)) { return; }
        int detail = DetailFor(i, bout.Partner);
        bool played;
        // An exception from Play is handed to MovesFailed and the show is abandoned.
        try { played = moves.Play(v, other, bout.ShowSlot, bout.React, detail); }
        catch (Exception e) { MovesFailed("Play", e); return; }
        if (!played) { return; }
        v.ShowMovesRound = bout.ShowRound; other.ShowMovesRound = bout.ShowRound;
        // A full-detail show reserves full detail for this pair until the show's length plus 0.6 s
        // has passed. The length is the SHOW_ROUNDS entry for the slot (clamped to 0..4) divided
        // by 12. For example, an entry of 24 gives 2 + 0.6 = 2.6 s. The pair is stored low index
        // first, so the order of the two does not matter.
        if (detail == 2) {
            _fullUntil = Time.unscaledTime + World2DPlay.SHOW_ROUNDS[Mathf.Clamp(bout.ShowSlot, 0, 4)] / 12f + 0.6f;
            _fullA = Math.Min(i, bout.Partner); _fullB = Math.Max(i, bout.Partner);
        }
    }

    // 0 = fast sim, 1 = light, 2 = the one full show the camera is near.
    int DetailFor(int a, int b) {
        // Above 1.5× speed, every show uses the fast level. A pair that is not the nearest pair
        // gets light detail. So does any pair other than the reserved one while the reservation is
        // running. The reserved pair itself gets full detail again.
        if (_run.Speed > 1.5) { return 0; }
        int lo = Math.Min(a, b), hi = Math.Max(a, b);
        if (!IsNearPair(lo, hi)) { return 1; }
        if (Time.unscaledTime < _fullUntil && (lo != _fullA || hi != _fullB)) { return 1; }
        return 2;
    }

    bool IsNearPair(int lo, int hi) {
        // A selected resident in a bout decides the near pair outright. A selected resident
        // outside a bout falls through to the distance search.
        if (_sel >= 0 && _sel < _views.Count && _views[_sel].InBout) {
            int partner = _views[_sel].Bout.Partner;
            return Math.Min(_sel, partner) == lo && Math.Max(_sel, partner) == hi;
        }
        float best = float.MaxValue; int bestLo = -1, bestHi = -1;
        for (int f = 0; f < _views.Count; f++) {
            ResidentView v = _views[f];
            if (!v.InBout) { continue; }
            int h = v.Bout.Partner;
            // Each bout is counted once, from its lower index. For residents 2 and 5, f=2 is used
            // and f=5 is skipped. On a tie, the first pair found wins.
            if (h <= f || h >= _views.Count) { continue; }
            // The midpoint is flattened to the camera target's height, so only horizontal distance
            // counts.
            Vector3 mid = (v.Pos + _views[h].Pos) * 0.5f; mid.y = _tgt.y;
            float d = (mid - _tgt).sqrMagnitude;
            if (d < best) { best = d; bestLo = f; bestHi = h; }
        }
        return bestLo == lo && bestHi == hi;
    }

    bool OnScreen(ResidentView v) {
        Vector3 vp = _cam.WorldToViewportPoint(v.Head);
        // z > 0 keeps points behind the camera out. The 0.15 margin counts heads just off the
        // edges as on screen.
        return vp.z > 0f && vp.x > -0.15f && vp.x < 1.15f && vp.y > -0.15f && vp.y < 1.15f;
    }

    static bool Awake(ResidentView v) => v != null && v.R.Sim.Alive && !Reports.IsAsleep(v.R.Sim) && !v.Held;

    int RosterOf(string seed) {
        if (seed == null) { return -1; }
        // Returns the first roster match, or -1 for a null seed or no match.
        for (int i = 0; i < _views.Count; i++) { if (_views[i].R.Sim.GenomeSeed == seed) { return i; } }
        return -1;
    }

    void OnTalk(int i, ResidentView v, Sim s, float now) {
        // Nothing happens without a talk report that has a non-empty word.
        if (!Reports.TalkOf(s, out long round, out int to, out string word) || string.IsNullOrEmpty(word)) { return; }
        ResidentView other = to >= 0 && to < _views.Count && to != i ? _views[to] : null;
        // The mutual glance happens even when the bubble is suppressed below.
        if (other != null && Awake(other)) { other.GlanceAt(v.Head, GLANCE_S); v.GlanceAt(other.Head, 1.2f); }
        // && binds tighter than ||, so either the speaker or a listener must be Loud. Each speaker
        // also gets at most one bubble every 6 s.
        if (!(Loud(i) || other != null && Loud(to)) || now - _talkBubT[i] < 6f) { return; }
        _talkBubT[i] = now;
        BubbleTo(v, "~ " + word + " ~", BubbleWord, other);
        if (v.Voice != null && TalkVoiceOk(i, v, now)) { v.Voice.Say(word); }
    }

    // A free voice slot, the speaker on screen and drawn big enough to be worth hearing.
    bool TalkVoiceOk(int i, ResidentView v, float now) {
        // Each speaker has its own 6 s voice cooldown, separate from the bubble cooldown.
        if (now - _talkVoiceT[i] < 6f) { return false; }
        int slot = -1;
        for (int k = 0; k < _talkVoiceEnd.Length; k++) { if (_talkVoiceEnd[k] <= now) { slot = k; break; } }
        if (slot < 0) { return false; }
        Vector3 head = _cam.WorldToViewportPoint(v.Head);
        // Unlike OnScreen, the head must lie strictly inside the viewport, with no margin.
        if (head.z <= 0f || head.x < 0f || head.x > 1f || head.y < 0f || head.y > 1f) { return false; }
        Vector3 foot = _cam.WorldToViewportPoint(v.Head - Vector3.up * 1.872f);
        // The on-screen height comes from the head and a point 1.872 below it. Example: head.y
        // 0.60 and foot.y 0.45 on a 1080 px screen give 0.15 × 1080 / 0.78 ≈ 208 px.
        float px = Mathf.Abs(head.y - foot.y) * Screen.height / 0.78f;
        VoiceTune tune = VoiceBus.Tune;
        float minPx = tune != null ? tune.F(VoiceSchema.PC_LOD_PX) : 40f;
        if (px < minPx) { return false; }
        // A voice slot is claimed, and the cooldown started, only when every check passes.
        _talkVoiceEnd[slot] = now + TALK_VOICE_S;
        _talkVoiceT[i] = now;
        return true;
    }

    void OnWordLearned(int i, ResidentView v, Sim s, float now) {
        v.Cue(ValeCue.WordLearned);
        long round = _run.Vale.Round;
        for (int b = 0; b < _views.Count; b++) {
            // The learner glances at the first other resident whose last talk was aimed at it
            // within the last 16 rounds.
            if (b != i && Reports.TalkOf(_views[b].R.Sim, out long said, out int to, out string word) && to == i && round - said <= 16L) {
                v.GlanceAt(_views[b].Head, GLANCE_S); break;
            }
        }
        // The glyph and the selected-resident feedback appear only for Loud residents. The cue
        // above always plays.
        if (Loud(i)) {
            v.GlyphTex = PlayGlyphs.Word(); v.GlyphBad = false; v.GlyphT0 = now;
            if (i == _sel) { ValeFeel.Lesson(); }
        }
    }

    void OnMoveSeen(int i, ResidentView v, Sim s, PlayState ps, bool fresh, float now) {
        MoveSource src = null;
        // The most recently used move source wins. Because the comparison is strict, a tie keeps
        // the earlier entry.
        for (int g = 0; g < ps.Moves.Count; g++) { if (src == null || ps.Moves[g].Last > src.Last) { src = ps.Moves[g]; } }
        if (src == null) { return; }
        int b = RosterOf(src.Seed);
        ResidentView teacher = b >= 0 && b != i ? _views[b] : null;
        // The glance also happens for repeat sightings, just for a shorter time.
        if (teacher != null && Awake(v)) { v.GlanceAt(teacher.Head, fresh ? 1.5f : 0.9f); }
        if (!fresh || teacher == null) { return; }
        v.Cue(ValeCue.LessonGood);
        int slot = -1;
        // The teacher's current show slot is preferred. Otherwise the highest set bit from 4 down
        // to 0 in Slots is used, so Slots = 0b00101 gives slot 2.
        if (teacher.InBout && teacher.Bout.ShowMine && teacher.Bout.ShowSlot >= 0) { slot = teacher.Bout.ShowSlot; }
        if (slot < 0) { for (int h = 4; h >= 0; h--) { if ((src.Slots & (1 << h)) != 0) { slot = h; break; } } }
        if (slot < 0) { return; }
        // A teacher with no War gives no move. The line then reads "a move" and the element glyph
        // gets a null element.
        Move mv = teacher.War != null ? teacher.War.Moves.Get(PlaySlot.NAMES[slot]) : null;
        string el = mv != null ? mv.Element : null;
        if (Loud(i)) {
            v.GlyphTex = PlayGlyphs.Element(el, CardFacts.ElementColor(el)); v.GlyphBad = false; v.GlyphT0 = now;
            if (i == _sel) { ValeFeel.Lesson(); }
        }
        // The lesson line is set whether or not the resident is Loud.
        v.LessonLine = "saw " + teacher.R.Shown + " use " + (mv != null ? mv.Name.ToLowerInvariant() : "a move")
            + (string.IsNullOrEmpty(el) ? "" : " (" + el.ToLowerInvariant() + ")");
        v.LessonT0 = now;
    }

    void OnMeet(int i, ResidentView v, Sim s, float now) {
        // Only another resident within 7 units on the ground counts (squared distance under 49).
        // The closest one is chosen.
        int near = -1; float best = 49f;
        for (int d = 0; d < _views.Count; d++) {
            if (d == i) { continue; }
            Vector3 off = _views[d].Pos - v.Pos; off.y = 0f;
            float sq = off.sqrMagnitude;
            if (sq < best) { best = sq; near = d; }
        }
        if (near < 0 || !World2DKin.IsFriend(s, _views[near].R.Sim.GenomeSeed)) { return; }
        // Each unordered pair gets one cooldown cell. With 8 snapshot slots, residents 3 and 5 map
        // to 3 × 8 + 5 = 29. Cells beyond _sparkT are skipped.
        int pair = Math.Min(i, near) * _pAsk.Length + Math.Max(i, near);
        if (pair >= _sparkT.Length || now - _sparkT[pair] < SPARK_GAP) { return; }
        _sparkT[pair] = now;
        PlaySpark(v, _views[near]);
        v.Cue(ValeCue.FriendMeet);
    }

    void PlaySpark(ResidentView a, ResidentView b) {
        if (_fx == null) { return; }
        // Sparkles and a heart rise above the midpoint between the two heads.
        Vector3 mid = (a.Head + b.Head) * 0.5f;
        _fx.Sparkles(mid + Vector3.up * 0.2f, TouchFx.GOLD, 6, 1.4f);
        _fx.Hearts(mid + Vector3.up * 0.5f, 1);
    }

    // ============================ Pick label ===================================
    // Tap an object to show its name, a line about it and how to move it. The tag
    // goes after a few seconds or as soon as anything else takes the focus.
    void PickSelect(int idx) {
        ValeShared vs = _run.Vale; WorldObject o = idx >= 0 && idx < vs.Objects.Count ? vs.Objects[idx] : null;
        if (o == null || !o.Present) { return; }
        // Picking an object drops the resident selection and camera follow.
        _sel = -1; _follow = false;
        // The text is rebuilt only when the index, object id or run changes. Tapping the same
        // object again only refreshes the timer.
        if (_pkIdx != idx || _pkId != o.Id || _pkRun != _run) {
            int k = o.Kind;
            bool mk = k == 17 || k == 18 || k == 19;
            bool wild = vs.Wilds != null && Wilds.IsWild(vs, idx), rare = wild && Wilds.IsRare(vs, o.Id);
            // Kinds 17–19 never get the "wild" prefix, but can still be called "rare".
            _pkName = Txt.Say((rare ? "rare " : wild && !mk ? "wild " : "") + WildsText.FindName(k));
            _pkInfo = Txt.Say(k >= 0 && k < PICK_INFO.Length ? PICK_INFO[k] : "a small thing");
            // Setting _pkW to -1 makes PickTag measure the width again.
            _pkHint = Txt.Say("hold to move"); _pkIdx = idx; _pkId = o.Id; _pkRun = _run; _pkW = -1f;
            // A zero position is treated as unknown, so the last known spot is kept.
            Vector3 w = _objects.WorldOf(idx); if (w != Vector3.zero) { _pkAt = w; }
            ValeFeel.Chip();
        }
        _pkT = Time.unscaledTime;
    }

    void PickClear() {
        if (_pkRing) { _pkRing = false; if (_fx != null) { _fx.SelectRing(null, Vector4.one, 1f, 1f); } }
        _pkIdx = -1; _pkId = 0; _pkRun = null;
    }

    void PickTick(float dt) {
        if (_pkIdx < 0) { return; }
        ValeShared vs = _run != null ? _run.Vale : null;
        WorldObject o = vs != null && _pkIdx < vs.Objects.Count ? vs.Objects[_pkIdx] : null;
        // The tag clears if the run changed, or if the object is gone, carried or replaced. It
        // also clears if a resident is selected, something is held, or 6 s have passed since the
        // last tap.
        if (_run != _pkRun || o == null || !o.Present || o.Carried || o.Id != _pkId || _sel >= 0 || _heldIdx >= 0
            || vs.Held == _pkIdx || Time.unscaledTime - _pkT > 6f) { PickClear(); return; }
        // While any gesture other than G.None is active, the 6 s timer keeps restarting.
        if (_g != G.None) { _pkT = Time.unscaledTime; }
        Vector3 w = _objects.WorldOf(_pkIdx); if (w != Vector3.zero) { _pkAt = w; }
        if (_fx != null && UiLayout.KB(UiSchema.ValeRing)) {
            // The ring sits on the terrain height, which is sampled at x and the negated z.
            _fx.SelectRing(new Vector3(_pkAt.x, (float)_terrain.Y(_pkAt.x, -_pkAt.z), _pkAt.z), TouchFx.TEAL, 0.8f, 1f);
            _pkRing = true;
        } else if (_pkRing) { _pkRing = false; if (_fx != null) { _fx.SelectRing(null, Vector4.one, 1f, 1f); } }
    }

    void PickTag(Rect free) {
        // The tag draws only in the repaint pass. It is hidden while placing, during a tour, or
        // when a sheet is open in classic layout.
        if (_pkIdx < 0 || _pkName == null || _cam == null || Event.current.type != EventType.Repaint
            || Placing || _tour >= 0 || (Classic && AnySheet)) { return; }
        Vector3 sp = WorldToScreen(_pkAt + Vector3.up * 0.45f);
        if (sp.z <= 0f) { return; }
        // GUI y runs downward, so the screen y is flipped. The anchor must fall inside the free
        // rect.
        float s = UIKit.Scale; float sx = sp.x, sy = Screen.height - sp.y;
        if (sx < free.xMin || sx > free.xMax || sy < free.yMin || sy > free.yMax) { return; }
        Palette p = ArchiveTheme.P;
        GUIStyle head = UIKit.Colored(UIKit.Body, p.Teal), kind = UIKit.Colored(UIKit.Small, p.Ink), hint = UIKit.Colored(UIKit.Small, p.Dim);
        head.fontStyle = FontStyle.Bold; head.alignment = TextAnchor.MiddleCenter; kind.alignment = TextAnchor.MiddleCenter; hint.alignment = TextAnchor.MiddleCenter;
        float hh = UIKit.LineH(head), kh = UIKit.LineH(kind);
        // The widest of the three lines is cached until the screen width changes.
        if (_pkW < 0f || _pkSw != Screen.width) {
            _pkSw = Screen.width;
            _pkW = Mathf.Max(UIKit.WidthRaw(_pkName, head), Mathf.Max(UIKit.WidthRaw(_pkInfo, kind), UIKit.WidthRaw(_pkHint, hint)));
        }
        float w = Mathf.Min(free.width - 8f * s, _pkW + 26f * s), h = hh + kh * 2f + GUIDE_ORBIT_MIN * s;
        Rect at = new Rect(sx - w / 2f, sy - UiLayout.K(UiSchema.ValeHandPillLift) * s - h, w, h);
        // The Max keeps the clamp range from inverting when the tag is wider than the free area.
        at.x = Mathf.Clamp(at.x, free.xMin, Mathf.Max(free.xMin, free.xMax - at.width));
        at.y = Mathf.Clamp(at.y, free.yMin, Mathf.Max(free.yMin, free.yMax - at.height));
        at = UiLayout.Place(UiSchema.ValePickTag, at, UiAnchor.Bottom);
        UIKit.DrawPanel(at, A(p.Deep, 0.86f), A(p.Teal, 0.6f), UiSchema.ValePickTag, LIFT_IN);
        float tx = at.x + 6f * s, tw = at.width - 12f * s, ty = at.y + 4f * s;
        UIKit.FitRaw(new Rect(tx, ty, tw, hh), _pkName, head);
        UIKit.FitRaw(new Rect(tx, ty + hh, tw, kh), _pkInfo, kind);
        UIKit.FitRaw(new Rect(tx, ty + hh + kh, tw, kh), _pkHint, hint);
    }

    #region Settings preference bridge
    /// <summary>
    /// A failed preference read returns the default, and a failed write is ignored.
    /// </summary>
    static string PS(string k, string d) { try { return PlayerPrefs.GetString(k, d); } catch { return d; } }
    static void PSet(string k, string v) { try { PlayerPrefs.SetString(k, v); PlayerPrefs.Save(); } catch { } }
    /// <summary>
    /// "classic" selects the parity look, and any other value the detailed look. Glass "off" zeroes
    /// facet and sheen.
    /// </summary>
    static ValeFx LookFx() { ValeFx l = PS("vale_look", "detail") == "classic" ? ValeFx.Parity() : ValeFx.Detail();
        if (PS("vale_glass", "on") == "off") { l.facet = 0f; l.sheen = 0f; } return l; }
    static string TierPref() => PS("vale_tier", "auto");
    /// <summary>
    /// Only "120" gives 120; any other stored value gives 60.
    /// </summary>
    static int FpsPref() => PS("vale_fps", "60") == "120" ? 120 : 60;
    bool BubblesQuiet { get => PS("vale_bubbles", "all") == "quiet"; }
    /// <summary>
    /// V-sync is turned off so that Unity honours targetFrameRate.
    /// </summary>
    void ApplyFrameRate() { Application.targetFrameRate = FpsPref(); QualitySettings.vSyncCount = 0; }
    /// <summary>
    /// The deed is saved before Close so the same deed can be reopened. An open failure goes to
    /// Fail.
    /// </summary>
    void RebuildLook(string why) { string d = _deed; Close(why); try { Open(d); } catch (Exception e) { Fail("THE VALE FAILED TO OPEN", e); } }
    #endregion

    #region Immersive play mode
    void TouchWake() => _lastTouch = Time.unscaledTime;
    void ImmersiveTick(float dt) {
        bool land = Screen.width > Screen.height;
        // A change in orientation resets the opt-out. Turning to landscape enters immersive mode
        // when the rotate preference is on. Turning back leaves it only if rotation was what
        // entered it.
        if (land != _wasLand) { _wasLand = land; _immOptOut = false;
            if (land && PS("vale_imm_rotate", "on") == "on" && !_imm) { _imm = true; _immViaRotate = true; TouchWake(); }
            else if (!land && _immViaRotate) { _imm = false; _immViaRotate = false; } }
        bool open = _sheet != Sheet.None || _dispOpen || _con != Con.None || _moreOpen;
        // The chrome fades only in immersive mode, with no sheet, display, con or more panel open,
        // after IMM_IDLE seconds without a touch. A full fade takes 0.45 s.
        bool idle = _imm && !open && Time.unscaledTime - _lastTouch > IMM_IDLE;
        _chromeA = Mathf.MoveTowards(_chromeA, idle ? 0f : 1f, dt / 0.45f);   // fades in/out
    }
    void SetImmersive(bool on) { _imm = on; TouchWake();
        if (!on && Screen.width > Screen.height) { _immOptOut = true; }      // asked to stand down while rotated
        // A manual choice clears the rotation flag, so rotating back will not undo it. The choice
        // is stored and persists.
        _immViaRotate = false; PSet("vale_immersive", on ? "on" : "off"); ValeFeel.Speed(on); }
    /// The slim top strip in immersive mode: subject stage + life %, mood, settings gear, the way back.
    Rect ImmTop(float x, float w, float top) {
        Palette p = ArchiveTheme.P; float s = UIKit.Scale; Color c0 = GUI.color;
        // Every element of the strip is tinted by the chrome alpha. The previous GUI colour is
        // restored before returning.
        GUI.color = new Color(1f, 1f, 1f, _chromeA);
        float h = 34f * s;                                               // a proper tap target, not a sliver
        Rect box = new Rect(x, top, w, h);
        // Below 0.05 alpha nothing is drawn, but the strip's rect is still returned.
        if (_chromeA > 0.05f) {
            Sim sub = (_sel >= 0 && _sel < _run.Residents.Count) ? _run.Residents[_sel].Sim : null;
            // The life percentage is Bio over Lifespan, with Lifespan at least 1 and the result
            // capped at 100. Bio 30 with Lifespan 120 gives 25%. With no subject, the deed name is
            // shown instead.
            string name = sub != null ? Words.Stage(ThoughtWords.Stage(sub)) + THOUGHT_SELF_SEP + (Mathf.Min(100, Mathf.RoundToInt(100f * sub.Clocks.Bio / Mathf.Max(1, sub.Lifespan)))).ToString() + "%" : ValeDeeds.Name(_deed).ToUpperInvariant();
            Rect nm = new Rect(x, top, Mathf.Min(190f * s, w * 0.45f), h);
            UIKit.DrawPanel(nm, A(p.Surface, 0.72f), p.Border, CF_RAD_MAX);
            Ui(nm);
            GUIStyle st = UIKit.Colored(UIKit.Small, p.Ink); st.alignment = TextAnchor.MiddleCenter;
            FitLine(new Rect(nm.x + 8f * s, nm.y, nm.width - 16f * s, nm.height), name, st);
            if (sub != null) {
                string mood = ThoughtWords.Mood(sub);
                Rect ms = new Rect(nm.xMax + 6f * s, top, 96f * s, h);
                UIKit.DrawPanel(ms, A(p.Surface, 0.72f), MoodColor(mood), CF_RAD_MAX);
                Ui(ms);
                GUIStyle m2 = UIKit.Colored(UIKit.Small, MoodColor(mood)); m2.alignment = TextAnchor.MiddleCenter;
                FitLine(new Rect(ms.x + 8f * s, ms.y, ms.width - 16f * s, ms.height), mood.ToUpperInvariant(), m2);
            }
            Rect exit = new Rect(x + w - h, top, h, h);
            Rect gear = new Rect(exit.x - h - 6f * s, top, h, h);
            UIKit.DrawPanel(gear, A(p.Surface, 0.72f), p.Border, CF_RAD_MAX);
            Ui(gear);
            Buddies.UI.Guide.Target("vale.gear", gear);
            UIKit.DrawPanel(exit, A(p.Surface, 0.72f), p.Border, CF_RAD_MAX);
            Ui(exit);
            // The gear toggles the settings sheet and counts as a touch. The exit button leaves
            // immersive mode.
            if (UIKit.Button(gear, "", GUIStyle.none)) { _sheet = _sheet == Sheet.Settings ? Sheet.None : Sheet.Settings; ValeFeel.Sheet(); TouchWake(); }
            GUI.DrawTexture(new Rect(gear.x + 8f * s, gear.y + 8f * s, gear.width - 16f * s, gear.height - 16f * s), UIKit.Icon("gear"));
            if (UIKit.Button(exit, "", GUIStyle.none)) { SetImmersive(false); }
            GUIStyle x2 = UIKit.Colored(UIKit.H2, p.Ink); x2.alignment = TextAnchor.MiddleCenter; UIKit.Label(exit, "X", x2);
        }
        GUI.color = c0; return box;
    }
    #endregion
}

}
