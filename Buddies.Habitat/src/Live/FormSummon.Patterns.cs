/*
 * Draws the versioned forms of a summon's moves. ApplyVersion reads a pattern and an element from
 * the VT table; VersionAct builds a shared frame from the current size, target and origin, then
 * hands off to one of twelve pattern drawers. Each drawer places its pieces from _ap and times
 * most of them against the peak _vpk, so a change to PeakAt shifts whole moves together. Most
 * landings go through Hit or GroundHit, which draw nothing outside their own 0..1 window, so
 * patterns call them on every frame. Free resets _ea to _al * _pres before each group of strokes.
 */
using UnityEngine;

namespace Buddies.Habitat.Live
{
    /// <summary>
    /// Conjure = energy converges on the wielder and forms into the move, in the wielder's
    /// element. Versions of one move share a silhouette and change scale, tempo, count and
    /// travel, so ▲▲ reads as "the same attack, stronger". Impacts are one shared bloom language.
    /// </summary>
    public sealed partial class FormSummon
    {
        /// <summary>Looks up the pattern and element of version <paramref name="v"/> of move <paramref name="mv"/>.</summary>
        private void ApplyVersion(int mv, int v)
        {
            // Version 0 leaves both fields zero, and VersionAct's switch has no case for pattern
            // 0, so it would draw nothing.
            _mv = mv;
            _va = v;
            if (v == 0) { _vpat = 0; _vel = 0; return; }   // version 0's own field: nothing
            // Each form has five moves and each move two versioned entries. For example, form 1,
            // move 2, version 2 reads index (1*5+2)*2+1 = 15.
            int c = VT[(_form * 5 + mv) * 2 + (v - 1)];
            // The entry packs the pattern as its quotient by P_ORBIT and the element as the
            // remainder, so an element value must stay below P_ORBIT.
            _vpat = c / P_ORBIT;
            _vel = c % P_ORBIT;
        }

        /// <summary>True for version 0, the version the form's original body was built for.</summary>
        private bool Std { get { return _va == 0; } }

        /// <summary>Versioned moves and offence summons shed their body.</summary>
        private bool BodyOff() { return _va != 0 || _kind == SummonKind.Offence; }

        /// <summary>This body's share of the field, 0..1.</summary>
        private float BodyAp()
        {
            // Version 0 gives the body the whole field unchanged.
            if (_va == 0) return _ap;
            if (_kind == SummonKind.Defence) return 0f;   // the shield never discharges
            float peak = PeakAt();
            // For versioned moves the share is HoldOf() times a Win over 0 to 85% of the peak, cut
            // by one minus a Win from just past the peak to 1. With peak 0.5 those windows are
            // 0..0.425 and 0.56..1.
            return HoldOf() * Win(_ap, 0.0f, peak * 0.85f) * (1.0f - Win(_ap, peak + 0.06f, 1.0f));
        }

        /// <summary>How long this form's own body HOLDS the move window, seconds.</summary>
        private float HoldOf() { switch (_form) { case 5: return 0.24f; case 0: return 0.30f; case 6: return 0.33f; case 7: return 0.42f; default: return CONJURE; } }

        // ---- Versions 1/2 ----

        /// <summary>Sets up the shared frame of a versioned move (scale, peak, count, size,
        /// side axis, target points and origin) and plays its pattern.</summary>
        private void VersionAct()
        {
            // a is the move's base scale, and every distance in the patterns is a multiple of it
            // through _vS or _ves.
            float a = _Ht * _sz;
            _vS = a;
            _vpk = PeakAt();
            // Move indices above 3 are capped, so move 4 gets the same counts and sizes as move 3.
            _vc3 = Mathf.Min(_mv, 3);
            // Element 0 gets a smaller effect size than the other elements, and each count step
            // adds 12%. Element 0 on move 2 gives a * 0.20 * 1.24 = 0.248a.
            _ves = a * (_vel == 0 ? 0.20f : 0.27f) * (1.0f + 0.12f * _vc3);
            _vsx = Vector3.Cross(UP, _tgt);
            // The cross product vanishes when _tgt is parallel to UP, and RT stands in as the side
            // axis in that case.
            _vsx = _vsx.sqrMagnitude > 1e-8f ? _vsx.normalized : RT;
            _vT = _O + _tgt * (2.1f * a) + UP * (0.55f * a);   // and up, a heavier slam on top of it
            // _vTg sits just above the ground 2a ahead; the ground effects (rain, eruption, the
            // nova floor ring) use it instead of the raised _vT.
            _vTg = _O + _tgt * (2f * a) + UP * (0.010f * a);
            // A near-zero muzzle counts as unset, and the body centre becomes the origin.
            _vO = _muzzle.sqrMagnitude > 1e-10f ? _muzzle : _centre;
            // Free runs before the switch so that each pattern starts from the base alpha.
            Free();
            // Pattern values that have no case draw nothing.
            switch (_vpat)
            {
                case  1: PDart(); break;
                case  2: PSweep(); break;
                case  3: PArc(); break;
                case  4: PSpiral(); break;
                case  5: PRain(); break;
                case  6: PErupt(); break;
                case  7: PBeam(); break;
                case  8: PNova(); break;
                case  9: PStorm(); break;
                case 10: POrbit(); break;
                case 11: PWall(); break;
                case 12: PDisc(); break;
            }
        }

