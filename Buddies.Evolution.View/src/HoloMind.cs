/*
 * Renders a rotating 3D point cloud of a simulated brain onto a 2D canvas and builds the text
 * readout for a selected lobe. Draw is the per-frame entry: it rebuilds the cached layout whenever
 * the map, the brain or the neuron count changes. It then projects every neuron and lobe centre
 * through the same yaw-then-tilt rotation and paints grid, shells, kinship arcs, tracts, synapses
 * and cells in that order. It leaves label positions and styles in the public Lbl arrays rather
 * than drawing text itself. Input methods (Drag, ZoomAt, Pick, SetSpin) change view state that the
 * next Draw reads, and Pick hit-tests the lobe positions left by the previous Draw. Select,
 * SetMode and Rebuild set ReadoutDirty, and BuildReadout clears it, filling RHead, RText and RSum
 * from the map and the last frame's lobe activity.
 */
using System;
using System.Globalization;
using System.Text;
using Buddies.UI;
using Buddies.Evolution.Organism;
using UnityEngine;

namespace Buddies.Evolution.View
{
// The holographic window onto a buddy's living brain. Every lobe is a named
// region of the body: a translucent shell (smoked blue for a founder, gold
// for a new lobe, magenta for a copy in Genes mode), a selection highlight
// and a label. The cells are pulled in close around their lobe centre, so the
// shape reads instantly instead of getting lost inside the volume.
public sealed class HoloMind
{
    /// <summary>
    /// Logical canvas width in pixels; it sets the horizontal centre, one limit of the projection
    /// scale, the drag-to-yaw ratio and the width of the scan band.
    /// </summary>
    public const float W = 560f;
    /// <summary>
    /// HOLO_GLOW only scales the bright overlay on strong synapse lines; SPIN_RATE is radians of
    /// yaw per unit of T while spinning, and Rebuild also uses it as the per-degree penalty when
    /// shifting copy hues.
    /// </summary>
    private const float HOLO_GLOW = 0.5f, SPIN_RATE = 0.12f;
    /// <summary>
    /// Mode indices; they index MODES and MODE_NOTE, and SetMode clamps any value into 0..4.
    /// </summary>
    public const int M_ACTIVITY = 0, M_SIGNALS = 1, M_STRUCTURE = 2, M_GROWTH = 3, M_GENES = 4;
    private const float ASPECT = 1.3023256f; // 560 / 430, the window's w/h proportion
    public static readonly string[] MODES = new string[] { "activity", "signals", "structure", "growth", "genes" };
    public static readonly string[] MODE_NOTE = new string[]
    {
        "ACTIVITY - every cell lit by how hard it is firing. Click a lobe to read its program.",
        "SIGNALS - the live synapses take the foreground: three times the connections, and a far lower bar to be drawn.",
        "STRUCTURE - the anatomy. Lobe hulls and the pathways between them (thicker = more dendrites), with the cells pulled back.",
        "GROWTH - gold is a neuron this creature GREW for itself; blue is one it was born with.",
        "GENES - where each lobe came from: blue = one of the 13 every buddy has, gold = new in this species, magenta = copied from another lobe by a mutation (a line joins a copy to its parent)."
    };
    /// <summary>
    /// Base hue per lobe kind, indexed by the value MindGenome.KindIndex returns; KIND_INFO uses
    /// the same index, so both tables must keep the same length and order.
    /// </summary>
    public static readonly int[] KIND_HUE = new int[]{ 190, 165, 150, 205, 172, 210, 186, 255, 45, 278, 320, 60, 265, 12, 122, 92, 340, 46, 42, 50, 38, 54, 34, 8 }; // 24
    // per kind: short title, then what the lobe does
    public static readonly string[][] KIND_INFO = new string[][]
    {
        new string[] { "inner weather", "what buddy feels chemically -- its own body state" },
        new string[] { "things nearby", "what it sees around it: food, toy, seed, rock, thorn" },
        new string[] { "your words", "the word it is hearing from you right now (fades fast)" },
        new string[] { "its needs", "hunger, fatigue, pain, fear, loneliness, boredom, curiosity" },
        new string[] { "scratchpad", "blends signals together on the way to a decision" },
        new string[] { "focus", "the one thing buddy has fixed on -- what it will go to, eat, play with, or avoid" },
        new string[] { "where things are", "near or far, left or right, underfoot" },
        new string[] { "meaning", "where senses, needs and words come together into what matters" },
        new string[] { "what it does", "the winning cell here becomes buddy's next action" },
        new string[] { "memory", "moments that mattered enough to remember" },
        new string[] { "not alone", "its sense of company when you are present" },
        new string[] { "surprise", "how much the world differs from what it expected" },
        new string[] { "sense of self", "its own mood, body and life-stage, felt from the inside" },
        new string[] { "body sense", "what its body feels: drives, stores, organs" },
        new string[] { "others", "the buddy beside it: kin, bond, what it is doing" },
        new string[] { "place", "where it stands in the vale and what is near" },
        new string[] { "movement", "the acts it does and the acts it watches" },
        new string[] { "the senses' guess", "what it expects to see, and where the world surprised it" },
        new string[] { "what holds its mind", "the few things that won its attention, shared with the whole brain" },
        new string[] { "how sure it is", "how far it trusts each thing it sees" },
        new string[] { "thinking it through", "when it is stuck: memory, then belief, then a forecast, then a choice" },
        new string[] { "where its attention goes", "its own guess at what it will notice next" },
        new string[] { "what is where", "where it thinks things are, even out of sight" },
        new string[] { "hurt signals", "the damage signals from its body, by place and kind" }
    };

    /// <summary>
    /// Current view mode; Draw reads it each frame, and EnsureHue recomputes the lobe tints when it
    /// changes.
    /// </summary>
    public int Mode = M_ACTIVITY;
    // yaw in radians; keeps winding forever while spinning
    public float Yaw;                       // user rotation stored while not spinning
    public float Yaw0;                      // the spin's reference angle
    /// <summary>
    /// Screen-pixel offset of the view centre, changed by ZoomAt and clamped there to limits that
    /// grow with Zoom.
    /// </summary>
    public float PanX, PanY;
    public float Tilt = 0.42f, Zoom = 1f;   // tilt in radians
    public bool Spin = true;
    public int Sel = -1;             // selected lobe index, -1 none
    /// <summary>
    /// One-line count of lobes and cells, rebuilt by Rebuild and placed at the front of RSum.
    /// </summary>
    public string Summary = "";
    /// <summary>
    /// Display names indexed by the clamped origin code 0..2, in the same order as ORIGIN_HUE.
    /// </summary>
    public static readonly string[] ORIGIN_NAME = new string[] { "founder", "new", "copied" };
    // The hologram's three colorways: blue for the founder anatomy, gold for
    // a new lobe, magenta for a copy.
    private static readonly int[] ORIGIN_HUE = new int[]{ 205, 46, 322 };

