using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Buddies.Body.Kit;
using Buddies.Data.Market;
using UnityEngine;

namespace Buddies.Lab
{
    /// <summary>
    /// The SHIP IT station: one page, four steps, and a traffic light at each,
    /// so that knowing where a change is going takes one glance. This file is
    /// the OBSERVER half: every couple of seconds it reads the files and the
    /// build outcomes and builds a <see cref="ShipSnap"/> that the dashboard
    /// draws. Nothing here changes the machine's state.
    /// </summary>
    internal static class LabShip
    {
        private static ShipSnap _snap = new ShipSnap();
        private static float _nextAt;

        /// <summary>The latest reading, for the dashboard and the status.</summary>
        internal static ShipSnap Snap { get { return _snap; } }

        /// <summary>Take a fresh reading soon (after a save, a build, or a pick).</summary>
        internal static void Dirty() { _nextAt = 0f; }

        // ----- the bake book (observer) --------------------------------------
        //
        // Every bake reported through LabDisk.Baked is written to bakes.json in
        // the lab folder.

        private static List<BakeEntry> _bakes;
        private static bool _hooked;

        internal static void Init()
        {
            // Hooking twice would be harmless for the delegate, but the flag keeps Init a one-time
            // step however often it is called.
            if (_hooked) return;
            _hooked = true;
            LabDisk.Baked = NoteBake;
        }

        private static string BakesPath { get { return Path.Combine(LabPaths.Lab, "bakes.json"); } }

        private static void EnsureBakes()
        {
            if (_bakes != null) return;
            string warn;
            // Loaded once and kept in memory; a warning means the file was unreadable and the book
            // starts empty.
            _bakes = BakeBook.Load(BakesPath, out warn);
            if (warn != null) Debug.LogWarning("[LAB] ship it: " + warn + " -- the lab starts a new bakes.json");
        }

        internal static void NoteBake(string kind, string name)
        {
            try
            {
                EnsureBakes();
                // The time is written with the invariant culture so the file reads the same on any
                // machine locale.
                _bakes.Add(new BakeEntry
                {
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Kind = kind ?? "",
                    Name = name ?? ""
                });
                // the book tells WHERE the loop is; a long one goes stale, so bound it
                if (_bakes.Count > 200) _bakes.RemoveRange(0, _bakes.Count - 200);
                string warn;
                if (!BakeBook.Save(BakesPath, _bakes, out warn)) Debug.LogWarning("[LAB] ship it: " + warn);
            }
            catch (Exception e)
            {
                // Any failure while recording is only logged, so a bake itself is never undone by
                // its bookkeeping.
                Debug.LogWarning("[LAB] ship it: the bake was not counted: " + LabText.Ascii(e.Message));
            }
            // Runs even when recording failed, so the lights catch up with the bake right away.
            Dirty();
        }

        // ----- the tick -------------------------------------------------------

        internal static void Tick(StyleLabApp app)
        {
            float now = Time.unscaledTime;
            if (now < _nextAt || app == null) return;
            // The next reading is due two seconds on; Dirty sets this back to zero so the next
            // tick reads at once.
            _nextAt = now + 2.0f;
            // A failed reading keeps the previous snapshot, so the dashboard never draws a
            // half-built one.
            try { _snap = Make(app); }
            catch (Exception e) { Debug.LogWarning("[LAB] ship it: " + LabText.Ascii(e.Message)); }
        }

