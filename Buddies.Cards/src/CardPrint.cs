using System;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using Buddies.Body;
using Buddies.Body.Print;
using Buddies.Data;

namespace Buddies.Cards
{
/// <summary>
/// Forges a creation's 3D print on the player's own phone, on a worker
/// thread, and files it: the single-colour print as an .stl with the
/// .mesh the views read, and the colour print as a .zip with its own
/// view beside it. Old filings are pruned.
/// </summary>
public sealed class CardPrint
{
    public const float PHONE_VOXEL_MM = 0.25f;
    public const long PHONE_MAX_CELLS = 8000000L;
    public const int KEEP = 3;
    public const int KEEP_COLOUR = 2;

    /// <summary>The print heights offered, in mm.</summary>
    public static readonly int[] SIZES = { 50, 75, 100 };

    /// <summary>The voxel each size is carved at on the phone, in mm.</summary>
    private static readonly float[] VOXEL = { 0.16f, 0.21f, 0.27f };
    /// <summary>The phone's cell ceiling per size.</summary>
    private static readonly long[] CELLS = { 28000000, 34000000, 38000000 };
    public static long MaxCells(int sizeMm) { return CELLS[SizeIndex(sizeMm)]; }

    /// <summary>The base choices, in the order of the plate index the
    /// knobs take.</summary>
    public static readonly string[] BASES = { "AUTO", "ROUND", "PLATE" };

    /// <summary>The heights a colour print is offered at, in mm.</summary>
    public static readonly int[] COLOUR_SIZES = { 50, 75, 100, 150 };
    private static readonly float[] COLOUR_VOXEL =
        { 0.22f, 0.3f, 0.4f, 0.5f };
    /// <summary>The cell ceiling per colour print size.</summary>
    private static readonly long[] COLOUR_CELLS =
        { 14000000, 18000000, 18000000, 26000000 };
    /// <summary>The filament counts a colour print can use.</summary>
    public static readonly int[] COLOURS = { 2, 4, 8 };

    public static int ColourSizeIndex(int mm)
    {
        for (int i = 0; i < COLOUR_SIZES.Length; i++)
            if (COLOUR_SIZES[i] == mm) return i;
        // An unlisted height falls back to 75 mm.
        return 1;
    }

    public static int ColoursIndex(int n)
    {
        for (int i = 0; i < COLOURS.Length; i++)
            if (COLOURS[i] == n) return i;
        // An unlisted count falls back to the second choice.
        return 1;                               // four colours
    }

    /// <summary>The key the phone's filed prints go by: the same creation
    /// at the same look, size and base is the same mesh. The grain is
    /// part of the key, so a creation filed at another grain forges
    /// once more.</summary>
    public static string KeyOf(ArchiveStore store, string id, int sizeMm,
                               int plate)
    {
        string look = SpeciesLook.LookKey(store, id);
        string stem = string.IsNullOrEmpty(look) ? id : id + "-" + look;
        // The grain is fixed at 3 here, and changing it renames every key. A plate of 0 adds no
        // base part. For example "x7", no look, 75 mm, plate 0 gives "x7-g3-75", and look "L" with
        // plate 2 gives "x7-L-g3-75-b2".
        return stem + "-g" + 3 + "-" + sizeMm
            + (plate > 0 ? "-b" + plate : "");
    }

    /// <summary>The key a colour print is filed at: the same creation,
    /// size, base, and filament count is the same set of parts.
    /// "-k" separates it from the single-colour print's STL.</summary>
    public static string ColourKeyOf(ArchiveStore store, string id,
                                     int sizeMm, int plate, int colours)
    {
        string look = SpeciesLook.LookKey(store, id);
        string stem = string.IsNullOrEmpty(look) ? id : id + "-" + look;
        // The plate folds to 1 or 2, as ColourKnobs does, so plates 0 and 1 share one filing. For
        // example "x7-g3-k1-75-b1-c4".
        return stem + "-g" + 3 + "-k1-" + sizeMm
            + "-b" + (plate == 2 ? 2 : 1) + "-c" + colours;
    }

    /// <summary>The filed .zip of a colour print.</summary>
    private static string Zip(string hex)
        { return Path.Combine(Dir, hex + ".zip"); }

    /// <summary>The filed view of a colour print: the mesh, the filament
    /// of every triangle, the filament colours, and the filament listing.</summary>
    private static string ColourMesh(string hex)
        { return Path.Combine(Dir, hex + ".cmesh"); }

