using System.Collections.Generic;
using InductionText = Buddies.Shell.Induction.InductionText;

namespace Buddies.Lab
{
    // One token of the induction script: its tag, hint, lines and variants.
    sealed class ScriptStep
    {
        public string Id = "";
        public string Tag;
        public string Hint;
        public readonly List<string> Lines = new List<string>();
        public readonly List<KeyValuePair<string, List<string>>> Variants = new List<KeyValuePair<string, List<string>>>();
        public int LineNo;
        // "scan.parallax.tilt" → "scan", "tilt.pick" → "tilt": the part before the first dot.
        public string Protocol { get { int d = Id.IndexOf('.'); return d <= 0 ? Id : Id.Substring(0, d); } }
    }

    // The script, as data. Built by running the game's own InductionText parser.
    sealed class ScriptModel
    {
        public readonly List<ScriptStep> Steps = new List<ScriptStep>();
        /// <summary>
        /// Ordinal keys: ids are matched exactly, case included.
        /// </summary>
        public readonly Dictionary<string, ScriptStep> ById = new Dictionary<string, ScriptStep>(System.StringComparer.Ordinal);
        public readonly List<string> Problems = new List<string>();

        public ScriptStep Of(string id) { ScriptStep s; return id != null && ById.TryGetValue(id, out s) ? s : null; }
    }

    // Reads the induction script through the game's own parser.
    static class LabTextScript
    {
        public static bool HasParser { get { return true; } }

        // The script's limits: line width, lines per bubble, tag length.
        public static int MaxLine { get { return 170; } }
        public static int MaxLines { get { return 3; } }
        public static int MaxTag { get { return 34; } }
        public static string[] Tokens { get { return InductionText.Tokens; } }

        public static ScriptModel Read(string script)
        {
            var m = new ScriptModel();
            var p = InductionText.Parse(script);
            foreach (var id in p.Order)
            {
                InductionText.Block b;
                // An id listed in Order but with no block is skipped.
                if (!p.Blocks.TryGetValue(id, out b)) continue;
                var s = new ScriptStep { Id = id, Tag = b.Tag, Hint = b.Hint, LineNo = b.LineNo };
                s.Lines.AddRange(b.Lines);
                foreach (var kv in b.Variants) s.Variants.Add(new KeyValuePair<string, List<string>>(kv.Key, new List<string>(kv.Value)));
                // A repeated id takes the later step in ById while both stay in Steps.
                m.Steps.Add(s); m.ById[id] = s;
            }
            m.Problems.AddRange(p.Problems);
            return m;
        }

        // The problems in `after` that `before` did not have. Line numbers are ignored, so
        // repeated findings pair up in order.
        public static List<string> NewProblems(ScriptModel before, ScriptModel after)
        {
            var seen = new Dictionary<string, int>(System.StringComparer.Ordinal);
            // Each text is counted, so two identical problems before cancel only two after, not
            // every copy.
            foreach (var p in before.Problems) { string k = Placeless(p); int n; seen.TryGetValue(k, out n); seen[k] = n + 1; }
            var added = new List<string>();
            foreach (var p in after.Problems)
            {
                string k = Placeless(p);
                int n;
                // An after problem is new only once its matching before copies have all been used
                // up.
                if (seen.TryGetValue(k, out n) && n > 0) seen[k] = n - 1; else added.Add(p);
            }
            return added;
        }
        static string Placeless(string p)
        {
            if (p == null) return "";
            // "line 12: msg" compares as "msg", so moving a problem to another line does not make
            // it new.
            if (p.StartsWith("line ", System.StringComparison.Ordinal))
            {
                int j = p.IndexOf(':');
                if (j > 0) return p.Substring(j + 1).Trim();
            }
            return p;
        }
    }
}
