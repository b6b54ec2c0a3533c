/*
 * Draws an animated light aura around a creature rig in one of eight styles, chosen by a form
 * index clamped to 0–7. Each frame, Tick decays the flare level and derives brightness k and
 * scaled sizes from the rig. It then wraps one style routine between _p.Begin and _p.End and
 * copies the projection's quad count into Quads. Every style draws through the shared
 * EvoProjection and reads the time that Tick stores in _t, so the style routines only make sense
 * when called from Tick. Flare raises the level, which then fades on its own.
 */
using System;
using UnityEngine;

namespace Buddies.Evolution.View.Form
{
    public sealed class EvoFormAura
    {
        public const string ObjectName = "evo-form-light";

        private readonly EvoProjection _p;
        /// <summary>
        /// Both wing objects are built once and rewritten on every Aerial frame; only kind and side
        /// are fixed here, with left as side 0 and right as side 1.
        /// </summary>
        private readonly EvoWing _wl = new EvoWing { kind = 3, side = 0 };
        private readonly EvoWing _wr = new EvoWing { kind = 3, side = 1 };
        /// <summary>
        /// Flare level in 0–1, raised by Flare and decayed in Tick.
        /// </summary>
        private float _flare;
        private readonly int _form;
        /// <summary>
        /// Time of the current Tick, which every style routine uses for its animation phases.
        /// </summary>
        private float _t;

        public int Form => _form;
        /// <summary>
        /// Quad count taken from the projection after the last End; it stays 0 until the first
        /// Tick.
        /// </summary>
        public int Quads { get; private set; }

        /// <summary>
        /// Fixed value per form: forms 0–6 go through the table, and every other input, including 7
        /// and negative numbers, returns 36.
        /// </summary>
        public static int ExpectedBase(int form)
        {
            switch (form)
            {
                case 0: return 22;
                case 1: return 26;
                case 2: return 40;
                case 3: return 34;
                case 4: return 28;
                case 5: return 40;
                case 6: return 30;
                default: return 36;
            }
        }

        public EvoFormAura(Transform root, string key, int hue, int irisHue, int form)
        {
            // Out-of-range forms are clamped, so 9 becomes 7 (Slime) and -2 becomes 0 (Ring).
            _form = Math.Max(0, Math.Min(7, form));
            _p = new EvoProjection(root, key, hue, irisHue);
        }

        public float Level => _flare;

        /// <summary>
        /// Keeps the stronger of the current and the new level, so a weak flare never dims a strong
        /// one: at 0.6, Flare(0.4) leaves 0.6 and Flare(1.5) sets 1.
        /// </summary>
        public void Flare(float strength) => _flare = Mathf.Max(_flare, Mathf.Clamp01(strength));

        public void Destroy() => _p.Destroy();

        private static Vector3 V(double x, double y, double z) => new Vector3((float)x, (float)y, (float)z);
        /// <summary>
        /// Fractional part, always in [0,1), including for negative input: Frac(-0.25) is 0.75.
        /// </summary>
        private static float Frac(float x) => x - Mathf.Floor(x);

