/*
 * Runs a radar-scope screening phase: a sweep beam turns around the scope, and the player taps
 * chips whose band equals the lock band and whose signal is at least the lock minimum. Enter picks
 * that lock profile, fills the field with five spaced blips and then calls Reseed so at least one
 * blip matches. Pointer either locks a match, removing it and adding a replacement, or weakens a
 * decoy; both paths set the floating feedback that Draw fades out. AutoPlay taps through a bot and
 * uses HitIndex to press only where the intended chip is topmost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Buddies.Scan
{
    // Signal screening: blips sit on a radar scope, each tagged with a band and a signal strength.
    // Tap the blips that match the lock profile (band + minimum signal). A tap on the wrong band or
    // a faint signal is a decoy and weakens that blip further.
    [ScanPhase("signal")]
    public sealed class PxSignal : Phase
    {
        /// <summary>
        /// A full turn, used to wrap the sweep angle and to fold the bearing gap in Tick.
        /// </summary>
        private const float TAU = Mathf.PI * 2f;
        /// <summary>
        /// brg is a bearing in radians and rng a fraction of Rad, so a blip's pixel spot is the
        /// scope center plus (cos brg, sin brg) × rng × Rad; ping fades toward 0 after each beam
        /// pass and scales chip opacity in Draw.
        /// </summary>
        private sealed class Blip { public float brg, rng, ping; public int sig; public string band; public string id; }
        /// <summary>
        /// Live blips in draw order: later entries draw on top, which is why Pointer, HitIndex and
        /// AutoPlay treat higher indices as topmost.
        /// </summary>
        private readonly List<Blip> _blips = new List<Blip>(6);
        private static readonly string[] BANDS = { "A", "B", "C", "D" };
        /// <summary>
        /// _sweep starts pointing straight up, since screen y grows downward; _spawnT counts down
        /// to the next refill.
        /// </summary>
        private float _sweep = -Mathf.PI / 2f, _spawnT;
        private float _fbT;
        /// <summary>
        /// _locked is measured against Need for progress; _misses counts decoy taps.
        /// </summary>
        private int _locked, _misses;
        private string _critBand;
        private int _critMin;
        private bool _hasFb, _fbOk;
        private float _fbX, _fbY;
        private string[] _cLock;
        private static readonly string[] C_MISS = { "#ff5a6a", "#fff" };

        private const float MID = 0.35f;

        private static float Rad
        {
            get
            {
                // Min(300, 310) takes the smaller of the stage width and height, so the scope
                // radius is 300 × 0.4 = 120px.
                int sz = Mathf.Min(300, 310);
                return sz * 0.4f;
            }
        }

        public override void Enter()
        {
            // Four locks complete the phase; Tick and Pointer report _locked / Need as progress.
            Need = 4f;
            _cLock = new[] { Accent, "#fff", "#7cf0b0" };
            // The lock profile is fixed for the whole phase; Draw shows it in the header and Match
            // tests against it.
            _critBand = BANDS[(int)(R.Rnd() * BANDS.Length)];
            _critMin = 55 + (int)(R.Rnd() * 20f);
            // Each MkBlip call is spaced against the blips already added, so the five are kept
            // apart from one another as the list grows.
            for (int i = 0; i < 5; i++)
                _blips.Add(MkBlip());
            // Called after the field is full, because Reseed only rewrites an existing blip and
            // indexes into the list.
            Reseed();
        }

        private Blip MkBlip()
        {
            float rpx = Rad;
            float cx = 150f, cy = 155f;
            // Scatter the field so two blips never sit within the band-chip hit radius —
            // sweep timing must not decide which of two overlapping blips takes the tap.
            float brg = 0, rng = MID, rx = 0, ry = 0;
            bool placed = false;
            int tries = 0;
            // At most ten candidates are tried; if none passes, the last one is kept anyway, so a
            // crowded field can still produce an overlap.
            while (!placed && tries++ < 10)
            {
                brg = R.Rnd() * Mathf.PI * 2f;
                // Range starts at 0.42 of the radius, which keeps blips about 50px or more from
                // the center at Rad 120.
                rng = 0.42f + R.Rnd() * 0.5f;
                rx = cx + Mathf.Cos(brg) * rng * rpx;
                ry = cy + Mathf.Sin(brg) * rng * rpx;
                // The vertical bounds keep the 20px-tall chip clear of the 32px header bar and
                // inside the 310px stage.
                placed = ry > 46f && ry < 302f && Apart(rx, ry, rpx, cx, cy);
            }
            return new Blip
            {
                brg = brg,
                rng = rng,
                sig = 20 + (int)(R.Rnd() * 79f),
                band = BANDS[(int)(R.Rnd() * BANDS.Length)],
                id = ((int)(R.Rnd() * 0xFFFF)).ToString("X4")
            };
        }

        // Chips take taps within ±26 × ±14 of the blip point; keep a new blip at least
        // 52px across or 24px down from every other one.
        private bool Apart(float x, float y, float r, float cx, float cy)
        {
            for (int i = 0; i < _blips.Count; i++)
            {
                var o = _blips[i];
                // Each existing blip's pixel spot is recomputed the same way Pos does; the
                // candidate is not yet in the list, so it is never compared with itself.
                float ox = cx + Mathf.Cos(o.brg) * o.rng * r, oy = cy + Mathf.Sin(o.brg) * o.rng * r;
                if (Mathf.Abs(x - ox) <= 52f && Mathf.Abs(y - oy) <= 24f) return false;
            }
            return true;
        }

        /// <summary>
        /// A decoy tap lowers sig but never changes band, so tapping a non-matching blip can never
        /// turn it into a match.
        /// </summary>
        private bool Match(Blip b) => b.band == _critBand && b.sig >= _critMin;

        /// Make sure at least one blip currently meets the lock profile, so a run never dead-ends.
        private void Reseed()
        {
            // Returns early when any blip already matches; otherwise one blip is rewritten in
            // place, keeping its position on the scope.
            for (int i = 0; i < _blips.Count; i++)
                if (Match(_blips[i])) return;
            var b = _blips[(int)(R.Rnd() * _blips.Count)];
            b.band = _critBand;
            // The signal is set to _critMin plus an offset, so the rewritten blip satisfies the
            // minimum that Match checks.
            b.sig = _critMin + (int)(R.Rnd() * 18f);
        }

        private static Vector2 Pos(Blip b)
        {
            float rpx = Rad;
            return new Vector2(
                150f + Mathf.Cos(b.brg) * b.rng * rpx,
                155f + Mathf.Sin(b.brg) * b.rng * rpx);
        }

        public override void Tick(float dt)
        {
            // At 1.05 rad per second the beam takes about 6 seconds per turn; the modulo keeps the
            // angle within one turn.
            _sweep = (_sweep + dt * 1.05f) % TAU;
            _fbT = Mathf.Max(0f, _fbT - dt);
            for (int i = 0; i < _blips.Count; i++)
            {
                var b = _blips[i];
                // The bearing-minus-sweep difference is folded around ±π to give an angular gap; a
                // gap under 0.13 rad counts as the beam passing over the blip.
                float d = Mathf.Abs(((b.brg - _sweep + Mathf.PI) % TAU) - Mathf.PI);
                if (d < 0.13f)
                {
                    // The sound plays only once ping has faded below 0.5, so a blip that stays
                    // under the beam for several frames sounds once per pass, not once per frame.
                    if (b.ping < 0.5f)
                        R.Snd("scantick");
                    b.ping = 1f;
                }

                // At 0.8 per second, a fresh ping of 1 decays to 0 in 1.25 seconds.
                b.ping = Mathf.Max(0f, b.ping - dt * 0.8f);
            }

            _spawnT -= dt;
            // Refills only while fewer than five blips exist, then waits 1.8 s plus an R.Rnd()
            // term before the next refill.
            if (_spawnT <= 0f && _blips.Count < 5)
            {
                _blips.Add(MkBlip());
                _spawnT = 1.8f + R.Rnd();
                Reseed();
            }

            R.Progress = Mathf.Min(1f, _locked / Need);
        }

        public override void Draw(StageCanvas c, float t)
        {
            float s = 300, sz = 310, cx = s / 2f, cy = sz / 2f;
            float rpx = Rad;
            var acc = Hex.C(Accent);

            c.Save();
            c.Alpha *= 0.3f;
            // Three faint range rings, at 40, 80 and 120px.
            for (int k = 1; k <= 3; k++) c.StrokeCircle(cx, cy, rpx * k / 3f, Hex.C("#2a4a66"), 1f);
            c.Restore();

            c.Save();
            c.Translate(cx, cy);
            c.Rotate(_sweep);
            // The drawing is rotated by the sweep angle, so the line along +x points along the
            // beam and the wedge trails it by 0.5 rad.
            c.FillWedge(0f, 0f, rpx, -0.5f, 0f, Hex.C(""), Hex.C(""));
            c.Line(0f, 0f, rpx, 0f, acc, 1.5f);
            c.Restore();

            var chipDark = Hex.C("#0a1826");
            var chipPass = Hex.C("#06101c");
            var bandW = Hex.C("#dff0ff");
            for (int i = 0; i < _blips.Count; i++)
            {
                var b = _blips[i];
                var p = Pos(b);
                float bx = p.x, by = p.y;
                // Chip opacity runs from 0.6 when the ping has faded to 1.0 right after a pass.
                float pingMul = 0.6f + 0.4f * b.ping;
                c.Save();
                c.Alpha *= pingMul;
                // Each chip is 46×20 with a 17px band strip on its left; Pointer's ±26 × ±14 hit
                // box reaches a few pixels past the chip on every side.
                const float cw = 46f, ch = 20f, radius = 5f, bandW2 = 17f;
                c.FillRoundRect(bx - cw / 2f, by - ch / 2f, cw, ch, radius, chipDark);
                c.StrokeRoundRect(bx - cw / 2f, by - ch / 2f, cw, ch, radius, acc, 1.5f);
                c.FillRect(bx - cw / 2f, by - ch / 2f, bandW2, ch, acc);
                c.Text(bx - cw / 2f + bandW2 / 2f, by + 1f + 9.1f / 2f, b.band, 13f, chipPass, Align.Center, true);
                c.Text(bx + 6f, by + 1f + 9.1f / 2f, b.sig.ToString(), 13f, bandW, Align.Center, true);
                c.Restore();
            }

            c.FillRoundRect(1f, 1f, s - 2f, 32f, 9f, Hex.C("rgba(4,16,30,0.82)"));
            c.StrokeRoundRect(1f, 1f, s - 2f, 32f, 9f, Hex.C("#39d98a"), 1.5f);
            c.Save();
            c.Glow = 0.6f;
            c.Text(s / 2f, 14f, "LOCK BAND " + _critBand + " · SIG " + _critMin + "+", 13f, Hex.C("#5cffa0"), Align.Center, true);
            c.Restore();
            c.Text(s / 2f, 28f, "tap chips that match · wrong = noise", 10f, Hex.C("#9fc4e6"), Align.Center);
            c.Text(s - 6f, 13, N(_locked) + "/" + N(Need), 13f, Color.white, Align.Right, true);
            if (_fbT > 0f && _hasFb)
            {
                c.Save();
                // _fbT starts at 0.55, so the label stays fully opaque until 0.4 s remain and then
                // fades linearly; with 0.2 s left its alpha is 0.5.
                c.Alpha *= Mathf.Min(1f, _fbT * 2.5f);
                c.Text(_fbX, _fbY - 18f, _fbOk ? "+ LOCKED" : "x DECOY", 15f, Hex.C(_fbOk ? "#39d98a" : "#ff5a6a"), Align.Center, true);
                c.Restore();
            }
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind != PtrKind.Down) return;
            // Scans from the end so the topmost chip takes the tap when hit boxes overlap; the
            // return after handling means one tap affects at most one chip.
            for (int i = _blips.Count - 1; i >= 0; i--)
            {
                var b = _blips[i];
                var p = Pos(b);
                float bx = p.x, by = p.y;
                if (Mathf.Abs(x - bx) < 26f && Mathf.Abs(y - by) < 14f)
                {
                    if (Match(b))
                    {
                        _locked++;
                        R.PushE(b.id, b.sig, (int)(b.brg * 100));
                        // The matched blip is removed here and a replacement is added below, so
                        // the count stays the same, and Reseed then restores a guaranteed match.
                        _blips.RemoveAt(i);
                        R.Snd("lock");
                        R.Buzz(new[] { 25 });
                        R.Flash();
                        R.Burst(bx, by, _cLock, 16f, 3.2f);
                        R.Ring(bx, by, Accent, 150f);
                        R.Num(bx, by - 10f, 0);
                        _hasFb = true;
                        _fbOk = true;
                        _fbX = bx;
                        _fbY = by;
                        _fbT = 0.55f;
                        // Progress is updated at once instead of waiting for the next Tick.
                        R.Progress = Mathf.Min(1f, _locked / Need);
                        _blips.Add(MkBlip());
                        Reseed();
                    }
                    else
                    {
                        _misses++;
                        R.PushE("N" + b.id);
                        // Each decoy tap costs 20 signal, with a floor of 8: 70 becomes 50, and 20
                        // becomes 8.
                        b.sig = Mathf.Max(8, b.sig - 20);
                        R.Snd("sift");
                        R.Buzz(new[] { 8 });
                        R.Burst(bx, by, C_MISS, 8f, 2.4f);
                        _hasFb = true;
                        _fbOk = false;
                        _fbX = bx;
                        _fbY = by;
                        _fbT = 0.55f;
                    }

                    return;
                }
            }
        }

        // Whole numbers print without decimals; others with up to two.
        private static string N(float v)
        {
            float r = Mathf.Round(v);
            // Values within 0.0001 of a whole number print as an integer, so 4f gives "4"; the
            // invariant culture makes 2.6f print as "2.6" with a dot in every locale.
            bool ist = Mathf.Abs(v - r) < 0.0001f;
            if (!ist) return v.ToString("0.##", CultureInfo.InvariantCulture);
            return ((int)r).ToString();
        }

        // Index of the blip whose chip spans (x,y), topmost (draw order) wins; -1 if none.
        private int HitIndex(float x, float y)
        {
            // Uses the same hit box and scan order as Pointer, so AutoPlay can predict which chip
            // a press at a given point will reach.
            for (int i = _blips.Count - 1; i >= 0; i--)
            {
                var p = Pos(_blips[i]);
                if (Mathf.Abs(x - p.x) < 26f && Mathf.Abs(y - p.y) < 14f) return i;
            }

            return -1;
        }

        /// <summary>
        /// _bStart below zero marks AutoPlay's first call; _bNext is the earliest time for the next
        /// press.
        /// </summary>
        private float _bStart = -1f, _bNext;

        // Press offsets tried per matching blip: dead-center first, then sideways, then up/down,
        // then the corners. HitIndex takes the topmost chip's index (draw order == _blips order).
        private static readonly Vector2[] OFFS =
        {
            new Vector2( 0, 0), new Vector2(-15, 0), new Vector2(15, 0),
            new Vector2( 0,-8), new Vector2( 0, 8),  new Vector2(-20,-9),
            new Vector2( 20, 9), new Vector2(-20, 9), new Vector2(20,-9)
        };

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // The first call schedules the first press 1.2 s later.
            if (_bStart < 0) { _bStart = t; _bNext = t + 1.2f; }
            // While the bot reports a press, it is released and nothing else happens on that call,
            // so presses and releases alternate.
            if (bot.Down) { bot.Release(); return; }
            if (t < _bNext) return;
            for (int i = 0; i < _blips.Count; i++)
            {
                // Only matching blips are aimed at, so the bot never taps a decoy on purpose.
                if (!Match(_blips[i])) continue;
                var b = Pos(_blips[i]);
                for (int k = 0; k < OFFS.Length; k++)
                {
                    float px = b.x + OFFS[k].x, py = b.y + OFFS[k].y;
                    if (HitIndex(px, py) != i) continue;      // this press must land on this chip
                    bot.Press(px, py);
                    // Spaces successive presses 0.9 s apart.
                    _bNext = t + 0.9f;
                    return;
                }
                // no offset lands on this chip alone — try the next match
            }
        }
    }
}
