/*
 * Draws two summoned forms, a serpent and a titan, each frame, and chooses the move tier and
 * variant a summon uses. Serpent fills the shared station arrays _sp, _st, _sl and _sr first, then
 * draws the ribbon; Sparks2 and AlienHead read those arrays, so they only give sensible output
 * after that fill. Titan sets _tG, _tBase and _tRot before any TP or TD call and before
 * SlamPoints, since all three read them. Titan swaps the _main and _core colours while drawing its
 * ghost shells and puts them back afterwards. MoveOf, ClassOf and Pick turn a kind and strength
 * into a move tier and then a variant that is not the same as the previous one for that move.
 */
using Buddies.Cards;
using UnityEngine;

namespace Buddies.Habitat.Live
{
    public sealed partial class FormSummon
    {
        /// <summary>Serpent: a ribbon body coiling in front of the hand with an alien head at its end. The off
        /// variant bends the head end towards the hit point; otherwise the head rises and two rune rings turn.</summary>
        private void Serpent()
        {
            // Serpent scale: every offset and width below is a multiple of S.
            float S = _Ht * _sz * 0.85f;
            float ap = BodyAp();
            bool off = BodyOff();
            // form stays zero for the whole off variant, so the rising-head pose, the wider body
            // and the rune rings below only appear in the other variant.
            float form = off ? 0f : Win(ap, 0f, 0.25f);

            Vector3 hit = default;
            float slam = 0f;
            if (off)
            {
                // end and down are the two ends of the path that the hit point follows. The turn
                // weight moves it from the first to the second.
                Vector3 end = _O - _tgt * (CONJURE * S) + UP * (2.5f * S);
                Vector3 down = _O + _tgt * (2.6f * S) + UP * (0.8f * S);
                float stall = Win(ap, 0.05f, 0.38f), turn = Win(ap, 0.42f, 0.54f), hurl = Win(ap, 0.72f, 1f);
                hit = Vector3.Lerp(end, down, turn);
                // slam is the stall weight times one minus the hurl weight, so the bend builds
                // while stalling and dies away as the hurl weight grows.
                slam = stall * (1f - hurl);
            }

            // Trajectory: the coil in front of the hand; the off variant bends the head end towards the hit point.
            Vector3 head0 = CoilAt(0.7f, false);
            for (int k = 0; k < SN; k++)
            {
                // t maps station 0 to 0 and station 43 to 1. Index 43 is used as the last station
                // throughout, for example _sp[43] for the head.
                float t = k / 43f;
                // When form is zero the second CoilAt call is skipped and the plain coil is used.
                Vector3 p = form > 0f ? Vector3.Lerp(CoilAt(t, false), CoilAt(t, true), form) : CoilAt(t, false);
                if (slam > 0f && t > 0.7f)
                {
                    // Remaps t from the range 0.7 to 1 onto 0 to 1. For example, t = 0.85 gives a
                    // = 0.5.
                    float a = (t - 0.7f) / 0.3f;
                    // Horizontal direction across the bend. If hit lies straight above or below
                    // head0 the cross product is zero and the sideways wave vanishes.
                    Vector3 side = Vector3.Cross(UP, hit - head0).normalized;
                    Vector3 bend = Vector3.Lerp(head0, hit, a)
                        + side * (Mathf.Sin(a * PI * 2f) * 0.3f * S * (1f - Win(ap, 0.42f, 0.54f) * 0.8f));
                    // Clamp01(a * 1.6) reaches 1 at a = 0.625 (t ≈ 0.89), so the last stretch of
                    // the body follows the bend fully, scaled by slam.
                    p = Vector3.Lerp(p, bend, Smooth(Mathf.Clamp01(a * 1.6f)) * slam);
                }
                // Otherwise the head end rises above the hand and reaches towards the target.
                if (!off && form > 0f && t > 0.86f)
                {
                    // Remaps the last part of the body, t from 0.86 to 1, onto a from 0 to 1.
                    float a = (t - 0.86f) / 0.14f;
                    // The pose sits 2S above the origin and slides along the target direction as a
                    // grows, so the very end reaches furthest.
                    Vector3 pose = _O + UP * (2f * S) + _tgt * (0.2f * S + a * SLAM_L * S);
                    p = Vector3.Lerp(p, pose, Smooth(a) * form);
                }
                _sp[k] = p;
            }

            _centre = _O + UP * (1.1f * S);
            for (int k = 0; k < SN; k++)
            {
                // Central difference of the neighbouring stations. The clamps make stations 0 and
                // 43 use one-sided differences instead of reading out of range.
                Vector3 d = _sp[Mathf.Min(43, k + 1)] - _sp[Mathf.Max(0, k - 1)];
                // Coincident neighbours would give a zero tangent, so FWD is used instead.
                d = d.sqrMagnitude > 1e-10f ? d.normalized : FWD;
                _st[k] = d;
                float u = k / 43f;
                // Half-width profile: below u = 0.28 it tapers from 0.12 up to 1 (u = 0.14 gives
                // 0.56), past u = 0.86 the SLAM_SPREAD factor applies, and form widens the whole
                // body.
                float w = S * 0.17f * (u < 0.28f ? 0.12f + 0.88f * u / 0.28f : u > 0.86f ? SLAM_SPREAD : 1f) * (1f + CORE_WHITE * form);
                // The normal is perpendicular both to the tangent and to the line towards _eye, so
                // the ribbon faces the viewer. RT is the fallback when the tangent points straight
                // at the eye.
                Vector3 n = Vector3.Cross(d, _eye - _sp[k]);
                float nm = n.magnitude;
                n = nm > 1e-6f ? n / nm : RT;
                // The left and right edges are used by Rim below and by Sparks2.
                _sl[k] = _sp[k] + n * w;
                _sr[k] = _sp[k] - n * w;
            }
            // Serpent body: rimmed ribbon with glows, square scales on every second station, twinkles and sparks.
            if (E(901, _sp[22]))
            {
                // Starts at 1 because each pass joins station k-1 to station k.
                for (int k = 1; k < SN; k++)
                {
                    Rim(_sl[k - 1], _sl[k], _hw, 0.95f);
                    Rim(_sr[k - 1], _sr[k], _hw, 0.95f);
                    Vector3 seg = _sl[k] - _sp[k];
                    // im is the half-width w that station k got above, reused to size every
                    // decoration on that station.
                    float im = seg.magnitude;
                    // UP with its component along the tangent removed, giving the body's local up.
                    // UP is the fallback where the tangent is vertical.
                    Vector3 pr = UP - _st[k] * Vector3.Dot(UP, _st[k]);
                    pr = pr.sqrMagnitude > 1e-8f ? pr.normalized : UP;
                    // seg is reused here to hold the sideways axis of the station frame.
                    seg = Vector3.Cross(_st[k], pr);
                    Vector3 pl = seg.normalized;
                    G(_sp[k], im * 1.5f, (k & 1) == 0 ? _main : _ghost, 0.13f);
                    if ((k & 1) == 0)
                    {
                        // Even stations get a square scale lifted along pr. The four L calls trace
                        // its corners in order back to the start.
                        Vector3 mid = _sp[k] + pr * (im * 0.92f);
                        Vector3 along = _st[k] * (im * 0.55f);
                        Vector3 across = pl * (im * DISMISS);
                        L(mid - along - across, mid + along - across, _hw * 0.9f, _core, 0.8f);
                        L(mid + along - across, mid + along + across, _hw * 0.9f, _core, 0.8f);
                        L(mid + along + across, mid - along + across, _hw * 0.9f, _core, 0.8f);
                        L(mid - along + across, mid - along - across, _hw * 0.9f, _core, 0.8f);
                        G(mid, im * 0.55f, _accent, 0.35f * Flick(k));
                    }
                    // Every third station past 8 gets a twinkle on each flank, so the thin tail
                    // stays bare. The 0.5 phase offset keeps the pair out of step.
                    if (k % 3 == 0 && k > 8)
                    {
                        Tw(_sp[k] + pl * (im * 0.85f) + pr * (im * 0.2f), S * 0.03f, _accent, 0.9f, k * 0.05f);
                        Tw(_sp[k] - pl * (im * 0.85f) + pr * (im * 0.2f), S * 0.03f, _accent, 0.9f, k * 0.05f + 0.5f);
                    }
                    // Stations 1, 5, 9 and so on. The id 200 + k is different for each of them.
                    if (k % 4 == 1)
                    {
                        Y(Vector3.Lerp(_sp[k], _sl[k], 0.5f), S * 0.035f, 200 + k, _core,
                            SLAM_SPREAD * Flick(k + 3));
                    }
                }
                // Must come after the loop, because Sparks2 samples _sl, _sr and _st.
                Sparks2(S);
            }

            // Head at the end of the body, turned towards the hit point or the target.
            Vector3 tip = _sp[43], tg = _st[43];
            // The head only turns towards the hit point once slam passes 0.5. DISMISS sets how far
            // it turns.
            if (off && slam > 0.5f)
            {
                Vector3 blend = tg;
                Vector3 head = Vector3.Lerp(blend, (hit - head0).normalized, DISMISS);
                tg = head.normalized;
            }
            if (!off && form > 0.5f)
            {
                Vector3 blend = tg;
                Vector3 home = Vector3.Lerp(blend, (_tgt + UP * 0.2f).normalized, form);
                tg = home.normalized;
            }
            // Orthonormal head frame: e2 is UP made perpendicular to tg, and e1 is their cross
            // product. FWD is the fallback when tg is vertical.
            Vector3 e2 = UP - tg * Vector3.Dot(UP, tg);
            e2 = e2.sqrMagnitude > 1e-8f ? e2.normalized : FWD;
            Vector3 e1 = Vector3.Cross(e2, tg).normalized;

            _muzzle = tip + tg * (0.35f * S);
            // In the off variant the mouth opening follows the attack progress. Otherwise it
            // pulses with time through Frac.
            float open = off ? CORE_WHITE + 0.85f * Bump(ap, CONJURE, 0.72f)
                                   : 0.2f + 0.35f * Bump(Frac(_t * DISMISS), 0f, 0.3f);
            AlienHead(tip, tg, e2, e1, S, open);

            // Wind-up glow and burst, and the rune rings.
            if (off && ap > 0.5f && ap < SLAM_SPREAD)
            {
                _ea = _al;
                float fl = (ap - 0.5f) / 0.25f;
                Vector3 m = tip + tg * (DISMISS * S);
                G(m, S * (0.2f + 0.5f * fl), _core, 0.55f * (1f - fl));
                // NSH shards, each with its own seeded direction, fly out and forward as fl grows,
                // in alternating colours.
                for (int i = 0; i < NSH; i++)
                {
                    X(m + RandDir(i + 940) * (fl * 0.7f * S) + tg * (fl * 0.5f * S),
                        _Ht * 0.015f, i % 2 == 0 ? _white : _accent, 1f - fl);
                }
            }
            if (!off && form > 0.05f && E(905, _centre))
            {
                // Two rune rings turning in opposite directions, and a soft glow between them.
                RuneRing(_O + UP * (0.5f * S), RT, FWD, 1f * S, 14,
                    _t * 0.9f, S * 0.04f, 210, SLAM_SPREAD * form);
                // The negative _t makes the upper ring turn opposite to the lower one.
                RuneRing(_O + UP * (1.3f * S), RT, FWD, 0.9f * S, P_DISC, -_t * 0.7f, S * 0.04f,
                    230, 0.65f * form);
                G(_O + UP * (0.9f * S), S * 1.2f, _main, 0.12f * form);
            }
        }

