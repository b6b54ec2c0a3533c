/*
 * Draws the vale screen's sheets and cards: the roster of buddies with where each one is and a
 * follow or wake button, its own scroll bar, the banner queue, the card for an empty vale, and the
 * DEEDS sheet's cards. Costly lists and sizes are kept in fields and rebuilt only when a timer
 * runs out, a measured width or font size changes, or a field is set to null or to an old time.
 * BannerDraw paints only what BannerPlace put in _bnNow, and BannerTap only hits the rect that
 * BannerDraw last painted. So a banner must be placed and then drawn before a touch can dismiss
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Buddies.Body;
using Buddies.Cards.Life;
using Buddies.Core;
using Buddies.Data;
using Buddies.Habitat.Live;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
namespace Buddies.Habitat {
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows {
        void RosterSheet(float x, float y, float w, float h) {
            var P = ArchiveTheme.P; float s = UIKit.Scale;
            var r = new Rect(x, y, w, h);
            UIKit.DrawPanel(r, A(P.Surface, 0.96f), P.Border, UiSchema.ValeSheet, GUIDE_ORBIT_MIN, 2.5f);
            Ui(r);
            // the rows and their labels are rebuilt at most every two seconds
            if (_rosterRows == null || Time.unscaledTime - _rosterRowsT > 2f) {
                // Setting _rosterRowsT to an old time, as WAKE HERE does with -9, forces this
                // rebuild on the next call.
                _rosterRowsT = Time.unscaledTime;
                _rosterRows = RosterRows();
                // _rosterShown matches _rosterRows index for index, and the row loop below reads
                // both with the same i.
                _rosterShown = _rosterRows.ConvertAll(shownRow => BuddyName.Shown(shownRow));
                _rosterOff = new Dictionary<string, string>();
                foreach (string v in _store.ListedSeeds()) _rosterOff[v] = "ON THE MARKET";
                // This runs after the market loop, so a seed that is both listed and sealed shows
                // IN A CAPSULE.
                foreach (string v in _store.SealedSeeds()) _rosterOff[v] = "IN A CAPSULE";
                if (!ArchiveStore.AtHomeApp) {
                    // The ContainsKey checks keep the market and capsule labels first. On the
                    // phone only, AT HOME comes next and then HOME ONLY.
                    foreach (var v in _store.HomeHeld()) if (!_rosterOff.ContainsKey(v.Id)) _rosterOff[v.Id] = "AT HOME";
                    foreach (var v in _rosterRows) if (!_rosterOff.ContainsKey(v.Id) && _store.WaitsForHome(v.Id)) _rosterOff[v.Id] = "HOME ONLY";
                }
                _elsewhere = new HashSet<string>();
                _elsewhereName = new Dictionary<string, string>();
                // Each habitat except the current deed's adds the seeds in its comma-separated
                // roster. A seed on two rosters keeps the name of the last habitat read.
                foreach (var item in _store.Habitats()) if (item.DeedId != _deed) foreach (var v in (item.Roster ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) { _elsewhere.Add(v); _elsewhereName[v] = ValeDeeds.Name(item.DeedId); }
            }
            float pad = 14f * s, iw = r.width - GLYPH_DP * s; y = r.y + LIFT_IN * s;
            // The check button closes the sheet and returns at once, so nothing else of the sheet
            // is drawn in that frame.
            UIKit.Label(new Rect(r.x + pad, y, iw, UIKit.LineH(UIKit.H2)), "THE ROSTER", UIKit.Colored(UIKit.H2, P.Teal)); if (UIKit.IconButton(new Rect(r.xMax - 42f * s, r.y + 8f * s, 32f * s, 32f * s), "check", P.Ink)) { _sheet = Sheet.None; return; }
            y += Mathf.Max(26f * s, UIKit.LineH(UIKit.H2) + 4f * s);
            { var st = UIKit.Colored(UIKit.Small, P.Dim); st.wordWrap = true; string noteT = ArchiveStore.AtHomeApp ? NOTE_HOME : NOTE_PHONE; float hN = WrapH(st, noteT, iw); UIKit.Label(new Rect(r.x + pad, y, iw, hN), noteT, st); y += Mathf.Max(MEET_S * s, hN + 4f * s); }
            float bh = BtnH(UIKit.Btn, GLYPH_DP), yB = y + (bh - UIKit.LineH(UIKit.Small)) / 2f;
            FitLine(new Rect(r.x + pad, yB, 90f * s, UIKit.LineH(UIKit.Small)), "ROOM FOR", UIKit.Colored(UIKit.Small, P.Dim));
            int cap = RosterCap; float bx = r.x + pad + 96f * s;
            // A cap button saves the choice to PlayerPrefs and sets the running vale's AdultCap
            // right away. The button that equals RosterCap is drawn as the primary one.
            foreach (int n in new[] { 4, 6, 8 }) { if (UIKit.Button(new Rect(bx, y, 44f * s, bh), n.ToString(), n == cap ? UIKit.BtnPri : UIKit.Btn)) { PlayerPrefs.SetInt("vale_roster_cap", n); PlayerPrefs.Save(); if (_run != null) _run.AdultCap = n; ValeFeel.Chip(); } bx += 50f * s; }
            y += bh + LIFT_IN * s;
            var scrollR = new Rect(r.x + pad, y, iw, r.yMax - y - LIFT_IN * s);
            // A row is the tallest of 40 units, two text lines plus 8, or a button plus margin,
            // all scaled. So buttons never overlap the next row.
            float rh = Mathf.Max(40f * s, Mathf.Max(8f * s + UIKit.LineH(UIKit.Body) + UIKit.LineH(UIKit.Small), bh + GUIDE_ORBIT_MIN * s));
            // The content is never shorter than the view. For example, 10 rows of 60 fill 600, and
            // a 400-tall view then has 200 to scroll.
            var content = new Rect(0, 0, iw - 16f * s, Math.Max(scrollR.height, _rosterRows.Count * rh));
            // The empty text is drawn over the scroll area, outside the scroll view.
            if (_rosterRows.Count == 0) {
                var st = UIKit.Colored(UIKit.Body, P.Ink); st.wordWrap = true; st.alignment = TextAnchor.UpperCenter;
                UIKit.Label(new Rect(scrollR.x, scrollR.y + 8f * s, scrollR.width, scrollR.height - 8f * s), ArchiveStore.AtHomeApp ? ROSTER_EMPTY_HOME : ROSTER_EMPTY_PHONE, st);
            }
            // Both scroll styles are none, so Unity draws no bars of its own. SheetScrollBar draws
            // the only bar.
            _sheetScroll = GUI.BeginScrollView(scrollR, _sheetScroll, content, GUIStyle.none, GUIStyle.none);
            bool rowActTarget = false;
            for (int i = 0; i < _rosterRows.Count; i++) {
                var e = _rosterRows[i]; float ry = i * rh;
                var res = _run?.Residents.FirstOrDefault(q => q.Seed == e.Id);
                // A row counts as away only when it is not a resident, so LIVES HERE always wins
                // over any off label.
                string offWhere = null; bool away = res == null && _rosterOff.TryGetValue(e.Id, out offWhere);
                // The status checks in order: resident, then the off label, then another habitat's
                // roster, and otherwise IN STASIS.
                string line = res != null ? "LIVES HERE" : away ? offWhere : (_elsewhere.Contains(e.Id) ? "LIVES IN " + _elsewhereName[e.Id] : "IN STASIS");
                var c = ArchiveTheme.Rarity(e.Rarity);
                // buddies waiting at home are dimmed
                if (away) { if (offWhere == "AT HOME" || offWhere == "HOME ONLY") c = A(c, 0.45f); }
                FitLine(new Rect(4f * s, ry + 4f * s, content.width * CARE_HOLD_S, UIKit.LineH(UIKit.Body)), _rosterShown[i], UIKit.Colored(UIKit.Body, c));
                FitLine(new Rect(4f * s, ry + 4f * s + UIKit.LineH(UIKit.Body), content.width * CARE_HOLD_S, UIKit.LineH(UIKit.Small)), e.Rarity.ToUpperInvariant() + THOUGHT_SELF_SEP + line, UIKit.Colored(UIKit.Small, res != null ? P.Teal : P.Dim));
                var br = new Rect(content.width - 104f * s, ry + (rh - bh) / 2f, 100f * s, bh);
                // ri is the resident's index in the running vale. FOLLOW closes the sheet and
                // selects that resident.
                if (res != null) { int ri = _run.Residents.FindIndex(q => q.Seed == e.Id); if (UIKit.FitButton(br, "FOLLOW", UIKit.Btn)) { _sheet = Sheet.None; Select(ri); } }
                else if (!away && _run != null && _run.Residents.Count < RosterCap) {
                    // only the first wakeable row is the guide's target
                    if (!rowActTarget) { rowActTarget = true; Guide.Target("vale.wake", br); }
                    // Invite's result is used as a resident index only when it is zero or more.
                    // The roster is marked stale whether or not the invite worked.
                    if (UIKit.FitButton(br, _elsewhere.Contains(e.Id) ? "MOVE HERE" : "WAKE HERE", UIKit.BtnPri)) { int neo = Invite(e); _rosterRowsT = -9f; if (neo >= 0) { _sheet = Sheet.None; Select(neo); } }
                }
            }
            GUI.EndScrollView(false);
            SheetScrollBar(scrollR, content);
        }
        // the roster's own scroll: drag and wheel move its offset, the bar and the more-below hint follow it
        void SheetScrollBar(Rect view, Rect content) {
            // extra is how far the content reaches past the view. Zero means everything fits, and
            // no bar is drawn.
            float s = UIKit.Scale, extra = Mathf.Max(0f, content.height - view.height);
            if (extra <= 0f) return;
            var ev = Event.current;
            // A drag subtracts the pointer's delta, so pulling down moves toward the top. Both
            // drag and wheel are clamped to 0..extra.
            if (ev.type == EventType.MouseDrag && view.Contains(ev.mousePosition)) { _sheetScroll.y = Mathf.Clamp(_sheetScroll.y - ev.delta.y, 0f, extra); ev.Use(); }
            else if (ev.type == EventType.ScrollWheel && view.Contains(ev.mousePosition)) { _sheetScroll.y = Mathf.Clamp(_sheetScroll.y + UIKit.WheelY(ev) * 18f * s, 0f, extra); ev.Use(); }
            // For a 400 view over 600 content, lenF is about 0.67. frac is the offset over the 200
            // extra, so a scroll of 100 gives 0.5.
            float lenF = view.height / Mathf.Max(1f, content.height), frac = Mathf.Clamp01(_sheetScroll.y / extra);
            Plain.ScrollBar(new Rect(view.xMax - LIFT_IN * s, view.y, LIFT_IN * s, view.height), lenF, frac, false);
            Plain.MoreBelow(view, lenF, frac);
        }
        /// <summary>The roster's rows, newest first: on the phone every stored buddy; in the home app the held buddies whose vault head is still alive, then this vale's residents.</summary>
        List<EntityRow> RosterRows() {
            // On the phone the roster is every stored buddy, with no vault filter.
            if (!ArchiveStore.AtHomeApp) return _store.All().OrderByDescending(e => e.AddedAt).ToList();
            var live = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Maps each vault head's key to whether it is alive. Heads that are null or have no
            // key are skipped.
            foreach (var head in _store.VaultHeads()) if (head != null && head.Key != null) live[head.Key] = head.Alive;
            var list = new List<EntityRow>(); var seen = new HashSet<string>(StringComparer.Ordinal);
            // A held buddy is left out only when its vault key maps to a dead head. A missing key,
            // or a key with no head, still counts. seen drops duplicate ids.
            foreach (var e in _store.HomeHeld()) { bool a; if (e.VaultKey == null || !live.TryGetValue(e.VaultKey, out a) || a) if (seen.Add(e.Id)) list.Add(e); }
            // Residents come after the held buddies but are added only if their id is not there
            // yet. The final sort decides the order shown.
            if (_run != null) foreach (var r in _run.Residents) if (r != null && r.Row != null && seen.Add(r.Row.Id)) list.Add(r.Row);
            return list.OrderByDescending(e => e.AddedAt).ToList();
        }
        /// <summary>
        /// The year line counts as shown only while the wilds panel is on, the chrome is at least
        /// slightly visible, and there is text.
        /// </summary>
        bool YearShown => UiLayout.KB(UiSchema.ValeWilds) && _chromeA > 0.02f && !string.IsNullOrEmpty(_yearLine);
        /// <summary>Where the banner begins: below the year line when it is shown, and below the top notice card.</summary>
        float BannerTop(float y) {
            float s = UIKit.Scale;
            // Moves the banner below the year line. That line's spot is measured from the safe
            // area's top inset, so notched screens push it lower.
            if (YearShown) y = Mathf.Max(y, Screen.height - Screen.safeArea.yMax + 58f * s + UIKit.LineH(UIKit.Small) + 4f * s);
            // Only on repaint does it tell the notice card where its top hint goes, just above the
            // banner.
            if (Event.current.type == EventType.Repaint) Buddies.UI.NoticeCard.TopHint(y - 6f * s);
            float cardB = Buddies.UI.NoticeCard.Bottom;
            // A Bottom of zero or less means no card is showing, and y stays as it is.
            if (cardB > 0f) y = Mathf.Max(y, cardB + 6f * s);
            return y;
        }
        /// <summary>
        /// Each call builds a new style, so the wordWrap change does not touch the shared Small
        /// style.
        /// </summary>
        static GUIStyle BannerSt() { var st = UIKit.Colored(UIKit.Small, ArchiveTheme.P.Gold); st.wordWrap = true; return st; }
        /// <summary>Places the banner row at <paramref name="y"/> and returns the y below it; its height is cached with the text, width and font size it was measured for.</summary>
        float BannerPlace(float x, float w, float y) {
            // Cleared first, so BannerDraw draws nothing when no banner is placed in this frame.
            _bnNow = default;
            if (_banners.Count == 0 || _bannerT <= 0f) return y;
            float s = UIKit.Scale; var st = BannerSt();
            string bannerT = _banners[0];
            // The cached height is measured again when the text is a different string object, the
            // width moves by more than half a unit, or the font size changes.
            if (!ReferenceEquals(bannerT, _bnFor) || Mathf.Abs(w - _bnForW) > 0.5f || _bnFs != st.fontSize) { _bnFor = bannerT; _bnForW = w; _bnFs = st.fontSize; _bnH = Mathf.Max(26f * s, WrapH(st, bannerT, w - ECHO_LINGER * s) + GUIDE_ORBIT_MIN * s); }
            _bnNow = UiLayout.Place(UiSchema.ValeBanner, new Rect(x, y, w, _bnH), UiAnchor.Left);
            // The next element starts 6 scaled units below the banner, or at the same y when there
            // is no banner.
            return _bnNow.yMax + 6f * s;
        }
        /// <summary>Paints the banner placed by <see cref="BannerPlace"/>, fading with its remaining time, and records its rect for <see cref="BannerTap"/>.</summary>
        void BannerDraw() {
            _bnLast = default;
            if (_bnNow.width <= 0f || _banners.Count == 0 || _bannerT <= 0f) return;
            var P = ArchiveTheme.P; float s = UIKit.Scale; var c = GUI.color;
            // Alpha scales with the remaining time over CARE_HOLD_S. It stays full until the time
            // drops below that value and then fades in a straight line to zero.
            GUI.color = new Color(c.r, c.g, c.b, c.a * Mathf.Clamp01(_bannerT / CARE_HOLD_S));
            UIKit.DrawPanel(_bnNow, A(P.Deep, HV_PHI), P.Gold, UiSchema.ValeBanner, LIFT_IN, 2f, 4f);
            UIKit.Label(new Rect(_bnNow.x + GUIDE_ORBIT_MIN * s, _bnNow.y + 6f * s, _bnNow.width - ECHO_LINGER * s, _bnNow.height - 8f * s), _banners[0], BannerSt());
            // The old GUI color is put back before any other drawing, so the fade does not carry
            // over.
            GUI.color = c; Ui(_bnNow);
            _bnLast = _bnNow;
        }
        /// <summary>A touch on the banner dismisses it and shows the next one, if any.</summary>
        void BannerTap() {
            var ev = Event.current;
            if (ev.type != EventType.MouseDown || _bnLast.width <= 0f || !_bnLast.Contains(ev.mousePosition) || _banners.Count == 0) return;
            // The next banner gets a fresh DEN_CUT of time. Clearing _bnFor forces BannerPlace to
            // measure its height again.
            _banners.RemoveAt(0); _bannerT = _banners.Count > 0 ? DEN_CUT : 0f; _bnLast = default; _bnFor = null; ValeFeel.Chip(); ev.Use();
        }
        /// <summary>The empty vale's card: shown only while no buddy lives here and nothing else has the screen; its button opens the roster.</summary>
        void EmptyValeCard(Rect free) {
            // Cleared on every call, so the flag is true only in frames where the card was
            // actually drawn.
            _emptyCardOn = false;
            if (_run == null || _showcase || _run.Residents.Count > 0 || _sheet != Sheet.None || ConsoleOpen || Placing || _tour >= 0 || _cardId >= 0) return;
            var P = ArchiveTheme.P; float s = UIKit.Scale;
            float w = Mathf.Min(free.width - 16f * s, 360f * s);
            // If the free area is too small for a readable card, nothing is drawn and the flag
            // stays false.
            if (w < 160f * s || free.height < 140f * s) return;
            var title = UIKit.Colored(UIKit.H2, P.Ink); title.alignment = TextAnchor.MiddleCenter;
            var body = UIKit.Colored(UIKit.Body, P.Dim); body.wordWrap = true; body.alignment = TextAnchor.UpperCenter;
            // The body's wrapped height is cached by width and font size, so WrapH runs only when
            // one of them changes.
            if (Mathf.Abs(w - _ecW) > 0.5f || Mathf.Abs(body.fontSize - _ecK) > 0.5f) { _ecW = w; _ecK = body.fontSize; _ecBodyH = WrapH(body, EMPTY_BODY, w - 32f * s); }
            float pad = 16f * s, lh = UIKit.LineH(UIKit.H2), btnH = 44f * s, ch = pad + lh + 6f * s + _ecBodyH + 14f * s + btnH + pad;
            // The card is centered across and sits 16 scaled units above the free area's bottom,
            // but never higher than 8 below its top.
            var cr = new Rect(Mathf.Round(free.center.x - w / 2f), Mathf.Round(Mathf.Max(free.y + 8f * s, free.yMax - ch - 16f * s)), w, ch);
            _emptyCardOn = true;
            UIKit.DrawPanel(cr, A(P.Surface, 0.94f), Plain.ACT, GUIDE_ORBIT_MIN, 2.5f, 6f, 3f);
            Ui(cr);
            float yy = cr.y + pad;
            UIKit.Label(new Rect(cr.x + 16f * s, yy, w - 32f * s, lh), EMPTY_TITLE, title);
            yy += lh + 6f * s;
            UIKit.Label(new Rect(cr.x + 16f * s, yy, w - 32f * s, _ecBodyH), EMPTY_BODY, body);
            yy += _ecBodyH + 14f * s;
            var br = new Rect(cr.x + 16f * s, yy, w - 32f * s, btnH);
            Guide.Target("vale.plus", br);
            // The button opens the roster only when the guide allows it. Clearing _rosterRows
            // makes RosterSheet rebuild its rows on the next draw.
            if (UIKit.FitButton(br, EMPTY_KEY, UIKit.BtnPri) && Guide.Allows("vale.roster")) { _sheet = Sheet.Roster; _sheetTopPx = -1f; _rosterRows = null; ValeFeel.Sheet(); }
            Plain.Act(br, 1f);
        }
        /// <summary>The card's "made for" line, or null when the count is unknown (zero) or beyond <see cref="FOR_WORDS"/>.</summary>
        static string MadeForWords(int n) => n <= 0 || n >= FOR_WORDS.Length ? null : (n == 1 ? "made for one buddy" : "made for " + FOR_WORDS[n] + " buddies");
        /// <summary>How many buddies a deed's habitat was made for: the live layout for the current deed, otherwise the stored layout's size (cached by its byte length). Zero means unknown.</summary>
        int MadeForOf(string id, bool cur, HabitatRow hr) {
            // The current deed reads the loaded layout directly, with no gunzip and no cache.
            if (cur && _layout != null) return _layout.Buddies;
            if (hr == null || hr.LayoutGz == null || hr.LayoutGz.Length == 0) return 0;
            // The cache checks only the compressed byte length. A new layout of the same length
            // keeps the old count.
            if (_madeFor.TryGetValue(id, out var cached) && cached.Key == hr.LayoutGz.Length) return cached.Value;
            int n = 0;
            // A failed read is logged, and 0 is cached for that length, so the same broken bytes
            // are not read again.
            try { n = FrozenBuddies(ArchiveStore.Gunzip(hr.LayoutGz)); } catch (Exception ex) { Debug.LogWarning("[VALE] the deed " + id + "'s frozen layout could not be read for who it is made for: " + ex.Message); }
            _madeFor[id] = new KeyValuePair<int, int>(hr.LayoutGz.Length, n);
            return n;
        }
        /// <summary>The number after the last <c>"buddies":</c> key of a layout document, read as up to three digits; anything outside 1..8 reads 0.</summary>
        static int FrozenBuddies(string json) {
            if (string.IsNullOrEmpty(json)) return 0;
            int i = json.LastIndexOf("\"buddies\":", StringComparison.Ordinal);
            if (i < 0) return 0;
            int n = 0, d = 0; i += "\"buddies\":".Length;
            while (i < json.Length && json[i] == ' ') i++;
            // For example, "buddies": 6 gives 6, "12" gives 12 and then 0, being above 8, and
            // "1234" stops at 123 and gives 0.
            while (i < json.Length && json[i] >= '0' && json[i] <= '9' && d < 3) { n = n * 10 + (json[i] - '0'); i++; d++; }
            return d > 0 && n >= 1 && n <= 8 ? n : 0;
        }
        /// <summary>The DEEDS sheet's cards: every shelf deed this archive has a habitat for, the current one, or one it can found — with residents, founding date, size, price and thumbnail — then the showcase card.</summary>
        void BuildDeedRows() {
            var rows = new List<DeedCard>();
            try {
                var habs = _store.Habitats();
                var held = new HashSet<string>(_store.OwnedDeeds(), StringComparer.Ordinal);
                var shelf = ValeDeeds.ShelfIds;
                // ledger is true when the store does not use the server ledger. The wallet is read
                // only for a local ledger that is not in the home role, and is zero otherwise.
                bool ledger = !_store.ServerLedger, home = _store.IsHomeRole;
                int wallet = ledger && !home ? _store.Bits : 0;
                for (int k = 0; k < shelf.Count; k++) {
                    var id = shelf[k];
                    HabitatRow row = null;
                    // The first habitat stored for the deed is used, if there are several.
                    foreach (var h in habs) if (h.DeedId == id) { row = h; break; }
                    bool cur = id == _deed;
                    // A shelf deed is left out unless it has a habitat, is the current deed, or
                    // the assets say it can be founded.
                    if (row == null && !cur && (_assets == null || !_assets.CanFound(id))) continue;
                    var card = new DeedCard { Id = id, Cur = cur, Held = held.Contains(id), Name = ValeDeeds.Name(id), Sub = ValeDeeds.Blurb(id).ToUpperInvariant() + (ValeDeeds.IsAuthored(id) ? "" : "  -  SEEDED"), For = MadeForWords(MadeForOf(id, cur, row)) };
                    if (row == null) card.Who = card.Held || cur ? "unclaimed - enter to found it" : "not yours yet - its deed opens it";
                    else {
                        string[] live = (row.Roster ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        // The current deed lists the running residents instead of its stored
                        // roster, which may be out of date.
                        if (cur && _run != null) live = _run.Residents.Select(q => q.Seed).ToArray();
                        var who = new List<string>();
                        // the current habitat is read from the running vale, every other from its stored roster
                        foreach (string sd in live.Take(4)) { var r = _store.Get(sd); if (r != null) who.Add(FirstWord(BuddyName.Shown(r))); }
                        // Names are shown for at most four seeds. With six residents the line is
                        // up to four first names plus " +2". Seeds not found in the store add no
                        // name but still count in the total.
                        card.Who = who.Count == 0 ? "no one lives here yet" : string.Join(", ", who) + (live.Length > 4 ? " +" + (live.Length - 4) : "");
                        // CreatedAt is read as Unix milliseconds and shown as a local date.
                        card.Founded = "FOUNDED " + DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt).ToLocalTime().ToString("yyyy-MM-dd");
                    }
                    if (!cur && !card.Held) {
                        // a local ledger prices from the market items; otherwise the server's price list is asked
                        int ddprice = ledger ? Data.Market.MarketItems.DeedPrice(id) : Data.Market.MarketItems.OnlinePriceOf("deed:" + id, Net.Nexus.ServerVersion);
                        // The price line depends on the case: server price on a server ledger, a
                        // phone-only note in the home role, or a buy offer only when the wallet
                        // covers the price.
                        if (!ledger) card.Price = "DEED " + ddprice + " - THE MARKET";
                        else if (home) card.Price = "LOCKED - BUY IT ON YOUR PHONE (" + ddprice + " BITS)";
                        else if (wallet >= ddprice) { card.Price = "LOCKED - DEED " + ddprice + " BITS"; card.Buy = true; }
                        else card.Price = "LOCKED - NOT ENOUGH BITS: " + (ddprice - wallet) + " MORE (DEED " + ddprice + ")";
                    }
                    // The current deed prefers _hrow, the loaded habitat row, for its thumbnail
                    // when one is there.
                    card.Tex = DeedTex(cur && _hrow != null ? _hrow : row);
                    card.Tint = ThemeTint(id);
                    if (card.Tex == null) card.Pic = row == null ? "UNCLAIMED" : "NOT YET SEEN";
                    rows.Add(card);
                }
                rows.Add(ShowcaseCard());
            } catch (Exception x) { Debug.LogError("[VALE] the DEEDS sheet could not read the archive: " + x); Banner("THE DEEDS COULD NOT BE READ - " + x.GetType().Name); }
            // _deedFor is true when at least one card has a "made for" line.
            _deedRows = rows; _deedFor = false; foreach (var c in rows) if (c.For != null) _deedFor = true;
            // Records the sync these rows were built from, so DeedsTick can tell when a newer one
            // arrives.
            _deedSync = Net.Nexus.LastSync;
        }
        /// <summary>Rebuilds the DEEDS sheet on a server-ledger node once a new sync has settled since its rows were read.</summary>
        void DeedsTick() {
            // Only an open DEEDS sheet that already has rows, on a server-ledger store, is ever
            // refreshed here.
            if (_sheet != Sheet.Deeds || _deedRows == null || _store == null || !_store.ServerLedger) return;
            // The rebuild waits until no sync is running, so rows are not read from a sync that is
            // only half done.
            if (_deedSync != Net.Nexus.LastSync && !Net.Nexus.Syncing) BuildDeedRows();
        }
        /// <summary>Buys a deed from the local ledger; a refusal shows the store's reason. The sheet's rows are rebuilt afterwards.</summary>
        void BuyDeedHere(string id) {
            try {
                var result = _store.BuyDeedOffline(id);
                // A null Why means the purchase went through, and the banner shows the cost and
                // the remaining balance.
                if (result.Why == null) { ValeFeel.Give(); Banner(ValeDeeds.Name(id) + " IS YOURS (-" + -result.Paid + " BITS, " + result.Balance + " LEFT) - TAP ENTER TO FOUND IT"); }
                else { ValeFeel.Chip(); Banner(result.Why.ToUpperInvariant()); }
            } catch (Exception x) {
                Debug.LogError("[VALE] buying the deed " + id + ": " + x);
                Banner("THE DEED COULD NOT BE BOUGHT - NOTHING CHANGED");
            }
            // The cached cards are cleared after any attempt, success, refusal or exception.
            _deedRows = null;
        }
        /// <summary>The deed's thumbnail texture, rebuilt only when its bytes change.</summary>
        Texture2D DeedTex(HabitatRow h) {
            if (h == null || h.Thumb == null || h.Thumb.Length == 0) return null;
            // A cached texture is reused only when the thumbnail's byte length matches the one it
            // was built from.
            if (_deedTex.TryGetValue(h.DeedId, out var have) && have != null && _deedTexLen.TryGetValue(h.DeedId, out int n) && n == h.Thumb.Length) return have;
            // The old texture is destroyed before it is replaced, so stale textures do not pile
            // up.
            if (have != null) Destroy(have);
            // The 2x2 size is a placeholder. LoadImage resizes the texture to the image it
            // decodes.
            have = new Texture2D(2, 2, TextureFormat.RGB24, false) { name = "deed-" + h.DeedId, wrapMode = TextureWrapMode.Clamp };
            // A texture that fails to decode is destroyed and not cached, so the next call tries
            // again.
            if (!have.LoadImage(h.Thumb)) { Destroy(have); return null; }
            _deedTex[h.DeedId] = have; _deedTexLen[h.DeedId] = h.Thumb.Length; return have;
        }
    }
}
