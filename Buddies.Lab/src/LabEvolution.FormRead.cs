using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Buddies.Core;
using Buddies.Core.Traits;
using Buddies.PeldeMex;
using Buddies.Evolution.Organism;
using Buddies.Evolution.Traits;
using Buddies.Evolution.View;
using Buddies.Evolution.View.Live;
using ResidentView = Buddies.Habitat.Live.ResidentView;

namespace Buddies.Lab
{
    // ---- THE FORM: the lab's view of the grown body -------------------------------------
    // Observation only: nothing here feeds the simulation. The Form tab reads the picked
    // life's FormReport and shows the plan segment by segment, a small plan diagram, the
    // proportions, the pigment and iris, the pattern, the scars (fresh ones marked), the
    // rarity and a growth curve. The form demo walks the camera along a row of form bodies
    // in three passes -- default looks, every kind projected, then the default looks again
    // with the vale running at ten times -- and logs each figure.
    internal sealed partial class LabEvolution
    {
        // ---- the form demo (programmatic, observation-only) -------
        ValeShared FoundFormDemo(List<string> seeds)
        {
            // The caller's list is replaced, and _fmSeeds keeps its own copy, which FormLine and
            // the drive index by figure number.
            seeds.Clear();
            seeds.AddRange(FormDemoSeeds());
            _fmSeeds.Clear();
            _fmSeeds.AddRange(seeds);
            // Overrides from any earlier run are cleared first so that only the ninth figure is
            // changed below; this relies on at least nine seeds.
            Buddies.Evolution.View.Form.EvoFormLook.Overrides.Clear();
            // the ninth figure is the KITCHEN-SINK kind: every part turned on at once, only to LOOK
            // at what the kind adds. The first eight figures are left alone.
            Buddies.Evolution.View.Form.EvoFormLook.Overrides[seeds[8]] =
                KitchenSinkPlan(TraitsFor.Compute(seeds[8]));
            // the default vale, stepped a few ticks, with the form bodies stood in a row;
            // paused so the camera can walk the figures at its own pace
            ValeShared v = EvoVale.Found(_home, seeds, _lifeScale, "sgwhc", "lab-evolution-" + _deed,
                EvoFounders.Roster);
            // Five single steps before placing, so the vale has moved past its founding tick
            // before the row is stood.
            for (int i = 0; i < 5; i++) ValeShared.Step(v, 1);
            _fmPlaced = PlaceRow(v, 4.6);
            // The snapshot is taken after placing, so it holds the row positions.
            ValeShared.Snapshot(v);
            var sb = new StringBuilder(300);
            for (int i = 0; i < seeds.Count; i++)
                sb.Append(i > 0 ? ", " : "").Append(i < 8 ? Buddies.Evolution.View.Form.EvoPlan.FORMS[i] : "kitchen-sink")
                  .Append(' ').Append(seeds[i].Substring(0, 6));
            Debug.Log("[EVO-FORM] demo setup: " + v.Residents.Count + " founders (" + sb + "); "
                      + _fmPlaced + " stood in a row 4.6 u apart; the vale is PAUSED while the camera walks the row");
            return v;
        }

