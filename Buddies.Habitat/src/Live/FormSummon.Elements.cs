/*
 * Draws the light shapes of the evolution summon and holds the summon object's public state and
 * setup. PDisc places a disc a little in front of the body along the target direction and arranges
 * up to eight elements around it. Elem chooses one of sixteen shape routines from the clamped form
 * index and element kind. Each routine builds its geometry in a local frame from EFrame (aligned
 * to a direction) or VFrame (facing the eye, with its second axis kept upward). The constructor
 * parents a new object under the host root and derives the palette from the hue and iris hue, and
 * the Summon overloads turn a world direction into that object's local space before handing off to
 * SummonLocal.
 */
using Buddies.Body;
using UnityEngine;

namespace Buddies.Habitat.Live {
    // The evolution summon -- the new form conjured as a light apparition on the buddy.
    // It is a self-contained light effect parented to the buddy's root: a spinning core
    // disc ringed by the form's own elements (two element kinds per form), drawn in
    // colours derived from the buddy's hue and iris hue.
    public sealed partial class FormSummon {
        private void PDisc() {
            // _ap is the same act progress that ActProgress exposes during phase 2, and _vpk marks
            // where the peak falls within it.
            float m = _ap;
            float peak = _vpk;
            float size = _vS;
            // show scales the radius and every alpha in this method. When it is zero the disc has
            // no size, and each Elem call returns at once because its alpha falls below 0.01.
            float show = Win(m, 0.03f, 0.3f);
            // slam is windowed around the peak, from 0.12 before it to 0.2 after it. For example,
            // a peak of 0.6 gives a window from 0.48 to 0.8. slam adds up to 4 radians to the spin
            // and gates the flash drawn at the end.
            float slam = Bump(m, peak - 0.12f, peak + 0.2f);
            // With size 1 the centre sits 0.8 along the target direction from the body and 0.15
            // above it.
            Vector3 centre = _body + _tgt * (0.8f * size) + UP * (0.15f * size);
            float spin = _t * 1.2f + 4f * slam;
            float radius = 0.7f * size * show;
            Free();
            Poly(centre, _vsx, UP, radius, 28, spin, _hw * 1.6f, _core, 0.85f * show);
            // This second, wider pass uses spin 0, so only the inner ring turns while the halo
            // around it stays fixed.
            Poly(centre, _vsx, UP, radius * 1.06f, 28, 0f, _hw * 5f, _main, 0.22f * show);
            G(centre, radius * 1.05f, _ghost, 0.18f * show);
            // Eight slots sit 45 degrees apart in the plane of _vsx and UP and turn with the disc,
            // at 62 percent of its radius.
            for (int k = 0; k < 8; k++) {
                // Salts run 2980, 2983 and so on up to 3001, so each slot has its own value for E
                // and for any per-element timing.
                int salt = 2980 + k * 3;
                float ang = spin + k * TAU / 8f;
                Vector3 dir = _vsx * Mathf.Cos(ang) + UP * Mathf.Sin(ang);
                Vector3 at = centre + dir * (radius * 0.62f);
                if (E(salt, at)) {
                    // Element size grows from 40 to 100 percent of 0.85·_ves as show rises, so
                    // show 0.5 gives 0.7 of that. The 0.25 phase step per slot keeps the eight
                    // elements from animating in lockstep.
                    Elem(_vel, at, dir, _ves * 0.85f * (0.4f + 0.6f * show), _t + k * 0.25f, salt, show);
                }
            }
            // The flash is drawn only once slam passes 0.02. At slam 1 its outer ring reaches 1.4
            // times the disc radius.
            if (slam > 0.02f) {
                Free();
                G(centre, radius * (0.5f + 0.5f * slam), _main, 0.4f * slam);
                G(centre, size * 0.15f, _pure, 0.45f * slam);
                Poly(centre, _vsx, UP, radius * (1f + 0.4f * slam), 28, 0f, _hw * 2f, _accent, 0.8f * slam);
            }
        }

        /// <summary>
        /// Returns s and u at right angles to d, with s also at right angles to the line from p to
        /// the eye, so the shape's side axis faces the viewer. When d is unit length, s, u and d
        /// form an orthonormal frame.
        /// </summary>
        private void EFrame(Vector3 p, Vector3 d, out Vector3 s, out Vector3 u) {
            Vector3 side = Vector3.Cross(d, _eye - p);
            float len = side.magnitude;
            // The cross product vanishes when d points along the line to the eye. The branch below
            // then crosses d with RT or FWD, chosen by d.x, so that the reference is not nearly
            // parallel to d.
            if (len > 1e-06f) {
                s = side / len;
            } else {
                s = Vector3.Cross(d, Mathf.Abs(d.x) < 0.9f ? RT : FWD);
                // If d itself is zero the cross is still degenerate, so RT is used as the side
                // axis.
                s = s.sqrMagnitude > 1e-10f ? s.normalized : RT;
            }
            u = Vector3.Cross(s, d);
        }

