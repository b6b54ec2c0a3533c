
namespace Buddies.Body.Kit
{
    /// <summary>
    /// The action library: clips made of timed keys, not curves. Each clip
    /// is a set of tracks, one per face or body channel, whose keys give a
    /// time and a value, optionally followed by an ease, plus named events
    /// fired at set times. Clips either loop or play once.
    /// </summary>
    public static partial class Library
    {
        #region What they do

        // Licking the lips in a loop: the tongue comes out and sweeps side
        // to side, a little puff of the cheeks near the end. Eyes bright,
        // brows up, ears perked, a quick wide tail wag.
        private static ActClip VzOfferLick()
        {
            // This is a loop, so every track that moves ends on the value it starts with (Tongue
            // 0, Open .06, Skew 0, Puff 0 at 2.4). That makes the wrap from 2.4 back to 0
            // seamless. The tongue is out (.8) from .6 to .95. The Skew keys sweep it side to side
            // inside that window, and the cheek puff at 1.72 comes after it has gone back in.
            return VzLoop("vale.offer.lick", 2.4,
                VzT(A.Tongue,    0,0, .45,0, .6,.8, ActEase.OutQuad,
                   .95,.8, 1.1,0, 2.4,0),
                VzT(A.Open,      0,.06, .5,.1, 1.1,.06, 2.4,.06),
                VzT(A.Skew,      0,0, .6,.3, .8,-.3, .95,.2, 1.1,0, 2.4,0),
                VzT(A.Smile,     0,1.1),
                VzT(A.Pupil,     0,.5),
                VzT(A.Shine,     0,.8),
                VzT(A.Lids,      0,.2),
                VzT(A.BrowIn,    0,.3),
                VzT(A.BrowUp,    0,.3),
                VzT(A.Puff,      0,0, 1.6,0, 1.72,.3, 1.9,0, 2.4,0),
                VzT(A.Lean,      0,.06),
                VzT(A.HeadPitch, 0,-.04),
                VzT(A.EarPerk,   0,.35),
                VzT(A.TailWag,   0,1.6),
                VzT(A.TailRate,  0,3.5));
        }

        // Please take me! Pleading eyes, big and shiny under knitted brows;
        // then a quick double blink. Head tilted with a slow sway, a small
        // wobbly smile, ears drooping. Tail wag kept low and slow.
        private static ActClip VzOfferPlead()
        {
            // CF_SWING_T sets the loop length, and the Lids and HeadRoll tracks end at 2.6.
            // HeadRoll ends on its starting .12 so the sway joins up at the loop seam, which holds
            // only while the loop length matches that last key. The double blink is two dips to
            // -.6, at 1.25 and 1.5, 0.25 s apart. Each dip eases in with InQuad and comes back out
            // with OutQuad.
            return VzLoop("vale.offer.plead", CF_SWING_T,
                VzT(A.BrowIn,    0,.8),
                VzT(A.BrowUp,    0,.25),
                VzT(A.Pupil,     0,.6),
                VzT(A.Shine,     0,1),
                VzT(A.Lids,      0,.15, 1.2,.15, 1.25,-.6, ActEase.InQuad,
                   1.33,.15, ActEase.OutQuad, 1.45,.15, 1.5,-.6, ActEase.InQuad,
                   1.58,.15, ActEase.OutQuad, 2.6,.15),
                VzT(A.LidTilt,   0,-.3),
                VzT(A.Smile,     0,.5),
                VzT(A.Wobble,    0,.15),
                VzT(A.Round,     0,.2),
                VzT(A.HeadRoll,  0,.12, 1.3,.18, ActEase.InOutSine, 2.6,.12,
                   ActEase.InOutSine),
                VzT(A.HeadPitch, 0,.05),
                VzT(A.Lean,      0,.04),
                VzT(A.EarDroop,  0,.2),
                VzT(A.TailWag,   0,1),
                VzT(A.TailRate,  0,1.5));
        }

        #endregion

        #region What they got