        /// <summary>
        /// POrbit scales _ea for its rings and relies on a later Free to undo that.
        /// </summary>
        private void Free() { _ea = _al * _pres; }
        /// <summary>
        /// Both strokes share the same endpoints: a wide one at 5× _hw in _main with 0.32 of al,
        /// and a narrow one at 1.5× _hw in _core with 0.9 of al.
        /// </summary>
        private void Streak(Vector3 a, Vector3 b, float al) { L(a, b, _hw * 5f, _main, 0f, 0.32f * al); L(a, b, _hw * 1.5f, _core, 0f, 0.9f * al); }
        /// <summary>
        /// Quadratic Bézier from a to b, bent toward c. At u = 0.5 it gives 0.25a + 0.5c + 0.25b.
        /// </summary>
        private static Vector3 Bez(Vector3 a, Vector3 c, Vector3 b, float u) { float d = 1f - u; Vector3 r = default(Vector3); r.Set(d*d*a.x + 2f*d*u*c.x + u*u*b.x, d*d*a.y + 2f*d*u*c.y + u*u*b.y, d*d*a.z + 2f*d*u*c.z + u*u*b.z); return r; }
        /// <summary>
        /// Normalized derivative of the same curve. When a, c and b coincide the derivative is zero
        /// and _tgt is returned instead.
        /// </summary>
        private Vector3 BezD(Vector3 a, Vector3 c, Vector3 b, float u)
        {
            Vector3 r = default(Vector3);
            r.Set((c.x - a.x) * 2f * (1f - u) + (b.x - c.x) * 2f * u, (c.y - a.y) * 2f * (1f - u) + (b.y - c.y) * 2f * u, (c.z - a.z) * 2f * (1f - u) + (b.z - c.z) * 2f * u);
            return r.sqrMagnitude > 1e-10f ? r.normalized : _tgt;
        }

        /// <summary>One element impact, reused wherever a move LANDS.</summary>
        private void Hit(Vector3 at, float u, float r, int salt, bool big)
        {
            // Outside 0..1 nothing is drawn. Callers pass (time since strike) / duration on every
            // frame, so the impact appears only after the strike and is gone once the duration
            // ends.
            if (u < 0f || u >= 1f) return;
            Free();
            // fp fades from 1 at the strike to 0 at the end.
            float fp = 1f - u;
            Vector3 hu, hw; VFrame(at, out hu, out hw);
            // The ring grows from 0.3r to 1.2r while its width thins from 2.4 to 1 × _hw.
            Poly(at, hu, hw, r * (0.3f + 0.9f * u), NSH, 0f, _hw * (2.4f - 1.4f * u), _core, 0.9f * fp);
            if (big) Poly(at, hu, hw, r * (0.5f + 1.50f * u), 20, 0f, _hw * 5f, _main, 0.3f * fp);
            // Big impacts add a wider outer ring and ask for a larger spark count.
            int nS = N(big ? P_ORBIT : 4);
            // Sparks spread along RandDir of a salt-based seed and alternate between _core and
            // _accent by index.
            for (int s = 0; s < nS; s++) X(at + RandDir(salt + s * 3) * (u * r * 1.2f), _Ht * 0.014f, (s & 1) == 0 ? _core : _accent, fp);
            G(at, r * (0.5f + 0.5f * u), _main, SLAM_L * fp); G(at, r * 0.26f, _pure, 0.5f * fp * fp);
        }

        /// <summary>
        /// Uses the same timing contract as Hit, but the impact lies flat in the RT/FWD plane. A
        /// small impact stops after its single ring.
        /// </summary>
        private void GroundHit(Vector3 at, float u, float r, int salt, bool big)
        {
            if (u < 0f || u >= 1f) return;
            Free();
            float fp = 1f - u;
            Poly(at, RT, FWD, r * (0.3f + 1.10f * u), big ? 20 : P_DISC, 0f, _hw * (2.6f - 1.6f * u), _core, 0.9f * fp);
            if (!big) return;
            Poly(at, RT, FWD, r * (0.5f + 1.8f * u), 22, 0f, _hw * 5f, _main, 0.3f * fp);
            int nP = N(P_ORBIT);
            // Sparks are flattened onto the ground plane, then lifted by a sine arch that peaks at
            // u = 0.3125 and stays at zero from u = 0.625 on.
            for (int p = 0; p < nP; p++) { Vector3 di = RandDir(salt + p * 3); di.y = 0f; X(at + di * (u * r * 1.3f) + UP * (Mathf.Sin(Mathf.Min(1f, u * 1.6f) * PI) * r * 0.5f * (0.5f + R(salt + p))), _Ht * 0.014f, (p & 1) == 0 ? _core : _accent, fp); }
            // Both glows sit 0.05r above the point.
            G(at + UP * (0.05f * r), r * (0.5f + CONJURE * u), _main, CONJURE * fp); G(at + UP * (0.05f * r), r * 0.24f, _pure, 0.5f * fp * fp);
        }

