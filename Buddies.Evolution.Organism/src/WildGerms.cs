using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The germs the wild animals carry. Each animal holds at most one strain (WildAnimal.G)
    /// at a load (0..LOAD_MAX). A strain whose partner grade (the low three bits of Res) is set
    /// is a partner: it does no harm and lets its host run lighter (WildWeb.Upkeep), and in a
    /// buddy it is the gut flora the "w:gift" locus reads. The others are pathogens.
    /// A strain spreads by contact between animals of a kind, from prey to the one that ate it,
    /// through a parasite to its host, from parent to young, and by a bite or a parasite into a
    /// buddy, where the vale's germ model (Germ, Immune) takes it over as a spillover.
    /// Web strains use the route bits above the four of the buddies' own model: BITE, VECTOR and
    /// VERTICAL.
    /// </summary>
    public static class WildGerms
    {
        public const int LOAD_MAX = 1000000;
        /// <summary>The load a new host starts from, and the least a carrier passes on.</summary>
        public const int SEED_LOAD = 1000;
        /// <summary>At or above this load an animal reads sick and passes its strain on.</summary>
        public const int SICK_LOAD = 10000;
        /// <summary>Below this a load is cleared.</summary>
        public const int CLEAR_LOAD = 100;
        /// <summary>How near two animals of a kind pass a strain, in units.</summary>
        public const double CONTACT_U = 3.0;
        public const int BITE = 32, VECTOR = 64, VERTICAL = 128;

        private const ulong SALT_FOUND = 0x57454247UL;   // "WEBG"
        private const int SALT_SPREAD = 729830, SALT_MUT = 729831;

        /// <summary>The partner grade 0..7; 0 is a pathogen.</summary>
        public static int Partner(Strain g) { return g.Res & 7; }

        /// <summary>Whether a partner strain rides this animal: it then runs one upkeep lighter.</summary>
        public static bool Helped(WildAnimal a)
        {
            return a != null && !WildSwitch.NoSymbionts && a.Load >= SEED_LOAD && Partner(a.G) != 0;
        }

        /// <summary>
        /// The gut flora a buddy carries from the wild, 0..255: the load of its partner strains,
        /// weighted by their grade, a full reading at half the load cap.
        /// </summary>
        public static double GiftLoad(Sim sim)
        {
            ImmuneLife ib = Immune.Of(sim);
            if (ib == null || WildSwitch.NoSymbionts) return 0;
            double sum = 0;
            for (int i = 0; i < ib.Inf.Length; i++)
            {
                Infection inf = ib.Inf[i];
                if (inf == null || Partner(inf.G) == 0) continue;
                sum += (double)inf.Load * Partner(inf.G) / 7.0;
            }
            double v = sum * 255.0 / (LOAD_MAX / 2);
            return v > 255 ? 255 : v;
        }

        // SplitMix64 finaliser.
        private static ulong Mix(ulong z)
        {
            z += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// A kind's native strain, a function of the vale's seed and the kind: decomposers and
        /// about half the small animals carry a partner passed to their young; the predator's
        /// is borne by its bite, the parasite's by its feeding, the rest's by contact.
        /// </summary>
        internal static Strain Native(ValeShared v, WildKind k)
        {
            ulong h = Mix(GermRng.SeedOf(v.Seed) ^ SALT_FOUND ^ (ulong)k.Id * 0x100000001B3UL);
            bool partner = k.Class == 3 || (k.Class == 1 && k.FounderOf(54) < 128 && (h & 1UL) != 0);
            h = Mix(h);
            var g = new Strain { Sig = (int)(h & 0xFFFF), Trop = GermTune.TROP_FOUNDERS[(int)((h >> 16) % 4UL)] };
            h = Mix(h);
            g.Rep = GermTune.WILD_REP_LO + (int)(h % (ulong)(GermTune.WILD_REP_SPAN + 1)); h = Mix(h);
            g.Shed = 60 + (int)(h % 101UL); h = Mix(h);
            g.Pers = 20 + (int)(h % 101UL); h = Mix(h);
            g.Warm = 130 + (int)(h % 11UL); h = Mix(h);
            g.Mut = 8 + (int)(h % 25UL); h = Mix(h);
            if (partner)
            {
                g.Vir = (int)(h % 9UL);
                g.Res = 1 + (int)((h >> 8) % 3UL);
                g.Route = GermTune.ROUTE_FOOD | VERTICAL;
            }
            else
            {
                g.Vir = 20 + (int)(h % 41UL);
                g.Tox = (int)((h >> 8) % 25UL);
                g.Route = GermTune.ROUTE_CONTACT | (k.Class == 2 ? BITE : k.FounderOf(54) >= 128 ? VECTOR : 0);
            }
            return g.Clamped();
        }

        /// <summary>
        /// At the web's founding: about half the animals of each kind carry its native strain.
        /// With the symbionts switched off, the partners are not founded.
        /// </summary>
        internal static void Found(ValeShared v, WildsState w)
        {
            WebState web = w.Web;
            if (web == null) return;
            for (int i = 0; i < web.Animals.Count; i++)
            {
                WildAnimal a = web.Animals[i];
                WildKind k = WildKinds.Of(a.Kind);
                if (k == null) continue;
                Strain g = Native(v, k);
                if (Partner(g) != 0 && WildSwitch.NoSymbionts) continue;
                if ((Wilds.H(v, 729832u, (uint)a.Id) & 1u) != 0u) continue;
                a.G = g;
                a.Load = SICK_LOAD;
            }
        }

        /// <summary>
        /// Once an eco round: each carried load grows, the host clears some of it, a pathogen
        /// harms it (and may kill it, cause germ), and a sick carrier passes its strain by
        /// contact to an uninfected animal of its kind nearby, mutating now and then.
        /// </summary>
        internal static void EcoRound(ValeShared v, WildsState w, WeatherNow now)
        {
            WebState web = w.Web;
            if (web == null) return;
            for (int i = 0; i < web.Animals.Count; i++)
            {
                WildAnimal a = web.Animals[i];
                if (!a.Alive || a.Load <= 0) continue;
                Strain g = a.G;
                long load = a.Load;
                // Logistic growth toward the cap at the strain's rate, a partner held at a tenth.
                long cap = Partner(g) != 0 ? LOAD_MAX / 10 : LOAD_MAX;
                load += load * g.Rep / 256 * (cap - Math.Min(cap, load)) / cap / 4;
                // A well host clears faster: a sixteenth at full health, a thirty-second near death.
                load -= load * (8 + a.Hp / 32) / 256;
                if (load < CLEAR_LOAD) { a.Load = 0; continue; }
                a.Load = (int)(load > LOAD_MAX ? LOAD_MAX : load);
                if (Partner(g) == 0)
                {
                    int harm = (int)((long)g.Vir * a.Load / LOAD_MAX / 8);
                    if (harm > 0)
                    {
                        a.Hp -= harm;
                        if (a.Hp <= 0) { WildAnimals.Kill(v, w, a, WildCause.GERM); continue; }
                    }
                }
                if (a.Load < SICK_LOAD || (g.Route & GermTune.ROUTE_CONTACT) == 0) continue;
                for (int j = 0; j < web.Animals.Count; j++)
                {
                    WildAnimal b = web.Animals[j];
                    if (b == a || !b.Alive || b.Kind != a.Kind || b.Load > 0) continue;
                    if (Wilds.DistU(v, a.X, a.Y, b.X, b.Y) > CONTACT_U) continue;
                    // The chance out of 1024 is the strain's shedding scaled by the load.
                    long q = (long)g.Shed * a.Load / LOAD_MAX * 4;
                    uint h = Wilds.H(v, (uint)(SALT_SPREAD ^ a.Id), (uint)(b.Id * 131 + w.Eco));
                    if ((h & 1023u) >= q) continue;
                    Pass(v, w, a.G, b, SEED_LOAD, h);
                    break;
                }
            }
        }

        /// <summary>A strain takes in a new animal host, sometimes mutated on the way.</summary>
        private static void Pass(ValeShared v, WildsState w, Strain g, WildAnimal to, int load, uint h)
        {
            Strain m;
            if (Germ.Mutate(g, Mix(h ^ ((ulong)SALT_MUT << 32)), out m)) g = m;
            if (Partner(g) != 0 && WildSwitch.NoSymbionts) return;
            to.G = g;
            to.Load = load;
            WildWeb.Interact(v, w, Partner(g) != 0 ? WildInteract.MUTUAL : WildInteract.INFECT, 1);
        }

        /// <summary>A hunter ate its prey: a strain borne by food or bite goes with the meal.</summary>
        internal static void Bitten(ValeShared v, WildsState w, WildAnimal a, WildAnimal p)
        {
            if (a == null || p == null || !a.Alive || a.Load > 0 || p.Load < SEED_LOAD) return;
            if ((p.G.Route & (GermTune.ROUTE_FOOD | BITE)) == 0) return;
            Pass(v, w, p.G, a, Math.Max(SEED_LOAD, p.Load / 8), Wilds.H(v, (uint)(SALT_SPREAD ^ a.Id), (uint)p.Id));
        }

        /// <summary>Between a parasite and its animal host a vector-borne strain passes either way.</summary>
        internal static void TickAnimal(ValeShared v, WildsState w, WildAnimal a, WildAnimal h)
        {
            if (a == null || h == null || !h.Alive) return;
            uint r = Wilds.H(v, (uint)(SALT_SPREAD ^ a.Id), (uint)(h.Id * 7 + w.Eco));
            if (a.Load >= SEED_LOAD && h.Load == 0 && (a.G.Route & VECTOR) != 0)
                Pass(v, w, a.G, h, SEED_LOAD, r);
            else if (h.Load >= SEED_LOAD && a.Load == 0 && (h.G.Route & VECTOR) != 0)
                Pass(v, w, h.G, a, SEED_LOAD, r);
        }

        /// <summary>A parent's strain goes to its young when it is borne that way.</summary>
        internal static void Vertical(WildAnimal a, WildAnimal b)
        {
            if (a == null || b == null || a.Load < SEED_LOAD || (a.G.Route & VERTICAL) == 0) return;
            if (Partner(a.G) != 0 && WildSwitch.NoSymbionts) return;
            b.G = a.G;
            b.Load = Math.Max(SEED_LOAD, a.Load / 4);
        }

        /// <summary>A predator's bite passes its bite-borne strain into the buddy.</summary>
        internal static void BitBuddy(ValeShared v, WildsState w, WildAnimal a, Sim r)
        {
            if (a != null && (a.G.Route & BITE) != 0) Spill(v, w, a, r);
        }

        /// <summary>A parasite feeding on a buddy passes its vector-borne strain.</summary>
        internal static void TickBuddy(ValeShared v, WildsState w, WildAnimal a, Sim r)
        {
            if (a != null && (a.G.Route & VECTOR) != 0) Spill(v, w, a, r);
        }

        /// <summary>
        /// A strain crosses into a buddy: the vale's germ model seeds the infection, counted as a
        /// spillover, and its record is marked wild when it is new.
        /// </summary>
        private static void Spill(ValeShared v, WildsState w, WildAnimal a, Sim r)
        {
            if (r == null || !r.Alive || a.Load < SEED_LOAD) return;
            if (Partner(a.G) != 0 && WildSwitch.NoSymbionts) return;
            long before = v.Germs != null ? v.Germs.Catches : 0;
            int nextId = v.Germs != null ? v.Germs.NextId : 1;
            StrainRec rec = Germ.Seed(v, r, a.G, Math.Max(SEED_LOAD, a.Load / 100));
            if (rec == null || v.Germs.Catches == before) return;
            if (rec.Id >= nextId) rec.Wild = true;
            v.Germs.Spillovers++;
            WildWeb.Interact(v, w, Partner(a.G) != 0 ? WildInteract.MUTUAL : WildInteract.INFECT, 1);
        }
    }
}
