using System;
using System.Collections.Generic;
using System.Text;
using Buddies.Body.Print;

namespace Buddies.Evolution.View.Form {
    /// <summary>
    /// A species body as ordinary scaled ellipsoids, capsules and meshed prims, laid
    /// out again on every <see cref="Fill"/> from the same plan. Besides the prim
    /// list it records where the head, heart, hands and feet ended up, so views can
    /// place what they draw around the body.
    /// The prim count is per body and per frame; prims are reused in place across
    /// fills and the list is trimmed to what the last fill produced.
    /// </summary>
    public sealed class EvoBodyLayout {

        /// <summary>
        /// Smallest semi-axis any prim is given, as a fraction of the rig height.
        /// </summary>
        public const double MIN_SEMI = 0.022;

        /// <summary>
        /// All prims of the last fill, in the order they were laid out.
        /// </summary>
        public readonly List<EvoPrim> Prims = new();
        /// <summary>The species this layout was built from.</summary>
        public readonly EvoPlan Plan;
        int _n;

        /// <summary>Hand positions; left at a default point when the body has no arms.</summary>
        public readonly V3[] Hand = new V3[2];
        /// <summary>Where each arm's prim starts.</summary>
        public readonly V3[] Shoulder = new V3[2];

        /// <summary>Centre and semi-axes of the body prim.</summary>
        public V3 BodyC, BodyS;
        public double HeadSx, HeadSy, HeadSz;
        public V3 Head;
        /// <summary>A point on the front of the chest.</summary>
        public V3 Heart;
        public double HeartW;
        public bool HasArms;

        public double FootHalfX, FootHalfZ, FootZ;

        double _min, u, Ht, F, cx, t,
            /// <summary>2*PI*walkPhase, so arms and legs swing in step</summary>
            wp;
        bool moving;
        readonly double[] _px = new double[160];
        readonly double[] _py = new double[160];
        readonly double[] _pz = new double[160];
        readonly double[] _pl = new double[160];
        /// <summary>Proportions taken from the plan on each fill.</summary>
        double g0, limbK, limbG, el, neck, hx, hy, hz, hzOff;

        static readonly V3 AX = new V3(1, 0, 0);
        static readonly V3 AY = new V3(0, 1, 0);
        static readonly V3 AZ = new V3(0, 0, 1);

        public EvoBodyLayout(EvoPlan plan) => Plan = plan;

        /// <summary>True for a plan whose form is one of the shapes 1..7 this layout builds.</summary>
        public static bool Has(EvoPlan p) => p != null && p.Form != 0 && p.Form >= 0 && p.Form <= 7;

        /// <summary>
        /// The next prim, reused from the list when there is one, so the objects in
        /// it survive across fills. Its seed follows its index.
        /// </summary>
        EvoPrim Next(string name, int shape, int mat, int fur) {
            // Grow the list only when every reused prim is taken; prims past _n are left from an
            // earlier fill until Fill trims them.
            if (_n == Prims.Count) Prims.Add(new EvoPrim());
            var p = Prims[_n++];
            p.Name = name;
            p.Shape = shape;
            p.Mat = mat;
            p.Fur = fur;
            // The seed depends only on list position, so a rock prim at the same index keeps the
            // same shape from frame to frame.
            p.Seed = _n * 7919;
            return p;
        }

        /// <summary>
        /// Floors every semi-axis at MIN_SEMI * Ht so no prim collapses flat.
        /// </summary>
        double M(double s) => Math.Max(_min, s);

        /// <summary>A scaled prim with an identity axis frame, a sphere unless shape says otherwise.</summary>
        EvoPrim E(string name, int mat, V3 c, double rx, double ry, double rz, int fur = 0, int shape = 0) {
            var p = Next(name, shape, mat, fur);
            p.C = c;
            p.X = AX;
            p.Y = AY;
            p.Z = AZ;
            p.Sx = M(rx);
            p.Sy = M(ry);
            p.Sz = M(rz);
            return p;
        }

        /// <summary>An oriented prim: Y along <paramref name="dir"/>, Z from the hint.</summary>
        EvoPrim D(string name, int shape, int mat, V3 c, V3 dir, V3 zHint,
            double sx, double sy, double sz) {
            var p = Next(name, shape, mat, 0);
            var y = dir.Norm;
            // A direction of near-zero length normalizes to something short, so Y falls back to
            // straight up.
            if (y.Len < 0.5) y = AY;
            // Gram-Schmidt: remove the part of the hint along y so Z is perpendicular; when the
            // hint is parallel to y, fall back to X, then Z.
            var z = zHint - y * V3.Dot(zHint, y);
            if (z.Len < 1e-4) {
                z = AX - y * V3.Dot(AX, y);
                if (z.Len < 1e-4) z = AZ - y * V3.Dot(AZ, y);
            }
            z = z.Norm;
            p.C = c;
            p.Y = y;
            p.Z = z;
            // X = Y cross Z makes a right-handed orthonormal frame from the two unit axes.
            p.X = V3.Cross(y, z);
            p.Sx = M(sx);
            p.Sy = M(sy);
            p.Sz = M(sz);
            return p;
        }

        /// <summary>A capsule from a to b, radius r, rounded ends.</summary>
        EvoPrim Seg(string name, int shape, int mat,
                 V3 a, V3 b, double r) {
            var d = b - a;
            double len = d.Len;
            // The Y semi-axis reaches half the length plus 0.55 r so the rounded ends overlap the
            // joints at a and b.
            return D(name, shape, mat, (a + b) * 0.5,
                len > 1e-9 ? d * (1 / len) : AY, AZ,
                r, len * 0.5 + r * 0.55, r);
        }

        /// <summary>A crystal from b growing len along dir.</summary>
        EvoPrim Crystal(string name, int mat, V3 b,
                     V3 dir, double len, double r) {
            dir = dir.Norm;
            // Centred half a length along dir with Y pointing back against dir, so the crystal
            // mesh's tip at y = +1 sits at the base b.
            return D(name, 3, mat,
                b + dir * (len * 0.5), dir * -1, AZ,
                r, len * 0.5, r);
        }

