/*
 * Names the six battle actions as strings; IsAttack treats only Basic, Heavy, Tactical and
 * Ultimate as attacks.
 */
namespace Buddies.Evolution.Pixels;

/// <summary>
/// Core battle action constants.
/// </summary>
public static class BattleActions
{
    public const string Basic = "basic";
    public const string Heavy = "heavy";
    public const string Tactical = "tactical";
    public const string Ultimate = "ultimate";
    public const string Guard = "guard";
    public const string Catalyst = "catalyst";

    /// <summary>
    /// Exact, case-sensitive match; null gives false.
    /// </summary>
    public static bool IsAttack(string a) =>
        a == Basic || a == Heavy || a == Tactical || a == Ultimate;
}
