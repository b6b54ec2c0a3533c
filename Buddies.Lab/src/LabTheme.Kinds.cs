/*
 * Draws and edits the kinds of a fill category in the lab's theme editor: for each kind, a
 * foldable row with its piece picker, its share of the category, its foot radius and eight drawn
 * values. Shares are stored as each kind's cumulative ceiling (Upto), so every share edit goes
 * through Shares to get plain fractions and SetShares to write ceilings back. Each drawn value has
 * a mode (default, fixed, range, spread, jitter) that DrawEdit cycles and reshapes through
 * ConvertMode. Switching to a range or spread makes EnsureTag give the category a tag for that
 * value, drawn from UsedTags and UniqueTag so it never repeats one already in the theme. RangeBar
 * and RbSet implement the drag bar, sharing the static _rbThumb between mouse events.
 */
using System;
using System.Globalization;
using Buddies.Habitat.Kit;
using UnityEngine;

namespace Buddies.Lab
{
    internal sealed partial class LabTheme : IBench
    {
        // the kind of value being edited, and how it is limited and shown
        private enum DK { Scale, Lean, Hue, Sat, Bright }

        // how a draw picks its value (Draw.Mode)
        private const byte MDefault = 0, MFixed = 1, MRange = 2, MSpread = 3, MJitter = 4;

        // one kind's row: a click opens / collapses its column
        private void KindBlock(FillCat c, int ci, int ki, bool cover, FillCat rc, string pk)
        {
            FillKind k = c.Kinds[ki];
            // The base kind is only matched at the same index and with the same piece; otherwise b
            // is null and every value's default is its current value, so nothing shows as changed.
            FillKind b = rc != null && ki < rc.Kinds.Length && rc.Kinds[ki].K == k.K ? rc.Kinds[ki] : null;
            // All of this kind's UI state keys (fold, picker, value boxes) hang off this prefix,
            // so two kinds at different indices never share state.
            string key = pk + "k" + ki + ".";
            // Shares are taken once before any edit this frame, so the header and the share row
            // both show the shares as they stood on entry.
            double[] sh = Shares(c);
            bool open; _fold.TryGetValue(key + "fold", out open);
            bool remove = false;
            GUILayout.BeginHorizontal();
            GUILayout.Space(14);
            // The percentage only appears when there is more than one kind; a sole kind always
            // holds 100%.
            string head = (open ? "-  " : "+  ") + k.K + "    "
                + (c.Kinds.Length > 1 ? Math.Round(sh[ki] * 100).ToString("0", CultureInfo.InvariantCulture) + "%    " : "")
                + "foot " + F(k.FootR, 2) + "    scale " + DrawText(k.S);
            if (!HasPiece(k.K)) head += "   (no such kit piece)";
            if (GUILayout.Button(new GUIContent(head, "a kind of the category: click to open it"),
                                 open ? LabStyle.RowOn : LabStyle.Row, GUILayout.Height(22)))
            { _fold[key + "fold"] = !open; LabGui.Relayout(); }
            // Disabling the remove button for a lone kind keeps every category at one kind or
            // more.
            GUI.enabled = c.Kinds.Length > 1;
            if (GUILayout.Button(new GUIContent("x", "remove this kind (the others take its share)"),
                                 LabStyle.BtnTiny, GUILayout.Width(22), GUILayout.Height(22))) remove = true;
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (remove) { RemoveKind(c, ki); Step("remove a kind"); LabGui.ForgetEdits(); LabGui.Relayout(); }
            if (!open) return;
            KindPick(key + "pick", "kit piece",
                "which piece of the kit this kind grows (amber = the base kit has no such piece)",
                k.K, p => k.K = p);
            if (c.Kinds.Length > 1)
            {
                // The base share is read from the base category at the same index, and only when
                // the base kind matched; otherwise the shown value is its own default.
                double shown = Math.Round(sh[ki] * 100), shownBase = b != null && rc != null
                    ? Math.Round(Shares(rc)[ki] * 100) : shown;
                // The row works in whole percents; EditShare gets the fraction, and the other
                // kinds are rescaled to fill the rest.
                if (Row("th." + key + "share", "share (%)",
                        "this kind's share of the category's pieces; the shares always add up to 100, the others move to make room",
                        ref shown, 0, 100, 0, 100, shownBase, 0))
                { EditShare(c, ki, shown / 100); Touch("kind share"); }
            }
            else GUILayout.Label("the only kind of its category: 100% of the pieces", LabStyle.Small);
            FT(key + "foot", "foot radius",
                "the room this piece keeps clear around it: two pieces never stand closer than the sum of their radii",
                ref k.FootR, 0, 4, 0, 10, b != null ? b.FootR : k.FootR, 2);
            // The last argument picks the category's tag slot for EnsureTag: 0 scale, 1 height, 2
            // width, 3 tilt x, 4 tilt z, 5 hue, 6 tint, 7 brightness.
            DrawEdit(key + "s", "scale", "the piece's overall size", ref k.S, DK.Scale, b != null ? b.S : k.S, c, 0);
            DrawEdit(key + "h", "height", "stretches the piece up (1 = as made)", ref k.H, DK.Scale, b != null ? b.H : k.H, c, 1);
            DrawEdit(key + "w", "width", "widens the piece sideways (1 = as made)", ref k.W, DK.Scale, b != null ? b.W : k.W, c, 2);
            DrawEdit(key + "tx", "tilt x", "leans the piece forward / back (radians)", ref k.Tx, DK.Lean, b != null ? b.Tx : k.Tx, c, 3);
            DrawEdit(key + "tz", "tilt z", "leans the piece sideways (radians)", ref k.Tz, DK.Lean, b != null ? b.Tz : k.Tz, c, 4);
            DrawEdit(key + "hue", "hue", "the tint's hue (0 .. 1 round the colour wheel; it wraps). Only seen where 'tint' is above 0.", ref k.Hue, DK.Hue, b != null ? b.Hue : k.Hue, c, 5);
            DrawEdit(key + "sat", "tint", "how strongly the piece is recoloured to the hue (0 = the kit's own colours)", ref k.Sat, DK.Sat, b != null ? b.Sat : k.Sat, c, 6);
            DrawEdit(key + "br", "brightness", "how bright the piece is (1 = as made)", ref k.Br, DK.Bright, b != null ? b.Br : k.Br, c, 7);
            GUILayout.Space(2);
        }

