namespace Buddies.Body.Kit
{
    /// <summary>
    /// Expression clips for the lesson reactions, the build scenes and the
    /// bond-ended / reborn states.
    ///
    ///  • reinforcement → `vale.lesson.good.clap` — four quick claps, eyes
    ///    squeezed shut, a big smile + a happy open mouth, a blush and a tail wag.
    ///  • reminder     → `vale.lesson.bad.bleh` — tongue out, the sneer, knit
    ///    brows, head drawn back a touch, a small side tremble, ears back.
    ///  • coaching     → `vale.lesson.bad.scrunch` — scrunched lids and brows,
    ///    a one-sided frown, puffed cheeks, head turned away, ears back.
    ///  • mash path    → `vale.lesson.bad.gag` — the gag beat.
    ///  • carry        → `vale.build.carry.tongue` or `vale.build.carry.strain` (looping).
    ///  • completion   → `vale.build.cheer.v`, `vale.build.cheer.pump`, `vale.build.cheer.dance`.
    ///  • ended        → `vale.ended.close`, `vale.ended.rest`.
    ///  • owner in     → `vale.reborn.flutter` — lid flutter, a look around,
    ///    then a soft smile.
    /// </summary>
    public static partial class Library
    {
        // ---- The lesson expressions ----

        // reinforcement: four claps with both hands, eyes squeezed shut, a
        // happy open smile, a blush and a wagging tail.
        private static ActClip VzGoodClap()
        {
            // The clap cues at 0.45, 0.70, 0.95 and 1.20s are 0.25s apart. The NX and FX tracks
            // hit -0.12 with InQuad on each of those times and spring back to 0.06 about 0.12s
            // later, at 0.57, 0.82 and 1.07s. HeadPitch nods 0.05 on the same beats. If the cue
            // times change, all three tracks have to shift with them. Lids uses -1 with Closed at
            // -1 to make the squeezed-shut eyes, where the ended clips pair Lids -1 with Closed at
            // 1.
            return VzOne("vale.lesson.good.clap", 2.2,
                VzEv("clap", 0.45, "clap", 0.70, "clap", 0.95, "clap", 1.20),
                VzT(A.Lids,   0, 0,  0.10, -1, ActEase.InQuad,
                    1.6, -1, 1.85, 0,  ActEase.OutQuad,  2.2, 0),   // squeezed shut → settles open
                VzT(A.Closed, 0, -1),
                VzT(A.Smile,  0, 1.2, 0.10, 1.5, 1.7, 1.45, 2.2, 1.2),
                VzT(A.Open,   0, 0,  0.10, 0.3,  1.5, 0.25, 1.8, 0, 2.2, 0),  // happy eager open
                VzT(A.Wide,   0, 0,  0.10, 0.12, 1.5, 0.10, 1.8, 0, 2.2, 0),
                VzT(A.BrowUp, 0, 0,  0.10, 0.35, 1.6, 0.30, 2.2, 0),
                VzP(A.Blush,  0, 0,  0.40, 0.45, 1.7, 0.40, 2.2, 0),
                // Both hands come up and tap together on each clap.
                VzT(A.NK,     0, 0,  0.25, 1, 1.4, 1, 1.65, 0, 2.2, 0),
                VzT(A.NX,     0, 0.06, 0.35, 0.06, 0.45, -0.12, ActEase.InQuad, 0.57, 0.06, 0.7,
                        -0.12, ActEase.InQuad, 0.82, 0.06, 0.95, -0.12, ActEase.InQuad, 1.07,
                        0.06, 1.2, -0.12, ActEase.InQuad, 1.4, 0.05, 1.65, 0.05, 2.2, 0),
                VzT(A.NY,     0, 0.18, 1.65, 0.18, 2.2, 0),
                VzT(A.NZ,     0, 0.22, 1.65, 0.22, 2.2, 0),
                VzT(A.FK,     0, 0,  0.25, 1, 1.4, 1, 1.65, 0, 2.2, 0),
                VzT(A.FX,     0, 0.06, 0.35, 0.06, 0.45, -0.12, ActEase.InQuad, 0.57, 0.06, 0.7,
                        -0.12, ActEase.InQuad, 0.82, 0.06, 0.95, -0.12, ActEase.InQuad, 1.07,
                        0.06, 1.2, -0.12, ActEase.InQuad, 1.4, 0.05, 1.65, 0.05, 2.2, 0),
                VzT(A.FY,     0, 0.18, 1.65, 0.18, 2.2, 0),
                VzT(A.FZ,     0, 0.22, 1.65, 0.22, 2.2, 0),
                // a small eager hop and squash at the start.
                VzT(A.Up,     0, 0,  0.08, 0, 0.22, 0.06, ActEase.OutQuad, 0.38, 0, ActEase.InQuad,
                    2.2, 0),
                VzT(A.Sy,     0, 0,  0.07, -0.05, 0.2, 0.05, 0.4, -0.05, 0.55, 0, 2.2, 0),
                VzT(A.HeadPitch, 0, 0, 0.45, 0.05, 0.57, 0, 0.7, 0.05, 0.82, 0, 0.95, 0.05, 1.07,
                    0, 1.2, 0.05, 1.4, 0, 2.2, 0),
                VzT(A.TailWag, 0, 0,  0.2, 2, 1.7, 1.8, 2.2, 0),
                VzT(A.TailRate, 0, 0, 0.2, 4.5, 1.7, 4, 2.2, 0)
            );
        }

