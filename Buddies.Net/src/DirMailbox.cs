/*
 * Stores messages as files in two fixed box folders under Folder, "to-home" and "to-phone". Every
 * public call first clears Error, then checks the box and name, then runs one file operation
 * inside a try. A failure never throws: it returns an empty list, null or false, and Error holds a
 * short reason with the exception's type name. Write stages the bytes in a dot-prefixed temp file
 * and moves it over the target, and List never reports those temp files because SafeName refuses a
 * leading dot.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Buddies.Net
{
    /// <summary>
    /// A mailbox over a plain folder: each box is a sub-folder, each message a file. Writes land
    /// whole (a temp file moved into place), so a reader never sees half a message.
    /// </summary>
    public sealed class DirMailbox : IMailbox
    {
        /// <summary>
        /// A null folder becomes "", so Path.Combine yields paths such as "to-home/name", relative
        /// to the process's current directory.
        /// </summary>
        public readonly string Folder;
        readonly string _label;
        string _error = "";

        public DirMailbox(string folder, string label)
        {
            Folder = folder ?? "";
            // The label falls back to the folder, then to "".
            _label = label ?? folder ?? "";
        }

        public string Label { get { return _label; } }
        public string Error { get { return _error; } }

        /// <summary>A message name: 1-96 characters of letters, digits, '-', '_' and '.', not
        /// starting with a dot, so no name can leave its box.</summary>
        public static bool SafeName(string n)
        {
            // A ".x" name or a 97-character name fails here, before any character is checked.
            if (string.IsNullOrEmpty(n) || n.Length > 96 || n[0] == '.') return false;
            foreach (char c in n)
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.'))
                    return false;
            return true;
        }

        /// <summary>
        /// Only these two literal names pass, so a box can never be a path or a parent reference.
        /// </summary>
        static bool SafeBox(string box) { return box == "to-home" || box == "to-phone"; }

        string PathOf(string box, string name) { return Path.Combine(Folder, box, name); }

        public List<string> List(string box)
        {
            var o = new List<string>();
            _error = "";
            if (!SafeBox(box)) { _error = "not a box"; return o; }
            try
            {
                string d = Path.Combine(Folder, box);
                // A box folder that was never created reads as an empty list with no error.
                if (!Directory.Exists(d)) return o;
                foreach (string f in Directory.GetFiles(d))
                {
                    string n = Path.GetFileName(f);
                    if (SafeName(n)) o.Add(n);
                }
                // An ordinal sort gives the same order on every locale, for example "B1" before
                // "a1".
                o.Sort(StringComparer.Ordinal);
            }
            catch (Exception e) { _error = "the mailbox could not be read (" + e.GetType().Name + ")"; }
            return o;
        }

        public byte[] Read(string box, string name)
        {
            _error = "";
            if (!SafeBox(box) || !SafeName(name)) { _error = "not a file"; return null; }
            try
            {
                string p = PathOf(box, name);
                // A missing file gives null with Error left empty, which callers can tell apart
                // from a read failure where Error is set.
                return File.Exists(p) ? File.ReadAllBytes(p) : null;
            }
            catch (Exception e) { _error = "the file could not be read (" + e.GetType().Name + ")"; return null; }
        }

        public bool Write(string box, string name, byte[] data)
        {
            _error = "";
            if (!SafeBox(box) || !SafeName(name)) { _error = "not a file"; return false; }
            try
            {
                string d = Path.Combine(Folder, box);
                Directory.CreateDirectory(d);
                // The leading dot keeps the temp file out of List and makes it unreadable through
                // Read.
                string tmp = Path.Combine(d, "." + name + ".tmp");
                // Null data writes an empty message.
                File.WriteAllBytes(tmp, data ?? new byte[0]);
                // Overwrite is on, so writing an existing name replaces that message in one move.
                File.Move(tmp, PathOf(box, name), true);
                return true;
            }
            catch (Exception e) { _error = "the file could not be written (" + e.GetType().Name + ")"; return false; }
        }

        public bool Delete(string box, string name)
        {
            _error = "";
            if (!SafeBox(box) || !SafeName(name)) { _error = "not a file"; return false; }
            try
            {
                string p = PathOf(box, name);
                // Deleting a message that is already gone still counts as success.
                if (File.Exists(p)) File.Delete(p);
                return true;
            }
            catch (Exception e) { _error = "the file could not be deleted (" + e.GetType().Name + ")"; return false; }
        }
    }
}