    /// <summary>
    /// Any drag first freezes the spin at the angle on screen. A full 560 px horizontal drag then
    /// turns 4.2 rad of yaw, vertical motion scales by the last drawn canvas height, and tilt stays
    /// within ±1.35 rad so the view cannot flip over.
    /// </summary>
    public void Drag(float dx, float dy, float T) { Hold(T); Yaw += dx / W * 4.2f; Tilt = Mathf.Clamp(Tilt + dy / _ch * 3f, -1.35f, 1.35f); }
    // Zoom dollies at the pointer, keeping the point under it in place.
    public void ZoomAt(float factor, float px, float py) {
        // Zoom is kept within 0.55..6; at a limit the clamped value equals the old one, and the
        // early return leaves the pan untouched.
        float z0 = Zoom, z1 = Mathf.Clamp(Zoom * factor, 0.55f, 6f);
        if (Mathf.Approximately(z0, z1)) { return; }
        // View centre in screen pixels, the same point Draw uses as the projection origin.
        float vcx = W * 0.5f + PanX,  vcy = _ch * 0.53f + PanY;
        float rg = z1 / z0;
        // A screen point sits at centre + offset·Zoom, so moving the centre by (pointer −
        // centre)(1 − ratio) keeps the pointed point fixed. Example: zoom 1→2 with the pointer 100
        // px right of centre moves PanX by −100, and the point lands back under the pointer.
        PanX += (px - vcx) * (1f - rg);
        PanY += (py - vcy) * (1f - rg);
        Zoom = z1;
        // The pan limits scale with zoom; near an edge this clamp can override the fixed-pointer
        // rule.
        PanX = Mathf.Clamp(PanX, -308f * Zoom, 308f * Zoom);
        PanY = Mathf.Clamp(PanY, -0.55f * _ch * Zoom, 0.55f * _ch * Zoom);
    }
    // While spinning, produce the angle the screen is actually showing right
    // now; stopping captures it, so the view continues without a snap.
    public float YawNow(float T) { return Spin ? Yaw0 + T * SPIN_RATE : Yaw; }
    /// <summary>
    /// Reading YawNow before clearing Spin makes the frozen Yaw equal the angle last shown; when
    /// spinning is already off the call changes nothing.
    /// </summary>
    public void Hold(float T) { if (Spin) { Yaw = YawNow(T); Spin = false; } }
    /// <summary>
    /// Yaw0 is back-dated by T·SPIN_RATE so YawNow(T) equals the current Yaw at this instant, and
    /// the spin resumes from the angle on screen.
    /// </summary>
    public void SetSpin(bool on, float T) { if (on) { Yaw0 = (Yaw - T * SPIN_RATE); Spin = true; } else { Hold(T); } }
    /// <summary>
    /// Setting Yaw0 to −T·SPIN_RATE makes the spinning angle read exactly 0 at time T.
    /// </summary>
    public void ResetView(float T) { Yaw = 0f; Yaw0 = -T * SPIN_RATE; Tilt = 0.42f; Zoom = 1f; PanX = PanY = 0f; Spin = true; }
    /// <summary>
    /// Hit-tests the lobe positions stored by the last Draw: the nearest centre within 1.1 times a
    /// lobe's screen radius wins. Clicking the lobe that is already selected, or empty space,
    /// clears the selection.
    /// </summary>
    public void Pick(float x, float y) {
        int best = -1; float bd = 1e9f;
        for (int i = 0; i < _nlp; i++) {
            var p = _lp[i];
            float dx = x - p.X, dy = y - p.Y, d = Mathf.Sqrt(dx * dx + dy * dy);
            if (d < p.R * 1.1f && d < bd) { bd = d; best = i; }
        }
        Select(best >= 0 && best == Sel ? -1 : best);
    }

    /// <summary>
    /// Indices outside 0.._L−1 become −1; every call marks the readout for rebuilding, even when
    /// the value is unchanged.
    /// </summary>
    public void Select(int ix) { Sel = ix >= 0 && ix < _L ? ix : -1; ReadoutDirty = true; }
    public void SetMode(int m) { Mode = m < 0 ? 0 : m >= MODES.Length ? MODES.Length - 1 : m; ReadoutDirty = true; }
    public int LobeCount { get { return _L; } }
    /// <summary>
    /// _N stays −1 until the first Rebuild, so this reports 0 before anything has been drawn.
    /// </summary>
    public int CellCount { get { return _N >= 0 ? _N : 0; } }
    public bool HasMap { get { return _map != null && _L > 0; } }
    public bool Mind { get { return _map != null && _map.Mind; } }
    public string HudL { get { return _hudL; } }

    /// <summary>
    /// Map and brain the cached layout was built from; Draw compares them by reference to decide
    /// when to rebuild.
    /// </summary>
    private BrainMap _map;
    private int _L;
    /// <summary>
    /// _N is −1 before the first rebuild; _ch holds the last drawn canvas height, which Drag and
    /// ZoomAt scale with.
    /// </summary>
    private int _N = -1; private float _cw = 560f; private float _ch = 430f;
    private Brain _brain;
    /// <summary>
    /// Neuron positions in normalized brain space, fixed at rebuild time and rotated again every
    /// frame.
    /// </summary>
    private float[] _x;
    private float[] _y;
    private float[] _z;
    private int[] _lobe; // per-neuron lobe index
    /// <summary>
    /// Projected screen positions per neuron, rewritten by every Draw that has a brain to show.
    /// </summary>
    private float[] _sx;
    private float[] _sy;
    private float[] _d;     // rotated depth, per neuron
    /// <summary>
    /// Sort-key copy of the depths: Array.Sort permutes the key array along with _order, so _d
    /// keeps per-neuron order while _dk ends up sorted.
    /// </summary>
    private float[] _dk;
    /// <summary>
    /// Neuron indices in back-to-front painting order after the sort.
    /// </summary>
    private int[] _order;
    private float[] _cx;
    private float[] _cy;
    private float[] _cz;       // normalized lobe centers
    private float[] _rad;      // cell cloud radius
    private float[] _cellK;    // radius factor that keeps world cell area roughly constant
    private float[] _hue;      // per-lobe hue
    private float[] _actSum;    // activity sum per lobe from the last render
    private int[] _fires;       // cells firing per lobe
    private float[] _hueNow;    // tint per lobe for the current mode
    private int[] _kind;        // kind index, -1 for an unknown kind
    private int[] _origin;
    /// <summary>
    /// Lobe role from the map: 0 input, 2 output, any other value hidden, as RoleText and Shells
    /// read it.
    /// </summary>
    private int[] _role;
    /// <summary>
    /// Instance id from the map; Rebuild uses it to resolve parents and to carry the selection
    /// across a rebuild.
    /// </summary>
    private int[] _inst;
    private int[] _parentIx;         // lobe index of the instance parent, or -1
    /// <summary>
    /// Cell count of the lobe: the map's Size, or W·H (at least 1) when Size is not positive.
    /// </summary>
    private int[] _size;
    private int[] _nCell;             // neurons generated per lobe
    private string[] _name;           // display name
    private string[] _lblN;           // normal label
    private string[] _lblG;           // Genes-mode label
    /// <summary>
    /// Projected lobe data from LobeProj, indexed by lobe; _lpOrder holds the back-to-front order
    /// and _lpD its sort keys.
    /// </summary>
    private LP[] _lp;
    private int[] _lpOrder;
    private float[] _lpD;
    /// <summary>
    /// Number of valid entries in _lp, set to _L by each LobeProj.
    /// </summary>
    private int _nlp;
    /// <summary>
    /// Mode the cached _hueNow tints were computed for; −1 forces EnsureHue to recompute.
    /// </summary>
    private int _hueMode = -1;

    private int[] _fa;
    private int[] _fb;               // tract source / destination lobes, deduplicated
    /// <summary>
    /// Count of merged tracts in use; the _fa, _fb and _fd arrays may be longer.
    /// </summary>
    private int _nf;
    private int[] _fd;               // dendrite total per tract
    /// <summary>
    /// Action names pre-formatted for the HUD, built once from Norvanor.ACTIONS.
    /// </summary>
    private string[] _actUp;

    /// <summary>
    /// Cache key for the HUD text; _hudL is rebuilt only when mode, cell count or lobe count differ
    /// from these values.
    /// </summary>
    private int _hudMode = -1, _hudN = -1, _hudLobes = -1; private string _hudL = "";

    /// <summary>
    /// Right-hand HUD text, set by every Draw that has a brain to show.
    /// </summary>
    public string HudR = "";
    /// <summary>
    /// Lobe counts per origin, recounted by each Rebuild and shown by LegendText and Summary.
    /// </summary>
    public int FounderLobes;
    public int NewLobes;
    public int CopiedLobes;
    /// <summary>
    /// Cells above the firing threshold in the last LobeProj.
    /// </summary>
    public int Fires;
    /// <summary>
    /// Counts every Draw call, including those that return early with nothing to show.
    /// </summary>
    public long Frames;
    /// <summary>
    /// Set by Select, SetMode and Rebuild and cleared by BuildReadout, so its state tells whether
    /// the readout strings are behind.
    /// </summary>
    public bool ReadoutDirty = true;
    /// <summary>
    /// Readout strings filled by BuildReadout: RHead is the title, RText the body, RSum the summary
    /// line.
    /// </summary>
    public string RHead = "", RText = "", RSum = "";
    public int ReadSerial; // bumps once per readout rebuild
    /// <summary>
    /// Label output: the first LblN entries of the parallel Lbl arrays give lobe index, position,
    /// alpha (LblA) and lightness (LblL), and LblSize is the text size.
    /// </summary>
    public int LblN;
    public float LblSize;
    public int[] LblIx = new int[0];
    public float[] LblX = new float[0];
    public float[] LblY = new float[0];
    public float[] LblA = new float[0];
    public float[] LblL = new float[0];
    /// <summary>
    /// Hue for the readout panel, chosen in BuildReadout.
    /// </summary>
    public int RHue = 190;

