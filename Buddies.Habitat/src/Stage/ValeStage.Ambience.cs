/*
 * Builds the ground-level scenery meshes and animates some of them: a grid that follows the
 * terrain, a see-fog field frame, motes and swarm points, a drizzle volume with wind drift and a
 * mist tint, and either a seeded or an environment-defined circuit network. Placements come from
 * H01 of _seed plus a tag and an index. Points are stored as four vertices at one position, and
 * each vertex carries corner signs, a size and a motion vector for the ValePoints material. The
 * Build methods create the pieces and materials. UpdateWeather, ApplyWeatherLook and UpdateCircuit
 * then change material values, the mist global and the pulse vertices.
 */
using System;
using System.Collections.Generic;
using Buddies.Habitat.Kit;
using UnityEngine;
using UnityEngine.Rendering;
using static Buddies.Habitat.Kit.ValeMath;
using ThreeCol = Buddies.Evolution.View.Stage.ThreeCol;
using ThreeJs = Buddies.Evolution.View.Stage.ThreeJs;

namespace Buddies.Habitat.Stage;

/// <summary>
/// The ground-drawn world: the grid, the see-fog field frame, the ambient motes + swarm, the weather
/// (rain, wind, mist) and the circuit traces, in Unity's coordinates via ToUnity.
/// </summary>
public sealed partial class ValeStage
{
    // ----- surfaces -----
    void BuildDeckDefault()
    {
        // ground grid, additive
        var b = new ValeMeshBuilder("vale-grid", false);
        // hw reaches 2 units past each side of the field, while czf and czb inset the front by 2
        // and the back by 3.
        double hw = _W.W / 2 + 2, czf = _W.Cz - _W.D / 2 + 2, czb = _W.Cz + _W.D / 2 - 3;
        // Lines run along z every 3 units in x. Each is cut into DECK_LIGHT_RAIL_H-long pieces
        // whose ends each sample Ty, so the line bends with the terrain, and the 0.02 lift keeps
        // it just above the ground.
        for (double x = -hw; x <= hw; x += 3) for (double z = czf; z < czb; z += DECK_LIGHT_RAIL_H) Seg(b, x, Ty(x, z) + 0.02, z, x, Ty(x, z + DECK_LIGHT_RAIL_H) + 0.02, z + DECK_LIGHT_RAIL_H);
        // Same again for lines along x, every 3 units in z.
        for (double z = czf; z <= czb; z += 3) for (double x = -hw; x < hw; x += DECK_LIGHT_RAIL_H) Seg(b, x, Ty(x, z) + 0.02, z, x + DECK_LIGHT_RAIL_H, Ty(x + DECK_LIGHT_RAIL_H, z) + 0.02, z);
        _mGrid = ValeMats.Make("ValeLine", "vale-grid", 2700, ValeBlend.Add, true, false, CullMode.Off, _owned); _mGrid.SetVector(ValeIds.Color, ThreeCol.Int(0x6fd0ff));
        AddPiece("vale-grid", b, MeshTopology.Lines, 0, _mGrid);

        // see-fog field frame, additive, held back
        var fb = new ValeMeshBuilder("vale-field-frame", false);
        double hwf = _W.W / 2, czfn = _W.Cz - _W.D / 2 + 2, czbn = _W.Cz + _W.D / 2 - 2, wy = 22;
        // The corners are listed in order round the rectangle, so c[i] to c[(i+1)%4] walks each
        // side once and closes the loop.
        double[][] c = { new[] { -hwf, czfn }, new[] { hwf, czfn }, new[] { hwf, czbn }, new[] { -hwf, czbn } };
        for (int i = 0; i < 4; i++) Seg(fb, c[i][0], 0.05, c[i][1], c[i][0], wy, c[i][1]);  // posts
        // Rails sit at the ground, at about one third and two thirds of the 22-unit post height,
        // and at the top.
        double[] tiers = { 0.05, wy * 0.34, wy * 0.67, wy };
        for (int t = 0; t < tiers.Length; t++) for (int i = 0; i < 4; i++) { var p = c[i]; var n = c[(i + 1) % 4]; Seg(fb, p[0], tiers[t], p[1], n[0], tiers[t], n[1]); }  // rails
        _mWall = ValeMats.Make("ValeLine", "vale-field-frame", 2730, ValeBlend.Add, false, false, CullMode.Off, _owned);
        _mWall.SetVector(ValeIds.Color, ThreeCol.Int(0xa8ecff));
        // The frame starts at SEE_HOLD_OUT opacity rather than full.
        _mWall.SetFloat(ValeIds.Opacity, SEE_HOLD_OUT);
        AddPiece("vale-field-frame", fb, MeshTopology.Lines, 0, _mWall);
    }

