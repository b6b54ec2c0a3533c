/*
 * Builds the WORDS sheet's text, rows and tree layout, and writes the mind demo's log lines.
 * BuildWords is the entry point. It resets the sheet state and recounts the lexicon, then fills
 * the summary strings and calls BuildWordsIslands and BuildWordsPicked, plus BuildWordRows and
 * BuildWordTree when any word exists, and finally sums a content height. The island comparison
 * reads _wdIsl and _wdOwnIsl, which LoadIslandWords fills from the sibling island-<k>-words.txt
 * files; WordsAdopted clears them for a new vale. DriveWords wires the speech bubbles' hue and
 * name callbacks once, then updates them and the demo.
 */
using System; 
using System.Collections.Generic; 
using System.IO; 
using System.Text; 
using Buddies.Evolution.Organism;
 
using UnityEngine; 
using UnityEngine.InputSystem; 
 
namespace Buddies.Lab 
{ 
    internal sealed partial class LabEvolution 
    { 
        // Demo log line: the buddy's self report, the card shown and the memory counts. 
        private void MdLog(Sim sim, float t) 
        { 
            // The header (time, tick, name, bio clock) is written first so that even the no-report
            // early return still logs who and when.
            SelfReport rep = Reports.SelfReportOf(sim); 
            var sb = new StringBuilder(640); 
            sb.Append("[EVO-MIND] demo +").Append(t.ToString("0.0", IC)) 
              .Append(" s: tick ").Append(_v.Tick.ToString(IC)).Append(' ') 
              .Append(LabText.Ascii(NameOf(sim.GenomeSeed))) 
              .Append(" bio ").Append(sim.Clocks.Bio.ToString(IC)); 
            // Without a valid report the GOOD, LOVES, BELONGS and AFRAID fields have nothing to
            // show, so the line ends here.
            if (!rep.Valid) { sb.Append(" -- no self report yet"); Debug.Log(sb.ToString()); return; } 
            sb.Append("  | GOOD id=").Append(rep.GoodAtAct) 
              .Append(" n=").Append(rep.GoodAtCount) 
              .Append(" \"").Append(LabText.Ascii(_mdGood)).Append('"'); 
            // Only the first 8 characters of the loved seed are printed, fewer if the seed is
            // shorter; a null seed prints "-".
            sb.Append("  | LOVES ").Append(rep.LovesSeed != null 
                ? rep.LovesSeed.Substring(0, Math.Min(8, rep.LovesSeed.Length)) : "-") 
              .Append(" bond=").Append(rep.LovesBond.ToString("0", IC)) 
              .Append(" \"").Append(LabText.Ascii(_mdLoves)).Append('"'); 
            sb.Append("  | BELONGS cell=").Append(rep.BelongsCell) 
              .Append(" landmark=").Append(rep.BelongsLandmark) 
              .Append(" home=").Append(rep.BelongsHome) 
              .Append(" n=").Append(rep.BelongsCount).Append('/').Append(rep.PlaceTotal) 
              .Append(" \"").Append(LabText.Ascii(_mdBelongs)).Append('"'); 
            sb.Append("  | AFRAID kind=").Append(rep.AfraidKind) 
              .Append(" \"").Append(LabText.Ascii(_mdAfraid)).Append('"'); 
            // The tag is "-" when no card is shown, otherwise SELF or NOW by _thShownSelf; a null
            // card text prints as empty quotes.
            sb.Append("  | CARD [").Append(_thShown == null ? "-" : 
                (_thShownSelf ? "SELF" : "NOW")).Append("] \"") 
              .Append(LabText.Ascii(_thShown ?? "")).Append('"'); 
            sb.Append("  | FRAGMENT \"").Append(LabText.Ascii(_thSelf.Text(sim, _nameFn) ?? "-")).Append('"'); 
            // _mdMem[0] is read only when _mdMemN is positive, so an empty memory list never
            // indexes the array.
            sb.Append("  | TOP MEMORY \"").Append(_mdMemN > 0 ? LabText.Ascii(_mdMem[0]) : "none yet").Append('"'); 
            sb.Append("  | surprise ").Append(rep.SurpriseTotal.ToString("0.00", IC)) 
              .Append(" trace ").Append(rep.TraceN) 
              .Append(" know ").Append(rep.KnowN) 
              .Append(" autobio ").Append(rep.AutobioCount) 
              .Append(" others ").Append(_mdOthN); 
            Debug.Log(sb.ToString()); 
        } 
        // Demo log line: the card the thought tab shows now. 
        private void ThoughtShownLog() 
        { 
            // Logs nothing unless MindDemoArg is set and _mdState equals 2; the time is seconds of
            // unscaled time since _mdT0.
            if (!MindDemoArg || _mdState != 2) return; 
            Debug.Log("[EVO-MIND] demo +" + (Time.unscaledTime - _mdT0).ToString("0.0", IC) 
                + " s: card -> [" + (_thShownSelf ? "SELF" : "NOW") + "] \"" 
                + LabText.Ascii(_thShown ?? "") + "\""); 
        } 
        // --- the WORDS sheet -------------------------------------------------------------- 
        // What the vale HAS (the lexicon, the living words first), what the picked buddy 
        // says and holds (its voice gene), the words' family tree over time, the dialect 
        // share, and how the run's other islands name the same meanings (their words.txt). 
 