        // Chewing: cheeks puffed, eyes shut, the jaw and head bobbing with
        // each chew, cheeks blushing, then a gulp and a broader smile as the
        // eyes open again. The tail wags while she eats.
        private static ActClip VzFedChew()
        {
            // The "chew" event and both VzW calls start at .3, so the sound and the jaw and head
            // bobbing begin together. Open and HeadPitch hold 0 from .2 up to that point. The
            // "gulp" event at 1.9 sits inside the Sy bump from 1.85 to 2.1, as Puff drops from .6
            // toward 0.
            return VzOne("vale.fed.chew", 2.4, VzEv("chew", .3, "gulp", 1.9),
                VzT(A.Puff,      0,.2, .15,.75, ActEase.OutQuad, 1.8,.6, 2.1,0,
                   2.4,0),
                VzT(A.Open,      0,0, .2,0, VzW(.3,.16,10,.12), 2.4,0),
                VzT(A.Round,     0,.2, 1.8,.2, 2.1,0, 2.4,0),
                VzT(A.Smile,     0,1, 1.8,1.1, 2.1,1.35, 2.4,1.2),
                VzT(A.Lids,      0,0, .15,-1, ActEase.InQuad, 1.8,-1,
                   2.05,.05, ActEase.OutQuad, 2.4,0),
                VzT(A.Closed,    0,-1),
                VzP(A.Blush,     0,0, .5,.35, 1.8,.3, 2.4,0),
                VzT(A.HeadPitch, 0,0, .2,0, VzW(.3,.16,10,.03), 2.4,0),
                VzT(A.Sy,        0,0, 1.85,0, 1.95,.02, 2.1,0, 2.4,0),
                VzT(A.TailWag,   0,0, .3,1.4, 2,1.2, 2.4,0),
                VzT(A.TailRate,  0,0, .3,3, 2,3, 2.4,0));
        }

        // Yum: the tongue comes out and licks side to side while the eyes
        // half close, the head swaying with the lick. Then the tongue goes
        // back in and the eyes open bright, brows up, cheeks blushing.
        private static ActClip VzFedYum()
        {
            // The "lick" event at .45 is when the tongue reaches .8 and Skew starts sweeping. The
            // HeadRoll keys at .45 and .95 line up with that sweep. The eyes only brighten (Pupil,
            // Shine, BrowUp) once the tongue is back in at 1.5.
            return VzOne("vale.fed.yum", 2.2, VzEv("lick", .45),
                VzT(A.Smile,     0,1.2, 1.6,1.3, 2.2,1.2),
                VzT(A.Tongue,    0,0, .3,0, .45,.8, ActEase.OutQuad, 1.3,.8,
                   1.5,0, 2.2,0),
                VzT(A.Skew,      0,0, .45,.4, .7,-.3, .95,.35, 1.2,-.2,
                   1.45,0, 2.2,0),
                VzT(A.Open,      0,0, .4,.08, 1.35,.08, 1.5,0, 2.2,0),
                VzT(A.Lids,      0,0, .3,-.35, 1.4,-.35, 1.7,.1, 2.2,0),
                VzT(A.Closed,    0,1),
                VzT(A.Pupil,     0,0, 1.5,0, 1.7,.4, 2.2,.2),
                VzT(A.Shine,     0,0, 1.5,0, 1.7,.8, 2.2,.3),
                VzP(A.BrowUp,    0,0, 1.55,0, 1.7,.35, 2,.1, 2.2,0),
                VzP(A.Blush,     0,0, .6,.3, 1.6,.3, 2.2,0),
                VzT(A.HeadRoll,  0,0, .45,.06, .95,-.05, 1.4,.04, 1.7,0,
                   2.2,0),
                VzT(A.TailWag,   0,0, .4,1.6, 1.9,1.4, 2.2,0),
                VzT(A.TailRate,  0,0, .4,3.5, 1.9,3.5, 2.2,0));
        }