        // ------ Pattern 1: darts, one after another onto the target ------
        private void PDart()
        {
            // One to four darts, set by the capped move index.
            int n = 1 + _vc3;
            float ap = _ap, pk = _vpk, s = _vS;
            for (int i = 0; i < n; i++)
            {
                int salt = 2000 + i * 11;
                // Strikes are strictly sequential at a fixed cadence.
                float strike = pk - 0.035f * (n - 1 - i);
                // With n = 3 and pk = 0.6 the strikes fall at 0.53, 0.565 and 0.6, and each dart
                // starts its final rush 0.16 before its strike. The last dart lands exactly on the
                // peak.
                float land = strike - 0.16f;
                // Spread along the side axis and in height.
                Vector3 sp = _vsx * ((i - (n - 1) * 0.5f) * 0.34f * s) + UP * (((i & 1) == 0 ? 0.14f : -0.04f) * s);
                Vector3 from = _vO + _tgt * (0.30f * s) + sp;
                // For n = 3 the side offsets are -0.34s, 0 and +0.34s. The landing point keeps
                // only 30% of its offset, so the darts converge on the target.
                Vector3 to = _vT + sp * 0.3f;
                Vector3 v = (to - from).normalized;
                // Once a dart has struck, only its impact is shown. Only the last dart's impact is
                // big.
                if (ap >= strike) { Hit(to, (ap - strike) / 0.24f, _ves * 1.8f, salt, i == n - 1); continue; }
                // p brings the dart in, with each later dart starting 0.04 later. e is the rush
                // from land to strike, squared below.
                float p = Win(ap, 0.02f + 0.04f * i, land - 0.02f), e = ap > land ? (ap - land) / (strike - land) : 0f;
                e *= e;   // soft start, blast on impact
                // Before the rush the dart is drawn back along its path by up to 0.12s.
                Vector3 m = Vector3.Lerp(from - v * (0.12f * s * p), to, e);
                if (!E(salt, m)) continue;
                Elem(_vel, m, v, _ves * (SLAM_L + 0.55f * p), _t * 1.3f + i * 0.37f, salt, p);
                if (e > 0f) Streak(m - (to - from) * Mathf.Min(e, SLAM_L), m, 1f);   // the leader
                else G(m, _ves * 1.4f, _main, 0.3f * p);
            }
        }

        // ------ Pattern 2: a sweeping wave across the target, aloft ------
        private void PSweep()
        {
            // One banner, or two from move index 2 up.
            int n = _vc3 >= 2 ? 2 : 1;
            float ap = _ap, pk = _vpk, s = _vS;
            for (int l = 0; l < n; l++)
            {
                int salt = 2100 + l * 13;
                // Alternate banners sweep in opposite directions.
                float sgn = (l & 1) == 0 ? 1f : -1f;
                // A second banner sweeps a little apart, so ▲▲ reads as the wave doubled.
                float region = pk + (n > 1 ? (l == 0 ? -0.05f : 0.05f) : 0f);
                float h = Smooth((ap - (region - 0.12f)) / 0.24f);                  // travel: 0 at the start of the sweep -> 1 at its end
                float show = Win(ap, 0.02f + 0.06f * l, region - 0.14f), fade = 1f - Win(ap, region + 0.12f, region + 0.30f);
                float spread = 1.25f * s;   // banner half-span
                float a0 = -1.9f * sgn, a1 = 1.9f * sgn;   // angular span of the sweep
                // Each later banner flies 0.3s higher.
                Vector3 o = _O + UP * ((0.75f + 0.3f * l) * s);
                // The impact sits straight ahead at full banner reach. It is called before the
                // fade test, so it keeps playing after the banner is gone.
                Hit(o + _tgt * spread, (ap - region) / 0.24f, _ves * 2f, salt, l == n - 1);
                if (fade <= 0.01f) continue;
                // With the ±1.9 rad span, the head swings through about 218° around o.
                float ang = Mathf.Lerp(a0, a1, h);
                Vector3 rt = _tgt * Mathf.Cos(ang) + _vsx * Mathf.Sin(ang);
                // The head stands a quarter in from full reach until show completes, while the
                // trail segments use full reach.
                Vector3 at = o + rt * (spread * (0.75f + 0.25f * show));
                if (!E(salt, at)) continue;
                Elem(_vel, at, rt, _ves * 1.6f * (0.5f + 0.5f * show), _t * 0.8f + l * 0.5f, salt, show * fade);
                // The wing trails behind the head, each segment dimmer.
                if (h > 0.01f && h < 0.99f)
                {
                    Vector3 prev = at;
                    for (int b = 1; b <= 9; b++)
                    {
                        // Each trail segment lags the head by 0.035 of travel, clamped at the
                        // start of the sweep. Alpha steps from 0.9 down to 0.1, and width from
                        // 5.55 down to 1.95 × _hw.
                        float ab = Mathf.Lerp(a0, a1, Mathf.Max(0f, h - b * 0.035f));
                        float al = 1f - b / 10f;
                        Vector3 and = o + (_tgt * Mathf.Cos(ab) + _vsx * Mathf.Sin(ab)) * spread;
                        L(prev, and, _hw * (6f - 0.45f * b), _main, 0.35f * al);
                        L(prev, and, _hw * 1.8f, _core, 0.9f * al);
                        prev = and;
                    }
                }
            }
        }

