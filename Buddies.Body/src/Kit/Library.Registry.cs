/*
 * Sets up the animation library's registration. Most Register methods pass a list of names to
 * ActRegistry.AllowBig and define clip groups through Group or GroupW, each pairing a dotted name
 * with an array of variant clips built by factory methods. RegisterVerbs, RegisterTouch and
 * RegisterArena call argument-free builders instead. Publish turns the static _faces and _groups
 * lists into FaceRegistry and ActRegistry entries, so it hands over only what those lists hold
 * when it runs. Variant order in each array stays as written, and for GroupW it matters, because
 * weights line up with variants by index.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Body.Kit {
    public static partial class Library {
        /// <summary>
        /// Every factory method is invoked each time this runs, and groups are defined in the order
        /// written.
        /// </summary>
        static void RegisterVale() {
            // Each of the twelve listed names is defined as a group below. Groups such as
            // "vale.noticed" or "vale.pet" are defined without being listed.
            ActRegistry.AllowBig(new string[] { "vale.play.laugh", "vale.praised", "vale.gift", "vale.landmark", "vale.build.cheer", "vale.lift.happy", "vale.lift.scared", "vale.startle", "vale.pain", "vale.sleep.enter", "vale.sleep.wake", "vale.talk" });
            // Group receives no weight array, unlike the GroupW calls below.
            Group("vale.noticed", new ActClip[] { VzNoticedLook(), VzNoticedTilt(), VzNoticedShy(), VzNoticedWave() });
            Group("vale.finger.happy", new ActClip[] { VzFingerBright(), VzFingerHopeful(), VzFingerGiddy() });
            Group("vale.finger.wary", new ActClip[] { VzWaryWide(), VzWarySquint(), VzWaryNervous() });
            Group("vale.pet", new ActClip[] { VzPetMelt(), VzPetGiggle(), VzPetPurr(), VzPetWiggle() });
            Group("vale.pet.end", new ActClip[] { VzPetEndSigh(), VzPetEndNuzzle(), VzPetEndShake() });
            Group("vale.pet.refused", new ActClip[] { VzRefusedDodge(), VzRefusedPout(), VzRefusedGiggle() });
            // Five weights for five variants, matched by index: the spin variant gets 0.7 and the
            // others 1.
            GroupW("vale.praised", new float[] { 1f, 1f, 1f, 0.7f, 1f }, new ActClip[] { VzPraisedProud(), VzPraisedBashful(), VzPraisedVictory(), VzPraisedSpin(), VzPraisedGiggle() });
            Group("vale.lift.happy", new ActClip[] { VzLiftKick(), VzLiftWee(), VzLiftArmsUp() });
            Group("vale.lift.scared", new ActClip[] { VzLiftEep(), VzLiftCling(), VzLiftFrozen() });
            Group("vale.setdown", new ActClip[] { VzSetOof(), VzSetShake(), VzSetDust(), VzSetSettle() });
            Group("vale.offer", new ActClip[] { VzOfferEager(), VzOfferLick(), VzOfferPlead() });
            Group("vale.fed", new ActClip[] { VzFedChew(), VzFedYum(), VzFedPat(), VzFedSavour() });
            Group("vale.gift", new ActClip[] { VzGiftHug(), VzGiftHop(), VzGiftTurn() });
            Group("vale.heard", new ActClip[] { VzHeardHuh(), VzHeardPerk(), VzHeardLook() });
            // Each VzBabble call receives its own member name, a character pattern and a distinct
            // index from 0 to 3.
            Group("vale.talk", new ActClip[] { VzBabble("vale.talk.chatter", "aOe_iuA_oe__", 0), VzBabble("vale.talk.ask", "eiAo_uuO_aeE___", 1), VzBabble("vale.talk.excited", "OaOa_eiu_Aa__", 2), VzBabble("vale.talk.muse", "u_o_uO__ai_E__", 3) });
            Group("vale.sleep.enter", new ActClip[] { VzSleepNod(), VzSleepYawn(), VzSleepSway() });
            Group("vale.sleep.wake", new ActClip[] { VzWakeFlutter(), VzWakeStretch(), VzWakeBleary() });
            Group("vale.pain", new ActClip[] { VzPainWince(), VzPainOw(), VzPainFlinch() });
            Group("vale.startle", new ActClip[] { VzStartleJump(), VzStartleFreeze(), VzStartleCover() });
            Group("vale.hungry", new ActClip[] { VzHungryRub(), VzHungryWistful(), VzHungryLick() });
            Group("vale.home", new ActClip[] { VzHomeSigh(), VzHomeNestle() });
            Group("vale.landmark", new ActClip[] { VzLandmarkOoh(), VzLandmarkGasp(), VzLandmarkPeer() });
            // Four weights match four variants; the tears variant gets 0.6 against 1 for the rest.
            GroupW("vale.play.laugh", new float[] { 1f, 1f, 1f, 0.6f }, new ActClip[] { VzLaughBelly(), VzLaughGiggle(), VzLaughChuckle(), VzLaughTears() });
            Group("vale.meet", new ActClip[] { VzMeetWave(), VzMeetFlash(), VzMeetNuzzle() });
            Group("vale.meet.shy", new ActClip[] { VzShyPeek(), VzShyWave() });
            Group("vale.lesson.watch", new ActClip[] { VzWatchTongue(), VzWatchChin() });
            Group("vale.lesson.good", new ActClip[] { VzGoodAha(), VzGoodNod(), VzGoodClap() });
            Group("vale.lesson.bad", new ActClip[] { VzBadBleh(), VzBadScrunch(), VzBadGag() });
            Group("vale.build.carry", new ActClip[] { VzCarryTongue(), VzCarryStrain() });
            Group("vale.build.cheer", new ActClip[] { VzCheerV(), VzCheerPump(), VzCheerDance() });
            Group("vale.ended", new ActClip[] { VzEndedClose(), VzEndedRest() });
            Group("vale.reborn", new ActClip[] { VzRebornFlutter(), VzRebornWonder() });
        }

        /// <summary>
        /// Each Verb builder runs once, in the order listed. The ten AllowBig names share a
        /// "vale.v." prefix, and this method defines no group of its own.
        /// </summary>
        static void RegisterVerbs() {
            ActRegistry.AllowBig(new string[] { "vale.v.stretch", "vale.v.yawn", "vale.v.sneeze", "vale.v.joyHop", "vale.v.jump", "vale.v.play", "vale.v.surprise", "vale.v.fearCower", "vale.v.hurt", "vale.v.attack" });
            VerbStretch();
            VerbYawn();
            VerbSniff();
            VerbScratch();
            VerbGroom();
            VerbPonder();
            VerbLookUp();
            VerbWiggle();
            VerbShakeOff();
            VerbShiver();
            VerbPant();
            VerbSneeze();
            VerbJoyHop();
            VerbNuzzle();
            VerbSulk();
            VerbContent();
            VerbSurprise();
            VerbFearCower();
            VerbAngerPuff();
            VerbPlayBow();
            VerbGreetOther();
            VerbSniffOther();
            VerbHuddle();
            VerbLimp();
            VerbLickWound();
            VerbStagger();
            VerbCollapse();
            VerbRecover();
            VerbQueasy();
            VerbFeverShiver();
            VerbLieStill();
            VerbJump();
            VerbSit();
            VerbRun();
            VerbGrab();
            VerbPlay();
            VerbLove();
            VerbPat();
            VerbAttack();
            VerbHurt();
        }

        /// <summary>
        /// No AllowBig call here; the sixteen builders run in the order listed.
        /// </summary>
        static void RegisterTouch() {
            TouchSmile();
            TouchPurse();
            TouchBrowFlick();
            TouchGlance();
            TouchSlowBlink();
            TouchHum();
            TouchSigh();
            TouchLick();
            TouchScrunch();
            TouchPuff();
            TouchBlep();
            TouchYawnlet();
            TouchSneeze();
            TouchHiccup();
            TouchLookCam();
            TouchIdleBody();
        }

        /// <summary>
        /// Unlike the other Register methods, AllowBig runs here after every builder call rather
        /// than before. Its twenty names all begin with "fight.".
        /// </summary>
        static void RegisterArena() {
            ArenaIntro();
            ArenaStance();
            ArenaWindup();
            ArenaShout();
            ArenaAfter();
            ArenaHurt();
            ArenaDodge();
            ArenaStatus();
            ArenaLowEnergy();
            ArenaKo();
            ArenaRecover();
            ArenaRound();
            ArenaMatch();
            ArenaRival();
            ActRegistry.AllowBig(new string[] { "fight.intro", "fight.windup", "fight.shout", "fight.after.crit", "fight.after.weak", "fight.after.immune", "fight.hurt.heavy", "fight.hurt.crit", "fight.hurt.weak", "fight.hurt.guarded", "fight.dodge.after", "fight.status.burn", "fight.status.freeze", "fight.status.shock", "fight.ko.fall", "fight.round.won", "fight.match.won", "fight.match.lost", "fight.rival.gloat", "fight.rival.sulk" });
        }

        /// <summary>
        /// "card.wake" is on the AllowBig list, while "scan.awaken" is grouped without being
        /// listed.
        /// </summary>
        static void RegisterCard() {
            ActRegistry.AllowBig(new string[] { "card.wake" });
            Group("card.wake", new ActClip[] { CzWakeYawn(), CzWakeWave(), CzWakeRub() });
            Group("scan.awaken", new ActClip[] { CzAwakenShy(), CzAwakenDelight(), CzAwakenWonder() });
        }

        /// <summary>
        /// All seven listed names are also group names below. "play.tumble", with six variants, is
        /// the largest group in this method.
        /// </summary>
        static void RegisterPlay() {
            ActRegistry.AllowBig(new string[] { "play.bellyup", "play.tumble", "play.flop", "play.tagged", "play.wrestle", "play.part", "play.standup" });
            Group("play.ask", new ActClip[] { PlAskHopeful(), PlAskBow(), PlAskBounce() });
            Group("play.pounce", new ActClip[] { PlPounceWiggle(), PlPounceQuick(), PlPounceStalk() });
            Group("play.sidestep", new ActClip[] { PlSideHop(), PlSideArch(), PlSideBounce() });
            Group("play.bellyup", new ActClip[] { PlBellyRoll(), PlBellyKick() });
            Group("play.standup", new ActClip[] { PlStandRear(), PlStandBox(), PlStandHug() });
            Group("play.swat", new ActClip[] { PlSwatBat(), PlSwatFlurry(), PlSwatTap() });
            Group("play.wrestle", new ActClip[] { PlWrestleRock(), PlWrestleTussle() });
            Group("play.flop", new ActClip[] { PlFlopSwoon(), PlFlopLimp() });
            Group("play.tumble", new ActClip[] { PlTumbleBack(), PlTumbleSpin(), PlTumbleBounce(), PlRollBarrel(), PlRollSomersault(), PlRollRock() });
            Group("play.groom", new ActClip[] { PlGroomLick(), PlGroomScratch(), PlGroomLook() });
            Group("play.run", new ActClip[] { PlRunDash(), PlRunChase() });
            Group("play.tagged", new ActClip[] { PlTaggedHop(), PlTaggedSpin() });
            Group("play.part", new ActClip[] { PlPartNuzzle(), PlPartBounce(), PlPartCheer() });
            Group("play.no", new ActClip[] { PlNoTurn(), PlNoShake() });
            Group("play.show", new ActClip[] { PlShowJab(), PlShowSlam(), PlShowFeint(), PlShowCharge(), PlShowBrace() });
            Group("play.dodge", new ActClip[] { PlDodgeHop(), PlDodgeDuck() });
            Group("play.guard", new ActClip[] { PlGuardBrace(), PlGuardShield() });
        }

        /// <summary>
        /// Only "wilds.splash" and "wilds.dance" are listed, and both are defined as groups below.
        /// </summary>
        static void RegisterWilds() {
            ActRegistry.AllowBig(new string[] { "wilds.splash", "wilds.dance" });
            Group("wilds.dig", new ActClip[] { WdDigPaws(), WdDigNose(), WdDigEager() });
            Group("wilds.bury", new ActClip[] { WdBuryPat(), WdBuryTuck(), WdBuryProud() });
            Group("wilds.fake", new ActClip[] { WdFakeSly(), WdFakePeek() });
            Group("wilds.huh", new ActClip[] { WdHuhTilt(), WdHuhLook(), WdHuhShrug() });
            Group("wilds.stalk", new ActClip[] { WdStalkLow(), WdStalkCreep() });
            Group("wilds.watch", new ActClip[] { WdWatchRapt(), WdWatchTilt() });
            Group("wilds.hold", new ActClip[] { WdHoldCup(), WdHoldPeek() });
            Group("wilds.splash", new ActClip[] { WdSplashStomp(), WdSplashSlap() });
            Group("wilds.shake", new ActClip[] { WdShakeDog(), WdShakeQuick() });
            Group("wilds.shakeplant", new ActClip[] { WdPlantRear(), WdPlantBump() });
            Group("wilds.give", new ActClip[] { WdGiveOffer(), WdGiveShy() });
            Group("wilds.huddle", new ActClip[] { WdHuddleCosy(), WdHuddleLean() });
            Group("wilds.bask", new ActClip[] { WdBaskSun(), WdBaskStretch() });
            Group("wilds.shelter", new ActClip[] { WdShelterWait(), WdShelterPeek() });
            Group("wilds.dance", new ActClip[] { WdDanceHop(), WdDanceSpin(), WdDanceSway() });
            Group("wilds.catch", new ActClip[] { WdCatchTongue(), WdCatchPaw() });
            Group("wilds.breeze", new ActClip[] { WdBreezeSway(), WdBreezeStretch() });
        }

        /// <summary>
        /// Only "hearth.stretch" is listed, matching one of the ten groups defined here.
        /// </summary>
        static void RegisterHearth() {
            ActRegistry.AllowBig(new string[] { "hearth.stretch" });
            Group("hearth.setin", new ActClip[] { HhSetPat(), HhSetWeave(), HhSetPress() });
            Group("hearth.fumble", new ActClip[] { HhFumbleSlip(), HhFumbleCatch() });
            Group("hearth.makebed", new ActClip[] { HhBedCircle(), HhBedFluff() });
            Group("hearth.arrange", new ActClip[] { HhArrLow(), HhArrMid(), HhArrHigh() });
            Group("hearth.admire", new ActClip[] { HhAdmireSit(), HhAdmireDream() });
            Group("hearth.stretch", new ActClip[] { HhStretchBig(), HhStretchShake() });
            Group("hearth.practice", new ActClip[] { HhPracEager(), HhPracProud() });
            Group("hearth.warm", new ActClip[] { HhWarmCosy(), HhWarmSway() });
            Group("hearth.tend", new ActClip[] { HhTendBow(), HhTendHush() });
            Group("hearth.gifthome", new ActClip[] { HhGiftOffer(), HhGiftShy() });
        }

        /// <summary>
        /// "craft.slide", "craft.swing" and "craft.invent" are listed and each is grouped later in
        /// this method; the other seventeen groups are not listed.
        /// </summary>
        static void RegisterCraft() {
            ActRegistry.AllowBig(new string[] { "craft.slide", "craft.swing", "craft.invent" });
            Group("craft.make", new ActClip[] { CfMakePat(), CfMakeWeave(), CfMakeStack(), CfMakePlace() });
            Group("craft.teach", new ActClip[] { CfTeachShow(), CfTeachNod() });
            Group("craft.tinker", new ActClip[] { CfTinkerFiddle(), CfTinkerKnot(), CfTinkerTurn() });
            Group("craft.study", new ActClip[] { CfStudyTilt(), CfStudyPeer() });
            Group("craft.survey", new ActClip[] { CfSurveyLook(), CfSurveySit(), CfSurveySniff() });
            Group("craft.water", new ActClip[] { CfWaterPour(), CfWaterSprinkle() });
            Group("craft.weed", new ActClip[] { CfWeedTug(), CfWeedPluck() });
            Group("craft.harvest", new ActClip[] { CfHarvestShake(), CfHarvestCatch() });
            Group("craft.sit", new ActClip[] { CfSitChat(), CfSitListen() });
            Group("craft.seated", new ActClip[] { CfSeatedRest(), CfSeatedSway() });
            Group("craft.slide", new ActClip[] { CfSlideWide(), CfSlideHold() });
            Group("craft.swing", new ActClip[] { CfSwingKick(), CfSwingLean() });
            Group("craft.push", new ActClip[] { CfPushPush(), CfPushJoy() });
            Group("craft.fly", new ActClip[] { CfFlyHold(), CfFlyTug() });
            Group("craft.look", new ActClip[] { CfLookShade(), CfLookTiptoe() });
            Group("craft.hunt", new ActClip[] { CfHuntScan(), CfHuntSniff() });
            Group("craft.climb", new ActClip[] { CfClimbEffort(), CfClimbEager() });
            Group("craft.wade", new ActClip[] { CfWadeLift(), CfWadeSplashy() });
            Group("craft.give", new ActClip[] { CfGiveWait(), CfGiveShy() });
            Group("craft.invent", new ActClip[] { CfInventSpark(), CfInventGasp() });
        }

        // hands the collected faces and groups to their registries
        static void Publish() {
            // Each face's FV pairs are split into two index-aligned arrays. Values (x, 0.5), (y,
            // 1) give channels [x, y] and amounts [0.5, 1].
            for (int i = 0; i < _faces.Count; i++) {
                FaceDef face = _faces[i];
                // A face with null Values is still registered, with two empty arrays, rather than
                // skipped.
                FV[] values = face.Values ?? new FV[0];
                A[] channels = new A[values.Length];
                float[] amounts = new float[values.Length];
                for (int k = 0; k < values.Length; k++) {
                    channels[k] = values[k].Ch;
                    amounts[k] = values[k].V;
                }
                FaceRegistry.Register(new FaceTarget(face.Name, channels, amounts));
            }
            // Groups reach ActRegistry in list order, with their weights passed exactly as stored,
            // null or not.
            for (int i = 0; i < _groups.Count; i++) {
                GroupDef group = _groups[i];
                ActRegistry.Register(group.Name, group.Weights, group.Variants);
            }
        }

        /// <summary>
        /// Static, so definitions accumulate across calls and persist for the process; Publish
        /// reads them as they stand.
        /// </summary>
        static readonly List<FaceDef> _faces = new List<FaceDef>();
        static readonly List<GroupDef> _groups = new List<GroupDef>();
        /// <summary>
        /// The ordinal comparer makes names match exactly and case-sensitively.
        /// </summary>
        static readonly HashSet<string> _names = new HashSet<string>(StringComparer.Ordinal);
        static readonly object _lock = new object();

        /// <summary>
        /// Holds two doubles T0 and Dt, two more A and B, and a count N; the type is private to
        /// Library.
        /// </summary>
        sealed class CzWave {
            public double T0;
            public double Dt;
            public double A;
            public double B;
            public int N;
        }

        /// <summary>
        /// Has the same fields as CzWave but is a distinct type, so a value of one cannot be
        /// assigned to the other.
        /// </summary>
        sealed class VzWave {
            public double T0;
            public double Dt;
            public double A;
            public double B;
            public int N;
        }

        /// <summary>
        /// One pair of channel and amount; Publish copies Ch into the channel array and V into the
        /// amount array.
        /// </summary>
        public struct FV {
            public A Ch;
            public float V;
            public FV(A ch, float v) {
                Ch = ch;
                V = v;
            }
        }

        /// <summary>
        /// A named face whose Values may be null, which Publish treats as no values.
        /// </summary>
        public sealed class FaceDef {
            public string Name;
            public FV[] Values;
        }

        /// <summary>
        /// A group's name, variant clips and per-variant weights, handed to ActRegistry.Register
        /// unchanged.
        /// </summary>
        public sealed class GroupDef {
            public string Name;
            public ActClip[] Variants;
            public float[] Weights;
        }
    }
}
