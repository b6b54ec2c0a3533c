using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Buddies.Core;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View;

namespace Buddies.Lab
{
    internal sealed partial class LabEvolution
    {
        // ---- the LAB's evolution surface (VIEW-LAB): the vivarium, recorded ----
        // The picker is every life run here plus every ended one on file; the shortcut
        // opens the newest CHECKPOINT a tools/evolution runner wrote (D:/Buddies/logs/evolution).

        private sealed class Row
        {
            public string Seed, Name, Line, Kind;
            public Color Hue, IllHue;
            public bool Alive, Drinking, Grooming;
            public int Ill;
            public float Fever;
        }
        private static readonly bool FightDemoArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-fight-demo") >= 0;

        public void DrawPanel(Rect r)
        {
            EnsureStyles();
            float x = r.x + 12f, w = r.width - 24f, y = r.y + 10f;
            GUI.Label(new Rect(x, y, w, 24f), "VIVARIUM-B  -  THE POPULATION", LabStyle.Head);

            // OPEN IN GENETICS -- the gene inspector OWNS the picked buddy (WASTELAND q): its
            // diploid -- two copies of every gene -- co-materialised at birth. Disabled for a seed
            // the ledger cannot carry (the flat tier, a checkpoint row): there is nothing honest
            // to inspect there.
            bool g0 = GUI.enabled;
            Sim pk = PickedLife;
            // The button is disabled unless the picked life has a diploid and the genetics station
            // exists, so a flat-tier or checkpoint row can never be handed to OpenFromEvolution.
            GUI.enabled = g0 && pk != null && pk.Diploid != null && _app.Genetics != null;
            // The same three checks are repeated after the click because GUI.Button still returns
            // true when GUI.enabled was turned off elsewhere during the frame; the guard keeps
            // OpenFromEvolution from ever receiving a null diploid.
            if (GUI.Button(new Rect(x + w - 150f, y, 150f, 24f),
                    new GUIContent("OPEN IN GENETICS", "the picked buddy on the GENETICS station: its two-copy genome allele by allele, its family from the ledger, BREED / CROSS / MUTATE / COMPARE in a sandbox"),
                    LabStyle.Btn) && pk != null && pk.Diploid != null && _app.Genetics != null)
            {
                _app.Genetics.OpenFromEvolution(pk);
                _app.GoTo(StyleLabApp.Station.Genetics);
            }
            // GUI.enabled is restored to the value saved before the button, so a panel drawn while
            // the caller had disabled the GUI stays disabled afterwards.
            GUI.enabled = g0;
            y += 26f;

            // the list
            float listH = Mathf.Min(26f * Math.Max(1, _rows.Length) + 4f, r.height * (_con == ConTab.Life ? 0.32f : _con == ConTab.Brain || _con == ConTab.Mind || _con == ConTab.Words || _con == ConTab.Form || _con == ConTab.Fights ? 0.16f : 0.22f));
            var listRect = new Rect(x, y, w, listH);
            // The content height is exactly 26 px per row, so an empty roster yields a zero-height
            // content rect while the view still keeps its one-row minimum.
            _listScroll = GUI.BeginScrollView(listRect, _listScroll, new Rect(0, 0, w - 18f, 26f * _rows.Length));
            for (int i = 0; i < _rows.Length; i++)
            {
                var rw = _rows[i];
                var row = new Rect(0, i * 26f, w - 18f, 24f);
                // Selecting a row rebuilds the detail straight away through Refresh, so the rest
                // of this frame already draws the new pick.
                if (GUI.Button(row, GUIContent.none, i == _sel ? LabStyle.RowOn : LabStyle.Row)) { _sel = i; Refresh(); }
                // The dot takes the creature's hue only while it is alive; ended lives are drawn
                // in the dim colour so they read as past.
                var old = GUI.color; GUI.color = rw.Alive ? rw.Hue : LabStyle.Dim2;
                // DrawTexture only draws during Repaint, and the null check covers a frame in
                // which the dot texture has not been built yet.
                if (Event.current.type == EventType.Repaint && _dot != null) GUI.DrawTexture(new Rect(6f, row.y + 6f, 12f, 12f), _dot);
                GUI.color = old;
                // _line is a shared style whose text colour is changed in place, so every label
                // that uses it sets the colour first.
                _line.normal.textColor = rw.Alive ? LabStyle.Ink : LabStyle.Dim2;
                GUI.Label(new Rect(24f, row.y + 3f, 170f, 20f), rw.Name, _line);
                _line.normal.textColor = LabStyle.Dim;
                // The line label stops 130 px short of the row's right edge, leaving that space
                // for DrawRowTag.
                GUI.Label(new Rect(196f, row.y + 3f, row.width - 200f - 130f, 20f), rw.Line, _line);
                DrawRowTag(row, rw);
            }
            GUI.EndScrollView();
            y += listH + 8f;
            // THE GATE, told (LAB-TABS): the work is arranged into tabs (tab bar + the
            // active tab below, always); every tab's instruments are TIP-RICH -- "(i)"
            // tails, plain-English cards (INTERFACES-45)
            y += DrawConTabs(x, y, w);

            // the detail (tall: laid out FIXED, see below) / the console; ENDED + REPRISE are FIXED where
            // the LabPanel frame ends (REPRISE's 28px button ends at r.yMax exactly), so the detail is cut by
            // its reserve -- the LABS-LIVE honest-layouts lesson: content that overflows goes under the shell
            var panelRect = new Rect(x, y, w, r.yMax - y - 166f);
            // The body gives up 34 px at its bottom for the care strip, so the care bar sits under
            // the scroll area and never covers the fixed 660 px detail.
            var bodyR = new Rect(panelRect.x, panelRect.y, panelRect.width, panelRect.height - 34f);
            // the CARE bar's own strip: under the SCROLL area, never on the detail (its 660 px detail is laid
            // FIXED by design -- the honest-layouts note -- so a row over it would hide its bottom lines; the
            // body's other callers keep their own Row(infoH) footer, a different rect)
            DrawCare(new Rect(x, bodyR.yMax + 6f, w, 26f));
            if (_con == ConTab.Life)
            {
                // The Life detail is laid out at a fixed 660 px height and scrolls inside bodyR;
                // overflowing text goes under the frame and does not push the ended list down.
                _panelScroll = GUI.BeginScrollView(bodyR, _panelScroll, new Rect(0, 0, w - 18f, 660f));
                GUI.Label(new Rect(0, 0, w - 18f, 660f), _detail, _mono);
                GUI.EndScrollView();
            }
            else DrawConsole(bodyR);
            // The next section begins 6 px under the full panel rect, and the 166 px held back
            // when panelRect was built is what the counts, the ended list and the checkpoint row
            // have to fit in.
            y = panelRect.yMax + 6f;

            _line.normal.textColor = LabStyle.Ink;
            GUI.Label(new Rect(x, y - 2f, w, 18f), _counts, _line);
            y += 16f;
            GUI.Label(new Rect(x, y, w, 20f), "ENDED LIVES (" + _endedN + ")", LabStyle.Head);
            y += 20f;
            _line.normal.textColor = LabStyle.Dim;
            // At most three ended lives are listed, while the header still shows the full _endedN
            // count.
            for (int i = 0; i < _ended.Count && i < 3; i++) { GUI.Label(new Rect(x, y, w, 18f), _ended[i], _line); y += 18f; }
            // the reprise: the newest checkpoint
            y = r.yMax - 66f;
            GUI.Label(new Rect(x, y, w, 20f), "OPEN A RUNNER CHECKPOINT", LabStyle.Head);
            y += 22f;
            // _checkpoints[0] is used as the newest entry, so ScanCheckpoints has to leave the
            // list ordered newest first.
            string newest = _checkpoints.Count > 0 ? _checkpoints[0] : null;
            bool on = GUI.enabled;
            GUI.enabled = on && newest != null;
            // newest is checked again after the click because the button can report a press while
            // disabled; the tooltip shows the full path, or the folder that was searched when
            // there is none.
            if (GUI.Button(new Rect(x, y, 150f, 28f), new GUIContent("OPEN NEWEST", newest ?? "no checkpoint under D:/Buddies/logs/evolution"), LabStyle.Btn) && newest != null) OpenCheckpoint(newest);
            GUI.enabled = on;
            if (GUI.Button(new Rect(x + 156f, y, 90f, 28f), new GUIContent("REFRESH", "look for checkpoints again (D:/Buddies/logs/evolution)"), LabStyle.Btn)) ScanCheckpoints();
            _line.normal.textColor = LabStyle.Dim2;
            // The path is shortened by removing the log folder prefix for display only;
            // OpenCheckpoint is still handed the full path.
            GUI.Label(new Rect(x + 252f, y + 5f, w - 256f, 20f), newest != null ? LabText.Ascii(newest.Replace("D:/Buddies/logs/evolution/", "")) + "  (" + _checkpoints.Count + " found)" : "none yet -- bash tools/evolution/run.sh runner campaign ...", _line);
        }

