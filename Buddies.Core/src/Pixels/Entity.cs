/*
 * Turns a seed key into a fully populated Entity. NormHex forces the key to 64 lowercase hex
 * digits, and GenerateComplexEntity reads fixed digit ranges named by the offset constants,
 * turning each one into a table index or a number, so the result depends only on the key and the
 * lookup tables. DerivePersonality and DeriveVoice each read single digits and are reused by
 * GenerateComplexEntity. BattleCopy gives a fight its own Stats and Moves, while FormatEntityName
 * and Shade only build display strings.
 */
using System;
using System.Text;

namespace Buddies.Core.Pixels
{
    /// <summary>
    /// Full-fidelity entity with Moves sub-struct and VisualSummary.
    /// Mirrors GenerateComplexEntity and the Entity Generation Methodology.
    /// </summary>
    public sealed class Entity
    {
        // ── Named hex offsets (verbatim from methodology) ──
        public const int HUE1_HP_0 = 0, HUE1_HP_1 = 2;
        /// <summary>
        /// Each _0/_1 pair is a half-open range passed to Sl, so STATS_0..STATS_1 covers digits 2
        /// to 11, which are five two-digit stats.
        /// </summary>
        public const int STATS_0 = 2, STATS_1 = 12;
        public const int ULTIMATE_0 = 12, ULTIMATE_1 = 16;
        public const int MATERIAL_0 = 16, MATERIAL_1 = 18;
        public const int HUE2_0 = 18, HUE2_1 = 20;
        public const int FORM_CRIT_RES_CAT_0 = 20, FORM_CRIT_RES_CAT_1 = 24;
        public const int ARSENAL_0 = 24, ARSENAL_1 = 30;
        /// <summary>
        /// JITTER_A and JITTER_B are single digit positions, read one character each rather than as
        /// a range.
        /// </summary>
        public const int JITTER_A = 30, JITTER_B = 31;
        public const int ELEMENTS_0 = 32, ELEMENTS_1 = 40;
        public const int S_HUE_IDX_0 = 40, S_HUE_IDX_1 = 44;
        public const int A_HUE_IDX_0 = 44, A_HUE_IDX_1 = 48;
        /// <summary>
        /// Single positions like this one and TASK are read as one nibble (0–15) by Nib, then
        /// reduced modulo the size of their table.
        /// </summary>
        public const int PERSONALITY = 49;
        public const int VOICE_REGISTER = 51, VOICE_CADENCE = 52, VOICE_EMPHASIS = 53, VOICE_OPENER = 54, VOICE_SIGNATURE = 55;
        public const int TASK = 61;
        public const int BIOME_0 = 62, BIOME_1 = 64;

        public string Name;
        public string Classification;
        public string Rarity;        // Common/Uncommon/Rare/Apex/Transcendent
        public string FormFactor;
        public Hue PrimaryHue;
        public Hue SecondaryHue;
        public Hue AccentHue;
        public string Materiality;
        public string Biome;
        public string Catalyst;
        public CombatNames Combat;
        public Stats Stats;
        public Moves Moves;
        public Affinities Affinities;
        /// <summary>
        /// Holds two entries, taken from digits 30 and 31.
        /// </summary>
        public string[] Jitters;
        public TaskInfo Task;
        public string Personality;
        public Voice Voice;
        public string OriginFragment;
        public string VisualSummary;
        /// <summary>
        /// Keeps the key exactly as it was passed in, not the normalised form.
        /// </summary>
        public string SeedKey;
        /// <summary>
        /// GenerateComplexEntity does not set this field, so it stays null on a fresh entity.
        /// </summary>
        public EvoWar Evo;