        private static int WdCmp(LexWord a, LexWord b) 
        { 
            // Sort order: living words before dead ones. Living words go by most knowers, ties by
            // ascending id. Dead words go newest born first, ties by descending id.
            if (a.Alive != b.Alive) return a.Alive ? -1 : 1; 
            if (a.Alive)      // living: most knowers first, then id 
                return a.Knowers == b.Knowers ? a.Id.CompareTo(b.Id) : b.Knowers.CompareTo(a.Knowers); 
            // Dead words: a later Born sorts first, so recently lost words stay near the top of
            // the dead block.
            return a.Born == b.Born ? b.Id.CompareTo(a.Id) : b.Born.CompareTo(a.Born); 
        } 
 
        // The word's hue by its origin: 0 coined, 1 a misheard variant, 2 an arrival. 
        private static UnityEngine.Color WdHue(int origin) 
            => origin == 2 ? WD_ARRIVED : origin == 1 ? WD_VARIANT : WD_COINED; 
 
        /// <summary>
        /// Any meaning outside KIND_INFO's range, negative ones included, reads as "-".
        /// BuildWordsIslands then keys such words under "-", which ParseIslandWords never records,
        /// so they never match another island.
        /// </summary>
        private static string WdKind(int kind) 
        { 
            if (kind < 0 || kind >= Norvanor.KIND_INFO.Length) return "-"; 
            return Norvanor.KIND_INFO[kind].Name; 
        } 
 
        // How long ago a tick count was, at three ticks a second at 1x. A negative count 
        // reads as zero, never as a negative time. 
        private static string WdAgo(long ticks) 
        { 
            // Example: 300 ticks is 100 s, not under 90, so 1.67 min prints as "1 min ago". 20000
            // ticks is about 6667 s, or 111 min, so it prints "1.9 h ago".
            double secs = Math.Max(0, ticks) / 3.0; 
            if (secs < 90) return ((int)secs).ToString(IC) + " s ago"; 
            double mins = secs / 60.0; 
            if (mins < 90) return ((int)mins).ToString(IC) + " min ago"; 
            return (mins / 60.0).ToString("0.0", IC) + " h ago"; 
        } 
 
        // The styles are cached: made once, lazily, instead of a fresh GUIStyle per label 
        // on every immediate-mode GUI pass. 
        private void EnsureWordStyles() 
        { 
            // A non-null _wdSt marks all five styles as built, since they are assigned together
            // below.
            if (_wdSt != null) return; 
            _wdSt = new GUIStyle(LabStyle.Head) { alignment = TextAnchor.MiddleCenter, wordWrap = false, 
                clipping = TextClipping.Clip, richText = false, fontSize = 15 }; 
            _wdSubSt = new GUIStyle(LabStyle.Small) { alignment = TextAnchor.MiddleCenter, wordWrap = false, 
                clipping = TextClipping.Clip, richText = false, fontSize = 10 }; 
            _wdNewSt = new GUIStyle(LabStyle.Small) { alignment = TextAnchor.MiddleCenter, wordWrap = false, 
                clipping = TextClipping.Clip, richText = false, fontSize = 9, fontStyle = FontStyle.Bold }; 
            _wdTagSt = new GUIStyle(LabStyle.Small) { alignment = TextAnchor.MiddleCenter, wordWrap = false, 
                clipping = TextClipping.Clip, richText = false, fontSize = 12, fontStyle = FontStyle.Bold }; 
            _wdTinyR = new GUIStyle(LabStyle.Small) { alignment = TextAnchor.MiddleRight, wordWrap = false, 
                clipping = TextClipping.Clip, richText = false, fontSize = 11 }; 
        } 

