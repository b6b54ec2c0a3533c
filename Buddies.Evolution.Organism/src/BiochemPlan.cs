/*
 * Compiles a sanitized genome into a flat plan that the rest of the organism code can read:
 * per-chemical arrays, per-kind lists of regulated entries, and organ and tract tables. Compile
 * walks the genes once in genome order and dispatches on gene type. Each regulated entry gets its
 * shared stage, sex, cis and scope fields from Reg. After the walk, Compile derives decay factors
 * and sorts the organ ids. It then calls MirrorCopies, which reads OrganIds and appends copied
 * entries to the lists.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution;
namespace Buddies.Evolution.Organism {
public sealed class BiochemPlan
{
  /// <summary>
  /// Per-chemical decay multiplier derived from HalfLives in Compile; for example, half-life 1
  /// gives 0.5 and the default 512 gives about 0.99865.
  /// </summary>
  public float[] Decay=new float[512];
  public float[] HalfLives=new float[512];
  public float[] Initial=new float[512];
  public List<BioReaction> Reactions=new List<BioReaction>();
  public List<BioEmitter> Emitters=new List<BioEmitter>();
  public List<BioReceptor> Receptors=new List<BioReceptor>();
  public List<BioEffector> Effectors=new List<BioEffector>();
  public List<BioDiff> Diffs=new List<BioDiff>();
  public List<BioRatchet> Ratchets=new List<BioRatchet>();
  public List<int> DiffSrc=new List<int>();
  public SortedDictionary<int,BioOrganDef> OrganDefs=new SortedDictionary<int,BioOrganDef>();
  /// <summary>
  /// Maps a chemical to its index in DiffChem and DiffRate, or -1 when it has no diffusion slot.
  /// </summary>
  public short[] DiffSlot=new short[512];
  public List<int> DiffChem=new List<int>();
  public List<int> DiffRate=new List<int>();
  public List<BioTract> Tracts=new List<BioTract>();
  /// <summary>
  /// One list per stimulus number; Compile creates all 64 before the gene loop, so a gene's Stim
  /// value indexes straight into this array.
  /// </summary>
  public List<BioStim>[] Stims=new List<BioStim>[64];
  public int[] OrganIds;
  public string Sex;
  public int WantAct;
  public bool Body;

  /// <summary>
  /// Stores sex only when it is "F" or "M". Scope "*" becomes -2, a compartment that CompartOf
  /// resolves becomes its index, and anything else stays -1.
  /// </summary>
  private static void Reg(BioReg o,Gene gene)
  {
    GeneHeader h=gene.Header;
    o.Stg=Genes.StageBits(h.Stages);
    o.Sex=h.Sex=="F"||h.Sex=="M"?h.Sex:null;
    o.HasCis=h.HasCis;
    if(h.HasCis)
    {
      o.CisTf=Buddies.Evolution.Organism.Norvanor.TfId(h.Cis.Tf);o.CisOp=h.Cis.Op;o.CisLevel=h.Cis.Level;
    }
    int sc=-1;
    if(h.Scope=="*")
      sc=-2;
    else if(h.Scope!=null){int cc=Buddies.Evolution.Organism.Norvanor.CompartOf(h.Scope);if(cc>=0)sc=cc;}
    o.Sc=sc;
    // Cond is 0 only when stage bits are 255, no sex is kept and there is no cis condition; any
    // one of these makes it 1.
    o.Cond=(o.Stg==255&&o.Sex==null&&!o.HasCis)?0:1;
    o.Hid=gene.Hid;
    o.Organ=h.Organ;
    o.Gene=gene;
  }

  public static BiochemPlan Compile(Genome genome)
  {
    Genome g=Genes.SanitizeGenome(genome);
    BiochemPlan p=new BiochemPlan();
    // Defaults are set first, so a chemical with no HalfLife gene still decays with half-life 512
    // and has no diffusion slot.
    for(int i=0;i<512;i++){p.HalfLives[i]=512f;p.DiffSlot[i]=-1;}
    for(int i=0;i<64;i++)p.Stims[i]=new List<BioStim>();
    HashSet<int> diffSeen=new HashSet<int>();
    for(int gi=0;gi<g.Genes.Count;gi++)
    {
      Gene gene=g.Genes[gi];
      switch(gene.Type)
      {
        // Later genes for the same chemical overwrite earlier ones because the loop runs in genome
        // order.
        case GeneType.HalfLife:p.HalfLives[gene.Chem]=gene.HalfLife;break;
        case GeneType.InitialConcentration:p.Initial[gene.Chem]=gene.Value;break;
        case GeneType.Reaction:
        {
          BioReaction r=new BioReaction{In=gene.In,Out=gene.Out,Rate=gene.Rate,Enz=gene.Enz};
          Reg(r,gene);
          p.Reactions.Add(r);break;
        }
        case GeneType.Emitter:
        {
          BioEmitter e=new BioEmitter{Locus=gene.Locus,Chem=gene.Chem,Mode=gene.Mode,Gain=gene.Gain,Threshold=gene.Threshold,
            Reset=gene.FlagReset,Invert=gene.FlagInvert,Clear=gene.FlagClear};
          Reg(e,gene);
          p.Emitters.Add(e);break;
        }
        case GeneType.Receptor:
        {
          BioReceptor r=new BioReceptor{Chem=gene.Chem,Locus=gene.Locus,Mode=gene.Mode,Threshold=gene.Threshold,Nominal=gene.Nominal,Gain=gene.Gain,Reduces=gene.Reduces};
          Reg(r,gene);
          p.Receptors.Add(r);break;
        }
        case GeneType.Organ:
        {
          BioOrganDef o=new BioOrganDef{Id=gene.Id,AtpDamage=gene.AtpDamage,ClockRate=gene.ClockRate,LifeForce=gene.LifeForce};
          Reg(o,gene);
          // A repeated organ id replaces the earlier definition, so the last gene wins.
          p.OrganDefs[gene.Id]=o;break;
        }
        case GeneType.Effector:
        {
          BioEffector e=new BioEffector{
            Action=gene.Action,Src=gene.Src,Dst=gene.Dst,Tf=Buddies.Evolution.Organism.Norvanor.TfId(gene.Tf),TfN=gene.Tf,Threshold=gene.Threshold,
            Amount=gene.Amount,Budget=gene.Budget,Dial=gene.Dial,SvRule=gene.SvRule,Grad=gene.Grad};
          Reg(e,gene);
          p.Effectors.Add(e);break;
        }
        case GeneType.Differentiator:
        {
          BioDiff d=new BioDiff{Chem=gene.Chem,OutChem=gene.OutChem,Gain=gene.Gain};
          Reg(d,gene);
          p.Diffs.Add(d);
          // Records each differentiator source chemical once, in first-seen order.
          if(diffSeen.Add(gene.Chem))p.DiffSrc.Add(gene.Chem);
          break;
        }
        case GeneType.Ratchet:
        {
          BioRatchet r=new BioRatchet{Chem=gene.Chem,OutChem=gene.OutChem,Dir=gene.Dir,Rate=gene.Rate};
          Reg(r,gene);
          p.Ratchets.Add(r);break;
        }
        case GeneType.Stimulus:
        {
          BioStim s=new BioStim{Stim=gene.Stim,Chem=gene.Chem,Amount=gene.Amount,Reduces=gene.Reduces,Vary=gene.Vary,Verdict=gene.Verdict};
          Reg(s,gene);
          p.Stims[gene.Stim].Add(s);break;
        }
        case GeneType.Diffusible:
          // Only the first Diffusible gene for a chemical counts, and only six chemicals get
          // slots; a seventh distinct chemical is skipped.
          if(p.DiffSlot[gene.Chem]<0&&p.DiffChem.Count<6)
          {
            p.DiffSlot[gene.Chem]=(short)p.DiffChem.Count;
            p.DiffChem.Add(gene.Chem);
            p.DiffRate.Add(gene.Rate);
          }
          break;
        case GeneType.BrainTract:
          p.Tracts.Add(new BioTract{Src=gene.Src,Dst=gene.Dst,W=gene.FanIn});break;
        case GeneType.MindTract:
          // An inter-lobe brain connection uses the same weight as a
          // single-lobe tract: its fan-in.
          p.Tracts.Add(new BioTract{Src=MindKindOf(g,gene.SrcInst),Dst=MindKindOf(g,gene.DstInst),W=gene.FanIn});break;
      }
    }
    // WantAct becomes 1 as soon as one emitter reads the "activity" locus.
    for(int e=0;e<p.Emitters.Count;e++)if(p.Emitters[e].Locus=="activity"){p.WantAct=1;break;}
    // Math.Max keeps the exponent finite for zero or negative half-lives; 0 then decays like 1,
    // giving 0.5.
    for(int c=0;c<512;c++)p.Decay[c]=(float)Math.Pow(2.0,-1.0/Math.Max(1.0,p.HalfLives[c]));
    var ids=new List<int>(p.OrganDefs.Keys);ids.Sort();p.OrganIds=ids.ToArray();
    // Must follow the OrganIds assignment because MirrorCopies iterates that array.
    MirrorCopies(p);
    p.Sex=g.Meta.Sex;
    p.Body=Buddies.Evolution.Organism.Body.IsBodyGenome(g);
    return p;
  }

  // Transposition-copy activation: a bare organ gene at index 40..63 binds a copy
  // of the organ it leads to, by MIRRORING that organ's reaction, emitter and
  // receptor genes at the copy's index. In-place regulation, not duplication.
  private static void MirrorCopies(BiochemPlan p)
  {
    for(int n=0;n<p.OrganIds.Length;n++)
    {
      int id=p.OrganIds[n];
      // Only organ ids 40 to 63 can act as copies.
      if(!(id>=40&&id<64))continue;
      int org=p.OrganDefs[id].Organ;
      // The target must be positive, differ from the copy's own id, and have its own organ
      // definition.
      if(org<=0||org==id)continue;
      if(!p.OrganDefs.ContainsKey(org))continue;
      // A copy id that already has any reaction, emitter or receptor is left as it is, so those
      // genes are not doubled by mirroring.
      if(Bound(p.Reactions,id)||Bound(p.Emitters,id)||Bound(p.Receptors,id))continue;
      // Counts are taken before appending, so each loop scans only entries present when this copy
      // starts. An earlier copy's entries can still serve as a source for a later id.
      int nR=p.Reactions.Count,nE=p.Emitters.Count,nC=p.Receptors.Count;
      for(int i=0;i<nR;i++)if(p.Reactions[i].Organ==org){var x=(BioReaction)p.Reactions[i].Copy();x.Organ=id;p.Reactions.Add(x);}
      for(int i=0;i<nE;i++)if(p.Emitters[i].Organ==org){var x=(BioEmitter)p.Emitters[i].Copy();x.Organ=id;p.Emitters.Add(x);}
      for(int i=0;i<nC;i++)if(p.Receptors[i].Organ==org){var x=(BioReceptor)p.Receptors[i].Copy();x.Organ=id;p.Receptors.Add(x);}
    }
  }
  /// <summary>
  /// True when any entry in the list is already tied to the organ id.
  /// </summary>
  private static bool Bound<T>(List<T> l,int id) where T:BioReg
  {for(int i=0;i<l.Count;i++)if(l[i].Organ==id)return true;return false;}

  // Kind name of a node-keyed tract end via its LOBE gene; null if the lobe is
  // missing or its kind is out of range.
  private static string MindKindOf(Genome g,int inst)
  {
    // Linear scan in which the first MindLobe gene with a matching instance wins.
    for(int i=0;i<g.Genes.Count;i++)
    {
      Gene l=g.Genes[i];
      if(l.Type==GeneType.MindLobe&&l.Inst==inst)
      {
        if(l.LKind>=24)return null;
        return MindGenome.KINDS[l.LKind];
      }
    }
    return null;
  }
}
}