        /// <summary>
        /// Battle-safe copy: new Stats and Moves objects (with copied moves) so mutating
        /// them never touches the seed-derived entity. All other references stay shared.
        /// </summary>
        public Entity BattleCopy()
        {
            // MemberwiseClone is a shallow copy, so every field not replaced below still points at
            // the source entity's objects.
            var c = (Entity)MemberwiseClone();
            c.Stats = new Stats
            {
                Hp = Stats.Hp, Atk = Stats.Atk, Def = Stats.Def,
                Spd = Stats.Spd, Int = Stats.Int, Spr = Stats.Spr,
                CritMultiplier = Stats.CritMultiplier, Resilience = Stats.Resilience
            };
            // Both Stats and Moves must be non-null on the source; only the move slots themselves
            // may be null.
            var m = Moves;
            c.Moves = new Moves
            {
                Basic = CopyMove(m.Basic), Heavy = CopyMove(m.Heavy), Tactical = CopyMove(m.Tactical),
                Passive = m.Passive, Ultimate = CopyMove(m.Ultimate), Guard = CopyMove(m.Guard)
            };
            return c;
        }

        private static Move CopyMove(Move m)
        {
            // A null slot stays null, so a partly filled Moves copies without throwing.
            return m == null ? null : new Move
            {
                Name = m.Name, Element = m.Element, Description = m.Description,
                Power = m.Power, Accuracy = m.Accuracy, Energy = m.Energy
            };
        }