        /// <summary>Ambient glints riding just off both flanks of the serpent.</summary>
        private void Sparks2(float S)
        {
            // Number of glints taken from N(34).
            int n = N(34);
            for (int i = 0; i < n; i++)
            {
                float sd = R(i + 960);
                // Per-glint phase: the speed and offset are seeded, so the glints cycle out of
                // step.
                float ph = Frac(_t * (CONJURE + 0.3f * R(i + 970)) + R(i + 980));
                // sd picks the station. For example, sd = 0.5 gives (int)21.5 = 21, and the clamp
                // keeps the index in 0..43.
                int idx = Mathf.Clamp((int)(sd * 43f), 0, 43);
                // Placed somewhere across the ribbon between the two edges, then drifted up and
                // back along the tangent as the phase advances.
                Vector3 p = Vector3.Lerp(_sl[idx], _sr[idx], R(i + 990)) + UP * (ph * 0.35f * S)
                            - _st[idx] * (ph * 0.2f * S);
                // Every fourth glint is a twinkle and the rest are X marks. Alpha sin(ph·π) is
                // zero at both ends of the cycle, so glints fade in and out without popping.
                if ((i & 3) == 0) Tw(p, _Ht * 0.03f, _core, Mathf.Sin(ph * PI), sd);
                else X(p, _Ht * 0.011f, (i & 1) == 0 ? _core : _accent, Mathf.Sin(ph * PI));
            }
        }

