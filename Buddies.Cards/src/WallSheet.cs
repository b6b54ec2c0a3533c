/*
 * The Wall - one of every kind of buddy. Set archived buddies into the slots
 * of each group; they stay in the archive. Filling groups and the whole wall
 * pays prizes. With the ledger online, claims go through the Nexus; otherwise
 * they are claimed locally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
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
    /// A static, immediate-mode Unity sheet that shows the wall and lets the collector fill, swap
    /// and claim. Show binds an ArchiveStore and takes a snapshot, copying the board, the archive
    /// (newest first), the battle records and the prebuilt prize strings into static fields. Draw
    /// then runs on every GUI event and paints either the wall or the buddy picker inside a
    /// scrolled group. Each action (Pick, AutoFill, Claim) calls a store method, and After then
    /// re-snapshots and raises Changed. Release drops everything the sheet holds.
    /// </summary>
    public static class WallSheet
    {
        /// <summary>
        /// Visibility is not a field here: it lives in Modal under slot 32. The setter is private,
        /// so only Show, Hide and Release can change it.
        /// </summary>
        public static bool Visible
        {
            get { return Modal.IsOpen(32); }
            private set { Modal.Set(32, value); }
        }
        public static Action<string> Sound;
        public static Action Changed;
        /// <summary>
        /// Names the current view for performance tagging. It reads "wall/picker" whenever a
        /// category's buddy grid is open and "wall" otherwise.
        /// </summary>
        public static string PerfLabel { get { return _pickCat != null ? "wall/picker" : "wall"; } }
        /// <summary>
        /// Becomes true only after the sheet has been up for more than 0.30 s. That is past the
        /// 0.22 s slide-in that Draw animates, so callers see the sheet as covering only once the
        /// scrim and frame are at full strength.
        /// </summary>
        public static bool Covering { get { return Visible && Time.unscaledTime - _shownAt > 0.30f; } }

        /// <summary>
        /// Remembers the wall's scroll offset under the "wall" key. Show recalls it, and Draw
        /// settles and notes it on every frame.
        /// </summary>
        private static readonly ScrollKeep _keep = new ScrollKeep();
        /// <summary>
        /// Null until Show and after Release. Draw and Refresh do nothing without it, and
        /// ClaimOnline checks it after its await.
        /// </summary>
        private static ArchiveStore _store;
        /// <summary>
        /// Replaced as a whole object by every Snapshot from store.Wall(now), so counts, seeds and
        /// grades read during a draw all come from the same snapshot.
        /// </summary>
        private static WallBoard _board = new WallBoard();
        // The archive, newest first.
        private static List<EntityRow> _all = new List<EntityRow>();
        /// <summary>
        /// Maps a buddy id to its archive row and is rebuilt from _all on each snapshot. NameOf and
        /// DrawReplace use it to tell whether a seed on the wall is still in the archive.
        /// </summary>
        private static readonly Dictionary<string, EntityRow> _rows = new Dictionary<string, EntityRow>(StringComparer.Ordinal);
        /// <summary>
        /// Battle record per buddy id, replaced wholesale by Snapshot. BattlesOf reads it and
        /// treats a missing entry as zero battles.
        /// </summary>
        private static Dictionary<string, BattleRecRow> _recs = new Dictionary<string, BattleRecRow>();
        /// <summary>
        /// Generated entities keyed by seed. This cache survives snapshots (only Release clears it)
        /// and is also emptied by Ent once it grows past 400 entries.
        /// </summary>
        private static readonly Dictionary<string, Entity> _ent = new Dictionary<string, Entity>(StringComparer.Ordinal);
        /// <summary>
        /// Category keys whose groups are expanded. Show loads them and SaveOpen writes them back
        /// as a comma-joined list under the "wall_open" preference.
        /// </summary>
        private static readonly HashSet<string> _open = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The picker's rows, ordered with the buddies that would fill something first. Only
        /// BuildPick fills it.
        /// </summary>
        private static readonly List<PickRow> _pick = new List<PickRow>();
        private static readonly TintMemo _hue = new TintMemo();
        /// <summary>
        /// _wallScroll holds the wall's offset while the picker is open, so ClosePicker can put the
        /// wall back where it was. _contentH is the content height measured on the previous frame.
        /// </summary>
        private static float _shownAt, _scroll, _contentH, _wallScroll;
        /// <summary>
        /// The press point and last pointer y drive touch panning. _dragged turns on past a 10*s
        /// vertical move and makes Btn and Tap ignore the release.
        /// </summary>
        private static Vector2 _press;
        private static bool _pressing, _dragged;
        private static float _lastY;
        /// <summary>
        /// The toast text, the time it was raised and whether it is drawn red. Draw shows it for
        /// 2.8 s.
        /// </summary>
        private static string _toast; private static float _toastAt; private static bool _toastBad;
        /// <summary>
        /// Set for the whole await in ClaimOnline and cleared in its finally, so it cannot stick if
        /// the claim throws.
        /// </summary>
        private static bool _busy;                          // a claim is on the wire - buttons freeze, the read-only wall stays up.
        /// <summary>
        /// The Bits balance copied at snapshot time for the chip in the top bar.
        /// </summary>
        private static int _bits;
        private static bool _online;                        // the ledger out of the Nexus, not the local one.
        // The prize rows and the totals text, rebuilt on each snapshot so
        // the draw loop builds no strings.
        private static List<WallReward> _ready = new List<WallReward>();
        /// <summary>
        /// Pays lines for the first six entries of _ready at most, at the same indexes. DrawWall
        /// bounds its loop by both lists.
        /// </summary>
        private static List<string> _readyPays = new List<string>();
        private static string _rewardsHead = "";
        private static string _pickIntro = "";
        /// <summary>
        /// Per-category hint line, built the first time the group is opened and reused from then
        /// on.
        /// </summary>
        private static readonly Dictionary<string, string> _hints = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _totalText = "";
        private static string _totalLine = "";
        private static readonly GUIContent _gc = new GUIContent();
        private const string NONE_READY = "Fill more slots to win prizes - every group pays when it is half full and when it is full, and the whole wall at 25, 50, 75 and 100%.";
        // Styles built once per text scale and layout version.
        private static GUIStyle _head, _row, _rowW, _val, _small, _smallC, _big, _q, _ban;
        /// <summary>
        /// The -1 sentinels make the first Styles call build every style. After that it rebuilds
        /// only when the text scale or the layout version changes.
        /// </summary>
        private static float _styled = -1f;
        private static int _styledV = -1;
        private static readonly Color WALL_COL = new Color(0.486f, 0.941f, 0.878f);
        private const string HEAD = "Collect one of every kind of buddy";
        private const string SUBHEAD = "Set your buddies into the slots - they stay yours. Fill a group to win prizes. Kept longer and battled more, a buddy earns a shinier badge.";
        // Which category is on the grid, and which slot an already-filled swap
        // is about (tap the filled slot - confirm - then tap "yes, swap").
        private static string _pickCat;
        /// <summary>
        /// The slot key a swap is about. While it is set the picker only offers buddies for that
        /// one value. Null means the picker fills empty slots.
        /// </summary>
        private static string _pickKey;
        /// <summary>
        /// The filled slot whose SWAP/KEEP panel is open. Only one can be pending at a time, and
        /// toggling its group or opening the picker clears it.
        /// </summary>
        private static string _confirmKey;
        // The prize that just paid, shown once until the collector dismisses
        // it - so the win is never only in the buddy count.
        private static WallClaimResult _last;
        // Per-snapshot memos: buddy names and each group's filled count.
        private static readonly Dictionary<string, string> _nameOf = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The "done / size" text per category, memoised so the draw loop builds no strings. Both
        /// Snapshot and BuildReady clear it because the counts follow the board.
        /// </summary>
        private static readonly Dictionary<string, string> _countOf = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _replaceHead = "", _replaceLine = "";
        /// <summary>
        /// DrawReplace records the slot and seed its header strings were built for and rebuilds
        /// them only when either changes. Snapshot nulls _replaceFor to force a rebuild against the
        /// new board.
        /// </summary>
        private static string _replaceFor, _replaceSeed;

        /// <summary>
        /// One row of the picker. Here is the number of empty slots in the picked category this
        /// buddy would fill, or 1/0 for "can hold the swapped value". All is what WallRules.Gain
        /// reports for the whole wall. Name, Line and Tag are built in advance.
        /// </summary>
        private sealed class PickRow
        {
            public EntityRow Row;
            public int Here;
            public int All;
            public string Name;
            public string Line;
            public string Tag;
        }

        /// <summary>
        /// Opens the sheet on the given store and returns silently on null. It resets all transient
        /// state (toast, busy, picker, pending swap, last prize), restores the expanded groups,
        /// takes a fresh snapshot, gives a short haptic and logs the totals.
        /// </summary>
        public static void Show(ArchiveStore store)
        {
            if (store == null) return;
            _store = store; Visible = true; _shownAt = Time.unscaledTime; _contentH = 0;
            // Restores the wall's last scroll offset. Draw then settles it against the measured
            // content height on later frames.
            _scroll = _keep.Recall("wall");
            _toast = null; _busy = false; _pickCat = null; _pickKey = null; _confirmKey = null; _last = null;
            _open.Clear();
            // A null preference is coalesced to empty. Every split piece, including empty ones and
            // stale keys, must pass WallRules.Of to be kept.
            foreach (var c in (store.Pref("wall_open", "") ?? "").Split(','))
                if (WallRules.Of(c) != null) _open.Add(c);              // nothing opens on its own - you choose what to build
            Snapshot();
            Haptics.Buzz(8);
            Debug.Log("[WALL] open: " + _board.Counts.Filled + " / " + _board.Counts.Total
                + " (" + _board.Counts.Pct + "%), relics " + _board.Counts.Relics + ", "
                + _board.Claimable().Count + " reward(s) ready, " + _all.Count + " buddies ("
                + (_online ? "online" : "offline") + ")");
        }

        /// <summary>
        /// Closes without tearing down. The store and snapshot stay in place and only Release drops
        /// them. It does nothing if already hidden and otherwise raises Changed so the host can
        /// refresh.
        /// </summary>
        public static void Hide()
        {
            if (!Visible) return;
            Visible = false;
            if (Changed != null) Changed();
        }

        // Rebuild the snapshot in place. No-op while the sheet is closed.
        public static void Refresh()
        {
            // Refresh touches nothing while the sheet is hidden. A hidden sheet catches up on its
            // next Show, which takes its own snapshot.
            if (Visible && _store != null) Snapshot();
        }

        /// <summary>
        /// Full teardown. It also clears _busy and nulls _store, which makes an in-flight
        /// ClaimOnline return after its await without touching the archive.
        /// </summary>
        public static void Release()
        {
            Visible = false; _store = null; _busy = false;
            _all = new List<EntityRow>(); _rows.Clear(); _recs = new Dictionary<string, BattleRecRow>();
            _ent.Clear(); _pick.Clear();
            _board = new WallBoard(); _last = null;
        }

        /// <summary>
        /// Exceptions from the host's sound hook are swallowed so that a failing sound cannot abort
        /// a GUI event halfway through drawing.
        /// </summary>
        private static void Play(string k) { if (Sound != null) { try { Sound(k); } catch { } } }
        private static void Toast(string t, bool bad = false) { _toast = t; _toastAt = Time.unscaledTime; _toastBad = bad; }
        /// <summary>
        /// Every time-dependent store call and grade here is stamped with this Unix millisecond
        /// clock in UTC.
        /// </summary>
        private static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>
        /// Takes the snapshot in dependency order: board first, then the archive sorted newest
        /// first and its id lookup, then the memo clears, the battle records, the prize strings
        /// (which need the board and _online) and finally the picker rows if a picker is open
        /// (which need all of the above). If anything throws, it is logged and shown as a red
        /// toast, and fields assigned before the throw keep their new values.
        /// </summary>
        private static void Snapshot()
        {
            try
            {
                // The _online read here decides how PaysLine and the totals line present Bits.
                // Claim itself reads ServerLedger afresh.
                _online = _store.ServerLedger; _bits = _store.Bits;
                _board = _store.Wall(NowMs());
                _all = _store.All().OrderByDescending(r => r.AddedAt).ToList();
                _rows.Clear();
                foreach (var r in _all) _rows[r.Id] = r;
                // Nulling _replaceFor makes DrawReplace rebuild its header against the new board
                // on the next frame.
                _nameOf.Clear(); _countOf.Clear(); _replaceFor = null;
                _recs = _store.BattleRecs();
                BuildReady();
                if (_pickCat != null) BuildPick();
            }
            catch (Exception e) { Debug.LogError("[WALL] snapshot: " + e); Toast("THE WALL COULD NOT READ THE ARCHIVE", true); }
        }

        // The prize rows, their pays lines and the totals text, rebuilt once
        // per snapshot.
        private static void BuildReady()
        {
            var ready = _board.Claimable();
            int top = Math.Min(6, ready.Count);
            int relics = _board.Counts.Relics;
            var pays = new List<string>(top);
            for (int i = 0; i < top; i++) pays.Add(PaysLine(ready[i], relics));
            _ready = ready; _readyPays = pays;
            _rewardsHead = (ready.Count > 0 ? ready.Count + " PRIZE" + (ready.Count == 1 ? "" : "S") + " TO CLAIM" : "PRIZES")
                         + "  -  " + _board.Claimed.Count + " of " + 26 + " collected"
                         + (ready.Count > top ? "  -  " + (ready.Count - top) + " more after these" : "");
            // The multiplier is mentioned on the totals line only offline and only above 1. If
            // Multiplier returned 1.5, the line would end "  -  prizes x1.50", formatted
            // invariantly so the decimal mark never changes with locale.
            var c = _board.Counts; double mult = WallRules.Multiplier(c.Relics);
            _totalText = c.Filled + " of " + c.Total;
            _totalLine = c.Pct + "% filled" + (c.Relics > 0 ? "  -  " + c.Relics + " RELIC" + (c.Relics == 1 ? "" : "S") : "")
                       + (mult > 1 && !_online ? "  -  prizes x" + mult.ToString("0.00", CultureInfo.InvariantCulture) : "");
            _countOf.Clear();    // each category's filled count followed the board
        }
        /// <summary>
        /// The single follow-up to every store mutation: re-snapshot so the sheet shows the new
        /// state, then notify the host.
        /// </summary>
        private static void After() { Snapshot(); if (Changed != null) Changed(); }

        // ----- helpers ------------------------------------------------

        private static Entity Ent(string seed)
        {
            if (seed == null) return null;
            Entity e;
            if (_ent.TryGetValue(seed, out e)) return e;
            try { e = Entity.GenerateComplexEntity(seed); } catch { e = null; }
            if (_ent.Count > 400) _ent.Clear();
            _ent[seed] = e;
            return e;
        }

        /// <summary>
        /// Prefers the archived row's name. It falls back to the generated entity's name for seeds
        /// no longer archived, and returns "?" when neither yields one.
        /// </summary>
        private static string NameOf(string seed)
        {
            EntityRow r;
            if (seed != null && _rows.TryGetValue(seed, out r)) return BuddyName.Upper(r.Name ?? "?", r.Id);
            var e = Ent(seed);
            return e == null ? "?" : BuddyName.Upper(e.Name ?? "?", seed);
        }

        private static int BattlesOf(string seed)
        {
            BattleRecRow r;
            return seed != null && _recs.TryGetValue(seed, out r) ? r.Battles : 0;
        }

        /// <summary>
        /// Rounds to the nearest whole day with Math.Round's default to-even rule. A buddy added 36
        /// h ago gives 1.5, which becomes 2 days. Timestamps in the future clamp to 0, and a null
        /// row or unset AddedAt also gives 0.
        /// </summary>
        private static long DaysHeld(EntityRow r)
        {
            return r != null && r.AddedAt > 0 ? Math.Max(0, (long)Math.Round((NowMs() - r.AddedAt) / 86400000.0)) : 0;
        }

        private static Color GradeColor(string g) { return CardFacts.Hex(WallRules.GradeCol(g)); }
        private static Color CatColor(WallCat c) { return CardFacts.Hex(c.Col); }
        /// <summary>
        /// A failed preference write is ignored; the expanded set still holds in memory for this
        /// session.
        /// </summary>
        private static void SaveOpen() { try { _store.SetPref("wall_open", string.Join(",", _open.ToArray())); } catch { } }

        /// <summary>
        /// Rebuilds every style when the effective scale (layout scale times text scale) moves by
        /// more than 0.0001 or UiLayout.Version changes. Otherwise it returns at once, so the
        /// per-frame cost is just this check.
        /// </summary>
        private static void Styles(Palette P)
        {
            float s = UIKit.Scale * UIKit.TextScale;
            // The status band / cutout can change mid-show (rotation,
            // immersive toggle), so the close button and grid offsets the
            // styles were sized for must repaint too, not just a font-scale
            // change.
            if (_head != null && Mathf.Abs(s - _styled) < 0.0001f
                && _styledV == UiLayout.Version) return;
            _styled = s; _styledV = UiLayout.Version;
            _head = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            _row = new GUIStyle(UIKit.Body) { wordWrap = false, alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold };
            _rowW = new GUIStyle(UIKit.Body) { wordWrap = true, alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold };
            _val = new GUIStyle(UIKit.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            _small = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.UpperLeft };
            _smallC = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.UpperCenter };
            _big = new GUIStyle(UIKit.H1) { wordWrap = false, alignment = TextAnchor.UpperLeft };
            _q = new GUIStyle(UIKit.H1) { wordWrap = false, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _head.fontSize = UIKit.Fs(17); _row.fontSize = UIKit.Fs(13); _rowW.fontSize = UIKit.Fs(13);
            _val.fontSize = UIKit.Fs(11.5f); _small.fontSize = UIKit.Fs(11); _smallC.fontSize = UIKit.Fs(10.5f);
            _big.fontSize = UIKit.Fs(21); _q.fontSize = UIKit.Fs(18);
            _ban = new GUIStyle(UIKit.Body) { wordWrap = false, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold, fontSize = UIKit.Fs(15) };
        }

        /// <summary>
        /// Draws only on Repaint. The style's textColor is forced to white so the contentColor tint
        /// alone decides the colour, and the previous contentColor is restored afterwards. Label
        /// and Fit below follow the same pattern.
        /// </summary>
        private static void FitRaw(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color o = GUI.contentColor; GUI.contentColor = c; st.normal.textColor = Color.white;
            UIKit.FitRaw(r, t, st, 0.62f); GUI.contentColor = o;
        }
        // Wrapped text height at width w.
        private static float H(GUIStyle st, string t, float w) { return UIKit.TextH(st, t, w); }
        private static void Label(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color o = GUI.contentColor; GUI.contentColor = c; st.normal.textColor = Color.white;
            UIKit.Label(r, t, st); GUI.contentColor = o;
        }
        private static void Fit(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color o = GUI.contentColor; GUI.contentColor = c; st.normal.textColor = Color.white;
            UIKit.Fit(r, t, st, 0.62f); GUI.contentColor = o;
        }
        /// <summary>
        /// FitButton is always called so it sees every event. A hit is discarded when the press
        /// turned into a pan or a claim is on the wire.
        /// </summary>
        private static bool Btn(Rect r, string t, GUIStyle st)
        {
            bool hit = UIKit.FitButton(r, t, st);
            return hit && !_dragged && !_busy;
        }
        private static bool Tap(Rect r) { return UIKit.Button(r, "", GUIStyle.none) && !_dragged && !_busy; }   // an invisible tap target

        private static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }
        /// <summary>
        /// Draws a track, then a fill of fraction f, clamped to 0..1. The fill is never narrower
        /// than the bar is tall, so even a tiny fraction shows a full rounded cap. Below 0.001 no
        /// fill is drawn at all.
        /// </summary>
        private static void Bar(Rect r, float f, Color c, Palette P)
        {
            r = UiLayout.Place(UiSchema.WallBar, r);
            UIKit.DrawPanel(r, P.Deep, P.Line, UiSchema.WallBar, r.height / 2f / UIKit.Scale, 1f, 0f, 0f);
            if (f > 0.001f)
                UIKit.DrawPanel(new Rect(r.x, r.y, Mathf.Max(r.height, r.width * Mathf.Clamp01(f)), r.height),
                    c, c, r.height / 2f / UIKit.Scale, 1f, 0f, 0f);
        }

        // ----- the sheet ----------------------------------------------

        public static bool Draw()
        {
            if (!Visible || _store == null) return false;
            Event ev = Event.current;
            Palette P = ArchiveTheme.P; float s = UIKit.Scale;
            var safe = Screen.safeArea;
            Styles(P);
            // The scrim covers and blocks the WHOLE screen; the drawer is bounded
            // to the safe area.
            float intro = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, Mathf.Clamp01((Time.unscaledTime - _shownAt) / 0.22f));
            if (ev.type == EventType.Repaint)
            {
                var p = GUI.color; GUI.color = new Color(0.0157f, 0.0392f, 0.0784f, 0.66f * intro);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture); GUI.color = p;
            }
            // The drawer is at most 460*s wide and keeps 10*s margins inside the safe width. It is
            // centred on the full screen width.
            float w = Mathf.Min(safe.width - 20f * s, 460f * s), x = Screen.width / 2f - w / 2f;
            // safeArea measures y from the bottom, so Screen.height - safe.yMax is the top inset
            // in GUI's top-down space. 22*s margins above and below give the 44*s taken out of the
            // height.
            float top = Screen.height - safe.yMax + 22f * s;
            float sh = safe.height - 44f * s;
            // When the platform chrome is up, its band sets the top and bottom of the drawer
            // instead of the safe area.
            if (OsChrome.Shown)
            {
                float bot; OsChrome.Band(out top, out bot);
                sh = bot - top;
            }
            var pr = UiLayout.Place(UiSchema.WallFrame, new Rect(x, top + (1f - intro) * 40f * s, w, sh), UiAnchor.Top);
            w = pr.width;   // the frame may shrink the declared width - inners must agree.
            if (ev.type == EventType.Repaint) { var ca = GUI.color; GUI.color = new Color(1, 1, 1, intro); UIKit.DrawPanel(pr, P.Surface, P.Border, UiSchema.WallFrame, 16f, 2.5f, 12f, 3f); GUI.color = ca; }
            var cl = UiLayout.Place(UiSchema.WallClose, new Rect(pr.xMax - 50f * s, pr.y + 8f * s, 40f * s, 40f * s), UiAnchor.TopRight);
            if (OsChrome.Shown)
            {
                // Shell mode: the frame title and the Bits chip live in the
                // platform band, so the sheet top bar is the close button
                // ALONE.
                if (UIKit.Button(cl, "", UIKit.Btn) && !_busy) { Play("back"); Hide(); return true; }
                UIKit.DrawPix(cl, "close", P.Ink, 0.5f);
            }
            else
            {
                // Grouped with invariant separators, e.g. 12345 becomes "12,345" whatever the
                // device locale.
                string bits = _bits.ToString("N0", CultureInfo.InvariantCulture);
                // With a chip look, its measured width is padded by 26*s. The chip itself is drawn
                // starting 26*s in from the box's left edge.
                float bw = PageLooks.Chip.Length > 0 ? UIKit.BitsChipWidth(bits) + 26f * s
                    : Mathf.Max(70f * s, UIKit.Width(bits, _row) + 36f * s);
                var bb = UiLayout.Place(UiSchema.WallBits, new Rect(cl.x - bw - 8f * s, pr.y + 13f * s, bw, 30f * s), UiAnchor.TopRight);
                // Sheet mode carries its own title, next to the Bits chip.
                Fit(new Rect(pr.x + 16f * s, pr.y + 10f * s, bb.x - pr.x - 24f * s, UIKit.LineH(_head) + 6f * s),
                    "THE COLLECTIONS WALL", _head, P.Ink);
                if (UIKit.Button(cl, "", UIKit.Btn) && !_busy) { Play("back"); Hide(); return true; }
                UIKit.DrawPix(cl, "close", P.Ink, 0.5f);
                if (PageLooks.Chip.Length > 0) UIKit.BitsChip(new Rect(bb.x + 26f * s, bb.y, bb.width - 26f * s, bb.height), bits, PageLooks.Chip, true);
                else
                {
                    UIKit.DrawPanel(bb, P.Deep, P.Gold, UiSchema.WallBits, 10f, 2f, 0f, 0f);
                    UIKit.DrawPix(new Rect(bb.x + 6f * s, bb.y + 5f * s, 20f * s, 20f * s), "bolt", P.Gold, 1f);
                    Label(new Rect(bb.x + 28f * s, bb.y + 5f * s, bb.width - 32f * s, 22f * s), bits, _row, P.Gold);
                }
            }
            // The body starts 58*s below the frame top, clear of the close button and title row.
            float bodyY = pr.y + 58f * s;
            var body = UiLayout.Place(UiSchema.WallBody, new Rect(pr.x + 10f * s, bodyY, w - 20f * s, pr.yMax - 10f * s - bodyY));
            // Uses the content height measured on the previous frame, because this frame's content
            // is only measured after it has been drawn.
            float maxScroll = Mathf.Max(0f, _contentH - body.height);
            // Touch drag to pan - a yet-unclaimed press, so a tap still
            // reaches a slot / chip inside the panel.
            if (ev.type == EventType.MouseDown && body.Contains(ev.mousePosition)) { _pressing = true; _dragged = false; _press = ev.mousePosition; _lastY = ev.mousePosition.y; }
            else if (ev.type == EventType.MouseDrag && _pressing)
            {
                float dy = ev.mousePosition.y - _lastY; _lastY = ev.mousePosition.y;
                if (Mathf.Abs(ev.mousePosition.y - _press.y) > 10f * s) _dragged = true;
                if (_dragged) { _scroll = Mathf.Clamp(_scroll - dy, 0f, maxScroll); ev.Use(); }
            }
            else if (ev.rawType == EventType.MouseUp) _pressing = false;
            // A press outside the frame dismisses the sheet unless a claim is answering. It runs
            // after the pan check, so a drag that began inside is not affected.
            if (ev.type == EventType.MouseDown && !pr.Contains(ev.mousePosition) && !_busy) { Hide(); ev.Use(); return true; }
            _scroll = _keep.Settle(_scroll, maxScroll, _contentH);
            if (_pickCat == null && _pickKey == null) _keep.Note("wall", _scroll);   // only the wall's own position is remembered, not the picker's
            GUI.BeginGroup(body);
            // Content is drawn from -_scroll downward. Each draw routine advances y, so afterwards
            // y + _scroll is the full content height.
            float y = -_scroll;
            if (_pickCat != null) DrawPicker(ref y, body.width, body.height, s, P);
            else DrawWall(ref y, body.width, body.height, s, P);
            GUI.EndGroup();
            // The 12*s bottom padding becomes part of the height that next frame's maxScroll is
            // computed from.
            _contentH = y + _scroll + 12f * s;
            if (_contentH > body.height + 1f)
            {
                // extent is the visible fraction and o the normalised offset. With a 500 px body
                // and 1000 px of content, extent is 0.5, and a 250 px scroll of a 500 px maximum
                // gives o = 0.5.
                float extent = body.height / _contentH, o = maxScroll > 0 ? _scroll / maxScroll : 0f;
                Plain.ScrollBar(new Rect(body.xMax, body.y + 2f * s, 10f * s, body.height - 4f * s), extent, o, _pressing && _dragged);
                Plain.MoreBelow(body, extent, o);
            }
            // The waiting message overrides any toast while busy. Otherwise a toast stays up for
            // 2.8 s after it is raised.
            string t = _busy ? "THE NEXUS IS ANSWERING..." : _toast != null && Time.unscaledTime - _toastAt < 2.8f ? _toast : null;
            if (t != null)
            {
                bool bad = !_busy && _toastBad;   // "THE NEXUS IS ANSWERING..." stays GOLD - it is not an error while the answer is being waited on.
                var tr = UiLayout.Place(UiSchema.WallToast, new Rect(pr.x + 20f * s, pr.yMax - 58f * s, w - 40f * s, 40f * s), UiAnchor.Bottom);
                UIKit.DrawPanel(tr, P.Deep, bad ? P.Red : P.Gold, UiSchema.WallToast, 10f, 2f, 6f, 0f);
                Fit(new Rect(tr.x + 10f * s, tr.y + 10f * s, tr.width - 20f * s, 20f * s), t, _row, bad ? P.Red : P.Gold);
            }
            // Every pointer and wheel event ends up used here so nothing behind the sheet reacts.
            // Each WheelY unit scrolls 20*s, clamped to the same range as panning.
            if (ev.isMouse || ev.type == EventType.ScrollWheel)
            {
                if (ev.type == EventType.ScrollWheel) _scroll = Mathf.Clamp(_scroll + UIKit.WheelY(ev) * 20f * s, 0, maxScroll);
                if (ev.type != EventType.Used) ev.Use();
            }
            return true;
        }

        // ----- the wall itself ----------------------------------------

        // What a group COLLECTS, in plain words - the rule behind the tile.
        private static string PlainHint(string k)
        {
            switch (k)
            {
                case "form": return "One of every body shape";
                case "rar": return "One of every rarity, common to rarest";
                case "hab": return "One from each of the four home worlds";
                case "elem": return "The powers in a buddy's moves";
                case "cat": return "What sparked a buddy into being";
                case "per": return "How a buddy likes to fight";
                case "task": return "A buddy's job";
                case "cls": return "The sixteen buddy families";
                case "jit": return "Little glitches in a buddy's signal";
                case "mat": return "What a buddy is made of - 64 to find";
                case "bio": return "Where a buddy comes from - 64 to find";
                default: return "";
            }
        }

        // The stored keys for a category - generated once, then shared.
        private static readonly Dictionary<string, string[]> _keys = new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// Uppercased condition labels at the same indexes as _keys. Both are filled together by
        /// KeysOf, so a category's entry here exists only after KeysOf has run for it, as
        /// DrawCategory ensures.
        /// </summary>
        private static readonly Dictionary<string, string[]> _ups = new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>
        /// Builds a category's slot keys and upper-case labels once per category key and then
        /// serves them from the cache for as long as the process runs.
        /// </summary>
        private static string[] KeysOf(WallCat c)
        {
            string[] v;
            if (_keys.TryGetValue(c.K, out v)) return v;
            v = new string[c.List.Length]; var u = new string[c.List.Length];
            for (int i = 0; i < v.Length; i++) { v[i] = WallRules.SlotKey(c, c.List[i]); u[i] = c.List[i].ToUpperInvariant(); }
            _keys[c.K] = v; _ups[c.K] = u; return v;
        }

        /// <summary>
        /// Memoised per snapshot because Snapshot clears _nameOf. A null seed gives "?" without
        /// touching the memo.
        /// </summary>
        private static string NameCached(string seed)
        {
            if (seed == null) return "?";
            string n;
            if (!_nameOf.TryGetValue(seed, out n)) { n = NameOf(seed); _nameOf[seed] = n; }
            return n;
        }

        // Wall: the totals, the rewards, then the groups.
        private static void DrawWall(ref float y, float w, float vh, float s, Palette P)
        {
            if (_last != null) DrawReward(ref y, w, s, P);

            // How it works - in full, so the collector is never left guessing.
            string how = _hue.Dim(SUBHEAD, P);
            float help = H(_val, how, w - 24f * s), howY = UIKit.LineH(_ban);
            float band = 14f * s + howY + 4f * s + help + 12f * s;
            // The band is painted only while some of it is below the top of the view, but its
            // height is always added to y.
            if (Event.current.type == EventType.Repaint && y + band >= 0)
            {
                var bbg = new Rect(0, y, w, band);
                UIKit.DrawPanel(bbg, new Color(WALL_COL.r * 0.13f, WALL_COL.g * 0.13f, WALL_COL.b * 0.17f, 0.96f), WALL_COL, 14f, 2f, 6f, 0f);
                Fit(new Rect(bbg.x + 12f * s, bbg.y + 12f * s, bbg.width - 24f * s, howY), HEAD, _ban, P.Ink);
                Label(new Rect(bbg.x + 12f * s, bbg.y + 16f * s + howY, bbg.width - 24f * s, help), how, _val, UnityEngine.Color.white);
            }
            y += band + 8f * s;

            // ----- the totals, and a one-tap fill of every open spot -----
            var ct = _board.Counts;
            var total = UiLayout.Place(UiSchema.WallTotals, new Rect(0, y, w, 96f * s));
            UIKit.DrawPanel(total, P.Deep, ct.Full ? P.Gold : P.Line, UiSchema.WallTotals, 12f, 2f, ct.Full ? 8f : 0f, 0f);
            Fit(new Rect(total.x + 12f * s, total.y + 8f * s, total.width - 170f * s, UIKit.LineH(_big)), _totalText, _big, P.Gold);
            Fit(new Rect(total.x + 12f * s, total.y + 10f * s + UIKit.LineH(_big), total.width - 170f * s, UIKit.LineH(_small)), _totalLine, _small, P.Ink);
            // The meter fraction is Filled/Total and is 0 on an empty wall. It turns gold when the
            // wall is full.
            Plain.Meter(UiLayout.Place(UiSchema.WallBar, new Rect(total.x + 12f * s, total.yMax - 22f * s, total.width - 24f * s, 12f * s)),
                ct.Total > 0 ? (float)ct.Filled / ct.Total : 0f, ct.Full ? P.Gold : Plain.INFO);
            // The button column is 150*s wide on the right; the text lines above stop 170*s short
            // of the edge to leave room for it.
            var fill = new Rect(total.xMax - 150f * s, total.y + 12f * s, 138f * s, 42f * s);
            if (Btn(fill, "AUTO-FILL", UIKit.BtnPri)) AutoFill();
            Fit(new Rect(fill.x, fill.yMax + 2f * s, fill.width, UIKit.LineH(_smallC)), "fills slots for you", _smallC, P.Dim);
            y += total.height + 8f * s;

            // ----- the rewards waiting ------------------------------------
            var ready = _ready;
            var pays = _readyPays;
            string head = _rewardsHead;
            // Pays lines exist only for the first six prizes, so the row count is bounded by both
            // lists as well as by 6.
            int top = Math.Min(6, Math.Min(ready.Count, pays.Count));
            float rewardH = 54f * s;
            string none = _hue.Dim(NONE_READY, P);
            float emptyH = top == 0 ? H(_val, none, w - 24f * s) + 6f * s : 0f;
            // The panel height is a 34*s header plus 58*s per prize row, or the wrapped empty
            // message, plus 6*s. At scale 1 with three prizes that is 34 + 3*58 + 6 = 214.
            float rowsH = 34f * s + top * (rewardH + 4f * s) + emptyH + 6f * s;
            var rewards = UiLayout.Place(UiSchema.WallRewards, new Rect(0, y, w, rowsH));
            UIKit.DrawPanel(rewards, P.Deep, top > 0 ? P.Gold : P.Line, UiSchema.WallRewards, 12f, top > 0 ? 2f : 1.5f, top > 0 ? 6f : 0f, 0f);
            Fit(new Rect(rewards.x + 12f * s, rewards.y + 8f * s, rewards.width - 24f * s, UIKit.LineH(_small)), head, _small, top > 0 ? P.Gold : P.Ink);
            float ry = rewards.y + 30f * s;
            if (top == 0) Label(new Rect(rewards.x + 12f * s, ry, rewards.width - 24f * s, emptyH), none, _val, UnityEngine.Color.white);
            for (int i = 0; i < top; i++)
            {
                var rw = ready[i];
                var row = UiLayout.Place(UiSchema.WallRewardRow, new Rect(rewards.x + 8f * s, ry, rewards.width - 16f * s, rewardH));
                UIKit.DrawPanel(row, P.Surface, A(P.Gold, 0.6f), UiSchema.WallRewardRow, 10f, 1.5f, 0f, 0f);
                float btnW = 102f * s, textW = row.width - (btnW + 22f * s);
                Fit(new Rect(row.x + 10f * s, row.y + 6f * s, textW, UIKit.LineH(_row)), rw.Name, _row, P.Gold);
                Fit(new Rect(row.x + 10f * s, row.y + 8f * s + UIKit.LineH(_row), textW, UIKit.LineH(_small)), pays[i], _small, Plain.GOOD);
                var claim = new Rect(row.xMax - 112f * s, row.y + (row.height - 40f * s) / 2f, 102f * s, 40f * s);
                if (Btn(claim, "CLAIM", UIKit.BtnPri)) Claim(rw);
                // Only the first claim button gets the call-to-action highlight.
                if (i == 0) Plain.Act(claim, 0.8f);
                ry += row.height + 4f * s;
            }
            y += rewards.height + 8f * s;

            // ----- every category -----------------------------------------
            foreach (var c in WallRules.Cats)
                DrawCategory(c, ref y, w, vh, s, P);
        }

        // What this reward pays, said plainly - Bits at their true size, and
        // what the relic multiplier does to them offline.
        private static string PaysLine(WallReward r, int relics)
        {
            var parts = new List<string>();
            if (r.Bits > 0)
            {
                if (_online) parts.Add("+" + r.Bits + " BITS");
                else
                {
                    int bits = WallRules.PaidBits(r.Bits, relics);
                    parts.Add("+" + bits + " BITS" + (bits != r.Bits ? " (x" + WallRules.Multiplier(relics).ToString("0.00", CultureInfo.InvariantCulture) + ")" : ""));
                }
            }
            if (r.Focus > 0) parts.Add((r.Focus > 1 ? r.Focus + " " : "") + "FOCUS");
            if (r.Overclock > 0) parts.Add((r.Overclock > 1 ? r.Overclock + " " : "") + "OVERCLOCK");
            if (r.Plating > 0) parts.Add((r.Plating > 1 ? r.Plating + " " : "") + "PLATING");
            if (r.Cos) parts.Add("A NEW LOOK");
            if (r.Ent) parts.Add("A BUDDY");
            return string.Join("  -  ", parts.ToArray());
        }

        // The prize that just paid, shown once so the collector always knows
        // exactly what they won - the Bits, the pieces and any buddy.
        private static void DrawReward(ref float y, float w, float s, Palette P)
        {
            var lines = _last.Lines();
            float small = UIKit.LineH(_small);
            float h = 64f * s + lines.Count * (small + 2f * s) + 8f * s;
            var ub = UiLayout.Place(UiSchema.WallReward, new Rect(0, y, w, h));
            UIKit.DrawPanel(ub, P.Deep, P.Gold, UiSchema.WallReward, 12f, 2.5f, 8f, 0f);
            Label(new Rect(ub.x + 12f * s, ub.y + 8f * s, ub.width - 80f * s, small), "YOU WON A PRIZE", _small, P.Teal);
            Fit(new Rect(ub.x + 12f * s, ub.y + 24f * s, ub.width - 80f * s, UIKit.LineH(_row) + 4f * s), _last.Name ?? _last.Id, _row, P.Gold);
            if (Btn(new Rect(ub.xMax - 62f * s, ub.y + 10f * s, 52f * s, 32f * s), "OK", UIKit.Btn)) { _last = null; Play("toggle"); }
            float ly = ub.y + 56f * s;
            foreach (var ln in lines)
            {
                Fit(new Rect(ub.x + 16f * s, ly, ub.width - 32f * s, small), "- " + ln, _small, P.Ink);
                ly += small + 2f * s;
            }
            y += ub.height + 8f * s;
        }

        /// <summary>
        /// Draws one group's header band and, if the group is expanded, its hint, its slot grid and
        /// any pending swap panel. The band is painted and tappable only while it is within 4*s of
        /// the view, but y always advances by its height.
        /// </summary>
        private static void DrawCategory(WallCat c, ref float y, float w, float vh, float s, Palette P)
        {
            Color col = CatColor(c);
            bool open = _open.Contains(c.K);
            int done = _board.Counts.DoneOf(c.K), size = _board.Counts.SizeOf(c.K);

            // The group's band: name, progress, count, expander.
            var band = UiLayout.Place(UiSchema.WallCategory, new Rect(0, y, w, 46f * s));
            if (y + band.height >= -4f * s && y <= vh + 4f * s)
            {
                    UIKit.DrawPanel(band, P.Deep, open ? col : A(col, 0.45f), UiSchema.WallCategory, 10f, open ? 2f : 1.5f, 0f, 0f);
                    Fit(new Rect(band.x + 12f * s, band.y + 6f * s, band.width * 0.5f, UIKit.LineH(_row)), c.N, _row, col);
                    float bx = band.x + 12f * s, by = band.yMax - 15f * s;
                    // The meter takes what is left of the band after the 12*s inset, 96*s for the
                    // expander and 64*s for the count.
                    float bar = band.width - 12f * s - 96f * s - 64f * s;
                    Plain.Meter(new Rect(bx, by, bar, 8f * s), size > 0 ? (float)done / size : 0f, done >= size ? P.Gold : col);
                    string cnt;
                    if (!_countOf.TryGetValue(c.K, out cnt)) { cnt = done + " / " + size; _countOf[c.K] = cnt; }
                    Fit(new Rect(bx + bar + 6f * s, band.y + 10f * s, 58f * s, UIKit.LineH(_small) + 6f * s), done >= size ? "DONE" : cnt, _small, done >= size ? P.Gold : P.Ink);
                    // The visible expand/collapse; the whole band is still
                    // tappable.
                    bool hitBtn = Plain.Expander(new Rect(band.xMax - 92f * s, band.y + 8f * s, 84f * s, band.height - 16f * s), open, "SHOW", "HIDE") && !_dragged && !_busy;
                    bool hitRow = Tap(band);
                    if (hitBtn || hitRow)
                    {
                        if (open) _open.Remove(c.K); else _open.Add(c.K);
                        // Collapsing or expanding a group drops its pending swap, so the SWAP/KEEP
                        // panel cannot be left waiting inside a hidden group.
                        if (_confirmKey != null && WallRules.CatOf(_confirmKey) == c) _confirmKey = null;
                        SaveOpen(); Play("toggle");
                    }
            }
            y += band.height + 4f * s;

            if (!open) return;

            string how;
            if (!_hints.TryGetValue(c.K, out how))
            {
                how = PlainHint(c.K) + "  -  tap a ? to fill it";
                _hints[c.K] = how;
            }
            Fit(new Rect(4f * s, y, w - 8f * s, UIKit.LineH(_small)), _hue.Dim(how, P), _small, UnityEngine.Color.white);
            y += UIKit.LineH(_small) + 4f * s;

            // Four slots per row from 330*s of width and three below that. For a 10-value category
            // with four per row, rows = (10 + 3) / 4 = 3.
            int per = w >= 330f * s ? 4 : 3;
            float gap = 5f * s, slotW = (w - (per - 1) * gap) / per;
            // A slot is a badge, a NAME, a rule line and "HELD BY" - the name
            // takes a third row so a long buddy name fits instead of clipping.
            float slotH = Mathf.Max(58f * s, 14f * s + 2f * UIKit.LineH(_small) + UIKit.LineH(_smallC));
            int rows = (c.List.Length + per - 1) / per;
            var slotShow = UiLayout.Place(UiSchema.WallSlot, new Rect(0, 0, slotW, slotH));
            // Any extra height the layout schema gives a slot is added to the row pitch so the
            // rows never overlap.
            float slotUnder = slotShow.height - slotH;
            string[] keys = KeysOf(c), conds = _ups[c.K];
            for (int i = 0; i < c.List.Length; i++)
            {
                int r = i / per, col2 = i % per;
                var slot = new Rect(col2 * (slotW + gap), y + r * (slotH + slotUnder + gap), slotW, slotH);
                // Slots outside the view are skipped, but the grid height below is still taken
                // from the full row count.
                if (slot.yMax < -4f * s || slot.y > vh + 4f * s) continue;
                string key = keys[i], seed = _board.SeedAt(key);
                var drawS = UiLayout.Place(seed != null ? UiSchema.WallSlot : UiSchema.WallSlotHidden, slot);
                if (seed != null)
                {
                    string gr = _board.GradeOf(seed);
                    Color gc = GradeColor(gr);
                    bool swap = _confirmKey == key;
                    UIKit.DrawPanel(drawS, swap ? A(gc, 0.18f) : P.Deep, gc, UiSchema.WallSlot, 9f, swap ? 3f : 2.2f, 0f, 0f);
                    Fit(new Rect(drawS.x + 6f * s, drawS.y + 5f * s, slotW - 12f * s, UIKit.LineH(_small)), conds[i], _small, col);
                    FitRaw(new Rect(drawS.x + 6f * s, drawS.y + 7f * s + UIKit.LineH(_small), slotW - 12f * s, UIKit.LineH(_small)), NameCached(seed), _small, gr == "LOST" ? P.Dim : P.Ink);
                    Fit(new Rect(drawS.x + 6f * s, drawS.y + 9f * s + 2f * UIKit.LineH(_small), slotW - 12f * s, UIKit.LineH(_smallC)), gr, _smallC, gc);
                    // Tapping a filled slot toggles its swap panel. Tapping a different filled
                    // slot moves the single pending swap to that slot.
                    if (Tap(drawS)) { _confirmKey = swap ? null : key; Play("toggle"); }
                }
                else
                {
                    UIKit.DrawPanel(drawS, P.Deep, A(col, 0.35f), UiSchema.WallSlotHidden, 9f, 1.5f, 0f, 0f);
                    Label(new Rect(drawS.x, drawS.y + 4f * s, slotW, slotH * 0.6f), "?", _q, A(col, 0.8f));
                    Fit(new Rect(drawS.x + 4f * s, drawS.yMax - 6f * s - UIKit.LineH(_smallC), slotW - 8f * s, UIKit.LineH(_smallC)), "TAP TO FILL", _smallC, A(col, 0.9f));
                    // An empty slot opens the picker in fill mode for the whole category, not for
                    // this one slot.
                    if (Tap(drawS)) OpenPicker(c.K, null);
                }
            }
            y += rows * (slotH + slotUnder + gap) + 4f * s;

            // An already-claimed slot: tap it, confirm, then pick the
            // replacement off the ordinary buddy grid.
            if (_confirmKey != null && WallRules.CatOf(_confirmKey) == c) DrawReplace(ref y, w, s, P);
            y += 4f * s;
        }

        // ----- swapping a buddy already on the wall --------------------

        private static void DrawReplace(ref float y, float w, float s, Palette P)
        {
            string seed = _board.SeedAt(_confirmKey);
            if (seed == null) { _confirmKey = null; return; }
            if (_replaceFor != _confirmKey || _replaceSeed != seed)
            {
                EntityRow row; bool have = _rows.TryGetValue(seed, out row);
                string gr = _board.GradeOf(seed);
                _replaceFor = _confirmKey; _replaceSeed = seed;
                _replaceHead = WallRules.ValueOf(_confirmKey).ToUpperInvariant() + "  -  HELD BY " + NameCached(seed);
                // The battles and days held are shown only for a seed still in the archive;
                // otherwise the line says it is no longer there.
                _replaceLine = gr + " BADGE" + (have ? "  -  " + BattlesOf(seed) + " battles  -  kept " + DaysHeld(row) + " days" : "  -  no longer in your archive");
            }
            string grade = _board.GradeOf(seed);
            float fH = 96f * s;
            var rep = UiLayout.Place(UiSchema.WallReplace, new Rect(0, y, w, fH));
            UIKit.DrawPanel(rep, P.Deep, GradeColor(grade), UiSchema.WallReplace, 12f, 2f, 6f, 0f);
            FitRaw(new Rect(rep.x + 12f * s, rep.y + 8f * s, rep.width - 24f * s, UIKit.LineH(_row)), _replaceHead, _row, P.Ink);
            Fit(new Rect(rep.x + 12f * s, rep.y + 10f * s + UIKit.LineH(_row), rep.width - 24f * s, UIKit.LineH(_small)), _replaceLine, _small, GradeColor(grade));
            float half = (rep.width - 36f * s) / 2f, by = rep.yMax - 46f * s;
            bool swap = Btn(new Rect(rep.x + 12f * s, by, half, 38f * s), "SWAP BUDDY", UIKit.BtnPri);
            bool keep = Btn(new Rect(rep.x + 24f * s + half, by, half, 38f * s), "KEEP", UIKit.Btn);
            y += rep.height + 6f * s;
            // SWAP opens the picker locked to this slot key, and OpenPicker clears the pending
            // swap.
            if (swap) { OpenPicker(WallRules.CatOf(_confirmKey).K, _confirmKey); return; }
            if (keep) { _confirmKey = null; Play("back"); }
        }

        // ----- the buddy grid -----------------------------------------

        static void OpenPicker(string cat, string fixedKey)
        {
            _pickCat = cat; _pickKey = fixedKey; _confirmKey = null;
            _wallScroll = _scroll; _scroll = 0; _contentH = 0;
            BuildPick(); Play("toggle");
        }

        /// <summary>
        /// Restores the wall's saved scroll. It clears the picker rows, which BuildPick rebuilds on
        /// the next open.
        /// </summary>
        private static void ClosePicker(bool sound)
        {
            _pickCat = null; _pickKey = null; _pick.Clear();
            _scroll = _wallScroll; _contentH = 0;
            if (sound) Play("back");
        }

        /// <summary>
        /// Rebuilds the picker rows for the current category and drops the picker if the category
        /// no longer resolves. Every archived buddy gets a row, and a buddy whose entity fails to
        /// generate keeps Here at 0. The final order puts the rows with Here &gt; 0 first and the
        /// rest after, each group keeping the archive's newest-first order.
        /// </summary>
        private static void BuildPick()
        {
            _pick.Clear();
            var cat = WallRules.Of(_pickCat);
            if (cat == null) { _pickCat = null; return; }
            // Which value a swap is about: only a buddy carrying IT can hold the slot.
            string want = _pickKey != null ? WallRules.ValueOf(_pickKey) : null;
            _pickIntro = want != null
                ? "Choose the buddy to hold " + want.ToUpperInvariant() + " (" + cat.N + ") - only a buddy that has it can."
                : "Pick a buddy - it fills every empty " + cat.N + " slot it matches, and every empty slot it matches in the other groups. It stays in your archive.";
            var all = new List<PickRow>(_all.Count); long now = NowMs();
            string onSlot = _pickKey != null ? _board.SeedAt(_pickKey) : null;
            foreach (var r in _all)
            {
                var e = Ent(r.Id);
                PickRow p = new PickRow { Row = r };
                if (e != null)
                {
                    if (want != null)
                    {
                        // Swap mode is a yes/no check. The buddy must carry the wanted value and
                        // must not already be the one on the slot, and All stays 0 so no wall-wide
                        // gain is shown.
                        p.Here = WallRules.ValuesOf(cat, e).Contains(want) && r.Id != onSlot ? 1 : 0;
                    }
                    else
                    {
                        // Fill mode counts this category's values for the buddy whose slots are
                        // still empty, e.g. a buddy with three values, one already placed, gets
                        // Here = 2.
                        foreach (var v in WallRules.ValuesOf(cat, e))
                            if (_board.SeedAt(WallRules.SlotKey(cat, v)) == null) p.Here++;
                        p.All = WallRules.Gain(_board.Slots, r.Id, null);   // every slot on the wall this buddy would fill
                    }
                }
                int battles = BattlesOf(r.Id);
                p.Name = BuddyName.Upper(r.Name ?? "?", r.Id);
                p.Line = battles + " battles  -  kept " + DaysHeld(r) + " days  -  "
                    + WallRules.GradeOf(true, r.AddedAt, battles, now)
                    + (want == null && p.All > p.Here ? "  -  +" + p.All + " in all" : "");
                // In swap mode the current holder is tagged "IN THE SLOT" rather than "DOESN'T
                // HAVE IT". In fill mode the tag is "+N NEW" or "NOTHING NEW".
                p.Tag = want != null ? (p.Here > 0 ? "HAS IT" : onSlot == r.Id ? "IN THE SLOT" : "DOESN'T HAVE IT")
                                     : (p.Here > 0 ? "+" + p.Here + " NEW" : "NOTHING NEW");
                all.Add(p);
            }
            _pick.AddRange(all.Where(p => p.Here > 0));
            _pick.AddRange(all.Where(p => p.Here == 0));
        }

        private static void DrawPicker(ref float y, float w, float vh, float s, Palette P)
        {
            if (WallRules.Of(_pickCat) == null) { ClosePicker(false); return; }
            if (Btn(new Rect(0, y, 200f * s, 38f * s), "< BACK TO THE WALL", UIKit.Btn)) { ClosePicker(true); return; }
            y += 46f * s;

            string inText = _hue.Dim(_pickIntro, P);
            float inH = H(_val, inText, w - 8f * s);
            Label(new Rect(4f * s, y, w - 8f * s, inH), inText, _val, UnityEngine.Color.white);
            y += inH + 8f * s;
            // Every archived buddy gets a row, so this empty state appears only when the archive
            // itself is empty.
            if (_pick.Count == 0)
            {
                var none = UiLayout.Place(UiSchema.WallPickNone, new Rect(0, y, w, 44f * s));
                UIKit.DrawPanel(none, P.Deep, P.Line, UiSchema.WallPickNone, 12f, 1.5f, 0f, 0f);
                Fit(new Rect(none.x + 12f * s, none.y + 13f * s, none.width - 24f * s, UIKit.LineH(_small)), "No buddies in your archive yet - recover one first.", _small, P.Dim);
                y += none.height + 6f * s;
                return;
            }
            float rowH = 56f * s;
            foreach (var p in _pick)
            {
                var row = UiLayout.Place(UiSchema.WallPickRow, new Rect(0, y, w, rowH));
                // Rows outside the view are skipped but still advance y by their placed height, so
                // the measured content height stays correct.
                if (y + rowH < -4f * s || y > vh + 4f * s) { y += row.height + 4f * s; continue; }
                bool use = p.Here > 0; Color rc = ArchiveTheme.Rarity(p.Row.Rarity);
                UIKit.DrawPanel(row, P.Deep, use ? A(P.Teal, 0.7f) : P.Line, UiSchema.WallPickRow, 10f, use ? 1.8f : 1f, 0f, 0f);
                float nw = row.width - 130f * s;
                FitRaw(new Rect(row.x + 12f * s, row.y + 6f * s, nw, UIKit.LineH(_row)), p.Name, _row, use ? rc : A(rc, 0.45f));
                Fit(new Rect(row.x + 12f * s, row.y + 8f * s + UIKit.LineH(_row), nw, UIKit.LineH(_small)), p.Line, _small, use ? P.Dim : A(P.Dim, 0.6f));
                Fit(new Rect(row.xMax - 118f * s, row.y + 17f * s, 106f * s, UIKit.LineH(_row)), p.Tag, _row, use ? Plain.GOOD : P.Dim);
                // Non-matching rows are still tappable, and Pick answers those taps with an error
                // toast.
                if (Tap(row)) Pick(p);
                y += row.height + 4f * s;
            }
        }

        /// <summary>
        /// In swap mode the store's WallReplace returns null on success or a reason to show. In
        /// fill mode WallAssign returns the slot keys it filled. The toast names up to three
        /// values: five filled show three names and then "  +2 MORE". On success the picker closes
        /// and After re-snapshots; on failure the picker stays open.
        /// </summary>
        private static void Pick(PickRow p)
        {
            var cat = WallRules.Of(_pickCat);
            if (cat == null) return;
            if (_pickKey != null)
            {
                string why = _store.WallReplace(_pickKey, p.Row.Id);
                if (why == null)
                {
                    Play("confirm"); Haptics.Buzz(14);
                    Toast("SWAPPED  -  " + BuddyName.Upper(p.Row.Name ?? "?", p.Row.Id) + " HOLDS " + WallRules.ValueOf(_pickKey).ToUpperInvariant(), false);
                    ClosePicker(false); After(); return;
                }
                Play("error"); Toast(why.ToUpperInvariant(), true); return;    // not a buddy for the slot
            }
            var filled = _store.WallAssign(p.Row.Id);
            if (filled.Count > 0)
            {
                Play("confirm"); Haptics.Buzz(14);
                Toast("FILLED  -  " + string.Join(", ", filled.Take(3).Select(k => WallRules.ValueOf(k)).ToArray()).ToUpperInvariant()
                    + (filled.Count > 3 ? "  +" + (filled.Count - 3) + " MORE" : ""), false);
                ClosePicker(false); After();
            }
            else { Play("error"); Toast("NOTHING NEW IN " + cat.N + " - TRY ANOTHER BUDDY", true); }
        }

        // The whole wall in one tap - every empty slot any archived buddy
        // will fill, the others left alone.
        private static void AutoFill()
        {
            int n = _store.WallAutoFill(NowMs());
            if (n > 0)
            {
                Play("confirm"); Haptics.Buzz(14);
                Toast(n + " SLOT" + (n == 1 ? "" : "S") + " FILLED", false);
                _confirmKey = null; After();
            }
            else { Play("toggle"); Toast("NO NEW SLOTS TO FILL RIGHT NOW", false); }
        }

        // ----- claiming a reward --------------------------------------

        // With the ledger online the claim goes through the Nexus; otherwise
        // it is claimed locally.
        private static void Claim(WallReward r)
        {
            if (_store.ServerLedger) { ClaimOnline(r); return; }
            Done(_store.WallClaim(r.Id, NowMs()));
        }

        // Shows the prize that was paid, or why the claim failed.
        private static void Done(WallClaimResult res)
        {
            if (res.Why == null)
            {
                _last = res;
                if (!res.Already && res.Bits > 0) Jackpot.Burst(res.Bits, Math.Max(0, res.Balance - res.Bits), 1);
                else Play("coins");   // a prize with nothing to count up still confirms
                Haptics.Buzz(16);
                Toast((res.Name ?? res.Id) + (res.Already ? "  -  ALREADY CLAIMED ON ANOTHER PHONE" : "  -  COLLECTED"), false);
                _scroll = 0; After();
            }
            else { Play("error"); Toast(res.Why.ToUpperInvariant(), true); }
        }

        /// <summary>
        /// Runs in this order: a local pre-check that gives a refusal reason or the Bits amount,
        /// the busy guard, the Nexus readiness check, and then _busy for the whole await. The local
        /// check runs even on a repeated tap, so a refusal is reported before the busy guard is
        /// reached.
        /// </summary>
        private static async void ClaimOnline(WallReward r)
        {
            int bits;
            string held = _store.WallClaimable(r.Id, NowMs(), out bits);
            if (held != null) { Play("error"); Toast(held.ToUpperInvariant(), true); return; }
            if (_busy) return;                          // a second tap while answering - ignored, not punished
            if (!Nexus.Ready) { Play("error"); Toast(Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED - claims wait for it", true); return; }
            _busy = true;
            try
            {
                // The claim is awaited before anything is written to the store. If it throws, the
                // catches below leave the local ledger untouched.
                var paid = await Nexus.Claim("wall", r.Id, bits);
                if (_store == null) return;             // left the mode while answering
                // A seed is passed on only when the server minted a buddy. The archive flag is set
                // only for a server seed that is not minted, not already claimed and not yet in
                // the local archive.
                string seed = paid.Minted ? paid.Seed : null;
                bool archive = !paid.Minted && !string.IsNullOrEmpty(paid.Seed) && _store.Get(paid.Seed) == null
                               && !paid.Already;
                Done(_store.WallClaim(r.Id, paid, paid.Piece, seed, archive));
            }
            catch (NexusException e) { Play("error"); Toast(e.Say(), true); }
            catch (Exception e) { Debug.LogError("[WALL] claim: " + e); Play("error"); Toast("THE WALL HIT A SNAG - " + J.Ascii(e.Message, 60).ToUpperInvariant(), true); }
            finally { _busy = false; }
        }
    }
}
