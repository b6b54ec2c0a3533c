/*
 * Turns a seed, form factor and material name into a repeatable list of armour pieces and a
 * matching colour palette. Build hashes the seed with FNV-1a to seed a small 32-bit random stream,
 * draws every random choice up front, then appends DressPiece entries anchor by anchor. Each entry
 * gets a mesh name built from a family prefix and variant letter, a paint slot from that family's
 * SLOTS row, an unlock tier, and a scale multiplied by the BOLD table. Bucket reduces the material
 * name to a bucket, and Family turns the bucket into that prefix. Palette derives colours from
 * fixed hex ranges of the seed, and the tier helpers answer level queries against Tiers.
 */
using System.Collections.Generic;

namespace Buddies.Body.Kit
{
    public static class WarDressRecipe
    {
        public const int LvChest = 2, LvShoulders = 3, LvHelm = 4, LvLimbs = 6, LvSeams = 8;
        /// <summary>
        /// Must stay ascending and in step with TierNames by index: NextTier returns the first
        /// entry above a level, and TierName reads the name at the same position.
        /// </summary>
        public static readonly int[] Tiers = { 2, 3, 4, 6, 8 };
        public static readonly string[] TierNames =
            { "BODY SHELL", "SHOULDER GROWTHS", "CROWN", "CLAWS + TREADS", "GLOWING VEINS" };

        // Paint slot per piece kind, indexed by the S_* constants below.
        private static readonly Dictionary<string, string[]> SLOTS = new Dictionary<string, string[]>
        {
            { "cry", new[] { "body", "shade", "panel", "panel", "body", "shade", "body", "accent", "shade", "accent", "accent", "accent", "glow" } },
            { "org", new[] { "shade", "body", "body", "shade", "body", "shade", "body", "accent", "shade", "accent", "accent", "accent", "accent" } },
            { "pla", new[] { "glow2", "glow2", "glow2", "glow2", "glow2", "glow2", "glow2", "glow2", "glow2", "glow", "glow", "glow", "glow" } },
            { "met", new[] { "panel", "shade", "body", "panel", "body", "shade", "panel", "accent", "shade", "accent", "accent", "accent", "panel" } },
            { "cer", new[] { "body", "body", "panel", "body", "panel", "body", "body", "panel", "panel", "accent", "accent", "panel", "accent" } },
        };

        /// <summary>
        /// Column indexes into each SLOTS row; every row has 13 entries, so S_SHARD = 12 is the
        /// last valid index.
        /// </summary>
        private const int S_CHEST = 0, S_BACK = 1, S_PAUL = 2, S_HELM = 3, S_GAUNT = 4, S_BOOT = 5, S_GREAVE = 6;
        private const int S_HORN = 7, S_TAIL = 8, S_X = 9, S_SPINE = 10, S_BLADE = 11, S_SHARD = 12;

        // Mesh variant letters.
        private const string V = "abc";

        // Per-piece scale so armour sits slightly proud of the body.
        private static readonly Dictionary<string, float[]> BOLD = new Dictionary<string, float[]>
        {
            { "chest",     new[] { 1.02f, 1.02f, 1.02f } },
            { "back",      new[] { 1.02f, 1.02f, 1.02f } },
            { "pauldron",  new[] { 1.15f, 1.1f,  1.15f } },
            { "helm",      new[] { 1.05f, 1.05f, 1.05f } },
            { "visor",     new[] { 1.05f, 1.05f, 1.05f } },
            { "gauntlet",  new[] { 1.05f, 1f,    1.05f } },
            { "greave",    new[] { 1.04f, 1f,    1.04f } },
            { "boot",      new[] { 1.04f, 1.04f, 1.04f } },
            { "horncap",   new[] { 1.12f, 1.12f, 1.12f } },
            { "tailplate", new[] { 1.12f, 1.12f, 1.12f } },
            { "spine",     new[] { 1.3f,  1.3f,  1.3f } },
            { "shard",     new[] { 1.25f, 1.25f, 1.25f } },
            { "core",      new[] { 1.35f, 1.35f, 1.35f } },
            { "blade",     new[] { 1.25f, 1.25f, 1.25f } },
        };

