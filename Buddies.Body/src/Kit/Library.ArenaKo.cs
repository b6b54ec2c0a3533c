/*
 * Registers the arena reaction groups: the low-health and no-energy faces, four knock-out fall
 * variants and two recovery clips. Every ArenaT track here puts its last key at time 1, so key
 * times read as fractions of the clip length. The Cz helpers let card specs mix CzWave entries
 * into ordinary key arrays. They convert those entries to Vale waves and then hand the spec to the
 * Vale track and event builders.
 */
namespace Buddies.Body.Kit
{
    public static partial class Library
    {
        // The cards are written in the Vale's own shorthand: keys and events in seconds, scaled
        // to the length by CzOne. A card's wave is its own type, read as the Vale's wave.
        static ActTrack CzT(A ch, params object[] spec) { return VzT(ch, CzSpec(spec)); }
        /// <summary>
        /// Works the same as CzT but routes through VzP.
        /// </summary>
        static ActTrack CzP(A ch, params object[] spec) { return VzP(ch, CzSpec(spec)); }
        /// <summary>
        /// Event lists need no conversion and are passed straight to VzEv.
        /// </summary>
        static ActEvent[] CzEv(params object[] nameT) { return VzEv(nameT); }
        /// <summary>
        /// Only packs the five numbers. The conversion to a Vale wave waits until CzSpec walks the
        /// spec.
        /// </summary>
        static CzWave CzW(double t0, double dt, int n, double a, double b)
        { var w = new CzWave(); w.T0 = t0; w.Dt = dt; w.N = n; w.A = a; w.B = b; return w; }

        /// <summary>
        /// Returns a copy of the spec of the same length, with each CzWave replaced in place by the
        /// VzW result. Example: {0, 0, CzW(...), 2, 0} keeps the key pairs around the wave
        /// unchanged.
        /// </summary>
        static object[] CzSpec(object[] spec)
        {
            // Copying keeps the caller's params array unchanged. A shallow copy is enough because
            // elements are only reassigned, never mutated.
            var o = (object[])spec.Clone();
            // Any non-wave element, such as a number or an ease, stays where it is, so the key
            // order is preserved.
            for (int i = 0; i < o.Length; i++)
                if (o[i] is CzWave c) o[i] = VzW(c.T0, c.Dt, c.N, c.A, c.B);
            return o;
        }

