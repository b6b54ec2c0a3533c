/*
 * Runs the shared top bar of the labs and every dialog it opens, all in Unity's immediate-mode
 * OnGUI. A host calls Keys, DrawBar and then DrawOverlays each GUI pass, passing the current
 * IBench (the thing being edited). The bar's buttons become calls on that bench (save, open,
 * preview, bake) or on LabBuild and LabTrash, and each result is reported through the app's Say.
 * One Modal is held at a time: Show replaces it, and each modal button clears it before running
 * its action, so that action may open the next box. Bake and delete use a timed two-click guard:
 * the first click arms it, and a second click in time does the work.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Buddies.Lab
{
    // THE FILES BAR + THE BUILD MENU the labs share, drawn in OnGUI. EVERY
    // click goes through a bench: SAVE writes the file named in the bar,
    // two-click BAKE says what it will change and does it only on the second
    // click, PREVIEW bakes nothing.
    internal sealed class LabBench
    {
        public LabBench(StyleLabApp app)
        {
            // The app supplies the messages (Say), the adb state, the in-game line, the Files
            // station and navigation (GoTo).
            _app = app;
        }

        private readonly StyleLabApp _app;
        /// <summary>
        /// The one open dialog, or null when none is up. Show overwrites it, so a later box simply
        /// replaces an earlier one.
        /// </summary>
        private Modal _modal;
        private bool _buildMenu;
        private Vector2 _listScroll;
        private Rect _buildBtn;                          // the "BUILD v" button's
        /// <summary>
        /// Together these two fields form the bake guard. The first bake click stores the bench and
        /// a deadline in unscaled seconds. A later click counts as the second one only if it comes
        /// for that same bench object before the deadline.
        /// </summary>
        private IBench _armedFor;                        // rect, for the menu to
        private float _armedUntil;                       // sit beside it

        public const float H = 54f;

        // Anything covering the screen: a modal box or the build menu.
        public bool Covering => _modal != null || _buildMenu;

        // The keys for the box up top: ESC closes whatever covers the screen
        // (the build menu too), ENTER means the FIRST button; ctrl+S saves.
        public void Keys(IBench b)
        {
            // Only KeyDown events matter here. While a modal is up, no key reaches the bar or the
            // build menu, because every branch that sees a modal returns.
            var e = Event.current;
            if (e.type != EventType.KeyDown) return;
            if (_modal != null)
            {
                // ESC goes through Close with cancel set, so a modal's Cancel action runs if it
                // has one.
                if (e.keyCode == KeyCode.Escape) { Close(cancel: true); e.Use(); return; }
                if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                    && _modal.Buttons.Count > 0)
                {
                    // ENTER acts like a click on the first button. The modal is cleared BEFORE the
                    // action runs, because actions such as SaveAs may Show a new box. Clearing it
                    // afterwards would wipe out that new box.
                    var go = _modal.Buttons[0].Value;
                    _modal = null;
                    // Keyboard focus is dropped from the box's text field before the action runs,
                    // the same as a mouse click on a button does.
                    GUIUtility.keyboardControl = 0;
                    go();
                    e.Use();
                }
                return;
            }
            if (_buildMenu && e.keyCode == KeyCode.Escape) { _buildMenu = false; e.Use(); return; }
            // Command is accepted alongside ctrl for Mac keyboards. With alt held the shortcut is
            // ignored, and with no bench there is nothing to save.
            if ((e.control || e.command) && !e.alt && e.keyCode == KeyCode.S && b != null)
            {
                GUIUtility.keyboardControl = 0;
                Save(b);
                e.Use();
            }
        }

        // THE FIRST BOX: what you are working on. Four steps, read in order:
        // SAVE writes the file behind the name; BAKE (two clicks) changes what
        // the game ships -- with the phone preview on, PREVIEW ON PHONE tries
        // it on the device and bakes nothing; BUILD lists the builds (v);
        // INSTALL puts the last one on the phone.
        public void DrawBar(Rect r, IBench b)
        {
            // Drawn left to right with a running x. Each button's width plus a small gap moves x
            // on, so widening a button means widening its step too. The whole bar follows one
            // pattern: set GUI.enabled, draw the button, then light that step's lamp (0 SAVE, 1
            // BAKE, 2 BUILD, 3 INSTALL).
            LabStyle.Fill(r, LabStyle.TexDeep);
            LabStyle.Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), LabStyle.TexLine);
            float x = r.x + 10f;
            float y = r.y + 7f;
            float h = r.height - 14f;
            string what = b != null ? b.BenchTitle : "FILES & BUILD";
            // An empty bench name reads "(not saved yet)". With no bench at all, the title falls
            // back to "FILES & BUILD" and the name to nothing.
            string named = b != null
                ? (b.BenchName.Length > 0 ? "'" + b.BenchName + "'" : "(not saved yet)")
                : "";
            int unsaved = b != null ? b.BenchUnsaved : 0;
            GUI.Label(new Rect(x, y - 2f, 240f, 14f), "WORKING ON", LabStyle.Small);
            GUI.Label(new Rect(x, y + 12f, 260f, 22f),
                new GUIContent(what + "  " + named,
                    b != null ? "the " + b.BenchKind + " file SAVE writes onto" : ""),
                LabStyle.Value);
            // Shows a count only when it is above one: 1 reads "UNSAVED", 3 reads "3 UNSAVED".
            if (unsaved > 0)
                GUI.Label(new Rect(x + 150f, y - 3f, 110f, 16f),
                    new GUIContent(unsaved == 1 ? "UNSAVED" : unsaved + " UNSAVED",
                        "changes not saved yet -- SAVE (ctrl+S) keeps them"),
                    LabStyle.LabelOn);

            x += 270f;
            // Every bar button goes dead while a modal or the build menu covers the screen, so a
            // click cannot start a second flow under a box.
            GUI.enabled = b != null && !Covering;
            var saveR = new Rect(x, y, 128f, h);
            if (GUI.Button(saveR, new GUIContent("1  SAVE  ctrl+S",
                    b != null && b.BenchName.Length > 0
                        ? "step 1: write onto '" + b.BenchName + "'"
                        : "step 1: save it under a name"), LabStyle.BtnPri))
                Save(b);
            LabShip.DrawLamp(saveR, 0);
            x += 132f;
            if (GUI.Button(new Rect(x, y, 84f, h),
                    new GUIContent("SAVE AS", "save under a new name (it asks before replacing a file)"), LabStyle.Btn))
                AskName(b, b != null ? b.BenchName : "");
            x += 88f;
            if (GUI.Button(new Rect(x, y, 70f, h),
                    new GUIContent("OPEN", "your saves, the baked one, the autosave, the shipped ones, any file"), LabStyle.Btn))
                Open(b);
            x += 82f;

            Sep(x - 6f, r);
            if (LabDev.PhonePreview)
            {
                var pv = b != null ? b.PreviewVerb : null;
                // The preview is also off while adb is busy, and for a bench whose PreviewVerb is
                // null.
                GUI.enabled = b != null && pv != null && !Covering && !_app.Adb.Busy;
                if (GUI.Button(new Rect(x, y, 150f, h),
                        new GUIContent(pv ?? "PREVIEW ON PHONE", pv == null
                            ? "this kind has no phone preview"
                            : "try it on the phone over USB (a DEV build) -- nothing is baked"), LabStyle.Btn))
                    Preview(b);
                x += 154f;
            }
            var verb = b != null ? b.BakeVerb : null;
            // Uses the same test as BakeArmed. The label switches to "CLICK AGAIN TO ..." and the
            // warning style only for the bench that was armed, and only until its deadline passes.
            bool armedNow = b != null && ReferenceEquals(_armedFor, b) && Time.unscaledTime < _armedUntil;
            GUI.enabled = b != null && verb != null && !Covering;
            var bakeR = new Rect(x, y, 178f, h);
            if (GUI.Button(bakeR, new GUIContent("2  " + (!armedNow ? (verb ?? "BAKE FOR THE APK")
                        : "CLICK AGAIN TO " + Short(verb)),
                    verb == null ? "this kind is not baked" :
                        "step 2: two clicks -- the first says what it will do, the second does it"),
                armedNow ? LabStyle.BtnWarn : LabStyle.Btn))
                BakeClick(b);
            LabShip.DrawLamp(bakeR, 1);
            x += 190f;

            Sep(x - 6f, r);
            // BUILD stays clickable while its own menu is open, so a second click on it can close
            // the menu. A modal still disables it.
            GUI.enabled = !Covering || _buildMenu;
            // The rect is kept in a field so that DrawBuildMenu can place the menu under this
            // button and ignore clicks that land on it.
            _buildBtn = new Rect(x, y, 104f, h);
            if (GUI.Button(_buildBtn, new GUIContent((LabBuild.Running ? "BUILDING" : "3  BUILD  v"),
                    "step 3: the PLAYER APK (BUILD + INSTALL does 3 and 4 in one go), PREVIEW (PC), STYLE LAB"),
                    LabBuild.Running || _buildMenu ? LabStyle.BtnOn : LabStyle.BtnPri))
                _buildMenu = !_buildMenu;
            LabShip.DrawLamp(_buildBtn, 2);
            x += 108f;
            // INSTALL needs both a clear screen and LabBuild.CanInstall. Clicking it only asks
            // first, through AskInstall.
            GUI.enabled = !Covering && LabBuild.CanInstall;
            var insR = new Rect(x, y, 100f, h);
            if (GUI.Button(insR, new GUIContent("4  INSTALL", LabBuild.InstallTip), LabStyle.Btn))
                AskInstall();
            LabShip.DrawLamp(insR, 3);
            x += 112f;

            // THE TWO LINES ON THE RIGHT: "IN THE GAME" is what the next APK
            // ships, per kind; "LAST BUILD" is the last build the lab knows
            // of, fine or failed.
            GUI.enabled = true;
            // The two line styles are built once, on the first draw, and then kept in static
            // fields, so all benches share them. Word wrap is off and clipping is on, so a long
            // line is cut at the rect's edge instead of growing the bar.
            if (_line == null)
            {
                _line = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Clip };
                _lineWarn = new GUIStyle(_line);
                _lineWarn.normal.textColor = LabStyle.Amber;
            }
            // The width runs from the current x to 8 px short of the bar's right edge. The second
            // line sits 20 px lower and turns amber when the last build failed.
            var lr = new Rect(x, y - 2f, r.xMax - x - 8f, 18f);
            GUI.Label(lr,
                new GUIContent("IN THE GAME:  " + _app.InGameLine,
                    "what the next APK ships, per kind: " + _app.InGameLine), _line);
            lr.y += 20f;
            GUI.Label(lr,
                new GUIContent("LAST BUILD:  " + LabBuild.LastLine,
                    "the last build the lab knows of (FILES & BUILD has its log)"),
                LabBuild.LastFailed ? _lineWarn : _line);
        }

        /// <summary>
        /// Draws a 1 px vertical divider that stays 9 px inside the bar at the top and at the
        /// bottom.
        /// </summary>
        private static void Sep(float x, Rect r)
            => LabStyle.Fill(new Rect(x, r.y + 9f, 1f, r.height - 18f), LabStyle.TexLine);

        // A verb for a tight button ("PUBLISH A TEST DEED..." -> "PUBLISH").
        private static string Short(string verb)
            => string.IsNullOrEmpty(verb) ? "BAKE" :
               (verb.StartsWith("PUBLISH", StringComparison.Ordinal) ? "PUBLISH" : "BAKE");
        private static GUIStyle _line, _lineWarn;

        // The build menu and the modal box, drawn last so they sit on top.
        public void DrawOverlays(Rect screen, IBench b)
        {
            // The menu is drawn before the modal, so the modal lies on top. While the modal is up,
            // its event swallowing also keeps clicks from reaching the menu.
            if (_buildMenu) DrawBuildMenu(screen);
            if (_modal != null) DrawModal(screen);
        }

        // ---- SAVE ---------------------------------------------------------

        public void Save(IBench b)
        {
            // Three outcomes are possible. An unnamed bench goes to the name prompt. A save that
            // works reports Done. A save that fails reports the refusal.
            if (b == null) return;
            if (b.BenchName.Length == 0)
            {
                AskName(b, "");
                return;
            }
            if (b.BenchSave(out var msg)) { _app.Say(msg, MsgKind.Done); return; }
            _app.Say(msg, MsgKind.Refused);
            // THE SHIPPED ONES cannot be written over: hand the user the place
            // where the save WOULD work (a new name) instead of a dead end.
            if (msg != null &&
                msg.IndexOf("baked", StringComparison.OrdinalIgnoreCase) >= 0)
                AskName(b, FreeName(b, b.BenchName));
        }

        // A name in `kind` that no file holds yet: "name-2", "name-3"...
        private static string FreeName(IBench b, string from)
        {
            // The name is cleaned first. If nothing is left, the bench's kind becomes the base.
            // For "look", the candidates run "look-2", "look-3", ... up to "look-99", and the
            // first one BenchExists says is free wins.
            var clean = LabDisk.Clean(from ?? "");
            if (clean.Length == 0) clean = b.BenchKind;
            for (int i = 2; i < 100; i++)
            {
                var cand = clean + "-" + i;
                // A candidate longer than 48 characters is skipped, since the name prompt allows
                // up to 48. Only long bases are affected, because the suffix is just a few
                // characters.
                if (cand.Length > 48) continue;
                if (!b.BenchExists(cand)) return cand;
            }
            // When every candidate is taken or too long, the cleaned base itself comes back
            // unchanged.
            return clean;
        }

        public void SaveAsPrompt(IBench b) => AskName(b, b != null ? b.BenchName : "");

        private void AskName(IBench b, string start)
        {
            if (b == null) return;
            var m = new Modal
            {
                Title = "SAVE " + b.BenchTitle + " AS",
                Body = "a name: a-z, 0-9 and '-' (up to 48). The name goes inside the file.",
                HasField = true,
                Field = start ?? "",
                FieldHint = "name",
            };
            // The lambda reads m.Field at click time, not at build time. DrawModal writes each
            // keystroke into m.Field, so SAVE gets what was typed.
            m.Buttons.Add(new KeyValuePair<string, Action>("SAVE", () => SaveAs(b, m.Field, false)));
            m.Buttons.Add(new KeyValuePair<string, Action>("CANCEL", () => { }));
            Show(m);
        }

        private void SaveAs(IBench b, string typed, bool replace)
        {
            // Typed text is cleaned before any check. The replace check, the save and any later
            // prompt all use the cleaned name.
            var name = LabDisk.Clean(typed);
            if (name.Length == 0)
            {
                _app.Say("NOT SAVED: type a name (a-z, 0-9, '-')", MsgKind.Refused);
                // An empty cleaned name reopens the prompt holding the raw text, so the user can
                // see and fix what they typed.
                AskName(b, typed);
                return;
            }
            // Only a DIFFERENT existing file needs confirming. Saving under the bench's own
            // current name is an ordinary overwrite.
            if (!replace && name != b.BenchName && b.BenchExists(name))
            {
                var warn = new Modal
                {
                    Title = "REPLACE '" + name + "'?",
                    Body = "A " + b.BenchKind + " file named '" + name
                        + "' exists. Replace it with what the lab holds now?",
                };
                // REPLACE IT calls this method again with replace set, which skips this check.
                // CANCEL goes back to the name prompt holding the cleaned name.
                warn.Buttons.Add(new KeyValuePair<string, Action>(
                    "REPLACE IT", () => SaveAs(b, name, true)));
                warn.Buttons.Add(new KeyValuePair<string, Action>(
                    "CANCEL", () => AskName(b, name)));
                Show(warn);
                return;
            }
            // The replace flag also goes out as true when the name is the bench's own. Without
            // that, writing onto its own file would look like a clash.
            if (b.BenchSaveAs(name, replace || name == b.BenchName, out var msg))
                _app.Say(msg, MsgKind.Done);
            else
            {
                _app.Say(msg, MsgKind.Refused);
                if (msg != null &&
                    msg.IndexOf("baked", StringComparison.OrdinalIgnoreCase) >= 0)
                    AskName(b, FreeName(b, name));
            }
        }

        // A box that already has its typed name (a save flow names the file from
        // what was typed): SAVE it as exactly that, asking before it replaces.
        public void SaveAsTyped(IBench b, string typed)
        {
            if (b == null) return;
            // A null text becomes "" and then fails the empty-name check, which reopens the
            // prompt.
            SaveAs(b, typed ?? "", false);
        }

        // ---- OPEN ---------------------------------------------------------

        public void Open(IBench b)
        {
            if (b == null) return;
            // Unsaved changes divert through AskUnsaved. The picker opens after the user saves or
            // discards, and never after CANCEL.
            if (b.BenchUnsaved > 0)
            {
                AskUnsaved(b, () => Picker(b));
                return;
            }
            Picker(b);
        }

        public void AskUnsaved(IBench b, Action then, string body = null)
        {
            var m = new Modal
            {
                Title = "UNSAVED " + b.BenchTitle,
                Body = body ?? b.BenchTitle + (b.BenchName.Length > 0 ? " '" + b.BenchName + "'" : "")
                    + " has unsaved changes. Save them first?",
            };
            m.Buttons.Add(new KeyValuePair<string, Action>(
                b.BenchName.Length > 0 ? "SAVE, THEN GO ON" : "SAVE AS ...", () =>
                {
                    // With no name, the first button only opens the name prompt, and `then` is NOT
                    // run, so the flow stops there. A failed save also stops it. `then` runs only
                    // after a save that worked.
                    if (b.BenchName.Length == 0) { AskName(b, ""); return; }
                    if (b.BenchSave(out var msg)) { _app.Say(msg, MsgKind.Done); then(); }
                    else _app.Say(msg, MsgKind.Refused);
                }));
            // DISCARD runs `then` directly. Nothing here resets the bench; what happens to the
            // unsaved state is up to the action itself.
            m.Buttons.Add(new KeyValuePair<string, Action>("DISCARD THEM", then));
            m.Buttons.Add(new KeyValuePair<string, Action>("CANCEL", () => { }));
            Show(m);
        }

        private void Picker(IBench b, string notice = "")
        {
            var files = new List<BenchFile>();
            // If listing throws, the user gets a message and no box opens.
            try { b.BenchList(files); }
            catch (Exception e)
            {
                _app.Say("OPEN: the list failed: " + e.Message, MsgKind.Refused);
                return;
            }
            var body = "pick one, then OPEN -- or type a path below (any " + b.BenchKind
                + " file).  DELETE moves one of YOUR saves to the trash.";
            var m = new Modal
            {
                Title = "OPEN " + b.BenchTitle,
                Body = body,
                HasList = true,
                Files = files,
                HasField = true,
                Field = "",
                FieldHint = "a path (optional)",
                Bench = b,
                Notice = notice ?? "",
            };
            // A typed path wins over a picked row. The path is trimmed, and surrounding quotes are
            // removed so a pasted "C:\a b.txt" opens as C:\a b.txt.
            m.Buttons.Add(new KeyValuePair<string, Action>("OPEN", () =>
            {
                string msg;
                bool ok;
                if (m.Field.Trim().Length > 0) ok = b.BenchOpenPath(m.Field.Trim().Trim('"'), out msg);
                else if (m.Picked >= 0 && m.Picked < files.Count) ok = b.BenchOpen(files[m.Picked], out msg);
                else { _app.Say("OPEN: pick a file first (or type a path)", MsgKind.Warn); Picker(b); return; }
                _app.Say(msg, ok ? MsgKind.Done : MsgKind.Refused);
                // Called after every open attempt, whether it worked or was refused.
                LabGui.ForgetEdits();
            }));
            m.Buttons.Add(new KeyValuePair<string, Action>("CANCEL", () => { }));
            Show(m);
        }

        // ---- PREVIEW (nothing baked) ---------------------------------------

        private void Preview(IBench b)
        {
            bool ok = b.BenchPreview(out var msg);
            // An empty message means the bench had nothing to say, so nothing is shown.
            if (!string.IsNullOrEmpty(msg))
                _app.Say(msg, ok ? MsgKind.Info : MsgKind.Refused);
        }

        // ---- BAKE: two clicks, the first says what it will do --------------

        public bool BakeArmed(IBench b)
            => b != null && ReferenceEquals(_armedFor, b) && Time.unscaledTime < _armedUntil;

        public void BakeClick(IBench b)
        {
            // This guards the calls that come from outside the bar too: a null bench or one with
            // no bake verb is ignored.
            if (b == null || b.BakeVerb == null) return;
            // A running build is refused before the guard is looked at. An armed guard stays armed
            // through the refusal, so a later click can still use it while its time lasts.
            if (LabBuild.Running || LabBuild.EditorBusy)
            {
                _app.Say(b.BakeVerb + " REFUSED: a build (a Unity Editor) is running -- a bake now could ship a pin mismatch; wait for it to end",
                    MsgKind.Refused);
                return;
            }
            // The first click, or a click after the window ran out. BakeBlock is checked only
            // here, when arming. The second click, within 8 s, does not check it again.
            if (!(ReferenceEquals(_armedFor, b) && Time.unscaledTime < _armedUntil))
            {
                var why = b.BakeBlock();
                if (why != null) { _app.Say(b.BakeVerb + " REFUSED: " + why, MsgKind.Refused); return; }
                _armedFor = b;
                // Clicking at t = 100 s arms the guard until 108 s. A click at 105 s bakes. A
                // click at 109 s counts as a new first click and arms again.
                _armedUntil = Time.unscaledTime + 8f;
                _app.Say("CLICK AGAIN within 8 s: " + b.BakeWhat(), MsgKind.Warn);
                return;
            }
            // The guard is disarmed before the bake runs, so a third click starts over from the
            // first step.
            _armedFor = null;
            bool ok = b.BenchBake(out var msg);
            _app.Say(msg, ok ? MsgKind.Done : MsgKind.Refused);
        }

        // ---- INSTALL (asked, never automatic) ------------------------------

        private void AskInstall()
        {
            // The body text comes from LabBuild.InstallWhat. Nothing is installed until INSTALL is
            // pressed in this box.
            var m = new Modal { Title = "INSTALL ON THE PHONE", Body = LabBuild.InstallWhat };
            m.Buttons.Add(new KeyValuePair<string, Action>("INSTALL", () => LabBuild.Install(_app)));
            m.Buttons.Add(new KeyValuePair<string, Action>("CANCEL", () => { }));
            Show(m);
        }

        // ---- BUILD --------------------------------------------------------

        private static readonly BuildKind[]
            MenuItems = { BuildKind.ShipIt, BuildKind.PlayerApk, BuildKind.Preview, BuildKind.StyleLab },
            MenuItemsDev = { BuildKind.ShipIt, BuildKind.PlayerApk, BuildKind.DevApk,
                             BuildKind.Preview, BuildKind.StyleLab };

        private void AskBuild(BuildKind k)
        {
            // The menu closes first. Block is then checked again for the chosen kind, so a refusal
            // shows as a message instead of a box.
            _buildMenu = false;
            var why = LabBuild.Block(k);
            if (why != null) { _app.Say("BUILD REFUSED: " + why, MsgKind.Refused); return; }
            var m = new Modal { Title = LabBuild.Title(k), Body = LabBuild.What(k) };
            m.Buttons.Add(new KeyValuePair<string, Action>("START",
                () => { LabBuild.Start(_app, k); _app.GoTo(StyleLabApp.Station.Files); }));
            m.Buttons.Add(new KeyValuePair<string, Action>("CANCEL", () => { }));
            Show(m);
        }

        // ---- QUIT ---------------------------------------------------------

        public void AskQuit(List<IBench> unsaved, Action quit)
        {
            // One line per unsaved bench. A bench with no name is marked as kept only by its
            // autosave, since SAVE, THEN QUIT cannot write it.
            var names = new StringBuilder("Unsaved:\n");
            foreach (var b in unsaved)
                names.Append("  - ").Append(b.BenchTitle)
                    .Append(b.BenchName.Length > 0 ? " '" + b.BenchName + "'"
                        : " (no name yet -- its autosave keeps it)")
                    .Append('\n');
            var m = new Modal { Title = "QUIT THE STYLE LAB?", Body = names.ToString() };
            m.Buttons.Add(new KeyValuePair<string, Action>("SAVE, THEN QUIT", () =>
            {
                // Saves go in list order, and benches with no name are skipped. The first failure
                // reports itself and cancels the quit, but the saves that already worked stay
                // written.
                foreach (var b in unsaved)
                    if (b.BenchName.Length > 0)
                        if (!b.BenchSave(out var msg)) { _app.Say(msg, MsgKind.Refused); return; }
                quit();
            }));
            m.Buttons.Add(new KeyValuePair<string, Action>("QUIT (AUTOSAVES KEEP IT)", quit));
            m.Buttons.Add(new KeyValuePair<string, Action>("CANCEL", () => { }));
            Show(m);
        }

        /// <summary>
        /// A plain yes/cancel box for callers outside this class. The yes action becomes the first
        /// button, so ENTER picks it.
        /// </summary>
        public void Ask(string title, string body, string yes, Action onYes)
        {
            var m = new Modal { Title = title, Body = body };
            m.Buttons.Add(new KeyValuePair<string, Action>(yes, onYes));
            m.Buttons.Add(new KeyValuePair<string, Action>("CANCEL", () => { }));
            Show(m);
        }

        // ---- DELETE (to the trash) -----------------------------------------

        private string _delKey;
        /// <summary>
        /// The delete guard is keyed by "kind|name", so arming a delete on one file never arms it
        /// on another, even one of a different kind with the same name.
        /// </summary>
        private float _delUntil;

        // A lab's delete button: TWO taps, the first says what goes and where
        // the file lands. A GUILayout button: call it inside a layout area.
        public bool DeleteArmed(string kind, string name)
            => _delKey != null && _delKey == kind + "|" + name && Time.unscaledTime < _delUntil;

        public void DeleteButton(IBench b, string kind, string name)
        {
            // Each call is a GUILayout button. Once armed it widens from 76 to 300 px to hold the
            // name, cut to 26 characters.
            var armed = DeleteArmed(kind, name);
            if (GUILayout.Button(new GUIContent(
                    armed ? "TAP AGAIN TO DELETE " + Cut(name, 26) : "DELETE",
                    armed ? "second tap: moves '" + name + "' to StyleLab\\trash"
                          : "move '" + name + "' to StyleLab\\trash (two taps; a baked look and a published deed or kit stay)"),
                armed ? LabStyle.BtnWarn : LabStyle.Btn,
                GUILayout.Width(armed ? 300f : 76f), GUILayout.Height(22f)))
                DeleteTap(b, kind, name, null, out _);
        }

        // One tap of the delete guard, returning the notice it said. `bad`
        // says whether the line is a refusal.
        private string DeleteTap(IBench b, string kind, string name, Action done, out bool bad)
        {
            bad = false;
            // A second tap within the window clears the key and goes ahead. The returned notice is
            // "" because Delete reports its own result.
            if (DeleteArmed(kind, name))
            {
                _delKey = null;
                Delete(b, kind, name, done);
                return "";
            }
            // A refusal is checked on the FIRST tap and clears any armed key. `bad` marks the
            // returned line as a refusal, so the picker shows it in the warning style.
            var why = LabTrash.Refusal(kind, name);
            if (why != null)
            {
                _delKey = null;
                bad = true;
                var refused = "DELETE REFUSED: " + why;
                _app.Say(refused, MsgKind.Refused);
                return refused;
            }
            _delKey = kind + "|" + name;
            // The window is 6 s, counted in unscaled time like the bake guard.
            _delUntil = Time.unscaledTime + 6f;
            var what = "TAP AGAIN within 6 s to DELETE " + kind + " '" + name + "': its file is MOVED to StyleLab\\trash\\" + kind +
                       "\\ (an undo by hand) -- nothing in the game changes.";
            _app.Say(what, MsgKind.Warn);
            return what;
        }

        // The move itself (the trash re-checks). An open file with unsaved
        // changes asks first; the lab keeps what is on screen.
        public void Delete(IBench b, string kind, string name, Action done = null)
        {
            // LabTrash checks the refusal again, because things may have changed since the first
            // tap. `done` runs on a refusal too, so a caller waiting on it (the picker) still
            // continues.
            var why = LabTrash.Refusal(kind, name);
            if (why != null) { _app.Say("DELETE REFUSED: " + why, MsgKind.Refused); done?.Invoke(); return; }
            Action go = () => DeleteNow(b, kind, name, done);
            // Only the open file with unsaved edits needs the question. Its save, discard and
            // cancel buttons decide whether, and when, the move happens.
            if (DeleteNeedsAsk(b, name))
            {
                AskUnsaved(b, go, b.BenchTitle + " '" + name + "' is OPEN and has unsaved changes. DELETE moves its file to the trash; the lab keeps what is on screen, with no name (SAVE AS keeps it). Save the changes into the file first, so the trash copy has them?");
                return;
            }
            go();
        }

        // Delete asks ONLY when the OPEN file itself has unsaved changes.
        internal static bool DeleteNeedsAsk(IBench b, string name)
            => b != null && !string.IsNullOrEmpty(name) && b.BenchName == name && b.BenchUnsaved > 0;

        private void DeleteNow(IBench b, string kind, string name, Action done)
        {
            // On success the bench is told its file went away. Listeners are updated through the
            // Files station's Changed and LabShip.Dirty.
            var ok = LabTrash.Delete(kind, name, out var msg);
            _app.Say(msg, ok ? MsgKind.Done : MsgKind.Refused);
            if (ok)
            {
                if (b != null)
                {
                    // A throw from the bench's own cleanup is logged as a warning and not passed
                    // on, so the refresh calls after it still run.
                    try { b.BenchDeleted(name); } catch (Exception e) { Debug.LogWarning("[LAB] after the delete: " + LabText.Ascii(e.Message)); }
                }
                if (_app.Files != null) _app.Files.Changed();
                LabShip.Dirty();
            }
            // `done` and the relayout run whether the move worked or not.
            done?.Invoke();
            LabGui.Relayout();
        }

        private static string Cut(string s, int n)
        {
            // A null string counts as empty. With n = 26, a 30-character name becomes its first 24
            // characters plus "..", 26 in all. Callers pass 26 and 30.
            s = s ?? "";
            return s.Length > n ? s.Substring(0, n - 2) + ".." : s;
        }

        // ---- drawing ------------------------------------------------------

        private void Show(Modal m)
        {
            // Opening a box resets the list scroll, drops keyboard focus and asks for a new
            // layout, so the new box starts clean.
            _modal = m;
            _listScroll = Vector2.zero;
            GUIUtility.keyboardControl = 0;
            LabGui.Relayout();
        }

        private void Close(bool cancel)
        {
            // The modal is cleared before Cancel runs, so Cancel may open another box that stays
            // up.
            var m = _modal;
            _modal = null;
            if (cancel && m != null && m.Cancel != null) m.Cancel();
        }

        private void DrawBuildMenu(Rect screen)
        {
            var items = LabDev.PhonePreview ? MenuItemsDev : MenuItems;
            float w = 520f, rowH = 40f;
            // The menu is 520 px wide. Its left edge follows the BUILD button but is pulled left
            // so the menu ends at least 8 px inside the screen. Its height is 40 px per row plus
            // 12, so 172 px for 4 items and 212 px for 5.
            var r = new Rect(Mathf.Min(_buildBtn.x, screen.xMax - w - 8f), _buildBtn.yMax + 4f,
                             w, rowH * items.Length + 12f);
            var e = Event.current;
            // A click OUTSIDE the menu (and off its button) closes it and is
            // used up.
            if (e.type == EventType.MouseDown && !r.Contains(e.mousePosition) &&
                !_buildBtn.Contains(e.mousePosition))
            {
                _buildMenu = false;
                e.Use();
                return;
            }
            LabStyle.Fill(r, LabStyle.TexBar);
            LabStyle.Fill(new Rect(r.x, r.y, r.width, 2f), LabStyle.TexOk);
            for (int i = 0; i < items.Length; i++)
            {
                var k = items[i];
                var row = new Rect(r.x + 6f, r.y + 6f + i * rowH, r.width - 12f, rowH - 4f);
                // A blocked kind gets a dead button, and its reason shows in dim text where the
                // blurb would go. GUI.enabled is turned back on before each label so the text
                // stays readable.
                var why = LabBuild.Block(k);
                GUI.enabled = why == null;
                if (GUI.Button(new Rect(row.x, row.y, 160f, row.height), new GUIContent(LabBuild.Title(k), why ?? LabBuild.What(k)),
                    k == BuildKind.ShipIt ? LabStyle.BtnPri : LabStyle.Btn)) AskBuild(k);
                GUI.enabled = true;
                GUI.Label(new Rect(row.x + 168f, row.y, row.width - 168f, row.height),
                    why ?? LabBuild.Blurb(k), why != null ? LabStyle.LabelDim : LabStyle.Small);
            }
        }

        // THE BOX. While it is up EVERYTHING underneath stops taking clicks --
        // swallowed right here.
        private void DrawModal(Rect screen)
        {
            var m = _modal;
            // The shade covers the whole screen under the box.
            LabStyle.Fill(screen, LabStyle.TexShade);
            float w = Mathf.Min(640f, screen.width - 40f);
            // A list box is 560 px tall, or less on a short screen. A box with a field is 220 px
            // and a plain box 190 px. Only boxes without a list grow for a long body: one whose
            // body needs 70 px gains 36, so a plain box reaches 226.
            float h0 = m.HasList ? Mathf.Min(560f, screen.height - 60f) : (m.HasField ? 220f : 190f);
            // A long body grows the box by what the text needs.
            if (!m.HasList)
                h0 += Mathf.Max(0f, LabStyle.Help.CalcHeight(new GUIContent(m.Body), w - 32f) - 34f);
            // The box is centred across the screen and placed at 0.42 of the spare height, a
            // little above the middle.
            var win = new Rect(screen.x + (screen.width - w) * 0.5f, screen.y + (screen.height - h0) * 0.42f,
                               w, h0);
            LabStyle.Fill(win, LabStyle.TexPanel);
            LabStyle.Fill(new Rect(win.x, win.y, win.width, 2f), LabStyle.TexLine);
            GUILayout.BeginArea(new Rect(win.x + 16f, win.y + 12f, win.width - 32f, win.height - 24f));
            GUILayout.Label(m.Title, LabStyle.Title);
            GUILayout.Label(m.Body, LabStyle.Help);

            if (m.HasList)
            {
                _listScroll = GUILayout.BeginScrollView(_listScroll, false, true,
                    GUILayout.ExpandHeight(true));
                string group = null;
                if (m.Files.Count == 0)
                    GUILayout.Label("nothing to open yet", LabStyle.Small);
                for (int i = 0; i < m.Files.Count; i++)
                {
                    var f = m.Files[i];
                    // A header is drawn each time the group changes from the row before. Rows of
                    // one group therefore share a header only when they are listed next to each
                    // other.
                    if (f.Group != group)
                    {
                        group = f.Group;
                        GUILayout.Space(6f);
                        GUILayout.Label(group, LabStyle.Head);
                    }
                    if (GUILayout.Button(new GUIContent(f.Label + (f.Note.Length > 0 ? "      " + f.Note : ""),
                            f.Path), i == m.Picked ? LabStyle.RowOn : LabStyle.Row, GUILayout.Height(25f)))
                    {
                        // A double click on the row that is already picked runs the first button
                        // (OPEN) at once. ExitGUI ends this GUI pass, because the box the rest of
                        // this method would lay out is gone.
                        if (m.Picked == i && Event.current.clickCount >= 2
                            && m.Buttons.Count > 0)
                        {
                            var go = m.Buttons[0].Value;     // OPEN, here and now
                            _modal = null;
                            go();
                            GUIUtility.ExitGUI();
                        }
                        m.Picked = i;
                        // Picking a row clears the typed path, because OPEN prefers a path over a
                        // pick.
                        m.Field = "";
                    }
                }
                GUILayout.EndScrollView();
                var pick = m.Picked >= 0 && m.Picked < m.Files.Count ? m.Files[m.Picked] : null;
                // A row without a delete name is not one of YOUR saves: the
                // delete button stays off for it.
                var selectable = m.Bench != null && pick != null && pick.DeleteName.Length > 0;
                var deleteName = selectable ? pick.DeleteName : "";
                var need = selectable && DeleteArmed(m.Bench.BenchKind, deleteName);
                GUILayout.BeginHorizontal();
                var was = GUI.enabled;
                GUI.enabled = was && selectable;
                if (GUILayout.Button(new GUIContent(selectable
                        ? (need ? "TAP AGAIN TO DELETE " : "DELETE ") + Cut(deleteName, 30)
                        : "DELETE  (pick one of YOUR saves)",
                        "moves the saved file to StyleLab\\trash (an undo by hand). A baked look and a published deed or kit stay: they are refused with the reason."),
                    need ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Width(420f), GUILayout.Height(26f)))
                {
                    var bench = m.Bench;
                    // A confirmed delete calls the `done` callback, which rebuilds the picker with
                    // a fresh list and shows the latest message line as its notice. The returned
                    // text fills this box's notice after a first tap or a refusal.
                    var go = DeleteTap(bench, bench.BenchKind, deleteName,
                        () => Picker(bench, LabMsg.Line), out var bad);
                    m.Notice = go;
                    m.NoticeBad = bad;
                }
                GUI.enabled = was;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Label(m.Notice ?? "", m.Notice != null && m.Notice.Length > 0
                    && m.NoticeBad ? LabStyle.BannerWarn : LabStyle.Help);
            }
            if (m.HasField)
            {
                GUILayout.Space(6f);
                GUILayout.BeginHorizontal();
                GUILayout.Label(m.FieldHint, LabStyle.Small, GUILayout.Width(110f));
                GUI.SetNextControlName("bench-field");
                m.Field = GUILayout.TextField(m.Field ?? "", LabStyle.Field,
                    GUILayout.ExpandWidth(true), GUILayout.Height(26f));
                GUILayout.EndHorizontal();
                // Only boxes without a list pull focus into their field, and only on Repaint, so
                // typing goes straight into a name. The open box leaves the list as the focus.
                if (!m.HasList && GUI.GetNameOfFocusedControl() != "bench-field"
                    && Event.current.type == EventType.Repaint) GUI.FocusControl("bench-field");
            }

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            for (int i = 0; i < m.Buttons.Count; i++)
            {
                var b = m.Buttons[i];
                // The first button is drawn in the primary style and is the one ENTER runs.
                if (GUILayout.Button(b.Key, i == 0 ? LabStyle.BtnPri : LabStyle.Btn,
                        GUILayout.MinWidth(110f), GUILayout.Height(30f)))
                {
                    // Same order as ENTER: the modal is cleared and focus dropped, then the action
                    // runs, then ExitGUI ends this GUI pass, since the box laid out here may be
                    // gone or replaced.
                    _modal = null;
                    GUIUtility.keyboardControl = 0;
                    b.Value();
                    GUIUtility.ExitGUI();
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // nothing behind the modal takes a click or a scroll while it is up
            var ev = Event.current;
            // Mouse and scroll events that reach this point are used up, so nothing drawn later,
            // or handled after this pass, reacts to them.
            if (ev.isMouse || ev.type == EventType.ScrollWheel) ev.Use();
        }

        /// <summary>
        /// One box's whole state. Button actions hold a reference to it, which lets them read Field
        /// and Picked at the moment of the click.
        /// </summary>
        private sealed class Modal
        {
            public string Field;
            public bool HasField;
            public bool HasList;
            public List<BenchFile> Files;
            public Action Cancel;
            public IBench Bench;
            public bool NoticeBad;
            public string Title = "";
            public string Body = "";
            public string FieldHint = "";
            public readonly List<KeyValuePair<string, Action>> Buttons = new List<KeyValuePair<string, Action>>();
            /// <summary>
            /// -1 means no row is picked. The OPEN action and the delete row both check that Picked
            /// lies inside Files before using it.
            /// </summary>
            public int Picked = -1;
            public string Path = "";
            public string Notice = "";
        }
    }
}