        /// <summary>
        /// Clamp v into a..b; a must not exceed b.
        /// </summary>
        static double Cl(double v, double a, double b) => v < a ? a : v > b ? b : v;

        /// <summary>A point x across from the centre line, h above the floor, at depth z.</summary>
        V3 P(double x, double h, double z) => new(cx + x, F - h, z);

        /// <summary>The stride of a limb at this phase, zero when standing.</summary>
        double Step(double phase) => moving ? Math.Sin(wp + phase) : 0;

        /// <summary>How high a foot at this phase is lifted, zero when standing.</summary>
        double Lift(double phase) => moving ? Math.Max(0, Math.Cos(wp + phase)) * u * 0.07 : 0;

        /// <summary>
        /// Lay one body out for this frame. Form 1..7 picks a shape; anything else is
        /// laid out upright without wings.
        /// rH is the whole scale and floorY the ground; the body is built up from the
        /// floor around the rig's centre line.
        /// walking and walkP drive the gait; headW/H/D/Z size and place the head in
        /// units of rH.
        /// </summary>
        public void Fill(EvoRig rig, double time, bool walking, double walkP,
                         double headW, double headH, double headD, double headZ) {
            // Restart the count so this fill overwrites the prims from the start of the list.
            _n = 0;
            var p = Plan;
            Ht = rig.Ht;
            u = rig.rH;
            F = rig.floorY;
            cx = rig.cxb;
            t = time;
            moving = walking;
            // walkP is a 0..1 cycle; times 2PI it becomes the angle that Step and Lift read.
            wp = walkP * 6.2832;
            _min = MIN_SEMI * Ht;
            int form = p.Form;
            // Plan bytes are read around 128 as 1.0; a golem may be thicker than other forms, up
            // to 1.30.
            g0 = Cl(p.SegGirth[0] / 128.0, 0.85, form == 6 ? 1.30 : 1.15);
            limbK = Cl(p.LimbLen / 128.0, 0.75, 1.35);
            limbG = Cl(p.LimbGirth / 128.0, 0.85, 1.45);
            el = Cl(p.Elongation / 255.0, 0, 1);
            // Neck is signed around 128, e.g. 192 gives +0.5, and it raises or lowers the head.
            neck = Cl((p.Neck - 128) / 128.0, -0.6, 0.6);
            hx = u * headW;
            hy = u * headH;
            hz = u * headD;
            hzOff = u * headZ;
            HeadSx = hx;
            HeadSy = hy;
            HeadSz = hz;
            HasArms = false;
            HeartW = rig.bodyW;
            // Bodies without arms keep hands and shoulders at one point a unit up and forward of
            // the floor centre.
            for (int j = 0; j < 2; j++) {
                Hand[j] = new V3(cx, F - u, u);
                Shoulder[j] = Hand[j];
            }

            switch (form) {
                case 1: Quad(); break;
                case 2: Upright(true); break;
                case 3: Serpent(); break;
                case 4: Arachnoid(); break;
                case 5: Gem(); break;
                case 6: Golem(); break;
                case 7: Slime(); break;
                default: Upright(false); break;
            }

            // Drop prims a larger earlier body left past this fill's count.
            if (Prims.Count > _n) Prims.RemoveRange(_n, Prims.Count - _n);
        }

        /// <summary>Record the body prim's centre and semi-axes.</summary>
        void Body(EvoPrim p) { BodyC = p.C; BodyS = new V3(p.Sx, p.Sy, p.Sz); }

        /// <summary>Record the footprint's half extents and its centre depth.</summary>
        void Feet(double halfX, double halfZ, double z) { FootHalfX = halfX; FootHalfZ = halfZ; FootZ = z; }

        /// <summary>A slow idle sway across the body.</summary>
        double Sway(double k) => Math.Sin(t * 1.3) * u * 0.015 * k;

        /// <summary>
        /// The tail: up to three shrinking balls trailing back from root, none for a
        /// stub. A club adds a knobbed end and always gets at least one ball.
        /// </summary>
        void Tail(V3 root, V3 back, double r0, bool club) {
            // Tail values of 3 and above all give three balls.
            int n = Plan.Tail == 0 ? 0 : Plan.Tail == 1 ? 1 : Plan.Tail == 2 ? 2 : 3;
            if (club && n == 0) n = 1;
            var c = root;
            double r = r0;
            for (int j = 0; j < n; j++) {
                // Each ball lags by phase and sways more the farther it is from the root; the
                // first does not move.
                double j2 = Math.Sin(t * (moving ? 7.0 : 2.2) + j * 0.8) * u * 0.05 * j;
                var off = j == 0 ? new V3(0, 0, 0) : back * (r * 1.05) + new V3(j2, -r * 0.55, 0);
                c = c + off;
                E("pbTail" + j, 1, c, r, r, r);
                r *= 0.86;
            }
            if (club) {
                c = c + back * (r * 0.9) + new V3(0, -r * 0.3, 0);
                // Shape 4 makes the club a rock mesh.
                E("pbClub", 4, c, r * 1.7, r * 1.5, r * 1.7, 0, 4);
            }
        }

        /// <summary>
        /// Humanoid and Biped: a torso on two legs with two arms and a tail; the
        /// Biped adds wings.
        /// </summary>
        void Upright(bool wings) {
            double legH = u * 0.4 * limbK,
                torsoW = Math.Min(hx * 0.92, u * 0.66 * g0),
                torsoH = u * 0.62,
                torsoD = u * 0.52 * g0,
                pulse = 1 + 0.015 * Math.Sin(t * 4.7);
            var tc = P(Sway(1), legH + torsoH * 0.8, 0);
            var tor = E("torso", 0, tc, torsoW * pulse, torsoH, torsoD * pulse, 20);
            Body(tor);
            // Y grows downward here: P subtracts height from F, so the head sits above the torso
            // by subtracting.
            Head = new V3(tc.x, tc.y - torsoH - hy * 0.55 - neck * u * 0.12, hzOff);
            Heart = new V3(tc.x, tc.y + torsoH * 0.05, tc.z + torsoD * 0.97);
            Legs2(tc, torsoW, torsoH, legH, "");
            Arms2(tc, torsoW, torsoH, 0.15, 0.2, 0.3, "", keep: true);
            if (wings) Wings(tc, torsoW, torsoH, torsoD);
            Tail(tc + new V3(0, torsoH * 0.45, -torsoD * 0.8), new V3(0, 0, -1), u * 0.15, Plan.TailClub > 0);
        }

