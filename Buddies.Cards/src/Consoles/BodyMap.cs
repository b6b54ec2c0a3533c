/*
 * Draws a live body schematic onto a Canvas2D and turns taps on it into text for a side card. Draw
 * runs once per frame with the Sim and the brain report. It paints the bloodstream ring of
 * chemical motes, the spine with one node per lobe, the reserve tank, two organ discs, enzyme
 * gates, the immune hexagon, the bottom gauges and the flow signals, and records a circular tap
 * region for each system. Tap tests a point against the regions from the most recent Draw, so Draw
 * must have run first; it sets Sel, which Key prefers over the button choice in Sys. Read and
 * Legend build text from the same readings, reusing one StringBuilder and one KeyCell array owned
 * by the instance.
 */
namespace Buddies.Cards.Consoles;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Core.Organism;
using Evolution.Organism;
using UI;
using UnityEngine;

/// <summary>
/// Carries per-instance animation state (last frame time, spine pulse phase) and scratch buffers
/// that Draw, Read and Legend reuse instead of allocating.
/// </summary>
public sealed class BodyMap
{
    /// <summary>A chemical carried round the bloodstream, with its chem[] index and hue.</summary>
    public struct Channel
    {
        public readonly string K; public readonly string Name;
        /// <summary>chem[] index of the level this channel carries.</summary>
        public readonly int I;
        /// <summary>
        /// Hue in degrees, passed to Canvas2D.Hsla when this channel's motes are drawn.
        /// </summary>
        public readonly int Hue;
        public Channel(string k, int i, string name, int hue) { K=k; I=i; Name=name; Hue=hue; }
    }

    /// <summary>
    /// Logical drawing size; every position in Draw, and every hit region Tap tests, is in this
    /// space.
    /// </summary>
    public const float W = 560f;
    public const float H = 430f;

    public const string TITLE = "SYSTEMS · the whole body, live";
    public const string KSUB = "Every system buddy has, on one schematic, moving in real time. The spine is its nervous system, lit by whatever its brain is doing this instant. The ring is its bloodstream, and the motes travelling round it are its actual chemicals — sugar, oxygen, the hormones — each one a real reading. The tank on the left is the sugar RESERVE, the shield on the right is its immune capacity, and the two organs pulse at the rate their enzymes are currently being run at. Tap any node to read it.";

    /// <summary>
    /// Quadratic steps per side in BodyPath: the left side yields 1+16 points and the right side
    /// 17, 34 in all, which is exactly the length of _poly, so raising this needs _poly grown too.
    /// </summary>
    private const int QN = 16;

    /// <summary>Every chemical drawn as motes round the bloodstream.</summary>
    public static readonly Channel[] CHANNELS =
    {
        new("glu", 1,  "glucose",     38), new("atp", 2,  "ATP",         145), new("o2", 5,  "oxygen",    190),
        new("co2", 6,  "CO2",         205), new("rew", 3,  "reward",      150), new("pun", 4,  "punish",      2),
        new("tox", 7,  "toxin",       280), new("heal",8,  "heal",        168), new("age",0,  "ageing",     220),
        new("hun", 16, "hunger",       28), new("fat",17,  "fatigue",    255), new("pain",18, "pain",       352),
        new("fear",19, "fear",         18), new("lon",20,  "loneliness", 300), new("bor",21, "boredom",     48),
        new("cur", 22, "curiosity",    60), new("adr", 9,  "adrenalin",    8), new("cort",10, "cortisol",    12),
        new("ser", 11, "serotonin",   175), new("dop",12,  "dopamine",   130), new("oxy", 13, "oxytocin",   320),
        new("nov", 14, "novelty",     195), new("dev",15,  "development",265)
    };

    /// <summary>System keys, in button order.</summary>
    public static readonly string[] BM_SYS = { "all", "nerve", "blood", "imm", "meta" };
    /// <summary>Button captions, in the same order as BM_SYS.</summary>
    public static readonly string[] BM_BTN = { "ALL SYSTEMS", "NERVOUS", "CIRCULATORY", "IMMUNE", "METABOLIC" };
    /// <summary>Text of the side panel, by system name.</summary>
    public static readonly Dictionary<string,string[]> BM_INFO = new()
    {
        { "all",  new[]{ "ALL SYSTEMS", "Every system at once. The spine is the nervous system, the ring is the bloodstream, the tank is the sugar reserve, the shield is immunity, and the two discs are the organs that can actually fail." } },
        { "nerve", new[]{ "NERVOUS SYSTEM", "One node per region of buddy’s brain, lit by how hard that region is working this instant, with a packet running down the cord as decisions are made. This is the same brain the hologram draws, seen from the body’s side." } },
        { "blood", new[]{ "CIRCULATORY", "Buddy’s bloodstream. Every mote is a real chemical reading — sugar, oxygen, the waste gas, and every hormone — and the ring visibly thickens as they rise. Nothing here is decorative: remove a chemical and its motes go with it." } },
        { "imm",  new[]{ "IMMUNE SYSTEM", "The shield is immune CAPACITY — what buddy has left to fight with, which youth and calm build and stress and age take away. The pale dots in orbit are antibodies it carries; red dots inside are what is in it right now." } },
        { "meta", new[]{ "METABOLIC", "The tank is the sugar RESERVE, put by while eating well and drawn back down when not. The two discs are the brain and the metabolism, and they beat at the rate their enzymes are currently being run at. The gates below show which reactions are being held back and which pushed." } }
    };

