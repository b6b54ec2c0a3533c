using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// What a genome can do and feel: its action slots (decision cells), its drive channels and
    /// what its stimulus lobe reads. A genome without Act or Drive genes has the legacy
    /// repertoire: the six strip actions and the eight classic drives, all at unit gain.
    /// </summary>
    public sealed class Repertoire
    {
        /// <summary>The actions every body has, in slot order (Norvanor.ACTIONS).</summary>
        static readonly int[] BASE_ACTS = { 0, 1, 2, 3, 4, 5 };
        /// <summary>The classic drives: hunger, fatigue, pain, fear, loneliness, boredom, curiosity, mastery.</summary>
        static readonly int[] BASE_DRIVES = { 16, 17, 18, 19, 20, 21, 22, 23 };
        /// <summary>What the stimulus lobe reads in every genome.</summary>
        static readonly int[] BASE_STIMS = { 1, 2, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 26, 27, 28, 29, 30, 31 };
        /// <summary>What a body's stimulus lobe reads besides: its stores and the signals from outside.</summary>
        static readonly int[] BODY_STIMS =
        {
            24, 46, 41, 47, Norvanor.INPUT_GUT, Norvanor.INPUT_WATER, Norvanor.INPUT_PARTNER,
            Norvanor.INPUT_BABY, Norvanor.INPUT_RIVAL,
        };
        public const int ACT_COURT = 6, ACT_TEND = 7, ACT_DRINK = 8;

        public bool IsLegacy;
        /// <summary>Action id per slot.</summary>
        public int[] Acts;
        /// <summary>Gain per slot, 128 = unity.</summary>
        public int[] ActGain;
        /// <summary>Slot per action id (0..63), -1 when the genome lacks it.</summary>
        public int[] SlotOfAct;
        /// <summary>Drive chemical per drive cell.</summary>
        public int[] Drives;
        public int[] DriveGain;
        /// <summary>Chemical, or a Norvanor.INPUT_ signal, per stimulus cell.</summary>
        public int[] StimMap;
        public int SlotCourt = -1, SlotTend = -1, SlotDrink = -1;

        public int A { get { return Acts.Length; } }
        public int D { get { return Drives.Length; } }

        public int SlotOf(int act) { return act >= 0 && act < SlotOfAct.Length ? SlotOfAct[act] : -1; }
        public int DriveIndex(int chem) { for (int i = 0; i < Drives.Length; i++) if (Drives[i] == chem) return i; return -1; }

        /// <summary>The name of the action in a slot.</summary>
        public string ActName(int slot)
        {
            if (slot < 0 || slot >= Acts.Length) return "rest";
            return NameOf(Acts[slot]);
        }

        /// <summary>An action id's name (Norvanor.ACTIONS).</summary>
        public static string NameOf(int a)
        {
            return a >= 0 && a < Norvanor.ACTIONS.Length ? Norvanor.ACTIONS[a] : "act " + a;
        }

        public static Repertoire Of(Genome g)
        {
            var acts = new List<int>(BASE_ACTS);
            var actGain = new List<int>();
            for (int i = 0; i < acts.Count; i++) actGain.Add(128);
            var drives = new List<int>(BASE_DRIVES);
            var driveGain = new List<int>();
            for (int i = 0; i < drives.Count; i++) driveGain.Add(128);
            bool legacy = true;
            if (g != null && g.Genes != null)
                foreach (Gene ge in g.Genes)
                {
                    if (ge.Type == GeneType.Act)
                    {
                        legacy = false;
                        if (ge.Action < 0 || ge.Action >= B22Ids.N_ACT_MAX) continue;
                        // A repeated action keeps its first slot; the later gene sets the gain.
                        int at = acts.IndexOf(ge.Action);
                        if (at < 0) { acts.Add(ge.Action); actGain.Add(ge.Gain); }
                        else actGain[at] = ge.Gain;
                    }
                    else if (ge.Type == GeneType.Drive)
                    {
                        legacy = false;
                        if (ge.Chem < 0 || ge.Chem >= 512) continue;
                        int at = drives.IndexOf(ge.Chem);
                        if (at < 0) { drives.Add(ge.Chem); driveGain.Add(ge.Gain); }
                        else driveGain[at] = ge.Gain;
                    }
                }
            var r = new Repertoire
            {
                IsLegacy = legacy,
                Acts = acts.ToArray(), ActGain = actGain.ToArray(),
                Drives = drives.ToArray(), DriveGain = driveGain.ToArray(),
                SlotOfAct = new int[B22Ids.N_ACT_MAX],
            };
            for (int i = 0; i < r.SlotOfAct.Length; i++) r.SlotOfAct[i] = -1;
            for (int i = 0; i < r.Acts.Length; i++) r.SlotOfAct[r.Acts[i]] = i;
            r.SlotCourt = r.SlotOf(ACT_COURT);
            r.SlotTend = r.SlotOf(ACT_TEND);
            r.SlotDrink = r.SlotOf(ACT_DRINK);
            var stims = new List<int>(BASE_STIMS);
            if (Body.IsBodyGenome(g)) stims.AddRange(BODY_STIMS);
            r.StimMap = stims.ToArray();
            return r;
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(IsLegacy ? "legacy " : "").Append(A).Append(" acts:");
            for (int i = 0; i < Acts.Length; i++) sb.Append(' ').Append(NameOf(Acts[i]));
            sb.Append("; ").Append(D).Append(" drives:");
            for (int i = 0; i < Drives.Length; i++) sb.Append(' ').Append(Drives[i]);
            return sb.ToString();
        }
    }
}