        // the "bleh": tongue out, the sneer, knit brows, head drawn back a
        // touch, a small side tremble, both ears back.
        private static ActClip VzBadBleh()
        {
            // The "bleh" cue at 0.28s matches the moment the tongue reaches 1 with OutQuad. The
            // tongue leaves before the sneer does: it falls to 0 by 1.3s, while the sneer keys
            // hold until 1.8s. Lower and BrowKnit end at 0.10 rather than 0, so a trace of the
            // frown is left at the end of the clip.
            return VzOne("vale.lesson.bad.bleh", 1.8,
                VzEv("bleh", 0.28),
                VzT(A.Tongue, 0, 0,  0.15, 0, 0.28, 1, ActEase.OutQuad, 1.1, 1, 1.3, 0, 1.8, 0),
                VzT(A.Open,   0, 0,  0.20, 0.12, 1.1, 0.10, 1.3, 0, 1.8, 0),  // a small "hm" breath
                VzT(A.Smile,  0, 0,  0.20, -0.5, 1.2, -0.45, 1.8, -0.10),
                VzT(A.Skew,   0, 0,  0.20, -0.4, 1.2, -0.35, 1.8, 0),
                VzT(A.Wobble, 0, 0,  0.20, 0.4, 1.2, 0.35, 1.8, 0),
                VzT(A.Lower,  0, 0,  0.15, 0.5, 1.2, 0.45, 1.8, 0.10),
                VzT(A.Lids,   0, 0,  0.15, -0.35, 1.2, -0.3, 1.8, 0),
                VzT(A.BrowKnit, 0, 0, 0.12, 0.85, 1.2, 0.7, 1.8, 0.10),
                VzT(A.BrowIn, 0, 0,  0.15, -0.35, 1.2, -0.3, 1.8, 0),
                VzT(A.BrowAsym, 0, 0, 0.15, 0.35, 1.2, 0.3, 1.8, 0),
                VzT(A.Lean,   0, 0,  0.20, -0.08, 1.2, -0.06, 1.8, 0),
                VzT(A.Pitch,  0, 0,  0.20, -6, 1.2, -4, 1.8, 0),
                // A tiny side-to-side tremble of the head.
                VzT(A.HeadYaw, 0, 0, 0.20, 0.20, 0.50, 0.20, VzW(0.55, 0.07, 6, 0.30, 0.10), 1.20, 0.18, 1.80, 0),
                // a brief, very small body tremble.
                VzT(A.Tremble, 0, 0, 0.50, 0, 0.55, 0.01, 0.95, 0.01, 1.00, 0, 1.80, 0),
                VzT(A.EarL,   0, 0,  0.20, 0.5, 1.2, 0.4, 1.8, 0),
                VzT(A.EarR,   0, 0,  0.20, 0.5, 1.2, 0.4, 1.8, 0)
            );
        }

