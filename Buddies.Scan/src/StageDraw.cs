/*
 * Draws stage graphics onto a StageCanvas, builds the phase codex list, and runs the first
 * simulation steps after a background build. The drawing helpers wrap their work in Save/Restore,
 * so the transform, alpha and glow they set don't leak into later draws. For FirstExecution, call
 * CreateAsync once, then poll Ready and call Step until Complete.
 */
using System;
using UnityEngine;

namespace Buddies.Scan {
public static class StageDraw {
    // right-pointing arrow, rotated for dir
    static readonly Vector2[] _arrow = new Vector2[7];
    public static void Arrow(StageCanvas c, float cx, float cy, char dir, float size, Color col, bool glow) {
        // Angle in radians; any char other than U, D or L leaves the arrow pointing right.
        float a = dir=='U' ? -Mathf.PI/2 : dir=='D' ? Mathf.PI/2 : dir=='L' ? Mathf.PI : 0;
        // hx is where the head meets the shaft, at 0.05*size, and bw is the shaft half-width. For
        // size 20: tip at x=20, hx=1, head spans y ±17, shaft ±6.8, tail at x=-20.
        float sz = size; float hx = sz-sz*0.95f; float bw = sz*0.34f;
        c.Save(); c.Translate(cx, cy); c.Rotate(a);
        if (glow) c.Glow = 1.6f;
        // Refills the shared static buffer on each call instead of allocating a new one.
        _arrow[0]=new Vector2( sz, 0f); _arrow[1]=new Vector2(hx,-sz*0.85f); _arrow[2]=new Vector2(hx,-bw);
        _arrow[3]=new Vector2(-sz,-bw); _arrow[4]=new Vector2(-sz, bw); _arrow[5]=new Vector2(hx, bw); _arrow[6]=new Vector2(hx, sz*0.85f);
        c.FillPoly(_arrow, col);
        // Glow is cleared so the dark outline and the highlight are drawn without it.
        c.Glow = 0f;
        c.Polyline(_arrow, Hex.C("#06101c"), 2.5f, true);
        // A thin band just above the centre line, filled at 30% white as a sheen on the shaft.
        Vector2[] inner = { new Vector2(hx,-sz*0.2f), new Vector2(-sz+2,-sz*0.2f), new Vector2(-sz+2,-sz*0.05f), new Vector2(hx,-sz*0.05f) };
        c.FillPoly(inner, new Color(1,1,1,0.3f));
        c.Restore();
    }
    public static void GlowCircle(StageCanvas c, float x, float y, float r, Color col, float blur = 12f) {
        // Glow scales with blur, so the default of 12 gives 1.2.
        c.Save(); c.Glow = blur/10f; c.StrokeCircle(x, y, r, col, 2.5f); c.Restore();
    }
    // the big target: double ring, dashes, pulse, ticks, lifetime spin
    public static void FxTarget(StageCanvas c, float x, float y, float life, Color col, float t) {
        // The radius grows as life runs out: life 1.7 or more gives 12, life 0.7 gives 23, and
        // life 0 gives 30.7.
        float r = 12f + (1.7f - Mathf.Min(1.7f, life))*11f;
        // Full alpha while life is at least about 0.71; life 0.5 gives 0.7.
        float a = Mathf.Clamp01(life*1.4f);
        // This outer Save keeps the fade for every part below, and the final Restore pops it.
        c.Save(); c.Alpha *= a;
        c.Save(); c.Alpha *= 0.4f; c.GlowDisc(x, y, r+14, col, 2); c.Restore();
        c.Glow = 0.9f;
        c.DashedCircle(x, y, r+6, col, 2, 5, 5, t*34);
        float pr = r + 2 + Mathf.Sin(t*5)*3;
        c.StrokeCircle(x, y, pr, col, 2.5f);
        c.StrokeCircle(x, y, Mathf.Max(3, r-4), col, 2);
        // Three squares, 120° apart, orbit on the dashed ring.
        for (int k=0;k<3;k++){ float an = t*3 + k*Mathf.PI*2/3; c.FillRect(x+Mathf.Cos(an)*(r+6)-2, y+Mathf.Sin(an)*(r+6)-2, 4, 4, col); }
        c.Line(x, y-(r+9), x, y-(r+14), col, 2); c.Line(x, y+(r+9), x, y+(r+14), col, 2);
        c.Line(x-(r+9), y, x-(r+14), y, col, 2); c.Line(x+(r+9), y, x+(r+14), y, col, 2);
        // small rotating diamond (lifetime tell)
        c.Save(); c.Translate(x, y); c.Rotate(t*2.2f);
        c.FillRect(-3f,-3f,6,6, Color.white); c.FillRect(-1.5f,-1.5f,3,3, col);
        c.Restore(); c.Restore();
    }
    // progress dots across the top of the stage
    public static void Pips(StageCanvas c, int count, int need, float y) {
        for (int k=0;k<need;k++) {
            Color col = k<count ? Hex.C("#7cf0b0") : new Color(0.5882f,0.7059f,0.8627f,0.30f);
            // Centres the row on x=150 with a spacing of 22, so need=5 puts the pips at 106
            // through 194.
            c.Save(); if (k<count) c.Glow = 0.8f; c.FillCircle(150-(need-1)*11+k*22, y, 5, col); c.Restore();
        }
    }
}
// ── PhaseCodex — every implemented phase (PhaseCatalog.Factories keys), grouped by pool. ──
// Titles/instructions/parts straight off PhaseCatalog.All.
static class PhaseCodex
{
    /// <summary>
    /// POOL and NAME are parallel arrays, so index g pairs a pool key with its header title.
    /// </summary>
    static readonly string[] POOL = { "mic", "cam", "mot", "tch", "fus", "sig", "fin", "idle" };
    static readonly string[] NAME = { "MICROPHONE", "CAMERA", "MOTION", "TOUCH", "TWO SENSORS, BRAIDED", "SIGNAL", "FINALES", "BETWEEN PHASES" };

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Hook() => Cards.Codex.CodexLists.Register("phases", Rows);

