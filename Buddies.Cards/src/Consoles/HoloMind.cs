/*
 * Renders a brain map as a turning 3D hologram of lobes, tracts and neurons on a Canvas2D, and
 * builds the text readouts for a selected lobe. Draw is the per-frame entry: when the map, brain
 * or neuron count changes it calls Rebuild to recompute lobe geometry, hues, neuron positions and
 * merged tracts, then projects neurons and lobe centres through yaw and tilt and paints grid,
 * hulls, kin links, tracts, live synapses and cells in layers. Label positions are left in the
 * public Lbl arrays for the caller to paint with LblText, LblInk, LblOutline and DrawName. Drag,
 * ZoomAt, Pick, Select and SetMode change view state and mostly set ReadoutDirty; BuildReadout
 * then refills the readout strings from the lobe projection left by the last Draw.
 */
using System.Globalization;
using System.Text;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;

namespace Buddies.Cards.Consoles
{
    /// <summary>
    /// The buddy's brain as a lobe hologram: every neuron is a bright glyph,
    /// every lobe is a floating hull you can read, and the dendrites are
    /// pathways carrying light between them. Spins on its own; drag to turn
    /// it, pinch to zoom; tap a lobe to read what it is.
    ///
    /// Generic over BrainMap: it draws whatever regions a brain has.
    /// </summary>
    public sealed class HoloMind
    {
        /// <summary>
        /// Canvas width in pixels; Draw, Grid and Drag all measure against it, and the horizontal
        /// centre of the view is taken as 280, half of it.
        /// </summary>
        public const float W = 560f;
        private const float HOLO_GLOW = 0.5f;
        private const float SPIN_RATE = 0.12f;
        /// <summary>
        /// Equals W / 430, so at the default 430-pixel height the horizontal and vertical scale
        /// limits in Draw agree and scaleY = scaleX / ASPECT keeps lobes round on screen.
        /// </summary>
        private const float ASPECT = 1.3023256f;
        /// <summary>
        /// Mode values index MODES, MODE_NOTE and MODE_PLAIN, so their order must match those
        /// tables.
        /// </summary>
        public const int M_ACTIVITY = 0;
        public const int M_SIGNALS = 1;
        public const int M_STRUCTURE = 2;
        public const int M_GROWTH = 3;
        public const int M_GENES = 4;

        /// <summary>
        /// Current view mode; EnsureHue compares it with _hueMode to decide when to recompute the
        /// drawn hues.
        /// </summary>
        public int Mode;
        /// <summary>
        /// Yaw is the fixed angle while not spinning; while spinning the angle is derived from Yaw0
        /// and time instead.
        /// </summary>
        public float Yaw;
        /// <summary>
        /// Spin anchor: the spinning yaw is Yaw0 + T * 0.12, so SetSpin and ResetView move Yaw0 to
        /// keep the picture from jumping when spin resumes.
        /// </summary>
        public float Yaw0;
        /// <summary>
        /// Screen offset of the hologram centre in pixels, changed by ZoomAt to keep the zoom point
        /// fixed and clamped there.
        /// </summary>
        public float PanX;
        public float PanY;

        /// <summary>
        /// The map the cached geometry was built from; Draw compares it by reference to trigger
        /// Rebuild.
        /// </summary>
        private BrainMap _map;
        private int _L;
        private Brain _brain;
        private float[] _x, _y, _z;      // neuron positions inside its lobe
        private int[] _lobe;             // neuron -> lobe index
        /// <summary>
        /// Per-neuron screen x and y, depth along the view axis, and a copy of depth used as the
        /// sort key, since Array.Sort reorders its key array.
        /// </summary>
        private float[] _sx, _sy, _d, _dk;
        /// <summary>
        /// Neuron indices sorted by depth so cells can be drawn from far to near.
        /// </summary>
        private int[] _order;
        // per-lobe geometry / colour (rebuilt with the map)
        private float[] _cx, _cy, _cz, _rad, _cellK;
        private float[] _hue;            // base hue by kind (0..)
        // per-lobe live state
        private float[] _hueNow;         // the hue actually drawn (mode-dependent)
        /// <summary>
        /// Summed clamped activity per lobe and count of its cells above the firing threshold, both
        /// refilled by LobeProj each frame.
        /// </summary>
        private float[] _actSum;
        private int[] _fires;
        /// <summary>
        /// Per-lobe facts copied from the map: kind index, origin clamped to 0..2, role, instance
        /// id, index of the parent lobe or -1, size, and count of neurons actually placed in it.
        /// </summary>
        private int[] _kind, _origin, _role, _inst, _parentIx, _size, _nCell;
        /// <summary>
        /// Per-lobe display name, plain label, and label with birth generation used in genes mode.
        /// </summary>
        private string[] _name, _lblN, _lblG;
        private LP[] _lp;                // per-lobe projection (written by LobeProj)
        private int[] _lpOrder;          // lobe draw order
        private float[] _lpD;            // lobe depth for sort (scratch)
        private int _nlp;                // valid lobe projection count
        private int[] _fa, _fb;          // tract endpoints (lobe indices)
        private int[] _fd;               // tract dendrite weight
        private int _nf;
        private string[] _actUp;

        /// <summary>
        /// Lobe counts by origin set in Rebuild, and the total firing cell count set by LobeProj.
        /// </summary>
        public int FounderLobes, NewLobes, CopiedLobes, Fires;
        public long Frames;
        /// <summary>
        /// Number of valid entries in the Lbl arrays after the last Draw; zero when nothing was
        /// drawn.
        /// </summary>
        public int LblN;
        public float LblSize;
        /// <summary>
        /// Incremented on each BuildReadout so a caller can tell a fresh readout from the last one.
        /// </summary>
        public int ReadSerial;

        /// <summary>
        /// Selected lobe index, or -1 for none; Rebuild tries to keep it pointing at the same lobe
        /// across rebuilds.
        /// </summary>
        public int Sel = -1;
        public float Tilt = 0.42f;
        public float Zoom = 1f;
        public bool Spin = true;
        /// <summary>
        /// Neuron count the geometry was built for; -1 until the first Rebuild, which CellCount
        /// reports as 0.
        /// </summary>
        private int _N = -1;
        private float _cw = 560f;
        private float _ch = 430f;
        /// <summary>
        /// Mode the _hueNow values were computed for; -1 forces EnsureHue to recompute.
        /// </summary>
        private int _hueMode = -1;
        private string _hudL = "";
        /// <summary>
        /// Mode, cell count and lobe count the cached HUD string was built for, so the string is
        /// only rebuilt when one of them changes.
        /// </summary>
        private int _hudMode = -1;
        private int _hudN = -1;
        private int _hudLobes = -1;
        public string Summary = "";
        public string HudR = "";
        /// <summary>
        /// Label output arrays filled in lobe depth order by Draw; Alloc replaces them when the
        /// lobe count outgrows them.
        /// </summary>
        public int[] LblIx = new int[0];
        public float[] LblX = new float[0];
        public float[] LblY = new float[0];
        public float[] LblA = new float[0];
        public float[] LblL = new float[0];
        public string RHead = "";
        public string RText = "";
        public string RSum = "";
        public int RHue = 190;
        /// <summary>
        /// Set whenever the selection, mode or map changes; BuildReadout clears it.
        /// </summary>
        public bool ReadoutDirty = true;
        public string PHead = "";
        public string PText = "";

        /// <summary>
        /// Spinning yaw advances 0.12 radians per unit of T from the anchor; otherwise the stored
        /// Yaw is returned unchanged.
        /// </summary>
        public float YawNow(float T) { return Spin ? (Yaw0 + T * 0.12f) : Yaw; }
        /// <summary>
        /// Freezes the spin at its current angle so dragging starts from exactly what is on screen.
        /// </summary>
        public void Hold(float T)
        {
            if (Spin) { Yaw = YawNow(T); Spin = false; }
        }
        public void SetSpin(bool on, float T)
        {
            // Moving the anchor back by T * 0.12 makes YawNow(T) equal the current Yaw, so spin
            // resumes from the held angle.
            if (on) { Yaw0 = Yaw - T * 0.12f; Spin = true; }
            else Hold(T);
        }
        /// <summary>Face-on again: no orbit, the spin restored, pan and zoom home.</summary>
        public void ResetView(float T)
        {
            // Setting Yaw0 = -T * 0.12 makes YawNow(T) return 0 now, so the reset view starts
            // face-on and keeps turning.
            Yaw = 0f; Yaw0 = -T * 0.12f; Tilt = 0.42f; Zoom = 1f;
            PanX = PanY = 0f; Spin = true;
        }

