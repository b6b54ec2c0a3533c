/*
 * Runs the lab's living vale from start to shutdown. Found builds a vale from the golden seeds (or
 * one of the demo variants), and OpenCheckpoint loads a saved one. Either path then calls Adopted,
 * which resets the selection, the death log, the population history and the seed caches, bakes the
 * 2-D ground texture and rebuilds the 3-D view. Each frame, Update advances the simulation at the
 * chosen speed within a time budget, and Watch records deaths and population after every single
 * tick. Update then drives the 3-D view and the other windows. The shared state is _v, _home, _sel
 * and the per-seed name and hue caches; Dispose drops the vale and destroys the textures it made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Buddies.Core.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Pixels;
using Buddies.Evolution.Traits;
using Buddies.PeldeMex;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View;
using Buddies.Evolution.View.Form;

namespace Buddies.Lab
{
    /// <summary>
    /// EVOLUTION: the Style Lab's live vale -- residents eat from the habitat, mate, age and die
    /// while time advances; the vale can be founded, opened from a checkpoint and saved.
    /// </summary>
    internal sealed partial class LabEvolution
    {
        /// <summary>
        /// Set by the constructor, so the most recently constructed instance is the one reachable
        /// here.
        /// </summary>
        internal static LabEvolution Current { get; private set; }
        internal LabEvolution(StyleLabApp app) { _app = app; Current = this; _nameFn = NameOf; }
        internal ValeShared Vale { get { return _v; } }
        /// <summary>
        /// Gives -1 when there is no vale or when _sel is out of range, so a selection left stale
        /// after the resident list shrinks reads as no pick.
        /// </summary>
        internal int Picked { get { return _v == null || _sel < 0 || _sel >= _v.Residents.Count ? -1 : _sel; } }
        internal Sim PickedLife { get { int p = Picked; return p < 0 ? null : _v.Residents[p]; } }
        internal string NameOfSeed(string seed) { return NameOf(seed); }

        internal void Begin() { }

        /// <summary>
        /// Founds a vale only when none exists, so leaving and re-entering keeps the running vale;
        /// checkpoints are rescanned on every entry.
        /// </summary>
        internal void Enter()
        {
            EvoPartsKit.Ensure(Path.Combine(LabPaths.Lab, "evo"));
            if (_v == null) Found();
            ScanCheckpoints();
            // The -evo-open argument is honoured only on the first entry, and only when a path
            // follows it; a trailing -evo-open is ignored.
            if (!_openArgDone)
            {
                _openArgDone = true;
                int i = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-open");
                string[] args = Environment.GetCommandLineArgs();
                if (i >= 0 && i + 1 < args.Length) OpenCheckpoint(args[i + 1]);
            }
        }

        /// <summary>
        /// Only hides the 3-D view; the vale and its state stay in memory.
        /// </summary>
        internal void Leave()
        {
            if (_v3 != null) _v3.Show(false);
        }

        internal void Dispose()
        {
            _v = null;
            if (_gridTex != null) UnityEngine.Object.Destroy(_gridTex);
            if (_dot != null) UnityEngine.Object.Destroy(_dot);
            if (_v3 != null) { _v3.Dispose(); _v3 = null; }
            DisposeBrain();
        }

        private static string Content { get { return Path.Combine(UnityEngine.Application.streamingAssetsPath, "vale"); } }

        /// <summary>
        /// Founders are dealt round-robin: with 3 golden seeds and _nRes of 5 the span is g0, g1,
        /// g2, g0, g1. An empty golden list throws in the modulo and lands in the catch.
        /// </summary>
        private void Found()
        {
            try
            {
                var watch = Stopwatch.StartNew();
                _home = EvoVale.Load(Content, _deed);
                // the founders: the golden seeds, dealt round-robin up to the founder count
                var goldens = EvoVale.GoldenSeeds();
                var span = new List<string>();
                for (int i = 0; i < _nRes; i++) span.Add(goldens[i % goldens.Count]);
                // The demo flags are tested in this order and the first true one wins; with none
                // set, the ordinary vale is founded from _home.
                _v = FormDemoArg ? FoundFormDemo(span)
                    : FormTabDemoArg || FightsDemoArg || FightDemoArg ? FoundFormTabVale(span)
                    : GroomDemoArg ? FoundGroomDemo(span)
                    : BrainDemoArg ? FoundBrainDemo(span)
                    : EvoVale.Found(_home, span, _lifeScale, "sgwhc", "lab-evolution-" + _deed);
                // The elapsed time includes loading the home as well as founding.
                _source = "founded " + _deed.ToUpperInvariant() + " with " + _nRes + " founders (" + watch.ElapsedMilliseconds + " ms)";
                Adopted();
                _app.Say("EVOLUTION: " + _source + " -- Vivarium-B GEN 0 (two copies + THE LINK: they court, link, compile and first-execute their young; food only from what grows)", false);
            }
            catch (Exception ex)
            {
                // With _v null, Update returns at once and no ticks run.
                _v = null;
                _app.Say("EVOLUTION: could not found the vale -- " + LabText.Ascii(ex.Message), true);
            }
        }

        /// <summary>Open a saved checkpoint: the vale, its home, its life scale and its deed
        /// come from the save; the saved island words ride along.</summary>
        private void OpenCheckpoint(string dir)
        {
            try
            {
                EvoHome home;
                int scale;
                string err;
                // A null vale means failure and err holds the reason; a non-null vale can still
                // come with err, which is then shown as a warning.
                ValeShared v = EvoVale.LoadCheckpoint(dir, Content, out home, out scale, out err);
                if (v == null) { _app.Say("EVOLUTION: " + err, true); return; }
                _v = v;
                _home = home;
                _lifeScale = scale;
                // The deed comes from the checkpoint's home, so a later save writes that deed
                // rather than the one in use before.
                _deed = home.Deed;
                // Names the last two path segments after trimming trailing separators; for example
                // "logs/run1/ck/" gives "run1/ck".
                _source = "checkpoint " + LabText.Ascii(Path.GetFileName(Path.GetDirectoryName(dir.TrimEnd('/', '\\'))) + "/" + Path.GetFileName(dir.TrimEnd('/', '\\')));
                Adopted();
                // Runs after Adopted, so the saved island words are loaded after WordsAdopted has
                // already run.
                LoadIslandWords(dir);
                _app.Say("EVOLUTION: opened " + _source + " (" + _v.Residents.Count + " residents, tick " + _v.Tick.ToString(IC) + ")" + (err != null ? " -- " + LabText.Ascii(err) : ""), err != null);
            }
            catch (Exception ex) { _app.Say("EVOLUTION: could not open the checkpoint -- " + LabText.Ascii(ex.Message), true); }
        }

        private void SaveCheckpoint()
        {
            if (_v == null) return;
            try
            {
                // One directory per second of local time, with backslashes turned into forward
                // slashes; two saves within the same second get the same name.
                string dir = Path.Combine(LogRoot, "lab-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", IC)).Replace('\\', '/');
                EvoVale.SaveCheckpoint(_v, dir, _deed, _lifeScale, "saved in the Style Lab's EVOLUTION station");
                _app.Say("EVOLUTION: checkpoint saved -- " + dir, MsgKind.Done);
                // Rescans so the new checkpoint is listed straight away.
                ScanCheckpoints();
            }
            catch (Exception ex) { _app.Say("EVOLUTION: could not save -- " + LabText.Ascii(ex.Message), true); }
        }

        private void AddWanderer()
        {
            if (_v == null) return;
            if (!_v.Vivarium) { _app.Say("EVOLUTION: a wanderer joins only a Vivarium-B vale (FOUND one)", true); return; }
            try
            {
                // Mixing seed, tick and a per-session counter gives two wanderers added in the
                // same tick different entropy; the counter advances even when the join fails.
                string entropy = EvoVale.Sha256Hex("B19-WANDERER|" + _v.Seed + "|" + _v.Tick.ToString(IC) + "|" + (_wanderers++).ToString(IC));
                var w = EvoVale.AddWanderer(_v, entropy);
                if (w == null) { _app.Say("EVOLUTION: the wanderer could not join", true); return; }
                // Caches the newcomer's name and hue before Refresh and the message below read
                // them.
                Know(w.GenomeSeed);
                Refresh();
                _app.Say("EVOLUTION: a wanderer joined -- " + NameOf(w.GenomeSeed) + " (" + w.Genome.Meta.Sex + ", GEN 0, recovered from a fresh seed)", MsgKind.Done);
            }
            catch (Exception ex) { _app.Say("EVOLUTION: could not add a wanderer -- " + LabText.Ascii(ex.Message), true); }
        }

        private void Adopted()
        {
            // Selects the first resident, or none in an empty vale, and clears the tick backlog so
            // time left from a previous vale does not run ticks in this one.
            _sel = _v.Residents.Count > 0 ? 0 : -1;
            _acc = 0;
            // THE VALE, RECORDED: the ticks write deaths and the population line to this window.
            _alive.Clear(); _deaths.Clear(); _noticed.Clear();
            // Residents already dead at open are marked as noticed, so Watch never logs them as
            // new deaths.
            foreach (Sim s in _v.Residents) if (!s.Alive) _noticed.Add(s); // the opening dead are history, not ticks' news
            foreach (Sim s in _v.Residents) Know(s.GenomeSeed);
            BakeGrid();
            WordsAdopted();
            Refresh();
            Rebuild3D();
        }

        /// <summary>Build the vale's 3-D world over the lab's parts kit. If the 3-D body will
        /// not build, the station says so plainly and the 2-D MAP shows the vale.</summary>
        private void Rebuild3D()
        {
            // Clears the last failure so a new one can be reported; Drive3D reports a view problem
            // only while _v3Why is null.
            _v3Why = null; _v3Line = null;
            if (_v == null || _home == null) return;
            if (_app.Kit == null || !_app.Kit.Ok) { No3D("the buddy parts kit is not loaded"); return; }
            try
            {
                Buddies.Evolution.Fight.EvoMovePlayer.Ensure();
                // The view object is created once and rebuilt in place on later opens.
                if (_v3 == null) _v3 = new EvoValeView(_app.Kit);
                string werr;
                if (!_v3.Build(_v, _home, Content, NameOf, out werr)) { No3D(werr); return; }
                _v3.SetSelected(_sel, false);
            }
            catch (Exception ex) { No3D(ex.Message); UnityEngine.Debug.LogError("[LAB] evolution 3-D: " + LabText.Ascii(ex.ToString())); }
        }

        /// <summary>
        /// A null reason shows as "?"; setting _v3Why also stops Drive3D from repeating the same
        /// report.
        /// </summary>
        private void No3D(string why)
        {
            _v3Why = LabText.Ascii(why ?? "?");
            _v3Line = "3-D VALE NOT DRAWN: " + _v3Why + "  (the 2-D MAP shows the vale)";
            _app.Say("EVOLUTION: " + _v3Line, true);
        }

        /// <summary>Per frame: the 3-D shows unless the MAP is open, a pick in the vale
        /// SELECTS that buddy (the same _sel the MAP's detail reads), and the figures take
        /// the run's speed.</summary>
        private void Drive3D(float dt)
        {
            if (_v3 == null) return;
            bool show = !_map && _v3.Built;
            _v3.Show(show);
            DriveGermDemo(dt);
            // Ground picking is disarmed while the view is hidden.
            if (!show) { _v3.GroundPickArmed = false; return; }
            int pick = _v3.TakePick();
            // A pick from the 3-D view is taken only when it indexes a resident and differs from
            // the current selection.
            if (pick >= 0 && pick < _v.Residents.Count && pick != _sel) { _sel = pick; Refresh(); }
            _v3.SetSelected(_sel, true);
            DriveGroundPick();
            int spd = SPEEDS[_speedIx];
            // A negative speed means as many ticks as the budget allows, so the figures run at the
            // measured rate divided by 3 (the ticks per second at 1x), with a floor of 1. For
            // example, 30 ticks/s gives a multiplier of 10.
            double mult = spd < 0 ? Math.Max(1d, _rateShown / 3d) : spd;
            // live only while nothing covers the vale: not under the bench, the log or the wide brain view
            bool live = (_app.Bench == null || !_app.Bench.Covering) && !LabMsg.LogOpen && !BrainWide;
            // DriveFx can switch live off, and hovering over either of the two hover areas does
            // too.
            live = DriveFx(dt, live) && !_thHover && !_wdHover;
            DriveGroomDemo(dt);
            DriveBodyDemo(dt);
            DriveFormDemo(dt);
            _v3.Update(dt, _app.ViewPx, mult, live);
            if (!_v3.Built && _v3.Problem != null && _v3Why == null) No3D(_v3.Problem);
        }

        /// <summary>
        /// Keyed by genome seed and filled by Know; entries are never removed in this code.
        /// </summary>
        private readonly Dictionary<string, string> _names = new Dictionary<string, string>();
        private readonly Dictionary<string, Color> _hues = new Dictionary<string, Color>();
        /// <summary>
        /// Living counts, one sample every 300 ticks and at most 400 samples, so about 120000 ticks
        /// of history.
        /// </summary>
        private readonly List<int> _alive = new List<int>();
        private readonly List<string> _deaths = new List<string>();
        /// <summary>
        /// Dead residents already logged or already dead at open; HashSet.Add returning false keeps
        /// each death from being logged twice.
        /// </summary>
        private readonly HashSet<Sim> _noticed = new HashSet<Sim>();
        private string _detail = "";
        private string _clock = "";
        private string _counts = "";

        /// <summary>
        /// Does work only on the first sighting of a seed, so the per-tick calls from Watch are
        /// cheap after that.
        /// </summary>
        private void Know(string seed)
        {
            if (string.IsNullOrEmpty(seed) || _names.ContainsKey(seed)) return;
            try
            {
                var e = Entity.GenerateComplexEntity(seed);
                _names[seed] = Entity.FormatEntityName(e.Name, seed);
                // a resident's hue comes from its genes; otherwise from the seed's traits
                int hue = -1;
                // A resident's hue comes from its genes; the seed's traits are used only when no
                // resident carries that seed.
                if (_v != null) foreach (Sim s in _v.Residents)
                    if (s != null && s.GenomeSeed == seed) { hue = Buddies.Evolution.View.Form.FormAdapter.GeneHue(s); break; }
                if (hue < 0) hue = TraitsFor.Compute(seed).hue;
                // Hue is in degrees, so 180 maps to 0.5 on Unity's 0..1 hue scale; saturation and
                // value are fixed.
                _hues[seed] = Color.HSVToRGB(hue / 360f, 0.65f, 0.95f);
            }
            catch { _names[seed] = seed.Substring(0, Math.Min(8, seed.Length)); _hues[seed] = LabStyle.Teal; }
        }

        /// <summary>The vale's ground, baked once per open into a point-filtered texture
        /// (berries, land, outside), plus the round dot the residents are drawn with.</summary>
        private void BakeGrid()
        {
            // Grid cells hold 1 for berry, 0 for land and anything else for outside, stored
            // row-major in an n by n array.
            int n = _v.GridN;
            byte[] g = _v.Grid;
            // The texture is reused when the size matches and replaced otherwise, with the old one
            // destroyed.
            if (_gridTex == null || _gridTex.width != n)
            {
                if (_gridTex != null) UnityEngine.Object.Destroy(_gridTex);
                _gridTex = new Texture2D(n, n, TextureFormat.RGBA32, false);
                _gridTex.filterMode = FilterMode.Point;
                _gridTex.wrapMode = TextureWrapMode.Clamp;
                _gridTex.name = "evo-grid";
            }
            var px = new Color32[n * n];
            Color32 land = LabStyle.Mix(LabStyle.Deep, LabStyle.Surface, 0.55f), berry = LabStyle.Mix(LabStyle.Line, LabStyle.Night, 0.35f), outside = LabStyle.Night;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    byte c = g[y * n + x];
                    // Texture rows count from the bottom, so writing row n-1-y puts grid row 0 at
                    // the top of the image.
                    px[(n - 1 - y) * n + x] = c == 1 ? berry : c == 0 ? land : outside;
                }
            _gridTex.SetPixels32(px);
            _gridTex.Apply(false);
            // The dot is built once and kept across opens.
            if (_dot == null)
            {
                _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                _dot.name = "evo-dot";
                var d = new Color32[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float dx = x - 15.5f, dy = y - 15.5f;
                        // Alpha is 15.5 minus the distance to the centre, clamped to 0..1, which
                        // makes a solid disc with a one-pixel soft rim. For example, a pixel at
                        // distance 15.0 gets alpha 0.5.
                        float a = Mathf.Clamp01(15.5f - Mathf.Sqrt(dx * dx + dy * dy));
                        d[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                    }
                _dot.SetPixels32(d);
                _dot.Apply(false);
            }
        }

        internal void Update(float dt, bool active)
        {
            // At speed 0 no ticks run, but the view and the windows are still driven below.
            if (!active || _v == null) return;
            ApplyCare();
            int spd = SPEEDS[_speedIx];
            if (spd != 0)
            {
                var watch = Stopwatch.StartNew();
                int done = 0;
                if (spd > 0)
                {
                    // For example, at speed 2 a 0.1 s frame adds 0.6 ticks of backlog.
                    _acc += dt * 3d * spd;                    // 3 ticks per second at 1x
                    if (_acc > 3d * spd) _acc = 3d * spd;     // no spiral-of-death catch-up
                }
                while (spd < 0 || _acc >= 1d)
                {
                    // Checked before each step, so a slow frame stops stepping once the budget is
                    // spent; a negative speed relies on this as its only exit.
                    if (watch.Elapsed.TotalMilliseconds >= STEP_BUDGET_MS) break;
                    // Stepping one tick at a time lets Watch see every tick, including each
                    // multiple of 300.
                    ValeShared.Step(_v, 1);
                    done++;
                    if (spd > 0) _acc -= 1d;
                    Watch();
                }
                // When the budget cut the loop short with backlog left, the backlog is trimmed to
                // 1 so the following frames do not try to catch up.
                if (spd > 0 && _acc > 1d && watch.Elapsed.TotalMilliseconds >= STEP_BUDGET_MS) _acc = 1d;
                // A moving average of milliseconds per tick, giving 10% weight to this frame.
                if (done > 0) _stepMs = _stepMs * 0.9 + watch.Elapsed.TotalMilliseconds / done * 0.1;
                _ticksThisSecond += done;
            }
            _rateClock += dt;
            // The shown rate is the ticks counted over the last window of about one second.
            if (_rateClock >= 1f) { _rateShown = _ticksThisSecond / _rateClock; _ticksThisSecond = 0; _rateClock = 0; }
            if (Time.unscaledTime >= _refreshAt) Refresh();
            Drive3D(dt);     // the 3-D vale (rendering only; the sim above is untouched by it)
            DriveBrainDemo(dt);   // THE BRAIN WINDOW (surface only; the sim is untouched)
            DriveBrain(dt);
            DriveThought();
            DriveWords(dt);
            DriveMindDemo(dt);
            DriveFormTabDemo(dt);
            DriveFightsDemo(dt);
            DriveFightDemo(dt);
        }

        /// <summary>
        /// Logs each newly dead resident once, with the tick and the cause, and samples the living
        /// count on every 300th tick.
        /// </summary>
        private void Watch()
        {
            for (int i = 0; i < _v.Residents.Count; i++)
            {
                var s = _v.Residents[i];
                Know(s.GenomeSeed);
                if (!s.Alive && _noticed.Add(s))
                    _deaths.Add("tick " + _v.Tick.ToString(IC) + "  " + NameOf(s.GenomeSeed) + " -- " + (s.DeathCause ?? "?"));
            }
            if (_v.Tick % 300 == 0)
            {
                int alive = 0;
                foreach (var s in _v.Residents) if (s.Alive) alive++;
                _alive.Add(alive);
                if (_alive.Count > 400) _alive.RemoveAt(0);
            }
        }

        /// <summary>
        /// Falls back to the raw seed for a seed not yet known, and to "?" for null.
        /// </summary>
        private string NameOf(string seed) { string n; return seed != null && _names.TryGetValue(seed, out n) ? n : seed ?? "?"; }
    }
}
