/*
 * Drives the Card scene, the codex and the phone sheets end to end. Each test seeds entities into
 * an ArchiveStore in a per-instance temporary folder. It then boots a scene or draws a sheet
 * through Host, steps frames, reads what GUIRecord captured and taps the screen rectangle of the
 * drawn text. Host, the sheet Draw hook and static flags such as ArchiveStore.AtHomeApp,
 * CardScreen.Deck and CardScreen.OpenId are shared statics. So the constructor configures the host
 * before anything runs, and Dispose shuts it down, hides every sheet and clears those statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Buddies.Cards;
using Buddies.Cards.Codex;
using Buddies.Cards.Looks;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Evolution.Organism;
using Buddies.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Buddies.Tests
{
    /// <summary>Part 008: the Card scene (browse, turn, read, decorate, manage), the codex, and a rule
    /// of each phone sheet, through the archive store in a temporary folder. The scenes are started
    /// as the player starts them: these run with the booted-game tests, last.</summary>
    [Collection("engine stand-in")]
    public class CardsTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance gives each test its own archive folder, since xUnit builds
        /// a new class instance for every test.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "buddies-cards-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// GameObjects made by Sheet, destroyed in Dispose.
        /// </summary>
        readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Stores opened through Store(); Dispose closes any the test has not closed itself.
        /// </summary>
        readonly List<ArchiveStore> _open = new List<ArchiveStore>();

        public CardsTests()
        {
            Directory.CreateDirectory(_dir);
            // The host must know the folder before any scene boots or any frame runs.
            Host.Configure(_dir, 1080, 1920);
        }

        public void Dispose()
        {
            Host.Shutdown();
            // Draw is static, so if it stayed set, the next test's SheetHost would draw this
            // test's sheet.
            SheetHost.Draw = null;
            MarketSheet.Hide(); CircuitSheet.Hide(); DailySheet.Hide(); WallSheet.Hide(); OperatorFile.Hide();
            if (DecorateSheet.Visible) DecorateSheet.Hide();
            foreach (var g in _made) if (g != null) UnityEngine.Object.DestroyImmediate(g);
            foreach (var s in _open) if (!s.Disposed) s.Dispose();
            CardScreen.Deck = null; CardScreen.OpenId = null;
            CodexSheet.Release();
            ArchiveStore.AtHomeApp = false;
            // A failed delete is swallowed so that a locked file cannot fail a test during
            // cleanup.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        /// <summary>Draws a phone sheet from OnGUI, as the screen that opens it would: no screen of this
        /// build draws the market, circuit, daily, wall or operator sheets.</summary>
        sealed class SheetHost : MonoBehaviour
        {
            /// <summary>
            /// Called on every OnGUI pass; the bool it returns is ignored here.
            /// </summary>
            public static Func<bool> Draw;
            void OnGUI() { if (Draw != null) Draw(); }
        }

        ArchiveStore Store()
        {
            // Each call opens a new handle on the same folder, so a store opened after a scene
            // acted reads what the scene wrote.
            var s = new ArchiveStore(_dir, "offline");
            _open.Add(s);
            return s;
        }

        List<string> Seed(int n)
        {
            var ids = new List<string>();
            // The using block closes the seeding store before the caller opens its own stores or
            // boots a scene.
            using (var st = new ArchiveStore(_dir, "offline"))
                for (int i = 0; i < n; i++) ids.Add(st.AddEntity(ArchiveStore.SeedFromText("card-" + i), "scan").Id);
            return ids;
        }

        /// <summary>The Card scene as the home screen opens it: the deck and the card, then the scene
        /// (SceneRoots makes its root), on the archive's role the test chose (the start makes it the
        /// home app's).</summary>
        CardScreen OpenCard(List<string> deck, string id)
        {
            // Booting makes the archive the home app's, so the value the test chose is saved here
            // and put back after Boot.
            bool home = ArchiveStore.AtHomeApp;
            CardScreen.Deck = deck;
            CardScreen.OpenId = id;
            // Deck and OpenId are set before Boot because the scene reads them as it starts.
            Host.Boot(typeof(CardScreen).Assembly, "Card");
            ArchiveStore.AtHomeApp = home;
            // Three frames let the scene start and draw before the CardScreen is looked up.
            Frames(3);
            return UnityEngine.Object.FindAnyObjectByType<CardScreen>();
        }

        void Sheet(Func<bool> draw)
        {
            // Set before the component exists, so its very first OnGUI already draws the sheet.
            SheetHost.Draw = draw;
            var go = new GameObject("sheet");
            _made.Add(go);
            go.AddComponent<SheetHost>();
            // Two frames leave the sheet's text in GUIRecord.LastFrame for the next Drawn or
            // Click.
            Frames(2);
        }

        static void Frames(int n) { for (int i = 0; i < n; i++) Host.Frame(); }

        static CardDeck Deck() { return UnityEngine.Object.FindAnyObjectByType<CardDeck>(); }

        static GUIText Drawn(string text)
        {
            // the text itself first, else the newest one that holds it
            GUIText? t = GUIRecord.LastFrame.Where(x => x.Text == text).Select(x => (GUIText?)x).LastOrDefault() ?? GUIRecord.Find(text);
            // On failure the message lists every text of the last frame, showing what was on
            // screen instead.
            Assert.True(t.HasValue, "\"" + text + "\" is not drawn; drawn: " + string.Join(" | ", GUIRecord.LastFrame.Select(x => x.Text)));
            return t.Value;
        }

        static void Tap(Vector2 p)
        {
            // A move, then a press and a release each given their own frame, so the control sees
            // hover, press and release in turn.
            Host.Queue(new Event(EventType.MouseMove) { mousePositionScreen = p });
            Host.Queue(new Event(EventType.MouseDown) { mousePositionScreen = p, button = 0 });
            Host.Frame();
            Host.Queue(new Event(EventType.MouseUp) { mousePositionScreen = p, button = 0 });
            Host.Frame();
        }

        /// <summary>
        /// The extra frame draws the control's reaction before the next lookup.
        /// </summary>
        static void Click(string text) { Tap(Drawn(text).ScreenRect.center); Host.Frame(); }

        // ---------------------------------------------------------------- the Card scene

        [Fact]
        public void TheDeckKeepsTheHomeScreensOrderAndItsButtonsAnswer()
        {
            ArchiveStore.AtHomeApp = true;               // the home build
            var ids = Seed(3);
            var order = new List<string> { ids[2], ids[0], ids[1] };
            var cs = OpenCard(order, ids[0]);
            CardDeck deck = Deck();
            Assert.Equal(order, deck.Ids);
            // ids[0] is second in the order {ids[2], ids[0], ids[1]}, so the deck opens at index
            // 1.
            Assert.Equal(1, deck.Index);
            // From index 1 a step reaches ids[1], the last of the order.
            cs.Step(1);
            Assert.Equal(ids[1], CardScreen.OpenId);
            cs.Step(1);                                   // the last card stays the last
            Assert.Equal(ids[1], CardScreen.OpenId);
            deck.OnButton(CardPainter.BTN_WAKE);
            Assert.True(deck.Waking);
            deck.OnButton(CardPainter.BTN_INSPECT);
            Assert.True(deck.Inspect);
            deck.OnButton(CardPainter.BTN_BATTLE);        // the home build keeps the arena on the phone
            Frames(2);
            // After BTN_BATTLE the Card scene stays active, whereas BTN_ARCHIVE goes on to load
            // Archive.
            Assert.Equal("Card", SceneManager.GetActiveScene().name);
            deck.OnButton(CardPainter.BTN_ARCHIVE);
            Frames(2);
            Assert.Equal("Archive", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void TheExpandKeyTurnsTheCardAndItsBackPagesThroughThePanels()
        {
            var ids = Seed(2);
            SysSheet.CardFlip = true;
            // The back's remembered panel is reset before the scene opens, so the turned card
            // starts on its first panel.
            CardBack.PanelMem = 0;
            var cs = OpenCard(ids, ids[0]);
            CardDeck deck = Deck();
            deck.OnButton(CardPainter.BTN_EXPAND);
            // Waits up to 120 frames for the turn to land; if it never lands, the assert fails
            // instead of hanging.
            for (int i = 0; i < 120 && !deck.BackLanded; i++) Host.Frame();
            Assert.True(deck.BackLanded);
            // One more frame lets CardBack report Landed and draw its panel text.
            Host.Frame();
            Assert.True(CardBack.Landed);
            Drawn("IDENTITY");                           // THE FILE is the first panel
            // the shift key right of the panel's name, tapped where the back shows it
            CardBackGeo.Box next = CardBackGeo.Next;
            // BackRectOf maps a box from the back's own geometry to screen space, so the tap lands
            // on the key wherever the back is drawn.
            Tap(deck.BackRectOf(new Rect(next.X, next.Y, next.W, next.H)).center);
            Frames(2);
            // Next moves from panel 0 to panel 1, which the back names WAR.
            Assert.Equal(1, CardBack.PanelMem);
            Assert.Equal("WAR", deck.BackLook.PanelName);
            Drawn("IN BATTLE");
            CardBackGeo.Box flip = CardBackGeo.Flip;
            Tap(deck.BackRectOf(new Rect(flip.X, flip.Y, flip.W, flip.H)).center);
            for (int i = 0; i < 120 && deck.Flipped; i++) Host.Frame();
            Assert.False(deck.Flipped);
        }

        [Fact]
        public void EveryTabReadsTheLifeAndAnEndedLifeOffersANewOne()
        {
            var ids = Seed(1);
            var st = Store();
            EntityRow row = st.Get(ids[0]);
            Sim life = st.LoadLife(row);
            // The dossier is built without a scene, from the row and its loaded life, with
            // NameLookup resolving ids through CardScreen.NameIn.
            var d = new Dossier(row, life) { Store = st, NameLookup = x => CardScreen.NameIn(st, x) };
            foreach (string tab in Dossier.TABS) Assert.NotEmpty(d.Tab(tab));
            // ORIGIN's first section holds a kind-2 item with a value, and a living life has no
            // kind-5 item in HISTORY.
            Assert.Contains(d.Tab("ORIGIN")[0].Items, it => it.Kind == 2 && !string.IsNullOrEmpty(it.Value));
            Assert.DoesNotContain(d.Tab("HISTORY").SelectMany(s => s.Items), it => it.Kind == 5);
            life.Alive = false;
            var ended = new Dossier(row, life) { Store = st };
            // Once Alive is false, HISTORY gains a kind-5 item whose value is "rebirth".
            Assert.Contains(ended.Tab("HISTORY").SelectMany(s => s.Items), it => it.Kind == 5 && it.Value == "rebirth");
            // With a null life the VITALS tab still reads, and its first item says "seed alone".
            var seedOnly = new Dossier(row, null);
            Assert.Contains("seed alone", seedOnly.Tab("VITALS")[0].Items[0].Value);
        }

        [Fact]
        public void DecoratingACardKeepsItsFavouriteAndNicknameInTheArchive()
        {
            var ids = Seed(2);
            SysSheet.CardFlip = false;
            var cs = OpenCard(ids, ids[1]);
            Deck().OnButton(CardPainter.BTN_MANAGE);
            Frames(2);
            Click("DECORATE");
            Assert.True(DecorateSheet.Visible);
            Click("FAVOURITE - TAP TO MARK THIS CARD");
            // Tapping the favourite row relabels it as marked.
            Drawn("FAVOURITE - MARKED");
            // the home app's window is landscape: the wheel scrolls DONE up into the sheet
            Vector2 over = Drawn("FAVOURITE - MARKED").ScreenRect.center;
            // Scrolls at most 20 wheel steps over the sheet until DONE is drawn.
            for (int i = 0; i < 20 && GUIRecord.Find("DONE") == null; i++)
            {
                Host.Queue(new Event(EventType.ScrollWheel) { mousePositionScreen = over, delta = new Vector2(0f, 3f) });
                Host.Frame();
            }
            Click("DONE");
            Assert.False(DecorateSheet.Visible);
            // A new store reads what the sheet saved, so the mark is checked in the archive and
            // not just on screen.
            var st = Store();
            Assert.True(st.Decor(ids[1]).Fav);
            // The back's file facts built from the archive report the favourite too.
            CardBack.FileFacts f = CardScreen.BuildFile(st, st.Get(ids[1]), null, x => CardScreen.MakeFacts(st, x, true), null, null, "");
            Assert.True(f.Fav);
            // The other card has no decor or is unmarked, so the mark lands only on the open card.
            Assert.False(st.Decor(ids[0]) != null && st.Decor(ids[0]).Fav);
        }

        [Fact]
        public void AnExpandedCardHoldsItsNineTabsInTwoRows()
        {
            var ids = Seed(1);
            SysSheet.CardFlip = false;
            // The remembered tab is reset to 0 before the card opens.
            CardView.TabMem = 0;
            OpenCard(ids, ids[0]);
            Deck().OnButton(CardPainter.BTN_EXPAND);
            Frames(2);
            GUIText history = GUIRecord.LastFrame.First(x => x.Text == "HISTORY"), family = GUIRecord.LastFrame.First(x => x.Text == "FAMILY");
            // With precision 1 the y values must agree to one decimal place: HISTORY and FAMILY
            // share a row, with FAMILY to the right.
            Assert.Equal(history.ScreenRect.y, family.ScreenRect.y, 1);
            Assert.True(family.ScreenRect.x > history.ScreenRect.x);
        }

        [Fact]
        public void ManageExtractsAfterASecondTapAndSellingWaitsForSignIn()
        {
            var ids = Seed(3);
            var cs = OpenCard(ids, ids[0]);
            // Bits read before extracting, to compare afterwards.
            int bits = Store().Bits;
            Deck().OnButton(CardPainter.BTN_MANAGE);
            Frames(2);
            // Offline, selling opens the market's card list with a notice that selling is online.
            Click("SELL THIS BUDDY");
            Assert.True(MarketSheet.CardListVisible);
            Drawn("Selling a buddy happens ONLINE");
            cs.Back();
            Deck().OnButton(CardPainter.BTN_MANAGE);
            Frames(2);
            Click("EXTRACT BUDDY");
            // The first tap only arms extraction: the entity is still in the archive.
            using (var st = new ArchiveStore(_dir, "offline")) Assert.NotNull(st.Get(ids[0]));
            // The second tap removes the entity and raises the bits.
            Click("TAP AGAIN TO EXTRACT");
            using (var st = new ArchiveStore(_dir, "offline"))
            {
                Assert.Null(st.Get(ids[0]));
                Assert.True(st.Bits > bits);
            }
            // The deck drops the extracted card, going from three cards to two.
            Assert.Equal(2, Deck().Ids.Count);
        }

        [Fact]
        public void ARingLookIsPaintedRoundTheThumbnailAndNeverOverIt()
        {
            // the operator's ring: the frame drawn at 1 px a unit round a 64-unit thumbnail at (40, 40)
            LookBakeResult r = LookBake.Ring(new LookCanvas(), CardLookData.Of("frame:ornate"), 64);
            // 40 units of frame on each side of the 64-unit thumbnail: 40 + 64 + 40 = 144.
            Assert.Equal(144, r.W);
            // Four bytes per pixel with alpha as byte 3. For example, (x, y) = (44, 44) reads byte
            // ((H - 45) * 144 + 44) * 4 + 3.
            Func<int, int, byte> alpha = (x, y) => r.Rgba[((r.H - 1 - y) * r.W + x) * 4 + 3];   // rows come bottom first
            // The thumbnail covers 40 to 103 on each axis, and the checked square is 44 to 99.
            for (int y = 44; y < 100; y++)                 // the thumbnail's hole, clear of its soft rounded edge
                for (int x = 44; x < 100; x++) Assert.Equal(0, alpha(x, y));
            // (35, 72) lies 5 units left of the hole, at its middle height (40 + 32).
            Assert.True(alpha(35, 72) > 0);              // the frame's band, left of it
            // Some pixels are painted, but not the whole canvas.
            Assert.True(r.Painted > 0 && r.Painted < r.W * r.H);
        }

        // ---------------------------------------------------------------- the codex

        [Fact]
        public void TheCodexReadsEveryChapterAndContinuesWhereTheReaderLeftOff()
        {
            List<CodexChapter> book = CodexSheet.Book;
            // The book holds these four chapters in this order.
            Assert.Equal(new[] { "cards", "vale", "arena", "privacy" }, book.Select(c => c.Id));
            Assert.All(book, c => Assert.DoesNotContain(c.Problems, p => p.Fail));
            var set = new List<CodexProblem>();
            // ValidateSet adds problems that span the whole book; none are expected.
            CodexText.ValidateSet(book, set);
            Assert.Empty(set);
            Assert.NotNull(book[1].SectionOf("deeds"));     // the sections the habitat opens the vale at
            Assert.NotNull(book[2].SectionOf("lobby"));

            // the vale's ? key opens its chapter over the Habitat screen
            Host.Boot(typeof(CardScreen).Assembly, "Habitat");
            // A 30-second wall-clock limit with 1 ms sleeps waits for Habitat to draw ADD A BUDDY.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (GUIRecord.Find("ADD A BUDDY") == null && DateTime.UtcNow < until) { Host.Frame(); System.Threading.Thread.Sleep(1); }
            Click("?");
            Assert.True(CodexSheet.Visible);
            Drawn("Where your buddies live");
            Click("CLOSE");
            Assert.False(CodexSheet.Visible);
            // After closing, ShowContinue reopens where the reader stopped, under the label
            // codex/vale.
            CodexSheet.ShowContinue();
            Assert.Equal("codex/vale", CodexSheet.PerfLabel);
            // A new store reads the saved place, a pref under LastKey that starts with "vale:".
            using (var st = new ArchiveStore(_dir, "offline"))
                Assert.StartsWith("vale:", st.Pref(CodexReadState.LastKey, ""));
        }

        // ---------------------------------------------------------------- the phone sheets

        [Fact]
        public void TheWardrobeWearsAFreeThemeItHolds()
        {
            Seed(1);
            var st = Store();
            // The wardrobe's kind is stored as a pref before the sheet opens.
            st.SetPref("wardrobe_kind", "theme");
            string was = st.Equipped("theme");
            MarketSheet.Show(st, "wardrobe");
            Sheet(MarketSheet.Draw);
            Click("WEAR");
            string now = st.Equipped("theme");
            Assert.NotEqual(was, now);
            // WEAR changed the equipped theme to one that is free.
            Assert.True(Wardrobe.IsFree(now));
            MarketSheet.Hide();
        }

        [Fact]
        public void TheFirstDailySignalBeginsAStreakAndLeadsToTheCircuit()
        {
            var st = Store();
            // The first signal collected in a fresh archive is day 1 of a new streak.
            DailySheet.Show(st, st.CollectDailySignal(new DateTime(2025, 3, 10, 9, 0, 0)));
            Sheet(DailySheet.Draw);
            Drawn("DAY 1");
            Drawn("a new streak begins");
            // The button closes the daily sheet and opens the circuit sheet.
            Click("THE CIRCUIT");
            Assert.False(DailySheet.Visible);
            Assert.True(CircuitSheet.Visible);
            CircuitSheet.Hide();
        }

        [Fact]
        public void AutoFillPutsTheArchivesBuddiesOnTheWall()
        {
            Seed(3);
            var st = Store();
            // The wall starts empty, so any slot after AUTO-FILL comes from the fill.
            Assert.Empty(st.WallSlots());
            WallSheet.Show(st);
            Sheet(WallSheet.Draw);
            Click("AUTO-FILL");
            Assert.NotEmpty(st.WallSlots());
            WallSheet.Hide();
        }

        [Fact]
        public void TheOperatorsPictureIsABuddyOfTheArchive()
        {
            var ids = Seed(1);
            var st = Store();
            // The picker's entry is tapped by the upper-cased name that BuddyName.Upper gives.
            string name = BuddyName.Upper(st.Get(ids[0]));
            OperatorFile.Show(st);
            Sheet(OperatorFile.Draw);
            Drawn("PLAYING OFFLINE");
            // Only drawn controls count, so a plain label reading RENAME would not fail this.
            Assert.DoesNotContain(GUIRecord.LastFrame, t => t.Control && t.Text == "RENAME");   // naming needs an online sign-in
            Click("SET PICTURE");
            Click(name);
            // Picking the buddy stores its id as the operator's picture.
            Assert.Equal(ids[0], st.OperatorPicture);
            OperatorFile.Hide();
        }
    }
}
