using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    // The birth record: what `breed` keeps of an event, and what `replay` needs to hand back the
    // very same child.
    /// <summary>
    /// The birth record: the hex ids and the 32-byte <b>content hashes</b> of the two
    /// parents, the nonce, the generation, and the mutation configurations — everything the
    /// birth used beyond the parents themselves. The hashes are what bind a record to <i>the</i>
    /// parents rather than to two id strings.
    /// <para>
    /// The configurations each parent's gamete was made under sit alongside the record's own:
    /// the side's config as <see cref="OpenGenes.ConfigFor"/> gives it for that parent.
    /// </para>
    /// </summary>
    public sealed class BirthRecord
    {
        /// <summary>The record format's version; replay accepts only
        /// <see cref="Breeding.BREED_VERSION"/>.</summary>
        public int Version = Breeding.BREED_VERSION;

        public string CarrierId = "";
        public string SireId = "";
        public byte[] CarrierHash = new byte[32];
        public byte[] SireHash = new byte[32];

        // "The inputs replay needs": what re-running reasons from beyond the parents themselves.
        // Not the result — the parents and the inputs together determine it.
        public ulong Nonce;
        public int Generation;
        public MutationConfig Config = MutationConfig.Default;
        // The config the carrier's gamete was made under, and the sire's. Null = the record's
        // own config is written in its place.
        public MutationConfig[] GameteConfigs = new MutationConfig[2];

        // What each gamete's making did (crossover starts and points, any unequal exchange), and
        // the mutation steps after it.
        public GameteRecord[] Gametes =
            new GameteRecord[] { new GameteRecord(), new GameteRecord() };
        public List<MutationRecord> Mutations = new List<MutationRecord>();

        /// <summary>The record itself (tag, version, inputs, gamete ends, mutation steps). The
        /// child's id is the hex of <c>Sha256</c> of these bytes (<see cref="ChildId"/>).</summary>
        public byte[] Encode()
        {
            // The capacity is only a starting size; the record may grow past it when gametes carry
            // many crossover points.
            var w = new ByteSink(512 + 64 * Mutations.Count);
            Write(w);
            return w.ToArray();
        }

        /// <summary>The child's id: the hex of <c>Sha256(Encode())</c>. <see
        /// cref="Breeding.Breed"/> stores it on the child's <see cref="DiploidGenome.Id"/>.</summary>
        public string ChildId() =>
            GeneticsHash.Hex(GeneticsHash.Sha256(Encode()));

        internal void Write(ByteSink w)
        {
            // The tag and the version lead the bytes, so two versions of the same birth never
            // share a child id.
            w.Ascii("VBBR");
            w.U8(Version);
            // The parents' content hashes — what commits the record to them.
            w.Raw(GeneticsHash.IdBytes(CarrierId));
            w.Raw(GeneticsHash.IdBytes(SireId));
            // Fix32 pads or cuts each hash to 32 bytes, so a null or short hash still writes a
            // fixed-width record.
            w.Raw(Fix32(CarrierHash));
            w.Raw(Fix32(SireHash));
            w.U64(Nonce);
            w.U32((uint)Generation);
            (Config ?? MutationConfig.Default).Write(w);
            for (int side = 0; side < 2; side++)
                (GameteConfigs[side] ?? Config ?? MutationConfig.Default).Write(w);
            for (int s = 0; s < 2; s++)
            {
                var g = Gametes[s];
                // Twenty chromosome pairs per gamete; Read must loop over the same count or every
                // later field shifts.
                for (int p = 0; p < 20; p++)
                {
                    w.U8(g.Start[p]);
                    var points = g.Points[p] ?? Array.Empty<int>();
                    // The point count goes out as one byte, so more than 255 points on a pair
                    // cannot round-trip.
                    w.U8(points.Length);
                    for (int k = 0; k < points.Length; k++) w.U16(points[k]);
                }
                var ue = g.Unequal;
                w.Bool(ue != null);
                if (ue != null)
                {
                    w.U8(ue.Pair); w.U16(ue.Point); w.Bool(ue.Dup);
                    w.U64(ue.Locus); w.U64(ue.NewLocus);
                }
            }
            // The mutation count is 16 bits, so a record keeps at most 65535 mutation steps.
            w.U16(Mutations.Count);
            for (int i = 0; i < Mutations.Count; i++) Mutations[i].Write(w);
        }

        private static byte[] Fix32(byte[] h)
        {
            var o = new byte[32];
            if (h != null) Array.Copy(h, o, Math.Min(32, h.Length));
            return o;
        }

        public static BirthRecord Decode(byte[] b)
        {
            var r = new ByteSource(b);
            var rec = Read(r);
            // Trailing bytes are rejected, so one record has exactly one byte form and so one
            // child id.
            if (!r.AtEnd) throw new FormatException("birth record: trailing bytes");
            return rec;
        }

        internal static BirthRecord Read(ByteSource r)
        {
            r.Expect("VBBR");
            var rec = new BirthRecord { Version = r.U8() };
            rec.CarrierId = GeneticsHash.IdHex(r.Raw(32));
            rec.SireId = GeneticsHash.IdHex(r.Raw(32));
            rec.CarrierHash = r.Raw(32);
            rec.SireHash = r.Raw(32);
            rec.Nonce = r.U64();
            // The generation comes back through a uint cast, so a value past int.MaxValue reads as
            // negative.
            rec.Generation = (int)r.U32();
            rec.Config = MutationConfig.Read(r);
            for (int side = 0; side < 2; side++)
                rec.GameteConfigs[side] = MutationConfig.Read(r);
            for (int s = 0; s < 2; s++)
            {
                var g = rec.Gametes[s];
                for (int p = 0; p < 20; p++)
                {
                    g.Start[p] = (byte)r.U8();
                    int n = r.U8();
                    var pts = new int[n];
                    for (int k = 0; k < n; k++) pts[k] = r.U16();
                    g.Points[p] = pts;
                }
                if (r.Bool())
                {
                    g.Unequal = new UnequalRecord
                    { Pair = r.U8(), Point = r.U16(), Dup = r.Bool(), Locus = r.U64(), NewLocus = r.U64() };
                }
            }
            int m = r.U16();
            for (int i = 0; i < m; i++) rec.Mutations.Add(MutationRecord.Read(r));
            return rec;
        }

        /// <summary>Version, parents, nonce, generation, and the mutation configuration — the
        /// inputs of a birth, not its result. <see cref="Breeding.Replay"/> re-runs the birth from
        /// these, which fills the gamete configs, gamete ends and mutations again.</summary>
        internal BirthRecord Inputs() => new BirthRecord
        {
            Version = Version, CarrierId = CarrierId, SireId = SireId, CarrierHash = (byte[])CarrierHash.Clone(),
            SireHash = (byte[])SireHash.Clone(),
            Nonce = Nonce, Generation = Generation, Config = (Config ?? MutationConfig.Default).Clone(),
        };
    }

    /// <summary>
    /// The child and its birth record.
    /// </summary>
    public sealed class BreedResult
    {
        /// <summary>The child.</summary>
        public DiploidGenome Child;
        /// <summary>What happened — what makes <see cref="Breeding.Replay"/> possible.</summary>
        public BirthRecord Record;
        /// <summary>The child's id (hex) — <see cref="BirthRecord.ChildId"/>.</summary>
        public string Id;
    }
}
