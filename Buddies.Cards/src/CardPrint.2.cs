using System;
using System.IO;
using System.Threading;
using UnityEngine;
using Buddies.Data;
using Buddies.Body.Print;

namespace Buddies.Cards
{
    /// Kept copies of printable bodies and their background worker.
    public sealed class CardPrint
    {
        // Phone-budget forge settings: ~0.25mm voxel and a cell cap.
        public const float PHONE_VOXEL_MM = 0.25f;
        /// <summary>
        /// Cap on forge cells for the phone budget; the per-size caps in CELLS are what Forge
        /// actually hands to the forge.
        /// </summary>
        public const long  PHONE_MAX_CELLS = 8_000_000;

        // The three sheet sizes the phone offers, with a voxel and a cell cap per size. BASES are the three base choices.
        public static readonly int[]   SIZES = { 50, 75, 100 };
        /// <summary>
        /// One voxel size per entry of SIZES, same index: 50 mm forges at 0.16 mm, 100 mm at 0.27
        /// mm. Keep these arrays the same length as SIZES.
        /// </summary>
        static readonly float[]        VOXEL = { 0.16f, 0.21f, 0.27f };
        /// <summary>
        /// Cell cap per entry of SIZES, same index; MaxCells reads it and Forge sets it on the
        /// forge before each run.
        /// </summary>
        static readonly long[]         CELLS = { 28_000_000, 34_000_000, 38_000_000 };
        public static readonly string[] BASES = { "AUTO", "ROUND", "PLATE" };

        /// How many forged bodies to keep. A body is a few MB of STL and a big mesh, so the newest few are kept and the rest go once a body is kept.
        public const int KEEP = 3;

        /// <summary>
        /// Written first in every .mesh file and checked first on load, so a file that isn't a
        /// print mesh is refused before its counts are trusted.
        /// </summary>
        const int Magic = 827150402;

        Thread _t;
        volatile float _p;
        volatile Built _done;
        volatile string _err;

        /// The key a forged body is kept under: the body's look, the forge generation, the size and the base shape.
        public static string KeyOf(ArchiveStore store, string id, int sizeMm, int plate)
            => (SpeciesLook.LookKey(store, id) is var l && !string.IsNullOrEmpty(l) ? id + "-" + l : id)
               + "-g" + 3 + "-" + sizeMm + (plate > 0 ? "-b" + plate : "");

        /// Where the forged card bodies live. Per-app scratch.
        public static string Dir => Path.Combine(Application.persistentDataPath, "prints");
        /// <summary>
        /// A kept body is named by its key: the STL, the mesh and the pinned inputs share one stem
        /// and differ only in extension.
        /// </summary>
        static string Stl(string hex)      => Path.Combine(Dir, hex + ".stl");
        static string MeshFile(string hex) => Path.Combine(Dir, hex + ".mesh");
        static string Pin(string hex)      => Path.Combine(Dir, hex + ".pin");

        /// Kept with their mesh, since the viewer draws the mesh and the printer gets the STL.
        public static bool Cached(string hex) => File.Exists(Stl(hex)) && File.Exists(MeshFile(hex));

        /// <summary>
        /// The STL path a caller hands to the printer; it matches the name Forge writes.
        /// </summary>
        public static string StlPath(string hex) => Stl(hex);

        /// `mm` is a real mould size. Anything else is the smallest.
        public static int SizeIndex(int mm)
        {
            // An unknown size, such as 60, falls to index 0, so it forges as the 50 mm card rather
            // than failing.
            for (int i = 0; i < SIZES.Length; i++) if (SIZES[i] == mm) return i;
            return 0;
        }

        /// The phone's forge settings for one size and base.
        public static PrintKnobs PhoneKnobs(int sizeMm, int plate)
        {
            // The height comes from SIZES, not from `sizeMm`, so an unknown size still forges at a
            // real mould height.
            int i = SizeIndex(sizeMm);
            // Only base choice 1 switches the base on; 0 and 2 leave baseOn false and pass the
            // choice on through `plate`.
            var k = new PrintKnobs { heightMm = SIZES[i], voxelMm = VOXEL[i], plate = plate, baseOn = plate == 1 };
            k.Clamp();
            return k;
        }

