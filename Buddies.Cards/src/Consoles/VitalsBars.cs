/*
 * Fills a caller-supplied array of Bar rows for the vitals card from a sim's life clock, chemistry
 * and organs. Build writes rows 0 to 7 from the life clock and seven chemistry channels. It then
 * adds either two fixed organ rows or one row per present organ from the organ report, and returns
 * how many rows it filled. Every row goes through Set first, which takes its id, label, class and
 * heading from the parallel tables by row index and turns a raw 0-255 value into a percentage.
 * Organ rows of a full body then get their own name, id and efficiency colour written over those
 * defaults.
 */
using System;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Cards.Consoles
{
    /// <summary>
    /// The vitals card's bars: the ten defaults, or one row per present organ for a full body.
    /// </summary>
    public static class VitalsBars
    {
        public const string TITLE = "VITALS · live biochemistry";
        public const string KSUB =
            "The numbers a doctor would take first. Vitality is how much life is left in the "
            + "body; the drives are what buddy is being pushed to do about it; the organs are the "
            + "ones that can actually fail.";
        /// <summary>
        /// COUNT is the row count without a full body and also the shortest rows array Build
        /// accepts.
        /// </summary>
        public const int COUNT = 10, MAX = 72;

        /// <summary>
        /// Four parallel tables indexed by row; a non-null SECTION entry starts a heading above
        /// that row, so drives begin at row 5 and organs at row 8.
        /// </summary>
        private static readonly string[] IDS = { "c_age", "c_glu", "c_o2", "c_atp", "c_co2",
                                                 "d_hun", "d_fat", "d_pain", "o_brain", "o_meta" };
        private static readonly string[] LABELS = { "vitality", "glucose", "oxygen", "ATP", "CO2",
                                                    "hunger", "fatigue", "pain", "brain", "metabolism" };
        private static readonly string[] CLS = { "age", "glu", "o2", "atp", "co2",
                                                 "drv", "drv", "drv", "org", "org" };
        private static readonly string[] SECTION = { null, null, null, null, null,
                                                     "drives (want low)", null, null, "organs (lifeforce)", null };
        /// <summary>
        /// Efficiency colours, used only on organ rows of a full body; plain rows take their colour
        /// from their class in Set.
        /// </summary>
        private static readonly Color OrgGreen = new Color(0.36f, 0.85f, 0.55f);
        private static readonly Color OrgAmber = new Color(1f, 0.71f, 0.33f);
        private static readonly Color OrgRed = new Color(1f, 0.36f, 0.42f);

        public struct Bar
        {
            public string Id, Label, Cls, Section, Text;
            public float Value, Pct;
            public Color Color;
        }

        /// <summary>rows is caller-owned so the 10-plain-bars case allocates nothing but the Bars.</summary>
        public static int Build(Sim sim, Bar[] rows)
        {
            // An array shorter than COUNT yields 0 rows rather than a partial fill.
            if (sim == null || rows == null || rows.Length < COUNT) return 0;
            var c = sim.Chem;
            // Share of the lifespan used, capped at 1. For example, Bio 300 of Lifespan 1200 gives
            // 0.25, so vitality is 0.75 * 255 = 191.25, shown as 75%. A zero lifespan reads as
            // full vitality.
            double life = sim.Lifespan != 0 ? Math.Min(1.0, sim.Clocks.Bio / (double)sim.Lifespan) : 0;
            Set(rows, 0, Math.Max(0, 1.0 - life) * 255);
            Set(rows, 1, ConsoleKit.Ch(c, 1));
            Set(rows, 2, ConsoleKit.Ch(c, 5));
            Set(rows, 3, ConsoleKit.Ch(c, 2));
            Set(rows, 4, ConsoleKit.Ch(c, 6));
            Set(rows, 5, ConsoleKit.Ch(c, 16));
            Set(rows, 6, ConsoleKit.Ch(c, 17));
            Set(rows, 7, ConsoleKit.Ch(c, 18));
            if (!Buddies.Evolution.Organism.Body.IsBody(sim))
            {
                Set(rows, 8, Organ(sim, 0));
                Set(rows, 9, Organ(sim, 1));
                return COUNT;
            }
            // every present organ, from row 8 on, as far as rows reaches.
            int n = 8;
            var ors = Reports.OrganReport(sim);
            // The loop stops once rows is full, so organs beyond its length are dropped; absent
            // organs take no row.
            for (int i = 0; i < ors.Count && n < rows.Length; i++)
            {
                OrganRow o = ors[i];
                if (!o.Present) continue;
                Set(rows, n, o.Stl);
                string nm = o.Name ?? ORG.Name(o.Id);
                rows[n].Label = nm;
                rows[n].Id = "o_" + o.Id;
                rows[n].Section = n == 8 ? "organs (lifeforce)" : null;
                // A dead organ is always red; otherwise efficiency above 0.66 is green, above 0.33
                // amber, and anything lower red.
                rows[n].Color = o.Dead ? OrgRed : o.Eff > 0.66 ? OrgGreen : o.Eff > 0.33 ? OrgAmber : OrgRed;
                if (o.Dead) rows[n].Text = "dead";
                n++;
            }
            if (n == 8 && rows.Length > 8)
            {
                // a body with no organ present still gets one row saying so.
                Set(rows, 8, 0);
                rows[8].Label = "no organ";
                rows[8].Section = "organs (lifeforce)";
                n = 9;
            }
            return n;
        }

        /// <summary>An organ's value from the sim's table; 0 when it is missing or NaN.</summary>
        private static double Organ(Sim sim, int id)
        {
            double v;
            return sim.Organs != null && sim.Organs.TryGetValue(id, out v) && !double.IsNaN(v) ? v : 0;
        }

        /// <summary>Raw 0-255 value -> bar: Pct is its 0-100 share, clamped and rounded to one
        /// decimal.</summary>
        private static void Set(Bar[] rows, int i, double val)
        {
            // Only Pct is clamped; Value keeps the raw number. For example, 128 gives 50.196, and
            // the floor step below rounds it to 50.2.
            float pct = (float)Math.Max(0, Math.Min(100, val / 255.0 * 100));
            // Rows past the tables, meaning organ rows from 10 on, fall back to the generic organ
            // id, label and class, which Build then overwrites.
            string cls = i < CLS.Length ? CLS[i] : "org";
            rows[i] = new Bar
            {
                Id = i < IDS.Length ? IDS[i] : "o_",
                Label = i < LABELS.Length ? LABELS[i] : "organ",
                Cls = cls,
                Section = i < SECTION.Length ? SECTION[i] : null,
                Value = (float)val,
                Pct = Mathf.Floor(pct * 10f + 0.5f) / 10f,
                Text = ConsoleKit.Num(val),
                Color = cls == "age" ? NorvanorCss.Bad : cls == "drv" ? NorvanorCss.Warn
                      : cls == "org" ? NorvanorCss.Accent2 : NorvanorCss.Accent,
            };
        }
    }
}
