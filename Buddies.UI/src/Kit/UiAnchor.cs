namespace Buddies.UI.Kit
{
    /// <summary>
    /// The edge a placed panel keeps when a tune resizes it (<see cref="UiMath.Place"/>): a panel
    /// pinned right grows leftwards, one pinned at the bottom grows upwards; any other anchor
    /// grows about its centre. Several screens name the same edge their own way.
    /// </summary>
    public enum UiAnchor
    {
        TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight,
        TopCenter = Top, BottomCenter = Bottom, N = Top, S = Bottom,
        MidRight = Right, MiddleRight = Right, CenterRight = Right,
        // placements that pin no edge: they grow about the centre
        None = 100, Place, Fill, Grid, PressSink, RightArc
    }
}
