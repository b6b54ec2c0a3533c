// STAND-IN for the Nexus's birth witness: the server hashes the parents from the lives the
// account holds, gives the nonce, breeds the child itself with that nonce, and witnesses only the
// child the phone bred the same way.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Buddies.Evolution.Organism;

namespace NexusServer
{
    public sealed partial class StandIn
    {
        public const int BirthsPerDay = 40;

        DiploidGenome GenomeOfLife(string uid, string seed)
        {
            JsonObject l = J64(seed) ? LifeOf(uid, seed) : null;
            if (l == null) return null;
            string why;
            Sim s = Verified(l, out why);
            return s != null ? s.Diploid : null;
        }

        JsonObject BirthBegin(User u, JsonObject q)
        {
            string carrier = Str(q, "carrier"), sire = Str(q, "sire");
            string day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (u.BirthDay != day) { u.BirthDay = day; u.BirthsToday = 0; }
            if (u.BirthsToday >= BirthsPerDay) return new JsonObject { ["Pending"] = true, ["Why"] = BirthsPerDay + " births a day" };
            DiploidGenome cg = GenomeOfLife(u.Id, carrier), sg = GenomeOfLife(u.Id, sire);
            if (cg == null || sg == null)
                return new JsonObject { ["Pending"] = true, ["Why"] = "the " + (cg == null ? "carrier" : "sire") + "'s life has not reached the account yet" };
            var t = new BirthTk
            {
                Ticket = RandomHex(16), Uid = u.Id, Carrier = carrier, Sire = sire,
                CarrierHash = Breeding.GenomeHash(cg), SireHash = Breeding.GenomeHash(sg),
                Nonce = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8), 0),
            };
            _db.Births[t.Ticket] = t;
            return new JsonObject { ["Pending"] = false, ["CarrierHash"] = t.CarrierHash, ["SireHash"] = t.SireHash,
                ["Nonce"] = t.Nonce.ToString(System.Globalization.CultureInfo.InvariantCulture), ["Ticket"] = t.Ticket };
        }

        JsonObject BirthCommit(User u, JsonObject q)
        {
            BirthTk t;
            if (!_db.Births.TryGetValue(Str(q, "ticket"), out t) || t.Uid != u.Id) throw new Refuse(400, "no_ticket", "no such birth ticket");
            if (t.Answer.Length > 0) { var again = JsonNode.Parse(t.Answer) as JsonObject; again["Already"] = true; return again; }
            byte[] rec;
            try { rec = Convert.FromBase64String(Str(q, "record")); } catch (FormatException) { throw new Refuse(400, "bad_record", "the birth record is not base64"); }
            DiploidGenome cg = GenomeOfLife(u.Id, t.Carrier), sg = GenomeOfLife(u.Id, t.Sire);
            if (cg == null || sg == null) return new JsonObject { ["Ok"] = false, ["Pending"] = true, ["Why"] = "a parent's life left the account" };
            if (Breeding.GenomeHash(cg) != t.CarrierHash || Breeding.GenomeHash(sg) != t.SireHash)
                return new JsonObject { ["Ok"] = false, ["Why"] = "the parents changed since the birth began" };
            BreedResult br = Breeding.Breed(cg, sg, t.Nonce, null);
            if (!br.Record.Encode().SequenceEqual(rec))
                return new JsonObject { ["Ok"] = false, ["Why"] = "the phone's birth is not the one the server bred with its nonce" };
            u.BirthsToday++;
            var a = new JsonObject { ["Ok"] = true, ["Child"] = br.Id, ["Hash"] = Breeding.GenomeHash(br.Child), ["Gen"] = br.Record.Generation };
            t.Answer = a.ToJsonString();
            return a;
        }
    }
}
