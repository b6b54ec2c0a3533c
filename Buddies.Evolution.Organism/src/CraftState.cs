/*
 * Plain state holders for a crafting simulation: a CraftState with its things, firsts, pending
 * commands and tallies, and a CraftLife record with its plan, hunt, current act and counters. Only
 * two members compute anything. CraftLife.IsDefault reports whether every tracked field still
 * holds its starting value, and PlanRead.StepAt maps an index onto six step fields. Many fields
 * start at -1 rather than 0, so code reading them, IsDefault included, treats -1 as the empty mark
 * for those fields.
 */
using System.Collections.Generic;

namespace Buddies.Evolution.Organism {
    public sealed class CraftState {
        public int V = 1;
        public int NextId = 1;
        public readonly List<Thing> Things = new List<Thing>(64);
        public readonly List<FirstMade> Firsts = new List<FirstMade>(23);
        public readonly List<CraftCmd> Pending = new List<CraftCmd>(16);
        internal uint Base; internal bool BaseSet;
        public long Born;
        public WaterState Water;
        public int Made, Inventions, Glimpses, Studies, Lessons;
        public int Trinkets, Gifts, Hunts, Waterings, Slides, Swings, Kites, Crossings,
            Weedings, Harvests, Visits;
        public bool Disabled;
        public int ThingsStamp = 1;
        /// <summary>
        /// SitesStamp starts at -1 while ThingsStamp starts at 1, so the two never match until
        /// SitesStamp is first assigned.
        /// </summary>
        internal int SitesStamp = -1;
        internal readonly List<double> SitesX = new List<double>(64);
        internal readonly List<double> SitesY = new List<double>(64);
        internal readonly List<double> SitesRw = new List<double>(64);
    }
    public sealed class CraftTeacher { public string Seed; public int Bits; public int N; }
    public sealed class Hunt {
        /// <summary>
        /// Each of X, Y, Score, Why and Den has five slots, so an index is valid in all of them
        /// only from 0 to 4.
        /// </summary>
        public readonly double[] X = new double[5], Y = new double[5];
        public readonly int[] Score = new int[5], Why = new int[5], Den = new int[5];
        public int N, At; public long Since; public bool FromLookout;
    }
    public sealed class Plan {
        public readonly int[] Steps = new int[6];
        public int Goal, N, Step;
        public long Since; public bool Paused;
        public int Target = -1;
    }
    public sealed class CraftLife {
        public byte[] Glimpse = new byte[23];
        public readonly List<CraftTeacher> Teachers = new List<CraftTeacher>(8);
        public int Known, Invented, Climb;
        public Plan Plan; public Hunt Hunt;
        public int Act, ActThing = -1, ActRecipe = -1, GiftFor = -1, CarryThing = -1, Holding = -1;
        public long ActRound = -1, ActEnd = -1;
        public double ActX, ActY;
        public int SpotWhy = -1; public double SpotX = -1, SpotY = -1;
        public long StudyCool = -1; public int StudyThing = -1;
        public long SlideUntil = -1, PlayCool = -1;
        public double GoX = -1, GoY = -1, GoBest = -1; public long GoSince = -1;
        public double SkipX = -1, SkipY = -1; public long SkipUntil = -1;

        public double CampX = -1, CampY = -1; public long CampSince = -1, CampUntil = -1;
        public int CampWhy = -1; public long CampCool = -1;
        public readonly double[] CampsX = new double[4], CampsY = new double[4];
        public readonly int[] CampsWhy = new int[4];
        public int CampsN;
        public int Made, Trinkets, Given, Studied, Taught, Watered, Slides, Swings, Kites,
            Hunted, Helped, Visited, Firsts, Camped;
        public bool CupFull;
        public DecorItem Gift;
        /// <summary>
        /// Returns false at the first field that differs from its initializer. ActX and ActY start
        /// at 0 while SpotX, GoX and the other coordinates start at -1, so each is compared against
        /// its own start. Only CampsN is checked for the camp list, not the contents of CampsX,
        /// CampsY or CampsWhy.
        /// </summary>
        public bool IsDefault() {
            if (Known != 0 || Invented != 0 || Teachers.Count != 0 || Climb != 0 || Plan != null ||
                Hunt != null || Act != 0 || ActThing != -1 || ActRecipe != -1 || ActRound != -1 ||
                ActEnd != -1 || ActX != 0 || ActY != 0 || GiftFor != -1 || Gift != null || CarryThing != -1 ||
                Holding != -1 || CupFull || Made != 0 || Trinkets != 0 || Given != 0 || Studied != 0 || Taught != 0 ||
                Watered != 0 || Slides != 0 || Swings != 0 || Kites != 0 || Hunted != 0 || Helped != 0 || Visited != 0 || Firsts != 0 ||
                SpotWhy != -1 || SpotX != -1 || SpotY != -1 || StudyCool != -1 || StudyThing != -1 || SlideUntil != -1 || PlayCool != -1 ||
                GoX != -1 || GoY != -1 || GoBest != -1 || GoSince != -1 ||
                SkipX != -1 || SkipY != -1 || SkipUntil != -1 || CampX != -1 || CampY != -1 || CampSince != -1 || CampUntil != -1 || CampWhy != -1 || CampCool != -1 ||
                CampsN != 0 || Camped != 0) return false;
            // Glimpse counts as default only when every byte is zero. The loop uses the array's
            // current length because the field is not readonly and can be replaced.
            for (int i = 0; i < Glimpse.Length; i++) if (Glimpse[i] != 0) return false;
            return true;
        }
    }
    public sealed class PlaceTaste { public readonly int[] W = new int[9]; }
    public struct PlanRead {
        public int Goal, Target, N, Step, S0, S1, S2, S3, S4, S5;
        public bool Has, Paused;
        /// <summary>
        /// Index 5 and any out-of-range value, negative or above 5, fall through to S5. For
        /// example, StepAt(-1) and StepAt(9) both return S5.
        /// </summary>
        public int StepAt(int i) { switch (i) { case 0: return S0; case 1: return S1; case 2: return S2; case 3: return S3; case 4: return S4; default: return S5; } }
    }
}