    public static bool ColourCached(string hex)
    {
        // A colour print counts as filed only with both its .zip and its view.
        return File.Exists(Zip(hex)) && File.Exists(ColourMesh(hex));
    }

    public static string ZipPath(string hex) { return Zip(hex); }

    public sealed class Built
    {
        public float[] V;               // the same .mesh shape the server builds
        /// <summary>
        /// Three vertex indices per triangle, each a vertex of V, where V holds x, y and z per
        /// vertex.
        /// </summary>
        public int[]   T;
        public string   Stl;            // the filed .stl, on the phone
        public bool     Watertight;
        public string   Summary = "";
        // COLOUR PRINTING: set on a colour print's views only. `TC` is the
        // filament of each triangle, `Rgb` the filament colours in the same
        // order; `Zip` the filed .zip; `Filaments` the filament listing.
        public byte[]   TC;
        public int[]    Rgb;
        public string   Zip;
        public string   Filaments = "";
    }

    // ---------------------------------------------------------------

    public static string Dir
        { get { return Path.Combine(Application.persistentDataPath, "prints"); } }

    private static string Stl(string hex)  { return Path.Combine(Dir, hex + ".stl"); }
    private static string MeshFile(string hex) { return Path.Combine(Dir, hex + ".mesh"); }
    private static string Pin(string hex)  { return Path.Combine(Dir, hex + ".pin"); }

    public static bool Cached(string hex)
    {
        // Both files are needed: the .stl to share, the .mesh to show.
        return File.Exists(Stl(hex)) && File.Exists(MeshFile(hex));
    }
    public static string StlPath(string hex) { return Stl(hex); }

    public static int SizeIndex(int mm)
    {
        for (int i = 0; i < SIZES.Length; i++)
            if (SIZES[i] == mm) return i;
        // An unlisted height falls back to 50 mm, and so do its voxel and cell ceiling.
        return 0;
    }

    public static PrintKnobs PhoneKnobs(int sizeMm, int plate)
    {
        int i = SizeIndex(sizeMm);
        PrintKnobs k = new PrintKnobs {
            heightMm = SIZES[i], voxelMm = VOXEL[i],
            plate = plate, baseOn = plate == 1
        };
        k.Clamp();
        return k;
    }

    // ---------------------------------------------------------------

    private Thread  _t;
    /// <summary>
    /// Written by the worker and read by the caller's thread, hence volatile.
    /// </summary>
    private volatile float _p;
    private volatile Built _done;
    private volatile string _err;

    public bool  Busy     { get { return _t != null && _t.IsAlive; } }
    public float Progress { get { return _p; } }

    /// <summary>Hands over the finished job's result, or its error in
    /// why; null while the job still runs or when nothing is done.</summary>
    public Built Take(out string why)
    {
        why = null;
        // While the worker runs, neither field is final, so nothing is handed over and why stays
        // null.
        if (Busy) return null;
        Built r = _done; _done = null;
        why = _err; _err = null;
        // The thread is dropped only once a result or an error has been taken; after that a second
        // call returns null with a null why.
        if (r != null || why != null) _t = null;
        return r;
    }

    /// <summary>Loads a print filed on the phone on the worker, and marks
    /// its files as recently used so the prune keeps them.</summary>
    public void Load(string hex)
    {
        Start(() => {
            using (BinaryReader b = new BinaryReader(File.OpenRead(MeshFile(hex))))
            {
                if (b.ReadInt32() != 0x314D5042) throw new IOException("not a print mesh");
                int V = b.ReadInt32(), T = b.ReadInt32();
                // Both counts are bounded before anything is allocated, so a damaged header cannot
                // ask for arrays of billions of entries.
                if (V < 3 || V > 4000000 || T < 3 || T > 12000000) throw new IOException("a bad print mesh");
                float[] v = new float[V * 3];
                for (int i = 0; i < v.Length; i++) v[i] = b.ReadSingle();
                int[] t = new int[T * 3];
                for (int i = 0; i < t.Length; i++)
                {
                    t[i] = b.ReadInt32();
                    // The unsigned compare rejects negative indices as well as those past the last
                    // vertex, so every triangle read here points at a real vertex.
                    if ((uint)t[i] >= (uint)V) throw new IOException("a bad print mesh");
                }
                // The stamp comes only after the whole file has read cleanly, so a broken file is
                // not kept fresh by the prune.
                Touch(hex);
                return new Built { V = v, T = t, Stl = Stl(hex), Watertight = true,
                                              Summary = "kept on this phone" };
            }
        });
    }