        // the text a draw shows: the range it draws from, or the single value
        private static string DrawText(Draw d)
        {
            // Modes outside the four known values fall to "default".
            switch (d.Mode)
            {
                case MFixed:  return F(d.A, 2);
                // A range is A plus width B; ordering the two ends shows e.g. A 1.2, B -0.4 as
                // "0.80..1.20".
                case MRange:  return F(Math.Min(d.A, d.A + d.B), 2) + ".." + F(Math.Max(d.A, d.A + d.B), 2);   // B may be negative
                // A spread shows half its total width: A 0.4 reads "+-0.20".
                case MSpread: return "+-" + F(Math.Abs(d.A) / 2, 2);
                case MJitter: return "jitter";
                default:      return "default";
            }
        }

        // ---- kinds: the view keeps the generator's Upto list (cumulative ceilings, last = 2) -------

        private static double[] Shares(FillCat c)
        {
            // Needs at least one kind. Each ceiling is clamped into 0..1 and never below the one
            // before; the last kind's stored ceiling is ignored and it takes whatever is left.
            // Example: Upto 0.3, 0.7, 2 gives shares 0.3, 0.4, 0.3.
            int n = c.Kinds.Length;
            double[] s = new double[n];
            double lo = 0;
            for (int i = 0; i < n - 1; i++)
            {
                double hi = Math.Max(lo, Math.Min(1, Math.Max(0, c.Kinds[i].Upto)));
                s[i] = hi - lo; lo = hi;
            }
            s[n - 1] = 1 - lo;
            return s;
        }

