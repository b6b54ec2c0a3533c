/*
 * Builds and caches opposing cards. A seed or a diploid genome is expressed into a genome, checked
 * to be a form genome, and turned into a prime Entity with its rarity and a FormReport look, then
 * stored under a prefixed key. Founder and OfGenome share one bounded dictionary and one lock. The
 * lock covers only the lookup and the store, so two threads may derive the same card at once, and
 * the later store replaces the earlier one. Cached only reads this store, and Clear empties it.
 */
namespace Buddies.Arena.Kit
{
    using System.Collections.Generic;
    using Buddies.Core.Organism;
    using Buddies.Evolution.Organism;
    using Buddies.Core.Pixels;
    using Buddies.Evolution.Pixels;

    /// <summary>An opposing body for an encounter, resolved to a prime <see cref="Entity"/>.</summary>
    public sealed class SpeciesCard
    {
        /// <summary>
        /// The normalised hex form of the seed or id, which Cached also matches against.
        /// </summary>
        public string Id;
        public Entity Prime;
        public FormReport Look;
    }

    /// <summary>Turns a seed into the prime <see cref="Entity"/> its species would carry.</summary>
    public static class SpeciesFoes
    {
        /// <summary>The life stage an opposing body is drawn at.</summary>
        public const float PRIME_LIFE = 0.35f;

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, SpeciesCard> _c = new Dictionary<string, SpeciesCard>(32);
        /// <summary>
        /// Once the store holds this many cards, the next insert clears all of them before storing.
        /// </summary>
        private const int Cap = 96;

        /// <summary>The founding cohort of the species a seed grows.</summary>
        public static SpeciesCard Founder(string seed)
        {
            string s = Rng.NormHex(seed);
            // The F| and G| prefixes keep founder cards and genome cards apart, even when they
            // share the same hex.
            string key = "F|" + s;
            lock (Gate)
            {
                SpeciesCard v;
                if (_c.TryGetValue(key, out v)) { return v; }
            }
            SpeciesCard card = Of(Founders.Build(s, false, true, true, true, true),
                                  s, Entity.GenerateComplexEntity(s).Name);
            // A failed derivation returns null and is not stored, so the same seed is derived
            // again on every later call.
            if (card == null) { return null; }
            lock (Gate)
            {
                if (_c.Count >= Cap) { _c.Clear(); }
                _c[key] = card;
            }
            return card;
        }

        /// <summary>The prime <see cref="Entity"/> a given genome carries.</summary>
        public static SpeciesCard OfGenome(DiploidGenome d, string id, string name)
        {
            if (d == null) { return null; }
            string s = Rng.NormHex(id);
            // The name is part of the key, so one genome id used under two names gives two
            // separate cards.
            string key = "G|" + s + "|" + name;
            lock (Gate)
            {
                SpeciesCard v;
                if (_c.TryGetValue(key, out v)) { return v; }
            }
            SpeciesCard card = Of(d, s, name);
            if (card == null) { return null; }
            lock (Gate)
            {
                if (_c.Count >= Cap) { _c.Clear(); }
                _c[key] = card;
            }
            return card;
        }

        private static SpeciesCard Of(DiploidGenome d, string id, string name)
        {
            Genome g = GeneExpression.Express(d);
            // A genome that is not a form genome yields no card.
            if (!FormGenome.Is(g)) { return null; }
            FormPhen ph = FormPhen.Express(g);
            Entity prime = FormWar.EntityOf(ph, g, id, name);
            RarityReport t = Reports.RarityOf(g, d);
            // The rarity that EntityOf set is replaced only when the report exists and is valid.
            if (t != null && t.Valid) { prime.Rarity = t.Name; }
            var look = new FormReport();
            // The look is measured at adult mass and at the fixed PRIME_LIFE stage.
            Reports.FormOf(ph, look, ph.AdultMass, 0, PRIME_LIFE);
            look.Valid = true;
            return new SpeciesCard { Id = id, Prime = prime, Look = look };
        }

        /// <summary>What the store already has for this key — nothing is derived on a miss.</summary>
        public static SpeciesCard Cached(string seedKey)
        {
            if (string.IsNullOrEmpty(seedKey)) { return null; }
            string s = Rng.NormHex(seedKey);
            lock (Gate)
            {
                SpeciesCard hit;
                if (_c.TryGetValue("F|" + s, out hit)) { return hit; }
                // On a founder miss, every stored card is scanned for a matching Id. Genome cards
                // carry their normalised id, so this finds one whatever its name, taking whichever
                // match the dictionary enumerates first.
                foreach (KeyValuePair<string, SpeciesCard> kv in _c)
                {
                    if (kv.Value.Id == s) { return kv.Value; }
                }
            }
            return null;
        }

        public static void Clear()
        { lock (Gate) { _c.Clear(); } }
    }
}