        private static ShipSnap Make(StyleLabApp app)
        {
            ShipFacts f = new ShipFacts();
            ShipSnap s = new ShipSnap();
            List<string> catWarn = new List<string>();
            Catalogue catalogue = null;
            // A catalogue that cannot be read leaves it null; the in-game checks then report not
            // in the game rather than throwing.
            try { catalogue = LabPublish.Read(catWarn); }
            catch { }

            // ---------- the current station ----------
            IBench b = app.CurrentBench;
            if (b != null)
            {
                string kind = b.BenchKind;
                f.HasKind = true;
                f.KindTitle = b.BenchTitle;
                f.Name = b.BenchName ?? "";
                f.Unsaved = b.BenchUnsaved;
                // When the work was SAVED: answers "did that save?" without
                // opening a single light.
                if (f.Name.Length > 0 && LabTrash.Has(kind))
                {
                    try
                    {
                        string wf = LabTrash.WorkingFile(kind, f.Name);
                        if (File.Exists(wf)) f.SavedAt = File.GetLastWriteTime(wf);
                    }
                    catch { }
                }
                f.BakeVerb = b.BakeVerb ?? "";
                f.BakeWords = BakeWords(kind);
                f.InGame = InGameWords(kind, b, catalogue);
                if (f.BakeVerb.Length > 0)
                {
                    // The bake's own check, so the dashboard can never promise
                    // a bake its click will refuse. A failing check is not a
                    // bake problem -- say so.
                    try { f.BakeBlock = b.BakeBlock() ?? ""; }
                    catch (Exception e) { f.BakeBlock = "the check failed: " + LabText.Ascii(e.Message); }
                    // Already in the game: a disk kind matches the saved file's
                    // md5 against its baked entry; the other kinds look for
                    // their row in the catalogue.
                    f.BakeIsGame = IsInGame(kind, f.Name, catalogue);
                }
                s.KindTitle = f.KindTitle;
                s.Name = f.Name;
                s.BakeVerb = f.BakeVerb;
                s.HasKind = true;
                s.Kind = kind;
                s.GoLabel = "GO TO " + f.KindTitle;
                // the click asks BEFORE it acts (BakeClick): say so up front
                // (a PUBLISH names the world; the disk kinds share one word).
                s.BakeVerbArmed = "CLICK AGAIN TO " +
                    (f.BakeVerb.StartsWith("PUBLISH", StringComparison.Ordinal) ? "PUBLISH" : "BAKE");
            }

            // any other open station with unsaved work: a second place to LOSE it
            List<string> others = new List<string>();
            foreach (IBench bench in app.AllBenches())
            {
                // The current station is skipped, since its unsaved work is already shown in step
                // 1.
                if (!ReferenceEquals(bench, b) && bench.BenchUnsaved > 0) others.Add(bench.BenchTitle);
            }
            s.Others = others.Count > 0
                ? "Also unsaved in: " + string.Join(", ", others.ToArray()) + " (pick it above, then SAVE)."
                : "";
            // the station PICKER, per station kind: the dirty star is observed
            // HERE (once per tick, not during draw)
            if (app.Files != null)
            {
                // Index i of KindUnsaved lines up with LabFiles.Kinds[i]; the picker reads the
                // same index for its star.
                for (int i = 0; i < s.KindUnsaved.Length; i++)
                {
                    IBench u = app.Files.BenchOf(LabFiles.Kinds[i]);
                    s.KindUnsaved[i] = u != null && u.BenchUnsaved > 0;
                }
            }

            // ---------- the player pill ----------
            f.PillLabel = LabBuild.PillLabel;
            // An empty label is shown as a question mark so the pill is never blank.
            if (f.PillLabel.Length == 0) f.PillLabel = "?";
            f.PillApkExists = LabBuild.PlayerApkExists;
            f.PillApkAt = LabBuild.PlayerApkAt;

            BuildRecord lastOk = LabBuild.NewestRecord("player", true);
            f.LastBuildAt = lastOk != null ? lastOk.When : DateTime.MinValue;
            BuildRecord lastAny = LabBuild.NewestRecord("player", false);
            BuildJob job = LabBuild.Job;
            if (job != null)
            {
                f.BuildRunning = job.Kind == "player";    // the pill's job, not gates or an install
                f.InstallRunning = job.Kind == "install";
                // a job of ANOTHER kind (gates, an editor check) must NOT go
                // amber -- it is an honest stop, not this pill's
                f.OtherJobRunning = !f.BuildRunning && !f.InstallRunning;
                f.JobNow = LabBuild.LastLine;
            }
            // a failed build is only the current problem while it is NEWER than
            // the last apk that exists (a good build after it makes it a memory)
            if (lastAny != null && !lastAny.Ok && lastAny.When > (f.PillApkExists ? f.PillApkAt : DateTime.MinValue))
            {
                f.LastBuildBad = true;
                f.LastBuildResult = lastAny.ResultText;
            }

            // ---------- the acceptance gates ----------
            GatesState gs = LabBuild.Gates;
            // Known only when a gates state exists and carries no reason; green still needs its
            // own flag.
            f.GatesKnown = gs != null && gs.Why == null;
            f.GatesGreen = gs != null && gs.Green;
            f.GatesNote = LabBuild.GatesWords();

            // ---------- did the game learn it ----------
            // "Since" means since the game could have learned it: the PLAYER's
            // newest ok build, or -- if NEWER -- the player apk on disk.
            DateTime since = f.LastBuildAt;
            // Since is the later of the newest ok player build and the apk's write time, so an apk
            // copied in or built outside the recorded jobs still resets the count.
            if (f.PillApkExists && f.PillApkAt > since) since = f.PillApkAt;
            EnsureBakes();
            f.BakesSince = BakeBook.CountSince(_bakes, since);
            f.RecentBakes = BakeBook.Recent(_bakes, since, 3);
            // The catalogue is part of the player assets: publishing one while
            // an apk already exists does NOT change that apk. Compare the
            // NEWEST of (manifest.json, trades/catalogue.json) to the latest
            // player bake.
            DateTime stampCat = Newer(Stamp(LabPaths.Manifest), Stamp(LabPublish.CatalogueFile));
            // True when manifest.json or the catalogue was written after the player could have
            // picked it up, so the apk on disk lacks it and a rebuild is due.
            f.BakedSince = stampCat > since;
            f.CanInstall = LabBuild.CanInstall;
            f.InstallBlock = LabBuild.InstallTip;

            // ---------- is the phone on this build ----------
            string apk = LabBuild.PlayerApkPath;
            BuildRecord lastInst = LabBuild.NewestInstallOf(apk, true);
            f.InstalledAt = lastInst != null ? lastInst.When : DateTime.MinValue;
            BuildRecord lastInstBad = LabBuild.NewestInstallOf(apk, false);
            // An install failure counts only if it is newer than the last good install of this
            // same apk and not older than the apk itself; a rebuilt apk makes older failures
            // history.
            if (lastInstBad != null && !lastInstBad.Ok &&
                (lastInst == null || lastInstBad.When > lastInst.When) &&
                lastInstBad.When >= f.PillApkAt)
            {
                f.LastInstallBad = true;
                f.LastInstallResult = lastInstBad.ResultText;
            }

            // ---------- assemble the four steps ----------
            s.Steps = ShipModel.Steps(f);
            s.Next = ShipModel.Next(s.Steps);
            s.BuildBlock = LabBuild.Block(BuildKind.PlayerApk);
            s.ShipBlock = LabBuild.Block(BuildKind.ShipIt);
            s.ShipNote = s.ShipBlock != null ? "not now: " + s.ShipBlock
                : "builds the PLAYER, then puts it on the phone by itself. Plug the phone in first.";
            s.GatesBlock = LabBuild.Block(BuildKind.Gates);
            s.PreviewBlock = LabBuild.Block(BuildKind.Preview);
            s.StyleLabBlock = LabBuild.Block(BuildKind.StyleLab);
            return s;
        }