        public static long MaxCells(int sizeMm) => CELLS[SizeIndex(sizeMm)];

        /// <summary>
        /// Busy until the worker thread ends; a finished result is collected with Take.
        /// </summary>
        public bool Busy => _t != null && _t.IsAlive;
        public float Progress => _p;

        /// <summary>
        /// A forged or loaded body: V holds flat xyz floats, T holds flat vertex-index triples, and
        /// Stl is the path on disk.
        /// </summary>
        public sealed class Built
        {
            public float[] V;
            public int[] T;
            public string Stl;
            public bool Watertight;
            public string Summary = "";
        }

        /// The result when ready, else null. `why` is what stopped it, if anything.
        public Built Take(out string why)
        {
            why = null;
            // Nothing is handed out while the worker runs, so a half-set result or error is never
            // read.
            if (Busy) return null;
            // Result and error are each read once and cleared, so a second Take returns null with
            // no reason.
            var done = _done; _done = null;
            why = _err; _err = null;
            // The thread is dropped only when something was collected, so a call before any job
            // leaves it as it is.
            if (done != null || why != null) _t = null;
            return done;
        }

        /// Fetch a kept copy on the worker.
        public void Load(string hex)
        {
            Start(() =>
            {
                // A missing or truncated file throws here; Start turns that into the text Take
                // returns through `why`.
                using (var br = new BinaryReader(File.OpenRead(MeshFile(hex))))
                {
                    if (br.ReadInt32() != Magic) throw new IOException("not a print mesh");
                    int nv = br.ReadInt32(), nt = br.ReadInt32();
                    // Counts are bounded before allocating: at most 4,000,000 vertices (12,000,000
                    // floats) and 12,000,000 triangles, so a damaged header can't ask for an
                    // enormous array.
                    if (nv < 3 || nv > 4_000_000 || nt < 3 || nt > 12_000_000) throw new IOException("a bad print mesh");
                    var V = new float[nv * 3];
                    for (int k = 0; k < V.Length; k++) V[k] = br.ReadSingle();
                    var T = new int[nt * 3];
                    for (int k = 0; k < T.Length; k++)
                    {
                        T[k] = br.ReadInt32();
                        // Each index is checked against the vertex count; the uint cast makes a
                        // negative index fail the same test.
                        if ((uint)T[k] >= (uint)nv) throw new IOException("a bad print mesh");
                    }
                    // Loading refreshes the write time, so Prune counts this body as newest and
                    // keeps it.
                    Touch(hex);
                    // Only watertight forges are ever written, so a kept mesh is reported as
                    // watertight.
                    return new Built { V = V, T = T, Stl = Stl(hex), Watertight = true, Summary = "kept on this phone" };
                }
            });
        }

