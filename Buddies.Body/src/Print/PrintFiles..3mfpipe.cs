    // Two things a 3D-printing program can load, made here from a finished colour print.
    //
    //   * A .3mf is the file people actually slice: a small zip that holds the triangles, and
    //     the colour of each one. Bambu Studio and OrcaSlicer open it with every filament in its
    //     own place, which is what a colour printer is for.
    //   * An STL is the whole buddy in one filament, for a one-colour printer and for the part
    //     the colour one is not.
    //
    // Both go into one zip with a READ-ME. The zip writer is at the end of this file: entries
    // are deflated, unless deflate fails once, and then the rest of that zip is stored.

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Text;

namespace Buddies.Body.Print
{
    public static partial class PrintFiles
    {
        const string HEAD = "A.R.C.H.I.V.E pixels print: ";
        const string APP = "A.R.C.H.I.V.E pixels";

        const double G_PER_CM3 = 1.24; // PLA

        // The file that works with any printer and any slicer: the one figure, printed
        // solid by one filament.
        const string ONE = "0-one-colour.stl";
        const string READ = "READ-ME.txt";

        static void Ascii(Stream o, string text)
        {
            // Encoding.ASCII writes '?' for any character outside ASCII.
            byte[] a = Encoding.ASCII.GetBytes(text);
            o.Write(a, 0, a.Length);
        }

        // A binary .stl: an 80-byte header with the print's name, the triangle count, then
        // each triangle's normal and corners as little-endian floats.
        public static void WriteStl(Stream s, float[] mm, int[] tri, string what)
        {
            var header = new byte[80];
            string text = HEAD + what;
            // The name is cut to 79 characters, so at least the last header byte stays zero.
            if (text.Length > 79) text = text.Substring(0, 79);
            byte[] t = Encoding.ASCII.GetBytes(text);
            Array.Copy(t, header, Math.Min(79, t.Length));
            s.Write(header, 0, 80);

            int count = tri.Length / 3;
            // 51200 is 1024 triangles of 50 bytes each, so p lands exactly on the buffer's end and
            // the == test flushes it.
            var buf = new byte[51200];
            var f = new float[12];
            bool little = BitConverter.IsLittleEndian;
            int p = 0;
            // The triangle count is written byte by byte as little-endian, whatever the platform's
            // byte order.
            buf[0] = (byte)count;
            buf[1] = (byte)(count >> 8);
            buf[2] = (byte)(count >> 16);
            buf[3] = (byte)(count >> 24);
            s.Write(buf, 0, 4);

            for (int k = 0; k < count; k++)
            {
                // Vertex indices are multiplied by 3 to reach their x, y, z in mm.
                int a = tri[k * 3] * 3, b = tri[k * 3 + 1] * 3, c = tri[k * 3 + 2] * 3;
                double ux = mm[b] - mm[a], uy = mm[b + 1] - mm[a + 1], uz = mm[b + 2] - mm[a + 2];
                double vx = mm[c] - mm[a], vy = mm[c + 1] - mm[a + 1], vz = mm[c + 2] - mm[a + 2];
                // Cross product (b-a) x (c-a): the normal follows the corner order by the
                // right-hand rule.
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                // A degenerate triangle has length 0 and keeps a zero normal instead of dividing
                // by zero.
                if (len > 0) { nx /= len; ny /= len; nz /= len; }
                f[0] = (float)nx; f[1] = (float)ny; f[2] = (float)nz;
                f[3] = mm[a]; f[4] = mm[a + 1]; f[5] = mm[a + 2];
                f[6] = mm[b]; f[7] = mm[b + 1]; f[8] = mm[b + 2];
                f[9] = mm[c]; f[10] = mm[c + 1]; f[11] = mm[c + 2];
                Buffer.BlockCopy(f, 0, buf, p, 48);
                // On a big-endian machine each 4-byte float is reversed, so the file is always
                // little-endian.
                if (!little)
                {
                    for (int z = p; z < p + 48; z += 4)
                    {
                        byte b0 = buf[z], b1 = buf[z + 1];
                        buf[z] = buf[z + 3]; buf[z + 1] = buf[z + 2];
                        buf[z + 2] = b1; buf[z + 3] = b0;
                    }
                }
                // The 2-byte attribute count after each triangle is always zero.
                buf[p + 48] = 0; buf[p + 49] = 0;
                p += 50;
                if (p == buf.Length) { s.Write(buf, 0, p); p = 0; }
            }
            if (p > 0) s.Write(buf, 0, p);
        }

        // --- the model data ------------------------------------------------------------------
        //
        // A .3mf is a zip of small text files: the content types, the relationship to the model,
        // the model itself, and a slicer's own list of which part takes which filament.

        // Where each slicer reads which part takes which filament.
        const string BBS_PARTS = "Metadata/model_settings.config"; // Bambu Studio, and OrcaSlicer which follows it
        const string PRUSA_PARTS = "Metadata/Slic3r_PE_model.config"; // PrusaSlicer
        const string PRUSA_TAIL = "-PrusaSlicer";

        const string TYPES = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">\n" +
            " <Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>\n" +
            " <Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/>\n" +
            " <Default Extension=\"config\" ContentType=\"text/xml\"/>\n" +
            "</Types>\n";

        const string RELS = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">\n" +
            " <Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/>\n" +
            "</Relationships>\n";

