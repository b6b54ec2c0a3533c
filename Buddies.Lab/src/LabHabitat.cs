/*
 * Edits one vale layout held as a HoloDoc and keeps the on-screen ValeStage in step with it. The
 * panels, mouse and keys turn clicks into document gestures. Update rebuilds the stage once the
 * document's Version has moved and the edits have paused. Saves, quick slots, the autosave, the
 * phone preview and PUBLISH all write the same document through ToJson. The shared state ties
 * these paths together: _doc is the open vale, _boundDoc/_boundName decide the working name that
 * SAVE and delete use, and _check/_checkVersion gate publishing. Enter loads the kits once, then
 * adopts a layout handed over earlier, or else the autosave or the first shipped vale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data.Market;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using Buddies.Lab.Holo;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Buddies.Lab
{
    // The HABITAT station: the editor of one vale layout. It owns a HoloDoc, edits it through
    // HoloDoc's gestures (each one an undo step), saves it into StyleLab\presets\layout as a
    // v:4 file and autosaves every 30 s and on leaving so nothing is lost to a close.
    internal sealed class LabHabitat : IBench
    {
        // Which document a delete may target: only the file of the vale that is OPEN.
        Holo.HoloDoc _boundDoc; string _boundName = "";
        string _armedDeed;                                  // the deed fingerprint the bake arm was taken for
        string _inGame = ""; float _inGameAt = -10f;        // READ FROM the catalogue, at most every 2 s
        List<string> _savedList;                            // the save folder, cached for the panel's draw pass
        string _themePick = "abyssal", _themeSeed = "holodeck-1", _openPath = "";  // the file strip's own typed lines
        string _saveName = "";
        float _savedListAt = -10f;                          // the panel reads the folder at most every three seconds
        // The scene's verdict, with the vale's version it was taken on -- an edit discards it.
        SceneReport _check; int _checkVersion = -1; bool _checkFail;
        string _pubId = "", _pubName = "", _pubBlurb = "", _pubTint = "#2a4a6a", _pubMsg = "";
        bool _pubMsgBad, _pubIdTyped;
        int _pubPrice = 90;
        // A layout handed over before the kits are loaded: held until the station can adopt it.
        Holo.HoloDoc _pendingOpen; string _pendingWhat;
        // LabUiController.BenchTitle draws this -- no second window chrome.
        string IBench.BenchTitle { get { return "VALE LAYOUT"; } }

        // A bench's own Save / Save As / Open. A layout file is a vale -- what the game
        // founds and walks -- so these speak vale, not file.
        string IBench.BenchKind { get { return "layout"; } }
        /// <summary>
        /// Empty unless the open document is the very object bound to a file in this station's
        /// layout folder. Bind records that link. A name of "autosave" also reads as empty, so SAVE
        /// then asks for a name.
        /// </summary>
        string IBench.BenchName { get { return WorkingNameOf(_doc, _boundDoc, _boundName); } }
        // Unsaved is anything changed since the last save.
        int IBench.BenchUnsaved { get { return _doc == null || !_doc.Dirty ? 0 : 1; } }
        // What the in-game share is FOUND now -- rewritten only by a publish, so a read per
        // frame is pointless and a read per 2 seconds is truthful.
        string IBench.InGame { get {
            // _inGameAt starts at -10, so the first read happens at once; after that the catalogue
            // is read again only when more than 2 seconds have passed on the unscaled clock.
            float now = Time.unscaledTime;
            if (now - _inGameAt > 2f) { _inGameAt = now;
                // A throwaway problems list is passed and its contents are ignored. A catalogue
                // that does not read shows "deeds ?" instead of a count.
                Catalogue c = LabPublish.Read(new List<string>());
                _inGame = c == null ? "deeds ?" : "deeds " + c.Deeds.Count + " published"; }
            return _inGame; } }

        /// <summary>
        /// Needs both an open vale and a working name. A vale opened from a quick slot, the
        /// autosave or a shipped file has no name, so this refuses and points to SAVE AS.
        /// </summary>
        bool IBench.BenchSave(out string msg)
        {
            if (_doc == null) { msg = "NOT SAVED: the HABITAT station has no vale open yet"; return false; }
            // The target is the bound file name, not the text typed in the FILE tab's name field,
            // so a half-typed new name never redirects a plain SAVE.
            string clean = ((IBench)this).BenchName;
            if (clean.Length == 0) { msg = "NOT SAVED: this vale has no name yet -- SAVE AS"; return false; }
            // A plain SAVE onto its own file is a normal save, not a replacement.
            return SaveLayout(clean, true, out msg);
        }
        /// <summary>
        /// Cleans the name with the same LabDisk.Clean call SaveLayout uses, so the existence check
        /// and the later write look at the same file.
        /// </summary>
        bool IBench.BenchExists(string name) { return File.Exists(LabPaths.PresetFile("layout", LabDisk.Clean(name))); }
        /// <summary>
        /// The replace flag goes straight to LabDisk.Save as its overwrite flag. With false, an
        /// existing file comes back as the "exists" error and nothing is written.
        /// </summary>
        bool IBench.BenchSaveAs(string name, bool replace, out string msg)
        {
            if (_doc == null) { msg = "NOT SAVED: the HABITAT station has no vale open yet"; return false; }
            return SaveLayout(LabDisk.Clean(name), replace, out msg);
        }
        /// <summary>
        /// The one writer for this station's layout folder. Both SAVE paths and the typed-name
        /// button end up here, and success rebinds the document to the name it was written under.
        /// </summary>
        bool SaveLayout(string clean, bool overwrite, out string msg)
        {
            if (clean.Length == 0) { msg = "NOT SAVED: type a name (a-z, 0-9, '-')"; return false; }
            // Any open slider or knob bracket is closed first so its edit is committed into the
            // document before ToJson runs. Stamp then writes the header fields (format 4, name,
            // kit family, meta).
            CloseBrackets(); Stamp(clean);
            string error;
            // The error text "exists" is the only one reworded here; any other error string is
            // shown as it came back.
            if (!LabDisk.Save("layout", clean, _doc.ToJson(), overwrite, out error))
            {
                msg = error == "exists" ? "NOT SAVED: a vale layout '" + clean + "' exists (SAVE AS asks before replacing it)"
                                        : "NOT SAVED: " + error;
                return false;
            }
            // Clearing Dirty makes BenchUnsaved 0. Clearing _savedList forces the panel's folder
            // cache to re-read, so the new file appears on the next draw.
            _doc.Dirty = false; _doc.Name = clean; _saveName = clean; _savedList = null;
            // After this, BenchName returns clean, and deleting that file through the bench untags
            // this vale (see BenchDeleted).
            Bind(_doc, clean);
            msg = "saved vale layout '" + clean + "' (" + _doc.Layout.Placed.Count + " pieces) -> "
                + LabPaths.PresetFile("layout", clean);
            return true;
        }
        // The panel's typed name. A name that is already someone else's file asks first
        // (SAVE never replaces silently); otherwise it is a rename-and-save, which is the
        // one place this station's SAVE AS lives.
        void SaveTyped(string typed)
        {
            // Cleaning may strip everything; a name made only of disallowed characters ends up
            // empty and is refused here.
            string clean = LabDisk.Clean(typed);
            if (clean.Length == 0) { _app.Say("NOT SAVED: type a name first (a-z, 0-9, '-')", MsgKind.Refused); return; }
            // Asks only when the target is a different existing file. Typing the vale's own
            // working name, or a name with no file behind it, saves at once with overwrite on.
            if (clean != ((IBench)this).BenchName && File.Exists(LabPaths.PresetFile("layout", clean)))
            {
                // The confirm callback runs later and captures clean. It repeats SaveLayout with
                // overwrite true and reports the outcome itself, because this method has already
                // returned.
                _app.Bench.Ask("REPLACE '" + clean + "'?",
                    "A vale layout file named '" + clean + "' exists, and this vale did not come from it. "
                    + "Replace it with this vale?",
                    "REPLACE IT", () => { string m; bool ok = SaveLayout(clean, true, out m); _app.Say(m, ok ? MsgKind.Done : MsgKind.Error); });
                return;
            }
            string msg; bool saved = SaveLayout(clean, true, out msg);
            _app.Say(msg, saved ? MsgKind.Done : MsgKind.Error);
        }
        // Your layouts -- StyleLab\presets\layout\*.json -- then the quick slots, the autosave,
        // the shipped vales and the parent's file.
        void IBench.BenchList(List<BenchFile> into)
        {
            // Read once so each saved file can be compared against the working name and marked
            // "working".
            string boundName = ((IBench)this).BenchName;
            foreach (string p in SavedLayouts())
            {
                FileInfo fi = new FileInfo(p);
                string nm = Path.GetFileNameWithoutExtension(p);
                // The HabOpen tag carries the kind (0 to 4) and argument that BenchOpen switches
                // on; only this group sets DeleteName, so only its rows offer a delete.
                into.Add(new BenchFile { Group = "YOUR LAYOUTS (StyleLab\\presets\\layout)", Label = nm,
                    Note = Stamp2(fi) + (nm == boundName ? "  working" : ""),
                    Path = p, Time = fi.LastWriteTime, Tag = new HabOpen { Kind = 0, Arg = nm }, DeleteName = nm });
            }
            // Quick slots 1 to 4 are listed only when their file exists; missing slots are skipped
            // rather than shown empty.
            for (int q = 1; q <= 4; q++)
            {
                string p = QuickFile(q);
                if (!File.Exists(p)) continue;
                FileInfo fi = new FileInfo(p);
                into.Add(new BenchFile { Group = "QUICK SLOTS", Label = "slot " + q, Note = Stamp2(fi) + "  (opens with no name)",
                    Path = p, Time = fi.LastWriteTime, Tag = new HabOpen { Kind = 1, Arg = q.ToString(CultureInfo.InvariantCulture) } });
            }
            // The autosave is listed but opens with no name, so saving it afterwards needs a name.
            string ap = AutosaveFile();
            if (File.Exists(ap)) { FileInfo fi = new FileInfo(ap);
                into.Add(new BenchFile { Group = "THE AUTOSAVE", Label = "layout.json", Note = Stamp2(fi) + "  (opens with no name)",
                    Path = ap, Time = fi.LastWriteTime, Tag = new HabOpen { Kind = 2 } }); }
            // Shipped vales have an empty Path; BenchOpen opens them by their deed key through
            // OpenAuthored, not from a file.
            for (int i = 0; i < SHIPPED.Length; i++)
                into.Add(new BenchFile { Group = "THE SHIPPED VALES (read-only: they open with no name)", Label = SHIPPED_NAMES[i],
                    Note = "StreamingAssets\\vale", Path = "", Tag = new HabOpen { Kind = 3, Arg = SHIPPED[i] } });
            // Only parent files that exist on this PC appear; ParentFiles checks each candidate
            // path.
            foreach (KeyValuePair<string, string> pf in ParentFiles())
                into.Add(new BenchFile { Group = "THE PARENT'S FILE (read-only: it opens with no name)", Label = pf.Key,
                    Note = "", Path = pf.Value, Tag = new HabOpen { Kind = 4, Arg = pf.Key } });
        }
        /// <summary>
        /// Formats the last write time as month-day hour:minute in the invariant culture, two
        /// spaces, then LabText's size text for the file's length.
        /// </summary>
        static string Stamp2(FileInfo fi) { return fi.LastWriteTime.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) + "  " + LabText.Bytes(fi.Length); }
        void IBench.BenchDeleted(string name)
        {
            // The folder cache is dropped on every delete, whether or not the deleted file is the
            // open vale's.
            _savedList = null;
            // Only the file of the vale that is open matters here.
            if (string.IsNullOrEmpty(name) || _doc == null || !ReferenceEquals(_doc, _boundDoc)
                || LabDisk.Clean(_boundName ?? "") != LabDisk.Clean(name)) return;
            // The file of the vale open is gone: it has no path now, and is unsaved. Untag it
            // WITHOUT leaving the edit loop (which would close the bracket over live knobs).
            Bind(null, ""); _saveName = ""; _doc.Dirty = true;
        }
        // Open a bench file: one click depth.
        bool IBench.BenchOpen(BenchFile f, out string msg)
        {
            // A row without a HabOpen tag (or no row at all) is treated as a plain path and handed
            // to BenchOpenPath.
            HabOpen how = f == null ? null : f.Tag as HabOpen;
            if (how == null) return ((IBench)this).BenchOpenPath(f == null ? "" : f.Path, out msg);
            // Every successful open goes through Adopt, which replaces _doc. The old reference is
            // kept so a failed open, which leaves _doc as it was, can be detected afterwards.
            Holo.HoloDoc before = _doc;
            switch (how.Kind)
            {
                case 0: OpenFile(f.Path, how.Arg); break;                      // YOUR LAYOUT
                case 1: OpenFile(f.Path, "quick " + how.Arg); break;           // A QUICK SLOT
                case 2: OpenFile(f.Path, "autosave"); break;                   // THE AUTOSAVE
                case 3: OpenAuthored(how.Arg); break;                          // THE SHIPPED VALES
                // Kind 4, the parent's file, lands here and opens from its path with the label as
                // its name.
                default: OpenFile(f.Path, how.Arg); break;                     // THE PARENT'S FILE
            }
            // OpenFile refuses (and says why) without replacing the vale.
            if (_doc == null || ReferenceEquals(_doc, before)) { msg = "NOT OPENED: " + LabMsg.Line; return false; }
            string boundName = ((IBench)this).BenchName;
            // Shipped vales are named by their label; every other kind is quoted. The tail tells
            // whether a plain SAVE has a file to write onto.
            msg = "opened " + (how.Kind == 3 ? ("the shipped " + f.Label) : ("'" + f.Label + "'"))
                + " (" + _doc.Layout.Placed.Count + " pieces)"
                + (boundName.Length > 0 ? " -- SAVE writes onto '" + boundName + "'" : " -- no name yet: SAVE asks for one");
            return true;
        }
        // Open from an absolute path (the file strip's own path line, which may point anywhere).
        bool IBench.BenchOpenPath(string path, out string msg)
        {
            // Trims whitespace, then one layer of double quotes, so a path pasted with surrounding
            // quotes still resolves.
            path = (path ?? "").Trim().Trim('"');
            string text; string what;
            try
            {
                if (!File.Exists(path)) { msg = "NOT OPENED: no file at " + path; return false; }
                FileInfo fi = new FileInfo(path);
                // An empty file or one over 16 MiB (16 x 1024 x 1024 = 16,777,216 bytes) is
                // refused before any byte is read.
                if (fi.Length <= 0 || fi.Length > 16L * 1024 * 1024)
                { msg = "NOT OPENED: the file is " + fi.Length + " bytes"; return false; }
                // The catch below covers any exception the size check and read raise, so a locked
                // or unreadable file becomes a NOT OPENED message instead of an exception.
                text = LabDisk.Decode(File.ReadAllBytes(path));
            }
            catch (Exception e) { msg = "NOT OPENED: " + e.Message; return false; }
            string v, k;
            // Fields pulls the version and kind fields from the text; a failure here means the
            // text is not a JSON object at all.
            if (!LabDisk.Fields(text, out v, out k))
            { msg = "NOT OPENED: " + Path.GetFileName(path) + " is not a JSON object (a vale layout is)"; return false; }
            // A file with no kind field (empty k) still passes; only a file that names some other
            // kind is refused.
            if (k.Length > 0 && k != "layout")
            { msg = "NOT OPENED: it is a '" + k + "' file, not a vale layout"; return false; }
            Holo.HoloDoc after = _doc;
            what = Path.GetFileNameWithoutExtension(path);
            // OpenFile reads the file a second time and does its own parsing, prefab load, Adopt
            // and (inside the layout folder only) binding.
            OpenFile(path, what);
            if (_doc == null || ReferenceEquals(_doc, after))
            { msg = "NOT OPENED: " + LabMsg.Line; return false; }
            string boundName = ((IBench)this).BenchName;
            msg = "opened " + Path.GetFileName(path) + " (" + _doc.Layout.Placed.Count + " pieces)"
                + (boundName.Length > 0 ? " -- SAVE writes onto '" + boundName + "'" : " -- no name yet: SAVE asks for one");
            return true;
        }

        // PREVIEW ON PHONE: the phone on USB opens the game in a TEST vale with this layout and
        // four test buddies. Never the phone's own vale, one adb step at a time.
        string IBench.PreviewVerb { get { return "PREVIEW ON PHONE"; } }
        /// <summary>
        /// The gates are tried in order and the first failure is reported: no vale, adb busy, an
        /// install running, then a missing GLB for a non-base kit family.
        /// </summary>
        bool IBench.BenchPreview(out string msg)
        {
            if (_doc == null) { msg = "PREVIEW REFUSED: the HABITAT station has no vale open yet"; return false; }
            if (_app.Adb.Busy) { msg = "PREVIEW REFUSED: the phone is busy with the last adb step -- wait for it"; return false; }
            if (LabBuild.Installing) { msg = "PREVIEW REFUSED: an INSTALL is putting a build on the phone -- wait for it to end"; return false; }
            // The base family draws from the shipped kits, so only a named family needs its GLB
            // found on this PC.
            if (_family != "base" && LabKitFiles.FamilyGlb(_family) == null)
            { msg = "PREVIEW REFUSED: the kit family '" + _family + "' has no GLB on this PC -- GENERATE it in KITS first"; return false; }
            // PreviewOnPhone does the work and reports its own errors. The message below is
            // returned as soon as the send has been started.
            PreviewOnPhone();
            msg = "sending the vale" + (_doc.Name.Length > 0 ? " '" + _doc.Name + "'" : "") + " to the phone ... "
                + "(it opens a TEST vale in a sandbox with four test buddies; your own vale is never opened; never during a call)";
            return true;
        }
        string IBench.BakeVerb { get { return "PUBLISH AS DEED"; } }

        /// <summary>
        /// Null means PUBLISH may go ahead; otherwise the first failing rule, in this order, is the
        /// reason shown. BenchBake calls this again at the second click, so the same rules hold at
        /// both clicks.
        /// </summary>
        string IBench.BakeBlock()
        {
            if (_doc == null) return "the HABITAT station has no vale open yet";
            // A report taken on another Version of the document counts as absent. Any edit moves
            // the Version, so a vale edited since the check must be checked again.
            if (_check == null || _checkVersion != _doc.Version) return "open the CHECK tab: run CHECK SCENE and fill in the deed -- CHECK SCENE has not run on this version of the vale";
            if (_checkFail) return "open the CHECK tab: run CHECK SCENE and fill in the deed -- CHECK SCENE found a FAIL on this vale";
            // The deed fields are trimmed here, the same way DeedKey and BakeWhat trim them, so
            // all three agree on what is published.
            string shape = DeedBlock(PubId(), (_pubName ?? "").Trim(), (_pubBlurb ?? "").Trim(), (_pubTint ?? "").Trim(), _pubPrice, _family);
            if (shape != null) return "open the CHECK tab: run CHECK SCENE and fill in the deed -- " + shape;
            if (_app.Adb.Busy) return "the phone is busy with the last adb step -- wait for it";
            return null;
        }
        string IBench.BakeWhat()
        {
            // Arms the two-click publish: the fingerprint taken now is what the second click must
            // still match.
            _armedDeed = DeedKey();
            return "PUBLISH writes the deed '" + PubId() + "' ('" + (_pubName ?? "").Trim() + "', "
                   + _pubPrice + " bits" + (_family != "base" ? ", kit " + _family : "")
                   + ") into the next build FOREVER -- a published deed never changes (a revision is a new id)";
        }
        bool IBench.BenchBake(out string msg)
        {
            string block = ((IBench)this).BakeBlock();
            // The fingerprint holds every deed field, the document Version and the kit family.
            // Changing any of them between the clicks makes the second click refuse.
            if (block == null && _armedDeed != DeedKey())
                block = "the vale or its deed changed after the first click -- click PUBLISH again (twice)";
            // The arm is spent whether or not this click publishes, so every publish needs a fresh
            // first click.
            _armedDeed = null;
            if (block != null) { msg = "NOT PUBLISHED: " + block; _pubMsg = msg; _pubMsgBad = true; return false; }
            return PublishNow(out msg);
        }
        string PubId() { return (_pubId ?? "").Trim(); }
        /// <summary>
        /// Joins the fields with '|'. For example, id my-vale, name "My Vale", an empty blurb, tint
        /// #2a4a6a, price 90, Version 12 and family base give "my-vale|My
        /// Vale||#2a4a6a|90|12|base". With no document the Version part is -1.
        /// </summary>
        string DeedKey() { return PubId() + "|" + (_pubName ?? "").Trim() + "|" + (_pubBlurb ?? "").Trim() + "|" + (_pubTint ?? "").Trim() + "|" + _pubPrice + "|" + (_doc != null ? _doc.Version : -1) + "|" + _family; }

        // The deed shape, for PUBLISH AS DEED's gate: id, text lengths, the colour, the price and
        // whether the id is TAKEN. Null when the deed would be accepted.
        internal static string DeedBlock(string id, string name, string blurb, string tint, int price, string family)
        {
            // The cheap local rules run first; the catalogue is read only if the id, name, blurb,
            // tint and price all pass.
            if (!DeedCatalogue.ValidId(id)) return "the deed id must be a-z, 0-9 and '-' (1 to 24), and not a built-in deed's";
            if (!PlainText(name, 1, 48)) return "the name must be 1 to 48 plain characters (A-Z, 0-9, punctuation)";
            if (!PlainText(blurb, 0, 96)) return "the blurb must be plain characters, at most 96";
            if (!ValeLayoutJson.IsColor(tint)) return "the tint must be a colour like #2a4a6a";
            if (price < 1 || price > 100000) return "the price must be 1 to 100000 bits";
            List<string> problems = new List<string>();
            // A catalogue that will not read blocks publishing, and the reasons it gathered are
            // joined with " | ".
            Catalogue c = LabPublish.Read(problems);
            if (c == null) return "the catalogue does not read: " + string.Join(" | ", problems.ToArray());
            // An id is refused if the catalogue lists it or if a deed file with that name already
            // sits in the vale's deeds folder.
            foreach (DeedRow d in c.Deeds) if (d.Id == id) return "'" + id + "' is already published -- a published deed is forever: give the new one a new id";
            if (File.Exists(Path.Combine(Path.Combine(LabPublish.Vale, "deeds"), id + ".json")))
                return "a deed file '" + id + "' exists already -- give the new one a new id";
            // A null, empty or "base" family skips this check; any other family must appear among
            // the catalogue's kits.
            if (!string.IsNullOrEmpty(family) && family != "base")
            {
                bool baked = false;
                foreach (KitRow k in c.Kits) if (k.Id == family) baked = true;
                if (!baked) return "the kit family '" + family + "' is not baked -- BAKE it in KITS first (a deed draws only a baked family)";
            }
            return null;
        }
        /// <summary>
        /// Bounds are inclusive, and null always fails. For example, min 1 and max 48 accept "A"
        /// and a 48-character name but not "".
        /// </summary>
        static bool PlainText(string s, int min, int max)
        {
            if (s == null || s.Length < min || s.Length > max) return false;
            // Only printable ASCII from space to '~' passes, so a tab, a newline or any accented
            // or non-Latin letter makes the text fail.
            foreach (char ch in s) if (ch < ' ' || ch > '~') return false;
            return true;
        }

        /// <summary>
        /// The host app: it gives the status line (Say), the bench dialogs, the adb runner, the
        /// view rectangle and the UI scale.
        /// </summary>
        readonly StyleLabApp _app;
        Transform _root;
        Camera _cam;
        ValeView _view;
        ValeStage _stage;
        ValeKits _kits;
        bool _loaded, _failed;
        Holo.HoloDoc _doc;
        /// <summary>
        /// A separate copy made by a JSON round trip in Adopt, so later edits to the document never
        /// change these defaults.
        /// </summary>
        ValeLayout _opened;                             // the vale as it was opened: the knobs' defaults
        /// <summary>
        /// Chooses the stage's effect set in Rebuild: ValeFx.Parity when set, ValeFx.Detail
        /// otherwise. It persists in PlayerPrefs.
        /// </summary>
        bool _parity;
        float _time;
        bool _showGrid;
        /// <summary>
        /// One byte per grid cell, 64 x 64, as counted in DrawPhysics and drawn in GridLines: 0
        /// open, 1 blocked, anything else outside.
        /// </summary>
        byte[] _grid;
        /// <summary>
        /// How long the last Rebuild took, in milliseconds, shown in the tool strip.
        /// </summary>
        float _buildMs;
        /// <summary>
        /// Seconds gathered since the last timed autosave; AutosaveTick resets it at 30.
        /// </summary>
        float _autoT;

        /// <summary>
        /// Builds nothing in the scene yet; the camera, view and stage are created on the first
        /// Enter and the first Rebuild.
        /// </summary>
        internal LabHabitat(StyleLabApp app) { _app = app; }

        // THIS VALE / QUICK / THE SHIPPED VALES / YOUR LAYOUTS -- the offline surface: opening a
        // vale and publishing it must not need the game running.
        void DrawFile()
        {
            // The FILE tab draws only after DrawPanel has checked that a document is open, so _doc
            // is non-null throughout.
            GUILayout.Label("THIS VALE", LabStyle.Group);
            GUILayout.BeginHorizontal();
            GUILayout.Label("name", LabStyle.Label, GUILayout.Width(60));
            // The typed name is seeded from the document's name only while the field is empty.
            // Clearing the field therefore refills it on the next draw.
            if (_saveName.Length == 0) _saveName = _doc.Name ?? "";
            _saveName = GUILayout.TextField(_saveName, 48, LabStyle.Field);
            // Goes through SaveTyped, which asks before replacing a different existing file and
            // otherwise saves and rebinds under the typed name.
            if (GUILayout.Button(new GUIContent("SAVE", "into StyleLab\\presets\\layout (a v:4 file) -- replacing a file this vale did not come from asks first"), LabStyle.BtnPri, GUILayout.Width(64))) SaveTyped(_saveName);
            GUILayout.EndHorizontal();
            // The state shown is the document's Dirty flag, which only a SaveLayout (or a new
            // document) clears.
            GUILayout.Label("autosave every 30 s and on leaving (StyleLab\\autosave\\layout.json); " + (_doc.Dirty ? "changed since the last save" : "saved"), LabStyle.Help);
            GUILayout.BeginHorizontal();
            // Quick saves write straight over any existing slot file without asking, and they
            // neither clear Dirty nor bind the vale to the slot.
            for (int q = 1; q <= 4; q++) if (GUILayout.Button(new GUIContent("SAVE " + q, "quick slot " + q), LabStyle.Btn)) QuickSave(q);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            bool en = GUI.enabled;
            // Each LOAD button is enabled only if its slot file exists. qq copies the loop
            // variable because the lambda may run later, after a confirm dialog.
            for (int q = 1; q <= 4; q++) { int qq = q; GUI.enabled = en && File.Exists(QuickFile(q));
                if (GUILayout.Button(new GUIContent("LOAD " + q, "quick slot " + q), LabStyle.Btn)) Guard(() => QuickLoad(qq)); }
            GUI.enabled = en;
            GUILayout.EndHorizontal();
            // preview on the phone
            if (LabDev.PhonePreview)
            {
                GUILayout.Space(6);
                GUILayout.Label("PREVIEW ON PHONE", LabStyle.Group);
                GUILayout.Label("The Flip7 on USB: the game closes (it saves first), then opens a TEST vale with this layout and four test buddies walking in it, with the amber NOT BAKED pill. Your own vale and residents are never opened. Not during a call.", LabStyle.Help);
                GUILayout.BeginHorizontal();
                // Disables both preview buttons while an adb step runs; GUI.enabled is set back to
                // true below, not to the state saved before.
                GUI.enabled = !_app.Adb.Busy;
                if (GUILayout.Button("PREVIEW ON PHONE", LabStyle.BtnPri, GUILayout.Height(28))) PreviewOnPhone();
                if (GUILayout.Button("CLEAR PREVIEW", LabStyle.Btn, GUILayout.Height(28))) _app.Adb.Clear("layout");
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.Label(_app.Adb.Line, _app.Adb.Warn ? LabStyle.StatusWarn : LabStyle.Small);
            }
            GUILayout.Space(6);
            GUILayout.Label("OPEN", LabStyle.Group);
            GUILayout.Label("the shipped vales (the parent's own layouts)", LabStyle.Help);
            GUILayout.BeginHorizontal();
            // deed captures this iteration's key for the lambda, which Guard may run only after
            // the unsaved-changes question is answered.
            for (int i = 0; i < SHIPPED.Length; i++)
            { string deed = SHIPPED[i];
                if (GUILayout.Button(SHIPPED_NAMES[i], LabStyle.Btn)) Guard(() => OpenAuthored(deed)); }
            GUILayout.EndHorizontal();
            GUILayout.Label("a themed vale, generated from a world seed (each curator's own vale of a theme is one seed)", LabStyle.Help);
            GUILayout.BeginHorizontal();
            foreach (string th in ThemeChoices())
            {
                // Lists the built-in theme names first, then lab theme files; the pick only
                // chooses what the OPEN button below generates.
                if (LabGui.Pick(_themePick == th, th, GUILayout.Height(22))) _themePick = th;
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("seed", LabStyle.Label, GUILayout.Width(40));
            _themeSeed = GUILayout.TextField(_themeSeed, 64, LabStyle.Field);
            // Random.Range with int bounds excludes its upper end, so the new seed ends in a
            // number from 1 to 999,999.
            if (GUILayout.Button("REROLL", LabStyle.Btn, GUILayout.Width(70))) _themeSeed = "holodeck-" + UnityEngine.Random.Range(1, 1000000).ToString(CultureInfo.InvariantCulture);
            // The pick and the seed are copied at click time, so a later answer to the
            // unsaved-changes question opens what was chosen then.
            if (GUILayout.Button("OPEN", LabStyle.BtnPri, GUILayout.Width(60)))
            { string tp = _themePick, ts = _themeSeed; Guard(() => OpenThemed(tp, ts)); }
            GUILayout.EndHorizontal();
            // NewEmpty is passed as a method group; Guard runs it at once, or after the question
            // when the vale has unsaved edits.
            if (GUILayout.Button(new GUIContent("NEW EMPTY VALE", "a world with no pieces (the home vale's sky and ground)"), LabStyle.Btn)) Guard(NewEmpty);

            // your layouts
            GUILayout.Label("your saved layouts (StyleLab\\presets\\layout)", LabStyle.Help);
            // The folder listing is cached and re-read at most every three seconds, or at once
            // after a save or delete has cleared the cache.
            if (_savedList == null || Time.realtimeSinceStartup - _savedListAt > 3f) { _savedList = SavedLayouts(); _savedListAt = Time.realtimeSinceStartup; }
            if (_savedList.Count == 0) GUILayout.Label("(none yet)", LabStyle.LabelDim);
            foreach (string p in _savedList)
            {
                GUILayout.BeginHorizontal();
                // Each row shows the file name and its last write time; the list is already sorted
                // newest first by SavedLayouts.
                GUILayout.Label(Path.GetFileNameWithoutExtension(p) + "   " + File.GetLastWriteTime(p).ToString("yyyy-MM-dd HH:mm"), LabStyle.Label, GUILayout.MinWidth(40), GUILayout.ExpandWidth(true));
                if (GUILayout.Button("OPEN", LabStyle.Btn, GUILayout.Width(60))) { string path = p; Guard(() => OpenFile(path, Path.GetFileNameWithoutExtension(path))); }
                // Deletes go through the bench, which calls BenchDeleted afterwards so an open
                // vale bound to that file loses its name.
                _app.Bench.DeleteButton(this, "layout", Path.GetFileNameWithoutExtension(p));
                GUILayout.EndHorizontal();
            }
            // a file by path
            GUILayout.Label("a parent file (v:2 / v:3 / v:4) by path", LabStyle.Help);
            foreach (KeyValuePair<string, string> pf in ParentFiles())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(pf.Key, LabStyle.Label);
                // p copies the pair for the lambda, which Guard may run after a dialog.
                if (GUILayout.Button("OPEN", LabStyle.Btn, GUILayout.Width(60))) { KeyValuePair<string, string> p = pf; Guard(() => OpenFile(p.Value, p.Key)); }
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            _openPath = GUILayout.TextField(_openPath, 400, LabStyle.Field);
            // The path is trimmed and unquoted as in BenchOpenPath, but here only existence is
            // checked before OpenFile does the rest.
            if (GUILayout.Button("OPEN PATH", LabStyle.Btn, GUILayout.Width(96)))
            {
                string path = _openPath.Trim().Trim('"');
                if (File.Exists(path)) Guard(() => OpenFile(path, Path.GetFileNameWithoutExtension(path)));
                else _app.Say("no file at " + path, true);
            }
            GUILayout.EndHorizontal();
        }

        List<string> ThemeChoices()
        {
            // Starts from a copy of the built-in names, so adding lab themes never changes
            // ValeThemes.Names.
            List<string> names = new List<string>(ValeThemes.Names);
            try
            {
                string dir = LabPaths.Presets("theme");
                // A lab theme file whose name matches a built-in theme is not added a second time.
                // Any directory error leaves the list with the built-ins alone.
                if (Directory.Exists(dir)) foreach (string f in Directory.GetFiles(dir, "*.json"))
                { string n = Path.GetFileNameWithoutExtension(f); if (!names.Contains(n)) names.Add(n); }
            }
            catch { }
            return names;
        }
        /// <summary>
        /// Returns full paths to the layout folder's .json files, newest first, or an empty list if
        /// the folder is missing or cannot be read.
        /// </summary>
        static List<string> SavedLayouts()
        {
            List<string> files = new List<string>();
            try { string dir = LabPaths.Presets("layout"); if (Directory.Exists(dir)) files.AddRange(Directory.GetFiles(dir, "*.json")); } catch { }
            // The comparer takes y's time against x's, which sorts in descending order of last
            // write time.
            files.Sort((x, y) => File.GetLastWriteTime(y).CompareTo(File.GetLastWriteTime(x)));
            return files;
        }
        /// <summary>
        /// Returns only the fixed candidate paths under the user profile that exist, as
        /// label-and-path pairs.
        /// </summary>
        static List<KeyValuePair<string, string>> ParentFiles()
        {
            List<KeyValuePair<string, string>> found = new List<KeyValuePair<string, string>>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (KeyValuePair<string, string> c in new[] {
                new KeyValuePair<string, string>("StyleLab: the working scene (v:2, 1,376 pieces)", Path.Combine(home, "Documents\\A.R.C.H.I.V.E. StyleLab\\bench3d\\Habitats\\BuddyHabitat.holodeck.json")) })
                if (File.Exists(c.Value)) found.Add(c);
            return found;
        }

        // open a shipped vale as the working file
        void OpenAuthored(string deed)
        {
            // Problems found while loading are shown, but the layout still opens with whatever did
            // load.
            List<string> problems = new List<string>();
            ValeLayout l = ValeContent.LoadAuthoredLayout(Path.Combine(Application.streamingAssetsPath, "vale"), deed, problems);
            if (problems.Count > 0) _app.Say("open: " + string.Join(" | ", problems.ToArray()), true);
            // A deed key not among the shipped ones keeps the key itself as both its document name
            // and its message label.
            int which = Array.IndexOf(SHIPPED, deed);
            HoloDoc d = HoloDoc.New(l, which >= 0 ? SHIPPED_NAMES[which].ToLowerInvariant() : deed);
            // The theme is forced to "authored" whatever the file held.
            d.Layout.Theme = "authored";
            LoadPrefabs(d);
            Adopt(d, which >= 0 ? SHIPPED_NAMES[which] : deed);
            // Clearing the typed name lets the FILE tab refill it from the document's name. The
            // vale is not bound, so it stays nameless for SAVE.
            _saveName = "";
        }
        // a themed vale, generated from a world seed (the parent's GENERATE)
        void OpenThemed(string theme, string seedText)
        {
            // SeedHex turns the typed seed into 64 hex characters, either as typed or hashed.
            string seed = SeedHex(seedText);
            ValeLayout l;
            // A built-in theme generates from its own name; anything else must be a JSON theme
            // file in the lab's theme folder.
            if (ValeThemes.IsTheme(theme))
                l = ValeGen.Generate(seed, theme);
            else
            {
                string path = Path.Combine(LabPaths.Presets("theme"), theme + ".json");
                if (!File.Exists(path)) { _app.Say("no lab theme '" + theme + "'", true); return; }
                string why;
                ThemeSpec spec = ValeThemeJson.Parse(LabDisk.Decode(File.ReadAllBytes(path)), out why);
                // Parse notes are only reported; generation still runs with the spec that was
                // returned.
                if (why.Length > 0) _app.Say("theme '" + theme + "': " + why, true);
                l = ValeGen.Generate(seed, spec);
            }
            // The document is named after the theme and the seed as typed, for example
            // "abyssal-holodeck-1".
            HoloDoc d = HoloDoc.New(l, theme + "-" + seedText);
            d.Layout.Theme = theme;
            LoadPrefabs(d);
            // Only the first 12 hex characters of the seed are shown in the message.
            Adopt(d, "the " + theme + " theme at seed '" + seedText + "' (" + seed.Substring(0, 12) + ")");
            _saveName = "";
        }
        static string SeedHex(string text)
        {
            string t = (text ?? "").Trim().ToLowerInvariant();
            // A trimmed, lowercased 64-character hex string is used as the seed directly, so a
            // seed copied from elsewhere reproduces the same vale.
            if (t.Length == 64) { bool hex = true; foreach (char c in t) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) { hex = false; break; } if (hex) return t; }
            // Any other text becomes the SHA-256 hex of "HOLODECK|" plus the text as given, so the
            // same text always yields the same vale.
            return JsNum.Sha256Hex("HOLODECK|" + text);
        }
        void NewEmpty()
        {
            // Starts with no pieces, density 0 and the schema's default world block, so the WORLD
            // tab has knobs to edit from the start.
            HoloDoc d = HoloDoc.New(new ValeLayout { V = 4, Seed = "vale-new", Tod = "day", Dens = 0, Env = HoloEnvSchema.DefaultEnv() }, "new vale");
            LoadPrefabs(d);
            Adopt(d, "a new empty vale");
            _saveName = "";
        }
        void OpenFile(string path, string name)
        {
            try
            {
                string why;
                // FromJson returns null for text that is not a layout, and may give non-fatal
                // notes in why.
                HoloDoc d = HoloDoc.FromJson(LabDisk.Decode(File.ReadAllBytes(path)), name, out why);
                // Returns without calling Adopt, so the current vale stays open; BenchOpen and
                // BenchOpenPath detect this because _doc is unchanged.
                if (d == null) { _app.Say("that file is not a layout", true); return; }
                if (!string.IsNullOrEmpty(why)) _app.Say("opened with notes: " + why, true);
                // The prefab library from the lab's prefab file replaces any prefabs the opened
                // file carried, when that file exists.
                LoadPrefabs(d);                 // the prefab file's prefabs survive the open
                Adopt(d, name);
                // The typed name field takes the given name even when the file is not bound, so
                // the FILE tab offers it as the next SAVE target.
                _saveName = name;
                // Only THIS STATION's saved layout folder -- presets\layout, the one Delete clears --
                // is a file the bench will offer to delete. An opened autosave or quick slot is a
                // copy this vale happens to have come from, so it binds to NOTHING.
                if (IsSavedLayout(path)) Bind(d, Path.GetFileNameWithoutExtension(path));
            }
            catch (Exception e) { _app.Say("open failed: " + e.Message, true); }
        }

        // The file's own header: format, name, kit family and where it was made.
        void Stamp(string name)
        {
            // Every write through Stamp is marked as format 4, whatever format the vale was opened
            // from.
            _doc.Layout.V = 4;
            _doc.Layout.Name = LabText.Ascii(name ?? "");
            // The name is reduced to ASCII first, then cut to 48 characters, the same limit as the
            // name fields.
            if (_doc.Layout.Name.Length > 48) _doc.Layout.Name = _doc.Layout.Name.Substring(0, 48);
            // A null or empty family is written as "base", so the file always names a kit family.
            _doc.Layout.Kit = string.IsNullOrEmpty(_family) ? "base" : _family;
            // The date is in the invariant culture, year-month-day.
            _doc.Layout.Meta = new LayoutMeta { Lab = "style-lab v31", Made = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
        }
        /// <summary>
        /// Slots 1 to 4 live beside the autosave as layout-q1.json to layout-q4.json.
        /// </summary>
        string QuickFile(int q) { return Path.Combine(LabPaths.Autosave, "layout-q" + q + ".json"); }
        void QuickSave(int q)
        {
            try
            {
                // Closes the open brackets first, so a slider run still in progress is part of the
                // snapshot.
                CloseBrackets();
                Directory.CreateDirectory(LabPaths.Autosave);
                // Stamps with the document's own name, which also sets the header name inside the
                // document itself.
                Stamp(_doc.Name);
                File.WriteAllBytes(QuickFile(q), LabDisk.Utf8.GetBytes(_doc.ToJson()));
                _app.Say("quick slot " + q + " saved", false);
            }
            catch (Exception e) { _app.Say("quick save failed: " + e.Message, true); }
        }
        /// <summary>
        /// Opens only an existing slot. The document keeps the current vale's name, or "quick N" if
        /// none is open; OpenFile never binds a file from the autosave folder.
        /// </summary>
        void QuickLoad(int q)
        {
            if (File.Exists(QuickFile(q))) OpenFile(QuickFile(q), _doc != null ? _doc.Name : "quick " + q);
        }
        /// <summary>
        /// Writes a separate preview file beside the autosave, so the autosave and the quick slots
        /// are left untouched, then hands its path to the adb runner.
        /// </summary>
        void PreviewOnPhone()
        {
            CloseBrackets();
            try
            {
                Stamp(_doc.Name);
                // The same file is overwritten on each preview.
                string path = Path.Combine(LabPaths.Autosave, "preview-layout.json");
                Directory.CreateDirectory(LabPaths.Autosave);
                File.WriteAllBytes(path, LabDisk.Utf8.GetBytes(_doc.ToJson()));
                string glb = null;
                // A non-base family must have a GLB on this PC; without one the preview stops
                // before anything is sent.
                if (_family != "base")
                {
                    glb = LabKitFiles.FamilyGlb(_family);
                    if (glb == null) { _app.Say("the kit family '" + _family + "' has no GLB on this PC -- generate it in KITS first", true); return; }
                }
                _app.Adb.PreviewVale(path, _doc.Name ?? "vale", glb, _family);
            }
            catch (Exception e) { _app.Say("preview failed: " + e.Message, true); }
        }

        // ----- CHECK SCENE + PUBLISH AS DEED ---------------------------------------------
        void RunCheck()
        {
            // Closes the brackets first so the check sees the committed layout, and its recorded
            // Version matches what BakeBlock later compares.
            CloseBrackets();
            try
            {
                // The scene check runs first, and the lab's own core lines are then added to the
                // same report.
                SceneReport rep = SceneCheck.Run(_doc.Layout, _kits);
                LabSceneCheck.AddCore(rep, _doc.Layout, _kits);
                // The Version recorded here is what BakeBlock and DrawCheck compare to decide
                // whether the verdict is stale.
                _check = rep; _checkVersion = _doc.Version; _checkFail = false;
                // One Fail line is enough to block PUBLISH; Warn lines do not block.
                foreach (CheckLine ln in rep.Lines) if (ln.Level == CheckLevel.Fail) _checkFail = true;
                _app.Say("CHECK SCENE: " + (_checkFail ? "FAIL -- see the CHECK tab" : "no failure (" + rep.Lines.Count + " lines)"), _checkFail);
            }
            catch (Exception e)
            {
                _app.Say("the check failed to run: " + e.Message, true);
                UnityEngine.Debug.LogError("[LAB] check: " + LabText.Ascii(e.ToString()));
            }
        }
        void DrawCheck()
        {
            GUILayout.Label("CHECK SCENE runs the GAME's own code on this layout: the walking grid, the walk strip, the pantry's room, where the starter structures are founded, the pieces against the phone's budget.", LabStyle.Help);
            // CHECK SCENE runs synchronously inside the GUI pass.
            if (GUILayout.Button("CHECK SCENE", LabStyle.BtnPri, GUILayout.Height(30))) RunCheck();
            if (_check != null)
            {
                // The old lines stay on screen after an edit, marked stale, until the check runs
                // again.
                if (_checkVersion != _doc.Version) GUILayout.Label("(the vale changed since this check -- run it again)", LabStyle.StatusWarn);
                foreach (CheckLine ln in _check.Lines)
                    GUILayout.Label((ln.Level == CheckLevel.Pass ? "PASS  " : ln.Level == CheckLevel.Warn ? "WARN  " : "FAIL  ") + ln.Text,
                        ln.Level == CheckLevel.Fail ? LabStyle.StatusWarn : ln.Level == CheckLevel.Warn ? LabStyle.LabelOn : LabStyle.Label);
            }
            GUILayout.Space(10);
            GUILayout.Label("PUBLISH AS DEED", LabStyle.Group);
            GUILayout.Label("A published deed is FOREVER: its layout never changes (a revision is a new deed). The next build ships it; offline it is open, online it is sold in THE MARKET at your price (the migration that prices it comes with that build).", LabStyle.Help);
            Row("name", ref _pubName, 48);
            // The id follows the name (through IdFrom) until the user types in the id field
            // themselves.
            if (!_pubIdTyped) _pubId = IdFrom(_pubName);
            string idBefore = _pubId;
            Row("id", ref _pubId, 24);
            // Typing in the id field stops the follow; clearing the field to empty turns it back
            // on.
            if (_pubId != idBefore) _pubIdTyped = _pubId.Length > 0;
            Row("blurb", ref _pubBlurb, 96);
            Row("tint", ref _pubTint, 7);
            GUILayout.BeginHorizontal();
            GUILayout.Label("price (bits)", LabStyle.Label, GUILayout.Width(LW));
            int price;
            // The price field shows the current value each frame. Text that does not parse leaves
            // the price alone; a number is clamped to 1 to 100000, so a 6-digit 999999 becomes
            // 100000.
            if (int.TryParse(GUILayout.TextField(_pubPrice.ToString(CultureInfo.InvariantCulture), 6, LabStyle.Field, GUILayout.Width(80)), NumberStyles.Integer, CultureInfo.InvariantCulture, out price))
                _pubPrice = Mathf.Clamp(price, 1, 100000);
            GUILayout.EndHorizontal();
            if (_family != "base")
                GUILayout.Label("This vale draws the kit family '" + _family + "': BAKE it in KITS first (a baked family is forever) -- PUBLISH refuses an unbaked family.", LabStyle.StatusWarn);
            // Matches the first checks in BakeBlock: a report exists, it is for this Version and
            // it found no FAIL.
            bool ready = _check != null && _checkVersion == _doc.Version && !_checkFail;
            bool en = GUI.enabled;
            GUI.enabled = en && ready && !_app.Adb.Busy;
            // The bench's BakeClick runs the two-click flow through BakeBlock, BakeWhat and
            // BenchBake, the same as the bar's button.
            if (GUILayout.Button(new GUIContent(ready ? "PUBLISH AS DEED ..." : "PUBLISH (run CHECK SCENE first -- no FAIL)", "two clicks: the first says what it publishes and arms for 8 s, the second publishes it FOREVER (the bar's PUBLISH AS DEED is the same)"), LabStyle.BtnPri, GUILayout.Height(30)))
                _app.Bench.BakeClick(this);
            GUI.enabled = en;
            if (_pubMsg.Length > 0) GUILayout.Label(_pubMsg, _pubMsgBad ? LabStyle.StatusWarn : LabStyle.LabelOn);
        }
        /// <summary>
        /// A labelled text field limited to max characters. A null value is shown and written back
        /// as an empty string.
        /// </summary>
        static void Row(string label, ref string v, int max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, LabStyle.Label, GUILayout.Width(LW));
            v = GUILayout.TextField(v ?? "", max, LabStyle.Field);
            GUILayout.EndHorizontal();
        }
        // a deed id from the typed name: a-z, 0-9, single dashes, at most 24
        static string IdFrom(string name)
        {
            // Builds the id one character at a time from the lowercased name.
            StringBuilder sb = new StringBuilder();
            foreach (char ch in (name ?? "").ToLowerInvariant())
            {
                // Letters and digits are kept. Any other character adds one dash, but only after
                // some text and never twice in a row. For example, "My Vale #2!" gives
                // "my-vale-2-" here.
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
                // Stops once 24 characters have been built, the id limit DeedBlock enforces.
                if (sb.Length >= 24) break;
            }
            // The trim drops the dash at either end, so "my-vale-2-" becomes "my-vale-2".
            return sb.ToString().Trim('-');
        }
        bool PublishNow(out string msg)
        {
            // Stamps with the deed's name, so the layout written into the deed carries that name
            // rather than the file name.
            Stamp(_pubName);
            // The layout is published with the theme "authored" and the current family, as the
            // document's JSON at this moment.
            if (LabPublish.PublishDeed(_pubId, _pubName, _pubBlurb, _pubTint, _pubPrice, "authored", _doc.ToJson(), _family, out msg))
            {
                _pubMsg = msg; _pubMsgBad = false;
                // After a publish the id is cleared and follows the name again, so the next
                // publish will not reuse a published id by accident.
                _pubId = ""; _pubIdTyped = false;
                return true;
            }
            msg = "NOT PUBLISHED: " + msg;
            _pubMsg = msg; _pubMsgBad = true;
            return false;
        }

        // Only a layout this STATION saved may be bound to its file name: a parent layout in
        // someone's own Documents tree is NOT one, and neither is anything outside
        // presets\layout. Binding a copy to its own file name would let Delete take a file the
        // vale never came from.
        internal static bool IsSavedLayout(string path)
        {
            // Compares the file's full directory path with the layout folder's, ignoring case, so
            // only files directly inside that folder count. Any path error counts as not saved.
            try { return string.Equals(Path.GetFullPath(Path.GetDirectoryName(path) ?? ""), Path.GetFullPath(LabPaths.Presets("layout")), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        // The working NAME: only the vale that is open AND bound to the file the name was taken from.
        internal static string WorkingNameOf(Holo.HoloDoc doc, Holo.HoloDoc bound, string boundName)
        {
            // Compares references, not content: only the exact document object that was bound has
            // a name.
            if (doc == null || !ReferenceEquals(doc, bound)) return "";
            string bn = LabDisk.Clean(boundName ?? "");
            return bn == "autosave" ? "" : bn;   // the autosave is not a name
        }
        /// <summary>
        /// A null name is stored as empty.
        /// </summary>
        void Bind(Holo.HoloDoc d, string name) { _boundDoc = d; _boundName = name ?? ""; }
        // A click that would REPLACE an unsaved document first asks.
        void Guard(System.Action open)
        {
            // Only a dirty document triggers the question; the bench's AskUnsaved runs open
            // afterwards, depending on the answer.
            if (((IBench)this).BenchUnsaved > 0 && _app.Bench != null) _app.Bench.AskUnsaved(this, open, null);
            else open();
        }

        internal void Begin()
        {
            // The two view toggles are read from PlayerPrefs at start; DrawTool writes them back
            // each time they flip.
            _parity = PlayerPrefs.GetInt("lab.holo.parity", 0) == 1;
            _showGrid = PlayerPrefs.GetInt("lab.holo.grid", 0) == 1;
        }
        internal void Enter()
        {
            // The root, camera and view are built on the first Enter only; later entries just
            // reactivate the root.
            if (_root == null)
            {
                _root = new GameObject("lab-habitat").transform;
                GameObject eye = new GameObject("habitat-eye");
                eye.transform.SetParent(_root, false);
                _cam = eye.AddComponent<Camera>();
                _view = _root.gameObject.AddComponent<ValeView>();
                _view.Init(_cam);
            }
            _root.gameObject.SetActive(true);
            // The kits load once. After a failure they are not retried, and the tool strip shows
            // the stored reason.
            if (!_loaded && !_failed) LoadContent();
            if (_loaded)
            {
                // A layout handed over through OpenLayout wins over the first-open default,
                // because OpenFirst runs only while no document is open.
                TakePending();
                if (_doc == null) OpenFirst();
            }
            // Re-applies the slider's time of day to a stage built earlier.
            if (_stage != null && _stage.Built) _stage.SetTod(_todT);
        }
        internal void Leave()
        {
            // A drag still in progress on leaving is dropped without committing it as a move step.
            EndDrag(false);
            // The forced autosave writes even if the Version has not moved since the last one.
            Autosave(true);
            if (_root != null) _root.gameObject.SetActive(false);
        }
        void LoadContent()
        {
            List<string> problems = new List<string>();
            try
            {
                _kits = ValeContent.LoadKits(Path.Combine(Application.streamingAssetsPath, "vale"), problems);
                // Loading counts as failed when no kits come back, when they have no vale kit, or
                // when that kit is not Ok; the reasons are kept for the tool strip.
                if (_kits == null || _kits.Vale == null || !_kits.Vale.Ok)
                {
                    _failed = true;
                    _contentWhy = "the vale kits did not load: " + string.Join(" | ", problems.ToArray());
                    _app.Say(_contentWhy, true);
                    return;
                }
                // Problems that did not fail the load are shown as warnings, and the station still
                // works.
                _loaded = true;
                if (problems.Count > 0) _app.Say("vale kit warnings: " + string.Join(" | ", problems.ToArray()), true);
            }
            catch (Exception e)
            {
                _failed = true;
                _contentWhy = "the vale content failed: " + e.Message;
                _app.Say(_contentWhy, true);
            }
        }
        // the first open: the autosave if it reads, else the shipped vale
        void OpenFirst()
        {
            // The autosave opens only when it parses into a layout; otherwise the first shipped
            // vale opens.
            string path = AutosaveFile();
            if (File.Exists(path))
            {
                string why;
                HoloDoc d = HoloDoc.FromJson(LabDisk.Decode(File.ReadAllBytes(path)), "autosave", out why);
                // The autosave is adopted without calling LoadPrefabs here, but Adopt loads
                // prefabs when the document has none.
                if (d != null && d.Layout != null) { Adopt(d, "the autosave (" + File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm") + ")"); return; }
            }
            OpenAuthored("vale");
        }
        // every open goes through here
        void Adopt(HoloDoc d, string what)
        {
            // A drag on the old document is dropped first, before _doc changes.
            EndDrag(false);
            _doc = d;
            // Fills the prefab list only when the document brought none.
            if (d.Prefabs.Count == 0) LoadPrefabs(d);
            string why;
            // A JSON round trip makes an independent copy, used as the knobs' defaults and for the
            // "d" resets.
            _opened = ValeLayoutJson.Parse(ValeLayoutJson.ToJson(d.Layout), out why);
            // The vale's own Kit field sets the family; missing means base.
            _family = string.IsNullOrEmpty(d.Layout.Kit) ? "base" : d.Layout.Kit;   // this vale's own kit family
            // Every version marker is reset to a value no document holds, so the grid, overlay,
            // look view and build are all redone for the new document.
            _builtVersion = -1; _changedAt = -1;
            _gridVersion = -1; _overlayKey = int.MinValue; _lookVersion = -1; _noteEdit = null;
            // A verdict belongs to the document it was taken on, so PUBLISH needs a new check.
            _check = null;                                 // a verdict belongs to the vale that earned it
            // A vale with a world block brings its own time of day; one without keeps the slider's
            // current value.
            if (d.Layout.Env != null) _todT = d.Layout.Env.TodT;
            Rebuild();
            GoHome();
            _app.Say("HABITAT: opened " + what + " -- " + d.Layout.Placed.Count + " pieces", false);
        }
        internal void Dispose()
        {
            Autosave(true);
            // Each teardown step swallows its own exception so the steps after it still run.
            if (_stage != null) { try { _stage.Dispose(); } catch { } _stage = null; }
            if (_view != null) { try { _view.Shutdown(); } catch { } }
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
        }

        internal void Update(float dt, bool active)
        {
            // Does nothing until the station is active, built, loaded and has a document.
            if (!active || _root == null || !_loaded || _doc == null) return;
            _time += dt;
            // The timed autosave counts only frames in which the station is active.
            AutosaveTick(dt);
            Rect vp = _app.ViewPx;
            float sw = Mathf.Max(1, Screen.width), sh = Mathf.Max(1, Screen.height);
            // ViewPx is in screen pixels with y down, while a camera viewport is 0 to 1 with y up.
            // For example, a screen 1000 high and a view from y=100 to y=700 give a viewport y of
            // (1000-700)/1000 = 0.3 and a height of 0.6.
            _view.Viewport = new Rect(vp.x / sw, (sh - vp.yMax) / sh, vp.width / sw, vp.height / sh);
            HandleInput(dt);
            // No rebuild happens during a drag; the live pieces cover the change until the drag
            // ends.
            if (_doc.Version != _builtVersion && !_dragging)
            {
                float now = Time.realtimeSinceStartup;
                if (_changedAt < 0f) _changedAt = now;
                // Rebuilds 0.25 s after the first unbuilt change, or at once if the last build was
                // 0.6 s or more ago.
                if (now - _changedAt >= 0.25f || now - _lastBuildAt >= 0.6f) Rebuild();
            }
            if (_stage != null && _stage.Built)
            {
                // The camera follows the orbit every frame, and the stage is ticked only once it
                // has built.
                _orbit.Apply(_cam);
                _stage.OrbitRadius = _orbit.Radius;
                _stage.Tick(dt, _time, _cam);
                UpdateOverlay();
            }
        }
        /// <summary>
        /// Starts the debounce clock that Update reads; later calls before a rebuild keep the first
        /// time.
        /// </summary>
        void Changed() { if (_changedAt < 0f) _changedAt = Time.realtimeSinceStartup; }
        void Rebuild()
        {
            if (_doc == null || _kits == null) return;
            float t0 = Time.realtimeSinceStartup;
            // The stage is made once and reused for every later build.
            if (_stage == null) _stage = new ValeStage(_root, _kits);
            _stage.EditMode = true;
            _stage.Fx = _parity ? ValeFx.Parity() : ValeFx.Detail();
            _stage.SetFamily(FamilySet(_family));
            // A build that throws is reported and logged, but the Version is still marked built
            // below, so the same error is not repeated every frame.
            try { _stage.Build(_doc.Layout, _todT); }
            catch (Exception e)
            {
                _app.Say("the vale did not build: " + e.Message, true);
                UnityEngine.Debug.LogError("[LAB] habitat build: " + LabText.Ascii(e.ToString()));
            }
            _view.Stage = _stage;
            // Recording the Version and resetting the clocks ends the debounce; forcing a new
            // overlay key redraws the rings on the new build.
            _builtVersion = _doc.Version;
            _changedAt = -1f;
            _lastBuildAt = Time.realtimeSinceStartup;
            _overlayKey = int.MinValue;
            _liveShown = false;
            _buildMs = (Time.realtimeSinceStartup - t0) * 1000f;
        }
        KitSet FamilySet(string id)
        {
            // Null means the base kit, which the stage draws without a family set.
            if (string.IsNullOrEmpty(id) || id == "base") return null;
            // The cache is tried first; a family not in it is loaded from disk.
            KitSet set = LabKitCache.Get(id);
            if (set != null) return set;
            string why;
            // A family that is not on this PC also returns null, so the base kit draws in its
            // place, and the station says so.
            set = LabKitFiles.Load(id, out why);
            if (set == null) _app.Say("the kit family '" + id + "' is not on this PC (" + why + ") -- the base kit draws instead", true);
            return set;
        }

        string _contentWhy = "";
        int _builtVersion = -1;
        float _changedAt = -1, _lastBuildAt = -10f;

        string _family = "base";                        // the vale's own kit family (doc.Layout.Kit)

        // The kit family this vale draws.
        internal string Family { get { return _family; } }

        // A LANDSCAPE OPENED IN THE HABITAT. This opens a scene's layout as the habitat's own
        // document. It lands once the tool is up -- the load may still be in flight, and a call
        // that lost the race is held, not dropped.
        internal void OpenLayout(ValeLayout layout, string name, string theme)
        {
            // Kits are loaded early only once the station has its root, meaning it has been
            // entered before; otherwise Enter loads them later.
            if (layout == null) return;
            // LoadContent is synchronous, so by the next Enter or TakePending call _loaded tells
            // whether the kits are ready.
            if (!_loaded && !_failed && _root != null) LoadContent();
            HoloDoc d = HoloDoc.New(layout, name ?? "landscape");
            if (!string.IsNullOrEmpty(theme)) d.Layout.Theme = theme;
            LoadPrefabs(d);
            // Only the latest handover is held; a second call before Enter replaces the first.
            _pendingOpen = d; _pendingWhat = name ?? "a landscape";
        }
        void TakePending()
        {
            // Does nothing until the kits have loaded, so an early handover waits for a later
            // Enter.
            if (_pendingOpen == null || !_loaded) return;
            HoloDoc d = _pendingOpen; _pendingOpen = null;
            Adopt(d, _pendingWhat);
            _saveName = "";
        }
        internal void SetFamily(string id)
        {
            id = string.IsNullOrEmpty(id) ? "base" : id;
            // The cached set for that family is dropped, so a family regenerated on disk is loaded
            // fresh by the next Rebuild.
            if (id != "base") LabKitCache.Forget(id);
            _family = id;
            if (_doc != null)
            {
                // Brackets are closed first, and the change to Kit is wrapped in EnvBegin/EnvEnd,
                // so switching the family is one undo step of its own.
                CloseBrackets(); _doc.EnvBegin();
                _doc.Layout.Kit = id;
                _doc.EnvEnd("kit family " + id);
                Changed();
                if (_stage != null) Rebuild();
            }
            _app.Say("the vale now draws the kit family '" + id + "'", false);
        }
        // ----- the editor gestures ------------------------------------------------------
        // The mouse is read in SCREEN space: the view rect is a screen rect.
        Gest _g;
        /// <summary>
        /// Where the press began and where the mouse was last frame, both in screen pixels.
        /// </summary>
        Vector2 _down, _last;
        /// <summary>
        /// Set once the mouse has moved more than 4 pixels from the press; it turns a click into a
        /// drag.
        /// </summary>
        bool _movedFar;
        bool _dragging;
        bool _liveShown;
        int _liveFrame;
        Rect _marqPx;
        HoloPrefab _armedPrefab;
        /// <summary>
        /// The piece index under the press, while a piece is held; -1 otherwise.
        /// </summary>
        int _grab = -1;
        /// <summary>
        /// The piece under the cursor, outlined by the overlay; -1 when none or while a tool is
        /// armed.
        /// </summary>
        int _hover = -1;
        List<int> _liveIdx = new List<int>();
        string _armedSlot = "";
        /// <summary>
        /// Starts off-screen, so the first mouse position always refreshes the hover; XfRow resets
        /// it to force a ghost refresh.
        /// </summary>
        Vector2 _hoverAt = new Vector2(-1f, -1f);
        /// <summary>
        /// The camera's target, radius and angles; Update applies it to the camera each frame.
        /// </summary>
        readonly ValeOrbit _orbit = new ValeOrbit();

        /// <summary>
        /// True while a kit piece is armed on the brush; an empty K means no placing tool.
        /// </summary>
        bool Tool { get { return _doc != null && _doc.Brush != null && !string.IsNullOrEmpty(_doc.Brush.K); } }
        bool InView(Vector2 mp)
        {
            // Unity's mouse y grows upward from the bottom of the screen, while ViewPx y grows
            // down, so the mouse y is flipped before the test.
            Rect v = _app.ViewPx; float fy = Screen.height - mp.y;
            return mp.x >= v.x && mp.x <= v.xMax && fy >= v.y && fy <= v.yMax;
        }
        Ray RayAt(Vector2 mp)
        {
            Rect vp = _app.ViewPx; float rh = Screen.height;
            // u and v are the mouse position as a fraction of the view. For example, a view 600
            // wide at x=200 and a mouse at x=500 give u = 0.5.
            float u = (mp.x - vp.x) / Mathf.Max(1f, vp.width);
            // The view's bottom edge in mouse space is the screen height minus ViewPx.yMax, the
            // same flip that InView uses.
            float v = (mp.y - (rh - vp.yMax)) / Mathf.Max(1f, vp.height);
            return _cam.ViewportPointToRay(new Vector3(u, v, 0f));
        }

        void HandleInput(float dt)
        {
            Mouse mouse = Mouse.current; Keyboard kb = Keyboard.current;
            if (mouse == null || _stage == null || !_stage.Built) return;
            // Nothing is read while a box, the build menu or the log covers the vale, so their
            // clicks place and select nothing.
            if (_app.Bench.Covering || LabMsg.LogOpen) return;
            Vector2 mp = mouse.position.ReadValue();
            bool inView = InView(mp);
            // While an IMGUI field has keyboard focus, shortcuts are skipped so typing into a
            // field never deletes or undoes.
            bool typing = GUIUtility.keyboardControl != 0;
            bool shift = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            bool alt = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
            if (kb != null && !typing) Keys(kb, shift);

            // wheel zooms
            float wheel = mouse.scroll.ReadValue().y;
            // Each wheel step multiplies the radius by 1.12 (out) or 0.88 (in), within 4 to 110;
            // no zoom happens during a gesture.
            if (inView && Mathf.Abs(wheel) > 0.01f && _g == Gest.None)
                _orbit.Radius = Mathf.Clamp(_orbit.Radius * (wheel < 0f ? 1.12f : 0.88f), 4f, 110f);

            // Left starts picks, paths and marquees; right or middle starts a pan; a gesture ends
            // on the frame when no button is held.
            bool lDown = mouse.leftButton.wasPressedThisFrame;
            bool rDown = mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame;
            bool held = mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed;

            // A press picks its gesture in priority order: path point, alt-marquee, pan (right,
            // middle or shift), grab a piece, then empty ground (a click or an orbit).
            if (_g == Gest.None)
            {
                if (inView && (lDown || rDown))
                {
                    _down = _last = mp; _movedFar = false;
                    // In a path mode, a plain left press is a path point unless it drags; shift or
                    // alt let the camera move instead.
                    if (_doc.PathMode != HoloPathKind.None && lDown && !shift && !alt) { _g = Gest.DrawDown; return; }
                    // The marquee rectangle is kept in y-down pixels, to match ViewPx and the
                    // overlay drawing.
                    if (alt && !Tool && lDown) { _g = Gest.Marquee; _marqPx = new Rect(mp.x, Screen.height - mp.y, 0, 0); return; }
                    if (rDown || shift) { _g = Gest.Pan; return; }
                    int pick = PickPiece(RayAt(mp));
                    // A piece can be grabbed only with nothing armed; with a tool, prefab or slot
                    // armed, the press falls through to EmptyDown and the release places.
                    if (pick >= 0 && !Tool && _armedPrefab == null && _armedSlot.Length == 0) { _grab = pick; _g = Gest.ObjDown; return; }
                    _g = Gest.EmptyDown; return;
                }
                // hover (for the ghost and the hover outline)
                if (inView && (mp - _hoverAt).sqrMagnitude > 0.5f)
                {
                    // The hover is refreshed only when the mouse has moved more than about 0.7
                    // pixels since the last refresh, which saves a ray cast every frame.
                    _hoverAt = mp;
                    Ray ray = RayAt(mp);
                    // With a tool armed, hover outlines are off and the ghost previews where the
                    // piece would land.
                    _hover = Tool ? -1 : PickPiece(ray);
                    if (Tool) Ghost(ray); else HideGhost();
                }
                // Leaving the view clears the hover and the ghost.
                if (!inView) { if (_hover != -1) _hover = -1; HideGhost(); }
                return;
            }

            // The mouse movement since last frame, in pixels, which drives pan, orbit and drag.
            Vector2 step = mp - _last;
            // Uses the sum of the x and y distances from the press; once past 4 pixels the flag
            // stays set until the next press.
            if (Mathf.Abs(mp.x - _down.x) + Mathf.Abs(mp.y - _down.y) > 4f) _movedFar = true;
            switch (_g)
            {
                case Gest.Marquee:
                    float x0 = Mathf.Min(_down.x, mp.x), x1 = Mathf.Max(_down.x, mp.x);
                    // Each corner is flipped to y-down and ordered, so dragging in any direction
                    // gives a positive width and height.
                    float y0 = Mathf.Min(Screen.height - _down.y, Screen.height - mp.y), y1 = Mathf.Max(Screen.height - _down.y, Screen.height - mp.y);
                    _marqPx = new Rect(x0, y0, x1 - x0, y1 - y0);
                    break;
                case Gest.DrawDown:
                    // A path press that drags becomes an orbit and adds no point.
                    if (_movedFar) _g = Gest.EmptyDown;
                    break;
                case Gest.ObjDown:
                    // Dragging an unselected piece selects only that piece first, then the whole
                    // selection moves together.
                    if (_movedFar) { _g = Gest.Move; if (!_doc.IsSelected(_grab)) _doc.Select(_grab, false); BeginDrag(); }
                    break;
                case Gest.Move:
                    if (step.sqrMagnitude > 0f) DragTo(mp);
                    break;
                case Gest.Pan:
                    if (step.sqrMagnitude > 0f)
                    {
                        // The pan speed grows with the radius, so a far view pans farther for the
                        // same mouse movement.
                        float per = _orbit.Radius * 0.0016f;
                        _orbit.Target += _cam.transform.right * (step.x * per) + _cam.transform.up * (-step.y * per);
                    }
                    break;
                case Gest.EmptyDown:
                case Gest.Orbit:
                    // EmptyDown turns into Orbit only after the 4-pixel threshold, so a still
                    // click on empty ground stays a click (deselect or place).
                    if (_movedFar)
                    {
                        _g = Gest.Orbit;
                        _orbit.Theta -= step.x * 0.008f;
                        // The vertical angle is kept between 0.2 and 1.52 radians, just short of
                        // straight down.
                        _orbit.Phi = Mathf.Clamp(_orbit.Phi + step.y * 0.006f, 0.2f, 1.52f);
                    }
                    break;
            }
            _last = mp;
            // The release is handled on the frame no button is held, with the mouse position from
            // that frame.
            if (!held) Up(mp, shift);
        }

        void Up(Vector2 mp, bool shift)
        {
            // The gesture is cleared before it is handled, so every branch below leaves the input
            // idle.
            Gest g = _g; _g = Gest.None;
            if (g == Gest.Marquee)
            {
                MarqueeSelect(shift); _marqPx = new Rect(); _grab = -1; return;
            }
            // A path point is added only for a still click that hits the terrain; a drag has
            // already become an orbit.
            if (g == Gest.DrawDown && !_movedFar)
            {
                Vector3? at = GroundAt(RayAt(mp));
                // The layout's z runs opposite to Unity's z, so the ground hit's z is negated
                // wherever it is written into the document.
                if (at != null) _doc.PathAdd(at.Value.x, -at.Value.z);
                return;
            }
            // A finished move commits one undo step through EndDrag.
            if (g == Gest.Move) { EndDrag(true); _grab = -1; return; }
            // A click (no drag) inside the view acts in priority order: an armed slot hint, an
            // armed prefab, the placing tool, then select or deselect.
            if (!_movedFar && InView(mp))
            {
                Ray ray = RayAt(mp);
                int pick = PickPiece(ray);
                // A slot hint is spent by one click, whether or not the ray hit the ground.
                if (_armedSlot.Length > 0)
                {
                    Vector3? at = GroundAt(ray);
                    if (at != null) { _doc.SetSlot(_armedSlot, at.Value.x, -at.Value.z); _app.Say("the " + (_armedSlot == "path" ? "PATH STONES" : "SHELTER") + " slot hint is set (the game tries it first when a vale is founded)", false); }
                    _armedSlot = "";
                }
                else if (_armedPrefab != null)
                {
                    Vector3? at = GroundAt(ray);
                    // An armed prefab stays armed after stamping, so further clicks stamp again
                    // until Esc.
                    if (at != null) { int n = _doc.Stamp(_armedPrefab, at.Value.x, -at.Value.z); _app.Say("stamped '" + _armedPrefab.Name + "' (" + n + " pieces)", false); }
                }
                else if (Tool)
                {
                    Vector3 topHit; double? y;
                    // The placing tool lands on the nearest surface, a piece's top or the ground.
                    // A top hit passes its height on so the piece stacks; a ground hit passes
                    // none.
                    if (SurfaceAt(ray, null, out topHit, out y)) { _doc.Place(topHit.x, -topHit.z, y); _app.Say(_doc.LastOp, false); }
                }
                else if (pick >= 0) _doc.Select(pick, shift);
                else if (!shift) _doc.SelectNone();
            }
            _grab = -1;
        }

        // The press-release handshake for the live drag.
        void BeginDrag()
        {
            // The moving pieces are hidden from the built stage and drawn as live copies, so a
            // drag never waits for a full rebuild.
            _dragging = true;
            // A copy of the selection fixes which pieces are live for the whole drag.
            _liveIdx = new List<int>(_doc.Selection);
            _stage.HidePlaced(_liveIdx);
            _stage.DrawLive(_liveIdx, _doc.Layout.Placed);
            _liveShown = true; _liveFrame++;
        }
        void DragTo(Vector2 mp)
        {
            Vector3 at; double? y;
            // The moved pieces are excluded from the surface test, so they never land on their own
            // tops.
            HashSet<int> skip = new HashSet<int>(_liveIdx);
            if (!SurfaceAt(RayAt(mp), skip, out at, out y)) return;
            if (_doc.Snap.On) y = null;            // the snap rule owns the height: the centre's ground
            // The grabbed piece is moved to the hit point; the true flag marks the move as live,
            // to be committed by EndLive.
            _doc.MoveTo(_grab, at.x, -at.z, y, true);
            _stage.DrawLive(_liveIdx, _doc.Layout.Placed);
            _liveFrame++;
        }
        void EndDrag(bool commit)
        {
            // Safe to call when no drag is running, which is why Leave, Adopt, Undo and Redo call
            // it freely.
            if (!_dragging) return;
            _dragging = false;
            // Only a committing end records the move as one undo step; a non-committing end drops
            // the live state without recording a step.
            if (commit && _doc != null) { _doc.EndLive("move"); Changed();
                _app.Say(_doc.LastOp, false); }
        }

        void Ghost(Ray ray)
        {
            Vector3 at; double? y;
            if (!SurfaceAt(ray, null, out at, out y)) { HideGhost(); return; }
            // The ghost copies every look field of the brush, so it previews the next piece's
            // scale, turn, tilt and colour.
            Placed b = _doc.Brush;
            Placed g = new Placed { K = b.K, X = at.x, Z = -at.z, Y = y, S = b.S, H = b.H, W = b.W, Ry = b.Ry, Tx = b.Tx, Tz = b.Tz,
                Hue = b.Hue, Sat = b.Sat, Bright = b.Bright };
            if (_doc.Snap.On)
            {
                // The grid is never below 0.05. For example, grid 0.5 and X 3.4 give
                // round(6.8)*0.5 = 3.5. With snap on, the height is cleared and the piece sits on
                // the ground.
                double grid = Math.Max(0.05, _doc.Snap.Grid);
                g.X = Math.Round(g.X / grid) * grid; g.Z = Math.Round(g.Z / grid) * grid; g.Y = null;
            }
            // The ghost goes through the same live-draw path as a drag, as a one-item array at
            // index 0.
            _stage.DrawLive(new[] { 0 }, new[] { g });
            // Marks a ghost as drawn, so HideGhost knows there is something to clear.
            _ghostOn = true;
        }
        void HideGhost()
        {
            // A drag owns the live drawing, so a ghost hide during a drag changes nothing.
            if (!_ghostOn || _dragging) return;
            _ghostOn = false;
            // never clear while the live object is drawn
            if (!_liveShown) _stage.ClearLive();
        }

        // ----- picking: a cylinder per piece, and the ground ----
        bool _ghostOn;
        /// <summary>
        /// The short form: every piece, both sides and tops, with no exclusions.
        /// </summary>
        int PickPiece(Ray ray) { float t; return PickPiece(ray, null, out t, false); }
        // The cylinder's top is capped by its TOP FACE plane, so a ray passing beside a short
        // piece does not report a hit above that piece's top.
        int PickPiece(Ray ray, HashSet<int> exclude, out float bestT, bool topsOnly)
        {
            // Tests each piece's bounding cylinder and keeps the nearest hit along the ray; -1
            // means nothing was hit.
            bestT = float.MaxValue; int best = -1;
            List<Placed> p = _doc.Layout.Placed;
            for (int i = 0; i < p.Count; i++)
            {
                if (exclude != null && exclude.Contains(i)) continue;
                Vector3 c; float r, y0, y1;
                // Pieces the stage cannot size are skipped.
                if (!_stage.PickBounds(p[i], out c, out r, out y0, out y1)) continue;
                float t;
                // A strict less-than keeps the lower index when two hits are at exactly the same
                // distance.
                if (RayCylinder(ray, c, r, y0, y1, topsOnly, out t) && t < bestT) { bestT = t; best = i; }
            }
            return best;
        }

        static bool RayCylinder(Ray ray, Vector3 c, float r, float y0, float y1, bool topsOnly, out float t)
        {
            t = 0f;
            Vector3 o = ray.origin; Vector3 d = ray.direction;
            float ox = o.x - c.x, oz = o.z - c.z;
            // The quadratic for the ray against the infinite vertical cylinder, using only the x
            // and z parts of the ray.
            float a = d.x * d.x + d.z * d.z, b = 2f * (ox * d.x + oz * d.z), cc = ox * ox + oz * oz - r * r;
            if (!topsOnly && a > 1e-8f)
            {
                // Skipped for tops-only tests and for vertical rays, which have no sideways part.
                float disc = b * b - 4f * a * cc;
                if (disc >= 0f)
                {
                    float s = Mathf.Sqrt(disc);
                    // Only the nearer root counts. A ray starting inside the cylinder (t0 behind
                    // it) falls through to the top-face test.
                    float t0 = (-b - s) / (2f * a);
                    // A side hit counts only between the cylinder's bottom and top heights.
                    if (t0 > 0f) { float y = o.y + d.y * t0; if (y >= y0 && y <= y1) { t = t0; return true; } }
                }
            }
            if (Mathf.Abs(d.y) > 1e-6f)
            {
                float t1 = (y1 - o.y) / d.y;                  // the TOP FACE plane, circle-capped
                if (t1 > 0f)
                {
                    float px = ox + d.x * t1, pz = oz + d.z * t1;
                    // The top-face point must lie within the radius. For example, r = 1 and a hit
                    // 0.6 and 0.6 off the centre give 0.72, which is inside.
                    if (px * px + pz * pz <= r * r) { t = t1; return true; }
                }
            }
            return false;
        }

        // Where a ray lands on the terrain: march in 0.5 units to the first height crossing,
        // then bisect -- the terrain is a heightfield, so the first crossing is the surface.
        Vector3? GroundAt(Ray ray)
        {
            // A ray that never dips below the terrain within 600 units returns null.
            Vector3 o = ray.origin, d = ray.direction;
            float lo = 0f;
            // Steps every 0.5 units, up to 1200 samples; lo holds the last sample that was still
            // above the ground.
            for (float t = 0.5f; t < 600f; t += 0.5f)
            {
                Vector3 p = o + d * t;
                // GroundThree takes the layout's z, so the Unity z is negated before the lookup.
                if (p.y <= _stage.GroundThree(p.x, -p.z))
                {
                    float a = lo, b = t;
                    // 24 halvings shrink the 0.5-unit interval to about 3e-8 units.
                    for (int i = 0; i < 24; i++)
                    {
                        float m = (a + b) * 0.5f;
                        Vector3 q = o + d * m;
                        if (q.y <= _stage.GroundThree(q.x, -q.z)) b = m; else a = m;
                    }
                    Vector3 hit = o + d * b;
                    // The height is set exactly to the terrain at the final x and z.
                    hit.y = _stage.GroundThree(hit.x, -hit.z);
                    return hit;
                }
                lo = t;
            }
            return null;
        }

        // The surface under a ray: the nearest top face wins (a piece can be stacked on
        // another). exclude holds the live object's own set.
        bool SurfaceAt(Ray ray, HashSet<int> exclude, out Vector3 at, out double? y)
        {
            // Returns false only when neither a piece top nor the ground is hit.
            at = Vector3.zero; y = null;
            float bestT;
            // With topsOnly set, only top faces count, so a piece's side never becomes a place to
            // stand on.
            int idx = PickPiece(ray, exclude, out bestT, true);
            Vector3? g = GroundAt(ray);
            float gt = g != null ? Vector3.Distance(ray.origin, g.Value) : float.MaxValue;
            // A piece top nearer than the ground wins and gives a stack height. Otherwise the
            // ground point is used and the height stays null.
            if (idx >= 0 && bestT < gt)
            {
                at = ray.origin + ray.direction * bestT;
                y = at.y; return true;
            }
            if (g == null) return false;
            at = g.Value; return true;
        }

        void MarqueeSelect(bool add)
        {
            List<int> hit = new List<int>();
            List<Placed> p = _doc.Layout.Placed;
            for (int i = 0; i < p.Count; i++)
            {
                Vector3 c; float r, y0, y1;
                if (!_stage.PickBounds(p[i], out c, out r, out y0, out y1)) continue;
                // Each piece is tested at the midpoint of its cylinder's height, projected into
                // the viewport.
                Vector3 vp = _cam.WorldToViewportPoint(new Vector3(c.x, (y0 + y1) * 0.5f, c.z));
                // Pieces behind the camera project with z at or below 0 and are skipped.
                if (vp.z <= 0f) continue;
                Rect vr = _app.ViewPx;
                float sx = vr.x + vp.x * vr.width;
                float s = vr.y + (1f - vp.y) * vr.height;    // viewport y is up, screen y is down
                if (_marqPx.Contains(new Vector2(sx, s))) hit.Add(i);
            }
            // With shift held the hits are added to the current selection; without it they replace
            // it.
            _doc.SelectMany(hit, add);
            _app.Say(_doc.Selection.Count + " selected (marquee)", false);
        }

        // ----- keys ---------------------------------------------------------------------
        void Keys(Keyboard kb, bool shift)
        {
            // While ctrl is held, only the ctrl shortcuts are read; the method returns even when
            // no shortcut matched, so Delete and the letter keys do nothing.
            if (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed)
            {
                // Ctrl Z redoes when shift is held as well, matching Ctrl Y.
                if (kb.zKey.wasPressedThisFrame) { if (shift) Redo(); else Undo(); return; }
                if (kb.yKey.wasPressedThisFrame) { Redo(); return; }
                if (kb.cKey.wasPressedThisFrame) { _doc.Copy(); _app.Say(_doc.LastOp, false); return; }
                // Pastes at the orbit target, with z converted to layout space.
                if (kb.vKey.wasPressedThisFrame) { _doc.Paste(_orbit.Target.x, -_orbit.Target.z); _app.Say(_doc.LastOp, false); return; }
                if (kb.dKey.wasPressedThisFrame) { _doc.Duplicate(); _app.Say(_doc.LastOp, false); return; }
                if (kb.aKey.wasPressedThisFrame) { _doc.SelectAll(); _app.Say(_doc.Selection.Count + " selected", false); return; }
                return;
            }
            // Delete and Backspace act only with a selection; without one they do nothing.
            if (kb.deleteKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame)
            {
                if (_doc.Selection.Count > 0) { _doc.Delete(); _app.Say(_doc.LastOp, false); return; }
            }
            else if (kb.escapeKey.wasPressedThisFrame) { Escape(); return; }
            else if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            { if (_doc.PathMode != HoloPathKind.None) { FinishPath(); return; } }
            else if (kb.gKey.wasPressedThisFrame) { _doc.Snap.On = !_doc.Snap.On; _app.Say("snap " + (_doc.Snap.On ? "ON (grid " + _doc.Snap.Grid + ", angle " + _doc.Snap.Angle + ")" : "OFF"), false); return; }
            else if (kb.fKey.wasPressedThisFrame) FrameAll();
        }

        void Escape()
        {
            // Esc backs out one level at a time: first the path tool, then an armed tool, prefab
            // or slot, then the selection.
            if (_doc.PathMode != HoloPathKind.None) { _doc.PathCancel(); _app.Say("left the path tool (the finished paths stay)", false); return; }
            if (Tool || _armedPrefab != null || _armedSlot.Length > 0)
            { DropTool(); _app.Say("the tool is put away", false); return; }
            _doc.SelectNone();
        }
        /// <summary>
        /// Setting _ghostOn first makes HideGhost clear the live drawing even if no ghost was
        /// flagged.
        /// </summary>
        void DropTool() { if (_doc.Brush != null) _doc.Brush.K = ""; _armedPrefab = null; _armedSlot = ""; _ghostOn = true; HideGhost(); }

        // A finished path is a committed edit: a circuit trace or the text river.
        void FinishPath()
        {
            // The mode is read before PathFinish, so the message can name what was drawn after
            // finishing resets the mode.
            HoloPathKind mode = _doc.PathMode;
            // A path with fewer than two points is refused, and the tool stays on so more points
            // can be added.
            if (_doc.PathFinish()) _app.Say((mode == HoloPathKind.River ? "the text river" : "a circuit trace") + " is drawn -- " + _doc.LastOp, false);
            else _app.Say("a path needs at least two points", true);
        }

        void Undo()
        {
            // The bracket flags are cleared so the idle tick does not close a bracket over the
            // restored state, and any drag is dropped before the undo.
            _xfOpen = _envOpen = _envDirty = false;
            EndDrag(false);
            if (_doc.Undo()) _app.Say("undo: " + _doc.LastOp, false); else _app.Say("nothing to undo", false);
        }
        void Redo()
        {
            _xfOpen = _envOpen = _envDirty = false;
            EndDrag(false);
            if (_doc.Redo()) _app.Say("redo: " + _doc.LastOp, false); else _app.Say("nothing to redo", false);
        }

        // ----- THE CONTROLS (the tool strip above the view) ----
        internal void DrawTool(Rect r)
        {
            // Drawn every GUI pass; with no document it shows only the loading text or the failure
            // reason.
            GUILayout.BeginArea(new Rect(r.x + 8, r.y + 4, r.width - 16, r.height - 6));
            if (_doc == null)
            {
                GUILayout.Label(_failed ? "HABITAT: " + _contentWhy : "HABITAT: loading the vale kits ...", _failed ? LabStyle.StatusWarn : LabStyle.Small);
                GUILayout.EndArea();
                return;
            }
            GUILayout.BeginHorizontal();
            // SELECT shows as active only when nothing is armed and no path is being drawn;
            // clicking it puts everything away.
            if (LabGui.Pick(!Tool && _doc.PathMode == HoloPathKind.None && _armedPrefab == null && _armedSlot.Length == 0,
                            new GUIContent("SELECT", "click a piece to select it; drag it to move it; alt-drag = a marquee; Esc = put the tool away"), GUILayout.Width(74), GUILayout.Height(26)))
            { DropTool(); if (_doc.PathMode != HoloPathKind.None) _doc.PathCancel(); }
            if (LabGui.Pick(_doc.PathMode == HoloPathKind.Circuit, new GUIContent("TRACE", "draw a circuit trace: click points on the ground, Enter finishes, Esc leaves"), GUILayout.Width(62), GUILayout.Height(26)))
            { DropTool(); _doc.PathBegin(HoloPathKind.Circuit); _app.Say("TRACE: click points on the ground, Enter finishes, Esc leaves", false); }
            if (LabGui.Pick(_doc.PathMode == HoloPathKind.River, new GUIContent("RIVER", "draw the text river: click points, Enter finishes (it replaces the river), Esc leaves"), GUILayout.Width(62), GUILayout.Height(26)))
            { DropTool(); _doc.PathBegin(HoloPathKind.River); _app.Say("RIVER: click points on the ground, Enter finishes, Esc leaves", false); }
            GUILayout.Space(10);
            // UNDO and REDO are enabled only when the document has a step to undo or redo.
            GUI.enabled = _doc.CanUndo;
            if (GUILayout.Button(new GUIContent("UNDO", "ctrl Z"), LabStyle.Btn, GUILayout.Width(58), GUILayout.Height(26))) Undo();
            GUI.enabled = _doc.CanRedo;
            if (GUILayout.Button(new GUIContent("REDO", "ctrl Y / ctrl shift Z"), LabStyle.Btn, GUILayout.Width(58), GUILayout.Height(26))) Redo();
            GUI.enabled = true;
            GUILayout.Space(10);
            if (LabGui.Pick(_doc.Snap.On, new GUIContent("SNAP", "G: snap to the grid and the angle (OBJECT tab sets them)"), GUILayout.Width(58), GUILayout.Height(26))) _doc.Snap.On = !_doc.Snap.On;
            if (GUILayout.Button(new GUIContent("FRAME", "F: the whole vale"), LabStyle.Btn, GUILayout.Width(62), GUILayout.Height(26))) FrameAll();
            if (GUILayout.Button(new GUIContent("HOME", "the vale's home view (where the game's camera opens)"), LabStyle.Btn, GUILayout.Width(58), GUILayout.Height(26))) GoHome();
            // Flipping the grid forces a new overlay key so the overlay redraws, and saves the
            // choice in PlayerPrefs.
            if (LabGui.Pick(_showGrid, new GUIContent("GRID", "the walking grid the GAME will build: orange = blocked, dark red = outside, teal dots = open"), GUILayout.Width(52), GUILayout.Height(26)))
            { _showGrid = !_showGrid; _overlayKey = int.MinValue; PlayerPrefs.SetInt("lab.holo.grid", _showGrid ? 1 : 0); }
            // Flipping parity changes the stage's effect set, so it rebuilds at once instead of
            // waiting for a Version change.
            if (LabGui.Pick(_parity, new GUIContent(_parity ? "PARITY" : "DETAIL", "DETAIL = the app's own look (default); PARITY = exactly the parent's renderer"), GUILayout.Width(70), GUILayout.Height(26)))
            { _parity = !_parity; PlayerPrefs.SetInt("lab.holo.parity", _parity ? 1 : 0); Rebuild(); }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // THE TIME SLIDER: 0 night, 0.5 golden, 1 day, the three looks blended live.
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("TIME " + TodName(_todT), "the time of day (0 night, 0.5 golden, 1 day) -- the cycle looks blend live"), LabStyle.Small, GUILayout.Width(110), GUILayout.Height(22));
            // The slider is applied only when it has moved more than 0.0001, so drawing it without
            // a drag writes nothing.
            float t = GUILayout.HorizontalSlider((float)_todT, 0f, 1f, LabStyle.Slider, LabStyle.Thumb, GUILayout.Width(170));
            if (Mathf.Abs(t - (float)_todT) > 0.0001f) SetTod(t);
            if (GUILayout.Button("N", LabStyle.Btn, GUILayout.Width(26), GUILayout.Height(22))) SetTod(0.0);
            if (GUILayout.Button("G", LabStyle.Btn, GUILayout.Width(26), GUILayout.Height(22))) SetTod(0.5);
            if (GUILayout.Button("D", LabStyle.Btn, GUILayout.Width(26), GUILayout.Height(22))) SetTod(1.0);
            GUILayout.Space(6);
            if (GUILayout.Button(new GUIContent("SET NIGHT", "capture the live sky + light + glow into the NIGHT look (the parent's 'set night')"), LabStyle.Btn, GUILayout.Width(84), GUILayout.Height(22))) Capture("night");
            if (GUILayout.Button(new GUIContent("SET GOLDEN", "capture the live look into GOLDEN"), LabStyle.Btn, GUILayout.Width(88), GUILayout.Height(22))) Capture("golden");
            if (GUILayout.Button(new GUIContent("SET DAY", "capture the live look into DAY"), LabStyle.Btn, GUILayout.Width(70), GUILayout.Height(22))) Capture("day");
            GUILayout.FlexibleSpace();
            GUILayout.Label(_doc.Layout.Placed.Count + " pieces" + (_stage != null && _stage.Built ? "  " + (_stage.Triangles / 1000) + "k tris  " + _stage.DrawCalls + " draws  built in " + _buildMs.ToString("0") + " ms" : ""), LabStyle.Small, GUILayout.Height(22));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        double _todT = 1d;
        /// <summary>
        /// Bands of the slider value: below 0.15 night, below 0.4 dusk, below 0.6 golden, below
        /// 0.85 morning, else day. For example, 0.3 reads "dusk".
        /// </summary>
        static string TodName(double t) { return t < 0.15 ? "night" : t < 0.4 ? "dusk" : t < 0.6 ? "golden" : t < 0.85 ? "morning" : "day"; }
        void SetTod(double t)
        {
            // Clamped to 0 to 1, so a stray value from elsewhere still lands on the slider.
            _todT = Math.Max(0, Math.Min(1, t));
            if (_stage != null && _stage.Built) _stage.SetTod(_todT);
            // A vale with a world block stores the time of day; the env bracket makes one slider
            // drag one undo step. A vale without one only changes the view.
            if (_doc.Layout.Env != null)
            {
                EnvTouch("time of day");
                _doc.Layout.Env.TodT = _todT;
            }
        }

        void Capture(string which)
        {
            if (_doc.Layout.Env == null) { _app.Say("this vale has no world block yet -- WORLD > GIVE IT A WORLD", true); return; }
            // Brackets are closed first so the capture is its own undo step, not folded into an
            // open knob run.
            CloseBrackets();
            _doc.EnvBegin();
            HoloEnvSchema.CaptureCycle(_doc.Layout.Env, which);
            _doc.EnvEnd("set " + which);
            Changed();
            _app.Say("the live look is now the " + which.ToUpperInvariant() + " look (the time slider blends the three)", false);
        }

        // ----- the in-view hints --------------------------------------------------------
        internal void DrawViewOverlay(Rect vr)
        {
            // Drawn every GUI pass over the view while a document is open.
            if (_doc == null) return;
            if (_g == Gest.Marquee && _marqPx.width > 1f)
            {
                // The marquee is kept in screen pixels, while GUI coordinates are divided by the
                // UI scale; the scale is never taken below 0.01.
                float u = 1f / Mathf.Max(0.01f, _app.UiScale);
                Rect m = new Rect(_marqPx.x * u, _marqPx.y * u, _marqPx.width * u, _marqPx.height * u);
                Color c = GUI.color;
                GUI.color = new Color(0.33f, 0.9f, 0.72f, 0.25f); GUI.DrawTexture(m, LabStyle.TexOk); GUI.color = c;
            }
            // The hint follows the same priority as a click: path mode, armed slot, armed prefab,
            // placing tool, then selection.
            string what = _doc.PathMode == HoloPathKind.Circuit ? "TRACE: click points, Enter finishes, Esc leaves (" + (_doc.PathDraft != null ? _doc.PathDraft.Count : 0) + " points)"
                        : _doc.PathMode == HoloPathKind.River ? "RIVER: click points, Enter finishes, Esc leaves (" + (_doc.PathDraft != null ? _doc.PathDraft.Count : 0) + " points)"
                        : _armedSlot.Length > 0 ? "click the ground for the " + (_armedSlot == "path" ? "PATH STONES" : "SHELTER") + " slot hint (Esc = cancel)"
                        : _armedPrefab != null ? "click the ground to STAMP '" + _armedPrefab.Name + "' (Esc = put it away)"
                        : Tool ? "PLACE " + _doc.Brush.K.ToUpperInvariant() + ": click the ground (or a piece's top to stack) -- Esc puts it away"
                        : _doc.Selection.Count > 0 ? _doc.Selection.Count + " selected" + (_doc.Primary >= 0 && _doc.Primary < _doc.Layout.Placed.Count ? " -- " + _doc.Layout.Placed[_doc.Primary].K : "")
                        : "click a piece to select it";
            // The hover index is checked against the piece count, since a delete can leave it past
            // the end for one frame.
            string hover = _hover >= 0 && _hover < _doc.Layout.Placed.Count ? "   (under the cursor: " + _doc.Layout.Placed[_hover].K + ")" : "";
            GUI.Label(new Rect(vr.x + 10, vr.y + 8, vr.width - 20, 22), (_doc.Dirty ? "* " : "") + _doc.Name + "   " + what + hover, LabStyle.Value);
        }

        // ----- THE CONTENT below the controls --------------------------------------------
        static readonly string[] TABS = { "FILE", "OBJECT", "WORLD", "PHYSICS", "FILL", "CHECK" };
        /// <summary>
        /// Indexes TABS; it starts on OBJECT (1).
        /// </summary>
        int _tab = 1;
        /// <summary>
        /// Which fold sections are open, by key. A section not stored yet uses its default until
        /// first clicked.
        /// </summary>
        readonly Dictionary<string, bool> _fold = new Dictionary<string, bool>();
        Vector2 _scroll;
        internal void DrawPanel(Rect r)
        {
            if (_doc == null)
            {
                GUI.Label(new Rect(r.x + 14, r.y + 14, r.width - 28, 80), _failed ? _contentWhy : "loading ...", LabStyle.Status);
                return;
            }
            // Brackets close on idle only here, so a slider run ends only while the panel is being
            // drawn.
            BracketsTick();
            GUILayout.BeginArea(new Rect(r.x + 12, r.y + 8, r.width - 20, r.height - 14));
            GUILayout.BeginHorizontal();
            // Switching tabs makes LabGui forget its in-progress field edits.
            for (int i = 0; i < TABS.Length; i++)
                if (GUILayout.Button(TABS[i], _tab == i ? LabStyle.TabOn : LabStyle.Tab, GUILayout.Height(26))) { _tab = i; LabGui.ForgetEdits(); }
            GUILayout.EndHorizontal();
            _scroll = GUILayout.BeginScrollView(_scroll);
            switch (_tab)
            {
                case 0: DrawFile(); break;
                case 1: DrawObject(); break;
                case 2: DrawWorld(); break;
                case 3: DrawPhysics(); break;
                case 4: DrawFill(); break;
                case 5: DrawCheck(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Returns whether the section is open. The clicked state is stored, so a section keeps its
        /// state across tab switches.
        /// </summary>
        bool Fold(string key, string title, bool dflt)
        {
            bool open;
            if (!_fold.TryGetValue(key, out open)) open = dflt;
            if (GUILayout.Button((open ? "- " : "+ ") + title, LabStyle.Group)) { open = !open; _fold[key] = open; }
            return open;
        }

        /// <summary>
        /// The label column width shared by every knob row.
        /// </summary>
        const float LW = 132f;
        /// <summary>
        /// The kit category picked, as an index into CAT_NAMES and CATS.
        /// </summary>
        int _cat;
        /// <summary>
        /// The note being typed for the primary piece; null means it is reloaded from the piece on
        /// the next draw.
        /// </summary>
        string _noteEdit;
        /// <summary>
        /// The primary index the note buffer was loaded for; a new primary reloads the buffer.
        /// </summary>
        int _noteFor = -1;
        string _prefabName = "";
        string _bookmarkName = "";

        // THE OBJECT TAB: the kit library, the placement brush, the selection's own fields,
        // snap, the prefabs and the slot hints.
        void DrawObject()
        {
            ValeLayout l = _doc.Layout;
            bool has = _doc.Selection.Count > 0;
            // The count is shown against a fixed 4000.
            GUILayout.Label(_doc.Layout.Placed.Count + " of " + 4000 + " pieces", LabStyle.Small);

            if (Fold("lib", "THE KIT -- pick a piece, then click the ground", true))
            {
                GUILayout.BeginHorizontal();
                for (int i = 0; i < CAT_NAMES.Length; i++)
                    if (LabGui.Pick(_cat == i, CAT_NAMES[i], GUILayout.Height(22))) _cat = i;
                GUILayout.EndHorizontal();
                // The last category has no fixed list and shows ExtraKinds.
                string[] kinds = CATS[_cat] != null ? CATS[_cat] : ExtraKinds();
                int shown = 0;
                GUILayout.BeginHorizontal();
                foreach (string k in kinds)
                {
                    // A kind is listed only if the kits have it, either plain or as its _glow
                    // variant.
                    if (_kits.Scenery(k) == null && _kits.Scenery(k + "_glow") == null) continue;
                    bool pick = Tool && _doc.Brush.K == k;
                    // The tooltip shows the walking class that the vale's physics gives this kind.
                    string cls = ValePhys.ClassOf(k, l.Phys);
                    if (LabGui.Pick(pick, new GUIContent(k, cls + " -- " + (cls == "soft" ? "buddies walk through it" : cls == "climb" ? "buddies climb over it" : "buddies walk round it")), GUILayout.Width(104), GUILayout.Height(24)))
                    {
                        if (pick) DropTool(); else { DropTool(); _doc.Brush.K = k; _doc.SelectNone(); }
                    }
                    // Wraps the buttons four to a row.
                    if (++shown % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.EndHorizontal();
            }

            // the brush, or the selection
            if (Fold("xf", has ? "THE SELECTION (" + _doc.Selection.Count + ")" : "THE NEXT PIECE (the brush)", true))
            {
                // With a selection, the rows show and edit the primary piece; without one, they
                // edit the brush for the next placement.
                Placed p = has && _doc.Primary >= 0 && _doc.Primary < l.Placed.Count ? l.Placed[_doc.Primary] : _doc.Brush;
                if (has)
                {
                    // Position rows appear only for a selection, since the brush has no place.
                    XfRow("x", "x", p.X, -125, 125, p.X);
                    XfRow("z", "z", p.Z, -125, 125, p.Z);
                }
                XfRow("s", "scale", p.S, 0.2, 6.0, 1.0);
                XfRow("h", "height", p.H, 0.3, 3.0, 1.0);
                XfRow("w", "width", p.W, 0.3, 3.0, 1.0);
                XfRow("ry", "turn", p.Ry, 0.0, 360.0, 0.0);
                XfRow("tx", "tilt x", p.Tx, -0.5, 0.5, 0.0);
                XfRow("tz", "tilt z", p.Tz, -0.5, 0.5, 0.0);
                // A piece with no hue shows 0.33, which is also the row's default.
                XfRow("hue", "hue", p.Hue ?? 0.33, 0.0, 1.0, 0.33);
                XfRow("sat", "tint", p.Sat, 0.0, 1.0, 0.0);
                XfRow("bright", "brightness", p.Bright, 0.4, 1.6, 1.0);
                if (has)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(new GUIContent("note", "a note for this piece (kept in the file, <= 200 characters)"), LabStyle.Label, GUILayout.Width(LW));
                    // Reloads the buffer when none is held or the primary changed, so one piece's
                    // text is never set on another.
                    if (_noteEdit == null || _noteFor != _doc.Primary) { _noteEdit = p.Note ?? ""; _noteFor = _doc.Primary; }
                    _noteEdit = GUILayout.TextField(_noteEdit, 200, LabStyle.Field);
                    if (GUILayout.Button("SET", LabStyle.Btn, GUILayout.Width(44))) { CloseBrackets(); _doc.SetNote(_noteEdit); _noteEdit = null; _app.Say(_doc.LastOp, false); }
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(new GUIContent("DUPLICATE", "ctrl D"), LabStyle.Btn)) { CloseBrackets(); _doc.Duplicate(); _app.Say(_doc.LastOp, false); }
                    if (GUILayout.Button(new GUIContent("DELETE", "Delete"), LabStyle.Btn)) { CloseBrackets(); _doc.Delete(); _app.Say(_doc.LastOp, false); }
                    if (GUILayout.Button(new GUIContent("ON THE GROUND", "a stacked piece back onto the terrain"), LabStyle.Btn)) { CloseBrackets(); _doc.ClearY(); _app.Say(_doc.LastOp, false); }
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(new GUIContent("COPY", "ctrl C"), LabStyle.Btn)) { _doc.Copy(); _app.Say(_doc.LastOp, false); }
                    if (GUILayout.Button(new GUIContent("PASTE", "ctrl V: at the camera's target"), LabStyle.Btn))
                    { CloseBrackets(); _doc.Paste(_orbit.Target.x, -_orbit.Target.z); _app.Say(_doc.LastOp, false); }
                    // The kind of the primary piece; empty when the primary is out of range, which
                    // hides DELETE ALL.
                    string kind = _doc.Primary >= 0 && _doc.Primary < l.Placed.Count ? l.Placed[_doc.Primary].K : "";
                    if (kind.Length > 0 && GUILayout.Button(new GUIContent("DELETE ALL " + kind.ToUpperInvariant(), "every piece of this kind"), LabStyle.Btn))
                    { CloseBrackets(); _doc.DeleteKind(kind); _app.Say(_doc.LastOp, false); }
                    GUILayout.EndHorizontal();
                }
                else if (Tool)
                {
                    // The scatter radius grows with the camera distance: 6 plus 0.35 times the
                    // radius.
                    if (GUILayout.Button(new GUIContent("SCATTER x12", "twelve of this piece around the camera's target (the walk strip kept clear)"), LabStyle.Btn))
                    { CloseBrackets(); _doc.Scatter(_orbit.Target.x, -_orbit.Target.z, 6.0 + _orbit.Radius * 0.35); _app.Say(_doc.LastOp, false); }
                }
            }

            // snap
            if (Fold("snap", "SNAP + VARY", false))
            {
                bool on = _doc.Snap.On;
                // The grid and angle knobs edit the snap values directly, outside the undo
                // history.
                if (LabGui.Bool("holo.snap", new GUIContent("snap (G)"), ref on, false, LW)) _doc.Snap.On = on;
                float g = (float)_doc.Snap.Grid;
                if (LabGui.Float("holo.grid", new GUIContent("grid"), ref g, 0.25f, 6f, 1f, LW)) _doc.Snap.Grid = g;
                float ang = (float)_doc.Snap.Angle;
                if (LabGui.Float("holo.angle", new GUIContent("angle"), ref ang, 0f, 90f, 15f, LW)) _doc.Snap.Angle = ang;
                bool vary = _doc.Vary;
                if (LabGui.Bool("holo.vary", new GUIContent("vary", "each placed piece a little different in size, turn, height and brightness (the parent's 'vary')"), ref vary, false, LW)) _doc.Vary = vary;
            }

            if (Fold("prefab", "PREFABS (" + _doc.Prefabs.Count + ")", false))
            {
                GUILayout.BeginHorizontal();
                _prefabName = GUILayout.TextField(_prefabName, 32, LabStyle.Field);
                // MAKE needs a selection and a name that is not empty after trimming.
                GUI.enabled = _doc.Selection.Count > 0 && _prefabName.Trim().Length > 0;
                if (GUILayout.Button(new GUIContent("MAKE", "a prefab from the selection (stamp copies of it anywhere)"), LabStyle.Btn, GUILayout.Width(60)))
                {
                    HoloPrefab pf = _doc.MakePrefab(_prefabName.Trim());
                    if (pf != null) { SavePrefabs(); _app.Say("prefab '" + pf.Name + "' (" + pf.Items.Count + " pieces)", false); }
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // Iterates a snapshot, so deleting a prefab inside the loop does not break the
                // iteration.
                foreach (HoloPrefab pf in _doc.Prefabs.ToArray())
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(pf.Name + " (" + pf.Items.Count + ")", _armedPrefab == pf ? LabStyle.LabelOn : LabStyle.Label);
                    if (GUILayout.Button("STAMP", LabStyle.Btn, GUILayout.Width(64)))
                    { DropTool(); _armedPrefab = pf; _app.Say("click the ground to stamp '" + pf.Name + "'", false); }
                    if (GUILayout.Button("DELETE", LabStyle.Btn, GUILayout.Width(64)))
                    { _doc.DeletePrefab(pf.Name); SavePrefabs(); if (_armedPrefab == pf) _armedPrefab = null; }
                    GUILayout.EndHorizontal();
                }
            }

            // the slot hints -- where the starter structures are founded
            if (Fold("slots", "THE STARTER STRUCTURES' PLACES (slot hints)", false))
            {
                GUILayout.Label("where PATH STONES and THE SHELTER are founded (the game tries these first, then finds its own clearing)", LabStyle.Help);
                // The two slot kinds are drawn in this fixed order.
                foreach (string bp in new[] { "path", "shelter" })
                {
                    SlotHint s = null;
                    // If two hints share a kind, the last one in the list is the one shown.
                    foreach (SlotHint q in l.Slots) if (q.Bp == bp) s = q;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label((bp == "path" ? "PATH STONES" : "THE SHELTER") + (s != null ? "  at " + s.X.ToString("0.0", CultureInfo.InvariantCulture) + ", " + s.Z.ToString("0.0", CultureInfo.InvariantCulture) : "  (the game's choice)"), LabStyle.Label);
                    if (GUILayout.Button("PLACE", LabStyle.Btn, GUILayout.Width(60))) { DropTool(); _armedSlot = bp; _app.Say("click the ground for the " + (bp == "path" ? "PATH STONES" : "SHELTER") + " slot", false); }
                    GUI.enabled = s != null;
                    // CLEAR is enabled only when a hint of this kind exists.
                    if (GUILayout.Button("CLEAR", LabStyle.Btn, GUILayout.Width(60))) { CloseBrackets(); _doc.ClearSlot(bp); }
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                }
            }
        }

        string[] _extraKinds;
        /// <summary>
        /// The list of extra pieces is built once and cached, even if the kits change later.
        /// </summary>
        string[] ExtraKinds()
        {
            if (_extraKinds != null) return _extraKinds;
            List<string> l = new List<string>();
            // Keeps pieces from the extra set that are not _glow variants and that the vale kit
            // does not also have, sorted by ordinal.
            if (_kits != null && _kits.Extra != null) foreach (string k in _kits.Extra.Pieces.Keys)
                if (!k.EndsWith("_glow", StringComparison.Ordinal) && (_kits.Vale == null || _kits.Vale.Get(k) == null)) l.Add(k);
            l.Sort(StringComparer.Ordinal);
            return _extraKinds = l.ToArray();
        }

        // one transform slider: edits the selection (or, with none, the NEXT placement -- the
        // brush), bracketed so a drag is one undo step
        void XfRow(string field, string label, double value, double min, double max, double def)
        {
            float v = (float)value;
            // LabGui.Float returns true only on the frame the value changes; the row then writes
            // it.
            if (!LabGui.Float("holo.xf." + field, new GUIContent(label), ref v, (float)min, (float)max, (float)def, LW)) return;
            if (_doc.Selection.Count > 0)
            {
                // The first change opens the transform bracket: it closes any env bracket, hides
                // the selection's built pieces and starts drawing them live.
                if (!_xfOpen) { CloseEnv(); _xfOpen = true; _xfWhat = label;
                    _liveIdx = new List<int>(_doc.Selection); _stage.HidePlaced(_liveIdx); _liveShown = true; }
                // The new value goes to every selected piece as a live edit, committed as one step
                // by CloseXf.
                _doc.Set(field, v, true);
                _stage.DrawLive(_liveIdx, _doc.Layout.Placed);     // rebuild the WHOLE array here
                _liveFrame++;
                // Each change pushes back the 0.4 s idle close.
                _xfIdleAt = Time.realtimeSinceStartup;
            }
            else
            {
                // The brush is not part of the document, so these edits are neither undo steps nor
                // marks of a change.
                Placed b = _doc.Brush;
                switch (field)
                {
                    case "s": b.S = v; break;          case "h": b.H = v; break;        case "w": b.W = v; break;
                    case "ry": b.Ry = v; break;        case "tx": b.Tx = v; break;      case "tz": b.Tz = v; break;
                    case "hue": b.Hue = v; break;      case "sat": b.Sat = v; break;    case "bright": b.Bright = v; break;
                }
                _hoverAt = new Vector2(-1, -1);       // refresh the ghost next frame
            }
        }

        // the WORLD tab: the sky, the ground, the field, the light, the camera bookmarks
        void DrawWorld()
        {
            // The WORLD tab's knobs all need the world block; without one, only the button to
            // create it is shown.
            ValeLayout l = _doc.Layout;
            if (l.Env == null)
            {
                GUILayout.Label("This vale has no world block (the shipped no-env path: the app's own time-of-day table). Give it one to edit the sky, the ground, the field and the light.", LabStyle.Help);
                if (GUILayout.Button("GIVE IT A WORLD", LabStyle.BtnPri, GUILayout.Height(30))) { CloseBrackets(); _doc.GiveWorld(); Changed(); _app.Say(_doc.LastOp, false); }
                return;
            }
            // The stop nearest the slider decides which look the sky, light and glow knobs edit.
            string stop = NearestStop(_todT);
            GUILayout.Label("The sky, light and glow knobs edit the " + stop.ToUpperInvariant() + " look (the nearest stop of the time slider: night 0, golden 0.5, day 1 -- the view moves to it while you edit; the game blends the three). SET NIGHT / GOLDEN / DAY copies the current look to another stop.", LabStyle.Help);
            // LIGHT PRESETS: key + ambient + rim + glow, per the active stop
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("LIGHT", "the parent's light presets (key, ambient, rim, glow)"), LabStyle.Label, GUILayout.Width(52));
            foreach (string pr in HoloEnvSchema.LIGHT_PRESETS)
                if (GUILayout.Button(pr.ToUpperInvariant(), LabStyle.Btn))
                {
                    // A preset is one undo step. The look is first moved to the stop, the preset
                    // applied, then the stop recaptured from the live look.
                    CloseBrackets(); _doc.EnvBegin(); LookBegin(stop);
                    HoloEnvSchema.ApplyPreset(l.Env, pr); LookEnd(stop);
                    _doc.EnvEnd("light " + pr + " (" + stop + ")"); Changed();
                }
            GUILayout.EndHorizontal();
            foreach (string g in HoloEnvSchema.GROUPS)
            {
                // Only the SKY section is open by default.
                if (!Fold("w." + g, g, g == "SKY")) continue;
                foreach (EnvCtl c in HoloEnvSchema.Env) if (c.Group == g) EnvRow(c);
                if (g == "CIRCUIT")
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(new GUIContent("DRAW TRACES", "click points on the ground; Enter finishes each trace"), LabStyle.Btn))
                    { DropTool(); _doc.PathBegin(HoloPathKind.Circuit); }
                    // The count shows hand-drawn traces; a missing circuit block counts as 0.
                    if (GUILayout.Button(new GUIContent("CLEAR TRACES (" + (l.Env.Circuit != null ? l.Env.Circuit.Paths.Count : 0) + ")", "remove the hand-drawn traces (the seeded ones come back)"), LabStyle.Btn))
                    { CloseBrackets(); _doc.ClearCircuit(); }
                    GUILayout.EndHorizontal();
                }
                if (g == "RIVER")
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(new GUIContent("DRAW THE RIVER", "click points on the ground; Enter finishes (it replaces the river's path)"), LabStyle.Btn))
                    { DropTool(); _doc.PathBegin(HoloPathKind.River); }
                    if (GUILayout.Button("CLEAR THE RIVER", LabStyle.Btn))
                    { CloseBrackets(); _doc.ClearRiver(); }
                    GUILayout.EndHorizontal();
                }
            }
            if (Fold("w.cam", "CAMERA -- the home view + bookmarks", false))
            {
                GUILayout.BeginHorizontal();
                // The home view is stored in layout space through CurrentView, and GoHome applies
                // it after an open.
                if (GUILayout.Button(new GUIContent("SET HOME VIEW", "the game's camera opens this vale here"), LabStyle.Btn))
                { CloseBrackets(); _doc.SetHome(CurrentView("home")); _app.Say("the home view is set (the game opens this vale here)", false); }
                if (GUILayout.Button("GO HOME", LabStyle.Btn)) GoHome();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                _bookmarkName = GUILayout.TextField(_bookmarkName, 24, LabStyle.Field);
                // ADD is enabled only for a name that is not empty after trimming, and only while
                // there are fewer than 8 bookmarks.
                GUI.enabled = _bookmarkName.Trim().Length > 0 && l.Bookmarks.Count < 8;
                if (GUILayout.Button("ADD BOOKMARK", LabStyle.Btn, GUILayout.Width(120))) { CloseBrackets(); _doc.AddBookmark(CurrentView(_bookmarkName.Trim())); _bookmarkName = ""; }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // Iterates a snapshot, so a delete inside the loop is safe.
                foreach (LayoutView v in l.Bookmarks.ToArray())
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(v.Name, LabStyle.Label);
                    if (GUILayout.Button("GO", LabStyle.Btn, GUILayout.Width(44))) ApplyView(v);
                    if (GUILayout.Button("DELETE", LabStyle.Btn, GUILayout.Width(64))) { CloseBrackets(); _doc.DeleteBookmark(v.Name); }
                    GUILayout.EndHorizontal();
                }
            }
        }

        // one world knob: the look knobs show the nearest stop's copy, every knob's default is
        // the value the vale was opened with
        void EnvRow(EnvCtl c)
        {
            // Look knobs read from the stop's copy, so the value shown is the stop's, not the live
            // blend's.
            ValeLayout l = IsLook(c.Path) ? LookView() : _doc.Layout;
            GUIContent label = new GUIContent(c.Label, c.Help ?? "");
            switch (c.Kind)
            {
                case EnvKind.Float:
                case EnvKind.Int:
                {
                    double v;
                    if (!HoloEnvSchema.TryGet(l, c.Path, out v)) return;
                    double def;
                    // The default is the value from when the vale was opened; a path missing from
                    // that copy uses the current value.
                    if (_opened == null || !HoloEnvSchema.TryGet(_opened, c.Path, out def)) def = v;
                    if (c.Kind == EnvKind.Float)
                    {
                        float f = (float)v;
                        if (LabGui.Float("holo.env." + c.Path, label, ref f, (float)c.Min, (float)c.Max, (float)def, LW)) { EnvTouch(c.Label); EnvWrite(c.Path, f, null); }
                    }
                    else
                    {
                        // Integer knobs round the stored double for display and for their default.
                        int n = (int)Math.Round(v);
                        if (LabGui.Int("holo.env." + c.Path, label, ref n, (int)c.Min, (int)c.Max, (int)Math.Round(def), LW)) { EnvTouch(c.Label); EnvWrite(c.Path, n, null); }
                    }
                    break;
                }
                case EnvKind.Bool:
                {
                    double v;
                    if (!HoloEnvSchema.TryGet(l, c.Path, out v)) return;
                    double def;
                    if (_opened == null || !HoloEnvSchema.TryGet(_opened, c.Path, out def)) def = v;
                    // A boolean is stored as a number: any non-zero value reads as on, and a write
                    // stores 1 or 0.
                    bool on = v != 0d;
                    if (LabGui.Bool("holo.env." + c.Path, label, ref on, def != 0d, LW)) { EnvTouch(c.Label); EnvWrite(c.Path, on ? 1 : 0, null); }
                    break;
                }
                case EnvKind.Color:
                {
                    string cur;
                    if (!HoloEnvSchema.TryGetText(l, c.Path, out cur)) return;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(label, LabStyle.Label, GUILayout.Width(LW));
                    Color col;
                    // Text that does not parse as a colour shows a black swatch.
                    if (!ColorUtility.TryParseHtmlString(cur ?? "", out col)) col = Color.black;
                    Rect sw = GUILayoutUtility.GetRect(26f, 18f, GUILayout.Width(26), GUILayout.Height(18));
                    if (Event.current.type == EventType.Repaint)
                    {
                        Color keep = GUI.color;
                        GUI.color = col; GUI.DrawTexture(sw, Texture2D.whiteTexture); GUI.color = keep;
                    }
                    string typed = GUILayout.TextField(cur ?? "", 7, LabStyle.Field, GUILayout.Width(80));
                    // A typed value is written only when IsColor accepts it.
                    if (typed != cur && ValeLayoutJson.IsColor(typed)) { EnvTouch(c.Label); EnvWrite(c.Path, 0d, typed); }
                    string was;
                    // The "d" button appears only when the value differs from the opened one, and
                    // puts that value back.
                    if (_opened != null && HoloEnvSchema.TryGetText(_opened, c.Path, out was) && was != cur
                        && GUILayout.Button(new GUIContent("d", "back to " + was), LabStyle.BtnTiny, GUILayout.Width(20), GUILayout.Height(18)))
                    { EnvTouch(c.Label); EnvWrite(c.Path, 0d, was); }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    break;
                }
                case EnvKind.Choice:
                {
                    string cur;
                    if (!HoloEnvSchema.TryGetText(l, c.Path, out cur)) return;
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(label, LabStyle.Label, GUILayout.Width(LW));
                    if (c.Choices != null)
                        foreach (string ch in c.Choices)
                            if (LabGui.Pick(ch == cur, ch, GUILayout.Height(20)) && ch != cur)
                            {
                                CloseBrackets(); _doc.EnvBegin();
                                EnvWrite(c.Path, 0d, ch);
                                _doc.EnvEnd(c.Label + " " + ch); Changed();
                            }
                    GUILayout.EndHorizontal();
                    break;
                }
            }
        }
        // opens (or keeps open) the environment bracket: a run of knob edits is one undo step
        void EnvTouch(string what)
        {
            // The first touch closes any transform bracket and opens an env bracket; each touch
            // after it pushes back the idle close and marks a rebuild as due.
            if (!_envOpen) { CloseXf(); _doc.EnvBegin(); _envOpen = true; _envWhat = what; }
            _envIdleAt = Time.realtimeSinceStartup;
            _envDirty = true;
        }

        // the PHYSICS tab: the walking tune and each kind's class
        void DrawPhysics()
        {
            // The PHYSICS tab writes to the vale's physics block; the walking grid is rebuilt from
            // it when the grid is shown.
            ValeLayout l = _doc.Layout;
            GUILayout.Label("How the buddies walk this vale (the parent's PHYSICS tab; the game builds its walking grid from these). GRID in the tool strip shows the grid.", LabStyle.Help);
            if (_grid != null)
            {
                int open = 0, blocked = 0, outside = 0;
                // Counts the last grid built for the GRID overlay; the counts can lag behind edits
                // until the grid is built again.
                foreach (byte cell in _grid) { if (cell == 0) open++; else if (cell == 1) blocked++; else outside++; }
                // The percentage counts only open and blocked cells, leaving out outside cells.
                // For example, 3000 open and 1000 blocked give 75%.
                float pad = Mathf.Max(1, open + blocked);
                GUILayout.Label("the grid: " + Mathf.RoundToInt(100f * open / pad) + "% of the pad open, " + blocked + " cells blocked, " + outside + " outside", LabStyle.Value);
            }
            if (Fold("p.tune", "THE TUNE (17)", true))
                foreach (EnvCtl c in HoloEnvSchema.Phys) EnvRow(c);
            if (Fold("p.class", "EACH KIND: soft (walk through) / climb / solid", false))
            {
                List<string> kinds = new List<string>();
                // Fixed categories first, then the extra pieces, in the same order as the OBJECT
                // tab's lists.
                foreach (string[] cat in CATS) if (cat != null) kinds.AddRange(cat);
                kinds.AddRange(ExtraKinds());
                foreach (string k in kinds)
                {
                    if (_kits.Scenery(k) == null && _kits.Scenery(k + "_glow") == null) continue;
                    string cls = ValePhys.ClassOf(k, l.Phys);
                    // A kind set back to its default loses its override entry rather than keeping
                    // a redundant one.
                    string dflt = ValePhys.DefaultClassOf(k);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(k, cls != dflt ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(LW));
                    foreach (string s in new[] { "soft", "climb", "solid" })
                    {
                        if (LabGui.Pick(cls == s, s, GUILayout.Width(62), GUILayout.Height(20)) && cls != s)
                        {
                            CloseBrackets(); _doc.EnvBegin();
                            if (s == dflt) l.Phys.ClassOverride.Remove(k); else l.Phys.ClassOverride[k] = s;
                            _doc.EnvEnd(k + " -> " + s); Changed();
                            // The class change affects walking, so the grid is marked stale and
                            // rebuilt on the next overlay update.
                            _gridVersion = -1;
                        }
                    }
                    GUILayout.EndHorizontal();
                }
            }
        }

        string _fillSeed = "vale-6";
        float _fillDens = 0.6f;
        // the FILL tab: seeded ground cover over the whole pad
        void DrawFill()
        {
            GUILayout.Label("The parent's FILL: seeded ground cover and plants laid over the whole pad (marked as fill, so CLEAR FILL takes only them).", LabStyle.Help);
            // The density slider changes only the value used by the next REGENERATE, not the
            // document.
            LabGui.Float("holo.fill.dens", new GUIContent("density"), ref _fillDens, 0f, 1.6f, 0.6f, LW);
            GUILayout.BeginHorizontal();
            GUILayout.Label("seed", LabStyle.Label, GUILayout.Width(LW));
            _fillSeed = GUILayout.TextField(_fillSeed, 48, LabStyle.Field);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // REGENERATE replaces the fill pieces and reports how many there now are.
            if (GUILayout.Button("REGENERATE THE FILL", LabStyle.BtnPri, GUILayout.Height(28)))
            { CloseBrackets(); int n = _doc.FillRegenerate(_fillSeed, _fillDens); _app.Say("the fill: " + n + " pieces (seed '" + _fillSeed + "', density " + _fillDens.ToString("0.00") + ")", false); }
            if (GUILayout.Button("CLEAR THE FILL", LabStyle.Btn, GUILayout.Height(28)))
            { CloseBrackets(); int n = _doc.FillClear(); _app.Say(n + " fill pieces removed", false); }
            GUILayout.EndHorizontal();
        }

        // NEAREST STOP + LOOK EDITING. The sky / light / glow knobs are ONE LOOK EACH -- stops
        // 0 / 0.5 / 1 of the cycles -- so a knob edit writes the stop in view.
        static string NearestStop(double t) { return t < 0.25 ? "night" : t < 0.75 ? "golden" : "day"; }
        /// <summary>
        /// The inverse of NearestStop: night 0, golden 0.5, and every other name 1.
        /// </summary>
        static double StopT(string stop) { return stop == "night" ? 0d : stop == "golden" ? 0.5d : 1d; }
        // The look knobs show the NEAREST STOP'S COPY of the layout, so a knob's default and
        // its value answer that stop.
        ValeLayout _lookView;
        /// <summary>
        /// Which stop the cached look view was made for.
        /// </summary>
        string _lookStop;
        /// <summary>
        /// The document Version the cache was made for; -1 forces a new copy.
        /// </summary>
        int _lookVersion = -1;
        /// <summary>
        /// Paths under "sky." and "light.", plus "glow", are per-stop look values; every other path
        /// is a single value.
        /// </summary>
        static bool IsLook(string path)
        {
            return path != null && (path.StartsWith("sky.", StringComparison.Ordinal)
                || path.StartsWith("light.", StringComparison.Ordinal) || path == "glow");
        }
        ValeLayout LookView()
        {
            string stop = NearestStop(_todT);
            // The cached copy is rebuilt when the document changes or the slider crosses into
            // another stop.
            if (_lookView == null || _lookVersion != _doc.Version || _lookStop != stop)
            {
                // A JSON round trip makes the copy, so setting the stop's look on it never touches
                // the document.
                string why; _lookView = ValeLayoutJson.Parse(ValeLayoutJson.ToJson(_doc.Layout), out why);
                // A layout without a world block is returned as copied, with nothing set.
                if (_lookView.Env != null) HoloEnvSchema.ApplyTod(_lookView.Env, StopT(stop));
                _lookVersion = _doc.Version; _lookStop = stop;
            }
            return _lookView;
        }
        // The guard around one look write: the live look is set to the stop first (and the
        // view moves to that stop), and afterwards the stop's cycle is re-captured from it.
        void LookBegin(string stop)
        {
            // Does nothing for a vale without a world block.
            ValeEnv e = _doc.Layout.Env;
            if (e == null) return;
            // Sets the live look to the stop's values before the write, so the write changes that
            // stop's look.
            HoloEnvSchema.ApplyTod(e, StopT(stop));
            // The slider jumps to the stop only when it is not already there.
            if (Math.Abs(_todT - StopT(stop)) > 1e-9) { _todT = StopT(stop); if (_stage != null && _stage.Built) _stage.SetTod(_todT); }
        }
        void LookEnd(string stop)
        {
            ValeEnv e = _doc.Layout.Env;
            if (e == null) return;
            // Recaptures the stop only if the cycle table already has that stop; otherwise the
            // write stays in the live look.
            if (e.Cycles != null && e.Cycles.ContainsKey(stop)) HoloEnvSchema.CaptureCycle(e, stop);
        }
        void EnvWrite(string path, double v, string text)
        {
            ValeLayout l = _doc.Layout;
            bool look = IsLook(path);
            string stop = NearestStop(_todT);
            if (look) LookBegin(stop);
            if (text != null) HoloEnvSchema.TrySetText(l, path, text); else HoloEnvSchema.TrySet(l, path, v);
            if (look) LookEnd(stop);
            // Any write marks the look copy stale, so the next draw shows the new value.
            _lookVersion = -1;
        }

        // ----- brackets: a transform drag / an environment row close after an idle moment
        bool _xfOpen, _envOpen, _envDirty;
        /// <summary>
        /// Times of the last change to each bracket; BracketsTick closes a bracket 0.4 s after its
        /// last change.
        /// </summary>
        float _xfIdleAt, _envIdleAt;
        string _xfWhat = "", _envWhat = "";
        void BracketsTick()
        {
            float now = Time.realtimeSinceStartup;
            // A transform run and an env run each close after 0.4 s without a change.
            if (_xfOpen && now - _xfIdleAt > 0.4f) CloseXf();
            if (_envOpen && now - _envIdleAt > 0.4f) CloseEnv();
            // While a knob run stays open, the stage is rebuilt at most every 0.6 s, so world
            // edits show before the run closes.
            if (_envDirty && _envOpen && now - _lastBuildAt > 0.6f) { _envDirty = false; Rebuild(); }
        }
        /// <summary>
        /// Commits the live transform edits as one step named after the row, and starts the rebuild
        /// clock.
        /// </summary>
        void CloseXf() { if (!_xfOpen) return; _xfOpen = false; _doc.EndLive("set " + _xfWhat); Changed(); }
        /// <summary>
        /// Commits the env run as one step and marks the walking grid stale.
        /// </summary>
        void CloseEnv() { if (!_envOpen) return; _envOpen = false; _envDirty = false; _doc.EnvEnd("world: " + _envWhat); Changed();
            _gridVersion = -1; }
        /// <summary>
        /// Both brackets are closed before any separate edit, save or check, so each becomes its
        /// own undo step before the next begins.
        /// </summary>
        void CloseBrackets() { CloseXf(); CloseEnv(); }

        // ----- the prefab file (desktop) --------------------------------------------------
        string PrefabFile() { return Path.Combine(Path.Combine(LabPaths.Lab, "holodeck"), "prefabs.json"); }
        /// <summary>
        /// When the lab's prefab file exists, its prefabs replace the document's; if not, the
        /// document keeps its own. A read error is only logged.
        /// </summary>
        void LoadPrefabs(HoloDoc d)
        {
            try
            {
                string path = PrefabFile();
                if (File.Exists(path))
                {
                    // The list is cleared first so prefabs are not added twice when a document is
                    // loaded again.
                    d.Prefabs.Clear();
                    d.Prefabs.AddRange(HoloDoc.PrefabsFromJson(LabDisk.Decode(File.ReadAllBytes(path))));
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[LAB] prefabs: " + e.Message); }
        }
        /// <summary>
        /// Writes the open document's whole prefab list to the shared file, creating the folder if
        /// it is missing.
        /// </summary>
        void SavePrefabs()
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(PrefabFile())); File.WriteAllBytes(PrefabFile(), LabDisk.Utf8.GetBytes(HoloDoc.PrefabsToJson(_doc.Prefabs))); }
            catch (Exception e) { _app.Say("the prefabs did not save: " + e.Message, true); }
        }

        // ----- the camera ----------------------------------------------------------------
        void GoHome()
        {
            // A vale without a home view frames the whole vale instead.
            LayoutView home = _doc != null ? _doc.Layout.Home : null;
            if (home != null) { ApplyView(home); return; }
            FrameAll();
        }
        void FrameAll()
        {
            // The framing comes from the layout's world extent; with no document, WorldOf is
            // handed null.
            ValeOrbit o = ValeOrbit.Projection(ValeMath.WorldOf(_doc != null ? _doc.Layout : null));
            _orbit.Target = o.Target; _orbit.Radius = o.Radius; _orbit.Phi = o.Phi; _orbit.Theta = o.Theta;
        }
        void ApplyView(LayoutView v)
        {
            _orbit.Theta = (float)v.Theta;
            _orbit.Phi = (float)v.Phi;
            _orbit.Radius = (float)v.Radius;
            // The stored target is in layout space; ToUnity converts it, including the z flip.
            _orbit.Target = ValeStage.ToUnity(v.Tx, v.Ty, v.Tz);
            // Clamping keeps a stored view inside the orbit's allowed range.
            _orbit.Clamp();
        }
        LayoutView CurrentView(string name)
        {
            // The z is negated back into layout space, the inverse of ApplyView's conversion.
            return new LayoutView { Name = name ?? "", Theta = _orbit.Theta, Phi = _orbit.Phi, Radius = _orbit.Radius,
                Tx = _orbit.Target.x, Ty = _orbit.Target.y, Tz = -_orbit.Target.z };
        }

        // ----- the overlay: selection rings, the hover ring, the path draft, slot marks, the grid
        int _gridVersion = -1;
        /// <summary>
        /// The key of the overlay last built; int.MinValue forces the next update to rebuild.
        /// </summary>
        int _overlayKey = int.MinValue;
        void UpdateOverlay()
        {
            // The overlay is rebuilt only when something it draws has changed, as summed up by
            // OverlayKey.
            int key = OverlayKey();
            if (key == _overlayKey) return;
            _overlayKey = key;
            // A fresh builder each time; SetOverlay below hands the finished mesh to the stage.
            ValeMeshBuilder b = new ValeMeshBuilder("lab-overlay", false, true, 0);
            ValeLayout l = _doc.Layout;
            if (_showGrid) GridLines(b);
            IReadOnlyList<int> sel = _doc.Selection;
            for (int i = 0; i < sel.Count; i++)
            {
                int idx = sel[i];
                // The primary piece is drawn brighter than the other selected pieces.
                if (idx >= 0 && idx < l.Placed.Count) Ring(b, l.Placed[idx], idx == _doc.Primary ? Mint : MintDim, 0.06f);
            }
            // The hover ring is skipped for a piece that is already selected.
            if (_hover >= 0 && _hover < l.Placed.Count && !_doc.IsSelected(_hover)) Ring(b, l.Placed[_hover], HoverCol, 0.04f);
            IReadOnlyList<double[]> draft = _doc.PathDraft;
            if (_doc.PathMode != HoloPathKind.None && draft != null)
            {
                for (int i = 0; i < draft.Count; i++)
                {
                    Cross(b, draft[i][0], draft[i][1], 0.35f, Amber);
                    if (i > 0) Seg(b, draft[i - 1][0], draft[i - 1][1], draft[i][0], draft[i][1], Amber);
                }
            }
            // Slot hints are always drawn, whatever the tool.
            foreach (SlotHint s in l.Slots) SlotMark(b, s);
            _stage.SetOverlay(b);
        }
        int OverlayKey()
        {
            // Mixes the Version, the grid toggle, the hover, the path mode and below the
            // selection, the draft length and the live state. For example, Version 5, grid off, no
            // hover and no path give 5*31 - 131 = 24.
            int key = _doc.Version * 31 + (_showGrid ? 7 : 0) + _hover * 131 + (int)_doc.PathMode * 17;
            IReadOnlyList<int> sel = _doc.Selection;
            // Each selected index is folded in order, so a reordered selection gives a different
            // key.
            for (int i = 0; i < sel.Count; i++) key = key * 33 + sel[i];
            IReadOnlyList<double[]> draft = _doc.PathDraft;
            if (draft != null) key = key * 7 + draft.Count;
            // The live frame counter changes on every drag or slider step, so the overlay follows
            // live edits.
            key = key * 3 + (_liveShown ? 1 : 0) + _liveFrame;
            return key;
        }
        /// <summary>
        /// Draws a ring of 28 segments just above the piece's base, plus a vertical line up to 0.2
        /// above its top.
        /// </summary>
        void Ring(ValeMeshBuilder b, Placed p, Color c, float lift)
        {
            Vector3 at; float r, y0, y1;
            if (!_stage.PickBounds(p, out at, out r, out y0, out y1)) return;
            float y = y0 + lift;
            for (int i = 0; i < 28; i++)
            {
                float a0 = i * Mathf.PI * 2f / 28f, a1 = (i + 1) * Mathf.PI * 2f / 28f;
                int v0 = b.V(new Vector3(at.x + Mathf.Cos(a0) * r, y, at.z + Mathf.Sin(a0) * r), c);
                int v1 = b.V(new Vector3(at.x + Mathf.Cos(a1) * r, y, at.z + Mathf.Sin(a1) * r), c);
                b.Line(v0, v1);
            }
            int s0 = b.V(new Vector3(at.x, y0, at.z), c);
            int s1 = b.V(new Vector3(at.x, y1 + 0.2f, at.z), c);
            b.Line(s0, s1);
        }
        void Seg(ValeMeshBuilder b, double x0, double z0, double x1, double z1, Color c)
        {
            // Splits each path segment into 6 parts, each drawn 0.08 above the terrain, so the
            // line follows the ground instead of cutting through it.
            for (int i = 0; i < 6; i++)
            {
                double f0 = i / 6d, f1 = (i + 1) / 6d;
                double ax = x0 + (x1 - x0) * f0, az = z0 + (z1 - z0) * f0;
                double bx = x0 + (x1 - x0) * f1, bz = z0 + (z1 - z0) * f1;
                int v0 = b.V(ValeStage.ToUnity(ax, _stage.GroundThree(ax, az) + 0.08, az), c);
                int v1 = b.V(ValeStage.ToUnity(bx, _stage.GroundThree(bx, bz) + 0.08, bz), c);
                b.Line(v0, v1);
            }
        }
        void Cross(ValeMeshBuilder b, double x, double z, float s, Color c)
        {
            // An X of half-size s, drawn 0.08 above the terrain at its centre.
            float y = _stage.GroundThree(x, z) + 0.08f;
            int v0 = b.V(ValeStage.ToUnity(x - s, y, z - s), c);
            int v1 = b.V(ValeStage.ToUnity(x + s, y, z + s), c);
            b.Line(v0, v1);
            v0 = b.V(ValeStage.ToUnity(x - s, y, z + s), c);
            v1 = b.V(ValeStage.ToUnity(x + s, y, z - s), c);
            b.Line(v0, v1);
        }
        void SlotMark(ValeMeshBuilder b, SlotHint s)
        {
            Color c = s.Bp == "shelter" ? ShelterSlot : PathSlot;
            float y = _stage.GroundThree(s.X, s.Z) + 0.1f;
            // The shelter mark is larger (2.4) than the path stones mark (1.8); both have a ring
            // of 24 segments and a cross in the centre.
            float r = s.Bp == "shelter" ? 2.4f : 1.8f;
            for (int i = 0; i < 24; i++)
            {
                float a0 = i * Mathf.PI * 2f / 24f, a1 = (i + 1) * Mathf.PI * 2f / 24f;
                int v0 = b.V(ValeStage.ToUnity(s.X + Mathf.Cos(a0) * r, y, s.Z + Mathf.Sin(a0) * r), c);
                int v1 = b.V(ValeStage.ToUnity(s.X + Mathf.Cos(a1) * r, y, s.Z + Mathf.Sin(a1) * r), c);
                b.Line(v0, v1);
            }
            Cross(b, s.X, s.Z, 0.6f, c);
        }
        // the walking grid the game will build: a cross per blocked cell, a smaller one per
        // outside cell, a dot per open cell
        void GridLines(ValeMeshBuilder b)
        {
            // The 64 x 64 grid is rebuilt only when the Version has changed or there is none. A
            // failed build leaves no grid, and nothing is drawn.
            if (_grid == null || _gridVersion != _doc.Version)
            {
                try { _grid = ValeGridBuilder.Build(_doc.Layout, _kits, 64); }
                catch (Exception e) { _grid = null; UnityEngine.Debug.Log("[LAB] grid: " + e.Message); }
                _gridVersion = _doc.Version;
            }
            if (_grid == null) return;
            ValeWorld world = ValeMath.WorldOf(_doc.Layout);
            int n = 64;
            // Marks are sized at 0.32 of a cell: a full cross for blocked, 0.6 of that for outside
            // and 0.18 for open.
            float size = (float)ValeSpace.CellSize(world, n) * 0.32f;
            for (int row = 0; row < n; row++)
                for (int col = 0; col < n; col++)
                {
                    // Stored row by row: cell (col, row) is at row*64 + col.
                    byte cell = _grid[row * n + col];
                    double cx, cz;
                    ValeGridBuilder.Centre(world, n, col, row, out cx, out cz);
                    if (cell == 1) Cross(b, cx, cz, size, Blocked);
                    else if (cell == 2) Cross(b, cx, cz, size * 0.6f, VoidCol);
                    else Cross(b, cx, cz, size * 0.18f, OpenCol);
                }
        }

        // ----- the autosave ----------------------------------------------------------------
        int _autoVersion = -1;
        /// <summary>
        /// The single autosave file in the lab's autosave folder, written over each time.
        /// </summary>
        string AutosaveFile() { return Path.Combine(LabPaths.Autosave, "layout.json"); }
        void AutosaveTick(float dt)
        {
            _autoT += dt;
            // Fires once 30 active seconds have gathered, then starts counting again.
            if (_autoT < 30f) return;
            _autoT = 0f;
            Autosave(false);
        }
        internal void Autosave(bool force)
        {
            // The timed save skips when the Version matches the last autosave; a forced save on
            // leaving or disposing writes anyway.
            if (_doc == null || (_doc.Version == _autoVersion && !force)) return;
            try
            {
                Directory.CreateDirectory(LabPaths.Autosave);
                File.WriteAllBytes(AutosaveFile(), LabDisk.Utf8.GetBytes(_doc.ToJson()));
                // Recorded only after a successful write, so a failed write is tried again on the
                // next tick.
                _autoVersion = _doc.Version;
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[LAB] habitat autosave: " + e.Message); }
        }

        // ----- own-window verification verbs ----------------------
        // The tour walks the real window through the real tabs, the same path a click takes.
        internal bool TourReady { get { return _doc != null && _stage != null && _stage.Built; } }
        /// <summary>
        /// Out-of-range indexes give "?" instead of throwing.
        /// </summary>
        internal string TourName(int i) { return i < 0 || i >= TABS.Length ? "?" : TABS[i]; }
        internal void TourStep(int i)
        {
            if (_doc == null) return;
            // The index is clamped, so any value lands on a real tab.
            _tab = Mathf.Clamp(i, 0, TABS.Length - 1);
            // On OBJECT, select the first tree so the selection's fields show.
            if (_tab == 1)
            {
                // Selects the first tree or pine found, if there is one.
                for (int i2 = 0; i2 < _doc.Layout.Placed.Count; i2++)
                    if (_doc.Layout.Placed[i2].K == "tree" || _doc.Layout.Placed[i2].K == "pine")
                    { _doc.Select(i2, false); break; }
            }
            // The grid shows only on the PHYSICS tab during the tour, and the overlay is forced to
            // redraw.
            _showGrid = _tab == 3; _overlayKey = int.MinValue;
            if (_tab == 5) RunCheck();                        // entering CHECK runs the check
        }

        /// <summary>
        /// Parallel to SHIPPED_NAMES: the deed key at each index has its display name at the same
        /// index.
        /// </summary>
        static readonly string[] SHIPPED = { "vale", "small", "grand" };
        static readonly string[] SHIPPED_NAMES = { "THE VALE", "THE CLOSE VALE", "THE GRAND VALE" };
        static readonly string[] CAT_NAMES = { "Trees", "Plants", "Rocks", "Structures", "Paths", "Details", "Extra" };
        /// <summary>
        /// Parallel to CAT_NAMES; the last entry is null and stands for the Extra category, filled
        /// by ExtraKinds.
        /// </summary>
        static readonly string[][] CATS = {
            new[] { "pine", "pine2", "tree", "cybertree", "datatree", "crystaltree", "bush" },
            new[] { "fern", "reed", "succulent", "flower", "shroom", "wireshroom" },
            new[] { "rock", "rock2", "pebbles", "crystalcluster", "bigcrystal" },
            new[] { "tower", "monolith", "arch", "pillar", "platform", "totem", "beacon" },
            new[] { "footpath", "stream" },
            new[] { "grasswedge", "mosspatch", "datanode" },
            null };
        /// <summary>
        /// Overlay colours: mint for the primary selection, dimmer mint for the rest of the
        /// selection.
        /// </summary>
        static readonly Color Mint = new Color(0.33f, 0.9f, 0.72f, 0.95f);
        static readonly Color MintDim = new Color(0.33f, 0.9f, 0.72f, 0.55f);
        static readonly Color HoverCol = new Color(1f, 1f, 1f, 0.45f);
        static readonly Color Amber = new Color(1f, 0.75f, 0.3f, 0.95f);
        /// <summary>
        /// Grid mark colours: orange for blocked, dark red for outside, faint teal for open.
        /// </summary>
        static readonly Color Blocked = new Color(1f, 0.45f, 0.2f, 0.75f);
        static readonly Color VoidCol = new Color(0.55f, 0.1f, 0.15f, 0.6f);
        static readonly Color OpenCol = new Color(0.4f, 0.9f, 0.85f, 0.18f);
        static readonly Color PathSlot = new Color(0.33f, 0.9f, 1f, 0.95f);
        static readonly Color ShelterSlot = new Color(0.9f, 0.33f, 0.78f, 0.95f);

        /// <summary>
        /// Carried in a bench row's Tag. Kind is 0 for a saved layout, 1 for a quick slot, 2 for
        /// the autosave, 3 for a shipped vale and 4 for a parent file; Arg holds the name, slot
        /// number or deed key.
        /// </summary>
        sealed class HabOpen
        {
            public int Kind;
            public string Arg = "";
        }
        /// <summary>
        /// The gesture in progress between a press and its release; None while no button is held.
        /// </summary>
        enum Gest { None, ObjDown, Move, EmptyDown, Orbit, Pan, Marquee, DrawDown }
    }
}