        /// <summary>
        /// Hex-string SeedKey normalizer: lowercase, pad/truncate to 64 chars, non-hex → 0.
        /// </summary>
        public static string NormHex(string key)
        {
            // Example: "ABz" becomes "ab0" followed by 61 '0' padding characters, and a key longer
            // than 64 characters keeps only its first 64.
            string k = (key ?? "").ToLowerInvariant();
            var sb = new StringBuilder(64);
            for (int i = 0; i < k.Length && sb.Length < 64; i++)
            {
                char c = k[i];
                sb.Append((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') ? c : '0');
            }
            while (sb.Length < 64) sb.Append('0');
            return sb.ToString();
        }

        /// <summary>
        /// After NormHex every character is a hex digit, so this returns 0–15 here; an index past
        /// the string's end throws.
        /// </summary>
        private static int Nib(string hex, int i) { return JsMath.HexNibble(hex[i]); }
        /// <summary>
        /// The end index b is exclusive, matching the offset pairs.
        /// </summary>
        private static string Sl(string hex, int a, int b) { return hex.Substring(a, b - a); }

        /// <summary>SeedKey-only personality. Returns bare string.</summary>
        public static string DerivePersonality(string seedKey)
        {
            // Normalising here lets callers pass a raw key, and re-normalising an already
            // normalised key leaves it unchanged.
            string hex = NormHex(seedKey);
            int nib = Nib(hex, PERSONALITY);
            return Tables.PERSONALITY_TABLE[nib % Tables.PERSONALITY_TABLE.Length];
        }

        /// <summary>SeedKey-only voice.</summary>
        public static Voice DeriveVoice(string seedKey)
        {
            string hex = NormHex(seedKey);
            var v = new Voice();
            v.Register = Tables.VOICE_REGISTER_TABLE[Nib(hex, VOICE_REGISTER) % Tables.VOICE_REGISTER_TABLE.Length];
            v.Cadence = Tables.VOICE_CADENCE_TABLE[Nib(hex, VOICE_CADENCE) % Tables.VOICE_CADENCE_TABLE.Length];
            v.Emphasis = Tables.VOICE_EMPHASIS_TABLE[Nib(hex, VOICE_EMPHASIS) % Tables.VOICE_EMPHASIS_TABLE.Length];
            v.Opener = Tables.VOICE_OPENER_TABLE[Nib(hex, VOICE_OPENER) % Tables.VOICE_OPENER_TABLE.Length];
            // The index is kept next to the chosen text, so callers can refer to the signature by
            // position.
            v.SignatureIdx = Nib(hex, VOICE_SIGNATURE) % Tables.VOICE_SIGNATURE_TABLE.Length;
            v.Signature = Tables.VOICE_SIGNATURE_TABLE[v.SignatureIdx];
            return v;
        }

        /// <summary>
        /// Full GenerateComplexEntity. Deterministic over the SeedKey.
        /// Hex slices transcribe the script offsets verbatim.
        /// </summary>
        public static Entity GenerateComplexEntity(string key)
        {
            string hex = NormHex(key);
            var families = Tables.HUE_FAMILIES;
            var tasks = Tables.TASKS;

            // ── Offsets 0–2: primary hue + HP ──
            int p_val = JsMath.HexInt(Sl(hex, HUE1_HP_0, HUE1_HP_1));
            // p_val is 0–255 and drives three things: the primary hue family, HP, and later the
            // rarity and classification sums.
            int p_idx = p_val % families.Length;
            // Example: digits "3c" give 60 HP, while "05" gives 5, which is raised to the floor of
            // 10, so HP is always 10–255.
            int hp = Math.Max(10, p_val);

            // ── Offsets 2–12: stats ──
            string statsHex = Sl(hex, STATS_0, STATS_1);
            // Each stat is one two-digit pair in order (atk, def, spd, int, spr) with the same
            // floor of 10.
            int atk = Math.Max(10, JsMath.HexInt(statsHex.Substring(0, 2)));
            int def = Math.Max(10, JsMath.HexInt(statsHex.Substring(2, 2)));
            int spd = Math.Max(10, JsMath.HexInt(statsHex.Substring(4, 2)));
            int it = Math.Max(10, JsMath.HexInt(statsHex.Substring(6, 2)));
            int spr = Math.Max(10, JsMath.HexInt(statsHex.Substring(8, 2)));

            // ── Offsets 12–16: ultimate move ──
            int ult_idx = JsMath.HexInt(Sl(hex, ULTIMATE_0, ULTIMATE_1)) % Tables.ARSENAL_ULTIMATE.Length;
            MoveDef ultimate = Tables.ARSENAL_ULTIMATE[ult_idx];

            // ── Offsets 16–18: materiality ──
            string mat_key = Sl(hex, MATERIAL_0, MATERIAL_1).ToUpperInvariant();
            int mat_fb = JsMath.HexInt(mat_key);
            string materiality = Tables.MATERIALS_GEN2.GetOrFallback(mat_key, mat_fb);

            // ── Offsets 18–20: secondary hue ──
            int s_val = JsMath.HexInt(Sl(hex, HUE2_0, HUE2_1));
            int s_idx = s_val % families.Length;

            // ── Offsets 20–24: form factor, crit/res, catalyst ──
            string fc = Sl(hex, FORM_CRIT_RES_CAT_0, FORM_CRIT_RES_CAT_1);
            // Digits 20–21 pick the form factor. Digit 22 sets crit and digit 23 sets resilience,
            // and both together (22–23) also pick the catalyst, so the catalyst follows the crit
            // and resilience rolls.
            int fc_val = JsMath.HexInt(fc.Substring(0, 2)) % Tables.FORM_FACTORS_GEN2.Length;
            int crit_val = JsMath.HexInt(fc.Substring(2, 1));
            int res_val = JsMath.HexInt(fc.Substring(3, 1));
            int cat_val = JsMath.HexInt(fc.Substring(2, 2)) % Tables.CATALYSTS_GEN2.Length;

            string form = Tables.FORM_FACTORS_GEN2[fc_val];
            string catalyst = Tables.CATALYSTS_GEN2[cat_val];

            // ── Rarity and classification from hue/material sums ──
            int rar_idx = (p_val + s_val + mat_fb) % Tables.RARITIES_GEN2.Length;
            string rarity = Tables.RARITIES_GEN2[rar_idx];
            string cc_idx = Tables.CLASSIFICATIONS_GEN2[(p_val + mat_fb) % Tables.CLASSIFICATIONS_GEN2.Length];

            // Rarity labels map to a tier multiplier, and any label not listed here counts as 1.0.
            double tier_idx = rarity == "Transcendent" ? 2.5 : rarity == "Apex" ? 1.8 : rarity == "Rare" ? 1.4 : rarity == "Uncommon" ? 1.1 : 1.0;

            // Example: a crit digit of 8 at Rare (1.4) gives 1.2 + 0.5 × 1.4 = 1.9, rounded
            // half-up to two decimals.
            double critMult = JsMath.ToFixed2(1.2 + (crit_val / 16.0) * tier_idx);
            // Example: a resilience digit of 12 at Apex gives 0.75 × 100 × 0.9 = 67.5, floored to
            // 67. At Transcendent, digit 15 reaches 117.19, which is capped at 95.
            int resilience = Math.Min(95, JsMath.FloorInt((res_val / 16.0) * 100.0 * (tier_idx / 2.0)));

            // ── Offsets 24–30: combat names ──
            string arsenalHex = Sl(hex, ARSENAL_0, ARSENAL_1);
            // Each move slot reads its own nibble (0–4) of the arsenal digits; nibbles 4 and 5
            // together also set the ultimate's power further down.
            MoveDef basic = Tables.ARSENAL_BASIC[Nib(arsenalHex, 0) % Tables.ARSENAL_BASIC.Length];
            MoveDef heavy = Tables.ARSENAL_HEAVY[Nib(arsenalHex, 1) % Tables.ARSENAL_HEAVY.Length];
            MoveDef tactical = Tables.ARSENAL_TACTICAL[Nib(arsenalHex, 2) % Tables.ARSENAL_TACTICAL.Length];
            PassiveDef passive = Tables.ARSENAL_PASSIVE[Nib(arsenalHex, 3) % Tables.ARSENAL_PASSIVE.Length];
            MoveDef guard = Tables.ARSENAL_GUARD[Nib(arsenalHex, 4) % Tables.ARSENAL_GUARD.Length];

            var combat = new CombatNames
            {
                Basic = basic.Name, Heavy = heavy.Name, Tactical = tactical.Name,
                Passive = passive.Name, Ultimate = ultimate.Name, Guard = guard.Name
            };

            // ── Offsets 30–32: behavioral jitters ──
            string jkA = hex.Substring(JITTER_A, 1).ToUpperInvariant();
            string jkB = hex.Substring(JITTER_B, 1).ToUpperInvariant();
            string jitA = Tables.JITTERS_GEN2.GetOrFallback(jkA, JsMath.HexInt(jkA));
            string jitB = Tables.JITTERS_GEN2.GetOrFallback(jkB, JsMath.HexInt(jkB));
            var jitters = new[] { jitA, jitB };

            // ── Offsets 32–40: elemental affinities ──
            string elementsHex = Sl(hex, ELEMENTS_0, ELEMENTS_1);
            var elements = Tables.ELEMENTS_GEN2;
            int e1 = JsMath.HexInt(elementsHex.Substring(0, 2)) % elements.Length;
            int e2 = JsMath.HexInt(elementsHex.Substring(2, 2)) % elements.Length;
            // The immune roll is not reduced modulo the table size; only its last decimal digit
            // matters below.
            int immuneRoll = JsMath.HexInt(elementsHex.Substring(4, 2));
            int e3 = JsMath.HexInt(elementsHex.Substring(6, 2)) % elements.Length;

            var affinities = new Affinities
            {
                Resistant = new[] { elements[e1] },
                Weak = new[] { elements[e2 == e1 ? (e2 + 1) % elements.Length : e2] },
                Immune = immuneRoll % 10 > 8 ? new[] { elements[e3] } : new string[0]
            };

            // ── Offset 61: primary task ──
            int task_ord = Nib(hex, TASK) % tasks.Length;
            var task = tasks[task_ord];

            // ── Derived facets ──
            string personality = DerivePersonality(hex);
            var voice = DeriveVoice(hex);

            // ── Offsets 62–64: biome/environment ──
            string bio_key = Sl(hex, BIOME_0, BIOME_1).ToUpperInvariant();
            int bio_fb = JsMath.HexInt(bio_key);
            string biome = Tables.BIOMES_GEN2.GetOrFallback(bio_key, bio_fb);

            // ── Color hex strings for shade() ──
            string p_hex = "#" + hex.Substring(0, 6);
            string s_hex = "#" + hex.Substring(S_HUE_IDX_0, 6);
            string a_hex = "#" + hex.Substring(A_HUE_IDX_0, 6);

            var primaryHue = new Hue { Hex = p_hex, Name = families[p_idx].Name };
            var secondaryHue = new Hue { Hex = s_hex, Name = families[s_idx].Name };
            var accentHue = new Hue
            {
                Hex = a_hex,
                Name = families[JsMath.HexInt(Sl(hex, A_HUE_IDX_0, A_HUE_IDX_1)) % families.Length].Name
            };

            // ── Name generation ──
            int[] nameOffsets = { 0, 8, 16, 24, ELEMENTS_0, S_HUE_IDX_0, A_HUE_IDX_1, 56 };
            var nameSb = new StringBuilder();
            foreach (int i in nameOffsets)
            {
                int val = Nib(hex, i);
                nameSb.Append(val >= 0 ? Tables.PHONETICS[val] : "ka");
            }
            string rawName = nameSb.ToString();
            // Only the first character is uppercased; the rest keep the table's casing.
            string entityName = char.ToUpperInvariant(rawName[0]) + rawName.Substring(1);

            // ── Synthesis log (VisualSummary) ──
            Func<string, string> rep = t =>
                t.Replace("[#mat#]", materiality)
                 .Replace("[#p_hex#]", p_hex)
                 .Replace("[#s_hex#]", s_hex)
                 .Replace("[#a_hex#]", a_hex)
                 .Replace("[#jitA#]", jitA)
                 .Replace("[#jitB#]", jitB)
                 .Replace("[#bio#]", biome);

            // A form factor with no entry, or with a null table, falls back to the shared pool.
            OrderedTable synthPool = Tables.SYNTH_POOL_BY_FORM_GEN2.TryGetValue(form, out var tbl) && tbl != null ? tbl : Tables.SYNTH_POOL_GEN2;

            Func<char, string> synthStep = c =>
            {
                // Each digit is uppercased to match the pool keys, and its parsed value is the
                // fallback.
                string k = char.ToUpperInvariant(c).ToString();
                return rep(synthPool.GetOrFallback(k, JsMath.HexInt(k)));
            };

            Func<string, char, string> logStep = (step, c) =>
            {
                // Digits 8–f choose the H variant and 0–7 the L variant; for example, 'a' (10)
                // gives H.
                bool high = JsMath.HexNibble(c) >= 8;
                var entry = Tables.LOG_TEMPLATES_GEN2[step];
                return rep(high ? entry.H : entry.L);
            };

            // Ten sentences in a fixed order: four pool lines from digits 40, 41, 44 and 45, log
            // steps keyed by digits 30, 62, 31 and 16, the ultimate's description, and a closing
            // line.
            string[] synthParts =
            {
                synthStep(hex[40]), synthStep(hex[41]),
                logStep("S3", hex[30]), synthStep(hex[44]), synthStep(hex[45]),
                logStep("S6", hex[BIOME_0]), logStep("S7", hex[JITTER_B]),
                "Ultimate Narrative: " + ultimate.Name + " - " + ultimate.Description,
                logStep("S9", hex[16]),
                "ARCHIVE_v30.0: Synthesis Parity Locked. The entity's soul has been successfully bound to the physical vessel."
            };
            string visualSummary = string.Join(" ", synthParts);

            // ── Moves ──
            Func<int, int> n = i => Nib(arsenalHex, i);

            // Resulting ranges: Basic power 40–100 and accuracy 90–100. Heavy has power 80–155,
            // accuracy 75–90 and energy 15–30. Tactical has power 60–105, accuracy 85–100 and
            // energy 10–25. The ultimate has power 150–249, and Guard is fixed at 0 power and 100
            // accuracy.
            var moves = new Moves
            {
                Basic = new Move
                {
                    Name = basic.Name, Element = basic.Element, Description = basic.Description,
                    Power = 40 + n(0) * 4, Accuracy = 90 + n(1) % 11, Energy = 0
                },
                Heavy = new Move
                {
                    Name = heavy.Name, Element = heavy.Element, Description = heavy.Description,
                    Power = 80 + n(1) * 5, Accuracy = 75 + n(2) % 16, Energy = 15 + n(3)
                },
                Tactical = new Move
                {
                    Name = tactical.Name, Element = tactical.Element, Description = tactical.Description,
                    Power = 60 + n(2) * 3, Accuracy = 85 + n(3) % 16, Energy = 10 + n(4)
                },
                Passive = new PassiveMove
                {
                    Name = passive.Name,
                    Description = passive.Description + " Grants OVERCLOCKED (+10 energy/turn)."
                },
                Ultimate = new Move
                {
                    Name = ultimate.Name, Element = ultimate.Element, Description = ultimate.Description,
                    Power = 150 + JsMath.HexInt(arsenalHex.Substring(4, 2)) % 100,
                    Accuracy = 100, Energy = 100
                },
                Guard = new Move
                {
                    Name = guard.Name, Element = "Neutral", Description = guard.Description,
                    Power = 0, Accuracy = 100, Energy = 0
                }
            };

            // ── Stats ──
            var stats = new Stats
            {
                Hp = hp, Atk = atk, Def = def, Spd = spd, Int = it, Spr = spr,
                CritMultiplier = critMult, Resilience = resilience
            };

            // SeedKey keeps the unnormalised key, while every derived facet comes from the
            // normalised hex.
            return new Entity
            {
                Name = entityName,
                Classification = cc_idx,
                Rarity = rarity,
                FormFactor = form,
                PrimaryHue = primaryHue,
                SecondaryHue = secondaryHue,
                AccentHue = accentHue,
                Materiality = materiality,
                Biome = biome,
                Catalyst = catalyst,
                Combat = combat,
                Stats = stats,
                Moves = moves,
                Affinities = affinities,
                Jitters = jitters,
                Task = task,
                Personality = personality,
                Voice = voice,
                OriginFragment = "Forged during " + catalyst + " within the " + biome + ".",
                VisualSummary = visualSummary,
                SeedKey = key
            };
        }

        /// <summary>
        /// Display-name separator: <c>-</c> when the SeedKey's first nibble is even,
        /// <c>.</c> otherwise. Renaming does NOT reseed — the SeedKey is untouched.
        /// </summary>
        public static string FormatEntityName(string name, string seedKey)
        {
            // Names of four characters or fewer come back unchanged.
            if (name.Length <= 4) return name;
            // A null key becomes the text "null", whose first character is not a hex digit.
            string hex = seedKey == null ? "null" : seedKey;
            // An empty key or a non-hex first character gives -1, which selects '.'.
            int hexVal = hex.Length > 0 ? JsMath.HexNibble(hex[0]) : -1;
            char sep = (hexVal >= 0 && hexVal % 2 == 0) ? '-' : '.';
            // Example: "Kavoru" with a key starting "4" (even) gives "Kavo-ru"; with "7" it gives
            // "Kavo.ru".
            return name.Substring(0, 4) + sep + name.Substring(4);
        }

        /// <summary>
        /// Shade factor (display-only): <c>f &gt;= 0</c> lightens toward
        /// white by f; <c>f &lt; 0</c> darkens by (1+f). Channel clamp 0–255.
        /// </summary>
        public static string Shade(string hexc, double f)
        {
            string raw = hexc.Replace("#", "");
            // A three-digit colour doubles each digit, so "abc" becomes "aabbcc".
            if (raw.Length == 3) raw = raw[0].ToString() + raw[0] + raw[1] + raw[1] + raw[2] + raw[2];
            // Short input is right-padded with zeros and long input is cut, so "12" becomes
            // "120000".
            raw = (raw + "000000").Substring(0, 6);
            int r = JsMath.HexInt(raw);
            // g, b and bl hold the first, second and third bytes of the colour.
            int g = (r >> 16) & 0xff;
            int b = (r >> 8) & 0xff;
            int bl = r & 0xff;
            if (f >= 0)
            {
                // Example: a channel of 128 with f = 0.5 gives 128 + 127 × 0.5 = 191.5, which
                // rounds half-up to 192 ("c0").
                g = JsMath.RoundInt(g + (255 - g) * f);
                b = JsMath.RoundInt(b + (255 - b) * f);
                bl = JsMath.RoundInt(bl + (255 - bl) * f);
            }
            else
            {
                // Example: f = -0.5 scales 128 to 64 ("40"); f = -1 gives black.
                double factor = 1 + f;
                g = JsMath.RoundInt(g * factor);
                b = JsMath.RoundInt(b * factor);
                bl = JsMath.RoundInt(bl * factor);
            }
            // The clamp matters when f > 1 or f < -1, which would otherwise push a channel past
            // 255 or below 0.
            Func<int, int> cl = v => Math.Max(0, Math.Min(255, v));
            return "#" + JsMath.Hex2(cl(g)) + JsMath.Hex2(cl(b)) + JsMath.Hex2(cl(bl));
        }
    }
}