        // the scrunch: lids and brows scrunched, a one-sided frown, puffed
        // cheeks, the head turned away, a disapproving 'eww'
        private static ActClip VzBadScrunch()
        {
            // The "eww" cue at 0.12s is when the scrunch keys reach full strength. LookX and LookY
            // hold at -0.5 and 0.1, but how much they show is set by LookK, which fades in from 0
            // by 0.10s.
            return VzOne("vale.lesson.bad.scrunch", 2.0,
                VzEv("eww", 0.12),
                VzT(A.Lower,  0, 0,  0.12, 0.6, 1.4, 0.55, 2, 0.10),
                VzT(A.Lids,   0, 0,  0.12, -0.4, 1.4, -0.35, 2, 0),
                VzT(A.LidTilt, 0, 0, 0.12, 0.3, 1.4, 0.25, 2, 0),
                VzT(A.BrowKnit, 0, 0, 0.12, 1.0, 1.4, 0.8, 2, 0.10),
                VzT(A.BrowIn, 0, 0,  0.12, -0.5, 1.4, -0.4, 2, 0),
                VzT(A.Smile,  0, 0,  0.12, -0.6, 1.4, -0.5, 2, -0.10),
                VzT(A.Skew,   0, 0,  0.12, 0.55, 1.4, 0.5, 2, 0),
                VzT(A.Wide,   0, 0,  0.12, -0.2, 1.4, -0.2, 2, 0),
                VzT(A.Puff,   0, 0,  0.12, 0.3, 0.5, 0.2, 1.4, 0.2, 2, 0),
                VzT(A.LookK,  0, 0,  0.10, 0.7, 1.5, 0.7, 2, 0),
                VzT(A.LookX,  0, -0.5),
                VzT(A.LookY,  0, 0.1),
                VzT(A.NK,     0, 0,  0.30, 1, ActEase.OutQuad, 1.2, 1, 1.5, 0, 2, 0),
                VzT(A.NZ,     0, 0.10, 0.40, 0.35, ActEase.OutQuad, 1.2, 0.3, 1.5, 0.10, 2, 0),
                VzT(A.NY,     0, 0.2, 1.5, 0.2, 2, 0),
                VzT(A.NX,     0, 0.05, 1.5, 0.05, 2, 0),
                VzT(A.HeadYaw, 0, 0, 0.20, -0.3, ActEase.OutQuad, 1.4, -0.28, 2, 0),        // THE head motion
                VzT(A.Lean,   0, 0,  0.20, -0.06, 1.4, -0.05, 2, 0),
                VzT(A.HeadPitch, 0, 0, 0.20, -0.06, 1.4, -0.05, 2, 0),
                VzT(A.EarL,   0, 0,  0.20, 0.4, 1.4, 0.35, 2, 0),
                VzT(A.EarR,   0, 0,  0.20, 0.4, 1.4, 0.35, 2, 0)
            );
        }

        // the mash path: puffed cheeks → tongue out → head shake
        private static ActClip VzBadGag()
        {
            // The gag runs in order: puff from 0.15 to 1.1s, then the mouth opens at 1.05 to
            // 1.15s, the tongue comes out at 1.10 to 1.45s, and the head shakes from 1.15s. The
            // shake swings in yaw between about ±0.28 and shrinks to ±0.10 by 1.8s. Open and
            // Tongue start just before the shake, so the tongue is already out when the head
            // turns.
            return VzOne("vale.lesson.bad.gag", 2.2,
                VzEv("gag", 0.15),
                VzT(A.Puff,   0, 0,  0.15, 0.8, ActEase.OutQuad, 0.9, 0.75, 1.1, 0.1, 2.2, 0),
                VzT(A.Smile,  0, 0,  0.15, -0.5, 1.4, -0.45, 2.2, -0.1),
                VzT(A.Wobble, 0, 0,  0.15, 0.6, 1.1, 0.5, 1.4, 0.3, 2.2, 0),
                VzT(A.Round,  0, 0,  0.15, 0.35, 0.9, 0.3, 1.1, 0, 2.2, 0),
                VzT(A.Lids,   0, 0,  0.15, -0.3, 1.4, -0.2, 2.2, 0),
                VzT(A.LidTilt, 0, 0, 0.15, -0.3, 1.4, -0.25, 2.2, 0),
                VzT(A.BrowIn, 0, 0,  0.15, 0.6, 1.4, 0.5, 2.2, 0),
                VzT(A.BrowKnit, 0, 0, 0.15, 0.7, 1.4, 0.5, 2.2, 0),
                VzT(A.Sweat,  0, 0,  0.30, 0.5, 1.6, 0.4, 2.2, 0.1),
                VzT(A.Open,   0, 0,  1.05, 0, 1.15, 0.20, 1.4, 0.05, 1.55, 0, 2.2, 0),
                VzT(A.Tongue, 0, 0,  1.10, 0, 1.20, 0.60, 1.45, 0, 2.2, 0),
                VzT(A.Sy,     0, 0,  0.15, 0.03, 0.3, -0.02, 0.45, 0.03, 0.6, 0, 2.2, 0),
                VzT(A.HeadPitch, 0, 0, 0.15, 0.08, 0.4, -0.02, 0.6, 0.08, 1, 0, 2.2, 0),
                VzT(A.HeadYaw, 0, 0, 1.15, 0, 1.27, 0.28, 1.4, -0.28, 1.53, 0.24, 1.66, -0.20, 1.8, 0.10, 1.95, 0, 2.2, 0),
                VzT(A.ArmTuck, 0, 0, 0.20, 0.3, 1.2, 0.3, 1.6, 0, 2.2, 0),
                VzT(A.EarDroop, 0, 0, 0.20, 0.3, 1.6, 0.2, 2.2, 0)
            );
        }