    /// <summary>
    /// Only copies get the Genes-mode label, which can carry the GEN suffix.
    /// </summary>
    public string LblText(int ix) { return Mode == M_GENES && _origin[ix] == 2 ? _lblG[ix] : _lblN[ix]; }
    public int LblHue(int ix) { return Mathf.RoundToInt(HueOf(ix)); }
    public bool LblSel(int ix) { return ix == Sel; }
    /// <summary>
    /// Falls back to 190 before the first rebuild or for a bad index; calling EnsureHue here picks
    /// up a mode change made since the last Draw.
    /// </summary>
    public float HueOf(int ix) { if (_hueNow == null || ix < 0 || ix >= _L) { return 190; } EnsureHue(); return _hueNow[ix]; }
    /// <summary>
    /// Origin 1 is new, 0 is founder, and any other value is reported as copied.
    /// </summary>
    public string LegendText(int origin) { return origin == 1 ? "new " + NewLobes.ToString() : origin == 0 ? "founder " + FounderLobes.ToString() : "copied " + CopiedLobes.ToString(); }
    public static int OriginHue(int origin) { return ORIGIN_HUE[origin < 0 ? 0 : origin > 2 ? 2 : origin]; }
    /// <summary>
    /// True only when the cached layout was built from this sim's current Brain object.
    /// </summary>
    public bool IsFor(Sim sim) { return _brain != null && sim != null && _brain == sim.Brain && _map != null; }

    /// <summary>
    /// A null kind is looked up as an empty string; lobes whose kind has no table entry get −1.
    /// </summary>
    private static int KindOf(string id) { return MindGenome.KindIndex(id ?? ""); }

    /// <summary>
    /// Grows the per-lobe arrays only when L exceeds their length, with room for at least 24 lobes.
    /// Growing discards old contents, and Rebuild refills every index below L right after. The
    /// public label arrays are replaced too, so references a caller kept from before point at the
    /// old arrays.
    /// </summary>
    private void Alloc(int L)
    {
        if (_cx != null && _cx.Length >= L) { return; }
        int cap = Math.Max(24, L);
        _cx = new float[cap]; _cy = new float[cap]; _cz = new float[cap]; _rad = new float[cap]; _cellK = new float[cap];
        _hue = new float[cap]; _hueNow = new float[cap]; _actSum = new float[cap]; _fires = new int[cap];
        _kind = new int[cap]; _origin = new int[cap]; _role = new int[cap]; _inst = new int[cap]; _parentIx = new int[cap]; _size = new int[cap]; _nCell = new int[cap];
        _name = new string[cap]; _lblN = new string[cap]; _lblG = new string[cap];
        _lp = new LP[cap]; _lpOrder = new int[cap]; _lpD = new float[cap];
        LblIx = new int[cap]; LblX = new float[cap]; LblY = new float[cap]; LblA = new float[cap]; LblL = new float[cap];
    }

    /// <summary>
    /// Shortest angular distance on the colour wheel, in 0..180. Example: 350 and 10 give 340,
    /// which folds to 20.
    /// </summary>
    private static float HueDist(float a, float b) { float d = Mathf.Abs(a - b) % 360f; return d > 180f ? 360f - d : d; }

