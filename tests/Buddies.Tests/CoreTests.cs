/*
 * Checks that a seed's traits drive the body rig, the trait-to-body bridge, the palette, and the
 * pixel sprite and lore, all deterministically. TraitsFor.Compute turns a seed into a TraitTree,
 * which each test feeds to Rig2D, Bridge or Palette. Single traits are overridden wherever an
 * exact value is asserted.
 */
using Buddies.Core.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Xunit;

namespace Buddies.Tests
{
    // Part 001: the body rig and the trait colours built from 012's look traits.
    public class CoreTests
    {
        /// <summary>
        /// The seed every test shares; the same seed must give the same results.
        /// </summary>
        const string SEED = "aurora-7";

        [Fact]
        public void TheRigFollowsTheTraitsAndThePose()
        {
            TraitTree t = TraitsFor.Compute(SEED);
            Rig a = Rig2D.RigOf(t, new PoseState { t = 1.5 });
            // A second tree, computed separately from the same seed, must give the same rig.
            Rig b = Rig2D.RigOf(TraitsFor.Compute(SEED), new PoseState { t = 1.5 });
            Assert.Equal(a.bodyW, b.bodyW);
            Assert.Equal(a.hop, b.hop);
            Assert.NotEmpty(a.legs);
            // an elder (lifeF past 0.72) stoops: its elder ramp is up, a youngster's youth ramp is
            Rig old = Rig2D.RigOf(t, new PoseState { t = 1.5, lifeF = 1.0 });
            Rig young = Rig2D.RigOf(t, new PoseState { t = 1.5, lifeF = 0.0 });
            Assert.Equal(1.0, old.elder, 6);
            Assert.Equal(1.0, young.youth, 6);
        }

        [Fact]
        public void BridgeMapsTraitsOntoABodySpec()
        {
            TraitTree t = TraitsFor.Compute(SEED);
            // Fixed traits make the mapping exact: sat 50 becomes 0.5.
            t.sat = 50; t.earType = 0;
            BodySpec s = Bridge.Of(t);
            Assert.Equal(0.5, s.sat);
            Assert.InRange(s.eyes, 1, 3);
            Assert.Equal(3, s.ear);                    // ear type 0 is the body's ear 3
        }

        [Fact]
        public void ThePaletteFadesWithAgeAndClampsItsLightness()
        {
            TraitTree t = TraitsFor.Compute(SEED);
            t.sat = 50;
            Palette young = Palette.Of(t, 0), old = Palette.Of(t, 1);
            // 50 × 0.84 = 42 at lifeF 1.
            Assert.Equal(42, old.sat, 6);                // 16% paler at the end of its life
            Assert.True(young.sat >= old.sat);
            HslColor dark = young.BodyColor(0, -500), light = young.BodyColor(0, 500);
            // Lightness offsets of -500 and +500 clamp to 6 and 92.
            Assert.Equal(6, dark.l);
            Assert.Equal(92, light.l);
            // BodyCol gives the same CSS string as BodyColor's css.
            Assert.Equal(young.BodyCol(0, 500), light.css);
            Assert.StartsWith("hsla(", young.Accent(10, 0.5));
        }

        [Fact]
        public void PixelSynthAndLoreFollowTheSeed()
        {
            PixelSprite a = PixelSynth.Synth(SEED), b = PixelSynth.Synth(SEED), c = PixelSynth.Synth("other-seed");
            Assert.Equal(64, a.Grid.Length);
            // Each grid's rows are flattened into one string so that two sprites compare cell by
            // cell.
            Assert.Equal(string.Join(",", System.Linq.Enumerable.SelectMany(a.Grid, r => r)), string.Join(",", System.Linq.Enumerable.SelectMany(b.Grid, r => r)));
            Assert.NotEqual(string.Join(",", System.Linq.Enumerable.SelectMany(a.Grid, r => r)), string.Join(",", System.Linq.Enumerable.SelectMany(c.Grid, r => r)));
            Assert.Equal(Lore.LoreSynth(SEED).Text, Lore.LoreSynth(SEED).Text);
            Assert.NotEqual(Lore.LoreSynth(SEED).Text, Lore.LoreSynth("other-seed").Text);
        }
    }
}
