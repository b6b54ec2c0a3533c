using System;
using System.Collections.Generic;
using System.Text;
using Buddies.Habitat.Kit;

namespace Buddies.Lab.Holo
{
    public sealed partial class HoloDoc
    {
        /// <summary>
        /// A prefab offset has three decimals and is clamped to +-2000, which is twice the position
        /// range so groups keep their spread.
        /// </summary>
        private static double Rel(double v) { return Cl(Q(Fin(v, 0), 1000), -2000, 2000); }

        /// <summary>Groups the CURRENT SELECTION as a new prefab (or replaces
        /// the one of the same name); returns null on every blocked case with
        /// LastOp naming the reason. Items are copies of the selected pieces,
        /// stored as offsets from one shared centroid, on the ground and without
        /// notes, so a stamped group keeps its own arrangement.</summary>
        public HoloPrefab MakePrefab(string name)
        {
            string n = CleanAscii(name, MaxName);
            if (n.Length == 0) { LastOp = "name the prefab first"; return null; }
            if (_sel.Count == 0) { LastOp = "select the pieces to group first (shift-click, Ctrl+A, alt-drag)"; return null; }
            if (_sel.Count > MaxPrefabItems) { LastOp = "a prefab holds at most " + Num(MaxPrefabItems) + " pieces"; return null; }
            // Ordinal match: names differing only in case make separate prefabs.
            int ex = _prefabs.FindIndex(delegate(HoloPrefab q) { return string.Equals(q.Name, n, StringComparison.Ordinal); });
            if (ex < 0 && _prefabs.Count >= MaxPrefabs) { LastOp = "at most " + MaxPrefabs + " prefabs -- delete one first"; return null; }
            double cx = 0, cz = 0;
            // The centroid of the selection; each item is stored as its offset from it.
            for (int i = 0; i < _sel.Count; i++) { var p = _L.Placed[_sel[i]]; cx += p.X; cz += p.Z; }
            cx /= _sel.Count; cz /= _sel.Count;
            var pf = new HoloPrefab { Name = n };
            for (int i = 0; i < _sel.Count; i++)
            {
                var t = Clone(_L.Placed[_sel[i]]);
                t.X = Rel(t.X - cx);
                t.Z = Rel(t.Z - cz);
                t.Y = null;             // frozen ON the ground: the group re-lands ON the ground wherever it is stamped
                t.Note = null;          // the source's own note is never dragged along
                pf.Items.Add(t);
            }
            // Stable order: replace keeps its slot, new goes in sorted position.
            if (ex >= 0) _prefabs[ex] = pf;
            else { int ins = 0; while (ins < _prefabs.Count && string.CompareOrdinal(_prefabs[ins].Name, n) < 0) ins++; _prefabs.Insert(ins, pf); }
            PrefabsDirty = true;
            LastOp = "prefab \"" + n + "\" saved (" + Pc(pf.Items.Count) + ") -- pick it, then click the ground to stamp";
            return pf;
        }

        /// <summary>Stamps a prefab at a ground point: ONE history entry, the
        /// stamped pieces replace the selection. A stamp that does not fit in the
        /// room left writes NOTHING and says why.</summary>
        public int Stamp(HoloPrefab p, double x, double z)
        {
            if (p == null || p.Items.Count == 0) { LastOp = "pick a prefab first"; return 0; }
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(z) || double.IsInfinity(z)) return 0;
            var before = BeginOp();
            // Checked against the full item count, including items the loop may skip, so a stamp
            // that fits is never cut short.
            if (p.Items.Count > Room)
            {
                LastOp = "no room for " + Pc(p.Items.Count) + " (the vale holds " + Num(4000) + ")";
                return 0;
            }
            // Only the anchor point is snapped; items keep their stored offsets, so off-grid
            // arrangements survive.
            SnapXZ(x, z, out x, out z);
            var ns = new List<int>(p.Items.Count);
            for (int i = 0; i < p.Items.Count; i++)
            {
                var item = p.Items[i];
                if (item == null || !ValeLayoutJson.IsKind(item.K)) continue;   // an unknown kind is omitted, never invented
                var t = Clone(item);
                t.X = x + item.X;
                t.Z = z + item.Z;
                t.Y = null;             // ON the ground, never carrying authored height
                Fix(t);
                ns.Add(AddPiece(t, false));
            }
            // Nothing was added, so there is nothing to select or commit.
            if (ns.Count == 0) { LastOp = "the prefab has no usable pieces"; return 0; }
            SetSel(ns);
            Commit("stamp", "stamped \"" + p.Name + "\" (" + Pc(ns.Count) + ", " + Pc(_L.Placed.Count) + " in all)", before);
            return ns.Count;
        }