        public void Tick(float dt, float t, EvoRig rig, Vector3 eye, float worldScale,
            bool moving, float walkP, float face)
        {
            _t = t;
            // Exponential decay at 1.4 per second, so a level of 1.0 is about 0.25 one second
            // later. Below 0.004 it snaps to exactly 0 instead of shrinking without end.
            _flare *= Mathf.Exp(-dt * 1.4f);
            if (_flare < 0.004f) _flare = 0;
            float f = _flare;
            // Overall brightness: 0.55 with no flare and 1.0 at full flare.
            float k = 0.55f + 0.45f * f;

            _p.Begin(t, eye, worldScale, 1f);

            // Head radius grows with flare: 1.35 times the rig's value at rest and 1.8 times at
            // full flare.
            float rH = (float)rig.rH * (1.35f + 0.45f * f);
            float bw = (float)rig.bodyW * 0.75f;
            float bh = (float)rig.bodyH * 1.4f;
            float Ht = (float)rig.Ht;
            float floor = (float)rig.floorY;
            var c = V(rig.cxb, rig.bodyCy, 0);
            // Head centre, pushed forward in z by 0.3 of the scaled head radius.
            var hd = V(rig.headX, rig.headCy, rH * 0.3);
            // Base line width taken from the head radius; each style scales it further.
            float hw = EvoProjection.HW(rH);

            // Form 0, and anything else not listed, falls to Ring; forms 1–7 each have their own
            // routine.
            switch (_form)
            {
                case 1: Quad(c, bw, bh, rH, Ht, floor, moving, walkP, face, f, k, hw, rig); break;
                case 2: Aerial(c, bw, bh, rH, Ht, moving, f, k, rig); break;
                case 3: Serpent(c, bw, bh, rH, Ht, floor, hd, f, k, hw); break;
                case 4: Spider(c, bw, bh, rH, Ht, floor, moving, walkP, f, k, hw, rig); break;
                case 5: Shards(c, bw, bh, rH, f, k, hw); break;
                case 6: Stone(c, bw, bh, rH, f, k, hw); break;
                case 7: Slime(c, bw, bh, rH, Ht, floor, f, k); break;
                default: Ring(c, bw, bh, rH, Ht, hd, floor, moving, face, f, k, hw); break;
            }

            // LastQuads is read after End, so it reflects the drawing that was just closed.
            _p.End();
            Quads = _p.LastQuads;
        }

        private void Ring(Vector3 c, float bw, float bh, float rH, float Ht, Vector3 hd, float floor,
            bool moving, float face, float f, float k, float hw)
        {
            // A second, counter-rotating ring appears once flare exceeds 0.3.
            int n = f > 0.3f ? 2 : 1;
            for (int r = 0; r < n; r++)
            {
                float rx = bw * (2.3f + 0.5f * r), rz = bw * (1.8f + 0.4f * r);
                // This reduces to c.y + r·0.45·bh: ring 0 sits at body centre height and ring 1 is
                // offset by 0.45 body heights.
                float yc = c.y + r * bh * 0.9f - r * bh * 0.45f;
                var prev = new Vector3();
                var first = new Vector3();
                for (int i = 0; i < 12; i++)
                {
                    // Twelve points 30° apart; ring 0 turns at 0.5 rad/s and ring 1 at 0.7 rad/s
                    // in the other direction.
                    float a = _t * (0.5f + 0.2f * r) * (r == 0 ? 1f : -1f) + i * Mathf.PI * 2 / 12;
                    var q = new Vector3(c.x + Mathf.Cos(a) * rx, yc + Mathf.Sin(_t * 0.9f + i) * bh * 0.12f,
                        c.z + Mathf.Sin(a) * rz);
                    // Every third point (0, 3, 6, 9) uses the core colour. Glyph ids are 0–11 on
                    // ring 0 and 20–31 on ring 1, so the rings never share an id. Alpha swells and
                    // fades with sin(a) around the orbit.
                    _p.Glyph(q, rH * 0.05f, i + r * 20, i % 3 == 0 ? _p.Core : _p.Main, k * 0.85f * (0.7f + 0.3f * Mathf.Sin(a)));
                    // Only odd points connect back to their predecessor, which gives dashes 0–1,
                    // 2–3 … 10–11.
                    if (i > 0 && (i & 1) == 1) _p.Line(prev, q, hw * 0.6f, _p.Main, k * 0.35f, k * 0.35f);
                    if (i == 0) first = q;
                    prev = q;
                }
                // Ring 0 also gets a faint segment from point 11 back to point 0; ring 1 stays
                // open there.
                if (r == 0) _p.Line(prev, first, hw * 0.6f, _p.Main, k * 0.2f, k * 0.2f);
            }

            // Two afterimages trail the creature. When moving they sit 0.11 and 0.22 of Ht
            // opposite the facing direction; when still they drift slightly. Their brightness is
            // 0.22k and then 0.10k.
            for (int i = 1; i <= 2; i++)
            {
                float off = moving ? 0.11f * i * Ht : 0.02f * i * Ht * (0.5f + 0.5f * Mathf.Sin(_t * 1.1f + i));
                var p = new Vector3(-face * off, 0, -0.03f * Ht * i);
                float kk = k * (0.34f - 0.12f * i);
                _p.Glow(hd + p, rH * 2.2f, _p.Main, kk);
                _p.Glow(c + p, bw * 2.4f, _p.Main, kk);
                // Two accent glows under the body's sides, 0.04·Ht past the floor line.
                _p.Glow(new Vector3(c.x - bw * 0.5f, floor - 0.04f * Ht, c.z) + p, bw * 1.2f, _p.Accent, kk * 0.8f);
                _p.Glow(new Vector3(c.x + bw * 0.5f, floor - 0.04f * Ht, c.z) + p, bw * 1.2f, _p.Accent, kk * 0.8f);
            }
        }