        public int LobeCount { get => _L; }
        public int CellCount { get => _N >= 0 ? _N : 0; }
        public bool HasMap { get => _map != null && _L > 0; }
        public bool Mind { get => _map != null && _map.Mind; }
        public string HudL { get => _hudL; }

        /// <summary>
        /// In genes mode a copied lobe shows the label that carries its birth generation; every
        /// other case uses the plain label.
        /// </summary>
        public string LblText(int ix)
        {
            return Mode == 4 && _origin[ix] == 2 ? _lblG[ix] : _lblN[ix];
        }
        // The hue a lobe is drawn in RIGHT NOW (its kind colour, or its origin
        // colour in genes mode) -- so the label matches the glyph.
        public int LblHue(int ix) { return Mathf.RoundToInt(HueOf(ix)); }
        /// <summary>
        /// True only for the selected lobe index.
        /// </summary>
        public bool LblSel(int ix) { return ix == Sel; }
        // Ink for label glyph q: hue/luminance from the lobe's current HueOf,
        // brightness from its projected alpha.
        public Color LblInk(int q)
        {
            // Label ink alpha: while another lobe is selected the projected alpha is used as is,
            // otherwise it is floored at 0.68 so labels stay readable.
            int ix = LblIx[q];
            float aw = Sel >= 0 && ix != Sel ? LblA[q]
                : Mathf.Max(0.68f, LblA[q]);
            float ph = HueOf(ix);
            // Lightness runs from 58 to 74 as LblL goes from 64 to 90; for example LblL 77 gives
            // 58 + 0.5 * 16 = 66, and the selected lobe is fixed at 80.
            float lum = ix == Sel ? 80f
                : 58f + Mathf.Clamp01((LblL[q] - 64f) / 26f) * 16f;
            // Hues from 205 to 290 get 10 more lightness so blue and violet labels stay legible on
            // the dark background.
            if (ph >= 205f && ph <= 290f) lum += 10f;
            return Canvas2D.Hsla(ph, 100f, lum, aw);
        }
        public Color LblOutline(int q)
        {
            // Outline alpha follows the same rule as the ink: dimmed with the projected alpha for
            // unselected lobes, floored at 0.68 otherwise.
            bool unsel = Sel >= 0 && LblIx[q] != Sel;
            return new Color(0.01f, 0.03f, 0.09f, 0.88f
                * (unsel ? LblA[q] : Mathf.Max(0.68f, LblA[q])));
        }
        // Paint one name: the outline colour stamped twice, offset, then the
        // ink on top.
        public static void DrawName(Rect lr, string t, GUIStyle st,
            Color ink, Color outline)
        {
            // The style's text colour is changed in place; it is left set to the ink colour after
            // the call.
            st.normal.textColor = outline;
            GUI.Label(new Rect(lr.x + 1f, lr.y + 1f, lr.width, lr.height), t, st);
            GUI.Label(new Rect(lr.x - 1f, lr.y - 1f, lr.width, lr.height), t, st);
            st.normal.textColor = ink;
            GUI.Label(lr, t, st);
        }

        /// <summary>
        /// Falls back to hue 190 before any map is built or for an out-of-range index; otherwise
        /// EnsureHue refreshes the drawn hues if the mode has changed.
        /// </summary>
        public float HueOf(int ix)
        {
            if (_hueNow == null || ix < 0 || ix >= _L) return 190f;
            EnsureHue();
            return _hueNow[ix];
        }

        /// <summary>
        /// Origin 1 and 0 have their own text; any other value is reported as copied.
        /// </summary>
        public string LegendText(int origin)
        {
            switch (origin)
            {
                case 1: return "new " + NewLobes.ToString();
                case 0: return "shared " + FounderLobes.ToString();
            }
            return "copied " + CopiedLobes.ToString();
        }

        /// <summary>
        /// Clamps origin into 0..2 before indexing the three-entry ORIGIN_HUE table.
        /// </summary>
        public static int OriginHue(int origin)
        {
            return ORIGIN_HUE[origin < 0 ? 0 : origin > 2 ? 2 : origin];
        }

        /// <summary>
        /// True only when this hologram was built for the given sim's current brain object.
        /// </summary>
        public bool IsFor(Sim sim) { return _brain != null && sim != null && _brain == sim.Brain && _map != null; }

        /// <summary>
        /// A null kind is passed on as an empty string.
        /// </summary>
        private static int KindOf(string id)
        {
            return MindGenome.KindIndex(id ?? "");
        }

        /// <summary>
        /// Arrays only ever grow: if the current capacity already fits L nothing is reallocated, so
        /// lobe data from earlier rebuilds may remain past _L.
        /// </summary>
        private void Alloc(int L)
        {
            if (_cx != null && _cx.Length >= L) return;
            // Capacity is at least 24, so small maps share one allocation; growing discards old
            // contents, which Rebuild refills.
            int n = System.Math.Max(24, L);
            _cx = new float[n];
            _cy = new float[n];
            _cz = new float[n];
            _rad = new float[n];
            _cellK = new float[n];
            _hue = new float[n];
            _hueNow = new float[n];
            _actSum = new float[n];
            _fires = new int[n];
            _kind = new int[n];
            _origin = new int[n];
            _role = new int[n];
            _inst = new int[n];
            _parentIx = new int[n];
            _size = new int[n];
            _nCell = new int[n];
            _name = new string[n];
            _lblN = new string[n];
            _lblG = new string[n];
            _lp = new LP[n];
            _lpOrder = new int[n];
            _lpD = new float[n];
            LblIx = new int[n];
            LblX = new float[n];
            LblY = new float[n];
            LblA = new float[n];
            LblL = new float[n];
        }

        /// <summary>
        /// Distance between two hues around the colour wheel, at most 180; for example 350 and 10
        /// give 340, folded to 20.
        /// </summary>
        private static float HueDist(float a, float b)
        {
            float d = Mathf.Abs(a - b) % 360f;
            return d > 180f ? 360f - d : d;
        }

