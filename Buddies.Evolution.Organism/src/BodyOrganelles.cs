using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The strains a body carries as organelles.  Each one is held as a
    /// strain's bytes and decoded through the same twelve-parameter layout
    /// that the disease strains use.  An organelle spends life-force to
    /// drive rebuilding of the organ it targets.
    /// </summary>
    public static class BodyOrganelles
    {
        public const int CAPTURE_TICKS = 4000;          // a strain's minimum age to be captured
        public const int CAPTURE_VIR_MAX = 40;
        public const int CAPTURE_LOAD_MIN = 8;
        public const double WORK = 40, COST = 0.01;     // rebuild drive added, life-force spent

        /// <summary>Copies up to eight of the carrier's organelles into a
        /// child that carries none yet.</summary>
        internal static void Inherit(DiploidGenome carrier, DiploidGenome child)
        {
            if (carrier == null || child == null || carrier.Organelles.Count == 0
                || child.Organelles.Count > 0) return;
            // Only the first eight organelles are copied. They are cloned, so the child's bytes
            // are separate from the carrier's.
            for (int i = 0; i < carrier.Organelles.Count && i < 8; i++)
                child.Organelles.Add((byte[])carrier.Organelles[i].Clone());
        }

        public static byte[] Capture(Sim carrier)       // null when there is no disease ledger or
        {                                               // no eligible infection
            ImmuneLife im = Immune.Of(carrier);
            if (im == null) return null;
            Infection pick = null;
            for (int s = 0; s < im.Inf.Length; s++)     // the oldest eligible infection, lowest id on ties
            {
                Infection i = im.Inf[s];
                if (i != null && i.Ticks >= CAPTURE_TICKS && i.G.Vir <= CAPTURE_VIR_MAX
                    && i.Load >= CAPTURE_LOAD_MIN)
                    if (pick == null || i.Ticks > pick.Ticks
                        || i.Ticks == pick.Ticks && i.Id < pick.Id) pick = i;
            }
            // The infection's strain is returned in the same twelve-byte layout that StrainOf
            // reads.
            return pick == null ? null : pick.G.Bytes();
        }

        public static bool StrainOf(byte[] b, out Strain s)     // twelve bytes, the strain layout
        {
            s = default(Strain);
            if (b == null || b.Length < 12) return false;
            // The signature is two big-endian bytes, and every other field is one byte.
            s.Sig = b[0] << 8 | b[1]; s.Rep = b[2]; s.Vir = b[3]; s.Trop = b[4]; s.Tox = b[5];
            s.Shed = b[6]; s.Pers = b[7]; s.Warm = b[8]; s.Mut = b[9]; s.Route = b[10]; s.Res = b[11];
            return true;
        }

        internal static void Step(Sim sim, BodyCache cache)
        {
            DiploidGenome dg = sim.Diploid;
            if (dg == null || dg.Organelles.Count == 0) return;
            for (int i = 0; i < dg.Organelles.Count; i++)
            {
                Strain s;
                if (!StrainOf(dg.Organelles[i], out s)) continue;
                // A target of 64 or above is sent to organ 3.
                int o = s.Trop >= 0 && s.Trop < 64 ? s.Trop : 3;
                double lf = sim.Chem[2];
                // Every organelle pays 0.01 life-force from chem[2] for each tick it works. Once
                // life-force runs below that, the organelles that come after it in order do
                // nothing.
                if (lf < COST) continue;
                sim.Chem[2] = (float)(lf - COST);
                // This adds 40 to the drive that the closure reads as a fraction of 255. Several
                // organelles on the same organ add up.
                cache.Rebuild[o] += WORK;
            }
        }

        public static List<string> Lines(Sim sim)
        {
            List<string> r = new List<string>();
            DiploidGenome dg = sim != null ? sim.Diploid : null;
            if (dg == null) return r;
            for (int i = 0; i < dg.Organelles.Count; i++)
            {
                Strain s; if (!StrainOf(dg.Organelles[i], out s)) continue;
                // The raw target is printed here, without the remapping to organ 3.
                r.Add("organelle " + (i + 1) + " in the " + ORG.Name(s.Trop) + " (strain " + s.Sig.ToString("x4") + ")");
            }
            return r;
        }
    }
}
