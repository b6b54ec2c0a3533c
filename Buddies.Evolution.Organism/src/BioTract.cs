/*
 * A value record joining a Src name to a Dst name with an integer W.
 */
namespace Buddies.Evolution.Organism
{
    public struct BioTract
    {
        public string Src;
        public string Dst;
        public int W;
    }
}