    // ----- points (motes, swarm): world points drawn as screen quads with a size control -----
    static void AddPoint(ValeMeshBuilder b, Vector3 u, Color c, float size, int sizeMode, Vector4 motion, float index)
    {
        // q is the index of the first of the four new vertices, which Quad needs in order to build
        // its triangles.
        int q = b.Count;
        // All four vertices share position u. Only the -1/1 corner signs in .xy differ, with size
        // in .z and sizeMode in .w, so any spread into a quad comes from the point material.
        b.V(u, Vector3.up, c, new Vector4(-1, -1, size, sizeMode), motion, new Vector4(index, 0, 0, 0));
        b.V(u, Vector3.up, c, new Vector4(1, -1, size, sizeMode), motion, new Vector4(index, 0, 0, 0));
        b.V(u, Vector3.up, c, new Vector4(1, 1, size, sizeMode), motion, new Vector4(index, 0, 0, 0));
        b.V(u, Vector3.up, c, new Vector4(-1, 1, size, sizeMode), motion, new Vector4(index, 0, 0, 0));
        b.Quad(q);
    }
    /// <summary>
    /// Size modes go in .w of the corner vector, and motion modes go in .x of the motion vector.
    /// Cloud also passes the unnamed modes 2 and 3.
    /// </summary>
    const int SIZE_CONST = 0, SIZE_WORLD = 2;   // .w
    const int MOT_DRIFT = 1, MOT_RAIN = 4, MOT_TWINKLE = 5, MOT_ARC = 7;            // .x

    static ValeMeshBuilder PointsB(string name) => new ValeMeshBuilder(name, false, true, 3);
    static Color Lc(Vector4 v, float a = 1f) => new Color(v.x, v.y, v.z, a);

    void BuildMotes()
    {
        var b = PointsB("vale-motes");
        for (int i = 0; i < 340; i++)
        {
            // x spans the width less 3 on each side, y rises up to 11 above SEAM_W, and z starts 4
            // inside the back edge and runs forward over D-10.
            double x = (H01(_seed + ":m" + I(i)) - 0.5) * (_W.W - 6), y0 = SEAM_W + H01(_seed + ":my" + I(i)) * 11, z0 = _W.Cz + _W.D / 2 - 4 - H01(_seed + ":mz" + I(i)) * (_W.D - 10);
            // The motion vector is zero, so motes carry no motion mode.
            AddPoint(b, ToUnity(x, y0, z0), Color.white, 0.07f, SIZE_CONST, Vector4.zero, i);
        }
        _mMotes = ValeMats.Make("ValePoints", "vale-motes", 2720, ValeBlend.Normal, true, true, CullMode.Off, _owned);
        _mMotes.SetVector(ValeIds.Color, ThreeCol.Int(0xcfe6ff));
        AddPiece("vale-motes", b, MeshTopology.Triangles, 1, _mMotes);
    }

    void BuildSwarm()
    {
        var b = PointsB("vale-swarm");
        // Soft points are used only when parity is off and softPoints is on. They enlarge the
        // clouds 2 to 2.6 times, switch to Screen blending and set Shape to 1.
        bool soft = !Fx.parity && Fx.softPoints;
        Cloud(b, 14, "ins", 0.3f, 0xffe6a0, MOT_DRIFT, soft ? 2.4f : 1f);
        Cloud(b, 10, "bug", 0.5f, 0x7fe8ff, 2, soft ? 2.6f : 1f);
        Cloud(b, 16, "spo", 0.15f, 0xbfe0b0, 3, soft ? 2f : 1f);
        if (!Fx.parity && Fx.fireflies > 0) AddFireflies(b);
        _mSwarm = ValeMats.Make("ValePoints", "vale-swarm", 2721, soft ? ValeBlend.Screen : ValeBlend.Add, true, false, CullMode.Off, _owned);
        _mSwarm.SetFloat(ValeIds.Opacity, 0.9f);
        _mSwarm.SetFloat(ValeIds.Shape, soft ? 1f : 0f);
        AddPiece("vale-swarm", b, MeshTopology.Triangles, 8f, _mSwarm);
    }

