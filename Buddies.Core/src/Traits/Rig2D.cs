/*
 * Builds the per-frame 2-D skeleton of a creature from its traits and behaviour state. VerbSample
 * samples a named keyframed action at a phase and returns channel values, and a caller can pass
 * those channels to PoseOf through S.verbCh. PoseOf adds posture from activity, mood, sleep,
 * death, verbs and age. SmoothPose eases a stored channel dictionary toward that target pose each
 * frame. RigOf takes S.pose, or PoseOf(S) when it is null, and computes legs, feet, arms, ears,
 * blink and the figure-layout values of a Rig in two passes, where the second pass overwrites much
 * of the first.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Traits;
using static Buddies.Evolution.Traits.JsNum;

namespace Buddies.Core.Traits {
  /// <summary>
  /// The 2-D build rig: procedural skeleton, behavior posture and the eight
  /// keyframed verbs.
  /// </summary>
  public static class Rig2D {
    public const bool FIGV2 = true;  // current silhouette

    /* ============ keyframed actions: pose-independent, unit-space ============ */
    public static readonly string[] VERB_CH = {"lean","headTilt","headDrop","crouch","squash","earDroop",
      "earPerk","armRaise","armTuck","hop","chestUp","eyeWide","sad","grip"};
    /// <summary>
    /// Effect channels. Unlike VERB_CH, which only keeps non-zero values, VerbSample always writes
    /// all of these into the frame's fx, even when they are zero. Keys found in neither array are
    /// ignored when sampling.
    /// </summary>
    public static readonly string[] VERB_FX = {"xeyes","heart","toss","proj"};
    /// <summary>
    /// Each verb holds a duration, a loop flag and keyframes with times rising from 0 to 1; a
    /// channel missing from a keyframe counts as 0. Non-looping verbs begin and end with empty
    /// keyframes, so they blend out of and back to rest. Looping verbs repeat their first keyframe
    /// at t=1, so wrapping around does not jump.
    /// </summary>
    public static readonly Dictionary<string, Verb> VERBS = new() {
      { "jump", V(1.15, false,
        Kf(0), Kf(0.18, ("crouch",0.32),("squash",0.14),("armTuck",0.5),("headDrop",0.1)),
        Kf(0.34, ("hop",1.05),("squash",-0.09),("armRaise",0.85),("chestUp",0.1),("eyeWide",0.2)),
        Kf(0.55, ("hop",1.25),("armRaise",0.55),("eyeWide",0.25)),
        Kf(0.76, ("hop",0.45),("armRaise",0.9),("eyeWide",0.3)),
        Kf(0.90, ("squash",0.16),("crouch",0.22),("armTuck",0.3)), Kf(1) ) },
      { "sit", V(2.6, true,
        Kf(0, ("crouch",0.46),("headDrop",0.08),("armTuck",0.3),("chestUp",-0.04)),
        Kf(0.5, ("crouch",0.48),("headDrop",0.10),("armTuck",0.32),("chestUp",-0.04),("headTilt",0.05)),
        Kf(1, ("crouch",0.46),("headDrop",0.08),("armTuck",0.3),("chestUp",-0.04)) ) },
      { "run", V(0.62, true,
        Kf(0, ("lean",0.15),("hop",0.04),("squash",0.02),("earPerk",0.6)),
        Kf(0.30, ("lean",0.16),("hop",0.22),("squash",-0.04),("earPerk",0.6)),
        Kf(0.55, ("lean",0.15),("hop",0.05),("squash",0.05),("earPerk",0.6)),
        Kf(0.80, ("lean",0.16),("hop",0.20),("squash",-0.03),("earPerk",0.6)),
        Kf(1, ("lean",0.15),("hop",0.04),("squash",0.02),("earPerk",0.6)) ) },
      { "grab", V(1.45, false,
        Kf(0), Kf(0.28, ("lean",0.2),("armRaise",0.75),("eyeWide",0.2),("headDrop",0.08)),
        Kf(0.52, ("lean",0.12),("grip",1),("armRaise",0.45)),
        Kf(0.80, ("grip",1),("armTuck",0.65),("chestUp",0.08),("headTilt",0.08)), Kf(1) ) },
      { "play", V(1.30, false,
        Kf(0), Kf(0.18, ("armRaise",0.55),("earPerk",0.7)),
        Kf(0.32, ("armRaise",1),("hop",0.1),("earPerk",0.9)),
        Kf(0.60, ("armRaise",0.7),("toss",1),("eyeWide",0.3),("chestUp",0.08)),
        Kf(0.86, ("armRaise",0.95),("toss",0.15),("hop",0.12)), Kf(1) ) },
      { "love", V(2.8, true,
        Kf(0, ("grip",0.9),("armTuck",0.72),("chestUp",0.06),("headTilt",0.12),("heart",1),("earPerk",0.4)),
        Kf(0.5, ("grip",0.9),("armTuck",0.75),("chestUp",0.08),("headTilt",-0.06),("heart",1),("earPerk",0.4),("hop",0.03)),
        Kf(1, ("grip",0.9),("armTuck",0.72),("chestUp",0.06),("headTilt",0.12),("heart",1),("earPerk",0.4)) ) },
      { "attack", V(1.25, false,
        Kf(0), Kf(0.22, ("lean",-0.14),("armRaise",0.95),("eyeWide",0.25),("earPerk",0.8)),
        Kf(0.38, ("lean",0.30),("armRaise",0.2),("proj",0.02),("squash",0.05)),
        Kf(0.72, ("lean",0.10),("proj",0.75)),
        Kf(0.9,  ("proj",1),("lean",0.02)), Kf(1) ) },
      { "hurt", V(1.35, false,
        Kf(0), Kf(0.15, ("lean",-0.26),("squash",0.18),("sad",1),("xeyes",1),("earDroop",1),("crouch",0.2)),
        Kf(0.55, ("lean",-0.10),("squash",0.1),("sad",1),("xeyes",1),("crouch",0.3),("headDrop",0.2)),
        Kf(0.8,  ("sad",0.65),("crouch",0.18),("headDrop",0.12),("earDroop",0.6)),
        Kf(1) ) },
    };
    /// <summary>
    /// If a channel key appears twice, the later value overwrites the earlier one.
    /// </summary>
    private static Keyframe Kf(double t, params (string, double)[] c) {
      var d = new Dictionary<string, double>();
      foreach (var (k, v) in c) d[k] = v;
      return new Keyframe { t = t, c = d };
    }
    private static Verb V(double dur, bool loop, params Keyframe[] kf)
      => new() { dur = dur, loop = loop, kf = kf };
    private static double C(Keyframe k, string key) => k.c.TryGetValue(key, out var v) ? v : 0;

    /// <summary>
    /// Returns null for an unknown verb name. A looping verb keeps only the fractional part of the
    /// phase, so 2.3 becomes 0.3 and -0.25 becomes 0.75. A non-looping verb clamps the phase to
    /// [0,1].
    /// </summary>
    public static VerbFrame VerbSample(string name, double ph) {
      if (!VERBS.TryGetValue(name, out var vb)) return null;
      if (vb.loop) ph -= Math.Floor(ph);
      else ph = Math.Max(0, Math.Min(1, ph));
      var kf = vb.kf;
      int i = 0;
      while (i < kf.Length - 1 && kf[i + 1].t < ph) i++;
      var A = kf[i]; var B = kf[Math.Min(kf.Length - 1, i + 1)];
      // The floor on span avoids dividing by zero when two keyframes share a time.
      double span = Math.Max(1e-6, B.t - A.t);
      double u = Math.Max(0.0, Math.Min(1.0, (ph - A.t) / span));
      // Smoothstep easing: u=0.5 stays 0.5, while u=0.25 becomes 0.15625, so motion eases in and
      // out at each keyframe.
      u = u * u * (3 - 2 * u);
      var o = new VerbFrame();
      for (int k = 0; k < VERB_CH.Length; k++) {
        var key = VERB_CH[k];
        double a = C(A, key), b = C(B, key), d = a + (b - a) * u;
        // Zero-valued body channels are left out of ch, so a consumer only sees the channels the
        // verb actually moves.
        if (d != 0) o.ch[key] = d;
      }
      for (int k = 0; k < VERB_FX.Length; k++) {
        var key = VERB_FX[k]; double a = C(A, key), b = C(B, key);
        o.fx[key] = a + (b - a) * u;
      }
      return o;
    }

    /// <summary>Behavior posture.</summary>
    public static Pose PoseOf(PoseState S) {
      // Builds the pose by adding to each channel, so activity, mood, verb and age contributions
      // stack. Only sleep and death assign channels outright.
      var p = new Pose();
      // act picks one of seven presets, 0 through 6; any other value adds nothing.
      switch (S.act) {
        case 0: p.crouch += 0.1; p.earDroop += 0.15; break;
        case 1: p.lean += 0.06; p.earPerk += 0.15; break;
        case 2: p.crouch += 0.26; p.headDrop += 0.16; p.earDroop += 0.75;
                 p.lean += -0.22; p.armTuck += 0.7; p.squash += 0.07; p.sad += 0.85;
                 p.grip += 0.25; break;
        case 3: p.headDrop += 0.38; p.lean += 0.2; p.crouch += 0.16; p.earPerk += 0.3; break;
        case 4: p.hop += 0.16; p.armRaise += 0.45; p.earPerk += 0.9; p.chestUp += 0.10; p.squash += -0.05; break;
        case 5: p.chestUp += 0.14; p.headTilt += -0.10; p.headDrop += -0.10; p.earPerk += 0.6; break;
        case 6: p.armRaise += 1; p.chestUp += 0.08; p.headTilt += 0.10; p.earPerk += 0.5; break;
      }
      // Mood compares moodHue for exact equality with fixed values, so any other hue adds no mood
      // posture.
      double h = S.moodHue;
      if (h == 54)  { p.lean += 0.22; p.headTilt += 0.26; p.earPerk += 1.0; p.eyeWide += 0.3; p.chestUp += 0.06; }
      if (h == 274) { p.crouch += 0.3; p.headDrop += 0.22; p.earDroop += 1.0; p.armTuck += 0.9; p.squash += 0.10;
                      p.lean += -0.14; p.sad += 0.9; p.grip += 0.3; }
      if (h == 358) { p.crouch += 0.34; p.headDrop += 0.30; p.earDroop += 1.0; p.armTuck += 0.6; p.squash += 0.12; p.sad += 1.0; }
      if (h == 16) { p.crouch += 0.16; p.earDroop += 0.50; p.armTuck += 0.4; p.sad += 0.35; }
      if (h == 322) { p.headTilt += 0.14; p.earPerk += 0.40; p.chestUp += 0.05; }
      if (h == 138) { p.lean += 0.14; p.earPerk += 0.70; p.eyeWide += 0.15; }
      // Sleep assigns the listed channels, discarding any activity or mood contribution to them.
      // Squash, sad, grip, chestUp and earPerk are not reset and keep those contributions.
      if (S.sleep) {  // collapsed into stillness
        p.crouch = 0.4; p.headDrop = 0.34; p.earDroop = 1; p.armTuck = 0.5;
        p.lean = 0; p.headTilt = 0.16; p.armRaise = 0; p.hop = 0; p.eyeWide = 0;
      }
      // Runs after the sleep block, so a dead figure's values win over sleeping ones. This block
      // also resets squash.
      if (!S.alive) {  // broken — nothing animates
        p.crouch = 0.62; p.headDrop = 0.44; p.earDroop = 1; p.armTuck = 0.8;
        p.lean = 0; p.headTilt = 0.22; p.armRaise = 0; p.hop = 0; p.squash = 0.16; p.eyeWide = 0;
      }
      p.gait = S.moving ? 1 : 0;
      // Verb channels are applied after the sleep and death overrides, so those overrides do not
      // clear them.
      if (S.verbCh != null) foreach (var kv in S.verbCh) p.Add(kv.Key, kv.Value);
      // old age: a quiet stoop grows with time
      p.crouch += Math.Max(0, (S.lifeF - 0.72) / 0.28) * 0.2;
      // The stoop is zero up to lifeF 0.72 and then grows linearly. At lifeF 0.86 the factor is
      // 0.5, adding 0.1 crouch and 0.05 headDrop; at 1.0 it adds 0.2 and 0.1. Nothing caps it for
      // lifeF above 1.
      p.headDrop += Math.Max(0, (S.lifeF - 0.72) / 0.28) * 0.1;
      return p;
    }

    /// <summary>Per-channel smoothing rates.</summary>
    public static double PoseRate(string k) =>
      k == "earDroop" || k == "earPerk" ? 5.5 : (k == "gait" ? 5 : 11);
    /// <summary>
    /// Exponential smoothing that does not depend on frame rate: with rate 11 and dt=1/60, a is
    /// about 0.167 of the remaining gap per frame. Ears (5.5) and gait (5) follow more slowly. A
    /// key not yet in sm snaps straight to the target, dt=0 leaves values unchanged, and the same
    /// dictionary is changed in place and returned.
    /// </summary>
    public static Dictionary<string, double> SmoothPose(Dictionary<string, double> sm, Pose target, double dt) {
      foreach (var k in Pose.Keys) {
        double rate = PoseRate(k), a = 1 - Math.Exp(-dt * rate);
        sm[k] = sm.TryGetValue(k, out var cur) ? cur + (target.Get(k) - cur) * a : target.Get(k);
      }
      return sm;
    }

    /// <summary>Rotate (x,y) by a about pivot (cx,cy) with +y-down
    /// rotation, returning the result through the out parameters.</summary>
    public static void RotAbout(double x, double y, double cx, double cy, double a, out double ox, out double oy) {
      // With y pointing down, a positive angle turns clockwise on screen: rotating (1,0) by π/2
      // about the origin gives (0,1), which is below.
      double dx = x - cx, dy = y - cy, c = Math.Cos(a), s = Math.Sin(a);
      ox = cx + dx * c - dy * s; oy = cy + dx * s + dy * c;
    }
    /// <summary>
    /// Pushes two eye centres apart along the line between them until they are at least
    /// (ra+rb)*gapK apart. If they are already far enough apart, neither moves.
    /// </summary>
    public static void SepEyes(ref double ax, ref double ay, ref double bx, ref double by,
                               double ra, double rb, double gapK) {
      double dx = bx - ax, dy = by - ay, dist = Hypot(dx, dy), minD = (ra + rb) * gapK;
      if (dist >= minD) return;
      double nx, ny;
      // Coincident centres have no direction between them, so they are separated along +x.
      if (dist < 0.001) { nx = 1; ny = 0; }
      else { nx = dx / dist; ny = dy / dist; }
      // Each eye moves half of the shortfall. With dist 4 and minD 10, each shifts 3, giving
      // exactly 10.
      double push = (minD - dist) / 2;
      ax -= nx * push; ay -= ny * push; bx += nx * push; by += ny * push;
    }

    private static double Clamp01(double v) => Math.Max(0, Math.Min(1, v));

    /* ===================== skeleton ===================== */
    public static Rig RigOf(TraitTree T_, PoseState S) {
      // The first pass sizes the body and places limbs from the pose. The body-first pass below
      // then caps the body, moves the head and replaces the leg, foot and arm positions. Ears are
      // placed from the first-pass headX and headCy, before those two values are recomputed.
      double Ht = S.Ht, cx = S.cx, floorY = S.floorY;
      var pose = S.pose ?? PoseOf(S);
      // youth falls from 1 at lifeF 0 to 0 at lifeF 0.30 (0.5 at 0.15). elder stays 0 until 0.72
      // and reaches 1 at lifeF 1.
      double youth = Math.Max(0, 1 - S.lifeF / 0.30);
      double elder = Math.Max(0, (S.lifeF - 0.72) / 0.28);
      double f = Math.Cos(S.yaw), side = Math.Sin(S.yaw);
      // Width narrows by up to 18% when the figure is fully side-on (sin(yaw) = ±1).
      double wsc = 1 - Math.Abs(side) * 0.18;
      // A zero tempo trait is treated as 1.
      double tempo = T_.tempo != 0 ? T_.tempo : 1;
      // Breathing scales sizes by ±3.5% at 0.4 cycles per unit of S.t when asleep, and by ±2% at
      // 0.75 cycles when awake.
      double breath = 1 + (S.sleep ? 0.035 : 0.020) * Math.Sin(S.t * 6.283 * (S.sleep ? 0.4 : 0.75) * tempo);
      double gaitHop = S.moving ? Math.Abs(Math.Sin(S.walkP * 6.2832)) * Ht * 0.02
                                : Math.Sin(S.t * 1.1 * tempo) * Ht * 0.008;
      double sway = S.moving ? Math.Sin(S.walkP * Math.PI) * Ht * 0.03 : 0;
      // The jump rises only on the positive lobes of sin(6t), scaled by the hop channel and the
      // height.
      double jumpH = pose.hop > 0 ? Math.Max(0, Math.Sin(S.t * 6)) * pose.hop * Ht : 0;

      // A face value of zero counts as facing +x.
      double gdir = S.face >= 0 ? 1 : -1;
      double girth = T_.girth * (1 + youth * 0.10);
      // The head fraction is clamped to [0.4, 0.7] after the youth enlargement.
      double headFrac = Math.Min(0.7, Math.Max(0.4, T_.headFrac * (1 + youth * 0.14)));
      double rH = Ht * 0.5 * headFrac * breath;
      // The body zone is at least 16% of the height, even with a large head.
      double zoneH = Math.Max(Ht * 0.16, Ht * (1 - headFrac));
      double bodyW = Ht * 0.24 * girth * breath * (1 + pose.squash * 0.55);
      double bodyH = zoneH * 0.335 * girth * breath * T_.stature
                   * (1 - pose.squash * 0.6 + pose.chestUp * 0.30);

      double cxb = cx + sway;
      double headX = cxb + S.face * pose.lean * Ht * 0.14;
      double headCy = floorY - Ht + rH + pose.crouch * Ht * 0.12 - gaitHop - jumpH
                    + pose.headDrop * Ht * 0.10 - pose.chestUp * Ht * 0.04;
      double bodyCy = floorY - zoneH * (0.36 + 0.16 * T_.legLen - pose.crouch * 0.10)
                    - gaitHop - jumpH * 0.85 + pose.chestUp * Ht * 0.02;
      double tilt = pose.headTilt * S.face + Clamp01(pose.gait) * S.face * 0.11;
      double faceShift = side * rH * 0.42;

      // legs + feet
      var legs = new RigLeg[2]; var feet = new RigFoot[2];
      // The two legs step in opposite phase (0 and π), so one lifts while the other is planted.
      for (int i = 0; i < 2; i++) {
        double sgn = (i == 0 ? -1.0 : 1.0);
        double ph = i == 0 ? 0 : Math.PI;
        double up = (S.moving ? Math.Max(0, Math.Sin(S.walkP * 6.2832 + ph)) * Ht * 0.055 : 0) + jumpH;
        double fwd = S.moving
          ? Math.Sin(S.walkP * 6.2832 + ph) * Ht * 0.055 * Math.Max(0.3, Math.Abs(side))
          : 0;
        double kx = cxb + sgn * bodyW * 0.46 * wsc + fwd + S.face * pose.lean * Ht * 0.02;
        // Normalised lift in [0,1]; the 1e-9 keeps the division finite when Ht is 0.
        double amp = Math.Max(0, Math.Min(1, up / (Ht * 0.055 + 1e-9)));
        double outK = Ht * (0.014 + 0.034 * amp + 0.020 * pose.crouch);
        double hy = bodyCy + bodyH * 0.55;
        double fy = floorY - up;
        legs[i] = new RigLeg { x = kx, y0 = hy, y1 = fy,
          kx = kx + gdir * outK, ky = hy + (fy - hy) * 0.52 };
        double rot = S.moving ? -gdir * Math.Sin(S.walkP * 6.2832 + ph) * 0.22 * amp : 0;
        feet[i] = new RigFoot { x = kx, y = floorY - up, sgn = sgn, rot = rot };
      }

      // arms
      var arms = new RigArm[2];
      for (int i = 0; i < 2; i++) {
        double sgn = (i == 0 ? -1.0 : 1.0);
        double ph = i == 0 ? Math.PI : 0;
        double spin = S.moving ? Math.Sin(S.walkP * 6.2832 + ph) * 0.95
                               : Math.Sin(S.t * 1.1) * 0.12 * sgn;
        // The arm on the side the figure faces takes the full raise, and the other arm takes 25%
        // of it.
        double isForward = sgn == gdir ? 1 : 0;
        double raise = pose.armRaise * isForward + pose.armRaise * 0.25 * (1 - isForward);
        double atuck = pose.armTuck;
        // Arms only wave when raise is above 0.5.
        double wave = raise > 0.5 ? Math.Sin(S.t * 7) * 0.2 * raise : 0;
        double sx = cxb + sgn * bodyW * 0.92 * wsc;
        double sy = bodyCy + bodyH * 0.02;
        double hc = 1.30 - atuck * 0.62 + 0.30 * raise;
        double hx = cxb + sgn * bodyW * hc * wsc * T_.armLen + spin * Ht * 0.02 + sgn * wave * Ht * 0.05;
        double hy = bodyCy + bodyH * (0.72 - 1.95 * raise + atuck * 0.1);
        double vx = hx - sx, vy = hy - sy, vl = Hypot(vx, vy); if (vl == 0) vl = 1;
        double nxp = -vy / vl, nyp = vx / vl;
        // Flips the elbow normal so it points toward the arm's own side and downward (+y), making
        // the elbow bow outward.
        if (nxp * (sgn * 0.35) + nyp < 0) { nxp = -nxp; nyp = -nyp; }
        double bow = vl * (0.10 + 0.045 * Math.Sin(S.t * 1.25 * tempo + i * 2.6))
                   * (1 - Math.Max(raise, atuck * 0.6) * 0.7);
        arms[i] = new RigArm { sx = sx, sy = sy, hx = hx, hy = hy, sgn = sgn,
          ex = sx + vx * 0.52 + nxp * bow, ey = sy + vy * 0.52 + nyp * bow };
      }

      // ears
      double baseEar = rH * 0.42 * T_.earSize;
      double droop = pose.earDroop;
      double perk = pose.earPerk;
      var ears = new RigEar[2];
      double asym = T_.asymEar != 0 ? T_.asymEar : 0;
      for (int i = 0; i < 2; i++) {
        double sgn = (i == 0 ? -1.0 : 1.0);
        // Resting ear angle: perk turns the ear up a little, and droop turns it down (+y) much
        // more.
        double rest = -0.842 - perk * 0.1 + droop * 0.8;
        double rad = 0.99 + perk * 0.14 + droop * 0.10;
        double ox0 = sgn * Math.Cos(rest) * rad;
        double oy0 = Math.Sin(rest) * rad;
        double bx = headX + faceShift * 0.4; double by = headCy;
        double sx0 = bx + (ox0 * wsc + side * 0.2) * rH;
        double sy0 = by + oy0 * rH;
        RotAbout(sx0, sy0, bx, by, tilt, out var ox, out var oy);
        // An ear on the side turned away shrinks by up to 30%, and asymEar enlarges one ear while
        // shrinking the other by the same fraction.
        ears[i] = new RigEar { x = ox, y = oy,
          r = baseEar * (1 - Math.Max(0, sgn * side) * 0.3) * (1 + sgn * asym),
          sgn = sgn, rot = tilt + sgn * (droop * 1.3 - perk * 0.18), squash = 1 - droop * 0.4 + perk * 0.16 };
      }

      // blink
      double bRate = T_.blinkRate != 0 ? T_.blinkRate : 3.6;
      double bPh = T_.blinkPhase;
      double bt = S.t / bRate + bPh;
      double bit = bt - Math.Floor(bt);
      double bIdx = Math.Floor(bt);
      // The main blink is a half-sine pulse over the last tenth of each period (fraction 0.9 to
      // 1.0).
      double blink = Bp(bit, 0.9, 0.10);
      // A sine-based hash of the period index and blink phase gives each period a pseudo-random
      // fraction. When it is above 0.62, an earlier pulse at 0.74 is added, producing a double
      // blink.
      double dbl = Math.Sin(bIdx * 127.1 + bPh * 311.7) * 43758.5453;
      // Wrapping twice maps negative remainders into [0,1).
      double dblf = ((dbl % 1 + 1) % 1);
      if (dblf > 0.62) blink = Math.Max(blink, Bp(bit, 0.74, 0.09));
      if (!S.alive) blink = 0;
      double grip = Math.Max(0, Math.Min(1, pose.grip));

      // ---- body-first subdivision ----
      double dGaitK = 0, dBellyShift = 0, dFluff = 0, dStrideL = 0, dAwv = 0, dLgw = 0,
             dStanceHalf = 0, dPawHalf = 0, dPawH = 0, dLimbW = 0;
      // Stays -1 until the far-leg index is chosen after the arm pass.
      int dFarIdx = -1;
      // figure budget
      double b = 0.94;
      // Caps the body by the head radius. capH and capBod use the same caps without breath, and
      // rHg and rBg are the unbreathed, unsquashed body sizes.
      double nearH = rH * b * 1.06 / 1.28, nearBod = rH * b / 1.25;
      double rHg = Ht * 0.24 * girth, rBg = zoneH * 0.335 * girth * T_.stature;
      double capH = Ht * 0.5 * headFrac * b * 1.06 / 1.28, capBod = Ht * 0.5 * headFrac * b / 1.25;
      // Fluff records how far the raw body exceeds the caps. If width is 1.2× its cap and height
      // is within its cap, fluff = (1.2·1 − 1)·0.55 = 0.11. The result is capped at 0.85.
      dFluff = Math.Min(0.85, Math.Max(0, (Math.Max(1, rHg / capH) * Math.Max(1, rBg / capBod) - 1) * 0.55));
      bodyW = Math.Min(bodyW, nearH);
      bodyH = Math.Min(bodyH, nearBod);
      bodyCy -= Ht * 0.03;

      // figure locomotion posture
      double gk = Clamp01(pose.gait);
      double walkCyc = S.walkP * 6.2832;
      // While walking side-on, the figure narrows by up to a further 28%.
      wsc *= 1 - Math.Abs(side) * 0.28 * gk;                  // narrow in profile
      dGaitK = gk;
      dBellyShift = side * bodyW * 0.48 * gk;
      bodyCy -= gk * Ht * 0.015 * Math.Abs(Math.Cos(walkCyc));
      // The head is now stacked on the capped body instead of measured down from the top of Ht.
      headCy = bodyCy - bodyH * 1.15 - rH * 0.8 + pose.headDrop * Ht * 0.10
             + pose.crouch * Ht * 0.07 - jumpH * 0.15;
      headX = cxb + S.face * pose.lean * Ht * 0.07 + gk * S.face * Ht * 0.024;

      // paws and legs
      double torsoW = bodyW * 1.28;
      // Paw radius is limited to between 3.8% and 10.5% of Ht.
      double rpm = Math.Max(Ht * 0.038, Math.Min(Ht * 0.105, torsoW * 0.28 * T_.pawSize));
      double rtgi = rpm * 0.541;
      double hipP = Math.Max(bodyW * 0.85 * wsc, rpm * 1.3);
      // Free leg length below the hip, at least 3% of Ht; the stride amplitude is limited to 1.35×
      // this and to 11.5% of Ht.
      double freeL = Math.Max(Ht * 0.03, floorY - (bodyCy + bodyH * 0.62));
      double ampCap = Math.Min(Ht * 0.115, freeL * 1.35);
      dStrideL = ampCap; dStanceHalf = hipP; dPawHalf = rpm; dPawH = rtgi;
      dAwv = Math.Max(Ht * 0.022, Math.Min(Ht * 0.052, torsoW * 0.17));
      dLgw = Math.Max(Ht * 0.030, Math.Min(Ht * 0.070, torsoW * 0.23));
      dLimbW = Math.Max(Ht * 0.022, Math.Min(Ht * 0.052, Math.Min(Ht * 0.24 * girth, capH) * 1.28 * 0.17));
      for (int pi = 0; pi < 2; pi++) {
        double sgn = pi == 0 ? -1 : 1, ph = pi == 0 ? 0 : Math.PI;
        double c = Math.Cos(walkCyc + ph);
        double phX = cxb + S.face * Math.Sin(walkCyc + ph) * ampCap;
        double hipX = cxb + sgn * hipP;
        // gk blends each foot from standing hip width (gk=0) to full walking stride (gk=1).
        double strideX = hipX + (phX - hipX) * gk;
        // A foot lifts only in the half-cycle where cos is positive, so the other half keeps it on
        // the floor before any jump is added.
        double lift = Math.Max(0, c) * Math.Min(Ht * 0.062, freeL * 0.5) * gk + jumpH;
        legs[pi].x = strideX;
        legs[pi].y0 = bodyCy + bodyH * 0.62;
        legs[pi].y1 = floorY - lift;
        double L = 0.012 + gk * 0.04 * Math.Max(0, c) + 0.018 * pose.crouch;
        legs[pi].kx = strideX + gdir * Math.Min(Ht * L, freeL * 0.45);
        legs[pi].ky = legs[pi].y0 + (legs[pi].y1 - legs[pi].y0) * 0.5;
        feet[pi].x = strideX;
        feet[pi].y = floorY - lift;
        feet[pi].sgn = sgn;
        feet[pi].rot = gk * -gdir * Math.Sin(walkCyc + ph) * 0.4;
      }
      // arms
      for (int ai = 0; ai < 2; ai++) {
        double sgn = ai == 0 ? -1 : 1, ph = ai == 0 ? Math.PI : 0;
        var a = arms[ai];
        double raise = pose.armRaise * (sgn == gdir ? 1.0 : 0.25);
        double atuck = pose.armTuck;
        double rpa = rtgi;
        double freePanel = Math.Max(Ht * 0.040, floorY - (rpa * 2.4 + (bodyCy - bodyH * 0.1)));
        double perp = Math.Min(Math.Min(bodyH * (1.05 + 0.35 * T_.armLen), Ht * 0.105), freePanel)
                    * (1 - atuck * 0.3);
        double sxA = cxb + sgn * bodyW * 0.88 * wsc;
        double syB = bodyCy - bodyH * 0.10;
        double hipH = Math.Max(bodyW * 0.88 * wsc + Ht * 0.008, hipP + rpm * 0.45);
        double reach = hipH * (1 - atuck * 0.62);
        // The hand blends from a resting side position to a raised position in front of the
        // shoulder by the raise amount.
        double hx = (cxb + sgn * reach) * (1 - raise) + (sxA + sgn * perp * 0.55) * raise;
        double hy = syB + perp * (1 - raise * 1.85) + atuck * Ht * 0.02;
        double fw = -gdir;
        bool fwd = sgn == gdir;
        double estx = cxb + fw * (fwd ? bodyW * 0.5 : -bodyW * 0.16) * wsc;
        double esty = bodyCy - bodyH * 0.14;
        double swGate = fwd ? 1.0 : 0.62;
        double swing = Math.Sin(walkCyc + ph) * 0.55 * swGate * (1 - raise);
        double swingLen = perp * 0.86;
        double endx = estx + S.face * Math.Sin(swing) * swingLen;
        double endy = esty + Math.Cos(swing) * swingLen;
        // gk blends the shoulder and hand from the standing layout to the walking swing, so a
        // partial gait mixes the two.
        a.sx = sxA + (estx - sxA) * gk;
        a.sy = syB + (esty - syB) * gk;
        a.hx = hx + (endx - hx) * gk;
        a.hy = hy + (endy - hy) * gk;
        double vx = a.hx - a.sx, vy = a.hy - a.sy, vl = Hypot(vx, vy); if (vl == 0) vl = 1;
        double nxp = -vy / vl, nyp = vx / vl;
        // The elbow bend direction follows the swing while walking (gk above 0.5) and points
        // outward and down when standing.
        double wantX = gk > 0.5 ? -S.face * Math.Cos(swing) : sgn * 0.5;
        double wantY = gk > 0.5 ? Math.Abs(Math.Sin(swing)) * 0.4 + 0.2 : 0.4;
        if (nxp * wantX + nyp * wantY < 0) { nxp = -nxp; nyp = -nyp; }
        double bow = vl * (0.10 + 0.05 * Math.Sin(S.t * 1.25 * tempo + ai * 2.6) * (1 - gk))
                   * (1 - raise * 0.6);
        a.ex = a.sx + vx * 0.5 + nxp * bow;
        a.ey = a.sy + vy * 0.5 + nyp * bow;
      }
      // walking: the far leg and foot shift back
      dFarIdx = S.face >= 0 ? 0 : 1;
      if (gk > 0.02) {
        legs[dFarIdx].x -= S.face * Ht * 0.02 * gk;
        legs[dFarIdx].kx -= S.face * Ht * 0.02 * gk;
        feet[dFarIdx].x -= S.face * Ht * 0.02 * gk;
      }
      // Legacy first-pass values that were not recomputed, such as the ears, are returned
      // alongside the second-pass layout.
      return new Rig {
        grip = grip,
        blink = blink,
        gaitK = dGaitK, farIdx = dFarIdx, bellyShift = dBellyShift, fluff = dFluff,
        strideL = dStrideL, awv = dAwv, lgw = dLgw,
        stanceHalf = dStanceHalf, pawHalf = dPawHalf, pawH = dPawH, awvB = dLimbW, breath = breath,
        cxb = cxb, headX = headX, tilt = tilt, rH = rH, bodyW = bodyW, bodyH = bodyH,
        headCy = headCy, bodyCy = bodyCy, hop = jumpH, pose = pose, faceShift = faceShift,
        legs = legs, feet = feet, arms = arms, ears = ears,
        f = f, side = side, wsc = wsc, youth = youth, elder = elder, Ht = Ht, floorY = floorY,
      };
    }
    /// <summary>
    /// Half-sine pulse that is zero outside (c0, c0+w) and peaks at 1 midway. With bf=0.95, c0=0.9
    /// and w=0.1, xx is 0.5 and the result is 1.
    /// </summary>
    private static double Bp(double bf, double c0, double w) {
      double xx = (bf - c0) / w;
      return (xx > 0 && xx < 1) ? Math.Sin(xx * Math.PI) : 0;
    }
  }
}