        /// <summary>
        /// Used both as the downward offset of pauldrons and their seams and as the vertical spread
        /// of the back spines.
        /// </summary>
        private const float PauldronDrop = 0.35f;

        /// <summary>
        /// Returns the smallest tier above level: level 4 gives 6, level 2 gives 3, and any level
        /// of 8 or more gives 0, meaning no tier remains.
        /// </summary>
        public static int NextTier(int level)
        {
            foreach (var t in Tiers) if (level < t) return t;
            return 0;
        }
        /// <summary>
        /// Only exact tier values have names; a value such as 5 is not in Tiers and yields an empty
        /// name.
        /// </summary>
        public static string TierName(int tier)
        {
            int i = System.Array.IndexOf(Tiers, tier);
            return i < 0 ? "" : TierNames[i];
        }
        /// <summary>
        /// Counts tiers at or below level: level 5 earns 3 (tiers 2, 3 and 4), and any level below
        /// 2 earns 0.
        /// </summary>
        public static int TiersEarned(int level)
        {
            int n = 0;
            for (int i = 0; i < Tiers.Length; i++) if (level >= Tiers[i]) n++;
            return n;
        }

        /// <summary>
        /// Every bucket outside the four listed, including "metallic", maps to "met", so the SLOTS
        /// lookup in Build always finds a row.
        /// </summary>
        public static string Family(string bucket)
        {
            return bucket switch
            {
                "crystalline" => "cry",
                "organic" => "org",
                "plasma" => "pla",
                "ceramic" => "cer",
                _ => "met",
            };
        }

        /// <summary>
        /// Build the kit for a seed and a form factor. Identical inputs give an identical
        /// suit.
        /// </summary>
        public static List<DressPiece> Build(string seed, string formFactor)
            => Build(seed, formFactor, null);