        /// <summary>
        /// Recomputes all cached per-lobe and per-neuron data for a new map, brain or neuron count,
        /// keeps the selection on the same lobe where it can, and marks the readout dirty.
        /// </summary>
        private void Rebuild(Sim sim, BrainMap map)
        {
            Brain brain = sim.Brain;
            // Uses the brain's neuron count when it is positive, else the length of the sim's
            // activity array.
            int cells = brain.NeuronCount > 0 ? brain.NeuronCount : sim.Neurons.Length;
            int lobes = map.Lobes.Length;
            int selInst = -1;
            int oldL = _L;
            // The selected lobe's instance id is read before the per-lobe arrays are overwritten
            // below.
            if (_map != null && Sel >= 0 && Sel < _L) selInst = _inst[Sel];
            int oldSel = Sel;
            _map = map;
            _brain = brain;
            _N = cells;
            _L = lobes;
            Alloc(lobes);
            FounderLobes = NewLobes = CopiedLobes = 0;
            for (int j = 0; j < lobes; j++)
            {
                LobeEntry lobe = map.Lobes[j];
                _kind[j] = KindOf(lobe.Kind);
                // Origin is clamped into 0..2 so it can index ORIGIN_HUE and the origin counters.
                _origin[j] = lobe.Origin < 0 ? 0 : lobe.Origin > 2 ? 2 : lobe.Origin;
                _role[j] = lobe.Role;
                _inst[j] = lobe.Inst;
                // A lobe with no size takes its grid area W * H, never less than 1, so later
                // divisions by size stay safe.
                _size[j] = lobe.Size > 0 ? lobe.Size : System.Math.Max(1, lobe.W * lobe.H);
                // Centres are clamped to the -1.2..1.2 cube that the projection scale is built
                // around.
                _cx[j] = Mathf.Clamp(lobe.X, -1.2f, 1.2f);
                _cy[j] = Mathf.Clamp(lobe.Y, -1.2f, 1.2f);
                _cz[j] = Mathf.Clamp(lobe.Z, -1.2f, 1.2f);
                if (_origin[j] == 0) FounderLobes++;
                else if (_origin[j] == 1) NewLobes++;
                else CopiedLobes++;
                _parentIx[j] = -1;
                _nCell[j] = 0;
            }
            for (int j = 0; j < lobes; j++)
            {
                LobeEntry lobe = map.Lobes[j];
                // Parent 0 or below means no parent; otherwise the first other lobe whose Inst
                // matches becomes the parent index.
                if (lobe.Parent <= 0) continue;
                for (int k = 0; k < lobes; k++)
                {
                    if (k != j && map.Lobes[k].Inst == lobe.Parent)
                    {
                        _parentIx[j] = k;
                        break;
                    }
                }
            }
            // Known kinds take their table hue; unknown kinds get 28 plus (j * 37) mod 60, for
            // example j = 2 gives 28 + 14 = 42.
            for (int j = 0; j < lobes; j++)
                _hue[j] = _kind[j] >= 0 ? KIND_HUE[_kind[j]] : 28f + j * 37 % 60;
            // A copy takes the nearby hue that stands furthest from the others.
            for (int j = 0; j < lobes; j++)
            {
                // Only copied lobes with a known kind are re-hued; each tries offsets of ±26, ±40,
                // ±54 and ±70 degrees around its kind hue.
                if (_origin[j] != 2 || _kind[j] < 0) continue;
                float baseHue = _hue[j];
                float bestHue = baseHue;
                float bestScore = -1f;
                int[] steps = new int[] { 26, -26, 40, -40, 54, -54, 70, -70 };
                for (int s = 0; s < steps.Length; s++)
                {
                    float cand = (baseHue + steps[s] + 360f) % 360f;
                    float near = 360f;
                    for (int k = 0; k < lobes; k++)
                    {
                        // Later copies are skipped because their hues have not been shifted yet,
                        // so each copy is compared against lobes already settled.
                        if (k == j || (_origin[k] == 2 && k > j)) continue;
                        float dist = HueDist(cand, _hue[k]);
                        if (dist < near) near = dist;
                    }
                    // The score is the gap to the nearest other hue minus 0.12 per degree moved,
                    // so a far offset must win by more; a 26-degree step costs 3.12, a 70-degree
                    // step 8.4.
                    float score = near - Mathf.Abs(steps[s]) * 0.12f;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestHue = cand;
                    }
                }
                _hue[j] = bestHue;
            }
            // Hues have changed, so the mode-dependent hues must be recomputed on next use.
            _hueMode = -1;
            for (int j = 0; j < lobes; j++)
            {
                // Wanted hull radius grows with the square root of size: 64 cells want 0.14 + 0.11
                // = 0.25.
                float want = 0.14f + 0.11f * Mathf.Sqrt(_size[j] / 64f);
                float nearest = 9f;
                for (int k = 0; k < lobes; k++)
                {
                    if (k == j) continue;
                    float dx = _cx[j] - _cx[k];
                    float dy = _cy[j] - _cy[k];
                    float dz = _cz[j] - _cz[k];
                    float dist = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (dist < nearest) nearest = dist;
                }
                // The hull is capped at three quarters of the distance to the nearest other lobe,
                // but never below 0.12; with a neighbour 0.2 away a 0.25 hull shrinks to 0.15, and
                // a lone lobe keeps its wanted size.
                _rad[j] = Mathf.Min(want, Mathf.Max(0.12f, nearest * 0.75f));
                // Cell size factor from hull volume per cell, clamped 0.5..1; radius 0.25 with 64
                // cells gives sqrt(0.0625 / 64 / 0.0007) ≈ 1.18, clamped to 1, while crowded hulls
                // get smaller cells.
                _cellK[j] = Mathf.Clamp(Mathf.Sqrt(_rad[j] * _rad[j] / Mathf.Max(1, _size[j]) / 0.0007f), 0.5f, 1f);
            }
            for (int j = 0; j < lobes; j++)
            {
                LobeEntry lobe = map.Lobes[j];
                // A lobe with no kind is named "lobe".
                string nm = string.IsNullOrEmpty(lobe.Kind) ? "lobe" : lobe.Kind;
                _name[j] = nm;
                if (_origin[j] == 2)
                {
                    _lblN[j] = nm + " copy";
                    _lblG[j] = nm + " copy" + (lobe.BornGen > 0 ? " - GEN " + lobe.BornGen.ToString() : "");
                }
                else
                {
                    _lblN[j] = nm;
                    _lblG[j] = nm;
                }
            }
            // Per-neuron arrays are reallocated at the exact cell count on every rebuild.
            _x = new float[cells];
            _y = new float[cells];
            _z = new float[cells];
            _lobe = new int[cells];
            _sx = new float[cells];
            _sy = new float[cells];
            _d = new float[cells];
            _dk = new float[cells];
            _order = new int[cells];
            // Fixed seed: every cell keeps its place inside its lobe between rebuilds.
            uint seed = 0x01234567u;
            // Neurons are placed in order with the same seed each rebuild, so the same neuron
            // index lands at the same spot for an unchanged layout.
            for (int i = 0; i < cells; i++)
            {
                // A neuron with no lobe entry, or an out-of-range one, is placed in lobe 0.
                int lobe = brain.NeuronLobe != null && i < brain.NeuronLobe.Length ? brain.NeuronLobe[i] : 0;
                if (lobe < 0 || lobe >= lobes) lobe = 0;
                _nCell[lobe]++;
                double rad = _rad[lobe];
                // Linear congruential step; dividing by 2^32 gives a value in [0, 1) for each of
                // the three draws.
                seed = seed * 1664525u + 1013904223u;
                double phi = seed / 4294967296.0 * System.Math.PI * 2d;
                seed = seed * 1664525u + 1013904223u;
                // Angle from acos(2u - 1) and radius from the cube root of u spread points evenly
                // through the sphere's volume instead of bunching them at the centre or poles.
                double theta = System.Math.Acos(2d * (seed / 4294967296.0) - 1d);
                seed = seed * 1664525u + 1013904223u;
                double r = rad * System.Math.Pow(seed / 4294967296.0, 1.0 / 3.0);
                _x[i] = (float)(_cx[lobe] + r * System.Math.Sin(theta) * System.Math.Cos(phi));
                _y[i] = (float)(_cy[lobe] + r * System.Math.Cos(theta));
                _z[i] = (float)(_cz[lobe] + r * System.Math.Sin(theta) * System.Math.Sin(phi));
                _lobe[i] = lobe;
            }
            int nt = map.Tracts != null ? map.Tracts.Length : 0;
            // Tract buffers only grow, with room for at least 32 tracts.
            if (_fa == null || _fa.Length < nt)
            {
                int cap = System.Math.Max(32, nt);
                _fa = new int[cap];
                _fb = new int[cap];
                _fd = new int[cap];
            }
            _nf = 0;
            for (int k = 0; k < nt; k++)
            {
                TractEntry tract = map.Tracts[k];
                // Tracts with an out-of-range end or from a lobe to itself are dropped.
                if (tract.Src < 0 || tract.Dst < 0 || tract.Src >= lobes || tract.Dst >= lobes || tract.Src == tract.Dst) continue;
                int slot = -1;
                // Tracts with the same source and destination are merged into one slot; A to B and
                // B to A stay separate.
                for (int q = 0; q < _nf; q++)
                {
                    if (_fa[q] == tract.Src && _fb[q] == tract.Dst)
                    {
                        slot = q;
                        break;
                    }
                }
                if (slot < 0)
                {
                    slot = _nf++;
                    _fa[slot] = tract.Src;
                    _fb[slot] = tract.Dst;
                    _fd[slot] = 0;
                }
                // Each merged tract counts at least one dendrite, so a tract reporting zero still
                // gets weight 1.
                _fd[slot] += System.Math.Max(1, tract.Dendrites);
            }
            // For example 5 lobes with 3 founder, 2 new and none copied over 120 cells reads "5
            // lobes (3 founder, 2 new) - 120 cells".
            Summary = lobes.ToString() + " lobes (" + FounderLobes.ToString() + " founder"
                + (NewLobes > 0 ? ", " + NewLobes.ToString() + " new" : "")
                + (CopiedLobes > 0 ? ", " + CopiedLobes.ToString() + " copied" : "")
                + ") - " + cells.ToString() + " cells";
            // Action captions are built once, each action name upper-cased with a "> " prefix.
            if (_actUp == null)
            {
                _actUp = new string[Norvanor.ACTIONS.Length];
                for (int k = 0; k < _actUp.Length; k++)
                    _actUp[k] = "> " + Norvanor.ACTIONS[k].ToUpperInvariant();
            }
            // Forces the HUD mode line to be rebuilt on the next Draw.
            _hudMode = -1;
            Sel = -1;
            if (oldSel >= 0)
            {
                for (int j = 0; j < lobes; j++)
                {
                    if (selInst > 0 && _inst[j] == selInst)
                    {
                        Sel = j;
                        break;
                    }
                }
                // With no instance id to match, the old index is kept only when the lobe count is
                // unchanged; otherwise the selection clears.
                if (Sel < 0 && selInst <= 0 && oldSel < lobes && oldL == lobes) Sel = oldSel;
            }
            ReadoutDirty = true;
        }

