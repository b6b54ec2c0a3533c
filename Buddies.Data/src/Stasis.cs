/*
 * Plain field holders with no behaviour: StasisParts carries one buddy's packed life and bout
 * tallies, CapsuleIn an arriving capsule with its rebuilt Sim, and CapsuleOut the outcome of
 * sealing one.
 */
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;

namespace Buddies.Data;

/// <summary>
/// HomeMoveParts.Stasis holds one of these as the body a sent home move offers.
/// </summary>
public sealed class StasisParts
{
    public string Seed, Name, Rarity, Nick, Sha, Soul;
    public byte[] Gz; public int JsonBytes;
    public int Wins, Losses, Draws, Battles;
    public long Bio; public bool Alive;
}

public sealed class CapsuleIn
{
    public string Kind = "", Seed = "", From = "", FromSoul = "";
    public string Nick = "", Sha = "";
    public byte[] Gz; public int JsonBytes;
    public int Wins, Losses, Draws, Battles;
    public Sim Life;
}

public sealed class CapsuleOut
{
    public string Seed = "", Name = "";
    public string Why;          // null = sealed
    public int Fee;
    public int Balance;
    public bool Back;
}