        /// <summary> Every runner island's lexicon, read from the run folder above this vale's island folder. </summary>
        private void LoadIslandWords(string dir) 
        { 
            // All island state is reset first, so every exit path below, the exception path
            // included, leaves no stale islands from an earlier read.
            _wdIsl.Clear(); 
            _wdOwnIsl = -1; 
            _wdIslNote = ""; 
            try 
            { 
                // The path is normalised to forward slashes without a trailing one before it is
                // split, so "a\b\island-3\" and "a/b/island-3" give the same segments.
                string[] parts = (dir ?? "").TrimEnd('/', '\\').Replace('\\', '/') 
                                 .Split(new[] { '/' }, StringSplitOptions.None); 
                int ownIns = -1, own = -1; 
                // The last segment shaped "island-<int>" wins. Example: "runs/r1/island-3/vale"
                // gives own = 3 and ownIns = 2.
                for (int i = 0; i < parts.Length; i++) 
                    if (parts[i].StartsWith("island-", StringComparison.Ordinal) 
                        && int.TryParse(parts[i].Substring(7), out int k)) { own = k; ownIns = i; } 
                // ownIns must be above zero because the run folder is everything before the island
                // segment; a path that starts with the island segment has no run folder to scan.
                if (own < 0 || ownIns <= 0) { _wdIslNote = "this vale is not a runner island (a lab save): no other island to compare"; return; } 
                _wdOwnIsl = own; 
                // In the example the run folder is "runs/r1". If that folder does not exist, the
                // method returns with no note and with _wdOwnIsl already set.
                string root = string.Join("/", parts, 0, ownIns); 
                if (!Directory.Exists(root)) return; 
                string[] files = Directory.GetFiles(root, "island-*-words.txt"); 
                // An ordinal sort orders the names as strings, so "island-10" comes before
                // "island-2"; this is the order in which BuildWordsIslands shows at most 7
                // islands.
                Array.Sort(files, StringComparer.Ordinal); 
                for (int i = 0; i < files.Length; i++) 
                { 
                    string name = Path.GetFileName(files[i]); 
                    // The id is whatever lies between "island-" and "-words.txt". Example:
                    // "island-12-words.txt" yields "12". A non-numeric middle fails TryParse and
                    // the file is skipped, as is this vale's own file.
                    if (!int.TryParse(name.Substring(7, name.Length - 7 - "-words.txt".Length), out int id)) continue; 
                    if (id == own) continue; 
                    WdIsland isl = ParseIslandWords(File.ReadAllText(files[i]), id); 
                    if (isl != null) _wdIsl.Add(isl); 
                } 
                // The note is set only when the run folder existed but held no other island's
                // file.
                if (_wdIsl.Count == 0) _wdIslNote = "island " + own + " of " + LabText.Ascii(Path.GetFileName(root)) + ": no other island-<k>-words.txt in the run"; 
            } 
            catch (Exception ex) { _wdIsl.Clear(); _wdIslNote = "could not read the islands' words: " + LabText.Ascii(ex.Message); } 
        } 
 