        private static DateTime Stamp(string path)
        {
            try { return File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.MinValue; }
            catch { return DateTime.MinValue; }
        }

        private static DateTime Newer(DateTime a, DateTime b) { return a > b ? a : b; }

        // ----------------------------------------------------------------------
        //
        // "Already in the game". Disk kinds: the saved preset file md5s to the
        // baked entry's md5. Other kinds: the name has a row in the catalogue.

        private static bool IsInGame(string kind, string name, Catalogue cat)
        {
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                // Disk kinds count as in the game only when the baked entry has this name and the
                // saved file's md5 equals the baked md5, so an edit after the bake shows as not
                // baked.
                if (Array.IndexOf(LabDisk.Kinds, kind) >= 0)
                {
                    BakedState bs = LabDisk.ReadBaked(kind);
                    if (bs.Entry == null || bs.Entry.name != name) return false;
                    string file = LabPaths.PresetFile(kind, name);
                    return File.Exists(file) && PresetKit.Md5Hex(File.ReadAllBytes(file)) == bs.Entry.md5;
                }
                if (cat == null) return false;
                // Layouts and themes both live as deed rows, matched by id.
                if (kind == "layout" || kind == "theme")
                {
                    foreach (DeedRow d in cat.Deeds) { if (d.Id == name) return true; }
                    return false;
                }
                if (kind == "kit")
                {
                    foreach (KitRow k in cat.Kits) { if (k.Id == name) return true; }
                    return false;
                }
            }
            catch { }
            return false;
        }