        /// <summary>The alien head: a skull blob with four horns, a core glow, side motes, back fins, mouth
        /// tendrils and a fan of drops hanging off the body.</summary>
        private void AlienHead(Vector3 hp, Vector3 hf, Vector3 hu, Vector3 hs, float S, float open)
        {
            // Head centre, pushed a little forward from the tip along hf.
            Vector3 c = hp + hf * (0.1f * S);
            Blob(c, hs * (0.21f * S), hu * (0.18f * S), hf * (0.3f * S), 14, 1f, FADE_UPSET, 6, 910);
            // If E fails, only the skull blob is drawn.
            if (!E(912, c)) return;

            Vector3 mc = c + hf * (0.26f * S);
            // Four horns spread diagonally around the front of the head, opening wider with the mouth.
            for (int hx = 0; hx < 4; hx++)
            {
                // Angles 45°, 135°, 225° and 315° put the four horns on the diagonals of the hs–hu
                // plane.
                float hw = hx * PI * 0.5f + Mathf.PI * 0.25f;
                Vector3 hspread = hs * Mathf.Cos(hw) + hu * Mathf.Sin(hw);
                Vector3 hb = mc + hspread * (0.08f * S);
                // The tip spreads outward by 0.04S plus 0.18S times open, so the horns splay as
                // the mouth opens.
                Vector3 htip = hb + hf * (0.16f * S) + hspread * ((0.04f + 0.18f * open) * S);
                // hroot lies further forward than htip and is pulled slightly back inward, so the
                // outer segment hooks.
                Vector3 hroot = htip + hf * (0.12f * S) - hspread * ((0.04f + 0.02f * open) * S);

                Bd(hb, htip, 0.05f * S, 0.035f * S, _core, 0.95f, _core, 0.85f);
                // The outer segment tapers almost to a point and shades from core to white.
                Bd(htip, hroot, 0.035f * S, 0.003f * S, _core, 0.85f, _white, 0.7f);
                Rim(hb, htip, _hw * 0.7f, 0.5f);
                Tw(hroot, S * 0.03f, _white, 0.9f, hx * 0.25f);

                // Two barbs along the outer segment.
                for (int hb2 = 1; hb2 <= 2; hb2++)
                {
                    // Barbs sit one third and two thirds of the way along the outer segment.
                    Vector3 hmid = UnityEngine.Vector3.Lerp(htip, hroot, hb2 * 0.33f);
                    Bd(hmid, hmid - hspread * (0.04f * S), _hw * 1.4f, _hw * 0.2f, _white, 0.85f, _core, CONJURE);
                }
            }

            // Core glow between the horns, scaled with open.
            G(mc + hf * (0.08f * S), S * (0.08f + 0.12f * open), _white, CONJURE * open);

            // Six motes on both sides of the head in three layers.
            for (int hy = 0; hy < 6; hy++)
            {
                float hsign = (hy & 1) == 0 ? -1f : 1f;             // left / right
                float hlay = Mathf.Floor(hy / 2f);                  // 0,0,1,1,2,2 — three layers
                // Each later layer sits further back, higher and further out. Layer 2 is 0.16S
                // back from layer 0's forward offset.
                Vector3 hp0 = c + hf * ((0.14f - 0.08f * hlay) * S) + hu * ((0.1f + 0.03f * hlay) * S)
                                 + hs * (hsign * (0.1f + 0.03f * hlay) * S);
                Tw(hp0, S * (0.05f - 0.01f * hlay), _accent, 1f, hy * 0.17f);
                G(hp0, S * 0.06f, _accent, SLAM_L);
            }

            // Three fins sweeping back over the top of the head.
            for (int hz = 0; hz < 3; hz++)
            {
                // Fin bases step back by 0.1S each, and each fin sweeps up and back.
                Vector3 hfl = c + hu * (0.17f * S) - hf * ((0.05f + 0.1f * hz) * S);
                Vector3 hfr = hfl + hu * ((FADE_UPSET - 0.04f * hz) * S) - hf * (0.18f * S);
                Bd(hfl, hfr, 0.035f * S, 0.003f * S, _core, 0.9f, _accent, 0.55f);
                Tw(hfr, S * 0.025f, _accent, 0.8f, hz * 0.3f);
            }

            // Mouth tendrils: waving lines hanging off the left and right corners.
            for (int my2 = -1; my2 <= 1; my2 += 2)
            {
                Vector3 mCorner = c + hf * (0.18f * S) + hs * (my2 * 0.12f * S) + hu * (0.04f * S);
                Vector3 prev = mCorner;
                for (int mk = 1; mk <= 8; mk++)
                {
                    float mt = mk / 8f;
                    // Each step moves further out sideways and is displaced along hf, with a
                    // time-driven sine wave. The ± my2 term keeps the two tendrils out of phase.
                    Vector3 nxt = c + hf * ((0.18f - CORE_WHITE * mk) * S) + hs * (my2 * (0.16f + 0.05f * mk) * S)
                                    + hu * ((Mathf.Sin(_t * 2.2f + mk * 0.7f + my2) * 0.09f + 0.02f * mk) * S);
                    // Width tapers from 2.2 to 0.6 times _hw at the start, and from 2.0 to 0.4
                    // times _hw at the end, over the tendril; alpha fades as well.
                    Bd(prev, nxt, _hw * (2.2f - 1.6f * mt), _hw * (2.0f - 1.6f * mt),
                        _ghost, 0.85f * (1f - mt * 0.5f), _main, 0.8f * (1f - mt));
                    prev = nxt;
                }
                X(prev, _Ht * 0.012f, _accent, 0.9f);
            }

            // Drape: two fans of seven drops hanging off the body near the head, ending in small glows.
            for (int dr = -1; dr <= 1; dr += 2)
            {
                // The drape is anchored at fixed station 40, a few stations behind the head at 43.
                int side = 40;
                Vector3 anchor = _sp[side];
                Vector3 pu = UP - _st[side] * Vector3.Dot(UP, _st[side]);
                pu = pu.sqrMagnitude > 1e-8f ? pu.normalized : UP;
                // The sideways axis of the station frame. dr mirrors it so each fan hangs off its
                // own flank.
                Vector3 pl = Vector3.Cross(_st[side], pu).normalized * dr;
                for (int dk = 0; dk < 7; dk++)
                {
                    // Seven angles from -0.9 to 0.9 rad in steps of 0.3.
                    float ang = -0.9f + 1.8f * dk / 6f;
                    // The centre drop is longest. At ang = ±0.9, cos ≈ 0.62 gives a factor of
                    // about 0.92 against 1.0 at the centre, and opening the mouth lengthens all
                    // drops.
                    float len = (0.26f + 0.18f * open) * S * (0.8f + 0.2f * Mathf.Cos(ang));
                    // Each drop points within the plane across the body and is pulled back along
                    // the tangent.
                    Vector3 d = (pl * Mathf.Cos(ang) + pu * Mathf.Sin(ang)) * len
                                - _st[side] * (0.08f * S);
                    Bd(anchor, anchor + d, 0.022f * S, 0.005f * S, _core, 0.9f, _accent, DISMISS);
                    G(anchor + d * 0.55f, len * 0.3f, _main, 0.18f);
                    Tw(anchor + d, S * 0.022f, _accent, SLAM_SPREAD, dk * 0.13f + dr);
                }
            }
        }