        // put every resident on dry land in a straight row along the x axis: the first rank
        // (from the middle outwards) where every spot is open and dry takes the whole row;
        // otherwise each body tries a small grid of spots around its place.
        // Returns how many stood on dry ground.
        static int PlaceRow(ValeShared v, double dU)
        {
            int n = v.Residents.Count;
            if (n == 0) return 0;
            double du = dU / v.Span;
            // Centres the row on 0.5 in vale units: du converts the spacing to a fraction of the
            // span, so with five bodies the first sits two spacings left of the middle and the
            // last two spacings right.
            double x0 = 0.5 - du * (n - 1) / 2.0;
            // Ranks are tried from the middle outwards, alternating below and above 0.5 in steps
            // of 0.04, so the row lands as near the centre line as the land allows.
            double[] ranks = { 0.5, 0.46, 0.54, 0.42, 0.58, 0.38, 0.62, 0.34, 0.66 };
            for (int r = 0; r < ranks.Length; r++)
            {
                bool ok = true;
                // Every spot in a rank must pass before any body is moved; one blocked spot
                // rejects the whole rank, so a row is never left half placed.
                for (int i = 0; i < n && ok; i++) ok = OpenDry(v, x0 + du * i, ranks[r]);
                if (!ok) continue;
                // Only X and Y are written; the return of n means every body stood on a checked
                // dry spot.
                for (int i = 0; i < n; i++) { v.Residents[i].World.X = x0 + du * i; v.Residents[i].World.Y = ranks[r]; }
                return n;
            }
            // no clean rank: each body takes the first open dry spot near its own place
            int fallback = 0;
            for (int i = 0; i < n; i++)
            {
                // Forty candidates form a 5 by 8 grid: k % 5 gives x offsets of -0.02 to +0.02 in
                // steps of 0.01, and k / 5 gives y from 0.452 to 0.536 in steps of 0.012 around
                // the centre line.
                for (int k = 0; k < 40; k++)
                {
                    double cx = x0 + du * i + ((k % 5) - 2) * 0.01;
                    double cy = 0.5 + (k / 5 - 4) * 0.012;
                    if (!OpenDry(v, cx, cy)) continue;
                    // A body with no open dry spot among the forty keeps its old place and is not
                    // counted, so the result can be less than n.
                    v.Residents[i].World.X = cx; v.Residents[i].World.Y = cy; fallback++; break;
                }
            }
            return fallback;
        }

        static bool OpenDry(ValeShared v, double x, double y)
        {
            // The 0.05 margin keeps bodies off the vale's edges before the grid is read.
            if (x < 0.05 || y < 0.05 || x > 0.95 || y > 0.95) return false; // wall margin
            int n = v.GridN;
            // The fraction is scaled to a cell index; a value of exactly 1.0 would give n, which
            // the bounds test below rejects.
            int tx = (int)(x * n), ty = (int)(y * n);
            // Any non-zero grid cell counts as taken.
            if (tx < 0 || ty < 0 || tx >= n || ty >= n || v.Grid[ty * n + tx] != 0) return false;
            // Without ground data every in-bounds open cell counts as dry.
            return v.Ground == null || Ground.WetAt(v, x, y) == 0;
        }

        string FormLine(int i)
        {
            ResidentView rv = _v3 != null ? _v3.ViewOf(i) : null;
            var sb = new StringBuilder(260);
            sb.Append("[EVO-FORM] ").Append(_fmPass).Append(' ')
              .Append(i < 8 ? Buddies.Evolution.View.Form.EvoPlan.FORMS[i].PadRight(11) : "kitchen-sink").Append(' ')
              .Append(_fmSeeds[i].Substring(0, 6));
            // With no 3D view or no figure built yet, the line still names the pass, the form and
            // the seed.
            if (rv == null || rv.Fig == null) return sb.Append(" (no view)").ToString();
            // the vale draws the buddy figure: its plan is the one the form look gives its seed
            Buddies.Evolution.View.Form.EvoPlan p = Buddies.Evolution.View.Form.EvoFormLook.PlanFor(rv.R.Seed, rv.R.T);
            sb.Append("  plan [").Append(p.Describe()).Append("]  renderers ")
              .Append(rv.Fig.Space != null ? rv.Fig.Space.GetComponentsInChildren<MeshRenderer>(true).Length : 0)
              .Append("  build ").Append(rv.BuildMs.ToString("0.0", IC)).Append(" ms");
            // the projected light's own read (the form light): the count is what distinguishes the passes
            sb.Append("  light quads ").Append(rv.SummonView != null ? rv.SummonView.Quads : 0);
            // the figure's own walk flag
            sb.Append("  walking ").Append(rv.Walking ? "yes" : "no");
            return sb.ToString();
        }

        // the camera follows the row: select the figure and zoom in on it
        void FormFollow(int i)
        {
            if (_v3 == null || i < 0 || i >= _v.Residents.Count) return;
            _sel = i; Refresh();
            _v3.SetSelected(-1, false); _v3.SetSelected(i, true);
            _v3.ZoomTo(12f, 0.95f); // tight on figure and shadow
        }

        // the drive: programmatic, one figure after another
        void StartPass(string name, int speedIx) { _fmPass = name; _fmIdx = 0; _fmT = 0f; _speedIx = speedIx; _map = false; FormFollow(0); }

