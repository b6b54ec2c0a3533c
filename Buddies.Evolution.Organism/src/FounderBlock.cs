/*
 * Holds one homolog's 13 working chromosomes while extra founder genes are appended to them: index
 * 0..11 are autosomes and index 12 is the sex chromosome. Add turns a gene into an allele using
 * the shared header generator and places it on a chromosome. AddTo places genes by edition-3
 * number and records where they should end up in Targets. Fork makes a sibling that shares the
 * chromosomes and Targets but has its own stream and header, so genes added through a fork land in
 * the same genome.
 */
namespace Buddies.Evolution.Organism;
public sealed class FounderBlock
{
public readonly string SeedHex;
public readonly int Homolog;
public readonly bool FounderXY;
private readonly Chromosome[] _chroms;
private readonly GeneRng _header;
private readonly int _nibShift;
private uint _stream;
internal readonly System.Collections.Generic.Dictionary<ulong,int> Targets;
/// <summary>
/// Chromosome 12 holds whichever sex chromosome this homolog carries, so Add checks this Kind to
/// decide whether a CHROM_X or CHROM_Y gene is kept.
/// </summary>
public ChromKind SexChromosome{get{return _chroms[12].Kind;}}
internal FounderBlock(string seedHex,int homolog,bool founderXY,Chromosome[] chroms,uint stream,GeneRng header,int nibShift):this(seedHex,homolog,founderXY,chroms,stream,header,nibShift,new System.Collections.Generic.Dictionary<ulong,int>()){}
private FounderBlock(string seedHex,int homolog,bool founderXY,Chromosome[] chroms,uint stream,GeneRng header,int nibShift,System.Collections.Generic.Dictionary<ulong,int> targets){SeedHex=seedHex;Homolog=homolog;FounderXY=founderXY;_chroms=chroms;_stream=stream;_header=header;_nibShift=nibShift;Targets=targets;}
/// <summary>
/// The new stream is the first four hash bytes read little-endian. Only the random sources change;
/// _chroms and Targets are passed by reference, not copied.
/// </summary>
public FounderBlock Fork(string label){byte[] s=GeneticsHash.Sha256(label+"|"+Homolog+"|"+SeedHex);uint st=(uint)s[0]|((uint)s[1]<<8)|((uint)s[2]<<16)|((uint)s[3]<<24);return new FounderBlock(SeedHex,Homolog,FounderXY,_chroms,st,new GeneRng(GeneRng.SeedFrom(GeneticsHash.Sha256("VB-FOUNDER-HEADER|"+label+"|"+Homolog+"|"+SeedHex))),_nibShift,Targets);}
/// <summary>
/// Number 19 goes to the sex chromosome and is kept only on an X homolog. Numbers 0..18 go to
/// chromosome 0, and their locus is recorded so that Rehome can move them later.
/// </summary>
public void AddTo(int slot,int edition3Chromosome,Gene gene,bool kernel)
{ if(edition3Chromosome<0||edition3Chromosome>=20)throw new System.ArgumentException("an edition-3 chromosome is 0..19"); if(edition3Chromosome==19){Add(slot,12,gene,kernel);return;} Add(slot,0,gene,kernel); Targets[GenomeTemplate.FounderLocus(slot)]=edition3Chromosome; }
/// <summary>
/// Each call advances _stream, so the values drawn depend on how many calls came before.
/// </summary>
public int D(int lo,int hi){return Rng.StreamInt(ref _stream,lo,hi);}
/// <summary>
/// _nibShift moves the paternal homolog to a different part of the seed (32 when not homozygous).
/// </summary>
public int Nib(int i){return Rng.Nib(SeedHex,i+_nibShift);}
public void Add(int slot,int chromosome,Gene gene,bool kernel){Add(slot,chromosome,gene,kernel,null);}
public void Add(int slot,int chromosome,Gene gene,bool kernel,System.Func<int,int> dominance)
{
    if(slot<261)throw new System.ArgumentException("an appended template gene takes a slot >= GenomeTemplate.SLOT_LINK");
    if(gene==null)throw new System.ArgumentNullException("gene");
    Allele a=Founders.NewFounderAllele(slot,gene,kernel,_header);
    // The callback result is clamped to 0..255, so a return of 300 stores 255 and a return of -5
    // stores 0.
    if(dominance!=null)a.Dominance=System.Math.Max(0,System.Math.Min(255,dominance(a.Dominance)));
    Chromosome c;
    // Code 12 is kept only if this homolog's sex chromosome is X, and code 13 only if it is Y.
    // Otherwise c is null and the gene is silently dropped.
    if(chromosome>=0&&chromosome<12)c=_chroms[chromosome];
    else if(chromosome==12)c=SexChromosome==ChromKind.X?_chroms[12]:null;
    else if(chromosome==13)c=SexChromosome==ChromKind.Y?_chroms[12]:null;
    else throw new System.ArgumentException("chromosome must be 0..11, CHROM_X or CHROM_Y");
    if(c==null)return;
    // Loci must be unique per chromosome; this linear scan throws on a repeat instead of
    // overwriting.
    for(int i=0;i<c.Genes.Count;i++)if(c.Genes[i].Locus==a.Locus)throw new System.InvalidOperationException("slot "+slot+" added twice");
    c.Genes.Add(a);
}
}