        private void Quad(Vector3 c, float bw, float bh, float rH, float Ht, float floor, bool moving,
            float walkP, float face, float f, float k, float hw, EvoRig rig)
        {
            float lw = (float)rig.lgw;
            for (int side = 0; side < 2; side++)
            {
                float sx = side == 0 ? -1f : 1f;
                // The right leg runs half a cycle behind the left; the extra π/2 shifts where in
                // walkP the stride peaks.
                float ph = walkP * Mathf.PI * 2 + (side == 0 ? 0 : Mathf.PI) + Mathf.PI / 2;
                float stride = moving ? Mathf.Sin(ph) * bw * 0.55f : 0;
                // Lift is non-zero only while cos is positive, which is half of each cycle, and it
                // is subtracted from the floor coordinate to move the foot off the floor line.
                float lift = moving ? Mathf.Max(0f, Mathf.Cos(ph)) * Ht * 0.05f : 0;
                // Hips sit behind the body at z = -1.15·bw; the knee is placed at the midpoint
                // height, bent outward and back.
                var hip = new Vector3(c.x + sx * bw * 0.75f, c.y + bh * 0.7f, -bw * 1.15f);
                var foot = new Vector3(hip.x + sx * bw * 0.1f, floor - lift, hip.z - bw * 0.15f + stride);
                var knee = new Vector3(hip.x + sx * bw * 0.25f, (hip.y + foot.y) * 0.5f, hip.z - bw * 0.25f + stride * 0.5f);
                _p.LegTrace(hip, knee, foot, lw * (0.9f + 0.4f * f), side);
            }
            // Spine lines connect a point near body centre to each hip, using the same hip
            // positions as above.
            _p.Line(c + new Vector3(0, bh * 0.2f, -bw * 0.5f), new Vector3(c.x - bw * 0.75f, c.y + bh * 0.7f, -bw * 1.15f),
                hw * 0.8f, _p.Main, k * 0.5f, k * 0.5f);
            _p.Line(c + new Vector3(0, bh * 0.2f, -bw * 0.5f), new Vector3(c.x + bw * 0.75f, c.y + bh * 0.7f, -bw * 1.15f),
                hw * 0.8f, _p.Main, k * 0.5f, k * 0.5f);

            // Footprint trail of 8 prints, or 10 above flare 0.3.
            int n = f > 0.3f ? 10 : 8;
            // While moving, step runs from 0 to 1 twice per walk cycle and slides every print back
            // by up to one slot, so the trail appears to scroll; when idle it stays 0.
            float step = moving ? Frac(walkP * 2) : 0f;
            for (int i = 0; i < n; i++)
            {
                // Fade falls with distance: for n = 8, i = 0 and step 0 it is 1; for i = 7 and
                // step 0.5 it is (1 − 7.5/9)^1.5 ≈ 0.07.
                float fade = Mathf.Pow(1f - (i + step) / (n + 1), 1.5f);
                // Prints alternate left and right of centre and move back 0.9·bw each.
                var p = new Vector3(c.x + ((i & 1) == 0 ? -1f : 1f) * bw * 0.55f,
                    floor - 0.008f * Ht, -bw * (1.5f + (i + step) * 0.9f));
                // Glyph ids cycle through 3–6.
                _p.Glyph(p, rH * 0.07f, 3 + (i & 3), _p.Core, k * fade);
                _p.Glow(p, rH * 0.12f, _p.Main, k * fade * 0.6f);
            }
        }

