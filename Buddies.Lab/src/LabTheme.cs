/*
 * Implements the THEME bench's side of the shared bench contract (save, save as, list, open,
 * delete, publish) and the FILL editor rows for categories, cover patches and their seed tags.
 * LOAD's list tags each entry with a ThemeOpen whose Kind picks the open path: 0 a saved file, 1 a
 * built-in, 2 the autosave, 3 the one before. Opening and saving call helpers that return nothing,
 * so each verb judges success afterwards from the working state (_spec, _labId, _builtin, Dirty)
 * and from LabMsg.Line. Publishing takes two calls in order: BakeWhat arms DeedKey() into
 * _armedDeed, and BenchBake refuses if the key has changed since. The fill rows edit _spec in
 * place against the _ref baseline; add, move, remove and reshuffle each record an undo Step and
 * then call Relayout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Buddies.Evolution;
using Buddies.Evolution.View;
using Buddies.Data;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>THEME: the landscape generator as a room you edit. Every number of a theme's fill is a
    /// slider here (and every seed tag a field), and the landscapes the theme produces are rendered to
    /// thumbnails. The four built-in themes open read-only (the first edit makes a working copy), and a
    /// saved theme can be published as a deed.</summary>
    internal sealed partial class LabTheme : IBench
    {
        /// <summary>
        /// BenchBake reads this and then clears it. DeedKey always has its '|' separators, so it is
        /// never null, and a bake with no BakeWhat before it always refuses.
        /// </summary>
        private string _armedDeed; // the SAVED theme + its deed name/blurb/tint/price/version, captured
                                   // by the first PUBLISH click -- the second cannot publish a different
                                   // one than the first said
        private float _pubConfirmUntil;

        private static int _rbThumb;

        private int _sel;
        private float _lastBigAt;
        private bool _paused;               //   the heavy-theme pause is engaged (a fill whose estimated
                                            //   positions are over HeavyTries, and nobody pressed REFRESH NOW yet)
        private bool _forceRefresh;         //   REFRESH NOW is waiting: make the landscapes once, paused or not
        private float _cool;
        private ThemeSpec _gen;
        private bool _orbitSet;
        private int _gest;
        private Vector2 _last;
        private bool _errSaid;
        /// <summary>
        /// A double, so it can be compared directly with the position estimate that DrawFill prints
        /// as EstTries.
        /// </summary>
        private const double HeavyTries = 20000; //the estimated position-attempts per pass over which a live fill waits for REFRESH NOW

        private static GUIStyle _center;
        private static GUIStyle _chip;
        private static GUIStyle _head;
        private static GUIStyle _wrap;
        private static GUIStyle _okWrap;
        private static GUIStyle _warnWrap;
        private static GUIStyle _failWrap;
        private static Texture2D _texTeal;
        private static Texture2D _texDim;
        private static Texture2D _texPass;
        private static Texture2D _texWarn;
        private static Texture2D _texFail;
        private int _tab;
        private Vector2 _scroll;
        /// <summary>
        /// The width of the label column; the signature rows use it so their names line up with the
        /// slider labels.
        /// </summary>
        private const float LW = 132f;
        private float _ph;
        private float _ps;
        private float _pv;
        private bool _pubConfirm;
        private bool _pubOk;
        internal const int TourSteps = 5;
        internal const int Landscapes = 8;
        private const int ThumbW = 320;
        private const int ThumbH = 180;
        private const int RenderW = 640;
        private const int RenderH = 360;
        private const int UndoDepth = 64;
        private const float Settle = 0.5f;
        private const float SettleBig = 0.3f;
        private const float BracketIdle = 0.4f;

        private readonly StyleLabApp _app;
        private ValeKits _kits;
        private KitSet _craftKit;
        private bool _loaded, _failed;
        private Transform _root;
        private Camera _cam;
        private ValeView _view;
        private ValeStage _stage;
        private float _time;
        private ThemeSpec _spec;            //the working theme the tiles are built with
        private ThemeSpec _ref;             //a file-loaded theme's own last-saved state (the RED slider baseline)
        private int _version;               //the deed's seed base (advance it to republish a revision as a new id)

        private int _openVer;
        private string _text;
        private bool _open;
        private float _idleAt;
        private float _editAt;
        private bool _dirtyVal;
        private float _autoT;
        private string[][] _pieceKinds;
        private string[] _families;

        /// <summary>one theme's file</summary>
        private static string ThemePath(string id) { return Path.Combine(LabPaths.Presets("theme"), id + ".json"); }
        /// <summary>the theme the NEXT edit would displace: UNDO steps back INTO it</summary>
        private static string PrevFile() { return Path.Combine(LabPaths.Autosave, "theme-prev.json"); }

        /// <summary>SAVE AS / OPEN / NEW: runs the verb, or asks about the unsaved working theme first.</summary>
        private void Guard(Action open)
        {
            // BenchUnsaved is implemented explicitly, so it can only be reached through an IBench
            // reference.
            IBench a = this;
            // The unsaved question is asked only when there is a bench host; without one the verb
            // runs at once, even over a dirty theme.
            if (a.BenchUnsaved > 0 && _app.Bench != null)
            {
                // The host gets the verb itself as its continuation, so the verb runs only if the
                // host's question lets it through.
                _app.Bench.AskUnsaved(a, open, null);
                return;
            }
            open();
        }

        string IBench.BenchTitle { get { return "THEME"; } }
        string IBench.BenchKind { get { return "theme"; } }
        /// <summary>
        /// Empty both when nothing is open and when the working theme has never been saved under an
        /// id.
        /// </summary>
        string IBench.BenchName { get { return _spec == null ? "" : _labId; } }//the working theme's SAVED id
        /// <summary>
        /// Always 0 or 1: only one working theme exists, so this is never a count of several.
        /// </summary>
        int IBench.BenchUnsaved { get { return _spec != null && Dirty ? 1 : 0; } }//the title's unsaved count: one working theme
        string IBench.InGame { get { return ""; } }

        // -- the load/save presets: FILES, NAMED, LISTED ---------------------
        bool IBench.BenchSave(out string msg)
        {
            if (_spec == null) { msg = "NOT SAVED: the THEME station has no theme open yet"; return false; }
            // SAVE writes only onto an existing id. A built-in or an opened file has no id and
            // must go through SAVE AS.
            if (_labId.Length == 0) { msg = "NOT SAVED: this theme has no id yet -- SAVE AS"; return false; }
            // overwrite is true here because SAVE writes onto the theme's own file.
            return SaveVia(_labId, true, out msg);
        }

        bool IBench.BenchExists(string name)
        {
            // A null or blank name is reported as absent without touching the disk; a padded name
            // is trimmed, so " vale1 " checks vale1.json.
            string id = (name ?? "").Trim();
            return id.Length > 0 && File.Exists(ThemePath(id));
        }

        bool IBench.BenchSaveAs(string name, bool replace, out string msg)
        {
            if (_spec == null) { msg = "NOT SAVED: the THEME station has no theme open yet"; return false; }
            // The caller's replace flag passes straight through; with false, an existing file
            // makes SaveVia refuse.
            return SaveVia(name, replace, out msg);
        }

        /// <summary>SAVE and SAVE AS: checks the id, writes the theme, and reports from the file actually on disk</summary>
        private bool SaveVia(string id, bool overwrite, out string msg)
        {
            // null becomes "" so ValidThemeId always gets a string, and surrounding spaces are
            // dropped before both the check and the path.
            id = (id ?? "").Trim();
            if (!ValidThemeId(id))
            {
                msg = "NOT SAVED: a theme id is a-z, 0-9 and '-' (1 to 24, not starting with '-'), never a built-in's or a reserved word (abyssal crystal volcanic digital lab small grand vale base authored preview)";
                return false;
            }
            // With overwrite false, an existing file stops the save before anything is written.
            if (!overwrite && File.Exists(ThemePath(id)))
            {
                msg = "NOT SAVED: a theme '" + id + "' exists (SAVE AS asks before replacing it)";
                return false;
            }
            // SaveTheme's outcome is not returned, so the next check judges it.
            SaveTheme(id, _spec.Label, overwrite);
            // A save counts only if all three hold afterwards: the working id is now this id,
            // nothing is left dirty, and the file exists.
            if (_labId == id && !Dirty && File.Exists(ThemePath(id)))
            {
                msg = "saved theme '" + id + "' -> " + ThemePath(id);
                return true;
            }
            // Otherwise the reason is the last lab message. A leading "not saved: " in any case is
            // cut (11 characters) and replaced by the capitalised prefix, so "not saved: disk
            // full" becomes "NOT SAVED: disk full", while "oops" becomes "NOT SAVED: oops".
            string line = LabMsg.Line ?? "";
            msg = line.StartsWith("not saved: ", StringComparison.OrdinalIgnoreCase) ? "NOT SAVED: " + line.Substring(11) : "NOT SAVED: " + line;
            return false;
        }

        /// <summary>LOAD's list: the saved theme files newest first, then the built-ins, the autosave and the one before</summary>
        void IBench.BenchList(List<BenchFile> into)
        {
            List<FileInfo> files = new List<FileInfo>();
            // A missing or unreadable preset folder gives an empty group rather than failing the
            // whole list.
            try
            {
                string dir = LabPaths.Presets("theme");
                if (Directory.Exists(dir))
                {
                    foreach (string f in Directory.GetFiles(dir, "*.json")) { files.Add(new FileInfo(f)); }
                }
            }
            catch { }
            // Compares b to a, so the newest write time sorts first.
            files.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
            foreach (FileInfo fi in files)
            {
                string id = Path.GetFileNameWithoutExtension(fi.Name);
                into.Add(new BenchFile
                {
                    Group = "YOUR THEMES (StyleLab\\presets\\theme)",
                    Label = id,
                    Note = fi.LastWriteTime.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) + "  " + LabText.Bytes(fi.Length) + (id == _labId ? "  working" : ""),
                    Path = fi.FullName,
                    Time = fi.LastWriteTime,
                    Tag = new ThemeOpen { Kind = 0, Arg = id },
                    DeleteName = id
                });
            }
            // Built-ins are listed by index into ValeThemes.Names; an index past the end of
            // BuiltInBlurbs gets an empty note.
            for (int i = 0; i < ValeThemes.Names.Length; i++)
            {
                into.Add(new BenchFile
                {
                    Group = "THE BUILT-IN THEMES (read-only: the first edit makes a working copy)",
                    Label = ValeThemes.Names[i].ToUpperInvariant(),
                    Note = i < BuiltInBlurbs.Length ? BuiltInBlurbs[i] : "",
                    Path = "",
                    Tag = new ThemeOpen { Kind = 1, Arg = ValeThemes.Names[i] }
                });
            }
            // Kind 2 is the autosave and Kind 3 the previous working theme; whichever file does
            // not exist is left out.
            foreach (int kind in new int[] { 2, 3 })
            {
                string file = kind == 2 ? AutosaveFile() : PrevFile();
                if (!File.Exists(file)) { continue; }
                FileInfo fi = new FileInfo(file);
                into.Add(new BenchFile
                {
                    Group = kind == 2 ? "THE AUTOSAVE" : "THE ONE BEFORE (a working theme an OPEN replaced)",
                    Label = fi.Name,
                    Note = fi.LastWriteTime.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) + "  (opens with no id)",
                    Path = file,
                    Time = fi.LastWriteTime,
                    Tag = new ThemeOpen { Kind = kind }
                });
            }
        }

        bool IBench.BenchOpen(BenchFile f, out string msg)
        {
            // A null entry, or one whose tag is not a ThemeOpen, is opened as a plain path; a null
            // entry sends "".
            ThemeOpen t = f != null ? f.Tag as ThemeOpen : null;
            if (t == null) { return ((IBench)this).BenchOpenPath(f != null ? f.Path : "", out msg); }
            if (t.Kind == 0)
            {
                // OpenLab returns nothing. It counts as opened only if a theme is now open under
                // exactly that id; otherwise the last lab message is the reason.
                OpenLab(t.Arg);
                if (_spec != null && _labId == t.Arg) { msg = "opened theme '" + t.Arg + "' -- SAVE writes onto it"; return true; }
                msg = "NOT OPENED: " + LabMsg.Line;
                return false;
            }
            if (t.Kind == 1)
            {
                // The same after-the-fact check for a built-in, using the built-in name it
                // recorded.
                OpenBuiltin(t.Arg);
                if (_spec != null && _builtin == t.Arg)
                {
                    msg = "opened the built-in " + t.Arg.ToUpperInvariant() + " (read-only: the first edit makes a working copy -- SAVE AS keeps it)";
                    return true;
                }
                msg = "NOT OPENED: " + LabMsg.Line;
                return false;
            }
            // Every other Kind opens the file's text as a working theme with no id. Only Kind 2 is
            // worded as the autosave; anything else is "the one before".
            return OpenThemeText(f.Path, t.Kind == 2 ? "the autosave" : "the one before", out msg);
        }

        bool IBench.BenchOpenPath(string path, out string msg)
        {
            // Whitespace is trimmed, then surrounding double quotes, so a pasted "\"D:\\t.json\""
            // becomes D:\t.json.
            return OpenThemeText((path ?? "").Trim().Trim('"'), "the theme file", out msg);
        }

        /// <summary>opens a theme file (at most 1 MB) as a working theme with no id yet</summary>
        private bool OpenThemeText(string path, string what, out string msg)
        {
            string text;
            try
            {
                // Any exception from reaching or reading the file becomes the NOT OPENED message
                // instead of escaping the bench.
                if (!File.Exists(path)) { msg = "NOT OPENED: no file at " + path; return false; }
                FileInfo fi = new FileInfo(path);
                // An empty file or one over 1048576 bytes (1 MB) is refused before it is read.
                if (fi.Length <= 0 || fi.Length > 1048576) { msg = "NOT OPENED: the file is " + fi.Length + " bytes"; return false; }
                text = LabDisk.Decode(File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                msg = "NOT OPENED: " + e.Message;
                return false;
            }
            string body, kind;
            // LabDisk.Fields has to find an object and its "kind" field; the body it returns is
            // not used here.
            if (!LabDisk.Fields(text, out body, out kind))
            {
                msg = "NOT OPENED: " + Path.GetFileName(path) + " is not a JSON object (a theme is)";
                return false;
            }
            // Only a kind of exactly "theme" gets through. An empty kind means the field is
            // missing, and any other name is quoted in the refusal.
            if (kind != "theme")
            {
                msg = "NOT OPENED: it is " + (kind.Length > 0 ? "a '" + kind + "' file" : "not a theme file (no \"kind\": \"theme\")") + ", not a theme";
                return false;
            }
            string adjusted;
            // Parse lists in adjusted whatever it changed to fit what the game reads; a non-empty
            // list is added to the success message.
            ThemeSpec spec = ValeThemeJson.Parse(text, out adjusted);
            // The spec always replaces the working theme with all three ids empty, so the first
            // SAVE must be a SAVE AS.
            Replace(spec, "", "", "", what + " (" + Path.GetFileName(path) + ") -- no id yet: SAVE AS keeps it", true);
            msg = "opened " + what + " (" + Path.GetFileName(path) + ") -- no id yet: SAVE AS keeps it" + (adjusted.Length > 0 ? "  (adjusted to what the game reads: " + adjusted + ")" : "");
            return true;
        }

        void IBench.BenchDeleted(string name)
        {
            // Set far in the past on every delete, whichever file it was.
            _filesAt = -10f;
            // Beyond that, only deleting the working theme's own file matters: the theme stays
            // open in memory but loses its id.
            if (_spec == null || string.IsNullOrEmpty(name) || _labId != name) { return; }
            _labId = "";
            // The saved text, the save-as id and the spec's own name are cleared too, so nothing
            // still points at the deleted file.
            _savedText = "";
            _saveId = "";
            _spec.Name = "";
            _origin = "a theme whose file was deleted (SAVE AS to keep it)";
            _dirtyVer = -1;
            // Any half-finished publish confirmation is dropped, since the deed would name a file
            // that no longer exists.
            _pubConfirm = false;
        }

        string IBench.PreviewVerb { get { return null; } }
        bool IBench.BenchPreview(out string msg)
        {
            msg = "THEME has no phone preview -- OPEN a landscape IN HABITAT and preview that vale";
            // Always refuses; the verb label above is null.
            return false;
        }

        // -- the PUBLISH verb: TEST publishes the open working theme as a deed from the PUBLISH tab's fields
        string IBench.BakeVerb { get { return "PUBLISH AS DEED"; } }
        /// <summary>
        /// Returns null when PUBLISH may go ahead, or else the single reason it may not.
        /// </summary>
        string IBench.BakeBlock()
        {
            if (_spec == null) { return "the THEME station has no theme open yet"; }
            // PubInit runs before the checks so the deed fields they read are filled in.
            PubInit();
            List<string> blockers = new List<string>();
            List<string> needs = new List<string>();
            // Only the first unmet need is shown; the blockers list is collected but not reported
            // here.
            if (!PublishGate(blockers, needs)) { return "open the PUBLISH tab: " + (needs.Count > 0 ? needs[0] : "the requirements are not met"); }
            if (!PubFieldsOk()) { return "open the PUBLISH tab: the name must be 1 to 48 plain characters, the blurb at most 96, the tint a colour like #2a4a6a, the price 1 to 100000"; }
            return null;
        }
        string IBench.BakeWhat()
        {
            // The confirmation step is where the deed gets armed: the key captured now is what
            // BenchBake compares against.
            _armedDeed = DeedKey();
            string id = (_pubId ?? "").Trim();
            // The id is trimmed here, matching DeedKey, so a padded field cannot make the text
            // differ from what is checked.
            return "PUBLISH writes the theme '" + _labId + "' as the deed '" + id + "' ('" + (_pubName ?? "").Trim()
                + "', " + _pubPrice + " bits) into the next build FOREVER -- every operator who gets it founds their own vale of it (a revision is a new id)";
        }
        /// <summary>PUBLISH IS REQUESTED TWICE: the confirmation arms the SAVED theme and every deed field it
        /// would publish, and a second PUBLISH that found any of that changed refuses</summary>
        bool IBench.BenchBake(out string msg)
        {
            // Compared before anything is written. A changed name, blurb, tint, price, seed base,
            // deed id or saved id, or a missing arm, refuses.
            string blocker = _armedDeed != DeedKey() ? "the theme or its deed changed after the first click -- click PUBLISH again (twice)" : null;
            // Cleared whatever the outcome, so one arm serves at most one bake attempt and the
            // next PUBLISH has to confirm again.
            _armedDeed = null;
            // A refusal also resets the confirm flags and stores the message the PUBLISH tab
            // shows.
            if (blocker != null) { _pubConfirm = false; _pubOk = false; _pubResult = "NOT PUBLISHED: " + blocker; msg = _pubResult; return false; }
            return PublishNow(out msg);
        }
        /// <summary>EVERY FIELD A PUBLISH SENDS that the theme itself does not carry: its saved id + the deed's
        /// name/blurb/tint/price + the seed base</summary>
        private string DeedKey() { return (_pubId ?? "").Trim() + "|" + (_pubName ?? "").Trim() + "|" + (_pubBlurb ?? "").Trim() + "|" + (_pubTint ?? "").Trim() + "|" + _pubPrice + "|" + _version + "|" + _labId; }

        // -- the FILL editor: CATEGORIES and COVER PATCHES, every parameter of both draw shapes --------
        private void DrawFill()
        {
            // S is the working theme that every row writes into; R is the baseline each row is
            // shown against.
            ThemeSpec S = _spec;
            ThemeSpec R = _ref;
            GUILayout.Label("The fill grows pieces on the pad: CATEGORIES (trees, rocks, plants ...) try positions one by one, then COVER PATCHES lay soft ground cover round seeded centres. Every vale of the theme grows its own from its seed.", LabStyle.Help);
            // REFRESH NOW sets the one-shot refresh flag, drops the pause and moves the last-edit
            // time far into the past before relayout.
            if (_paused || Heavy) { GUILayout.Label("This fill is HEAVY (about " + (long)EstTries(S) + " positions tried per pass): the landscapes wait so the lab does not hang while a slider moves.", _warnWrap); if (GUILayout.Button(new GUIContent("REFRESH NOW", "make the eight landscapes anyway (it may take a few seconds)"), LabStyle.BtnPri, GUILayout.Height(26f))) { _forceRefresh = true; _paused = false; _editAt = -100f; LabGui.Relayout(); } }
            if (Fold("f.amount", "HOW MUCH", "the density and the target numbers", true))
            {
                FT("fd", "density", "how many positions the fill tries: 1 = each category's own count, 0.5 = half (the four built-in themes use 0.5)", ref S.D, 0, 2, 0, 4, R.D, 2);
                GUILayout.Label("about " + (long)EstTries(S) + " positions tried per pass", LabStyle.Small);
                IT("tmin", "target min", "the fewest pieces the fill keeps trying to reach (each vale picks a target between min and max from its seed)", ref S.TargetMin, 0, 600, 0, 4000, R.TargetMin);
                // Each min/max pair keeps min <= max, and the field just edited wins. With min 300
                // and max 200, the min edit raises max to 300; dragging max down to 100 then pulls
                // min down to 100.
                if (S.TargetMax < S.TargetMin) { S.TargetMax = S.TargetMin; }
                IT("tmax", "target max", "the most pieces the categories grow before they stop", ref S.TargetMax, 0, 600, 0, 4000, R.TargetMax);
                if (S.TargetMin > S.TargetMax) { S.TargetMin = S.TargetMax; }
                // The cover densities are per square unit of pad, so the clamp works on fractions,
                // with 3 decimals shown.
                FT("cmin", "cover min", "the fewest soft cover pieces per square unit of pad (the patches' target)", ref S.CoverDensMin, 0, 0.3, 0, 1, R.CoverDensMin, 3);
                if (S.CoverDensMax < S.CoverDensMin) { S.CoverDensMax = S.CoverDensMin; }
                FT("cmax", "cover max", "the most soft cover pieces per square unit of pad", ref S.CoverDensMax, 0, 0.3, 0, 1, R.CoverDensMax, 3);
                if (S.CoverDensMin > S.CoverDensMax) { S.CoverDensMin = S.CoverDensMax; }
            }
            // The list order is the placement order, so CatList's arrows change which category
            // claims ground first.
            if (Fold("f.cats", "CATEGORIES (" + S.Cats.Length + ")", "phase A: trees, rocks, plants, structures ... in the order they are placed (an earlier one claims the ground first)", true)) { CatList(false); }
            if (Fold("f.cover", "COVER PATCHES (" + S.Cover.Length + ")", "phase B: soft walkable ground cover (moss, grass, low plants) laid in patches round seeded centres, after the categories", false)) { CatList(true); }
            if (Fold("f.battery", "SIGNATURE + THE BATTERY'S BAND (advanced)", "what the harness's battery expects of this theme's vales -- the generator itself never reads these", false))
            {
                GUILayout.Label("The generator ignores these; the lab's harness battery checks a theme's vales against them (the count band, and that the signature kinds make up a share of the pieces).", LabStyle.Help);
                IT("cnmin", "count band min", "the fewest pieces a vale of this theme should have", ref S.CountMin, 0, 2000, 0, 4000, R.CountMin);
                // The battery's count band keeps the same min <= max rule as the targets.
                if (S.CountMax < S.CountMin) { S.CountMax = S.CountMin; }
                IT("cnmax", "count band max", "the most pieces a vale of this theme should have", ref S.CountMax, 0, 2000, 0, 4000, R.CountMax);
                if (S.CountMin > S.CountMax) { S.CountMin = S.CountMax; }
                FT("sigmin", "signature share", "the share of a vale's pieces the signature kinds should make up", ref S.SignatureMin, 0, 1, 0, 1, R.SignatureMin, 2);
                GUILayout.Label("signature kinds: " + (S.Signature.Length == 0 ? "(none)" : string.Join(", ", S.Signature)), LabStyle.Label);
                // Removing a kind replaces S.Signature with a new array; the loop reads its Length
                // again on each pass, so it stays in range.
                for (int i = 0; i < S.Signature.Length; i++)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(S.Signature[i], LabStyle.Label, GUILayout.Width(LW));
                    if (GUILayout.Button(new GUIContent("x", "remove this signature kind"), LabStyle.BtnTiny, GUILayout.Width(22f), GUILayout.Height(18f))) { S.Signature = RemoveAt(S.Signature, i); Step("remove a signature kind"); LabGui.Relayout(); }
                    GUILayout.EndHorizontal();
                }
                // At most 32 signature kinds; at 32 the picker is not drawn.
                if (S.Signature.Length < 32)
                {
                    // The picked kind is appended at the end.
                    KindPick("sig.add", "add a kind", "add a kit piece to the signature", "(pick)", p => { S.Signature = Insert(S.Signature, S.Signature.Length, p); });
                }
            }
        }

        /// <summary>One fill list (the categories or the cover patches): a row per CATEGORY with its tries
        /// and its kinds; the row's arrows move it (an earlier category claims the ground first) and its
        /// x removes it and every one of its kinds.</summary>
        private void CatList(bool cover)
        {
            ThemeSpec S = _spec;
            // rows is the array as it was when the frame started; a swap works in place on it, and
            // a remove or add replaces the field.
            FillCat[] rows = cover ? S.Cover : S.Cats;
            for (int i = 0; i < rows.Length; i++)
            {
                FillCat c = rows[i];
                // Fold keys follow the row's position ("fct2", "fcv0"), not its name, so a swap
                // has to carry them over with MoveFolds.
                string pk = (cover ? "fcv" : "fct") + i;
                // A key that is missing reads as closed.
                bool open; _fold.TryGetValue(pk, out open);
                int move = 0; bool del = false;
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(new GUIContent((open ? "-  " : "+  ") + c.Name + "    " + c.Base + " tries    " + c.Kinds.Length + (c.Kinds.Length == 1 ? " kind: " : " kinds: ") + KindNames(c),
                    (cover ? "a cover patch category" : "a fill category") + ": click to open it"), open ? LabStyle.RowOn : LabStyle.Row, GUILayout.Height(24f))) { _fold[pk] = !open; LabGui.Relayout(); }
                // The up arrow is disabled on the first row and the down arrow on the last, so i +
                // move always stays inside the array.
                GUI.enabled = i > 0;
                if (GUILayout.Button(new GUIContent("^", "place this category earlier (an earlier one claims the ground first)"), LabStyle.BtnTiny, GUILayout.Width(22f), GUILayout.Height(22f))) { move = -1; }
                GUI.enabled = i < rows.Length - 1;
                if (GUILayout.Button(new GUIContent("v", "place this category later"), LabStyle.BtnTiny, GUILayout.Width(22f), GUILayout.Height(22f))) { move = 1; }
                GUI.enabled = true;
                if (GUILayout.Button(new GUIContent("x", "remove this category and all its kinds"), LabStyle.BtnTiny, GUILayout.Width(22f), GUILayout.Height(22f))) { del = true; }
                GUILayout.EndHorizontal();
                if (move != 0)
                {
                    // The swap writes into the same array the spec holds, so no reassignment is
                    // needed; the fold keys are then moved to match.
                    FillCat t = rows[i]; rows[i] = rows[i + move]; rows[i + move] = t; MoveFolds(cover, i, i + move);
                    // The edits being typed are forgotten, since those fields would now sit over a
                    // different category.
                    Step("move a category"); LabGui.ForgetEdits(); LabGui.Relayout();
                }
                if (del)
                {
                    if (cover) { S.Cover = RemoveAt(S.Cover, i); } else { S.Cats = RemoveAt(S.Cats, i); }
                    Step("remove a category"); LabGui.ForgetEdits(); LabGui.Relayout();
                }
                if (open) { CatBody(c, i, cover); }
            }
            // At most 16 categories per list.
            GUI.enabled = rows.Length < 16;
            if (GUILayout.Button(new GUIContent(cover ? "+ ADD COVER PATCHES" : "+ ADD A CATEGORY", "a new category with one kind and seed tags no other category uses"), LabStyle.Btn, GUILayout.Height(24f)))
            {
                FillCat c = NewCat(cover);
                if (cover) { S.Cover = Insert(S.Cover, S.Cover.Length, c); } else { S.Cats = Insert(S.Cats, S.Cats.Length, c); }
                // The old row count is the new row's index, so with 3 rows the new one opens under
                // "fct3".
                _fold[(cover ? "fcv" : "fct") + rows.Length] = true;
                Step("add a category"); LabGui.ForgetEdits(); LabGui.Relayout();
            }
            GUI.enabled = true;
        }

        /// <summary>A swap moves a category's fold state WITH it, or a category left closed swaps its
        /// neighbour's open state beside it: every key under the two positions trades places.</summary>
        private void MoveFolds(bool cover, int a, int b)
        {
            // Prefixes are matched whole or followed by '.', so moving "fct1" leaves "fct10" and
            // its keys alone.
            string pa = (cover ? "fcv" : "fct") + a;
            string pb = (cover ? "fcv" : "fct") + b;
            List<string> keys = new List<string>(_fold.Keys);
            List<KeyValuePair<string, bool>> trade = new List<KeyValuePair<string, bool>>();
            // The loop runs over a copy of the keys and the moves are collected first, so removing
            // keys is safe. A key moved to b is also never matched again and moved back.
            foreach (string k in keys)
            {
                if (k == pa || k.StartsWith(pa + ".", StringComparison.Ordinal))
                {
                    // Only the prefix is rewritten: with a = 1 and b = 2, "fct1.k0.fold" becomes
                    // "fct2.k0.fold".
                    trade.Add(new KeyValuePair<string, bool>(pb + k.Substring(pa.Length), _fold[k])); _fold.Remove(k);
                }
                else if (k == pb || k.StartsWith(pb + ".", StringComparison.Ordinal))
                {
                    trade.Add(new KeyValuePair<string, bool>(pa + k.Substring(pb.Length), _fold[k])); _fold.Remove(k);
                }
            }
            // The traded values are written only after both positions are emptied, so neither side
            // overwrites the other.
            foreach (KeyValuePair<string, bool> t in trade) { _fold[t.Key] = t.Value; }
        }

        /// <summary>the category's kinds in draw order, one line: <c>tree, rock, grass</c> (five then "...")</summary>
        private static string KindNames(FillCat c)
        {
            StringBuilder sb = new StringBuilder();
            // At most five kinds are named; seven kinds give "a, b, c, d, e ...".
            for (int k = 0; k < c.Kinds.Length && k < 5; k++) { if (k > 0) { sb.Append(", "); } sb.Append(c.Kinds[k].K); }
            if (c.Kinds.Length > 5) { sb.Append(" ..."); }
            return sb.ToString();
        }

        /// <summary>the matching category of the file-loaded theme (null when none), the SLIDER RED baseline</summary>
        private FillCat RefCat(bool cover, string name)
        {
            // Matched by name, first match. A renamed or new category finds none.
            FillCat[] rows = cover ? _ref.Cover : _ref.Cats;
            if (rows != null)
            {
                foreach (FillCat f in rows) { if (f != null && f.Name == name) { return f; } }
            }
            return null;
        }

        /// <summary>one category's own fields under its row: the name, the draw count, the where rule, the
        /// kinds (with the add), and the seed tags.</summary>
        private void CatBody(FillCat c, int ci, bool cover)
        {
            // With no match, each row's baseline is the current value itself, so no row shows a
            // change against the file.
            FillCat rc = RefCat(cover, c.Name);
            // The trailing '.' places every key of this body under the row's prefix; the fold keys
            // below therefore follow the row through MoveFolds.
            string pk = (cover ? "fcv" : "fct") + ci + ".";
            string nm = c.Name;
            if (TextRow("th." + pk + "name", "name", "the category's name (for you; <= 32 plain characters)", ref nm, 32))
            {
                // The name is clipped to 32 characters before it is stored, whatever TextRow
                // returned.
                c.Name = Cl(nm, 32); Touch("category name");
            }
            IT(pk + "base", "tries (base)", "how many positions this category tries per pass at density 1 (times the density above)", ref c.Base, 0, 400, 0, 1000, rc != null ? rc.Base : c.Base);
            // The river-bank rule belongs to categories only; cover patches get centres, size,
            // coherence, front and once instead.
            if (!cover)
            {
                BT(pk + "bank", "along the river", "when the text river is on, put this category along its banks (reeds on a shore) instead of anywhere on the pad", ref c.Bank, rc != null ? rc.Bank : c.Bank);
            }
            else
            {
                IT(pk + "cen", "patches", "how many patch centres this category has (the soft cover is laid round them)", ref c.Centres, 1, 40, 0, 64, rc != null ? rc.Centres : c.Centres);
                FT(pk + "spr", "patch size", "the radius of a patch in world units (each varies +-40%); the cover thins out towards the edge", ref c.Spread, 1, 30, 0, 60, rc != null ? rc.Spread : c.Spread, 1);
                FT(pk + "coh", "coherence", "how often a piece takes its patch's dominant kind: 1 = each patch is one kind, 0 = the category's mix everywhere", ref c.Coherence, 0, 1, 0, 1, rc != null ? rc.Coherence : c.Coherence, 2);
                BT(pk + "front", "in front", "put the patch centres in the foreground beside the walk strip, where the near camera looks", ref c.Front, rc != null ? rc.Front : c.Front);
                BT(pk + "once", "once", "exactly the 'tries' above, once, BEFORE the categories (foreground accents), instead of filling up to the cover target", ref c.Once, rc != null ? rc.Once : c.Once);
            }
            // More than one kind with no kind-draw tag gets the warning, since only the first kind
            // ever grows.
            if (c.Kinds.Length > 1 && c.KTag == null)
            {
                GUILayout.Label("this category has no kind draw: only its first kind ever grows.", _warnWrap);
                // The new tag is built from the position tag, or ":n" when there is none, plus
                // "k": a Pos of "ab" asks UniqueTag for "abk".
                if (GUILayout.Button("GIVE IT A KIND DRAW", LabStyle.Btn, GUILayout.Height(22f))) { c.KTag = UniqueTag((c.Pos ?? ":n") + "k"); Step("a kind draw"); LabGui.Relayout(); }
            }
            GUILayout.Label("KINDS", LabStyle.Head);
            for (int k = 0; k < c.Kinds.Length; k++) { KindBlock(c, ci, k, cover, rc, pk); }
            // At most 32 kinds per category.
            GUI.enabled = c.Kinds.Length < 32;
            if (GUILayout.Button(new GUIContent("+ ADD A KIND", "another kit piece in this category (it takes a share of the others)"), LabStyle.Btn, GUILayout.Height(22f)))
            {
                // A new kind starts as "mosspatch" in cover and "bush" otherwise, and its block
                // opens at the index it just took.
                AddKind(c, NewKind(cover ? "mosspatch" : "bush")); _fold[pk + "k" + (c.Kinds.Length - 1) + ".fold"] = true;
                Step("add a kind"); LabGui.ForgetEdits(); LabGui.Relayout();
            }
            GUI.enabled = true;
            if (Fold(pk + "tags", "seed tags (advanced)", "the names the category's random draws hash with -- RESHUFFLE gives it a different arrangement from the same seeds", false)) { DrawTags(c, pk); }
            GUILayout.Space(4f);
        }

        /// <summary>The advanced rows: each of the category's seed tags + RESHUFFLE (fresh tags, one undo
        /// step). An emptied tag is cleared. Two categories with one tag draw the SAME hash (they move together).</summary>
        private void DrawTags(FillCat c, string pk)
        {
            GUILayout.Label("The names this category's random draws hash with (seed + tag + number). RESHUFFLE gives it fresh tags: a different arrangement of the same kinds and counts, from the same seeds. Two categories with one tag move together.", LabStyle.Help);
            // All the category's tags change under one Step, so one UNDO restores the old
            // arrangement.
            if (GUILayout.Button(new GUIContent("RESHUFFLE", "fresh tags for this category (one undo step)"), LabStyle.Btn, GUILayout.Height(22f))) { ApplyTags(c, FreshPrefix()); Step("reshuffle a category"); LabGui.ForgetEdits(); LabGui.Relayout(); }
            // Each tag row's key gets its own t0..t10 suffix under the category prefix, so the
            // text fields never share state.
            TagRow(pk + "t0", "position", "the tag of the position draw (where each piece is tried)", ref c.Pos);
            TagRow(pk + "t1", "kind", "the tag of the kind draw (which kind of the category)", ref c.KTag);
            TagRow(pk + "t2", "scale", "the tag of the scale draw", ref c.TS);
            TagRow(pk + "t3", "height", "the tag of the height draw", ref c.TH);
            TagRow(pk + "t4", "width", "the tag of the width draw", ref c.TW);
            TagRow(pk + "t5", "tilt x", "the tag of the forward tilt draw", ref c.TX);
            TagRow(pk + "t6", "tilt z", "the tag of the sideways tilt draw", ref c.TZ);
            TagRow(pk + "t7", "hue", "the tag of the hue draw", ref c.THue);
            TagRow(pk + "t8", "tint", "the tag of the tint-strength draw", ref c.TSat);
            TagRow(pk + "t9", "turn", "the tag of the turn (the piece's rotation) draw", ref c.TR);
            TagRow(pk + "t10", "brightness", "the tag of the brightness / jitter draw", ref c.TV);
        }

        private void TagRow(string key, string label, string tip, ref string tag)
        {
            // A null tag shows as an empty field.
            string t = tag ?? "";
            if (TextRow("th." + key, label, tip, ref t, 32))
            {
                // An emptied field stores null, which clears the tag. Anything else is clipped to
                // 32 characters and marks the theme touched under the row's label.
                tag = t.Length == 0 ? null : Cl(t, 32); Touch(label + " tag");
            }
        }
    }
}