    /// <summary>
    /// Recomputes everything tied to the map and brain: per-lobe attributes and counts, parent
    /// links, hues, cloud radii, labels, neuron positions and merged tracts, then restores the
    /// selection.
    /// </summary>
    private void Rebuild(Sim sim, BrainMap map)
    {
        Brain b = sim.Brain;
        // Falls back to the length of the sim's activity array when the brain reports no neuron
        // count.
        int n = b.NeuronCount > 0 ? b.NeuronCount : sim.Neurons.Length, L = map.Lobes.Length;
        // The selected lobe is carried through a rebuild by its instance id.
        int bornHome = -1;
        // Old lobe count; a selection is kept by index only when this matches the new count.
        int keep = _L;
        // The selected lobe's instance id is read from the old arrays before they are overwritten,
        // and only when a map was already loaded.
        if (_map != null && Sel >= 0 && Sel < _L) { bornHome = _inst[Sel]; }
        int keepSel = Sel;
        _map = map; _brain = b; _N = n; _L = L;
        Alloc(L);
        FounderLobes = 0; NewLobes = 0; CopiedLobes = 0;
        for (int i = 0; i < L; i++)
        {
            LobeEntry lo = map.Lobes[i];
            _kind[i] = KindOf(lo.Kind);
            // Origin is clamped to 0..2 so it can index ORIGIN_HUE and ORIGIN_NAME.
            _origin[i] = lo.Origin < 0 ? 0 : lo.Origin > 2 ? 2 : lo.Origin;
            _role[i] = lo.Role; _inst[i] = lo.Inst; _size[i] = lo.Size > 0 ? lo.Size : Math.Max(1, lo.W * lo.H);
            _cx[i] = Mathf.Clamp(lo.X, -1.2f, 1.2f); _cy[i] = Mathf.Clamp(lo.Y, -1.2f, 1.2f); _cz[i] = Mathf.Clamp(lo.Z, -1.2f, 1.2f);
            if (_origin[i] == 0) { FounderLobes++; } else if (_origin[i] == 1) { NewLobes++; } else { CopiedLobes++; }
            _parentIx[i] = -1; _nCell[i] = 0;
        }
        // Resolves each lobe's Parent instance id to an array index by linear search; a Parent of
        // 0 or less, or one no other lobe carries, leaves −1.
        for (int i = 0; i < L; i++)
        {
            LobeEntry lo = map.Lobes[i];
            if (lo.Parent <= 0) { continue; }
            for (int j = 0; j < L; j++)
            {
                if (j != i && map.Lobes[j].Inst == lo.Parent) { _parentIx[i] = j; break; }
            }
        }
        // Unknown kinds get 28 + (i·37 mod 60), a hue in 28..87; lobe 2 gets 28 + 14 = 42.
        for (int i = 0; i < L; i++) { _hue[i] = _kind[i] >= 0 ? KIND_HUE[_kind[i]] : (28 + i * 37 % 60); }
        // A copy shifts its hue away from its neighbours so it stays distinct.
        for (int i = 0; i < L; i++)
        {
            // Only copies of a known kind are shifted; copies of an unknown kind keep their
            // fallback hue.
            if (_origin[i] != 2 || _kind[i] < 0) { continue; }
            float ph = _hue[i]; float pb = ph; float bs = -1f;
            // Candidate shifts in degrees, tried in this order; on an equal score the earlier
            // candidate wins.
            int[] ds = { 26, -26, 40, -40, 54, -54, 70, -70 };
            for (int k = 0; k < ds.Length; k++)
            {
                float ch = (ph + ds[k] + 360f) % 360f; float rc = 360f;
                for (int h = 0; h < L; h++)
                {
                    // Later copies are skipped because their hues have not been shifted yet;
                    // earlier copies are compared at their already shifted hue.
                    if (h == i || (_origin[h] == 2 && h > i)) { continue; }
                    float rc2 = HueDist(ch, _hue[h]); if (rc2 < rc) { rc = rc2; }
                }
                // Score is the distance to the nearest other hue minus 0.12 per degree of shift,
                // so a small shift wins unless a larger one clears more room. Example: +26 with
                // the nearest hue 10° away scores 6.88, while +54 with the nearest 14° away scores
                // 7.52 and wins. If no candidate scores above −1 the copy keeps its base hue.
                float sc = rc - Mathf.Abs(ds[k]) * SPIN_RATE;
                if (sc > bs) { bs = sc; pb = ch; }
            }
            _hue[i] = pb;
        }
        // Invalidates the cached per-mode tints because _hue has changed.
        _hueMode = -1;
        for (int i = 0; i < L; i++)
        {
            // Size cap on the cloud radius, 0.14 + 0.11·√(size/64); a 64-cell lobe may reach 0.25.
            float cap = 0.14f + 0.11f * Mathf.Sqrt(_size[i] / 64f);
            // Starts far above any possible spacing, so a lone lobe gets its full cap.
            float near = 9f;
            for (int j = 0; j < L; j++)
            {
                if (j == i) { continue; }
                float dx = _cx[i] - _cx[j], dy = _cy[i] - _cy[j], dz = _cz[i] - _cz[j];
                float d = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                if (d < near) { near = d; }
            }
            // The radius is three quarters of the gap to the nearest other centre, at least 0.12
            // and at most the cap. Example: 64 cells with the nearest centre 0.2 away gives
            // min(0.25, max(0.12, 0.15)) = 0.15.
            _rad[i] = Mathf.Min(cap, Mathf.Max(0.12f, near * 0.75f));
            // Shrinks the dots of a lobe that packs many cells into a small radius, kept within
            // 0.5..1; for the 64-cell, 0.15-radius example √(0.0225/64/0.0007) ≈ 0.71.
            _cellK[i] = Mathf.Clamp(Mathf.Sqrt(_rad[i] * _rad[i] / Mathf.Max(1, _size[i]) / 0.0007f), 0.5f, 1f);
        }
        for (int i = 0; i < L; i++)
        {
            LobeEntry lo = map.Lobes[i];
            // An empty or null kind is labelled "lobe".
            string kind = string.IsNullOrEmpty(lo.Kind) ? "lobe" : lo.Kind;
            _name[i] = kind;
            if (_origin[i] == 2)
            {
                _lblN[i] = kind + " copy";
                _lblG[i] = kind + " copy" + (lo.BornGen > 0 ? " - GEN " + lo.BornGen.ToString() : "");
            }
            else { _lblN[i] = kind; _lblG[i] = kind; }
        }
        // Per-neuron arrays are reallocated on every rebuild at exactly n entries.
        _x = new float[n]; _y = new float[n]; _z = new float[n];
        _lobe = new int[n]; _sx = new float[n]; _sy = new float[n]; _d = new float[n]; _dk = new float[n]; _order = new int[n];
        uint rs = 0x01234567u; // fixed seed: the layout is stable unless the genome changes
        // Reseeding on each rebuild makes the same lobe assignment produce the same positions
        // every time.
        for (int i = 0; i < n; i++)
        {
            // A missing or out-of-range lobe assignment puts the neuron in lobe 0.
            int l = b.NeuronLobe != null && i < b.NeuronLobe.Length ? b.NeuronLobe[i] : 0;
            if (l < 0 || l >= L) { l = 0; }
            _nCell[l]++;
            // a uniform point inside the lobe's sphere
            double rr = _rad[l];
            // Each draw is one linear congruential step on the 32-bit state, divided by 2^32 to
            // give a value in [0, 1).
            rs = rs * 1664525u + 1013904223u; double ang1 = (rs / 4294967296.0) * Math.PI * 2;
            // Taking acos(2u − 1) instead of a uniform polar angle spreads points evenly over the
            // sphere rather than bunching them at the poles.
            rs = rs * 1664525u + 1013904223u; double ang2 = Math.Acos(2.0 * (rs / 4294967296.0) - 1.0);
            // The cube root of u makes points uniform through the volume; plain u would crowd them
            // toward the centre.
            rs = rs * 1664525u + 1013904223u; double rad = rr * Math.Pow(rs / 4294967296.0, 1.0 / 3.0);
            _x[i] = (float)(_cx[l] + rad * Math.Sin(ang2) * Math.Cos(ang1));
            _y[i] = (float)(_cy[l] + rad * Math.Cos(ang2));
            _z[i] = (float)(_cz[l] + rad * Math.Sin(ang2) * Math.Sin(ang1));
            _lobe[i] = l;
        }

        // tracts, merged per source/destination pair
        int ntr = map.Tracts != null ? map.Tracts.Length : 0;
        // Merged tract arrays only grow, with room for at least 32; the raw tract count bounds how
        // many merged entries can appear.
        if (_fa == null || _fa.Length < ntr) { int cap2 = Math.Max(32, ntr); _fa = new int[cap2]; _fb = new int[cap2]; _fd = new int[cap2]; }
        _nf = 0;
        for (int k = 0; k < ntr; k++)
        {
            TractEntry e = map.Tracts[k];
            // Tracts with an out-of-range end, or joining a lobe to itself, are dropped.
            if (e.Src < 0 || e.Dst < 0 || e.Src >= L || e.Dst >= L || e.Src == e.Dst) { continue; }
            int ww = -1;
            // Direction matters here: A→B and B→A stay separate entries.
            for (int h = 0; h < _nf; h++) { if (_fa[h] == e.Src && _fb[h] == e.Dst) { ww = h; break; } }
            if (ww < 0) { ww = _nf++; _fa[ww] = e.Src; _fb[ww] = e.Dst; _fd[ww] = 0; }
            // Each source tract adds at least 1, so a zero-dendrite tract still counts toward the
            // pathway's weight.
            _fd[ww] += Math.Max(1, e.Dendrites);
        }
        // Example: "16 lobes (13 founder, 2 new, 1 copied) - 400 cells"; the new and copied parts
        // are left out when zero.
        Summary = L.ToString() + " lobes (" + FounderLobes.ToString() + " founder" + (NewLobes > 0 ? ", " + NewLobes.ToString() + " new" : "") + (CopiedLobes > 0 ? ", " + CopiedLobes.ToString() + " copied" : "") + ") - " + n.ToString() + " cells";
        if (_actUp == null)
        {
            _actUp = new string[Norvanor.ACTIONS.Length];
            for (int i = 0; i < _actUp.Length; i++) { _actUp[i] = "> " + Norvanor.ACTIONS[i].ToUpperInvariant(); }
        }
        // Forces the HUD line to be rebuilt on the next Draw.
        _hudMode = -1;
        Sel = -1;
        if (keepSel >= 0)
        {
            // A positive instance id is matched wherever that lobe now sits in the array.
            for (int i = 0; i < L; i++) { if (bornHome > 0 && _inst[i] == bornHome) { Sel = i; break; } }
            // Without an instance id the old index is reused only if it is still in range and the
            // lobe count has not changed.
            if (Sel < 0 && bornHome <= 0 && keepSel < L && keep == L) { Sel = keepSel; }
        }
        ReadoutDirty = true;
    }

    // Genes mode tints each lobe by its origin; every other mode by its own hue.
    private void EnsureHue()
    {
        // Recomputes only when Mode differs from the mode last used.
        if (_hueMode == Mode) { return; }
        _hueMode = Mode;
        for (int i = 0; i < _L; i++) { _hueNow[i] = Mode == M_GENES ? ORIGIN_HUE[_origin[i]] : _hue[i]; }
    }