        // ------ Pattern 3: arcs curving out to both sides onto the target ------
        private void PArc()
        {
            // Two to five arcs.
            int n = 2 + _vc3;
            float ap = _ap, pk = _vpk, s = _vS;
            for (int i = 0; i < n; i++)
            {
                int salt = 2200 + i * 7;
                float sgn = (i & 1) == 0 ? 1f : -1f;
                // sl counts pairs: i = 0 and 1 share sl 0, and i = 2 and 3 share sl 1. Each pair
                // starts wider and bows out further and higher than the one before.
                float sl = i >> 1;
                // Strikes are 0.025 apart and end on the peak, and each flight takes 0.30 of the
                // move.
                float strike = pk - 0.025f * (n - 1 - i), land = strike - 0.30f;
                Vector3 a = _vO + _vsx * (sgn * (0.30f + 0.12f * sl) * s) + UP * (0.12f * sl * s);
                Vector3 c = _vO + _tgt * (0.9f * s) + _vsx * (sgn * (1.15f + 0.35f * sl) * s) + UP * ((0.55f + 0.3f * sl) * s);
                // The landing point keeps its side offset of 0.08s, so left and right arcs land
                // side by side.
                Vector3 b = _vT + _vsx * (sgn * 0.08f * s);
                if (ap >= strike)
                {
                    Hit(b, (ap - strike) / 0.24f, _ves * 1.6f, salt, i == n - 1);
                    continue;
                }
                float p = Win(ap, 0.02f + 0.04f * i, land);
                float e = ap > land ? Smooth((ap - land) / (strike - land)) : 0f;
                Vector3 m = Bez(a, c, b, e);
                Vector3 vel = BezD(a, c, b, e);
                if (!E(salt, m)) continue;
                Elem(_vel, m, vel, _ves * (0.5f + 0.5f * p), _t * 1.1f + i * 0.4f, salt, p);
                if (e > 0.02f)
                {
                    Vector3 prev = m;
                    // The tail is made of five samples back along the curve, spaced 0.06 of flight
                    // apart.
                    for (int k = 1; k <= 5; k++)
                    {
                        Vector3 mm = Bez(a, c, b, Mathf.Max(0f, e - k * 0.06f));
                        float al = 1f - k / 6f;
                        L(prev, mm, _hw * 4.5f, _main, 0.30f * al);
                        L(prev, mm, _hw * 1.4f, _core, 0.85f * al);
                        prev = mm;
                    }
                }
            }
        }

        // ------ Pattern 4: SPIRAL — orbiters coil around the wielder, then strike ------
        private Vector3 OrbitAt(float life /*0..1*/, int i, int n, float grow)
        {
            // The orbit turns 12 rad per unit of life, and the orbiters are evenly phased around
            // it.
            float ang = life * 12f + i * TAU / n;
            float r = _vS * (DISMISS + 0.35f * grow);
            // Height rises with the orbiter's index times grow, so the coil climbs as it widens,
            // plus a small wobble.
            return _O + (RT * Mathf.Cos(ang) + FWD * Mathf.Sin(ang)) * r + UP * (_vS * (0.35f + 0.9f * ((float)i / (float)n) * grow + 0.12f * Mathf.Sin(ang * 1.5f)));
        }

        private void PSpiral()
        {
            // Two to eight orbiters, two per count step.
            int n = 2 + 2 * _vc3;
            float ap = _ap, pk = _vpk, s = _vS;
            float grow = Win(ap, 0f, FADE_UPSET);
            for (int i = 0; i < n; i++)
            {
                int salt = 2300 + i * 5;
                float frac = n > 1 ? (float)i / (n - 1) : 1f;
                // The last orbiter (frac = 1) strikes on the peak and the first strikes CORE_WHITE
                // earlier, with the rest spread evenly between them.
                float strike = pk - CORE_WHITE * (1f - frac), land = strike - 0.12f;
                Vector3 to = _vT + RandDir(salt) * (0.12f * s);
                if (ap >= strike) { Hit(to, (ap - strike) / FADE_UPSET, _ves * 1.4f, salt, i == n - 1); continue; }
                // kick freezes the orbit at land, so the dash starts from the point where the
                // orbiter left the ring.
                float kick = Mathf.Min(ap, land), ang = kick * 12f + i * TAU / n;
                Vector3 rim = OrbitAt(kick, i, n, grow);
                // vel is the derivative of the orbit's cos/sin terms at that angle, which gives
                // its heading along the ring.
                Vector3 m = rim; Vector3 vel = -RT * Mathf.Sin(ang) + FWD * Mathf.Cos(ang);
                if (ap > land)
                {
                    // The squared ease starts the dash slowly and ends it fast on the target.
                    float e = (ap - land) / (strike - land); e *= e;
                    m = Vector3.Lerp(rim, to, e); vel = (to - rim).normalized;
                }
                if (!E(salt, m)) continue;
                Elem(_vel, m, vel, _ves * (SLAM_L + CONJURE * grow), _t * 1.5f + i * 0.3f, salt, grow);
                // A dashing orbiter gets a streak; one still circling gets a short line along its
                // ring instead.
                if (ap > land) Streak(Vector3.Lerp(rim, m, CONJURE), m, 1f);
                else L(OrbitAt(Mathf.Max(0f, kick - 0.04f), i, n, grow), m, _hw * 3f, _main, 0f, 0.3f * grow);
            }
        }