        private void Aerial(Vector3 c, float bw, float bh, float rH, float Ht, bool moving,
            float f, float k, EvoRig rig)
        {
            // Beat rate and swing amplitude are much larger while moving (3.2 cycles/s, 0.85 rad)
            // than at rest (0.55 cycles/s, 0.16 rad).
            float beat = moving ? 3.2f : 0.55f;
            float amp = moving ? 0.85f : 0.16f;
            for (int s = 0; s < 2; s++)
            {
                var w = s == 0 ? _wl : _wr;
                float sx = s == 0 ? -1f : 1f;
                // The right wing lags by 0.15 rad, and flare shifts both phases by the same
                // amount.
                float ph = _t * beat * Mathf.PI * 2 + (s == 0 ? 0 : 0.15f) + f * 1f;
                // Wing angle swings around 0.62 rad; flare widens the swing by up to 0.3.
                float dpr = 0.62f + Mathf.Sin(ph) * (amp + f * 0.3f);
                var d = new Vector3(sx * Mathf.Cos(dpr), -Mathf.Sin(dpr), -0.3f);
                // Normalised by hand; the constant z of -0.3 keeps the length above zero.
                float len = Mathf.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
                // Every per-frame field of the reused wing is rewritten here, before _p.Wing is
                // called.
                w.rx = c.x + sx * bw * 0.75f; w.ry = c.y - bh * 0.7f; w.rz = -bw * 0.3f;
                w.dx = d.x / len; w.dy = d.y / len; w.dz = d.z / len;
                w.span = Ht * (0.5f + 0.12f * f); w.chord = w.span * 0.56f;
                w.fold = 0; w.phase = ph; w.seg = 0;
                _p.Wing(w, rH);
            }
            for (int i = 0; i < 6; i++)
            {
                // Each of six motes runs y from 0 to 1 on its own offset, travels 2.4 body
                // heights, and fades to 0 just before it wraps.
                float y = Frac(_t * 0.35f + i * 0.17f);
                float sx = (i & 1) == 0 ? -1f : 1f;
                var p = new Vector3(c.x + sx * (bw * 1.6f + Ht * 0.28f * (i % 3) * 0.5f),
                    c.y - bh * 0.5f + y * bh * 2.4f, -bw * (0.4f + 0.2f * (i % 3)));
                _p.Pixel(p, rH * 0.035f, (i % 2 == 0 ? _p.Core : _p.Accent), k * (1f - y));
            }
        }

        private void Serpent(Vector3 c, float bw, float bh, float rH, float Ht, float floor, Vector3 hd,
            float f, float k, float hw)
        {
            // A second coil, turning the opposite way and drawn in the accent colour, appears
            // above flare 0.3.
            int n = f > 0.3f ? 2 : 1;
            for (int r = 0; r < n; r++)
            {
                float d = r == 0 ? 1f : -1f;
                var prev = new Vector3();
                for (int i = 0; i < 26; i++)
                {
                    // 26 samples with s from 0 to 1 along a helix of 2.2 turns covering 0.98·Ht
                    // from just off the floor. The radius narrows from 2.1·bw to 1.6·bw with an 8%
                    // wobble.
                    float s = i / 25f;
                    float a = _t * 0.9f * d + s * Mathf.PI * 2 * 2.2f + r * 3.1f;
                    float rr = bw * (2.1f - 0.5f * s) * (1 + 0.08f * Mathf.Sin(_t * 2 + i));
                    var q = new Vector3(c.x + Mathf.Cos(a) * rr,
                        floor - 0.04f * Ht - s * Ht * 0.98f, Mathf.Sin(a) * rr * 0.9f);
                    if (i > 0)
                        _p.Line(prev, q, hw * (1.7f - 1.1f * s), r == 0 ? _p.Main : _p.Accent, k * 0.75f, k * 0.6f);
                    // A glyph is placed on every fourth sample: i = 0, 4, …, 24.
                    if ((i & 3) == 0)
                        _p.Glyph(q + new Vector3(0, -rH * 0.06f, 0), rH * 0.05f, i + r * 30, _p.Core, k * 0.85f);
                    prev = q;
                }
                // 13.823009 equals 2π·2.2, the helix angle at s = 1, and hr equals the unwobbled
                // radius there, so the head sits at the coil's far end.
                float ha = _t * 0.9f * d + 13.823009f + r * 3.1f;
                float hr = bw * 1.6f;
                var head = new Vector3(c.x + Mathf.Cos(ha) * hr, floor - 0.04f * Ht - Ht * 0.98f, Mathf.Sin(ha) * hr * 0.9f);
                _p.Glow(head, rH * 0.45f, _p.Core, k * 0.8f);
                _p.Glint(head + new Vector3(-rH * 0.07f, -rH * 0.04f, rH * 0.06f), rH * 0.07f, _p.Accent, k, r * 0.2f);
                _p.Glint(head + new Vector3(rH * 0.07f, -rH * 0.04f, rH * 0.06f), rH * 0.07f, _p.Accent, k, r * 0.2f + 0.1f);
                var tip = head + new Vector3(Mathf.Cos(ha + 1.6f) * rH * 0.3f, rH * 0.04f, Mathf.Sin(ha + 1.6f) * rH * 0.3f);
                // The tongue flickers with sin(9t) and fades to zero alpha at its tip.
                _p.Line(head, tip, hw * 0.6f, _p.Accent, k * 0.8f * (0.5f + 0.5f * Mathf.Sin(_t * 9f)), 0);
            }
        }

