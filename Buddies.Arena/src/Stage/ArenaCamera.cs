/*
 * Drives a Unity camera for a two-fighter arena. Builder methods turn the fighters' positions, the
 * screen aspect and the stage direction into target framings (Shot values), and Tick eases the
 * real camera toward the current wanted shot every frame. Builders go through Mark, which records
 * each shot's kind and side; Go adopts a shot and, when it equals the last marked one, keeps that
 * kind so Reshape can rebuild it and Tick can keep re-aiming close-ups and the win-result shot.
 * The two-fighter broadcast shot is solved numerically, cached until homes or aspect change, and
 * is the starting point of every Push-based shot. Go must run once before Tick moves anything.
 */
using System;
using System.Collections.Generic;
using Buddies.Arena.Fighters;
using Buddies.Arena.Kit;
using UnityEngine;

namespace Buddies.Arena.Stage
{
    /// <summary>The arena's cameraman.</summary>
    public sealed class ArenaCamera
    {
        /// <summary>
        /// Screen layout for the broadcast two-shot. Gap is each fighter's horizontal offset from
        /// screen centre in 0..1 UV units, V is their shared vertical UV, and Pitch and Fov are in
        /// degrees, with Fov vertical.
        /// </summary>
        public struct Framing
        {
            public float Gap;
            public float V;
            public float Pitch;
            public float Fov;
        }

        /// <summary>
        /// Chosen by Landscape, so any Aspect of 1 or more uses LANDSCAPE. Reading this property
        /// does not invalidate the broadcast cache; BroadcastCore checks Aspect itself.
        /// </summary>
        public ArenaCamera.Framing Frame
        {
            get
            {
                if (!(Landscape))
                {
                    return PORTRAIT;
                }
                return LANDSCAPE;
            }
        }

        /// <summary>
        /// Stage supplies the reference direction, ground height and solids used in Tick. P0 is
        /// framed on the left and P1 on the right in the broadcast shot; most builders dereference
        /// both without null checks.
        /// </summary>
        public ArenaStage Stage;
        public FighterView P0;
        public FighterView P1;

        public bool Landscape
        {
            get
            {
                // Aspect is width over height, so a square screen counts as landscape.
                return Aspect >= 1f;
            }
        }

        public readonly Camera Cam;

        public ArenaCamera(Camera cam)
        {
            Cam = cam;
        }

        /// <summary>
        /// MAX_YAW and 34 are passed as the FOV argument of several single-fighter shots below.
        /// SHAKE_YAW and SHAKE_ROLL carry the same 2.5 and 1 degree amplitudes that Tick writes as
        /// literals.
        /// </summary>
        public const float MAX_YAW = 30f;
        public const float SHAKE_YAW = 2.5f;
        public const float SHAKE_ROLL = 1f;
        public const float TRAUMA_DECAY = 1.6f;
        /// <summary>
        /// While Hold is true, Go, Trauma and Punch return at once, and Tick stops re-aiming the
        /// tracked close-up and win-result shots. Drag, Pinch and the springs keep running.
        /// </summary>
        public bool Hold;
        public float ShakeScale = 1f;
        public float ShakeGain = 1f;
        public float PunchGain = 1f;
        /// <summary>
        /// The wanted shot that Tick springs toward. The unsuffixed fields below are the live
        /// values, and each one with a V suffix is its spring velocity.
        /// </summary>
        private Shot _want;
        private Vector3 _tgt;
        private Vector3 _tgtV;
        private float _yaw;
        private float _yawV;
        private float _pitch;
        private float _pitchV;
        private float _dist;
        private float _distV;
        private float _fov;
        private float _fovV;
        private float _roll;
        /// <summary>
        /// _trauma stays in 0..1 and drives shake quadratically. _punch is a fractional FOV
        /// narrowing that halves every 0.1 s. _t is accumulated real time used to sample the shake
        /// noise.
        /// </summary>
        private float _trauma;
        private float _punch;
        private float _t;
        private bool _init;
        /// <summary>
        /// The projection uses this width-over-height ratio, so it must match the real screen. The
        /// default is a wide landscape ratio.
        /// </summary>
        public float Aspect = 2.3333333f;
        public const float MAX_YAW_RATE = 120f;
        public const float CENTRE_H = 1.15f;
        /// <summary>
        /// Cache for BroadcastCore. It stores the solved shot together with the two homes and the
        /// aspect it was solved for; any change to those three triggers a re-solve.
        /// </summary>
        private Shot _broad;
        private bool _broadOk;
        private Vector3 _broadH0;
        private Vector3 _broadH1;
        private float _broadAspect;
        public bool BroadcastSolved
        {
            get;
            private set;
        }

        /// <summary>
        /// Tags which builder produced a shot. Reshape uses the tag to rebuild the same kind of
        /// shot, and None means the current shot came from outside the builders.
        /// </summary>
        private enum Kind : byte
        {
            None,
            Broadcast,
            Attack,
            Impact,
            Heavy,
            UltWide,
            Establish,
            CutIn,
            Intro,
            Ko,
            Win,
            WinResult,
            CloseUp,
        }

        /// <summary>
        /// _last* is written by every Mark call, even for shots never passed to Go. _go* is what Go
        /// accepted. Side -1 means the shot is not tied to one fighter.
        /// </summary>
        private ArenaCamera.Kind _lastKind;
        private ArenaCamera.Kind _goKind;
        private int _lastSide;
        private int _goSide;
        private Shot _lastShot;
        private Shot Mark(ArenaCamera.Kind k, int side, Shot s)
        {
            _lastKind = k;
            _lastSide = side;
            _lastShot = s;
            return s;
        }

        private static bool Same(Shot a, Shot b)
        {
            // Exact float equality is used on purpose: a shot counts as the same only if it is the
            // very value a builder returned. Roll is not compared.
            return (((((a.Target == b.Target) && a.Yaw == b.Yaw) && a.Pitch == b.Pitch) && a.Dist == b.Dist) && a.Fov == b.Fov) && a.Omega == b.Omega;
        }

        public Shot Want
        {
            get
            {
                return _want;
            }
        }

        /// <summary>
        /// The horizontal reference from which every Shot yaw is measured. It falls back to
        /// Vector3.back when no stage is set.
        /// </summary>
        private Vector3 Toward
        {
            get
            {
                if (Stage == null)
                {
                    return Vector3.back;
                }
                return Stage.Toward;
            }
        }