        void DriveFormDemo(float dt)
        {
            // State 9 is the end, so the drive stops for good once the demo is done; it also waits
            // for the 3D view to be built.
            if (!FormDemoArg || _fmState >= 9 || _v == null || _v3 == null || !_v3.Built || _fmSeeds.Count == 0) return;
            switch (_fmState)
            {
                case 0:
                    _fmWait += dt;
                    // A 1.5 s settle before pass A, so the first figure is built before it is
                    // followed.
                    if (_fmWait < 1.5f) break;
                    Debug.Log("[EVO-FORM] demo +0.0 s: looks " + Buddies.Evolution.View.Form.EvoFormLook.Summary()
                              + " (P = projected light, S = the kit's parts)");
                    StartPass("A default ", 0); _fmState = 1;
                    break;
                case 1: // pass A: default lights, walk the row
                case 3: // pass B: every kind projected, walk the row again
                    _fmT += dt;
                    // log the figure once, shortly before the camera moves on
                    if (_fmT >= 1.9200001f && _fmT - dt < 1.9200001f) Debug.Log(FormLine(_fmIdx));
                    // The move comes after the log, so the dwell must be longer than 1.92 s or
                    // figures go by unlogged.
                    if (_fmT < FM_DWELL_S) break;
                    _fmT = 0f; _fmIdx++;
                    if (_fmIdx < _fmSeeds.Count) { FormFollow(_fmIdx); break; }
                    if (_fmState == 1)
                    {
                        // pass B: every kind's light, walk again
                        Buddies.Evolution.View.Form.EvoFormLook.SetAll(true); Rebuild3D();
                        StartPass("B projected", 0); _fmState = 3;
                        Debug.Log("[EVO-FORM] demo: pass B -- every kind projected, the figures rebuilt; looks "
                                  + Buddies.Evolution.View.Form.EvoFormLook.Summary());
                    }
                    else
                    {
                        // pass C: default lights, ten times the pace, a longer walk
                        Buddies.Evolution.View.Form.EvoFormLook.SetAll(false); Rebuild3D();
                        // Speed index 2 is the tenfold pace named in the log. StartPass already
                        // followed figure 0, so the follow is done again here to start pass C at
                        // figure 4.
                        StartPass("C gait     ", 2); _fmState = 5; _fmIdx = 4; _fmGaitLog = 0; FormFollow(_fmIdx);
                        Debug.Log("[EVO-FORM] demo: pass C -- default looks again, the vale at 10x for "
                                  + 14f.ToString("0", IC) + " s (gaits); looks "
                                  + Buddies.Evolution.View.Form.EvoFormLook.Summary());
                    }
                    break;
                case 5:
                    _fmT += dt;
                    // Readings come at 3.5, 7, 10.5 and 14 s; the counter makes each threshold
                    // fire once even when a frame is long.
                    if (_fmT >= (_fmGaitLog + 1) * 3.5f) // a reading every 3.5 s
                    {
                        _fmGaitLog++;
                        int alive = 0;
                        for (int i = 0; i < _v.Residents.Count; i++)
                            if (_v.Residents[i] != null && _v.Residents[i].Alive) alive++;
                        Debug.Log(FormLine(_fmIdx) + "  | alive " + alive + " of " + _v.Residents.Count
                                  + "  tick " + _v.Tick.ToString(IC));
                        // The modulo wraps the walk back to the first figure; Math.Max guards
                        // against a zero count.
                        _fmIdx = (_fmIdx + 1) % Math.Max(1, _fmSeeds.Count);
                        FormFollow(_fmIdx);
                    }
                    if (_fmT < 14f) break;
                    // Speed goes back to index 0 and state 9 stops further driving, which leaves
                    // the vale paused as the log says.
                    _speedIx = 0; _fmState = 9;
                    Debug.Log("[EVO-FORM] demo done: three passes over " + _fmSeeds.Count
                              + " figures; the vale is paused again");
                    break;
            }
        }

        // ----- the Form tab body: the plan, the diagram, the instruments ---------

        void RefreshFormTab() { if (_con == ConTab.Form) BuildFormTab(PickedLife); }

