/*
 * Breeds one child from an XX carrier and an XY sire, and re-runs that birth from its record to
 * confirm it. Breed checks both parents and the rules, builds a BirthRecord of inputs (ids,
 * content hashes, nonce, generation, config), then hands it to Make, which fills the record's
 * per-side configs, gamete records and mutation list while building the child. Replay runs every
 * check again on the record, gives Make a fresh copy of only the record's inputs, and accepts the
 * child only when the new encoding matches the stored one byte for byte. The record's encoding
 * also gives the child its id.
 */
using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Breeding: an XX carrier and an XY sire make one child, and the birth is written down so
    /// that <see cref="Replay"/> can make the very same child again from the record.
    /// </summary>
    public static class Breeding
    {
        /// <summary>The birth record version this code writes and replays.</summary>
        public const int BREED_VERSION = 3;

        /// <summary>Breed a child. Throws on a missing parent, wrong sexes, mismatched genome
        /// formats or a bad configuration.</summary>
        public static BreedResult Breed(DiploidGenome carrier, DiploidGenome sire, ulong nonce, MutationConfig cfg = null)
        {
            if (carrier == null || sire == null)
                throw new ArgumentNullException(carrier == null ? nameof(carrier) : nameof(sire));
            if (carrier.IsXY) throw new ArgumentException("the carrier must be XX");
            if (!sire.IsXY) throw new ArgumentException("the sire must be XY");
            string mismatch = FormatMismatch(carrier, sire);
            if (mismatch != null) throw new ArgumentException(mismatch);
            // The check runs on the same object the record keeps, so the rules that were checked
            // are the rules that get recorded.
            cfg = (cfg ?? MutationConfig.Default).Clone();
            string bad = cfg.Check();
            if (bad != null) throw new ArgumentException("MutationConfig: " + bad);

            var rec = new BirthRecord
            {
                CarrierId = Rng.NormHex(carrier.Id),
                SireId = Rng.NormHex(sire.Id),
                CarrierHash = DiploidCodec.ContentHash(carrier),
                SireHash = DiploidCodec.ContentHash(sire),
                Nonce = nonce,
                Generation = Math.Max(carrier.Generation, sire.Generation) + 1,
                Config = cfg,
            };
            var child = Make(carrier, sire, rec);
            child.Birth = rec;
            // The id is set only after Make, because Make fills the gamete configs, gamete records
            // and mutations that Encode includes.
            child.Id = rec.ChildId();
            return new BreedResult { Child = child, Record = rec, Id = child.Id };
        }

        /// <summary>Make a record's child again from its two parents. Returns null and says why
        /// when the parents, the rules or the replayed birth are not the record's.</summary>
        public static DiploidGenome Replay(BirthRecord record, DiploidGenome carrier, DiploidGenome sire, out string why)
        {
            why = null;
            if (record == null || carrier == null || sire == null)
            {
                why = "a record and both parents are needed";
                return null;
            }
            if (record.Version != BREED_VERSION)
            {
                why = "breed version " + record.Version + " (this code replays " + BREED_VERSION + ")";
                return null;
            }
            if (Rng.NormHex(carrier.Id) != record.CarrierId || Rng.NormHex(sire.Id) != record.SireId)
            {
                why = "the parents' ids are not the record's";
                return null;
            }
            if (!Same(DiploidCodec.ContentHash(carrier), record.CarrierHash)
                || !Same(DiploidCodec.ContentHash(sire), record.SireHash))
            {
                why = "a parent's genome is not the one recorded";
                return null;
            }
            if (carrier.IsXY || !sire.IsXY)
            {
                why = "the carrier must be XX and the sire XY";
                return null;
            }
            why = FormatMismatch(carrier, sire);
            if (why != null) return null;
            // A null config stands for the default, as it does in BirthRecord.Write, so a record
            // with no config still checks and encodes the same way.
            string bad = (record.Config ?? MutationConfig.Default).Check();
            if (bad != null)
            {
                why = "the record's rules: " + bad;
                return null;
            }
            for (int side = 0; side < 2; side++)
            {
                // Each side's config is derived from the parent again and compared with the
                // recorded one as serialized bytes, so two configs that write the same bytes count
                // as equal.
                var own = OpenGenes.ConfigFor(side == 0 ? carrier : sire, record.Config ?? MutationConfig.Default);
                var recorded = record.GameteConfigs[side];
                if (recorded == null || !Same(Bytes(own), Bytes(recorded)))
                {
                    why = "config not the parents' (" + (side == 0 ? "carrier" : "sire") + " gamete)";
                    return null;
                }
            }
            // Inputs leaves out the gamete configs, gamete records and mutations, so Make fills
            // them from scratch and the comparison below shows whether the whole birth came out
            // the same.
            var again = record.Inputs();
            var child = Make(carrier, sire, again);
            if (!Same(again.Encode(), record.Encode()))
            {
                why = "the replayed birth differs from its record";
                return null;
            }
            child.Birth = again;
            child.Id = again.ChildId();
            return child;
        }

        /// <summary>A genome's content hash, in hex.</summary>
        public static string GenomeHash(DiploidGenome g) => GeneticsHash.Hex(DiploidCodec.ContentHash(g));

        // The birth's random stream: seeded from the two parents' content hashes and the nonce.
        private static GeneRng BirthRng(byte[] carrierHash, byte[] sireHash, ulong nonce)
        {
            var w = new ByteSink(96);
            // The tag comes first, then the carrier hash, the sire hash and the nonce. Any change
            // to this order or content reseeds every birth, and existing records will no longer
            // replay.
            w.Ascii("VB-BIRTH");
            w.Raw(carrierHash);
            w.Raw(sireHash);
            w.U64(nonce);
            return new GeneRng(GeneRng.SeedFrom(GeneticsHash.Sha256(w.ToArray())));
        }

        /// <summary>Why two genomes cannot breed for their formats, or null when they can.</summary>
        public static string FormatMismatch(DiploidGenome a, DiploidGenome b)
        {
            if (a == null || b == null) return null;
            // Checks run in order: a form difference wins. Next comes a mind difference between
            // two body genomes. Anything else is reported as an E1 pairing: a body-only genome
            // with a plain one of the same form gives "a body genome and an E1 genome".
            if (a.Body == b.Body && a.Mind == b.Mind && a.Form == b.Form) return null;
            if (a.Form != b.Form)
                return "different genome formats (a form genome and an older genome): no child";
            if (a.Mind != b.Mind && a.Body && b.Body)
                return "different genome formats (a mind genome and a body genome): no child";
            return "different genome formats (" + (a.Mind || b.Mind ? "a mind genome" : "a body genome")
                   + " and an E1 genome): no child";
        }

        private static DiploidGenome Make(DiploidGenome carrier, DiploidGenome sire, BirthRecord rec)
        {
            var ctx = new BirthContext
            {
                CarrierHash = rec.CarrierHash, SireHash = rec.SireHash, Nonce = rec.Nonce,
                Generation = rec.Generation, Cfg = rec.Config,
                Body = carrier.Body, Mind = carrier.Mind, Form = carrier.Form,
            };
            // These are written into the record before the gametes are made, so the record and the
            // context hold the same per-side configs.
            rec.GameteConfigs[0] = OpenGenes.ConfigFor(carrier, rec.Config);
            rec.GameteConfigs[1] = OpenGenes.ConfigFor(sire, rec.Config);
            ctx.Side[0] = rec.GameteConfigs[0];
            ctx.Side[1] = rec.GameteConfigs[1];
            var rng = BirthRng(rec.CarrierHash, rec.SireHash, rec.Nonce);
            Chromosome[] egg, sperm;
            // Egg, sperm and mutation all draw from one random stream in this order. Reordering
            // them changes every child and breaks replay.
            if (Ablation.NoSex)
            {
                // This path fills the gamete records itself and does not use the per-side context.
                Meiosis.CloneOne(carrier, sire, rng, rec.Gametes, out egg, out sperm);
            }
            else
            {
                egg = Meiosis.Gamete(carrier, 0, rng, ctx, rec.Gametes[0]);
                sperm = Meiosis.Gamete(sire, 1, rng, ctx, rec.Gametes[1]);
            }
            MutationEngine.Mutate(new[] { egg, sperm }, rng, ctx, rec.Mutations);
            var child = new DiploidGenome
            {
                Generation = rec.Generation, Body = carrier.Body, Mind = carrier.Mind, Form = carrier.Form,
            };
            // Each of the 20 positions takes the egg's chromosome as homolog 0 and the sperm's as
            // homolog 1, matching side 0 for the carrier and side 1 for the sire.
            for (int p = 0; p < 20; p++)
            {
                child.Homologs[0][p] = egg[p];
                child.Homologs[1][p] = sperm[p];
            }
            // Organelles come from the carrier alone; the sire's are never read.
            BodyOrganelles.Inherit(carrier, child);
            return child;
        }

        private static byte[] Bytes(MutationConfig c)
        {
            var w = new ByteSink(64);
            c.Write(w);
            return w.ToArray();
        }

        internal static bool Same(byte[] a, byte[] b)
        {
            // Two nulls compare as different, so a missing hash or config always fails a check.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
    }
}