        /// <summary>
        /// Writes running sums as ceilings, rounded to four places and capped at 1; the last kind's
        /// share is not read, it gets the sentinel 2. Example: shares 0.25, 0.25, 0.5 give Upto
        /// 0.25, 0.5, 2. The array must have as many entries as c.Kinds.
        /// </summary>
        private static void SetShares(FillCat c, double[] s)
        {
            int n = c.Kinds.Length;
            double u = 0;
            for (int i = 0; i < n - 1; i++) { u += s[i]; c.Kinds[i].Upto = Math.Round(Math.Min(1, u), 4); }
            c.Kinds[n - 1].Upto = 2;
        }

        /// <summary>
        /// Sets kind k to fraction p and rescales the others in proportion so the total stays 1.
        /// Example: shares 0.2, 0.3, 0.5 with kind 0 set to 0.4: the rest goes from 0.8 to 0.6, a
        /// factor of 0.75, giving 0.4, 0.225, 0.375. If the others were all zero they split the
        /// rest evenly.
        /// </summary>
        private static void EditShare(FillCat c, int k, double p)
        {
            int n = c.Kinds.Length;
            if (n < 2) return;
            double[] s = Shares(c);
            p = Math.Max(0, Math.Min(1, p));
            double restOld = 0;
            for (int i = 0; i < n; i++) if (i != k) restOld += s[i];
            double restNew = 1 - p;
            for (int i = 0; i < n; i++) if (i != k) s[i] = restOld > 1e-9 ? s[i] * restNew / restOld : restNew / (n - 1);
            s[k] = p;
            SetShares(c, s);
        }

        // append the new kind last; it gets 1 / (n + 1) of the category, the others shrink with it
        private void AddKind(FillCat c, FillKind nk)
        {
            // Example: shares 0.6, 0.4 with a third kind added: give is 1/3, so the shares become
            // 0.4, 0.2667, 0.3333.
            double[] s = Shares(c);
            int n = s.Length;
            double give = 1.0 / (n + 1);
            double[] r = new double[n + 1];
            for (int i = 0; i < n; i++) r[i] = s[i] * (1 - give);
            r[n] = give;
            // The kind must be inserted before SetShares, which takes its count from c.Kinds and
            // would otherwise write one ceiling short.
            c.Kinds = Insert(c.Kinds, n, nk);
            // a new kind of an untagged category claims its shares in the lab's own placements
            if (c.KTag == null) c.KTag = UniqueTag((c.Pos ?? ":n") + "k");
            SetShares(c, r);
        }

        private static void RemoveKind(FillCat c, int k)
        {
            // The remaining shares are renormalised to sum to 1. Example: 0.2, 0.3, 0.5 with index
            // 1 removed keeps 0.7, giving 0.2857 and 0.7143; if the kept shares were all zero they
            // become equal.
            double[] s = Shares(c);
            int n = s.Length;
            double[] r = new double[n - 1];
            double kept = 0;
            for (int i = 0, j = 0; i < n; i++) if (i != k) { r[j] = s[i]; kept += s[i]; j++; }
            for (int i = 0; i < r.Length; i++) r[i] = kept > 1e-9 ? r[i] / kept : 1.0 / r.Length;
            // Removing first makes c.Kinds the same length as r before SetShares writes the
            // ceilings.
            c.Kinds = RemoveAt(c.Kinds, k);
            SetShares(c, r);
        }

        // every tag the theme file uses (scenery position tags, kind shares, value tags)
        private System.Collections.Generic.HashSet<string> UsedTags()
        {
            // Ordinal comparison makes tags differing only by case count as distinct; both the
            // scenery and cover lists are scanned, and null entries or tags are skipped.
            var used = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (FillCat[] cats in new[] { _spec.Cats, _spec.Cover })
            {
                if (cats == null) continue;
                foreach (FillCat d in cats)
                {
                    if (d == null) continue;
                    foreach (string tag in new[] { d.Pos, d.KTag, d.TS, d.TH, d.TW, d.TX, d.TZ, d.THue, d.TSat, d.TR, d.TV })
                        if (tag != null) used.Add(tag);
                }
            }
            return used;
        }

        /// <summary>
        /// Tries the wanted tag, then the tag with 2 through 999 appended (":n1k" taken gives
        /// ":n1k2"), and as a last resort the tag with "z" appended.
        /// </summary>
        private string UniqueTag(string want)
        {
            var used = UsedTags();
            if (!used.Contains(want)) return want;
            for (int i = 2; i < 1000; i++)
            {
                string t = want + i;
                if (!used.Contains(t)) return t;
            }
            return want + "z";
        }

