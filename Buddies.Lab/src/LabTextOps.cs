using System;
using System.Collections.Generic;
using Buddies.Cards.Codex;
using Buddies.UI;
using Buddies.UI.Kit;
using CodexOp = Buddies.UI.TextPreset.CodexOp;
using StepOp = Buddies.UI.TextPreset.StepOp;

namespace Buddies.Lab
{
    /// <summary>
    /// The pure half of TEXT: nothing here touches a file or the link. Every change is
    /// built on a clone of the working preset, and a change the codex's or tutorial's own
    /// reader newly refuses is never returned.
    /// </summary>
    /// <remarks>
    /// A codex section has ONE identity that never changes -- its HOME chapter and its id,
    /// "{chapter}#{id}". The chapter a section CURRENTLY sits in is recomputed by the walk
    /// from the codex's own ops, never part of a section's key.
    /// </remarks>
    internal static class LabTextOps
    {
        /// <summary>
        /// The privacy chapter is searched only on request, and its opening lines are never hidden.
        /// </summary>
        private const string PrivacyChapter = "privacy";
        private const string IntroId = "intro";
        private const int MaxSwap = 1000;

        /// <summary>
        /// Swap modes; ModeWord falls back to the word/phrase wording for any value it does not
        /// name.
        /// </summary>
        private const byte SwapWord = 0, SwapWhole = 1, SwapAnywhere = 2;
        /// <summary>
        /// Where flags are bits and combine, e.g. 3 = screens + codex and 6 = codex + tutorial.
        /// </summary>
        private const byte WhereScreens = 1, WhereCodex = 2, WhereTutorial = 4;

        /// <summary>
        /// Values for TextHit.Kind and TextHit.Part. Replace compares hits against them, so they
        /// must stay distinct within each group.
        /// </summary>
        private const int KindCodex = 0, KindStep = 1, KindCode = 2, KindCatalogue = 3;
        private const int PartTitle = 0, PartText = 1, PartChapterTitle = 2, PartChapterSummary = 3;
        private const int StepLine = 0, StepTag = 1, StepHint = 2, StepVariant = 3;

        /// <summary>One sweep over a coherent text: which codex op owns each section of it
        /// NOW, which chapters the codex's own ops set up, and which keys a hide op holds --
        /// recomputed from scratch, never cached on a preset.</summary>
        public static TextOpsWalk WalkOps(TextPreset p, TextSources src)
        {
            // A null preset or source gives an empty walk whose OpKey is never allocated. Callers
            // that read OpKey must only do so after a walk with both present.
            var w = new TextOpsWalk();
            if (p == null || src == null) return w;
            // OpKey is indexed like CodexOps at the time of the walk. Once a list has been edited,
            // its indices hold only if removals run from high to low, or the walk is done again.
            w.OpKey = new string[p.CodexOps.Count];

            // 1. What every chapter is at the START of this op list: the game's own
            //    sections keep their own ids, and the sections of a chapter an op sets up
            //    are keyed under that chapter.
            foreach (var gid in src.CodexIds)
            {
                // A listed id with no markup adds no sections. Later ops can still name that
                // chapter because HasChapter reports it.
                string gm = src.MarkupOf(gid);
                if (gm == null) continue;
                // The game's sections take their own chapter as their home, so their key never
                // changes even if a later op moves them.
                foreach (var sp in TextPreset.SplitChapter(gm, gid).Sections)
                    Put(w, gid, sp.Id, gid + "#" + sp.Id);
            }
            // Every chapter op is registered before any other op is walked, so an op can name a
            // new chapter whatever its place in the list.
            for (int i = 0; i < p.CodexOps.Count; i++)
            {
                CodexOp op = p.CodexOps[i];
                // A chapter op that shadows a game chapter, or repeats an earlier chapter op, is
                // ignored. Only the first one defines the chapter.
                if (op.Op != "chapter" || src.HasChapter(op.Ch) || w.NewChapters.Contains(op.Ch)) continue;
                w.NewChapters.Add(op.Ch);
                foreach (var sp in TextPreset.SplitChapter(TextPreset.ChapterMarkup(op), op.Ch).Sections)
                    Put(w, op.Ch, sp.Id, op.Ch + "#" + sp.Id);
            }

            // 2. The ops, in order: the stream of ops IS the history of the whole file.
            for (int i = 0; i < p.CodexOps.Count; i++)
            {
                CodexOp op = p.CodexOps[i];
                // Chapter and head ops do not place or move sections, so they get no OpKey.
                if (op.Op == "chapter" || op.Op == "head") continue;
                if (!Exists(w, src, op.Ch)) continue;           // references a chapter nothing sets up
                // A null key means no section currently sits at (op.Ch, op.Id). Ops are resolved
                // by where the section sits now, not by its home.
                string key = w.KeyAt(op.Ch, op.Id);
                switch (op.Op)
                {
                    case "add":
                        // An add that reuses a present id leaves OpKey null, so no section claims
                        // that op.
                        if (key != null) continue;              // id clash with a present section
                        // An added section's home is the chapter named in its add op. This stays
                        // its key even after it moves.
                        key = op.Ch + "#" + op.Id;
                        Put(w, op.Ch, op.Id, key);
                        w.Added.Add(key);
                        w.OpKey[i] = key;
                        break;
                    case "edit":
                        // An edit with a null key is kept but counts for no section; the Model
                        // marks its staleness against the chapter instead.
                        w.OpKey[i] = key;
                        break;
                    case "hide":
                        // OpKey is set before the null check, so a hide of a missing section still
                        // has its slot written, as null.
                        w.OpKey[i] = key;
                        if (key == null) break;
                        // A hidden section leaves both maps. WithMove and a second hide can no
                        // longer find it, but HiddenIn keeps the chapter it was in.
                        w.At.Remove(op.Ch + "\t" + op.Id);      // it leaves where it sat
                        w.Loc.Remove(key);
                        w.HiddenIn[key] = op.Ch;                // the chapter it reads in
                        break;
                    case "move":
                        w.OpKey[i] = key;
                        if (key == null) break;
                        // A move with no To stays inside its chapter, which only reorders. The
                        // walk does not track order, so this changes nothing here.
                        string to = op.To ?? op.Ch;
                        if (!Exists(w, src, to)) break;         // invalid move: no-op
                        // A cross-chapter move is dropped when the target chapter already has a
                        // section with that id, so two keys never share one slot.
                        if (to == op.Ch || !w.At.ContainsKey(to + "\t" + op.Id))
                        {
                            w.At.Remove(op.Ch + "\t" + op.Id);  // it leaves where it sat...
                            Put(w, to, op.Id, key);             // ...then lands in the target chapter
                        }
                        break;
                }
            }
            return w;
        }

        private static void Put(TextOpsWalk w, string ch, string id, string key)
        {
            // At and Loc must always change together. At goes from "chapter\tid" to a key, and Loc
            // goes from a key to its current chapter.
            w.At[ch + "\t" + id] = key;
            w.Loc[key] = ch;
        }
        private static bool Exists(TextOpsWalk w, TextSources src, string ch)
        {
            return src.HasChapter(ch) || w.NewChapters.Contains(ch);
        }

        /// <summary>"chapter#id" -> the chapter (the one the game's own screens read it in).</summary>
        public static string HomeOf(string key)
        {
            // The first '#' splits the key. A key starting with '#', or with no '#', has no home
            // and gives "".
            int i = key == null ? -1 : key.IndexOf('#');
            return i > 0 ? key.Substring(0, i) : "";
        }
        /// <summary>"chapter#id" -> the id.</summary>
        public static string IdOf(string key)
        {
            // Ids may hold '#': "a#b#c" gives "b#c". A key with no '#' gives an empty id.
            int i = key == null ? -1 : key.IndexOf('#');
            return i < 0 ? "" : key.Substring(i + 1);
        }

        /// <summary>A chapter's text before ANY codex op: the game's own markup, or the
        /// markup of the op that sets up a new chapter.</summary>
        private static string BaseMarkup(TextPreset p, TextSources src, string ch)
        {
            // The game's markup wins over a chapter op of the same id, matching step 1 of WalkOps,
            // which ignores such ops.
            string gm = src.MarkupOf(ch);
            if (gm != null) return gm;
            if (p != null)
                foreach (CodexOp op in p.CodexOps)
                    if (op.Op == "chapter" && op.Ch == ch) return TextPreset.ChapterMarkup(op);
            return null;
        }

