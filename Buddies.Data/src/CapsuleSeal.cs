namespace Buddies.Data;

/// <summary>An offline seal's answer: the stasis capsule's code, made on this phone.</summary>
public sealed class CapsuleSeal
{
    public string Code;
}