        void BuildFormTab(Sim sim)
        {
            // Everything the tab draws is reset first, so an early return leaves no stale plan,
            // scars or rarity on screen.
            _ftOk = false; _ftPlanCover = ""; _ftSegN = 0; _ftScarN = 0; _ftRectN = 0; _ftRarOk = false; _ftRarTopN = 0;
            if (sim == null) { _ftNote = "pick a buddy on the map or in the list"; return; }
            if (!FormGenome.Is(sim))
            {
                _ftNote = "THE FORM: " + NameOf(sim.GenomeSeed) + " is not a FORM life (" + KindTag(sim)
                          + " genome) -- a grown body (segments, limb sets, cover, pattern, scars, rarity) is a form-genome feature";
                return;
            }
            FormReport r = Reports.FormOf(sim);
            if (!r.Valid || r.Traits == null) { _ftNote = "THE FORM: no body report yet"; return; }
            FormPhen p = FormPhen.Of(sim);
            _ftOk = true; _ftFor = sim; _ftBioSeen = sim.Clocks.Bio;
            TraitTree t = r.Traits;
            // Every table index is clamped, so an out-of-range report value still shows a name and
            // never throws.
            _ftTitle = NameOf(sim.GenomeSeed) + "  -  " + FormGenes.FORM_NAMES[Mathf.Clamp(r.Form, 0, 7)].ToUpperInvariant()
                       + "  -  " + Norvanor.LIFE_STAGES[Mathf.Clamp(sim.LifeStageIdx, 0, Norvanor.LIFE_STAGES.Length - 1)]
                       + ", mass " + r.Mass.ToString("0.00", IC) + " of an adult " + r.AdultMass.ToString("0.00", IC);
            // The rule is judged on the stunted adult mass: an adult mass of 1.5 with a stunt of
            // 0.2 gives 1.2, which is short of the Monolithic 1.25.
            _ftRule = "named by rule " + RuleOf(p, r.AdultMass * (1.0 - r.Stunt));
            _ftCover = "cover " + FormGenes.COVER_NAMES[Mathf.Clamp(r.Cover, 0, 4)]
                       + "   -   tail " + FormGenes.TAIL_NAMES[Mathf.Clamp(r.Tail, 0, 3)]
                       + (r.Tail > 0 ? " (length " + Mul(r.TailLen) + ")" : "");
            int limbSets = 0;
            _ftSegN = Mathf.Clamp(r.Segments, 1, 4);
            for (int s = 0; s < _ftSegN; s++)
            {
                var b = new StringBuilder(96);
                b.Append("segment ").Append(s + 1).Append(":  length ").Append(Mul(r.SegLen[s]))
                 .Append("  girth ").Append(Mul(r.SegGirth[s])).Append("   ");
                // At most two limb pairs per segment are listed, and at most four segments, to
                // match the tab's line slots.
                int n = Mathf.Clamp(r.Pairs[s], 0, 2);
                if (n == 0) b.Append("no limbs");
                for (int l = 0; l < n; l++)
                {
                    b.Append(l > 0 ? ", " : "").Append(FT_LIMB[Mathf.Clamp(r.Kind[s, l], 0, 4)]).Append(" pair");
                    limbSets++;
                }
                _ftSegLines[s] = b.ToString();
            }
            _ftPlan = _ftSegN + (_ftSegN == 1 ? " segment, " : " segments, ") + limbSets
                      + (limbSets == 1 ? " limb set" : " limb sets") + " (" + p.LegPairs + " leg, " + p.ArmPairs + " arm, "
                      + p.WingPairs + " wing, " + p.FinPairs + " fin)";
            _ftPlanCover = _ftPlan + "   -   " + _ftCover;
            // the head, the weapons and the small parts, named
            _ftHeadLine = "head: " + (t.headFrac * 100.0).ToString("0", IC) + "% of the body, " + t.eyeCount
                          + (t.eyeCount == 1 ? " eye" : " eyes") + ", ears " + t.earType + ", horn "
                          + (t.hornType > 0 ? "type " + t.hornType : "none") + ", crest " + (t.crest > 0 ? "yes" : "no")
                          + (t.antenna ? ", antenna" : "") + ", teeth " + t.teeth;
            // The raw values are shown on small scales: spines are divided by 85, so 255 reads
            // 3/3, and jaws by 128, so 255 reads 2/2.
            _ftWeapons = "weapons: claws " + r.Claws + "/3, spines " + Mathf.RoundToInt(r.Spines / 85f) + "/3, jaws "
                         + Mathf.RoundToInt(r.Jaws / 128f) + "/2, tail club " + (r.TailClub >= 64 ? "yes" : "no");
            BuildPlanDiagram(r);
            BuildGrowth(sim, r);
            _ftProp1 = "limb length " + Mul(r.LimbLen) + "   limb girth " + Mul(r.LimbGirth) + "   neck " + Mul(r.Neck)
                       + "   elongation " + Mul(r.Elongation) + "   tail " + (r.Tail > 0 ? Mul(r.TailLen) : "-");
            _ftProp2 = "girth " + t.girth.ToString("0.00", IC) + "   stature " + t.stature.ToString("0.00", IC)
                       + "   head " + t.headFrac.ToString("0.00", IC) + "   paws " + t.pawSize.ToString("0.00", IC)
                       + "   leg " + t.legLen.ToString("0.00", IC) + "   arm " + t.armLen.ToString("0.00", IC);
            _ftAllo = "allometry (size ^ exponent): head " + r.BHead.ToString("0.00", IC) + ", limb " + r.BLimb.ToString("0.00", IC)
                      + ", weapon " + r.BWeapon.ToString("0.00", IC) + ", wing " + r.BWing.ToString("0.00", IC)
                      + "   neoteny " + r.Neoteny.ToString("0.00", IC) + "   stunted " + (r.Stunt * 100f).ToString("0", IC) + "%";
            // the pigment: the coat and its second tone, the iris pair, the marks, the pattern
            _ftCoat = Hsl(t.hue, t.sat / 100.0, t.light / 100.0);
            // The second tone moves half the hue spread in the spread's direction and is 0.08
            // lighter, but no lighter than 0.9.
            _ftCoatB = Hsl(t.hue + t.hueSpread * (t.hueDir > 0 ? 1 : -1) * 0.5, t.sat / 100.0,
                           Math.Min(0.9, t.light / 100.0 + 0.08));
            _ftIrisA = Hsl(t.irisHue, 0.75, 0.55); _ftIrisB = Hsl(t.irisHue2, 0.75, 0.55);
            _ftMark = Hsl(t.markHue, 0.7, 0.55); _ftPat = Hsl(r.PatHue, 0.7, 0.55);
            _ftPatKind = r.PatKind; _ftPatContrast = Mathf.Clamp01(r.PatContrast);
            _ftPigment = "coat hue " + t.hue + " deg, saturation " + t.sat.ToString("0", IC) + ", light "
                         + t.light.ToString("0", IC) + "   spread " + t.hueSpread.ToString("0", IC) + " deg "
                         + (t.hueDir > 0 ? "up" : "down");
            _ftIris = "iris " + t.irisHue + " / " + t.irisHue2 + " deg   mark " + t.markHue + " deg (style "
                      + t.markStyle + ", " + t.markCount + " marks)";
            _ftPattern = "pattern: " + FormPhen.PATTERN_NAMES[Mathf.Clamp(r.PatKind, 0, 3)] + "   feed "
                         + r.PatFeed.ToString("0.000", IC) + "  kill " + r.PatKill.ToString("0.000", IC) + "  scale "
                         + r.PatScale.ToString("0.00", IC) + "  contrast " + r.PatContrast.ToString("0.00", IC)
                         + "  hue " + r.PatHue;
            // the scars: newest first, an unhealed one marked fresh
            int fresh = 0;
            // The count is capped by the line slots, so with more scars only the newest fit.
            _ftScarN = Mathf.Clamp(r.ScarCount, 0, _ftScarLines.Length);
            for (int i = 0; i < _ftScarN; i++)
            {
                // Scars are read from the end of the list backwards, newest first; a negative
                // Healed means the scar is still fresh.
                FormScar sc = r.Scars[_ftScarN - 1 - i];
                if (sc.Healed < 0) fresh++;
                _ftScarLines[i] = FormScars.PartName(sc.Part) + "   size " + sc.Size.ToString("0.0", IC)
                    + "   born " + sc.Born.ToString(IC) + "   " + (sc.Healed < 0 ? "FRESH" : "healed " + sc.Healed.ToString(IC));
            }
            _ftScarHead = "SCARS  -  " + r.ScarCount + (r.ScarCount == 1 ? " scar" : " scars") + ", " + fresh + " fresh"
                          + (sim.Form != null && sim.Form.Merged > 0 ? ", " + sim.Form.Merged + " merged" : "")
                          + "   (wounds taken " + (sim.Form != null ? sim.Form.Wounds : 0) + ")";
            // the rarity: the tier, the score, the novel values and the lineage, the top findings
            RarityReport rar = Reports.RarityOf(sim, _ftRar);
            if (rar != null && rar.Valid)
            {
                _ftRarOk = true; _ftTier = Mathf.Clamp(rar.Tier, 0, 7); _ftTierName = rar.Name ?? "?";
                _ftRarHead = "RARITY  -  " + _ftTierName.ToUpperInvariant() + "  (tier " + rar.Tier + " of 7)";
                _ftRarScore = rar.Version == 0
                    ? "table v0 = the placeholder: no score until the calibration is frozen (every form life reads Common)"
                    : "score " + rar.Score.ToString("0.0", IC) + " bits of improbability   (table v" + rar.Version + ")";
                _ftRarNovel = (rar.Novel > 0 ? rar.Novel + (rar.Novel == 1 ? " visible value" : " visible values")
                                               + " no reference founder shows (a new mutation)" : "no value absent from the reference founders")
                              + (rar.MutatedAlleles > 0 ? "   -   lineage: " + rar.MutatedAlleles + " form "
                                 + (rar.MutatedAlleles == 1 ? "allele" : "alleles") + " made by a mutation (newest: generation "
                                 + rar.NewestGen + ")" : "   -   lineage: all its form alleles are founders'");
                // Empty findings are skipped, so _ftRarTopN can be under three and the lines stay
                // numbered with no gaps.
                for (int i = 0; i < 3; i++)
                    if (rar.Top[i] != null)
                    {
                        _ftRarTop[_ftRarTopN] = (_ftRarTopN + 1) + ".  " + rar.Top[i] + "   "
                                                + rar.TopBits[i].ToString("0.0", IC) + " bits";
                        _ftRarTopN++;
                    }
            }
            else { _ftRarHead = "RARITY  -  not scored yet"; _ftRarScore = ""; _ftRarNovel = ""; }
        }