        // Patting the belly: the eyes close, a front paw comes in and pats a
        // few times while the body tips forward a little, then a small burp
        // with a puff of the cheeks and a round mouth. Cheeks blush
        // throughout.
        private static ActClip VzFedPat()
        {
            // CF_SWING_T sets the length, but every track here ends on a key at 2.6. If that
            // constant changes, the end keys must move with it, or tracks will stop short of the
            // clip's end or be cut off. The "pat" event at 1.42 lands on the first 0.08 peak of
            // A.NY, and the later peaks repeat every 0.24 s (1.66, 1.9). The "burp" event at 2.1
            // fires just before Puff, Open and Round all peak at 2.12.
            return VzOne("vale.fed.pat", CF_SWING_T, VzEv("pat", 1.42, "burp", 2.1),
                VzT(A.Lids, 0,0, .2,-.4, 1.2,-.4, 1.4,-1, ActEase.InQuad,
                    1.8,-1, 2.1,-.3, ActEase.OutQuad, 2.6,0),
                VzT(A.Closed, 0,-1),
                VzT(A.Smile, 0,1.2, 1.2,1.45, 2.6,1.2),
                VzT(A.Puff, 0,0, 1.9,0, 2,.35, 2.12,0, 2.6,0),
                VzT(A.Open, 0,0, 2.05,0, 2.12,.14, 2.25,0, 2.6,0),
                VzT(A.Round, 0,0, 2.05,0, 2.12,.6, 2.3,0, 2.6,0),
                VzP(A.Blush, 0,0, .5,.4, 2,.5, 2.6,0),
                VzP(A.BrowUp, 0,0, 2.05,0, 2.15,.3, 2.4,0, 2.6,0),
                VzT(A.NK, 0,0, 1.1,0, 1.3,.9, 2,.9, 2.3,0, 2.6,0),
                VzT(A.NX, 0,-.1, 2.3,-.1, 2.6,0),
                VzT(A.NZ, 0,.14, 2.3,.14, 2.6,0),
                VzT(A.NY, 0,.02, 1.3,.02, 1.42,.08, 1.54,.02, 1.66,.08,
                    1.78,.02, 1.9,.08, 2.02,.02, 2.3,.02, 2.6,0),
                VzT(A.Sx, 0,0, 1.3,0, 1.5,.03, 2.1,.03, 2.4,0, 2.6,0),
                VzT(A.Pitch, 0,0, 1.3,-3, 2.2,-3, 2.6,0));
        }

        // Savouring it: her eyes shut slowly and stay shut for a long beat
        // with a cat smile, pink cheeks, brows up, head tilted and the body
        // rocking gently, then they open again. Soft wag.
        private static ActClip VzFedSavour()
        {
            // The "savour" event at .3 falls while the lids are closing (shut by .2, InQuad) and
            // the smile is still building toward .4. The Roll keys rock +2, -2, +2 every 0.6 s and
            // come back to 0 by 2.4, so the body finishes upright as the eyes reopen.
            return VzOne("vale.fed.savour", 2.4, VzEv("savour", .3),
                VzT(A.Lids,      0,0, .2,-1, ActEase.InQuad, 1.9,-1,
                   2.2,-.1, ActEase.OutQuad, 2.4,0),
                VzT(A.Closed,    0,1),
                VzT(A.Smile,     0,1.1, .4,1.3, 1.9,1.35, 2.4,1.2),
                VzT(A.Cat,       0,0, .4,.45, 1.8,.45, 2.2,0, 2.4,0),
                VzT(A.Puff,      0,.3, 1,.2, 1.4,0, 2.4,0),
                VzP(A.Blush,     0,0, .5,.7, 1.9,.8, 2.4,0),
                VzT(A.BrowUp,    0,0, .4,.3, 1.9,.3, 2.4,0),
                VzT(A.BrowIn,    0,0, .4,.25, 1.9,.25, 2.4,0),
                VzT(A.HeadRoll,  0,0, .5,.1, 1.2,.14, 1.9,.1, 2.4,0),
                VzT(A.HeadPitch, 0,0, .5,-.06, 1.9,-.05, 2.4,0),
                VzT(A.Roll,      0,0, .6,2, 1.2,-2, 1.8,2, 2.4,0),
                VzT(A.TailWag,   0,0, .5,1, 2,.8, 2.4,0),
                VzT(A.TailRate,  0,0, .5,1, 2,1, 2.4,0));
        }

        #endregion

        #region What a gift draws