    void Cloud(ValeMeshBuilder b, int n, string tag, float size, int col, int mode, float sizeK)
    {
        Color c = Lc(ThreeCol.Int(col));
        for (int i = 0; i < n; i++)
        {
            string k = _seed + tag;
            // Points fill the width less 6 on each side, start 6 inside the back edge and run
            // forward over D-12, and rise from DECK_LIGHT_RAIL_H by up to 5.5.
            double x = (H01(k + "x" + I(i)) - 0.5) * (_W.W - 12), z = _W.Cz + _W.D / 2 - 6 - H01(k + "z" + I(i)) * (_W.D - 12), y = DECK_LIGHT_RAIL_H + H01(k + "y" + I(i)) * 5.5;
            // sp lies in 0.3 to 1.3, ph in 0 to about 2π, and aA runs from SEAM_W up by GRASS_G.
            // These fill the motion vector after the mode.
            float sp = (float)(0.3 + H01(k + "s" + I(i))), ph = (float)(H01(k + "p" + I(i)) * 6.28), aA = (float)(SEAM_W + H01(k + "a" + I(i)) * GRASS_G);
            AddPoint(b, ToUnity(x, y, z), c, size * sizeK, SIZE_CONST, new Vector4(mode, sp, ph, aA), i);
        }
    }

    // ----- weather: a drizzle volume over the floor + wind/mist -----
    void BuildDrizzle()
    {
        var b = PointsB("vale-drizzle");
        for (int i = 0; i < 90; i++)
        {
            // Drops cover nearly the whole floor at heights from 0 to 22, and the speed sp lies in
            // 7 to 14.
            double x = (H01(_seed + "wx" + I(i)) - 0.5) * (_W.W - 4), z = _W.Cz + _W.D / 2 - 4 - H01(_seed + "wz" + I(i)) * (_W.D - 8), y = H01(_seed + "wy" + I(i)) * 22;
            float sp = (float)(7 + H01(_seed + "ws" + I(i)) * 7);
            AddPoint(b, ToUnity(x, y, z), Color.white, 0.22f, SIZE_CONST, new Vector4(MOT_RAIN, sp, 0, 0), i);
        }
        _mDrizzle = ValeMats.Make("ValePoints", "vale-drizzle", 2722, ValeBlend.Normal, true, true, CullMode.Off, _owned);
        _mDrizzle.SetVector(ValeIds.Color, ThreeCol.Int(0x9fe8ff));
        _mDrizzle.SetFloat(ValeIds.Opacity, 0.5f);
        // Drift .y holds the wrap span, which is the field width. UpdateWeather writes .x later.
        _mDrizzle.SetVector(ValeIds.Drift, new Vector4(0, (float)_W.W, 0, 0));
        // The bounds are set explicitly: centred at height 11 and 26 tall, they cover the whole 0
        // to 22 height range and are 4 wider and deeper than the field.
        _drizzleR = AddPiece("vale-drizzle", b, MeshTopology.Triangles, 0, _mDrizzle, bounds: new Bounds(ToUnity(0, 11, _W.Cz), new Vector3((float)_W.W + 4, 26, (float)_W.D + 4)));
        // The drizzle starts hidden, and UpdateWeather decides when it shows.
        if (_drizzleR != null) _drizzleR.enabled = false;
    }

    void UpdateWeather(float dt)
    {
        // SimDim grades the lights.
        if (SimDim != _dimApplied) ApplyLights();
        // Without a drizzle renderer there is nothing further to update.
        if (_drizzleR == null) return;
        bool on = SimWeather;
        // An environment Weather.Mode of "on" or "off" overrides SimWeather, and any other mode
        // leaves SimWeather in charge.
        if (_E != null && _E.Weather != null) { if (_E.Weather.Mode == "on") on = true; else if (_E.Weather.Mode == "off") on = false; }
        _drizzleR.enabled = on;
        if (!on) return;
        // A negative SimRain means unset and gives 0.5. Otherwise opacity is 0.5 × SimRain capped
        // at 1, so SimRain 0.6 gives 0.3 and SimRain 3 gives 1.
        float op = SimRain >= 0 ? 0.5f * Mathf.Min(2f, SimRain) : 0.5f;
        // The material is only touched when the opacity changes.
        if (op != _drizzleOp) { _drizzleOp = op; _mDrizzle.SetFloat(ValeIds.Opacity, op); }
        float wind = SimWind + (_E != null && _E.Weather != null ? (float)_E.Weather.Wind : 0f);
        // Sim wind and environment wind add together, and the drift advances 5 units per second
        // for each unit of wind.
        _drift += wind * dt * 5f;
        float span = Mathf.Max(1f, (float)_W.W);
        // The floor-based wrap also handles negative drift: with span 40 and drift -3, the result
        // is -3 - 40×(-1) = 37. Because span is at least 1, the division never hits zero.
        _drift = _drift - span * Mathf.Floor(_drift / span);                      // wrap [0, span)
        _mDrizzle.SetVector(ValeIds.Drift, new Vector4(_drift, span, 0, 0));
    }