        /// <summary>
        /// Adopts s as the wanted shot. If s equals the last marked builder result, its kind and
        /// side are remembered so Reshape and Tick can regenerate it. Any other shot clears the
        /// kind to None, which turns off that tracking.
        /// </summary>
        public void Go(Shot s, bool cut = false)
        {
            if (Hold)
            {
                return;
            }
            _want = s;
            if (Same(s, _lastShot))
            {
                _goKind = _lastKind;
                _goSide = _lastSide;
            }
            else
            {
                _goKind = ArenaCamera.Kind.None;
            }
            // A cut, or the very first call, snaps every live value to the shot and zeroes the
            // spring velocities so no easing runs. Without the first-call snap, Tick would spring
            // from all-zero state.
            if (cut || !_init)
            {
                _tgt = s.Target;
                _yaw = s.Yaw;
                _pitch = s.Pitch;
                _dist = s.Dist;
                _fov = s.Fov;
                _roll = s.Roll;
                _tgtV = Vector3.zero;
                _yawV = _pitchV = _distV = _fovV = 0f;
                _init = true;
            }
        }

        public void Trauma(float add)
        {
            if (Hold)
            {
                return;
            }
            // Trauma adds up and saturates at 1. Two hits of 0.7 give 1, not 1.4.
            _trauma = Mathf.Clamp01(_trauma + add);
        }

        public void Punch(float frac)
        {
            if (Hold)
            {
                return;
            }
            // Punch keeps the strongest pending value instead of adding. A 0.2 punch that arrives
            // while 0.3 is still decaying is ignored.
            _punch = Mathf.Max(_punch, frac * PunchGain);
        }

        private float _dragYaw;
        private float _dragPitch;
        /// <summary>
        /// The idle timer starts past Tick's 1.2 s threshold, so no drag offset is held at startup.
        /// _near is a scratch list refilled by the stage's solid queries.
        /// </summary>
        private float _dragIdle = 9f;
        private float _zoom = 1f;
        private readonly List<int> _near = new List<int>(8);
        /// <summary>
        /// Drag offsets accumulate on top of the wanted yaw and pitch, within ±35° of yaw and
        /// -10..12° of pitch. Resetting the idle timer holds the offsets until 1.2 s pass without
        /// input.
        /// </summary>
        public void Drag(float dYaw, float dPitch)
        {
            _dragYaw = Mathf.Clamp(_dragYaw + dYaw, -35f, 35f);
            _dragPitch = Mathf.Clamp(_dragPitch + dPitch, -10f, 12f);
            _dragIdle = 0f;
        }

        public void Pinch(float k)
        {
            // Tick divides the wanted distance by _zoom, so values up to 1.25 bring the camera
            // closer and values down to CLOSE_FRAC (0.8) push it back to 1.25 times the distance.
            _zoom = Mathf.Clamp(_zoom * k, CLOSE_FRAC, 1.25f);
            _dragIdle = 0f;
        }

        /// <summary>
        /// Projects p for an eye at (ex,ey,ez) whose forward is (sin yaw·cos pitch, -sin pitch, cos
        /// yaw·cos pitch), so positive pitch looks down. It returns screen UV with 0.5 at centre
        /// and z as depth along the view. A point straight ahead gives u = v = 0.5, and a point at
        /// depth z offset sideways by z·tanV·aspect gives u = 1.
        /// </summary>
        private static void Proj(Vector3 p, double ex, double ey, double ez, double yaw, double pitch, double tanV, double aspect, out double u, out double v, out double z)
        {
            double sy = Math.Sin(yaw);
            double cy = Math.Cos(yaw);
            double sp = Math.Sin(pitch);
            double cp = Math.Cos(pitch);
            double dx = p.x - ex;
            double dy = p.y - ey;
            double dz = p.z - ez;
            double rx = (dx * cy) - (dz * sy);
            double uy = ((dx * sy * sp) + (dy * cp)) + (dz * cy * sp);
            z = ((dx * sy * cp) - (dy * sp)) + (dz * cy * cp);
            u = 0.5 + ((0.5 * rx) / ((z * tanV) * aspect));
            v = 0.5 + ((0.5 * uy) / (z * tanV));
        }

