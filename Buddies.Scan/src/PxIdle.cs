/*
 * Runs a timed pause whose progress depends on elapsed time alone and reaches 1 after Need
 * seconds. Meanwhile eighteen dots, created in Enter in polar form, move inward and are thrown
 * back out once they come within 6 units of the centre. Tick also spawns fragments at random,
 * about a 3.5 percent chance per tick, and AutoPlay does nothing because no input is needed.
 */
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>IDLE — a timed pause while fragments drift toward the centre.</summary>
    [ScanPhase("idle")]
    public sealed class PxIdle : Phase
    {
        /// <summary>
        /// a is an angle in radians, r a radius from the centre, and s a speed factor between 0.3
        /// and 1 scaling the 20 units per second inward drift.
        /// </summary>
        private struct Dot { public float a, r, s; }
        private float _t;
        private Dot[] _dots;

        public override void Enter()
        {
            Need = 6.5f;
            _dots = new Dot[18];
            for (int i = 0; i < _dots.Length; i++)
                _dots[i] = new Dot { a = R.Rnd() * 6.28f, r = 20f + R.Rnd() * 92f, s = 0.3f + R.Rnd() * 0.7f };
        }

        public override void Tick(float dt)
        {
            _t += dt;
            R.Progress = Mathf.Min(1f, _t / Need);
            for (int i = 0; i < _dots.Length; i++)
            {
                _dots[i].r -= dt * 20f * _dots[i].s;
                // Respawned dots start at 92..120, beyond most starting radii, so they appear
                // faint and brighten as they approach.
                if (_dots[i].r < 6f) _dots[i].r = 92f + R.Rnd() * 28f;
            }
            if (R.Rnd() < 0.035f) R.SpawnFragment();
        }

        public override void Draw(StageCanvas c, float t)
        {
            const float cx = 150f, cy = 155f;
            var cAcc = Hex.C(Accent);
            c.Save();
            c.Alpha *= 0.28f;
            for (int rr = 22; rr < 112; rr += 22)
                c.StrokeCircle(cx, cy, rr, cAcc, 1f);
            c.Restore();
            foreach (var d in _dots)
            {
                c.Save();
                // Alpha falls off linearly with radius: r 60 gives 0.5, and r of 120 or more gives
                // 0.
                c.Alpha *= Mathf.Max(0f, 1f - d.r / 120f);
                c.Glow = 0.6f;
                c.FillRect(cx + Mathf.Cos(d.a) * d.r - 2f, cy + Mathf.Sin(d.a) * d.r - 2f, 4f, 4f, cAcc);
                c.Restore();
            }
            c.Text(cx, cy - 2f, "GATHERING FRAGMENTS", 10f, cAcc, Align.Center, false);
            c.Text(cx, cy + 14f, "// planning next vector", 10f, Hex.C("#7fb4e6"), Align.Center, false);
        }

        public override ClusterHint Cluster => ClusterHint.At(150f, 155f, 22f, 0.7f);

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
        }
    }
}