        /// <summary>No dedicated stone rendered by this form.</summary>
        public int StoneRenderers { get { return 0; } }

        /// <summary>
        /// Slam geometry: the hit point lies 1.3S ahead of the origin horizontally, and the two
        /// fist points straddle it along side, lowered by a drop that uses _tG. _tG must therefore
        /// be set before this is called.
        /// </summary>
        private void SlamPoints(float S, Vector3 side, out Vector3 hit, out Vector3 s0, out Vector3 s1)
        {
            // Only the horizontal part of the target is used. FWD is the fallback when the target
            // is vertical.
            Vector3 dir = _tgt; dir.y = 0f;
            dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : FWD;
            hit = _O + dir * (1.3f * S);
            Vector3 drop = UP * (0.11f * S * _tG);
            s0 = hit - side * (SLAM_SPREAD * S) + drop;
            s1 = hit + side * (SLAM_SPREAD * S) + drop;
        }
        /// <summary>
        /// Maps a point in the figure's local space into the world: its offset from _O is scaled by
        /// _tG, rotated by _tRot and placed at _tBase.
        /// </summary>
        private Vector3 TP(Vector3 p) { return _tBase + _tRot * ((p - _O) * _tG); }
        /// <summary>
        /// Same mapping for directions, without the translation.
        /// </summary>
        private Vector3 TD(Vector3 d) { return _tRot * (d * _tG); }

