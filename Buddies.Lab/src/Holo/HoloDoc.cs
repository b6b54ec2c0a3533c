/*
 * Keeps one editable vale layout, a fill-mark list aligned with its pieces, and an ordered
 * selection of piece indices, and records each committed edit as a whole-layout JSON snapshot in a
 * bounded history. The edit methods share one order: BeginOp resizes the fill marks and captures
 * the selection to undo to, the method writes clamped and quantized values into the layout, then
 * Commit snapshots it, repairs an illegal layout through a parse round trip, and adds a step
 * unless the text is unchanged. Live gestures write directly and bump Version through Touch,
 * leaving the single history entry to EndLive or EnvEnd. Undo and Redo re-parse a step's stored
 * text and copy it into the same layout object, so holders of Layout see the change in place.
 * Version follows layout changes and SelVersion follows selection and tool state, so views can
 * redraw on either.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Buddies.Habitat.Kit;

namespace Buddies.Lab.Holo
{
    /// <summary>The Holodeck document: the edit surface of the free-build tool.
    ///
    ///   It holds one vale layout and serializes through
    /// Buddies.Habitat.Kit.ValeLayoutJson, the paved contract (ToJson / Parse / IsLegal).
    ///
    ///   - ONE dirty bit and ONE snapshot: `Version` is SELECTION-INDEPENDENT (an
    ///     edit or a restored step bumps it; changing which piece is selected does
    ///     NOT), `SelVersion` counts the selection. The snapshot is
    ///     ValeLayoutJson.ToJson of the whole layout with the NON-TEXT layers
    ///     (name/theme/meta) blanked.
    ///   - THE HISTORY: one snapshot per COMMITTED CHANGE -- Undo steps back one
    ///     history entry, Redo forward one, any new change clears the forward
    ///     tail. At most 64 steps back are kept.
    ///   - LIVE DRAGS: a slider or a grab-to-place gesture LIVE-writes the layout
    ///     and raises the dirty bit per frame; EndLive commits ONE entry against
    ///     the gesture-start selection, or nothing if the text ended where it
    ///     started.
    ///   - THE SELECTION is numeric: an ordered LIST of piece indices. It is
    ///     NEVER serialized.
    ///   - Every stored number goes through Q, the exporter's quantizing grammar.
    /// </summary>
    public sealed partial class HoloDoc
    {
        // ==== the field catalogue (one table: slider min/max/scale/label) ========

        private sealed class FieldDef
        {
            /// <summary>
            /// Min and Max bound every value written through Set; Scale is the step count per unit
            /// handed to Q, so 1000 keeps three decimals and 10 keeps one.
            /// </summary>
            public string Label; public double Min, Max, Scale;
            /// <summary>
            /// OnBrush lets a write made with nothing selected land on the idle brush; Put stores
            /// an already clamped and quantized value into one piece.
            /// </summary>
            public bool OnBrush; public System.Action<Placed, double> Put;
        }

        /// <summary>
        /// Keyed by the short names the inspector passes to Set and FieldRange; x, z and y are not
        /// OnBrush, so a write to them with no selection is dropped rather than tuning the brush.
        /// The slider ranges sit inside the wider clamps Fix applies, for example size 0.2..6 here
        /// against 0.01..60 in Fix.
        /// </summary>
        private static readonly Dictionary<string, FieldDef> Fields = new Dictionary<string, FieldDef>(StringComparer.Ordinal)
        {
            {"x", FD("x", -1000, 1000, 1000, false, delegate(Placed p, double v) { p.X = v; })},
            {"z", FD("z", -1000, 1000, 1000, false, delegate(Placed p, double v) { p.Z = v; })},
            {"y", FD("height above ground", -100, 500, 1000, false, delegate(Placed p, double v) { p.Y = v; })},
            {"s", FD("size", 0.2, 6, 1000, true, delegate(Placed p, double v) { p.S = v; })},
            {"h", FD("height", 0.3, 3, 1000, true, delegate(Placed p, double v) { p.H = v; })},
            {"w", FD("width", 0.3, 3, 1000, true, delegate(Placed p, double v) { p.W = v; })},
            {"ry", FD("rotation", 0, 360, 10, true, delegate(Placed p, double v) { p.Ry = v; })},
            {"tx", FD("tilt x", -0.5, 0.5, 1000, true, delegate(Placed p, double v) { p.Tx = v; })},
            {"tz", FD("tilt", -0.5, 0.5, 1000, true, delegate(Placed p, double v) { p.Tz = v; })},
            {"hue", FD("hue", 0, 1, 1000, true, delegate(Placed p, double v) { p.Hue = v >= 1 ? 0 : v; })},
            {"sat", FD("tint", 0, 1, 1000, true, delegate(Placed p, double v) { p.Sat = v; })},
            {"bright", FD("brightness", 0.4, 1.6, 1000, true, delegate(Placed p, double v) { p.Bright = v; })},
        };

        /// <summary>
        /// Shorthand constructor so each table row of Fields stays on one line.
        /// </summary>
        private static FieldDef FD(string label, double min, double max, double scale, bool onBrush, System.Action<Placed, double> put)
        {
            return new FieldDef { Label = label, Min = min, Max = max, Scale = scale, OnBrush = onBrush, Put = put };
        }

        /// <summary>A field's slider range (the inspector and the tool box hang
        /// their steppers off it). False = no such field.</summary>
        public static bool FieldRange(string field, out double min, out double max)
        {
            // Both outputs are zeroed first, so a null or unknown field returns false with defined
            // values.
            min = max = 0;
            FieldDef d;
            if (field == null || !Fields.TryGetValue(field, out d)) return false;
            min = d.Min; max = d.Max;
            return true;
        }

        // ==== the snapshot history + numbers-only dirty ==========================

        public const int UndoDepth = 64;
        public const int MaxPrefabs = 128;     // the library's cap
        public const int MaxPrefabItems = 1000;   // one prefab's cap
        /// <summary>
        /// The library lives outside the layout and its history: MakePrefab and DeletePrefab raise
        /// PrefabsDirty, not Dirty or Version, and Undo never touches it.
        /// </summary>
        private readonly List<HoloPrefab> _prefabs = new List<HoloPrefab>();
        /// <summary>
        /// Returns the live list itself, so a caller holding it sees every later change to the
        /// library.
        /// </summary>
        public List<HoloPrefab> Prefabs { get { return _prefabs; } }

        /// <summary>True when the library has changed (set by MakePrefab and
        /// DeletePrefab).</summary>
        public bool PrefabsDirty;

        public const int ScatterCount = 12;    // pieces per scatter
        /// <summary>
        /// The cap CleanAscii applies to the document name, the layout name and prefab names.
        /// </summary>
        public const int MaxName = 48;
        public const int MaxBookmarkName = 48;
        /// <summary>
        /// Bookmarks and slot hints are capped only when a new name or kind is added; replacing an
        /// existing one is allowed at the cap.
        /// </summary>
        public const int MaxBookmarks = 8;
        public const int MaxSlots = 16;

        /// <summary>One step of the history: the whole layout as EXACT game
        /// JSON, the fill mask FROM THE SAME MOMENT, plus what the step was.</summary>
        private sealed class Step
        {
            /// <summary>
            /// The layout JSON with name, theme and meta blanked, as made by SnapText; Commit and
            /// Unfinished compare it ordinally with the current text to spot an edit that changed
            /// nothing.
            /// </summary>
            public string Text;
            public bool[] Fill;          // one flag per piece, index-aligned
            public int[] SelAfter;       // the selection this step lands on
            public int[] SelBefore;      // the selection it undoes to
            public string What;          // the brick's line ("nudge", "color sat"...)
            public string Desc;          // the report text
        }

        /// <summary>The current move gesture: the grabbed piece, the moved
        /// indices and their start positions.</summary>
        private sealed class Drag
        {
            /// <summary>
            /// Idx copies the selection at gesture start, in order, so MoveTo can tell when the
            /// selection changed and a fresh drag is needed.
            /// </summary>
            public int Grab;
            public int[] Idx;
            /// <summary>
            /// X0 and Z0 are each moved piece's start position, index-aligned with Idx; GX0 and GZ0
            /// are the grabbed piece's start, the origin every frame's offset is measured from.
            /// </summary>
            public double[] X0;
            public double[] Z0;
            public double GX0;
            public double GZ0;
        }

        /// <summary>
        /// The same object for the whole life of the document: Restore and Commit's repair copy
        /// into it rather than replacing it.
        /// </summary>
        public ValeLayout Layout { get { return _L; } }

        private ValeLayout _L;
        /// <summary>
        /// Holds clones, so edits made after Copy to the source pieces do not change what Paste
        /// inserts.
        /// </summary>
        private readonly List<Placed> _clip = new List<Placed>();   // the LAB's own COPY/PASTE clipboard
        private readonly List<double[]> _draft = new List<double[]>(); // PATH draw: the vertices clicked so far, NOT YET part of the layout
        /// <summary>
        /// Separate from the layout's own name; SnapText blanks the layout name, so a rename alone
        /// never produces a history step.
        /// </summary>
        public string Name = "";             // the document's name

        /// <summary>
        /// Raised by Touch, by Commit, by EnvBegin and by every Restore, so an undo or redo also
        /// counts as an unsaved change.
        /// </summary>
        public bool Dirty;                   // unsaved changes
        public int Version { get { return _version; } }   // THE selection-independent snapshot ticket
        public int SelVersion { get { return _selVersion; } }// THE selection ticket
        public string LastOp { get; private set; }
        private int _version, _selVersion;
        /// <summary>
        /// Bumped by every AddPiece and never lowered by deletes or undo; VaryXf and Scatter fold
        /// it into their hash keys, so successive pieces at the same spot still vary.
        /// </summary>
        private int _uid = 1;                // 1 + the piece count on open
        /// <summary>
        /// Kept as a Placed so Place and Scatter can Clone it; an empty K means no kind is picked,
        /// which both of them refuse.
        /// </summary>
        private readonly Placed _brush = new Placed             // the tool's SETTINGS (kind + the four dials)
        {
            K = "", S = 1, H = 1, W = 1, Ry = 0, Tx = 0, Tz = 0, Hue = 0.33, Sat = 0, Bright = 1,
        };
        /// <summary>
        /// Read by SnapXZ, SnapAngle, Place and MoveTo; with snapping on, placed and moved pieces
        /// give up any explicit height.
        /// </summary>
        public readonly HoloSnap Snap = new HoloSnap();
        public bool Vary = true;             // the default-on dressing variation
        /// <summary>
        /// _sel keeps selection order, with Primary as its last entry, while _selSet answers
        /// IsSelected; SetSel always replaces both together.
        /// </summary>
        private List<int> _sel = new List<int>();
        private HashSet<int> _selSet = new HashSet<int>();
        /// <summary>
        /// Index-aligned with _L.Placed, true for generated fill pieces; it is not in the snapshot
        /// text, which is why each Step carries its own copy.
        /// </summary>
        private List<bool> _fill = new List<bool>();
        private HoloPathKind _pathMode;

        /// <summary>
        /// _hist[_cur] always matches the last committed layout; entries before it are the undo
        /// trail and entries after it the redo tail.
        /// </summary>
        private readonly List<Step> _hist = new List<Step>();
        private int _cur;
        /// <summary>
        /// True while a slider or drag has written the layout without committing; _liveSelBefore is
        /// the selection captured at the gesture's first live write.
        /// </summary>
        private bool _live;
        private int[] _liveSelBefore = new int[0];
        private string _liveWhat = "", _liveDesc = "";
        private Drag _drag;                  // the current move gesture (state, not layout)
        /// <summary>
        /// Spans an EnvBegin..EnvEnd gesture; while it is set, env writes reuse _envSelBefore so
        /// the gesture undoes to one selection.
        /// </summary>
        private bool _envOpen;               // an environment/chip gesture is open
        private int[] _envSelBefore = new int[0];

        /// <summary>
        /// Cached once by reflection: CopyInto walks every public instance field, so a field
        /// ValeLayout gains is copied with no change here.
        /// </summary>
        private static readonly FieldInfo[] LayoutFields =
            typeof(ValeLayout).GetFields(BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Construction goes through New or FromJson, and both call Open, which writes history step
        /// 0.
        /// </summary>
        private HoloDoc(ValeLayout L) { _L = L; LastOp = ""; }

        public static HoloDoc New(ValeLayout from, string name)
        {
            ValeLayout L;
            // A null source starts an empty version-4 vale with a default environment and the
            // buddy enabled.
            if (from == null)
            {
                // A fresh empty vale with a default world (so lights and nebula render).
                L = new ValeLayout
                {
                    V = 4, Seed = "vale-6", Tod = "day", Dens = 0, Buddy = true,
                    Env = HoloEnvSchema.DefaultEnv(),
                };
            }
            else
            {
                // A private COPY through the game's own round trip: the open vale
                // is never aliased.
                string w;
                // The parse warning in w is not used; the copy is whatever the game's own parser
                // rebuilds from the serialized source.
                L = ValeLayoutJson.Parse(ValeLayoutJson.ToJson(from), out w);
            }
            var d = new HoloDoc(L);
            d.Open(name, true);
            return d;
        }

        /// <summary>
        /// The parser's warning goes back to the caller; with nameWins false the layout keeps a
        /// non-empty name from the JSON, while the document's Name still prefers the given one.
        /// </summary>
        public static HoloDoc FromJson(string json, string name, out string warning)
        {
            var d = new HoloDoc(ValeLayoutJson.Parse(json, out warning));
            d.Open(name, false);
            return d;
        }

        /// <summary>
        /// Normalizes the layout and writes step 0 with an empty selection, so Undo can never go
        /// below the opened state.
        /// </summary>
        private void Open(string name, bool nameWins)
        {
            _L.V = 4;   // a fresh save writes the plain shape out
            string n = CleanAscii(name, MaxName);
            // Example: New with name "Reef" renames the copy to Reef; FromJson with "Reef" over a
            // layout named "Bay" keeps Bay in the layout but sets the document Name to Reef.
            if (nameWins && n.Length > 0) _L.Name = n;
            else if (string.IsNullOrEmpty(_L.Name)) _L.Name = n;
            _L.Name = CleanAscii(_L.Name, MaxName);   // an imported longer name is cut to 48
            if (string.IsNullOrEmpty(_L.Theme)) _L.Theme = "authored";           // the editor's fallback
            if (string.IsNullOrEmpty(_L.Kit)) _L.Kit = "base";
            Name = n.Length > 0 ? n : _L.Name;
            // Starts one past the opened piece count, so in a 10-piece vale the first added
            // piece's variation hash uses 11.
            _uid = 1 + _L.Placed.Count;
            // Run before the first snapshot so step 0's Fill holds one false per piece; opened
            // pieces are never treated as fill.
            SyncMarks();
            _hist.Add(new Step
            {
                Text = SnapText(), Fill = _fill.ToArray(), SelAfter = new int[0], SelBefore = new int[0],
                What = "open", Desc = "opened",
            });
            _cur = 0;
            LastOp = "opened " + Num(_L.Placed.Count) + " pieces";
        }

        // ==== the snapshot: one canonical text, one ticket =======================

        /// <summary>THE ON-DISK TEXT: the game's own serializer.</summary>
        public string ToJson()
        {
            // Forces version 4 before writing, whatever version the layout was parsed from.
            _L.V = 4;
            return ValeLayoutJson.ToJson(_L);
        }

        /// <summary>CARRY UP THE SETTINGS (the shell hands a live document its
        /// predecessor's UI state across an open): snap, the variation flag, the
        /// BRUSH SETTINGS (the kind and the four dials), the COPY/PASTE clipboard,
        /// and the PREFABS LIBRARY. Session state -- no snapshot or dirty movement.</summary>
        public void TakeSettingsFrom(HoloDoc o)
        {
            // Null and self are ignored, since clearing its own clipboard and library before
            // copying them would lose both.
            if (o == null || object.ReferenceEquals(o, this)) return;
            Snap.On = o.Snap.On; Snap.Grid = o.Snap.Grid; Snap.Angle = o.Snap.Angle;
            Vary = o.Vary;
            // THE BRUSH: the kind and the four dials are the hand-builder's
            // CURRENT SETTINGS.
            _brush.K = o._brush.K; _brush.S = o._brush.S; _brush.H = o._brush.H;
            _brush.W = o._brush.W; _brush.Ry = o._brush.Ry; _brush.Tx = o._brush.Tx;
            _brush.Tz = o._brush.Tz; _brush.Hue = o._brush.Hue; _brush.Sat = o._brush.Sat;
            _brush.Bright = o._brush.Bright;
            _clip.Clear();                                          // cloned items: a deep copy
            for (int i = 0; i < o._clip.Count; i++) _clip.Add(Clone(o._clip[i]));
            _prefabs.Clear();                                        // PREFABS: a private copy, the predecessor's library is never aliased
            for (int i = 0; i < o._prefabs.Count; i++)
            {
                // Each item is cloned, so later edits in either document's library do not reach
                // the other.
                var dpf = new HoloPrefab { Name = o._prefabs[i].Name };
                for (int j = 0; j < o._prefabs[i].Items.Count; j++) dpf.Items.Add(Clone(o._prefabs[i].Items[j]));
                _prefabs.Add(dpf);
            }
            _selVersion++;                          // the views re-read the settings next draw
        }

        // ==== the list-based undo/redo ============================================

        public int UndoCount { get { return _cur; } }                 // steps back one away
        /// <summary>
        /// Example: history [open, place, move] with _cur 1 after one undo gives 3 - 1 - 1 = 1 redo
        /// step.
        /// </summary>
        public int RedoCount { get { return _hist.Count - 1 - _cur; } }  // committed forward steps
        public bool CanUndo { get { return _cur > 0 || _live; } }      // an open gesture CAN commit
        public bool CanRedo { get { return _cur < _hist.Count - 1; } }

        /// <summary>
        /// Called at the start of each edit: it resizes the fill marks, then returns the selection
        /// to restore on undo, preferring the one captured when an open live gesture began, so an
        /// edit made mid-gesture undoes to the pre-gesture selection.
        /// </summary>
        private int[] BeginOp()
        {
            SyncMarks();
            return _live ? _liveSelBefore : SelArray();
        }

        private void BeginLive(string what, string desc, int[] selBefore)
        {
            // Only the first call of a gesture records the selection; later calls just update the
            // label and report text, so EndLive uses the latest description.
            if (!_live) { _live = true; _liveSelBefore = selBefore ?? new int[0]; }
            _liveWhat = what; _liveDesc = desc;
            LastOp = desc;
        }

        private void Touch()
        {
            // Used by live writes: marks the layout changed for redraw and saving without writing
            // history.
            _version++;
            Dirty = true;
        }

        /// <summary>The snapshot text blanks the NON-TEXT layers (name/theme/meta):
        /// a change that only chose a display name is not an edit.</summary>
        private string SnapText()
        {
            // Name, theme and meta are saved and blanked; the finally block restores them even if
            // ToJson throws, so the layout never stays blank.
            string n = _L.Name, th = _L.Theme;
            LayoutMeta m = _L.Meta;
            _L.Name = "";
            _L.Theme = "";
            _L.Meta = null;
            try { return ValeLayoutJson.ToJson(_L); }
            finally { _L.Name = n; _L.Theme = th; _L.Meta = m; }
        }

        private bool Commit(string what, string desc, int[] selBefore)
        {
            // Any live, drag or env gesture ends here, whether or not a step is recorded.
            _live = false;
            _drag = null;
            _envOpen = false;
            _L.V = 4;
            string snap = SnapText();
            string why;
            if (!ValeLayoutJson.IsLegal(_L, out why))
            {
                // A layout that fails legality is re-read through its own text
                // and the reason is noted in the report.
                string w;
                // The re-read keeps only what Parse accepts; CopyInto puts the result back into
                // the same object, then SyncMarks and FilterSel drop fill marks and selected
                // indices beyond a shortened piece list.
                var re = ValeLayoutJson.Parse(ValeLayoutJson.ToJson(_L), out w);
                CopyInto(_L, re);
                _L.V = 4;
                snap = SnapText();
                desc += " (repaired: " + why + ")";
                SyncMarks();
                FilterSel();
            }
            var head = _hist[_cur];
            // A no-op still refreshes the head's fill marks, since fill flags are not part of the
            // text and can differ while the text is identical.
            if (string.Equals(snap, head.Text, StringComparison.Ordinal))
            {
                head.Fill = _fill.ToArray();
                return false;                  // the edit ended where it started: nothing recorded
            }
            _version++;
            Dirty = true;
            // A new step discards the redo tail: with 5 entries and _cur 2, RemoveRange(3, 2)
            // drops entries 3 and 4.
            if (_cur < _hist.Count - 1) _hist.RemoveRange(_cur + 1, _hist.Count - 1 - _cur);
            _hist.Add(new Step
            {
                Text = snap, Fill = _fill.ToArray(),
                SelAfter = SelArray(), SelBefore = selBefore ?? new int[0],
                What = what ?? "", Desc = desc ?? "",
            });
            _cur++;
            // The list holds the current step plus UndoDepth back; on the 66th entry the oldest is
            // removed and the cursor shifts down so it still points at the newest.
            if (_hist.Count > UndoDepth + 1)
            {
                _hist.RemoveAt(0);
                _cur--;
            }
            LastOp = desc ?? "";
            return true;
        }

        /// <summary>CLOSE the open gesture (a control released): ONE discrete edit
        /// against the gesture-start snapshot, or nothing if it ended neutral.</summary>
        public void EndLive(string what)
        {
            // The drag is cleared even with no live gesture, so the next MoveTo starts a fresh
            // drag from current positions.
            _drag = null;
            if (!_live) return;
            string desc = _liveDesc;
            // A null or empty what falls back to the label recorded by the last live write.
            if (!Commit(string.IsNullOrEmpty(what) ? _liveWhat : what, desc, _liveSelBefore))
                LastOp = "no change";
        }

        /// <summary>Unfinished work: a live gesture OR an open environment
        /// gesture whose current state differs from the last commit.</summary>
        private bool Unfinished()
        {
            if (_live) return true;
            // An open env gesture counts as unfinished only if its text differs from the head
            // step; one with no net change lets Undo step back normally.
            return _envOpen && !string.Equals(SnapText(), _hist[_cur].Text, StringComparison.Ordinal);
        }

        /// <summary>Restore THE COMMITTED entry at the cursor: layout, marks,
        /// selection -- the doc's identity and history stay.</summary>
        private void DropUnfinished()
        {
            // Re-reads the head's own text, so live writes made since the last commit are thrown
            // away and both tickets move.
            var head = _hist[_cur];
            Restore(head, head.SelAfter);
            _live = false;
            _drag = null;
            _envOpen = false;
        }

        public bool Undo()
        {
            // A first Undo during unfinished work only reverts to the last commit and returns
            // true; the next Undo steps back a history entry.
            if (Unfinished())
            {
                DropUnfinished();
                LastOp = "dropped the unfinished edit";
                return true;
            }
            _envOpen = false;
            if (_cur <= 0) { LastOp = "nothing to undo"; return false; }
            var leaving = _hist[_cur];
            _cur--;
            // The earlier step's text is loaded, but the selection comes from the step being left,
            // its SelBefore, so the user sees the pieces chosen before that edit.
            Restore(_hist[_cur], leaving.SelBefore);
            LastOp = leaving.Desc + " (" + _cur + " more to undo)";
            return true;
        }

        public bool Redo()
        {
            // The tail is checked first, so with nothing to redo an unfinished gesture is kept
            // rather than dropped.
            if (_cur >= _hist.Count - 1) { LastOp = "nothing to redo"; return false; }
            if (Unfinished()) DropUnfinished();
            _envOpen = false;
            _cur++;
            // Redo lands on the SelAfter of the step it re-applies.
            Restore(_hist[_cur], _hist[_cur].SelAfter);
            LastOp = _hist[_cur].Desc + " (" + (_hist.Count - 1 - _cur) + " more to redo)";
            return true;
        }

        /// <summary>Point the vale (and the fill marks, and the selection) at one
        /// history step: PARSE THE STEP'S OWN TEXT, copy across the whole layout
        /// minus the non-text layers (name/theme/meta stay the doc's own), bump
        /// BOTH tickets and mark the document dirty.</summary>
        private void Restore(Step s, int[] sel)
        {
            string w;
            var parsed = ValeLayoutJson.Parse(s.Text, out w);
            string n = _L.Name, th = _L.Theme;
            LayoutMeta m = _L.Meta;
            CopyInto(_L, parsed);
            _L.V = 4;
            // The snapshot held blanks for name, theme and meta, so the document's current ones
            // are put back over the parsed blanks.
            _L.Name = n; _L.Theme = th; _L.Meta = m;
            // The step's array is copied into a new list, so later edits never write into history.
            _fill = new List<bool>(s.Fill);
            SyncMarks();
            var ns = new List<int>();
            var nset = new HashSet<int>();
            // Indices beyond the restored piece count and duplicates are dropped, keeping the
            // original order.
            if (sel != null)
                for (int i = 0; i < sel.Length; i++)
                    if (Valid(sel[i]) && nset.Add(sel[i])) ns.Add(sel[i]);
            SetSel(ns);
            _envOpen = false;
            _drag = null;
            // Bumps Version and raises Dirty, so views redraw and the document counts as changed
            // after any undo or redo.
            Touch();
        }

        private void FilterSel()
        {
            // Calls SetSel only when something was dropped, so SelVersion moves only if the
            // selection really changed.
            var ns = new List<int>();
            var nset = new HashSet<int>();
            for (int i = 0; i < _sel.Count; i++)
                if (Valid(_sel[i]) && nset.Add(_sel[i])) ns.Add(_sel[i]);
            if (ns.Count != _sel.Count) SetSel(ns);
        }

        /// <summary>Field-by-field copy of the whole layout INCLUDING its unknown
        /// layers: plain fields assign by reference, read-only lists and
        /// dictionaries clear-and-refill (the elements themselves stay shared).</summary>
        private static void CopyInto(ValeLayout dst, ValeLayout src)
        {
            for (int i = 0; i < LayoutFields.Length; i++)
            {
                var f = LayoutFields[i];
                object val = f.GetValue(src);
                // Read-only fields cannot be reassigned, so their collections are refilled in
                // place; a read-only field that is neither an IList nor an IDictionary is left
                // untouched.
                if (f.IsInitOnly)
                {
                    var dl = f.GetValue(dst) as System.Collections.IList;
                    var sl = val as System.Collections.IList;
                    if (dl != null && sl != null)
                    {
                        dl.Clear();
                        foreach (object o in sl) dl.Add(o);
                    }
                    else
                    {
                        var dd = f.GetValue(dst) as System.Collections.IDictionary;
                        var sd = val as System.Collections.IDictionary;
                        if (dd != null && sd != null)
                        {
                            dd.Clear();
                            foreach (System.Collections.DictionaryEntry e in sd) dd.Add(e.Key, e.Value);
                        }
                    }
                }
                else f.SetValue(dst, val);
            }
        }

        // ==== the edit surface (every write: target(s) -> commit) ================
        //
        // NO-SELECTION RULE: a SET with no selection tunes the IDLE BRUSH (new
        // pieces). Every written value is clamped and quantized.

        private static double Fin(double v, double dflt) { return (double.IsNaN(v) || double.IsInfinity(v)) ? dflt : v; }
        /// <summary>
        /// Below lo gives lo, above hi gives hi; NaN fails both tests and passes through unchanged,
        /// which is why callers run Fin first.
        /// </summary>
        private static double Cl(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }
        /// <summary>THE EXPORTER'S GRAMMAR: Floor(v*scale+0.5)/scale + 0 -- the +0
        /// folds a rounded -0 to a single zero.</summary>
        internal static double Q(double v, double scale) { return Math.Floor(v * scale + 0.5) / scale + 0.0; }

        /// <summary>A hue at exactly 1.0 wraps to 0 (the same shade), never into 1
        /// -- the identical number must mean one thing.</summary>
        private static double Wrap01(double h)
        {
            // Example: 1.25 gives 0.25 and -0.25 gives 0.75; the f >= 1 test catches a tiny
            // negative such as -1e-17, where h - Floor(h) rounds to exactly 1.
            double f = h - Math.Floor(h);
            return f >= 1.0 ? 0.0 : f;
        }

        // FIX: re-sanitizes a piece so every persisted value is one a load
        // accepts. The kind is left as it is; NaN -> defaults; tilts stay
        // within +-pi.
        internal static void Fix(Placed p)
        {
            // Each value is clamped, quantized, then clamped again, so rounding at a bound cannot
            // leave the range.
            p.X = Cl(Q(Cl(Fin(p.X, 0), -1000, 1000), 1000), -1000, 1000);
            p.Z = Cl(Q(Cl(Fin(p.Z, 0), -1000, 1000), 1000), -1000, 1000);
            if (p.Y != null) p.Y = Cl(Q(Cl(Fin(p.Y.Value, 0), -100, 500), 1000), -100, 500);
            // Sizes fall back to 1 for NaN or infinity and are floored at 0.01, so a piece never
            // collapses to zero scale.
            p.S = Cl(Q(Cl(Fin(p.S, 1), 0.01, 60), 1000), 0.01, 60);
            p.H = Cl(Q(Cl(Fin(p.H, 1), 0.01, 60), 1000), 0.01, 60);
            p.W = Cl(Q(Cl(Fin(p.W, 1), 0.01, 60), 1000), 0.01, 60);
            // Rotation keeps one decimal (scale 10) and may span ten full turns either way.
            p.Ry = Cl(Q(Cl(Fin(p.Ry, 0), -3600, 3600), 10), -3600, 3600);
            // The second clamp matters here: Q(pi, 1000) is 3.142, just above pi, so a tilt at the
            // bound is pulled back to pi exactly.
            p.Tx = Cl(Q(Cl(Fin(p.Tx, 0), -Math.PI, Math.PI), 1000), -Math.PI, Math.PI);
            p.Tz = Cl(Q(Cl(Fin(p.Tz, 0), -Math.PI, Math.PI), 1000), -Math.PI, Math.PI);
            if (p.Hue != null)
            {
                // A NaN hue becomes 0.33; after quantizing, 0.9996 rounds to 1.0 and is folded to
                // 0, so one shade has one stored number.
                double f = Q(Wrap01(Fin(p.Hue.Value, 0.33)), 1000);
                p.Hue = f >= 1 ? 0 : f;
            }
            p.Sat = Cl(Q(Cl(Fin(p.Sat, 0), 0, 1), 1000), 0, 1);
            // Brightness may reach 4 here, wider than the 0.4..1.6 slider range in Fields.
            p.Bright = Cl(Q(Cl(Fin(p.Bright, 1), 0, 4), 1000), 0, 4);
            p.Note = CleanNote(p.Note);
        }

        internal static Placed Clone(Placed s)
        {
            // Copies exactly the fourteen fields listed; any Placed field not named here starts at
            // its default in the copy.
            return new Placed
            {
                K = s.K, X = s.X, Z = s.Z, Y = s.Y, S = s.S, H = s.H, W = s.W,
                Ry = s.Ry, Tx = s.Tx, Tz = s.Tz, Hue = s.Hue, Sat = s.Sat, Bright = s.Bright,
                Note = s.Note,
            };
        }

        /// <summary>A DISPLAY NAME: printable ASCII only, trimmed, capped.</summary>
        internal static string CleanAscii(string s, int max)
        {
            if (s == null) return "";
            var o = new StringBuilder();
            // The cap counts kept characters before Trim, so a capped name ending in spaces comes
            // out shorter; example: "\tab c  " gives "ab c".
            for (int i = 0; i < s.Length && o.Length < max; i++)
            {
                char c = s[i];
                if (c >= 32 && c <= 126) o.Append(c);
            }
            return o.ToString().Trim();
        }

        /// <summary>A NOTE: printable ASCII kept as-is, trimmed, capped at 200;
        /// null = none.</summary>
        internal static string CleanNote(string s)
        {
            if (s == null) return null;
            // An empty or all-unprintable note becomes null, so a piece has either a real note or
            // none.
            string c = CleanAscii(s, 200);
            return c.Length == 0 ? null : c;
        }

        /// <summary>
        /// Invariant N0 adds thousands separators on any machine culture: 4000 prints as 4,000.
        /// </summary>
        private static string Num(int n) { return n.ToString("N0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Example: 1 gives "1 piece", 0 gives "0 pieces", 1200 gives "1,200 pieces".
        /// </summary>
        private static string Pc(int n) { return n == 1 ? "1 piece" : Num(n) + " pieces"; }
        private string KindLabel(string k) { return HoloPalette.Label(k); }
        private static double H01(string s) { return ValeMath.H01(s); }

        /// <summary>
        /// Floors to whole-number text for hash keys: 12.9 and 12.1 both give "12", -0.5 gives
        /// "-1".
        /// </summary>
        private static string Fl(double v) { return ((long)Math.Floor(v)).ToString(CultureInfo.InvariantCulture); }
        private static string In(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        private void SnapXZ(double x, double z, out double ox, out double oz)
        {
            if (!Snap.On) { ox = x; oz = z; return; }
            // A grid that is not a finite positive number, NaN included, falls back to 1.
            double g = (Snap.Grid > 0 && !double.IsInfinity(Snap.Grid)) ? Snap.Grid : 1.0;
            // Rounds to the nearest grid multiple, and the +0.0 folds a rounded -0 to 0; with grid
            // 0.5, x = 1.3 becomes Floor(2.6 + 0.5) * 0.5 = 1.5.
            ox = Math.Floor(x / g + 0.5) * g + 0.0;
            oz = Math.Floor(z / g + 0.5) * g + 0.0;
        }

        private double SnapAngle(double a)
        {
            // !(Angle > 0) also treats a NaN angle as no snapping; with angle 15, 37 rounds to 30
            // and 38 to 45.
            if (!Snap.On || !(Snap.Angle > 0)) return a;
            return Math.Floor(a / Snap.Angle + 0.5) * Snap.Angle + 0.0;
        }

        /// <summary>THE DEFAULT VARIATION: size 0.82..1.22, a 0..360 whole-degree
        /// turn, height 0.9..1.15, brightness 0.92..1.10 so hand pieces sit with
        /// the generated ones. Keyed on the piece SERIAL and a rounded
        /// coordinate -- the same inputs give the same vale.</summary>
        private void VaryXf(Placed x)
        {
            if (!Vary) return;
            string u = In(_uid);
            // Each dial uses its own key prefix and coordinate multiplier, so size, turn, height
            // and brightness vary independently; the keys include _uid, so successive pieces at
            // one spot still differ.
            x.S *= 0.82 + H01("v" + u + Fl(x.X * 7)) * 0.4;
            // Rotation is replaced rather than scaled and cut to whole degrees, so the brush's own
            // rotation is not kept once variation is on.
            x.Ry = (int)(H01("r" + u + Fl(x.Z * 7)) * 360);
            x.H *= 0.9 + H01("h" + u + Fl(x.X * 3)) * 0.25;
            x.Bright *= 0.92 + H01("b" + u + Fl(x.Z * 3)) * 0.18;
        }

        private int AddPiece(Placed p, bool fill)
        {
            // The piece and its fill flag are appended together so the two lists stay
            // index-aligned; the returned value is the new piece's index.
            _L.Placed.Add(p);
            _fill.Add(fill);
            _uid++;
            return _L.Placed.Count - 1;
        }

        // ==== placing and moving ===================================================

        public int Place(double x, double z, double? y)
        {
            // BeginOp runs before the checks, so a refused place still resizes the marks but
            // writes no step.
            var before = BeginOp();
            if (!ValeLayoutJson.IsKind(_brush.K)) { LastOp = "pick an object first, then click the ground"; return -1; }
            if (Room < 1) { LastOp = "the vale is full (" + Num(4000) + " pieces)"; return -1; }
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(z) || double.IsInfinity(z)) return -1;
            double sx, sz;
            SnapXZ(x, z, out sx, out sz);
            var p = Clone(_brush);
            p.Note = null;
            p.X = sx;
            p.Z = sz;
            p.Y = null;
            VaryXf(p);
            // Snapping applies after variation, so the varied whole-degree turn is rounded to the
            // snap angle.
            if (Snap.On) p.Ry = SnapAngle(p.Ry);
            // An explicit height is kept only with snapping off and a finite value; otherwise the
            // piece sits on the ground.
            if (y != null && !Snap.On && !double.IsNaN(y.Value) && !double.IsInfinity(y.Value)) p.Y = y.Value;
            // Fix quantizes everything written above, including the varied size and brightness.
            Fix(p);
            int i = AddPiece(p, false);
            // The new piece becomes the sole selection before Commit, so the step's SelAfter is
            // that piece.
            SetSel(new List<int> { i });
            Commit("place", "placed " + KindLabel(p.K) + " (" + Pc(_L.Placed.Count) + ")", before);
            return i;
        }

        /// <summary>Moves the selection so the grabbed piece lands at (x, z); the
        /// others keep their offsets and go back on the ground.</summary>
        public void MoveTo(int grab, double x, double z, double? y, bool live)
        {
            if (!Valid(grab) || double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(z) || double.IsInfinity(z)) return;
            var before = BeginOp();
            // Grabbing an unselected piece replaces the selection with just that piece, so the
            // drag moves only what ends up selected.
            if (!IsSelected(grab)) Select(grab, false);
            // A drag is reused while the grab and the ordered selection are unchanged; because
            // each frame writes start plus offset, rounding does not build up over many frames.
            if (_drag == null || _drag.Grab != grab || !SameAsSelection(_drag.Idx)) _drag = StartDrag(grab);
            double sx, sz;
            SnapXZ(x, z, out sx, out sz);
            // Example: the grabbed piece started at (2, 3) and the pointer snaps to (5, 1), so the
            // offset is (3, -2) and a companion that started at (4, 4) lands on (7, 2).
            double dx = sx - _drag.GX0, dz = sz - _drag.GZ0;
            var P = _L.Placed;
            for (int i = 0; i < _drag.Idx.Length; i++)
            {
                var p = P[_drag.Idx[i]];
                if (_drag.Idx[i] == grab)
                {
                    PutXZ(p, sx, sz);
                    // Only the grabbed piece may take a height, and only with snapping off; QY
                    // gives null for a NaN or infinite height.
                    p.Y = (y == null || Snap.On) ? null : QY(y);
                }
                else
                {
                    PutXZ(p, _drag.X0[i] + dx, _drag.Z0[i] + dz);
                    // Companions always return to the ground, whatever height they had.
                    p.Y = null;
                }
            }
            string desc = "moved " + Pc(_drag.Idx.Length);
            // A live move commits nothing now; EndLive later records one step using the selection
            // from the gesture's first frame.
            if (live) { Touch(); BeginLive("move", desc, before); return; }
            Commit("move", desc, before);
        }

        private static void PutXZ(Placed p, double x, double z)
        {
            // The same clamp, quantize, clamp rule that Fix applies to positions.
            p.X = Cl(Q(Cl(Fin(x, 0), -1000, 1000), 1000), -1000, 1000);
            p.Z = Cl(Q(Cl(Fin(z, 0), -1000, 1000), 1000), -1000, 1000);
        }

        private static double? QY(double? y)
        {
            if (y == null || double.IsNaN(y.Value) || double.IsInfinity(y.Value)) return null;
            // Heights use the same -100..500 range and three decimals as Fix.
            return Cl(Q(Cl(y.Value, -100, 500), 1000), -100, 500);
        }

        private Drag StartDrag(int grab)
        {
            // The selection is copied, so changes to _sel during the gesture do not alter the
            // stored indices.
            var d = new Drag { Grab = grab, Idx = _sel.ToArray() };
            d.X0 = new double[d.Idx.Length];
            d.Z0 = new double[d.Idx.Length];
            for (int i = 0; i < d.Idx.Length; i++)
            {
                var p = _L.Placed[d.Idx[i]];
                d.X0[i] = p.X;
                d.Z0[i] = p.Z;
                if (d.Idx[i] == grab) { d.GX0 = p.X; d.GZ0 = p.Z; }
            }
            return d;
        }

        private bool SameAsSelection(int[] idx)
        {
            // Order-sensitive: the same pieces in a different order count as a new selection,
            // which starts a new drag from current positions.
            if (idx.Length != _sel.Count) return false;
            for (int i = 0; i < idx.Length; i++)
                if (idx[i] != _sel[i]) return false;
            return true;
        }

        // ==== field writes, notes, duplicate, delete, scatter =====================

        public void Set(string field, double v, bool live)
        {
            FieldDef d;
            if (field == null || !Fields.TryGetValue(field, out d)) { LastOp = "no such field: " + field; return; }
            // A NaN or infinite value is dropped without a message, before any history work.
            if (double.IsNaN(v) || double.IsInfinity(v)) return;
            // Example for rotation (0..360, scale 10): 37.46 quantizes to 37.5, and 400 is clamped
            // to 360 first.
            double q = Cl(Q(Cl(v, d.Min, d.Max), d.Scale), d.Min, d.Max);
            if (_sel.Count == 0)
            {
                // Brush tuning writes no history; SelVersion moves so views re-read the brush.
                if (d.OnBrush) { d.Put(_brush, q); _selVersion++; }
                return;
            }
            var before = BeginOp();
            var P = _L.Placed;
            for (int i = 0; i < _sel.Count; i++) d.Put(P[_sel[i]], q);
            // The report names the primary piece's kind for a single selection, otherwise the
            // count.
            string desc = d.Label + " " + q.ToString("0.###", CultureInfo.InvariantCulture) + " on "
                + (_sel.Count == 1 ? KindLabel(P[Primary].K) : Pc(_sel.Count));
            // A live write stays uncommitted until EndLive, which records one step for the whole
            // slider drag.
            if (live) { Touch(); BeginLive(d.Label, desc, before); return; }
            Commit(d.Label, desc, before);
        }

        public void SetNote(string note)
        {
            // Notes go on the primary, last selected, piece only.
            int i = Primary;
            if (i < 0) { LastOp = "select a piece to give it a note"; return; }
            var before = BeginOp();
            var p = _L.Placed[i];
            p.Note = CleanNote(note);
            Commit("note", "note on " + KindLabel(p.K), before);
        }

        public void ClearY()
        {
            if (_sel.Count == 0) { LastOp = "nothing selected"; return; }
            var before = BeginOp();
            // Every selected piece returns to ground level.
            for (int i = 0; i < _sel.Count; i++) _L.Placed[_sel[i]].Y = null;
            Commit("ground", "put " + Pc(_sel.Count) + " back on the ground", before);
        }

        public int Duplicate()
        {
            if (_sel.Count == 0) { LastOp = "nothing selected"; return 0; }
            var before = BeginOp();
            // Room is checked before any write, so a duplicate that does not fit changes nothing.
            if (_sel.Count > Room)
            {
                LastOp = "no room for " + Pc(_sel.Count) + " (the vale holds " + Num(4000) + ")";
                return 0;
            }
            int[] src = _sel.ToArray();
            var ns = new List<int>(src.Length);
            for (int i = 0; i < src.Length; i++)
            {
                var t = Clone(_L.Placed[src[i]]);
                // Each copy shifts by (0.8, 0.4) and goes on the ground; Fix then clamps copies
                // that would pass the 1000 edge.
                t.X += 0.8;
                t.Z += 0.4;
                t.Y = null;
                Fix(t);
                ns.Add(AddPiece(t, false));
            }
            // The copies replace the selection, so a repeated Duplicate copies the copies.
            SetSel(ns);
            Commit("duplicate", "duplicated " + Pc(ns.Count), before);
            return ns.Count;
        }

        public int Delete()
        {
            if (_sel.Count == 0) { LastOp = "nothing selected"; return 0; }
            var before = BeginOp();
            // A set lets RemoveWhere test each index without scanning the selection.
            var gone = new HashSet<int>(_sel);
            int n = RemoveWhere(delegate(int i) { return gone.Contains(i); });
            // RemoveWhere remapped the selection, but every selected piece is gone, so it is
            // cleared outright.
            SetSel(new List<int>());
            Commit("delete", "deleted " + Pc(n) + " (" + Pc(_L.Placed.Count) + " left)", before);
            return n;
        }

        /// <summary>Removes every piece of one kind: the given kind, else the
        /// primary selection's, else the brush's.</summary>
        public int DeleteKind(string kind)
        {
            var before = BeginOp();
            // With no kind given, the primary piece's kind is used, else the brush's; when that is
            // empty too, nothing is removed.
            string k = !string.IsNullOrEmpty(kind) ? kind : (Primary >= 0 ? _L.Placed[Primary].K : _brush.K);
            if (string.IsNullOrEmpty(k)) { LastOp = "select a piece or pick a kind first"; return 0; }
            var P = _L.Placed;
            // Unlike Delete, this ignores the selection and compares kinds ordinally across the
            // whole vale.
            int n = RemoveWhere(delegate(int i) { return string.Equals(P[i].K, k, StringComparison.Ordinal); });
            if (n == 0) { LastOp = "no " + KindLabel(k) + " in the vale"; return 0; }
            SetSel(new List<int>());
            Commit("delete kind", "removed " + n + " x " + KindLabel(k) + " (" + Pc(_L.Placed.Count) + " left)", before);
            return n;
        }

        /// <summary>Scatters up to ScatterCount brush pieces around a point,
        /// keeping the strip in front of the origin clear.</summary>
        public int Scatter(double cx, double cz, double radius)
        {
            var before = BeginOp();
            if (!ValeLayoutJson.IsKind(_brush.K)) { LastOp = "pick an object first, then scatter"; return 0; }
            if (double.IsNaN(cx) || double.IsInfinity(cx) || double.IsNaN(cz) || double.IsInfinity(cz)) return 0;
            // Up to 12 pieces, fewer when room is short: with 3995 pieces placed, room is 5 and
            // only 5 are scattered.
            int n = Math.Min(ScatterCount, Room);
            if (n < 1) { LastOp = "the vale is full (" + Num(4000) + " pieces)"; return 0; }
            // A radius that is not a positive finite number falls back to 6.
            double r = (radius > 0 && !double.IsInfinity(radius)) ? radius : 6;
            for (int i = 0; i < n; i++)
            {
                // The key joins _uid and the loop index, and _uid rises with every AddPiece, so
                // each piece draws its angle and distance from fresh keys.
                string key = In(_uid) + In(i);
                double ang = H01("sc" + key) * 6.28;
                // The square root spreads pieces evenly over the disc's area rather than crowding
                // the centre.
                double dist = Math.Pow(H01("sr" + key), 0.5) * r;
                double x = cx + Math.Cos(ang) * dist;
                double z = cz + Math.Sin(ang) * dist;
                // Example: a point at (0.5, 2) lies in the kept-clear strip, |x| < 1.6 and z > -3,
                // so it moves to x = 2.5.
                if (Math.Abs(x) < 1.6 && z > -3) x += (x < 0 ? -1 : 1) * 2;
                var p = Clone(_brush);
                p.Note = null;
                p.X = x;
                p.Z = z;
                p.Y = null;
                VaryXf(p);
                Fix(p);
                // Scattered pieces are not fill, and the selection is left as it was.
                AddPiece(p, false);
            }
            Commit("scatter", "scattered " + n + " x " + KindLabel(_brush.K) + " (" + Pc(_L.Placed.Count) + ")", before);
            return n;
        }

        /// <summary>Removes the pieces the test names, keeping order, fill marks
        /// and the surviving selection aligned. Returns how many went.</summary>
        private int RemoveWhere(Func<int, bool> gone)
        {
            SyncMarks();
            var P = _L.Placed;
            int count = P.Count;
            int keep = 0;
            // map[old] holds the new index or -1 for a removed piece; removing index 1 of [a, b,
            // c] gives map [0, -1, 1].
            int[] map = new int[count];
            for (int i = 0; i < count; i++)
            {
                if (gone(i)) map[i] = -1;
                else
                {
                    map[i] = keep;
                    if (keep != i)
                    {
                        // Survivors slide down in place, keeping their order, and their fill flags
                        // move with them.
                        P[keep] = P[i];
                        _fill[keep] = _fill[i];
                    }
                    keep++;
                }
            }
            int removed = count - keep;
            if (removed > 0)
            {
                P.RemoveRange(keep, removed);
                _fill.RemoveRange(keep, removed);
                var ns = new List<int>();
                foreach (int i in _sel)
                    if (i >= 0 && i < count && map[i] >= 0) ns.Add(map[i]);
                SetSel(ns);
            }
            return removed;
        }

        // ==== copy / paste =========================================================

        public int ClipCount { get { return _clip.Count; } }

        public void Copy()
        {
            // Copying touches neither the layout nor the history.
            if (_sel.Count == 0) { LastOp = "nothing selected to copy"; return; }
            _clip.Clear();
            for (int i = 0; i < _sel.Count; i++) _clip.Add(Clone(_L.Placed[_sel[i]]));
            LastOp = "copied " + Pc(_clip.Count);
        }

        /// <summary>Pastes the clipboard centred on a ground point, on the ground.</summary>
        public int Paste(double cx, double cz)
        {
            if (_clip.Count == 0) { LastOp = "the clipboard is empty"; return 0; }
            if (double.IsNaN(cx) || double.IsInfinity(cx) || double.IsNaN(cz) || double.IsInfinity(cz)) return 0;
            var before = BeginOp();
            if (_clip.Count > Room)
            {
                LastOp = "no room for " + Pc(_clip.Count) + " (the vale holds " + Num(4000) + ")";
                return 0;
            }
            // Pieces keep their places relative to the clipboard's centroid: copies at x 2 and 6
            // pasted at x 10 land at 8 and 12.
            double mx = 0, mz = 0;
            for (int i = 0; i < _clip.Count; i++) { mx += _clip[i].X; mz += _clip[i].Z; }
            mx /= _clip.Count;
            mz /= _clip.Count;
            double sx, sz;
            SnapXZ(cx, cz, out sx, out sz);
            var ns = new List<int>(_clip.Count);
            for (int i = 0; i < _clip.Count; i++)
            {
                var t = Clone(_clip[i]);
                t.X = sx + (t.X - mx);
                t.Z = sz + (t.Z - mz);
                t.Y = null;
                Fix(t);
                ns.Add(AddPiece(t, false));
            }
            SetSel(ns);
            Commit("paste", "pasted " + Pc(ns.Count), before);
            return ns.Count;
        }

        // ==== path drawing (circuit traces / the text river) ======================

        public HoloPathKind PathMode { get { return _pathMode; } }
        /// <summary>
        /// The draft is visible to views but is not in the layout, so no snapshot or history holds
        /// it until CommitDraft.
        /// </summary>
        public IReadOnlyList<double[]> PathDraft { get { return _draft; } }

        public void PathBegin(HoloPathKind k)
        {
            // Switching tools first tries to commit a draft in progress, then starts empty.
            if (_pathMode != HoloPathKind.None) CommitDraft();
            _draft.Clear();
            // A drawing mode with no world is refused and leaves the tool off.
            if (k != HoloPathKind.None && _L.Env == null)
            {
                _pathMode = HoloPathKind.None;
                _selVersion++;
                LastOp = "give the vale a world first (WORLD tab), then draw on it";
                return;
            }
            _pathMode = k;
            _selVersion++;
            LastOp = k == HoloPathKind.None
                ? "left the path tool"
                : "drawing " + (k == HoloPathKind.Circuit ? "circuit traces" : "the text river path") + " -- click the ground to lay points, Enter finishes a path, Esc is done";
        }

        public void PathAdd(double x, double z)
        {
            if (_pathMode == HoloPathKind.None || double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(z) || double.IsInfinity(z)) return;
            double sx, sz;
            SnapXZ(x, z, out sx, out sz);
            // Path points keep two decimals (scale 100), coarser than the three that piece
            // positions keep.
            double px = Cl(Q(sx, 100), -1000, 1000);
            double pz = Cl(Q(sz, 100), -1000, 1000);
            if (_draft.Count >= 512) { LastOp = "a path holds at most 512 points -- press Enter to finish it"; return; }
            // A click that repeats the last point after quantizing is ignored, so double clicks
            // add no zero-length segment.
            if (_draft.Count > 0 && _draft[_draft.Count - 1][0] == px && _draft[_draft.Count - 1][1] == pz) return;
            _draft.Add(new double[] { px, pz });
            _selVersion++;
            LastOp = _draft.Count + (_draft.Count == 1 ? " point" : " points") + " -- Enter finishes this path";
        }

        public bool PathFinish()
        {
            if (_pathMode == HoloPathKind.None) { LastOp = "pick DRAW TRACES or DRAW RIVER first"; return false; }
            return CommitDraft();
        }

        private bool CommitDraft()
        {
            // Fewer than 2 points returns false and clears the draft; the mode is kept for the
            // next path.
            var before = BeginOp();
            if (_pathMode == HoloPathKind.None || _draft.Count < 2 || _L.Env == null)
            {
                if (_pathMode != HoloPathKind.None && _draft.Count > 0) LastOp = "a path needs at least 2 points";
                if (_draft.Count > 0) { _draft.Clear(); _selVersion++; }
                return false;
            }
            var path = new List<double[]>(_draft.Count);
            // The points are copied, so clearing the draft leaves the committed path intact.
            for (int i = 0; i < _draft.Count; i++) path.Add(new double[] { _draft[i][0], _draft[i][1] });
            if (_pathMode == HoloPathKind.Circuit)
            {
                // Traces are capped at the UndoDepth value, 64; at the cap the draft is kept so
                // the user can clear traces and try again.
                if (_L.Env.Circuit.Paths.Count >= UndoDepth)
                {
                    LastOp = "a vale holds at most " + UndoDepth + " circuit traces -- clear them first";
                    return false;
                }
                _L.Env.Circuit.Paths.Add(path);
                _L.Env.Circuit.On = true;
                int n = _L.Env.Circuit.Paths.Count;
                _draft.Clear();
                _selVersion++;
                Commit("circuit trace", "circuit trace #" + n + " drawn (" + path.Count + " points)", before);
            }
            else
            {
                // The river has one path, so a new one replaces the old; both branches switch
                // their layer on.
                _L.Env.TextRiver.Path = path;
                _L.Env.TextRiver.On = true;
                _draft.Clear();
                _selVersion++;
                Commit("text river", "the text river drawn (" + path.Count + " points)", before);
            }
            return true;
        }

        public void PathCancel()
        {
            // Unlike PathDiscard, leaving the tool commits a draft of 2 or more points first.
            if (_pathMode == HoloPathKind.None) return;
            CommitDraft();
            _draft.Clear();
            _pathMode = HoloPathKind.None;
            _selVersion++;
        }

        public void PathDiscard()
        {
            // Drops the draft without committing and writes no history.
            if (_pathMode == HoloPathKind.None && _draft.Count == 0) return;
            _draft.Clear();
            _pathMode = HoloPathKind.None;
            _selVersion++;
            LastOp = "dropped the path being drawn";
        }

        public void ClearCircuit()
        {
            if (_L.Env == null) { LastOp = "no world to clear"; return; }
            var before = BeginOp();
            // A fresh list replaces the old one; earlier steps keep their traces in their own
            // text.
            _L.Env.Circuit.Paths = new List<List<double[]>>();
            Commit("clear traces", "drawn traces cleared (the seeded set is back while the circuit is on)", before);
        }

        public void ClearRiver()
        {
            if (_L.Env == null) { LastOp = "no world to clear"; return; }
            var before = BeginOp();
            _L.Env.TextRiver.Path = new List<double[]>();
            Commit("clear river", "river path cleared (a straight default flows while the river is on)", before);
        }

        // ==== the generated fill ===================================================

        /// <summary>Replaces the fill pieces with a fresh generation from a seed
        /// and a density; capped by the room left in the vale.</summary>
        public int FillRegenerate(string seed, double dens)
        {
            var before = BeginOp();
            // A blank seed reuses the layout's seed; otherwise the trimmed seed is cleaned by the
            // serializer's own rule.
            string s = string.IsNullOrWhiteSpace(seed) ? _L.Seed : ValeLayoutJson.CleanSeed(seed.Trim());
            // Density is held to 0..1.6, and NaN becomes 0.
            double dn = Cl(Fin(dens, 0), 0, 1.6);
            var terrain = (_L.Env != null && _L.Env.Terrain != null) ? _L.Env.Terrain : new TerrainEnv();
            var gen = ValeGen.FillLab(s, terrain, dn);
            // The old fill goes before room is counted, so regenerating can reuse the space the
            // previous fill held.
            RemoveFill();
            // Example: 3500 hand pieces leave room for 500, so a generation of 800 keeps its first
            // 500 and reports 300 left out.
            int n = Math.Min(gen.Count, Room);
            for (int i = 0; i < n; i++)
            {
                var p = gen[i];
                Fix(p);
                AddPiece(p, true);
            }
            string cut = n < gen.Count ? " -- " + Num(gen.Count - n) + " left out, the vale holds " + Num(4000) : "";
            Commit("regenerate fill", "fill regenerated: " + Pc(n) + " (seed " + s + ", density "
                + dn.ToString("0.##", CultureInfo.InvariantCulture) + ")" + cut, before);
            return n;
        }

        public int FillClear()
        {
            var before = BeginOp();
            int n = RemoveFill();
            // With no fill there is nothing to commit, so no step is added.
            if (n == 0) { LastOp = "no fill to clear"; return 0; }
            Commit("clear fill", "cleared the fill: " + Pc(n) + " (" + Pc(_L.Placed.Count) + " left)", before);
            return n;
        }

        private int RemoveFill()
        {
            SyncMarks();
            // The marks are copied to an array because RemoveWhere rewrites _fill while it scans.
            bool[] marks = _fill.ToArray();
            return RemoveWhere(delegate(int i) { return marks[i]; });
        }

        // ==== home view, bookmarks, slot hints ====================================

        private static LayoutView CleanView(LayoutView v, bool named)
        {
            // Non-finite parts take defaults: theta 0.42, phi 1, radius 40, target height 1.5;
            // theta is wrapped into the pi range before quantizing.
            double theta = ValeLayoutJson.WrapPi(Fin(v.Theta, 0.42));
            return new LayoutView
            {
                Name = named ? CleanAscii(v.Name, MaxBookmarkName) : "",
                Theta = Cl(Q(theta, 1000), -Math.PI, Math.PI),
                Phi = Cl(Q(Cl(Fin(v.Phi, 1), 0.05, 1.6), 1000), 0.05, 1.6),
                Radius = Cl(Q(Cl(Fin(v.Radius, 40), 2, 140), 100), 2, 140),
                Tx = Cl(Q(Cl(Fin(v.Tx, 0), -1000, 1000), 100), -1000, 1000),
                Ty = Cl(Q(Cl(Fin(v.Ty, 1.5), -1000, 1000), 100), -1000, 1000),
                Tz = Cl(Q(Cl(Fin(v.Tz, 0), -1000, 1000), 100), -1000, 1000),
            };
        }

        public void SetHome(LayoutView v)
        {
            var before = BeginOp();
            // The home view carries no name; null clears it.
            _L.Home = v == null ? null : CleanView(v, false);
            Commit("home view", v == null ? "home view cleared -- the game frames the vale itself" : "saved this view as the vale's home view", before);
        }

        public void AddBookmark(LayoutView v)
        {
            var before = BeginOp();
            if (v == null) return;
            var b = CleanView(v, true);
            if (b.Name.Length == 0) { LastOp = "name the bookmark first"; return; }
            int at = -1;
            for (int i = 0; i < _L.Bookmarks.Count; i++)
                if (_L.Bookmarks[i].Name == b.Name) at = i;
            if (at < 0 && _L.Bookmarks.Count >= MaxBookmarks)
            {
                LastOp = "a vale holds at most " + MaxBookmarks + " bookmarks -- delete one first";
                return;
            }
            // A repeated name replaces the old bookmark in its slot.
            if (at >= 0) _L.Bookmarks[at] = b;
            else _L.Bookmarks.Add(b);
            Commit("bookmark", "bookmark \"" + b.Name + "\" saved", before);
        }

        public bool DeleteBookmark(string name)
        {
            var before = BeginOp();
            for (int i = 0; i < _L.Bookmarks.Count; i++)
            {
                // Only the first bookmark with that name goes, and the name is compared as given,
                // without cleaning.
                if (_L.Bookmarks[i].Name == name)
                {
                    _L.Bookmarks.RemoveAt(i);
                    Commit("bookmark", "bookmark \"" + name + "\" deleted", before);
                    return true;
                }
            }
            LastOp = "no bookmark called \"" + name + "\"";
            return false;
        }

        public void SetSlot(string bp, double x, double z)
        {
            var before = BeginOp();
            // Only the two hint kinds are accepted, at most one hint per kind, each position kept
            // to two decimals.
            if (bp != "path" && bp != "shelter") { LastOp = "slot hints are \"path\" or \"shelter\""; return; }
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(z) || double.IsInfinity(z)) return;
            var hint = new SlotHint
            {
                Bp = bp,
                X = Cl(Q(Cl(x, -1000, 1000), 100), -1000, 1000),
                Z = Cl(Q(Cl(z, -1000, 1000), 100), -1000, 1000),
            };
            int at = -1;
            for (int i = 0; i < _L.Slots.Count; i++)
                if (_L.Slots[i].Bp == bp) at = i;
            if (at >= 0) _L.Slots[at] = hint;
            else
            {
                if (_L.Slots.Count >= MaxSlots) { LastOp = "too many slot hints"; return; }
                _L.Slots.Add(hint);
            }
            Commit("slot hint", "the " + (bp == "path" ? "PATH STONES" : "SHELTER") + " slot hint is set", before);
        }

        public void ClearSlot(string bp)
        {
            var before = BeginOp();
            // Every hint of that kind is removed; when none matched, nothing is written.
            if (_L.Slots.RemoveAll(delegate(SlotHint h) { return h.Bp == bp; }) == 0)
            {
                LastOp = "no " + bp + " slot hint to clear";
                return;
            }
            Commit("slot hint", "the " + (bp == "path" ? "PATH STONES" : "SHELTER") + " slot hint is cleared", before);
        }

        // ==== the world (environment) =============================================

        /// <summary>Opens an environment gesture: later env writes share its
        /// start selection until EnvEnd commits them as one edit.</summary>
        public void EnvBegin()
        {
            // Only the first EnvBegin of a gesture captures the selection; every call bumps
            // Version and Dirty so views redraw though nothing is committed.
            if (!_envOpen)
            {
                _envOpen = true;
                _envSelBefore = BeginOp();
            }
            _version++;
            Dirty = true;
        }

        public void EnvEnd(string what)
        {
            // Without an open gesture the current selection is used; Commit clears _envOpen either
            // way.
            var before = _envOpen ? _envSelBefore : BeginOp();
            string w = string.IsNullOrEmpty(what) ? "world" : what;
            if (!Commit(w, "changed " + w, before)) LastOp = "no change";
        }

        public bool EnvSet(string path, double v, bool live)
        {
            // Inside an env gesture the start selection is reused; a non-live write commits, which
            // also closes the gesture.
            var before = _envOpen ? _envSelBefore : BeginOp();
            if (!HoloEnvSchema.TrySet(_L, path, v))
            {
                LastOp = "cannot set " + path + (_L.Env == null ? " (give the vale a world first)" : "");
                return false;
            }
            var ctl = HoloEnvSchema.Find(path);
            string label = ctl != null ? ctl.Label : path;
            double now;
            // The report reads the stored value back rather than echoing v.
            HoloEnvSchema.TryGet(_L, path, out now);
            string desc = "set " + label + " to " + now.ToString("0.####", CultureInfo.InvariantCulture);
            if (live) { Touch(); BeginLive(label, desc, before); }
            else Commit(label, desc, before);
            return true;
        }

        public bool EnvSetText(string path, string s, bool live)
        {
            // The text counterpart of EnvSet: same selection rule, same live or committed path.
            var before = _envOpen ? _envSelBefore : BeginOp();
            if (!HoloEnvSchema.TrySetText(_L, path, s))
            {
                LastOp = "cannot set " + path + (_L.Env == null ? " (give the vale a world first)" : "");
                return false;
            }
            var ctl = HoloEnvSchema.Find(path);
            string label = ctl != null ? ctl.Label : path;
            string now;
            HoloEnvSchema.TryGetText(_L, path, out now);
            string desc = "set " + label + " to " + now;
            if (live) { Touch(); BeginLive(label, desc, before); }
            else Commit(label, desc, before);
            return true;
        }

        public void EnvPreset(string preset)
        {
            // Presets need a world; without one nothing is written.
            if (_L.Env == null) { LastOp = "give the vale a world first"; return; }
            var before = BeginOp();
            HoloEnvSchema.ApplyPreset(_L.Env, preset);
            Commit("light preset", "lighting preset " + preset + " applied (SET DAY / GOLDEN / NIGHT keeps it for a cycle)", before);
        }

        public void EnvCapture(string which)
        {
            if (_L.Env == null) { LastOp = "give the vale a world first"; return; }
            var before = BeginOp();
            HoloEnvSchema.CaptureCycle(_L.Env, which);
            Commit("set " + which, "saved the current look as \"" + which + "\"", before);
        }

        public void EnvTod(double t, bool live)
        {
            // A missing world or a non-finite time is ignored silently; the report shows TodT as
            // stored after ApplyTod.
            if (_L.Env == null || double.IsNaN(t) || double.IsInfinity(t)) return;
            var before = _envOpen ? _envSelBefore : BeginOp();
            HoloEnvSchema.ApplyTod(_L.Env, t);
            string desc = "time of day " + _L.Env.TodT.ToString("0.##", CultureInfo.InvariantCulture);
            if (live) { Touch(); BeginLive("time of day", desc, before); return; }
            Commit("time of day", desc, before);
        }

        public void GiveWorld()
        {
            // An existing world is never replaced here.
            if (_L.Env != null) { LastOp = "the vale already has a world"; return; }
            var before = BeginOp();
            _L.Env = HoloEnvSchema.DefaultEnvFor(_L);
            Commit("world", "gave the vale a world", before);
        }

        public void EnvReseed()
        {
            // With no world this returns silently, writing no step.
            if (_L.Env == null) return;
            var before = BeginOp();
            HoloEnvSchema.ReseedNebula(_L.Env);
            Commit("nebula", "nebula reseeded", before);
        }

        public void PhysReset()
        {
            // Runs with or without a world, unlike the other env edits.
            var before = BeginOp();
            HoloEnvSchema.ResetPhys(_L);
            Commit("physics", "physics tune reset", before);
        }

        // ==== the brush and the selection =========================================

        public int Uid { get { return _uid; } }
        /// <summary>
        /// Lets tests fix the serial that keys VaryXf and Scatter, making their output repeatable.
        /// </summary>
        internal void SetUidForTest(int uid) { _uid = uid; }
        /// <summary>
        /// The live brush object: writes through it skip Set's clamping and are only sanitized when
        /// Fix runs on a placed copy.
        /// </summary>
        public Placed Brush { get { return _brush; } }

        public void PickKind(string kind)
        {
            // An unknown or empty kind clears the brush kind, which Place and Scatter then refuse;
            // both paths clear the selection so the next Set tunes the brush.
            if (string.IsNullOrEmpty(kind) || !ValeLayoutJson.IsKind(kind))
            {
                _brush.K = "";
                SetSel(new List<int>());
                return;
            }
            _brush.K = kind;
            // Only the size resets to the kind's default; the other dials keep their values.
            _brush.S = HoloPalette.DefaultSize(kind);
            SetSel(new List<int>());
            LastOp = "click the ground to place " + HoloPalette.Label(kind);
        }

        public IReadOnlyList<int> Selection { get { return _sel; } }
        /// <summary>
        /// -1 when nothing is selected.
        /// </summary>
        public int Primary { get { return _sel.Count > 0 ? _sel[_sel.Count - 1] : -1; } }   // the last selected
        public bool IsSelected(int i) { return _selSet.Contains(i); }
        private bool Valid(int i) { return i >= 0 && i < _L.Placed.Count; }

        private void SetSel(List<int> n)
        {
            // Takes the given list as its own, so callers pass a freshly built list each time.
            _sel = n;
            _selSet = new HashSet<int>(n);
            _selVersion++;
        }

        private int[] SelArray() { return _sel.ToArray(); }

        /// <summary>Selects one piece; with add, toggles it in the selection.</summary>
        public void Select(int i, bool add)
        {
            if (!Valid(i)) return;
            var ns = add ? new List<int>(_sel) : new List<int>();
            if (add)
            {
                // Add mode toggles: a selected piece is removed, otherwise it is appended and
                // becomes the primary.
                int at = ns.IndexOf(i);
                if (at >= 0) ns.RemoveAt(at);
                else ns.Add(i);
            }
            else ns.Add(i);
            SetSel(ns);
        }

        public void SelectMany(IEnumerable<int> idx, bool add)
        {
            // Invalid and duplicate indices are skipped; with add, the current order is kept and
            // new indices are appended.
            var ns = add ? new List<int>(_sel) : new List<int>();
            var nset = new HashSet<int>(ns);
            if (idx != null)
                foreach (int i in idx)
                    if (Valid(i) && nset.Add(i)) ns.Add(i);
            SetSel(ns);
        }

        public void SelectAll()
        {
            var ns = new List<int>(_L.Placed.Count);
            for (int i = 0; i < _L.Placed.Count; i++) ns.Add(i);
            SetSel(ns);
        }

        public void SelectNone()
        {
            // Skips SetSel when already empty, so SelVersion does not move.
            if (_sel.Count > 0) SetSel(new List<int>());
        }

        /// <summary>
        /// Out-of-range indices read as not fill.
        /// </summary>
        public bool IsFill(int i) { return i >= 0 && i < _fill.Count && _fill[i]; }

        private void SyncMarks()
        {
            // Pads with false for pieces the list has not seen yet and trims entries past the end,
            // keeping _fill one-for-one with the pieces.
            int n = _L.Placed.Count;
            while (_fill.Count < n) _fill.Add(false);
            if (_fill.Count > n) _fill.RemoveRange(n, _fill.Count - n);
        }

        /// <summary>
        /// Place refuses when this is below 1, and Scatter caps its count by it.
        /// </summary>
        public int Room { get { return 4000 - _L.Placed.Count; } }   // the vale holds 4,000 pieces
    }
}