        /// <summary>
        /// 128 reads as 1.00x, so 64 is 0.50x and 192 is 1.50x.
        /// </summary>
        static string Mul(int b) { return (b / 128f).ToString("0.00", IC) + "x"; } // 128 = the wire's unit

        /// <summary>
        /// The rules are tried in order and the first match names the body; a crystal cover wins
        /// even over wings that could fly.
        /// </summary>
        static string RuleOf(FormPhen p, double mass)
        {
            if (p.Cover == 4) return "(1): a crystal cover -> Geometric";
            if (p.Cover == 1) return "(2): a soft cover -> Amorphous";
            if (p.WingPairs > 0 && p.WingLift(mass) > mass)
                return "(3): wings whose lift (" + p.WingLift(mass).ToString("0.00", IC) + ") beats the mass ("
                       + mass.ToString("0.00", IC) + ") -> Aerial";
            int[] spines = p.Vals[0];
            // Index 25 of the first value row is shown as the elongation, and 26 is taken as limb
            // length for the short-limb test.
            if (p.LimbSets == 0 && spines[25] >= 160)
                return "(4): no limb sets and elongation " + spines[25] + " (>= "
                       + 160 + ") -> Serpentine";
            if (p.LegPairs >= 3) return "(5): " + p.LegPairs + " leg pairs (3 or more) -> Arachnoid";
            if (mass >= 1.25 && spines[26] <= 104)
                return "(6): adult mass " + mass.ToString("0.00", IC) + " (>= " + (1.25).ToString("0.00", IC)
                       + ") with short limbs -> Monolithic";
            if (p.LegPairs == 2 && p.ArmPairs == 0) return "(7): two leg pairs and no arms -> Quadrupedal";
            return "(8): none of the above -> Bipedal";
        }

