/*
 * Bridges organism reports to drawing data. Plan copies a form report into an EvoPlan with segment
 * and feature counts clamped, and DrawPlan chooses between that gene plan and a bipedal plan built
 * from live traits. The mass helpers keep MassScale as current over adult mass, GeneHue reads a
 * sim's hue from its form report, and Live copies a trait tree into a new TraitTree.
 */
using System;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;

namespace Buddies.Evolution.View.Form
{
    public static class FormAdapter
    {
        public static EvoPlan Plan(Organism.FormReport r)
        {
            EvoPlan p = new EvoPlan
            {
                Form = r.Form, Cover = r.Cover,
                Segments = System.Math.Max(1, System.Math.Min(4, r.Segments)),
                Tail = r.Tail, TailLen = r.TailLen, Elongation = r.Elongation, LimbLen = r.LimbLen, LimbGirth = r.LimbGirth, Neck = r.Neck
            };
            // All four segment slots are copied regardless of Segments, so the report arrays must
            // hold four entries and two kind columns.
            for (int i = 0; i < 4; i++) { p.Pairs[i] = r.Pairs[i]; p.Kind[i, 0] = r.Kind[i, 0]; p.Kind[i, 1] = r.Kind[i, 1]; p.SegLen[i] = r.SegLen[i]; p.SegGirth[i] = r.SegGirth[i]; }
            // Claws are forced to 0 for form 0. Under integer division, Spines rounds r/85 and
            // Jaws rounds r/128 to the nearest whole number. For example, Spines 128 gives 341/170
            // = 2 and Jaws 64 gives 256/256 = 1, before clamping.
            p.Claws = r.Form == 0 ? 0 : System.Math.Max(0, System.Math.Min(3, r.Claws)); p.Spines = System.Math.Max(0, System.Math.Min(3, (2 * r.Spines + 85) / 170)); p.Jaws = System.Math.Max(0, System.Math.Min(2, (2 * r.Jaws + 128) / 256));
            p.TailClub = r.TailClub >= 64 ? 1 : 0;
            p.MassScale = MassScaleOf(r);
            return p;
        }
        /// <summary>
        /// The gene plan is returned as is when Printable or null; otherwise a bipedal plan from
        /// live traits is built, keeping the gene plan's MassScale.
        /// </summary>
        public static EvoPlan DrawPlan(EvoPlan genes, TraitTree live) { if (EvoFormLook.Printable || genes == null) return genes; EvoPlan p = EvoPlan.Bipedal(live); p.MassScale = genes.MassScale; return p; }
        /// <summary>
        /// Adult mass at or below 1e-4 yields 1 instead of dividing by it; for example, mass 3 and
        /// adult mass 6 give 0.5.
        /// </summary>
        public static float MassScaleOf(Organism.FormReport r) { return r.AdultMass > 1e-4f ? r.Mass / r.AdultMass : 1f; }
        /// <summary>Live mass from the genome composition. The plan hull is NOT the mass source.</summary>
        public static bool Refresh(EvoPlan p, Organism.FormReport r) { p.MassScale = MassScaleOf(r); return false; }
        /// <summary>
        /// Returns −1 when there is no sim or form, or when the report is invalid or has no traits.
        /// </summary>
        public static int GeneHue(Organism.Sim sim)
        {
            if (sim == null || sim.Form == null) return -1;
            Organism.FormReport r = Organism.Reports.FormOf(sim);
            return r.Valid && r.Traits != null ? r.Traits.hue : -1;
        }
            /// <summary>
            /// Field-by-field copy into a fresh tree, so later changes to the source do not reach
            /// the result.
            /// </summary>
            public static TraitTree Live(Evolution.Traits.TraitTree s)
            {
                return new TraitTree
                {
                    hue = s.hue, hueSpread = s.hueSpread, hueDir = s.hueDir, sat = s.sat, light = s.light, limbShift = s.limbShift,
                    bellyOn = s.bellyOn, bellyShift = s.bellyShift, bellyLight = s.bellyLight,
                    girth = s.girth, stature = s.stature, headFrac = s.headFrac, cheek = s.cheek, blushOn = s.blushOn, blushHue = s.blushHue, asymEar = s.asymEar, asymHorn = s.asymHorn, asymCheek = s.asymCheek,
                    legLen = s.legLen, armLen = s.armLen, furLen = s.furLen, furSpike = s.furSpike, furDens = s.furDens, furDroop = s.furDroop, furTip = s.furTip, mane = s.mane,
                    earType = s.earType, earSize = s.earSize, hornType = s.hornType, hornLen = s.hornLen, hornCurl = s.hornCurl, hornBands = s.hornBands, hornHue = s.hornHue, crest = s.crest, crestHue = s.crestHue,
                    eyeCount = s.eyeCount, eyeSize = s.eyeSize, eyeSpread = s.eyeSpread,
                    irisHue = s.irisHue, irisHue2 = s.irisHue2, pupil = s.pupil, lash = s.lash, sclera = s.sclera, blinkRate = s.blinkRate, blinkPhase = s.blinkPhase,
                    browTilt = s.browTilt, teeth = s.teeth, cacheKey = s.cacheKey,
                    markStyle = s.markStyle, markCount = s.markCount, markHue = s.markHue, markSize = s.markSize, stitches = s.stitches,
                    pawSize = s.pawSize, claws = s.claws, tail = s.tail, antenna = s.antenna, wingStub = s.wingStub,
                    glow = s.glow, wire = s.wire, scan = s.scan, translu = s.translu,
                    archetype = s.archetype, archAmt = s.archAmt, tempo = s.tempo, style = s.style, styleAmt = s.styleAmt
                };
            }
    }
}
