/*
 * Renders a short stereo sound for a recipe of gestures in the style of a theme. ThemeSpec holds a
 * theme's scale, two tonal patches, and the parameters of its body, air, grit, room and master
 * stages; Get picks one of four built-in presets. ThemeSynth.Render lays each gesture repetition
 * onto left, right and room-send buffers through the voice its role selects. It then runs the
 * room, stereo width, master Svf and drive, and measures loudness with Loudest. Finally it scales
 * the result to the recipe's bus target under the CEIL peak, trims the silent tail and returns
 * interleaved floats with a short fade.
 */
using System;
using Buddies.Body;
namespace Buddies.Scan.Theme {
/// <summary>
/// Settings for one tonal voice, read by Tonal as the theme's Tone patch for role 0 gestures or its
/// Accent patch for role 1.
/// </summary>
public sealed class ThemePatch {
  /// <summary>
  /// Waveform index handed to ThemeDsp.Osc; it is ignored whenever FmIndex is above zero, because
  /// Tonal then uses its own sine FM pair instead.
  /// </summary>
  public int Wave = 0;
  // pulse width — the pwm wave's mark/space split (0.5 symmetric, off it the wave narrows)
  public double PulseWidth = 0.5;
  public double FmRatio = 2.0;       // modulator ratio x note pitch
  /// <summary>
  /// Zero turns FM off; above zero it is the starting modulation depth, which decays exponentially
  /// with the FmTau time constant in seconds.
  /// </summary>
  public double FmIndex = 0.0;
  public double FmTau = 0.15;
  public double Transpose = 0;       // semitones over the note
  public double Detune = 0;          // unison spread, cents
  /// <summary>
  /// Sub mixes in a sine an octave below, Shimmer a sine an octave above that fades at 0.6 of the
  /// body time, and Soft a copy of wave 1; Drive feeds ThemeDsp.Soft after the filter. A zero value
  /// skips the first three.
  /// </summary>
  public double Sub = 0, Shimmer = 0, Soft = 0, Drive = 0;
  public double AttackMs = 3.0;
  /// <summary>
  /// Fraction of the gesture's duration used as the envelope body passed to ThemeDsp.Env, floored
  /// at 10 ms; AttackMs is the attack in milliseconds.
  /// </summary>
  public double Decay = 0.6;
  public double Cutoff = 8.0;         // x note pitch
  /// <summary>
  /// The cutoff starts at FilterPluck × the gesture's Sweep × Cutoff and settles toward Cutoff with
  /// the FilterTau time constant; a value of 1 with Sweep 1 gives no pluck.
  /// </summary>
  public double FilterPluck = 1.0;
  public double FilterTau = 0.08;
  public double Q = 0.7;
  /// <summary>
  /// Clamped to 1..3 voices, which are detuned symmetrically by Detune cents.
  /// </summary>
  public int Unison = 1;
  public double Send = 1.0;            // level into the theme's room
}

/* A theme is data on one sonic engine: the patches and parameters its gestures
   are rendered with. */
public sealed class ThemeSpec {
  public string Id = "", Name = "";
  /// <summary>
  /// Base note; Pitch adds 12 for each octave wrap plus the scale step.
  /// </summary>
  public int Root = 62;                      // MIDI
  /// <summary>
  /// Semitone offsets above Root that a gesture degree indexes, wrapping into higher or lower
  /// octaves.
  /// </summary>
  public int[] Scale = new int[] { 0, 2, 4, 7, 9 };
  public ThemePatch Tone = new ThemePatch();
  public ThemePatch Accent = new ThemePatch();
  // body  (low sine strike, pitch-dropping)
  public double BodyStart = 3, BodyDrop = 0.04, BodyDecay = 0.5, BodyDrive = 0.2, BodyClick = 0.3;
  // air   (band-passed noise bloom)
  public double AirQ = 1.2, AirBright = 1.0, AirWidth = 0.5;
  // grit  (crushed noise hit)
  public double GritQ = 2, GritDrive = 0.3, GritCrush = 1;
  // room send + wash
  public double RoomSize = 0.9, RoomDecay = 0.6, RoomDamp = 0.4, RoomSend = 0.25;
  /// <summary>
  /// Master stage: Bright is the frequency given to the output Svf, Width scales the side signal by
  /// 0.5 + Width, and Drive feeds the final soft clip.
  /// </summary>
  public double Bright = 16000, Width = 0.6, Drive = 0.05;
  /// <summary>
  /// Get also accepts "neon1", which is not listed here.
  /// </summary>
  public static readonly string[] IDS = { "neon", "glass", "warm" };
  public const string DEFAULT = "neon";
  /// <summary>
  /// Any id it does not match, null included, returns Neon. Each call builds a new instance, so a
  /// caller may change the result freely.
  /// </summary>
  public static ThemeSpec Get(string id) {
    switch (id) {
      case "warm": return Warm();
      case "glass": return Glass();
      case "neon1": return NeonFirst();
      default: return Neon();
    }
  }