        /// <summary>
        /// Gives a frame facing the eye: ex is perpendicular to UP and to the view line, and ey is
        /// perpendicular to both. ey is flipped if needed so that it never points downward.
        /// </summary>
        private void VFrame(Vector3 p, out Vector3 ex, out Vector3 ey) {
            Vector3 toEye = _eye - p;
            // When p coincides with the eye, -FWD stands in for the view direction so that the
            // normalize below has a length to divide by.
            toEye = toEye.sqrMagnitude > 1e-08f ? toEye.normalized : -FWD;
            ex = Vector3.Cross(UP, toEye);
            // When the view line is straight up or down, the cross with UP vanishes and RT is used
            // as the horizontal axis.
            ex = ex.sqrMagnitude > 1e-08f ? ex.normalized : RT;
            ey = Vector3.Cross(toEye, ex).normalized;
            if (Vector3.Dot(ey, UP) < 0f) {
                ey = -ey;
            }
        }

        private void Elem(int e, Vector3 p, Vector3 d, float r, float ph, int salt, float al) {
            // Elements too small or too faint to see are skipped before any frame is built.
            if (r < 0.0001f || al < 0.01f) {
                return;
            }
            // Two slots belong to each form. For example, form 3 with element 1 gives slot 7,
            // which draws Wyrmlet. The constructor clamps the form to 0..7; slots 0 to 14 each
            // have their own routine, and any other value, including 15, falls to Well.
            int slot = _form * 2 + e;
            switch (slot) {
            case 0:
                Sickle(p, d, r, ph, salt, al);
                return;
            case 1:
                WatchEye(p, d, r, ph, salt, al);
                return;
            case 2:
                Javelin(p, d, r, ph, salt, al);
                return;
            case 3:
                Maw(p, d, r, ph, salt, al);
                return;
            case 4:
                Spear(p, d, r, ph, salt, al);
                return;
            case 5:
                SailBlade(p, r, ph, salt, al);
                return;
            case 6:
                Fang(p, d, r, salt, al);
                return;
            case 7:
                Wyrmlet(p, d, r, ph, salt, al);
                return;
            case 8:
                Barb(p, d, r, ph, salt, al);
                return;
            case 9:
                Web(p, r, ph, salt, al);
                return;
            case 10:
                // Phase is turned into an angle here, and the length is twice r with a width of
                // 0.2 r.
                Bipyramid(p, d, r * 2f, r * 0.2f, ph * TAU, salt, al);
                return;
            // The frame is rotated about d by the phase angle before FoldCube is called. Its fold
            // value swings between 0 and 1 twice per phase cycle.
            case 11: {
                Vector3 side, up;
                EFrame(p, d, out side, out up);
                float spin = ph * TAU;
                float cos = Mathf.Cos(spin);
                float sin = Mathf.Sin(spin);
                FoldCube(p, side * cos + up * sin, up * cos - side * sin, d, r * 0.42f, 0.5f + 0.5f * Mathf.Sin(ph * TAU * 2f), salt, al);
                return;
            }
            case 12:
                Splinter(p, d, r, ph, salt, al);
                return;
            case 13:
                Slab(p, d, r, ph, salt, al);
                return;
            case 14:
                Orb(p, r, ph, al);
                return;
            default:
                Well(p, r, ph, al);
                return;
            }
        }

        private void Sickle(Vector3 p, Vector3 d, float r, float ph, int salt, float al) {
            Vector3 side, up;
            EFrame(p, d, out side, out up);
            // The blade plane rocks by up to ±0.5 radians around d over each phase cycle.
            float sway = Mathf.Sin(ph * TAU) * 0.5f;
            Vector3 blade = side * Mathf.Cos(sway) + up * Mathf.Sin(sway);
            Vector3 prev = default(Vector3);
            // Seven points span −1.3 to 1.3 radians, which gives six edge pieces. The width is
            // 1.3·_hw at the middle angle and tapers to 0.8·_hw at both ends.
            for (int k = 0; k <= 6; k++) {
                float ang = -1.3f + 2.6f * k / 6f;
                Vector3 pt = p + blade * (Mathf.Sin(ang) * r) + d * ((Mathf.Cos(ang) - 0.45f) * r * 0.75f);
                if (k > 0) {
                    Rim(prev, pt, _hw * (1.3f - 0.5f * Mathf.Abs(ang) / 1.3f), al);
                }
                prev = pt;
            }
            // Three spikes fan out along the blade plane: the middle one (s = 0) reaches 1.05 r
            // and the outer two reach 0.8 r.
            for (int s = -1; s <= 1; s++) {
                Bd(p - d * (0.15f * r), p + d * (r * (s == 0 ? 1.05f : 0.8f)) + blade * (s * 0.38f * r), 0.07f * r, 0.004f * r, _core, 0.9f * al, _accent, 0.55f * al);
            }
            G(p, r * 0.9f, _main, 0.28f * al);
            G(p + d * (0.3f * r), r * 0.4f, _ghost, 0.3f * al);
            Tw(p + d * (1.05f * r), r * 0.22f, _white, al, salt * 0.07f);
        }

