/*
 * Builds the habitat screen's journal, a flat list of rows that sections the vale's wild life,
 * plants, sky, pond, gardeners, companions, keepsakes, homes and craft. JournalBuild reads the
 * vale's reports once per rebuild and caches per-resident data in lists that line up by index with
 * run.Residents. It skips the rebuild when a signature of the reports and the palette are
 * unchanged. Otherwise it emits rows section by section and hands the homes, craft and camp
 * sections to helpers. KnowLine, Knowers and JName read the name cache and knowledge masks that
 * JournalBuild fills, so they depend on it having run first in the same rebuild.
 */
using System; using System.Collections.Generic; using System.Text; using UnityEngine;
using Buddies.Cards; using Buddies.Cards.Life;
using Buddies.Habitat.Live;
using Buddies.UI;
using Buddies.UI.Kit;
using COut = Buddies.Evolution.Organism;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, global::Buddies.Cards.Life.ILifeRows
    {
        /// <summary>
        /// Rebuilds _jRows from the current run. The bookkeeping fields and the cached lists are
        /// refreshed before the signature check, so they stay current even when the rows themselves
        /// are reused.
        /// </summary>
        void JournalBuild()
        {
            var run = _run;
            var v = run.Vale;
            var P = ArchiveTheme.P;
            // These are written before the early return at the signature check, so even an
            // unchanged journal is marked as read at this tick and no longer dirty.
            _jVale = v;
            _jTick = v.Tick;
            _jDirty = false;
            // The journal rate from the layout is clamped so it is never below CS_GAP.
            _jT = Mathf.Max(CS_GAP, UiLayout.K(UiSchema.ValeJournalRate));
            var j = COut.Reports.Journal(v);
            // _jWr gets exactly one entry per resident, in resident order, with null for a
            // resident without a Sim. The gardener, companion and keepsake loops below rely on
            // index i meaning the same buddy in both lists.
            _jWr.Clear();
            for (int i = 0; i < run.Residents.Count; i++)
            {
                var r = run.Residents[i];
                _jWr.Add(r.Sim != null ? COut.Reports.Wilds(r.Sim) : null);
                // every grower with a name ever known - a garden they planted is a thing they DID, and the journal keeps
                // who did it after they are gone
                if (r.Sim != null && !string.IsNullOrEmpty(r.Sim.GenomeSeed)) _jNames[r.Sim.GenomeSeed] = r.Shown;
            }
            var homes = COut.Reports.Homes(v);
            // the homes and the craft are read once per rebuild; the craft only when the vale has one and the layout
            // switch for it is on
            COut.CraftValeReport cr = v.Craft != null && UiLayout.KB(UiSchema.ValeJournalCraft)
                ? COut.Reports.CraftVale(v) : null;
            // _jKnow stays empty when there is no craft report. That is harmless because
            // JournalCraft, the only path to Knowers, returns early without a report.
            _jKnow.Clear();
            if (cr != null)
                for (int i = 0; i < run.Residents.Count; i++)
                {
                    var s = run.Residents[i].Sim;
                    // KnowHow fills kr by ref. Knowers reads Known as a bitmask in which bit r
                    // stands for recipe id r.
                    var kr = new COut.KnowRead();
                    // a DEAD resident knows nothing of what is made now - the recipe outlived the knower
                    _jKnow.Add(s != null && COut.Reports.KnowHow(s, ref kr) && s.Alive ? kr.Known : 0);
                }
            // The signature covers the vale, the journal, the homes and the craft report.
            // Comparing the palette by reference means that a switch to another palette object
            // rebuilds the rows in the new colours even when the data is unchanged.
            uint sig = JournalSig(v, j, homes, cr);
            if (_jRows != null && sig == _jSig && ReferenceEquals(P, _jPal)) return;
            _jSig = sig; _jPal = P;
            var rows = new List<JRow>(80);
            var sb = new StringBuilder(128);
            var ink = P.Ink; var dim = P.Dim; var good = P.Teal; var warn = P.Gold;
            // the fault rides the first row at the strongest register, so a stale inventory never reads as still true
            if (COut.Wilds.Faulted(v))
                JNote(rows, "THE WILDS ARE PAUSED THIS SESSION - the journal shows them as they stood when they stopped", warn: true);
            // With no journal, only the fault note (if any) and this one note are shown; the
            // homes, craft and camp sections are skipped too.
            if (j == null)
            {
                JNote(rows, "this vale has no wild life yet", false);
                _jRows = rows; _jHW = -1f;
                return;
            }
            // All times on the page are shown relative to when the wilds woke, or to tick 0 when
            // the vale has no wilds.
            long born = v.Wilds != null ? v.Wilds.Born : 0L;
            JNote(rows, "what the wild life of this vale has shown in the " + VTime(v.Tick - born)
                + " of habitat time since it woke - it fills in as they meet it", false);
            JGap(rows);
            int seenCount = 0;
            // SeenMask holds one bit per species, bits 0 to 8. For example, a mask of 0b101 counts
            // 2 seen: species 0 and species 2.
            for (int s = 0; s < 9; s++) if ((j.SeenMask & (1 << s)) != 0) seenCount++;
            JHead(rows, "SPECIES", seenCount + " / " + 9 + " SEEN", good, dim);
            for (int s = 0; s < 9; s++)
            {
                // An unseen species still gets a "???" row, so the section keeps all nine slots in
                // species order.
                if ((j.SeenMask & (1 << s)) == 0)
                {
                    JItem(rows, "???", "not yet observed", null, dim, dim, false, false);
                    continue;
                }
                int here = j.Pop[s];
                JItem(rows, COut.Species.NAMES[s],
                    here > 0 ? here + " here now" : "none here now",
                    "first seen " + VTime(j.SeenAt[s] - born) + " in",
                    ink, here > 0 ? good : dim, false, false);
            }
            JGap(rows);
            int grown = 0;
            // ByStage is indexed [family 0-3, stage 0-5]; the header total sums all 24 cells.
            for (int a = 0; a < 4; a++)
                for (int st = 0; st < 6; st++) grown += j.ByStage[a, st];
            JHead(rows, "PLANTS", grown + " IN THE VALE", good, dim);
            for (int a = 0; a < 4; a++)
            {
                // sb is reused, and setting its length to 0 empties it. For example, counts of 2
                // at stage 0 and 1 at stage 3 give "KEYS[0] 2", the separator, then "KEYS[3] 1",
                // with tot 3.
                int tot = 0; sb.Length = 0;
                for (int st = 0; st < 6; st++)
                {
                    int n = j.ByStage[a, st]; if (n <= 0) continue;
                    tot += n;
                    if (sb.Length > 0) sb.Append(THOUGHT_SELF_SEP);
                    sb.Append(COut.FloraStage.KEYS[st]).Append(' ').Append(n);
                }
                JItem(rows, COut.FloraFam.NAMES[a], tot > 0 ? tot.ToString() : "none",
                    tot > 0 ? sb.ToString() : "none here yet", tot > 0 ? ink : dim, tot > 0 ? good : dim, false, true);
            }
            JItem(rows, "the vale so far",
                null,
                j.Sprouts + " sprouted  -  " + j.Fruits + " fruited  -  " + j.Drops + " dropped  -  "
                + j.Withered + " withered  -  " + j.Rotted + " rotted back into the soil",
                dim, dim, false, true);
            JGap(rows);
            int kindsSeen = 0;
            // SpellsSeen carries one bit per weather kind, eight kinds in all.
            for (int a = 0; a < 8; a++) if ((j.SpellsSeen & (1 << a)) != 0) kindsSeen++;
            JHead(rows, "THE SKY", kindsSeen + " / " + 8 + " KINDS SEEN", good, dim);
            string nextK = COut.Weather.Word(j.Theme, j.NextKind);
            // While the current spell is blending, the row names the kind it turns into. Otherwise
            // the remaining time is clamped to at least 1 tick, so an overrun (SpellEnd 100 at
            // tick 120) reads as 1, never as 0 or negative.
            JItem(rows, COut.Weather.Word(j.Theme, j.Now.Kind), j.Night ? "now  -  night" : "now",
                j.Now.Blend > 0 ? "turning into " + nextK : "about " + VTime(Math.Max(1L, j.Now.SpellEnd - v.Tick)) + " more",
                ink, good, false, false);
            JItem(rows, nextK, "next", null, ink, dim, false, false);
            // LastKinds is read only up to LastN entries, joined oldest-to-newest in stored order
            // behind "before: ".
            if (j.LastN > 0)
            {
                sb.Length = 0; sb.Append("before: ");
                for (int i = 0; i < j.LastN; i++)
                {
                    if (i > 0) sb.Append(THOUGHT_SELF_SEP);
                    sb.Append(COut.Weather.Word(j.Theme, j.LastKinds[i]));
                }
                JNote(rows, sb.ToString(), false);
            }
            else JNote(rows, "this is the vale's first sky", false);
            JGap(rows);
            // The level is rounded to whole percent before banding. At 0.249 it rounds to 25,
            // which is not below 25, so it reads "steady". Below 25 reads "low" and is the only
            // case with a detail line; above 85 reads "brimming".
            int pondPct = Mathf.RoundToInt(j.PondLevel01 * 100f);
            JHead(rows, "THE POND", j.HasPond ? pondPct + "% FULL" : "NONE", good, dim);
            if (j.HasPond)
                JItem(rows, "the water",
                    pondPct < 25 ? "low" : pondPct > 85 ? "brimming" : "steady",
                    pondPct < 25 ? "the sun has drawn it down - rain fills it again" : null, ink, good, false, false);
            else JNote(rows, "no clearing in this vale was wide enough for a pond", false);
            JItem(rows, "puddles", j.Puddles > 0 ? j.Puddles + " now" : "none now",
                null, j.Puddles > 0 ? ink : dim, j.Puddles > 0 ? good : dim, false, false);
            JGap(rows);
            JHead(rows, "THE GARDENERS", j.Burials + " BURIED IN ALL", good, dim);
            // The "curator" seed stands for the player's own plantings; it also appears in
            // j.Gardeners and is skipped in that loop below.
            int mine = GrowingBy(j, "curator");
            JItem(rows, "YOU", mine + " growing", "planted by hand: " + j.HandPlanted, warn, mine > 0 ? good : dim, false, false);
            int named = 0;
            // The bound uses both counts, so the loop stays in range if _jWr is shorter than the
            // resident list.
            for (int i = 0; i < run.Residents.Count && i < _jWr.Count; i++)
            {
                var r = run.Residents[i]; var w = _jWr[i];
                int n = r.Sim != null ? GrowingBy(j, r.Sim.GenomeSeed) : 0;
                // agency as the buddies' own doing - a buried seed, a planting, the sprouts they watched BECOME plants
                int bur = w != null ? w.Buried : 0, plan = w != null ? w.Planted : 0, seen = w != null ? w.SproutsSeen : 0;
                // A resident with nothing growing and no buried, planted or watched seeds gets no
                // row at all.
                if (n == 0 && bur == 0 && plan == 0 && seen == 0) continue;
                sb.Length = 0;
                if (bur > 0) sb.Append("buried ").Append(bur);
                if (plan > 0) { if (sb.Length > 0) sb.Append(THOUGHT_SELF_SEP); sb.Append("planted ").Append(plan); }
                if (seen > 0) { if (sb.Length > 0) sb.Append(THOUGHT_SELF_SEP); sb.Append("saw ").Append(seen).Append(seen == 1 ? " seed grow" : " seeds grow"); }
                JItem(rows, r.Shown, n + " growing", sb.Length > 0 ? sb.ToString() : null,
                    ArchiveTheme.Rarity(r.Row.Rarity), n > 0 ? good : dim, rawA: true, wrapC: false);
                named++;
            }
            // Gardeners who are still residents were listed above, so only departed seeds are
            // added here, each named from the cache when a non-empty name is known.
            for (int i = 0; i < j.Gardeners.Count; i++)
            {
                var g = j.Gardeners[i];
                if (g.Seed == "curator") continue;
                if (ResidentBySeed(g.Seed) >= 0) continue;
                string gone;
                // a known seed may still carry an empty name - guard on the value, not the key
                if (g.Seed != null && _jNames.TryGetValue(g.Seed, out gone) && !string.IsNullOrEmpty(gone))
                    JItem(rows, _jNames[g.Seed], g.Plants + " growing", "no longer in this vale",
                        dim, good, rawA: true, wrapC: false);
                else
                    JItem(rows, "a buddy no longer here", g.Plants + " growing", null,
                        dim, good, false, false);
                named++;
            }
            // named counts both live and departed gardeners, so this hint appears only when
            // neither loop added a row.
            if (named == 0)
                JNote(rows, "no buddy has gardened yet - a forgotten cache sprouts in time, and a buddy that sees its own seed grow learns to plant. tap a wild seed and PLANT it to show them.", false);
            JGap(rows);
            JHead(rows, "COMPANIONS", j.Companions + " IN THE VALE", good, dim);
            int companioned = 0;
            for (int i = 0; i < run.Residents.Count && i < _jWr.Count; i++)
            {
                var w = _jWr[i];
                // A companion index outside 0 to 8 means no companion; the range check also keeps
                // the NAMES lookup in bounds.
                if (w == null || w.CompanionS < 0 || w.CompanionS >= 9) continue;
                var r = run.Residents[i];
                JItem(rows, r.Shown, COut.Species.NAMES[w.CompanionS], null,
                    ArchiveTheme.Rarity(r.Row.Rarity), good, rawA: true, wrapC: false);
                companioned++;
            }
            if (companioned == 0)
                JNote(rows, "no critter has stayed with a buddy yet - one that lands on a calm buddy again and again may", false);
            JGap(rows);
            JHead(rows, "KEEPSAKES", j.Keepsakes + " GIVEN YOU", good, dim);
            int given = 0;
            for (int i = 0; i < run.Residents.Count && i < _jWr.Count; i++)
            {
                var w = _jWr[i];
                if (w == null || w.Keepsakes.Count == 0) continue;
                var r = run.Residents[i];
                int n = w.Keepsakes.Count;
                sb.Length = 0;
                // the most recent few, newest first
                for (int k = n - 1, shown = 0; k >= 0 && shown < 3; k--, shown++)
                {
                    var s = w.Keepsakes[k];
                    if (shown > 0) sb.Append(THOUGHT_SELF_SEP);
                    sb.Append(KeepsakeWord(s.Kind, s.Rare)).Append(", ")
                      .Append(VTime(s.Tick - born)).Append(" in");
                }
                if (n > 3) sb.Append("  -  ...");
                JItem(rows, r.Shown, n + (n == 1 ? " keepsake" : " keepsakes"), sb.ToString(),
                    ArchiveTheme.Rarity(r.Row.Rarity), good, rawA: true, wrapC: true);
                given++;
            }
            if (given == 0)
                JNote(rows, "nothing yet - a buddy that finds something rare may bring it to your hand. tap TAKE when it sets it down for you.", false);
            // The finds tally is added whenever a journal exists, even at zero, with the noun made
            // plural except at exactly 1.
            JNote(rows, "the vale has turned up " + j.Finds + (j.Finds == 1 ? " find" : " finds")
                + " so far - shells after rain, feathers under the bird trees, data shards in turned soil", false);
            JGap(rows);
            // These three helpers append their sections in this fixed order after the final gap;
            // each may return without adding anything.
            JournalHomes(rows, v, homes, P);
            JournalCraft(rows, v, cr, P);
            JournalCamps(rows, v, P);
            // The new rows replace the old list only after the page is complete, and _jHW is reset
            // to -1 together with them, as on the no-journal path.
            _jRows = rows; _jHW = -1f;
        }

        /// <summary>"the craft" - what this vale has found hands for, and who found each. Each known recipe is a row:
        /// how many stand, who first made it and how, then who knows it NOW (live residents, by name). The bridge gets
        /// its own row about the work on it, and the vale's practice counts close the section.</summary>
        void JournalCraft(List<JRow> rows, COut.ValeShared v, COut.CraftValeReport cr, Palette P)
        {
            // Without a report, or with one whose Has flag is false, the craft section adds
            // nothing, not even its header.
            if (cr == null || !cr.Has) return;
            var ink = P.Ink; var dim = P.Dim; var good = P.Teal; var warn = P.Gold;
            long born = v.Wilds != null ? v.Wilds.Born : 0L;
            // noticed counts recipe ids 0 to 22 that are learnable and have either a first-made
            // record or a live knower. A recipe that only has something standing does not count
            // toward the header.
            int inRoom = CraftText.LearnableCount();
            int noticed = 0;
            for (int r = 0; r < 23; r++)
                if (CraftText.Learnable(r) && (FirstOf(cr, r) != null || cr.Knowers[r] > 0)) noticed++;
            JHead(rows, "THE CRAFT", noticed + " OF " + inRoom + " THINGS KNOWN", good, dim);
            if (COut.Craft.Faulted(v))
                JNote(rows, "THE CRAFT IS PAUSED THIS SESSION - its things show as they stood when it stopped", warn: true);

            var sb = new StringBuilder(160);
            // the learnable recipes in table order; the bridge (21) has its own row below, the trinket (20) counts
            // what was made instead of what stands
            for (int i = 0; i < COut.CraftRecipes.ALL.Length; i++)
            {
                int r = COut.CraftRecipes.ALL[i].Id;
                if (!CraftText.Learnable(r)) continue;
                if (r == 21) continue;
                var fm = FirstOf(cr, r);
                int kn = cr.Knowers[r], st = cr.Standing[r];
                // A recipe with no first maker, no knowers and nothing standing is left off the
                // list entirely.
                if (fm == null && kn == 0 && st == 0) continue;
                sb.Length = 0;
                KnowLine(sb, cr, fm, r, kn, st, born);
                string val; Color vc;
                // The trinket's value shows the total made rather than the count standing, as the
                // comment above notes.
                if (r == 20) { val = cr.Trinkets + " made"; vc = cr.Trinkets > 0 ? good : dim; }
                else { val = st > 0 ? st + " standing" : "none standing"; vc = st > 0 ? good : dim; }
                // The thing's name is drawn in ink only while some live resident knows it, and dim
                // otherwise.
                JItem(rows, CraftText.ThingName(r), val, sb.ToString(), kn > 0 ? ink : dim, vc, false, true);
            }
            // For example, with 10 learnable recipes and 9 noticed, the note reads "1 more thing
            // waits"; with all 10 noticed, no note is added.
            if (noticed == 0)
                JNote(rows, "nothing made in this vale yet - a buddy stumbles on an easy thing with the right stuff at hand: a leaf at the water's edge, pebbles at the ford, sticks and leaves together", false);
            else if (noticed < inRoom)
                JNote(rows, (inRoom - noticed) + (inRoom - noticed == 1 ? " more thing waits" : " more things wait")
                    + " to be found - a hard one needs the things before it and someone who saw it made, studied it or was taught", false);
            // The trinkets and gifts row is added whenever the section is shown, even when both
            // counts are 0.
            JItem(rows, "trinkets and gifts", cr.Trinkets + " made", cr.Gifts + " given - to friends, and to you",
                ink, cr.Trinkets > 0 ? good : dim, false, true);

            // the bridge is a thing the residents raise, so its line is about the work: a bridge and its stage, or the
            // channel waiting for one
            var fm21 = FirstOf(cr, 21);
            int kn21 = cr.Knowers[21];
            int bi = COut.Craft.BridgeIndex(v);
            sb.Length = 0;
            string brV; Color brC;
            // A missing or out-of-range bridge index falls back to the channel count: no channels
            // means no stream, otherwise the bridge is simply not founded yet.
            if (bi < 0 || v.Structures == null || bi >= v.Structures.Count)
            {
                if (cr.Channels == 0) { brV = "none"; brC = dim; sb.Append("no stream to cross in this vale"); }
                else { brV = "not founded"; brC = dim; sb.Append("the residents found it where they cross the stream most, once one of them knows the bridge (the stepping stones and building come first)"); }
            }
            else
            {
                var bs = v.Structures[bi];
                var bspec = COut.World2DBuild.Of("bridge");
                // The piece target is the third entry of the bridge spec's Need array, or 0 when
                // the spec or that entry is missing. Stage 3 or higher counts as standing.
                int need = bspec != null && bspec.Need != null && bspec.Need.Length > 2 ? bspec.Need[2] : 0;
                bool bst = bs.Stage >= 3;
                brV = bst ? "standing" : "being built";
                brC = bst ? good : warn;
                sb.Append("a ").Append(CraftText.BridgeName(cr.BridgeForm));
                if (bst) sb.Append(" - the dry crossing when the stream runs high");
                else sb.Append(" - ").Append(bs.Pieces).Append(" of ").Append(need)
                    .Append(" pieces set, raised by the residents together");
            }
            // KnowLine is passed st = 0 here, so the bridge's line never gets the "what stands of
            // it still teaches" tail.
            if (fm21 != null || kn21 > 0) { sb.Append(THOUGHT_SELF_SEP); KnowLine(sb, cr, fm21, 21, kn21, 0, born); }
            JItem(rows, "the bridge", brV, sb.ToString(), ink, brC, false, true);

            // the vale line - only the parts that happened
            sb.Length = 0;
            // Count skips zero counts and adds separators only between the parts it writes. For
            // example, Made 4, Studies 0 and Lessons 1 give "4 made", the separator, then "1
            // lesson".
            Count(sb, cr.Made, "made"); Count(sb, cr.Inventions, cr.Inventions == 1 ? "invention" : "inventions");
            Count(sb, cr.Glimpses, cr.Glimpses == 1 ? "glimpse" : "glimpses");
            Count(sb, cr.Studies, "studied"); Count(sb, cr.Lessons, cr.Lessons == 1 ? "lesson" : "lessons");
            Count(sb, cr.Hunts, cr.Hunts == 1 ? "home hunt" : "home hunts");
            Count(sb, cr.Waterings, cr.Waterings == 1 ? "watering" : "waterings");
            Count(sb, cr.Weedings, cr.Weedings == 1 ? "weeding" : "weedings");
            Count(sb, cr.Harvests, cr.Harvests == 1 ? "harvest" : "harvests");
            Count(sb, cr.Slides, cr.Slides == 1 ? "slide" : "slides");
            Count(sb, cr.Swings, cr.Swings == 1 ? "swing" : "swings");
            Count(sb, cr.Kites, cr.Kites == 1 ? "kite flown" : "kites flown");
            Count(sb, cr.Visits, cr.Visits == 1 ? "visit" : "visits");
            // The vale line is added only when at least one count was positive.
            if (sb.Length > 0) JNote(rows, "the vale so far: " + sb, false);
            JGap(rows);
        }

        /// <summary>One recipe's knowledge line - who first made it and how, then the live residents who know it now,
        /// or that no one alive does.</summary>
        void KnowLine(StringBuilder sb, COut.CraftValeReport cr, COut.FirstMade fm, int r, int kn, int st, long born)
        {
            // How 0 means invented, 1 means inspired, and any other value is worded as first made
            // here.
            if (fm != null)
            {
                string who = JName(fm.Maker);
                string when = VTime(fm.Tick - born) + " in";
                if (fm.How == 0) sb.Append("invented by ").Append(who).Append(", ").Append(when);
                else if (fm.How == 1) sb.Append(who).Append(" was inspired to make it, ").Append(when);
                else sb.Append("first made here by ").Append(who).Append(", ").Append(when);
            }
            // The separator is added only after earlier text that does not already end in the gap.
            // When the bridge row calls this with no first maker, its builder already ends with
            // the separator, and this check is meant to stop a second one being added.
            if (sb.Length > 0 && !EndsWithGap(sb)) sb.Append(THOUGHT_SELF_SEP);
            // kn comes from the report's knower count, while Knowers names only the live residents
            // whose mask has bit r set.
            if (kn > 0) sb.Append("known now by ").Append(Knowers(r, kn));
            else
            {
                sb.Append("no one alive here knows it now");
                if (st > 0) sb.Append(" - what stands of it still teaches");
            }
        }

        /// <summary>Whether the line already ends in the between-sentences gap.</summary>
        static bool EndsWithGap(StringBuilder sb)
        {
            // The test is that the last three characters are '-', ' ', ' ' and that the builder
            // holds at least 5 characters; anything shorter is treated as having no gap.
            return sb.Length >= 5 && sb[sb.Length - 1] == ' ' && sb[sb.Length - 2] == ' ' && sb[sb.Length - 3] == '-';
        }

        /// <summary>LIVE residents that know recipe r, by name (three max, the rest a count) - what is true now, never
        /// what a departed generation knew.</summary>
        string Knowers(int r, int kn)
        {
            var na = new List<string>(3);
            int more = 0;
            // Both bounds apply, so an empty _jKnow finds no names, and the result then falls back
            // to the report's count.
            for (int i = 0; i < _run.Residents.Count && i < _jKnow.Count; i++)
                if ((_jKnow[i] & (1 << r)) != 0)
                {
                    // Only the first three matches in resident order are named; later ones are
                    // just counted. For example, five knowers give "A, B, C and 2 more".
                    if (na.Count < 3) na.Add(_run.Residents[i].Shown);
                    else more++;
                }
            // When no live resident matched, the text falls back to the count: kn 1 reads "one
            // buddy" and kn 4 reads "4 buddies".
            if (na.Count == 0) return kn == 1 ? "one buddy" : kn + " buddies";
            if (more > 0)
            {
                var head = new string[na.Count];
                for (int i = 0; i < na.Count; i++) head[i] = na[i];
                return string.Join(", ", head) + " and " + more + " more";
            }
            // With one to three names and no overflow, CraftText.And joins them.
            return CraftText.And(na);
        }

        /// <summary>A recorded maker: a LIVE resident by name, a departed one from the journal's name cache or the
        /// homes, or "a buddy" for a seed this journal never met.</summary>
        string JName(string seed)
        {
            // A maker is looked up in this order: a live resident, the journal's name cache
            // (non-empty names only), the homes, and finally the generic fallback.
            if (string.IsNullOrEmpty(seed)) return "a buddy";
            int ix = ResidentBySeed(seed);
            if (ix >= 0) return _run.Residents[ix].Shown;
            string gone;
            if (_jNames.TryGetValue(seed, out gone) && !string.IsNullOrEmpty(gone)) return gone;
            return HomeName(seed) ?? "a buddy no longer here";
        }

        /// <summary>
        /// A linear search that returns the first record for recipe r, or null when there is none.
        /// </summary>
        static COut.FirstMade FirstOf(COut.CraftValeReport cr, int r)
        {
            for (int i = 0; i < cr.Firsts.Count; i++) if (cr.Firsts[i].Recipe == r) return cr.Firsts[i];
            return null;
        }

        static void Count(StringBuilder sb, int n, string what)
        {
            // Zero or negative counts add nothing, and a separator is written only when something
            // came before.
            if (n <= 0) return;
            if (sb.Length > 0) sb.Append(THOUGHT_SELF_SEP);
            sb.Append(n).Append(' ').Append(what);
        }

        /// <summary>"the homes" - every home the vale has seen, built or planned, and its memorials. Each home is a row:
        /// who built it (a resident by name, or a departed builder by seed), its stage, its form and raised parts, its
        /// things, nights and visits. The meeting hearth closes the section.</summary>
        void JournalHomes(List<JRow> rows, COut.ValeShared v, COut.HomesReport hr, Palette P)
        {
            var h = v.Hearth;
            // Both the vale's hearth and the homes report are needed; h.Born is also the base time
            // for the meeting hearth's first fire below.
            if (h == null || hr == null) return;
            var ink = P.Ink; var dim = P.Dim; var good = P.Teal; var warn = P.Gold;
            int dwellings = 0;
            // Memorials are counted apart from dwellings, and the header shows the memorial tally
            // only when it is above zero.
            for (int i = 0; i < hr.Rows.Count; i++) if (!hr.Rows[i].Memorial) dwellings++;
            JHead(rows, "THE HOMES", dwellings + (dwellings == 1 ? " HOME" : " HOMES")
                + (hr.Memorials > 0 ? THOUGHT_SELF_SEP + hr.Memorials + (hr.Memorials == 1 ? " MEMORIAL" : " MEMORIALS") : ""), good, dim);
            if (COut.Hearth.Faulted(v))
                JNote(rows, "THE HEARTH IS PAUSED THIS SESSION - the homes show as they stood when it stopped", warn: true);
            var sb = new StringBuilder(96);
            // two passes: the homes first, the memorials after
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < hr.Rows.Count; i++)
                {
                    var hm = hr.Rows[i];
                    // Pass 0 keeps the rows that are not memorials and pass 1 keeps the memorials,
                    // so every row is emitted exactly once.
                    if ((pass == 1) != hm.Memorial) continue;
                    int ix = ResidentBySeed(hm.Owner);
                    string name; Color who = dim; bool live = true;
                    // A live resident's name takes its rarity colour; otherwise the cache and then
                    // HomeName are tried. Only when all fail is live set to false, which turns off
                    // rawA for that row. A name found in the cache keeps live true but is drawn
                    // dim.
                    if (ix >= 0) { var r = _run.Residents[ix]; name = r.Shown; who = ArchiveTheme.Rarity(r.Row.Rarity); }
                    else if (hm.Owner == null || !_jNames.TryGetValue(hm.Owner, out name) || string.IsNullOrEmpty(name))
                    { name = HomeName(hm.Owner); if (name == null) { name = "a buddy no longer here"; live = false; } }
                    string kind; Color kc;
                    // The first matching case wins. A memorial outranks away, and the stages count
                    // down from 3 (finished) to 0 (a plan).
                    if (hm.Memorial) { kind = "a memorial"; kc = warn; }
                    else if (hm.Away) { kind = "away"; kc = dim; }
                    else if (hm.Stage >= 3) { kind = "finished"; kc = good; }
                    else if (hm.Stage >= 2) { kind = "roof going on"; kc = warn; }
                    else if (hm.Stage >= 1) { kind = "walls going up"; kc = warn; }
                    else { kind = "a plan"; kc = dim; }
                    // A den replaces the kind for a home that is neither a memorial nor away. Its
                    // phrase replaces the form and the parts count for every row that has one.
                    int den = Buddies.Evolution.Organism.Hearth.DenOf(v, hm.Id);
                    if (den != 0 && !hm.Memorial && !hm.Away) { kind = "a den"; kc = good; }
                    sb.Length = 0;
                    if (den != 0) sb.Append(HomeText.DenPhrase(den));
                    else
                    {
                        sb.Append(HomeText.FormPhrase(hm.Form));
                        // Parts progress is shown only until stage 3.
                        if (hm.Stage < 3) sb.Append(THOUGHT_SELF_SEP).Append(hm.PartsSet).Append(" of ").Append(hm.Parts).Append(" parts");
                    }
                    sb.Append(THOUGHT_SELF_SEP).Append(HomeText.Many(hm.Decor, "thing", "things"));
                    sb.Append(THOUGHT_SELF_SEP).Append(HomeText.Many(hm.Nights, "night", "nights"));
                    if (hm.Guests > 0) sb.Append(THOUGHT_SELF_SEP).Append(HomeText.Many(hm.Guests, "visit", "visits"));
                    JItem(rows, name, kind, sb.ToString(), who, kc, rawA: live, wrapC: true);
                }
            // With rows present, the closing note lists every tally, and it adds the no-room count
            // only when some search failed.
            if (hr.Rows.Count == 0)
                JNote(rows, hr.NoRoom > 0
                    ? "no home yet - a buddy has looked for a place and found no room"
                    : "no buddy has chosen a place yet - a branching-code buddy that knows building founds its own home, and raises it piece by piece", false);
            else
                JNote(rows, hr.Founded + " founded  -  " + hr.Finished + " finished  -  " + hr.Pieces + " pieces set ("
                    + hr.Fumbles + " fumbled)  -  " + hr.Nights + " nights in a bed  -  " + hr.Visits + " visits  -  "
                    + hr.Gifts + " gifts  -  " + hr.Arranges + " rearranged"
                    + (hr.NoRoom > 0 ? THOUGHT_SELF_SEP + hr.NoRoom + (hr.NoRoom == 1 ? " search found no room" : " searches found no room") : ""), false);
            // The wild-land lines come after the summary and before the practice huts and the
            // meeting hearth.
            JournalWildHomes(rows, v, hr, P);
            if (hr.Huts > 0)
                JItem(rows, "practice huts", hr.Huts.ToString(), "little piles the young build to learn - they crumble in time", ink, good, false, true);
            // A CommonsLit of 0 or more means the hearth has had its first fire, and that time is
            // shown relative to the hearth's own birth tick.
            if (!hr.Commons)
                JItem(rows, "the meeting hearth", "not founded", "the residents found it once two homes stand with their roofs on, on the ground the vale keeps clear for it", ink, dim, false, true);
            else if (hr.CommonsStage < 3)
                JItem(rows, "the meeting hearth", "being built", "raised by the residents together, a piece at a time", ink, warn, false, true);
            else
                JItem(rows, "the meeting hearth", "built", hr.CommonsLit >= 0L
                    ? "its first fire, " + VTime(hr.CommonsLit - h.Born) + " in - it is lit at night"
                    : "no fire yet - it is lit at night", ink, good, false, true);
            JGap(rows);
        }

        /// <summary>
        /// Falls back to digits for any n outside the J_WORDS table, including negative values.
        /// </summary>
        static string JWord(int n) { return n < 0 || n >= J_WORDS.Length ? n.ToString() : J_WORDS[n]; }

        /// <summary>The wild land's free build spots in this vale.</summary>
        static int SiteMarks(COut.ValeShared v)
        {
            // A mark is counted only when MarkAt succeeds and reports a of 0; the coordinates are
            // read but not used.
            int n = 0, a = 0;
            double x = 0, y = 0, z = 0;
            for (int i = 0, c = COut.Ground.MarkCount(v); i < c; i++)
                if (COut.Ground.MarkAt(v, i, out a, out x, out y, out z) && a == 0) n++;
            return n;
        }

        /// <summary>The wild land's lines: build spots taken, dens, and how many buddies the land is made for -
        /// nothing when this vale is not a wild land.</summary>
        void JournalWildHomes(List<JRow> rows, COut.ValeShared v, COut.HomesReport hr, Palette P)
        {
            // Only a frontier vale gets these lines; for any other vale the call adds nothing.
            if (!COut.Ground.Frontier(v)) return;
            var ink = P.Ink; var dim = P.Dim; var good = P.Teal; var warn = P.Gold;
            int spots = SiteMarks(v), sets = 0, dens = 0;
            // Each home row with a den counts as a den, and every other row counts as a set spot,
            // including plans and memorials.
            for (int i = 0; i < hr.Rows.Count; i++)
                if (COut.Hearth.DenOf(v, hr.Rows[i].Id) != 0) dens++;
                else sets++;
            if (spots > 0)
            {
                // The taken count is clamped to the number of spots. For example, 5 sets on 3
                // spots reads "3 of 3 taken" and takes the warn colour, since taken has reached
                // spots.
                int taken = Math.Min(sets, spots);
                JItem(rows, "build spots", taken + " of " + spots + " taken",
                    "in this wild land a home can only be built on a few flat spots, found by exploring",
                    ink, taken >= spots ? warn : good, false, true);
            }
            // The dens row appears only when the ground has den sites, even if no buddy has taken
            // one yet.
            if (COut.Ground.DenSiteCount(v) > 0)
                JItem(rows, "dens", dens > 0 ? dens.ToString() : "none yet", "caves and rock overhangs a buddy made its own - no building needed",
                    ink, dens > 0 ? good : dim, false, true);
            int buds = COut.Ground.Buddies(v);
            int crowd = _run.Residents.Count;
            // With the land made for 4 and 6 residents, the note names the capacity through
            // JWord(4) and adds the crowded clause because 6 is more than 4.
            if (buds > 0)
                JNote(rows, "this land is made for " + (buds == 1 ? "one buddy" : JWord(buds) + " buddies")
                    + (crowd > buds ? " - " + crowd + " live here, so it is crowded: they share the spots, the dens and the camping places" : ""), false);
        }
    }
}