        private static string InGameWords(string kind, IBench b, Catalogue cat)
        {
            // Disk kinds describe themselves; catalogue kinds are counted here.
            if (Array.IndexOf(LabDisk.Kinds, kind) >= 0) return b.InGame ?? "";
            if (cat == null) return "";
            int deedsA = 0, deedsT = 0;
            // Deeds of any other kind are counted in neither total.
            foreach (DeedRow dr in cat.Deeds) { if (dr.Kind == "authored") deedsA++; else if (dr.Kind == "themed") deedsT++; }
            if (kind == "layout") return deedsA + " vale deed" + (deedsA == 1 ? "" : "s") + " published";
            if (kind == "theme") return deedsT + " theme deed" + (deedsT == 1 ? "" : "s") + " published";
            if (kind == "kit") return cat.Kits.Count + " kit famil" + (cat.Kits.Count == 1 ? "y" : "ies") + " baked";
            return "";
        }

        // ----------------------------------------------------------------------
        //
        // THE BAKE PIECE, PER KIND. What the bake is, and what reaches the
        // phone after it.

        internal static string BakeWords(string kind)
        {
            if (kind == "layout") return "PUBLISH AS DEED puts the vale into the game FOREVER as a deed that operators can own (a revision is a new id). It needs CHECK SCENE and the deed form: open HABITAT > CHECK.";
            if (kind == "theme") return "PUBLISH AS DEED puts the theme into the game FOREVER as a deed (every operator who gets it founds their own vale of it). It needs the eight landscapes and the deed form: open THEME > PUBLISH.";
            if (kind == "kit") return "BAKE THE KIT puts the family's GLB (the one GENERATE made) into the game FOREVER. A different look is a different id.";
            if (kind == "buddy-tune") return "BAKE copies the SAVED buddy look into the game, pinned by its md5 (manifest.json), so the next build uses it. A baked name is never rewritten: the next change is a new name.";
            if (kind == "voice") return "BAKE copies the SAVED voice into the game, pinned by its md5 (manifest.json), so the next build uses it. A baked name is never rewritten: the next change is a new name.";
            if (kind == "moves") return "BAKE copies the SAVED moves tuning into the game, pinned by its md5 (manifest.json), so the next build uses it. A baked name is never rewritten: the next change is a new name.";
            if (kind == "ui") return "BAKE copies the SAVED UI layout into the game, pinned by its md5 (manifest.json), so the next build uses it. A baked name is never rewritten: the next change is a new name.";
            if (kind == "sound") return "BAKE copies the SAVED sounds (every event's layers, the buses, the beds) into the game, pinned by its md5 (manifest.json), then SHIPS every clip the tune names into the game's Audio folder with its licence row, so the next build carries them. A baked name is never rewritten: the next change is a new name.";
            if (kind == "text") return "BAKE copies the SAVED words (your swaps, codex edits and tutorial lines) into the game, pinned by its md5 (manifest.json), so the next build shows them. A baked name is never rewritten: the next change is a new name.";
            return "";
        }