        /// <summary>Titan: a large figure built from blobs and limbs, scaled, tilted and shaken as one unit. In the
        /// off variant both fists slam down beside the hit point with shock rings, cracks and debris; otherwise it
        /// raises a hex shield in front of itself. Ground rings, cracks and dust play around its feet.</summary>
        private void Titan()
        {
            float S = _Ht * _sz, ap = BodyAp(); bool off = BodyOff();
            Frame(_O, _tgt);
            // dss ramps up through _cp when _ph is 1, down through _dp when _ph is 3, and stays 1
            // otherwise. It feeds the figure scale _tG.
            float dss = _ph == 1 ? Smooth(_cp) : _ph == 3 ? 1f - Smooth(_dp) : 1f;
            // squash drives the shake amount, the ground rings, the cracks and the dust.
            float squash = off ? (0.35f + 0.65f * Win(ap, 0.05f, 0.38f) * (1f - Win(ap, 0.42f, 0.5f))
                                  + Bump(ap, 0.46f, 0.72f)) : SLAM_L + 0.25f * Mathf.Sin(_t * 3f);
            // Tilt in degrees. The off variant first leans to a negative angle, then swings to a
            // positive one, then returns. The other variant eases to 7°.
            float tilt = off ? -9f * Win(ap, 0f, 0.32f) * (1f - Win(ap, 0.36f, 0.42f))
                               + 8f * Win(ap, 0.38f, 0.5f) * (1f - Win(ap, 0.7f, 1f))
                             : 7f * Win(ap, 0.05f, 0.35f);
            // Three fast sines at unrelated rates give an irregular shake, scaled by squash.
            Vector3 wob = new Vector3(Mathf.Sin(_t * 53f), Mathf.Sin(_t * 71f + 1f), Mathf.Sin(_t * 61f + 2f))
                          * (0.014f * S * squash);
            _tG = 1.75f * _sz * (0.55f + SLAM_L * dss);
            _tBase = P(0f, 0f, -0.45f * S) + wob;
            // Turns FWD onto the target first, then tilts about the horizontal axis perpendicular
            // to the target.
            _tRot = Quaternion.AngleAxis(tilt, Vector3.Cross(UP, _tgt).normalized)
                    * Quaternion.FromToRotation(FWD, _tgt);
            // _centre can only be computed now, because TP needs _tG, _tBase and _tRot.
            _centre = TP(_body);

            Vector3 sl = _host != null ? _host.ShoulderPos[0] : Vector3.zero;
            Vector3 sr = _host != null ? _host.ShoulderPos[1] : Vector3.zero;
            // Only sl is checked. When it is zero, both shoulders are replaced by points derived
            // from the body size.
            if (sl.sqrMagnitude < 1e-8f) { sl = _body + new Vector3(-_bw, -_bh * 0.5f, 0f);
                sr = _body + new Vector3(_bw, -_bh * 0.5f, 0f); }
            // Arms: held out to the sides at rest; in the off variant raised overhead, then slammed down.
            Vector3 armL = new Vector3(sl.x * 1.35f, _body.y + _bh * DISMISS, _bw * 0.3f);
            Vector3 armR = new Vector3(sr.x * 1.35f, _body.y + _bh * DISMISS, _bw * 0.3f);
            // Horizontal direction from the left shoulder to the right one in world space, used as
            // the side axis for the elbows and the slams. _fr is the fallback.
            Vector3 reachB = TP(sr) - TP(sl); reachB.y = 0f;
            reachB = reachB.sqrMagnitude > 1e-8f ? reachB.normalized : _fr;
            Vector3 side0 = Vector3.zero, side1 = Vector3.zero;
            Vector3 hit = _O;
            if (off)
            {
                // The left arm lifts with a weight ending at SLAM_L and the right with one ending
                // at SLAM_R, so the fists land one after the other.
                float reach = Win(ap, 0.02f, 0.28f) * (1f - Win(ap, 0.8f, 1f));
                float lift = Win(ap, 0.35f, SLAM_L) * (1f - Win(ap, 0.78f, 1f));
                float rift = Win(ap, 0.42f, SLAM_R) * (1f - Win(ap, 0.78f, 1f));
                Vector3 hL = new Vector3(sl.x * 1.9f, _head.y - _rH * 2.3f, -_Ht * 0.04f);
                Vector3 hR = new Vector3(sr.x * 1.9f, _head.y - _rH * 2.3f, -_Ht * 0.04f);
                SlamPoints(S, reachB, out hit, out side0, out side1);
                // The overhead pose is blended in local space and mapped by TP, then blended in
                // world space towards the slam point from SlamPoints, which is already in world
                // space.
                armL = Vector3.Lerp(TP(Vector3.Lerp(armL, hL, reach)), side0, lift);
                armR = Vector3.Lerp(TP(Vector3.Lerp(armR, hR, reach)), side1, rift);
            }
            else
            {
                float rst = Win(ap, 0.05f, 0.3f);
                // Arms swing to mirrored x positions in front of the body as rst grows.
                armL = TP(Vector3.Lerp(armL, new Vector3(-sl.x * 0.5f, _body.y - _bh * 0.3f, _bw * 2f), rst));
                armR = TP(Vector3.Lerp(armR, new Vector3(-sr.x * 0.5f, _body.y - _bh * 0.1f, _bw * 2.1f), rst));
            }
            _muzzle = (armL + armR) * 0.5f + UP * (0.1f * S);

            // Three layered shells: the core figure and two offset ghosts in the accent and ghost colours.
            Vector4 keepMain = _main, keepCore = _core;
            Vector3 off0 = _fr * (0.028f * S * _tG * squash), up1 = TD(UP);
            for (int bk = 0; bk < 3; bk++)
            {
                // Shell 0 sits in place. Shells 1 and 2 are shifted to opposite sides by off0 and
                // drawn at alpha 0.38.
                Vector3 shift = bk == 0 ? Vector3.zero : (bk == 1 ? off0 : -off0);
                float ghost = bk == 0 ? 1f : 0.38f;
                if (bk == 1) { _main = _accent; _core = _accent; }
                else if (bk == 2) { _main = _ghost; _core = _white; }
                int teeth = bk == 0 ? 7 : 6;
                Vector3 headP = TP(_head) + shift, bodyP = TP(_body) + shift;
                // Seeds differ per shell through bk * P_ORBIT, so each shell's blobs and limbs get
                // different seeds.
                Blob(headP, _fr * (_rH * _tG), up1 * (_rH * 0.95f), _ff * (_rH * _tG * 0.9f), teeth, ghost, bk == 0 ? 0.16f : 0f, bk == 0 ? 8 : 0, 1101 + bk * P_ORBIT);
                Blob(bodyP, _fr * (_bw * _tG * 1.1f), up1 * (_bh * 1.05f), _ff * (_bw * _tG * 0.9f), teeth, ghost, bk == 0 ? 0.18f : 0f, bk == 0 ? P_ORBIT : 0, 1102 + bk * P_ORBIT);
                for (int j = 0; j < 2; j++)
                {
                    float jsign = j == 0 ? -1f : 1f;
                    Vector3 shldP = TP(j == 0 ? sl : sr) + shift;
                    Vector3 wristP = (j == 0 ? armL : armR) + shift;
                    Vector3 reachDir = j == 0 ? -reachB : reachB;
                    // The elbow is pushed outward along the arm's side and raised in the off
                    // variant, or dropped slightly in the other.
                    Vector3 elbowP = Vector3.Lerp(shldP, wristP, 0.5f) + reachDir * ((off ? 0.3f : 0.12f) * S) + UP * ((off ? 0.18f : -0.05f) * S);
                    Limb(shldP, elbowP, 0.115f * S * _tG, 0.095f * S * _tG, ghost, bk == 0 ? 3 : 0, 1103 + j + bk * P_ORBIT);
                    Limb(elbowP, wristP, 0.095f * S * _tG, 0.08f * S * _tG, ghost, bk == 0 ? 3 : 0, 1105 + j + bk * P_ORBIT);
                    Blob(wristP, _fr * (0.11f * S * _tG), _fu * (0.1f * S * _tG), _ff * (0.11f * S * _tG), 6, ghost, bk == 0 ? 0.2f : 0f, bk == 0 ? 4 : 0, 1107 + j + bk * P_ORBIT);
                    // Leg: from the hip down to the floor.
                    Vector3 footP = TP(_body + new Vector3(jsign * _bw * 0.55f, _bh * 0.7f, 0f)) + shift;
                    Vector3 farL = TP(new Vector3(_O.x + jsign * _bw * 0.62f, _floor, _bw * CORE_WHITE)) + shift;
                    Limb(footP, farL, 0.1f * S * _tG, 0.09f * S * _tG, ghost, 0, 1109 + j + bk * P_ORBIT);
                }
            }
            _main = keepMain; _core = keepCore;
            // Chest panels with sparks, and two glowing eyes on the head.
            if (E(1140, _centre))
            {
                // Chest panels: three rows by two columns on the body surface facing the eye. (1 -
                // tk) gives row offsets of +1, 0 and -1.
                Vector3 at = TP(_body);
                Vector3 gaze = _eye - at; gaze = gaze.sqrMagnitude > 1e-8f ? gaze.normalized : _ff;
                Vector3 mouth = at + gaze * (_bw * _tG * 0.95f);
                Vector3 myAxis = up1.normalized;
                for (int tk = 0; tk < 3; tk++)
                    for (int fi = 0; fi < 2; fi++)
                    {
                        Vector3 dot = mouth + _fr * ((fi - 0.5f) * _bw * _tG * 0.7f) + myAxis * ((1 - tk) * _bh * _tG * 0.55f);
                        Vector3 erx = _fr * (_bw * _tG * 0.3f), ery = myAxis * (_bh * _tG * 0.24f);
                        L(dot - erx - ery, dot + erx - ery, _hw, _core, 0.7f);
                        L(dot + erx - ery, dot + erx + ery, _hw, _core, 0.7f);
                        L(dot + erx + ery, dot - erx + ery, _hw, _core, 0.7f);
                        L(dot - erx + ery, dot - erx - ery, _hw, _core, 0.7f);
                        // The ids 1150 to 1155 are each used once across the six panels.
                        Y(dot, S * 0.05f, 1150 + tk * 2 + fi, (tk + fi) % 2 == 0 ? _white : _accent,
                            0.9f * Flick(1150 + tk * 2 + fi));
                    }
                // Eye base: the point on the head surface towards the viewer. The two eyes sit at
                // cf = -1 and +1.
                Vector3 cr = TP(_head), cg = _eye - cr;
                cg = cg.sqrMagnitude > 1e-8f ? cg.normalized : _ff;
                Vector3 hdsign = cr + cg * (_rH * _tG * 0.95f);
                for (int cf = -1; cf <= 1; cf += 2)
                {
                    Vector3 ct = hdsign + _fr * (cf * _rH * _tG * 0.32f) + myAxis * (_rH * _tG * 0.1f);
                    Tw(ct, S * 0.07f, _accent, 1f, cf * 0.2f);
                    G(ct, S * 0.1f, _accent, DISMISS);
                }
            }

            // Ground around the feet: expanding rings, radial cracks and jittering dust.
            if (E(1160, _O))
            {
                // Subtracting wob keeps the ground effects still while the figure shakes.
                Vector3 ground = _tBase - wob + UP * (0.012f * S);
                for (int rk = 0; rk < 3; rk++)
                {
                    // Three rings offset by a third of a cycle. rp runs 0 to 1, so the radius
                    // grows from 0.3S to 1.8S while the width and alpha shrink.
                    float rp = Frac(_t * (0.9f + DISMISS * squash) + rk / 3f);
                    Poly(ground, RT, FWD, S * (0.3f + 1.5f * rp), 30, 0f, _hw * (2.2f - 1.4f * rp), _core,
                        SLAM_SPREAD * (1f - rp) * Mathf.Min(1f, squash));
                }
                for (int ck = 0; ck < 8; ck++)
                {
                    // Eight cracks at 45° steps, each jittered by up to 0.5 rad, starting 0.35S
                    // from the origin.
                    float ang = ck * TAU / 8f + R(ck + 1170) * 0.5f;
                    float len = S * (SLAM_L + SLAM_L * R(ck + 1175)) * (DISMISS + CONJURE * Mathf.Min(1f, squash));
                    Vector3 cp = _O + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (S * 0.35f) + UP * (0.01f * S);
                    for (int seg = 1; seg <= 3; seg++)
                    {
                        // Each of the three segments wanders by up to ±0.35 rad from the crack's
                        // base angle.
                        float a2 = ang + (R(ck * 3 + seg + 1180) - 0.5f) * 0.7f;
                        Vector3 nx = cp + new Vector3(Mathf.Cos(a2), 0f, Mathf.Sin(a2)) * (len / 3f);
                        L(cp, nx, _hw * 1.4f, _accent, 0.85f * Flick(ck + 1190));
                        L(cp, nx, _hw * 4.5f, _main, 0.2f);
                        cp = nx;
                    }
                }
                int dn = N(18);
                for (int dk = 0; dk < dn; dk++)
                {
                    // Steps of 2.4 rad spread successive dust specks around the circle without
                    // lining up.
                    float da = dk * 2.4f;
                    float dr = S * (CONJURE + 1.1f * R(dk + 1200));
                    Vector3 dp = _O + new Vector3(Mathf.Cos(da) * dr,
                        -(0.02f + 0.1f * Mathf.Abs(Mathf.Sin(_t * 23f + dk))) * S * squash, Mathf.Sin(da) * dr);
                    X(dp, _Ht * 0.012f, dk % 3 == 0 ? _white : _ghost, 0.7f * Mathf.Min(1f, squash));
                }
            }

            // Slam impacts beside the hit point, left fist first, then right.
            if (off)
            {
                Vector3 fwd = hit - _O; fwd.y = 0f;
                fwd = fwd.sqrMagnitude > 1e-8f ? fwd.normalized : FWD;
                for (int sk = 0; sk < 2; sk++)
                {
                    // Each fist's impact starts when ap passes its own time, left at SLAM_L and
                    // right at SLAM_R.
                    float when = sk == 0 ? SLAM_L : SLAM_R;
                    Vector3 sp = hit + reachB * ((sk == 0 ? -1f : 1f) * SLAM_SPREAD * S) + UP * (0.01f * S);
                    if (ap > when - 0.01f && E(1210 + sk * 9, sp))
                    {
                        // fp runs from 0 to 1 over 0.38 of ap after the start. For example, ap
                        // 0.19 past the start gives fp ≈ 0.5.
                        float fp = Mathf.Clamp01((ap - (when - 0.01f)) / 0.38f);
                        Poly(sp, reachB, fwd, S * (0.18f + 1.15f * fp), 24, 0f, _hw * (3f - 2f * fp), _white, 0.9f * (1f - fp));
                        Poly(sp, reachB, fwd, S * (0.14f + 0.8f * fp), 24, 0f, _hw * 6f, _main, 0.3f * (1f - fp));
                        for (int ck = 0; ck < 6; ck++)
                        {
                            float ang = ck * TAU / 6f + R(ck + 1250 + sk * 40) * 0.5f;
                            // Cracks reach full length within the first 0.3 of fp.
                            float len = S * (0.35f + 0.5f * R(ck + 1260 + sk * 40)) * Win(fp, 0f, 0.3f);
                            Vector3 cp = sp;
                            for (int seg = 1; seg <= 3; seg++)
                            {
                                float a2 = ang + (R(ck * 3 + seg + 1270 + sk * 40) - 0.5f) * DISMISS;
                                Vector3 nx = cp + (reachB * Mathf.Cos(a2) + fwd * Mathf.Sin(a2)) * (len / 3f);
                                L(cp, nx, _hw * 1.5f, _accent, 0.9f * (1f - fp * DISMISS));
                                cp = nx;
                            }
                        }
                        int fn = N(P_DISC);
                        for (int dk = 0; dk < fn; dk++)
                        {
                            Vector3 dd = RandDir(dk + 1280 + sk * 40);
                            dd.y = 0f;
                            dd = dd.sqrMagnitude > 1e-6f ? dd.normalized : FWD;
                            float dl = DISMISS + 0.8f * R(dk + 1290 + sk * 40);
                            // Debris flies outward horizontally. Its height sin(min(1, 1.6fp)·π)
                            // peaks at fp ≈ 0.31 and is back at zero from fp = 0.625 on.
                            Vector3 dp = sp + dd * (fp * dl * 0.9f * S)
                                         + UP * (Mathf.Sin(Mathf.Min(1f, fp * 1.6f) * PI) * dl * DISMISS * S);
                            X(dp, _Ht * (0.014f + 0.01f * (dk & 1)), dk % 3 == 0 ? _white : _ghost, 1f - fp);
                        }
                        G(sp, S * (0.25f + 0.5f * fp), _core, 0.5f * (1f - fp));
                        // Only the second impact adds the extra glow over the hit point.
                        if (sk == 1)
                        {
                            G(hit + UP * (CORE_WHITE * S), S * (0.2f + DISMISS * fp), _core, 0.3f * (1f - fp));
                        }
                    }
                }
            }

            // Hex shield in front of the figure, growing in at the start of the move.
            if (!off && E(1300, _O))
            {
                // The shield grows in with gp and is skipped while its radius is 0.02 or less.
                float gp = Win(ap, 0.1f, CONJURE);
                Vector3 gc = _O + _tgt * (0.7f * S) + UP * (0.85f * S) + wob * DISMISS;
                Vector3 gs = Vector3.Cross(UP, _tgt).normalized;
                float gr = SLAM_SPREAD * S * gp;
                if (gr > 0.02f)
                {
                    // A π/6 rotation sets the corner alignment of the hexagon.
                    Poly(gc, gs, UP, gr, 6, Mathf.PI / 6f, _hw * 2.2f, _core, 0.95f);
                    Poly(gc, gs, UP, gr * 1.05f, 6, Mathf.PI / 6f, _hw * 7f, _main, FADE_UPSET);
                    Poly(gc + gs * (0.02f * S * squash), gs, UP, gr, 6, Mathf.PI / 6f, _hw * 1.2f, _accent, CONJURE);
                    Poly(gc, gs, UP, gr * 0.78f, 6, Mathf.PI / 6f, _hw * 1f, _accent, 0.7f);
                    // A 3 × 3 grid of points with ids 1306 to 1314. Odd sums give a remainder of
                    // ±1, so white and core alternate as a checkerboard.
                    for (int gy = -1; gy <= 1; gy++)
                        for (int gx = -1; gx <= 1; gx++)
                            Y(gc + gs * (gx * gr * 0.32f) + UP * (gy * gr * 0.32f), S * 0.06f, 1310 + gy * 3 + gx,
                                (gx + gy) % 2 == 0 ? _white : _core, 0.9f);
                    G(gc, gr * 1.1f, _ghost, 0.18f);
                }
            }
        }