        const string CORE = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
        const string CURA = "http://software.ultimaker.com/xml/cura/3mf/2015/10";

        // A whole-build object's part list, for Bambu Studio: one part per colour, each
        // carrying its filament, with the buddy's own name saved against it.
        static string BbsParts(PrintResult R, string title)
        {
            int n = R.Colours.Count;
            var sb = new StringBuilder(256 + n * 160);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<config>\n  <object id=\"")
              .Append((2 + n).ToString(Inv)).Append("\">\n");
            sb.Append("    <metadata key=\"name\" value=\"").Append(Xml(title)).Append("\"/>\n")
              .Append("    <metadata key=\"extruder\" value=\"1\"/>\n");
            for (int i = 0; i < n; i++)
            {
                // Part ids 2..n+1 and the object id 2+n match the object ids in Model. Extruder
                // numbers here start at 1.
                sb.Append("    <part id=\"").Append((2 + i).ToString(Inv)).Append("\" subtype=\"normal_part\">\n")
                  .Append("      <metadata key=\"name\" value=\"").Append(Xml(PartName(R.Colours[i]))).Append("\"/>\n")
                  .Append("      <metadata key=\"extruder\" value=\"").Append((i + 1).ToString(Inv)).Append("\"/>\n")
                  .Append("    </part>\n");
            }
            return sb.Append("  </object>\n</config>\n").ToString();
        }

        // A whole-build object's part list, for PrusaSlicer: one volume per colour, each
        // putting its own run of the triangles onto its own tool -- which is filament number i+1.
        static string PrusaParts(PrintResult R, string title)
        {
            int n = R.Colours.Count;
            long first = 0;
            var sb = new StringBuilder(256 + n * 240);
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<config>\n <object id=\"1\" instances_count=\"1\">\n");
            sb.Append("  <metadata type=\"object\" key=\"name\" value=\"").Append(Xml(title)).Append("\"/>\n");