        /// Forge a body from parsed inputs, then keep it.
        public void Forge(string hex, PrintInput inp, string what, int sizeMm, int plate)
        {
            Start(() =>
            {
                // Runs on the worker, so the folder is made before the first write on a fresh
                // install.
                Directory.CreateDirectory(Dir);
                // Keep the inputs, so the mould can be reforged later.
                try { PrintInputIO.Write(Pin(hex), inp); }
                catch (Exception e) { Debug.LogWarning("[CARD] 3d print source not kept: " + e.Message); }
                // Sets a static on the forge: two CardPrint workers forging at once would share
                // this cap.
                PrintForge.MAXN = MaxCells(sizeMm);
                // Forge progress fills 0 to 0.92 of the bar; the rest covers writing the files,
                // and the bar reaches 1 only once they are all written.
                var r = PrintForge.Run(inp, PhoneKnobs(sizeMm, plate), f => _p = f * 0.92f);
                if (r.Error != null) throw new Exception(r.Error);
                // A body that isn't watertight is refused before anything is written, so a kept
                // STL was always watertight when forged.
                if (!r.Watertight) throw new Exception("not watertight (" + PrintForge.Summary(r) + ")");
                Debug.Log("[CARD] 3d print forge " + sizeMm + " mm: " + r.Nx + "x" + r.Ny + "x" + r.Nz + " voxel "
                          + r.VoxelMm.ToString("0.000") + " mm, " + r.Tri.Length / 3 + " tris, "
                          + r.Ms.ToString("0") + " ms -- stages ms: " + r.Stages);
                PrintForge.WriteStl(Stl(hex), r, what);
                // The mesh goes to a .tmp file first and is moved into place, so a crash mid-write
                // never leaves a part-written .mesh for Cached and Load to take.
                var tmp = MeshFile(hex) + ".tmp";
                using (var bw = new BinaryWriter(File.Create(tmp)))
                {
                    bw.Write(Magic);
                    bw.Write(r.Model.Length / 3);
                    bw.Write(r.Tri.Length / 3);
                    foreach (var f in r.Model) bw.Write(f);
                    foreach (var t in r.Tri) bw.Write(t);
                }
                // File.Move won't overwrite on .NET Standard, so the old mesh has to go first.
                if (File.Exists(MeshFile(hex))) File.Delete(MeshFile(hex));
                File.Move(tmp, MeshFile(hex));
                // Pruning comes after both files exist, so this body counts among the ones kept.
                Prune(hex);
                _p = 1f;
                return new Built { V = r.Model, T = r.Tri, Stl = Stl(hex), Watertight = true, Summary = PrintForge.Summary(r) };
            });
        }

        /// <summary>
        /// Starting a new job clears the last result, error and progress; a job started while one
        /// runs gets a new thread and leaves the old one running.
        /// </summary>
        void Start(Func<Built> job)
        {
            _p = 0f; _done = null; _err = null;
            // Any exception becomes "Type: message" in _err for Take. As a background thread it
            // never holds the app open on exit.
            _t = new Thread(() => { try { _done = job(); } catch (Exception e) { _err = e.GetType().Name + ": " + e.Message; } }) { IsBackground = true, Name = "card-print", Priority = System.Threading.ThreadPriority.BelowNormal };
            _t.Start();
        }

        /// <summary>
        /// Stamps both files with one time so they age together; failure is ignored, since the only
        /// cost is earlier pruning.
        /// </summary>
        static void Touch(string hex)
        {
            try
            {
                var now = DateTime.UtcNow;
                File.SetLastWriteTimeUtc(Stl(hex), now);
                File.SetLastWriteTimeUtc(MeshFile(hex), now);
            }
            catch { }
        }

        /// <summary>
        /// Keeps `keep` plus the newest KEEP-1 others by STL write time; with KEEP 3 that is three
        /// bodies in all.
        /// </summary>
        static void Prune(string keep)
        {
            try
            {
                var all = new DirectoryInfo(Dir).GetFiles("*.stl");
                Array.Sort(all, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                int kept = 0;
                foreach (var f in all)
                {
                    string h = Path.GetFileNameWithoutExtension(f.Name);
                    // `keep` is always spared and never counts toward the limit, however old its
                    // STL is.
                    if (h == keep || kept < (KEEP - 1)) { if (h != keep) kept++; continue; }
                    // The mesh and pinned inputs go with their STL. A failed delete is skipped and
                    // the body stays until a later prune.
                    try { f.Delete(); File.Delete(MeshFile(h)); File.Delete(Pin(h)); } catch { }
                }
                // Clears .tmp leftovers from mesh writes that never finished.
                foreach (var f in new DirectoryInfo(Dir).GetFiles("*.tmp")) { try { f.Delete(); } catch { } }
                foreach (var p in new DirectoryInfo(Dir).GetFiles("*.pin"))
                {
                    string h = Path.GetFileNameWithoutExtension(p.Name);
                    // A pin with no STL is dropped, except the pin for `keep`.
                    if (h != keep && !File.Exists(Stl(h))) { try { p.Delete(); } catch { } }
                }
            }
            catch { }
        }
    }
}
