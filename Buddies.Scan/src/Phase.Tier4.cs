/*
 * Defines three touch phases that plug into the same Phase hooks. PxTchPin takes contact points
 * through Points and builds up hold time while all three nodes are pinned or at least three
 * touches are down. PxTchSwipe checks each direction passed to Gesture against a three-arrow code
 * and counts completed codes. PxTchWeave lights one of five ring nodes at a time and counts taps
 * on it before its shrinking timer runs out. Each phase sets Need in Enter, reports its count over
 * Need as progress, and offers an AutoPlay that drives a bot through the same input path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Buddies.Scan
{
    // Tier-4 — touch phases: a multi-touch pin, a swipe combo, and a tap-the-lit-node weave.

    // MULTI-TOUCH PIN — pin all 3 nodes at once (multi-finger). Hold 2.6s. Letting go drains
    // the held time slowly.
    [ScanPhase("tch_pin")]
    public sealed class PxTchPin : Phase
    {
        /// <summary>
        /// The node count; the arrays, the link polyline and AllPin all rely on it.
        /// </summary>
        private const int NN = 3;
        private readonly Node[] _nodes = new Node[NN];
        /// <summary>
        /// Seconds built up toward Need while the pin condition holds; it drains at half speed
        /// while the condition fails.
        /// </summary>
        private float _held;
        /// <summary>
        /// Latest contact points, replaced as a whole by each Points call and emptied on pointer
        /// up.
        /// </summary>
        private readonly List<Vector2> _pts = new(8);
        /// <summary>
        /// Time of the last buzz in milliseconds, used to keep buzzes at least 140 ms apart.
        /// </summary>
        private float _lastBz;
        private readonly List<Vector2> _path = new(NN);    // draw buffer: no per-frame alloc
        private readonly Color[] _dg = new Color[2];       // radial stops ({mid,clear}) reused
        private static readonly float[] STOPS01 = { 0, 1 };  // RadialGradient stops
        private static readonly string[] C_PIN = { "#39d98a", "#7cf0b0", "#fff" };  // burst colors hoisted
        private float _bStart = -1f;       // press all 3 almost at once, then ride to hold-time

        private sealed class Node
        {
            /// <summary>
            /// pin is a grace timer in seconds, where any positive value means pinned; fl is the
            /// flash level that starts at 1 when a node becomes pinned.
            /// </summary>
            public float x, y, pin, fl;
        }

        public override void Enter()
        {
            Need = 2.6f;
            for (int i = 0; i < NN; i++)
            {
                // Before the jitter terms are added, the base columns sit 104px apart at x = 46,
                // 150 and 254, and the base row is y = 74.
                float bx = 46f + i * 104f + (R.Rnd() - 0.5f) * 36f;
                float by = 74f + R.Rnd() * 130f;
                _nodes[i] = new Node { x = bx, y = by };
            }
        }

        private static float Hyp(float dx, float dy) => Mathf.Sqrt(dx * dx + dy * dy);

        /// <summary>
        /// A node counts as covered when any current contact point lies within 34px of its center.
        /// </summary>
        private bool Cov(Node nd)
        {
            for (int i = 0; i < _pts.Count; i++)
                if (Hyp(_pts[i].x - nd.x, _pts[i].y - nd.y) < 34f) return true;
            return false;
        }

        private bool AllPin()
        {
            for (int i = 0; i < NN; i++)
                if (!(_nodes[i].pin > 0)) return false;
            return true;
        }

        public override void Tick(float dt)
        {
            var v = R.V;
            for (int i = 0; i < NN; i++)
            {
                var nd = _nodes[i];
                bool was = nd.pin > 0;
                // Contact resets pin to 1.2; without contact it counts down, so a node stays
                // pinned for 1.2 s after the finger leaves it.
                if (Cov(nd)) nd.pin = 1.2f; else nd.pin = Mathf.Max(0, nd.pin - dt);
                // The flash and effects fire only on the frame a node goes from unpinned to
                // pinned.
                if (nd.pin > 0 && !was)
                {
                    nd.fl = 1f;
                        R.Burst(nd.x, nd.y, C_PIN, 20f, 3.6f);
                    R.Ring(nd.x, nd.y, "#7cf0b0", 120);
                }

                // fl falls at 2.5 per second, so each flash lasts 0.4 s.
                if (nd.fl > 0) nd.fl = Mathf.Max(0, nd.fl - dt * 2.5f);
            }

            bool allPin = AllPin();
            bool count3 = v.touchN >= 3;
            // Either condition is enough: all three nodes pinned, possibly only through their 1.2
            // s grace, or at least three touches reported wherever they are.
            if (allPin || count3)
            {
                // Fills at one second per second, while the else branch drains at half that rate,
                // so 2 s of hold takes 4 s to empty.
                _held += dt;
                R.Progress = Mathf.Min(1f, _held / Need);
                R.PushE("PIN", v.touchN);
                float now = R.Time * 1000f;
                // R.Time is scaled by 1000 so the 140 ms spacing is compared in milliseconds.
                if (now - _lastBz > 140) { _lastBz = now; R.Buzz(new[] { 12 }); }
                if (R.Rnd() < 0.6f) { var nd = _nodes[(int)(R.Rnd() * 3)]; R.Burst(nd.x, nd.y, C_PIN, 6, 3); }
            }
            else _held = Mathf.Max(0, _held - dt * 0.5f);
        }

        public override void Draw(StageCanvas c, float t)
        {
            float a = 300, b = 310;
            var acc = Hex.C(Accent);
            // link triangle when all pinned
            if (AllPin())
            {
                // _path is refilled in place on each frame instead of being allocated.
                _path.Clear();
                for (int i = 0; i < NN; i++) _path.Add(new Vector2(_nodes[i].x, _nodes[i].y));
                c.Save(); c.Glow = 0.8f;
                c.Polyline(_path, Hex.C("#7cf0b0"), 2, false);
                c.Restore();
            }

            for (int i = 0; i < NN; i++)
            {
                var nd = _nodes[i];
                bool ok = nd.pin > 0;
                if (nd.fl > 0)
                {
                    c.Save(); c.Alpha *= nd.fl;
                    // As fl falls from 1 to 0, the white flash grows from radius 18 to 32 while
                    // fading out.
                    c.FillCircle(nd.x, nd.y, 18f + (1 - nd.fl) * 14, Color.white);
                    c.Restore();
                }

                // A pinned node's ring wobbles by ±3.5px, its phase advancing one radian every 85
                // ms; unpinned rings stay still.
                var wob = ok ? Mathf.Sin(t * 1000f / 85) * 3.5f : 0;
                c.Save();
                if (ok) c.Glow = 1.4f;
                c.StrokeCircle(nd.x, nd.y, 18f + wob, ok ? Hex.C("#7cf0b0") : acc, ok ? 3.2f : 2.5f);
                c.Restore();
                // Only the inner stop changes with pin state; the outer stop is transparent, and
                // the array is reused on each frame.
                _dg[0] = ok ? Hex.C("#1c6b4a") : Hex.C("#0e3a2c"); _dg[1] = Hex.C("rgba(0,0,0,0)");
                c.RadialGradient(nd.x, nd.y, 1f, 18f, _dg, STOPS01);
            }

            c.Text(a / 2, b - 10, "HOLD all nodes at once (multi-touch)", 10, Hex.C("#dff0ff"), Align.Center, true);
        }

        public override void Points(IList<Vector2> pts, PtrKind kind)
        {
            // Clearing first makes every call replace the contact set; a null list leaves no
            // contacts at all.
            _pts.Clear();
            if (pts != null)
                for (int i = 0; i < pts.Count; i++) _pts.Add(pts[i]);
        }

        /// <summary>
        /// On Up the contact set is emptied, so coverage stops and every node starts its 1.2 s
        /// countdown.
        /// </summary>
        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind == PtrKind.Down)
            {
                // A press within 26px pins the first node it hits at once, even before any Points
                // call covers it; one press pins at most one node.
                for (int i = 0; i < NN; i++)
                    if (Hyp(x - _nodes[i].x, y - _nodes[i].y) < 26) { _nodes[i].pin = 1.2f; return; }
            }
            else if (kind == PtrKind.Up) _pts.Clear();
        }

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // The first call records the start time and releases any press already held.
            if (_bStart < 0)
            {
                _bStart = t;
                if (bot.Down) { bot.Release(); return; }
            }
            // Waits 0.5 s after the first call, then does nothing while the press is held, so the
            // three contacts are placed once and kept.
            if (bot.Down || t - _bStart < 0.5f) return;        // 3-finger grab, then ride to hold-time
            // Offsets of a few pixels keep each contact well inside the 26px press radius and the
            // 34px cover radius.
            bot.Press(_nodes[0].x + 3, _nodes[0].y - 2);
            // the other two fingers ride along as extra contacts
            bot.Extra.Clear();
            bot.Extra.Add(new Vector2(_nodes[1].x - 2, _nodes[1].y + 3));
            bot.Extra.Add(new Vector2(_nodes[2].x + 1, _nodes[2].y + 2));
        }
    }

    // FULL GESTURE — connect the 3-step vector combo ("> v <" arrows). Do the next exact swipe.
    // Wrong → that whole chain resets. New 3-code drops when complete.
    [ScanPhase("tch_swipe")]
    public sealed class PxTchSwipe : Phase
    {
        /// <summary>
        /// _seq is the current three-arrow code, _pos indexes the next arrow expected, and _done
        /// counts completed codes.
        /// </summary>
        private readonly char[] _seq = new char[3];
        private int _done, _pos;
        private static readonly char[] DIRS = { 'U', 'D', 'L', 'R' };
        private string[] _cStep;
        private static readonly string[] C_COMBO = { "#39d98a", "#fff", "#ffd23f" };
        private static readonly string[] C_MISS = { "#ff5a6a", "#fff" };
        /// <summary>
        /// _bStep is AutoPlay's stroke stage (0 wait and press, 1 drag, 2 release), _bK counts drag
        /// steps, and _bSeenDone remembers _done so a fresh code can be detected.
        /// </summary>
        private int _bStep;
        private int _bK;
        private float _bNext = -1f;        // <0 == unset sentinel (gate)
        private int _bSeenDone;
        private Vector2 _bFrom;
        private Vector2 _bDir;

        public override void Enter()
        {
            // Four completed codes finish the phase.
            Need = 4;
            _cStep = new[] { Accent, "#fff", "#9fe8ff" };
            Gen();
        }

        private void Gen()
        {
            // Arrows may repeat within a code; _pos goes back to the first arrow.
            for (int i = 0; i < 3; i++) _seq[i] = DIRS[(int)(R.Rnd() * 4)];
            _pos = 0;
        }

        /// <summary>
        /// There is no timer, so a code waits as long as it takes for the next swipe.
        /// </summary>
        public override void Tick(float dt) { }

        public override void Draw(StageCanvas c, float t)
        {
            float a = 300, b = 310;
            var acc = Hex.C(Accent);
            for (int i = 0; i < _seq.Length; i++)
            {
                bool done = i < _pos, cur = i == _pos;
                // Arrows sit 62px apart at x = 88, 150 and 212, with y = 149; Gesture uses the
                // same formula to place its effects.
                float ax = a / 2 - 62 + i * 62, ay = b / 2 - 6;
                Color col = done ? Hex.C("#39d98a") : cur ? acc : Hex.C("#2a4564");
                // The current arrow's size pulses between 0.86 and 1.14 times its base.
                float pulse = cur ? 1 + 0.14f * Mathf.Sin(t * 7) : 1;
                if (cur)
                {
                    c.Save(); c.Alpha *= 0.25f + 0.25f * Mathf.Sin(t * 7);
                    c.FillCircle(ax, ay, 30, acc); c.Restore();
                }

                StageDraw.Arrow(c, ax, ay, _seq[i], 26 * pulse, col, cur || done);
            }

            c.Text(a / 2, b - 12, "SWIPE the vector combo >", 12, Hex.C("#dff0ff"), Align.Center, true);
            c.Text(a / 2, 26, "COMBOS " + _done + "/" + N(Need), 12, acc, Align.Center, true);
        }

        public override void Gesture(char dir)
        {
            float a = 300, b = 310;
            // Compares against the arrow at _pos; a match advances one step.
            if (dir == _seq[_pos])
            {
                float ax = a / 2 - 62 + _pos * 62, ay = b / 2 - 6;
                R.Burst(ax, ay, _cStep, 14, 3);
                R.Ring(ax, ay, Accent, 140);
                _pos++;
                R.Snd("lock"); R.Buzz(new[] { 14 });
                R.PushE("SW" + dir);
                // Finishing the third arrow counts a code, and Gen replaces it with a new code
                // starting from the first arrow.
                if (_pos >= _seq.Length)
                {
                    _done++;
                    R.Flash(); R.Snd("reveal");
                    R.Burst(a / 2, b / 2 - 6, C_COMBO, 20, 4);
                    R.Progress = Mathf.Min(1f, _done / Need);
                    Gen();
                }
            }
            else
            {
                // chain resets
                R.Snd("sift"); R.Buzz(new[] { 8 });
                // The miss effects appear on the arrow that was expected.
                float ax = a / 2 - 62 + _pos * 62;
                R.Burst(ax, b / 2 - 6, C_MISS, 10, 2.6f);
                // A wrong swipe returns to the first arrow of the same code; the code is kept and
                // _done is not reduced.
                _pos = 0;
            }
        }

        /// <summary>
        /// Whole numbers print as integers, so a Need of 4 shows as "4".
        /// </summary>
        private static string N(float v)
        {
            float r = Mathf.Round(v);
            if (!(Mathf.Abs(v - r) < 0.0001f)) return v.ToString("0.##", CultureInfo.InvariantCulture);
            return ((int)r).ToString();
        }

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            // The first call waits 0.6 s and records the current _done.
            if (_bNext < 0) { _bNext = t + 0.6f; _bSeenDone = _done; }
            switch (_bStep)
            {
                case 0:
                    // Any held press is released first, so a new stroke begins one call later at
                    // the earliest.
                    if (bot.Down) { bot.Release(); return; }
                    // After a code has just been completed, the next stroke waits at least 0.45 s
                    // so it works on the new code.
                    if (_done != _bSeenDone) { _bSeenDone = _done; _bNext = Mathf.Max(_bNext, t + 0.45f); }
                    if (t < _bNext) return;
                    char cd = _seq[_pos];
                    // Screen y grows downward, so U maps to (0, −1).
                    _bDir = cd == 'U' ? new Vector2(0, -1) : cd == 'L' ? new Vector2(-1, 0)
                        : cd == 'D' ? new Vector2(0, 1) : new Vector2(1, 0);
                    _bFrom = new Vector2(150, 149f) - _bDir * 45;      // start 45px back so the stroke crosses the center
                    bot.Press(_bFrom.x, _bFrom.y);
                    _bK = 0; _bStep = 1;
                    return;
                case 1:
                    _bK++;
                    // Six steps of 15px drag 90px in all, ending 45px past the center from a start
                    // 45px before it, so the stroke is symmetric about (150, 149).
                    var q = _bFrom + _bDir * (15f * _bK);
                    bot.MoveTo(q.x, q.y);
                    if (_bK >= 6) { _bStep = 2; return; }
                    break;
                // Releasing ends the stroke; the next stroke waits 0.22 s.
                case 2:
                    // lift, then wait a moment before the next code
                    bot.Release(); _bStep = 0; _bNext = t + 0.22f;
                    break;
            }
        }
    }

    // WEAVE — five nodes on a ring; tap the lit node before its ring collapses. Each catch
    // shortens the next window; a timeout moves the light to another node.
    [ScanPhase("tch_weave")]
    public sealed class PxTchWeave : Phase
    {
        /// <summary>
        /// Five node centers, fixed after Enter.
        /// </summary>
        private readonly Vector2[] _nodes = new Vector2[5];
        private int _got;
        /// <summary>
        /// _cur is the lit node and is −1 before the first Arm, so any node can be picked first;
        /// _life counts down from _maxLife.
        /// </summary>
        private int _cur = -1;
        private float _life = 1f, _maxLife = 1.5f;
        private static readonly string[] C_HIT = { "#3fd0d6", "#fff", "#7cf0b0" };
        /// <summary>
        /// Starts very large so AutoPlay's first call treats the window as freshly armed.
        /// </summary>
        private float _bPrevSince = 1e9f;
        private bool _bTapped;

        public override void Enter()
        {
            // Seven catches finish the phase.
            Need = 7;
            for (int i = 0; i < 5; i++)
            {
                // Nodes start at the top and step 72° clockwise on screen, on an ellipse with
                // radii 70 and 62 around (150, 142.6).
                float ang = -Mathf.PI / 2 + i * 6.2832f / 5;
                _nodes[i] = new Vector2(150 + Mathf.Cos(ang) * 70, 142.6f + Mathf.Sin(ang) * 62);
            }
            Arm();
        }

        private void Arm()
        {
            int ni;
            // Draws again until the pick differs from the lit node, so the light always moves.
            do ni = (int)(R.Rnd() * 5); while (ni == _cur);
            _cur = ni;
            // The window shrinks by 0.09 s per catch from 1.5 s, with a 0.75 s floor: 0 catches
            // give 1.5 s, 6 give 0.96 s, and 9 or more give 0.75 s.
            _maxLife = Mathf.Max(0.75f, 1.5f - _got * 0.09f);
            _life = _maxLife;
            R.Snd("target");
        }

        public override void Tick(float dt)
        {
            _life -= dt;
            // A timeout only moves the light; _got is not reduced.
            if (_life <= 0) { R.Snd("back"); R.Buzz(new[] { 6 }); Arm(); }
        }

        public override void Draw(StageCanvas c, float t)
        {
            float a = 300, b = 310;
            var acc = Hex.C(Accent);
            for (int i = 0; i < 5; i++)
            {
                var nd = _nodes[i];
                bool lit = i == _cur;
                // The fraction of the window left, floored at 0, shrinks the ring from radius 33
                // at arming to 13 at timeout.
                float withdraw = lit ? Mathf.Max(0, _life / _maxLife) : 0;
                if (lit)
                {
                    c.Save(); c.Glow = 1.6f;
                    c.StrokeCircle(nd.x, nd.y, 13f + 20 * withdraw, Hex.C("#39d98a"), 2.5f);
                    c.Restore();
                }

                c.Save(); if (lit) c.Glow = 1.2f;
                c.FillCircle(nd.x, nd.y, 11, lit ? Hex.C("#7cf0b0") : Hex.C("#1c3a5e"));
                c.StrokeCircle(nd.x, nd.y, 11, lit ? Color.white : Hex.C("#2a4564"), 2);
                c.Restore();
            }

            c.Text(a / 2, b - 12, "TAP the lit node before its ring collapses", 11, Hex.C("#dff0ff"), Align.Center, true);
            c.Text(a / 2, 22, "WOVEN " + _got + "/" + N(Need), 11, acc, Align.Center, true);
        }

        public override void Pointer(float x, float y, PtrKind kind)
        {
            if (kind != PtrKind.Down) return;
            // Only the lit node counts, and only within 27px of its center, a little beyond its
            // 11px drawn radius; a miss does nothing beyond the PushE call.
            if (_cur >= 0 && _cur < _nodes.Length && Hyp(x - _nodes[_cur].x, y - _nodes[_cur].y) < 27)
            {
                var nd = _nodes[_cur];
                _got++;
                R.Snd("lock"); R.Snd("coin");
                R.Buzz(new[] { 16 });
                R.Burst(nd.x, nd.y, C_HIT, 14, 3.2f);
                R.Ring(nd.x, nd.y, "#fff", 130);
                R.Progress = Mathf.Min(1f, _got / Need);
                R.PushE("WEAVE", _got);
                // After the last catch, no new node is armed here.
                if (_got < Need) Arm();
            }
            else R.PushE("MISSW", (int)x);
        }

        private static float Hyp(float dx, float dy) => Mathf.Sqrt(dx * dx + dy * dy);

        private static string N(float v)
        {
            float r = Mathf.Round(v);
            if (!(Mathf.Abs(v - r) < 0.0001f)) return v.ToString("0.##", CultureInfo.InvariantCulture);
            return ((int)r).ToString();
        }

        public override void AutoPlay(ScanBot bot, float t, float dt)
        {
            if (bot.Down) { bot.Release(); return; }                 // never overlap two taps
            // Time since the current node was armed.
            float since = _maxLife - _life;
            // A drop in since means a new node was armed, so the one-tap flag is cleared.
            if (since < _bPrevSince - 0.0001f) _bTapped = false;     // a fresh node just armed
            _bPrevSince = since;
            if (_bTapped || since < 0.4f || _cur < 0) return;        // only inside the comfortable window, once
            var nd = _nodes[_cur];
            // Taps 2px right of and 1px above the center, well inside the 27px hit radius.
            bot.Press(nd.x + 2, nd.y - 1);
            _bTapped = true;
        }
    }
}
