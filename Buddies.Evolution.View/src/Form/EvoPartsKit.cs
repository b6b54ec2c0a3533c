using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Buddies.Body;
using UnityEngine;

namespace Buddies.Evolution.View.Form
{
    // The named GLB part-library, loaded ONCE per process and pinned by its
    // MD5 (ExpectedMd5). A wrong/missing file logs one LOUD LogError once and
    // leaves the kit not Ok, so every part kind draws projected — never a
    // silent substitute. Parse + per-mesh normalise + mirror happen here once;
    // the build path only reuses.
    public sealed class EvoPartsKit
    {
        public sealed class Part
        {
            public string Name;
            public Mesh R;                // right mesh
            public Mesh L;                // left  mesh (mirrored)
            public Vector3 AttachR;       // attach point from the manifest rule
            public Vector3 AttachL;
            public bool Limb;             // limb vs uniform rule
            public int Tris;
            public Mesh MeshOf(bool left) { return left ? L : R; }
            public Vector3 AttachOf(bool left) { return left ? AttachL : AttachR; }
            // Light sign of each mesh, taken after its normals are oriented.
            public float SignR = 1f;      // sign of the unmirrored right mesh
            public float SignL = 1f;      // sign of the left mirrored mesh
            public float SignOf(bool left) { return left ? SignL : SignR; }
        }

        public readonly Dictionary<string, Part> Parts = new Dictionary<string, Part>();
        public string Md5 = "";
        public string Warning = "";
        /// <summary>
        /// Ok needs both no warning and the full set of thirteen parts.
        /// </summary>
        public bool Ok { get { return Warning.Length == 0 && Parts.Count == PART_NAMES.Length; } }
        public bool Has(string part) { return Ok && Parts.ContainsKey(part); }

        // Pinned identity. A mismatch means the source GLB changed under us.
        public const string FileName = "evo-parts.glb";
        public const string ManifestName = "evo-parts.manifest.json";
        public const string ExpectedMd5 = "5081298f6ff82ec866df43edffb6a9fe";

        // The thirteen named parts, exactly as they appear on the GLB nodes.
        public static readonly string[] PART_NAMES = new string[] {
            "wing_membrane","wing_fluff","fin","shell_plate","carapace_cap",
            "crystal_cluster","claw","pincer","mandible","spine","trunk_ring",
            "tail_club","pseudopod"
        };

        private static EvoPartsKit _cached;

        // The cached kit, or null before the first Ensure.
        public static EvoPartsKit Current { get { return _cached; } }
        // First call loads from `folder` and caches; later calls return the
        // cache.
        public static EvoPartsKit Ensure(string folder)
        {
            // Load runs at most once per process; a failed kit is cached as well, so a later call
            // never retries with a fixed file.
            if (_cached != null) return _cached;
            EvoPartsKit k = new EvoPartsKit();
            try
            {
                string gp = Path.Combine(folder, FileName);
                string mp = Path.Combine(folder, ManifestName);
                if (!File.Exists(gp)) { k.Warning = "EVO-PARTS MISSING: " + gp; } else if (!File.Exists(mp)) { k.Warning = "EVO-PARTS MANIFEST MISSING: " + mp; }
                else
                {
                    byte[] glb = File.ReadAllBytes(gp);
                    k.Md5 = Md5Hex(glb);
                    // The pin covers only the GLB; the manifest is not fingerprinted.
                    if (k.Md5 != ExpectedMd5) k.Warning = "EVO-PARTS MD5 MISMATCH got " + k.Md5 + " expected " + ExpectedMd5;
                    else
                        k.Parse(glb, MiniJsonReader.Parse(File.ReadAllText(mp)) as Dictionary<string, object>);
                }
            }
            catch (Exception e) { k.Warning = (k.Warning.Length > 0 ? k.Warning + " | " : "") + "EVO-PARTS PARSE FAILED: " + e.Message; }
            if (k.Warning.Length == 0)
            {
                // Belt-and-braces: every required part must be present.
                List<string> miss = new List<string>();
                foreach (string pn in PART_NAMES) if (!k.Parts.ContainsKey(pn)) miss.Add(pn);
                if (miss.Count > 0) k.Warning = "evo-parts missing: " + string.Join(",", miss.ToArray());
            }
            if (k.Warning.Length > 0) Debug.LogError("[EVO-PARTS] " + k.Warning + " -- every part kind draws PROJECTED");
            else Debug.Log("[EVO-PARTS] evo-parts.glb md5=" + k.Md5 + " (pinned OK) parts=" + k.Parts.Count);
            // Cached whether or not it is Ok; callers must check Ok or Has before using any part.
            _cached = k;
            return k;
        }

