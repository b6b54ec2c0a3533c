namespace Buddies.Lab
{
    /// <summary>
    /// One SHIP IT snapshot for the renderer: THE FLOW's steps and its
    /// sentence, the picked kind, and the words that hold an action back.
    /// </summary>
    internal sealed class ShipSnap
    {
        public bool HasKind;
        public string BuildBlock;
        public string ShipBlock;
        public string GatesBlock;
        public string PreviewBlock;
        public string StyleLabBlock;
        public ShipStep[] Steps = new ShipStep[0];
        public string Next = "";
        public string Others = "";
        public string KindTitle = "";
        public string Name = "";
        public string BakeVerb = "";
        public string BakeVerbArmed = "";
        public string Kind = "";
        public string GoLabel = "";
        /// <summary>
        /// One flag for each entry in LabFiles.Kinds, in the same order; the length is fixed when
        /// the snapshot is made.
        /// </summary>
        public readonly bool[] KindUnsaved = new bool[LabFiles.Kinds.Length];
        public string ShipNote = "";
    }
}