        private void WatchEye(Vector3 p, Vector3 d, float r, float ph, int salt, float al) {
            Vector3 across, up;
            VFrame(p, out across, out up);
            // Openness stays at 1 except in a short window near the start of each cycle, where it
            // can dip to 0.15. The salt term shifts that window so elements do not blink together.
            float open = 1f - 0.85f * Bump(Frac(ph * 1.7f + salt * 0.13f), 0f, 0.08f);
            Vector3 prevTop = default(Vector3);
            Vector3 prevLow = default(Vector3);
            for (int k = 0; k <= 8; k++) {
                float x = -1f + 2f * k / 8f;
                // The lid follows a parabola that is 0.48 r high at the centre and 0 at x = ±1.
                // Only the top lid is scaled by open, so the eye closes downward onto the fixed
                // lower lid.
                float lid = 0.48f * (1f - x * x) * r;
                Vector3 top = p + across * (x * r) + up * (lid * open);
                Vector3 low = p + across * (x * r) - up * lid;
                if (k > 0) {
                    Rim(prevTop, top, _hw * 1.1f, al);
                    L(prevLow, low, _hw * 1.1f, _core, 0.85f * al);
                }
                prevTop = top;
                prevLow = low;
            }
            // The pupil is pushed 0.22 r toward the direction d projected onto the eye's plane, so
            // it looks along the element's heading.
            Vector3 pupil = p + (across * Vector3.Dot(d, across) + up * Vector3.Dot(d, up)) * (0.22f * r);
            Poly(pupil, across, up, 0.3f * r * open, 10, ph * TAU, _hw * 1.2f, _accent, 0.95f * al);
            G(pupil, 0.45f * r, _accent, 0.5f * al);
            L(pupil + up * (0.2f * r * open), pupil - up * (0.2f * r * open), _hw * 2.2f, _white, 0.95f * al);
            // Five lashes stand at x = −0.8, −0.4, 0, 0.4 and 0.8 on the upper lid and lean
            // outward in proportion to x.
            for (int k = 0; k < 5; k++) {
                float x = -0.8f + 0.4f * k;
                Vector3 root = p + across * (x * r) + up * (0.48f * (1f - x * x) * r * open);
                Bd(root, root + (up * 0.9f + across * (x * 0.6f)).normalized * (0.42f * r), 0.05f * r, 0.003f * r, _core, 0.85f * al, _accent, 0.4f * al);
            }
            G(p, r * 1.1f, _main, 0.22f * al);
        }

        private void Javelin(Vector3 p, Vector3 d, float r, float ph, int salt, float al) {
            Vector3 side, up;
            EFrame(p, d, out side, out up);
            Vector3 tail = p - d * r;
            Vector3 head = p + d * (0.95f * r);
            Bd(tail, head, 0.05f * r, 0.012f * r, _ghost, 0.5f * al, _core, 0.95f * al);
            Rim(tail, head, _hw, 0.8f * al);
            Bd(head - d * (0.25f * r), head + d * (0.25f * r), 0.06f * r, 0.002f * r, _core, al, _white, al);
            // Three pairs of fins sit 0.45 r, 0.05 r and −0.35 r along d, with spreads of 0.26 r,
            // 0.22 r and 0.18 r. Both fins of a pair shift by the same wave along side, so each
            // pair sways as a unit.
            for (int k = 0; k < 3; k++) {
                Vector3 at = p + d * ((0.45f - 0.4f * k) * r);
                float spread = (0.26f - 0.04f * k) * r;
                float wave = Mathf.Sin(ph * TAU + k) * 0.04f * r;
                Bd(at, at - d * (0.28f * r) + side * (spread + wave), 0.035f * r, 0.003f * r, _core, 0.85f * al, _accent, 0.45f * al);
                Bd(at, at - d * (0.28f * r) - side * (spread - wave), 0.035f * r, 0.003f * r, _core, 0.85f * al, _accent, 0.45f * al);
            }
            G(p, r * 0.7f, _main, 0.25f * al);
            Tw(head + d * (0.25f * r), r * 0.2f, _white, al, salt * 0.09f);
        }