        // a silly face while carrying: tongue out to one side, brows knit,
        // cheeks puffing now and then, a little sweat; loops
        private static ActClip VzCarryTongue()
        {
            // The looped tracks start and end on the same value at 0s and 2.4s, for example Tongue
            // at 0.72 and Skew at 0.35. This keeps the wrap from jumping. Puff also starts and
            // ends at 0. Any new looping key has to keep its first and last values equal.
            return VzLoop("vale.build.carry.tongue", 2.4,
                VzT(A.Tongue, 0, 0.72, 1.20, 0.78, ActEase.InOutSine, 2.4, 0.72, ActEase.InOutSine),
                VzT(A.Skew,   0, 0.35, 1.20, 0.25, ActEase.InOutSine, 2.4, 0.35, ActEase.InOutSine),
                VzT(A.Smile,  0, 0.10),
                VzT(A.Lower,  0, 0.35),
                VzT(A.Lids,   0, -0.20),
                VzT(A.LidTilt, 0, 0.15),
                VzT(A.BrowKnit, 0, 0.7),
                VzT(A.BrowIn, 0, -0.25),
                VzT(A.Puff,   0, 0, 0.5, 0.3, 0.7, 0, 1.7, 0, 1.9, 0.3, 2.1, 0, 2.4, 0),
                VzT(A.Sweat,  0, 0.35)
            );
        }

        // focused work: gritted teeth, a straining open mouth, brows knit,
        // puffing cheeks, sweat and a pulsing blush; loops
        private static ActClip VzCarryStrain()
        {
            // As in the tongue loop, Open, Puff and Blush each return to their 0s value at 2.0s so
            // the loop wraps smoothly. The loop peaks at 1.0s, the midpoint.
            return VzLoop("vale.build.carry.strain", 2.0,
                VzT(A.Grit,   0, 0.9),
                VzT(A.Open,   0, 0.2, 1.0, 0.24, ActEase.InOutSine, 2.0, 0.2, ActEase.InOutSine),
                VzT(A.Wide,   0, 0.12),
                VzT(A.Smile,  0, -0.2),
                VzT(A.Lower,  0, 0.45),
                VzT(A.Lids,   0, -0.3),
                VzT(A.BrowKnit, 0, 1.0),
                VzT(A.BrowIn, 0, -0.4),
                VzT(A.Puff,   0, 0.15, 1.0, 0.30, ActEase.InOutSine, 2.0, 0.15, ActEase.InOutSine),
                VzT(A.Sweat,  0, 0.7),
                VzT(A.Blush,  0, 0.35, 1.0, 0.5, ActEase.InOutSine, 2.0, 0.35, ActEase.InOutSine)
            );
        }

