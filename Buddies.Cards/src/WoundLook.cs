using System;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Cards
{
    /// <summary>
    /// Turns a buddy's wounds into scar patches on its BuddyDetail, and into
    /// short lines of text for the card.
    /// </summary>
    public static class WoundLook
    {
        // wound kinds
        private const int KIND_BITE = 1;
        private const int KIND_PUNCTURE = 2;
        private const int KIND_BRUISE = 3;
        private const int KIND_FRACTURE = 4;
        private const int KIND_STRAIN = 5;
        private const int KIND_BURN = 6;
        private const int KIND_FROST = 7;
        private const int KIND_INJURED = 8;
        private const int KIND_POISON = 9;
        private const int KIND_FIRST_AID = 10;
        private const int KIND_CRASH = 17;

        // wound stages
        private const int STAGE_BLEED = 0;
        private const int STAGE_CLOSE = 1;
        private const int STAGE_CLOT = 2;
        private const int STAGE_HEALED = 4;

        // body parts
        private const int PART_HEAD = 0;
        private const int PART_BODY = 1;
        private const int PART_LEG_FL = 10;
        private const int PART_PAW = 26;
        private const int PART_TAIL = 30;

        public static void Fill(Sim sim, BuddyDetail d)
        {
            if (d == null) return;
            HurtLife l = Hurt.Of(sim);
            // Without hurt data the limp is reset but the existing scars are left untouched.
            if (l == null) { d.Limp = 0f; return; }

            // Keep the healed plain scars already there, packed to the head of
            // the array; the wound patches are drawn anew after them.
            int n = 0;
            // Only healed plain scars (Kind 0, Healed >= 0) survive. The wound patches stored last
            // time had Healed -1, so they are dropped here and rebuilt below rather than piling
            // up.
            for (int i = 0; i < d.ScarCount && i < 16; ++i)
                if (d.Scars[i].Healed >= 0 && d.Scars[i].Kind == 0) d.Scars[n++] = d.Scars[i];

            // Newest first, so the most recent hurts win the slots when there
            // are more wounds than slots. Only an unhealed wound, or a bone
            // that healed crooked, is drawn.
            for (int i = l.Wounds.Count - 1; i >= 0 && n < 16; --i)
            {
                Wound w = l.Wounds[i];
                if (w.Stage >= STAGE_HEALED && !(w.Kind == KIND_FRACTURE && w.Crooked)) continue;   // healed, unless a bone set crooked
                if (w.Kind == KIND_POISON || w.Kind == KIND_FIRST_AID
                    || w.Kind == KIND_CRASH || w.Kind == KIND_INJURED) continue;   // these kinds leave no mark
                // Drawn kinds: 2 for burn or frost, 3 for a fracture, 1 for every other kind.
                int kind = w.Kind == KIND_BURN || w.Kind == KIND_FROST ? 2 : w.Kind == KIND_FRACTURE ? 3 : 1;
                float sev;
                // Knit ranges from 0 to 1. For a fracture it is the set progress, or 1 once healed
                // crooked. For a strain it falls as Size grows: Size 51 gives 0.8. For other
                // wounds, stage 2 with Size 51 gives min(1, 0.5 + 0.8*0.2) = 0.66.
                if (w.Kind == KIND_FRACTURE) sev = w.Stage >= STAGE_HEALED ? 1f : (float)w.Set;
                else if (w.Kind == KIND_STRAIN) sev = 1f - (float)System.Math.Min(1.0, w.Size / 255.0);
                else sev = Math.Min(1f, w.Stage * 0.25f + (float)(1.0 - Math.Min(1.0, w.Size / 255.0)) * 0.2f);
                // A few different breaks on one bone land in different places.
                uint h = (uint)(w.Born * 0x9E3779B1L) ^ (uint)(w.Part * 0x9E37) ^ (uint)(w.Kind * 0x23D8);
                d.Scars[n++] = new BuddyScar
                {
                    Part = PartOf(w.Part), TexU = (int)(h & 0xFF), TexV = (int)((h >> 8) & 0xFF),
                    Size = (float)Math.Max(1.0, (w.Size + w.Depth) / 10.0), Healed = -1L,
                    Kind = kind, Knit = sev
                };
            }
            d.ScarCount = n;

            // The limp grows as mobility is lost.
            d.Limp = (float)Math.Max(0.0, Math.Min(1.0, (1.0 - l.Mobility) * 1.6));
        }

        /// <summary>A wound's Part onto the parts the body draws: head and tail
        /// as they are, a leg onto one of the four legs, anything else onto one
        /// of the first four body sections.</summary>
        private static int PartOf(int p)
        {
            if (p == PART_HEAD || p == PART_TAIL) return p;
            // Leg parts 10 to 25 fold onto 10 to 13 by their low two bits: part 15 draws on 11.
            if (p >= PART_LEG_FL && p < PART_PAW) return PART_LEG_FL + ((p - PART_LEG_FL) & 3);
            // Parts 4 to 9 all draw on the last section, 4. Negative or unknown parts fall through
            // to the main body.
            if (p >= PART_BODY && p < PART_LEG_FL) return PART_BODY + Math.Min(3, p - PART_BODY);
            return PART_BODY;
        }

        /// <summary>What the card prints under its face: one short line per
        /// unhealed wound or crooked set, so the health is in words too, not
        /// only in the marks. The same rule picks them as the face uses.</summary>
        public static void Lines(Sim sim, List<string> o)
        {
            HurtLife l = Hurt.Of(sim);
            if (l == null || o == null) return;
            for (int i = 0; i < l.Wounds.Count; ++i)
            {
                Wound w = l.Wounds[i];
                // Poison, first-aid, crash and injured wounds are not filtered here, so they get a
                // line even though they leave no mark.
                if (w.Stage >= STAGE_HEALED && !(w.Kind == KIND_FRACTURE && w.Crooked)) continue;   // healed, unless a bone set crooked
                o.Add(WoundWords(w));
            }
        }

        public static string WoundWords(Wound w)
        {
            string part = PartWords(w.Part);
            if (w.Kind == KIND_FRACTURE)
            {
                if (w.Stage < STAGE_HEALED)
                    return "A broken " + part + " -- mending (" + (int)(w.Set * 100) + "%)";
                return "A bone in its " + part + " set crooked -- it limps";
            }
            if (w.Kind == KIND_STRAIN) return "A sprained " + part + " -- resting helps";
            string what;
            switch (w.Kind)
            {
                case KIND_BITE:     what = "A bite";       break;
                case KIND_PUNCTURE: what = "A puncture";   break;
                case KIND_BURN:     what = "A burn";       break;
                case KIND_FROST:    what = "Frostbite";    break;
                case KIND_BRUISE:   what = "A bruise";     break;
                // Any kind not named here, including strain-free kinds such as poison, reads "A
                // cut".
                default:            what = "A cut";        break;
            }
            string state = w.Stage == STAGE_BLEED
                ? (w.Bleed * (1.0 - w.Clot) > 0.002 ? "bleeding" : "open")
                : w.Stage == STAGE_CLOSE ? "closing"
                : w.Stage == STAGE_CLOT ? "scabbed over" : "knitting";
            return what + " on its " + part + " -- " + state + (w.Infect > 16.0 ? ", infected" : "");
        }

        public static string PartWords(int p)
        {
            if (p == PART_HEAD) return "head";
            if (p == PART_TAIL) return "tail";
            // Legs 10 to 13 are front legs; 14 to 25 are all back legs.
            if (p >= PART_LEG_FL && p < PART_PAW) return (p - PART_LEG_FL) >= 4 ? "back leg" : "front leg";
            if (p == PART_BODY) return "chest";
            // Negative parts read "body"; every other unlisted part, including paws and parts 2 to
            // 9, reads "belly".
            if (p < 0) return "body";
            return "belly";
        }
    }
}