        static Color Hsl(double hueDeg, double s, double l)
        {
            // The double modulo wraps negative hues as well: -30 becomes 330, which is then scaled
            // to 0..1.
            double h = (hueDeg % 360.0 + 360.0) % 360.0 / 360.0;
            s = Math.Max(0.0, Math.Min(1.0, s)); l = Math.Max(0.0, Math.Min(1.0, l));
            // HSL is converted to HSV: the value is l + s * min(l, 1 - l), and the HSV saturation
            // is derived from it, with black giving zero.
            double q = l + s * Math.Min(l, 1.0 - l);
            double sat = q <= 0.0 ? 0.0 : 2.0 * (1.0 - l / q);
            return Color.HSVToRGB((float)h, (float)sat, (float)q);
        }

        // A READABLE diagram of the plan at a glance: the head block, then the segments in a row
        // (body girth in their height), each limb pair as a stub above and below its segment
        // (length through the limb length), and the tail at the rear; scaled to fit the face.
        void BuildPlanDiagram(FormReport r)
        {
            float headW = 52f; // head + neck + trunk along the row (unscaled units)
            // A tail of type 1 is drawn at 0.4 of the length of the other tail types.
            float tailW = r.Tail > 0 ? 60f * Mathf.Clamp(r.TailLen / 128f, 0.3f, 2.2f) * (r.Tail == 1 ? 0.4f : 1f) : 0f;
            float gap = 3f;
            int n = Mathf.Clamp(r.Segments, 1, 4);
            var segW = new float[4]; var segH = new float[4];
            float total = headW + gap + tailW;
            for (int s = 0; s < n; s++)
            {
                segW[s] = 90f * Mathf.Clamp(r.SegLen[s] / 128f, 0.35f, 2.2f);
                segH[s] = 58f * Mathf.Clamp(r.SegGirth[s] / 128f, 0.4f, 2f);
                total += segW[s] + gap;
            }
            float limbSetH = 34f * Mathf.Clamp(r.LimbLen / 128f, 0.4f, 2f);
            float maxH = 40f;
            for (int s = 0; s < n; s++) maxH = Mathf.Max(maxH, segH[s]);
            float useH = maxH + 2f * limbSetH + 6f;
            // The scale fits the row into 432 wide and the limbs into 96 high, and never goes
            // above 1.6; the Max(1, ...) calls keep it from dividing by zero.
            float scale = Mathf.Min(432f / Mathf.Max(1f, total), 96f / Mathf.Max(1f, useH), 1.6f);
            // The drawing is centred on the panel's width.
            float x = (FT_PW - total * scale) * 0.5f;
            float baseY = 50f;
            _ftRectN = 0;
            AddR(x, baseY - 26f * scale, headW * scale, 52f * scale, 0); // head + neck + trunk
            x += (headW + gap) * scale;
            for (int s = 0; s < n; s++)
            {
                AddR(x, baseY - segH[s] * 0.5f * scale, segW[s] * scale, segH[s] * scale, 1); // the segment block
                int pairs = Mathf.Clamp(r.Pairs[s], 0, 2);
                for (int l = 0; l < pairs; l++)
                {
                    int k = r.Kind[s, l];
                    // A kind of zero or below draws no stub, though the pair is still counted in
                    // the text.
                    if (k <= 0) continue;
                    // kind 3 is drawn longer and wider, kind 4 shorter than a plain stub
                    float lx = x + segW[s] * scale * (pairs == 1 ? 0.5f : (l == 0 ? 0.28f : 0.72f)) - 4f * scale;
                    float len = limbSetH * (k == 4 ? 0.7f : k == 3 ? 1.2f : 1f) * scale;
                    float w = (k == 3 ? 14f : 8f) * scale;
                    // Each pair is drawn as mirrored stubs, above and below the segment; the
                    // rectangle kind is 1 + k so that limb kinds do not clash with the head (0) or
                    // a segment (1).
                    AddR(lx, baseY - segH[s] * 0.5f * scale - len, w, len, 1 + k);
                    AddR(lx, baseY + segH[s] * 0.5f * scale, w, len, 1 + k);
                }
                x += (segW[s] + gap) * scale;
            }
            if (tailW > 0f)
                AddR(x, baseY - (r.Tail == 1 ? 7f : 5f) * scale, tailW * scale, (r.Tail == 1 ? 14f : 10f) * scale, 6);
        }