  public static ThemeSpec Glass() {
    var t = new ThemeSpec {
      Id = "glass", Name = "GLASS", Root = 62, Scale = new[] { 0, 2, 4, 7, 11 },
      Tone = new ThemePatch { Wave = 0, FmRatio = 3.5, FmIndex = 2.2, FmTau = 0.09,
        AttackMs = 2.0, Decay = 0.55, Cutoff = 14, FilterPluck = 1, Q = 0.7, Shimmer = 0.18,
        Send = 1.0 },
      Accent = new ThemePatch { Wave = 0, FmRatio = 7, FmIndex = 1.4, FmTau = 0.05,
        Transpose = 12, AttackMs = 1.0, Decay = 0.4, Cutoff = 18, Q = 0.7, Send = 1.3 },
      BodyStart = 2.5, BodyDrop = 0.035, BodyDecay = 0.45, BodyDrive = 0.15, BodyClick = 0.2,
      AirQ = 1.1, AirBright = 1.3, AirWidth = 0.7,
      GritQ = 3, GritDrive = 0.2, GritCrush = 1,
      RoomSize = 1.15, RoomDecay = 0.78, RoomDamp = 0.3, RoomSend = 0.30,
      Bright = 18000, Width = 0.7, Drive = 0.03,
    };
    return t;
  }

  public static ThemeSpec Warm() {
    var t = new ThemeSpec {
      Id = "warm", Name = "WARM", Root = 65, Scale = new[] { 0, 2, 4, 7, 9 },
      Tone = new ThemePatch { Wave = 1, AttackMs = 4, Decay = 0.5, Cutoff = 4, FilterPluck = 2,
        FilterTau = 0.06, Q = 0.8, Unison = 2, Detune = 7, Sub = 0.35, Send = 0.9 },
      Accent = new ThemePatch { Wave = 0, FmRatio = 2, FmIndex = 0.9, FmTau = 0.06,
        Transpose = 12, AttackMs = 2, Decay = 0.45, Cutoff = 6, Q = 0.7, Send = 1.0 },
      BodyStart = 2.2, BodyDrop = 0.05, BodyDecay = 0.55, BodyDrive = 0.25, BodyClick = 0.12,
      AirQ = 0.8, AirBright = 0.6, AirWidth = 0.5,
      GritQ = 1.2, GritDrive = 0.25, GritCrush = 1,
      RoomSize = 0.75, RoomDecay = 0.55, RoomDamp = 0.65, RoomSend = 0.2,
      Bright = 9000, Width = 0.5, Drive = 0.08,
    };
    return t;
  }