        /// <param name="materiality">the material recipe: it picks which set of pieces the
        /// kit is made of, where formFactor picks which body it is put on. null falls back
        /// to the metallic set.</param>
        public static List<DressPiece> Build(string seed, string formFactor, string materiality)
        {
            // A null seed concatenates as empty; the fixed suffix makes this stream differ from
            // the plain hash of the seed.
            var rng = new Stream(Fnv1a(seed + "|WARDRESS"));
            var d = new List<DressPiece>(48);
            // A null form factor becomes "Bipedal", which matches none of the form checks below,
            // so only the shared pieces are added.
            string ff = formFactor ?? "Bipedal";
            string fam = Family(Bucket(materiality));
            string[] S = SLOTS[fam];

            // Every random draw happens here, in this fixed order, before any piece is added.
            // Adding, removing or reordering a draw shifts every later value and changes the suit
            // for existing seeds. Ranges: 0 to 3 back spines, 2 to 4 blades, twist from −10 to 10,
            // seedA from 0 to 360.
            int spines = rng.Int(4);
            bool toCrown     = rng.Next() < 0.6;
            bool facetplates = rng.Next() < 0.7;
            int blades = 2 + rng.Int(3);
            double twist = rng.Next() * 20 - 10;
            double seedA = rng.Next() * 360;
            bool greaves     = rng.Next() < 0.75;
            bool growthAt3   = rng.Next() < 0.80;
            // Int(2) picks variant letter 'a' or 'b', Int(3) can also pick 'c'; each index is read
            // by one piece group below.
            int v4 = rng.Int(2), v10 = rng.Int(2), v5 = rng.Int(3);
            int v6 = rng.Int(3), v7 = rng.Int(2), v8 = rng.Int(2);
            int vx = rng.Int(2);
            // Sign applied to the spins below, so one seed turns all of its spinning pieces the
            // same way.
            float handed   = rng.Next() < 0.5 ? -1 : 1;
            // spinK scales plasma spin speeds by 0.75 to 1.25.
            float spinK    = 0.75f + (float)rng.Next() * 0.5f;
            // spineK scales spine size by 0.9 to 1.15.
            float spineK   = 0.9f + (float)rng.Next() * 0.25f;
            bool  plasma   = fam == "pla";

            string spine = fam + "_spine_" + V[vx];

            // Each base piece is followed by its "_x" overlay on the same anchor and tier, painted
            // from the S_X slot.
            Add(d, "chest",  fam + "_chest_"  + V[v4],            "torso", S[S_CHEST], LvChest);
            Add(d, "chest_x", fam + "_chest_" + V[v4] + "x", "torso", S[S_X], LvChest);
            // These form factors get the back pieces whatever growthAt3 drew; the back seam below
            // repeats this condition and must stay in step with it.
            if (growthAt3 || ff is "Monolithic" or "Quadrupedal")
            {
                Add(d, "back",    fam + "_back",  "torso", S[S_BACK], LvChest);
                Add(d, "back_x",  fam + "_back_"  + V[v10] + "x", "torso", S[S_X], LvChest);
            }
            if (toCrown || ff is "Geometric" or "Amorphous")
                Add(d, "core", fam + "_core", "torso", "glow", LvChest, 0, -0.2f, 1.22f, 0, 0, 0, 0.22f);
            for (int s = 0; s < 2; s++)
            {
                Add(d, "pauldron",   fam + "_paul_" + V[v5],          "armU" + s, S[S_PAUL], LvShoulders, 0, PauldronDrop);
                Add(d, "pauldron_x", fam + "_paul_" + V[v5] + "x", "armU" + s, S[S_X], LvShoulders, 0, PauldronDrop);
                // d[^1] is the overlay just added, so only the overlay spins. The sign flips per
                // side: with handed −1 and spinK 1, side 0 gets −70 and side 1 gets 70.
                if (plasma) d[^1].Spin = handed * spinK * (s == 0 ? 70 : -70);
            }
            for (int i = 0; i < 2; i++)
            {
                float side = (i == 0) ? 1 : -1;
                // Left and right shoulder spines mirror x and z rotation (±0.8, ±35°). Add returns
                // the stored reference-type piece, so setting Unless here changes the list entry.
                Add(d, "spine", spine, "torso", S[S_SPINE], LvShoulders,
                    side * 0.8f, -0.66f, 0.05f, 0, 0, side * 35, 0.9f * spineK)
                    .Unless = "armU0";
            }

            Add(d, "helm",    fam + "_helm",                "head", S[S_HELM], LvHelm);
            Add(d, "helm_x",  fam + "_helm_"  + V[v6] + "x", "head", S[S_X], LvHelm);
            // Overlay spin depends on the helm variant: 'a' spins 40 and bobs, 'c' spins 55, and
            // 'b' stays still.
            if (plasma && v6 == 0) { d[^1].Spin = handed * spinK * 40; d[^1].Bob = 0.04f; }
            if (plasma && v6 == 2) d[^1].Spin = handed * spinK * 55;
            Add(d, "visor",   fam + "_visor", "head", "glow", LvHelm);
            // Three horn caps go on anchors horn0 to horn2.
            if (facetplates) for (int i = 0; i < 3; i++)
                Add(d, "horncap", fam + "_horncap", "horn" + i, S[S_HORN], LvHelm);

            for (int s = 0; s < 2; s++)
            {
                Add(d, "gauntlet",   fam + "_gaunt_" + V[v7],              "armL" + s, S[S_GAUNT], LvLimbs);
                Add(d, "gauntlet_x", fam + "_gaunt_" + V[v7] + "x", "armL" + s, S[S_X], LvLimbs);
                // Unlike the pauldrons, both gauntlet overlays spin the same direction, and only
                // for variant 'a'.
                if (plasma && v7 == 0) d[^1].Spin = handed * spinK * 90;
            }
            for (int s = 0; s < 2; s++)
            {
                Add(d, "boot",   fam + "_boot",              "foot" + s, S[S_BOOT], LvLimbs);
                Add(d, "boot_x", fam + "_boot_" + V[v8] + "x", "foot" + s, S[S_X], LvLimbs);
            }
            if (greaves) for (int s = 0; s < 2; s++)
                Add(d, "greave", fam + "_greave", "legL" + s, S[S_GREAVE], LvLimbs);

            for (int i = 0; i < spines; i++)
            {
                // t spreads the back spines evenly from −1 to 1, and one spine sits at t = 0. For
                // 3 spines t is −1, 0, 1, giving y offsets −0.70, −0.35, 0.00. The x rotation is
                // 50 + twist, between 40° and 60°.
                float t = spines == 1 ? 0 : (float)i / (spines - 1) * 2 - 1;
                // Outer spines shrink by up to 15%. At |t| = 1 the scale is 0.85 × spineK.
                Add(d, "spine", spine, "torso", S[S_SPINE], LvLimbs,
                    0, -0.35f + t * PauldronDrop, -1.18f, 50 + (float)twist, 0, 0, (1 - 0.15f * System.Math.Abs(t)) * spineK);
            }

            // Wing blades use scale 0.75, times the BOLD blade factor 1.25, for about 0.94.
            if (ff == "Aerial") for (int s = 0; s < 2; s++)
                Add(d, "blade", fam + "_blade", "wing" + s, S[S_BLADE], LvLimbs, 0, 0, 0.12f, 0, 0, 0, 0.75f);

            // Eight tail plates, one on each anchor tail0 to tail7.
            if (ff == "Serpentine") for (int i = 0; i < 8; i++)
                Add(d, "tailplate", fam + "_tail", "tail" + i, S[S_TAIL], LvLimbs);
            if (ff is "Arachnoid" or "Quadrupedal") for (int s = 0; s < 2; s++)
                Add(d, "spine", spine, "legU" + s, S[S_SPINE], LvLimbs, 0, -0.1f, 0.9f, 70, 0, 0, 0.8f * spineK);
            // Radial, not bilateral.
            if (ff is "Geometric" or "Amorphous") for (int t = 0; t < blades; t++)
            {
                // Shards are spaced evenly around a radius-1.6 circle starting at seedA; with 3
                // blades and seedA 30 they sit at 30°, 150° and 270°. Each y rotation equals its
                // angle, and the spin uses handed but not spinK, whatever the material.
                double rad = (seedA + t * 360.0 / blades) * System.Math.PI / 180.0;
                Add(d, "shard", fam + "_shard", "torso", S[S_SHARD], LvLimbs,
                    (float)(System.Math.Cos(rad) * 1.6), -0.1f, (float)(System.Math.Sin(rad) * 1.6),
                    0, (float)(rad * 180 / System.Math.PI), 0, 0.7f).Spin = handed * 22;
            }
            if (ff == "Monolithic") for (int i = 0; i < 2; i++)
            {
                int side = i == 0 ? 1 : -1;
                // These side shards use the fixed "panel" slot rather than a family SLOTS entry.
                Add(d, "shard", fam + "_shard", "torso", "panel", LvLimbs, side * 1.05f, -0.2f, 0.1f, 0, 0, side * -12, 1.1f);
            }

            // Seams go on after every other piece, all at tier LvSeams in the glow slot; the
            // pauldron seams reuse PauldronDrop to stay level with their plates.
            Seam(d, "chest_seam",     fam + "_chest_" + V[v4] + "_seam", "torso", 0);
            if (growthAt3 || ff is "Monolithic" or "Quadrupedal") Seam(d, "back_seam", fam + "_back_seam", "torso", 0);
            for (int s = 0; s < 2; s++) Seam(d, "pauldron_seam", fam + "_paul_seam", "armU" + s, PauldronDrop);
            Seam(d, "helm_seam",   fam + "_helm_seam",  "head", 0);
            for (int s = 0; s < 2; s++) Seam(d, "gauntlet_seam", fam + "_gaunt_seam", "armL" + s, 0);
            for (int s = 0; s < 2; s++) Seam(d, "boot_seam",     fam + "_boot_seam",  "foot" + s, 0);

            return d;
        }

