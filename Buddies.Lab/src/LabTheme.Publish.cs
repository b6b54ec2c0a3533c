/*
 * Draws the WORLD, CHECK and PUBLISH pages of the lab theme station, runs the publishing of a
 * saved theme as a deed, and provides the hooks the stations tour calls. WORLD rows write straight
 * into the working spec `_spec`, with `_ref` supplying each row's reference value. A change is
 * recorded through Touch or Step, and a change to a list's length also calls LabGui.Relayout.
 * CHECK only reads the eight `_slots` and shows their verdicts and the selected slot's report.
 * PUBLISH seeds its fields once per theme id in PubInit, and PublishGate plus PubFieldsOk decide
 * whether the button is live. The button arms a two-click confirm, and PublishNow checks the same
 * gates again before calling LabPublish.PublishDeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Buddies.Habitat.Kit;
using UnityEngine;

namespace Buddies.Lab
{
    internal sealed partial class LabTheme : IBench
    {
        // ---------------- WORLD ----------------
        void DrawWorld()
        {
            // L is the working spec that every row below edits by ref, and R is the reference
            // whose values are passed alongside. In each FT row the first numeric pair always lies
            // inside the second pair.
            var L = _spec; var R = _ref;
            // -- SKY + ATMOSPHERE
            if (Fold("w.sky", "SKY + ATMOSPHERE", "how the sky is painted and what hangs in it", true))
            {
                string pat = L.Pattern;
                // Choice edits a local copy, and the spec is written and Touch recorded only when
                // Choice reports a change, so frames without a change leave the spec alone.
                if (Choice("sky pattern", "how the sky dome is painted: a plain gradient, a curtain of aurora, bands, or clouds", ref pat, ValeThemeJson.PatternNames, R.Pattern)) { L.Pattern = pat; Touch("sky pattern"); }
                FT("nha", "nebula hue 1", "the first of the three colours (a hue angle, 0-360) the nebulae are painted in (each vale shifts all three a little)", ref L.NebHueA, 0, 360, 0, 360, R.NebHueA, 0);
                FT("nhb", "nebula hue 2", "the second nebula colour (hue angle 0-360)", ref L.NebHueB, 0, 360, 0, 360, R.NebHueB, 0);
                FT("nhc", "nebula hue 3", "the third nebula colour (hue angle 0-360)", ref L.NebHueC, 0, 360, 0, 360, R.NebHueC, 0);
                BT("city", "city skyline", "a faint skyline far off at the rim of the world", ref L.City, R.City);
                // The row's own text says 1 is the usual count, while the range runs from 0 up to
                // 3 (5 in the wider pair).
                FT("as", "atmosphere stars", "the big 3D stars drifting in the air: how many (1 = the usual)", ref L.AtmosStars, 0, 3, 0, 5, R.AtmosStars, 2);
                FT("ap", "planets", "how many planets hang in the sky", ref L.AtmosPlanets, 0, 6, 0, 12, R.AtmosPlanets, 1);
                FT("ac", "code rain", "falling glyphs in the air (0 = none, 1 = a lot)", ref L.AtmosCodeRain, 0, 1, 0, 1, R.AtmosCodeRain, 2);
            }
            // -- GROUND + PAD
            if (Fold("w.ground", "GROUND + PAD", "the ground colours, the pad and its shape", true))
                DrawGround();
            // -- FIELD
            if (Fold("w.field", "THE FIELD", "the see-through force field around the vale", false))
            {
                // This uses the same copy-then-write pattern as the sky pattern: the field style
                // string is only written back when Choice returns true.
                string fs = L.FieldStyle;
                if (Choice("field style", "how the field is drawn: lines, glass, energy, or none", ref fs, ValeThemeJson.FieldStyleNames, R.FieldStyle)) { L.FieldStyle = fs; Touch("field style"); }
                CT("fc", "field colour", "the colour of the field", ref L.FieldColor, R.FieldColor);
                FT("fh", "field height", "how tall the field stands above the pad", ref L.FieldHeight, 1, 40, 0.5, 200, R.FieldHeight, 1);
                // The first range stops at 0.3 while the wider one reaches 1.
                FT("fo", "field opacity", "how solid the field looks (0 = invisible)", ref L.FieldOpacity, 0, 0.3, 0, 1, R.FieldOpacity, 3);
                FT("fp", "field pulse", "how strongly the field pulses", ref L.FieldPulse, 0, 2, 0, 5, R.FieldPulse, 2);
                FT("fg", "field grid", "the faint grid lines on the field", ref L.FieldGrid, 0, 1, 0, 2, R.FieldGrid, 2);
                FT("fr", "field corners", "how round the corners of the field are", ref L.FieldCornerR, 0, 1, 0, 1, R.FieldCornerR, 2);
            }
            // -- GRASS
            if (Fold("w.grass", "GRASS", "the carpet of grass blades on the ground", false))
            {
                FT("gc", "coverage", "how much of the ground the grass covers", ref L.GrassCoverage, 0, 1, 0, 1, R.GrassCoverage, 2);
                FT("gd", "density", "how thick the blades stand (the vale's own 'dens')", ref L.GrassDens, 0, 2, 0, 4, R.GrassDens, 2);
                FT("gh", "blade height", "how tall the blades are", ref L.GrassBladeH, 0.2, 3, 0.05, 5, R.GrassBladeH, 2);
                FT("gw", "blade width", "how wide the blades are", ref L.GrassBladeW, 0.2, 3, 0.05, 5, R.GrassBladeW, 2);
                FT("gv", "variance", "how much the blades differ from each other", ref L.GrassVariance, 0, 3, 0, 4, R.GrassVariance, 2);
                CT("gcol", "grass colour", "the colour of the blades", ref L.GrassColor, R.GrassColor);
            }
            // -- CIRCUIT
            if (Fold("w.circuit", "CIRCUITRY", "glowing traces on the ground", false))
            {
                BT("ci", "circuitry on", "glowing circuit traces drawn on the ground", ref L.CircuitOn, R.CircuitOn);
                CT("cc", "trace colour", "the colour of the traces", ref L.CircuitColor, R.CircuitColor);
                FT("cd", "density", "how many traces", ref L.CircuitDensity, 0.1, 3, 0.06, 4.3, R.CircuitDensity, 2);
                FT("cs", "pulse speed", "how fast the light runs along the traces", ref L.CircuitSpeed, 0, 4, 0, 10, R.CircuitSpeed, 2);
            }
            // -- RIVER
            if (Fold("w.river", "THE RIVER", "the river of text that flows through the vale", false))
            {
                BT("ri", "river on", "a river of flowing text through the middle of the pad (the pieces keep clear of it)", ref L.RiverOn, R.RiverOn);
                CT("rc", "river colour", "the colour of the river", ref L.RiverColor, R.RiverColor);
                FT("rw", "width", "the river's width (each vale varies it by its seed)", ref L.RiverW0, 0.5, 6, 0.1, 10, R.RiverW0, 2);
                FT("rr", "width variance", "how much the width can vary between vales", ref L.RiverWR, 0, 4, 0, 10, R.RiverWR, 2);
                FT("rs", "flow speed", "how fast the text flows", ref L.RiverSpeed, 0.1, 4, 0.01, 10, R.RiverSpeed, 2);
            }
            // -- DEEP FIELD
            if (Fold("w.deep", "THE DEEP FIELD", "the far dust, stars and nebulae behind everything", false))
            {
                FT("dd", "density", "how many far stars", ref L.DfDensity, 0, 3, 0, 5, R.DfDensity, 2);
                FT("dc", "clustering", "how much they bunch into clouds (0 = even)", ref L.DfClustering, 0, 1, 0, 1, R.DfClustering, 2);
                FT("db", "brightness", "how bright the far stars are", ref L.DfBrightness, 0, 2, 0, 4, R.DfBrightness, 2);
                FT("ds", "size", "how big the far stars are", ref L.DfSize, 0, 3, 0, 5, R.DfSize, 2);
                // The nebula count is a whole number, so it uses IT, which takes no trailing digit
                // argument. Both of its ranges are the same, 0 to 12.
                IT("dn", "nebulae", "how many far nebulae", ref L.DfNebCount, 0, 12, 0, 12, R.DfNebCount);
                FT("dha", "nebula hue 1", "the far nebulae's first colour (hue angle 0-360)", ref L.DfHueA, 0, 360, 0, 360, R.DfHueA, 0);
                FT("dhb", "nebula hue 2", "the second far-nebula colour (hue angle)", ref L.DfHueB, 0, 360, 0, 360, R.DfHueB, 0);
                FT("dhc", "nebula hue 3", "the third far-nebula colour (hue angle)", ref L.DfHueC, 0, 360, 0, 360, R.DfHueC, 0);
                // Its key is dn2, which keeps it apart from the dn key of the nebula count row
                // above.
                FT("dn2", "nebula brightness", "how bright the far nebulae are", ref L.DfBright, 0, 2, 0, 4, R.DfBright, 2);
            }
            // -- WIND
            if (Fold("w.wind", "WIND", "how the plants sway", false))
            {
                // This is the only row here whose ranges straddle zero (-2..2 and -5..5), so the
                // sign carries the direction.
                FT("wind", "wind", "the wind that sways plants and trees (negative = the other way)", ref L.Wind, -2, 2, -5, 5, R.Wind, 2);
            }
        }

        /// <summary>The ground colours and the pad's shapes: the seed takes one of each (list a shape twice to make it more likely).</summary>
        void DrawGround()
        {
            var L = _spec; var R = _ref;
            GUILayout.Label("each vale picks ONE ground colour and ONE pad shape from its seed", LabStyle.Help);
            // The loop reads L.Grounds.Length again on every pass. After a removal replaces the
            // array, the remaining passes run over the shorter list.
            for (int i = 0; i < L.Grounds.Length; i++)
            {
                // The reference colour is the reference's entry at the same index. When the
                // reference list is shorter, the row's own colour is used instead. For example,
                // with 2 reference colours and 3 working colours, row 3 compares against itself.
                string g0 = i < R.Grounds.Length ? R.Grounds[i] : L.Grounds[i];
                string g = L.Grounds[i];
                GUILayout.BeginHorizontal();
                GUILayout.BeginVertical();
                // The edit key carries the index i, so the key of a row refers to whichever colour
                // currently sits at that position.
                var ch = Col("th.ground." + i, "ground colour " + (i + 1), "a ground colour a vale may take (its seed picks one of these)", ref g, g0);
                GUILayout.EndVertical();
                // The remove button is disabled while only one colour remains, so this button can
                // never empty the list. GUI.enabled is restored straight after so the next
                // controls stay live.
                GUI.enabled = L.Grounds.Length > 1;
                var rem = GUILayout.Button(new GUIContent("x", "remove this ground colour"), LabStyle.BtnTiny, GUILayout.Width(22f), GUILayout.Height(18f));
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                // The removal is applied only after EndHorizontal closes the row's layout group.
                // ForgetEdits is called because the index-based keys now point at different
                // colours.
                if (rem) { L.Grounds = RemoveAt(L.Grounds, i); Step("remove a ground colour"); LabGui.ForgetEdits(); LabGui.Relayout(); }
                // A colour edit is written back into the array at index i only when Col reported a
                // change.
                if (ch) { L.Grounds[i] = g; Touch("ground colour"); }
            }
            GUILayout.BeginHorizontal();
            // The list is capped at 8 colours. Insert at position Length appends a copy of the
            // last colour, so [a, b] becomes [a, b, b].
            GUI.enabled = L.Grounds.Length < 8;
            if (GUILayout.Button(new GUIContent("+ GROUND COLOUR", "add another ground colour (a copy of the last)"), LabStyle.Btn, GUILayout.Height(22f))) { L.Grounds = Insert(L.Grounds, L.Grounds.Length, L.Grounds[L.Grounds.Length - 1]); Step("add a ground colour"); LabGui.Relayout(); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            string padc = L.Pad;
            // The pad colour follows the same pattern: a local copy, written back only on change.
            if (Col("th.pad", "pad colour", "the colour of the pad's top under the field (the plinth)", ref padc, R.Pad)) { L.Pad = padc; Touch("pad colour"); }
            for (int i = 0; i < L.Shapes.Length; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(new GUIContent("pad shape " + (i + 1), "a pad shape a vale may take (list one twice to make it more likely)"), LabStyle.Label, GUILayout.Width(LW));
                int rem = -1;
                foreach (var name in ValeThemeJson.ShapeNames)
                {
                    // Every shape name is drawn as a pick, with the current one shown as picked.
                    // The second condition ignores a click on the shape that is already chosen, so
                    // no Step is recorded for it.
                    if (LabGui.Pick(L.Shapes[i] == name, name, GUILayout.Height(22f)) && L.Shapes[i] != name) { L.Shapes[i] = name; Step("pad shape"); LabGui.Relayout(); }
                }
                GUI.enabled = L.Shapes.Length > 1;
                // The clicked index is held in rem and the removal waits until the row's
                // horizontal group is closed.
                if (GUILayout.Button(new GUIContent("x", "remove this shape"), LabStyle.BtnTiny, GUILayout.Width(22f), GUILayout.Height(18f))) rem = i;
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                if (rem >= 0) { L.Shapes = RemoveAt(L.Shapes, rem); Step("remove a pad shape"); LabGui.Relayout(); }
            }
            // Shapes share the same cap of 8, and adding appends a copy of the last shape.
            GUI.enabled = L.Shapes.Length < 8;
            if (GUILayout.Button(new GUIContent("+ PAD SHAPE", "add another shape (a copy of the last)"), LabStyle.Btn, GUILayout.Height(22f))) { L.Shapes = Insert(L.Shapes, L.Shapes.Length, L.Shapes[L.Shapes.Length - 1]); Step("add a pad shape"); LabGui.Relayout(); }
            GUI.enabled = true;
        }

        // ---------------- CHECK: the eight landscapes against the game's own test ----------------
        void DrawCheck()
        {
            GUILayout.Label("Each landscape is checked with the GAME's own code (CHECK SCENE): the walking grid, the walk strip, the pieces against the phone's budget, where the starter structures are founded, the room for eight residents' pantry.", LabStyle.Help);
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("base seed", "the eight landscapes are 'seed-0' .. 'seed-7' (hashed); the box in the strip does the same"), LabStyle.Label, GUILayout.Width(LW));
            GUILayout.Label("'" + _baseSeed + "'", LabStyle.Value);
            if (GUILayout.Button("REROLL", LabStyle.Btn, GUILayout.Width(76f))) Reroll();
            GUILayout.EndHorizontal();
            GUILayout.Label("THE EIGHT   (" + Progress() + ")", LabStyle.Group);
            // Each row reads its slot for the verdict, its information line, its seed and its
            // layout.
            for (int i = 0; i < Landscapes; i++)
            {
                var s = _slots[i];
                GUILayout.BeginHorizontal();
                var col = GUI.contentColor;
                // The colour is picked from the verdict string. An empty or unknown verdict gets
                // Dim, and an empty verdict is shown as "...".
                GUI.contentColor = s.Verdict == "FAIL" ? LabStyle.Red : s.Verdict == "WARN" ? LabStyle.Amber : s.Verdict == "PASS" ? LabStyle.Green : LabStyle.Dim;
                GUILayout.Label(new GUIContent("#" + (i + 1) + "  " + (s.Verdict.Length > 0 ? s.Verdict : "..."), s.Tip), _sel == i ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(88f));
                GUI.contentColor = col;
                // Substring(0, 8) needs every slot's Seed to be at least 8 characters long.
                GUILayout.Label(s.Info + "   seed " + s.Seed.Substring(0, 8), LabStyle.Small);
                // VIEW goes through PickLandscape, while OPEN sets _sel itself before opening the
                // slot in the habitat station.
                if (GUILayout.Button(new GUIContent("VIEW", "the big view"), LabStyle.Btn, GUILayout.Width(56f))) { PickLandscape(i); LabGui.Relayout(); }
                // OPEN is disabled until the slot has a layout.
                GUI.enabled = s.Layout != null;
                if (GUILayout.Button(new GUIContent("OPEN", "open in the HABITAT station"), LabStyle.Btn, GUILayout.Width(56f))) { _sel = i; OpenInHabitat(i); LabGui.Relayout(); }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            // _sel chooses which slot's full report is shown below the list.
            var sel = _slots[_sel];
            GUILayout.Label("LANDSCAPE #" + (_sel + 1) + " -- every line", LabStyle.Group);
            // With no report, the slot's error text is shown, or "(not checked yet)" when the
            // error text is empty.
            if (sel.Report == null)
            {
                GUILayout.Label(sel.Error.Length > 0 ? sel.Error : "(not checked yet)", LabStyle.LabelDim);
            }
            else
            {
                // Each line gets a prefix and a style from its level. Any level other than Pass or
                // Warn is labelled FAIL.
                foreach (var l in sel.Report.Lines)
                    GUILayout.Label((l.Level == CheckLevel.Pass ? "PASS  " : l.Level == CheckLevel.Warn ? "WARN  " : "FAIL  ") + l.Text,
                        l.Level == CheckLevel.Fail ? _failWrap : l.Level == CheckLevel.Warn ? _warnWrap : _wrap);
                // The draw time is only appended when it is positive.
                GUILayout.Label("made in " + sel.GenMs.ToString("0") + " ms, checked in " + sel.CheckMs.ToString("0") + " ms" + (sel.DrawMs > 0 ? ", drawn in " + sel.DrawMs.ToString("0") + " ms" : ""), LabStyle.Small);
            }
            GUILayout.Label("A themed deed is published only when none of the eight FAILs (PUBLISH tab); a WARN is a note, not a refusal.", LabStyle.Help);
        }

        // ---------------- PUBLISH: A THEMED DEED, sold in THE VALE and THE MARKET ----------------

        /// <summary>The deed's own fields, seeded once (per saved-theme id): the id = the theme's id (a curator may publish it under another name -- the id is the deed's id either way).</summary>
        void PubInit()
        {
            // The guard makes the body run once per _labId. Moving to another theme resets the
            // confirm and the result, and seeds fresh fields.
            if (_pubFor == _labId) return;
            _pubFor = _labId; _pubConfirm = false; _pubResult = "";
            _pubId = _labId;
            // The name is the spec's label, or the upper-cased id when the label is empty, passed
            // through Cl with 48, the same maximum that PubFieldsOk allows.
            _pubName = Cl(_spec.Label.Length > 0 ? _spec.Label : _labId.ToUpperInvariant(), 48);
            _pubBlurb = "";
            // The tint is the golden horizon colour in lower case when it is a valid colour, and
            // #2a4a6a otherwise. That is the same value the tint row uses as its reference.
            _pubTint = ValeLayoutJson.IsColor(_spec.Golden.Horiz) ? _spec.Golden.Horiz.ToLowerInvariant() : "#2a4a6a";
            // 90 is also the reference value of the price row in DrawPublish.
            _pubPrice = 90;
        }

        /// <summary>True and fails counted when all eight slots check THIS working version (no fresh sweep may be running, and none may be un-started of an old version).</summary>
        bool SlotsCurrent(out int fails)
        {
            // fails is only complete when the method returns true. PublishGate reads it only in
            // that case.
            fails = 0;
            // The method returns false at once if the working version has moved past the version
            // the jobs were started for, or while _open is set.
            if (_version != _jobVer || _open) return false;
            foreach (var s in _slots)
            {
                // A slot still below phase 2, or one checked for another version, makes the whole
                // set not current. Only FAIL verdicts are counted; WARN is not.
                if (s.Phase < 2 || s.Version != _jobVer) return false;
                if (s.Verdict == "FAIL") fails++;
            }
            return true;
        }

        /// <summary>
        /// Both paths sit under LabPublish.Vale. PublishGate treats an id as taken if either file
        /// exists.
        /// </summary>
        static string ThemeFilePath(string id) { return Path.Combine(Path.Combine(LabPublish.Vale, "themes"), id + ".json"); }
        static string DeedFilePath(string id) { return Path.Combine(Path.Combine(LabPublish.Vale, "deeds"), id + ".json"); }

        /// <summary>The deed's gates (yes/no facts): a saved-and-clean catalogue theme, the eight landscapes of this version with none FAILing, a baked kit, a fresh id.</summary>
        bool PublishGate(List<string> yes, List<string> no)
        {
            var L = _spec;
            // A catalogue theme is one that is not a built-in and has a lab id.
            bool catalogue = _builtin.Length == 0 && _labId.Length > 0;
            (catalogue ? yes : no).Add(catalogue ? "a saved lab theme ('" + _labId + "')" : "a SAVED lab theme -- a built-in is code and never published; SAVE AS your own first (FILE tab)");
            // Each gate adds exactly one line, to yes or to no, and the method's result is simply
            // whether no stayed empty. A clean theme also requires a catalogue theme.
            bool clean = catalogue && !Dirty;
            (clean ? yes : no).Add(clean ? "no unsaved changes: what is published is exactly what is saved" : "no unsaved changes -- SAVE first");
            int fails; bool current = SlotsCurrent(out fails);
            (current ? yes : no).Add(current ? "the eight landscapes are made from this version" : _big >= 0 ? "the eight landscapes of this version -- back to the SHEET (the big view keeps the others waiting) and wait a moment" : "the eight landscapes of this version -- wait a moment (" + Progress() + ")");
            // good requires current, so a fail count from an unfinished sweep never counts as a
            // pass.
            bool good = current && fails == 0;
            (good ? yes : no).Add(good ? "none of the eight FAILs CHECK SCENE" : current ? fails + " of the eight FAIL CHECK SCENE -- see the CHECK tab (a deed the game cannot found well is never published)" : "none of the eight FAILs CHECK SCENE (not known yet)");
            // The base kit always counts as baked. Any other kit needs its .glb file in
            // LabKitFiles.Shipped.
            bool baked = L.Kit == "base" || File.Exists(Path.Combine(LabKitFiles.Shipped, L.Kit + ".glb"));
            (baked ? yes : no).Add(baked ? "the kit family is " + (L.Kit == "base" ? "the base kit" : "'" + L.Kit + "' (baked)") : "the kit family '" + L.Kit + "' is not BAKED -- bake it in the KITS tab, or pick 'base' (FILE tab)");
            // A null id is treated as empty and the id is trimmed, the same way PublishNow reads
            // it.
            string id = (_pubId ?? "").Trim();
            bool idOk = ValeThemeJson.ValidId(id);
            // The id counts as free only if it is valid and neither a theme file nor a deed file
            // already exists under it.
            bool free = idOk && !File.Exists(ThemeFilePath(id)) && !File.Exists(DeedFilePath(id));
            (free ? yes : no).Add(free
                ? "the deed id '" + id + "' is free"
                : idOk ? "the deed id '" + id + "' is already published -- a published deed is forever: use a new id"
                : "the deed id must be a-z, 0-9 and '-' (1 to 24) and not a built-in's");
            return no.Count == 0;
        }

        /// <summary>The deed's text fields' own rule: printable ASCII within the given length range.</summary>
        static bool PlainAscii(string s, int min, int max)
        {
            // A null string fails. The length bounds are inclusive, so with a minimum of 0 an
            // empty blurb passes.
            if (s == null || s.Length < min || s.Length > max) return false;
            // Only characters 32 to 126 are allowed, so tabs, line breaks and anything outside
            // ASCII fail.
            foreach (var c in s) if (c < 32 || c > 126) return false;
            return true;
        }

        /// <summary>The deed's fields exactly as <see cref="LabPublish.PublishDeed"/> will want them.</summary>
        bool PubFieldsOk()
        {
            // Every field is trimmed before it is checked, just as PublishNow trims before it
            // sends, so the values checked are the values sent.
            return PlainAscii((_pubName ?? "").Trim(), 1, 48)
                && PlainAscii((_pubBlurb ?? "").Trim(), 0, 96)
                && ValeLayoutJson.IsColor((_pubTint ?? "").Trim())
                && _pubPrice >= 1 && _pubPrice <= 100000;
        }

        void DrawPublish()
        {
            PubInit();
            GUILayout.Label("PUBLISH THIS THEME AS A DEED", LabStyle.Group);
            GUILayout.Label("A themed deed: every curator who owns it founds THEIR OWN vale of this theme (a vale per curator, grown from their seed) -- the four built-in themes work the same way. A PUBLISHED DEED IS FOREVER: its theme file never changes (a revision is a new id). The next build ships it; offline it is open to everyone, online it is sold in THE MARKET at your price once that build's migration prices it.", LabStyle.Help);
            var yes = new List<string>();
            var no = new List<string>();
            // The gates and the field rules are worked out every frame, before any row can change
            // them.
            bool gate = PublishGate(yes, no);
            bool fieldsOk = PubFieldsOk();
            GUILayout.Label("THE REQUIREMENTS", LabStyle.Head);
            foreach (var l in yes) GUILayout.Label("OK    " + l, _okWrap);
            foreach (var l in no) GUILayout.Label("NO    " + l, _warnWrap);
            GUILayout.Label("THE DEED", LabStyle.Head);
            // This snapshot is taken before the text rows can edit the fields during this frame.
            string snap = _pubId + "|" + _pubName + "|" + _pubBlurb + "|" + _pubTint + "|" + _pubPrice;
            TextRow("th.pub.id", "deed id", "a-z, 0-9 and '-', 1 to 24 characters: the deed's id for ever. It starts as the theme's own id (a different one is fine: the published file then carries it as its name).", ref _pubId, 24);
            TextRow("th.pub.name", "deed name", "what THE VALE's DEEDS sheet and THE MARKET call it (1 to 48 plain characters)", ref _pubName, 48);
            TextRow("th.pub.blurb", "blurb", "one line under the name (up to 96 plain characters; may be empty)", ref _pubBlurb, 96);
            Col("th.pub.tint", "tint", "the deed's card colour in THE VALE and THE MARKET (a dark colour reads best)", ref _pubTint, "#2a4a6a");
            RowI("th.pub.price", "price (bits)", "what THE MARKET charges (default 90, the four themed deeds' price); the server's price row is what is actually charged", ref _pubPrice, 1, 500, 1, 100000, 90);
            // If any field changed this frame while a confirm was pending, the confirm is dropped,
            // so the armed label never describes values that have since changed.
            if (_pubConfirm && snap != _pubId + "|" + _pubName + "|" + _pubBlurb + "|" + _pubTint + "|" + _pubPrice) { _pubConfirm = false; LabGui.Relayout(); }
            if (!fieldsOk) GUILayout.Label("the name must be 1 to 48 plain characters, the blurb at most 96, the tint a colour like #2a4a6a, the price 1 to 100000.", _warnWrap);
            string cid = (_pubId ?? "").Trim();
            // The line only shows when ValidThemeId accepts the trimmed id. The size is the UTF-8
            // byte count of Text().
            if (ValidThemeId(cid)) GUILayout.Label("it will write StreamingAssets\\vale\\themes\\" + cid + ".json (" + LabDisk.Utf8.GetByteCount(Text()) + " bytes), the catalogue row and a copy in StyleLab\\baked\\theme.", LabStyle.Small);
            GUILayout.Space(6f);
            // Armed means the confirm flag is set and the 8-second window from the first click has
            // not yet run out.
            bool armed = _pubConfirm && Time.unscaledTime < _pubConfirmUntil;
            var prevEnabledT = GUI.enabled;
            // The enabled state that was in effect before is kept, and the button is also disabled
            // unless the gates and the field rules both pass.
            GUI.enabled = prevEnabledT && gate && fieldsOk;
            if (GUILayout.Button(new GUIContent(armed ? "CLICK AGAIN: PUBLISH '" + (_pubName ?? "").Trim() + "' (" + cid + ") FOR " + _pubPrice + " BITS, FOR EVER"
                : (gate && fieldsOk ? "PUBLISH AS DEED ..." : "PUBLISH (the requirements first)"),
                "two clicks: the first says what it publishes and arms for 8 s, the second publishes it FOREVER (the bar's PUBLISH AS DEED is the same)"),
                armed ? LabStyle.BtnWarn : LabStyle.BtnPri, GUILayout.Height(30f)))
            {
                // On a click while armed the flag becomes false. Otherwise it arms only when no
                // build is running, the editor is not busy and BakeBlock returns null.
                _pubConfirm = !armed && !LabBuild.Running && !LabBuild.EditorBusy && ((IBench)this).BakeBlock() == null;
                // The 8-second window restarts on every click, and the click is passed on to the
                // bench's BakeClick whether or not it armed.
                _pubConfirmUntil = Time.unscaledTime + 8f;
                _app.Bench.BakeClick(this);
                LabGui.Relayout();
            }
            GUI.enabled = prevEnabledT;
            if (armed) GUILayout.Label("A published deed is forever: its theme file can never change or be taken back (a revision is a new id), and every operator who gets it founds a vale of it.", _warnWrap);
            if (_pubResult.Length > 0) GUILayout.Label(_pubResult, _pubOk ? LabStyle.Banner : LabStyle.BannerWarn);
        }

        /// <summary>PUBLISH: the gate, the put, the second click's own say (false only when NOT published)</summary>
        bool PublishNow(out string msg)
        {
            // The confirm is cleared first, so every path out of this method leaves the button
            // disarmed.
            _pubConfirm = false;
            var yes = new List<string>();
            var no = new List<string>();
            // The gates and the field rules are checked again here, because the state may have
            // changed since the button was drawn.
            if (!PublishGate(yes, no) || !PubFieldsOk())
            {
                // Only the first unmet requirement is reported. When the gates pass but a field
                // fails, no is empty and the fields message is used.
                _pubOk = false; _pubResult = "NOT PUBLISHED: " + (no.Count > 0 ? no[0] : "the fields are not legal");
                msg = _pubResult; return false;
            }
            string id = (_pubId ?? "").Trim();
            var themeJson = Text();
            // a different deed id than the theme's own: the file carries the deed id as its name
            if (id != _labId) { var named = CopyOf(_spec); named.Name = id; themeJson = ValeThemeJson.ToJson(named); }
            // The deed is published with the kind "themed" and the spec's kit family.
            bool ok = LabPublish.PublishDeed(id, (_pubName ?? "").Trim(), (_pubBlurb ?? "").Trim(), (_pubTint ?? "").Trim(), _pubPrice, "themed", themeJson, _spec.Kit, out msg);
            _pubOk = ok;
            // The message is stored as the banner, prefixed with NOT PUBLISHED on failure, and
            // handed back through msg.
            _pubResult = ok ? msg : "NOT PUBLISHED: " + msg;
            msg = _pubResult;
            return ok;
        }

        // THE STATIONS TOUR: FILE (ABYSSAL picked) / LOOK (the palette) / LANDSCAPES
        // (the sheet) / BIG VIEW (landscape 1, live) / FILL.
        /// <summary>Whether the station is loaded and the first landscape has its thumbnail (for the tour's waits).</summary>
        internal bool TourReady { get { return _loaded && _spec != null && _slots[0].Thumb != null; } }

        /// <summary>One tour stop's own title (the tour's pause lines say PAUSED at: it).</summary>
        internal string TourName(int i)
        {
            // Stops 0 to 4 have titles, and any other index returns "?".
            switch (i)
            {
                case 0: return "FILE (ABYSSAL picked)";
                case 1: return "LOOK (the palette)";
                case 2: return "LANDSCAPES (the sheet)";
                case 3: return "BIG VIEW (landscape 1, live)";
                case 4: return "FILL";
                default: return "?";
            }
        }

        /// <summary>The station's page for one tour stop.</summary>
        internal void TourStep(int i)
        {
            // The method does nothing until the station is loaded and has a spec.
            if (!_loaded || _spec == null) return;
            _scroll = Vector2.zero;
            switch (i)
            {
                case 0: // a built-in picked, FILE
                    // The abyssal built-in is reopened unless it is already the picked built-in
                    // and nothing has changed since it was opened.
                    if (_builtin != "abyssal" || _version != _openVer) OpenBuiltin("abyssal");
                    if (_big >= 0) ExitBig();
                    _tab = 0;
                    break;
                // Only the palette's fold is left open; the two around it are closed.
                case 1: _tab = 1; _fold["look.0.fold"] = false; _fold["look.1.fold"] = true; _fold["look.2.fold"] = false; break; // the palette
                // Selecting slot 0 and leaving the big view shows the sheet of eight with none
                // open.
                case 2: _tab = 5; _sel = 0; if (_big >= 0) ExitBig(); break;       // the eight landscapes, none open
                // The SKY group is opened before PickLandscape shows landscape 1.
                case 3: _tab = 2; _fold["w.sky"] = true; PickLandscape(0); break;    // landscape 1 live, the WORLD tab's SKY open
                // The chained assignment opens the amount, the categories and the first category
                // fold together, along with the first kit fold.
                case 4: if (_big >= 0) ExitBig(); _tab = 4; _fold["f.amount"] = _fold["f.cats"] = _fold["fct0"] = true; _fold["fct0.k0.fold"] = true; break;   // the fill
            }
            // Pending edits are dropped after the jump so they do not carry over into the new
            // page.
            LabGui.ForgetEdits();
        }
    }
}