        /// <summary> An island's words.txt: an "epoch" line restarts the tally; a word line has its text 
        /// second, means= and knowers= fields and its state last. Only alive and DIALECT words with 
        /// knowers count, and per meaning the word with the most knowers is kept. </summary> 
        private static WdIsland ParseIslandWords(string text, int id) 
        { 
            // Only lines after the last "epoch " line count, because each epoch line clears the
            // tallies and keeps that line as Epoch.
            WdIsland ws = new WdIsland { Id = id }; 
            // Splitting on '\n' alone leaves any '\r' on a line; the Trim below removes it, so the
            // last field reads as a bare state word.
            string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); 
            for (int i = 0; i < lines.Length; i++) 
            { 
                string ln = lines[i].Trim(); 
                if (ln.Length == 0) continue; 
                if (ln.StartsWith("epoch ", StringComparison.Ordinal)) 
                { 
                    ws.Top.Clear(); ws.TopK.Clear(); ws.Alive = 0; 
                    ws.Epoch = ln; 
                    continue; 
                } 
                // Fields are split on single spaces, so a double space yields an empty field. A
                // line needs at least 4 fields for text, means, knowers and state to be present.
                string[] f = ln.Split(new[] { ' ' }, StringSplitOptions.None); 
                if (f.Length < 4) continue; 
                string text2 = f[1]; 
                string means = null; int knowers = 0; 
                for (int j = 2; j < f.Length; j++) 
                { 
                       // The scan runs through the last field as well, but a state word matches
                       // neither prefix. A missing or unparsable knowers= stays 0 and drops the
                       // line below.
                       if (f[j].StartsWith("means=", StringComparison.Ordinal)) means = f[j].Substring(6); 
                    else if (f[j].StartsWith("knowers=", StringComparison.Ordinal)) int.TryParse(f[j].Substring(8), out knowers); 
                } 
                string state = f[f.Length - 1];   // alive | DIALECT | dead 
                if (knowers <= 0) continue; 
                // Dead words and words with no knowers are excluded. Alive counts every living or
                // DIALECT word, including those with no meaning.
                if (state == "alive" || state == "DIALECT") 
                { 
                    ws.Alive++; 
                    // Per meaning, only a strictly larger knower count replaces the kept word, so
                    // ties keep the earlier line. Example: "a ka means=M knowers=3 alive" then "b
                    // ro means=M knowers=5 DIALECT" keeps "ro".
                    if (means != null && !(means == "-")) 
                        if (!ws.TopK.TryGetValue(means, out int bk) || knowers > bk) { ws.TopK[means] = knowers; ws.Top[means] = text2; } 
                } 
            } 
            return ws; 
        } 

        private void BuildWordsIslands(MindLexicon v) 
        { 
            // With no own island or no other islands there is no comparison, only a hint line.
            // Lines are appended to _wdIslLines, which BuildWords cleared first.
            if (_wdOwnIsl < 0 || _wdIsl.Count == 0) 
            { 
                if (v != null && v.Words.Count > 0) _wdIslLines.Add("one vale open: only this vale's dialect share shows. OPEN a runner island (OPEN NEWEST) to compare islands" + (_wdIslNote.Length > 0 ? " -- " + _wdIslNote : "")); 
                else if (_wdIslNote.Length > 0) _wdIslLines.Add(_wdIslNote); 
                return; 
            } 
            // This vale's living words by the meaning's name (the one with the most knowers). 
            _wdMine.Clear(); 
            // _wdMine maps a meaning's name to the index of this vale's living word with the most
            // knowers; ties keep the first. A null lexicon leaves the map empty, so v.Words is
            // never read below.
            if (v != null) 
                for (int i = 0; i < v.Words.Count; i++) 
                { 
                    LexWord w = v.Words[i]; 
                    if (w.Alive && w.Meaning >= 0) 
                    { 
                        string mk = WdKind(w.Meaning); 
                        if (!_wdMine.TryGetValue(mk, out int bi) || w.Knowers > v.Words[bi].Knowers) _wdMine[mk] = i; 
                    } 
                } 
            _wdIslLines.Add("DIALECT GAP  -  island " + _wdOwnIsl + " (open) against the run's other islands: meanings with the same word"); 
            // Only the first 7 islands in file-name order get a line.
            for (int i = 0; i < _wdIsl.Count && i < 7; i++) 
            { 
                WdIsland isl = _wdIsl[i]; 
                int named = 0, same = 0; 
                // named counts the meanings both vales have a top word for; same counts those
                // where the texts match exactly. Example: 3 same of 4 named passes 0.75 to Pct.
                foreach (var kv in _wdMine) 
                    if (isl.Top.TryGetValue(kv.Key, out string wt)) 
                    { 
                        named++; 
                        if (string.Equals(wt, v.Words[kv.Value].Text, StringComparison.Ordinal)) same++; 
                    } 
                _wdIslLines.Add("island " + isl.Id + ": " 
                    + (named == 0 ? "no meaning named in both (" + isl.Alive + " living words there)" 
                                 : same + " of " + named + " meanings named in both have the same word (" + Pct((double)same / named) + "), " + isl.Alive + " living words there")); 
            } 
        } 

