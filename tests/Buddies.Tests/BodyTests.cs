/*
 * Tests for the body layer: the 3D print pipeline, clip and face acting, variant picking, voice
 * rendering, death prose and war dress recipes, the parts kit's pin, preset manifests, the voice
 * bus, the buddy stage and the stills cache. Print tests build one fixed buddy shape from scaled
 * unit spheres and run it through PrintForge, then check the STL, zip and source-file outputs.
 * Preset tests repoint Application.ProjectRoot at a temp folder and must reload PresetStore after
 * every manifest change, so their collection runs alone. The stills test configures the host on
 * its own folder so renders and pruning land there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Buddies.Body;
using Buddies.Body.Kit;
using Buddies.Body.Print;
using UnityEngine;
using Xunit;

namespace Buddies.Tests
{
    public class BodyTests : IDisposable
    {
        /// <summary>
        /// Created only when Temp is called; Dispose removes it and ignores failure.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-body-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        // ---- 3D print ----

        // A buddy's shape as the capture hands it over: furred torso and head shells, feet, an
        // ear, an eye's white, the mouth, the eye's layers and the chest heart.
        static PrintInput Buddy()
        {
            // Seven parts follow; later lines set colours by index: 2 and 3 are the feet, 5 the
            // eye white, 6 the smile.
            var inp = new PrintInput { Seed = "b3a1", Title = "Pip", Sub = "Fox" };
            // A nonzero mass marks a part as furred (Sphere sets Furred = mass > 0), so only the
            // torso and head carry fur.
            inp.Parts.Add(Sphere("torso.0", PrintRole.Body, 0, 0, 0, 0.8, 0.9, 0.7, mass: 1));
            inp.Parts.Add(Sphere("head.0", PrintRole.Head, 0, -1.3, 0.1, 0.7, 0.65, 0.65, mass: 2));
            inp.Parts.Add(Sphere("footL", PrintRole.Solid, -0.35, 0.95, 0.1, 0.25, 0.12, 0.3));
            inp.Parts.Add(Sphere("footR", PrintRole.Solid, 0.35, 0.95, 0.1, 0.25, 0.12, 0.3));
            inp.Parts.Add(Sphere("earL", PrintRole.Thin, -0.5, -1.9, 0, 0.15, 0.3, 0.05, sink: 1));
            inp.Parts.Add(Sphere("eyeL.white", PrintRole.Solid, -0.25, -1.35, 0.7, 0.12, 0.12, 0.06, sink: 1));
            inp.Parts.Add(Sphere("smile", PrintRole.Carve, 0, -1.1, 0.7, 0.2, 0.03, 0.03, sink: 1));
            // The torso's colour is set to -1 and the head is flagged as the face.
            inp.Parts[0].Rgb = -1; inp.Parts[1].Face = true;
            inp.Parts[2].Rgb = inp.Parts[3].Rgb = 0x402010;
            inp.Parts[5].Rgb = 0xFFFFFF; inp.Parts[6].Rgb = 0x201010;
            // The eye's white shares the eye-white part's matrix; the iris and pupil are their own
            // matrices in the same row layout as Sphere's.
            inp.Eyes.Add(new PrintEye { White = inp.Parts[5].M, IrisRgb = 0x3060C0, PupilRgb = 0x101010,
                Iris = Aff.Of(new double[] { 0.07, 0, 0, -0.25, 0, 0.07, 0, -1.35, 0, 0, 0.03, 0.75 }),
                Pupil = Aff.Of(new double[] { 0.035, 0, 0, -0.25, 0, 0.035, 0, -1.35, 0, 0, 0.02, 0.77 }) });
            inp.Fur = new PrintFur { fur = 0.6, dens = 0.5, spike = 0.3, seed = 7, HeadC = new V3(0, -1.3, 0.1),
                BodyC = new V3(0, 0, 0), FaceDir = new V3(0, 0, 1) };
            inp.Paint = new PrintPaint { Coat = 0xC08040, CoatLow = 0xE0C0A0 };
            return inp;
        }

        /// <summary>
        /// Returns a unit sphere placed by a 3×4 row-major affine: the diagonal scales by rx, ry,
        /// rz and the fourth column moves by x, y, z, so the torso's rows are (0.8,0,0,0),
        /// (0,0.9,0,0), (0,0,0.7,0).
        /// </summary>
        static PrintPart Sphere(string name, PrintRole role, double x, double y, double z, double rx, double ry, double rz,
            int sink = 0, int mass = 0)
        {
            Mesh m = ThreeGeo.Sphere(20, 14);
            Vector3[] v = m.vertices;
            var f = new float[v.Length * 3];
            // Vertices are flattened to x, y, z floats, three per vertex.
            for (int i = 0; i < v.Length; i++) { f[i * 3] = v[i].x; f[i * 3 + 1] = v[i].y; f[i * 3 + 2] = v[i].z; }
            return new PrintPart { Name = name, Role = role, V = f, Tri = m.triangles, UnitSphere = true, Sink = sink,
                Mass = mass, Furred = mass > 0, M = Aff.Of(new double[] { rx, 0, 0, x, 0, ry, 0, y, 0, 0, rz, z }) };
        }

        [Fact]
        public void APrintWritesAWatertightStlAndAColourZip()
        {
            string dir = Temp();
            PrintResult one = PrintForge.Run(Buddy(), new PrintKnobs());
            Assert.Null(one.Error);
            Assert.True(one.Watertight, PrintForge.Summary(one));
            Assert.Equal(1, one.Pieces);
            // With default knobs the print comes out between 50.7 and 50.9 tall.
            Assert.InRange(one.SizeZ, 50.7, 50.9);
            string stl = Path.Combine(dir, "pip.stl");
            PrintForge.WriteStl(stl, one, "Pip");
            byte[] b = File.ReadAllBytes(stl);
            // A binary STL has an 80-byte header, a 4-byte triangle count at offset 80, and 50
            // bytes per triangle; Tri holds three indices per triangle, so 1,000 triangles make
            // 50,084 bytes.
            Assert.Equal(84 + 50 * (one.Tri.Length / 3), b.Length);
            Assert.Equal((uint)(one.Tri.Length / 3), BitConverter.ToUInt32(b, 80));

            // Kind 1 asks for a colour print with at most four colours.
            var k = new PrintKnobs { kind = 1, colours = 4 };
            PrintResult colour = PrintForge.Run(Buddy(), k);
            Assert.True(colour.ColourReady, PrintForge.ColourSummary(colour));
            Assert.InRange(colour.Colours.Count, 2, 4);
            Assert.True(colour.BaseAdded);    // a colour print always stands on a base
            string zip = Path.Combine(dir, "pip.zip");
            PrintFiles.WriteZip(zip, colour, one, "pip", "Pip", "Fox", k.heightMm);
            using (ZipArchive z = ZipFile.OpenRead(zip))
            {
                var names = new List<string>();
                // Every entry is read to its end, so a damaged entry throws here rather than
                // passing by name alone.
                foreach (ZipArchiveEntry e in z.Entries) { names.Add(e.FullName); using (Stream s = e.Open()) s.CopyTo(Stream.Null); }
                Assert.Contains("pip.3mf", names);
                Assert.Contains("READ-ME.txt", names);
                // Each colour has one STL; names starting "0-" are left out of the count.
                Assert.Equal(colour.Colours.Count, names.FindAll(n => n.EndsWith(".stl") && !n.StartsWith("0-")).Count);
            }
        }

        [Fact]
        public void APrintKeepsTheFeetFlatOnAPlateAndRefusesNothing()
        {
            // An input with no parts is refused with an error, and the summary starts "FAILED".
            PrintResult none = PrintForge.Run(new PrintInput(), new PrintKnobs());
            Assert.Equal("nothing to print", none.Error);
            Assert.StartsWith("FAILED", PrintForge.Summary(none));

            // Plate 2 stands the buddy on its name plate, and the result is still one watertight
            // piece.
            PrintResult plate = PrintForge.Run(Buddy(), new PrintKnobs { plate = 2 });
            Assert.True(plate.Watertight, PrintForge.Summary(plate));
            Assert.Equal(1, plate.Pieces);
            Assert.StartsWith("on its NAME PLATE", plate.Stand);
            // The plate's underside is flat at print height 0.
            int low = 0;
            // Mm holds x, y, z per vertex, so starting at 2 and stepping by 3 reads only heights;
            // more than 20 vertices below 0.1 means a flat underside.
            for (int i = 2; i < plate.Mm.Length; i += 3) if (plate.Mm[i] < 0.1f) low++;
            Assert.True(low > 20, low + " vertices on the ground");
        }

        [Fact]
        public void APrintSourceReadsBackAsItWasKept()
        {
            string pin = Path.Combine(Temp(), "x.pin");
            PrintInput a = Buddy();
            // Writing and reading back a source file must keep the title, part count, roles,
            // matrices, fur seed and eye colours.
            PrintInputIO.Write(pin, a);
            PrintInput b = PrintInputIO.Read(pin);
            Assert.Equal(a.Title, b.Title);
            Assert.Equal(a.Parts.Count, b.Parts.Count);
            Assert.Equal(a.Parts[6].Role, b.Parts[6].Role);
            Assert.Equal(a.Parts[1].M.m, b.Parts[1].M.m);
            Assert.Equal(a.Fur.seed, b.Fur.seed);
            Assert.Equal(a.Eyes[0].IrisRgb, b.Eyes[0].IrisRgb);
        }

        // ---- acting ----

        [Fact]
        public void AClipPlaysToItsEndThroughThePlayer()
        {
            // The library must be loaded before the registry is queried.
            Library.EnsureLoaded();
            ActGroup g = ActRegistry.Must("card.wake");
            ActClip clip = g.Variants[0];
            Assert.Equal("card.wake.yawn", clip.Id);
            var p = new ActPlayer();
            var f = new ActFrame();
            var fired = new List<string>();
            p.Play(ActSlot.Act, clip);
            float t = 0f;
            bool moved = false;
            // Steps at 60 fps until the act slot is free, with a 20-second cap; the frame is
            // cleared each step so only this step's weights are read.
            while (p.Busy(ActSlot.Act) && t < 20f)
            {
                f.Clear();
                p.Update(1f / 60f, f);
                t += 1f / 60f;
                // Events are gathered after every update, so their order is the order they fired
                // in.
                for (int i = 0; i < p.EventCount; i++) fired.Add(p.EventName(i));
                moved |= f.W[(int)A.Open] > 0f;
            }
            Assert.False(p.Busy(ActSlot.Act));
            // The clip must end within 0.05 seconds of its stated duration.
            Assert.InRange(t, clip.Dur - 0.05f, clip.Dur + 0.05f);
            Assert.Equal(new[] { "wake", "yawn", "notice", "sleep" }, fired);
            Assert.True(moved);
        }

        [Fact]
        public void AFaceActorEasesToItsMoodAndActsOnCue()
        {
            // Touches is set to 0 at construction.
            var a = new StageActor("b3a1c9", 1.0) { Touches = 0f };
            a.SetMood("mood.happy");
            Assert.Equal("mood.happy", a.MoodName);
            float smile = FaceRegistry.Must("mood.happy").ValueOf(A.Smile, 1f);
            // 120 ticks at 60 fps give two seconds for the smile to ease to within 0.05 of the
            // mood's value.
            for (int i = 0; i < 120; i++) a.Tick(1f / 60f, i / 60.0);
            Assert.InRange(a.Mix.Out[A.Smile], smile - 0.05f, smile + 0.05f);
            a.Wake();
            Assert.StartsWith("card.wake.", a.LastPlayed);
            // Waking plays a card.wake clip on the limbs slot.
            Assert.True(a.Player.Busy(ActSlot.Limbs));
            // An unknown mood name clears the mood rather than keeping the previous one.
            a.SetMood("no such mood");
            Assert.Null(a.MoodName);
        }

        [Fact]
        public void APickNeverRepeatsAndFollowsTheWeights()
        {
            Library.EnsureLoaded();
            ActGroup g = ActRegistry.Must("card.wake");
            // A fixed seed makes the sequence of picks the same on every run.
            var pick = new VarPick(12345u, 512);
            Temperament t = Temperament.Of("b3a1", 1.0);
            ActClip last = null;
            for (int i = 0; i < 50; i++)
            {
                // No pick may repeat the one before it.
                ActClip c = g.Pick(pick, t);
                Assert.NotSame(last, c);
                last = c;
            }
            // A variant weighed 0 is never picked; all weighed 0 is no pick.
            for (int i = 0; i < 20; i++) Assert.NotSame(g.Variants[1], g.Pick(pick, t, new[] { 1f, 0f, 1f }));
            Assert.Null(g.Pick(pick, t, new[] { 0f, 0f, 0f }));
        }

        // ---- voice ----

        [Fact]
        public void TheSameVoiceRendersTheSameWav()
        {
            VoiceTune T = VoiceTune.Defaults();
            VoiceIdentity a = VoiceIdentity.Of("b3a1c9", 1.1, 0.9, 1.0, "organic", "CLINICAL", 0.5, T);
            VoiceIdentity b = VoiceIdentity.Of("b3a1c9", 1.1, 0.9, 1.0, "organic", "CLINICAL", 0.5, T);
            VoiceIdentity other = VoiceIdentity.Of("77e0f2", 1.1, 0.9, 1.0, "organic", "CLINICAL", 0.5, T);
            // Each render is wrapped as a WAV at 24,000 samples per second; the same identity
            // arguments must give byte-identical files and another seed a different one.
            byte[] wa = VoiceReel.Wav(VoiceReel.Render(VoiceReel.One("babble:chatter", a, 9), T, 24000), 24000);
            byte[] wb = VoiceReel.Wav(VoiceReel.Render(VoiceReel.One("babble:chatter", b, 9), T, 24000), 24000);
            byte[] wo = VoiceReel.Wav(VoiceReel.Render(VoiceReel.One("babble:chatter", other, 9), T, 24000), 24000);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wa, 0, 4));
            // Bytes 4 to 7 of a RIFF header hold the file length minus 8.
            Assert.Equal(wa.Length - 8, BitConverter.ToInt32(wa, 4));
            Assert.Equal(wa, wb);
            Assert.NotEqual(wa, wo);
            bool loud = false;
            // From byte 44 on, samples are read as 16-bit values; at least one must exceed 1,000
            // in magnitude, so the render is not near silence.
            for (int i = 44; i + 1 < wa.Length && !loud; i += 2) loud = Math.Abs(BitConverter.ToInt16(wa, i)) > 1000;
            Assert.True(loud);
        }

        // ---- death prose and war dress ----

        [Fact]
        public void ADeathReadsPlainAndASuitIsTheSeeds()
        {
            // A null cause reads as "old age"; other causes are turned from their coded text into
            // a plain sentence.
            Assert.Equal("old age", DeathWords.Plain(null));
            Assert.Equal("lost too much blood, from hunger", DeathWords.Plain("blood failure -- starvation"));
            Assert.Equal("its lungs filled with water", DeathWords.Plain("lung failure -- water"));

            Assert.Equal("organic", WarDressRecipe.Bucket("Myceli-weave"));
            // The recipe depends only on its inputs: two builds from the same seed, body and
            // material give the same pieces with the same Sx.
            List<DressPiece> a = WarDressRecipe.Build("b3a1c9", "Bipedal", "quartz lattice");
            List<DressPiece> b = WarDressRecipe.Build("b3a1c9", "Bipedal", "quartz lattice");
            Assert.NotEmpty(a);
            Assert.Equal(a.Count, b.Count);
            for (int i = 0; i < a.Count; i++) { Assert.Equal(a[i].Piece, b[i].Piece); Assert.Equal(a[i].Sx, b[i].Sx); }
            Assert.Equal("crystalline", WarDressRecipe.Palette("b3a1c9", "quartz lattice").Bucket);
        }

        // ---- the parts kit ----

        [Fact]
        public void ThePartsKitReadsEveryPartAndKeepsItsPin()
        {
            // The kit is read from the shipped bytes and must contain every name in PART_NAMES.
            byte[] shipped = File.ReadAllBytes(Path.Combine(Application.streamingAssetsPath, PartsKit.RelPath));
            PartsKit kit = PartsKit.FromBytes(shipped);
            foreach (string n in PartsKit.PART_NAMES) Assert.True(kit.Mesh.ContainsKey(n), n);
            Assert.True(kit.Ok, kit.Warning);
            // A kit with other bytes is still refused by the pin.
            byte[] other = (byte[])shipped.Clone();
            // Flipping the lowest bit of the last byte changes the file's MD5, so the pin refuses
            // the kit and Ok goes false.
            other[other.Length - 1] ^= 1;
            PartsKit refused = PartsKit.FromBytes(other);
            Assert.StartsWith("KIT MD5 MISMATCH", refused.Warning);
            Assert.False(refused.Ok);
        }

        // ---- presets ----

        [Fact]
        public void AManifestRefusesABadEntryAndAnUnknownKindThrows()
        {
            var problems = new List<string>();
            // An unknown kind throws rather than returning null.
            Assert.Throws<ArgumentException>(() => PresetStore.Text("bogus", out string _));
            // Both entries are rejected, each adding one problem, and the parsed list is empty.
            Assert.Empty(PresetKit.ParseManifest(
                "{\"presets\":[{\"kind\":\"voice\",\"name\":\"Calm\",\"md5\":\"00\",\"bytes\":3},"
                + "{\"kind\":\"ui\",\"name\":\"a\",\"md5\":\"0123456789abcdef0123456789abcdef\",\"bytes\":0}]}", problems));
            Assert.Equal(2, problems.Count);
        }

        /// <summary>
        /// Creates the folder on first use and returns it.
        /// </summary>
        string Temp()
        {
            Directory.CreateDirectory(_dir);
            return _dir;
        }
    }

    /// <summary>
    /// The preset check reads its manifest and presets through Resources from the project root,
    /// so these tests point the root at a folder of their own, alone (no other test runs meanwhile).
    /// </summary>
    [CollectionDefinition("presets", DisableParallelization = true)]
    public class PresetCollection { }

    [Collection("presets")]
    public class BodyPresetTests
    {
        [Fact]
        public void TheVoiceBusSpeaksOnlyWithATune()
        {
            // Nothing baked: the game's buddies are silent.
            Assert.False(VoiceBus.Ensure());
            Assert.Null(VoiceBus.MakeActor(new VoiceIdentity()));
            // The Lab's tune starts the bus; a buddy's sound takes a channel on it.
            VoiceBus.UseLab(VoiceTune.Defaults());
            Assert.True(VoiceBus.Ensure());
            // The actor takes its identity from the tune now on the bus.
            VoiceActor a = VoiceBus.MakeActor(VoiceIdentity.Of("b3a1c9", 1, 1, 1, "organic", null, 0.5, VoiceBus.Tune));
            a.PlaySound("giggle", 3, VoiceView.Near, 1.0);
            Assert.Equal("giggle", a.LastSound);
            Assert.True(VoiceBus.Speaking);
            // Disposing the only actor frees its channel, and the bus stops speaking.
            a.Dispose();
            Assert.False(VoiceBus.Speaking);
        }

        [Fact]
        public void PresetStoreChecksAPresetAgainstTheManifest()
        {
            // A fake project root shaped like the real one; the previous root is saved so finally
            // can restore it.
            string root = Path.Combine(Path.GetTempPath(), "buddies-presets-" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(root, "Buddies.Body", "Resources", "Presets");
            Directory.CreateDirectory(dir);
            string before = Application.ProjectRoot;
            byte[] voice = Encoding.UTF8.GetBytes(VoiceTune.Defaults().ToJson("calm"));
            File.WriteAllBytes(Path.Combine(dir, "voice.json"), voice);
            try
            {
                Application.ProjectRoot = root;
                // The manifest pins the file's real size and MD5, so the preset loads with its
                // name and no problem.
                Bake(dir, voice.Length, PresetKit.Md5Hex(voice));
                Assert.Equal(VoiceTune.Defaults().ToJson("calm"), PresetStore.Text("voice", out string name));
                Assert.Equal("calm", name);
                Assert.False(PresetStore.HasProblem("voice"));

                // The same file against a pin it does not match is refused.
                Bake(dir, voice.Length, PresetKit.Md5Hex(new byte[] { 1 }));
                Assert.Null(PresetStore.Text("voice", out name));
                Assert.True(PresetStore.HasProblem("voice"));
                // A kind with no manifest entry also gives null.
                Assert.Null(PresetStore.Text("ui", out name));
            }
            finally
            {
                // Restores the root, drops the cached test assets and reloads, so later tests read
                // the real presets.
                Application.ProjectRoot = before;
                Forget();
                PresetStore.Reload();
                Directory.Delete(root, true);
            }
        }

        static void Bake(string dir, int bytes, string md5)
        {
            // Writes a manifest with one voice entry, then drops cached assets and reloads so
            // PresetStore reads the new files.
            File.WriteAllText(Path.Combine(dir, "manifest.json"), PresetKit.ManifestJson(new[]
                { new PresetKit.Entry { kind = "voice", name = "calm", md5 = md5, bytes = bytes } }));
            Forget();
            PresetStore.Reload();
        }

        // Resources keeps what it loaded; the test's own assets are let go so the next load reads
        // the files again.
        static void Forget()
        {
            foreach (string p in new[] { "Presets/manifest", "Presets/voice", "Presets/ui" })
            {
                // Only assets that were actually loaded are destroyed.
                TextAsset t = Resources.Load<TextAsset>(p);
                if (t != null) UnityEngine.Object.DestroyImmediate(t);
            }
        }
    }

    // Jobs 1 and 4 of part 009: a stage of buddies from seeds, and the stills cache on disk.
    public class BodyStageTests
    {
        /// <summary>
        /// Reads the shipped kit fresh on every call.
        /// </summary>
        static PartsKit Kit() => PartsKit.FromFile(System.IO.Path.Combine(Application.streamingAssetsPath, PartsKit.RelPath));

        [Fact]
        public void AStageBuildsBuddiesFromSeedsAndStepsThem()
        {
            var root = new GameObject("stage-test").transform;
            var stage = new BuddyStage(Kit(), root);
            try
            {
                // The empty seed is skipped, so three seeds give two creatures.
                stage.Build(new[] { "aurora-7", "", "ember-2" });
                Assert.Equal(2, stage.Creatures.Count);
                // Creatures stand at different x positions.
                Assert.NotEqual(stage.Creatures[0].Cx, stage.Creatures[1].Cx);
                stage.Pose = "walk";
                // One step in the walk pose gives every creature a rig.
                stage.Step(0.5);
                Assert.All(stage.Creatures, c => Assert.NotNull(c.LastRig));
                var cam = new GameObject("cam").AddComponent<Camera>();
                stage.PlaceCamera(cam);
                // The camera must sit more than 0.5 away from the stage's target point.
                Assert.True(Vector3.Distance(cam.transform.position, root.TransformPoint(stage.CamTarget)) > 0.5f);
            }
            finally { stage.Dispose(); UnityEngine.Object.DestroyImmediate(root.gameObject); }
        }

        [Fact]
        public void StillsAreWrittenUnderTheirKeyAndStaleOnesPruned()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stills-" + System.Guid.NewGuid().ToString("N"));
            // The host writes under this folder, so the stills land in its "stills" subfolder.
            Host.Configure(dir);
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "stills"));
            // A file named like a still but not wanted now, which the cache should prune.
            string stale = System.IO.Path.Combine(dir, "stills", "old-s0-00000000.png");
            System.IO.File.WriteAllBytes(stale, new byte[] { 1 });
            var go = new GameObject("stills");
            try
            {
                var stills = go.AddComponent<BuddyStills>();
                stills.Init(Kit(), BuddyTuneFile.LoadBaked());
                // The first Get only queues the still; it comes back after up to three pumps.
                Assert.Null(stills.Get("aurora-7"));
                for (int i = 0; i < 3 && stills.Loaded == 0; i++) stills.Pump();
                Assert.NotNull(stills.Get("aurora-7"));
                Assert.Equal(1, stills.Rendered);
                // Exactly one file is written for the seed under its key.
                Assert.Single(System.IO.Directory.GetFiles(System.IO.Path.Combine(dir, "stills"), "aurora-7-*.png"));
                // Pruning is not done when Get returns, so the test waits up to two seconds (100 ×
                // 20 ms) for the stale file to go.
                for (int i = 0; i < 100 && System.IO.File.Exists(stale); i++) System.Threading.Thread.Sleep(20);
                Assert.False(System.IO.File.Exists(stale));
            }
            finally { UnityEngine.Object.DestroyImmediate(go); try { System.IO.Directory.Delete(dir, true); } catch (System.Exception) { } }
        }
    }
}