    /// <summary>Carves the print on a worker thread and files the .stl
    /// and the .mesh on the phone, so the share works without a round
    /// trip.</summary>
    public void Forge(string hex, PrintInput inp, string what,
                       int sizeMm, int plate)
    {
        Start(() => {
            Directory.CreateDirectory(Dir);
            // A filed print's source is kept beside it, so it can be carved
            // again later.
            try { PrintInputIO.Write(Pin(hex), inp); }
            catch (Exception e)
                { UnityEngine.Debug.LogWarning("[CARD] 3d print source not kept: "
                    + e.Message); }
            // The cell ceiling is set per size before each run. At 100 mm it is 38000000.
            PrintForge.MAXN = MaxCells(sizeMm);
            PrintResult res = PrintForge.Run(inp, PhoneKnobs(sizeMm, plate),
                f => _p = f * 0.92f);
            if (res.Error != null) throw new Exception(res.Error);
            if (!res.Watertight) throw new Exception("not watertight (" +
                PrintForge.Summary(res) + ")");
            UnityEngine.Debug.Log("[CARD] 3d print forge " + sizeMm + " mm: "
                + res.Nx + "x" + res.Ny + "x" + res.Nz + " voxel "
                + res.VoxelMm.ToString("0.000") + " mm, "
                + (res.Tri.Length / 3) + " tris, "
                + res.Ms.ToString("0") + " ms -- stages ms: " + res.Stages);
            PrintForge.WriteStl(Stl(hex), res, what);
            // The view is written to a side file and moved into place, so Cached, which needs the
            // .mesh, never sees a half-written one. The .stl is already written by then.
            string tmp = MeshFile(hex) + ".tmp";
            using (BinaryWriter w = new BinaryWriter(File.Create(tmp)))
            {
                w.Write(0x314D5042);
                w.Write(res.Model.Length / 3);
                w.Write(res.Tri.Length / 3);
                foreach (float f in res.Model) w.Write(f);
                foreach (int i in res.Tri) w.Write(i);
            }
            // File.Move throws if the target exists, so an older view of the same key is removed
            // first.
            if (File.Exists(MeshFile(hex))) File.Delete(MeshFile(hex));
            File.Move(tmp, MeshFile(hex));
            // Pruning runs after this print is filed, so it counts as the one to keep.
            Prune(hex);
            _p = 1f;
            return new Built { V = res.Model, T = res.Tri, Stl = Stl(hex),
                                          Watertight = true,
                                          Summary = PrintForge.Summary(res) };
        });
    }

    // ---------------------------------------------------------------

    /// <summary>COLOUR PRINTING: the knobs a colour print is carved with
    /// at a size, base and filament count.</summary>
    public static PrintKnobs ColourKnobs(int sizeMm, int plate, int colours)
    {
        int i = ColourSizeIndex(sizeMm);
        PrintKnobs k = new PrintKnobs {
            heightMm = COLOUR_SIZES[i], voxelMm = COLOUR_VOXEL[i],
            plate = plate == 2 ? 2 : 1, baseOn = plate != 2,
            kind = 1, colours = COLOURS[ColoursIndex(colours)]
        };
        k.Clamp();
        return k;
    }

    /// <summary>Loads a colour print's filed view on the worker, and marks
    /// its files as recently used so the prune keeps them.</summary>
    public void LoadColour(string hex)
    {
        Start(() => {
            using (BinaryReader b = new BinaryReader(File.OpenRead(ColourMesh(hex))))
            {
                if (b.ReadInt32() != 0x31435042) throw new IOException("not a colour print's view");
                int V = b.ReadInt32(), T = b.ReadInt32(), C = b.ReadInt32();
                if (V < 3 || V > 4000000 || T < 3 || T > 12000000 || C < 1 || C > 16)
                    throw new IOException("a bad colour print's view");
                float[] v = new float[V * 3];
                for (int i = 0; i < v.Length; i++) v[i] = b.ReadSingle();
                int[] t = new int[T * 3];
                for (int i = 0; i < t.Length; i++)
                {
                    t[i] = b.ReadInt32();
                    if ((uint)t[i] >= (uint)V) throw new IOException("a bad colour print's view");
                }
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so
                // the length is checked.
                byte[] tc = b.ReadBytes(T);
                if (tc.Length != T) throw new IOException("a bad colour print's view");
                for (int i = 0; i < T; i++)
                    if (tc[i] >= C) tc[i] = 0;
                int[] rgb = new int[C];
                for (int i = 0; i < C; i++) rgb[i] = b.ReadInt32() & 0xFFFFFF;
                // The listing is length-prefixed, as BinaryWriter.Write(string) wrote it.
                string filaments = b.ReadString();
                try { DateTime n = DateTime.UtcNow;
                      File.SetLastWriteTimeUtc(Zip(hex), n);
                      File.SetLastWriteTimeUtc(ColourMesh(hex), n); }
                catch (Exception) { }
                return new Built { V = v, T = t, TC = tc, Rgb = rgb, Zip = Zip(hex),
                                   Filaments = filaments, Watertight = true,
                                   Summary = "kept on this phone" };
            }
        });
    }