    /// <summary>
    /// Paints one frame at canvas height ch, with T as the animation clock and low cutting the
    /// synapse line budget; it also updates Fires, the label arrays and the HUD strings.
    /// </summary>
    public void Draw(Canvas2D c, Sim sim, BrainMap map, float ch, float T, bool low) {
        _cw = W; _ch = ch; float CH = ch;
        // A quiet holographic field behind it, so the brain floats in light
        // rather than on a flat fill.
        c.RadialFillEllipse(W * 0.5f, CH * 0.46f, W * 1.2f, CH * 1f, Canvas2D.Rgba(10, 31, 58, 1), Canvas2D.Rgba(12, 32, 56, 1));
        // Cleared first so an early return leaves no stale labels.
        LblN = 0;
        Brain b = sim != null ? sim.Brain : null;
        if (b == null || sim.Neurons == null || map == null || map.Lobes == null || map.Lobes.Length == 0) { Frames++; return; }
        int n = b.NeuronCount > 0 ? b.NeuronCount : sim.Neurons.Length;
        // Rebuilds when the map or brain is a different object or the neuron count changed; edits
        // inside the same map object do not trigger it.
        if (_map != map || _N != n || _brain != b) { Rebuild(sim, map); }
        EnsureHue();
        Frames++;
        int N = _N, L = _L;
        float[] neu = sim.Neurons;
        int mode = Mode, sel = Sel;
        // One yaw and tilt per frame so cells, lobe centres and grid all share the same rotation.
        float yaw = YawNow(T), tilt = Tilt, sc = Zoom;
        float cyw = Mathf.Cos(yaw), syw = Mathf.Sin(yaw), ct = Mathf.Cos(tilt), stt = Mathf.Sin(tilt);
        // Pixels per brain unit: at the 560 × 430 proportion and Zoom 1 both limits give 560, so
        // scaleX is 173.6 and scaleY 133.3, matching the window's proportion.
        float scaleX = Mathf.Min(W, CH * ASPECT) * 0.31f * sc, scaleY = scaleX / ASPECT;
        float cx0 = W * 0.5f + PanX, cyy = CH * 0.53f + PanY;

        c.RadialFill(cx0, cyy, W * 0.42f, Canvas2D.Rgba(40, 120, 190, 0.10f), Canvas2D.Rgba(40, 120, 190, 0f));
        c.StrokeEllipse(cx0, cyy, Mathf.Abs(scaleX * 1.15f), Mathf.Abs(scaleY * 1.15f * ct), Canvas2D.Hsla(195, 80, 60, 0.10f), 1f);
        // Project every cell: rotate about Y, then tilt.
        for (int i = 0; i < N; i++)
        {
            // Rotation about the vertical axis by yaw, then tilt about the horizontal axis; screen
            // y is subtracted because canvas y grows downward.
            float x = _x[i] * cyw + _z[i] * syw, zz = -_x[i] * syw + _z[i] * cyw, y2 = _y[i] * ct - zz * stt;
            _sx[i] = cx0 + x * scaleX; _sy[i] = cyy - y2 * scaleY; _d[i] = zz; _dk[i] = zz; _order[i] = i;
        }
        Array.Sort(_dk, _order, 0, N); // paint far cells first
        // Must run before Grid, Shells, Kin, Tracts and the label pass, which all read _lp and
        // _lpOrder for this frame.
        LobeProj(neu, cyw, syw, ct, stt, scaleX, scaleY, cx0, cyy);
        Grid(c, cx0, cyy, scaleX, scaleY, ct, T, CH);
        // Signals mode hides the shells; kinship arcs appear only in Genes and Structure modes.
        if (mode != M_SIGNALS) { Shells(c, mode, sel); }
        if (mode == M_GENES || mode == M_STRUCTURE) { Kin(c, mode, sel); }
        Tracts(c, T, mode, sel);
        // Additive blending for synapses and cells, so overlapping glows brighten instead of
        // covering each other.
        c.SetBlend(Canvas2D.Blend.Lighter);
        // the strongest incoming synapse of each active cell
        int rb = 0;
        // Line budget per frame: 110, or 330 in Signals mode, cut to 45% when low is set; dimmed
        // lines count against it too.
        float max = (mode == M_SIGNALS ? 330 : 110) * (low ? 0.45f : 1f);
        // Minimum activity, as a fraction of 255, for a cell to get a line; Signals mode halves
        // the bar.
        float fl = mode == M_SIGNALS ? 0.07f : 0.14f;
        // Structure mode fades the synapse lines so the anatomy stays in front.
        float sg = mode == M_STRUCTURE ? 0.35f : 1f;
        int[][] inc = b.Incoming; int[] dsr = b.DSrc; float[] den = sim.Dendrites; byte[] los = sim.Loose; byte[] prn = sim.Pruned;
        for (int i = 0; i < N && rb < max; i++)
        {
            float a = (i < neu.Length ? neu[i] : 0f) / 255f;
            if (a < fl) { continue; }
            // Incoming holds synapse indices per target cell, and DSrc maps each synapse to its
            // source neuron.
            int[] inag = inc != null && i < inc.Length ? inc[i] : null;
            if (inag == null || inag.Length == 0) { continue; }
            int f = -1, f2 = -1;
            int li = _lobe[i];
            float bw = 0, be = 0;
            for (int k = 0; k < inag.Length; k++)
            {
                int s = inag[k];
                // Loose or pruned synapses are never drawn.
                if (los != null && s < los.Length && los[s] != 0) { continue; }
                if (prn != null && s < prn.Length && prn[s] != 0) { continue; }
                int j = dsr[s];
                // Strength here is the source cell's activity times the dendrite value; entries
                // past the arrays count as 0.
                float e = (j < neu.Length ? neu[j] : 0f) * (s < den.Length ? den[s] : 0f);
                if (e > bw) { bw = e; f = j; }
                // Separately tracks the strongest synapse coming from a cell in a different lobe.
                if (e > be && j < N && _lobe[j] != li) { be = e; f2 = j; }
            }
            // Example: a same-lobe best of 40 and a cross-lobe best of 15 picks the cross-lobe
            // one, since 15 exceeds 14.
            if (f2 >= 0 && be > 0.35f * bw) { f = f2; bw = be; } // prefer a strong enough cross-lobe synapse
            if (f < 0 || bw <= 0 || f >= N) { continue; }
            // A strength of 45 or more draws at full weight.
            float g = Mathf.Clamp01(bw / 45f);
            float hue = _hueNow[_lobe[i]];
            float ax = _sx[f], ay = _sy[f], bx = _sx[i], by = _sy[i];
            // With a lobe selected, lines with neither end in it are drawn faint and thin.
            if (sel >= 0 && _lobe[i] != sel && _lobe[f] != sel)
            {
                c.Line(ax, ay, bx, by, Canvas2D.Hsla(hue, 40, 50, 0.025f), 0.6f, false);
                rb++;
                continue;
            }
            c.Line(ax, ay, bx, by, Canvas2D.Hsla(hue, 92, 62, (0.16f + g * 0.62f) * 0.5f * sg), 0.8f + g * 1.7f, false);
            if (g > 0.55f) { c.Line(ax, ay, bx, by, Canvas2D.Hsla(hue, 100, 84, 0.26f * g * HOLO_GLOW * 0.7f), 0.55f, false); }
            // The dot travels from source to target once per 1.25 time units, each cell offset by
            // 0.13 of a cycle so the dots do not move in lockstep.
            float ph = (T * 0.80f + i * 0.13f) % 1f;
            c.FillCircle(Mathf.Lerp(ax, bx, ph), Mathf.Lerp(ay, by, ph), 1.2f + g * 1.8f, Canvas2D.Hsla(hue, 100, 86, (0.4f + g * 0.5f) * 0.5f));
            rb++;
        }
        // cells past the base count were grown by this creature
        int sp = b.BaseNeuronCount > 0 ? b.BaseNeuronCount : N;
        // Signals and Structure modes fade the cells behind the synapses and shells.
        float sAlpha = mode == M_SIGNALS ? 0.55f : mode == M_STRUCTURE ? 0.3f : 1f;
        for (int k = 0; k < N; k++)
        {
            int i = _order[k];
            float a = (i < neu.Length ? neu[i] : 0f) / 255f;
            if (a > 1f) { a = 1f; } if (a < 0f) { a = 0f; }
            // Depth mapped from about −1..1 onto 0..1; larger values were sorted to paint last and
            // get bigger, brighter dots.
            float d2 = (_d[i] + 1f) / 2f;
            int li = _lobe[i];
            // When the brain reports no base count, sp equals N and no cell counts as grown.
            bool gr = i >= sp;
            float hue = _hueNow[li];
            float sat = 92, vl = sAlpha;
            // Growth mode overrides the lobe tint: strong gold for grown cells, muted blue for
            // cells present from birth.
            if (mode == M_GROWTH) { hue = gr ? 46 : 205; sat = gr ? 96 : 40; vl = gr ? 1.35f : 0.42f; }
            else if (mode == M_GENES) { vl = _origin[li] == 0 ? 0.8f : 1.25f; }
            // Selection lifts the chosen lobe by half and greys every other lobe to about a third
            // of its strength.
            if (sel >= 0) { if (li == sel) { vl *= 1.5f; } else { sat = 18; vl *= 0.34f; } }
            // Radius grows with depth and activity, and grown cells in Growth mode are 35% larger.
            // Example: an idle cell at mid depth with factor 1 gets (1 + 0.75)·0.7 = 1.225 px.
            float rr = (1f + d2 * 1.5f) * (0.7f + a * 1.8f) * ((mode == M_GROWTH && gr) ? 1.35f : 1f) * _cellK[li];
            // For that idle cell in Activity mode, alpha is 0.16·0.775 = 0.124; cells below 0.012
            // are skipped.
            float al = (0.16f + a * 0.82f) * (0.55f + d2 * 0.45f) * vl * (0.45f + 0.55f * _cellK[li]);
            if (al < 0.012f) { continue; }
            c.FillCircle(_sx[i], _sy[i], rr, Canvas2D.Hsla(hue, sat, 60 + a * 26, Mathf.Min(1, al)));
            // Strongly active cells in a lobe that is not dimmed get a bright core.
            if (a > 0.55f && vl > 0.5f) { c.FillCircle(_sx[i], _sy[i], rr * 0.5f, Canvas2D.Hsla(hue, 95, 92, Mathf.Min(1, a * 0.7f * vl))); }
        }
        c.SetBlend(Canvas2D.Blend.Over);
        // Label size tracks canvas height and the square root of zoom; at height 430 and Zoom 1 it
        // is round(12.04) = 12.
        LblSize = Mathf.Round(ch * 0.028f * Mathf.Clamp(Mathf.Sqrt(Zoom), 0.85f, 1.6f));
        // Labels are emitted in the lobes' back-to-front order, so drawing them in array order
        // puts nearer labels on top.
        for (int i = 0; i < _nlp; i++)
        {
            int li = _lpOrder[i]; LP p = _lp[li];
            float hue = _hueNow[li]; bool picked = sel == li;
            // Label alpha is 1 for the selection, 0.30 for others while something is selected, and
            // otherwise 0.34 rising with lobe activity.
            float glow = sel == li ? 1f : sel >= 0 ? 0.30f : 0.34f + p.Act * 0.62f;
            if (picked)
            {
                // corner brackets around the picked lobe
                Color q = Canvas2D.Hsla(hue, 95, 72, 0.9f); float s = Mathf.Max(16, p.R * 1.25f), ax = p.X - s, rm = s * 0.34f;
                // The brackets form a square of half-size at least 16 px, each corner arm 34% of
                // that half-size.
                c.Line(ax, p.Y - s + rm, ax, p.Y - s, q, 1.2f, true);
                c.Line(ax, p.Y - s, ax + rm, p.Y - s, q, 1.2f, true);
                c.Line(ax + 2f * s - rm, p.Y - s, ax + 2f * s, p.Y - s, q, 1.2f, true);        // top-right
                c.Line(ax + 2f * s, p.Y - s, ax + 2f * s, p.Y - s + rm, q, 1.2f, true);
                c.Line(ax + 2f * s, p.Y + s - rm, ax + 2f * s, p.Y + s, q, 1.2f, true);        // bottom-right
                c.Line(ax + 2f * s, p.Y + s, ax + 2f * s - rm, p.Y + s, q, 1.2f, true);
                c.Line(ax + rm, p.Y + s, ax, p.Y + s, q, 1.2f, true);                          // bottom-left
                c.Line(ax, p.Y + s, ax, p.Y + s - rm, q, 1.2f, true);
            }
            // Label: above the lobe, or below it for a copy.
            float tx = p.X, ty = _origin[li] == 2 ? p.Y + p.R * 0.62f + LblSize * 0.9f : p.Y - scaleY * 0.06f;
            LblIx[LblN] = li; LblX[LblN] = tx; LblY[LblN] = ty;
            LblA[LblN] = glow; LblL[LblN] = 64f + p.Act * 26f;
            LblN++;
        }
        Hud(c, W, CH);
        // The HUD string is rebuilt only when its inputs change, avoiding a new string every
        // frame.
        if (mode != _hudMode || N != _hudN || L != _hudLobes)
        {
            _hudMode = mode; _hudN = N; _hudLobes = L;
            _hudL = MODES[mode].ToUpperInvariant() + " - " + N.ToString() + " CELLS - " + L.ToString() + " LOBES";
        }
        // An out-of-range last action falls back to the first action name.
        HudR = !sim.Alive ? "SIGNAL LOST" : (sim.LastAction >= 0 && sim.LastAction < _actUp.Length) ? _actUp[sim.LastAction] : _actUp[0];
    }

