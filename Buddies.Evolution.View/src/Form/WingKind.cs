namespace Buddies.Evolution.View.EvoEngine
{
    /// <summary>
    /// The wing an <see cref="Buddies.Evolution.View.Form.EvoWing"/> record carries, by its limb
    /// kind (FormGenes.LIMB_NAMES: 3 the beating wing, 4 the small steady-beating one the
    /// projection draws with fewer ribs and veins).
    /// </summary>
    public enum WingKind
    {
        Moth = 4
    }
}