        private void RefreshWords() 
        { 
            // Rebuilds only while the Words tab is the one showing.
            if (_con != ConTab.Words) return; 
            BuildWords(); 
        } 

        private void BuildWords() 
        { 
            // The reset comes before any early return, so a missing vale or a non-mind vale leaves
            // _wdOk false with no rows, tree or island lines.
            _wdOk = false; 
            _wdN = 0; 
            _wdMore = 0; 
            _wdTree.Clear(); 
            _wdLanes = 0; 
            _wdIslLines.Clear(); 
            if (_v == null) { _wdNote = "no vale -- FOUND one in the strip above"; return; } 
            if (!_v.MindVale) 
            { 
                _wdNote = "WORDS: a MIND vale only (" 
                    + (_v.BodyVale ? "this vale's founders are body lives" : "this vale's founders are older lives") 
                    + ") -- coining, hearing and the lexicon are mind-genome features. FOUND a vale: the default founders are mind lives."; 
                return; 
            } 
            // The counts are refreshed before the lexicon and its tallies are read below.
            MindWords.Recount(_v, false); 
            MindLexicon lex = _v.Lexicon; 
            _wdOk = true; 
            var sb = new StringBuilder(160); 
            if (lex == null || lex.Words.Count == 0) 
            { 
                _wdSum1 = "no word has been coined yet"; 
                _wdSum2 = "a buddy that attends strongly to a Kind it has no word for, with a hearer in reach, may coin one (the first came at about tick 184 with 16 founders)"; 
                _wdDial = "dialect: no words, no dialect"; 
                _wdTableHead = "THE LEXICON  -  empty"; 
            } 
            else 
            { 
                // The "of" figure is the fixed literal 1024, not a value read from the lexicon.
                _wdSum1 = "coined " + lex.Coinages.ToString(IC) + "   variants " + lex.Variants.ToString(IC) 
                    + "   arrived " + lex.Arrived.ToString(IC) + "   in the lexicon " + lex.Words.Count.ToString(IC) 
                    + " of " + 1024.ToString(IC); 
                _wdSum2 = "alive " + lex.AliveN.ToString(IC) + "   known by 2 or more " + lex.Known2N.ToString(IC) 
                    + "   dialect " + lex.DialectN.ToString(IC) + "   heard by the young from a parent " + lex.KinHeard.ToString(IC) 
                    + (lex.Refused > 0 ? "   refused (full) " + lex.Refused.ToString(IC) : ""); 
                sb.Length = 0; 
                // With no living words the share prints "0%" instead of dividing by zero.
                sb.Append("dialect: ").Append(lex.DialectN.ToString(IC)).Append(" of ").Append(lex.AliveN.ToString(IC)) 
                  .Append(" living words (").Append(lex.AliveN > 0 ? Pct((double)lex.DialectN / lex.AliveN) : "0%") 
                  .Append(") are still spoken though their coiner is gone from the vale"); 
                _wdDial = sb.ToString(); 
                _wdTableHead = "THE LEXICON  -  " + lex.Words.Count.ToString(IC) + " word" + (lex.Words.Count == 1 ? "" : "s") 
                    + ", " + lex.AliveN.ToString(IC) + " alive  (born = vale time ago at 1x)"; 
            } 
            // The island and picked-buddy sections are built even for an empty lexicon; rows and
            // tree need at least one word.
            BuildWordsIslands(lex); 
            BuildWordsPicked(lex); 
            if (lex != null && lex.Words.Count > 0) 
            { 
                BuildWordRows(lex); 
                BuildWordTree(lex, _v.Tick); 
            } 
            // The height adds up the sections: 18 per island line, 20 per table row (at least one
            // row, so the empty table keeps a line), 18 more if rows were cut, and 14 per tree
            // lane plus 26, or 24 when the tree is empty.
            float h = 114f + _wdIslLines.Count * 18f + MD_PROGRESS_S; 
            h += 86f; 
            h += 40f + Mathf.Max(1, _wdN) * 20f + (_wdMore > 0 ? 18f : 0f) + MD_PROGRESS_S; 
            h += 38f + (_wdTree.Count > 0 ? _wdLanes * 14f + 26f : 24f) + 24f; 
            _wdH = h; 
        } 

