/*
 * Holds plain numeric fields only; both cells start at -1, cost at 1.
 */
namespace Buddies.Evolution.Organism {
  internal sealed class GroundDeck
  {
    public double AX, AY, BX, BY, DX, DY, Len;
    public double W, ZA, ZB, Sag;
    public int CellA = -1, CellB = -1, Cost = 1, Form;
  }
}