        /// <summary>
        /// Lazily fills _hueNow for the current mode: origin colours in genes mode, kind hues
        /// otherwise.
        /// </summary>
        private void EnsureHue()
        {
            if (_hueMode == Mode) return;
            _hueMode = Mode;
            for (int ix = 0; ix < _L; ix++)
                _hueNow[ix] = Mode == M_GENES ? ORIGIN_HUE[_origin[ix]] : _hue[ix];
        }

        /// <summary>
        /// Paints one frame; ch is the canvas height, T the animation time, and low reduces the
        /// number of synapse links drawn.
        /// </summary>
        public void Draw(Canvas2D c, Sim sim, BrainMap map, float ch, float T, bool low)
        {
            _cw = W;
            _ch = ch;
            float H = ch;
            // Background is painted first, so even an empty brain gives a dark panel.
            c.RadialFillEllipse(280f, H * 0.46f, 672f, H * 1f, Canvas2D.Rgba(10f, 31f, 58f, 1f), Canvas2D.Rgba(12f, 32f, 56f, 1f));
            LblN = 0;
            Brain brain = sim != null ? sim.Brain : null;
            // Without a brain, activity or lobes only the background is drawn; LblN is already 0
            // so the caller paints no labels.
            if (brain == null || sim.Neurons == null || map == null || map.Lobes == null || map.Lobes.Length == 0)
            {
                Frames++;
                return;
            }
            int count = brain.NeuronCount > 0 ? brain.NeuronCount : sim.Neurons.Length;
            // Any change of map object, brain object or neuron count triggers a full Rebuild
            // before drawing.
            if (_map != map || _N != count || _brain != brain) Rebuild(sim, map);
            EnsureHue();
            Frames++;
            int cells = _N;
            int lobes = _L;
            float[] act = sim.Neurons;
            int mode = Mode;
            int sel = Sel;
            // Rotation is yaw about the vertical axis, then tilt about the horizontal one; the
            // sines and cosines are computed once for all points.
            float yaw = YawNow(T);
            float tilt = Tilt;
            float zoom = Zoom;
            float cyw = Mathf.Cos(yaw);
            float syw = Mathf.Sin(yaw);
            float ct = Mathf.Cos(tilt);
            float stt = Mathf.Sin(tilt);
            // At the default 560 x 430 canvas both limits equal 560, giving scaleX ≈ 173.6 and
            // scaleY ≈ 133.3 pixels per unit at zoom 1.
            float scaleX = Mathf.Min(W, H * ASPECT) * 0.31f * zoom;
            float scaleY = scaleX / ASPECT;
            float cx0 = 280f + PanX;
            float cy0 = H * 0.53f + PanY;
            c.RadialFill(cx0, cy0, 235.2f, Canvas2D.Rgba(40f, 120f, 190f, 0.1f), Canvas2D.Rgba(40f, 120f, 190f, 0f));
            c.StrokeEllipse(cx0, cy0, Mathf.Abs(scaleX * 1.15f), Mathf.Abs(scaleY * 1.15f * ct), Canvas2D.Hsla(195f, 80f, 60f, 0.1f), 1f);
            for (int i = 0; i < cells; i++)
            {
                // Positions are rotated by yaw, then tilted; rz is the resulting depth, larger
                // values being nearer, and screen y is flipped so positive y goes up.
                float rx = _x[i] * cyw + _z[i] * syw;
                float rz = -_x[i] * syw + _z[i] * cyw;
                float ry = _y[i] * ct - rz * stt;
                _sx[i] = cx0 + rx * scaleX;
                _sy[i] = cy0 - ry * scaleY;
                _d[i] = rz;
                _dk[i] = rz;
                _order[i] = i;
            }
            // Sorting depth keys ascending orders neurons far to near for the cell pass.
            System.Array.Sort(_dk, _order, 0, cells);
            // Lobe centres must be projected before the hulls, kin links, tracts and labels that
            // read _lp.
            LobeProj(act, cyw, syw, ct, stt, scaleX, scaleY, cx0, cy0);
            Grid(c, cx0, cy0, scaleX, scaleY, ct, T, H);
            // Hulls are left out in signals mode; kin curves appear only in genes and structure
            // modes.
            if (mode != M_SIGNALS) Shells(c, mode, sel);
            if (mode == M_GENES || mode == M_STRUCTURE) Kin(c, mode, sel);
            Tracts(c, T, mode, sel);

            // live synapses: each firing cell shows its strongest input
            c.SetBlend(Canvas2D.Blend.Lighter);
            // Link budget: 330 in signals mode or 110 otherwise, scaled by 0.45 in low mode, so at
            // most 148 links in signals mode when low.
            int drawn = 0;
            float maxLinks = (mode == M_SIGNALS ? 330 : 110) * (low ? 0.45f : 1f);
            // Activity is on a 0..255 scale, so the cut-offs are about 18 in signals mode and
            // about 36 otherwise.
            float minAct = mode == M_SIGNALS ? 0.07f : 0.14f;
            float linkAlpha = mode == M_STRUCTURE ? 0.35f : 1f;
            int[][] incoming = brain.Incoming;
            int[] dSrc = brain.DSrc;
            float[] dendrites = sim.Dendrites;
            byte[] loose = sim.Loose;
            byte[] pruned = sim.Pruned;
            // Only the first cells that pass the threshold get links; the loop stops once the
            // budget is spent.
            for (int i = 0; i < cells && drawn < maxLinks; i++)
            {
                if ((i < act.Length ? act[i] : 0f) / 255f < minAct) continue;
                int[] ins = incoming != null && i < incoming.Length ? incoming[i] : null;
                if (ins == null || ins.Length == 0) continue;
                int best = -1;
                int bestOther = -1;
                int lobe = _lobe[i];
                float bestW = 0f;
                float otherW = 0f;
                for (int k = 0; k < ins.Length; k++)
                {
                    int dn = ins[k];
                    // Dendrites flagged loose or pruned are skipped, so they never show as the
                    // strongest input.
                    if (loose != null && dn < loose.Length && loose[dn] != 0) continue;
                    if (pruned != null && dn < pruned.Length && pruned[dn] != 0) continue;
                    int src = dSrc[dn];
                    // Input strength is source activity times the dendrite's weight; missing
                    // entries count as zero.
                    float w = (src < act.Length ? act[src] : 0f) * (dn < dendrites.Length ? dendrites[dn] : 0f);
                    if (w > bestW)
                    {
                        bestW = w;
                        best = src;
                    }
                    // Tracks separately the strongest input coming from a different lobe.
                    if (w > otherW && src < cells && _lobe[src] != lobe)
                    {
                        otherW = w;
                        bestOther = src;
                    }
                }
                // prefer a link from another lobe when it is nearly as strong
                if (bestOther >= 0 && otherW > 0.35f * bestW)
                {
                    best = bestOther;
                    bestW = otherW;
                }
                if (best < 0 || bestW <= 0f || best >= cells) continue;
                // Link strength reaches full at a weight of 45.
                float s = Mathf.Clamp01(bestW / 45f);
                float hue = _hueNow[_lobe[i]];
                float x0 = _sx[best];
                float y0 = _sy[best];
                float x1 = _sx[i];
                float y1 = _sy[i];
                // While another lobe is selected, links touching neither end of it are drawn as
                // faint thin hairlines.
                if (sel >= 0 && _lobe[i] != sel && _lobe[best] != sel)
                {
                    c.Line(x0, y0, x1, y1, Canvas2D.Hsla(hue, 40f, 50f, 0.025f), 0.6f, false);
                    drawn++;
                }
                else
                {
                    c.Line(x0, y0, x1, y1, Canvas2D.Hsla(hue, 92f, 62f, (0.16f + s * 0.62f) * 0.5f * linkAlpha), 0.8f + s * 1.7f, false);
                    // Only links above 0.55 strength get the brighter thin core line.
                    if (s > 0.55f)
                        c.Line(x0, y0, x1, y1, Canvas2D.Hsla(hue, 100f, 84f, 0.26f * s * 0.5f * 0.7f), 0.55f, false);
                    // A dot runs along the link once per 1.25 units of T, each cell offset by 0.13
                    // of a cycle so dots do not move in step.
                    float tt = (T * 0.8f + i * 0.13f) % 1f;
                    c.FillCircle(Mathf.Lerp(x0, x1, tt), Mathf.Lerp(y0, y1, tt), 1.2f + s * 1.8f, Canvas2D.Hsla(hue, 100f, 86f, (0.4f + s * 0.5f) * 0.5f));
                    drawn++;
                }
            }

            // the cells, back to front
            int baseCells = brain.BaseNeuronCount > 0 ? brain.BaseNeuronCount : cells;
            // Cells are pulled back to 0.3 alpha in structure mode and 0.55 in signals mode so
            // hulls or links dominate.
            float modeAlpha = mode == M_STRUCTURE ? 0.3f : mode == M_SIGNALS ? 0.55f : 1f;
            for (int k = 0; k < cells; k++)
            {
                int i = _order[k];
                // Activity is scaled to 0..1 and clamped.
                float fire = (i < act.Length ? act[i] : 0f) / 255f;
                if (fire > 1f) fire = 1f;
                if (fire < 0f) fire = 0f;
                // Maps depth from -1..1 to 0..1, so nearer cells draw larger and brighter.
                float depth = (_d[i] + 1f) / 2f;
                int lobe = _lobe[i];
                // Neurons at or beyond the brain's base count are treated as grown after birth.
                bool grown = i >= baseCells;
                float hue = _hueNow[lobe];
                float sat = 92f;
                float alpha = modeAlpha;
                // Growth mode replaces the lobe colour: gold and bright for grown cells, muted
                // blue for born cells.
                if (mode == M_GROWTH)
                {
                    hue = grown ? 46 : 205;
                    sat = grown ? 96 : 40;
                    alpha = grown ? 1.35f : 0.42f;
                }
                else if (mode == M_GENES)
                {
                    // In genes mode founder lobes' cells are dimmed and new or copied lobes' cells
                    // boosted.
                    alpha = _origin[lobe] == 0 ? 0.8f : 1.25f;
                }
                // A selection brightens its own lobe's cells and desaturates and dims all others.
                if (sel >= 0)
                {
                    if (lobe == sel) alpha *= 1.5f;
                    else
                    {
                        sat = 18f;
                        alpha *= 0.34f;
                    }
                }
                // Radius combines depth, firing and the lobe's cell factor; a near, fully firing
                // cell with factor 1 gets 2.5 * 2.5 = 6.25 pixels.
                float r = (1f + depth * 1.5f) * (0.7f + fire * 1.8f) * (mode == M_GROWTH && grown ? 1.35f : 1f) * _cellK[lobe];
                float o = (0.16f + fire * 0.82f) * (0.55f + depth * 0.45f) * alpha * (0.45f + 0.55f * _cellK[lobe]);
                // Cells that would be almost invisible are skipped to save drawing calls.
                if (o < 0.012f) continue;
                c.FillCircle(_sx[i], _sy[i], r, Canvas2D.Hsla(hue, sat, 60f + fire * 26f, Mathf.Min(1f, o)));
                // Strongly firing cells get a bright inner core at half the radius.
                if (fire > 0.55f && alpha > 0.5f)
                    c.FillCircle(_sx[i], _sy[i], r * 0.5f, Canvas2D.Hsla(hue, 95f, 92f, Mathf.Min(1f, fire * 0.7f * alpha)));
            }
            c.SetBlend(Canvas2D.Blend.Over);

            // labels (drawn by the caller) and the selection brackets
            LblSize = Mathf.Round(H * 0.028f * Mathf.Clamp(Mathf.Sqrt(Zoom), 0.85f, 1.6f));
            // Walks lobes far to near, drawing selection brackets and recording label data; label
            // size is H * 0.028 times the square root of zoom clamped 0.85..1.6, so 12 at 430
            // height and zoom 1.
            for (int k = 0; k < _nlp; k++)
            {
                int ix = _lpOrder[k];
                LP p = _lp[ix];
                float hue = _hueNow[ix];
                bool picked = sel == ix;
                // Label alpha is 1 for the selected lobe, 0.3 for others while a selection exists,
                // else 0.34 to 0.96 with lobe activity.
                float alpha = picked ? 1f : sel >= 0 ? 0.3f : 0.34f + p.Act * 0.62f;
                if (picked)
                {
                    Color col = Canvas2D.Hsla(hue, 95f, 72f, 0.9f);
                    // Corner brackets sit at 1.25 hull radii, at least 16; each corner has two
                    // arms a third of that long, for example R 20 gives half-size 25 and arms 8.5.
                    float hs = Mathf.Max(16f, p.R * 1.25f);
                    float arm = hs * 0.34f;
                    c.Line(p.X - hs, p.Y - hs + arm, p.X - hs, p.Y - hs, col, 1.2f, true);
                    c.Line(p.X - hs, p.Y - hs, p.X - hs + arm, p.Y - hs, col, 1.2f, true);
                    c.Line(p.X + hs - arm, p.Y - hs, p.X + hs, p.Y - hs, col, 1.2f, true);
                    c.Line(p.X + hs, p.Y - hs, p.X + hs, p.Y - hs + arm, col, 1.2f, true);
                    c.Line(p.X + hs, p.Y + hs - arm, p.X + hs, p.Y + hs, col, 1.2f, true);
                    c.Line(p.X + hs, p.Y + hs, p.X + hs - arm, p.Y + hs, col, 1.2f, true);
                    c.Line(p.X - hs + arm, p.Y + hs, p.X - hs, p.Y + hs, col, 1.2f, true);
                    c.Line(p.X - hs, p.Y + hs, p.X - hs, p.Y + hs - arm, col, 1.2f, true);
                }
                LblIx[LblN] = ix;
                LblX[LblN] = p.X;
                // Copies are labelled below their hull so they do not collide with the label of a
                // nearby parent; other lobes just above the centre.
                LblY[LblN] = _origin[ix] == 2 ? p.Y + p.R * 0.62f + LblSize * 0.9f : p.Y - scaleY * 0.06f;
                LblA[LblN] = alpha;
                // Stored lightness 64..90 feeds LblInk's lightness ramp.
                LblL[LblN] = 64f + p.Act * 26f;
                LblN++;
            }
            Hud(c, W, H);
            // The HUD line is rebuilt only when mode, cell count or lobe count change, to avoid
            // building a string every frame.
            if (mode != _hudMode || cells != _hudN || lobes != _hudLobes)
            {
                _hudMode = mode;
                _hudN = cells;
                _hudLobes = lobes;
                _hudL = MODES[mode].ToUpperInvariant() + " - " + cells.ToString() + " CELLS - " + lobes.ToString() + " LOBES";
            }
            // A dead sim shows "SIGNAL LOST"; an out-of-range last action falls back to the first
            // action's caption.
            HudR = !sim.Alive ? "SIGNAL LOST"
                : sim.LastAction >= 0 && sim.LastAction < _actUp.Length ? _actUp[sim.LastAction] : _actUp[0];
        }