        /// <summary>Removes a prefab by name (true when one went).</summary>
        public bool DeletePrefab(string name)
        {
            int i = name == null ? -1 : _prefabs.FindIndex(delegate(HoloPrefab q) { return string.Equals(q.Name, name, StringComparison.Ordinal); });
            if (i < 0) { LastOp = "no prefab called \"" + name + "\""; return false; }
            _prefabs.RemoveAt(i);
            PrefabsDirty = true;
            LastOp = "prefab \"" + name + "\" deleted";
            return true;
        }

        // ==== the prefabs library text ====
        // One "prefabs" header + one entry per name, sorted ordinally.

        /// <summary>Serializes a library to ONE text: header + ordinal order +
        /// the MaxPrefabs/MaxPrefabItems caps. Pure.</summary>
        public static string PrefabsToJson(List<HoloPrefab> prefabs)
        {
            var good = new List<HoloPrefab>();
            if (prefabs != null)
                for (int i = 0; i < prefabs.Count; i++)
                    if (prefabs[i] != null && CleanAscii(prefabs[i].Name, MaxName).Length > 0) good.Add(prefabs[i]);
            // Sorted by cleaned name so the text comes out in the same order whatever the list
            // order.
            good.Sort(delegate(HoloPrefab a, HoloPrefab b) { return string.CompareOrdinal(CleanAscii(a.Name, MaxName), CleanAscii(b.Name, MaxName)); });
            var sb = new StringBuilder("{\"kind\":\"prefabs\",\"v\":1,\"prefabs\":[");
            int acc = 0;
            for (int i = 0; i < good.Count; i++)
            {
                // acc counts prefabs actually written, so the cap applies after bad entries are
                // filtered out.
                if (acc >= MaxPrefabs) break;
                if (acc++ > 0) sb.Append(',');
                sb.Append("{\"name\":");
                KitJson.Str(sb, CleanAscii(good[i].Name, MaxName));
                sb.Append(",\"items\":[");
                var items = good[i].Items;
                int iacc = 0;
                for (int j = 0; j < items.Count; j++)
                {
                    var it = items[j];
                    // Unknown kinds are skipped before counting, so the item cap counts only
                    // written items.
                    if (it == null || !ValeLayoutJson.IsKind(it.K)) continue;
                    if (iacc >= MaxPrefabItems) break;
                    if (iacc++ > 0) sb.Append(',');
                    sb.Append("{\"k\":");
                    KitJson.Str(sb, it.K);
                    Pn(sb, "dx", it.X);
                    Pn(sb, "dz", it.Z);
                    Pn(sb, "s", it.S);
                    Pn(sb, "h", it.H);
                    Pn(sb, "w", it.W);
                    Pn(sb, "ry", it.Ry);
                    Pn(sb, "tz", it.Tz);
                    Pn(sb, "tx", it.Tx);
                    if (it.Hue != null) Pn(sb, "hue", it.Hue.Value);
                    Pn(sb, "sat", it.Sat);
                    Pn(sb, "bright", it.Bright);
                    if (!string.IsNullOrEmpty(it.Note)) { sb.Append(",\"m\":"); KitJson.Str(sb, it.Note); }
                    sb.Append('}');
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static void Pn(StringBuilder sb, string k, double v)
        {
            sb.Append(",\"").Append(k).Append("\":");
            // A non-finite value is written as 0, so the text always stays valid JSON.
            KitJson.Num(sb, (double.IsNaN(v) || double.IsInfinity(v)) ? 0 : v);
        }

        /// <summary>Parses a library text. Unknown keys ignored, unknown kinds
        /// SKIPPED per item; an empty or unparsable text is simply an empty
        /// library. Accepts the header form ("kind":"prefabs" with a "prefabs"
        /// ARRAY of objects) and the flat form (top-level keys are the prefab
        /// NAMES, values the item arrays). Capped: 128 prefabs, 1000 items each;
        /// dx/dz clamp to +-2000.</summary>
        public static List<HoloPrefab> PrefabsFromJson(string json)
        {
            var outl = new List<HoloPrefab>();
            try
            {
                string w;
                var root = KitJson.Parse(json, out w) as Dictionary<string, object>;
                if (root == null) return outl;
                var into = new Dictionary<string, HoloPrefab>(StringComparer.Ordinal);
                // The header form needs both the "prefabs" array and the "kind" tag; anything else
                // is read as the flat form.
                var arr = KitJson.Arr(root, "prefabs");
                if (arr != null && KitJson.Str(root, "kind") == "prefabs")
                {
                    foreach (var en in arr)
                    {
                        var d = en as Dictionary<string, object>;
                        if (d != null) Take(into, KitJson.Str(d, "name"), KitJson.Arr(d, "items"));
                    }
                }
                else
                {
                    var keys = new List<string>(root.Keys);
                    // Keys are sorted so that, in the flat form, a later cleaned name that repeats
                    // an earlier one overwrites it in a fixed order.
                    keys.Sort(StringComparer.Ordinal);
                    for (int i = 0; i < keys.Count; i++)
                    {
                        var items = root[keys[i]] as List<object>;
                        if (items != null) Take(into, keys[i], items);
                    }
                }
                var names = new List<string>(into.Keys);
                names.Sort(StringComparer.Ordinal);
                // After sorting, only the first 128 names are kept.
                for (int i = 0; i < names.Count && outl.Count < MaxPrefabs; i++) outl.Add(into[names[i]]);
            }
            catch (Exception) { }       // an unreadable text loads as the empty library
            return outl;
        }

        /// <summary>One prefab from a name + its parsed item array: known kinds
        /// only, dx/dz in +-2000, the dials exactly as a piece carries them
        /// (ry stepped by 10). An empty result writes NOTHING (no ghost prefab).</summary>
        private static void Take(Dictionary<string, HoloPrefab> into, string name, List<object> items)
        {
            string nm = CleanAscii(name, MaxName);
            if (nm.Length == 0 || items == null) return;
            var pf = new HoloPrefab { Name = nm };
            for (int i = 0; i < items.Count && pf.Items.Count < MaxPrefabItems; i++)
            {
                var d = items[i] as Dictionary<string, object>;
                if (d == null) continue;
                string k = KitJson.Str(d, "k");
                double? dx = KitJson.Num(d, "dx"), dz = KitJson.Num(d, "dz");
                // An item without both offsets is dropped rather than placed at the centre.
                if (!ValeLayoutJson.IsKind(k) || dx == null || dz == null) continue;
                var t = new Placed { K = k, X = Rel(dx.Value), Z = Rel(dz.Value) };
                t.S = Scl(d, "s"); t.H = Scl(d, "h"); t.W = Scl(d, "w");
                // Missing dials default to 0; rotation keeps one decimal, like a placed piece.
                t.Ry = Cl(Q(Fin(KitJson.Num(d, "ry") ?? 0, 0), 10), -3600, 3600);
                t.Tz = Cl(Q(Fin(KitJson.Num(d, "tz") ?? 0, 0), 1000), -Math.PI, Math.PI);
                t.Tx = Cl(Q(Fin(KitJson.Num(d, "tx") ?? 0, 0), 1000), -Math.PI, Math.PI);
                double? hue = KitJson.Num(d, "hue");
                if (hue != null) { double f = Q(Wrap01(hue.Value), 1000); t.Hue = f >= 1 ? 0 : f; }
                t.Sat = Cl(Q(Fin(KitJson.Num(d, "sat") ?? 0, 0), 1000), 0, 1);
                double? br = KitJson.Num(d, "bright");
                // A missing brightness means 1, while a present one is clamped to 0..4.
                t.Bright = br == null ? 1 : Cl(Q(br.Value, 1000), 0, 4);
                t.Note = CleanNote(KitJson.Str(d, "m"));
                pf.Items.Add(t);
            }
            // Empty prefabs are never added, and a repeated name replaces the earlier one.
            if (pf.Items.Count > 0) into[nm] = pf;
        }

        private static double Scl(Dictionary<string, object> d, string key)
        {
            double? v = KitJson.Num(d, key);
            // A missing or zero scale reads as 1, so a stamped piece never has zero size.
            return (v == null || v.Value == 0) ? 1 : Cl(Q(v.Value, 1000), 0.01, 60);
        }
    }
}
