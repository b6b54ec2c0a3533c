using System.Collections.Generic;
using System.IO;
using Buddies.Evolution.Organism;
using Xunit;

namespace Buddies.Tests
{
    // Part 012, the wilds of a vale: the pond and puddles, the flora, the web, and their save.
    // A vale steps its lives through the organism's shared scratch (BiochemStep), single-threaded
    // as in the game, so these run alone.
    [Collection("wilds alone")]
    public class WildsTests
    {
        static readonly string[] SEEDS =
        {
            "a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90",
            "0f1e2d3c4b5a69788796a5b4c3d2e1f00f1e2d3c4b5a69788796a5b4c3d2e1f0",
        };

        // A species vale as the habitat founds one, with its wilds laid out on an open floor.
        internal static ValeShared Vale(int founders)
        {
            var v = ValeShared.Found("7e57ed0a11ce5eedc0ffee0000000000000000000000000000000000000000aa", 64, null, new List<WorldMark>());
            ValeSpecies.World(v, 1);
            for (int i = 0; i < founders; i++)
            {
                Sim s = DiploidLife.NewFounder(SEEDS[i], true, true);
                DiploidLife.FirstExecution(s);
                s.Lifespan = Sim.LifespanFromGenome(s.Genome);
                if (i == 0) ValeSpecies.FormatOf(v, s);
                Assert.True(ValeSpecies.Arrive(v, s, 0, 0.4 + 0.1 * i, 0.5));
            }
            ValeShared.EnsurePantry(v);
            Assert.True(Wilds.Ensure(v, 0));
            return v;
        }

        [Fact]
        public void TheWildsSurviveTheirSave()
        {
            ValeShared v = Vale(2);
            ValeShared.Step(v, 90);
            WildsState w = v.Wilds;
            Assert.True(w.Flora.Count > 0);
            string a = WildsJson.Text(w, true);
            WildsState back = WildsJson.Read(Json.Parse(a));
            Assert.Equal(a, WildsJson.Text(back, true));
            Assert.Equal(w.Flora.Count, back.Flora.Count);
            Assert.Equal(w.Eco, back.Eco);
            if (w.Web != null)
            {
                // The web's ledger comes back whole, so a reloaded wild still balances.
                int alive = 0;
                foreach (WildAnimal x in w.Web.Animals) if (x.Alive) alive++;
                Assert.Equal(alive, back.Web.Animals.Count);
                Assert.Equal(w.Web.FoundN, back.Web.FoundN);
                Assert.Equal(w.Web.ToBuddiesN, back.Web.ToBuddiesN);
            }
        }

        [Fact]
        public void ADamagedSaveKeepsWhatIsSound()
        {
            string raw = "{\"nextId\":2,\"seen\":5,\"seenAt\":[7,8,9],"
                + "\"flora\":[{\"id\":9,\"fam\":1,\"stage\":3,\"x\":1.7,\"y\":0.2},"
                + "{\"id\":9,\"fam\":2,\"stage\":1},"                // a duplicate id keeps the first
                + "{\"id\":4,\"fam\":1,\"stage\":2,\"hp\":0},"        // the dead are not kept
                + "{\"id\":5,\"fam\":4,\"stage\":1},"                 // no such family
                + "{\"id\":6,\"fam\":1,\"stage\":2.5}],"              // no half stages
                + "\"caches\":[{\"id\":3,\"kind\":6},{\"id\":3,\"kind\":2,\"larder\":true,\"by\":\"curator\"}],"
                + "\"puddles\":[{\"water\":0},{\"water\":30}]}";
            WildsState w = WildsJson.Read(Json.Parse(raw));
            Assert.Single(w.Flora);
            Assert.Equal(1, w.Flora[0].Fam);
            Assert.Equal(1.0, w.Flora[0].X);
            Assert.Equal(255, w.Flora[0].Hp);
            Assert.Single(w.Caches);
            Assert.False(w.Caches[0].Larder);                       // a larder needs a record's hash
            Assert.Single(w.Puddles);
            Assert.Equal(10, w.NextId);                             // never below a loaded id
            Assert.Equal(-1L, w.SeenAt[1]);                         // the mask is the authority
            Assert.Equal(9L, w.SeenAt[2]);
            Assert.Equal(620, w.ShoreLevel);
            Assert.Equal(221, w.Light);
        }