    /// <summary>COLOUR PRINTING: carves a colour print's parts on a worker
    /// thread, and a one-colour piece beside them, then files the .zip
    /// and the view the phone shows.</summary>
    public void ForgeColour(string hex, PrintInput inp, string what,
                            int sizeMm, int plate, int colours, string fileBase)
    {
        Start(() => {
            Directory.CreateDirectory(Dir);
            PrintForge.MAXN = COLOUR_CELLS[ColourSizeIndex(sizeMm)];
            PrintKnobs k = ColourKnobs(sizeMm, plate, colours);
            // Each run gets its own clone of k, and k.heightMm is read again after both runs for
            // the zip. The colour parts fill 0 to 0.5 of the bar and the one-colour piece 0.5 to
            // 0.8.
            PrintResult res = PrintForge.Run(inp, k.Clone(), f => _p = f * 0.5f);
            if (res.Error != null) throw new Exception(res.Error);
            if (!res.ColourReady) throw new Exception("the colour parts do not fit ("
                + PrintForge.ColourSummary(res) + ")");
            UnityEngine.Debug.Log("[CARD] colour print forge " + sizeMm + " mm, "
                + res.Colours.Count + " filaments: "
                + res.Nx + "x" + res.Ny + "x" + res.Nz + " voxel "
                + res.VoxelMm.ToString("0.000") + " mm, "
                + (res.Tri.Length / 3) + " tris, "
                + res.Ms.ToString("0") + " ms -- " + PrintForge.ColourSummary(res));
            PrintKnobs one = k.Clone();
            one.colours = 1;
            PrintResult solo = PrintForge.Run(inp, one, f => _p = 0.5f + f * 0.3f);
            // A failed one-colour piece does not fail the job: WriteZip is given null in its
            // place.
            if (solo.Error != null || !solo.Watertight)
            {
                UnityEngine.Debug.LogWarning("[CARD] colour print: the one-colour piece did not build ("
                    + (solo.Error ?? PrintForge.Summary(solo))
                    + ") -- the colour print's outer surface is used");
                solo = null;
            }
            _p = 0.82f;
            PrintFiles.WriteZip(Zip(hex), res, solo, fileBase, inp.Title, inp.Sub, k.heightMm);
            _p = 0.96f;
            // The listing reads as a count and the upper-cased names, for example "2 FILAMENTS:  1
            // RED  2 WHITE".
            StringBuilder names = new StringBuilder(res.Colours.Count.ToString()
                + (res.Colours.Count == 1 ? " FILAMENT:" : " FILAMENTS:"));
            int[] rgb = new int[res.Colours.Count];
            for (int i = 0; i < rgb.Length; i++)
            {
                rgb[i] = res.Colours[i].Rgb & 0xFFFFFF;
                names.Append("  ").Append(i + 1).Append(' ')
                     .Append((res.Colours[i].Name ?? "").ToUpperInvariant());
            }
            int tris = res.Tri.Length / 3;
            // Without one filament per triangle, every triangle is given the first filament, so
            // the view always holds exactly tris bytes for LoadColour to read back.
            byte[] tc = res.TriColour != null && res.TriColour.Length == tris
                ? res.TriColour : new byte[tris];
            string tmp = ColourMesh(hex) + ".tmp";
            using (BinaryWriter w = new BinaryWriter(File.Create(tmp)))
            {
                w.Write(0x31435042);
                w.Write(res.Model.Length / 3);
                w.Write(tris);
                w.Write(rgb.Length);
                foreach (float f in res.Model) w.Write(f);
                foreach (int i in res.Tri) w.Write(i);
                w.Write(tc);
                foreach (int c in rgb) w.Write(c);
                w.Write(names.ToString());
            }
            if (File.Exists(ColourMesh(hex))) File.Delete(ColourMesh(hex));
            File.Move(tmp, ColourMesh(hex));
            PruneColour(hex);
            _p = 1f;
            return new Built { V = res.Model, T = res.Tri, TC = tc, Rgb = rgb,
                               Zip = Zip(hex), Filaments = names.ToString(),
                               Watertight = true,
                               Summary = PrintForge.ColourSummary(res) };
        });
    }

