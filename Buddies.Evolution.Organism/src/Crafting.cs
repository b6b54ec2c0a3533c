/*
 * Plain data shapes for crafting: view and read structs for acts, things, parts, slots and
 * knowledge, plus int code sets. CraftFirst and ThingState are single-bit values, so several can
 * be combined in one int by OR. CraftCmdKind holds two plain codes.
 */
using System;

namespace Buddies.Evolution.Organism
{
    public struct CraftActView
    {
        public int Act;
        public int Thing;
        public int Recipe;
        public long ActRound;
        public long ActEnd;
        public double X;
        public double Y;
        public bool Owned;
        public int Carrying;
    }

    public static class CraftCmdKind
    {
        public const int WATER = 1;
        public const int WEED = 2;
    }

    /// <summary>
    /// Each flag doubles the one before it, covering bits 0 to 23 (1 to 8388608). The next free bit
    /// is 16777216, and an int holds flags up to bit 30 before the sign bit.
    /// </summary>
    public static class CraftFirst
    {
        public const int INVENTED = 1;
        public const int MADE = 2;
        public const int TRINKET = 4;
        public const int GAVE = 8;
        public const int TAUGHT = 16;
        public const int LEARNED = 32;
        public const int CHOSE_SPOT = 64;
        public const int CLIMBED = 128;
        public const int SLID = 256;
        public const int SWUNG = 512;
        public const int KITE = 1024;
        public const int WATERED = 2048;
        public const int BED = 4096;
        public const int CROSSED = 8192;
        public const int LOOKOUT = 16384;
        public const int HUNG_OUT = 32768;
        public const int HELPED = 65536;
        public const int STUDIED = 131072;
        public const int WADED = 262144;
        public const int HARVESTED = 524288;
        public const int PUSHED = 1048576;
        public const int GOT_GIFT = 2097152;
        public const int CAMPED = 4194304;
        public const int WARMED_BY_LAVA = 8388608;
    }

    public static class ThingState
    {
        /// <summary>
        /// There are three combinable bits: a state of 5 is LIT and CARRIED, and 7 is all three.
        /// </summary>
        public const int LIT = 1;
        public const int FULL = 2;
        public const int CARRIED = 4;
    }

    public struct ThingView
    {
        public int Id;
        public int Index;
        public int Recipe;
        public int Home;
        public int Place;
        public int Rot;
        public int Stage;
        public int Parts;
        public int PartsSet;
        public int Hue;
        public int Group;
        public int State;
        public int Contents;
        public int Variant;
        public int Neat;
        public double X;
        public double Y;
        public string Maker;
        public long Done;
    }

    public struct PartDef
    {
        public int Role;
        public int Seg;
        public int Course;
        public int Mat;
        /// <summary>
        /// Arrays are references, so copying a PartDef shares one Supports array. A default PartDef
        /// has Supports null.
        /// </summary>
        public int[] Supports;
    }

    public struct SlotDef
    {
        public int Kind;
        public int Seg;
        public double T;
        public double In;
        public double H;
        public int Group;
        public int Idx;
    }

    public struct KnowRead
    {
        public int Known;
        public int Invented;
        public int Climb;
        public int Skill;
        public int Teachers;
        public int Made;
        public int Trinkets;
        public int Given;
        public int Taught;
        public int Studied;
        /// <summary>
        /// In a default KnowRead, Has is false and every count is zero.
        /// </summary>
        public bool Has;
    }
}