        // the lab's own category prefix: :n1, :n2 ... all its tags are prefix + letter
        private string FreshPrefix()
        {
            // A prefix is free only when it and every suffixed tag ApplyTags would derive from it
            // are unused, so the whole set can be handed out at once; after 999 taken prefixes the
            // tick count gives a number outside that run.
            var used = UsedTags();
            for (int n = 1; n < 1000; n++)
            { string p = ":n" + n; if (!used.Contains(p) && !used.Contains(p + "k") && !used.Contains(p + "s") && !used.Contains(p + "h") && !used.Contains(p + "w") && !used.Contains(p + "x") && !used.Contains(p + "z") && !used.Contains(p + "u") && !used.Contains(p + "a")) return p; }
            return ":n" + Environment.TickCount.ToString(CultureInfo.InvariantCulture);
        }

        private static void ApplyTags(FillCat c, string p)
        {
            // The position, the spread tag TR and the brightness tag TV all share the bare prefix;
            // the other values get prefix plus one letter.
            c.Pos = p;
            c.KTag = p + "k"; c.TS = p + "s"; c.TH = p + "h"; c.TW = p + "w"; c.TX = p + "x";
            c.TZ = p + "z"; c.THue = p + "u"; c.TSat = p + "a"; c.TR = p; c.TV = p;
        }

        // a brand-new category on a fresh tag prefix: one kind (moss patches for cover, else a bush)
        private FillCat NewCat(bool cover)
        {
            var cat = new FillCat { Name = cover ? "patches" : "new",
                                     Base = cover ? 40 : 60 };
            ApplyTags(cat, FreshPrefix());
            // Only cover categories get cluster settings; a scenery category keeps FillCat's own
            // defaults for them.
            if (cover) { cat.Centres = 8; cat.Spread = 7; cat.Coherence = 0.7; }
            cat.Kinds = new[] { NewKind(cover ? "mosspatch" : "bush") };
            return cat;
        }

        private FillKind NewKind(string want)
        {
            string p = HasPiece(want) ? want : FirstPiece();
            // Upto 2 is the last-kind sentinel, so a lone kind gets the whole category; the scale
            // is a range from 0.8 with width 0.6 (0.8..1.4) and brightness uses the jitter mode.
            return new FillKind { K = p, Upto = 2, FootR = 1, S = Draw.Lin(0.8, 0.6), Br = Draw.Jv };
        }

        private string FirstPiece()
        {
            // The first piece of the first non-empty group is taken, with "bush" when the kit
            // lists no pieces at all.
            foreach (string[] cat in PieceKinds())
                if (cat.Length != 0) return cat[0];
            return "bush";
        }

        // a range or a spread needs the category's tag for that value (or its position's)
        // in the lab's seeding - created on the first switch
        private void EnsureTag(FillCat c, int which)
        {
            // Brightness uses TV; when missing it takes the first free tag of the position tag,
            // position+"2", and so on, or of ":nv" without a position.
            if (which == 7) { if (c.TV == null) c.TV = UniqueTag(c.Pos ?? ":nv"); return; }
            // Nothing happens when the value's slot already has a tag, so only the first switch to
            // range or spread creates one.
            if ((which == 0 ? c.TS : which == 1 ? c.TH : which == 2 ? c.TW : which == 3 ? c.TX : which == 4 ? c.TZ : which == 5 ? c.THue : c.TSat) != null) return;
            // A category without a position first gets one, because the value tag is built from
            // it.
            if (c.Pos == null) c.Pos = UniqueTag(":nq");
            string suf = which == 0 ? "s" : which == 1 ? "h" : which == 2 ? "w" : which == 3 ? "x" : which == 4 ? "z" : which == 5 ? "u" : "a";
            // Example: position ":n3" and which 1 gives ":n3h", or ":n3h2" if that is already
            // used.
            string tag = UniqueTag(c.Pos + suf);
            if (which == 0) c.TS = tag; else if (which == 1) c.TH = tag; else if (which == 2) c.TW = tag; else if (which == 3) c.TX = tag; else if (which == 4) c.TZ = tag; else if (which == 5) c.THue = tag; else c.TSat = tag;
        }