  /// <summary>
  /// The default theme: pulse waves with a 0.32 mark for Tone, two-voice unison, and a filter pluck
  /// of 6× that decays over 45 ms.
  /// </summary>
  public static ThemeSpec Neon() {
    var t = new ThemeSpec {
      Id = DEFAULT, Name = "NEON", Root = 57, Scale = new[] { 0, 2, 4, 7, 9 },
      Tone = new ThemePatch { Wave = 3, PulseWidth = 0.32, AttackMs = 1.5, Decay = 0.5, Cutoff = 2.8, FilterPluck = 6,
        FilterTau = 0.045, Q = 1.7, Unison = 2, Detune = 9, Drive = 0.22, Sub = 0.22,
        Soft = 0.25, Send = 0.9 },
      Accent = new ThemePatch { Wave = 3, PulseWidth = 0.5, Transpose = 12, AttackMs = 1,
        Decay = 0.38, Cutoff = 4.5, FilterPluck = 4, FilterTau = 0.03, Q = 1.3, Drive = 0.15,
        Soft = 0.30, Send = 1.0 },
      BodyStart = 4, BodyDrop = 0.03, BodyDecay = 0.42, BodyDrive = 0.45, BodyClick = 0.45,
      AirQ = 1.8, AirBright = 0.95, AirWidth = 0.6,
      GritQ = 3.2, GritDrive = 0.5, GritCrush = 4,
      RoomSize = 0.75, RoomDecay = 0.55, RoomDamp = 0.55, RoomSend = 0.22,
      Bright = 12500, Width = 0.65, Drive = 0.12,
    };
    return t;
  }

  /* Another take on NEON: the same root, a minor pentatonic, deeper reso, more
     drive and a harder grit. */
  public static ThemeSpec NeonFirst() {
    var t = new ThemeSpec {
      Id = "neon1", Name = "NEON (FIRST)", Root = 57, Scale = new[] { 0, 3, 5, 7, 10 },
      Tone = new ThemePatch { Wave = 3, PulseWidth = 0.30, AttackMs = 1, Decay = 0.50, Cutoff = 3.0, FilterPluck = 6,
        FilterTau = 0.05, Q = 2.4, Unison = 2, Detune = 11, Drive = 0.3, Send = 0.8 },
      Accent = new ThemePatch { Wave = 3, PulseWidth = 0.5, Transpose = 12, AttackMs = 1,
        Decay = 0.35, Cutoff = 5, FilterPluck = 4, FilterTau = 0.03, Q = 1.6, Drive = 0.2,
        Send = 0.9 },
      BodyStart = 4, BodyDrop = 0.03, BodyDecay = 0.40, BodyDrive = 0.5, BodyClick = 0.5,
      AirQ = 2.2, AirBright = 1.0, AirWidth = 0.6,
      GritQ = 4.0, GritDrive = 0.6, GritCrush = 6,
      RoomSize = 0.65, RoomDecay = 0.5, RoomDamp = 0.45, RoomSend = 0.18,
      Bright = 14000, Width = 0.65, Drive = 0.15,
    };
    return t;
  }
}
}

namespace Buddies.Scan.Theme {
public static class ThemeSynth {
  /// <summary>
  /// Room tail allowance in seconds: Render adds TAIL_S × (0.4 + 0.6 × RoomDecay) to the buffer
  /// length. Body also uses it as a fixed gain factor.
  /// </summary>
  public const double TAIL_S = 0.9;
  /// <summary>
  /// Peak ceiling of the returned samples; when it conflicts with the loudness target, the ceiling
  /// wins.
  /// </summary>
  public const double CEIL = 0.89;

  /* Target loudness (dB) per bus; the recipe's level is added on top. */
  public static readonly double[] BUS_LOUD = { -25.0, -21.0, -18.0, -25.0, -30.0, -24.0, -24.0 };

  /* Stable across platforms/runtimes (string.GetHashCode isn't, and it seeds the
     per-reveal flavour) — FNV-1a. */
  static uint Hash(string s) { uint h = 0x811C9DC5; foreach (char c in s ?? "") { h ^= c; h *= 16777619; } return h; }

