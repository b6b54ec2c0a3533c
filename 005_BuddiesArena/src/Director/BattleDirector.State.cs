namespace Buddies.Arena.Director
{
    public sealed partial class BattleDirector
    {
    }
}