        /// <summary>One section of the codex as the walk has it NOW -- title and text after
        /// every edit op that touches it, in order. <c>false</c> only when no add op in this
        /// preset creates it AND the base text of that chapter has no such section.</summary>
        /// <remarks>
        /// An edit's title applies only to a section that is not a chapter's opening lines;
        /// the opening lines never have a title.
        /// </remarks>
        public static bool SectionText(TextPreset p, TextSources src, TextOpsWalk w, string key, out string title, out string body, out bool intro)
        {
            title = null; body = ""; intro = false;
            if (p == null || src == null || key == null) return false;
            string ch = HomeOf(key), id = IdOf(key);
            bool found = false;
            // An added section takes its words from the one add op the walk tied to this key, not
            // from any base markup.
            if (w != null && w.Added.Contains(key))
            {
                for (int i = 0; i < p.CodexOps.Count; i++)
                {
                    if (p.CodexOps[i].Op != "add" || i >= w.OpKey.Length || w.OpKey[i] != key) continue;
                    title = p.CodexOps[i].Title;
                    body = p.CodexOps[i].Body ?? "";
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                // This fallback also covers keys whose home is a new chapter, read from that
                // chapter op's markup.
                string gm = BaseMarkup(p, src, ch);
                if (gm == null) return false;                   // the game has no such chapter
                TextPreset.SectionPart game = TextPreset.SplitChapter(gm, ch).Of(id);
                if (game == null) return false;                 // the game has none: nothing to edit
                title = game.Title; body = game.Body; intro = game.Intro;
                found = true;
            }
            // Edit ops apply in list order and each non-null field overwrites the last, so the
            // last edit wins per field. A null field leaves the earlier value.
            if (w != null)
                for (int i = 0; i < p.CodexOps.Count; i++)
                {
                    CodexOp op = p.CodexOps[i];
                    if (op.Op != "edit" || i >= w.OpKey.Length || w.OpKey[i] != key) continue;
                    if (op.Title != null && !intro) title = op.Title;
                    if (op.Body != null) body = op.Body;
                }
            // An opening can never have a title, even one taken from an add op.
            if (intro) title = null;                            // an opening has none to show
            return found;
        }

        /// <summary>The section's GAME-OWNED words, before any op (an edit's baseline).</summary>
        public static bool GameSection(TextSources src, string key, out string title, out string body, out string md5)
        {
            return BaseSection(null, src, key, out title, out body, out md5);
        }

        /// <summary>One section before any op: from the game's own chapter, or, with a
        /// preset, from the op that sets up a new chapter. md5 is the game's base of the
        /// section, null when the section comes from a chapter op. <c>false</c> when there
        /// is no such section.</summary>
        public static bool BaseSection(TextPreset p, TextSources src, string key, out string title, out string body, out string md5)
        {
            title = null; body = ""; md5 = null;
            string ch = HomeOf(key);
            // The game's markup is tried first. The preset's chapter op is read only when the game
            // lacks the chapter.
            string gm = src == null ? null : src.MarkupOf(ch);
            bool gameOwned = false;
            if (gm == null && p != null && src != null) { gm = BaseMarkup(p, src, ch); gameOwned = gm != null; }
            if (gm == null) return false;
            TextPreset.SectionPart game = TextPreset.SplitChapter(gm, ch).Of(IdOf(key));
            if (game == null) return false;
            title = game.Title; body = game.Body;
            // md5 is null whenever the markup came from a chapter op, since there is then no game
            // text to remember.
            md5 = gameOwned ? null : game.GameBase;
            return true;
        }

        /// <summary>The whole codex under the preset's ops, as the CODEX pane draws it.</summary>
        public static TextCodexModel Model(TextPreset p, TextSources src)
        {
            var m = new TextCodexModel();
            if (p == null || src == null) return m;
            var notes = new List<string>();
            // Staleness is worked out again before the ops' StaleWhy values are read below.
            p.CheckStale(src.CodexIds, src.MarkupOf, src.Script, notes);
            m.Notes.AddRange(notes);
            // Swaps do not apply to the codex view: this is its own copy.
            TextPreset q = p.Clone();
            // Swaps are cleared on the clone only, so the caller's preset keeps its swaps.
            q.Swaps.Clear();
            TextPreset.CodexView view = q.ApplyCodexAll(src.CodexIds, src.MarkupOf);
            // The walk is built from the unchanged p, so its OpKey indices line up with p.CodexOps
            // in the loop below.
            TextOpsWalk w = WalkOps(p, src);
            m.Walk = w;
            var editedKeys = new HashSet<string>(StringComparer.Ordinal);
            var opStale = new Dictionary<string, string>(StringComparer.Ordinal);
            var headEdited = new HashSet<string>(StringComparer.Ordinal);
            var chapStale = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < p.CodexOps.Count; i++)
            {
                CodexOp op = p.CodexOps[i];
                string key = i < w.OpKey.Length ? w.OpKey[i] : null;
                if (op.Op == "edit" && key != null) editedKeys.Add(key);
                if (op.Op == "head") headEdited.Add(op.Ch);
                if (op.StaleWhy == null) continue;
                // The first stale op seen for a section is the reason shown. Later reasons for the
                // same key are dropped.
                if (key != null) { if (!opStale.ContainsKey(key)) opStale[key] = op.StaleWhy; }
                else if (!chapStale.ContainsKey(op.Ch)) chapStale[op.Ch] = op +  ": " + op.StaleWhy;
            }
            int num = 0;
            foreach (string ch in view.Order)
            {
                string markup;
                // A chapter named in Order but with no markup is drawn as MISSING with an
                // upper-cased id as its title.
                view.Markup.TryGetValue(ch, out markup);
                var chap = new TextChap { Id = ch, Num = ++num,
                    New = w.NewChapters.Contains(ch), HeadEdited = headEdited.Contains(ch),
                    Privacy = ch == PrivacyChapter };
                if (chapStale.TryGetValue(ch, out string why)) chap.Stale = why;
                if (markup == null)
                {
                    chap.Missing = true;
                    chap.Title = ch.ToUpperInvariant();
                }
                else
                {
                    TextPreset.HeadOf(markup, out string tt, out string sm);
                    chap.Title = tt ?? ch.ToUpperInvariant();
                    chap.Summary = sm ?? "";
                    foreach (TextPreset.SectionPart sp in TextPreset.SplitChapter(markup, ch).Sections)
                    {
                        // A section the walk does not know falls back to a key homed in the
                        // chapter where it is drawn.
                        string key = w.KeyAt(ch, sp.Id) ?? (ch + "#" + sp.Id);
                        var sec = new TextSec { Key = key, Home = HomeOf(key), Id = sp.Id,
                            Chapter = ch, Title = sp.Title, Intro = sp.Intro,
                            Added = w.Added.Contains(key), Edited = editedKeys.Contains(key),
                            Moved = HomeOf(key) != ch };
                        if (opStale.TryGetValue(key, out string ow)) sec.Stale = ow;
                        chap.Secs.Add(sec);
                        m.ByKey[key] = sec;
                    }
                }
                // The hidden sections surface in the chapter they read in -- shown in
                // place, told apart by a flag and badge (never moved by up/down: they are
                // away, not between the visible sections).
                foreach (KeyValuePair<string, string> kv in w.HiddenIn)
                {
                    if (kv.Value != ch) continue;
                    SectionText(p, src, w, kv.Key, out string ht, out _, out bool hin);
                    var hsec = new TextSec { Key = kv.Key, Home = HomeOf(kv.Key), Id = IdOf(kv.Key),
                        Chapter = ch, Title = ht, Intro = hin, Hidden = true,
                        Added = w.Added.Contains(kv.Key), Edited = editedKeys.Contains(kv.Key) };
                    if (opStale.TryGetValue(kv.Key, out string hw)) hsec.Stale = hw;
                    chap.Secs.Add(hsec);
                    m.ByKey[kv.Key] = hsec;
                }
                List<TextSec> vis = chap.Secs.FindAll(x => !x.Hidden);
                for (int i = 0; i < vis.Count; i++)
                {
                    // The opening never moves. When vis[0] is an opening, vis[1] cannot move up
                    // past it, e.g. [intro, a, b] lets only b go up.
                    vis[i].CanUp = !vis[i].Intro && i > 0 && (i != 1 || !vis[0].Intro);
                    // With an opening first, the section just after it cannot move up, but the
                    // opening itself can still hold index 0 and never moves down.
                    vis[i].CanDown = !vis[i].Intro && i < vis.Count - 1;
                }
                foreach (TextSec s in chap.Secs)
                {
                    s.Label = (s.Intro ? "(the opening lines)" : LabText.Ascii(s.Title ?? "?")) + "   {#" + s.Id + "}";   // the token, visible
                    var b = new List<string>();
                    if (s.Added) b.Add("NEW");
                    if (s.Edited) b.Add("EDITED");
                    if (s.Moved) b.Add("MOVED IN");
                    if (s.Hidden) b.Add("HIDDEN");
                    if (s.Stale != null) b.Add("CHANGED IN THE GAME");
                    s.Badges = string.Join("  ", b.ToArray());
                }
                chap.Label = chap.Num.ToString("00") + "  " + LabText.Ascii(chap.Title) + "   (" + ch + ")";
                var cb = new List<string>();
                if (chap.New) cb.Add("NEW CHAPTER");
                if (chap.HeadEdited) cb.Add("TITLE EDITED");
                if (chap.Missing) cb.Add("MISSING");
                if (chap.Stale != null) cb.Add("CHANGED IN THE GAME");
                int changed = 0;
                // The count covers added, edited, moved and hidden sections. Stale-only sections
                // are not counted.
                foreach (TextSec s in chap.Secs) if (s.Added || s.Edited || s.Moved || s.Hidden) changed++;
                if (changed > 0) cb.Add(changed + " CHANGED");
                chap.Badges = string.Join("  ", cb.ToArray());
                m.Chapters.Add(chap);
                m.ById[ch] = chap;
            }
            return m;
        }

        /// <summary>Every <c>FAIL</c> problem the codex's OWN reader (<c>CodexText.Parse</c>
        /// and <c>CodexText.ValidateSet</c>) finds in the codex under the preset, each
        /// located to its line and its text.</summary>
        public static List<CodexFail> CodexFails(TextPreset p, TextSources src)
        {
            var fails = new List<CodexFail>();
            if (p == null || src == null) return fails;
            // Unlike Model, swaps are kept here, so a swap that reaches the codex is judged as the
            // game would read it.
            TextPreset.CodexView view = p.ApplyCodexAll(src.CodexIds, src.MarkupOf);
            var chs = new List<CodexChapter>();
            var lines = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (string id in view.Order)
            {
                if (!view.Markup.TryGetValue(id, out string markup) || markup == null) continue;
                // The file name passed in is id + ".txt". Cross-chapter problems below are matched
                // back to chapters by stripping that suffix.
                CodexChapter ch = CodexText.Parse(id, markup, id + ".txt");
                chs.Add(ch);
                lines[id] = TextPreset.Lines(markup);
                // Only FAIL problems count. Other problems from the reader are ignored.
                foreach (CodexProblem pr in ch.Problems)
                    if (pr.Fail) fails.Add(Fail(id, pr, lines[id]));
            }
            var cross = new List<CodexProblem>();
            CodexText.ValidateSet(chs, cross);
            foreach (CodexProblem pr in cross)
            {
                // A file without ".txt" is used as the id as it is. Its line text is then empty
                // unless it happens to match a chapter id.
                string id = pr.File == null || !pr.File.EndsWith(".txt", StringComparison.Ordinal)
                    ? (pr.File ?? "") : pr.File.Substring(0, pr.File.Length - 4);
                lines.TryGetValue(id, out List<string> ls);
                fails.Add(Fail(id, pr, ls));
            }
            return fails;
        }

        private static CodexFail Fail(string id, CodexProblem pr, List<string> ls)
        {
            // Line is 1-based. A line out of range, or 0, gives empty text instead of throwing.
            string text = ls != null && pr.Line >= 1 && pr.Line <= ls.Count ? ls[pr.Line - 1].Trim() : "";
            // This keeps the text to 90 characters: 87 kept plus "...".
            if (text.Length > 90) text = text.Substring(0, 87) + "...";
            return new CodexFail { Chapter = id, Message = pr.Message ?? "", Line = pr.Line, LineText = text };
        }