  /// <summary>
  /// Returns interleaved left/right floats and sets frames to the number of sample pairs.
  /// </summary>
  public static float[] Render(ThemeSpec th, Recipe rc, int variant, int step, out int frames) {
    double total = 0;
    // Latest end in ms over all gestures, where 1.6 × Dur matches the length of Tonal's tail. For
    // example, At 100, Rep 3, RepMs 120 and Dur 200 gives 100 + 240 + 320 = 660.
    foreach (var g in rc.G) total = Math.Max(total, g.At + (g.Rep - 1) * g.RepMs + g.Dur * 1.6);
    // Adds the room allowance: with RoomDecay 0.55 that is 0.9 × 0.73 ≈ 0.66 s, so 660 ms becomes
    // about 1.32 s of frames, plus 64 spare.
    int n = (int)((total / 1000.0 + TAIL_S * (0.4 + 0.6 * th.RoomDecay)) * ThemeDsp.Rate) + 64;
    var l = new double[n]; var r = new double[n]; var send = new double[n];
    /* A re-roll (variant>0) jitters every gesture's timing, tuning, level and pan
       from a seed of the recipe, variant and step; variant 0 renders unjittered.
       The step shifts every gesture's degree.  Each gesture also draws its own
       noise seed, so rerolls differ but replay identically. */
    var rng = new ThemeRng(Hash(rc.Id) ^ (uint)(variant * 2654435761u) ^ (uint)(step * 2246822507u));
    bool flav = variant > 0;
    foreach (var g in rc.G)
      for (int rep = 0; rep < Math.Max(1, g.Rep); rep++) {
        // Repeats are spaced RepMs apart; re-rolls nudge each onset by rng.Signed() × 3 ms.
        double gat = g.At + rep * g.RepMs + (flav ? rng.Signed() * 3.0 : 0);
        // Each repeat climbs RepStep scale degrees: Degree 2, RepStep 1 and step 1 give degrees 3,
        // 4 and 5 for three repeats.
        int deg = g.Degree + rep * g.RepStep + step;
        double cents = flav ? rng.Signed() * 18.0 : 0;
        // Level in dB drops by RepFade per repeat before ThemeDsp.Db turns it into a gain.
        double gn = ThemeDsp.Db(g.Gain - rep * g.RepFade + (flav ? rng.Signed() * 0.8 : 0));
        double pan = Clamp(g.Pan + (flav ? rng.Signed() * 0.08 : 0), -1, 1);
        // Drawn for every repeat whatever the role, even at variant 0, so the order of draws, and
        // with it each voice's noise, stays the same on replay.
        uint gseed = rng.Next();
        // Roles 0 and 1 use the Tone and Accent patches, 2 is Body, 3 is Air, and any other value
        // is Grit.
        switch (g.Role) {
          case 0: Tonal(th, th.Tone, g, gat, deg, cents, gn, pan, l, r, send); break;
          case 1: Tonal(th, th.Accent, g, gat, deg, cents, gn, pan, l, r, send); break;
          case 2: Body(th, g, gat, deg, cents, gn, pan, l, r, send, gseed); break;
          case 3: Air(th, g, gat, deg, gn, pan, l, r, send, gseed); break;
          default: Grit(th, g, gat, deg, gn, pan, l, r, send, gseed); break;
        }
      }
    // Master pass, per sample: the room return is added to the dry mix, then mid/side width, the
    // output Svf at Bright, and soft drive, with the result written back into l and r.
    var rm = new ThemeRoom(th.RoomSize, th.RoomDecay, th.RoomDamp);
    var lo = default(Svf); var ro = default(Svf);
    double gain = 1; double w = Clamp(th.Width, 0, 1);
    for (int i = 0; i < n; i++) {
      rm.Run(send[i] * th.RoomSend, out double rl, out double rrr);
      double L = l[i] + rl, R = r[i] + rrr;
      // gain stays 1. Side is scaled by 0.5 + Width: L 1, R 0 at Width 0.6 gives mid 0.5 and side
      // 0.55, so the output is L 1.05, R −0.05.
      double mid = (L + R) * 0.5 * gain, side = (L - R) * 0.5 * (0.5 + w);
      L = mid + side; R = mid - side;
      L = lo.Run(L, th.Bright, 0.7, 0); R = ro.Run(R, th.Bright, 0.7, 0);
      l[i] = ThemeDsp.Soft(L, th.Drive); r[i] = ThemeDsp.Soft(R, th.Drive);
    }
    // Bus is clamped into the table, so an out-of-range bus uses the first or last entry; bus 2
    // with Level 2 targets −16 dB.
    double target = BUS_LOUD[Math.Max(0, Math.Min(BUS_LOUD.Length - 1, rc.Bus))] + rc.Level;
    double loud = Loudest(l, r, n);
    // Loudest returns −150 for silence, which fails the −120 check and leaves the gain at 1.
    // Otherwise ThemeDsp.Db turns the dB gap to the target into the gain.
    double peak = 1e-9, qm = loud > -120 ? ThemeDsp.Db(target - loud) : 1.0;
    for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Max(Math.Abs(l[i]), Math.Abs(r[i])) * qm);
    // Scales down so the loudest sample lands exactly on CEIL.
    if (peak > CEIL) qm *= CEIL / peak;
    // The trim threshold is 0.0006 at output level, divided by the gain because the buffers are
    // still unscaled. The loop then walks back from the end to the last sample above it.
    int last = n - 1; double eps = 0.0006 / Math.Max(1e-6, qm);
    while (last > 0 && Math.Abs(l[last]) < eps && Math.Abs(r[last]) < eps) last--;
    // Keeps 480 frames after the last audible sample, but never more than the buffer holds.
    frames = Math.Min(n, last + 1 + 480);
    var o = new float[frames * 2]; int fade = Math.Min(frames, 384);
    for (int i = 0; i < frames; i++) {
      // Linear fade over the last frames, at most 384 of them, from 1 down to 1/fade on the final
      // frame.
      double f = i >= frames - fade ? (double)(frames - i) / fade : 1.0;
      o[2 * i] = (float)(l[i] * qm * f); o[2 * i + 1] = (float)(r[i] * qm * f);
    }
    return o;
  }

