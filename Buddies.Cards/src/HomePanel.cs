/*
 * Draws a Unity immediate-mode panel that pairs a phone with a Home Vale. Once the two are paired,
 * or the store is online, it also shows delivery status, the connection roads, the newest postcard
 * and an items-and-looks screen. Draw runs on every GUI event. It first calls Refresh, which
 * copies driver and store state into cached fields at most once a second, then Styles. It then
 * lays rows out top to bottom by advancing y and returns the height it used. Button handlers call
 * into the HomeDriver and set _readAt to -10 so the next Draw reads fresh state. Send hands a
 * parcel either to an online task, whose continuation writes _itemsNote, or to the paired link.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.Data;
using Buddies.Net;
using Buddies.UI;
using Buddies.Body;

namespace Buddies.Cards
{
    public sealed class HomePanel
    {
        /// <summary>
        /// Source of all state and actions. Most fields below are snapshots that Refresh copies
        /// from it.
        /// </summary>
        private readonly HomeDriver _d;
        private int _waiting;
        private int _sent;
        private bool _paired;
        private bool _pairing;
        /// <summary>
        /// Glyph codes published by pairing. DrawGlyphs reads four of them and uses only the low
        /// four bits of each.
        /// </summary>
        private int[] _glyphs;
        private HomePostcard _card;
        private bool _typing;
        /// <summary>
        /// Header, body, small and glyph-label styles. Styles builds them and rebuilds them when
        /// the UI scale changes.
        /// </summary>
        private GUIStyle _h, _b, _s, _g;
        /// <summary>
        /// While true, Draw shows the items-and-looks screen in place of everything else, and
        /// Refresh rebuilds the item list.
        /// </summary>
        private bool _items;
        private bool _online;
        private bool _follow;
        /// <summary>
        /// True while an online parcel send is running. It hides every SEND button until the
        /// continuation clears it, so a second send cannot start on top of the first.
        /// </summary>
        private bool _sending;
        private int _onWay;
        /// <summary>
        /// Zero-based page into _have. Refresh and the MORE button wrap it back to 0.
        /// </summary>
        private int _page;
        private const int RowsPerPage = 6;
        /// <summary>
        /// On the home side this is so large that every item fits on page 0 and MORE never shows.
        /// On the phone it is 6, so 14 items give (14 + 5) / 6 = 3 pages.
        /// </summary>
        private int Per => _d.IsHome ? 100000 : RowsPerPage;
        private bool _again;
        private const string PairAgainLine =
            "PLEASE PAIR AGAIN: YOUR PHONE AND YOUR HOME VALE NOW TALK BEHIND "
          + "A NEW, SAFER LOCK, SO THE OLD PAIRING NO LONGER WORKS.";
        /// <summary>
        /// Unscaled time of the last Refresh. At -10 the one-second throttle is already past, so
        /// assigning -10 forces the next Refresh to read.
        /// </summary>
        private float _readAt = -10f;
        private string _pairNote = "";
        private string _chip = "";
        private readonly List<string> _addrs = new List<string>();
        private string _manualAddr = "";
        /// <summary>
        /// The Scale times TextScale product the styles were last built for; -1 until Styles first
        /// runs.
        /// </summary>
        private float _styleK = -1f;
        /// <summary>
        /// Volatile because the ContinueWith callback in Send writes it outside the GUI loop while
        /// Draw reads it.
        /// </summary>
        private volatile string _itemsNote = "";
        /// <summary>
        /// Parallel to _haveText: entry i of that list is the label for _have[i].
        /// </summary>
        private readonly List<ParcelLine> _have = new List<ParcelLine>();
        private readonly List<string> _haveText = new List<string>();
        private string _heard = "";
        public HomePanel(HomeDriver d) { _d = d; }
        public HomeDriver Driver { get { return _d; } }
        /// <summary>
        /// Reads the time the phone was last heard. MinValue means never; up to 75 seconds ago
        /// counts as here now; anything older shows the clock time. For example, a phone heard 90 s
        /// ago at 14:05 gives "WAS HERE AT 14:05 - OPEN ITS APP".
        /// </summary>
        public static string PhoneHeardLine(HomeDriver d)
        {
            var at = d.PhoneHeard;
            if (at == DateTime.MinValue) return "YOUR PHONE IS NOT HERE YET - OPEN ITS APP";
            if ((DateTime.Now - at).TotalSeconds <= 75.0) return "YOUR PHONE IS HERE NOW";
            return "YOUR PHONE WAS HERE AT " + at.ToString("HH:mm")
                 + " - OPEN ITS APP";
        }
        private void Refresh()
        {
            // Draw runs several times per frame (Layout, Repaint, input), so this throttle keeps
            // the store queries to at most one pass a second.
            if (Time.unscaledTime - _readAt < 1.0f) return;
            // The stamp is taken before the try, so a read that throws still waits a full second
            // before it is tried again.
            _readAt = Time.unscaledTime;
            try
            {
                _paired = _d.Paired;
                _pairing = _d.PairingOpen;
                _glyphs = _d.Pairing.Glyphs;
                _pairNote = _d.Pairing.Note;
                _again = _d.MustPairAgain;
                _waiting = _d.Store.MovesWaiting().Count;
                _sent = _d.Store.MovesSent().Count;
                // Only the phone shows a postcard. The link's last postcard wins, and the account
                // postcard is the fallback when there is none.
                _card = _d.IsHome
                    ? null
                    : (HomeLink.LastPostcard(_d.Store)
                        ?? HomeLink.LastAccountPostcard(_d.Store));
                // Local addresses are collected once and kept for the life of the panel.
                if (_d.IsHome && _addrs.Count == 0)
                {
                    _addrs.AddRange(HomeLanFind.LocalAddresses());
                }
                // While the user is typing, the edited text is kept instead of being overwritten
                // by the driver's address.
                if (!_typing) _manualAddr = _d.WifiAddress;
                _online = _d.Store.ServerLedger;
                _heard = _d.IsHome && _paired && !_online
                    ? PhoneHeardLine(_d) : "";
                var where = _online
                    ? "  -  YOUR ACCOUNT'S ARCHIVE"
                    : "  -  THE OFFLINE ARCHIVE";
                // Example: paired, pairing open and offline gives "PAIRING AGAIN  -  THE OFFLINE
                // ARCHIVE".
                _chip = (_paired && _pairing ? "PAIRING AGAIN"
                        : _paired ? (_d.IsHome ? "PAIRED WITH YOUR PHONE"
                            : "PAIRED WITH YOUR HOME VALE")
                            : "NOT PAIRED YET") + where;
                // The item list is rebuilt only while the items screen is open, so the store is
                // not queried for it otherwise.
                if (_items)
                {
                    _have.Clear();
                    _haveText.Clear();
                    var arc = _d.Store.SendableItems();
                    for (var i = 0; i < arc.Count; i++)
                    {
                        _have.Add(arc[i]);
                        _haveText.Add(ArchiveStore.ItemName(arc[i].Item) + "   x"
                                    + arc[i].N);
                    }
                    _onWay = _d.Store.ParcelsOnTheWay();
                    _follow = _d.Store.FollowPhoneLooks;
                    // If the list shrank, the page wraps back to 0. For example, page 2 with Per 6
                    // and 12 items starts at 12, which is not below 12, so the page resets.
                    if (_page * Per >= _have.Count) _page = 0;
                }
            }
            catch (Exception e)
            {
                // A failure is only logged. Fields assigned before the throw keep their new values
                // and the rest keep their old ones.
                Debug.LogWarning("[HOME] panel: " + e.Message);
            }
        }
        private void Styles(float s)
        {
            var k = UIKit.Scale * UIKit.TextScale;
            // Styles are rebuilt only when Scale times TextScale moves by more than 0.0001;
            // otherwise the existing ones are reused.
            if (_h != null && Mathf.Abs(k - _styleK) < 0.0001f) return;
            _styleK = k;
            _h = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleLeft,
                                          wordWrap = false, fontSize = UIKit.Fs(18f) };
            _b = new GUIStyle(UIKit.Body) { wordWrap = true,
                                            alignment = TextAnchor.UpperLeft,
                                            fontSize = UIKit.Fs(14f) };
            _s = new GUIStyle(UIKit.Small) { wordWrap = true,
                                             alignment = TextAnchor.UpperLeft,
                                             fontSize = UIKit.Fs(12f) };
            _g = new GUIStyle(UIKit.H2)
            {
                alignment = TextAnchor.MiddleCenter, fontSize = UIKit.Fs(11f),
                wordWrap = false, clipping = TextClipping.Clip
            };
        }
        private static void Tx(Rect r, string t, GUIStyle st, Color c)
        {
            // Text is drawn only on Repaint. On Layout and input events Tx does nothing and uses
            // no control IDs.
            if (Event.current.type != EventType.Repaint) return;
            var old = GUI.contentColor;
            GUI.contentColor = c;
            // The style's own text colour is forced to white, so the contentColor tint alone
            // decides the final colour c. This changes the shared style for every later draw too.
            st.normal.textColor = Color.white;
            UIKit.Label(r, t, st);
            GUI.contentColor = old;
        }
        /// <summary>
        /// Returns the height used, final y minus area.y, so the caller can size its scroll area.
        /// </summary>
        public float Draw(Palette P, float s, Rect area)
        {
            Refresh();
            Styles(s);
            var ev = Event.current;
            var x = area.x + 12f * s;
            var w = area.width - 24f * s;
            var y = area.y + 8f * s;
            var bh = 52f * s;
            var gap = 8f * s;
            Tx(new Rect(x, y, w, 26f * s),
               _d.IsHome ? "THIS HOME VALE" : "THE HOME VALE", _h, P.Ink);
            y += 28f * s;
            Tx(new Rect(x, y, w, 22f * s), _chip, _b,
               _paired && !_pairing ? P.Green : P.Gold);
            y += 26f * s;
            // The pair-again notice shows only until pairing succeeds again.
            if (_again && !_paired)
            {
                var ah = UIKit.TextH(_s, PairAgainLine, w);
                Tx(new Rect(x, y, w, ah), PairAgainLine, _s, P.Gold);
                y += ah + gap;
            }
            // The items screen takes over the whole panel and returns its own height early.
            if (_items)
            {
                y = DrawItems(P, s, x, y, w, bh, gap);
                return y - area.y;
            }
            // The items button needs a pairing or an online account. During pairing it is hidden
            // and its row takes no space.
            if (_paired || _online)
            {
                if (!_pairing && UIKit.FitButton(new Rect(x, y, w, bh),
                        "ITEMS AND LOOKS", UIKit.BtnPri))
                {
                    _items = true;
                    _page = 0;
                    _itemsNote = "";
                    // Forces the next Draw to fill _have at once instead of waiting for the
                    // one-second throttle.
                    _readAt = -10f;
                }
                if (!_pairing) y += bh + gap;
            }
            // When unpaired, or while pairing, this shows instructions or pairing progress.
            // Otherwise it shows delivery status and the roads.
            if (!_paired || _pairing)
            {
                if (!_pairing)
                {
                    var how = _d.IsHome
                        ? "TO PAIR: KEEP THE PHONE AND THIS PC ON THE SAME WI-FI. "
                          + "TAP PAIR A PHONE HERE, THEN OPEN THE HOME VALE ON THE PHONE "
                          + "(ITS CARD'S MANAGE) AND TAP PAIR. WHEN BOTH SCREENS SHOW "
                          + "THE SAME FOUR GLYPHS, PRESS SAME ON BOTH."
                        : "TO PAIR: KEEP THIS PHONE AND YOUR PC ON THE SAME WI-FI. "
                          + "OPEN THE HOME VALE APP ON YOUR PC AND TAP PAIR A PHONE, "
                          + "THEN TAP PAIR HERE. WHEN BOTH SCREENS SHOW THE SAME "
                          + "FOUR GLYPHS, PRESS SAME ON BOTH.";
                    var hh = UIKit.TextH(_s, how, w);
                    Tx(new Rect(x, y, w, hh), how, _s, P.Dim);
                    y += hh + gap;
                    if (UIKit.FitButton(new Rect(x, y, w, bh),
                        _d.IsHome ? "PAIR A PHONE" : "PAIR WITH A HOME VALE",
                        UIKit.BtnPri))
                        _d.BeginPairing();
                    y += bh + gap;
                }
                else
                {
                    var note = string.IsNullOrEmpty(_pairNote)
                        ? "WORKING ..." : _pairNote;
                    var nh = UIKit.TextH(_b, note, w);
                    Tx(new Rect(x, y, w, nh), note, _b, P.Ink);
                    y += nh + gap;
                    // The glyph row appears only once pairing has published glyphs.
                    if (_glyphs != null) y = DrawGlyphs(P, s, x, y, w, bh, gap);
                    if (UIKit.FitButton(new Rect(x, y, w, bh), "CANCEL", UIKit.Btn))
                        _d.CancelPairing();
                    y += bh + gap;
                }
            }
            else
            {
                // Waiting and sent moves are counted together. For example, 1 waiting and 2 sent
                // gives "3 MOVES ON THE WAY (TO THE HOME VALE)".
                var head = _waiting + _sent == 0
                    ? "NOTHING WAITING TO BE DELIVERED"
                    : (_waiting + _sent) + " MOVE" + (_waiting + _sent == 1 ? "" : "S")
                      + " ON THE WAY ("
                      + (_d.IsHome ? "TO THE PHONE" : "TO THE HOME VALE") + ")";
                Tx(new Rect(x, y, w, 22f * s), head, _b,
                   _waiting + _sent > 0 ? P.Gold : P.Dim);
                y += 26f * s;
                var road = _d.RoadLine.Length > 0 ? _d.RoadLine : "NO ROAD USED YET";
                // The time of the last pass is appended only when one has happened.
                Tx(new Rect(x, y, w, 20f * s),
                   "LAST: " + road + (_d.LastPass > DateTime.MinValue
                        ? "   " + _d.LastPass.ToString("HH:mm:ss") : ""), _s, P.Dim);
                y += 22f * s;
                if (_d.Error.Length > 0)
                {
                    var eh = UIKit.TextH(_s, _d.Error, w);
                    Tx(new Rect(x, y, w, eh), _d.Error, _s, P.Red);
                    y += eh + 4f * s;
                }
                y = _d.IsHome
                    ? DrawHomeRoads(P, s, x, y, w, bh, gap)
                    : DrawPhoneRoads(P, s, x, y, w, bh, gap);
                var auto = _d.AutoRoad;
                // Reads the flag once, then writes its inverse when the button is pressed.
                if (UIKit.FitButton(new Rect(x, y, w, bh * 0.85f),
                    "CONNECT BY ITSELF: " + (auto ? "ON" : "OFF"), UIKit.Btn))
                    _d.AutoRoad = !auto;
                y += bh * 0.85f + gap;
                y = DrawCard(P, s, x, y, w);
                if (UIKit.FitButton(new Rect(x, y, w, bh * 0.8f),
                        _d.IsHome ? "PAIR A PHONE AGAIN" : "PAIR AGAIN", UIKit.Btn))
                    _d.BeginPairing();
                y += bh * 0.8f + gap;
                if (UIKit.FitButton(new Rect(x, y, w, bh * 0.8f),
                    "UNPAIR", UIKit.Btn))
                    _d.Unpair();
                y += bh * 0.8f + gap;
            }
            // The status line shows only once pairing has finished and the panel is paired.
            if (_d.Status.Length > 0 && _paired && !_pairing)
            {
                Tx(new Rect(x, y, w, 20f * s), _d.Status, _s, P.Dim);
                y += 22f * s;
            }
            return y - area.y;
        }
        // ---- ITEMS AND LOOKS: the way things go BACK to the phone, and the
        // phone's theme, wall, music and card looks worn on this Home Vale ---
        private float DrawItems(Palette P, float s, float x, float y, float w,
            float bh, float gap)
        {
            // Lays out the items screen in order: heading, explanation, parcels on the way, the
            // current page of items with SEND 1 and SEND ALL, the pager, the send note, the looks
            // section and BACK. Returns y below BACK.
            var same = _d.IsHome ? "BACK TO THE PHONE" : "TO THE HOME VALE";
            Tx(new Rect(x, y, w, 24f * s), "ITEMS - SEND " + same, _h, P.Ink);
            y += 28f * s;
            var how = _online
                ? "ITEMS MOVE THROUGH YOUR ACCOUNT. WHAT YOU SEND LEAVES THIS "
                  + (_d.IsHome ? "HOME VALE" : "PHONE")
                  + " AND ARRIVES AT THE OTHER ONE'S NEXT SYNC."
                : "ITEMS MOVE OVER YOUR PAIRED LINK. WHAT YOU SEND LEAVES THIS "
                  + (_d.IsHome ? "HOME VALE" : "PHONE")
                  + " AND ARRIVES AT THE NEXT CONNECT. FOOD NEVER RUNS OUT "
                  + "OFFLINE, SO ONLY BLUEPRINTS TRAVEL.";
            var hh = UIKit.TextH(_s, how, w);
            Tx(new Rect(x, y, w, hh), how, _s, P.Dim);
            y += hh + gap;
            if (_onWay > 0)
            {
                Tx(new Rect(x, y, w, 20f * s), _onWay + " PARCEL" + (_onWay == 1 ? "" : "S")
                   + " ON THE WAY", _s, P.Gold);
                y += 22f * s;
            }
            if (_have.Count == 0)
                {
                    var none = _d.IsHome
                        ? "NOTHING HERE TO SEND BACK."
                        : "NOTHING TO SEND YET - BUY BLUEPRINTS"
                          + (_online ? " OR FOOD" : "") + " IN THE MARKET.";
                    Tx(new Rect(x, y, w, 20f * s), none, _s, P.Dim);
                    y += 24f * s;
                }
                var rh = 44f * s;
                var bw = 78f * s;
                // Example: page 1, Per 6 and 8 items give rows 6 and 7.
                var first = _page * Per;
                var last = Mathf.Min(_have.Count, first + Per);
                for (var i = first; i < last; i++)
                {
                    Tx(new Rect(x, y, w - bw * 2f - gap * 2f, rh), _haveText[i],
                       _b, P.Ink);
                    if (!_sending && UIKit.FitButton(
                        new Rect(x + w - bw * 2f - gap, y + 3f * s, bw, rh - 6f * s),
                        "SEND 1", UIKit.Btn))
                        Send(_have[i], 1);
                    // SEND ALL is capped at ArchiveStore.ParcelMaxN. A stack larger than that
                    // leaves its remainder for another parcel.
                    if (!_sending && UIKit.FitButton(
                        new Rect(x + w - bw, y + 3f * s, bw, rh - 6f * s),
                        "SEND ALL", UIKit.BtnPri))
                        Send(_have[i], Mathf.Min(_have[i].N, ArchiveStore.ParcelMaxN));
                    y += rh;
                }
                if (_have.Count > Per)
                {
                    var pages = (_have.Count + Per - 1) / Per;
                    if (UIKit.FitButton(new Rect(x, y + 2f * s, w, bh * 0.75f),
                        "MORE (" + (_page + 1) + " OF " + pages + ")", UIKit.Btn))
                        _page = ((_page + 1) * Per >= _have.Count) ? 0 : _page + 1;
                    y += bh * 0.75f + gap;
                }
            var note = _itemsNote;
            if (note.Length > 0)
            {
                var nh = UIKit.TextH(_s, note, w);
                // Green when the note starts with SENT or PACKED, the success texts Send writes.
                // Gold for everything else.
                Tx(new Rect(x, y, w, nh), note, _s,
                   note.StartsWith("SENT", StringComparison.Ordinal) ||
                   note.StartsWith("PACKED", StringComparison.Ordinal)
                        ? P.Green : P.Gold);
                y += nh + gap;
            }
            Tx(new Rect(x, y, w, 22f * s), "LOOKS", _h, P.Ink);
            y += 26f * s;
            if (_d.IsHome)
            {
                var lk = "THE PHONE'S THEME, WALL, MUSIC AND CARD LOOKS ARRIVE "
                    + (_online ? "WITH EVERY SYNC" : "AT EVERY CONNECT")
                    + ". THIS HOME VALE WEARS THEM WHILE THIS IS ON.";
                var lh = UIKit.TextH(_s, lk, w);
                Tx(new Rect(x, y, w, lh), lk, _s, P.Dim);
                y += lh + gap;
                if (UIKit.FitButton(new Rect(x, y, w, bh * 0.85f),
                    "WEAR THE PHONE'S LOOKS: " + (_follow ? "ON" : "OFF"),
                    _follow ? UIKit.BtnPri : UIKit.Btn))
                {
                    // Writes the store first, then flips the local copy so the button label
                    // changes in this same frame.
                    _d.Store.FollowPhoneLooks = !_follow;
                    _follow = !_follow;
                    _readAt = -10f;
                    // On the wire this waits for the next sync; offline the
                    // road can take it on right now.
                    if (!_online) _d.PassSoon();
                }
                y += bh * 0.85f + gap;
            }
            else
            {
                var lk = "YOUR HOME VALE WEARS THIS PHONE'S THEME, WALL, MUSIC "
                    + "AND CARD LOOKS - " + (_online ? "THROUGH YOUR ACCOUNT."
                    : "SENT AT EVERY CONNECT.") + " NOTHING IS USED UP.";
                var lh = UIKit.TextH(_s, lk, w);
                Tx(new Rect(x, y, w, lh), lk, _s, P.Dim);
                y += lh + gap;
            }
            if (UIKit.FitButton(new Rect(x, y, w, bh * 0.85f), "BACK", UIKit.Btn))
                _items = false;
            return y + bh * 0.85f + gap;
        }
        /// <summary>
        /// Wraps one item and count into a single-line parcel. Online, it starts Nexus.ParcelSend
        /// and reports through _itemsNote when the task ends. Offline, it seals the parcel into the
        /// paired link, then asks the driver for a pass (home) or a road (phone) soon.
        /// </summary>
        private void Send(ParcelLine have, int n)
        {
            var line = new List<ParcelLine>
                { new ParcelLine { Item = have.Item, N = n } };
            var words = n + " " + ArchiveStore.ItemName(have.Item);
            if (_online)
            {
                _sending = true;
                _itemsNote = "SENDING " + words + " ...";
                Task<string> t;
                // If ParcelSend throws before it returns a task, _sending is reset here and the
                // exception type name is shown.
                try { t = Nexus.ParcelSend(_d.Store, line); }
                catch (Exception ex) // lane not ready yet: nothing was sent
                {
                    _sending = false;
                    _itemsNote = "THE PARCEL WAS NOT SENT (" + ex.GetType().Name + ")";
                    return;
                }
                // The ?? binds looser than +, so the whole SENT sentence is the fallback. A
                // non-null result string from the task is shown as it stands.
                t.ContinueWith(r => { _itemsNote = r.IsFaulted
                        ? "THE PARCEL WAS NOT SENT - SIGN IN AND TRY AGAIN"
                        : r.Result ?? "SENT " + words + " - IT ARRIVES AT THE "
                            + (_d.IsHome ? "PHONE'S" : "HOME VALE'S") + " NEXT SYNC";
                    _sending = false;
                    _readAt = -10f; });
            }
            else
            {
                // SealParcel returns null on success or an error text. As above, ?? makes the
                // whole PACKED sentence the fallback for null.
                var e = _d.Link.SealParcel(line, !_d.IsHome);
                _itemsNote = e ?? "PACKED " + words + (_d.IsHome
                    ? " - YOUR PHONE TAKES IT WHEN ITS APP IS OPEN ON THIS WI-FI"
                    : " - IT TRAVELS WHEN YOUR HOME VALE IS OPEN ON THIS WI-FI");
                if (_d.IsHome) _d.PassSoon(); else _d.RoadSoon();
            }
            // Forces a reread so the parcels-on-the-way count and the item list reflect the send.
            _readAt = -10f;
        }
        /// <summary>
        /// Splits the width into four equal cells, with the box height capped at 118 * s. For
        /// example, w = 400, gap = 8 and s = 1 give cell = (400 - 24) / 4 = 94 and box = min(94 +
        /// 18, 118) = 112.
        /// </summary>
        private float DrawGlyphs(Palette P, float s, float x, float y, float w,
                                 float bh, float gap)
        {
            var cell = (w - gap * 3f) / 4f;
            float labelH = 18f * s;
            var box = Mathf.Min(cell + labelH, 118f * s);
            for (var i = 0; i < 4; i++)
            {
                // Masking to 0..15 keeps the index inside the 16-entry GlyphCol table.
                var code = _glyphs[i] & 15;
                var r = new Rect(x + i * (cell + gap), y, cell, box);
                if (Event.current.type == EventType.Repaint)
                {
                    // The background is the glyph colour at 22 % brightness and the border is the
                    // full colour.
                    UIKit.DrawPanel(r,
                        new Color(GlyphCol[code].r * 0.22f,
                                  GlyphCol[code].g * 0.22f,
                                  GlyphCol[code].b * 0.22f, 1f),
                        GlyphCol[code], 10f, 3f, 4f, 0f);
                    var pad = 8f * s;
                    var gh = box - labelH - pad * 2f;
                    Glyphs.Draw(new Rect(r.x + pad, r.y + pad,
                                         r.width - pad * 2f, gh),
                                code, GlyphCol[code]);
                    Tx(new Rect(r.x, r.yMax - labelH - 4f * s, r.width, labelH),
                       HomeKit.GlyphNames[code], _g,
                       new Color(1f, 1f, 1f, 0.85f));
                }
            }
            y += box + gap;
            // SAME and NOT THE SAME appear only while pairing is at its Glyphs step. At other
            // steps the glyphs still show, without answer buttons.
            if (_d.Pairing.State == HomePairing.Step.Glyphs)
            {
                var hw = (w - gap) / 2f;
                if (UIKit.FitButton(new Rect(x, y, hw, bh), "SAME", UIKit.BtnPri))
                    _d.AnswerGlyphs(true);
                if (UIKit.FitButton(new Rect(x + hw + gap, y, hw, bh),
                    "NOT THE SAME", UIKit.Btn))
                    _d.AnswerGlyphs(false);
                y += bh + gap;
            }
            return y;
        }
        /// <summary>
        /// The phone's roads: cable instructions, the chosen Wi-Fi address, find and connect
        /// buttons, then one USE button per host found so far.
        /// </summary>
        private float DrawPhoneRoads(Palette P, float s, float x, float y,
                                     float w, float bh, float gap)
        {
            var how = "BY CABLE: PLUG THE PHONE INTO THE PC, UNLOCK IT, CHOOSE "
                + "FILE TRANSFER, AND KEEP THIS SCREEN OPEN - THE HOME VALE "
                + "DOES THE REST.";
            var hh = UIKit.TextH(_s, how, w);
            Tx(new Rect(x, y, w, hh), how, _s, P.Dim);
            y += hh + gap;
            var wifi = _d.WifiAddress.Length > 0
                ? "WI-FI: " + _d.WifiAddress : "WI-FI: NO HOME VALE CHOSEN YET";
            Tx(new Rect(x, y, w, 22f * s), wifi, _b, P.Ink);
            y += 26f * s;
            var hw = (w - gap) / 2f;
            if (UIKit.FitButton(new Rect(x, y, hw, bh),
                _d.Busy ? "WORKING ..." : "FIND ON WI-FI", UIKit.Btn))
                _d.FindOnWifi();
            if (UIKit.FitButton(new Rect(x + hw + gap, y, hw, bh),
                "CONNECT NOW", UIKit.BtnPri))
                _d.RoadNow();
            y += bh + gap;
            foreach (var found in _d.FoundNow())
            {
                if (UIKit.FitButton(new Rect(x, y, w, bh * 0.85f),
                    "USE " + found.Name.ToUpperInvariant() + "  ("
                    + found.Host + ")", UIKit.Btn))
                {
                    // Picks that host and forces a reread so the Wi-Fi line shows it.
                    _d.UseHost(found);
                    _readAt = -10f;
                }
                y += bh * 0.85f + 4f * s;
            }
            return y + 2f * s;
        }
        // The Home Vale's road spot: plug the phone in and this PC looks for
        // the mark the shipped phone app carries by itself, and carries back
        // whatever waits. The Wi-Fi listener below is the spare road.
        private float DrawHomeRoads(Palette P, float s, float x, float y,
                                    float w, float bh, float gap)
        {
            // The cable text depends on MtpMailbox.Supported. Without it, only Wi-Fi is offered.
            var cable = MtpMailbox.Supported
                ? "BY CABLE: PLUG THE PHONE IN, UNLOCK IT, CHOOSE FILE TRANSFER, "
                  + "AND OPEN THE HOME VALE ON THE PHONE ONCE. THIS APP LOOKS BY "
                  + "ITSELF."
                : "THE CABLE ROAD NEEDS WINDOWS - USE WI-FI.";
            var ch = UIKit.TextH(_s, cable, w);
            Tx(new Rect(x, y, w, ch), cable, _s, P.Dim);
            y += ch + gap;
            // The Wi-Fi line is green only when a server exists and runs. Otherwise the server's
            // error text is shown if it has one, or else "WI-FI IS CLOSED". The first local
            // address is offered for typing in.
            var up = _d.Server != null && _d.Server.Running;
            var where = up
                ? "WI-FI IS OPEN. ON THE PHONE TAP FIND ON WI-FI"
                  + (_addrs.Count > 0 ? " (OR TYPE " + _addrs[0] + ")" : "")
                : _d.Server != null && _d.Server.Error.Length > 0
                    ? _d.Server.Error.ToUpperInvariant()
                    : "WI-FI IS CLOSED";
            var wh = UIKit.TextH(_s, where, w);
            Tx(new Rect(x, y, w, wh), where, _s, up ? P.Green : P.Gold);
            y += wh + gap;
            // HONEST about presence: the phone's last knock HERE is a gentle
            // line with its time. Never a red "your phone is not here".
            if (_heard.Length > 0)
            {
                Tx(new Rect(x, y, w, 22f * s), _heard, _b,
                   _heard.StartsWith("YOUR PHONE IS HERE", StringComparison.Ordinal)
                        ? P.Green : P.Gold);
                y += 26f * s;
            }
            var hw = (w - gap) / 2f;
            // CHECK THE CABLE calls the same RoadNow as the phone's CONNECT NOW.
            if (UIKit.FitButton(new Rect(x, y, hw, bh),
                _d.Busy ? "WORKING ..." : "CHECK THE CABLE", UIKit.BtnPri))
                _d.RoadNow();
            if (UIKit.FitButton(new Rect(x + hw + gap, y, hw, bh),
                up ? "CLOSE WI-FI" : "OPEN WI-FI", UIKit.Btn))
            {
                // One button both opens and closes the Wi-Fi server, depending on whether it was
                // up when the row was drawn.
                if (up) _d.StopServer(); else _d.StartServer();
            }
            y += bh + gap;
            return y;
        }
        // The newest card in plain words, or one honest line that there is
        // none yet: a card comes when there is a road to send it over.
        private float DrawCard(Palette P, float s, float x, float y, float w)
        {
            // With no card, the home side draws an empty line and adds no height, while the phone
            // shows one line.
            if (_card == null)
            {
                Tx(new Rect(x, y, w, 22f * s), _d.IsHome ? ""
                   : "NO POSTCARD FROM HOME YET - ONE COMES WHEN THE HOME VALE IS CONNECTED",
                   _s, P.Dim);
                return y + (_d.IsHome ? 0f : 26f * s);
            }
            Tx(new Rect(x, y, w, 22f * s), "POSTCARD FROM HOME", _h, P.Ink);
            y += 28f * s;
            var shown = 0;
            for (var i = 0; i < _card.Residents.Count; i++)
            {
                // At most six residents are listed. On the seventh pass the rest are summarised,
                // so 9 residents give six rows and then "... AND 3 MORE".
                if (shown++ >= 6)
                 {
                    var more = "... AND " + (_card.Residents.Count - 6) + " MORE";
                    Tx(new Rect(x, y, w, 20f * s), more, _s, P.Dim);
                    y += 22f * s;
                    break;
                }
                var r = _card.Residents[i];
                var line = r.Name.ToUpperInvariant() + "   "
                    + (r.Alive ? "HEALTH " + r.Health + "%" : "GONE");
                // A living resident is green at health 60 or above and gold below it. A resident
                // who is gone is red.
                Tx(new Rect(x, y, w, 20f * s), line, _s,
                   r.Alive ? (r.Health >= 60 ? P.Green : P.Gold) : P.Red);
                y += 20f * s;
            }
            for (var i = 0; i < _card.Births.Count; i++)
            {
                if (y <= 0) break;
                Tx(new Rect(x, y, w, 20f * s), "BORN: " + _card.Births[i].Name.ToUpperInvariant(),
                   _s, P.Teal);
                y += 20f * s;
            }
            for (var i = 0; i < _card.Deaths.Count; i++)
            {
                Tx(new Rect(x, y, w, 20f * s), "LOST: " + _card.Deaths[i].Name.ToUpperInvariant()
                       + " (TOLD GENTLY - THE KEPT LIFE IS ON ITS CARD)", _s, P.Dim);
                y += 20f * s;
            }
            return y + 6f * s;
        }
        /// <summary>
        /// Sixteen colours, one for each glyph code that DrawGlyphs can produce after masking.
        /// </summary>
        private static readonly Color[] GlyphCol =
        {
            new Color(0.95f, 0.35f, 0.35f), new Color(0.35f, 0.75f, 0.95f),
            new Color(0.98f, 0.78f, 0.25f), new Color(0.55f, 0.90f, 0.45f),
            new Color(0.78f, 0.50f, 0.95f), new Color(0.98f, 0.55f, 0.25f),
            new Color(0.40f, 0.90f, 0.80f), new Color(0.95f, 0.95f, 0.40f),
            new Color(0.98f, 0.45f, 0.70f), new Color(0.50f, 0.60f, 0.98f),
            new Color(0.30f, 0.85f, 0.60f), new Color(0.70f, 0.85f, 0.30f),
            new Color(0.85f, 0.85f, 0.95f), new Color(0.90f, 0.70f, 0.40f),
            new Color(0.98f, 0.40f, 0.20f), new Color(0.40f, 0.70f, 0.98f)
        };
    }
}
