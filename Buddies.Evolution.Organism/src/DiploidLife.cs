namespace Buddies.Evolution.Organism {
  // The diploid creature's own life entries (D.20).

  public static class DiploidLife {
    // THE FIRST NEWBORN AS A SIM
    public static Sim NewSim(DiploidGenome d) {
      // The expression is built from the genome and the id, normalised through NormHex, is used as
      // the shell's seed, so the same genome always starts the same shell.
      var sim = Sim.NewShell(GeneExpression.Express(d), Rng.NormHex(d.Id));
      sim.Diploid = d;
      // Only an entry at time 0 is replaced. The note records whether the genome had a birth
      // record or was recovered from a scan.
      if (sim.LifeLog.Count > 0 && sim.LifeLog[0].T == 0)
        sim.LifeLog[0] = new LifeLogEntry { T = 0, Kind = "firstExecution", Note = d.Birth == null ? "first execution -- recovered from a scanned seed" : "first execution" };
      return sim;
    }
    public static Sim NewFounder(string seedHex) { return NewSim(Founders.Build(seedHex)); }
    public static Sim NewFounder(string seedHex, bool body) { return NewSim(body ? Founders.Build(seedHex, false, true, true) : Founders.Build(seedHex)); }
    /// <summary>
    /// Each overload that adds a flag falls back to the one before it when that flag is false, so
    /// mind without form uses the mind founder and form wins over all the others.
    /// </summary>
    public static Sim NewFounder(string seedHex, bool body, bool mind) { return mind ? NewSim(Founders.Build(seedHex, false, true, true, true)) : NewFounder(seedHex, body); }
    public static Sim NewFounder(string seedHex, bool body, bool mind, bool form) { return form ? NewSim(Founders.Build(seedHex, false, true, true, true, true)) : NewFounder(seedHex, body, mind); }

    // The founder's FIRST EXECUTION: ten single steps.
    public static Sim FirstExecution(Sim sim) {
      for (int i = 0; i < 10; i++) sim = Step.Run(sim, 1);
      return sim;
    }

    // Whether a sim's stored expression is HER GENOME'S page. Read-side
    // only — PASSIVE: restoring is never judged.
    public static bool ExpressionMatches(Sim sim) {
      // Returns false when any part is missing. Otherwise it compares hashes of a fresh expression
      // and the stored one, and changes nothing.
      if (sim == null || sim.Diploid == null || sim.Genome == null) return false;
      return GenomeHash.Hash(GeneExpression.Express(sim.Diploid)) == GenomeHash.Hash(sim.Genome);
    }
  }
}
