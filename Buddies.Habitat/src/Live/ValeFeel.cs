using Buddies.Scan;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// Each cue pairs a vibration pattern with a sound. Buzz arrays hold one pulse or several
    /// values, and the volumes stay between 0.22 and 0.8.
    /// </summary>
    public static class ValeFeel
    {
        // A TAP ON THE STONE
        public static void Select()
        { Haptics.Buzz(new[] { 9 }); New("vale.select", 0.6f); }

        // A SHORT STOP AT THE CHIP ROW.
        public static void Chip()
        { Haptics.Buzz(new[] { 8 }); Snd("vale.chip", "tap", 0.45f); }

        /// <summary>
        /// A softer pulse than Select or Chip, so hovering feels lighter than choosing.
        /// </summary>
        public static void Focus()
        { Haptics.Buzz(new[] { 6 }); New("vale.focus", 0.45f); }

        // THE PAT: a stroke, and a heart.
        public static void PatStroke()
        { Haptics.Buzz(new[] { 10, 26, 12 }); New("vale.pet", 0.7f); }
        public static void PatHeart()
        { Haptics.Buzz(new[] { 9 }); New("vale.heart", 0.6f); }

        // LIFTED BY THE SCRUFF.
        // fright = the hand moved too fast for comfort.
        public static void Lift(bool fright)
        {
            // Fright uses the same harsh pattern as Refuse, so a rough lift feels like a refusal.
            if (fright) Haptics.Buzz(new[] { 30, 40, 30 });
            else Haptics.Buzz(new[] { 12, 20, 18 });
            if (fright) Snd("vale.lift.fright", "error", 0.55f);
            else Snd("vale.lift", "swish", 0.55f);
        }

        // SET DOWN ON HER OWN GROUND.
        public static void SetDown()
        { Haptics.Buzz(new[] { 22 }); Snd("vale.setdown", "settle", 0.7f); }

        // ONE ACT PER TAP
        public static void Take() { Haptics.Buzz(new[] { 10 }); Snd("vale.take", "click", 0.5f); }
        /// <summary>
        /// Drop pulses a little longer than Take, so the player can tell the two acts apart by
        /// touch.
        /// </summary>
        public static void Drop() { Haptics.Buzz(new[] { 14 }); Snd("vale.drop", "tick", 0.5f); }

        // YOUR GIFT
        public static void Give()
        { Haptics.Buzz(new[] { 10, 24, 12 }); Snd("vale.give", "confirm", 0.6f); }
        public static void EatFromHand()
        { Haptics.Buzz(new[] { 14, 30, 20 }); Snd("vale.eat", "heal", 0.6f); }

        // A PRAISE LANDED
        public static void Praise()
        { Haptics.Buzz(new[] { 12 }); Snd("vale.praise", "confirm", 0.7f); }

        // YOUR VOICE SETTING
        public static void Speak()
        { Haptics.Buzz(new[] { 8 }); Snd("vale.speak", "toggle", 0.5f); }

        public static void Dispense()
        { Haptics.Buzz(new[] { 12 }); Snd("vale.dispense", "coin", 0.55f); }

        /// <summary>
        /// Both states give the same pulse; only the sound tells locking from unlocking.
        /// </summary>
        public static void Lock(bool on)
        {
            Haptics.Buzz(new[] { 14 });
            if (on) Snd("vale.lock", "lock", 0.6f);
            else Snd("vale.unlock", "toggle", 0.6f);
        }

        // REFUSED
        public static void Refuse()
        { Haptics.Buzz(new[] { 30, 40, 30 }); Snd("vale.refuse", "error", 0.5f); }

        // A LANDMARK.
        public static void Landmark()
        { Haptics.Buzz(new[] { 6 }); Snd("vale.landmark", "status", 0.35f); }

        // Quiet, a single faint tick.
        public static void Lesson()
        { Haptics.Buzz(new[] { 5 }); Snd("vale.lesson", "status", 0.22f); }

        // OPEN THE SHEET
        public static void Sheet() => Haptics.Buzz(new[] { 8 });
        // THE SHEET MOVED - THE SOUND RODE THE SHEET.
        public static void SheetMoved(bool open)
        {
            // No haptic here, because Sheet already buzzed when the sheet opened.
            if (open) Snd("vale.sheet", "swish", 0.45f);
            else Snd("vale.sheet.close", "swish", 0.4f);
        }

        /// <summary>
        /// A fast setting gets a stronger pulse than a slow one.
        /// </summary>
        public static void Speed(bool fast)
        { Haptics.Buzz(new[] { fast ? 14 : 8 }); Snd("vale.speed", "toggle", 0.5f); }

        // THE RITE FAILED
        public static void Death()
        { Haptics.Buzz(new[] { 60, 60, 60, 60, 120 }); Snd("vale.death", "error", 0.45f); }
        /// <summary>
        /// The longest and loudest positive cue, set against the five-pulse Death pattern.
        /// </summary>
        public static void Rebirth()
        { Haptics.Buzz(new[] { 18, 30, 18 }); Snd("vale.rebirth", "confirm", 0.8f); }

        // ONE ROW. A WIRING MISTAKE IS A MISSING TOUCH, NEVER A THROWN METHOD.
        static void Snd(string id, string classic, float vol)
        {
            // Any exception from playback is logged by id and type name and then swallowed, so a
            // broken sound never stops the action that asked for it.
            try { Buddies.Scan.Sfx.PlayAs(id, classic, vol, 0f); }
            catch (System.Exception e) { Debug.Log("[VALE] sfx " + id + ": " + e.GetType().Name); }
        }
        static void New(string id, float vol)
        {
            // Ids with no classic fallback go through Play; the same swallow-and-log rule applies.
            try { Buddies.Scan.Sfx.Play(id, vol); }
            catch (System.Exception e) { Debug.Log("[VALE] sfx " + id + ": " + e.GetType().Name); }
        }
    }
}
