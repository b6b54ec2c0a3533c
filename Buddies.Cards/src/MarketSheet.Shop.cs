/*
 * Draws the market's shop tab and turns a pressed buy button into a purchase. DrawShop lays out
 * five shelves (archive slots, provisioner, deeds, blueprints, stims) through ShelfTiles.
 * ShelfTiles sizes each tile with TileH and ArtTop, draws it with ShopTile, and hands the pressed
 * row back by ref. DrawShop then uses the shelf that produced the press to choose between a
 * Nexus.Buy call when _online and an offline _store purchase gated by NexusReady. Tile heights are
 * cached on each Row in H, HW and HF. The file also declares static state shared by the market
 * tabs and the row records they draw.
 */
using System;
using System.Collections.Generic;
using Buddies.Data.Market;
using Buddies.Net;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Cards
{
    public static partial class MarketSheet
    {
        // Asks for the art of every row that has some, so it is ready by the time the tile is drawn.
        static void WantArt(List<Row> rows)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // A negative ArtK marks a row with no art; zero and above send ArtK, ArtV and ArtC
                // to MarketArt, the same triple that ArtPic later draws with.
                if (rows[i].ArtK >= 0)
                    MarketArt.Want(rows[i].ArtK, rows[i].ArtV, rows[i].ArtC, null);
            }
        }

        // The icon drawn for a provisioner item kind; proc tells whether the icon is drawn procedurally.
        static string ProvIcon(string key, out bool proc)
        {
            // proc starts false, so only "meal" and "blossom" report a procedural icon; any key
            // not listed, including null, falls through to "eye".
            proc = false;
            switch (key)
            {
                case "meal":
                    proc = true;
                    return "sun";
                case "berry":
                    return "berry";
                case "herb":
                    return "plus";
                case "toy":
                    return "star";
                case "blossom":
                    proc = true;
                    return "spark";
                default:
                    return "eye";
            }
        }

        // Height of a shop tile, cached on the row until the tile width or the font size changes.
        static float TileH(Row m, float tw, Palette P)
        {
            string sub = SubOf(m, P);
            // inner is the description width, tile width less 10 scaled units of padding on each
            // side, the same width ShopTile measures the description with.
            float inner = tw - 20f * UIKit.Scale;
            // The cache is keyed on that width and on _val's font size; a change in UIKit.Scale
            // changes inner and forces a new measurement. HW and HF start at -1 on a fresh Row, so
            // a new row misses the cache.
            if (m.HW != inner || m.HF != _val.fontSize)
            {
                float s = UIKit.Scale;
                // The sum follows ShopTile's layout top to bottom: 10 pad, art and name block, 6
                // gap, description, 8 slack, price line, 2, tag line, 8, the 38-unit button, 10
                // pad. At scale 1 with no art, the fixed part is 10+30+6+8+2+8+38+10 = 112 plus
                // the description and the two line heights.
                m.H = 10f * s + ArtTop(m, tw) + 6f * s + H(_val, sub, inner) + 8f * s
                    + UIKit.LineH(_price) + 2f * s + UIKit.LineH(_tagSt) + 8f * s + 38f * s + 10f * s;
                m.HW = inner;
                m.HF = _val.fontSize;
            }
            return m.H;
        }

        // Space taken by the art and the name line above the description.
        static float ArtTop(Row m, float tw)
        {
            float s = UIKit.Scale;
            // ArtK 0 is wide art, as wide as the tile's inner area with a 288:156 aspect. For tw
            // 308 at scale 1 that is 288 by 156, and adding the 6 gap and the 30-unit name line
            // gives 192.
            if (m.ArtK == 0)
                return (tw - 20f * s) * 156f / 288f + 6f * s + 30f * s;
            // Any other art is a TILE_ART square; rows without art keep only the 30-unit icon and
            // name line.
            if (m.ArtK >= 0)
                return TILE_ART * s + 6f * s + 30f * s;
            return 30f * s;
        }

        // Draws the row's art with a frame, or an icon plate when the art is not there yet.
        static void ArtPic(Rect r, Row m, Color tc)
        {
            // All painting happens in Repaint; in layout and input events this method does
            // nothing.
            if (Event.current.type != EventType.Repaint) return;
            // When MarketArt reports the art as drawn, only a frame in the tint at 55% alpha goes
            // over it, with a different frame argument for wide and square art.
            if (MarketArt.Draw(r, m.ArtK, m.ArtV, m.ArtC, null))
            {
                UIKit.DrawPanel(r, Color.clear, A(tc, 0.55f), m.ArtK == 0 ? 10f : 14f, 1.4f, 0f, 0f);
                return;
            }
            // The fallback plate scales the tint to 20% (blue to 24%) for its fill. Its icon is
            // 60% of the shorter side, centred: a 120 by 80 rect gets a 48-unit square icon.
            UIKit.DrawPanel(r, new Color(tc.r * 0.2f, tc.g * 0.2f, tc.b * 0.24f, 1f), A(tc, 0.7f), 12f, 1.2f, 0f, 0f);
            float side = Mathf.Min(r.width, r.height) * 0.6f;
            Ico(new Rect(r.center.x - side / 2f, r.center.y - side / 2f, side, side), m.Ico, m.IcoP, tc);
        }

        // One shop tile; returns true when its buy button was pressed.
        static bool ShopTile(Rect r, Row m, Palette P)
        {
            float s = UIKit.Scale;
            bool pressed = false;
            bool repaint = Event.current.type == EventType.Repaint;
            // A row is armed when its Arm key equals _armed and under 3 seconds of unscaled time
            // have passed since _armedAt. Armed rows get a gold frame and a "TAP AGAIN" caption.
            bool armed = m.Arm != null && Time.unscaledTime - _armedAt < 3f && string.Equals(_armed, m.Arm);
            bool afford = _bits >= m.Price;
            // Room 0 means the item takes no archive space. Otherwise the count after buying must
            // stay within _cap: with 48 held, a cap of 50 and Room 3, 51 > 50 blocks the purchase.
            bool room = m.Room == 0 || _count + m.Room <= _cap;
            // Ok defaults to true on Row, so by default only money and room decide whether the
            // button is live.
            bool buyable = m.Ok && afford && room;
            Color ink = TabInk();
            // The button is pinned 10 units above the tile's bottom and is 38 tall, the space
            // TileH reserves at the end of its sum.
            Rect btn = new Rect(r.x + 10f * s, r.yMax - 48f * s, r.width - 20f * s, 38f * s);

            // Panel, art and texts are drawn only on Repaint. The guide target and the button
            // below run on every event so clicks are still received.
            if (repaint)
            {
                bool lit = m.State == null && buyable;
                // The border colour goes by priority: gold when armed or Gold, then the tab ink
                // when lit, else the plain line colour.
                UIKit.DrawPanel(r, P.Deep, armed || m.Gold ? P.Gold : lit ? A(ink, 0.6f) : P.Line,
                    UiSchema.MarketRow, 12f, lit ? 1.8f : 1.5f, armed ? 5f : 0f, 0f);

                Rect head;
                if (m.ArtK >= 0)
                {
                    // This geometry matches ArtTop exactly; changing one without the other would
                    // leave the cached height wrong.
                    Rect art = m.ArtK == 0
                        ? new Rect(r.x + 10f * s, r.y + 10f * s, r.width - 20f * s, (r.width - 20f * s) * 156f / 288f)
                        : new Rect(r.center.x - TILE_ART * s / 2f, r.y + 10f * s, TILE_ART * s, TILE_ART * s);
                    ArtPic(art, m, ink);
                    head = new Rect(r.x + 10f * s, art.yMax + 6f * s, r.width - 20f * s, 30f * s);
                    Fit(head, m.Name, _rowM, PalCol(m, P));
                }
                else
                {
                    // Rows without art get a 30-unit icon plate at the top left, with the name
                    // fitted into the rest of that line.
                    head = new Rect(r.x + 10f * s, r.y + 10f * s, 30f * s, 30f * s);
                    UIKit.DrawPanel(head, new Color(ink.r * 0.2f, ink.g * 0.2f, ink.b * 0.24f, 1f), A(ink, 0.7f), 15f, 1.2f, 0f, 0f);
                    Ico(head, m.Ico, m.IcoP, ink);
                    Fit(new Rect(head.xMax + 8f * s, head.y, r.xMax - head.xMax - 18f * s, head.height), m.Name, _rowM, PalCol(m, P));
                }

                string sub = SubOf(m, P);
                float subY = head.yMax + 6f * s;
                float subH = H(_val, sub, r.width - 20f * s);
                Label(new Rect(r.x + 10f * s, subY, r.width - 20f * s, subH), sub, _val, m.Tint ? Color.white : P.Dim);

                // The price and tag lines stack upward from the button, so they stay at the
                // bottom. A tile stretched to its taller neighbour's height puts the extra space
                // between description and price.
                float tagY = btn.y - 8f * s - UIKit.LineH(_tagSt);
                float priceY = tagY - 2f * s - UIKit.LineH(_price);
                if (m.State == null && m.PriceT != null)
                    PriceTag(new Rect(r.x + 10f * s, priceY, r.width - 20f * s, UIKit.LineH(_price)), m.PriceT, afford, _price);

                Rect tag = new Rect(r.x + 10f * s, tagY, r.width - 20f * s, UIKit.LineH(_tagSt));
                // Only one tag is shown. A missing-money note comes first, then the no-room
                // warning, and then Have, which is also the only tag left once State is set.
                if (m.State == null && !afford && m.Need != null)
                    Fit(tag, m.Need, _tagSt, Plain.BAD);
                else if (m.State == null && !room)
                    Fit(tag, "NO ROOM IN YOUR ARCHIVE", _tagSt, Plain.BAD);
                else if (m.Have != null)
                    Fit(tag, m.Have, _tagSt, m.Ok ? Plain.INFO : Plain.OKAY);
            }

            // The guide target is registered on every event with the button rect, whether or not
            // the button is live.
            if (m.Tid != null)
                Guide.Target(m.Tid, btn);

            // A State replaces the button with a pill, and an unbuyable row gets a dimmed key.
            // Only the live button can set pressed.
            if (m.State != null)
                Pill(new Rect(btn.x + 10f * s, btn.y + 5f * s, btn.width - 20f * s, btn.height - 10f * s), m.State, StateCol(m.State), false);
            else if (buyable)
                pressed = Btn(btn, armed ? "TAP AGAIN" : m.Btn, UIKit.BtnPri);
            else
                DimKey(btn, m.Btn);
            return pressed;
        }

        // Lays a shelf's rows out in one or two columns; only rows on screen are drawn.
        static void ShelfTiles(ref float y, float w, float vh, List<Row> rows, Palette P, ref Row hit)
        {
            float s = UIKit.Scale;
            float gap = 6f * s;
            // Two columns start at 300 scaled units of width. For w 400 at scale 1, tw = (400 - 6)
            // / 2 = 197.
            int cols = w >= 300f * s ? 2 : 1;
            float tw = (w - gap * (cols - 1)) / cols;
            // Each pass fills one line of up to cols tiles; with two columns and an odd count, the
            // last tile sits alone on the left.
            for (int first = 0; first < rows.Count; first += cols)
            {
                // Every tile in a line gets the height of the tallest one so side-by-side tiles
                // line up.
                float tallest = 0f;
                for (int c = 0; c < cols && first + c < rows.Count; c++)
                    tallest = Mathf.Max(tallest, TileH(rows[first + c], tw, P));

                // Lines outside 0..vh, with a 4-unit margin, are not drawn, but y still advances
                // so the total height stays the same while scrolling.
                bool visible = y + tallest >= -4f * s && y <= vh + 4f * s;
                float rowH = tallest;
                for (int c = 0; c < cols && first + c < rows.Count; c++)
                {
                    // UiLayout.Place may change the rect, so rowH takes the larger placed height
                    // to keep the next line from overlapping.
                    Rect place = UiLayout.Place(UiSchema.MarketRow, new Rect(c * (tw + gap), y, tw, tallest), UiAnchor.TopLeft);
                    rowH = Mathf.Max(rowH, place.height);
                    // hit is only written on a press, so a row pressed earlier stays in hit unless
                    // a later row is pressed in the same pass.
                    if (visible && ShopTile(place, rows[first + c], P))
                        hit = rows[first + c];
                }
                y += rowH + gap;
            }
        }

        static void DrawShop(ref float y, float w, float vh, float s, Palette P)
        {
            // hit carries one pressed row across all shelves. shelf is set only while still null,
            // so it names the first shelf after which hit became non-null.
            Row hit = null;
            string shelf = null;
            Banner(ref y, w, P);

            Section(ref y, w, "ARCHIVE SLOTS", _slotsNote, P);
            ShelfTiles(ref y, w, vh, _slotRows, P, ref hit);
            if (hit != null && shelf == null) shelf = "slots";

            Section(ref y, w, "THE PROVISIONER", "food, treats and toys", P);
            ShelfTiles(ref y, w, vh, _provRows, P, ref hit);
            if (hit != null && shelf == null) shelf = "prov";

            Section(ref y, w, "DEEDS", "vale programs - buy one, run it on your uplink", P);
            Row deed = null;
            // Deeds collect into their own variable and count only when the row has a Tag and no
            // earlier shelf produced a hit.
            ShelfTiles(ref y, w, vh, _deedRows, P, ref deed);
            if (deed != null && deed.Tag != null && hit == null)
            {
                hit = deed;
                shelf = "deed";
            }

            Section(ref y, w, "BLUEPRINTS", "buildings for the vale", P);
            ShelfTiles(ref y, w, vh, _bpRows, P, ref hit);
            if (hit != null && shelf == null) shelf = "blueprint";

            Section(ref y, w, "STIMS", "battle boosts", P);
            ShelfTiles(ref y, w, vh, _stimRows, P, ref hit);
            if (hit != null && shelf == null) shelf = "stim";

            if (hit == null) return;

            // Every shelf row is expected to carry a MarketItem in Tag; the cast throws for
            // anything else.
            MarketItem it = (MarketItem)hit.Tag;
            switch (shelf)
            {
                case "slots":
                    // A slot row's Val is the number of slots in the pack.
                    BuySlots(hit.Val, it);
                    return;

                case "prov":
                    // Provisioner items are always bought five at a time. Online, the message uses
                    // the server's reply total; offline, it uses it.Price * 5 after the NexusReady
                    // check.
                    if (_online)
                    {
                        Online(() => Nexus.Buy(it.Item, 5),
                            p => it.Name + " x5 IN THE SATCHEL  -  " + N(p.Total) + " BITS",
                            "market.bought", it.Item);
                        return;
                    }
                    if (!NexusReady()) return;
                    Say(_store.BuyProvisionOffline(it.Key, 5), it.Name + " x5 IN THE SATCHEL  -  " + N(it.Price * 5) + " BITS",
                        "market.bought", it.Item);
                    return;

                case "deed":
                    // The server's price moved since the shelf was built: show the new one before buying.
                    if (_online && hit.Price != MarketItems.OnlinePriceOf(it.Item, Nexus.ServerVersion))
                    {
                        After();
                        Play("error");
                        Toast("THE PRICE WAS UPDATED - CHECK IT AND TAP BUY AGAIN", true);
                        return;
                    }
                    // Online, the deed lands on the uplink. The offline branch shows its own
                    // message without a price.
                    if (_online)
                    {
                        Online(() => Nexus.Buy(it.Item, 1),
                            p => it.Name + " IS ON YOUR UPLINK  -  " + N(p.Total) + " BITS  -  RUN IT FROM THE VALE'S DEEDS",
                            "market.bought", it.Item);
                        return;
                    }
                    if (!NexusReady()) return;
                    Say(_store.BuyDeedOffline(it.Key), it.Name + " IS YOURS  -  RUN IT FROM THE VALE'S DEEDS",
                        "market.bought", it.Item);
                    return;

                case "blueprint":
                    if (_online)
                    {
                        Online(() => Nexus.Buy(it.Item, 1),
                            p => it.Name + " IN THE SATCHEL  -  SET IT DOWN IN THE VALE",
                            "market.bought", it.Item);
                        return;
                    }
                    if (!NexusReady()) return;
                    Say(_store.BuyBlueprintOffline(it.Key, 1), it.Name + " IN THE SATCHEL  -  SET IT DOWN IN THE VALE",
                        "market.bought", it.Item);
                    return;

                // The default branch handles the stim shelf, one unit per purchase, online through
                // Nexus.Buy or offline through _store.BuyStim.
                default:
                    if (_online)
                    {
                        Online(() => Nexus.Buy(it.Item, 1),
                            p => it.Name + " x1  -  READY FOR YOUR NEXT BATTLE",
                            "market.bought", it.Item);
                        return;
                    }
                    if (!NexusReady()) return;
                    Say(_store.BuyStim(it.Key, 1), it.Name + " x1  -  READY FOR YOUR NEXT BATTLE",
                        "market.bought", it.Item);
                    return;
            }
        }

        /// <summary>
        /// Online, the added count comes from the server reply's Slots; offline, it is the pack
        /// itself. With _cap 50 and pack 10, the offline message reads "+10 SLOTS - THE ARCHIVE
        /// HOLDS 60".
        /// </summary>
        static void BuySlots(int pack, MarketItem m)
        {
            if (_online)
            {
                Online(() => Nexus.Buy(m.Item, 1),
                    p => "+" + p.Slots + " SLOTS  -  THE ARCHIVE HOLDS " + (_cap + p.Slots),
                    "market.bought", m.Item);
                return;
            }
            if (!NexusReady()) return;
            Say(_store.BuySlots(pack), "+" + pack + " SLOTS  -  THE ARCHIVE HOLDS " + (_cap + pack),
                "market.bought", m.Item);
        }

        // Capsules
        static CapMode _capMode = CapMode.Home;
        static HashSet<string> _offShelf = new HashSet<string>();
        static readonly List<Row> _capMineRows = new List<Row>();
        static string _capMineNote = "";
        static string _capTradeNote = "";
        static string _capHist = "";
        static string _capRedeemNote = "";
        static List<CapsuleRow> _capOpen = new List<CapsuleRow>();
        static List<CapsuleRow> _capClosed = new List<CapsuleRow>();
        static int _capTrades = -1;
        static string _mkHead = "";
        static string _mkInfo = "";
        static string _mkPriceText = "";
        static string _mkSealText = "";
        /// <summary>
        /// CAP_STEP and CAP_STEP_LBL pair up by index: each amount with its button label, four of
        /// each.
        /// </summary>
        static readonly int[] CAP_STEP = { -100, -10, 10, 100 };
        static readonly string[] CAP_STEP_LBL = { "-100", "-10", "+10", "+100" };

        static string _vSeed = "";
        static string _vName = "";
        static string _vLine = "";
        static string _vSub = "";
        static string _vCap = "";
        static string _vFile = "";
        static string _vHow = "";
        static string _pvHead = "";
        static string _pvName = "";
        static string _pvLine = "";
        static string _pvLife2 = "";
        static string _pvCost = "";
        static bool _cardNeed = true;
        static string _cardListSub = "";
        static readonly Fling _cardFling = new Fling();

        // Exchange
        static readonly List<Offer> _offers = new List<Offer>();
        static readonly List<CurOffer> _cur = new List<CurOffer>();
        static readonly List<Row> _offerRows = new List<Row>();
        static readonly List<Row> _curRows = new List<Row>();
        static string _fullNote = "";
        static readonly List<DayOffer> _dayOffers = new List<DayOffer>();
        static readonly HashSet<string> _daySeeds = new HashSet<string>();

        // Listings
        static List<Listing> _mine = new List<Listing>();
        static List<Listing> _others = new List<Listing>();
        static readonly List<Row> _mineRows = new List<Row>();
        static readonly List<Row> _otherRows = new List<Row>();
        static string _mineNote = "0 on the market";
        static string _othersNote = "0 from other operators";
        static string _sellHead = "";
        static string _sellInfo = "";
        static string _sellPriceText = "";
        static string _sellListText = "";
        /// <summary>
        /// SELL_STEP and SELL_STEP_LBL pair up by index in the same way, four of each.
        /// </summary>
        static readonly int[] SELL_STEP = { -100, -10, 10, 100 };
        static readonly string[] SELL_STEP_LBL = { "-100", "-10", "+10", "+100" };

        // Packs
        static readonly Dictionary<string, int> _cachePool = new Dictionary<string, int>();
        static readonly string[] CACHE_TIERS = { "surplus", "sealed", "black" };
        static readonly List<Row> _packRows = new List<Row>();
        static readonly List<Row> _cacheRows = new List<Row>();
        static string _packsNote = "";
        static string _wallNote = "";
        /// <summary>
        /// RAR_FR is computed once, when the class is first initialised.
        /// </summary>
        static readonly float[] RAR_FR = RarFractions();

        // Wardrobe
        static readonly string[] KINDS = Buddies.Data.Market.Wardrobe.Kinds;
        /// <summary>
        /// KIND_LBL and KIND_PL hold 14 entries each, singular and plural, in the same order.
        /// </summary>
        static readonly string[] KIND_LBL = { "FRAME", "BORDER", "FINISH", "THEME", "WALL", "BACKDROP", "LENS", "SIGIL", "CHIP", "MUSIC", "TITLE", "BADGE", "TOKEN", "DOCTRINE" };
        static readonly string[] KIND_PL = { "FRAMES", "BORDERS", "FINISHES", "THEMES", "WALLS", "BACKDROPS", "LENSES", "SIGILS", "CHIPS", "MUSIC", "TITLES", "BADGES", "TOKENS", "DOCTRINES" };
        static string _kind = "frame";
        static readonly List<CosItem> _pieces = new List<CosItem>();
        static readonly Dictionary<string, string> _eq = new Dictionary<string, string>();
        /// <summary>
        /// Array.IndexOf gives -1 if Wardrobe.Kinds has no "theme" entry.
        /// </summary>
        static readonly int KindTheme = Array.IndexOf(Buddies.Data.Market.Wardrobe.Kinds, "theme");
        static readonly List<PieceRow> _pieceRows = new List<PieceRow>();
        static string _kindHead = "";
        static string _kindNote = "";
        static readonly int[] KIND_SELLENOR = KindGroups();
        /// <summary>
        /// Four kind-group knobs, matching the four-entry _kOff, _kOn and _kCol arrays below.
        /// </summary>
        static readonly UiKnob[] KIND_COL = { UiSchema.MarketKindsCards, UiSchema.MarketKindsUplink, UiSchema.MarketKindsSound, UiSchema.MarketKindsOperator };
        static readonly GUIStyle[] _kOff = new GUIStyle[4];
        static readonly GUIStyle[] _kOn = new GUIStyle[4];
        static readonly Color[] _kCol = new Color[4];
        static int _kVer = -1;

        // Tabs
        static readonly string[] TABS = { "shop", "packs", "exchange", "wardrobe", "listings", "capsules" };
        static readonly string[] TAB_LBL = { "SHOP", "PACKS", "EXCHANGE", "WARDROBE", "LISTINGS", "CAPSULES" };
        static readonly string[] PERF_LBL = { "market/shop", "market/packs", "market/exchange", "market/wardrobe", "market/listings", "market/capsules" };
        static readonly string[] TAB_TGT = { "market.tab.shop", "market.tab.packs", "market.tab.exchange", "market.tab.wardrobe", "market.tab.listings", "market.tab.capsules" };
        static string _tab = "shop";
        static readonly ScrollKeep _keep = new ScrollKeep();
        static readonly Fling _fling = new Fling();

        // Snapshot of the player's archive
        static List<string> _deeds = new List<string>();
        /// <summary>
        /// Item counts of the archive snapshot, one dictionary each for inventory, stims and
        /// blueprints, keyed by string.
        /// </summary>
        static readonly Dictionary<string, int> _inv = new Dictionary<string, int>();
        static readonly Dictionary<string, int> _stims = new Dictionary<string, int>();
        static readonly Dictionary<string, int> _bps = new Dictionary<string, int>();
        static List<Buddies.Data.EntityRow> _all = new List<Buddies.Data.EntityRow>();
        static readonly Dictionary<string, Buddies.Evolution.Pixels.Entity> _ent = new Dictionary<string, Buddies.Evolution.Pixels.Entity>();
        static HashSet<string> _listed = new HashSet<string>();
        static string _bitsText = "0";

        /// <summary>
        /// One GUIContent instance, held statically for the whole class.
        /// </summary>
        static readonly GUIContent _gc = new GUIContent();
        static float _styled = -1f;
        static int _styledV = -1;
        static readonly Color[] TAB_COL = { ArchiveTheme.C("#5cc0ff"), ArchiveTheme.C("#b98cff"), ArchiveTheme.C("#ff9d5c"), ArchiveTheme.C("#ff8ad0"), ArchiveTheme.C("#7cf0b0"), ArchiveTheme.C("#9fefff") };
        static readonly string[] TAB_ICO = { "market", "star", "rotate", "frame", "deck", "mail" };
        static readonly string[] TAB_HEAD =
        {
            "Buy room, food, treats and vale programs for your buddies",
            "Open a pack - surprise buddies and new looks inside",
            "Swap bits for a buddy - or adopt one the Curator is keeping",
            "Dress up your cards and screens - tap a picture to see it big",
            "Sell your buddies to other operators - or buy theirs",
            "Send a buddy to a friend in a capsule - or open one you were sent"
        };
        static readonly GUIStyle[] _tOff = new GUIStyle[6];
        static readonly GUIStyle[] _tOn = new GUIStyle[6];
        static readonly Color[] _tInk = new Color[6];
        static readonly TintMemo _hue = new TintMemo();
        static readonly Color STILL_BG = new Color(0.05f, 0.1f, 0.18f, 1f);

        // Shop shelves
        static readonly List<Row> _slotRows = new List<Row>();
        static readonly List<Row> _provRows = new List<Row>();
        static readonly List<Row> _deedRows = new List<Row>();
        static readonly List<Row> _stimRows = new List<Row>();
        static readonly List<Row> _bpRows = new List<Row>();
        static string _slotsNote = "";

        sealed class Offer
        {
            public string Slot;
            public string Seed;
            public int Price;
            public int Base;
            public bool Owned;
            public bool Sold;
        }

        sealed class CurOffer
        {
            public string Seed;
            public int Price;
            public int Wins;
            public int Losses;
            public bool Life;
        }

        sealed class DayOffer
        {
            public string Slot;
            public string Seed;
            public int Price;
            public int Base;
        }

        /// <summary>
        /// A wardrobe row, with the same H, HW and HF height cache as Row, all starting at -1, plus
        /// a second set of PH fields also starting at -1.
        /// </summary>
        sealed class PieceRow
        {
            public CosItem It;
            public bool Holds;
            public bool On;
            public bool BaseDoc;
            public bool InkCol;
            public string Sub;
            public string Btn;
            public string Arm;
            public string Tid;
            public Color Col;
            public string ChipT;
            public string PriceT;
            public string Need;
            public Color ChipC;
            public string State;
            public string SubR;
            public Palette HueP;
            public bool PHl;
            public float H = -1f;
            public float HW = -1f;
            public int HF = -1;
            public float PH = -1f;
            public float PHh = -1f;
            public float PHs = -1f;
            public int PHv = -1;
        }

        /// <summary>
        /// One tile on a shelf. On the shop shelves, Tag holds the MarketItem that DrawShop buys,
        /// Val the slot pack size, and Room the archive space the item takes.
        /// </summary>
        sealed class Row
        {
            public string Name;
            public string Sub;
            public string Btn;
            public string State;
            public string Arm;
            public Color Col;
            public int Pal;
            public bool Gold;
            public int Price;
            public int Room;
            public int Val;
            public object Tag;
            public string Tid;
            public bool Tint;
            public string SubR;
            public Palette HueP;
            public string Listen;
            public string PriceT;
            public string Need;
            public string Have;
            public string Ico;
            public string ChipT;
            public string Was;
            public bool IcoP;
            public bool Raw;
            public Color ChipC;
            public int Bar;
            public float BarV;
            public string ArtV;
            public string ArtC;
            public string Seed;
            public string[] Seeds;
            /// <summary>
            /// Ok starts true, so a row is buyable unless something clears it or money or room fall
            /// short.
            /// </summary>
            public bool Ok = true;
            public float H = -1f;
            public float HW = -1f;
            public int HF = -1;
            /// <summary>
            /// ArtK -1 means no art and an icon plate; 0 means wide 288:156 art; above 0 means a
            /// square TILE_ART picture. WantArt, ArtTop, ArtPic and ShopTile all branch on this
            /// value.
            /// </summary>
            public int ArtK = -1;
        }
    }
}
