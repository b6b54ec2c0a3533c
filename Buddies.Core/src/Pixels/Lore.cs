/*
 * Builds a five-paragraph lore text for an entity. It picks template sentences from tables, each
 * choice keyed by one hex digit of the entity's normalized seed, then fills bracketed tokens with
 * the entity's attributes. The seed-key overload generates the entity first and delegates. The
 * paragraphs come back as an array, joined with blank lines, and with the seed key.
 */
using System;
using Buddies.Evolution.Pixels;

namespace Buddies.Core.Pixels
{
    /// <summary>
    /// Lore synthesizer result. Reuses GenerateComplexEntity's
    /// seed-derived facets (SeedKey index → hex windows).
    /// </summary>
    public sealed class LoreResult
    {
        /// <summary>
        /// The five paragraphs in fixed order; Text holds them joined by "\n\n".
        /// </summary>
        public string[] Paragraphs;
        public string Text;
        public string SeedKey;
    }

    public static class Lore
    {
        /// <summary>
        /// Builds the entity from the seed key, then hands it to the entity overload.
        /// </summary>
        public static LoreResult LoreSynth(string seedKey)
        {
            return LoreSynth(Entity.GenerateComplexEntity(seedKey));
        }

        public static LoreResult LoreSynth(Entity ent)
        {
            // The picks read hex[0] up to hex[44], so a shorter normalized key throws when
            // indexed. For example, if hex[0] is 'a', its nibble is 10, and a four-entry table
            // gives entry 10 % 4 = 2.
            string hex = Entity.NormHex(ent.SeedKey);

            // hex is normalized, so HexNibble is 0–15; each table needs at least one entry.
            Func<string[], int, string> pick = (arr, nib) => arr[JsMath.HexNibble(hex[nib]) % arr.Length];
            string displayName = Entity.FormatEntityName(ent.Name, ent.SeedKey);
            string taskDesc = null;
            // Linear search that takes the first task whose key matches; when none matches, the
            // fallback phrase below is used.
            foreach (var t in Tables.TASKS)
                if (t.Key == ent.Task.Key) { taskDesc = t.Description; break; }
            taskDesc = (taskDesc ?? "classified directives").ToLowerInvariant();

            // Replacement runs in order, so a value that itself holds a later token will be
            // replaced again.
            Func<string, string> sub = t => t
                .Replace("[NAME]", displayName)
                .Replace("[RARITY]", ent.Rarity)
                .Replace("[CLASS]", ent.Classification)
                .Replace("[CATALYST]", ent.Catalyst)
                .Replace("[BIOME]", ent.Biome)
                .Replace("[MATERIAL]", ent.Materiality)
                .Replace("[FORM]", ent.FormFactor)
                .Replace("[TASK]", ent.Task.Key)
                .Replace("[TASKDESC]", taskDesc)
                .Replace("[JITA]", ent.Jitters[0])
                .Replace("[JITB]", ent.Jitters[1])
                .Replace("[PERS]", ent.Personality.ToLowerInvariant())
                .Replace("[RESIST]", string.Join(", ", ent.Affinities.Resistant))
                .Replace("[WEAK]", string.Join(", ", ent.Affinities.Weak))
                .Replace("[IMMUNE]", string.Join(", ", ent.Affinities.Immune))
                .Replace("[SIG]", ent.Voice.Signature);

            // With one immune affinity the combat sentence ends in the immune line; with none it
            // just gets a closing ".".
            string combatLine = sub(pick(Tables.LORE_COMBAT, 32));
            combatLine += ent.Affinities.Immune.Length > 0
                ? sub(pick(Tables.LORE_IMMUNELINE, 33))
                : ".";

            // Paragraph 1
            string p1 = sub(pick(Tables.LORE_GENESIS, 0)) + " " + sub(pick(Tables.LORE_BODY, 8));
            // Paragraph 2
            string p2 = sub(pick(Tables.LORE_FLAW, 30)) + " " + combatLine;
            // Paragraph 3
            string[] fp;
            // An unknown voice register falls back to the CLINICAL entries, which must exist.
            if (!Tables.LORE_VOICE_FP.TryGetValue(ent.Voice.Register, out fp))
                fp = Tables.LORE_VOICE_FP["CLINICAL"];
            // The closing sentence is appended as-is, without token substitution.
            string closeS;
            if (!Tables.LORE_CLOSE.TryGetValue(ent.Voice.Register, out closeS))
                closeS = Tables.LORE_CLOSE["CLINICAL"];
            string p3 = sub(pick(fp, 40)) + " " + closeS;
            // Paragraph 4
            Func<string, string> s = t => sub(t).Replace("[MATERIAL]", "composite");
            string p4 = s(pick(Tables.LORE_HAB, 42));
            // Paragraph 5
            string p5 = s(pick(Tables.LORE_DOC, 44));

            string[] paragraphs = { p1, p2, p3, p4, p5 };
            return new LoreResult
            {
                Paragraphs = paragraphs,
                Text = string.Join("\n\n", paragraphs),
                SeedKey = ent.SeedKey
            };
        }
    }
}