    /// <summary>
    /// Card key: a tapped region wins over the button choice, e.g. Sys "meta" with Sel "imm" gives
    /// "imm", and with Sel "" it falls back to "meta".
    /// </summary>
    public string Key => string.IsNullOrEmpty(Sel) ? Sys : Sel;

    // last pass's tappable regions, in the same coordinate space as Tap
    private struct Hit { public string Sys; public float X, Y, R; }
    /// <summary>
    /// Four slots, one per region Draw registers (blood, nerve, meta, imm); AddHit ignores any call
    /// once they are full.
    /// </summary>
    private readonly Hit[] _hit = new Hit[4];
    /// <summary>
    /// Reset to zero at the start of each Draw, so Tap only sees the regions of the last pass.
    /// </summary>
    private int _nHit;

    /// <summary>
    /// Full opacity when all systems are shown or this one is picked, 0.16 otherwise; it reads Sys,
    /// not Sel, so a tapped region does not dim the others.
    /// </summary>
    private float BmDim(string sys) => Sys == "all" || Sys == sys ? 1f : 0.16f;
    private void AddHit(string sys, float x, float y, float r)
    {
        if (_nHit < _hit.Length) _hit[_nHit++] = new Hit { Sys=sys, X=x, Y=y, R=r };
    }
    /// <summary>The system picked with the buttons.</summary>
    public string Sys = "all";

    /// <summary>The system last tapped on the map; empty while nothing has been tapped, so Sys is used.</summary>
    public string Sel = "";
    /// <summary>
    /// Starts as NaN so the first Draw advances the spine pulse by zero rather than by the whole of
    /// T.
    /// </summary>
    private float _lastT = float.NaN;
    /// <summary>
    /// Phase of the spine packet in [0,1), carried from frame to frame.
    /// </summary>
    private float _pulse;
    /// <summary>
    /// Set from sim.Alive at the top of each Draw; TC reads it, so TC colours follow the most
    /// recent Draw.
    /// </summary>
    private bool _dead;

    private Color TC(Color col)
    {
        if (!_dead) return col;
        // Blends the colour toward WASH by WASH's alpha, keeping the original alpha, so text drawn
        // after death matches the wash laid over the map at the end of Draw: each channel becomes
        // col×(1−WASH.a) + WASH×WASH.a.
        float a = 1 - WASH.a;
        return new Color(col.r * a + WASH.r * WASH.a, col.g * a + WASH.g * WASH.a, col.b * a + WASH.b * WASH.a, col.a);
    }

    /// <summary>
    /// Gives 0 when the organ map is null, the id is missing or the value is NaN; Draw divides the
    /// result by 255 to get the arc fraction.
    /// </summary>
    private static float Organ(Sim sim, int id) =>
        sim.Organs is not null && sim.Organs.TryGetValue(id, out double v) && !double.IsNaN(v) ? (float)v : 0f;