    // ----- mist: ground fog exposed as the shader global _ValeMist (.rgb = colour, .a = strength);
    // reset to (0,0,0,0) when the mist goes off.
    static int IdMist => _idMist == int.MinValue ? _idMist = Shader.PropertyToID("_ValeMist") : _idMist;
    void ApplyWeatherLook()
    {
        // With mist off, the global is zeroed only on the on-to-off change tracked by _mistOn, so
        // repeated calls do nothing.
        if (SimMist <= 0f) { if (_mistOn) { _mistOn = false; Shader.SetGlobalVector(IdMist, Vector4.zero); } return; }
        _mistOn = true;
        // The colour is the horizon light moved halfway toward a pale blue-grey. It is scaled by
        // FR_MIX plus up to 0.65 more as _night drops toward 0, then passed through
        // ThreeCol.Display.
        Vector4 bright = ThreeCol.Display(ThreeCol.Scale(ThreeCol.Lerp(_lhoriz, new Vector4(0.78f, 0.84f, 0.9f, 1f), 0.5f), FR_MIX + 0.65 * (1 - _night)));
        // Strength is SimMist clamped to 0..1 times 0.55, so it is at most 0.55.
        bright.w = Mathf.Clamp01(SimMist) * 0.55f;
        Shader.SetGlobalVector(IdMist, bright);
    }

    void AddFireflies(ValeMeshBuilder b)
    {
        var a = ThreeCol.Int(0xd8ff9a);
        var w = ThreeCol.Int(0x9ffff0);
        // tg is null when there is no environment, and it is passed to InFoot as it is.
        TerrainEnv tg = _E?.Terrain;
        // There are at most four candidate spots per wanted firefly. Candidates that fail InFoot
        // are skipped, so fewer than Fx.fireflies may be placed.
        for (int i = 0, tries = 0; i < Fx.fireflies && tries < Fx.fireflies * 4; tries++)
        {
            string k = _seed + ":ff";
            // The hash keys use tries rather than i, so each rejected try draws a fresh spot.
            double x = (H01(k + "x" + I(tries)) - 0.5) * (_W.W - 10), z = _W.Cz + _W.D / 2 - 5 - H01(k + "z" + I(tries)) * (_W.D - 10);
            if (!InFoot(tg, _W, x, z, 3)) continue;
            // Height is 0.5 to 3.7 above the terrain at that spot.
            double y = Ty(x, z) + 0.5 + H01(k + "y" + I(tries)) * 3.2;
            float cm = (float)H01(k + "c" + I(tries));
            Color c = Lc(ThreeCol.Lerp(a, w, cm));
            float sp = (float)(DECK_LIGHT_RAIL_H + H01(k + "s" + I(tries)) * DECK_STEP_U), ph = (float)(H01(k + "p" + I(tries)) * 6.28);
            // Indices start at 1000, which keeps fireflies apart from the cloud indices 0..15.
            AddPoint(b, ToUnity(x, y, z), c, 0.9f, SIZE_CONST, new Vector4(MOT_TWINKLE, sp, ph, 1), 1000 + i);
            i++;
        }
    }

