/*
 * Sound tunes are held here: events made of clip layers, looping beds, and a gain plus classic
 * flag for each of seven buses. Parse reads JSON through PresetKit.ReadJson into dictionaries,
 * lists, strings, doubles and bools, checks ids, clamps numbers, and adds one to Dropped for each
 * item it drops or corrects. During parsing it fills the id lookups directly, while Copy and
 * Reindex rebuild them from the lists. ToJson writes the same model back with a fixed key order,
 * and the Copy methods deep-copy it while resetting the fields marked NonSerialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Buddies.Body.Kit;
using Buddies.Net;

namespace Buddies.Scan
{
    /// <summary>One sound tune per file, a v1 envelope: `kind`, `v`, string name,
    /// `buses` (gain+classic per bus), `events` (id, bus, gain, ration, streak, duck, prio,
    /// layers[]), `beds`. Parse only reads: it validates identifiers, clamps values and counts
    /// everything it had to drop or correct in Dropped.
    /// 
    /// Identifiers are lowercase [a-z0-9._-], e.g. `evt.ui.hover` or `bed.rain.light`.</summary>
    public sealed class SoundLayer
    {
        public string[] Clips = new string[0];
        public float Gain;
        public float GainRand;
        public float Pitch;
        public float PitchRand;
        public float Delay;
        public float Start;
        public float Pan;
        public float PanRand;
        public float Chance = 1f;
        public bool Stepped;
        /// <summary>
        /// Runtime-only state; Copy resets it to -1, and ToJson never writes it.
        /// </summary>
        [NonSerialized] public int LastPick = -1;
        public const int MaxClips = 12;

        public SoundLayer Copy()
        {
            var l = (SoundLayer)MemberwiseClone();
            l.Clips = (string[])Clips.Clone();
            l.LastPick = -1;
            return l;
        }
    }

    public sealed class SoundEvent
    {
        public string Id = "";
        public int Bus;
        public float Gain;
        public string Classic = "";
        public float ClassicGain = -60f;
        public float Ration;
        public float StreakStep;
        public int StreakMax;
        public float StreakWindow;
        public float Duck;
        public float DuckHold;
        public int Prio = 1;
        public SoundLayer[] Layers = new SoundLayer[0];
        /// <summary>
        /// Runtime-only per-event state; Copy puts both fields back to these starting values.
        /// </summary>
        [NonSerialized] public float LastT = -1e9f;
        [NonSerialized] public int Streak;
        public const int MaxLayers = 6;

        public SoundEvent Copy()
        {
            var e = (SoundEvent)MemberwiseClone();
            e.Layers = new SoundLayer[Layers.Length];
            for (int i = 0; i < Layers.Length; i++) e.Layers[i] = Layers[i].Copy();
            e.LastT = -1e9f; e.Streak = 0;
            return e;
        }
    }

    public sealed class SoundBed
    {
        public string Id = "";
        public string[] Clips = new string[0];
        public int Bus = 4;
        public float Gain = -12f;
        public float Pitch;
        public float Fade = 2.5f;

        public SoundBed Copy()
        {
            var b = (SoundBed)MemberwiseClone();
            b.Clips = (string[])Clips.Clone();
            return b;
        }
    }

    public sealed class SoundTune
    {
        public string Name = "";
        /// <summary>
        /// Both arrays are indexed in step with SoundBuses.IDS for indices 0..6, as Parse and
        /// ToJson read and write them.
        /// </summary>
        public readonly float[] BusGain = new float[7];
        public readonly bool[] BusClassic = new bool[7];
        public readonly List<SoundEvent> Events = new List<SoundEvent>();
        public readonly List<SoundBed> Beds = new List<SoundBed>();
        /// <summary>
        /// Ordinal id lookups behind Find and FindBed. Only Parse and Reindex fill them, so after
        /// Events or Beds are changed by hand, Reindex must run before lookups see the change.
        /// </summary>
        private readonly Dictionary<string, SoundEvent> _byId = new Dictionary<string, SoundEvent>(StringComparer.Ordinal);
        private readonly Dictionary<string, SoundBed> _bedById = new Dictionary<string, SoundBed>(StringComparer.Ordinal);
        public const string Kind = "sound";
        public const int Version = 1;
        public const int MaxEvents = 512;
        public const int MaxBeds = 32;
        public int Dropped;

        public static readonly string[] BED_IDS = {
            "amb.day", "amb.night", "amb.wind", "amb.rain", "amb.rain.heavy", "amb.water", "amb.fireflies",
        };

        public SoundEvent Find(string id)
        {
            SoundEvent e;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return id != null && _byId.TryGetValue(id, out e) ? e : null;
        }

        public SoundBed FindBed(string id)
        {
            SoundBed b;
            return id != null && _bedById.TryGetValue(id, out b) ? b : null;
        }

        public void Reindex()
        {
            _byId.Clear(); _bedById.Clear();
            // Null entries are skipped, and on a duplicate id the earlier list entry stays
            // indexed.
            foreach (var e in Events) if (e != null && !_byId.ContainsKey(e.Id)) _byId[e.Id] = e;
            foreach (var b in Beds) if (b != null && !_bedById.ContainsKey(b.Id)) _bedById[b.Id] = b;
        }

        public SoundTune Copy()
        {
            // Dropped is copied over as it stands. Events and beds are copied deeply, and Reindex
            // is needed because the new tune's lookups start empty.
            var t = new SoundTune { Name = Name, Dropped = Dropped };
            Array.Copy(BusGain, t.BusGain, BusGain.Length);
            Array.Copy(BusClassic, t.BusClassic, BusClassic.Length);
            foreach (var e in Events) t.Events.Add(e.Copy());
            foreach (var b in Beds) t.Beds.Add(b.Copy());
            t.Reindex();
            return t;
        }

        /// <summary>Every clip id the tune names (events + beds), de-duplicated, first-seen order.</summary>
        public List<string> ClipIds()
        {
            // The set catches repeats while the list keeps first-seen order: layers ["a","b"] and
            // a bed with ["b","c"] give a, b, c.
            var h = new HashSet<string>(StringComparer.Ordinal);
            var list = new List<string>();
            foreach (var e in Events)
                foreach (var l in e.Layers)
                    foreach (var id in l.Clips) if (h.Add(id)) list.Add(id);
            foreach (var b in Beds)
                foreach (var id in b.Clips) if (h.Add(id)) list.Add(id);
            return list;
        }

        /// <summary>Classic layer name → bus. Unknown names get bus 0.</summary>
        public static int ClassicBus(string name)
        {
            // Names in the first group go to bus 2, the second group to bus 1, and anything else
            // to bus 0.
            switch (name)
            {
                case "move_basic": case "move_heavy": case "move_tactic": case "move_ult": case "hit":
                case "crit": case "block": case "guard": case "ko": case "heal": case "status":
                case "catalyst": case "victory": case "defeat": return 2;
                case "target": case "breach": case "lock": case "partlock": case "phasestart":
                case "sift": case "reveal": case "scantick": case "secure": return 1;
                default: return 0;
            }
        }

        /// <summary>Id rule: lowercase [a-z0-9._-], 1..64 chars, first char a..z or 0..9.</summary>
        public static bool ValidId(string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length > 64) return false;
            char c = s[0];
            // The first character is checked on its own so that '.', '_' and '-' may appear later
            // but not first: "evt.ui.hover" passes, while ".x", "Evt" and "" fail.
            if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9')) return false;
            for (int i = 0; i < s.Length; i++)
            {
                c = s[i];
                if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '.' || c == '_' || c == '-')) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null with `why` set if the JSON is unreadable, is not an object, or names
        /// another kind. Otherwise it returns the tune with `why` null, even if some parts were
        /// dropped.
        /// </summary>
        public static SoundTune Parse(string json, out string why)
        {
            why = null;
            object raw;
            try { raw = PresetKit.ReadJson(json); }
            catch (Exception e) { why = "unreadable: " + e.Message; return null; }
            var root = raw as Dictionary<string, object>;
            if (root == null) { why = "not an object"; return null; }
            string knd = S(root, "kind");
            // A missing or non-string kind reads as "", which is accepted.
            if (knd.Length > 0 && knd != Kind) { why = "kind '" + knd + "' is not sound"; return null; }

            var t = new SoundTune { Name = S(root, "name") };
            var buses = O(root, "buses");
            if (buses != null)
                for (int i = 0; i < 7; i++)
                {
                    var b = O(buses, SoundBuses.IDS[i]);
                    // A bus absent from the object keeps gain 0 and classic false, and this is not
                    // counted.
                    if (b != null) { t.BusGain[i] = F(t, b, "gain", 0f, -60f, 12f); t.BusClassic[i] = Bo(b, "classic"); }
                }

            var evs = A(root, "events");
            if (evs != null)
                foreach (var rv in evs)
                {
                    var ev = rv as Dictionary<string, object>;
                    if (ev == null) { t.Dropped++; continue; }
                    // The cap is checked before the id. Each entry past 512 adds one to Dropped,
                    // whatever it holds.
                    if (t.Events.Count >= MaxEvents) { t.Dropped++; continue; }
                    var e = new SoundEvent { Id = S(ev, "id") };
                    // _byId is filled as each event is accepted, so a repeated id keeps the first
                    // event and drops the later ones.
                    if (!ValidId(e.Id) || t._byId.ContainsKey(e.Id)) { t.Dropped++; continue; }
                    int bus = SoundBuses.Of(S(ev, "bus"));
                    // A bus name that SoundBuses.Of rejects is counted but does not drop the
                    // event. The bus then comes from ClassicBus applied to the event's own id, so
                    // "hit" with bus "zzz" lands on bus 2.
                    if (bus < 0) { t.Dropped++; bus = ClassicBus(e.Id); }
                    e.Bus = bus;
                    e.Classic = S(ev, "classic");
                    // An invalid classic name is cleared to "" and counted, and the event is kept.
                    if (e.Classic.Length > 0 && !ValidId(e.Classic)) { t.Dropped++; e.Classic = ""; }
                    e.ClassicGain = F(t, ev, "classicGain", -60f, -60f, 12f);
                    e.Gain = F(t, ev, "gain", 0f, -60f, 12f);
                    e.Ration = F(t, ev, "ration", 0f, 0f, 5000f);
                    e.StreakStep = F(t, ev, "streakStep", 0f, -3f, 3f);
                    // The value is clamped first and then truncated by the cast, so 3.7 becomes 3
                    // and 30 becomes 24, the second also adding to Dropped.
                    e.StreakMax = (int)F(t, ev, "streakMax", 0f, 0f, 24f);
                    e.StreakWindow = F(t, ev, "streakWindow", 0f, 0f, 5000f);
                    e.Duck = F(t, ev, "duck", 0f, 0f, 1f);
                    e.DuckHold = F(t, ev, "duckHold", 0f, 0f, 5000f);
                    // Priority defaults to 1 when missing and is clamped to 0..9.
                    e.Prio = (int)F(t, ev, "prio", 1f, 0f, 9f);
                    var layers = new List<SoundLayer>();
                    var ls = A(ev, "layers");
                    if (ls != null)
                        foreach (var rl in ls)
                        {
                            var l = rl as Dictionary<string, object>;
                            // Non-object entries and any layer past the sixth each add one to
                            // Dropped.
                            if (l == null || layers.Count >= SoundEvent.MaxLayers) { t.Dropped++; continue; }
                            var sl = new SoundLayer
                            {
                                Clips = Ids(t, l, "clips", SoundLayer.MaxClips),
                                Gain = F(t, l, "gain", 0f, -60f, 12f),
                                GainRand = F(t, l, "gainRand", 0f, 0f, 12f),
                                Pitch = F(t, l, "pitch", 0f, -24f, 24f),
                                PitchRand = F(t, l, "pitchRand", 0f, 0f, 12f),
                                Delay = F(t, l, "delay", 0f, 0f, 2000f),
                                Start = F(t, l, "start", 0f, 0f, 5000f),
                                Pan = F(t, l, "pan", 0f, -1f, 1f),
                                PanRand = F(t, l, "panRand", 0f, 0f, 1f),
                                Chance = F(t, l, "chance", 1f, 0f, 1f),
                                Stepped = Bo(l, "stepped"),
                            };
                            layers.Add(sl);
                        }
                    e.Layers = layers.ToArray();
                    t.Events.Add(e);
                    t._byId[e.Id] = e;
                }

            var beds = A(root, "beds");
            if (beds != null)
                foreach (var rb in beds)
                {
                    var bd = rb as Dictionary<string, object>;
                    if (bd == null || t.Beds.Count >= MaxBeds) { t.Dropped++; continue; }
                    var b = new SoundBed { Id = S(bd, "id") };
                    if (!ValidId(b.Id) || t._bedById.ContainsKey(b.Id)) { t.Dropped++; continue; }
                    int bus = SoundBuses.Of(S(bd, "bus"));
                    // Unlike events, an unknown or missing bed bus falls back to bus 4 without
                    // adding to Dropped.
                    b.Bus = bus < 0 ? 4 : bus;
                    b.Clips = Ids(t, bd, "clips", SoundLayer.MaxClips);
                    b.Gain = F(t, bd, "gain", -12f, -60f, 12f);
                    b.Pitch = F(t, bd, "pitch", 0f, -12f, 12f);
                    b.Fade = F(t, bd, "fade", 2.5f, 0f, 10f);
                    t.Beds.Add(b);
                    t._bedById[b.Id] = b;
                }
            return t;
        }

        // ---- serialize (canonical key order so diffs are meaningful) ---------------------------

        public string ToJson()
        {
            // Keys are written in a fixed order. Only Name goes through Esc; ids, classic names
            // and clip ids are appended as they stand, and Parse keeps those to ValidId
            // characters. SoundBuses.IDS[Bus] requires each Bus to be 0..6.
            var sb = new StringBuilder(16384);
            sb.Append("{\n  \"kind\": \"sound\",\n  \"v\": ").Append(Version)
              .Append(",\n  \"name\": \"").Append(Esc(Name)).Append("\",\n  \"buses\": {");
            for (int i = 0; i < 7; i++)
            {
                sb.Append(i == 0 ? "\n" : ",\n").Append("    \"").Append(SoundBuses.IDS[i]).Append("\": { \"gain\": ")
                  .Append(N(BusGain[i])).Append(", \"classic\": ").Append(BusClassic[i] ? "true" : "false").Append(" }");
            }
            sb.Append("\n  },\n  \"events\": [");
            for (int e = 0; e < Events.Count; e++)
            {
                var ev = Events[e];
                sb.Append(e == 0 ? "\n" : ",\n").Append("    { \"id\": \"").Append(ev.Id).Append("\", \"bus\": \"")
                  .Append(SoundBuses.IDS[ev.Bus]).Append("\", \"gain\": ").Append(N(ev.Gain))
                  .Append(", \"classic\": \"").Append(ev.Classic).Append("\", \"classicGain\": ").Append(N(ev.ClassicGain))
                  .Append(", \"ration\": ").Append(N(ev.Ration)).Append(", \"streakStep\": ").Append(N(ev.StreakStep))
                  .Append(", \"streakMax\": ").Append(ev.StreakMax).Append(", \"streakWindow\": ").Append(N(ev.StreakWindow))
                  .Append(", \"duck\": ").Append(N(ev.Duck)).Append(", \"duckHold\": ").Append(N(ev.DuckHold))
                  .Append(", \"prio\": ").Append(ev.Prio).Append(",\n      \"layers\": [");
                for (int i = 0; i < ev.Layers.Length; i++)
                {
                    var l = ev.Layers[i];
                    sb.Append(i == 0 ? "\n" : ",\n").Append("        { \"clips\": [");
                    for (int k = 0; k < l.Clips.Length; k++) sb.Append(k == 0 ? "\"" : ", \"").Append(l.Clips[k]).Append('"');
                    sb.Append("], \"gain\": ").Append(N(l.Gain)).Append(", \"gainRand\": ").Append(N(l.GainRand))
                      .Append(", \"pitch\": ").Append(N(l.Pitch)).Append(", \"pitchRand\": ").Append(N(l.PitchRand))
                      .Append(", \"delay\": ").Append(N(l.Delay)).Append(", \"start\": ").Append(N(l.Start))
                      .Append(", \"pan\": ").Append(N(l.Pan)).Append(", \"panRand\": ").Append(N(l.PanRand))
                      .Append(", \"chance\": ").Append(N(l.Chance));
                    // Written only when true; Parse reads a missing key as false, so a
                    // parse-then-write round trip keeps the value.
                    if (l.Stepped) sb.Append(", \"stepped\": true");
                    sb.Append(" }");
                }
                // An empty array closes on the same line, giving `"layers": [] }`. The events and
                // beds arrays follow the same pattern.
                sb.Append(ev.Layers.Length == 0 ? "] }" : "\n      ] }");
            }
            sb.Append(Events.Count == 0 ? "],\n  \"beds\": [" : "\n  ],\n  \"beds\": [");
            for (int i = 0; i < Beds.Count; i++)
            {
                var b = Beds[i];
                sb.Append(i == 0 ? "\n" : ",\n").Append("    { \"id\": \"").Append(b.Id).Append("\", \"bus\": \"")
                  .Append(SoundBuses.IDS[b.Bus]).Append("\", \"clips\": [");
                for (int k = 0; k < b.Clips.Length; k++) sb.Append(k == 0 ? "\"" : ", \"").Append(b.Clips[k]).Append('"');
                sb.Append("], \"gain\": ").Append(N(b.Gain)).Append(", \"pitch\": ").Append(N(b.Pitch))
                  .Append(", \"fade\": ").Append(N(b.Fade)).Append(" }");
            }
            sb.Append(Beds.Count == 0 ? "]\n}\n" : "\n  ]\n}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Rounds to three decimals and uses invariant culture, so the decimal mark is always '.'.
        /// The "0.###" format drops trailing zeros: -12 → "-12", 2.5 → "2.5", 0.12345 → "0.123".
        /// </summary>
        private static string N(float v) { return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Quotes and backslashes get a backslash in front. Any other character outside 32..126,
        /// including non-ASCII, is left out: `a"b` becomes `a\"b`.
        /// </summary>
        private static string Esc(string s)
        {
            var b = new StringBuilder();
            foreach (var c in s ?? "")
            {
                if (c == '"' || c == '\\') b.Append('\\');
                if (c >= ' ' && c < 127) b.Append(c);
            }
            return b.ToString();
        }

        // ---- typed readers (out-of-range numbers are clamped and counted) ------------------------

        private static string S(Dictionary<string, object> o, string k)
        {
            // A missing key or a value that is not a string reads as "", never null.
            object v; return o.TryGetValue(k, out v) && v is string ? (string)v : "";
        }

        private static bool Bo(Dictionary<string, object> o, string k)
        {
            // Only a JSON true counts; a missing key or a value of another type reads as false.
            object v; return o.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        private static Dictionary<string, object> O(Dictionary<string, object> o, string k)
        {
            // Returns null both when the key is missing and when the value is not an object.
            object v; return o.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }

        private static List<object> A(Dictionary<string, object> o, string k)
        {
            object v; return o.TryGetValue(k, out v) ? v as List<object> : null;
        }

        /// <summary>
        /// A missing key returns `def` without counting. A non-number, NaN or infinity returns
        /// `def` and adds one to Dropped. An out-of-range value is clamped and counted, so with
        /// range -60..12 an input of 20 gives 12.
        /// </summary>
        private static float F(SoundTune t, Dictionary<string, object> o, string k, float def, float lo, float hi)
        {
            object v;
            if (!o.TryGetValue(k, out v)) return def;
            if (!(v is double)) { t.Dropped++; return def; }
            double d = (double)v;
            if (double.IsNaN(d) || double.IsInfinity(d)) { t.Dropped++; return def; }
            if (d < lo) { t.Dropped++; d = lo; } else if (d > hi) { t.Dropped++; d = hi; }
            return (float)d;
        }

        private static string[] Ids(SoundTune t, Dictionary<string, object> o, string k, int cap)
        {
            var ar = A(o, k);
            if (ar == null) return new string[0];
            var list = new List<string>();
            foreach (var rv in ar)
            {
                var id = rv as string;
                // ValidId rejects null, so non-string entries are dropped too. Invalid ids,
                // entries past `cap`, and repeats each add one to Dropped, and the first
                // occurrence is kept.
                if (!ValidId(id) || list.Count >= cap || list.Contains(id)) { t.Dropped++; continue; }
                list.Add(id);
            }
            return list.ToArray();
        }
    }
}