        // ----------------------------------------------------------------------
        //
        // PAINTING

        private static Texture2D[] _lampTex;

        private static Texture2D LampTex(Lamp l)
        {
            if (_lampTex == null)
            {
                // Five slots, one per Lamp value; the array is indexed by the enum's integer
                // value, so the enum must stay 0 to 4.
                _lampTex = new Texture2D[5];
                _lampTex[(int)Lamp.Off] = LabStyle.Solid(LabStyle.Mix(LabStyle.Dim2, LabStyle.Page, 0.55f));
                _lampTex[(int)Lamp.Todo] = LabStyle.Solid(LabStyle.Amber);
                _lampTex[(int)Lamp.Busy] = LabStyle.Solid(LabStyle.Teal);
                _lampTex[(int)Lamp.Done] = LabStyle.Solid(LabStyle.Green);
                _lampTex[(int)Lamp.Bad] = LabStyle.Solid(LabStyle.Red);
            }
            return _lampTex[(int)l];
        }

        private static Color LampColor(Lamp l)
        {
            switch (l)
            {
                case Lamp.Todo: return LabStyle.Amber;
                case Lamp.Busy: return LabStyle.Teal;
                case Lamp.Done: return LabStyle.Green;
                case Lamp.Bad: return LabStyle.Red;
                default: return LabStyle.Dim2;
            }
        }

        /// <summary>A lamp on a BUTTON: the button stays clickable, the light paints on its left edge.</summary>
        internal static void DrawLamp(Rect button, int step)
        {
            // Paints only during repaint so it never takes part in layout or input events.
            if (Event.current.type != EventType.Repaint) return;
            ShipStep[] steps = _snap.Steps;
            // An out-of-range step, including before the first reading, draws nothing.
            if (step < 0 || step >= steps.Length) return;
            GUI.DrawTexture(new Rect(button.x + 2, button.y + 3, 4, button.height - 6), LampTex(steps[step].Lamp));
        }

        private static GUIStyle _card, _tile;
        private static GUIStyle[] _state;

        private static void Styles()
        {
            if (_card != null) return;
            _card = new GUIStyle(GUI.skin.box);
            _card.padding = new RectOffset(10, 10, 8, 8);
            _card.margin = new RectOffset(0, 0, 4, 4);
            _card.border = new RectOffset(0, 0, 0, 0);
            _card.normal.background = LabStyle.TexDeep;
            _tile = new GUIStyle(LabStyle.Title);
            _tile.alignment = TextAnchor.MiddleCenter;
            _tile.fontSize = 28;
            _tile.normal.textColor = LabStyle.Outline;
            _state = new GUIStyle[5];
            // One style per lamp, indexed like the lamp textures, so a step's status line takes
            // its lamp's colour.
            for (int i = 0; i < 5; i++)
            {
                _state[i] = new GUIStyle(LabStyle.Head);
                _state[i].fontSize = 14;
                _state[i].wordWrap = false;
                _state[i].normal.textColor = LampColor((Lamp)i);
            }
        }

