/*
 * Minds are grown from two fixed genome seeds and handed to the view classes: the brain hologram
 * and its picking, thought words, speech bubbles in a vale, evolved forms with their bodies and
 * figures, the print check, strain tints, the parts-kit pin and the life effects. Standing
 * supplies one upright pose for every rig, and LaidOut fills a form's body in that pose for the
 * print check. Some tests read Unity streaming assets and create GameObjects, which they destroy
 * again in finally blocks or at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Buddies.Body;
using Buddies.Body.Print;
using Buddies.Core.Traits;
using Buddies.Evolution.Organism;
using Buddies.Evolution.Traits;
using Buddies.Evolution.View;
using Buddies.Evolution.View.Form;
using Buddies.UI;
using Buddies.PeldeMex;
using UnityEngine;
using Xunit;
using ThoughtWords = Buddies.Evolution.View.Live.ThoughtWords;

namespace Buddies.Tests
{
    // Part 010's jobs that stand without the vale stage: the brain hologram, the words, the
    // evolved forms and their print check; then the rules they rest on.
    public class EvolutionViewTests
    {
        /// <summary>
        /// Fixed genome seeds shared by the tests and used as they stand.
        /// </summary>
        const string XX = "7d1e2f3a4b5c6d7e8f90a1b2c3d4e5f6071829304a5b6c7d8e9fa0b1c2d3e4f5";
        const string XY = "2c9f04d7e1a3b5c6d8e9f0a1b2c3d4e5f60718293a4b5c6d7e8f9001a2b3c4d5";

        /// <summary>
        /// Builds a diploid founder with both flags set and runs its first execution, so the life
        /// is running before a test reads it.
        /// </summary>
        static Sim MindFounder(string seed)
        {
            Sim s = DiploidLife.NewFounder(seed, true, true);
            DiploidLife.FirstExecution(s);
            return s;
        }

        [Fact]
        public void TheHologramDrawsTheBrainAndAClickReadsALobe()
        {
            Sim s = MindFounder(XX);
            Step.Run(s, 30);
            BrainMap map = Reports.BrainMapOf(s);
            var holo = new HoloMind();
            var c = new Canvas2D();
            // Begin opens a canvas HoloMind.W wide and 420 high over a dark blue clear colour;
            // Draw must come between Begin and End.
            Assert.True(c.Begin(HoloMind.W, 420f, 560, 420, Canvas2D.Rgba(12f, 32f, 56f, 1f)));
            holo.Draw(c, s, map, 420f, 0f, false);
            c.End();
            // After drawing, the hologram holds one lobe for each lobe in the brain map, and its
            // left HUD line reports the cell and lobe counts.
            Assert.Equal(map.Lobes.Length, holo.LobeCount);
            Assert.Equal("ACTIVITY - " + holo.CellCount + " CELLS - " + holo.LobeCount + " LOBES", holo.HudL);
            // A click on a lobe's label picks that lobe and its readout names it; a second click clears it.
            int lobe = holo.LblIx[0];
            holo.Pick(holo.LblX[0], holo.LblY[0]);
            Assert.Equal(lobe, holo.Sel);
            // BuildReadout fills the head and summary lines for the selected lobe.
            holo.BuildReadout(s);
            Assert.StartsWith(holo.NameOfLobe(lobe).ToUpperInvariant() + " - ", holo.RHead);
            Assert.Contains("cells firing now", holo.RSum);
            holo.Pick(holo.LblX[0], holo.LblY[0]);
            Assert.Equal(-1, holo.Sel);
        }

        [Fact]
        public void AResidentsNeedMoodAndSelfAreSaidInWords()
        {
            Sim s = MindFounder(XX);
            Assert.Equal("asleep", ThoughtWords.Mood(s));   // a founder wakes on its first rhythm
            s.Awake = true;
            s.Chem[16] = 255;                      // hunger, past the top band
            s.Chem[18] = 0; s.Chem[9] = 0;         // no pain, no spare energy
            // With hunger at 255 and pain and spare energy at zero, the need reads very hungry
            // while the mood stays calm.
            Assert.Equal("they are very hungry", ThoughtWords.Need(s));
            Assert.Equal("calm", ThoughtWords.Mood(s));
            s.Chem[18] = 200;                      // pain over half outranks the rest
            Assert.Equal("hurting", ThoughtWords.Mood(s));
            // Its self line: what it is good at, where it belongs and what it fears, in that order.
            Assert.StartsWith("good at foraging -- belongs at home -- afraid of ", new SelfCardText().Text(s, null));
        }

        [Fact]
        public void AWordSaidInTheValeRisesOverItsSpeakerAndSparksToItsHearer()
        {
            // The vale is founded with a fixed seed, size 64 and no marks, then its world is made
            // and both founders are placed side by side at x 0.45 and 0.55.
            var v = ValeShared.Found("7e57ed0a11ce5eedc0ffee0000000000000000000000000000000000000000aa", 64, null, new List<WorldMark>());
            ValeSpecies.World(v, 1);
            Sim a = MindFounder(XX), b = MindFounder(XY);
            ValeSpecies.FormatOf(v, a);
            Assert.True(ValeSpecies.Arrive(v, a, 0, 0.45, 0.5));
            Assert.True(ValeSpecies.Arrive(v, b, 0, 0.55, 0.5));
            v.Lexicon = new MindLexicon();
            // The speech ring's first event is filled by hand: resident 1 coins "bado", resident 0
            // hears it as the same word id, and Written = 1 marks one event to read.
            LexWord w = v.Lexicon.Add("bado", 10, XY, v.Tick, -1, 0);
            v.Speech = new SpeechFeed();
            SpeechEvent e = v.Speech.Ring[0];
            e.Tick = v.Tick; e.Speaker = 1; e.SpeakerSeed = XY; e.WordId = w.Id; e.Coined = true;
            e.HearerN = 1; e.Hearers[0] = 0; e.HearerSeeds[0] = XX; e.HeardAs[0] = w.Id;
            v.Speech.Written = 1;

            var bubbles = new WordBubbles();
            // The first update raises one bubble over the speaker and one spark for the single
            // hearer; an update past BUB_NEW_S ends the bubble.
            bubbles.Update(v, 0f);
            WordBubbles.Bub on = Array.Find(bubbles.Bubs, x => x.On);
            Assert.Equal(1, on.Speaker);
            Assert.Equal("bado", on.Word.Text);
            Assert.Equal("means: berry", on.Sub);           // a new word carries its meaning
            Assert.Equal(1, bubbles.SparksOn);
            bubbles.Update(v, WordBubbles.BUB_NEW_S + 0.1f);  // the bubble's life is over
            Assert.Equal(0, bubbles.BubsOn);
        }

        [Fact]
        public void EveryFormLaysOutABodyOfItsOwn()
        {
            // Every form from BIPEDAL to AMORPHOUS gets a plan carrying its form name, a rig with
            // two wings per flying pair, and a filled layout with at least one prim.
            TraitTree t = TraitsFor.Compute(XX);
            for (int f = EvoPlan.BIPEDAL; f <= EvoPlan.AMORPHOUS; f++)
            {
                EvoPlan plan = EvoPlan.FromTemplate(f, t);
                Assert.Equal(EvoPlan.FORMS[f], plan.FormName);
                EvoRig rig = EvoRig2D.RigOf(t, plan, Standing());
                Assert.Equal(plan.PairsFlying * 2, rig.wings.Length);
                var body = new EvoBodyLayout(plan);
                body.Fill(rig, 0, false, 0, 0.5, 0.5, 0.5, 0);
                Assert.NotEmpty(body.Prims);
            }
        }

        [Fact]
        public void AFormsFigureStandsOnItsLaidOutBodyAndABipedOnItsOwn()
        {
            TraitTree t = TraitsFor.Compute(XX);
            // The parts kit is read from Unity streaming assets, so this test needs that file in
            // place.
            PartsKit kit = PartsKit.FromFile(Path.Combine(UnityEngine.Application.streamingAssetsPath, PartsKit.RelPath));
            var parent = new UnityEngine.GameObject("figures").transform;
            var state = new BuddyState { t = 0, eyeOpen = 1, arousal = 0.18 };

            // The arachnoid plan gives a printable body under "evoBody" and switches off the kit
            // torso's renderer, while the biped keeps the kit body and has no "evoBody" at all.
            EvoPlan spider = EvoPlan.FromTemplate(EvoPlan.ARACHNOID, t);
            var fig = new EvoFigure(kit, new BuddyTune(), spider);
            fig.Build(t, parent);
            fig.Pose(EvoRig2D.RigOf(t, spider, Standing()), state);
            Assert.True(fig.PrintableBody);
            Assert.NotNull(fig.Root.Find("evoBody/pbfurAbd"));                 // its abdomen, laid out by the plan
            Assert.False(fig.Root.Find("bodyG/torso/torso.0").GetComponent<UnityEngine.MeshRenderer>().enabled);   // the prims stand in its place

            EvoPlan biped = EvoPlan.FromTemplate(EvoPlan.BIPEDAL, t);
            var own = new EvoFigure(kit, new BuddyTune(), biped);
            own.Build(t, parent);
            own.Pose(EvoRig2D.RigOf(t, biped, Standing()), state);
            Assert.False(own.PrintableBody);
            Assert.Null(own.Root.Find("evoBody"));
            Assert.True(own.Root.Find("bodyG/torso/torso.0").GetComponent<UnityEngine.MeshRenderer>().enabled);
            fig.Dispose(); own.Dispose();
        }

        [Fact]
        public void AGrownFormsPlanAndHueComeFromItsGenes()
        {
            // The fourth flag, which MindFounder does not pass, gives the founder the form genes
            // that FormOf reads, so its report is valid and its gene hue is defined.
            Sim s = DiploidLife.NewFounder(XY, true, true, true);
            DiploidLife.FirstExecution(s);
            FormReport r = Reports.FormOf(s);
            Assert.True(r.Valid);
            EvoPlan plan = FormAdapter.Plan(r);
            Assert.Equal(r.Form, plan.Form);
            Assert.InRange(plan.Segments, 1, 4);
            Assert.Equal(r.Traits.hue, FormAdapter.GeneHue(s));
            Assert.Equal(-1, FormAdapter.GeneHue(MindFounder(XX)));   // no form genes, no gene hue
        }

        [Fact]
        public void AFormsPrintCheckSaysPrintedOrWhyNot()
        {
            TraitTree t = TraitsFor.Compute(XX);
            // Parts are voxelized at 0.8 mm.
            var knobs = new PrintKnobs { voxelMm = 0.8f };
            // The quadruped proves printable with every part kept, and its report line ends in
            // PROVEN.
            EvoPrintReport quad = EvoPrint.Check(LaidOut(EvoPlan.QUADRUPEDAL, t), knobs);
            Assert.True(quad.Proven, quad.Why);
            Assert.Equal(quad.Parts, quad.Kept);
            Assert.EndsWith("PROVEN", quad.Line("Quadrupedal", "printable"));
            // The winged form's wings hang by a strut: a print, but not a proven one.
            EvoPrintReport aerial = EvoPrint.Check(LaidOut(EvoPlan.AERIAL, t), knobs);
            Assert.False(aerial.Proven);
            Assert.Contains("strut(s) tied loose parts on", aerial.Why);
        }

        [Fact]
        public void AStrainsTintIsItsOwnAndAnUnreadStrainIsGrey()
        {
            // Two different strain strings must tint differently; text that is not a strain gets a
            // fixed grey tint and a hue of -1.
            string hex = "0123456789abcdef01234567";
            Assert.NotEqual(StrainLook.TintHex(hex), StrainLook.TintHex("fedcba987654321001234567"));
            Assert.Equal(new UnityEngine.Color(0.55f, 0.60f, 0.66f, 1f), StrainLook.TintHex("not a strain"));
            Assert.Equal(-1f, StrainLook.HueHex("not a strain"));
        }

        [Fact]
        public void APartsKitThatFailsItsPinIsRefusedAndEveryKindDrawsProjected()
        {
            // A temporary folder holds a three-byte parts file and an empty parts manifest; Ensure
            // refuses the kit with an MD5 mismatch warning, and a claw is then drawn projected
            // while legs are not.
            string dir = Path.Combine(Path.GetTempPath(), "evo-parts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllBytes(Path.Combine(dir, EvoPartsKit.FileName), new byte[] { 1, 2, 3 });
                File.WriteAllText(Path.Combine(dir, EvoPartsKit.ManifestName), "{\"parts\":{}}");
                EvoPartsKit kit = EvoPartsKit.Ensure(dir);
                Assert.False(kit.Ok);
                Assert.StartsWith("EVO-PARTS MD5 MISMATCH", kit.Warning);
                Assert.False(kit.Has("claw"));
                Assert.True(EvoFormLook.Projected("claw"));
                Assert.False(EvoFormLook.Projected("legs"));   // the legs never need the kit
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// One upright pose at the origin, 2.2 tall, facing 1 with mood hue 190; PoseOf derives the
        /// pose from those fields.
        /// </summary>
        static PoseState Standing()
        {
            var ps = new PoseState { cx = 0, floorY = 0, Ht = 2.2, lifeF = 0.4, alive = true, face = 1, moodHue = 190 };
            ps.pose = EvoRig2D.PoseOf(ps);
            return ps;
        }

        /// <summary>
        /// Lays out the form's body in the standing rig and turns it into a print input under the
        /// XX seed.
        /// </summary>
        static PrintInput LaidOut(int form, TraitTree t)
        {
            EvoPlan plan = EvoPlan.FromTemplate(form, t);
            var body = new EvoBodyLayout(plan);
            body.Fill(EvoRig2D.RigOf(t, plan, Standing()), 0, false, 0, 0.5, 0.5, 0.5, 0);
            return EvoPrint.InputOf(body, XX);
        }
    
        // Jobs 1 and 2: the 3-D evolution vale builds on the buddy kit that passes its pin; its life
        // effects play a link, a compile and a first execution over the residents' bodies.
        [Fact]
        public void TheEvolutionValeBuildsOnThePinnedKitAndItsLifeEffectsPlayOverTheResidents()
        {
            string content = Path.Combine(Application.streamingAssetsPath, "vale");
            EvoHome home = EvoVale.Load(content, "vale");
            // Founds the vale from its home content with the first three golden seeds.
            ValeShared v = EvoVale.Found(home, EvoVale.GoldenSeeds().Take(3).ToList(), 4, "sgwhc", "test", EvoFounders.Mind);
            PartsKit kit = PartsKit.FromFile(Path.Combine(Application.streamingAssetsPath, PartsKit.RelPath));
            var view = new EvoValeView(kit);
            // The label function keeps a seed's first six characters; the view is built only to
            // check that the pinned kit works and is disposed before the life effects part.
            Assert.True(view.Build(v, home, content, s => s.Substring(0, 6), out string why), why);
            view.Dispose();

            var root = new GameObject("evo-test").transform;
            // The runner's log discards messages, and each resident gets a view under one root.
            var run = new Buddies.Habitat.Live.ValeRunner(v) { Log = _ => { } };
            var views = new List<Buddies.Habitat.Live.ResidentView>();
            try
            {
                for (int i = 0; i < v.Residents.Count; i++)
                    views.Add(new Buddies.Habitat.Live.ResidentView(run.Add(v.Residents[i], "r" + i), i, kit, new BuddyTuneFile(), root));
                // The effects look up a resident's genome seed by its index.
                var fx = new EvoLifeFx(root, views, i => v.Residents[i].GenomeSeed);
                // Resident 2's anchor position is recorded before its first execution, because
                // Clear must stand it back there within 1e-4.
                Vector3 at = views[2].Anchor.localPosition;
                fx.Link(0, 1, 0.5f);
                fx.Compile(0, 0.3f, "");
                fx.FirstExecution(2, v.Residents[2].GenomeSeed, 0.2f);
                Assert.Equal(3, fx.Active);
                // A link between the same pair in the opposite order is not counted as a new
                // effect.
                fx.Link(1, 0, 0.6f);                             // the same pair, named the other way round
                Assert.Equal(3, fx.Active);
                var cam = new GameObject("cam").AddComponent<Camera>();
                // Ten frames at 1/60 s run against a camera and a terrain, and none of them may
                // set Problem.
                for (int f = 0; f < 10; f++) fx.Tick(1f / 60f, f / 60f, cam, new Buddies.Habitat.Kit.ValeMath.Terrain("t", new Buddies.Habitat.Kit.ValeWorld(), false));
                Assert.Null(fx.Problem);
                fx.Clear();
                Assert.Equal(0, fx.Active);
                Assert.True((views[2].Anchor.localPosition - at).magnitude < 1e-4f);   // the hidden one stands up again
                fx.Dispose();
                UnityEngine.Object.DestroyImmediate(cam.gameObject);
            }
            finally
            {
                // The views and the root are destroyed even when an assertion above has failed.
                foreach (var rv in views) rv.Dispose();
                UnityEngine.Object.DestroyImmediate(root.gameObject);
            }
        }
    }
}