        // ------ Pattern 5: DOWNPOUR — a volley rises, then falls onto the marked target ------
        private void PRain()
        {
            // Two to eight bolts.
            int n = 2 + 2 * _vc3;
            float ap = _ap, pk = _vpk, s = _vS;
            Vector3 base_ = _vTg;
            Vector3 sky = base_ + UP * (2.3f * s);
            // The ground marker shows from 0.2 up to shortly before the peak and is gone by pk +
            // 0.2.
            float mk = Win(ap, 0.2f, pk - 0.1f) * (1f - Win(ap, pk, pk + 0.2f));
            if (mk > 0.02f) { Free(); Poly(base_, RT, FWD, SLAM_SPREAD * s, 24, 0f, _hw * 1.4f, _accent, 0.7f * mk); RuneRing(base_, RT, FWD, 0.6f * s, 8, -_t * 0.8f, s * 0.035f, 2490, 0.6f * mk); }
            for (int i = 0; i < n; i++)
            {
                int salt = 2400 + i * 9;
                // Bolts are spaced evenly around the target, and alternate bolts wait above or
                // below the sky point.
                float ang = i * TAU / n + CONJURE;
                Vector3 rt = _vsx * Mathf.Cos(ang) + _tgt * Mathf.Sin(ang);
                Vector3 origin = sky + rt * (0.6f * s) + UP * (CORE_WHITE * s * ((i & 1) == 0 ? 1f : -1f));
                Vector3 aim = _vTg + rt * (CONJURE * s);
                // Sequential: each bolt connects before the next falls.
                float hit = pk - 0.025f * (n - 1 - i), land = hit - 0.09f;
                // lead, the end of the climb window, sits 0.12 before the fall starts and is never
                // earlier than 0.1.
                float lead = Mathf.Max(0.1f, land - 0.12f);
                if (ap >= hit)
                {
                    GroundHit(aim, (ap - hit) / 0.26f, _ves * 1.6f, salt, i == n - 1);
                    continue;
                }
                // Later bolts start climbing up to 0.03 later.
                float p = Win(ap, 0.03f * i / Mathf.Max(1, n - 1), lead);
                Vector3 m; Vector3 vel;
                if (ap < land)
                {
                    // Climb out, crest, and turn downward toward the drop point.
                    Vector3 a = _vO + rt * (0.2f * s);
                    Vector3 c = Vector3.Lerp(a, origin, 0.5f) + UP * (0.8f * s);
                    m = Bez(a, c, origin, p);
                    // Over the last 40% of the climb, the heading turns toward straight down.
                    vel = Vector3.Lerp(BezD(a, c, origin, p), -UP, Win(p, 0.6f, 1f));
                    // Guards against the blend cancelling to a zero vector.
                    vel = vel.sqrMagnitude > 1e-8f ? vel.normalized : -UP;
                }
                else { float e = (ap - land) / (hit - land); e *= e; m = Vector3.Lerp(origin, aim, e); vel = (aim - origin).normalized; }
                if (!E(salt, m)) continue;
                // Alpha is at least 0.2, so a bolt is never fully hidden while it climbs.
                Elem(_vel, m, vel, _ves * 1.1f * (0.4f + 0.6f * p), _t * 0.9f + i * 0.45f, salt, Mathf.Max(0.2f, p));
                if (ap >= land) Streak(Vector3.Lerp(origin, m, 0.3f), m, 1f);   // the leader only once falling
                else if (p > 0.95f) G(m, _ves * 1.2f, _main, 0.25f);
            }
        }

        // ------ Pattern 6: ERUPTION — spouts burst up from the ground and flower ------
        private void PErupt()
        {
            // One central spout plus two per count step, giving 1, 3, 5 or 7 spouts.
            int n = 1 + 2 * _vc3;
            float ap = _ap, pk = _vpk, s = _vS;
            // The ground crack opens from 0.08 up to shortly before the peak and fades out after
            // it.
            float open_ = Win(ap, 0.08f, pk - 0.05f) * (1f - Win(ap, pk + CORE_WHITE, pk + CONJURE));
            if (open_ > 0.02f)
            {
                Free();
                // The radius grows with the spout count and stops growing at five spouts, since (n
                // - 1) / 4 is capped at 1.
                float radius = (0.35f + SLAM_L * Mathf.Min(1f, (n - 1) / 4f)) * s;
                Poly(_vTg, RT, FWD, radius * (0.5f + 0.5f * open_), 22, 0f, _hw * 1.6f, _accent, 0.8f * open_ * (0.7f + 0.30f * Mathf.Sin(_t * 12f)));
                // 6 cracks spreading along the ground.
                for (int p = 0; p < 6; p++)
                {
                    float a = p * TAU / 6f + R(p + 2550) * DISMISS;
                    Vector3 at = _vTg;
                    for (int k = 1; k <= 3; k++)
                    {
                        // Each crack is three segments, each turned from the crack's base angle
                        // and 0.45 of the radius times open_ long.
                        float a2 = a + (R(p * 3 + k + 2560) - 0.5f) * 0.7f;
                        Vector3 to = at + new Vector3(Mathf.Cos(a2), 0f, Mathf.Sin(a2)) * (radius * 0.45f * open_);
                        L(at, to, _hw * 1.3f, _core, 0.85f * open_);
                        at = to;
                    }
                }
            }
            for (int i = 0; i < n; i++)
            {
                int salt = 2500 + i * 7;
                // The extra spouts burst in steps after the first.
                float agg = pk + (i == 0 ? 0.0f : 0.025f * ((i - 1) % 3));
                // The (i - 1) % 3 cycle above gives, for n = 7, extra bursts at pk + 0, 0.025,
                // 0.05, 0, 0.025 and 0.05.
                float dd = 0f;
                Vector3 q = Vector3.zero;
                if (i > 0)
                {
                    // A turn per spout, so the extras form a crown around the first.
                    float ang = (i - 1) * TAU / (n - 1) + 0.30f;
                    q = _vsx * Mathf.Cos(ang) + _tgt * Mathf.Sin(ang);
                    // Extra spouts stand 0.55s out, while the centre spout keeps q at zero.
                    dd = 0.55f * s;
                }
                Vector3 at = _vTg + q * dd;
                // Only the centre spout gets the big ground impact.
                GroundHit(at, (ap - agg) / 0.30f, _ves * (i == 0 ? 2f : 1.3f), salt, i == 0);
                // Each spout rises during the 0.07 before its burst and fades from 0.28 to 0.50
                // after it.
                float show = Smooth((ap - (agg - 0.07f)) / 0.07f) * (1f - Win(ap, agg + 0.28f, agg + 0.50f));
                if (show <= 0.01f) continue;
                // Extra spouts lean outward along their crown direction, and the centre spout
                // points straight up.
                Vector3 rt = (UP + q * 0.35f).normalized;
                float sp = _ves * (i == 0 ? 1.8f : 1.3f);
                Vector3 p = at + rt * (sp * 0.9f * show);
                if (!E(salt, p)) continue;
                Elem(_vel, p, rt, sp * (DISMISS + CONJURE * show), _t * 0.7f + i * 0.3f, salt, show);
            }
        }