        /// <summary>
        /// Finds the eye position and yaw, at a fixed pitch and FOV, that place world point a at
        /// screen UV sa and b at sb. It uses damped Newton iterations on four equations in four
        /// unknowns. eye and yaw carry in the initial guess and are overwritten only on success.
        /// </summary>
        public bool SolveTwo(Vector3 a, Vector3 b, Vector2 sa, Vector2 sb, float pitchDeg, float fovDeg, ref Vector3 eye, ref double yaw)
        {
            double pitch = pitchDeg * Mathf.Deg2Rad;
            double tanV = Math.Tan((fovDeg * 0.5) * (Mathf.Deg2Rad));
            double asp = Aspect;
            double[] x = new double[]
            {
                eye.x,
                eye.y,
                eye.z,
                yaw
            };
            double[] F = new double[4];
            double[] P = new double[4];
            double[,] J = new double[4, 5];
            double[] T = new double[4];
            // Writes the four UV residuals into o. It reports failure when either point is 0.5 or
            // less in front of the eye, which keeps the projection away from the divide-by-depth
            // blow-up.
            Func<double[], double[], bool> eval = delegate(double[] v, double[] o)
            {
                double u;
                double vv;
                double z1;
                Proj(a, v[0], v[1], v[2], v[3], pitch, tanV, asp, out u, out vv, out z1);
                double u2;
                double v2;
                double z2;
                Proj(b, v[0], v[1], v[2], v[3], pitch, tanV, asp, out u2, out v2, out z2);
                o[0] = u - sa.x;
                o[1] = vv - sa.y;
                o[2] = u2 - sb.x;
                o[3] = v2 - sb.y;
                return (z1 > 0.5) && (z2 > 0.5);
            };
            // At most 48 Newton iterations. The loop stops early when the squared residual falls
            // below 1e-12 or when the line search cannot lower it.
            int it = 0;
            while (it < 48)
            {
                if (!(eval(x, F)))
                {
                    return false;
                }
                double cost = ((((F[0] * F[0]) + (F[1] * F[1])) + (F[2] * F[2])) + (F[3] * F[3]));
                if (cost < 1E-12)
                {
                    break;
                }
                int j = 0;
                while (j < 4)
                {
                    // Forward-difference Jacobian with a 0.001 step for the three position
                    // unknowns and 0.0001 for yaw in radians. Column 4 then holds the negated
                    // residual, forming the augmented system J·d = -F.
                    double h = (j < 3) ? 0.001 : 0.0001;
                    int k = 0;
                    while (k < 4)
                    {
                        T[k] = x[k];
                        k++;
                    }
                    T[j] = T[j] + h;
                    eval(T, P);
                    int r = 0;
                    while (r < 4)
                    {
                        J[r, j] = (P[r] - F[r]) / h;
                        r++;
                    }
                    j++;
                }
                int r2 = 0;
                while (r2 < 4)
                {
                    J[r2, 4] = -F[r2];
                    r2++;
                }
                // Gauss-Jordan elimination with partial pivoting. Afterwards J is diagonal and
                // each unknown's step is column 4 divided by its diagonal entry. A near-zero pivot
                // means the two points cannot be placed independently, and the solve fails.
                int col = 0;
                while (col < 4)
                {
                    int piv = col;
                    int i = col + 1;
                    while (i < 4)
                    {
                        if (Math.Abs(J[i, col]) > Math.Abs(J[piv, col]))
                        {
                            piv = i;
                        }
                        i++;
                    }
                    if (Math.Abs(J[piv, col]) < 1E-12)
                    {
                        return false;
                    }
                    if (piv != col)
                    {
                        int c = 0;
                        while (c < 5)
                        {
                            double tmp = J[col, c];
                            J[col, c] = J[piv, c];
                            J[piv, c] = tmp;
                            c++;
                        }
                    }
                    int r3 = 0;
                    while (r3 < 4)
                    {
                        if (r3 != col)
                        {
                            double f = J[r3, col] / J[col, col];
                            int c2 = col;
                            while (c2 < 5)
                            {
                                J[r3, c2] = J[r3, c2] - (f * J[col, c2]);
                                c2++;
                            }
                        }
                        r3++;
                    }
                    col++;
                }
                // The four values are the step for eye x, y, z and yaw, in the order of x[].
                double dYaw = J[0, 4] / J[0, 0];
                double dPit = J[1, 4] / J[1, 1];
                double dDol = J[2, 4] / J[2, 2];
                double dLift = J[3, 4] / J[3, 3];
                // Caps the first trial step so no position component moves more than 3 units and
                // yaw moves no more than 0.2 rad. For example, a largest position step of 6 with a
                // yaw step of 0.1 gives maxStep 2 and step 0.5, moving 3 units.
                double maxStep = Math.Max(1.0, Math.Max(Math.Max(Math.Abs(dYaw), Math.Abs(dPit)), Math.Abs(dDol)) / 3.0);
                maxStep = Math.Max(maxStep, Math.Abs(dLift) / 0.2);
                double step = 1.0 / maxStep;
                bool moved = false;
                int ls = 0;
                // Backtracking line search: up to 14 halvings, taking the first step that keeps
                // both points in front and lowers the cost. The smallest trial is 2^-13 of the
                // capped step.
                while (ls < 14)
                {
                    T[0] = x[0] + (dYaw * step);
                    T[1] = x[1] + (dPit * step);
                    T[2] = x[2] + (dDol * step);
                    T[3] = x[3] + (dLift * step);
                    if ((eval(T, P)) && ((((P[0] * P[0]) + (P[1] * P[1])) + (P[2] * P[2])) + (P[3] * P[3])) < cost)
                    {
                        moved = true;
                        break;
                    }
                    step *= 0.5;
                    ls++;
                }
                if (!moved)
                {
                    break;
                }
                int k2 = 0;
                while (k2 < 4)
                {
                    x[k2] = T[k2];
                    k2++;
                }
                it++;
            }
            // The solve also counts as failed when the summed absolute UV error stays above 0.002,
            // even if the loop ended because it stalled.
            eval(x, F);
            if (Math.Abs(F[0]) + Math.Abs(F[1]) + Math.Abs(F[2]) + Math.Abs(F[3]) > 0.002)
            {
                return false;
            }
            eye = new Vector3((float)(x[0]), (float)(x[1]), (float)(x[2]));
            yaw = x[3];
            return true;
        }

        /// <summary>
        /// Converts a solved eye and yaw into the Shot form of target, yaw relative to Toward and
        /// distance. The target sits on the view ray at mid's depth (at least 2 units out), so
        /// EyeOf on the result gives back roughly this eye.
        /// </summary>
        private Shot ShotFromEye(Vector3 eye, double yaw, float pitchDeg, float fov, Vector3 mid, float omega)
        {
            float pitch = pitchDeg * Mathf.Deg2Rad;
            Vector3 dir = new Vector3((float)(Math.Sin(yaw) * (double)(Mathf.Cos(pitch))), -(Mathf.Sin(pitch)), (float)(Math.Cos(yaw) * (double)(Mathf.Cos(pitch))));
            float dist = Mathf.Max(2f, Vector3.Dot(mid - eye, dir));
            Vector3 tgt = eye + (dir * dist);
            Vector3 back = -dir;
            back.y = 0f;
            back.Normalize();
            float wantYaw = Vector3.SignedAngle(this.Toward, back, Vector3.up);
            return Shot.Of(tgt, wantYaw, pitchDeg, dist, fov, omega);
        }

        public Vector3 EyeOf(Shot s)
        {
            // Slerping between a horizontal unit vector and up with t = pitch/90 raises it by
            // exactly pitch degrees, because the two are perpendicular. A pitch of 90 or more puts
            // the eye straight above the target.
            Vector3 rel = Quaternion.AngleAxis(s.Yaw, Vector3.up) * this.Toward;
            rel = Vector3.Slerp(rel, Vector3.up, Mathf.Clamp01(s.Pitch / 90f)).normalized;
            return s.Target + (rel * s.Dist);
        }

        /// <summary>
        /// Frames one subject of the given height so it fills frac of the screen height, with point
        /// p at screen UV s. The camera is placed on the side pointed to by from (flattened) and
        /// pitched by pitch degrees. The returned target is p shifted so that, when the camera
        /// looks at the target, p appears at s.
        /// </summary>
        public Shot Single(Vector3 p, float height, float frac, Vector2 s, Vector3 from, float pitch, float fov, float omega)
        {
            float v = Mathf.Tan((fov * 0.5f) * Mathf.Deg2Rad);
            // Distance at which height spans frac of the vertical view. For example, height 2.4,
            // frac 0.5 and fov 30 give tan 15° ≈ 0.268 and a distance of about 8.96. Frac is
            // floored at 0.05 to avoid dividing by zero.
            float dist = height / ((2f * Mathf.Max(0.05f, frac)) * v);
            Vector3 flat = from;
            flat.y = 0f;
            if (flat.sqrMagnitude < 1E-06f)
            {
                flat = this.Toward;
            }
            flat.Normalize();
            Vector3 rel = -(Vector3.Slerp(flat, Vector3.up, Mathf.Clamp01(pitch / 90f)).normalized);
            Vector3 right = Vector3.Cross(Vector3.up, rel).normalized;
            Vector3 up = Vector3.Cross(rel, right);
            // Moving the target opposite to the desired screen offset puts p off-centre. s.x above
            // 0.5 shifts the target left, so p shows right of centre, and Aspect scales the
            // horizontal part.
            Vector3 eye = p - (right * (((s.x - 0.5f) * 2f) * dist * v * Aspect)) - (up * (((s.y - 0.5f) * 2f) * dist * v));
            return Shot.Of(eye, Vector3.SignedAngle(this.Toward, flat, Vector3.up), pitch, dist, fov, omega);
        }