        // completion: both arms up in a V, a proud smile, open happy mouth,
        // ears up, the tail wagging hard; one-shot
        private static ActClip VzCheerV()
        {
            // The "land" cue at 0.6s is the moment Up falls back to 0 with InQuad after peaking at
            // 0.18 at 0.35s. The arms use OutBack on NY and FY to overshoot into the V.
            return VzOne("vale.build.cheer.v", 2.0,
                VzEv("cheer", 0.20, "land", 0.60),
                VzT(A.Lids,   0, 0,  0.15, -1, ActEase.InQuad, 1.5, -1, 1.75, 0.10, ActEase.OutQuad, 2.0, 0),
                VzT(A.Closed, 0, -1),
                VzT(A.Smile,  0, 1.2, 0.20, 1.55, 1.6, 1.5, 2.0, 1.25),
                VzT(A.Open,   0, 0,  0.20, 0.7, 0.6, 0.75, 1.1, 0.6, 1.5, 0.3, 1.8, 0, 2.0, 0),
                VzT(A.Wide,   0, 0,  0.20, 0.5, 1.2, 0.45, 1.6, 0.1, 2.0, 0),
                VzT(A.Teeth,  0, 0,  0.20, 0.5, 1.3, 0.4, 1.7, 0, 2.0, 0),
                VzT(A.BrowUp, 0, 0,  0.15, 0.55, 1.5, 0.45, 2.0, 0),
                VzP(A.Blush,  0, 0,  0.40, 0.5, 1.6, 0.45, 2.0, 0),
                VzT(A.Sy,     0, 0,  0.12, -0.1, 0.25, 0.1, 0.5, 0.02, 0.6, -0.12, 0.75, 0.03, 0.9, 0, 2.0, 0),
                VzT(A.Up,     0, 0,  0.13, 0, 0.35, 0.18, ActEase.OutQuad, 0.6, 0, ActEase.InQuad, 2.0, 0),
                VzT(A.NK,     0, 0,  0.2, 1, ActEase.OutQuad, 1.4, 1, 1.75, 0, 2.0, 0),
                VzT(A.NY,     0, 0.3, 0.3, 0.7, ActEase.OutBack, 1.4, 0.65, 1.75, 0.20, 2.0, 0),
                VzT(A.NX,     0, 0.18, 1.75, 0.18, 2.0, 0),
                VzT(A.NZ,     0, 0.05, 1.75, 0.05, 2.0, 0),
                VzT(A.FK,     0, 0,  0.2, 1, ActEase.OutQuad, 1.4, 1, 1.75, 0, 2.0, 0),
                VzT(A.FY,     0, 0.3, 0.3, 0.7, ActEase.OutBack, 1.4, 0.65, 1.75, 0.20, 2.0, 0),
                VzT(A.FX,     0, 0.18, 1.75, 0.18, 2.0, 0),
                VzT(A.FZ,     0, 0.05, 1.75, 0.05, 2.0, 0),
                VzT(A.HeadPitch, 0, 0, 0.3, -0.14, 1.3, -0.10, 2.0, 0),
                VzT(A.EarPerk, 0, 0, 0.2, 0.8, 1.5, 0.6, 2.0, 0),
                VzT(A.EarL,   0, 0,  0.35, -0.25, 0.6, 0.3, 0.8, -0.1, 1, 0, 2.0, 0),
                VzT(A.EarR,   0, 0,  0.35, -0.25, 0.6, 0.3, 0.8, -0.1, 1, 0, 2.0, 0),
                VzT(A.TailWag, 0, 0,  0.2, 2.8, 1.6, 2.2, 2.0, 0),
                VzT(A.TailRate, 0, 0, 0.2, 6, 1.6, 5, 2.0, 0)
            );
        }