        void AddR(float x, float y, float w, float h, int kind)
        {
            // Forty rectangles cover the largest plan: one head, four segments with two mirrored
            // pairs each, and a tail, which is 22.
            if (_ftRectN >= 40) return; // the diagram's own cap: extra blocks are dropped
            // Every rectangle is at least 2 by 2, so that even a tiny part can be seen.
            _ftRect[_ftRectN] = new Rect(x, y, Mathf.Max(2f, w), Mathf.Max(2f, h));
            _ftRectKind[_ftRectN] = kind; _ftRectN++;
        }

        // THE GROWTH CURVE: FT_GN samples over the body's whole life of what the model says it
        // weighs (each stage's own scale over this body's adult size, then the elder's fall),
        // the body's real mass now at its point in life, and the mass at its biography's peak;
        // the plot's top is the largest of the three.
        void BuildGrowth(Sim sim, FormReport r)
        {
            FormLife fl = sim.Form;
            // A life with no form biography gets a peak of 0.5.
            double peak = fl != null ? fl.Peak : 0.5; // the biography's own peak (0.5 without one)
            // the adult size (cube root of the adult mass, less the stunting)
            double massAdult = Math.Pow(Math.Max(1e-4, r.AdultMass * (1.0 - r.Stunt)), 1.0 / 3.0);
            double[] scale = Norvanor.STAGE_SCALE; // the model's per-stage scale
            int nStages = Norvanor.LIFE_STAGES.Length;
            float tallest = 1f;
            for (int i = 0; i < FT_GN; i++)
            {
                // Samples run from 0 to 1 inclusive; FT_GN must be at least 2.
                double life = i / (double)(FT_GN - 1);
                double t = life * (nStages - 1); // the stage position (0..nStages-1)
                // The clamp to 4 and the Min(4, ...) assume five life stages; from the last stage
                // on, the scale holds at 1.
                int k = Mathf.Clamp((int)t, 0, 4);
                double f = t - k;
                double lo = scale[k], hi = scale[Math.Min(4, k + 1)];
                double sf = (t >= 4) ? 1.0 : lo + (hi - lo) * f; // the current stage's own scale
                // The stage scale maps linearly so that 0.5 gives a size of 0.5 and 1 gives the
                // adult size; with a scale of 0.75 and an adult size of 1.3, the size is 0.9.
                double ewMass = 0.5 + (sf - 0.5) / (1.0 - 0.5) * (massAdult - 0.5);
                ewMass = FormGrowth.ElderSize(ewMass, life);
                // Cubing turns the size back into mass, which is what the growth bars plot.
                float h = (float)(ewMass * ewMass * ewMass);
                _ftGrow[i] = h;
                if (h > tallest) tallest = h;
            }
            _ftGrowMax = tallest;
            double at = peak;
            // where the shown body sits right now: its life fraction and its real mass
            _ftGrowNowX = Mathf.Clamp01(r.LifeF);
            _ftGrowNowY = r.Mass;
            // The peak is cubed like the curve, so that it reads as a mass on the same axis.
            _ftGrowPeakY = (float)(at * at * at);
            // the plot's top covers the curve, the body now and the peak
            if (r.Mass > _ftGrowMax) _ftGrowMax = r.Mass;
            if (_ftGrowPeakY > _ftGrowMax) _ftGrowMax = _ftGrowPeakY;
            _ftGrowLine = "mass now " + r.Mass.ToString("0.00", IC) + "   adult (genes) " + r.AdultMass.ToString("0.00", IC)
                          + "   peak so far " + _ftGrowPeakY.ToString("0.00", IC)
                          + "   at " + (r.LifeF * 100f).ToString("0", IC) + "% of its life";
            _ftGrowNote = "bars = the model: today's stage-size curve over this body's adult size, then the elder's fall; the gold dot = its real mass now (it can sit under the model: a hungry youth grows less)";
        }
    }
}
