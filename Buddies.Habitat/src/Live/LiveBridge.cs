using System;
using Buddies.Cards;
using Buddies.Core;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    /// <summary>Where one slot's actor is and what it is doing.</summary>
    public struct ActorView
    {
        public bool Walking;
        public bool Held;
        public bool Fright;
        public bool Asleep;
        public bool Dead;
        public bool Reaching;
        public bool Carrying;
        public bool FingerNear;
        public float Want;
        public PlayView Play;
    }

    /// <summary>What one slot is doing with its body this frame.</summary>
    public struct PlayView
    {
        public bool InBout;
        public int Phase;
        public bool Leads;
        public bool ShowMine;
        public long BoutRound;
        public long ShowRound;
        public int ShowSlot;
        public int React;
        public bool Puppet;

        public bool ByMoves;
        public bool Hard;
        public bool Friend;
        public bool Visible;

        public float Speed;
        public float Dist;
    }

    /// <summary>Move-kit drive for a play.</summary>
    public interface IValeMoves
    {
        void Prepare(UnityEngine.Camera eye);

        bool Play(ResidentView shower, ResidentView receiver, int playSlot, int react, int detail);
        bool Busy(ResidentView rv);
        void Tick(float dt);
        void StopAll();
        void Dispose();
    }

    /// <summary>Species-specific move kit with strike reporting.</summary>
    public interface ISpeciesMoves : IValeMoves
    {
        bool PlayWar(ResidentView shower, ResidentView receiver, int playSlot, Buddies.Evolution.Pixels.Entity war, int react, int detail, bool summonAtStrike);
        /// <summary>
        /// Called with shower, receiver, play slot and a flag; replacing it drops any earlier
        /// handler.
        /// </summary>
        Action<ResidentView, ResidentView, int, bool> Strike { get; set; }
        float StrikePeakIn { get; }
        float StrikeEndIn { get; }
        string LastIdentity { get; }
        long StrikeCount { get; }
    }

    /// <summary>One piece of a habitat's set dressing.</summary>
    public struct StructurePart
    {
        public string Kit;
        public bool Scenery;
        public float X, Y, Z;
        public float Rx, Ry, Rz;
        public float Sx, Sy, Sz;
        public bool Ground;
        public bool HearthKit;
        public bool CraftBridge;
    }

    /// <summary>Summon form codes.</summary>
    internal static class SummonForms
    {
        public const int BIPEDAL = 0;
        public const int QUADRUPEDAL = 1;
        public const int AERIAL = 2;
        public const int SERPENTINE = 3;
        public const int ARACHNOID = 4;
        public const int GEOMETRIC = 5;
        public const int MONOLITHIC = 6;
        public const int AMORPHOUS = 7;
    }

    public enum SummonKind { Offence, Defence }

    /// <summary>Which move a showing opens with.</summary>
    public enum SummonMove { Auto = -1, Basic, Tactical, Heavy, Ultimate, Guard, Strike = Basic }

    /// <summary>The vale's reaction vocabulary.  Byte values are the wire ordinals.</summary>
    public enum ValeCue : byte
    {
        Noticed = 0, PetRefused, Praised, Fed, Gift, LessonGood, LessonBad,
        BuildCheer, SetDown, Ended, Reborn,
        LessonWatch,
        AskPounce, AskSide, AskToy,
        Asked, AnswerNo,
        WordLearned,
        FriendMeet,
        /// <summary>
        /// Count is not a cue; it gives the number of real cues and must stay last.
        /// </summary>
        Count
    }

    /// <summary>Optional move-kit hook; unset means no move-kit drive.</summary>
    public static class ValeMoves
    {
        /// <summary>
        /// Static hook with no lock; null leaves plays without move-kit drive, so callers must
        /// check it before use.
        /// </summary>
        public static IValeMoves Impl;
    }

    /// <summary>Idle-bit vocabulary (the actor's ambient urge).</summary>
    public static class PlanGlyph
    {
        /// <summary>
        /// Values run 0 to 16 with no gaps, so they can index arrays sized by COUNT.
        /// </summary>
        public const int NONE = 0, SPOT = 1, HOME = 2, MAKE = 3, FRIEND = 4,
            GIFT = 5, WATER = 6, BED = 7, SEAT = 8, WAVE = 9, CANOPY = 10,
            SUN = 11, HOLLOW = 12, PEAK = 13, BERRY = 14, MEADOW = 15, KIND = 16;
        /// <summary>
        /// Must equal one more than the highest glyph value; adding a glyph means raising it.
        /// </summary>
        public const int COUNT = 17;
    }
}