    static System.Collections.Generic.List<Cards.Codex.CodexRow> Rows() {
        var rows = new System.Collections.Generic.List<Cards.Codex.CodexRow>(48);
        // Groups follow POOL order, and rows within a group follow the enumeration order of
        // PhaseCatalog.All.
        for (int g=0; g<POOL.Length; g++) {
            bool any = false;
            foreach (var kv in PhaseCatalog.All) {
                var f = kv.Value;
                if (f.Pool != POOL[g] || !PhaseCatalog.Factories.ContainsKey(kv.Key)) continue;
                // A header is added only for a pool with at least one phase that has a factory.
                if (!any) { rows.Add(new Cards.Codex.CodexRow{Header=true,Title=NAME[g]}); any=true; }
                rows.Add(new Cards.Codex.CodexRow{Title=f.Title,Text=f.Instr,Right=f.Part});
            }
        }
        return rows;
    }
}
// ── First execution: a founder is built on a background task, then stepped Target times by the caller.
public sealed class FirstExecution
{
    public const int Target = 10;
    public readonly string Seed;
    // Species=true builds a diploid founder (DiploidLife.NewFounder) instead of Sim.Create.
    public readonly bool Species;
    public Buddies.Evolution.Organism.Sim Life;
    public int Ticks;
    public string Error;
    /// <summary>
    /// Volatile so the polling thread sees the flag the background task writes after assigning Life
    /// or Error.
    /// </summary>
    volatile bool _ready;
    public bool Ready => _ready;
    public bool Complete => _ready && Ticks >= Target;
    public FirstExecution(string seed) : this(seed, Data.ArchiveSlot.IsSpecies) {}
    public FirstExecution(string seed, bool species) { Seed = seed; Species = species; }
    public void CreateAsync() => System.Threading.Tasks.Task.Run(() => {
        try { Life = Species ? Evolution.Organism.DiploidLife.NewFounder(Evolution.Organism.Rng.NormHex(Seed), true, true, true) : Evolution.Organism.Sim.Create(Seed); }
        catch (Exception e) { Error = e.GetType().Name + ": " + e.Message; }
        // Ready is also set on failure; then Life stays null, Step returns false and Complete
        // never becomes true.
        _ready = true;
    });
    public bool Step() {
        if (!_ready || Life == null || Ticks >= Target) return false;
        // Each call advances one tick and replaces Life with the Sim that is returned.
        Life = Evolution.Organism.Step.Run(Life, 1);
        Ticks++;
        return true;
    }
}
public sealed class Chip{public string Label;public string Accent;public int Phase;public bool Spent;}
public sealed class Pop{public string Text;public Color Col;public float T,Life;public int Kind;}
}