        // the collapsible piece picker: one button per kit piece; a piece the base kit
        // does not have shows amber
        private void KindPick(string key, string label, string tip, string current, Action<string> set)
        {
            // _kindOpen holds the key of the one picker that is open; clicking its button again
            // closes it by setting it to "".
            bool open = _kindOpen == key;
            GUILayout.BeginHorizontal();
            GUILayout.Space(14);
            GUILayout.Label(new GUIContent(label, tip), LabStyle.Label, GUILayout.Width(118));
            bool have = HasPiece(current); Color col = GUI.contentColor;
            // "(pick)" is the placeholder text, so it is not flagged amber as a missing piece.
            if (!have && current != "(pick)") GUI.contentColor = LabStyle.Amber;
            if (GUILayout.Button(new GUIContent(current + (open ? "     (pick one below)" : "     v"),
                                 have ? "click to pick another piece" : "the base kit has no piece '" + current + "'"),
                                 LabStyle.Btn, GUILayout.Height(24)))
            { _kindOpen = open ? "" : key; LabGui.Relayout(); }
            // The content colour is restored straight after the button so the amber tint doesn't
            // leak into later controls.
            GUI.contentColor = col;
            GUILayout.EndHorizontal();
            if (!open) return;
            string[][] names = PieceKinds();
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].Length == 0) continue;
                // CatNames is read at the same index as the groups from PieceKinds, so the two
                // must stay in the same order.
                GUILayout.Label(CatNames[i], LabStyle.Small);
                int n = 0;
                GUILayout.BeginHorizontal();
                foreach (string name in names[i])
                {
                    if (LabGui.Pick(name == current, name, GUILayout.Width(98), GUILayout.Height(22)))
                    { set(name); _kindOpen = ""; Touch("kind " + name); LabGui.Relayout(); }
                    // Starts a new row after every fourth button, so a group of ten shows as rows
                    // of 4, 4 and 2.
                    if (++n % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                }
                GUILayout.EndHorizontal();
            }
        }

        private static string ModeName(byte m)
        {
            switch (m)
            {
                case MFixed:  return "fixed";
                case MRange:  return "range";
                case MSpread: return "spread";
                case MJitter: return "jitter";
                default:      return "default";
            }
        }

        // what each kind of value may be set to, and where its drag bar spans
        private static void Limits(DK f, out double slMin, out double slMax, out double hMin, out double hMax, out double none, out int dec)
        {
            switch (f)
            {
                // slMin..slMax is the drag bar's span, hMin..hMax the hard limit for typed values,
                // none the value shown for the default mode, dec the decimals shown and kept.
                case DK.Scale:  slMin = 0.1;   slMax = 6;  hMin = 0.01; hMax = 60; none = 1;    dec = 2; break;
                case DK.Lean:   slMin = -0.6;  slMax = 0.6; hMin = -System.Math.PI; hMax = System.Math.PI; none = 0; dec = 3; break;
                // Hue's wide hard range lets values run past 1 and still fold onto the wheel.
                case DK.Hue:    slMin = 0;     slMax = 1;   hMin = -500; hMax = 500; none = 0.33; dec = 3; break;
                case DK.Sat:    slMin = 0;     slMax = 1;   hMin = 0;  hMax = 1;  none = 0;    dec = 2; break;
                default:        slMin = 0.2;   slMax = 2;   hMin = 0;  hMax = 4;  none = 1;    dec = 2; break;
            }
        }

        private static double Rd(double v, double lo, double hi)
        { return Math.Max(lo, Math.Min(hi, Math.Round(v, 4))); }

        // hue has no top end (any numbers fold into the wheel); everything else stays in range
        private static Draw LinOf(double lo, double hi, double hMin, double hMax, bool hue)
        {
            // Both ends are clamped to the hard limits and hi is raised to lo if below it. Example
            // for brightness (hard 0..4): 0.5..7 becomes start 0.5, width 3.5.
            double a = Rd(lo, hMin, hMax), b = Rd(hi, hMin, hMax);
            if (b < a) b = a;
            double w = Math.Round(b - a, 4);
            if (!hue)
            {
                // For values other than hue the width is trimmed so start plus width stays within
                // hMax.
                if (a + w > hMax) w = hMax - a;
                // Takes the width down by 1e-12 at a time, at most UndoDepth times, for a sum that
                // still rounds above hMax.
                for (int i = 0; a + w > hMax && i < UndoDepth; w -= 1e-12, i++) { }
                if (w < 0) w = 0;
            }
            return Draw.Lin(a, w);
        }

        private static bool SameDraw(Draw a, Draw b)
        {
            return a.Mode == b.Mode && Math.Abs(a.A - b.A) < 1e-9 && Math.Abs(a.B - b.B) < 1e-9;
        }

        private void DrawEdit(string key, string label, string tip, ref Draw d, DK f, Draw def, FillCat cat, int which)
        {
            double slMin, slMax, hMin, hMax, none; int dec;
            Limits(f, out slMin, out slMax, out hMin, out hMax, out none, out dec);
            // A value counts as pending when it differs from the theme as opened or saved.
            bool pending = !SameDraw(d, def);
            bool edited = false, changeMode = false;
            string fk = "th." + key;
            GUILayout.BeginHorizontal();
            GUILayout.Space(14);
            GUILayout.Label(new GUIContent(label, tip + (pending ? "   (changed since the theme was opened / saved)" : "")),
                            pending ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(74));

            switch (d.Mode)
            {
                case MFixed:
                    double fv = d.A;
                    // Typed values are clamped to the hard limits; the bar below only spans the
                    // drag range, but its result is clamped the same way.
                    if (NumBox(fk + ".a", ref fv, hMin, hMax, dec, 54))
                    { d = Draw.Const(Rd(fv, hMin, hMax)); edited = true; }
                    double f2 = fv;
                    // Moving the bar drops the number box's pending text so the box shows the new
                    // value.
                    if (RangeBar(ref fv, ref f2, slMin, slMax, true, dec)) { d = Draw.Const(Rd(fv, hMin, hMax)); edited = true; _nf.Remove(fk + ".a"); }
                    break;
                case MRange:
                    // The range is reconstructed as ordered ends even when the stored width is
                    // negative.
                    double lo = d.B >= 0 ? d.A : d.A + d.B, hi = d.B >= 0 ? d.A + d.B : d.A;
                    bool nrm = false;
                    // Typing a low end above the high end pushes the high end up with it; typing
                    // the high end below the low end, two lines down, pulls the low end down.
                    if (NumBox(fk + ".lo", ref lo, hMin, hMax, dec, 50)) { if (lo > hi) hi = lo; nrm = true; }
                    if (RangeBar(ref lo, ref hi, slMin, slMax, false, dec)) { nrm = true; _nf.Remove(fk + ".lo"); _nf.Remove(fk + ".hi"); }
                    if (NumBox(fk + ".hi", ref hi, hMin, hMax, dec, 50)) { if (hi < lo) lo = hi; nrm = true; }
                    if (nrm) { d = LinOf(lo, hi, hMin, hMax, f == DK.Hue); edited = true; }
                    break;
                case MSpread:
                    // A spread's total width may reach 2 pi for tilts and 6 otherwise; its drag
                    // bar spans only 0..1.2 or 0..1.
                    double cv = Math.Abs(d.A), cMax = f == DK.Lean ? 2 * System.Math.PI : 6;
                    if (NumBox(fk + ".c", ref cv, 0, cMax, dec, 54)) { d = Draw.Cen(Rd(cv, 0, cMax)); edited = true; }
                    double cLo = cv, cHi = cv;
                    if (RangeBar(ref cLo, ref cHi, 0, f == DK.Lean ? 1.2 : 1, true, dec)) { d = Draw.Cen(Rd(cLo, 0, cMax)); edited = true; _nf.Remove(fk + ".c"); }
                    GUILayout.Label("+-" + F(Math.Abs(d.A) / 2, dec), LabStyle.Small, GUILayout.Width(54));
                    break;
                case MJitter:
                    GUILayout.Label("jitter 0.82 .. 1.24  (the lab's)", LabStyle.LabelDim, GUILayout.ExpandWidth(true));
                    break;
                default:
                    GUILayout.Label("default  (" + F(none, dec) + ")", LabStyle.LabelDim, GUILayout.ExpandWidth(true));
                    break;
            }
            if (GUILayout.Button(new GUIContent(ModeName(d.Mode), "how the value is drawn: default (the generator's), fixed (one value), range (min .. max by the seed), spread (centred on 0), jitter (the lab's 0.82 .. 1.24). Click for the next."),
                                 LabStyle.BtnTiny, GUILayout.Width(52), GUILayout.Height(18))) changeMode = true;
            // The reset button is always drawn but only acts while the value is pending; edited
            // stays false so no tag is created for the restored mode.
            if (GUILayout.Button(new GUIContent("d", "back to " + DrawText(def) + " (the theme as opened / saved)"),
                                 pending ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20), GUILayout.Height(18)) && pending)
            { d = def; Touch(label); ForgetNums(fk); edited = false; LabGui.Relayout(); }
            GUILayout.EndHorizontal();

            if (changeMode)
            {
                // the next mode in the cycle, the value re-shaped to it; a new range / spread asks
                // the lab's seeding for its own tag on the first switch
                byte[] cyc = ModeCycle[(int)f];
                // A mode missing from this kind's cycle gives index -1, so the next mode is the
                // cycle's first.
                int i = Array.IndexOf(cyc, d.Mode);
                byte nm = cyc[(i + 1) % cyc.Length];
                d = ConvertMode(d, nm, f);
                if (nm == MRange || nm == MSpread) EnsureTag(cat, which);
                // Brightness makes sure of its TV tag on every mode switch, not just range or
                // spread.
                if (f == DK.Bright || which == 7) EnsureTag(cat, 7);
                // Stale box text is dropped because the box keys differ between modes.
                ForgetNums(fk);
                Step(label + " " + ModeName(nm));
                LabGui.Relayout();
            }
            if (edited)
            {
                // A value edited while in range or spread mode also gets its tag if it has none.
                if (d.Mode == MRange || d.Mode == MSpread) EnsureTag(cat, which);
                Touch(label);
            }
        }

        // drops the number boxes' pending text for one value
        private static void ForgetNums(string fk)
        {
            foreach (string s in new[] { ".a", ".lo", ".hi", ".c" }) _nf.Remove(fk + s);
        }

        // the value carried into the new mode: fixed and a new range start from the old middle,
        // a range stays as it is, a spread from a range keeps its width
        private static Draw ConvertMode(Draw d, byte to, DK f)
        {
            double slMin, slMax, hMin, hMax, none; int dec;
            Limits(f, out slMin, out slMax, out hMin, out hMax, out none, out dec);
            // The carried value: fixed keeps A, a range its midpoint (A 0.8, B 0.6 gives 1.1),
            // jitter 1.03 (the middle of 0.82..1.24) except for tilt and hue, and anything else
            // the kind's default value.
            double val = d.Mode == MFixed ? d.A : d.Mode == MRange ? d.A + d.B * 0.5 : d.Mode == MJitter && f != DK.Lean && f != DK.Hue ? 1.03 : none;
            // Tint leaves default mode at 0.3 rather than its default of 0.
            if (d.Mode == MDefault && f == DK.Sat) val = 0.3;
            val = Math.Max(hMin, Math.Min(hMax, val));
            switch (to)
            {
                case MDefault: return Draw.None;
                case MJitter:  return Draw.Jv;
                case MFixed:   return Draw.Const(Rd(val, hMin, hMax));
                case MRange:
                    if (d.Mode == MRange) return d;   // the same range back
                    // A range made from another mode starts with zero width at the carried value.
                    return Draw.Lin(Rd(val, hMin, hMax), 0);
                default:
                    double cMax2 = f == DK.Lean ? 2 * System.Math.PI : 6;
                    // A spread from a range keeps the range's width; otherwise it starts at 0.3
                    // for tilts and 0.2 for the rest.
                    return Draw.Cen(Rd(d.Mode == MRange ? Math.Abs(d.B) : f == DK.Lean ? 0.3 : 0.2, 0, cMax2));
            }
        }

        // a drag bar for lo..hi inside min..max (single = one thumb, one value); true when a thumb moved
        private static bool RangeBar(ref double lo, ref double hi, double min, double max, bool single, int dec)
        {
            Rect r = GUILayoutUtility.GetRect(40, 18, GUILayout.MinWidth(70), GUILayout.ExpandWidth(true), GUILayout.Height(18));
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event ev = Event.current;
            // The bar is inset 6 pixels each side so thumbs at the ends stay inside the rect.
            float x0 = r.x + 6;
            float w = Mathf.Max(1, r.xMax - 6 - x0);
            double span = Math.Max(1e-9, max - min);
            // Thumb positions are clamped to the bar, so values outside the drag span sit at its
            // ends.
            float xLo = x0 + (float)Math.Max(0, Math.Min(1, (lo - min) / span)) * w;
            float xHi = x0 + (float)Math.Max(0, Math.Min(1, (hi - min) / span)) * w;
            bool changed = false;
            switch (ev.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (ev.button == 0 && r.Contains(ev.mousePosition))
                    {
                        // Taking hotControl routes the following drag and release events to this
                        // bar even when the mouse leaves it.
                        GUIUtility.hotControl = id;
                        float mx = ev.mousePosition.x;
                        // With two thumbs the nearer one is grabbed; when they coincide, clicking
                        // right of them takes the high thumb, so overlapped thumbs can still be
                        // pulled apart.
                        if (single) _rbThumb = 0;
                        else if (Math.Abs(xHi - xLo) < 0.5f) _rbThumb = mx > xLo ? 1 : 0;
                        else _rbThumb = Math.Abs(mx - xLo) <= Math.Abs(mx - xHi) ? 0 : 1;
                        changed = RbSet(ev.mousePosition.x, x0, w, min, span, dec, single, ref lo, ref hi);
                        ev.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        changed = RbSet(ev.mousePosition.x, x0, w, min, span, dec, single, ref lo, ref hi);
                        ev.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        ev.Use();
                    }
                    break;
                case EventType.Repaint:
                    float cy = r.center.y;
                    GUI.DrawTexture(new Rect(x0, cy - 1.5f, w, 3), LabStyle.TexLine);
                    if (!single) GUI.DrawTexture(new Rect(xLo, cy - 3, Mathf.Max(2, xHi - xLo), 6), _texTeal);
                    GUI.DrawTexture(new Rect(xLo - 4, r.y + 2, 8, r.height - 4), _texTeal);
                    if (!single) GUI.DrawTexture(new Rect(xHi - 4, r.y + 2, 8, r.height - 4), _texTeal);
                    break;
            }
            return changed;
        }

        // the value under the mouse onto the dragged thumb (single = one value for both ends)
        private static bool RbSet(float mouseX, float x0, float w, double min, double span, int dec, bool single, ref double lo, ref double hi)
        {
            // The mouse position maps linearly onto min..max, rounded to the shown decimals.
            // Example: min 0.1, span 5.9, halfway gives 3.05.
            double frac = Math.Max(0, Math.Min(1, (mouseX - x0) / w));
            double v = Math.Round(min + frac * span, dec);
            // Returning false when the value is unchanged keeps a still drag from marking the
            // value as edited.
            if (single) { if (Math.Abs(v - lo) < 1e-12) return false; lo = v; hi = v; return true; }
            // The low thumb cannot pass the high one, and the high thumb cannot pass the low one.
            if (_rbThumb == 0) { v = Math.Min(v, hi); if (Math.Abs(v - lo) < 1e-12) return false; lo = v; return true; }
            v = Math.Max(v, lo); if (Math.Abs(v - hi) < 1e-12) return false; hi = v; return true;
        }

        private static string LandTip(string sellenor)
        {
            // LandGroupTips is read as pairs of key and tip; an unmatched key gives "", and a
            // trailing unpaired entry is never read.
            for (int i = 0; i + 1 < LandGroupTips.Length; i += 2)
                if (LandGroupTips[i] == sellenor) return LandGroupTips[i + 1];
            return "";
        }
    }
}
