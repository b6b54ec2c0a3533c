// The scan as a whole: the Ritual and its host screen, and the sound services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Buddies.Scan;
using UnityEngine;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>
    /// Each test gets its own temporary directory, handed to Host before anything else runs;
    /// Dispose destroys every stage object made and deletes the directory.
    /// </summary>
    public class ScanFlowTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-scan-" + Guid.NewGuid().ToString("N"));
        readonly List<GameObject> _made = new List<GameObject>();

        public ScanFlowTests()
        {
            Directory.CreateDirectory(_dir);
            Host.Configure(_dir);
        }

        public void Dispose()
        {
            // The null check uses Unity's overloaded equality, so a stage object that was already
            // destroyed is skipped rather than destroyed twice.
            foreach (var g in _made) if (g != null) UnityEngine.Object.DestroyImmediate(g);
            // A directory that cannot be deleted is left behind, so cleanup never fails a test.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        /// <summary>A ritual on the plan this device gets (no senses: the touch ports), played by
        /// its own scripted player.</summary>
        Ritual NewRitual(string salt = "SCAN_1700000000000_0_000000")
        {
            // The stage is kept in _made so Dispose can destroy it after the ritual is finished
            // with.
            var go = new GameObject("stage");
            _made.Add(go);
            var stage = go.AddComponent<StageRenderer>();
            stage.Init(1280, 720);
            var senses = new Senses();
            string why;
            // Prepare returns null when no plan fits the senses' mask, and the assertion then
            // reports its reason.
            var plan = InductionPlan.Prepare(senses.Mask, out why);
            Assert.True(plan != null, why);
            // Autopilot lets the ritual's scripted player act on each Update, so these tests only
            // need to step time.
            var r = new Ritual(senses, stage, plan, SeedMint.Soul("curator"), salt, 7) { Autopilot = true };
            r.Begin();
            return r;
        }

        static void Until(Ritual r, Func<bool> done, int max = 60 * 600)
        {
            // Steps the ritual at 60 frames a second until done holds or max frames pass; the
            // default of 36000 frames is ten minutes of ritual time.
            for (int i = 0; i < max && !done(); i++) r.Update(1f / 60f);
            // When the loop runs out, the message names the phase index and key, or "end" when no
            // phase is current.
            Assert.True(done(), "the ritual stalled at phase " + r.Idx + " (" + (r.Cur != null ? r.Cur.Key : "end") + ")");
        }

        [Fact]
        public void AbortedScanPaysNothing()
        {
            var r = NewRitual();
            Until(r, () => r.Idx >= 1);
            Assert.True(r.ScanBits > 0);
            int idx = r.Idx;
            // Abort zeroes the bits already earned, and the 120 frames that follow check that the
            // phase index does not move and the bits stay at zero.
            r.Abort();
            Assert.True(r.Aborted);
            Assert.Equal(0, r.ScanBits);
            for (int i = 0; i < 120; i++) r.Update(1f / 60f);
            Assert.Equal(idx, r.Idx);
            Assert.Equal(0, r.ScanBits);
        }

        [Fact]
        public void LockedPartChipSpendsForASurge()
        {
            var r = NewRitual();
            // nothing is locked yet: no chip can be spent
            Assert.Null(r.SpendPart(0, null));
            Until(r, () => r.Idx >= 1);
            var stims = new List<string>();
            Assert.Equal(r.Chips[0].Label, r.SpendPart(0, stims.Add));
            Assert.True(r.Chips[0].Spent);
            Assert.Equal(1, r.SpentCount);
            Assert.Null(r.SpendPart(0, stims.Add));                      // once only
            Assert.Null(r.SpendPart(1, stims.Add));                      // the phase being played
            Assert.Null(r.SpendPart(r.Chips.Count - 1, stims.Add));      // EXEC
            Until(r, () => r.Finished);
            // a spent part costs the pristine bonus and its own salvage
            Assert.False(r.Pristine);
            // Spending one chip is expected to cost two bits of salvage. A sequence of 8 entries
            // would then pay 7 * 2 = 14.
            Assert.Equal((r.Seq.Count - 1) * 2, r.SalvagePay);
        }

        [Fact]
        public void ASpentPartSurgesAMeasurePhaseOnce()
        {
            var go = new GameObject("stage");
            _made.Add(go);
            var stage = go.AddComponent<StageRenderer>();
            stage.Init(1280, 720);
            var rnd = new System.Random(3);
            // Random(3) fixes the draws SequenceBuilder makes, so this test sees the same phase
            // order on every run.
            var plan = SequenceBuilder.Build(new Senses().Mask, () => (float)rnd.NextDouble(), Finale.Compile);
            var r = new Ritual(new Senses(), stage, plan, SeedMint.Soul("curator"), "SCAN_1700000000000_0_000000", 7) { Autopilot = true };
            r.Begin();
            Until(r, () => r.Cur != null && r.Cur.Key == "tch_swipe");   // a measure phase, parts locked before it
            Assert.NotNull(r.SpendPart(0, null));
            for (int i = 0; i < 6; i++) r.Update(1f / 60f);
            // Six frames cover one tenth of a second after the spend.
            Assert.InRange(r.Progress, 0.15f, 0.2f);                     // one 15% surge, not 15% a frame
        }

        [Fact]
        public void AFlipsBoostOutlastsTheNextLockedTick()
        {
            var r = NewRitual();
            var ph = PhaseCatalog.Make("mot_flip", null);
            ph.R = r;
            ph.Enter();
            var bot = new ScanBot();
            ph.AutoPlay(bot, 0f, 0f);
            ph.AutoPlay(bot, 1f, 0f);                                    // the bot's finger on the target arc
            ph.Pointer(bot.X, bot.Y, PtrKind.Down);
            // The flip reading is raised for one tick and then dropped, so the second tick shows
            // whether the boost carries over once the motion stops.
            r.V.flip = 1f;
            ph.Tick(0.01f);
            r.V.flip = 0f;
            ph.Tick(0.01f);                                              // still over the target
            Assert.True(r.Progress > 0.12f, "progress " + r.Progress);
        }

        [Fact]
        public void AHoveringPointerDoesNotSpinTheOrbit()
        {
            var r = NewRitual();
            var ph = PhaseCatalog.Make("mot_orbit", null);
            ph.R = r;
            ph.Enter();
            // Progress is reset so any gain can only come from the hover loop below.
            r.Progress = 0f;
            for (int i = 0; i < 60; i++)
            {
                // The pointer circles a radius of 54 around (150, 142.6), moving 0.3 radians per
                // frame, which gives about 2.9 turns over the 60 frames.
                ph.Pointer(150f + Mathf.Cos(i * 0.3f) * 54f, 142.6f + Mathf.Sin(i * 0.3f) * 54f, PtrKind.Hover);
                ph.Tick(1f / 60f);
            }
            Assert.Equal(0f, r.Progress);
        }

        [Fact]
        public void SoundServicesSynthesiseClips()
        {
            foreach (string name in SfxSynth.Names)
            {
                int frames;
                float[] pcm = SfxSynth.Render(name, 0, out frames);
                // Render is expected to return two samples per frame.
                Assert.Equal(frames * 2, pcm.Length);
                // At least one sample above 1e-3 shows that the clip is not silent.
                Assert.Contains(pcm, v => Math.Abs(v) > 1e-3f);
            }
            var music = new MusicGen(48000, 1);
            var buf = new float[48000 * 2];
            for (int k = 0; k < 4; k++) music.Fill(buf, 48000);
            // The buffer is checked only after the fourth Fill.
            Assert.Contains(buf, v => Math.Abs(v) > 1e-3f);
        }
    }
}