        /// <summary>
        /// Sums clamped activity and counts firing cells per lobe, then projects each lobe centre
        /// with the same rotation as the cells and sorts lobes far to near.
        /// </summary>
        private void LobeProj(float[] n, float cyw, float syw, float ct, float stt, float scaleX, float scaleY, float cx0, float cyy)
        {
            int lobes = _L;
            int cells = _N;
            for (int l = 0; l < lobes; l++)
            {
                _actSum[l] = 0f;
                _fires[l] = 0;
            }
            int firing = 0;
            for (int i = 0; i < cells; i++)
            {
                float v = i < n.Length ? n[i] : 0f;
                if (v < 0f) v = 0f;
                else if (v > 255f) v = 255f;
                int l = _lobe[i];
                _actSum[l] += v;
                // A cell counts as firing above 12 on the 0..255 scale.
                if (v > 12f)
                {
                    _fires[l]++;
                    firing++;
                }
            }
            Fires = firing;
            _nlp = lobes;
            for (int l = 0; l < lobes; l++)
            {
                float rx = _cx[l] * cyw + _cz[l] * syw;
                float rz = -_cx[l] * syw + _cz[l] * cyw;
                float ry = _cy[l] * ct - rz * stt;
                // Lobe activity is mean cell activity over 90, clamped to 1; a lobe of 10 cells
                // averaging 45 gives 0.5. It divides by size, not by cells actually placed.
                float a = Mathf.Clamp01(_actSum[l] / (System.Math.Max(1, _size[l]) * 90f));
                _lp[l] = new LP
                {
                    X = cx0 + rx * scaleX,
                    Y = cyy - ry * scaleY,
                    D = rz,
                    R = _rad[l] * 1.25f * Mathf.Abs(scaleX),
                    Act = a,
                    Fires = _fires[l]
                };
                _lpD[l] = rz;
                _lpOrder[l] = l;
            }
            // Sorting puts far lobes first in _lpOrder; _lp itself stays indexed by lobe.
            System.Array.Sort(_lpD, _lpOrder, 0, lobes);
        }

