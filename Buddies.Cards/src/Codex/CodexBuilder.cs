/*
 * Holds the data for a codex: a chapter owns its sections and problems, each section owns its
 * blocks, and a block may hold rows. Chapters, sections, blocks, rows and hits each carry a
 * CodexMemo that keeps three float results (A, B, C) together with the key they were stamped with.
 * Problems record a file position and whether they fail or only warn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Cards.Codex
{
    public sealed class CodexMemo
    {
        /// <summary>
        /// Starts at -1, so a new memo is not fresh for any w other than -1 until Stamp is called.
        /// </summary>
        public float W = -1f;
        public float K;
        public float A;
        public float B;
        public float C;
        public int S;

        /// <summary>
        /// W and S must match exactly, while K may differ by less than 0.0001; A, B and C are not
        /// part of the key.
        /// </summary>
        public bool Fresh(float w, float k, int s) => W == w && System.Math.Abs(K - k) < 0.0001f && S == s;
        /// <summary>
        /// Sets only the key, so A, B and C have to be written separately.
        /// </summary>
        public void Stamp(float w, float k, int s) { W = w; K = k; S = s; }
    }

    public sealed class CodexRow
    {
        public string Title;
        public string Text;
        public string Right;
        public bool Header;
        public bool Error;
        public readonly CodexMemo Memo = new CodexMemo();
        public string UpTitle;
        public string Rich;
        public object RichFor;
    }

    public sealed class CodexBlock
    {
        public CodexKind Kind;
        public CodexCall Call;
        public string Text;
        public string Chapter;
        public string Section;
        public string List;
        public string Display;
        public int Line;
        public readonly CodexMemo Memo = new CodexMemo();
        public List<CodexRow> Rows;
        public int RowsGen = -1;
        public string Rich;
        public object RichFor;
    }

    public sealed class CodexSection
    {
        public string Id;
        public string Title;
        public int Line;
        public readonly List<CodexBlock> Blocks = new List<CodexBlock>();
        public readonly CodexMemo Memo = new CodexMemo();
    }

    public sealed class CodexProblem
    {
        public string File;
        public int Line;
        public int Col;
        public bool Fail;
        public string Message;

        public override string ToString() =>
            $"{File}:{Line}{(Col > 0 ? ":" + Col : "")}: {(Fail ? "FAIL" : "WARN")} {Message}";
    }

    public sealed class CodexChapter
    {
        public string Id;
        public string Title;
        public string Summary;
        public string File;
        public readonly List<CodexSection> Sections = new List<CodexSection>();
        public readonly List<CodexProblem> Problems = new List<CodexProblem>();
        public int Words;
        public readonly CodexMemo Memo = new CodexMemo();
        public readonly CodexMemo RowMemo = new CodexMemo();
        public int RowsGen = -1;
        public int Index = -1;
        public string RichSummary;
        public object RichFor;

        /// <summary>
        /// A linear scan that returns the first section with this id, so later sections with a
        /// duplicate id are never found; a null id returns null.
        /// </summary>
        public CodexSection SectionOf(string id)
        {
            if (id == null) return null;
            for (int i = 0; i < Sections.Count; i++)
                if (Sections[i].Id == id) return Sections[i];
            return null;
        }

        public int BlockCount
        {
            // Summed over all sections on every read rather than stored.
            get { int n = 0; for (int i = 0; i < Sections.Count; i++) n += Sections[i].Blocks.Count; return n; }
        }

        public bool HasFail
        {
            // True as soon as one problem is a failure; warnings alone, or no problems, give
            // false.
            get { for (int i = 0; i < Problems.Count; i++) if (Problems[i].Fail) return true; return false; }
        }

        public object Look;
    }

    public sealed class CodexHit
    {
        public CodexChapter Chapter;
        public CodexSection Section;
        public int Score;
        public int Order;
        public string Where;
        public string Snippet;
        public string RichSnippet;
        public object RichFor;
        public readonly CodexMemo Memo = new CodexMemo();
    }
}