    /// <summary>
    /// Sums activity and counts firing cells per lobe, then projects each lobe centre with the same
    /// rotation as the cells and sorts lobes by depth.
    /// </summary>
    private void LobeProj(float[] n, float cyw, float syw, float ct, float stt, float scaleX, float scaleY, float cx0, float cyy)
    {
        int L = _L, N = _N;
        for (int i = 0; i < L; i++) { _actSum[i] = 0; _fires[i] = 0; }
        int fires = 0;
        for (int i = 0; i < N; i++)
        {
            // Activity is clamped to 0..255 before summing; a cell above 12 counts as firing.
            float a = i < n.Length ? n[i] : 0f; if (a < 0f) { a = 0f; } else if (a > 255f) { a = 255f; }
            int l = _lobe[i];
            _actSum[l] += a;
            if (a > 12f) { _fires[l]++; fires++; }
        }
        Fires = fires;
        _nlp = L;
        for (int i = 0; i < L; i++)
        {
            float px = _cx[i] * cyw + _cz[i] * syw;
            float dz = -_cx[i] * syw + _cz[i] * cyw;
            float py = _cy[i] * ct - dz * stt;
            // Act is mean activity per cell divided by 90, clamped to 0..1; a 64-cell lobe summing
            // 2880 reads 0.5.
            float act = Mathf.Clamp01(_actSum[i] / (Math.Max(1, _size[i]) * 90f));
            // Screen radius is 1.25 times the cloud radius, so the shell encloses its cells.
            _lp[i] = new LP { X = cx0 + px * scaleX, Y = cyy - py * scaleY, D = dz, R = _rad[i] * 1.25f * Mathf.Abs(scaleX), Act = act, Fires = _fires[i] };
            _lpD[i] = dz; _lpOrder[i] = i;
        }
        Array.Sort(_lpD, _lpOrder, 0, L); // paint far shells first, as the cells do
    }

    /// <summary>
    /// Draws each lobe's translucent disc and ring in depth order, at full strength in Structure
    /// mode and half strength otherwise.
    /// </summary>
    private void Shells(Canvas2D c, int mode, int sel)
    {
        float k = mode == M_STRUCTURE ? 1f : 0.5f;
        for (int t = 0; t < _nlp; t++)
        {
            int i = _lpOrder[t]; LP p = _lp[i];
            bool picked = sel == i; float hue = _hueNow[i];
            float depth = (p.D + 1f) / 2f;
            float fill = (0.03f + p.Act * 0.075f) * k * (0.45f + depth * 0.55f);
            // With a selection, the chosen shell gets at least 0.13 fill and the others drop to
            // 30%.
            if (sel >= 0) { fill = picked ? Mathf.Max(fill, 0.13f) : fill * 0.3f; }
            c.FillCircle(p.X, p.Y, p.R, Canvas2D.Hsla(hue, 80, 58, fill));
            Color ring = Canvas2D.Hsla(hue, 85, 66, (0.10f + p.Act * 0.30f) * k * (sel >= 0 && !picked ? 0.3f : 1f));
            int role = _role[i];
            // The picked lobe gets a 1.6 px ring; otherwise input lobes (role 0) pass 3 and 5 as
            // the last two stroke arguments where other lobes pass 0 and 0.
            if (picked) { c.StrokeCircle(p.X, p.Y, p.R, ring, 1.6f, 0f, 0f); }
            else if (role == 0) { c.StrokeCircle(p.X, p.Y, p.R, ring, 1f, 3f, 5f); }
            else { c.StrokeCircle(p.X, p.Y, p.R, ring, 1f, 0f, 0f); }
            // Output lobes add a ring at 1.10 R and copies another at 1.14 R, so one lobe can show
            // up to three rings.
            if (role == 2) { c.StrokeCircle(p.X, p.Y, p.R * 1.10f, ring, 0.8f, 0f, 0f); }
            if (_origin[i] == 2) { float alpha = (0.16f + p.Act * 0.20f) * (sel >= 0 && !picked ? 0.3f : 1f); c.StrokeCircle(p.X, p.Y, p.R * 1.14f, Canvas2D.Hsla(hue, 90, 72, alpha), 0.9f, 2f, 3f); }
        }
    }