        public SummonMove Move { get { return (SummonMove)_mv; } }

        public int Variant { get { return _va; } }

        public string PatternName
        {
            // Variant 0 always reports the first pattern name. Other variants use _vpat.
            get { return _va != 0 ? PAT_NAMES[_vpat] : PAT_NAMES[0]; }
        }

        /// <summary>Move tier for a kind and strength; defence always guards.</summary>
        public static SummonMove MoveOf(SummonKind kind, float strength)
        {
            if (kind == SummonKind.Defence) return SummonMove.Guard;
            if (strength >= 0.9f) return SummonMove.Ultimate;
            if (strength >= 0.7f) return SummonMove.Heavy;
            if (strength >= 0.48f) return SummonMove.Tactical;
            return SummonMove.Basic;
        }

        private int ClassOf(SummonKind kind, float strength, SummonMove move)
        {
            if (kind == SummonKind.Defence) return 4;
            // Auto and Guard are both resolved from the strength, so a non-defence Guard becomes a
            // strength tier. Other moves are clamped to 0..3, and 4 is reserved for defence.
            if (move == SummonMove.Auto || move == SummonMove.Guard) return (int)MoveOf(kind, strength);
            return Mathf.Clamp((int)move, 0, 3);
        }

        /// <summary>Picks one of three variants for a move: the forced one if valid, otherwise a seeded one that
        /// differs from the last variant picked for that move.</summary>
        private int Pick(int mv, int forced)
        {
            // The counter advances on every call, forced ones included, so later seeded picks
            // change.
            int n = _pickN++;
            int v;
            if (forced >= 0 && forced <= 2)
            {
                v = forced;
            }
            else
            {
                // The Min(2, …) cap keeps the index at 2 if the scaled hash reaches 3.
                v = Mathf.Min(2, (int)(LifeHash.H01(_seedH, mv * 104729 + n * 7919 + 17) * 3f));
                // Adding 1 or 2 modulo 3 always gives a different variant. For example, a repeat
                // of 2 plus 1 gives 0.
                if (v == _lastVar[mv])
                    v = (v + (LifeHash.H01(_seedH, n * 31 + mv + 5003) < 0.5f ? 1 : 2)) % 3;
            }
            // Forced picks are recorded too, so the next seeded pick avoids them.
            _lastVar[mv] = v;
            return v;
        }
    }
}