        // ---- ANATOMY TAB (BODY-INSIPID-TODO A): the picked buddy's ORGANISM, from its Constitution ----

        // the grid, row-major, -1 empty. limb col 0 reads up (head, arms), col 3 down (tail, legs); a head/tail TOOL bridges its two limb directions through the centre
        private static readonly int[] ORGAN_GRID = { 0, 16, 15, 6, 5, 10, 4, 3, 7, 14, 12, 11, 8, 9, 1, 13, 2, -1 };
        // BODY-GENOME-2: the born-22 grid (widening leaves 25-40 -- their OWN layout, so genome-5/11/tiers never move):
        // the same limb bridges, the new leaves in the centre and the optional edges (skill bay 30,32 bridging the jaw
        // and the reach; hypothermic heater off the gut; glucose gauge off the alarm; tremor motor off the foot)
        private static readonly int[] ORGAN_GRID_B22 = { 0, 16, 29, 30, 31, 32, 15, 27, 28, 6, 5, 22, 23, 24, 39, 18, 17, 3, 4, 19, 20, 7, 21, 10, 25, 14, 26, 13, 12, 33, 8, 9, 38, 11, 34, 35, 36, 1, 2, 37, -1 };

        private sealed class OrgCell
        {
            /// <summary>
            /// These are the short- and long-time-level outputs of the organ shown in this cell.
            /// </summary>
            public float Stl, Ltl;           // short- / long-time-level output
            public Color Hue, FootHue, Edge; // the organ's family / its metabolic cost class / the drive it senses (if a sensor)
            public string Name = "", Eff = "", Foot = "";
            public bool Dead, Absent, HasSrc;
        }

