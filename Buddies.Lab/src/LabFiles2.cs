using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Buddies.Data.Market;
using UnityEngine;

namespace Buddies.Lab
{
    // THE FILES, the rows half: the kind rows, the stations behind them, the catalogue's deeds
    // and what this session sent to the phone. PHONE mirrors what THIS session sent, never read
    // from the phone.
    internal sealed partial class LabFiles
    {
        // the station the bar acts on: the selected kind's
        public IBench Bench { get { return BenchOf(Kinds[_sel]); } }

        // the station that owns a kind's files (null: not up, or DEEDS)
        internal IBench BenchOf(string kind)
        {
            // Returns null for a station that is not up yet; Habitat, Theme and Kits also give
            // null when they do not implement IBench.
            switch (kind)
            {
                case "buddy-tune": return _app.BuddyBench;
                case "voice": return _app.VoiceBench;
                case "moves": return _app.MovesBench;
                case "ui": return _app.UiLayout == null ? null : _app.UiLayout.Bench;
                case "layout": return _app.Habitat as IBench;
                case "theme": return _app.Theme as IBench;
                case "kit": return _app.Kits as IBench;
                case "text": return _app.TextBench;
                case "sound": return _app.SoundBench;
                default: return null;
            }
        }

        /// <summary>
        /// Anything that is not a style kind, DEEDS included, maps to the Files station.
        /// </summary>
        internal static StyleLabApp.Station StationOf(string kind)
        {
            switch (kind)
            {
                case "buddy-tune": return StyleLabApp.Station.Buddy;
                case "voice": return StyleLabApp.Station.Voice;
                case "moves": return StyleLabApp.Station.Moves;
                case "ui": return StyleLabApp.Station.UiLayout;
                case "layout": return StyleLabApp.Station.Habitat;
                case "theme": return StyleLabApp.Station.Theme;
                case "kit": return StyleLabApp.Station.Kits;
                case "text": return StyleLabApp.Station.Text;
                case "sound": return StyleLabApp.Station.Sound;
                default: return StyleLabApp.Station.Files;
            }
        }

        /// <summary>
        /// A preset kind is one LabDisk keeps on disk; its files list in the presets panel, not in
        /// _files.
        /// </summary>
        private static bool IsPreset(string k) { return Array.IndexOf(LabDisk.Kinds, k) >= 0; }

        private static string FolderOf(string k)
        {
            if (k == "kit") return LabKitFiles.ParamsDir;
            if (k == "deeds") return LabPublish.Vale;
            return LabPaths.Presets(k);
        }

        private void Refresh()
        {
            // Set first, so the 2.5 s wait holds even if a later read throws.
            _nextRefresh = Time.unscaledTime + 2.5f;
            Catalogue cat = null;
            var warn = new List<string>();
            // A catalogue that cannot be read leaves cat null, and each row and the DEEDS list
            // says so; warn keeps the reasons.
            try { cat = LabPublish.Read(warn); } catch { }
            for (int i = 0; i < Kinds.Length; i++)
            {
                try { _rows[i] = MakeRow(Kinds[i], cat); }
                catch (Exception e) { _rows[i] = new Row { Saved = "?", Baked = "unreadable: " + LabText.Ascii(e.Message) }; }
            }
            var last = LabBuild.LastOf("install");
            _lastInstallLine = last == null ? "" : "the last INSTALL: " + LabBuild.ShortTime(last.Time) + " " + LabBuild.KindWord(last.Flavour) + " " + last.ResultText;
            _lastInstallOk = last == null || last.Ok;
            RemakeKeyLines();
            // the open kind's FILE list: its station's own list
            string k = Kinds[_sel];
            _files.Clear();
            _filesWhy = null;
            _deeds.Clear();
            if (k == "deeds") { Deeds(cat, warn); return; }
            // Preset kinds keep _files empty because their list draws from the presets editor.
            if (IsPreset(k)) return; // the presets list in their own panel
            var b = BenchOf(k);
            // Only the station's own exceptions are caught; the message goes into _filesWhy for
            // the panel.
            try { if (b != null) b.BenchList(_files); /* else: the station is not up -- the PANEL line says so */ }
            catch (Exception e) { _filesWhy = "the list failed: " + LabText.Ascii(e.Message); }
        }