        // The lexicon table: the first 40 words in WdCmp order, each with its tooltip. 
        private void BuildWordRows(MindLexicon lex) 
        { 
            // Words are copied into _wdSort so the lexicon's own order is left alone by the sort.
            _wdSort.Clear(); 
            for (int i = 0; i < lex.Words.Count; i++) _wdSort.Add(lex.Words[i]); 
            _wdSort.Sort(WdCmpFn); 
            int shown = Math.Min(_wdSort.Count, 40); 
            // _wdMore is the count beyond the 40 shown, which the sheet reports and the height
            // allows for.
            _wdMore = _wdSort.Count - shown; 
            for (int i = 0; i < shown; i++) 
            { 
                LexWord w = _wdSort[i]; 
                // WdRow objects are reused across builds and the list only grows. This relies on
                // BuildWords resetting _wdN to 0, so i and _wdN stay equal and every index is in
                // range.
                if (i >= _wdRows.Count) _wdRows.Add(new WdRow()); 
                WdRow row = _wdRows[_wdN++]; 
                row.W = w; 
                row.Word = w.Text; 
                row.Hue = WdHue(w.Origin); 
                row.Means = WdKind(w.Meaning); 
                // A variant's coiner is the hearer who misheard it and is marked "~ ". A word with
                // no coiner shows "arrived".
                row.Coiner = w.Coiner != null ? (w.Origin == 1 ? "~ " : "") + NameOf(w.Coiner) : "arrived"; 
                row.Knowers = w.Knowers.ToString(IC); 
                row.Born = WdAgo(_v.Tick - w.Born); 
                row.Said = w.Said.ToString(IC); 
                row.State = w.Dialect ? "DIALECT" : w.Alive ? "alive" : "dead"; 
                row.StateHue = w.Dialect ? LabStyle.Gold : w.Alive ? LabStyle.Green : LabStyle.Dim2; 
                // A parent id that no longer resolves in the lexicon leaves parent null, and the
                // tooltip shows "?".
                string parent = w.Parent >= 0 && lex.ById(w.Parent) != null ? lex.ById(w.Parent).Text : null; 
                row.Tip.text = row.Word; 
                row.Tip.tooltip = "\"" + w.Text + "\" means " + WdKind(w.Meaning) + ". " 
                    + (w.Origin == 0 ? "Coined by " + (w.Coiner != null ? NameOf(w.Coiner) : "?") + "." 
                       : w.Origin == 1 ? "A variant of \"" + (parent ?? "?") + "\", misheard by " + (w.Coiner != null ? NameOf(w.Coiner) : "?") + "." 
                       : "Arrived in a migrant's ledger (coiner unknown).") 
                    + " Born " + row.Born + ", said " + w.Said.ToString() + " times, held by " + w.Knowers.ToString() + " living buddies" 
                    + (w.Dialect ? " -- a DIALECT word: still spoken, its coiner is gone." : w.Alive ? "." : " -- nobody holds it now."); 
            } 
        } 

