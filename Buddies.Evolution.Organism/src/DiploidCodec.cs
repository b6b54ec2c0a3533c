/*
 * Turns a diploid genome into bytes and back in two layers: content bytes ("VBGC", format, draft,
 * flavour, two homolog sets of twenty chromosomes with their alleles, then up to eight organelle
 * blobs), and a save that puts "VBDG", a save version, the id, the generation and an optional
 * birth record in front of that same content. Each allele is a fixed header followed by a gene
 * stored as type, 16-bit length and payload. The reader refuses any payload that does not use
 * exactly its stated length, and passes every decoded gene through Genes.ClampGene. Only the
 * content bytes are hashed. Probe, Classify and FromSaveValue sort a stored save into absent,
 * older, current, newer or damaged before a full decode is tried.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism {
  // The whole genome as bytes, for the `diploid` generation, which CARRIES THE
  // DRAFT OF THE LAYOUT (GENETICS.md §10.1): that draft is what lands the genome
  // in the player's save, and a save outlives any release.
  //
  // Format 6: binary (README.md). Each edge is refused, never skipped:
  //   a gene of a TYPE this core does not know;
  //   a chromosome kind this core does not know;
  //   a pair whose kind does not match the layout.
  //
  // The first content format this edition reads is 6. Older formats refuse.

  public static class DiploidCodec {
    /// <summary>
    /// Written as the byte after "VBGC". ReadHead refuses any other value, so bumping it makes
    /// every existing save unreadable by this reader.
    /// </summary>
    public const int FORMAT = 6;
    /// <summary>
    /// Written as the byte after the format. It must match exactly on read, like FORMAT.
    /// </summary>
    public const int DRAFT = 4;
    /// <summary>
    /// The byte after "VBDG" in a full save. Decode accepts only this value.
    /// </summary>
    public const int SAVE_VERSION = 2;
    public const int FLAVOUR_E1 = 1;
    public const int FLAVOUR_BODY = 2;   // f1.3: + body chromosome + organelles
    public const int FLAVOUR_MIND = 4;   // g.0: format 6, + mind chromosome
    public const int FLAVOUR_FORM = 5;   // h.0

    // Minimum encoded size of one allele (header, gene type 0, empty payload).
    private const int MIN_ALLELE_BYTES = 27;

    public const bool FROZEN = false;

    /// <summary>
    /// Picks the highest flag set, checked in the order Form, Mind, Body. A genome with Form set
    /// writes flavour 5 even if Body or Mind is false. Reading flavour 5 back sets all three flags,
    /// so a Form genome without Body returns with Body true.
    /// </summary>
    private static int FlavourOf(DiploidGenome d) { return d.Form ? FLAVOUR_FORM : (d.Mind ? FLAVOUR_MIND : (d.Body ? FLAVOUR_BODY : FLAVOUR_E1)); }

    /// <summary>
    /// Reads the three bytes that follow the magic. The flavour is only accepted if it is one of
    /// the four named values; 3, for example, is refused.
    /// </summary>
    private static void ReadHead(ByteSource r, DiploidGenome d) {
      int fmt = r.U8();
      if (fmt != FORMAT) throw new FormatException("diploid content format " + fmt + " (this core reads edition 3, format " + FORMAT + " only)");
      int draft = r.U8();
      if (draft != DRAFT) throw new FormatException("draft " + draft + " genome, this core reads draft " + DRAFT);
      int flavour = r.U8();
      if (flavour != FLAVOUR_E1 && flavour != FLAVOUR_BODY && flavour != FLAVOUR_MIND && flavour != FLAVOUR_FORM) throw new FormatException("diploid flavour " + flavour);
      // Any flavour except E1 implies a body, so flavours 2, 4 and 5 all set Body.
      d.Body = flavour != FLAVOUR_E1;
      d.Mind = flavour == FLAVOUR_MIND || flavour == FLAVOUR_FORM;   // g.0
      d.Form = flavour == FLAVOUR_FORM;                              // h.0
    }

    // The canonical bytes — the GENOME HASH's shape under each column.
    public static byte[] EncodeContent(DiploidGenome d) {
      var w = new ByteSink(24576);
      WriteContent(w, d);
      return w.ToArray();
    }

    // === THE GENOME HASH ARM (D.35b; GENOME-HASH.md §4) for the diploid
    // lineage. content bytes + content/id. NO binding; NO chain semantics.
    public static byte[] ContentHash(DiploidGenome d) { return GeneticsHash.Sha256(EncodeContent(d)); }

    /// <summary>
    /// The content layout is shared by EncodeContent (the hashed bytes) and Encode (the save), so
    /// any change here alters both the genome hash and the save format at once.
    /// </summary>
    private static void WriteContent(ByteSink w, DiploidGenome d) {
      w.Ascii("VBGC");
      w.U8(FORMAT);
      w.U8(DRAFT);
      w.U8(FlavourOf(d));
      // Always writes 2 × 20 chromosomes, whatever their contents. ReadContent reads exactly the
      // same count and has no length prefix to guide it.
      for (int h = 0; h < 2; h++) {
        for (int i = 0; i < 20; i++) {
          // A missing chromosome is written as an empty one of the kind the reader demands at that
          // position: X for the twentieth pair, Autosome for the others. After a round trip the
          // slot is filled with an empty chromosome rather than null.
          var c = d.Homologs[h][i] ?? new Chromosome(i == 19 ? ChromKind.X : ChromKind.Autosome);
          w.U8((byte)c.Kind);
          w.U16(c.Genes.Count);
          for (int k = 0; k < c.Genes.Count; k++) WriteAllele(w, c.Genes[k]);
        }
      }
      // Organelles past the eighth are dropped on write, which matches the reader's refusal of
      // more than eight. A null entry is written as a zero-length blob.
      int orgN = Math.Min(d.Organelles.Count, 8);
      w.U8(orgN);
      for (int k = 0; k < orgN; k++) { var o = d.Organelles[k] ?? new byte[0]; w.U32((uint)o.Length); w.Raw(o); }
    }

    /// <summary>
    /// Fills d in place. ReadHead sets its flags first, then every homolog slot is replaced and the
    /// organelle list is cleared and refilled.
    /// </summary>
    private static void ReadContent(ByteSource r, DiploidGenome d) {
      r.Expect("VBGC");
      ReadHead(r, d);
      long total = 0;
      for (int h = 0; h < 2; h++) {
        for (int i = 0; i < 20; i++) {
          int kind = r.U8();
          // Kinds 0, 1 and 2 pass this check. Anything larger is refused, and the error names the
          // offset of the kind byte just consumed.
          if (kind > 2) throw new FormatException("chromosome kind " + kind + " at byte " + (r.Position - 1));
          // The CHROMOSOME TABLE IS THE LAYOUT (GENETICS.md §10.1).
          if ((i == 19) != (kind != 0)) throw new FormatException("pair " + (i + 1) + " has the wrong kind (" + kind + ")");
          var c = new Chromosome((ChromKind)kind);
          int count = r.U16();
          total += count;
          // The running total spans both homologs, so 40 chromosomes together may hold at most
          // 32768 alleles.
          if (total > 32768) throw new FormatException("diploid content: more than " + 32768 + " alleles");
          // Every allele needs at least MIN_ALLELE_BYTES, so a count the remaining bytes cannot
          // possibly hold is refused before any capacity is reserved. For example, with 270 bytes
          // left at most 10 alleles are accepted.
          if (count > r.Remaining / MIN_ALLELE_BYTES) throw new FormatException("diploid content: " + count + " alleles on pair " + (i + 1) + " but " + r.Remaining + " bytes left");
          c.Genes.Capacity = count;
          for (int k = 0; k < count; k++) c.Genes.Add(ReadAllele(r));
          d.Homologs[h][i] = c;
        }
      }
      int orgN = r.U8();
      // Mirrors the writer's cap of eight organelles.
      if (orgN > 8) throw new FormatException("diploid content: " + orgN + " organelles (at most " + 8 + ")");
      d.Organelles.Clear();
      // Each organelle length is bounded both by 1 MiB and by the bytes actually left, before
      // anything is read into memory.
      for (int k = 0; k < orgN; k++) { uint len = r.U32(); if (len > 1048576u || len > (uint)r.Remaining) throw new FormatException("organelle " + k + ": length " + len + " (" + r.Remaining + " bytes left)"); d.Organelles.Add(r.Raw((int)len)); }
    }

    // THE WIRE TWIN: ONE allele's full payload, byte-exact and dependency-free.
    public static void WriteAllele(ByteSink w, Allele a) {
      // Allele header in fixed order: locus, slot, degree, dominance, silent, origin generation,
      // origin op. ReadAllele reads the fields back in the same order, so both methods must change
      // together.
      w.U64(a.Locus);
      w.U16(a.Slot);
      // Degree and Dominance are clamped into a byte, so -5 is written as 0 and 300 as 255, and
      // values outside that range do not survive a round trip.
      w.U8(Clamp255(a.Degree));
      w.U8(Clamp255(a.Dominance));
      w.Bool(a.Silent);
      // A negative origin generation is stored as 0.
      w.U32((uint)Math.Max(0, a.OriginGen));
      w.U8((byte)a.OriginOp);
      // The gene payload length is patched after the encode (WriteGene), so a
      // reader bounds each gene rather than trusting the encoder's layout.
      WriteGene(w, a.Gene);
    }
    public static Allele ReadAllele(ByteSource r) {
      return new Allele { Locus = r.U64(), Slot = r.U16(), Degree = r.U8(), Dominance = r.U8(), Silent = r.Bool(), OriginGen = (int)r.U32(), OriginOp = (GeneOp)r.U8(), Gene = ReadGene(r) };
    }
    private static int Clamp255(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }

    // ----- the gene -----
    // [type u8][payloadLen u16][payload]. The length bounds each gene: a reader
    // refuses a type it does not know, and a payload that does not read
    // exactly its length.
    public static void WriteGene(ByteSink w, Gene g) {
      // The type byte comes before the length, so ReadGene can report an unknown type together
      // with its stated length.
      w.U8((int)g.Type);
      int lenAt = w.Length;
      // A placeholder length, overwritten by PatchU16 once the payload size is known.
      w.U16(0);
      int start = w.Length;
      WritePayload(w, g);
      int payload = w.Length - start;
      // The length field is 16 bits, so a larger payload cannot be written and the encode throws
      // instead.
      if (payload > 0xFFFF) throw new InvalidOperationException("a " + Norvanor.GENE_TYPES[(int)g.Type] + " gene's payload is " + payload + " bytes (at most 65,535)");
      w.PatchU16(lenAt, payload);
    }

    /// <summary>
    /// Every payload opens with a six-byte header (all-lives flag, stage mask, sex, organ, flags,
    /// module), optionally followed by the cis condition and the scope. ReadPayload must mirror
    /// this order exactly.
    /// </summary>
    private static void WritePayload(ByteSink w, Gene g) {
      var h = g.Header ?? GeneHeader.Mk(null, 0);
      // A null stage list or exactly {"*"} means all life stages. Both are written as the
      // all-lives flag 0 with an empty mask.
      bool allLives = h.Stages == null || (h.Stages.Length == 1 && h.Stages[0] == "*");
      int stages = 0;
      // Each named stage sets the bit at its index in Norvanor.LIFE_STAGES. Names not in that list
      // are dropped silently; if none remain, the mask is 0, which the reader turns back into
      // {"*"}.
      if (!allLives) for (int i = 0; i < h.Stages.Length; i++) { int s = Array.IndexOf(Norvanor.LIFE_STAGES, h.Stages[i]); if (s >= 0) stages |= 1 << s; }
      w.U8(allLives ? 0 : 1);
      w.U8(stages);
      // Only "F" and "M" keep their identity. Every other value, including null, is written as 0
      // and read back as "*".
      w.U8(h.Sex == "F" ? 1 : (h.Sex == "M" ? 2 : 0));
      w.U8(h.Organ);
      // Bit layout: 1 = point mutation, 2 = duplication, 4 = cut, 8 = a cis condition follows, 16
      // = a scope byte follows. Bits 8 and 16 decide which optional fields the reader expects.
      int flags = (h.MutPoint ? 1 : 0) | (h.MutDup ? 2 : 0) | (h.MutCut ? 4 : 0) | (h.HasCis ? 8 : 0) | (h.Scope != null ? 16 : 0);
      w.U8(flags);
      w.U8(Clamp255(h.Module));
      if (h.HasCis) { w.U16(h.Cis.Tf); w.U8(h.Cis.Op); w.U8(h.Cis.Level); }
      // Scope "*" is written as 0 and any other scope as one plus its lobe index. An unknown lobe
      // name counts as index 0, so it is read back as the first lobe.
      if (h.Scope != null) w.U8(h.Scope == "*" ? 0 : 1 + Math.Max(0, Norvanor.LobeIndex(h.Scope)));
      // Gene types with no case here write only the common header.
      switch (g.Type) {
        case GeneType.HalfLife: w.U16(g.Chem); w.U16(g.HalfLife); break;
        case GeneType.InitialConcentration: w.U16(g.Chem); w.U8(g.Value); break;
        case GeneType.Reaction:
          Pairs(w, g.In); Pairs(w, g.Out); w.U8(g.Rate); w.U8(g.Enz);
          break;
        case GeneType.Emitter:
          w.Str(g.Locus); w.U16(g.Chem);
          w.U8((g.Mode == "digital" ? 1 : 0) | (g.FlagReset ? 2 : 0) | (g.FlagInvert ? 4 : 0) | (g.FlagClear ? 8 : 0));
          w.U8(g.Gain); w.U8(g.Threshold);
          break;
        case GeneType.Receptor:
          w.U16(g.Chem); w.Str(g.Locus); w.U8((g.Mode == "digital" ? 1 : 0) | (g.Reduces ? 2 : 0)); w.U8(g.Threshold); w.U8(g.Nominal); w.U8(g.Gain);
          break;
        case GeneType.BrainLobe:
          w.U8(Lobe(g.LobeId)); w.U8(g.W); w.U8(g.H); w.Bool(g.Wta); Rule(w, g.SvRule);
          break;
        case GeneType.BrainTract:
          w.U8(Lobe(g.Src)); w.U8(Lobe(g.Dst)); w.U8(g.Kind); w.U8(g.FanIn); w.Bool(g.Plastic); Rule(w, g.SvRule);
          break;
        case GeneType.Instinct: w.U8(Lobe(g.Lobe)); w.U16(g.Cell); w.U8(g.Action); w.U16(g.Chem); w.U8(g.Amount); break;
        case GeneType.Organ: w.U8(g.Id); w.U8(g.LifeForce); w.U8(g.AtpDamage); w.U8(g.ClockRate); break;
        case GeneType.Appearance: w.Str(g.Part); w.U16(g.Hue); w.U8(g.Value); w.U8(g.Pose); break;
        case GeneType.Effector:
          w.U8(g.Action); w.U8(Lobe(g.Src)); w.U8(Lobe(g.Dst)); w.U16(g.Tf); w.U8(g.Threshold); w.U8(g.Amount); w.U8(g.Budget); w.U8(g.Dial); w.U8(g.Grad);
          Rule(w, g.SvRule);
          break;
        case GeneType.Differentiator: w.U16(g.Chem); w.U16(g.OutChem); w.U8(g.Gain); break;
        case GeneType.Ratchet: w.U16(g.Chem); w.U16(g.OutChem); w.U8(g.Dir); w.U8(g.Rate); break;
        case GeneType.Diffusible: w.U16(g.Chem); w.U8(g.Rate); break;
        case GeneType.Stimulus: w.U8(g.Stim); w.U16(g.Chem); w.U8(g.Amount); w.Bool(g.Reduces); w.U8(g.Vary); w.U8(g.Verdict); break;
        case GeneType.Drive: w.U16(g.Chem); w.U8(g.Gain); break;
        case GeneType.Act: w.U8(g.Action); w.U8(g.Gain); break;
        case GeneType.Mhc: w.U8(g.Id); w.U16(g.Value); break;
        // MIND ENLARGEMENT FIELDS (g.0) — the embryo program (README.md §3.5).
        case GeneType.MindLobe:
          w.U16(g.Inst); w.U8(g.LKind); w.U8(g.Role);
          // Positions are shifted by 127 so a signed offset fits an unsigned byte: PosX = -3 is
          // written as 124 and read back as 124 - 127 = -3.
          w.U8(g.PosX + 127); w.U8(g.PosY + 127); w.U8(g.PosZ + 127);
          w.U16(g.Parent); w.U32((uint)Math.Max(0, g.BornGen));
          w.U8(g.W); w.U8(g.H); w.Bool(g.Wta); Rule(w, g.SvRule);
          // At most 255 learn entries are written, matching the one-byte count.
          int ln = g.Learn != null ? Math.Min(g.Learn.Length, 255) : 0;
          w.U8(ln);
          for (int k = 0; k < ln; k++) w.U16(g.Learn[k]);
          break;
        case GeneType.MindTract:
          w.U16(g.SrcInst); w.U16(g.DstInst); w.U8(g.Kind); w.U8(g.FanIn); w.Bool(g.Plastic); w.U8(g.Init); Rule(w, g.SvRule);
          break;
        case GeneType.Reflex: case GeneType.SleepInstinct: case GeneType.Detector: case GeneType.Voice: case GeneType.Form:
        case GeneType.Chemical: case GeneType.Variator: case GeneType.Switch: case GeneType.Nociceptor: case GeneType.Nature:
        case GeneType.Colony: case GeneType.Routine: case GeneType.Material: {
          // These types share one layout: a one-byte count followed by up to 255 16-bit values.
          int n = g.Vals != null ? Math.Min(g.Vals.Length, 255) : 0;
          w.U8(n);
          for (int k = 0; k < n; k++) w.U16(g.Vals[k]);
          break;
        }
      }
    }

    /// <summary>
    /// Reads type and length, runs the type's payload reader, then requires the reader to have
    /// consumed exactly the stated length. This catches a payload that is too short or too long for
    /// its type.
    /// </summary>
    public static Gene ReadGene(ByteSource r) {
      int start = r.Position;
      int ti0 = r.U8();
      int len = r.U16();
      // Types are checked against Norvanor.GENE_TYPES, not against the switch in ReadPayload.
      if (ti0 < 0 || ti0 >= Norvanor.GENE_TYPES.Length) throw new FormatException("unknown gene type " + ti0 + " at byte " + start + " (" + len + " bytes) -- this core cannot read it");
      int pay = r.Position;
      var g = ReadPayload(r, ti0);
      if ((r.Position - pay) != len) throw new FormatException("a " + Norvanor.GENE_TYPES[ti0] + " gene at byte " + start + " read " + (r.Position - pay) + " of its " + len + " bytes");
      return g;
    }

    /// <summary>
    /// The inverse of WritePayload. A few fields are normalised on the way back: sex becomes "*",
    /// "F" or "M"; an empty stage set becomes {"*"}; the emitter and receptor mode becomes
    /// "digital" or "analog".
    /// </summary>
    private static Gene ReadPayload(ByteSource r, int ti) {
      var g = new Gene { Type = (GeneType)ti };
      var h = new GeneHeader();
      int allLives = r.U8();
      int stages = r.U8();
      if (allLives == 0) h.Stages = new string[] { "*" };
      else {
        var ss = new List<string>(8);
        // Rebuilds the stage names from the bit mask in LIFE_STAGES order. A mask of 0b101 gives
        // the first and third stage names.
        for (int k = 0; k < Norvanor.LIFE_STAGES.Length; k++) if ((stages & (1 << k)) != 0) ss.Add(Norvanor.LIFE_STAGES[k]);
        h.Stages = ss.Count > 0 ? ss.ToArray() : new string[] { "*" };
      }
      int sex = r.U8();
      h.Sex = sex == 1 ? "F" : (sex == 2 ? "M" : "*");
      h.Organ = r.U8();
      int fl = r.U8();
      h.MutPoint = (fl & 1) != 0; h.MutDup = (fl & 2) != 0; h.MutCut = (fl & 4) != 0;
      h.Module = r.U8();
      if ((fl & 8) != 0) { int tf = r.U16(); int op = r.U8(); int lvl = r.U8(); h.HasCis = true; h.Cis = new CisCondition(tf, op, lvl); }
      if ((fl & 16) != 0) { int k = r.U8(); h.Scope = k == 0 ? "*" : LobeName(k - 1); }
      g.Header = h;
      switch (g.Type) {
        case GeneType.HalfLife: g.Chem = r.U16(); g.HalfLife = r.U16(); break;
        case GeneType.InitialConcentration: g.Chem = r.U16(); g.Value = r.U8(); break;
        case GeneType.Reaction:
          g.In = Pairs(r); g.Out = Pairs(r); g.Rate = r.U8(); g.Enz = r.U8(); break;
        case GeneType.Emitter: {
          g.Locus = r.Str(); g.Chem = r.U16();
          int m = r.U8();
          g.Mode = (m & 1) != 0 ? "digital" : "analog"; g.FlagReset = (m & 2) != 0; g.FlagInvert = (m & 4) != 0; g.FlagClear = (m & 8) != 0;
          g.Gain = r.U8(); g.Threshold = r.U8();
          break;
        }
        case GeneType.Receptor: {
          g.Chem = r.U16(); g.Locus = r.Str();
          int m = r.U8();
          g.Mode = (m & 1) != 0 ? "digital" : "analog"; g.Reduces = (m & 2) != 0;
          g.Threshold = r.U8(); g.Nominal = r.U8(); g.Gain = r.U8();
          break;
        }
        case GeneType.BrainLobe: g.LobeId = LobeName(r.U8()); g.W = r.U8(); g.H = r.U8(); g.Wta = r.Bool(); g.SvRule = Rule(r); break;
        case GeneType.BrainTract: g.Src = LobeName(r.U8()); g.Dst = LobeName(r.U8()); g.Kind = r.U8(); g.FanIn = r.U8(); g.Plastic = r.Bool(); g.SvRule = Rule(r); break;
        case GeneType.Instinct: g.Lobe = LobeName(r.U8()); g.Cell = r.U16(); g.Action = r.U8(); g.Chem = r.U16(); g.Amount = r.U8(); break;
        case GeneType.Organ: g.Id = r.U8(); g.LifeForce = r.U8(); g.AtpDamage = r.U8(); g.ClockRate = r.U8(); break;
        case GeneType.Appearance: g.Part = r.Str(); g.Hue = r.U16(); g.Value = r.U8(); g.Pose = r.U8(); break;
        case GeneType.Effector:
          g.Action = r.U8(); g.Src = LobeName(r.U8()); g.Dst = LobeName(r.U8()); g.Tf = r.U16(); g.Threshold = r.U8(); g.Amount = r.U8(); g.Budget = r.U8(); g.Dial = r.U8(); g.Grad = r.U8();
          g.SvRule = Rule(r);
          break;
        case GeneType.Differentiator: g.Chem = r.U16(); g.OutChem = r.U16(); g.Gain = r.U8(); break;
        case GeneType.Ratchet: g.Chem = r.U16(); g.OutChem = r.U16(); g.Dir = r.U8(); g.Rate = r.U8(); break;
        case GeneType.Diffusible: g.Chem = r.U16(); g.Rate = r.U8(); break;
        case GeneType.Stimulus: g.Stim = r.U8(); g.Chem = r.U16(); g.Amount = r.U8(); g.Reduces = r.Bool(); g.Vary = r.U8(); g.Verdict = r.U8(); break;
        case GeneType.Drive: g.Chem = r.U16(); g.Gain = r.U8(); break;
        case GeneType.Act: g.Action = r.U8(); g.Gain = r.U8(); break;
        case GeneType.Mhc: g.Id = r.U8(); g.Value = r.U16(); break;
        case GeneType.MindLobe:
          g.Inst = r.U16(); g.LKind = r.U8(); g.Role = r.U8();
          // Reverses the +127 offset applied when the positions were written.
          g.PosX = r.U8() - 127; g.PosY = r.U8() - 127; g.PosZ = r.U8() - 127;
          g.Parent = r.U16(); g.BornGen = (int)r.U32();
          g.W = r.U8(); g.H = r.U8(); g.Wta = r.Bool(); g.SvRule = Rule(r);
          int ln = r.U8();
          // A zero count leaves Learn unset, while the Vals branch below always allocates an
          // array, even an empty one.
          if (ln > 0) { g.Learn = new int[ln]; for (int k = 0; k < ln; k++) g.Learn[k] = r.U16(); }
          break;
        case GeneType.MindTract:
          g.SrcInst = r.U16(); g.DstInst = r.U16(); g.Kind = r.U8(); g.FanIn = r.U8(); g.Plastic = r.Bool(); g.Init = r.U8(); g.SvRule = Rule(r);
          break;
        case GeneType.Reflex: case GeneType.SleepInstinct: case GeneType.Detector: case GeneType.Voice: case GeneType.Form:
        case GeneType.Chemical: case GeneType.Variator: case GeneType.Switch: case GeneType.Nociceptor: case GeneType.Nature:
        case GeneType.Colony: case GeneType.Routine: case GeneType.Material: {
          int n = r.U8();
          g.Vals = new int[n];
          for (int k = 0; k < n; k++) g.Vals[k] = r.U16();
          break;
        }
      }
      // A gene read from bytes goes through THE CLAMP, like an execution does.
      var c = Genes.ClampGene(g);
      // A null result from ClampGene refuses the whole decode rather than returning an unclamped
      // gene.
      if (c == null) throw new FormatException("diploid: unknown gene type " + (int)g.Type + " -- its bytes cannot be read (B20 1a: never decoded unclamped)");
      // Hid and HidEarly are never written by WritePayload, so they are reset here and a decoded
      // gene does not carry whatever ClampGene left in them.
      c.Hid = 0; c.HidEarly = false;
      return c;
    }

    // ----- small codecs -----
    private static int Lobe(string id) { int k = Norvanor.LobeIndex(id); return k >= 0 ? k : 0; }
    /// <summary>
    /// Any index outside Norvanor.LOBES maps to the first lobe instead of throwing.
    /// </summary>
    private static string LobeName(int k) { return Norvanor.LOBES[(k >= 0 && k < Norvanor.LOBES.Length) ? k : 0]; }
    /// <summary>
    /// Each pair is written as a 16-bit first value and an 8-bit second value, after a one-byte
    /// count.
    /// </summary>
    private static void Pairs(ByteSink w, int[][] p) { int n = p == null ? 0 : p.Length; w.U8(n); for (int k = 0; k < n; k++) { w.U16(p[k][0]); w.U8(p[k][1]); } }
    private static int[][] Pairs(ByteSource r) { int n = r.U8(); var p = new int[n][]; for (int k = 0; k < n; k++) p[k] = new[] { r.U16(), r.U8() }; return p; }
    /// <summary>
    /// Each rule step is two bytes, op then arg, after a one-byte count.
    /// </summary>
    private static void Rule(ByteSink w, SvStep[] rule) { int n = rule == null ? 0 : rule.Length; w.U8(n); for (int k = 0; k < n; k++) { w.U8(rule[k].Op); w.U8(rule[k].Arg); } }
    private static SvStep[] Rule(ByteSource r) { int n = r.U8(); var rule = new SvStep[n]; for (int k = 0; k < n; k++) { int op = r.U8(); int arg = r.U8(); rule[k] = new SvStep(op, arg); } return rule; }

    // ----- the saved genome (D.19a), the diploid's own save -----
    public static byte[] Encode(DiploidGenome d) {
      // The save layout is magic, version, id bytes, generation, birth-record length and bytes,
      // then the same content bytes EncodeContent produces. That makes the content hash
      // independent of the id, generation and birth record.
      var w = new ByteSink(26624);
      w.Ascii("VBDG");
      w.U8(SAVE_VERSION);
      // Decode reads exactly 32 bytes back for the id, so the bytes from IdBytes must be 32 long
      // for the save to round-trip.
      w.Raw(GeneticsHash.IdBytes(d.Id));
      w.U32((uint)Math.Max(0, d.Generation));
      // A zero length stands for no birth record. Decode then leaves Birth null, which NewSim in
      // DiploidLife reports as a recovered seed.
      if (d.Birth == null) w.U32(0);
      else { var b = d.Birth.Encode(); w.U32((uint)b.Length); w.Raw(b); }
      WriteContent(w, d);
      return w.ToArray();
    }
    public static DiploidGenome Decode(byte[] bytes) {
      var r = new ByteSource(bytes);
      r.Expect("VBDG");
      int ver = r.U8();
      if (ver != SAVE_VERSION) throw new FormatException("diploid save version " + ver + " (this core reads edition 3's " + SAVE_VERSION + " only)");
      var d = new DiploidGenome { Id = GeneticsHash.IdHex(r.Raw(32)), Generation = (int)r.U32() };
      long birthLen = r.U32();
      // The birth length is checked against the remaining bytes before any slicing is done.
      if (birthLen > r.Remaining) throw new FormatException("diploid save: a birth record of " + birthLen + " bytes, " + r.Remaining + " left");
      if (birthLen > 0) d.Birth = BirthRecord.Decode(r.Raw((int)birthLen));
      ReadContent(r, d);
      // Decode succeeds only if the content ends exactly at the end of the input.
      if (!r.AtEnd) throw new FormatException("diploid save: trailing bytes");
      return d;
    }
    public static string ToBase64(DiploidGenome d) { return Convert.ToBase64String(Encode(d)); }
    public static DiploidGenome FromBase64(string s) { return Decode(Convert.FromBase64String(s)); }

    // === THE SCAN ARM (D.36a, taxon [I]; OPEN-ENDED-GENOME.md §6) for the
    // diploid lineage. Refound = older only; newer/damaged/unreadable REFUSE.

    public static bool Refound(GenomeStored st) { return st == GenomeStored.Older; }

    // Classify a stored DIPLOID genome (its save bytes) — never throws.
    public static GenomeStored Probe(byte[] save) {
      // Null or empty input counts as Absent, not Damaged.
      if (save == null || save.Length == 0) return GenomeStored.Absent;
      // Reads only the framing and the first bytes of the content header. The birth record and the
      // alleles are never decoded, and any exception (a short buffer or a bad magic, for instance)
      // counts as Damaged.
      try {
        var r = new ByteSource(save);
        r.Expect("VBDG");
        int ver = r.U8();
        r.Raw(32);
        r.U32();              // generation
        long birthLen = r.U32();
        if (birthLen > r.Remaining) return GenomeStored.Damaged;
        r.Raw((int)birthLen); // the birth record — skipped WITHOUT a decode
        r.Expect("VBGC");
        int c = r.U8();
        if (c >= 1 && c <= 5) return ver == c ? GenomeStored.Older : GenomeStored.Damaged;  // an old draft
        if (c > 6) return GenomeStored.Newer;
        if (c != 6 || ver != SAVE_VERSION) return GenomeStored.Damaged;
        int fl = r.U8();
        if (fl < 1) return GenomeStored.Damaged;
        return fl < 4 ? GenomeStored.Older : (fl > 4 ? GenomeStored.Newer : GenomeStored.Current);
      } catch (Exception) { return GenomeStored.Damaged; }
    }

    /// <summary>
    /// Only a probe result of Current is fully decoded. Absent, Older, Newer and Damaged all return
    /// null without calling Decode. If the decode fails, the state is downgraded to Damaged and the
    /// exception message is kept in why.
    /// </summary>
    public static DiploidGenome Classify(byte[] save, out GenomeStored st, out string why) {
      why = null;
      st = Probe(save);
      if (st == GenomeStored.Absent) return null;
      if (st == GenomeStored.Older) { why = "its genome is an older draft"; return null; }
      if (st == GenomeStored.Newer) { why = "its genome is a newer draft than this build reads"; return null; }
      if (st == GenomeStored.Damaged) { why = "its genome is damaged (no readable header)"; return null; }
      try { return Decode(save); }
      catch (Exception e) { st = GenomeStored.Damaged; why = "its genome is damaged (" + e.Message + ")"; return null; }
    }
    public static DiploidGenome Classify(string b64, out GenomeStored st, out string why) {
      // An empty or null string is Absent, matching Probe's treatment of an empty byte array.
      if (string.IsNullOrEmpty(b64)) { st = GenomeStored.Absent; why = null; return null; }
      byte[] b;
      try { b = Convert.FromBase64String(b64); }
      catch (Exception) { st = GenomeStored.Damaged; why = "its genome is damaged (not base64)"; return null; }
      return Classify(b, out st, out why);
    }

    /// <summary>
    /// Accepts null or Json.Undefined as Absent and anything that is not a string as Damaged, which
    /// throws. The rest goes through Classify. Current, Absent and Older return normally; for Older
    /// the returned genome is null, because Classify does not decode it. Newer and Damaged throw
    /// with UNREADABLE followed by Classify's reason.
    /// </summary>
    public static DiploidGenome FromSaveValue(object v, out GenomeStored st) {
      if (v == null || v == Json.Undefined) { st = GenomeStored.Absent; return null; }
      string s = v as string;
      if (s == null) { st = GenomeStored.Damaged; throw new FormatException("genome unreadable: its genome is damaged (not a text)"); }
      string why;
      var g = Classify(s, out st, out why);
      if (st == GenomeStored.Current || st == GenomeStored.Absent || Refound(st)) return g;
      throw new FormatException(UNREADABLE + why);
    }
    public static DiploidGenome FromSaveValue(object v) { GenomeStored st; return FromSaveValue(v, out st); }
    public const string UNREADABLE = "genome unreadable: ";
  }
}
