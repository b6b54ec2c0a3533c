/*
 * Plain holder for one origin's facts. Defaults are empty strings, rarity "Common", Gen -1 and
 * Alive true; OriginInk reads names, elements and places from it.
 */
namespace Buddies.Cards
{
    public sealed class OriginFacts
    {
        public string Id = "", Name = "", Nick = "", Rarity = "Common", Kind = "", Form = "", Element = "";
        public string Special = "", SpecialElement = "", Habitat = "", Place = "", Trait = "";
        public string Ultimate = "", UltElement = "", Strong = "";
        public int Tier;
        public int Gen = -1, Nature;
        public string Mother = "", Father = "", Provenance = "", Vale = "";
        public bool Species, Alive = true;
        public string Reason = "", ReasonOdds = "", Serial = "";
    }
}