    /// <summary>COLOUR PRINTING: prunes the colour prints' own filings:
    /// the one kept just now and the newest other stay, and a view with
    /// no .zip beside it goes.</summary>
    private static void PruneColour(string keep)
    {
        try {
            var d = new DirectoryInfo(Dir);
            var fs = d.GetFiles("*.zip");
            Array.Sort(fs, delegate(FileInfo a, FileInfo b) {
                return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
            int kept = 0;
            foreach (FileInfo f in fs)
            {
                string nm = Path.GetFileNameWithoutExtension(f.Name);
                // Same rule as Prune, but only one other colour print stays beside the one kept.
                if (nm == keep || kept < 1) { if (nm != keep) kept++; continue; }
                try { f.Delete(); File.Delete(ColourMesh(nm)); }
                catch (Exception) { }
            }
            foreach (FileInfo f in d.GetFiles("*.cmesh"))
            {
                string nm = Path.GetFileNameWithoutExtension(f.Name);
                // A view whose .zip is gone cannot be shared, so it goes too.
                if (nm != keep && !File.Exists(Zip(nm)))
                    { try { f.Delete(); } catch (Exception) { } }
            }
        } catch (Exception) { }
    }

    /// <summary>Runs a job on a background worker; its result or its
    /// error waits for Take.</summary>
    private void Start(Func<Built> job)
    {
        // Leftovers from an earlier job are cleared before the new thread starts.
        _p = 0f; _done = null; _err = null;
        // A background thread does not keep the app alive on exit. Any exception becomes "Type:
        // message" in the error for Take.
        _t = new Thread(delegate() {
            try { _done = job(); }
            catch (Exception e) { _err = e.GetType().Name + ": " + e.Message; }
        }) { IsBackground = true, Name = "card-print", Priority = System.Threading.ThreadPriority.BelowNormal };
        _t.Start();
    }

    /// <summary>Marks a filed print as used: the prune drops the oldest
    /// first, so a creation in use is not the one taken.</summary>
    private static void Touch(string hex)
    {
        try { DateTime n = DateTime.UtcNow;
              File.SetLastWriteTimeUtc(Stl(hex), n);
              File.SetLastWriteTimeUtc(MeshFile(hex), n); }
        catch (Exception) { }
    }

    /// <summary>The phone's backstop cleaning: the one kept just now and
    /// the two newest others stay; the rest go with their .mesh and
    /// source, and stray temporary files and sources are swept.</summary>
    private static void Prune(string keep)
    {
        // Pruning is backstop cleaning: any failure here is swallowed, so it never fails a
        // finished job.
        try {
            var d = new DirectoryInfo(Dir);
            var fs = d.GetFiles("*.stl");
            Array.Sort(fs, delegate(FileInfo a, FileInfo b) {
                return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
            int kept = 0;
            foreach (FileInfo f in fs)
            {
                string nm = Path.GetFileNameWithoutExtension(f.Name);
                // The list is newest first, and the kept print is skipped without counting. With A
                // kept and B, C, D older in that order, B and C stay and D goes with its .mesh and
                // source.
                if (nm == keep || kept < 2) { if (nm != keep) kept++; continue; }
                try { f.Delete(); File.Delete(MeshFile(nm));
                      File.Delete(Pin(nm)); }
                catch (Exception) { }
            }
            // Any .tmp left in the folder is swept, whichever job wrote it.
            foreach (FileInfo f in d.GetFiles("*.tmp"))
                { try { f.Delete(); } catch (Exception) { } }
            foreach (FileInfo f in d.GetFiles("*.pin"))
            {
                string nm = Path.GetFileNameWithoutExtension(f.Name);
                // A source stays only while its .stl does, or when it belongs to the print just
                // kept.
                if (nm != keep && !File.Exists(Stl(nm)))
                    { try { f.Delete(); } catch (Exception) { } }
            }
        } catch (Exception) { }
    }
}
}