        /// <summary>
        /// Two legs and two feet, the shape the Humanoid and the Biped share.
        /// </summary>
        void Legs2(V3 tc, double tx, double ty, double legH, string tag) {
            double thk = u * 0.17 * limbG,
                footH = u * 0.13 * limbG;
            for (int j = 0; j < 2; j++) {
                double sd = j == 0 ? -1 : 1,
                    ph = j == 0 ? 0 : Math.PI;
                var top = new V3(tc.x + sd * tx * 0.48, tc.y + ty * 0.5, tc.z);
                // Depth z is positive to the front, so Step moves the foot forward and back as it
                // strides.
                var foot = P(sd * tx * 0.55, footH + Lift(ph), u * 0.1 + Step(ph) * u * 0.14);
                var knee = foot + new V3(0, -footH * 0.35, -u * 0.05);
                Seg("pbLeg" + tag + j, 0, 1, top, knee, thk);
                E("foot" + tag + j, 1, foot, u * 0.21 * limbG, footH, u * 0.27 * limbG);
            }
            Feet(tx * 0.55 + u * 0.21, u * 0.27, u * 0.1);
        }

        /// <summary>
        /// Two arms, each a segment and a paw. keep says whether they are the body's
        /// own arms, recorded as its hands and shoulders.
        /// </summary>
        void Arms2(V3 tc, double tx, double ty, double rK,
                   double out_, double down, string tag,
                   double raise = 0, double shY = -.35, bool keep = true) {
            double w = u * rK * limbG;
            for (int j = 0; j < 2; j++) {
                double sd = j == 0 ? -1 : 1,
                    ph = j == 0 ? Math.PI : 0;
                var sh = new V3(tc.x + sd * tx * 0.78, tc.y + ty * shY, tc.z + u * 0.02);
                var hand = new V3(tc.x + sd * (tx + u * out_ * limbK),
                    tc.y + ty * shY + u * down * limbK - raise * u,
                    tc.z + u * 0.14 + Step(ph) * u * 0.10);
                Seg("pbArm" + tag + j, 0, 1, sh, hand, w);
                E("pbPaw" + tag + j, 1, hand, w * 1.18, w * 1.18, w * 1.18);
                if (keep) {
                    Hand[j] = hand;
                    Shoulder[j] = sh;
                    HasArms = true;
                }
            }
        }

        void Wings(V3 tc, double tx, double ty, double tz) {
            double wing = u * (1.5 + 0.5 * (limbK - 1)),
               wingR = u * 0.09,
               beat = moving ? 0.30 * Math.Sin(t * 9) : 0.10 * Math.Sin(t * 2.2);
            for (int j = 0; j < 2; j++) {
                double sd = j == 0 ? -1 : 1;
                // Wing roots sit high on the back, behind the torso.
                var root = new V3(tc.x + sd * tx * 0.45, tc.y - ty * 0.5, tc.z - tz * 0.62);
                E("pbWingRoot" + j, 2, root, u * 0.17, u * 0.17, u * 0.15);
                double droop = 0.42 + beat;
                var span = new V3(sd * Math.Cos(droop), -Math.Sin(droop), -0.38).Norm;
                var aft = new V3(0, -1, -0.3);
                // aft is made perpendicular to span so the three feathers fan in the wing's plane.
                aft = (aft - span * V3.Dot(aft, span)).Norm;
                var dorsal = V3.Cross(span, aft).Norm;
                double[] sweep = { 0.55, 0.05, -0.45 };
                double[] reach = { 0.42, 0.48, 0.36 };
                double[] depth = { 0.25, 0.27, 0.23 };
                for (int k = 0; k < 3; k++) {
                    // Each feather turns from the span toward aft by its sweep angle, in radians.
                    var dir = (span * Math.Cos(sweep[k]) + aft * Math.Sin(sweep[k])).Norm;
                    double L = wing * reach[k];
                    D("pbWing" + j + "_" + k, 0, 2, root + dir * (L * 0.86),
                        dir, dorsal, u * depth[k], L, wingR);
                }
            }
        }

        /// <summary>
        /// Quadruped: a long body on four legs stepping in diagonal pairs, with a tail.
        /// </summary>
        void Quad() {
            double thk = u * 0.2 * limbG,
                footH = u * 0.12 * limbG,
                legH = u * 0.46 * limbK,
                torsoW = Math.Min(hx * 0.8, u * 0.62 * g0),
                torsoH = u * 0.5 * g0,
                torsoD = u * (0.92 + 0.4 * el) * Cl(Plan.SegLen[Math.Min(1, Plan.Segments - 1)] / 128.0, 0.85, 1.25),
                pulse = 1 + 0.015 * Math.Sin(t * 4.7);
            // While walking the torso bobs twice each cycle, since |sin| repeats every half turn.
            var tc = P(0, legH + torsoH * 0.85 + (moving ? Math.Abs(Math.Sin(wp)) * u * 0.02 : 0), -torsoD * 0.55);
            var tor = E("torso", 0, tc, torsoW * pulse, torsoH * pulse, torsoD, 20);
            Body(tor);
            Head = new V3(tc.x, tc.y - torsoH * 0.7 - hy * 0.5 - neck * u * 0.12,
                tc.z + torsoD * 0.7 + u * 0.05);
            Heart = new V3(tc.x, tc.y + torsoH * 0.1, tc.z + torsoD * 0.96);
            HeartW = torsoW * 0.75;
            for (int j = 0; j < 4; j++) {
                bool front = j < 2;
                double sd = j % 2 == 0 ? -1 : 1,
                    ph = j is 0 or 3 ? 0 : Math.PI;
                double z = tc.z + (front ? torsoD * 0.55 : -torsoD * 0.58);
                var top = new V3(tc.x + sd * torsoW * 0.55, tc.y + torsoH * 0.35, z);
                var foot = P(sd * torsoW * 0.58, footH + Lift(ph), z + u * 0.08 + Step(ph) * u * 0.12);
                Seg("pbLeg" + j, 0, 1, top,
                    foot + new V3(0, -footH * 0.35, 0), thk);
                E("foot" + j, 1, foot, u * 0.2 * limbG, footH, u * 0.25 * limbG);
            }
            Feet(torsoW * 0.58 + u * 0.2, torsoD * 0.58 + u * 0.25, tc.z);
            Tail(tc + new V3(0, -torsoH * 0.3, -torsoD * 0.86),
                new V3(0, -0.6, -0.8).Norm, u * 0.15, Plan.TailClub > 0);
        }

