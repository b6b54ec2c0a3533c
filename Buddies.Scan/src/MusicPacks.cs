/*
 * Holds the fixed catalogue of music packs and their display names. Table builds a new dictionary
 * that maps each pack key to a MusicGen.PackDef. Each PackDef names a waveform for the bass, pad,
 * arp and lead voices, sets numeric brightness, swing, shift, sub, density and tempo factors, and
 * gives a scale and a four-step chord progression; a few packs also set their own eight-step drum
 * and bass patterns. Keys lists every pack key except "default", in the same order as Table, and
 * Names holds the display name at each matching index. NameOf links the two arrays by looking up a
 * key's position in Keys.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>
    /// Static only, with no instance state. Table, Keys and Names are three separate stores, and
    /// nothing checks that they agree. Adding, renaming or removing a pack therefore means editing
    /// all three by hand. A new key needs a Table entry, a place in Keys, and a name in Names at
    /// exactly the same index. Keys and Names are built once, when the class is first used. Table
    /// rebuilds its whole dictionary on every call, so a caller that reads it often may want to
    /// keep the returned dictionary.
    /// </summary>
    public static class MusicPacks
    {
        /// <summary>
        /// Turns a pack key into its display name, or returns null instead of throwing. It returns
        /// null for a null key, for any key not in Keys, and for "default". "default" has a Table
        /// entry but no slot in Keys, so it gets no display name here. Matching is exact and
        /// case-sensitive: "arcade" finds "ARCADE PACK", but "Arcade" or " arcade" returns null.
        /// Callers that show the result must handle null themselves, for example by falling back to
        /// the raw key.
        /// </summary>
        public static string NameOf(string key)
        {
            // A null key short-circuits to -1 without searching. Any other key is found by a
            // linear scan of Keys using ordinary string equality, so the first match wins. If a
            // key ever appeared twice, the later slot could never be reached. With the 54 keys
            // here, a lookup costs at most 54 string comparisons, which matters only if it runs
            // every frame.
            int i = key == null ? -1 : System.Array.IndexOf(Keys, key);
            // Keys and Names are parallel arrays, so the index found in Keys picks the display
            // name. This only works while Names has at least as many entries as Keys and lists
            // them in the same order. For example, "comet2" is at index 24, which gives Names[24]
            // = "COMET PACK". "metal" is at index 30, which gives "IRON LATTICE". A name inserted
            // or removed in just one array shifts every later pairing by one, with no error
            // raised.
            return i < 0 ? null : Names[i];
        }

        /// <summary>
        /// The trailing note names these as the I, V, vi and IV chords. As semitone offsets from
        /// the root, 0, 7, 9 and 5 are the roots of those chords in a major key. Only the "default"
        /// pack uses this array, and it gets the same instance on every Table call. Writing into a
        /// returned default Prog would therefore change the default pack in every dictionary built
        /// afterwards. "sunrise" has the same values but gets a fresh array each time.
        /// </summary>
        static readonly int[] HappyProg = { 0, 7, 9, 5 };    // I V vi IV

        /// <summary>
        /// Builds a new dictionary on each call, keyed by ordinal, case-sensitive strings, and
        /// holds "default" plus one entry per Keys element in the same order. Adding a key twice
        /// makes the initializer throw ArgumentException on the first Table call. Across the
        /// entries, every Prog has four values from 0 to 11, every Scale starts at 0 and stays at
        /// or below 12, and ScaleShift runs from -7 to 5. BpmMul runs from 0.52 to 1.34. Only
        /// subsonic, nightjazz, voidamb, anthem and tribal set Kick, Hat, SnareAt and BassPat,
        /// using eight steps of 0 or 1. Only nightjazz sets BassWalk. Default's Scale is null.
        /// </summary>
        internal static Dictionary<string, MusicGen.PackDef> Table() => new Dictionary<string, MusicGen.PackDef>
        {
            { "default", new MusicGen.PackDef { Bass = "triangle", Pad = "sawtooth", Arp = "square", Lead = "sawtooth",
                Bright = 1.0, Swing = 0.06, ScaleShift = 0, Sub = 1.0, Density = 1.0, BpmMul = 1.0, Scale = null, Prog = HappyProg } },
            { "sunrise", new MusicGen.PackDef { Bass = "triangle", Pad = "sawtooth", Arp = "triangle", Lead = "sawtooth",
                Bright = 1.4, Swing = 0.14, ScaleShift = 0, Sub = 0.8, Density = 1.10, BpmMul = 0.96, Scale = new[]{0,2,4,7,9,12}, Prog = new[]{0,7,9,5} } },
            { "arcade", new MusicGen.PackDef { Bass = "square", Pad = "square", Arp = "square", Lead = "square",
                Bright = 1.55, Swing = 0.0, ScaleShift = 0, Sub = 0.6, Density = 1.25, BpmMul = 1.08, Scale = new[]{0,2,4,5,7,9,11}, Prog = new[]{0,5,7,5} } },
            { "tropic", new MusicGen.PackDef { Bass = "triangle", Pad = "triangle", Arp = "triangle", Lead = "sine",
                Bright = 1.3, Swing = 0.20, ScaleShift = 0, Sub = 0.9, Density = 1.0, BpmMul = 0.92, Scale = new[]{0,2,4,7,9}, Prog = new[]{0,9,5,7} } },
            { "pfunk", new MusicGen.PackDef { Bass = "sawtooth", Pad = "triangle", Arp = "square", Lead = "square",
                Bright = 1.1, Swing = 0.30, ScaleShift = -2, Sub = 1.5, Density = 0.95, BpmMul = 0.86, Scale = new[]{0,3,5,6,7,10}, Prog = new[]{0,0,5,3} } },
            { "discof", new MusicGen.PackDef { Bass = "square", Pad = "sawtooth", Arp = "triangle", Lead = "sawtooth",
                Bright = 1.5, Swing = 0.10, ScaleShift = 1, Sub = 0.9, Density = 1.4, BpmMul = 1.12, Scale = new[]{0,2,4,5,7,9,11}, Prog = new[]{0,9,2,7} } },
            { "acidf", new MusicGen.PackDef { Bass = "sawtooth", Pad = "square", Arp = "sawtooth", Lead = "sawtooth",
                Bright = 1.6, Swing = 0.18, ScaleShift = 0, Sub = 1.2, Density = 1.55, BpmMul = 1.16, Scale = new[]{0,1,3,5,6,7,10}, Prog = new[]{0,3,6,5} } },
            { "slowjam", new MusicGen.PackDef { Bass = "triangle", Pad = "sine", Arp = "triangle", Lead = "sine",
                Bright = 0.9, Swing = 0.26, ScaleShift = -3, Sub = 1.4, Density = 0.7, BpmMul = 0.72, Scale = new[]{0,2,3,5,7,10,12}, Prog = new[]{0,3,10,7} } },
            { "electrof", new MusicGen.PackDef { Bass = "square", Pad = "sawtooth", Arp = "square", Lead = "triangle",
                Bright = 1.45, Swing = 0.08, ScaleShift = 0, Sub = 1.1, Density = 1.3, BpmMul = 1.06, Scale = new[]{0,2,3,7,9,10}, Prog = new[]{0,7,3,10} } },
            { "galaxy", new MusicGen.PackDef { Bass = "sawtooth", Pad = "sawtooth", Arp = "sawtooth", Lead = "sawtooth",
                Bright = 1.45, Swing = 0.0, ScaleShift = 0, Sub = 1.1, Density = 1.2, BpmMul = 1.04, Scale = new[]{0,2,4,7,9,11,12}, Prog = new[]{0,5,9,7} } },
            { "funk", new MusicGen.PackDef { Bass = "sawtooth", Pad = "square", Arp = "triangle", Lead = "square",
                Bright = 1.35, Swing = 0.22, ScaleShift = 0, Sub = 1.0, Density = 1.15, BpmMul = 1.0, Scale = new[]{0,2,3,5,7,9,10}, Prog = new[]{0,5,3,7} } },
            { "crystal", new MusicGen.PackDef { Bass = "triangle", Pad = "sine", Arp = "sine", Lead = "triangle",
                Bright = 1.5, Swing = 0.08, ScaleShift = 0, Sub = 0.7, Density = 1.05, BpmMul = 0.98, Scale = new[]{0,2,4,7,9,12}, Prog = new[]{0,7,4,9} } },
            { "retro", new MusicGen.PackDef { Bass = "square", Pad = "sawtooth", Arp = "square", Lead = "sawtooth",
                Bright = 1.3, Swing = 0.12, ScaleShift = 0, Sub = 0.8, Density = 1.1, BpmMul = 1.02, Scale = new[]{0,2,4,5,7,9,11}, Prog = new[]{0,9,5,7} } },
            { "bounce", new MusicGen.PackDef { Bass = "triangle", Pad = "square", Arp = "square", Lead = "square",
                Bright = 1.5, Swing = 0.16, ScaleShift = 0, Sub = 0.7, Density = 1.3, BpmMul = 1.10, Scale = new[]{0,2,4,7,9}, Prog = new[]{0,5,9,7} } },
            { "aurora", new MusicGen.PackDef { Bass = "sine", Pad = "triangle", Arp = "triangle", Lead = "sine",
                Bright = 1.25, Swing = 0.10, ScaleShift = 0, Sub = 1.0, Density = 0.95, BpmMul = 0.94, Scale = new[]{0,2,4,7,9,11,12}, Prog = new[]{0,4,7,5} } },
            { "cosmic", new MusicGen.PackDef { Bass = "sawtooth", Pad = "sawtooth", Arp = "sawtooth", Lead = "triangle",
                Bright = 1.45, Swing = 0.0, ScaleShift = 0, Sub = 1.1, Density = 1.2, BpmMul = 1.06, Scale = new[]{0,2,4,7,9,11}, Prog = new[]{0,7,9,4} } },
            { "midnight", new MusicGen.PackDef { Bass = "sine", Pad = "sine", Arp = "triangle", Lead = "sine",
                Bright = 0.7, Swing = 0.08, ScaleShift = -2, Sub = 1.2, Density = 0.7, BpmMul = 0.78, Scale = new[]{0,3,5,7,10,12}, Prog = new[]{0,5,3,7} } },
            { "circuit", new MusicGen.PackDef { Bass = "square", Pad = "sawtooth", Arp = "square", Lead = "square",
                Bright = 1.1, Swing = 0.02, ScaleShift = 0, Sub = 1.0, Density = 1.3, BpmMul = 1.12, Scale = new[]{0,2,3,7,10,12}, Prog = new[]{0,0,5,7} } },
            { "meadow", new MusicGen.PackDef { Bass = "triangle", Pad = "sine", Arp = "sine", Lead = "triangle",
                Bright = 1.0, Swing = 0.18, ScaleShift = 2, Sub = 0.6, Density = 0.8, BpmMul = 0.9, Scale = new[]{0,2,4,7,9,12}, Prog = new[]{0,9,5,7} } },
            { "vandal", new MusicGen.PackDef { Bass = "sawtooth", Pad = "square", Arp = "sawtooth", Lead = "square",
                Bright = 1.3, Swing = 0.22, ScaleShift = -1, Sub = 1.1, Density = 1.4, BpmMul = 1.06, Scale = new[]{0,3,5,6,7,10}, Prog = new[]{0,3,0,5} } },
            { "cathedral", new MusicGen.PackDef { Bass = "sine", Pad = "sawtooth", Arp = "sine", Lead = "triangle",
                Bright = 0.8, Swing = 0.05, ScaleShift = 0, Sub = 0.9, Density = 0.6, BpmMul = 0.7, Scale = new[]{0,2,4,5,7,11,12}, Prog = new[]{0,5,4,7} } },
            { "tide", new MusicGen.PackDef { Bass = "triangle", Pad = "sine", Arp = "triangle", Lead = "sine",
                Bright = 0.85, Swing = 0.12, ScaleShift = -3, Sub = 1.0, Density = 0.75, BpmMul = 0.82, Scale = new[]{0,3,5,7,10,12}, Prog = new[]{0,10,5,3} } },
            { "ronin", new MusicGen.PackDef { Bass = "triangle", Pad = "triangle", Arp = "square", Lead = "triangle",
                Bright = 1.0, Swing = 0.10, ScaleShift = 1, Sub = 0.7, Density = 0.9, BpmMul = 0.94, Scale = new[]{0,2,5,7,9,12}, Prog = new[]{0,7,5,0} } },
            { "parade", new MusicGen.PackDef { Bass = "square", Pad = "sawtooth", Arp = "triangle", Lead = "sawtooth",
                Bright = 1.35, Swing = 0.06, ScaleShift = 2, Sub = 0.8, Density = 1.25, BpmMul = 1.08, Scale = new[]{0,2,4,7,9,12}, Prog = new[]{0,4,5,7} } },
            { "hollow", new MusicGen.PackDef { Bass = "sine", Pad = "sine", Arp = "sine", Lead = "sine",
                Bright = 0.55, Swing = 0.0, ScaleShift = -4, Sub = 1.3, Density = 0.45, BpmMul = 0.66, Scale = new[]{0,2,3,7,8,12}, Prog = new[]{0,8,3,7} } },
            { "comet2", new MusicGen.PackDef { Bass = "sawtooth", Pad = "triangle", Arp = "sawtooth", Lead = "square",
                Bright = 1.25, Swing = 0.04, ScaleShift = 1, Sub = 0.9, Density = 1.5, BpmMul = 1.18, Scale = new[]{0,2,4,6,7,11}, Prog = new[]{0,2,7,11} } },
            { "subsonic", new MusicGen.PackDef { Bass = "sawtooth", Pad = "sine", Arp = "sine", Lead = "triangle",
                Bright = 0.7, Swing = 0.1, ScaleShift = -7, Sub = 2.4, Density = 0.55, BpmMul = 0.7, Scale = new[]{0,1,3,5,7,10,12}, Prog = new[]{0,0,3,5},
                Kick = new[]{1,0,0,0, 0,0,1,0}, Hat = new[]{0,0,1,0, 0,1,0,1}, SnareAt = 4, BassPat = new[]{1,0,0,1, 0,0,1,0} } },
            { "nightjazz", new MusicGen.PackDef { Bass = "triangle", Pad = "triangle", Arp = "sine", Lead = "sine",
                Bright = 0.9, Swing = 0.34, ScaleShift = -2, Sub = 0.9, Density = 0.9, BpmMul = 0.88, Scale = new[]{0,2,3,5,7,9,10,12}, Prog = new[]{0,5,10,7},
                Kick = new[]{1,0,0,0, 0,0,0,0}, Hat = new[]{1,1,1,1, 1,1,1,1}, SnareAt = 4, BassPat = new[]{1,1,1,1, 1,1,1,1}, BassWalk = true } },
            { "voidamb", new MusicGen.PackDef { Bass = "sine", Pad = "sine", Arp = "sine", Lead = "sine",
                Bright = 0.6, Swing = 0.0, ScaleShift = -4, Sub = 1.1, Density = 0.22, BpmMul = 0.52, Scale = new[]{0,2,5,7,9,12}, Prog = new[]{0,7,5,7},
                Kick = new[]{0,0,0,0, 0,0,0,0}, Hat = new[]{0,0,0,0, 0,0,0,0}, SnareAt = -1, BassPat = new[]{1,0,0,0, 0,0,0,0} } },
            { "anthem", new MusicGen.PackDef { Bass = "sawtooth", Pad = "sawtooth", Arp = "triangle", Lead = "square",
                Bright = 1.5, Swing = 0.0, ScaleShift = 0, Sub = 1.4, Density = 1.3, BpmMul = 1.06, Scale = new[]{0,2,4,5,7,9,11,12}, Prog = new[]{0,5,9,7},
                Kick = new[]{1,0,1,0, 1,0,1,0}, Hat = new[]{0,1,0,1, 0,1,0,1}, SnareAt = 4, BassPat = new[]{1,0,1,0, 1,0,1,1} } },
            { "tribal", new MusicGen.PackDef { Bass = "triangle", Pad = "triangle", Arp = "triangle", Lead = "triangle",
                Bright = 1.0, Swing = 0.06, ScaleShift = -3, Sub = 1.7, Density = 1.2, BpmMul = 1.12, Scale = new[]{0,3,5,7,10,12}, Prog = new[]{0,3,5,0},
                Kick = new[]{1,0,1,1, 0,1,1,0}, Hat = new[]{1,1,0,1, 1,0,1,1}, SnareAt = 6, BassPat = new[]{1,0,1,0, 0,1,0,1} } },
            { "metal", new MusicGen.PackDef { Bass = "sawtooth", Pad = "sawtooth", Arp = "sawtooth", Lead = "square",
                Bright = 1.7, Swing = 0.0, ScaleShift = -5, Sub = 1.7, Density = 1.6, BpmMul = 1.34, Scale = new[]{0,1,3,5,7,8,10,12}, Prog = new[]{0,0,10,8} } },
            { "doom", new MusicGen.PackDef { Bass = "sawtooth", Pad = "sawtooth", Arp = "triangle", Lead = "sawtooth",
                Bright = 0.8, Swing = 0.04, ScaleShift = -7, Sub = 2.0, Density = 0.75, BpmMul = 0.62, Scale = new[]{0,1,5,6,7,12}, Prog = new[]{0,1,0,6} } },
            { "classical", new MusicGen.PackDef { Bass = "sine", Pad = "triangle", Arp = "triangle", Lead = "triangle",
                Bright = 0.95, Swing = 0.0, ScaleShift = 0, Sub = 0.55, Density = 0.85, BpmMul = 0.84, Scale = new[]{0,2,4,5,7,9,11,12}, Prog = new[]{0,5,7,4} } },
            { "baroque", new MusicGen.PackDef { Bass = "triangle", Pad = "sine", Arp = "triangle", Lead = "triangle",
                Bright = 1.15, Swing = 0.0, ScaleShift = 2, Sub = 0.5, Density = 1.25, BpmMul = 1.02, Scale = new[]{0,2,4,5,7,9,11,12}, Prog = new[]{0,7,9,4} } },
            { "glasswork", new MusicGen.PackDef { Bass = "sine", Pad = "triangle", Arp = "sine", Lead = "triangle",
                Bright = 1.05, Swing = 0.05, ScaleShift = 3, Sub = 0.5, Density = 0.7, BpmMul = 0.92, Scale = new[]{0,2,4,7,11,12}, Prog = new[]{0,4,7,11} } },
            { "lowtide", new MusicGen.PackDef { Bass = "triangle", Pad = "sine", Arp = "sine", Lead = "sine",
                Bright = 0.7, Swing = 0.12, ScaleShift = -5, Sub = 1.5, Density = 0.5, BpmMul = 0.68, Scale = new[]{0,3,5,7,10,12}, Prog = new[]{0,5,10,7} } },
            { "neonrush", new MusicGen.PackDef { Bass = "sawtooth", Pad = "square", Arp = "square", Lead = "sawtooth",
                Bright = 1.45, Swing = 0.02, ScaleShift = 0, Sub = 1.1, Density = 1.45, BpmMul = 1.22, Scale = new[]{0,2,3,7,10,12}, Prog = new[]{0,3,7,10} } },
            { "clocktower", new MusicGen.PackDef { Bass = "triangle", Pad = "triangle", Arp = "triangle", Lead = "square",
                Bright = 1.0, Swing = 0.0, ScaleShift = 0, Sub = 0.7, Density = 0.95, BpmMul = 0.86, Scale = new[]{0,2,4,5,7,9,11,12}, Prog = new[]{0,7,4,5} } },
            { "static9", new MusicGen.PackDef { Bass = "square", Pad = "sawtooth", Arp = "square", Lead = "square",
                Bright = 1.2, Swing = 0.0, ScaleShift = -2, Sub = 1.2, Density = 1.2, BpmMul = 1.1, Scale = new[]{0,1,5,6,10,12}, Prog = new[]{0,6,1,5} } },
            { "lullbyte", new MusicGen.PackDef { Bass = "sine", Pad = "sine", Arp = "triangle", Lead = "sine",
                Bright = 0.6, Swing = 0.2, ScaleShift = 2, Sub = 0.6, Density = 0.4, BpmMul = 0.6, Scale = new[]{0,2,4,7,9,12}, Prog = new[]{0,9,4,7} } },
            { "ironworks", new MusicGen.PackDef { Bass = "sawtooth", Pad = "sawtooth", Arp = "triangle", Lead = "sawtooth",
                Bright = 1.3, Swing = 0.03, ScaleShift = -6, Sub = 1.8, Density = 1.35, BpmMul = 1.16, Scale = new[]{0,2,3,5,7,8,10}, Prog = new[]{0,8,3,7} } },
            { "driftline", new MusicGen.PackDef { Bass = "triangle", Pad = "sine", Arp = "sine", Lead = "triangle",
                Bright = 0.85, Swing = 0.15, ScaleShift = -1, Sub = 1.0, Density = 0.65, BpmMul = 0.76, Scale = new[]{0,2,5,7,10,12}, Prog = new[]{0,10,5,7} } },
            { "sunspire", new MusicGen.PackDef { Bass = "triangle", Pad = "sawtooth", Arp = "triangle", Lead = "square",
                Bright = 1.35, Swing = 0.10, ScaleShift = 4, Sub = 0.8, Density = 1.15, BpmMul = 1.04, Scale = new[]{0,2,4,7,9,12}, Prog = new[]{0,4,9,7} } },
            { "depthgate", new MusicGen.PackDef { Bass = "sine", Pad = "triangle", Arp = "sine", Lead = "sine",
                Bright = 0.65, Swing = 0.04, ScaleShift = -7, Sub = 2.1, Density = 0.5, BpmMul = 0.58, Scale = new[]{0,3,5,7,8,12}, Prog = new[]{0,8,5,3} } },
            { "gearfunk", new MusicGen.PackDef { Bass = "square", Pad = "triangle", Arp = "square", Lead = "sawtooth",
                Bright = 1.15, Swing = 0.28, ScaleShift = -2, Sub = 1.3, Density = 1.25, BpmMul = 1.0, Scale = new[]{0,3,5,6,7,10}, Prog = new[]{0,3,6,10} } },
            { "palegrid", new MusicGen.PackDef { Bass = "sine", Pad = "sine", Arp = "triangle", Lead = "triangle",
                Bright = 0.8, Swing = 0.08, ScaleShift = 1, Sub = 0.7, Density = 0.6, BpmMul = 0.8, Scale = new[]{0,2,4,6,7,11}, Prog = new[]{0,6,2,11} } },
            { "warcall", new MusicGen.PackDef { Bass = "sawtooth", Pad = "sawtooth", Arp = "sawtooth", Lead = "square",
                Bright = 1.55, Swing = 0.0, ScaleShift = -4, Sub = 1.6, Density = 1.5, BpmMul = 1.28, Scale = new[]{0,1,4,5,7,8,11}, Prog = new[]{0,5,8,4} } },
            { "mistvale", new MusicGen.PackDef { Bass = "triangle", Pad = "sine", Arp = "sine", Lead = "triangle",
                Bright = 0.75, Swing = 0.16, ScaleShift = 0, Sub = 0.9, Density = 0.55, BpmMul = 0.7, Scale = new[]{0,2,3,7,9,12}, Prog = new[]{0,9,3,7} } },
            { "arclight", new MusicGen.PackDef { Bass = "square", Pad = "sawtooth", Arp = "triangle", Lead = "square",
                Bright = 1.25, Swing = 0.05, ScaleShift = 2, Sub = 1.0, Density = 1.3, BpmMul = 1.14, Scale = new[]{0,2,4,7,9,11}, Prog = new[]{0,7,11,4} } },
            { "undertow", new MusicGen.PackDef { Bass = "sine", Pad = "triangle", Arp = "triangle", Lead = "sine",
                Bright = 0.7, Swing = 0.10, ScaleShift = -3, Sub = 1.7, Density = 0.6, BpmMul = 0.64, Scale = new[]{0,3,5,7,10,12}, Prog = new[]{0,7,3,10} } },
            { "gilded", new MusicGen.PackDef { Bass = "triangle", Pad = "triangle", Arp = "triangle", Lead = "triangle",
                Bright = 1.05, Swing = 0.06, ScaleShift = 1, Sub = 0.6, Density = 0.9, BpmMul = 0.90, Scale = new[]{0,2,4,5,7,9,11,12}, Prog = new[]{0,4,7,9} } },
            { "rustbelt", new MusicGen.PackDef { Bass = "sawtooth", Pad = "triangle", Arp = "square", Lead = "sawtooth",
                Bright = 1.1, Swing = 0.14, ScaleShift = -5, Sub = 1.4, Density = 1.1, BpmMul = 0.98, Scale = new[]{0,3,5,6,10,12}, Prog = new[]{0,6,3,5} } },
            { "polaris", new MusicGen.PackDef { Bass = "sine", Pad = "sine", Arp = "sine", Lead = "triangle",
                Bright = 0.9, Swing = 0.0, ScaleShift = 5, Sub = 0.6, Density = 0.5, BpmMul = 0.72, Scale = new[]{0,2,4,7,11,12}, Prog = new[]{0,11,7,4} } },
            { "finalboss", new MusicGen.PackDef { Bass = "sawtooth", Pad = "square", Arp = "sawtooth", Lead = "square",
                Bright = 1.6, Swing = 0.02, ScaleShift = -1, Sub = 1.5, Density = 1.6, BpmMul = 1.30, Scale = new[]{0,1,3,5,7,8,10}, Prog = new[]{0,3,8,10} } },
        };

        /// <summary>
        /// The 54 pack keys that have display names, listed in the same order as Table without
        /// "default". Iterating this array therefore visits every pack except default. Each string
        /// must match its Table key exactly, including lowercase and digits such as "comet2" and
        /// "static9", because the dictionary lookup is case-sensitive. readonly only stops the
        /// field from pointing to a new array. Any caller can still overwrite an element, and that
        /// would silently break NameOf and the pairing with Names.
        /// </summary>
        public static readonly string[] Keys =
        {
            "sunrise", "arcade", "tropic", "pfunk", "discof", "acidf", "slowjam", "electrof", "galaxy", "funk",
            "crystal", "retro", "bounce", "aurora", "cosmic", "midnight", "circuit", "meadow", "vandal", "cathedral",
            "tide", "ronin", "parade", "hollow", "comet2", "subsonic", "nightjazz", "voidamb", "anthem", "tribal",
            "metal", "doom", "classical", "baroque", "glasswork", "lowtide", "neonrush", "clocktower", "static9", "lullbyte",
            "ironworks", "driftline", "sunspire", "depthgate", "gearfunk", "palegrid", "warcall", "mistvale", "arclight", "undertow",
            "gilded", "rustbelt", "polaris", "finalboss",
        };

        /// <summary>
        /// Display names for Keys, index for index, with 54 entries to match. The names cannot be
        /// worked out from the keys. Most end in "PACK", but several are different titles: "metal"
        /// shows as "IRON LATTICE", "classical" as "CHAMBER PROTOCOL", "baroque" as "CLOCKWORK
        /// FUGUE", "anthem" as "STARFORGE ANTHEM", and "comet2" drops its digit to become "COMET
        /// PACK". So any code that needs a name must go through NameOf or an index into Keys. Like
        /// Keys, these elements stay writable even though the field is readonly.
        /// </summary>
        public static readonly string[] Names =
        {
            "SUNRISE PACK", "ARCADE PACK", "TROPIC PACK", "P-FUNK PACK", "DISCO FUNK PACK", "ACID FUNK PACK", "SLOW JAM PACK", "ELECTRO FUNK PACK", "GALAXY PACK", "FUNK PACK",
            "CRYSTAL PACK", "RETRO PACK", "BOUNCE PACK", "AURORA PACK", "COSMIC PACK", "MIDNIGHT PACK", "CIRCUIT PACK", "MEADOW PACK", "VANDAL PACK", "CATHEDRAL PACK",
            "TIDE PACK", "RONIN PACK", "PARADE PACK", "HOLLOW PACK", "COMET PACK", "SUBSONIC DEPTH", "NIGHT CIRCUIT JAZZ", "VOID AMBIENCE", "STARFORGE ANTHEM", "TRIBAL RELAY",
            "IRON LATTICE", "MONOLITH DOOM", "CHAMBER PROTOCOL", "CLOCKWORK FUGUE", "GLASSWORK PACK", "LOW TIDE PACK", "NEON RUSH PACK", "CLOCKTOWER PACK", "STATIC-9 PACK", "LULLBYTE PACK",
            "IRONWORKS PACK", "DRIFTLINE PACK", "SUNSPIRE PACK", "DEPTHGATE PACK", "GEARFUNK PACK", "PALE GRID PACK", "WARCALL PACK", "MISTVALE PACK", "ARCLIGHT PACK", "UNDERTOW PACK",
            "GILDED HALL PACK", "RUSTBELT PACK", "POLARIS PACK", "FINAL BOSS PACK",
        };
    }
}