  /// <summary>
  /// Floor division wraps degrees into octaves, negative ones included. With five steps, degree 7
  /// is octave +1, step 2, and degree −1 is octave −1, step 4; NEON degree 7 at octave 0 gives 57 +
  /// 12 + 4 = 73.
  /// </summary>
  static double Pitch(ThemeSpec th, int deg, int oct, double transpose) {
    int n = th.Scale.Length;
    int q = (int)Math.Floor(deg / (double)n), i = deg - q * n;
    return th.Root + 12 * (oct + q) + th.Scale[i] + transpose;
  }

  static void Tonal(ThemeSpec th, ThemePatch p, Gesture g, double atMs, int deg, double cents,
                    double gain, double pan, double[] l, double[] r, double[] send) {
    double f0 = ThemeDsp.MidiHz(Pitch(th, deg, g.Octave, p.Transpose)) * Math.Pow(2, cents / 1200);
    // The envelope body is the patch's Decay fraction of the duration, and the voice writes 1.6 ×
    // duration + 20 ms.
    double dur = g.Dur / 1000, body = Math.Max(0.01, dur * p.Decay), tail = dur * 1.6 + 0.02;
    int s0 = (int)(atMs / 1000.0 * ThemeDsp.Rate), nn = (int)(tail * ThemeDsp.Rate);
    // Clamped to three because the phase arrays hold three voices.
    int uni = Math.Max(1, Math.Min(3, p.Unison));
    var ph = new double[3]; var fmph = new double[3];
    var flt = default(Svf);
    Pan(pan, out double gl, out double grr);
    double sub = 0, shim = 0;
    for (int i = 0; i < nn; i++) {
      int idx = s0 + i;
      // Samples that fall before or past the buffer are skipped, so negative onsets or long tails
      // never index out of range.
      if (idx < 0) continue;
      if (idx >= l.Length) break;
      double t = i / (double)ThemeDsp.Rate;
      double a = ThemeDsp.Env(t, p.AttackMs / 1000.0, body, tail);
      if (a <= 0) continue;
      // Smoothstep of progress through the duration, so Glide bends the pitch by that many
      // semitones with an eased start and end.
      double pr = Math.Min(1.0, t / Math.Max(1e-4, dur));
      pr = pr * pr * (3 - 2 * pr);
      double f = f0 * Math.Pow(2, g.Glide * pr / 12.0);
      double x = 0;
      for (int u = 0; u < uni; u++) {
        // Voices spread symmetrically: two voices at Detune 9 sit at −4.5 and +4.5 cents, and
        // three sit at −9, 0 and +9.
        double det = uni == 1 ? 1 : Math.Pow(2, ((u - (uni - 1) * 0.5) * p.Detune) / 1200.0);
        double fi = f * det;
        double inc = fi / ThemeDsp.Rate;
        if (p.FmIndex > 0) {
          double e = p.FmIndex * Math.Exp(-t / Math.Max(1e-3, p.FmTau));
          // Sine carrier whose phase is modulated by a sine at FmRatio × the voice frequency.
          x += Math.Sin(2 * Math.PI * ph[u] + e * Math.Sin(2 * Math.PI * fmph[u]));
          fmph[u] += inc * p.FmRatio; fmph[u] -= Math.Floor(fmph[u]);
        } else x += ThemeDsp.Osc(p.Wave, ph[u], inc, p.PulseWidth);
        if (p.Soft > 0) x += p.Soft * ThemeDsp.Osc(1, ph[u], inc, 0);
        ph[u] += inc; ph[u] -= Math.Floor(ph[u]);
      }
      x /= uni;
      if (p.Sub > 0) { x += p.Sub * Math.Sin(2 * Math.PI * sub); sub += f * 0.5 / ThemeDsp.Rate; sub -= Math.Floor(sub); }
      if (p.Shimmer > 0) { x += p.Shimmer * Math.Sin(2 * Math.PI * shim) * Math.Exp(-t / (body * 0.6)); shim += f * 2 / ThemeDsp.Rate; shim -= Math.Floor(shim); }
      // Filter envelope: starts at FilterPluck × Sweep and settles toward 1, floored at 0.05. NEON
      // Tone with Sweep 1 opens at 2.8 × 6 = 16.8 × f, and after 45 ms it is about 2.8 × 2.84 ≈ 8
      // × f.
      double fenv = 1 + (p.FilterPluck * g.Sweep - 1) * Math.Exp(-t / Math.Max(1e-3, p.FilterTau));
      x = flt.Run(x, f * p.Cutoff * Math.Max(0.05, fenv), p.Q * g.Q, 0);
      x = ThemeDsp.Soft(x, p.Drive) * a * gain * 0.5;
      l[idx] += x * gl; r[idx] += x * grr; send[idx] += x * p.Send;
    }
  }