        private void Spider(Vector3 c, float bw, float bh, float rH, float Ht, float floor, bool moving,
            float walkP, float f, float k, float hw, EvoRig rig)
        {
            float lw = (float)rig.lgw;
            var r0 = new Vector3();
            var prevT = new Vector3();
            var mid0 = new Vector3();
            int n = 0;
            // Web hub: body x, just off the floor, at z 0.
            var head = new Vector3(c.x, floor - 0.01f * Ht, 0);
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int j = 0; j < 2; j++)
                {
                    float z = j == 0 ? 0.35f : -0.4f;
                    // Quarter-cycle gait offsets: left front 0, right front π/2, left back π,
                    // right back 3π/2.
                    float ph = walkP * Mathf.PI * 2 + (j * 2 + (sx > 0 ? 1 : 0)) * Mathf.PI / 2;
                    float stride = moving ? Mathf.Sin(ph) * bw * 0.4f : 0;
                    float lift = moving ? Mathf.Max(0f, Mathf.Cos(ph)) * Ht * 0.04f : 0;
                    var hip = new Vector3(c.x + sx * bw * 0.9f, c.y + (j == 0 ? -0.2f : 0.3f) * bh, z * bw);
                    var mid = new Vector3(c.x + sx * bw * (2.2f + 0.4f * j + 0.4f * f), c.y - bh * 1.1f, z * bw * 1.6f + stride * 0.5f);
                    var foot = new Vector3(c.x + sx * bw * (3.2f + 0.5f * j + 0.5f * f), floor - lift, z * bw * 2.4f + stride);
                    // n counts the legs 0–3 in the order left front, left back, right front, right
                    // back, and is passed as the leg index.
                    _p.LegTrace(hip, mid, foot, lw * (0.8f + 0.4f * f), n);
                    var footG = new Vector3(foot.x, floor - 0.012f * Ht, foot.z);
                    // Each foot after the first connects to the previous foot; the first foot is
                    // saved in mid0 so the chain can be closed after the loop.
                    if (n > 0) _p.Line(prevT, footG, hw * 0.55f, _p.Accent, k * 0.45f, k * 0.45f);
                    else mid0 = footG;
                    _p.Line(head, footG, hw * 0.5f, _p.Main, k * 0.5f, k * 0.15f);
                    _p.Glyph(footG, rH * 0.06f, n + 50, _p.Core, k * 0.8f);
                    prevT = footG;
                    if (n == 0) r0 = footG;
                    n++;
                }
            }
            // Closes the foot chain from the last foot (right back) to the first (left front).
            _p.Line(prevT, mid0, hw * 0.55f, _p.Accent, k * 0.45f, k * 0.45f);
            _p.Line(new Vector3(r0.x, r0.y, r0.z), prevT, hw * 0.4f, _p.Main, k * 0.25f, k * 0.25f);
        }

        private void Shards(Vector3 c, float bw, float bh, float rH, float f, float k, float hw)
        {
            // 5 crystals, or 7 above flare 0.3, spaced evenly, with orbit speeds of 0.6, 0.7 and
            // 0.8 by i % 3.
            int n = f > 0.3f ? 7 : 5;
            for (int i = 0; i < n; i++)
            {
                float a = _t * (0.6f + 0.1f * (i % 3)) + i * Mathf.PI * 2 / n;
                float r = bw * (2f + 0.3f * (i & 1)) * (1f + 0.25f * f);
                // The orbit is flattened to 0.8 in z; the radius alternates between 2·bw and
                // 2.3·bw and grows 25% at full flare.
                var q = new Vector3(c.x + Mathf.Cos(a) * r,
                    c.y + Mathf.Sin(_t * 0.8f + i) * bh * 0.8f - bh * 0.2f, Mathf.Sin(a) * r * 0.8f);
                float s = rH * (0.26f + 0.07f * f);
                float tspin = _t * 1.2f + i;
                // u and v spin the crystal's equator. f1–f4 are four points 90° apart around q,
                // and up and dn are apexes 1.5·s away in y, so the eight lines outline an
                // octahedron.
                var u = Mathf.Cos(tspin); var v = Mathf.Sin(tspin);
                var up = q + new Vector3(0, -s * 1.5f, 0);
                var dn = q + new Vector3(0, s * 1.5f, 0);
                var f1 = q + new Vector3(u * s, 0, v * s);
                var f2 = q + new Vector3(-v * s, 0, u * s);
                var f3 = q - new Vector3(u * s, 0, v * s);
                var f4 = q - new Vector3(-v * s, 0, u * s);
                var col = (i & 1) == 0 ? _p.Main : _p.Accent;
                float kk = k * 0.7f;
                _p.Line(up, f1, hw, col, kk, kk); _p.Line(up, f2, hw, col, kk, kk);
                _p.Line(up, f3, hw, col, kk, kk); _p.Line(up, f4, hw, col, kk, kk);
                _p.Line(dn, f1, hw, col, kk, kk); _p.Line(dn, f2, hw, col, kk, kk);
                _p.Line(dn, f3, hw, col, kk, kk); _p.Line(dn, f4, hw, col, kk, kk);
                _p.Glint(up, rH * 0.09f, _p.Core, k, i * 0.19f);
            }
        }

        private void Stone(Vector3 c, float bw, float bh, float rH, float f, float k, float hw)
        {
            // Three tablets 120° apart orbit slowly at a radius of 2.6·bw.
            for (int i = 0; i < 3; i++)
            {
                float a = _t * 0.35f + i * Mathf.PI * 2 / 3;
                float r = bw * 2.6f;
                var q = new Vector3(c.x + Mathf.Cos(a) * r,
                    c.y - bh * 0.3f + Mathf.Sin(_t * 0.6f + i) * bh * 0.1f, Mathf.Sin(a) * r * 0.85f);
                // ax is the orbit tangent at angle a, so each tablet's face points along the
                // radius. The rectangle is 0.68·rH wide and rH tall.
                var ax = new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a)) * (rH * 0.34f);
                var ay = new Vector3(0, rH * 0.5f, 0);
                var a0 = q - ax - ay; var a1 = q + ax - ay; var a2 = q + ax + ay; var a3 = q - ax + ay;
                float kk = k * 0.7f;
                _p.Line(a0, a1, hw * 1.2f, _p.Main, kk, kk); _p.Line(a1, a2, hw * 1.2f, _p.Main, kk, kk);
                _p.Line(a2, a3, hw * 1.2f, _p.Main, kk, kk); _p.Line(a3, a0, hw * 1.2f, _p.Main, kk, kk);
                _p.Glyph(q + ay * 0.35f, rH * 0.07f, 70 + i, _p.Core, k * 0.9f);
                _p.Glyph(q - ay * 0.35f, rH * 0.07f, 80 + i, _p.Core, k * 0.9f);
                _p.Glow(q, rH * 0.7f, _p.Main, k * 0.15f);
            }
            // One hexagon, or two above flare 0.3, each in a fixed-z plane ahead of the body; the
            // second is larger and turns the other way.
            int n = f > 0.3f ? 2 : 1;
            for (int r0 = 0; r0 < n; r0++)
            {
                float R = bh * (1.5f + 0.35f * r0) * (1f + 0.25f * f);
                float sp = _t * (0.3f + 0.1f * r0) * (r0 == 0 ? 1f : -1f);
                var center = new Vector3(c.x, c.y - bh * 0.1f, bw * (1.9f + 0.3f * r0));
                var prev = new Vector3();
                // Seven points make six sides: i = 6 repeats i = 0 to close the hexagon, so no
                // glyph is drawn for it.
                for (int i = 0; i <= 6; i++)
                {
                    float a = sp + i * Mathf.PI / 3;
                    var q = center + new Vector3(Mathf.Cos(a) * R, Mathf.Sin(a) * R, 0);
                    if (i > 0) _p.Line(prev, q, hw * 1.1f, _p.Accent, k * 0.6f, k * 0.6f);
                    if (i < 6) _p.Glyph(q, rH * 0.06f, 90 + i + r0 * 7, _p.Core, k * 0.85f);
                    prev = q;
                }
                if (r0 == 0) _p.Glow(center, R * 1.3f, _p.Main, k * (0.1f + 0.2f * f));
            }
        }

        private void Slime(Vector3 c, float bw, float bh, float rH, float Ht, float floor, float f, float k)
        {
            // 30 particles, or 40 above flare 0.3, on a breathing ellipsoid shell around the body.
            int n = f > 0.3f ? 40 : 30;
            for (int i = 0; i < n; i++)
            {
                // Two values from _p.Rand, keyed by particle index, set that particle's orbit
                // speed and its brightness.
                float h1 = _p.Rand(i * 3), h2 = _p.Rand(i * 3 + 1);
                float longitude = _t * (0.5f + 0.7f * h1) + i * 0.2083f * Mathf.PI * 2;
                // Latitude swings between −1 and 1 rad.
                float latitude = Mathf.Sin(_t * 0.4f + i) * 1.0f;
                float breathe = 1.25f + 0.25f * Mathf.Sin(_t * 1.3f + i) + 0.2f * f;
                var p = new Vector3(
                    c.x + Mathf.Cos(longitude) * Mathf.Cos(latitude) * bw * 1.9f * breathe,
                    c.y + Mathf.Sin(latitude) * bh * 1.5f,
                    Mathf.Sin(longitude) * Mathf.Cos(latitude) * bw * 1.6f * breathe);
                float v = k * (0.5f + 0.5f * h2);
                // Particle style rotates by i % 3: glyph, then glow, then pixel.
                if (i % 3 == 0) _p.Glyph(p, rH * 0.05f, i, _p.Core, v);
                else if (i % 3 == 1) _p.Glow(p, rH * 0.1f, _p.Main, v * 0.8f);
                else _p.Pixel(p, rH * 0.03f, _p.Accent, v);
            }
            for (int i = 0; i < 6; i++)
            {
                // Six drips each run y from 0 to 1; Lerp with y² makes them speed up as they go
                // from top toward the floor.
                float y = Frac(_t * 0.6f + i * 0.19f);
                float x = (_p.Rand(i + 200) - 0.5f) * bw * 2.6f;
                float z = (_p.Rand(i + 300) - 0.5f) * bw * 1.8f;
                float top = c.y + bh * 0.4f;
                float lat = Mathf.Lerp(top, floor - 0.01f * Ht, y * y);
                _p.Glow(new Vector3(c.x + x, lat, z), rH * 0.09f, _p.Main, k * (1f - y * 0.7f));
                // A short streak trails each drip back toward top, up to 0.25·rH long and clamped
                // so it never extends past top.
                _p.Line(new Vector3(c.x + x, lat, z),
                    new Vector3(c.x + x, Mathf.Max(top, lat - rH * 0.25f), z),
                    EvoProjection.HW(rH) * 0.5f, _p.Main, k * 0.4f, 0);
            }
        }
    }
}
