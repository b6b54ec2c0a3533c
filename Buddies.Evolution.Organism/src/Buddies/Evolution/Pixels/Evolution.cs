/*
 * Turns a hex seed key into a complete creature record and supplies the numeric helpers, seeded
 * generator and passive-ability rules that work with it. NormHex first forces any key into exactly
 * 64 lower-case hex digits. GenerateComplexEntity then reads fixed nibble ranges, named by the
 * Entity constants, and maps each one through the lookup tables into stats, moves, colours,
 * affinities and descriptive text. BattleCopy gives a battle its own Stats and Moves, so the
 * battle can change them without touching the original. During a battle, Passives.Of picks one of
 * six passives by hashing the seed, and AfterAction applies that passive to the two participants
 * of a BattleState and appends log entries.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Buddies.Evolution.Pixels
{
    /// <summary>
    /// GenerateComplexEntity fills every field except Evo, which stays null until something else
    /// assigns it.
    /// </summary>
    public sealed class Entity
    {
        public string Name;
        public string Classification;
        public string Rarity;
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
        public string[] Jitters;
        public TaskInfo Task;
        public string Personality;
        public Voice Voice;
        public string OriginFragment;
        public string VisualSummary;
        /// <summary>
        /// Holds the raw key as it was passed in, not the normalised hex. Passives.Of hashes this
        /// raw string, and FormatEntityName reads its first character.
        /// </summary>
        public string SeedKey;
        /// <summary>
        /// When Evo names a passive and the rules are Evo or later, that passive replaces the one
        /// chosen from the seed.
        /// </summary>
        public EvoWar Evo;

        // Nibble offsets of the genome fields in the normalised 64-hex seed.
        public const int HUE1_HP_0 = 0;
        /// <summary>
        /// Each _0/_1 pair is a half-open nibble range [_0, _1), as read by Sl. Neighbouring ranges
        /// share a boundary value but never a nibble.
        /// </summary>
        public const int HUE1_HP_1 = 2;
        public const int STATS_0 = 2;
        public const int STATS_1 = 12;
        public const int ULTIMATE_0 = 12;
        public const int ULTIMATE_1 = 16;
        public const int MATERIAL_0 = 16;
        public const int MATERIAL_1 = 18;
        public const int HUE2_0 = 18;
        public const int HUE2_1 = 20;
        public const int FORM_CRIT_RES_CAT_0 = 20;
        public const int FORM_CRIT_RES_CAT_1 = 24;
        public const int ARSENAL_0 = 24;
        public const int ARSENAL_1 = 30;
        public const int JITTER_A = 30;
        public const int JITTER_B = 31;
        public const int ELEMENTS_0 = 32;
        public const int ELEMENTS_1 = 40;
        public const int S_HUE_IDX_0 = 40;
        public const int S_HUE_IDX_1 = 44;
        public const int A_HUE_IDX_0 = 44;
        public const int A_HUE_IDX_1 = 48;
        /// <summary>
        /// Single-nibble positions, read with Nib. Position 48 and positions 56–60 have no
        /// constant, although the name builder reads nibbles 48 and 56.
        /// </summary>
        public const int PERSONALITY = 49;
        public const int VOICE_REGISTER = 51;
        public const int VOICE_CADENCE = 52;
        public const int VOICE_EMPHASIS = 53;
        public const int VOICE_OPENER = 54;
        public const int VOICE_SIGNATURE = 55;
        public const int TASK = 61;
        public const int BIOME_0 = 62;
        public const int BIOME_1 = 64;

        // Copy with its own stats and moves, so a battle can change them freely.
        public Entity BattleCopy()
        {
            // MemberwiseClone is shallow: every reference-typed field other than Stats and Moves
            // is still shared with the original.
            Entity copy = (Entity)MemberwiseClone();
            Stats s = Stats;
            copy.Stats = new Stats
            {
                Hp = s.Hp, Atk = s.Atk, Def = s.Def, Spd = s.Spd, Int = s.Int, Spr = s.Spr,
                CritMultiplier = s.CritMultiplier, Resilience = s.Resilience
            };
            Moves m = Moves;
            copy.Moves = new Moves
            {
                Basic = CopyMove(m.Basic), Heavy = CopyMove(m.Heavy), Tactical = CopyMove(m.Tactical),
                Passive = m.Passive, Ultimate = CopyMove(m.Ultimate), Guard = CopyMove(m.Guard)
            };
            return copy;
        }

        private static Move CopyMove(Move m)
        {
            // A missing move stays missing in the copy rather than becoming an empty move.
            if (m == null) return null;
            return new Move
            {
                Name = m.Name, Element = m.Element, Description = m.Description,
                Power = m.Power, Accuracy = m.Accuracy, Energy = m.Energy
            };
        }

        // Lower-case, non-hex characters become '0', cut or padded to 64 digits.
        public static string NormHex(string key)
        {
            // A null key is treated as empty, which gives 64 zeros.
            string lower = (key ?? "").ToLowerInvariant();
            StringBuilder sb = new StringBuilder(64);
            // Non-hex characters are replaced, not dropped, so every nibble keeps its position.
            // Input beyond 64 characters is ignored. Example: "AB-z" becomes "ab00" followed by 60
            // zeros.
            for (int i = 0; i < lower.Length && sb.Length < 64; i++)
            {
                char c = lower[i];
                sb.Append((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') ? c : '0');
            }
            while (sb.Length < 64) sb.Append('0');
            return sb.ToString();
        }

        /// <summary>
        /// Expects normalised hex, where every nibble is 0–15.
        /// </summary>
        private static int Nib(string hex, int i) => JsMath.HexNibble(hex[i]);

        private static string Sl(string hex, int start, int end) => hex.Substring(start, end - start);

        public static string DerivePersonality(string seedKey)
        {
            string hex = NormHex(seedKey);
            // NormHex leaves already-normalised hex unchanged, so GenerateComplexEntity can pass
            // its hex here safely. The modulo keeps the index inside the table.
            return Tables.PERSONALITY_TABLE[Nib(hex, PERSONALITY) % Tables.PERSONALITY_TABLE.Length];
        }

        public static Voice DeriveVoice(string seedKey)
        {
            string hex = NormHex(seedKey);
            Voice voice = new Voice();
            voice.Register = Tables.VOICE_REGISTER_TABLE[Nib(hex, VOICE_REGISTER) % Tables.VOICE_REGISTER_TABLE.Length];
            voice.Cadence = Tables.VOICE_CADENCE_TABLE[Nib(hex, VOICE_CADENCE) % Tables.VOICE_CADENCE_TABLE.Length];
            voice.Emphasis = Tables.VOICE_EMPHASIS_TABLE[Nib(hex, VOICE_EMPHASIS) % Tables.VOICE_EMPHASIS_TABLE.Length];
            voice.Opener = Tables.VOICE_OPENER_TABLE[Nib(hex, VOICE_OPENER) % Tables.VOICE_OPENER_TABLE.Length];
            // SignatureIdx is kept next to the text so callers can refer to the signature by its
            // index.
            voice.SignatureIdx = Nib(hex, VOICE_SIGNATURE) % Tables.VOICE_SIGNATURE_TABLE.Length;
            voice.Signature = Tables.VOICE_SIGNATURE_TABLE[voice.SignatureIdx];
            return voice;
        }

        public static Entity GenerateComplexEntity(string key)
        {
            string hex = NormHex(key);
            HueFamily[] hues = Tables.HUE_FAMILIES;
            TaskInfo[] tasks = Tables.TASKS;

            // hue1 (0–255, from nibbles 0–1) has three roles: it picks the primary hue name, sets
            // HP, and feeds the rarity and classification sums.
            int hue1 = JsMath.HexInt(Sl(hex, HUE1_HP_0, HUE1_HP_1));
            int primaryIdx = hue1 % hues.Length;
            // HP is at least 10. Example: "05" gives 5, which is raised to 10. The maximum is 255.
            int hp = Math.Max(10, hue1);

            // Nibbles 2–11 give five stat bytes, taken in order, and each is raised to at least
            // 10.
            string statHex = Sl(hex, STATS_0, STATS_1);
            int atk = Math.Max(10, JsMath.HexInt(statHex.Substring(0, 2)));
            int def = Math.Max(10, JsMath.HexInt(statHex.Substring(2, 2)));
            int spd = Math.Max(10, JsMath.HexInt(statHex.Substring(4, 2)));
            int intel = Math.Max(10, JsMath.HexInt(statHex.Substring(6, 2)));
            int spr = Math.Max(10, JsMath.HexInt(statHex.Substring(8, 2)));

            // Four nibbles give 0–65535, which the modulo reduces to an ultimate index.
            int ultimateIdx = JsMath.HexInt(Sl(hex, ULTIMATE_0, ULTIMATE_1)) % Tables.ARSENAL_ULTIMATE.Length;
            MoveDef ultimate = Tables.ARSENAL_ULTIMATE[ultimateIdx];

            // Material, jitter, biome and synth-pool lookups all use upper-case hex keys, with the
            // key's numeric value passed as the fallback argument.
            string matKey = Sl(hex, MATERIAL_0, MATERIAL_1).ToUpperInvariant();
            int matVal = JsMath.HexInt(matKey);
            string materiality = Tables.MATERIALS_GEN2.GetOrFallback(matKey, matVal);

            int hue2 = JsMath.HexInt(Sl(hex, HUE2_0, HUE2_1));
            int secondaryIdx = hue2 % hues.Length;

            string formHex = Sl(hex, FORM_CRIT_RES_CAT_0, FORM_CRIT_RES_CAT_1);
            int formIdx = JsMath.HexInt(formHex.Substring(0, 2)) % Tables.FORM_FACTORS_GEN2.Length;
            int critNib = JsMath.HexInt(formHex.Substring(2, 1));
            int resNib = JsMath.HexInt(formHex.Substring(3, 1));
            // The catalyst byte is made of the crit and resilience nibbles (critNib*16 + resNib),
            // so the catalyst depends on those two stats.
            int catalystIdx = JsMath.HexInt(formHex.Substring(2, 2)) % Tables.CATALYSTS_GEN2.Length;
            string formFactor = Tables.FORM_FACTORS_GEN2[formIdx];
            string catalyst = Tables.CATALYSTS_GEN2[catalystIdx];

            // Example: hue1 0x10, hue2 0x20 and matVal 0x03 sum to 51, which is then reduced
            // modulo the rarity count. Classification reuses hue1 and matVal, so it tends to vary
            // along with rarity.
            string rarity = Tables.RARITIES_GEN2[(hue1 + hue2 + matVal) % Tables.RARITIES_GEN2.Length];
            string classification = Tables.CLASSIFICATIONS_GEN2[(hue1 + matVal) % Tables.CLASSIFICATIONS_GEN2.Length];
            // The rarity is matched by exact string. Any name other than the four listed gets a
            // multiplier of 1.0.
            double rarityMult = rarity == "Transcendent" ? 2.5
                : rarity == "Apex" ? 1.8
                : rarity == "Rare" ? 1.4
                : rarity == "Uncommon" ? 1.1
                : 1.0;
            // Example: critNib 8 with Rare (1.4) gives 1.2 + 0.5*1.4 = 1.9.
            double critMultiplier = JsMath.ToFixed2(1.2 + critNib / 16.0 * rarityMult);
            // Example: resNib 12 with Apex gives 12/16*100*0.9 = 67.5, floored to 67. resNib 15
            // with Transcendent gives about 117, which is capped at 95.
            int resilience = Math.Min(95, JsMath.FloorInt(resNib / 16.0 * 100.0 * (rarityMult / 2.0)));

            // Arsenal nibbles 24–29. Each nibble picks one move and also sets numbers on other
            // moves (see the Moves block below).
            string arsenal = Sl(hex, ARSENAL_0, ARSENAL_1);
            MoveDef basic = Tables.ARSENAL_BASIC[Nib(arsenal, 0) % Tables.ARSENAL_BASIC.Length];
            MoveDef heavy = Tables.ARSENAL_HEAVY[Nib(arsenal, 1) % Tables.ARSENAL_HEAVY.Length];
            MoveDef tactical = Tables.ARSENAL_TACTICAL[Nib(arsenal, 2) % Tables.ARSENAL_TACTICAL.Length];
            PassiveDef passive = Tables.ARSENAL_PASSIVE[Nib(arsenal, 3) % Tables.ARSENAL_PASSIVE.Length];
            MoveDef guard = Tables.ARSENAL_GUARD[Nib(arsenal, 4) % Tables.ARSENAL_GUARD.Length];
            CombatNames combat = new CombatNames
            {
                Basic = basic.Name, Heavy = heavy.Name, Tactical = tactical.Name,
                Passive = passive.Name, Ultimate = ultimate.Name, Guard = guard.Name
            };

            string jitKeyA = hex.Substring(JITTER_A, 1).ToUpperInvariant();
            string jitKeyB = hex.Substring(JITTER_B, 1).ToUpperInvariant();
            string jitA = Tables.JITTERS_GEN2.GetOrFallback(jitKeyA, JsMath.HexInt(jitKeyA));
            string jitB = Tables.JITTERS_GEN2.GetOrFallback(jitKeyB, JsMath.HexInt(jitKeyB));
            string[] jitters = new string[] { jitA, jitB };

            string elemHex = Sl(hex, ELEMENTS_0, ELEMENTS_1);
            string[] elements = Tables.ELEMENTS_GEN2;
            int resistIdx = JsMath.HexInt(elemHex.Substring(0, 2)) % elements.Length;
            int weakIdx = JsMath.HexInt(elemHex.Substring(2, 2)) % elements.Length;
            int immuneRoll = JsMath.HexInt(elemHex.Substring(4, 2));
            int immuneIdx = JsMath.HexInt(elemHex.Substring(6, 2)) % elements.Length;
            Affinities affinities = new Affinities
            {
                Resistant = new string[] { elements[resistIdx] },
                Weak = new string[] { elements[weakIdx == resistIdx ? (weakIdx + 1) % elements.Length : weakIdx] },
                Immune = immuneRoll % 10 > 8 ? new string[] { elements[immuneIdx] } : new string[0]
            };

            TaskInfo task = tasks[Nib(hex, TASK) % tasks.Length];
            string personality = DerivePersonality(hex);
            Voice voice = DeriveVoice(hex);

            string biomeKey = Sl(hex, BIOME_0, BIOME_1).ToUpperInvariant();
            string biome = Tables.BIOMES_GEN2.GetOrFallback(biomeKey, JsMath.HexInt(biomeKey));

            // The displayed colours are raw seed slices. The primary colour spans nibbles 0–5,
            // overlapping HP, Atk and Def. The secondary spans 40–45 and the accent spans 44–49,
            // so they share 44–45. The hue names come from separate index values, not from these
            // colours.
            string pHex = "#" + hex.Substring(0, 6);
            string sHex = "#" + hex.Substring(S_HUE_IDX_0, 6);
            string aHex = "#" + hex.Substring(A_HUE_IDX_0, 6);
            Hue primaryHue = new Hue { Hex = pHex, Name = hues[primaryIdx].Name };
            Hue secondaryHue = new Hue { Hex = sHex, Name = hues[secondaryIdx].Name };
            Hue accentHue = new Hue
            {
                Hex = aHex,
                Name = hues[JsMath.HexInt(Sl(hex, A_HUE_IDX_0, A_HUE_IDX_1)) % hues.Length].Name
            };

            // Nibbles 0, 8, …, 56 each pick one syllable. PHONETICS is indexed directly by a 0–15
            // nibble, so it needs at least 16 entries.
            int[] nameOffsets = new int[] { 0, 8, 16, 24, 32, 40, 48, 56 };
            StringBuilder rawName = new StringBuilder(16);
            foreach (int offset in nameOffsets)
            {
                int n = Nib(hex, offset);
                rawName.Append(n >= 0 ? Tables.PHONETICS[n] : "ka");
            }
            string lowerName = rawName.ToString();
            string name = char.ToUpperInvariant(lowerName[0]).ToString() + lowerName.Substring(1);

            // Replaces each placeholder token with this entity's values. Both the synth-pool texts
            // and the log templates go through it.
            Func<string, string> fill = t => t
                .Replace("[#mat#]", materiality)
                .Replace("[#p_hex#]", pHex)
                .Replace("[#s_hex#]", sHex)
                .Replace("[#a_hex#]", aHex)
                .Replace("[#jitA#]", jitA)
                .Replace("[#jitB#]", jitB)
                .Replace("[#bio#]", biome);

            OrderedTable formPool;
            // A form-specific pool is used when one exists; otherwise the general pool is used.
            Tables.SYNTH_POOL_BY_FORM_GEN2.TryGetValue(formFactor, out formPool);
            OrderedTable synthPool = formPool ?? Tables.SYNTH_POOL_GEN2;

            Func<char, string> synth = c =>
            {
                string k = char.ToUpperInvariant(c).ToString();
                return fill(synthPool.GetOrFallback(k, JsMath.HexInt(k)));
            };
            Func<string, char, string> logLine = (step, c) =>
            {
                // A nibble of 8 or more picks the H template, lower nibbles pick L. Example: '9'
                // gives H and '3' gives L.
                bool high = JsMath.HexNibble(c) >= 8;
                LogTemplate template = Tables.LOG_TEMPLATES_GEN2[step];
                return fill(high ? template.H : template.L);
            };

            // The sentences always appear in this order. The synth sentences reuse nibbles 40, 41,
            // 44 and 45, which also feed the secondary and accent colours.
            string[] summaryLines = new string[]
            {
                synth(hex[40]),
                synth(hex[41]),
                logLine("S3", hex[JITTER_A]),
                synth(hex[44]),
                synth(hex[45]),
                logLine("S6", hex[BIOME_0]),
                logLine("S7", hex[JITTER_B]),
                "Ultimate Narrative: " + ultimate.Name + " - " + ultimate.Description,
                logLine("S9", hex[MATERIAL_0]),
                "ARCHIVE_v30.0: Synthesis Parity Locked. The entity's soul has been successfully bound to the physical vessel."
            };
            string visualSummary = string.Join(" ", summaryLines);

            Func<int, int> arsenalNib = i => Nib(arsenal, i);

            Entity entity = new Entity();
            entity.Name = name;
            entity.Classification = classification;
            entity.Rarity = rarity;
            entity.FormFactor = formFactor;
            entity.PrimaryHue = primaryHue;
            entity.SecondaryHue = secondaryHue;
            entity.AccentHue = accentHue;
            entity.Materiality = materiality;
            entity.Biome = biome;
            entity.Catalyst = catalyst;
            entity.Combat = combat;
            entity.Stats = new Stats
            {
                Hp = hp, Atk = atk, Def = def, Spd = spd, Int = intel, Spr = spr,
                CritMultiplier = critMultiplier, Resilience = resilience
            };
            // Example with arsenal "3a7c21": Basic power 40+3*4 = 52 and accuracy 90+10%11 = 100.
            // Heavy power 80+10*5 = 130, accuracy 75+7 = 82, energy 15+12 = 27. Tactical power
            // 60+7*3 = 81, accuracy 85+12 = 97, energy 10+2 = 12. Ultimate uses byte "21" = 33,
            // giving power 183.
            entity.Moves = new Moves
            {
                Basic = new Move
                {
                    Name = basic.Name, Element = basic.Element, Description = basic.Description,
                    Power = 40 + arsenalNib(0) * 4, Accuracy = 90 + arsenalNib(1) % 11, Energy = 0
                },
                Heavy = new Move
                {
                    Name = heavy.Name, Element = heavy.Element, Description = heavy.Description,
                    Power = 80 + arsenalNib(1) * 5, Accuracy = 75 + arsenalNib(2) % 16, Energy = 15 + arsenalNib(3)
                },
                Tactical = new Move
                {
                    Name = tactical.Name, Element = tactical.Element, Description = tactical.Description,
                    Power = 60 + arsenalNib(2) * 3, Accuracy = 85 + arsenalNib(3) % 16, Energy = 10 + arsenalNib(4)
                },
                Passive = new PassiveMove
                {
                    Name = passive.Name,
                    Description = passive.Description + " Grants OVERCLOCKED (+10 energy/turn)."
                },
                Ultimate = new Move
                {
                    Name = ultimate.Name, Element = ultimate.Element, Description = ultimate.Description,
                    Power = 150 + JsMath.HexInt(arsenal.Substring(4, 2)) % 100, Accuracy = 100, Energy = 100
                },
                Guard = new Move
                {
                    Name = guard.Name, Element = "Neutral", Description = guard.Description,
                    Power = 0, Accuracy = 100, Energy = 0
                }
            };
            entity.Affinities = affinities;
            entity.Jitters = jitters;
            entity.Task = task;
            entity.Personality = personality;
            entity.Voice = voice;
            entity.OriginFragment = "Forged during " + catalyst + " within the " + biome + ".";
            entity.VisualSummary = visualSummary;
            entity.SeedKey = key;
            return entity;
        }

        // Splits names longer than 4 characters after the 4th with '-' or '.',
        // depending on the parity of the seed's first nibble.
        public static string FormatEntityName(string name, string seedKey)
        {
            // Names of four characters or fewer are returned unchanged.
            if (name.Length <= 4) return name;
            string seed = seedKey ?? "null";
            // A null seed becomes "null", whose 'n' is not hex. That gives -1, and so '.', the
            // same result as an empty seed. Example: name "Kazuro" with a seed starting '4' gives
            // "Kazu-ro"; with a seed starting '7' it gives "Kazu.ro".
            int first = seed.Length > 0 ? JsMath.HexNibble(seed[0]) : -1;
            char sep = first >= 0 && first % 2 == 0 ? '-' : '.';
            return name.Substring(0, 4) + sep.ToString() + name.Substring(4);
        }

        // Lightens (f >= 0) toward white or darkens (f < 0) toward black.
        public static string Shade(string hexc, double f)
        {
            string h = hexc.Replace("#", "");
            // Three-digit shorthand is expanded by doubling each digit: "f0a" becomes "ff00aa".
            if (h.Length == 3)
            {
                h = string.Concat(new string[]
                {
                    h[0].ToString(), h[0].ToString(), h[1].ToString(),
                    h[1].ToString(), h[2].ToString(), h[2].ToString()
                });
            }
            // Padded or cut to six digits. HexInt stops at the first non-hex character, so
            // "12zz56" reads as 0x12 and ends up in blue only.
            h = (h + "000000").Substring(0, 6);
            int rgb = JsMath.HexInt(h);
            int r = (rgb >> 16) & 0xFF;
            int g = (rgb >> 8) & 0xFF;
            int b = rgb & 0xFF;
            if (f >= 0)
            {
                // Moves each channel toward 255 by the fraction f. Example: r = 100 with f = 0.5
                // gives 177.5, which rounds up to 178.
                r = JsMath.RoundInt(r + (255 - r) * f);
                g = JsMath.RoundInt(g + (255 - g) * f);
                b = JsMath.RoundInt(b + (255 - b) * f);
            }
            else
            {
                // Scales each channel toward 0. Example: f = -0.25 turns 200 into 150. Values of f
                // below -1 or above 1 go out of range and are clamped below.
                double k = 1.0 + f;
                r = JsMath.RoundInt(r * k);
                g = JsMath.RoundInt(g * k);
                b = JsMath.RoundInt(b * k);
            }
            Func<int, int> clamp = v => Math.Max(0, Math.Min(255, v));
            return "#" + JsMath.Hex2(clamp(r)) + JsMath.Hex2(clamp(g)) + JsMath.Hex2(clamp(b));
        }
    }

    // ---------------------------------------------------------------
    // JavaScript-style numeric helpers.
    // ---------------------------------------------------------------

    public static class JsMath
    {
        // Int32 multiply semantics: the low 32 bits of the product.
        public static int Imul(int a, int b) => unchecked(a * b);
        /// <summary>
        /// Same wrap-around multiply for unsigned values. Mulberry32 uses this overload.
        /// </summary>
        public static uint Imul(uint a, uint b) => unchecked(a * b);

        // ToInt32 of an IEEE double: truncate toward zero, reduce modulo 2^32.
        public static int ToInt32(double x)
        {
            // Example: 4294967297.7 truncates to 4294967297, whose low 32 bits are 1. -1.5 becomes
            // -1.
            double t = Math.Truncate(x);
            long l = (long)t;
            return unchecked((int)l);
        }

        /// <summary>
        /// Reinterprets the signed result, so -1 becomes 4294967295.
        /// </summary>
        public static uint ToUint32(double x) => unchecked((uint)ToInt32(x));

        // JS Math.round: ties toward +Infinity.
        public static double Round(double x)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return x;
            double f = Math.Floor(x);
            // Ties go up, even for negative numbers: 2.5 gives 3 and -2.5 gives -2.
            return (x - f) >= 0.5 ? f + 1.0 : f;
        }

        public static int RoundInt(double x) => (int)Round(x);
        /// <summary>
        /// Floors toward negative infinity: -0.5 gives -1.
        /// </summary>
        public static int FloorInt(double x) => (int)Math.Floor(x);

        // JS toFixed(2): round half away from zero on the exact binary value.
        public static double ToFixed2(double x) => ToFixed(x, 2);

        /// <summary>
        /// Works on the exact binary value of x, not its decimal spelling. For example 1.005 is
        /// stored slightly below 1.005, so ToFixed(1.005, 2) gives 1.00, not 1.01.
        /// </summary>
        public static double ToFixed(double x, int digits)
        {
            if (double.IsNaN(x) || double.IsInfinity(x)) return x;
            if (x == 0.0) return 0.0;

            bool neg = x < 0;
            ulong bits = (ulong)BitConverter.DoubleToInt64Bits(Math.Abs(x));
            int e = (int)((bits >> 52) & 0x7FF);
            ulong m = bits & 0xFFFFFFFFFFFFFUL;
            // Subnormals (e = 0) use exponent 1 without the implicit bit. Normal numbers add the
            // hidden leading 1.
            if (e == 0) e = 1; else m |= 1UL << 52;
            // 1075 is the exponent bias 1023 plus the 52 fraction bits.
            e -= 1075; // |x| = m * 2^e

            BigInteger pow10 = BigInteger.Pow(10, digits);
            BigInteger num = new BigInteger(m) * pow10;
            BigInteger den = BigInteger.One;
            if (e > 0) num <<= e; else den <<= -e;
            BigInteger q = BigInteger.DivRem(num, den, out BigInteger r);
            // The rounding is done on the magnitude and the sign is put back afterwards, so halves
            // round away from zero.
            if (r * 2 >= den) q += 1; // half-up
            // Returns the double closest to q / 10^digits, which is not always exactly that
            // decimal value.
            double sRounded = (double)q / (double)pow10;
            return neg ? -sRounded : sRounded;
        }

        public static string ToFixedString(double x, int digits)
        {
            // Always shows exactly `digits` decimals with a '.' point: 1.9 with 2 digits gives
            // "1.90".
            return ToFixed(x, digits).ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        // Value of a hex digit, or -1.
        public static int HexNibble(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>
        /// Reads digits until the first non-hex character: "1g2" gives 1, and an empty string gives
        /// 0.
        /// </summary>
        public static int HexInt(string s)
        {
            int v = 0;
            for (int i = 0; i < s.Length; i++)
            {
                int n = HexNibble(s[i]);
                if (n < 0) break;
                v = v * 16 + n;
            }
            return v;
        }

        /// <summary>
        /// Each step computes hash*31 + char with 32-bit wrap-around. Example: "ab" gives 97*31 +
        /// 98 = 3105.
        /// </summary>
        public static uint Hash31(string s)
        {
            int hash = 0;
            for (int i = 0; i < s.Length; i++)
                hash = unchecked((hash << 5) - hash + s[i]);
            return unchecked((uint)hash);
        }

        // Fowler–Noll–Vo 1a 32-bit hash over both bytes of each char.
        public static uint Fnv1a32(string s)
        {
            // The FNV offset basis and prime. Each UTF-16 char is hashed as its low byte and then
            // its high byte. Passives.Of instead XORs the whole char in one step, so the two
            // hashes give different results for the same string.
            uint hash = 0x811C9DC5;
            for (int i = 0; i < s.Length; i++)
            {
                hash ^= (byte)(s[i] & 0xFF);
                hash = unchecked(hash * 0x01000193);
                hash ^= (byte)(s[i] >> 8);
                hash = unchecked(hash * 0x01000193);
            }
            return hash;
        }

        // Hashes up to 8 nibbles of the normalised seed, starting at offset.
        public static uint SeedInt(string hex, int offset)
        {
            // Hashes nibble values, not characters. An offset of 57 or more reads fewer than 8
            // nibbles, and an offset of 64 or more returns 0. A negative offset reads outside the
            // string and throws.
            string safe = Entity.NormHex(hex);
            int hash = 0;
            for (int j = offset; j < offset + 8 && j < 64; j++)
            {
                int n = HexNibble(safe[j]);
                hash = unchecked((hash << 5) - hash + n);
            }
            return unchecked((uint)hash);
        }

        public static string Hex2(int v)
        {
            // Always lower-case and at least two digits; values above 255 produce more digits.
            return v.ToString("x2", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Holds a 32-bit counter that each Next call advances by a fixed step and then scrambles into
    /// a value in [0, 1).
    /// </summary>
    public sealed class Mulberry32
    {
        private uint _a;

        public Mulberry32(uint seed) { _a = seed; }
        /// <summary>
        /// The double seed is converted JS-style: 1.9 becomes 1 and -1 becomes 4294967295.
        /// </summary>
        public Mulberry32(double seed) { _a = JsMath.ToUint32(seed); }

        /// <summary>
        /// Next depends only on this counter, so new Mulberry32(State) continues the same sequence.
        /// </summary>
        public uint State => _a;

        public double Next()
        {
            unchecked
            {
                _a += 0x6D2B79F5;
                uint t = _a;
                t = JsMath.Imul(t ^ (t >> 15), t | 1U);
                t ^= t + JsMath.Imul(t ^ (t >> 7), t | 61U);
                // Dividing by 2^32 keeps the result in [0, 1).
                return (t ^ (t >> 14)) / 4294967296.0;
            }
        }
    }

    public sealed class PassiveInfo
    {
        public string Key;
        public string Label;
        public string Desc;

        public PassiveInfo(string key, string label, string desc)
        {
            Key = key;
            Label = label;
            Desc = desc;
        }
    }

    public static class Passives
    {
        // Passive magnitudes
        public const double REGEN_PCT = 0.04;       // SELF-REPAIR
        public const int OVERCLOCK_ENERGY = 12;     // OVERCLOCKED
        public const double THORNS_PCT = 0.15;      // RETALIATION PLATING
        public const double LIFESTEAL_PCT = 0.20;   // VAMPIRIC ROUTINE
        public const double BULWARK_PCT = 0.20;     // ADAPTIVE ARMOR
        public const double LASTSTAND_PCT = 0.25;   // ADRENALINE SURGE
        public const double LASTSTAND_BELOW = 0.35;

        /// <summary>
        /// Of picks an entry by hash modulo the entry count, so reordering or adding entries
        /// changes the passive of every seed.
        /// </summary>
        public static readonly PassiveInfo[] ALL = new PassiveInfo[]
        {
            new PassiveInfo("regen", "SELF-REPAIR", "Heals 4% max HP at end of its turn."),
            new PassiveInfo("overclock", "OVERCLOCKED", "+12 bonus energy each turn."),
            new PassiveInfo("thorns", "RETALIATION PLATING",
                "Reflects 15% of damage taken to the attacker."),
            new PassiveInfo("lifesteal", "VAMPIRIC ROUTINE", "Heals for 20% of damage dealt."),
            new PassiveInfo("bulwark", "ADAPTIVE ARMOR", "Absorbs 20% of incoming damage."),
            new PassiveInfo("laststand", "ADRENALINE SURGE", "+25% damage while below 35% HP.")
        };

        // FNV-1a over the seed key; falls back to the name when there is no seed.
        public static PassiveInfo Of(Entity e)
        {
            // Uses the raw seed key when it is non-empty. Otherwise it falls back to the name, and
            // then to an empty string, which hashes to the offset basis.
            string key = (e != null && !string.IsNullOrEmpty(e.SeedKey))
                ? e.SeedKey : ((e != null ? e.Name : null) ?? "");
            uint hash = 0x811C9DC5;
            for (int i = 0; i < key.Length; i++)
            {
                hash ^= key[i];
                hash = unchecked(hash * 0x01000193);
            }
            return ALL[(int)(hash % (uint)ALL.Length)];
        }

        // From EvoWar rules on, a side's evolved passive overrides the seed rule.
        // Throws if the design names an unknown passive.
        public static PassiveInfo Of(Entity e, BattleRules rules)
        {
            // Compares the enum's underlying values, so every BattleRules value at or above Evo
            // counts.
            if (rules >= BattleRules.Evo && e != null && e.Evo != null && e.Evo.Passive != null)
            {
                PassiveInfo found = ByKey(e.Evo.Passive);
                if (found == null) throw new ArgumentException($"EvoWar.Passive '{e.Evo.Passive}' is no passive");
                return found;
            }
            return Of(e);
        }

        /// <summary>
        /// Linear search with an exact, case-sensitive key match. Returns null when the key is not
        /// found.
        /// </summary>
        public static PassiveInfo ByKey(string key)
        {
            for (int i = 0; i < ALL.Length; i++)
            {
                if (ALL[i].Key == key) return ALL[i];
            }
            return null;
        }

        private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);

        // Passive hook, fired after a battle action. `dealt` = damage the actor
        // at index ai dealt (0 if it hit nothing). HP floors at 0 here.
        internal static void AfterAction(BattleState ns, int ai, int dealt)
        {
            // Assumes exactly two participants: di is the index of the other one.
            int di = ai == 0 ? 1 : 0;
            Participant self = ns.Participants[ai];
            Participant opp = ns.Participants[di];
            // Nothing fires if either side is already at 0 HP when the hook runs.
            if (self.CurrentHp <= 0 || opp.CurrentHp <= 0) return;

            // Passives are looked up again on every call, so an Evo passive takes effect
            // immediately under the right rules.
            string sp = Of(self.Entity, ns.Rules).Key;
            string dp = Of(opp.Entity, ns.Rules).Key;

            if (sp == "regen" && self.CurrentHp < self.MaxHp)
            {
                // Heals at least 1. Example: MaxHp 120 gives 4.8, which rounds to 5. The capped
                // heal is logged as the actual HP gained.
                int heal = Math.Max(1, JsMath.RoundInt(self.MaxHp * REGEN_PCT));
                int before = self.CurrentHp;
                self.CurrentHp = Math.Min(self.MaxHp, self.CurrentHp + heal);
                Log(ns, "passive", self, ai, null, -1, "regen", heal: self.CurrentHp - before,
                    msg: $"{self.Name}'s SELF-REPAIR restores {I(self.CurrentHp - before)} HP.");
            }
            if (sp == "overclock" && self.Energy < 100)
            {
                int before = self.Energy;
                // Example: energy 95 rises to 100, and the log shows +5.
                self.Energy = Math.Min(100, self.Energy + OVERCLOCK_ENERGY);
                Log(ns, "passive", self, ai, null, -1, "overclock",
                    energy: self.Energy,
                    msg: $"{self.Name}'s OVERCLOCKED core banks +{I(self.Energy - before)} energy.");
            }

            // Regen and overclock fire even when the action dealt nothing. The passives below need
            // damage to have been dealt.
            if (dealt <= 0) return;

            if (sp == "lifesteal" && self.CurrentHp < self.MaxHp)
            {
                // Example: dealt 37 gives 7.4, which rounds to 7 healed.
                int heal = Math.Max(1, JsMath.RoundInt(dealt * LIFESTEAL_PCT));
                int before = self.CurrentHp;
                self.CurrentHp = Math.Min(self.MaxHp, self.CurrentHp + heal);
                Log(ns, "passive", self, ai, opp, di, "lifesteal", heal: self.CurrentHp - before,
                    msg: $"{self.Name}'s VAMPIRIC ROUTINE drains {I(self.CurrentHp - before)} HP.");
            }
            // Triggers below 35% of MaxHp: with MaxHp 200, the actor must be under 70. Example:
            // dealt 40 adds 10 more damage to the opponent.
            if (sp == "laststand" && self.CurrentHp < self.MaxHp * LASTSTAND_BELOW)
            {
                int bonus = Math.Max(1, JsMath.RoundInt(dealt * LASTSTAND_PCT));
                int before = opp.CurrentHp;
                opp.CurrentHp = Math.Max(0, opp.CurrentHp - bonus);
                Log(ns, "passive", self, ai, opp, di, "laststand",
                    damage: before - opp.CurrentHp,
                    msg: $"{self.Name}'s ADRENALINE SURGE deals {I(before - opp.CurrentHp)} more.");
                // A knockout from the bonus damage stops the hook before the defender's passives
                // run.
                if (opp.CurrentHp <= 0) return;
            }
            // ADAPTIVE ARMOR heals the defender after the hit rather than reducing the damage.
            // Example: dealt 50 gives 10 back.
            if (dp == "bulwark" && opp.CurrentHp < opp.MaxHp)
            {
                int heal = Math.Max(1, JsMath.RoundInt(dealt * BULWARK_PCT));
                int before = opp.CurrentHp;
                opp.CurrentHp = Math.Min(opp.MaxHp, opp.CurrentHp + heal);
                Log(ns, "passive", opp, di, null, -1, "bulwark", heal: opp.CurrentHp - before,
                    msg: $"{opp.Name}'s ADAPTIVE ARMOR absorbs {I(opp.CurrentHp - before)}.");
            }
            // Reflection is based on `dealt` alone, not including any laststand bonus. It can
            // bring the actor to 0. Each side has one passive, so at most one actor passive and
            // one defender passive here apply.
            if (dp == "thorns")
            {
                int refl = Math.Max(1, JsMath.RoundInt(dealt * THORNS_PCT));
                int before = self.CurrentHp;
                self.CurrentHp = Math.Max(0, self.CurrentHp - refl);
                Log(ns, "passive", opp, di, self, ai, "thorns", damage: before - self.CurrentHp,
                    msg: $"{opp.Name}'s RETALIATION PLATING returns {I(before - self.CurrentHp)}.");
            }
        }

        /// <summary>
        /// A missing target is logged with a null name and index -1.
        /// </summary>
        private static void Log(BattleState ns, string kind, Participant actor, int actorIdx,
            Participant target, int targetIdx, string key,
            int? heal = null, int? damage = null, int? energy = null, string msg = null)
        {
            ns.Logs.Add(new LogEntry
            {
                Kind = kind, Actor = actor.Name, Target = target != null ? target.Name : null, Status = key,
                Heal = heal, Damage = damage, Energy = energy, Msg = msg,
                ActorIdx = actorIdx, TargetIdx = targetIdx,
            });
        }
    }

}
