namespace Buddies.Lab.Holo
{
    /// <summary>What an environment control edits: a number, a whole number, a switch, a colour or a choice.</summary>
    public enum EnvKind { Float, Int, Bool, Color, Choice }

    /// <summary>The path tool the holodeck has armed: none, circuit traces, or the text river.</summary>
    public enum HoloPathKind { None, Circuit, River }

    /// <summary>The piece palette's words for a kit kind, and the size a freshly picked kind starts at.</summary>
    public static class HoloPalette
    {
        /// <summary>"crystal_tree_glow" -> "crystal tree glow".</summary>
        public static string Label(string kind) { return string.IsNullOrEmpty(kind) ? "" : kind.Replace('_', ' '); }

        /// <summary>Every kind starts at the kit's own size, 1 (the scale slider's rest).</summary>
        public static double DefaultSize(string kind) { return 1.0; }
    }
}
