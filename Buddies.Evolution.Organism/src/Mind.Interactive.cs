/*
 * Holds the word-to-verb-cell mapping and the interactive world's state. Words turns a sanitized
 * word into up to three sorted verb-cell indices: a fixed scheme for 16-cell bodies, and a modular
 * one for bodies with a wider "verb" lobe. World.Create places the layout objects from a seed
 * stream and keeps that stream's state for later spawns. EnsureHome sizes every layer to the
 * world's dimension, and HashWorld first calls EnsureHome, then joins position, home layers, marks
 * and objects into one string in a fixed field order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Evolution.Organism
{
// THE INTERACTIVE WORLD. The world has objects; they move, can be put down
// and taken up. Every number is derived from the seed, in a fixed order, and
// the whole state hashes to one string.

/// <summary>A learned word and the verb cells it lights.</summary>
public sealed class WordSlot
{
    public string W;
    public int[] C;
    public int N;
    public int T = -1;
}

/// <summary>
/// Word helpers; a null Sim, a missing brain or a brain without Mind always falls back to the
/// 16-cell, 64-slot layout.
/// </summary>
public static class Words
{
    /// <summary>
    /// Slot count for Mind brains, matching the array length FoundingFor returns.
    /// </summary>
    public const int MIND_SLOTS = 256;

    /// <summary>Lower-case letters only, at most 24.</summary>
    public static string Sanitize(string w)
    {
        w = (w ?? "").ToLowerInvariant();
        var sb = new StringBuilder();
        foreach (char ch in w)
            if (ch >= 'a' && ch <= 'z' && sb.Length < 24) sb.Append(ch);
        return sb.ToString();
    }

    /// <summary>Up to three of the sixteen verb cells: its own if it is in the vocabulary, the rest from its hash.</summary>
    public static int[] Cells(string word)
    {
        string s = Sanitize(word);
        // A word with no letters left maps to no cells.
        if (s.Length == 0) return null;
        var cells = new List<int>();
        // A vocabulary word always gets its own index as a cell, ahead of the hashed ones.
        int own = Array.IndexOf(Norvanor.VOCAB, s);
        if (own >= 0) cells.Add(own);
        uint h = Rng.Fmix32(Rng.Fnv1a(s));
        // Tries at most 64 candidates, so the result can be shorter than three cells if repeated
        // candidates keep colliding.
        for (int k = 0; cells.Count < 3 && k < 64; k++)
        {
            uint x = h;
            // The first eight tries read the eight 4-bit nibbles of h in turn; later tries remix h
            // with k, so that new candidates can appear.
            if (k >= 8)
            {
                x = unchecked((h ^ (uint)k) * 668265261u);
                x ^= x >> 15;
            }
            int c = (int)((x >> (k % 8 * 4)) & 15u) % 16;
            if (!cells.Contains(c)) cells.Add(c);
        }
        // Sorting makes the result depend only on the set of cells, not on the order they were
        // found.
        cells.Sort();
        return cells.ToArray();
    }

    /// <summary>
    /// Returns 64 slots; only the first 16, one per vocabulary word, are filled, and the rest stay
    /// null.
    /// </summary>
    public static WordSlot[] Founding()
    {
        var slots = new WordSlot[64];
        for (int i = 0; i < 16; i++)
            slots[i] = new WordSlot { W = Norvanor.VOCAB[i], C = Cells(Norvanor.VOCAB[i]), T = -1, N = 0 };
        return slots;
    }

    /// <summary>
    /// Slot count to expect; it agrees with the lengths of Founding (64) and FoundingFor (256).
    /// </summary>
    public static int SlotsOf(Sim s)
    {
        if (s == null || s.Brain == null || !s.Brain.Mind) return 64;
        return MIND_SLOTS;
    }

    /// <summary>How many verb cells the body has.</summary>
    public static int VerbN(Sim s)
    {
        if (s == null || s.Brain == null || !s.Brain.Mind) return 16;
        // A missing or empty verb lobe falls back to 16 cells.
        if (!s.Brain.ById.TryGetValue("verb", out Lobe verb) || verb.Size <= 0) return 16;
        return verb.Size;
    }

    public static int[] Cells(string word, int n)
    {
        // Keeps the older nibble scheme for n = 16, so 16-cell bodies get exactly the cells
        // Cells(word) gives.
        if (n == 16) return Cells(word);
        string s = Sanitize(word);
        if (s.Length == 0 || n <= 0) return null;
        var cells = new List<int>();
        int own = Array.IndexOf(Norvanor.VOCAB, s);
        // The own cell is kept only when the vocabulary index fits within n.
        if (own >= 0 && own < n) cells.Add(own);
        uint h = Rng.Fmix32(Rng.Fnv1a(s));
        // Also stops at n distinct cells, so with n = 2 at most two cells come back.
        for (int k = 0; cells.Count < 3 && cells.Count < n && k < 64; k++)
        {
            // Each try k mixes a different multiple of k+1 into h and reduces the mixed value
            // modulo n, giving an index from 0 to n-1.
            int c = (int)(Rng.Fmix32(h ^ unchecked((uint)(k + 1) * 0x9E3779B9u)) % (uint)n);
            if (!cells.Contains(c)) cells.Add(c);
        }
        cells.Sort();
        return cells.ToArray();
    }

    public static int[] CellsFor(Sim s, string word) => Cells(word, VerbN(s));

    /// <summary>
    /// With a Mind brain, fills 16 founding slots with cells sized to the verb lobe inside 256
    /// slots; otherwise returns the 64-slot Founding.
    /// </summary>
    public static WordSlot[] FoundingFor(Sim s)
    {
        if (s == null || s.Brain == null || !s.Brain.Mind) return Founding();
        int n = VerbN(s);
        var slots = new WordSlot[MIND_SLOTS];
        for (int i = 0; i < 16; i++)
            slots[i] = new WordSlot { W = Norvanor.VOCAB[i], C = Cells(Norvanor.VOCAB[i], n), T = -1, N = 0 };
        return slots;
    }
}

/// <summary>A thing in the world. Lives until it is taken, carried away, put
/// somewhere the run can see it again, or has spent its time and withers.</summary>
public sealed class WorldObject
{
    public int Kind;
    public double X;
    public double Y = 0.5;
    public bool Present = true;
    public int Ttl;
    public double Vx, Vy;
    public double Wind;
    public bool Persist;
    public int Fresh;
    public bool Locked;
    public int Id;
    public bool Pantry;
    public bool Carried;
}

public sealed class World
{
    public double X = 0.5;
    public int Facing = 1;
    public List<WorldObject> Objects = new List<WorldObject>();
    /// <summary>
    /// -1 means nothing held; HeldIdx treats any index out of range, or of an object that is not
    /// present, the same way.
    /// </summary>
    public int Held = -1;
    public uint Spawn;
    public int NextId;
    public int Home = -1;
    public double HomeT = -1e9;
    public float[] HomeDwell = new float[16];
    public float[] HomeCa = new float[16];
    public float[] SmellCa = new float[16];
    public float[] ComfortCa = new float[16];
    public float[] CanvasCa = new float[16];
    public float[] PaintV = new float[192];
    public float[] PaintH = new float[192];
    public float[] CairnCa = new float[16];
    public int CairnN;
    public float[] CairnComp = new float[3];
    public int NestN;
    public float[] NestComp = new float[3];
    public List<WorldMark> Marks = new List<WorldMark>();
    public float[] MarkFam = new float[8];
    /// <summary>
    /// Set to 2, this makes EnsureHome size the per-cell layers at 256 instead of 16, and makes
    /// HeldIdx read Shared.Held.
    /// </summary>
    public int Dim = 1;
    public double Span = 64;
    public double Y = 0.5;
    public double Hx;
    public double Hy = 1;
    public bool Carried;
    public int Lv;
    public ValeShared Shared;

    /// <summary>The layout's objects, placed from the seed.</summary>
    public static World Create(string seedHex)
    {
        // One value is drawn per layout entry, in layout order, so the same seed always gives the
        // same placements.
        uint s = Rng.SeedInt(Rng.NormHex(seedHex), 40) ^ 458671337u;
        var w = new World();
        for (int i = 0; i < Norvanor.LAYOUT.Length; i++)
        {
            int kind = Norvanor.LAYOUT[i];
            double r = Rng.StreamNext(ref s);
            w.Objects.Add(new WorldObject
            {
                Kind = kind, X = 0.15 + r * 0.7, Present = true, Ttl = 0, Vx = 0, Wind = 0,
                Persist = Norvanor.KIND_INFO[kind].Persist, Fresh = 0, Locked = false, Id = i + 1
            });
        }
        // Keeps the stream state after the layout draws, so later spawns continue the same
        // sequence.
        w.Spawn = s;
        // Layout ids run from 1 to the layout length; new objects continue after them.
        w.NextId = Norvanor.LAYOUT.Length + 1;
        return w;
    }

    /// <summary>The home layers, sized to the world's dimension.</summary>
    public void EnsureHome()
    {
        // A layer whose length does not match is replaced by a zeroed array, so its old contents
        // are lost. PaintV, PaintH, the comps and MarkFam keep fixed sizes whatever the dimension.
        int n = Dim == 2 ? 256 : 16;
        if (HomeDwell == null || HomeDwell.Length != n) HomeDwell = new float[n];
        if (HomeCa == null || HomeCa.Length != n) HomeCa = new float[n];
        if (SmellCa == null || SmellCa.Length != n) SmellCa = new float[n];
        if (ComfortCa == null || ComfortCa.Length != n) ComfortCa = new float[n];
        if (CanvasCa == null || CanvasCa.Length != n) CanvasCa = new float[n];
        if (PaintV == null || PaintV.Length != 192) PaintV = new float[192];
        if (PaintH == null || PaintH.Length != 192) PaintH = new float[192];
        if (CairnCa == null || CairnCa.Length != n) CairnCa = new float[n];
        if (CairnComp == null || CairnComp.Length != 3) CairnComp = new float[3];
        if (NestComp == null || NestComp.Length != 3) NestComp = new float[3];
        if (MarkFam == null || MarkFam.Length != 8) MarkFam = new float[8];
        if (Marks == null) Marks = new List<WorldMark>();
    }

    /// <summary>The index of the held object, or -1.</summary>
    public int HeldIdx()
    {
        // In two dimensions the shared held index wins over this world's own.
        int i = Dim == 2 && Shared != null ? Shared.Held : Held;
        if (i < 0 || i >= Objects.Count) return -1;
        var o = Objects[i];
        if (o == null || !o.Present) return -1;
        return i;
    }

    /// <summary>
    /// Writes each value with a fixed number of decimals and returns the FNV-1a hex of the joined
    /// text, so a whole layer adds one short digest to the hash string.
    /// </summary>
    private static string F(float[] arr, int digits)
    {
        var sb = new StringBuilder(arr.Length * 8);
        for (int i = 0; i < arr.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(JsNum.ToFixed(arr[i], digits));
        }
        return Rng.Fnv1aHex(sb.ToString());
    }

    public string HashWorld()
    {
        // Must run first, so every layer exists with its expected length before it is digested.
        EnsureHome();
        var sb = new StringBuilder(2048);
        sb.Append(JsNum.ToFixed(X, 5)).Append(',').Append(JsNum.IntStr(Facing)).Append(',')
          .Append(JsNum.IntStr(Spawn)).Append(',').Append(JsNum.IntStr(HeldIdx())).Append(',')
          .Append(JsNum.IntStr(Home)).Append(',').Append(JsNum.IntStr(Rng.ToInt32(HomeT))).Append(',')
          .Append(F(HomeCa, 4)).Append(',').Append(F(HomeDwell, 4)).Append(',')
          .Append(F(SmellCa, 4)).Append(',').Append(F(ComfortCa, 4)).Append(',')
          .Append(F(CanvasCa, 4)).Append(',').Append(F(PaintV, 4)).Append(',').Append(F(PaintH, 4)).Append(',')
          .Append(F(CairnCa, 4)).Append(',').Append(JsNum.IntStr(CairnN)).Append(',').Append(F(CairnComp, 4)).Append(',')
          .Append(JsNum.IntStr(NestN)).Append(',').Append(F(NestComp, 4)).Append('|');
        for (int i = 0; i < Marks.Count; i++)
        {
            if (i > 0) sb.Append('/');
            sb.Append(JsNum.ToFixed(Marks[i].X, 4)).Append(':').Append(JsNum.IntStr(Marks[i].Kind));
        }
        sb.Append(',').Append(F(MarkFam, 6));
        // Only Kind, X, Present, Ttl, Vx, Wind, Persist and Id of each object enter the string, in
        // list order, each object after a '|'.
        foreach (var o in Objects)
        {
            sb.Append('|').Append(JsNum.IntStr(o.Kind)).Append(':').Append(JsNum.ToFixed(o.X, 5)).Append(':')
              .Append(o.Present ? '1' : '0').Append(':').Append(JsNum.IntStr(o.Ttl)).Append(':')
              .Append(JsNum.ToFixed(o.Vx, 6)).Append(':').Append(JsNum.ToFixed(o.Wind, 2)).Append(':')
              .Append(o.Persist ? '1' : '0').Append(':').Append(JsNum.IntStr(o.Id));
        }
        if (Dim == 2) sb.Append(World2DSerial.HashWorld2D(this));
        return sb.ToString();
    }
}
}
