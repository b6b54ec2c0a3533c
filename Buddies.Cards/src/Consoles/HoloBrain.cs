using System;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Cards.Consoles
{
    /// <summary>
    /// HOLO-BRAIN - buddy's brain as a drawn hologram. Every one of the creature's neurons sits inside its
    /// lobe's region of a unit brain, projected through a slowly turning 3D turntable; cells lit by how hard
    /// they are firing, the synapses on top of the anatomy. Mode cycles the reading (activity / signals /
    /// structure / growth); tap a lobe to read its name, what it does, and how many of its cells are firing
    /// right now. The cell cloud is seeded, so it stays the same cloud from one repaint to the next. The
    /// canvas is 560x430.
    /// </summary>
    public sealed class HoloBrain
    {
        public const float W = 560f;
        public const float H = 430f;
        private const float HOLO_GLOW = 0.5f;
        private const float SPIN_RATE = 0.12f;
        private const int CONCEPT = 7;
        public static readonly string[] MODES = { "activity", "signals", "structure", "growth" };

        /// <summary>The page's own reading of each mode, shown below the graph when no region is picked.</summary>
        public static readonly string[] MODE_NOTE =
        {
            "ACTIVITY - every cell lit by how hard it is firing. Tap any region to read it.",
            "SIGNALS - the live synapses take the foreground: three times the connections, and a far lower bar to be drawn.",
            "STRUCTURE - the anatomy. Lobe hulls and the pathways between them, with the cells pulled back.",
            "GROWTH - gold is a neuron this creature GREW for itself; blue is one it was born with."
        };

        // each lobe's centre in a unit brain
        private static readonly float[][] LOBE3D =
        {
            new[] { -0.55f,  0.55f, -0.15f }, // backstory
            new[] {  0.55f,  0.55f, -0.15f }, // world
            new[] {  0.38f, -0.55f, -0.25f }, // language in
            new[] { -0.82f,  0.10f,  0.16f }, // needs
            new[] {  0.00f,  0.30f,  0.55f }, // integration
            new[] { -0.38f, -0.55f, -0.25f }, // attention
            new[] {  0.82f,  0.15f, -0.10f }, // spatial
            new[] {  0.00f,  0.00f,  0.12f }, // category
            new[] {  0.00f, -0.26f,  0.86f }, // action
            new[] {  0.00f,  0.62f, -0.55f }, // memory
            new[] {  0.30f,  0.32f, -0.72f }, // social
            new[] {  0.00f, -0.66f, -0.45f }, // metacognitive
            new[] { -0.30f,  0.32f, -0.72f }  // identity
        };

        // buddy's established lobe palette, in lobe-id order
        public static readonly int[] LOBE_HUE = { 190, 165, 150, 205, 172, 210, 186, 255, 45, 278, 320, 60, 265 };

        public static readonly string[][] LOBE_INFO =
        {
            new[] { "inner weather", "what buddy feels chemically -- its own body state" },
            new[] { "things nearby", "what it sees around it: food, toy, seed, rock, thorn" },
            new[] { "your words", "the word it is hearing from you right now (fades fast)" },
            new[] { "its needs", "hunger, fatigue, pain, fear, loneliness, boredom, curiosity" },
            new[] { "scratchpad", "blends signals together on the way to a decision" },
            new[] { "focus", "the one thing buddy has fixed on -- what it will go to, eat, play with, or avoid" },
            new[] { "where things are", "near or far, left or right, underfoot" },
            new[] { "meaning", "where senses, needs and words come together into what matters" },
            new[] { "what it does", "the winning cell here becomes buddy's next action" },
            new[] { "memory", "moments that mattered enough to remember" },
            new[] { "not alone", "its sense of company when you are present" },
            new[] { "surprise", "how much the world differs from what it expected" },
            new[] { "sense of self", "its own mood, body and life-stage, felt from the inside" }
        };

        // the pathways between lobes, as lobe-id pairs (from, to)
        private static readonly int[][] FLOW =
        {
            new[] { 6, 7 }, new[] { 1, 7}, new[] { 3, 7 }, new[] { 0, 7 }, new[] { 2, 7 }, new[] { 12, 7 },
            new[] { 9, 7 }, new[] { 7, 8 }, new[] { 4, 8 }
        };

        public int Mode;            // index into MODES
        private int _N = -1;        // neuron count the projection was built for
        private readonly LP[] _lp = new LP[13];
        private readonly int[] _lpOrder = new int[13];
        private readonly float[] _lpD = new float[13];
        private readonly int[] _byId = new int[13];
        private int _nlp;

        // the turntable - its angle, the clock offset used while spinning, the viewing tilt, and the selected
        // lobe (-1 = none)
        public int Sel = -1;
        public float Yaw, Yaw0, Tilt = 0.42f;
        public float Zoom = 1f, PanX, PanY; // pinch + two-finger drag; scales and shifts the whole hologram
        public bool Spin = true;

        private float[] _x, _y, _z, _sx, _sy, _d, _dk;
        private int[] _lobe, _order;

        /// <summary>The turn angle at this moment - a clock while spinning, Yaw once a drag has taken over.</summary>
        public float YawNow(float T) => Spin ? Yaw0 + T * SPIN_RATE : Yaw;

        /// <summary>Stop the spin (a drag); the angle it reached is the angle the hand leaves it on.</summary>
        public void Hold(float T) { if (Spin) { Yaw = YawNow(T); Spin = false; } }
        public void SetSpin(bool on, float T)
        {
            // Yaw0 is chosen so that YawNow(T) equals Yaw at this moment; the spin resumes with no
            // jump.
            if (on) { Yaw0 = Yaw - T * SPIN_RATE; Spin = true; }
            else Hold(T);
        }

        /// <summary>The one-tap reset: the turntable's resting tilt, unzoomed, centred, unturned and spinning.</summary>
        public void ResetView(float T)
        {
            Yaw = 0f;
            // Sets YawNow(T) to zero at the moment of the reset.
            Yaw0 = -T * SPIN_RATE;
            Tilt = 0.42f;
            Zoom = 1f;
            PanX = PanY = 0f;
            Spin = true;
        }

        private void Build(Sim sim)
        {
            Brain b = sim.Brain;
            int n = b.NeuronCount > 0 ? b.NeuronCount : sim.Neurons.Length;
            _N = n;
            _x = new float[n]; _y = new float[n]; _z = new float[n]; _lobe = new int[n];
            _sx = new float[n]; _sy = new float[n]; _d = new float[n]; _dk = new float[n]; _order = new int[n];
            uint s = 0x1234567u; // fixed seed, so every build gives the same cloud
            // Cells per lobe are counted before any is placed, so every cell of a lobe shares one
            // radius. Untagged cells are not counted here, even though LobeOf later folds them
            // into the concept lobe.
            var cnt = new int[Norvanor.LOBES.Length];
            for (int i = 0; i < n; i++)
            {
                int l = b.NeuronLobe != null && i < b.NeuronLobe.Length ? b.NeuronLobe[i] : -1;
                if (l >= 0 && l < cnt.Length) cnt[l]++;
            }
            for (int i = 0; i < n; i++)
            {
                int l = LobeOf(b, i);
                float[] c = LOBE3D[l];
                // Region radius grows with the square root of the lobe's cell count: 64 cells give
                // 0.14 + 0.11 = 0.25, 16 cells give 0.195. A lobe with no tagged cells is sized as
                // if it held 16.
                double r = 0.14 + 0.11 * Math.Sqrt((cnt[l] > 0 ? cnt[l] : 16) / 64.0); // the region grows with the lobe, like grey matter
                // Linear congruential step modulo 2^32 through uint wraparound; three draws per
                // cell, always in the same order, so the cloud is identical on every rebuild for
                // the same count.
                s = s * 1664525 + 1013904223;
                double u = (s / 4294967296.0) * Math.PI * 2;
                s = s * 1664525 + 1013904223;
                // Taking acos of a uniform value in [-1,1] spreads directions evenly over the
                // sphere rather than bunching them at the poles.
                double v = Math.Acos(2 * (s / 4294967296.0) - 1);
                s = s * 1664525 + 1013904223;
                // The cube root of a uniform draw spreads points evenly through the ball's volume;
                // a plain uniform radius would crowd them toward the centre.
                double w = r * Math.Pow(s / 4294967296.0, 1.0 / 3.0); // cbrt -> filled volume, edges blur together
                _x[i] = (float)(c[0] + w * Math.Sin(v) * Math.Cos(u));
                _y[i] = (float)(c[1] + w * Math.Cos(v));
                _z[i] = (float)(c[2] + w * Math.Sin(v) * Math.Sin(u));
                _lobe[i] = l;
            }
        }

        // a lobe id off the brain's own tag, with a missing or out-of-range one folded into the concept lobe
        private static int LobeOf(Brain br, int i)
        {
            int l = br.NeuronLobe != null && i < br.NeuronLobe.Length ? br.NeuronLobe[i] : CONCEPT;
            return l >= 0 && l < Norvanor.LOBES.Length ? l : CONCEPT;
        }

        /// <summary>The whole page: the dome behind the turntable, its axes, the synapses, the CELLS, the region field.</summary>
        public void Draw(Canvas2D c, Sim sim, BrainActivityReport ba, float T, string tier = "high")
        {
            c.RadialFillEllipse(W / 2f, 197.8f, 672f, H,
                Canvas2D.Rgba(10f, 31f, 58f, 1f), Canvas2D.Rgba(12f, 32f, 56f, 1f));

            Brain b = sim?.Brain;
            if (b == null || sim.Neurons == null) return;
            int bn = b.NeuronCount > 0 ? b.NeuronCount : sim.Neurons.Length;
            // Rebuilding only when the neuron count changes keeps the cloud still between frames;
            // a brain that grows cells gets a fresh layout.
            if (_N != bn) Build(sim);
            int n = _N;
            float[] act = sim.Neurons;

            float yaw = YawNow(T), tlt = Tilt;
            float cyw = Mathf.Cos(yaw), syw = Mathf.Sin(yaw), ct = Mathf.Cos(tlt), stt = Mathf.Sin(tlt);
            float zm = Zoom;
            float scaleX = 173.6f * zm, scaleY = 133.3f * zm;
            float cx0 = W / 2f + PanX, cy0 = 227.9f + PanY;

            // dome glow + its axes
            c.RadialFill(cx0, cy0, 235.2f, Canvas2D.Rgba(40f, 120f, 190f, 0.10f), Canvas2D.Rgba(40f, 120f, 190f, 0f));
            c.StrokeEllipse(cx0, cy0, Mathf.Abs(scaleX * 1.15f), Mathf.Abs(scaleY * 1.15f * ct),
                Canvas2D.Hsla(195f, 80f, 60f, 0.10f), 1f);

            // project every neuron once through the turntable, and sort them by depth
            for (int i = 0; i < n; i++)
            {
                // Yaw turns about the vertical axis, then tilt turns about the horizontal one.
                // LobeProj uses the same formula, so the chips sit over their cells.
                float xr = _x[i] * cyw + _z[i] * syw, zr = -_x[i] * syw + _z[i] * cyw;
                float yr = _y[i] * ct - zr * stt;
                _sx[i] = cx0 + xr * scaleX;
                // Screen y runs down, so the projected y is subtracted.
                _sy[i] = cy0 - yr * scaleY;
                _d[i] = zr; _dk[i] = zr; _order[i] = i;
            }
            // The sort reorders the key copy _dk together with _order; _d stays indexed by neuron
            // id for the depth shading below.
            System.Array.Sort(_dk, _order, 0, n); // far cells first, near cells on top

            LobeProj(ba, cyw, syw, ct, stt, scaleX, scaleY, cx0, cy0);

            string mode = MODES[Mode];
            int sel = Sel;
            Grid(c, cx0, cy0, scaleX, scaleY, ct, T);
            if (mode != "signals") Shells(c, mode, sel);
            Tracts(c, T, mode, sel);

            // synapses, additive
            c.SetBlend(Canvas2D.Blend.Lighter);
            int segs = 0;
            // The cap bounds the number of synapse lines drawn per frame, 330 in signals and 110
            // otherwise; the low tier scales these to about 148 and 49. Cells are scanned in id
            // order, so once the cap is hit the higher ids draw no synapse.
            float cap = (mode == "signals" ? 330 : 110) * (tier == "low" ? 0.45f : tier == "mid" ? 0.75f : 1f);
            float floor = mode == "signals" ? 0.07f : 0.14f;
            float surf = mode == "structure" ? 0.35f : 1f;
            int[][] inc = b.Incoming;
            int[] dsrc = b.DSrc;
            float[] dend = sim.Dendrites;
            var loose = sim.Loose;
            var pruned = sim.Pruned;
            for (int t = 0; t < n && segs < cap; t++)
            {
                // Activity is on a 0-255 scale; for example, with the 0.14 floor a cell needs
                // about 36 to have its synapse drawn.
                if ((t < act.Length ? act[t] : 0) / 255f < floor) continue;
                int[] ix = inc != null && t < inc.Length ? inc[t] : null;
                if (ix == null || ix.Length == 0) continue;

                // one connection per firing cell: its loudest live input, unless an input from another lobe
                // is at least 35% as loud, in which case that cross-lobe input is drawn instead
                int loudest = -1, crossFrom = -1;
                int tl = _lobe[t];
                float lo = 0, cr = 0;
                for (int qa = 0; qa < ix.Length; qa++)
                {
                    int q = ix[qa];
                    // Loose and pruned connections are skipped, so only live synapses can win.
                    if (loose != null && q < loose.Length && loose[q] != 0) continue;
                    if (pruned != null && q < pruned.Length && pruned[q] != 0) continue;
                    int p = dsrc[q];
                    // A connection's loudness is the source cell's activity times that
                    // connection's dendrite weight; an index past either array counts as zero.
                    float kv = (p < act.Length ? act[p] : 0) * (q < dend.Length ? dend[q] : 0);
                    if (kv > lo) { lo = kv; loudest = p; }
                    if (kv > cr && p < n && _lobe[p] != tl) { cr = kv; crossFrom = p; }
                }
                // Example: loudest 100 against a cross-lobe input of 40 gives 40 > 35, so the
                // cross-lobe one is drawn. This keeps inter-region traffic visible.
                if (crossFrom >= 0 && cr > 0.35f * lo) { loudest = crossFrom; lo = cr; }
                if (loudest < 0 || lo <= 0 || loudest >= n) continue;
                // The winning loudness reaches full brightness and width at 45.
                float use = Mathf.Clamp01(lo / 45f);
                int h = LOBE_HUE[_lobe[t]];
                float ax = _sx[loudest], ay = _sy[loudest], bx = _sx[t], by = _sy[t];
                // While a region is picked, synapses touching neither end in it fade to a faint
                // thread.
                if (sel >= 0 && _lobe[t] != sel && _lobe[loudest] != sel)
                {
                    c.Line(ax, ay, bx, by, Canvas2D.Hsla(h, 40, 50, 0.025f), 0.6f, false);
                }
                else
                {
                    c.Line(ax, ay, bx, by, Canvas2D.Hsla(h, 92, 62, (0.16f + use * 0.62f) * HOLO_GLOW * surf), 0.8f + use * 1.7f, false);
                    if (use > 0.55f) c.Line(ax, ay, bx, by, Canvas2D.Hsla(h, 100, 84, 0.26f * use * HOLO_GLOW * 0.7f), 0.55f, false);
                    // The t * 0.13 phase offset keeps neighbouring pulses from moving in step.
                    float f = (T * 0.8f + t * 0.13f) % 1f; // a charge pulse travelling the synapse
                    c.FillCircle(Mathf.Lerp(ax, bx, f), Mathf.Lerp(ay, by, f), 1.2f + use * 1.8f,
                        Canvas2D.Hsla(h, 100, 86, (0.4f + use * 0.5f) * HOLO_GLOW));
                }
                segs++; // additive pass is non-AA by design
            }

            // neurons, painterly depth order (farthest first) - additive
            int baseCount = b.BaseNeuronCount > 0 ? b.BaseNeuronCount : n;
            float surf2 = mode == "structure" ? 0.3f : mode == "signals" ? 0.55f : 1f;
            for (int pos = 0; pos < n; pos++)
            {
                int t = _order[pos];
                float a = (t < act.Length ? act[t] : 0) / 255f;
                // Depth maps rotated z from about -1..1 onto 0..1, so nearer cells come out larger
                // and brighter.
                float depth = (_d[t] + 1f) / 2f;
                // Cells at or above BaseNeuronCount were added after birth; if that count is zero,
                // no cell counts as grown.
                bool grown = t >= baseCount;
                float h = LOBE_HUE[_lobe[t]];
                float sat = 92, emph = surf2;
                if (mode == "growth")
                {
                    h = grown ? 46 : 205; sat = grown ? 96 : 40; emph = grown ? 1.35f : 0.42f;
                }
                if (sel >= 0)
                {
                    if (_lobe[t] == sel) emph *= 1.5f;
                    else { sat = 18; emph *= 0.34f; }
                }
                float rad = (1f + depth * 1.5f) * (0.7f + a * 1.8f) * (mode == "growth" && grown ? 1.35f : 1f);
                float v = (0.16f + a * 0.82f) * (0.55f + depth * 0.45f) * emph;
                // Cells this faint are skipped, which saves fill calls under the additive blend.
                if (v < 0.012f) continue;
                c.FillCircle(_sx[t], _sy[t], rad, Canvas2D.Hsla(h, sat, 60 + a * 26, Mathf.Min(1f, v)));
                if (a > 0.55f && emph > 0.5f)
                    c.FillCircle(_sx[t], _sy[t], rad * 0.5f, Canvas2D.Hsla(h, 95, 92, Mathf.Min(1f, a * 0.7f * emph)));
            }
            // The blend must return to None before the chips, or the text would add onto the glow.
            c.SetBlend(Canvas2D.Blend.Over);

            // region names: one chip per lobe at its projected position, far to near, drawn after the
            // additive passes so they can't wash them out
            float fz = Mathf.Round(12.04f * Mathf.Clamp(Mathf.Sqrt(Zoom), 0.85f, 1.6f)); // cap-chip name
            for (int pos = 0; pos < _nlp; pos++)
            {
                LP lp = _lp[_lpOrder[pos]];
                int h = LOBE_HUE[lp.Id];
                bool pubs = sel == lp.Id;
                float labAlpha = pubs ? 1f : sel >= 0 ? 0.3f : 0.34f + lp.Act * 0.62f;
                if (pubs)
                {
                    // a selection's plaque: corner brackets hugging the picked lobe
                    Color pc = Canvas2D.Hsla(h, 95, 72, 0.9f);
                    // The half-size of the bracket is 1.25 times the region radius with a floor of
                    // 16 px; each arm runs 34% of that.
                    float bx = Mathf.Max(16f, lp.R * 1.25f), k2 = bx * 0.34f;
                    c.Line(lp.X - bx, lp.Y - bx + k2, lp.X - bx, lp.Y - bx, pc, 1.2f, true);
                    c.Line(lp.X - bx, lp.Y - bx, lp.X - bx + k2, lp.Y - bx, pc, 1.2f, true);
                    c.Line(lp.X + bx - k2, lp.Y - bx, lp.X + bx, lp.Y - bx, pc, 1.2f, true);
                    c.Line(lp.X + bx, lp.Y - bx, lp.X + bx, lp.Y - bx + k2, pc, 1.2f, true);
                    c.Line(lp.X + bx, lp.Y + bx - k2, lp.X + bx, lp.Y + bx, pc, 1.2f, true);
                    c.Line(lp.X + bx, lp.Y + bx, lp.X + bx - k2, lp.Y + bx, pc, 1.2f, true);
                    c.Line(lp.X - bx + k2, lp.Y + bx, lp.X - bx, lp.Y + bx, pc, 1.2f, true);
                    c.Line(lp.X - bx, lp.Y + bx, lp.X - bx, lp.Y + bx - k2, pc, 1.2f, true);
                }
                c.Text(Norvanor.LOBES[lp.Id], lp.X, lp.Y - scaleY * 0.06f, fz,
                    Canvas2D.Hsla(h, 85, 64 + lp.Act * 26, labAlpha), TextAnchor.MiddleCenter);
            }

            Hud(c, ba, sim, mode);
        }

        /// <summary>The position cache the lobe chips read back out in depth order: turn each lobe's unit
        /// position through the same turntable the neurons take, and store it with how busy that lobe is and
        /// how many of its cells fire above 12 of 255.</summary>
        private void LobeProj(BrainActivityReport ba, float cyw, float syw, float ct, float stt,
            float scaleX, float scaleY, float cx0, float cyy)
        {
            _nlp = 0;
            // At most 13 lobes, the size of the LOBE3D and cache arrays, even if Norvanor.LOBES lists
            // more.
            for (int l = 0; l < Norvanor.LOBES.Length && l < 13; l++)
            {
                float[] c = LOBE3D[l];
                float xr = c[0] * cyw + c[2] * syw, zr = -c[0] * syw + c[2] * cyw, yr = c[1] * ct - zr * stt;
                LobeView lv = ba?.Lobes != null && l < ba.Lobes.Count ? ba.Lobes[l] : null;
                float act = 0;
                int fires = 0;
                if (lv != null && lv.Cells != null)
                {
                    double s = 0;
                    for (int k = 0; k < lv.Cells.Length; k++)
                    {
                        s += lv.Cells[k];
                        if (lv.Cells[k] > 12) fires++;
                    }
                    // Act is the summed cell activity over size times 90, clamped to 0..1. For
                    // example, 16 cells summing to 720 give 0.5. A Size of zero divides by 1.
                    act = Mathf.Clamp01((float)(s / (Math.Max(1, lv.Size) * 90.0)));
                }
                // With no report, or a size of zero, the region is drawn as if it held 16 cells.
                int size = lv != null ? (lv.Size > 0 ? lv.Size : 16) : 16;
                _lp[_nlp] = new LP { Id = l, X = cx0 + xr * scaleX, Y = cyy - yr * scaleY, D = zr,
                    R = (0.13f + 0.10f * Mathf.Sqrt(size / 64f)) * Mathf.Abs(scaleX) * 1.35f,
                    Act = act, Fires = fires, Size = size };
                // _byId maps a lobe id to its slot in _lp and stays valid after the depth sort,
                // because only _lpOrder is reordered.
                _byId[l] = _nlp;
                _lpD[_nlp] = zr;
                _lpOrder[_nlp] = _nlp;
                _nlp++;
            }
            System.Array.Sort(_lpD, _lpOrder, 0, _nlp); // far regions first, near chips on top
        }

        // each region's soft round blob, full strength in STRUCTURE and recessed to a faint bed in the other
        // modes that draw it (SIGNALS skips it)
        private void Shells(Canvas2D c, string mode, int sel)
        {
            float extra = mode == "structure" ? 1f : 0.5f;
            for (int pos = 0; pos < _nlp; pos++)
            {
                LP lp = _lp[_lpOrder[pos]];
                bool pubs = sel == lp.Id;
                int h = LOBE_HUE[lp.Id];
                float depth = (lp.D + 1f) / 2f;
                float fill = (0.030f + lp.Act * 0.075f) * extra * (0.45f + depth * 0.55f);
                // The picked region gets at least 0.13 fill so it stands out even when quiet; the
                // others drop to 30%.
                if (sel >= 0) fill = pubs ? Mathf.Max(fill, 0.13f) : fill * 0.3f;
                c.FillCircle(lp.X, lp.Y, lp.R, Canvas2D.Hsla(h, 80, 58, fill));
                Color ring = Canvas2D.Hsla(h, 85, 66, (0.10f + lp.Act * 0.30f) * extra * (sel >= 0 && !pubs ? 0.3f : 1f));
                if (pubs) c.StrokeCircle(lp.X, lp.Y, lp.R, ring, 1.6f, 0f, 0f);
                else c.StrokeCircle(lp.X, lp.Y, lp.R, ring, 1f, 3f, 5f);
            }
        }

        // the pathways between regions: three quadratic curves (a body and two bowed shoulders), lit by how
        // hard the source region is working, plus a charge notch that travels the road
        private void Tracts(Canvas2D c, float T, string mode, int sel)
        {
            c.SetBlend(Canvas2D.Blend.Lighter);
            for (int f = 0; f < FLOW.Length; f++)
            {
                // Reads _byId, so it relies on LobeProj having run this frame for every lobe named
                // in FLOW.
                LP A = _lp[_byId[FLOW[f][0]]], B = _lp[_byId[FLOW[f][1]]];
                // The 0.03 floor keeps an idle pathway faintly visible.
                float use = Mathf.Max(A.Act, 0.03f);
                float tractBase = sel >= 0 && A.Id != sel && B.Id != sel ? 0.22f : 1f;
                float m = (mode == "structure" ? 1.6f : mode == "signals" ? 0.5f : 1f) * tractBase;
                int h = LOBE_HUE[A.Id];
                float mx = (A.X + B.X) / 2, my = (A.Y + B.Y) / 2;
                // A unit normal to the A-B segment; the max(1, length) guard avoids a divide by
                // zero when the two chips overlap.
                float nx = -(B.Y - A.Y), ny = B.X - A.X;
                float nl = Mathf.Max(1f, Mathf.Sqrt(nx * nx + ny * ny));
                nx /= nl; ny /= nl;
                for (int k = -1; k <= 1; k++) // the two shoulders and the body
                {
                    // The shoulder bow is 5% of the length plus 8 px, capped at 26; for example, a
                    // 200 px road bows 18 px.
                    float off = k * Mathf.Min(26f, nl * 0.05f + 8f);
                    c.Quad(A.X, A.Y, mx + nx * off, my + ny * off, B.X, B.Y,
                        Canvas2D.Hsla(h, 90, 66, (0.035f + use * 0.16f) * m), (k == 0 ? 1.6f : 0.9f) * (0.6f + use));
                }
                if (use > 0.1f) // the charge notch, travelling the road
                {
                    float tt = (T * (0.35f + use * 1.1f) + f * 0.27f) % 1f;
                    float omt = 1f - tt;
                    // Quadratic Bezier at tt using the midpoint as the control point, so the notch
                    // follows the straight body curve (k = 0), not the shoulders.
                    float ex = omt * omt * A.X + 2 * omt * tt * mx + tt * tt * B.X;
                    float ey = omt * omt * A.Y + 2 * omt * tt * my + tt * tt * B.Y;
                    c.FillCircle(ex, ey, 1.4f + use * 2.6f, Canvas2D.Hsla(h, 100, 84, use * 0.85f * tractBase));
                }
            }
            c.SetBlend(Canvas2D.Blend.Over);
        }

        // the graticule drawn faint under the holo: a tilted ellipse at three depth levels and a scan band
        // sweeping down it - depth cues, not markers, so nothing reads as a thing buddy has
        private static void Grid(Canvas2D c, float cx, float cy, float sx, float sy, float ct, float T)
        {
            Color line = Canvas2D.Hsla(195, 80, 60, 0.07f);
            for (int i = 1; i <= 3; i++)
            {
                float f = i / 3f;
                c.StrokeEllipse(cx, cy, Mathf.Abs(sx * 1.15f * f), Mathf.Abs(sy * 1.15f * f * ct), line, 1f);
            }
            float k = (T * 0.22f) % 1f;
            float yy = cy - sy * 1.2f + k * sy * 2.4f;
            c.FillBandV(0f, yy - 18f, W, 36f, Canvas2D.Hsla(190, 90, 70, 0f), Canvas2D.Hsla(190, 90, 70, 0.055f));
        }

        /// <summary>The four corner brackets and the two mono readouts (cell count, the current action).</summary>
        private static void Hud(Canvas2D c, BrainActivityReport ba, Sim sim, string mode)
        {
            float bl = Mathf.Max(6, Mathf.Round(7.84f)), bz = Mathf.Max(10, Mathf.Round(14f + 2.8f));
            c.Brackets(bl, bz, Canvas2D.Hsla(190, 85, 66, 0.34f), 1.2f);
            float fsz = Mathf.Max(8, Mathf.Round(9 + 0.89f));
            c.Text(mode.ToUpperInvariant() + " - " + (ba != null ? ba.NeuronCount : 0) + " CELLS",
                bl + bz + 6, bl + 1, fsz, Canvas2D.Hsla(190, 80, 72, 0.55f), TextAnchor.UpperLeft);
            c.Text(sim.Alive ? "> " + (ba != null ? (ba.ActionName ?? "").ToUpperInvariant() : "") : "SIGNAL LOST",
                W - bl - bz - 6, bl + 1, fsz, Canvas2D.Hsla(45, 90, 70, 0.62f), TextAnchor.UpperRight);
        }

        /// <summary>Drag: orbit the turntable (stops the spin).</summary>
        public void Drag(float dx, float dy, float T)
        {
            Hold(T);
            Yaw += dx / W * 4.2f;
            // Tilt is held within ±1.35 rad, just short of a quarter turn, so the view never flips
            // over the pole.
            Tilt = Mathf.Clamp(Tilt + dy / H * 3f, -1.35f, 1.35f);
        }

        public void ZoomAt(float factor, float px, float py)
        {
            float oldZ = Zoom;
            // Zoom stays within 0.55..6; a pinch beyond either end changes nothing.
            float newZ = Mathf.Clamp(Zoom * factor, 0.55f, 6f);
            if (Mathf.Approximately(oldZ, newZ)) return;
            // keep the point under the finger at (px,py) fixed across the zoom
            float cx = W / 2 + PanX, cy = 227.9f + PanY;
            float ratio = newZ / oldZ;
            // Example: at 2x zoom with the finger 100 px right of centre, the pan moves 100 px
            // left, so the point under the finger stays put.
            PanX += (px - cx) * (1f - ratio);
            PanY += (py - cy) * (1f - ratio);
            Zoom = newZ;
            // Pan limits scale with zoom, so a zoomed-in view can be pushed further off-centre.
            PanX = Mathf.Clamp(PanX, -308f * Zoom, 308f * Zoom);
            PanY = Mathf.Clamp(PanY, -236.5f * Zoom, 236.5f * Zoom);
        }

        public void Pick(float x, float y)
        {
            int hit = -1;
            float best = 1e9f;
            for (int i = 0; i < _nlp; i++)
            {
                LP lp = _lp[i];
                float d = Mathf.Sqrt((x - lp.X) * (x - lp.X) + (y - lp.Y) * (y - lp.Y));
                // The hit area is 10% larger than the drawn region; where hits overlap, the
                // nearest centre wins.
                if (d < lp.R * 1.1f && d < best) { best = d; hit = lp.Id; }
            }
            // Tapping the region that is already picked clears the pick; a tap on empty space also
            // clears it.
            Sel = hit >= 0 && hit == Sel ? -1 : hit;
        }

        /// <summary>The page's word for the picked region, shown below the graph: its name and role, its cell
        /// count, how many cells are firing right now, and how busy it is. With nothing picked, the current
        /// mode's note.</summary>
        public void SelText(out string head, out string body, out string line, out int hue)
        {
            hue = 190;
            if (Sel < 0) { head = MODE_NOTE[Mode]; body = ""; line = ""; return; }
            string name = Norvanor.LOBES[Sel];
            hue = LOBE_HUE[Sel];
            string[] info = LOBE_INFO[Sel];
            LP lp = new LP(); // the projection's numbers for it (Act, firing cells)
            bool found = false;
            for (int i = 0; i < _nlp; i++)
            {
                if (_lp[i].Id == Sel) { lp = _lp[i]; found = true; break; }
            }
            int pct = found ? Mathf.RoundToInt(lp.Act * 100f) : 0;
            // Busyness words by output percentage: above 55, above 22, above 6, otherwise quiet.
            string how = pct > 55 ? "working hard" : pct > 22 ? "active" : pct > 6 ? "ticking over" : "quiet";
            head = name.ToUpperInvariant() + " - " + info[0];
            body = info[1];
            line = found ? lp.Size + " cells - " + lp.Fires + " firing right now - "
                + pct + "% output - " + how + "   (tap it again to clear)" : "-";
        }

        private struct LP
        {
            public int Id; public float X, Y, D, R, Act;
            public int Fires, Size;
        }
    }
}
