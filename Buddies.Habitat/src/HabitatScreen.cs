/*
 * Drives part of the habitat screen's immediate-mode GUI: the "while you were away" panel with a
 * seasonal line, the hurt-and-healing part of a resident's sheet with free care buttons, a
 * per-frame pass that shows residents licking or tending wounds, and setting down blueprints for
 * structures. Care and placement requests go to the ValeRunner through Enqueue and PlaceBlueprint,
 * and their callbacks change screen state later. Fields such as _careSaid, _placeKey, _placeBusy
 * and _buildSeen carry that state from frame to frame. BuildTick does nothing until BuildOpen has
 * created the structures view, and BuildClose disposes it. WatchBuilders compares each structure
 * with its last snapshot, so each change raises its feats, banners and cheers once.
 */
using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Cards.Life;
using Buddies.Core;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Habitat
{
  /// <summary>
  /// The Habitat screen: the away summary, body care over a hurt resident,
  /// and setting down blueprints for the residents to build.
  /// </summary>
  public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
  {
    /// <summary>
    /// Nothing is drawn without a run. The season line is drawn first and needs the wilds layout
    /// key and a chrome alpha above 0.02. The away panel is drawn only while _awayLines is set.
    /// </summary>
    private void AwayGui()
    {
      if (_run == null) { return; }
      var pal = ArchiveTheme.P;
      float k = UIKit.Scale;
      if (UiLayout.KB(UiSchema.ValeWilds) && _chromeA > 0.02f)
      {
        // _yearT holds the next refresh time, so SeasonLine is recomputed at most once per second
        // of unscaled time.
        if (Time.unscaledTime >= _yearT)
        {
          _yearT = Time.unscaledTime + 1f;
          _yearLine = WildWebView.SeasonLine(
            _run.Vale, EldestGen());
        }
        string yl = _yearLine ?? "";
        if (yl.Length > 0)
        {
          // Screen.height minus safeArea.yMax is the unsafe band at the top of the screen. GUI y
          // grows downward, so the line sits 58 scaled pixels below that band.
          float bot = Screen.height - Screen.safeArea.yMax;
          float yw = Mathf.Min(Screen.width * 0.6f, 360f * k);
          GUIStyle ts = UIKit.Colored(
            UIKit.Small, A(pal.Dim, 0.9f * _chromeA));
          ts.alignment = TextAnchor.MiddleCenter;
          FitLine(new Rect(
            (Screen.width - yw) * 0.5f,
            bot + 58f * k, yw,
            UIKit.LineH(UIKit.Small)), yl, ts);
        }
      }
      if (_awayLines == null) { return; }
      // Panel width is the screen less a 16k margin each side, capped at 560k. With a screen 1080
      // wide and k = 2 that is min(1016, 1120) = 1016.
      float w = Mathf.Min(Screen.width - 32f * k, 560f * k);
      float pad = 16f * k; float tw = w - 2f * pad;
      GUIStyle head = UIKit.Colored(
        UIKit.H2, pal.Teal);
      GUIStyle body = UIKit.Colored(UIKit.Small, pal.Ink);
      body.wordWrap = true;
      float headH = UIKit.LineH(UIKit.H2);
      float bodyH = 0f;
      // Only the first 12 lines are measured. Each adds its wrapped height plus a 4k gap.
      for (int i = 0; i < _awayLines.Count && i < 12; i++)
        bodyH += WrapH(body, _awayLines[i], tw) + 4f * k;
      // The 96k added to the text height leaves room for the title margin and the OK button. The
      // total is capped at the screen height less 64k.
      float h = Mathf.Min(Screen.height - 64f * k,
        headH + bodyH + 96f * k);
      Rect pr = new Rect((Screen.width - w) * 0.5f,
        (Screen.height - h) * 0.5f, w, h);
      UIKit.DrawPanel(pr, A(pal.Surface, 0.97f), pal.Border,
        12f, 2.5f, 0f, 3f);
      FitLine(new Rect(pr.x + pad, pr.y + 14f * k, tw, headH),
        "WHILE YOU WERE AWAY", head);
      float yy = pr.y + CON_GRAB * k + headH;
      for (int i = 0; i < _awayLines.Count && i < 12; i++)
      {
        float ah = WrapH(body, _awayLines[i], tw);
        // Stops before a line would reach the 56k strip kept for the OK button. When the height
        // was capped, later lines are dropped rather than drawn over the button.
        if (yy + ah > pr.yMax - 56f * k) { break; }
        UIKit.Label(new Rect(pr.x + pad, yy, tw, ah), _awayLines[i],
          body);
        yy += ah + 4f * k;
      }
      // Clearing _awayLines hides the panel from the next frame on, through the null check above.
      if (UIKit.FitButton(
          new Rect(pr.x + pad, pr.yMax - 52f * k, tw, 40f * k), "OK",
          UIKit.Btn)) { _awayLines = null; }
    }
    /// <summary>
    /// Returns without drawing when the sim has no hurt data.
    /// </summary>
    private void SpHurt(Sim sim)
    {
      HurtLife h = Hurt.Of(sim);
      if (h == null) { return; }
      float[] c = sim.Chem;
      // A healing fractured bone is a plainer head than the count of
      // healing wounds.
      bool bone = false; bool open = false; int mend = 0;
      // mend counts only wounds whose stage is below Healing. bone and open are set from those
      // same wounds.
      for (int i = 0; i < h.Wounds.Count; i++)
      {
        Wound w = h.Wounds[i];
        if (w.Stage >= WoundStage.Healing) { continue; }
        mend++;
        if (w.Kind == WoundKind.Fracture) { bone = true; }
        if (w.Stage == WoundStage.Open) { open = true; }
      }
      SpHead("hurt + healing");
      // The headline takes the first case that holds: bleeding above 0.01, then a fracture, then
      // an open wound, then the count, and otherwise "No wounds".
      if (h.Bleeding > 0.01)
      {
        SpHeadline("It is bleeding", Plain.BAD);
      }
      else if (bone)
      {
        SpHeadline("A broken bone is mending", Plain.OKAY);
      }
      else if (open)
      {
        SpHeadline("It has an open wound", Plain.OKAY);
      }
      else if (mend > 0)
      {
        SpHeadline(mend == 1 ? "A wound is healing"
          : mend + " wounds are healing", Plain.OKAY);
      }
      else { SpHeadline("No wounds", Plain.GOOD); }
      // Pain is scaled against 160 and clamped. A pain of 80 gives 0.5, which picks PAIN_WORD[2],
      // and its colour level is 1 - 0.5 = 0.5.
      float hurt = Mathf.Clamp01((float)h.Pain / 160f);
      SpMeter("pain", hurt, PAIN_WORD[
        hurt < 0.04f ? 0 : hurt < 0.30f ? 1
        : hurt < 0.65f ? 2 : 3], Plain.Level(1f - hurt));
      // The chemical value is divided by 200 and clamped. A reading of 150 gives 0.75, which shows
      // as "low".
      float blood = Mathf.Clamp01(c[392] / 200f);
      SpMeter("blood", blood, blood >= 0.85f ? "good"
        : blood >= 0.55f ? "low" : "very low", Plain.Level(blood));
      if (h.LungWater > 1) { SpLine("It breathed in water -- it is coughing it up.", Plain.BAD); }
      if (h.Relief > 30) { SpLine("Something is easing its pain.", Plain.INFO); }
      // The anatomical call-outs: one plain line each.
      _spHurt.Clear();
      // _spHurt is cleared first because it is a reused list that WoundLook.Lines appends to.
      WoundLook.Lines(sim, _spHurt);
      for (int i = 0; i < _spHurt.Count; i++) { SpLine(_spHurt[i], Plain.OKAY); }
      if (h.Mobility < 0.9) { SpLine("It is limping.", Plain.OKAY); }
      SpHead("care -- free");
      NewRow(5);
      // The message set by BodyCareGive stays for six seconds of unscaled time after the button
      // was pressed.
      if (_careSaid != null
          && Time.unscaledTime - _careSaidT < 6f)
      {
        SpLine(_careSaid, BubbleCare);
      }
    }
    /// <summary>
    /// Lays the care buttons out in rows of three and returns the y just below the grid. The row
    /// count is rounded up: 6 tools give (6+2)/3 = 2 rows, and 7 give 3.
    /// </summary>
    private float SpCareTools(float y, float w)
    {
      float k = UIKit.Scale;
      float bh = BtnH(HudTab(false), MEET_S);
      float gx = 4f * k;
      float bw = (w - 2f * gx) / 3f;
      for (int i = 0; i < CARE_TOOL.Length; i++)
      {
        // i % 3 picks the column and i / 3 the row. A press sends the tool's index to the resident
        // in _conR.
        if (UIKit.FitButton(new Rect((i % 3) * (bw + gx),
            y + (i / 3) * (bh + gx), bw, bh), CARE_TOOL[i], HudTab(false)))
        { BodyCareGive(_conR, i); }
      }
      return y + ((CARE_TOOL.Length + 2) / 3) * (bh + gx) + 4f * k;
    }
    /// <summary>
    /// Ignored on a view-only run, with no sim, or for a tool outside 0 to 5. The sim, the run and
    /// the view are taken into locals so the queued work uses the values from the moment of the
    /// press.
    /// </summary>
    private void BodyCareGive(ValeRunner.Resident r, int tool)
    {
      if (_run == null || _run.ViewOnly || r == null
          || r.Sim == null || tool < 0 || tool >= 6)
      { return; }
      Sim s = r.Sim;
      ValeRunner run = _run;
      int ri = run.IndexOf(r);
      // The view is resolved now and is null when the resident has no slot in _views.
      ResidentView rv = ri >= 0 && ri < _views.Count ? _views[ri] : null;
      run.Enqueue(() =>
      {
        // The queue runs later, so the resident may have left the run or died by then.
        if (!run.Residents.Contains(r) || !s.Alive) { return; }
        BodyCare.Operator(s, tool);
        if (rv != null)
        {
          BubbleTo(rv, CARE_TOOL_SAID[tool], BubbleCare);
        }
      });
      // This feedback is set at once, before the queued care runs. SpHurt shows it from _careSaid
      // and _careSaidT.
      _careSaid = CARE_TOOL_SAID[tool];
      _careSaidT = Time.unscaledTime;
      _conTextT = 99f;
      ValeFeel.Chip();
    }
    /// <summary>
    /// Runs each frame, but only in a vivarium vale. The _ca arrays are parallel, indexed by view
    /// slot.
    /// </summary>
    private void BodyHurtPass(float dt)
    {
      ValeShared v = _run.Vale;
      if (v == null || !v.Vivarium) { return; }
      int n = _views.Count;
      if (n > _caK.Length)
      {
        // All six arrays grow together, at least doubling, so one index stays valid in each. With
        // a capacity of 5 and 7 views the new capacity is max(7, 10) = 10.
        int cap = System.Math.Max(n, _caK.Length * 2);
        System.Array.Resize(ref _caK, cap);
        System.Array.Resize(ref _caHold, cap);
        System.Array.Resize(ref _caPart, cap);
        System.Array.Resize(ref _caAct, cap);
        System.Array.Resize(ref _caH, cap);
        System.Array.Resize(ref _caWho, cap);
      }
      for (int i = 0; i < n; i++)
      {
        ResidentView rv = _views[i];
        if (rv == null || rv.R == null || rv.R.Sim == null) { continue; }
        // State belongs to the slot, not the resident. When a slot holds a different view, its
        // hold, glow and partner are reset and the seed hash is recomputed.
        if (_caWho[i] != rv)
        {
          _caWho[i] = rv; _caK[i] = 0f; _caHold[i] = 0f;
          _caPart[i] = -1; _caAct[i] = -1;
          _caH[i] = LifeHash.Of(rv.R.Sim.GenomeSeed);
        }
        Sim s = rv.R.Sim; World wr = s.World; int la = s.LastAction;
        // A resident takes part only while it is alive, in an uncarried world, not held and not
        // asleep.
        bool act = s.Alive && wr != null && !wr.Carried && !rv.Held
                   && !Mind.IsAsleep(s);
        // prev keeps the action from before this frame, so the bubble below fires only when a care
        // action starts or changes.
        int prev = _caAct[i];
        // Action 11 counts as self-care, shown as "licks its wound", only while the resident has
        // an unhealed wound. Action 12 counts as tending, and only when a hurt neighbour is in
        // range. Each refreshes the hold to CARE_HOLD_S. In every other case the hold runs down by
        // dt.
        if (act && la == 11 && Hurting(s))
        {
          _caHold[i] = CARE_HOLD_S; _caAct[i] = la; _caPart[i] = -1;
        }
        else if (act && la == 12)
        {
          int part = HurtNear(i, rv.Pos);
          if (part >= 0)
          { _caHold[i] = CARE_HOLD_S; _caAct[i] = la; _caPart[i] = part; }
          else { _caHold[i] -= dt; }
        }
        else { _caHold[i] -= dt; }
        bool show = _caHold[i] > 0f;
        if (show && prev != _caAct[i] && Loud(i))
        {
          Bubble(rv, _caAct[i] == 11
              ? "licks its wound" : "tends "
              + (_caPart[i] >= 0 && _caPart[i] < n
                ? _views[_caPart[i]].R.Shown : "a friend") + "'s wound",
            BubbleCare);
        }
        // Clearing the action when the hold runs out lets the next care act raise a new bubble.
        if (!show) { _caAct[i] = -1; }
        // Eases the glow toward 1 at rate 4.5 while it shows, and toward 0 at BUB_LIFE otherwise.
        // The factor does not depend on frame rate: with dt 0.1 and rate 4.5 it is 1 - e^-0.45 ≈
        // 0.36, so a glow at 0 rises to about 0.36.
        _caK[i] += ((show ? 1f : 0f) - _caK[i])
          * (1f - Mathf.Exp(-dt * (show ? 4.5f : BUB_LIFE)));
        if (_caK[i] > 0.01f)
        {
          if (_caPart[i] >= 0 && _caPart[i] < n)
          {
            // The partner's hash is multiplied and XORed with this slot's hash, so each pair gets
            // its own value. The hue falls back to 200 when the resident has no traits.
            _life.Tend(i, _caPart[i], _caK[i],
              rv.R.T != null ? rv.R.T.hue : 200f,
              _caH[i] ^ (_caH[_caPart[i]] * 0x9E3779B97F4A7C15uL));
          }
          else { _life.Lick(i, _caK[i], _caH[i]); }
        }
        // A life whose body has ended fades its own glow out over seven
        // seconds.
        float rt;
        // A fade runs only for residents that BodyDied entered in _relT. Its progress goes from 0
        // to 1 over seven seconds, and then the entry is removed so the fade stops.
        if (!s.Alive && _relT.TryGetValue(rv.R, out rt))
        {
          rt += dt; _relT[rv.R] = rt;
          if (rt < 7f)
          {
            _life.Release(i, rt / 7f,
              rv.R.T != null ? rv.R.T.hue : 200f, _caH[i]);
          }
          else { _relT.Remove(rv.R); }
        }
      }
    }
    /// <summary>
    /// True when any wound is still below Healing. False when the sim has no hurt data.
    /// </summary>
    private static bool Hurting(Sim sim)
    {
      HurtLife h = Hurt.Of(sim);
      if (h == null) { return false; }
      for (int i = 0; i < h.Wounds.Count; i++)
        if (h.Wounds[i].Stage < WoundStage.Healing) { return true; }
      return false;
    }
    /// <summary>
    /// Finds the nearest other living, hurting resident within 4.5 units on the ground plane, or
    /// returns -1. It compares squared distances with height ignored, so a neighbour offset (3, 4)
    /// is 25, over the 20.25 limit, and is skipped.
    /// </summary>
    private int HurtNear(int self, Vector3 at)
    {
      int best = -1;
      float bd = 4.5f * 4.5f;
      for (int j = 0; j < _views.Count; j++)
      {
        if (j == self) { continue; }
        ResidentView v = _views[j];
        if (v == null || v.R == null || v.R.Sim == null
            || !v.R.Sim.Alive || !Hurting(v.R.Sim)) { continue; }
        Vector3 d = v.Pos - at; d.y = 0f;
        float m = d.sqrMagnitude;
        if (m < bd) { bd = m; best = j; }
      }
      return best;
    }
    private void BodyDied(ValeRunner.Resident r)
    {
      // The fade timer starts only when the run's Species flag is set.
      if (r != null && _run != null && _run.Species) { _relT[r] = 0f; }
    }
    /// <summary>
    /// Collects the keys of blueprints that are neither Starter nor Commons, in BLUEPRINTS order.
    /// </summary>
    private static string[] MarketKeys()
    {
      List<string> ks = new List<string>();
      foreach (BlueprintSpec bp in World2DBuild.BLUEPRINTS)
      {
        if (!bp.Starter && !bp.Commons) { ks.Add(bp.Key); }
      }
      return ks.ToArray();
    }
    private bool Placing { get { return _placeKey != null; } }
    /// <summary>
    /// Cues each living resident whose seed matches a builder of the structure. The break cues a
    /// resident at most once even if it appears more than once in By.
    /// </summary>
    private void CheerBuilders(Structure st)
    {
      if (st == null || st.By == null) { return; }
      for (int i = 0; i < _views.Count; i++)
      {
        ResidentView v = _views[i];
        if (v.R.Sim == null || !v.R.Sim.Alive) { continue; }
        for (int k = 0; k < st.By.Count; k++)
        {
          if (st.By[k] != null && st.By[k].Seed == v.R.Seed)
          {
            v.Cue(ValeCue.BuildCheer);
            break;
          }
        }
      }
    }
    /// <summary>
    /// Recreates the structures view and clears placement and the site card. It then snapshots
    /// every existing structure into _buildSeen, so WatchBuilders announces only changes made after
    /// opening.
    /// </summary>
    private void BuildOpen()
    {
      if (_structures != null) { _structures.Dispose(); }
      _structures = new StructuresView(_world, _assets.Kits);
      _placeKey = null; _placeHas = false; _placeBusy = false;
      _cardId = -1; _bpSheetWas = Sheet.None;
      _seedNames.Clear(); _buildSeen.Clear();
      List<Structure> sv = _run.Vale.Structures;
      if (sv != null)
      {
        foreach (Structure st in sv)
        {
          if (st == null) { continue; }
          _buildSeen[st.Id] = new BuildSeen
          {
            Pieces = st.Pieces, Stage = st.Stage,
            By = st.By.Count, Together = Together(st)
          };
        }
      }
      RefreshBlueprints();
      if (sv != null)
      {
        foreach (Structure st in sv)
        {
          if (st == null) { continue; }
          Debug.Log("[VALE] structure #" + st.Id + " " + st.Bp + " at "
            + st.X.ToString("0.000") + "," + st.Y.ToString("0.000")
            + " stage " + st.Stage + " pieces " + st.Pieces
            + " builders " + st.By.Count);
        }
      }
    }
    private void BuildClose()
    {
      if (_structures != null)
      {
        _structures.Dispose();
        _structures = null;
      }
      // DevB8Close runs on every close, after the view is disposed and placement is cleared.
      _placeKey = null; _placeHas = false; _cardId = -1;
      DevB8Close();
    }
    /// <summary>
    /// Updates the structures, then draws the placement ghost, which shows only while placing with
    /// a position. The blueprint chips are refreshed on the frame the give sheet opens; _bpSheetWas
    /// holds last frame's sheet to catch that moment. New build progress is checked last.
    /// </summary>
    private void BuildTick(float dt)
    {
      if (_structures == null || _run == null) { return; }
      _structures.Update(dt, _t, _run, _W, _terrain, _stage, _fx);
      _structures.Ghost(Placing && _placeHas ? _placeKey : null,
        _placeX, _placeY, _W, _terrain, _placeOk);
      // The blueprint chips re-read the satchel each time the give
      // sheet opens.
      if (_sheet == Sheet.Give && _bpSheetWas != Sheet.Give)
      { RefreshBlueprints(); }
      _bpSheetWas = _sheet;
      WatchBuilders();
    }
    /// <summary>
    /// Back handling: it leaves placement first, then the site card. It returns false when neither
    /// is open, so the caller can handle the back itself.
    /// </summary>
    private bool CloseBuild()
    {
      if (Placing) { EndPlacing("back"); ValeFeel.Sheet(); return true; }
      if (_cardId >= 0) { _cardId = -1; return true; }
      return false;
    }

    /// <summary>
    /// Each mark becomes a two-element array holding x then y.
    /// </summary>
    private List<double[]> MarkPairs()
    {
      List<double[]> m = new List<double[]>(_marks.Count);
      foreach (WorldMark w in _marks) { m.Add(new[] { w.X, w.Y }); }
      return m;
    }
    /// <summary>
    /// A linear search by id. Returns null without a run or when no structure has that id.
    /// </summary>
    private Structure StructureById(int id)
    {
      List<Structure> sv = _run != null ? _run.Vale.Structures : null;
      if (sv != null)
      {
        for (int i = 0; i < sv.Count; i++)
        {
          if (sv[i] != null && sv[i].Id == id) { return sv[i]; }
        }
      }
      return null;
    }
    /// <summary>
    /// Maps an object index to the Id of the structure that owns it, or -1 when it belongs to none.
    /// </summary>
    private int SiteIdOfObject(int idx)
    {
      ValeShared v = _run.Vale;
      int j = World2DBuild.StructureOfSite(v, idx);
      if (j < 0) { return -1; }
      return v.Structures[j].Id;
    }

    /// <summary>
    /// The hit is limited to one unit past the ground point under the pointer, so a site behind
    /// that ground is not picked. With no ground point the limit is 1e6.
    /// </summary>
    private int SiteUnder(Vector2 p0, Ray ray)
    {
      if (_structures == null) { return -1; }
      float until = 1e6f;
      Vector3 ground;
      if (GroundPoint(p0, out ground))
      {
        until = (ground - ray.origin).magnitude + 1f;
      }
      return _structures.HitSite(ray, until);
    }
    /// <summary>
    /// Counts builders whose seed is not "curator" and whose N is above zero.
    /// </summary>
    private static int NonCurator(Structure st)
    {
      int n = 0;
      for (int i = 0; i < st.By.Count; i++)
        if (st.By[i].Seed != "curator" && st.By[i].N > 0) { n++; }
      return n;
    }
    /// <summary>
    /// True from stage 2 when at least two residents other than the curator have built on the
    /// structure.
    /// </summary>
    private static bool Together(Structure st)
    {
      return st.Stage >= 2 && NonCurator(st) >= 2;
    }
    /// <summary>
    /// A structure seen for the first time is only snapshotted. One whose pieces, stage and builder
    /// count are unchanged is skipped. Otherwise feats and banners fire for the transitions crossed
    /// since the snapshot, and the snapshot is updated.
    /// </summary>
    private void WatchBuilders()
    {
      List<Structure> sv = _run.Vale.Structures;
      if (sv == null) { return; }
      for (int i = 0; i < sv.Count; i++)
      {
        Structure st = sv[i];
        if (st == null) { continue; }
        BuildSeen b;
        if (!_buildSeen.TryGetValue(st.Id, out b))
        {
          _buildSeen[st.Id] = new BuildSeen
          {
            Pieces = st.Pieces, Stage = st.Stage,
            By = st.By.Count, Together = Together(st)
          };
          continue;
        }
        if (st.Pieces == b.Pieces && st.Stage == b.Stage
            && st.By.Count == b.By) { continue; }
        bool and = Together(st);
        BlueprintSpec bpSpec = World2DBuild.Of(st.Bp);
        string bpName = bpSpec != null ? bpSpec.Name : st.Bp;
        if (and && !b.Together)
        {
          // In showcase mode the store is not touched and the logged count is 0.
          int fn = _showcase ? 0
            : _store.AddFeat("raisedTogether", 1);
          Debug.Log("[VALE] feat raisedTogether"
            + " (" + fn + "): " + bpName + " #" + st.Id + " stage "
            + st.Stage + " by " + NonCurator(st) + " residents");
        }
        // Crossing into stage 3 reports completion once, since b.Stage is updated below. A smaller
        // rise in stage gets the stage banner instead.
        if (st.Stage >= 3 && b.Stage < 3)
        {
          int fn = _showcase ? 0
            : _store.AddFeat("builtStructures", 1);
          Debug.Log("[VALE] feat builtStructures (" + fn
            + "): " + bpName + " #" + st.Id + " finished at tick "
            + _run.Vale.Tick);
          Banner(bpName + " FINISHED -- "
            + (NonCurator(st) > 0
              ? "BUILT BY THE RESIDENTS' OWN HANDS"
              : "BUILT BY THE OPERATOR'S HAND"));
          ValeFeel.Praise();
          CheerBuilders(st);
        }
        else if (st.Stage > b.Stage)
        {
          Debug.Log("[VALE] structure #" + st.Id + " " + st.Bp
            + " stage " + st.Stage + " pieces " + st.Pieces
            + " builders " + st.By.Count);
          Banner(bpName + " RAISED TO STAGE " + st.Stage + " OF 3");
          ValeFeel.Landmark();
          CheerBuilders(st);
        }
        b.Pieces = st.Pieces;
        b.Stage = st.Stage;
        b.By = st.By.Count;
        b.Together = and;
        // An open site card for this structure is rebuilt to show the new state.
        if (st.Id == _cardId) { MakeSiteCard(st); }
      }
    }
    /// <summary>
    /// The five chip lists hold only blueprints that are held. _bpHeld keeps one count for every
    /// MARKET_BP entry, in the same order, including zeros. A store error is logged and treated as
    /// none held.
    /// </summary>
    private void RefreshBlueprints()
    {
      _bpKeys.Clear();
      _bpLabels.Clear();
      _bpIcons.Clear();
      _bpBright.Clear();
      _bpChipIds.Clear();
      string[] mkt = MARKET_BP;
      for (int i = 0; i < mkt.Length; i++)
      {
        int held = 0;
        try
        {
          held = _store != null ? _store.BlueprintCount(mkt[i]) : 0;
        }
        catch (Exception ex)
        {
          Debug.LogError("[VALE] blueprints: " + ex.Message);
        }
        _bpHeld[i] = held;
        if (held > 0)
        {
          BlueprintSpec bp = World2DBuild.Of(mkt[i]);
          _bpKeys.Add(mkt[i]);
          _bpLabels.Add(bp.Name + "  x" + held);
          _bpIcons.Add(BlueprintGlyph(mkt[i]));
          _bpBright.Add(true);
          // Only the lantern chip gets an id; the rest get null.
          _bpChipIds.Add(
            mkt[i] == "lantern" ? "vale.chip.lantern" : null);
        }
      }
      _bpAny = _bpKeys.Count > 0;
    }
    /// <summary>
    /// Reads the count from the last refresh, not the live store. Returns 0 for a key that is not
    /// in MARKET_BP.
    /// </summary>
    private int BlueprintHeld(string key)
    {
      int i = System.Array.IndexOf(MARKET_BP, key);
      return i >= 0 ? _bpHeld[i] : 0;
    }
    /// <summary>
    /// The header is at least 20k tall. Below it comes a 48k chip strip when any blueprint is held,
    /// or else a second header-height line for the empty note. This must match the layout in
    /// BlueprintsSection.
    /// </summary>
    private float BlueprintsH()
    {
      float k = UIKit.Scale;
      float head = Mathf.Max(20f * k,
        UIKit.LineH(UIKit.Small)
          + 4f * k);
      return head + (_bpAny ? 48f * k : head);
    }
    private void BlueprintsSection(Rect r)
    {
      var pal = ArchiveTheme.P;
      float k = UIKit.Scale;
      float hh = Mathf.Max(20f * k,
        UIKit.LineH(UIKit.Small)
          + 4f * k);
      float x = r.x + 14f * k;
      float tw = r.width - 28f * k;
      // The glyph is drawn only on Repaint, while labels and chips run on every GUI event.
      if (Event.current.type == EventType.Repaint)
      {
        GUI.DrawTexture(new Rect(x, r.y + (hh - 16f * k) / 2f,
          16f * k, 16f * k), BlueprintGlyph(""));
      }
      FitLine(new Rect(x + 22f * k, r.y, tw - 22f * k, hh), BP_HEAD,
        UIKit.Colored(UIKit.Small, pal.Teal));
      if (!_bpAny)
      {
        FitLine(new Rect(x, r.y + hh, tw, hh), BP_NONE,
          UIKit.Colored(UIKit.Small, pal.Dim));
        return;
      }
      // RoloChips returns the index of the chip that was tapped. An index outside the key list
      // starts nothing.
      int t = RoloChips(new Rect(r.x + 6f * k, r.y + hh + 2f * k,
        r.width - 12f * k, 44f * k), _roloBp, _bpLabels, _bpIcons,
        _bpBright, 38f * k, _bpChipIds);
      if (t >= 0 && t < _bpKeys.Count) { BeginPlacing(_bpKeys[t]); }
    }
    /// <summary>
    /// The refusals are checked in order: no resident, none in the satchel, eight structures
    /// already, then RoomFor below 4. On success other modes are closed, and the ghost starts at
    /// the camera target, clamped to the walls and snapped to the grid.
    /// </summary>
    private void BeginPlacing(string key)
    {
      BlueprintSpec bp = World2DBuild.Of(key);
      ValeShared v = _run != null ? _run.Vale : null;
      if (bp == null || v == null) { return; }
      if (!_run.HasActor)
      {
        Banner("NO ONE LIVES HERE YET -- a blueprint waits for "
          + "residents to build it");
        ValeFeel.Refuse();
        return;
      }
      if (BlueprintHeld(key) <= 0)
      {
        Banner("THE SATCHEL HOLDS NO " + bp.Name
          + " -- THE MARKET SELLS BLUEPRINTS");
        ValeFeel.Refuse();
        return;
      }
      if (v.Structures != null && v.Structures.Count >= 8)
      {
        Banner("THIS VALE HOLDS " + 8
          + " STRUCTURES ALREADY -- THERE IS NO ROOM FOR ANOTHER");
        ValeFeel.Refuse();
        return;
      }
      if (World2DBuild.RoomFor(v) < 4)
      {
        Banner("THE VALE IS FULL OF THINGS -- let them eat or build first");
        ValeFeel.Refuse();
        return;
      }
      _placeKey = key;
      _placeTitle = "SET DOWN: " + bp.Name;
      _placeBusy = false;
      _sheet = Sheet.None; _sel = -1; _follow = false; _cardId = -1;
      _dispOpen = false;
      _tour = -1;
      double px, py;
      ResidentView.UnityToUnit(_W, _tgt, out px, out py);
      px = World2D.ClampWall(px);
      py = World2D.ClampWall(py);
      World2D.SnapPad(v.Grid, ref px, ref py);
      _placeX = px; _placeY = py; _placeHas = true;
      _placeOk = PlaceOpen(px, py);
      // Pulls the camera out to a radius of 24 when it is closer than 22, so the site stays in
      // view.
      if (_rad < 22f) { _radWant = 24f; }
      ValeFeel.Sheet();
      Debug.Log("[VALE] placing " + key + " (the satchel holds "
        + BlueprintHeld(key) + ")");
    }
    private void EndPlacing(string why)
    {
      if (why != null && Placing)
      { Debug.Log("[VALE] placing ended (" + why + ")"); }
      _placeKey = null; _placeHas = false; _placeBusy = false;
    }
    /// <summary>
    /// Ignored while a commit is pending. When the point under the pointer moves less than 1e-7 in
    /// both axes, the open-ground check is not run again.
    /// </summary>
    private void PlaceTrack(Vector2 p0)
    {
      if (!Placing || _placeBusy) { return; }
      Vector3 g;
      if (!GroundPoint(p0, out g)) { return; }
      g = OverPad(g);
      double cx, cy;
      ResidentView.UnityToUnit(_W, g, out cx, out cy);
      if (System.Math.Abs(cx - _placeX) < 1e-7
          && System.Math.Abs(cy - _placeY) < 1e-7 && _placeHas) { return; }
      _placeX = cx;
      _placeY = cy;
      _placeHas = true;
      _placeOk = PlaceOpen(cx, cy);
    }
    /// <summary>
    /// _placeBusy blocks tracking and a second commit until the runner's callback clears it. The
    /// key and position are copied so the callback uses what was committed.
    /// </summary>
    private void PlaceCommit()
    {
      if (!Placing || _placeBusy || !_placeHas) { return; }
      string key = _placeKey;
      BlueprintSpec bp = World2DBuild.Of(key);
      string nm = bp != null ? bp.Name : key;
      double px = _placeX, py = _placeY;
      _placeBusy = true;
      _run.PlaceBlueprint(key, px, py, (id, why) =>
      {
        _placeBusy = false;
        // A negative id means the runner refused the site. Nothing is spent, and the runner's
        // reason is shown when it gave one.
        if (id < 0)
        {
          // Refused -- the satchel keeps the blueprint.
          Banner(why ?? "NOT HERE -- NEEDS OPEN GROUND, AWAY FROM THINGS");
          ValeFeel.Refuse();
          return;
        }
        bool spent = false;
        // The blueprint is spent only after the structure stands. If spending fails, the structure
        // is kept and the mismatch is logged.
        try { spent = _store.UseBlueprint(key); }
        catch (Exception e)
        { Debug.LogError("[VALE] blueprint spend: " + e); }
        if (!spent)
        {
          Debug.LogError("[VALE] blueprint " + key + " stands (structure "
            + id + ") but the satchel did not spend one");
        }
        SaveFull("blueprint " + key);
        Banner(nm + " SET DOWN -- THE RESIDENTS WILL BUILD IT");
        ValeFeel.Give();
        Guide.Mark("vale.blueprint.placed", key, 0);
        Structure made = StructureById(id);
        if (made != null && _fx != null)
        {
          Vector3 where = ResidentView.UnitToUnity(_W, _terrain, made.X,
            made.Y);
          // The pulse radius is the blueprint's R plus 3, or 5 when the spec is missing.
          _fx.Pulse(where, HoloKit.EDGE, 0.8f,
            (float)(bp != null ? bp.R : 2.0) + 3f, 1.2f, 0.85f);
          _fx.Sparkles(where + Vector3.up * 1.2f, HoloKit.SPARK, 12, 2f);
        }
        // Placing ends only if the same key is still being placed, so a placement begun since then
        // is left alone.
        if (_placeKey == key) { EndPlacing(null); }
        RefreshBlueprints();
      });
    }
  }
}
