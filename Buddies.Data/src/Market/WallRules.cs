/*
 * Runs the collection wall. Each category in Cats has a fixed value list, and each slot key
 * "category:value" maps, in a dictionary owned by the caller, to the seed that holds it. A seed is
 * expanded into an Entity, and ValuesOf maps its traits to category values. Assign and AutoFill
 * write those values into empty slots and never replace a holder. Count tallies filled slots and
 * relic-grade holders through a grade function from the caller, and Rewards turns the counts into
 * the fixed reward list. Shared static state is the lazily built category lookup, the reward id
 * list and a locked seed-to-biome cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;

namespace Buddies.Data.Market
{
    public static class WallRules
    {
        /// <summary>
        /// Equals the sum of every category's list length: 8+8+4+8+12+4+6+16+16+64+64 = 210.
        /// </summary>
        public const int SlotCount = 210;
        /// <summary>
        /// Two rewards per category (11 x 2 = 22) plus the four wall-wide ones, matching what
        /// Rewards builds.
        /// </summary>
        public const int RewardCount = 26;

        /// <summary>
        /// The order here fixes the order of AllKeys, Assign, Count and the reward ids. Of looks
        /// categories up by K, Label shows N, and each list holds the exact, case-sensitive values
        /// a slot may take.
        /// </summary>
        public static readonly WallCat[] Cats = new[] {
            new WallCat("form","FORMS","one of every body plan","#5cc0ff",new[]{"Bipedal","Quadrupedal","Serpentine","Aerial","Amorphous","Geometric","Monolithic","Arachnoid"}),
            new WallCat("rar","RARITIES","every tier of scarcity","#ffd23f",new[]{"Common","Uncommon","Rare","Epic","Legendary","Mythic","Transcendent","Singularity"}),
            new WallCat("hab","HABITATS","the four world families","#7cf0e0",new[]{"ABYSSAL","CRYSTAL","VOLCANIC","DIGITAL"}),
            new WallCat("elem","ELEMENTS","powers carried in an entity’s moves","#b06cff",new[]{"Kinetic","Thermal","Cryo","Volt","Plasma","Corrosive","Void","Neutral"}),
            new WallCat("cat","CATALYSTS","forces of creation","#ff9d5c",new[]{"Aetheric Wave","Ancient Echo","Corrosive Mist","Cryo-Shard","Digital Glitch","Kinetic Impact","Magnetic Flux","Plasma Flare","Solar Burst","Thermal Singularity","Void Pulse","Volt Torrent"}),
            new WallCat("per","PERSONALITIES","combat temperaments","#7cf0b0",new[]{"AGGRESSIVE","DEFENSIVE","TACTICAL","BALANCED"}),
            new WallCat("task","DIRECTIVES","assigned prime functions","#ff8ad0",new[]{"BREACH","RECON","PURGE","BATTLE","GUARD","SYNTH"}),
            new WallCat("cls","CLASSIFICATIONS","the sixteen lineages","#8fb8e8",new[]{"Abyssal-Anomaly","Aetheric-Spirit","Ancient-Guardian","Crystalline-Entity","Deep-Sea-Horror","Digital-Ghost","Floating-Colossus","Frozen-Wraith","Neon-Automaton","Orbital-Sentinel","Organic-Hybrid","Radioactive-Mutant","Spectral-Ether","Synthetic-Being","Techno-Construct","Volcanic-Elemental"}),
            new WallCat("jit","JITTERS","hardware ghosts in the signal","#9fefff",new[]{"Buffer-Overflow","Chromatic-Aberration","Clock-Sync-Drift","FPS-Drop","Frame-Rate-Drop","L3-Cache-Desync","Limb-Lag","Logic-Loop","Memory-Leak","Packet-Burst","Shadow-Leak","Texture-Smear","Thermal-Throttling","V-Sync-Tear","Vertex-Explosion","Voltage-Spike"}),
            new WallCat("mat","MATERIALS","the 64-material vault · endgame","#cfe4ff",new[]{"Adipose-Insulation","Adrenaline-Pump","Aerogel-Composite","Aether-Vapor","Anti-Hydrogen","Beryllium-Copper","Bio-Polymer-Skin","Bismuth-Telluride","Bone-Marrow-Matrix","Boron-Nitride","Calcium-Phosphate","Chitinous-Shell","Cobalt-Chrome","Crystalline-Ferrofluid","Dark-Matter-Slurry","Depleted-Uranium","Dopamine-Buffer","Entropy-Foam","Enzymatic-Plastic","Flux-Shielding","Fused-Quartz","Gallium-Core","Graphene-Mesh","Graviton-Dust","HE-Ceramic","Hafnium-Silicate","Hemoglobin-Coolant","Ionic-Plasma","Iridium-Lattice","Keratin-Reinforcement","Liquid-Crystal-Polymer","Liquid-Mercury","Magnesium-Lithium","Memory-Shape-Nitinol","Metamaterial-Glass","Mycelium-Wiring","Nanite-Resin","Neural-Fiber-Optic","Neuro-Elastic","Neutronium-Sliver","Niobium-Tin","Osmium-Plating","Palladium-Foam","Phase-Carbon","Photon-Crystal","Photosynthetic-Film","Quark-Gluon-Plasma","Reactive-Polymer","Rhodium-Mirror","Singularity-Shard","Solenoid-Copper","Super-Alloy-X","Superconducting-Yttrium","Synaptic-Gold","Synthetic-Diamond","Tachyon-Glass","Tantalum-Capacitor","Titanium-Aluminide","Tungsten-Carbide","Vantablack-Coating","Vitreous-Carbon","Void-Residue","Zero-Point-Solid","Zirconium-Dioxide"}),
            new WallCat("bio","BIOMES","the 64-biome atlas · endgame","#a8ffcf",new[]{"Abyssal-Trench","Amethyst-Grotto","Ash-Desert","Basalt-Column","Binary-Graveyard","Bioluminescent-Shelf","Brine-Pool","Buffer-Zone","Cache-Dump","Cinder-Crater","Coral-Graveyard","Corrupted-Sector","Crystal-Womb","Crystalline-Spires","Data-Ghost-Town","Deep-Scrap-Heap","Diamond-Dust-Plain","Ember-Plain","Emerald-Basin","Empty-Server-Room","Fractal-Forest","Fragmented-Sectors","Geode-Cavern","Ghost-Outpost","Glass-Canyon","Hydrothermal-Vent","Igneous-Rock","Irradiated-Tundra","Kelp-Forest-Echo","Latency-Desert","Lava-Tube","Logic-Void","Magma-Lake","Methane-Ice-Flow","Mirror-Lake","Obsidian-Flow","Obsidian-Plateau","Obsidian-Shore","Oceanic-Rift","Packet-Loss-Plain","Ping-Spike-Valley","Pressure-Ridge","Prism-Desert","Pumice-Field","Pyroclastic-Flow","Quartz-Valley","Refractive-Peak","Ruby-Mountain","Salt-Flat-Void","Sapphire-Crag","Signal-Lost-Zone","Silica-Storm","Slag-Heap","Soot-Canopy","Static-Mist","Sulfur-Coast","Sulfur-Spring","Sulfuric-Vent","Sunless-Sea","System-Error-Wilds","Thermal-Plume","Thermal-Spring","Tidal-Null-Zone","Volcanic-Rift"})
        };

        /// <summary>
        /// Built on the first Of call from Cats and keyed ordinally by K; a repeated K would keep
        /// the last category.
        /// </summary>
        static Dictionary<string, WallCat> _by;

        /// <summary>
        /// Grade names; LOST comes only from GradeOf, for a slot with no holder.
        /// </summary>
        public const string Relic = "RELIC", Gold = "GOLD", Silver = "SILVER", Bronze = "BRONZE", Lost = "LOST";

        public static WallCat Of(string k)
        {
            if (_by == null)
            {
                var b = new Dictionary<string, WallCat>(StringComparer.Ordinal);
                foreach (var cat in Cats) b[cat.K] = cat;
                _by = b;
            }
            // A null or unknown key yields null rather than throwing.
            return k != null && _by.TryGetValue(k, out var c) ? c : null;
        }

        public static string SlotKey(WallCat c, string v) => c.K + ":" + v;
        public static WallCat CatOf(string key)
        {
            // Splits at the first colon. A missing colon, or one at position 0, gives null, so
            // "form:Bipedal" resolves to FORMS but ":Bipedal" does not.
            var i = key != null ? key.IndexOf(':') : -1;
            return i > 0 ? Of(key.Substring(0, i)) : null;
        }
        public static string ValueOf(string key)
        {
            var i = key != null ? key.IndexOf(':') : -1;
            // Uses the same split as CatOf, returning an empty string where CatOf returns null.
            return i > 0 ? key.Substring(i + 1) : "";
        }
        public static bool IsSlotKey(string key)
        {
            var c = CatOf(key);
            // Both parts must match exactly: "rar:Rare" is a slot key and "rar:rare" is not,
            // because string equality here is ordinal.
            return c != null && Array.IndexOf(c.List, ValueOf(key)) >= 0;
        }
        public static string Label(string key)
        {
            var c = CatOf(key);
            // For example, "rar:Rare" gives "RARITIES - Rare"; an unknown key comes back as given,
            // and null as an empty string.
            return c != null ? c.N + " - " + ValueOf(key) : key ?? "";
        }
        public static IEnumerable<string> AllKeys()
        {
            foreach (var c in Cats) foreach (var v in c.List) yield return SlotKey(c, v);
        }

        /// <summary>
        /// Lowercase substrings, tested by Fam in the order crystal, volcanic, abyssal.
        /// </summary>
        static readonly string[] CRYSTAL = {"cryst","geode","fractal","prism","quartz","glass","sapphire","emerald","ruby","diamond","amethyst","mirror","spire","silica","refract"};
        static readonly string[] VOLCANIC = {"volcan","magma","lava","ash","basalt","ember","cinder","sulfur","pyro","slag","soot","pumice","igneous","obsidian-flow","thermal"};
        static readonly string[] ABYSSAL  = {"abyss","trench","sea","ocean","coral","brine","kelp","tidal","vent","pressure","plume","scrap","methane","salt"};
        static bool Any(string n, string[] parts) { foreach (var p in parts) if (n.IndexOf(p, StringComparison.Ordinal) >= 0) return true; return false; }
        public static string Fam(string biome)
        {
            // The first family with a matching substring wins. So "Thermal-Plume" is VOLCANIC
            // through "thermal", although "plume" is in the abyssal list. Null or unmatched names
            // fall back to DIGITAL.
            var n = (biome ?? "").ToLowerInvariant();
            if (Any(n, CRYSTAL)) return "CRYSTAL";
            if (Any(n, VOLCANIC)) return "VOLCANIC";
            if (Any(n, ABYSSAL)) return "ABYSSAL";
            return "DIGITAL";
        }

        // The five per-move elements are collected as Basic/Heavy/Tactical/Ultimate/Guard, deduping
        // into the list before the final trim to the category's values.
        public static List<string> ValuesOf(WallCat c, Entity e)
        {
            // Gathers candidate strings first, then keeps only those present in the category's
            // list, so nulls and unlisted values drop out and the result may be empty.
            var raw = new List<string>(6);
            if (c == null || e == null) return raw;
            switch (c.K)
            {
                case "form": raw.Add(e.FormFactor); break;
                case "rar": raw.Add(e.Rarity); break;
                // The habitat is the family derived from the biome, which BiomeOf may have to
                // regenerate.
                case "hab": raw.Add(Fam(BiomeOf(e))); break;
                case "elem":
                    var m = e.Moves;
                    if (m != null)
                        foreach (var mv in new[] { m.Basic, m.Heavy, m.Tactical, m.Ultimate, m.Guard })
                            if (mv != null && !string.IsNullOrEmpty(mv.Element) && !raw.Contains(mv.Element)) raw.Add(mv.Element);
                    break;
                case "cat": raw.Add(e.Catalyst); break;
                case "per": raw.Add(e.Personality); break;
                case "task": raw.Add(e.Task != null ? e.Task.Key : null); break;
                case "cls": raw.Add(e.Classification); break;
                // Jitters are copied as given; the list filter still removes any that are not
                // known jitter values.
                case "jit": if (e.Jitters != null) raw.AddRange(e.Jitters); break;
                case "mat": raw.Add(e.Materiality); break;
                case "bio": raw.Add(BiomeOf(e)); break;
            }
            var valid = new List<string>(raw.Count);
            foreach (var v in raw) if (v != null && Array.IndexOf(c.List, v) >= 0) valid.Add(v);
            return valid;
        }

        // An entity without a biome is regenerated once from its seed key, caching by seed.
        static readonly Dictionary<string, string> _seedBiome = new Dictionary<string, string>(StringComparer.Ordinal);
        public static string BiomeOf(Entity e)
        {
            if (e == null) return null;
            // A stored biome is returned as is, and so is a missing one when there is no seed key
            // to regenerate from.
            if (!string.IsNullOrEmpty(e.Biome) || string.IsNullOrEmpty(e.SeedKey)) return e.Biome;
            string cached;
            // The cache is shared static state, so each access takes its lock, while generation
            // itself runs outside the lock.
            lock (_seedBiome) if (_seedBiome.TryGetValue(e.SeedKey, out cached)) return cached;
            string computed;
            // Any exception during generation yields null. The null is cached like a real biome,
            // so the seed is not retried until the cache is cleared.
            try { computed = Entity.GenerateComplexEntity(Entity.NormHex(e.SeedKey)).Biome; }
            catch { computed = null; }
            // Once the cache holds more than 1024 seeds, it is emptied wholesale before the new
            // entry is stored.
            lock (_seedBiome) { if (_seedBiome.Count > 1024) _seedBiome.Clear(); _seedBiome[e.SeedKey] = computed; }
            return computed;
        }

        /// <summary>
        /// Regenerates the entity from the normalised seed on every call.
        /// </summary>
        public static List<string> ValuesOf(WallCat c, string seed) => ValuesOf(c, Entity.GenerateComplexEntity(Entity.NormHex(seed)));

        public static bool Carries(string key, string seed)
        {
            var c = CatOf(key);
            // False for an unknown category or an empty seed. An unlisted value can never match,
            // because ValuesOf returns only listed values.
            return c != null && !string.IsNullOrEmpty(seed) && ValuesOf(c, seed).Contains(ValueOf(key));
        }

        public static int Gain(IDictionary<string, string> slots, string seed, WallCat only = null)
        {
            // Counts the values the seed would claim, using the same empty-holder test as Assign
            // but without writing anything. A null slots dictionary counts every value, and only
            // limits the count to one category, matched by reference against Cats.
            var e = Entity.GenerateComplexEntity(Entity.NormHex(seed));
            int g = 0;
            foreach (var c in Cats)
            {
                if (only != null && c != only) continue;
                foreach (var v in ValuesOf(c, e))
                {
                    var key = SlotKey(c, v);
                    if (slots == null || !slots.TryGetValue(key, out var h) || string.IsNullOrEmpty(h)) g++;
                }
            }
            return g;
        }

        public static List<string> Assign(IDictionary<string, string> slots, string seed)
        {
            // slots must not be null, since it is read and written in place.
            var placed = new List<string>();
            var e = Entity.GenerateComplexEntity(Entity.NormHex(seed));
            foreach (var c in Cats)
                foreach (var v in ValuesOf(c, e))
                {
                    var key = SlotKey(c, v);
                    // Insert-if-absent: a newer seed never evicts an older holder.
                    if (!slots.TryGetValue(key, out var h) || string.IsNullOrEmpty(h)) { slots[key] = seed; placed.Add(key); }
                }
            return placed; // what this seed newly claimed
        }

        // Richest first: tenure (days, ~1pt/day) + battle count (1pt/battle x 3).
        public static double Score(WallMember m, long nowMs) => (nowMs - (m.AddedAt != 0 ? m.AddedAt : nowMs)) / 86400000.0 + m.Battles * 3;

        // Whole-roster auto-fill, richest claims first.
        public static List<KeyValuePair<string, string>> AutoFill(IDictionary<string, string> slots, IList<WallMember> members, long nowMs)
        {
            var made = new List<KeyValuePair<string, string>>();
            if (members == null) return made;
            // OrderByDescending is a stable sort, so equal scores keep roster order, and because
            // Assign never evicts, higher scorers win any contested slot. For example, a member
            // added 10 days ago with 4 battles scores 10 + 12 = 22, while one with AddedAt 0
            // scores only its battles x 3.
            foreach (var m in members.OrderByDescending(x => Score(x, nowMs)))
                foreach (var key in Assign(slots, m.Seed))
                    made.Add(new KeyValuePair<string, string>(key, m.Seed));
            return made;
        }

        public static string Grade(double ageDays, int battles)
        {
            // RELIC needs both thresholds, while GOLD and SILVER need either one: 20 days with 5
            // battles is GOLD, and 2 days with 8 battles is SILVER.
            if (ageDays >= 14 && battles >= 30) return Relic;
            if (ageDays >= 7 || battles >= 20) return Gold;
            if (ageDays >= 3 || battles >= 8) return Silver;
            return Bronze;
        }

        // A slot whose holder has been released is LOST.
        public static string GradeOf(bool held, long addedAtMs, int battles, long nowMs)
            => held ? Grade((nowMs - (addedAtMs != 0 ? addedAtMs : nowMs)) / 86400000.0, battles) : Lost;
        /// <summary>
        /// Any other value, LOST included, gets the last colour.
        /// </summary>
        public static string GradeCol(string g) => g == Relic ? "#ff8ad0" : g == Gold ? "#ffd23f" : g == Silver ? "#dfe9fa" : g == Bronze ? "#c98b4e" : "#5b6b85";

        public static WallCounts Count(IDictionary<string, string> slots, Func<string, string> gradeOf)
        {
            var cn = new WallCounts();
            foreach (var c in Cats)
            {
                int d = 0;
                foreach (var v in c.List)
                {
                    // Each filled slot is graded separately, so one seed holding three slots at
                    // RELIC grade adds three to Relics.
                    if (slots != null && slots.TryGetValue(SlotKey(c, v), out var h) && !string.IsNullOrEmpty(h))
                    {
                        d++;
                        if (gradeOf != null && gradeOf(h) == Relic) cn.Relics++;
                    }
                }
                // Done and Of record the filled and total slots for each category key.
                cn.Done[c.K] = d; cn.Of[c.K] = c.List.Length;
                cn.Filled += d; cn.Total += c.List.Length;
            }
            // Pct is a whole percentage: for example, 105 of 210 filled gives 50.
            cn.Pct = cn.Total > 0 ? MarketRules.JsRound((double)cn.Filled / cn.Total * 100.0) : 0;
            return cn;
        }

        public static List<WallReward> Rewards(WallCounts cn)
        {
            var r = new List<WallReward>(RewardCount);
            foreach (var c in Cats)
            {
                int d = cn.DoneOf(c.K), s = cn.SizeOf(c.K);
                // The half reward needs d x 2 >= s: 4 of the 8 forms meets it, as do 32 of the 64
                // materials.
                r.Add(new WallReward { Id = "c50:" + c.K, Name = c.N + " - 50%", Cat = c.K, Met = d * 2 >= s, Bits = 120, Focus = 1 });
                r.Add(new WallReward { Id = "c100:" + c.K, Name = c.N + " - COMPLETE", Cat = c.K, Met = d >= s, Bits = 400, Focus = 1, Overclock = 1, Plating = 1, Cos = true });
            }
            // The wall-wide rewards follow the per-category pairs and compare against the rounded
            // Pct, except the last, which uses Full.
            r.Add(new WallReward { Id = "w25", Name = "THE WALL - 25%", Met = cn.Pct >= 25, Ent = true });
            r.Add(new WallReward { Id = "w50", Name = "THE WALL - 50%", Met = cn.Pct >= 50, Bits = 600, Focus = 2, Overclock = 2, Plating = 2, Cos = true });
            r.Add(new WallReward { Id = "w75", Name = "THE WALL - 75%", Met = cn.Pct >= 75, Ent = true });
            r.Add(new WallReward { Id = "w100", Name = "THE WALL - 100% - VAULT WARDEN", Met = cn.Full, Bits = 1500, Ent = true, Cos = true });
            return r;
        }

        // The fixed id order, built once from an empty count.
        static List<string> _ids;
        public static IList<string> RewardIds
        {
            get
            {
                if (_ids == null)
                {
                    var l = new List<string>();
                    // The ids do not depend on the counts, so an empty WallCounts is enough to
                    // produce them in reward order.
                    foreach (var r in Rewards(new WallCounts())) l.Add(r.Id);
                    _ids = l;
                }
                return _ids;
            }
        }
        public static bool IsRewardId(string id) => id != null && RewardIds.Contains(id);
        public static WallReward RewardOf(WallCounts cn, string id)
        {
            // Rebuilds the full list and scans it; an unknown id gives null.
            foreach (var r in Rewards(cn)) if (r.Id == id) return r;
            return null;
        }

        /// <summary>
        /// Each relic adds 2%, capped at +50% from 25 relics.
        /// </summary>
        public static double Multiplier(int relics) => 1 + Math.Min(0.5, relics * 0.02);
        /// <summary>
        /// For example, 400 bits with 10 relics pays 400 x 1.2 = 480; zero or negative bits pay
        /// nothing.
        /// </summary>
        public static int PaidBits(int bits, int relics) => bits <= 0 ? 0 : MarketRules.JsRound(bits * Multiplier(relics));

        /// <summary>
        /// Per-reward, per-soul seed, so the same reward yields the same result for a given soul.
        /// </summary>
        /// <summary>The wardrobe piece a COMPLETE reward unlocks: a grantable piece picked by the
        /// reward id's hash, the same piece for a reward every time.</summary>
        public static string PieceOf(string id)
        {
            // The pool ignores ownership, so the index depends only on the id's hash and the
            // number of grantable pieces. Adding or removing grantable catalogue pieces can change
            // which piece an id maps to.
            var pool = PieceGrants.Pool(null);
            return pool.Count == 0 ? null : pool[(int)(Cosmetics.CosHash("WALL|" + id) % (uint)pool.Count)].Id;
        }

        /// <summary>The reward buddy's seed: bound to the reward and the relics held when it was claimed.</summary>
        public static string SeedOf(string id, int relics) => MarketRules.Sha("ARCHIVE_VAULT|" + id + "|" + relics);

        /// <summary>
        /// Same prefix and layout as SeedOf, with the soul string in place of the relic count.
        /// </summary>
        public static string RewardSeed(string id, string soul) => MarketRules.Sha("ARCHIVE_VAULT|" + id + "|" + soul);

        public static bool AnyFilled(IDictionary<string, string> slots)
        {
            // Returns at the first non-empty holder; a null dictionary counts as empty.
            if (slots != null) foreach (var kv in slots) if (!string.IsNullOrEmpty(kv.Value)) return true;
            return false;
        }
        public static bool HasRelic(IDictionary<string, string> slots, Func<string, string> gradeOf)
        {
            // Needs both a dictionary and a grade function; with either one null the result is
            // false.
            if (slots != null && gradeOf != null) foreach (var kv in slots) if (!string.IsNullOrEmpty(kv.Value) && gradeOf(kv.Value) == Relic) return true;
            return false;
        }

        public static bool Minimalist(IDictionary<string, string> slots)
        {
            if (slots == null) return false;
            foreach (var c in Cats)
            {
                var vals = new HashSet<string>(StringComparer.Ordinal);
                int filled = 0;
                for (int i = 0; i < c.List.Length; i++)
                {
                    if (slots.TryGetValue(SlotKey(c, c.List[i]), out var h) && !string.IsNullOrEmpty(h)) { filled++; vals.Add(h); }
                }
                int size = c.List.Length;
                // When a category is full, the distinct holders cannot exceed the filled count, so
                // the deciding test is the cap of ceil(60%) of its size. That allows at most 3
                // seeds for the 4 habitats, 5 for the 8 forms and 39 for the 64 materials. The
                // first category that passes returns true.
                if (filled == size && vals.Count <= size && vals.Count < filled + 1 && vals.Count <= Math.Ceiling(size * 0.6)) return true;
            }
            return false;
        }

        public static bool OneOfEach(IDictionary<string, string> slots)
        {
            if (slots == null) return false;
            foreach (var c in Cats)
            {
                var vc = new Dictionary<string, int>(StringComparer.Ordinal);
                int filled = 0;
                foreach (var v in c.List)
                {
                    if (slots.TryGetValue(SlotKey(c, v), out var h) && !string.IsNullOrEmpty(h))
                    {
                        filled++;
                        vc.TryGetValue(h, out var n); vc[h] = n + 1;
                    }
                }
                // True when some category is full and each of its slots has a different holder
                // seed, for example all four personalities held by four distinct seeds.
                if (filled == c.List.Length && vc.Values.All(n => n == 1)) return true;
            }
            return false;
        }
    }
}