        /// <summary>
        /// Fighter centre: home raised by CENTRE_H. The suffixed variants below also scale the
        /// height by the fighter's Growth, and the Body variants add 2.4 times the family's Hover
        /// value.
        /// </summary>
        private Vector3 C(int side)
        {
            return ((side == 0) ? P0 : P1).Home + (Vector3.up * CENTRE_H);
        }

        private Vector3 Body(int side)
        {
            FighterView f = ((side == 0) ? P0 : P1);
            return C(side) + (Vector3.up * Buddies.Arena.Kit.FamilyStyle.Hover(f.Family) * 2.4f);
        }

        private Vector3 Mid
        {
            get
            {
                return (C(0) + C(1)) * 0.5f;
            }
        }

        /// <summary>
        /// Growth factor for a side, or 1 when that fighter is missing.
        /// </summary>
        private float G(int side)
        {
            FighterView f = Of(side);
            if (f == null)
            {
                return 1f;
            }
            return f.Growth;
        }

        private Vector3 CS(int side)
        {
            return Of(side).Home + (Vector3.up * CENTRE_H) * G(side);
        }

        private Vector3 BodyS(int side)
        {
            FighterView f = Of(side);
            return CS(side) + (Vector3.up * (Buddies.Arena.Kit.FamilyStyle.Hover(f.Family) * 2.4f * G(side)));
        }

        private FighterView Of(int side)
        {
            if (side != 0)
            {
                return P1;
            }
            return P0;
        }

        /// <summary>
        /// The fighter anchor's local -Z, flattened to the ground plane. It falls back to
        /// Vector3.back when that axis points almost straight up or down. Single-fighter shots
        /// start their camera direction from this.
        /// </summary>
        private static Vector3 Face(FighterView f)
        {
            Vector3 v = f.Anchor.rotation * Vector3.back;
            v.y = 0f;
            if (!(v.sqrMagnitude > 1E-06f))
            {
                return Vector3.back;
            }
            return v.normalized;
        }

        public Shot Broadcast()
        {
            return Mark(ArenaCamera.Kind.Broadcast, -1, this.BroadcastCore());
        }

        private Shot BroadcastCore()
        {
            // The cache is reused only while both homes match exactly and the aspect is within
            // 0.0001 of the cached one.
            if ((((_broadOk && _broadH0 == P0.Home) && _broadH1 == P1.Home) && Mathf.Abs(_broadAspect - Aspect) < 0.0001f))
            {
                return _broad;
            }
            Buddies.Arena.Stage.ArenaCamera.Framing fr = Frame;
            Vector3 a = C(0);
            Vector3 b = C(1);
            // Both centres are set to their mean height so the solve asks for a level pair. fwd is
            // Toward with its component along the fighters' line removed, which makes the initial
            // guess view the pair side-on.
            float ch = (a.y + b.y) * 0.5f;
            a.y = ch;
            b.y = ch;
            Vector3 mid = (a + b) * 0.5f;
            Vector3 across = b - a;
            across.y = 0f;
            float half = Mathf.Max(0.5f, across.magnitude * 0.5f);
            across.Normalize();
            Vector3 fwd = Toward - (Vector3.Dot(Toward, across) * across);
            fwd.y = 0f;
            fwd = (fwd.sqrMagnitude > 1E-06f) ? fwd.normalized : Vector3.back;
            double tanV = Math.Tan((fr.Fov * 0.5) * (Mathf.Deg2Rad));
            double pitch = fr.Pitch * Mathf.Deg2Rad;
            // Closed-form initial guess: the distance at which the half separation appears Gap off
            // centre, and the vertical offset that puts them at V. For example, in landscape with
            // a half separation of 3: tanV ≈ 0.240, dist ≈ 14.9, lift ≈ -0.79, along ≈ 14.6, rise
            // ≈ 3.1.
            double dist = half / (2.0 * fr.Gap * tanV * Aspect);
            double lift = ((2.0 * (fr.V - 0.5)) * dist) * tanV;
            float along = (float)((dist * Math.Cos(pitch)) + (lift * Math.Sin(pitch)));
            float rise = (float)((dist * Math.Sin(pitch)) - (lift * Math.Cos(pitch)));
            Vector3 eyePos = mid + (fwd * along) + (Vector3.up * rise);
            // Yaw in the SolveTwo convention for viewing along -fwd. P0 is asked to land left of
            // centre and P1 right, at the same height.
            double ryaw = Math.Atan2(-fwd.x, -fwd.z);
            Vector2 sa = new Vector2(0.5f - fr.Gap, fr.V);
            Vector2 sb = new Vector2(0.5f + fr.Gap, fr.V);
            this.BroadcastSolved = this.SolveTwo(a, b, sa, sb, fr.Pitch, fr.Fov, ref eyePos, ref ryaw);
            if (this.BroadcastSolved)
            {
                _broad = this.ShotFromEye(eyePos, ryaw, fr.Pitch, fr.Fov, mid, 3.2f);
            }
            else
            {
                Debug.LogWarning("[ARENA] the broadcast two-shot did not solve (aspect " + Aspect.ToString("0.000") + ") -- the fallback framing");
                // Fallback: a shot centred on the midpoint at zero yaw, at least 8 units out, with
                // a 6° wider FOV. The cache is still filled below, so a failed solve is not
                // retried until homes or aspect change.
                _broad = Shot.Of(mid, 0f, fr.Pitch, Mathf.Max(8f, along), fr.Fov + 6f, 3.2f);
            }
            _broadOk = true;
            _broadH0 = P0.Home;
            _broadH1 = P1.Home;
            _broadAspect = Aspect;
            return _broad;
        }