            for (int i = 0; i < n; i++)
            {
                PrintColour c = R.Colours[i];
                // A colour with no triangle array counts as empty.
                long tris = (c.Tri ?? new int[0]).Length / 3;
                // An empty colour would give lastid = firstid - 1, so it is refused.
                if (tris == 0) throw new InvalidOperationException(
                    "A colour part of this print is empty, so no file was written.");
                sb.Append("  <volume firstid=\"").Append(first.ToString(Inv))
                  .Append("\" lastid=\"").Append((first + tris - 1).ToString(Inv)).Append("\">\n");
                sb.Append("   <metadata type=\"volume\" key=\"name\" value=\"").Append(Xml(PartName(c))).Append("\"/>\n");
                sb.Append("   <metadata type=\"volume\" key=\"volume_type\" value=\"ModelPart\"/>\n");
                sb.Append("   <metadata type=\"volume\" key=\"extruder\" value=\"").Append((i + 1).ToString(Inv)).Append("\"/>\n");
                sb.Append("  </volume>\n");
                first += tris;
            }
            return sb.Append(" </object>\n</config>\n").ToString();
        }

        /// <summary>
        /// The whole print, one part per colour -- what Bambu Studio, OrcaSlicer and Cura open
        /// with the colours in their own places.
        /// </summary>
        public static void Write3mf(Stream s, PrintResult R, string title) => Write3mfCore(s, R, title, false);
        public static void Write3mfPrusa(Stream s, PrintResult R, string title) => Write3mfCore(s, R, title, true);

        static bool Write3mfCore(Stream s, PrintResult R, string title, bool prusa)
        {
            if (R == null) throw new ArgumentNullException("R");
            // The .3mf holds one part per colour, so a print with no points or no colours is
            // refused before anything is written.
            if (R.Mm == null || R.Colours.Count == 0) throw new InvalidOperationException(
                "This print has no colour parts: a .3mf holds one part per filament.");
            var z = new Zip(s);
            z.Add("[Content_Types].xml", true, o => Ascii(o, TYPES));
            z.Add("_rels/.rels", true, o => Ascii(o, RELS));
            // One part per filament is what the two slicers read differently; the
            // triangles behind them are the same.
            if (prusa)
            {
                z.Add("3D/3dmodel.model", true, o => ModelOneMesh(o, R, title));
                z.Add(PRUSA_PARTS, true, o => Utf8(o, PrusaParts(R, title)));
            }
            else
            {
                z.Add("3D/3dmodel.model", true, o => Model(o, R, title));
                z.Add(BBS_PARTS, true, o => Utf8(o, BbsParts(R, title)));
            }
            z.Finish();
            // True when this .3mf's own entries ended up stored.
            return z.Stored;
        }

        static void Utf8(Stream o, string text)
        {
            // UTF-8 without a byte-order mark.
            byte[] a = new UTF8Encoding(false).GetBytes(text);
            o.Write(a, 0, a.Length);
        }

        // One object per colour, each tied to its base material and, for Cura, to its
        // extruder number, and one object that gathers them all as components.
        static void Model(Stream o, PrintResult R, string title)
        {
            float[] mm = R.Mm;
            int n = R.Colours.Count;
            // leaveOpen is true, so closing the writer leaves the zip entry's stream open.
            using (var w = new StreamWriter(o, new UTF8Encoding(false), 65536, true))
            {
                w.NewLine = "\n";
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                    "<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"" + "http://schemas.microsoft.com/3dmanufacturing/core/2015/02" + "\" xmlns:cura=\"" + "http://software.ultimaker.com/xml/cura/3mf/2015/10" + "\">\n");
                w.Write(" <metadata name=\"Title\">" + Xml(title) + "</metadata>\n" +
                    " <metadata name=\"Application\">A.R.C.H.I.V.E pixels</metadata>\n" +
                    " <resources>\n" +
                    "  <basematerials id=\"1\">\n");
                for (int i = 0; i < n; i++)
                {
                    PrintColour c = R.Colours[i];
                    w.Write("   <base name=\"" + Xml(c.Index.ToString(Inv) + " " + c.Name + " - " + c.What)
                        + "\" displaycolor=\"#" + (c.Rgb & 0xFFFFFF).ToString("X6", Inv) + "FF\"/>\n");
                }
                w.Write("  </basematerials>\n");
                // Each part's vertices are numbered from zero; -1 is a vertex not yet written.
                int[] owner = new int[mm.Length / 3];
                for (int i = 0; i < owner.Length; i++) owner[i] = -1;
                var line = new char[160];
                for (int i = 0; i < n; i++)
                {
                    PrintColour c = R.Colours[i];
                    int[] t = c.Tri ?? new int[0];
                    w.Write("  <object id=\"" + (2 + i).ToString(Inv) + "\" type=\"model\" name=\""
                        + Xml(PartName(c)) + "\" pid=\"1\" pindex=\"" + i.ToString(Inv) + "\">\n");
                    // Cura's extruder number starts at 0, one less than the filament number on the
                    // part.
                    w.Write("   <metadatagroup>\n    <metadata name=\"cura:extruder_nr\" preserve=\"true\" type=\"xs:string\">" + i.ToString(Inv) + "</metadata>\n   </metadatagroup>\n");
                    w.Write("   <mesh>\n    <vertices>\n");
                    Vertices(w, line, mm, t, owner);
                    w.Write("    </vertices>\n    <triangles>\n");
                    Triangles(w, line, t, owner, 0);
                    w.Write("    </triangles>\n");
                    w.Write("   </mesh>\n  </object>\n");
                    // Resets only the entries this part touched, so clearing costs the part's
                    // size, not the whole vertex array.
                    Unmap(t, owner);
                }

                // The one object the build places: every colour part as a component of it.
                w.Write("  <object id=\"" + (2 + n).ToString(Inv) + "\" type=\"model\" name=\""
                    + Xml(title) + "\">\n   <components>\n");
                for (int i = 0; i < n; i++) w.Write("    <component objectid=\""
                    + (2 + i).ToString(Inv) + "\"/>\n");
                w.Write("   </components>\n  </object>\n");
                w.Write(" </resources>\n <build>\n  <item objectid=\""
                    + (2 + n).ToString(Inv) + "\"/>\n </build>\n</model>\n");
                w.Flush();
            }
        }

        // One mesh for all the colours, the runs of triangles in colour order; PrusaParts
        // then tells PrusaSlicer which run goes to which filament.
        static void ModelOneMesh(Stream o, PrintResult R, string title)
        {
            float[] mm = R.Mm;
            int n = R.Colours.Count;
            using (var w = new StreamWriter(o, new UTF8Encoding(false), 65536, true))
            {
                w.NewLine = "\n";
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                    "<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"" + "http://schemas.microsoft.com/3dmanufacturing/core/2015/02" + "\">\n");
                w.Write(" <metadata name=\"Title\">" + Xml(title) + "</metadata>\n" +
                    " <metadata name=\"Application\">A.R.C.H.I.V.E pixels</metadata>\n" +
                    " <resources>\n");
                w.Write("  <object id=\"1\" type=\"model\" name=\"" + Xml(title) + "\">\n   <mesh>\n    <vertices>\n");

                int[] owner = new int[mm.Length / 3];
                for (int i = 0; i < owner.Length; i++) owner[i] = -1;
                var line = new char[160];

                // Where each part's own vertices begin. Two parts that share a vertex
                // record it twice, once for each, as a .stl would.
                long[] first = new long[n];
                long total = 0;
                for (int i = 0; i < n; i++)
                {
                    int[] t = R.Colours[i].Tri ?? new int[0];
                    first[i] = total;
                    total += Vertices(w, line, mm, t, owner);
                    Unmap(t, owner);
                }
                // Vertex numbers above int.MaxValue cannot be written as triangle references here,
                // so the file is refused.
                if (total > int.MaxValue) throw new InvalidOperationException(
                    "This print is too fine for one file, so no file was written.");
                w.Write("    </vertices>\n    <triangles>\n");

                // Same colour order as the vertex pass. PrusaParts counts triangle runs in this
                // order too.
                for (int i = 0; i < n; i++)
                {
                    int[] t = R.Colours[i].Tri ?? new int[0];
                    // Running Vertices again with no writer rebuilds the same numbering as the
                    // first pass, because it walks the same triangles in the same order.
                    Vertices(null, line, mm, t, owner);
                    // first[i] shifts the part's own zero-based vertex numbers to where they sit
                    // in the shared vertex list.
                    Triangles(w, line, t, owner, first[i]);
                    Unmap(t, owner);
                }

                w.Write("    </triangles>\n   </mesh>\n  </object>\n");
                w.Write(" </resources>\n <build>\n  <item objectid=\"1\"/>\n </build>\n</model>\n");
                w.Flush();
            }
        }

        // Numbers a part's vertices in the order they are first used and, given a writer,
        // writes each one once. Returns how many there are.
        static int Vertices(StreamWriter w, char[] line, float[] mm, int[] t, int[] map)
        {
            int n = 0;
            for (int j = 0; j < t.Length; j++)
            {
                int ix = t[j];
                // A vertex already numbered in this part is written only once. The numbers follow
                // the order of first use.
                if (map[ix] >= 0) continue;
                map[ix] = n++;
                if (w == null) continue;
                int p = Put(line, 0, "<vertex x=\"");
                p = PutMm(line, p, mm[ix * 3 + 0]);
                p = Put(line, p, "\" y=\"");
                p = PutMm(line, p, mm[ix * 3 + 1]);
                p = Put(line, p, "\" z=\"");
                p = PutMm(line, p, mm[ix * 3 + 2]);
                p = Put(line, p, "\"/>\n");
                w.Write(line, 0, p);
            }
            return n;
        }

        static void Triangles(StreamWriter w, char[] line, int[] t, int[] map, long add)
        {
            for (int j = 0; j + 2 < t.Length; j += 3)
            {
                int p = Put(line, 0, "<triangle v1=\"");
                p = PutInt(line, p, map[t[j + 0]] + add);
                p = Put(line, p, "\" v2=\"");
                p = PutInt(line, p, map[t[j + 1]] + add);
                p = Put(line, p, "\" v3=\"");
                p = PutInt(line, p, map[t[j + 2]] + add);
                p = Put(line, p, "\"/>\n");
                w.Write(line, 0, p);
            }
        }

        static void Unmap(int[] t, int[] map)
        {
            for (int j = 0; j < t.Length; j++) map[t[j]] = -1;
        }

        static int Put(char[] b, int p, string s)
        {
            s.CopyTo(0, b, p, s.Length);
            return p + s.Length;
        }

        static int PutInt(char[] b, int p, long v)
        {
            if (v <= 0) { b[p] = '0'; return p + 1; }
            int n = 0;
            for (long x = v; x > 0; x /= 10) n++;
            // Digits are counted first, then filled from the right. For example, 305 gives "305".
            for (int i = p + n - 1; i >= p; i--) { b[i] = (char)('0' + (v % 10)); v /= 10; }
            return p + n;
        }

        // A length in millimetres to four decimal places, with trailing zeros dropped.
        static int PutMm(char[] b, int pos, float v)
        {
            double d = v;
            bool neg = d < 0;
            if (neg) d = -d;
            // NaN fails every comparison, so !(d < 1e9) catches NaN, infinities and huge values.
            // The bound keeps a coordinate to at most about 15 characters, well inside the
            // 160-char line.
            if (!(d < 1e9)) throw new InvalidOperationException(
                "The print holds a point that is not a real number, so no file was written.");
            // Rounds half up to 0.0001 mm. For example, 12.34567 gives u = 123457, written as
            // "12.3457", and 2.5 gives "2.5".
            long u = (long)(d * 10000.0 + 0.5);
            // A value that rounds to zero is written "0", never "-0".
            if (u == 0) { b[pos] = '0'; return pos + 1; }
            if (neg) b[pos++] = '-';
            pos = PutInt(b, pos, u / 10000);
            int f = (int)(u % 10000);
            if (f != 0)
            {
                b[pos] = '.';
                b[pos + 1] = (char)('0' + f / 1000);
                b[pos + 2] = (char)('0' + (f / 100) % 10);
                b[pos + 3] = (char)('0' + (f / 10) % 10);
                b[pos + 4] = (char)('0' + f % 10);
                pos += 5;
                while (b[pos - 1] == '0') pos--;
            }
            return pos;
        }

        static string Xml(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // The five XML specials become entities, and a valid surrogate pair is kept whole.
                // Control characters, lone surrogates, U+FFFE and U+FFFF become spaces. Null or
                // empty gives "".
                if (ch == '&') sb.Append("&amp;");
                else if (ch == '<') sb.Append("&lt;");
                else if (ch == '>') sb.Append("&gt;");
                else if (ch == '"') sb.Append("&quot;");
                else if (ch == '\'') sb.Append("&apos;");
                else if (char.IsHighSurrogate(ch) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                { sb.Append(ch); sb.Append(s[i + 1]); i++; }
                else if (ch < 0x20 || char.IsSurrogate(ch) || ch == 0xFFFE || ch == 0xFFFF) sb.Append(' ');
                else sb.Append(ch);
            }
            return sb.ToString();
        }

        // What a named part is in a slicer: the filament number, the buddy's own zone, and
        // the colour word behind it.
        internal static string PartName(PrintColour c)
            => c.Index.ToString(Inv) + "-" + Slug(c.Zone, "part") + "-" + Slug(c.Name, "colour");

        static string Slug(string s, string empty)
        {
            if (string.IsNullOrEmpty(s)) return empty;
            var ch = new char[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // ASCII upper case to lower case. Anything but a-z and 0-9, including non-ASCII
                // letters, becomes '-', and the length is kept. For example, "Left Ear" gives
                // "left-ear".
                if (c >= 'A' && c <= 'Z') c = (char)(c + 32);
                ch[i] = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '-';
            }
            return new string(ch);
        }

        static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "print";
            var ch = new char[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                ch[i] = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '.' || c == '-' || c == '_' || c == ' ' ? c : '-';
            }
            // Leading and trailing spaces and dots are trimmed. For example, " .My Buddy. " gives
            // "My Buddy", and a name left empty falls back to "print".
            string r = new string(ch).Trim(' ', '.');
            return r.Length == 0 ? "print" : r;
        }

        /// <summary>
        /// The words that go in a zip next to the files: what the parts are, the sizes, what
        /// each filament takes in grams, and the few steps from the files to a print.
        /// </summary>
        public static string ReadMe(PrintResult R, string name, string sub, float heightMm)
            => ReadMe(R, null, name, sub, heightMm);

        // The zip's file names are built from baseName.
        public static string ReadMe(PrintResult R, string baseName, string name, string sub, float heightMm)
        {
            // The two .3mf are one print and a PrusaSlicer version of it, not two choices.
            string one = Safe(baseName) + ".3mf", sep = Safe(baseName) + PRUSA_TAIL + ".3mf";
            var sb = new StringBuilder(2048);
            int n = R.Colours.Count;
            // The whole thing in the buddy's own words: its name, then what it is,
            // so what is in the zip says what it is.
            sb.Append("A.R.C.H.I.V.E pixels -- a print in colour").Append(CRLF);
            string line = ((name ?? "").Trim() + "   " + (sub ?? "").Trim()).Trim();
            if (line.Length > 0) sb.Append(line).Append(CRLF);

            sb.Append(CRLF).Append("WHAT IS IN THIS ZIP").Append(CRLF);
            // The widest file name sets the column, so the descriptions line up.
            int w = Math.Max(ONE.Length, sep.Length);
            foreach (PrintColour c in R.Colours) w = Math.Max(w, PartName(c).Length + ".stl".Length);
            sb.Append("  ").Append(one.PadRight(w)).Append("   the whole print in colour, for Bambu Studio, OrcaSlicer and Cura").Append(CRLF);
            sb.Append("  ").Append(sep.PadRight(w)).Append("   the whole print in colour, for PrusaSlicer").Append(CRLF);
            foreach (PrintColour c in R.Colours)
                sb.Append("  ").Append((PartName(c) + ".stl").PadRight(w)).Append("   filament ")
                    .Append(c.Index.ToString(Inv)).Append(" on its own: ").Append(c.What).Append(CRLF);
            sb.Append("  ").Append(ONE.PadRight(w)).Append("   the same buddy as one piece, for a single filament").Append(CRLF);
            sb.Append("  ").Append(READ.PadRight(w)).Append("   this page").Append(CRLF);

            sb.Append(CRLF).Append("THE SIZE").Append(CRLF);
            string size = "A " + heightMm.ToString("0.#", Inv) + " mm print";
            if (R.SizeZ > 0)
                size += ": " + R.SizeX.ToString("0.0", Inv) + " x " + R.SizeY.ToString("0.0", Inv)
                     + " mm across and " + R.SizeZ.ToString("0.0", Inv) + " mm tall";
            size += ".";
            if (R.VoxelMm > 0)
                size += " It is made at a detail of " + R.VoxelMm.ToString("0.00", Inv)
                     + " mm.";
            Wrap(sb, size, CRLF);

            sb.Append(CRLF).Append("THE FILAMENTS (" + n.ToString(Inv) + ")").Append(CRLF);
            // One line per filament, so a name and what it is can be read apart: the
            // colour's name in capitals, then what it is. Nothing runs into anything.
            int nameW = 0, whatW = 0;
            double grams = 0;
            foreach (PrintColour c in R.Colours)
            {
                nameW = Math.Max(nameW, (c.Name ?? "").Length);
                // Descriptions pad to at most 40 characters, so one long description cannot push
                // every line out. A longer one simply runs on.
                whatW = Math.Max(whatW, Math.Min(40, (c.What ?? "").Length));
            }
            foreach (PrintColour c in R.Colours)
            {
                // 1 cm³ is 1000 mm³. For example, 5000 mm³ of PLA gives 5000 * 1.24 / 1000 = 6.2
                // g, shown as "about 6 g".
                double g = c.VolumeMm3 * G_PER_CM3 / 1000.0; grams += g;
                sb.Append("  ").Append(c.Index.ToString(Inv)).Append("  ")
                  .Append((c.Name ?? "").ToUpperInvariant().PadRight(nameW)).Append("  - ")
                  .Append((c.What ?? "").PadRight(whatW))
                  .Append("   (match a spool to #").Append((c.Rgb & 0xFFFFFF).ToString("X6", Inv))
                  .Append("; ").Append(Grams(g)).Append(")").Append(CRLF);
            }
            Wrap(sb, "In all " + Grams(grams)
                + ", if every part is printed solid; a lighter filling uses less.", CRLF);

            if (R.ColourNotes.Count > 0)
            {
                sb.Append(CRLF).Append("ABOUT THE COLOURS").Append(CRLF);
                // At most 12 colour notes are printed.
                for (int i = 0; i < R.ColourNotes.Count && i < 12; i++)
                    Wrap(sb, R.ColourNotes[i], CRLF);
            }

            string stand = R.Stand ?? "";
            // The placement word is chosen from how R.Stand begins, ignoring case. Any other text
            // gives "its base".
            string where = stand.StartsWith("on its NAME PLATE", StringComparison.OrdinalIgnoreCase) ? "its name plate"
                : stand.StartsWith("STANDS", StringComparison.OrdinalIgnoreCase)
                   || stand.StartsWith("MAY TIP", StringComparison.OrdinalIgnoreCase) ? "its own feet" : "its base";

            sb.Append(CRLF).Append("HOW TO PRINT IT").Append(CRLF);
            Wrap(sb, "1. In your slicer, choose your printer with its colour unit, set up for "
                + n.ToString(Inv) + " filaments or more.", CRLF);
            Wrap(sb, "2. Open the file made for your slicer:", CRLF);
            sb.Append("       ").Append("PrusaSlicer".PadRight(26)).Append(sep).Append(CRLF);
            sb.Append("       ").Append("Bambu Studio, OrcaSlicer".PadRight(26)).Append(one).Append(CRLF);
            sb.Append("       ").Append("Cura".PadRight(26)).Append(one).Append(CRLF);
            Wrap(sb, "Every part arrives in its place and numbered: part 1 prints with filament 1,"
                + " part 2 with filament 2, and so on.", CRLF);
            Wrap(sb, "3. Load each spool in the place of its number (the list above), then slice.", CRLF);
            sb.Append(CRLF);
            Wrap(sb, "Another slicer, or the colours did not arrive? Open all the numbered .stl files"
                + " together; if it asks whether they are one object made of several parts, say yes,"
                + " then give each part the filament of its number.", CRLF);
            sb.Append(CRLF);
            Wrap(sb, "The figure stands on " + where
                + " and needs supports under the chin, the arms, the ears and the tail: turn supports on in your slicer.", CRLF);
            sb.Append(CRLF);
            Wrap(sb, "Only one filament? Print " + ONE + ": it is the same buddy as one piece,"
                + " with the eyes and the smile as relief.", CRLF);

            // The text is later written as ASCII, so anything outside printable ASCII, except line
            // ends, becomes '?' here.
            for (int i = 0; i < sb.Length; i++)
            {
                char c = sb[i];
                if (c != '\r' && c != '\n' && (c < 0x20 || c > 0x7e)) sb[i] = '?';
            }
            return sb.ToString();
        }

        static string Grams(double g)
            => g < 1 ? "less than 1 g" : "about " + Math.Round(g).ToString("0", Inv) + " g";

        static void Wrap(StringBuilder b, string text, string nl)
        {
            const int width = 84;
            int col = 0;
            b.Append("  ");
            foreach (string word in (text ?? "").Split(' '))
            {
                if (word.Length == 0) continue;
                // Lines wrap at 84 characters after a two-space indent. A word longer than that
                // sits alone on its line, unbroken. Runs of spaces collapse to one.
                if (col > 0 && col + 1 + word.Length > width) { b.Append(nl).Append("  "); col = 0; }
                if (col > 0) { b.Append(' '); col++; }
                b.Append(word); col += word.Length;
            }
            b.Append(nl);
        }

        /// <summary>
        /// The whole print in one zip: the two .3mf files (one for Bambu Studio, OrcaSlicer
        /// and Cura, one for PrusaSlicer), one .stl per filament, the one-colour .stl and a
        /// READ-ME. The zip is written to a temporary file and moved into place when done.
        /// </summary>
        public static void WriteZip(string path, PrintResult R, string baseName,
            string name, string sub, float heightMm)
            => WriteZip(path, R, null, baseName, name, sub, heightMm);

        // With one = the same buddy as one closed piece, for a printer that takes one filament.
        public static void WriteZip(string path, PrintResult R, PrintResult one, string baseName,
            string name, string sub, float heightMm)
        {
            if (R == null) throw new ArgumentNullException("R");
            // A one-colour piece is used only if it has no error, is watertight and has both its
            // points and its triangles.
            if (one != null && (one.Error != null || !one.Watertight || one.Mm == null || one.Tri == null))
                throw new InvalidOperationException(
                    "The one-colour piece is not one closed piece, so no file was written.");
            if (!R.ColourReady) throw new InvalidOperationException(
                "This colour print is not proven -- the whole print is not one closed piece, " +
                "a colour part is not closed, or the parts do not fill it exactly -- so no file was written.");
            string tmp = path + ".tmp";
            string t3 = path + ".3mf.tmp", tp = path + ".prusa.3mf.tmp";
            string who = (name ?? "").Trim();
            // The title inside the .3mf files: the buddy's name, or the file name when it has
            // none, followed by the sub-line when there is one.
            string whole = who.Length > 0 ? who : Safe(baseName);
            // For example, the name "Pip" with sub "Fox" gives the title "Pip - Fox".
            if ((sub ?? "").Trim().Length > 0) whole += " - " + sub.Trim();
            bool ok = false;
            // Set before the try, so a failed write still leaves the flag matching the Deflate
            // setting.
            LastZipStored = !Deflate;
            try
            {
                bool shape;
                // Each .3mf is built in a temporary file first. An entry's body may be asked for
                // twice, and a file can be replayed exactly.
                using (var f = new FileStream(t3, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    shape = Write3mfCore(f, R, whole, false);
                using (var f = new FileStream(tp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    shape |= Write3mfCore(f, R, whole, true);
                using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                {
                    var z = new Zip(f);
                    // The READ-ME is the first entry added with compression on, so it is the trial
                    // that decides whether the rest of this zip is deflated.
                    z.Add(READ, true, o => Ascii(o, ReadMe(R, baseName, name, sub, heightMm)));
                    // A .3mf is already a zip, so it goes in stored as it is. Copy reads the
                    // temporary file again if asked, so the bytes are the same each time.
                    z.Add(Safe(baseName) + ".3mf", false, o => Copy(t3, o));
                    z.Add(Safe(baseName) + PRUSA_TAIL + ".3mf", false, o => Copy(tp, o));
                    foreach (PrintColour c in R.Colours)
                    {
                        PrintColour P = c; // never a moving target in a closure
                        z.Add(PartName(P) + ".stl", true,
                            o => WriteStl(o, R.Mm, P.Tri, PartName(P) + " " + who));
                    }
                    if (one != null)
                        z.Add(ONE, true, o => WriteStl(o, one.Mm, one.Tri, "one colour " + who));
                    else
                        z.Add(ONE, true, o => WriteStl(o, R.Mm, R.Tri, "one colour " + who));
                    z.Finish();
                    // The flag reports stored if the outer zip or either .3mf was stored.
                    LastZipStored = z.Stored || shape;
                }
                // File.Move will not replace an existing file, so the old zip is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                ok = true;
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot hide the exception that is already
                // on its way out. The finished zip is kept only when ok is true.
                try { if (File.Exists(t3)) File.Delete(t3); } catch (Exception) { }
                try { if (File.Exists(tp)) File.Delete(tp); } catch (Exception) { }
                if (!ok) try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            }
        }

        static void Copy(string from, Stream to)
        {
            var b = new byte[65536];
            using (var f = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                int n;
                while ((n = f.Read(b, 0, b.Length)) > 0) to.Write(b, 0, n);
            }
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The line end of the READ-ME.
        /// </summary>
        const string CRLF = "\r\n";

        /// <summary>
        /// Whether zip entries may be deflated; false makes every zip stored.
        /// </summary>
        public static bool Deflate = true;
        // Whether the last WriteZip, or a .3mf inside it, ended up stored.
        public static bool LastZipStored;

        // A small zip writer. Each entry's local header is written first, then its data, and
        // the header is patched with the check and the sizes once they are known; the
        // central directory follows the last entry. The first deflated entry is a trial: if
        // deflating it fails, that entry is taken back and the rest of the zip is stored.
        sealed class Zip
        {
            const ushort DOS_TIME = 0, DOS_DATE = 23946;

            readonly Stream o;
            readonly long origin;
            readonly List<Ent> ents = new List<Ent>();
            /// <summary>
            /// 46 bytes is the fixed part of a central directory header, the largest record
            /// written. A local header is 30 and the end record 22.
            /// </summary>
            readonly byte[] hb = new byte[46];
            sealed class Ent { public byte[] Name; public int Method; public uint Crc; public long CSize, USize, At; }

            bool proven;
            public bool Stored { get; private set; }

            public Zip(Stream s)
            {
                if (s == null) throw new ArgumentNullException("s");
                if (!s.CanSeek || !s.CanWrite) throw new ArgumentException(
                    "A zip is written to a seekable stream: each entry's header is patched after its data.", "s");
                // origin lets the zip start partway into a stream. All offsets are taken from it.
                o = s; origin = s.Position; Stored = !PrintFiles.Deflate;
            }

            // body writes the file's own bytes, and may be asked for them a second time if the
            // trial deflate fails, so it must write the same bytes each time.
            public void Add(string name, bool compress, Action<Stream> body)
            {
                bool deflate = compress && !Stored;
                // The first deflated entry is tried as it will be made; if anything but an
                // I/O error stops it, it is cut off and written again stored.
                if (deflate && !proven)
                {
                    // Only the first deflated entry is a trial. Once one has worked, a later
                    // deflate failure is thrown like any other error.
                    long mark = o.Position; bool ok = false;
                    try { Entry(name, true, body); ok = true; }
                    catch (IOException) { throw; }
                    catch (Exception) { }
                    if (ok) { proven = true; return; }
                    // Cutting the stream back to the mark throws away the half-written entry,
                    // header included, so its stored rewrite starts at the same offset. Setting
                    // Stored makes every later entry in this zip stored as well.
                    o.Position = mark; o.SetLength(mark); Stored = true;
                    deflate = false;
                }
                Entry(name, deflate, body);
            }

            void Entry(string name, bool deflate, Action<Stream> body)
            {
                // The end record holds the entry count in 16 bits, so 65535 entries is the most it
                // can hold.
                if (ents.Count >= 65535) throw new InvalidOperationException("Too many files for one zip.");
                var e = new Ent { Name = Name(name), Method = deflate ? 8 : 0, At = Fit(o.Position - origin) };
                long head = o.Position;
                Local(e);
                long data = o.Position;
                Sum sum;
                if (deflate)
                    // leaveOpen: closing the deflate stream must not close the zip's stream.
                    using (var d = new System.IO.Compression.DeflateStream(o, System.IO.Compression.CompressionMode.Compress, true))
                    { sum = new Sum(d); body(sum); }
                else { sum = new Sum(o); body(sum); }
                long end = o.Position;
                e.Crc = sum.Crc; e.USize = Fit(sum.Count); e.CSize = Fit(end - data);
                // The local header is patched once the check and the sizes are known, and
                // the next entry's header begins where this one's data ended.
                o.Position = head + 14;
                int p = P32(0, e.Crc); p = P32(p, (uint)e.CSize); p = P32(p, (uint)e.USize);
                o.Write(hb, 0, p);
                o.Position = end;
                ents.Add(e);
            }

            public void Finish()
            {
                long dir = Fit(o.Position - origin);
                foreach (var e in ents)
                {
                    // Central directory header: version made by and needed, flags, method, time,
                    // date, CRC, sizes, name length, extra, comment, disk, internal and external
                    // attributes, and the local header offset.
                    int p = P32(0, 0x02014b50); p = P16(p, 20); p = P16(p, 20); p = P16(p, 0); p = P16(p, e.Method);
                    p = P16(p, 0); p = P16(p, DOS_DATE); p = P32(p, e.Crc); p = P32(p, (uint)e.CSize);
                    p = P32(p, (uint)e.USize); p = P16(p, e.Name.Length); p = P16(p, 0); p = P16(p, 0);
                    p = P16(p, 0); p = P16(p, 0); p = P32(p, 0); p = P32(p, (uint)e.At);
                    o.Write(hb, 0, p); o.Write(e.Name, 0, e.Name.Length);
                }
                long size = Fit(o.Position - origin - dir);
                // End record: disk numbers 0, entry count on this disk and in all, directory size,
                // directory offset, and comment length 0.
                int q = P32(0, 0x06054b50); q = P16(q, 0); q = P16(q, 0); q = P16(q, ents.Count);
                q = P16(q, ents.Count); q = P32(q, (uint)size); q = P32(q, (uint)dir); q = P16(q, 0);
                o.Write(hb, 0, q); o.Flush();
            }

            void Local(Ent e)
            {
                // CRC and both sizes start as zero and are patched once the data is written, which
                // is why the stream must be seekable.
                int p = P32(0, 0x04034b50); p = P16(p, 20); p = P16(p, 0); p = P16(p, e.Method);
                p = P16(p, 0); p = P16(p, DOS_DATE); p = P32(p, 0); p = P32(p, 0); p = P32(p, 0);
                p = P16(p, e.Name.Length); p = P16(p, 0);
                o.Write(hb, 0, p); o.Write(e.Name, 0, e.Name.Length);
            }

            static byte[] Name(string name)
            {
                if (string.IsNullOrEmpty(name) || name.Length > 255)
                    throw new ArgumentException("A zip entry needs a name of 1 .. 255 characters.", "name");
                var b = new byte[name.Length];
                for (int i = 0; i < name.Length; i++)
                {
                    char c = name[i];
                    b[i] = c == '\\' ? (byte)'/' : (c < 0x20 || c > 0x7e ? (byte)'-' : (byte)c);
                }
                return b;
            }

            static long Fit(long v)
            {
                // Offsets and sizes go in 32-bit fields. 0xFFFFFFFF and above cannot be written
                // without Zip64, which this writer does not produce.
                if (v < 0 || v >= 0xffffffffL) throw new InvalidOperationException(
                    "This print is too big for one zip file (over 4 GB): make it smaller or coarser.");
                return v;
            }

            int P16(int p, int v) { hb[p] = (byte)v; hb[p + 1] = (byte)(v >> 8); return p + 2; }
            int P32(int p, uint v)
            { hb[p] = (byte)v; hb[p + 1] = (byte)(v >> 8); hb[p + 2] = (byte)(v >> 16); hb[p + 3] = (byte)(v >> 24); return p + 4; }
        }

        // A write-only stream that keeps its own CRC and count, so an entry's header can be
        // patched once the body is written.
        sealed class Sum : Stream
        {
            static readonly uint[] T = Table();
            readonly Stream inner;
            public long Count;
            uint c = 0xffffffffu;
            public Sum(Stream s) { inner = s; }
            public uint Crc { get { return c ^ 0xffffffffu; } }
            static uint[] Table()
            {
                var t = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint r = i;
                    // Reflected CRC-32 polynomial, as zip uses. The register starts at all ones
                    // and is inverted again when read.
                    for (int k = 0; k < 8; k++) r = (r & 1) != 0 ? 0xedb88320u ^ (r >> 1) : r >> 1;
                    t[i] = r;
                }
                return t;
            }
            public override void Write(byte[] b, int off, int n)
            {
                uint x = c;
                var t = T;
                for (int i = off, e = off + n; i < e; i++) x = t[(x ^ b[i]) & 255] ^ (x >> 8);
                c = x; Count += n; inner.Write(b, off, n);
            }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return Count; } }
            /// <summary>
            /// Position reports bytes written, so a writer that asks gets a sensible answer.
            /// Seeking is refused.
            /// </summary>
            public override long Position { get { return Count; } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override int Read(byte[] b, int off, int n) { throw new NotSupportedException(); }
            public override long Seek(long off, SeekOrigin from) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
        }
    }
}
