using System;
using System.IO;
using System.Linq;
using Buddies.Scan;
using Buddies.Scan.Theme;
using UnityEngine;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>Part 004: the seed mint and the theme voice. The scan itself (ritual, host screen,
    /// the other sounds) is in ScanFlowTests.cs, which waits on the parts the Ritual needs.</summary>
    public class ScanTests
    {
        [Fact]
        public void AnotherSampleOrSaltMintsAnotherSeed()
        {
            string soul = SeedMint.Soul("curator"), salt = "SCAN_1700000000000_3_a1b2c3";
            string seed = SeedMint.Seed(soul, salt, "12|0|40|77|210");
            Assert.Matches("^[0-9a-f]{64}$", seed);
            // one sample more, or another salt, is another buddy
            Assert.NotEqual(seed, SeedMint.Seed(soul, salt, "12|0|40|77|210|1"));
            Assert.NotEqual(seed, SeedMint.Seed(soul, salt + "#SZN1", "12|0|40|77|210"));
            Assert.StartsWith("SCAN_1700000000000_3_", SeedMint.Salt(1700000000000, 3, () => 0.99f));
        }

        [Fact]
        public void ThemeVoiceSynthesisesEveryRecipe()
        {
            ThemeSpec theme = ThemeSpec.Get(ThemeSpec.DEFAULT);
            foreach (var kv in ThemeRecipes.All())
            {
                int frames;
                float[] pcm = ThemeSynth.Render(theme, kv.Value, 0, 0, out frames);
                Assert.True(frames > 0 && pcm.Length >= frames * 2, kv.Key);
                Assert.Contains(pcm, v => Math.Abs(v) > 1e-4f);
                Assert.DoesNotContain(pcm, v => float.IsNaN(v) || Math.Abs(v) > 1f);
            }
        }
    }
}
