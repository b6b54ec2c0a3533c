/*
 * Gives catalyst charge effects a shared release time plus helpers for v2 particle streams and
 * points around a body. Begin must run before subclasses read Burst, which holds the time from
 * Until("release") or 0.6. FlatEye supplies the camera-facing horizontal that BodyPt2 uses to
 * place points on the fighter's near or far side.
 */
using UnityEngine;
using Buddies.Arena.Fx;
using Buddies.Arena.Fighters;

namespace Buddies.Arena.Moves
{
    /// <summary>Shared base for catalyst charge effects: the release time, a flattened facing
    /// direction and helpers for v2 particle streams and points on the body.</summary>
    public abstract class CatalystFx : BespokeFx
    {
        protected float Burst = 0.6f;

        public override void Begin()
        {
            float release = X.A.Until("release");
            // Times of 0.1 or less fall back to 0.6; for example, 0.05 gives 0.6 and 0.8 stays
            // 0.8.
            Burst = release > 0.1f ? release : 0.6f;
        }

        public override void OnImpact() { }

        protected Vector3 FlatEye(Vector3 at)
        {
            Vector3 e = ToEye(at); e.y = 0f;
            return e.sqrMagnitude > 1e-6f ? e.normalized : Vector3.back;
        }

        protected static void Stream2(Fx2 x, ref float acc, float perSecond, float dt, Vector3 at,
                                      in P2Spec s, Vector3 dir, float cone, float spread = 0f)
        {
            // A fractional carry keeps low rates exact, and density above 1 adds nothing. At 40/s,
            // density 0.5 and dt 0.016, acc runs 0.32, 0.64, 0.96, 1.28, so one particle fires on
            // the fourth frame and 0.28 carries over.
            acc += perSecond * Mathf.Min(1f, x.Density) * dt;
            int n = (int)acc;
            if (n <= 0) return;
            acc -= n;
            x.P.Burst(at, n, in s, dir, cone, spread);
        }

        protected Vector3 BodyPt2(Fx2 x, FighterView f, float u, bool faceSafe)
        {
            Vector3 root = f.Motion.position;
            Vector3 eye = FlatEye(root);
            Vector3 side = Vector3.Cross(Vector3.up, eye);
            float ang = x.R() * 6.2831855f;
            float ce = Mathf.Cos(ang), se = Mathf.Sin(ang);
            // Upper-body points are pushed off the side facing the camera.
            if (faceSafe && u > 0.45f && ce > -0.1f) ce = -0.35f - 0.5f * x.R();
            Vector3 dir = eye * ce + side * se;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : -eye;
            // Height is u times StandHeight. The offset is 0.58 of HalfWidth below mid-height and
            // 0.68 at or above it.
            return root + Vector3.up * (u * f.StandHeight) + dir * (f.HalfWidth * (u < 0.5f ? 0.58f : 0.68f));
        }
    }
}