    // ----- circuit: right-angle traces with node points and the pulses that ride them -----
    void BuildCircuit()
    {
        string k = _seed;
        // These are the counts of start cells. For example, W 44 gives round(14/3) = 5 columns.
        // Neither count drops below 1.
        int cols = Math.Max(1, (int)ThreeJs.Round((_W.W / 2 - 8) / 3));
        int rows = Math.Max(1, (int)ThreeJs.Round((_W.D - 18) / 6));
        double zStart = _W.Cz + _W.D / 2 - 8, xLim = _W.W / 2 - 2, zMin = _W.Cz - _W.D / 2 + 2, zMax = _W.Cz + _W.D / 2 - 6;
        var tb = new ValeMeshBuilder("vale-circuit-traces", false);
        var nb = PointsB("vale-circuit-nodes");
        for (int p = 0; p < 26; p++)
        {
            // The start x is a multiple of 6 within about ±cols/2 cells, and the start z steps
            // back from zStart in 6-unit rows.
            var xs = new List<double> { ThreeJs.Round((H01(k + "cpx" + I(p)) - 0.5) * cols) * 6 };
            var zs = new List<double> { ThreeJs.Round(H01(k + "cpz" + I(p)) * rows) * -6 + zStart };
            int axis = H01(k + "cd" + I(p)) > 0.5 ? 0 : 1;   // 0 along x, 1 along z
            int segs = 3 + ThreeJs.Or0(H01(k + "cn" + I(p)) * 4);
            for (int s = 0; s < segs; s++)
            {
                // Step lengths are 6, 12, 18 or 24 when Or0 drops the fraction, and the axis flips
                // after every step, so the turns are right angles.
                double len = (1 + ThreeJs.Or0(H01(k + "cl" + I(p) + "_" + I(s)) * 3)) * 6;
                double dir = H01(k + "cs" + I(p) + "_" + I(s)) > 0.5 ? 1 : -1;
                double px = xs[xs.Count - 1], pz = zs[zs.Count - 1];
                double nx = Math.Max(-xLim, Math.Min(xLim, px + (axis == 0 ? dir * len : 0)));
                double nz = Math.Max(zMin, Math.Min(zMax, pz + (axis == 1 ? dir * len : 0)));
                // A step clamped to no movement adds no corner, which avoids zero-length legs. The
                // axis still flips.
                if (nx != px || nz != pz) { xs.Add(nx); zs.Add(nz); }
                axis = 1 - axis;
            }
            // dist[s] is the distance along the path to corner s, and total is the full length.
            var dist = new List<double> { 0 }; double total = 0;
            for (int s = 0; s < xs.Count - 1; s++)
            {
                Seg(tb, xs[s], Ty(xs[s], zs[s]) + 0.05, zs[s], xs[s + 1], Ty(xs[s + 1], zs[s + 1]) + 0.05, zs[s + 1]);
                total += Hypot(xs[s + 1] - xs[s], zs[s + 1] - zs[s]);
                dist.Add(total);
                // A node is placed at every corner except the last, which is added after the loop.
                AddPoint(nb, ToUnity(xs[s], Ty(xs[s], zs[s]) + 0.09, zs[s]), Color.white, 0.5f, SIZE_CONST, Vector4.zero, s);
            }
            int last = xs.Count - 1;
            AddPoint(nb, ToUnity(xs[last], Ty(xs[last], zs[last]) + 0.09, zs[last]), Color.white, 0.5f, SIZE_CONST, Vector4.zero, last);
            // Paths of length 1 or less get no _paths entry, although their traces and nodes are
            // still drawn. Sp gives 0.14 to 0.36 loops per time unit, and Ph is a 0..1 start
            // offset.
            if (total > 1) _paths.Add(new CircuitPath { X = xs.ToArray(), Z = zs.ToArray(), Cum = dist.ToArray(), Total = total, Sp = 0.14 + H01(k + "cv" + I(p)) * 0.22, Ph = H01(k + "cph" + I(p)) });
        }
        bool soft = !Fx.parity;
        _mTraces = ValeMats.Make("ValeLine", "vale-circuit-traces", 2701, soft ? ValeBlend.Screen : ValeBlend.ScreenStrong, true, false, CullMode.Off, _owned); _mTraces.SetVector(ValeIds.Color, ThreeCol.Int(0x54e6ff)); _mTraces.SetFloat(ValeIds.Opacity, 0.5f);
        AddPiece("vale-circuit-traces", tb, MeshTopology.Lines, 0, _mTraces);
        _mNodes = ValeMats.Make("ValePoints", "vale-circuit-nodes", 2702, soft ? ValeBlend.Screen : ValeBlend.ScreenStrong, true, false, CullMode.Off, _owned); _mNodes.SetVector(ValeIds.Color, ThreeCol.Int(0x9ff0ff)); _mNodes.SetFloat(ValeIds.Opacity, 0.8f); _mNodes.SetFloat(ValeIds.Shape, soft && Fx.softPoints ? 3f : 0f);
        AddPiece("vale-circuit-nodes", nb, MeshTopology.Triangles, 1, _mNodes);
        // There is one pulse per kept path, so pulse i rides _paths[i]. BuildPulses runs before
        // _circuitPath is set to 1, so it sees the earlier value when choosing MOT_ARC.
        BuildPulses(_paths.Count, 1.5f, SIZE_CONST, 0xdcfbff, 0.95f, true);
        _circuitPath = 1;
    }