        /// <summary>
        /// Looks up the exact piece name, then retries with a "_seam" or "_x" suffix removed, and
        /// otherwise uses unit scale. "pauldron_x" resolves to 1.15, 1.1, 1.15. The returned array
        /// is the shared table entry; Add and Seam only read it.
        /// </summary>
        private static float[] Bold(string piece)
        {
            if (BOLD.TryGetValue(piece, out var f)) return f;
            var name = piece.EndsWith("_seam") ? piece.Substring(0, piece.Length - 5)
                     : piece.EndsWith("_x")    ? piece.Substring(0, piece.Length - 2) : null;
            return name != null && BOLD.TryGetValue(name, out f) ? f : new[] { 1f, 1f, 1f };
        }

        /// <summary>
        /// The uniform scale s is multiplied per axis by Bold. A shoulder spine with spineK 1 gets
        /// 0.9 × 1.3 = 1.17 on each axis.
        /// </summary>
        private static DressPiece Add(List<DressPiece> l, string piece, string mesh, string anchor, string slot, int tier,
            float px = 0, float py = 0, float pz = 0, float rx = 0, float ry = 0, float rz = 0, float s = 1)
        {
            float[] b = Bold(piece);
            var p = new DressPiece {
                Piece = piece, Mesh = mesh, Anchor = anchor, Slot = slot,
                Tier = tier, Px = px, Py = py, Pz = pz, Rx = rx, Ry = ry, Rz = rz,
                Sx = s * b[0], Sy = s * b[1], Sz = s * b[2],
            };
            l.Add(p);
            return p;
        }