    // The schematic.
    public void Draw(Canvas2D c, Sim sim, BrainActivityReport ba, float T, string tier = "high")
    {
        // With no canvas or sim nothing is drawn and the hit regions from the previous Draw stay
        // in place.
        if (c is null || sim is null) return;
        bool alive = sim.Alive;
        _dead = !alive;
        // Both reports are null when ba is null; each later use guards for that and falls back to
        // 0, or to 1 for the organ rate.
        HealthReport hp = ba?.M31;
        RateReport orates = ba?.M36;
        float[] chem = sim.Chem;

        const float cx = W / 2;
        _nHit = 0;
        // Reset alpha and blending before drawing, since earlier sections or frames may have left
        // them changed.
        c.Alpha = 1;
        c.SetBlend(Canvas2D.Blend.Over);

        // backing and faint grid
        c.RadialFillEllipse(W / 2, H * 0.42f, W * 1.2f, H, Canvas2D.Rgba(10, 31, 58, 1), Canvas2D.Rgba(12, 32, 56, 1));
        c.RadialFill(cx, H * 0.42f, W * 0.6f, Canvas2D.Rgba(28, 86, 140, 0.13f), Canvas2D.Rgba(10, 30, 54, 0));
        Color grid = Canvas2D.Rgba(120, 200, 255, 0.045f);
        // Eleven vertical and eight horizontal interior lines split the panel into 12 by 9 cells;
        // the borders are left out.
        for (int gx = 1; gx < 12; gx++) c.Line(W * gx / 12, 0, W * gx / 12, H, grid, 1);
        for (int gy = 1; gy < 9; gy++) c.Line(0, H * gy / 9, W, H * gy / 9, grid, 1);

        // skull + spinal cord through the brain regions
        float headY = H * 0.155f, baseY = H * 0.615f, bodyR = 64.4f;
        Color bone   = Canvas2D.Rgba(90, 180, 240, 0.055f);
        Color boneLn = Canvas2D.Rgba(130, 205, 255, 0.16f);
        c.FillEllipse(cx, headY, bodyR * 0.78f, bodyR * 0.72f, bone);
        ConsoleKit.Ring(c, cx, headY, bodyR * 0.78f, bodyR * 0.72f, 0, MathF.PI * 2, boneLn, 1.1f);
        // BodyPath fills _poly with the torso outline and returns its point count, used for both
        // the fill and the stroke.
        int nBody = BodyPath(cx, headY, baseY, bodyR);
        c.FillPoly(_poly, nBody, bone);
        ConsoleKit.StrokePolyMiter(c, _poly, nBody, boneLn, 1.1f);

        // bloodstream — channels as animated motes travelling a ring
        float dimBlood = BmDim("blood");
        float rb = W * 0.3f;
        float rbY = H * 0.235f;
        float bloodY = H * 0.42f;
        // Alpha set here dims the whole bloodstream section when another system is picked.
        c.Alpha = dimBlood;
        ConsoleKit.Ring(c, cx, bloodY, rb, rbY, 0, MathF.PI * 2, Canvas2D.Rgba(120, 200, 255, 0.20f), 1.4f);
        ConsoleKit.Ring(c, cx, bloodY, rb, rbY, 0, MathF.PI * 2, Canvas2D.Rgba(120, 200, 255, 0.07f), 6);
        // Mote budget shared by all channels: 44 on the low tier, 96 otherwise; once it runs out,
        // channels later in CHANNELS lose their motes first.
        int moteCap = tier == "low" ? 44 : 96;
        int mote = 0;
        c.SetBlend(Canvas2D.Blend.Lighter);
        for (int i = 0; i < CHANNELS.Length && mote < moteCap; i++)
        {
            // Level is the reading over 255; below 0.05 a channel gets no motes, otherwise 1 plus
            // the rounded level×5, e.g. a reading of 128 gives about 0.502 and 1+3 = 4 motes.
            float lvl = ConsoleKit.Ch(chem, CHANNELS[i].I) / 255f;
            if (lvl < 0.05f) continue;
            int n = 1 + (int)ConsoleKit.JsRound(lvl * 5);
            for (int m = 0; m < n && mote < moteCap; mote++, m++)
            {
                // Angle as a fraction of a turn: speed rises with level, each channel is offset by
                // 0.37 of a turn, and a channel's n motes sit 1/n apart, so four motes are a
                // quarter turn from each other.
                float ang = (T * (0.1f + lvl * 0.16f) + i * 0.37f + m * (1f / n)) % 1 * MathF.PI * 2;
                // A sine wobble of up to 2.4 units pushes each mote in and out of the ring radius.
                float wob = MathF.Sin(T * 1.3f + i * 2.1f + m) * 2.4f;
                float x = cx + MathF.Cos(ang) * (rb + wob);
                float y = bloodY + MathF.Sin(ang) * (rbY + wob);
                c.FillCircle(x, y, 1.3f + lvl * 2.6f,
                    Canvas2D.Hsla(CHANNELS[i].Hue, 92, 58 + lvl * 24, ConsoleKit.Q3(0.3f + lvl * 0.6f)));
            }
        }
        c.SetBlend(Canvas2D.Blend.Over);
        c.Alpha = 1;
        // The bloodstream tap target sits at the bottom of the ring, clear of the spine's target
        // circle.
        AddHit("blood", cx, bloodY + rbY, W * 0.1f);

        // nervous system — spinal cord; region nodes lit by lobe cell-firing; action packet
        float dimNerve = BmDim("nerve");
        var lobes = ba?.Lobes;
        int n2 = lobes?.Count ?? 0;
        // With one lobe, i / max(1, 0) is 0, so its node sits at the top of the spine and no
        // division by zero occurs.
        int cords = n2 > 0 ? n2 : 1;
        c.Alpha = dimNerve;
        float spineTop = headY + bodyR * 0.15f, spineBot = baseY - 8.6f;
        c.Line(cx, spineTop, cx, spineBot, Canvas2D.Rgba(150, 225, 255, 0.22f), 2);
        double sumFire = 0;
        for (int i = 0; i < n2; i++)
        {
            var lv = lobes![i];
            double sum = 0; double[] cellsArr = lv.Cells;
            if (cellsArr is not null) for (int z = 0; z < cellsArr.Length; z++) sum += cellsArr[z];
            // Firing is the sum of the lobe's cells over Size×90, clamped to 0..1; a lobe of size
            // 10 whose cells sum to 450 fires at 0.5, and size 0 counts as silent.
            float fire = lv.Size != 0 ? ConsoleKit.Clamp01((float)(sum / (lv.Size * 90.0))) : 0;
            sumFire += fire;
            float ny = spineTop + (spineBot - spineTop) * (i / (float)MathF.Max(1, cords - 1));
            // Even lobes branch left and odd lobes right, with branch length running from half to
            // 1.5 times 30.8 as firing rises.
            float side = i % 2 == 0 ? -1 : 1;
            float wx = 30.8f * (0.5f + fire);
            int hh = FireStream.HueOf(lv.Id, 190);
            c.Line(cx, ny, cx + side * wx, ny,
                Canvas2D.Hsla(hh, 85, 66, ConsoleKit.Q3(0.1f + fire * 0.55f)), 0.8f + fire * 1.8f);
            c.FillCircle(cx + side * wx, ny, 1.8f + fire * 4.2f,
                Canvas2D.Hsla(hh, 92, 52 + fire * 34, ConsoleKit.Q3(0.24f + fire * 0.74f)));
        }
        // Frame step for the packet, clamped to 0..0.25 so a long pause does not make it jump and
        // a clock going backwards does not move it.
        float pdt = float.IsNaN(_lastT) ? 0 : ConsoleKit.Clamp(T - _lastT, 0, 0.25f);
        // A dead buddy shows no packet, and its phase stays frozen.
        if (alive)
        {
            float pspd = 0.016f * (tier == "high" ? 12f : 6f);
            // Speed is 0.192 per time unit on the high tier and 0.096 otherwise, scaled by 0.6
            // plus the summed firing of all lobes, and the modulo wraps the packet back to the
            // top; e.g. high tier, sum 0.4 and a 0.1 step move it 0.0192 of the cord.
            _pulse = (_pulse + pdt * pspd * (0.6f + (float)sumFire)) % 1;
            float py = spineTop + (spineBot - spineTop) * _pulse;
            c.SetBlend(Canvas2D.Blend.Lighter);
            c.FillCircle(cx, py, 3.2f, Canvas2D.Hsla(48, 100, 78, 0.85f));
            c.SetBlend(Canvas2D.Blend.Over);
        }
        c.Alpha = 1;
        AddHit("nerve", cx, (spineTop + spineBot) / 2, W * 0.07f);
        // Updated only here, so the next frame's step is measured from this call.
        _lastT = T;

        // metabolic system — reserve tank (left) and organ enzyme discs on the spine;
        // the first disc is the brain, the second the metabolism.
        float dimMeta = BmDim("meta");
        c.Alpha = dimMeta;
        float tx = W * 0.085f, ty = H * 0.24f, tw = W * 0.085f, th = H * 0.34f;
        // Tank fill is the reserve over 255, clamped; a missing report shows an empty tank.
        float resFrac = ConsoleKit.Clamp01((float)(hp is null ? 0 : ConsoleKit.Nz(hp.Reserve)) / 255f);
        ConsoleKit.StrokeRRect(c, tx, ty, tw, th, 6, Canvas2D.Rgba(120, 200, 255, 0.30f), 1.2f);
        float fillH = th * resFrac;
        Color glucoseHi = Canvas2D.Hsla(38, 90, 64, 0.75f);
        Color glucoseLo = Canvas2D.Hsla(28, 90, 52, 0.45f);
        // The fill is inset 1.5 units top and bottom, so a fill shorter than 3 units is skipped
        // entirely.
        float fillY = ty + th - fillH + 1.5f;
        float fillHh = MathF.Max(0, fillH - 3);
        // Gradient ends are sampled at the inset's offsets within the full fill height, so the
        // visible strip shows the matching slice of the high-to-low colours.
        if (fillHh > 0)
            c.FillRoundRectV(tx + 1.5f, fillY, tw - 3, fillHh, 5,
                Color.Lerp(glucoseHi, glucoseLo, 1.5f / fillH), Color.Lerp(glucoseHi, glucoseLo, (1.5f + fillHh) / fillH));
        Color tick = Canvas2D.Rgba(255, 255, 255, 0.10f);
        // Three ticks mark the quarter levels.
        for (int k = 1; k < 4; k++) { float ly = ty + th * k / 4; c.Line(tx, ly, tx + tw, ly, tick, 1.2f); }

        double mob = hp is null ? 0 : ConsoleKit.Nz(hp.Mobilising);
        // The label turns warm while mobilising exceeds 0.01 and stays cool otherwise.
        Color tankLbl = Canvas2D.Hsla(mob > 0.01 ? 32 : 190, 85, 72, 0.85f);
        float fs = MathF.Max(8, ConsoleKit.JsRound(H * 0.024f));
        c.Text("RESERVE", tx + tw / 2, ty - 4, fs, TC(tankLbl), TextAnchor.LowerCenter);
        // Caption under the tank: "drawing" while mobilising, otherwise "storing" when fed,
        // otherwise "steady"; mobilising wins when both hold.
        if (mob > 0.01) ConsoleKit.GlyphText(c, "drawing", true, true, tx + tw / 2, ty + th + 4, fs, tankLbl, TC(tankLbl), true);
        else if (hp is not null && hp.Fed) ConsoleKit.GlyphText(c, "storing", true, false, tx + tw / 2, ty + th + 4, fs, tankLbl, TC(tankLbl), true);
        else c.Text("steady", tx + tw / 2, ty + th + 4, fs, TC(tankLbl), TextAnchor.UpperCenter);
        AddHit("meta", tx + tw / 2, ty + th / 2, 44.8f);

        // The organ rate multiplies the beat frequency; 0 or NaN falls back to 1 so the discs keep
        // the base rate.
        float organ = orates is not null && orates.Organ != 0 && !double.IsNaN(orates.Organ) ? (float)orates.Organ : 1f;
        for (int i = 0; i < 2; i++)
        {
            // The first disc sits on the skull and the second at mid height, both on the centre
            // line.
            float rx = cx, ry = i == 0 ? headY : H / 2;
            float frac = Organ(sim, i) / 255f;
            int hh = i == 0 ? 265 : 150;
            float beat = 0.5f + 0.5f * MathF.Sin(T * 2.2f * organ + i * 1.7f);
            // Beat runs 0..1 and the radius swells by up to 13% scaled by the organ level, so a
            // level of 0 gives a still disc; level 255 at peak beat gives 21.28×1.13 ≈ 24.05.
            float rad = 21.28f * (1 + beat * 0.13f * frac);
            ConsoleKit.Circle(c, rx, ry, rad * 1.5f, Canvas2D.Hsla(hh, 80, 66, 0.30f), 1);
            // The arc starts at the top and sweeps frac of a full turn, drawn over a faint full
            // circle.
            ConsoleKit.Ring(c, rx, ry, rad * 1.5f, rad * 1.5f, -MathF.PI / 2, -MathF.PI / 2 + MathF.PI * 2 * frac,
                Canvas2D.Hsla(hh, 90, 58 + beat * 18, 0.85f), 2.4f);
            c.FillCircle(rx, ry, rad, Canvas2D.Hsla(hh, 85, 60, ConsoleKit.Q3(0.2f + beat * 0.28f)));
        }
        // enzyme gates — one bar per live reaction, length = how hard it is being pushed
        var gates = orates?.Enz;
        float g0 = W * 0.36f, g1 = H * 0.7f, gw = 30.8f;
        // At most six gates are drawn; any further enzymes are left off.
        for (int k = 0; gates is not null && k < gates.Count && k < 6; k++)
        {
            // Maps the multiplier so that 1 is neutral, dividing the offset by 1.2 and clamping to
            // ±1: M 1.6 gives 0.5, M 0.4 gives −0.5, and NaN counts as neutral.
            float drive = ConsoleKit.Clamp((float)(((double.IsNaN(gates[k].M) ? 1 : gates[k].M) - 1) / (1.25 - 0.05)), -1, 1);
            float gx = g0 + k * (gw + 4);
            float gh = 23.65f;
            ConsoleKit.StrokeRRect(c, gx, g1, gw, gh, 3, Canvas2D.Rgba(120, 200, 255, 0.22f), 1f);
            float mid = g1 + gh / 2;
            Color fill = drive >= 0 ? Canvas2D.Hsla(150, 85, 58, 0.75f) : Canvas2D.Hsla(210, 20, 62, 0.55f);
            float fillHalf = MathF.Abs(drive) * (gh / 2 - 2);
            // Bars rise from the midline for positive drive and hang below it for negative, at
            // most gh/2−2 units; a 1-unit sliver still shows at zero.
            c.FillRect(gx + 2, drive >= 0 ? mid - fillHalf : mid, gw - 4, MathF.Max(1, fillHalf), fill);
            c.Line(gx, mid, gx + gw, mid, Canvas2D.Rgba(255, 255, 255, 0.16f), 1);
        }
        c.Alpha = 1;

        // immune system — shield; capacity ring; antibody orbit; antigen (red)
        float dimImm = BmDim("imm");
        c.Alpha = dimImm;
        float ix = W * 0.875f, iy = H * 0.4f, shR = W * 0.075f;
        // Capacity and load are both taken over 255 and clamped, so a missing report reads as 0.
        float cap = ConsoleKit.Clamp01((float)(hp is null ? 0 : ConsoleKit.Nz(hp.Capacity)) / 255f);
        float load = ConsoleKit.Clamp01((float)(hp is null ? 0 : ConsoleKit.Nz(hp.Load)) / 255f);
        for (int k = 0; k < 6; k++)
        {
            float a = -MathF.PI / 2 + k * MathF.PI * 2 / 6;
            // The first vertex is at angle −π/2, and the other five follow at sixth-turn steps.
            _hex[k] = new Vector2(ix + MathF.Cos(a) * shR, iy + MathF.Sin(a) * shR);
        }
        c.FillPoly(_hex, 6, Canvas2D.Hsla(190, 80, 55, ConsoleKit.Q3(0.08f + cap * 0.3f)));
        ConsoleKit.StrokePolyMiter(c, _hex, 6, Canvas2D.Hsla(190, 85, 68, ConsoleKit.Q3(0.30f + cap * 0.5f)), 1.6f);
        // A red outline is laid over the blue one only when load exceeds 0.01, thickening with
        // load.
        if (load > 0.01f)
            ConsoleKit.StrokePolyMiter(c, _hex, 6, Canvas2D.Hsla(2, 90, 64, ConsoleKit.Q3(0.30f + load * 0.6f)), 1 + load * 2.4f);

        var titres = hp?.Titre;
        c.SetBlend(Canvas2D.Blend.Lighter);
        for (int k = 0; titres is not null && k < titres.Count; k++)
        {
            float ab = ConsoleKit.Clamp01((float)(ConsoleKit.Nz(titres[k].Ab) / 255.0));
            if (ab > 0.02f)
            {
                float aa = (T * (0.12f + ab * 0.2f) + k * 0.8f) % 1 * MathF.PI * 2;
                // Antibody orbits speed up with titre, and their radii cycle through 1.55, 1.77
                // and 1.99 times shR by index mod 3; the orbit is squashed to 0.9 vertically.
                float ar = shR * (1.55f + k % 3 * 0.22f);
                c.FillCircle(ix + MathF.Cos(aa) * ar, iy + MathF.Sin(aa) * ar * 0.9f, 1.2f + ab * 2.4f,
                    Canvas2D.Hsla(170, 90, 70, ConsoleKit.Q3(0.3f + ab * 0.6f)));
            }
            float ag = ConsoleKit.Clamp01((float)(ConsoleKit.Nz(titres[k].Ag) / 255.0));
            if (ag > 0.02f)
            {
                // Antigens circle inside at 0.55 shR, the other way round; C# % keeps the sign, so
                // a negative phase gives a negative angle that still lands on the circle.
                float ga = (-T * 0.3f + k * 1.3f) % 1 * MathF.PI * 2;
                float gr = shR * 0.55f;
                c.FillCircle(ix + MathF.Cos(ga) * gr, iy + MathF.Sin(ga) * gr, 1.4f + ag * 3,
                    Canvas2D.Hsla(2, 95, 66, ConsoleKit.Q3(0.4f + ag * 0.55f)));
            }
        }
        c.SetBlend(Canvas2D.Blend.Over);
        c.Alpha = 1;
        // The immune tap target covers the shield and its antibody orbits.
        AddHit("imm", ix, iy, W * 0.1f);

        // legend gauges along the bottom
        float gaugeW = 84, gX0 = 50.4f, gGap = 19.6f;
        Color labLo = TC(Canvas2D.Rgba(160, 200, 240, 0.55f));
        Color labHi = TC(Canvas2D.Rgba(210, 235, 255, 0.75f));
        Color gaugeBg = Canvas2D.Rgba(255, 255, 255, 0.08f);
        for (int k = 0; k < 4; k++)
        {
            // GAUGE_CHEM, GAUGE_LAB and GAUGE_HUE are parallel arrays indexed by k.
            float v = ConsoleKit.Ch(chem, GAUGE_CHEM[k]);
            float frac = ConsoleKit.Clamp01(v / 255f);
            float gdx = gX0 + k * (gaugeW + gGap), gdy = H * 0.855f;
            c.Text(GAUGE_LAB[k], gdx, gdy - 4, MathF.Max(8, ConsoleKit.JsRound(H * 0.022f)), labLo,
                   TextAnchor.LowerLeft);
            c.FillRoundRect(gdx, gdy, gaugeW, 6, 3, gaugeBg);
            // The bar keeps a 2-unit minimum width so an empty gauge still shows.
            c.FillRoundRect(gdx, gdy, MathF.Max(2, gaugeW * frac), 6, 3, Canvas2D.Hsla(GAUGE_HUE[k], 88, 62, 0.9f));
            c.Text(ConsoleKit.Num(v), gdx + gaugeW + 4, gdy + 7, MathF.Max(8, ConsoleKit.JsRound(H * 0.022f)),
                   labHi, TextAnchor.LowerLeft);
        }

        // ---- chemicals flowing between the systems ----
        float spLo = ConsoleKit.Ch(chem, 1) / 255, spEn = ConsoleKit.Ch(chem, 5) / 255, spCo2 = ConsoleKit.Ch(chem, 2) / 255;
        float spMg = ConsoleKit.Clamp01(ConsoleKit.Ch(chem, 19) / 255f);
        c.SetBlend(Canvas2D.Blend.Lighter);
        // The third argument staggers each signal's phase, so the five flows don't move in step.
        Signal(c, T, 0, cx, spineTop, cx, spineBot, 190, 0.4f + spMg * 0.6f, 4);          // spinal impulse
        Signal(c, T, 1, cx, H / 2, cx, bloodY, 150, 0.35f + spCo2 * 0.55f, 3);            // metabolism into the bloodstream
        Signal(c, T, 2, cx, bloodY, tx + tw / 2, ty + th / 2, 40, 0.3f + spLo * 0.7f, 3); // bloodstream to the reserve
        Signal(c, T, 3, cx, bloodY, ix, iy, 265, 0.3f + spEn * 0.6f, 3);                  // bloodstream to the shield
        Signal(c, T, 4, cx, bloodY, cx, spineTop, 200, 0.3f + spCo2 * 0.55f, 3);          // bloodstream to the spine
        c.SetBlend(Canvas2D.Blend.Over);

        // ---- brackets frame the whole figure, like a medical scan ----
        float bm = MathF.Max(5, ConsoleKit.JsRound(W * 0.012f)), cl = MathF.Max(9, ConsoleKit.JsRound(W * 0.026f));
        // After death the brackets turn red and WASH covers everything drawn, including text
        // already tinted by TC.
        c.Brackets(bm, cl, alive ? Canvas2D.Hsla(190, 85, 66, 0.32f) : Canvas2D.Hsla(0, 60, 60, 0.32f), 1.2f);
        if (!alive) c.FillRect(0, 0, W, H, WASH);
    }