        /// <summary>
        /// Calls Broadcast, which re-marks the broadcast kind as the last shot. Calling it between
        /// a builder and Go makes Go treat that builder's shot as unrecognised.
        /// </summary>
        public Vector3 BroadcastEye
        {
            get
            {
                return EyeOf(this.Broadcast());
            }
        }

        /// <summary>
        /// Returns a heading in radians for side's fighter. The direction to the broadcast eye is
        /// turned 62° either way, and the option pointing more toward the rival is kept, so the
        /// fighter faces partly toward the camera and partly toward the opponent.
        /// </summary>
        public float FacingFor(int side)
        {
            FighterView me = Of(side);
            FighterView rival = Of(1 - side);
            Vector3 camRel = BroadcastEye - me.Home;
            camRel.y = 0f;
            camRel.Normalize();
            Vector3 toRival = rival.Home - me.Home;
            toRival.y = 0f;
            toRival.Normalize();
            Vector3 a = Quaternion.AngleAxis(ArenaCamera.FACE_DEG, Vector3.up) * camRel;
            Vector3 b = Quaternion.AngleAxis(-62f, Vector3.up) * camRel;
            Vector3 dir = (Vector3.Dot(a, toRival) >= Vector3.Dot(b, toRival)) ? a : b;
            return Mathf.Atan2(-dir.x, -dir.z);
        }

        public const float CHEAT_DEG = 28f;
        public const float FACE_DEG = 62f;

        /// <summary>
        /// Expresses an eye and look point as a Shot targeting lookAt. Distance is at least 0.5 and
        /// pitch is the elevation in degrees (57.29578 per radian). Yaw is 0 when the eye is
        /// directly above.
        /// </summary>
        public Shot Aim(Vector3 eye, Vector3 lookAt, float fov, float omega)
        {
            Vector3 off = eye - lookAt;
            float dist = Mathf.Max(0.5f, off.magnitude);
            Vector3 flat = off;
            flat.y = 0f;
            float pitch = Mathf.Atan2(off.y, Mathf.Max(0.0001f, flat.magnitude)) * 57.29578f;
            float yaw = (flat.sqrMagnitude > 1E-06f) ? Vector3.SignedAngle(this.Toward, flat.normalized, Vector3.up) : 0f;
            return Shot.Of(lookAt, yaw, pitch, dist, fov, omega);
        }

        /// <summary>
        /// Projects p through shot s, matching Proj but built from the Shot: x and y are screen UV
        /// with 0.5 at centre, and z is depth along the view direction.
        /// </summary>
        public Vector3 ProjectUv(Shot s, Vector3 p)
        {
            Vector3 eye = EyeOf(s);
            Vector3 aim = (s.Target - eye).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, aim).normalized;
            Vector3 up = Vector3.Cross(aim, right);
            Vector3 d = p - eye;
            float depth = Vector3.Dot(d, aim);
            float v = Mathf.Tan((s.Fov * 0.5f) * Mathf.Deg2Rad);
            return new Vector3(0.5f + ((0.5f * Vector3.Dot(d, right)) / ((depth * v) * Aspect)), 0.5f + ((0.5f * Vector3.Dot(d, up)) / (depth * v)), depth);
        }

        public const float PORTRAIT_EDGE = 0.016f;
        public const float PORTRAIT_PUSH = 0.35f;

        /// <summary>
        /// Builds a variation of the broadcast shot. In portrait a forward push is tamed: dolly and
        /// any FOV narrowing are scaled by 0.35, the pan is dropped and the lowering is halved. For
        /// example, Impact's 0.1 dolly becomes 0.035.
        /// </summary>
        private Shot Push(float dolly, float lower, Vector3 panTo, float pan, float lift, float dFov, float omega)
        {
            if (!(Landscape) && dolly > 0f)
            {
                dolly *= PORTRAIT_PUSH;
                pan = 0f;
                lower *= 0.5f;
                if (dFov < 0f)
                {
                    dFov *= PORTRAIT_PUSH;
                }
            }
            Shot s = this.PushAt(dolly, lower, panTo, pan, lift, dFov, omega);
            // Only in portrait, pushing in, with both fighters set, and with at least one fighter
            // FaceOn: the dolly (and any FOV narrowing) is halved up to six times until both
            // fighters' outer edges stay at least 0.016 UV inside the frame.
            if ((((!(Landscape) && dolly > 0f) && P0 != null) && P1 != null))
            {
                if ((P0.FaceOn || P1.FaceOn))
                {
                    int tries = 0;
                    while (((tries < 6) && (EdgeMargin(s) < 0.016f)))
                    {
                        dolly *= 0.5f;
                        if (dFov < 0f)
                        {
                            dFov *= 0.5f;
                        }
                        s = this.PushAt(dolly, lower, panTo, pan, lift, dFov, omega);
                        tries++;
                    }
                }
            }
            return s;
        }

        private Shot PushAt(float dolly, float lower, Vector3 panTo, float pan, float lift, float dFov, float omega)
        {
            Shot b = this.Broadcast();
            Vector3 eye = EyeOf(b);
            // Dolly is the fraction of the way the eye moves toward the fighters' midpoint. Lower
            // drops it, so a negative lower raises it. The target blends toward panTo by pan and
            // is then lifted, and dFov is added to the broadcast FOV.
            eye = Vector3.Lerp(eye, Mid, dolly) + (Vector3.down * lower);
            Vector3 t = Vector3.Lerp(b.Target, panTo, pan) + (Vector3.up * lift);
            return this.Aim(eye, t, b.Fov + dFov, omega);
        }

        /// <summary>
        /// Smallest distance, in UV, between either fighter's outer side and its screen edge. The
        /// outer sides are the centres pushed apart by HalfWidth along the line between homes. A
        /// negative result means a fighter is partly off screen, and 1 is returned when the homes
        /// coincide.
        /// </summary>
        private float EdgeMargin(Shot s)
        {
            Vector3 across = P1.Home - P0.Home;
            across.y = 0f;
            if (across.sqrMagnitude < 1E-06f)
            {
                return 1f;
            }
            across.Normalize();
            float l = this.ProjectUv(s, C(0) - (across * P0.HalfWidth)).x;
            float rr = this.ProjectUv(s, C(1) + (across * P1.HalfWidth)).x;
            return Mathf.Min(l, 1f - rr);
        }