        /// <summary>
        /// Seams take no sideways offset, rotation or extra scale, only BOLD scale and an optional
        /// y offset.
        /// </summary>
        private static void Seam(List<DressPiece> l, string piece, string mesh, string anchor, float py = 0)
        {
            float[] b = Bold(piece);
            l.Add(new DressPiece {
                Piece = piece, Mesh = mesh, Anchor = anchor, Slot = "glow",
                Tier = LvSeams, Seam = true, Py = py, Sx = b[0], Sy = b[1], Sz = b[2],
            });
        }

        public static DressPalette Palette(string seed, string materiality)
        {
            // Lowercasing and padding to 64 '0' characters let a short or null seed still supply
            // every substring below. Any non-hex character in those ranges makes Convert.ToInt32
            // throw FormatException.
            string s = (seed ?? "").ToLowerInvariant().PadRight(64, '0');
            var body   = Hex(s.Substring(0, 6));
            // Accent uses characters 40–45 and cool uses 44–49, so the two colours share two hex
            // digits.
            var accent = Hex(s.Substring(40, 6));
            var cool   = Hex(s.Substring(44, 6));
            return new DressPalette {
                Body = body, Shade = Adj(body, 0, -16), Panel = accent,
                Accent = cool, Glow = Adj(cool, 8, 10), Glow2 = Adj(accent, 8, 10),
                Bucket = Bucket(materiality),
            };
        }

        public static string Bucket(string materiality)
        {
            // Substring tests run in order (plasma, crystalline, organic, ceramic), and the first
            // match wins: "bio-ceramic" becomes organic. Null or unmatched names become metallic.
            var n = (materiality ?? "").ToLowerInvariant();
            if (Any(n, "plasma", "ion", "photon", "quark", "tachyon", "anti-hyd", "graviton",
                       "dark-matter", "singularity", "aether", "entropy", "void", "zero-point", "nanite"))
                return "plasma";
            if (Any(n, "quartz", "crystal", "diamond", "glass", "sapphire", "ruby", "emerald",
                       "prism", "ferrofluid", "metamaterial", "nitride", "silicate", "zirconium",
                       "vitreous", "boron"))
                return "crystalline";
            if (Any(n, "bio", "myceli", "bone", "neural", "enzymatic", "photosynth", "hemoglobin",
                       "chitin", "adrenaline", "synaptic", "dopamine", "keratin", "adipose",
                       "neuro", "calcium", "polymer-skin"))
                return "organic";
            if (Any(n, "ceramic", "zirconia")) return "ceramic";
            return "metallic";
        }

