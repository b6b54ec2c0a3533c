/*
 * Value snapshots of the world: camp, deck, flora, giant, ground, pond, pool, weather and mark
 * reads. In a default value, every bool, including the Has flag on CampRead and GroundRead, is
 * false.
 */
using System;

namespace Buddies.Evolution.Organism
{
    public struct CampRead
    {
        public bool Has;
        public bool Set;
        public bool At;
        public double X;
        public double Y;
        public int Why;
        public int Camped;
        public int Remembered;
        public long Since;
        public long Until;
    }

    public struct DeckRead
    {
        /// <summary>
        /// A deck has two ends, A and B. Each end has an X and Y (AX, AY and BX, BY), a Z and a
        /// cell.
        /// </summary>
        public double AX;
        public double AY;
        public double BX;
        public double BY;
        public double W;
        public double ZA;
        public double ZB;
        public double Sag;
        public double Len;
        public int Form;
        public int CellA;
        public int CellB;
    }

    public struct FloraView
    {
        public int Id;
        public int Fam;
        public int Stage;
        public int Var;
        /// <summary>
        /// Grow01, Hp01 and Pollen01 are floats, while the position is double.
        /// </summary>
        public float Grow01;
        public float Hp01;
        public float Pollen01;
        public double X;
        public double Y;
        public bool Dormant;
    }

    public struct GiantRead
    {
        public int Kind;
        public int Var;
        public double X;
        public double Y;
        public double R;
        public double Canopy;
        public double H;
        public double Rot;
        public double Span;
        public bool Float;
    }

    public struct GroundRead
    {
        public double Height;
        public double Grade;
        public double AirOff;
        public bool Has;
        public bool Steep;
        public bool Wading;
        public bool OnDeck;
        public bool OnStones;
        public bool UnderCanopy;
        public bool Lookout;
        public double Heat;
        public int Lv;
    }

    public struct PondView
    {
        public double X;
        public double Y;
        public double Rx;
        public double Ry;
        public float Level01;
        public float Water01;
        public float Shore01;
        public double DeepR;
    }

    public struct PoolRead
    {
        public double Level;
        public double Lmin;
        public double Spill;
        public double Usual;
        public double X;
        public double Y;
        public double Rx;
        public double Ry;
        /// <summary>
        /// Wet, Deep, Cells and Liq are ints, while Puddle and Lava are bools.
        /// </summary>
        public int Wet;
        public int Deep;
        public int Cells;
        public bool Puddle;
        public int Liq;
        public bool Lava;
    }

    public struct WeatherNow
    {
        public int Kind;
        public int Next;
        public int Blend;
        public int Wet;
        public int Wind;
        public double WindDx;
        public double WindDy;
        public double TempOff;
        /// <summary>
        /// The spell fields and Year are long. The rest of WeatherNow is int or double.
        /// </summary>
        public long SpellIndex;
        public long SpellStart;
        public long SpellEnd;
        public long Year;
        public int Part;
        public int Phase;
        public int Event;
        public int DriftT;
    }

    /// <summary>
    /// Kind sits between the two doubles. Under the default sequential layout with 8-byte-aligned
    /// doubles, this leaves 4 bytes of padding and a 24-byte struct.
    /// </summary>
    public struct WorldMark
    {
        public double X;
        public int Kind;
        public double Y;
    }
}