        // three quick arm pumps with a small crouch and a toothy grin, the
        // tail wagging; one-shot
        private static ActClip VzCheerPump()
        {
            // The three pump cues at 0.30, 0.62 and 0.95s each match an NY peak of about 0.5 with
            // OutCubic. HeadPitch and Sy pulse on the same beats.
            return VzOne("vale.build.cheer.pump", 2.0,
                VzEv("pump", 0.30, "pump", 0.62, "pump", 0.95),
                VzT(A.Smile,  0, 1.2, 0.15, 1.5, 1.6, 1.45, 2, 1.2),
                VzT(A.Teeth,  0, 0,  0.15, 1, 1.5, 0.9, 1.8, 0, 2, 0),
                VzT(A.Open,   0, 0,  0.15, 0.30, 1.5, 0.28, 1.8, 0, 2, 0),
                VzT(A.Wide,   0, 0,  0.15, 0.30, 1.5, 0.28, 1.8, 0, 2, 0),
                VzT(A.Lower,  0, 0,  0.20, 0.25, 1.6, 0.25, 2, 0.05),
                VzT(A.Lids,   0, 0,  0.15, -0.2, 1.6, -0.2, 2, 0),
                VzT(A.LidTilt, 0, 0, 0.15, 0.2, 1.5, 0.15, 2, 0),
                VzT(A.BrowIn, 0, 0,  0.15, -0.3, 1.5, -0.25, 2, 0),
                VzT(A.Shine,  0, 0,  0.20, 0.6, 2.0, 0.2),
                VzT(A.NK,     0, 0,  0.12, 1, ActEase.OutQuad, 1.5, 1, 1.8, 0, 2, 0),
                VzT(A.NY,     0, 0.10, 0.15, 0.1, 0.30, 0.5, ActEase.OutCubic, 0.45, 0.15, 0.62,
                    0.52, ActEase.OutCubic, 0.78, 0.15, 0.95, 0.5, ActEase.OutCubic, 1.20, 0.20, 1.5, 0.15, 1.8, 0.10, 2, 0),
                VzT(A.NZ,     0, 0.12, 1.8, 0.12, 2, 0),
                VzT(A.NX,     0, 0.04, 1.8, 0.04, 2, 0),
                VzT(A.HeadPitch, 0, 0,  0.30, 0.08, 0.45, -0.04, 0.62, 0.08, 0.78, -0.04, 0.95, 0.08,
                    1.20, 0, 2, 0),
                VzT(A.Sy,     0, 0,  0.3, -0.03, 0.45, 0.01, 0.62, -0.03, 0.78, 0.01, 0.95, -0.03, 1.2, 0, 2, 0),
                VzT(A.Crouch, 0, 0,  0.20, 0.06, 1.2, 0.05, 1.5, 0, 2, 0),
                VzT(A.TailWag, 0, 0,  0.20, 2.2, 1.6, 1.8, 2, 0),
                VzT(A.TailRate, 0, 0, 0.20, 5, 1.6, 4, 2, 0)
            );
        }

        // cheer dance: bigger open smile, bouncing + gentle side-to-side
        // rocking, claps on the downbeats, fast tail beat; one-shot
        private static ActClip VzCheerDance()
        {
            // The clip length is CF_SWING_T instead of a literal, and every track ends on a key at
            // CF_SWING_T. The last inner keys sit at 2.35s, so CF_SWING_T has to be above 2.35 for
            // the keys to stay ascending. The claps are spaced 0.42s apart at 0.62, 1.04, 1.46 and
            // 1.88s, and the Roll and HeadRoll peaks land on those same four times. Moving one
            // clap means moving the matching sway keys too.
            return VzOne("vale.build.cheer.dance", CF_SWING_T,
                VzEv("clap", 0.62, "clap", 1.04, "clap", 1.46, "clap", 1.88),
                VzT(A.Lids,   0, 0,  0.10, -1, ActEase.InQuad, 2.1, -1, 2.35, 0.05, ActEase.OutQuad, CF_SWING_T, 0),
                VzT(A.Closed, 0, -1),
                VzT(A.Smile,  0, 1.3, 0.10, 1.5, 2.2, 1.45, CF_SWING_T, 1.2),
                VzT(A.Open,   0, 0,  0.1, 0.30, VzW(0.20, 0.105, 16, 0.60, 0.25), 2.0, 0.15, 2.3, 0, CF_SWING_T, 0),
                VzT(A.Wide,   0, 0,  0.15, 0.35, 1.8, 0.30, 2.2, 0, CF_SWING_T, 0),
                VzT(A.BrowIn, 0, 0,  0.15, 0.30, 2.0, 0.25, CF_SWING_T, 0),
                VzP(A.Blush,  0, 0,  0.40, 0.55, 2.1, 0.50, CF_SWING_T, 0),
                VzT(A.Sy,     0, 0,  VzW(0.20, 0.21, 10, -0.05, 0.03), 2.3, 0, CF_SWING_T, 0),
                VzT(A.Up,     0, 0,  VzW(0.20, 0.21, 10, 0, 0.05), 2.3, 0, CF_SWING_T, 0),
                VzT(A.NK,     0, 0,  0.3, 1, 2.0, 1, 2.3, 0, CF_SWING_T, 0),
                VzT(A.NX,     0, 0.06, VzW(0.41, 0.21, 8, 0.06, -0.12), 2.1, 0.06, 2.3, 0.06, CF_SWING_T, 0),
                VzT(A.NY,     0, 0.2, 2.3, 0.2, CF_SWING_T, 0),
                VzT(A.NZ,     0, 0.2, 2.3, 0.2, CF_SWING_T, 0),
                VzT(A.FK,     0, 0,  0.3, 1, 2.0, 1, 2.3, 0, CF_SWING_T, 0),
                VzT(A.FX,     0, 0.06, VzW(0.41, 0.21, 8, 0.06, -0.12), 2.1, 0.06, 2.3, 0.06, CF_SWING_T, 0),
                VzT(A.FY,     0, 0.2, 2.3, 0.2, CF_SWING_T, 0),
                VzT(A.FZ,     0, 0.2, 2.3, 0.2, CF_SWING_T, 0),
                VzT(A.Roll,   0, 0,  0.20, 0, 0.62, 4, 1.04, -4,
                    1.46, 4, 1.88, -4, 2.3, 0, CF_SWING_T, 0),
                VzT(A.HeadRoll, 0, 0, 0.62, -0.08, 1.04, 0.08,
                    1.46, -0.08, 1.88, 0.08, 2.3, 0, CF_SWING_T, 0),
                VzT(A.TailWag, 0, 0, 0.2, 2.5, 2.2, 2.0, CF_SWING_T, 0),
                VzT(A.TailRate, 0, 0, 0.2, 5.5, 2.2, 5, CF_SWING_T, 0)
            );
        }

