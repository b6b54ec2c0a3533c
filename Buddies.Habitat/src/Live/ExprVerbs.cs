/*
 * Holds a fixed table of named animation verbs, each with a duration, a loop flag and keyframes
 * whose slots are indexed through the CH and FX name tables. Keyframes are written as alternating
 * name/value pairs, and K resolves each name to a slot while ALL is being built, so a misspelt
 * name throws during type initialization and later reads of CH, FX or ALL fail. IndexOf finds a
 * verb by its exact name and Get turns that position into the Verb itself. Every looping verb's
 * first and last keys hold identical values, so a cycle wraps without a jump. Most one-shot verbs
 * start and end on an all-zero key; the exceptions are collapse, which ends on its lying pose, and
 * recover, which starts from a crouched, drooping pose.
 */
using System;

namespace Buddies.Habitat.Live
{
    // The animation catalog for the expression layer: every verb's
    // keyframes over the control channels and the effect channels.
    // Pure data plus the channel/effect name tables.
    public static class ExprVerbs
    {
        /// <summary>
        /// Sizes every Ch array in Key and ExprFrame, and must equal the length of CH (14). If it
        /// were smaller, an index found in CH could fall outside the array.
        /// </summary>
        public const int NCH = 14;  // control channels
        /// <summary>
        /// Sizes every Fx array, and must equal the length of FX (4) for the same reason.
        /// </summary>
        public const int NFX = 4;   // effect channels
        /// <summary>
        /// Position i names slot i of every Ch array, and both K and ExprFrame.Get map names
        /// through it. Static initializers run in text order, so this table must come before ALL,
        /// because K reads it while ALL is built.
        /// </summary>
        public static readonly string[] CH = {"lean","headTilt","headDrop","crouch","squash",
            "earDroop","earPerk","armRaise","armTuck","hop","chestUp","eyeWide","sad","grip"};
        /// <summary>
        /// Names map to Fx slots the same way and must also be declared before ALL. K searches CH
        /// first, so a name that appeared in both tables would land in Ch.
        /// </summary>
        public static readonly string[] FX = {"xeyes","heart","toss","proj"};

        // keyframe time t (0..1 within one cycle); kv pairs are
        // channel name -> value
        public sealed class Key
        {
            /// <summary>
            /// Fraction of the cycle, from 0 to 1. In every verb the keys run in rising T, with the
            /// first at 0 and the last at 1.
            /// </summary>
            public readonly double T;
            /// <summary>
            /// Channels not named in a K call stay 0, so a key lists only what it moves; in
            /// stretch, K(.45,...) leaves lean and headTilt at 0.
            /// </summary>
            public readonly double[] Ch = new double[NCH];
            /// <summary>
            /// Effect values are mostly 0/1 switches such as heart or xeyes, but toss and proj also
            /// take fractional steps: in attack, proj goes .02, then .75, then 1.0.
            /// </summary>
            public readonly double[] Fx = new double[NFX];
            /// <summary>
            /// Only K creates keys, and both arrays start zeroed.
            /// </summary>
            internal Key(double t) { T = t; }
        }
        public sealed class Verb
        {
            /// <summary>
            /// The exact-case key that IndexOf matches.
            /// </summary>
            public readonly string Name;
            /// <summary>
            /// Each V call passes the next number from 0 to 39, so this equals the verb's position
            /// in ALL and matches what IndexOf returns for its Name.
            /// </summary>
            public readonly int Index;
            /// <summary>
            /// Going by the units in the comments, a key at T .45 in stretch (Dur 2.4) falls 2.4 ×
            /// .45 = 1.08 s into the cycle. Durations range from 0.5 (shiver) to 3.0 (content,
            /// lieStill).
            /// </summary>
            public readonly double Dur;  // seconds per cycle
            /// <summary>
            /// Thirteen of the 40 verbs loop; the rest play once.
            /// </summary>
            public readonly bool Loop;
            /// <summary>
            /// This is the array built from V's params list, in rising T order.
            /// </summary>
            public readonly Key[] Kf;
            internal Verb(int index, string name, double dur, bool loop, Key[] kf)
            { Index = index; Name = name; Dur = dur; Loop = loop; Kf = kf; }
        }
        /// <summary>
        /// Returns null, rather than throwing, for a null or unknown name, unlike ExprFrame.Get, so
        /// callers must check the result.
        /// </summary>
        public static Verb Get(string name)
        {
            int i = IndexOf(name);
            return i < 0 ? null : ALL[i];
        }
        public static int IndexOf(string name)
        {
            // Returns early so that null never reaches the comparison loop.
            if (name == null) return -1;
            // A linear, case-sensitive ordinal scan in which the first match wins; "Yawn" would
            // not find "yawn".
            for (int i = 0; i < ALL.Length; i++)
                if (string.Equals(ALL[i].Name, name)) return i;
            // -1 signals "no such verb"; Get maps it to null.
            return -1;
        }