    // An arc from each copy back to the lobe it was copied from.
    private void Kin(Canvas2D c, int mode, int sel)
    {
        c.SetBlend(Canvas2D.Blend.Lighter);
        for (int i = 0; i < _L; i++)
        {
            int ps = _parentIx[i];
            // Copies whose parent was not resolved are skipped; both ends come from this frame's
            // LobeProj.
            if (_origin[i] != 2 || ps < 0) { continue; }
            LP a = _lp[ps], bq = _lp[i];
            float dim = sel >= 0 && sel != i && sel != ps ? 0.3f : 1f;
            float k = mode == M_GENES ? 1f : 0.55f;
            float ex = (a.X + bq.X) / 2f, ey = (a.Y + bq.Y) / 2f;
            // The normal's length equals the segment length and sizes the bulge; the floor of 1
            // avoids dividing by zero when both lobes project to the same point.
            float nx = -(bq.Y - a.Y), ny = bq.X - a.X, nl = Mathf.Max(1, Mathf.Sqrt(nx * nx + ny * ny));
            nx /= nl; ny /= nl;
            // Bulge is 18% of the distance plus 6 px, capped at 22; lobes 50 px apart bow out by
            // 15 px.
            float bulge = Mathf.Min(22f, nl * 0.18f + 6f);
            float hue = _hueNow[i];
            c.Quad(a.X, a.Y, ex + nx * bulge, ey + ny * bulge, bq.X, bq.Y, Canvas2D.Hsla(hue, 95, 72, 0.42f * k * dim), 1.3f);
            c.FillCircle(bq.X, bq.Y, 2.6f, Canvas2D.Hsla(hue, 100, 84, 0.7f * k * dim));
        }
        c.SetBlend(Canvas2D.Blend.Over);
    }

    /// <summary>
    /// Draws each merged pathway as three quadratic strands from source to destination lobe, adding
    /// an arrowhead and a travelling dot when their conditions hold.
    /// </summary>
    private void Tracts(Canvas2D c, float T, int mode, int sel)
    {
        c.SetBlend(Canvas2D.Blend.Lighter);
        for (int i = 0; i < _nf; i++)
        {
            int fr = _fa[i], to = _fb[i];
            LP a = _lp[fr], b = _lp[to];
            // Brightness follows the source lobe's activity, floored at 0.03 so idle pathways stay
            // faintly visible.
            float act = Mathf.Max(a.Act, 0.03f);
            float dim = sel >= 0 && fr != sel && to != sel ? 0.22f : 1f;
            float k = mode == M_STRUCTURE ? 1.6f : mode == M_SIGNALS ? 0.5f : 1f;
            float aa = k * dim;
            float hue = _hueNow[fr];
            // Stroke weight rises with log10 of the dendrite total: 1 dendrite gives 0.7, 100
            // gives 1.2, and about 4000 or more reaches the 1.6 ceiling.
            float wgt = 0.7f + 0.9f * Mathf.Clamp01(Mathf.Log10(Mathf.Max(1, _fd[i])) / 3.6f);
            float mx = (a.X + b.X) / 2f, my = (a.Y + b.Y) / 2f;
            float nx = -(b.Y - a.Y), ny = b.X - a.X, nl = Mathf.Max(1, Mathf.Sqrt(nx * nx + ny * ny));
            nx /= nl; ny /= nl;
            for (int w = -1; w <= 1; w++)
            {
                // w of −1, 0 and 1 bows the outer strands to either side; the middle strand has
                // zero bulge and is straight.
                float bulge = w * Mathf.Min(26f, nl * 0.05f + 8f);
                c.Quad(a.X, a.Y, mx + nx * bulge, my + ny * bulge, b.X, b.Y, Canvas2D.Hsla(hue, 90, 66, (0.035f + act * 0.16f) * aa), (w == 0 ? 1.6f : 0.9f) * (0.6f + act) * wgt);
            }
            // an arrowhead showing which way the signal travels
            if (mode == M_STRUCTURE || (sel >= 0 && dim == 1f))
            {
                // The arrowhead sits 64% along the middle strand, which is straight because its
                // control point is the midpoint; the Bézier derivative gives the direction of
                // travel.
                const float u = 0.64f; float og = 1f - u;
                float cxp = og * og * a.X + 2f * og * u * mx + u * u * b.X, cyp = og * og * a.Y + 2f * og * u * my + u * u * b.Y;
                float dx = 2f * og * (mx - a.X) + 2f * u * (b.X - mx), dy = 2f * og * (my - a.Y) + 2f * u * (b.Y - my);
                float dl = Mathf.Max(0.001f, Mathf.Sqrt(dx * dx + dy * dy));
                dx /= dl; dy /= dl;
                // Each arm reaches 5.5 px back along that direction and 0.6 of that sideways.
                float arm = 5.5f; Color acol = Canvas2D.Hsla(hue, 95, 78, 0.5f * dim);
                c.Line(cxp, cyp, cxp - dx * arm + dy * arm * 0.6f, cyp - dy * arm - dx * arm * 0.6f, acol, 1.1f, false);
                c.Line(cxp, cyp, cxp - dx * arm - dy * arm * 0.6f, cyp - dy * arm + dx * arm * 0.6f, acol, 1.1f, false);
            }
            // The dot runs only when the source lobe is above 10% activity, moving faster as
            // activity rises.
            if (act > 0.1f)
            {
                float ph = (T * (0.35f + act * 1.1f) + i * 0.27f) % 1f, og2 = 1f - ph;
                float xp2 = og2 * og2 * a.X + 2f * og2 * ph * mx + ph * ph * b.X, yp2 = og2 * og2 * a.Y + 2f * og2 * ph * my + ph * ph * b.Y;
                c.FillCircle(xp2, yp2, 1.4f + act * 2.6f, Canvas2D.Hsla(hue, 100, 84, act * 0.85f * dim));
            }
        }
        c.SetBlend(Canvas2D.Blend.Over);
    }

    /// <summary>
    /// Three concentric floor ellipses at thirds of 1.15 times the scale, squashed by cos tilt,
    /// plus a soft band sweeping from 1.2 scale-heights above centre to as far below once every
    /// 1/0.22 ≈ 4.5 time units.
    /// </summary>
    private static void Grid(Canvas2D c, float cx, float cy, float sx, float sy, float ct, float T, float H)
    {
        Color gc = Canvas2D.Hsla(195, 80, 60, 0.07f);
        for (int i = 1; i <= 3; i++) { float fr = i / 3f; c.StrokeEllipse(cx, cy, Mathf.Abs(sx * 1.15f * fr), Mathf.Abs(sy * 1.15f * fr * ct), gc, 1f); }
        float tp = (T * 0.22f) % 1f, fy = cy - sy * 1.2f + tp * sy * 2.4f;
        c.FillBandV(0f, fy - 18f, W, 36f, Canvas2D.Hsla(190, 90, 70, 0), Canvas2D.Hsla(190, 90, 70, 0.055f));
    }

    /// <summary>
    /// Bracket sizes follow the width: at 560 px they are round(7.84) = 8 and round(16.8) = 17.
    /// </summary>
    private static void Hud(Canvas2D c, float w, float h)
    {
        float rl = Mathf.Max(6, Mathf.Round(w * 0.014f)), s = Mathf.Max(10, Mathf.Round(w * 0.030f));
        c.Brackets(rl, s, Canvas2D.Hsla(190, 85, 66, 0.34f), 1.2f);
    }

    /// <summary>
    /// Returns the first lobe with this origin, or −1; copies qualify only with a positive instance
    /// id.
    /// </summary>
    public int FirstOfOrigin(int origin)
    {
        for (int i = 0; i < _L; i++)
        {
            if (_origin[i] == origin && (origin != 2 || _inst[i] > 0)) { return i; }
        }
        return -1;
    }

    public string NameOfLobe(int ix) { return ix < 0 || ix >= _L ? "-" : _name[ix]; }
    public int InstOfLobe(int ix) { return ix < 0 || ix >= _L ? -1 : _inst[ix]; }

    /// <summary>
    /// Role codes as elsewhere: 2 output, 0 input, any other value hidden.
    /// </summary>
    private static string RoleText(int role)
    {
        if (role == 2) { return "output lobe -- the winning cell here becomes its next act"; }
        if (role == 0) { return "input lobe -- its senses write it every tick"; }
        return "hidden lobe -- it computes with its own program";
    }