        // A gift in her hands. Her face opens first: pupils big and bright,
        // lids wide, brows up, a round gasping mouth and a little hop. Then
        // she closes her eyes and hugs it for a long beat, paws curled in,
        // cheeks pink, a small rocking nuzzle, and opens her eyes again.
        private static ActClip VzGiftHug()
        {
            // CF_SWING_T sets the length, and the tracks end at 2.6. Change both together. The
            // "gasp" event at .08 is the moment Round and Open peak. The "hug" event at .8 is when
            // NK and FK reach 1 and the body rocking starts. The A.Up hop peaks at .15, inside the
            // gasp, and lands by .3, before the eyes shut at .62.
            return VzOne("vale.gift.hug", CF_SWING_T, VzEv("gasp", .08, "hug", .8),
                // eyes: wide as she unwraps, then shut for the hug, then bright
                VzT(A.Lids,   0,0, .1,.6, ActEase.OutQuad, .5,.6, .62,-1,
                    ActEase.InQuad, 2,-1, 2.3,0, ActEase.OutQuad, 2.6,0),
                VzT(A.Closed, 0,1),
                VzT(A.Pupil,  0,0, .1,.5, .55,.5, 2.6,.2),
                VzT(A.Shine,  0,0, .1,1, .6,.8, 2.6,.4),
                // mouth: round gasp, then open smile at the unwrap
                VzT(A.Round, 0,0, .08,.5, .45,.3, .6,0, 2.6,0),
                VzT(A.Open,  0,0, .08,.35, .45,.3, .65,0, 2.6,0),
                VzT(A.Smile, 0,1, .1,.8, .5,1.2, .7,1.45, 2,1.4, 2.6,1.2),
                // brows up, cheeks pink
                VzT(A.BrowUp, 0,0, .1,.7, .5,.5, .8,.2, 2.6,0),
                VzP(A.Blush,  0,0, .6,.5, 1,1, 2.1,.9, 2.6,0),
                // paws: curled in close for the hug, then released
                VzT(A.NK, 0,0, .55,0, .8,1, ActEase.OutQuad, 2.1,1, 2.45,0, 2.6,0),
                VzT(A.NX, 0,-.14, 2.45,-.14, 2.6,0),
                VzT(A.NY, 0,.1, 2.45,.1, 2.6,0),
                VzT(A.NZ, 0,.16, 2.45,.16, 2.6,0),
                VzT(A.FK, 0,0, .55,0, .8,1, ActEase.OutQuad, 2.1,1, 2.45,0, 2.6,0),
                VzT(A.FX, 0,-.14, 2.45,-.14, 2.6,0),
                VzT(A.FY, 0,.12, 2.45,.12, 2.6,0),
                VzT(A.FZ, 0,.15, 2.45,.15, 2.6,0),
                // the little nuzzle: a small rocking of body and head during
                // the hug, plus the small hop at the gasp
                VzT(A.Roll, 0,0, .8,0, 1.2,4, 1.7,-4, 2.1,2, 2.5,0, 2.6,0),
                VzT(A.HeadRoll, 0,0, .8,.08, 1.2,.14, 1.7,-.1, 2.1,.08, 2.5,0, 2.6,0),
                VzT(A.Up, 0,0, .05,0, .15,.05, ActEase.OutQuad, .3,0, ActEase.InQuad, 2.6,0),
                VzT(A.Sy, 0,0, .05,-.03, .14,.04, .32,-.03, .45,0, .8,-.02, 2.1,-.02, 2.5,0, 2.6,0),
                // tail wag, eager
                VzT(A.TailWag, 0,0, .2,2, 2.2,1.5, 2.6,0),
                VzT(A.TailRate, 0,0, .2,4, 2.2,3, 2.6,0));
        }