    // an environment-defined (env.circuit) network: the given paths, or rolled right-angle ones inside the
    // foot, with node points and hops riding them
    void BuildCircuitEnv()
    {
        CircuitEnv cfg = _E.Circuit;
        string k = _seed + ":cir";
        Vector4 col = ThreeCol.Hex(string.IsNullOrEmpty(cfg.Color) ? "#53e6b8" : cfg.Color);
        TerrainEnv tg = _E.Terrain;
        var paths = new List<List<double[]>>();
        if (cfg.Paths != null && cfg.Paths.Count > 0)
            foreach (var path in cfg.Paths)
            {
                var corners = new List<double[]>();
                // Only corners with at least two numbers count, and only the first two (x, z) are
                // used. Paths left with fewer than two corners are dropped.
                if (path != null) foreach (var c in path) if (c != null && c.Length >= 2) corners.Add(new double[] { c[0], c[1] });
                if (corners.Count > 1) paths.Add(corners);
            }
        else
        {
            double hw = _W.W / 2 - 3, hd = _W.D / 2 - 3, czc = _W.Cz;
            // A density of 0 counts as 1. For example, 0.5 gives 9 paths, while 0.2 gives 4, which
            // is raised to the minimum of 6.
            int n = Math.Max(6, (int)ThreeJs.Round(18 * (cfg.Density == 0 ? 1 : cfg.Density)));
            for (int i = 0; i < n; i++)
            {
                double rx = -hw + H01(k + "x" + I(i)) * hw * 2, rz = czc - hd + H01(k + "z" + I(i)) * hd * 2;
                // A start outside the foot is pulled halfway toward x 0 and the centre depth. It
                // is not checked again.
                if (!InFoot(tg, _W, rx, rz, 2)) { rx *= 0.5; rz = czc + (rz - czc) * 0.5; }
                var corners = new List<double[]> { new double[] { rx, rz } };
                double x = rx, z = rz, segs = 2 + ThreeJs.Or0(H01(k + "n" + I(i)) * 3);
                for (int s = 0; s < segs; s++)
                {
                    bool alongX = s % 2 == 0;
                    // Steps alternate between x and z, are 3 to 12 long, and have a hashed sign.
                    double len = (3 + H01(k + "l" + I(i) + I(s)) * 9) * (H01(k + "d" + I(i) + I(s)) < 0.5 ? -1 : 1);
                    if (alongX) x += len; else z += len;
                    // A step that leaves the foot is undone, so the next step, on the other axis,
                    // starts from the last kept corner.
                    if (InFoot(tg, _W, x, z, 2)) corners.Add(new double[] { x, z });
                    else { x -= alongX ? len : 0; z -= alongX ? 0 : len; }
                }
                if (corners.Count > 1) paths.Add(corners);
            }
        }
        var tb = new ValeMeshBuilder("vale-circuit-traces", false);
        var nb = PointsB("vale-circuit-nodes");
        int nd = 0;
        foreach (var cs in paths)
        {
            for (int s = 0; s < cs.Count - 1; s++) Seg(tb, cs[s][0], Ty(cs[s][0], cs[s][1]) + 0.05, cs[s][1], cs[s + 1][0], Ty(cs[s + 1][0], cs[s + 1][1]) + 0.05, cs[s + 1][1]);
            // Nodes here are world-sized at 0.18, or 1.7 times that with soft points. nd numbers
            // them across all paths.
            foreach (var c in cs) AddPoint(nb, ToUnity(c[0], Ty(c[0], c[1]) + 0.05, c[1]), Color.white, 0.18f * (!Fx.parity && Fx.softPoints ? 1.7f : 1f), SIZE_WORLD, Vector4.zero, nd++);
            var dist = new List<double> { 0 }; double total = 0;
            var xs = new double[cs.Count]; var zs = new double[cs.Count];
            for (int s = 0; s < cs.Count; s++) { xs[s] = cs[s][0]; zs[s] = cs[s][1]; if (s > 0) { total += Hypot(xs[s] - xs[s - 1], zs[s] - zs[s - 1]); dist.Add(total); } }
            // Every path is kept, even one of zero length. Sp and Ph stay unset because mode 2 in
            // UpdateCircuit uses the environment speed instead.
            _paths.Add(new CircuitPath { X = xs, Z = zs, Cum = dist.ToArray(), Total = total });
        }
        bool soft = !Fx.parity;
        _mTraces = ValeMats.Make("ValeLine", "vale-circuit-traces", 2701, soft ? ValeBlend.SoftAdd : ValeBlend.Add, false, true, CullMode.Off, _owned); _mTraces.SetVector(ValeIds.Color, col); _mTraces.SetFloat(ValeIds.Opacity, 0.45f);
        AddPiece("vale-circuit-traces", tb, MeshTopology.Lines, 0, _mTraces);
        _mNodes = ValeMats.Make("ValePoints", "vale-circuit-nodes", 2702, soft ? ValeBlend.Screen : ValeBlend.ScreenStrong, false, false, CullMode.Off, _owned); _mNodes.SetVector(ValeIds.Color, col); _mNodes.SetFloat(ValeIds.Opacity, 0.8f); _mNodes.SetFloat(ValeIds.Shape, soft && Fx.softPoints ? 3f : 2f);
        AddPiece("vale-circuit-nodes", nb, MeshTopology.Triangles, 1, _mNodes);
        // This is set before BuildPulses so that the pulses get MOT_ARC.
        _circuitPath = 2;
        BuildPulses(paths.Count, 0.26f, SIZE_WORLD, 0, 0.95f, false);   // the hops
        // The pulses were built with colour 0, and the network colour replaces it here.
        if (_mPulses != null) _mPulses.SetVector(ValeIds.Color, col);
    }

