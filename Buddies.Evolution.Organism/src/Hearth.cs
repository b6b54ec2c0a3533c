/*
 * Data shapes for homes: decor, dwelling and hearth-act views, the DecorBy source codes, and the
 * HearthFirst single-bit flags that can be combined in one int by OR.
 */
using System;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// These are consecutive codes 0 to 2, not bits.
    /// </summary>
    public static class DecorBy
    {
        public const int OWN = 0;
        public const int FRIEND = 1;
        public const int OPERATOR = 2;
    }

    public struct DecorView
    {
        public int Kind;
        public int Var;
        public int Hue;
        public int Slot;
        /// <summary>
        /// A default DecorView has ByKind 0, the same value as DecorBy.OWN.
        /// </summary>
        public int ByKind;
        public long Tick;
    }

    public struct DwellingView
    {
        public int Id;
        public int Index;
        public int Form;
        public int Group;
        public int Hue;
        public int Door;
        public int Window;
        public int Stage;
        public int Parts;
        public int PartsSet;
        public int DecorCount;
        public int Softness;
        public int Nights;
        public int Guests;
        public int Stamp;
        public double X;
        public double Y;
        public double Rw;
        public string Owner;
        public bool Memorial;
        public bool Away;
        public bool Lit;
        /// <summary>
        /// Memorial, Away, Lit and OwnerHome are separate bools, so any mix of them can be set at
        /// once.
        /// </summary>
        public bool OwnerHome;
        public long Done;
        public int Den;
    }

    public struct HearthActView
    {
        public int Act;
        public int Home;
        public int Slot;
        public int Part;
        public long ActRound;
        public double X;
        public double Y;
        public bool InBed;
        public bool Inside;
    }

    /// <summary>
    /// There are fourteen flags on bits 0 to 13 (1 to 8192). A value of 12 means HOME_DONE and
    /// FIRST_NIGHT together.
    /// </summary>
    public static class HearthFirst
    {
        public const int CHOSE = 1;
        public const int FIRST_PIECE = 2;
        public const int HOME_DONE = 4;
        public const int FIRST_NIGHT = 8;
        public const int DECORATED = 16;
        public const int GUEST = 32;
        public const int VISITED = 64;
        public const int HUT = 128;
        public const int FIRE = 256;
        public const int GIFT_HOME = 512;
        public const int REARRANGED = 1024;
        public const int TENDED = 2048;
        public const int BED_MADE = 4096;
        public const int HELPED = 8192;
    }
}