        /// <summary>
        /// The Push builders differ only in their arguments: dolly, lower, pan point, pan, lift,
        /// FOV change and spring rate. For example, Attack pushes in 7%, drops 0.3, pans 10% toward
        /// the attacker, narrows the FOV by 1° and settles at rate 5.
        /// </summary>
        public Shot Attack(int side)
        {
            return Mark(ArenaCamera.Kind.Attack, side, this.Push(0.07f, 0.3f, C(side), 0.1f, 0f, -1f, 5f));
        }

        public Shot Impact(int targetSide)
        {
            return Mark(ArenaCamera.Kind.Impact, targetSide, this.Push(0.1f, 0.5f, C(targetSide), 0.13f, 0f, -1.5f, 6f));
        }

        /// <summary>
        /// Heavy barely dollies but drops the eye 2.2, lifts the target 0.35 and widens the FOV by
        /// 2°.
        /// </summary>
        public Shot Heavy(int side)
        {
            return Mark(ArenaCamera.Kind.Heavy, side, this.Push(0.05f, 2.2f, C(side), 0.08f, PORTRAIT_PUSH, 2f, 4f));
        }

        /// <summary>
        /// Negative lower raises the eye: 1.2 here and 8 for Establish. Both aim at the midpoint
        /// with a 6° wider FOV, and Establish uses a slow spring rate of 1.6.
        /// </summary>
        public Shot UltWide(int side)
        {
            return Mark(ArenaCamera.Kind.UltWide, side, this.Push(-0.14f, -1.2f, Mid, 0f, 0.5f, 6f, 3.5f));
        }

        public Shot Establish()
        {
            return Mark(ArenaCamera.Kind.Establish, -1, this.Push(-0.6f, -8f, Mid, 0f, 0.3f, 6f, TRAUMA_DECAY));
        }

        public Shot CutIn(int side)
        {
            return Mark(ArenaCamera.Kind.CutIn, side, CutInCore(side));
        }

        private Shot CutInCore(int side)
        {
            FighterView f = Of(side);
            // The camera side starts from the fighter's facing and turns 25% toward the broadcast
            // eye, so the shot keeps some continuity with the main view.
            Vector3 toCam = Vector3.Slerp(Face(f), (BroadcastEye - f.Home).normalized, 0.25f);
            float bodyH = 2.4f * G(side);
            Vector3 chest = f.CenterWorld;
            // The chest is kept at least half the body height above home, so a crouching or
            // falling pose does not drag the framing to the floor.
            chest.y = Mathf.Max(chest.y, f.Home.y + bodyH * 0.5f);
            if (!(Landscape))
            {
                // In portrait the chest is framed at half the screen height; in landscape the head
                // is framed at 78% and placed slightly above centre. Both use a 5° pitch, a 30°
                // FOV and a fast spring rate of 12.
                return this.Single(chest, bodyH, 0.5f, new Vector2(0.5f, 0.56f), toCam, 5f, MAX_YAW, 12f);
            }
            Vector3 head = f.HeadWorld;
            head.y = Mathf.Max(head.y, chest.y);
            return this.Single(head, bodyH, 0.78f, new Vector2(0.5f, 0.56f), toCam, 5f, MAX_YAW, 12f);
        }

        public Shot Intro(int side)
        {
            return Mark(ArenaCamera.Kind.Intro, side, IntroCore(side));
        }

        private Shot IntroCore(int side)
        {
            FighterView f = Of(side);
            // The camera side turns 35% from the fighter's facing toward the broadcast eye.
            // Landscape frames the hovering body at 44% of the screen height; portrait frames the
            // centre at 30% with a 34° FOV.
            Vector3 toCam = Vector3.Slerp(Face(f), (BroadcastEye - f.Home).normalized, PORTRAIT_PUSH);
            if (Landscape)
            {
                return this.Single(BodyS(side), 2.4f * G(side), 0.44f, new Vector2(0.5f, 0.45f), toCam, 8f, MAX_YAW, 3f);
            }
            return this.Single(CS(side), 2.4f * G(side), 0.3f, new Vector2(0.5f, 0.52f), toCam, 8f, 34f, 3f);
        }

        public Shot Ko(int fallen)
        {
            return Mark(ArenaCamera.Kind.Ko, fallen, KoCore(fallen));
        }

        private Shot KoCore(int fallen)
        {
            FighterView f = Of(fallen);
            Vector3 toCam = Vector3.Slerp(Face(f), (BroadcastEye - f.Home).normalized, 0.5f);
            // Here G is the growth factor itself, so the body height is 2.4 times it and the aim
            // point is 0.7 times it above home. A steep 24° pitch looks down at the fallen
            // fighter.
            float bodyH = G(fallen);
            if (Landscape)
            {
                return this.Single(f.Home + Vector3.up * (0.7f * bodyH), 2.4f * bodyH, 0.34f, new Vector2(0.5f, 0.5f), toCam, 24f, 32f, 2.4f);
            }
            return this.Single(f.Home + Vector3.up * (0.7f * bodyH), 2.4f * bodyH, 0.22f, new Vector2(0.5f, 0.52f), toCam, 24f, 34f, 2.4f);
        }

        public Shot Win(int side)
        {
            return Mark(ArenaCamera.Kind.Win, side, WinCore(side));
        }

        private Shot WinCore(int side)
        {
            FighterView f = Of(side);
            // Same construction as the intro, with a 30% turn toward the broadcast eye, the aim
            // point raised by a tenth of the growth factor, and a 10° pitch.
            Vector3 toCam = Vector3.Slerp(Face(f), (BroadcastEye - f.Home).normalized, 0.3f);
            float bodyH = G(side);
            if (Landscape)
            {
                return this.Single(BodyS(side) + Vector3.up * (0.1f * bodyH), 2.4f * bodyH, 0.44f, new Vector2(0.5f, 0.45f), toCam, 10f, 32f, 3.2f);
            }
            return this.Single(CS(side) + Vector3.up * (0.1f * bodyH), 2.4f * bodyH, 0.3f, new Vector2(0.5f, 0.52f), toCam, 10f, 36f, 3.2f);
        }

        public const float RESULT_U = 0.27f;

        /// <summary>
        /// The result card's left edge and the screen width in pixels, as last reported by
        /// TellResultCard. _resDirty asks Tick to rebuild the landscape win-result shot.
        /// </summary>
        private float _resLeft;
        private float _resScreenW;
        private bool _resDirty;
        public Shot WinResult(int side)
        {
            return Mark(ArenaCamera.Kind.WinResult, side, WinResultCore(side));
        }

