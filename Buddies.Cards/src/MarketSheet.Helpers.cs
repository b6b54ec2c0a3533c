/*
 * Runs the market sheet's lifecycle and the shared plumbing behind its tabs. Show binds an archive
 * store, picks a tab, resets transient state and calls Snapshot, which copies bits, capacity,
 * inventories and entity rows into static fields that drawing code reads each frame. Purchases go
 * through Online when the store's ledger is server-backed: it awaits the nexus, applies the result
 * to the store and re-snapshots. Offline, the store's own result goes through Say. The _busy flag,
 * the toast fields and the armed key are shared by every path. The remaining helpers draw IMGUI
 * text, pills and headings with styles that are rebuilt only when the UI scale or layout version
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Cards
{
    /// <summary>
    /// THE MARKET — shelves of wares bought with bits. Online every purchase is
    /// announced to the nexus and its result applied locally; offline the
    /// purchase runs on-device.
    /// </summary>
    public static partial class MarketSheet
    {
        /// <summary>
        /// Maps a wardrobe kind to the hint line shown for its shelf; any kind not listed here gets
        /// the battle-plan text.
        /// </summary>
        static string KindNote(string k)
        {
            switch (k)
            {
                case "frame": return "The ring around a card's picture - for every card, or just one (DECORATE on its card)";
                case "border": return "The edge of a card - for every card, or just one (DECORATE on its card)";
                case "finish": return "The shine on a card's face - for every card, or just one (DECORATE on its card)";
                case "theme": return "The colours of the whole app - the old favourites stay free";
                case "wall": return "The picture behind every screen";
                case "backdrop": return "The sky behind your battles";
                case "lens": return "A colour filter while a new buddy is being recovered";
                case "sigil": return "Your mark on the start screen";
                case "chip": return "The look of your bits counter";
                case "music": return "The music that plays - CIRCUIT and FUNK are free. Tap the round key to listen";
                case "title": return "A title shown under your name (in your OPERATOR FILE)";
                case "badge": return "A badge beside your name - wearing one adds +5 to your daily bits";
                case "token": return "Tokens on your OPERATOR card - each one adds +5 to your daily bits (up to +50)";
                default: return "A battle plan for your team - pick it before a battle too. Six are won in the arena";
            }
        }

        /// <summary>
        /// Taking an item off does not clear every slot. A theme falls back to "theme:blueprint",
        /// and any other kind is equipped as the empty string. For a doctrine, the item's Val is
        /// also written to the arena_doctrine pref, or cleared when taking it off.
        /// </summary>
        static void EquipNow(CosItem it, bool on)
        {
            var apply = on ? it.Id : it.Kind == "theme" ? "theme:blueprint" : "";
            _store.Equip(it.Kind, apply);
            if (it.Kind == "doctrine") _store.SetPref("arena_doctrine", on ? it.Val : "");
            // the local cache, exactly as the ledger now holds it
            _eq.Clear();
            foreach (var kv in _store.EquippedAll()) _eq[kv.Key] = kv.Value;
            {
                var d = _store.Pref("arena_doctrine", "");
                if (d.Length > 0) _eq["doctrine"] = "doctrine:" + d; else _eq.Remove("doctrine");
            }
            // A throwing subscriber is only logged, so the uplink, sound, toast and snapshot below
            // still run.
            if (Equipped != null) try { Equipped(it.Kind, apply); }
                catch (Exception e) { Debug.LogError("[MARKET] equip " + it.Id + ": " + e); }
            if (_online) Nexus.UplinkStateSoon();
            Play(on ? "equip" : "toggle");
            Toast(on ? it.Name + " EQUIPPED" : it.Name + " TAKEN OFF");
            // Refreshed after _eq is rebuilt so the wardrobe snapshot sees the new equipped state.
            SnapshotKind();
            if (Changed != null) Changed();
            // The guide is only told about equips, never about taking items off.
            if (on) Buddies.UI.Guide.Mark("market.equipped", it.Kind, 0);
        }

        /// <summary>
        /// Online, the nexus performs the purchase and Online applies and announces it; the toast
        /// shows the purchase total. Offline, the store buys on-device using local time, and Say
        /// reports the result.
        /// </summary>
        static void BuyPieceNow(CosItem it)
        {
            if (_online)
            {
                Online(() => Nexus.BuyPiece(it.Id, _day),
                       p => it.Name + " IS YOURS  -  " + N(p.Total) + " BITS",
                       "market.bought", it.Id);
                return;
            }
            // With _online false, NexusReady only refuses while another purchase is in flight.
            if (!NexusReady()) return;
            Say(_store.BuyPiece(it.Id, DateTime.Now), it.Name + " IS YOURS", "market.bought", it.Id);
        }

        public static string PerfLabel
        {
            get
            {
                // PERF_LBL is indexed in parallel with TABS; a tab missing from TABS gets
                // "market".
                int ix = Array.IndexOf(TABS, _tab);
                return ix < 0 ? "market" : PERF_LBL[ix];
            }
        }

        public static string Tab { get { return _tab; } }

        public static string WardrobeKind { get { return _kind; } }

        static string Tid(string item)
        {
            // Returns a guide tag only while the guide is on; with the guide off or no item,
            // callers get null.
            if (!Buddies.UI.Guide.On || item == null) return null;
            return "market.buy:" + item;
        }

        public static bool Visible
        {
            // Visibility lives in modal slot 8, so other modal code sees the market as open; the
            // setter is private so only Show, Hide and Release change it.
            get { return Modal.IsOpen(8); }
            private set { Modal.Set(8, value); }
        }

        public static bool Covering
        {
            // Stays false for the first 0.3 seconds after Show, measured in unscaled time, even
            // though the sheet is already visible.
            get { return Visible && Time.unscaledTime - _shownAt > 0.3f; }
        }

        static string NeedOf(int price)
        {
            // Returns null when affordable. Example: price 150 with 100 bits gives "NEED 50 MORE".
            if (price <= _bits) return null;
            return "NEED " + N(price - _bits) + " MORE";
        }

        static Color PalCol(Row m, Palette P)
        {
            // Pal values 1 to 5 pick palette colours; 0 or any other value uses the row's own Col.
            switch (m.Pal)
            {
                case 1: return P.Ink;
                case 2: return P.Gold;
                case 3: return P.Teal;
                case 4: return P.Green;
                case 5: return P.Dim;
                default: return m.Col;
            }
        }

        static string SubOf(Row m, Palette P)
        {
            // Untinted rows return the raw sub text; null becomes empty.
            if (!m.Tint) return m.Sub ?? "";
            // The dimmed text is cached on the row per palette instance, compared by reference, so
            // it is recomputed only after the palette object changes.
            if (!ReferenceEquals(m.HueP, P))
            {
                m.SubR = Tints.Dim(m.Sub ?? "", P, 31);
                m.HueP = P;
            }
            return m.SubR;
        }

        static float RowH(Row m, float lw, Palette P)
        {
            // SubOf runs before the cache check so the tinted text is ready for the height
            // measure.
            string sub = SubOf(m, P);
            // The cached height is keyed on label width and value font size; a resize or
            // font-scale change remeasures, while other changes to the row do not.
            if (m.HW != lw || m.HF != _val.fontSize)
            {
                float s = UIKit.Scale;
                // Height is the larger of a floor and the content stack. The floor is portrait
                // height plus 12 for rows with a seed, else 60. The stack is 10 padding, one title
                // line, the wrapped sub, a chip line plus 6 when there is a need or chip, and 8
                // padding, all scaled.
                m.H = Mathf.Max(m.Seed != null ? PORT_H * s + 12f * s : 60f * s,
                    10f * s + UIKit.LineH(_row) + H(_val, sub, lw)
                    + (m.Need != null || m.ChipT != null ? UIKit.LineH(_chipSt) + 6f * s : 0f) + 8f * s);
                m.HW = lw;
                m.HF = _val.fontSize;
            }
            return m.H;
        }

        static string RowLine(EntityRow r)
        {
            // Null rarity, form factor or classification becomes an empty segment; the separators
            // are always present.
            return (r.Rarity ?? "").ToUpperInvariant() + "  -  " + (r.FormFactor ?? "").ToUpperInvariant()
                + "  -  " + (r.Classification ?? "").ToUpperInvariant();
        }

        static Color RarColOf(string rarity)
        {
            // An unknown rarity gives IndexOf -1, which Max turns into 0, the first colour; Clamp
            // keeps the index within the first eight RARC entries.
            int ix = Math.Max(0, Array.IndexOf(Tables.RARITIES_GEN2, rarity));
            return CardFacts.RARC[Mathf.Clamp(ix, 0, 7)];
        }

        public static void Show(ArchiveStore store, string tab)
        {
            // A null store is ignored and the sheet stays as it was.
            if (store == null) return;
            _store = store;
            MarketStills.Bind(store);
            // Tab choice: the requested tab if it is in TABS, else the saved market_tab pref if
            // valid, else Shop. Example: a null request with a saved tab no longer in TABS opens
            // Shop.
            _tab = Array.IndexOf(TABS, tab) >= 0 ? tab
                 : Array.IndexOf(TABS, store.Pref("market_tab", Shop)) >= 0 ? store.Pref("market_tab", Shop)
                 : Shop;
            Visible = true;
            _shownAt = Time.unscaledTime;
            _contentH = 0f;
            // Scroll position is remembered per tab.
            _scroll = _keep.Recall(_tab);
            _toast = null;
            _armed = null;
            // Stops fling, listening, preview, scan and view, so nothing from a previous session
            // keeps running into the new one.
            _fling.Stop();
            EndListen();
            ItemPreview.Hide();
            StopScan();
            CloseView();
            _capMode = CapMode.Home;
            _capReadWhy = null;
            // Capsule lists are replaced rather than cleared, and the trade count goes back to -1.
            _capOpen = new List<CapsuleRow>();
            _capClosed = new List<CapsuleRow>();
            _capTrades = -1;
            _capWhy = null;
            DeedShelf.Load();
            // Snapshot must come before OnTab and the log line: it sets _online, _bits, _count and
            // _cap, which both read.
            Snapshot();
            OnTab();
            Haptics.Buzz(new[] { 8 });
            Debug.Log("[MARKET] open " + _tab + " (" + (_online ? "online" : "offline") + "): "
                + _count + " / " + _cap + ", " + _bits + " bits");
            Buddies.UI.Guide.Mark("market.open", _tab, 0);
        }

        public static void Hide()
        {
            // Teardown runs even when already hidden. Changed and the close mark fire only on the
            // transition from visible to hidden.
            StopScan();
            CloseView();
            EndListen();
            ItemPreview.Hide();
            if (Visible)
            {
                Visible = false;
                Buddies.UI.Guide.Mark("market.close", null, 0);
                if (Changed != null) Changed();
            }
        }

        public static void Back()
        {
            // With a preview open, Back closes only the preview; a second Back hides the sheet.
            if (ItemPreview.Open)
            {
                ClosePreview();
                Play("back");
                return;
            }
            Hide();
        }

        public static void Refresh()
        {
            // Does nothing when hidden or after Release; only the current tab's list is reloaded.
            if (!Visible || _store == null) return;
            Snapshot();
            if (_tab == Exchange) LoadCurator();
            if (_tab == Listings) LoadListings();
            if (_tab == Capsules) LoadCapsules();
        }

        /// <summary>
        /// Drops the store and every cache. After this, Refresh is inert and Ent rebuilds from
        /// scratch; the sheet needs Show with a store again. Unlike Hide, it raises no Changed.
        /// </summary>
        public static void Release()
        {
            StopScan();
            CloseView();
            EndListen();
            ItemPreview.Hide();
            MarketStills.Release();
            Visible = false;
            _store = null;
            _all = new List<EntityRow>();
            _ent.Clear();
            _dayFor = null;
            _dayOffers.Clear();
            _dayDeal = null;
            _daySeeds.Clear();
        }

        static void Play(string k)
        {
            // A failing sound hook is swallowed so sound can never break a purchase or equip path.
            if (Sound != null) try { Sound(k); } catch { }
        }

        /// <summary>
        /// Only records text, time and colour; drawing and expiry are handled from _toastAt
        /// elsewhere.
        /// </summary>
        static void Toast(string t, bool bad = false)
        {
            _toast = t;
            _toastAt = Time.unscaledTime;
            _toastBad = bad;
        }

        static void Snapshot()
        {
            // One exception aborts the rest of the read, so fields after it keep their old values.
            // The failure is logged and shown as a red toast.
            try
            {
                _online = _store.ServerLedger;
                _day = Buddies.Data.Circuit.LocalDays.Of(DateTime.Now);
                _bits = _store.Bits;
                _count = _store.Count;
                _cap = _store.Capacity;
                _deeds = _store.OwnedDeeds();
                _inv.Clear();
                // Provisions read inventory counts, stims read the feat "stim:" + key, and
                // blueprints read owned counts.
                foreach (var item in MarketItems.OfKind("prov")) _inv[item.Key] = _store.Inventory(item.Key);
                _stims.Clear();
                foreach (var item in MarketItems.OfKind("stim")) _stims[item.Key] = _store.Feat("stim:" + item.Key);
                _bps.Clear();
                foreach (var item in MarketItems.OfKind("blueprint")) _bps[item.Key] = _store.BlueprintCount(item.Key);
                // Rows are ordered newest first by AddedAt.
                _all = _store.All().OrderByDescending(r => r.AddedAt).ToList();
                // Seeds taken off the shelf are only known online; offline the set is empty.
                _listed = _online ? _store.OffShelfSeeds() : new HashSet<string>();
                _bitsText = N(_bits);
                SnapshotShop();
                SnapshotExchange();
                SnapshotWardrobe();
                SnapshotListings();
                SnapshotCapsules();
            }
            catch (Exception e)
            {
                Debug.LogError("[MARKET] snapshot: " + e);
                Toast("THE MARKET COULD NOT READ THE ARCHIVE", true);
            }
        }

        /// <summary>
        /// Re-reads the store before raising Changed, so listeners see post-purchase values.
        /// </summary>
        static void After()
        {
            Snapshot();
            if (Changed != null) Changed();
        }

        static void OnTab()
        {
            // Every tab switch is persisted, so the next Show without a valid tab reopens it.
            _store.SetPref("market_tab", _tab);
            if (_tab == Exchange) LoadCurator();
            if (_tab == Listings) LoadListings();
            if (_tab == Capsules)
            {
                // Entering the capsules tab always returns to its home view.
                _capMode = CapMode.Home;
                LoadCapsules();
            }
        }

        static Entity Ent(string seed)
        {
            // Memoised per seed. A null from a failed generation is cached too, so a bad seed is
            // not retried on every frame.
            Entity e;
            if (_ent.TryGetValue(seed, out e)) return e;
            try
            {
                // Online seeds from today's offers use SpeciesPrice.Founder; all others are
                // generated from the seed.
                e = _online && _daySeeds.Contains(seed) ? SpeciesPrice.Founder(seed) : Entity.GenerateComplexEntity(seed);
            }
            catch { e = null; }
            // The whole cache is dropped on a miss once it holds more than 400 entries. Example:
            // at 401 entries the next miss clears it, then stores one, so it never exceeds 401.
            if (_ent.Count > 400) _ent.Clear();
            _ent[seed] = e;
            return e;
        }

        static Color RarCol(Entity e)
        {
            // A null entity or unknown rarity takes the first rarity colour.
            int ix = e != null ? Math.Max(0, Array.IndexOf(Tables.RARITIES_GEN2, e.Rarity)) : 0;
            return CardFacts.RARC[Mathf.Clamp(ix, 0, 7)];
        }

        static bool NexusReady()
        {
            // The busy check comes first, so a purchase in flight blocks even offline buys.
            if (_busy) return false;
            if (!_online) return true;
            if (Nexus.Ready) return true;
            Play("error");
            // Uses the nexus banner when it has one, else a fixed notice.
            Toast(Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED - the market waits for it", true);
            return false;
        }

        static void Say(ArchiveStore.MarketResult r, string done, string mark = null, string markArg = null)
        {
            // A null Why means success; any Why is shown uppercased as a red toast and nothing is
            // re-read.
            if (r.Why == null)
            {
                // Example: Balance 500 and Paid 120 pass 380 to the burst; Max keeps that value
                // from going below zero. Nothing paid just plays coins.
                if (r.Paid > 0) Jackpot.Burst(r.Paid, Math.Max(0, r.Balance - r.Paid), 1);
                else Play("coins");
                Haptics.Buzz(new[] { 14 });
                Toast(done);
                After();
                if (mark != null) Buddies.UI.Guide.Mark(mark, markArg, 0);
            }
            else
            {
                Play("error");
                Toast(r.Why.ToUpperInvariant(), true);
            }
        }

        /// <summary>
        /// Being async void, it must catch everything itself, which it does. _busy is set before
        /// the first await, and Btn uses it to refuse taps until finally clears it.
        /// </summary>
        static async void Online(Func<Task<Purchase>> call, Func<Purchase, string> done, string mark = null, string markArg = null)
        {
            if (!NexusReady()) return;
            _busy = true;
            // The burst origin is captured before awaiting, while the tapped position is still
            // current.
            Vector2 from = Jackpot.Here();
            try
            {
                Purchase p = await call();
                // If Release ran during the await, the result is dropped; finally still clears
                // _busy.
                if (_store == null) return;
                await Nexus.Apply(_store, p);
                // A repeated purchase counts as no gain. Example: Paid 40 plus Salvage 10 gives
                // 50, and the burst starts from Bits minus 50, floored at 0.
                int gained = p.Already ? 0 : p.Paid + p.Salvage;
                if (gained > 0) Jackpot.Burst(from, gained, Math.Max(0, _store.Bits - gained), 1);
                else Play("coins");
                Haptics.Buzz(new[] { 14 });
                Toast(p.Already ? "ALREADY BOUGHT - APPLIED HERE" : done(p));
                After();
                if (mark != null) Buddies.UI.Guide.Mark(mark, markArg, 0);
            }
            catch (NexusException ne)
            {
                Play("error");
                Toast(ne.Say(), true);
            }
            catch (Exception e)
            {
                Debug.LogError("[MARKET] " + e);
                Play("error");
                Toast("THE MARKET HIT A SNAG - " + J.Ascii(e.Message, 60).ToUpperInvariant(), true);
            }
            finally
            {
                // Runs on every exit, including the early return, so the sheet cannot stay locked.
                _busy = false;
            }
        }

        /// <summary>
        /// Two-tap confirm. The first call with a key arms it, shows the warning and returns false;
        /// the same key again within 3 seconds returns true and disarms. Example: taps at 10s and
        /// 12.5s confirm, while 10s and 13.2s re-arm. A different key re-arms on the new one.
        /// </summary>
        static bool Armed(string key, string say)
        {
            if (_armed == key && Time.unscaledTime - _armedAt < 3f)
            {
                _armed = null;
                return true;
            }
            _armed = key;
            _armedAt = Time.unscaledTime;
            Play("toggle");
            Toast(say);
            return false;
        }

        static void Styles(Palette P)
        {
            float scale = UIKit.Scale * UIKit.TextScale;
            // Styles are rebuilt only on first use, when the combined scale moves by more than
            // 0.0001, or when the layout version changes.
            if (_head != null && Mathf.Abs(scale - _styled) < 0.0001f && _styledV == UiLayout.Version) return;
            _styled = scale;
            _styledV = UiLayout.Version;
            _head = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            _row = new GUIStyle(UIKit.Body) { wordWrap = false, alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold };
            _rowW = new GUIStyle(UIKit.Body) { wordWrap = true, alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold };
            _val = new GUIStyle(UIKit.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            _small = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.UpperLeft };
            _smallC = new GUIStyle(UIKit.Small) { wordWrap = true, alignment = TextAnchor.UpperCenter };
            _big = new GUIStyle(UIKit.H1) { wordWrap = false, alignment = TextAnchor.UpperLeft };
            // Font sizes go through UIKit.Fs after construction, overriding those copied from the
            // base styles.
            _head.fontSize = UIKit.Fs(17f);
            _row.fontSize = UIKit.Fs(13f);
            _rowW.fontSize = UIKit.Fs(13f);
            _val.fontSize = UIKit.Fs(12f);
            _small.fontSize = UIKit.Fs(11f);
            _smallC.fontSize = UIKit.Fs(11.5f);
            _big.fontSize = UIKit.Fs(21f);
            _chipSt = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip, fontSize = UIKit.Fs(10.5f) };
            _price = new GUIStyle(UIKit.H2) { wordWrap = false, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold, fontSize = UIKit.Fs(18f) };
            _ban = new GUIStyle(UIKit.Body) { wordWrap = true, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold, fontSize = UIKit.Fs(14f) };
            _rowM = new GUIStyle(UIKit.Body) { wordWrap = false, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold, fontSize = UIKit.Fs(13f) };
            _rowC = new GUIStyle(UIKit.Body) { wordWrap = false, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = UIKit.Fs(12f) };
            _tagSt = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip, fontSize = UIKit.Fs(10.5f) };
            // Copies _tagSt, so it must be built after that style.
            _tagR = new GUIStyle(_tagSt) { alignment = TextAnchor.MiddleRight };
        }

        static int TabIx()
        {
            int ix = Array.IndexOf(TABS, _tab);
            // An unknown tab maps to index 0 so the parallel tab arrays are never indexed with -1.
            return ix < 0 ? 0 : ix;
        }

        static Color TabInk()
        {
            int ix = TabIx();
            // Uses the legible ink TabStyles computed; a zero-alpha entry, as an unset one is,
            // falls back to the raw tab colour.
            return _tInk[ix].a > 0f ? _tInk[ix] : TAB_COL[ix];
        }

        static void TabStyles(GUIStyle tab, GUIStyle tabOn, Palette P)
        {
            // Cached on reference identity of both source styles and the palette; _tOff[0] being
            // null forces the first build.
            if (ReferenceEquals(_tSrc, tab) && ReferenceEquals(_tSrcOn, tabOn) && ReferenceEquals(_tP, P) && _tOff[0] != null) return;
            _tSrc = tab;
            _tSrcOn = tabOn;
            _tP = P;
            float s = UIKit.Scale;
            float lip = UiLayout.Sz(UiSchema.HouseBtnLip, 3f);
            float border = UiLayout.Sz(UiSchema.HouseBtnBorder, 2.5f) * s;
            float radius = UiLayout.Sz(UiSchema.HouseBtnRadius, 10f) * s;
            float edge = 1.5f * s;
            float lipPx = lip * s;
            float lipMin = Mathf.Min(1f, lip) * s;
            for (int i = 0; i < TAB_COL.Length; i++)
            {
                Color col = TAB_COL[i];
                // Off-state text is made legible against the deep background, while _tInk is made
                // legible against the surface for headings.
                Color ink = Legible(col, P.Deep, P.Ink);
                _tInk[i] = Legible(col, P.Surface, P.Ink);
                _tOff[i] = KindStyle(tab, P.Deep, Color.Lerp(P.Line, ink, 0.75f), ink, Color.Lerp(P.Deep, ink, 0.3f), border, radius, edge, lipPx, lipMin);
                _tOn[i] = KindStyle(tabOn, col, Color.Lerp(col, Color.white, 0.55f), P.Outline, col, border, radius, edge, lipPx, lipMin);
                _tOn[i].fontStyle = FontStyle.Bold;
            }
        }

        static void Banner(ref float y, float w, Palette P)
        {
            float s = UIKit.Scale;
            int ix = TabIx();
            string head = TAB_HEAD[ix];
            Color col = TAB_COL[ix];
            TabInk();
            float textH = H(_ban, head, w - 72f * s);
            // Never shorter than PORT_W scaled; long headings grow with wrapped text height plus
            // 22 padding.
            float h = Mathf.Max(PORT_W * s, textH + 22f * s);
            // Drawn only on repaint and only when the bottom edge is not above the view; y still
            // advances on every event so layout and input events agree.
            if (Event.current.type == EventType.Repaint && y + h >= 0f)
            {
                var panel = new Rect(0f, y, w, h);
                UIKit.DrawPanel(panel, new Color(col.r * 0.13f, col.g * 0.13f, col.b * 0.17f, 0.96f), col, 14f, 2f, 6f, 0f);
                var icon = new Rect(panel.x + 10f * s, panel.center.y - 20f * s, 40f * s, 40f * s);
                UIKit.DrawPanel(icon, new Color(col.r * 0.3f, col.g * 0.3f, col.b * 0.34f, 1f), col, 20f, 1.5f, 0f, 0f);
                UIKit.DrawPix(icon, TAB_ICO[ix], col, 0.62f);
                Label(new Rect(panel.x + 60f * s, panel.y + 8f * s, panel.width - 70f * s, h - 16f * s), head, _ban, P.Ink);
            }
            y += h + 4f * s;
        }

        static void Pill(Rect r, string t, Color c, bool fill = false)
        {
            // Empty text draws nothing, not even the outline.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(t)) return;
            float s = UIKit.Scale;
            UIKit.DrawPanel(r, fill ? c : new Color(c.r * 0.16f, c.g * 0.16f, c.b * 0.2f, 0.96f), c,
                Mathf.Min(10f, r.height / s * 0.5f), 1.5f, fill ? 4f : 0f, 0f);
            Fit(new Rect(r.x + 4f * s, r.y, r.width - 8f * s, r.height), t, _chipSt, fill ? new Color(0.03f, 0.07f, 0.13f) : c);
        }

        static float PillW(string t)
        {
            // Estimates 7.4 per character plus 18 padding. Example: "NEW" gives 40.2 times the UI
            // scale; null counts as zero length.
            return ((t != null ? t.Length : 0) * 7.4f + 18f) * UIKit.Scale;
        }

        static void Ico(Rect r, string name, bool proc, Color c)
        {
            if (name == null || Event.current.type != EventType.Repaint) return;
            // Named icons go through DrawPix; proc icons are drawn as a texture inset 16% per
            // side.
            if (!proc)
            {
                UIKit.DrawPix(r, name, c, 0.7f);
                return;
            }
            Color old = GUI.color;
            // Multiplies the tint alpha by the current GUI alpha so fades still apply, then
            // restores GUI.color.
            GUI.color = new Color(c.r, c.g, c.b, c.a * old.a);
            float inset = r.width * 0.16f;
            GUI.DrawTexture(new Rect(r.x + inset, r.y + inset, r.width - 2f * inset, r.height - 2f * inset), UIKit.Icon(name));
            GUI.color = old;
        }

        static void PriceTag(Rect r, string price, bool afford, GUIStyle st)
        {
            if (Event.current.type != EventType.Repaint || price == null) return;
            float s = UIKit.Scale;
            // The bolt is a square no taller than 18 scaled; the price text fills the rest, in
            // green or red by affordability.
            float bolt = Mathf.Min(r.height, 18f * s);
            Color c = afford ? Plain.GOOD : Plain.BAD;
            UIKit.DrawPix(new Rect(r.x, r.center.y - bolt / 2f, bolt, bolt), "bolt", c, 1f);
            Fit(new Rect(r.x + bolt + 4f * s, r.y, r.width - bolt - 4f * s, r.height), price, st, c);
        }

        static void DimKey(Rect r, string t)
        {
            bool was = GUI.enabled;
            // Draws a disabled button and restores the previous enabled state so later controls
            // are unaffected.
            GUI.enabled = false;
            UIKit.FitButton(r, t, UIKit.Btn);
            GUI.enabled = was;
        }

        static void FitRaw(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.contentColor;
            GUI.contentColor = c;
            // Text colour is forced to white so GUI.contentColor alone decides the tint.
            st.normal.textColor = Color.white;
            UIKit.FitRaw(r, t, st, 0.62f);
            GUI.contentColor = old;
        }

        static float H(GUIStyle st, string t, float w)
        {
            // Measures 4 scaled units narrower, never under 1, to leave room for label padding.
            return UIKit.TextH(st, t, Mathf.Max(1f, w - 4f * UIKit.Scale));
        }

        static void Label(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.contentColor;
            GUI.contentColor = c;
            st.normal.textColor = Color.white;
            UIKit.Label(r, t, st);
            GUI.contentColor = old;
        }

        static void Fit(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.contentColor;
            GUI.contentColor = c;
            st.normal.textColor = Color.white;
            UIKit.Fit(r, t, st, 0.62f);
            GUI.contentColor = old;
        }

        static bool Btn(Rect r, string t, GUIStyle st)
        {
            // The button is still drawn, but a tap counts only when no drag is under way and no
            // purchase is in flight.
            return UIKit.FitButton(r, t, st) && !_dragged && !_busy;
        }

        static Color A(Color c, float a)
        {
            return new Color(c.r, c.g, c.b, a);
        }

        static string N(int v)
        {
            // Invariant grouping regardless of device locale. Example: 1234567 becomes
            // "1,234,567".
            return v.ToString("N0", CultureInfo.InvariantCulture);
        }

        static void Section(ref float y, float w, string title, string note, Palette P)
        {
            float s = UIKit.Scale;
            y += 8f * s;
            var line = new Rect(4f * s, y, w, UIKit.LineH(_head));
            // The layout schema may move or resize the heading; dx and dy carry that shift over to
            // the note.
            Rect placed = UiLayout.Place(UiSchema.MarketSection, line, UiAnchor.TopLeft);
            float dx = placed.x - line.x;
            float dy = placed.y - line.y;
            Color ink = TabInk();
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(new Rect(placed.x, placed.y + 4f * s, 4f * s, Mathf.Max(4f * s, placed.height - 8f * s)), ink, ink, 2f, 0.5f, 3f, 0f);
            Label(new Rect(placed.x + 10f * s, placed.y, placed.width - 10f * s, placed.height), title, _head, ink);
            if (!string.IsNullOrEmpty(note))
            {
                // The note sits beside the title when at least 90 scaled width remains, starting
                // at 42% of the width or after the title, whichever is further.
                float nx = Mathf.Max(w * 0.42f, 14f * s + UIKit.Width(title, _head) + 12f * s);
                if (w - nx >= 90f * s)
                {
                    Fit(new Rect(nx + dx, y + 4f * s + dy, w - nx - 4f * s, UIKit.LineH(_small)), note, _small, P.Dim);
                }
                else
                {
                    y += UIKit.LineH(_head);
                    Fit(new Rect(4f * s + dx, y + dy, w - 8f * s, UIKit.LineH(_small)), note, _small, P.Dim);
                    // In the wrapped case the net advance is the heading line plus the small line
                    // plus 6, plus any height added by the schema.
                    y += UIKit.LineH(_small) - UIKit.LineH(_head) + 2f * s;
                }
            }
            y += UIKit.LineH(_head) + 4f * s + (placed.height - line.height);
        }

        static void Note(ref float y, float w, string text, Color c, Palette P)
        {
            float s = UIKit.Scale;
            float textH = H(_val, text, w - 24f * s);
            // Box height is the wrapped text plus 16; the schema may reposition it, and y advances
            // by the placed box height plus 6.
            Rect box = UiLayout.Place(UiSchema.MarketNote, new Rect(0f, y, w, textH + 16f * s), UiAnchor.TopLeft);
            UIKit.DrawPanel(box, P.Deep, P.Line, UiSchema.MarketNote, 12f, 1.5f, 0f, 0f);
            Label(new Rect(box.x + 12f * s, box.y + 8f * s, box.width - 24f * s, textH), text, _val, c);
            y += box.height + 6f * s;
        }
    }
}