        // ------ Pattern 7: BEAM — a charged muzzle, a particle train, then a flash onto the target ------
        private void PBeam()
        {
            // Four to ten particles.
            int n = 4 + 2 * _vc3;
            float ap = _ap, pk = _vpk, s = _vS;
            Vector3 muzzle = _vO + _tgt * (0.3f * s); Vector3 impact = _vT;
            Vector3 bar = impact - muzzle;
            Vector3 dir = bar.sqrMagnitude > 1e-8f ? bar.normalized : _tgt;
            // The charge marker shows until 0.22 before the peak and fades out after it.
            float mk = Win(ap, 0.02f, pk - 0.22f) * (1f - Win(ap, pk, pk + 0.2f));
            if (mk > 0.02f)
            {
                Free();
                // Converging marker rings at the muzzle.
                Vector3 hu, hw; VFrame(muzzle, out hu, out hw);
                // Three rings, a third of a cycle apart, loop at 1.6 per unit of _t, each
                // shrinking from 1.6 to 0.3 × _ves.
                for (int k = 0; k < 3; k++) { float r = Frac(_t * 1.6f + k / 3f); Poly(muzzle, hu, hw, _ves * (1.6f - 1.3f * r), 14, 0f, _hw * 1.2f, _accent, 0.7f * mk * r); }
                G(muzzle, _ves * (DISMISS + DISMISS * mk), _main, SLAM_L * mk);
                G(muzzle, _ves * 0.30f, _core, DISMISS * mk);
            }
            // The train: particles weaving along the bar.
            for (int i = 0; i < n; i++)
            {
                int salt = 2600 + i * 5;
                // pr advances at 3.6 per unit of _ap from 0.22 before the peak, and each later
                // particle lags by 0.9/n. Particle 0 reaches the impact near pk + 0.058.
                float pr = (ap - (pk - 0.22f)) * 3.6f - i * (0.9f / n);
                if (pr <= 0f || pr >= 1f) continue;
                // The weave around the bar shrinks to nothing at the impact.
                Vector3 m = muzzle + bar * pr + _vsx * (Mathf.Sin(pr * PI * 2f + i * 1.7f) * 0.14f * s * (1f - pr)) + UP * (Mathf.Cos(pr * PI * 2f + i) * 0.08f * s * (1f - pr));
                if (!E(salt, m)) continue;
                // Alpha fades in over the first sixth of the run and out over the last sixth.
                Elem(_vel, m, dir, _ves * 0.8f, _t * 1.4f + i * 0.21f, salt, Mathf.Min(1f, Mathf.Min(pr, 1f - pr) * 6f));
            }
            // The beam itself flashes from 0.08 before the peak to 0.16 after it.
            float bp = Bump(ap, pk - 0.08f, pk + 0.16f);
            if (bp > 0.02f) { Free(); L(muzzle, impact, _hw * 10f, _main, 0.28f * bp, 0.2f * bp); L(muzzle, impact, _hw * 3f, _core, 0.9f * bp, 0.8f * bp); L(muzzle, impact, _hw * 0.8f, _pure, SLAM_L * bp, 0.35f * bp); }
            // Called on every frame; Hit draws only between the peak and 0.25 after it.
            Hit(impact, (ap - pk) / 0.25f, _ves * 2f, 2690, true);
        }

