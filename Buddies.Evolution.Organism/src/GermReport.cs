/*
 * Plain snapshot of germ statistics: population and prevalence counts, cumulative event totals,
 * and one Row per strain in Living.
 */
namespace Buddies.Evolution.Organism;

public sealed class GermReport
{
    public int Alive,Infected,StrainsEver,StrainsAlive;
    public double Prevalence;
    public long Catches,Mutants,SlotFails,Pruned;
    public int Sick;
    public double SickPrevalence;
    public long Spillovers;
    public int WildStrains;
    public sealed class Row
    {
        public int Id,Parent,Hosts,InfEver,Deaths,Route;
        public int Vir,Rep,Shed,Tox,Warm,Trop,Sig;
        public long Born;
        public string Genome;
        public bool Wild;
    }
    public System.Collections.Generic.List<Row> Living=new System.Collections.Generic.List<Row>();
}