    /// <summary>
    /// Empty for a bad index or no map. A copy without an instance id is described as grown after
    /// birth, and an unresolved parent is named by its raw instance number.
    /// </summary>
    public string OriginText(int ix)
    {
        if (_map == null || ix < 0 || ix >= _L) { return ""; }
        LobeEntry lo = _map.Lobes[ix];
        if (_origin[ix] == 0) { return "one of the 13 every buddy has"; }
        if (_origin[ix] == 1) { return "new in this species"; }
        if (lo.Inst <= 0) { return "grown by this buddy's own genes after it was born"; }
        string parent = _parentIx[ix] >= 0 ? _name[_parentIx[ix]] : "lobe " + lo.Parent.ToString();
        return "copied from " + parent + (lo.BornGen > 0 ? ", GEN " + lo.BornGen.ToString() : "");
    }

    // The strongest tracts into or out of a lobe, at most five, strongest first.
    private void TractList(StringBuilder sb, int ix, bool incoming)
    {
        // Picks up to five by repeated maximum search, each round taking the largest key below the
        // previous round's key.
        int shown = 0, total = 0;
        long below = long.MaxValue;
        for (int i = 0; i < _nf; i++) { if ((incoming ? _fb[i] : _fa[i]) == ix) { total++; } }
        if (total == 0) { sb.Append("none"); return; }
        for (int r = 0; r < 5 && r < total; r++)
        {
            int best = -1; long bestKey = -1L;
            for (int i = 0; i < _nf; i++)
            {
                if ((incoming ? _fb[i] : _fa[i]) != ix) { continue; }
                // Orders by dendrite total, then by lower index on ties; 7 dendrites at index 3
                // gives 7000 + 996 = 7996.
                long key = _fd[i] * 1000L + (999 - i % 1000);
                if (key < below && key > bestKey) { bestKey = key; best = i; }
            }
            if (best < 0) { break; }
            below = bestKey;
            if (shown > 0) { sb.Append(", "); }
            int other = incoming ? _fa[best] : _fb[best];
            sb.Append(_origin[other] == 2 ? _lblN[other] : _name[other]).Append(" (").Append(_fd[best]).Append(')');
            shown++;
        }
        // Example: eight matching tracts print five names, then " +3 more".
        if (total > shown) { sb.Append(" +").Append(total - shown).Append(" more"); }
    }

    /// <summary>
    /// Rebuilds the readout strings from the cached layout and the sim; per-lobe activity comes
    /// from the last Draw's _lp, so it reflects the most recent frame.
    /// </summary>
    public void BuildReadout(Sim sim)
    {
        ReadoutDirty = false;
        ReadSerial++;
        StringBuilder sb = new StringBuilder(256);
        sb.Append(Summary);
        if (sim != null && sim.Alive)
        {
            sb.Append(" - ").Append(Fires).Append(" cells firing now, settling on \"")
              .Append(sim.LastAction >= 0 && sim.LastAction < Norvanor.ACTIONS.Length ? Norvanor.ACTIONS[sim.LastAction] : "rest").Append('"');
        }
        else if (sim != null) { sb.Append(" - the hologram is dark: buddy has passed on"); }
        RSum = sb.ToString();
        // Without a layout, every lobe-specific part is skipped.
        if (_map == null || _L == 0) { RHead = "no brain to read"; RText = ""; RHue = 190; return; }
        // With nothing selected, the head shows the current mode's note, tinted gold in Genes
        // mode.
        if (Sel < 0 || Sel >= _L) { RHead = MODE_NOTE[Mode]; RText = ""; RHue = Mode == M_GENES ? ORIGIN_HUE[1] : 190; return; }
        LobeEntry lo = _map.Lobes[Sel];
        LP p = _lp[Sel];
        int kind = _kind[Sel];
        RHue = Mathf.RoundToInt(HueOf(Sel));
        // Unknown kinds get a generic title and description built from the raw kind name.
        string[] info = kind >= 0 ? KIND_INFO[kind] : new string[] { lo.Kind ?? "lobe", "a lobe this buddy's own genes grew after it was born" };
        RHead = (_origin[Sel] == 2 ? _lblN[Sel] : _name[Sel]).ToUpperInvariant() + " - " + info[0] + (_origin[Sel] == 2 ? " (a copy)" : "");
        sb.Length = 0;
        sb.Append(info[1]).Append('\n');
        sb.Append("role: ").Append(RoleText(lo.Role)).Append('\n');
        sb.Append("origin: ").Append(OriginText(Sel)).Append(lo.Inst > 0 ? "  (instance " + lo.Inst.ToString() + ")" : "").Append('\n');
        int cells = lo.W * lo.H;
        sb.Append("size: ").Append(lo.W).Append(" x ").Append(lo.H).Append(" = ").Append(cells).Append(" cells");
        // Cells beyond W·H are reported as grown.
        if (lo.Size > cells) { sb.Append(" + ").Append(lo.Size - cells).Append(" grown"); }
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Invariant culture keeps the decimal point a period whatever the system locale.
        sb.Append("   place ").Append(lo.X.ToString("0.00", inv)).Append(", ").Append(lo.Y.ToString("0.00", inv)).Append(", ").Append(lo.Z.ToString("0.00", inv)).Append('\n');
        sb.Append("program: ").Append(string.IsNullOrEmpty(lo.Program) ? (lo.Role == 0 ? "none (an input lobe is written by its senses)" : "none") : lo.Program).Append('\n');
        if (lo.Learn == null)
        {
            sb.Append("learning: today's learning numbers (this lobe has no learning genes of its own)\n");
        }
        else
        {
            // The lobe's learning genes are compared with MindLearn's founder values for its role;
            // gaps beyond 1e-6 are counted and marked.
            float[] today = MindLearn.Decode(MindLearn.Founder(lo.Role));
            int differ = 0;
            for (int k = 0; k < lo.Learn.Length; k++)
            {
                if (today != null && k < today.Length && Mathf.Abs(lo.Learn[k] - today[k]) > 1e-06f) { differ++; }
            }
            sb.Append("learning genes (").Append(differ == 0 ? "all today's" : differ.ToString() + " differ from today's, marked *").Append("):");
            for (int k = 0; k < lo.Learn.Length; k++)
            {
                // Six genes per line; genes past the named list show as g plus their index.
                sb.Append(k % 6 == 0 ? "\n  " : "   ");
                sb.Append(k < MindLearn.NAMES.Length ? MindLearn.NAMES[k] : "g" + k.ToString()).Append(' ').Append(lo.Learn[k].ToString("0.####", inv));
                if (today != null && k < today.Length && Mathf.Abs(lo.Learn[k] - today[k]) > 1e-06f) { sb.Append('*'); }
            }
            sb.Append('\n');
        }
        // Kind-specific live text is appended only when the sim has an Eye and the kind is known.
        if (sim != null && sim.Eye != null && kind >= 0) { MindEyeText.Lobe(sb, sim, kind); }
        sb.Append("in: ");
        TractList(sb, Sel, true);
        sb.Append('\n');
        sb.Append("out: ");
        TractList(sb, Sel, false);
        sb.Append('\n');
        int pct = Mathf.RoundToInt(p.Act * 100f);
        // Activity bands by rounded percent: above 55 working hard, above 22 active, above 6
        // ticking over, otherwise quiet.
        string state = pct > 55 ? "working hard" : pct > 22 ? "active" : pct > 6 ? "ticking over" : "quiet";
        sb.Append("now: ").Append(p.Fires).Append(" of ").Append(_nCell[Sel]).Append(" cells firing - ").Append(pct).Append("% output - ").Append(state).Append("   (click it again to clear)");
        RText = sb.ToString();
    }

    /// <summary>
    /// One-line description of the selection, or "none" when nothing valid is selected.
    /// </summary>
    public string SelectedLine()
    {
        if (_map == null || Sel < 0 || Sel >= _L) { return "none"; }
        return "#" + Sel.ToString() + " \"" + _lblN[Sel] + "\" (" + OriginText(Sel) + (_inst[Sel] > 0 ? ", instance " + _inst[Sel].ToString() : "") + ")";
    }

    /// <summary>
    /// Screen-space projection of one lobe: centre, rotated depth, radius in pixels, activity 0..1
    /// and firing-cell count.
    /// </summary>
    private struct LP
    {
        public float X;
        public float Y;
        public float D;
        public float R;
        public float Act;
        public int Fires;
    }
}
}