        // "closed" —
        // ~2.8s of closing: drowsy lids → a slow blink → a slow sinking close
        // → held closed, with the "closed" cue at 2.8s.
        private static ActClip VzEndedClose()
        {
            // The "closed" cue at 2.8s is the same time Lids reaches -1 through InOutSine. Lids
            // then holds at -1 until the clip ends at 3.4s, so the last 0.6s stays shut. The dip
            // to -0.9 at 1.25s is the slow blink. VzFade wraps the one-shot with 0.10 and 0.30.
            return VzFade(VzOne("vale.ended.close", 3.4,
                VzEv("closed", 2.8),
                VzT(A.Lids,   0, -0.3, 0.6, -0.3, 1, -0.35, 1.25, -0.9, ActEase.InQuad, 1.5, -0.4,
                    ActEase.OutQuad, 2, -0.55, 2.8, -1, ActEase.InOutSine, 3.4, -1),
                VzT(A.Closed, 0, 1),
                VzT(A.Smile,  0, 0.1, 2.4, 0, 3.4, 0),
                VzT(A.BrowUp, 0, 0, 1, 0.1, 2.4, -0.05, 3.4, -0.1),
                VzT(A.BrowIn, 0, 0.2, 1.5, 0.25, 3.4, 0),
                VzT(A.LookK,  0, 0, 0.3, 0.5, 2, 0.5, 3.4, 0),
                VzT(A.LookY,  0, 0.2),
                VzT(A.Pupil,  0, 0, 1.5, 0.2, 3.4, 0),
                VzT(A.ChestUp, 0, 0, 0.8, 0.04, 1.6, -0.02, 2.4, 0, 3.4, 0),
                VzT(A.Sy,     0, 0, 0.8, 0.02, 1.6, -0.02, 2.4, 0, 3.4, 0),
                VzT(A.HeadPitch, 0, 0, 1.6, 0.06, 2.8, 0, 3.4, 0)
            ), 0.10, 0.30);
        }

        // "rest" — drowsy lids, one slow blink, then sinking into a held close.
        private static ActClip VzEndedRest()
        {
            // The "closed" cue at 2.6s lines up with Lids reaching -1, which then holds until
            // 3.2s. The blink is held at -1 from 1.3s to 1.45s before it reopens to -0.35.
            return VzFade(VzOne("vale.ended.rest", 3.2,
                VzEv("closed", 2.6),
                VzT(A.Lids,   0, -0.2, 0.9, -0.25, 1.3, -1, ActEase.InQuad, 1.45, -1, 1.8, -0.35,
                    ActEase.OutQuad, 2, -0.45, 2.6, -1, ActEase.InOutSine, 3.2, -1),
                VzT(A.Closed, 0, 1),
                VzT(A.Smile,  0, 0),
                VzT(A.LookK,  0, 0, 0.4, 0.55, 1.8, 0.55, 3.2, 0),
                VzT(A.LookY,  0, -0.25),
                VzT(A.BrowIn, 0, 0.25, 1.2, 0.3, 3.2, 0),
                VzT(A.BrowUp, 0, 0.1, 1.2, 0.15, 3.2, -0.1),
                VzT(A.Shine,  0, 0, 0.5, 0.3, 2.0, 0.1, 3.2, 0),
                VzT(A.HeadPitch, 0, 0, 0.5, -0.05, 1.8, -0.03, 3.0, 0, 3.2, 0),
                VzT(A.Sy,     0, 0, 1.0, 0.015, 2.0, -0.02, 2.8, 0, 3.2, 0)
            ), 0.10, 0.30);
        }