        // the organ family colors -- one per organ GROUP, distinct even at a glance
        private static readonly Color[] SRC_HUE =
        {
            new Color(1f, 0.71f, 0.33f),  new Color(0.26f, 0.72f, 0.98f), new Color(0.72f, 0.5f, 1f),
            new Color(1f, 0.36f, 0.42f),  new Color(0.62f, 0.7f, 0.78f),  new Color(1f, 0.5f, 0.64f),
            new Color(1f, 0.76f, 0.25f),  new Color(0.8f, 0.62f, 0.45f),  new Color(1f, 0.45f, 0.2f),
            new Color(0.55f, 0.85f, 1f),  new Color(1f, 0.6f, 0.1f),      new Color(0.2f, 0.55f, 0.95f),
            new Color(0.55f, 0.9f, 0.35f),new Color(0.85f, 0.35f, 0.95f),new Color(0.95f, 0.85f, 0.3f),
        };
        private static readonly Color CONT_BG = new Color(0.05f, 0.12f, 0.22f, 1f);
        private static readonly Color CONT_DEAD = new Color(0.07f, 0.09f, 0.12f, 1f);
        private static readonly Color BAR_BG = new Color(0.02f, 0.06f, 0.12f, 1f);
        private static readonly bool BodyDemoArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-body-demo") >= 0;