  static void Body(ThemeSpec th, Gesture g, double atMs, int deg, double cents,
                   double gain, double pan, double[] l, double[] r, double[] send, uint seed) {
    /* body is role colour: its own low range (two octaves down, folded into
       38-140 Hz), deterministic */
    double f0 = ThemeDsp.MidiHz(Pitch(th, deg, g.Octave - 2, 0)) * Math.Pow(2, cents / 1200);
    while (f0 > 140) f0 *= 0.5; while (f0 < 38) f0 *= 2;
    // The envelope body is the theme's BodyDecay fraction of the duration, floored at 20 ms; this
    // voice writes 1.3 × duration + 20 ms.
    double dur = g.Dur / 1000, body = Math.Max(0.02, dur * th.BodyDecay), tail = dur * 1.3 + 0.02;
    int s0 = (int)(atMs / 1000.0 * ThemeDsp.Rate), nn = (int)(tail * ThemeDsp.Rate);
    Pan(pan, out double gl, out double grr);
    var no = new ThemeRng(seed);
    var flt = default(Svf);
    double ph = 0;
    for (int i = 0; i < nn; i++) {
      int idx = s0 + i;
      if (idx < 0) continue;
      if (idx >= l.Length) break;
      double t = i / (double)ThemeDsp.Rate;
      // Pitch drop: starts at BodyStart × Sweep × f0 and falls toward f0 with the BodyDrop time
      // constant, so NEON's 4× is about 2.1× after 30 ms. Glide then bends the pitch linearly over
      // the duration.
      double f = f0 * (1 + (th.BodyStart * g.Sweep - 1) * Math.Exp(-t / th.BodyDrop))
                 * Math.Pow(2, g.Glide * Math.Min(1, t / dur) / 12.0);
      double x = Math.Sin(2 * Math.PI * ph);
      ph += f / ThemeDsp.Rate; ph -= Math.Floor(ph);
      x = ThemeDsp.Soft(x, th.BodyDrive) * ThemeDsp.Env(t, 0.0015, body, tail);
      // A 12 ms click: seeded noise through an Svf at 2500, scaled by BodyClick and ramping
      // linearly to zero.
      if (t < 0.012) x += th.BodyClick * flt.Run(no.Signed(), 2500, 0.7, 2) * (1 - t / 0.012);
      x *= gain * TAIL_S;
      l[idx] += x * gl; r[idx] += x * grr; send[idx] += x * 0.25;
    }
  }

