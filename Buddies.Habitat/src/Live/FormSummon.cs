/*
 * Builds the geometry of two summoned creature forms, a four-legged one in Beast and an
 * eight-legged one in Spider, plus a three-point blend helper in SentHand. Both body methods scale
 * every offset by K (_Ht * _sz * .95) and read a phase ap from BodyAp and a flag from BodyOff.
 * When off is true, windowed weights of ap drive a gather-and-slam sequence; otherwise an idle
 * loop plays. Each method writes _centre and _muzzle as it goes, and most detail groups only run
 * when an E check with a numeric id and anchor point passes.
 */
using UnityEngine;
using Buddies.Body;
using Buddies.Core;
using Buddies.Data;

namespace Buddies.Habitat.Live
{
    public sealed partial class FormSummon
    {
        private const int NSH = 16;
        private const int SN = 44;
        private Vector3 _tBase;
        /// <summary>
        /// SLAM_L and SLAM_R are also used below as plain scale factors, for example for the skull
        /// lean and leg reach, so retuning slam timing also reshapes the figures.
        /// </summary>
        private const float SLAM_L = 0.45f, SLAM_R = 0.52f, SLAM_SPREAD = 0.75f;
        public const int VARIANT_AUTO = -1;
        private const int P_DART = 1, P_SWEEP = 2, P_ARC = 3, P_SPIRAL = 4, P_RAIN = 5,
            P_ERUPT = 6, P_BEAM = 7, P_NOVA = 8, P_STORM = 9, P_ORBIT = 10, P_WALL = 11,
            P_DISC = 12;
        private readonly ulong _seedH;
        private int _pickN, _va, _vpat, _vel;
        // Per-volley attack state.
        private Vector3 _muzzle;
        private float _vS, _vpk, _ves;
        private int _vc3;
        private Vector3 _vT, _vTg, _vO, _vsx;
        public const string ObjectName = "evo-form-light";

        /// <summary>
        /// CONJURE and DISMISS, like CORE_WHITE and FADE_UPSET, are reused in Beast and Spider as
        /// bare factors (.4, .6, .15, .22) for lengths, alphas and lerp weights. Changing one here
        /// moves geometry and fades as well.
        /// </summary>
        public const float CONJURE = .4f, DISMISS = .6f;
        public const int BUDGET_QUADS = 2400, BUDGET_PARTICLES = 420, BUDGET_STONE = 170;
        private const int PH_REST = 0, PH_CONJURE = 1, PH_ACT = 2, PH_DISMISS = 3;
        const float PI = 3.14159265f, TAU = 6.2831855f;

        readonly BuddyFigure _host;
        readonly PartsKit _kit;
        readonly Transform _box;
        readonly FormProjection _p;
        readonly int _form, _hue, _iris;
        Vector4 _main, _accent, _core;
        readonly Vector4 _ghost, _white, _pure;
        public const float CORE_WHITE = .15f;

        int _ph;
        float _pt;
        SummonKind _kind;
        bool _fit;
        float _stir, _t, _dt, _lod;
        bool _hold;
        float _cp, _dp, _pres, _ap, _hw, _floor;

        public const float UPSET = 35f, FADE_UPSET = .22f;
        float _tilt;
        Vector3 _bp;

        // ---- per-frame frame state (world space) ------------------------------
        Vector3 _O, _head, _body, _centre, _eye, _fo;
        int _np;
        bool _peakSeen, _lit;
        public const int ST_NONE = 0, ST_BURN = 1, ST_FREEZE = 2, ST_SHOCK = 3, ST_POISON = 4, ST_DAZE = 5;
        int _status;
        float _statusK;

