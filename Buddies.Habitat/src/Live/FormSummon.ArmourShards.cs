/*
 * Two procedural forms are computed each frame from shared state: Armour builds a hooded figure
 * with a ring of nine points, a banded torso and three-fingered arms, and Shards projects a
 * rotating four-dimensional cube with orbiting folding cubes and optional shard and tile effects.
 * Both call Frame before reading the _fr, _fu and _ff basis vectors, scale every offset by sz, and
 * write _centre and _muzzle for other code to read. Bipyramid, FoldCube and Face turn a centre and
 * axes into vertex pairs passed to Rim and L. Armour widens _hw for its own calls and restores it
 * before returning.
 */
using UnityEngine;

namespace Buddies.Habitat.Live
{
    public sealed partial class FormSummon
    {
        private void Armour()
        {
            // Every offset below is a multiple of sz, so for example _Ht * _sz = 2 gives sz = 1.7
            // and a head height of 1.95 * 1.7 = 3.315.
            float sz = _Ht * _sz * 0.85f;
            // ap feeds every Win and Bump ramp below, and off chooses between the on-body and
            // off-body poses.
            float ap = BodyAp();
            bool off = BodyOff();
            Frame(_O, _tgt);
            // raise is held at zero off body and otherwise blends the figure between two poses,
            // e.g. raise 0.5 puts back at -0.14 * sz.
            float raise = off ? 0f : Win(ap, 0.05f, 0.35f);
            float back = Mathf.Lerp(-0.22f, -0.06f, raise) * sz;
            // bob swings by up to 0.03 * sz with a period of about 5.7 time units and is added to
            // most heights so the figure rises and falls together.
            float bob = Mathf.Sin(_t * 1.1f) * 0.03f * sz;
            // The saved width must be written back at the end of the method, because every call in
            // between reads the scaled _hw.
            float hw = _hw;
            _hw *= 1f + CONJURE * raise;
            float glow = 0.16f + 0.18f * raise;
            // These basis vectors are copied only after Frame has run.
            Vector3 rt = _fr, up = _fu, fw = _ff;
            Vector3 head = P(0f, 1.95f * sz + bob, back - 0.04f * sz);
            Vector3 chest = P(0f, 1.3f * sz + bob, back);
            // _centre leaves out bob, so it does not sway with the body.
            _centre = P(0f, 1.2f * sz, back);
            // hoodUp is up tilted 0.3 radians away from the forward axis.
            Vector3 hoodUp = (up * Mathf.Cos(0.3f) - fw * Mathf.Sin(0.3f)).normalized;
            Vector3 face = Vector3.Cross(rt, hoodUp).normalized;
            // The cross product's sign depends on axis order, so face is flipped whenever it
            // points backwards, keeping the mask and _muzzle in front.
            if (Vector3.Dot(face, fw) < 0f) face = -face;
            _muzzle = head + face * (FADE_UPSET * sz);
            Blob(head + hoodUp * (0.12f * sz), rt * (0.16f * sz), hoodUp * (CONJURE * sz), face * (0.19f * sz),
                NSH, 1f, glow, 8, 301);
            if (E(302, head))
            {
                Vector3 mask = head + face * (0.18f * sz);
                Rim(mask + hoodUp * (0.12f * sz), mask - hoodUp * (0.1f * sz), _hw * 1.2f, 1f);
                G(mask, sz * 0.09f, _accent, 0.7f);
                Tw(mask, sz * 0.06f, _white, 1f, 0.2f);
                // side takes only the values -1 and +1, mirroring each stroke across the mask.
                for (int side = -1; side <= 1; side += 2)
                    Rim(mask + rt * (side * 0.1f * sz) + hoodUp * (0.05f * sz),
                        mask + rt * (side * 0.14f * sz) - hoodUp * (0.14f * sz), _hw * 0.8f, 0.7f);
                // As raise goes from 0 to 1 the ring moves from just above the head to a point
                // 0.55 * sz in front of the chest, and its radius goes from CONJURE * sz to 0.7 *
                // sz.
                Vector3 ringC = Vector3.Lerp(head + hoodUp * (0.05f * sz), P(0f, 1f * sz, 0.55f * sz), raise);
                float ringR = Mathf.Lerp(CONJURE, 0.7f, raise) * sz;
                float spin = _t * 0.35f;
                Vector3 prev = default(Vector3), first = default(Vector3);
                // Nine points are spaced TAU / 9 apart and turned by spin; each is joined to the
                // one before it, and the first is kept so the ring can be closed after the loop.
                for (int k = 0; k < 9; k++)
                {
                    float ang = spin + k * TAU / 9f;
                    Vector3 pt = ringC + (rt * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * ringR;
                    Tw(pt, sz * 0.05f, _accent, 1f, k * 0.11f);
                    G(pt, sz * 0.07f, _accent, 0.5f);
                    Poly(pt, rt, up, sz * 0.04f, 8, 0f, _hw * 0.7f, _core, 0.8f);
                    if (k > 0) L(prev, pt, _hw * 0.7f, _main, SLAM_L);
                    else first = pt;
                    prev = pt;
                }
                L(prev, first, _hw * 0.7f, _main, SLAM_L);
                // The extra halo is skipped for tiny raise values, and its alpha grows with raise.
                if (raise > 0.05f)
                {
                    G(ringC, ringR * 1.1f, _ghost, 0.16f * raise);
                    Poly(ringC, rt, up, ringR * 1.08f, 30, 0f, _hw * 2f, _core, 0.7f * raise);
                }
            }
            Limb(P(0f, 1.72f * sz + bob, back), head - hoodUp * (0.18f * sz), 0.06f * sz, 0.05f * sz, 0.9f, 2, 303);
            Blob(chest, rt * (0.24f * sz), up * (0.42f * sz), fw * (0.17f * sz), NSH, 0.9f, glow, P_DISC, 304);
            if (E(305, chest))
            {
                // Seven bands run from 1.68 * sz down to 0.92 * sz while narrowing from 0.34 * sz
                // to 0.16 * sz; band 3, for example, sits at 1.30 * sz with a width of 0.25 * sz.
                for (int band = 0; band < 7; band++)
                {
                    float y = Mathf.Lerp(1.68f, 0.92f, band / 6f) * sz + bob;
                    float wide = Mathf.Lerp(0.34f, 0.16f, band / 6f) * sz;
                    float deep = 0.2f * sz;
                    Vector3 mid = P(0f, y, back);
                    Vector3 last = default(Vector3);
                    for (int s = 0; s <= 8; s++)
                    {
                        // Angles from -1.7 to +1.7 radians in eight steps wrap each band around
                        // the front of the torso: sin gives the sideways offset, cos the forward
                        // depth, and abs(sin) drops the ends by up to about 0.05 * sz.
                        float ang = -1.7f + 3.4f * s / 8f;
                        Vector3 pt = mid + rt * (Mathf.Sin(ang) * wide) + fw * (Mathf.Cos(ang) * deep)
                            - up * (Mathf.Abs(Mathf.Sin(ang)) * 0.05f * sz);
                        if (s > 0) Rim(last, pt, _hw * 0.8f, SLAM_SPREAD);
                        last = pt;
                    }
                }
                L(P(0f, 1.7f * sz, back - 0.18f * sz), P(0f, 0.8f * sz, back - CORE_WHITE * sz), _hw * 1.2f, _core, 0.7f);
                Vector3 gem = chest + up * (0.12f * sz) + fw * (0.18f * sz);
                Y(gem, sz * 0.07f, 320, _white, 0.95f);
                G(gem, sz * 0.16f, _accent, 0.55f + 0.25f * Mathf.Sin(_t * 4f));
                // Two tiers on each side give four spikes; the second tier starts further out and
                // lower and is shorter.
                for (int side = -1; side <= 1; side += 2)
                    for (int tier = 0; tier < 2; tier++)
                    {
                        Vector3 root = P(side * (0.26f + 0.06f * tier) * sz, (1.62f - 0.05f * tier) * sz + bob, back - 0.05f * sz);
                        Bd(root, root + rt * (side * (0.1f + 0.05f * tier) * sz) + up * ((0.28f - 0.08f * tier) * sz) - fw * (0.06f * sz),
                            0.035f * sz, 0.003f * sz, _core, 0.9f, _accent, 0.5f);
                    }
                // Four rings step down 0.17 * sz each, shrink from 0.12 * sz to 0.06 * sz, and
                // rotate with a phase offset of r.
                for (int r = 0; r < 4; r++)
                {
                    Vector3 rc = P(0f, (0.8f - 0.17f * r) * sz + bob, back + 0.02f * sz * r);
                    Poly(rc, rt, fw, (0.12f - 0.02f * r) * sz, 6, _t * 0.5f + r, _hw, _core, 0.7f);
                    G(rc, (0.14f - 0.02f * r) * sz, _main, 0.18f);
                }
                // Five strands start at x from -0.12 * sz to +0.12 * sz and hang four segments of
                // 0.075 * sz each; the segment alpha falls with seg, from 0.8 at seg 1 to 0.2 at
                // seg 4.
                for (int strand = 0; strand < 5; strand++)
                {
                    Vector3 at = P((strand - 2) * 0.06f * sz, 0.3f * sz, back);
                    for (int seg = 1; seg <= 4; seg++)
                    {
                        Vector3 next = at - up * (0.075f * sz)
                            + rt * (Mathf.Sin(_t * 1.8f + strand + seg) * 0.04f * sz + (strand - 2) * 0.03f * sz);
                        Bd(at, next, _hw * 2.2f, _hw * 1.6f, _ghost, SLAM_L * (1f - seg / 5f), _main, 0.3f * (1f - seg / 5f));
                        at = next;
                    }
                }
                for (int k = 0; k < 3; k++)
                    G(P((k - 1) * FADE_UPSET * sz, 0.2f * sz, back), sz * 0.28f, _main, 0.12f);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 shoulder = P(side * 0.3f * sz, 1.6f * sz + bob, back);
                Vector3 hand;
                // Only the right arm (side +1) follows SentHand, and only off body.
                bool sending = off && side > 0;
                // Three poses: the sending arm follows SentHand; on body both hands move from a
                // rest point toward a point in front of the chest on the other side as Win(ap,
                // 0.1, CONJURE) rises; off body the left hand stays at rest, lifted by up to 0.2 *
                // sz through Bump.
                if (sending)
                    hand = SentHand(ap, sz, back);
                else if (!off)
                    hand = Vector3.Lerp(P(side * 0.42f * sz, 0.62f * sz, 0.32f * sz),
                        P(-side * 0.14f * sz, 0.95f * sz, 0.55f * sz), Win(ap, 0.1f, CONJURE));
                else
                    hand = P(side * 0.42f * sz, (0.62f + 0.2f * Bump(ap, 0.3f, DISMISS)) * sz, 0.32f * sz);
                // The elbow starts at the shoulder-hand midpoint and is pushed 0.3 * sz outward on
                // its own side, and the wrist sits 55% of the way from elbow to hand.
                Vector3 elbow = Vector3.Lerp(shoulder, hand, 0.5f) + rt * (side * 0.3f * sz) + up * (0.05f * sz) - fw * (0.08f * sz);
                Vector3 wrist = Vector3.Lerp(elbow, hand, 0.55f) + rt * (side * 0.06f * sz);
                Limb(shoulder, elbow, 0.07f * sz, 0.05f * sz, 0.95f, 3, 330 + side);
                Limb(elbow, wrist, 0.05f * sz, 0.04f * sz, 0.95f, 2, 332 + side);
                Limb(wrist, hand, 0.04f * sz, 0.03f * sz, 0.95f, 2, 334 + side);
                if (E(336 + side, hand))
                {
                    Tw(elbow, sz * 0.04f, _core, 0.85f, side * 0.3f);
                    Tw(wrist, sz * 0.035f, _core, 0.8f, side * 0.5f);
                    Vector3 point = (hand - wrist).normalized;
                    // spread is perpendicular to both the finger direction and the line to _eye,
                    // so the three fingers fan out across the view.
                    Vector3 spread = Vector3.Cross(point, _eye - hand).normalized;
                    // On body, fingers bend up to halfway toward straight down as raise approaches
                    // 1.
                    if (!off) point = Vector3.Slerp(point, -up, 0.5f * raise).normalized;
                    float reach = (sending ? 0.62f : 0.42f) * sz;
                    // f = -1, 0, 1 gives three fingers; the outer two are offset by 0.28 * spread
                    // and reach 85% as far.
                    for (int f = -1; f <= 1; f++)
                    {
                        Vector3 dir = (point + spread * (f * 0.28f)).normalized;
                        Vector3 tip = hand + dir * reach * (f == 0 ? 1f : 0.85f);
                        Bd(hand, tip, 0.035f * sz, 0.002f * sz, _white, 0.95f, _core, 0.7f);
                        Bd(hand, tip, 0.08f * sz, 0.01f * sz, _main, 0.25f, _accent, 0.1f);
                        Tw(tip, sz * 0.035f, _white, 0.9f, f * 0.2f + side);
                    }
                    // The trail runs only for the sending hand, and only while ap is between 0.34
                    // and SLAM_SPREAD.
                    if (sending && ap > 0.34f && ap < SLAM_SPREAD)
                    {
                        Vector3 from = hand + point * reach;
                        float fade = 1f - Win(ap, 0.55f, SLAM_SPREAD);
                        // Each step samples the hand k * 0.018 earlier in ap, rebuilds the wrist
                        // with the same elbow formula for side +1, and links to the previous tip;
                        // alpha is (1 - k / 12) * fade, so k = 6 gives half of fade.
                        for (int k = 1; k <= P_DISC; k++)
                        {
                            float past = ap - k * 0.018f;
                            Vector3 h = SentHand(past, sz, back);
                            Vector3 w = Vector3.Lerp(Vector3.Lerp(shoulder, h, 0.5f) + rt * (0.3f * sz), h, 0.55f);
                            Vector3 to = h + (h - w).normalized * reach;
                            float al = (1f - k / 12f) * fade;
                            L(from, to, _hw * (5f - 0.3f * k), _main, al * 0.35f);
                            L(from, to, _hw * 1.6f, _white, al);
                            from = to;
                        }
                    }
                }
            }
            _hw = hw;
        }

        private void Bipyramid(Vector3 c, Vector3 axis, float len, float w, float spin, int salt, float al)
        {
            // Nothing is computed for this salt and position when E returns false.
            if (!E(salt, c)) return;
            // The helper vector switches to Vector3.right when the axis is within about 26 degrees
            // of vertical, where a cross product with Vector3.up would be near zero.
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 v = Vector3.Cross(axis, u);
            Vector3 top = c + axis * (len * 0.5f);
            Vector3 bottom = c - axis * (len * 0.5f);
            // e0 and e1 lie 90 degrees apart on a circle of radius w turned by spin, and e2 and e3
            // are their reflections through c; at spin 0 this gives c + u*w, c + v*w, c - u*w and
            // c - v*w, a square around the middle.
            Vector3 e0 = c + (u * Mathf.Cos(spin) + v * Mathf.Sin(spin)) * w;
            Vector3 e1 = c + (u * -Mathf.Sin(spin) + v * Mathf.Cos(spin)) * w;
            Vector3 e2 = c * 2f - e0;
            Vector3 e3 = c * 2f - e1;
            // Eight edges join the two tips to the square, and four more run around the square
            // itself.
            Rim(top, e0, _hw, al);
            Rim(top, e1, _hw, al);
            L(top, e2, _hw, _main, al * 0.7f);
            L(top, e3, _hw, _main, al * 0.7f);
            L(bottom, e0, _hw, _main, al * 0.7f);
            L(bottom, e1, _hw, _main, al * 0.7f);
            Rim(bottom, e2, _hw, al * 0.8f);
            Rim(bottom, e3, _hw, al * 0.8f);
            L(e0, e1, _hw * 0.8f, _accent, al * DISMISS);
            L(e1, e2, _hw * 0.8f, _accent, al * DISMISS);
            L(e2, e3, _hw * 0.8f, _accent, al * DISMISS);
            L(e3, e0, _hw * 0.8f, _accent, al * DISMISS);
            Tw(top, len * 0.14f, _white, al, salt * 0.07f);
            G(c, len * SLAM_L, _main, 0.2f * al);
        }

        private void FoldCube(Vector3 c, Vector3 ex, Vector3 ey, Vector3 ez, float h, float fold, int salt, float al = 1f)
        {
            if (!E(salt, c)) return;
            // fold 0 keeps the flaps flat (angle 0), and fold 1 stands them upright (angle π/2).
            float ang = fold * PI * 0.5f;
            // The base square lies in the ex-ez plane with half-size h, so each edge is 2h long.
            Vector3 p0 = c - ex * h - ez * h;
            Vector3 p1 = c + ex * h - ez * h;
            Vector3 p2 = c + ex * h + ez * h;
            Vector3 p3 = c - ex * h + ez * h;
            Face(p0, p1, p2, p3, 0.9f * al, salt);
            for (int side = 0; side < 4; side++)
            {
                // Each side picks an outward direction and the base edge facing it; side 0, for
                // example, uses +ex and the edge p1-p2.
                Vector3 outward = side == 0 ? ex : side == 1 ? -ex : side == 2 ? ez : -ez;
                Vector3 hingeA = side == 0 ? p1 : side == 1 ? p3 : side == 2 ? p2 : p0;
                Vector3 hingeB = side == 0 ? p2 : side == 1 ? p0 : side == 2 ? p3 : p1;
                // A flap turns from its outward direction toward ey, and its length 2h matches the
                // base edge, so at fold 1 the four flaps form the walls of a cube.
                Vector3 flap = outward * Mathf.Cos(ang) + ey * Mathf.Sin(ang);
                Vector3 tipA = hingeA + flap * (2f * h);
                Vector3 tipB = hingeB + flap * (2f * h);
                Face(hingeA, hingeB, tipB, tipA, 0.85f * al, salt + side + 1);
                if (side == 0)
                {
                    // The lid turns through twice the flap angle, so at fold 1 it points along -ex
                    // from the top of the +ex wall and covers the cube; at fold 0 it lies flat
                    // beyond that wall.
                    Vector3 lid = ex * Mathf.Cos(ang * 2f) + ey * Mathf.Sin(ang * 2f);
                    Face(tipA, tipB, tipB + lid * (2f * h), tipA + lid * (2f * h), 0.8f * al, salt + 6);
                }
            }
        }

        private void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float al, int salt)
        {
            Rim(a, b, _hw * 0.8f, al);
            L(b, c, _hw, _core, al * 0.8f);
            L(c, d, _hw, _core, al * 0.8f);
            L(d, a, _hw, _core, al * 0.8f);
            Vector3 mid = (a + b + c + d) * 0.25f;
            // The size comes from the a-c diagonal, and the colour alternates with the parity of
            // salt.
            G(mid, (a - c).magnitude * SLAM_L, (salt & 1) == 0 ? _main : _accent, 0.2f * al);
            Tw(c, (a - c).magnitude * 0.12f, _white, DISMISS * al, salt * 0.13f);
        }