        /// <summary>The codex's FAIL problems the CANDIDATE newly brings -- a multiset
        /// rule, so a fail the working copy already has never blocks a change.
        /// Per-line, so moving a clean line does not count as breaking its neighbour.</summary>
        public static List<CodexFail> NewCodexFails(TextPreset was, TextPreset cand, TextSources src)
        {
            // Counts each fail key in the working copy. A candidate fail is new only after every
            // equal old fail is used up, e.g. 2 old and 3 new of one key gives 1 fresh.
            var remaining = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (CodexFail f in CodexFails(was, src))
            {
                remaining.TryGetValue(f.Key, out int n);
                remaining[f.Key] = n + 1;
            }
            var fresh = new List<CodexFail>();
            foreach (CodexFail f in CodexFails(cand, src))
            {
                if (remaining.TryGetValue(f.Key, out int n) && n > 0) remaining[f.Key] = n - 1;
                else fresh.Add(f);
            }
            return fresh;
        }

        /// <summary><c>null</c> when there is no new FAIL problem; otherwise one sentence,
        /// codepage-clean, naming the reader's own problems (chapter, line, message, and
        /// the line's text).</summary>
        public static string Say(List<CodexFail> fails)
        {
            if (fails == null || fails.Count == 0) return null;
            var sb = new System.Text.StringBuilder("the codex's own reader says: ");
            // At most three fails are spelled out. With 5, the text ends "; and 2 more".
            for (int i = 0; i < fails.Count && i < 3; i++)
            {
                CodexFail f = fails[i];
                if (i > 0) sb.Append("; ");
                sb.Append(f.Chapter).Append(" line ").Append(f.Line).Append(": ").Append(f.Message);
                if (f.LineText.Length > 0) sb.Append(" (\"").Append(f.LineText).Append("\")");
            }
            if (fails.Count > 3) sb.Append("; and ").Append(fails.Count - 3).Append(" more");
            // The whole sentence goes through LabText.Ascii, so reader messages and line text come
            // out in the same charset as the rest of the UI.
            return LabText.Ascii(sb.ToString());
        }

        /// <summary>The op's own broken parameters first, then whether it has gone stale,
        /// then what the reader newly says about the whole codex under the candidate.</summary>
        private static string CheckCodex(TextPreset was, TextPreset cand, TextSources src, CodexOp op)
        {
            if (op != null)
            {
                // A fault in the op's own fields is reported before anything else, so a broken op
                // is never reported as merely stale.
                string opr = TextPreset.CodexOpProblem(op);
                if (opr != null) return opr;
            }
            // op must be the very object held in cand.CodexOps, so that the CheckStale on cand
            // below is what sets op.StaleWhy.
            if (op != null)
            {
                var staleOut = new List<string>();
                // Re-derive staleness against the game's current text.
                cand.CheckStale(src.CodexIds, src.MarkupOf, null, staleOut);
                // A stale op is refused even when the reader would accept the codex.
                if (op.StaleWhy != null) return "it cannot be applied: " + op.StaleWhy;
            }
            // With a null op, only the reader's new fails are judged. Removals pass through here.
            return Say(NewCodexFails(was, cand, src));
        }

        /// <summary>Write one section's words (the add op it already has, its edit op, or a
        /// new edit op). Words that are the game's own again collapse to NO op. Null +
        /// <paramref name="why"/> when refused.</summary>
        public static TextPreset WithSectionEdit(TextPreset work, TextSources src, string key, string title, string body, out string why, out string done)
        {
            return WithSectionEdit(work, src, key, title, body, true, out why, out done);
        }