        /// <summary>
        /// Builds the four-legged form. The weights e, wnd, dip, axialSlam and tilt are set once
        /// from ap and off, and every later part reads them, so they must be computed before any
        /// drawing.
        /// </summary>
        void Beast()
        {
            float K = _Ht * _sz * .95f;
            float ap = BodyAp();
            bool off = BodyOff();
            Frame(_O, _tgt);

            // off decides whether the .62K offset goes into the first or the third argument of P
            // before the second Frame call.
            Vector3 lateral = off ? P(K * .62f, 0, K * .05f) : P(K * .05f, 0, K * .62f);
            Frame(lateral, _tgt);

            // On a slam the body gathers before the contact and drives along its axis;
            // otherwise a short sweep repeats over the idle.
            float e, wnd, dip, axialSlam, tilt;
            if (off)
            {
                e = Win(ap, 0, CORE_WHITE) * (1 - Win(ap, SLAM_L, .55f));
                wnd = Win(ap, SLAM_L, .62f); dip = K * .35f * Bump(ap, SLAM_L, .78f);
                // axialSlam is wnd times 1.5K, so at wnd = 1 all three body masses, and everything
                // built from them, shift 1.5K along the third P axis.
                axialSlam = K * 1.5f * wnd;
                tilt = .35f * e + .9f * Bump(ap, .5f, .85f);
            }
            else
            {
                // Frac(ap * 2.2f) restarts the sweep each time ap advances by about .45, so a
                // short pose loops during idle instead of a single slam.
                float sweep = Bump(Frac(ap * 2.2f), .55f, .8f);
                e = Win(ap, 0, .12f);
                wnd = .2f * sweep; dip = 0;
                axialSlam = K * .2f * sweep; tilt = .35f + .5f * sweep;
            }
            float sh = Mathf.Sin(_t * 3.1f) * .012f * K;     // always alive: never frozen

            // Rear, middle and tail body masses.
            float folds = -.12f * K * e + dip + sh;
            Vector3 side = _fr, lift = _fu, fwd = _ff;
            // ff's fold is scaled by DISMISS (.6), so the tail end dips less than rr and fl, while
            // axialSlam moves all three by the same amount.
            Vector3 rr = P(0, .95f * K + folds, .42f * K + axialSlam), fl = P(0, .92f * K + folds, -.02f * K + axialSlam), ff = P(0, .97f * K + folds * DISMISS, -.44f * K + axialSlam);
            _centre = fl;
            Blob(rr, side * (.25f * K), lift * (.30f * K), fwd * (.36f * K), P_DISC, .95f, .20f, P_DISC, 401);
            Blob(fl, side * (.19f * K), lift * (.23f * K), fwd * (.36f * K), P_DISC, .70f, .16f, 8, 402);
            Blob(ff, side * (FADE_UPSET * K), lift * (.27f * K), fwd * (.30f * K), P_DISC, .90f, .18f, 8, 403);

            if (E(430, fl))
            {
                // Rib hoops along the body, narrowing toward both ends.
                for (int i = 0; i < 6; i++)
                {
                    // z steps from .55K to -.55K in .22K steps. bp is .22K for the end hoops and
                    // about .257K for i = 2 and 3, which narrows the ribs at both ends.
                    float z = Mathf.Lerp(.55f, -.55f, i / 5f) * K;
                    float bp = (.26f - .04f * Mathf.Abs(i - 2.5f) / 2.5f) * K, bc = .29f * K;
                    Vector3 strand = P(0, .93f * K + folds, z + axialSlam), old = Vector3.zero;
                    for (int c = 0; c <= 8; c++)
                    {
                        // an spans -1.9 to 1.9 rad over nine points. Cos is largest at an = 0,
                        // along lift, so each hoop covers the top and sides and leaves a gap
                        // underneath.
                        float an = -1.9f + 3.8f * c / 8f;
                        Vector3 pp = strand + side * (Mathf.Sin(an) * bp) + lift * (Mathf.Cos(an) * bc);
                        if (c > 0) L(old, pp, _hw, _core, .65f);
                        old = pp;
                    }
                }
                // A rune spine along the back.
                for (int i = 0; i < 8; i++)
                {
                    float u = i / 7f;
                    Vector3 c = Vector3.Lerp(rr + lift * (.29f * K), ff + lift * (.26f * K), u);
                    // w is largest at u = .4. The factor is .84 at u = 0 and .76 at u = 1 (1 - .4
                    // * .6).
                    float w = (.10f + .12f * e) * K * (1 - CONJURE * Mathf.Abs(u - CONJURE));
                    Vector3 a = c - fwd * (.06f * K), b = c + fwd * (.06f * K), p = c + lift * w - fwd * (.06f * K);
                    Rim(a, p, _hw, .9f); Rim(p, b, _hw * .8f, .7f);
                    G(Vector3.Lerp(c, p, CONJURE), w * DISMISS, _accent, .30f);
                }
            }

            // Head, neck and snout.
            Vector3 fo2 = P(0, (1.32f - .36f * e + .1f * wnd) * K + dip + sh, (.98f + .12f * e + CORE_WHITE * wnd) * K + axialSlam);
            // la turns td within the fwd/lift plane: down by .25 rad at full e, up by .1 rad at
            // full wnd.
            float la = -.25f * e + .10f * wnd;
            Vector3 td = (fwd * Mathf.Cos(la) + lift * Mathf.Sin(la)).normalized;
            // tn is flipped so it never points against lift. The nose, jaw and wisp offsets below
            // rely on that sign.
            Vector3 tn = Vector3.Cross(td, side).normalized; if (Vector3.Dot(tn, lift) < 0) tn = -tn;
            _muzzle = fo2 + td * (.35f * K);

            Vector3 neck = rr + lift * (.18f * K) + fwd * (.20f * K);
            Limb(neck, fo2 - td * (.1f * K), .13f * K, .10f * K, .85f, 6, 404);
            // tg leans the skull between td and tn, with weights .8 and SLAM_L (.45) before
            // normalizing.
            Vector3 tg = (td * .8f + tn * SLAM_L).normalized;
            Blob(fo2 - tg * (.12f * K), side * (CORE_WHITE * K), Vector3.Cross(tg, side).normalized * (.13f * K), tg * (CONJURE * K), 14, 1f, .20f, 8, 405);
            if (E(407, fo2))
            {
                Bd(fo2 - tg * (.46f * K), fo2 - tg * (.85f * K) + tn * (.06f * K), .07f * K, .008f * K, _core, .9f, _accent, .5f);
                // Jaws.
                for (int s = -1; s <= 1; s += 2) for (int part = 0; part < 2; part++)
                    {
                        // s picks the side and part picks the upper (0) or lower (1) jaw. The
                        // lower jaw bends .6 as far and sits .05K further down tn. At tilt .35 the
                        // upper bend is .106K.
                        float bend = (.05f + .16f * tilt) * (part == 0 ? 1f : DISMISS);
                        Vector3 bx = fo2 + td * (.26f * K) + side * (s * .07f * K) - tn * ((.07f + .05f * part) * K),
                            mm = bx + td * (.16f * K) + side * (s * bend * K), tip = mm + td * (.12f * K) - side * (s * .05f * K) - tn * (.03f * K);
                        Bd(bx, mm, .04f * K, .03f * K, _core, .95f, _core, .85f);
                        Bd(mm, tip, .03f * K, .003f * K, _core, .85f, _white, .7f);
                        Tw(tip, K * .03f, _white, .9f, s * .2f + part);
                    }
                // For each step of bj, the studs move .09K back along td and .02K up along tn, and
                // shrink by .008K.
                for (int s = -1; s <= 1; s += 2) for (int bj = 0; bj < 3; bj++)
                    {
                        Vector3 jb = fo2 + side * (s * .13f * K) + td * ((.14f - .09f * bj) * K) + tn * ((.06f + .02f * bj) * K);
                        Tw(jb, K * (.045f - .008f * bj), _accent, 1, bj * .2f + s); G(jb, K * .05f, _accent, SLAM_L);
                    }
                Vector3 nose = fo2 + td * (.2f * K) + tn * (.11f * K);
                Tw(nose, K * .07f, _white, 1, .3f); G(nose, K * .1f, _accent, .6f);
                // These rings appear only once e passes .2. The three are offset by a third of a
                // cycle, so they travel outward in turn and fade as ph nears 1.
                if (e > .2f) for (int j = 0; j < 3; j++)
                    {
                        float ph = Frac(_t * .9f + j * .33f);
                        G(fo2 + td * ((.45f + .45f * ph) * K), K * (.08f + .16f * ph), _ghost, .22f * (1 - ph) * e);
                    }
                // Wisps trailing below the snout.
                for (int rb = 0; rb < 4; rb++)
                {
                    // (rb - 1.5) runs from -1.5 to 1.5, which spreads the four wisps from -.075K
                    // to .075K across the snout. Each then hangs five segments down along -tn,
                    // thinning and fading with sg.
                    Vector3 bp = fo2 + td * (CORE_WHITE * K) - tn * (.12f * K) + side * ((rb - 1.5f) * .05f * K);
                    for (int sg = 1; sg <= 5; sg++)
                    {
                        Vector3 j = bp - tn * (.07f * K) + side * (Mathf.Sin(_t * 2.5f + sg + rb) * .02f * K) - td * (.02f * K);
                        L(bp, j, _hw * (1.2f - .15f * sg), _ghost, .8f * (1 - sg / 6f));
                        bp = j;
                    }
                    X(bp, _Ht * .012f, _accent, .9f);
                }
            }

            // A fan of spines over the neck.
            if (E(408, neck))
            {
                // up is perpendicular to the neck and flipped toward lift, the same way tn is
                // above.
                Vector3 elb = Vector3.Lerp(neck, fo2, .7f), hn = (fo2 - neck).normalized, up = Vector3.Cross(hn, side).normalized; if (Vector3.Dot(up, lift) < 0) up = -up;
                for (int i = 0; i < 11; i++)
                {
                    // a spans ±1.55 rad over 11 spines. The Cos term gives the middle spine factor
                    // 1.0 and the outer ones about .77, while Sin(_t * 5f + i) adds a 6%
                    // breathing.
                    float a = -1.55f + 3.1f * i / 10f;
                    float len = (FADE_UPSET + FADE_UPSET * e) * K * (SLAM_SPREAD + .25f * Mathf.Cos(a)) * (1f + .06f * Mathf.Sin(_t * 5f + i)); Vector3 d = (side * Mathf.Sin(a) + up * Mathf.Cos(a)) * len - hn * (.08f * K);
                    Bd(elb, elb + d, .025f * K, .006f * K, _core, .9f, _accent, DISMISS);
                    G(elb + d * DISMISS, len * .35f, _main, .18f);
                    Tw(elb + d, K * .025f, _accent, .8f, i * .1f);
                }
            }

            // Four legs: front pair under the rear mass, back pair under the tail mass.
            for (int sg = -1; sg <= 1; sg += 2)
            {
                float dz = sg * .17f * K;
                for (int bj = 0; bj < 2; bj++)
                {
                    Vector3 sho = bj == 0 ? rr + side * dz - lift * (.12f * K) : ff + side * dz - lift * (.1f * K);
                    // Front legs reach forward by (.52 + .6wnd + .12e)K and back legs backward by
                    // (.55 + .45wnd + .08e)K, so the stance widens as the slam winds up.
                    float rn = bj == 0 ? (SLAM_R + DISMISS * wnd + .12f * e) * K : (-.55f - SLAM_L * wnd - .08f * e) * K;
                    // Feet never drop below .03K in height, and front feet also lift by .2K times
                    // wnd.
                    Vector3 wt = P(dz * 1.25f, Mathf.Max(.03f * K, dip * .5f) + (bj == 0 ? .2f * K * wnd : 0), rn + axialSlam + Mathf.Sin(_t * 1.3f + sg + bj) * .02f * K);
                    Vector3 h2 = wt + lift * (.26f * K) - fwd * (.12f * K);
                    Vector3 elb = Vector3.Lerp(sho, h2, .5f) + fwd * ((bj == 0 ? -.1f : .16f) * K) + side * (sg * .05f * K);
                    // Each leg gets four consecutive ids (410, 414, 418, 422), using ai to ai+2
                    // for its Limb parts and ai+3 for the spur gate.
                    int ai = 410 + bj * 8 + (sg > 0 ? 4 : 0);
                    Limb(sho, elb, .09f * K, .06f * K, .85f, 3, ai);
                    Limb(elb, h2, .06f * K, .04f * K, .85f, 2, ai + 1);
                    Limb(h2, wt, .04f * K, .03f * K, .85f, 2, ai + 2);
                    if (E(ai + 3, elb))
                    {
                        // Elbow spur and three claws.
                        Bd(elb, elb - fwd * (.16f * K) + lift * (.1f * K), .03f * K, .003f * K, _core, .9f, _accent, DISMISS);
                        for (int k = -1; k <= 1; k++) Bd(wt, wt + fwd * (.10f * K) + side * (k * .03f * K) - lift * (.02f * K), _hw * 1.6f, _hw * .2f, _white, .9f, _core, CONJURE);
                    }
                }
            }

            // Swaying tail with a glowing tip.
            if (E(431, ff))
            {
                Vector3 prev = ff - fwd * (.28f * K) + lift * (.1f * K);
                for (int i = 1; i <= 8; i++)
                {
                    // sway grows with u and lags by 3.5 rad toward the tip, so the wave runs down
                    // the tail rather than moving it rigidly.
                    float u = i / 8f, sway = Mathf.Sin(_t * 2.4f - u * 3.5f) * .14f * K * u;
                    Vector3 p = ff - fwd * ((.28f + u * .9f) * K) + lift * ((.1f + .35f * u - .2f * u * u + CORE_WHITE * e * u) * K) + side * sway;
                    // Only even segments (i = 2, 4, 6, 8) get the extra spike.
                    float w = (.05f - .035f * u) * K; Bd(prev, p, w, w * .85f, _ghost, SLAM_L, _main, .35f); Rim(prev, p, _hw * .7f, DISMISS); if ((i & 1) == 0) Bd(p, p + lift * (.06f * K) - fwd * (.03f * K), _hw * 1.6f, _hw * .2f, _core, .8f, _accent, .3f); prev = p;
                }
                G(prev, K * .1f, _accent, DISMISS); Tw(prev, K * .06f, _white, 1, CONJURE);
            }

            // Embers drifting off the body, and streaks while the slam lands.
            if (E(432, fl))
            {
                int n0 = N(22);
                for (int i = 0; i < n0; i++)
                {
                    // ph wraps through 0..1 via Frac. Each ember rises and drifts back as ph grows
                    // and fades toward ph = 1, and the X spark on even embers peaks at ph = .5
                    // through Sin(ph * PI).
                    float ph = Frac(_t * (.5f + CONJURE * R(i + 500)) + R(i + 510));
                    Vector3 u = RandDir(i + 520);
                    Vector3 p = fl + side * (u.x * FADE_UPSET * K) + lift * (Mathf.Abs(u.y) * .26f * K + ph * .35f * K) + fwd * (u.z * DISMISS * K - ph * CONJURE * K);
                    L(p, p + lift * (.08f * K) - fwd * (.1f * K), _hw * .8f, _ghost, .7f * (1 - ph), 0);
                    if ((i & 1) == 0) X(p, _Ht * .011f, _core, .9f * Mathf.Sin(ph * PI));
                }
                // slam stays zero outside the slam branch, and the streaks are skipped until it
                // exceeds .1.
                float slam = off ? Bump(ap, SLAM_L, .8f) : 0f;
                if (slam > .1f) for (int i = 0; i < 10; i++)
                    {
                        Vector3 p = fl + side * ((R(i + 540) - .5f) * .5f * K) + lift * ((R(i + 550) - .5f) * DISMISS * K);
                        L(p - fwd * (.20f * K), p - fwd * ((DISMISS + DISMISS * R(i + 560)) * K), _hw * 1.2f, _core, .7f * slam, 0f);
                    }
            }

            // A burst in front of the snout at impact.
            if (off && ap > DISMISS && ap < .8f)
            {
                // f runs from 0 to 1 as ap crosses .6 to .8. At ap .7, f is .5, so the 14 sparks
                // lie within .25K of f0 at alpha .5.
                _ea = _al; float f = (ap - DISMISS) / .2f; Vector3 f0 = fo2 + td * (.5f * K);
                for (int i = 0; i < 14; i++) X(f0 + RandDir(i + 600) * (f * .5f * K), _Ht * .015f, i % 2 == 0 ? _white : _accent, 1 - f);
                G(f0, K * (.2f + .3f * f), _core, .5f * (1 - f));
            }
        }