        [Fact]
        public void RainFillsThePondAndTheSunDrinksIt()
        {
            ValeShared v = Vale(1);
            WildsState w = v.Wilds;
            Assert.NotNull(w.Pond);
            int start = w.Pond.Level;
            WildsDev.ForceSpell(v, 3);                               // rain on every spell
            ValeShared.Step(v, 9 * 40);
            int wet = w.Pond.Level;
            Assert.True(wet > start);
            Assert.True(w.Puddles.Count > 0 || w.Flora.Count > 0);
            WildsDev.ForceSpell(v, 7);                               // and then the heat
            ValeShared.Step(v, 9 * 40);
            Assert.True(w.Pond.Level < wet);
            Assert.True(w.ShoreLevel >= w.Pond.Level);               // the wet shore lags behind
        }

        [Fact]
        public void TheStapleBearsFoodLyingInTheWild()
        {
            ValeShared v = Vale(1);
            WildsState w = v.Wilds;
            // The vivarium's staple (family 1) bears all year and drops the food kind 0.
            WildsDev.ForceSpell(v, 0);
            ValeShared.Step(v, 9 * 200);
            Assert.True(w.Fruits > 0);
            bool food = false;
            for (int i = 0; i < v.Objects.Count; i++)
                if (v.Objects[i] != null && v.Objects[i].Present && v.Objects[i].Kind == 0 && Wilds.IsWild(v, i)) food = true;
            Assert.True(food);
        }

        [Fact]
        public void OnlyAPartnerStrainReadsAsGutFlora()
        {
            ValeShared v = Vale(1);
            Sim s = v.Residents[0];
            Assert.True(v.BodyVale);
            var sick = new Strain { Sig = 0x1234, Rep = 100, Vir = 40, Trop = 3, Shed = 80, Pers = 40, Warm = 135, Mut = 8, Route = 1 };
            Germ.Seed(v, s, sick, 200000);
            Assert.Equal(0.0, WildGerms.GiftLoad(s));
            var partner = sick; partner.Sig = 0x4321; partner.Vir = 2; partner.Res = 7;
            Germ.Seed(v, s, partner, 200000);
            Assert.True(WildGerms.GiftLoad(s) > 0);
        }
    }

    // The recorder hooks the web's static birth-and-death record, which every vale calls: it
    // too runs alone, so no other test's vale writes into its files.
    [CollectionDefinition("wilds alone", DisableParallelization = true)]
    public class WildsAloneCollection { }

    [Collection("wilds alone")]
    public class WildRecorderTests
    {
        [Fact]
        public void TheRecorderWritesTheWildArchive()
        {
            ValeShared v = WildsTests.Vale(1);
            ValeShared.Step(v, 9);                                   // the web is founded on the first eco round
            string dir = Path.Combine(Path.GetTempPath(), "wilds-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                using (var rec = new WildRecorder(dir))
                {
                    // One sample an epoch of 1200 eco rounds, nine ticks each.
                    rec.Step(v);
                    ValeShared.Step(v, 9 * 1200);
                    rec.Step(v);
                    rec.Step(v);                                     // the same epoch is sampled once
                    rec.Finish(v);
                    Assert.Equal(2, rec.Archive.Count);
                    Assert.Equal(2, rec.Queen.Count);
                }
                Assert.Null(WildWeb.OnRecord);                      // the recorder let go of the web
                string[] wilds = File.ReadAllLines(Path.Combine(dir, "wilds.tsv"));
                Assert.Equal(3, wilds.Length);
                Assert.Equal(wilds[0].Split('\t').Length, wilds[1].Split('\t').Length);
                Assert.True(File.ReadAllLines(Path.Combine(dir, "plants.tsv")).Length > 1);
                Assert.Equal(4, File.ReadAllLines(Path.Combine(dir, "timeshift.tsv")).Length);
                Assert.True(File.ReadAllLines(Path.Combine(dir, "garden.tsv")).Length > 1);
                Assert.Equal(2, File.ReadAllLines(Path.Combine(dir, "observers.tsv")).Length);
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }
    }
}