        // ---- BRAIN TAB stage 2 (BACKENDLAB-5 2/2): the picked buddy's BRAIN, and the live reads crossing it ----

        // one tip per view, and one legend per view
        private static readonly string[] BR_TIPS = {
            "every cell lit by how hard it is firing",
            "the live synapses take the foreground",
            "the anatomy: lobe hulls and the pathways between them (thicker = more dendrites)",
            "gold = a neuron this buddy GREW; blue = one it was born with",
            "colour by where each lobe came from: founder / new in this species / copied by a mutation",
        };
        private static readonly string[] BR_KEY = {
            "colour = the lobe   brighter = firing harder",
            "arcs = the hardest-firing synapses   colour = the lobe",
            "ring: dashed = input   solid = hidden   doubled = output   chevron = direction",
            "gold = grown by this buddy   blue = born with",
            "",
        };
        private static readonly bool BrainDemoArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-brain-demo") >= 0;


        /// <summary>
        /// This table maps each legend row to a draw mode, so the legend's row order and the mode
        /// numbers can differ; BRD_SEL marks the rows that start switched on.
        /// </summary>
        private static readonly int[] BRD_MODES = { 0, 4, 2, 1, 3 };       // RATE/EDGES/ANATOMY/GROWTH/ORIGIN, as the legend rows
        private static readonly bool[] BRD_SEL = { false, true, true, false, false };


        // BODY bottom half: the FIGHTS READ
        // the five slots, in the order the snapshot writes them (FIGHTS-MODE-TODO 7.1 -- the picked
        // buddy's arsenal, every number it fights by, as one row each)
        private static readonly string[] FI_SLOT = { "basic", "heavy", "tactical", "ultimate", "guard" };
        private static readonly UnityEngine.Color FI_A = new UnityEngine.Color(0.22f, 0.85f, 0.88f);
        private static readonly UnityEngine.Color FI_B = new UnityEngine.Color(1f, 0.55f, 0.3f);
        private static readonly bool FightsDemoArg = System.Array.IndexOf<string>(System.Environment.GetCommandLineArgs(), "-evo-fights-demo") >= 0;
        private static readonly bool FormDemoArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-form-demo") >= 0;


        // --- THE FORM'S LIFE (BODY-FORM-LIMBS-TODO): the limb families -- legs cyan, arms gold ---
        private static readonly UnityEngine.Color FT_LEG = new UnityEngine.Color(0.22f, 0.85f, 0.88f);   // cyan: the LEG family
        private static readonly UnityEngine.Color FT_ARM = new UnityEngine.Color(1f, 0.76f, 0.25f);      // gold: the ARM family
        private static readonly UnityEngine.Color FT_WING = new UnityEngine.Color(0.35f, 0.62f, 0.98f);
        private static readonly UnityEngine.Color FT_FIN = new UnityEngine.Color(0.27f, 0.88f, 0.54f);
        private static readonly UnityEngine.Color FT_TAIL = new UnityEngine.Color(0.75f, 0.52f, 1f);
        private static readonly UnityEngine.Color FT_SEG = new UnityEngine.Color(0.2f, 0.36f, 0.56f);
        private static readonly UnityEngine.Color FT_HEAD = new UnityEngine.Color(0.62f, 0.74f, 0.92f);
        /// <summary>
        /// The index is the limb kind, with 0 meaning none, so the order has to follow the
        /// organism's enumeration.
        /// </summary>
        private static readonly string[] FT_LIMB = { "none", "leg", "arm", "wing", "fin" };
        private static readonly string[] FT_KIND_KEY = { "head", "segment", "leg", "arm", "wing", "fin", "tail" };
        // ---- THE FORM TAB (BODY-FORM-LIMBS-TODO g): the same organism drawn in THREE DIMENSIONS ----
        private static readonly bool FormTabDemoArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-form-tab-demo") >= 0;
        // ---- THE LIFE FX (LIFE-FX-TODO h): the rig the preview buttons drive ----
        private static readonly bool FxDemoArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-fx-demo") >= 0;
        private static readonly bool GroomDemoArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-groom-demo") >= 0;
        private static readonly GUIContent FxLinkC = new GUIContent("LINK",
            "LINK the picked buddy with the living buddy nearest it (6 s): they face, walk the last steps, touch foreheads, hearts glow, the beam and their code cross, the braid, the ring of code, the shared glow");
        private static readonly GUIContent FxFailC = new GUIContent("FAIL",
            "a FAILED COMPILE on the picked buddy (6 s): the light inside grows unsteady, then the compile stops and the light gutters out -- flickers, cools to grey, its code sinks out of it");
        private static readonly GUIContent FxCompileC = new GUIContent("COMPILE",
            "COMPILE inside the picked buddy, 0 to 100 % in 9 s (hours at 1x): the soft light inside it pulses and grows, the young's own code circling in it (a new code from the picked + nearest seeds)");
        private static readonly GUIContent FxBootC = new GUIContent("FIRST EXECUTION",
            "FIRST EXECUTION of the picked buddy (5 s): it boots up out of glyph light like the app's boot screen -- its sigil, its code in a helix, the scan, the power-on, its boot feed");
        private static readonly GUIContent FxLoopC = new GUIContent("LOOP",
            "LINK picked + nearest, then COMPILE inside the picked, then FIRST EXECUTION of the nearest -- again and again");
        private static readonly GUIContent FxStopC = new GUIContent("STOP",
            "stop the LIFE FX preview (the act fades out)");