        /// <summary>
        /// Draws each lobe hull, far to near, as a faint filled disc with a rim whose stroke
        /// arguments depend on selection and role, plus an extra ring for role 2 and for copies.
        /// </summary>
        private void Shells(Canvas2D c, int mode, int sel)
        {
            // Hulls are at full strength in structure mode and half strength otherwise.
            float k = mode == M_STRUCTURE ? 1f : 0.5f;
            for (int n = 0; n < _nlp; n++)
            {
                int ix = _lpOrder[n];
                LP p = _lp[ix];
                bool picked = sel == ix;
                float hue = _hueNow[ix];
                float depth = (p.D + 1f) / 2f;
                float fill = (0.03f + p.Act * 0.075f) * k * (0.45f + depth * 0.55f);
                // With a selection, the picked hull gets at least 0.13 fill and others drop to
                // 30%.
                if (sel >= 0) fill = picked ? Mathf.Max(fill, 0.13f) : fill * 0.3f;
                c.FillCircle(p.X, p.Y, p.R, Canvas2D.Hsla(hue, 80f, 58f, fill));
                Color rim = Canvas2D.Hsla(hue, 85f, 66f, (0.1f + p.Act * 0.3f) * k * (sel >= 0 && !picked ? 0.3f : 1f));
                int role = _role[ix];
                if (picked) c.StrokeCircle(p.X, p.Y, p.R, rim, 1.6f, 0f, 0f);
                else if (role == 0) c.StrokeCircle(p.X, p.Y, p.R, rim, 1f, 3f, 5f);
                else c.StrokeCircle(p.X, p.Y, p.R, rim, 1f, 0f, 0f);
                if (role == 2) c.StrokeCircle(p.X, p.Y, p.R * 1.1f, rim, 0.8f, 0f, 0f);
                if (_origin[ix] == 2)
                    c.StrokeCircle(p.X, p.Y, p.R * 1.14f, Canvas2D.Hsla(hue, 90f, 72f, (0.16f + p.Act * 0.2f) * (sel >= 0 && !picked ? 0.3f : 1f)), 0.9f, 2f, 3f);
            }
        }

        // A line from each copied lobe to the lobe it was copied from.
        private void Kin(Canvas2D c, int mode, int sel)
        {
            // Each copied lobe with a resolved parent gets a curve from the parent's centre to its
            // own, bowed sideways, with a dot marking the copy end.
            c.SetBlend(Canvas2D.Blend.Lighter);
            for (int ix = 0; ix < _L; ix++)
            {
                int parent = _parentIx[ix];
                if (_origin[ix] != 2 || parent < 0) continue;
                LP p0 = _lp[parent];
                LP p1 = _lp[ix];
                float dim = sel >= 0 && sel != ix && sel != parent ? 0.3f : 1f;
                float gain = mode == M_GENES ? 1f : 0.55f;
                float midX = (p0.X + p1.X) / 2f;
                float midY = (p0.Y + p1.Y) / 2f;
                // The perpendicular of the parent-to-copy direction, normalised, is the side the
                // curve bows toward.
                float nx = -(p1.Y - p0.Y);
                float ny = p1.X - p0.X;
                float len = Mathf.Max(1f, Mathf.Sqrt(nx * nx + ny * ny));
                nx /= len;
                ny /= len;
                // Bow grows with length but is capped at 22 pixels; a 100-pixel link would want 24
                // and gets 22.
                float bend = Mathf.Min(22f, len * 0.18f + 6f);
                float hue = _hueNow[ix];
                c.Quad(p0.X, p0.Y, midX + nx * bend, midY + ny * bend, p1.X, p1.Y, Canvas2D.Hsla(hue, 95f, 72f, 0.42f * gain * dim), 1.3f);
                c.FillCircle(p1.X, p1.Y, 2.6f, Canvas2D.Hsla(hue, 100f, 84f, 0.7f * gain * dim));
            }
            c.SetBlend(Canvas2D.Blend.Over);
        }

        /// <summary>
        /// Draws each merged tract as three bowed strands from source to destination, with a
        /// direction arrow in structure mode or on links touching the selection, and a moving pulse
        /// on busy tracts.
        /// </summary>
        private void Tracts(Canvas2D c, float T, int mode, int sel)
        {
            c.SetBlend(Canvas2D.Blend.Lighter);
            for (int t = 0; t < _nf; t++)
            {
                int src = _fa[t];
                int dst = _fb[t];
                LP p0 = _lp[src];
                LP p1 = _lp[dst];
                // Tract brightness follows the source lobe's activity, floored at 0.03 so idle
                // tracts stay faintly visible.
                float act = Mathf.Max(p0.Act, 0.03f);
                float dim = sel >= 0 && src != sel && dst != sel ? 0.22f : 1f;
                float gain = (mode == M_STRUCTURE ? 1.6f : mode == M_SIGNALS ? 0.5f : 1f) * dim;
                float hue = _hueNow[src];
                // Thickness grows with log10 of dendrite count, saturating near 4000; 1000
                // dendrites give 0.7 + 0.9 * 3 / 3.6 = 1.45.
                float thick = 0.7f + 0.9f * Mathf.Clamp01(Mathf.Log10(Mathf.Max(1, _fd[t])) / 3.6f);
                float midX = (p0.X + p1.X) / 2f;
                float midY = (p0.Y + p1.Y) / 2f;
                float nx = -(p1.Y - p0.Y);
                float ny = p1.X - p0.X;
                float len = Mathf.Max(1f, Mathf.Sqrt(nx * nx + ny * ny));
                nx /= len;
                ny /= len;
                for (int q = -1; q <= 1; q++)
                {
                    // Strands bow -1, 0 and +1 times the offset, so the middle strand is a
                    // straight line and the outer two flank it, capped at 26 pixels apart.
                    float bend = q * Mathf.Min(26f, len * 0.05f + 8f);
                    c.Quad(p0.X, p0.Y, midX + nx * bend, midY + ny * bend, p1.X, p1.Y,
                        Canvas2D.Hsla(hue, 90f, 66f, (0.035f + act * 0.16f) * gain),
                        (q == 0 ? 1.6f : 0.9f) * (0.6f + act) * thick);
                }
                // direction arrow along the middle strand
                if (mode == M_STRUCTURE || (sel >= 0 && dim == 1f))
                {
                    float along = 0.64f;
                    float back = 1f - along;
                    // Point at 0.64 along the outer-strand quadratic curve using the middle point
                    // as control; the tangent below is the curve's derivative there, so the
                    // arrowhead follows the bend.
                    float ax = back * back * p0.X + 2f * back * along * midX + along * along * p1.X;
                    float ay = back * back * p0.Y + 2f * back * along * midY + along * along * p1.Y;
                    float tx = 2f * back * (midX - p0.X) + 2f * along * (p1.X - midX);
                    float ty = 2f * back * (midY - p0.Y) + 2f * along * (p1.Y - midY);
                    float tl = Mathf.Max(0.001f, Mathf.Sqrt(tx * tx + ty * ty));
                    tx /= tl;
                    ty /= tl;
                    float head = 5.5f;
                    Color col = Canvas2D.Hsla(hue, 95f, 78f, 0.5f * dim);
                    // Two arrowhead barbs are drawn back from the point at ±0.6 of the head length
                    // sideways.
                    c.Line(ax, ay, ax - tx * head + ty * head * 0.6f, ay - ty * head - tx * head * 0.6f, col, 1.1f, false);
                    c.Line(ax, ay, ax - tx * head - ty * head * 0.6f, ay - ty * head + tx * head * 0.6f, col, 1.1f, false);
                }
                // a pulse of light travelling the pathway
                if (act > 0.1f)
                {
                    // Busier tracts pulse faster; each tract's phase is offset by 0.27 so pulses
                    // do not line up.
                    float ph = (T * (0.35f + act * 1.1f) + t * 0.27f) % 1f;
                    float rest = 1f - ph;
                    float px = rest * rest * p0.X + 2f * rest * ph * midX + ph * ph * p1.X;
                    float py = rest * rest * p0.Y + 2f * rest * ph * midY + ph * ph * p1.Y;
                    c.FillCircle(px, py, 1.4f + act * 2.6f, Canvas2D.Hsla(hue, 100f, 84f, act * 0.85f * dim));
                }
            }
            c.SetBlend(Canvas2D.Blend.Over);
        }

