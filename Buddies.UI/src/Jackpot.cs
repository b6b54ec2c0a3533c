using System;
using System.Globalization;
using Buddies.Scan;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>Bits won by the user, celebrated right where the bits live: a shower of coins flies
    /// into the player's purse and the purse ticks up as they land. Small wins rain; medium wins
    /// radiate rays; big wins flash the screen, show a banner and buzz the phone. No scene swap, no
    /// particle engine: every coin and spark is a few floats in a fixed array.</summary>
    public static class Jackpot
    {
        // audio buses passed to the voice hook
        public const int BusEffects = 1;
        public const int BusBattle = 2;

        /// <summary>Voice hook: the audio code plugs its sample names + source pool in so this file never
        /// reaches below the UI layer. Arguments: id, step (-1 = all), semitones up, volume, bus.</summary>
        public static Action<string, int, float, float, int> Voice;

        static readonly string[] DIG = new[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        static float _digW = -1f; static int _digFs = -1;
        static Font _digFont;
        static readonly GUIContent _digC = new GUIContent();

        static readonly int[] COINS = { 8, 14, 22, 32, 44 };   // tier 0..4
        static readonly int[] TICKS = { 6, 10, 14, 20, 28 };   // voice bursts per tier
        static readonly float[] SPREAD = { 0.22f, 0.36f, 0.55f, 0.85f, 1.15f }; // seconds the shower spreads over
        static readonly Color Gold = new Color(1.00f, 0.81f, 0.29f);
        static readonly Color GoldHot = new Color(1.00f, 0.95f, 0.69f);
        static readonly Color GoldDeep = new Color(0.86f, 0.55f, 0.12f);
        static readonly Color Cyan = new Color(0.49f, 0.94f, 0.96f);

        // ---- state ----
        static readonly Coin[] _coins = new Coin[72];
        static readonly Spark[] _sparks = new Spark[160];
        static int _start = -1, _gain, _ticks, _tickDone, _tier, _bus = BusEffects;
        static float _disp, _landed, _tickAt, _endAt, _now, _pulse, _seenT = -99f;
        static int _seen;
        static int _sparkNext, _tgtF = -99, _chipF = -99;
        static Rect _tgt, _chip;
        static int _coinsLive;
        static Vector2 _rootOff;
        // celebration overlays (made in unscaled time)
        static Vector2 _raysAt; static float _raysT = 99f, _raysK;
        static float _flash;
        static float _bigT = 99f; static string _bigTitle = "", _bigLine = "";
        static uint _rng = 0x9E3779B9;
        static Texture2D _coinTex, _coinHot, _rays;
        static GUIStyle _bigSt, _lineSt;
        static float _bigFor = -1f;
        static bool _rolling, _dinged;
        static View _view;

        const int MAX_COINS = 72, MAX_SPARKS = 160;

        static int _bigAmount; // cumulative shown while the BIG WIN line is up

        /// <summary>Start a shower of <paramref name="amount"/> bits spilling out of GUI point
        /// <paramref name="from"/> (local coordinates of the current GUI, which is a control's or a
        /// window's own). <paramref name="balanceBefore"/> is the purse's displayed value just before
        /// the credit; pass it always, it is what makes the counter roll up visibly.</summary>
        public static void Burst(Vector2 from, int amount, int balanceBefore = -1, int bus = BusEffects)
        {
            if (amount <= 0) return;
            // A burst that arrives mid-roll adds onto the current shower instead of restarting it,
            // so the counter keeps its progress and its start value.
            if (!_rolling)
            {
                _rolling = true; _gain = 0; _disp = 0f; _landed = 0f; _ticks = 0; _tickDone = 0;
                _dinged = false; _bus = bus; _tier = 0;
                // The roll starts from the caller's balance. Without one, it uses a value that
                // Shown or Chip saw within the last 0.75 s. Otherwise -1 leaves it to the first
                // paint, which works it back as bits − gain.
                _start = balanceBefore >= 0 ? balanceBefore
                       : Time.unscaledTime - _seenT < 0.75f ? _seen : -1;
                _bigAmount = 0;
            }
            _gain += amount; _dinged = false;
            int tier = TierOf(amount); _tier = Mathf.Max(_tier, tier);
            // Each burst adds at most one tick per bit, so a 3-bit win gets 3 ticks, not 6.
            _ticks += Mathf.Min(TICKS[tier], amount);
            Spawn(from, amount, tier);
            Say(tier >= 3 ? "reveal" : "coins", -1, 0f, tier >= 2 ? 0.8f : 0.6f);

            if (tier >= 2) { _raysAt = from; _raysT = 0f; _raysK = tier >= 4 ? 1.6f : tier >= 3 ? 1.25f : 0.85f; }
            if (tier >= 3)
            {
                _flash = tier >= 4 ? 0.34f : 0.24f;
                // The banner line adds up every tier-3+ burst in this shower. It resets only when
                // a new shower starts.
                _bigAmount += amount;
                _bigTitle = tier >= 4 ? "JACKPOT!" : "BIG WIN!";
                _bigLine = "+" + _bigAmount.ToString(CultureInfo.InvariantCulture) + " BITS";
                _bigT = 0f;
                Buzz(tier >= 4 ? 3 : 2);
            }
            else Buzz(tier >= 2 ? 1 : 0);
            Wake();
            Debug.Log("[JACKPOT] +" + amount + " tier " + tier + " (from " + (_start >= 0 ? _start.ToString() : "?") + ")");
        }

        /// <summary>Burst at the current GUI element (or the pointer) — convenience for OnGUI island code.</summary>
        public static void Burst(int amount, int balanceBefore = -1, int bus = BusEffects) { Burst(Here(), amount, balanceBefore, bus); }

        /// <summary>Origin = the pointer inside whatever is being drawn (the purse button, a booster
        /// row), so the coins land on it rather than fire from corner zero.</summary>
        public static Vector2 Here()
        {
            Event e = Event.current;
            return e == null ? new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) : ToRoot(e.mousePosition);
        }

        /// <summary>Center of <paramref name="r"/> in the same space <see cref="Here"/> returns, so
        /// the two can be mixed and matched as burst origins.</summary>
        public static Vector2 Of(Rect r) { return Event.current != null ? ToRoot(r.center) : r.center; }

        /// <summary>Tell the jackpot where the player's purse is, so the coins land on it. Call each
        /// repaint with the purse's rect in whatever GUI you are in; only the repaint event counts.</summary>
        public static void Target(Rect r)
        {
            if (!_rolling && _coinsLive == 0) return;
            if (Event.current != null && Event.current.type != EventType.Repaint) return;
            _tgt = Event.current != null ? ToRootRect(r) : r; _tgtF = Time.frameCount;
        }

        public static bool Rolling { get { return _rolling; } }

        /// <summary>The number the counter should show this frame: rolls up while coins are landing,
        /// shows the true value otherwise. Call it instead of formatting the bits directly.</summary>
        public static int Shown(int bits)
        {
            if (!_rolling) { _seen = bits; _seenT = Time.unscaledTime; return bits; }
            // The start is inferred here when Burst had neither balanceBefore nor a recent seen
            // value. It is clamped at 0.
            if (_start < 0) _start = Mathf.Max(0, bits - _gain); // first paint of this shower: catch the purse up
            // A balance below the start means it was spent or reset mid-roll, so the true value is
            // shown as-is.
            if (bits < _start) return bits;
            return Mathf.Min(bits, _start + Mathf.FloorToInt(_disp));
        }

        /// <summary>Registers the in-game readout showing <paramref name="bits"/> in <paramref name="r"/>:
        /// while idle it remembers the value, and during a shower its rect becomes the jackpot's cash-out
        /// target, so a win animates into the readout the player is actually looking at.</summary>
        internal static void Chip(Rect r, int bits)
        {
            if (!_rolling) { _seen = bits; _seenT = Time.unscaledTime; }
            if (!_rolling && _coinsLive == 0) return;
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            _chip = ToRootRect(r); _chipF = Time.frameCount;
        }

        /// <summary>How much bigger the readout's cartouche should stand right now (1 = at rest).</summary>
        internal static float ChipScale { get { return 1f + 0.14f * _pulse; } }

        /// <summary>Warm glow behind the readout, brighter while it pulses after a hit.</summary>
        internal static void ChipGlow(Rect r)
        {
            Color c = GUI.color; float s = UIKit.Scale;
            float a = (0.22f + 0.50f * _pulse);
            GUI.color = new Color(Gold.r, Gold.g, Gold.b, a);
            GUI.DrawTexture(new Rect(r.x - 22f * s, r.y - 16f * s, r.width + 44f * s, r.height + 32f * s), NavRadial.Soft());
            GUI.color = c;
        }

        /// <summary>The bits shown full-size in <paramref name="r"/>, each digit scrolling to its new
        /// value while a shower is landing.</summary>
        internal static void DrawCounter(Rect r, int bits, GUIStyle st)
        {
            if (_rolling && _start < 0) _start = Mathf.Max(0, bits - _gain); // first paint of this shower: catch up
            float v = !_rolling || bits < _start ? bits : Mathf.Min(bits, _start + _disp);
            if (v < 0) v = 0;
            int whole = Mathf.FloorToInt(v); float frac = v - whole;
            // Cell width is the widest digit glyph in this style, measured once per font and size.
            // This keeps every column fixed while digits scroll. The 4-pixel floor keeps the cell
            // from reaching zero or going negative when padding is wider than the glyph.
            if (st.fontSize != _digFs || st.font != _digFont || _digW < 0f) { _digFs = st.fontSize; _digFont = st.font; _digW = 0f;
                for (int d = 0; d < 10; d++) { _digC.text = DIG[d]; _digW = Mathf.Max(_digW, st.CalcSize(_digC).x); }
                _digW = Mathf.Max(4f, _digW - st.padding.horizontal); }
            // Width comes from the larger of the true and the displayed value, so the box does not
            // jump when a carry adds a digit. Digits caps at 10, the most places a positive int
            // can have.
            int n = Digits(Mathf.Max(bits, whole));
            float cellW = _digW, total = cellW * n, left = r.center.x - total * 0.5f, h = r.height;
            Color o = GUI.contentColor;
            GUI.contentColor = Color.Lerp(Color.white, Gold, 0.55f + 0.45f * _pulse);
            int place = 1; for (int i = 1; i < n; i++) place *= 10;
            for (int p = 0; p < n; p++)
            {
                int dig = whole / place;
                // Fraction of this place's digit already rolling toward the next value. It is
                // non-zero only when every lower place reads 9, as in an odometer. Example: v =
                // 129.4, hundreds place gives 129 - 100 + 0.4 - 99 = -69.6, clamped to 0. At the
                // ones place it gives 9 + 0.4 - 0 = 9.4, clamped to 1. So only the ones place
                // moves a full cell.
                float f = Mathf.Clamp01(whole - dig * place + frac - (place - 1));
                // Leading zeros are hidden unless the place is the last one, or a carry is about
                // to bring it up to 1, as when 99.6 rolls toward 100.
                if (dig != 0 || p >= n - 1 || f > 0f)
                {
                    int D = dig % 10;
                    GUI.BeginGroup(new Rect(left + p * cellW, r.y, cellW, h));
                    GUI.Label(new Rect(-2f, -f * h, cellW + 4f, h), DIG[D], st);
                    if (f > 0f) GUI.Label(new Rect(-2f, (1f - f) * h, cellW + 4f, h), DIG[(D + 1) % 10], st);
                    GUI.EndGroup();
                }
                place /= 10;
            }
            GUI.contentColor = o;
        }
        static int Digits(int v) { int n = 1; while (v >= 10 && n < 10) { v /= 10; n++; } return n; }

        static int TierOf(int amount)
        {
            return amount >= 1000 ? 4 : amount >= 250 ? 3 : amount >= 100 ? 2 : amount >= 30 ? 1 : 0;
        }

        static float R() { uint x = _rng; x ^= x << 13; x ^= x >> 17; x ^= x << 5; _rng = x; return (x & 0xFFFFFF) / 16777216f; }
        static float S() { return R() * 2f - 1f; }

        /// <summary>
        /// Positions are stored relative to the jackpot's own GUI root, which Draw captures each
        /// repaint. This lets points taken inside windows or groups match what Draw renders.
        /// </summary>
        static Vector2 ToRoot(Vector2 local) { return GUIUtility.GUIToScreenPoint(local) - _rootOff; }
        static Rect ToRootRect(Rect r)
        {
            Vector2 a = ToRoot(new Vector2(r.xMin, r.yMin)), b = ToRoot(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        static void Say(string id, int step, float semis, float vol)
        {
            // A failing or missing voice hook must never break the UI, so errors are swallowed.
            try { Action<string, int, float, float, int> v = Voice; if (v != null) v(id, step, semis, vol, _bus); } catch { }
        }
        static void Buzz(int k)
        {
            try
            {
                switch (k)
                {
                    case 0: Haptics.Buzz(new[] { 10 }); break;
                    case 1: Haptics.Buzz(new[] { 12, 24, 12 }); break;
                    case 2: Haptics.Buzz(new[] { 16, 30, 16, 30, 40 }); break;
                    default: Haptics.Buzz(new[] { 20, 30, 20, 30, 20, 30, 70 }); break;
                }
            }
            catch { }
        }

        // ---------- where coins land ----------
        static Rect TargetRect()
        {
            int f = Time.frameCount;
            // Sources are tried in priority order. A rect counts as current for 3 frames after it
            // was last reported, so a skipped repaint does not send coins to the fallback corner.
            if (f - _tgtF <= 3) return _tgt;                 // wherever the purse was last drawn
            if (OsChrome.Live) { Rect o = OsChrome.BitsTarget; if (o.width > 0f) return o; } // the live readout itself
            if (f - _chipF <= 3) return _chip;               // the readout registered through Chip
            Rect sa = Screen.safeArea; float s = UIKit.Scale;
            // This fallback uses GUI y going down, so it converts the bottom-up safe area with
            // Screen.height − yMax.
            return new Rect(sa.xMax - 96f * s, Screen.height - sa.yMax + 12f * s, 76f * s, 30f * s); // top-right chip
        }

        // ---------- simulation + drawing (unscaled time, GUI root space) ----------

        static void Spawn(Vector2 from, int amount, int tier)
        {
            float s = UIKit.Scale;
            int n = COINS[tier], made = 0;
            float spread = SPREAD[tier];   // the shower spreads WIDE: high burst, long drift, reads as "cascade"
            for (int i = 0; i < MAX_COINS && made < n; i++)
            {
                if (_coins[i].Alive) continue;
                float up = (620f + 420f * R()) * (tier >= 3 ? 1.12f : 1f);
                _coins[i] = new Coin
                {
                    P = from,
                    V = new Vector2(S() * (90f + 230f * R()) * s, -up * s),
                    Age = -made * (spread / n) * 0.35f, Fly = 0.34f + 0.26f * R() + made * (spread / n), Home = 0.36f + 0.14f * R(),
                    Spin = R() * 6.28f, SpinW = (7f + 7f * R()) * (R() < .5f ? -1f : 1f),
                    Size = (17f + 7f * R()) * s * (tier >= 3 ? 1.12f : 1f),
                    Value = (float)amount / n,
                    Kind = (byte)(R() < .12f ? 2 : R() < .35f ? 1 : 0),
                    Alive = true
                };
                made++; _coinsLive++;
            }
            // When the 72-slot pool is full, the share of unspawned coins goes straight into
            // _landed, so the counter still reaches the full amount. Example: 32 coins wanted, 20
            // made, 100 bits gives 100·12/32 = 37.5 credited at once.
            if (made < n) _landed += (float)(amount * (n - made)) / n; // any coins we could not spawn still count
            // gold stars + a white flash where it all starts
            int stars = 6 + tier * 4;
            for (int i = 0; i < stars; i++)
            {
                float a = (float)i / stars * 6.2832f + R() * .4f, sp = (160f + 220f * R()) * s;
                AddSpark(from, new Vector2(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp), 0.35f + 0.25f * R(), (6f + 6f * R()) * s,
                         (byte)(R() < .3f ? 1 : 0));
            }
            AddSpark(from, Vector2.zero, 0.28f, (60f + 14f * tier) * s, 2);
        }

        static void AddSpark(Vector2 p, Vector2 v, float life, float size, byte kind)
        {
            _sparks[_sparkNext] = new Spark { P = p, V = v, Age = 0f, Life = life, Size = size, Kind = kind, Alive = true };
            // Sparks use a ring buffer. Once 160 are live, new ones overwrite the oldest, even if
            // it is still alive.
            _sparkNext = (_sparkNext + 1) % MAX_SPARKS;
        }

        static void Step(float dt)
        {
            // dt is capped at 50 ms, so a hitch or resume does not fling coins or skip the roll.
            if (dt > 0.05f) dt = 0.05f;
            _now += dt;
            float s = UIKit.Scale, grav = 2300f * s;
            Rect tr = TargetRect(); Vector2 tgt = tr.center;

            for (int i = 0; i < MAX_COINS; i++)
            {
                if (!_coins[i].Alive) continue;
                Coin c = _coins[i];
                c.Age += dt; c.Spin += c.SpinW * dt;
                // Delayed coins still spin and age but do not move. They are stored back so the
                // age change is kept.
                if (c.Age < 0f) { _coins[i] = c; continue; } // still in its little delay
                if (!c.Homing)
                {
                    c.V.y += grav * dt;
                    c.V *= (1f - 0.7f * dt); // air drag so the burst slows to a fall
                    c.P += c.V * dt;
                    if (c.Age >= c.Fly)
                    {
                        c.Homing = true; c.H0 = c.P; c.HT = 0f;
                        // The control point sits 30% of the way to the target, lifted up and
                        // jittered sideways, so each coin arcs in along a slightly different path.
                        c.Ctl = Vector2.Lerp(c.P, tgt, 0.3f) + new Vector2(S() * 70f * s, -(90f + 70f * R()) * s);
                    }
                }
                else
                {
                    // HT goes from 0 to 1 over Home seconds. Squaring it to w makes the flight
                    // start slowly and speed up into the purse.
                    c.HT += dt / c.Home;
                    float u = Mathf.Clamp01(c.HT), w = u * u, m = 1f - w;
                    c.P = m * m * c.H0 + 2f * m * w * c.Ctl + w * w * tgt; // quadratic Bezier, always ends on the purse
                    c.Trail -= dt;
                    if (c.Trail <= 0f)
                    {
                        c.Trail = 0.028f;
                        AddSpark(c.P + new Vector2(S() * 4f * s, S() * 4f * s),
                                 new Vector2(S() * 40f * s, S() * 40f * s), 0.32f, (5f + 5f * R()) * s,
                                 (byte)(R() < .25f ? 1 : 0));
                    }
                    if (u >= 1f)
                    {
                        c.Alive = false; _coinsLive--; _landed += c.Value; _pulse = 1f;
                        for (int k = 0; k < 3; k++) // arrival flash
                            AddSpark(tgt, new Vector2(S() * 220f * s, S() * 160f * s), 0.3f, (6f + 5f * R()) * s,
                                     k == 0 ? (byte)1 : (byte)0);
                    }
                }
                _coins[i] = c;
            }
            for (int i = 0; i < MAX_SPARKS; i++)
            {
                if (!_sparks[i].Alive) continue;
                Spark sp = _sparks[i]; sp.Age += dt;
                if (sp.Age >= sp.Life) { sp.Alive = false; _sparks[i] = sp; continue; } // dead: drop before the drift below so a spark that ends this frame never takes an extra slice
                sp.V *= (1f - 3.2f * dt); sp.V.y += 260f * s * dt;
                sp.P += sp.V * dt;
                _sparks[i] = sp;
            }

            // the purse: ease toward the coins as they land, tick voices in bursts, ding when done
            if (_rolling)
            {
                // When no coins are live, anything still unaccounted for, such as rounding of
                // per-coin values or coins that were never spawned, is counted as landed so the
                // roll can finish at exactly _gain.
                if (_coinsLive <= 0) { _coinsLive = 0; _landed = _gain; }
                float gap = _landed - _disp;
                // Speed is the larger of 10 times the gap per second and half the gain per second,
                // with a floor of 2. Example: a 100-bit win with a 5-bit gap moves at max(50, 50)
                // per second. The Min keeps the counter from passing what has actually landed.
                if (gap > 0f) _disp = Mathf.Min(_landed, _disp + Mathf.Max(gap * 10f, Mathf.Max(2f, _gain * 0.5f)) * dt);
                // Voice bursts are paced by the payout fraction. Example: _gain 100, _ticks 14,
                // _disp 50 gives floor(7.001) = 7 bursts due. The 0.001 keeps float error from
                // losing the final burst at 100%.
                int bursts = _gain > 0 ? Mathf.Min(_ticks, Mathf.FloorToInt(_disp / _gain * _ticks + 0.001f)) : _ticks;
                if (_tickDone < bursts && _now - _tickAt >= 0.036f)
                {
                    int k = _tickDone++;
                    // The first 16 ticks walk steps 0 to 7 twice. After that they cycle steps 4 to
                    // 7. From tick 8 the pitch is one octave up.
                    int step = k < 16 ? (k % 8) : 4 + (k % 4); // pitch settles as it pays out
                    float semi = k < 8 ? 0f : 12f;
                    Say("coin", step, semi, 0.42f + 0.25f * Mathf.Clamp01(k / 16f));
                    _tickAt = _now;
                }
                // The final ding needs four things: every coin in, the counter at the full gain,
                // and every tick burst voiced. The 0.001 absorbs float error in _disp.
                if (!_dinged && _coinsLive == 0 && _disp >= _gain - 0.001f && _tickDone >= _ticks)
                {
                    _dinged = true; _endAt = _now; _pulse = 1f;
                    Say("coin", 7, 12f, 0.9f);
                    if (_tier >= 2) Say("coins", -1, 5f, 0.55f);
                    Buzz(0);
                }
                // Rolling stays true for 0.75 s after the ding, so Shown keeps the displayed total
                // until the purse value catches up.
                if (_dinged && _now - _endAt > 0.75f)
                {
                    _rolling = false; _start = -1; _gain = 0; _disp = 0f; _landed = 0f; _tier = 0;
                }
            }
            _pulse = Mathf.Max(0f, _pulse - dt * 3.5f);
            _flash = Mathf.Max(0f, _flash - dt * 0.7f);
            _raysT += dt; _bigT += dt;
        }

        static bool Busy
        {
            get
            {
                // The view stays enabled while any effect can still be on screen. The 1.2 and 1.8
                // limits match the rays and banner durations used in Draw.
                if (_rolling || _coinsLive > 0 || _flash > 0f || _raysT < 1.2f || _bigT < 1.8f) return true;
                for (int i = 0; i < MAX_SPARKS; i++) if (_sparks[i].Alive) return true;
                return false;
            }
        }

        static void Draw()
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint) return;
            // Draw resets the matrix so coins render unscaled in screen space. _rootOff is read
            // after the reset, so ToRoot is measured against this root.
            GUI.matrix = Matrix4x4.identity;       // simulation lives in screen space
            _rootOff = GUIUtility.GUIToScreenPoint(Vector2.zero);
            Color saveCol = GUI.color;
            try
            {
                float s = UIKit.Scale;
                Texture2D soft = NavRadial.Soft();
                if (_coinTex == null) _coinTex = UIKit.Disc(new Color(1f, 0.81f, 0.29f), new Color(1f, 0.95f, 0.69f), 0.20f);
                if (_coinHot == null) _coinHot = UIKit.Disc(new Color(1f, 0.95f, 0.69f), Color.white, 0.20f);

                if (_flash > 0f)
                {
                    GUI.color = new Color(1f, 0.85f, 0.4f, _flash * 0.6f);
                    GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                }
                if (_raysT < 1.2f)
                {
                    // Alpha falls off quadratically over 1.2 s, while the size pops up over the
                    // first 0.22 s.
                    float a = _raysT / 1.2f, pop = Mathf.Clamp01(_raysT / 0.22f), k = (1f - a) * (1f - a);
                    float size = (150f + 120f * pop) * s * _raysK;
                    GUI.color = new Color(1f, 0.86f, 0.42f, 0.55f * k);
                    GUI.DrawTexture(new Rect(_raysAt.x - size * 0.6f, _raysAt.y - size * 0.6f, size * 1.2f, size * 1.2f), soft);
                    Matrix4x4 m = GUI.matrix;
                    GUIUtility.RotateAroundPivot(_raysT * 38f, _raysAt);
                    GUI.color = new Color(1f, 0.93f, 0.6f, 0.75f * k);
                    GUI.DrawTexture(new Rect(_raysAt.x - size, _raysAt.y - size, size * 2f, size * 2f), Rays());
                    GUI.matrix = m;
                }
                // sparks
                for (int i = 0; i < MAX_SPARKS; i++)
                {
                    if (!_sparks[i].Alive) continue;
                    Spark sp = _sparks[i];
                    float t = sp.Age / sp.Life, l = 1f - t;
                    if (sp.Kind == 2)
                    {
                        float sz = sp.Size * (0.6f + 0.8f * t);
                        GUI.color = new Color(1f, 0.95f, 0.75f, 0.85f * l * l);
                        GUI.DrawTexture(new Rect(sp.P.x - sz, sp.P.y - sz, sz * 2f, sz * 2f), soft);
                    }
                    else
                    {
                        float sz = sp.Size * (1f - 0.5f * t);
                        GUI.color = sp.Kind == 1 ? new Color(1f, 1f, 1f, l) : new Color(GoldHot.r, GoldHot.g, GoldHot.b, l);
                        if (sp.Kind == 1) // four-point star, fades and shrinks
                        {
                            GUI.DrawTexture(new Rect(sp.P.x - sz * 1.8f, sp.P.y - sz * 0.22f, sz * 3.6f, sz * 0.44f), soft);
                            GUI.DrawTexture(new Rect(sp.P.x - sz * 0.22f, sp.P.y - sz * 1.8f, sz * 0.44f, sz * 3.6f), soft);
                        }
                        else GUI.DrawTexture(new Rect(sp.P.x - sz, sp.P.y - sz, sz * 2f, sz * 2f), soft);
                    }
                }
                // coins (skip any still in their delay)
                for (int i = 0; i < MAX_COINS; i++)
                {
                    if (!_coins[i].Alive || _coins[i].Age < 0f) continue;
                    Coin c = _coins[i];
                    // The width never drops below 22%, so a coin seen edge-on never vanishes.
                    float twin = 0.22f + 0.78f * Mathf.Abs(Mathf.Cos(c.Spin)); // nearly edge-on once per revolution: a real coin turn
                    // A coin grows in over 80 ms after launch and shrinks by 40% as it homes in.
                    float scale = c.Homing ? 1f - 0.4f * Mathf.Clamp01(c.HT) : Mathf.Clamp01(c.Age / 0.08f);
                    float size = c.Size * scale;
                    Color tint = c.Kind == 2 ? Cyan : Gold; // rare cyan crystals
                    GUI.color = new Color(tint.r, tint.g, tint.b, 0.42f);
                    GUI.DrawTexture(new Rect(c.P.x - size * 1.15f, c.P.y - size * 1.15f, size * 2.3f, size * 2.3f), soft); // golden rim
                    GUI.color = Color.white;
                    float w = size * twin;
                    GUI.DrawTexture(new Rect(c.P.x - w * 0.5f, c.P.y - size * 0.5f, w, size), c.Kind == 1 ? _coinHot : _coinTex);
                    float glint = Mathf.Max(0f, Mathf.Cos(c.Spin * 2f + 0.6f));
                    if (glint > 0.55f)
                    {
                        float g = size * 0.9f * (glint - 0.55f) / 0.45f;
                        GUI.color = new Color(1f, 1f, 1f, 0.9f);
                        GUI.DrawTexture(new Rect(c.P.x - g * 1.6f, c.P.y - size * 0.18f - g * 0.12f, g * 3.2f, g * 0.24f), soft);
                        GUI.DrawTexture(new Rect(c.P.x - g * 0.12f, c.P.y - size * 0.18f - g * 1.2f, g * 0.24f, g * 2.4f), soft);
                    }
                }
                // the BIG WIN announcement
                if (_bigT < 1.8f) DrawBig(s);
            }
            finally { GUI.color = saveCol; }
        }

        static void DrawBig(float s)
        {
            float ts = UIKit.Scale * UIKit.TextScale;
            // The styles are rebuilt only when the combined UI and text scale changes.
            if (_bigSt == null || Mathf.Abs(_bigFor - ts) > 0.001f)
            {
                _bigFor = ts;
                _bigSt = new GUIStyle(UIKit.H1) { alignment = TextAnchor.MiddleCenter, wordWrap = false, fontStyle = FontStyle.Bold, richText = false, clipping = TextClipping.Overflow };
                _bigSt.fontSize = UIKit.Fs(42f);
                _bigSt.normal.textColor = Color.white;
                _lineSt = new GUIStyle(_bigSt); _lineSt.fontSize = UIKit.Fs(24f);
            }
            float t = _bigT / 1.8f;
            // The banner stays fully opaque for the first 80% of its 1.8 s, then fades out
            // linearly.
            float a = t < 0.8f ? 1f : 1f - (t - 0.8f) / 0.2f;
            float scale = 1f + 0.55f * Mathf.Exp(-_bigT * 9f) * Mathf.Cos(_bigT * 22f); // a pop with two decaying wobbles
            float y = Screen.height * 0.38f;
            if (OsChrome.Live)
            {
                float clearTop, clearBottom;
                OsChrome.Band(out clearTop, out clearBottom);
                // When OsChrome is live, the banner sits 36% of the way down the band it reports
                // as clear, not at a fixed 38% of the screen.
                y = Mathf.Lerp(clearTop, clearBottom, 0.36f);
            }
            Rect titleR = new Rect(0f, y - 34f * s, Screen.width, 60f * s);
            Rect lineR = new Rect(0f, y + 26f * s, Screen.width, 36f * s);
            Matrix4x4 save = GUI.matrix;
            GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), new Vector2(Screen.width * 0.5f, y));
            Color c = GUI.contentColor;
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.contentColor = new Color(0.12f, 0.06f, 0f, 0.85f); // readable drop shadow
            GUI.Label(new Rect(titleR.x + 3f * s, titleR.y + 4f * s, titleR.width, titleR.height), _bigTitle, _bigSt);
            GUI.Label(new Rect(lineR.x + 2f * s, lineR.y + 3f * s, lineR.width, lineR.height), _bigLine, _lineSt);
            float shim = 0.5f + 0.5f * Mathf.Sin(_bigT * 14f);
            GUI.contentColor = Color.Lerp(Gold, GoldHot, shim);
            GUI.Label(titleR, _bigTitle, _bigSt);
            GUI.contentColor = GoldHot;
            GUI.Label(lineR, _bigLine, _lineSt);
            GUI.contentColor = c; GUI.matrix = save;
        }

        static Texture2D Rays()
        {
            if (_rays != null) return _rays;
            _rays = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "jackpot-rays", hideFlags = HideFlags.DontSave };
            Color32[] px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = x + .5f - 64f, dy = y + .5f - 64f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / 64f;
                    float ang = Mathf.Atan2(dy, dx);
                    float rays = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(ang * 12f), 5f); // 12 sharp spokes
                    float falloff = Mathf.Clamp01(1f - r);
                    float dot = Mathf.Clamp01(1f - r * 2.6f); // bright core
                    float v = Mathf.Clamp01(rays * falloff * falloff * 0.9f + dot * dot * 0.8f);
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)(v * 255f));
                }
            // Apply with makeNoLongerReadable true releases the CPU copy. The pixels cannot be
            // read back after this.
            _rays.SetPixels32(px); _rays.Apply(false, true);
            return _rays;
        }

        static void Wake()
        {
            if (_view == null)
            {
                GameObject go = new GameObject("jackpot");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _view = go.AddComponent<View>();
            }
            _view.enabled = true;
        }

        sealed class View : MonoBehaviour
        {
            void Awake() { useGUILayout = false; }
            void Update()
            {
                Step(Time.unscaledDeltaTime);
                // The view disables itself when idle, so Update costs nothing between wins. Wake
                // turns it back on.
                if (!Busy) enabled = false;
            }
            void OnGUI()
            {
                // A lower depth draws on top. This puts the overlay above other OnGUI layers.
                GUI.depth = -1200; // above every scan/nav layer
                Draw();
            }
        }

        struct Coin
        {
            public Vector2 P, V, H0, Ctl;
            public float Age, Fly, Home, HT, Spin, SpinW, Size, Value, Trail;
            public byte Kind; // 0 gold, 1 shiny, 2 cyan crystal
            public bool Alive, Homing;
        }
        struct Spark { public Vector2 P, V; public float Age, Life, Size; public byte Kind; public bool Alive; }
    }
}
