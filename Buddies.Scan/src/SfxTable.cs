/*
 * Turns a sound-effect name into a fixed set of layered calls on a RenderCtx, split over two
 * methods whose case lists share no name. Each method makes the calls for a matching name and
 * returns true; for any other string it returns false, including names that only the other method
 * handles, so a caller wanting the whole set has to try both. Nothing is stored here, and every
 * layer goes straight to the context passed in. The first argument of each Tone, Noise, Chord or
 * Pad call is a start offset, which the loops name t0. Layers given 0.000 therefore begin together
 * whatever order the calls come in. Matching uses the exact, case-sensitive comparison of a C#
 * string switch, and a null name falls to default.
 */
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>
    /// Static and without fields, so either method can be called at any time with no setup, and the
    /// output depends only on the name and on the context given.
    /// </summary>
    internal static class SfxTable
    {
        /// <summary>
        /// Holds the UI feedback, scan, capture, phase, outcome and move_ cues. An unknown name
        /// returns false before any call on c, so a miss has no side effect.
        /// </summary>
        internal static bool TryPlayA(string name, RenderCtx c)
        {
            switch (name)
            {
                case "tap": // Press — soft micro-click with a faint high sparkle
                {
                    // Whatever c.R() returns is scaled by 0.4 and shifted by -0.2. A result of 0.5
                    // gives pan 0, and results from 0 to 1 give -0.2 to 0.2.
                    double pan = c.R() * 0.4 - 0.2;
                    c.Tone(0.000, "square", 660, 880, 0.05, 0.12, pan);
                    c.Tone(0.000, "sine", 1760, null, 0.03, 0.04);
                    return true;
                }
                case "click": // Click — confident UI tap: transient, snappy square tick and a sub body
                {
                    c.Tone(0.000, "square", 520, 720, 0.06, 0.14);
                    c.Tone(0.000, "sine", 240, null, 0.05, 0.08);
                    c.Noise(0.000, 4800, "bandpass", 0.020, 0.04);
                    // The 0.034 offset places this sine after the three layers that start together
                    // at 0.000, so it enters as a separate second tick.
                    c.Tone(0.034, "sine", 960, null, 0.04, 0.03, null, 0.25);
                    return true;
                }
                case "hover": // Hover — a light selection tick, audible before its tap
                {
                    c.Tone(0.000, "sine", 900, null, 0.03, 0.06);
                    return true;
                }
                case "swipe": // Swipe — panel switch or drag commit
                {
                    c.Tone(0.000, "sawtooth", 300, 760, 0.12, 0.10, -0.3, 0.2);
                    c.Noise(0.000, 3000, null, 0.09, 0.05, 0.3);
                    return true;
                }
                case "back": // Back — a cancel or backwards nav
                {
                    c.Tone(0.000, "square", 480, 300, 0.09, 0.14);
                    c.Tone(0.000, "sine", 200, null, 0.07, 0.06);
                    return true;
                }
                case "toggle": // Toggle — a setting changed (sound, tap feedback): two snappy digital micro-clicks
                {
                    c.Tone(0.000, "square", 740, 980, 0.07, 0.15);
                    // Explicit nulls hold the seventh and ninth positions, so 0.3 lands in the
                    // eighth; this is the only nine-argument Tone call in the file.
                    c.Tone(0.000, "triangle", 1480, null, 0.05, 0.05, null, 0.3, null);
                    return true;
                }
                case "error": // Error — quick double low buzz
                {
                    c.Tone(0.000, "square", 200, 120, 0.18, 0.20);
                    c.Tone(0.000, "sawtooth", 90, null, 0.20, 0.12);
                    return true;
                }
                case "confirm": // Committed settings change — a clean rising two-note tick
                {
                    // Chord takes its frequencies as an array, so three notes sound from one call.
                    // The two Tone calls at 0.090 and 0.160 then add separate high sine notes
                    // after it.
                    c.Chord(0.000, new double[] { 660, 880, 1320 }, "square", 0.14, 0.13);
                    c.Tone(0.000, "sine", 330, null, 0.20, 0.10, null, 0.3);
                    c.Noise(0.000, 5200, "bandpass", 0.05, 0.04, null, 0.3);
                    // The two late notes go to opposite sides: 1760 at 0.090 gets -0.25, and 2217
                    // at 0.160 gets 0.25, in the slot the file's pan variables fill elsewhere.
                    c.Tone(0.090, "sine", 1760, null, 0.08, 0.045, -0.25, 0.4);
                    c.Tone(0.160, "sine", 2217, null, 0.08, 0.045, 0.25, 0.4);
                    return true;
                }
                case "coin": // Coin — soft chirp (shop purchase): two very short rising chimes, not a fanfare
                {
                    c.Tone(0.000, "square", 988, null, 0.06, 0.14);
                    c.Tone(0.060, "square", 1319, null, 0.12, 0.14, null, 0.3);
                    c.Tone(0.000, "sine", 2637, null, 0.05, 0.04);
                    return true;
                }
                case "coins": // Coins — several soft chirps, non-urgent reward
                {
                    // Five chirps, each 0.070 after the one before, at offsets 0, 0.07, 0.14, 0.21
                    // and 0.28. The square frequencies are 880, 990, 1100, 1210 and 1320. Tone
                    // pans (i - 2) * 0.2 step -0.4, -0.2, 0, 0.2, 0.4, and the paired noise uses a
                    // narrower 0.15 step, from -0.3 to 0.3.
                    for (int i = 0; i < 5; i++)
                    {
                        double t0 = i * 0.070;
                        double pan1 = (i - 2) * 0.2;
                        c.Tone(t0, "square", 880 + i * 110, null, 0.07, 0.1, pan1, 0.2);
                        c.Noise(t0, 6000, "bandpass", 0.025, 0.035, (i - 2) * 0.15);
                    }
                    // Starts at 0.000 with the first chirp, so this low sine lies under the whole
                    // run.
                    c.Tone(0.000, "sine", 110, null, 0.28, 0.07, null, 0.2);
                    // Starts at 0.38, after the last chirp's 0.28 start, so this high sine closes
                    // the run instead of overlapping its onset.
                    c.Tone(0.38, "sine", 3520, null, 0.12, 0.035, null, 0.5);
                    return true;
                }
                case "scantick": // Live-game scan ticker pip: tiny pitched blip with a random pan
                {
                    // R is drawn twice, once for pitch and once for pan, so the two vary apart. A
                    // pitch draw of 0.5 gives 1200 + 150 = 1350, and draws from 0 to 1 span 1200
                    // to 1500.
                    double hz = 1200 + c.R() * 300;
                    double pan = c.R() * 0.6 - 0.3;
                    c.Tone(0.000, "square", hz, null, 0.03, 0.05, pan);
                    return true;
                }
                case "target": // Chosen a target — cell highlighted
                {
                    c.Tone(0.000, "square", 700, 1400, 0.07, 0.15, null, 0.2);
                    c.Tone(0.000, "sine", 350, null, 0.06, 0.06);
                    return true;
                }
                case "lock": // Capture lock — one soft rising confirm
                {
                    // Draws from 0 to 1 give a pan of -0.25 to 0.25. Only the first layer takes
                    // it; the other three calls leave that position out.
                    double pan = c.R() * 0.5 - 0.25;
                    c.Tone(0.000, "sine", 520, 1040, 0.1, 0.16, pan, 0.35);
                    c.Tone(0.000, "square", 1560, null, 0.06, 0.07);
                    c.Noise(0.000, 4200, "bandpass", 0.05, 0.06);
                    c.Tone(0.000, "sine", 160, null, 0.1, 0.08);
                    return true;
                }
                case "sift": // Drag-to-Sift cleared a card
                {
                    c.Tone(0.000, "sawtooth", 240, 170, 0.09, 0.1);
                    // R is drawn inline, so only this noise layer gets a pan; the tone above
                    // passes none.
                    c.Noise(0.000, 1400, "bandpass", 0.08, 0.08, (c.R() * 0.6 - 0.3));
                    return true;
                }
                case "partlock": // Hit until the Body locked parts — a part is now protected
                {
                    // A four-note array goes through one Chord call, and the triangle layer at
                    // 0.120 enters above it later.
                    c.Chord(0.000, new double[] { 523, 659, 784, 1047 }, "square", 0.16, 0.15);
                    c.Noise(0.000, 5000, null, 0.12, 0.06, null, 0.30);
                    c.Tone(0.000, "sine", 131, null, 0.3, 0.12, null, 0.20);
                    c.Tone(0.120, "triangle", 2093, null, 0.18, 0.05, null, 0.5);
                    return true;
                }
                case "phasestart": // The defense to assemble turn begins
                {
                    c.Chord(0.000, new double[] { 392, 523, 659 }, "triangle", 0.14, 0.12);
                    // The Pad values 1.0, 0.03, 0.25 and 0.5 repeat in heal. Reveal, secure,
                    // victory and defeat pass larger first values of 2, 1.6 or 2.4.
                    c.Pad(0.000, new double[] { 196, 294 }, 1.0, 0.03, 0.25, 0.5);
                    return true;
                }
                case "breach": // Destroyed a part the defense forgot — sub and down
                {
                    c.Noise(0.000, 800, "lowpass", 0.20, 0.22, null, 0.3);
                    c.Tone(0.000, "sawtooth", 160, 50, 0.24, 0.18);
                    c.Tone(0.000, "square", 1100, 300, 0.14, 0.06, 0.4);
                    c.Tone(0.000, "sine", 55, null, 0.30, 0.14);
                    return true;
                }
                case "reveal": // The secret arrangement is opened — rainbow
                {
                    // Six notes 0.08 apart, from 0 to 0.40. Their pans (i - 3) * 0.12 run -0.36,
                    // -0.24, -0.12, 0, 0.12 and 0.24.
                    double[] reveal = { 523, 659, 784, 1047, 1319, 1568 };
                    for (int i = 0; i < reveal.Length; i++)
                        c.Tone(i * 0.08, "square", reveal[i], null, 0.18, 0.17, (i - 3) * 0.12, 0.25);
                    c.Pad(0.000, new double[] { 262, 392, 523 }, 2, 0.04, 0.4, 0.6);
                    c.Noise(0.000, 1200, "highpass", 0.6, 0.04);
                    return true;
                }
                case "secure": // The Body holds — the win: two chords over a long low pad
                {
                    // The second chord begins at 0.140, so the two arrays sound in turn while the
                    // Pad started at 0.000 runs under both.
                    c.Chord(0.000, new double[] { 523, 784, 1047 }, "square", 0.22, 0.17);
                    c.Chord(0.140, new double[] { 659, 988, 1319 }, "square", 0.30, 0.17);
                    c.Pad(0.000, new double[] { 131, 196, 262 }, 1.6, 0.05, 0.25, 0.5);
                    return true;
                }
                case "move_basic": // chevau basic attack
                {
                    c.Tone(0.000, "square", 440, 660, 0.10, 0.15);
                    c.Tone(0.000, "sine", 220, null, 0.08, 0.07);
                    return true;
                }
                case "move_heavy": // Naga bash
                {
                    c.Tone(0.000, "sawtooth", 220, 110, 0.22, 0.20, null, 0.2);
                    c.Noise(0.000, 1500, null, 0.14, 0.10);
                    c.Tone(0.000, "sine", 70, null, 0.20, 0.12);
                    return true;
                }
                case "move_tactic": // Arc shield / Ward
                {
                    c.Chord(0.000, new double[] { 523, 622, 740 }, "triangle", 0.16, 0.14);
                    c.Tone(0.000, "sine", 311, null, 0.16, 0.06, null, 0.30);
                    return true;
                }
                case "move_ult": // Peryton chant + riser
                {
                    // Seven notes 0.055 apart, the last at 0.33. Pans run from -0.36 to 0.36 in
                    // steps of 0.12, with 0 at i = 3.
                    double[] chant = { 262, 330, 392, 523, 659, 784, 1047 };
                    for (int i = 0; i < chant.Length; i++)
                        c.Tone(i * 0.055, "sawtooth", chant[i], null, 0.2, 0.16, (i - 3) * 0.12, 0.3);
                    c.Noise(0.000, 600, null, 0.5, 0.12, null, 0.3);
                    c.Tone(0.000, "sine", 65, null, 0.6, 0.14);
                    return true;
                }
                // Any name not listed above ends here with no calls made, including every name
                // TryPlayB handles.
                default:
                    return false;
            }
        }
        /// <summary>
        /// Holds the combat, card, reward and screen cues. Like TryPlayA it does nothing on a miss,
        /// and the two share no names.
        /// </summary>
        internal static bool TryPlayB(string name, RenderCtx c)
        {
            switch (name)
            {
                case "hit": // A card connected — meaningful, not punishing
                {
                    // One draw sets the pan of the first noise, and the later highpass noise
                    // reuses it negated. If R gives 0.8, the first noise sits at 0.15 and the
                    // later one at -0.15.
                    double pan = c.R() * 0.5 - 0.25;
                    c.Noise(0.000, 1200, "bandpass", 0.10, 0.19, pan);
                    c.Tone(0.000, "square", 180, 90, 0.10, 0.15);
                    c.Tone(0.000, "sine", 80, null, 0.08, 0.10);
                    c.Noise(0.044, 2600, "highpass", 0.06, 0.05, -pan);
                    c.Tone(0.020, "sine", 56, null, 0.09, 0.05);
                    return true;
                }
                case "crit": // Critical hit — heavier and glintier
                {
                    c.Noise(0.000, 2000, null, 0.16, 0.24, null, 0.2);
                    // Three glints at 0, 0.04 and 0.08 with pans (i - 1) * 0.2 of -0.2, 0 and 0.2.
                    // The high noise and the 2637 sine at 0.110 follow the last glint.
                    double[] glint = { 880, 1320, 1760 };
                    for (int i = 0; i < glint.Length; i++)
                        c.Tone(i * 0.04, "square", glint[i], null, 0.12, 0.17, (i - 1) * 0.2);
                    c.Tone(0.000, "sine", 60, null, 0.2, 0.16);
                    c.Tone(0.000, "sine", 38, null, 0.24, 0.1);
                    c.Noise(0.110, 5200, "highpass", 0.14, 0.05, null, 0.4);
                    c.Tone(0.110, "sine", 2637, null, 0.16, 0.04, null, 0.5);
                    return true;
                }
                case "guard": // Thunk + barrier blink — the guard pointer holds your plate
                {
                    c.Tone(0.000, "sine", 300, 500, 0.16, 0.15, null, 0.25);
                    c.Tone(0.000, "triangle", 150, null, 0.16, 0.08);
                    c.Noise(0.000, 900, "lowpass", 0.05, 0.09);
                    c.Tone(0.060, "sine", 1200, null, 0.14, 0.05, null, 0.45);
                    c.Tone(0.060, "sine", 1810, null, 0.10, 0.03, null, 0.5);
                    return true;
                }
                case "heal": // Rising two-note plus shimmer pad
                {
                    c.Chord(0.000, new double[] { 659, 880, 1175 }, "sine", 0.22, 0.14);
                    c.Pad(0.000, new double[] { 330, 440 }, 1.0, 0.03, 0.25, 0.5);
                    return true;
                }
                case "catalyst": // Take over — a rising riser and a transforming chime bell
                {
                    c.Tone(0.000, "sine", 110, 220, 0.50, 0.12, null, 0.25);
                    // Five bell notes 0.062 apart, at offsets 0 to 0.248, with pans from -0.28 to
                    // 0.28. The noise and two-note chord at 0.330 come after the last bell, while
                    // the low sine and the last bandpass noise start at 0.000 under everything.
                    double[] bell = { 440, 554, 659, 880, 1109 };
                    for (int i = 0; i < bell.Length; i++)
                        c.Tone(i * 0.062, "triangle", bell[i], null, 0.12, 0.1, (i - 2) * 0.14, 0.35);
                    c.Noise(0.330, 5600, "bandpass", 0.22, 0.06, null, 0.5);
                    c.Chord(0.330, new double[] { 1319, 1760 }, "sine", 0.24, 0.06);
                    c.Noise(0.000, 800, "bandpass", 0.14, 0.04);
                    return true;
                }
                case "victory": // Big fanfare
                {
                    // Seven notes 0.12 apart, the last at 0.72. The pan follows index parity, -0.2
                    // for even i and 0.2 for odd, so each note moves to the other side, and the
                    // pad starts at 0.000 under the run.
                    double[] fan = { 523, 659, 784, 1047, 784, 1047, 1319 };
                    for (int i = 0; i < fan.Length; i++)
                        c.Tone(i * 0.12, "square", fan[i], null, 0.22, 0.19, (i % 2 != 0) ? 0.2 : -0.2, 0.2);
                    c.Pad(0.000, new double[] { 262, 330, 392 }, 2.4, 0.05, 0.3, 0.6);
                    return true;
                }
                case "defeat": // Sad minor
                {
                    // Four notes at 0, 0.18, 0.36 and 0.54, each with null in the pan slot so that
                    // 0.25 still lands in the next position.
                    double[] df = { 440, 392, 330, 262 };
                    for (int i = 0; i < df.Length; i++)
                        c.Tone(i * 0.18, "sawtooth", df[i], null, 0.3, 0.16, null, 0.25);
                    // The only Pad call in the file that passes a trailing wave string; the others
                    // use the shorter form.
                    c.Pad(0.000, new double[] { 131, 156 }, 2, 0.05, 0.25, 0.5, "sawtooth");
                    return true;
                }
                case "equip": // Soft equip click
                {
                    c.Chord(0.000, new double[] { 587, 880 }, "square", 0.12, 0.14);
                    return true;
                }
                case "fav": // Favorite gain
                {
                    c.Tone(0.000, "square", 1047, 1568, 0.10, 0.16, null, 0.3);
                    c.Tone(0.000, "sine", 2093, null, 0.08, 0.05);
                    return true;
                }
                case "deal": // Card dealt / flipped
                {
                    // The pan is drawn inline for the first noise only; the second noise at 0.038
                    // passes none.
                    c.Noise(0.000, 2600, "bandpass", 0.07, 0.13, (c.R() * 0.5 - 0.25));
                    c.Tone(0.000, "square", 380, 520, 0.05, 0.09);
                    c.Noise(0.038, 1800, "bandpass", 0.05, 0.08);
                    return true;
                }
                case "swish": // Draw resolved
                {
                    // One draw feeds five layers, scaled by 1, 0.5, -0.3, -0.5 and 0.4, so the
                    // later noises cross to the other side. With R at 1 the pans are 0.35, 0.175,
                    // -0.105, -0.175 and 0.14 for the sine. The noise offsets rise 0, 0.040, 0.092
                    // and 0.150 as the second argument climbs from 900 to 5400.
                    double pan = c.R() * 0.7 - 0.35;
                    c.Noise(0.000, 900, "bandpass", 0.10, 0.05, pan);
                    c.Noise(0.040, 2000, "bandpass", 0.12, 0.10, pan * 0.5, 0.15);
                    c.Noise(0.092, 3600, "bandpass", 0.14, 0.12, -pan * 0.3, 0.20);
                    c.Noise(0.150, 5400, "highpass", 0.07, 0.045, -pan * 0.5);
                    c.Tone(0.000, "sine", 230, 95, 0.18, 0.02, pan * 0.4);
                    c.Noise(0.168, 2400, "bandpass", 0.030, 0.05);
                    return true;
                }
                case "settle": // Points settling into place
                {
                    c.Noise(0.000, 2100, "bandpass", 0.05, 0.07);
                    c.Tone(0.000, "sine", 300, 210, 0.06, 0.04);
                    return true;
                }
                case "flip": // Card flipping over
                {
                    c.Noise(0.000, 3200, "bandpass", 0.05, 0.10);
                    c.Tone(0.000, "square", 600, 840, 0.05, 0.08);
                    return true;
                }
                case "nav": // Screen transition
                {
                    c.Tone(0.000, "sine", 520, 1040, 0.09, 0.12, -0.15, 0.25);
                    c.Tone(0.000, "triangle", 1560, null, 0.06, 0.05, 0.2);
                    c.Noise(0.000, 5000, "bandpass", 0.05, 0.04);
                    return true;
                }
                case "fan": // Fan total reveal
                {
                    // Five ticks 0.032 apart, the last at 0.128. Frequencies rise from 660 to 1140
                    // in steps of 120, and pans run from -0.36 to 0.36.
                    for (int i = 0; i < 5; i++)
                        c.Tone(i * 0.032, "square", 660 + i * 120, null, 0.05, 0.08, (i - 2) * 0.18, 0.2);
                    return true;
                }
                case "status": // Status panel rows
                {
                    c.Tone(0.000, "triangle", 880, 1320, 0.12, 0.13, null, 0.30);
                    c.Tone(0.000, "sine", 440, null, 0.10, 0.06);
                    return true;
                }
                case "block": // One blocked point
                {
                    c.Noise(0.000, 900, "lowpass", 0.12, 0.18);
                    c.Tone(0.000, "square", 320, 240, 0.12, 0.14);
                    c.Tone(0.000, "sine", 140, null, 0.12, 0.10);
                    return true;
                }
                case "ko": // Knockout
                {
                    c.Tone(0.000, "sawtooth", 330, 60, 0.5, 0.19, null, 0.3);
                    c.Noise(0.000, 600, "lowpass", 0.4, 0.13);
                    c.Tone(0.000, "sine", 48, null, 0.6, 0.16);
                    c.Noise(0.160, 300, "lowpass", 0.30, 0.10);
                    // The three falling notes start after the layers at 0.000 and 0.160, at 0.2,
                    // 0.32 and 0.44, with pans -0.3, 0 and 0.3.
                    double[] fall = { 220, 165, 110 };
                    for (int i = 0; i < fall.Length; i++)
                        c.Tone(0.2 + i * 0.12, "square", fall[i], null, 0.12, 0.06, (i - 1) * 0.3);
                    return true;
                }
                case "model": // model() refresh — barely audible sheen
                {
                    c.Chord(0.000, new double[] { 440, 660, 880 }, "triangle", 0.16, 0.12);
                    c.Tone(0.000, "sine", 1760, null, 0.10, 0.05, null, 0.40);
                    return true;
                }
                case "print": // Flipbook printed
                {
                    // Four ticks at 0, 0.09, 0.18 and 0.27. Only the noise layer is panned, -0.2
                    // for even i and 0.2 for odd, while each square tone passes no pan.
                    for (int i = 0; i < 4; i++)
                    {
                        double t0 = i * 0.09;
                        double pan = (i % 2 != 0) ? 0.2 : -0.2;
                        c.Tone(t0, "square", 740, null, 0.04, 0.09);
                        c.Noise(t0, 2400, "bandpass", 0.04, 0.06, pan);
                    }
                    c.Tone(0.000, "sine", 330, null, 0.30, 0.06, null, 0.3);
                    return true;
                }
                case "swap": // Strafe
                {
                    // The second call reverses the two frequency arguments, starts 0.070 later and
                    // takes the opposite pan, 0.3 against -0.3.
                    c.Tone(0.000, "sawtooth", 520, 780, 0.10, 0.12, -0.3, 0.2);
                    c.Tone(0.070, "sawtooth", 780, 520, 0.10, 0.12, 0.3, 0.2);
                    c.Noise(0.000, 3000, "bandpass", 0.08, 0.05);
                    return true;
                }
                case "tick": // Picker step
                {
                    c.Tone(0.000, "square", 1400, null, 0.025, 0.06);
                    return true;
                }
                // Unmatched names return false here, including every name TryPlayA handles.
                default:
                    return false;
            }
        }
    }
}
