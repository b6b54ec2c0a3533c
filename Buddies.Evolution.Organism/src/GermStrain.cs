/*
 * A Strain packs eleven traits into 12 bytes, with Sig taking two bytes high byte first, and
 * round-trips through a 24-character hex key. GermTable records each strain once and finds living
 * strains by the hex of their clamped form, using a lookup cache built on demand. Forget clears
 * that cache so it is rebuilt from Strains.
 */
namespace Buddies.Evolution.Organism;

public struct Strain
{
    public int Sig, Rep, Vir, Trop, Tox, Shed, Pers, Warm, Mut, Route, Res;
    public byte[] Bytes()
    {
        // Each field other than Sig is cut to its low 8 bits, so only a Clamped strain survives
        // Hex and TryParse unchanged.
        return new byte[]{ (byte)(Sig>>8), (byte)Sig, (byte)Rep, (byte)Vir, (byte)Trop, (byte)Tox,
            (byte)Shed, (byte)Pers, (byte)Warm, (byte)Mut, (byte)Route, (byte)Res };
    }
    public string Hex()
    {
        byte[] b=Bytes();
        System.Text.StringBuilder sb=new System.Text.StringBuilder(24);
        for(int i=0;i<b.Length;i++){ sb.Append("0123456789abcdef"[b[i]>>4]); sb.Append("0123456789abcdef"[b[i]&15]); }
        return sb.ToString();
    }
    public static bool TryParse(string hex,out Strain g)
    {
        g=new Strain();
        // Only exactly 24 hex digits of either case parse; on failure g stays all zero.
        if(hex==null||hex.Length!=24)return false;
        int[] b=new int[12];
        for(int i=0;i<12;i++)
        {
            int a=HexVal(hex[2*i]),c=HexVal(hex[2*i+1]);
            if(a<0||c<0)return false;
            b[i]=a*16+c;
        }
        g.Sig=b[0]<<8|b[1];
        g.Rep=b[2];g.Vir=b[3];g.Trop=b[4];g.Tox=b[5];g.Shed=b[6];
        g.Pers=b[7];g.Warm=b[8];g.Mut=b[9];g.Route=b[10];g.Res=b[11];
        return true;
    }
    private static int HexVal(char c){ if(c>='0'&&c<='9')return c-'0'; if(c>='a'&&c<='f')return c-'a'+10; if(c>='A'&&c<='F')return c-'A'+10; return -1; }
    public bool Same(Strain o){return Sig==o.Sig&&Rep==o.Rep&&Vir==o.Vir&&Trop==o.Trop&&Tox==o.Tox&&Shed==o.Shed&&Pers==o.Pers&&Warm==o.Warm&&Mut==o.Mut&&Route==o.Route&&Res==o.Res;}
    public Strain Clamped()
    {
        Strain g=this;
        g.Sig&=65535;
        // Trop alone is limited to 0..63; the other byte traits are limited to 0..255.
        g.Rep=C(g.Rep);g.Vir=C(g.Vir);g.Trop=g.Trop<0?0:g.Trop>63?63:g.Trop;
        g.Tox=C(g.Tox);g.Shed=C(g.Shed);g.Pers=C(g.Pers);g.Warm=C(g.Warm);g.Mut=C(g.Mut);
        // The 239 mask clears the bit worth 16, and an empty route becomes 1. For example, 16
        // becomes 0 and then 1, and 300 clamps to 255 and then masks to 239.
        g.Route=C(g.Route)&239;if(g.Route==0)g.Route=1;
        g.Res=C(g.Res);
        return g;
    }
    private static int C(int v){return v<0?0:v>255?255:v;}
}
public sealed class StrainRec
{
    public int Id,Parent;
    public Strain G;
    /// <summary>
    /// Extinct stays at -1 while the strain is alive; any tick at or above zero marks it extinct.
    /// </summary>
    public long Born,Extinct=-1;
    public int HostsNow,InfEver,DeathsEver;
    public int Ended;
    public bool Wild;
    public bool Alive{get{return Extinct<0;}}
}
public sealed class GermTable
{
public bool IsEmpty{get{return Strains.Count==0&&Catches==0&&Ground.Count==0&&Water.Count==0&&Wild.Count==0;}}
public StrainRec ById(int id){for(int i=0;i<Strains.Count;i++)if(Strains[i].Id==id)return Strains[i];return null;}
/// <summary>
/// Clamps first so equal traits share one key. A matching strain that is still alive is reused.
/// Otherwise a new record gets NextId, even when an extinct record has the same genome, and it
/// replaces that key in the cache.
/// </summary>
public StrainRec FindOrAdd(Strain g,int parent,long tick)
{
    g=g.Clamped();
    // The cache is rebuilt from living strains only on first use or after Forget.
    if(_living==null){_living=new System.Collections.Generic.Dictionary<string,int>(System.StringComparer.Ordinal);foreach(StrainRec o in Strains)if(o.Alive)_living[o.G.Hex()]=o.Id;}
    string k=g.Hex();
    int id;
    if(_living.TryGetValue(k,out id))
    {
        StrainRec r=ById(id);if(r!=null&&r.Alive)return r;
    }
    StrainRec n=new StrainRec{Id=NextId++,Parent=parent,G=g,Born=tick};
    Strains.Add(n);_living[k]=n.Id;return n;
}
public readonly System.Collections.Generic.List<StrainRec> Strains=new System.Collections.Generic.List<StrainRec>();
public int NextId=1;
public readonly System.Collections.Generic.List<EnvCell> Ground=new System.Collections.Generic.List<EnvCell>();
public readonly System.Collections.Generic.List<EnvCell> Water=new System.Collections.Generic.List<EnvCell>();
public long Catches,Mutants,SlotFails,Pruned,Ended,EnvDrops,DeathStarving,Spillovers,WildExposures;
public readonly long[] ByRoute=new long[4];
public readonly long[] DeathStage=new long[8];
public readonly System.Collections.Generic.List<WildStrain> Wild=new System.Collections.Generic.List<WildStrain>();
/// <summary>
/// Strains added to the list directly are missing from the cache until this is called, and
/// FindOrAdd could then create a duplicate record.
/// </summary>
internal void Forget(){_living=null;}
private System.Collections.Generic.Dictionary<string,int> _living;
}
