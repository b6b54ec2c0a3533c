/*
 * Runs the lab's genetics workbench page. It loads a population from one of three sources: the
 * EVOLUTION station's vale, a checkpoint directory, or the first 16 golden seeds. From that
 * population it picks a subject life and an optional second life, and feeds them to six panes that
 * draw allele tracks, a pedigree, a sandbox breed, a repeated cross, a mutation run or a
 * comparison. The host calls Begin once, Enter on each visit, Update every frame, and DrawTool,
 * DrawViewport and DrawPanel to paint the page. Every source switch passes through AfterPopulation
 * and every subject change through SetSubject; both rebuild the cached strings and tracks and mark
 * the family layout, comparison and panel text dirty. BREED, MUTATE and CROSS advance one nonce
 * counter past the nonces they take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Buddies.Core.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Pixels;
using Buddies.Evolution.Traits;
using Buddies.PeldeMex;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View.Form;
using UnityEngine;


namespace Buddies.Lab
{
    // PELDEMEX, GENETICS: the genome workbench. It reads the EVOLUTION station's vale, a checkpoint's ledger
    // or GEN 0 seeds; it writes nothing back and runs nothing through a vale's tick. The subject of every pane is
    // one life of that population -- alive, or ended, or a failed compile. BREED / CROSS / MUTATE make their
    // children in a sandbox, never add them to a vale, and never touch the vale's residents. The genome viewer
    // shows the chromosome pairs as tracks, every allele one cell, with the parents, the other copy and the
    // children as further tracks.
    internal sealed class LabGenetics
    {
        internal LabGenetics(StyleLabApp app) { _app = app; }

        // One panel of the strip below the toolbar, a row of the popped-out tool's head, and the source of
        // the population: the shared vale (the EVOLUTION station's), a checkpoint on disk, or GEN 0 seeds.
        private enum Pane { Genome, Family, Breed, Cross, Mutate, Compare }
        private enum Src { Vale, Checkpoint, Seeds }

        private readonly StyleLabApp _app;
        private GenPopulation _pop;
        private ValeShared _valeRef;
        private string _followSeen;
        /// <summary>
        /// The life whose genome, family and summary fill the panes; null when the population has
        /// no life with a genome to show.
        /// </summary>
        private GenLife _subject;
        /// <summary>
        /// The second life used by BREED, CROSS and COMPARE. It may be the same sex as the subject
        /// if picked by hand; Pair then refuses to breed.
        /// </summary>
        private GenLife _partner;
        private GenMap _map;
        private GenViability _subjectV;
        private GenFamily _family;
        /// <summary>
        /// The picked cell on the subject's map: chromosome pair index (0..19), position within
        /// that pair, and copy side (0 reads the cell's M copy, 1 its P copy).
        /// </summary>
        private int _selPair;
        private int _selPos;
        private int _selSide;
        private Pane _pane;
        private int _cpIx;
        /// <summary>
        /// Set by Begin; Update does nothing until it is true, so no frame work runs before the
        /// command line has been read.
        /// </summary>
        private bool _begun;
        /// <summary>
        /// False until the first Enter or OpenFromEvolution, which choose the initial source; later
        /// entries only refresh or swap it.
        /// </summary>
        private bool _entered;
        private bool _demo;
        /// <summary>
        /// The directory given after -gen-open, and the lower-cased pane name given after
        /// -gen-pane; each stays null when its flag is absent or is the last argument.
        /// </summary>
        private string _openArg;
        private string _paneArg;
        private Vector2 _listScroll;
        private Vector2 _textScroll;
        /// <summary>
        /// Cached height of the panel text at _textW. _textFor is set to null by TextDirty, which
        /// forces DrawPanel to rebuild the text and remeasure it.
        /// </summary>
        private float _textH;
        private string _textFor;
        private GUIStyle _mono;
        private GUIStyle _line;
        private GUIStyle _tiny;
        private GUIStyle _head2;
        private GUIStyle _wrap;
        private Texture2D _dot;
        /// <summary>
        /// True only while the current seeds were loaded automatically because no vale existed at
        /// first entry. While it stays true, a later Enter swaps them for a vale that has since
        /// appeared. Any explicit source choice clears it.
        /// </summary>
        private bool _autoSeeds;

        // startup arguments for the headless captures
        internal void Begin()
        {
            // Reads the flags once. -gen-demo makes Enter run a BREED in Demo. -gen-open names a
            // checkpoint to load instead of the vale. -gen-pane chooses the pane Demo opens and
            // runs.
            _begun = true;
            var args = Environment.GetCommandLineArgs();
            _demo = Array.IndexOf(args, "-gen-demo") >= 0;
            int i = Array.IndexOf(args, "-gen-open");
            if (i >= 0 && i + 1 < args.Length) _openArg = args[i + 1];
            i = Array.IndexOf(args, "-gen-pane");
            if (i >= 0 && i + 1 < args.Length) _paneArg = args[i + 1].ToLowerInvariant();
        }

        /// <summary>
        /// Called on every visit. The checkpoint list and the toolbar texts are rebuilt each time.
        /// The source is only chosen on the first visit; later visits either refresh the vale or
        /// promote automatically loaded seeds to a vale.
        /// </summary>
        internal void Enter()
        {
            // Rescanned on each entry so checkpoints written while the page was away appear.
            // CheckpointText then clamps the stored index into the new list.
            _checkpoints = GenCheckpoints.Scan(LabEvolution.LogRoot, 48);
            CheckpointText();
            NonceText();
            if (!_entered)
            {
                // first entry of the session: a vale if this process ran one (the shared floor), else GEN 0
                // seeds. -gen-open names a checkpoint directly (the headless captures' handle).
                _entered = true;
                // Priority on first entry: an explicit -gen-open checkpoint, then a live vale,
                // then seeds. Only the seeds branch marks itself automatic, so only seeds can be
                // replaced later.
                if (_openArg != null) UseCheckpoint(_openArg);
                else if (_app.Evolution != null && _app.Evolution.Vale != null) UseVale();
                else { UseSeeds(); _autoSeeds = true; }
                // Demo needs a subject, which the source loaders above set through
                // AfterPopulation, so it runs only after the population exists.
                if (_demo || _paneArg != null) Demo();
                return;
            }
            // re-entry while the vale is open does NOT rebuild it (the ledger only changes when the vale ticks,
            // which a re-visit does not do); as long as no vale has come along since the seeds were loaded
            // automatically, the seeds are swapped for it (a vale is what the station was for).
            if (_src == Src.Vale) RefreshVale();
            else if (_autoSeeds && _src == Src.Seeds && _app.Evolution != null && _app.Evolution.Vale != null)
            {
                // Following is switched on so DefaultSubject prefers the station's picked buddy
                // when the vale loads.
                _follow = true;
                UseVale();
            }
        }

        /// <summary>
        /// Nothing is torn down on leaving: the population, subject and any running CROSS stay as
        /// they are. Update is called with active false, so jobs simply pause.
        /// </summary>
        internal void Leave() { }

        /// <summary>
        /// Releases the genome tracks, the four pane track sets and the dot texture. The texture is
        /// created with HideAndDontSave flags, so it must be destroyed here by hand.
        /// </summary>
        internal void Dispose()
        {
            _tracks.Dispose();
            DisposePanes();
            if (_dot != null) UnityEngine.Object.Destroy(_dot);
            _dot = null;
        }

        private void DisposePanes()
        {
            _tC.Dispose();
            _tK.Dispose();
            _tS.Dispose();
            _tM.Dispose();
            _tX.Dispose();
        }

        // the EVOLUTION station's "view in lab": its vale opened and the sim made the subject on GENOME
        internal void OpenFromEvolution(Sim sim)
        {
            // A pick without a diploid genome has nothing to show, so the page keeps its current
            // state.
            if (sim == null || sim.Diploid == null) return;
            _entered = true;
            _follow = true;
            UseVale();
            // UseVale has already chosen a default subject. The picked sim replaces it only if its
            // genome seed is a life in the freshly built population.
            if (_pop != null && _pop.Find(sim.GenomeSeed) != null) SetSubject(sim.GenomeSeed);
            _pane = Pane.Genome;
        }

        // per frame while the station shows: FOLLOW the buddy picked on the EVOLUTION station, step a running
        // CROSS, prepare the current pane's view
        internal void Update(float dt, bool active)
        {
            // Inactive frames skip everything, including stepping a CROSS, which is why a cross
            // only advances while this station shows.
            if (!active || !_begun) return;
            if (_src == Src.Vale && _follow) FollowPick();
            StepJobs();
            PrepareView();
        }

        // ---------------------------------------------------------------------- the sources ----

        // The EVOLUTION station's vale, the ledger re-read and the subject carried across when asked.
        private void UseVale(bool keepSubject = false)
        {
            // With no vale on the station, the current population stays if there is one; seeds are
            // loaded only when the page has none at all.
            var vale = _app.Evolution != null ? _app.Evolution.Vale : null;
            if (vale == null)
            {
                _app.Say("GENETICS: the EVOLUTION station holds no vale yet -- open EVOLUTION (it founds one), or pick CHECKPOINT / SEEDS", true);
                if (_pop == null) UseSeeds();
                return;
            }
            // The partner's id is carried across every reload. The subject's id is carried only on
            // a refresh (keepSubject), so a deliberate switch to the vale lets DefaultSubject
            // choose afresh.
            var keep = keepSubject && _subject != null ? _subject.Id : null;
            var keepP = _partner != null ? _partner.Id : null;
            _pop = GenPopulation.FromVale(vale, "the EVOLUTION vale");
            _src = Src.Vale;
            _valeRef = vale;
            _valeSig = ValeSig(vale);
            // Clearing the last seen pick makes the next FollowPick treat the station's current
            // pick as new and move the subject to it.
            _followSeen = null;
            _autoSeeds = false;
            AfterPopulation(keep, keepP);
        }

        // the ledger is found again when the vale has gone on since (a new tick is a new line) or a new vale
        // runs on the station; otherwise the lives already resolved are kept, the subject with them
        private void RefreshVale()
        {
            var vale = _app.Evolution != null ? _app.Evolution.Vale : null;
            if (vale == null) return;
            // Rebuilds when the station holds a different vale object, or when the signature shows
            // a tick or a roster or ledger count changed since the last build.
            if (!ReferenceEquals(vale, _valeRef) || ValeSig(vale) != _valeSig) UseVale(keepSubject: true);
        }

        /// <summary>
        /// Folds the tick, the resident count and the four ledger list counts into one number,
        /// compared only for change. Example: tick 10, 5 residents, no ledger gives 10*1000003 +
        /// 5*7919 = 10039625. One more tick adds 1000003.
        /// </summary>
        private static long ValeSig(ValeShared v)
        {
            if (v == null) return 0L;
            var led = v.Ledger;
            return v.Tick * 1000003L + v.Residents.Count * 7919L
                 + (led != null ? led.Births.Count * 131L + led.Deaths.Count * 31L + led.Arrivals.Count * 17L + led.Departures.Count : 0L);
        }

        // a fresh buddy picked on the EVOLUTION station becomes the subject -- the pick's genome seed,
        // compared by reference, tells a new pick from the steady state
        private void FollowPick()
        {
            var picked = _app.Evolution != null ? _app.Evolution.PickedLife : null;
            var sig = picked != null && picked.Diploid != null ? picked.GenomeSeed : null;
            // The seed string is compared by reference, not by value, so the same pick seen again
            // frame after frame is ignored cheaply. A null or genome-less pick is ignored too.
            if (sig == null || ReferenceEquals(sig, _followSeen)) return;
            _followSeen = sig;
            // The pick is recorded even when it already is the subject, so that is not treated as
            // new on later frames.
            if (_subject != null && _subject.Id == sig) return;
            if (_pop != null && _pop.Find(sig) != null) SetSubject(sig);
        }

        // a checkpoint directory: founders plus every CHECKPOINT line's entries (deaths, births, failed compiles)
        private void UseCheckpoint(string dir)
        {
            string err = null;
            GenPopulation pop = null;
            // A loader exception is folded into the same error text as a null result, so both
            // reach the message below.
            try { pop = GenPopulation.FromCheckpoint(dir, out err); }
            catch (Exception ex) { err = ex.GetType().Name + ": " + ex.Message; }
            if (pop == null)
            {
                _app.Say("GENETICS: could not open the checkpoint -- " + LabText.Ascii(err), true);
                // On failure the page keeps whatever population it had; seeds are only loaded if
                // nothing was open yet.
                if (_pop == null) UseSeeds();
                return;
            }
            _pop = pop;
            _src = Src.Checkpoint;
            _follow = false;
            _autoSeeds = false;
            AfterPopulation(null, null);
            int nAlive = 0;
            // The alive count is for the status message only; AfterPopulation counts again for the
            // toolbar line.
            foreach (var l in pop.Lives) if (l.Alive) nAlive++;
            _app.Say("GENETICS: " + LabText.Ascii(pop.Source) + " -- " + pop.Lives.Count + " lives in its ledger (" + nAlive
                  + " alive at tick " + GenText.N(pop.Tick) + ")", MsgKind.Done);
        }

        // GEN 0 founders from the golden seeds (no vale)
        private void UseSeeds()
        {
            var ids = EvoVale.GoldenSeeds();
            // Only the first 16 golden seeds are founded, which matches the SEEDS button's tip.
            _pop = GenPopulation.FromSeeds(ids.Take(16).ToList(), "founders from the golden seeds (GEN 0, no vale)");
            _src = Src.Seeds;
            _follow = false;
            _autoSeeds = false;
            AfterPopulation(null, null);
        }

        // a founder from a free seed (a 64-hex global seed, or any other string hashed the way the named
        // golden seeds are); joins the list as a sandbox life
        private void FoundFromSeed()
        {
            if (_pop == null) UseSeeds();
            GenLife l;
            // AddSeed returns null for an empty seed text and may throw on other bad input; the
            // two cases get different messages below.
            try { l = _pop.AddSeed(_seedText); }
            catch (Exception ex)
            {
                _app.Say("GENETICS: could not found from that seed -- " + LabText.Ascii(ex.Message), true);
                return;
            }
            // Rows are rebuilt before the subject is set so the new sandbox life shows in the list
            // on the same frame.
            if (l == null)
            {
                _app.Say("GENETICS: type a seed first (64 hex, or any word: it is hashed the way the named golden seeds are)", true);
                return;
            }
            BuildRows();
            SetSubject(l.Id);
            _app.Say("GENETICS: founded " + NameOf(l.Id) + " from the seed \"" + LabText.Ascii(_seedText) + "\" -- GEN 0, " + l.SexText + " (a sandbox life: never in a vale)", MsgKind.Done);
        }

        /// <summary>
        /// Shared tail of every source load. It rebuilds the list, restores the partner by id when
        /// it exists in the new population, and chooses the subject. It also writes the toolbar
        /// line, for example "founders from the golden seeds (GEN 0, no vale): 16 lives, 16 alive".
        /// </summary>
        private void AfterPopulation(string keep, string keepP)
        {
            BuildRows();
            _partner = keepP != null ? _pop.Find(keepP) : null;
            // The carried subject is kept only if its id is in the new population; otherwise
            // DefaultSubject decides.
            var pick = keep != null && _pop.Find(keep) != null ? keep : DefaultSubject();
            SetSubject(pick);
            int nAlive = 0;
            foreach (var l in _pop.Lives) if (l.Alive) nAlive++;
            // The tick is shown only for vale-backed populations, and the duplicate note only when
            // the roster repeats a life.
            _sourceLine = LabText.Ascii(_pop.Source) + ": " + _pop.Lives.Count + " lives, " + nAlive + " alive"
                        + (_pop.Vale != null ? ", tick " + GenText.N(_pop.Tick) : "")
                        + (_pop.Duplicates > 0 ? ", " + _pop.Duplicates + " roster entries repeat a life" : "");
        }

        // the subject shown first: the EVOLUTION station's pick when one is live, else the alive
        // genome-carrying life of the highest generation, else the first with a genome
        private string DefaultSubject()
        {
            if (_src == Src.Vale && _follow && _app.Evolution != null)
            {
                var pk = _app.Evolution.PickedLife;
                if (pk != null && pk.Diploid != null && _pop.Find(pk.GenomeSeed) != null) return pk.GenomeSeed;
            }
            // Strict greater-than keeps the earliest listed life among those of equal highest
            // generation. Failed compiles and lives without a genome never qualify.
            GenLife best = null;
            foreach (var l in _pop.Lives)
                if (l.Alive && l.Kind != GenKind.Failed && l.HasGenome && (best == null || l.Gen > best.Gen)) best = l;
            // Fallback when nothing alive qualifies: the first non-failed life with a genome,
            // alive or not. If none exists, the subject becomes null.
            if (best == null) foreach (var l in _pop.Lives) if (l.Kind != GenKind.Failed && l.HasGenome) { best = l; break; }
            return best != null ? best.Id : null;
        }

        /// <summary>
        /// Picks a second life of the opposite sex to s, so BREED and CROSS have a valid pair. The
        /// first alive match in list order wins; otherwise the first ended match; otherwise null.
        /// </summary>
        private GenLife AutoPartner(GenLife s)
        {
            if (s == null || _pop == null) return null;
            bool wantXY = !s.IsXY;
            GenLife dead = null;
            foreach (var l in _pop.Lives)
            {
                // Failed compiles and lives without a genome are skipped, as is s itself and
                // anything of s's own sex.
                if (ReferenceEquals(l, s) || l.Kind == GenKind.Failed || !l.HasGenome || l.IsXY != wantXY) continue;
                if (l.Alive) return l;
                if (dead == null) dead = l;
            }
            return dead;
        }

        // ------------------------------------------------------------------ the subject and partner ----

        private void SetSubject(string id)
        {
            // A missing id, an empty population or a life whose genome is null all clear every
            // subject-derived view. The panes then show their "no subject" text.
            var l = id != null && _pop != null ? _pop.Find(id) : null;
            if (l == null || l.Genome == null)
            {
                _subject = null;
                _map = null;
                _family = null;
                _tracks.Clear();
                _panelHead = "GENETICS  -  no subject";
                _summary = "no subject -- click a life in the list (a failed compile's genome is kept in the ledger too)";
                _detail = "";
                _familyText = "";
                _subjectLine = "";
                TextDirty();
                // A failed compile can still carry a note explaining why its genome is absent;
                // that note replaces the generic summary and is also sent as a message.
                if (l != null && l.GenomeNote != null)
                {
                    _summary = "this life's genome cannot be shown -- " + LabText.Ascii(l.GenomeNote);
                    _app.Say("GENETICS: " + NameOf(l.Id) + " -- " + LabText.Ascii(l.GenomeNote), true);
                }
                return;
            }
            _subject = l;
            Know(l.Id);
            _panelHead = "GENETICS  -  " + NameOf(l.Id);
            // The map, the viability check, the summary and the family are all rebuilt from the
            // new genome. Everything else on the page reads these, so they must be set before the
            // partner and panes update below.
            _map = GenMap.Build(l.Genome);
            _subjectV = GenViability.Check(l.Genome);
            _summary = GenText.Summary(l, _map, _subjectV, _pop, NameOf);
            _family = GenFamily.Of(_pop, l.Id);
            _familyText = FamilyText(_family);
            _famDirty = true;
            // The partner is replaced by an automatic one when there is none, when it is now the
            // subject, when it is not in this population, or when it was chosen automatically and
            // has the subject's sex. A hand-picked partner of the same sex is left in place.
            if (_partner == null || ReferenceEquals(_partner, l) || _pop.Find(_partner.Id) == null
                || (_partner.IsXY == l.IsXY && _partnerAuto))
            {
                _partner = AutoPartner(l);
                _partnerAuto = true;
            }
            // The old selection is kept across subjects when the new map has a cell there with the
            // selected copy present; otherwise PickFirst resets it to the first cell.
            if (_map.At(_selPair, _selPos) == null
                || (_selSide == 0 ? _map.At(_selPair, _selPos).M : _map.At(_selPair, _selPos).P) == null) PickFirst();
            Detail();
            _tracks.Set(_map, GenTracks.Paint.ByType, null, null, true);
            _subjectLine = "G" + l.Gen + "  " + l.SexText + "  " + LabText.Ascii(l.StateText)
                         + "   -   " + LabText.Ascii(l.KindText)
                         + (l.Tick >= 0L ? " at tick " + GenText.N(l.Tick) : "")
                         + "   -   id " + GenText.Short(l.Id) + "...";
            PartnerChanged();
            SubjectChangedPanes();
        }

        /// <summary>
        /// Sets the second life from a list row. A life without a genome, or the subject itself, is
        /// refused with a message and the current partner stays.
        /// </summary>
        private void SetPartner(string id)
        {
            var l = _pop != null ? _pop.Find(id) : null;
            if (l == null || !l.HasGenome)
            {
                _app.Say("GENETICS: that life's genome is " + (l != null && l.GenomeNote != null ? "not shown -- " + LabText.Ascii(l.GenomeNote) : "not kept"), true);
                return;
            }
            // Compared by reference against the subject object, so a second GenLife object with
            // the same id would not be caught here.
            if (ReferenceEquals(l, _subject))
            {
                _app.Say("GENETICS: the second life must be another life than the subject", true);
                return;
            }
            _partner = l;
            _partnerAuto = false;
            Know(l.Id);
            PartnerChanged();
        }

        /// <summary>
        /// Exchanges subject and second life. _partnerAuto is cleared before SetSubject so the old
        /// subject is kept as the partner, even if both lives have the same sex.
        /// </summary>
        private void SwapPair()
        {
            if (_subject == null || _partner == null) return;
            var p = _partner;
            _partner = _subject;
            _partnerAuto = false;
            SetSubject(p.Id);
        }

        /// <summary>
        /// Rewrites the partner's panel line and marks COMPARE stale, so the comparison reruns the
        /// next time its pane draws.
        /// </summary>
        private void PartnerChanged()
        {
            _partnerLine = _partner == null
                ? "no second life -- the 2 key on a row picks one"
                : NameOf(_partner.Id) + "  G" + _partner.Gen + " " + _partner.SexText + "  " + LabText.Ascii(_partner.StateText);
            _compareDirty = true;
        }

        /// <summary>
        /// Resets the pick to pair 0, position 0. It chooses side 1 when the cell there has no M
        /// copy, so a cell with only a paternal copy still selects something real.
        /// </summary>
        private void PickFirst()
        {
            _selPair = 0;
            _selPos = 0;
            _selSide = 0;
            var c = _map != null ? _map.At(0, 0) : null;
            if (c != null && c.M == null) _selSide = 1;
        }

        private void Detail()
        {
            // Also writes the CROSS pane's locus line, because CROSS counts at whatever cell is
            // picked here.
            var c = _map != null ? _map.At(_selPair, _selPos) : null;
            _detail = c != null ? GenText.AlleleDetail(_map, c, _selSide) : "pick an allele on the chromosome tracks";
            _crossLocusLine = c != null
                ? "locus: " + GenText.Chrom(c.Pair) + " slot " + c.Slot + " " + GenText.TypeName(c.Type)
                  + " (the picked allele -- pick another on GENOME)"
                : "pick an allele on GENOME: its locus is counted";
            TextDirty();
        }

        // select a cell and the copy (the other copy when this one is empty in this map)
        private void Select(int pair, int pos, int side)
        {
            var cell = _map != null ? _map.At(pair, pos) : null;
            if (cell == null) return;
            // Asking for an empty copy flips to the other side. Example: side 0 on a cell with
            // only a P copy becomes side 1.
            if (cell.Of(side) == null) side = 1 - side;
            _selPair = pair;
            _selPos = pos;
            _selSide = side;
            Detail();
        }

        // the next / previous gene of the map, chromosome by chromosome (an empty chromosome is skipped)
        private void StepSelection(int d)
        {
            if (_map == null || _map.Loci == 0) return;
            // The pair is clamped into 0..19, and the walk then wraps from pair 19 to pair 0 and
            // back. Empty pairs are crossed by moving on again.
            int pair = Mathf.Clamp(_selPair, 0, 19);
            int pos = _selPos + d;
            // At most 42 hops, more than two full laps over the 20 pairs. Loci is non-zero here,
            // so the walk reaches a non-empty pair well within the bound.
            for (int guard = 0; guard < 42; guard++)
            {
                if (pos >= 0 && pos < _map.Pairs[pair].Count) { Select(pair, pos, _selSide); return; }
                // Stepping back lands on the last cell of the previous pair; stepping forward
                // lands on the first cell of the next pair. An empty pair gives position -1 or 0
                // past its end and is skipped on the next hop.
                if (pos < 0) { pair = pair == 0 ? 19 : pair - 1; pos = _map.Pairs[pair].Count - 1; }
                else { pair = pair == 19 ? 0 : pair + 1; pos = 0; }
            }
        }

        // ------------------------------------------------------------------------ bookkeeping ----

        // one identity (a name and a hue) per id, cached so it is cheap to ask repeatedly
        private void Know(string id)
        {
            // Once an id has an entry, Know returns at once, so repeated calls from the list and
            // the family boxes cost one dictionary lookup.
            if (string.IsNullOrEmpty(id) || _names.ContainsKey(id)) return;
            try
            {
                var e = Entity.GenerateComplexEntity(id);
                _names[id] = LabText.Ascii(Entity.FormatEntityName(e.Name, id));
                var lf = _pop != null ? _pop.Find(id) : null;
                // The hue comes from the life's sim when GeneHue gives a non-negative value;
                // otherwise it is computed from the id's traits.
                int h = lf != null ? FormAdapter.GeneHue(lf.Sim) : -1;
                if (h < 0) h = TraitsFor.Compute(id).hue;
                // The hue in degrees is divided by 360 for Unity's 0..1 HSV scale, with fixed
                // saturation 0.65 and value 0.95. Example: 180 gives a light cyan.
                _hues[id] = Color.HSVToRGB(h / 360f, 0.65f, 0.95f);
            }
            catch
            {
                // Any failure while naming or colouring falls back to a shortened id and the teal
                // colour, so one bad id never breaks a list build.
                _names[id] = GenText.Short(id);
                _hues[id] = LabStyle.Teal;
            }
        }

        /// <summary>
        /// Returns the cached name, naming the id on demand if it belongs to this population. Ids
        /// from elsewhere, such as another island's parents, get a shortened id and are not cached.
        /// Null gives "?".
        /// </summary>
        private string NameOf(string id)
        {
            if (id == null) return "?";
            string n;
            if (_names.TryGetValue(id, out n)) return n;
            if (_pop != null && _pop.Find(id) != null)
            {
                Know(id);
                if (_names.TryGetValue(id, out n)) return n;
            }
            return GenText.Short(id);
        }

        private Color HueOf(string id)
        {
            Color c;
            return id != null && _hues.TryGetValue(id, out c) ? c : LabStyle.Dim2;
        }

        /// <summary>
        /// Returns the text before the first space. A string with no space, or one starting with a
        /// space, comes back whole; null becomes empty.
        /// </summary>
        private static string FirstWord(string s)
        {
            s = s ?? "";
            int i = s.IndexOf(' ');
            return i > 0 ? s.Substring(0, i) : s;
        }

        /// <summary>
        /// Rebuilds the list in three passes over the population: alive lives first, then ended or
        /// departed ones, then failed compiles. Within each pass the population's order is kept,
        /// and each life is named and coloured as it is listed.
        /// </summary>
        private void BuildRows()
        {
            var rows = new List<Row>();
            if (_pop == null) { _rows = rows.ToArray(); return; }
            foreach (int tier in new[] { 0, 1, 2 })   // alive, then ended / left, then failed compiles
            {
                foreach (var l in _pop.Lives)
                {
                    // A life that is not alive falls in tier 2 only if it is a failed compile;
                    // every other non-alive life lands in tier 1.
                    int t = l.Alive ? 0 : l.Kind == GenKind.Failed ? 2 : 1;
                    if (t != tier) continue;
                    Know(l.Id);
                    string matri = MatriTag(l);
                    rows.Add(new Row
                    {
                        Id = l.Id, Name = NameOf(l.Id), Hue = HueOf(l.Id), Alive = l.Alive, Has = l.Kept,
                        Line = "G" + l.Gen + " " + l.SexText + "  " + LabText.Ascii(ShortState(l))
                             + (matri.Length > 0 ? "   " + matri : ""),
                    });
                }
            }
            _rows = rows.ToArray();
            _popHead = "THE POPULATION (" + _rows.Length + ")";
        }

        /// <summary>
        /// The order of the checks decides the text. A failed compile wins over everything; an
        /// alive life shows its kind or a copy count like "alive x3"; then departure, ending with
        /// its cause, seed and sandbox origins follow.
        /// </summary>
        private static string ShortState(GenLife l)
        {
            if (l.Kind == GenKind.Failed) return "failed compile";
            if (l.Alive) return l.Kind == GenKind.Wanderer ? "alive, wanderer" : l.Kind == GenKind.Migrant ? "alive, migrant" : l.Copies > 1 ? "alive x" + l.Copies : "alive";
            if (l.Left) return "left";
            if (l.Ended) return "ended: " + (l.Cause ?? "?");
            if (l.Kind == GenKind.Seed) return "from a seed";
            if (l.Kind == GenKind.Sandbox) return "sandbox: " + l.Note;
            return "not in the roster";
        }

        // the root of the matriline in this population (the furthest carrier found): "ml:" plus her first name
        private string MatriTag(GenLife l)
        {
            // Climbs the Carrier links through this population to the furthest ancestor present.
            // Example: child to mother to grandmother, whose own carrier is not listed, gives two
            // steps and the tag "ml:" plus the grandmother's first name.
            var cur = l;
            int guard = 0;
            // The 512-step bound stops the climb on a looping chain of carriers.
            while (cur.Carrier != null && guard < 512)
            {
                var up = _pop.Find(cur.Carrier);
                if (up == null) break;
                cur = up;
                guard++;
            }
            // No tag when not even the first carrier is in this population, including for
            // founders.
            return guard > 0 ? "ml:" + FirstWord(NameOf(cur.Id)) : "";
        }

        /// <summary>
        /// Marks the panel text stale; DrawPanel sees the null and rebuilds and remeasures it on
        /// its next paint.
        /// </summary>
        private void TextDirty() { _textFor = null; }

        // the panel's text body for the current pane
        private string PaneText()
        {
            // Each pane's text is a string its own run already built. The GENOME pane alone
            // combines the allele detail and the subject summary.
            switch (_pane)
            {
                case Pane.Genome:
                    return "ALLELE   (click a cell on the tracks; LEFT / RIGHT step, UP / DOWN switch the copy)\n"
                         + _detail + "\nTHE SUBJECT\n" + _summary;
                case Pane.Family: return _familyText;
                case Pane.Breed: return _breedText;
                case Pane.Cross: return _crossText;
                case Pane.Mutate: return _mutateText;
                case Pane.Compare: return _compareText;
            }
            return "";
        }

        // ---------------------------------------------------------------------- the text panes ----

        internal const float ToolWidth = 1060f;

        // the styles and the dot texture, made once
        private void EnsureStyles()
        {
            // Built on first draw, not in the constructor, because GUIStyle needs the IMGUI skin
            // that only exists during OnGUI. The null check on _mono makes every later call free.
            if (_mono != null) return;
            _mono = new GUIStyle(LabStyle.Mono ?? LabStyle.Small)
            { wordWrap = true, fontSize = 12, richText = false, clipping = TextClipping.Clip };
            _line = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Clip, fontSize = 12 };
            _tiny = new GUIStyle(LabStyle.Small) { wordWrap = false, clipping = TextClipping.Clip, fontSize = 11 };
            _head2 = new GUIStyle(LabStyle.Head) { fontSize = 13 };
            _wrap = new GUIStyle(LabStyle.Small) { wordWrap = true, clipping = TextClipping.Clip, fontSize = 12 };
            // a soft round dot (the hue marks)
            _dot = new Texture2D(24, 24, TextureFormat.RGBA32, false) { name = "gen-dot", hideFlags = HideFlags.HideAndDontSave };
            // A 24x24 white image whose alpha falls from 1 to 0 over the last pixel before radius
            // 11.5. Tinting it through GUI.color in Dot gives a round mark of any hue.
            var px = new Color32[24 * 24];
            for (int y = 0; y < 24; y++)
                for (int x = 0; x < 24; x++)
                {
                    float dx = x - 11.5f, dy = y - 11.5f;
                    // Alpha is 11.5 minus the distance from the centre, clamped to 0..1. A pixel 5
                    // units out gets 1, one 11 out gets 0.5, and anything past 11.5 gets 0.
                    float a = Mathf.Clamp01(11.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * 24 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            _dot.SetPixels32(px);
            _dot.Apply(false);
        }

        private void Dot(Rect r, Color c)
        {
            // Draws only on Repaint, like Box; layout and input events have no visible output, and
            // GUI.color is restored so later controls keep their tint.
            if (Event.current.type != EventType.Repaint || _dot == null) return;
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _dot);
            GUI.color = prev;
        }

        private static void Box(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Draws a hollow rectangle as four bars of thickness t inside r's edges.
        /// </summary>
        private static void Frame(Rect r, Color c, float t)
        {
            Box(new Rect(r.x, r.y, r.width, t), c);
            Box(new Rect(r.x, r.yMax - t, r.width, t), c);
            Box(new Rect(r.x, r.y, t, r.height), c);
            Box(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        // THE VIEWPORT: the current pane's drawing
        public void DrawViewport(Rect r)
        {
            // The dot texture and styles must exist before any pane draws, and keys are handled
            // before the pane so arrow steps apply on the same event.
            EnsureStyles();
            LabStyle.Fill(r, LabStyle.TexDeep);
            // Arrow keys are handled once here per event, before the pane draws.
            Keys();
            switch (_pane)
            {
                case Pane.Genome: DrawGenome(r); break;
                case Pane.Family: DrawFamily(r); break;
                case Pane.Breed: DrawBreed(r); break;
                case Pane.Cross: DrawCross(r); break;
                case Pane.Mutate: DrawMutate(r); break;
                case Pane.Compare: DrawCompare(r); break;
            }
        }

        // arrows with keyboard focus free of a text field (the GENOME pane only)
        private void Keys()
        {
            // Arrow keys act only on GENOME, and only when no control holds keyboard focus, so
            // typing in the seed field is not taken as selection steps.
            var e = Event.current;
            if (_pane != Pane.Genome || e.type != EventType.KeyDown) return;
            // UP and DOWN both flip the copy side, because a cell has only two sides.
            if (GUIUtility.keyboardControl != 0 || _map == null) return;
            if (e.keyCode == KeyCode.LeftArrow) { StepSelection(-1); e.Use(); }
            else if (e.keyCode == KeyCode.RightArrow) { StepSelection(1); e.Use(); }
            else if (e.keyCode == KeyCode.UpArrow || e.keyCode == KeyCode.DownArrow) { Select(_selPair, _selPos, 1 - _selSide); e.Use(); }
        }

        // ------------------------------------------------------------------------ the genome ----

        private readonly GenTracks _tracks = new GenTracks();
        /// <summary>
        /// The cell under the pointer on the GENOME tracks, and its cached line; _hovPair of -1
        /// means no cell is hovered.
        /// </summary>
        private int _hovPair = -1, _hovPos = -1;
        private int _hovSide;
        private string _hovLine = "";
        private string _genomeHead = "";
        private Vector2 _genScroll;

        /// <summary>
        /// Draws the subject's tracks with picking on, the gene type legend under them, and at the
        /// bottom the hovered cell's line or a usage hint.
        /// </summary>
        private void DrawGenome(Rect r)
        {
            if (_map == null)
            {
                GUI.Label(new Rect(r.x + 20f, r.y + 20f, r.width - 40f, 60f), "no subject -- pick a life in the list (SUBJECT: EVOLUTION / CHECKPOINT / SEEDS / FOUND)", LabStyle.Help);
                return;
            }
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, r.width - 24f, 22f), _genomeHead, _head2);
            var area = GenomeArea(r);
            DrawTrackArea(area, _tracks, pick: true, scroll: ref _genScroll);
            float fy = area.yMax + 4f;
            DrawLegend(new Rect(r.x + 12f, fy, r.width - 24f, 50f));
            _line.normal.textColor = LabStyle.Ink;
            GUI.Label(new Rect(r.x + 12f, r.yMax - 22f, r.width - 24f, 20f),
                      _hovLine.Length > 0 ? _hovLine : "click an allele (LEFT / RIGHT step, UP / DOWN switch the copy) -- its header, payload, partner and expression are in the panel", _line);
        }

        // the track drawn in a scroll view; the pick reads through the offset and hover lines only change
        // when the pointer lands on another cell
        private void DrawTrackArea(Rect area, GenTracks t, bool pick, ref Vector2 scroll)
        {
            if (t.Empty) return;
            // 18 pixels are left for the vertical scrollbar. The content is at least as tall as
            // the area, so a short track set does not scroll.
            var view = new Rect(0f, 0f, area.width - 18f, Mathf.Max(t.Height, area.height - 4f));
            scroll = GUI.BeginScrollView(area, scroll, view);
            var rr = new Rect(0f, 0f, view.width, t.Height);
            t.Draw(rr);
            // The pick frame and clicks apply only when these tracks show the subject's current
            // map; MUTATE and COMPARE reuse this method with pick false.
            if (pick && _map != null && ReferenceEquals(t.Map, _map))
            {
                var sel = _map.At(_selPair, _selPos);
                if (sel != null)   // the other copy framed dimly, the picked copy in gold
                {
                    var other = t.CellRect(rr, _selPair, _selPos, 1 - _selSide);
                    if (sel.Of(1 - _selSide) != null)
                        Frame(new Rect(other.x - 1f, other.y - 1f, other.width + 2f, other.height + 2f), LabStyle.Mix(LabStyle.Gold, LabStyle.Night, 0.45f), 1f);
                    var cr = t.CellRect(rr, _selPair, _selPos, _selSide);
                    Frame(new Rect(cr.x - 2f, cr.y - 2f, cr.width + 4f, cr.height + 4f), LabStyle.Gold, 2f);
                }
                var e = Event.current;
                // Hover is tested on Repaint, when the mouse position is current. The hover text
                // is rebuilt only when the pointer moves to another cell or side.
                if (e.type == EventType.Repaint)
                {
                    int hp, hs, hx;
                    if (t.Hit(rr, e.mousePosition, out hp, out hs, out hx))
                    {
                        // Compares against the cached pair, position and side, so a still pointer
                        // costs no string building.
                        if (hp != _hovPair || hs != _hovPos || hx != _hovSide)
                        {
                            _hovPair = hp;
                            _hovPos = hs;
                            _hovSide = hx;
                            _hovLine = GenText.CellLine(_map.At(hp, hs));
                        }
                    }
                    else if (_hovPair >= 0) { _hovPair = -1; _hovLine = ""; }
                }
                else if (e.type == EventType.MouseDown && e.button == 0)
                {
                    int hp, hs, hx;
                    if (t.Hit(rr, e.mousePosition, out hp, out hs, out hx))
                    {
                        Select(hp, hs, hx);
                        // Dropping keyboard focus after a click lets the arrow keys step the
                        // selection at once, since Keys ignores them while any control holds
                        // focus.
                        GUIUtility.keyboardControl = 0;
                        e.Use();
                    }
                }
            }
            GUI.EndScrollView();
        }

        private void DrawLegend(Rect r)
        {
            // Lays out one 118-pixel slot per gene type and wraps to a new 15-pixel row when the
            // next slot would pass the right edge. The mark texts then start on a fresh row.
            float x = r.x, y = r.y;
            _tiny.normal.textColor = LabStyle.Dim;
            for (int i = 0; i < Norvanor.GENE_TYPES.Length; i++)
            {
                if (x + 118f > r.xMax) { x = r.x; y += 15f; }
                Box(new Rect(x, y + 3f, 10f, 10f), GenTracks.TypeColor((GeneType)i));
                GUI.Label(new Rect(x + 14f, y, 102f, 16f), Norvanor.GENE_TYPES[i], _tiny);
                x += 118f;
            }
            x = r.x;
            y += 16f;
            _tiny.normal.textColor = LabStyle.Dim2;
            foreach (var m in MARKS)
            {
                // The second and third marks are longer, so they get 214-pixel slots instead of
                // 150.
                float w = m == MARKS[1] || m == MARKS[2] ? 214f : 150f;
                if (x + w > r.xMax) { x = r.x; y += 15f; }
                GUI.Label(new Rect(x, y, w, 16f), m, _tiny);
                x += w;
            }
        }

        // ------------------------------------------------------------------------- the family ----

        // the line boxes of the pedigree, laid out once per subject and width
        private sealed class FamBox
        {
            public Rect R; public string Id, A, B;
            public Color Hue;
            public bool Self, Known, Alive;
        }

        private bool _famDirty = true;
        private float _famW = -1f;
        private string _famFoot = "", _famHead = "";
        private readonly List<FamBox> _boxes = new List<FamBox>();
        private readonly List<Rect> _famLines = new List<Rect>();

        /// <summary>
        /// Lays out the pedigree for the current family at width w, in four fixed rows:
        /// grandparents, parents, the subject with its siblings, and the children. Boxes and
        /// connector bars are stored in panel-relative coordinates, and DrawFamily offsets them by
        /// the viewport origin.
        /// </summary>
        private void BuildFamilyBoxes(float w)
        {
            _famDirty = false;
            _famW = w;
            _boxes.Clear();
            _famLines.Clear();
            var fa = _family;
            if (fa == null || fa.Self == null) return;
            _famHead = "THE FAMILY of " + NameOf(fa.Self.Id) + "  -  click a relative to make it the subject";
            // Everything is centred on cx. The carrier sits 220 pixels left of it and the sire 220
            // right; each grandparent pair sits 96 pixels either side of its child.
            float cx = w * 0.5f;
            float yGG = 34f, yG = 120f, yS = 210f, yY = 304f;
            const float bw = 176f, bh = 44f, gap = 10f, xdX = 220f;
            float xX = cx - xdX, xY = cx + xdX;
            // Makes one box and adds it to the list. The box shows the life's name and short state
            // when the life is in this population, or a shortened id and "another island" when it
            // is not. A null id gives "-".
            Func<string, float, float, bool, FamBox> Box_ = (id, mx, my, self) =>
            {
                var l = id != null ? _pop.Find(id) : null;
                if (l != null) Know(id);
                var b = new FamBox
                {
                    R = new Rect(mx - bw * 0.5f, my, bw, bh), Id = id, Self = self,
                    Known = l != null && l.HasGenome, Alive = l != null && l.Alive,
                    Hue = l != null ? HueOf(id) : LabStyle.Dim2,
                    A = id == null ? "-" : (l != null ? NameOf(id) : GenText.Short(id)),
                    B = id == null ? "" : (l != null ? "G" + l.Gen + " " + l.SexText + "  " + LabText.Ascii(ShortState(l)) : "not in this population (another island)"),
                };
                _boxes.Add(b);
                return b;
            };
            // Parents and grandparents are drawn only when a carrier is recorded. A grandparent
            // pair's connector is drawn if at least one of the pair is known.
            bool hasP = fa.Carrier != null;
            if (hasP)
            {
                float[] gx = { xX - 96f, xX + 96f, xY - 96f, xY + 96f };
                for (int i = 0; i < 4; i++) if (fa.Grand[i] != null) Box_(fa.Grand[i], gx[i], yGG, false);
                Box_(fa.Carrier, xX, yG, false);
                Box_(fa.Sire, xY, yG, false);
                if (fa.Grand[0] != null || fa.Grand[1] != null) Elbow(new[] { gx[0], gx[1] }, yGG + bh, xX, yG);
                if (fa.Grand[2] != null || fa.Grand[3] != null) Elbow(new[] { gx[2], gx[3] }, yGG + bh, xY, yG);
                Elbow(new[] { xX, xY }, yG + bh, cx, yS);
            }
            Box_(fa.Self.Id, cx, yS, true);
            // Up to two full siblings go left of the subject (196 and 384 pixels out) and up to
            // two half-siblings go right. Any more appear in the footer count and in the panel
            // text.
            float[] xsS = { cx - 196f, cx - 384f };
            float[] xsH = { cx + 196f, cx + 384f };
            for (int i = 0; i < Math.Min(2, fa.FullSibs.Count); i++) Box_(fa.FullSibs[i], xsS[i], yS, false).B += "  (sibling)";
            for (int i = 0; i < Math.Min(2, fa.HalfSibs.Count); i++) Box_(fa.HalfSibs[i], xsH[i], yS, false).B += "  (half)";
            int nC = fa.Children.Count;
            // As many children as fit at 186 pixels each, at least one. Example: width 1060 gives
            // (1060-40)/186, truncated to 5.
            int per = Mathf.Max(1, (int)((w - 40f) / (bw + gap)));
            int show = Math.Min(nC, per);
            if (show > 0)
            {
                // Centres the row of shown children under cx. Example with 5 children: the row
                // spans 5*186-10 = 920 pixels, so the first centre is cx - 460 + 88 = cx - 372.
                float start = cx - (show * (bw + gap) - gap) * 0.5f + bw * 0.5f;
                float[] cxs = new float[show];
                for (int i = 0; i < show; i++) { cxs[i] = start + i * (bw + gap); Box_(fa.Children[i], cxs[i], yY, false); }
                // A single connector from the subject to every shown child: one drop, one bar
                // across all child centres, and a drop into each child.
                Elbow(new[] { cx }, yS + bh, 0f, yY, cxs);
            }
            var ft = new StringBuilder();
            ft.Append(fa.ParentsElsewhere
                ? "F unknown here (its parents' records are on another island)"
                : "F " + GenText.F(fa.F, 4) + " (inbreeding: the kinship of its parents)")
              .Append("     migrant ancestry ").Append(GenText.F(fa.Migrant * 100, 1)).Append(" %")
              .Append(fa.Unknown > 0 ? "  (unknown " + GenText.F(fa.Unknown * 100, 1) + " %)" : "")
              .Append("     matriline ").Append(NameOf(fa.MatriRoot)).Append(" (")
              .Append(fa.MatriDepth).Append(fa.MatriBeyond ? " up, then another island)" : " up)")
              .Append("     patriline ").Append(NameOf(fa.PatriRoot)).Append(" (")
              .Append(fa.PatriDepth).Append(fa.PatriBeyond ? " up, then another island)" : " up)");
            // The footer notes the full counts when the diagram had to leave some relatives out.
            if (nC > show || fa.FullSibs.Count > 2 || fa.HalfSibs.Count > 2)
                ft.Append("\nthe panel lists every relative: ").Append(fa.FullSibs.Count).Append(" siblings, ")
                  .Append(fa.HalfSibs.Count).Append(" half-siblings, ").Append(nC).Append(" children");
            // Without a recorded carrier, the footer says why: a migrant's parents are in another
            // island's ledger; any other parentless life is a seed founder.
            if (!hasP) ft.Append(fa.Self.Kind == GenKind.Migrant
                ? "\nborn on another island: its parents' records are in that island's ledger"
                : "\nGEN 0: recovered from a seed -- no parents");
            _famFoot = ft.ToString();
        }

        // one elbow: the parents' midpoint down to a branch bar above the target, then down into it / them
        private void Elbow(float[] fromX, float fromY, float tx, float toY, float[] txs = null)
        {
            // The horizontal bar sits 14 pixels above the target row. Drops run from each source
            // down to it and from it down to each target.
            float mid = toY - 14f;
            var xs = new List<float>(fromX.Length + 1);
            xs.AddRange(fromX);
            if (txs != null) xs.AddRange(txs); else xs.Add(tx);
            // fromY is the bottom edge of the source boxes, so each drop starts just under them.
            foreach (var f in fromX) _famLines.Add(new Rect(f - 1f, fromY, 2f, mid - fromY));
            // The bar spans from the leftmost to the rightmost of all sources and targets, and is
            // at least 2 pixels wide so a straight drop still shows.
            float mn = xs.Min(), mx = xs.Max();
            _famLines.Add(new Rect(mn, mid - 1f, Mathf.Max(2f, mx - mn), 2f));
            // Each target gets its own drop from the bar down to toY, the top of the target row.
            if (txs != null) foreach (var t in txs) _famLines.Add(new Rect(t - 1f, mid, 2f, toY - mid));
            else _famLines.Add(new Rect(tx - 1f, mid, 2f, toY - mid));
        }

        /// <summary>
        /// Paints the connectors, then the boxes from the last BuildFamilyBoxes layout, then the
        /// footer. A click on a known relative's box makes it the subject.
        /// </summary>
        private void DrawFamily(Rect r)
        {
            if (_family == null || _family.Self == null)
            {
                GUI.Label(new Rect(r.x + 20f, r.y + 20f, r.width - 40f, 60f), "no subject", LabStyle.Help);
                return;
            }
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, r.width - 24f, 22f), _famHead, _head2);
            var lc = LabStyle.Mix(LabStyle.Line, LabStyle.Teal, 0.25f);
            foreach (var b in _famLines)
                Box(new Rect(r.x + b.x, r.y + b.y, b.width, b.height), lc);
            var e = Event.current;
            foreach (var b in _boxes)
            {
                var r2 = new Rect(r.x + b.R.x, r.y + b.R.y, b.R.width, b.R.height);
                // A box whose centre falls outside the viewport is skipped entirely, so a narrow
                // view draws no clipped half-boxes.
                if (!r.Contains(new Vector2(r2.center.x, r2.center.y))) continue;
                Box(r2, b.Self ? LabStyle.Mix(LabStyle.Surface, LabStyle.Gold, 0.18f) : LabStyle.Surface);
                Frame(r2, b.Self ? LabStyle.Gold : (b.Alive ? LabStyle.Teal : LabStyle.Line), b.Self ? 2f : 1f);
                Dot(new Rect(r2.x + 6f, r2.y + 7f, 12f, 12f), b.Alive ? b.Hue : LabStyle.Mix(b.Hue, LabStyle.Night, 0.55f));
                _line.normal.textColor = b.Known ? LabStyle.Ink : LabStyle.Dim2;
                GUI.Label(new Rect(r2.x + 22f, r2.y + 4f, r2.width - 26f, 18f), b.A, _line);
                _tiny.normal.textColor = LabStyle.Dim;
                GUI.Label(new Rect(r2.x + 8f, r2.y + 23f, r2.width - 12f, 18f), b.B, _tiny);
                // Only boxes for lives with a kept genome, other than the subject, react to a
                // click. SetSubject marks the layout dirty, so PrepareView rebuilds it next frame.
                if (e.type == EventType.MouseDown && e.button == 0 && b.Known && !b.Self && r2.Contains(e.mousePosition))
                {
                    SetSubject(b.Id);
                    e.Use();
                    LabGui.Relayout();
                }
            }
            _line.normal.textColor = LabStyle.Ink;
            _wrap.normal.textColor = LabStyle.Ink;
            GUI.Label(new Rect(r.x + 12f, r.y + 368f, r.width - 24f, 60f), _famFoot, _wrap);
        }

        // the same entries as plain lines, for the panel: the ancestor rows and counts
        private string FamilyText(GenFamily f)
        {
            // Builds the same relatives as text lines: the inbreeding and ancestry figures,
            // parents, the four grandparent slots in a fixed order, all siblings and all children.
            // Each known relative shows its kinship to the subject.
            if (f == null || f.Self == null) return "no subject";
            var sb = new StringBuilder();
            var s = f.Self;
            sb.Append("THE FAMILY of ").Append(NameOf(s.Id)).Append("   GEN ").Append(s.Gen)
              .Append("   ").Append(s.SexText).Append("   ").Append(LabText.Ascii(s.StateText)).Append('\n');
            // A life whose parents are recorded on another island has no F figure here. The
            // example values in the other branch are the standard coefficients for those matings.
            if (f.ParentsElsewhere)
                sb.Append("  F unknown here -- its parents' records are in another island's ledger (a migrant)\n");
            else
                sb.Append("  F ").Append(GenText.F(f.F, 4)).Append(" -- the inbreeding coefficient: the kinship of its parents (siblings' child 0.25, half-siblings' 0.125, cousins' 0.0625)\n");
            sb.Append("  migrant ancestry ").Append(GenText.F(f.Migrant * 100, 1)).Append(" % (wanderers + migrants among its ancestors)")
              .Append(f.Unknown > 0 ? ", unknown " + GenText.F(f.Unknown * 100, 1) + " %" : "").Append('\n');
            sb.Append("  matriline ").Append(NameOf(f.MatriRoot)).Append(" (").Append(f.MatriDepth)
              .Append(f.MatriBeyond ? " generations up, then another island" : " generations up").Append(")   patriline ")
              .Append(NameOf(f.PatriRoot)).Append(" (").Append(f.PatriDepth).Append(f.PatriBeyond ? ", then another island" : "").Append(")\n");
            if (f.Carrier == null)
                sb.Append(s.Kind == GenKind.Migrant ? "PARENTS   on another island\n" : "PARENTS   none -- GEN 0, recovered from a seed\n");
            else
            {
                sb.Append("PARENTS").Append(f.ParentsElsewhere ? "   (on another island: a migrant)" : "").Append('\n');
                Rel(sb, "carrier", f.Carrier, s.Id); Rel(sb, "sire", f.Sire, s.Id);
                sb.Append("GRANDPARENTS\n");
                string[] gn = { "carrier's carrier", "carrier's sire", "sire's carrier", "sire's sire" };
                // Missing grandparents still get a row with "-", so the four roles always line up
                // in the same order.
                for (int i = 0; i < 4; i++) if (f.Grand[i] != null) Rel(sb, gn[i], f.Grand[i], s.Id); else sb.Append("  ").Append(gn[i].PadRight(18)).Append(" -\n");
            }
            sb.Append("SIBLINGS (").Append(f.FullSibs.Count).Append(" full, ").Append(f.HalfSibs.Count).Append(" half)\n");
            foreach (var id in f.FullSibs) Rel(sb, "sibling", id, s.Id);
            foreach (var id in f.HalfSibs) Rel(sb, "half-sibling", id, s.Id);
            sb.Append("CHILDREN (").Append(f.Children.Count).Append(")\n");
            foreach (var id in f.Children) Rel(sb, "child", id, s.Id);
            return sb.ToString();
        }

        /// <summary>
        /// Appends one relative line: the role padded to 18 characters, then the name, generation,
        /// sex, short state and kinship between self and id. Ids outside this population get only a
        /// shortened id.
        /// </summary>
        private void Rel(StringBuilder sb, string role, string id, string self)
        {
            var l = _pop.Find(id);
            sb.Append("  ").Append(role.PadRight(18)).Append(' ');
            if (l == null) { sb.Append(GenText.Short(id)).Append("  -- not in this population (another island)\n"); return; }
            sb.Append(NameOf(id)).Append("   G").Append(l.Gen).Append(' ').Append(l.SexText).Append("  ")
              .Append(LabText.Ascii(ShortState(l))).Append("   kinship ").Append(GenText.F(_pop.Kinship(self, id), 4)).Append('\n');
        }

        // --------------------------------------------------------------------------- the breed ----

        private GenBreed _breed;
        /// <summary>
        /// Placeholder shown until the first BREED; RunBreed replaces it with the birth record.
        /// </summary>
        private string _breedText = "BREED: the subject and the second life -- one XX (the carrier), one XY (the sire) -- make one child in the sandbox. Press BREED.";
        /// <summary>
        /// The three BREED tracks: the carrier's map (_tC), the child's map painted by origin
        /// (_tK), and the sire's map (_tS). PrepareView sizes all three to one column's width.
        /// </summary>
        private readonly GenTracks _tC = new GenTracks();
        private readonly GenTracks _tK = new GenTracks();
        private readonly GenTracks _tS = new GenTracks();
        /// <summary>
        /// Titles and subtitles for the three BREED columns, indexed 0 for the carrier, 1 for the
        /// child and 2 for the sire.
        /// </summary>
        private readonly string[] _breedTitle = new string[3];
        private readonly string[] _breedSub = new string[3];
        private string _breedChildLine = "";
        private string _breedChildState = "";
        private string _breedChildFacts = "";

        // the pair: one XX (the carrier) and one XY (the sire), whichever of the two is which
        private bool Pair(out GenLife carrier, out GenLife sire, out string why)
        {
            // Orders the subject and the second life into carrier (the XX one) and sire (the XY
            // one), whichever is the subject. It returns false with a reason when a life is
            // missing, both have the same sex, or a genome is absent.
            carrier = null;
            sire = null;
            why = null;
            if (_subject == null || _partner == null) { why = "pick a subject and a second life (the 2 key on a row)"; return false; }
            if (_subject.IsXY == _partner.IsXY) { why = "the subject and the second life are both " + _subject.SexText + " -- a child needs one XX (carrier) and one XY (sire)"; return false; }
            // With differing sexes, the XX life becomes the carrier and the XY life the sire.
            carrier = _subject.IsXY ? _partner : _subject;
            sire = _subject.IsXY ? _subject : _partner;
            if (carrier.Genome == null || sire.Genome == null) { why = "a genome is not kept"; return false; }
            return true;
        }

        private void RunBreed()
        {
            GenLife carrier, sire;
            string why;
            if (!Pair(out carrier, out sire, out why))
            {
                _app.Say("GENETICS: BREED -- " + why, true);
                return;
            }
            // Post-increment: this birth uses the current nonce, and the counter moves on one.
            // Example: the first BREED uses nonce 1 and the tip then offers 2.
            ulong n = _nonce++;
            NonceText();
            // If breeding throws, the nonce has already been spent and the earlier BREED result
            // stays on screen.
            try { _breed = GenBreed.Run(carrier.Genome, sire.Genome, n, null, true); }
            catch (Exception ex)
            {
                _app.Say("GENETICS: BREED failed -- " + LabText.Ascii(ex.Message), true);
                return;
            }
            var child = _breed.Child;
            Know(child.Id);
            // Only the child is painted by origin, using the breed's origin record, so colour
            // changes along its chromosomes show crossovers. The parents are painted by gene type.
            _tC.Set(GenMap.Build(carrier.Genome), GenTracks.Paint.ByType, null, null, false);
            var cm = GenMap.Build(child);
            _tK.Set(cm, GenTracks.Paint.ByOrigin, _breed.Origin, null, false);
            _tS.Set(GenMap.Build(sire.Genome), GenTracks.Paint.ByType, null, null, false);
            _breedTitle[0] = "CARRIER (XX)  " + NameOf(carrier.Id);
            _breedSub[0] = "G" + carrier.Gen + "  " + LabText.Ascii(ShortState(carrier));
            _breedTitle[1] = "CHILD  " + NameOf(child.Id);
            _breedSub[1] = "GEN " + child.Generation + "  " + (child.IsXY ? "XY" : "XX") + "  id " + GenText.Short(child.Id) + "...";
            _breedTitle[2] = "SIRE (XY)  " + NameOf(sire.Id);
            _breedSub[2] = "G" + sire.Gen + "  " + LabText.Ascii(ShortState(sire));
            _breedChildLine = NameOf(child.Id) + "   " + (child.IsXY ? "XY (a sire)" : "XX (a carrier)") + "   nonce " + n;
            // The viability result decides both the state line here and its colour in DrawBreed:
            // green when the child compiles, amber when it fails.
            _breedChildState = _breed.V.Ok
                ? "COMPILES -- it survives its first execution (" + _breed.V.Expressed + " expressed genes)"
                : "A FAILED COMPILE -- " + LabText.Ascii(_breed.V.Reason);
            _breedChildFacts = _breed.Crossovers + " crossovers   " + _breed.Mutations + " mutation"
                + (_breed.Mutations == 1 ? "" : "s") + "   " + child.AlleleCount + " alleles   het "
                + GenText.F(cm.Heterozygosity, 3) + "   F " + GenText.F(_pop.Kinship(carrier.Id, sire.Id), 4);
            var sb = new StringBuilder();
            sb.Append("BREED   ").Append(NameOf(carrier.Id)).Append(" (XX) x ").Append(NameOf(sire.Id))
              .Append(" (XY) -> ").Append(NameOf(child.Id)).Append("   nonce ").Append(n)
              .Append(" (the sandbox's counter)\n");
            sb.Append("  exactly Breeding.Breed: the parents are cloned, never touched; nothing enters the vale\n");
            sb.Append("COMPILE CHECK   ").Append(_breed.V.Ok
                ? "OK -- " + _breed.V.Expressed + " expressed genes, the first execution (10"
                  + " bioticks) survived, " + GenText.F(_breed.V.Ms, 1) + " ms"
                : "A FAILED COMPILE -- " + LabText.Ascii(_breed.V.Reason)).Append('\n');
            sb.Append("  F of the child (the kinship of its parents) ").Append(GenText.F(_pop.Kinship(carrier.Id, sire.Id), 4))
              .Append("   breed ").Append(GenText.F(_breed.BreedMs, 2)).Append(" ms\n");
            // The summary reuses GenText.Summary with a temporary sandbox GenLife and no
            // population. The child is described without being added anywhere; ViewChild is what
            // adds it.
            sb.Append(GenText.Summary(new GenLife { Id = child.Id, Kind = GenKind.Sandbox, Gen = child.Generation, Note = "BREED child" }, cm, _breed.V, null, NameOf));
            _breedText = sb.ToString();
            TextDirty();
            Debug.Log("[GENETICS] BREED nonce " + n + ": " + LabText.Ascii(NameOf(carrier.Id)) + " x " + LabText.Ascii(NameOf(sire.Id))
                      + " -> " + LabText.Ascii(NameOf(child.Id)) + " (" + GenText.Short(child.Id) + ", " + (child.IsXY ? "XY" : "XX") + ") "
                      + (_breed.V.Ok ? "compiles" : "FAILED COMPILE: " + LabText.Ascii(_breed.V.Reason))
                      + ", " + _breed.Crossovers + " crossovers, " + _breed.Mutations + " mutations");
        }

        /// <summary>
        /// Adds the last BREED child to this page's population as a sandbox life, rebuilds the list
        /// and switches to GENOME with the child as subject. Pressing it twice adds the child
        /// again.
        /// </summary>
        private void ViewChild()
        {
            if (_breed == null || _pop == null) return;
            // The note records the nonce, so the list row tells which birth it came from.
            var l = _pop.AddSandbox(_breed.Child, "BREED child, nonce " + _breed.Nonce);
            BuildRows();
            SetSubject(l.Id);
            _pane = Pane.Genome;
            TextDirty();
            _app.Say("GENETICS: the BREED child " + NameOf(l.Id) + " is the subject (a sandbox life in the list -- never in the vale)", MsgKind.Done);
        }

        /// <summary>
        /// Three equal columns, each of floor((width - 56) / 3) pixels with 16-pixel gaps. Example:
        /// width 1060 gives 334-pixel columns. Under the middle column sit the child's line,
        /// compile state and counts; the origin colour key runs across the full width.
        /// </summary>
        private void DrawBreed(Rect r)
        {
            if (_breed == null)
            {
                GUI.Label(new Rect(r.x + 20f, r.y + 20f, r.width - 40f, 80f), _breedText, LabStyle.Help);
                return;
            }
            float w = BreedColW(r), gap2 = 16f;
            float x0 = r.x + 12f, y0 = r.y + 10f;
            for (int c = 0; c < 3; c++)
            {
                // Column 0 is the carrier, 1 the child and 2 the sire; the child's title is drawn
                // gold and the parents' teal.
                float mx = x0 + c * (w + gap2);
                var t = c == 1 ? _tK : (c == 0 ? _tC : _tS);
                _head2.normal.textColor = c == 1 ? LabStyle.Gold : LabStyle.Teal;
                GUI.Label(new Rect(mx, y0, w, 20f), _breedTitle[c], _head2);
                _tiny.normal.textColor = LabStyle.Dim;
                GUI.Label(new Rect(mx, y0 + 20f, w, 16f), _breedSub[c], _tiny);
                t.Draw(new Rect(mx, y0 + 42f, w, t.Height));
            }
            _head2.normal.textColor = LabStyle.Teal;
            // The texts start under the tallest of the three track sets, so they never overlap a
            // column.
            float fy = y0 + 42f + Mathf.Max(_tC.Height, Mathf.Max(_tK.Height, _tS.Height)) + 10f;
            float fx = x0 + w + gap2;
            Dot(new Rect(fx, fy + 2f, 22f, 22f), HueOf(_breed.Child.Id));
            _wrap.normal.textColor = LabStyle.Ink;
            GUI.Label(new Rect(fx + 28f, fy + 4f, w - 28f, 34f), _breedChildLine, _wrap);
            _wrap.normal.textColor = _breed.V.Ok ? LabStyle.Green : LabStyle.Amber;
            GUI.Label(new Rect(fx, fy + 40f, w, 34f), _breedChildState, _wrap);
            _wrap.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(fx, fy + 76f, w, 34f), _breedChildFacts, _wrap);
            float ky = fy + 116f;
            // The six key entries line up with the colours below: four parental copy origins, then
            // white for a new copy and gold for a mutated allele.
            string[] keys = { "from the carrier's maternal copy", "from the carrier's paternal copy",
                              "from the sire's maternal copy", "from the sire's paternal copy",
                              "a new copy (DUP / unequal)", "mutated in this birth" };
            Color[] keyc = { GenTracks.ORIGIN_COLORS[0][0], GenTracks.ORIGIN_COLORS[0][1],
                             GenTracks.ORIGIN_COLORS[1][0], GenTracks.ORIGIN_COLORS[1][1],
                             Color.white, LabStyle.Gold };
            float kx2 = x0;
            _tiny.normal.textColor = LabStyle.Dim;
            for (int k = 0; k < keys.Length; k++)
            {
                float kw = 232f;
                if (kx2 + kw > r.xMax - 12f) { kx2 = x0; ky += 16f; }
                Box(new Rect(kx2, ky + 3f, 10f, 10f), keyc[k]);
                GUI.Label(new Rect(kx2 + 14f, ky, kw - 16f, 16f), keys[k], _tiny);
                kx2 += kw;
            }
            _tiny.normal.textColor = LabStyle.Dim2;
            GUI.Label(new Rect(x0, ky + 20f, r.width - 24f, 16f), "the parents' tracks by gene type; the child's by origin -- a colour change along a chromosome is a crossover; the panel holds the birth record", _tiny);
        }

        // --------------------------------------------------------------------------- the cross ----

        private GenCross _cross;
        /// <summary>
        /// Placeholder shown until the first RUN; CrossTexts replaces it with the job's report.
        /// </summary>
        private string _crossText = "CROSS x N: hundreds of children of the subject and the second life, counted at the picked allele's locus (GENOME pane). Press RUN.";
        /// <summary>
        /// Children per cross, chosen from 100, 500 or 2000 in the CROSS controls; NonceText reads
        /// it for the tip.
        /// </summary>
        private int _crossN = 500;
        /// <summary>
        /// Whether every child gets its compile check; toggled by CHECK EACH and passed to the job
        /// when it starts.
        /// </summary>
        private bool _crossCheck = true;
        /// <summary>
        /// Earliest unscaled time for the next report refresh while a cross runs; 0 forces a
        /// refresh on the next step.
        /// </summary>
        private float _crossTextAt = 0f;
        private string _crossHead = "";
        private string _crossChi = "", _crossVia = "";
        /// <summary>
        /// Per-genotype rows for DrawCross: the label text, the expected fraction and the observed
        /// fraction. All three arrays are sized to the job's class count in CrossTexts.
        /// </summary>
        private string[] _crossRows = new string[0];
        private float[] _crossExp = new float[0], _crossObs = new float[0];
        private readonly string[] _crossMut = new string[4];
        private readonly float[] _crossMutObs = new float[4], _crossMutExp = new float[4];
        private string _crossMutHead = "", _crossFoot = "";

        /// <summary>
        /// Starts a cross of the current pair, counted at the locus of the picked cell. The work
        /// itself happens a slice at a time in StepJobs, so one press never blocks a frame.
        /// </summary>
        private void RunCross()
        {
            GenLife carrier, sire;
            string why;
            if (!Pair(out carrier, out sire, out why))
            {
                _app.Say("GENETICS: CROSS -- " + why, true);
                return;
            }
            // The count is taken at the picked cell's locus, so a subject with no selectable cell
            // cannot cross.
            var cell = _map != null ? _map.At(_selPair, _selPos) : null;
            if (cell == null)
            {
                _app.Say("GENETICS: CROSS -- pick an allele on the GENOME tracks: its locus is counted", true);
                return;
            }
            // The counter is advanced by N up front, so children later bred by BREED or MUTATE
            // cannot use nonces in this cross's range. Example: counter 5, N 500 gives children
            // 5..504 and leaves the counter at 505.
            ulong nb = _nonce;
            _nonce += (ulong)_crossN;
            NonceText();
            // A non-null Why means the job could not count this locus. It is reported both as a
            // message here and as the pane heading in CrossTexts.
            _cross = GenCross.Start(carrier.Genome, sire.Genome, cell.Pair, cell.Locus,
                                    _crossN, nb, null, _crossCheck);
            if (_cross.Why != null) _app.Say("GENETICS: CROSS -- " + LabText.Ascii(_cross.Why), true);
            _crossTextAt = 0f;
            CrossTexts();
            _app.Say("GENETICS: CROSS x " + _crossN + " at " + GenText.Chrom(cell.Pair) + " slot " + cell.Slot + " ("
                     + GenText.TypeName(cell.Type) + ") -- " + (_crossCheck ? "every child's compile check on (~7 ms a child)" : "no compile check")
                     + "; it runs while this station shows", false);
        }

        /// <summary>
        /// Ends a running cross early by lowering its target N to the number of children already
        /// made, at least 1, and redraws the report with that N.
        /// </summary>
        private void StopCross()
        {
            if (_cross != null && !_cross.Finished)
            {
                // The floor of 1 keeps N positive when STOP comes before any child is done, so
                // later divisions by N stay defined.
                _cross.N = (int)Math.Max(1L, _cross.Done);
                CrossTexts();
            }
        }

        /// <summary>
        /// Advances a running cross by one child at a time until 12 ms of this frame are used,
        /// keeping the page responsive.
        /// </summary>
        private void StepJobs()
        {
            if (_cross == null || _cross.Finished) return;
            // The stopwatch is checked after every child, so one slow child can overrun the 12 ms
            // slice by its own length.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!_cross.Finished && sw.Elapsed.TotalMilliseconds < 12.0) _cross.Step(1);
            // The report is rebuilt at most every quarter second of unscaled time while running,
            // and once more when the job finishes.
            if (_cross.Finished || Time.unscaledTime >= _crossTextAt)
            {
                _crossTextAt = Time.unscaledTime + 0.25f;
                CrossTexts();
            }
            // Logged on the frame the job finishes; the early return at the top keeps it from
            // repeating on later frames.
            if (_cross.Finished)
                Debug.Log("[GENETICS] CROSS x " + _cross.N + " done: " + LabText.Ascii(_crossChi) + " -- " + LabText.Ascii(_crossVia));
        }

        /// <summary>
        /// Turns the cross job's counts into the display strings and bar fractions read by
        /// DrawCross and the panel. It runs on start, every refresh while stepping, and on stop.
        /// </summary>
        private void CrossTexts()
        {
            var c = _cross;
            if (c == null) return;
            _crossText = c.Report(NameOf);
            TextDirty();
            // The Poisson mean is the job's rate in parts per million divided by 1e6. Example:
            // 500000 ppm gives a mean of 0.50 mutations per child.
            _crossMutHead = "MUTATIONS A CHILD -- bar = observed, outline = Poisson(" + GenText.F(c.Cfg.LambdaPpm / 1e6, 2) + ")";
            _crossFoot = "a sandbox: the children are made and counted, never added to the vale; nonces "
                       + GenText.N((long)c.NonceBase) + ".." + GenText.N((long)c.NonceBase + c.N - 1);
            // A job that cannot count shows only its reason; the rows are emptied so DrawCross
            // draws nothing stale.
            if (c.Why != null)
            {
                _crossHead = "CROSS: " + c.Why;
                _crossRows = new string[0];
                return;
            }
            _crossHead = "CROSS x " + c.N + "   " + NameOf(c.Carrier.Id) + " (XX) x " + NameOf(c.Sire.Id)
                       + " (XY)   at " + GenText.Chrom(c.Pair) + " slot " + c.Slot + " " + GenText.TypeName(c.Type)
                       + "   -   " + c.Done + " of " + c.N + (c.Finished ? "" : " ...");
            // Observed fractions are taken over the sum of observed counts, not over N, so the
            // bars fill correctly while the job is only partly done.
            long tot = 0;
            foreach (long v in c.Observed) tot += v;
            _crossRows = new string[c.Classes.Count];
            _crossExp = new float[c.Classes.Count];
            _crossObs = new float[c.Classes.Count];
            for (int i = 0; i < c.Classes.Count; i++)
            {
                _crossExp[i] = (float)c.Expected[i];
                // Example: 130 of 500 counted children in one class gives a bar 0.26 of full
                // width, drawn beside the expected outline.
                _crossObs[i] = tot > 0 ? (float)((double)c.Observed[i] / tot) : 0f;
                _crossRows[i] = c.Classes[i] + "   expected " + GenText.F(c.Expected[i] * 100, 1)
                              + " %  (" + GenText.F(c.Expected[i] * tot, 1) + ")   observed " + c.Observed[i]
                              + "  (" + (tot > 0 ? GenText.F(100.0 * c.Observed[i] / tot, 1) : "-") + " %)";
            }
            // df of 0 means a single genotype class, where no test is possible; the line then
            // names the one class every child fell in.
            int df;
            double p;
            double x2 = c.ChiSquare(out df, out p);
            _crossChi = df > 0
                ? "chi-square " + GenText.F(x2, 3) + " (" + df + " df), p = " + GenText.F(p, 4)
                  + (p < 0.001 ? " -- NOT Mendelian (p < 0.001)" : " -- consistent with Mendel")
                  + (c.Mutant > 0 ? "   new alleles (mutation) " + c.Mutant : "")
                : "one genotype only -- every child is " + (c.Classes.Count > 0 ? c.Classes[0] : "?");
            // Four bins for 0, 1, 2 and 3-or-more mutations per child. The last bin's expectation
            // is what remains after the first three Poisson terms.
            double lambda = c.Cfg.LambdaPpm / 1e6;
            // Done is floored at 1, so observed fractions are 0, not NaN, before the first child.
            double nd = Math.Max(1L, c.Done);
            for (int k = 0; k < 4; k++)
            {
                // Example with mean 0.5: P(0) = 0.607, P(1) = 0.303, P(2) = 0.076, leaving 0.014
                // for three or more.
                double pe = k < 3
                    ? GenStats.PoissonP(k, lambda)
                    : 1.0 - GenStats.PoissonP(0, lambda) - GenStats.PoissonP(1, lambda) - GenStats.PoissonP(2, lambda);
                _crossMutExp[k] = (float)pe;
                _crossMutObs[k] = (float)(c.MutHist[k] / nd);
                _crossMut[k] = (k < 3 ? k.ToString(IC) : "3+") + ": " + c.MutHist[k];
            }
            // With the check on, the line gives viable out of checked, plus a percentage once
            // something was checked. Each failure reason is listed with its count when any child
            // failed.
            _crossVia = c.CheckViability
                ? "viability " + c.Viable + " of " + c.Checked + (c.Checked > 0 ? " (" + GenText.F(100.0 * c.Viable / c.Checked, 1) + " %)" : "")
                  + (c.Checked > c.Viable ? "   failed compiles: " + string.Join("; ", c.Fails.Select(kv => kv.Value + "x " + kv.Key).ToArray()) : "   no failed compile")
                : "no compile check (CHECK EACH is off)";
        }

        /// <summary>
        /// Draws the cross from the strings CrossTexts prepared: a progress bar of done over N,
        /// then one bar per genotype class, then the chi-square line, the four mutation bins and
        /// the viability and nonce lines.
        /// </summary>
        private void DrawCross(Rect r)
        {
            if (_cross == null)
            {
                GUI.Label(new Rect(r.x + 20f, r.y + 20f, r.width - 40f, 80f), _crossText, LabStyle.Help);
                return;
            }
            float x0 = r.x + 16f, w = r.width - 32f, y = r.y + 10f;
            GUI.Label(new Rect(x0, y, w, 22f), _crossHead, _head2);
            y += 28f;
            // The progress bar turns from teal to green when the job finishes; N is floored at 1
            // in the division.
            var pr = new Rect(x0, y, w, 10f);
            Box(pr, LabStyle.Surface);
            Box(new Rect(pr.x, pr.y, pr.width * Mathf.Clamp01((float)_cross.Done / Mathf.Max(1, _cross.N)), pr.height),
                _cross.Finished ? LabStyle.Green : LabStyle.Teal);
            y += 20f;
            // A job that cannot count stops drawing after its heading and progress bar, as
            // CrossTexts left no rows.
            if (_cross.Why != null) return;
            _line.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(x0, y, w, 18f), "GENOTYPES at the locus -- outline = expected (Mendel: each carrier copy x each sire copy, 1/4), bar = observed", _line);
            y += 22f;
            // The bars take the width left after about 440 pixels of row text, but never less than
            // 120.
            float barW = Mathf.Max(120f, w - 440f);
            for (int i = 0; i < _crossRows.Length; i++)
            {
                var b = new Rect(x0, y, barW, 18f);
                Box(b, LabStyle.Mix(LabStyle.Surface, LabStyle.Night, 0.3f));
                // Inset filled bar for the observed share; the gold frame drawn next is the
                // expected share, at least 2 pixels wide so a tiny expectation still shows.
                Box(new Rect(b.x, b.y + 3f, b.width * _crossObs[i], b.height - 6f), LabStyle.Teal);
                Frame(new Rect(b.x, b.y, Mathf.Max(2f, b.width * _crossExp[i]), b.height), LabStyle.Gold, 1f);
                _line.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(b.xMax + 10f, y, w - barW - 10f, 20f), _crossRows[i], _line);
                y += 24f;
            }
            _line.normal.textColor = LabStyle.Gold;
            GUI.Label(new Rect(x0, y, w, 20f), _crossChi, _line);
            y += 30f;
            _line.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(x0, y, w, 18f), _crossMutHead, _line);
            y += 22f;
            for (int k = 0; k < 4; k++)
            {
                var b = new Rect(x0, y, barW, 16f);
                Box(b, LabStyle.Mix(LabStyle.Surface, LabStyle.Night, 0.3f));
                Box(new Rect(b.x, b.y + 3f, b.width * _crossMutObs[k], b.height - 6f), LabStyle.Blue);
                Frame(new Rect(b.x, b.y, Mathf.Max(2f, b.width * _crossMutExp[k]), b.height), LabStyle.Gold, 1f);
                _line.normal.textColor = LabStyle.Ink;
                GUI.Label(new Rect(b.xMax + 10f, y - 1f, 200f, 20f), _crossMut[k] ?? "", _line);
                y += 20f;
            }
            y += 10f;
            _wrap.normal.textColor = _cross.CheckViability && _cross.Checked > _cross.Viable ? LabStyle.Amber : LabStyle.Green;
            GUI.Label(new Rect(x0, y, w, 40f), _crossVia, _wrap);
            y += 44f;
            _tiny.normal.textColor = LabStyle.Dim2;
            GUI.Label(new Rect(x0, y, w, 16f), _crossFoot, _tiny);
        }

        // -------------------------------------------------------------------------- the mutate ----

        private static readonly GeneOp[] MUT_OPS = { GeneOp.Point, GeneOp.Switch, GeneOp.Dup, GeneOp.Cut, GeneOp.Jump };
        /// <summary>
        /// Counts offered for MUTATE and CROSS, with their button labels in matching order. The
        /// text arrays must stay the same length as the number arrays.
        /// </summary>
        private static readonly int[] MUT_NS = { 1, 3, 8, 20 };
        private static readonly int[] CROSS_NS = { 100, 500, 2000 };
        private static readonly string[] MUT_N_TEXT = { "1", "3", "8", "20" };
        private static readonly string[] CROSS_N_TEXT = { "100", "500", "2000" };

        /// <summary>
        /// The last mutation result. Its Copy is a mutated copy of the subject's genome, and its
        /// Diff pairs alleles as they were before and after.
        /// </summary>
        private GenMutate _mutate;
        private GeneOp _mutOp = GeneOp.Point;
        private int _mutN = 3;
        private string _mutateText = "MUTATE: N mutations of one operator on a copy of the subject, made by the real mutation engine -- pick the operator and N, then MUTATE.";
        private readonly GenTracks _tM = new GenTracks();
        private string _mutHead = "";

        /// <summary>
        /// Applies _mutN mutations of the chosen operator to a copy of the subject's genome. The
        /// subject's viability is passed in, 400 goes to the run, and nonces start at the counter.
        /// The result is painted with changed alleles ringed.
        /// </summary>
        private void RunMutate()
        {
            if (_subject == null || _subject.Genome == null)
            {
                _app.Say("GENETICS: MUTATE -- pick a subject", true);
                return;
            }
            // The starting nonce is read before the run; the counter is advanced afterwards by the
            // number of tries it reports, at least 1.
            ulong nb = _nonce;
            _mutate = GenMutate.Run(_subject.Genome, _mutOp, _mutN, nb, 400, true, _subjectV);
            // A run reporting zero tries still consumes one nonce, so the next run starts from a
            // different one.
            _nonce += (ulong)Math.Max(1, _mutate.Tries);
            NonceText();
            if (_mutate.Why != null)
            {
                _mutateText = "MUTATE: " + _mutate.Why;
                _mutHead = _mutateText;
                _tM.Clear();
                TextDirty();
                _app.Say("GENETICS: " + LabText.Ascii(_mutateText), true);
                return;
            }
            // Alleles present after the mutation are ringed on the tracks. Removed alleles (After
            // null) have no cell to ring, so they are counted in the heading instead.
            var changed = new HashSet<Allele>();
            foreach (var d in _mutate.Diff) if (d.After != null) changed.Add(d.After);
            _tM.Set(GenMap.Build(_mutate.Copy), GenTracks.Paint.ByType, null, changed, true);
            _mutateText = _mutate.Report(NameOf);
            TextDirty();
            int removed = _mutate.Diff.Count(d => d.After == null);
            _mutHead = "MUTATE   " + _mutN + " x " + GenText.OpName(_mutOp) + " on a copy of " + NameOf(_subject.Id)
                     + "   -   " + _mutate.Diff.Count + " allele" + (_mutate.Diff.Count == 1 ? "" : "s") + " differ (ringed gold"
                     + (removed > 0 ? "; " + removed + " removed: in the panel" : "") + ")   -   " + (_mutate.V.Ok ? "the copy COMPILES" : "A FAILED COMPILE: " + LabText.Ascii(_mutate.V.Reason));
            Debug.Log("[GENETICS] MUTATE " + _mutN + " x " + GenText.OpName(_mutOp) + " nonce " + _mutate.Nonce + ": "
                      + _mutate.Diff.Count + " alleles differ, copy " + (_mutate.V.Ok ? "compiles" : "FAILED: " + LabText.Ascii(_mutate.V.Reason)));
        }

        /// <summary>
        /// Makes the last mutated copy a sandbox life and the subject. It deep-clones the copy and
        /// gives it the run's sandbox id, so the list entry does not share the MUTATE result's
        /// genome or id.
        /// </summary>
        private void ViewCopy()
        {
            if (_mutate == null || _mutate.Copy == null || _pop == null) return;
            // Cloning keeps the MUTATE pane's result unchanged if the new subject is mutated
            // again.
            var c = _mutate.Copy.DeepClone();
            c.Id = _mutate.SandboxId;
            var l = _pop.AddSandbox(c, "MUTATE copy of " + NameOf(_mutate.Source.Id) + " (" + _mutN + " x " + GenText.OpName(_mutOp) + ")");
            BuildRows();
            SetSubject(l.Id);
            _pane = Pane.Genome;
            TextDirty();
            _app.Say("GENETICS: the MUTATE copy is the subject (a sandbox life -- its own id; never in the vale)", MsgKind.Done);
        }

        /// <summary>
        /// Draws the mutated copy's tracks in the genome area with picking off, then the gene type
        /// legend.
        /// </summary>
        private void DrawMutate(Rect r)
        {
            if (_mutate == null || _mutate.Copy == null)
            {
                GUI.Label(new Rect(r.x + 20f, r.y + 20f, r.width - 40f, 80f), _mutateText, LabStyle.Help);
                return;
            }
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, r.width - 24f, 22f), _mutHead, _head2);
            var area = GenomeArea(r);
            DrawTrackArea(area, _tM, pick: false, scroll: ref _mutScroll);
            DrawLegend(new Rect(r.x + 12f, area.yMax + 4f, r.width - 24f, 50f));
        }

        private Vector2 _mutScroll, _cmpScroll;

        // --------------------------------------------------------------------------- compare ----

        private GenCompare _compare;
        private readonly GenTracks _tX = new GenTracks();
        private string _compareText = "COMPARE: the subject (A) against the second life (B).";
        private bool _compareDirty = true;

        /// <summary>
        /// Compares the subject (A) with the second life (B). It builds the comparison tracks, the
        /// panel report and the heading. It clears the dirty flag first, so even a missing pair is
        /// not retried until something changes.
        /// </summary>
        private void RunCompare()
        {
            _compareDirty = false;
            if (_subject == null || _partner == null || _subject.Genome == null || _partner.Genome == null)
            {
                _compare = null;
                _tX.Clear();
                _compareText = "COMPARE: pick a second life (the 2 key on a row)";
                _compareHead = _compareText;
                TextDirty();
                return;
            }
            // 120 is passed to the comparison along with the population, whose ledger supplies the
            // kinship.
            _compare = GenCompare.Run(_subject.Genome, _partner.Genome, _pop, 120);
            _tX.SetCompare(_compare, true);
            _compareText = _compare.Report(NameOf);
            TextDirty();
            // A negative kinship is shown as "?".
            _compareHead = "A " + NameOf(_subject.Id) + "  vs  B " + NameOf(_partner.Id) + "   -   "
                         + _compare.Shared + " shared loci   identity " + GenText.F(_compare.Identity, 3)
                         + "   kinship " + (_compare.Kinship >= 0 ? GenText.F(_compare.Kinship, 4) : "?");
        }

        private string _compareHead = "";
        /// <summary>
        /// Labels for the five identity colours drawn under COMPARE; their order must match
        /// GenTracks.IDENTITY_COLORS.
        /// </summary>
        private static readonly string[] ID_NAMES =
        {
            "no allele in common", "one allele in common", "the same alleles", "the locus only in A", "the locus only in B",
        };

        /// <summary>
        /// Reruns the comparison lazily when the subject or partner changed since the last run,
        /// then draws its tracks and the colour key.
        /// </summary>
        private void DrawCompare(Rect r)
        {
            // The comparison is run here on demand rather than in every SetSubject, so it costs
            // nothing while its pane is not shown.
            if (_compareDirty) RunCompare();
            if (_compare == null)
            {
                GUI.Label(new Rect(r.x + 20f, r.y + 20f, r.width - 40f, 80f), _compareText, LabStyle.Help);
                return;
            }
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, r.width - 24f, 22f), _compareHead, _head2);
            var area = GenomeArea(r);
            DrawTrackArea(area, _tX, pick: false, scroll: ref _cmpScroll);
            float x0 = r.x + 12f, y = area.yMax + 6f;
            _tiny.normal.textColor = LabStyle.Dim;
            for (int i = 0; i < ID_NAMES.Length; i++)
            {
                Box(new Rect(x0, y + 3f, 10f, 10f), GenTracks.IDENTITY_COLORS[i]);
                GUI.Label(new Rect(x0 + 14f, y, 170f, 16f), ID_NAMES[i], _tiny);
                x0 += 180f;
            }
            _tiny.normal.textColor = LabStyle.Dim2;
            GUI.Label(new Rect(r.x + 12f, y + 20f, r.width - 24f, 16f), "one cell per locus, in linkage order; the panel lists the differing loci with each copy's values", _tiny);
        }

        // --------------------------------------------------------------------- the header row ----

        private string _nonceLine = "";
        private string _tipBreed = "", _tipMutate = "", _tipCrossHere = "", _crossLocusLine = "";

        /// <summary>
        /// Rewrites the nonce line and the three button tips from the counter and the cross size.
        /// It is called after every change to either, so the tips show the next nonce to be used.
        /// </summary>
        private void NonceText()
        {
            _nonceLine = "next nonce " + _nonce + "  -  each BREED is a new sibling";
            _tipBreed = "one child of the pair in the sandbox, with the next nonce (" + _nonce + ")";
            _tipMutate = "N mutations of the operator on a copy of the subject (the real engine; the next nonces from " + _nonce + ")";
            _tipCrossHere = "CROSS x " + _crossN + ": the subject x the second life, counted at this allele's locus";
        }

        // the panes' toggles painted at the head of their strip; returns the next row's y
        private float DrawPaneControls(float x, float y, float w)
        {
            // Each pane sets GUI.enabled for its own buttons from the saved value and restores it.
            // A button disabled here never overrides a disabled parent.
            bool en = GUI.enabled;
            switch (_pane)
            {
                case Pane.Genome:
                    // The step and copy buttons need a map; CROSS AT THIS LOCUS also needs a
                    // second life.
                    GUI.enabled = en && _map != null;
                    if (GUI.Button(new Rect(x, y, 70f, 26f), new GUIContent("<", "the previous allele (LEFT)"), LabStyle.Btn)) StepSelection(-1);
                    if (GUI.Button(new Rect(x + 74f, y, 70f, 26f), new GUIContent(">", "the next allele (RIGHT)"), LabStyle.Btn)) StepSelection(1);
                    if (GUI.Button(new Rect(x + 148f, y, 96f, 26f), new GUIContent("THE COPY", "switch to the other copy of this locus (UP / DOWN)"), LabStyle.Btn))
                        Select(_selPair, _selPos, 1 - _selSide);
                    // CROSS AT THIS LOCUS switches to the CROSS pane and starts the job with the
                    // currently picked cell as the locus.
                    GUI.enabled = en && _map != null && _partner != null;
                    if (GUI.Button(new Rect(x + 248f, y, 150f, 26f), new GUIContent("CROSS AT THIS LOCUS", _tipCrossHere), LabStyle.BtnPri))
                    { _pane = Pane.Cross; RunCross(); TextDirty(); LabGui.Relayout(); }
                    GUI.enabled = en;
                    y += 32f;
                    break;
                case Pane.Breed:
                    GUI.enabled = en && _subject != null && _partner != null;
                    if (GUI.Button(new Rect(x, y, 110f, 26f), new GUIContent("BREED", _tipBreed), LabStyle.BtnPri))
                    { RunBreed(); LabGui.Relayout(); }
                    GUI.enabled = en && _breed != null;
                    if (GUI.Button(new Rect(x + 114f, y, 120f, 26f), new GUIContent("VIEW CHILD", "the child becomes the subject (a sandbox life in the list -- never the vale)"), LabStyle.Btn))
                    { ViewChild(); LabGui.Relayout(); }
                    GUI.enabled = en;
                    _tiny.normal.textColor = LabStyle.Dim2;
                    GUI.Label(new Rect(x + 240f, y + 5f, w - 240f, 18f), _nonceLine, _tiny);
                    y += 32f;
                    break;
                case Pane.Cross:
                    _tiny.normal.textColor = LabStyle.Dim;
                    GUI.Label(new Rect(x, y + 5f, 20f, 18f), "N", _tiny);
                    for (int i = 0; i < CROSS_NS.Length; i++)
                    {
                        // Choosing a cross size updates the tip at once, so the new N appears
                        // before the next run.
                        if (GUI.Button(new Rect(x + 18f + i * 60, y, 56f, 26f), CROSS_N_TEXT[i], _crossN == CROSS_NS[i] ? LabStyle.BtnOn : LabStyle.Btn))
                        { _crossN = CROSS_NS[i]; NonceText(); }
                    }
                    if (GUI.Button(new Rect(x + 200f, y, 110f, 26f), new GUIContent("CHECK EACH", "run every child's compile check (viability, failed compiles by reason) -- ~7 ms a child"), _crossCheck ? LabStyle.BtnOn : LabStyle.Btn))
                        _crossCheck = !_crossCheck;
                    // While a cross runs, the button reads STOP and stays enabled even if the pair
                    // is gone. Otherwise RUN needs a subject, a second life and a map.
                    bool run = _cross != null && !_cross.Finished;
                    GUI.enabled = en && (run || (_subject != null && _partner != null && _map != null));
                    if (GUI.Button(new Rect(x + 314f, y, 90f, 26f), run ? "STOP" : "RUN", run ? LabStyle.BtnWarn : LabStyle.BtnPri))
                    { if (run) StopCross(); else RunCross(); LabGui.Relayout(); }
                    GUI.enabled = en;
                    y += 30f;
                    _tiny.normal.textColor = LabStyle.Dim2;
                    GUI.Label(new Rect(x, y, w, 18f), _crossLocusLine, _tiny);
                    y += 22f;
                    break;
                case Pane.Mutate:
                    // Operator buttons sit 82 pixels apart in MUT_OPS order; the selected one uses
                    // the on style.
                    for (int i = 0; i < MUT_OPS.Length; i++)
                        if (GUI.Button(new Rect(x + i * 82, y, 78f, 26f), GenText.OpName(MUT_OPS[i]), _mutOp == MUT_OPS[i] ? LabStyle.BtnOn : LabStyle.Btn))
                            _mutOp = MUT_OPS[i];
                    y += 30f;
                    _tiny.normal.textColor = LabStyle.Dim;
                    GUI.Label(new Rect(x, y + 5f, 20f, 18f), "N", _tiny);
                    for (int i = 0; i < MUT_NS.Length; i++)
                    {
                        if (GUI.Button(new Rect(x + 18f + i * 46, y, 42f, 26f), MUT_N_TEXT[i], _mutN == MUT_NS[i] ? LabStyle.BtnOn : LabStyle.Btn))
                            _mutN = MUT_NS[i];
                    }
                    GUI.enabled = en && _subject != null;
                    if (GUI.Button(new Rect(x + 210f, y, 100f, 26f), new GUIContent("MUTATE", _tipMutate), LabStyle.BtnPri))
                    { RunMutate(); LabGui.Relayout(); }
                    GUI.enabled = en && _mutate != null && _mutate.Copy != null;
                    if (GUI.Button(new Rect(x + 314f, y, 110f, 26f), new GUIContent("VIEW COPY", "the mutated copy becomes the subject (a sandbox life)"), LabStyle.Btn))
                    { ViewCopy(); LabGui.Relayout(); }
                    GUI.enabled = en;
                    y += 32f;
                    break;
                case Pane.Compare:
                    _tiny.normal.textColor = LabStyle.Dim2;
                    GUI.Label(new Rect(x, y, w, 18f), "A = the subject, B = the second life (SWAP above exchanges them)", _tiny);
                    y += 22f;
                    break;
            }
            return y;
        }

        // the headless captures: the pane named by -gen-pane opened with its job run, and one log line
        private void Demo()
        {
            // Prepares the page for a headless capture. It needs a subject, gives it an automatic
            // partner when none is set, opens the pane named by -gen-pane with its job run, and
            // logs one summary line.
            if (_subject == null) return;
            if (_partner == null)
            {
                _partner = AutoPartner(_subject);
                PartnerChanged();
            }
            // BREED is the fallback when -gen-pane is absent or names no known pane.
            var pane = Pane.Breed;
            switch (_paneArg)
            {
                case "genome": pane = Pane.Genome; break;
                case "family": pane = Pane.Family; break;
                case "breed": pane = Pane.Breed; break;
                case "cross": pane = Pane.Cross; break;
                case "mutate": pane = Pane.Mutate; break;
                case "compare": pane = Pane.Compare; break;
            }
            // With -gen-demo, a BREED is run whatever the pane, so the log line can always name a
            // child.
            if (_demo || pane == Pane.Breed) RunBreed();
            if (pane == Pane.Cross)
            {
                if (_map != null)
                {
                    // For a CROSS capture the pick moves to the first cell chosen by
                    // FirstHetLocus, maternal side, before the job starts.
                    var c = FirstHetLocus();
                    if (c != null) Select(c.Pair, c.Pos, 0);
                }
                RunCross();
            }
            if (pane == Pane.Mutate) RunMutate();
            if (pane == Pane.Compare) RunCompare();
            _pane = pane;
            TextDirty();
            Debug.Log("[GEN-DEMO] " + PANE_NAMES[(int)pane] + ": subject " + LabText.Ascii(NameOf(_subject.Id)) + " (" + GenText.Short(_subject.Id)
                      + ", " + _subject.SexText + ", GEN " + _subject.Gen + ") from " + LabText.Ascii(_pop.Source)
                      + (_partner != null ? "; second life " + LabText.Ascii(NameOf(_partner.Id)) + " (" + _partner.SexText + ")" : "")
                      + (_breed != null ? "; BREED child " + LabText.Ascii(NameOf(_breed.Child.Id)) + " " + (_breed.V.Ok ? "compiles" : "FAILED") : ""));
        }

        // the first heterozygous, non-kernel locus past slot 56 on the first 19 pairs, else the picked one
        private GenCell FirstHetLocus()
        {
            // Scans pairs 0 through 18 in order and returns the first cell with Zyg 0 that is not
            // a kernel cell and has slot 56 or above. Without one it falls back to the current
            // pick.
            for (int pair = 0; pair < 19; pair++)
                foreach (var c in _map.Pairs[pair])
                    if (c.Zyg == 0 && !c.Kernel && c.Slot >= 56) return c;
            return _map.At(_selPair, _selPos);
        }

        // --------------------------------------------------------------------- the toolbar ----

        public void DrawTool(Rect r)
        {
            // Draws two toolbar rows. The first holds the source buttons (EVOLUTION, FOLLOW,
            // CHECKPOINT and its arrows, SEEDS), the seed field with FOUND, and the checkpoint
            // name. The second holds the six pane buttons and the source line.
            EnsureStyles();
            float x = r.x + 10f, y = r.y + 6f, h = 28f;
            bool en = GUI.enabled;
            GUI.Label(new Rect(x, y, 76f, h), "SUBJECT", LabStyle.Head);
            x += 76f;
            // EVOLUTION is disabled when the station holds no vale; UseVale would only report
            // that.
            bool hasVale = _app.Evolution != null && _app.Evolution.Vale != null;
            GUI.enabled = en && hasVale;
            if (GUI.Button(new Rect(x, y, 120f, h), new GUIContent("EVOLUTION", hasVale
                    ? "the EVOLUTION station's vale: its residents + every ended life and failed compile in its ledger"
                    : "the EVOLUTION station holds no vale yet (open it: it founds one)"), _src == Src.Vale ? LabStyle.BtnOn : LabStyle.Btn))
            {
                _follow = true;
                UseVale();
                LabGui.Relayout();
            }
            x += 123f;
            if (GUI.Button(new Rect(x, y, 84f, h), new GUIContent("FOLLOW", "the subject follows the buddy picked on the EVOLUTION station (its map, list or 3-D view)"), _follow && _src == Src.Vale ? LabStyle.BtnOn : LabStyle.Btn))
            {
                // On the vale, FOLLOW toggles. From any other source it always turns on and loads
                // the vale.
                _follow = !_follow || _src != Src.Vale;
                if (_src != Src.Vale) UseVale();
                else if (_follow)
                {
                    // Forgetting the last seen pick makes FollowPick apply the station's current
                    // pick at once, not only after the next pick.
                    _followSeen = null;
                    FollowPick();
                }
                LabGui.Relayout();
            }
            x += 92f;
            // This enabled state also covers the two arrow buttons, which do nothing useful
            // without checkpoints; it is reset before SEEDS.
            GUI.enabled = en && _checkpoints.Count > 0;
            string cp = _checkpoints.Count > 0 ? _checkpoints[Mathf.Clamp(_cpIx, 0, _checkpoints.Count - 1)] : null;
            if (GUI.Button(new Rect(x, y, 112f, h), new GUIContent("CHECKPOINT", _cpTip), _src == Src.Checkpoint ? LabStyle.BtnOn : LabStyle.Btn) && cp != null)
            {
                UseCheckpoint(cp);
                LabGui.Relayout();
            }
            x += 115f;
            // The list is ordered newest first, so "<" (newer) lowers the index, floored at 0. It
            // loads that checkpoint straight away.
            if (GUI.Button(new Rect(x, y, 28f, h), new GUIContent("<", "the newer checkpoint"), LabStyle.Btn))
            {
                _cpIx = Mathf.Max(0, _cpIx - 1);
                CheckpointText();
                if (_checkpoints.Count > 0)
                {
                    UseCheckpoint(_checkpoints[_cpIx]);
                    LabGui.Relayout();
                }
            }
            x += 31f;
            if (GUI.Button(new Rect(x, y, 28f, h), new GUIContent(">", "the older checkpoint"), LabStyle.Btn))
            {
                // ">" (older) raises the index but clamps it to the last entry, and to 0 when the
                // list is empty.
                _cpIx = Mathf.Max(0, Mathf.Min(_checkpoints.Count - 1, _cpIx + 1));
                CheckpointText();
                if (_checkpoints.Count > 0)
                {
                    UseCheckpoint(_checkpoints[_cpIx]);
                    LabGui.Relayout();
                }
            }
            x += 37f;
            GUI.enabled = en;
            if (GUI.Button(new Rect(x, y, 70f, h), new GUIContent("SEEDS", "16 GEN 0 founders from the golden seeds -- no vale (the sandbox's own population)"), _src == Src.Seeds ? LabStyle.BtnOn : LabStyle.Btn))
            {
                UseSeeds();
                LabGui.Relayout();
            }
            x += 76f;
            // The seed field accepts at most 80 characters.
            _seedText = GUI.TextField(new Rect(x, y + 2f, 150f, h - 4f), _seedText ?? "", 80, LabStyle.Field);
            x += 154f;
            if (GUI.Button(new Rect(x, y, 72f, h), new GUIContent("FOUND", "found a GEN 0 life from the typed seed (64 hex, or any word -- hashed the way the named golden seeds are); it joins the list as a sandbox life, never a vale"), LabStyle.BtnPri))
            {
                FoundFromSeed();
                LabGui.Relayout();
            }
            x += 78f;
            _line.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(x, y + 4f, r.xMax - x - 6f, h), _src == Src.Checkpoint ? _cpName : "", _line);
            x = r.x + 10f;
            y += h + 6f;
            GUI.Label(new Rect(x, y, 76f, h), "VIEW", LabStyle.Head);
            x += 76f;
            // The fourth pane button, "CROSS x N", is 104 pixels wide for its longer label; the
            // others are 92.
            for (int i = 0; i < PANE_NAMES.Length; i++)
            {
                float bw = i == 3 ? 104 : 92;
                if (GUI.Button(new Rect(x, y, bw, h), new GUIContent(PANE_NAMES[i], PANE_TIPS[i]), (int)_pane == i ? LabStyle.BtnOn : LabStyle.Btn))
                {
                    GoPane((Pane)i);
                    LabGui.Relayout();
                }
                x += bw + 3f;
            }
            x += 8f;
            _line.normal.textColor = LabStyle.Dim2;
            GUI.Label(new Rect(x, y + 4f, r.xMax - x - 6f, h), LabText.Ascii(_sourceLine), _line);
        }

        /// <summary>
        /// Switches panes and marks the panel text stale. Entering COMPARE runs a stale comparison,
        /// and entering BREED runs a first birth when there is none yet and a pair exists.
        /// </summary>
        private void GoPane(Pane p)
        {
            _pane = p;
            TextDirty();
            if (p == Pane.Compare && _compareDirty) RunCompare();
            if (p == Pane.Breed && _breed == null && _subject != null && _partner != null) RunBreed();
        }

        // --------------------------------------------------------------------- the side panel ----

        public void DrawPanel(Rect r)
        {
            // Draws the subject heading, the second life line with SWAP and VIEW, the population
            // list, the current pane's controls and the scrolling text of that pane, top to
            // bottom.
            EnsureStyles();
            float x = r.x + 12f, w = r.width - 24f, y = r.y + 10f;
            bool en = GUI.enabled;
            Dot(new Rect(x, y + 4f, 16f, 16f), _subject != null ? HueOf(_subject.Id) : LabStyle.Dim2);
            GUI.Label(new Rect(x + 22f, y, w - 22f, 24f), _panelHead, LabStyle.Head);
            y += 24f;
            _line.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(x, y, w, 18f), _subjectLine, _line);
            y += 20f;
            _line.normal.textColor = LabStyle.Ink;
            GUI.Label(new Rect(x, y + 3f, 78f, 20f), "2ND LIFE", _line);
            Dot(new Rect(x + 74f, y + 6f, 12f, 12f), _partner != null ? HueOf(_partner.Id) : LabStyle.Dim2);
            _line.normal.textColor = _partner != null ? LabStyle.Ink : LabStyle.Dim2;
            GUI.Label(new Rect(x + 92f, y + 3f, w - 92f - 140f, 20f), LabText.Ascii(_partnerLine), _line);
            GUI.enabled = en && _subject != null && _partner != null;
            if (GUI.Button(new Rect(x + w - 136f, y, 66f, 24f), new GUIContent("SWAP", "the second life becomes the subject and the subject the second life"), LabStyle.Btn))
            {
                SwapPair();
                LabGui.Relayout();
            }
            GUI.enabled = en && _partner != null && _partner.HasGenome;
            if (GUI.Button(new Rect(x + w - 66f, y, 66f, 24f), new GUIContent("VIEW", "make the second life the subject"), LabStyle.Btn) && _partner != null)
            {
                SetSubject(_partner.Id);
                LabGui.Relayout();
            }
            GUI.enabled = en;
            y += 28f;
            GUI.Label(new Rect(x, y, w, 20f), _popHead, _head2);
            _tiny.normal.textColor = LabStyle.Dim2;
            GUI.Label(new Rect(x + 170f, y + 2f, w - 170f, 18f), "click = the subject   2 = the second life", _tiny);
            y += 22f;
            // The list shows 24-pixel rows and grows with the population, but never past 30 % of
            // the panel height.
            float listH = Mathf.Min(24f * Math.Max(1, _rows.Length) + 4f, r.height * 0.3f);
            var listR = new Rect(x, y, w, listH);
            _listScroll = GUI.BeginScrollView(listR, _listScroll, new Rect(0f, 0f, w - 18f, 24f * _rows.Length));
            // Only the rows in view, plus a small margin, are drawn. Example: scroll 240 with a
            // 120-pixel list gives first 9 and last 17, capped by the row count.
            int first = Mathf.Max(0, (int)(_listScroll.y / 24f) - 1);
            int last = Mathf.Min(_rows.Length, first + (int)(listH / 24f) + 3);
            for (int i = first; i < last; i++)
            {
                var row = _rows[i];
                var rr = new Rect(0f, i * 24f, w - 18f - 34f, 22f);
                bool isSubject = _subject != null && row.Id == _subject.Id;
                bool isPartner = _partner != null && row.Id == _partner.Id;
                // A row for a life without a kept genome shows but its buttons are disabled, so it
                // cannot become the subject or the partner.
                GUI.enabled = en && row.Has;
                if (GUI.Button(rr, GUIContent.none, isSubject ? LabStyle.RowOn : LabStyle.Row))
                {
                    SetSubject(row.Id);
                    LabGui.Relayout();
                }
                if (GUI.Button(new Rect(rr.xMax + 4f, rr.y, 30f, 22f), new GUIContent("2", "make it the second life (BREED / CROSS partner, COMPARE's B)"), isPartner ? LabStyle.BtnOn : LabStyle.Btn))
                {
                    SetPartner(row.Id);
                    LabGui.Relayout();
                }
                GUI.enabled = en;
                Dot(new Rect(6f, rr.y + 5f, 12f, 12f), row.Alive ? row.Hue : LabStyle.Mix(row.Hue, LabStyle.Night, 0.6f));
                _line.normal.textColor = row.Alive ? LabStyle.Ink : LabStyle.Dim2;
                GUI.Label(new Rect(24f, rr.y + 2f, 160f, 20f), row.Name, _line);
                _line.normal.textColor = row.Has ? LabStyle.Dim : LabStyle.Dim2;
                GUI.Label(new Rect(186f, rr.y + 2f, rr.width - 190f, 20f), row.Line, _line);
            }
            GUI.EndScrollView();
            y += listH + 8f;
            y = DrawPaneControls(x, y, w);
            var textR = new Rect(x, y, w, r.yMax - y - 8f);
            // The text is rebuilt and measured again only when marked stale or when the wrap width
            // moved by more than half a pixel. CalcHeight is too costly to run every frame.
            if (_textFor == null || Mathf.Abs(_textW - (w - 20f)) > 0.5f)
            {
                _text = PaneText() ?? "";
                _textFor = _text;
                _textW = w - 20f;
                _textH = _mono.CalcHeight(new GUIContent(_text), _textW) + 8f;
            }
            _textScroll = GUI.BeginScrollView(textR, _textScroll, new Rect(0f, 0f, w - 18f, Mathf.Max(_textH, textR.height - 4f)));
            GUI.Label(new Rect(0f, 0f, _textW, _textH), _text, _mono);
            GUI.EndScrollView();
        }

        // --------------------------------------------------------------------- source + panel ----

        private Src _src = Src.Seeds;
        /// <summary>
        /// Following starts on, so the first vale load picks up the station's current buddy.
        /// </summary>
        private bool _follow = true;
        /// <summary>
        /// Starts at a value that ValeSig is unlikely to produce, so the first RefreshVale compares
        /// against a real signature.
        /// </summary>
        private long _valeSig = long.MinValue;
        private string _summary = "";
        private string _detail = "";
        private string _familyText = "";
        private string _sourceLine = "";
        private string _subjectLine = "";
        private string _partnerLine = "";

        /// <summary>
        /// Shared by BREED, CROSS and MUTATE, and only ever advanced, so each job's children start
        /// at nonces the earlier jobs have passed.
        /// </summary>
        private ulong _nonce = 1UL;                 // the sandbox's own child counter (each BREED takes the next)
        private List<string> _checkpoints = new List<string>();
        private string _seedText = "aurora-7";
        /// <summary>
        /// Name and colour caches keyed by id, compared ordinally. They are filled by Know and
        /// never cleared, so names from earlier sources remain.
        /// </summary>
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, Color> _hues = new Dictionary<string, Color>(StringComparer.Ordinal);
        private Row[] _rows = new Row[0];
        private string _text = "";
        private float _textW = -1f;
        private string _panelHead = "GENETICS  -  no subject";
        private string _popHead = "THE POPULATION (0)";
        /// <summary>
        /// True when the partner was chosen by AutoPartner. SetSubject may then replace it with
        /// another of the opposite sex; a hand-picked partner is kept.
        /// </summary>
        private bool _partnerAuto = true;
        private string _cpTip = "", _cpName = "";

        // the CHECKPOINT button's tip and the current checkpoint's name
        private void CheckpointText()
        {
            // The stored index is clamped into the current list, so a shorter rescan still names a
            // real checkpoint.
            string cp = _checkpoints.Count > 0 ? _checkpoints[Mathf.Clamp(_cpIx, 0, _checkpoints.Count - 1)] : null;
            _cpTip = cp != null
                ? "open " + LabText.Ascii(cp) + " -- its ledger: every life the island ever held (the newest first; < > step through " + _checkpoints.Count + ")"
                : "no checkpoint under D:/Buddies/logs/evolution";
            // The short name shown at the end of the toolbar's first row while the source is a
            // checkpoint.
            _cpName = cp != null ? LabText.Ascii(GenPopulation.CheckpointName(cp)) : "";
        }

        /// <summary>
        /// Marks the family layout and the comparison stale, writes the genome heading from the
        /// map, and clears the hover. The hover cached for the old map would point at the wrong
        /// cell.
        /// </summary>
        private void SubjectChangedPanes()
        {
            _famDirty = true;
            _compareDirty = true;
            // The heading states what the tracks are built from: 20 pairs, maternal copies above
            // and paternal below, plus the allele, locus and expressed gene counts and the
            // heterozygosity to 3 places.
            _genomeHead = _map == null ? "" : NameOf(_map.G.Id)
                + "   -   " + _map.Alleles + " alleles on 20 chromosome pairs (maternal above, paternal below), "
                + _map.Loci + " loci, expresses " + _map.Expressed + " genes, " + GenText.OrganelleText(_map.G) + "   -   het " + GenText.F(_map.Heterozygosity, 3);
            _hovPair = -1;
            _hovLine = "";
            // While COMPARE is open it reruns at once, instead of waiting for DrawCompare to find
            // the dirty flag.
            if (_pane == Pane.Compare) RunCompare();
            TextDirty();
        }

        // ------------------------------------------------------------------------ drawing ----

        // The page prepares exactly what its current pane draws: the subject's tracks on GENOME, the 3 tracks
        // of BREED (carrier / child / sire), the map of MUTATE or COMPARE, or the family box layout
        private void PrepareView()
        {
            // Sizes only the current pane's tracks to the viewport width at the UI scale, before
            // any drawing this frame. Other panes' tracks are left until shown.
            var o = _app.ViewRect;
            float ui = _app.UiScale;
            switch (_pane)
            {
                case Pane.Genome:
                    _tracks.Ensure(GenomeArea(o).width - 18f, ui);
                    break;
                case Pane.Breed:
                {
                    float w = BreedColW(o);
                    _tC.Ensure(w, ui);
                    _tK.Ensure(w, ui);
                    _tS.Ensure(w, ui);
                    break;
                }
                case Pane.Mutate:
                    _tM.Ensure(GenomeArea(o).width - 18f, ui);
                    break;
                case Pane.Compare:
                    _tX.Ensure(GenomeArea(o).width - 18f, ui);
                    break;
                case Pane.Family:
                    // The pedigree is laid out again only when marked dirty or when the viewport
                    // width changes by more than half a pixel.
                    if (_famDirty || Mathf.Abs(_famW - o.width) > 0.5f) BuildFamilyBoxes(o.width);
                    break;
            }
        }

        // the genome tracks' scrolling area of a page
        private static Rect GenomeArea(Rect r) { return new Rect(r.x + 12f, r.y + 34f, r.width - 24f, Mathf.Max(60f, r.height - 34f - 78f)); }

        // the width of one of BREED's three columns (carrier / child / sire)
        private static float BreedColW(Rect r) { return Mathf.Floor((r.width - 24f - 32f) / 3f); }

        /// <summary>
        /// Texts for the second legend row. DrawLegend gives entries 1 and 2 wider slots, so the
        /// order matters.
        /// </summary>
        private static readonly string[] MARKS =
        {
            "white top = kernel", "violet top = a copy (DUP / unequal)", "gold corner = changed since GEN 0",
            "dim = silent / masked", "teal strip = homozygous", "amber strip = one copy",
        };

        /// <summary>
        /// Pane names and tips in Pane enum order. The toolbar casts the index straight to Pane,
        /// and Demo's log indexes by it, so both arrays must follow the enum.
        /// </summary>
        private static readonly string[] PANE_NAMES = { "GENOME", "FAMILY", "BREED", "CROSS x N", "MUTATE", "COMPARE" };

        private static readonly string[] PANE_TIPS =
        {
            "THE VIEWER: the 20 chromosome pairs, allele by allele -- click an allele for its header, payload, partner and why it expresses as it does",
            "THE FAMILY: parents, grandparents, siblings and children from the vale's ledger, the inbreeding coefficient F, migrant ancestry, the matriline",
            "BREED: the subject and the second life (one XX, one XY) make one child in the sandbox -- its crossovers, mutations and compile check, beside its parents",
            "CROSS x N: hundreds of children of the pair, counted at the picked allele's locus -- expected vs observed, chi-square, mutations, viability",
            "MUTATE: N mutations of one operator on a copy of the subject (the real mutation engine) -- the diff and the compile check",
            "COMPARE: the subject (A) against the second life (B) -- shared loci, allele-level differences, identity by state, kinship",
        };

        /// <summary>
        /// Invariant culture for number text, used by the mutation bin labels.
        /// </summary>
        private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

        // one row of the population list
        private sealed class Row
        {
            /// <summary>
            /// The id used to make the row's life the subject or the partner when clicked.
            /// </summary>
            public string Id;
            public string Name;
            public string Line;
            public Color Hue;
            public bool Alive;
            /// <summary>
            /// Copied from the life's Kept flag. When false, both of the row's buttons are
            /// disabled.
            /// </summary>
            public bool Has;
        }
    }
}