        /// <summary>
        /// Builds the eight-legged form around body point h. runWave and slamWave act only when
        /// off, and orb only when not. The leg loop writes each leg's joints into _ak, _aa and _af
        /// before the ring lacing reads them, so that loop has to run first.
        /// </summary>
        void Spider()
        {
            float K = _Ht * _sz * .95f, ap = BodyAp();
            bool off = BodyOff(); Frame(_O, _tgt);
            float runWave = off ? Win(ap, 0, .2f) * (1f - Win(ap, .5f, .62f)) : 0f;
            float slamWave = off ? Win(ap, SLAM_L, .62f) * (1f - Win(ap, .8f, 1f)) : 0f;
            float orb = off ? 0f : Win(ap, .05f, .35f);
            float sh = Mathf.Sin(_t * 1.6f) * .04f * K;

            // h rises with runWave, sinks with slamWave and orb, and is pushed 1.1K toward _tgt at
            // full slamWave. At orb = 1, the .25K pull back from _tgt disappears.
            Vector3 h = _O + UP * ((1.35f + CORE_WHITE * runWave - .25f * slamWave - .12f * orb) * K + sh) - _tgt * ((.25f - .25f * orb) * K) + _tgt * (1.1f * K * slamWave);
            _centre = h; _muzzle = h + _tgt * (.3f * K);
            Blob(h, _fr * (.3f * K), UP * (CONJURE * K), _ff * (.3f * K), NSH, 1f, .24f, 14, 701);
            Blob(h, _fr * (.13f * K), UP * (CORE_WHITE * K), _ff * (.13f * K), P_ORBIT, .8f, .3f, 0, 702);

            // Core glow, rune ring, crown spots, eyes and hanging tendrils.
            if (E(703, h))
            {
                G(h, K * .18f, _white, SLAM_L + .2f * Mathf.Sin(_t * 4)); RuneRing(h, _fr, _ff, .38f * K, P_DISC, _t * .8f, K * .035f, 710, .85f);
                for (int i = 0; i < 10; i++) { float a = i * TAU / 10f + _t * .3f; Vector3 p = h + UP * (.3f * K) + (_fr * Mathf.Cos(a) + _ff * Mathf.Sin(a)) * (.19f * K); Tw(p, K * .035f, _accent, .95f, i * .1f); G(p, K * .04f, _accent, CONJURE); }
                Vector3 s = Vector3.Cross(UP, _tgt).normalized;
                for (int sx = -1; sx <= 1; sx += 2) { Vector3 p = h + _tgt * (.27f * K) + UP * (.06f * K) + s * (sx * .1f * K); Tw(p, K * .075f, _white, 1, sx * .3f); G(p, K * .11f, _accent, .7f); }
                for (int i = 0; i < 6; i++)
                {
                    float a = i * TAU / 6f; Vector3 st = h - UP * (.36f * K) + (_fr * Mathf.Cos(a) + _ff * Mathf.Sin(a)) * (.12f * K);
                    for (int j = 1; j <= 6; j++) { Vector3 pj = st - UP * (.11f * K) + (_fr * Mathf.Sin(_t * 2f + j * .8f + i) + _ff * Mathf.Cos(_t * 1.7f + j + i)) * (.025f * K); L(st, pj, _hw * (1.3f - .15f * j), _ghost, .8f * (1 - j / 7f)); st = pj; }
                    X(st, _Ht * .012f, _core, .9f);
                }
                // Spine from below the body to the head.
                L(h - UP * (.3f * K), _head, _hw * 1.2f, _core, .5f * (DISMISS + CONJURE * Mathf.Sin(_t * 6f)), .1f);
            }

            // Eight legs of hip, knee, ankle and claw. Legs that face the target rise
            // and strike at the target point during a slam.
            Vector3 footC = _O + _tgt * (1.9f * K);
            for (int i = 0; i < 8; i++)
            {
                // The .3926991 offset is half of the TAU/8 spacing, so no leg lies along _fr or
                // _ff.
                float ang = i * TAU / 8f + .3926991f;
                Vector3 rd = _fr * Mathf.Cos(ang) + _ff * Mathf.Sin(ang);
                // A dot product above .35 means the leg points broadly toward the target.
                bool af = Vector3.Dot(rd, _tgt) > .35f; // a forward leg joins the slam
                // orb lengthens knee, ankle and foot reach by up to 20%.
                float reachK = 1 + .2f * orb;
                float gait = Mathf.Sin(_t * 2.1f + i * 1.3f) * .03f * K;
                Vector3 hip = h + rd * (.27f * K) - UP * (.08f * K);
                Vector3 knL = h + rd * (.85f * K * reachK) + UP * (.32f * K + gait);
                Vector3 ftL = _O + rd * (1.22f * K * reachK) + UP * (SLAM_L * K);
                Vector3 footP = _O + rd * (1.35f * K * reachK) + UP * (.01f * K);
                // Strike legs blend first toward a raised pose by runWave and then toward footC by
                // postLift. The second ftL target uses the already-moved knL, so the order of the
                // Lerps matters.
                if (af && off)
                {
                    Vector3 slamKN = h + rd * (.7f * K) + UP * (SLAM_SPREAD * K);
                    Vector3 slamFTf = h + rd * (1f) * K + UP * (.85f * K) + _tgt * (.2f * K);
                    Vector3 slamFT = h + rd * (1.15f) * K + UP * (.55f * K) + _tgt * (SLAM_L * K);
                    knL = Vector3.Lerp(knL, slamKN, runWave);
                    ftL = Vector3.Lerp(ftL, slamFTf, runWave);
                    footP = Vector3.Lerp(footP, slamFT, runWave);
                    float postLift = Win(ap, .5f, DISMISS) * (1 - Win(ap, .8f, 1f));
                    knL = Vector3.Lerp(knL, h + rd * (.5f * K) + UP * (.5f * K) + _tgt * (CONJURE * K), postLift);
                    ftL = Vector3.Lerp(ftL, Vector3.Lerp(knL, footC, .6f) + UP * (.25f * K), postLift);
                    footP = Vector3.Lerp(footP, footC + rd * (.2f * K), postLift);
                }
                _ak[i] = knL; _aa[i] = ftL; _af[i] = footP;
                // Ids run from 720 to 751, four per leg, and stay clear of 760 and 780 used below.
                int id = 720 + i * 4;
                Limb(hip, knL, .065f * K, .05f * K, .95f, 2, id);
                Limb(knL, ftL, .05f * K, .035f * K, .95f, 2, id + 1);
                Limb(ftL, footP, .035f * K, .012f * K, .95f, 1, id + 2); // tarsus
                if (E(id + 3, knL))
                {
                    Tw(knL, K * .04f, _core, .85f, i * .2f);
                    Tw(footP, K * .035f, _white, .9f, i * .3f);        // claw point
                    Bd(knL, knL + UP * (.12f * K) + rd * (.05f * K), .025f * K, .003f * K, _core, .85f, _accent, .5f);
                    Bd(ftL, ftL + rd * (.1f * K), .02f * K, .003f * K, _core, .8f, _accent, CONJURE);
                }
            }
            // While orbiting, knees and ankles are laced into two rings with a travelling flash.
            if (orb > .05f && E(780, _body)) { for (int i = 0; i < 8; i++) { int j = (i + 1) & 7; Rim(_ak[i], _ak[j], _hw, .8f * orb); L(_aa[i], _aa[j], _hw, _main, .7f * orb); L(_ak[i], _aa[j], _hw * .7f, _accent, SLAM_L * orb); L(_aa[i], _ak[j], _hw * .7f, _accent, SLAM_L * orb); L(_aa[i], _af[j], _hw * DISMISS, _main, .3f * orb); G((_ak[i] + _ak[j] + _aa[i] + _aa[j]) * .25f, K * FADE_UPSET, _main, .14f * orb); Tw(Vector3.Lerp(_ak[i], _aa[j], .5f), K * .03f, _white, .8f * orb, i * .12f); }
                // (int)(_t * .8f) & 7 selects the leg whose knee-to-next-ankle midpoint flashes.
                // It advances one leg every 1.25 units of _t and wraps after leg 7, and nothing is
                // drawn while ph is .02 or less.
                float ph = Bump(Frac(_t * .8f), 0, .25f); if (ph > .02f) { int qq = (int)(_t * .8f) & 7; G(Vector3.Lerp(_ak[qq], _aa[(qq + 1) & 7], .5f), K * (.1f + .25f * ph), _white, .5f * ph); } }

            // Shock ring and sparks where the slam lands.
            if (off && ap > .58f && ap < .8f)
            {
                // s runs from 0 to 1 as ap crosses .58 to .8, because FADE_UPSET (.22) equals that
                // window width. The ring size grows from .2K to 1K while its alpha falls to zero.
                _ea = _al; float s = (ap - .58f) / FADE_UPSET; Vector3 fp = footC + UP * (.01f * K);
                Poly(fp, _fr, _ff, K * (.2f + .8f * s), 18, 0, _hw * 1.4f, _core, .8f * (1 - s));
                for (int i = 0; i < 14; i++) X(fp + RandDir(i + 760) * (s * DISMISS * K) + UP * (s * .25f * K), _Ht * .015f, i % 2 == 0 ? _white : _accent, 1 - s);
            }
        }

        /// <summary>
        /// Blends A toward B by Win(x, 0, .3), then that result toward C by Win(x, .34, SLAM_R).
        /// Only B's third coordinate uses z0, so z0 moves just the raised midpoint.
        /// </summary>
        Vector3 SentHand(float x, float K, float z0)
        { Vector3 A = P(.42f * K, .62f * K, .32f * K), B = P(.48f * K, 2.2f * K, z0 + -.3f * K), C = P(-.12f * K, .55f * K, 1.05f * K); return Vector3.Lerp(Vector3.Lerp(A, B, Win(x, 0, .3f)), C, Win(x, .34f, SLAM_R)); }
    }
}