        // A gift, hopping mode: face opens with the gift (eyes up, mouth open,
        // teeth showing, cheeks pink), then the body hops twice with a squash
        // on each landing, the paws lifting and the ears bobbing, then
        // settles.
        private static ActClip VzGiftHop()
        {
            // Events match the A.Up keys. Each "hop" fires at a peak (.37 and .93) and each "land"
            // where Up falls back to 0 (.6 and 1.15). The Sy squash bottoms at -.12 just after
            // each landing (.62 and 1.18), and NY/FY and the ears swing at the same times. Moving
            // a hop means moving all of these keys together.
            return VzOne("vale.gift.hop", 2.2, VzEv("hop", .37, "land", .6,
                    "hop", .93, "land", 1.15),
                VzT(A.Lids, 0,0, .1,.5, ActEase.OutQuad, 2,.3, 2.2,0),
                VzT(A.Pupil, 0,0, .1,.5, 2.2,.2),
                VzT(A.Shine, 0,0, .1,1, 2.2,.4),
                VzT(A.Smile, 0,1.2, .15,1.5, 2.2,1.3),
                VzT(A.Open, 0,0, .15,.4, .45,.5, .8,.35, 1.1,.5, 1.5,.3, 1.9,.1, 2.2,0),
                VzT(A.Teeth, 0,0, .2,.4, 1.8,.3, 2.2,0),
                VzT(A.Wide, 0,0, .2,.25, 1.8,.2, 2.2,0),
                VzT(A.BrowUp, 0,0, .1,.7, 1.8,.5, 2.2,0),
                VzP(A.Blush, 0,0, .3,.5, 1.8,.5, 2.2,0),
                VzT(A.Sy, 0,0, .15,-.1, .25,.08, .5,0, .62,-.12, .72,-.06,
                    .82,.08, 1.05,0, 1.18,-.12, 1.35,.02, 1.5,0, 2.2,0),
                VzT(A.Up, 0,0, .17,0, .37,.16, ActEase.OutQuad, .6,0,
                    ActEase.InQuad, .75,0, .93,.14, ActEase.OutQuad, 1.15,0,
                    ActEase.InQuad, 2.2,0),
                // paws lift with each hop and settle back afterwards
                VzT(A.NK, 0,0, .2,.9, 1.2,.9, 1.5,0, 2.2,0),
                VzT(A.NY, 0,.1, .35,.55, .6,.25, .93,.55, 1.15,.25, 1.5,.1, 2.2,0),
                VzT(A.NX, 0,.15, 1.5,.15, 2.2,0),
                VzT(A.NZ, 0,.05, 1.5,.05, 2.2,0),
                VzT(A.FK, 0,0, .2,.9, 1.2,.9, 1.5,0, 2.2,0),
                VzT(A.FY, 0,.1, .35,.55, .6,.25, .93,.55, 1.15,.25, 1.5,.1, 2.2,0),
                VzT(A.FX, 0,.15, 1.5,.15, 2.2,0),
                VzT(A.FZ, 0,.05, 1.5,.05, 2.2,0),
                // ears up, nodding
                VzT(A.EarPerk, 0,0, .2,.6, 1.5,.5, 2.2,0),
                VzT(A.EarL, 0,0, .4,-.25, .6,.3, .95,-.25, 1.15,.3, 1.4,0, 2.2,0),
                VzT(A.EarR, 0,0, .4,-.25, .6,.3, .95,-.25, 1.15,.3, 1.4,0, 2.2,0),
                VzT(A.TailWag, 0,0, .2,2.5, 1.8,2, 2.2,0),
                VzT(A.TailRate, 0,0, .2,5, 1.8,4, 2.2,0));
        }