        private void Maw(Vector3 p, Vector3 d, float r, float ph, int salt, float al) {
            Vector3 side, up;
            EFrame(p, d, out side, out up);
            // gape goes from 0 to 1 and back twice per phase cycle. It opens the knees outward by
            // 0.12 r up to 0.5 r.
            float gape = 0.5f + 0.5f * Mathf.Sin(ph * TAU * 2f);
            for (int k = 0; k < 4; k++) {
                // Four jaws sit at 45, 135, 225 and 315 degrees around d, and their up component
                // is squashed to 60 percent.
                float ang = k * PI * 0.5f + 0.7853982f;
                Vector3 dir = side * Mathf.Cos(ang) + up * (Mathf.Sin(ang) * 0.6f);
                Vector3 root = p + dir * (0.15f * r);
                Vector3 knee = root + d * (0.42f * r) + dir * ((0.12f + 0.38f * gape) * r);
                Vector3 tip = knee + d * (0.45f * r) - dir * ((0.22f + 0.12f * gape) * r);
                Bd(root, knee, 0.09f * r, 0.06f * r, _core, 0.95f * al, _core, 0.85f * al);
                Bd(knee, tip, 0.06f * r, 0.004f * r, _core, 0.85f * al, _white, 0.75f * al);
                Rim(root, knee, _hw * 0.8f, 0.5f * al);
                Vector3 barb = Vector3.Lerp(knee, tip, 0.4f);
                Bd(barb, barb - dir * (0.12f * r), _hw * 1.6f, _hw * 0.2f, _white, 0.8f * al, _core, 0.4f * al);
            }
            for (int k = 0; k < 3; k++) {
                Tw(p - d * (0.12f * r) + up * (0.18f * r) + side * ((k - 1) * 0.14f * r), r * 0.12f, _accent, al, k * 0.2f + salt * 0.03f);
            }
            G(p + d * (0.35f * r), r * (0.35f + 0.3f * gape), _ghost, 0.3f * al);
            G(p, r * 0.9f, _main, 0.25f * al);
        }

        private void Spear(Vector3 p, Vector3 d, float r, float ph, int salt, float al) {
            Vector3 side, up;
            EFrame(p, d, out side, out up);
            Vector3 prev = p - d * (1.4f * r);
            // The trail runs from 1.4 r behind p to 0.4 r ahead of it over seven steps. Its side
            // wiggle is multiplied by (1 − t), so it fades to nothing at the head.
            for (int k = 1; k <= 7; k++) {
                float t = k / 7f;
                float width = (0.6f + t) * _hw;
                Vector3 pt = p - d * ((1f - t) * 1.4f * r) + d * (0.4f * r * t) + side * (Mathf.Sin(t * 7f - ph * TAU * 2f) * 0.14f * r * (1f - t));
                L(prev, pt, width * 2.8f, _main, 0.3f * al);
                L(prev, pt, width, _ghost, 0.9f * al);
                // Glows are placed only at the even steps 2, 4 and 6.
                if ((k & 1) == 0) {
                    G(pt, r * 0.12f, _accent, 0.5f * al);
                }
                prev = pt;
            }
            // After the loop, prev is the head point at p + 0.4 r·d, which anchors the spike, the
            // two barbs and the sparkle.
            G(prev, r * 0.22f, _accent, 0.7f * al);
            Bd(prev, prev + d * (0.4f * r), 0.07f * r, 0.003f * r, _core, al, _white, 0.9f * al);
            Bd(prev, prev - d * (0.22f * r) + side * (0.16f * r), 0.035f * r, 0.003f * r, _core, 0.8f * al, _accent, 0.4f * al);
            Bd(prev, prev - d * (0.22f * r) - side * (0.16f * r), 0.035f * r, 0.003f * r, _core, 0.8f * al, _accent, 0.4f * al);
            Tw(prev + d * (0.4f * r), r * 0.2f, _white, al, salt * 0.11f);
        }

        private void SailBlade(Vector3 p, float r, float ph, int salt, float al) {
            Vector3 across, up;
            VFrame(p, out across, out up);
            float spin = ph * TAU;
            Vector3 prevTip = default(Vector3);
            // Five blades are spaced 72 degrees apart. Each is swept toward a lead direction 1.2
            // radians ahead, which curves it like a sail.
            for (int k = 0; k < 5; k++) {
                float ang = spin + k * TAU / 5f;
                Vector3 dir = across * Mathf.Cos(ang) + up * Mathf.Sin(ang);
                Vector3 lead = across * Mathf.Cos(ang + 1.2f) + up * Mathf.Sin(ang + 1.2f);
                Vector3 mid = p + dir * (0.5f * r) + lead * (0.14f * r);
                Vector3 tip = p + dir * r + lead * (0.32f * r);
                Rim(p, mid, _hw, 0.9f * al);
                Rim(mid, tip, _hw * 0.8f, 0.85f * al);
                G(mid, r * 0.28f, _main, 0.16f * al);
                // From the second blade on, an accent line links the previous tip to the current
                // blade's middle. The first blade's middle is never linked.
                if (k > 0) {
                    L(prevTip, mid, _hw * 0.8f, _accent, 0.5f * al);
                }
                Tw(tip, r * 0.12f, _white, 0.7f * al, k * 0.2f + salt * 0.05f);
                prevTip = tip;
            }
            G(p, r * 0.5f, _ghost, 0.3f * al);
            // The small centre ring turns against the blades by using −spin.
            Poly(p, across, up, 0.16f * r, 6, -spin, _hw, _core, 0.9f * al);
        }