        /// <summary>
        /// Arachnoid: a chest with a furred abdomen behind it on four jointed legs,
        /// and a raised pair of arms above the body's own pair.
        /// </summary>
        void Arachnoid() {
            double legU = u * 0.34 * limbK,
                pulse = 1 + 0.015 * Math.Sin(t * 4.7),
                chestW = Math.Min(hx * 0.85, u * 0.56 * g0),
                chestH = u * 0.5,
                chestD = u * 0.46 * g0,
                segF = Cl(Plan.SegGirth[Math.Min(1, Plan.Segments - 1)] / 128.0, 0.85, 1.20),
                absW = Math.Min(hx * 0.95, u * 0.66 * segF),
                absH = u * 0.52,
                absD = u * 0.62 * segF;
            var ac = P(Sway(1), legU + absH, -absD * 0.55);
            var cc = new V3(ac.x, ac.y - absH * 0.95, 0);
            var chest = E("torso", 0, cc, chestW * pulse, chestH, chestD * pulse, 20);
            Body(chest);
            E("pbfurAbd", 0, ac, absW * pulse, absH, absD, 8);

            Head = new V3(cc.x, cc.y - chestH - hy * 0.5 - neck * u * 0.1, hzOff);
            Heart = new V3(cc.x, cc.y + chestH * 0.1, cc.z + chestD * 0.96);

            double thk = u * 0.16 * limbG,
                footH = u * 0.12 * limbG;
            for (int j = 0; j < 4; j++) {
                bool front = j < 2;
                double sd = j % 2 == 0 ? -1 : 1,
                    ph = 1.5707963267948966 * j + (j % 2 == 0 ? 0 : Math.PI);
                var top = front
                    ? new V3(cc.x + sd * chestW * 0.45, cc.y + chestH * 0.6, cc.z + chestD * 0.1)
                    : new V3(ac.x + sd * absW * 0.5, ac.y + absH * 0.4, ac.z - absD * 0.1);
                double reach = u * 0.62 * limbK;
                // The foot goes out past the leg's top by reach along the side, so the legs splay.
                var foot = P(sd * (Math.Abs(top.x - cx) + reach), footH + Lift(ph),
                    top.z + (front ? u * 0.28 : -u * 0.30) + Step(ph) * u * 0.10);
                var knee = new V3(top.x + sd * reach * 0.55,
                    top.y - u * 0.10, (top.z + foot.z) * 0.5);
                Seg("pbThigh" + j, 0, 1, top, knee, thk);
                E("pbKnee" + j, 1, knee, thk * 1.12, thk * 1.12, thk * 1.12);
                Seg("pbShin" + j, 0, 1, knee,
                    foot + new V3(0, -footH * 0.35, 0), thk * 0.95);
                E("foot" + j, 1, foot, u * 0.17 * limbG, footH, u * 0.20 * limbG);
            }
            Feet(chestW * 0.45 + u * 0.62 * limbK + u * 0.17, u * 0.6, (cc.z + ac.z) * 0.5);
            // The raised pair is drawn but not recorded as hands; the second call records the
            // body's own arms.
            Arms2(cc, chestW, chestH, 0.14, 0.46, -0.15, "Up",
                raise: 0.4, shY: -0.4, keep: false);
            Arms2(cc, chestW, chestH, 0.14, 0.4, 0.30, "", shY: 0);
        }