        /// <summary>
        /// Only forwards its arguments; params lets each table entry list its keys inline.
        /// </summary>
        private static Verb V(int index, string name, double dur, bool loop, params Key[] kf)
        { return new Verb(index, name, dur, loop, kf); }
        /// <summary>
        /// kv alternates a name string with a boxed double value.
        /// </summary>
        private static Key K(double t, params object[] kv)
        {
            Key k = new Key(t);
            // The i + 1 bound means a trailing name with no value is ignored. K(0) has an empty kv
            // and so yields an all-zero key at T 0.
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                string n = (string)kv[i];
                // The unboxing cast needs an actual boxed double, so an integer literal such as 1
                // would fail with InvalidCastException; the table writes 1.0.
                double val = (double)kv[i + 1];
                // Array.IndexOf on a string array uses ordinal equality, so the match is
                // exact-case; -1 falls through to the FX lookup.
                int c = Array.IndexOf(CH, n);
                if (c >= 0) k.Ch[c] = val; else
                {
                    int f = Array.IndexOf(FX, n);
                    // A name in neither table throws, which aborts building ALL.
                    if (f >= 0) k.Fx[f] = val;
                    else throw new ArgumentException("ExprVerbs: unknown channel " + n);
                }
            }
            // If a name appears twice in one call, the later value overwrites the earlier one.
            return k;
        }