        // --- GLB parse (little-endian) ------------------------------------

        private void Parse(byte[] b, Dictionary<string, object> manifest)
        {
            // The GLB header is 12 bytes (magic, version, length) followed by the JSON chunk
            // header at 12 (length) and 16 (type); the JSON text therefore starts at byte 20.
            if (b.Length < 20 || BitConverter.ToUInt32(b, 0) != 0x46546C67u) throw new Exception("not a GLB");
            int jl = (int)BitConverter.ToUInt32(b, 12);
            string json = System.Text.Encoding.UTF8.GetString(b, 20, jl);
            // The BIN chunk follows the JSON chunk and has its own 8-byte header (length, type),
            // so buffer data begins 8 bytes past the JSON end. Example: jl = 1000 gives binOff =
            // 1028.
            int binOff = 20 + jl + 8;
            Dictionary<string, object> gltf = MiniJsonReader.Parse(json) as Dictionary<string, object>;
            List<object> nodes = gltf["nodes"] as List<object>, meshes = gltf["meshes"] as List<object>;
            List<object> accs = gltf["accessors"] as List<object>, views = gltf["bufferViews"] as List<object>;
            Dictionary<string, object> rules = manifest["parts"] as Dictionary<string, object>;
            foreach (object ni in nodes)
            {
                Dictionary<string, object> node = ni as Dictionary<string, object>;
                if (!node.ContainsKey("mesh") || !node.ContainsKey("name")) continue;
                // Strips a trailing ".NNN" or "_NNN" suffix, so "claw.001" and "claw_2" both match
                // "claw".
                string nm = System.Text.RegularExpressions.Regex.Replace((string)node["name"], @"[._]\d+$", "");
                // Only the first node that maps to a part name is used; later duplicates and
                // unknown names are skipped, so Parts never holds more than PART_NAMES.Length
                // entries.
                if (Array.IndexOf(PART_NAMES, nm) < 0 || Parts.ContainsKey(nm)) continue;
                // Every listed part must have a manifest rule; a missing key throws and Ensure
                // reports it as a parse failure.
                Dictionary<string, object> rule = rules[nm] as Dictionary<string, object>;
                bool limb = (string)rule["rule"] == "limb";
                List<object> at = rule[limb ? "attach_limb" : "attach_uniform"] as List<object>;
                Vector3 attach = new Vector3((float)Convert.ToDouble(at[0]), (float)Convert.ToDouble(at[1]), (float)Convert.ToDouble(at[2]));
                // Only the first primitive of each mesh is read; any others are ignored.
                Dictionary<string, object> mesh = ((List<object>)((Dictionary<string, object>)meshes[ToInt(node["mesh"])])["primitives"])[0] as Dictionary<string, object>;
                Dictionary<string, object> attrs = mesh["attributes"] as Dictionary<string, object>;
                Vector3[] v = ReadVec3(b, binOff, accs, views, ToInt(attrs["POSITION"]));
                int[] idx = ReadIndices(b, binOff, accs, views, ToInt(mesh["indices"]));
                Normalise(nm, v, idx, limb, attach);
            }
        }

        private static int ToInt(object o) { return Convert.ToInt32(o); }

        private static Vector3[] ReadVec3(byte[] b, int bin, List<object> acc, List<object> views, int ai)
        {
            Dictionary<string, object> a = acc[ai] as Dictionary<string, object>;
            if (ToInt(a["componentType"]) != 5126) throw new Exception("POSITION not float");
            Dictionary<string, object> bv = views[ToInt(a["bufferView"])] as Dictionary<string, object>;
            int p = bin + (bv.ContainsKey("byteOffset") ? ToInt(bv["byteOffset"]) : 0) + (a.ContainsKey("byteOffset") ? ToInt(a["byteOffset"]) : 0);
            // With no byteStride the positions are packed three floats (12 bytes) per vertex.
            int st = bv.ContainsKey("byteStride") ? ToInt(bv["byteStride"]) : 12;
            int n = ToInt(a["count"]);
            Vector3[] v = new Vector3[n];
            for (int i = 0; i < n; i++) { int o = p + i * st; v[i] = new Vector3(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8)); }
            return v;
        }
        private static int[] ReadIndices(byte[] b, int bin, List<object> acc, List<object> views, int ai)
        {
            Dictionary<string, object> a = acc[ai] as Dictionary<string, object>;
            int ct = ToInt(a["componentType"]);
            Dictionary<string, object> bv = views[ToInt(a["bufferView"])] as Dictionary<string, object>;
            int p = bin + (bv.ContainsKey("byteOffset") ? ToInt(bv["byteOffset"]) : 0) + (a.ContainsKey("byteOffset") ? ToInt(a["byteOffset"]) : 0);
            int n = ToInt(a["count"]);
            int[] o = new int[n];
            for (int i = 0; i < n; i++)
                o[i] = ct == 5125 ? (int)BitConverter.ToUInt32(b, p + i * 4) : ct == 5123 ? BitConverter.ToUInt16(b, p + i * 2) : b[p + i];
            return o;
        }