        /// <summary>
        /// Serpent: a neck curving down from the head into a flat spiral coil on the
        /// ground that tapers to the tail. The coil's girth pulses along its length.
        /// Elongation widens the coil and adds to its turns.
        /// </summary>
        void Serpent() {
            double K = Math.Min(hx * 0.62, u * 0.46 * g0),
                len = K * 0.8,
                tail = Math.Max(_min * 1.15, K * 0.24),
                A = u * (0.78 + 0.25 * el),
                Pp = 6.2832 * (1.15 + 0.55 * el),
                z0 = -u * 0.25,
                y0 = u * (0.85 + 0.3 * neck),
                headY = F - (K * 1.4 + y0 + hy * 0.55),
                bodyZ = z0 + A * 0.75 + u * 0.10;
            Head = new V3(cx + Math.Sin(t * 1.6) * u * 0.04, headY, bodyZ);
            var eye = new V3(Head.x, Head.y + hy * 0.5, bodyZ - u * 0.2);
            var q = new V3(cx, F - K, z0 + A);
            var r23 = new V3(cx, F - K * 1.9, z0 + A + u * 0.45);
            int np = 0;
            double acc = 0;

            // A quadratic Bezier from the eye down through r23 to q, the start of the coil, in 41
            // samples with a sway that fades to zero at the coil end.
            for (int i = 0; i <= 40; i++) {
                double s = i / 40.0,
                    a = (1 - s) * (1 - s),
                    b = 2 * (1 - s) * s,
                    c = s * s;
                var v = eye * a + r23 * b + q * c;
                v = v + new V3(Math.Sin(t * 1.6 + s * 2) * u * 0.04 * (1 - s), 0, 0);
                Pt(ref np, ref acc, v);
            }
            // n1 is the arc length at the end of the neck curve, where the coil begins; the coil
            // loop starts at i = 1 so that joining point is not added twice.
            double n1 = acc;
            // A spiral whose radius shrinks linearly with angle, from A down to 0.68 A at the last
            // of its Pp / 2PI turns, lying flat at height F - K.
            for (int i = 1; i <= 110; i++) {
                double ang = Pp * i / 110.0,
                    r0 = A * (1 - 0.32 * ang / Pp);
                Pt(ref np, ref acc, new V3(cx + r0 * Math.Sin(ang), F - K, z0 + r0 * Math.Cos(ang)));
            }
            // split is the share of the path taken by the neck. step spaces 26 coil prims evenly
            // by arc length, e.g. a path of 5.0 gives a step of 0.2 with prims at 0, 0.2 ... 5.0.
            double N = acc,
                split = n1 / N,
                step = N / 25.0;
            int seg = 0;
            for (int i = 0; i < 26; i++) {
                double acc2 = i * step;
                while (seg < np - 2 && _pl[seg + 1] < acc2) seg++;
                // Linear interpolation inside path segment seg: a2 is the fraction of the way from
                // point seg to seg+1 where arc length acc2 falls, clamped to 0..1 so a zero-length
                // segment cannot divide by zero.
                double a2 = Cl((acc2 - _pl[seg]) / Math.Max(1e-9, _pl[seg + 1] - _pl[seg]), 0, 1);
                var pos = new V3(_px[seg] + (_px[seg + 1] - _px[seg]) * a2,
                    _py[seg] + (_py[seg + 1] - _py[seg]) * a2,
                    _pz[seg] + (_pz[seg + 1] - _pz[seg]) * a2);
                var dir = new V3(_px[seg + 1] - _px[seg], _py[seg + 1] - _py[seg], _pz[seg + 1] - _pz[seg]);
                double cum = acc2 / N;
                double girth;
                // Along the neck girth grows from len to K; past split it tapers as a 1.3 power
                // toward K * 0.24 at the tail, never below tail.
                if (cum <= split)
                    girth = len + (K - len) * (cum / Math.Max(1e-9, split));
                else {
                    double u1 = (cum - split) / (1 - split);
                    girth = Math.Max(tail, K * (1 - 0.76 * Math.Pow(u1, 1.3)));
                }
                // Coil prims past the neck are lowered so their bottom rests on the floor at F.
                if (cum > split)
                    pos = new V3(pos.x, F - girth * 0.92, pos.z);
                double pulse = 1 + .02 * Math.Sin(t * 3.1 - i * 0.4);
                // Prims along the coil alternate between materials 0 and 9 for banding. The length
                // semi-axis is at least 0.85 step so neighbouring prims overlap without gaps.
                D("pbCoil" + i, 0, i % 2 == 0 ? 0 : 9, pos, dir, AY,
                    girth * pulse, Math.Max(girth, step * .85),
                    cum > split ? girth * 0.92 : girth * pulse);
            }
            var head = eye + new V3(0, u * 0.12, -u * 0.02);
            var tor = E("torso", 0, head,
                K * 1.1, K * 0.85, K, 20);
            Body(tor);
            Heart = new V3(head.x, head.y + K * 0.25, head.z + K * .98);
            HeartW = K * .9;
            Feet(A + K, A + K, z0);
        }

        /// <summary>Append a point to the serpent's path, with the path length up to it.</summary>
        void Pt(ref int np, ref double acc, V3 v) {
            // The path buffers hold 160 points; the serpent adds 41 + 110 = 151, and any point
            // past the end is dropped without a length.
            if (np >= _px.Length) return;
            // _pl holds the cumulative arc length up to each point; the first point's is whatever
            // acc held, zero here.
            if (np > 0) acc += Math.Sqrt((v.x - _px[np - 1]) * (v.x - _px[np - 1]) +
                            (v.y - _py[np - 1]) * (v.y - _py[np - 1]) + (v.z - _pz[np - 1]) * (v.z - _pz[np - 1]));
            _px[np] = v.x;
            _py[np] = v.y;
            _pz[np] = v.z;
            _pl[np] = acc;
            np++;
        }

        /// <summary>
        /// Golem: a heavy chest over a waist, boulder shoulders, long arms ending in
        /// rock fists, two thick legs, back plates and a tail.
        /// </summary>
        void Golem() {
            double chestW = Math.Min(hx * 1.3, u * 1.18 * g0),
                chestH = u * 0.56,
                chestD = u * 0.62,
                waistH = u * 0.42,
                legH = u * 0.26 * limbK,
                pulse = 1 + 0.012 * Math.Sin(t * 3.7);
            var wc = P(Sway(0.6), legH + waistH * 0.95, -u * 0.05);
            var cc = new V3(wc.x, wc.y - waistH * 0.55 - chestH * 0.62, 0);
            var chest = E("pbBodyChest", 3, cc, chestW * pulse, chestH, chestD * pulse);
            Body(chest);
            E("pbBodyWaist", 3, wc, chestW * 0.62, waistH, chestD * 0.82);
            Head = new V3(cc.x, cc.y - chestH * 0.55 - hy * 0.45, hzOff + chestD * 0.3);
            Heart = new V3(cc.x, cc.y + chestH * 0.15, cc.z + chestD * 0.97);
            HeartW = chestW * 0.55;

            double armR = u * 0.22 * limbG,
                fist = u * 0.34 * limbG;
            for (int j = 0; j < 2; j++) {
                double sd = j == 0 ? -1 : 1,
                    ph = j == 0 ? Math.PI : 0;
                var boulder = new V3(cc.x + sd * chestW * 0.82, cc.y - chestH * 0.35, cc.z);
                E("pbBoulder" + j, 4, boulder, u * 0.36, u * 0.33, u * 0.36, 0, 4);
                var sh = new V3(cc.x + sd * chestW * 0.92, cc.y - chestH * 0.05, cc.z);
                // Fists hang near the floor, one fist plus a little up, so the arms are long.
                var hand = P(sd * (chestW + u * 0.06), fist + u * 0.08, u * 0.18 + Step(ph) * u * 0.08);
                Seg("pbArm" + j, 0, 3, sh, hand, armR);
                E("pbFist" + j, 4, hand, fist, fist * 0.92, fist, 0, 4);
                Hand[j] = hand;
                Shoulder[j] = sh;
                HasArms = true;
            }

            double thk = u * 0.25 * limbG,
                footH = u * 0.16;
            for (int j = 0; j < 2; j++) {
                double sd = j == 0 ? -1 : 1,
                    ph = j == 0 ? 0 : Math.PI;
                var top = new V3(wc.x + sd * chestW * 0.36, wc.y + waistH * 0.4, wc.z);
                var foot = P(sd * chestW * 0.42, footH + Lift(ph), u * 0.1 + Step(ph) * u * 0.1);
                Seg("pbLeg" + j, 0, 3, top, foot + new V3(0, -footH * 0.3, -u * 0.04), thk);
                E("foot" + j, 3, foot, u * 0.3 * limbG, footH, u * 0.4 * limbG);
            }
            Feet(chestW * 0.42 + u * 0.3, u * 0.4, u * 0.1);

            E("pbPlate0", 4, new V3(cc.x - chestW * 0.42, cc.y - chestH * 0.35, cc.z - chestD * 0.78), u * 0.32, u * 0.3, u * 0.2, 0, 4);
            E("pbPlate1", 4, new V3(cc.x + chestW * 0.42, cc.y - chestH * 0.35, cc.z - chestD * 0.78), u * 0.32, u * 0.3, u * 0.2, 0, 4);
            E("pbPlate2", 4, new V3(cc.x, cc.y - chestH * 0.62, cc.z - chestD * 0.7), u * 0.3, u * 0.24, u * 0.2, 0, 4);
            E("pbPlate3", 4, new V3(cc.x, cc.y + chestH * 0.15, cc.z - chestD * 0.82), u * 0.28, u * 0.28, u * 0.18, 0, 4);
            Tail(wc + new V3(0, waistH * 0.1, -chestD * 0.7), new V3(0, 0.2, -1).Norm, u * 0.17, Plan.TailClub > 0);
        }