        private enum FxStep { None, Link, Compile, Boot, Fail }

        private static readonly bool GermDemoArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-germ-demo") >= 0;

        // the germ route colours
        private static readonly Color ROUTE_C = new Color(0.22f, 0.85f, 0.88f, 1f);
        private static readonly Color ROUTE_F = new Color(1f, 0.71f, 0.33f, 1f);
        private static readonly Color ROUTE_W = new Color(0.18f, 0.63f, 0.95f, 1f);
        private static readonly Color ROUTE_G = new Color(0.27f, 0.88f, 0.54f, 1f);
        private static readonly Color[] ROUTE_COLS = { ROUTE_C, ROUTE_F, ROUTE_W, ROUTE_G };

        // the bit swatch: green = active, dark = inactive
        private static readonly Color BIT_OFF = new Color(0.07f, 0.14f, 0.25f, 1f);

        // THE CARE BAR's verbs, in the panel's term filter (no player wording; medicine means the
        // physiological effect, exactly as the log names it)
        private static readonly string[] CARE_TIPS = {
            "MEDICINE: helps the immune organ and makes it fight germs 50% harder for 600 ticks",
            "WARM: warms its spot for 600 ticks - a fever costs less food to hold",
            "FEED: brings the nearest GROWN meal to its feet (never makes food: it may find none)",
            "REST: quiet for 300 ticks - its restless drives are damped, sickness behaviour is helped",
            "MOVE: carry it to a spot - click the 2-D map or the 3-D ground next (separating the sick means fewer contacts). Click MOVE again to cancel",
        };

        // §6 THE MIND read: the THOUGHT card's key
        private static readonly GUIContent ThoughtKeyC = new GUIContent("THOUGHT", "the thought card over the picked buddy: what it is doing and thinking about, and -- every few seconds -- a fragment of its self (what it is good at, who it loves, where it belongs, what it fears)");

        // ---- THE MIND (INSIPID-MIND-TODO i): the picked buddy's LAST DECISIONS, as the LAB's own sentences ----

        private static readonly string MD_KNOW_NONE = "nothing yet (it needs 12 bioticks of two acts)";
        private static readonly Color MD_GOOD = new Color(1f, 0.76f, 0.25f);   // gold -- what it is GOOD at
        private static readonly Color MD_LOVE = new Color(1f, 0.5f, 0.64f);    // rose -- what it LOVES
        private static readonly Color MD_BELONG = new Color(0.22f, 0.85f, 0.88f); // cyan -- where it BELONGS
        private static readonly Color MD_FEAR = new Color(1f, 0.55f, 0.3f);    // orange -- what it FEARS
        private static readonly bool MindDemoArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-mind-demo") >= 0;