    /// <summary>Writes the body outline into the scratch poly and returns its point count.</summary>
    private int BodyPath(float cx, float headY, float baseY, float bodyR)
    {
        // The midpoint height serves as the control height for both sides, each a quadratic Bézier
        // between shoulder and base.
        float a = (headY + baseY) / 2;
        float b = cx - bodyR, cc = headY + bodyR * 0.55f, d = cx - bodyR * 1.35f, e = cx - bodyR * 0.72f;
        int idx = 0;
        // The left side runs from the shoulder (b, cc) through control (d, a) to (e, baseY); its
        // loop starts at k = 1 because the start point is written here.
        _poly[idx++] = new Vector2(b, cc);
        for (int k = 1; k <= QN; k++)
        {
            float t = k / (float)QN, u = 1 - t;
            _poly[idx++] = new Vector2(u * u * b + 2 * u * t * d + t * t * e,
                                        u * u * cc + 2 * u * t * a + t * t * baseY);
        }
        float g = cx + bodyR * 0.72f, h2 = cx + bodyR * 1.35f, i2 = cx + bodyR;
        // The right side climbs from (g, baseY) through (h2, a) to the shoulder (i2, cc), ends
        // included, and the fill closes across the shoulders.
        for (int k = 0; k <= QN; k++)
        {
            float t = k / (float)QN, u = 1 - t;
            _poly[idx++] = new Vector2(u * u * g + 2 * u * t * h2 + t * t * i2,
                                        u * u * baseY + 2 * u * t * a + t * t * cc);
        }
        return idx;
    }