    // the pulses: one point per path whose quad is moved onto its trace on the CPU each frame (UpdateCircuit);
    // _pulseV holds the 4 vertices per pulse.
    void BuildPulses(int n, float size, int sizeMode, int colHex, float opacity, bool fog)
    {
        // With no paths there is no pulse mesh. UpdateCircuit only writes vertices when _pulseMesh
        // and _pulseV exist.
        if (n <= 0) return;
        bool soft = !Fx.parity;
        var b = PointsB("vale-circuit-pulses");
        // Pulses start at the origin, and UpdateCircuit moves them.
        for (int i = 0; i < n; i++) AddPoint(b, Vector3.zero, Color.white, size * (soft && Fx.softPoints ? 1.6f : 1f), sizeMode, new Vector4(_circuitPath == 2 || sizeMode == SIZE_WORLD ? MOT_ARC : 0, 0, 0, 0), i);
        _mPulses = ValeMats.Make("ValePoints", "vale-circuit-pulses", 2704, soft ? ValeBlend.Screen : ValeBlend.ScreenStrong, fog, false, CullMode.Off, _owned);
        _mPulses.SetVector(ValeIds.Color, ThreeCol.Int(colHex));
        _mPulses.SetFloat(ValeIds.Opacity, opacity);
        _mPulses.SetFloat(ValeIds.Shape, soft && Fx.softPoints ? 3f : sizeMode == SIZE_WORLD ? 2f : 0f);
        // This is a dynamic piece with fixed bounds covering the field plus 8 and a height of 12,
        // because UpdateCircuit writes vertices without recalculating bounds.
        var r = AddPiece("vale-circuit-pulses", b, MeshTopology.Triangles, 0, _mPulses, dynamic: true, bounds: new Bounds(ToUnity(0, 2, _W.Cz), new Vector3((float)_W.W + 8, 12, (float)_W.D + 8)));
        if (r == null) return;
        // The shared mesh is kept so its vertices can be rewritten in place.
        _pulseMesh = r.GetComponent<MeshFilter>().sharedMesh; _pulseMesh.MarkDynamic();
        // There are four entries per pulse, matching the four vertices from AddPoint.
        _pulseV = new Vector3[n * 4];
    }