        // ------ Pattern 8: NOVA — a bright flash above the wielder flies onto the target
        //        and bursts into rings and a spray of motes ------
        private void PNova()
        {
            float ap = _ap, pk = _vpk, s = _vS;
            int n = 6 + 2 * _vc3;
            // bu hangs above and slightly behind the wielder, and c is the control point that bows
            // the flight upward and forward.
            Vector3 bu = _O + UP * (2.05f * s) - _tgt * (0.10f * s), c = bu + _tgt * (0.9f * s) + UP * (CONJURE * s);
            float head = Win(ap, 0.02f, pk - 0.24f);
            float split = pk - 0.2f;
            float lift = s * 0.55f * (0.25f + SLAM_SPREAD * head);
            float km;
            if (ap < pk)
            {
                Vector3 fl = bu;
                Vector3 ft = _tgt;
                // After split, the flash flies along the curve to _vT with a squared ease and
                // arrives exactly at the peak.
                if (ap > split)
                {
                    float ease = (ap - split) / (pk - split); ease *= ease;
                    fl = Bez(bu, c, _vT, ease); ft = BezD(bu, c, _vT, ease);
                }
                if (!E(2700, fl)) return;
                // The flash uses element 1 and the motes below use element 0, not _vel.
                Elem(1, fl, ft, lift, _t * 0.5f, 2700, Mathf.Max(0.25f, head));
                if (ap <= split)
                {
                    // A shell of orbs converging on the flash while it hangs over the wielder.
                    int nO = N(P_DISC);
                    for (int o = 0; o < nO; o++)
                    {
                        // Each orb moves in from 2.2 × lift to the flash over one phase.
                        float ph = Frac(_t * 0.9f + (float)o / (float)nO);
                        float ang = o * 2.39996f + ph * 5f;   // golden-angle fill
                        Vector3 dir = RT * Mathf.Cos(ang) + FWD * Mathf.Sin(ang) + UP * (CONJURE * Mathf.Sin(ang * 0.7f));
                        X(fl + dir * (lift * 2.2f * (1f - ph)), _Ht * 0.014f, (o & 1) == 0 ? _core : _accent, 0.9f * ph);
                    }
                    G(fl, lift * 1.4f, _main, 0.3f * head);
                }
                else
                    Streak(Vector3.Lerp(bu, fl, 0.5f), fl, 1.2f);
                // Nothing of the burst is drawn before the peak.
                return;
            }
            // The burst runs for CONJURE of _ap after the peak and ends once km reaches 1.
            km = (ap - pk) / CONJURE;
            if (km >= 1f) return;
            Free();
            float fp = 1f - km;
            Poly(_vT, _vsx, UP, s * (0.3f + 2.2f * km), 28, 0f, _hw * (3f - 2f * km), _core, 0.95f * fp);    // vertical ring
            Poly(_vT, _vsx, UP, s * (0.25f + 1.6f * km), 24, 0f, _hw * 7f, _main, 0.3f * fp);
            Poly(_vTg, RT, FWD, s * (CONJURE + 2.4f * km), 30, 0f, _hw * 2.2f, _accent, 0.8f * fp);      // ground nova
            for (int i = 0; i < n; i++)
            {
                float an = i * TAU / n + 0.2f;
                // Motes spray mostly in the vertical side/up plane, with a small forward wobble.
                Vector3 rt = (_vsx * Mathf.Cos(an) + UP * Mathf.Sin(an) + _tgt * (0.25f * Mathf.Sin(an * 3f))).normalized;
                // They travel out to 1.8s by the end of the burst.
                Vector3 m = _vT + rt * (km * 1.8f * s);
                if (!E(2710 + i, m)) continue;
                Elem(0, m, rt, _ves * (1f - 0.5f * km), _t + i * 0.2f, 2710 + i, fp);
            }
            Free();
            G(_vT, s * (CONJURE + 0.8f * km), _main, 0.5f * fp); G(_vT, s * 0.3f, _pure, 0.55f * fp * fp);
        }

        // ------ Pattern 9: STORM — a swarm circling the wielder converges on the target ------
        private void PStorm()
        {
            // Six to twelve motes.
            int n = 6 + 2 * _vc3;
            float ap = _ap, pk = _vpk, s = _vS;
            float lead = pk - 0.16f;
            float mk = Win(ap, 0f, 0.20f);
            float re = 1.15f * s * (DISMISS + CONJURE * mk); // reach scales in with the converge mark
            // The swarm rings are drawn only until just after lead.
            if (ap < lead + 0.02f)
            {
                Free();
                Poly(_O + UP * (0.8f * s), RT, FWD, re, 32, 0f, _hw * 1.4f, _accent, DISMISS * mk);
                Poly(_O + UP * (0.02f * s), RT, FWD, re * 1.1f, 32, 0f, _hw * 2f, _main, CONJURE * mk);
            }
            for (int i = 0; i < n; i++)
            {
                int salt = 2800 + i * 3;
                // Strikes fall only 0.005 apart, so they land almost as a single blow, and the
                // last lands on the peak.
                float hitT = pk - 0.005f * (n - 1 - i);
                Vector3 sp = _vT + RandDir(salt) * (0.1f * s);
                // The last mote hits the exact target with a big impact at 3× _ves and a longer
                // duration; the others hit jittered points.
                if (ap >= hitT) { Hit(i == n - 1 ? _vT : sp, (ap - hitT) / (i == n - 1 ? 0.30f : 0.2f), i == n - 1 ? _ves * 3f : _ves, salt, i == n - 1); continue; }
                float kap = Mathf.Min(ap, lead), ang = kap * kap * 26f + i * TAU / n;   // the swarm winds UP
                // Since the angle grows with kap², the swarm circles faster as it winds up. kap
                // stops at lead, so the converge starts from the ring position at that moment.
                Vector3 ring = _O + (RT * Mathf.Cos(ang) + FWD * Mathf.Sin(ang)) * re + UP * ((0.8f + 0.12f * Mathf.Sin(ang * 2f + i)) * s);
                Vector3 m = ring;
                Vector3 vel = -RT * Mathf.Sin(ang) + FWD * Mathf.Cos(ang);
                if (ap > lead)
                {
                    // Squared ease, slow start and fast arrival.
                    float e = (ap - lead) / (hitT - lead); e *= e;
                    m = Vector3.Lerp(ring, sp, e); vel = (sp - ring).normalized;
                }
                if (!E(salt, m)) continue;
                Elem(_vel, m, vel, _ves * 0.9f * (0.5f + 0.5f * mk), _t * 1.2f + i * 0.25f, salt, mk);
                if (ap > lead) Streak(Vector3.Lerp(ring, m, 0.35f), m, 1f);
            }
        }

        // ------ Pattern 10: three crossed ARMILLARY RINGS around the body ------

