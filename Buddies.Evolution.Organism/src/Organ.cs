/*
 * FormScar records a scar by part, U and V, size and two long fields. FormTune holds the form
 * constants. FormWarGenome pairs four doubles with long Q fields.
 */
using Buddies.Evolution.Pixels;

namespace Buddies.Evolution.Organism
{
    public struct FormScar
    {
        public int Part;
        public int U;
        public int V;
        public float Size;
        public long Born;
        public long Healed;
    }

    public static class FormTune
    {
        public const double SURPLUS_FLOOR = 40d;
        public const double SURPLUS_SPAN = 60d;
        public const double STUNT_KEEP = 0.5;
        public const int STUNT_STAGE_LAST = 2;
        public const double ELDER_FROM = 0.72;
        public const double ELDER_LOSS = 0.1;
        public const int MAX_SCARS = 16;
    }

    /// <summary>
    /// Each double (Cells, Learn, CortHl and Arousal) has a long twin with a Q suffix.
    /// </summary>
    public struct FormWarGenome
    {
        public double Cells;
        public double Learn;
        public double CortHl;
        public double Arousal;
        public int Missing;
        public long CellsQ;
        public long LearnQ;
        public long CortHlQ;
        public long ArousalQ;
    }
}
