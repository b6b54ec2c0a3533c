namespace Buddies.Lab.Holo
{
    /// <summary>
    /// One control the host declares for <c>Holo</c> to adjust the environment.
    /// </summary>
    public sealed class EnvCtl
    {
        /// <summary>
        /// Dotted path naming the environment setting this control changes.
        /// </summary>
        public string Path;       // "agents.aggression"
        public string Label;
        public string Group;      // panel grouping
        public string Help;       // tooltip
        public EnvKind Kind;
        /// <summary>
        /// Min and Max bound a numeric control.
        /// </summary>
        public double Min, Max;
        /// <summary>
        /// Choices lists the options a choice control offers.
        /// </summary>
        public string[] Choices;
        public double Step;
        public bool Live;
        public bool Hue;
        public string Scope;
    }
}