        private void Shards()
        {
            float sz = _Ht * _sz * 0.85f;
            float ap = BodyAp();
            bool magicOffBody = BodyOff();
            Frame(_O, _tgt);

            // _centre and _muzzle both take this point, 0.35 * sz above _body.
            Vector3 centre = _body + UP * (0.35f * sz);
            _centre = centre;
            _muzzle = centre;
            // bodyVanish is non-zero only off body, and offBody only on body, so at most one of
            // them is above zero; bodyVanish rises from ap 0.3 and falls back to zero between 0.85
            // and 1.
            float bodyVanish = magicOffBody ? Win(ap, 0.3f, SLAM_L) * (1f - Win(ap, 0.85f, 1f)) : 0f;
            float offBody = magicOffBody ? 0f : Win(ap, 0.08f, CONJURE);
            // Off body the rotation speed rises from 1x to 4x as Win(ap, 0, CONJURE) goes from 0
            // to 1.
            float spin = magicOffBody ? 1f + 3f * Win(ap, 0f, CONJURE) : 1f;
            float theta = _t * 0.55f * spin;
            float phi = _t * 0.31f * spin + 0.7f;
            float R = 0.62f * sz;
            float cT = Mathf.Cos(theta), sT = Mathf.Sin(theta), cP = Mathf.Cos(phi), sP = Mathf.Sin(phi);

            for (int v = 0; v < NSH; v++)
            {
                // The low four bits of v choose the signs of a, b, c and d, the corners of a
                // four-dimensional cube.
                float a = (v & 1) == 0 ? -1f : 1f, b = (v & 2) == 0 ? -1f : 1f;
                float c = (v & 4) == 0 ? -1f : 1f, d = (v & 8) == 0 ? -1f : 1f;
                // The a-d pair is rotated by theta, then the c-y pair by phi; b is left as it is.
                float x = a * cT - d * sT, y = a * sT + d * cT, z2 = c * cP - y * sP, w = c * sP + y * cP;
                // |w| is at most about 1.73, so the denominator stays positive; w = 0 gives a
                // scale of 0.6875 and w = 1 gives 1.0, so corners with larger w appear bigger.
                float persp = 2.2f / (3.2f - w);
                // _tv and _tw keep the projected positions and w values for the edge loop and the
                // later shard and tile sections.
                _tv[v] = centre + (_fr * x + UP * b + _ff * z2) * (persp * R * 0.5f); _tw[v] = w;
            }

            float dim = 1f - DISMISS * Mathf.Max(bodyVanish, offBody);
            if (E(601, centre))
            {
                // Each vertex links to the four vertices that differ from it in one bit, and u < v
                // skips the reverse pair, so each edge is used once; edges whose two ends both
                // have w > 0 go to Rim, and the others go to L, with d-bit edges in _accent.
                for (int v = 0; v < NSH; v++)
                    for (int ax = 0; ax < 4; ax++)
                    {
                        int u = v ^ (1 << ax);
                        if (u < v) continue;
                        if (_tw[v] > 0f && _tw[u] > 0f) Rim(_tv[v], _tv[u], _hw, 0.95f * dim);
                        else L(_tv[v], _tv[u], _hw, ax == 3 ? _accent : _main, SLAM_SPREAD * dim);
                    }
                for (int v = 0; v < NSH; v++)
                {
                    Tw(_tv[v], sz * 0.04f, _white, 0.8f * dim, v * 0.07f);
                    if (_tw[v] > 0.3f) G(_tv[v], sz * 0.07f, _accent, 0.35f * dim);
                }
                G(centre, R * 1.2f, _main, 0.12f);
                G(centre, R * DISMISS, _ghost, 0.1f);
            }

            // Three cubes orbit 120 degrees apart at a radius of 1.05 * sz below the body; each
            // fold value swings between 0 and 1, and their size shrinks by up to half as
            // bodyVanish or offBody rises.
            for (int n = 0; n < 3; n++)
            {
                float ang = _t * SLAM_L + n * TAU / 3f;
                float amp = 0.5f + 0.5f * Mathf.Sin(_t * 1.3f + n * 2.1f);
                Vector3 st = _body + new Vector3(Mathf.Cos(ang) * 1.05f * sz,
                    -(0.55f + 0.25f * Mathf.Sin(_t * 0.8f + n)) * sz, Mathf.Sin(ang) * 1.05f * sz);
                Quaternion rot = Quaternion.AngleAxis(_t * 40f + n * 60f, UP) * Quaternion.AngleAxis(25f + 15f * n, RT);
                FoldCube(st, rot * RT, rot * UP, rot * FWD, 0.11f * sz * (1f - 0.5f * Mathf.Max(bodyVanish, offBody)), amp,
                    640 + n * P_ORBIT);
            }

            if (magicOffBody && ap > 0.25f)
            {
                Vector3 chest = _O + _tgt * (3f * sz) + UP * (0.7f * sz);
                Vector3 rt = Vector3.Cross(UP, _tgt).normalized;
                for (int g = 0; g < P_DISC; g++)
                {
                    // The low two bits give the column and the rest give the row, so g = 5 is
                    // column 1, row 1; columns are centred by col - 1.5.
                    int col = g & 3, row = g >> 2;
                    Vector3 s = _O + UP * ((0.5f + 0.3f * row) * sz) + rt * ((col - 1.5f) * 0.3f * sz) + _tgt * (0.35f * sz);
                    Vector3 dir = (chest - s).normalized;
                    // Each shard lands 0.025 later in ap than the one before, and fly ramps over a
                    // window of 0.12.
                    float land = SLAM_L + 0.025f * g, fly = Win(ap, land, land + 0.12f);
                    // The position blends from the shard's cube vertex toward its flight path by
                    // bodyVanish, so the shards settle back toward the cube as bodyVanish falls.
                    Vector3 mouth = Vector3.Lerp(_tv[g], s + dir * (fly * Vector3.Distance(s, chest)), bodyVanish);
                    Bipyramid(mouth, Vector3.Slerp(_fu, dir, bodyVanish).normalized, 0.5f * sz, 0.06f * sz,
                        _t * 6f + g, 620 + g, 0.95f * Mathf.Max(0.2f, bodyVanish));
                    // The streaks appear only mid-flight, not at the start or end.
                    if (fly > 0.02f && fly < 0.98f && E(660 + g, mouth))
                    {
                        L(mouth - dir * (0.8f * sz * fly), mouth, _hw * 1.5f, _white, 0f, 0.8f);
                        L(mouth - dir * (0.5f * sz * fly), mouth, _hw * 5f, _main, 0f, 0.25f);
                    }
                    if (fly >= 0.98f && ap < land + 0.3f && E(680 + g, chest))
                    {
                        // p goes from 0 when the flight ends (land + 0.12) to 1 at land + 0.3,
                        // widening and fading the burst.
                        float p = (ap - land - 0.12f) / 0.18f;
                        for (int n = 0; n < 4; n++) X(chest + RandDir(g * 4 + n + 690) * (p * SLAM_L * sz), _Ht * 0.015f, _white, 1f - p);
                        G(chest, sz * (0.1f + 0.25f * p), _core, CONJURE * (1f - p));
                    }
                }
            }
            if (offBody > 0f)
            {
                Vector3 grid = _O + _tgt * (0.8f * sz) + UP * (0.9f * sz);
                Vector3 rt = Vector3.Cross(UP, _tgt).normalized;
                for (int v = 0; v < NSH; v++)
                    if (E(700 + v, _tv[v]))
                    {
                        // Odd rows are shifted half a cell from even ones (-0.25 against +0.25 of
                        // a cell), giving a honeycomb-like layout with 0.42 * sz horizontal and
                        // 0.36 * sz vertical spacing.
                        int col = v & 3, row = v >> 2;
                        Vector3 site = grid + rt * ((col - 1.5f + (row & 1) * 0.5f - 0.25f) * 0.42f * sz)
                            + UP * ((row - 1.5f) * 0.36f * sz);
                        // Each vertex starts its move 0.03 later than the one before, so the tiles
                        // leave the cube in sequence.
                        float vanish = Win(offBody, v * 0.03f, 0.55f + v * 0.03f);
                        Vector3 pos = Vector3.Lerp(_tv[v], site, vanish);
                        // The tile normal turns from the target direction to vertical as each tile
                        // arrives.
                        Vector3 nrm = Vector3.Slerp(_tgt, UP, vanish).normalized;
                        float r = FADE_UPSET * sz * (CONJURE + DISMISS * vanish);
                        // One rotation angle in radians is shared by both outlines and by the
                        // three spokes, which are TAU / 3 apart.
                        float rot = 0.5235988f;
                        float flicker = 0.5f + 0.5f * Mathf.Sin(_t * 4f - col * 0.9f - row * DISMISS);
                        Poly(pos, rt, nrm, r, 6, rot, _hw * 1.2f, _core, 0.9f);
                        Poly(pos, rt, nrm, r * 1.05f, 6, rot, _hw * 4f, _main, 0.2f);
                        for (int a = 0; a < 3; a++)
                        {
                            float ang = rot + a * TAU / 3f;
                            L(pos, pos + (rt * Mathf.Cos(ang) + nrm * Mathf.Sin(ang)) * r, _hw * 0.7f, _accent, 0.5f);
                        }
                        G(pos, r * 1.1f, flicker > 0.8f ? _core : _main, 0.12f + 0.2f * flicker);
                        // Only vertices whose low two bits match (int)(_t * 2) & 3 get the extra
                        // call; the choice moves to the next column every half time unit.
                        if ((v & 3) == ((int)(_t * 2f) & 3)) Tw(pos + rt * (r * 0.5f), sz * 0.045f, _white, 0.8f, v * 0.1f);
                    }
            }

            if (E(604, centre))
                for (int g = 0; g < 6; g++)
                {
                    // The integer part of p reseeds the direction every whole step, and the
                    // fraction drives Bump; g * 0.37 staggers the six phases, and (step + g) % 3
                    // gives polygons of 3 to 5 sides.
                    float p = _t * DISMISS + g * 0.37f;
                    int step = (int)p; float st = p - step;
                    Vector3 st2 = centre + RandDir(step * 5 + g + 610) * (1.3f * sz);
                    Poly(st2, _fr, _fu, 0.12f * sz, 3 + (step + g) % 3, _t * 0.8f + g, _hw * 0.9f,
                        (g & 1) == 0 ? _core : _accent, Bump(st, 0f, 1f) * 0.7f);
                }
        }
    }
}
