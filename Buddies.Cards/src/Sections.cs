/*
 * Builds a titled list of display items for a card section. Each builder method appends one DItem
 * tagged with a Kind code and returns the section, so calls can be chained. Keys for gauges, More
 * and LifePanel are made from the Title at the time of the call, so Title must be set first. Many
 * DItem fields are not set by any builder here.
 */
using System.Collections.Generic;
using UnityEngine;
using Buddies.UI;

namespace Buddies.Cards
{
    /// <summary>
    /// A card section: a title, an accent colour and the items drawn under it.  The caller fills it;
    /// the host measures and draws it.
    /// </summary>
    public sealed class DSection
    {
        /// <summary>
        /// Byte values meant for Mark's mark argument, which is stored in DItem.Mk.
        /// </summary>
        public const byte DOT = 0;
        public const byte UP = 1;
        public const byte DOWN = 2;

        public string Title;
        public Color Accent;
        public readonly List<DItem> Items = new List<DItem>();

        public DSection Row(string l, string v) { Items.Add(new DItem { Kind = 0, Label = l, Value = v }); return this; }
        /// <summary>
        /// The value is clamped to [0, 1], so 1.4 is stored as 1. Two gauges with the same label in
        /// one section get the same Key.
        /// </summary>
        public DSection Gauge(string l, double v01, Color c, string note = null) { Items.Add(new DItem { Kind = 1, Label = l, G = Mathf.Clamp01((float)v01), Col = c, Value = note, Key = Title + "/" + l }); return this; }
        public DSection Text(string t) { Items.Add(new DItem { Kind = 2, Value = t }); return this; }
        /// <summary>
        /// Identical to Text except that Tint is set.
        /// </summary>
        public DSection Prose(string t) { Items.Add(new DItem { Kind = 2, Value = t, Tint = true }); return this; }
        public DSection GaugeLabelled(string l, double v01, Color c, string note, System.Func<Palette, string> makeLabel) { Items.Add(new DItem { Kind = 1, Label = l, G = Mathf.Clamp01((float)v01), Col = c, Value = note, Key = Title + "/" + l, MakeLabel = makeLabel }); return this; }
        /// <summary>
        /// A negative g01 is stored as -1, keeping it apart from the clamped range; other values
        /// are clamped to [0, 1].
        /// </summary>
        public DSection Entry(string name, string count, double g01, Color c, string sub, System.Func<Palette, string> make = null) { Items.Add(new DItem { Kind = 6, Label = name, Value = count, G = g01 < 0 ? -1f : Mathf.Clamp01((float)g01), Col = c, Sub = sub, Make = make }); return this; }
        /// <summary>
        /// The sequence is copied into an array at once, so later changes to the source are not
        /// seen.
        /// </summary>
        public DSection Chips(IEnumerable<string> c) { Items.Add(new DItem { Kind = 3, Chips = System.Linq.Enumerable.ToArray(c) }); return this; }
        public DSection Instrument(string key) { Items.Add(new DItem { Kind = 4, Label = key }); return this; }
        /// <summary>
        /// The action string is stored in Value, and the optional confirmation text in Confirm.
        /// </summary>
        public DSection Button(string label, string action, string confirm = null) { Items.Add(new DItem { Kind = 5, Label = label, Value = action, Confirm = confirm }); return this; }
        public DSection RowRich(string l, string v, System.Func<Palette, string> make, float gap = 0f) { Items.Add(new DItem { Kind = 0, Label = l, Value = v, Make = make, Gap = gap }); return this; }
        public DSection GaugeRich(string l, double v01, Color c, string note, System.Func<Palette, string> make) { Items.Add(new DItem { Kind = 1, Label = l, G = Mathf.Clamp01((float)v01), Col = c, Value = note, Key = Title + "/" + l, Make = make }); return this; }
        public DSection TextRich(string t, System.Func<Palette, string> make, float gap = 0f) { Items.Add(new DItem { Kind = 2, Value = t, Make = make, Gap = gap }); return this; }
        public DSection Mark(string text, byte mark, Color c, string note = null, bool tint = false) { Items.Add(new DItem { Kind = 7, Value = text, Mk = mark, Col = c, Sub = note, Tint = tint }); return this; }
        /// <summary>
        /// of is raised to at least 1, so 0 or a negative count becomes 1; at is stored unclamped
        /// in G.
        /// </summary>
        public DSection Steps(string word, Color c, int at, int of, string sub = null) { Items.Add(new DItem { Kind = 8, Label = word, Col = c, Of = System.Math.Max(1, of), G = at, Sub = sub }); return this; }
        /// <summary>
        /// The tree is stored as an object and drawn later, so Make should already have been called
        /// on it.
        /// </summary>
        public DSection Tree(FamilyTree t) { Items.Add(new DItem { Kind = 9, Obj = t }); return this; }
        public DSection More() { Items.Add(new DItem { Kind = 10, Key = Title + "/more" }); return this; }
        public DSection LifePanel() { Items.Add(new DItem { Kind = 11, Key = Title + "/life" }); return this; }
        public DSection PageInstrument(string page) { Items.Add(new DItem { Kind = 12, Label = page }); return this; }
    }

    /// <summary>
    /// Kind codes set by DSection: 0 row, 1 gauge, 2 text, 3 chips, 4 instrument, 5 button, 6
    /// entry, 7 mark, 8 steps, 9 tree, 10 more, 11 life panel, 12 page instrument.
    /// </summary>
    public sealed class DItem
    {
        public int Kind;
        public string Label, Value;
        /// <summary>
        /// Holds the fill for gauges and entries, but for steps it holds the current step.
        /// </summary>
        public float G;
        public Color Col;
        public string[] Chips;
        public string Key, Confirm;
        public float HL, HH;
        public float HW = -1f;
        public bool Tint;
        public string Rich;
        public object RichFor;
        public System.Func<Palette, string> Make;
        public string Sub;
        public string RichSub;
        public string RichLabel;
        public System.Func<Palette, string> MakeLabel;
        public float LabW, NotW, LabH, CntW, SubH;
        public bool Stk;
        /// <summary>
        /// No builder here sets this field.
        /// </summary>
        public byte NoteK;
        public float Gap;
        public byte Mk;
        public int Of;                      // steps: how many
        public object Obj;                  // tree: the FamilyTree
        public bool Pill;
        public float LabTW;
    }
}
