using System;
using System.Collections.Generic;
using System.IO;

namespace Buddies.Body.Print
{
    /// <summary>A point or direction in print space (double precision).</summary>
    public struct V3
    {
        public double x, y, z;

        public V3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

        public double Len { get { return Math.Sqrt(x * x + y * y + z * z); } }
        /// <summary>The unit vector; a zero vector stays zero.</summary>
        public V3 Norm { get { double l = Len; return l > 1e-300 ? new V3(x / l, y / l, z / l) : new V3(); } }

        public static double Dot(V3 a, V3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static V3 Cross(V3 a, V3 b) { return new V3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }

        public static V3 operator +(V3 a, V3 b) { return new V3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static V3 operator -(V3 a) { return new V3(-a.x, -a.y, -a.z); }
        public static V3 operator *(V3 a, double k) { return new V3(a.x * k, a.y * k, a.z * k); }
        public static V3 operator *(double k, V3 a) { return new V3(a.x * k, a.y * k, a.z * k); }
        public static V3 operator /(V3 a, double k) { return new V3(a.x / k, a.y / k, a.z / k); }
        public static bool operator ==(V3 a, V3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(V3 a, V3 b) { return !(a == b); }
        public override bool Equals(object o) { return o is V3 v && v == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    /// <summary>
    /// An affine map: a 3x4 matrix, row-major, the translation in m[3], m[7], m[11]. A part's map
    /// takes its mesh (or the unit sphere, for a sphere part) into print space.
    /// </summary>
    public sealed class Aff
    {
        public readonly double[] m = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0 };

        public static Aff Of(double[] rows)
        {
            var a = new Aff();
            Array.Copy(rows, a.m, 12);
            return a;
        }

        /// <summary>A point through the map.</summary>
        public V3 P(V3 p)
        {
            return new V3(m[0] * p.x + m[1] * p.y + m[2] * p.z + m[3],
                          m[4] * p.x + m[5] * p.y + m[6] * p.z + m[7],
                          m[8] * p.x + m[9] * p.y + m[10] * p.z + m[11]);
        }

        /// <summary>A direction through the map (no translation).</summary>
        public V3 D(V3 d)
        {
            return new V3(m[0] * d.x + m[1] * d.y + m[2] * d.z,
                          m[4] * d.x + m[5] * d.y + m[6] * d.z,
                          m[8] * d.x + m[9] * d.y + m[10] * d.z);
        }

        /// <summary>Where the map puts the origin.</summary>
        public V3 T { get { return new V3(m[3], m[7], m[11]); } }

        /// <summary>The half size, along each print axis, of the unit sphere through the map.</summary>
        public V3 SphereHalf()
        {
            return new V3(Math.Sqrt(m[0] * m[0] + m[1] * m[1] + m[2] * m[2]),
                          Math.Sqrt(m[4] * m[4] + m[5] * m[5] + m[6] * m[6]),
                          Math.Sqrt(m[8] * m[8] + m[9] * m[9] + m[10] * m[10]));
        }

        /// <summary>The same map grown by k about where it puts the origin.</summary>
        public Aff Scaled(double k)
        {
            var a = Of(m);
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) a.m[r * 4 + c] *= k;
            return a;
        }

        /// <summary>The inverse map; a flat (singular) map inverts as far as it can, its lost
        /// axes going to zero.</summary>
        public Aff Inverse()
        {
            double a = m[0], b = m[1], c = m[2], d = m[4], e = m[5], f = m[6], g = m[8], h = m[9], i = m[10];
            double A = e * i - f * h, B = -(d * i - f * g), C = d * h - e * g;
            double det = a * A + b * B + c * C;
            double k = Math.Abs(det) > 1e-300 ? 1.0 / det : 0.0;
            var o = new Aff();
            o.m[0] = A * k; o.m[1] = -(b * i - c * h) * k; o.m[2] = (b * f - c * e) * k;
            o.m[4] = B * k; o.m[5] = (a * i - c * g) * k; o.m[6] = -(a * f - c * d) * k;
            o.m[8] = C * k; o.m[9] = -(a * h - b * g) * k; o.m[10] = (a * e - b * d) * k;
            V3 t = o.D(T);
            o.m[3] = -t.x; o.m[7] = -t.y; o.m[11] = -t.z;
            return o;
        }
    }

    /// <summary>
    /// The colour zones a print's surface is sorted into (a byte in the forge's grid): the coat
    /// 1, the dark 5 and the white 6 of the eyes, the iris 7; the base is 14 and the letters 15.
    /// </summary>
    public enum PrintZone : byte
    {
        Coat = 1,
        Belly = 2,
        Blush = 3,
        Dark = 5,
        White = 6,
        Iris = 7,
        Horn = 9,
        Limbs = 10,
        Paws = 11,
        Extra = 13,
    }

    /// <summary>The role a part plays in the print: how it is made solid, seated and cut.</summary>
    public sealed class PrintPart
    {
        public string Name;
        public PrintRole Role;
        /// <summary>Mesh space to print space.</summary>
        public Aff M = new Aff();
        /// <summary>The mesh: x, y, z per vertex, and three indices per triangle.</summary>
        public float[] V = new float[0];
        public int[] Tri = new int[0];
        /// <summary>The mesh is the unit sphere, so M alone is its shape.</summary>
        public bool UnitSphere;
        /// <summary>0xRRGGBB, or -1 when the part has no colour of its own.</summary>
        public int Rgb = -1;
        /// <summary>0 none, 1 the head centre, 2 the body centre: what a loose part is seated
        /// into.</summary>
        public int Sink;
        /// <summary>A furred shell's mass: 1 torso, 2 head, 3 a free part (ears); 0 none.</summary>
        public int Mass;
        public bool Furred, Face;
        public double FurLen, FurDroop, FurW = 0.4, FurCell = 6, Skirt;
    }

    /// <summary>One eye's layers, as maps of the unit sphere.</summary>
    public sealed class PrintEye
    {
        public Aff White, Iris, Iris2, Pupil;
        public int IrisRgb = -1, PupilRgb = -1;
        /// <summary>The eye carries the species' detail (limbal ring, fibres, collar).</summary>
        public bool Detail;
    }

    /// <summary>The chest heart: its outline (in the -0.5..0.5 square) on the plane M puts it.</summary>
    public sealed class PrintHeart
    {
        public Aff M = new Aff();
        public double[] PolyX = new double[0], PolyY = new double[0];
    }

    /// <summary>A scar's parting of the coat: a segment on a mass, in the mass's own space.</summary>
    public sealed class PrintSlit
    {
        /// <summary>1 the torso, 2 the head.</summary>
        public int Mass;
        public V3 P, T;
        public double HalfLen, HalfW;
        public bool Healed;
    }

    /// <summary>
    /// The coat's pattern: an N x N field tiled over a mass, thresholded between Lo and Hi, at
    /// strength Mix.
    /// </summary>
    public sealed class PrintPattern
    {
        public int N;
        public float[] Field;
        public double Tiles = 1, Ox, Oy, Lo, Hi = 1, Mix = 1;

        /// <summary>Smoothstep from a to b (either way round).</summary>
        public static double Smooth(double a, double b, double x)
        {
            if (a == b) return x < a ? 0 : 1;
            double t = (x - a) / (b - a);
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// How much pattern a point of a mass wears, 0..Mix. <paramref name="l"/> is the point in
        /// the mass's own space (a unit sphere's); a face mass keeps its front bare.
        /// </summary>
        public double Mask(V3 l, bool face)
        {
            if (Field == null || N <= 0 || Field.Length < N * N) return 0;
            double u = Math.Atan2(l.x, l.z) / (2 * Math.PI) + 0.5;
            double v = Math.Max(-1, Math.Min(1, l.y)) * 0.5 + 0.5;
            double f = Sample(u * Tiles + Ox, v * Tiles + Oy);
            double k = Smooth(Lo, Hi, f) * Mix;
            if (face) k *= 1 - Smooth(0.45, 0.8, l.Norm.z);
            return k;
        }

        double Sample(double u, double v)
        {
            u -= Math.Floor(u); v -= Math.Floor(v);
            double x = u * N - 0.5, y = v * N - 0.5;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            double a = At(x0, y0), b = At(x0 + 1, y0), c = At(x0, y0 + 1), d = At(x0 + 1, y0 + 1);
            return (a + (b - a) * fx) * (1 - fy) + (c + (d - c) * fx) * fy;
        }

        double At(int x, int y)
        {
            x = ((x % N) + N) % N; y = ((y % N) + N) % N;
            return Field[y * N + x];
        }
    }

    /// <summary>The coat: the seed's hair flags and where the head, body and face are.</summary>
    public sealed class PrintFur
    {
        public double fur, dens, spike, droop, mane, tip, wire;
        public int stitch, scan;
        public uint seed;
        public V3 HeadC, BodyC, FaceDir = new V3(0, 0, 1), HeadUp = new V3(0, -1, 0);
        public PrintPattern Pattern;
        public readonly List<PrintSlit> Slits = new List<PrintSlit>();
    }

    /// <summary>The coat's colours (0xRRGGBB; -1 none).</summary>
    public sealed class PrintPaint
    {
        public int Coat = -1, CoatLow = -1, Tip = -1, Heart = -1, Pattern = -1;
    }

    /// <summary>Everything the forge prints: the parts, the eyes, the heart, the coat, and the
    /// name lines a plate is engraved with.</summary>
    public sealed class PrintInput
    {
        public string Seed = "", Title = "", Sub = "";
        public readonly List<PrintPart> Parts = new List<PrintPart>();
        public readonly List<PrintEye> Eyes = new List<PrintEye>();
        public PrintHeart Heart;
        public PrintFur Fur;
        public PrintPaint Paint = new PrintPaint();
    }

    /// <summary>
    /// The forge's knobs, in millimetres at the print's size unless said. Every field is a plain
    /// public field, so JsonUtility keeps them in the Lab's knob file.
    /// </summary>
    [Serializable]
    public sealed class PrintKnobs
    {
        // size and detail
        public float heightMm = 50.8f, voxelMm = 0.2f;
        public int smooth = 4;
        // colour print (filament)
        public int kind, colours = 4;
        public float colourDepthMm = 1.2f, patchMm = 1f, fdmWallMm = 0.8f, fdmFreeMm = 1.2f, fdmGrooveMm = 0.6f;
        // fur
        public bool fur = true;
        public float furLen = 1f, furThick = 1f, furDensity = 1f, furDroop = 1f, faceClear = 55f;
        // the grain
        public int coat = 3;
        public float furVar = 1f, furClump = 1f, furComb = 1f, furPattern = 1f;
        public bool furParts = true;
        public float strandMm = 0.5f, strandDepthMm = 0.3f;
        public bool detail = true;
        public float scarDepthMm = 0.4f, padMm = 0.3f;
        public int plate;
        public float plateTextMm = 4f, plateDepthMm = 0.5f;
        // face
        public int eyeMarks;
        public float grooveMm = 0.4f, eyeDepthMm = 0.3f, pupilDepthMm = 0.5f;
        public bool mouthCarve = true;
        public float mouthDepthMm = 0.6f, mouthWidth = 1f;
        public float cheekPuff = 1f, cheekInMm = 1f, cheekUpMm, browThick = 1f, browInMm = 0.5f, browDownMm;
        public float heartReliefMm = 0.6f, heartSize = 1f;
        // strength and one piece
        public float minWallMm = 0.8f, bridgeMm = 0.4f, seatMm = 2.5f, strutMm = 1.2f;
        // stand and base
        public float soleMm = 0.6f;
        public bool autoBase = true, baseOn;
        public float baseMm = 2.5f, baseMarginMm = 3f;

        public PrintKnobs Clone() { return (PrintKnobs)MemberwiseClone(); }

        /// <summary>Every knob into the range the Lab offers; NaN takes the default.</summary>
        public void Clamp()
        {
            var d = new PrintKnobs();
            heightMm = C(heightMm, 15f, 150f, d.heightMm); voxelMm = C(voxelMm, 0.1f, 0.6f, d.voxelMm);
            smooth = Math.Max(0, Math.Min(12, smooth));
            kind = Math.Max(0, Math.Min(1, kind)); colours = Math.Max(1, Math.Min(8, colours));
            colourDepthMm = C(colourDepthMm, 0.4f, 3f, d.colourDepthMm); patchMm = C(patchMm, 0.4f, 3f, d.patchMm);
            fdmWallMm = C(fdmWallMm, 0.4f, 2f, d.fdmWallMm); fdmFreeMm = C(fdmFreeMm, 0.6f, 3f, d.fdmFreeMm);
            fdmGrooveMm = C(fdmGrooveMm, 0.3f, 1.5f, d.fdmGrooveMm);
            furLen = C(furLen, 0.2f, 2.5f, d.furLen); furThick = C(furThick, 0.4f, 2.5f, d.furThick);
            furDensity = C(furDensity, 0.2f, 2.5f, d.furDensity); furDroop = C(furDroop, 0f, 3f, d.furDroop);
            faceClear = C(faceClear, 0f, 120f, d.faceClear);
            coat = Math.Max(2, Math.Min(3, coat));
            furVar = C(furVar, 0f, 3f, d.furVar); furClump = C(furClump, 0f, 3f, d.furClump);
            furComb = C(furComb, 0f, 3f, d.furComb); furPattern = C(furPattern, 0f, 3f, d.furPattern);
            strandMm = C(strandMm, 0.2f, 1.5f, d.strandMm); strandDepthMm = C(strandDepthMm, 0f, 1.2f, d.strandDepthMm);
            scarDepthMm = C(scarDepthMm, 0f, 1.5f, d.scarDepthMm); padMm = C(padMm, 0f, 1.5f, d.padMm);
            plate = Math.Max(0, Math.Min(2, plate));
            plateTextMm = C(plateTextMm, 1.5f, 8f, d.plateTextMm); plateDepthMm = C(plateDepthMm, 0.2f, 1.2f, d.plateDepthMm);
            eyeMarks = Math.Max(0, Math.Min(1, eyeMarks));
            grooveMm = C(grooveMm, 0.1f, 1.5f, d.grooveMm); eyeDepthMm = C(eyeDepthMm, 0.05f, 1.5f, d.eyeDepthMm);
            pupilDepthMm = C(pupilDepthMm, 0.05f, 2f, d.pupilDepthMm);
            mouthDepthMm = C(mouthDepthMm, 0f, 2f, d.mouthDepthMm); mouthWidth = C(mouthWidth, 0.4f, 3f, d.mouthWidth);
            cheekPuff = C(cheekPuff, 0.3f, 2f, d.cheekPuff); cheekInMm = C(cheekInMm, -2f, 8f, d.cheekInMm);
            cheekUpMm = C(cheekUpMm, -3f, 3f, d.cheekUpMm); browThick = C(browThick, 0.5f, 3f, d.browThick);
            browInMm = C(browInMm, -2f, 4f, d.browInMm); browDownMm = C(browDownMm, -3f, 3f, d.browDownMm);
            heartReliefMm = C(heartReliefMm, 0f, 3f, d.heartReliefMm); heartSize = C(heartSize, 0.3f, 2.5f, d.heartSize);
            minWallMm = C(minWallMm, 0.3f, 3f, d.minWallMm); bridgeMm = C(bridgeMm, 0f, 3f, d.bridgeMm);
            seatMm = C(seatMm, 0f, 6f, d.seatMm); strutMm = C(strutMm, 0.6f, 4f, d.strutMm);
            soleMm = C(soleMm, 0f, 3f, d.soleMm);
            baseMm = C(baseMm, 0.5f, 8f, d.baseMm); baseMarginMm = C(baseMarginMm, 0f, 15f, d.baseMarginMm);
        }

        static float C(float v, float lo, float hi, float def) { return float.IsNaN(v) ? def : v < lo ? lo : v > hi ? hi : v; }
    }

    /// <summary>One filament's closed part of a colour print.</summary>
    public sealed class PrintColour
    {
        public int Index;
        public string Zone, What, Name;
        public int Rgb, NameRgb;
        /// <summary>Triangles into the print's shared vertices (PrintResult.Mm).</summary>
        public int[] Tri;
        public double AreaMm2, VolumeMm3;
        public int BadEdges, OpenEdges, Shells;
        public bool Closed { get { return OpenEdges == 0 && BadEdges == 0 && Tri != null && Tri.Length > 0; } }
    }

    /// <summary>What a forge run made: the mesh (model units and millimetres, Z up), what was
    /// proven of it, and what was done to get there.</summary>
    public sealed class PrintResult
    {
        public string Error;
        public float[] Model, Mm;
        public int[] Tri;
        public int Nx, Ny, Nz;
        public double VoxelMm, SizeX, SizeY, SizeZ, VolumeMm3, FitMm3, Ms;
        public int OpenEdges, BadEdges, Shells, Pieces;
        public int Clumps, Struts, Specks, Fixes, Voids;
        public bool Watertight, BaseAdded, ColourReady;
        public string Stand = "", Stages = "";
        public readonly List<string> Notes = new List<string>();
        public readonly List<string> ColourNotes = new List<string>();
        public readonly List<PrintColour> Colours = new List<PrintColour>();
        /// <summary>Per triangle, its filament's index in Colours.</summary>
        public byte[] TriColour;
    }

    /// <summary>
    /// A print's source kept beside it (.pin): the input the forge ran on, so it can be carved
    /// again. A binary file of the forge's wire format (<see cref="PrintForge.VERSION"/>).
    /// </summary>
    public static class PrintInputIO
    {
        const int MAGIC = 0x4E495042; // "BPIN"

        public static void Write(string path, PrintInput inp)
        {
            string tmp = path + ".tmp";
            using (var w = new BinaryWriter(File.Create(tmp)))
            {
                w.Write(MAGIC); w.Write(PrintForge.VERSION);
                w.Write(inp.Seed ?? ""); w.Write(inp.Title ?? ""); w.Write(inp.Sub ?? "");
                w.Write(inp.Parts.Count);
                foreach (PrintPart p in inp.Parts)
                {
                    w.Write(p.Name ?? ""); w.Write((int)p.Role); Aff(w, p.M);
                    Floats(w, p.V); w.Write(p.Tri.Length); foreach (int t in p.Tri) w.Write(t);
                    w.Write(p.UnitSphere); w.Write(p.Rgb); w.Write(p.Sink); w.Write(p.Mass);
                    w.Write(p.Furred); w.Write(p.Face);
                    w.Write(p.FurLen); w.Write(p.FurDroop); w.Write(p.FurW); w.Write(p.FurCell); w.Write(p.Skirt);
                }
                w.Write(inp.Eyes.Count);
                foreach (PrintEye e in inp.Eyes)
                {
                    Aff(w, e.White); Aff(w, e.Iris); Aff(w, e.Iris2); Aff(w, e.Pupil);
                    w.Write(e.IrisRgb); w.Write(e.PupilRgb); w.Write(e.Detail);
                }
                w.Write(inp.Heart != null);
                if (inp.Heart != null) { Aff(w, inp.Heart.M); Doubles(w, inp.Heart.PolyX); Doubles(w, inp.Heart.PolyY); }
                var f = inp.Fur;
                w.Write(f != null);
                if (f != null)
                {
                    foreach (double d in new[] { f.fur, f.dens, f.spike, f.droop, f.mane, f.tip, f.wire }) w.Write(d);
                    w.Write(f.stitch); w.Write(f.scan); w.Write(f.seed);
                    Vec(w, f.HeadC); Vec(w, f.BodyC); Vec(w, f.FaceDir); Vec(w, f.HeadUp);
                    var pt = f.Pattern;
                    w.Write(pt != null);
                    if (pt != null)
                    {
                        w.Write(pt.N); Floats(w, pt.Field);
                        foreach (double d in new[] { pt.Tiles, pt.Ox, pt.Oy, pt.Lo, pt.Hi, pt.Mix }) w.Write(d);
                    }
                    w.Write(f.Slits.Count);
                    foreach (PrintSlit s in f.Slits)
                    {
                        w.Write(s.Mass); Vec(w, s.P); Vec(w, s.T); w.Write(s.HalfLen); w.Write(s.HalfW); w.Write(s.Healed);
                    }
                }
                var c = inp.Paint ?? new PrintPaint();
                w.Write(c.Coat); w.Write(c.CoatLow); w.Write(c.Tip); w.Write(c.Heart); w.Write(c.Pattern);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static PrintInput Read(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (r.ReadInt32() != MAGIC) throw new IOException("not a print source");
                int v = r.ReadInt32();
                if (v != PrintForge.VERSION) throw new IOException("a print source of another version (" + v + ")");
                var inp = new PrintInput { Seed = r.ReadString(), Title = r.ReadString(), Sub = r.ReadString() };
                int n = Count(r, 100000);
                for (int i = 0; i < n; i++)
                {
                    var p = new PrintPart { Name = r.ReadString(), Role = (PrintRole)r.ReadInt32(), M = Aff(r), V = Floats(r) };
                    p.Tri = new int[Count(r, 50000000)];
                    for (int k = 0; k < p.Tri.Length; k++) p.Tri[k] = r.ReadInt32();
                    p.UnitSphere = r.ReadBoolean(); p.Rgb = r.ReadInt32(); p.Sink = r.ReadInt32(); p.Mass = r.ReadInt32();
                    p.Furred = r.ReadBoolean(); p.Face = r.ReadBoolean();
                    p.FurLen = r.ReadDouble(); p.FurDroop = r.ReadDouble(); p.FurW = r.ReadDouble(); p.FurCell = r.ReadDouble(); p.Skirt = r.ReadDouble();
                    inp.Parts.Add(p);
                }
                n = Count(r, 1000);
                for (int i = 0; i < n; i++)
                    inp.Eyes.Add(new PrintEye { White = Aff(r), Iris = Aff(r), Iris2 = Aff(r), Pupil = Aff(r),
                        IrisRgb = r.ReadInt32(), PupilRgb = r.ReadInt32(), Detail = r.ReadBoolean() });
                if (r.ReadBoolean()) inp.Heart = new PrintHeart { M = Aff(r), PolyX = Doubles(r), PolyY = Doubles(r) };
                if (r.ReadBoolean())
                {
                    var f = inp.Fur = new PrintFur();
                    f.fur = r.ReadDouble(); f.dens = r.ReadDouble(); f.spike = r.ReadDouble(); f.droop = r.ReadDouble();
                    f.mane = r.ReadDouble(); f.tip = r.ReadDouble(); f.wire = r.ReadDouble();
                    f.stitch = r.ReadInt32(); f.scan = r.ReadInt32(); f.seed = r.ReadUInt32();
                    f.HeadC = Vec(r); f.BodyC = Vec(r); f.FaceDir = Vec(r); f.HeadUp = Vec(r);
                    if (r.ReadBoolean())
                    {
                        f.Pattern = new PrintPattern { N = r.ReadInt32(), Field = Floats(r) };
                        f.Pattern.Tiles = r.ReadDouble(); f.Pattern.Ox = r.ReadDouble(); f.Pattern.Oy = r.ReadDouble();
                        f.Pattern.Lo = r.ReadDouble(); f.Pattern.Hi = r.ReadDouble(); f.Pattern.Mix = r.ReadDouble();
                    }
                    n = Count(r, 1000);
                    for (int i = 0; i < n; i++)
                        f.Slits.Add(new PrintSlit { Mass = r.ReadInt32(), P = Vec(r), T = Vec(r),
                            HalfLen = r.ReadDouble(), HalfW = r.ReadDouble(), Healed = r.ReadBoolean() });
                }
                inp.Paint = new PrintPaint { Coat = r.ReadInt32(), CoatLow = r.ReadInt32(), Tip = r.ReadInt32(),
                    Heart = r.ReadInt32(), Pattern = r.ReadInt32() };
                return inp;
            }
        }

        static int Count(BinaryReader r, int most)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > most) throw new IOException("a damaged print source");
            return n;
        }

        static void Aff(BinaryWriter w, Aff a)
        {
            w.Write(a != null);
            if (a != null) foreach (double d in a.m) w.Write(d);
        }

        static Aff Aff(BinaryReader r)
        {
            if (!r.ReadBoolean()) return null;
            var a = new Aff();
            for (int i = 0; i < 12; i++) a.m[i] = r.ReadDouble();
            return a;
        }

        static void Vec(BinaryWriter w, V3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        static V3 Vec(BinaryReader r) { return new V3(r.ReadDouble(), r.ReadDouble(), r.ReadDouble()); }

        static void Floats(BinaryWriter w, float[] f)
        {
            w.Write(f == null ? -1 : f.Length);
            if (f != null) foreach (float x in f) w.Write(x);
        }

        static float[] Floats(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0) return null;
            if (n > 150000000) throw new IOException("a damaged print source");
            var f = new float[n];
            for (int i = 0; i < n; i++) f[i] = r.ReadSingle();
            return f;
        }

        static void Doubles(BinaryWriter w, double[] d)
        {
            w.Write(d.Length);
            foreach (double x in d) w.Write(x);
        }

        static double[] Doubles(BinaryReader r)
        {
            var d = new double[Count(r, 100000)];
            for (int i = 0; i < d.Length; i++) d[i] = r.ReadDouble();
            return d;
        }
    }
}