        private void Fang(Vector3 p, Vector3 d, float r, int salt, float al) {
            Vector3 side, up;
            EFrame(p, d, out side, out up);
            // The start point sits at t = 0, which is 0.7 r behind p and 0.12 r to the side.
            Vector3 prev = p - d * (0.7f * r) + side * (0.12f * r);
            for (int k = 1; k <= 5; k++) {
                float t = k / 5f;
                // The widths shrink along the fang from 0.13 r at the root to 0.01 r at the tip,
                // and the Max calls keep a floor under them. The last segment ends in _white.
                float widthFrom = Mathf.Max(0.004f, 0.13f - 0.11f * (t - 0.2f)) * r;
                float widthTo = Mathf.Max(0.003f, 0.13f - 0.12f * t) * r;
                // At t = 1 the point lies 0.8 r ahead of p and 0.22 r toward −side, so the fang
                // hooks over.
                Vector3 pt = p + d * ((t * 1.5f - 0.7f) * r) + side * ((0.12f - 0.34f * t * t) * r);
                Bd(prev, pt, widthFrom, widthTo, _core, 0.9f * al, k == 5 ? _white : _core, 0.85f * al);
                L(prev, pt, _hw * 0.7f, _accent, 0.6f * al);
                prev = pt;
            }
            G(p - d * (0.5f * r), r * 0.4f, _main, 0.3f * al);
            G(p, r * 0.75f, _main, 0.18f * al);
            Tw(prev, r * 0.18f, _white, al, salt * 0.07f);
        }

        private void Wyrmlet(Vector3 p, Vector3 d, float r, float ph, int salt, float al) {
            Vector3 side, up;
            EFrame(p, d, out side, out up);
            Vector3 prevSpine = p;
            Vector3 prevLeft = p;
            Vector3 prevRight = p;
            for (int k = 0; k <= 8; k++) {
                float t = k / 8f;
                // The body half-width narrows from 0.14 r at the head to 0.03 r at the tail end,
                // 1.7 r back along −d.
                float half = (0.14f - 0.11f * t) * r;
                // Min(1, 3t) ramps the wiggle in over the first third, so the head stays on the
                // axis while the tail swings up to 0.24 r.
                Vector3 spine = p - d * (t * 1.7f * r) + side * (Mathf.Sin(t * 7.5f - ph * TAU * 2f) * 0.24f * r * Mathf.Min(1f, t * 3f));
                Vector3 left = spine + side * half;
                Vector3 right = spine - side * half;
                if (k > 0) {
                    float fade = 0.9f * al * (1f - 0.5f * t);
                    L(prevLeft, left, _hw, _core, fade);
                    L(prevRight, right, _hw, _core, fade);
                    Bd(prevSpine, spine, half * 1.4f, half * 1.2f, _ghost, 0.3f * al, _main, 0.25f * al);
                }
                // Glows are placed on the odd points 1, 3, 5 and 7.
                if ((k & 1) == 1) {
                    G(spine, half * 2f, _accent, 0.3f * al);
                }
                prevSpine = spine;
                prevLeft = left;
                prevRight = right;
            }
            // The head spikes flare three times per phase cycle and point diagonally at 45 degrees
            // plus multiples of 90 degrees.
            float flare = 0.5f + 0.5f * Mathf.Sin(ph * TAU * 3f);
            for (int k = 0; k < 4; k++) {
                float ang = k * PI * 0.5f + 0.7853982f;
                Vector3 dir = side * Mathf.Cos(ang) + up * Mathf.Sin(ang);
                Vector3 root = p + d * (0.05f * r);
                Bd(root, root + d * (0.32f * r) + dir * ((0.06f + 0.12f * flare) * r), 0.05f * r, 0.003f * r, _core, 0.9f * al, _white, 0.7f * al);
            }
            // s takes only −1 and 1 here, which gives one eye on each side of the head.
            for (int s = -1; s <= 1; s += 2) {
                Tw(p - d * (0.06f * r) + side * (s * 0.09f * r) + up * (0.05f * r), r * 0.1f, _accent, al, s * 0.2f + salt * 0.04f);
            }
        }

