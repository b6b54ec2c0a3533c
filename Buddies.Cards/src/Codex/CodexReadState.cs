using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Buddies.Cards.Codex
{
    // The Codex shows AND REMEMBERS what has been read.
    // Per chapter, the FURTHEST PERCENT read (monotonic - a lazy
    // page-flick past it reads nothing); LAST tracks where you left off.
    //
    // Persisted in the SAVE: two prefs keys, plain "id:value" text.
    //
    // Pure logic.
    public sealed class CodexReadState
    {
        public const string ReadKey = "codex_read";   // "id:pct,id:pct"
        public const string LastKey = "codex_last";   // "id:pct" or "" (none)
        /// <summary>
        /// Set below 100, so finishing just short of the very bottom still counts as READ.
        /// </summary>
        public const int ReadAt = 97;   // the WHOLE chapter - the index MARK

        // Furthest percent per chapter id (0..100 ints; string-keyed by
        // the id). Insertion order kept for the save text (stable saves).
        readonly Dictionary<string, int> _pct =
            new Dictionary<string, int>(StringComparer.Ordinal);
        readonly List<string> _order = new List<string>();

        public string Last = "";
        public float LastFrac;

        // Bumped on EVERY change, so the view can redraw.
        public int Version;
        public bool Dirty;

        public int Pct(string id)
        {
            int n;
            return id != null && _pct.TryGetValue(id, out n) ? n : -1;
        }

        public bool Opened(string id)
        {
            return id != null && _pct.ContainsKey(id);
        }

        public int Count { get { return _pct.Count; } }

        // Note a read: raises the chapter's high-water (monotonic) and
        // sets LAST. Returns whether anything changed (the caller's
        // "read -N%" flash only talks about NEW reading).
        public bool Note(string id, float frac)
        {
            if (!CodexText.ValidId(id)) return false;
            if (float.IsNaN(frac)) frac = 0f;
            frac = frac < 0f ? 0f : (frac > 1f ? 1f : frac);
            // For frac 0.4567, pct is 457 and whole is 45. The per-chapter value keeps whole
            // percents (truncated), while LAST keeps tenths.
            int pct = (int)Math.Round(frac * 1000f);   // 0.1% steps
            int whole = pct / 10;
            bool changed = false;
            int old;
            if (!_pct.TryGetValue(id, out old))
            {
                // Even a 0 reading is stored, so Opened turns true and MarkOf stops showing NEW.
                _pct[id] = whole;   // first reading lands as-is
                _order.Add(id);
                changed = true;
            }
            else if (whole > old)
            {
                _pct[id] = whole;
                changed = true;
            }
            // LAST is compared in tenths of a percent, so a move within the same tenth is not a
            // change.
            if (Last != id || (int)Math.Round(LastFrac * 1000f) != pct)
            {
                Last = id;
                LastFrac = pct / 1000f;
                changed = true;
            }
            if (changed) { Version++; Dirty = true; }
            return changed;
        }

        // The shelf's one-glance mark: reading percent < 97, then
        // READ, and NEW for the unopened.
        public static string MarkOf(int pct)
        {
            // Pct returns -1 for an id that was never read.
            if (pct < 0) return "NEW";
            return pct < ReadAt
                ? pct.ToString(CultureInfo.InvariantCulture) + " %"
                : "READ";
        }

        public string ReadText()
        {
            // The capacity is only an estimate of about 14 characters per pair.
            var sb = new StringBuilder(_order.Count * 14);
            for (int i = 0; i < _order.Count; i++)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(_order[i]).Append(':')
                  .Append(_pct[_order[i]].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public string LastText()
        {
            return Last.Length == 0
                ? ""
                : Last + ":" + ((int)Math.Round(LastFrac * 1000f))
                             .ToString(CultureInfo.InvariantCulture);
        }

        // LENIENT load: a corrupt prefs value degrades to what parsed
        // clean, never a thrown open.
        public static CodexReadState Parse(string read, string last)
        {
            var s = new CodexReadState();
            if (!string.IsNullOrEmpty(read))
            {
                string[] pairs = read.Split(',');
                for (int i = 0; i < pairs.Length; i++)
                {
                    string id;
                    int n;
                    // Out-of-range pairs and repeat ids are dropped; the first occurrence of an id
                    // wins and the rest of the text still loads.
                    if (Pair(pairs[i], out id, out n)
                        && n >= 0 && n <= 100
                        && !s._pct.ContainsKey(id))
                    {
                        s._pct[id] = n;
                        s._order.Add(id);
                    }
                }
            }
            string lid;
            int lf;
            // The 0..1000 range matches the tenth-percent integer that LastText writes.
            if (!string.IsNullOrEmpty(last)
                && Pair(last, out lid, out lf)
                && lf >= 0 && lf <= 1000)
            {
                // The LAST id is not required to appear among the read pairs.
                s.Last = lid;
                s.LastFrac = lf / 1000f;
            }
            return s;
        }

        static bool Pair(string s, out string id, out int n)
        {
            id = null;
            n = 0;
            if (s == null) return false;
            int k = s.IndexOf(':');
            // k <= 0 rejects an empty id and k at the end rejects an empty value. The id is
            // trimmed after the split, so " a:5" loads as "a".
            if (k <= 0 || k == s.Length - 1) return false;
            id = s.Substring(0, k).Trim();
            return CodexText.ValidId(id)
                && int.TryParse(s.Substring(k + 1).Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
        }

        public void Written() { Dirty = false; }
    }

    // The Codex page's POSITION and motion: a page can be far taller
    // than its body. Wheel adds, drag tracks the finger with a release
    // VELOCITY, INERTIA glides to a stop. Pure logic.
    public sealed class CodexScroll
    {
        public float Pos;   // 0..max, in the drawer's dp units
        public float Vel;   // dp/s while the page GLIDES on

        public bool Pressing;
        public bool Dragged;
        public int PressItem = -1;   // which item index was pressed

        float _px, _py, _lastY;
        float _acc;                  // this frame's raw drag travel
        int _tickFrame = -1;

        public static float Clamp(float v, float lo, float hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        public void Reset()
        {
            Pos = 0f;
            Stop();
        }

        public void Stop()
        {
            Vel = 0f;
            Pressing = false;
            Dragged = false;
            PressItem = -1;
            _acc = 0f;
        }

        public void Down(float x, float y, int item)
        {
            Pressing = true;
            Dragged = false;
            _px = x;
            _py = y;
            _lastY = y;
            Vel = 0f;
            _acc = 0f;
            PressItem = item;
        }

        // The page follows the finger: the guard decides DRAG (a click
        // that wanders a few pixels is not a drag).
        public bool Drag(float x, float y, float guard, float max)
        {
            if (!Pressing) return false;
            if (!Dragged)
            {
                float dx = x - _px, dy = y - _py;
                // Squared distances are compared. With guard 8, any wander of up to 8 units is
                // still a click.
                if (dx * dx + dy * dy <= guard * guard) return false;
                Dragged = true;
                // Starting a drag drops the press, so Up opens nothing.
                PressItem = -1;
                // Measuring from the press point makes the first drag step include the travel
                // spent inside the guard, so the page does not lag the finger.
                _lastY = _py;
            }
            float step = y - _lastY;
            _lastY = y;
            // The position moves opposite to the finger: dragging down scrolls toward the top.
            Pos = Clamp(Pos - step, 0f, max);
            _acc += step;
            return true;
        }

        // TouchPhase.Ended: returns the item the gesture OPENS (-1 =
        // none - a drag, a wander off the press, or nothing pressed).
        public int Up(int under)
        {
            // An item opens only if it was pressed, never dragged, and the release is over that
            // same item.
            int open = Pressing && !Dragged && PressItem >= 0 && under == PressItem
                ? PressItem : -1;
            Pressing = false;
            PressItem = -1;
            return open;
        }

        public void Wheel(float delta, float max)
        {
            Pos = Clamp(Pos + delta, 0f, max);
        }

        // Per frame: the drag fold (released drags leave their
        // velocity), then the glide with clean exponential friction
        // and clamping off the gesture's own motion.
        public void Tick(int frame, float dt, float max, float vmax)
        {
            // Tick can be called several times in a frame; only the first call acts, so the glide
            // and friction are not applied twice.
            if (frame == _tickFrame) return;
            _tickFrame = frame;
            // Limiting dt to 1..50 ms keeps the velocity estimate from exploding on tiny frames
            // and stops the glide leaping after a stall.
            dt = Clamp(dt, 0.001f, 0.05f);
            if (Pressing)
            {
                if (Dragged)
                {
                    // 10 units of travel in 0.02 s gives a target of -500 units/s. Each frame
                    // closes 60% of the gap to that target, which smooths a jittery finger.
                    float target = Clamp(-_acc / dt, -vmax, vmax);
                    Vel += (target - Vel) * 0.6f;
                }
                // Travel is reset every frame while pressed, so a finger held still drives the
                // target velocity toward zero before release.
                _acc = 0f;
            }
            else if (Vel != 0f)
            {
                Pos += Vel * dt;
                // The factor is e^-3.5 per second, so about 3% of the speed remains after one
                // second.
                Vel *= (float)Math.Exp(-dt * 3.5f);
                // Below 5 units/s the glide snaps to a stop instead of creeping on forever.
                if (Math.Abs(Vel) < 5f) Vel = 0f;
            }
            // Reaching either end also kills the velocity, so the page does not keep pressing
            // against the edge.
            if (Pos < 0f || Pos > max)
            {
                Pos = Clamp(Pos, 0f, max);
                Vel = 0f;
            }
        }
    }
}
