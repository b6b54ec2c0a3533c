using System;
using System.Collections.Generic;
using Bv = Buddies.Evolution.Organism;

namespace Buddies.PeldeMex {
    /// <summary>Where a genome sits in the history. It records who its parents and
    /// grandparents are, and its siblings and children. It gives its inbreeding
    /// coefficient and how much of its makeup goes back to migrants or to ancestors the
    /// records cannot account for. It also follows the maternal and paternal lines as
    /// far as the recorded pedigree reaches.</summary>
    public sealed class GenFamily {
        public GenLife Self;
        public string Carrier, Sire;
        public bool ParentsElsewhere;      // the lifeline names a parent that is not here

        public double F;                   // expected inbreeding coefficient
        public double Migrant, Unknown;    // share of the genome against an untracked founder

        public readonly string[] Grand = new string[4];    // the parents' parents
        public readonly List<string> FullSibs   = new List<string>();
        public readonly List<string> HalfSibs   = new List<string>();
        public readonly List<string> Children   = new List<string>();

        public string MatriRoot, PatriRoot;
        public int    MatriDepth, PatriDepth;
        public bool   MatriBeyond, PatriBeyond;   // the line runs off the recorded lifeline

        public static GenFamily Of(GenPopulation pop, string id) {
            var f = new GenFamily();
            if (pop == null) return f;
            // With a null pop or an id not found, the result comes back with Self null and every
            // other field at its default.
            var g = pop.Find(id); f.Self = g; if (g == null) return f;

            f.Carrier = g.Carrier; f.Sire = g.Sire;
            // Only a genome with a carrier counts here, and it is flagged when either parent is
            // absent from pop.
            f.ParentsElsewhere = g.Carrier != null && (pop.Find(g.Carrier) == null || pop.Find(g.Sire) == null);

            var gm = pop.Find(g.Carrier); var gs = pop.Find(g.Sire);
            if (gm != null) { f.Grand[0] = gm.Carrier; f.Grand[1] = gm.Sire; }
            if (gs != null) { f.Grand[2] = gs.Carrier; f.Grand[3] = gs.Sire; }

            foreach (var x in pop.Lives) {
                // The genome itself is skipped by reference, so it is never listed as its own
                // sibling or child.
                if (ReferenceEquals(x, g)) continue;
                if (x.Carrier == id || x.Sire == id) f.Children.Add(x.Id);
                // Siblings are taken only among genomes that have a recorded carrier, so two
                // parentless founders are never paired as siblings.
                if (g.Carrier != null && x.Carrier != null) {
                    bool m = x.Carrier == g.Carrier, p = x.Sire == g.Sire;
                    // Sharing both parents makes a full sibling and sharing one makes a half
                    // sibling; the two lists never overlap.
                    if (m && p) f.FullSibs.Add(x.Id);
                    else if (m || p) f.HalfSibs.Add(x.Id);
                }
            }

            f.F = pop.InbreedingOf(id);

            // Untracked DNA: average over the two parents, recursively. A wanderer or a
            // migrant counts wholly as migrant. A node that cannot be found, or lies too
            // deep, counts wholly as unknown.
            var memo = new Dictionary<string, double[]>(StringComparer.Ordinal);
            // The memo is shared by both branches, so an ancestor reached through several paths is
            // worked out once and counts the same each time.
            var share = Share(pop, id, memo, 0);
            f.Migrant = share[0]; f.Unknown = share[1];

            Line(pop, g, true,  out f.MatriRoot, out f.MatriDepth, out f.MatriBeyond);
            Line(pop, g, false, out f.PatriRoot, out f.PatriDepth, out f.PatriBeyond);
            return f;
        }

        /// <summary>{migrant, unknown} -- the genome's share, by expectation, that the
        /// recorded pedigree cannot account for.</summary>
        static double[] Share(GenPopulation pop, string id, Dictionary<string, double[]> memo, int depth) {
            // A missing parent id counts as wholly unknown, e.g. a node with one parent null gives
            // {0, 0.5} from that side.
            if (id == null) return new[] { 0.0, 1.0 };
            double[] v; if (memo.TryGetValue(id, out v)) return v;
            var x = pop.Find(id);
            // Past depth 96 a node counts as unknown. This bounds the recursion even if the
            // records hold a cycle.
            if (x == null || depth > 96) {
                v = new[] { 0.0, 1.0 }; memo[id] = v; return v;
            }
            if (x.Kind == GenKind.Wanderer || x.Kind == GenKind.Migrant) { // a leaf by fiat
                v = new[] { 1.0, 0.0 }; memo[id] = v; return v;
            }
            // A node that has neither parent ends the walk as a fully accounted founder,
            // {0, 0}.
            if (x.Carrier == null && x.Sire == null) { v = new double[2]; memo[id] = v; return v; }
            var a = Share(pop, x.Carrier, memo, depth + 1);
            var b = Share(pop, x.Sire,    memo, depth + 1);
            // Each parent passes on half. A migrant parent and a known-founder parent give {0.5,
            // 0}.
            v = new[] { (a[0] + b[0]) / 2, (a[1] + b[1]) / 2 };
            memo[id] = v; return v;
        }

        /// <summary>Walk a parent line as far as the recorded pedigree can take it --
        /// maternal = the carrier, paternal = the sire -- and say where it runs out.</summary>
        static void Line(GenPopulation pop, GenLife self, bool maternal,
                         out string root, out int depth, out bool beyond) {
            var x = self; depth = 0; beyond = false;
            // The 4096-step guard stops the walk on a cyclic record; the root is then wherever the
            // walk stopped.
            for (int guard = 0; guard < 4096; guard++) {
                string par = maternal ? x.Carrier : x.Sire;
                if (par == null) break;
                // A migrant, or a genome with a negative Row that is not a sandbox, is taken as
                // the edge of the recorded lifeline even though a parent is named.
                if (x.Kind == GenKind.Migrant || (x.Row < 0 && x.Kind != GenKind.Sandbox)) {
                    beyond = true; break;                  // off the recorded lifeline
                }
                var p = pop.Find(par);
                if (p == null) { beyond = true; break; }
                x = p; depth++;
            }
            // When nothing is crossed, the root is self and the depth is 0.
            root = x.Id;
        }
    }
}