        private void Barb(Vector3 p, Vector3 d, float r, float ph, int salt, float al) {
            Vector3 side, up;
            EFrame(p, d, out side, out up);
            // The sway moves both bends the same way along side, so the zigzag shifts without
            // changing its shape.
            float sway = Mathf.Sin(ph * TAU) * 0.08f * r;
            Vector3 tail = p - d * r;
            Vector3 bendBack = p - d * (0.35f * r) + side * (0.24f * r + sway);
            Vector3 bendFront = p + d * (0.3f * r) - side * (0.12f * r - sway);
            Vector3 tip = p + d * r;
            Rim(tail, bendBack, _hw, 0.9f * al);
            Bd(tail, bendBack, 0.08f * r, 0.06f * r, _ghost, 0.3f * al, _main, 0.3f * al);
            Rim(bendBack, bendFront, _hw, 0.9f * al);
            Bd(bendBack, bendFront, 0.06f * r, 0.045f * r, _ghost, 0.3f * al, _main, 0.3f * al);
            Bd(bendFront, tip, 0.05f * r, 0.003f * r, _core, al, _white, 0.9f * al);
            Bd(bendBack, bendBack + side * (0.2f * r) + d * (0.06f * r), 0.03f * r, 0.003f * r, _core, 0.85f * al, _accent, 0.5f * al);
            Bd(bendFront, bendFront - side * (0.18f * r) + d * (0.08f * r), 0.03f * r, 0.003f * r, _core, 0.85f * al, _accent, 0.5f * al);
            Tw(bendBack, r * 0.12f, _core, 0.85f * al, salt * 0.05f);
            Tw(bendFront, r * 0.1f, _core, 0.8f * al, salt * 0.05f + 0.3f);
            Tw(tip, r * 0.14f, _white, al, salt * 0.07f);
            G(p, r * 0.6f, _main, 0.2f * al);
        }

