using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Cards.Consoles
{
    /// <summary>The fast read of what changes every tick: the brain's own state (each lobe's
    /// neuron values, the action that won) and nothing else. Everything slower comes from
    /// <see cref="Reports.BrainActivity"/>, which is copied in here whenever a new one is
    /// given.</summary>
    public sealed class LiveBrain
    {
        /// <summary>The last report, kept between reads and overwritten in place rather than
        /// rebuilt every tick.</summary>
        public readonly BrainActivityReport R = new BrainActivityReport
        {
            Lobes = new List<LobeView>(),
            Actions = new List<ActionValue>(),
            ActionName = "rest",
            DecisionWinner = -1
        };

        /// <summary>
        /// Scratch buffer with its capacity set up front.
        /// </summary>
        readonly List<double> _tmp = new List<double>(256);

        /// <summary>Clears the lobes when nobody is loaded.
        /// <paramref name="slow"/> is the last <see cref="Reports.BrainActivity"/>: everything
        /// except the activations and the action is copied from it, so a tick only refills those.</summary>
        public BrainActivityReport Refresh(Sim sim, BrainActivityReport slow)
        {
            // R itself is returned every call, so callers hold a live view that the next Refresh
            // overwrites.
            BrainActivityReport A = R;
            if (slow != null)
            {
                // The slow report's members are shared by reference, not copied, so R sees
                // whatever the slow report holds.
                A.M19 = slow.M19; A.M21 = slow.M21; A.M22 = slow.M22; A.M26 = slow.M26;
                A.M27 = slow.M27; A.M28 = slow.M28; A.M30 = slow.M30; A.M31 = slow.M31; A.M36 = slow.M36;
                A.DendCount = slow.DendCount; A.PlasticDends = slow.PlasticDends;
                A.Attend = slow.Attend; A.Lp = slow.Lp; A.Goal = slow.Goal;
                A.Mastery = slow.Mastery; A.Plasticity = slow.Plasticity;
            }
            Brain B = sim != null ? sim.Brain : null;
            float[] n = sim != null ? sim.Neurons : null;
            // When there is no brain or neuron array, the lobes are cleared but the slow fields
            // and the last action are kept.
            if (B == null || n == null) { A.Lobes.Clear(); return A; }
            while (A.Lobes.Count > B.Lobes.Count) A.Lobes.RemoveAt(A.Lobes.Count - 1);
            for (int li = 0; li < B.Lobes.Count; li++)
            {
                Lobe lb = B.Lobes[li];
                // Spawned lobes append their grown neurons after the base block, so a view holds
                // Size + Grown.Count cells.
                int size = lb.Size + (lb.Spawned ? lb.Grown.Count : 0);
                LobeView lv;
                if (li < A.Lobes.Count) lv = A.Lobes[li];
                else
                {
                    lv = new LobeView();
                    A.Lobes.Add(lv);
                }
                // The cell array is reallocated only when the size changes.
                if (lv.Cells == null || lv.Cells.Length != size) lv.Cells = new double[size];
                int act = 0;
                double mx = 0;
                for (int j = 0; j < lb.Size; j++)
                {
                    double v = n[lb.Offset + j];
                    // Values are clamped to 0..255 for display. A cell counts as active above 12,
                    // and Max starts at 0, so it is never negative.
                    if (v < 0) v = 0; else if (v > 255) v = 255;
                    lv.Cells[j] = v;
                    if (v > 12) act++;
                    if (v > mx) mx = v;
                }
                if (lb.Spawned)
                {
                    for (int j = 0; j < lb.Grown.Count; j++)
                    {
                        // Grown neurons are addressed by absolute index into the neuron array, not
                        // by the lobe's offset.
                        double v = n[lb.Grown[j]];
                        if (v < 0) v = 0; else if (v > 255) v = 255;
                        lv.Cells[lb.Size + j] = v;
                        if (v > 12) act++;
                        if (v > mx) mx = v;
                    }
                }
                lv.Id = lb.Id; lv.W = lb.W; lv.H = lb.H; lv.Size = size;
                lv.Wta = lb.Wta; lv.Input = lb.Input; lv.Spawned = lb.Spawned;
                lv.Active = act; lv.Max = mx;
            }
            A.NeuronCount = B.NeuronCount;
            A.Action = sim.LastAction;
            // An action index outside the table reads as "rest".
            A.ActionName = sim.LastAction >= 0 && sim.LastAction < Norvanor.ACTIONS.Length ? Norvanor.ACTIONS[sim.LastAction] : "rest";
            A.DecisionWinner = sim.DecWinner;
            return A;
        }
    }
}