  static void Air(ThemeSpec th, Gesture g, double atMs, int deg, double gain, double pan,
                  double[] l, double[] r, double[] send, uint seed) {
    // An octave above the degree's pitch, scaled by AirBright; cents jitter is not applied here.
    double f0 = ThemeDsp.MidiHz(Pitch(th, deg, g.Octave + 1, 0)) * th.AirBright;
    double dur = g.Dur / 1000, tail = dur + 0.03;
    int s0 = (int)(atMs / 1000.0 * ThemeDsp.Rate), nn = (int)(tail * ThemeDsp.Rate);
    Pan(pan, out double gl, out double grr);
    var no = new ThemeRng(seed);
    var fl = default(Svf); var fr = default(Svf);
    double swell = Math.Max(0.02, g.Swell);
    for (int i = 0; i < nn; i++) {
      int idx = s0 + i;
      if (idx < 0) continue;
      if (idx >= l.Length) break;
      double t = i / (double)ThemeDsp.Rate;
      double pr = Math.Min(1.0, t / Math.Max(1e-4, dur));
      // The centre frequency moves geometrically from f0 to f0 × Sweep over the duration, plus
      // Glide semitones.
      double f = f0 * Math.Pow(Math.Max(0.01, g.Sweep), pr) * Math.Pow(2, g.Glide * pr / 12.0);
      // Quarter-sine rise until the Swell fraction of the duration, then exponential decay with a
      // time constant of 0.35 of the remainder. Swell 0.3 peaks at 30% and decays with a constant
      // of 0.245 of the duration.
      double a = pr < swell ? Math.Sin(Math.PI / 2 * pr / swell) : Math.Exp(-(pr - swell) / Math.Max(0.05, (1 - swell) * 0.35));
      // Past the duration the sound fades out linearly over 30 ms.
      if (t >= dur) a *= Math.Max(0, 1 - (t - dur) / 0.03);
      // Two noise draws per sample; the left channel always gets this one.
      double midn = no.Signed();
      /* width 0 = MONO (both ears the same); width 1 = full stereo */
      double sidn = th.AirWidth * no.Signed() + (1 - th.AirWidth) * midn;
      double q = th.AirQ * g.Q;
      double sl = fl.Run(midn, f, q, 1) * a * gain * 1.4;
      double sr = fr.Run(sidn, f, q, 1) * a * gain * 1.4;
      l[idx] += sl * gl * 1.41; r[idx] += sr * grr * 1.41; send[idx] += (sl + sr) * 0.5 * 0.8;
    }
  }