        /// <summary>
        /// Running low: "fight.lowhp" when the health bar turns red (she steels herself, sweating,
        /// and squares up), and "fight.noenergy" when a move is asked for with no energy left (a
        /// sheepish look down and a shrug).
        /// </summary>
        static void ArenaLowEnergy()
        {
            // The steel clip never returns to rest. Sweat climbs to 0.9, BrowKnit holds at 0.6,
            // Lids stay at -0.15 and Smile drops from 1 to 0.2 before easing back to 0.4. Only the
            // pose tracks (HeadPitch, Crouch, ChestUp, Sy) settle back to 0 at the end.
            Group("fight.lowhp", new ActClip[]
            {
                ArenaOne("fight.lowhp.steel", 1.4f, 0.08f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0f, 0f, 0.15f, -0.25f, 0.5f, -0.2f, 1f, -0.15f),
                    ArenaT(A.LidTilt, 0f, 0f, 0.15f, 0.35f, 1f, 0.25f),
                    ArenaT(A.BrowIn, 0f, 0f, 0.15f, -0.5f, 1f, -0.3f),
                    ArenaT(A.BrowKnit, 0f, 0f, 0.15f, 0.8f, 1f, 0.6f),
                    ArenaT(A.Grit, 0f, 0f, 0.2f, 0.9f, 0.7f, 0.8f, 1f, 0.3f),
                    ArenaT(A.Wide, 0f, 0f, 0.2f, 0.35f, 0.7f, 0.3f, 1f, 0.1f),
                    ArenaT(A.Smile, 0f, 1f, 0.2f, 0.2f, 1f, 0.4f),
                    ArenaT(A.Sweat, 0f, 0f, 0.1f, 0.8f, 1f, 0.9f),
                    ArenaT(A.HeadPitch, 0f, 0f, 0.2f, 0.12f, 0.7f, 0.1f, 1f, 0f),
                    ArenaT(A.Crouch, 0f, 0f, 0.2f, 0.15f, 0.7f, 0.12f, 1f, 0f),
                    ArenaT(A.ChestUp, 0f, 0f, 0.35f, 0.12f, 0.7f, 0.1f, 1f, 0f),
                    ArenaT(A.Sy, 0f, 0f, 0.2f, -0.04f, 0.35f, 0.03f, 1f, 0f),
                }),
            });
            // Most tracks rise by 0.15–0.3, hold to about 0.75 and return to 0 at the end. The
            // exceptions are LookX, which ArenaC holds at a constant 0.3, Smile, which ends back
            // at 1, and Blush, which ends at 0.2. The shrug sits in the middle: shoulders reach
            // 0.25 by 0.3, hold until 0.55 and are down by 0.75.
            Group("fight.noenergy", new ActClip[]
            {
                ArenaOne("fight.noenergy.sheepish", 1.3f, 0.08f, 0.3f, new ActTrack[]
                {
                    ArenaT(A.LookK, 0f, 0f, 0.15f, 0.8f, 0.75f, 0.8f, 1f, 0f),
                    ArenaC(A.LookX, 0.3f),
                    ArenaT(A.LookY, 0f, 0f, 0.15f, 0.45f, 0.75f, 0.45f, 1f, 0f),
                    ArenaT(A.Smile, 0f, 1f, 0.15f, 0.7f, 0.75f, 0.8f, 1f, 1f),
                    ArenaT(A.Skew, 0f, 0f, 0.15f, 0.4f, 0.75f, 0.4f, 1f, 0f),
                    ArenaT(A.BrowUp, 0f, 0f, 0.15f, 0.45f, 0.75f, 0.4f, 1f, 0f),
                    ArenaT(A.BrowIn, 0f, 0f, 0.15f, 0.5f, 0.75f, 0.45f, 1f, 0f),
                    ArenaT(A.Blush, 0f, 0f, 0.2f, 0.7f, 0.8f, 0.6f, 1f, 0.2f),
                    ArenaT(A.HeadTilt, 0f, 0f, 0.2f, 0.18f, 0.75f, 0.18f, 1f, 0f),
                    ArenaT(A.HeadPitch, 0f, 0f, 0.2f, 0.15f, 0.75f, 0.12f, 1f, 0f),
                    ArenaT(A.EarDroop, 0f, 0f, 0.2f, 0.5f, 0.8f, 0.45f, 1f, 0f),
                    // the shrug: both shoulders up and down once
                    ArenaT(A.NY, 0f, 0f, 0.3f, 0.25f, 0.55f, 0.25f, 0.75f, 0f, 1f, 0f),
                    ArenaT(A.FY, 0f, 0f, 0.3f, 0.25f, 0.55f, 0.25f, 0.75f, 0f, 1f, 0f),
                    ArenaT(A.Sy, 0f, 0f, 0.3f, -0.03f, 0.55f, -0.03f, 0.75f, 0f, 1f, 0f),
                }),
            });
        }

        /// <summary>
        /// The knock-out fall. The fight holds the picked variant and drives its phase from the
        /// readout, so every variant is a hold: it ends down, eyes shut, and stays there until
        /// "fight.recover" picks her up. The variants are named as the fight weighs them: tumble,
        /// spin, stagger, topple.
        /// </summary>
        static void ArenaKo()
        {
            // All four falls close Lids to -1 and hold it through 1, at 0.6 for tumble, spin and
            // topple's early 0.35, and 0.75 for stagger. They all end with Tongue at 0.5 and
            // EarDroop at 1, so any held end frame shows the same downed face. Tumble pitches
            // forward to 80, passing 85 and 78 on the way, while topple falls back to -88 after
            // bouncing through -90, -82 and -90. Spin completes a 360 yaw by 0.65 and then rolls
            // to 70. Lengths are 1.6, 1.8, 2 and 2.2.
            Group("fight.ko.fall", new ActClip[]
            {
                ArenaHold("fight.ko.fall.tumble", 1.6f, 0.05f,
                    ArenaT(A.Lids, 0f, 0.5f, 0.1f, 0.8f, 0.45f, 0f, 0.6f, -1f, 1f, -1f),
                    ArenaT(A.Open, 0f, 0.3f, 0.1f, 0.5f, 0.5f, 0.3f, 1f, 0.26f),
                    ArenaT(A.Round, 0f, 0.2f, 0.1f, 0.5f, 1f, 0.3f),
                    ArenaT(A.Tongue, 0f, 0f, 0.55f, 0f, 0.7f, 0.5f, 1f, 0.5f),
                    ArenaT(A.Smile, 0f, 0f, 0.1f, -0.4f, 1f, -0.3f),
                    ArenaT(A.BrowIn, 0f, 0f, 0.1f, 0.5f, 1f, 0.4f),
                    ArenaT(A.Pitch, 0f, 0f, 0.15f, -12f, 0.45f, 40f, 0.7f, 85f, 0.8f, 78f, 1f, 80f),
                    ArenaT(A.Crouch, 0f, 0f, 0.2f, 0.3f, 0.6f, 0.6f, 1f, 0.65f),
                    ArenaT(A.Up, 0f, 0f, 0.15f, 0.25f, 0.4f, 0f, 1f, 0f),
                    ArenaT(A.Squash, 0f, 0f, 0.6f, 0f, 0.7f, 0.3f, 0.8f, 0.1f, 1f, 0.15f),
                    ArenaT(A.HeadDrop, 0f, 0f, 0.5f, 0.3f, 1f, 0.5f),
                    ArenaT(A.EarDroop, 0f, 0f, 0.5f, 0.8f, 1f, 1f)),
                ArenaHold("fight.ko.fall.spin", 1.8f, 0.05f,
                    ArenaT(A.Lids, 0f, 0.4f, 0.3f, 0.2f, 0.6f, -1f, 1f, -1f),
                    ArenaT(A.Open, 0f, 0.2f, 0.3f, 0.4f, 1f, 0.26f),
                    ArenaT(A.Skew, 0f, 0f, 0.3f, 0.4f, 1f, 0.25f),
                    ArenaT(A.Tongue, 0f, 0f, 0.6f, 0f, 0.75f, 0.5f, 1f, 0.5f),
                    ArenaT(A.LookK, 0f, 0f, 0.1f, 0.8f, 0.55f, 0.8f, 0.6f, 0f, 1f, 0f),
                    ArenaOsc(A.LookX, 0f, 0.1f, 0.5f, 4, 0.6f, -0.6f, 0.6f, 0f),
                    ArenaT(A.Yaw, 0f, 0f, 0.5f, 340f, 0.65f, 360f, 1f, 360f),
                    ArenaT(A.Roll, 0f, 0f, 0.5f, 0f, 0.75f, 75f, 0.85f, 68f, 1f, 70f),
                    ArenaT(A.Crouch, 0f, 0f, 0.5f, 0.2f, 1f, 0.6f),
                    ArenaT(A.HeadRoll, 0f, 0f, 0.3f, 0.3f, 1f, 0.4f),
                    ArenaT(A.EarDroop, 0f, 0f, 0.6f, 0.8f, 1f, 1f)),
                ArenaHold("fight.ko.fall.stagger", 2f, 0.05f,
                    ArenaT(A.Lids, 0f, 0f, 0.2f, -0.4f, 0.5f, -0.5f, 0.75f, -1f, 1f, -1f),
                    ArenaT(A.Wobble, 0f, 0.2f, 0.5f, 0.4f, 1f, 0.3f),
                    ArenaT(A.Open, 0f, 0.1f, 0.5f, 0.2f, 1f, 0.26f),
                    ArenaT(A.Tongue, 0f, 0f, 0.75f, 0f, 0.85f, 0.5f, 1f, 0.5f),
                    ArenaT(A.BrowAsym, 0f, 0f, 0.3f, 0.5f, 1f, 0.3f),
                    ArenaOsc(A.Lean, 0f, 0.05f, 0.6f, 4, 0.35f, -0.3f, 0.7f, 0.1f),
                    ArenaOsc(A.Roll, 0f, 0.05f, 0.6f, 4, 12f, -12f, 0.85f, -80f),
                    ArenaT(A.Crouch, 0f, 0f, 0.3f, 0.25f, 0.7f, 0.4f, 1f, 0.65f),
                    ArenaT(A.HeadDrop, 0f, 0f, 0.4f, 0.3f, 1f, 0.5f),
                    ArenaT(A.EarDroop, 0f, 0f, 0.7f, 0.8f, 1f, 1f)),
                ArenaHold("fight.ko.fall.topple", 2.2f, 0.05f,
                    ArenaT(A.Lids, 0f, 0.6f, 0.2f, 0.6f, 0.35f, -1f, 1f, -1f),
                    ArenaT(A.Pupil, 0f, -0.4f, 0.3f, -0.5f, 0.35f, 0f, 1f, 0f),
                    ArenaT(A.Round, 0f, 0.5f, 0.3f, 0.5f, 0.5f, 0.3f, 1f, 0.3f),
                    ArenaT(A.Open, 0f, 0.4f, 0.3f, 0.4f, 0.5f, 0.26f, 1f, 0.26f),
                    ArenaT(A.BrowUp, 0f, 0.6f, 0.3f, 0.6f, 0.4f, -0.1f, 1f, -0.1f),
                    ArenaT(A.Tongue, 0f, 0f, 0.5f, 0f, 0.6f, 0.5f, 1f, 0.5f),
                    ArenaT(A.Pitch, 0f, 0f, 0.35f, -8f, 0.55f, -45f, 0.7f, -90f, 0.78f, -82f, 0.86f, -90f, 1f, -88f),
                    ArenaT(A.Squash, 0f, 0f, 0.7f, 0f, 0.75f, 0.25f, 0.86f, 0.05f, 1f, 0.1f),
                    ArenaT(A.Crouch, 0f, 0f, 0.7f, 0.45f, 1f, 0.6f),
                    ArenaT(A.ArmRaise, 0f, 0f, 0.35f, 0.9f, 0.7f, 0.2f, 1f, 0f),
                    ArenaT(A.EarDroop, 0f, 0f, 0.7f, 0.9f, 1f, 1f)),
            });
        }

        /// <summary>
        /// Back on her feet after a knock-out: "dustoff" brushes herself down with a huff, "rub"
        /// rubs her sore head with a sigh. Both start from the fall's closed eyes and crouch.
        /// </summary>
        static void ArenaRecover()
        {
            // Both clips open Lids from -1 to 0 and lift Crouch from 0.6 to 0. This matches the
            // falls, which end with a crouch of 0.6–0.65. Both end with Smile at 1. The dustoff
            // "hmph" at 0.6 falls on Puff's rise to 0.6 at 0.65. The rub "sigh" at 0.55 comes
            // while the hand's circling is still going. The hand weights NK and FK reach 1 by 0.3
            // and 0.25, then release at the end.
            Group("fight.recover", new ActClip[]
            {
                ArenaOneEv("fight.recover.dustoff", 1.6f, 0.1f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0f, -1f, 0.15f, -0.3f, 0.25f, 0f, 1f, 0f),
                    ArenaT(A.Crouch, 0f, 0.6f, 0.3f, 0.1f, 1f, 0f),
                    ArenaT(A.Puff, 0f, 0f, 0.55f, 0f, 0.65f, 0.6f, 0.8f, 0f, 1f, 0f),
                    ArenaT(A.Smile, 0f, 0.2f, 0.3f, 0.5f, 0.7f, 0.6f, 1f, 1f),
                    ArenaT(A.BrowKnit, 0f, 0.4f, 0.5f, 0.5f, 1f, 0f),
                    ArenaT(A.HeadPitch, 0f, 0.3f, 0.3f, 0.25f, 0.7f, 0.25f, 1f, 0f),
                    // two brushes down the front
                    ArenaT(A.NK, 0f, 0f, 0.3f, 1f, 0.85f, 1f, 1f, 0f),
                    ArenaOsc(A.NY, 0f, 0.3f, 0.7f, 3, 0.35f, 0.05f, 0.85f, 0f),
                    ArenaT(A.NZ, 0f, 0f, 0.3f, 0.3f, 0.85f, 0.3f, 1f, 0f),
                    ArenaT(A.EarPerk, 0f, 0f, 0.8f, 0.4f, 1f, 0f),
                }, AX.Ev("hmph", 0.6f)),
                ArenaOneEv("fight.recover.rub", 1.7f, 0.1f, 0.35f, new ActTrack[]
                {
                    ArenaT(A.Lids, 0f, -1f, 0.2f, -0.4f, 0.6f, -0.3f, 1f, 0f),
                    ArenaT(A.Squeeze, 0f, 0f, 0.3f, 0.6f, 0.7f, 0.5f, 1f, 0f),
                    ArenaT(A.Smile, 0f, 0.3f, 0.3f, 0.2f, 0.8f, 0.5f, 1f, 1f),
                    ArenaT(A.BrowIn, 0f, 0.4f, 0.7f, 0.4f, 1f, 0f),
                    ArenaT(A.Crouch, 0f, 0.6f, 0.4f, 0.2f, 1f, 0f),
                    ArenaT(A.HeadTilt, 0f, 0f, 0.3f, -0.2f, 0.75f, -0.2f, 1f, 0f),
                    // one hand to the top of the head, circling
                    ArenaT(A.FK, 0f, 0f, 0.25f, 1f, 0.8f, 1f, 1f, 0f),
                    ArenaT(A.FY, 0f, 0f, 0.25f, 0.85f, 0.8f, 0.85f, 1f, 0f),
                    ArenaOsc(A.FX, 0f, 0.3f, 0.75f, 4, 0.12f, -0.05f, 0.8f, 0f),
                    ArenaT(A.EarDroop, 0f, 0.8f, 0.5f, 0.3f, 1f, 0f),
                }, AX.Ev("sigh", 0.55f)),
            });
        }
    }
}