        // A gift, turning mode: curious first. The brows go up, unevenly and
        // shifting, with a small round mouth, and the eyes turn away to the
        // gift and look it over while the head tilts side to side. Then she
        // looks back with a big smile, a blush and a small bounce, and the
        // tail starts wagging.
        private static ActClip VzGiftTurn()
        {
            // The "love" event at 2.2 is when Smile jumps from .5 to 1.45 and Shine to .8, right
            // after the gaze has started back (LookK leaves .7 at 2). LookX and HeadRoll share
            // their .6, 1.2 and 1.8 keys, so the eyes and the head tilt move together. NX/FX and
            // NY/FY swing in opposite directions on those same keys.
            return VzOne("vale.gift.turn", 2.8, VzEv("love", 2.2),
                // curious brows, slightly asymmetric
                VzT(A.Lids, 0,0, .15,.3, 2.2,.25, 2.8,0),
                VzT(A.BrowUp, 0,0, .2,.45, 1,.35, 1.6,.45, 2.2,.3, 2.8,0),
                VzT(A.BrowAsym, 0,0, .4,.35, 1,-.3, 1.6,.3, 2.2,0, 2.8,0),
                VzT(A.Round, 0,0, .2,.5, 1.8,.4, 2.1,0, 2.8,0),
                VzT(A.Open, 0,0, .2,.1, 1.8,.08, 2.1,0, 2.8,0),
                VzT(A.Smile, 0,1, .2,.5, 1.8,.5, 2.2,1.45, 2.8,1.25),
                VzT(A.Pupil, 0,0, .2,.35, 2.8,.2),
                VzT(A.Shine, 0,0, 2,.2, 2.2,.8, 2.8,.4),
                // gaze to the gift, looking it over, then back
                VzT(A.LookK, 0,0, .15,.7, 2,.7, 2.3,0, 2.8,0),
                VzT(A.LookY, 0,.45),
                VzT(A.LookX, 0,0, .6,.25, 1.2,-.25, 1.8,.2, 2.8,0),
                VzT(A.Lower, 0,0, 2.1,0, 2.3,.2, 2.8,.1),
                VzP(A.Blush, 0,0, 2.1,0, 2.4,.5, 2.8,0),
                // paws: held in while turning the gift over, then released
                VzT(A.NK, 0,0, .3,.9, 2.1,.9, 2.5,0, 2.8,0),
                VzT(A.NX, 0,-.1, .6,-.06, 1.2,-.14, 1.8,-.06, 2.5,-.1, 2.8,0),
                VzT(A.NY, 0,.12, .6,.18, 1.2,.08, 1.8,.16, 2.5,.12, 2.8,0),
                VzT(A.NZ, 0,.2, 2.5,.2, 2.8,0),
                VzT(A.FK, 0,0, .3,.9, 2.1,.9, 2.5,0, 2.8,0),
                VzT(A.FX, 0,-.1, .6,-.14, 1.2,-.06, 1.8,-.14, 2.5,-.1, 2.8,0),
                VzT(A.FY, 0,.12, .6,.08, 1.2,.18, 1.8,.08, 2.5,.12, 2.8,0),
                VzT(A.FZ, 0,.2, 2.5,.2, 2.8,0),
                // head tilts side to side while looking, then a small bounce
                VzT(A.HeadRoll, 0,0, .6,.2, 1.2,-.2, 1.8,.15, 2.3,0, 2.8,0),
                VzT(A.HeadPitch, 0,0, .3,.12, 2,.12, 2.3,-.05, 2.8,0),
                VzT(A.Up, 0,0, 2.15,0, 2.3,.04, ActEase.OutQuad, 2.45,0,
                    ActEase.InQuad, 2.8,0),
                VzT(A.TailWag, 0,0, 2.1,.3, 2.3,1.8, 2.8,0),
                VzT(A.TailRate, 0,0, 2.1,0, 2.3,3.5, 2.8,0));
        }

        #endregion

        #region What she heard

        // Huh? One brow goes up, a small round mouth, the head tilts with one
        // ear back and the other up, then it all eases back into a smile.
        private static ActClip VzHeardHuh()
        {
            // The "huh" event at .15 is when the brow, round mouth and lids reach their first
            // hold. HeadRoll uses OutBack to .35, so the tilt can overshoot before it settles at
            // -.26. EarR and EarL go in opposite directions (-.4 and .2) to put one ear back and
            // the other up.
            return VzOne("vale.heard.huh", 1.8, VzEv("huh", .15),
                VzT(A.BrowAsym, 0,0, .15,.5, ActEase.OutQuad, 1.2,.45, 1.8,0),
                VzT(A.BrowUp, 0,0, .15,.3, 1.2,.25, 1.8,0),
                VzT(A.Lids, 0,0, .1,.2, 1.2,.2, 1.8,0),
                VzT(A.Round, 0,0, .15,.4, .9,.35, 1.2,0, 1.8,0),
                VzT(A.Open, 0,0, .15,.08, .9,.06, 1.1,0, 1.8,0),
                VzT(A.Smile, 0,1, .15,.3, .9,.3, 1.3,.9, 1.8,1),
                VzT(A.Pupil, 0,0, .2,.2, 1.8,0),
                VzT(A.HeadRoll, 0,0, .1,0, .35,-.3, ActEase.OutBack, 1.2,-.26, 1.6,0, 1.8,0),
                VzT(A.EarR, 0,0, .2,-.4, 1.2,-.35, 1.8,0),
                VzT(A.EarL, 0,0, .2,.2, 1.2,.15, 1.8,0),
                VzT(A.HeadPitch, 0,0, .3,-.06, 1.3,-.05, 1.8,0));
        }

