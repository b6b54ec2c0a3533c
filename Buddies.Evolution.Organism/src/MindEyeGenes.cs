/*
 * Builds track C's founder mind block by writing genes into consecutive slots from 4000 through
 * the FounderBlock passed in. FounderBlock first derives ten knobs from b.D, nine of them clamped.
 * It then writes one MindLobe gene per LOBES row, one MindTract gene per TRACTS row, two Act
 * genes, one Routine gene per founder routine and twenty Material genes. Lobes and tracts share
 * Inst's kind + 1 numbering, so tract ends line up with lobe instances.
 */
using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>Track C's founder eye: 7 lobes + 16 tracts + the 2 actions +
    /// the founder routines + 20 seed bundles.</summary>
    public static class MindEyeGenes
    {
        /// <summary>
        /// Instance number for a kind is kind + 1, used by both MakeLobe and MakeTract; tract (18,
        /// 7, 2) therefore links source instance 19, the kind-18 lobe, to destination 8.
        /// </summary>
        private static int Inst(int kind) { return kind + 1; }

        /// <summary>
        /// Bounds v to [lo, hi]; with lo = 1 and hi = 30, 0 becomes 1 and 31 becomes 30.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }

        // (kind, W, H)
        private static readonly int[][] LOBES =
        {
            new[] { 17, 16, 6 },
            new[] { 18, 12, 6 },
            new[] { 19,  5, 2 },
            new[] { 20,  8, 1 },
            new[] { 21,  6, 2 },
            new[] { 22,  4, 4 },
            new[] { 23,  4, 4 }
        };

        // (src, dst, fanIn)
        private static readonly int[][] TRACTS =
        {
            new[] { 18,  7, 2 },
            new[] { 18,  4, 2 },
            new[] { 18,  8, 1 },
            new[] { 17,  7, 2 },
            new[] { 23,  7, 1 },
            new[] { 23,  8, 1 },
            new[] { 22,  8, 1 },
            new[] { 20,  8, 1 },
            new[] { 21,  4, 1 },
            new[] { 19,  4, 1 },
            new[] {  6, 17, 1 },
            new[] {  5, 18, 1 },
            new[] { 17, 19, 1 },
            new[] {  3, 20, 1 },
            new[] {  5, 21, 1 },
            new[] {  1, 22, 1 }
        };

        /// <summary>The founder's mind block: lobes, tracts, actions, routines and
        /// seed bundles, in slot order from slot 4000.</summary>
        internal static void FounderBlock(FounderBlock b)
        {
            // Slots go one per gene in write order: lobes 4000 to 4006, tracts 4007 to 4022, acts
            // 4023 and 4024, routines from 4025, then the 20 bundles.
            int z = 4000;
            // Each knob is a base shifted by b.D over the given range, then clamped; eyeSal
            // shifted by -120 gives 130, inside [0, 1000].
            int eyeSal  = Clamp(250 + b.D(-120, 120), 0, 1000);
            int eyeDul  = Clamp(6 + b.D(-2, 3), 1, 30);
            int eyeVis  = Clamp(500 + b.D(-150, 150), 50, 1000);
            int earSal  = Clamp(80 + b.D(-40, 40), 0, 1000);
            int earDul  = Clamp(350 + b.D(-120, 120), 0, 1000);
            int earHear = Clamp(350 + b.D(-100, 100), 50, 1000);
            // gest stays 0 unless the first b.D(0, 9) call returns 7 or more; only then is a
            // second b.D call made, so the call count here varies by one.
            int gest = b.D(0, 9) < 7 ? 0 : b.D(1, 5);
            int hashC = Clamp(2 + b.D(-1, 1), 0, 4);
            int surp = Clamp(600 + b.D(-80, 80), 100, 1000);
            int pain = Clamp(400 + b.D(-150, 150), 0, 1000);
            foreach (int[] lb in LOBES)
            {
                int k = lb[0];
                int[] learn;
                // FounderEye's four arguments differ per kind, mixing fixed numbers with the knobs
                // above; kind 23 is the only LOBES row that reaches the default.
                switch (k)
                {
                    case 17:
                        learn = MindLearn.FounderEye(2, eyeSal, eyeDul, eyeVis);
                        break;
                    case 18:
                        learn = MindLearn.FounderEye(3, earSal, 2, 1000);
                        break;
                    case 19:
                        learn = MindLearn.FounderEye(50, earDul, 200, earHear);
                        break;
                    case 20:
                        learn = MindLearn.FounderEye(surp, 1, 600, gest);
                        break;
                    case 21:
                        learn = MindLearn.FounderEye(50, pain, 100, 0);
                        break;
                    case 22:
                        learn = MindLearn.FounderEye(200, 10, hashC, 500);
                        break;
                    default:
                        learn = MindLearn.FounderEye(1000, 1000, 160, 0);
                        break;
                }
                float[] q = MindGenome.POS[k];
                b.AddTo(z, 12, MakeLobe(k, lb[1], lb[2], MindGenome.RoleOfKind(k), q[0], q[1], q[2], learn), false);
                z++;
            }
            foreach (int[] tr in TRACTS)
            {
                // Every tract gets kind 0, plasticity on and init 13; only endpoints and fanIn
                // vary.
                b.AddTo(z, 12,
                    MakeTract(Inst(tr[0]), Inst(tr[1]), 0, tr[2], true, 13), false);
                z++;
            }
            // Actions 32 and 33 follow the tracts; MindEyeText.Notable reports action 32 as the
            // unsure closer look.
            b.AddTo(z++, 13, MakeAct(32), false);
            b.AddTo(z++, 13, MakeAct(33), false);
            foreach (int[] routine in MindWays.FounderRoutines())
                b.AddTo(z++, 13, MakeRoutine(routine), false);
            for (int j = 0; j < 20; j++)
                b.AddTo(z++, 12, MakeMaterial(MindWays.FounderBundle(j)), false);
            // z is one past the last slot written. With R routines the last slot is 4044 + R,
            // which trips the check once R reaches 1956; all genes are already added when it
            // throws.
            if (z - 1 > 5999)
                throw new InvalidOperationException("track C's founder block ran past SLOT_MIND_LAST");
        }

        private static Gene MakeLobe(int kind, int w, int h, int role, float cx, float cy, float cz, int[] learn)
        {
            Gene g = new Gene();
            g.Type = GeneType.MindLobe;
            g.Inst = Inst(kind);
            g.LKind = kind;
            g.Role = role;
            g.PosX = MindGenome.PosByte(cx);
            g.PosY = MindGenome.PosByte(cy);
            g.PosZ = MindGenome.PosByte(cz);
            g.Parent = 0;
            g.BornGen = 0;
            g.W = w;
            g.H = h;
            g.Wta = false;
            g.SvRule = SvRule.PassRule();
            g.Header = GeneHeader.Mk(new[] { "*" }, 0);
            g.Learn = learn;
            return g;
        }

        private static Gene MakeTract(int src, int dst, int kind, int fanIn, bool plastic, int init)
        {
            Gene g = new Gene();
            g.Type = GeneType.MindTract;
            g.SrcInst = src;
            g.DstInst = dst;
            g.Kind = kind;
            g.FanIn = fanIn;
            g.Plastic = plastic;
            g.Init = init;
            g.SvRule = SvRule.PassRule();
            g.Header = GeneHeader.Mk(new[] { "*" }, 0);
            return g;
        }

        private static Gene MakeAct(int action)
        {
            Gene g = new Gene();
            g.Type = GeneType.Act;
            g.Action = action;
            g.Gain = 128;
            g.Header = GeneHeader.Mk(new[] { "*" }, 0);
            return g;
        }

        private static Gene MakeRoutine(int[] routine)
        {
            Gene g = new Gene();
            g.Type = GeneType.Routine;
            // Cloned, so later edits to the array FounderRoutines returned do not reach the gene.
            g.Vals = (int[])routine.Clone();
            g.Header = GeneHeader.Mk(new[] { "*" }, 0);
            return g;
        }

        private static Gene MakeMaterial(int[] prog)
        {
            Gene g = new Gene();
            g.Type = GeneType.Material;
            // Unlike MakeRoutine, prog is stored without copying, so the gene shares the array
            // FounderBundle returned.
            g.Vals = prog;
            g.Header = GeneHeader.Mk(new[] { "*" }, 0);
            return g;
        }
    }
}