        // Centre all axes, negate Y, then scale: limb parts to a half-extent of
        // 1 on X/Z (by the larger of the two) and 0.5 on Y, uniform parts by
        // their max extent. Builds and caches the right and mirrored mesh.
        private void Normalise(string name, Vector3[] p, int[] idx, bool limb, Vector3 attach)
        {
            // Assumes at least one position; an empty POSITION accessor throws here and fails the
            // whole load.
            Vector3 mn = p[0], mx = p[0];
            foreach (Vector3 v in p) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            Vector3 c = (mn + mx) * 0.5f;
            for (int i = 0; i < p.Length; i++) { Vector3 q = p[i] - c; q.y = -q.y; p[i] = q; } // centre, then Y flip
            mn = p[0]; mx = p[0];
            foreach (Vector3 v in p) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            // The 0.001 floor keeps a flat axis from producing a divide by zero or an infinite
            // scale.
            float hx = Mathf.Max(0.001f, (mx.x - mn.x) * 0.5f), hy = Mathf.Max(0.001f, (mx.y - mn.y) * 0.5f), hz = Mathf.Max(0.001f, (mx.z - mn.z) * 0.5f);
            float m = Mathf.Max(hx, Mathf.Max(hy, hz));
            // UNIFORM: centre everything, scale by the largest extent.
            Vector3 scale = limb ? new Vector3(1f/Mathf.Max(hx,hz), 0.5f/hy, 1f/Mathf.Max(hx,hz))
                                 : new Vector3(1f/m, 1f/m, 1f/m);
            for (int i = 0; i < p.Length; i++) p[i] = Vector3.Scale(p[i], scale);
            Part P = new Part(); P.Name = name; P.Limb = limb; P.Tris = idx.Length / 3;
            // Both meshes are built from the same normalised positions; Make clones them, so
            // mirroring the left copy leaves p untouched.
            P.R = Make(name, p, idx, false, out P.SignR);
            P.L = Make(name + ".L", p, idx, true, out P.SignL);
            P.AttachR = attach;
            // Only X is negated, matching the X negation applied to the left mesh.
            P.AttachL = new Vector3(-attach.x, attach.y, attach.z); // left = mirrored attach
            Parts[name] = P;
        }

        // Build a Unity Mesh from normalised positions + the triangle
        // indices, with normals from those (possibly mirrored) positions.
        // Mirroring negates X and flips triangle winding so the left piece is a
        // real mirrored half.
        //
        // Normals are oriented OUTWARD per mesh: if most vertex normals point
        // toward the centre, all of them are flipped. `sign` reports the light
        // sign of the mesh as it ships.
        private static Mesh Make(string name, Vector3[] src, int[] idx0, bool mirror, out float sign)
        {
            // Copies so mirroring never alters the caller's arrays, which are shared by the right
            // and left builds.
            Vector3[] v = (Vector3[])src.Clone();
            int[] ix = (int[])idx0.Clone();
            if (mirror)
            {
                for (int i = 0; i < v.Length; i++) v[i].x = -v[i].x;
                // Negating X alone turns every triangle inside out; swapping the last two indices
                // restores the winding.
                for (int i = 0; i < ix.Length; i += 3) { int t = ix[i + 1]; ix[i + 1] = ix[i + 2]; ix[i + 2] = t; }
            }
            Vector3[] n = new Vector3[v.Length];
            for (int i = 0; i < ix.Length; i += 3)
            {
                int a = ix[i], b = ix[i + 1], k = ix[i + 2];
                // Face normals are left unnormalised, so larger triangles weigh more in each
                // vertex's summed normal.
                Vector3 fn = Vector3.Cross(v[k] - v[b], v[a] - v[b]);
                n[a] += fn; n[b] += fn; n[k] += fn;
            }
            int inward = 0;
            for (int i = 0; i < n.Length; i++)
            {
                // A vertex in no triangle keeps a zero normal and is neither normalised nor
                // counted as inward.
                float ln = n[i].magnitude; n[i] = ln > 0 ? n[i] / ln : n[i];
                // Direction is judged against the position vector from the origin, which is the
                // mesh centre after Normalise.
                if (Vector3.Dot(v[i], n[i]) < 0f) inward++;
            }
            // Strict majority: with 10 vertices, 6 inward flips all normals, 5 does not.
            if (inward > v.Length / 2)
                for (int i = 0; i < n.Length; i++) n[i] = -n[i];      // per-mesh, once
            Mesh me = new Mesh();
            me.name = "evo." + name;
            me.hideFlags = HideFlags.DontSave;
            // Meshes above 65535 vertices need a 32-bit index buffer.
            if (v.Length > 65535)
                me.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            me.vertices = v; me.normals = n; me.triangles = ix;
            me.RecalculateBounds();
            // AFTER the fix, so the sign reflects the shading that ships.
            sign = ThreeGeo.LightSign(me);
            return me;
        }

