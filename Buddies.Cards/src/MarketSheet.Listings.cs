/*
 * Keeps the market's row lists ready to draw, both for the operator-to-operator exchange and for
 * the supply packs, vault, weekly piece and collections wall. LoadListings reads the exchange
 * through Nexus into _mine and _others, and RelistRows or BuildListingRows turn them into rows.
 * The snapshot methods build every label and price string ahead of time, so the draw methods only
 * lay out cached rows. Draw methods note which row was tapped, act on it after every row is laid
 * out, and ask for a second tap before spending anything. The actions set _busy while they run and
 * then call LoadListingsAfter to re-read the market.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using static Buddies.UI.UIKit;

namespace Buddies.Cards
{
    /// <summary>The MARKET sheet - supply packs and the mystery vault.</summary>
    public static partial class MarketSheet
    {
        /// <summary>Reads the Nexus listings when online. A nexus that is not
        /// ready says why instead.</summary>
        private static async void LoadListings()
        {
            // _lstLoading is set before the await, so a call that comes in while a read is still
            // in flight returns here and no second fetch starts.
            if (!_online || _lstLoading) return;
            if (!Nexus.Ready)
            {
                // While the nexus is connecting, the Connecting text is kept, and DrawListings
                // draws exactly that text dim instead of red. In any other state the nexus banner
                // is shown, or a default message when the banner is null.
                _lstWhy = Nexus.State != Nexus.St.Connecting ? Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED" : Connecting;
                return;
            }
            // A stale error is cleared before the fetch, so a read that succeeds leaves no old
            // message behind.
            _lstLoading = true; _lstWhy = null;
            try
            {
                // The result is a pair: Key holds this operator's listings and Value holds
                // everyone else's.
                var got = await Nexus.Listings();
                _mine = got.Key;
                _others = got.Value;
                // With a store, RelistRows refreshes the listed flags and then reaches
                // BuildListingRows through SnapshotListings. Without a store, the rows are built
                // directly.
                if (_store != null)
                {
                    // Mirror MY listings into the store, so a buddy for sale
                    // shows as listed even when it is not in hand.
                    _store.MirrorListed(_mine.Select(l => l.Seed));
                    RelistRows();
                }
                else BuildListingRows();
            }
            catch (NexusException e) { _lstWhy = e.Say(); }
            finally { _lstLoading = false; }
        }

        /// <summary>Re-reads the local listed flags and rebuilds the rows that
        /// show them.</summary>
        private static void RelistRows()
        {
            if (_store == null) return;
            // When offline an empty set is used, so no row shows as listed.
            _listed = _online ? _store.OffShelfSeeds() : new HashSet<string>();
            // SnapshotListings runs first, and then the exchange and capsule snapshots refresh
            // from the same _listed set.
            SnapshotListings();
            SnapshotExchange();
            SnapshotCapsules();
        }

        /// <summary>The seller's own listings and the rest of the market - what
        /// LoadListings reads off the exchange.</summary>
        private static void SnapshotListings()
        {
            // The sell sheet is one of this sheet's own: re-point it at the
            // fresh row when a reload swapped the rows under it.
            if (_sellSeed != null)
            {
                // The sell row is found again by Id in the fresh _all. If the buddy is gone, the
                // sell sheet closes because _sellSeed is cleared. Otherwise its texts are rebuilt
                // from the new row.
                _sellRow = null;
                foreach (var r in _all) if (r.Id == _sellSeed) { _sellRow = r; break; }
                if (_sellRow == null) { _sellSeed = null; }
                else SellTexts();
            }
            BuildListingRows();
        }

        private static void BuildListingRows()
        {
            // Both lists are rebuilt from scratch. The notes count _mine and _others themselves,
            // so a listing whose buddy Ent cannot find still counts and still gets a row named
            // "?".
            _mineRows.Clear(); _otherRows.Clear();
            foreach (var l in _mine)
            {
                var e = Ent(l.Seed);
                // Own rows set no Arm, and DrawListings unlists them without the two-tap confirm.
                _mineRows.Add(new Row { Name = e != null ? BuddyName.Upper(e) : "?", Sub = Witnessed(BuddyLine(e), l), Col = RarCol(e), Raw = true, Btn = "TAKE BACK", Tag = l, Seed = l.Seed, PriceT = N(l.Price), ChipT = "FOR SALE", ChipC = Plain.OKAY });
            }
            foreach (var l in _others)
            {
                var e = Ent(l.Seed);
                // A null or empty seller shows as "an operator".
                string who = string.IsNullOrEmpty(l.Seller) ? "an operator" : l.Seller;
                string sub = BuddyLine(e) + "\nfrom " + who + (l.Life ? "  -  comes with its memories" : "  -  a fresh start");
                // The "b:" key plus the listing id ties the confirm prompt to this one listing.
                // Room = 1 makes TagRow ask for one free slot below the cap before the BUY button
                // is live.
                _otherRows.Add(new Row { Name = e != null ? BuddyName.Upper(e) : "?", Sub = sub, Col = RarCol(e), Raw = true, Btn = "BUY", Price = l.Price, Room = 1, Arm = "b:" + l.Id, Tag = l, Seed = l.Seed, PriceT = N(l.Price), Need = NeedOf(l.Price), ChipT = l.Witnessed ? "VERIFIED" : null, ChipC = Plain.INFO });
            }
            _mineNote = _mine.Count + " for sale";
            _othersNote = _others.Count + " for sale";
        }

        /// <summary>
        /// A sub of "EMBER" becomes "EMBER  -  VERIFIED". An empty sub becomes just "VERIFIED".
        /// Unwitnessed listings keep the sub unchanged.
        /// </summary>
        private static string Witnessed(string sub, Listing l) =>
            l.Witnessed ? (string.IsNullOrEmpty(sub) ? "VERIFIED" : sub + "  -  VERIFIED") : sub;

        /// <summary>Writes the sell sheet from the buddy being sold.</summary>
        private static void SellTexts()
        {
            if (_sellRow == null) return;
            // The heading falls back to "?" when the row has no name.
            _sellHead = "SELL " + BuddyName.Upper(_sellRow.Name ?? "?", _sellRow.Id);
            // Both figures are priced from the store for _sellSeed, so they follow the buddy the
            // sheet is pointed at, not _sellRow.
            _sellInfo = "A fair price is about " + N(SpeciesPrice.OfferPrice(_store, _sellSeed))
                      + "  -  the Curator would pay " + N(SpeciesPrice.ExtractPay(_store, _sellSeed));
            _sellCol = RarColOf(_sellRow.Rarity);
            // The price texts are rebuilt here and again after each step in DrawSellPanel, so the
            // label and the button always show the same number.
            _sellPriceText = N(_sellPrice) + " BITS";
            _sellListText = "SELL FOR " + N(_sellPrice);
        }

        private static void DrawListings(ref float y, float w, float vh, float s, Palette P)
        {
            // Offline, only the sign-in notice is drawn, and no listing state is read.
            Banner(ref y, w, P);
            if (!_online)
            {
                Section(ref y, w, "LISTINGS", "operator to operator", P);
                NoteT(ref y, w, "Buying and selling buddies happens ONLINE. Sign in from SYS > ACCOUNT to sell a buddy or buy one - its memories go with it.", P);
                return;
            }
            // While a read is in flight nothing else is drawn, so rows from before the read cannot
            // be tapped.
            if (_lstLoading) { Note(ref y, w, "READING THE MARKET...", P.Dim, P); return; }
            // The error note sits above the lists without hiding them, so the last rows that
            // loaded stay usable.
            if (_lstWhy != null) Note(ref y, w, _lstWhy, _lstWhy == Connecting ? P.Dim : P.Red, P);
            // The tap is only recorded while drawing and acted on after every row is laid out. If
            // two rows report a hit, the last one wins.
            Row tap = null;
            string act = null;
            // ---- your own, up top
            Section(ref y, w, "YOUR LISTINGS", _mineNote, P);
            if (_mine.Count == 0)
                NoteT(ref y, w, "Nothing for sale yet. A buddy you sell waits here, out of the vale, until someone buys it.", P);
            foreach (var m in _mineRows) if (TagRow(ref y, w, vh, m, P, true)) { tap = m; act = "unlist"; }
            // ---- the market proper
            Section(ref y, w, "THE MARKET", _othersNote, P);
            if (_others.Count == 0) NoteT(ref y, w, "No other operator is selling right now - look again later.", P);
            foreach (var m in _otherRows) if (TagRow(ref y, w, vh, m, P, false)) { tap = m; act = "buy"; }
            // The full-collection warning shows only when at the cap and there is something to
            // buy.
            if (_count >= _cap && _others.Count > 0) Note(ref y, w, _fullNote, P.Red, P);
            NoteT(ref y, w, SELL_HOW, P);
            if (tap == null) return;
            if (act == "unlist") { var l = (Listing)tap.Tag; Unlist(l, Ent(l.Seed)); return; }
            var b = (Listing)tap.Tag;
            var be = Ent(b.Seed);
            // The purchase goes ahead only when Armed returns true for this listing's arm key, so
            // a single tap never spends bits.
            if (!Armed(tap.Arm, "TAP AGAIN TO BUY " + (be != null ? BuddyName.Upper(be) : "IT") + " FOR " + N(b.Price))) return;
            BuyListing(b, be);
        }

        /// <summary>The sell panel, for the buddy being sold.</summary>
        private static void DrawSellPanel(ref float y, float w, float s, Palette P)
        {
            var r = _sellRow;
            // 150f*s is only the requested height. UiLayout.Place may return a taller or shorter
            // box, and the y step at the end follows the box.
            float h = 150f * s;
            var box = UiLayout.Place(UiSchema.MarketSell, new Rect(0f, y, w, h), UiAnchor.TopLeft);
            DrawPanel(box, P.Deep, P.Gold, UiSchema.MarketSell, 12f, 2f, 6f, 0f);
            FitRaw(new Rect(box.x + 12f * s, box.y + 8f * s, box.width - 24f * s, LineH(_row)), _sellHead, _row, _sellCol);
            Fit(new Rect(box.x + 12f * s, box.y + 30f * s, box.width - 24f * s, LineH(_small)), _sellInfo, _small, P.Dim);
            Fit(new Rect(box.x + 12f * s, box.y + 50f * s, box.width - 24f * s, LineH(_big)), _sellPriceText, _big, P.Gold);
            // price steps, in 1s / 10s / 100s / 1000s
            float sx = box.x + 12f * s;
            float sy = box.y + 84f * s;
            // The four step buttons share the inner width, which is the box width less 24*s
            // padding and less 18*s for three 6*s gaps. For example, a 400-wide box at s=1 gives
            // (400-24-18)/4 = 89.5 per button.
            float bw = (box.width - 24f * s - 18f * s) / 4f;
            for (int i = 0; i < 4; i++)
                if (Btn(new Rect(sx + i * (bw + 6f * s), sy, bw, 30f * s), SELL_STEP_LBL[i], UIKit.Btn))
                {
                    // The price stays within 1..250000 whatever the step is. For example, 249500
                    // plus a step of 1000 clamps to 250000.
                    _sellPrice = Mathf.Clamp(_sellPrice + SELL_STEP[i], 1, 250000);
                    _sellPriceText = N(_sellPrice) + " BITS";
                    _sellListText = "SELL FOR " + N(_sellPrice);
                    Play("toggle");
                }
            if (Btn(new Rect(box.xMax - 12f * s - 130f * s, box.yMax - 40f * s, 130f * s, 32f * s), _sellListText, UIKit.BtnPri))
                ListIt(r, _sellPrice);
            if (Btn(new Rect(box.x + 12f * s, box.yMax - 40f * s, 100f * s, 32f * s), "CANCEL", UIKit.Btn))
            {
                _sellSeed = null; _sellRow = null;
                Play("back");
            }
            // h cancels out, so y moves by box.height + 6*s. For example, a placed box 160 high at
            // s=1 moves y by 166.
            y = y + h + 6f * s + (box.height - h);
        }

        /// <summary>One exchange row, with its price badge and piece art.</summary>
        private static bool TagRow(ref float y, float w, float vh, Row m, Palette P, bool mine)
        {
            float s = Scale;
            float badge = 86f * s, pw = PortW(m);
            // The text column is what is left after the button area (132*s), the price badge, a
            // 10*s gap and the portrait.
            float rw = w - 132f * s - badge - 10f * s - pw;
            // The height is measured at the requested width. Inside the visible branch, rw is
            // recomputed from the placed rect, so the text can be drawn at a width other than the
            // one it was measured at.
            float h = RowH(m, rw, P);
            bool hit = false;
            // The card is the laid-out rect - what is drawn is where a tap
            // is honoured.
            var r = UiLayout.Place(UiSchema.MarketRow, new Rect(0f, y, w, h), UiAnchor.TopLeft);
            // Rows beyond the viewport, with 4*s of slack, are neither drawn nor clickable, but
            // they still advance y so the scroll height stays right.
            if (y + h >= -4f * s && y <= vh + 4f * s)
            {
                rw = r.width - 132f * s - badge - 10f * s - pw;
                // A row shows as armed only when its key matches _armed and the arming is under 3
                // seconds old. Rows without an Arm never do.
                bool armed = m.Arm != null && Time.unscaledTime - _armedAt < 3f && string.Equals(_armed, m.Arm);
                bool got = _bits >= m.Price;
                // Room 0 means no slot is needed. Otherwise the count after buying must not pass
                // the cap. For example, count 9, cap 10 and Room 1 gives 10 <= 10, so the buy is
                // allowed.
                bool room = m.Room == 0 || _count + m.Room <= _cap;
                bool ok = m.Ok && got && room;
                var rb = new Rect(r.xMax - 118f * s, r.y + (r.height - 38f * s) / 2f, 106f * s, 38f * s);
                // Only drawing is limited to Repaint. The button below runs on every event so that
                // clicks still reach it.
                if (Event.current.type == EventType.Repaint)
                {
                    DrawPanel(r, P.Deep, armed ? P.Gold : P.Line, UiSchema.MarketRow, 12f, armed ? 2f : 1.5f, armed ? 5f : 0f, 0f);
                    // the price down the left, where the eye lands first
                    Color pc = mine ? Plain.ACT : (got ? Plain.GOOD : Plain.BAD);
                    var cb = new Rect(r.x + 8f * s, r.y + 8f * s, badge, r.height - 16f * s);
                    // The badge fill is its border colour darkened, with blue kept a little
                    // stronger.
                    DrawPanel(cb, new Color(pc.r * 0.14f, pc.g * 0.14f, pc.b * 0.18f, 1f), pc, 10f, 1.6f, 0f, 0f);
                    Fit(new Rect(cb.x + 4f * s, cb.y + 6f * s, cb.width - 8f * s, LineH(_chipSt)), mine ? "YOU ASK" : "PRICE", _chipSt, A(pc, 0.85f));
                    float py = cb.y + 6f * s + LineH(_chipSt);
                    DrawPix(new Rect(cb.x + 6f * s, py + 3f * s, 14f * s, 14f * s), "bolt", pc, 1f);
                    Fit(new Rect(cb.x + 22f * s, py, cb.width - 26f * s, 20f * s), m.PriceT, _rowM, pc);
                    // the buddy
                    if (pw > 0)
                    {
                        Portraits(new Rect(cb.xMax + 6f * s, r.y + 6f * s, pw - 4f * s, r.height - 12f * s), m, PalCol(m, P));
                    }
                    float tx = cb.xMax + 10f * s + pw;
                    FitRaw(new Rect(tx, r.y + 8f * s, rw, LineH(_row)), m.Name, _row, PalCol(m, P));
                    if (!string.IsNullOrEmpty(m.Sub))
                    {
                        Label(new Rect(tx, r.y + 8f * s + LineH(_row), rw, r.height), m.Sub, _val, P.Dim);
                    }
                    // the tags on their own line, at the card's foot
                    float chipY = r.yMax - 8f * s - LineH(_chipSt) - 2f * s;
                    float cx = tx, ch = LineH(_chipSt) + 2f * s;
                    if (m.ChipT != null) { float cww = PillW(m.ChipT); Pill(new Rect(cx, chipY, cww, ch), m.ChipT, m.ChipC, mine); cx = cx + cww + 6f * s; }
                    // Missing bits take priority over missing room, so only one of the two
                    // warnings appears.
                    if (!mine && !got && m.Need != null) Fit(new Rect(cx, chipY, tx + rw - cx, ch), m.Need, _tagSt, Plain.BAD);
                    else if (!mine && !room) Fit(new Rect(cx, chipY, tx + rw - cx, ch), "NO ROOM", _tagSt, Plain.BAD);
                }
                // the button
                string lbl = armed ? "TAP AGAIN" : m.Btn;
                // A row that fails ok gets a dimmed key that cannot be clicked, so hit stays
                // false.
                if (ok) hit = Btn(rb, lbl, mine ? UIKit.Btn : UIKit.BtnPri);
                else DimKey(rb, lbl);
            }
            // y follows the placed height, so the layout stays in step with what was drawn.
            y = y + r.height + 6f * s;
            return hit;
        }

        private static async void ListIt(EntityRow r, int price)
        {
            // When NexusReady fails, the method returns before _busy is set, so nothing needs
            // clearing.
            if (!NexusReady()) return;
            _busy = true;
            try
            {
                // The uplink is awaited before the listing call, so List runs only once Uplink has
                // finished.
                await Nexus.Uplink();
                await Nexus.List(r.Id, price);
                // If the store is gone after the awaits, the method stops. The finally still
                // clears _busy.
                if (_store == null) return;
                // The local flag is set at once, so the row shows as listed before the market
                // re-read completes.
                _store.SetListed(r.Id, true);
                _sellSeed = null; _sellRow = null;
                RelistRows();
                Play("coins");
                Toast(BuddyName.Upper(r.Name ?? "IT", r.Id) + " IS FOR SALE AT " + N(price), false);
                // The re-read confirms against the exchange what was just changed locally.
                LoadListingsAfter();
            }
            catch (NexusException e) { Play("error"); Toast(e.Say(), true); }
            finally { _busy = false; }
        }

        private static async void Unlist(Listing l, Entity e)
        {
            if (!NexusReady()) return;
            _busy = true;
            try
            {
                // The listing is withdrawn by its listing Id, but the local flag is cleared by the
                // buddy's Seed.
                await Nexus.Unlist(l.Id);
                if (_store == null) return;
                _store.SetListed(l.Seed, false);
                RelistRows();
                Play("toggle");
                Toast((e != null ? BuddyName.Upper(e) : "IT") + " IS BACK IN THE ARCHIVE", false);
                LoadListingsAfter();
            }
            catch (NexusException e2) { Play("error"); Toast(e2.Say(), true); }
            finally { _busy = false; }
        }

        private static async void BuyListing(Listing l, Entity e)
        {
            if (!NexusReady()) return;
            _busy = true;
            try
            {
                // The purchase result is only applied to the store after the server call returns.
                // A throw skips Apply entirely.
                var got = await Nexus.BuyListing(l.Id);
                if (_store == null) return;
                await Nexus.Apply(_store, got, l.Id);
                Play("coins");
                Haptics.Buzz(new[] { 16 });
                Toast((e != null ? BuddyName.Upper(e) : "A BUDDY") + " IS YOURS" + (got.Life ? "  -  ITS LIFE CAME WITH IT" : ""), false);
                After();
                LoadListingsAfter();
            }
            catch (NexusException e2)
            {
                Play("error"); Toast(e2.Say(), true);
                // The market is re-read after a failed purchase too, so the lists are refreshed
                // from the exchange rather than kept as they were.
                LoadListingsAfter();
            }
            finally { _busy = false; }
        }

        /// <summary>Re-reads the market after one of my own transactions, so the
        /// lists reflect it.</summary>
        private static void LoadListingsAfter()
        {
            // _lstLoading is cleared first so that the re-read starts even if an earlier read is
            // still in flight.
            _lstLoading = false;
            LoadListings();
        }

        /// <summary>Builds the pack rows - and the weekly's - from the store.</summary>
        private static void SnapshotPacks()
        {
            // One timestamp feeds both the piece pool and the weekly special, so they agree about
            // the current moment.
            var now = DateTime.Now;
            _cachePool.Clear();
            var pool = _store.PiecePool(now, false);
            // Surplus and sealed split the non-"ext" pieces at PIECE_COST_HIGH. Black counts every
            // piece costing over 2000, "ext" included, so one piece can count toward more than one
            // tier.
            _cachePool["surplus"] = pool.Count(it => it.Cost <= MarketRules.PIECE_COST_HIGH && it.Kind != "ext");
            _cachePool["sealed"] = pool.Count(it => it.Cost > MarketRules.PIECE_COST_HIGH && it.Kind != "ext");
            _cachePool["black"] = pool.Count(it => it.Cost > 2000);
            _weekly = Cosmetics.WeeklySpecial(now);
            // The discounted pack and its percentage are chosen from _day, and the price call
            // below uses the same _day.
            MarketRules.PackSpecial(_day, out var special, out var pct);
            _packsNote = "today's deal: " + PackName(special) + " -" + pct + "%";
            _packRows.Clear();
            foreach (var key in MarketRules.Packs)
            {
                var m = MarketItems.Of("pack:" + key);
                int price = MarketRules.PackPrice(key, _day);
                // Opening a triad needs 3 free slots and a trove needs 1. Any other pack needs
                // none.
                int room = key == "triad" ? 3 : key == "trove" ? 1 : 0;
                bool hot = key == special;
                _packRows.Add(new Row
                {
                    Name = m.Name, Sub = m.Desc, Tint = true,
                    Pal = hot ? 2 : 1, Gold = hot,
                    Btn = "OPEN", Price = price, Room = room, Arm = "p:" + key, Tag = key,
                    Tid = Tid(m.Item),
                    PriceT = N(price), Need = NeedOf(price),
                    Was = hot ? "WAS " + N(m.Price) : null,
                    ChipT = hot ? "-" + pct + "% TODAY" : null, ChipC = Plain.BAD,
                    Ico = key == "triad" ? "user" : key == "crate" ? "grid" : "star",
                    ArtK = 1, ArtV = m.Item, Bar = key == "triad" ? 1 : 2,
                    BarV = key == "crate" ? 0.6f : 1f,
                    Have = key == "triad" ? null : key == "trove" ? "+ ONE SURPRISE BUDDY" : null
                });
            }
            // The vault, by what a tier can still give you.
            _cacheRows.Clear();
            foreach (var key in CACHE_TIERS)
            {
                var m = MarketItems.Of("cache:" + key);
                // A tier missing from the count map leaves left at 0, so its row shows ALL FOUND
                // and is disabled.
                _cachePool.TryGetValue(key, out var left);
                _cacheRows.Add(new Row
                {
                    Name = m.Name, Sub = m.Desc, Tint = true, Pal = 1,
                    Btn = "OPEN", Price = m.Price, Ok = left > 0,
                    State = left == 0 ? "ALL FOUND" : null, Tag = key, Tid = Tid(m.Item),
                    PriceT = N(m.Price), Need = NeedOf(m.Price),
                    Ico = "dots", ArtK = 1, ArtV = m.Item, Bar = 2,
                    BarV = key == "surplus" ? 0.34f : key == "sealed" ? 0.67f : 1f,
                    Have = left > 0 ? left + " LEFT TO FIND" : null,
                    ChipT = key == "black" ? "MAY BE LIMITED" : null, ChipC = Plain.ACT
                });
            }
            // the piece of the week
            _weeklyRow = null;
            if (_weekly != null)
            {
                bool owned = _store.HoldsPiece(_weekly.Id);
                int price = Cosmetics.WeeklyPrice(_weekly);
                _weeklyRow = new Row
                {
                    Name = _weekly.Name, Sub = KindNote(_weekly.Kind) + "\n35% off - this week only",
                    Tint = true,
                    Col = _weekly.Col != null ? CardFacts.Hex(_weekly.Col) : (_weekly.Palette is { Length: >= 2 } ? CardFacts.Hex(_weekly.Palette[1]) : Color.white),
                    Pal = (_weekly.Col != null || (_weekly.Palette is { Length: >= 2 })) ? 0 : 1,
                    Btn = "BUY", Price = price, State = owned ? "OWNED" : null, Gold = true, Tag = _weekly,
                    Tid = Tid(_weekly.Id),
                    Listen = _weekly.Kind == "music" ? _weekly.Val : null,
                    PriceT = N(price), Need = NeedOf(price), Was = "WAS " + N(_weekly.Cost),
                    ChipT = "THIS WEEK", ChipC = Plain.ACT
                };
            }
            _wallNote = "collect one of every kind";
            float frac = 0f; string got = null;
            try
            {
                // The wall counts are best-effort. A throw is logged and the row is still built
                // with an empty bar and no progress text.
                var c = _store.WallCounts(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // A Total of 0 skips the division. For example, Filled 3 of Total 12 gives a bar
                // of 0.25 and the text "3 OF 12 FILLED".
                if (c.Total > 0) { frac = (float)c.Filled / c.Total; got = c.Filled + " OF " + c.Total + " FILLED"; }
            }
            catch (Exception ex) { Debug.LogWarning("[MARKET] the wall's count: " + ex.Message); }
            _wallRow = new Row
            {
                Name = "THE COLLECTIONS WALL",
                Sub = "Set your buddies into its slots - they stay yours - and win prizes as it fills", Tint = true, Pal = 3,
                Btn = "OPEN", Ok = OpenWall != null, State = OpenWall == null ? "SOON" : null,
                Ico = "grid", ArtK = 1, ArtV = "wall",
                Bar = 2, BarV = frac, Have = got
            };
            // ask for the art these rows show
            MarketArt.Want(1, "wall", null, null);
            // Art is requested for the wall and for every vault and pack row, so the pictures can
            // arrive before the rows are drawn.
            WantArt(_cacheRows);
            WantArt(_packRows);
        }
        /// <summary>
        /// When no pack item matches, the key itself is shown upper-cased.
        /// </summary>
        private static string PackName(string p) { var m = MarketItems.Of("pack:" + p); return m != null ? m.Name : p.ToUpperInvariant(); }

        /// <summary>The MARKET sheet - supply packs and the mystery vault.
        /// The weekly special sits under them, for one week only.</summary>
        private static void DrawPacks(ref float y, float w, float vh, float s, Palette P)
        {
            Row tap = null;
            string act = null;
            // _rowListen is cleared each pass. If it is set again during drawing, the listen
            // toggle takes priority and any tap in the same pass is dropped.
            _rowListen = null;
            Banner(ref y, w, P);
            Section(ref y, w, "SUPPLY PACKS", _packsNote, P);
            foreach (var m in _packRows) if (PackCard(ref y, w, vh, m, P, null)) { tap = m; act = "pack"; }
            Section(ref y, w, "THE MYSTERY VAULT", "one surprise inside", P);
            foreach (var m in _cacheRows) if (PackCard(ref y, w, vh, m, P, null)) { tap = m; act = "cache"; }
            NoteT(ref y, w, "Every 10th box you open can hold a rare LIMITED look.", P);
            if (_weeklyRow != null && PackCard(ref y, w, vh, _weeklyRow, P, _weekly)) { tap = _weeklyRow; act = "weekly"; }
            Section(ref y, w, "THE COLLECTIONS WALL", _wallNote, P);
            if (_wallRow != null && PackCard(ref y, w, vh, _wallRow, P, null)) { tap = _wallRow; act = "wall"; }
            if (_rowListen != null)
            {
                string act2 = _rowListen; _rowListen = null; ToggleListen(act2);
                return;
            }
            if (tap == null) return;
            switch (act)
            {
                case "pack":
                    var key = (string)tap.Tag;
                    var pm = MarketItems.Of("pack:" + key);
                    // Packs need the second tap. Vault caches and the weekly piece act on the
                    // first.
                    if (!Armed(tap.Arm, "TAP AGAIN TO OPEN THE " + pm.Name + " FOR " + N(tap.Price))) break;
                    OpenPackNow(key, pm.Name, pm.Item); return;
                case "cache":
                    var ck = (string)tap.Tag;
                    var cm = MarketItems.Of("cache:" + ck);
                    OpenCacheNow(ck, cm.Name, cm.Item); return;
                case "weekly":
                    BuyPieceNow((CosItem)tap.Tag);
                    break;
                default:
                    // The default branch is the wall. It stops listening and hides this sheet
                    // before handing the store to OpenWall.
                    if (OpenWall != null) { Play("toggle"); EndListen(); Visible = false; OpenWall(_store); }
                    break;
            }
        }

        /// <summary>Each rarity's share of the bar, as 0..1: the square roots of
        /// the ten-pack weights, normalised.</summary>
        private static float[] RarFractions()
        {
            var w = MarketRules.RarityWeights10;
            var f = new float[w.Length];
            float sum = 0f;
            // Square roots flatten the odds, so rare tiers stay visible. For example, weights 4
            // and 1 become 2 and 1, which normalise to 2/3 and 1/3.
            for (int i = 0; i < w.Length; i++) { f[i] = Mathf.Sqrt(w[i]); sum += f[i]; }
            for (int i = 0; i < w.Length; i++) f[i] /= sum;
            return f;
        }

        /// <summary>The rarity odds as a strip of coloured cells, one per
        /// rarity, each as wide as its share.</summary>
        private static void RarityBar(Rect r, Palette P)
        {
            // Drawing only happens on Repaint, and the bar takes no input.
            if (Event.current.type != EventType.Repaint) return;
            var keep = GUI.color;
            float x = r.x;
            var tex = Solid(Color.white);
            for (int i = 0; i < RAR_FR.Length; i++)
            {
                float cw = r.width * RAR_FR[i];
                // If there are more fractions than rarity colours, the extra ones reuse the last
                // colour.
                var c = CardFacts.RARC[Mathf.Min(i, CardFacts.RARC.Length - 1)];
                GUI.color = new Color(c.r, c.g, c.b, keep.a);
                // The extra half pixel makes each cell overlap the next, so no gaps show where the
                // widths are fractional.
                GUI.DrawTexture(new Rect(x, r.y, cw + 0.5f, r.height), tex);
                x = x + cw;
            }
            // GUI.color is restored before the outline so later drawing is not tinted.
            GUI.color = keep;
            DrawPanel(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), new Color(0, 0, 0, 0), A(P.Ink, 0.45f), 3f, 1.2f, 0f, 0f);
        }

        /// <summary>The card's height, measured at the width and the font it
        /// will be drawn at - and memoised per row, on exactly those two keys.</summary>
        private static float PackH(Row m, float w, Palette P)
        {
            float s = Scale, cw = w - 88f * s;
            // The cached height is recomputed only when the text width or the font size changes. A
            // change to the row's text alone keeps the old height.
            if (m.HW != cw || m.HF != _val.fontSize)
            {
                string sub = SubOf(m, P);
                float text = 12f * s + LineH(_rowM) + 4f * s + H(_val, sub, cw);
                // A card is always at least as tall as its portrait, however short the text.
                float top = Mathf.Max(text, 12f * s + PORT_W * s);
                // The rarity bar strip is added only when Bar > 0. Every card then gets the same
                // fixed footer for its button.
                m.H = top + (m.Bar > 0 ? 12f * s + 12f * s + 3f * s + LineH(_tagSt) : 0f) + 10f * s + 44f * s + 12f * s;
                m.HW = cw; m.HF = _val.fontSize;
            }
            return m.H;
        }
    }
}
