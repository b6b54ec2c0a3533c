namespace Buddies.Habitat.Kit
{
    public enum CheckLevel { Pass, Warn, Fail }

    /// <summary>
    /// Both delegates take a ground-plane point as x and z.
    /// </summary>
    public delegate double ReliefWeight(double x, double z);
    public delegate bool ReliefMask(double x, double z);
}