        // "rebornFlutter" — the first proof that she's coming
        // back: lid flutters and warm eyes first, a look to each side, THEN
        // the smile and the blush.
        private static ActClip VzRebornFlutter()
        {
            // The flutter alternates lids between -1 and partial opens at 0.6, 0.9 and 1.3s, so
            // the "open" cue at 1.3s lands on the first open that holds. A second quick blink from
            // 2.4 to 2.64s follows the look around. The Closed track ramps from 1 at 0s to 0.5 at
            // 1.4s and 0 at 3.4s. The Blush and Open keys use CF_SWING_T as a time key, so it must
            // sit between 2.4 and 3.0 for the keys to stay in ascending order. The clip is wrapped
            // in VzFade with 0.2 and 0.30, where both ended clips use 0.10 and 0.30.
            return VzFade(VzOne("vale.reborn.flutter", 3.4,
                VzEv("open", 1.3, "smile", 3.0),
                VzT(A.Lids, 0, -1, 0.5, -1, 0.6, -0.55, ActEase.OutQuad, 0.7, -1, ActEase.InQuad, 0.9, -0.35, ActEase.OutQuad, 1.0, -1, ActEase.InQuad,
                    1.3, 0.1, ActEase.OutQuad, 2.4, 0.15, 2.47, -1, ActEase.InQuad, 2.50, -1, 2.64, 0.1, ActEase.OutQuad, 3.4, 0),   // un-squint + a flutter
                VzT(A.Closed, 0, 1, 1.4, 0.5, 3.4, 0),
                VzT(A.Pupil, 0, 0, 1.3, 0.4, 3.4, 0.2),
                VzT(A.Shine, 0, 0, 1.3, 0.7, 3.4, 0.4),
                VzT(A.LookK, 0, 0, 1.4, 0, 1.5, 0.7, ActEase.OutCubic, 2.9, 0.7, 3.4, 0),
                VzT(A.LookX, 0, 0, 1.4, 0, 1.5, -0.5, ActEase.OutCubic, 1.85, -0.5, 1.95, 0.5, ActEase.OutCubic, 2.3, 0.5, 2.4, 0, ActEase.OutCubic, 3.4, 0),
                VzT(A.LookY, 0, 0, 1.4, -0.2, 2.4, -0.2, 2.5, -0.1, 3.4, 0),
                VzT(A.Smile, 0, 0.5, 1.3, 0.3, 2.5, 0.4, 3.0, 1.1, 3.4, 1.05),
                VzT(A.Round, 0, 0, 1.3, 0, 1.5, 0.35, 2.4, 0.3, 2.7, 0, 3.4, 0),
                VzT(A.Open, 0, 0, 1.5, 0.06, 2.4, 0.05, CF_SWING_T, 0, 3.4, 0),
                VzT(A.BrowUp, 0, 0, 1.3, 0.35, 2.4, 0.35, 3.4, 0),
                VzT(A.BrowIn, 0, 0, 2.5, 0, 2.9, 0.3, 3.4, 0.1),
                VzP(A.Blush, 0, 0, CF_SWING_T, 0, 3.0, 0.6, 3.4, 0),
                VzT(A.HeadYaw, 0, 0, 1.5, 0, 1.65, -0.25, 1.9, -0.25, 2.05, 0.25, 2.35, 0.2, 2.5, 0, 3.4, 0),
                VzT(A.HeadPitch, 0, 0.06, 1.2, 0.06, 1.5, -0.06, 2.5, -0.05, 2.9, 0.06, 3.4, 0),
                VzT(A.EarPerk, 0, 0, 1.2, 0, 1.5, 0.5, 2.5, 0.4, 3.4, 0),
                VzT(A.Sy, 0, 0, 0.3, 0.02, 0.8, -0.01, 1.3, 0.02, 1.8, 0, 3.4, 0)
            ), 0.2, 0.30);
        }
    } // class Library
} // namespace
