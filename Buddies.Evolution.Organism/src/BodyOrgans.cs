namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The designed organs of the body track (B22Ids 17..39): their names, their organ genes, and
    /// the mending loop every organ runs (mend chemical into its rebuild, growth into its
    /// regeneration; see BodyClosure).
    /// </summary>
    public static class BodyOrgans
    {
        public static readonly string[] NAMES =
        {
            "stomach", "mouth", "pancreas", "colon", "bladder", "blood", "spleen", "marrow", "thymus",
            "thyroid", "pineal", "nerves", "ears", "nose", "tongue", "balance", "joints", "coat",
            "scent glands", "glow", "nurture gland", "weapons", "voice box",
        };
        const int GROWTH = 52;

        /// <summary>A designed organ's name, "organ N" for an evolved one, null for any other id.</summary>
        public static string Name(int id)
        {
            if (id >= B22Ids.ORGAN_STOMACH && id <= B22Ids.ORGAN_DESIGNED_LAST) return NAMES[id - B22Ids.ORGAN_STOMACH];
            if (id >= B22Ids.ORGAN_EVOLVABLE_FIRST && id <= B22Ids.ORGAN_EVOLVABLE_LAST) return "evolved organ " + (id - B22Ids.ORGAN_EVOLVABLE_FIRST + 1);
            return null;
        }

        /// <summary>One organ gene per designed organ, on its system's chromosome; the blood is
        /// vital and so a kernel gene.</summary>
        internal static void Founders(FounderBlock b, ref int slot)
        {
            for (int id = B22Ids.ORGAN_STOMACH; id <= B22Ids.ORGAN_DESIGNED_LAST; id++)
            {
                int sys = Edition3.SystemOfOrgan(id);
                b.AddTo(slot++, sys < 0 ? 0 : sys, new Gene
                {
                    Type = GeneType.Organ, Id = id, LifeForce = 255, AtpDamage = 4 + b.D(0, 4), ClockRate = 1,
                    Header = BodyTrack.Hdr(0),
                }, ORG.IsVital(id));
            }
        }

        /// <summary>The mending loop of every organ of the body: the mend chemical drives its
        /// rebuild and growth its regeneration.</summary>
        internal static void LoopGenes(FounderBlock b, ref int slot)
        {
            for (int id = 0; id <= B22Ids.ORGAN_DESIGNED_LAST; id++)
            {
                int sys = Edition3.SystemOfOrgan(id);
                if (sys < 0) sys = 0;
                b.AddTo(slot++, sys, new Gene
                {
                    Type = GeneType.Receptor, Chem = BodyChem.MEND, Locus = "b:rebuild", Mode = "analog",
                    Threshold = 0, Nominal = 0, Gain = 180 + b.D(0, 40), Header = BodyTrack.Hdr(id),
                }, false);
                b.AddTo(slot++, sys, new Gene
                {
                    Type = GeneType.Receptor, Chem = GROWTH, Locus = "b:regen", Mode = "analog",
                    Threshold = 20, Nominal = 0, Gain = 100 + b.D(0, 40), Header = BodyTrack.Hdr(id),
                }, false);
            }
        }
    }
}
