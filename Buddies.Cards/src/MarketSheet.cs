/*
 * Runs the CAPSULES tab of the market screen: it lists the capsules you sent or made, seals one of
 * your buddies into a new capsule, shows a sealed capsule for sharing, and recalls it or takes it
 * back. DrawCapsules picks a view from _capMode. OpenMake switches to Make, and a confirmed SEAL
 * tap runs Seal, which goes to the Nexus when _online is set and to the local store when it is
 * not. Seal then calls OpenView, which fills the _v* fields and switches to View. All state lives
 * in static fields shared across frames. A capsule view must end in CloseView, which frees the QR
 * texture and gives screen sleep back to the system. LoadCapsules fetches the online lists and
 * then rebuilds the rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Net;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Cards
{
    /// <summary>
    /// THE MARKET - the whole cross-device economy on one screen, in tabs: SHOP, PACKS, EXCHANGE,
    /// WARDROBE, LISTINGS and CAPSULES.
    /// </summary>
    public static partial class MarketSheet
    {
        /// <summary>
        /// Tab keys. The screen compares them by value, so each string must stay distinct.
        /// </summary>
        public const string Shop = "shop", Packs = "packs", Exchange = "exchange",
            Wardrobe = "wardrobe", Listings = "listings", Capsules = "capsules";

        /// <summary>Tab sound.</summary>
        public static Action<string> Sound;

        /// <summary>Something this screen reads has changed.</summary>
        public static Action Changed;

        public static Action<ArchiveStore> OpenWall;
        public static Func<ArchiveStore, string> WallLine;
        public static Action<string, string> Equipped;
        public static Action<Rect, CosItem> Swatch;

        /// <summary>
        /// The archive this screen works on. Async methods check it again after every await, and
        /// when it is null they drop the result and do nothing more.
        /// </summary>
        private static ArchiveStore _store;
        private static float _shownAt;
        private static float _scroll, _contentH;
        private static Vector2 _press;
        private static bool _pressing, _dragged;
        private static float _lastY;
        private static string _toast;
        private static float _toastAt;
        private static bool _toastBad;
        private static bool _busy;
        /// <summary>
        /// Two-tap confirmation: _armed holds a key such as "c:seal" and _armedAt the unscaled time
        /// it was set. The draw code counts a second tap as confirming only within 3 seconds.
        /// </summary>
        private static string _armed;
        private static float _armedAt;
        private static string _armedLast;
        private static int _bits, _count, _cap;
        private static bool _online;
        private static string _day;
        /// <summary>
        /// Shown in place of capsule, exchange or listing data while Nexus.State is Connecting.
        /// </summary>
        private const string Connecting = "THE NEXUS IS CONNECTING - this fills in when it lands";

        // ---------- capsules ----------
        private const string SEND_HOW = "To send one of your buddies, open its card and tap MANAGE > SEND IN A CAPSULE.";
        private static bool _capLoading;
        private static string _capWhy;
        private static string _capReadWhy;
        private static EntityRow _mkRow;
        private static int _mkPrice;
        private static Color _mkCol;
        /// <summary>
        /// Make-panel note for the online path, where the Nexus holds the buddy until the capsule
        /// is redeemed or recalled.
        /// </summary>
        private const string MK_NOTE_ON = "Your friend opens it with its code or QR. Until then your buddy waits in the capsule - out of the vale and battles. You can call it back any time (RECALL).";
        /// <summary>
        /// Make-panel note for the offline path, where the buddy leaves into a capsule file on this
        /// phone.
        /// </summary>
        private const string MK_NOTE_OFF = "Your buddy leaves now, memories and all, inside the capsule. Send the file to a friend - or TAKE it BACK later, free.";
        /// <summary>
        /// The code or ticket of the open capsule view. A non-null value also means OpenView turned
        /// screen sleep off, and CloseView relies on that.
        /// </summary>
        private static string _vCode;
        private static string _vShare;
        /// <summary>
        /// _vOnline picks the QR/ticket layout over the file layout. _vOpen allows RECALL, and
        /// _vMade allows TAKE BACK and FORGET.
        /// </summary>
        private static bool _vOnline, _vOpen, _vMade;
        /// <summary>
        /// QR texture built by OpenView and destroyed by CloseView. It stays null offline or when
        /// encoding fails.
        /// </summary>
        private static Texture2D _vQr;
        private static CapsuleRead _pv;
        private static CapsulePeek _pk;
        private static Sim _pvLife;
        private static byte[] _pvGz;
        private static int _pvJson;
        private static bool _pvBusy;
        private static string _pvStop;
        private static Color _pvCol;
        private static int _pvFee;
        private static CapsuleScanner _scanner;
        private static System.Collections.IEnumerator _scanStart;
        private static string _pvSeed;
        private static string _pvArm;
        private static bool _demoDone;
        private static bool _cardListOn;
        private static float _cardListAt;
        private static bool _cardSendOn;
        private static bool _capCard;
        private static float _cardSendAt;
        private static float _cardSendScroll, _cardSendH;
        private static string _cardSendId;
        private static CapMode _cardSendMode;

        // ---------- exchange ----------
        private static Offer _deal;
        private static bool _curLoading;
        private static string _curWhy;
        private static Row _dealRow;
        private static Row _curPackRow;
        private const string X_HOW = "To give one of your buddies back for bits, open its card and tap MANAGE > SELL TO THE CURATOR.";
        private static DayOffer _dayDeal;
        private static string _dayFor;
        private static bool _dayLoading;
        private static string _dayWhy;

        // ---------- listings ----------
        private static bool _lstLoading;
        private static string _lstWhy;
        private static string _sellSeed;
        private static int _sellPrice;
        private const string SELL_HOW = "To sell one of your buddies, open its card and tap MANAGE > LIST ON THE MARKET.";
        private static EntityRow _sellRow;
        private static Color _sellCol;

        // ---------- shop / wardrobe ----------
        private static CosItem _weekly;
        private static Row _weeklyRow;
        private static Row _wallRow;
        private static int _owned;
        private static PieceRow _freeRow;
        private static float _wvh;
        private static bool _wCover;
        private static Rect _wCa, _wCb;
        private static GUIStyle _kSrc, _kSrcOn;
        private static Palette _kP;
        private static string _listening;
        private static string _rowListen;

        // ---------- styles ----------
        private static GUIStyle _head, _row, _rowW, _val, _small, _smallC, _big, _chipSt, _price;
        private static GUIStyle _ban, _rowM, _rowC, _tagSt, _tagR;
        private static GUIStyle _tSrc, _tSrcOn;
        private static Palette _tP;
        private const float PORT_W = 56f, PORT_H = 66f;
        /// <summary>
        /// Home has no case in DrawCapsules' switch, so it falls through to the list view.
        /// </summary>
        private enum CapMode { Home, Make, Preview, View, Scan }
        private const float TILE_ART = 64f;

        /// <summary>
        /// Refreshes what the tab reads from the store. The redeem hint names scanning only online,
        /// because the SCAN button is drawn only then.
        /// </summary>
        private static void SnapshotCapsules()
        {
            _offShelf = _store.OffShelfSeeds();
            _capRedeemNote = _online ? "scan it, paste its code or open its file" : "paste its code or open its file";
            BuildCapMineRows();
        }

        /// <summary>
        /// Online, each open capsule becomes a SHOW row and up to 8 closed capsules become history
        /// lines. Offline, each capsule made on this phone becomes a row and up to 8 local trades
        /// become history. The row Tag holds the source record (CapsuleRow or CapsuleMadeRow) for
        /// ShowMine.
        /// </summary>
        private static void BuildCapMineRows()
        {
            _capMineRows.Clear();
            var hist = new List<string>();
            if (_online)
            {
                foreach (CapsuleRow c in _capOpen)
                {
                    // Ent may return null for a seed this archive does not know, and then the name
                    // shows as "?".
                    var c0 = Ent(c.Seed);
                    _capMineRows.Add(new Row
                    {
                        Name = c0 != null ? BuddyName.Upper(c0) : "?", Col = RarCol(c0), Raw = true, Btn = "SHOW", Tag = c, Seed = c.Seed,
                        Sub = "Sent " + Day(c.At) + "  -  " + (c.Price > 0 ? "for " + N(c.Price) + " bits" : "a gift") + (c.Life ? "  -  memories inside" : ""),
                        ChipT = "WAITING TO BE OPENED", ChipC = Plain.OKAY
                    });
                }
                // Only the first 8 closed capsules reach the history text, so it keeps a fixed
                // length.
                foreach (CapsuleRow c in _capClosed.Take(8))
                {
                    var c0 = Ent(c.Seed);
                    string nm = c0 != null ? BuddyName.Upper(c0) : "?";
                    // An empty counterpart name reads as "AN OPERATOR".
                    string who = c.Other.Length > 0 ? c.Other : "AN OPERATOR";
                    // Only "redeemed" capsules read as a completed trade, worded GAVE or TOOK by
                    // direction. Any other state (for example recalled) is printed as the state
                    // itself in capitals.
                    if (c.State == "redeemed")
                        hist.Add(c.Dir == "out"
                            ? Day(c.At) + "  GAVE " + nm + " TO " + who + (c.Price > 0 ? " (" + N(c.Price) + ")" : "")
                            : Day(c.At) + "  TOOK " + nm + " FROM " + who + (c.Price > 0 ? " (" + N(c.Price) + ")" : ""));
                    else
                        hist.Add(Day(c.At) + "  " + nm + " - " + c.State.ToUpperInvariant());
                }
                // "reading..." appears only while a load is running and nothing is known yet.
                // Otherwise it shows the count, e.g. "3 open".
                _capMineNote = _capLoading && _capOpen.Count == 0 ? "reading..." : _capOpen.Count + " open";
            }
            else
            {
                foreach (CapsuleMadeRow m in _store.CapsulesMade())
                    _capMineRows.Add(new Row
                    {
                        Name = BuddyName.Upper(m.Name ?? "?", m.Seed), Col = RarColOf(m.Rarity), Raw = true, Btn = "SHOW", Tag = m, Seed = m.Seed,
                        Sub = "Made " + Day(m.At) + "  -  send it again, or take it back",
                        ChipT = "SAVED ON THIS PHONE", ChipC = Plain.INFO
                    });
                foreach (TradeRow t in _store.Trades(8))
                {
                    var t0 = Ent(t.Seed);
                    string nm = t0 != null ? BuddyName.Upper(t0) : "?";
                    hist.Add(Day(t.At) + (t.Dir == "out" ? "  SEALED " + nm : "  TOOK " + nm + " FROM " + (t.Other.Length > 0 ? t.Other.ToUpperInvariant() : "AN OPERATOR")));
                }
                _capMineNote = _capMineRows.Count + " made here";
            }
            // Online, a negative _capTrades falls back to the local TradeCount. So with _capTrades
            // at -1 and 4 local trades, the note reads "4 so far".
            int tr = _online ? (_capTrades >= 0 ? _capTrades : _store.TradeCount()) : _store.TradeCount();
            _capTradeNote = tr.ToString() + " so far  -  prizes at 15 and 60";
            // History lines are joined with newlines into one note. When there are none, a fixed
            // line explains the 15 and 60 trade prizes.
            _capHist = hist.Count > 0 ? string.Join("\n", hist.ToArray()) : "No trades yet. Every capsule you send or open counts - there are prizes at 15 and at 60 trades.";
        }

        /// <summary>
        /// Keeps the first 10 characters of an ISO timestamp, which is its yyyy-MM-dd part. Null or
        /// shorter input gives "".
        /// </summary>
        private static string Day(string iso)
        {
            if (iso == null || iso.Length < 10) return "";
            return iso.Substring(0, 10);
        }

        /// <summary>
        /// Local yyyy-MM-dd from a Unix time in milliseconds. Garbage stays "" - the screen never guesses a
        /// date it cannot prove.
        /// </summary>
        private static string Day(long ms)
        {
            try
            {
                // A value outside the range DateTimeOffset accepts throws, and the catch turns
                // that into "".
                return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch { return ""; }
        }

        /// <summary>
        /// async void: callers cannot await it. The _capLoading flag stops a second load from
        /// starting while one is in flight, and offline it does nothing at all.
        /// </summary>
        private static async void LoadCapsules()
        {
            if (!_online || _capLoading) return;
            if (!Nexus.Ready)
            {
                // When the Nexus is not ready, the reason is saved for the list to show in place
                // of the rows, and no request is sent.
                _capWhy = Nexus.State == Nexus.St.Connecting ? Connecting : (Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED");
                return;
            }
            _capLoading = true;
            _capWhy = null;
            try
            {
                CapsulesMine m = await Nexus.CapsulesMine(_store);
                _capOpen = m.Open;
                _capClosed = m.Closed;
                _capTrades = m.Trades;
            }
            catch (NexusException e) { _capWhy = e.Say(); }
            finally { _capLoading = false; }
            // Rows are rebuilt after success and after a NexusException alike. The _store check
            // skips the rebuild if the screen was closed during the await.
            if (_store != null) RelistRows();
        }

        /// <summary>
        /// Immediate-mode drawing: every button is drawn and its click only recorded, and the
        /// actions run after the whole list is laid out. Example widths: online with w=300 and s=1,
        /// bg=6 and each of the 3 buttons is (300-12)/3 = 96 wide.
        /// </summary>
        private static void DrawCapsules(ref float y, float w, float vh, float s, Palette P)
        {
            switch (_capMode)
            {
                case CapMode.Make: DrawCapMake(ref y, w, s, P); return;
                case CapMode.View: DrawCapView(ref y, w, s, P); return;
                case CapMode.Preview: DrawCapPreview(ref y, w, s, P); return;
                case CapMode.Scan: DrawCapScan(ref y, w, vh, s, P); return;
            }
            Banner(ref y, w, P);
            Section(ref y, w, "OPEN A CAPSULE", _capRedeemNote, P);
            int nb = _online ? 3 : 2;
            float bg = 6f * s, bw = (w - bg * (nb - 1)) / nb, bh = 40f * s;
            int ci = 0;
            bool doScan = false, doPaste = false, doOpen = false;
            // The ci++ positions let PASTE move into the first slot offline, where it also becomes
            // the primary button.
            if (_online) doScan = Btn(new Rect((bw + bg) * ci++, y, bw, bh), "SCAN", UIKit.BtnPri);
            doPaste = Btn(new Rect((bw + bg) * ci++, y, bw, bh), "PASTE", _online ? UIKit.Btn : UIKit.BtnPri);
            doOpen = Btn(new Rect((bw + bg) * ci++, y, bw, bh), NativeShare.Picking ? "OPENING..." : "OPEN FILE", UIKit.Btn);
            y += bh + 6f * s;
            if (_capReadWhy != null) Note(ref y, w, _capReadWhy, P.Red, P);
            Section(ref y, w, "YOUR CAPSULES", _capMineNote, P);
            if (_online && _capWhy != null) Note(ref y, w, _capWhy, P.Dim, P);
            else if (_capMineRows.Count == 0)
                NoteT(ref y, w, _online
                    ? "Nothing on its way. A capsule you send waits here until your friend opens it - or you call it back (RECALL)." :
                    "No capsules made on this phone. One you make stays here, so you can send it again or TAKE it BACK.", P);
            object open = null;
            // Every row is drawn even after a click. If more than one reports a click, the last
            // row's Tag wins.
            foreach (Row r in _capMineRows) if (GoodsRow(ref y, w, vh, r, P)) open = r.Tag;
            Section(ref y, w, "TRADES", _capTradeNote, P);
            Note(ref y, w, _capHist, P.Dim, P);
            NoteT(ref y, w, "To send one of your buddies, open its card and tap MANAGE > SEND IN A CAPSULE.", P);
            // At most one action runs per pass, in this order: scan, paste, open file, show a row.
            if (doScan) StartScan();
            else if (doPaste) ReadCapsule(NativeShare.Clipboard, "the clipboard", false);
            else if (doOpen) OpenFile();
            else if (open != null) ShowMine(open);
        }

        // ----- make -----
        private static void OpenMake(EntityRow r)
        {
            // Each new make starts as a gift with the scroll at the top and any pending
            // confirmation cleared, so an armed tap from another view cannot confirm this seal.
            _mkRow = r;
            _mkPrice = 0;
            _capMode = CapMode.Make;
            _scroll = 0f;
            _armed = null;
            _capReadWhy = null;
            _mkHead = BuddyName.Upper(r.Name ?? "?", r.Id);
            _mkCol = RarColOf(r.Rarity);
            _mkInfo = RowLine(r);
            MakeTexts();
            Play("toggle");
        }

        /// <summary>
        /// Labels are built only when the price changes, so repaint passes reuse the same strings.
        /// </summary>
        private static void MakeTexts()
        {
            _mkPriceText = _mkPrice > 0 ? N(_mkPrice) + " BITS" : "A GIFT";
            _mkSealText = "SEAL";
        }

        /// <summary>
        /// The panel height is summed from its parts before placement, and the price rows count
        /// only online. UiLayout.Place may return a different rect, so the inner width is taken
        /// again from pr.width.
        /// </summary>
        private static void DrawCapMake(ref float y, float w, float s, Palette P)
        {
            if (_mkRow == null) { _capMode = CapMode.Home; return; }
            Section(ref y, w, "SEND A BUDDY", _online ? "in a capsule" : "in a capsule file", P);
            string note = _hue.Dim(_online ? MK_NOTE_ON : MK_NOTE_OFF, P);
            float ti = w - 24f * s, th = H(_val, note, ti);
            float pw = w - 24f * s, ph = 8f * s + UIKit.LineH(_row) + 2f * s + UIKit.LineH(_small)
                + 8f * s + (_online ? UIKit.LineH(_big) + 6f * s + (30f * s) + 8f * s : 0f)
                + th + 10f * s + 32f * s + 10f * s;
            Rect pr = UiLayout.Place(UiSchema.MarketCapsuleMake, new Rect(0f, y, w, ph), UiAnchor.None);
            pw = pr.width - 24f * s;
            UIKit.DrawPanel(pr, P.Deep, P.Gold, UiSchema.MarketCapsuleMake, 12f, 2f, 6f);
            float cy = pr.y + 8f * s;
            Fit(new Rect(pr.x + 12f * s, cy, pw, UIKit.LineH(_row)), _mkHead, _row, _mkCol);
            cy += UIKit.LineH(_row) + 2f * s;
            Fit(new Rect(pr.x + 12f * s, cy, pw, UIKit.LineH(_small)), _mkInfo, _small, P.Dim);
            cy += UIKit.LineH(_small) + 8f * s;
            bool gift = false, sealClick = false;
            int termStep = 0;
            // SEAL counts as confirmed only when the armed key is "c:seal" and was set less than 3
            // seconds ago. Otherwise the button shows its normal label.
            bool armedSeal = _armed == "c:seal" && UnityEngine.Time.unscaledTime - _armedAt < 3f;
            if (_online)
            {
                Fit(new Rect(pr.x + 12f * s, cy, pw, UIKit.LineH(_big)), _mkPriceText, _big, P.Gold);
                cy += UIKit.LineH(_big) + 6f * s;
                // Five price buttons share the width with four 6s gaps. With pw=276 and s=1, each
                // is (276-24)/5 = 50.4 wide.
                float px = pr.x + 12f * s, pb = (pw - 24f * s) / 5f;
                gift = Btn(new Rect(px, cy, pb, 30f * s), "GIFT", _mkPrice == 0 ? UIKit.BtnPri : UIKit.Btn);
                for (int i = 0; i < 4; i++)
                    if (Btn(new Rect(px + (i + 1) * (pb + 6f * s), cy, pb, 30f * s), CAP_STEP_LBL[i], UIKit.Btn)) termStep = CAP_STEP[i];
                cy += (30f * s) + 8f * s;
            }
            Label(new Rect(pr.x + 12f * s, cy, pw, th), note, _val, Color.white);
            sealClick = Btn(new Rect(pr.xMax - 132f * s, pr.yMax - 42f * s, 120f * s, 32f * s),
                armedSeal ? "TAP AGAIN" : _mkSealText, UIKit.BtnPri);
            bool cancel = Btn(new Rect(pr.x + 12f * s, pr.yMax - 42f * s, 100f * s, 32f * s), "CANCEL", UIKit.Btn);
            // Advances by the placed panel's height plus a 6s gap. ph cancels out, so a resized
            // panel still pushes the next content down correctly.
            y += ph + 6f * s + (pr.height - ph);
            // Only one action runs. A price step clamps the sum to 0..250000, so a step that would
            // pass 250000 stops there and one that would go below zero stops at 0.
            if (gift) { _mkPrice = 0; MakeTexts(); Play("toggle"); }
            else if (termStep != 0) { _mkPrice = Mathf.Clamp(_mkPrice + termStep, 0, 250000); MakeTexts(); Play("toggle"); }
            else if (cancel) { _capMode = CapMode.Home; _mkRow = null; Play("back"); }
            else if (sealClick)
                if (Armed("c:seal", _online
                    ? "TAP AGAIN TO SEAL " + _mkHead + (_mkPrice > 0 ? " FOR " + N(_mkPrice) : " AS A GIFT")
                    : "TAP AGAIN - " + _mkHead + " LEAVES INTO THE CAPSULE"))
                    Seal(_mkRow, _mkPrice);
        }

        /// <summary>Seal it. Online: the Nexus mints the ticket. Offline: the buddy leaves into a capsule
        /// file made on this phone.</summary>
        private static async void Seal(EntityRow r, int price)
        {
            // _busy blocks a second seal while the first is still awaiting the Nexus.
            if (_busy) return;
            _busy = true;
            try
            {
                if (_online)
                {
                    // The Nexus returns a ticket string and a capsule id. Both go to the view, and
                    // the view opens with open=true so RECALL is offered.
                    CapsuleTicket t = await Nexus.CapsuleOpen(_store, r.Id, "give", price);
                    if (_store == null) return;
                    _mkRow = null;
                    Play("toggle");
                    OpenView(t.Ticket, r.Id, true, false, false, t.Cap);
                    LoadCapsules();
                }
                else if (_store != null)
                {
                    // Offline sealing is local: it returns the capsule code, and the view opens
                    // with made=true so TAKE BACK and FORGET are offered.
                    CapsuleSeal cs = _store.CapsuleSeal(r.Id);
                    if (_store == null) return;
                    _mkRow = null;
                    Play("toggle");
                    OpenView(cs.Code, r.Id, false, false, true, null);
                    // The local capsule lists have changed, so the tab's snapshot is rebuilt
                    // before the view is left.
                    SnapshotCapsules();
                    LoadCapsules();
                }
                After();
            }
            catch (NexusException e) { Play("error"); Toast(e.Say(), true); }
            finally { _busy = false; }
        }

        /// <summary>The name an offline sealing/redeeming operator wears.</summary>
        private static string OfflineName()
            => "OPERATOR-" + _store.Soul12.Substring(0, 4).ToUpperInvariant();

        // ----- view -----
        private static void OpenView(string code, string seed, bool online, bool open, bool made, string cap)
        {
            // Closing first frees any earlier QR texture and resets sleep before this view sets
            // its own state.
            CloseView();
            var ent = Ent(seed);
            _vCode = code;
            _vSeed = seed;
            _vOnline = online;
            _vOpen = open;
            _vMade = made;
            // Stored as "" when null, so the recall call always gets a string.
            _vCap = cap ?? "";
            _vName = ent != null ? BuddyName.Upper(ent) : "A BUDDY";
            _vLine = BuddyLine(ent);
            if (online)
            {
                _vHow = "Your friend opens THE MARKET > CAPSULES > SCAN and points their camera here - or PASTEs the code you send them.";
                _vSub = _vName + " WAITS SAFELY UNTIL YOUR FRIEND OPENS IT";
                _vShare = CapsuleKit.ShareText("A.R.C.H.I.V.E CAPSULE - " + _vName
                    + " (" + (ent != null ? ent.Rarity.ToUpperInvariant() : "") + "). Redeem it in A.R.C.H.I.V.E pixels:"
                    + " THE MARKET > CAPSULES > PASTE (or SCAN its QR).", code);
                // Online tickets are drawn as a QR. A null result is logged, and the view then
                // shows the text and buttons without a code image.
                var sym = QrKit.Encode(code);
                if (sym != null)
                {
                    _vQr = QrTexture(sym);
                    UnityEngine.Debug.Log("[CAPSULE] QR drawn: version " + sym.Version + " (" + sym.Size + " x " + sym.Size + "), mask "
                        + sym.Mask + (sym.Tries > 1 ? " after " + sym.Tries + " masks" : ""));
                }
                else
                    UnityEngine.Debug.LogError("[CAPSULE] the ticket did not encode as a QR");
            }
            else
            {
                // Offline capsules carry the whole buddy and are shared as a file. The file name
                // comes from the buddy's name (or "buddy") and its seed.
                _vFile = Buddies.Net.CapsuleKit.FileName(ent != null ? ent.Name : "buddy", seed);
                _vHow = "A capsule file with all its memories inside - too big for a QR. Send the FILE or COPY the"
                    + " code; your friend uses OPEN FILE or PASTE (offline).";
                // Must stay non-null: DrawCapView reads _vSub.Length to decide whether to draw the
                // line.
                _vSub = made ? "MADE ON THIS PHONE - you can TAKE it BACK (free) until you FORGET it" : "";
                _vShare = CapsuleKit.ShareText("A.R.C.H.I.V.E STASIS CAPSULE - " + _vName
                    + " (its whole life inside). Redeem it in A.R.C.H.I.V.E pixels (the OFFLINE archive): THE MARKET"
                    + " > CAPSULES > OPEN FILE or PASTE.", code);
            }
            // Switching mode here makes the next draw pass show the view.
            _capMode = CapMode.View;
            _scroll = 0f;
            _armed = null;
            // the code has to stay readable in someone's hand - the phone must not go to sleep on it
            UnityEngine.Screen.sleepTimeout = UnityEngine.SleepTimeout.NeverSleep;
        }

        /// <summary>
        /// Can be called any number of times. Sleep goes back to the system setting only when
        /// _vCode shows that OpenView had turned it off.
        /// </summary>
        private static void CloseView()
        {
            if (_vQr != null) { UnityEngine.Object.Destroy(_vQr); _vQr = null; }
            if (_vCode != null) UnityEngine.Screen.sleepTimeout = UnityEngine.SleepTimeout.SystemSetting;
            _vCode = null;
            _vShare = null;
        }

        private static Texture2D QrTexture(QrKit.Symbol sym)
        {
            // A 4-cell light border goes on every side as the quiet zone, so a 21-cell symbol
            // becomes a 29x29 texture.
            int cells = sym.Size + 8;
            var px = new Color32[cells * cells];
            var dark = new Color32(8, 12, 20, 255);
            var light = new Color32(255, 255, 255, 255);
            // Rows are written bottom-up because Texture2D row 0 is the bottom, while symbol row 0
            // is the top.
            for (int row = 0; row < cells; row++)
                for (int col = 0; col < cells; col++)
                    px[(cells - 1 - row) * cells + col] = sym.Dark(col - 4, row - 4) ? dark : light;

            // Point filtering and a clamped wrap: a blurred cell edge would smear the quiet zone into the code.
            var tex = new Texture2D(cells, cells, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "capsule-qr";
            tex.SetPixels32(px);
            // Uploads without mipmaps and drops the CPU-side pixel copy, so the texture can no
            // longer be read back.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Falls back to Home when no capsule is open, for example after CloseView ran from
        /// elsewhere.
        /// </summary>
        private static void DrawCapView(ref float y, float w, float s, Palette P)
        {
            if (_vCode == null) { _capMode = CapMode.Home; return; }
            Section(ref y, w, _vOnline ? "YOUR CAPSULE" : "CAPSULE FILE", _vName, P);
            if (_vOnline && _vQr != null)
            {
                // The code stays large - it has to be readable over someone's shoulder
                float side = Mathf.Min(w - 24f * s, 320f * s);
                Rect qpR = UiLayout.Place(UiSchema.MarketQr, new Rect((w - side) / 2f, y, side, side), UiAnchor.None);
                // Textures are drawn only on Repaint. The white margin around the code widens its
                // quiet zone against the dark panel.
                if (Event.current.type == EventType.Repaint)
                {
                    Color pc = GUI.color;
                    GUI.color = Color.white;
                    GUI.DrawTexture(new Rect(qpR.x - 6f * s, qpR.y - 6f * s, qpR.width + 12f * s, qpR.height + 12f * s), Texture2D.whiteTexture);
                    GUI.DrawTexture(qpR, _vQr, ScaleMode.StretchToFill, false);
                    GUI.color = pc;
                }
                y += side + 14f * s + (qpR.height - side);
            }
            string how = _hue.Ink(_vHow, P);
            float hi = w - 24f * s, ht = H(_val, how, hi);
            Rect crd = UiLayout.Place(UiSchema.MarketCapsuleCode, new Rect(0f, y, w,
                12f * s + UIKit.LineH(_row) + UIKit.LineH(_small) + 6f * s + ht + (_vSub.Length > 0 ? UIKit.LineH(_small) + 4f * s : 0f) + 12f * s), UiAnchor.None);
            UIKit.DrawPanel(crd, P.Deep, P.Gold, UiSchema.MarketCapsuleCode, 12f, 2f, 6f);
            float cy = crd.y + 10f * s;
            Fit(new Rect(crd.x + 12f * s, cy, crd.width - 24f * s, UIKit.LineH(_row)), _vName, _row, P.Gold);
            cy += UIKit.LineH(_row);
            Fit(new Rect(crd.x + 12f * s, cy, crd.width - 24f * s, UIKit.LineH(_small)), _vLine, _small, P.Dim);
            cy += UIKit.LineH(_small) + 6f * s;
            Label(new Rect(crd.x + 12f * s, cy, crd.width - 24f * s, ht), how, _val, Color.white);
            cy += ht + 4f * s;
            if (_vSub.Length > 0) Fit(new Rect(crd.x + 12f * s, cy, crd.width - 24f * s, UIKit.LineH(_small)), _vSub, _small, P.Teal);
            y += crd.height + 8f * s;
            float bg = 6f * s, bh = 40f * s;
            // Online shows SHARE and COPY. Offline adds SAVE FILE in the middle, and COPY always
            // takes the last slot, (bw+bg)*(n-1).
            int n = _vOnline ? 2 : 3;
            float bw = (w - bg * (n - 1)) / n;
            bool doShare = Btn(new Rect(0f, y, bw, bh), _vOnline ? "SHARE" : "SHARE FILE", UIKit.BtnPri);
            bool doSave = !_vOnline && Btn(new Rect(bw + bg, y, bw, bh), "SAVE FILE", UIKit.Btn);
            bool doCopy = Btn(new Rect((bw + bg) * (n - 1), y, bw, bh), "COPY", UIKit.Btn);
            y += bh + 6f * s;
            bool doRecall = false, doBack = false, doForget = false, doDone = false;
            bool armedR = _armed == "c:recall" && UnityEngine.Time.unscaledTime - _armedAt < 3f;
            bool armedB = _armed == "c:back" && UnityEngine.Time.unscaledTime - _armedAt < 3f;
            bool armedF = _armed == "c:forget" && UnityEngine.Time.unscaledTime - _armedAt < 3f;
            // RECALL exists only for an open online capsule. TAKE BACK and FORGET only for a
            // capsule made on this phone and not reached through _capCard. Every other case gets a
            // single full-width DONE.
            if (_vOnline && _vOpen)
            {
                bw = (w - bg) / 2f;
                doRecall = Btn(new Rect(0f, y, bw, bh), armedR ? "TAP AGAIN" : "RECALL", UIKit.Btn);
                doDone = Btn(new Rect(bw + bg, y, bw, bh), "DONE", UIKit.Btn);
            }
            else if (!_vOnline && _vMade && !_capCard)
            {
                bw = (w - bg * 2f) / 3f;
                doBack = Btn(new Rect(0f, y, bw, bh), armedB ? "TAP AGAIN" : "TAKE BACK", UIKit.Btn);
                doForget = Btn(new Rect(bw + bg, y, bw, bh), armedF ? "TAP AGAIN" : "FORGET", UIKit.Btn);
                doDone = Btn(new Rect((bw + bg) * 2f, y, bw, bh), "DONE", UIKit.Btn);
            }
            else
                doDone = Btn(new Rect(0f, y, w, bh), "DONE", UIKit.Btn);
            y += bh + 6f * s;
            // Only the first true action runs, so one pass never both shares and confirms a
            // destructive step.
            if (doShare) ShareCapsule();
            else if (doSave) SaveCapsule();
            else if (doCopy)
            {
                // the clipboard carries the whole share text, not just the bare code
                NativeShare.Clipboard = _vShare;
                Play("toggle");
                Toast("COPIED - PASTE IT ANYWHERE", false);
            }
            else if (doRecall && Armed("c:recall", "TAP AGAIN TO RECALL " + _vName + " - its ticket stops working")) Recall();
            else if (doBack && Armed("c:back", "TAP AGAIN - " + _vName + " COMES BACK (FREE)")) TakeBack();
            else if (doForget && Armed("c:forget", "TAP AGAIN TO FORGET IT - if nobody redeemed it, nobody can"))
            {
                // The record is dropped from the store and the view closes. After that this phone
                // can no longer take the buddy back.
                _store.ForgetCapsule(_vSeed);
                CloseView();
                _capMode = CapMode.Home;
                Play("back");
                After();
            }
            else if (doDone) { CloseView(); _capMode = CapMode.Home; Play("back"); }
        }

        /// <summary>
        /// Online sends the share text alone. Offline sends it as a file named _vFile. A false
        /// result from either call means the share sheet did not open.
        /// </summary>
        private static void ShareCapsule()
        {
            bool ok = _vOnline
                ? NativeShare.ShareText("A.R.C.H.I.V.E capsule - " + _vName, _vShare)
                : NativeShare.ShareFile(_vFile, _vShare, "A.R.C.H.I.V.E stasis capsule - " + _vName);
            Play(ok ? "toggle" : "error");
            if (!ok) Toast("THE SHARE SHEET DID NOT OPEN - COPY THE CODE INSTEAD", true);
            UnityEngine.Debug.Log("[CAPSULE] share " + (_vOnline ? "ticket" : "stasis file " + _vFile) + (ok ? " opened" : " failed"));
        }

        private static void SaveCapsule()
        {
            // A null path means failure, and the reason comes back through why. Both the path and
            // the reason are cut to 60 ASCII characters for the toast.
            string where = NativeShare.SaveToDownloads(_vFile, _vShare, out string why);
            if (where != null)
            {
                Play("coins");
                Toast("SAVED - " + J.Ascii(where, 60).ToUpperInvariant(), false);
                UnityEngine.Debug.Log("[CAPSULE] saved the stasis capsule " + _vFile);
            }
            else
            {
                Play("error");
                Toast("NOT SAVED - " + J.Ascii(why ?? "", 60).ToUpperInvariant(), true);
            }
        }

        /// <summary>Call a Nexus capsule back. Too late (it was redeemed) says so plainly.</summary>
        private static async void Recall()
        {
            // Recall needs a ready Nexus and holds _busy until the request finishes.
            if (!NexusReady()) return;
            _busy = true;
            try
            {
                var r = await Nexus.CapsuleRecall(_store, _vCap, _vSeed);
                if (_store == null) return;
                // Key reports whether the recall took effect. When it did not, Value names the
                // state the capsule has already reached, and the toast shows it in capitals.
                if (r.Key) { Play("toggle"); Toast(_vName + " IS BACK IN THE ARCHIVE", false); }
                else { Play("error"); Toast("TOO LATE - THE CAPSULE WAS " + r.Value.ToUpperInvariant(), true); }
                // The view closes on either answer, and the list is reloaded so its rows match the
                // server.
                CloseView();
                _capMode = CapMode.Home;
                After();
                LoadCapsules();
            }
            catch (NexusException e) { Play("error"); Toast(e.Say(), true); }
            finally { _busy = false; }
        }

        /// <summary>Take a sealed capsule back into this archive by reading its own code.</summary>
        private static void TakeBack()
        {
            // The code is copied before CloseView clears _vCode. ReadCapsule then redeems this
            // phone's own capsule, with its last argument true.
            string code = _vCode;
            CloseView();
            _capMode = CapMode.Home;
            ReadCapsule(code, "your capsule", true);
        }
    }
}