  static void Grit(ThemeSpec th, Gesture g, double atMs, int deg, double gain, double pan,
                   double[] l, double[] r, double[] send, uint seed) {
    // An octave above the degree's pitch; Grit ignores cents.
    double f0 = ThemeDsp.MidiHz(Pitch(th, deg, g.Octave + 1, 0));
    double dur = g.Dur / 1000, tail = dur + 0.01;
    int s0 = (int)(atMs / 1000.0 * ThemeDsp.Rate), nn = (int)(tail * ThemeDsp.Rate);
    Pan(pan, out double gl, out double grr);
    var no = new ThemeRng(seed);
    var flt = default(Svf);
    // Sample-and-hold crush: a new noise value is taken only every crush samples, so NEON's
    // GritCrush 4 holds each value for four samples.
    int crush = Math.Max(1, (int)th.GritCrush);
    // The rise lasts 0.3 × Swell of the duration, at least 0.5%.
    double held = 0, swell = Math.Max(0.005, g.Swell * 0.3);
    for (int i = 0; i < nn; i++) {
      int idx = s0 + i;
      if (idx < 0) continue;
      if (idx >= l.Length) break;
      double t = i / (double)ThemeDsp.Rate;
      double pr = Math.Min(1.0, t / Math.Max(1e-4, dur));
      if (i % crush == 0) held = no.Signed();
      double f = f0 * Math.Pow(Math.Max(0.01, g.Sweep), pr);
      // Linear rise, then decay at rate 5 per unit of progress.
      double a = pr < swell ? pr / swell : Math.Exp(-(pr - swell) * 5);
      if (t >= dur) a *= Math.Max(0, 1 - (t - dur) / 0.01);
      double x = ThemeDsp.Soft(flt.Run(held, f, th.GritQ * g.Q, 1) * 2.0, th.GritDrive) * a * gain * 0.7;
      l[idx] += x * gl; r[idx] += x * grr; send[idx] += x * 0.5;
    }
  }

  /// <summary>
  /// Equal-power pan scaled by √2 so the centre gives 1 on each side, with input clamped to −1..1.
  /// For example, p 0 gives angle π/4 and gains 1, 1, while p −1 gives 1.41 left and 0 right.
  /// </summary>
  static void Pan(double p, out double l, out double r) {
    double ang = (Clamp(p, -1, 1) + 1) * 0.25 * Math.PI;
    l = Math.Cos(ang) * 1.41421356; r = Math.Sin(ang) * 1.41421356;
  }

  /* Loudest ~50 ms RMS window of the stereo signal, dB, after a one-pole
     high-pass at about 120 Hz. */
  public static double Loudest(double[] l, double[] r, int n) {
    const int win = 2400;                       // 50 ms at 48 kHz
    double alp = Math.Exp(-2 * Math.PI * 120 / ThemeDsp.Rate);
    double ix = 0, ox = 0, iy = 0, oy = 0;
    var sq = new double[n];
    for (int i = 0; i < n; i++) {
      // One-pole high-pass per channel: out = alp × (previous out + input − previous input).
      double x = ox = alp * (ox + l[i] - ix); ix = l[i];
      double y = oy = alp * (oy + r[i] - iy); iy = r[i];
      // Mean power of the two channels.
      sq[i] = (x * x + y * y) * 0.5;
    }
    double run = 0, best = 0;
    for (int i = 0; i < n; i++) {
      // Running sum over the last win samples; until the window fills, the mean divides by the
      // number of samples seen so far.
      run += sq[i]; if (i >= win) run -= sq[i - win];
      double m = run / Math.Min(win, i + 1);
      if (i >= win / 4 && m > best) best = m;   // skip the first 12.5 ms
    }
    // Silence returns −150 dB, which is below Render's −120 cutoff.
    return best > 1e-12 ? 10 * Math.Log10(best) : -150;
  }

  static double Clamp(double v, double a, double b) { return v < a ? a : (v > b ? b : v); }
}
}