        // The descendant tree: the newest living words (up to WD_TREE_MAX), then the most 
        // recently born dead ones; one lane per word, each word's descendants below it. 
        private void BuildWordTree(MindLexicon lex, long now) 
        { 
            // Selection: when too many words are alive, they are sorted by birth and the oldest
            // are removed, keeping the newest WD_TREE_MAX. Any room left is filled with dead
            // words, newest born first.
            var pick = new List<LexWord>(40); 
            for (int i = 0; i < lex.Words.Count; i++) 
                if (lex.Words[i].Alive) pick.Add(lex.Words[i]); 
            if (pick.Count > WD_TREE_MAX) 
            { 
                pick.Sort((x, y) => x.Born.CompareTo(y.Born)); 
                pick.RemoveRange(0, pick.Count - WD_TREE_MAX); 
            } 
            if (pick.Count < WD_TREE_MAX) 
            { 
                var dead = new List<LexWord>(); 
                for (int i = 0; i < lex.Words.Count; i++) 
                    if (!lex.Words[i].Alive) dead.Add(lex.Words[i]); 
                dead.Sort((x, y) => y.Born.CompareTo(x.Born)); 
                for (int i = 0; i < dead.Count && pick.Count < WD_TREE_MAX; i++) pick.Add(dead[i]); 
            } 
            if (pick.Count == 0) return; 
            // index maps a word id to its position in pick. A word whose parent was not picked
            // becomes a root, so the tree covers only the picked words.
            var index = new Dictionary<int, int>(); 
            for (int i = 0; i < pick.Count; i++) index[pick[i].Id] = i; 
            var children = new List<int>[pick.Count]; 
            var roots = new List<int>(); 
            var lastBorn = new long[pick.Count]; 
            for (int i = 0; i < pick.Count; i++) 
            { 
                lastBorn[i] = pick[i].Born; 
                if (pick[i].Parent >= 0 && index.TryGetValue(pick[i].Parent, out int pi)) 
                { 
                    if (children[pi] == null) children[pi] = new List<int>(); 
                    children[pi].Add(i); 
                } 
                else roots.Add(i); 
            } 
            // A word's line reaches at least to its youngest child's birth. 
            for (int i = 0; i < pick.Count; i++) 
            { 
                // Example: a dead parent born at tick 100 whose picked children were born at 140
                // and 180 gets lastBorn 180, so its line reaches the youngest branch.
                if (pick[i].Parent >= 0 && index.TryGetValue(pick[i].Parent, out int pi) && pick[i].Born > lastBorn[pi]) 
                    lastBorn[pi] = pick[i].Born; 
            } 
            // Orders by birth tick, ties by id, so lane order is stable from build to build.
            Comparison<int> byBorn = (x, y) => pick[x].Born != pick[y].Born 
                ? pick[x].Born.CompareTo(pick[y].Born) : pick[x].Id.CompareTo(pick[y].Id); 
            roots.Sort(byBorn); 
            var laneOf = new int[pick.Count]; 
            var order = new List<int>(pick.Count); 
            var stack = new Stack<int>(); 
            // Roots are pushed in reverse, so the earliest-born root pops first. The walk is
            // depth-first pre-order: each word's lane comes right before its subtree's lanes, and
            // a subtree occupies consecutive lanes below its parent.
            for (int i = roots.Count - 1; i >= 0; i--) stack.Push(roots[i]); 
            while (stack.Count > 0) 
            { 
                int n = stack.Pop(); 
                laneOf[n] = order.Count; 
                order.Add(n); 
                if (children[n] != null) 
                { 
                    // Children are pushed in reverse birth order for the same reason, so the
                    // oldest child takes the lane right under its parent.
                    children[n].Sort(byBorn); 
                    for (int i = children[n].Count - 1; i >= 0; i--) stack.Push(children[n][i]); 
                } 
            } 
            long first = long.MaxValue; 
            for (int i = 0; i < pick.Count; i++) 
                if (pick[i].Born < first) first = pick[i].Born; 
            // X positions are fractions of the time from the earliest picked birth to now. The
            // span is at least 1 so that first == now does not divide by zero.
            double span = Math.Max(1.0, (double)(now - first)); 
            for (int lane = 0; lane < order.Count; lane++) 
            { 
                int n = order[lane]; 
                LexWord w = pick[n]; 
                int parentLane = -1; 
                if (w.Parent >= 0 && index.TryGetValue(w.Parent, out int pi)) parentLane = laneOf[pi]; 
                // A living word runs to now. A dead one runs to its youngest picked child's birth,
                // or to its own birth when it has none. Example: first = 100, now = 300, a living
                // word born at 150 gives X0 = 0.25 and X1 = 1.
                long end = w.Alive ? now : Math.Max(w.Born, lastBorn[n]); 
                _wdTree.Add(new WdNode { W = w, X0 = (float)((w.Born - first) / span), X1 = (float)((end - first) / span), 
                    Lane = lane, ParentLane = parentLane, Hue = WdHue(w.Origin), Alive = w.Alive, Dialect = w.Dialect }); 
            } 
            _wdLanes = order.Count; 
            _wdAxis0 = "tick " + first.ToString(IC); 
            _wdAxis1 = "tick " + now.ToString(IC) + " (now)"; 
        } 

