/*
 * Builds a generation-0 diploid genome from a seed string. The flags cascade: form turns on mind,
 * and mind turns on body and link. Each homolog is generated from a salted sequence, turned into
 * alleles on 13 chromosomes, and extended through a FounderBlock by the optional gene blocks. It
 * is then rehomed onto 20 edition-3 chromosomes. In homozygous mode both homologs use the maternal
 * salt and shift, but each homolog still gets its own header generator.
 */
namespace Buddies.Evolution.Organism;
public static class Founders
{
/// <summary>
/// Equal to the unchecked((uint)-1640531527) used for the maternal homolog in Build, since
/// -1640531527 + 2^32 = 2654435769.
/// </summary>
public const uint MATERNAL_SALT=2654435769u;
public const uint PATERNAL_SALT=374761393u;
public const int PATERNAL_NIB_SHIFT=32;
public const int KERNEL_DEGREE_MIN=16;
public const int KERNEL_DEGREE_MAX=32;
public const int NORMAL_DEGREE=128;
public static DiploidGenome Build(string seedHex){return Build(seedHex,false);}
public static DiploidGenome Build(string seedHex,bool homozygous){return Build(seedHex,homozygous,true);}
public static DiploidGenome Build(string seedHex,bool homozygous,bool link){return Build(seedHex,homozygous,link,false);}
public static DiploidGenome Build(string seedHex,bool homozygous,bool link,bool body){return Build(seedHex,homozygous,link,body,false);}
public static DiploidGenome Build(string seedHex,bool homozygous,bool link,bool body,bool mind){return Build(seedHex,homozygous,link,body,mind,false);}
public static DiploidGenome Build(string seedHex,bool homozygous,bool link,bool body,bool mind,bool form)
{
    if(form)mind=true;
    if(mind){body=true;link=true;}
    string hex=Rng.NormHex(seedHex);
    // The parity of the seed's first nibble picks the founder's sex, and that fixes whether the
    // second homolog gets a Y.
    bool founderXY=Norvanor.SEXES[Rng.Nib(hex,0)%2]=="M";
    DiploidGenome g=new DiploidGenome();g.Id=hex;g.Generation=0;g.Birth=null;g.Body=body;g.Mind=mind;g.Form=form;
    for(int h=0;h<2;h++)
    {
        // Homolog 1 is paternal only when homozygous is false; otherwise both homologs are built
        // from the same seed, salt and shift.
        bool paternal=h==1&&!homozygous;
        uint salt=paternal?PATERNAL_SALT:unchecked((uint)-1640531527);
        int shift=paternal?PATERNAL_NIB_SHIFT:0;
        int slotCount;uint stream;
        Genome seq=GenomeBuilder.Build(hex,true,salt,shift,out slotCount,out stream);
        GenomeTemplate.CheckBuild(seq.Genes,slotCount);
        // This is the builder position from which SlotOfBuilderPos maps genes to appended slots.
        int appendedFrom=slotCount-245;
        Chromosome[] chroms=new Chromosome[13];
        for(int c=0;c<12;c++)chroms[c]=new Chromosome(default(ChromKind));
        // Homolog 0 is always X; a Y appears only on homolog 1 of an XY founder.
        chroms[12]=new Chromosome(h==1&&founderXY?ChromKind.Y:ChromKind.X);
        // The header is keyed by homolog and seed. The FounderBlock reuses it, so the appended
        // genes continue the same sequence of degree and dominance draws.
        GeneRng header=new GeneRng(GeneRng.SeedFrom(GeneticsHash.Sha256("VB-FOUNDER-HEADER|"+h+"|"+hex)));
        for(int p=0;p<seq.Genes.Count;p++)
        {
            int slot=GenomeTemplate.SlotOfBuilderPos(p,appendedFrom);
            Allele al=NewFounderAllele(slot,seq.Genes[p],GenomeTemplate.IsKernelSlot(slot),header);
            chroms[GenomeTemplate.ChromosomeOf(slot)].Genes.Add(al);
        }
        FounderBlock fb=new FounderBlock(hex,h,founderXY,chroms,stream,header,shift);
        // The calls that take fb can draw from its header and stream, so changing their order or
        // which flags are set changes later alleles.
        GenomeTemplate.AppendBlocks(fb,link,body);
        if(body)GenomeTemplate.MakeBody(chroms);
        if(form)GenomeTemplate.FormEnergy(chroms);
        if(mind)MindGenome.FounderBlock(fb,chroms);
        if(form)FormGenes.FounderBlock(fb);
        if(form)Contest.FounderBlock(fb);
        if(form)OpenGenes.FounderBlock(fb,chroms);
        if(form)B22Hooks.FounderBlocks(fb);
        // Genes recorded in fb.Targets are moved to their edition-3 chromosome, giving the 20
        // chromosomes copied below.
        Chromosome[] ed3=Edition3.Rehome(chroms,fb.Targets);
        for(int c=0;c<20;c++)g.Homologs[h][c]=ed3[c];
    }
    return g;
}
/// <summary>
/// Clamps the gene, clears its hidden state and enables all three mutation kinds. It then draws
/// degree (kernel slots only) and dominance from header, in that order, so call order fixes each
/// allele's values. Non-kernel alleles get degree 128.
/// </summary>
internal static Allele NewFounderAllele(int slot,Gene gene,bool kernel,GeneRng header)
{
    Gene b=Genes.ClampGene(gene);
    if(b==null)throw new System.InvalidOperationException("founder: unknown gene type "+(int)gene.Type+" (B20 1a)");
    Gene g=b;
    g.Hid=0;
    g.HidEarly=false;
    g.Header.MutPoint=true;
    g.Header.MutDup=true;
    g.Header.MutCut=true;
    int degree=kernel?header.Range(KERNEL_DEGREE_MIN,KERNEL_DEGREE_MAX):NORMAL_DEGREE;
    int dominance=header.Below(256);
    return new Allele{Locus=GenomeTemplate.FounderLocus(slot),Slot=slot,Degree=degree,Dominance=dominance,Silent=false,OriginGen=0,OriginOp=GeneOp.Founder,Gene=g};
}
}