        // She hears something: both ears perk up at once, eyes a fraction
        // wider, a smile, and her body bobs up a little and settles.
        private static ActClip VzHeardPerk()
        {
            // Passing no events means this clip makes no sound. EarPerk uses OutBack to .1, so it
            // can snap past .7 before it holds. The body bob is small, peaking at .02 at .14, and
            // it is settled by .26.
            return VzOne("vale.heard.perk", 1.7, null,
                // eyes open wider, then ease back
                VzT(A.Lids, 0,0, .1,.35, ActEase.OutQuad, .9,.3, 1.3,.05, 1.7,0),
                VzT(A.Smile, 0,1, .3,1.35, 1.3,1.35, 1.7,1.15),
                VzT(A.Lower, 0,0, .35,.18, 1.3,.15, 1.7,.05),
                VzP(A.BrowUp, 0,0, .1,.45, .5,.2, 1.7,0),
                VzT(A.Shine, 0,0, .2,.5, 1.7,.2),
                // ears: perk snaps up and holds, then settles
                VzT(A.EarPerk, 0,0, .1,.7, ActEase.OutBack, 1.2,.6, 1.7,0),
                VzT(A.EarL, 0,0, .1,-.3, .3,-.2, 1.3,-.2, 1.7,0),
                VzT(A.EarR, 0,0, .1,-.3, .3,-.2, 1.3,-.2, 1.7,0),
                VzT(A.HeadPitch, 0,0, .12,-.1, ActEase.OutQuad, .4,-.06, 1.3,-.05, 1.7,0),
                // a small bob of the whole body
                VzT(A.Up, 0,0, .05,0, .14,.02, ActEase.OutQuad, .26,0,
                    ActEase.InQuad, 1.7,0),
                VzT(A.TailWag, 0,0, .3,1.2, 1.4,1, 1.7,0),
                VzT(A.TailRate, 0,0, .3,2.5, 1.4,2.5, 1.7,0));
        }

        // Who's that? An out-of-the-blue sound: a blink, a big smile, eyes
        // turn to the source, the head lifts toward it with a slight tilt,
        // ears perk.
        private static ActClip VzHeardLook()
        {
            // The "notice" event at .1 matches the start of the LookK turn and the round mouth.
            // The blink runs from .07 to .32. Lids are shut (-1) from .15 to .18, then open past
            // rest to .2 with OutQuad. The head lift (HeadPitch -.14) peaks at .4, after the blink
            // has finished.
            return VzOne("vale.heard.look", 2, VzEv("notice", .1),
                VzT(A.LookK, 0,0, .1,.6, ActEase.OutCubic, 1.6,.6, 2,0),
                VzT(A.LookX, 0,0),
                VzT(A.LookY, 0,-.3),
                VzT(A.Lids, 0,0, .07,0, .15,-1, ActEase.InQuad, .18,-1,
                    .32,.2, ActEase.OutQuad, 1.5,.15, 2,0),
                VzT(A.Smile, 0,1, .4,1.25, 1.6,1.3, 2,1.1),
                VzT(A.Round, 0,0, .1,.3, .35,0, 2,0),
                VzP(A.BrowUp, 0,0, .2,.35, .7,.15, 2,0),
                VzT(A.Pupil, 0,0, .3,.25, 2,0),
                VzT(A.HeadPitch, 0,0, .15,0, .4,-.14, ActEase.OutQuad, 1.5,-.12, 2,0),
                VzT(A.EarPerk, 0,0, .1,.5, 1.5,.4, 2,0),
                VzT(A.HeadRoll, 0,0, .5,.1, 1.5,.08, 2,0));
        }

        #endregion
    }
}