        private static bool Any(string n, params string[] keys)
        {
            for (int i = 0; i < keys.Length; i++) if (n.Contains(keys[i])) return true;
            return false;
        }

        private static DressRgb Hex(string h)
        {
            // Reads six hex digits as a 24-bit RRGGBB value; "ff8000" gives R 1, G about 0.502, B
            // 0.
            int v = System.Convert.ToInt32(h, 16);
            return new DressRgb { R = ((v >> 16) & 255) / 255f, G = ((v >> 8) & 255) / 255f, B = (v & 255) / 255f };
        }

        /// <summary>CSS-style HSL adjust.</summary>
        public static DressRgb Adj(DressRgb c, float dS, float dL)
        {
            float h, s, l;
            ToHsl(c, out h, out s, out l);
            // dS and dL are percentage points: each is divided by 100, added, and clamped to 0..1;
            // hue is kept.
            s = System.Math.Max(0, System.Math.Min(1, s + dS / 100));
            l = System.Math.Max(0, System.Math.Min(1, l + dL / 100));
            return FromHsl(h, s, l);
        }

        private static void ToHsl(DressRgb c, out float h, out float s, out float l)
        {
            float max = System.Math.Max(c.R, System.Math.Max(c.G, c.B));
            float min = System.Math.Min(c.R, System.Math.Min(c.G, c.B));
            l = (max + min) / 2; h = 0; s = 0;
            // Grey input (max equals min) leaves hue and saturation at 0.
            if (max == min) return;
            float d = max - min;
            s = l > 0.5f ? d / (2 - max - min) : d / (max + min);
            // Adding 6 when G < B turns a negative red-sector hue into the 5..6 range, so h stays
            // in 0..1 after dividing by 6.
            if (max == c.R) h = (c.G - c.B) / d + (c.G < c.B ? 6 : 0);
            else if (max == c.G) h = (c.B - c.R) / d + 2;
            else h = (c.R - c.G) / d + 4;
            h /= 6;
        }

        private static DressRgb FromHsl(float h, float s, float l)
        {
            // Zero saturation is grey, so every channel equals lightness.
            if (s == 0) return new DressRgb { R = l, G = l, B = l };
            float q = l < 0.5f ? l * (1 + s) : l + s - l * s;
            float p = 2 * l - q;
            return new DressRgb {
                R = Hue(p, q, h + 1f / 3f),
                G = Hue(p, q, h),
                B = Hue(p, q, h - 1f / 3f),
            };
        }

        /// <summary>
        /// Wraps t once into 0..1, then returns a piecewise-linear ramp between p and q for one
        /// channel.
        /// </summary>
        private static float Hue(float p, float q, float t)
        {
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1f / 6f) return p + (q - p) * 6 * t;
            if (t < 1f / 2f) return q;
            if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6;
            return p;
        }

        /// <summary>FNV-1a over UTF-16 units.</summary>
        public static uint Fnv1a(string s)
        {
            // unchecked lets the multiply wrap modulo 2^32 even in a checked build.
            unchecked
            {
                uint h = 0x811c9dc5;
                foreach (char c in s) h = (h ^ c) * 0x01000193u;
                return h;
            }
        }

        /// <summary>
        /// Its 32-bit state advances by a constant on each call and is bit-mixed. Dividing by 2^32
        /// keeps every result in [0, 1), and equal seeds replay equal sequences.
        /// </summary>
        private sealed class Stream
        {
            uint _a;
            public Stream(uint seed) { _a = seed; }
            public double Next()
            {
                unchecked
                {
                    _a += 0x6D2B79F5;
                    uint t = _a;
                    t = (t ^ (t >> 15)) * (t | 1);
                    t = t ^ (t + ((t ^ (t >> 7)) * (t | 61)));
                    return (t ^ (t >> 14)) / 4294967296.0;
                }
            }
            /// <summary>
            /// Truncation of a value below n gives 0 to n − 1.
            /// </summary>
            public int Int(int n) => (int)(Next() * n);
        }
    }
}
