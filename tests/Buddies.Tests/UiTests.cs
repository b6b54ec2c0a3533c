using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Buddies.Cards;
using Buddies.Data;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>Part 003: the layout knobs, the kit's drawing, the sign-in and SYSTEM sheets driven by
    /// IMGUI events through the engine stand-in, the guide's gate and the market painter. The SYSTEM
    /// sheet's hooks are the started game's: these run with the booted-game tests, last.</summary>
    [Collection("engine stand-in")]
    public class UiTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance; the constructor points Host at it, so the archive a
        /// test writes under Application.persistentDataPath starts empty.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-ui-" + Guid.NewGuid().ToString("N"));
        GameObject _host;

        public UiTests()
        {
            Directory.CreateDirectory(_dir);
            Host.Configure(_dir);
        }

        /// <summary>
        /// Resets every static the tests touch, not only the ones a given test set, so a test that
        /// fails halfway still leaves the next one a clean layout, guide and sheet hook. A folder
        /// that cannot be deleted is ignored.
        /// </summary>
        public void Dispose()
        {
            Host.Shutdown();
            ArchiveStore.AtHomeApp = false;
            // Only the object made by the last Run call is held here; each test calls Run at most
            // once.
            if (_host != null) UnityEngine.Object.DestroyImmediate(_host);
            SheetHost.Draw = null;
            UiLayout.Apply(null);
            Guide.On = false; Guide.Gate = null;
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        /// <summary>Draws a sheet from OnGUI, as the screen that opens it would: no screen of this build
        /// draws the SYSTEM sheet, nor the sign-in sheet (the home screen's OS mode draws neither).</summary>
        sealed class SheetHost : MonoBehaviour
        {
            public static Func<bool> Draw;
            void OnGUI() { if (Draw != null) Draw(); }
        }

        /// <summary>
        /// Installs the sheet's draw call and runs two frames before returning, so that lookups in
        /// GUIRecord see what the sheet drew.
        /// </summary>
        void Run(Func<bool> draw)
        {
            SheetHost.Draw = draw;
            _host = new GameObject("sheet");
            _host.AddComponent<SheetHost>();
            Host.Frame();
            Host.Frame();
        }

        /// <summary>
        /// Fails the test with every text of the last frame listed, so a missing label shows what
        /// was on screen instead.
        /// </summary>
        static GUIText Drawn(string text)
        {
            var t = GUIRecord.Find(text);
            Assert.True(t.HasValue, "\"" + text + "\" is not drawn; drawn: " + string.Join(" | ", GUIRecord.LastFrame.Select(x => x.Text)));
            return t.Value;
        }

        /// <summary>
        /// The press and the release land on separate frames at the label's centre, as a real click
        /// spans two OnGUI passes.
        /// </summary>
        static void Click(string text)
        {
            Vector2 p = Drawn(text).ScreenRect.center;
            Host.Queue(new Event(EventType.MouseMove) { mousePositionScreen = p });
            Host.Queue(new Event(EventType.MouseDown) { mousePositionScreen = p, button = 0 });
            Host.Frame();
            Host.Queue(new Event(EventType.MouseUp) { mousePositionScreen = p, button = 0 });
            Host.Frame();
        }

        /// <summary>
        /// Every character is queued before one frame, so the whole string arrives in a single
        /// pass.
        /// </summary>
        static void Type(string s)
        {
            foreach (char c in s) Host.Queue(new Event(EventType.KeyDown) { character = c });
            Host.Frame();
        }

        /// <summary>
        /// Compares each side of the rects to three decimal places, as the nudges are scaled by a
        /// float factor.
        /// </summary>
        static void Near(Rect want, Rect got)
        {
            Assert.Equal(want.x, got.x, 3); Assert.Equal(want.y, got.y, 3);
            Assert.Equal(want.width, got.width, 3); Assert.Equal(want.height, got.height, 3);
        }

        // ---------------------------------------------------------------- layout knobs

        [Fact]
        public void ATuneMovesAPanelAndTurnsItsKnobs()
        {
            var r = new Rect(100, 50, 200, 80);
            // With no tune applied, Place returns the rect unchanged and the knobs keep their
            // schema defaults.
            Assert.Equal(r, UiLayout.Place(UiSchema.AuthCard, r, UiAnchor.Top));
            Assert.True(UiLayout.KB(UiSchema.BootSplashOn));
            Assert.Equal(1.6f, UiLayout.K(UiSchema.BootSplashHold), 3);

            string why;
            var t = UiTune.FromJson("{\"kind\": \"ui\", \"name\": \"t\", \"p\": {\"auth.card.land-y\": 12, \"auth.card.land-w\": 40, " +
                                    "\"boot.splash-on\": false, \"boot.splash-hold\": 3}}", out why);
            Assert.Null(why);
            UiLayout.Apply(t);
            float s = UIKit.Scale;
            // With s = 1 the expected rect is (80, 62, 240, 80): land-w 40 widens by 40 and moves
            // x left by half of it, land-y 12 moves y down 12, and the height stays 80.
            Rect moved = UiLayout.Place(UiSchema.AuthCard, r, UiAnchor.Top);
            // the landscape screen (1280x720) takes the landscape nudges: grown about its centre (a
            // top anchor), then nudged down
            Near(new Rect(100 - 20 * s, 50 + 12 * s, 200 + 40 * s, 80), moved);
            // a right anchor keeps the right edge
            Assert.Equal(r.xMax, UiLayout.Place(UiSchema.AuthCard, r, UiAnchor.TopRight).xMax, 3);
            Assert.False(UiLayout.KB(UiSchema.BootSplashOn));
            Assert.Equal(3f, UiLayout.K(UiSchema.BootSplashHold), 3);
        }

        /// <summary>
        /// A live tune overrides reads without replacing the committed one: SetLive gives 4,
        /// Reapply goes back to the applied tune's 3, and UiLayout.Tune is still the same object.
        /// </summary>
        [Fact]
        public void AHeldKnobDrawsAndTheCommittedTuneComesBackOnReapply()
        {
            string why;
            var t = UiTune.FromJson("{\"kind\": \"ui\", \"name\": \"t\", \"p\": {\"boot.splash-hold\": 3}}", out why);
            // Cloned first so that changing the held copy leaves t at 3.
            var held = t.Clone();
            held.V[UiSchema.BootSplashHold.Id] = 4;
            UiLayout.Apply(t);
            UiLayout.SetLive(held);
            Assert.Equal(4f, UiLayout.K(UiSchema.BootSplashHold), 3);
            UiLayout.Reapply();
            Assert.Equal(3f, UiLayout.K(UiSchema.BootSplashHold), 3);
            Assert.Same(t, UiLayout.Tune);
        }

        /// <summary>
        /// Values outside a knob's range are clamped (99 becomes the knob's maximum), a fractional
        /// count is rounded (12.7 to 13), an unknown key is counted rather than refused, and a JSON
        /// of another kind sets the reason string.
        /// </summary>
        [Fact]
        public void APresetIsClampedToTheSchemaAndUnknownKnobsAreCounted()
        {
            string why;
            var t = UiTune.FromJson("{\"kind\": \"ui\", \"name\": \"Big One!\", \"p\": {\"boot.splash-hold\": 99, " +
                                    "\"vale.wilds-rain-n\": 12.7, \"no.such-knob\": 1}}", out why);
            Assert.Null(why);
            Assert.Equal("igne", t.Name);
            Assert.Equal(1, t.Unknown);
            Assert.Equal(UiSchema.BootSplashHold.Def.Max, t.V[UiSchema.BootSplashHold.Id]);
            Assert.Equal(13, t.V[UiSchema.ValeWildsRainN.Id]);
            // The clamped values survive a round trip through ToJson and FromJson.
            var back = UiTune.FromJson(t.ToJson("again"), out why);
            Assert.Equal(t.V, back.V);
            UiTune.FromJson("{\"kind\": \"look\"}", out why);
            Assert.NotNull(why);
        }

        // ---------------------------------------------------------------- the sign-in sheet

        [Fact]
        public void SignInRefusesABadEmailOrAShortPasswordAndSendsAGoodPair()
        {
            var asked = new System.Collections.Generic.List<string>();
            // The stub records each call and answers with an error text, so the test can count
            // submissions and check that the sheet shows the answer.
            AuthSheet.Authorize = (email, pw, register) => { asked.Add(email + "|" + pw + "|" + register); return Task.FromResult("WRONG PASSWORD"); };
            try
            {
                AuthSheet.Show(null);
                Run(AuthSheet.Draw);
                // Clicking the placeholder focuses the email field before typing.
                Click("operator@example.com");
                Type("ann@mail");
                // The empty password field draws as eight stars; once "secret1" is typed it draws
                // seven, the label clicked later.
                Click("********");
                Type("secret1");
                Assert.False(Drawn("AUTHORIZE ACCESS").Enabled);          // no dot after the @
                Click("AUTHORIZE ACCESS");
                Click("ann@mail");
                Type(".example");
                Click("*******");
                // Two backspaces cut "secret1" to "secre", five characters, which still leaves the
                // button disabled.
                Host.Queue(new Event(EventType.KeyDown) { keyCode = KeyCode.Backspace });
                Host.Queue(new Event(EventType.KeyDown) { keyCode = KeyCode.Backspace });
                Host.Frame();
                Assert.False(Drawn("AUTHORIZE ACCESS").Enabled);          // five characters
                Click("AUTHORIZE ACCESS");
                // Neither disabled click reached Authorize.
                Assert.Empty(asked);
                // "secret" is six characters, and the button enables; the pair is sent with
                // register false.
                Type("t");
                Assert.True(Drawn("AUTHORIZE ACCESS").Enabled);
                Click("AUTHORIZE ACCESS");
                Assert.Equal(new[] { "ann@mail.example|secret|False" }, asked);
                Drawn("WRONG PASSWORD");
                // A refused sign-in does not count as a choice.
                Assert.False(AuthSheet.Chosen);
            }
            finally { AuthSheet.Authorize = null; AuthSheet.Hide(); }
        }

        [Fact]
        public void PlayOfflineRecordsTheGuestChoiceAndQuitQuits()
        {
            int guests = 0;
            // The callback counts guest choices: PLAY OFFLINE calls it once, hides the sheet and
            // marks the choice made.
            AuthSheet.Show(() => guests++);
            Run(AuthSheet.Draw);
            Assert.False(AuthSheet.Chosen);
            Click("PLAY OFFLINE");
            Assert.Equal(1, guests);
            Assert.False(AuthSheet.Visible);
            Assert.True(AuthSheet.Chosen);
            Assert.Equal("playing offline", AuthSheet.ChoiceLabel);
            AuthSheet.Show(null);
            // The host object from Run is still in place, so one frame redraws the reopened sheet.
            Host.Frame();
            Click("QUIT");
            Assert.True(Host.QuitRequested);
            AuthSheet.Hide();
        }

        // ---------------------------------------------------------------- the SYSTEM sheet

        [Fact]
        public void DeletingTheAccountWaitsForTheTypedWord()
        {
            int deletes = 0;
            // The hook's answer "room" comes back as the sheet's refusal text checked at the end.
            SysSheet.SignedIn = () => true;
            SysSheet.DeleteAccount = () => { deletes++; return Task.FromResult("room"); };
            try
            {
                SysSheet.Show(SysSheet.TabAccount);
                Run(SysSheet.Draw);
                // the started game's codex row stands above: the wheel scrolls DELETE into the sheet
                for (int i = 0; i < 20 && GUIRecord.Find("DELETE") == null; i++)
                {
                    // Up to 20 wheel steps over SIGN OUT; the loop stops as soon as DELETE is
                    // drawn.
                    Host.Queue(new Event(EventType.ScrollWheel) { mousePositionScreen = Drawn("SIGN OUT").ScreenRect.center, delta = new Vector2(0f, 3f) });
                    Host.Frame();
                }
                Click("DELETE");
                Drawn("TYPE DELETE TO CONFIRM");
                Click("DELETE MY ACCOUNT");
                Assert.Equal(0, deletes);
                // A press 40 px below the prompt focuses the confirm field, which has no label of
                // its own to click.
                Host.Queue(new Event(EventType.MouseDown) { mousePositionScreen = Drawn("TYPE DELETE TO CONFIRM").ScreenRect.center + new Vector2(0, 40) });
                Host.Frame();
                Type("delet");
                Click("DELETE MY ACCOUNT");
                Assert.Equal(0, deletes);
                // Typed in lower case, "delete" is accepted; "delet" alone kept the delete from
                // running.
                Type("e");
                Click("DELETE MY ACCOUNT");
                Assert.Equal(1, deletes);
                Drawn("AN OPERATOR IS IN A ROOM WITH YOU");                   // the refusal, in words
            }
            finally { SysSheet.SignedIn = null; SysSheet.DeleteAccount = null; SysSheet.Hide(); }
        }

        [Fact]
        public void TheArchiveTabsExportIsReadBackByItsImportIntoAFreshArchive()
        {
            // Registers the SYSTEM sheet's hooks as the player's start would, before any scene
            // loads; export and import go through them.
            Host.RunInitializers(typeof(OsChromeHost).Assembly, RuntimeInitializeLoadType.BeforeSceneLoad);   // the SYSTEM sheet's hooks, as the player starts
            string id;
            using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active))
                id = st.AddEntity(ArchiveStore.SeedFromText("sys backup"), "scan").Id;
            try
            {
                SysSheet.Show(SysSheet.TabArchive);
                Run(SysSheet.Draw);
                Drawn("1 of ");                                                // ROOM: the archive's count
                Click("EXPORT");
                Assert.Single(Directory.GetFiles(Path.Combine(_dir, "exports"), "archive-backup-*.txt"));
                // Deleting the active slot's files empties the archive, so the one entity found
                // afterwards can only come from the import.
                foreach (string f in ArchiveStore.SlotFiles(_dir, ArchiveSlot.Active)) File.Delete(f);
                Click("IMPORT");
                // The import answers one frame later, so the store is opened only after this
                // frame.
                Host.Frame();                                                  // the picker answers from its pump
                using (var st = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active))
                {
                    Assert.Equal(1, st.Count);
                    Assert.Equal("scan", st.Get(id).Provenance);
                }
            }
            finally { SysSheet.Hide(); }
        }

        // ---------------------------------------------------------------- the guide

        [Fact]
        public void TheGuideHoldsOnlyTheLinesItsGateHolds()
        {
            // The gate holds only "operator.account"; while the guide is off everything is allowed
            // regardless.
            Guide.Gate = id => id != "operator.account";
            Assert.True(Guide.Allows("operator.account"));                  // the guide is off
            Guide.On = true;
            // Clears earlier marks so the only note queued is the one this check records.
            Guide.ClearMarks();
            Assert.False(Guide.Allows("operator.account"));
            Assert.True(Guide.Allows("sys.codex"));
            Guide.Note n;
            Assert.True(Guide.Next(out n));
            Assert.Equal("held", n.Evt);
            Assert.Equal("operator.account", n.Arg);
            Assert.False(Guide.Next(out n));
            // A gate that throws is treated as allowing the line.
            Guide.Gate = id => { throw new InvalidOperationException(); };
            Assert.True(Guide.Allows("operator.account"));                  // a throwing gate allows
        }

        // ---------------------------------------------------------------- drawing

        [Fact]
        public void ACanvasKeepsToTheLargestSideAndPresentsItsLabels()
        {
            var c = new Canvas2D { Msaa = 1 };
            // A 200 x 100 canvas asked for a 400 x 4000 texture gets 400 x 2048: only the side
            // over the limit is cut.
            Assert.True(c.Begin(200, 100, 400, 4000, new Color(1f, 0f, 0f, 1f)));
            c.FillRect(10, 10, 50, 20, Color.white);
            c.Text("SIGNAL 42", 100, 50, 12, Color.white, TextAnchor.MiddleCenter);
            c.End();
            Assert.Equal(400, c.Texture.width);
            Assert.Equal(2048, c.Texture.height);                           // clamped to the largest side

            // Presented into a 400 x 200 rect at (100, 100), the canvas is drawn at twice its
            // size, so its label at (100, 50) lands at 100 + 2 x 100 = 300 and 100 + 2 x 50 = 200.
            Run(() => { c.Present(new Rect(100, 100, 400, 200)); return true; });
            var label = Drawn("SIGNAL 42");
            Assert.Equal(300f, label.ScreenRect.center.x, 1);               // canvas (100, 50) at twice the size
            Assert.Equal(200f, label.ScreenRect.center.y, 1);
            c.Release();
        }

        /// <summary>
        /// Has no assertion: it passes if neither FillPoly nor End throws when the polygon's
        /// triangles go into a batch already holding 19866 triangles.
        /// </summary>
        [Fact]
        public void ALargePolygonFillsABatchThatIsNearlyFull()
        {
            var c = new Canvas2D { Msaa = 1 };
            Assert.True(c.Begin(200, 100, 400, 200, Color.black));
            for (int i = 0; i < 19866; i++) c.Triangle(0, 0, Color.white, 1, 0, Color.white, 0, 1, Color.white);
            var ring = new Vector2[200];
            // 200 points at 0.0314 rad each span about 6.28 rad, nearly a full circle of radius 40
            // around the canvas centre.
            for (int i = 0; i < ring.Length; i++) ring[i] = new Vector2(100 + 40 * Mathf.Cos(i * 0.0314f), 50 + 40 * Mathf.Sin(i * 0.0314f));
            c.FillPoly(ring, ring.Length, Color.white);
            c.End();
            c.Release();
        }

        [Fact]
        public void TheMarketPaintsAnItemAndAVale()
        {
            int w, h;
            // The badge is a square of ICON pixels, four bytes a pixel (RGBA), so index 3 is the
            // top-left pixel's alpha.
            byte[] px = MarketPaint.Paint(MarketPaint.Badge, "crown", "#ffce4a", "CROWN", 1, out w, out h);
            Assert.Equal(MarketPaint.ICON, w);
            Assert.Equal(MarketPaint.ICON * MarketPaint.ICON * 4, px.Length);
            Assert.Equal(0, px[3]);                                         // the corner stays clear
            // Byte offset of the centre pixel: row h / 2, column w / 2, times four bytes.
            int mid = ((h / 2) * w + w / 2) * 4;
            Assert.Equal(255, px[mid + 3]);                                 // the badge fills the middle
            // Painting is deterministic: the same arguments give the same bytes, and another
            // colour gives others.
            Assert.Equal(px, MarketPaint.Paint(MarketPaint.Badge, "crown", "#ffce4a", "CROWN", 1, out w, out h));
            Assert.NotEqual(px, MarketPaint.Paint(MarketPaint.Badge, "crown", "#2fa0f2", "CROWN", 1, out w, out h));

            // The last number scales the output: at 2 the vale is twice VALE_W by twice VALE_H,
            // and every pixel's alpha is 255.
            byte[] vale = MarketPaint.Paint(MarketPaint.Vale, "ember-reach", null, null, 2, out w, out h);
            Assert.Equal(MarketPaint.VALE_W * 2, w);
            Assert.Equal(MarketPaint.VALE_H * 2, h);
            Assert.True(Enumerable.Range(0, w * h).All(i => vale[i * 4 + 3] == 255));   // the scene covers the card
            Assert.Throws<ArgumentOutOfRangeException>(() => MarketPaint.Paint(9, "x", null, null, 1, out w, out h));
        }

    }
}
