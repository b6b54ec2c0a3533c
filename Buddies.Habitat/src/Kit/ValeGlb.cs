/*
 * Turns the bytes of a binary glTF file into a KitSet of named mesh pieces. Read wraps Parse so
 * that any exception becomes a warning instead of escaping. Parse walks the chunk headers, parses
 * the JSON chunk with KitJson and hands each named mesh node's primitives to ReadPiece. ReadPiece
 * merges those primitives into one KitMeshData, taking its arrays from ReadFloats, ReadColors and
 * ReadInts, which all locate their bytes through View inside the first BIN chunk. A private Ctx
 * carries the buffer, the BIN chunk's position and the accessor and bufferView lists between these
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Habitat.Kit
{
    /// <summary>
    /// Reads a binary glTF (GLB) kit into named pieces: every node that carries a mesh is one
    /// piece, its primitives merged, in the mesh's own space (node transforms are the file's
    /// layout, not the piece's). Positions, normals, vertex colours (RGBA) and triangles are
    /// read; a duplicate's numbered suffix is dropped from its name. Bad input never throws: it
    /// comes back as a kit whose Warning says why.
    /// </summary>
    public static class ValeGlb
    {
        const uint MAGIC = 0x46546C67;       // "glTF"
        const uint CHUNK_JSON = 0x4E4F534A;  // "JSON"
        const uint CHUNK_BIN = 0x004E4942;   // "BIN\0"

        /// <summary>Kits whose piece names number their variants with "_N" keep that suffix and
        /// drop only a ".N" duplicate mark; the classic scenery kits drop both.</summary>
        public static bool DotOnlySuffix(string kit)
        {
            // Any other kit name, null included, gets true.
            return kit != "vale" && kit != "extra" && kit != "item";
        }

        /// <summary>
        /// A parse failure keeps any pieces already added and sets Warning from the exception
        /// message. A parse that ends with no pieces and no warning gets the "no pieces" warning
        /// instead.
        /// </summary>
        public static KitSet Read(byte[] raw, string kit, bool dotOnly)
        {
            var k = new KitSet { Name = kit ?? "" };
            try { Parse(raw, k, dotOnly); }
            catch (Exception e) { k.Warning = "VALE KIT " + k.Name + ": unreadable GLB (" + e.Message + ")"; }
            if (k.Warning.Length == 0 && k.Pieces.Count == 0) k.Warning = "VALE KIT " + k.Name + ": no pieces";
            return k;
        }

        static void Parse(byte[] b, KitSet k, bool dotOnly)
        {
            // A GLB needs at least its 12-byte header plus one 8-byte chunk header, hence 20
            // bytes, and its first four bytes must be the glTF magic.
            if (b == null || b.Length < 20 || BitConverter.ToUInt32(b, 0) != MAGIC) throw new FormatException("not a GLB");
            // Bytes 8..11 hold the declared total length. Taking the smaller of that and the array
            // length keeps the chunk walk inside the array: a declared 5000 in a 4000-byte array
            // stops the walk at 4000.
            int total = (int)Math.Min(b.Length, BitConverter.ToUInt32(b, 8));
            // Chunks start right after the 12-byte header of magic, version and length; the
            // version word at bytes 4..7 is not checked.
            int p = 12;
            string json = null; int bin = -1, binLen = 0;
            while (p + 8 <= total)
            {
                // Each chunk header is a 4-byte length followed by a 4-byte type. The data
                // follows, and the next chunk starts 8 + len bytes later.
                int len = (int)BitConverter.ToUInt32(b, p);
                uint type = BitConverter.ToUInt32(b, p + 4);
                // A length above int.MaxValue turns negative in the cast. Either that or a chunk
                // reaching past total throws, and Read turns the exception into a warning.
                if (len < 0 || p + 8 + len > total) throw new FormatException("chunk past the end");
                // Only the first JSON chunk and the first BIN chunk count; later chunks of either
                // type are stepped over. For BIN only the offset and length are kept, pointing
                // into b.
                if (type == CHUNK_JSON && json == null) json = Encoding.UTF8.GetString(b, p + 8, len);
                else if (type == CHUNK_BIN && bin < 0) { bin = p + 8; binLen = len; }
                p += 8 + len;
            }
            if (json == null) throw new FormatException("no JSON chunk");
            string err;
            var root = KitJson.Parse(json, out err) as Dictionary<string, object>;
            if (root == null) throw new FormatException("bad JSON" + (err != null ? " (" + err + ")" : ""));
            var nodes = KitJson.Arr(root, "nodes");
            var meshes = KitJson.Arr(root, "meshes");
            var acc = KitJson.Arr(root, "accessors");
            var views = KitJson.Arr(root, "bufferViews");
            // A file without nodes or meshes parses without error and yields no pieces, which Read
            // then reports as "no pieces".
            if (nodes == null || meshes == null) return;
            var ctx = new Ctx { B = b, Bin = bin, BinLen = binLen, Acc = acc, Views = views };
            foreach (var no in nodes)
            {
                var nd = no as Dictionary<string, object>;
                double? mi = KitJson.Num(nd, "mesh");
                string name = KitJson.Str(nd, "name");
                if (mi == null || string.IsNullOrEmpty(name)) continue;
                // Names are cleaned before the duplicate check, so a later "rock.001" after "rock"
                // is dropped and the first node in file order wins.
                name = CleanName(name, dotOnly);
                if (k.Pieces.ContainsKey(name)) continue;
                int m = (int)mi.Value;
                // A mesh index outside the meshes list skips that node instead of failing the
                // whole kit.
                if (m < 0 || m >= meshes.Count) continue;
                var prims = KitJson.Arr(meshes[m] as Dictionary<string, object>, "primitives");
                if (prims == null) continue;
                var piece = ReadPiece(ctx, name, prims);
                if (piece != null) k.Pieces[name] = piece;
            }
        }

        /// <summary>
        /// Strips one run of trailing digits together with the separator before it. "tree.003"
        /// becomes "tree" either way. "pine_2" becomes "pine" when dotOnly is false and stays
        /// "pine_2" when it is true. "7" and "tree" come back unchanged, because the digit run must
        /// be non-empty and have something before it.
        /// </summary>
        static string CleanName(string n, bool dotOnly)
        {
            int i = n.Length;
            while (i > 0 && char.IsDigit(n[i - 1])) i--;
            if (i < n.Length && i > 0 && (n[i - 1] == '.' || (!dotOnly && n[i - 1] == '_'))) return n.Substring(0, i - 1);
            return n;
        }

        /// <summary>
        /// Passed to every reader so they all share the buffer and the BIN chunk's bounds. Bin
        /// stays -1 when the file had no BIN chunk, and View then reads nothing.
        /// </summary>
        sealed class Ctx
        {
            public byte[] B;
            public int Bin, BinLen;
            public List<object> Acc, Views;
        }

        /// <summary>
        /// Appends each triangle primitive after the vertices already gathered, and baseV shifts
        /// that primitive's indices into the merged arrays. Example: after a first primitive of 24
        /// vertices, the second primitive's index 0 lands on vertex 24. The method returns null
        /// when nothing usable was read.
        /// </summary>
        static KitMeshData ReadPiece(Ctx c, string name, List<object> prims)
        {
            var pos = new List<float>(); var nrm = new List<float>(); var col = new List<float>(); var tri = new List<int>();
            bool allNormals = true;
            foreach (var po in prims)
            {
                var prim = po as Dictionary<string, object>;
                var attrs = KitJson.Obj(prim, "attributes");
                double? pa = KitJson.Num(attrs, "POSITION");
                // Primitives without positions are skipped. A missing mode means triangles by the
                // glTF default, so only an explicit other mode is skipped.
                if (pa == null) continue;
                double? mode = KitJson.Num(prim, "mode");
                if (mode.HasValue && mode.Value != 4) continue;      // triangles only
                int baseV = pos.Count / 3;
                float[] P = ReadFloats(c, (int)pa.Value, 3);
                // An unreadable position accessor skips the primitive before anything is appended.
                if (P == null) continue;
                int n = P.Length / 3;
                pos.AddRange(P);
                double? na = KitJson.Num(attrs, "NORMAL");
                float[] N = na.HasValue ? ReadFloats(c, (int)na.Value, 3) : null;
                // Positions, normals and colours grow by 3, 3 and 4 floats per vertex and must
                // stay in step. A missing or mismatched normal array is padded with zeros and
                // flags the piece, and Normals then recomputes every vertex normal, the supplied
                // ones included.
                if (N != null && N.Length == n * 3) nrm.AddRange(N); else { allNormals = false; for (int i = 0; i < n * 3; i++) nrm.Add(0); }
                double? ca = KitJson.Num(attrs, "COLOR_0");
                float[] C = ca.HasValue ? ReadColors(c, (int)ca.Value, n) : null;
                // Missing or unusable colours default to opaque white (1, 1, 1, 1), so a tint
                // multiplied in later passes through unchanged.
                if (C != null) col.AddRange(C); else for (int i = 0; i < n; i++) { col.Add(1); col.Add(1); col.Add(1); col.Add(1); }
                double? ia = KitJson.Num(prim, "indices");
                // With indices, any triangle that has a corner at or past this primitive's vertex
                // count is dropped on its own. Without indices, every three consecutive vertices
                // form a triangle, and a trailing one or two vertices are ignored.
                if (ia.HasValue)
                {
                    int[] I = ReadInts(c, (int)ia.Value);
                    if (I == null) continue;
                    for (int i = 0; i + 2 < I.Length; i += 3)
                        if (I[i] < n && I[i + 1] < n && I[i + 2] < n) { tri.Add(baseV + I[i]); tri.Add(baseV + I[i + 1]); tri.Add(baseV + I[i + 2]); }
                }
                else for (int i = 0; i + 2 < n; i += 3) { tri.Add(baseV + i); tri.Add(baseV + i + 1); tri.Add(baseV + i + 2); }
            }
            // A piece needs at least one position and one triangle; otherwise null is returned and
            // Parse stores nothing under the name.
            if (pos.Count == 0 || tri.Count == 0) return null;
            var d = new KitMeshData { Name = name, Pos = pos.ToArray(), Nrm = nrm.ToArray(), Col = col.ToArray(), Tri = tri.ToArray() };
            if (!allNormals) Normals(d);
            // The bounding box starts inverted, so the first vertex sets both ends on every axis.
            d.MinX = d.MinY = d.MinZ = float.MaxValue; d.MaxX = d.MaxY = d.MaxZ = float.MinValue;
            for (int i = 0; i < d.Pos.Length; i += 3)
            {
                d.MinX = Math.Min(d.MinX, d.Pos[i]); d.MaxX = Math.Max(d.MaxX, d.Pos[i]);
                d.MinY = Math.Min(d.MinY, d.Pos[i + 1]); d.MaxY = Math.Max(d.MaxY, d.Pos[i + 1]);
                d.MinZ = Math.Min(d.MinZ, d.Pos[i + 2]); d.MaxZ = Math.Max(d.MaxZ, d.Pos[i + 2]);
            }
            return d;
        }

        // smooth normals from the faces, for a piece that came without them
        static void Normals(KitMeshData d)
        {
            // Each face's unnormalised cross product is added to its three corners, so larger
            // faces weigh more in a shared vertex's normal. a, b and c are already multiplied by 3
            // to index the flat position array.
            var n = new float[d.Pos.Length];
            for (int t = 0; t + 2 < d.Tri.Length; t += 3)
            {
                int a = d.Tri[t] * 3, b = d.Tri[t + 1] * 3, c = d.Tri[t + 2] * 3;
                float ux = d.Pos[b] - d.Pos[a], uy = d.Pos[b + 1] - d.Pos[a + 1], uz = d.Pos[b + 2] - d.Pos[a + 2];
                float vx = d.Pos[c] - d.Pos[a], vy = d.Pos[c + 1] - d.Pos[a + 1], vz = d.Pos[c + 2] - d.Pos[a + 2];
                float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                foreach (int v in new[] { a, b, c }) { n[v] += nx; n[v + 1] += ny; n[v + 2] += nz; }
            }
            for (int i = 0; i < n.Length; i += 3)
            {
                float l = (float)Math.Sqrt(n[i] * n[i] + n[i + 1] * n[i + 1] + n[i + 2] * n[i + 2]);
                // A vertex whose summed normal has almost no length, because no triangle or only
                // degenerate ones use it, gets its y set to 1 so that it points up.
                if (l > 1e-9f) { n[i] /= l; n[i + 1] /= l; n[i + 2] /= l; } else n[i + 1] = 1;
            }
            d.Nrm = n;
        }

        // an accessor's bytes: where its data starts, its element stride and count
        static bool View(Ctx c, int ai, out Dictionary<string, object> a, out int off, out int stride, out int count, out int comps, out int ctype)
        {
            // Returns false with zeroed outputs whenever the accessor, its view or the BIN chunk
            // is missing, or when the data would run past the chunk. The readers treat false as no
            // data.
            a = null; off = stride = count = comps = ctype = 0;
            if (c.Acc == null || c.Views == null || c.Bin < 0 || ai < 0 || ai >= c.Acc.Count) return false;
            a = c.Acc[ai] as Dictionary<string, object>;
            double? bv = KitJson.Num(a, "bufferView");
            if (bv == null || bv.Value < 0 || bv.Value >= c.Views.Count) return false;
            var v = c.Views[(int)bv.Value] as Dictionary<string, object>;
            // The data starts at the BIN chunk's start plus the view's byteOffset plus the
            // accessor's byteOffset; a missing offset counts as 0.
            off = c.Bin + (int)(KitJson.Num(v, "byteOffset") ?? 0) + (int)(KitJson.Num(a, "byteOffset") ?? 0);
            count = (int)(KitJson.Num(a, "count") ?? 0);
            ctype = (int)(KitJson.Num(a, "componentType") ?? 0);
            switch (KitJson.Str(a, "type")) { case "SCALAR": comps = 1; break; case "VEC2": comps = 2; break; case "VEC3": comps = 3; break; case "VEC4": comps = 4; break; default: return false; }
            // Component size in bytes from the component-type code: 4 for 5126 and 5125, 2 for
            // 5123 and 5122, and 1 for anything else.
            int size = ctype == 5126 || ctype == 5125 ? 4 : ctype == 5123 || ctype == 5122 ? 2 : 1;
            stride = (int)(KitJson.Num(v, "byteStride") ?? 0);
            // Without a byteStride the elements are tightly packed; a 4-byte VEC3 gets stride 12.
            if (stride <= 0) stride = size * comps;
            // Only the end of the last element needs checking. With count 10, stride 12 and
            // 12-byte elements, the data ends 9 × 12 + 12 = 120 bytes after off, and that end must
            // lie inside the BIN chunk.
            if (count < 0 || off < c.Bin || off + (long)(count > 0 ? (count - 1) * stride + size * comps : 0) > c.Bin + c.BinLen) return false;
            return true;
        }

        static float[] ReadFloats(Ctx c, int ai, int want)
        {
            Dictionary<string, object> a; int off, stride, count, comps, ctype;
            // Only type 5126 (read as 4-byte floats) with at least want components is accepted,
            // and only the first want components of each element are kept.
            if (!View(c, ai, out a, out off, out stride, out count, out comps, out ctype) || ctype != 5126 || comps < want) return null;
            var r = new float[count * want];
            for (int i = 0; i < count; i++)
                for (int k = 0; k < want; k++) r[i * want + k] = BitConverter.ToSingle(c.B, off + i * stride + k * 4);
            return r;
        }

        static float[] ReadColors(Ctx c, int ai, int n)
        {
            Dictionary<string, object> a; int off, stride, count, comps, ctype;
            // Colours must give exactly one element per vertex and at least three components; a
            // missing fourth component becomes 1.
            if (!View(c, ai, out a, out off, out stride, out count, out comps, out ctype) || count != n || comps < 3) return null;
            var r = new float[n * 4];
            for (int i = 0; i < n; i++)
                for (int k = 0; k < 4; k++)
                {
                    if (k >= comps) { r[i * 4 + k] = 1; continue; }
                    int q = off + i * stride;
                    // 5126 values are used as stored. 5123 and 5121 are divided by their maximum,
                    // 65535 and 255, to land in 0..1. Any other type yields 1.
                    r[i * 4 + k] = ctype == 5126 ? BitConverter.ToSingle(c.B, q + k * 4)
                                 : ctype == 5123 ? BitConverter.ToUInt16(c.B, q + k * 2) / 65535f
                                 : ctype == 5121 ? c.B[q + k] / 255f : 1f;
                }
            return r;
        }

        static int[] ReadInts(Ctx c, int ai)
        {
            Dictionary<string, object> a; int off, stride, count, comps, ctype;
            // Indices must be scalars. 5125 and 5123 are read as unsigned 32- and 16-bit values,
            // and anything else as single bytes.
            if (!View(c, ai, out a, out off, out stride, out count, out comps, out ctype) || comps != 1) return null;
            var r = new int[count];
            for (int i = 0; i < count; i++)
            {
                int q = off + i * stride;
                r[i] = ctype == 5125 ? (int)BitConverter.ToUInt32(c.B, q) : ctype == 5123 ? BitConverter.ToUInt16(c.B, q) : c.B[q];
            }
            return r;
        }
    }
}
