/*
 * Exercises the Style Lab's parts that run without the engine: LabDisk's save and bake rules for
 * presets, a preview pushed to a phone folder by the adb stub, the LabLink token handshake over
 * loopback TCP, codex section edits in the text model, deed publishing and the SHIP IT lamp model.
 * Each test gets a fresh temp root; the constructor creates it and points LabPaths at it, and
 * Dispose deletes it while ignoring any failure. Nothing is booted, so each test calls the lab's
 * static code directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Buddies.Habitat.Kit;
using Buddies.Lab;
using Buddies.Lab.Holo;
using Buddies.UI;
using Buddies.UI.Kit;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>Part 015, the Style Lab: its preset disk (save and bake into the game), the tooling
    /// (a phone preview over adb; the builds and the kit family run on the lab's stations in
    /// LabStationTests), the UI LAYOUT's live link and SHIP IT's steps. The lab's root is a temp
    /// folder; the outside programs are the stand-ins in stubs/.</summary>
    [Collection("lab")]
    public class LabTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "buddies-lab-" + Guid.NewGuid().ToString("N"));
        static readonly string Repo = UnityEngine.Application.ProjectRoot;

        public LabTests()
        {
            Directory.CreateDirectory(_root);
            LabPaths.SetRoot(_root);
            LabPaths.Ensure();
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }

        /// <summary>
        /// Builds a voice preset in one fixed layout; tests compare files with it text for text,
        /// and make a second version by replacing "v": 1 with "v": 2.
        /// </summary>
        static string Voice(string name) { return "{\n  \"kind\": \"voice\",\n  \"name\": \"" + name + "\",\n  \"v\": 1\n}\n"; }

        [Fact]
        public void PresetsSaveThenBakeIntoTheGameWithAPin()
        {
            string why, msg;
            // A second save under the same name with the overwrite flag off is refused, with the
            // reason "exists".
            Assert.True(LabDisk.Save("voice", "warm", Voice("warm"), false, out why), why);
            Assert.False(LabDisk.Save("voice", "warm", Voice("warm").Replace("\"v\": 1", "\"v\": 2"), false, out why));
            Assert.Equal("exists", why);

            // The bake is passed null as its third argument; afterwards the baked state reports
            // the name, and the manifest lists the voice kind.
            Assert.True(LabDisk.Bake("voice", "warm", null, out msg), msg);
            BakedState st = LabDisk.ReadBaked("voice");
            Assert.True(st.Ok);
            Assert.Equal("warm", st.Name);
            Assert.Contains("\"voice\"", File.ReadAllText(LabPaths.Manifest));
        }

        [Fact]
        public void ABakedNameIsNeverRewrittenWithOtherContents()
        {
            string why, msg;
            LabDisk.Save("voice", "warm", Voice("warm"), false, out why);
            Assert.True(LabDisk.Bake("voice", "warm", null, out msg), msg);
            // Once "warm" is baked, even a save with the overwrite flag on is refused, and the
            // game's file keeps the first contents exactly.
            Assert.False(LabDisk.Save("voice", "warm", Voice("warm").Replace("\"v\": 1", "\"v\": 2"), true, out why));
            Assert.Contains("never rewritten", why);
            Assert.Equal(Voice("warm"), File.ReadAllText(LabPaths.GameFile("voice")));
        }

        [Fact]
        public void ABakeRefusesAFileCarryingAnotherNameInside()
        {
            string why, msg;
            // The file is saved as "copy" but says "warm" inside, so the bake is refused and no
            // game file is written.
            LabDisk.Save("voice", "copy", Voice("warm"), false, out why);
            Assert.False(LabDisk.Bake("voice", "copy", null, out msg));
            Assert.Contains("carries kind", msg);
            Assert.False(File.Exists(LabPaths.GameFile("voice")));
        }

        [Fact]
        public void APresetPreviewReachesThePhoneOverAdb()
        {
            string phone = Path.Combine(_root, "phone");
            Environment.SetEnvironmentVariable("ADB_EXE", Path.Combine(Repo, "stubs", "Adb", "adb"));
            Environment.SetEnvironmentVariable("ADB_PHONE", phone);
            try
            {
                string why;
                LabDisk.Save("voice", "warm", Voice("warm"), false, out why);
                var adb = new LabAdb();
                // Push returns before it finishes; the loop below waits while the adb helper is
                // busy or its status line still ends in "...", for up to 20 s.
                adb.Push(LabPaths.PresetFile("voice", "warm"), "voice", "warm");
                var sw = Stopwatch.StartNew();
                while ((adb.Busy || adb.Line.EndsWith("...", StringComparison.Ordinal)) && sw.ElapsedMilliseconds < 20000) Thread.Sleep(20);
                Assert.StartsWith("PREVIEW ON PHONE", adb.Line);
                // LabAdb.Folder starts with '/', and Path.Combine drops every earlier part when a
                // later part is rooted, so the slash is trimmed to keep the path inside the phone
                // folder.
                Assert.Equal(Voice("warm"), File.ReadAllText(Path.Combine(phone, LabAdb.Folder.TrimStart('/'), "voice.json")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ADB_EXE", null);
                Environment.SetEnvironmentVariable("ADB_PHONE", null);
            }
        }

        [Fact]
        public void TheLiveLinkAdmitsOnlyAGameCarryingItsToken()
        {
            // A new token is made for the link; the first client's hello carries a different token
            // and must be counted as refused while the link stays unconnected.
            using (var link = new LabLink(LabLink.NewToken()))
            {
                using (var bad = new TcpClient("127.0.0.1", link.Port))
                {
                    Send(bad, UiLinkProto.HelloLine("0123456789abcdef", 400, 800, 1f, "t"));
                    Wait(() => link.Refused == 1);
                }
                Assert.False(link.Connected);
                using (var game = new TcpClient("127.0.0.1", link.Port))
                {
                    // A hello with the link's own token connects; Drain passes on the received
                    // lines, the hello first, and the tune sent back must reach the game's socket
                    // as one line.
                    Send(game, UiLinkProto.HelloLine(link.Token, 400, 800, 1f, "t"));
                    Wait(() => link.Connected);
                    var lines = new System.Collections.Generic.List<string>();
                    link.Drain(lines);
                    Assert.StartsWith("hello ", lines[0]);
                    Assert.True(link.SendTune(UiLinkProto.TuneLine(1, new UiTune(), "w")));
                    var r = new StreamReader(game.GetStream());
                    Assert.StartsWith("tune 1 {", r.ReadLine());
                }
            }
        }

        /// <summary>
        /// The link reads lines, so every message is ASCII text ended by a newline.
        /// </summary>
        static void Send(TcpClient c, string line)
        {
            byte[] b = Encoding.ASCII.GetBytes(line + "\n");
            c.GetStream().Write(b, 0, b.Length);
        }

        /// <summary>
        /// Polls every 10 ms for up to 5 s; the final assertion checks done once more.
        /// </summary>
        static void Wait(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < 5000) Thread.Sleep(10);
            Assert.True(done());
        }

        [Fact]
        public void ACodexSectionEditShowsInTheTextModel()
        {
            // Copies the codex resource files into a temp project so TextSources reads real
            // sections without touching the repo.
            string project = Path.Combine(_root, "Assets", "_Project");
            string codex = TextSources.CodexDir(project);
            Directory.CreateDirectory(codex);
            foreach (string f in Directory.GetFiles(Path.Combine(Repo, "Buddies.Cards", "Resources", "Codex")))
                File.Copy(f, Path.Combine(codex, Path.GetFileName(f)));
            TextSources src = TextSources.Read(project);
            var p = new TextPreset();
            // Picks the first section of the first chapter that is not an intro.
            TextSec sec = LabTextOps.Model(p, src).Chapters[0].Secs.Find(x => !x.Intro);

            // The edit returns a new preset q, and a null why means it was accepted; the section
            // read back through q's walked ops must carry the new body, and the model must mark it
            // as edited.
            TextPreset q = LabTextOps.WithSectionEdit(p, src, sec.Key, sec.Title, "The archive keeps every buddy.", out string why, out string done);
            Assert.Null(why);
            Assert.True(LabTextOps.SectionText(q, src, LabTextOps.WalkOps(q, src), sec.Key, out string title, out string body, out bool intro));
            Assert.Equal("The archive keeps every buddy.", body);
            Assert.True(LabTextOps.Model(q, src).Sec(sec.Key).Edited);
        }

        [Fact]
        public void AValeLayoutIsEditedAndPublishedAsADeed()
        {
            HoloDoc doc = HoloDoc.New(null, "meadow");
            doc.PickKind("rock");
            // Place returns an index, negative on failure; the rock must be placed at (4, -6)
            // before the doc is published.
            Assert.True(doc.Place(4, -6, null) >= 0);
            string text = doc.ToJson();
            Assert.True(LabPublish.PublishDeed("meadow", "MEADOW", "a rock in the grass", "#2a4a6a", 500, "authored", text, null, out string msg), msg);
            Assert.True(File.Exists(Path.Combine(LabPublish.Vale, "deeds", "meadow.json")));
            Assert.Contains(LabPublish.Read(null).Deeds, d => d.Id == "meadow");
        }

        [Fact]
        public void AThemeIsPublishedAsADeedOnlyOnce()
        {
            ThemeSpec theme = ValeThemes.Get(ValeThemes.Crystal);
            theme.Name = "frostglass";
            string text = ValeThemeJson.ToJson(theme);
            // The first publish writes the theme text unchanged; a second publish under the same
            // id with different text is refused, with a message saying the deed stays forever.
            Assert.True(LabPublish.PublishDeed("frostglass", "FROSTGLASS", "", "#6ab0d0", 900, "themed", text, null, out string msg), msg);
            Assert.Equal(text, File.ReadAllText(Path.Combine(LabPublish.Vale, "themes", "frostglass.json")));
            Assert.False(LabPublish.PublishDeed("frostglass", "FROSTGLASS 2", "", "#6ab0d0", 900, "themed", text + " ", null, out msg));
            Assert.Contains("forever", msg);
        }

        [Fact]
        public void ShipItLightsTheFirstStepThatWaits()
        {
            var f = new ShipFacts { HasKind = true, KindTitle = "VOICE", Name = "warm", Unsaved = 1, BakeVerb = "BAKE FOR THE APK" };
            ShipStep[] s = ShipModel.Steps(f);
            Assert.Equal(Lamp.Todo, s[0].Lamp);
            Assert.Equal(Lamp.Off, s[1].Lamp);

            f.Unsaved = 0;
            f.SavedAt = DateTime.Now;
            s = ShipModel.Steps(f);
            Assert.Equal(Lamp.Done, s[0].Lamp);
            Assert.Equal(Lamp.Todo, s[1].Lamp);
        }
    }
}