        private Shot WinResultCore(int side)
        {
            FighterView f = Of(side);
            Vector3 toCam = Vector3.Slerp(Face(f), (BroadcastEye - f.Home).normalized, 0.3f);
            float bodyH = G(side);
            if (Landscape)
            {
                // In landscape the winner is placed at ResultU horizontally so it sits clear of
                // the result card. In portrait it is centred and placed higher, at 0.68.
                return this.Single(BodyS(side) + Vector3.up * (0.1f * bodyH), 2.4f * bodyH, 0.46f, new Vector2(this.ResultU, 0.46f), toCam, 8f, 32f, 3.2f);
            }
            return this.Single(CS(side) + Vector3.up * (0.1f * bodyH), 2.4f * bodyH, 0.26f, new Vector2(0.5f, 0.68f), toCam, 8f, 36f, 3.2f);
        }

        /// <summary>
        /// Records the card's placement and returns whether anything changed. A non-positive value
        /// clears the placement, and reports a change only if one was set. Moves of half a pixel or
        /// less are ignored so jitter does not keep re-aiming the camera.
        /// </summary>
        public bool TellResultCard(float leftPx, float screenW)
        {
            if (leftPx <= 0f || screenW <= 0f)
            {
                bool had = _resLeft > 0f;
                _resLeft = 0f; _resScreenW = 0f;
                if (had) { _resDirty = true; }
                return had;
            }
            bool changed = Mathf.Abs(leftPx - _resLeft) > 0.5f || Mathf.Abs(screenW - _resScreenW) > 0.5f;
            if (changed) { _resLeft = leftPx; _resScreenW = screenW; _resDirty = true; }
            return changed;
        }

        private float ResultU
        {
            get
            {
                if (!(_resLeft > 0f && _resScreenW > 0f))
                {
                    return RESULT_U;
                }
                // The fighter is centred in the strip left of the card: half the card's left edge
                // as a fraction of the screen width. For example, leftPx 1200 on 1920 gives
                // 0.3125, which is kept within 0.12..0.5.
                return Mathf.Clamp(0.5f * _resLeft / _resScreenW, 0.12f, 0.5f);
            }
        }

        /// <summary>
        /// Fraction of the screen height a standing fighter fills in a landscape close-up (portrait
        /// uses 0.48). Pinch also uses 0.8 as its lowest zoom.
        /// </summary>
        public const float CLOSE_FRAC = 0.8f;

        public const float CLOSE_FRAC_PORTRAIT = 0.48f;
        public Shot CloseUp(int side)
        {
            return Mark(ArenaCamera.Kind.CloseUp, side, CloseUpCore(side));
        }

        private Shot CloseUpCore(int side)
        {
            FighterView f = Of(side);
            Vector3 toCam = Vector3.Slerp(Face(f), (BroadcastEye - f.Home).normalized, 0.3f);
            // A lying fighter is framed on its head, kept at least 15% of the body height above
            // home, with a steep 24° pitch.
            if (f.Lying)
            {
                float bh0 = 2.4f * G(side);
                Vector3 hd = f.HeadWorld;
                hd.y = Mathf.Max(hd.y, f.Home.y + bh0 * 0.15f);
                if (Landscape)
                {
                    return this.Single(hd, bh0, 0.7f, new Vector2(0.5f, 0.5f), toCam, 24f, ArenaCamera.MAX_YAW, 8f);
                }
                return this.Single(hd, bh0, 0.45f, new Vector2(0.5f, 0.55f), toCam, 24f, 34f, 8f);
            }
            // A standing fighter is tracked at its current horizontal motion position but at a
            // fixed head height above home, so bobbing does not shake the framing. Tick calls this
            // every frame while a close-up is active.
            Vector3 raw = f.Motion.position;
            Vector3 onto = new Vector3(raw.x, f.Home.y + f.HeadAvgH, raw.z);
            float bodyH = f.StandHeight;
            if (Landscape)
            {
                return this.Single(onto, bodyH, ArenaCamera.CLOSE_FRAC, new Vector2(0.5f, 0.58f), toCam, 6f, ArenaCamera.MAX_YAW, 8f);
            }
            return this.Single(onto, bodyH, ArenaCamera.CLOSE_FRAC_PORTRAIT, new Vector2(0.5f, 0.62f), toCam, 6f, 34f, 8f);
        }

        /// <summary>
        /// Rebuilds the shot kind last accepted by Go for the current layout and cuts to it. A side
        /// of -1 maps to 0 for the kinds that need one. Because each builder marks its result
        /// before Go compares, the kind stays tracked after the rebuild; None does nothing.
        /// </summary>
        public void Reshape()
        {
            if (!(_init) || P0 == null || P1 == null)
            {
                return;
            }
            int swho = (_goSide < 0) ? 0 : _goSide;
            Shot ws;
            switch (_goKind)
            {
                case ArenaCamera.Kind.Broadcast:
                    ws = Broadcast();
                    break;
                case ArenaCamera.Kind.Attack:
                    ws = Attack(swho);
                    break;
                case ArenaCamera.Kind.Impact:
                    ws = Impact(swho);
                    break;
                case ArenaCamera.Kind.Heavy:
                    ws = Heavy(swho);
                    break;
                case ArenaCamera.Kind.UltWide:
                    ws = UltWide(swho);
                    break;
                case ArenaCamera.Kind.Establish:
                    ws = Establish();
                    break;
                case ArenaCamera.Kind.CutIn:
                    ws = CutIn(swho);
                    break;
                case ArenaCamera.Kind.Intro:
                    ws = Intro(swho);
                    break;
                case ArenaCamera.Kind.Ko:
                    ws = Ko(swho);
                    break;
                case ArenaCamera.Kind.Win:
                    ws = Win(swho);
                    break;
                case ArenaCamera.Kind.WinResult:
                    ws = WinResult(swho);
                    break;
                case ArenaCamera.Kind.CloseUp:
                    ws = CloseUp(swho);
                    break;
                default:
                    return;
            }
            this.Go(ws, true);
        }

        /// <summary>
        /// Critically damped spring with rate omega, stepped with implicit Euler, so it stays
        /// stable for any dt. For example, omega 5, dt 0.02, x 0, v 0 and target 1 give x ≈ 0.0083
        /// and v ≈ 0.413.
        /// </summary>
        private static void Spring(ref float x, ref float v, float target, float omega, float dt)
        {
            float w = 1f + 2f * dt * omega;
            float o2 = omega * omega;
            float o2dt = dt * o2;
            float o2dtdt = dt * o2dt;
            float det = 1f / (w + o2dtdt);
            float xNew = det * (w * x + dt * v + o2dtdt * target);
            float vNew = det * (v + o2dt * (target - x));
            x = xNew;
            v = vNew;
        }

