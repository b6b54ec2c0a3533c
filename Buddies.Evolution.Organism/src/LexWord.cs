namespace Buddies.Evolution.Organism
{
    /// <summary>One word of the vale's lexicon: its text, the kind it means, who coined it and
    /// when, the word it drifted from and how it arose, and its recounted use.</summary>
    public sealed class LexWord
    {
        public int Id;
        public string Text;
        /// <summary>The kind the word names (Norvanor.KIND_INFO index).</summary>
        public int Meaning;
        /// <summary>The coiner's seed, null when nobody living coined it.</summary>
        public string Coiner;
        public long Born;
        /// <summary>The word it is a variant of, -1 for an original.</summary>
        public int Parent = -1;
        /// <summary>How it arose (coined, drifted or arrived).</summary>
        public int Origin;
        public int Said;
        /// <summary>Minds that still know it, at the last recount.</summary>
        public int Knowers;
        public bool Alive;
        /// <summary>Alive, but its coiner is gone.</summary>
        public bool Dialect;
    }
}