        private Row MakeRow(string kind, Catalogue cat)
        {
            var r = new Row();
            // SAVED = the JSON files in the kind's folder (DEEDS has no save)
            if (kind != "deeds")
                r.Saved = Count(FolderOf(kind), "*.json").ToString(CultureInfo.InvariantCulture);
            // BAKED = what the next APK ships (the build reads StreamingAssets/Presets + the catalogue)
            if (IsPreset(kind))
            {
                var bd = LabDisk.ReadBaked(kind);
                // A problem comes first, then no entry, then the entry's name and short md5. VOICE
                // reads "silent" when nothing is baked.
                r.Baked = bd.Problem != null ? "PROBLEM: " + bd.Problem
                    : bd.Entry == null ? (kind == "voice" ? "(none -- silent)" : "(none)")
                    : "'" + bd.Entry.name + "' " + LabText.Short(bd.Entry.md5);
            }
            else if (cat != null)
            {
                int au = 0, th = 0;
                // Only "authored" and "themed" deeds are counted here; other kinds count only in
                // the DEEDS total.
                foreach (var d in cat.Deeds) { if (d.Kind == "authored") au++; else if (d.Kind == "themed") th++; }
                // Singular only for exactly one, e.g. 1 gives "1 vale deed" and 0 or 3 give "…
                // vale deeds".
                if (kind == "layout") r.Baked = au + " vale deed" + (au == 1 ? "" : "s");
                else if (kind == "theme") r.Baked = th + " theme deed" + (th == 1 ? "" : "s");
                else if (kind == "kit") r.Baked = cat.Kits.Count + " baked";
                else r.Baked = cat.Deeds.Count + " deed" + (cat.Deeds.Count == 1 ? "" : "s") + ", " + cat.Kits.Count + " kit" + (cat.Kits.Count == 1 ? "" : "s");
            }
            else r.Baked = "the catalogue does not read";
            // Comes only from _phone, filled from this session's adb lines, so a restart shows
            // "-".
            r.Phone = _phone.TryGetValue(kind, out string p) ? p : "-";
            return r;
        }

        // the files matching the pattern in the folder (0 when it is missing or unreadable)
        private static int Count(string dir, string pattern)
        {
            // A missing folder, or a failed listing, counts as 0 rather than failing the row.
            try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern).Length : 0; }
            catch { return 0; }
        }

        private void Deeds(Catalogue cat, List<string> warn)
        {
            if (cat == null)
            {
                _deeds.Add("the catalogue does not read: " + string.Join(" | ", warn.ToArray()));
                return;
            }
            foreach (var d in cat.Deeds)
                _deeds.Add("deed  " + d.Id + "   '" + d.Name + "'   " + d.Kind + "   " + d.Price + " bits   kit " + d.Kit + "   md5 " + LabText.Short(d.Md5) + "   " + d.Made);
            foreach (var k in cat.Kits)
                _deeds.Add("kit   " + k.Id + "   '" + k.Label + "'   md5 " + LabText.Short(k.Md5) + "   " + k.Made);
            // Reached only when the catalogue reads but has no deeds and no kits.
            if (_deeds.Count == 0) _deeds.Add("nothing published yet: the next build ships the built-in deeds only");
        }

        // what happened on the phone, from the button's own line (this session)
        private void WatchPhone()
        {
            bool busy = _app.Adb.Busy;
            // Parses the adb line only once the action has finished, and only when it matches a
            // known phone message; any other line leaves the rows alone.
            if (_adbWas && !busy && PhoneLine(_app.Adb.Line, out string kind, out string name, out bool cleared))
            {
                _phone[kind] = cleared ? "cleared " + DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture)
                                       : "'" + name + "' " + DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
                _nextRefresh = 0f;
            }
            _adbWas = busy;
        }

        // "PREVIEW ON PHONE: '<name>' is on the phone ..." / "PREVIEW ON PHONE: the phone opens a
        // TEST vale with '<name>'" / "PREVIEW ON PHONE: an amber PREVIEW <kind> has landed ..." /
        // "PREVIEW CLEARED: the phone runs its baked <kind> ..." -> the kind's row (the line is
        // ours, same session -- the parse matches the ASCII prefixes)
        internal static bool PhoneLine(string line, out string kind, out string name, out bool cleared)
        {
            kind = ""; name = ""; cleared = false;
            if (string.IsNullOrEmpty(line)) return false;
            // The TEST-vale prefix is tested before pfx2 because the two messages take different
            // parses; the TEST-vale line is always the layout kind.
            const string pfx = "PREVIEW ON PHONE: the phone opens a TEST vale with '";
            if (line.StartsWith(pfx, StringComparison.Ordinal))
            {
                int q = line.IndexOf('\'', pfx.Length);
                if (q < 0) return false;
                name = line.Substring(pfx.Length, q - pfx.Length);
                kind = "layout";
                return true;
            }
            const string pfx2 = "PREVIEW ON PHONE: '";
            if (line.StartsWith(pfx2, StringComparison.Ordinal))
            {
                // The name runs up to "' is on the phone", so a name containing a quote still
                // parses in full.
                int q = line.IndexOf("' is on the phone", pfx2.Length, StringComparison.Ordinal);
                if (q < 0) return false;
                // The kind is the word after "an amber PREVIEW ", looked for only after the name;
                // without that phrase the line is not counted.
                int am = line.IndexOf("an amber PREVIEW ", q, StringComparison.Ordinal);
                if (am < 0) return false;
                int kb = am + "an amber PREVIEW ".Length;
                int ke = line.IndexOf(' ', kb);
                // Fails when no space ends the kind word (-1) or the word is empty (ke == kb).
                if (ke <= kb) return false;
                name = line.Substring(pfx2.Length, q - pfx2.Length);
                kind = line.Substring(kb, ke - kb);
                return true;
            }
            const string pfx3 = "PREVIEW CLEARED: the phone runs its baked ";
            if (line.StartsWith(pfx3, StringComparison.Ordinal))
            {
                int kb = pfx3.Length;
                int ke = line.IndexOf(' ', kb);
                if (ke <= kb) return false;
                kind = line.Substring(kb, ke - kb);
                cleared = true;
                return true;
            }
            return false;
        }
    }
}
