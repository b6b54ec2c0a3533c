namespace Buddies.Body.Kit
{
    /// <summary>
    /// Each member names a standard easing curve for act timing.
    /// </summary>
    public enum ActEase : byte
    {
        Linear,
        InQuad,
        OutQuad,
        InOutQuad,
        OutBack,
        InBack,
        OutElastic,
        Step,
        OutCubic,
        InCubic,
        InOutCubic,
        InOutSine,
    }

    /// <summary>
    /// Says what an act does when it reaches its end.
    /// </summary>
    public enum ActEnd : byte
    {
        OneShot,
        Loop,
        Hold,
    }

    public enum ActSlot : byte
    {
        Base,
        Act,
        Over,

        // The names each actor gives the three slots: its stance or loop on Base, its body acts
        // on Act, and face-only acts and reactions over them on Over.
        Stance = Base,
        Action = Act,
        ActionHigh = Act,
        Expression = Act,
        Limbs = Act,
        Emote = Act,
        Override = Act,
        Reaction = Over,
        FaceOverride = Over,
        Markers = Over,
        Talk = Over,
    }
}
