using System;
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Mulberry32 = Buddies.Evolution.Organism.Mulberry32;

namespace Buddies.Data.Circuit
{
    /// <summary>The daily SIGNAL tasks and their deterministic shuffle, seeded by the day string.</summary>
    public static class SignalTasks
    {
        public static readonly string[] Kinds = { "win_any", "win_elem", "win_mode", "scan", "salvage", "earn", "collect_form" };
        static readonly string[] ELEMS = { "THERMAL", "CRYO", "VOLT", "CORROSIVE", "NEUTRAL" }; // NEUTRAL ≈ PLASMA/KINETIC, no single basic element
        static readonly string[,] MODES = { { "trio", "TRIO" }, { "squad", "SQUAD" }, { "single", "SINGLE" } };
        static readonly string[] FORMS = { "Bipedal", "Quadrupedal", "Aerial", "Serpentine", "Arachnoid", "Geometric", "Monolithic", "Amorphous" };

        public const int AllBonus = 20;

        /// <summary>A task counts toward a match whose rival leans toward this basic element. NEUTRAL rivals
        /// are PLASMA/KINETIC ones. ("" — no rival — counts for nothing.)</summary>
        public static bool ElemMatches(SignalTask t, string rivalBasicElement)
        {
            string e = (rivalBasicElement ?? "").ToUpperInvariant();
            // NEUTRAL has no rival element of its own, so it matches PLASMA or KINETIC. A null
            // rival becomes "" and matches no task.
            return t.Elem == "NEUTRAL" ? (e == "PLASMA" || e == "KINETIC") : e == t.Elem;
        }

        /// <summary>Does an event count toward a task? "win" counts for win_any, for win_elem when the
        /// rival leans to its element, and for win_mode in its mode; "scan", "salvage" and "earn" count
        /// for their own kinds. A live task (collect_form) is read from the archive, never counted.</summary>
        public static bool Counts(SignalTask t, string kind, string elem, string mode)
        {
            if (t == null || t.Live) return false;
            switch (t.Kind)
            {
                case "win_any": return kind == "win";
                case "win_elem": return kind == "win" && ElemMatches(t, elem);
                case "win_mode": return kind == "win" && mode == t.Mode;
                default: return kind == t.Kind;
            }
        }

        /// <summary>Adds n to a task's progress, capped at its Need; true only when this tick completes it.</summary>
        public static bool Tick(SignalTask t, ref int got, int n)
        {
            if (got >= t.Need || n <= 0) return false;
            got = Math.Min(t.Need, got + n);
            return got >= t.Need;
        }

        /// <summary>Three of the seven kinds, drawn by a daily Mulberry32, each with its Need, Label and Reward.</summary>
        public static List<SignalTask> ForDay(string day)
        {
            // A null day hashes the same as an empty string, so both give the same three tasks.
            Mulberry32 rng = new Mulberry32(Rng.Fnv1a(day ?? ""));
            List<int> picked = new List<int>(3);
            // Draws until three distinct indices are picked, so a repeated index uses up an extra
            // draw and shifts every value drawn after it for that day.
            while (picked.Count < 3) { int k = (int)(rng.Next() * Kinds.Length); if (!picked.Contains(k)) picked.Add(k); }
            List<SignalTask> tasks = new List<SignalTask>(3);
            foreach (int k in picked)
            {
                SignalTask t = new SignalTask { Kind = Kinds[k] }; int hard = 0;
                switch (t.Kind)
                {
                    case "win_any":
                        // Need is 3 to 5. With no hard bonus the reward is 10 + Need*4, for
                        // example 3 gives 22.
                        t.Need = 3 + (int)(rng.Next() * 3);
                        t.Label = "WIN " + t.Need + " BATTLES";
                        break;
                    case "win_elem":
                        t.Elem = ELEMS[(int)(rng.Next() * ELEMS.Length)];
                        t.Need = 2; hard = 8;
                        t.Label = "WIN " + t.Need + " vs " + (t.Elem == "NEUTRAL" ? "PLASMA- OR KINETIC" : t.Elem) + "-LEANING FOES";
                        break;
                    case "win_mode":
                        int m = (int)(rng.Next() * 3);
                        t.Mode = MODES[m, 0]; t.ModeName = MODES[m, 1];
                        t.Need = 2; hard = 6;
                        t.Label = "WIN " + t.Need + " " + t.ModeName + " MATCHES";
                        break;
                    case "scan":
                        t.Need = 1 + (int)(rng.Next() * 2);
                        hard = 4;
                        // Picks the singular or plural ending by Need, which is only ever 1 or 2.
                        t.Label = "RUN " + t.Need + " RECOVER" + (t.Need > 1 ? "IES" : "Y");
                        break;
                    case "salvage":
                        t.Need = 2 + (int)(rng.Next() * 3);
                        hard = 5;
                        t.Label = "DEPLOY " + t.Need + " SALVAGE CHARGES";
                        break;
                    case "earn":
                        // Need is 40 to 80 in steps of 10. The reward uses 0.15 per bit, so 40
                        // gives 10 + 6 = 16.
                        t.Need = 40 + (int)(rng.Next() * 5) * 10;
                        t.Label = "EARN " + t.Need + " BITS FROM BATTLE POTS";
                        break;
                    case "collect_form":
                        t.Form = FORMS[(int)(rng.Next() * FORMS.Length)];
                        t.Need = 1; t.Live = true; hard = 10;
                        t.Label = "HOLD A " + t.Form.ToUpperInvariant() + " IN YOUR ARCHIVE";
                        break;
                }
                // Reward is 10 plus Need times 4 (0.15 for earn), rounded, plus the per-kind hard
                // bonus. For example, scan with Need 2 gives 18 + 4 = 22.
                t.Reward = JsMath.RoundInt(10 + t.Need * (t.Kind == "earn" ? 0.15 : 4)) + hard;
                tasks.Add(t);
            }
            return tasks;
        }
    }
}
