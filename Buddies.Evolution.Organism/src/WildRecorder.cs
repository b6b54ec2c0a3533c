/*
 * Archives the wild population to tab-separated files under one directory. The constructor opens
 * plants, critters and wilds files with headers and sets WildWeb.OnRecord to Row, so each reported
 * birth or death becomes one row in the plant or critter file. Step, called every tick, writes
 * only on the first tick of each new epoch. It also adds a sample to Archive and Queen. Finish
 * builds timeshift, garden and observers files from those lists, and Dispose removes the hook and
 * closes the three writers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Buddies.Evolution.Organism
{
// The wild archive: plant and animal genotypes over time, with parents on
// every row. The time-shifts and the gardens are computed from this.
public sealed class WildRecorder : IDisposable
{
    private readonly TextWriter _plants, _critters, _wilds;
    private readonly string _dir;
    /// <summary>
    /// One sample per epoch seen by Step, in order; Finish reads the time-shifts and garden from
    /// it.
    /// </summary>
    public readonly List<WildInstruments.Epoch> Archive = new List<WildInstruments.Epoch>();
    public readonly List<WildInstruments.QueenRow> Queen = new List<WildInstruments.QueenRow>();
    /// <summary>
    /// -1 lets the first Step write, since epochs from a non-negative Eco start at 0.
    /// </summary>
    private long _lastEpoch = -1;

    public WildRecorder(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
        _plants = new StreamWriter(Path.Combine(dir, "plants.tsv"), false, new UTF8Encoding(false));
        _critters = new StreamWriter(Path.Combine(dir, "critters.tsv"), false, new UTF8Encoding(false));
        _wilds = new StreamWriter(Path.Combine(dir, "wilds.tsv"), false, new UTF8Encoding(false));
        _plants.WriteLine("tick\tkind\tname\tid\tmother\tfather\tgen\tevent\tcause\tmuts\thash");
        _critters.WriteLine("tick\tkind\tname\tid\tmother\tfather\tgen\tevent\tcause\tmuts\thash");
        _wilds.WriteLine("tick\tepoch\tpart\tevent\tdrift_t\tplants\tcritters\tpredators\tdecomposers\thost_div\tstrain_div\tmean_vir\tinfected\tgap_n\tgap_e\taudit_fails\tkills\tbuddy_hunts\tbuddy_bites\tmobbings\talarms\tsucc_seed\tsucc_shade\tinteractions\thelpers\thelpers_never_bred\tlabour\tdens\terosions");

        // The web reports each birth and death here.
        WildWeb.OnRecord = Row;
    }

    /// <summary>
    /// Class 0 rows go to plants.tsv, all others to critters.tsv. ev 0 is written as "birth" and
    /// any other value as "death".
    /// </summary>
    private void Row(long tick, WildGenome g, int ev, int cause)
    {
        var f = WildKinds.ClassOf(g.Kind) == 0 ? _plants : _critters;
        f.Write(tick); f.Write('\t');
        f.Write(g.Kind); f.Write('\t');
        f.Write(WildKinds.NameOf(g.Kind)); f.Write('\t');
        f.Write(g.Id); f.Write('\t');
        f.Write(g.Mother); f.Write('\t');
        f.Write(g.Father); f.Write('\t');
        f.Write(g.Gen); f.Write('\t');
        f.Write(ev == 0 ? "birth" : "death"); f.Write('\t');
        // Only a death with a cause in range is named; anything else is written as "-".
        f.Write(ev == 1 && cause >= 0 && cause < WildCause.COUNT ? WildCause.NAMES[cause] : "-"); f.Write('\t');
        f.Write(g.Muts); f.Write('\t');
        // The genome hash is written as eight lowercase hex digits.
        f.WriteLine(g.Hash().ToString("x8", CultureInfo.InvariantCulture));
    }

    /// <summary>Once a tick. A time-shift every epoch; the rest is read off the live world.</summary>
    public void Step(ValeShared v)
    {
        var w = v?.Wilds;
        if (w == null || w.Web == null) return;
        // Epochs are 1200 Eco units long: Eco 2399 is epoch 1 and Eco 2400 is epoch 2.
        long ep = w.Eco / 1200;
        if (ep == _lastEpoch) return;
        _lastEpoch = ep;

        Archive.Add(WildInstruments.Sample(v, (int)ep));
        var q = WildInstruments.Queen(v);
        Queen.Add(q);

        var web = w.Web;
        var wx = Weather.At(v, v.Tick);
        var alive = new int[4];
        foreach (var f in w.Flora) if (f.Gen != null) alive[0]++;
        // Animal counts go into columns by class index 0–3, next to the flora count in column 0.
        foreach (var a in web.Animals) if (a.Alive && a.Class >= 0 && a.Class < 4) alive[a.Class]++;

        var succ = WildInstruments.Succession(v);
        var ct = WildInstruments.ColonyTest(v);

        var m = new System.Text.StringBuilder();
        m.Append(v.Tick).Append('\t').Append(ep).Append('\t').Append(ClimateTable.PART_NAMES[wx.Part]).Append('\t')
         .Append(ClimateEvent.KEYS[wx.Event]).Append('\t').Append(wx.DriftT).Append('\t')
         .Append(alive[0]).Append('\t').Append(alive[1]).Append('\t').Append(alive[2]).Append('\t').Append(alive[3]).Append('\t')
         .Append(q.HostDiv).Append('\t').Append(q.StrainDiv).Append('\t').Append(q.MeanVir).Append('\t').Append(q.Infected).Append('\t')
         .Append(web.LastGapN).Append('\t').Append(web.LastGapE).Append('\t').Append(web.AuditFails).Append('\t').Append(web.Kills).Append('\t').Append(web.BuddyHunts).Append('\t').Append(web.BuddyBites).Append('\t').Append(web.Mobbings).Append('\t').Append(web.Alarms).Append('\t')
         .Append(Bands(succ, 0)).Append('\t').Append(Bands(succ, 1)).Append('\t')
         .Append(string.Join(",", WildInstruments.PersistentInteractions(web, 5).ToArray())).Append('\t')
         .Append(ct.Helpers).Append('\t').Append(ct.HelpersNeverBred).Append('\t').Append(ct.Labour.ToString("0.###", CultureInfo.InvariantCulture)).Append('\t').Append(w.Change != null ? w.Change.Dens.Count : 0).Append('\t').Append(w.Change != null ? w.Change.Erosions : 0);
        _wilds.WriteLine(m.ToString());
        // Flushing once per epoch lets the files be read while the run goes on, including birth
        // and death rows written since the last epoch.
        _plants.Flush(); _critters.Flush(); _wilds.Flush();
    }

    /// <summary>
    /// Gives four quartile values joined by '/', each rounded to a whole number, or "-" where the
    /// row's third column is not positive, for example "12/-/30/5".
    /// </summary>
    private static string Bands(double[,] s, int col)
    {
        var sb = new System.Text.StringBuilder();
        for (int q = 0; q < 4; q++)
        {
            if (q > 0) sb.Append('/');
            sb.Append(s[q, 2] > 0 ? s[q, col].ToString("0", CultureInfo.InvariantCulture) : "-");
        }
        return sb.ToString();
    }

    public void Finish(ValeShared v)
    {
        // timeshift.tsv
        using (var f = new StreamWriter(Path.Combine(_dir, "timeshift.tsv"), false, new UTF8Encoding(false)))
        {
            f.WriteLine("epoch\tpast\tcontemporary\tfuture");
            foreach (var e in Archive)
            {
                // Each archived epoch gets its past, contemporary and future scores, computed
                // against the whole archive.
                var ts = WildInstruments.TimeShift(Archive, e.Index);
                f.WriteLine(e.Index + "\t" + F(ts[0]) + "\t" + F(ts[1]) + "\t" + F(ts[2]));
            }
            f.WriteLine("# red queen tau (host Mhc vs strain diversity): " + F(WildInstruments.Tau(Queen)));
        }
        // the garden, ends against ends
        using (var f = new StreamWriter(Path.Combine(_dir, "garden.tsv"), false, new UTF8Encoding(false)))
        {
            f.WriteLine("kind\tfirst_epoch\tlast_epoch\tseeds_first\tseeds_last");
            // The garden needs a first and a last epoch that differ; kinds 0–3 missing from either
            // end are skipped.
            if (Archive.Count >= 2)
            {
                for (int k = 0; k < 4; k++)
                {
                    var first = Archive[0];
                    var last = Archive[Archive.Count - 1];
                    if (!first.Genomes.TryGetValue(k, out var a) || !last.Genomes.TryGetValue(k, out var b)) continue;
                    var r = WildInstruments.Garden(a, b, 400);
                    f.WriteLine(WildKinds.NameOf(k) + "\t" + first.Index + "\t" + last.Index + "\t" + r[0] + "\t" + r[1]);
                }
            }
        }
        // the observers
        using (var f = new StreamWriter(Path.Combine(_dir, "observers.tsv"), false, new UTF8Encoding(false)))
        {
            f.WriteLine("stream\tnovelty\tlearn\tshuffled_novelty\tnoise_learn\tnovel\tlearnable\tcontrols_rejected");
            var r = WildInstruments.Observe(WildInstruments.GenotypeStream(v?.Wilds?.Web, 64), 2, 64, 2850u);
            f.WriteLine("wild genotypes\t" + F(r.Novelty) + "\t" + F(r.Learn) + "\t" + F(r.ShuffledNovelty) + "\t" + F(r.NoiseLearn)
                        + "\t" + r.Novel + "\t" + r.Learnable + "\t" + r.ControlsRejected);
        }
    }

    /// <summary>
    /// NaN prints as "-"; other values keep up to four decimals, so 0.123456 prints as 0.1235.
    /// </summary>
    private static string F(double x) => double.IsNaN(x) ? "-" : x.ToString("0.####", CultureInfo.InvariantCulture);

    public void Dispose()
    {
        // Delegate equality compares both target and method, so only this recorder's hook is
        // cleared and a hook set by another recorder stays in place.
        if (WildWeb.OnRecord == (Action<long, WildGenome, int, int>)Row)
            WildWeb.OnRecord = null;
        _plants.Dispose(); _critters.Dispose(); _wilds.Dispose();
    }
}
}