        /// <summary>
        /// Three concentric floor rings at a third, two thirds and full size, flattened by the tilt
        /// cosine, plus a horizontal scan band.
        /// </summary>
        private static void Grid(Canvas2D c, float cx, float cy, float sx, float sy, float ct, float T, float H)
        {
            Color ring = Canvas2D.Hsla(195f, 80f, 60f, 0.07f);
            for (int k = 1; k <= 3; k++)
            {
                float f = k / 3f;
                c.StrokeEllipse(cx, cy, Mathf.Abs(sx * 1.15f * f), Mathf.Abs(sy * 1.15f * f * ct), ring, 1f);
            }
            // The band sweeps from 1.2 scale units above the centre to 1.2 below, repeating every
            // 1 / 0.22 ≈ 4.5 units of T.
            float sweep = T * 0.22f % 1f;
            float y = cy - sy * 1.2f + sweep * sy * 2.4f;
            c.FillBandV(0f, y - 18f, W, 36f, Canvas2D.Hsla(190f, 90f, 70f, 0f), Canvas2D.Hsla(190f, 90f, 70f, 0.055f));
        }

        private static void Hud(Canvas2D c, float w, float h)
        {
            // Bracket inset and arm length scale with width, at least 6 and 10 pixels; at width
            // 560 they are 8 and 17.
            float inset = Mathf.Max(6f, Mathf.Round(w * 0.014f));
            float len = Mathf.Max(10f, Mathf.Round(w * 0.03f));
            c.Brackets(inset, len, Canvas2D.Hsla(190f, 85f, 66f, 0.34f), 1.2f);
        }

        /// <summary>
        /// Freezes any spin first so the drag starts from the angle on screen; a full canvas-width
        /// drag turns 4.2 radians.
        /// </summary>
        public void Drag(float dx, float dy, float T)
        {
            Hold(T);
            Yaw += dx / W * 4.2f;
            // Tilt is kept within ±1.35 radians so the view never flips over the top.
            Tilt = Mathf.Clamp(Tilt + dy / _ch * 3f, -1.35f, 1.35f);
        }

        public void ZoomAt(float factor, float px, float py)
        {
            float old = Zoom;
            // Zoom is kept within 0.55..6; when the clamp leaves it unchanged nothing moves.
            float next = Mathf.Clamp(Zoom * factor, 0.55f, 6f);
            if (Mathf.Approximately(old, next)) return;
            float cx0 = 280f + PanX;
            float cy0 = _ch * 0.53f + PanY;
            float k = next / old;
            // Shifts the centre so the point under the cursor stays put: zooming 1 to 2 at a point
            // 100 pixels right of centre moves PanX by -100, leaving that point still 100 pixels
            // right of the new centre's origin.
            PanX += (px - cx0) * (1f - k);
            PanY += (py - cy0) * (1f - k);
            Zoom = next;
            // Pan is clamped to a range that widens with zoom so the hologram cannot be pushed
            // entirely off screen.
            PanX = Mathf.Clamp(PanX, -308f * Zoom, 308f * Zoom);
            PanY = Mathf.Clamp(PanY, -0.55f * _ch * Zoom, 0.55f * _ch * Zoom);
        }