        private void Web(Vector3 p, float r, float ph, int salt, float al) {
            Vector3 across, up;
            VFrame(p, out across, out up);
            // The web turns at half the phase rate. It has eight spokes of length r and three
            // rings at 0.35 r, 0.65 r and 0.95 r.
            float spin = ph * TAU * 0.5f;
            for (int k = 0; k < 8; k++) {
                float ang = spin + k * TAU / 8f;
                L(p, p + (across * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * r, _hw, _core, 0.8f * al);
            }
            for (int ring = 1; ring <= 3; ring++) {
                // The outer ring is drawn thicker and in the core colour. The inner two use the
                // accent colour.
                bool outer = ring == 3;
                Poly(p, across, up, r * (0.3f * ring + 0.05f), 8, spin, _hw * (outer ? 1.1f : 0.8f), outer ? _core : _accent, (outer ? 0.85f : 0.6f) * al);
            }
            G(p, r * 0.9f, _main, 0.2f * al);
            G(p, r * 0.25f, _accent, 0.6f * al);
            Tw(p, r * 0.18f, _white, al, salt * 0.07f);
        }

        private void Splinter(Vector3 p, Vector3 d, float r, float ph, int salt, float al) {
            Vector3 side, up;
            EFrame(p, d, out side, out up);
            float spin = ph * TAU * 0.5f;
            Vector3 back = p - d * (0.7f * r);
            Vector3 waist = p + d * (0.25f * r);
            Vector3 tip = p + d * (0.85f * r);
            Vector3 prevBack = default(Vector3);
            Vector3 prevWaist = default(Vector3);
            // Six passes make five sides. Pass 5 lands on the same angle as pass 0, one full turn
            // later, and because k % 5 is 0 there, R gives the same jag, so the ring closes
            // exactly.
            for (int k = 0; k <= 5; k++) {
                float ang = spin + k * TAU / 5f;
                float jag = 0.8f + 0.4f * R(salt * 7 + k % 5);
                Vector3 dir = (side * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * jag;
                Vector3 backPt = back + dir * (0.3f * r);
                Vector3 waistPt = waist + dir * (0.26f * r);
                if (k > 0) {
                    L(prevBack, backPt, _hw * 0.8f, _main, 0.75f * al);
                    L(prevWaist, waistPt, _hw * 0.9f, _core, 0.85f * al);
                }
                // Ribs and tip lines are drawn only for the first five passes, because pass 5
                // repeats pass 0. Ribs alternate between a Rim stroke and a plain _main line.
                if (k < 5) {
                    if ((k & 1) == 0) {
                        Rim(backPt, waistPt, _hw * 0.9f, 0.85f * al);
                    } else {
                        L(backPt, waistPt, _hw * 0.8f, _main, 0.7f * al);
                    }
                    L(waistPt, tip, _hw * 0.9f, _core, 0.85f * al);
                }
                prevBack = backPt;
                prevWaist = waistPt;
            }
            G(p, r * 0.7f, _main, 0.3f * al);
            G(waist, r * 0.3f, _accent, 0.4f * al);
            Tw(tip, r * 0.16f, _white, al, salt * 0.07f);
        }

        private void Slab(Vector3 p, Vector3 d, float r, float ph, int salt, float al) {
            Vector3 side, up;
            EFrame(p, d, out side, out up);
            // The whole slab trembles sideways eight times per phase cycle, by up to 0.02 r.
            p += side * (Mathf.Sin(ph * TAU * 8f) * 0.02f * r);
            float halfWidth = 0.55f * r;
            // The six outline corners come from HEX_A (along d) and HEX_S (along side), and next
            // wraps corner 5 back to 0. An inner outline at 78 percent of each corner's offset
            // follows the outer one.
            for (int k = 0; k < 6; k++) {
                int next = (k + 1) % 6;
                Vector3 from = p + d * (HEX_A[k] * r) + side * (HEX_S[k] * halfWidth);
                Vector3 to = p + d * (HEX_A[next] * r) + side * (HEX_S[next] * halfWidth);
                Rim(from, to, _hw * 1.2f, 0.95f * al);
                L(p + (from - p) * 0.78f, p + (to - p) * 0.78f, _hw * 0.8f, _accent, 0.6f * al);
            }
            // Three marks sit at 0.45 r, 0 and −0.45 r along d, and the middle one is white.
            for (int k = 0; k < 3; k++) {
                Y(p + d * ((0.45f - 0.45f * k) * r), r * 0.16f, salt + k, k == 1 ? _white : _core, 0.9f * al);
            }
            G(p, r * 0.9f, _main, 0.25f * al);
            G(p, r * 0.5f, _ghost, 0.2f * al);
        }

        private void Orb(Vector3 p, float r, float ph, float al) {
            Vector3 across, up;
            VFrame(p, out across, out up);
            Poly(p, across, up, 0.42f * r, 14, 0f, _hw * 1.4f, _core, 0.95f * al);
            Poly(p, across, up, 0.48f * r, 14, 0f, _hw * 4f, _main, 0.25f * al);
            Vector3 ringX = (across * 0.95f + up * 0.3f).normalized;
            // The ring's second axis is scaled to 0.32, so the tilted ring shows as a flat ellipse
            // of radius 0.78 r.
            Vector3 ringY = (up * 0.95f - across * 0.3f).normalized * 0.32f;
            Poly(p, ringX, ringY, 0.78f * r, 16, ph * TAU, _hw, _accent, 0.8f * al);
            G(p, 0.38f * r, _ghost, 0.35f * al);
            G(p, 0.9f * r, _main, 0.25f * al);
            // Three markers spaced 120 degrees apart travel the ring at twice the phase rate.
            // Their size follows _Ht, not r.
            for (int k = 0; k < 3; k++) {
                float ang = ph * TAU * 2f + k * TAU / 3f;
                X(p + (ringX * Mathf.Cos(ang) + ringY * Mathf.Sin(ang)) * (0.78f * r), _Ht * 0.013f, _white, 0.9f * al);
            }
        }

        private void Well(Vector3 p, float r, float ph, float al) {
            Vector3 across, up;
            VFrame(p, out across, out up);
            float spin = ph * TAU;
            // Halving the vertical axis to 0.55 flattens the swirl into a view of a tilted disc.
            Vector3 flat = up * 0.55f;
            // Three arms start 120 degrees apart. Each spirals out over 3.2 radians to radius r,
            // with width falling from about 1.43·_hw to 0.6·_hw, alternating colours and fading
            // alpha.
            for (int arm = 0; arm < 3; arm++) {
                Vector3 prev = p;
                for (int k = 1; k <= 6; k++) {
                    float t = k / 6f;
                    float ang = spin + arm * TAU / 3f + t * 3.2f;
                    Vector3 pt = p + (across * Mathf.Cos(ang) + flat * Mathf.Sin(ang)) * (t * r);
                    L(prev, pt, _hw * (1.6f - t), (k & 1) == 0 ? _core : _accent, (0.9f - 0.5f * t) * al);
                    prev = pt;
                }
                X(prev, _Ht * 0.013f, _accent, 0.9f * al);
            }
            // The inner ring turns against the arms, and the rim turns at half their rate.
            Poly(p, across, flat, 0.2f * r, 10, -spin, _hw * 1.8f, _white, 0.9f * al);
            Poly(p, across, flat, r * 1.02f, 18, spin * 0.5f, _hw, _main, 0.55f * al);
            G(p, 0.25f * r, _core, 0.5f * al);
            G(p, r, _main, 0.2f * al);
        }

        public float Tilt {
            get {
                return _tilt;
            }
        }

        public int Form {
            get {
                return _form;
            }
        }

        public SummonKind Kind {
            get {
                return _kind;
            }
        }

        public bool Active {
            get {
                // Phase 0 is the idle state. Any other phase counts as active.
                return _ph != 0;
            }
        }

        public string PhaseName {
            get {
                return PHASES[_ph];
            }
        }

        public float ActProgress {
            get {
                // Progress reads as 0 outside phase 2, even though _ap may hold a value.
                if (_ph != 2) {
                    return 0f;
                }
                return _ap;
            }
        }

        public int Quads { get; private set; }

        public int Particles { get; private set; }

        public int Meshes { get; private set; }

        public float Ms { get; private set; }

        public int PeakQuads { get; private set; }

        public int PeakParticles { get; private set; }

        public int PeakMeshes { get; private set; }

        public float PeakMs { get; private set; }

        public bool AtPeak {
            get {
                // True only in phase 2, once the act progress reaches PeakAt().
                return _ph == 2 && _ap >= PeakAt();
            }
        }

        public bool HoldPeak {
            get {
                return _hold;
            }
            set {
                _hold = value;
            }
        }

        public Vector3 Centre {
            get {
                return _centre;
            }
        }

        private readonly Vector3[] _ak = new Vector3[8];
        private readonly Vector3[] _aa = new Vector3[8];
        private readonly Vector3[] _af = new Vector3[8];
        private readonly Vector3[] _tv = new Vector3[16];
        private readonly float[] _tw = new float[16];
        private readonly Vector3[] _sp = new Vector3[44];
        private readonly Vector3[] _sl = new Vector3[44];
        private readonly Vector3[] _sr = new Vector3[44];
        private readonly Vector3[] _st = new Vector3[44];
        private Quaternion _tRot = Quaternion.identity;
        private float _tG = 1.75f;
        private int _mv = 3;
        private readonly int[] _lastVar = new int[] { -1, -1, -1, -1, -1 };
        private float _actLen = 2f;
        private float _str = 1f;
        private Vector3 _tgt = FWD;
        private float _cLen = 0.4f;
        private float _dLen = 0.6f;
        private float _preLen = 1f;
        private float _postLen = 1f;
        private float _ws = 1f;
        private float _ea = 1f;
        private float _al = 1f;
        private float _sz = 1f;
        private float _Ht = 2.2f;
        private float _rH = 0.5f;
        private float _bw = 0.4f;
        private float _bh = 0.5f;
        private float _upK = 1f;
        private Quaternion _bq = Quaternion.identity;
        private Vector3 _fr = RT;
        private Vector3 _fu = UP;
        private Vector3 _ff = FWD;

        public FormSummon(BuddyFigure host, PartsKit kit, int form, string key, int hue, int irisHue) {
            _host = host;
            _kit = kit;
            // Forms are clamped to 0..7, so 9 becomes 7 and −2 becomes 0, which keeps Elem's slot
            // within 0..15 for element kinds 0 and 1.
            _form = System.Math.Max(0, System.Math.Min(7, form));
            _hue = hue;
            _iris = irisHue;
            GameObject go = new GameObject(ObjectName);
            _box = go.transform;
            // Passing false keeps the new object's local transform unchanged under the host root
            // instead of preserving its world pose.
            _box.SetParent(host.Root, false);
            _p = new FormProjection(_box, key, hue, irisHue, 1024);
            Vector4 opaque = new Vector4(1f, 1f, 1f, 1f);
            // _main comes from the hue and _accent from the iris hue. _core, _ghost and _white are
            // hue colours blended toward opaque white (by CORE_WHITE, 0.08 and 0.3), and _pure is
            // fully opaque white.
            _main = LifePal.Lin(hue, 0.95f, 0.54f);
            _accent = LifePal.Lin(irisHue, 0.92f, 0.6f);
            _core = Vector4.Lerp(LifePal.Lin(hue, 0.9f, 0.7f), opaque, CORE_WHITE);
            _ghost = Vector4.Lerp(LifePal.Lin(hue, 0.85f, 0.62f), opaque, 0.08f);
            _white = Vector4.Lerp(LifePal.Lin(hue, 0.85f, 0.74f), opaque, 0.3f);
            _pure = opaque;
            // A null key is hashed as an empty string.
            _seedH = LifeHash.Of(key ?? "") ^ 8808013797090209640ul;
        }

        public void Summon(SummonKind kind, float strength, Vector3 targetDirWorld) {
            Summon(kind, strength, targetDirWorld, SummonMove.Auto, -1);
        }

        public void Summon(SummonKind kind, float strength, Vector3 targetDirWorld, SummonMove move, int variant) {
            Vector3 dirLocal = FWD;
            // A near-zero direction, or a missing _box, leaves the local direction at FWD.
            // InverseTransformVector also undoes the object's scale, so the result is not
            // normalized here.
            if (targetDirWorld.sqrMagnitude > 1e-08f && _box != null) {
                dirLocal = _box.InverseTransformVector(targetDirWorld);
            }
            SummonLocal(kind, strength, dirLocal, move, variant);
        }

        public void SummonLocal(SummonKind kind, float strength, Vector3 dirLocal) {
            SummonLocal(kind, strength, dirLocal, SummonMove.Auto, -1);
        }
    }
}
