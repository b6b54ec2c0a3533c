/*
 * Turns a labelled voxel grid into one closed mesh per filament and fills in the print result.
 * Inward spreads zone labels from surface voxels into the solid. LabelsWellComposed, with
 * FixLabels and the Critical table, merges labels wherever a 2x2x2 cube shows an ambiguous corner
 * pattern. MeshParts then contours the labels into one shared vertex array with a triangle list
 * per filament, a coloured hull and an internal seam list, reshapes them with SeamLines and
 * smoothing, and scales them to millimetres; ProveParts and ColourSummary check and report those
 * parts, and the Lab helpers name each colour by its nearest stock filament. PlaceDetail and
 * SeatPawDetail adjust the transforms of small eye and paw parts against the same grid.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Body.Print
{
    // Builds the print job's colour parts from the voxel grid: zones carried into the solid,
    // labels made well composed, one closed mesh per filament, measured and named.
    public static partial class PrintForge
    {
        // Carries each surface zone inward through the solid, face neighbours on even layers and
        // all 26 neighbours on odd ones.  Past the colour depth only body zones keep spreading.
        // Solid voxels that no zone reached get zone 1; their count is returned.
        static int Inward(Ctx c)
        {
            Grid G = c.G;
            byte[] g = G.g;
            byte[] Z = G.Z;
            int nx = G.nx, ny = G.ny, n = g.Length;
            // Number of voxel layers that make up the colour depth, never less than one, with the
            // divisor kept off zero; a 1.2 mm depth on voxels of 0.4 mm after scaling gives 3
            // layers.
            int ly = Math.Max(1, (int)Math.Ceiling(c.K.colourDepthMm / Math.Max(1e-6, G.h * c.scale)));
            var cur = new List<int>(1 << 16);
            var next = new List<int>(1 << 16);
            // Seeds are surface voxels (flag 128 in g) that already carry a zone. Bit 128 of Z
            // marks a voxel as reached, and because each new voxel copies the whole byte z, that
            // mark travels with the label, so no voxel is queued twice.
            for (int i = 0; i < n; i++)
                if ((g[i] & 128) != 0 && Z[i] != 0) { Z[i] |= 128; cur.Add(i); }
            // Index offsets of the six face neighbours; x varies fastest, then y, then z.
            int[] face = { -1, 1, -nx, nx, -nx * ny, nx * ny };
            int layer = 0;
            while (cur.Count > 0)
            {
                // Alternating 6- and 26-neighbour steps makes the front grow at a pace between the
                // two metrics, giving a rounder spread than either alone.
                bool diag = (layer & 1) == 1;
                foreach (int i in cur)
                {
                    byte z = Z[i];
                    // Layers count from 0 at the seeds, so with ly = 3 non-body zones expand from
                    // layers 0 and 1 and stop at layer 2, three voxels deep; with ly = 1 they
                    // never leave the seeds. Body zones keep going until the solid is filled.
                    if (layer >= ly - 1 && !BodyZone(z & 127)) continue;
                    if (!diag)
                    {
                        for (int d = 0; d < 6; d++)
                        {
                            int j = i + face[d];
                            // Only solid voxels (bit 1 of g) not yet reached are taken; the first
                            // zone to arrive wins, in the order cur lists the voxels.
                            if ((g[j] & 1) == 0 || (Z[j] & 128) != 0) continue;
                            Z[j] = z; next.Add(j);
                        }
                        continue;
                    }
                    for (int k = 0; k < 26; k++)
                    {
                        int j = i + N26[k * 3] + N26[k * 3 + 1] * nx + N26[k * 3 + 2] * nx * ny;
                        if ((g[j] & 1) == 0 || (Z[j] & 128) != 0) continue;
                        Z[j] = z; next.Add(j);
                    }
                }
                // Swapping reuses both lists; next is cleared so it can gather the following
                // layer.
                var t = cur; cur = next; next = t;
                next.Clear();
                layer++;
            }
            int mono = 0;
            // Solid voxels that no label reached fall back to zone 1 with the reached mark set.
            for (int i = 0; i < n; i++)
                if ((g[i] & 1) != 0 && (Z[i] & 128) == 0) { Z[i] = 128 | 1; mono++; }
            return mono;
        }

        // For each mask of the corners one label holds in a 2x2x2 cube: true when the label
        // touches itself only across a diagonal, on a face or through the cube's centre.
        static bool[] Critical()
        {
            var crit = new bool[256];
            // Each row is one face of the cube as two corner pairs, with corner bits x = bit 0, y
            // = bit 1, z = bit 2; the first and fourth entries are diagonal on the face, as are
            // the second and third.
            int[,] pairs = { {0,1,2,3}, {4,5,6,7}, {0,1,4,5}, {2,3,6,7}, {0,2,4,6}, {1,3,5,7} };
            // Masks 0 and 255 stay false: a label holding none or all of the cube has no contact
            // to judge.
            for (int m = 1; m < 255; m++)
            {
                bool c3 = false;
                for (int p = 0; p < 6 && !c3; p++)
                {
                    bool a1 = (m & (1 << pairs[p, 0])) != 0, a2 = (m & (1 << pairs[p, 1])) != 0;
                    bool b1 = (m & (1 << pairs[p, 2])) != 0, b2 = (m & (1 << pairs[p, 3])) != 0;
                    // A face checkerboard: the label holds one diagonal pair of the face and not
                    // the other, e.g. corners 0 and 3 without 1 and 2 on the bottom face, so its
                    // pieces meet only along that diagonal.
                    if (a1 == b2 && a2 == b1 && a1 != a2) c3 = true;
                }
                int k = Pop(m);
                // Each d from 0 to 3 pairs corner d with its opposite d ^ 7 along a body diagonal
                // (0-7, 1-6, 2-5, 3-4); k == 2 with both ends set is two corners sharing only the
                // centre, and k == 6 with both ends clear is the same pattern seen from the other
                // side.
                for (int d = 0; d < 4 && !c3; d++)
                {
                    bool inside = (m & (1 << d)) != 0, opp = (m & (1 << (d ^ 7))) != 0;
                    if (k == 2 && inside && opp) c3 = true;
                    if (k == 6 && !inside && !opp) c3 = true;
                }
                crit[m] = c3;
            }
            return crit;
        }

        // Makes the zone labels well composed.  Every cube is checked once; after that only the
        // cubes around voxels that changed are checked again, for at most 63 more rounds.
        static int LabelsWellComposed(Grid G)
        {
            int nx = G.nx, ny = G.ny, nz = G.nz;
            int fixes = 0;
            int[] idx = new int[8];
            var changed = new List<int>();
            var wake = new List<int>();
            // The first pass visits every cube once by its lowest corner, so x, y and z stop one
            // short of the grid size.
            for (int z = 0; z < nz - 1; z++)
                for (int y = 0; y < ny - 1; y++)
                    for (int x = 0; x < nx - 1; x++)
                        fixes += FixLabels(G, G.I(x, y, z), idx, changed);
            // Stops when a round changes nothing or after round 63; fixes counts every voxel
            // change, so a voxel rewritten in several rounds counts each time.
            for (int round = 1; round < 64 && changed.Count > 0; round++)
            {
                wake.Clear();
                // A changed voxel lies in up to eight cubes, whose lowest corners sit at offset -1
                // or 0 on each axis; cubes that would run past the grid edge are left out.
                foreach (int i in changed)
                {
                    int x = i % nx, y = i / nx % ny, z = i / (nx * ny);
                    for (int dz = -1; dz <= 0; dz++)
                        for (int dy = -1; dy <= 0; dy++)
                            for (int dx = -1; dx <= 0; dx++)
                            {
                                int cx = x + dx, cy = y + dy, cz = z + dz;
                                if (cx >= 0 && cy >= 0 && cz >= 0 && cx < nx - 1 && cy < ny - 1 && cz < nz - 1)
                                    wake.Add((cz * ny + cy) * nx + cx);
                            }
                }
                // Sorting lets the loop below skip repeated cube indices, since neighbouring
                // changed voxels wake many of the same cubes; changed is emptied first because
                // FixLabels refills it for the next round.
                wake.Sort();
                changed.Clear();
                int last = -1;
                foreach (int i in wake)
                {
                    if (i == last) continue;
                    last = i;
                    fixes += FixLabels(G, i, idx, changed);
                }
            }
            return fixes;
        }

        // If some label in the cube at b is critical, every labelled corner takes the cube's
        // highest label.  Returns the number of voxels changed.
        static int FixLabels(Grid G, int b, int[] idx, List<int> changed)
        {
            byte[] Z = G.Z;
            int nx = G.nx, nxy = nx * G.ny;
            // Fast exit for a uniform cube, the common case inside one zone or in empty space.
            byte z0 = Z[b];
            if (Z[b + 1] == z0 && Z[b + nx] == z0 && Z[b + nx + 1] == z0 && Z[b + nxy] == z0
                && Z[b + nxy + 1] == z0 && Z[b + nxy + nx] == z0 && Z[b + nxy + nx + 1] == z0)
                return 0;
            // Corner order matches Critical's bit layout: bit 0 steps x, bit 1 steps y, bit 2
            // steps z.
            idx[0] = b;
            idx[1] = b + 1;
            idx[2] = b + nx;
            idx[3] = b + nx + 1;
            idx[4] = b + nxy;
            idx[5] = idx[4] + 1;
            idx[6] = idx[4] + nx;
            idx[7] = idx[6] + 1;
            int top = 0;
            bool crit = false;
            // One pass finds the highest label and, until a critical one turns up, builds the
            // corner mask of each distinct label once; label 0 is never masked and never
            // rewritten.
            for (int i = 0; i < 8; i++)
            {
                byte z = Z[idx[i]];
                if (z == 0) continue;
                if (z > top) top = z;
                if (crit) continue;
                bool seen = false;
                for (int j = 0; j < i; j++)
                    if (Z[idx[j]] == z) { seen = true; break; }
                // A label already met at a lower corner has had its mask checked.
                if (seen) continue;
                int mask = 0;
                for (int j = 0; j < 8; j++)
                    if (Z[idx[j]] == z) mask |= 1 << j;
                // Example: label 3 at corners 0 and 7 with label 5 on the other six gives mask 129
                // for label 3, two corners on a body diagonal, so the cube is critical and top
                // ends as 5.
                if (CRIT[mask]) crit = true;
            }
            if (!crit) return 0;
            int n = 0;
            // Every non-empty corner not already at top is rewritten, including corners of labels
            // that were not critical themselves; in the example corners 0 and 7 become 5 and n is
            // 2. The changed indices feed the next round of LabelsWellComposed.
            for (int i = 0; i < 8; i++)
            {
                byte z = Z[idx[i]];
                if (z != 0 && z != top)
                {
                    Z[idx[i]] = (byte)top;
                    changed.Add(idx[i]);
                    n++;
                }
            }
            return n;
        }

        // Dual contours the labels.  Each cube whose labels differ gets one vertex at the mean
        // of its crossing edges, and every face between two labels gives a quad.  Each
        // filament gets its own part, faces to the outside go into the hull and faces between
        // two filaments into the seam.  The mesh is then projected, smoothed, scaled to the
        // print height with Z up and measured per filament.
        static void MeshParts(Ctx c)
        {
            Grid G = c.G;
            byte[] g = G.g;
            byte[] Z = G.Z;
            ColourPlan plan = c.Plan;
            int nx = G.nx, ny = G.ny, nz = G.nz, n = g.Length;
            float[] F = G.F;
            // Forces F's sign to agree with the solid flag, so every solid-to-empty edge has a
            // sign change for the interpolation below; labels are cleared outside the solid and
            // unlabelled solid gets label 1.
            for (int i = 0; i < n; i++)
            {
                bool solid = (g[i] & 1) != 0;
                if (solid && F[i] <= 0f) F[i] = 0.02f;
                else if (!solid && F[i] > 0f) F[i] = -0.02f;
                if (!solid) Z[i] = 0;
                else if (Z[i] == 0) Z[i] = 1;
            }
            // Labels act as filament numbers from here on: part, area and colourOf are indexed by
            // them, so they must fall within 1..fils.
            int fils = Math.Max(1, plan.N);
            var pinned = new List<bool>(1 << 16);
            var full = new List<bool>(1 << 16);
            int slice = nx * ny;
            // Vertex ids for two slices of cubes, the current z and the one below, reused in turn
            // by z & 1; -1 marks a cube without a vertex.
            int[][] vid = { new int[slice], new int[slice] };
            var P = new List<double>(1 << 16);
            var hull = new List<int>(1 << 17);
            var hullC = new List<byte>(1 << 15);
            var seam = new List<int>(1 << 15);
            var part = new List<int>[fils + 1];
            for (int f = 1; f <= fils; f++) part[f] = new List<int>(4096);
            // Index offsets of a cube's eight corners, in the same bit order FixLabels and
            // Critical use.
            int[] off = { 0, 1, nx, nx + 1, slice, slice + 1, slice + nx, slice + nx + 1 };
            for (int z = 0; z < nz - 1; z++)
            {
                int[] cur = vid[z & 1];
                for (int i = 0; i < slice; i++) cur[i] = -1;
                for (int y = 0; y < ny - 1; y++)
                    for (int x = 0; x < nx - 1; x++)
                    {
                        int v = G.I(x, y, z);
                        int mask = 0;
                        byte z0 = Z[v];
                        bool same = true;
                        for (int k = 0; k < 8; k++)
                        {
                            int j = v + off[k];
                            if (Z[j] != z0) same = false;
                            if ((g[j] & 1) != 0) mask |= 1 << k;
                        }
                        // A cube with one label on every corner, all empty or all one label, needs
                        // no vertex; any other cube counts at least one edge below, so cnt is
                        // never zero.
                        if (same) continue;
                        // Fully solid cubes place their vertex on edges between different labels,
                        // at the midpoint; cubes touching empty space use only solid-to-empty
                        // edges, so the outer surface follows F rather than the label boundary.
                        bool inside = mask == 255;
                        double sx = 0, sy = 0, sz = 0;
                        int cnt = 0;
                        for (int e = 0; e < 12; e++)
                        {
                            int a = E0[e], b = E1[e];
                            double t = 0.5;
                            if (inside)
                            {
                                if (Z[v + off[a]] == Z[v + off[b]]) continue;
                            }
                            else
                            {
                                bool ina = (mask & 1 << a) != 0, inb = (mask & 1 << b) != 0;
                                if (ina == inb) continue;
                                double fa = F[v + off[a]], fb = F[v + off[b]];
                                if (fa * fb < 0)
                                {
                                    // Linear root of F along the edge, clamped away from the
                                    // corners; fa = 0.3 and fb = -0.1 give t = 0.3 / 0.4 = 0.75.
                                    t = fa / (fa - fb);
                                    t = t < 0.02 ? 0.02 : t > 0.98 ? 0.98 : t;
                                }
                            }
                            // Corner bits give unit-cube coordinates, so each line interpolates
                            // one axis from corner a to corner b.
                            sx += (a & 1) + ((b & 1) - (a & 1)) * t;
                            sy += (a >> 1 & 1) + ((b >> 1 & 1) - (a >> 1 & 1)) * t;
                            sz += (a >> 2 & 1) + ((b >> 2 & 1) - (a >> 2 & 1)) * t;
                            cnt++;
                        }
                        // Surface vertices whose cube touches a voxel with flag 8 are frozen for
                        // later smoothing and projection; interior vertices never are.
                        bool pin = false;
                        if (!inside)
                            for (int k = 0; k < 8 && !pin; k++)
                                if ((g[v + off[k]] & 8) != 0) pin = true;
                        pinned.Add(pin);
                        full.Add(inside);
                        cur[y * nx + x] = P.Count / 3;
                        // Voxel centres sit at (x + 0.5) * h from the grid origin, so the cube's
                        // mean crossing point is shifted by half a voxel too.
                        P.Add(G.o.x + (x + sx / cnt + 0.5) * G.h);
                        P.Add(G.o.y + (y + sy / cnt + 0.5) * G.h);
                        P.Add(G.o.z + (z + sz / cnt + 0.5) * G.h);
                    }
                // Faces need the vertex ids of the slice below, so they start at z = 1, and x and
                // y start at 1 so the x - 1 and y - 1 cubes exist.
                if (z >= 1)
                {
                    int[] prev = vid[(z - 1) & 1];
                    for (int y = 1; y < ny - 1; y++)
                        for (int x = 1; x < nx - 1; x++)
                        {
                            int v = G.I(x, y, z);
                            byte la = Z[v];
                            // The face between v and v + 1 joins the four cubes sharing that edge,
                            // based at y - 1 or y and z - 1 or z.
                            byte lb = Z[v + 1];
                            if (la != lb)
                                QuadL(P, part, hull, hullC, seam, la, lb,
                                    prev[(y - 1) * nx + x], prev[y * nx + x], cur[y * nx + x], cur[(y - 1) * nx + x]);
                            // The same for the edge to v + nx, through cubes at x - 1 or x and z -
                            // 1 or z.
                            lb = Z[v + nx];
                            if (la != lb)
                                QuadL(P, part, hull, hullC, seam, la, lb,
                                    prev[y * nx + x - 1], cur[y * nx + x - 1], cur[y * nx + x], prev[y * nx + x]);
                            // And for the edge to v + slice, through four cubes of the current
                            // slice.
                            lb = Z[v + slice];
                            if (la != lb)
                                QuadL(P, part, hull, hullC, seam, la, lb,
                                    cur[(y - 1) * nx + x - 1], cur[(y - 1) * nx + x], cur[y * nx + x], cur[y * nx + x - 1]);
                        }
                }
            }
            // Lists become arrays and the originals are dropped; hull triangles become the one
            // array that Taubin, SeamLines and R.Tri share.
            double[] p = P.ToArray();
            P = null;
            bool[] frozen = pinned.ToArray();
            bool[] whole = full.ToArray();
            int[] tri = hull.ToArray();
            hull = null;
            Project(G, p, frozen, 3, whole);
            Taubin(p, tri, c.K.smooth, frozen);
            SeamLines(G, p, tri, hullC, frozen, 8);
            // Internal seam faces are smoothed on their own with only the vertices of fully solid
            // cubes free, so the hull vertices settled above stay put.
            if (seam.Count > 0)
            {
                bool[] hold = new bool[whole.Length];
                for (int i = 0; i < hold.Length; i++) hold[i] = !whole[i];
                Taubin(p, seam.ToArray(), c.K.smooth, hold);
            }
            seam = null;
            int nv = p.Length / 3;
            double minX = 1e9, maxX = -1e9, minY = 1e9, maxY = -1e9, minZ = 1e9, maxZ = -1e9;
            for (int i = 0; i < nv; i++)
            {
                minX = Math.Min(minX, p[i * 3]);
                maxX = Math.Max(maxX, p[i * 3]);
                minY = Math.Min(minY, p[i * 3 + 1]);
                maxY = Math.Max(maxY, p[i * 3 + 1]);
                minZ = Math.Min(minZ, p[i * 3 + 2]);
                maxZ = Math.Max(maxZ, p[i * 3 + 2]);
            }
            // Scale so the Y extent becomes heightMm; heightMm 80 over a Y extent of 40 model
            // units gives mm = 2.
            double mm = c.K.heightMm / Math.Max(1e-9, maxY - minY);
            double midX = (minX + maxX) * 0.5, midZ = (minZ + maxZ) * 0.5;
            PrintResult R = c.R;
            R.Model = new float[p.Length];
            R.Mm = new float[p.Length];
            R.Tri = tri;
            // Mm maps model (x, y, z) to (x, z, -y) about the centre, with the largest model y at
            // height 0; this is a rotation, not a mirror, so triangle winding is kept.
            for (int i = 0; i < nv; i++)
            {
                R.Model[i * 3] = (float)p[i * 3];
                R.Model[i * 3 + 1] = (float)p[i * 3 + 1];
                R.Model[i * 3 + 2] = (float)p[i * 3 + 2];
                R.Mm[i * 3] = (float)((p[i * 3] - midX) * mm);
                R.Mm[i * 3 + 1] = (float)((p[i * 3 + 2] - midZ) * mm);
                R.Mm[i * 3 + 2] = (float)((maxY - p[i * 3 + 1]) * mm);
            }
            R.SizeX = (maxX - minX) * mm;
            R.SizeY = (maxZ - minZ) * mm;
            R.SizeZ = (maxY - minY) * mm;
            R.VoxelMm = G.h * mm;
            double[] area = new double[fils + 1];
            float[] q = R.Mm;
            // Only hull triangles are measured, so the area is what each filament shows outside;
            // hullC holds one filament per hull triangle, two per quad, in the order of tri.
            for (int tr = 0; tr < tri.Length / 3; tr++)
            {
                int i0 = tri[tr * 3] * 3, i1 = tri[tr * 3 + 1] * 3, i2 = tri[tr * 3 + 2] * 3;
                double ux = q[i1] - q[i0], uy = q[i1 + 1] - q[i0 + 1], uz = q[i1 + 2] - q[i0 + 2];
                double wx = q[i2] - q[i0], wy = q[i2 + 1] - q[i0 + 1], wz = q[i2 + 2] - q[i0 + 2];
                double crossX = uy * wz - uz * wy;
                double crossY = uz * wx - ux * wz;
                double crossZ = ux * wy - uy * wx;
                area[hullC[tr]] += 0.5 * Math.Sqrt(crossX * crossX + crossY * crossY + crossZ * crossZ);
            }
            int[] colourOf = new int[fils + 1];
            // colourOf maps each filament to its colour entry, or -1 for a filament that produced
            // no triangles and got only a note.
            for (int f = 1; f <= fils; f++)
            {
                colourOf[f] = -1;
                if (part[f].Count == 0)
                {
                    R.ColourNotes.Add("filament " + f + " ended with nothing to print (its patches were all too small)");
                    continue;
                }
                // Filament f shows zone plan.Kept[f - 1], falling back to zone 1 past the end of
                // Kept.
                int zone = f <= plan.Kept.Count ? plan.Kept[f - 1] : 1;
                int rgb = plan.Rgb[zone];
                int nameRgb;
                string name = FilamentName(rgb, out nameRgb);
                var also = new List<string>();
                // Other zones printed with this filament join What when they have faces, or for
                // the base and letter zones when a base was added and, for letters, plate is 2.
                for (int zz = 1; zz < ZONES; zz++)
                {
                    if (zz == zone || plan.Fil[zz] != f) continue;
                    if (plan.Faces[zz] > 0 || (zz == Z_BASE || zz == Z_LETTERS) && R.BaseAdded && (zz == Z_BASE || c.K.plate == 2))
                        also.Add(ZONE_WORDS[zz]);
                }
                // Index is read before the Add, so it runs from 1 while colourOf keeps the 0-based
                // position.
                colourOf[f] = R.Colours.Count;
                R.Colours.Add(new PrintColour
                {
                    Index = R.Colours.Count + 1,
                    Zone = ZONE_FILE[zone],
                    What = ZONE_WORDS[zone] + (also.Count > 0 ? ", " + string.Join(", ", also.ToArray()) : ""),
                    Rgb = rgb,
                    Name = name,
                    NameRgb = nameRgb,
                    Tri = part[f].ToArray(),
                    AreaMm2 = area[f]
                });
                part[f] = null;
            }
            // Hull triangles of a skipped filament fall back to colour entry 0.
            R.TriColour = new byte[tri.Length / 3];
            for (int tr = 0; tr < R.TriColour.Length; tr++)
            {
                int ci = colourOf[hullC[tr]];
                R.TriColour[tr] = (byte)(ci < 0 ? 0 : ci);
            }
        }

        // Straightens the lines where two filaments meet on the hull.  A seam vertex with
        // exactly two seam neighbours is pulled toward their midpoint, but never more than 0.6
        // voxel from where it began; the rest of the hull is projected back after.
        static int SeamLines(Grid G, double[] p, int[] tri, List<byte> col, bool[] frozen, int iters)
        {
            int nv = p.Length / 3, nt = tri.Length / 3;
            // first holds the first filament met at each vertex, and a vertex met by a different
            // one is on a seam; 0 means unseen, so the filaments in col must be nonzero.
            byte[] first = new byte[nv];
            bool[] onSeam = new bool[nv];
            for (int t = 0; t < nt; t++)
            {
                byte c = col[t];
                for (int k = 0; k < 3; k++)
                {
                    int v = tri[t * 3 + k];
                    if (first[v] == 0) first[v] = c;
                    else if (first[v] != c) onSeam[v] = true;
                }
            }
            first = null;
            // Directed edges keyed by both vertex ids; a later triangle with the same directed
            // edge overwrites the colour.
            var edges = new Dictionary<long, byte>();
            for (int t = 0; t < nt; t++)
                for (int k = 0; k < 3; k++)
                {
                    int a = tri[t * 3 + k], b = tri[t * 3 + (k + 1) % 3];
                    if (onSeam[a] && onSeam[b]) edges[(long)a << 32 | (uint)b] = col[t];
                }
            int[] n0 = new int[nv], n1 = new int[nv];
            byte[] deg = new byte[nv];
            foreach (KeyValuePair<long, byte> kv in edges)
            {
                int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xFFFFFFFFL);
                byte other;
                // Each undirected edge is taken once (a < b), and only when the triangles on its
                // two sides, which run it in opposite directions, carry different filaments.
                if (a > b || !edges.TryGetValue((long)b << 32 | (uint)a, out other) || other == kv.Value) continue;
                if (deg[a] == 0) n0[a] = b;
                else if (deg[a] == 1) n1[a] = b;
                // Degree counts up to 3 and n0, n1 keep the first two neighbours; vertices of
                // degree 1 or 3 are seam ends or junctions and stay put, anchoring the lines.
                if (deg[a] < 3) deg[a]++;
                if (deg[b] == 0) n0[b] = a;
                else if (deg[b] == 1) n1[b] = a;
                if (deg[b] < 3) deg[b]++;
            }
            edges = null;
            var moving = new List<int>();
            for (int v = 0; v < nv; v++)
                if (deg[v] == 2 && !frozen[v]) moving.Add(v);
            if (moving.Count == 0) return 0;
            int m = moving.Count;
            double[] start = new double[m * 3], step = new double[m * 3];
            for (int i = 0; i < m; i++)
            {
                int j = moving[i] * 3;
                start[i * 3] = p[j];
                start[i * 3 + 1] = p[j + 1];
                start[i * 3 + 2] = p[j + 2];
            }
            double reach = 0.6 * G.h;
            // Each pair of passes moves toward the neighbours' midpoint with weight 0.5 and then
            // back with -0.53, which counters the shrinking a pure averaging step would cause.
            for (int it = 0; it < iters * 2; it++)
            {
                double w = (it & 1) == 0 ? 0.5 : -0.53;
                // Every step is computed before any vertex moves, so the result does not depend on
                // the order of moving.
                for (int i = 0; i < m; i++)
                {
                    int j = moving[i] * 3, a = n0[moving[i]] * 3, b = n1[moving[i]] * 3;
                    step[i * 3] = ((p[a] + p[b]) * 0.5 - p[j]) * w;
                    step[i * 3 + 1] = ((p[a + 1] + p[b + 1]) * 0.5 - p[j + 1]) * w;
                    step[i * 3 + 2] = ((p[a + 2] + p[b + 2]) * 0.5 - p[j + 2]) * w;
                }
                for (int i = 0; i < m; i++)
                {
                    int j = moving[i] * 3;
                    double dx = p[j] + step[i * 3] - start[i * 3];
                    double dy = p[j + 1] + step[i * 3 + 1] - start[i * 3 + 1];
                    double dz = p[j + 2] + step[i * 3 + 2] - start[i * 3 + 2];
                    double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    // Offsets from the start are clamped to reach: with h = 1 an offset of 0.9
                    // becomes 0.6 in the same direction.
                    if (len > reach)
                    {
                        double s = reach / len;
                        dx *= s; dy *= s; dz *= s;
                    }
                    p[j] = start[i * 3] + dx;
                    p[j + 1] = start[i * 3 + 1] + dy;
                    p[j + 2] = start[i * 3 + 2] + dz;
                }
            }
            bool[] keep = new bool[nv];
            for (int v = 0; v < nv; v++) keep[v] = true;
            foreach (int v in moving) keep[v] = false;
            Project(G, p, frozen, 2, keep);
            return m;
        }

        // One quad between labels la and lb, split along its shorter diagonal.
        static void QuadL(List<double> P, List<int>[] part, List<int> hull, List<byte> hullC, List<int> seam,
            byte la, byte lb, int a, int b, int c, int d)
        {
            // A quad whose cubes lack a vertex is dropped.
            if (a < 0 || b < 0 || c < 0 || d < 0) return;
            bool ac = D2(P, a, c) <= D2(P, b, d);
            // Label la gets the quad as a, b, c, d and lb gets it reversed, so the shared wall
            // faces opposite ways in the two parts and each part stays closed; a face to empty
            // space also goes into the hull, with its filament recorded once per triangle.
            if (la != 0)
            {
                Emit(part[la], ac, a, b, c, d);
                if (lb == 0)
                {
                    Emit(hull, ac, a, b, c, d);
                    hullC.Add(la);
                    hullC.Add(la);
                }
            }
            if (lb != 0)
            {
                Emit(part[lb], ac, a, d, c, b);
                if (la == 0)
                {
                    Emit(hull, ac, a, d, c, b);
                    hullC.Add(lb);
                    hullC.Add(lb);
                }
            }
            // A face between two filaments goes to the seam list once, in la's order.
            if (la != 0 && lb != 0) Emit(seam, ac, a, b, c, d);
        }

        /// <summary>
        /// Appends the quad as two triangles that keep its winding, cut along a-c when ac is true
        /// and along b-d otherwise.
        /// </summary>
        static void Emit(List<int> T, bool ac, int a, int b, int c, int d)
        {
            if (ac)
            {
                T.Add(a); T.Add(b); T.Add(c);
                T.Add(a); T.Add(c); T.Add(d);
                return;
            }
            T.Add(a); T.Add(b); T.Add(d);
            T.Add(b); T.Add(c); T.Add(d);
        }

        /// <summary>
        /// Checks each colour part's mesh in millimetres and stores its edge counts, shells and
        /// volume; FitMm3 is the sum of part volumes less R.VolumeMm3, so parts of 3000 and 2000
        /// mm3 against 4990 give 10.
        /// </summary>
        static void ProveParts(Ctx c)
        {
            PrintResult R = c.R;
            double sum = 0;
            foreach (PrintColour pc in R.Colours)
            {
                int bad, open, shells;
                double vol;
                ProveMesh(pc.Tri, R.Mm, out bad, out open, out shells, out vol);
                pc.BadEdges = bad;
                pc.OpenEdges = open;
                pc.Shells = shells;
                pc.VolumeMm3 = vol;
                sum += vol;
            }
            R.FitMm3 = sum - R.VolumeMm3;
        }

        /// <summary>
        /// An error or an empty result gives one line; otherwise a header, then one line per colour
        /// with area in cm2 (mm2 / 100) and volume in ml (mm3 / 1000).
        /// </summary>
        public static string ColourSummary(PrintResult R)
        {
            if (R.Error != null) return "FAILED: " + R.Error;
            if (R.Colours.Count == 0) return "no colour parts";
            var sb = new StringBuilder();
            sb.Append(R.ColourReady ? "COLOUR READY" : "NOT READY").Append("  ").Append(R.Colours.Count)
              .Append(" filaments  the parts less the whole ").Append(R.FitMm3.ToString("0.000")).Append(" mm3");
            foreach (PrintColour c in R.Colours)
                sb.Append("\n    ").Append(c.Index).Append("  ").Append(c.Name.ToUpperInvariant())
                  .Append(" #").Append(c.Rgb.ToString("X6")).Append("  - ").Append(c.What)
                  .Append("  |  ").Append(c.Closed ? "closed" : "NOT CLOSED")
                  .Append("  open ").Append(c.OpenEdges).Append("  bad ").Append(c.BadEdges)
                  .Append("  islands ").Append(c.Shells).Append("  ").Append(c.Tri.Length / 3)
                  .Append(" tris  shows ").Append((c.AreaMm2 / 100).ToString("0.0"))
                  .Append(" cm2  ").Append((c.VolumeMm3 / 1000).ToString("0.00")).Append(" ml");
            return sb.ToString();
        }

        // sRGB (D65) to CIE Lab.
        internal static void Lab(int rgb, out double L, out double a, out double b)
        {
            // Channels come from 0xRRGGBB and are linearised before the D65 matrix.
            double r = Lin((rgb >> 16 & 255) / 255.0);
            double g = Lin((rgb >> 8 & 255) / 255.0);
            double bl = Lin((rgb & 255) / 255.0);
            // X and Z are divided by the white point, so white 0xFFFFFF gives x = y = z = 1 and
            // Lab (100, 0, 0).
            double x = (0.4124564 * r + 0.3575761 * g + 0.1804375 * bl) / 0.95047;
            double y = 0.2126729 * r + 0.7151522 * g + 0.072175 * bl;
            double z = (0.0193339 * r + 0.119192 * g + 0.9503041 * bl) / 1.08883;
            double fx = Fl(x), fy = Fl(y), fz = Fl(z);
            L = 116 * fy - 16;
            a = 500 * (fx - fy);
            b = 200 * (fy - fz);
        }

        /// <summary>
        /// sRGB decoding: linear below 0.04045, power 2.4 above.
        /// </summary>
        static double Lin(double v)
        {
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// Lab's f: cube root above 0.008856, linear segment below.
        /// </summary>
        static double Fl(double t)
        {
            return t > 0.008856 ? Math.Pow(t, 1.0 / 3.0) : 7.787 * t + 16.0 / 116.0;
        }

        /// <summary>
        /// Inverse of Fl: cubes t, and uses the linear segment when the cube is at or below the
        /// same threshold.
        /// </summary>
        static double Fi(double t)
        {
            return t * t * t > 0.008856 ? t * t * t : (t - 16.0 / 116.0) / 7.787;
        }

        // CIE Lab back to sRGB, clamped.
        internal static int RgbOf(double L, double a, double b)
        {
            // Reverses Lab step by step: f values from L, a and b, then XYZ scaled by the white
            // point, then the inverse matrix.
            double fy = (L + 16) / 116;
            double fx = fy + a / 500;
            double fz = fy - b / 200;
            double x = Fi(fx) * 0.95047;
            double y = Fi(fy);
            double z = Fi(fz) * 1.08883;
            double r = 3.2404542 * x - 1.5371385 * y - 0.4985314 * z;
            double g = -0.969266 * x + 1.8760108 * y + 0.041556 * z;
            double bl = 0.0556434 * x - 0.2040259 * y + 1.0572252 * z;
            return Gam(r) << 16 | Gam(g) << 8 | Gam(bl);
        }

        /// <summary>
        /// sRGB encoding to 0..255, rounded and clamped per channel, so a Lab colour outside the
        /// sRGB gamut lands on its edge.
        /// </summary>
        static int Gam(double v)
        {
            v = v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055;
            int i = (int)Math.Round(v * 255);
            return i < 0 ? 0 : i > 255 ? 255 : i;
        }

        // The colour halfway between two in Lab; a negative colour counts as missing.
        static int MidRgb(int a, int b)
        {
            // Example: MidRgb(-1, 0xFF0000) returns 0xFF0000 unchanged.
            if (a < 0) return b;
            if (b < 0) return a;
            double L1, a1, b1, L2, a2, b2;
            Lab(a, out L1, out a1, out b1);
            Lab(b, out L2, out a2, out b2);
            return RgbOf((L1 + L2) * 0.5, (a1 + a2) * 0.5, (b1 + b2) * 0.5);
        }

        // The stock filament nearest in Lab.
        public static string FilamentName(int rgb, out int nearest)
        {
            // Plain squared Lab distance to each entry of FIL_RGB; the strict < keeps the first of
            // equal matches, and FIL_NAME is read at the same index.
            double L, a, b;
            Lab(rgb, out L, out a, out b);
            int best = 0;
            double bestD = double.MaxValue;
            for (int i = 0; i < FIL_RGB.Length; i++)
            {
                double L2, a2, b2;
                Lab(FIL_RGB[i], out L2, out a2, out b2);
                double d = (L - L2) * (L - L2) + (a - a2) * (a - a2) + (b - b2) * (b - b2);
                if (d < bestD) { bestD = d; best = i; }
            }
            nearest = FIL_RGB[best];
            return FIL_NAME[best];
        }

        /// <summary>
        /// Pads by role, claws by Is with dtClaw; these are the parts SeatPawDetail moves.
        /// </summary>
        static bool PawDetail(PrintPart p)
        {
            return p.Role == PrintRole.Pad || Is(p, "dtClaw");
        }

        // Lashes are shortened to 0.42 of their length from the root; unit-sphere pads get a
        // printable depth on their thinnest axis and at least half a wall on the others.
        static void PlaceDetail(Ctx c)
        {
            PrintKnobs K = c.K;
            foreach (PrintPart part in c.In.Parts)
            {
                // M.m is a 3x4 row-major matrix with translation in entries 3, 7 and 11; column 1
                // is the local y axis the lash runs along.
                if (Is(part, "dtEye") && part.Name.Contains(".lash"))
                {
                    var M = new Aff();
                    Array.Copy(part.M.m, M.m, 12);
                    // The root is local y = -0.5 of the unshortened transform, and the new centre
                    // sits half the shortened axis beyond it, so the root stays where it was and
                    // the lash ends 0.42 of its length away.
                    V3 root = part.M.P(new V3(0, -0.5, 0));
                    for (int r = 0; r < 3; r++) M.m[r * 4 + 1] *= 0.42;
                    V3 mid = new V3(root.x + M.m[1] * 0.5, root.y + M.m[5] * 0.5, root.z + M.m[9] * 0.5);
                    M.m[3] = mid.x;
                    M.m[7] = mid.y;
                    M.m[11] = mid.z;
                    part.M = M;
                }
                else if (part.Role == PrintRole.Pad && part.UnitSphere)
                {
                    var M = new Aff();
                    Array.Copy(part.M.m, M.m, 12);
                    // The shortest column is the pad's thinnest axis.
                    int thin = 0;
                    double least = 1e18;
                    for (int k = 0; k < 3; k++)
                    {
                        double len = Col(M, k).Len;
                        if (len < least) { least = len; thin = k; }
                    }
                    // Least 1 with c.U(padMm) of 0.8 gives depth max(1, 1.35) = 1.35, so the thin
                    // axis never shrinks.
                    double depth = Math.Max(least, c.U(K.padMm) + 0.55 * least);
                    double wall = c.U(K.minWallMm) * 0.5;
                    for (int k = 0; k < 3; k++)
                    {
                        double len = Col(M, k).Len;
                        if (len < 1e-12) continue;
                        // Other axes only ever grow, to half of c.U(minWallMm) when shorter;
                        // zero-length axes are left alone.
                        double s = k == thin ? depth / len : Math.Max(1, wall / len);
                        M.m[k] *= s;
                        M.m[4 + k] *= s;
                        M.m[8 + k] *= s;
                    }
                    part.M = M;
                }
            }
        }

        /// <summary>
        /// Column col of the linear part: entries col, 4 + col and 8 + col.
        /// </summary>
        static V3 Col(Aff m, int col)
        {
            return new V3(m.m[col], m.m[4 + col], m.m[8 + col]);
        }

        // Moves pads and claws onto the paw surface they belong to, within 2.5 mm.
        static void SeatPawDetail(Ctx c)
        {
            // Rays march in half-voxel steps out to c.U(2.5); gap is a small clearance added to
            // each move.
            Grid G = c.G;
            double reach = c.U(2.5);
            double step = G.h * 0.5;
            double gap = c.U(0.15);
            foreach (PrintPart part in c.In.Parts)
            {
                if (!PawDetail(part)) continue;
                if (part.Role == PrintRole.Pad)
                {
                    int thin = 0;
                    double least = 1e18;
                    for (int k = 0; k < 3; k++)
                    {
                        double len = Col(part.M, k).Len;
                        if (len < least) { least = len; thin = k; }
                    }
                    V3 axis = Col(part.M, thin).Norm;
                    V3 origin = part.M.T;
                    // Pads search both ways along their thin axis and take the nearer hit, the
                    // downward one on a tie; with no hit either way the pad stays.
                    double up = MarchTo(G, origin, axis, reach, step);
                    double down = MarchTo(G, origin, axis * -1d, reach, step);
                    if (up < 0 && down < 0) continue;
                    V3 dir = down >= 0 && (up < 0 || down <= up) ? axis * -1d : axis;
                    double hit = Math.Min(up < 0 ? 1e9 : up, down < 0 ? 1e9 : down);
                    // The centre stops 0.45 of the thin length short of the hit and never backs
                    // away, plus half the gap; hit 2 with least 1 moves 1.55 plus gap / 2.
                    double move = Math.Max(0, hit - least * 0.45);
                    Shift(part, dir * (move + gap * 0.5));
                }
                else
                {
                    // Claws march from their root, local y = -0.5, backwards along their own y
                    // axis and move by the hit plus the full gap.
                    V3 along = Col(part.M, 1);
                    V3 origin = part.M.P(new V3(0, -0.5, 0));
                    V3 dir = along.Norm * -1d;
                    double hit = MarchTo(G, origin, dir, reach, step);
                    if (hit >= 0) Shift(part, dir * (hit + gap));
                }
            }
        }

        // Distance along dir to the first solid voxel flagged 16, or -1.
        static double MarchTo(Grid G, V3 p, V3 dir, double reach, double step)
        {
            for (double d = 0; d <= reach; d += step)
            {
                // A point outside the grid (At below 0) ends the search with -1; a hit needs both
                // flag 16 and the solid flag.
                int i = G.At(p + dir * d);
                if (i < 0) return -1;
                if ((G.g[i] & 16) != 0 && (G.g[i] & 1) != 0) return d;
            }
            return -1;
        }

        static void Shift(PrintPart p, V3 d)
        {
            // Adds d to the translation of a copy of the matrix and assigns the copy, rather than
            // writing into p.M's array.
            var M = new Aff();
            Array.Copy(p.M.m, M.m, 12);
            M.m[3] += d.x;
            M.m[7] += d.y;
            M.m[11] += d.z;
            p.M = M;
        }
    }
}
