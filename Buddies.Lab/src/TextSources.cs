/*
 * Reads a project's codex chapters and tutorial script from fixed resource folders into memory.
 * Read first parses the codex index, then loads each chapter file it lists, then the script; each
 * step records problems instead of throwing, and they end up joined in Why. MarkupOf and
 * HasChapter then answer lookups against the loaded chapter text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Buddies.Cards.Codex;

namespace Buddies.Lab
{
    internal sealed class TextSources
    {
        /// <summary>
        /// Script stays null when the script file is absent or fails to read; Why stays null when
        /// nothing went wrong.
        /// </summary>
        public string Project = "", Script, Why;
        public readonly List<string> CodexIds = new List<string>();
        public readonly Dictionary<string, string> Codex = new Dictionary<string, string>(StringComparer.Ordinal);
        public DateTime ReadAt;

        public string MarkupOf(string id)
        {
            string markup;
            return id != null && Codex.TryGetValue(id, out markup) ? markup : null;
        }

        public bool HasChapter(string id) { return id != null && Codex.ContainsKey(id); }

        public static string CodexDir(string project)
        {
            // For project "P" this yields P/Cards/Codex/Resources/Codex with a Unix separator;
            // Path.Combine returns its first part unchanged for the trailing empty segment.
            return Path.Combine(Path.Combine(Path.Combine(
                Path.Combine(Path.Combine(project, "Cards"), "Codex"), "Resources"), "Codex"), "");
        }

        public static string ScriptPath(string project)
        {
            return Path.Combine(Path.Combine(Path.Combine(
                Path.Combine(Path.Combine(project, "Shell"), "Induction"), "Resources"), "Induction"), "induction.txt");
        }

        // A source that will not read is plain about it in `Why` and reads as empty,
        // never as an error.
        public static TextSources Read(string project)
        {
            // A null project becomes "", which makes every path relative to the working directory;
            // ReadAt is local time.
            var r = new TextSources { Project = project ?? "", ReadAt = DateTime.Now };
            var flaws = new List<string>();

            try
            {
                string dir = CodexDir(r.Project);
                string index = Path.Combine(dir, "index.txt");
                if (!File.Exists(index))
                {
                    flaws.Add("no codex index at " + index);
                }
                else
                {
                    var problems = new List<CodexProblem>();
                    // Of the problems the index parser reports, only those marked Fail become
                    // flaws; the rest are dropped.
                    List<string> ids = CodexText.ParseIndex(File.ReadAllText(index, Encoding.UTF8), "Codex/index.txt", problems);
                    foreach (var p in problems)
                        if (p.Fail) flaws.Add(p.ToString());
                    foreach (string id in ids)
                    {
                        // Each listed id needs an id.txt beside the index; a missing file is noted
                        // and skipped, so CodexIds holds only chapters that were read, in index
                        // order, and a repeated id is added twice to CodexIds but stored once in
                        // Codex.
                        string path = Path.Combine(dir, id + ".txt");
                        if (!File.Exists(path)) { flaws.Add("the chapter " + id + ".txt is missing"); continue; }
                        r.CodexIds.Add(id);
                        r.Codex[id] = File.ReadAllText(path, Encoding.UTF8);
                    }
                }
            }
            catch (Exception e) { flaws.Add("the codex did not read: " + e.Message); }

            // The script has its own try, so a codex failure does not stop it; an exception midway
            // through the chapter loop keeps the chapters already read.
            try
            {
                string path = ScriptPath(r.Project);
                if (File.Exists(path)) r.Script = File.ReadAllText(path, Encoding.UTF8);
                else flaws.Add("no tutorial script at " + path);
            }
            catch (Exception e) { flaws.Add("the tutorial script did not read: " + e.Message); }

            // All flaws are joined with "; " into one string and passed through LabText.Ascii.
            r.Why = flaws.Count > 0 ? LabText.Ascii(string.Join("; ", flaws.ToArray())) : null;
            return r;
        }
    }
}
