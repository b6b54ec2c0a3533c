using System.Text;

namespace Buddies.Lab {
    /// the game font (PixelFont.cs) holds the 95 printable ascii glyphs,
    /// nothing else   - an em dash in a hint line draws as nothing at all
    internal static class LabText {
        public static string Ascii(string s) {
            if (s == null) return "";
            var b = new StringBuilder(s.Length);
            foreach (char c in s) {
                // Newlines and tabs become spaces so the text stays on one line.
                if (c == '\n' || c == '\t') b.Append(' ');
                else b.Append(c >= 32 && c < 127 ? c : '?');
            }
            return b.ToString();
        }

        /// the first 8 characters of an md5, or dashes when there is none
        public static string Short(string md5) =>
            string.IsNullOrEmpty(md5) ? "--------" : md5.Length > 8 ? md5.Substring(0, 8) : md5;

        public static string Bytes(long n) =>
            n >= 10240 ? (n / 1024) + " KB" : n + " B";
    }
}
