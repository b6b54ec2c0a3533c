/*
 * Holds the theme editor's state and drives its lifecycle: loading the vale and craft kits,
 * building and freeing an off-screen render rig, opening a theme (from autosave, a built-in, a
 * copy, a blank or a preset file), keeping an undo/redo history of JSON snapshots, and autosaving
 * and saving to the presets folder. Begin runs once at startup. Each Enter loads content if
 * needed, builds the rig and opens a theme when none is open. Leave closes the open gesture,
 * forces an autosave and frees the rig. Edits go through Touch, which bumps _version. CloseBracket
 * cuts an undo step only when the serialized text differs from _committed. The text, dirty and
 * autosave caches each compare a stored stamp against _version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;

namespace Buddies.Lab
{
    internal sealed partial class LabTheme : IBench
    {
        // -------------------------------------------------- rig + readings
        private int _textVer = -1;

        // -------------------------------------------------- gesture history
        // A gesture is ONE undoable step. Closed steps live in _undo / _redo,
        // each with the name CTRL+Z announces; the open bracket joins _undo
        // when the gesture closes.
        private readonly List<string> _undo = new List<string>();
        /// <summary>
        /// Snapshots that redo can bring back. They pair by index with _redoN, just as _undo pairs
        /// with _undoN, and Push adds to or trims both lists together so they never drift apart.
        /// </summary>
        private readonly List<string> _redo = new List<string>();
        /// <summary>
        /// Step names shown by undo/redo, one per entry of _undo at the same index.
        /// </summary>
        private readonly List<string> _undoN = new List<string>();
        private readonly List<string> _redoN = new List<string>();
        private string _committed = "";  // ToJson at the head of _undo
        private string _what = "";       // what the open gesture changes

        /// <summary>
        /// Holds the _version at which Dirty last computed _dirtyVal; -1 forces a recompute.
        /// </summary>
        private int _dirtyVer = -1;
        /// <summary>
        /// Holds the _version last written to the autosave file; Autosave returns early when
        /// nothing has changed since.
        /// </summary>
        private int _autoVer = -1;
        /// <summary>
        /// Replaced in Begin by the seed saved in PlayerPrefs, cleaned to at most 40 characters.
        /// </summary>
        private string _baseSeed = "holodeck-1";
        private string _seedEdit = "holodeck-1";
        private float _seedAt = -10f;

        // -------------------------------------------------- the slots
        private string _kindOpen = "";
        /// <summary>
        /// One Slot per landscape. The constructor fills every index, and Dispose kills each slot's
        /// textures.
        /// </summary>
        private readonly Slot[] _slots = new Slot[Landscapes];
        /// <summary>
        /// Selected slot index, with -1 for none; Enter calls GoLive only when this is 0 or more.
        /// </summary>
        private int _big = -1;
        /// <summary>
        /// Reset to -1 whenever the rig is built or freed.
        /// </summary>
        private int _stageHolds = -1;
        private int _bigVer = -1;
        private string _genWarn = "";
        /// <summary>
        /// Time of day, kept in 0..1 by the clamp in Begin.
        /// </summary>
        private double _tod = 0.5;
        private int _jobVer = -1;
        private readonly ValeOrbit _orbit = new ValeOrbit();
        private readonly Dictionary<string, bool> _fold = new Dictionary<string, bool>();

        // -------------------------------------------------- product chrome
        private string _saveId = "";
        private string _pickKey = "";
        private string _pickHex = "";
        private List<ThemeFile> _files = new List<ThemeFile>();
        /// <summary>
        /// A time far in the past, so the first Files() call lists the folder; SaveTheme sets it
        /// back to -10 to force a fresh listing.
        /// </summary>
        private float _filesAt = -10f;
        private string _pubId = "";
        private string _pubName = "";
        private string _pubBlurb = "";
        private string _pubTint = "#2a4a6a";
        private string _pubFor = "\x1";
        private string _pubResult = "";
        private int _pubPrice = 90;
        /// <summary>
        /// The reason content failed to load, kept after LoadContent sets _failed.
        /// </summary>
        private string _contentWhy = "";

        // -------------------------------------------------- opening
        private string _builtin = "";   // the built-in under edit, or ""
        /// <summary>
        /// Preset id the open theme was read from or saved as. Empty means never saved, which Dirty
        /// always counts as unsaved.
        /// </summary>
        private string _labId = "";
        /// <summary>
        /// The text as it stands on disk for _labId; Dirty compares Text() against it.
        /// </summary>
        private string _savedText = "";
        private string _origin = "";    // what the header says the theme is
        /// <summary>
        /// Family compares each new stamp with the one stored here and drops the cached kit when
        /// the file's write time has moved.
        /// </summary>
        private readonly Dictionary<string, DateTime> _famStamp =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);  // family -> glb written
        /// <summary>
        /// The last family reported as absent, so the same message is not repeated on every call
        /// for that id.
        /// </summary>
        private string _famSaid = "";

        /// <summary>
        /// Fills every slot with its index, then seeds from the default seed; Begin seeds again
        /// once the saved seed is read.
        /// </summary>
        internal LabTheme(StyleLabApp app)
        {
            _app = app;
            for (int i = 0; i < Landscapes; i++) _slots[i] = new Slot { Index = i };
            ReSeed();
        }

        internal void Begin()   // once, at startup
        {
            // An empty result after cleaning falls back to "holodeck-1", so _baseSeed is never
            // empty.
            string saved = ValeLayoutJson.CleanText(UnityEngine.PlayerPrefs.GetString(
                "lab.theme.seed", "holodeck-1"), 40);
            _baseSeed = saved.Length > 0 ? saved : "holodeck-1";
            _seedEdit = _baseSeed;
            // A stored value outside 0..1 is clamped, so 1.7 becomes 1 and -0.2 becomes 0.
            _tod = UnityEngine.Mathf.Clamp01(UnityEngine.PlayerPrefs.GetFloat("lab.theme.tod", 0.5f));
            ReSeed();
        }

        /// <summary>
        /// Content loads at most once. After a failure _failed stays set and later visits do not
        /// retry. The rig is rebuilt on every visit because Leave frees it. OpenFirst runs only
        /// when no theme is open, so re-entering keeps the current theme and its history.
        /// </summary>
        internal void Enter()
        {
            if (!_loaded && !_failed) LoadContent();
            EnsureRig();
            if (_loaded && _spec == null) OpenFirst();
            if (_loaded && _big >= 0) GoLive();
        }

        /// <summary>
        /// CloseBracket runs first so the last gesture becomes an undo step before the forced
        /// autosave writes the text; the rig goes last.
        /// </summary>
        internal void Leave()
        {
            CloseBracket();
            Autosave(true);
            EndGesture();
            FreeRig();
        }

        /// <summary>
        /// Writes any unsaved edits, frees the rig, then kills each slot's thumbnail and map.
        /// Setting them to null keeps a second Dispose from killing them again. Clearing _loaded
        /// makes a later Enter load content afresh.
        /// </summary>
        internal void Dispose()
        {
            Autosave(true);
            FreeRig();
            for (int i = 0; i < _slots.Length; i++)
                if (_slots[i] != null && _slots[i].Thumb != null)
                { ThreeToUnity.Kill(_slots[i].Thumb); _slots[i].Thumb = null; }
            for (int i = 0; i < _slots.Length; i++)
                if (_slots[i] != null && _slots[i].Map != null)
                { ThreeToUnity.Kill(_slots[i].Map); _slots[i].Map = null; }
            _loaded = false;
        }

        // The kit of finished giants; without it the landscapes draw
        // without them.
        private KitSet LoadCraftKit()
        {
            // Every failure path reports through _app.Say and returns null. Stg passes that null
            // on as the stage's GiantKit, so the landscapes draw without giants.
            try
            {
                string path = Path.Combine(Path.Combine(UnityEngine.Application.streamingAssetsPath, "vale"),
                    "craft-kit.glb");
                if (!File.Exists(path))
                {
                    _app.Say("the craft kit is missing (craft-kit.glb) -- the landscapes draw without their giants", true);
                    return null;
                }
                byte[] bytes = File.ReadAllBytes(path);
                // CheckCraft gives null when the bytes pass and a reason when they do not.
                string why = ValeManifest.CheckCraft(bytes);
                if (why != null)
                {
                    _app.Say("the craft kit: " + why + " -- the landscapes draw without their giants", true);
                    return null;
                }
                KitSet craft = ValeGlb.Read(bytes, "craft", ValeGlb.DotOnlySuffix("craft"));
                if (craft == null || !craft.Ok)
                {
                    _app.Say("the craft kit did not read -- the landscapes draw without their giants", true);
                    return null;
                }
                craft.Md5 = "a9bb01cbdcfab7364997a714a2e52b49";
                return craft;
            }
            catch (Exception e)
            {
                _app.Say("the craft kit failed: " + LabText.Ascii(e.Message) + " -- the landscapes draw without their giants", true);
                return null;
            }
        }

        /// <summary>
        /// Collects kit warnings into one list. A missing or not-Ok Vale kit sets _failed along
        /// with the joined warnings. Success clears _pieceKinds so PieceKinds regroups against the
        /// new kits. The craft kit is read only after the vale kits succeed.
        /// </summary>
        private void LoadContent()
        {
            var warnings = new List<string>();
            try
            {
                _kits = ValeContent.LoadKits(Path.Combine(UnityEngine.Application.streamingAssetsPath, "vale"), warnings);
                if (_kits == null || _kits.Vale == null || !_kits.Vale.Ok)
                {
                    _failed = true;
                    _contentWhy = "the vale kits did not load: " + string.Join(" | ", warnings.ToArray());
                    _app.Say(_contentWhy, true);
                    return;
                }
                _loaded = true;
                _failed = false;
                _pieceKinds = null;
                if (warnings.Count > 0) _app.Say("vale kit warnings: " + string.Join(" | ", warnings.ToArray()), true);
                _craftKit = LoadCraftKit();
            }
            catch (Exception e)
            {
                _failed = true;
                _contentWhy = "the vale content failed: " + e.Message;
                _app.Say(_contentWhy, true);
            }
        }

        /// <summary>
        /// Does nothing while _root exists. Otherwise it builds a root with a child camera and a
        /// ValeView that renders at RenderW by RenderH, starting disabled and not presenting. A
        /// first render runs only when content is loaded, and its errors are logged rather than
        /// thrown.
        /// </summary>
        private void EnsureRig()
        {
            if (_root != null) return;
            _root = new UnityEngine.GameObject("lab-theme").transform;
            var eyeGo = new UnityEngine.GameObject("theme-eye");
            eyeGo.transform.SetParent(_root, false);
            _cam = eyeGo.AddComponent<UnityEngine.Camera>();
            _view = _root.gameObject.AddComponent<ValeView>();
            _view.Init(_cam);
            _view.BuddyLights = false;     // the theme is the light's only owner here
            _view.Present = false;
            _view.RenderSize = new UnityEngine.Vector2Int(RenderW, RenderH);
            _view.enabled = false;
            _stageHolds = -1;
            if (_loaded)
            {
                try { _view.Stage = Stg(); _view.RenderNow(); }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[LAB] theme first render: " + LabText.Ascii(e.Message)); }
            }
        }

        /// <summary>
        /// Disposes the stage before shutting down the view. Each is in its own try so one failure
        /// does not leave the other alive. Nulling every handle lets EnsureRig rebuild from
        /// scratch.
        /// </summary>
        private void FreeRig()
        {
            if (_stage != null)
            {
                try { _stage.Dispose(); } catch (Exception e) { UnityEngine.Debug.LogWarning("[LAB] theme stage: " + LabText.Ascii(e.Message)); }
                _stage = null;
            }
            if (_view != null)
            {
                try { _view.Shutdown(); } catch (Exception e) { UnityEngine.Debug.LogWarning("[LAB] theme view: " + LabText.Ascii(e.Message)); }
                _view = null;
            }
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
            _cam = null;
            _stageHolds = -1;
        }

        /// <summary>
        /// Throws when the kits are absent. The stage is created once per rig under _root, and
        /// GiantKit is reassigned on every call so a craft kit loaded later reaches an existing
        /// stage.
        /// </summary>
        private ValeStage Stg()
        {
            if (_kits == null) throw new InvalidOperationException("the vale kits are not loaded");
            if (_stage == null) _stage = new ValeStage(_root, _kits);
            _stage.GiantKit = _craftKit;
            return _stage;
        }

        // -------------------------------------------------- opening
        private void OpenFirst()
        {
            // The autosave wins over any built-in. The Name stored inside it is used to look for a
            // matching preset file.
            string auto = AutosaveFile();
            try
            {
                if (File.Exists(auto))
                {
                    string explain;
                    ThemeSpec s = ValeThemeJson.Parse(LabDisk.Decode(File.ReadAllBytes(auto)), out explain);
                    string id = s.Name ?? "";
                    // For example, an autosave named "mossy" with presets/theme/mossy.json present
                    // opens as lab theme "mossy", with that file as the saved text for Dirty.
                    // Without the file it opens unsaved, and an unsaved theme always counts as
                    // dirty.
                    string path = id.Length > 0 && ValeThemeJson.ValidId(id)
                        ? Path.Combine(LabPaths.Presets("theme"), id + ".json") : "";
                    bool lab = path.Length > 0 && File.Exists(path);
                    // keepPrevious is false because nothing is open yet at startup.
                    Replace(s, "", lab ? id : "",
                        lab ? LabDisk.Decode(File.ReadAllBytes(path)) : "",
                        "the autosave (" + File.GetLastWriteTime(auto).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")",
                        false);
                    if (!string.IsNullOrEmpty(explain)) _app.Say("theme autosave: " + explain, true);
                    return;
                }
            }
            catch (Exception e) { _app.Say("the theme autosave did not open (" + e.Message + ") -- ABYSSAL instead", true); }
            // Reached when there is no autosave file or it failed to open.
            OpenBuiltin("abyssal");
        }

        /// <summary>
        /// A deep copy made by a JSON round trip; the parser's explanation is discarded.
        /// </summary>
        private static ThemeSpec CopyOf(ThemeSpec t)
        {
            string why;   // copied through the JSON form
            return ValeThemeJson.Parse(ValeThemeJson.ToJson(t), out why);
        }

        /// <summary>
        /// The single way a theme becomes the open one. KeepPrevious must run before _spec is
        /// replaced, because it writes the old spec. After that the history is emptied and the
        /// caches are stamped stale. Setting _openVer to the new _version makes Autosave and
        /// KeepPrevious treat the fresh theme as having nothing to write.
        /// </summary>
        private void Replace(ThemeSpec s, string builtin, string labId, string savedText, string origin, bool keepPrevious)
        {
            if (keepPrevious) KeepPrevious();
            _spec = s;
            _builtin = builtin ?? "";
            _labId = labId ?? "";
            _savedText = savedText ?? "";
            _origin = origin ?? "";
            // A built-in name wins over a lab id; with both empty the name is "".
            _spec.Name = _builtin.Length > 0 ? _builtin : _labId;
            // _ref is a separate copy, so edits to _spec never reach it.
            _ref = CopyOf(_spec);
            _version++;
            _openVer = _version;
            _textVer = -1;
            _dirtyVer = -1;
            // The freshly opened text becomes the base that the first undo step returns to.
            _committed = Text();
            _undo.Clear();
            _redo.Clear();
            _undoN.Clear();
            _redoN.Clear();
            _open = false;
            _pickKey = "";
            _kindOpen = "";
            _pubConfirm = false;
            _saveId = _labId;
            _editAt = -100f;
            LabGui.ForgetEdits();
        }

        private void OpenBuiltin(string name)
        {
            // Unknown names are ignored without a message. The spec is a copy, so edits never
            // reach the ValeThemes table.
            if (Array.IndexOf(ValeThemes.Names, name) < 0) return;
            Replace(CopyOf(ValeThemes.Get(name)), name, "", "",
                "the built-in " + name.ToUpperInvariant() + " (read-only: the first edit makes a working copy)", true);
            _app.Say("THEME: " + name.ToUpperInvariant() + " (built-in, read-only) -- " +
                "the first edit makes a working copy; SAVE AS keeps it under a new id", false);
        }

        private void CopyBuiltin(string name)
        {
            if (Array.IndexOf(ValeThemes.Names, name) < 0) return;
            // Same as OpenBuiltin but with no builtin name, so the theme is editable at once and
            // counts as unsaved until SAVE AS.
            Replace(CopyOf(ValeThemes.Get(name)), "", "", "",
                "a working copy of " + name.ToUpperInvariant() + " (SAVE AS to keep it)", true);
            _app.Say("THEME: a working copy of " + name.ToUpperInvariant() + " -- SAVE AS a new id to keep it", false);
        }

        private void NewBlank()
        {
            Replace(ValeThemeJson.Default(), "", "", "", "a new blank theme (SAVE AS to keep it)", true);
            _app.Say("THEME: a new blank theme -- no fill yet (FILL tab), a plain sky (LOOK tab)", false);
        }

        /// <summary>
        /// The id is used as given to build the path. _savedText is the raw file text, so a file
        /// whose re-serialized form differs from its bytes shows as unsaved right after opening. A
        /// parse explanation turns the message into a warning.
        /// </summary>
        private void OpenLab(string id)
        {
            try
            {
                string path = Path.Combine(LabPaths.Presets("theme"), id + ".json");
                if (!File.Exists(path)) { _app.Say("no lab theme '" + id + "'", true); return; }
                string text = LabDisk.Decode(File.ReadAllBytes(path));
                string explain;
                ThemeSpec s = ValeThemeJson.Parse(text, out explain);
                Replace(s, "", id, text, "your theme '" + id + "' (StyleLab\\presets\\theme)", true);
                _app.Say("THEME: opened '" + id + "'" + (string.IsNullOrEmpty(explain) ? "" : " -- " + explain),
                    !string.IsNullOrEmpty(explain));
            }
            catch (Exception e) { _app.Say("open failed: " + e.Message, true); }
        }

        // -------------------------------------------------- text + gestures
        private void KeepPrevious()
        {
            // Edited work goes to theme-prev.json beside the autosave before
            // another theme opens; the open bracket closes first.
            try
            {
                // Nothing is written when no theme is open, when it is unedited since opening, or
                // when it is a read-only built-in.
                if (_spec == null || _version == _openVer || _builtin.Length > 0) return;
                CloseBracket();
                Directory.CreateDirectory(LabPaths.Autosave);
                File.WriteAllBytes(Path.Combine(LabPaths.Autosave, "theme-prev.json"),
                    LabDisk.Utf8.GetBytes(Text()));
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[LAB] theme-prev: " + LabText.Ascii(e.Message)); }
        }

        /// <summary>
        /// The cache is keyed on _version. Any code that changes _spec must bump _version or reset
        /// _textVer, or Text() returns stale JSON.
        /// </summary>
        private string Text()
        {
            if (_textVer != _version || _text == null)
            {
                _text = ValeThemeJson.ToJson(_spec);
                _textVer = _version;
            }
            return _text;
        }

        // Unsaved changes: a theme never saved is always dirty, a saved one
        // when its text differs from the saved text. Cached by _version, one
        // serialize per edit; the header asks it every frame.
        private bool Dirty
        {
            get
            {
                // A built-in is never dirty; its first edit turns it into a working copy.
                if (_spec == null || _builtin.Length > 0) return false;
                if (_dirtyVer != _version)
                {
                    _dirtyVer = _version;
                    _dirtyVal = _labId.Length == 0 || Text() != _savedText;
                }
                return _dirtyVal;
            }
        }

        // One EDIT of the theme. A built-in stays read-only: the first touch
        // turns it into a working copy.
        private void Touch(string what)
        {
            if (_builtin.Length > 0)
            {
                string was = _builtin;
                _builtin = "";
                _spec.Name = "";
                _origin = "a working copy of " + was.ToUpperInvariant() + " (SAVE AS to keep it)";
                _app.Say("THEME: a working copy of " + was.ToUpperInvariant() +
                    " (the built-in itself never changes) -- SAVE AS a new id to keep it", false);
            }
            // The bump makes the text and dirty caches stale. _what is set only when the bracket
            // opens, so in Touch("sky") then Touch("fog") before a close, the step is named "sky".
            _version++;
            _editAt = _idleAt = UnityEngine.Time.realtimeSinceStartup;
            if (!_open) { _open = true; _what = what ?? ""; }
        }

        // The one place an undo step is cut: on a real change of the text,
        // then clamped through the game's reader.
        private void CloseBracket()
        {
            if (!_open || _spec == null) return;
            _open = false;
            string now = Text();
            // A gesture that ends where it began pushes nothing and keeps redo. Any real change
            // clears redo. Normalize runs either way.
            if (now != _committed)
            {
                Push(_undo, _undoN, _committed, _what);
                _redo.Clear();
                _redoN.Clear();
                _committed = now;
            }
            Normalize();
        }

        /// <summary>
        /// A one-shot edit that is its own undo step.
        /// </summary>
        private void Step(string what)
        {
            Touch(what);
            CloseBracket();
        }

        /// <summary>
        /// Keeps at most UndoDepth entries, dropping the oldest from the snapshot list and the name
        /// list together.
        /// </summary>
        private static void Push(List<string> l, List<string> names, string t, string what)
        {
            l.Add(t);
            names.Add(what ?? "");
            if (l.Count > UndoDepth) { l.RemoveAt(0); names.RemoveAt(0); }
        }

        // Clamp through the game's reader and take its canonical form as
        // the value whenever the reader had something to explain.
        private void Normalize()
        {
            string why;
            ThemeSpec round = ValeThemeJson.Parse(Text(), out why);
            // When the reader had nothing to explain, the text stands as it is.
            if (why.Length == 0) return;
            // The parsed copy takes the current name so that a name difference alone never counts
            // as an adjustment.
            round.Name = _spec.Name;
            if (ValeThemeJson.ToJson(round) == Text()) return;
            _spec = round;
            _version++;
            _textVer = -1;
            // The normalized text becomes the base, so the step just cut leads to the adjusted
            // form rather than adding a second step.
            _committed = Text();
            _app.Say("the theme was adjusted to what the game reads: " + why, true);
        }

        /// <summary>
        /// An open bracket counts as undoable because Undo closes it first, which may cut a step.
        /// </summary>
        private bool CanUndo { get { return _undo.Count > 0 || _open; } }
        private bool CanRedo { get { return _redo.Count > 0; } }

        /// <summary>
        /// Closing first makes an in-progress gesture undoable. For example, with _undo holding [A,
        /// B] and _committed C, Undo pushes C onto redo under B's name, restores B and says "1
        /// more".
        /// </summary>
        private void Undo()
        {
            CloseBracket();
            if (_undo.Count == 0) { _app.Say("nothing to undo", false); return; }
            string t = _undo[_undo.Count - 1];
            string what = _undoN[_undoN.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            _undoN.RemoveAt(_undoN.Count - 1);
            Push(_redo, _redoN, _committed, what);
            Restore(t);
            _app.Say("undo: " + what + " (" + _undo.Count + " more)", false);
        }

        /// <summary>
        /// The mirror of Undo: the current text goes back onto _undo under the redone step's name.
        /// </summary>
        private void Redo()
        {
            CloseBracket();
            if (_redo.Count == 0) { _app.Say("nothing to redo", false); return; }
            string t = _redo[_redo.Count - 1];
            string what = _redoN[_redoN.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            _redoN.RemoveAt(_redoN.Count - 1);
            Push(_undo, _undoN, _committed, what);
            Restore(t);
            _app.Say("redo: " + what + " (" + _redo.Count + " more)", false);
        }

        /// <summary>
        /// Parses a snapshot and names it after the current built-in or lab id, so undoing past a
        /// SAVE AS keeps the id now in use. It is called after CloseBracket has cleared _open, and
        /// the re-serialized text becomes the new base.
        /// </summary>
        private void Restore(string text)
        {
            string why;
            ThemeSpec s = ValeThemeJson.Parse(text, out why);
            s.Name = _builtin.Length > 0 ? _builtin : _labId;
            _spec = s;
            _version++;
            _textVer = -1;
            _committed = Text();
            _editAt = UnityEngine.Time.realtimeSinceStartup;
            _pickKey = "";
            _kindOpen = "";
            _pubConfirm = false;
            LabGui.ForgetEdits();
        }

        // ------- autosave
        private static string AutosaveFile() { return Path.Combine(LabPaths.Autosave, "theme.json"); }

        /// <summary>
        /// Accumulates frame time and calls Autosave(false) every 30 seconds. That call does not
        /// close the bracket, so it can write text from the middle of a gesture.
        /// </summary>
        private void AutosaveTick(float dt)
        {
            _autoT += dt;
            if (_autoT < 30f) return;
            _autoT = 0f;
            Autosave(false);
        }

        internal void Autosave(bool force)
        {
            // Skips when no theme is open, when it is unedited since opening, or when this version
            // is already on disk.
            if (_spec == null || _version == _openVer || _version == _autoVer) return;
            try
            {
                if (force) CloseBracket();
                Directory.CreateDirectory(LabPaths.Autosave);
                File.WriteAllBytes(AutosaveFile(), LabDisk.Utf8.GetBytes(Text()));
                // Stamped only after the write succeeds, so a failed write is tried again on the
                // next tick.
                _autoVer = _version;
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[LAB] theme autosave: " + LabText.Ascii(e.Message)); }
        }

        // ------- the saved themes
        private List<ThemeFile> Files()
        {
            // The listing is cached for 3 seconds and serves the popup between refreshes.
            if (UnityEngine.Time.realtimeSinceStartup - _filesAt < 3f && _files != null) return _files;
            _filesAt = UnityEngine.Time.realtimeSinceStartup;
            var found = new List<ThemeFile>();
            try
            {
                string dir = LabPaths.Presets("theme");
                if (Directory.Exists(dir))
                    foreach (string path in Directory.GetFiles(dir, "*.json"))
                        found.Add(new ThemeFile { Id = Path.GetFileNameWithoutExtension(path), Path = path, Time = File.GetLastWriteTime(path) });
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[LAB] theme list: " + LabText.Ascii(e.Message)); }
            // Newest first by last write time. A folder error is logged and yields whatever was
            // found, possibly nothing.
            found.Sort(delegate(ThemeFile a, ThemeFile b) { return b.Time.CompareTo(a.Time); });
            return _files = found;
        }

        /// <summary>
        /// Trims and validates the id, and refuses an existing file unless overwrite is set. The
        /// open gesture is closed before the name and label change, so it stays its own undo step.
        /// On success the saved text becomes the Dirty baseline.
        /// </summary>
        private void SaveTheme(string id, string label, bool overwrite)
        {
            id = (id ?? "").Trim();
            if (!ValidThemeId(id))
            {
                _app.Say("the id must be a-z, 0-9 and '-' (1 to 24, not starting with '-'), " +
                    "and not a built-in's (abyssal crystal volcanic digital lab small grand vale ...)", true);
                return;
            }
            string path = Path.Combine(LabPaths.Presets("theme"), id + ".json");
            if (!overwrite && File.Exists(path))
            {
                _app.Say("a theme '" + id + "' already exists -- pick another id (SAVE overwrites only " +
                    "the theme that is open)", true);
                return;
            }
            CloseBracket();
            string was = _builtin;
            _builtin = "";
            _spec.Name = id;
            // The label is cleaned to at most 48 characters, then trimmed.
            _spec.Label = ValeLayoutJson.CleanText(label ?? "", 48).Trim();
            _version++;
            _textVer = -1;
            _dirtyVer = -1;
            _editAt = UnityEngine.Time.realtimeSinceStartup;
            string text = Text();
            string explain;
            if (LabDisk.Save("theme", id, text, overwrite, out explain))
            {
                // A save that changed the name or label adds a "saved as" step, so undo can return
                // to the text from before the save.
                if (_committed != text)
                {
                    Push(_undo, _undoN, _committed, "saved as " + id);
                    _redo.Clear();
                    _redoN.Clear();
                    _committed = text;
                }
                _labId = id;
                _savedText = text;
                _ref = CopyOf(_spec);
                _saveId = id;
                _filesAt = -10f;
                _dirtyVer = -1;
                _origin = "your theme '" + id + "' (StyleLab\\presets\\theme)";
                _app.Say("saved the theme '" + id + "' (" + text.Length + " bytes) -- StyleLab\\presets\\theme\\" + id + ".json", false);
            }
            else
            {
                _app.Say("not saved: " + explain, true);
                if (was.Length > 0) { _builtin = ""; _spec.Name = ""; }
            }
        }

        // The game's own guard: a-z, 0-9, '-'; not starting with '-'.
        private static bool ValidThemeId(string id) { return ValeThemeJson.ValidId(id) && !id.StartsWith("-", StringComparison.Ordinal); }

        // --------- the prop kinds, named and grouped
        private string[][] PieceKinds()
        {
            // Cached until LoadContent clears it. Each named group keeps only the kinds the kits
            // can draw. Every listed kind is still marked known, so absent ones never fall into
            // Extra.
            if (_pieceKinds != null) return _pieceKinds;
            var groups = new string[CatNames.Length][];
            var known = new HashSet<string>(StringComparer.Ordinal);
            // Length - 1 skips the final null row, which Extra fills below.
            for (int i = 0; i < CatKinds.Length - 1; i++)
            {
                var list = new List<string>();
                foreach (string k in CatKinds[i]) { known.Add(k); if (HasPiece(k)) list.Add(k); }
                groups[i] = list.ToArray();
            }
            var extra = new List<string>();
            AddExtra(_kits != null ? _kits.Vale : null, known, extra);
            AddExtra(_kits != null ? _kits.Extra : null, known, extra);
            extra.Sort(StringComparer.Ordinal);
            // Extra gathers kinds from both kit sets, sorted ordinally, leaving out _glow variants
            // and names that IsKind rejects.
            groups[groups.Length - 1] = extra.ToArray();
            return _pieceKinds = groups;
        }

        private static void AddExtra(KitSet set, HashSet<string> known, List<string> extra)
        {
            if (set == null) return;
            // extra.Contains stops a kind present in both the Vale and Extra sets from being
            // listed twice.
            foreach (string kind in set.Pieces.Keys)
                if (!kind.EndsWith("_glow", StringComparison.Ordinal) && !known.Contains(kind) &&
                    !extra.Contains(kind) && ValeLayoutJson.IsKind(kind)) extra.Add(kind);
        }

        private bool HasPiece(string k)
        {
            // A kind counts as drawable when the kits hold either it or its _glow variant.
            return _kits != null && (_kits.Scenery(k) != null || _kits.Scenery(k + "_glow") != null);
        }

        // Families this PC can draw: base plus the .glb files in the kit
        // folders and the family cache, kept for a few seconds so the popup
        // is not a directory listing every frame.
        private float _familiesAt = -10f;

        /// <summary>
        /// Scans three kit folders for .glb ids that pass ValidId, adds the cached ids, and adds
        /// the open theme's kit even if absent so the popup can still show it. The list is sorted
        /// ordinally with "base" forced first. A failing folder is skipped without a message.
        /// </summary>
        private string[] Families()
        {
            if (_families != null && UnityEngine.Time.realtimeSinceStartup - _familiesAt < 3f) return _families;
            _familiesAt = UnityEngine.Time.realtimeSinceStartup;
            var found = new List<string>();
            foreach (string dir in new[] { LabKitFiles.OutDir, LabKitFiles.Shipped, LabKitFiles.Staging })
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string path in Directory.GetFiles(dir, "*.glb"))
                    {
                        string id = Path.GetFileNameWithoutExtension(path);
                        if (ValeThemeJson.ValidId(id) && !found.Contains(id)) found.Add(id);
                    }
                }
                catch { }
            }
            foreach (string id in LabKitCache.Ids)
                if (ValeThemeJson.ValidId(id) && !found.Contains(id)) found.Add(id);
            if (_spec != null && _spec.Kit != "base" && !found.Contains(_spec.Kit))
                found.Add(_spec.Kit);
            found.Sort(StringComparer.Ordinal);
            found.Insert(0, "base");
            _families = found.ToArray();
            return _families;
        }

        private KitSet Family(string id)
        {
            // An empty id or "base" returns null, which stands for the base kit.
            if (string.IsNullOrEmpty(id) || id == "base") return null;
            try
            {
                // A GLB rebuilt under the same id must not hide behind the
                // family cache: a changed file writing-time drops the stale kit.
                string glb = LabKitFiles.FamilyGlb(id);
                if (glb != null)
                {
                    DateTime now = File.GetLastWriteTimeUtc(glb);
                    DateTime seen;
                    // The first sighting only records the stamp; a later, different write time
                    // forgets the cached kit so it loads again.
                    if (_famStamp.TryGetValue(id, out seen) && seen != now) LabKitCache.Forget(id);
                    _famStamp[id] = now;
                }
            }
            catch { }
            KitSet hit = LabKitCache.Get(id);
            if (hit != null) return hit;
            string why;
            KitSet loaded = LabKitFiles.Load(id, out why);
            // Reports a missing family once until a different id is reported. The null return lets
            // the base kit draw.
            if (loaded == null && _famSaid != id)
            {
                _famSaid = id;
                _app.Say("the kit family '" + id + "' is not on this PC (" + why + ") -- the base kit draws instead", true);
            }
            return loaded;
        }

        private static string Cl(string s, int max) { return ValeLayoutJson.CleanText(s ?? "", max); }

        /// <summary>
        /// Lower-cases the text and keeps a-z and 0-9. Each run of other characters becomes one
        /// dash, and leading ones are skipped. The length cap is checked after each append. For
        /// example, "Misty Glen!" gives "misty-glen-", and the trim makes it "misty-glen".
        /// </summary>
        private static string Slug(string s, int max)
        {
            var sb = new StringBuilder();
            string low = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < low.Length; i++)
            {
                char c = low[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
                if (sb.Length >= max) break;
            }
            return sb.ToString().Trim('-');
        }

        private static readonly string[] StopNames = { "night", "golden", "day" };

        // ----------------------------------------------------------- layout

        // The mode cycle per archetype.
        private static readonly byte[][] ModeCycle =
        {
            new byte[] { 0, 1, 2, 4 },
            new byte[] { 0, 1, 2, 3, 4 },
            new byte[] { 0, 1, 2, 3, 4 },
            new byte[] { 0, 1, 2 },
            new byte[] { 0, 1, 2, 4 },
        };

        // The choices under LAND, each with its tip.
        private static readonly string[] LandGroupTips =
        {
            "RELIEF", "the ground's shape: lookout hills (each with one gentle side to climb), hollows (cold at night), a ridge or terraces, low swells",
            "WATER", "the main pond's dip (its usual water + coves the rain fills), the spring's stream with its ONE ford, puddle hollows",
            "GIANTS", "Wonderland: landmarks, groves and giants mixed through the meadow -- their trunks are solid, their canopies shelter",
            "MINIATURES", "tiny things beside the giants: knee-high groves, palm-sized mountains, puddle lakes",
            "SURREAL", "alien dimensions: floating stones, rock arches + rings, twisted spires, glyph falls running UP a flank",
        };

        // Built-in blurbs.
        private static readonly string[] BuiltInBlurbs = {
            "tidal deep blues and teals, reeds, ferns, glowing mushrooms, a tide river",
            "iridescent lilac and cyan facets, crystal trees and clusters, a data river",
            "obsidian ground, ember light, a molten river, lava-tinted rocks, red torii",
            "code rain and wireframe cyan, data trees, nodes, towers, circuits, a city",
        };

        // ------------------------------------------------------- categories
        private static readonly string[] CatNames = { "Trees", "Plants", "Rocks", "Structures", "Paths", "Details", "Extra" };
        /// <summary>
        /// Rows pair by index with CatNames, seven each; PieceKinds fills the null last row with
        /// the Extra kinds.
        /// </summary>
        private static readonly string[][] CatKinds =
        {
            new[] { "pine", "pine2", "tree", "cybertree", "datatree", "crystaltree", "bush" },
            new[] { "fern", "reed", "succulent", "flower", "shroom", "wireshroom" },
            new[] { "rock", "rock2", "pebbles", "crystalcluster", "bigcrystal" },
            new[] { "tower", "monolith", "arch", "pillar", "platform", "totem", "beacon" },
            new[] { "footpath", "stream" },
            new[] { "grasswedge", "mosspatch", "datanode" },
            null, // every other kind in the kits, alphabetical
        };

        /// <summary>
        /// Static, so shared by every LabTheme instance.
        /// </summary>
        private static readonly Dictionary<string, string> _nf = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> _hexEdit = new Dictionary<string, string>();

        /// <summary>
        /// Seven tab labels, in display order.
        /// </summary>
        private static readonly string[] TABS = { "FILE", "LOOK", "WORLD", "LAND", "FILL", "CHECK", "PUBLISH" };

        // ------------------------------------------------------- render state
        private sealed class ThemeOpen { public int Kind; public string Arg = ""; }
        /// <summary>
        /// Per-landscape render state. Version and DrawnStop start at -1, and the slot owns its
        /// Thumb and Map textures until Dispose kills them.
        /// </summary>
        private sealed class Slot
        {
            public int Index;
            public int Phase;
            public ValeLayout Layout;
            public SceneReport Report;
            public UnityEngine.Texture2D Thumb;
            public UnityEngine.Texture2D Map;
            public bool Stale;
            public double GenMs, CheckMs, DrawMs;
            public int Version = -1;
            public int DrawnStop = -1;
            public string Verdict = "";
            public string Info = "";
            public string Tip = "";
            public string Error = "";
            public string Seed = "";
        }

        /// <summary>
        /// One preset file as listed by Files, which sorts entries by Time, newest first.
        /// </summary>
        private sealed class ThemeFile
        {
            public string Id;
            public string Path;
            public DateTime Time;
        }
    }
}
