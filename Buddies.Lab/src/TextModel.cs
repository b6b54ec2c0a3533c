/*
 * Holds plain mutable data: a codex model of chapters and their sections with ordinal lookups by
 * id and key, a walk record of string maps and sets, and two records for a text search, its
 * request and each hit. The types carry no behaviour beyond lookups that tolerate null, so
 * whatever fills them must keep Chapters, ById and ByKey in step.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Lab
{
    internal sealed class TextCodexModel
    {
        public readonly List<TextChap> Chapters = new List<TextChap>();
        /// <summary>
        /// Both maps compare ordinally, so "Intro" and "intro" are separate keys, and nothing here
        /// checks entries against Chapters.
        /// </summary>
        public readonly Dictionary<string, TextChap> ById = new Dictionary<string, TextChap>(StringComparer.Ordinal);
        public readonly Dictionary<string, TextSec> ByKey = new Dictionary<string, TextSec>(StringComparer.Ordinal);
        public TextOpsWalk Walk;
        public readonly List<string> Notes = new List<string>();

        /// <summary>
        /// Returns null both for a null id and for an id not in ById, so callers cannot tell the
        /// two apart; Sec behaves the same over ByKey.
        /// </summary>
        public TextChap Chapter(string id) { TextChap c; return id != null && ById.TryGetValue(id, out c) ? c : null; }
        public TextSec Sec(string key) { TextSec s; return key != null && ByKey.TryGetValue(key, out s) ? s : null; }
    }

    internal sealed class TextOpsWalk
    {
        public readonly Dictionary<string, string> At = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Loc = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> HiddenIn = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly HashSet<string> Added = new HashSet<string>(StringComparer.Ordinal);
        public readonly HashSet<string> NewChapters = new HashSet<string>(StringComparer.Ordinal);
        public string[] OpKey = new string[0];

        /// <summary>
        /// Builds the lookup key from chapter and id joined by a tab, so "ch1" and "s2" look up
        /// "ch1", a tab, then "s2"; a null part yields null without a lookup.
        /// </summary>
        public string KeyAt(string ch, string id)
        {
            string k;
            return ch != null && id != null && At.TryGetValue(ch + "\t" + id, out k) ? k : null;
        }
    }

    internal sealed class TextChap
    {
        public string Id = "", Title = "", Summary = "";
        public int Num;
        public bool New, HeadEdited, Missing, Privacy;
        public readonly List<TextSec> Secs = new List<TextSec>();
        public string Stale;
        public string Label = "", Badges = "";
    }

    internal sealed class TextSec
    {
        public string Key = "", Home = "", Id = "", Title = "", Chapter = "";
        public bool Intro, Added, Edited, Moved, Hidden, CanUp, CanDown;
        public string Stale;
        public string Label = "", Badges = "";
    }

    // One neighbourhood of a string the author is after.
    internal sealed class TextHit
    {
        /// <summary>
        /// Kind is meant to hold one of these four values, but they are plain ints, so nothing
        /// stops another number being stored.
        /// </summary>
        public const int CODEX = 0, TUTORIAL = 1, CODE = 2, CATALOGUE = 3;
        public int Kind;
        public bool Privacy, Whole;
        public string Key, Chapter, Step, Variant, File;
        public int Part, Line, Col;
        public string Where = "", Excerpt = "";
        public bool On = true;
    }

    // What the author typed, which sources the look reads, and how it looks.
    internal sealed class TextFind
    {
        public string Find = "", With = "";
        /// <summary>
        /// A fresh request has Word set and MatchCase clear, reads all four sources, and leaves
        /// Privacy false.
        /// </summary>
        public bool Word = true, MatchCase;
        public bool Codex = true, Tutorial = true, Code = true, Catalogue = true;
        public bool Privacy;
    }
}