        private static string Md5Hex(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(data);
                System.Text.StringBuilder sb = new System.Text.StringBuilder(32);
                foreach (byte x in h) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    // The form plan: segments with 0–2 appendage slots each, plus the
    // continuum steps (cover, tail, lengths, girths, mass) the exporter writes.
    public sealed class EvoPlan
    {
        // Form codes + parallel names for the UI/log.
        public const int BIPEDAL = 0, QUADRUPEDAL = 1, AERIAL = 2, SERPENTINE = 3, ARACHNOID = 4, GEOMETRIC = 5, MONOLITHIC = 6, AMORPHOUS = 7;
        public static readonly string[] FORMS = { "Bipedal", "Quadrupedal", "Aerial", "Serpentine", "Arachnoid", "Geometric", "Monolithic", "Amorphous" };
        public static readonly string[] COVERS = { "fur", "soft", "shell", "carapace", "crystal" };
        public static readonly string[] KINDS = { "-", "leg", "arm", "wing", "fin" };

        // Cover: fur 0 | soft 1 | shell 2 | carapace 3 | crystal 4.
        public const int COVER_FUR = 0, COVER_SOFT = 1, COVER_SHELL = 2, COVER_CARAPACE = 3, COVER_CRYSTAL = 4;
        // One appendage per slot of a segment. Kind[seg,slot]; 0=none.
        public const int K_NONE = 0, K_LEG = 1, K_ARM = 2, K_WING = 3, K_FIN = 4;
        // Tail: none, stub, long, prehensile.
        public const int TAIL_NONE = 0, TAIL_STUB = 1, TAIL_LONG = 2, TAIL_PREHENSILE = 3;

        public int Form;
        public int Cover;
        // Continuum steps (128 = neutral).
        public readonly int[] SegLen = { NEUTRAL, NEUTRAL, NEUTRAL, NEUTRAL }, SegGirth = { NEUTRAL, NEUTRAL, NEUTRAL, NEUTRAL };
        public int TailLen = NEUTRAL, Elongation = 64, LimbLen = NEUTRAL, LimbGirth = NEUTRAL, Neck = NEUTRAL;
        public const int NEUTRAL = 128;
        public int Segments, Tail, Claws, Spines, Jaws, TailClub;
        // Mass is its own continuum axis; 1.0 = neutral.
        public float MassScale = 1f;

        /// <summary>
        /// Clamps out-of-range form codes to the nearest valid name instead of throwing.
        /// </summary>
        public string FormName { get { return FORMS[Math.Max(0, Math.Min(7, Form))]; } }

        // Per-slot reads (0 past the real range).
        public int KindAt(int s, int j)
        {
            // Slots past Segments, past four segments or past Pairs read as none, whatever Kind
            // still holds there.
            if (s < 0 || s >= Segments || s >= 4 || j < 0 || j >= Pairs[s] || j >= 2) return K_NONE;
            return Kind[s, j];
        }
        // How many appendage slots across the segments carry `kind`.
        public int PairsOf(int kind)
        {
            int tot = 0;
            for (int s = 0; s < Segments && s < 4; s++)
                for (int j = 0; j < Pairs[s] && j < 2; j++)
                    if (Kind[s, j] == kind) tot++;
            return tot;
        }
        // Whether seg0's slots carry a kind.
        public bool FirstSegHas(int kind) { return Pairs[0] >= 1 && (Kind[0, 0] == kind || (Pairs[0] >= 2 && Kind[0, 1] == kind)); }
        // How many wing and fin slots.
        public int PairsFlying { get { return PairsOf(K_WING) + PairsOf(K_FIN); } }

        // Cache key over every part-choosing field of the plan.
        public int BuildKey()
        {
            int k = 17;
            k = k * 31 + Form;
            k = k * 31 + Cover;
            k = k * 31 + Segments;
            k = k * 31 + Tail;
            k = k * 31 + Claws;
            // Spines, Jaws and TailClub are folded into one term, so different combinations can
            // share a key; integer overflow simply wraps.
            k = k * 31 + (Spines * 7 + Jaws * 3 + TailClub);
            // All four segments are hashed, including those beyond Segments.
            for (int s = 0; s < 4; s++) { k = k * 31 + Pairs[s]; k = k * 31 + (Kind[s, 0] * 5 + Kind[s, 1]); }
            return k;
        }

        // A deep copy, so a plan can be mutated without disturbing the original.
        public EvoPlan Clone()
        {
            EvoPlan c = new EvoPlan();
            c.Form = Form; c.Cover = Cover; c.Segments = Segments;
            c.Tail = Tail; c.TailLen = TailLen; c.Elongation = Elongation;
            c.LimbLen = LimbLen; c.LimbGirth = LimbGirth; c.Neck = Neck;
            c.Claws = Claws; c.Spines = Spines; c.Jaws = Jaws; c.TailClub = TailClub;
            c.MassScale = MassScale;
            for (int s = 0; s < 4; s++)
            {
                c.Pairs[s] = Pairs[s];
                c.Kind[s, 0] = Kind[s, 0]; c.Kind[s, 1] = Kind[s, 1];
                c.SegLen[s] = SegLen[s]; c.SegGirth[s] = SegGirth[s];
            }
            return c;
        }

        // Head-size law exponent: 1.3 for Monolithic, 1.0 for every other form.
        public static double HeadLawOf(int form)
        {
            return form == MONOLITHIC ? 1.3 : 1.0;
        }

        public string Describe()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(96);
sb.Append(FormName).Append(": ").Append(Segments).Append(" seg, cover ").Append(COVERS[Math.Max(0, Math.Min(4, Cover))]).Append(", tail ").Append(Tail);
            for (int s = 0; s < Segments && s < 4; s++)
            {
                sb.Append(" | s").Append(s).Append(' ');
                if (Pairs[s] == 0) sb.Append('-');
                for (int j = 0; j < Pairs[s] && j < 2; j++)
                {
                    if (j > 0) sb.Append('+');
                    sb.Append(KINDS[Math.Max(0, Math.Min(4, Kind[s, j]))]);
                }
            }
            return sb.ToString();
        }

        // Appendage slots used per segment (0–2).
        public readonly int[] Pairs = new int[4];
        // Appendage kind per segment and slot.
        public readonly int[,] Kind = new int[4, 2];
        // Sets a segment's slots; a == 0 leaves it bare, b == 0 gives one slot.
        private static void Pair(EvoPlan p, int s, int a, int b) { p.Pairs[s] = b == 0 ? 1 : 2; p.Kind[s, 0] = a; p.Kind[s, 1] = b; if (a == 0) p.Pairs[s] = 0; }

        // --- factories -----------------------------------------------------

        // The bipedal template.
        public static EvoPlan Bipedal(Buddies.Evolution.Traits.TraitTree T)
        {
            return FromTemplate(BIPEDAL, T);
        }

        // A plan from a form's template, with tail and claws from the trait tree.
        public static EvoPlan FromTemplate(int form, Buddies.Evolution.Traits.TraitTree T)
        {
            form = Math.Max(0, Math.Min(7, form));
            EvoPlan p = new EvoPlan(); p.Form = form; p.Segments = 1; p.Elongation = 64;
            // Tail from the traits is limited to none, stub or long; prehensile only comes from
            // elsewhere.
            int tail = T != null ? Math.Max(0, Math.Min(2, T.tail)) : 0;
            int claw = T != null ? Math.Max(0, Math.Min(3, T.claws)) : 0;
            switch (form)
            {
                case BIPEDAL: Pair(p, 0, K_ARM, 1); p.Tail = tail; break;
                case QUADRUPEDAL: p.Segments = 2; Pair(p, 0, K_LEG, 0); Pair(p, 1, K_LEG, 0); p.Tail = tail; p.Elongation = 128; p.SegGirth[1] = 136; p.Claws = claw; break;
                case AERIAL: Pair(p, 0, K_WING, 1); p.Tail = tail; p.Claws = 1; break;
                case SERPENTINE: p.Segments = 3; p.Tail = 2; p.TailLen = 200; p.Elongation = 220; p.Neck = 150; p.Jaws = 1; p.SegGirth[1] = 116; p.SegGirth[2] = 100; p.SegGirth[3] = 88; break;
                case ARACHNOID: p.Segments = 2; Pair(p, 0, K_LEG, 1); Pair(p, 1, K_LEG, 1); p.Tail = 1; p.Elongation = 128; p.LimbLen = 150; p.LimbGirth = 88; p.SegGirth[1] = 150; p.Jaws = 2; break;
                case GEOMETRIC: Pair(p, 0, K_ARM, 1); p.Cover = 4; p.LimbLen = 92; p.LimbGirth = 120; p.Spines = 2; break;
                case MONOLITHIC: Pair(p, 0, K_ARM, 1); p.Cover = 2; p.Tail = 1; p.TailClub = 1; p.LimbLen = 80; p.LimbGirth = 190; p.SegGirth[0] = 166; break;
                default: Pair(p, 0, K_ARM, 0); p.Cover = 1; break;
            }
            // Bipedal never carries claws; every other form takes the trait's.
            p.Claws = form == BIPEDAL ? 0 : claw;
            return p;
        }

        // Tail nodes: stub 1, long 3, prehensile 6; long and prehensile tails
        // gain up to 6 more for a TailLen above neutral.
        public int TailBeadCount()
        {
            // Integer division: TailLen 200 gives (72)/32 = 2 extra; values at or below neutral
            // give 0.
            int extra = Math.Max(0, Math.Min(6, (TailLen - NEUTRAL) / 32));
            if (Tail == TAIL_STUB) return 1;
            if (Tail == TAIL_LONG) return 3 + extra;
            if (Tail == TAIL_PREHENSILE) return 6 + extra;
            return 0;
        }

        // Estimated count of built renderers for this plan.
        public int EstimateRenderers(int shells, int extraShells, int other, bool kitSegments, bool kitExtraLimbs)
        {
            // Three renderers per outer shell plus the caller's other count.
            int outer = shells + 1; // primary outer + each extra segment outer
            int n = 3 * outer + other;
            bool doubled = Cover == COVER_FUR || Cover == COVER_SHELL;
            // Fur and shell add one renderer per outer; other covers add a single one.
            n += doubled ? outer : 1;
            for (int s = 1; s < Segments; s++)
                if (kitSegments)
                    n += (s == 1 && doubled) ? extraShells + 1 : 1;
            int dL = PairsOf(K_LEG) * 2, dA = PairsOf(K_ARM) * 2;
            int legs = kitExtraLimbs ? dL : Math.Min(dL, 2);
            // Soft cover builds no arm renderers at all.
            int arms = Cover == COVER_SOFT ? 0 : kitExtraLimbs ? dA : Math.Min(dA, 2);
            n += (legs + arms) * 3;
            n += TailBeadCount();
            // One extra renderer is counted unless the plan is entirely plain.
            bool plain = PairsFlying <= 0 && Cover == COVER_FUR && (Segments <= 1 || kitSegments) &&
                Claws <= 0 && Spines <= 0 && Jaws <= 0 && TailClub <= 0 &&
                (kitExtraLimbs || (PairsOf(K_LEG) <= 1 && PairsOf(K_ARM) <= 1));
            return n + (plain ? 0 : 1);
        }
    }
    public sealed class EvoPrintReport
    {
        public Buddies.Body.Print.PrintResult R;
        public int Parts, Kept;
        public long Cells;
        public bool Proven;
        public readonly List<string> Dropped = new List<string>();
        public string Why = "";
        public string Line(string form, string way)
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // Pieces shows -1 and ms shows "-" when there is no print result; ms uses invariant
            // culture so logs read the same in every locale.
            return "[EVO-PRINT] " + form + " " + way
                + " pieces " + (R != null ? R.Pieces : -1)
                + " parts kept " + Kept + " of " + Parts
                + " cells " + Cells + " ms " + (R != null ? R.Ms.ToString("0", inv) : "-")
                + " " + (Proven ? "PROVEN" : "FAILED: " + Why);
        }
    }
}
