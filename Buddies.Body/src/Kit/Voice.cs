/*
 * Derives a stable voice for one seed and picks the sound each animation clip makes.
 * VoiceIdentity.Of hashes the seed, draws five values from a small generator, and mixes them with
 * body traits and tuning values read from a VoiceTune by VoiceSchema ids. VoiceMap.Register must
 * run first: it builds the choice list and the group and clip tables, and stores the tuning-slot
 * ids that its two callbacks return. Resolve and LevelOf later read those slots from a VoiceTune
 * to choose a sound index, onset, priority and loudness. Before Register runs, the group index is
 * empty, so every clip resolves to Group -1.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Body.Kit
{
    /// The player's stable voice: a tone kind, a pitch, a natural range, a pace, a
    /// brightness, a little vibrato and a trill. Each is derived from the seed, shaped by
    /// the body's size, pace, life stage, material and manner of speech.
    public sealed class VoiceIdentity
    {
        /// The label it shows in the Voice panel's header.
        public string Label = "";
        public Tone Tone;
        public float F0;          // Hz: where the voice sits
        public float Range;       // accent reach, turns
        public float Rate;        // syllables a second
        public float Bright;      // 0 soft .. 1 bright
        public float Vib;         // 0..1 its vibrato depth
        public float Roll;        // trill depth
        /// <summary>
        /// Always eight entries, each 0..15; both the Of path and the second constructor fill this
        /// array rather than leave it null.
        /// </summary>
        public int[] Accent = new int[8];   // 8 contour notes read off the seed
        public uint Seed;         // the mixed hash the identity is keyed by

        /// <summary>
        /// The salt is hashed ahead of the seed, so changing it changes the hash, draws and Seed of
        /// every identity, even for the same seed string.
        /// </summary>
        public const string Salt = "voice-v1";

        /// FNV-1a of "voice-v1:"+seed, mixed, then five xorshift draws. A zero hash
        /// is replaced by a non-zero fallback so the generator never starts at zero.
        public static VoiceIdentity Of(string seed, double stature, double girth, double tempo, string materiality, string register, double lifeF, VoiceTune T)
        {
            // A null tune falls back to defaults and a null seed to an empty string, so the
            // hashing, Label and AccentOf below never see null.
            T = T ?? VoiceTune.Defaults();
            seed = seed ?? "";
            uint h = 2166136261u;
            h = Fnv(h, Salt); h = Fnv(h, ":"); h = Fnv(h, seed);
            h = Fmix(h);
            if (h == 0u) h = 0x6D2B79F5u;   // zero never seeds the generator
            // The generator state is a copy of the hash, so h stays as the stored Seed while s
            // advances with each draw.
            uint s = h;
            // The draw order fixes which seeded value drives which trait: r1 sets pitch, r2 range,
            // r3 rate, r4 brightness and r5 vibrato. Reordering these draws changes every existing
            // voice.
            float r1 = U(ref s), r2 = U(ref s), r3 = U(ref s), r4 = U(ref s), r5 = U(ref s);

            // Non-positive or NaN traits (NaN > 0 is false) count as 1, the neutral size, girth
            // and pace.
            double size = stature > 0d ? stature : 1d;
            double wide = girth > 0d ? girth : 1d;
            double pace = tempo > 0d ? tempo : 1d;
            // Example: stature 1 and girth 1 give (1 - 0.7) / 0.85 ≈ 0.35; stature 1.5 and girth 1
            // give 0.8 / 0.85 ≈ 0.94. Anything past the ends is held at 0..1.
            float bigness = (float)Clamp((size * Math.Pow(wide, 0.7) - 0.7) / 0.85, 0d, 1d);
            // f0 is an offset in semitones. Size moves it about bigness 0.5, and the seed adds up
            // to ±ID_F0SEED, because r1 * 2 - 1 lies in [-1, 1).
            double f0 = T.V[VoiceSchema.ID_F0SIZE] * (bigness - 0.5) + T.V[VoiceSchema.ID_F0SEED] * (r1 * 2f - 1f);
            double range = T.V[VoiceSchema.ID_RANGE] + T.V[VoiceSchema.ID_RANGESEED] * (r2 * 2f - 1f);
            // Tempo shifts the rate only when it differs from 1; at pace 1 the tempo term is zero.
            double rate = T.V[VoiceSchema.ID_RATE] + T.V[VoiceSchema.ID_RATESEED] * (r3 * 2f - 1f)
                        + T.V[VoiceSchema.ID_RATETEMPO] * (pace - 1d);
            double bright = T.V[VoiceSchema.ID_BRIGHT] + T.V[VoiceSchema.ID_BRIGHTSEED] * (r4 * 2f - 1f);
            double vib = T.V[VoiceSchema.ID_VIB] + T.V[VoiceSchema.ID_VIBSEED] * (r5 * 2f - 1f);
            // Trill stays 0 unless the BRUTAL register sets it below.
            float trill = 0f;

            // A NaN life fraction skips the life-stage shaping entirely.
            if (!double.IsNaN(lifeF))
            {
                // young ramps from 1 at lifeF 0 down to 0 at 0.25, and old ramps from 0 at 0.75 up
                // to 1 at 1.0. Example: lifeF 0.9 gives old = 0.6, so the rate is scaled by 1 +
                // (OLDRATE - 1) * 0.6.
                double young = Clamp((0.25 - lifeF) / 0.25, 0d, 1d);
                double old = Clamp((lifeF - 0.75) / 0.25, 0d, 1d);
                f0 += T.V[VoiceSchema.ID_YOUNG] * young + T.V[VoiceSchema.ID_OLD] * old;
                rate *= 1d + (T.V[VoiceSchema.ID_OLDRATE] - 1d) * old;
            }
            // Any other register, including null, leaves the traits unchanged.
            switch (register)
            {
                case "BRUTAL": f0 += T.V[VoiceSchema.ID_BRUTAL]; trill = T.F(VoiceSchema.ID_BRUTALTRILL); break;
                case "ARCHAIC": rate *= T.V[VoiceSchema.ID_ARCHAIC]; break;
                case "CLINICAL": bright += T.V[VoiceSchema.ID_CLINICAL]; break;
                case "DETACHED": range *= T.V[VoiceSchema.ID_DETACHED]; break;
            }

            // Example: f0 = 12 doubles the ID_F0 base and f0 = -12 halves it.
            double hz = T.V[VoiceSchema.ID_F0] * Math.Pow(2.0, f0 / 12.0);   // semitones about the midpoint
            // Math.Max keeps the upper bound at or above the lower one, so the clamp still holds
            // if the tune's maximum sits below its minimum. A NaN result lands on the minimum.
            hz = Clamp(hz, T.V[VoiceSchema.ID_F0MIN], Math.Max(T.V[VoiceSchema.ID_F0MIN], T.V[VoiceSchema.ID_F0MAX]));

            // Label keeps at most the first 12 characters of the seed. Every other trait except
            // the trill is clamped to a fixed range here, so tune values cannot push them outside
            // it.
            return new VoiceIdentity
            {
                Label = seed.Length > 12 ? seed.Substring(0, 12) : seed,
                F0 = (float)hz,
                Range = (float)Clamp(range, 0.1, 4d),
                Rate = (float)Clamp(rate, 1d, 15d),
                Bright = (float)Clamp(bright, 0d, 1d),
                Vib = (float)Clamp(vib, 0d, 1d),
                Roll = trill,
                Tone = ToneOfMaterial(materiality, T),
                Seed = h,
                Accent = AccentOf(seed),
            };
        }

        public static Tone ToneOfMaterial(string materiality, VoiceTune T)
        {
            // Any bucket other than the four named ones reads the metal slot.
            string b = WarDressRecipe.Bucket(materiality);
            int id = b == "crystalline" ? VoiceSchema.ID_TONE_CRYS
                   : b == "organic" ? VoiceSchema.ID_TONE_ORG
                   : b == "plasma" ? VoiceSchema.ID_TONE_PLASMA
                   : b == "ceramic" ? VoiceSchema.ID_TONE_CER : VoiceSchema.ID_TONE_METAL;
            // The slot's integer picks the tone: 1, 2 and 3 map to named tones, and 0 or any other
            // value gives Coo.
            switch (T.Int(id))
            {
                case 3: return Tone.Squeak;
                case 2: return Tone.Bloop;
                case 1: return Tone.Blip;
                default: return Tone.Coo;
            }
        }

        /// The seed's characters made a shape: eight numbers, one per slot, each 0..15,
        /// read as hex digits from every eighth character (0 where the seed runs out
        /// or the character is no hex digit).
        public static int[] AccentOf(string seed)
        {
            // The seed is lowercased first, so 'A'..'F' read the same as 'a'..'f'.
            var r = new int[8];
            var s = (seed ?? "").ToLowerInvariant();
            for (int i = 0; i < r.Length; i++)
            {
                // Slots read characters 0, 8, 16 … 56. Example: a seed starting "a3" gives slot 0
                // the value 10; a seed shorter than 9 characters leaves slots 1..7 at 0.
                int at = i * 8;
                char c = at < s.Length ? s[at] : '0';
                r[i] = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? 10 + (c - 'a') : 0;
            }
            return r;
        }

        // FNV-1a over the string's characters, then a MurmurHash3 finalizer so seeds that differ
        // only in their last characters still differ in their low bits.
        static uint Fnv(uint h, string s) { foreach (char c in s) { h ^= c; h *= 16777619u; } return h; }
        static uint Fmix(uint h)
        {
            h ^= h >> 16; h *= 0x85EBCA6Bu;
            h ^= h >> 13; h *= 0xC2B2AE35u;
            h ^= h >> 16; return h;
        }
        static float U(ref uint s) { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return (s >> 8) * (1f / (1u << 24)); }
        /// <summary>
        /// NaN maps to the lower bound, so a NaN trait still ends up in range instead of spreading.
        /// </summary>
        static double Clamp(double x, double lo, double hi) { return double.IsNaN(x) || x < lo ? lo : x > hi ? hi : x; }

        public VoiceIdentity() { }
        public VoiceIdentity(string label, Tone tone, float f0, float range, float rate,
            float bright, float vib, int[] accent, uint seed)
        {
            Label = label; Tone = tone; F0 = f0; Range = range; Rate = rate;
            Bright = bright; Vib = vib;
            // At most eight entries are copied into the existing array; a shorter or null accent
            // leaves the remaining slots at 0. This constructor sets no Roll, so it stays 0.
            if (accent != null) System.Array.Copy(accent, Accent, System.Math.Min(8, accent.Length));
            Seed = seed;
        }
    }

    /// The mapping tables: which sound each moment of the body makes, and how loud.
    /// Every slot defaults to "auto".
    ///
    /// A moment maps to a sound in this order: a sound chosen on the group's slot, then
    /// a one-off clip entry (named in full), then the clip's own last name part when it
    /// names a sound, then the group's fallback. Silent plays none. Onsets are read off
    /// the clip's own data (the first voice event, else the first step the mouth opens).
    public static class VoiceMap
    {
        /// <summary>
        /// Their positions in Choices matter: Resolve treats index 0 as auto and index 1 as silent.
        /// </summary>
        public const string AUTO = "auto", SILENT = "silent";
        /// The slot choice list: auto, silent, then the sound library.
        public static string[] Choices;
        /// <summary>
        /// Pairs of group name and fallback sound. The pair order sets each group's index and the
        /// order its slots are registered; an empty fallback means no sound unless a clip entry or
        /// the clip's slug supplies one.
        /// </summary>
        public static readonly string[] GROUPS = {
            "vale.noticed", "coo", "vale.finger.happy", "", "vale.finger.wary", "", "vale.pet", "purr",
            "vale.pet.end", "sigh", "vale.pet.refused", "hmph", "vale.praised", "yay", "vale.lift.happy", "whee",
            "vale.lift.scared", "eep", "vale.setdown", "", "vale.offer", "hmm", "vale.fed", "coo",
            "vale.gift", "yay", "vale.heard", "hmm", "vale.talk", "babble", "vale.sleep.enter", "yawn",
            "vale.sleep.wake", "yawn", "vale.pain", "ow", "vale.startle", "eep", "vale.hungry", "sigh",
            "vale.home", "sigh", "vale.landmark", "ooh", "vale.play.laugh", "laugh", "vale.meet", "coo",
            "vale.meet.shy", "coo", "vale.lesson.watch", "", "vale.lesson.good", "aha", "vale.lesson.bad", "hmph",
            "vale.build.carry", "", "vale.build.cheer", "cheer", "vale.ended", "sigh", "vale.reborn", "coo",
            "vale.v.stretch", "sigh", "vale.v.yawn", "yawn", "vale.v.sniff", "", "vale.v.scratch", "",
            "vale.v.groom", "", "vale.v.ponder", "hmm", "vale.v.lookUp", "hmm", "vale.v.wiggle", "giggle",
            "vale.v.shakeOff", "", "vale.v.shiver", "", "vale.v.pant", "", "vale.v.sneeze", "sneeze",
            "vale.v.joyHop", "yay", "vale.v.nuzzle", "coo", "vale.v.sulk", "hmph", "vale.v.content", "sigh",
            "vale.v.surprise", "ooh", "vale.v.fearCower", "whimper", "vale.v.angerPuff", "grr", "vale.v.playBow", "giggle",
            "vale.v.greetOther", "yay", "vale.v.sniffOther", "", "vale.v.huddle", "whimper", "vale.v.limp", "whimper",
            "vale.v.lickWound", "", "vale.v.stagger", "hmph", "vale.v.collapse", "ow", "vale.v.recover", "sigh",
            "vale.v.queasy", "hmph", "vale.v.feverShiver", "whimper", "vale.v.lieStill", "", "vale.v.jump", "whee",
            "vale.v.sit", "", "vale.v.run", "", "vale.v.grab", "", "vale.v.play", "giggle",
            "vale.v.love", "coo", "vale.v.pat", "purr", "vale.v.attack", "haa", "vale.v.hurt", "ow",
            "vale.touch.smile", "", "vale.touch.purse", "", "vale.touch.browflick", "", "vale.touch.glance", "",
            "vale.touch.slowblink", "", "vale.touch.hum", "hum", "vale.touch.sigh", "sigh", "vale.touch.lick", "",
            "vale.touch.scrunch", "", "vale.touch.puff", "hmph", "vale.touch.blep", "", "vale.touch.yawnlet", "yawn",
            "vale.touch.sneeze", "sneeze", "vale.touch.hiccup", "hiccup", "vale.touch.lookcam", "coo", "vale.idle.body", "",
            "fight.intro", "haa", "fight.stance.touch", "", "fight.windup", "hnng", "fight.shout", "haa",
            "fight.after.hit", "", "fight.after.crit", "yes", "fight.after.weak", "ooh", "fight.after.resist", "hmph",
            "fight.after.immune", "hmm", "fight.after.miss", "hmph", "fight.hurt.light", "ow", "fight.hurt.heavy", "ow",
            "fight.hurt.crit", "cryout", "fight.hurt.weak", "cryout", "fight.hurt.resist", "", "fight.hurt.immune", "",
            "fight.hurt.guarded", "hnng", "fight.dodge.after", "phew", "fight.status.burn", "ow", "fight.status.freeze", "whimper",
            "fight.status.poison", "hmph", "fight.status.stun", "hmm", "fight.status.shock", "eep", "fight.status.jam", "hmm",
            "fight.status.phase", "ooh", "fight.status.off", "phew", "fight.lowhp", "uhoh", "fight.noenergy", "uhoh",
            "fight.ko.fall", "ko", "fight.recover", "hnng", "fight.round.won", "cheer", "fight.round.lost", "sigh",
            "fight.match.won", "win", "fight.match.lost", "cry", "fight.rival.gloat", "laugh", "fight.rival.sulk", "hmph",
            "card.wake", "yawn", "scan.awaken", "coo", "play.ask", "coo", "play.pounce", "",
            "play.sidestep", "", "play.bellyup", "", "play.standup", "", "play.swat", "",
            "play.wrestle", "", "play.flop", "", "play.tumble", "", "play.groom", "",
            "play.run", "", "play.tagged", "", "play.part", "coo", "play.no", "",
            "play.show", "", "play.dodge", "", "play.guard", "", "wilds.dig", "",
            "wilds.bury", "", "wilds.fake", "", "wilds.huh", "", "wilds.stalk", "",
            "wilds.watch", "", "wilds.hold", "", "wilds.splash", "", "wilds.shake", "",
            "wilds.shakeplant", "", "wilds.give", "", "wilds.huddle", "", "wilds.bask", "",
            "wilds.shelter", "", "wilds.dance", "", "wilds.catch", "", "wilds.breeze", "",
            "hearth.setin", "", "hearth.fumble", "", "hearth.makebed", "", "hearth.arrange", "",
            "hearth.admire", "", "hearth.stretch", "", "hearth.practice", "", "hearth.warm", "",
            "hearth.tend", "", "hearth.gifthome", "", "craft.make", "", "craft.teach", "",
            "craft.tinker", "", "craft.study", "", "craft.survey", "", "craft.water", "",
            "craft.weed", "", "craft.harvest", "", "craft.sit", "", "craft.seated", "",
            "craft.slide", "", "craft.swing", "", "craft.push", "", "craft.fly", "",
            "craft.look", "", "craft.hunt", "", "craft.climb", "", "craft.wade", "",
            "craft.give", "", "craft.invent", ""
        };
        /// A one-off clip's line, by name in full (the group's name plus the clip's slug).
        public static readonly string[] CLIPS = {
            "vale.noticed.tilt", "hmm", "vale.noticed.wave", "yay", "vale.pet.melt", "purr", "vale.pet.wiggle", "giggle",
            "vale.pet.end.nuzzle", "coo", "vale.pet.end.shake", "", "vale.pet.refused.dodge", "hmph", "vale.praised.proud", "yay",
            "vale.praised.bashful", "coo", "vale.praised.victory", "cheer", "vale.praised.spin", "whee", "vale.lift.happy.kick", "giggle",
            "vale.lift.happy.wee", "whee", "vale.lift.happy.armsup", "yay", "vale.lift.scared.cling", "whimper", "vale.lift.scared.frozen", "whimper",
            "vale.setdown.oof", "hmph", "vale.setdown.settle", "sigh", "vale.offer.lick", "", "vale.offer.plead", "whimper",
            "vale.fed.chew", "mumble", "vale.fed.yum", "coo", "vale.fed.pat", "sigh", "vale.fed.savour", "hum",
            "vale.gift.hug", "yay", "vale.gift.hop", "cheer", "vale.gift.turn", "ooh", "vale.heard.huh", "hmm",
            "vale.heard.perk", "aha", "vale.talk.chatter", "babble", "vale.talk.ask", "ask", "vale.talk.excited", "excited",
            "vale.talk.muse", "muse", "vale.sleep.enter.nod", "", "vale.sleep.enter.sway", "", "vale.sleep.wake.flutter", "",
            "vale.sleep.wake.stretch", "yawn", "vale.sleep.wake.bleary", "hmm", "vale.pain.wince", "ow", "vale.pain.flinch", "cryout",
            "vale.hungry.rub", "mumble", "vale.hungry.lick", "", "vale.home.nestle", "coo", "vale.landmark.gasp", "ooh",
            "vale.landmark.peer", "hmm", "vale.play.laugh.belly", "laugh", "vale.play.laugh.tears", "laugh", "vale.meet.wave", "yay",
            "vale.meet.flash", "aha", "vale.meet.shy.peek", "hmm", "vale.lesson.good.nod", "hmm", "vale.lesson.good.clap", "yay",
            "vale.lesson.bad.bleh", "hmph", "vale.lesson.bad.scrunch", "hmph", "vale.lesson.bad.gag", "hmph", "vale.build.carry.strain", "hnng",
            "vale.build.cheer.pump", "yes", "vale.build.cheer.dance", "cheer", "vale.reborn.wonder", "ooh", "vale.v.stretch.mmh", "hmm",
            "vale.v.stretch.yawn", "yawn", "vale.v.content.blink", "", "vale.v.content.dream", "", "vale.v.content.sigh", "sigh",
            "vale.v.surprise.O", "ooh", "vale.v.surprise.eep", "eep", "vale.v.angerPuff.huff", "hmph", "vale.v.angerPuff.hmph", "hmph",
            "vale.v.nuzzle.bliss", "coo", "vale.v.love.giggly", "giggle", "vale.v.pat.hehe", "giggle", "vale.v.pat.melt", "purr",
            "vale.v.joyHop.squeal", "whee", "vale.v.jump.yay", "yay", "vale.v.jump.proud", "yay", "vale.v.play.grin", "giggle",
            "vale.v.attack.hyah", "haa", "vale.v.attack.hnng", "hnng", "vale.v.hurt.yelp", "ow", "vale.v.hurt.grit", "hnng",
            "vale.touch.hum.whistle", "hum", "vale.touch.sigh.sad", "sigh", "vale.touch.sigh.pff", "hmph", "vale.touch.yawnlet.stifled", "",
            "vale.touch.lookcam.hi", "coo", "fight.intro.roar", "haa", "fight.intro.nod", "hmm", "fight.intro.wave", "yay",
            "fight.intro.knuckles", "hnng", "fight.intro.pump", "yes", "fight.windup.focus", "", "fight.windup.breath", "",
            "fight.shout.hyah", "haa", "fight.after.crit.gleam", "", "fight.after.weak.gasp", "ooh", "fight.after.resist.tsk", "hmph",
            "fight.after.immune.doubletake", "hmm", "fight.after.miss.tch", "hmph", "fight.after.miss.shrug", "", "fight.hurt.light.wince", "ow",
            "fight.hurt.light.yelp", "ow", "fight.hurt.heavy.aah", "cryout", "fight.hurt.heavy.oof", "ow", "fight.hurt.heavy.grit", "hnng",
            "fight.hurt.crit.shock", "cryout", "fight.hurt.crit.stun", "ow", "fight.hurt.weak.reel", "ow", "fight.hurt.resist.dustoff", "hmph",
            "fight.hurt.guarded.hold", "hnng", "fight.dodge.after.smug", "", "fight.dodge.after.glad", "phew", "fight.status.burn.yowch", "ow",
            "fight.status.freeze.dart", "", "fight.status.poison.hunch", "", "fight.status.stun.wobble", "hmm", "fight.status.shock.twitch", "eep",
            "fight.status.jam.huh", "hmm", "fight.status.phase.float", "ooh", "fight.status.off.shake", "", "fight.lowhp.steel", "hnng",
            "fight.noenergy.sheepish", "hmm", "fight.recover.dustoff", "hmph", "fight.recover.rub", "sigh", "fight.round.won.pump", "yes",
            "fight.round.won.flex", "hnng", "fight.round.won.spin", "whee", "fight.round.won.proud", "yay", "fight.round.lost.pout", "hmph",
            "fight.round.lost.stomp", "grr", "fight.round.lost.hang", "sigh", "fight.round.lost.teary", "whimper", "fight.match.won.wave", "yay",
            "fight.match.won.thumbs", "yes", "fight.match.won.bow", "win", "fight.match.lost.sulk", "hmph", "fight.match.lost.hang", "sigh",
            "fight.match.lost.stomp", "grr", "fight.match.lost.sorry", "whimper", "fight.match.lost.goodsport", "sigh", "fight.rival.gloat.smug", "",
            "fight.rival.gloat.cheer", "yes", "fight.rival.sulk.grr", "grr", "fight.rival.sulk.teary", "whimper", "card.wake.wave", "coo",
            "scan.awaken.delight", "yay", "scan.awaken.wonder", "ooh", "scan.awaken.shy", "coo", "play.ask.bounce", "yay",
            "play.pounce.wiggle", "giggle", "play.sidestep.hop", "whee", "play.bellyup.roll", "giggle", "play.bellyup.kick", "laugh",
            "play.standup.rear", "hoo", "play.flop.swoon", "uhoh", "play.tumble.back", "giggle", "play.tumble.spin", "whee",
            "play.tumble.bounce", "giggle", "play.tumble.barrel", "whee", "play.tumble.somersault", "whee", "play.tumble.rock", "giggle",
            "play.tagged.hop", "giggle", "play.tagged.spin", "giggle", "play.part.nuzzle", "coo", "play.part.bounce", "yay",
            "play.part.cheer", "cheer", "play.no.turn", "hmph", "play.dodge.hop", "giggle"
        };
        /// Events that mean "the face goes open here" (the first in the clip wins).
        static readonly string[] VOICE_EVENTS = { "giggle", "laugh", "chuckle", "ouch", "startle", "sigh", "yawn",
            "gasp", "ooh", "oh", "huh", "aha", "eww", "bleh", "hmph", "cheer", "roar", "greet", "proud", "love",
            "savour", "nuzzle", "notice", "open", "wake", "sniff", "gag" };

        /// <summary>
        /// Parallel arrays indexed by group index and filled by Register. They hold the slot ids
        /// returned by the callbacks, not the chosen values, which live in a VoiceTune.
        /// </summary>
        static int[] _gChoice, _gLevel;
        static string[] _gFallback;
        /// <summary>
        /// Maps a group name to its index, with case-sensitive ordinal matching.
        /// </summary>
        static Dictionary<string, int> _gIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Clip id to sound name. An empty value here silences that clip even when its group has a
        /// fallback.
        /// </summary>
        static Dictionary<string, string> _clip = new Dictionary<string, string>(StringComparer.Ordinal);
        /// The group names, in the order they were registered.
        public static readonly System.Collections.Generic.List<string> GroupNames =
            new System.Collections.Generic.List<string>();

        /// Runs once at start-up: the lists and the table, then one choosing and one
        /// level per group.
        internal static void Register(Func<string, string, string[], int, string, int> choice,
            Func<string, string, double, double, double, string, int> fl, List<SoundT> sounds)
        {
            // Library sounds start at index 2, after auto and silent, which is the offset Resolve
            // relies on.
            var choices = new List<string> { AUTO, SILENT };
            foreach (var s in sounds) choices.Add(s.Name);
            Choices = choices.ToArray();
            // GROUPS holds name and fallback pairs, so half its length is the group count.
            int n = GROUPS.Length / 2;
            _gChoice = new int[n]; _gLevel = new int[n]; _gFallback = new string[n];
            for (int i = 0; i < n; i++)
            {
                string name = GROUPS[2 * i];
                GroupNames.Add(name);
                _gIndex[name] = i;
                _gFallback[i] = GROUPS[2 * i + 1];
                // An empty fallback is shown as "silent" only in the help text; the stored
                // fallback stays empty.
                string fb = _gFallback[i].Length == 0 ? SILENT : _gFallback[i];
                // Each group gets a choice slot keyed "m." plus its name, defaulting to index 0
                // (auto).
                _gChoice[i] = choice("m." + name, name, Choices, 0,
                    "which sound this moment makes: auto = by the clip's own name, else '" + fb + "'");
                // The level slot runs 0..3 with a default of 1, so an untouched level leaves
                // loudness unchanged.
                _gLevel[i] = fl("m." + name + ".level", name + ": level (x)", 0, 3, 1, "this moment's loudness");
            }
            // The i + 1 bound stops a trailing unpaired name from being read past the end.
            for (int i = 0; i + 1 < CLIPS.Length; i += 2) _clip[CLIPS[i]] = CLIPS[i + 1];
        }

        /// <summary>
        /// Both lookups return the registered slot id, or -1 for an unknown group or before
        /// Register.
        /// </summary>
        public static int GroupSlider(string group) { int g; return _gIndex.TryGetValue(group, out g) ? _gChoice[g] : -1; }
        public static int GroupLevelSlider(string group) { int g; return _gIndex.TryGetValue(group, out g) ? _gLevel[g] : -1; }

        /// How important a moment is: 4 fight, 3 scan, card and the direct dealings
        /// with the player, 2 everything else, 1 the body's own idle variations,
        /// 0 the small touches and the idle body.
        public static int PriorityOf(string group)
        {
            // Prefix checks run first. "vale.touch." and "vale.idle.body" are tested before
            // "vale.v.", and names that match no prefix fall to the list below or to 2.
            if (group.StartsWith("fight.", StringComparison.Ordinal)) return 4;
            if (group.StartsWith("card.", StringComparison.Ordinal) || group.StartsWith("scan.", StringComparison.Ordinal)) return 3;
            if (group.StartsWith("vale.touch.", StringComparison.Ordinal) || group == "vale.idle.body") return 0;
            if (group.StartsWith("vale.v.", StringComparison.Ordinal)) return 1;
            switch (group)
            {
                case "vale.noticed": case "vale.finger.happy": case "vale.finger.wary": case "vale.pet":
                case "vale.pet.end": case "vale.pet.refused": case "vale.praised": case "vale.lift.happy":
                case "vale.lift.scared": case "vale.setdown": case "vale.offer": case "vale.fed":
                case "vale.gift": case "vale.heard": case "vale.talk": return 3;
            }
            return 2;
        }

        /// A memory's moment for the mouth: which sound, when the face opens, whether it
        /// holds, why it outranks another, which slot to read. Group -1 for a clip that
        /// is no moment at all: the mouth stays shut.
        public struct Entry { public int Sound; public float Onset; public bool Loop; public int Priority;
            public int Group; }

        public static Entry Resolve(ActClip clip, VoiceTune T)
        {
            // Sound -1 and Group -1 mean "no sound, not a moment". The early returns below hand
            // back this default, or a partly filled copy.
            var e = new Entry { Sound = -1, Onset = 0f, Group = -1 };
            if (clip == null || clip.Id == null) return e;
            string id = clip.Id;
            // Only the last dot splits the id: "vale.pet.end.nuzzle" gives the group
            // "vale.pet.end" and the line "nuzzle". An id with no dot, or only a leading one, is
            // read whole as the group, with an empty line.
            int cut = id.LastIndexOf('.');
            string act = cut > 0 ? id.Substring(0, cut) : id, line = cut > 0 ? id.Substring(cut + 1) : "";
            int g;
            // A clip whose group is unknown stays at Group -1, so LevelOf gives it level 1 and the
            // mouth stays shut.
            if (!_gIndex.TryGetValue(act, out g)) return e;
            e.Group = g;
            e.Priority = PriorityOf(act);
            // Priority and Loop are set before the silent check, so a silenced moment still
            // carries its rank and group.
            e.Loop = clip.End == ActEnd.Loop;
            // With no tune the choice counts as 0, the auto path.
            int choice = T != null ? T.Int(_gChoice[g]) : 0;
            // Silent returns the group but keeps Sound at -1.
            if (choice == 1) return e;                               // Silent
            string sound;
            // Only in-range library indices are used; 0 or an out-of-range value falls through to
            // the auto path below. Auto tries the full clip id in the clip table, then the slug
            // when it names a sound, then the group's fallback.
            if (choice >= 2 && choice < Choices.Length) sound = Choices[choice];
            else if (_clip.TryGetValue(id, out sound)) { }
            else sound = VoiceSchema.Sound(line) != null ? line : _gFallback[g];
            // Example: "vale.pet.end.shake" is in the clip table with an empty sound, so on auto
            // it stops here with no sound, even though its group falls back to "sigh".
            if (string.IsNullOrEmpty(sound)) return e;
            e.Sound = VoiceSchema.SoundIndex(sound);
            // The onset is computed only once a sound is chosen.
            e.Onset = OnsetOf(clip);
            return e;
        }

        /// Where the face goes open within the clip, 0..1.
        public static float OnsetOf(ActClip clip)
        {
            // A listed voice event takes precedence over the mouth track, and its time is held to
            // 0..1.
            if (clip.Events != null)
                foreach (var ev in clip.Events)
                    if (Array.IndexOf(VOICE_EVENTS, ev.Name) >= 0) return Clamp01(ev.T);
            // Otherwise each mouth-open track is sampled at 101 points, 0.00 to 1.00 in steps of
            // 0.01. The first point above 0.15 is the onset.
            foreach (var t in clip.Tracks)
                if (t.Ch == A.Open)
                {
                    for (int i = 0; i <= 100; i++)
                    {
                        float at = i / 100f;
                        if (ActClip.SampleTrack(t, at) > 0.15f) return at;
                    }
                }
            // With no matching event and no open mouth, the voice starts at the clip's beginning.
            return 0f;
        }

        static float Clamp01(float x) { return x < 0f ? 0f : x > 1f ? 1f : x; }
        public static float LevelOf(Entry e, VoiceTune T)
        {
            // An unmapped clip or a missing tune plays at level 1; otherwise the group's level
            // slot is read from the tune.
            return e.Group >= 0 && T != null ? T.F(_gLevel[e.Group]) : 1f;
        }
    }
}
