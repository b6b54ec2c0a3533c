/*
 * Plays a one-time boot splash drawn with immediate-mode GUI on each Repaint: a progress value p =
 * elapsed / hold drives smoothstep envelopes for static, a grid, sweeps, hex columns, a bar graph
 * and a frequency ruler, two false locks near p 0.24 and 0.4, the real lock at p 0.6, snapping
 * brackets, the helix handoff and typed text. Input must run first: it starts the clock and
 * decides whether the splash plays at all, and a press sets the fade start. Draw sets the fade
 * start itself once hold plus linger has passed, and ends the splash FADE seconds after the fade
 * starts. A music hold taken by HoldScore is released when the fade starts, on End, or in Release.
 * Styles and textures are built lazily in Draw, and Release destroys the textures.
 */
using System.Globalization;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Shell
{
    // Cinematic signal acquisition: static → voice graph → false lock →
    // real lock → bracket snap → wordmark. Pure IMGUI.
    internal sealed class SignalLock
    {
        /// <summary>
        /// Length of the fade-out in seconds. Draw computes fade = (now - _fadeAt) / FADE and ends
        /// the splash when that reaches 1.
        /// </summary>
        const float FADE = 0.6f;
        const float LOCK = 0.6f;
        /// <summary>
        /// Static, so it is shared by every instance. Once one splash has started or been skipped,
        /// any later instance ends on its first Input without drawing.
        /// </summary>
        static bool _played;
        /// <summary>
        /// BARS is the bar count in the voice graph, NOISE is the side length of the noise, ring
        /// and sweep textures, and COLS is the number of hex columns.
        /// </summary>
        const int BARS = 48;
        const int NOISE = 128;
        const int COLS = 11;

        /// <summary>
        /// -1 means not started; the first Input sets it. For _fadeAt, -1 means no fade has been
        /// requested yet.
        /// </summary>
        float _t0 = -1f;
        float _fadeAt = -1f;
        bool _done;
        /// <summary>
        /// One-shot flags so each boot sound plays at most once per splash.
        /// </summary>
        bool _sStatic, _sLock, _sGlide;

        Texture2D _noise, _ring, _sweep, _vig, _grid, _ticks;
        GUIStyle _word, _wordL, _tag, _stat, _statL, _glyph, _freq;
        /// <summary>
        /// The scale and layout version the current styles were built for. Draw rebuilds them when
        /// either changes.
        /// </summary>
        float _styledFor = -1f;
        int _styledVer = int.MinValue;
        /// <summary>
        /// _wordW[n] holds the width of the first n characters of WORD in the _wordL style, for n
        /// from 0 to WORD.Length. Draw uses it to center the full word and to place the cursor
        /// after the typed prefix.
        /// </summary>
        readonly float[] _wordW = new float[WORD.Length + 1];
        readonly float[] _lockW = new float[LOCKED.Length + 1];
        /// <summary>
        /// Width of four hex glyphs in the _glyph style, used as the width of each falling column.
        /// </summary>
        float _hexW;
        /// <summary>
        /// Per-instance xorshift state for Next. Noise pixels and per-frame jitter draw from the
        /// same stream, so the sequence keeps running across frames.
        /// </summary>
        uint _rng = 2654435769u;

        static readonly Color Mint = new Color(0.486f, 0.941f, 0.69f);
        static readonly Color Ice = new Color(0.55f, 0.85f, 1f);
        static readonly Color Pale = new Color(0.933f, 0.969f, 1f);
        static readonly Color Amber = new Color(1f, 0.78f, 0.29f);
        static readonly Color Red = new Color(1f, 0.32f, 0.42f);
        static readonly Color Cyan = new Color(0.3f, 0.92f, 1f);

        const string WORD = "A.R.C.H.I.V.E.";
        const string LOCKED = "SIGNAL LOCKED";
        const string HEX_DIGITS = "0123456789ABCDEF";

        /// <summary>
        /// The prefix tables hold every leading substring, including the empty one. Typing can then
        /// pick a cached string instead of allocating one each frame.
        /// </summary>
        static readonly string[] WORD_PRE;
        static readonly string[] LOCK_PRE;
        static readonly string[] HEX;
        static readonly string[] DATA;
        static readonly string[] FREQ;
        static readonly float[] COL_SPEED = new float[COLS];
        static readonly float[] COL_SEED = new float[COLS];

        bool _holding;

        static SignalLock()
        {
            WORD_PRE = new string[WORD.Length + 1];
            for (int i = 0; i <= WORD.Length; i++) WORD_PRE[i] = WORD.Substring(0, i);
            LOCK_PRE = new string[LOCKED.Length + 1];
            for (int i = 0; i <= LOCKED.Length; i++) LOCK_PRE[i] = LOCKED.Substring(0, i);
            HEX = new string[16];
            for (int i = 0; i < 16; i++) HEX[i] = HEX_DIGITS[i].ToString();

            // Fixed-seed xorshift so the glyph field is the same every run.
            uint x = 625341585u;
            // Each DATA entry is four hex characters, each taken from the top four bits of a
            // successive state (x >> 28 gives 0..15).
            DATA = new string[24];
            for (int i = 0; i < DATA.Length; i++)
            {
                char[] g = new char[4];
                for (int j = 0; j < 4; j++)
                {
                    x ^= x << 13; x ^= x >> 17; x ^= x << 5;
                    g[j] = HEX_DIGITS[(int)(x >> 28)];
                }
                DATA[i] = new string(g);
            }
            // Column seeds continue the same generator after the DATA glyphs, so changing DATA's
            // length changes the columns too. COL_SEED takes the top 24 bits as a value in [0,1).
            // COL_SPEED is 0.06 + 0.16 * k / 100 for k in 0..99; for example, k = 50 gives 0.14.
            for (int i = 0; i < COLS; i++)
            {
                x ^= x << 13; x ^= x >> 17; x ^= x << 5;
                COL_SEED[i] = (x >> 8) * (1f / 16777216f);
                COL_SPEED[i] = 0.06f + 0.16f * ((x >> 3) % 100u) / 100f;
            }

            // FREQ[i] reads "1360.4 MHz" through "1480.4 MHz" for i from 0 to 120. Invariant
            // culture keeps the digits from being localized.
            FREQ = new string[121];
            for (int i = 0; i < FREQ.Length; i++)
                FREQ[i] = (1360 + i).ToString(CultureInfo.InvariantCulture) + ".4 MHz";
        }

        /// <summary>
        /// Also true before Input has started the clock. It turns false only through End.
        /// </summary>
        public bool Active => !_done;

        // Holds the score at the given scene until the splash fades or ends.
        // No-op once the splash has played or when it is switched off.
        public void HoldScore(int sceneHandle)
        {
            // Not taken once the splash has ended, has already played, or is switched off by
            // config.
            if (_done || _played || !UiLayout.KB(UiSchema.BootSplashOn)) return;
            _holding = true;
            Buddies.Scan.Sfx.HoldScore(sceneHandle);
        }

        // Ending the splash by any path releases a pending hold.
        void End()
        {
            // Does not set _played; Skip does that separately.
            _done = true;
            if (!_holding) return;
            _holding = false;
            Buddies.Scan.Sfx.ReleaseScore();
        }

        // Swallows pointer and touch input while the splash runs so nothing
        // reaches the menu underneath; a press starts the fade-out.
        public void Input(Event e, float now)
        {
            if (_done) return;
            // The first event of any type starts the clock. This is also where the splash decides
            // whether to play; otherwise it ends at once and Draw never renders.
            if (_t0 < 0f)
            {
                _t0 = now;
                if (_played || !UiLayout.KB(UiSchema.BootSplashOn)) { End(); return; }
                _played = true;
            }
            switch (e.type)
            {
                case EventType.MouseDown:
                case EventType.TouchDown:
                    // Only the first press sets the fade start, so later taps don't restart the
                    // fade.
                    if (_fadeAt < 0f) _fadeAt = now;
                    e.Use();
                    break;
                // Other pointer events are consumed with no effect, so a drag or release can't
                // reach the menu. Events not listed here pass through untouched.
                case EventType.MouseUp:
                case EventType.MouseDrag:
                case EventType.TouchUp:
                case EventType.TouchMove:
                    e.Use();
                    break;
            }
        }

        /// <summary>
        /// Marks the splash as played even when Input never ran, so later instances won't play it
        /// either.
        /// </summary>
        public void Skip() { End(); _played = true; }

        public void Draw(Rect helixAt, DnaHelix helix, float now)
        {
            // Nothing is drawn until Input has started the clock.
            if (_done || _t0 < 0f) return;
            // Restricting to Repaint also means the sound cues, the fade check and random-number
            // draws advance once per painted frame.
            if (Event.current.type != EventType.Repaint) return;

            float s = UIKit.Scale;
            // The hold is floored at 0.2 s so p = t / hold stays finite.
            float hold = Mathf.Max(0.2f, UiLayout.K(UiSchema.BootSplashHold));
            float t = now - _t0;
            // The automatic fade starts at hold plus linger. For example, with hold 3 and linger
            // 1, the fade starts at t = 4 and the splash ends at t = 4.6.
            float minLife = hold + Mathf.Max(0f, UiLayout.K(UiSchema.BootSplashLinger));
            if (_fadeAt < 0f && t >= minLife) _fadeAt = _t0 + minLife;
            float fade = _fadeAt < 0f ? 0f : Mathf.Clamp01((now - _fadeAt) / FADE);
            // A finished fade ends the splash before anything is drawn this frame.
            if (fade >= 1f) { End(); return; }
            // Once the fade-out has started, the hold is released.
            if (_fadeAt >= 0f && _holding) { _holding = false; Buddies.Scan.Sfx.ReleaseScore(); }

            // One-shot cues: static on start, lock at the real lock, glide on fade-out.
            if (!_sStatic) { _sStatic = true; Snd.Play("boot.static"); }
            // The lock cue fires at p = 0.6 unless a press has already started the fade.
            if (!_sLock && t >= 0.6f * hold && _fadeAt < 0f) { _sLock = true; Snd.Play("boot.lock"); }
            if (!_sGlide && _fadeAt >= 0f) { _sGlide = true; Snd.Play("boot.glide"); }

            // Styles depend on UI scale, text scale and layout version, so a change in any of them
            // rebuilds the styles and their cached widths.
            if (_word == null || Mathf.Abs(_styledFor - s * UIKit.TextScale) > 0.001f
                || _styledVer != UiLayout.Version) Styles(s);
            if (_noise == null) MakeTextures();

            // alpha fades the whole scene over the fade. veil fades the foreground faster,
            // reaching zero when fade is 0.4.
            float p = Mathf.Clamp01(t / hold);
            float alpha = 1f - Smooth(0f, 1f, fade);
            float veil = 1f - Smooth(0f, 0.4f, fade);

            float lockU = t - 0.6f * hold; // seconds since the real lock
            float snap = Smooth(0.6f, 0.68f, p); // the snow band's collapse at the lock
            // The two false-lock pulses span p 0.21–0.30 and 0.37–0.46, so they never overlap and
            // focus stays within 0..1.
            float focus = FalseLock(p, 0.24f) + FalseLock(p, 0.4f);
            // Flickers between 0.55 and 1.
            float blink = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(t * 41f));

            float w = Screen.width, h = Screen.height;
            Color deep = Color.Lerp(ArchiveTheme.P.Deep, Color.black, 0.6f);
            Rect full = new Rect(0f, 0f, w, h);

            // Every centered effect scales from helixSize, which is 1.2 times the helix's final
            // width.
            float helixSize = helixAt.width * 1.2f;
            float cy = h * 0.4f;
            float cx = w * 0.5f;
            Color prev = GUI.color;

            Tint(full, deep, alpha);

            // Faint scrolling grid, fading as the lock snaps.
            float gridA = 0.1f * alpha * (1f - 0.6f * snap) * Smooth(0f, 0.12f, p);
            // Texture coordinates repeat once per cell, so each grid tile spans 26 * s pixels. The
            // y offset scrolls the grid with time.
            float cell = 26f * s;
            if (gridA > 0.004f)
            {
                GUI.color = new Color(Ice.r, Ice.g, Ice.b, gridA);
                GUI.DrawTextureWithTexCoords(full, _grid,
                    new Rect(0f, -t * 0.35f, w / cell, h / cell));
            }

            // Blue channel-glow behind the arc so the scene reads as a panel
            // drawing itself, not a void.
            GUI.color = new Color(0.24f, 0.55f, 1f, 0.22f * Smooth(0.3f, 0.8f, p) * alpha);
            GUI.DrawTexture(new Rect(cx - helixSize * 1.4f, cy - helixSize * 1.1f,
                helixSize * 2.8f, helixSize * 2.2f), NavRadial.Soft());

            // Snow, collapsing to a thin band at the lock.
            float snow = (1f - 0.8f * Smooth(0.25f, 0.7f, p)) * alpha;
            if (snow > 0.01f)
            {
                // As snap goes from 0 to 1, the band shrinks from full screen height to 6 * s
                // pixels centered on cy.
                float bandH = Mathf.Lerp(h, 6f * s, snap);
                float bandY = Mathf.Lerp(0f, cy - bandH * 0.5f, snap);
                Rect snowband = new Rect(0f, bandY, w, bandH);
                // Two noise layers share the band. The coarse one drifts smoothly with t, while
                // the fine one jumps to a new random offset every frame for flicker. The
                // coordinates divide by 128 so each noise texel covers cs pixels.
                float cs = 7f * s;
                GUI.color = new Color(Ice.r, Ice.g, Ice.b, 0.16f * snow);
                GUI.DrawTextureWithTexCoords(snowband, _noise,
                    new Rect(t * 0.03f, t * 0.05f, w / cs / 128f, bandH / cs / 128f));
                float cs2 = 3f * s;
                GUI.color = new Color(Ice.r, Ice.g, Ice.b, 0.26f * snow);
                GUI.DrawTextureWithTexCoords(snowband, _noise,
                    new Rect(Next01(), Next01(), w / cs2 / 128f, bandH / cs2 / 128f));
            }

            // VHS tearing bands, gone by the lock.
            float settle = Smooth(0.08f, 0.6f, p);
            float tearA = 0.3f * alpha * (1f - snap);
            if (tearA > 0.01f)
            {
                // Three bands, each with its own amplitude and rate. As settle rises, their drift
                // shrinks and their thickness goes from 54 to 5 units, so they converge on cy.
                for (int i = 0; i < 3; i++)
                {
                    float driftY = (i == 1 ? -0.22f : i == 0 ? 0.3f : 0.12f) * h
                        * Mathf.Sin(t * (1.3f + 0.7f * i) + i * 2.1f);
                    float th = Mathf.Lerp(54f, 5f, settle) * s;
                    float tearY = cy + driftY * (1f - settle) - th * 0.5f;
                    GUI.color = new Color(Pale.r, Pale.g, Pale.b, tearA * (0.6f + 0.4f * Next01()));
                    GUI.DrawTextureWithTexCoords(new Rect(0f, tearY, w, th), _noise,
                        new Rect(Next01(), Next01(), w / (2f * s) / 128f, th / (2f * s) / 128f));
                }
            }

            // Sweep: rings pulsing outward from the center.
            float passA = 0.28f * alpha * Smooth(0.04f, 0.2f, p)
                * (1f - Smooth(0.46f, 0.58f, p));
            if (passA > 0.01f)
            {
                for (int i = 0; i < 5; i++)
                {
                    // Five rings are offset by 0.2 in phase. Radius grows as 9^sw, from 0.35 to
                    // 3.15 times helixSize. Alpha follows sw * (1 - sw) * 4, which peaks at 1 when
                    // sw is 0.5 and is zero at both ends, so the wrap back to small is invisible.
                    float sw = Mathf.Repeat(t * 0.55f + i * 0.2f, 1f);
                    float reach = helixSize * 0.35f * Mathf.Pow(9f, sw);
                    GUI.color = new Color(Ice.r, Ice.g, Ice.b, passA * sw * (1f - sw) * 4f);
                    GUI.DrawTexture(new Rect(cx - reach, cy - reach, reach * 2f, reach * 2f), _ring);
                }
            }

            // Radar sweep rotating around the center during acquisition.
            float ringA = 0.3f * alpha * Smooth(0.02f, 0.15f, p) * (1f - Smooth(0.56f, 0.64f, p));
            if (ringA > 0.01f)
            {
                // spin is 300 degrees per second. The GUI matrix is saved and restored so the
                // rotation doesn't leak into later draws.
                float reach = helixSize * 1.7f, spin = t * 300f;
                Matrix4x4 prevMat = GUI.matrix;
                GUIUtility.RotateAroundPivot(spin, new Vector2(cx, cy));
                GUI.color = new Color(Mint.r, Mint.g, Mint.b, ringA);
                GUI.DrawTexture(new Rect(cx - reach, cy - reach, reach * 2f, reach * 2f), _sweep);
                GUI.matrix = prevMat;
            }

            // Falling hex columns: each column scrolls three glyphs at its
            // own speed, gone by the lock.
            float glyphA = 0.24f * alpha * Smooth(0.03f, 0.15f, p) * (1f - snap);
            if (glyphA > 0.01f)
            {
                float lineH = UIKit.LineH(_glyph);
                // Columns wrap over the screen height plus two lines, so the wrap happens
                // off-screen.
                float cycle = h + lineH * 2f;
                // Label color here comes from the style's text color, so GUI.color is reset so it
                // doesn't tint the glyphs.
                GUI.color = prev;
                for (int i = 0; i < COLS; i++)
                {
                    // Maps speeds from 0.06–0.22 to a brightness of 0.45–1, so faster columns are
                    // brighter.
                    float dim = 0.45f + 0.55f * (COL_SPEED[i] - 0.06f) / 0.16f;
                    float cx2 = w * (i + 0.5f) / (float)COLS - _hexW * 0.5f;
                    float y = h + lineH
                        - Mathf.Repeat(COL_SEED[i] * cycle + t * COL_SPEED[i] * h, cycle);
                    _glyph.normal.textColor = new Color(Ice.r, Ice.g, Ice.b, glyphA * dim);
                    // The glyph index advances three times per second, cycling through DATA.
                    for (int j = 0; j < 3; j++)
                        UIKit.LabelRaw(new Rect(cx2, y + j * lineH * 1.1f, _hexW + 4f * s, lineH),
                            DATA[(i * 3 + j + (int)(t * 3f)) % DATA.Length], _glyph);
                }
            }

            // Vignette.
            GUI.color = new Color(0f, 0f, 0f, 0.72f * alpha);
            GUI.DrawTexture(full, _vig);

            // The graph and ruler span up to 360 * s pixels but never more than 80% of the screen.
            float halfWidth = Mathf.Min(w * 0.8f, 360f * s) * 0.5f;
            float left = cx - halfWidth;

            // Voice graph: bars flatten toward the lock and during each false lock.
            float graph = (1f - Smooth(0.15f, 0.6f, p)) * (1f - 0.88f * focus);
            float graphVeil = (1f - 0.75f * Smooth(0.75f, 1f, p)) * veil;
            if (graphVeil > 0.01f)
            {
                float step = halfWidth / (BARS * 0.5f);
                float bw = Mathf.Max(1f, step * 0.55f);
                float amp = 46f * s;
                GUI.color = new Color(Ice.r, Ice.g, Ice.b, 0.85f * graphVeil);
                for (int i = 0; i < BARS; i++)
                {
                    // A half-sine envelope tapers the bars to zero at both ends. The 2 * s floor
                    // keeps a flat line visible once the graph amplitude is zero.
                    float env = Mathf.Sin(Mathf.PI * i / (BARS - 1f));
                    float riff = Mathf.Abs(Mathf.Sin(i * 0.61f + t * 17f)
                                         * Mathf.Sin(i * 0.23f - t * 9f))
                                 * (0.55f + 0.45f * Next01());
                    float bh = 2f * s + graph * amp * env * riff;
                    GUI.DrawTexture(
                        new Rect(left + i * step + (step - bw) * 0.5f,
                                 cy - bh * 0.5f, bw, bh), Texture2D.whiteTexture);
                }

                // Center line: amber blink on a false lock, pale once locked.
                float zone = Mathf.Max(Smooth(0.58f, 0.63f, p),
                                       0.6f * focus * blink);
                if (zone > 0.01f)
                {
                    Color z = p >= 0.58f ? Pale : Amber;
                    GUI.color = new Color(Ice.r, Ice.g, Ice.b, 0.3f * zone * graphVeil);
                    GUI.DrawTexture(new Rect(left, cy - 3f * s, halfWidth * 2f, 6f * s), Texture2D.whiteTexture);
                    GUI.color = new Color(z.r, z.g, z.b, zone * graphVeil);
                    GUI.DrawTexture(new Rect(left, cy - 1f * s, halfWidth * 2f, 2f * s), Texture2D.whiteTexture);
                }
            }

            // Frequency ruler with a wandering cursor, readout and signal meter.
            float tag = veil * alpha * Smooth(0.02f, 0.12f, p)
                * (1f - 0.65f * Smooth(0.70f, 0.90f, p));
            if (tag > 0.01f)
            {
                float ry = h * 0.8f, trackH = 16f * s;
                // The ticks texture repeats every rs = 60 * s pixels along the ruler.
                float rs = 60f * s;
                GUI.color = new Color(Ice.r, Ice.g, Ice.b, 0.55f * tag);
                GUI.DrawTextureWithTexCoords(new Rect(left, ry, halfWidth * 2f, trackH),
                    _ticks, new Rect(0f, 0f, halfWidth * 2f / rs, 1f));
                GUI.color = new Color(Ice.r, Ice.g, Ice.b, 0.35f * tag);
                GUI.DrawTexture(new Rect(left, ry + trackH, halfWidth * 2f,
                    Mathf.Max(1f, 1f * s)), Texture2D.whiteTexture);

                // doppler is the cursor offset as a fraction of halfWidth. The wandering sines
                // fade out by p 0.6, and during a false lock the cursor blends toward FalsePos
                // with weight min(1, focus * 1.6).
                float doppler = Mathf.Lerp(
                    (Mathf.Sin(t * 4.1f) * 0.7f + Mathf.Sin(t * 9.7f + 1.3f) * 0.25f)
                        * (1f - Smooth(0.1f, 0.6f, p)),
                    FalsePos(p), Mathf.Clamp01(focus * 1.6f));
                // Just before the real lock the cursor settles to center.
                if (p >= 0.57f)
                    doppler = Mathf.Lerp(doppler, 0f, Smooth(0.57f, 0.6f, p));
                float cur = cx + doppler * halfWidth;
                // Cursor color: mint once locked, amber on a false lock.
                Color curC = p >= 0.6f ? Mint
                             : (focus > 0.3f ? Amber : Pale);
                GUI.color = new Color(curC.r, curC.g, curC.b, 0.35f * tag);
                GUI.DrawTexture(new Rect(cur - 9f * s, ry - 9f * s,
                    18f * s, trackH + 18f * s), NavRadial.Soft());
                GUI.color = new Color(curC.r, curC.g, curC.b, tag);
                GUI.DrawTexture(new Rect(cur - 1.25f * s, ry - 5f * s,
                    2.5f * s, trackH + 10f * s), Texture2D.whiteTexture);

                // Maps doppler from -1..1 onto FREQ: -1 gives 1360.4, 0 gives 1420.4 and 1 gives
                // 1480.4.
                int ci = Mathf.Clamp(
                    Mathf.RoundToInt((doppler + 1f) * 60f), 0, FREQ.Length - 1);
                float ty2 = ry + trackH + 6f * s;
                float lineH = UIKit.LineH(_freq);
                _freq.normal.textColor = new Color(curC.r, curC.g, curC.b, 0.9f * tag);
                GUI.color = prev;
                UIKit.LabelRaw(new Rect(left, ty2, halfWidth * 2f, lineH), FREQ[ci], _freq);
                // The meter rises with p and is boosted by focus. The +1 from the lock onward
                // forces it to full.
                float meter = Mathf.Clamp01(
                    Smooth(0.05f, 0.6f, p) * 0.75f + 0.35f * focus
                    + (p >= 0.6f ? 1f : 0f));
                float meterX = left + halfWidth * 2f - 35f * s;
                float meterY = ty2 + lineH;
                for (int i = 0; i < 5; i++)
                {
                    float bh2 = (5f + 3.5f * i) * s;
                    // Bar i lights when meter * 5 > i + 0.2. For example, meter 0.5 gives 2.5,
                    // which lights bars 0 to 2.
                    bool on = meter * 5f > i + 0.2f;
                    Color lit = on
                        ? (p >= 0.6f ? Mint : (focus > 0.3f ? Amber : Ice))
                        : Ice;
                    GUI.color = new Color(lit.r, lit.g, lit.b, (on ? 0.95f : 0.18f) * tag);
                    GUI.DrawTexture(new Rect(meterX + i * 7f * s, meterY - bh2,
                        4.5f * s, bh2), Texture2D.whiteTexture);
                }
            }

            // White flash at the real lock.
            if (lockU >= 0f && lockU < 0.35f && alpha > 0.01f)
            {
                // The flash decays quadratically to zero over 0.35 s.
                float a = 1f - lockU / 0.35f;
                a *= a;
                Tint(full, new Color(0.75f, 0.95f, 1f), 0.42f * a * alpha);
            }

            if (lockU >= 0f && lockU < 0.7f)
            {
                // Over 0.7 s after the lock, the ring eases out from 0.45 times helixSize to
                // beyond the screen while its alpha falls linearly.
                float e = lockU / 0.7f;
                float r = helixSize * 0.45f + (1f - (1f - e) * (1f - e)) * Mathf.Max(w, h) * 0.75f;
                GUI.color = new Color(Mint.r, Mint.g, Mint.b, 0.85f * (1f - e) * veil);
                GUI.DrawTexture(new Rect(cx - r, cy - r, r * 2f, r * 2f), _ring);
            }

            // Helix ascends out of the noise as it locks.
            float helixFade = Smooth(0.6f, 0.72f, p);
            // The helix grows from 70% to full size as it fades in.
            float warp = Mathf.Lerp(0.7f, 1f, helixFade);
            Rect formed = new Rect(cx - helixSize * warp * 0.5f, cy - helixSize * warp * 0.5f,
                helixSize * warp, helixSize * warp);

            // Brackets snap in at the real lock; during a false lock they
            // blink amber.
            float grow = Mathf.Clamp01((p - 0.56f) / 0.07f);
            float bracketA = 0f;
            float bracketE = 2.4f;
            Color bracketC = Mint;
            if (grow > 0f)
            {
                bracketA = Mathf.Min(1f, grow * 3f) * veil;
                bracketE = Mathf.LerpUnclamped(2.4f, 1.14f, EaseOutBack(grow));
            }
            else if (focus > 0.02f)
            {
                bracketA = focus * blink * 0.8f * veil;
                bracketE = Mathf.Lerp(1.9f, 1.45f, focus);
                bracketC = Amber;
            }
            // Brackets partly fade as the wordmark arrives.
            if (p >= 0.78f) bracketA *= 1f - Smooth(0.78f, 0.92f, p) * 0.55f;
            if (bracketA > 0.01f)
                Brackets(new Vector2(cx, cy), helixSize * bracketE, bracketC, bracketA, s);

            // During the fade the helix moves from its centered rect to the caller's helixAt rect,
            // and its alpha falls as 1 - go².
            float go = Smooth(0f, 1f, fade);
            Rect hr = new Rect(
                Mathf.Lerp(formed.x, helixAt.x, go),
                Mathf.Lerp(formed.y, helixAt.y, go),
                Mathf.Lerp(formed.width, helixAt.width, go),
                Mathf.Lerp(formed.height, helixAt.height, go));
            GUI.color = prev;
            if (helixFade > 0.01f)
                helix.Present(hr, helixFade * (1f - go * go));

            float wordH = UIKit.LineH(_word), smallH = UIKit.LineH(_tag), statH = UIKit.LineH(_stat);
            float ty = cy + helixSize * 0.5f + 14f * s;

            // Wordmark typed out after the lock with a cycling hex cursor,
            // split red/cyan just after the lock.
            float nameU = Mathf.Clamp01((p - 0.65f) / 0.17f);
            if (nameU > 0f && veil > 0.01f)
            {
                int n = Mathf.Clamp(Mathf.FloorToInt(nameU * WORD.Length + 0.0001f), 0, WORD.Length);
                // Centering on the full word's width keeps the typed prefix left-anchored and
                // still.
                float wx = cx - _wordW[WORD.Length] * 0.5f;
                // The red/cyan split starts at up to 5 * s pixels at the lock and shrinks to 0
                // over 0.6 s. Typing only begins at p 0.65, so the split shows only when 0.05 *
                // hold is under 0.6 s.
                float jit = lockU >= 0f && lockU < 0.6f ? (1f - lockU / 0.6f) * 5f * s : 0f;
                if (jit > 0.3f)
                {
                    _wordL.normal.textColor = new Color(Red.r, Red.g, Red.b, 0.55f * veil);
                    UIKit.LabelRaw(new Rect(wx - jit, ty, w, wordH), WORD_PRE[n], _wordL);
                    _wordL.normal.textColor = new Color(Cyan.r, Cyan.g, Cyan.b, 0.55f * veil);
                    UIKit.LabelRaw(new Rect(wx + jit, ty, w, wordH), WORD_PRE[n], _wordL);
                }
                _wordL.normal.textColor = new Color(Pale.r, Pale.g, Pale.b, veil);
                UIKit.LabelRaw(new Rect(wx, ty, w, wordH), WORD_PRE[n], _wordL);
                if (n < WORD.Length)
                {
                    _wordL.normal.textColor = new Color(Mint.r, Mint.g, Mint.b, veil);
                    UIKit.LabelRaw(new Rect(wx + _wordW[n], ty, w, wordH),
                        HEX[(int)(t * 30f) & 15], _wordL);
                }
                float tagA = Smooth(0.8f, 0.9f, p) * veil;
                if (tagA > 0.01f)
                {
                    _tag.normal.textColor = new Color(Ice.r, Ice.g, Ice.b, 0.85f * tagA);
                    UIKit.Label(new Rect(0, ty + wordH + 2f * s, w, smallH), "P I X E L S", _tag);
                }
            }

            float statY = ty + wordH + 2f * s + smallH + 18f * s;
            // Before the lock the status reads acquiring. During a false lock it switches to a
            // blinking amber warning.
            if (p < 0.6f)
            {
                bool weak = focus > 0.3f;
                Color c = weak ? Amber : Ice;
                _stat.normal.textColor = new Color(c.r, c.g, c.b,
                    (weak ? blink : 0.6f + 0.3f * Mathf.Abs(Mathf.Sin(t * 6f))) * veil);
                UIKit.Label(new Rect(0, statY, w, statH),
                    weak ? "SIGNAL WEAK" : "ACQUIRING SIGNAL", _stat);
            }
            else
            {
                // SIGNAL LOCKED is typed over p 0.6–0.69, and the +1 shows the first character
                // right at the lock. For example, p 0.645 gives 0.5 * 13 + 1 = 7.5, so 7
                // characters.
                int n = Mathf.Clamp(
                    Mathf.FloorToInt((p - 0.6f) / 0.09f * LOCKED.Length + 1f),
                    0, LOCKED.Length);
                // Centered on the full text's width so the typed prefix
                // doesn't shift as it grows.
                float sx = cx - _lockW[LOCKED.Length] * 0.5f;
                _statL.normal.textColor = new Color(Mint.r, Mint.g, Mint.b, 0.95f * veil);
                UIKit.LabelRaw(new Rect(sx, statY, w, statH), LOCK_PRE[n], _statL);
                // The underscore stays steady while typing, then blinks on for 0.25 s of every 0.5
                // s.
                if (n < LOCKED.Length || Mathf.Repeat(t, 0.5f) < 0.25f)
                    UIKit.LabelRaw(new Rect(sx + _lockW[n] + 2f * s, statY, w, statH), "_", _statL);
            }

            GUI.color = prev;
        }

        // ---- Curves: envelopes and excursions, pure functions of p ----

        // Out-and-back wobble at `at`: rises over 0.03, settles by at+0.06.
        static float FalseLock(float u, float at)
        {
            // The product of a rise and a fall. For at = 0.24, it rises over 0.21–0.24, holds at 1
            // until 0.275, and falls to 0 at 0.30.
            return Smooth(at - 0.03f, at, u) * (1f - Smooth(at + 0.035f, at + 0.06f, u));
        }

        // Where the cursor sits during each false lock: left for the first,
        // right for the second.
        static float FalsePos(float u)
        {
            // The 0.32 threshold falls between the two false locks at 0.24 and 0.4.
            return u >= 0.32f ? 0.36f : -0.55f;
        }

        static float EaseOutBack(float x)
        {
            // Returns 0 at x = 0 and 1 at x = 1, peaking about 1.1 near x = 0.58. That overshoot
            // gives the brackets their snap.
            const float c1 = 1.70158f, c3 = c1 + 1f;
            float a = x - 1f;
            return 1f + c3 * a * a * a + c1 * a * a;
        }

        // ---- Drawing helpers ----

        static void Tint(Rect r, Color c, float a)
        {
            // Skips the draw when alpha is near zero.
            if (a <= 0.002f) return;
            GUI.color = new Color(c.r, c.g, c.b, a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
        }

        static void Brackets(Vector2 c, float side, Color col, float a, float s)
        {
            // Draws four L-shaped corners of a square with side `side` around c. Bit 0 of i picks
            // the left or right edge and bit 1 picks the top or bottom. Each corner's two bars are
            // 20% of the side long and extend inward from the corner point.
            float half = side * 0.5f, len = side * 0.2f;
            float th = Mathf.Max(1.5f, 2.5f * s);
            GUI.color = new Color(col.r, col.g, col.b, a);
            for (int i = 0; i < 4; i++)
            {
                float sx = (i & 1) == 0 ? -1f : 1f;
                float sy = (i & 2) == 0 ? -1f : 1f;
                float x = c.x + sx * half, y = c.y + sy * half;
                GUI.DrawTexture(new Rect(sx < 0 ? x : x - len, sy < 0 ? y : y - th, len, th), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(sx < 0 ? x : x - th, sy < 0 ? y : y - len, th, len), Texture2D.whiteTexture);
            }
        }

        // ---- Styles and textures ----

        void Styles(float s)
        {
            // Copies a base style and overrides size, alignment and weight. No wrapping and
            // overflow clipping let single-line labels extend past their rects.
            GUIStyle L(GUIStyle c, float dp, FontStyle fs, TextAnchor a)
            {
                return new GUIStyle(c)
                {
                    fontSize = UIKit.Fs(dp), alignment = a, fontStyle = fs,
                    wordWrap = false, richText = false, clipping = TextClipping.Overflow
                };
            }
            _word = L(UIKit.H1, 34f, FontStyle.Bold, TextAnchor.MiddleCenter);
            _wordL = L(UIKit.H1, 34f, FontStyle.Bold, TextAnchor.MiddleLeft);
            _tag = L(UIKit.Small, 13f, FontStyle.Bold, TextAnchor.MiddleCenter);
            _stat = L(UIKit.Small, 12.5f, FontStyle.Bold, TextAnchor.MiddleCenter);
            _statL = L(UIKit.Small, 12.5f, FontStyle.Bold, TextAnchor.MiddleLeft);
            _glyph = L(UIKit.Small, 10.5f, FontStyle.Normal, TextAnchor.MiddleLeft);
            _freq = L(UIKit.Small, 11f, FontStyle.Bold, TextAnchor.MiddleCenter);
            // Widths are measured in the same left-anchored styles the prefixes are drawn with, so
            // cursor offsets line up with the drawn text.
            for (int i = 0; i <= WORD.Length; i++) _wordW[i] = UIKit.WidthRaw(WORD_PRE[i], _wordL);
            for (int i = 0; i <= LOCKED.Length; i++) _lockW[i] = UIKit.WidthRaw(LOCK_PRE[i], _statL);
            _hexW = UIKit.WidthRaw("DDDD", _glyph);
            _styledFor = s * UIKit.TextScale;
            _styledVer = UiLayout.Version;
        }

        void MakeTextures()
        {
            // The gray level comes from the top byte of each random value. Alpha equals the gray
            // level, except above 150 where it is opaque, so bright specks stand out.
            _noise = New(NOISE, FilterMode.Point, TextureWrapMode.Repeat);
            Color32[] px = new Color32[NOISE * NOISE];
            for (int i = 0; i < px.Length; i++)
            {
                byte b = (byte)(Next() >> 24);
                px[i] = new Color32(b, b, b, b > 150 ? (byte)255 : b);
            }
            Put(_noise, px);

            _ring = New(NOISE, FilterMode.Bilinear, TextureWrapMode.Clamp);
            _sweep = New(NOISE, FilterMode.Bilinear, TextureWrapMode.Clamp);
            Color32[] b1 = new Color32[NOISE * NOISE], b2 = new Color32[NOISE * NOISE];
            for (int y = 0; y < NOISE; y++)
                for (int x = 0; x < NOISE; x++)
                {
                    // dx and dy run from -1 to 1 at texel centers, so r is 1 at the edge
                    // midpoints.
                    float dx = (x + 0.5f) / NOISE * 2f - 1f, dy = (y + 0.5f) / NOISE * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Twin rings: a thin one plus a softer echo just outside.
                    float band = Mathf.Clamp01(1f - Mathf.Abs(r - 0.95f) / 0.035f)
                        + 0.35f * Mathf.Clamp01(1f - Mathf.Abs(r - 0.95f) / 0.09f);
                    b1[y * NOISE + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(band) * 255f));
                    // Sweep hand with a trailing taper.
                    float deg = Mathf.Repeat(-Mathf.Atan2(dy, dx) * Mathf.Rad2Deg, 360f);
                    float trail = deg < 100f ? 1f - deg / 100f : 0f;
                    float foot = deg < 2.5f ? 1f : 0f;
                    float fall = Mathf.Clamp01((1f - r) * 6f);
                    float a = Mathf.Clamp01((trail * trail * 0.55f + foot) * fall * (r > 0.04f ? 1f : 0f));
                    b2[y * NOISE + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            Put(_ring, b1);
            Put(_sweep, b2);

            _vig = New(64, FilterMode.Bilinear, TextureWrapMode.Clamp);
            Color32[] v = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    // Dividing by √2 makes the corners reach 1. Alpha is zero inside r 0.35.
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / 1.4142f;
                    v[y * 64 + x] = new Color32(255, 255, 255, (byte)(Smooth(0.35f, 1f, r) * 255f));
                }
            Put(_vig, v);

            _grid = New(32, FilterMode.Bilinear, TextureWrapMode.Repeat);
            Color32[] g = new Color32[1024];
            // Each 32-pixel tile has a solid line on its first row and column, plus a dotted
            // midline at x = 16 on every fourth row.
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                    g[y * 32 + x] = new Color32(255, 255, 255,
                        (byte)(x == 0 || y == 0 ? 255 : (x == 16 && y % 4 == 0 ? 90 : 0)));
            Put(_grid, g);

            _ticks = new Texture2D(80, 16, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat, hideFlags = HideFlags.DontSave };
            Color32[] k = new Color32[80 * 16];
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 80; x++)
                {
                    // In each 80-pixel tile, a full-height major tick sits at x 0–1. Half-height
                    // minor ticks repeat every 16 pixels after that.
                    bool on = x < 2 || (x % 16 < 2 && x >= 16 && y < 8);
                    k[y * 80 + x] = new Color32(255, 255, 255, (byte)(on ? 255 : 0));
                }
            Put(_ticks, k);
        }

        static Texture2D New(int n, FilterMode fm, TextureWrapMode wm)
        {
            // DontSave keeps these runtime textures from being saved with the scene, so Release
            // has to destroy them.
            return new Texture2D(n, n, TextureFormat.RGBA32, false)
            { filterMode = fm, wrapMode = wm, hideFlags = HideFlags.DontSave };
        }

        static void Put(Texture2D t, Color32[] px)
        {
            t.SetPixels32(px);
            // Uploads without mipmaps and marks the texture non-readable, dropping its CPU-side
            // copy.
            t.Apply(false, true);
        }

        /// <summary>
        /// Destroys the textures and releases any pending hold. A later Draw rebuilds the textures,
        /// because it checks _noise for null.
        /// </summary>
        public void Release()
        {
            Kill(ref _noise); Kill(ref _ring); Kill(ref _sweep); Kill(ref _vig);
            Kill(ref _grid); Kill(ref _ticks);
            if (_holding) { _holding = false; Buddies.Scan.Sfx.ReleaseScore(); }
        }

        static void Kill(ref Texture2D t)
        {
            if (t != null) Object.Destroy(t);
            t = null;
        }

        uint Next()
        {
            // One xorshift32 step with shifts 13, 17 and 5, storing the new state.
            uint x = _rng;
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            _rng = x;
            return x;
        }

        float Next01()
        {
            // Scales the top 24 bits to [0,1).
            return (Next() >> 8) * (1f / 16777216f);
        }

        static float Smooth(float a, float b, float v)
        {
            // Clamped smoothstep from a to b. For example, v at a quarter of the way gives
            // 0.15625, and at the midpoint gives 0.5.
            float u = Mathf.Clamp01((v - a) / (b - a));
            return u * u * (3f - 2f * u);
        }
    }
}
