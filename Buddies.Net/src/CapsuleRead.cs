/*
 * Holds what was read from one capsule file, whatever shape it turned out to be. Kind decides the
 * Online, Offline and CarriesLife flags and the display name, while the string and count fields
 * carry the file's own values. Any kind not listed shows as NOT A CAPSULE.
 */
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;

namespace Buddies.Net
{
// WHAT WAS READ, in whichever shape the FILE turned out to be.
public sealed class CapsuleRead
{
    public CapsuleKind Kind;
    /// <summary>When the file was written (unix ms)</summary>
    public long Ts;
    public bool Online => Kind == CapsuleKind.Ticket;
    public int Wins, Losses, Draws, Battles;
    /// <summary>
    /// Ticket is the only kind that is online and not offline, while Stasis is both offline and
    /// carries a life.
    /// </summary>
    public bool Offline => Kind == CapsuleKind.Stasis || Kind == CapsuleKind.WebCode ||
                           Kind == CapsuleKind.PbSeed || Kind == CapsuleKind.PbStasis;
    /// <summary>Carries a runnable life</summary>
    public bool CarriesLife => Kind == CapsuleKind.Stasis;
    public string KindName => Kind switch
    {
        CapsuleKind.Ticket   => "CAPSULE",
        CapsuleKind.Stasis   => "STASIS CAPSULE",
        CapsuleKind.WebCode   => "WEB TRANSFER CODE",
        CapsuleKind.PbSeed    => "PROJECT BUDDY SEED CAPSULE",
        CapsuleKind.PbStasis  => "PROJECT BUDDY STASIS CAPSULE",
        _                    => "NOT A CAPSULE",
    };
    public string Why = "";

    public string Seed = "", From = "", FromSoul = "", Nick = "", Cap = "";
    public string Key = "", Sha = "";
    public string Gz = "";
    public string Code = "";
}

}