        /// <summary>
        /// Advances the camera by real seconds. It re-aims tracked shots, eases the live values
        /// toward the wanted shot, resolves ground and solids, then applies shake and punch on top.
        /// It does nothing before the first Go.
        /// </summary>
        public void Tick(float real)
        {
            if (Cam == null || !_init)
            {
                return;
            }
            _t += real;
            if (((((_goKind == ArenaCamera.Kind.CloseUp) && _goSide >= 0) && P0 != null) && P1 != null) && !Hold)
            {
                _want = CloseUpCore(_goSide);
            }
            // The dirty flag is cleared even when the shot is not rebuilt, so a card report made
            // during another kind of shot does not re-aim a later win-result shot.
            if (_resDirty)
            {
                _resDirty = false;
                if ((_goKind == ArenaCamera.Kind.WinResult && _goSide >= 0 && P0 != null && P1 != null) && !Hold && Landscape)
                {
                    _want = WinResultCore(_goSide);
                }
            }
            // dt is capped at 50 ms so a long frame cannot overshoot. The spring rate is floored
            // at 0.5 so a zero Omega still converges.
            float dt = Mathf.Min(real, 0.05f);
            float om = Mathf.Max(0.5f, _want.Omega);
            _dragIdle += dt;
            // After 1.2 s without drag or pinch input, the drag offsets shrink by 2.2 per second
            // and the zoom eases back toward 1.
            if (_dragIdle > 1.2f)
            {
                _dragYaw *= Mathf.Max(0f, 1f - dt * 2.2f);
                _dragPitch *= Mathf.Max(0f, 1f - dt * 2.2f);
                _zoom += (1f - _zoom) * Mathf.Min(1f, dt * 1.5f);
            }
            float wantYaw = _want.Yaw + _dragYaw;
            float wantPitch = _want.Pitch + _dragPitch;
            // Unwraps the target yaw to the nearest equivalent angle, so 350° after 10° springs
            // 20° backwards instead of 340° forwards.
            wantYaw = _yaw + Mathf.DeltaAngle(_yaw, wantYaw);
            float yawBefore = _yaw;
            Spring(ref _yaw, ref _yawV, wantYaw, om, dt);
            // Limits yaw travel to 120° per second: 2.4° in a 20 ms frame. The velocity is clamped
            // too, so the spring does not keep building speed while held back.
            float maxRate = MAX_YAW_RATE * dt;
            if (Mathf.Abs(_yaw - yawBefore) > maxRate)
            {
                _yaw = yawBefore + Mathf.Sign(_yaw - yawBefore) * maxRate;
                _yawV = Mathf.Clamp(_yawV, -120f, MAX_YAW_RATE);
            }
            Spring(ref _pitch, ref _pitchV, wantPitch, om, dt);
            Spring(ref _dist, ref _distV, _want.Dist / _zoom, om, dt);
            Spring(ref _fov, ref _fovV, _want.Fov, om, dt);
            Spring(ref _tgt.x, ref _tgtV.x, _want.Target.x, om, dt);
            Spring(ref _tgt.y, ref _tgtV.y, _want.Target.y, om, dt);
            Spring(ref _tgt.z, ref _tgtV.z, _want.Target.z, om, dt);
            // Roll eases proportionally rather than by spring, moving a fraction dt·om of the gap
            // each frame, capped at the whole gap.
            _roll += (_want.Roll - _roll) * Mathf.Min(1f, dt * om);
            // Same orbit construction as EyeOf, applied to the live eased values.
            Vector3 rel = Quaternion.AngleAxis(_yaw, Vector3.up) * this.Toward;
            rel = Vector3.Slerp(rel, Vector3.up, Mathf.Clamp01(_pitch / 90f)).normalized;
            Vector3 pos = _tgt + (rel * _dist);
            if (Stage != null)
            {
                // Keeps the eye 0.6 above the ground under it. Then, while it is within 0.4 of a
                // nearby solid, it slides 18% toward the target for up to six steps, refreshing
                // the solids within 3 each time. Six steps leave about 30% of the original offset.
                float floor = Stage.GroundY(pos) + 0.6f;
                if (pos.y < floor)
                {
                    pos.y = floor;
                }
                Stage.Vale.SolidsNear(pos, 3f, _near);
                int step = 0;
                while (((step < 6) && Stage.Vale.InSolid(pos, _near, 0.4f)))
                {
                    pos = Vector3.Lerp(pos, _tgt, 0.18f);
                    Stage.Vale.SolidsNear(pos, 3f, _near);
                    step++;
                }
            }
            Cam.transform.position = pos;
            Cam.transform.rotation = Quaternion.LookRotation(_tgt - pos, Vector3.up) * Quaternion.AngleAxis(_roll, Vector3.forward);
            // Trauma falls linearly by 1.6 per second and shake grows with its square: trauma 0.5
            // gives a quarter strength. Three Perlin samples at 20 units per second give yaw and
            // pitch jitter of up to 2.5° and roll up to 1°, scaled by shake.
            _trauma = Mathf.Max(0f, _trauma - TRAUMA_DECAY * dt);
            float shake = _trauma * _trauma * ShakeScale * ShakeGain;
            if (shake > 0.0001f)
            {
                float nx = (Mathf.PerlinNoise(_t * 20f, 1.3f) * 2f) - 1f;
                float ny = (Mathf.PerlinNoise(4.1f, _t * 20f) * 2f) - 1f;
                float nz = (Mathf.PerlinNoise(_t * 20f, 7.7f) * 2f) - 1f;
                Cam.transform.rotation = Cam.transform.rotation * Quaternion.Euler(ny * 2.5f * shake, nx * 2.5f * shake, nz * 1f * shake);
            }
            // The punch halves every 0.1 s. A 0.1 punch narrows the FOV by 10% at once and by 2.5%
            // after 0.2 s.
            _punch *= Mathf.Pow(0.5f, dt / 0.1f);
            Cam.fieldOfView = _fov * (1f - _punch);
        }
        /// <summary>
        /// The fighters sit at u 0.32 and 0.68 in landscape, and at 0.20 and 0.80 in portrait,
        /// which also uses a higher pitch and a wider FOV.
        /// </summary>
        public static readonly Framing LANDSCAPE = new Framing { Gap = 0.18f, V = 0.39f, Pitch = 9f, Fov = 27f };
        public static readonly Framing PORTRAIT  = new Framing { Gap = 0.30f, V = 0.46f, Pitch = 12f, Fov = 34f };
    }
}
