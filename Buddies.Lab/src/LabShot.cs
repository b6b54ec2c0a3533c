/*
 * Holds every setting of one capture as plain serializable fields that JsonUtility writes out as
 * indented JSON and reads back. FromJson turns away text that does not open with a brace, reports
 * the reason through its out string instead of throwing, and runs Clamp on every shot it hands
 * back. Clamp snaps each named choice to a member of its static list, and pulls each number into a
 * fixed range. Next steps through those same lists, and Clone copies the target array so a copy
 * can be edited on its own.
 */
using System;
using UnityEngine;
using Buddies.UI;

namespace Buddies.Lab {
    /// The whole shot: where you stand, what you frame, which buddy, how it moves,
    /// and the look of the light. Pure data (no Unity object) so it can be saved and
    /// re-loaded as JSON.
    [Serializable] internal sealed class LabShot {
        /// <summary>
        /// The first entry of each list is what Pick falls back to when a stored value matches none
        /// of them.
        /// </summary>
        public static readonly string[] Scenes = { "showcase", "hearth", "craft", "wilds", "arena", "scan" };
        public static readonly string[] Captures = { "world", "screen" };
        public static readonly string[] Cams = { "orbit", "follow", "director", "free" };
        public static readonly string[] Eases = { "smooth", "linear" };

        public string name = "";
        public string scene = "showcase";
        public string capture = "world";
        public string cam = "orbit";
        public string ease = "smooth";

        public int width = 1920, height = 1080, fps = 30;
        public float seconds = 8f, warmup = 6f;

        /// each dial runs from its value to its End over the shot; equal ends hold it steady.
        public float speed = 1f, speedEnd = 1f;
        public float tod = 0.15f, todEnd = 0.15f;
        public float rad = 46f, radEnd = 46f;
        public float th = 0.2f, thEnd = 0.2f;
        public float ph = 1.15f, phEnd = 1.15f;

        public bool clean = true;

        public int buddy;
        public float[] target = new float[3];
        public bool useTarget;
        public string flags = "";

        public LabShot Clone() {
            // MemberwiseClone would leave both shots sharing one target array, so it gets its own
            // copy below; a null target comes back as a fresh zeroed one.
            var c = (LabShot) MemberwiseClone();
            c.target = target != null ? (float[]) target.Clone() : new float[3];
            return c;
        }

        /// Make the shot safe to run whatever the field holds.
        public void Clamp() {
            scene = Pick(scene, Scenes);
            capture = Pick(capture, Captures);
            cam = Pick(cam, Cams);
            ease = Pick(ease, Eases);
            fps = Mathf.Clamp(fps, 1, 60);
            width = Mathf.Clamp(width, 64, 7680);
            height = Mathf.Clamp(height, 64, 7680);
            buddy = Mathf.Clamp(buddy, 0, 999);
            // C swaps NaN or infinity for the default first, because a NaN would otherwise pass
            // through Mathf.Clamp unchanged.
            seconds = C(seconds, 0.5f, 120f, 8f);
            warmup = C(warmup, 0f, 120f, 6f);
            speed = C(speed, 1f, 256f, 1f);
            speedEnd = C(speedEnd, 1f, 256f, 1f);
            tod = C(tod, -1f, 1f, 0.15f);
            todEnd = C(todEnd, -1f, 1f, 0.15f);
            rad = C(rad, 2f, 200f, 46f);
            radEnd = C(radEnd, 2f, 200f, 46f);
            th = C(th, -6.3f, 6.3f, 0.2f);
            thEnd = C(thEnd, -6.3f, 6.3f, 0.2f);
            ph = C(ph, 0.05f, 1.55f, 1.15f);
            phEnd = C(phEnd, 0.05f, 1.55f, 1.15f);
            // A target of the wrong length keeps its first values, up to three, and zero-fills the
            // rest: [5, 7] becomes [5, 7, 0], and [1, 2, 3, 4] becomes [1, 2, 3].
            if (target == null || target.Length != 3) {
                var t = new float[3];
                if (target != null)
                    for (int i = 0; i < Math.Min(3, target.Length); i++) t[i] = target[i];
                target = t;
            }
            for (int i = 0; i < 3; i++) target[i] = C(target[i], -1000f, 1000f, 0f);
            name = name ?? "";
            // Ascii turns newlines and tabs into spaces and any other character outside printable
            // ASCII into '?', and the result is then trimmed.
            flags = LabText.Ascii(flags ?? "").Trim();
        }

        static float C(float v, float lo, float hi, float def) {
            if (float.IsNaN(v) || float.IsInfinity(v)) v = def;
            return Mathf.Clamp(v, lo, hi);
        }

        /// <summary>
        /// The match is exact and case-sensitive, so a capture of "Screen" falls back to "world".
        /// </summary>
        static string Pick(string v, string[] all) {
            foreach (var c in all) if (c == v) return v;
            return all[0];
        }

        /// <summary>
        /// An unknown value has index -1 and so lands on the first entry, and the last entry wraps
        /// around: in Cams, "free" is index 3, and (3 + 1 + 4) % 4 = 0 gives "orbit".
        /// </summary>
        public static string Next(string v, string[] all) {
            int i = Array.IndexOf(all, v);
            return all[(i + 1 + all.Length) % all.Length];
        }

        /// <summary>
        /// For example, 30 fps over 8 seconds is 240 frames.
        /// </summary>
        public int Frames => Mathf.RoundToInt(fps * seconds);

        public string ToJson() => JsonUtility.ToJson(this, true);

        public static LabShot FromJson(string json, out string why) {
            why = null;
            try {
                // An empty or whitespace-only string, or text whose first non-blank character is
                // not '{', comes back as null with this reason.
                if (string.IsNullOrEmpty(json) || json.TrimStart().Length == 0
                    || json.TrimStart()[0] != '{') {
                    why = "not a JSON object";
                    return null;
                }
                var s = JsonUtility.FromJson<LabShot>(json);
                if (s == null) {
                    why = "it does not read";
                    return null;
                }
                s.Clamp();
                return s;
            } catch (Exception e) {
                // The exception message is made printable ASCII so it can be drawn in the pixel
                // font.
                why = LabText.Ascii(e.Message);
                return null;
            }
        }
    }
}