        /// <summary>SHIP IT, one screen. sel/pick is the same selected station the rest of the dashboard uses.</summary>
        internal static void Draw(StyleLabApp app, int sel, Action<int> pick)
        {
            Styles();
            ShipSnap s = _snap;
            IBench cur = app.CurrentBench;
            // the dashboard keeps painting behind a covering sheet or the log
            // sheet (an Immediate IMGUI button stays hot under them): while one
            // is showing, its buttons do nothing
            bool covered = app.Bench.Covering || LabMsg.LogOpen;

            // ============ THE HEADER ============
            GUILayout.BeginHorizontal();
            GUILayout.Label("SHIP IT", LabStyle.Title, GUILayout.Width(110), GUILayout.Height(30));
            GUILayout.Label("four steps from a tweak to your phone -- each light says where you are:  green = done,  amber = your turn,  teal = running,  red = stopped", LabStyle.Small, GUILayout.Height(30));
            GUILayout.EndHorizontal();
            GUILayout.Label(s.Next.Length > 0 ? s.Next : "reading ...", LabStyle.Value);
            if (s.Others.Length > 0) GUILayout.Label(s.Others, LabStyle.LabelOn);
            GUILayout.Label("WHAT DID YOU TWEAK?  (steps 1 and 2 act on the one you pick; a * means unsaved work)", LabStyle.Small);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < LabFiles.StationKinds && i < s.KindUnsaved.Length; i++)
            {
                // THE DIRTY STAR ON THE SELECTOR: which kinds hold unsaved
                // work, so the pick itself answers "where did I leave edits".
                // Observed in the tick and read only through the snapshot.
                if (LabGui.Pick(sel == i,
                        new GUIContent(s.KindUnsaved[i] ? LabFiles.Titles[i] + " *" : LabFiles.Titles[i],
                            "pick " + LabFiles.Titles[i] + ": the bar and steps 1 and 2 act on it"),
                        GUILayout.Height(26)))
                    pick(i);
            }
            GUILayout.FlexibleSpace();
            if (s.HasKind && s.GoLabel.Length > 0)
            {
                bool ge = GUI.enabled;
                GUI.enabled = ge && !covered;
                if (GUILayout.Button(
                    new GUIContent(s.GoLabel, "open its station: tweak more, or fill in what step 2 needs"),
                    LabStyle.Btn, GUILayout.Height(26), GUILayout.Width(220)))
                    app.GoTo(LabFiles.StationOf(s.Kind));
                GUI.enabled = ge;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4);

            ShipStep[] ss = s.Steps;
            // Fewer than four steps means no reading has been made yet; the cards index 0 to 3.
            if (ss.Length < 4) { GUILayout.Label("reading the files and the builds ...", LabStyle.Small); return; }

            bool g = GUI.enabled;

            // ============ STEP 1: SAVE ============
            Card(ss[0]);
            GUI.enabled = g && cur != null && !covered;
            if (GUILayout.Button(new GUIContent("SAVE  ctrl+S", "write onto the working name (it asks for a name when there is none)"), LabStyle.BtnPri, GUILayout.Width(150), GUILayout.Height(28)))
                app.Bench.Save(cur);
            if (GUILayout.Button(new GUIContent("SAVE AS", "save under a new name (it asks before replacing a file)"), LabStyle.Btn, GUILayout.Width(90), GUILayout.Height(28)))
                app.Bench.SaveAsPrompt(cur);
            GUI.enabled = g;
            EndCard(ss[0]);

            // ============ STEP 2: MAKE YOUR TWEAK LIVE IN THE GAME ============
            Card(ss[1]);
            // A bake takes two clicks: the first ARMS (the button then reads
            // CLICK AGAIN TO ...), the second does it. No dialog.
            bool bakeArmed = app.Bench.BakeArmed(cur);
            GUI.enabled = g && cur != null && s.BakeVerb.Length > 0 && !covered;
            if (GUILayout.Button(new GUIContent(bakeArmed ? s.BakeVerbArmed
                                                          : (s.BakeVerb.Length > 0 ? s.BakeVerb : "BAKE"),
                    "two clicks: the first says what it will do, the second does it (a bake waits while a build runs)"),
                    bakeArmed ? LabStyle.BtnWarn : LabStyle.BtnPri, GUILayout.Width(210), GUILayout.Height(28)))
                app.Bench.BakeClick(cur);
            GUI.enabled = g;
            EndCard(ss[1]);