    // A chemical flowing along a path as additive travellers of staggered phase, wider and
    // brighter at the leading end — one visual statement so buddy's chemicals read as "connected".
    private static void Signal(Canvas2D c, float T, int e3, float ax, float ay, float bx, float by,
        int hue3, float inten0, int cnt)
    {
        float a = ConsoleKit.Clamp01(inten0);
        float dx = bx - ax, dy = by - ay;
        // A zero-length path divides by 1 instead, giving a zero direction, so each trail
        // collapses to a point.
        float dd = MathF.Sqrt(dx*dx+dy*dy); if (dd == 0) dd = 1;
        float ux = dx/dd, uy = dy/dd;
        Color hot = Canvas2D.Hsla(hue3, 92, 68, ConsoleKit.Q2(0.24f+a*0.55f));
        Color trail = Canvas2D.Hsla(hue3, 92, 66, 0);
        Color tip = Canvas2D.Hsla(hue3, 95, 75, ConsoleKit.Q2(0.5f+a*0.5f));
        for (int i = 0; i < cnt; i++)
        {
            // Travellers are 1/cnt of the path apart, offset by 0.13 per signal index; speed rises
            // with intensity.
            float phase = (T*(0.18f+a*0.35f)+i/(float)cnt+e3*0.13f)%1;
            float x = ax+dx*phase, y = ay+dy*phase;
            // Size peaks at mid-path through sin(phase·π), from 0.55 of the base at the ends to
            // the full base in the middle.
            float dim = (1.1f+a*3.2f)*(0.55f+0.45f*MathF.Sin(phase*MathF.PI));
            // Trail length grows with intensity, from 1.5 units at a = 0 to 16×1.5 = 24 at a = 1.
            float tlen = (3+a*13f)*(0.5f+a);
            c.GradientLine(x-ux*tlen, y-uy*tlen, x, y, trail, hot, MathF.Max(1, dim*1.05f));
            c.FillCircle(x, y, dim, tip);
        }
    }