    static double Hypot(double a, double b) => Math.Sqrt(a * a + b * b);

    void UpdateCircuit(float time)
    {
        if (_circuitPath == 0) return;
        double t = time;
        if (_pulseMesh != null && _pulseV != null)
        {
            // The loop is bounded by both the path count and the vertex buffer, so a mismatch
            // between them cannot overrun _pulseV.
            for (int i = 0; i < _paths.Count && i * 4 + 3 < _pulseV.Length; i++)
            {
                var path = _paths[i];
                double ax, az, py;
                if (_circuitPath == 1)
                {
                    // In mode 1, dd is the distance travelled within the current loop, shifted by
                    // Ph.
                    double dd = ((t * path.Sp + path.Ph) % 1) * path.Total;
                    // This finds the leg whose end lies at or past dd, capped at the last leg. For
                    // example, with Cum {0, 6, 18} and dd 10, s becomes 1, span is 12 and k = 4/12
                    // ≈ 0.33, a third of the way along the second leg.
                    int s = 0; while (s < path.Cum.Length - 2 && path.Cum[s + 1] < dd) s++;
                    double span = path.Cum[s + 1] - path.Cum[s], k = (dd - path.Cum[s]) / (span != 0 ? span : 1);
                    ax = path.X[s] + (path.X[s + 1] - path.X[s]) * k; az = path.Z[s] + (path.Z[s + 1] - path.Z[s]) * k; py = Ty(ax, az) + 0.13;
                }
                else
                {
                    // In mode 2, the hop moves at the environment speed × 4, and each path is
                    // offset by 3.1 units so hops are not in step. Math.Max keeps a zero-length
                    // path from taking a remainder by zero.
                    double speed = _E.Circuit.Speed, dd = (t * speed * 4 + i * 3.1) % Math.Max(0.001, path.Total);
                    ax = path.X[0]; az = path.Z[0];
                    // The loop walks the legs, subtracting each length until dd falls within one.
                    // If none holds it, the hop stays at the first corner.
                    for (int s = 0; s < path.X.Length - 1; s++)
                    {
                        double segLen = Hypot(path.X[s + 1] - path.X[s], path.Z[s + 1] - path.Z[s]);
                        if (dd <= segLen) { double k = dd / (segLen != 0 ? segLen : 1); ax = path.X[s] + (path.X[s + 1] - path.X[s]) * k; az = path.Z[s] + (path.Z[s + 1] - path.Z[s]) * k; break; }
                        dd -= segLen;
                    }
                    py = Ty(ax, az) + 0.08;
                }
                Vector3 u = ToUnity(ax, py, az);
                // All four quad vertices get the same point, as in AddPoint.
                _pulseV[i * 4] = u; _pulseV[i * 4 + 1] = u; _pulseV[i * 4 + 2] = u; _pulseV[i * 4 + 3] = u;
            }
            // Bounds are not recalculated, so the fixed ones from BuildPulses stay in use.
            _pulseMesh.SetVertices(_pulseV, 0, _pulseV.Length, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
        }
        if (_circuitPath == 1)
        {
            // Mode 1 pulses the traces (0.34..0.60), the nodes (0.5..0.9) and the grid (0.1..0.2)
            // with sine waves.
            float pulse = 0.5f + 0.5f * Mathf.Sin(time * 1.6f);
            if (_mTraces != null) _mTraces.SetFloat(ValeIds.Opacity, 0.34f + 0.26f * pulse);
            if (_mNodes != null) _mNodes.SetFloat(ValeIds.Opacity, 0.5f + 0.4f * (0.5f + 0.5f * Mathf.Sin(time * 2.4f)));
            if (_mGrid != null) _mGrid.SetFloat(ValeIds.Opacity, 0.1f + 0.1f * pulse);
        }
        else
        {
            if (_mNodes != null) _mNodes.SetFloat(ValeIds.Opacity, 0.5f + 0.35f * (0.5f + 0.5f * Mathf.Sin(time * 2f)));
            // Mode 2 scales the grid around _gridBase by 0.8 to 1.2 and leaves the trace opacity
            // as it was built.
            if (_mGrid != null) _mGrid.SetFloat(ValeIds.Opacity, _gridBase * (0.8f + 0.4f * (0.5f + 0.5f * Mathf.Sin(time * 1.6f))));
        }
    }
}