        /// <summary>
        /// Hit-tests screen point (x, y) against the hull positions from the last Draw and picks
        /// the nearest centre within 1.1 hull radii.
        /// </summary>
        public void Pick(float x, float y)
        {
            int best = -1;
            float bestDist = 1e+09f;
            for (int ix = 0; ix < _nlp; ix++)
            {
                LP p = _lp[ix];
                float dist = Mathf.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y));
                if (dist < p.R * 1.1f && dist < bestDist)
                {
                    bestDist = dist;
                    best = ix;
                }
            }
            // Tapping the lobe already selected clears the selection; a miss selects nothing.
            Select(best >= 0 && best == Sel ? -1 : best);
        }

        public void Select(int ix)
        {
            // Any out-of-range index becomes no selection.
            Sel = ix >= 0 && ix < _L ? ix : -1;
            ReadoutDirty = true;
        }

        public void SetMode(int m)
        {
            // Out-of-range modes are clamped to the first or last mode.
            Mode = m < 0 ? 0 : m >= MODES.Length ? MODES.Length - 1 : m;
            ReadoutDirty = true;
        }

        public int FirstOfOrigin(int origin)
        {
            for (int ix = 0; ix < _L; ix++)
            {
                // For copies only lobes with an instance id count, so lobes with origin 2 but no
                // instance are passed over.
                if (_origin[ix] == origin && (origin != 2 || _inst[ix] > 0)) return ix;
            }
            return -1;
        }

        public string NameOfLobe(int ix)
        {
            // Returns "-" for an index outside the current lobes.
            if (ix < 0 || ix >= _L) return "-";
            return _name[ix];
        }

        public int InstOfLobe(int ix)
        {
            // Returns -1 for an index outside the current lobes.
            if (ix < 0 || ix >= _L) return -1;
            return _inst[ix];
        }

        /// <summary>
        /// Role 2 and role 0 have their own text; any other role is described as hidden.
        /// </summary>
        private static string RoleText(int role)
        {
            switch (role)
            {
                case 2: return "output lobe -- the winning cell here becomes its next act";
                case 0: return "input lobe -- its senses write it every tick";
            }
            return "hidden lobe -- it computes with its own program";
        }

        public string OriginText(int ix)
        {
            if (_map == null || ix < 0 || ix >= _L) return "";
            LobeEntry lobe = _map.Lobes[ix];
            if (_origin[ix] == 0) return "one of the 13 every buddy has";
            if (_origin[ix] == 1) return "new in this species";
            // An origin-2 lobe without an instance id is described as grown by the buddy itself
            // rather than copied.
            if (lobe.Inst <= 0) return "grown by this buddy's own genes after it was born";
            // Names the resolved parent lobe, or falls back to the raw parent id when no lobe with
            // that instance was found.
            string parent = _parentIx[ix] >= 0 ? _name[_parentIx[ix]] : "lobe " + lobe.Parent.ToString();
            return "copied from " + parent + (lobe.BornGen > 0 ? ", GEN " + lobe.BornGen.ToString() : "");
        }

        // Up to five pathways into (or out of) a lobe, strongest first.
        private void TractList(StringBuilder sb, int ix, bool incoming)
        {
            // Lists the selected lobe's incoming or outgoing merged tracts by dendrite count, most
            // first, at most five, then how many were left out.
            int shown = 0;
            int total = 0;
            long ceiling = long.MaxValue;
            for (int t = 0; t < _nf; t++)
            {
                if ((incoming ? _fb[t] : _fa[t]) == ix) total++;
            }
            if (total == 0)
            {
                sb.Append("none");
                return;
            }
            // Selection by repeated maximum: each pass takes the largest key below the previous
            // pick, so no tract is listed twice without sorting.
            for (int k = 0; k < 5 && k < total; k++)
            {
                int best = -1;
                long bestKey = -1L;
                for (int t = 0; t < _nf; t++)
                {
                    if ((incoming ? _fb[t] : _fa[t]) != ix) continue;
                    // Key packs dendrite count and slot: count times 1000 plus 999 minus the slot,
                    // so equal counts list the earlier slot first; 12 dendrites in slot 3 give
                    // 12996.
                    long key = _fd[t] * 1000L + (999 - t % 1000);
                    if (key < ceiling && key > bestKey)
                    {
                        bestKey = key;
                        best = t;
                    }
                }
                if (best < 0) break;
                ceiling = bestKey;
                if (shown > 0) sb.Append(", ");
                int other = incoming ? _fa[best] : _fb[best];
                // Copies are named by their "copy" label so they stay apart from the lobe they
                // were copied from.
                sb.Append(_origin[other] == 2 ? _lblN[other] : _name[other]).Append(" (").Append(_fd[best]).Append(')');
                shown++;
            }
            if (total > shown) sb.Append(" +").Append(total - shown).Append(" more");
        }

        /// <summary>
        /// Rebuilds RSum, the detailed RHead/RText, the plain PHead/PText and the readout hue for
        /// the current selection and mode; it reads lobe activity from the projection of the last
        /// Draw.
        /// </summary>
        public void BuildReadout(Sim sim)
        {
            ReadoutDirty = false;
            ReadSerial++;
            StringBuilder sb = new StringBuilder(256);
            sb.Append(Summary);
            if (sim != null && sim.Alive)
            {
                // A live sim adds the firing count from the last LobeProj and its last action, or
                // "rest" when that index is out of range.
                sb.Append(" - ").Append(Fires).Append(" cells firing now, settling on \"")
                  .Append(sim.LastAction >= 0 && sim.LastAction < Norvanor.ACTIONS.Length ? Norvanor.ACTIONS[sim.LastAction] : "rest")
                  .Append('"');
            }
            else if (sim != null)
            {
                sb.Append(" - the hologram is dark: buddy has passed on");
            }
            RSum = sb.ToString();
            if (_map == null || _L == 0)
            {
                RHead = "no brain to read";
                RText = "";
                RHue = 190;
                PHead = "No brain to read.";
                PText = "";
                return;
            }
            // With no selection the readout shows the mode note; genes mode uses the "new" origin
            // hue.
            if (Sel < 0 || Sel >= _L)
            {
                RHead = MODE_NOTE[Mode];
                RText = "";
                RHue = Mode == M_GENES ? ORIGIN_HUE[1] : 190;
                PHead = Mode >= 0 && Mode < MODE_PLAIN.Length ? MODE_PLAIN[Mode] : RHead;
                PText = "";
                return;
            }
            LobeEntry lobe = _map.Lobes[Sel];
            LP p = _lp[Sel];
            int kind = _kind[Sel];
            RHue = Mathf.RoundToInt(HueOf(Sel));
            // Kinds outside the table get a generic title and description built from the map's
            // kind string.
            string[] info = kind >= 0 ? KIND_INFO[kind]
                : new string[] { lobe.Kind ?? "lobe", "a lobe this buddy's own genes grew after it was born" };
            RHead = (_origin[Sel] == 2 ? _lblN[Sel] : _name[Sel]).ToUpperInvariant() + " - " + info[0]
                + (_origin[Sel] == 2 ? " (a copy)" : "");
            sb.Length = 0;
            sb.Append(info[1]).Append('\n');
            sb.Append("role: ").Append(RoleText(lobe.Role)).Append('\n');
            sb.Append("origin: ").Append(OriginText(Sel)).Append(lobe.Inst > 0 ? "  (instance " + lobe.Inst.ToString() + ")" : "").Append('\n');
            int grid = lobe.W * lobe.H;
            sb.Append("size: ").Append(lobe.W).Append(" x ").Append(lobe.H).Append(" = ").Append(grid).Append(" cells");
            // Cells beyond the W x H grid are reported as grown.
            if (lobe.Size > grid) sb.Append(" + ").Append(lobe.Size - grid).Append(" grown");
            sb.Append("   place ").Append(lobe.X.ToString("0.00", CultureInfo.InvariantCulture))
              .Append(", ").Append(lobe.Y.ToString("0.00", CultureInfo.InvariantCulture))
              .Append(", ").Append(lobe.Z.ToString("0.00", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("program: ").Append(string.IsNullOrEmpty(lobe.Program)
                ? (lobe.Role == 0 ? "none (an input lobe is written by its senses)" : "none")
                : lobe.Program).Append('\n');
            if (lobe.Learn == null)
            {
                sb.Append("learning: today's learning numbers (this lobe has no learning genes of its own)\n");
            }
            else
            {
                // Learning genes are compared with the founder values for the lobe's role; a gene
                // differing by more than 1e-6 counts and is starred below.
                float[] founder = MindLearn.Decode(MindLearn.Founder(lobe.Role));
                int differ = 0;
                for (int g = 0; g < lobe.Learn.Length; g++)
                {
                    if (founder != null && g < founder.Length && Mathf.Abs(lobe.Learn[g] - founder[g]) > 1e-06f) differ++;
                }
                sb.Append("learning genes (").Append(differ == 0 ? "all today's" : differ.ToString() + " differ from today's, marked *").Append("):");
                for (int g = 0; g < lobe.Learn.Length; g++)
                {
                    // Genes are printed six to a line, each with its name or "g" plus its index
                    // when the name table is shorter.
                    if (g % 6 == 0) sb.Append("\n  ");
                    else sb.Append("   ");
                    sb.Append(g < MindLearn.NAMES.Length ? MindLearn.NAMES[g] : "g" + g.ToString())
                      .Append(' ').Append(lobe.Learn[g].ToString("0.####", CultureInfo.InvariantCulture));
                    if (founder != null && g < founder.Length && Mathf.Abs(lobe.Learn[g] - founder[g]) > 1e-06f) sb.Append('*');
                }
                sb.Append('\n');
            }
            sb.Append("in: ");
            TractList(sb, Sel, true);
            sb.Append('\n');
            sb.Append("out: ");
            TractList(sb, Sel, false);
            sb.Append('\n');
            int pct = Mathf.RoundToInt(p.Act * 100f);
            // Activity percentage buckets: above 55 working hard, above 22 active, above 6 ticking
            // over, else quiet; 0.3 activity gives 30%, active.
            string pace = pct > 55 ? "working hard" : pct > 22 ? "active" : pct > 6 ? "ticking over" : "quiet";
            sb.Append("now: ").Append(p.Fires).Append(" of ").Append(_nCell[Sel]).Append(" cells firing - ")
              .Append(pct).Append("% output - ").Append(pace).Append("   (click it again to clear)");
            RText = sb.ToString();

            // the plain-language version
            PHead = RHead;
            sb.Length = 0;
            // The description is capitalised and ended with a full stop for the plain-language
            // text.
            if (!string.IsNullOrEmpty(info[1]))
                sb.Append(char.ToUpperInvariant(info[1][0])).Append(info[1], 1, info[1].Length - 1).Append('.').Append('\n');
            int origin = _origin[Sel];
            if (origin == 0) sb.Append("Every buddy has this part.");
            else if (origin == 1) sb.Append("New in its kind -- its family grew it.");
            else if (lobe.Inst <= 0) sb.Append("It grew this part itself.");
            else sb.Append("A copy of its ").Append(_parentIx[Sel] >= 0 ? _name[_parentIx[Sel]] : "other").Append(" part, made by a change in its genes.");
            // The plain version repeats the activity bucket, but calls the middle band "busy".
            sb.Append('\n').Append("Now: ")
              .Append(pct > 55 ? "working hard" : pct > 22 ? "busy" : pct > 6 ? "ticking over" : "quiet")
              .Append(" (").Append(p.Fires).Append(" of ").Append(_nCell[Sel]).Append(" cells firing). Tap it again to close.");
            PText = sb.ToString();
        }

        public string SelectedLine()
        {
            // Gives "none" when no map or no valid selection.
            if (_map == null || Sel < 0 || Sel >= _L) return "none";
            return "#" + Sel.ToString() + " \"" + _lblN[Sel] + "\" (" + OriginText(Sel)
                + (_inst[Sel] > 0 ? ", instance " + _inst[Sel].ToString() : "") + ")";
        }

        /// <summary>
        /// Indexed by Mode; order must match the M_ constants.
        /// </summary>
        public static readonly string[] MODES = new string[] { "activity", "signals", "structure", "growth", "genes" };
        /// <summary>
        /// Long mode notes shown as the readout heading when nothing is selected, indexed by Mode.
        /// </summary>
        public static readonly string[] MODE_NOTE = new string[]
        {
            "ACTIVITY - every cell lit by how hard it is firing. Click a lobe to read its program.",
            "SIGNALS - the live synapses take the foreground: three times the connections, and a far lower bar to be drawn.",
            "STRUCTURE - the anatomy. Lobe hulls and the pathways between them (thicker = more dendrites), with the cells pulled back.",
            "GROWTH - gold is a neuron this creature GREW for itself; blue is one it was born with.",
            "GENES - where each lobe came from: blue = one of the 13 every buddy has, gold = new in this species, magenta = copied from another lobe by a mutation (a line joins a copy to its parent)."
        };
        /// <summary>
        /// Base hue per kind index, used by Rebuild; it has the same 24 entries as KIND_INFO.
        /// </summary>
        public static readonly int[] KIND_HUE = new int[] { 190, 165, 150, 205, 172, 210, 186, 255, 45, 278, 320, 60, 265, 12, 122, 92, 340, 46, 42, 50, 38, 54, 34, 8 };
        /// <summary>
        /// Title and description per kind index, in the same order as KIND_HUE.
        /// </summary>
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
        /// Hue per clamped origin: founder, new, copied.
        /// </summary>
        private static readonly int[] ORIGIN_HUE = new int[] { 205, 46, 322 };
        public static readonly string[] ORIGIN_NAME = new string[] { "founder", "new", "copied" };
        /// <summary>
        /// Plain-language mode captions, indexed by Mode, used as PHead when nothing is selected.
        /// </summary>
        public static readonly string[] MODE_PLAIN = new string[]
        {
            "Every dot is a brain cell -- the brighter, the busier. Tap a part to read it.",
            "The links between its brain cells that are busy right now.",
            "The parts of its brain and the paths between them -- a thicker path carries more.",
            "Gold cells it grew for itself; blue cells it was born with.",
            "Where each part came from: blue = every buddy has it, gold = new in its kind, pink = copied by a change in its genes."
        };

        /// <summary>
        /// Projected state of one lobe for the current frame: screen centre, depth, screen radius,
        /// activity 0..1 and firing cell count.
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