        // Axes of ring j: turned by a fixed yaw per ring and tipped by a fixed, growing tilt.
        private void Armil(int j, out Vector3 ex, out Vector3 ey)
        {
            // Each ring is turned by about 60° (1.0472 rad) from the last, plus a 0.3 rad offset.
            float yaw = j * 1.0472f + 0.3f;
            float tilt = SLAM_L + 0.35f * j;
            ex = RT * Mathf.Cos(yaw) + FWD * Mathf.Sin(yaw);
            // ey lies between the horizontal perpendicular of ex and UP, tipped by tilt, so each
            // ring leans more than the one before.
            ey = (Vector3.Cross(UP, ex) * Mathf.Cos(tilt) + UP * Mathf.Sin(tilt)).normalized;
        }

        private void POrbit()
        {
            // Here s is _ap and sc is the scale, unlike in the other patterns.
            float s = _ap, peak = _vpk, sc = _vS;
            float grow = Win(s, 0.03f, 0.30f);
            // The rings grow in over 0.03..0.30 and, around the peak, shrink by up to CORE_WHITE
            // of their radius.
            float up = Bump(s, peak - 0.14f, peak + 0.20f), holdW = 1.0f - CORE_WHITE * up, r = sc * (1.25f - CONJURE * grow) * holdW;
            // The rings centre on _body rather than on the ground origin _O.
            Vector3 pos = _body;
            Free();
            Vector3 ex, ey;
            float ovI = _ea;
            // Rings draw with _ea scaled by grow from the saved ovI; the Free before the flash
            // resets it.
            for (int j = 0; j < 3; j++) { Armil(j, out ex, out ey); _ea = ovI * grow; Poly(pos, ex, ey, r, 28, 0f, _hw, j == 0 ? _accent : _main, 0.45f); }
            for (int k = 0; k < 8; k++)
            {
                // Eight beads cycle over the three rings, and the beads on ring 1 run the other
                // way.
                int seg = k % 3, salt = 2900 + k * 3;
                float sgn = seg == 1 ? -1f : 1f;
                Armil(seg, out ex, out ey);
                float u = _t * 2.2f * sgn + k * TAU / 8f * 3 + seg;
                // Around the peak the beads shift forward along _tgt by up to 0.35sc.
                Vector3 pt = pos + (ex * Mathf.Cos(u) + ey * Mathf.Sin(u)) * r + _tgt * (0.35f * sc * up);
                Vector3 v = (-ex * Mathf.Sin(u) + ey * Mathf.Cos(u)) * sgn;
                if (E(salt, pt)) Elem(_vel, pt, v, _ves * 0.8f, _t + k * 0.3f, salt, grow);
            }
            if (up > 0.02f)
            {
                Free();
                Vector3 apx = pos + _tgt * (0.85f * sc);
                Poly(apx, _vsx, UP, sc * (0.3f + 0.5f * up), 22, _t, _hw * 2f, _core, 0.9f * up);
                G(apx, sc * DISMISS * up, _main, CONJURE * up);
                G(apx, sc * 0.16f, _pure, 0.45f * up);
            }
        }

        // ------ Pattern 11: WALL — five wards grow up along a crescent in front of the wielder ------
        private void PWall()
        {
            float ap = _ap, pk = _vpk, s = _vS;
            // The crest flash spans from 0.10 before the peak to 0.20 after it.
            float up = Bump(ap, pk - 0.10f, pk + 0.20f);
            float hh = _ves * 1.5f;
            Vector3 pcore, pedge;
            pcore = default(Vector3); pedge = default(Vector3);
            for (int i = 0; i < 5; i++)
            {
                int salt = 2950 + i * 3;
                float b = (i - 2) * 0.42f;                      // ward angle, spans the crescent
                // Wards grow one after another, each window starting 0.035 later than the last.
                float grow = Win(ap, 0.04f + 0.035f * i, 0.30f + 0.035f * i);
                float h = hh * 1.1f * grow;
                Vector3 rt = _tgt * Mathf.Cos(b) + _vsx * Mathf.Sin(b);
                Vector3 ward = _O + rt * (0.95f * s) + UP * (0.010f * s);    // start AT ground, not above it
                // Around the peak each ward shivers along its own direction.
                Vector3 p = ward + UP * h + rt * (0.05f * s * up * Mathf.Sin(_t * 30f + i));
                Vector3 edge = ward + UP * (h * 2f);
                Vector3 core = ward + UP * (CORE_WHITE * s);
                if (E(salt, p))
                {
                    Elem(_vel, p, UP, hh * (0.5f + 0.5f * grow), _t * DISMISS + i * CONJURE, salt, grow);
                    // Links join this ward to the previous one at the edge height and at the core
                    // height.
                    if (i > 0) { L(pedge, edge, _hw * 1.2f, _core, 0.7f * grow); L(pcore, core, _hw, _main, 0.5f * grow); }
                    G(ward, hh * 0.9f, _main, 0.25f * grow);
                }
                // The previous points are kept even when this ward is skipped, so the next link
                // still starts from it.
                pedge = edge;
                pcore = core;
            }
            if (up > 0.02f)
            {
                Free();
                // The apex sits above the centre ward at 1.6 × hh.
                Vector3 apex = _O + _tgt * (0.95f * s) + UP * (hh * 1.6f);
                Poly(apex, _vsx, UP, s * (0.25f + DISMISS * up), 20, 0f, _hw * 2f, _core, 0.85f * up);
                G(apex, s * 0.5f, _main, 0.35f * up);
                G(apex, s * CORE_WHITE, _pure, SLAM_L * up);
            }
        }
    }
}
