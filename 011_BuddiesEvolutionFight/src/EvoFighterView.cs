namespace Buddies.Evolution.Fight
{
    public sealed class EvoFighterView
    {
    }
}
