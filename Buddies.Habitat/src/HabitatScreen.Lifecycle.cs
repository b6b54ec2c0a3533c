/*
 * Opens a vale deed onto the habitat screen, and closes it again. Open reads or creates the deed's
 * habitat row, loads the saved residents, founds the layout and the shared vale state anew when
 * the succession or a changed built-in layout calls for it, and otherwise restores them. It then
 * wires a ValeRunner to that state, builds the stage and one ResidentView per resident, saves, and
 * starts a catch-up for the time since the last save. Close saves through the same fields before
 * it disposes every view and stage object, and it does nothing unless an Open has set _run.
 * Showcase deeds run view-only, with no store, and write neither prefs nor resident status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Buddies.Cards;
using Buddies.Cards.Life;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using ObjectsView = Buddies.Evolution.View.Live.ObjectsView;
namespace Buddies.Habitat
{
    /// <summary>
    /// The vale: open a deed -> found its world once -> close it again.
    /// </summary>
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        // -- lifecycle -----------------------------------------------------------
        void Open(string deed)
        {
            // openStart feeds the open-time figure in milliseconds logged near the end of Open. A
            // showcase deed is never stored as the last deed and never reads a saved row, so it
            // always takes the created path.
            float openStart = Time.realtimeSinceStartup;
            _deed = deed;
            _showcase = ValeDeeds.IsShowcase(deed);
            if (!_showcase) _store.SetPref("vale_deed", deed);
            _hrow = _showcase ? null : _store.Habitat(deed);
            bool created = _hrow == null;
            if (created)
            {
                // Showcase deeds use the fixed ShowcaseSeed; every other deed asks
                // ValeDeeds.WorldSeed for one from _soul and the deed. The founding layout is
                // built from LayoutDeed(deed), not from the deed string itself.
                string seed = _showcase ? ShowcaseSeed : ValeDeeds.WorldSeed(_soul, deed);
                string founding = FoundingLayout(LayoutDeed(deed), seed);
                _hrow = new HabitatRow
                {
                    DeedId = deed,
                    WorldSeed = seed,
                    Theme = deed == "preview" ? "preview" : ValeDeeds.ThemeOf(LayoutDeed(deed)),
                    LayoutGz = ArchiveStore.Gzip(founding),
                    Roster = "",
                    CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
                Debug.Log("[VALE] new deed " + deed + " seed " + seed.Substring(0, 12));
            }

            // the saved roster: each resident once, at most 24
            var lives = new List<KeyValuePair<EntityRow, Sim>>();
            // A null roster counts as empty, and empty entries between commas are dropped. Only
            // the first 24 ids are read, and this happens before duplicates are removed, so a
            // roster of 30 ids never looks past the 24th, and a duplicate inside those 24 leaves
            // 23 residents.
            string[] roster = (_hrow.Roster ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in roster.Take(24))
            {
                // A missing row raises a banner and is skipped. A repeated id is logged and
                // skipped, so the resident joins once. Outside the showcase, each loaded life
                // passes through Succession.Ensure before it is kept.
                EntityRow entry = _store.Get(id);
                if (entry == null)
                    Banner("A RESIDENT WAS MISSING FROM THE ARCHIVE (" + id.Substring(0, Math.Min(12, id.Length)) + ")");
                else if (!seen.Add(entry.Id))
                    Debug.Log("[VALE] roster: " + entry.Id.Substring(0, 12) + " " + entry.Name + " is listed twice in the saved roster -- it lives here once (B12 v36; the next save heals the list)");
                else
                    lives.Add(new KeyValuePair<EntityRow, Sim>(entry, _showcase ? _store.LoadLife(entry) : Succession.Ensure(_store, entry, _store.LoadLife(entry))));
            }
            // The succession applies only outside the showcase, only when the store's SpeciesSlot
            // is set, and only when the roster is empty or at least one loaded life is a species
            // life.
            bool succession = !_showcase && _store.SpeciesSlot && (lives.Count == 0 || lives.Any(p => Identity.IsSpecies(p.Value)));

            // a built-in deed whose layout changed is founded anew
            bool keptAside = false;
            // evolvedTick stays -1 and evolvedSize stays null unless a built-in layout changed.
            // TickOf returns 0 for a missing state, which is why the clock is carried over further
            // down only when evolvedTick > 0.
            long evolvedTick = -1;
            string evolvedSize = null;
            // Only an existing built-in deed is checked. Its founding layout is generated again
            // from the saved WorldSeed and compared by meaning with the saved one. On a difference
            // the new layout is stored, and the saved vale state is cleared so that it is founded
            // afresh.
            if (!created && ValeDeeds.IsBuiltIn(deed))
            {
                string fresh = FoundingLayout(deed, _hrow.WorldSeed);
                string saved = ArchiveStore.Gunzip(_hrow.LayoutGz);
                if (!SameLayout(saved, fresh))
                {
                    evolvedTick = TickOf(_hrow.ValeGz);
                    evolvedSize = SizeOf(saved) + " -> " + SizeOf(fresh);
                    if (succession && _hrow.ValeGz != null)
                    {
                        // keptAside records that the old state was already set aside, so the
                        // refound step below does not call KeepVale a second time.
                        _store.KeepVale(_hrow, "B20 the succession (its layout founded anew too, B18 v44)");
                        keptAside = true;
                    }
                    _hrow.LayoutGz = ArchiveStore.Gzip(fresh);
                    _hrow.ValeGz = null;
                    _hrow.ValeSha = null;
                }
            }

            // A layout problem only raises a banner, and the open goes on with whatever Parse
            // returned. _W and _terrain must exist before BuildMarks and the grid use them.
            _layout = ValeLayoutJson.Parse(ArchiveStore.Gunzip(_hrow.LayoutGz), out string layoutProblem);
            if (!string.IsNullOrEmpty(layoutProblem)) Banner("LAYOUT: " + layoutProblem);
            KitSet family = FamilyFor(_layout.Kit);
            _W = ValeMath.WorldOf(_layout);
            _terrain = new ValeMath.Terrain(_layout.Seed, _W, _layout.Env != null);
            byte[] grid = ValeGridBuilder.Build(_layout, _assets.Kits, 64);
            BuildMarks();

            // the vale's state: restored, or founded
            ValeShared vale = null;
            if (_hrow.ValeGz != null)
            {
                // An unreadable state is logged and leaves vale null, so it is founded anew below.
                try { vale = ValeShared.FromJson(ArchiveStore.Gunzip(_hrow.ValeGz)); }
                catch (Exception ex) { Debug.LogError("[VALE] vale state unreadable: " + ex.Message); }
                if (vale == null) Banner("THE VALE'S STATE WAS UNREADABLE -- its furniture was laid out afresh");
                // A restored vivarium that falls under the succession has its body, mind and form
                // flags all forced on.
                if (vale != null && vale.Vivarium && succession) vale.BodyVale = vale.MindVale = vale.FormVale = true;
            }
            // A vale is refounded when the succession applies and there is either no state or a
            // state that is not a vivarium. For example, a saved classic vale opened with the
            // species slot set is set aside here, and its tick is kept in oldTick.
            bool refound = succession && (vale == null || !vale.Vivarium);
            long oldTick = vale != null ? vale.Tick : 0L;
            if (refound && vale != null)
            {
                if (!keptAside && _hrow.ValeGz != null) _store.KeepVale(_hrow, "B20 the succession");
                Debug.Log("[VALE] THE SUCCESSION: " + deed + " is founded anew as a species vale (the classic vale kept aside), its clock going on from tick " + oldTick + " -- its residents arrive as the species");
                vale = null;
            }
            bool founded = vale == null;
            // Found receives a copy of _marks, so later changes to _marks do not reach the founded
            // state.
            if (vale == null) vale = ValeShared.Found(_hrow.WorldSeed, _W.Span, grid, new List<WorldMark>(_marks));
            // An evolved layout continues from the old clock. A refound vale then takes oldTick if
            // that is later than its own tick.
            if (evolvedTick > 0) vale.Tick = evolvedTick;
            if (refound)
            {
                if (oldTick > vale.Tick) vale.Tick = oldTick;
                Sim operated = null;
                foreach (var p in lives)
                    if (Identity.IsSpecies(p.Value)) { operated = p.Value; break; }
                // The first species life among the residents drives FoundOperated at scale 4. With
                // no such life, ValeSpecies.World founds the vale at scale 4 with every kind flag
                // set and Operated true.
                if (operated != null) ValeSpecies.FoundOperated(vale, 4, operated);
                else
                {
                    ValeSpecies.World(vale, 4);
                    vale.BodyVale = vale.MindVale = vale.FormVale = true;
                    vale.Operated = true;
                }
                Debug.Log("[VALE] THE SUCCESSION: the operator's species vale (vivarium, life scale " + vale.LifeScale + ", body " + vale.BodyVale + " mind " + vale.MindVale + " form " + vale.FormVale + ")");
            }
            // evolvedSize is set only alongside TickOf, so evolvedTick is 0 or more here. Math.Max
            // keeps the logged tick from going below 0.
            if (evolvedSize != null)
                Debug.Log("[VALE] THE VALE EVOLVES: " + deed + " is founded anew from today's layout (" + evolvedSize + "), its clock going on from tick " + Math.Max(0L, evolvedTick) + " -- its residents move in");

            // the ground and the scenery's footprint
            Ground.Build(vale, ValeRunner.GroundOf(_layout, _W));
            Debug.Log("[VALE] " + Ground.Describe(vale));
            // When a ground was built, terrain height samples Ground.Y in unit space. The lambda
            // captures this open's vale and _W in locals, so a later Open that reassigns those
            // fields does not change what this height function reads.
            if (vale.Ground != null)
            {
                ValeShared groundVale = vale;
                ValeWorld world = _W;
                _terrain.Height = (x, z) =>
                {
                    ValeSpace.WorldToUnit(world, x, z, out double u, out double v);
                    return Ground.Y(groundVale, u, v);
                };
            }
            var sceneryKinds = new List<string>();
            PhysTune phys = _layout.Phys ?? new PhysTune();
            // FootDiscs fills sceneryKinds while it returns the discs. A layout without Phys falls
            // back to a default PhysTune for the buddy radius and the deflect passes.
            World2DFoot.SetScenery(vale, ValeGridBuilder.FootDiscs(_layout, _assets.Kits, sceneryKinds), sceneryKinds, phys.BuddyR, phys.DeflectPasses);
            // Pockets are closed only on a fresh founding; a restored vale keeps its cells as
            // saved.
            if (founded)
            {
                int closed = World2DFoot.ClosePockets(vale);
                if (closed > 0) Debug.Log("[VALE] the founding closed " + closed + " pocket cell(s) no way reaches (nothing is founded where nobody can walk)");
            }

            // the runner and its residents
            _run = new ValeRunner(vale);
            // A showcase runner is view-only, its refused actions go to ShowcaseNo, and it has no
            // store, so nothing it does is persisted.
            if (_showcase)
            {
                _run.ViewOnly = true;
                _run.Refused += ShowcaseNo;
            }
            _run.Died += OnDied;
            _run.SetAside += OnSetAside;
            _run.Store = _showcase ? null : _store;
            _run.AdultCap = RosterCap;
            _run.Born += OnBorn;
            _run.Gone += OnGone;
            if (!_showcase)
            {
                ArchiveStore store = _store;
                // The lambda captures the local store, so it keeps using this open's archive even
                // if _store changes.
                _run.EnsureSpecies = (r, l) => Succession.Ensure(store, r, l);
            }
            // A birth witness is attached only outside the showcase, and only when the store
            // reports that it is online.
            if (!_showcase && _store != null && _store.IsOnline) vale.Witness = Nexus.BirthWitnessFor(_store);
            _echoT.Clear();
            int returned = 0;
            foreach (var p in lives)
            {
                EntityRow resident = p.Key;
                Sim life = p.Value;
                // A vale holds one kind of life. Any resident whose kind differs from _run.Species
                // is counted as returned, and outside the showcase its row is marked archived. A
                // failed update is logged, and the loop goes on.
                if (Identity.IsSpecies(life) != _run.Species)
                {
                    Debug.LogWarning("[VALE] roster: " + resident.Id.Substring(0, 12) + " " + resident.Name + " is " + (Identity.IsSpecies(life) ? "a species life" : "a classic life") + " -- A VALE HAS ONE SPECIES: it returns to the archive");
                    if (!_showcase)
                    {
                        resident.Status = "archived";
                        try { _store.Update(resident); }
                        catch (Exception ex) { Debug.LogError("[VALE] roster: the row " + resident.Id.Substring(0, 12) + " not updated: " + ex.Message); }
                    }
                    returned++;
                }
                else
                {
                    try
                    {
                        // After a changed layout or a refound, residents arrive on a spiral around
                        // the middle of the vale instead of where they were saved. The angle step
                        // is about the golden angle in radians, and the vertical spread is scaled
                        // by 0.7. For example, n=0 gives (0.55, 0.5), and n=1 gives radius 0.08
                        // and about (0.441, 0.538). A refound vale then moves each point to an
                        // open cell nearby.
                        if (evolvedSize != null || refound)
                        {
                            int n = _run.Residents.Count;
                            double angle = n * 2.39996;
                            double radius = 0.05 + 0.03 * n;
                            double x = 0.5 + Math.Cos(angle) * radius;
                            double y = 0.5 + Math.Sin(angle) * radius * 0.7;
                            if (refound) OpenCellNear(ref x, ref y);
                            _run.Arrive(resident, life, x, y, 0);
                        }
                        else _run.Restore(resident, life);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Only InvalidOperationException is caught, so one resident that cannot
                        // join is logged and skipped while the others still join.
                        Debug.LogWarning("[VALE] roster: " + resident.Id.Substring(0, 12) + " " + resident.Name + " did not join -- " + ex.Message);
                    }
                }
            }
            if (returned > 0)
                Banner("A VALE HAS ONE SPECIES - " + returned + (returned == 1 ? " BUDDY" : " BUDDIES") + " OF THE OTHER KIND RETURNED TO THE ARCHIVE");
            // A species vale turns on the mind and form flags when any resident carries that
            // genome. An empty vale turns on all three flags, and a refound vale is seeded with
            // germs.
            if (_run.Species)
            {
                foreach (Sim s in _run.Vale.Residents)
                {
                    if (MindGenome.Is(s)) _run.Vale.MindVale = true;
                    if (FormGenome.Is(s)) _run.Vale.FormVale = true;
                }
                if (_run.Vale.Residents.Count == 0) _run.Vale.BodyVale = _run.Vale.MindVale = _run.Vale.FormVale = true;
                if (refound) ValeSpecies.FoundGerms(_run.Vale);
            }
            if (_showcase) ShowcaseArrive();
            _run.Marks(new List<WorldMark>(_marks));
            _run.Daylight(DayLevel() * 255d);
            // Residents saved in mid-air are set down before any view is built.
            int setDown = _run.SetDownAllNow();
            if (setDown > 0) Debug.Log("[VALE] set down " + setDown + " resident(s) found in the air at open");
            // Held is read before DropNow, so the log names the object the save had in the hand. A
            // Held of 0 or more after a failed drop means the object is still held.
            int held = _run.Vale.Held;
            if (_run.DropNow())
                Debug.Log("[VALE] the hand let go of object " + held + " a save held -- at open (STB-12: a held dispenser was dead to the residents)");
            else if (_run.Vale.Held >= 0)
                Debug.LogWarning("[VALE] a save left object " + _run.Vale.Held + " in the hand and no living resident can let it go -- it drops at the next pause / leave with a resident (STB-12)");
            int grown = _run.EnsurePantry();
            if (grown > 0) Debug.Log("[VALE] the pantry grew by " + grown + " (" + _run.Residents.Count + " residents)");

            // the society, the wilds, the hearth and the craft keep clear of the marks, the heart and the water
            List<double[]> avoid = ValeSlots.Avoid(_layout, _W, MarkPairs());
            double[] heart = HeartHint();
            double[] pond = PondHint();
            double[] heartRing = null, pondRing = null;
            Hearth.GroundCircles(heart, pond, ref heartRing, ref pondRing);
            // Things are moved out of the heart and the water only while the vale has no
            // Structures yet.
            if (_run.Vale.Structures == null)
            {
                int moved = Hearth.KeepGround(_run.Vale, heart, pond);
                if (moved > 0) Debug.Log("[VALE] the designed ground kept: " + moved + " thing(s) moved out of the heart / the water at the founding");
            }
            var societyAvoid = new List<double[]>(avoid);
            var wildsAvoid = new List<double[]>(avoid);
            if (heartRing != null)
            {
                societyAvoid.Add(heartRing);
                wildsAvoid.Add(heartRing);
            }
            if (pondRing != null) societyAvoid.Add(pondRing);
            _run.EnsureSociety(societyAvoid, SlotHints());
            _run.EnsureWilds(_hrow.Theme, wildsAvoid, pond);
            _run.EnsureHearth(avoid, heart);
            _run.EnsureCraft();

            // what is drawn
            _stage = new ValeStage(_world, _assets.Kits);
            _stage.SetFamily(family);
            _stage.Fx = LookFx();
            string layoutDeed = LayoutDeed(deed);
            // Footpaths and streams are hidden only for the small, vale and showcase layouts, only
            // when wilds exist, and only when the UI flag is on.
            bool tidy = (layoutDeed == "small" || layoutDeed == "vale" || layoutDeed == SHOWCASE_LAYOUT)
                && _run.Vale.Wilds != null && UiLayout.KB(UiSchema.ValeWildsTidy);
            _stage.HideKinds = tidy ? new HashSet<string> { "footpath", "stream" } : null;
            _todT = TodNow();
            // GroundHeight and GiantKit are set before Build, which draws the layout at the
            // current time of day.
            _stage.GroundHeight = _terrain.Height;
            _stage.GiantKit = _assets.Craft;
            _stage.Build(_layout, _todT);
            _stage.SetTier(TierPref());
            _objects = new ObjectsView(_world, _assets.Kits);
            _fx = new TouchFx(_world);
            _markPts.Clear();
            foreach (WorldMark m in _marks) _markPts.Add(ResidentView.UnitToUnity(_W, _terrain, m.X, m.Y));
            _fx.SetMarks(_markPts);
            // Hand, gift, carry, tour, dispenser, sheet and speed state are reset here, so nothing
            // carries over from a deed opened earlier.
            _heldIdx = -1;
            _giftPending = false;
            _carry = null;
            _tour = -1;
            _dispOpen = false;
            _sheet = Sheet.None;
            _bubs.Clear();
            _run.Speed = 1d;
            _openT = 0f;
            // A failed sound prewarm is only logged.
            try { Sfx.Prewarm(new[] { "settle", "swish", "tap", "click", "tick", "confirm", "heal", "coin", "lock", "toggle", "status", "error" }); }
            catch (Exception ex) { Debug.Log("[VALE] prewarm: " + ex.Message); }
            // Views left from an earlier open are disposed, and then one view is built for each
            // runner resident, in index order.
            foreach (ResidentView view in _views) view.Dispose();
            BuryClear();
            _views.Clear();
            ResidentView.PrewarmSpecies(_run.Residents);
            for (int i = 0; i < _run.Residents.Count; i++) _views.Add(new ResidentView(_run.Residents[i], i, _kit, _tune, _world));
            _motesN = -1;
            PrimeWatch();
            PlayOpen();
            BuildOpen();
            WildsOpen();
            HearthOpen();
            CraftOpen();
            CrittersOpen();

            // an invited resident, then what was asked to be placed
            int invited = -1;
            // Any pending invite is taken, so it is consumed even when its row is missing. Invite
            // returns the guest's view index, or a value the bounds check below rejects.
            string inviteId = ValeInvite.Take();
            EntityRow guest = inviteId != null ? _store.Get(inviteId) : null;
            if (guest != null) invited = Invite(guest);
            _sel = -1;
            _follow = false;
            CfReset();
            ResetView();
            HomeView();
            if (invited >= 0 && invited < _views.Count)
            {
                Select(invited);
                CfOpenClose(invited);
            }
            else if (!CfOpenOn() && PS("vale_thought", "hidden") == "shown" && _views.Count > 0) Select(0);
            if (_showcase) ShowcaseOpen();
            // A pending place request is taken even in the showcase, where it is dropped. A
            // "blueprint:" prefix starts placing the rest of the string; any other request opens
            // the give sheet.
            string place = ValePlace.Take();
            if (place != null && !_showcase)
            {
                if (place.StartsWith("blueprint:", StringComparison.Ordinal)) BeginPlacing(place.Substring("blueprint:".Length));
                else
                {
                    _sheet = Sheet.Give;
                    ValeFeel.Sheet();
                }
            }
            CfLeftForget();
            NoteFounded(deed);
            // savedAt is read before this Save runs. For an existing row saved 90 000 ms earlier,
            // the catch-up gets 90 seconds; a new row or a zero SavedAt gets none.
            long savedAt = _hrow != null ? _hrow.SavedAt : 0L;
            Save(created ? "created" : "opened", false);
            if (!created && savedAt > 0L)
                StartCatchUp((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - savedAt) / 1000d, "open");
            Debug.Log("[VALE] open " + deed + " (" + _hrow.Theme + ") residents " + _run.Residents.Count + " span " + _W.Span.ToString("0")
                + " draws " + _stage.DrawCalls + " tris " + _stage.Triangles + " in " + ((Time.realtimeSinceStartup - openStart) * 1000f).ToString("0") + " ms");
            // A full collection runs after the open, and the heap is logged before and after in
            // whole megabytes (shifted right by 20 bits).
            long heap = GC.GetTotalMemory(false);
            float gcStart = Time.realtimeSinceStartup;
            GC.Collect();
            Debug.Log("[VALE] open gc: heap " + (heap >> 20) + " -> " + (GC.GetTotalMemory(false) >> 20) + " MB in " + ((Time.realtimeSinceStartup - gcStart) * 1000f).ToString("0") + " ms");
            _openMarked = false;
        }

        /// <summary>
        /// Tears down the open deed. The catch-up is stopped, any running save is joined, the hand
        /// lets go and the picture and watch are captured, all before Save(why), so the save sees a
        /// settled vale. Only then are the views, the feature closers and the drawn objects
        /// disposed. Setting _run to null makes any later Close return at once.
        /// </summary>
        void Close(string why)
        {
            if (_run == null) return;
            StopCatchUp();
            JoinSave();
            LetGoNow();
            CaptureDeedPicture();
            CfWatchPersist();
            CfLeft();
            Save(why);
            foreach (ResidentView view in _views) view.Dispose();
            BuryClear();
            _views.Clear();
            PlayClose();
            BuildClose();
            CrittersClose();
            CraftClose();
            HearthClose();
            WildsClose();
            if (_objects != null) { _objects.Dispose(); _objects = null; }
            if (_fx != null) { _fx.Dispose(); _fx = null; }
            if (_stage != null) { _stage.Dispose(); _stage = null; }
            _run = null;
        }

        // -- the layout's hints, in unit space -------------------------------------
        List<KeyValuePair<string, double[]>> SlotHints()
        {
            // Returns null when there are no slots. Null entries are skipped, and a null blueprint
            // becomes "". Each position is turned from world X/Z into unit space.
            if (_layout == null || _layout.Slots == null || _layout.Slots.Count == 0) return null;
            var hints = new List<KeyValuePair<string, double[]>>(_layout.Slots.Count);
            foreach (SlotHint slot in _layout.Slots)
            {
                if (slot == null) continue;
                ValeSpace.WorldToUnit(_W, slot.X, slot.Z, out double u, out double v);
                hints.Add(new KeyValuePair<string, double[]>(slot.Bp ?? "", new[] { u, v }));
            }
            return hints;
        }

        double[] PondHint()
        {
            // Needs at least three values. The first two are converted to unit space, and the
            // third is passed through as it is.
            double[] pond = _layout != null ? _layout.Pond : null;
            if (pond == null || pond.Length < 3) return null;
            ValeSpace.WorldToUnit(_W, pond[0], pond[1], out double u, out double v);
            return new[] { u, v, pond[2] };
        }

        double[] HeartHint()
        {
            // Needs at least two values, which are converted to unit space. A missing heart gives
            // null.
            double[] heart = _layout != null ? _layout.Heart : null;
            if (heart == null || heart.Length < 2) return null;
            ValeSpace.WorldToUnit(_W, heart[0], heart[1], out double u, out double v);
            return new[] { u, v };
        }

        // -- the founding ------------------------------------------------------------
        static bool SameLayout(string a, string b)
        {
            // Identical text matches at once. Otherwise both sides, with null read as "", are
            // parsed and serialised again, so that differences in formatting alone do not count as
            // a change.
            if (a == b) return true;
            return ValeLayoutJson.ToJson(ValeLayoutJson.Parse(a ?? "", out _)) == ValeLayoutJson.ToJson(ValeLayoutJson.Parse(b ?? "", out _));
        }

        /// <summary>
        /// Reads only the tick from a saved state. A null or unreadable state gives 0 and is logged
        /// without being thrown.
        /// </summary>
        static long TickOf(byte[] valeGz)
        {
            if (valeGz == null) return 0L;
            try
            {
                ValeShared vale = ValeShared.FromJson(ArchiveStore.Gunzip(valeGz));
                return vale != null ? vale.Tick : 0L;
            }
            catch (Exception ex)
            {
                Debug.LogError("[VALE] THE SAVED VALE COULD NOT BE READ (" + ex.GetType().Name + ": " + ex.Message + ") -- the vale founded anew counts its clock from 0; the saved vale is left as it is");
                return 0L;
            }
        }

        /// <summary>
        /// Gives the terrain's width by depth, for example "120 x 80", or "?" when the layout has
        /// no terrain env.
        /// </summary>
        static string SizeOf(string layout)
        {
            ValeLayout parsed = ValeLayoutJson.Parse(layout ?? "", out _);
            TerrainEnv terrain = parsed != null && parsed.Env != null ? parsed.Env.Terrain : null;
            if (terrain == null) return "?";
            return terrain.W.ToString("0") + " x " + terrain.D.ToString("0");
        }

        /// <summary>
        /// Rebuilds _marks and _markNames together from the current _layout and _W, so both must be
        /// set first.
        /// </summary>
        void BuildMarks()
        {
            _marks.Clear();
            _markNames.Clear();
            _marks.AddRange(ValeMarks.Of(_layout, _W, _markNames));
        }

        /// <summary>
        /// The "preview" deed uses the dev preview text. Built-in deeds are generated from the seed
        /// unless they are authored, in which case their stored layout text is used. Published
        /// deeds must be in DeedText, or this throws with the recorded problem. Authored published
        /// text is returned as it stands; anything else is parsed as a theme, its problems are
        /// logged, and a layout is generated from it.
        /// </summary>
        string FoundingLayout(string deed, string seed)
        {
            if (deed == "preview") return DevPreviewText();
            if (ValeDeeds.IsBuiltIn(deed))
            {
                if (!ValeDeeds.IsAuthored(deed)) return ValeLayoutJson.ToJson(ValeGen.Generate(seed, deed));
                return _assets.LayoutText[deed];
            }
            if (!_assets.DeedText.TryGetValue(deed ?? "", out string text))
            {
                _assets.DeedProblem.TryGetValue(deed ?? "", out string problem);
                throw new InvalidOperationException("the deed " + deed + " cannot be founded: " + (problem ?? "it is not in this build's catalogue"));
            }
            if (ValeDeeds.IsAuthored(deed)) return text;
            ThemeSpec theme = ValeThemeJson.Parse(text, out string themeProblem);
            if (!string.IsNullOrEmpty(themeProblem))
                Debug.LogError("[VALE] the theme of the published deed " + deed + " (" + ValeDeeds.File(deed) + "): " + themeProblem);
            return ValeLayoutJson.ToJson(ValeGen.Generate(seed, theme));
        }

        /// <summary>
        /// An empty kit or "base" means the base kit and gives null. A dev preview family is tried
        /// before ValeAssets. A family that fails to load is logged and shown in a banner, and the
        /// base kit draws the vale.
        /// </summary>
        KitSet FamilyFor(string kit)
        {
            if (string.IsNullOrEmpty(kit) || kit == "base") return null;
            KitSet family = DevPreviewFamily(kit) ?? ValeAssets.Family(kit);
            if (family != null)
            {
                Debug.Log("[VALE] the scenery is drawn from the kit family " + kit + " (" + family.Pieces.Count + " pieces)");
                return family;
            }
            string why = ValeAssets.FamilyWhy(kit) ?? "it was not loaded";
            Debug.LogError("[VALE] the layout names the kit family " + kit + " -- NOT LOADED (" + why + "): the base kit draws this vale");
            Banner("THE KIT FAMILY " + kit.ToUpperInvariant() + " DID NOT LOAD - THE BASE KIT DRAWS THIS VALE");
            return null;
        }

        /// <summary>
        /// "preview" takes its kit from the dev preview; every other deed asks ValeDeeds.
        /// </summary>
        string KitOfDeed(string deed) => deed == "preview" ? DevPreviewKit() : ValeDeeds.Kit(deed);
    }
}