        // ---- THE LEXICON (INSIPID-MIND-TODO ii): the species' COINED WORDS, over the speakers in the 3-D vale ----
        private static readonly GUIContent WordsKeyC = new GUIContent("BUBBLES", "the coined words over the speakers in the 3-D vale: the word as glyph text, NEW on a coinage, a spark to each hearer who learns it");
        // header colours
        private static readonly Color WD_COINED = new Color(0.22f, 0.85f, 0.88f);
        private static readonly Color WD_VARIANT = new Color(1f, 0.71f, 0.33f);
        private static readonly Color WD_ARRIVED = new Color(0.27f, 0.63f, 0.95f);
        /// <summary>
        /// The comparison is cached as a delegate so that sorting does not allocate a new one every
        /// frame.
        /// </summary>
        private static readonly System.Comparison<LexWord> WdCmpFn = WdCmp;
        private static readonly bool WordsDemoArg = Array.IndexOf(Environment.GetCommandLineArgs(), "-evo-words-demo") >= 0;
        /// <summary>
        /// -1 stands for MAX and is kept apart from the real multipliers; each entry matches
        /// SPEED_NAMES at the same index.
        /// </summary>
        private static readonly int[] SPEEDS = { 0, 1, 10, 100, -1 };
        private static readonly string[] SPEED_NAMES = { "PAUSE", "1x", "10x", "100x", "MAX" };
        private static readonly int[] ROSTERS = { 4, 8, 16 };
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        private static readonly Color TagShadow = new Color(0f, 0f, 0f, 0.85f);

        private sealed class BarRow
        {
            public string Label = "", Text = "", Note = "";
            /// <summary>
            /// Hi starts at -1, which marks a row that has no upper bound set.
            /// </summary>
            public float V, Lo, Hi = -1f;
            public Color Hue;
            public bool Header;
            public readonly GUIContent Tip = new GUIContent();
        }
        private sealed class FdPair
        {
            public int A, B;
            public double Score;
            public string Why;
        }
        private sealed class ImmRow
        {
            public string Label = "", Text = "", Note = "";
            public int Kind;
            public float V;
            public Color Hue = Color.white;
            public bool Swatch;
            public int Bits;
            public readonly GUIContent Tip = new GUIContent();
        }
        private sealed class GermRow
        {
            public Color Hue;
            public int Route;
            public string SId = "", SPar = "", SHosts = "", SVir = "", SRep = "", SShed = "";
            public readonly GUIContent Tip = new GUIContent();
        }
        private sealed class PhyNode
        {
            public float X0, X1;
            public int Lane, ParentLane;
            public Color Hue;
            public bool Alive;
        }
        private sealed class WdRow
        {
            public LexWord W;
            public Color Hue, StateHue;
            public string Word = "", Means = "", Coiner = "", Knowers = "", Born = "", Said = "", State = "";
            public readonly GUIContent Tip = new GUIContent();
        }
        private sealed class WdNode
        {
            public LexWord W;
            public float X0, X1;
            public int Lane, ParentLane;
            public Color Hue;
            public bool Alive, Dialect;
        }
        private sealed class WdIsland
        {
            public int Id, Alive;
            public string Epoch = "";
            public readonly Dictionary<string, string> Top = new Dictionary<string, string>();
            public readonly Dictionary<string, int> TopK = new Dictionary<string, int>();
        }

        private enum ConTab
        {
            Life,
            Organs,
            Stores,
            Hormones,
            Immune,
            Germs,
            Brain,
            Mind,
            Words,
            Form,
            Fights,
        }

        /// <summary>
        /// This holds one queued care action: the target life, the verb as an index into CARE_TIPS'
        /// order, and the X and Y spot used by MOVE.
        /// </summary>
        private struct CareReq { public Sim Sim; public int Verb; public double X, Y; }
    }
}