        /// <summary>
        /// Gem: a slowly turning cut-gem body on two prism legs, prism arms with gem
        /// paws, and crystals growing from its back, longer the more spines the plan has.
        /// </summary>
        void Gem() {
            double bodyW = Math.Min(hx * 0.85, u * 0.66 * g0),
                bodyH = u * 0.68,
                bodyD = u * 0.56 * g0,
                legH = u * 0.38 * limbK;
            var gc = P(Sway(1), legH + bodyH * 0.75, 0);
            double turn = Math.Sin(t * 0.6) * 0.08;
            // Body Y stays up; only the Z hint turns, so the gem rocks about the vertical by up to
            // 0.08 rad.
            var gem = D("pbBodyGem", 1, 5, gc, AY, new V3(Math.Sin(turn), 0, Math.Cos(turn)), bodyW, bodyH, bodyD);
            Body(gem);
            Head = new V3(gc.x, gc.y - bodyH * 0.62 - hy * 0.72 - neck * u * 0.1, hzOff);
            Heart = new V3(gc.x, gc.y - bodyH * 0.15, gc.z + bodyD);
            HeartW = bodyW * 0.6;

            double thk = u * 0.15 * limbG,
                footH = u * 0.12;
            for (int j = 0; j < 2; j++) {
                double sd = j == 0 ? -1 : 1,
                    ph = j == 0 ? 0 : Math.PI;
                var top = new V3(gc.x + sd * bodyW * 0.35, gc.y + bodyH * 0.25, gc.z);
                var foot = P(sd * bodyW * 0.5, footH + Lift(ph), u * 0.1 + Step(ph) * u * 0.12);
                Seg("pbLeg" + j, 2, 6, top, foot + new V3(0, -footH * 0.4, -u * 0.04), thk);
                E("foot" + j, 5, foot, u * 0.22 * limbG, footH, u * 0.27 * limbG, 0, 2);
            }
            Feet(bodyW * 0.5 + u * 0.22, u * 0.27, u * 0.1);

            double armR = u * 0.13 * limbG;
            for (int j = 0; j < 2; j++) {
                double sd = j == 0 ? -1 : 1,
                    ph = j == 0 ? Math.PI : 0;
                var sh = new V3(gc.x + sd * bodyW * 0.7, gc.y - bodyH * 0.25, gc.z);
                var hand = new V3(gc.x + sd * (bodyW + u * 0.18 * limbK), gc.y + bodyH * 0.35,
                    gc.z + u * 0.14 + Step(ph) * u * 0.1);
                Seg("pbArm" + j, 2, 6, sh, hand, armR);
                D("pbPaw" + j, 1, 5, hand, AY, AZ, armR * 1.35, armR * 1.3, armR * 1.35);
                Hand[j] = hand;
                Shoulder[j] = sh;
                HasArms = true;
            }

            // Each spine lengthens every crystal by 15 percent.
            double spine = 1 + 0.15 * Plan.Spines;
            Crystal("pbCrystal0", 6, gc + new V3(0, -bodyH * 0.1, -bodyD * 0.4), new V3(0, -0.75, -0.65), u * 0.7 * spine, u * 0.14);
            Crystal("pbCrystal1", 6, gc + new V3(-bodyW * 0.3, -bodyH * 0.05, -bodyD * 0.35), new V3(-0.45, -0.7, -0.55), u * 0.55 * spine, u * 0.12);
            Crystal("pbCrystal2", 6, gc + new V3(bodyW * 0.3, -bodyH * 0.05, -bodyD * 0.35), new V3(0.45, -0.7, -0.55), u * 0.55 * spine, u * 0.12);
            Crystal("pbCrystal3", 6, gc + new V3(-bodyW * 0.58, -bodyH * 0.3, -bodyD * 0.05), new V3(-0.55, -0.83, -0.1), u * 0.46 * spine, u * 0.11);
            Crystal("pbCrystal4", 6, gc + new V3(bodyW * 0.58, -bodyH * 0.3, -bodyD * 0.05), new V3(0.55, -0.83, -0.1), u * 0.46 * spine, u * 0.11);
        }