    /// <summary>Picks the system shown by the buttons and clears any tapped selection.</summary>
    public void SetSystem(string sys)
    {
        // Unknown keys are ignored, leaving both Sys and Sel untouched.
        if (Array.IndexOf(BM_SYS, sys) < 0) return;
        Sys = sys;
        Sel = "";
    }

    /// <summary>Applies one tap in panel-local coordinates; noting which region it landed on.</summary>
    public void Tap(float x, float y)
    {
        // Picks the nearest region centre whose radius contains the point; outside every region,
        // hit stays empty.
        string hit = ""; float best = 1e9f;
        for (int i = 0; i < _nHit; i++)
        {
            Hit h = _hit[i];
            float d = MathF.Sqrt((x-h.X)*(x-h.X)+(y-h.Y)*(y-h.Y));
            if (d < h.R && d < best) { best = d; hit = h.Sys; }
        }
        // Tapping the selected region again clears it, and a miss also clears any selection.
        Sel = hit == Sel ? "" : hit;
    }

    /// <summary>Card title, a plain sentence, and the numbers it is citing right now.</summary>
    public void Read(Sim? sim, BrainActivityReport? ba, out string title, out string body, out string live)
    {
        string k = Key;
        // A key missing from BM_INFO falls back to the "all" text.
        if (!BM_INFO.TryGetValue(k, out string[]? info)) info = BM_INFO["all"];
        HealthReport hp = ba?.M31;
        RateReport orates = ba?.M36;
        float[] chem = sim?.Chem;
        // A shared builder; ToString copies the text out, so clearing it on the next Read leaves
        // earlier results intact.
        StringBuilder sb = _sb; sb.Clear();
        // The "all" card collects both the metabolic and the immune lines.
        if (k == "meta" || k == "all")
        {
            double mob = hp is null ? 0 : ConsoleKit.Nz(hp.Mobilising);
            // With reserve 120, fed and not mobilising, and organ 1, this reads "reserve 120/255
            // and building · metabolism running at 1.00×. ".
            sb.Append("reserve ").Append(ConsoleKit.RoundStr(hp is null ? 0 : ConsoleKit.Nz(hp.Reserve))).Append("/255")
              .Append(mob > 0.01 ? " and falling" : hp is not null && hp.Fed ? " and building" : " and steady")
              .Append(" · metabolism running at ").Append(JsNum.ToFixed(orates is null ? 1 : orates.Organ, 2)).Append("×. ");
        }
        if (k == "imm" || k == "all")
        {
            double load = hp is null ? 0 : ConsoleKit.Nz(hp.Load);
            int known = hp?.Known ?? 0;
            // "Illness" is pluralised unless exactly one is remembered.
            sb.Append("immune capacity ").Append(ConsoleKit.RoundStr(hp is null ? 0 : ConsoleKit.Nz(hp.Capacity))).Append("/255, ")
              .Append(load > 0.02 ? "fighting something — load " + JsNum.ToFixed(load, 2) : "nothing in it right now")
              .Append(" · ").Append(ConsoleKit.IntStr(known)).Append(" illness").Append(known == 1 ? "" : "es").Append(" remembered. ");
        }
        // The nerve line is written only when a brain report exists.
        if (k == "nerve" && ba is not null)
            sb.Append(ConsoleKit.IntStr(ba.NeuronCount)).Append(" cells, settling on “").Append(ba.ActionName).Append("”. ");
        if (k == "blood")
            sb.Append("glucose ").Append(ConsoleKit.Num(ConsoleKit.Ch(chem, 1)))
              .Append(" · energy ").Append(ConsoleKit.Num(ConsoleKit.Ch(chem, 2)))
              .Append(" · oxygen ").Append(ConsoleKit.Num(ConsoleKit.Ch(chem, 5))).Append(". ");
        // While the health report is missing or not open, the metabolic, immune and "all" cards
        // end with a note that these systems have not opened.
        if ((hp is null || !hp.Open))
        {
            if ((k == "meta" || k == "imm" || k == "all"))
                sb.Append("Its reserve and its immune system have not opened yet — a classic life opens them at "
                    + Math.Round(30d).ToString(CultureInfo.InvariantCulture) + "% of its life.");
        }
        title = info[0]; body = info[1]; live = sb.ToString();
    }