            // ============ STEP 3: BUILD THE PLAYER APK ============
            Card(ss[2]);
            // While a player build runs, its cancel button replaces the build button; after the
            // cancel flag is set, further clicks are ignored.
            if (LabBuild.Job != null && LabBuild.Job.Kind == "player")
            {
                BuildJob rj = LabBuild.Job;
                // the label says which state the button is in; once the cancel
                // flag is up, a click does nothing more
                if (GUILayout.Button(new GUIContent(rj.CancelFlag ? "CANCELLING ..." : "CANCEL THE BUILD",
                        "stop the WHOLE build now: python first, then Unity and its children"),
                        LabStyle.BtnWarn, GUILayout.Width(210), GUILayout.Height(28)) && !rj.CancelFlag)
                    LabBuild.Cancel(app);
            }
            else
            {
                GUI.enabled = g && s.BuildBlock == null && !covered;
                if (GUILayout.Button(new GUIContent("BUILD THE PLAYER APK", s.BuildBlock ?? LabBuild.What(BuildKind.PlayerApk)),
                        LabStyle.BtnPri, GUILayout.Width(210), GUILayout.Height(28)))
                    app.Bench.Ask(LabBuild.Title(BuildKind.PlayerApk), LabBuild.What(BuildKind.PlayerApk), "START",
                        () => LabBuild.Start(app, BuildKind.PlayerApk));
                GUI.enabled = g;
            }
            EndCard(ss[2]);

            // ============ STEP 4: INSTALL ON THE PHONE ============
            Card(ss[3]);
            GUI.enabled = g && LabBuild.CanInstall && !covered;
            if (GUILayout.Button(new GUIContent("INSTALL ON THE PHONE", LabBuild.InstallTip),
                    LabStyle.BtnPri, GUILayout.Width(210), GUILayout.Height(28)))
                app.Bench.Ask("INSTALL ON THE PHONE", LabBuild.InstallWhat, "INSTALL", () => LabBuild.Install(app));
            GUI.enabled = g;
            EndCard(ss[3]);

            // ============ THE SHORTCUT: BUILD + INSTALL ============
            GUILayout.Space(2);
            GUILayout.BeginHorizontal();
            GUI.enabled = g && s.ShipBlock == null && !covered;
            if (GUILayout.Button(new GUIContent("BUILD + INSTALL   (steps 3 and 4 in one go)", s.ShipBlock ?? LabBuild.What(BuildKind.ShipIt)),
                    LabStyle.BtnPri, GUILayout.Width(380), GUILayout.Height(40)))
                app.Bench.Ask(LabBuild.Title(BuildKind.ShipIt), LabBuild.What(BuildKind.ShipIt), "START",
                    () => LabBuild.Start(app, BuildKind.ShipIt));
            GUI.enabled = g;
            GUILayout.Label(s.ShipNote, s.ShipBlock != null ? LabStyle.LabelDim : LabStyle.Small, GUILayout.Height(40));
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Opens a horizontal and a vertical group that EndCard closes; buttons drawn between them
        /// sit in the card's top row, so each Card must be paired with EndCard.
        /// </summary>
        private static void Card(ShipStep st)
        {
            GUILayout.BeginHorizontal(_card);
            // A fixed 54 by 54 tile holds the lamp colour with the step number drawn over it.
            Rect t = GUILayoutUtility.GetRect(54, 54, GUILayout.Width(54), GUILayout.Height(54));
            LabStyle.Fill(t, LampTex(st.Lamp));
            GUI.Label(t, st.NText, _tile);
            GUILayout.Space(10);
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label(st.Name, LabStyle.Head, GUILayout.Width(80), GUILayout.Height(24));
            GUILayout.Label(st.Line, _state[(int)st.Lamp], GUILayout.MinWidth(40), GUILayout.ExpandWidth(true), GUILayout.Height(24));
        }

        private static void EndCard(ShipStep st)
        {
            GUILayout.EndHorizontal();
            GUILayout.Label(st.Words, LabStyle.Help);
            // A note on a stopped step uses the highlighted label so the reason stands out.
            if (st.Note.Length > 0) GUILayout.Label(st.Note, st.Lamp == Lamp.Bad ? LabStyle.LabelOn : LabStyle.Small);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }
    }
}
