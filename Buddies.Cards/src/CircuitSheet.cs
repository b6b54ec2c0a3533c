/*
 * A static, immediate-mode sheet with four pages (Signal, Commend, Sortie, Replays) over one
 * ArchiveStore. Show stores the archive, picks a tab and calls Snapshot, which re-reads the store
 * into caches and pre-formatted strings through BuildViews, Retint and BuildSignalView. Draw runs
 * on every GUI event and lays out the backdrop, header, tabs, a drag-and-fling scroller and the
 * active page, which only reads those caches. Each claim or dispatch takes one of two paths.
 * Without a server ledger the store acts at once; with one, an async Nexus call goes first, the
 * store records the answer, and _claiming plus archive and account slot checks guard the await.
 * ReadServerFacts loads the server's counters into store.FactsOverride one read at a time, and
 * AfterClaim re-runs Snapshot and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Buddies.Data.Circuit;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.UI;
using Buddies.Scan;
using Buddies.Net;
using Buddies.Core;
using Buddies.Body;
using Buddies.UI.Kit;

namespace Buddies.Cards
{
    /// <summary>THE CIRCUIT: one screen, four pages. Signal - the daily signal's streak/best and today's three signal tasks.
    /// Commend - Lifetime Commendations: all-time rows that name what they unlock. Sortie - send three owned buddies to a band
    /// for fixed hours, then claim the debrief. Replays - watch your last fights again.</summary>
    public static class CircuitSheet
    {
        /// <summary>
        /// Tab keys. Their order in TABS also indexes TAB_LBL, PERF_LBL and TAB_TGT. Commend and
        /// Sortie double as the kind string that the online claims send to Nexus.Claim and
        /// Guide.Mark.
        /// </summary>
        public const string Signal = "signal";
        public const string Commend = "commend";
        public const string Sortie = "sortie";
        public const string Replays = "replays";

        /// <summary>
        /// Host hooks. Play calls Sound and swallows its exceptions. Changed fires from Hide, after
        /// every claim and after server facts are applied to the visible archive.
        /// </summary>
        public static System.Action<string> Sound;
        public static System.Action Changed;
        public static string Tab { get { return _tab; } }
        /// <summary>
        /// Visibility is read and written through Modal under key 16 rather than a field. Paths
        /// that set it false directly (MARKET, WATCH) do not go through Hide, so they skip its
        /// Guide mark and Changed call.
        /// </summary>
        public static bool Visible { get => Modal.IsOpen(16); private set => Modal.Set(16, value); }
        /// <summary>True once the panel's enter animation (0.22s) has settled.</summary>
        public static bool Covering => Visible && Time.unscaledTime - _shownAt > 0.3f;
        private static ArchiveStore _store;
        private static string _tab = Signal;
        private static float _shownAt;
        /// <summary>
        /// _scroll is the page offset in pixels. _contentH is the content height measured at the
        /// end of the previous draw pass, reset to 0 on open and on every tab switch.
        /// </summary>
        private static float _scroll, _contentH;
        /// <summary>
        /// _press is where the current press began. _dragged turns true once the pointer moves more
        /// than 10*s from it, and Btn then ignores clicks for the rest of that press.
        /// </summary>
        private static Vector2 _press;
        private static bool _pressing, _dragged;
        private static float _lastY;
        /// <summary>
        /// The toast text, its start time and whether it is drawn in the error colour; Draw hides
        /// it once _toastSec has elapsed.
        /// </summary>
        private static string _toast;
        private static float _toastAt;
        private static bool _toastBad;
        /// <summary>
        /// Cache key (text, width, font size) for the toast's measured wrap and height, so the text
        /// is measured once rather than every event.
        /// </summary>
        private static string _toastFor;
        private static float _toastH;
        private static bool _toastWrap;
        /// <summary>Time-on-screen for the current toast - scales with the text's length, capped.</summary>
        private static float _toastSec = 2.6f;
        /// <summary>
        /// Maps the current tab to its PERF_LBL entry by position in TABS, falling back to
        /// "circuit" when _tab is not one of the four keys.
        /// </summary>
        public static string PerfLabel { get { int i = System.Array.IndexOf(TABS, _tab); return i < 0 ? "circuit" : PERF_LBL[i]; } }

        /// <summary>
        /// Values read from the store by Snapshot. _tokens and _badgeOn feed the daily reward maths
        /// in BuildSignalView, and _spliceUsed drives the missed-day pass line.
        /// </summary>
        private static TasksToday _tasks;
        private static CircuitFacts _facts;
        private static SortieRow _sortie;
        private static int _bits, _streak, _best, _tokens;
        private static bool _collected, _spliceUsed, _badgeOn;
        /// <summary>
        /// _hasDebrief/_deb/_debFam hold the last claimed sortie's debrief for the Sortie page.
        /// Show clears the flag, so a debrief lasts only until the sheet is reopened.
        /// </summary>
        private static bool _hasDebrief;
        private static SortieDebrief _deb;
        private static string _debFam;
        /// <summary>
        /// Set by every async online claim or dispatch before its await and cleared in its finally.
        /// NexusReady refuses a new server claim while it is set.
        /// </summary>
        private static bool _claiming;
        private static bool _factsBusy, _factsAgain;   // one server facts read in flight; a request during it asks for one more pass

        // The caches.
        private static readonly List<Commendation> _rows = new List<Commendation>(80);
        /// <summary>
        /// Commendation ids split by state during Snapshot. _readyIds also drives the Commend tab's
        /// dot and header colour.
        /// </summary>
        private static readonly HashSet<string> _claimedIds = new HashSet<string>();
        private static readonly HashSet<string> _readyIds = new HashSet<string>();
        /// <summary>
        /// Sortie history and stored battles. Snapshot replaces these lists with the store's
        /// latest, capped at ArchiveStore.SortieLogKeep and ReplaysKeep.
        /// </summary>
        private static List<SortieRow> _log = new List<SortieRow>();
        private static List<BattleRow> _replays = new List<BattleRow>();
        /// <summary>
        /// The rival name of each replay, index-aligned with _replays; BuildViews reads it by the
        /// same index.
        /// </summary>
        private static readonly List<string> _replayWho = new List<string>();
        /// <summary>
        /// Every owned buddy, newest first by AddedAt; used for the roster, NameOf and pruning the
        /// squad pick. Release swaps in empty collections rather than clearing shared ones.
        /// </summary>
        private static List<EntityRow> _all = new List<EntityRow>();
        private static Dictionary<string, BattleRecRow> _recs = new Dictionary<string, BattleRecRow>();
        /// <summary>
        /// Seed-to-family memo for FamOf. Failed derivations are stored as null too, so a bad seed
        /// is not re-derived every frame.
        /// </summary>
        private static readonly Dictionary<string, string> _fam = new Dictionary<string, string>();
        private static float _toastW = -1f;
        private static int _toastF = -1;
        /// <summary>
        /// _keep remembers a scroll offset per tab and restores it on open or tab switch; _fling
        /// carries release inertia.
        /// </summary>
        private static readonly ScrollKeep _keep = new ScrollKeep();
        private static readonly Fling _fling = new Fling();

        // The picker: _pick holds the squad's ORDER as taken; _pickFam/_pickHrs the chosen band and duration (0..3 / 0..2 - the durations index Sorties.Hours).
        private static readonly List<string> _pick = new List<string>(3);
        /// <summary>
        /// _pickFam is -1 until a band is tapped. _pickHrs starts at 1, the middle of the three
        /// durations.
        /// </summary>
        private static int _pickFam = -1, _pickHrs = 1;

        /// <summary>
        /// Both intros are tinted through _hue each draw rather than frozen, then measured and
        /// wrapped to the page width.
        /// </summary>
        private const string SORTIE_INTRO = "Send three buddies exploring for a few hours. Buddies from that kind of place (*) find more. While away they cannot battle - and they cannot be called back early.";
        private const string REPLAY_INTRO = "Watch your last battles again, move for move. Nothing is won or lost.";

        /// <summary>
        /// Memo for the dimmed intro and empty-state texts on the Sortie and Replays pages.
        /// </summary>
        private static readonly TintMemo _hue = new TintMemo();

        // Formatted strings - snapshot once on open, re-read on Refresh.
        private static string _bitsText = "0";
        /// <summary>
        /// The Signal page's words, all written by BuildSignalView except _sigAll, which Retint
        /// writes from the task states.
        /// </summary>
        private static string _sigSeason = "", _sigTitle = "", _sigFeat = "", _sigCat = "", _sigDay = "", _sigBest = "", _sigToday = "", _sigNext = "", _sigSplice = "", _sigAll = "";
        /// <summary>
        /// Shown beside the DEBRIEFS header; the 8 is display text only and does not itself cap the
        /// log.
        /// </summary>
        private static readonly string _logNote = "the last " + 8;
        private static int _sigUtcDay = -1;   // refreshed at open and when now crosses UTC midnight
        private static readonly List<TaskView> _taskViews = new List<TaskView>(3);
        private static readonly List<LogView> _logViews = new List<LogView>();
        private static readonly List<ReplayView> _replayViews = new List<ReplayView>();
        /// <summary>
        /// The debrief card's header, payout and bullet lines, set by SetDebrief.
        /// </summary>
        private static string _debHead = "", _debPay = "";
        private static string[] _debLines = new string[0];
        /// <summary>
        /// The away card's squad lines and title, rebuilt by BuildViews. The countdown text is
        /// re-formatted by DrawAway only when the minute changes.
        /// </summary>
        private static readonly List<AwaySeed> _awaySeeds = new List<AwaySeed>();
        private static string _awayTitle = "", _awayLeft = "";
        /// <summary>
        /// long.MinValue can never equal a real minute count, so the first DrawAway pass always
        /// formats the countdown.
        /// </summary>
        private static long _awayLeftMin = long.MinValue;
        /// <summary>
        /// Packed pick state the odds strings were built for (see DrawDispatch). -1 never matches a
        /// real key, so a rebuild is forced.
        /// </summary>
        private static int _oddsKey = -1;
        private static string _oddsA = "", _oddsB = "", _oddsBtn = "";
        private static Palette _hueFor;        // the palette the frozen words were tinted for; null on a fresh sheet
        /// <summary>
        /// Per-row display data for the Commend page, rebuilt by Snapshot in _rows order.
        /// </summary>
        private static readonly List<CmRow> _cmRows = new List<CmRow>();
        private static string _cmHead = "", _cmWait = "";

        /// <summary>Per-row copy that names what a commendation UNLOCKS - the kind before the colon of its {what:id} payload.</summary>
        private static string UnlockText(string unlock)
        {
            // Null or empty payload yields null, and the row then reserves no unlock line. With
            // "badge:k9" the kind before the colon gives "UNLOCKS A BADGE - kept for the market";
            // a payload with no colon, or one starting with a colon, is uppercased whole.
            if (string.IsNullOrEmpty(unlock)) return null;
            int colon = unlock.IndexOf(':');
            string what = colon > 0 ? unlock.Substring(0, colon) : unlock;
            return "UNLOCKS A " + what.ToUpperInvariant() + " - kept for the market";
        }

        // The row carries its pre-measured words.
        private sealed class CmRow { public Commendation C; public bool Claimed, Ready, Prog; public string Name, Unlock, Btn, Bits, ProgText; public float ProgFrac; public float H = -1f, HW = -1f; public int HF = -1; public float DescH; public string DescR; public Palette HueP;
        }

        private static readonly GUIContent _gc = new GUIContent();

        /// <summary>
        /// The scale product and UiLayout.Version the styles were last built for; Styles rebuilds
        /// only when either changes.
        /// </summary>
        private static float _styled = -1f; private static int _styledV = -1;
        private static int _claimFrame = -1;   // claim-button targeting: one claim frame, one carve
        /// <summary>
        /// One signal task's display data, built by Retint. Index is the task's position sent to
        /// the store and server on claim; Kind is passed to Guide.Mark.
        /// </summary>
        private sealed class TaskView { public string Label, Prog, Btn, Plus, Kind; public bool Claimed, Ready; public float Frac; public int Index; /// <summary>Measured wrap height, its width and font size.</summary>
            public float H = -1f, HW = -1f; public int HF = -1; }
        /// <summary>
        /// One sortie log row: a tier-coloured headline, the first line of its log, its band colour
        /// and a lazily formatted claim age.
        /// </summary>
        private sealed class LogView { public string Head, First, Tier; public Color FamCol; public AgoText When; }
        /// <summary>A formatted age that re-formats at most once a minute.</summary>
        private sealed class AgoText { public long At; public long Min = long.MinValue; public string Text = ""; public string Get(long now)
            { long m = now / 60000; if (m != Min) { Min = m; Text = Ago(At); } return Text; } }
        /// <summary>
        /// One replay row. L1 and L2 are fixed at BuildViews; Third appends Extra to the age and
        /// re-formats only when the minute of now changes. Kind is 0 for won, 1 for lost or
        /// forfeit, 2 otherwise.
        /// </summary>
        private sealed class ReplayView { public string L1, L2, Extra; public long At; public int Kind; public long Min = long.MinValue; public string L3 = "";
            public string Third(long now) { long m = now / 60000; if (m != Min) { Min = m; L3 = Ago(At) + Extra; } return L3; } }
        /// <summary>
        /// One member of the away squad: its name, its family text (starred when it matches the
        /// sortie's band), whether it matches, and its family colour.
        /// </summary>
        private sealed class AwaySeed { public string Name, FamText; public bool Match; public Color FamCol; }
        /// <summary>
        /// Cached roster words per buddy id. RestMin -1 and a null Rest force the first countdown
        /// format.
        /// </summary>
        private sealed class SqText { public string Name, Line, Fam, FamPlain, FamStar, Rest; public long RestMin = -1; }
        /// <summary>
        /// Duration chip labels, index-aligned with Sorties.Hours and _pickHrs, built once when the
        /// class initialises.
        /// </summary>
        private static readonly string[] HRS_LBL = new[] { Sorties.Hours[0] + "H", Sorties.Hours[1] + "H", Sorties.Hours[2] + "H" };
        private static readonly Dictionary<string, SqText> _sqText = new Dictionary<string, SqText>();
        private static Color[] _famCols;   // [Sorties.FamCol.Length], lazy

        /// <summary>
        /// Parallel arrays: position i is the same tab in each, and Draw's tab loop assumes exactly
        /// four.
        /// </summary>
        private static readonly string[] TABS = { Signal, Commend, Sortie, Replays };
        private static readonly string[] TAB_LBL = { "SIGNAL", "COMMEND", "SORTIE", "REPLAYS" };
        private static readonly string[] PERF_LBL = { "circuit/signal", "circuit/commend", "circuit/sortie", "circuit/replays" };
        private static readonly string[] TAB_TGT = { "circuit.tab.signal", "circuit.tab.commend", "circuit.tab.sortie", "circuit.tab.replays" };

        /// <summary>
        /// A null store is ignored and the sheet stays as it was. An unknown tab key opens Signal.
        /// </summary>
        public static void Show(ArchiveStore store, string tab)
        {
            if (store == null) return;
            _store = store;
            _tab = Array.IndexOf(TABS, tab) >= 0 ? tab : Signal;
            // Reopening restores the tab's remembered scroll, drops any stale debrief and toast,
            // and stops leftover fling motion before the first frame.
            Visible = true; _shownAt = Time.unscaledTime; _contentH = 0; _scroll = _keep.Recall(_tab); _hasDebrief = false; _toast = null; _fling.Stop();   // re-opening puts the rows you left back under your thumb
            // Snapshot runs before the log line so the counts logged are the store's current ones.
            Snapshot();
            Haptics.Buzz(8);
            Debug.Log("[CIRCUIT] open " + _tab + ": tasks " + (_tasks == null ? 0 : _tasks.Tasks.Count(t => t.Done && !t.Claimed)) + " ready, commendations " + _readyIds.Count + " ready / " + _claimedIds.Count + " claimed, sortie " + (_sortie == null ? "none" : _sortie.Fam) + ", replays " + _replays.Count);
            // Fire-and-forget: Show returns before the server answers, and an applied result
            // re-runs Snapshot if the sheet is still open on the same archive.
            ReadServerFacts();
            Guide.Mark("circuit.open", _tab);
        }

        public static void Hide()
        {
            // Guarded by Visible, so closing an already hidden sheet raises neither the Guide mark
            // nor Changed.
            if (Visible) { Visible = false; Guide.Mark("circuit.close"); if (Changed != null) Changed(); }
        }

        public static void Refresh()
        {
            // Ignored while hidden or released; otherwise the same re-read and server refresh as
            // Show, without resetting tab or scroll.
            if (Visible && _store != null) { Snapshot(); ReadServerFacts(); }   // after any archive mutation while open
        }

        public static void Release()
        { Visible = false; _store = null; _all = new List<EntityRow>(); _recs = new Dictionary<string, BattleRecRow>(); }

        /// <summary>
        /// Host sound failures are swallowed so a broken hook cannot abort a draw or a claim
        /// midway.
        /// </summary>
        private static void Play(string k) { if (Sound != null) { try { Sound(k); } catch { } } }
        /// <summary>
        /// A null text counts as length 0 for the duration; see _toastSec for the worked timings.
        /// </summary>
        private static void Toast(string t, bool bad = false) { _toast = t; _toastAt = Time.unscaledTime; _toastBad = bad; _toastSec = 2.6f + Mathf.Clamp(((t ?? "").Length - 40) * 0.05f, 0f, 2.4f); }
        /// <summary>
        /// Unix milliseconds in UTC; every EndsAt, RestUntil, At and ClaimedAt comparison in this
        /// class uses this unit.
        /// </summary>
        private static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>Any claim live right now - stored tasks done and unclaimed, a sortie back (claimable), or a commendation ready.</summary>
        public static bool AnyReady(ArchiveStore store)
        {
            if (store == null) return false;
            try
            {
                // Uses local time, as Snapshot does, so the badge and the Signal page agree on
                // which day's tasks count.
                foreach (TaskState t in store.Tasks(DateTime.Now).Tasks) if (t.Done && !t.Claimed) return true;
                SortieRow s = store.ActiveSortie();
                // A sortie counts as back at EndsAt exactly, the same test as the Sortie tab's dot
                // and DrawAway.
                if (s != null && NowMs() >= s.EndsAt) return true;
                CircuitFacts f = store.Facts();
                foreach (Commendation c in Commendations.All) if (Commendations.Ready(c, f) && !store.CommendationClaimed(c.Id)) return true;
            }
            catch (Exception e) { Debug.LogError("[CIRCUIT] badge: " + e.Message); }
            return false;
        }

        // --- snapshot: re-read the archive and rebuild every cache -

        private static void Snapshot()
        {
            try
            {
                // One timestamp for all the day-keyed reads, so tasks, collection state and the
                // splice month cannot straddle midnight within one snapshot.
                DateTime now = DateTime.Now;
                _bits = _store.Bits;
                _tasks = _store.Tasks(now);
                _streak = _store.SignalStreak; _best = _store.SignalBest;
                _collected = _store.SignalCollected(now);
                // The pref holds the month key of the last splice use; equal to this month's key
                // means the pass is spent.
                _spliceUsed = _store.Pref("daily_splice", "") == LocalDays.Month(now);
                _tokens = _store.TokenPiecesOwned(); _badgeOn = _store.Equipped("badge").Length > 0;
                _facts = _store.Facts();
                // All three are cleared before the loop, so a failure partway leaves partial
                // caches rather than stale duplicates.
                _rows.Clear(); _claimedIds.Clear(); _readyIds.Clear();
                // Lifetime Commendations: ready rows first, then the open ones most-complete first, claimed rows last.
                var open = new List<KeyValuePair<double, Commendation>>();
                var done = new List<Commendation>();
                foreach (Commendation c in Commendations.All)
                {
                    // Claimed is tested before ready, so a claimed commendation whose bar is still
                    // met goes to the claimed tail and never shows a button.
                    if (_store.CommendationClaimed(c.Id)) { _claimedIds.Add(c.Id); done.Add(c); continue; }
                    if (Commendations.Ready(c, _facts)) { _readyIds.Add(c.Id); _rows.Add(c); continue; }
                    // For example, rows at 0.75, 0.2 and 0.75 come out 0.75, 0.75, 0.2, the two
                    // ties keeping their catalogue order.
                    open.Add(new KeyValuePair<double, Commendation>(Frac(c), c));   // Frac scored ONCE per row per snapshot
                }
                _rows.AddRange(open.OrderByDescending(p => p.Key).Select(p => p.Value));
                _rows.AddRange(done);
                _cmRows.Clear();
                foreach (Commendation c in _rows)
                {
                    // Only unclaimed, not-yet-ready rows with a positive Need get a progress bar.
                    // A throwing Have reads as 0 rather than failing the snapshot.
                    bool cd = _claimedIds.Contains(c.Id), ry = _readyIds.Contains(c.Id);
                    bool prog = c.Need > 0 && !cd && !ry;
                    int have = 0;
                    if (prog) try { have = c.Have(_facts); } catch { have = 0; }
                    // With have 7 and Need 10 the text is "7 / 10" and the fraction 0.7. The text
                    // caps have at Need, while Bar clamps the fraction when drawing.
                    _cmRows.Add(new CmRow { C = c, Claimed = cd, Ready = ry, Prog = prog,
                        Name = c.Name + (c.Novelty ? "  *" : ""),
                        Unlock = UnlockText(c.Unlock),
                        Btn = "CLAIM +" + c.Bits, Bits = "+" + c.Bits,
                        ProgText = Math.Min(have, c.Need) + " / " + c.Need,
                        ProgFrac = prog ? (float)have / c.Need : 0f });   // ONCE per row, never per frame
                }
                // For example, 12 claimed of 40 with 2 ready gives "12 / 40 CLAIMED   -   2 READY
                // TO CLAIM"; the suffix is omitted when nothing is ready.
                _cmHead = _claimedIds.Count + " / " + Commendations.All.Count + " CLAIMED" + (_readyIds.Count > 0 ? "   -   " + _readyIds.Count + " READY TO CLAIM" : "");
                // The line under the Commend header, read from Commendations.WaitingLine on each
                // snapshot.
                _cmWait = Commendations.WaitingLine;
                // Sortie state, history and replays are replaced wholesale from the store on every
                // snapshot.
                _sortie = _store.ActiveSortie();
                _log = _store.SortieLog(ArchiveStore.SortieLogKeep);
                _replays = _store.Replays(ArchiveStore.ReplaysKeep);
                // Filled in the same order as _replays so BuildViews can read the rival by row
                // index.
                _replayWho.Clear(); foreach (BattleRow b in _replays) _replayWho.Add(Words.Shown(BuddyName.Rival(b, "?")).ToUpperInvariant());
                _all = _store.All().OrderByDescending(r => r.AddedAt).ToList();   // every buddy you own, most recent first
                _recs = _store.BattleRecs();
                // Buddies no longer in the archive drop out of the squad pick; the picks that
                // remain keep their order.
                _pick.RemoveAll(id => !_all.Any(r => r.Id == id));   // a released/traded buddy leaves the squad
                _bitsText = _bits.ToString(CultureInfo.InvariantCulture);
                // The Signal tab's dot: true when any task is done but unclaimed.
                _dotSignal = false;
                if (_tasks != null) foreach (TaskState t in _tasks.Tasks) if (t.Done && !t.Claimed) { _dotSignal = true; break; }
                // Views are built against the current palette; Draw re-tints later if the palette
                // object changes.
                BuildViews(ArchiveTheme.P);
            }
            catch (Exception e) { Debug.LogError("[CIRCUIT] snapshot: " + e); Toast("THE CIRCUIT COULD NOT READ THE ARCHIVE", true); }
        }

        /// <summary>
        /// Whole days since DateTime's tick epoch. Used only to detect that the UTC day changed
        /// since BuildSignalView last ran.
        /// </summary>
        private static int UtcDay(DateTime utc) { return (int)(utc.Ticks / TimeSpan.TicksPerDay); }

        /// <summary>
        /// Written in Snapshot from the task states and read in Draw's tab loop.
        /// </summary>
        private static bool _dotSignal;   // any signal task claimable - the tab's gold dot
        /// <summary>
        /// Built by Styles; each is a copy of a UIKit base style with its own alignment, wrap and
        /// scaled font size.
        /// </summary>
        private static GUIStyle _head, _row, _rowW, _val, _small, _smallC, _big, _bigC, _huge;
        private static Color _sigCol;
        private static bool _sigCollected, _sigSpliceUsed;

        /// <summary>
        /// Rebuilds every page's frozen words from the snapshot caches in one pass.
        /// </summary>
        private static void BuildViews(Palette P)
        {
            // The Signal text comes first; Retint then rebuilds the task views and _sigAll for the
            // palette.
            BuildSignalView();
            Retint(P);
            _logViews.Clear();
            foreach (SortieRow s in _log)
                _logViews.Add(new LogView { Head = (s.Tier ?? "?") + "  +" + s.Bits + "  -  " + s.Fam + " " + s.Hrs + "H",
                    First = (s.Log ?? "").Split('\n')[0], Tier = s.Tier, FamCol = FamColor(s.Fam), When = new AgoText { At = s.ClaimedAt } });
            // The replay rows' words land ONCE; only the age re-formats, at most once a minute.
            _replayViews.Clear();
            for (int i = 0; i < _replays.Count; i++)
            {
                BattleRow b = _replays[i];
                // "forfeit" counts as a loss for colour and kind; any other result, such as a
                // draw, gets kind 2.
                bool won = b.Result == "won", lost = b.Result == "lost" || b.Result == "forfeit";
                string who = i < _replayWho.Count ? _replayWho[i] : "?";
                // The "+25%" tag appears only on won battles with a positive Season; the age part
                // is left to Third.
                _replayViews.Add(new ReplayView { At = b.At,
                    Kind = won ? 0 : lost ? 1 : 2,
                    L1 = (b.Mode ?? "").ToUpperInvariant() + "  " + (b.Result ?? "").ToUpperInvariant() + (b.Season > 0 && won ? "  +25%" : ""),
                    L2 = "vs " + who + "  -  " + b.Detail,
                    Extra = "  -  " + b.Turns + " turns" + (b.Ante > 0 ? "  -  wager " + b.Ante : "") });
            }
            _awaySeeds.Clear(); _awayTitle = ""; _awayLeftMin = long.MinValue;   // the countdown re-stamps at the minute
            if (_sortie != null)
            {
                _awayTitle = _sortie.Fam + " BAND  -  " + _sortie.Hrs + "H SWEEP";
                // Each away buddy's family is derived from its id through FamOf; a match with the
                // sortie's band is starred and later drawn in gold.
                foreach (string id in _sortie.SeedList())
                {
                    string f = FamOf(id); bool m = f == _sortie.Fam;
                    _awaySeeds.Add(new AwaySeed { Name = NameOf(id), FamText = (f ?? "?") + (m ? "  *" : ""), Match = m, FamCol = FamColor(f) });
                }
            }
            _oddsKey = -1;   // force the odds rebuild at the next draw
        }

        /// <summary>Re-tints the frozen words for a palette: the commendation descriptions and the task views.</summary>
        private static void Retint(Palette P)
        {
            // Stamped first, so Draw's reference check stops re-tinting from the next frame even
            // when there are no tasks.
            _hueFor = P;
            // Commendation descriptions are dimmed for this palette; DrawCommend re-measures their
            // height only on a width or font change.
            foreach (var r in _cmRows) { r.DescR = Tints.Dim(r.C.Desc ?? "", P); r.HueP = P; }
            _taskViews.Clear();
            // The task views are cleared before this check, so a missing task set leaves the
            // Signal page with no task rows.
            if (_tasks == null) return;
            Tints.Set ds = Tints.For(P); bool allClaimed = true; int claimed = 0;
            // Counts claimed tasks and notes whether all are claimed, for the progress suffix in
            // _sigAll.
            foreach (TaskState t in _tasks.Tasks) { if (t.Claimed) claimed++; else allClaimed = false; }
            foreach (TaskState t in _tasks.Tasks)
                _taskViews.Add(new TaskView { Label = Tints.Tint(t.Task.Label, P, t.Claimed ? ds.DimHex : ds.InkHex), Prog = t.Got + " / " + t.Task.Need + (t.Task.Live ? " LIVE" : ""),
                    Btn = "CLAIM +" + t.Task.Reward, Plus = "+" + t.Task.Reward, Kind = t.Task.Kind, Claimed = t.Claimed, Ready = t.Done && !t.Claimed,
                    Frac = t.Task.Need > 0 ? (float)t.Got / t.Task.Need : 0f, Index = t.Index });
            // With the bonus pending and one task claimed this reads "DO ALL THREE FOR +20 MORE
            // (1 OF 3 CLAIMED)". The same 20 is the amount ClaimTaskOnline asks the server for on
            // the all-three id.
            _sigAll = _tasks.AllBonus ? "ALL THREE DONE  -  +" + 20 + " COLLECTED"
                : "DO ALL THREE FOR +" + 20 + " MORE" + (allClaimed ? "" : "  (" + claimed + " OF 3 CLAIMED)");
        }

        /// <summary>The Signal page's whole text: season banner, streak/reward math, splice readiness.</summary>
        private static void BuildSignalView()
        {
            DateTime nowUtc = DateTime.UtcNow;
            // Stamping the UTC day here lets Draw rebuild this text exactly once after the day
            // changes.
            _sigUtcDay = UtcDay(nowUtc);
            Seasons.Now season = Seasons.At(nowUtc);
            int feat = SeasonPay.FeaturedFamily(nowUtc);
            _sigCol = CardFacts.Hex(season.Col);
            // season.Idx is shown one-based, with "DAY" in the singular when exactly one day is
            // left.
            _sigSeason = "SEASON " + (season.Idx + 1) + "  -  " + season.DaysLeft + (season.DaysLeft == 1 ? " DAY LEFT" : " DAYS LEFT");
            _sigTitle = season.Title ?? "";
            // A negative featured family index shows "?" instead of indexing TurfNames.
            _sigFeat = "FEATURED ARENA  " + (feat >= 0 ? SeasonPay.TurfNames[feat] : "?") + "  -  A WIN THERE PAYS +25%";
            _sigCat = "THIS SEASON'S SPECIAL  " + (season.Catalyst ?? "").ToUpperInvariant() + "  -  new buddies come more often from its lands";
            int tipCouch, tipTok, tipIns, tipCol;
            // The streak is floored at 1 for the reward maths, so a fresh streak still shows day
            // one's reward.
            int reward = DailySignal.RewardOf(Math.Max(1, _streak), _tokens, _badgeOn, out tipCouch, out tipTok, out tipIns, out tipCol);
            // For streak 10: 10 % 7 = 3, so toMark is 4 and the mark lands on day 14. For streak
            // 14 the remainder is 0, giving 7, so a streak sitting on a multiple of 7 waits a full
            // week.
            int toMark = 7 - (_streak % 7); if (toMark == 0) toMark = 7;
            int markDay = _streak + toMark;                                 // the day the next multiple of 7 lands on
            // Continuing the examples: day 14 gives 20 * 14 = 280, while day 21 gives 420, capped
            // to 400.
            int markBonus = Math.Min(400, 20 * markDay);   // capped at +400
            // A negative streak value is shown as DAY 0.
            _sigDay = "DAY " + Math.Max(0, _streak);
            _sigBest = "BEST " + _best;
            _sigCollected = _collected;
            // Before collection the line prompts rather than showing the reward amount.
            _sigToday = _collected ? "TODAY +" + reward + " COLLECTED" : "OPEN YOUR ARCHIVE TO COLLECT TODAY'S BITS";
            _sigNext = "WEEKLY PRIZE IN " + toMark + (toMark == 1 ? " DAY" : " DAYS") + "  (DAY " + markDay + ": +" + markBonus + ")";
            _sigSpliceUsed = _spliceUsed;
            _sigSplice = _spliceUsed ? "MISSED-DAY PASS USED THIS MONTH - miss a day now and the streak starts again"
                       : "MISSED-DAY PASS READY - miss one day this month and your streak still holds";
        }

        /// <summary>Stashes the debrief (shown at the Sortie page).</summary>
        private static void SetDebrief(SortieDebrief d, string fam)
        {
            // Sets the flag with the data, so DrawSortie shows this card above the away or
            // dispatch block until the sheet is reopened.
            _deb = d; _debFam = fam;
            _hasDebrief = true;
            _debHead = "DEBRIEF  -  " + fam + " BAND";
            // For 36 bits with affinity 2 this reads "+36 BITS  *2"; the affinity tag is omitted
            // at 0.
            _debPay = "+" + d.Bits + " BITS" + (d.Aff > 0 ? "  *" + d.Aff : "");
            var lines = new List<string>();
            // Each log entry becomes a bullet line. A null log gives no lines, and the card
            // shrinks to its 86*s base height.
            if (d.Log != null) foreach (string ln in d.Log) lines.Add("- " + ln);
            _debLines = lines.ToArray();
        }

        /// <summary>One funnel for every claim's after-effects: rebuild the caches, tell the host.</summary>
        private static void AfterClaim()
        {
            // Snapshot runs before Changed, so the host's handler sees the caches already
            // reflecting the claim.
            Snapshot();
            if (Changed != null) Changed();
        }

        /// <summary>A bits burst ONLY when something actually paid this time.</summary>
        private static bool Pay(Vector2 from, int paid, int balanceAfter)
        {
            // Callers fall back to a plain "coins" sound when this returns false, for example on
            // an already-claimed server stamp.
            if (paid <= 0) return false;
            // The burst animates from the balance before the payout: paid 50 with a balance of 120
            // after starts from 70, floored at 0.
            Jackpot.Burst(from, paid, Math.Max(0, balanceAfter - paid));
            return true;
        }

        /// <summary>The commendation's 0..1 progress toward its bar.</summary>
        private static double Frac(Commendation c)
        {
            // Needs without a bar, or no facts loaded, score 0 and sort last among the open rows.
            if (c.Need <= 0 || _facts == null) return 0;
            int have; try { have = c.Have(_facts); } catch { have = 0; }
            // have 3 of Need 4 scores 0.75; have 9 of Need 4 is capped at 1.0.
            return Math.Min(1.0, (double)have / c.Need);
        }

        /// <summary>A buddy's family name, memoized by seed.</summary>
        public static string FamOf(string seed)
        {
            // A null seed is neither derived nor cached.
            if (seed == null) return null;
            string f;
            if (_fam.TryGetValue(seed, out f)) return f;
            try { f = Art.CardArt.FamName(Art.CardArt.BiomeFam(Entity.GenerateComplexEntity(seed))); }
            catch { f = null; }   // un-derivable seed: the Sortie line reads ?
            // The whole memo is dropped once it passes 512 entries, rather than evicting single
            // keys.
            if (_fam.Count > 512) _fam.Clear();
            _fam[seed] = f;
            return f;
        }

        private static Color FamColor(string fam)
        {
            // A null or unknown family falls back to the palette's Dim colour.
            int i = Array.IndexOf(Sorties.Fams, fam);
            return i < 0 ? ArchiveTheme.P.Dim : FamColAt(i);
        }

        private static Color FamColAt(int i)
        {
            // Built once from Sorties.FamCol and never rebuilt; callers must pass an index within
            // that array.
            if (_famCols == null)
            {
                Color[] cs = new Color[Sorties.FamCol.Length];
                for (int k = 0; k < cs.Length; k++) cs[k] = CardFacts.Hex(Sorties.FamCol[k]);
                _famCols = cs;
            }
            return _famCols[i];
        }

        private static string NameOf(string id)
        {
            // A linear scan of _all. A buddy no longer owned reads "A BUDDY".
            foreach (EntityRow r in _all) if (r.Id == id) return BuddyName.Upper(r.Name ?? "?", r.Id);
            return "A BUDDY";
        }

        /// <summary>True while a buddy's rest clock still runs.</summary>
        private static bool Resting(string id, long now)
        {
            // A buddy with no rest record is never resting; resting means RestUntil is still ahead
            // of now.
            BattleRecRow r; return _recs.TryGetValue(id, out r) && r.RestUntil > now;
        }

        private static long RestLeft(string id, long now)
        {
            BattleRecRow r;
            // Milliseconds of rest left, 0 when there is no record or the clock has run out.
            return !_recs.TryGetValue(id, out r) ? 0L : Math.Max(0L, r.RestUntil - now);
        }

        /// <summary>A terse age: just now, minutes, hours or days.</summary>
        private static string Ago(long at)
        {
            // Integer division truncates. 5399 seconds reads "89m ago", 7199 reads "1h ago", and a
            // time in the future reads "just now".
            long sec = (NowMs() - at) / 1000;
            if (sec < 60) return "just now";
            if (sec < 3600) return sec / 60 + "m ago";
            if (sec < 86400) return sec / 3600 + "h ago";
            return sec / 86400 + "d ago";
        }

        private static void Styles(Palette P)
        {
            float k = UIKit.Scale * UIKit.TextScale;
            // Skipped when the scale product moved by less than 0.0001 and the layout version is
            // unchanged, so styles are not reallocated every event.
            if (_head != null && Mathf.Abs(k - _styled) < 0.0001f && _styledV == UiLayout.Version) return;
            _styled = k; _styledV = UiLayout.Version;
            _head = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            _row = new GUIStyle(UIKit.Body) { wordWrap = false, alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold };
            _rowW = new GUIStyle(UIKit.Body) { wordWrap = true, alignment = TextAnchor.UpperLeft, fontStyle = FontStyle.Bold };
            _val = new GUIStyle(UIKit.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            _small = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.UpperLeft };
            _smallC = new GUIStyle(UIKit.Small) { wordWrap = true, alignment = TextAnchor.UpperCenter };
            _big = new GUIStyle(UIKit.H1) { wordWrap = false, alignment = TextAnchor.UpperLeft };
            _bigC = new GUIStyle(UIKit.H1) { wordWrap = false, alignment = TextAnchor.UpperCenter };
            _huge = new GUIStyle(UIKit.H1) { wordWrap = false, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // Font sizes are set after construction through UIKit.Fs, so they follow the scale
            // current at rebuild time.
            _head.fontSize = UIKit.Fs(17f); _row.fontSize = UIKit.Fs(13f); _rowW.fontSize = UIKit.Fs(13f);
            _val.fontSize = UIKit.Fs(11.5f); _small.fontSize = UIKit.Fs(11f); _smallC.fontSize = UIKit.Fs(11.5f);
            _big.fontSize = UIKit.Fs(21f); _bigC.fontSize = UIKit.Fs(21f); _huge.fontSize = UIKit.Fs(34f);
        }

        /// <summary>A wrapped block's true height.</summary>
        private static float H(GUIStyle st, string t, float w) => UIKit.TextH(st, t, w);

        private static void Label(Rect r, string t, GUIStyle st, Color c)
        {
            // Draws only on Repaint, so layout and input events pass through without painting.
            if (Event.current.type != EventType.Repaint) return;
            Color prev = GUI.contentColor;
            GUI.contentColor = c;
            // The style's text colour is forced to white so GUI.contentColor alone sets the tint;
            // the previous content colour is restored afterwards.
            st.normal.textColor = Color.white;
            UIKit.Label(r, t, st);
            GUI.contentColor = prev;
        }

        /// <summary>A one-line text that shrinks to fit its box (floored at 0.62) instead of clipping.</summary>
        private static void Fit(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            Color prev = GUI.contentColor;
            GUI.contentColor = c;
            st.normal.textColor = Color.white;
            // UIKit.Fit shrinks the text to fit, down to 0.62 of its size; the colour handling
            // matches Label.
            UIKit.Fit(r, t, st, 0.62f);
            GUI.contentColor = prev;
        }

        /// <summary>
        /// A press that turned into a scroll drag never counts as a click.
        /// </summary>
        private static bool Btn(Rect r, string t, GUIStyle st) { return UIKit.FitButton(r, t, st) && !_dragged; }

        private static void Bar(Rect r, float f, Color c, Palette P)
        {
            r = UiLayout.Place(UiSchema.CircuitBar, r);
            // The track is drawn as a full-radius pill; the rect is already scaled, so the radius
            // is divided back by Scale.
            UIKit.DrawPanel(r, P.Deep, P.Line, UiSchema.CircuitBar, r.height / 2f / UIKit.Scale);   // height is Scale-multiplied -> /Scale
            // The fill is at least as wide as it is tall, so a sliver still draws a round cap. At
            // width 200, height 8 and 2% the width 4 is raised to 8; fractions up to 0.001 draw no
            // fill.
            if (f > 0.001f) UIKit.DrawPanel(new Rect(r.x, r.y, Mathf.Max(r.height, r.width * Mathf.Clamp01(f)), r.height), c, c, r.height / 2f / UIKit.Scale);   // the filled bar
        }

        // --- draw ---------------------------------------------------------------------------------

        public static bool Draw()
        {
            // False means nothing was drawn; every path past this point returns true.
            if (!Visible || _store == null) return false;
            Event ev = Event.current;
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            Rect safe = Screen.safeArea;
            Styles(P);
            if (!ReferenceEquals(_hueFor, P)) Retint(P);   // a palette change re-tints the frozen words ONCE
            // A UTC-day flip rebuilds the Signal page once.
            if (_tab == Signal && _sigUtcDay != UtcDay(DateTime.UtcNow)) BuildSignalView();

            // An eased 0..1 over 0.22s since Show; it drives the backdrop alpha, frame fade and
            // slide-in.
            float sin = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, Mathf.Clamp01((Time.unscaledTime - _shownAt) / 0.22f));
            if (ev.type == EventType.Repaint)
            {
                Color prev = GUI.color;
                // The backdrop fades from transparent to alpha 0.66 over the same ease.
                GUI.color = new Color(0.0156863f, 0.0392157f, 0.0784314f, 0.66f * sin);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = prev;
            }

            // The sheet is at most 460 scaled pixels wide and keeps a 10 px margin each side
            // inside the safe area.
            float w = Mathf.Min(safe.width - 20 * s, 460 * s);
            float x = Screen.width / 2f - w / 2f;
            // Screen.safeArea has a bottom-left origin, so Screen.height minus its yMax gives the
            // top inset in GUI's top-left coordinates.
            float top = Screen.height - safe.yMax + 22 * s;
            float h = safe.height - 44 * s;
            // With the OS chrome shown the sheet fits inside its band, so the close button stays reachable.
            bool ch = OsChrome.Shown;
            if (ch) { float bt, bb; OsChrome.Band(out bt, out bb); top = bt; h = bb - bt; }
            // At open the frame sits 40*s lower and slides up as the ease reaches 1.
            Rect body = UiLayout.Place(UiSchema.CircuitFrame, new Rect(x, top + (1f - sin) * 40 * s, w, h), UiAnchor.Center);
            w = body.width;
            if (ev.type == EventType.Repaint)
            {
                Color prev = GUI.color;   // the enter animation fades the frame in
                GUI.color = new Color(1f, 1f, 1f, sin);
                UIKit.DrawPanel(body, P.Surface, P.Border, UiSchema.CircuitFrame, 16, 2.5f, 12, 3);
                GUI.color = prev;
            }

            bool kb = UiLayout.KB(UiSchema.CircuitHeaderRefit);   // refit header: the title takes row one, MARKET drops under it
            // The one-row title leaves 280*s on its right for the MARKET key, bits chip and close
            // button.
            if (!kb && !ch) UIKit.Label(UiLayout.Place(UiSchema.CircuitTitle, new Rect(body.x + 16 * s, body.y + 10 * s, w - 280 * s, UIKit.LineH(_head) + 6 * s)), "THE CIRCUIT", _head);   // chrome carries the title

            // fixed close button + bits chip
            Rect close = UiLayout.Place(UiSchema.CircuitClose, new Rect(body.xMax - 50 * s, body.y + 8 * s, 40 * s, 40 * s), UiAnchor.Right);
            if (Guide.On) Guide.Target("circuit.close", close);
            if (UIKit.Button(close, "", UIKit.Btn))
            { Play("back"); Hide(); return true; }
            UIKit.DrawPix(close, "close", P.Ink, 0.5f);
            // The bits chip - the status bar carries it when the OS chrome is up.
            Rect bits = default(Rect);
            if (!ch)
            {
                string bt = _bitsText;
                // With a themed chip the width comes from UIKit.BitsChipWidth; otherwise it is the
                // text width plus room for the bolt, at least 70*s.
                float bw = PageLooks.Chip.Length > 0 ? UIKit.BitsChipWidth(bt) + 26 * s : Mathf.Max(70 * s, UIKit.Width(bt, _row) + 36 * s);
                bits = UiLayout.Place(UiSchema.CircuitBits, new Rect(close.x - bw - 8 * s, body.y + 13 * s, bw, 30 * s), UiAnchor.Right);
                if (PageLooks.Chip.Length > 0) UIKit.BitsChip(new Rect(bits.x + 26 * s, bits.y, bits.width - 26 * s, bits.height), _bits, PageLooks.Chip);
                else
                {
                    UIKit.DrawPanel(bits, P.Deep, P.Gold, UiSchema.CircuitBits, 10, 2);
                    UIKit.DrawPix(new Rect(bits.x + 6 * s, bits.y + 5 * s, 20 * s, 20 * s), "bolt", P.Gold, 1f);
                    Label(new Rect(bits.x + 28 * s, bits.y + 5 * s, bits.width - 32 * s, 22 * s), bt, _row, P.Gold);
                }
            }

            // In the refit header the title runs up to the bits chip, which is only known after
            // the chip is placed.
            if (kb && !ch)
            {
                UIKit.Label(UiLayout.Place(UiSchema.CircuitTitle, new Rect(body.x + 16 * s, body.y + 10 * s, bits.x - 8 * s - (body.x + 16 * s), UIKit.LineH(_head) + 6 * s)), "THE CIRCUIT", _head);
            }

            float topY = 0f;   // bottom of the MARKET key - the tabs row hangs off this when the header is refit
            // MARKET: a shortcut from THE CIRCUIT straight to the market sheet.
            Rect mktR;
            if (ch)
            {
                // With OS chrome the MARKET key is vertically centred on the header line and
                // pushed right by the chrome's inset at that spot.
                float mktW = UiLayout.K(UiSchema.CircuitKeyW) * s, mktH = UiLayout.K(UiSchema.CircuitKeyH) * s;
                float ty = body.y + 28 * s - mktH / 2f;
                float mx = body.x + 16 * s; mx += OsChrome.Inset(mx, ty, mktH);
                mktR = UiLayout.Place(UiSchema.CircuitMarketKey, new Rect(mx, ty, mktW, mktH));
            }
            else if (kb) mktR = UiLayout.Place(UiSchema.CircuitMarketKey, new Rect(body.x + 16 * s, body.y + 10 * s + UIKit.LineH(_head) + UiLayout.K(UiSchema.CircuitKeyGap) * s, UiLayout.K(UiSchema.CircuitKeyW) * s, UiLayout.K(UiSchema.CircuitKeyH) * s));
            else mktR = UiLayout.Place(UiSchema.CircuitMarketKey, new Rect(bits.x - 8 * s - 84 * s, body.y + 11 * s, 84 * s, 34 * s));   // left of the bits chip, one gap apart
            if (Guide.On) Guide.Target("circuit.market", mktR);
            // Switching sheets sets Visible false directly, so neither Hide's close mark nor
            // Changed fires; the hub_face pref records the market as the face to show.
            if (UIKit.FitButton(mktR, "MARKET", (kb || ch) ? UIKit.Chip : UIKit.Btn))
            {
                Play("toggle");
                Visible = false;
                _store.SetPref("hub_face", "market");
                MarketSheet.Show(_store, null);
                return true;
            }
            topY = mktR.yMax;

            // tabs - with a refit header the row hangs below the MARKET key.
            float tabsY = ch || kb ? Mathf.Max(body.y + 56f * s, topY + UiLayout.K(UiSchema.CircuitTabsGap) * s) : body.y + 56f * s;
            float th = 38f * s;
            Rect tabsR = UiLayout.Place(UiSchema.CircuitTabs, new Rect(body.x + 10f * s, tabsY, w - 20f * s, th));
            // Four tabs share the width minus three 6*s gaps. At 400 px this gives (400 - 18) / 4
            // = 95.5 each, filling the row exactly.
            float bw2 = (tabsR.width - 18f * s) / 4f;   // a 6px gap between tabs
            long now = NowMs();
            for (int i = 0; i < 4; i++)
            {
                Rect tr = new Rect(tabsR.x + i * (bw2 + 6f * s), tabsR.y, bw2, tabsR.height);
                if (Guide.On) Guide.Target(TAB_TGT[i], tr);
                // A click on the active tab does nothing. Switching restores that tab's remembered
                // scroll and zeroes the content height until the page is measured.
                if (UIKit.FitButton(tr, TAB_LBL[i], _tab == TABS[i] ? UIKit.TabOn : UIKit.Tab) && _tab != TABS[i])
                { _tab = TABS[i]; _contentH = 0; _scroll = _keep.Recall(_tab); Play("toggle"); Guide.Mark("circuit.tab", TABS[i]); }
                // One gold dot per tab: a claimable task, a ready commendation, or a sortie whose
                // EndsAt has passed. The Replays tab never gets one.
                bool dot = i == 0 ? _dotSignal
                         : i == 1 ? _readyIds.Count > 0
                         : i == 2 && _sortie != null && now >= _sortie.EndsAt;
                if (dot && ev.type == EventType.Repaint)
                    GUI.DrawTexture(new Rect(tr.xMax - 12 * s, tr.y + 3 * s, 9 * s, 9 * s), UIKit.Disc(new Color(1f, 0.82f, 0.25f), new Color(0.42f, 0.27f, 0.03f), 0.2f));
            }

            // body scroller
            float by = tabsR.yMax + 8 * s;
            Rect scrollR = UiLayout.Place(UiSchema.CircuitBody, new Rect(body.x + 10 * s, by, w - 20 * s, body.yMax - 10 * s - by));
            float maxS = Mathf.Max(0, _contentH - scrollR.height);
            // A press inside the scroller starts tracking. _dragged starts from _fling.Down's
            // result, so a press that catches a moving fling is not treated as a tap.
            if (ev.type == EventType.MouseDown && scrollR.Contains(ev.mousePosition)) { _pressing = true; _dragged = _fling.Down(); _press = ev.mousePosition; _lastY = ev.mousePosition.y; }
            else if (ev.type == EventType.MouseDrag && _pressing)
            {
                float dy = ev.mousePosition.y - _lastY; _lastY = ev.mousePosition.y;
                // Drag starts once the pointer is more than 10*s away from the press point; small
                // jitters stay taps.
                if (Mathf.Abs(ev.mousePosition.y - _press.y) > 10 * s) _dragged = true;
                // Content moves with the finger: dragging down by dy lowers the offset by dy,
                // clamped to 0..maxS, and the fling records the step.
                if (_dragged) { float prevS = _scroll; _scroll = Mathf.Clamp(_scroll - dy, 0, maxS); _fling.Moved(_scroll - prevS, _scroll); ev.Use(); }
            }
            else if (ev.rawType == EventType.MouseUp) _pressing = false;
            // Any press outside the frame closes the sheet and consumes the event.
            if (ev.type == EventType.MouseDown && !body.Contains(ev.mousePosition)) { Hide(); ev.Use(); return true; }
            // Fling inertia runs while the finger is up; ScrollKeep then settles the offset
            // against the limits, and the result is remembered for this tab.
            _scroll = _fling.Tick(_scroll, maxS, _pressing && _dragged);
            _scroll = _keep.Settle(_scroll, maxS, _contentH);
            _keep.Note(_tab, _scroll);
            GUI.BeginGroup(scrollR);
            // Pages draw from -_scroll inside the clipped group, and the y they return marks the
            // bottom of their content.
            float yy = -_scroll;
            bool left = false;
            switch (_tab)
            {
                case Signal: DrawSignal(ref yy, scrollR.width, scrollR.height, s, P); break;
                case Commend: DrawCommend(ref yy, scrollR.width, scrollR.height, s, P); break;
                case Sortie: DrawSortie(ref yy, scrollR.width, scrollR.height, s, P, now); break;
                default: left = DrawReplays(ref yy, scrollR.width, scrollR.height, s, P, now); break;
            }
            GUI.EndGroup();
            // Content height plus 12*s bottom padding; maxS reads this on the next event, so a
            // page's size change takes effect one event late.
            _contentH = yy + _scroll + 12 * s;
            if (ev.type == EventType.Repaint && _contentH > scrollR.height + 1)
            {
                // The scrollbar, and a chevron where there is more below.
                float trackFrac = scrollR.height / _contentH, posFrac = maxS > 0f ? Mathf.Clamp01(_scroll / maxS) : 0f;
                Plain.ScrollBar(new Rect(scrollR.xMax - 1 * s, scrollR.y + 2 * s, 10 * s, scrollR.height - 4 * s), trackFrac, posFrac, _dragged);
                Plain.MoreBelow(scrollR, trackFrac, posFrac);
            }

            // toast (screen-space, above everything)
            if (_toast != null && Time.unscaledTime - _toastAt < _toastSec)
            {
                float tw = w - 60 * s;
                // The toast's wrap and height are measured once per text/width/font change.
                if (!string.Equals(_toastFor, _toast) || _toastW != tw || _toastF != _row.fontSize)
                { _toastFor = _toast; _toastW = tw; _toastF = _row.fontSize; _toastWrap = UIKit.Width(_toast, _row) > tw * 1.15f; _toastH = _toastWrap ? Mathf.Min(H(_rowW, _toast, tw), 4f * UIKit.LineH(_rowW)) : 20 * s; }
                float th2 = Mathf.Max(20 * s, _toastH);
                Rect tr = UiLayout.Place(UiSchema.CircuitToast, new Rect(body.x + 20 * s, body.yMax - 38 * s - th2, w - 40 * s, th2 + 20 * s), UiAnchor.Bottom);
                UIKit.DrawPanel(tr, P.Deep, _toastBad ? P.Red : P.Gold, UiSchema.CircuitToast, 10, 2, 6);
                Rect tin = new Rect(tr.x + 10 * s, tr.y + 10 * s, tw, th2);
                if (_toastWrap) Label(tin, _toast, _rowW, _toastBad ? P.Red : P.Gold);
                else Fit(tin, _toast, _row, _toastBad ? P.Red : P.Gold);
            }

            // A replay launch has already loaded another scene, so the remaining event handling is
            // skipped.
            if (left) return true;
            // Leftover mouse and wheel events are consumed so they do not reach whatever is behind
            // the sheet. Each wheel unit scrolls 20*s.
            if (ev.isMouse || ev.type == EventType.ScrollWheel) { if (ev.type == EventType.ScrollWheel) _scroll = Mathf.Clamp(_scroll + UIKit.WheelY(ev) * 20 * s, 0, maxS); if (ev.type != EventType.Used) ev.Use(); }
            return true;
        }

        /// <summary>Registers the Claim button's frame for the guide, once per frame, on Repaint.</summary>
        private static void ClaimTarget(Rect bb)
        {
            Event ev = Event.current;
            // Only the first Repaint call in a frame registers, so the first ready row drawn
            // becomes the guide's target.
            if (ev == null || ev.type != EventType.Repaint || _claimFrame == Time.frameCount) return;
            _claimFrame = Time.frameCount;
            Guide.Target("circuit.claim", bb);
        }

        private static void Section(ref float y, float w, string title, string note, Palette P)
        {
            float s = UIKit.Scale;
            y += 8 * s;
            Label(new Rect(4 * s, y, w, UIKit.LineH(_head)), title, _head, P.Teal);
            // The optional note sits right-aligned in the right 55% of the header line, shrinking
            // to fit.
            if (!string.IsNullOrEmpty(note)) Fit(new Rect(w * 0.45f, y + 4 * s, w * 0.55f - 4 * s, UIKit.LineH(_small)), note, _small, P.Dim);
            y += UIKit.LineH(_head) + 4 * s;
        }

        // --- signal -------------------------------------------------------------------------------

        private static void DrawSignal(ref float y, float w, float vh, float s, Palette P)
        {
            // The season banner: which Season, which arena pays extra, this season's Catalyst.
            float bh = 104 * s;
            // Fixed offsets inside the 104*s banner stack the season line, title, featured arena
            // and catalyst.
            Rect bannerR = UiLayout.Place(UiSchema.CircuitSeason, new Rect(0, y, w, bh));
            UIKit.DrawPanel(bannerR, P.Deep, _sigCol, UiSchema.CircuitSeason, 12, 2, 6);
            Fit(new Rect(bannerR.x + 12 * s, bannerR.y + 8 * s, bannerR.width - 24 * s, UIKit.LineH(_small)), _sigSeason, _small, P.Dim);
            Fit(new Rect(bannerR.x + 12 * s, bannerR.y + 24 * s, bannerR.width - 24 * s, UIKit.LineH(_big)), _sigTitle, _big, _sigCol);
            Fit(new Rect(bannerR.x + 12 * s, bannerR.y + 56 * s, bannerR.width - 24 * s, UIKit.LineH(_row)), _sigFeat, _row, P.Gold);
            Fit(new Rect(bannerR.x + 12 * s, bannerR.y + 78 * s, bannerR.width - 24 * s, UIKit.LineH(_small)), _sigCat, _small, P.Dim);
            y += bannerR.height + 10 * s;
            float ch = 118 * s;
            // The daily card: label and day count on the left, best and today's status on the
            // right, the weekly prize and splice lines beneath.
            Rect card = UiLayout.Place(UiSchema.CircuitSignal, new Rect(0, y, w, ch));
            UIKit.DrawPanel(card, P.Deep, P.Line, UiSchema.CircuitSignal, 12, 2);
            Label(new Rect(card.x + 12 * s, card.y + 8 * s, card.width * 0.5f, UIKit.LineH(_small)), "DAILY SIGNAL", _small, P.Teal);
            Label(new Rect(card.x + 12 * s, card.y + 22 * s, card.width * 0.5f, UIKit.LineH(_big)), _sigDay, _big, P.Gold);
            Fit(new Rect(card.x + card.width * 0.5f, card.y + 10 * s, card.width * 0.5f - 12 * s, UIKit.LineH(_small)), _sigBest, _small, P.Dim);
            Fit(new Rect(card.x + card.width * 0.5f, card.y + 28 * s, card.width * 0.5f - 12 * s, UIKit.LineH(_row)), _sigToday, _row, _sigCollected ? P.Green : P.Ink);
            Fit(new Rect(card.x + 12 * s, card.y + 60 * s, card.width - 24 * s, UIKit.LineH(_small)), _sigNext, _small, P.Ink);
            Fit(new Rect(card.x + 12 * s, card.y + 80 * s, card.width - 24 * s, UIKit.LineH(_small)), _sigSplice, _small, _sigSpliceUsed ? P.Dim : P.Teal);
            y += card.height + 6 * s;

            Section(ref y, w, "SIGNAL TASKS", "three new ones at midnight", P);
            // With no task set, only the banners and the header are drawn.
            if (_tasks == null) return;
            TaskView claim = null;   // the claim runs after the loop, so the rows beneath it do not shift mid-pass
            foreach (TaskView tv in _taskViews)
            {
                float wbox = w - 140 * s;
                // tv.H stays at least 66*s and grows with the wrapped label plus 40*s of padding
                // and bar room.
                if (tv.HW != wbox || tv.HF != _rowW.fontSize)
                { tv.H = Mathf.Max(66 * s, 10 * s + H(_rowW, tv.Label, wbox) + 30 * s); tv.HW = wbox; tv.HF = _rowW.fontSize; }   // re-measured on a width or font-size change
                float wBox = wbox;
                float hBox = tv.H;
                Rect tr = UiLayout.Place(UiSchema.CircuitTask, new Rect(0, y, w, hBox));
                // The label and bar width come from the placed row, which may differ from the
                // width the height was measured at.
                wBox = tr.width - 140 * s;
                bool rdy = tv.Ready;
                UIKit.DrawPanel(tr, P.Deep, rdy ? P.Gold : P.Line, UiSchema.CircuitTask, 12, 2, rdy ? 6 : 0);
                Label(new Rect(tr.x + 12 * s, tr.y + 8 * s, wBox, tr.height - 30 * s), tv.Label, _rowW, Color.white);
                // The bar turns dim once claimed and gold when ready. Progress text sits to its
                // right in a 44*s slot.
                Bar(new Rect(tr.x + 12 * s, tr.yMax - 18 * s, wBox - 50 * s, 8 * s), tv.Frac, tv.Claimed ? P.Dim : rdy ? P.Gold : P.Teal, P);
                Fit(new Rect(tr.x + 12 * s + wBox - 44 * s, tr.yMax - 23 * s, 44 * s, UIKit.LineH(_small)), tv.Prog, _small, P.Dim);
                // The 106*s button is vertically centred in the row; claimed rows show CLAIMED
                // there, rows still in progress their reward.
                Rect btn = new Rect(tr.xMax - 118 * s, tr.y + (tr.height - 40 * s) / 2f, 106 * s, 40 * s);
                if (tv.Claimed) Label(new Rect(btn.x, btn.y + 10 * s, btn.width, 22 * s), "CLAIMED", _row, P.Dim);
                else if (rdy)
                {
                    if (Guide.On && tr.yMax >= 0 && tr.y <= vh) ClaimTarget(btn);   // only a row inside the viewport becomes the guide's target
                    if (Btn(btn, tv.Btn, UIKit.BtnPri)) claim = tv;
                }
                else Label(new Rect(btn.x + 10 * s, btn.y + 10 * s, btn.width, 22 * s), tv.Plus, _row, P.Gold);
                y += tr.height + 6 * s;
            }
            Rect allR = UiLayout.Place(UiSchema.CircuitAllBonus, new Rect(0, y, w, 40 * s));
            UIKit.DrawPanel(allR, P.Deep, _tasks.AllBonus ? P.Line : A(P.Gold, 0.6f), UiSchema.CircuitAllBonus, 12, 1.5f);
            Fit(new Rect(allR.x + 12 * s, allR.y + 10 * s, allR.width - 24 * s, UIKit.LineH(_row)), _sigAll, _row, _tasks.AllBonus ? P.Green : P.Gold);
            // Advances 46*s, plus whatever height Place added beyond the requested 40*s.
            y += 46 * s + (allR.height - 40f * s);
            // One claim per frame at most, run after all rows are drawn.
            if (claim != null) ClaimTask(claim.Index, claim.Kind);
        }

        // --- commend --------------------------------------------------------------------------------

        private static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>True when a server claim may start: none in flight and the Nexus ready; otherwise says why.</summary>
        private static bool NexusReady()
        {
            // A second claim during an await is refused silently; the first one's toast is still
            // to come.
            if (_claiming) return false;   // one claim in flight at a time
            if (Nexus.Ready) return true;
            Play("error");
            Toast(Nexus.Banner ?? "THE NEXUS IS NOT CONNECTED - claims wait for it", true);
            return false;
        }

        /// <summary>A verified claim's toast line. An already-stamped id pays nothing and says so.</summary>
        private static string PaidLine(ServerPaid p, int paid)
        {
            // Already means the server had this ledger id stamped before, so nothing is paid now.
            return p.Already ? "ALREADY CLAIMED ON ANOTHER PHONE - MARKED HERE" : "+" + paid + " BITS";
        }

        private static void AfterServerClaim()
        {
            AfterClaim();
            // The server's counters moved with the claim, so the Commend page re-reads them right
            // away.
            ReadServerFacts();   // a claim just changed a counter - refresh it now
        }

        /// <summary>The sheet's counters from the SERVER. One read in flight at a time (a request during it re-runs the loop);
        /// a result read for another archive or account is not applied.</summary>
        private static async void ReadServerFacts()
        {
            // The archive this read belongs to; a result is applied only to it and only if it is
            // still the visible one.
            ArchiveStore store = _store;   // the slot these facts are for
            // Archives without a server ledger never read server facts; they use their own.
            if (store == null || !store.ServerLedger) return;
            // Signing out clears the override, so commendations fall back to the phone's own
            // counters.
            if (!Nexus.SignedIn) { if (store.FactsOverride != null) { Debug.Log("[CIRCUIT] signed out -- the commendations read this phone's own facts"); } store.FactsOverride = null; return; }
            // Not ready keeps whatever override is already in place, leaving it for a later call.
            if (!Nexus.Ready) { Debug.Log("[CIRCUIT] the Nexus is not ready -- the commendations read " + (store.FactsOverride != null ? "the last server facts" : "this phone's own facts (none from the server yet)")); return; }
            // A call during a read only sets the flag; the running loop then makes one more pass.
            if (_factsBusy) { _factsAgain = true; return; }
            _factsBusy = true;
            try
            {
                // The flag is cleared at the top, so calls arriving during the await cause exactly
                // one further pass.
                do
                {
                    _factsAgain = false;
                    if (_store != null && _store != store) store = _store;   // the visible archive switched mid-read
                    if (!store.ServerLedger) return;
                    // Facts are read only for the signed-in account's own slot. An early return
                    // leaves any pending flag to be reset by the next call.
                    if (Nexus.AccountSlot != store.Slot) { Debug.LogWarning("[CIRCUIT] the signed-in account is not this archive's -- its server facts are not read"); return; }
                    ServerFacts sf = await Nexus.Facts();
                    // The account is re-checked after the await, because it may have switched
                    // during the read.
                    if (Nexus.AccountSlot != store.Slot) { Debug.LogWarning("[CIRCUIT] the account changed while the server facts were read -- not applied"); return; }
                    // The server's counters replace the store's override wholesale.
                    store.FactsOverride = OverrideOf(sf);
                    Debug.Log("[CIRCUIT] the server's facts applied (+ forms " + sf.Forms.Count + ", rarity [" + string.Join(",", sf.Rarity.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray()) + "], bits " + sf.Bits + ", claimed " + sf.Claimed + ", limited " + sf.Limited + ", packs " + sf.Packs + ", caches " + sf.Caches + ", donated " + sf.Donated + ", registry " + sf.Registry.Count + " kinds)");
                } while (_factsAgain);
                // Snapshot runs only while visible; Changed fires either way so the host can
                // refresh its badges.
                if (_store == store) { if (Visible) Snapshot(); if (Changed != null) Changed(); }
            }
            catch (NexusException e) { Debug.LogWarning("[CIRCUIT] the server's facts could not be read (" + e.Kind + ": " + e.Message + ") -- the last ones stay"); }
            catch (Exception e) { Debug.LogError("[CIRCUIT] the server's facts: " + e.GetType().Name + " " + J.Ascii(e.Message, 160)); }
            finally { _factsBusy = false; }
        }

        /// <summary>
        /// Copies the server's counters into a fresh override. Rarity counts are copied up to the
        /// shorter of the two arrays; forms are appended and registry entries set by key.
        /// </summary>
        private static FactsOverride OverrideOf(ServerFacts sf)
        {
            FactsOverride g = new FactsOverride { Wins = sf.Wins, Battles = sf.Battles, Archive = sf.Archive,
                SurvivalBest = sf.Survival, SignalStreak = sf.Streak, Bits = sf.Bits, Claimed = sf.Claimed,
                Packs = sf.Packs, Caches = sf.Caches, Donated = sf.Donated, Trades = sf.Trades, Pieces = sf.Pieces,
                Limited = sf.Limited };
            // If RarityCount has 5 slots and the server sends 3 values, only the first 3 are set
            // and the rest keep their defaults.
            for (int i = 0; i < g.RarityCount.Length && i < sf.Rarity.Length; i++) g.RarityCount[i] = sf.Rarity[i];
            g.Forms.AddRange(sf.Forms);
            foreach (KeyValuePair<string, int> kv in sf.Registry) g.Registry[kv.Key] = kv.Value;
            return g;
        }

        // --- the server's records ------------------------------------------------------
        // A claim goes to the Nexus FIRST: the server stamps the ledger id once, then the local store records it.
        // A refusal leaves the claimable state for the next try; an already-stamped id pays 0 and repaints as claimed.

        private static async void DispatchOnline(List<string> squad, string fam, int hrs)
        {
            // The local checks run first, so an obvious refusal costs no server trip and does not
            // set _claiming.
            string early = _store.SortieDispatchable(squad, fam, hrs, NowMs());
            if (early != null) { Play("error"); Toast(early.ToUpperInvariant(), true); return; }
            if (!NexusReady()) return;
            // Captured before the await; the reply is recorded only if this same archive and
            // account are still current.
            ArchiveStore store = _store;   // the archive and the account the server begins this for
            if (Nexus.AccountSlot != store.Slot) { Play("error"); Toast("THIS ARCHIVE IS NOT THE SIGNED-IN ACCOUNT'S", true); return; }
            _claiming = true;
            try
            {
                SortieTicket tk = await Nexus.SortieBegin(fam, hrs, squad);
                // A squad opened on the server but not recorded here is left for another send of
                // the same squad to record.
                if (_store != store || Nexus.AccountSlot != store.Slot) { Debug.LogWarning("[CIRCUIT] the archive or the account changed while sortie " + tk.Id + " was opened -- the same squad again records it"); return; }
                // The reply must match the request's band, hours and members in any order;
                // otherwise nothing is stored.
                if (tk.Fam != fam || tk.Hrs != hrs || !SameSquad(tk.Seeds, squad)) { Debug.LogError("[CIRCUIT] the Nexus answered sortie " + tk.Id + " (" + tk.Fam + " " + tk.Hrs + "h) for " + fam + " " + hrs + "h with another squad -- not recorded"); Play("error"); Toast("THE NEXUS ANSWERED ANOTHER SORTIE - NOTHING WAS RECORDED", true); return; }
                // The store records the server's seeds, start time and sortie id, not the local
                // request.
                string err = store.DispatchSortie(tk.Seeds, tk.Fam, tk.Hrs, tk.T0, tk.Id);
                if (err == null)
                {
                    Play("confirm"); Haptics.Buzz(14);
                    // Already means the server reopened a sortie that was already running, so the
                    // time left comes from its end: 5,400,000 ms left is formatted through
                    // Sorties.HM.
                    Toast("THE SQUAD IS AWAY  -  BACK IN " + (tk.Already ? Sorties.HM(tk.Ends - NowMs()).ToUpperInvariant() : tk.Hrs + "H"));
                    // The pick is cleared only on success; every failure keeps it for a retry.
                    _pick.Clear(); AfterClaim(); return;
                }
                Debug.LogError("[CIRCUIT] the Nexus opened sortie " + tk.Id + (tk.Already ? " (already)" : "") + " but the archive refused it (" + err + ") -- the same squad again records it");
                Play("error"); Toast(err.ToUpperInvariant(), true);
            }
            catch (NexusException e) { Play("error"); Toast(e.Say(), true); }
            catch (ArgumentException e) { Debug.LogError("[CIRCUIT] sortie: " + e.Message); Play("error"); Toast(J.Ascii(e.Message, 80).ToUpperInvariant(), true); }
            finally { _claiming = false; }
        }

        /// <summary>Two squads hold the same buddies, in any order.</summary>
        private static bool SameSquad(IList<string> a, IList<string> b)
        {
            // Counts must match and every member of a must appear in b, so order does not matter.
            if (a == null || b == null || a.Count != b.Count) return false;
            foreach (string s in a) if (!b.Contains(s)) return false;
            return true;
        }

        /// <summary>One signal task, against the Nexus; when it completes the set, the all-three bonus is claimed in the same trip.</summary>
        private static async void ClaimTaskOnline(int i, string kind)
        {
            int baseline; bool all;
            // baseline is the amount asked of the server for this task, and all is true when this
            // claim completes the set. A refusal here costs no trip.
            string gate = _store.TaskClaimable(i, DateTime.Now, out baseline, out all);   // cheap local refusals BEFORE the trip
            if (gate != null) { Play("error"); Toast(gate.ToUpperInvariant(), true); return; }
            if (!NexusReady()) return;
            ArchiveStore store = _store;   // the archive and the account the server stamps this for
            if (Nexus.AccountSlot != store.Slot) { Play("error"); Toast("THIS ARCHIVE IS NOT THE SIGNED-IN ACCOUNT'S", true); return; }
            _claiming = true;
            Vector2 from = Jackpot.Here();
            try
            {
                // Ledger ids are "<local day>:<task index>", plus "<local day>:all" for the 20-bit
                // set bonus.
                string day = LocalDays.Of(DateTime.Now);
                ServerPaid paid = await Nexus.Claim("task", day + ":" + i, baseline);
                // The two answers merge: paid amounts add, the balance comes from the later call,
                // and Already holds only if both were already stamped. A fresh 30 with a stamped
                // bonus gives Paid 30 and Already false.
                if (all) { ServerPaid extra = await Nexus.Claim("task", day + ":all", 20); paid = new ServerPaid { Paid = paid.Paid + extra.Paid, Balance = extra.Balance, Already = paid.Already && extra.Already }; }
                // Archive or account switched during the trip; the server stamp stands but nothing
                // is written here.
                if (_store != store || Nexus.AccountSlot != store.Slot) { Debug.LogWarning("[CIRCUIT] the archive or the account changed while task " + i + " was claimed -- not recorded here"); return; }
                // The store records the claim with the server's figures.
                ClaimResult r = _store.ClaimTask(i, DateTime.Now, paid);
                if (r.Why == null)
                {
                    // An already-stamped claim gets no burst, only the coins sound.
                    if (!Pay(from, paid.Already ? 0 : paid.Paid, r.Balance)) Play("coins");
                    Haptics.Buzz(14);
                    // The all-signals tag needs a bonus from the store and a claim that was not
                    // already stamped.
                    Toast(PaidLine(paid, paid.Paid) + (r.Bonus > 0 && !paid.Already ? "  -  ALL SIGNALS ANSWERED" : ""));
                    AfterServerClaim();
                    Guide.Mark("circuit.claimed", kind, paid.Paid);
                }
                else { Play("error"); Toast(r.Why.ToUpperInvariant(), true); }
            }
            catch (NexusException e) { Play("error"); Toast(e.Say(), true); }
            finally { _claiming = false; }
        }

        private static void ClaimTask(int i, string kind)
        {
            // Ledger archives always go through the server; the code below is the local-only path.
            if (_store.ServerLedger) { ClaimTaskOnline(i, kind); return; }
            ClaimResult r = _store.ClaimTask(i, DateTime.Now);
            if (r.Why == null)
            {
                // Offline, the task's pay and any set bonus are shown as one burst and one total.
                if (!Pay(Jackpot.Here(), r.Paid + r.Bonus, r.Balance)) Play("coins");
                Haptics.Buzz(14);
                Toast("+" + (r.Paid + r.Bonus) + " BITS" + (r.Bonus > 0 ? "  -  ALL SIGNALS ANSWERED" : ""));
                AfterClaim();
                Guide.Mark("circuit.claimed", kind, r.Paid + r.Bonus);
            }
            else { Play("error"); Toast(r.Why.ToUpperInvariant(), true); }
        }

        private static void DrawCommend(ref float y, float w, float vh, float s, Palette P)
        {
            Rect head = UiLayout.Place(UiSchema.CircuitCommendHead, new Rect(0, y, w, 52 * s));
            UIKit.DrawPanel(head, P.Deep, P.Line, UiSchema.CircuitCommendHead, 12, 2);
            Fit(new Rect(head.x + 12 * s, head.y + 8 * s, head.width - 24 * s, UIKit.LineH(_row)), _cmHead, _row, _readyIds.Count > 0 ? P.Gold : P.Ink);
            Fit(new Rect(head.x + 12 * s, head.y + 28 * s, head.width - 24 * s, UIKit.LineH(_small)), _cmWait, _small, P.Dim);
            // Advances 58*s, plus any extra height Place gave the header.
            y += 58 * s + (head.height - 52f * s);
            // Each row's description height is re-measured only on a width or font-size change.
            float wBox = w - 132 * s;
            CmRow claim = null;
            foreach (CmRow r in _cmRows)
            {
                if (r.HW != wBox || r.HF != _val.fontSize)
                {
                    r.DescH = H(_val, r.DescR, wBox);
                    // With s = 1, an 18 px row line, 32 px of description, a progress bar and a 14
                    // px unlock line: 10+18+32+14+14+8 = 96, above the 58 minimum.
                    r.H = Mathf.Max(58 * s, 10 * s + UIKit.LineH(_row) + r.DescH + (r.Prog ? 14 * s : 0) + (r.Unlock != null ? UIKit.LineH(_small) : 0) + 8 * s);
                    r.HW = wBox; r.HF = _val.fontSize;
                }
                Rect rr = UiLayout.Place(UiSchema.CircuitCommend, new Rect(0, y, w, r.H));
                // Skipped rows still advance y, so content height and the scrollbar stay exact.
                if (y + r.H < -4 * s || y > vh + 4 * s) { y += rr.height + 6 * s; continue; }   // off-screen rows cost their height only
                float boxW = rr.width - 132 * s;
                UIKit.DrawPanel(rr, P.Deep, r.Ready ? P.Gold : P.Line, UiSchema.CircuitCommend, 12, r.Ready ? 2 : 1.5f, r.Ready ? 6 : 0);
                float ry = rr.y + 8 * s;
                // The name is dim once claimed, gold when ready and ink otherwise.
                Fit(new Rect(rr.x + 12 * s, ry, boxW, UIKit.LineH(_row)), r.Name, _row, r.Claimed ? P.Dim : r.Ready ? P.Gold : P.Ink);
                ry += UIKit.LineH(_row);
                Label(new Rect(rr.x + 12 * s, ry, boxW, r.DescH), r.DescR, _val, Color.white);   // r.DescR already carries the palette's ink
                ry += r.DescH;
                if (r.Prog)
                {
                    Bar(new Rect(rr.x + 12 * s, ry + 4 * s, boxW - 70 * s, 6 * s), r.ProgFrac, P.Teal, P);
                    Fit(new Rect(rr.x + 12 * s + boxW - 64 * s, ry - 1 * s, 64 * s, UIKit.LineH(_small)), r.ProgText, _small, P.Dim);
                    ry += 14 * s;
                }
                if (r.Unlock != null) Fit(new Rect(rr.x + 12 * s, ry, boxW, UIKit.LineH(_small)), r.Unlock, _small, r.Claimed ? P.Dim : P.Teal);
                // The 100*s button is centred vertically on the row whatever its height.
                Rect btn = new Rect(rr.xMax - 112 * s, rr.y + (rr.height - 38 * s) / 2f, 100 * s, 38 * s);
                if (r.Claimed) Label(new Rect(btn.x + 4 * s, btn.y + 9 * s, btn.width, 22 * s), "CLAIMED", _row, P.Dim);
                else if (r.Ready)
                {
                    // Rows fully off screen never reach this, so the first drawn ready row is the
                    // guide's target.
                    if (Guide.On) ClaimTarget(btn);
                    if (Btn(btn, r.Btn, UIKit.BtnPri)) claim = r;
                }
                else Label(new Rect(btn.x + 14 * s, btn.y + 9 * s, btn.width, 22 * s), r.Bits, _row, A(P.Gold, 0.8f));
                y += rr.height + 6 * s;
            }
            // One commendation claim per frame, run after the loop.
            if (claim != null) ClaimCommendation(claim.C);
        }

        private static void ClaimCommendation(Commendation c)
        {
            // Ledger archives claim through the server; the store claims directly otherwise.
            if (_store.ServerLedger) { ClaimCommendationOnline(c); return; }
            ClaimResult r = _store.ClaimCommendation(c.Id);
            if (r.Why == null)
            {
                if (!Pay(Jackpot.Here(), r.Paid, r.Balance)) Play("coins");
                Haptics.Buzz(16);
                Toast(c.Name + "  +" + r.Paid + " BITS");
                AfterClaim();
                Guide.Mark("circuit.claimed", c.Id, r.Paid);
            }
            else { Play("error"); Toast(r.Why.ToUpperInvariant(), true); }
        }

        /// <summary>A commendation, against the Nexus: the id is stamped once server-side, then the local store records the payout.</summary>
        private static async void ClaimCommendationOnline(Commendation c)
        {
            // A local refusal, such as already claimed or not yet earned, stops before the server
            // trip.
            string mustNot = _store.CommendationClaimable(c.Id);
            if (mustNot != null) { Play("error"); Toast(mustNot.ToUpperInvariant(), true); return; }
            if (!NexusReady()) return;
            ArchiveStore store = _store;   // the archive and the account the server stamps this for
            if (Nexus.AccountSlot != store.Slot) { Play("error"); Toast("THIS ARCHIVE IS NOT THE SIGNED-IN ACCOUNT'S", true); return; }
            _claiming = true;
            Vector2 from = Jackpot.Here();
            try
            {
                // Kind "commend", the commendation id as the ledger id, and its listed bits as the
                // amount.
                ServerPaid s = await Nexus.Claim(Commend, c.Id, c.Bits);
                if (_store != store || Nexus.AccountSlot != store.Slot) { Debug.LogWarning("[CIRCUIT] the archive or the account changed while commendation " + c.Id + " was claimed -- not recorded here"); return; }
                // The store records the claim with the server's answer.
                ClaimResult r = _store.ClaimCommendation(c.Id, s);
                if (r.Why == null)
                {
                    if (!Pay(from, s.Already ? 0 : s.Paid, r.Balance)) Play("coins");
                    Haptics.Buzz(16);
                    Toast(c.Name + "  " + PaidLine(s, s.Paid));
                    AfterServerClaim();
                    Guide.Mark("circuit.claimed", c.Id, s.Paid);
                }
                else { Play("error"); Toast(r.Why.ToUpperInvariant(), true); }
            }
            catch (NexusException e)
            {
                Play("error"); Toast(e.Say(), true);
                if (e.Kind == NexusFail.Refused) ReadServerFacts();   // the server is ahead of this phone's copy - refresh now
            }
            finally { _claiming = false; }
        }

        // --- sortie -------------------------------------------------------------------------------

        private static void DrawSortie(ref float y, float w, float vh, float s, Palette P, long now)
        {
            { string intro = _hue.Dim(SORTIE_INTRO, P); float introH = H(_val, intro, w - 8 * s); Label(new Rect(4 * s, y, w - 8 * s, introH), intro, _val, Color.white); y += introH + 8 * s; }
            // A freshly claimed debrief sits above either the away card or the dispatch picker.
            if (_hasDebrief) DrawDebrief(ref y, w, s, P);
            // One sortie at a time: while one is out the picker is replaced by the away card.
            if (_sortie != null) DrawAway(ref y, w, s, P, now);
            else DrawDispatch(ref y, w, vh, s, P, now);
            if (_logViews.Count > 0)
            {
                Section(ref y, w, "DEBRIEFS", _logNote, P);
                foreach (LogView v in _logViews)
                {
                    Rect lr = UiLayout.Place(UiSchema.CircuitLog, new Rect(0, y, w, 50 * s));
                    if (y + 50 * s >= -4 * s && y <= vh + 4 * s)   // off-screen rows cost their height only
                    {
                    UIKit.DrawPanel(lr, P.Deep, A(v.FamCol, 0.6f), UiSchema.CircuitLog, 10, 1.5f);
                    Fit(new Rect(lr.x + 10 * s, lr.y + 6 * s, lr.width * 0.62f, UIKit.LineH(_row)), v.Head, _row, TierColor(v.Tier, P));
                    Fit(new Rect(lr.xMax - lr.width * 0.36f, lr.y + 8 * s, lr.width * 0.36f - 10 * s, UIKit.LineH(_small)), v.When.Get(now), _small, P.Dim);
                    Fit(new Rect(lr.x + 10 * s, lr.y + 28 * s, lr.width - 20 * s, UIKit.LineH(_small)), v.First, _small, P.Dim);
                    }
                    // Advances 56*s per row, plus any extra height Place gave it.
                    y += 56 * s + (lr.height - 50f * s);
                }
            }
        }

        private static Color TierColor(string tier, Palette P)
        {
            // FLAWLESS is gold and SCARRED red; any other tier is drawn in ink.
            return tier == "FLAWLESS" ? P.Gold : tier == "SCARRED" ? P.Red : P.Ink;
        }

        private static void DrawDebrief(ref float y, float w, float s, Palette P)
        {
            float lh = UIKit.LineH(_small);
            // Height grows by one small line plus 2*s per bullet: three lines at 14 px with s = 1
            // give 86 + 48 = 134.
            float dh = 86 * s + _debLines.Length * (lh + 2 * s);
            Rect dr = UiLayout.Place(UiSchema.CircuitDebrief, new Rect(0, y, w, dh));
            // The border takes the tier's colour.
            UIKit.DrawPanel(dr, P.Deep, TierColor(_deb.Tier, P), UiSchema.CircuitDebrief, 12, 2.5f, 8);
            Label(new Rect(dr.x + 12 * s, dr.y + 8 * s, dr.width - 24 * s, lh), _debHead, _small, P.Teal);
            Label(new Rect(dr.x + 12 * s, dr.y + 24 * s, dr.width * 0.6f, UIKit.LineH(_big)), _deb.Tier, _big, TierColor(_deb.Tier, P));
            Fit(new Rect(dr.x + dr.width * 0.55f, dr.y + 28 * s, dr.width * 0.45f - 12 * s, UIKit.LineH(_row)), _debPay, _row, P.Gold);
            float ly = dr.y + 60 * s;
            foreach (string ln in _debLines)
            {
                Fit(new Rect(dr.x + 16 * s, ly, dr.width - 32 * s, lh), ln, _small, P.Ink);
                ly += lh + 2 * s;
            }
            // Advances by the requested height plus any growth from Place and an 8*s gap.
            y += dh + 8 * s + (dr.height - dh);
        }

        private static void DrawAway(ref float y, float w, float s, Palette P, long now)
        {
            SortieRow so = _sortie;
            // Back at EndsAt exactly, the same test as the tab dot.
            bool back = now >= so.EndsAt;
            Color fc = FamColor(so.Fam);
            float ah = 150 * s;
            Rect ar = UiLayout.Place(UiSchema.CircuitAway, new Rect(0, y, w, ah));
            UIKit.DrawPanel(ar, P.Deep, fc, UiSchema.CircuitAway, 12, 2.5f, back ? 8 : 0);
            Label(new Rect(ar.x + 12 * s, ar.y + 8 * s, ar.width - 24 * s, UIKit.LineH(_small)), back ? "THE SQUAD IS BACK" : "THE SQUAD IS AWAY", _small, P.Teal);
            Fit(new Rect(ar.x + 12 * s, ar.y + 24 * s, ar.width - 24 * s, UIKit.LineH(_big)), _awayTitle, _big, fc);
            float sy = ar.y + 56 * s;
            foreach (AwaySeed a in _awaySeeds)
            {
                Fit(new Rect(ar.x + 16 * s, sy, ar.width * 0.65f, UIKit.LineH(_small)), a.Name, _small, P.Ink);
                Fit(new Rect(ar.x + ar.width * 0.62f, sy, ar.width * 0.38f - 16 * s, UIKit.LineH(_small)), a.FamText, _small, a.Match ? P.Gold : a.FamCol);
                sy += UIKit.LineH(_small) + 2 * s;
            }
            Rect btn = new Rect(ar.x + 12 * s, ar.yMax - 46 * s, ar.width - 24 * s, 38 * s);
            if (back)
            {
                if (Btn(btn, "DEBRIEF", UIKit.BtnPri))
                {
                    // The sortie's band is passed along, since SetDebrief needs it for the
                    // heading.
                    if (_store.ServerLedger) DebriefOnline(so.Fam);
                    else
                    {
                        SortieDebrief d;
                        // FamOf is handed to the store, which resolves each squad member's family
                        // when scoring the debrief.
                        ClaimResult r = _store.ClaimSortie(NowMs(), FamOf, out d);
                        if (r.Why == null)
                        {
                            SetDebrief(d, so.Fam);
                            if (!Pay(Jackpot.Here(), r.Paid, r.Balance)) Play("coins");
                            Haptics.Buzz(18);
                            Toast(d.Tier + "  +" + d.Bits + " BITS");
                            AfterClaim();
                            Guide.Mark("circuit.claimed", Sortie, d.Bits);
                        }
                        else { Play("error"); Toast(r.Why.ToUpperInvariant(), true); }
                    }
                }
            }
            else
            {
                // Span is floored at 1 ms so a zero-length sortie cannot divide by zero.
                long span = Math.Max(1L, so.EndsAt - so.T0);
                long leftMs = so.EndsAt - now;
                // With a 4h span and 1h left the bar is 0.75 full.
                Bar(new Rect(btn.x, btn.y + 4 * s, btn.width, 8 * s), 1f - (float)leftMs / span, fc, P);
                long leftMin = leftMs / 60000;   // the countdown re-formats once a minute
                if (leftMin != _awayLeftMin) { _awayLeftMin = leftMin; _awayLeft = "RETURNS IN " + Sorties.HM(leftMs).ToUpperInvariant() + "  -  the deep does not return calls"; }
                Fit(new Rect(btn.x, btn.y + 16 * s, btn.width, UIKit.LineH(_row)), _awayLeft, _row, P.Ink);
            }
            y += ah + 8 * s + (ar.height - ah);
        }

        /// <summary>The finished sortie, against the Nexus: the local preview names the debrief and its ledger id, the server pays it.
        /// A refusal because a newer sortie was sent from another phone retires the lapsed one here.</summary>
        private static async void DebriefOnline(string fam)
        {
            SortieDebrief d; string id;
            // The preview builds the debrief and returns its ledger id without claiming, so the
            // server is asked to pay that exact amount.
            string gate = _store.SortiePreview(NowMs(), FamOf, out d, out id);
            if (gate != null) { Play("error"); Toast(gate.ToUpperInvariant(), true); return; }
            if (!NexusReady()) return;
            ArchiveStore store = _store;   // the archive and the account the server stamps this for
            if (Nexus.AccountSlot != store.Slot) { Play("error"); Toast("THIS ARCHIVE IS NOT THE SIGNED-IN ACCOUNT'S", true); return; }
            _claiming = true;
            Vector2 from = Jackpot.Here();
            try
            {
                // Kind "sortie", the sortie's ledger id, and the previewed bits as the amount.
                ServerPaid paid = await Nexus.Claim(Sortie, id, d.Bits);
                if (_store != store || Nexus.AccountSlot != store.Slot) { Debug.LogWarning("[CIRCUIT] the archive or the account changed while sortie " + id + " was claimed -- not recorded here"); return; }
                // d is handed back by the store, so the debrief is restated to match what the
                // server paid.
                ClaimResult r = _store.ClaimSortie(NowMs(), FamOf, out d, paid);
                if (r.Why == null)
                {
                    SetDebrief(d, fam);
                    if (!Pay(from, paid.Already ? 0 : paid.Paid, r.Balance)) Play("coins");
                    Haptics.Buzz(18);
                    Toast(d.Tier + "  " + PaidLine(paid, paid.Paid));
                    AfterServerClaim();
                    Guide.Mark("circuit.claimed", Sortie, paid.Paid);
                }
                else { Play("error"); Toast(r.Why.ToUpperInvariant(), true); }
            }
            catch (NexusException e)
            {
                // A refusal mentioning "lapsed" retires this sortie locally when the store agrees,
                // replacing the generic error toast.
                if (e.Kind == NexusFail.Refused && (e.Message ?? "").IndexOf("lapsed", StringComparison.OrdinalIgnoreCase) >= 0 && _store != null && _store.RetireLapsedSortie(id, NowMs()))
                {
                    Play("error"); Toast("THIS SORTIE LAPSED - A NEWER ONE WAS SENT FROM ANOTHER PHONE", true);
                    AfterClaim();
                }
                else { Play("error"); Toast(e.Say(), true); }
            }
            finally { _claiming = false; }
        }

        private static void DrawDispatch(ref float y, float w, float vh, float s, Palette P, long now)
        {
            // the band picker
            Section(ref y, w, "TARGET BAND", null, P);
            Rect bandR = UiLayout.Place(UiSchema.CircuitBands, new Rect(0, y, w, 38 * s));
            // Four band chips share the width minus three 6*s gaps, so Sorties.Fams and
            // Sorties.FamCol must hold at least four entries.
            float bw = (bandR.width - 18 * s) / 4f;   // a 6px gap between chips
            for (int f = 0; f < 4; f++)
            {
                Rect br = new Rect(bandR.x + f * (bw + 6 * s), bandR.y, bw, bandR.height);
                Color col = FamColAt(f); bool on = _pickFam == f;
                UIKit.DrawPanel(br, on ? A(col, 0.3f) : P.Deep, on ? col : A(col, 0.5f), UiSchema.CircuitBands, 10, on ? 2.5f : 1.5f, on ? 6 : 0);
                Fit(new Rect(br.x + 4 * s, br.y + 10 * s, br.width - 8 * s, UIKit.LineH(_small)), Sorties.Fams[f], _small, on ? P.Ink : col);
                // Tapping picks a band; there is no way to clear the choice back to none.
                if (UIKit.Button(br, "", GUIStyle.none) && !_dragged) { _pickFam = f; Play("toggle"); }
            }
            y += 44 * s + (bandR.height - 38f * s);

            // duration
            Section(ref y, w, "DURATION", null, P);
            Rect hrR = UiLayout.Place(UiSchema.CircuitHours, new Rect(0, y, w, 36 * s));
            float hw = (hrR.width - 12 * s) / 3f;
            for (int i = 0; i < 3; i++)
                if (UIKit.FitButton(new Rect(hrR.x + i * (hw + 6 * s), hrR.y, hw, hrR.height), HRS_LBL[i], _pickHrs == i ? UIKit.TabOn : UIKit.Tab) && !_dragged) { _pickHrs = i; Play("toggle"); }
            y += 42 * s + (hrR.height - 36f * s);

            // the odds panel + the dispatch button
            string fam = _pickFam >= 0 ? Sorties.Fams[_pickFam] : null;
            int aff = 0;
            // Affinity counts picked buddies whose family matches the band, 0..3.
            foreach (string id in _pick) if (fam != null && FamOf(id) == fam) aff++;
            int hrs = Sorties.Hours[_pickHrs];
            bool full = _pick.Count == 3 && fam != null;
            bool was = GUI.enabled;
            {
                // The odds strings are rebuilt only when the pick changes.
                int ock = aff | (_pickHrs << 2) | ((_pickFam + 1) << 4) | (_pick.Count << 7);
                if (ock != _oddsKey)
                {
                    _oddsKey = ock;
                    // Each matching buddy raises the FLAWLESS odds by 14 points from 18% and cuts
                    // SCARRED by 6 points from 25%, floored at 6%. Affinity 2 gives 46% and 13%.
                    double o1 = 0.18 + 0.14 * aff, o2 = Math.Max(0.06, 0.25 - 0.06 * aff);
                    // For a 4-hour sweep at affinity 2: 4 * 9 * 1.3 = 46.8, rounded to 47.
                    int std = Math.Max(5, JsMath.RoundInt(hrs * 9 * (1 + 0.15 * aff)));             // the displayed STANDARD bits, floored at 5
                    _oddsA = "SQUAD " + _pick.Count + " / 3" + (fam != null ? "   -   AFFINITY " + aff + " / 3" : "   -   choose a band");
                    _oddsB = "FLAWLESS " + Mathf.RoundToInt((float)o1 * 100) + "%  (x1.6)   STANDARD ~" + std + "   SCARRED " + Mathf.RoundToInt((float)o2 * 100) + "%  (x0.55)";
                    _oddsBtn = full ? "DISPATCH  -  " + hrs + "H IN THE " + fam + " BAND" : "PICK A BAND AND THREE READY BUDDIES";
                }
            }
            Rect odR = UiLayout.Place(UiSchema.CircuitOdds, new Rect(0, y, w, 92 * s));
            UIKit.DrawPanel(odR, P.Deep, P.Line, UiSchema.CircuitOdds, 12, 1.5f);
            Fit(new Rect(odR.x + 12 * s, odR.y + 8 * s, odR.width - 24 * s, UIKit.LineH(_small)), _oddsA, _small, P.Ink);
            Fit(new Rect(odR.x + 12 * s, odR.y + 26 * s, odR.width - 24 * s, UIKit.LineH(_small)), _oddsB, _small, P.Dim);
            // The button is enabled only with a band and three buddies, and only if the GUI was
            // already enabled; the prior state is restored after.
            GUI.enabled = full && was;
            if (Btn(new Rect(odR.x + 12 * s, odR.yMax - 46 * s, odR.width - 24 * s, 38 * s), _oddsBtn, UIKit.BtnPri) && full)
            {
                // The squad is copied so later roster taps cannot change the list the server call
                // is using.
                if (_store.ServerLedger) DispatchOnline(new List<string>(_pick), fam, hrs);   // the server opens the sortie first
                else
                {
                    // Offline the store dispatches at once; the pick is cleared only on success.
                    string err = _store.DispatchSortie(_pick, fam, hrs, NowMs());
                    if (err == null)
                    {
                        Play("confirm"); Haptics.Buzz(14);
                        Toast("THE SQUAD IS AWAY  -  BACK IN " + hrs + "H");
                        _pick.Clear(); AfterClaim();
                    }
                    else { Play("error"); Toast(err.ToUpperInvariant(), true); }
                }
            }
            GUI.enabled = was;
            y += 98 * s + (odR.height - 92f * s);

            // the roster to pick from - every owned buddy
            Section(ref y, w, "THE SQUAD", "tap three ready buddies", P);
            float rowH = 46 * s;
            foreach (EntityRow r in _all)
            {
                Rect rr = UiLayout.Place(UiSchema.CircuitSquad, new Rect(0, y, w, rowH));
                // Off-screen roster rows only advance y, keeping the content height exact.
                if (y + rowH < -4 * s || y > vh + 4 * s) { y += rr.height + 4 * s; continue; }   // off-screen rows cost their height only
                bool on = _pick.Contains(r.Id);
                bool rest = Resting(r.Id, now);
                SqText st = SquadText(r, now, rest);
                // A buddy from the chosen band is starred and drawn in gold.
                bool match = fam != null && st.Fam == fam;
                UIKit.DrawPanel(rr, on ? A(P.Teal, 0.18f) : P.Deep, on ? P.Teal : P.Line, UiSchema.CircuitSquad, 10, on ? 2 : 1, 0);
                Color rc = ArchiveTheme.Rarity(r.Rarity);
                Fit(new Rect(rr.x + 12 * s, rr.y + 5 * s, rr.width * 0.55f, UIKit.LineH(_row)), st.Name, _row, rest ? A(rc, 0.45f) : rc);
                Fit(new Rect(rr.x + 12 * s, rr.y + 5 * s + UIKit.LineH(_row), rr.width * 0.55f, UIKit.LineH(_small)), st.Line, _small, P.Dim);
                Fit(new Rect(rr.x + rr.width * 0.58f, rr.y + 6 * s, rr.width * 0.42f - 12 * s, UIKit.LineH(_small)), match ? st.FamStar : st.FamPlain, _small, match ? P.Gold : FamColor(st.Fam));
                Fit(new Rect(rr.x + rr.width * 0.58f, rr.y + 24 * s, rr.width * 0.42f - 12 * s, UIKit.LineH(_small)), rest ? st.Rest : on ? "IN THE SQUAD" : "READY", _small, rest ? P.Red : on ? P.Teal : P.Dim);
                // Tapping toggles membership. A resting buddy is refused with a toast, and a
                // fourth pick is refused.
                if (UIKit.Button(rr, "", GUIStyle.none) && !_dragged)
                {
                    if (on) { _pick.Remove(r.Id); Play("toggle"); }
                    else if (rest) { Play("error"); Toast(BuddyName.Upper(r.Name ?? "THIS BUDDY", r.Id) + " IS RESTING", true); }
                    else if (_pick.Count >= 3) { Play("error"); Toast("A SQUAD IS THREE", true); }
                    else { _pick.Add(r.Id); Play("toggle"); }
                }
                y += rr.height + 4 * s;
            }
        }

        /// <summary>A roster row's words, minted once per buddy; only the rest countdown re-formats, once a minute.</summary>
        private static SqText SquadText(EntityRow r, long now, bool rest)
        {
            SqText t;
            if (!_sqText.TryGetValue(r.Id, out t))
            {
                // The whole cache is dropped once it passes 512 entries.
                if (_sqText.Count > 512) _sqText.Clear();
                string f = FamOf(r.Id);
                t = new SqText { Name = BuddyName.Upper(r.Name ?? "?", r.Id), Line = (r.Rarity ?? "").ToUpperInvariant() + "  " + (r.FormFactor ?? "").ToUpperInvariant(),
                    Fam = f, FamPlain = (f ?? "?"), FamStar = (f ?? "?") + "  *" };
                _sqText[r.Id] = t;
            }
            if (rest)
            {
                long rl = RestLeft(r.Id, now);
                long rm = rl / 60000;
                // The rest text re-formats only when the remaining whole minutes change, or the
                // first time it is needed.
                if (t.Rest == null || rm != t.RestMin) { t.RestMin = rm; t.Rest = "RESTS " + Sorties.HM(rl).ToUpperInvariant(); }
            }
            return t;
        }

        // --- replays ------------------------------------------------------------------------------

        private static bool DrawReplays(ref float y, float w, float vh, float s, Palette P, long now)
        {
            { string intro = _hue.Dim(REPLAY_INTRO, P); float introH = H(_val, intro, w - 8 * s); Label(new Rect(4 * s, y, w - 8 * s, introH), intro, _val, Color.white); y += introH + 8 * s; }
            // With no replays a dimmed note fills the page, and the method returns false.
            if (_replays.Count == 0)
            {
                string none = _hue.Dim("No battles to watch yet - fight one and it will wait here.", P);
                float nh = H(_smallC, none, w - 24 * s) + 24 * s;
                Rect nr = UiLayout.Place(UiSchema.CircuitNote, new Rect(0, y, w, nh));
                UIKit.DrawPanel(nr, P.Deep, P.Line, UiSchema.CircuitNote, 12, 1.5f);
                Label(new Rect(nr.x + 12 * s, nr.y + 12 * s, nr.width - 24 * s, nr.height - 24 * s), none, _smallC, Color.white);
                y += nr.height + 6 * s;
                return false;
            }
            // Bounded by both lists, so a length mismatch cannot index past either.
            for (int i = 0; i < _replays.Count && i < _replayViews.Count; i++)
            {
                BattleRow b = _replays[i];
                ReplayView v = _replayViews[i];
                float rh = 70 * s;
                Rect rr = UiLayout.Place(UiSchema.CircuitReplay, new Rect(0, y, w, rh));
                // Gold for a win, red for a loss or forfeit, blue otherwise; the border takes it
                // at 70% alpha.
                Color ac = v.Kind == 0 ? P.Gold : v.Kind == 1 ? P.Red : P.Blue;
                UIKit.DrawPanel(rr, P.Deep, A(ac, 0.7f), UiSchema.CircuitReplay, 12, 1.5f);
                float tw = rr.width - 130 * s;
                Fit(new Rect(rr.x + 12 * s, rr.y + 8 * s, tw, UIKit.LineH(_row)), v.L1, _row, ac);
                Fit(new Rect(rr.x + 12 * s, rr.y + 8 * s + UIKit.LineH(_row), tw, UIKit.LineH(_small)), v.L2, _small, P.Ink);
                Fit(new Rect(rr.x + 12 * s, rr.y + 10 * s + UIKit.LineH(_row) + UIKit.LineH(_small), tw, UIKit.LineH(_small)), v.Third(now), _small, P.Dim);
                if (Btn(new Rect(rr.xMax - 112 * s, rr.y + (rr.height - 40 * s) / 2f, 100 * s, 40 * s), "WATCH", UIKit.BtnPri))
                {
                    Play("confirm");
                    _store.SetPref("arena_replay", b.Id.ToString(CultureInfo.InvariantCulture));   // the arena scene reads which stored fight to play
                    Debug.Log("[CIRCUIT] replay " + b.Id + " (" + b.Mode + " " + b.Result + ") -> the arena");
                    // Visible is set false directly before the scene load, and returning true
                    // tells Draw to stop handling this event.
                    Visible = false;
                    SceneManager.LoadScene("Arena");
                    return true;
                }
                y += rh + 6 * s;
            }
            return false;
        }
    }
}
