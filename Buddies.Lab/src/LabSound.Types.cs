/*
 * Draws the foldout editor for one gesture and declares the nested data types the sound lab uses.
 * These cover library rows and clips, music audition state, background render and bake jobs, and a
 * generic field descriptor. DrawGesture compares the edited recipe with a reference recipe so
 * changed values appear highlighted, and it calls ThemeTouched after any edit. The job and load
 * classes each carry a volatile completion flag, which is the field another thread can poll. Fd<T>
 * joins a label, a range, a getter and a setter so that one descriptor table drives the drawing
 * and the storage keys.
 */
using System;
using UnityEngine;
using Buddies.Scan;
using Buddies.Scan.Theme;

namespace Buddies.Lab
{
    internal sealed partial class LabSound : IPresetHost
    {
        void DrawGesture(Recipe rc, Recipe code, int i)
        {
            Gesture g  = rc.G[i];
            // When code is null or has no gesture at index i, BLANK_G becomes the comparison
            // baseline, so any field that differs from it is shown as changed.
            Gesture cg = (code != null && i < code.G.Length) ? code.G[i] : BLANK_G;
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // The header toggles the fold state and requests a relayout, since opening or closing
            // the gesture changes how many rows follow.
            if (GUILayout.Button(_gHead[i] ?? "", LabStyle.Group,
                GUILayout.Height(26), GUILayout.ExpandWidth(true)))
            { _gOpen[i] = !_gOpen[i]; _textDirty = true; LabGui.Relayout(); }
            bool was = GUI.enabled;
            // Remove is disabled while only one gesture remains, so this button cannot empty the
            // recipe; the caller's enabled state is restored right after.
            GUI.enabled = was && rc.G.Length > 1;
            if (GUILayout.Button(T_REMG, LabStyle.Btn,
                GUILayout.Width(74), GUILayout.Height(RowH))) RemoveGesture(rc, i);
            GUI.enabled = was;
            GUILayout.EndHorizontal();
            // A collapsed gesture draws only its header row.
            if (!_gOpen[i]) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(T_ROLE, g.Role != cg.Role ? LabStyle.LabelOn : LabStyle.Label,
                GUILayout.Width(LabelW));
            // There is one pick button per ROLE_TXT entry, and the role is stored as the index
            // into that array.
            for (int r = 0; r < ROLE_TXT.Length; r++)
                if (LabGui.Pick(g.Role == r, ROLE_TXT[r],
                    GUILayout.Height(20), GUILayout.ExpandWidth(true)))
                { g.Role = r; ThemeTouched(); }
            GUILayout.EndHorizontal();
            // Hidden descriptors are skipped; a true result from DrawFd means the value was
            // edited, which marks the theme as touched.
            for (int i2 = 0; i2 < GestDefs.Length; i2++)
                if (!GestDefs[i2].Hidden && DrawFd(GestDefs[i2], g, cg, i))
                { ThemeTouched(); }
        }

        sealed class Row
        {
            public int Kind, State;
            public string Id = "", Where = "", Text = "", StateText = "";
        }

        internal sealed class LibClip
        {
            public string Id = "", File = "", Category = "", Source = "", Pack = "",
                PageUrl = "", Author = "", Licence = "", LicenceFile = "", Original = "", Md5 = "";
            public string[] Slots = new string[0];
            public string[] Tags = new string[0];
            public float Dur, Rms, Centroid;
            public int Channels;
            public string Line = "", Search = "", Detail = "";
        }

        // ── Music audition ──────────────────────────────────────────────────
        sealed class MusRow { public string Key = "", Name = "", Text = ""; public bool Shared, Rendered, Shipped; }
        sealed class MusSlot
        {
            public string Id = "", Head = "", Stats = "", Where = "", Shipped = "";
            /// <summary>
            /// NaN stands for an unknown tempo.
            /// </summary>
            public bool HasWav, HasOgg; public double Bpm = double.NaN;
        }
        /// <summary>
        /// NaN fields mark values that are not set.
        /// </summary>
        sealed class MusDef { public string Family = ""; public double BpmMenu = double.NaN, BpmBattle = double.NaN, Swing = double.NaN; }

        sealed class MusClip
        {
            public AudioClip Clip;
            public long      Stamp;
            public int       Used;
        }
        sealed class MusLoad
        {
            /// <summary>
            /// Volatile, so a write made on another thread is seen by code that polls this flag.
            /// </summary>
            public volatile bool   Done;
            public float[]         Pcm;
            public int             Frames, Ch, Rate;
            public string          Err;
            public string          Src = "";
            public string          Id  = "";
            public bool            Loop;
            public long            Stamp;
            public int             Gen;
        }
        sealed class MusFeed
        {
            public volatile MusicGen Gen;
            public void Read(float[] d)
            {
                // Gen is read once into a local, so a swap in the middle of the call cannot mix
                // two generators in one buffer.
                var g = Gen;
                // With no generator, the buffer is filled with silence.
                if (g == null) { Array.Clear(d, 0, d.Length); return; }
                // Half the buffer length is passed as the count, so 2048 floats give 1024, which
                // fits two interleaved samples per frame.
                g.Fill(d, d.Length / 2);
            }
            /// <summary>
            /// Position changes are ignored.
            /// </summary>
            public void Pos(int p) { }
        }

        sealed class AudCue { public double T; public Recipe Rc; public int Variant, Step; }

        sealed class AudJob
        {
            public string Label = "";
            public ThemeSpec Theme;
            public AudCue[] Cues;
            public int Gen;
            public volatile bool Done;
            public float[] Pcm;
            public int Frames;
            public string Err;
            public string Info;
        }

        sealed class BakeJob
        {
            public string Name = "", Dir = "";
            public ThemeSpec Theme;
            public Recipe[] Recipes;
            public volatile bool Finished;
            /// <summary>
            /// Volatile, so progress written by a worker can be read against Total from another
            /// thread.
            /// </summary>
            public volatile int Count;
            public int Total, Clips, Events;
            public string Err;
            public double Audio;
        }

        // ── One descriptor drives editing, display, save and wire-up ────────
        sealed class Fd<T>
        {
            public readonly string Name;
            public readonly int Group;
            public readonly GUIContent Gc;
            public readonly float Min, Max;
            public readonly string[] Keys;      // one per inner index
            public readonly bool IsInt;
            public readonly Func<T, double> Get;
            public readonly Action<T, double> Set;
            public bool Hidden;
            public Fd(string key, int n, string name, int group, string label, string tip,
                float min, float max, bool isInt, Func<T, double> get, Action<T, double> set)
            {
                Name = name; Group = group; Gc = new GUIContent(label, tip);
                Min = min; Max = max; IsInt = isInt; Get = get; Set = set;
                // There is one key per inner index, so n of zero yields an empty key array.
                Keys = new string[n];
                // For example, key "g", n 2 and name "vol" give "thm:g0:vol" and "thm:g1:vol".
                for (int i = 0; i < n; i++) Keys[i] = "thm:" + key + i + ":" + name;
            }
        }
    }
}
