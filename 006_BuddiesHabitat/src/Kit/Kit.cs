namespace Buddies.Habitat.Kit
{
    public enum CheckLevel { Pass, Warn, Fail }
}