    /// <summary>
    /// Sized for the 34 points BodyPath writes.
    /// </summary>
    private readonly Vector2[] _poly = new Vector2[34];
    private readonly Vector2[] _hex = new Vector2[6];
    /// <summary>
    /// Legend returns this same array on every call, so callers see it overwritten by the next
    /// call.
    /// </summary>
    private readonly KeyCell[] _key = new KeyCell[5];
    private readonly StringBuilder _sb = new(320);

    private static readonly string[] GAUGE_LAB = { "GLU", "ATP", "O2", "CO2" };
    private static readonly int[] GAUGE_CHEM = { 1, 2, 5, 6 };
    private static readonly int[] GAUGE_HUE = { 38, 150, 190, 210 };
    /// <summary>Wash laid over the whole map once buddy has died.</summary>
    private static readonly Color WASH = Canvas2D.Rgba(8, 16, 26, 0.45f);

    /// <summary>One legend cell — label, value, hue.</summary>
    public struct KeyCell
    {
        public string Label, Value;
        public int Hue;
    }

    /// <summary>Five key cells from this frame's readings.</summary>
    public KeyCell[] Legend(Sim? sim, BrainActivityReport? ba)
    {
        HealthReport hp = ba?.M31;
        RateReport orates = ba?.M36;
        // a cell counts as firing when its level is above 40
        int firing = 0;
        float[]? neurons = sim?.Neurons;
        // Counts neurons above 40; a missing neuron array gives 0.
        if (neurons is not null) for (int i = 0; i < neurons.Length; i++) if (neurons[i] > 40) firing++;
        float[] chem = sim?.Chem;
        _key[0] = new KeyCell { Label = "nervous", Value = ConsoleKit.IntStr(firing) + " cells firing", Hue = 190 };
        _key[1] = new KeyCell { Label = "circulatory", Value = "glucose " + ConsoleKit.Num(ConsoleKit.Ch(chem, 1)), Hue = 38 };
        _key[2] = new KeyCell { Label = "metabolic", Value = "reserve " + ConsoleKit.RoundStr(hp is null ? 0 : ConsoleKit.Nz(hp.Reserve)), Hue = 150 };
        // Shows "fighting" above a load of 0.02, the same threshold Read uses.
        _key[3] = new KeyCell { Label = "immune", Value = (hp is not null && hp.Load > 0.02 ? "fighting" : "clear") + " · cap " + ConsoleKit.RoundStr(hp is null ? 0 : ConsoleKit.Nz(hp.Capacity)), Hue = 170 };
        _key[4] = new KeyCell { Label = "enzymes", Value = "organ " + JsNum.ToFixed(orates is null ? 1 : orates.Organ, 2) + "×", Hue = 265 };
        return _key;
    }
}