        /// <summary>
        /// Slime: a squashing blob on a wide base, a mantle round the head, two bobbing
        /// nubs for hands, two drips running to the floor and two gloss highlights.
        /// </summary>
        void Slime() {
            // A slow squash plus a faster one at twice the walk rate; width grows as height
            // shrinks, so volume looks kept.
            double squash = 0.05 * Math.Sin(t * 1.7) + (moving ? 0.07 * Math.Sin(wp * 2) : 0),
                blobW = Math.Min(hx, u * 1.02 * g0) * (1 + squash),
                blobH = u * 0.72 * (1 - squash),
                blobD = u * 0.92 * g0 * (1 + squash * 0.5),
                footH = u * 0.19;
            var bc = P(0, footH * 1.2 + blobH * 0.82, -u * 0.15);
            var blob = E("pbBodyBlob", 7, bc, blobW, blobH, blobD);
            Body(blob);
            Head = new V3(bc.x, bc.y - blobH * 0.5 - hy * 0.36, hzOff + u * 0.1);
            E("pbMantle", 7, new V3(Head.x, Head.y + u * 0.22, Head.z - hz * 0.5), hx * 0.98, hy * 0.8, hz * 0.7);
            E("foot0", 7, P(0, footH, bc.z - blobD * 0.05), blobW * 1.18, footH, blobD * 1.16);
            Heart = new V3(bc.x, bc.y - blobH * 0.05, bc.z + blobD * 0.97);
            HeartW = blobW * 0.5;

            for (int j = 0; j < 2; j++) {
                double sd = j == 0 ? -1 : 1,
                    bob = Math.Sin(t * 2 + j * 1.7) * 0.15;
                var nub = new V3(bc.x + sd * blobW * 0.95, bc.y - blobH * 0.05 - bob * u, bc.z + u * 0.1);
                D("pbNub" + j, 0, 7, nub, new V3(sd * 0.55, -0.83, 0), AZ, u * 0.22, u * 0.3, u * 0.22);
                Hand[j] = nub + new V3(sd * u * 0.15, -u * 0.2, 0);
                Shoulder[j] = nub;
                HasArms = true;
            }

            for (int j = 0; j < 2; j++) {
                // The two drips mirror each other in x, one in front and one behind.
                double sd = j == 0 ? 1 : -1,
                    zk = j == 0 ? 0.62 : -0.55,
                    xk = j == 0 ? 0.55 : 0.62;
                var top = new V3(bc.x + sd * blobW * xk * 0.92, bc.y + blobH * 0.35, bc.z + blobD * zk * 0.92);
                var bead = new V3(top.x + sd * u * 0.1, F - footH * 1.4, top.z + (zk > 0 ? u * 0.1 : -u * 0.1));
                Seg("pbDrip" + j, 0, 7, top, bead, u * 0.11);
                E("pbDripBead" + j, 7, bead, u * 0.14, u * 0.12, u * 0.14);
            }

            // Shape 5 names no mesh in MeshOf; these are small highlight prims in material 8.
            E("pbGloss0.hl", 8, new V3(bc.x - blobW * 0.36, bc.y - blobH * 0.66, bc.z + blobD * 0.55), u * 0.16, u * 0.07, u * 0.1, 0, 5);
            E("pbGloss1.hl", 8, new V3(bc.x + blobW * 0.62, bc.y - blobH * 0.2, bc.z + blobD * 0.66), u * 0.07, u * 0.05, u * 0.05, 0, 5);
            Feet(blobW * 1.18, blobD * 1.16, bc.z);
        }

        /// <summary>
        /// The mesh of a prim shape as flat x,y,z floats and a triangle index list:
        /// 1 gem, 2 prism, 3 crystal, 4 rock; any other shape has no mesh.
        /// Every mesh here is convex, so winding is forced outward from the centroid.
        /// </summary>
        public static void MeshOf(int shape, int seed, out float[] V, out int[] T) {
            var v = new List<double>();
            var tr = new List<int>();
            switch (shape) {
                case 1: GemMesh(v, tr); break;
                case 2: PrismMesh(v, tr); break;
                case 3: CrystalMesh(v, tr); break;
                case 4: RockMesh(v, tr, seed); break;
                // Shapes with no mesh get empty arrays, and Outward is not run on them.
                default: V = new float[0]; T = new int[0]; return;
            }
            // Fixes winding after construction, so the builders need not keep a consistent order.
            Outward(v, tr);
            V = new float[v.Count];
            for (int j = 0; j < v.Count; j++) V[j] = (float)v[j];
            T = tr.ToArray();
        }

        static int Vx(List<double> v, double x, double y, double z) {
            v.Add(x);
            v.Add(y);
            v.Add(z);
            // Returns the index of the vertex just added.
            return v.Count / 3 - 1;
        }

        /// <summary>An n-gon around the y axis at height y, radius r, phase rot.</summary>
        static int[] Ring(List<double> v, int n, double r, double y, double rot) {
            var o = new int[n];
            for (int j = 0; j < n; j++) {
                double ang = rot + 6.2831853 * j / n;
                o[j] = Vx(v, r * Math.Cos(ang), y, r * Math.Sin(ang));
            }
            return o;
        }

        /// <summary>A zigzag band between two rings, two triangles a quad.</summary>
        static void Band(List<int> t, int[] a, int[] b) {
            int n = a.Length;
            for (int j = 0; j < n; j++) {
                // Wraps around to close the band at the seam.
                int k = (j + 1) % n;
                t.Add(a[j]);
                t.Add(b[j]);
                t.Add(a[k]);
                t.Add(a[k]);
                t.Add(b[j]);
                t.Add(b[k]);
            }
        }

        /// <summary>
        /// A triangle fan from centre c to each edge of ring a, closing the cap.
        /// </summary>
        static void Fan(List<int> t, int c, int[] a) {
            int n = a.Length;
            for (int j = 0; j < n; j++) {
                t.Add(c);
                t.Add(a[j]);
                t.Add(a[(j + 1) % n]);
            }
        }

        /// <summary>A cut gem: an octagonal base widening to a girdle, pointed on top.</summary>
        static void GemMesh(List<double> v, List<int> t) {
            int p = Vx(v, 0, -0.62, 0);
            var sh = Ring(v, 8, 0.56, -0.62, 0);
            var w1 = Ring(v, 8, 1.0, -0.15, Math.PI / 8);
            var w2 = Ring(v, 8, 1.0, -0.02, Math.PI / 8);
            int top = Vx(v, 0, 1, 0);
            Fan(t, p, sh);
            Band(t, sh, w1);
            Band(t, w1, w2);
            Fan(t, top, w2);
        }