        // The picked buddy's voice gene and the coined words its ledger holds. 
        private void BuildWordsPicked(MindLexicon lex) 
        { 
            Sim sim = PickedLife; 
            var sb = new StringBuilder(160); 
            if (sim == null) 
            { 
                _wdVoiceHead = "THE PICKED BUDDY'S WORDS"; 
                _wdVoice = "pick a buddy on the map or in the list"; 
                _wdHolds = ""; 
                return; 
            } 
            string name = NameOf(sim.GenomeSeed); 
            _wdVoiceHead = "WORDS OF " + LabText.Ascii(name).ToUpperInvariant(); 
            MindVoice voice = MindWords.VoiceOf(sim); 
            if (voice == null) 
            { 
                _wdVoice = name + " is not a MIND life (" + KindTag(sim) + " genome): no voice gene, no coined words"; 
                _wdHolds = ""; 
                return; 
            } 
            // The header text says 8 syllables; the loop prints however many Syl holds.
            sb.Append("its 8 syllables:"); 
            for (int i = 0; i < voice.Syl.Length; i++) sb.Append(' ').Append(voice.Syl[i]); 
            // Fidelity is read on a 0 to 255 scale; example: 204 gives Pct of 0.8.
            sb.Append("   (hears a new word right ").Append(Pct(voice.Fidelity / 255.0)).Append(" of the time)"); 
            _wdVoice = sb.ToString(); 
            sb.Length = 0; 
            int held = 0, listed = 0; 
            WordSlot[] ledger = sim.WordsLedger; 
            if (ledger != null && lex != null) 
            { 
                // Ledger slots below index 16 are skipped. A slot counts only if its word resolves
                // in the vale's lexicon through IdOf and ById.
                for (int i = 16; i < ledger.Length; i++) 
                { 
                    WordSlot slot = ledger[i]; 
                    if (slot == null || slot.W == null) continue; 
                    LexWord w = lex.ById(lex.IdOf(slot.W)); 
                    if (w == null) continue; 
                    held++; 
                    // At most 12 words are written out; the rest are counted and shown as "+N
                    // more".
                    if (listed < 12) 
                    { 
                        sb.Append(listed == 0 ? "" : "   ").Append(w.Text).Append(" (").Append(WdKind(w.Meaning)) 
                          .Append(", heard ").Append(slot.N).Append("x)"); 
                        listed++; 
                    } 
                } 
            } 
            if (held > listed) sb.Append("   +").Append(held - listed).Append(" more"); 
            _wdHolds = held == 0 ? "holds no coined word yet" : "holds " + held.ToString() + ": " + sb.ToString(); 
        } 

        private UnityEngine.Color WdHueOfSeed(string seed) 
        { 
            // A null seed, or one without a stored hue, falls back to teal.
            if (seed == null || !_hues.TryGetValue(seed, out UnityEngine.Color hue)) return LabStyle.Teal; 
            return hue; 
        } 

        // A new vale was adopted: forget the speech and the islands read for the old one. 
        private void WordsAdopted() 
        { 
            _wb.Clear(); 
            _wdIsl.Clear(); 
            // With _wdOwnIsl at -1, BuildWordsIslands shows no island comparison until
            // LoadIslandWords runs for the new vale.
            _wdOwnIsl = -1; 
            _wdIslNote = ""; 
            _wdScan = 0; 
        } 

        private void DriveWords(float dt) 
        { 
            if (_v == null) return; 
            // A null _wdHueFn marks the first pass. The method-group delegate is created and
            // handed to _wb only then, not on every call.
            if (_wdHueFn == null) 
            { 
                // Built once: the speakers' hues and dex names for the speech bubbles. 
                _wdHueFn = WdHueOfSeed; 
                _wb.HueOf = _wdHueFn; 
                _wb.NameOf = _nameFn; 
            } 
            // Unscaled time is used, so Unity's timeScale does not change the bubbles' pace.
            _wb.Update(_v, Time.unscaledTime); 
            DriveWordsDemo(dt); 
        } 
    } 
} 