        // the 40 verbs
        public static readonly Verb[] ALL = new Verb[]
        {
            V(0,"stretch",2.4,false,
                K(0), K(.15,"crouch",.18,"headDrop",.12,"armTuck",.30,"earDroop",.40),
                K(.45,"squash",-.11,"headDrop",-.10,"chestUp",.13,"armRaise",.7,"earPerk",.8),
                K(.62,"squash",-.05,"chestUp",.06,"armRaise",.3,"earPerk",.5),
                K(.82,"crouch",.10,"squash",.05,"headDrop",.04), K(1)),
            V(1,"yawn",2.0,false,
                K(0), K(.20,"headDrop",-.08,"headTilt",.05,"eyeWide",.18,"earPerk",.3),
                K(.45,"headDrop",-.05,"xeyes",1.0,"chestUp",.10,"squash",-.04),
                K(.68,"xeyes",1.0,"chestUp",.04,"headDrop",.06,"earDroop",.4),
                K(.85,"headDrop",.10,"earDroop",.5,"crouch",.06,"sad",.10), K(1)),
            V(2,"sniff",1.4,false,
                K(0), K(.20,"headDrop",.22,"lean",.10,"earPerk",.7,"eyeWide",.12),
                K(.40,"headDrop",.26,"lean",.12,"earPerk",.8,"headTilt",.04),
                K(.55,"headDrop",.20,"headTilt",-.03), K(.70,"headDrop",.26,"headTilt",.03),
                K(.85,"headDrop",.10,"earPerk",.5), K(1)),
            V(3,"scratch",1.7,false,
                K(0), K(.15,"headTilt",.14,"crouch",.14,"earDroop",.6,"armRaise",.2),
                K(.35,"headTilt",.18,"crouch",.16,"armRaise",.55,"squash",.04),
                K(.45,"headTilt",.15,"armRaise",.35), K(.55,"headTilt",.18,"armRaise",.55),
                K(.65,"headTilt",.15,"armRaise",.35), K(.80,"headTilt",.08,"crouch",.08,"earPerk",.3), K(1)),
            V(4,"groom",2.2,false,
                K(0), K(.18,"headDrop",.20,"armTuck",.5,"grip",.4,"crouch",.10),
                K(.40,"headDrop",.26,"armTuck",.6,"grip",.6,"headTilt",.06),
                K(.55,"headDrop",.22,"headTilt",-.05), K(.70,"headDrop",.26,"headTilt",.05),
                K(.85,"headDrop",.12,"armTuck",.3,"earPerk",.3), K(1)),
            V(5,"ponder",1.9,false,
                K(0), K(.22,"headTilt",.24,"earPerk",1.0,"eyeWide",.24,"lean",.06),
                K(.50,"headTilt",.22,"earPerk",1.0,"eyeWide",.22),
                K(.66,"headTilt",-.10,"earPerk",.9,"eyeWide",.20), K(.85,"headTilt",.04,"earPerk",.5,"eyeWide",.08), K(1)),
            V(6,"lookUp",2.0,false,
                K(0), K(.25,"headDrop",-.12,"eyeWide",.26,"earPerk",.8,"chestUp",.06),
                K(.55,"headDrop",-.14,"eyeWide",.28,"earPerk",.9), K(.78,"headDrop",-.06,"eyeWide",.14,"earPerk",.5), K(1)),
            V(7,"wiggle",1.1,false,
                K(0), K(.15,"lean",.10,"earPerk",.8,"chestUp",.06),
                K(.30,"lean",-.10,"earPerk",.9), K(.45,"lean",.10),
                K(.60,"lean",-.09), K(.75,"lean",.06,"chestUp",.04), K(1)),
            V(8,"shakeOff",1.0,false,
                K(0), K(.12,"crouch",.10,"earDroop",.5),
                K(.24,"lean",.12,"squash",.10,"earDroop",.8,"headTilt",.08),
                K(.36,"lean",-.12,"squash",.12,"headTilt",-.08),
                K(.48,"lean",.12,"squash",.10,"headTilt",.08),
                K(.60,"lean",-.10,"squash",.08,"headTilt",-.06), K(.78,"squash",.03,"earPerk",.4), K(1)),
            V(9,"shiver",0.5,true,
                K(0,"crouch",.16,"armTuck",.6,"earDroop",.7,"squash",.03),
                K(.25,"crouch",.18,"armTuck",.62,"squash",.05,"lean",.03,"headTilt",.03),
                K(.50,"crouch",.16,"armTuck",.6,"squash",.03,"lean",-.03,"headTilt",-.03),
                K(.75,"crouch",.18,"armTuck",.62,"squash",.05,"lean",.03,"headTilt",.03),
                K(1,"crouch",.16,"armTuck",.6,"earDroop",.7,"squash",.03)),
            V(10,"pant",0.7,true,
                K(0,"headDrop",.06,"chestUp",.02,"crouch",.06),
                K(.30,"headDrop",.10,"chestUp",.12,"crouch",.04,"eyeWide",.06),
                K(.60,"headDrop",.06,"chestUp",.02,"crouch",.06),
                K(1,"headDrop",.06,"chestUp",.02,"crouch",.06)),
            V(11,"sneeze",1.0,false,
                K(0), K(.30,"headDrop",-.10,"eyeWide",.24,"chestUp",.10,"earPerk",.5),
                K(.42,"headDrop",-.12,"eyeWide",.28,"chestUp",.12),
                K(.52,"headDrop",.24,"lean",.16,"squash",.12,"xeyes",1.0),
                K(.70,"headDrop",.10,"lean",.04,"squash",.04), K(1)),
            V(12,"joyHop",1.3,false,
                K(0), K(.15,"crouch",.24,"squash",.12,"armTuck",.30,"earPerk",.6),
                K(.32,"hop",1.0,"squash",-.08,"armRaise",.7,"chestUp",.12,"earPerk",1.0,"heart",1.0,"eyeWide",.2),
                K(.50,"hop",.5,"armRaise",.5,"earPerk",1.0,"heart",1.0),
                K(.62,"crouch",.18,"squash",.10,"earPerk",.8),
                K(.75,"hop",.8,"squash",-.05,"armRaise",.6,"earPerk",1.0,"heart",1.0,"chestUp",.10),
                K(.90,"crouch",.10,"squash",.05), K(1)),
            V(13,"nuzzle",1.8,false,
                K(0), K(.22,"lean",.18,"headTilt",.14,"earPerk",.6,"chestUp",.05),
                K(.45,"lean",.22,"headTilt",.16,"armTuck",.4,"heart",1.0,"earPerk",.5),
                K(.62,"lean",.18,"headTilt",-.08,"heart",1.0),
                K(.80,"lean",.10,"headTilt",.06,"earPerk",.4), K(1)),
            V(14,"sulk",2.0,false,
                K(0), K(.25,"crouch",.22,"headDrop",.24,"earDroop",.9,"sad",.8,"armTuck",.4),
                K(.60,"crouch",.24,"headDrop",.28,"earDroop",1.0,"sad",.9,"lean",-.06),
                K(.82,"crouch",.18,"headDrop",.18,"earDroop",.8,"sad",.6), K(1)),
            V(15,"content",3.0,true,
                K(0,"crouch",.12,"earPerk",.2,"chestUp",.03,"headTilt",.04),
                K(.5,"crouch",.14,"earPerk",.25,"chestUp",.05,"headTilt",-.03),
                K(1,"crouch",.12,"earPerk",.2,"chestUp",.03,"headTilt",.04)),
            V(16,"surprise",1.0,false,
                K(0), K(.12,"hop",.5,"eyeWide",.3,"earPerk",1.0,"chestUp",.12,"squash",-.06,"headDrop",-.06),
                K(.30,"eyeWide",.28,"earPerk",1.0,"crouch",.06),
                K(.55,"eyeWide",.16,"earPerk",.7,"crouch",.10), K(1)),
            V(17,"fearCower",1.6,false,
                K(0), K(.20,"crouch",.32,"headDrop",.24,"earDroop",1.0,"armTuck",.8,"lean",-.18,"sad",.7,"squash",.08),
                K(.60,"crouch",.36,"headDrop",.28,"earDroop",1.0,"armTuck",.85,"lean",-.14,"sad",.8),
                K(.85,"crouch",.24,"headDrop",.16,"earDroop",.8,"sad",.5), K(1)),
            V(18,"angerPuff",1.4,false,
                K(0), K(.20,"chestUp",.14,"squash",.14,"earPerk",.9,"lean",.10,"eyeWide",.16),
                K(.45,"chestUp",.13,"squash",.12,"lean",.16,"headDrop",.06),
                K(.65,"chestUp",.10,"lean",.08,"earPerk",.8), K(1)),
            V(19,"playBow",1.4,false,
                K(0), K(.22,"crouch",.30,"headDrop",.22,"chestUp",-.04,"earPerk",1.0,"armRaise",.2),
                K(.50,"crouch",.28,"headDrop",.20,"earPerk",1.0),
                K(.70,"hop",.4,"crouch",.10,"earPerk",1.0,"chestUp",.08), K(1)),
            V(20,"greetOther",1.2,false,
                K(0), K(.20,"lean",.12,"earPerk",1.0,"chestUp",.08,"hop",.3),
                K(.45,"lean",.16,"earPerk",1.0,"headTilt",.10), K(.70,"lean",.08,"earPerk",.7), K(1)),
            V(21,"sniffOther",1.5,false,
                K(0), K(.25,"lean",.18,"headDrop",.16,"earPerk",.8,"eyeWide",.12),
                K(.50,"lean",.22,"headDrop",.20,"headTilt",.05), K(.70,"lean",.16,"headDrop",.12,"earPerk",.6), K(1)),
            V(22,"huddle",2.6,true,
                K(0,"crouch",.28,"armTuck",.7,"headDrop",.16,"earDroop",.5),
                K(.5,"crouch",.30,"armTuck",.72,"headDrop",.18,"earDroop",.5,"headTilt",.03),
                K(1,"crouch",.28,"armTuck",.7,"headDrop",.16,"earDroop",.5)),
            V(23,"limp",0.9,true,
                K(0,"lean",.08,"crouch",.10,"headDrop",.06,"sad",.2),
                K(.25,"lean",.14,"crouch",.18,"headDrop",.10,"squash",.04),
                K(.55,"lean",.06,"crouch",.08), K(.8,"lean",.12,"crouch",.16,"headDrop",.08),
                K(1,"lean",.08,"crouch",.10,"headDrop",.06,"sad",.2)),
            V(24,"lickWound",2.0,false,
                K(0), K(.22,"crouch",.24,"headDrop",.30,"armTuck",.5,"grip",.3,"headTilt",.10),
                K(.50,"crouch",.26,"headDrop",.32,"headTilt",-.06),
                K(.70,"crouch",.24,"headDrop",.30,"headTilt",.08),
                K(.88,"crouch",.16,"headDrop",.16,"sad",.3), K(1)),
            V(25,"stagger",1.2,true,
                K(0,"lean",.10,"crouch",.10,"headDrop",.08),
                K(.3,"lean",-.16,"squash",.06,"headTilt",-.10,"crouch",.14),
                K(.6,"lean",.16,"squash",.06,"headTilt",.10,"crouch",.10),
                K(1,"lean",.10,"crouch",.10,"headDrop",.08)),
            V(26,"collapse",1.6,false,
                K(0), K(.25,"crouch",.30,"lean",.10,"headDrop",.20,"sad",.6),
                K(.55,"crouch",.50,"lean",-.14,"headDrop",.36,"squash",.14,"sad",.9,"earDroop",1.0),
                K(.80,"crouch",.58,"headDrop",.42,"squash",.14,"earDroop",1.0), K(1,"crouch",.58,"headDrop",.42,"squash",.14,"earDroop",1.0)),
            V(27,"recover",1.8,false,
                K(0,"crouch",.5,"headDrop",.36,"squash",.1,"earDroop",.8,"sad",.5),
                K(.35,"crouch",.34,"headDrop",.22,"earDroop",.6,"sad",.3),
                K(.65,"crouch",.18,"headDrop",.10,"earPerk",.3), K(1)),
            V(28,"queasy",2.4,true,
                K(0,"crouch",.18,"headDrop",.16,"sad",.4,"squash",.04),
                K(.4,"crouch",.22,"headDrop",.20,"sad",.5,"squash",.08,"lean",.05),
                K(.7,"crouch",.18,"headDrop",.14,"sad",.4,"lean",-.04),
                K(1,"crouch",.18,"headDrop",.16,"sad",.4,"squash",.04)),
            V(29,"feverShiver",0.8,true,
                K(0,"crouch",.20,"armTuck",.6,"headDrop",.12,"sad",.5,"earDroop",.8),
                K(.3,"crouch",.22,"armTuck",.62,"squash",.05,"lean",.04,"sad",.5),
                K(.6,"crouch",.20,"armTuck",.6,"squash",.03,"lean",-.04,"sad",.5),
                K(1,"crouch",.20,"armTuck",.6,"headDrop",.12,"sad",.5,"earDroop",.8)),
            V(30,"lieStill",3.0,true,
                K(0,"crouch",.58,"headDrop",.42,"earDroop",1.0,"armTuck",.8,"squash",.14,"sad",.6),
                K(.5,"crouch",.58,"headDrop",.42,"earDroop",1.0,"armTuck",.8,"squash",.15,"sad",.6),
                K(1,"crouch",.58,"headDrop",.42,"earDroop",1.0,"armTuck",.8,"squash",.14,"sad",.6)),
            V(31,"jump",1.15,false,
                K(0), K(.18,"crouch",.32,"squash",.14,"armTuck",.5,"headDrop",.1),
                K(.34,"hop",1.05,"squash",-.09,"armRaise",.85,"chestUp",.10,"eyeWide",.2),
                K(.55,"hop",1.25,"armRaise",.55,"eyeWide",.25), K(.76,"hop",.45,"armRaise",.9,"eyeWide",.30),
                K(.90,"squash",.16,"crouch",.22,"armTuck",.30), K(1)),
            V(32,"sit",2.6,true,
                K(0,"crouch",.46,"headDrop",.08,"armTuck",.30,"chestUp",-.04),
                K(.5,"crouch",.48,"headDrop",.10,"armTuck",.32,"chestUp",-.04,"headTilt",.05),
                K(1,"crouch",.46,"headDrop",.08,"armTuck",.30,"chestUp",-.04)),
            V(33,"run",0.62,true,
                K(0,"lean",.15,"hop",.04,"squash",.02,"earPerk",.6),
                K(.30,"lean",.16,"hop",.22,"squash",-.04,"earPerk",.6),
                K(.55,"lean",.15,"hop",.05,"squash",.05,"earPerk",.6),
                K(.80,"lean",.16,"hop",.20,"squash",-.03,"earPerk",.6),
                K(1,"lean",.15,"hop",.04,"squash",.02,"earPerk",.6)),
            V(34,"grab",1.45,false,
                K(0), K(.28,"lean",.20,"armRaise",.75,"eyeWide",.20,"headDrop",.08),
                K(.52,"lean",.12,"grip",1.0,"armRaise",.45),
                K(.80,"grip",1.0,"armTuck",.65,"chestUp",.08,"headTilt",.08), K(1)),
            V(35,"play",1.3,false,
                K(0), K(.18,"armRaise",.55,"earPerk",.7),
                K(.32,"armRaise",1.0,"hop",.10,"earPerk",.9),
                K(.60,"armRaise",.7,"toss",1.0,"eyeWide",.30,"chestUp",.08),
                K(.86,"armRaise",.95,"toss",.15,"hop",.12), K(1)),
            V(36,"love",2.8,true,
                K(0,"grip",.9,"armTuck",.72,"chestUp",.06,"headTilt",.12,"heart",1.0,"earPerk",.4),
                K(.5,"grip",.9,"armTuck",.75,"chestUp",.08,"headTilt",-.06,"heart",1.0,"earPerk",.4,"hop",.03),
                K(1,"grip",.9,"armTuck",.72,"chestUp",.06,"headTilt",.12,"heart",1.0,"earPerk",.4)),
            V(37,"pat",1.4,true,
                K(0,"lean",.10,"headTilt",.20,"earDroop",.28,"crouch",.06,"chestUp",.04,"heart",1.0),
                K(.5,"lean",.15,"headTilt",.30,"earDroop",.40,"crouch",.09,"chestUp",.07,"squash",.03,"heart",1.0),
                K(1,"lean",.10,"headTilt",.20,"earDroop",.28,"crouch",.06,"chestUp",.04,"heart",1.0)),
            V(38,"attack",1.25,false,
                K(0), K(.22,"lean",-.14,"armRaise",.95,"eyeWide",.25,"earPerk",.8),
                K(.38,"lean",.30,"armRaise",.2,"proj",.02,"squash",.05),
                K(.72,"lean",.10,"proj",.75), K(.90,"proj",1.0,"lean",.02), K(1)),
            V(39,"hurt",1.35,false,
                K(0), K(.15,"lean",-.26,"squash",.18,"sad",1.0,"xeyes",1.0,"earDroop",1.0,"crouch",.20),
                K(.55,"lean",-.10,"squash",.10,"sad",1.0,"xeyes",1.0,"crouch",.30,"headDrop",.20),
                K(.80,"sad",.65,"crouch",.18,"headDrop",.12,"earDroop",.6), K(1))
        };
    }
}