        static void PrismMesh(List<double> v, List<int> t) {
            int bot = Vx(v, 0, -1, 0);
            var r0 = Ring(v, 6, 0.62, -1, 0);
            var r1 = Ring(v, 6, 1, -0.72, 0);
            var r2 = Ring(v, 6, 1, 0.72, 0);
            var r3 = Ring(v, 6, 0.62, 1, 0);
            int top = Vx(v, 0, 1, 0);
            Fan(t, bot, r0);
            Band(t, r0, r1);
            Band(t, r1, r2);
            Band(t, r2, r3);
            Fan(t, top, r3);
        }

        static void CrystalMesh(List<double> v, List<int> t) {
            int tip = Vx(v, 0, 1, 0);
            var w = Ring(v, 6, 0.86, 1, 0);
            var root = Ring(v, 6, 1, -0.42, 0);
            int bot = Vx(v, 0, -1, 0);
            Fan(t, tip, w);
            Band(t, w, root);
            Fan(t, bot, root);
        }

        /// <summary>
        /// Icosahedron subdivided once onto the unit sphere, each vertex scaled by a
        /// seeded factor between 0.8 and 1.06: a rough boulder.
        /// </summary>
        static void RockMesh(List<double> v, List<int> t, int seed) {
            double ph = (1 + Math.Sqrt(5)) / 2;
            double[,] pts = { { -1, ph, 0 }, { 1, ph, 0 }, { -1, -ph, 0 }, { 1, -ph, 0 },
                { 0, -1, ph }, { 0, 1, ph }, { 0, -1, -ph }, { 0, 1, -ph },
                { ph, 0, -1 }, { ph, 0, 1 }, { -ph, 0, -1 }, { -ph, 0, 1 } };
            // Twenty faces as index triples into the twelve points above.
            int[] F0 = { 0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10,
                7, 6, 7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6,
                7, 9, 8, 1 };
            for (int j = 0; j < 12; j++) {
                // Normalize the icosahedron points onto the unit sphere.
                double m = Math.Sqrt(pts[j, 0] * pts[j, 0] + pts[j, 1] * pts[j, 1] + pts[j, 2] * pts[j, 2]);
                Vx(v, pts[j, 0] / m, pts[j, 1] / m, pts[j, 2] / m);
            }
            var mid = new Dictionary<long, int>();
            Func<int, int, int> mp = (a, b) => {
                // The key is order-free so the edge a-b and the edge b-a share one midpoint and
                // the mesh stays closed.
                long ky = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (mid.TryGetValue(ky, out int m))
                    return m;
                double x = v[a * 3] + v[b * 3],
                        y = v[a * 3 + 1] + v[b * 3 + 1],
                        z = v[a * 3 + 2] + v[b * 3 + 2];
                // The midpoint is pushed out onto the unit sphere.
                double d = Math.Sqrt(x * x + y * y + z * z);
                m = Vx(v, x / d, y / d, z / d);
                mid[ky] = m;
                return m;
            };
            // Each face splits into three corner triangles and a middle one: 80 in all.
            for (int q = 0; q < F0.Length; q += 3) {
                int a = F0[q],
                    b = F0[q + 1],
                    c = F0[q + 2];
                int ab = mp(a, b),
                    bc = mp(b, c),
                    ca = mp(c, a);
                t.Add(a);
                t.Add(ab);
                t.Add(ca);
                t.Add(b);
                t.Add(bc);
                t.Add(ab);
                t.Add(c);
                t.Add(ca);
                t.Add(bc);
                t.Add(ab);
                t.Add(bc);
                t.Add(ca);
            }

            // Xorshift32 from the seed gives the same boulder for the same seed.
            uint z = (uint)(seed * -1640531535 + 12345);
            for (int j = 0; j < v.Count / 3; j++) {
                z ^= z << 13;
                z ^= z >> 17;
                z ^= z << 5;
                // Scale 0.8 to 1.06, e.g. low bits 32768 give about 0.93.
                double s = 0.8 + 0.26 * ((z & 0xFFFF) / 65535.0);
                v[j * 3] *= s;
                v[j * 3 + 1] *= s;
                v[j * 3 + 2] *= s;
            }
        }

        /// <summary>Flip any face whose winding points at the centroid, so every face winds outward.</summary>
        static void Outward(List<double> v, List<int> t) {
            // The centroid is the mean of all vertices; it lies inside because every mesh here is
            // convex.
            double cx = 0, cy = 0, cz = 0;
            int n = v.Count / 3;
            for (int j = 0; j < n; j++) {
                cx += v[j * 3];
                cy += v[j * 3 + 1];
                cz += v[j * 3 + 2];
            }

            cx /= n;
            cy /= n;
            cz /= n;
            for (int q = 0; q + 2 < t.Count; q += 3) {
                int a = t[q] * 3,
                    b = t[q + 1] * 3,
                    c = t[q + 2] * 3;
                double ux = v[b] - v[a],
                    uy = v[b + 1] - v[a + 1],
                    uz = v[b + 2] - v[a + 2];
                double vx = v[c] - v[a],
                     vy = v[c + 1] - v[a + 1],
                     vz = v[c + 2] - v[a + 2];
                double nx = uy * vz - uz * vy,
                    ny = uz * vx - ux * vz,
                    nz = ux * vy - uy * vx;
                double fx = (v[a] + v[b] + v[c]) / 3 - cx,
                    fy = (v[a + 1] + v[b + 1] + v[c + 1]) / 3 - cy,
                    fz = (v[a + 2] + v[b + 2] + v[c + 2]) / 3 - cz;
                // A normal pointing toward the centroid means inward winding, so swapping two
                // corners flips it.
                if (nx * fx + ny * fy + nz * fz < 0) {
                    int s = t[q + 1];
                    t[q + 1] = t[q + 2];
                    t[q + 2] = s;
                }
            }
        }

        public string Describe() {
            var sb = new StringBuilder(Prims.Count * 24);
            sb.Append(Plan.FormName).Append(": ").Append(Prims.Count).Append(" prims");
            int f = 0;
            // Counts prims with any fur value.
            foreach (var p in Prims) if (p.Fur > 0) f++;
            sb.Append(", ").Append(f).Append(" furred");
            return sb.ToString();
        }
    }
}