        private static TextPreset WithSectionEdit(TextPreset work, TextSources src, string key, string title, string body, bool check, out string why, out string done)
        {
            why = null; done = "";
            // The walk is built from work, and the indices below are used on its clone q, so they
            // line up until q is changed.
            TextOpsWalk w = WalkOps(work, src);
            if (!SectionText(work, src, w, key, out string oldTitle, out string oldBody, out bool intro))
            { why = "the section " + key + " is not in the codex now"; return null; }
            // A hidden section cannot be edited, since its key has left the walk's placement maps.
            if (w.HiddenIn.ContainsKey(key))
            { why = "the section is HIDDEN -- SHOW it again first, then edit it"; return null; }
            // Any title given for an opening is thrown away, not refused.
            if (intro) title = null;
            string newTitle = title == null ? null : title.Trim();
            // Line ends are made "\n" before any comparison, so CRLF-only differences count as no
            // change.
            body = (body ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            if (!intro && string.IsNullOrEmpty(newTitle))
            { why = "a section needs a title"; return null; }
            if (TextPreset.Norm(body).Length == 0)
            { why = "a section needs some text (to take it away, use HIDE)"; return null; }

            // Compared against the current text after ops, not the game's. This only decides
            // whether there is anything to do.
            bool titleOK = intro || newTitle == (oldTitle ?? "").Trim();
            bool bodyOK = TextPreset.Norm(body) == TextPreset.Norm(oldBody);
            // Refused only when nothing ACTUALLY changes.
            if (titleOK && bodyOK) { why = "nothing changed"; return null; }

            var q = work.Clone();
            CodexOp op = null;
            int editAt = -1;
            // editAt ends on the LAST edit op for the key.
            for (int i = 0; i < q.CodexOps.Count && i < w.OpKey.Length; i++)
                if (q.CodexOps[i].Op == "edit" && w.OpKey[i] == key) editAt = i;
            // For an added section the add op is the single place its words live.
            if (w.Added.Contains(key))
            {
                for (int i = 0; i < q.CodexOps.Count && i < w.OpKey.Length; i++)
                    if (q.CodexOps[i].Op == "add" && w.OpKey[i] == key) { op = q.CodexOps[i]; break; }
                if (op == null) { why = "the new section's op is gone"; return null; }
                op.Title = newTitle;
                op.Body = body;
                // A section resolves to ONE add op: any older edit op speaks for nothing now.
                for (int i = q.CodexOps.Count - 1; i >= 0; i--)
                    if (i < w.OpKey.Length && q.CodexOps[i].Op == "edit" && w.OpKey[i] == key)
                        q.CodexOps.RemoveAt(i);
                done = "the new section '" + IdOf(key) + "' now reads as you wrote it";
            }
            else
            {
                // Collapse to NO op when the words are the game's own: an edit that changes
                // nothing is not an op.
                if (!BaseSection(work, src, key, out string gT, out string gB, out string gM))
                { why = "the game's text of " + key + " is not found"; return null; }
                bool titleSame = intro || newTitle == (gT ?? "").Trim();
                bool bodySame = TextPreset.Norm(body) == TextPreset.Norm(gB);
                // Words equal to the baseline remove every edit op of the section and add none. A
                // title edit made to match its old text therefore also undoes any body edit.
                if (titleSame && bodySame)
                {
                    for (int i = q.CodexOps.Count - 1; i >= 0; i--)
                        if (i < w.OpKey.Length && q.CodexOps[i].Op == "edit" && w.OpKey[i] == key)
                            q.CodexOps.RemoveAt(i);
                    done = "the section '" + IdOf(key) + "' is back to the game's own words";
                }
                else
                {
                    if (editAt >= 0)
                    {
                        // op is taken before the removals below. Removing lower indices moves the
                        // op in the list, but this reference stays valid.
                        op = q.CodexOps[editAt];
                        for (int i = editAt - 1; i >= 0; i--)   // the last edit op speaks for the section; earlier ones go
                            if (q.CodexOps[i].Op == "edit" && w.OpKey[i] == key) q.CodexOps.RemoveAt(i);
                    }
                    else
                    {
                        // A new edit names the chapter the section sits in NOW, because the walk
                        // resolves edits by current place. It falls back to the home chapter.
                        if (!w.Loc.TryGetValue(key, out string at)) at = HomeOf(key);
                        op = new CodexOp { Op = "edit", Ch = at, Id = IdOf(key) };
                        q.CodexOps.Add(op);
                    }
                    // Only fields that differ from the baseline are stored. A null field means the
                    // game's own.
                    op.Title = titleSame ? null : newTitle;
                    op.Body = bodySame ? null : body;
                    // The game text being replaced is stored as Base, so staleness can later be
                    // found against it. It is null for sections of a new chapter.
                    op.Base = gM;
                    done = "the section '" + IdOf(key) + "' now reads as you wrote it" + (gM != null ? " (it remembers the game's text it replaced)" : "");
                }
            }
            if (op != null)
            {
                // The op is checked again after its fields were rewritten, even when check is
                // false.
                string textWhy = TextPreset.CodexOpProblem(op);
                if (textWhy != null) { why = textWhy; return null; }
            }
            // Replace passes check = false and judges the whole candidate once, at the end of the
            // codex pass.
            if (check) why = CheckCodex(work, q, src, op);
            return why == null ? q : null;
        }

        /// <summary>The chapter's own title block (the codex's "# " line and the summary
        /// under it): a head op, or NO op when it is the game's own again.</summary>
        public static TextPreset WithHead(TextPreset work, TextSources src, string ch, string title, string summary, out string why, out string done)
        {
            why = null; done = "";
            TextPreset q = work.Clone();
            title = (title ?? "").Trim();
            summary = (summary ?? "").Trim();
            CodexOp op = null;
            // The last chapter op for the id is the one changed. WalkOps counts only the first, so
            // these differ only when there are duplicates.
            foreach (CodexOp o in q.CodexOps) if (o.Op == "chapter" && o.Ch == ch) op = o;
            if (op != null)                                     // a new chapter: its own op carries the words
            {
                op.Title = title;
                // An empty summary is stored as null, meaning no summary line.
                op.Summary = summary.Length > 0 ? summary : null;
                done = "the new chapter '" + ch + "' has its title and summary";
                why = CheckCodex(work, q, src, op);
                return why == null ? q : null;
            }
            string markup = src.MarkupOf(ch);
            if (markup == null) { why = "the codex has no chapter '" + ch + "'"; return null; }
            TextPreset.HeadOf(markup, out string curT, out string curS);
            bool titleOK = title == (curT ?? "").Trim(), summaryOK = summary == (curS ?? "").Trim();
            // Every head op for the chapter is dropped first, so there is at most one afterwards.
            for (int i = q.CodexOps.Count - 1; i >= 0; i--)
                if (q.CodexOps[i].Op == "head" && q.CodexOps[i].Ch == ch) q.CodexOps.RemoveAt(i);
            if (titleOK && summaryOK)
            {
                done = "the chapter '" + ch + "' has the game's own title and summary again";
                why = CheckCodex(work, q, src, null);
                return why == null ? q : null;
            }
            op = new CodexOp { Op = "head", Ch = ch,
                Title = titleOK ? null : title, Summary = summaryOK ? null : summary,
                Base = TextPreset.HeadBase(markup) };
            q.CodexOps.Add(op);
            done = "the chapter '" + ch + "' has your title / summary";
            why = CheckCodex(work, q, src, op);
            return why == null ? q : null;
        }

        /// <summary>A new section after <paramref name="after"/> ("" top, null end, else an
        /// id in the target chapter). The id is derived from the title when none is given
        /// (deduped with -2/-3...).</summary>
        public static TextPreset WithNewSection(TextPreset work, TextSources src, string ch, string after, string id, string title, string body, out string why, out string done, out string key)
        {
            why = null; done = ""; key = null;
            TextOpsWalk w = WalkOps(work, src);
            if (!src.HasChapter(ch) && !w.NewChapters.Contains(ch))
            { why = "the codex has no chapter '" + ch + "'"; return null; }
            title = (title ?? "").Trim();
            if (title.Length == 0) { why = "a new section needs a title"; return null; }
            if (string.IsNullOrEmpty(id)) id = TextPreset.Slug(title);
            // A slug is cut to 40 characters, and a trailing '-' left by the cut is trimmed.
            if (id.Length > 40) id = id.Substring(0, 40).TrimEnd('-');
            // A hidden section still holds its id, so a new one cannot take it, e.g. a hidden
            // "tips" makes the new id "tips-2".
            if (w.KeyAt(ch, id) != null || w.HiddenIn.ContainsKey(ch + "#" + id))   // the id is taken even while hidden
            {
                string baseId = id;
                // Suffixes -2 up to -98 are tried. Reaching k = 99 refuses instead of trying
                // "-99".
                for (int k = 2; w.KeyAt(ch, id) != null || w.HiddenIn.ContainsKey(ch + "#" + id); k++)
                {
                    id = baseId + "-" + k;
                    if (k >= 99) { why = "no free id for '" + baseId + "'"; return null; }
                }
            }
            // The key is built from the add op's chapter, which matches the key WalkOps gives an
            // add.
            TextPreset q = work.Clone();
            var op = new CodexOp { Op = "add", Ch = ch, Id = id, After = after,
                Title = title, Body = (body ?? "").Replace("\r\n", "\n") };
            q.CodexOps.Add(op);
            key = ch + "#" + id;
            done = "a new section '" + title + "' {#" + id + "} in " + ch;
            why = CheckCodex(work, q, src, op);
            return why == null ? q : null;
        }

        /// <summary>A whole new chapter: id, title, summary (optional), and its present
        /// text, checked by the codex's own reader.</summary>
        public static TextPreset WithNewChapter(TextPreset work, TextSources src, string id, string after, string title, string summary, string text, out string why, out string done)
        {
            why = null; done = "";
            id = (id ?? "").Trim();
            if (!TextPreset.ValidCodexId(id))
            { why = "a chapter id is a-z, 0-9 and '-' (up to 40)"; return null; }
            TextOpsWalk w = WalkOps(work, src);
            if (src.HasChapter(id) || w.NewChapters.Contains(id))
            { why = "the codex has a chapter '" + id + "' already"; return null; }
            TextPreset q = work.Clone();
            var op = new CodexOp { Op = "chapter", Ch = id, After = after, Title = (title ?? "").Trim(),
                Summary = string.IsNullOrEmpty(summary) || summary.Trim().Length == 0 ? null : summary.Trim(),
                Text = (text ?? "").Replace("\r\n", "\n") };
            q.CodexOps.Add(op);
            done = "a new chapter '" + op.Title + "' (" + id + ")";
            why = CheckCodex(work, q, src, op);
            return why == null ? q : null;
        }

        /// <summary>Place a section after an anchor in the TARGET chapter (null = end,
        /// "" = top). Consecutive moves of one section are ONE move op, and a move back
        /// where it sat DROPS the op.</summary>
        public static TextPreset WithMove(TextPreset work, TextSources src, string key, string to, string after, out string why, out string done)
        {
            why = null; done = "";
            TextOpsWalk w = WalkOps(work, src);
            // Only sections placed by the walk can move. A hidden section is told apart so the
            // message can say why.
            if (!w.Loc.TryGetValue(key, out string curChapter))
            { why = w.HiddenIn.ContainsKey(key) ? "the section is HIDDEN -- SHOW it first"
                  : "the section " + key + " is not in the codex now"; return null; }
            // The check is on the id "intro" alone, whatever chapter the section is in.
            if (IdOf(key) == IntroId)
            { why = "the opening lines of a chapter stay first (they have no heading)"; return null; }
            string target = to ?? curChapter;
            TextPreset q = work.Clone();
            var op = new CodexOp { Op = "move", Ch = curChapter, Id = IdOf(key),
                To = target == curChapter ? null : target, After = after };
            int last = q.CodexOps.Count - 1;
            // Only the LAST op in the list is merged. A move with any op after it starts a new
            // move op.
            if (last >= 0 && q.CodexOps[last].Op == "move" && last < w.OpKey.Length && w.OpKey[last] == key)
            {   // a tap sequence is ONE move: rewrite the move op this same section already has
                CodexOp pv = q.CodexOps[last];
                // The merged op keeps the chapter the first move started from. Its To is null when
                // the section comes back to that chapter.
                op.Ch = pv.Ch;                                  // chains home: a chapter move reads "from its current chapter"
                op.To = target == pv.Ch ? null : target;
                q.CodexOps.RemoveAt(last);
                // Returning to the exact spot in the game's own order leaves no move op at all.
                if (op.To == null && SameSpot(work, src, key, pv.Ch, after))
                {
                    done = "the section is back where it was";
                    why = CheckCodex(work, q, src, null);
                    return why == null ? q : null;
                }
            }
            q.CodexOps.Add(op);
            done = "moved '" + IdOf(key) + "'"
                + (target != curChapter ? " to the chapter " + target
                   : after == null ? " to the end" : after.Length == 0 ? " to the top" : " after '" + after + "'");
            why = CheckCodex(work, q, src, op);
            return why == null ? q : null;
        }
        /// <summary>Is the section already right after <paramref name="after"/> in its home?</summary>
        private static bool SameSpot(TextPreset work, TextSources src, string key, string ch, string after)
        {
            // Only the home chapter's game markup is compared, so a section of a new chapter is
            // never "back where it was".
            if (HomeOf(key) != ch) return false;
            string markup = src.MarkupOf(ch);
            if (markup == null) return false;
            TextPreset.ChapterParts parts = TextPreset.SplitChapter(markup, ch);
            int i = parts.IndexOf(IdOf(key));
            if (i < 0) return false;
            // In the game's order, a section at index 0, or at index 1 after an opening, is at the
            // top, which after = "" names.
            string cur = i == 0 ? "" : (i == 1 && parts.Sections[0].Intro ? "" : parts.Sections[i - 1].Id);
            // Naming the previous section directly also counts, so after an opening both "" and
            // "intro" match.
            return after == cur || (i > 0 && after == parts.Sections[i - 1].Id);
        }

        /// <summary>HIDE a section (flag) or SHOW it again.</summary>
        public static TextPreset WithHidden(TextPreset work, TextSources src, string key, bool hide, out string why, out string done)
        {
            why = null; done = "";
            TextOpsWalk w = WalkOps(work, src);
            TextPreset q = work.Clone();
            if (!hide)
            {
                bool any = false;
                // SHOW removes every hide op for the key, so repeated hides are undone in one go.
                for (int i = q.CodexOps.Count - 1; i >= 0; i--)
                    if (q.CodexOps[i].Op == "hide" && i < w.OpKey.Length && w.OpKey[i] == key)
                    { q.CodexOps.RemoveAt(i); any = true; }
                if (!any) { why = "the section is not hidden"; return null; }
                done = "'" + IdOf(key) + "' shows again";
                why = CheckCodex(work, q, src, null);
                return why == null ? q : null;
            }
            // A section that is already hidden is not in Loc, so hiding it again is refused here.
            if (!w.Loc.TryGetValue(key, out string curChapter))
            { why = "the section " + key + " is not in the codex now"; return null; }
            if (curChapter == PrivacyChapter && IdOf(key) == IntroId)
            { why = "the privacy chapter's opening lines (its date line) are never hidden"; return null; }
            if (w.Added.Contains(key))
            {   // a section added by this very preset goes back to NOTHING, not a hide op
                // Every op tied to the key goes, including edits and moves, so no op for a section
                // that no longer exists is left behind.
                for (int i = q.CodexOps.Count - 1; i >= 0; i--)
                    if (i < w.OpKey.Length && w.OpKey[i] == key) q.CodexOps.RemoveAt(i);
                done = "your new section '" + IdOf(key) + "' was taken away";
                why = CheckCodex(work, q, src, null);
                return why == null ? q : null;
            }
            string gT, gB, gM;
            // The return value is not checked. Without game text, gM stays null and the hide
            // carries no Base.
            GameSection(src, key, out gT, out gB, out gM);
            var op = new CodexOp { Op = "hide", Ch = curChapter, Id = IdOf(key), Base = gM };
            q.CodexOps.Add(op);
            done = "'" + IdOf(key) + "' is hidden (links to it now open its chapter)";
            why = CheckCodex(work, q, src, op);
            return why == null ? q : null;
        }

        /// <summary>Delete the op at <paramref name="index"/>.</summary>
        public static TextPreset WithoutOp(TextPreset work, bool tutorial, int index)
        {
            // Removes one op with no reader check and no re-derivation of staleness. An index out
            // of range returns an unchanged clone.
            var q = work.Clone();
            if (tutorial)
            {
                if (index >= 0 && index < q.TutorialOps.Count) q.TutorialOps.RemoveAt(index);
            }
            else if (index >= 0 && index < q.CodexOps.Count) q.CodexOps.RemoveAt(index);
            return q;
        }

        /// <summary>Drop every codex op that touches one section (a new section's add op
        /// is taken away, an edited section's edit/hide/move ops are dropped -- the game's
        /// own words again).</summary>
        public static TextPreset WithoutSectionOps(TextPreset work, TextSources src, string key, out string why, out string done)
        {
            why = null; done = "";
            TextOpsWalk w = WalkOps(work, src);
            TextPreset q = work.Clone();
            int n = 0;
            for (int i = q.CodexOps.Count - 1; i >= 0; i--)
                if (i < w.OpKey.Length && w.OpKey[i] == key) { q.CodexOps.RemoveAt(i); n++; }
            if (n == 0) { why = "the section has no change of yours"; return null; }
            done = n + " change" + (n == 1 ? "" : "s") + " of '" + IdOf(key) + "' dropped -- "
                + (w.Added.Contains(key) ? "the new section is gone" : "the game's own section again");
            why = CheckCodex(work, q, src, null);
            return why == null ? q : null;
        }

        /// <summary>REBASE: re-read the game's own base of what the finding points at --
        /// the edit/hide ops that carry <paramref name="key"/>, the head ops of
        /// <paramref name="chapter"/>, and the ops of one tutorial step -- and store it as
        /// each op's Base. <paramref name="n"/> counts the ops that changed; nothing else moves.</summary>
        public static TextPreset Rebased(TextPreset work, TextSources src, string key, string chapter, string step, out int n)
        {
            n = 0;
            TextPreset q = work.Clone();
            // The walk is on q, but only Base fields change below, so OpKey indices stay valid.
            TextOpsWalk w = WalkOps(q, src);
            for (int i = 0; i < q.CodexOps.Count; i++)
            {
                CodexOp op = q.CodexOps[i];
                string opKey = i < w.OpKey.Length ? w.OpKey[i] : null;
                if (key != null && opKey == key)
                {   // Base is the GAME's whole text of the section whatever kind of op wrote it
                    if (op.Op == "edit" || op.Op == "hide")
                        if (GameSection(src, key, out _, out _, out string gm) && op.Base != gm) { op.Base = gm; n++; }
                }
                if (chapter != null && op.Op == "head" && op.Ch == chapter)
                {
                    string m = src.MarkupOf(chapter);
                    if (m != null)
                    {
                        string b = TextPreset.HeadBase(m);
                        if (op.Base != b) { op.Base = b; n++; }
                    }
                }
            }
            if (step != null && src.Script != null)
                foreach (StepOp op in q.TutorialOps)
                {
                    // Every op for the step is rebased, not only the last.
                    if (op.Step != step) continue;
                    string st = TextPreset.StepBase(src.Script, step);
                    if (st != null && op.Base != st) { op.Base = st; n++; }
                }
            return q;
        }

        // --- the tutorial pane ------------------------------------------------

        /// <summary>The step (its first occurrence in the script) with the preset's ops
        /// applied, or null.</summary>
        public static TextPreset.StepPart StepNow(TextPreset p, TextSources src, string step)
        {
            if (src == null || src.Script == null) return null;
            TextPreset.StepPart g = null;
            // The first step with the id wins. Later repeats of the same id are never edited or
            // shown.
            foreach (TextPreset.StepPart s in TextPreset.SplitScript(src.Script))
                if (s.Id == step) { g = s; break; }
            return g == null ? null : Applied(p, g);
        }

        /// <summary>Every step the game has, in script order, WITH the preset's ops applied
        /// (the pane's list and every search see what APPLY would write).</summary>
        public static List<TextPreset.StepPart> StepsNow(TextPreset p, TextSources src)
        {
            var list = new List<TextPreset.StepPart>();
            if (src == null || src.Script == null) return list;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A repeated id is listed once, from its first occurrence, as StepNow does.
            foreach (TextPreset.StepPart s in TextPreset.SplitScript(src.Script))
                if (seen.Add(s.Id)) list.Add(Applied(p, s));
            return list;
        }

        private static TextPreset.StepPart Applied(TextPreset p, TextPreset.StepPart g)
        {
            // The result is a copy, so applying ops never changes the parsed script.
            var s = g.Copy();
            string id = g.Id;
            if (p == null) return s;
            // Ops apply in list order. WithStep keeps one op per step, so later ones win only in
            // hand-made lists.
            foreach (StepOp o in p.TutorialOps)
            {
                if (o.Step != id) continue;
                if (o.Lines != null) { s.Lines.Clear(); s.Lines.AddRange(o.Lines); }
                // In an op, null leaves the field and "" clears it to null.
                if (o.Tag != null) s.Tag = o.Tag.Length > 0 ? o.Tag : null;
                if (o.Hint != null) s.Hint = o.Hint.Length > 0 ? o.Hint : null;
                if (o.Variants != null)
                    foreach (var kv in o.Variants)
                    {
                        int at = -1;
                        for (int i = 0; i < s.Variants.Count; i++)
                            if (s.Variants[i].Key == kv.Key) { at = i; break; }
                        // An empty list in an op removes that variant group. A non-empty list
                        // replaces it, or is appended when the group is new.
                        if (kv.Value.Count == 0)
                        {
                            if (at >= 0) s.Variants.RemoveAt(at);
                            continue;
                        }
                        var nv = new KeyValuePair<string, List<string>>(kv.Key, new List<string>(kv.Value));
                        if (at >= 0) s.Variants[at] = nv; else s.Variants.Add(nv);
                    }
            }
            return s;
        }

        private static TextPreset.StepPart GameStep(TextSources src, string step)
        {
            if (src == null || src.Script == null) return null;
            foreach (TextPreset.StepPart s in TextPreset.SplitScript(src.Script))
                if (s.Id == step) return s;
            return null;
        }

        private static bool SameLines(IList<string> a, IList<string> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if ((a[i] ?? "").Trim() != (b[i] ?? "").Trim()) return false;
            return true;
        }

        /// <summary>Write one step's words (lines, tag, hint and variant groups) as one
        /// tutorial op. An edit that changes nothing leaves no op; the tutorial's own
        /// reader runs on the whole script afterwards.</summary>
        public static TextPreset WithStep(TextPreset work, TextSources src, string step,
            List<string> lines, string tag, string hint, List<KeyValuePair<string, List<string>>> variants,
            out string why, out string done)
        {
            why = null; done = "";
            // Tutorial edits are refused outright without the parser, so the reader check below
            // can always run.
            if (!LabTextScript.HasParser)
            { why = "the induction's parser is not in this build of the lab -- tutorial edits are refused"; return null; }
            TextPreset.StepPart g = GameStep(src, step);
            if (g == null) { why = "the game has no step '" + step + "'"; return null; }
            var ls = new List<string>();
            foreach (string s in lines ?? new List<string>())
                if (s != null && s.Trim().Length > 0) ls.Add(s.Trim());
            tag = (tag ?? "").Trim();
            hint = (hint ?? "").Trim();
            var vs = new List<KeyValuePair<string, List<string>>>();
            if (variants != null)
                foreach (var kv in variants)
                {
                    var keep = new List<string>();
                    foreach (string s in kv.Value)
                        if (s != null && s.Trim().Length > 0) keep.Add(s.Trim());
                    // A group with an empty name and no lines is dropped. kv.Key is read before
                    // the null guard, so a null key throws here.
                    if (keep.Count > 0 || kv.Key.Length > 0)   // a lineless named group is NOT nothing: its NAME must survive the save
                        vs.Add(new KeyValuePair<string, List<string>>((kv.Key ?? "").Trim(), keep));
                }
            // Base is taken from the game's script as it is now, so the op carries what it
            // replaced.
            var op = new StepOp { Step = step, Base = TextPreset.StepBase(src.Script, step) };
            if (!SameLines(ls, g.Lines)) op.Lines = ls;
            if (tag != (g.Tag ?? "")) op.Tag = tag;
            if (hint != (g.Hint ?? "")) op.Hint = hint;
            // Variant groups are compared by position. Reordering the same groups counts as a
            // change.
            bool same = vs.Count == g.Variants.Count;
            for (int i = 0; same && i < vs.Count; i++)
                same = vs[i].Key == g.Variants[i].Key && SameLines(vs[i].Value, g.Variants[i].Value);
            if (!same)
            {
                op.Variants = new List<KeyValuePair<string, List<string>>>();
                // Lineless groups are kept out of the op here. The loop below writes any game
                // group missing from the op as an empty list, which Applied treats as a removal.
                foreach (var kv in vs) if (kv.Value.Count > 0) op.Variants.Add(
                        new KeyValuePair<string, List<string>>(kv.Key, new List<string>(kv.Value)));
                // every game group the pane did NOT list is written EXPLICITLY lineless
                foreach (KeyValuePair<string, List<string>> kv in g.Variants)
                {
                    bool have = false;
                    foreach (var o in op.Variants) if (o.Key == kv.Key) have = true;
                    if (!have) op.Variants.Add(new KeyValuePair<string, List<string>>(kv.Key, new List<string>()));
                }
            }
            var q = work.Clone();
            // Every older op of the step goes, so there is at most one op per step.
            for (int i = q.TutorialOps.Count - 1; i >= 0; i--)
                if (q.TutorialOps[i].Step == step) q.TutorialOps.RemoveAt(i);
            // Nothing differs from the game, so the result only removes ops.
            if (op.Lines == null && op.Tag == null && op.Hint == null && op.Variants == null)
            { done = "the step " + step + " says the game's own words again"; }
            else
            {
                string opWhy = TextPreset.StepOpProblem(op);
                if (opWhy != null) { why = opWhy; return null; }
                q.TutorialOps.Add(op);
                done = "the step " + step + " now says your words (it remembers the game's words it replaced)";
            }
            // op is passed only if it was added. Otherwise there is no op whose staleness could be
            // read.
            why = CheckTutorial(work, q, src, q.TutorialOps.Contains(op) ? op : null);
            return why == null ? q : null;
        }

        /// <summary>The tutorial reader's verdict for a candidate: the op's staleness first,
        /// then only the problems the candidate NEWLY brings, codepage-clean.</summary>
        public static string CheckTutorial(TextPreset was, TextPreset cand, TextSources src, StepOp op)
        {
            if (src == null || src.Script == null) return "the tutorial script is not read";
            var wasOut = new List<string>();
            var candOut = new List<string>();
            // Both texts are made before op.StaleWhy is read, so the candidate's apply comes
            // first.
            string wasText = was.ApplyTutorial(src.Script, wasOut);
            string candText = cand.ApplyTutorial(src.Script, candOut);
            if (op != null && op.StaleWhy != null) return "the step " + op.Step + ": " + op.StaleWhy;
            // Only problems the candidate adds over the working copy count. Those the script
            // already had never block.
            var fresh = LabTextScript.NewProblems(LabTextScript.Read(wasText), LabTextScript.Read(candText));
            return fresh.Count == 0 ? (string)null
                : LabText.Ascii("the induction's own reader says: " + string.Join("; ", fresh.ToArray()));
        }

        /// <summary>Every op of one step, gone (its words back as the game writes them).</summary>
        public static TextPreset WithoutStep(TextPreset work, string step, out bool any)
        {
            var q = work.Clone();
            any = false;
            for (int i = q.TutorialOps.Count - 1; i >= 0; i--)
                if (q.TutorialOps[i].Step == step) { q.TutorialOps.RemoveAt(i); any = true; }
            return q;
        }

        // --- the list (screen text swaps) -------------------------------------

        /// <summary>The index of the swap with the same FIND, mode and case rule, or -1
        /// when there is none.</summary>
        public static int SwapIndex(TextPreset p, string find, byte mode, bool matchCase)
        {
            // With matchCase off, FIND is compared ignoring case, e.g. "Gold" and "gold" are the
            // same row.
            for (int i = 0; i < p.Swaps.Count; i++)
            {
                Txt.Swap s = p.Swaps[i];
                if (s.Mode == mode && s.MatchCase == matchCase
                    && string.Equals(s.Find, find, matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public static TextPreset WithSwap(TextPreset work, TextSources src, Txt.Swap s, out string why, out string done)
        {
            return WithSwap(work, src, s, -1, out why, out done);
        }

        /// <summary>Add the swap, or rewrite the row at <paramref name="replaceAt"/> (a row
        /// with the same FIND, mode and case rule is merged into it). When the swap reaches
        /// the codex or the tutorial, that reader judges the candidate. Returns the
        /// candidate or null-with-why.</summary>
        public static TextPreset WithSwap(TextPreset work, TextSources src, Txt.Swap s, int replaceAt, out string why, out string done)
        {
            why = Txt.Problem(s);
            done = "";
            if (why != null) return null;
            // Applies to the FIND and WITH texts; a null WITH counts as "".
            if (s.Find.Length > MaxSwap || (s.With ?? "").Length > MaxSwap)
            { why = "FIND / WITH longer than " + MaxSwap; return null; }
            // Compared by ordinal, so a swap that only changes case is allowed.
            if (string.Equals(s.Find, s.With ?? "", StringComparison.Ordinal))
            { why = "FIND and WITH are the same words -- nothing would change"; return null; }
            TextPreset q = work.Clone();
            int at = SwapIndex(q, s.Find, s.Mode, s.MatchCase);
            if (replaceAt >= 0 && replaceAt < q.Swaps.Count)
            {                                               // the author EDITED this row:
                // Typing FIND onto another row's text merges the two. Removing a row below the
                // edited one shifts it up, e.g. at = 1 and replaceAt = 3 makes replaceAt 2.
                if (at >= 0 && at != replaceAt)             // FIND retyped onto an existing row is a merge:
                {                                           // the old row goes, THIS one keeps the place
                    q.Swaps.RemoveAt(at);
                    if (at < replaceAt) replaceAt--;
                }
                // A replaceAt out of range is ignored, and the row is then matched or appended as
                // with -1.
                at = replaceAt;
            }
            var row = new Txt.Swap { Find = s.Find, With = s.With ?? "", Mode = s.Mode,
                MatchCase = s.MatchCase, Where = s.Where };
            if (at >= 0)
            {
                q.Swaps[at] = row;
                done = "the swap '" + row.Find + "' now gives '" + row.With + "' ("
                    + ModeWord(row.Mode) + ", " + WhereWords(row.Where) + ")";
            }
            else
            {
                q.Swaps.Add(row);
                done = "a new swap: '" + row.Find + "' -> '" + row.With + "' ("
                    + ModeWord(row.Mode) + ", " + WhereWords(row.Where) + ")";
            }
            // Readers judge only the places the swap reaches. A screens-only swap runs no reader
            // check.
            if (src != null && (row.Where & WhereCodex) != 0)
            {
                why = Say(NewCodexFails(work, q, src));
                if (why != null) return null;
            }
            // Without a parser, a tutorial-reaching swap is let through unchecked. WithStep
            // refuses in that case instead.
            if (src != null && src.Script != null && (row.Where & WhereTutorial) != 0 && LabTextScript.HasParser)
            {
                why = CheckTutorial(work, q, src, null);
                if (why != null) return null;
            }
            return q;
        }

        public static TextPreset WithoutSwap(TextPreset work, int index)
        {
            var q = work.Clone();
            if (index >= 0 && index < q.Swaps.Count) q.Swaps.RemoveAt(index);
            return q;
        }

        public static TextPreset WithSwapMoved(TextPreset work, int index, int dir)
        {
            var q = work.Clone();
            int j = index + dir;
            if (index < 0 || index >= q.Swaps.Count || j < 0 || j >= q.Swaps.Count) return q;
            Txt.Swap t = q.Swaps[index];
            q.Swaps[index] = q.Swaps[j];
            q.Swaps[j] = t;
            return q;
        }

        public static string ModeWord(byte m)
        {
            switch (m)
            {
                case SwapAnywhere: return "ANYWHERE";
                case SwapWhole: return "THE WHOLE TEXT";
                default: return "A WORD / PHRASE";
            }
        }
        public static string WhereWords(byte w)
        {
            var b = new List<string>();
            if ((w & WhereScreens) != 0) b.Add("SCREENS");
            if ((w & WhereCodex) != 0) b.Add("CODEX");
            if ((w & WhereTutorial) != 0) b.Add("TUTORIAL");
            return b.Count == 0 ? "NOWHERE" : string.Join(" + ", b.ToArray());
        }

        // --- find over the source (the codex + script + code text) ---

        /// <summary>Every match of <paramref name="o"/> in the codex (the text under the
        /// preset's ops), the tutorial (the script under the preset's ops), the code
        /// literals and the catalogue -- each hit knows WHERE it lives.</summary>
        public static List<TextHit> Find(TextPreset work, TextSources src, TextCodexModel model,
                                         List<CodeLit> lits, List<CatText> cat, TextFind o)
        {
            var hits = new List<TextHit>();
            if (o == null || string.IsNullOrEmpty(o.Find)) return hits;
            if (o.Codex && model != null && src != null)
                foreach (TextChap ch in model.Chapters)
                {
                    if (ch.Missing) continue;
                    string place = "CODEX  " + ch.Id + " (the chapter's ";
                    foreach (int i in LabTextScan.Matches(ch.Title, o.Find, o.MatchCase, o.Word))
                        hits.Add(new TextHit { Kind = KindCodex, Chapter = ch.Id, Part = PartChapterTitle,
                            Col = i, Where = place + "title)", Excerpt = LabTextScan.Around(ch.Title, i, o.Find.Length, 96), Privacy = ch.Privacy, On = !ch.Privacy || o.Privacy });
                    foreach (int i in LabTextScan.Matches(ch.Summary, o.Find, o.MatchCase, o.Word))
                        hits.Add(new TextHit { Kind = KindCodex, Chapter = ch.Id, Part = PartChapterSummary,
                            Col = i, Where = place + "summary)", Excerpt = LabTextScan.Around(ch.Summary, i, o.Find.Length, 96), Privacy = ch.Privacy, On = !ch.Privacy || o.Privacy });
                    foreach (TextSec s in ch.Secs)
                    {
                        // Hidden sections are not searched.
                        if (s.Hidden) continue;
                        if (ch.Privacy && s.Intro) continue;                     // the privacy chapter's date line is not searched
                        // The search reads words from the preset's ops without swaps, matching
                        // Model's view, so replacing writes against the same text it found.
                        if (!SectionText(work, src, model.Walk, s.Key, out string tt, out string tx, out bool intro)) continue;
                        string where = "CODEX  " + ch.Id + " > " + (intro ? "(opening lines)" : LabText.Ascii(tt ?? "?"));
                        if (!intro && tt != null)
                            foreach (int i in LabTextScan.Matches(tt, o.Find, o.MatchCase, o.Word))
                                hits.Add(new TextHit { Kind = KindCodex, Key = s.Key, Chapter = ch.Id,
                                    Part = PartTitle, Col = i, Where = where + "  (its title)", Excerpt = LabTextScan.Around(tt, i, o.Find.Length, 96), Privacy = ch.Privacy, On = !ch.Privacy || o.Privacy });
                        List<string> ls = TextPreset.Lines(tx);
                        for (int l = 0; l < ls.Count; l++)
                        {
                            // Col is counted from the start of the whole line, not from the shown
                            // span, so replacements land in the right place.
                            if (!DisplaySpan(ls[l], out int a, out int b)) continue;   // only the words a line shows
                            foreach (int i in LabTextScan.Matches(ls[l].Substring(a, b - a), o.Find, o.MatchCase, o.Word))
                                hits.Add(new TextHit { Kind = KindCodex, Key = s.Key, Chapter = ch.Id,
                                    Part = PartText, Line = l, Col = a + i, Where = where,
                                    Excerpt = LabTextScan.Around(ls[l], a + i, o.Find.Length, 96), Privacy = ch.Privacy, On = !ch.Privacy || o.Privacy });
                        }
                    }
                }
            if (o.Tutorial && src != null && src.Script != null)
                foreach (TextPreset.StepPart g in StepsNow(work, src))
                {
                    string place = "TUTORIAL  " + g.Id;
                    for (int l = 0; l < g.Lines.Count; l++)
                        AddTut(hits, o, g.Lines[l], place + "  line " + (l + 1), g.Id, StepLine, l, null);
                    if (g.Tag != null) AddTut(hits, o, g.Tag, place + "  (its tag)", g.Id, StepTag, 0, null);
                    if (g.Hint != null) AddTut(hits, o, g.Hint, place + "  (its hint)", g.Id, StepHint, 0, null);
                    foreach (KeyValuePair<string, List<string>> kv in g.Variants)
                        for (int l = 0; l < kv.Value.Count; l++)
                            AddTut(hits, o, kv.Value[l], place + "  variant '" + kv.Key + "' line " + (l + 1), g.Id, StepVariant, l, kv.Key);
                }
            if (o.Code && lits != null)
            {
                // A literal whose text is also a catalogue entry is left to the catalogue pass, so
                // one string is reported once.
                var text = new HashSet<string>(StringComparer.Ordinal);   // a catalogue entry that is also a literal is one hit
                if (cat != null) foreach (CatText t in cat) text.Add(t.Text);
                foreach (CodeLit lit in lits)
                {
                    if (text.Contains(lit.Text)) continue;
                    // A code or catalogue hit gives only its first match. Replace makes a screen
                    // swap of these, not per-column edits.
                    List<int> at = LabTextScan.Matches(lit.Text, o.Find, o.MatchCase, o.Word);
                    if (at.Count == 0) continue;
                    hits.Add(new TextHit { Kind = KindCode, File = lit.File, Line = lit.Line,
                        Col = at[0], Where = "IN CODE: " + lit.File + ":" + lit.Line,
                        Excerpt = LabTextScan.Around(lit.Text, at[0], o.Find.Length, 96), Whole = SameText(lit.Text, o) });
                }
            }
            if (o.Catalogue && cat != null)
                foreach (CatText t in cat)
                {
                    List<int> at = LabTextScan.Matches(t.Text, o.Find, o.MatchCase, o.Word);
                    if (at.Count == 0) continue;
                    hits.Add(new TextHit { Kind = KindCatalogue, Where = "CATALOGUE: " + t.Where,
                        Col = at[0], Excerpt = LabTextScan.Around(t.Text, at[0], o.Find.Length, 96), Whole = SameText(t.Text, o) });
                }
            return hits;
        }

        /// <summary>
        /// Whole marks a hit whose entire text equals FIND. When every ticked screen hit is whole,
        /// Replace uses whole-text mode.
        /// </summary>
        private static bool SameText(string text, TextFind o)
        {
            return string.Equals(text ?? "", o.Find, o.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        private static void AddTut(List<TextHit> hits, TextFind o, string text, string where,
                                   string step, int part, int line, string variant)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (int i in LabTextScan.Matches(text, o.Find, o.MatchCase, o.Word))
            {
                // Matches inside a {...} token are skipped, so ids and tags in braces are never
                // rewritten.
                if (InToken(text, i, o.Find.Length)) continue;           // a {#id} token is not TEXT
                hits.Add(new TextHit { Kind = KindStep, Step = step, Part = part,
                    Line = line, Variant = variant, Col = i, Where = where, Excerpt = LabTextScan.Around(text, i, o.Find.Length, 96) });
            }
        }

        /// <summary>Where a codex/script line's TEXT starts and ends (half-open), or
        /// false when the line shows no words at all: comments, '@', '{', '#' and ">"
        /// lines show nothing, and a "-> " line shows what follows its first word.</summary>
        public static bool DisplaySpan(string line, out int a, out int b)
        {
            a = 0; b = 0;
            if (string.IsNullOrEmpty(line)) return false;
            // Only spaces are trimmed for the blank and comment checks. The '@', '{' and '#'
            // checks use the raw first character.
            string t = line.Trim(' ');
            if (t.Length == 0 || t.StartsWith("//", StringComparison.Ordinal) || line[0] == '@' || line[0] == '{'
                || t == ">" || line[0] == '#')
                return false;
            if (line == "->" || line.StartsWith("-> ", StringComparison.Ordinal))
            {
                int k = 3;
                while (k < line.Length && line[k] == ' ') k++;            // skip the spaces after the arrow
                // For "-> bob hello", the first word ends at 6, so the span starts at 7 and shows
                // "hello".
                int end = k < line.Length ? line.IndexOf(' ', k) : -1;     // the end of the first word
                // A lone "->", or an arrow with one word, has no words to show.
                if (end < 0) return false;                                 // one word only: nothing to say
                a = end + 1;
                b = line.Length;
                return a < b;
            }
            a = 0; b = line.Length;
            return true;
        }

        private static bool InToken(string s, int at, int len)
        {
            // The '{' is searched back from the match start. For "a {#x} b", a match at 3 finds
            // '{' at 2 and '}' at 5, so it is inside.
            int open = s.LastIndexOf('{', Math.Min(s.Length - 1, at));
            if (open < 0) return false;
            int close = s.IndexOf('}', open);
            // A match that starts before a token but runs into it also counts as inside.
            return close >= at && open < at + len;
        }

        // --- replace ----------------------------------------------------------

        /// <summary>Write <paramref name="o"/>.With over every ticked hit: codex sections
        /// and chapter heads, tutorial steps, and ONE screen swap when a code or catalogue
        /// hit is ticked. Refused wholesale when anything would break: a '<' / '>', a
        /// character the screens cannot show, a stale target, words that changed since
        /// FIND, or a reader that newly fails. Null + <paramref name="why"/> = untouched.</summary>
        public static TextPreset Replace(TextPreset work, TextSources src, List<TextHit> hits, TextFind o, out string why, out string done)
        {
            why = null; done = "";
            if (o == null || string.IsNullOrEmpty(o.Find)) { why = "nothing to find"; return null; }
            // These checks run before any target is touched, so a refused replace changes nothing.
            if ((o.With ?? "").IndexOf('<') >= 0 || (o.With ?? "").IndexOf('>') >= 0)
            { why = "REPLACE WITH holds a '<' or '>' (the screens draw rich text)"; return null; }
            string rw = o.With ?? "";
            for (int i = 0; i < rw.Length; i++)             // the codepage guard the editor fields share
            {
                char c = rw[i];
                // Only printable ASCII 0x20 to 0x7E is allowed, e.g. a tab (9) or 'é' (233) is
                // refused.
                if (c < 0x20 || c > 0x7E) { why = "REPLACE WITH holds a character the screens cannot show (" + (int)c + ")"; return null; }
            }

            var q = work.Clone();
            int codexDone = 0, scriptDone = 0;
            bool screens = false;
            // Staleness of the targets is judged on a copy of the working preset.
            TextPreset staleSeed = work.Clone();
            staleSeed.CheckStale(src.CodexIds, src.MarkupOf, src.Script, null);
            TextOpsWalk seedWalk = WalkOps(staleSeed, src);
            foreach (TextHit h in hits)
            {
                if (!h.On) continue;
                if (h.Kind == KindCodex)
                {
                    // Any ticked codex hit whose section or chapter head carries a stale op
                    // refuses the whole replace. No partial result is returned.
                    for (int k = 0; k < staleSeed.CodexOps.Count && k < seedWalk.OpKey.Length; k++)
                    {
                        CodexOp op = staleSeed.CodexOps[k];
                        if (op.StaleWhy == null) continue;
                        if ((h.Key != null && seedWalk.OpKey[k] == h.Key)
                            || (h.Key == null && op.Op == "head" && op.Ch == h.Chapter))
                        { why = (h.Key ?? h.Chapter) + " is CHANGED IN THE GAME -- open it in the CODEX pane and KEEP MINE or DROP IT first"; return null; }
                    }
                }
                if (h.Kind == KindStep)
                    foreach (StepOp op in staleSeed.TutorialOps)
                        if (op.Step == h.Step && op.StaleWhy != null)
                        { why = "the step " + h.Step + " is CHANGED IN THE GAME -- open it in the TUTORIAL pane and KEEP MINE or DROP IT first"; return null; }
            }
            // Hits are grouped by section in first-seen order, so each section is edited once with
            // all its columns.
            var cbyKey = new Dictionary<string, List<TextHit>>(StringComparer.Ordinal);
            var cOrder = new List<string>();
            foreach (TextHit h in hits)
                if (h.On && h.Kind == KindCodex && h.Key != null)
                {
                    List<TextHit> l;
                    if (!cbyKey.TryGetValue(h.Key, out l)) { l = new List<TextHit>(); cbyKey[h.Key] = l; cOrder.Add(h.Key); }
                    l.Add(h);
                }
            foreach (string key in cOrder)
            {
                // The walk is done again per section, since each earlier edit changed q's op list
                // and so its OpKey indices.
                TextOpsWalk w = WalkOps(q, src);
                if (!SectionText(q, src, w, key, out string title, out string body, out bool intro))
                { why = "the section " + key + " is gone -- FIND again"; return null; }
                List<TextHit> ls = cbyKey[key];
                string newTitle = title;
                var tCol = new List<int>();
                foreach (TextHit h in ls) if (h.Part == PartTitle) tCol.Add(h.Col);
                if (tCol.Count > 0 && title != null)
                {
                    // Every column must still hold FIND. Otherwise the text changed since FIND and
                    // replacing by offset would corrupt it.
                    if (!AllMatch(title, tCol, o)) { why = "the words of " + key + " changed since FIND -- FIND again"; return null; }
                    // ReplaceAt gets its columns sorted.
                    tCol.Sort();
                    newTitle = LabTextScan.ReplaceAt(title, tCol, o.Find.Length, o.With, o.MatchCase);
                }
                List<string> tlin = TextPreset.Lines(body);
                var tbyLine = new Dictionary<int, List<int>>();
                foreach (TextHit h in ls) if (h.Part == PartText)
                    {
                        List<int> c;
                        if (!tbyLine.TryGetValue(h.Line, out c)) { c = new List<int>(); tbyLine[h.Line] = c; }
                        c.Add(h.Col);
                    }
                foreach (KeyValuePair<int, List<int>> kv in tbyLine)
                {
                    // A line index past the current body means the body shrank since FIND.
                    if (kv.Key >= tlin.Count || !AllMatch(tlin[kv.Key], kv.Value, o))
                    { why = "the words of " + key + " changed since FIND -- FIND again"; return null; }
                    kv.Value.Sort();
                    tlin[kv.Key] = LabTextScan.ReplaceAt(tlin[kv.Key], kv.Value, o.Find.Length, o.With, o.MatchCase);
                }
                string nb = string.Join("\n", tlin.ToArray());
                // check = false: the readers judge the codex once, after all sections and heads.
                TextPreset nq = WithSectionEdit(q, src, key, intro ? null : newTitle, nb, false, out why, out done);
                if (nq == null)
                {
                    // A section whose words end up the same is skipped silently and not counted.
                    if (why == "nothing changed") { why = null; continue; }
                    why = key + ": " + why;
                    return null;
                }
                q = nq;
                codexDone++;
            }

            var hbyCh = new Dictionary<string, List<TextHit>>(StringComparer.Ordinal);
            var hOrder = new List<string>();
            foreach (TextHit h in hits)
                if (h.On && h.Kind == KindCodex && h.Key == null && h.Chapter != null)
                {
                    List<TextHit> l;
                    if (!hbyCh.TryGetValue(h.Chapter, out l)) { l = new List<TextHit>(); hbyCh[h.Chapter] = l; hOrder.Add(h.Chapter); }
                    l.Add(h);
                }
            foreach (string ch in hOrder)
            {
                // The head is read under the candidate so far, without swaps, the same view Find
                // searched.
                TextPreset view = q.Clone();                    // the chapter's markup under the candidate so far
                view.Swaps.Clear();
                string markup = view.ApplyCodex(ch, src.MarkupOf, null);
                if (markup == null) { why = "the chapter " + ch + " is gone -- FIND again"; return null; }
                TextPreset.HeadOf(markup, out string title, out string summary);
                title = title ?? "";
                summary = summary ?? "";
                var tCol = new List<int>();
                var sCol = new List<int>();
                foreach (TextHit h in hbyCh[ch]) (h.Part == PartChapterTitle ? tCol : sCol).Add(h.Col);
                if ((tCol.Count > 0 && !AllMatch(title, tCol, o)) || (sCol.Count > 0 && !AllMatch(summary, sCol, o)))
                { why = "the head of " + ch + " changed since FIND -- FIND again"; return null; }
                // Empty column lists leave title and summary as they are, and WithHead stores no
                // change for them.
                tCol.Sort();
                sCol.Sort();
                // WithHead runs its own reader check per chapter, unlike the sections above.
                TextPreset nq = WithHead(q, src, ch,
                    LabTextScan.ReplaceAt(title, tCol, o.Find.Length, o.With, o.MatchCase),
                    LabTextScan.ReplaceAt(summary, sCol, o.Find.Length, o.With, o.MatchCase),
                    out why, out done);
                if (nq == null) { why = ch + ": " + why; return null; }
                q = nq;
                codexDone++;
            }
            // The whole codex is judged against the working copy, not step by step, so fails that
            // cancel out within one replace do not block it.
            if (codexDone > 0)                                  // what the candidate NEWLY fails is judged over the whole codex
            {
                why = Say(NewCodexFails(work, q, src));
                if (why != null) return null;
                // An edit op that went stale under this replace refuses it, unless it was
                // already stale in the working copy.
                var staleOut = new List<string>();
                q.CheckStale(src.CodexIds, src.MarkupOf, null, staleOut);
                foreach (CodexOp op in q.CodexOps)
                    if (op.StaleWhy != null && op.Op == "edit")
                    {
                        // The same edit is matched by chapter and id, since op objects in q are
                        // clones and cannot be compared by reference.
                        bool was = false;
                        foreach (CodexOp c in work.CodexOps)
                            if (c.Op == "edit" && c.Ch == op.Ch && c.Id == op.Id && c.StaleWhy != null) { was = true; }
                        if (!was) { why = op + ": " + op.StaleWhy; return null; }
                    }
            }

            var sbyStep = new Dictionary<string, List<TextHit>>(StringComparer.Ordinal);
            var sOrder = new List<string>();
            foreach (TextHit h in hits)
                if (h.On && h.Kind == KindStep)
                {
                    List<TextHit> l;
                    if (!sbyStep.TryGetValue(h.Step, out l)) { l = new List<TextHit>(); sbyStep[h.Step] = l; sOrder.Add(h.Step); }
                    l.Add(h);
                }
            foreach (string step in sOrder)
            {
                // The step is read under the candidate so far, which is the text Find reported
                // against.
                TextPreset.StepPart g = StepNow(q, src, step);
                if (g == null) { why = "the step " + step + " is gone -- FIND again"; return null; }
                var lines = new List<string>(g.Lines);
                string tag = g.Tag ?? "";
                string hint = g.Hint ?? "";
                var vars = new List<KeyValuePair<string, List<string>>>();
                foreach (KeyValuePair<string, List<string>> kv in g.Variants)
                    vars.Add(new KeyValuePair<string, List<string>>(kv.Key, new List<string>(kv.Value)));
                // Each group is one part/line/variant, so all its columns are replaced in one pass
                // on one string.
                foreach (List<TextHit> sellenor in Group(sbyStep[step]))
                {
                    TextHit first = sellenor[0];
                    var cols = new List<int>();
                    foreach (TextHit h in sellenor) cols.Add(h.Col);
                    cols.Sort();
                    // A line hit past the current line count is skipped without refusing.
                    if (first.Part == StepLine && first.Line < lines.Count)
                    {
                        if (!AllMatch(lines[first.Line], cols, o)) { why = "the words of " + step + " changed since FIND -- FIND again"; return null; }
                        lines[first.Line] = LabTextScan.ReplaceAt(lines[first.Line], cols, o.Find.Length, o.With, o.MatchCase);
                    }
                    else if (first.Part == StepTag)
                    {
                        if (!AllMatch(tag, cols, o)) { why = "the tag of " + step + " changed since FIND -- FIND again"; return null; }
                        tag = LabTextScan.ReplaceAt(tag, cols, o.Find.Length, o.With, o.MatchCase);
                    }
                    else if (first.Part == StepHint)
                    {
                        if (!AllMatch(hint, cols, o)) { why = "the hint of " + step + " changed since FIND -- FIND again"; return null; }
                        hint = LabTextScan.ReplaceAt(hint, cols, o.Find.Length, o.With, o.MatchCase);
                    }
                    else if (first.Part == StepVariant)
                    {
                        int vi = vars.FindIndex(kv => kv.Key == first.Variant);
                        if (vi < 0 || first.Line >= vars[vi].Value.Count || !AllMatch(vars[vi].Value[first.Line], cols, o))
                        { why = "a variant of " + step + " changed since FIND -- FIND again"; return null; }
                        vars[vi].Value[first.Line] = LabTextScan.ReplaceAt(vars[vi].Value[first.Line], cols, o.Find.Length, o.With, o.MatchCase);
                    }
                }
                // WithStep runs the tutorial reader and the step's staleness per step.
                TextPreset nq = WithStep(q, src, step, lines, tag, hint, vars, out why, out done);
                if (nq == null) { why = step + ": " + why; return null; }
                q = nq;
                scriptDone++;
            }

            bool allWhole = true;
            foreach (TextHit h in hits)
                if (h.On && (h.Kind == KindCode || h.Kind == KindCatalogue))
                { screens = true; if (!h.Whole) allWhole = false; }
            // Whole-text mode only when every ticked screen hit was an exact match. Otherwise the
            // FIND's word rule decides.
            byte mode = allWhole ? SwapWhole : (o.Word ? SwapWord : SwapAnywhere);
            if (screens)
            {
                var s = new Txt.Swap { Find = o.Find, With = o.With ?? "", Mode = mode,
                    MatchCase = o.MatchCase, Where = WhereScreens };
                // One swap covers all screen hits. Its WithSwap only runs readers for the codex or
                // tutorial, and the swap targets screens only.
                TextPreset nq = WithSwap(q, src, s, out why, out string sDone);
                if (nq == null) { why = "the screen swap: " + why; return null; }
                q = nq;
            }
            if (codexDone == 0 && scriptDone == 0 && !screens)
            { why = "nothing is ticked (or nothing would change)"; return null; }
            var parts = new List<string>();
            if (codexDone > 0) parts.Add(codexDone + " codex section" + (codexDone == 1 ? "" : "s") + " edited");
            if (scriptDone > 0) parts.Add(scriptDone + " tutorial step" + (scriptDone == 1 ? "" : "s") + " edited");
            if (screens) parts.Add("ONE screen swap '" + o.Find + "' -> '" + o.With + "' (" + ModeWord(mode) + ") -- it changes "
                + (mode == SwapWhole ? "that whole text" : "that phrase") + " EVERYWHERE the screens show it");
            done = "REPLACED: " + string.Join(", ", parts.ToArray());
            return q;
        }

        /// <summary>Hits grouped by part, variant and line, in first-seen order.</summary>
        private static List<List<TextHit>> Group(List<TextHit> l)
        {
            var r = new List<List<TextHit>>();
            var by = new Dictionary<string, List<TextHit>>(StringComparer.Ordinal);
            foreach (TextHit h in l)
            {
                // Part, variant and line together name one string, e.g. "3|greet|0" is line 0 of
                // variant "greet".
                string k = h.Part + "|" + h.Variant + "|" + h.Line;
                List<TextHit> g;
                if (!by.TryGetValue(k, out g)) { g = new List<TextHit>(); by[k] = g; r.Add(g); }
                g.Add(h);
            }
            return r;
        }

        /// <summary>Do these columns still hold FIND (by <paramref name="o"/>'s case rule)?</summary>
        private static bool AllMatch(string text, List<int> at, TextFind o)
        {
            if (text == null) return false;
            var sc = o.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            foreach (int i in at)
                if (i < 0 || i + o.Find.Length > text.Length
                    || string.Compare(text, i, o.Find, 0, o.Find.Length, sc) != 0) return false;
            return true;
        }

        // --- the link protocol ------------------------------------------------

        /// <summary>The one TXT message, with the preset carried as its JSON under the
        /// given (sanitised) name.</summary>
        public static string TextLine(int seq, TextPreset p, string name)
        {
            var q = p.Clone();
            // The name is cleaned on the clone, so the caller's preset keeps its own name.
            q.Name = TextPreset.Safe(name ?? "");
            return UiLinkProto.TextLine(seq, q.ToJson());
        }

        /// <summary>TEXT payload, back: the presets' JSON texts, or null when the payload
        /// does not parse.</summary>
        public static List<string> ParseTexts(string rest)
        {
            var jsons = new List<string>();
            // A negative result from the parser means the payload did not parse. That is reported
            // as null, not as an empty list.
            return UiLinkProto.ParseTexts(rest, jsons) < 0 ? null : jsons;
        }

        public static bool ParsePicked(string rest, out string own)
        {
            // The picked rectangle is parsed and discarded. Only the text is returned.
            float x, y, w, h;
            return UiLinkProto.ParsePickedText(rest, out own, out x, out y, out w, out h);
        }

        public static bool ParseApplied(string rest, out int seq, out string why)
        {
            if (!UiLinkProto.ParseTextApplied(rest, out seq, out why)) return false;
            // The game's reason is put through LabText.Ascii before it is shown.
            if (why != null) why = LabText.Ascii(why);
            return true;
        }

        /// <summary>One problem a chapter FAILS, located to its line (<see cref="LineText"/>:
        /// the line's own trimmed text, cut to one display row).</summary>
        public sealed class CodexFail
        {
            public string Chapter = "";
            public string Message = "";
            public int Line;                                    // 1-based; 0 when the problem has no line
            public string LineText = "";
            /// <summary>The identity the multiset rule compares (per line, so moving a
            /// clean line does not make it a new problem).</summary>
            public string Key { get { return Chapter + "\t" + Message + "\t" + LineText; } }
        }
    }
}
