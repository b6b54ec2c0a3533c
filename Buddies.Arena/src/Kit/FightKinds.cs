using Buddies.Evolution.Pixels;

namespace Buddies.Arena.Kit
{
    /// <summary>Ease curve of a choreography key segment (Eases.Apply).</summary>
    public enum Ease
    {
        Linear, InQuad, OutQuad, InOutQuad, OutCubic, InCubic, OutBack, InBack, OutElastic, Step,
    }

    /// <summary>
    /// A choreography channel (ChoreoFrame holds 35). Root: Fwd/Up/Side move the body in its own
    /// frame (1/60 units), Pitch/Yaw/Roll turn it (degrees), Sx/Sy/Sf stretch it; the N* and F*
    /// channels lean the near and far limbs out (Fwd/Up/Side) and reach them (K); the rest are the
    /// body's and face's accents.
    /// </summary>
    public enum Ch
    {
        Fwd, Up, Side, Pitch, Yaw, Roll, Sx, Sy, Sf,
        NFwd, NUp, NSide, NK, FFwd, FUp, FSide, FK,
        Crouch, ChestUp, HeadDrop, ArmTuck, EarDroop, EarPerk, Tail, Wing, Tremor,
        Brow, Mouth, Squint, EyeGlow,
    }

    /// <summary>
    /// What a fighter reacts to. FightActor reads the first 29 (the Hurt* run stays contiguous
    /// from index 9, in FightActor.Cache's order); the later ones are sound-side beats it drops.
    /// </summary>
    public enum FightCue
    {
        Intro, Windup, Shout,
        AfterHit, AfterCrit, AfterWeak, AfterResist, AfterImmune, AfterMiss,
        HurtLight, HurtHeavy, HurtCrit, HurtWeak, HurtResist, HurtImmune, HurtGuarded,
        DodgeAfter, StatusOn, StatusOff, LowHp, NoEnergy, KoFall, Recover,
        RoundWon, RoundLost, MatchWon, MatchLost, RivalGloat, RivalSulk,
        SwingWoosh, Thud, Shake, FighterWhiff, DodgeWhoosh,
    }

    /// <summary>The fighter's classified read of one frame, handed to FightActor.Tick.</summary>
    public struct FightRead
    {
        /// <summary>The playing clip's kind (FightActor.K_*), its 0..1 progress and play serial.</summary>
        public int Clip;
        public float ClipP;
        public int ClipSerial;
        /// <summary>The base noun (FightActor.B_*).</summary>
        public int Base;
        /// <summary>KO fall progress 0..1, or -1 standing.</summary>
        public float KoP;
        /// <summary>Health 0..1.</summary>
        public float Hp;
        public bool Defeated, Idle;
        public bool Burn, Freeze, Poison, Stun, Shock, Jam, Phase;
        /// <summary>The choreography's face accents: mouth 0..1, squint 0..1, brow -1..1.</summary>
        public float Mouth, Squint, Brow;
    }

    /// <summary>How a move reaches its target.</summary>
    public enum Delivery
    {
        Contact, MeleeBody, Projectile, Bolt, Stream, Cast, CastSelf, Area,
    }

    /// <summary>What follows the end of a fight in a mode plan.</summary>
    public enum NextKind
    {
        Round, Match, Deploy, Choose, Survival, Over, FoeDown,
    }

    /// <summary>A plan's verdict on one fight's end (ModePlan.OnEnd).</summary>
    public struct Next
    {
        public NextKind Kind;
        public int Winner;
        /// <summary>The side that lost a card, or -1.</summary>
        public int Side;
        public string Label, Sub;
    }

    /// <summary>Beat kinds a TurnScript reconstructs from the engine's log.</summary>
    public enum BeatKind
    {
        Attack, Guard, Catalyst, Refract, Heal, Tick, Skip, Fail, Apply, Expire, Passive, Ko,
    }

    /// <summary>One visible moment of a turn, with both sides' hp and energy after it.</summary>
    public sealed class Beat
    {
        public BeatKind Kind;
        public int Actor, Target;
        public string Action, Msg, Status, Move, Element, Outcome, Affinity;
        public int Stacks, Amount;
        public bool Guarded;
        public int Hp0, Hp1, En0, En1;
    }

    /// <summary>A slot's shipped reaction feel (MoveTune's defaults).</summary>
    public struct SlotFeel
    {
        public float HitStop, Trauma, Knock, Hold;
    }

    /// <summary>Finds the card a seed stands for on a side (a living buddy's own sheet), or null for the seed's.</summary>
    public delegate Entity CardResolver(string seed, int side, bool ally);
}
