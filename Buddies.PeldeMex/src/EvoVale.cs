/*
 * Builds a home from content files or a generated layout, founds a shared world on it, adds later
 * arrivals, and writes and resumes checkpoints. Load converts the layout's pond, hearth, slots,
 * landmarks and ground from world units into the 0..1 unit square and keeps them on an EvoHome.
 * Found copies those values before giving them to the world, so one home can found several worlds.
 * Founding runs in a fixed order: world, ground and scenery, founders, marks, keep-clear circles,
 * optional layers, then light. LoadCheckpoint reads meta.txt, rebuilds the home with Load,
 * re-places its scenery with Derived and relinks each saved resident.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using Buddies.Habitat.Kit;
using Buddies.Evolution.Organism;

namespace Buddies.PeldeMex {
    public static class EvoVale {
        /// <summary>
        /// Fixes the number format for the tick and counts written to and parsed from meta.txt,
        /// whatever the machine's culture.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and writes each byte as two lowercase hex digits,
        /// giving a 64-character string that serves as a seed throughout this class.
        /// </summary>
        public static string Sha256Hex(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                return string.Concat(b.Select(x => x.ToString("x2")));
            }
        }

        // The 60 golden seeds plus the probe names.
        public static List<string> GoldenSeeds()
        {
            // Returns 64 seeds in a fixed order: hashes of "BUDDIES_GOLDEN|0" through
            // "BUDDIES_GOLDEN|59", then the hashes of the four names.
            var l = new List<string>();
            for (int k = 0; k < 60; k++) l.Add(Sha256Hex("BUDDIES_GOLDEN|" + k));
            foreach (var n in new[] { "aurora-7", "ember-5", "glacier-14", "harbor-2" }) l.Add(Sha256Hex(n));
            return l;
        }

        /// <summary>Load a home. <paramref name="deed"/> is an authored layout ("vale"/"small"/"grand")
        /// or any other name, for which a layout is generated.</summary>
        public static EvoHome Load(string folder, string deed)
        {
            var errs = new List<string>();
            var kits = ValeContent.LoadKits(folder, errs);
            ValeLayout lay;
            // Only these three names read an authored layout; every other deed, including the
            // themed ones in DEEDS, gets a generated layout seeded by the hash of "homeprobe|"
            // plus the deed.
            if (deed is "vale" or "small" or "grand") lay = ValeContent.LoadAuthoredLayout(folder, deed, errs);
            else lay = ValeGen.Generate(Sha256Hex("homeprobe|" + deed), deed);
            var W = ValeMath.WorldOf(lay);
            var h = new EvoHome { Deed = deed, L = lay, W = W,
                Grid = ValeGridBuilder.Build(lay, kits, 64) };
            var names = new List<string>();
            // FootDiscs fills names as it builds the discs, and the two lists are kept side by
            // side on the home.
            h.Foot = ValeGridBuilder.FootDiscs(lay, kits, names);
            h.FootNames = names;
            // A layout without physics settings gets a default PhysTune.
            h.Tune = lay.Phys ?? new PhysTune();
            // Marks come first because Avoid below takes their positions as points.
            h.Marks = BuildMarks(lay, W);
            h.PondHint = PondHintOf(lay, W);
            h.HeartHint = HeartHintOf(lay, W);
            h.SlotHints = SlotHintsOf(lay, W);
            h.Avoid = ValeSlots.Avoid(lay, W, h.Marks.Select(m => new[] { m.X, m.Y }).ToList());
            h.Ground = GroundOf(lay, W);
            h.Theme = ThemeOf(deed);
            return h;
        }

        /// <summary>Found the household on a home with the default (Mind) founders.</summary>
        public static ValeShared Found(EvoHome h, IList<string> seeds, int lifeScale, string layers, string tag)
            => Found(h, seeds, lifeScale, layers, tag, EvoFounders.Mind);

        /// <summary>Found with the given founder variant; every variant but E0 founds a vivarium.</summary>
        public static ValeShared Found(EvoHome h, IList<string> seeds, int lifeScale, string layers,
                                       string tag, EvoFounders founders)
            => Found(h, seeds, lifeScale, layers, tag,
                     s => NewFounder(s, founders), founders != EvoFounders.E0);

        /// <summary>Create one founder: E0 is a plain sim, every other variant a diploid founder.</summary>
        public static Sim NewFounder(string seed, EvoFounders founders)
        {
            // Form passes true, true, true; Body passes true, false; Mind passes true, true; any
            // other non-E0 variant passes false, false.
            if (founders == EvoFounders.Form) return DiploidLife.NewFounder(seed, true, true, true);
            if (founders == EvoFounders.E0) return Sim.Create(seed);
            return DiploidLife.NewFounder(seed, founders == EvoFounders.Body || founders == EvoFounders.Mind,
                                          founders == EvoFounders.Mind);
        }

        /// <param name="newLife">How each founder's sim comes to be.</param>
        public static ValeShared Found(EvoHome h, IList<string> seeds, int lifeScale, string layers,
                                       string tag, Func<string, Sim> newLife)
            => Found(h, seeds, lifeScale, layers, tag, newLife, false);

        /// <summary>
        /// Read once when the class initialises; only the exact value "off" turns founding germs
        /// off.
        /// </summary>
        public static bool FoundGerms = System.Environment.GetEnvironmentVariable("B19_GERMS") != "off";

        /// <summary>When set, founders arrive as children and are not staged as adolescents.</summary>
        public static bool FoundBabies = System.Environment.GetEnvironmentVariable("B19_FOUND") == "baby";

        /// <summary>Stage a bodied founder at adolescence.</summary>
        public static void AsFounder(Sim sim)
        {
            // Does nothing in baby mode, for a null or bodiless sim, or for a lifespan of zero or
            // less.
            if (FoundBabies || sim == null || !Buddies.Evolution.Organism.Body.IsBody(sim) || sim.Lifespan <= 0) return;
            int stages = Norvanor.LIFE_STAGES.Length - 1;
            // Integer ceiling of 2·lifespan/stages. For example, with five life stages (stages =
            // 4) and lifespan 1000: (2000 + 3) / 4 = 500.
            long target = (sim.Lifespan * 2L + stages - 1) / stages;          // ceil(2*lifespan/stages)
            Buddies.Evolution.Organism.Body.SetAge(sim, target);
            sim.LifeStageIdx = 2;
            Step.LogLife(sim, "lifeEvent", "founded an adolescent");
        }

        /// <summary>
        /// The full founding. The vivarium flag decides whether the world gets species rules,
        /// whether founders are staged as adolescents and linked on arrival, and whether germs can
        /// be seeded. The grid and marks are copied, so the home itself is not altered.
        /// </summary>
        public static ValeShared Found(EvoHome h, IList<string> seeds, int lifeScale, string layers,
                                       string tag, Func<string, Sim> newLife, bool vivarium)
        {
            // 1. The world itself.
            var v = ValeShared.Found(Sha256Hex("BUDDIES_VALE_V1|" + tag + "|vale"),
                                     h.W.Span, (byte[])h.Grid.Clone(), new List<WorldMark>(h.Marks));
            if (vivarium) ValeSpecies.World(v, lifeScale);
            bool bodyVale = false;

            // 2. Ground and scenery, then the founders, with every layer optional.
            if (layers.Contains("g") && h.Ground != null) Ground.Build(v, h.Ground);
            World2DFoot.SetScenery(v, Copy(h.Foot), new List<string>(h.FootNames), h.Tune.BuddyR, h.Tune.DeflectPasses);
            World2DFoot.ClosePockets(v);

            for (int i = 0; i < seeds.Count; i++)
            {
                var sim = newLife(seeds[i]);
                // The first founder sets the vivarium's format, and bodyVale is read only after
                // that.
                if (i == 0 & vivarium) { ValeSpecies.FormatOf(v, sim); bodyVale = v.BodyVale; }
                // Ten single steps, each returning the sim that is kept. Lifespan is set only
                // after this warm-up.
                for (int r = 0; r < 10; r++) sim = Step.Run(sim, 1);          // the warm-up
                sim.Lifespan = Sim.LifespanFromGenome(sim.Genome) * lifeScale;
                if (vivarium) AsFounder(sim);
                // Spiral placement: founder i sits at angle i·2.39996 rad and radius 0.06 +
                // 0.035·i, squashed to 0.7 in y. Founder 0 lands at (0.56, 0.5); founder 2 at
                // radius 0.13.
                double ang = i * 2.39996, rad = 0.06 + 0.035 * i;
                double ux = 0.5 + Math.Cos(ang) * rad, uy = 0.5 + Math.Sin(ang) * rad * 0.7;
                // Snaps the spot to the centre of the nearest free grid cell, so no founder starts
                // on a blocked cell.
                OpenCellNear(v.Grid, v.GridN, ref ux, ref uy);
                ValeShared.Attach(sim, v, ux, uy);
                // The Contains check keeps each sim listed once, whatever Attach did.
                if (!v.Residents.Contains(sim)) v.Residents.Add(sim);
                if (vivarium) Link.Arrived(v, sim, 0);
            }

            // The home's marks onto everyone in it.
            foreach (var res in v.Residents) Doors2D.SetMarks2(res, new List<WorldMark>(h.Marks));

            // 3. The circles the communal things must keep clear of.
            var avoid = Copy(h.Avoid);
            // The hints are cloned so the circles built from them don't share arrays with the
            // home.
            double[] hearth = h.HeartHint == null ? null : (double[])h.HeartHint.Clone();
            double[] pond = h.PondHint == null ? null : (double[])h.PondHint.Clone();
            double[] hCirc = null, pCirc = null;
            // Fills hCirc and pCirc from the hearth and pond hints; either can stay null.
            Hearth.GroundCircles(hearth, pond, ref hCirc, ref pCirc);
            // Ground is reserved for hearth and pond only when the world has no structures yet.
            if (v.Structures == null) Hearth.KeepGround(v, hearth, pond);
            // Wilds gets the hearth circle but not the pond circle, since it receives the pond
            // separately. Structures get both circles in allCircles.
            var decCircles = Copy(avoid);                  // the wilds treats the decorations as structure
            var allCircles = Copy(avoid);
            if (hCirc != null) { allCircles.Add(hCirc); decCircles.Add((double[])hCirc.Clone()); }
            if (pCirc != null) allCircles.Add(pCirc);

            // 4. The rest of the world: structures, wilds, hearth, craft.
            if (layers.Contains("s")) World2DBuild.EnsureStructures(v, allCircles, Hints(h.SlotHints));
            if (layers.Contains("w")) Wilds.Ensure(v, h.Theme, decCircles, pond);
            if (layers.Contains("h")) Hearth.Ensure(v, avoid, hearth);
            if (layers.Contains("c")) Craft.Ensure(v);
            // Germs are seeded only when the first founder made this a body vale and the germ
            // switch is on.
            if (bodyVale && FoundGerms) ValeSpecies.FoundGerms(v);

            // 5. New worlds open with candles.
            SetLight(v, 200.0);
            return v;
        }

        /// <summary>
        /// Returns null for a missing or non-vivarium world, an empty seed, or a refused arrival.
        /// The new life is built with the world's body, mind and form modes so it matches the
        /// founders. Lifespan is scaled by at least 1.
        /// </summary>
        public static Sim AddWanderer(ValeShared v, string seed)
        {
            if (v == null || !v.Vivarium || string.IsNullOrEmpty(seed)) return null;
            Sim sim = DiploidLife.NewFounder(seed, v.BodyVale, v.MindVale, v.FormVale);
            DiploidLife.FirstExecution(sim);
            sim.Lifespan = Sim.LifespanFromGenome(sim.Genome) * Math.Max(1, v.LifeScale);
            AsFounder(sim);
            // Kind 1 marks a later arrival; founders are linked with kind 0 instead.
            if (!Arrive(v, sim, 1)) return null;
            if (v.BodyVale && FoundGerms) GermEnv.Carry(v, sim);
            return sim;
        }

        /// <summary>A life joining a founded vivarium; it arrives through <see cref="Arrive"/> as a
        /// wanderer does.</summary>
        public static bool Immigrate(ValeShared v, Sim sim)
            => v != null && sim != null && v.Vivarium && Arrive(v, sim, 1);

        // One arrival: refused if the species says so, otherwise placed on a spot derived from the seed.
        private static bool Arrive(ValeShared v, Sim sim, int kind)
        {
            var why = ValeSpecies.Refusal(v, sim);
            if (why != null) { v.Trace(why); return false; }
            // FNV-1a over the seed's UTF-16 chars; a null seed hashes as no chars at all.
            uint hh = 2166136261u;                                  // FNV-1a of the seed string
            foreach (char c in sim.GenomeSeed ?? "") { hh ^= c; hh *= 16777619u; }
            // hh % 3600 picks the angle in tenths of a degree on a circle of radius 0.4 about the
            // centre, with no y squash. For example, a remainder of 900 gives π/2 and the spot
            // (0.5, 0.9) before snapping.
            double ang = (hh % 3600U) / 3600.0 * 2 * Math.PI, rr = 0.4;
            double ux = 0.5 + Math.Cos(ang) * rr, uy = 0.5 + Math.Sin(ang) * rr;
            OpenCellNear(v.Grid, v.GridN, ref ux, ref uy);
            return ValeSpecies.Arrive(v, sim, kind, ux, uy);
        }

        public static void SetLight(ValeShared v, double level)
        {
            // Daylight is set on each resident as well as on the world as a whole.
            foreach (var s in v.Residents) Doors.SetDaylight(s, level);
            Doors2D.SetValeLight(v, level);
        }
        /// <summary>Re-place a world's derived scenery from its home.</summary>
        public static void Derived(ValeShared v, EvoHome h)
        {
            // Rebuilds the ground only when the home has one, then re-places copies of the scenery
            // discs and names with the home's tuning.
            if (h.Ground != null) Ground.Build(v, h.Ground);
            World2DFoot.SetScenery(v, Copy(h.Foot), new List<string>(h.FootNames), h.Tune.BuddyR, h.Tune.DeflectPasses);
        }

        /// <summary>Write the world (vale.json), each resident and meta.txt into a checkpoint folder.</summary>
        public static void SaveCheckpoint(ValeShared v, string dir, string deed, int lifeScale, string note)
        {
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "vale.json"), v.ToJson());
            // Residents are numbered from 0 in list order, which is the order LoadCheckpoint
            // relinks them.
            for (int i = 0; i < v.Residents.Count; i++)
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "resident-" + i + ".json"),
                    Serialize.ToJson(v.Residents[i]));
            // Deletes higher-numbered files left by an earlier save with more residents, stopping
            // at the first missing index. Previous 5, now 3: resident-3 and resident-4 go.
            for (int stale = v.Residents.Count; ; stale++)          // don't load the previous run's body
            {
                var p = System.IO.Path.Combine(dir, "resident-" + stale + ".json");
                if (!System.IO.File.Exists(p)) break;
                System.IO.File.Delete(p);
            }
            // One key=value per line, the format LoadCheckpoint splits on the first '='.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "meta.txt"),
                "deed=" + deed + "\nlifeScale=" + lifeScale + "\nresidents=" + v.Residents.Count
                + "\nvaleTick=" + v.Tick.ToString(IC)
                + "\nseeds=" + string.Join(",", v.Residents.Select(r => r.GenomeSeed).ToArray())
                + "\nnote=" + note + "\n");
            if (Measure.On)
            {
                var m = Measure.Take(v);
                if (m != null) {
                    // The trailing separator is trimmed so GetDirectoryName returns the
                    // checkpoint's parent, putting "measure" beside the checkpoint folder. A
                    // folder with no parent falls back to dir.
                    var mdir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(
                        System.IO.Path.GetFullPath(dir).TrimEnd('/', '\\')) ?? dir, "measure");
                    System.IO.Directory.CreateDirectory(mdir);
                    // The tick is zero-padded to 12 digits so the file names sort in tick order.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(mdir, "m-" + v.Tick.ToString("D12", IC) + ".tsv"), m);
                }
            }
        }

        /// <summary>
        /// The deeds a checkpoint may name. The last four map to themes 1 to 4 in ThemeOf; the
        /// others use theme 0.
        /// </summary>
        public static readonly string[] DEEDS = { "vale", "small", "grand", "abyssal", "crystal", "volcanic", "digital" };

        /// <summary>Resume a checkpoint. Returns null on a checkpoint that can't answer; the caller
        /// falls back.</summary>
        public static ValeShared LoadCheckpoint(string dir, string contentFolder, out EvoHome home,
                                                out int lifeScale, out string why)
        {
            // Defaults: no home, lifeScale 4, no reason. why is set on refusal and also on a
            // successful load that dropped duplicates.
            home = null; lifeScale = 4; why = null;
            var metaPath = System.IO.Path.Combine(dir, "meta.txt");
            var worldPath = System.IO.Path.Combine(dir, "vale.json");
            if (!System.IO.File.Exists(metaPath) || !System.IO.File.Exists(worldPath))
            { why = "not a checkpoint (no meta.txt / vale.json)"; return null; }

            var meta = new Dictionary<string, string>();
            // Splits each line at its first '='. Lines with no '=' or a leading '=' are ignored,
            // and a repeated key keeps its last value.
            foreach (var line in System.IO.File.ReadAllLines(metaPath))
            { int i = line.IndexOf('='); if (i > 0) meta[line.Substring(0, i)] = line.Substring(i + 1); }
            if (!meta.TryGetValue("deed", out var deed) || Array.IndexOf(DEEDS, deed) < 0)
            { why = "unknown deed in meta.txt"; return null; }
            // A missing or unparsable lifeScale, or one outside 1..64, leaves the default 4.
            if (meta.TryGetValue("lifeScale", out var ls) && int.TryParse(ls, NumberStyles.Integer, IC, out var lsv)
                && lsv >= 1 && lsv <= 64) lifeScale = lsv;

            home = Load(contentFolder, deed);
            // meta.txt records how many residents this checkpoint carried; a missing one is a refusal.
            int expected = -1;
            // expected stays -1 when the count is absent, and is reset to -1 when it doesn't
            // parse. With -1, files are read until the first missing index; otherwise exactly that
            // many must exist.
            if (meta.TryGetValue("residents", out var rs) && !int.TryParse(rs, NumberStyles.Integer, IC, out expected)) expected = -1;
            var v = ValeShared.FromJson(System.IO.File.ReadAllText(worldPath));
            Derived(v, home);
            var seen = new HashSet<string>();           // a shared id is a stale file's fingerprint
            int stale = 0;
            for (int i = 0; expected < 0 || i < expected; i++)
            {
                var rp = System.IO.Path.Combine(dir, "resident-" + i + ".json");
                if (!System.IO.File.Exists(rp))
                {
                    if (expected < 0) break;
                    why = "checkpoint incomplete: resident-" + i + ".json is missing (meta.txt counts "
                        + expected + ")"; return null;
                }
                var r = Serialize.FromJson(System.IO.File.ReadAllText(rp));
                // A file that deserialises to null is skipped, but still takes up its index.
                if (r == null) continue;
                // A later resident with a seed already seen is dropped and counted; residents with
                // empty seeds are never deduplicated.
                if (!string.IsNullOrEmpty(r.GenomeSeed) && !seen.Add(r.GenomeSeed)) { stale++; continue; }
                // Lifespan is recomputed from the genome and this load's lifeScale, overwriting
                // whatever the file held.
                r.Lifespan = Sim.LifespanFromGenome(r.Genome) * lifeScale;
                ValeShared.Relink(r, v);
            }
            if (stale > 0) why = stale + " duplicate " + (stale == 1 ? "life" : "lives")
                                 + " (the same id twice -- a checkpoint saved before the stale-file fix) left out";
            // The vivarium modes follow from the residents it carried.
            if (v.Vivarium && v.Residents.Any(r => Buddies.Evolution.Organism.Body.IsBody(r))) v.BodyVale = true;
            if (v.Vivarium && v.Residents.Any(r => MindGenome.Is(r))) v.MindVale = true;
            if (v.Vivarium && v.Residents.Any(r => FormGenome.Is(r))) v.FormVale = true;
            return v;
        }
        /// <summary>
        /// Unknown deeds and vale, small and grand all map to 0.
        /// </summary>
        public static int ThemeOf(string deed) => deed switch
        {
            "abyssal" => 1, "crystal" => 2, "volcanic" => 3, "digital" => 4,
            _ => 0,
        };

        // The layout's pond (x, z, r) in unit coordinates; null when the layout has none.
        static double[] PondHintOf(ValeLayout L, ValeWorld W)
        {
            var p = L.Pond;
            // Needs x, z and r; x and z are converted, and r is passed on unconverted.
            if (p == null || p.Length < 3) return null;
            ValeSpace.WorldToUnit(W, p[0], p[1], out var ux, out var uy);
            return new[] { ux, uy, p[2] };
        }
        // The layout's hearth spot in unit coordinates; null when the layout has none.
        static double[] HeartHintOf(ValeLayout L, ValeWorld W)
        {
            var p = L.Heart;
            if (p == null || p.Length < 2) return null;
            ValeSpace.WorldToUnit(W, p[0], p[1], out double ux, out double uy);
            return new[] { ux, uy };
        }
        // The layout's slots in unit coordinates, keyed by their blueprint.
        static List<KeyValuePair<string, double[]>> SlotHintsOf(ValeLayout L, ValeWorld W)
        {
            // Returns null rather than an empty list when there are no slots. Null slots are
            // skipped, and a missing blueprint becomes "".
            if (L.Slots == null || L.Slots.Count == 0) return null;
            var r = new List<KeyValuePair<string, double[]>>();
            foreach (var s in L.Slots)
            {
                if (s == null) continue;
                ValeSpace.WorldToUnit(W, s.X, s.Z, out double ux, out double uy);
                r.Add(new KeyValuePair<string, double[]>(s.Bp ?? "", new[] { ux, uy }));
            }
            return r;
        }

        // Up to 8 landmarks from the structural kinds, largest first, rounded and deduped at 0.08.
        static List<WorldMark> BuildMarks(ValeLayout L, ValeWorld W)
        {
            // Kind 1 for the tall landmark types, 0 for platforms and clusters; placements of
            // other types are ignored.
            var kind = new Dictionary<string, int> {
                {"arch",1},{"tower",1},{"monolith",1},{"totem",1},{"beacon",1},{"bigcrystal",1},
                {"crystaltree",1},{"datatree",1},{"platform",0},{"crystalcluster",0}
            };
            var cand = new List<KeyValuePair<double, double[]>>();  // (score, x, y, kind)
            foreach (var p in L.Placed)
            {
                if (!kind.TryGetValue(p.K, out var kn)) continue;
                // Placements with a height above 2.5 are skipped; those with no Y are kept.
                if (p.Y is double py && py > 2.5) continue;
                // X is centred on 0 and Z on W.Cz. With Span 100, X = -25 gives x = 0.25. Points
                // outside the unit square are dropped.
                double x = p.X / W.Span + 0.5, y = (p.Z - W.Cz) / W.Span + 0.5;
                if (x < 0 || x > 1 || y < 0 || y > 1) continue;
                // Scored by S·H, so bigger placements win when marks crowd.
                cand.Add(new KeyValuePair<double, double[]>(p.S * p.H, new double[] { x, y, kn }));
            }
            var marks = new List<WorldMark>();
            foreach (var c in cand.OrderByDescending(c => c.Key))
            {
                if (marks.Count >= 8) break;
                bool near = false;
                foreach (var m in marks) { var dx = m.X - c.Value[0]; var dy = m.Y - c.Value[1];
                                            // 0.0064 is 0.08 squared. A candidate within 0.08 of a
                                            // kept mark is dropped, and since candidates come
                                            // largest first, the larger one stays.
                                            if (dx * dx + dy * dy < 0.0064) { near = true; break; } }
                if (!near) marks.Add(new WorldMark { X = Math.Round(c.Value[0], 4),
                                                     Y = Math.Round(c.Value[1], 4), Kind = (int)c.Value[2] });
            }
            return marks;
        }

        /// <summary>
        /// Flattens each ground list into fixed strides: bumps 5, basins 7, giants 10, marks 4,
        /// decks 9. Entries that are null or too short leave zeros, except marks and decks, which
        /// get -1 in a flag slot.
        /// </summary>
        static GroundSpec GroundOf(ValeLayout layout, ValeWorld world)
        {
            // Every coordinate in the loaded ground is a world unit; convert into the 0..1 frame.
            var g = layout?.Ground;
            if (g == null) return null;
            var gs = new GroundSpec { Base = g.Base };
            gs.Bumps = new double[g.Bumps.Count * 5];
            for (int k = 0; k < g.Bumps.Count; k++)
            {
                var b = g.Bumps[k];
                if (b == null || b.Length < 5) continue;
                ValeSpace.WorldToUnit(world, b[0], b[1], out var ux, out var uy);
                int o = k * 5;
                gs.Bumps[o] = ux; gs.Bumps[o + 1] = uy;
                gs.Bumps[o + 2] = b[2]; gs.Bumps[o + 3] = b[3]; gs.Bumps[o + 4] = b[4];
            }
            gs.Basins = new double[g.Basins.Count * 7];
            gs.BasinLiq = new int[g.Basins.Count];
            for (int k = 0; k < g.Basins.Count; k++)
            {
                var ba = g.Basins[k];
                if (ba == null || ba.Length < 7) continue;
                ValeSpace.WorldToUnit(world, ba[0], ba[1], out var ux, out var uy);
                int o = k * 7;
                gs.Basins[o] = ux; gs.Basins[o + 1] = uy;
                gs.Basins[o + 2] = ba[2]; gs.Basins[o + 3] = ba[3]; gs.Basins[o + 4] = ba[4];
                gs.Basins[o + 5] = ba[5]; gs.Basins[o + 6] = ba[6];
                gs.BasinLiq[k] = ValeGround.BasinLiq(ba);
            }
            gs.Channels = new GroundChannelSpec[g.Channels.Count];
            for (int k = 0; k < g.Channels.Count; k++)
            {
                var c = g.Channels[k];
                var ch = new GroundChannelSpec();
                gs.Channels[k] = ch;
                if (c == null || c.Pts == null) continue;
                // An odd trailing value is dropped, so points always come in pairs.
                ch.Pts = new double[c.Pts.Length / 2 * 2];
                for (int p = 0; p + 1 < c.Pts.Length; p += 2)
                {
                    ValeSpace.WorldToUnit(world, c.Pts[p], c.Pts[p + 1], out var ux, out var uy);
                    ch.Pts[p] = ux; ch.Pts[p + 1] = uy;
                }
                ch.W = c.W; ch.Depth = c.Depth; ch.FordRise = c.FordRise;
                ch.From = c.From; ch.To = c.To; ch.FordAt = c.FordAt; ch.Liq = c.Liq;
            }
            gs.Giants = new double[g.Giants.Count * 10];
            for (int k = 0; k < g.Giants.Count; k++)
            {
                var s = g.Giants[k];
                if (s == null || s.Length < 10) continue;
                // For giants and marks the first value is not a coordinate; their positions sit at
                // indices 1 and 2.
                ValeSpace.WorldToUnit(world, s[1], s[2], out var ux, out var uy);
                int o = k * 10;
                gs.Giants[o] = s[0]; gs.Giants[o + 1] = ux; gs.Giants[o + 2] = uy;
                for (int q = 3; q < 10; q++) gs.Giants[o + q] = s[q];
            }
            // Relief is kept only at exactly 4225 values; otherwise it stays unset.
            if (g.Relief != null && g.Relief.Length == 4225) gs.Relief = g.Relief;
            gs.Marks = new double[g.Marks.Count * 4];
            for (int k = 0; k < g.Marks.Count; k++)
            {
                var m = g.Marks[k];
                if (m == null || m.Length < 4) { gs.Marks[k * 4] = -1; continue; }
                ValeSpace.WorldToUnit(world, m[1], m[2], out var ux, out var uy);
                int o = k * 4;
                gs.Marks[o] = m[0]; gs.Marks[o + 1] = ux; gs.Marks[o + 2] = uy; gs.Marks[o + 3] = m[3];
            }
            gs.Buddies = layout.Buddies;
            gs.Decks = new double[g.Decks.Count * 9];
            for (int k = 0; k < g.Decks.Count; k++)
            {
                var d = g.Decks[k];
                int o = k * 9;
                if (d == null || d.Length < 9) { gs.Decks[o + 4] = -1; continue; }  // unused slot
                // Each deck has two endpoints, both converted; the five values after them are
                // copied as is.
                ValeSpace.WorldToUnit(world, d[0], d[1], out var ux, out var uy);
                ValeSpace.WorldToUnit(world, d[2], d[3], out var vx, out var vy);
                gs.Decks[o] = ux; gs.Decks[o + 1] = uy; gs.Decks[o + 2] = vx; gs.Decks[o + 3] = vy;
                for (int q = 4; q < 9; q++) gs.Decks[o + q] = d[q];
            }
            return gs;
        }

        // Move (ux,uy) to the centre of the nearest free (0) grid cell
        public static void OpenCellNear(byte[] g, int n, ref double ux, ref double uy)
        {
            // Clamps the point to a cell, then searches square rings of growing Chebyshev
            // distance, each scanned row by row, so ties go to lower y, then lower x. If every
            // cell is nonzero, ux and uy are left unchanged.
            int cx = Math.Max(0, Math.Min(n - 1, (int)(ux * n)));
            int cy = Math.Max(0, Math.Min(n - 1, (int)(uy * n)));
            for (int ring = 0; ring < n; ring++)
            {
                for (int dy = -ring; dy <= ring; dy++)
                {
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;   // ring border only
                        int x = cx + dx, y = cy + dy;
                        if (x < 0 || y < 0 || x >= n || y >= n || g[y * n + x] != 0) continue;
                        ux = (x + 0.5) / n; uy = (y + 0.5) / n; return;
                    }
                }
            }
        }

        /// <summary>
        /// A null list becomes an empty list; null elements stay null, and the others are cloned.
        /// </summary>
        static List<double[]> Copy(IList<double[]> a)
        { var r = new List<double[]>(); if (a != null) foreach (var c in a) r.Add(c == null ? null : (double[])c.Clone()); return r; }

        // A deep copy of the slot hints.
        static List<KeyValuePair<string, double[]>> Hints(IList<KeyValuePair<string, double[]>> a)
        {
            // Unlike Copy, a null list stays null.
            if (a == null) return null;
            var r = new List<KeyValuePair<string, double[]>>();
            foreach (var kv in a) r.Add(new KeyValuePair<string, double[]>(kv.Key, kv.Value == null ? null : (double[])kv.Value.Clone()));
            return r;
        }
    }
}
