/*
 * Turns a DwellingReport into a flat plan of an eight-sided home: corners, standing wall segments,
 * door, window, bed, furnishing slots, placed decor items and a caption. Of fills everything in
 * one pass. Slot positions depend on the window segment and bed, and items copy slot positions, so
 * that order matters. An unusable report yields a plan with Has false and empty slot and item
 * arrays.
 */
using Buddies.Core;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Cards
{
    public sealed class HomePlan
    {
        public bool Has;
        public int Form, Group, Hue, Stage;
        public double Rw, RoomR, DoorX, DoorY, DoorHalf;
        public bool DoorSet;
        public int WinSeg;
        public bool WinSet;
        public double WinAX, WinAY, WinBX, WinBY;
        public bool Roofed, Finished;
        public double BedX, BedY, BedW, BedH;

        /// <summary>
        /// Segment n runs from corner n to corner (n + 1) % 8; AX/AY to BX/BY hold its drawn ends,
        /// which ClipEnd may shorten beside the door.
        /// </summary>
        public readonly double[] VX = new double[8];
        public readonly double[] VY = new double[8];
        public readonly bool[] Solid = new bool[8];
        public readonly double[] AX = new double[8];
        public readonly double[] AY = new double[8];
        public readonly double[] BX = new double[8];
        public readonly double[] BY = new double[8];

        public int SlotN;
        public double[] SX = new double[0], SY = new double[0];
        public bool[] SHonour = new bool[0], SBed = new bool[0];
        public int ItemN;
        public double[] IX = new double[0], IY = new double[0];
        public int[] IKind = new int[0], IHue = new int[0], IBy = new int[0];
        public bool[] IHonour = new bool[0];
        public string Caption = "";

        public object Tag;

        /// <summary>
        /// Reads Hearth's tables crosswise, DY16 into x and DX16 into y, after passing the index
        /// through Hearth.Dir, so corners and slots share one orientation.
        /// </summary>
        static void Rel(int j, out double x, out double y)
        {
            j = Hearth.Dir(j);
            x = Hearth.DY16[j];
            y = Hearth.DX16[j];
        }

        public static HomePlan Of(DwellingReport r)
        {
            HomePlan h = new HomePlan();
            // A null or empty report, a nonzero Den or a Form outside PARTS returns the plan with
            // Has false.
            if (r == null || !r.Has || r.Den != 0 || r.Form < 0 || r.Form >= Hearth.PARTS.Length) return h;
            h.Has = true;
            h.Form = r.Form; h.Group = r.Group; h.Hue = r.Hue; h.Stage = r.Stage;
            h.Rw = r.Rw;
            h.Roofed = r.Stage >= 2;
            h.Finished = r.Stage >= 3;

            double env = 0.95;
            // For Rw = 4, RoomR = 3.6955 - 0.95 = 2.7455, the door distance less the env margin.
            h.RoomR = r.Rw * 0.9238795325112867 - env;
            PartDef[] parts = Hearth.PARTS[r.Form];

            // Corners sit on odd direction indices -1, 1 … 13, so segment n lies between indices
            // 2n - 1 and 2n + 1.
            for (int n = 0; n < 8; n++) Rel(n * 2 - 1, out h.VX[n], out h.VY[n]);
            for (int n = 0; n < 8; n++) { h.VX[n] *= r.Rw; h.VY[n] *= r.Rw; }

            h.DoorX = 0;
            h.DoorY = r.Rw * 0.9238795325112867;
            h.DoorHalf = 1.35;
            for (int n = 0; n < 8; n++)
            {
                // Segment 0 holds the door and is never solid; segments 1 and 7 are then trimmed
                // where their shared corners fall within DoorHalf of the door point.
                h.Solid[n] = n > 0 && HomeText.SegSolid(r.Form, r.Mask, n);
                int j = (n + 1) % 8;
                h.AX[n] = h.VX[n]; h.AY[n] = h.VY[n]; h.BX[n] = h.VX[j]; h.BY[n] = h.VY[j];
            }
            ClipEnd(h, 1, true);
            ClipEnd(h, 7, false);
            // DoorSet is true only if some Role 2 part exists among the first 64 and every such
            // part has its Mask bit set; the cap keeps the shift inside a long.
            bool wall = false, hasDoor = false;
            for (int n = 0; n < parts.Length && n < 64; n++)
            {
                if (parts[n].Role != 2) continue;
                if (!hasDoor) wall = true;
                hasDoor = true;
                if (((long)r.Mask & (1L << n)) == 0) wall = false;
            }
            h.DoorSet = hasDoor && wall;

            h.WinSeg = HomeText.WindowRight(r) ? 2 : 6;
            bool ornament = false;
            // Each Role 3 part overwrites ornament, so the last one's Mask bit decides WinSet.
            for (int n = 0; n < parts.Length && n < 64; n++)
                if (parts[n].Role == 3) ornament = ((long)r.Mask & (1L << n)) != 0;
            h.WinSet = ornament;
            int w = h.WinSeg, wj = (w + 1) % 8;
            h.WinAX = h.VX[w] + (h.VX[wj] - h.VX[w]) * 0.33;
            h.WinAY = h.VY[w] + (h.VY[wj] - h.VY[w]) * 0.33;
            h.WinBX = h.VX[w] + (h.VX[wj] - h.VX[w]) * 0.67;
            h.WinBY = h.VY[w] + (h.VY[wj] - h.VY[w]) * 0.67;

            // The bed sits 0.30 inside the wall opposite the door: RoomR 2.7455 gives BedY
            // -2.4455, and a room under 0.30 puts it at the centre.
            double bedYOfs = h.RoomR - 0.30;
            if (bedYOfs < 0) bedYOfs = 0;
            h.BedX = 0; h.BedY = -bedYOfs;
            h.BedW = 2.0; h.BedH = 1.30;

            SlotDef[] slots = Hearth.SLOTS[r.Form];
            h.SlotN = slots.Length;
            h.SX = new double[slots.Length]; h.SY = new double[slots.Length];
            h.SHonour = new bool[slots.Length]; h.SBed = new bool[slots.Length];
            for (int e = 0; e < slots.Length; e++)
            {
                SlotAt(h, r, slots[e], out h.SX[e], out h.SY[e]);
                h.SHonour[e] = Hearth.Honour(r.Form, e);
                h.SBed[e] = slots[e].Kind == 4;
            }

            // Counting in-range items first sizes the arrays exactly; both passes skip the same
            // items, keeping m in step.
            int ik = 0;
            for (int k = 0; k < r.Decor.Count; k++)
                if (r.Decor[k].Slot >= 0 && r.Decor[k].Slot < slots.Length) ik++;
            h.ItemN = ik;
            h.IX = new double[ik]; h.IY = new double[ik];
            h.IKind = new int[ik]; h.IHue = new int[ik]; h.IBy = new int[ik];
            h.IHonour = new bool[ik];
            int m = 0;
            for (int k = 0; k < r.Decor.Count; k++)
            {
                DecorItem d = r.Decor[k];
                if (d.Slot < 0 || d.Slot >= slots.Length) continue;
                h.IX[m] = h.SX[d.Slot]; h.IY[m] = h.SY[d.Slot];
                h.IKind[m] = d.Kind; h.IHue[m] = d.Hue;
                h.IBy[m] = HomeText.ByKind(d.By);
                h.IHonour[m] = h.SHonour[d.Slot];
                // Bed items are spread to a corner of the bed chosen by the slot's Idx rather than
                // stacked on the slot point.
                if (slots[d.Slot].Kind == 4)
                    SpreadBed(h, slots[d.Slot].Idx, out h.IX[m], out h.IY[m]);
                m++;
            }
            int shown = 0;
            for (int k = 0; k < r.Decor.Count; k++)
                if (r.Decor[k].Slot >= 0 && r.Decor[k].Slot < slots.Length
                    && slots[r.Decor[k].Slot].Kind != 4)
                    shown++;

            // FormPhrase must give at least two characters, since the first two are cut; the wall
            // total is fixed at 7, the segments that can be solid.
            h.Caption = HomeText.FormPhrase(r.Form).ToUpperInvariant().Substring(2) + "  -  "
                + r.PartsSet + " OF " + r.Parts + " PARTS  -  "
                + HomeText.Walls(r) + " OF " + 7 + " WALLS  -  "
                + shown + " " + (shown == 1 ? "THING" : "THINGS") + "  -  "
                + "BED " + r.Softness + "/" + HomeText.MaxSoft(r.Form);
            return h;
        }

        /// <summary>
        /// Moves the A end (aEnd) or B end of a solid segment out to the circle of radius DoorHalf
        /// around the door point, or drops the segment if none of it lies outside.
        /// </summary>
        static void ClipEnd(HomePlan h, int seg, bool aEnd)
        {
            if (!h.Solid[seg]) return;
            double ax = aEnd ? h.AX[seg] : h.BX[seg], ay = aEnd ? h.AY[seg] : h.BY[seg];
            double ox = aEnd ? h.BX[seg] : h.AX[seg], oy = aEnd ? h.BY[seg] : h.AY[seg];
            double dx = ax - h.DoorX, dy = ay - h.DoorY, r = h.DoorHalf;
            if (dx * dx + dy * dy >= r * r) return; // outside the door band: full wall
            // Solves |d + u*v|^2 = r^2 for the far crossing: d = (1, 0), v = (3, 0), r = 1.35 give
            // L2 9, b 6, c -0.8225, disc 65.61, u = 0.1167, moving the end to distance 1.35.
            double x = ox - ax, y = oy - ay, L2 = x * x + y * y;
            if (!(L2 > 0)) { h.Solid[seg] = false; return; } // corner on the door: lost
            double b = 2 * (dx * x + dy * y), c = dx * dx + dy * dy - r * r, disc = b * b - 4 * L2 * c;
            if (disc < 0) { h.Solid[seg] = false; return; }
            double u = (-b + System.Math.Sqrt(disc)) / (2 * L2);
            if (u >= 1) { h.Solid[seg] = false; return; } // no wall clear of the door
            ax += x * u;
            ay += y * u;
            if (aEnd) { h.AX[seg] = ax; h.AY[seg] = ay; }
            else { h.BX[seg] = ax; h.BY[seg] = ay; }
        }

        /// <summary>
        /// Bed slots take the bed centre; Seg -3 lies In from the centre along direction T; others
        /// pick a segment (-1 window side, -2 the other of 2 and 6, -4 door segment 0), take
        /// fraction T along it, then shift In against its middle direction 2 * seg.
        /// </summary>
        static void SlotAt(HomePlan h, DwellingReport r, SlotDef d, out double x, out double y)
        {
            if (d.Kind == 4) { x = h.BedX; y = h.BedY; return; }
            if (d.Seg == -3)
            {
                double ux, uy;
                Rel((int)d.T, out ux, out uy);
                x = ux * d.In; y = uy * d.In;
                return;
            }
            int seg = d.Seg == -1 ? h.WinSeg
                : d.Seg == -2 ? (h.WinSeg == 2 ? 6 : 2)
                : d.Seg == -4 ? 0 : d.Seg;
            int j = (seg + 1) % 8;
            double cx = h.VX[seg] + (h.VX[j] - h.VX[seg]) * d.T;
            double cy = h.VY[seg] + (h.VY[j] - h.VY[seg]) * d.T;
            double inx, iny;
            Rel(2 * seg, out inx, out iny);
            x = cx - inx * d.In; y = cy - iny * d.In;
        }

        /// <summary>
        /// Idx 0 and 2 go to -x, others to +x; Idx below 2 to +y, others to -y. With the 2.0 by
        /// 1.30 bed, Idx 0 lands at (BedX - 0.44, BedY + 0.325).
        /// </summary>
        static void SpreadBed(HomePlan h, int idx, out double x, out double y)
        {
            int side = (idx == 0 || idx == 2) ? -1 : 1;
            double near = side * h.BedW * 0.22;
            double far = idx < 2 ? h.BedH * 0.25 : -h.BedH * 0.25;
            x = h.BedX + near;
            y = h.BedY + far;
        }
    }
}
