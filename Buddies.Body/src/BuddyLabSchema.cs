/*
 * Declares every live-tunable control the studio shows, and reads or writes those controls by
 * dotted path through reflection. Build fills GROUPS once, at type initialization. Each Sellenor
 * is a titled group under a tab and holds Ctl entries, each with a path, a label, a slider range,
 * a value kind and a rebuild flag. A caller takes a group, gets its root object from a BuddyStage
 * with Root, then passes that root and a control's path to Get, Set, TryGet or TrySet. All four go
 * through Walk: the Try forms report failure with false, while Get and Set throw
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Buddies.Body {
  /// <summary>
  /// The one authority on live controls. Path-addressed so the studio can read/poke the tune,
  /// Anim, Fx and archetype shape trees. Paths resolve to fields only; reads and writes accept
  /// float, int and bool fields — no methods are reachable.
  /// </summary>
  public static class BuddyLabSchema {
    /// <summary>
    /// Records which field type a control expects, so a UI can pick a slider, a whole-number slider
    /// or a toggle; reads and writes still convert by the field's actual type.
    /// </summary>
    public enum CtlKind { Float, Int, Bool }
    /// <summary>
    /// One control: p is the dotted path resolved by Walk, l is the display label, and min/max
    /// bound the slider; rebuild marks controls whose change the caller treats as needing a mesh or
    /// material rebuild.
    /// </summary>
    public struct Ctl {
      public string p, l; public float min, max; public bool rebuild; public CtlKind kind;
      public Ctl(string p, string l, float a, float b, bool r = false) { this.p=p; this.l=l; min=a; max=b; rebuild=r; kind=CtlKind.Float; }
      /// <summary>
      /// Int bounds are stored as floats, so for example Ctl.I("coat.shells",...,8,24) keeps min 8f
      /// and max 24f.
      /// </summary>
      public static Ctl I(string p, string l, int a, int b, bool r = false) { return new Ctl(p, l, a, b, r){ kind=CtlKind.Int }; }
      /// <summary>
      /// Toggles get the fixed range 0..1, which matches how TryGet reports bools (1 or 0) and how
      /// TrySet reads them (at or above 0.5 means true).
      /// </summary>
      public static Ctl B(string p, string l, bool r = false) { return new Ctl(p, l, 0f, 1f, r){ kind=CtlKind.Bool }; }
    }
    /// <summary>
    /// A group of controls shown together under one tab; g is the title and c is the ordered
    /// control list.
    /// </summary>
    public struct Sellenor { public string g; public int root; public Ctl[] c; public string tab; }   // root: 0 Tune 1 Anim 2 Fx

    /// <summary>
    /// Tab names in display order; each group's tab string in Build uses one of these spellings.
    /// </summary>
    public static readonly string[] TABS = { "FORM","ANIM","FX","FUR","SHADER","SHAPES","ARCHETYPES","EXPRESSION","IDLE","MOTES","PRINT" };

    /// <summary>
    /// Groups are appended in the order they should be listed, and GROUPS keeps that order; paths
    /// are plain strings, so a misspelt one only shows up when TryGet or TrySet returns false for
    /// it.
    /// </summary>
    static Sellenor[] Build() {
      var g = new List<Sellenor>();
      // No root is given here, so it defaults to 0 and these paths resolve under the stage's Tune,
      // for example Tune.body.w.
      g.Add(new Sellenor{ g="Body & fur", tab="FORM", c=new[]{
        new Ctl("body.w","body wide",.5f,1.8f),new Ctl("body.h","body tall",.5f,1.8f),new Ctl("body.depth","body deep",.3f,1.2f),
        new Ctl("fur.lenK","fur length",.2f,2.5f,true),new Ctl("fur.skirt","fur skirt",0,1,true),new Ctl("fur.density","fur dense",.4f,2,true)}});
      g.Add(new Sellenor{ g="Head", tab="FORM", c=new[]{
        new Ctl("head.z","head fwd",-.4f,.7f),new Ctl("head.w","head wide",.5f,1.7f),new Ctl("head.h","head tall",.5f,1.5f),new Ctl("head.depth","head deep",.4f,1.3f)}});
      g.Add(new Sellenor{ g="Eyes", tab="FORM", c=new[]{
        new Ctl("eye.size","eye size",.2f,.85f),new Ctl("eye.spread","eye spread",.4f,1.9f),new Ctl("eye.y","eye height",-.4f,.4f),new Ctl("eye.z","eye depth",-.3f,.3f)}});
      g.Add(new Sellenor{ g="Mouth", tab="FORM", c=new[]{
        new Ctl("mouth.y","mouth up",-.3f,.3f),new Ctl("mouth.z","mouth depth",-.2f,.3f)}});
      g.Add(new Sellenor{ g="Arms", tab="FORM", c=new[]{
        new Ctl("arm.side","arm reach",.6f,2.6f),new Ctl("arm.shoulderX","shoulder x",.2f,1.6f),new Ctl("arm.len","arm length",.5f,2.2f),
        new Ctl("arm.y","shoulder up",-.6f,.6f),new Ctl("arm.z","arm fwd",-.6f,1.2f),new Ctl("arm.swing","walk swing",0,1.4f),
        new Ctl("arm.segW","arm thick",.5f,2.6f),new Ctl("arm.paw","hand size",.8f,4)}});
      // gait controls (live-tunable).
      g.Add(new Sellenor{ g="Walk (v48.1)", tab="FORM", c=new[]{
        Ctl.B("walk.v2","new walk",true),new Ctl("walk.plant","planted feet",0,1),new Ctl("walk.knee","knee bend",0,3),
        new Ctl("walk.roll","hip roll",0,3),new Ctl("walk.character","own gait",0,2),
        Ctl.B("walk.fall","new fall",true),new Ctl("walk.fallFeel","fall weight",0,2.5f),
        Ctl.B("walk.headFlop","loose head",true),new Ctl("walk.flop","head looseness",0,2),Ctl.B("walk.headLead","head leads turns",true)}});
      g.Add(new Sellenor{ g="Legs", tab="FORM", c=new[]{
        new Ctl("leg.len","leg length",.5f,2.2f),new Ctl("leg.outX","stance wide",0,1),
        new Ctl("leg.segW","leg thick",.5f,2.6f),new Ctl("leg.foot","foot size",.8f,4),
        new Ctl("leg.stride","walk stride",0,1.4f)}});
      g.Add(new Sellenor{ g="Ears & tail", tab="FORM", c=new[]{
        new Ctl("ear.scale","ear size",.4f,2.2f),new Ctl("ear.x","ear out",-.6f,.6f),
        new Ctl("ear.y","ear height",-.6f,.6f),new Ctl("ear.z","ear deep",0,1),
        new Ctl("tail.size","tail size",.4f,2.5f),new Ctl("tail.depth","tail back",0,2)}});
      g.Add(new Sellenor{ g="Heart", tab="FORM", c=new[]{new Ctl("heart.size","heart size",.3f,1.6f),new Ctl("heart.y","heart up",-.3f,.4f),new Ctl("heart.proud","heart proud",.8f,1.4f)}});
      // root=1 sends these paths to the Anim object, so "glance.period" must exist as
      // Anim.glance.period.
      g.Add(new Sellenor{ g="Look-around (glance)", tab="ANIM", root=1, c=new[]{
        new Ctl("glance.period","glance every",.6f,8),
        new Ctl("glance.ampX","look L / R",0,1),new Ctl("glance.ampY","look U / D",0,.8f),
        new Ctl("glance.saccade","dart speed",1,10),new Ctl("glance.strength","gaze amount",0,1)}});
      g.Add(new Sellenor{ g="Gaze response", tab="ANIM", root=1, c=new[]{new Ctl("gaze.ease","gaze ease",1,10)}});
      g.Add(new Sellenor{ g="Blink", tab="ANIM", root=1, c=new[]{
        new Ctl("blink.close","close time",.05f,.4f),new Ctl("blink.min","min gap",.5f,8),new Ctl("blink.rand","random add",0,8)}});
      // With root=2 and no dot in the paths, Walk skips its descent loop and looks each name up
      // directly as a field on Fx.
      g.Add(new Sellenor{ g="Effects (polish)", tab="FX", root=2, c=new[]{
        new Ctl("bloomThreshold","glow from",.3f,1),new Ctl("bloomIntensity","glow amount",0,2.5f),new Ctl("bloomRadius","glow size",.3f,3),
        new Ctl("shadowOpacity","shadow dark",0,1),new Ctl("shadowSize","shadow size",.3f,2.5f)}});
      // the coat. coat.* rebuild the mesh.
      g.Add(new Sellenor{ g="Shells", tab="FUR", c=new[]{
        Ctl.I("coat.shells","shell count",8,24,true),new Ctl("coat.core","strand fill",.3f,1,true),new Ctl("coat.taper","strand taper",0,1,true),
        new Ctl("coat.tipGain","tip colour",0,2.5f,true),new Ctl("coat.droopGain","droop",0,3,true)}});
      g.Add(new Sellenor{ g="Softness", tab="FUR", c=new[]{
        new Ctl("coat.alpha","opacity",.5f,4,true),new Ctl("coat.softEdge","soft edge",0,.9f,true),
        new Ctl("coat.outerFade","outer fade",0,1,true),new Ctl("coat.rimFade","rim fade",0,1,true)}});
      g.Add(new Sellenor{ g="Masks", tab="FUR", c=new[]{
        new Ctl("coat.faceMask","face bare",0,1,true),new Ctl("coat.faceLo","face from",0,1,true),new Ctl("coat.faceHi","face to",0,1,true),
        new Ctl("coat.floorDamp","belly flat",0,1,true),new Ctl("coat.floorLo","belly from",0,1,true),new Ctl("coat.floorHi","belly to",0,1,true),
        new Ctl("coat.skirtLo","skirt from",0,1,true),new Ctl("coat.skirtHi","skirt to",0,1,true)}});
      g.Add(new Sellenor{ g="Markings & surface", tab="FUR", c=new[]{
        new Ctl("coat.markScale","mark grid",1,10,true),new Ctl("coat.markSize","mark size",.02f,.25f,true),new Ctl("coat.markMix","mark strength",0,1,true),
        new Ctl("coat.stitchDark","stitch dark",0,1,true),new Ctl("coat.scanGlow","scan glow",0,.3f,true),new Ctl("coat.wireGlow","wire glow",0,2,true)}});
      g.Add(new Sellenor{ g="Fur light", tab="FUR", c=new[]{
        new Ctl("coat.lightBase","light base",0,1.5f,true),new Ctl("coat.lightGain","light shape",0,1.5f,true),new Ctl("coat.sceneLight","scene lights fur",0,1,true)}});
      // one-axis toon levels (0-255). Card light sliders are not rebuild-gated.
      g.Add(new Sellenor{ g="Toon ramp", tab="SHADER", c=new[]{
        new Ctl("shade.rampLo","shadow level",0,255,true),new Ctl("shade.rampMid","mid level",0,255,true),new Ctl("shade.rampHi","light level",0,255,true),
        new Ctl("shade.step1","shadow edge",.05f,.95f,true),new Ctl("shade.step2","light edge",.05f,.95f,true)}});
      g.Add(new Sellenor{ g="Glow", tab="SHADER", c=new[]{
        new Ctl("shade.emissive","self glow",0,4,true),
        new Ctl("shade.glowHorn","horn glow",0,4,true),new Ctl("shade.glowCrest","crest glow",0,4,true),
        new Ctl("shade.glowWing","wing glow",0,4,true),new Ctl("shade.glowAntenna","antenna glow",0,4,true)}});
      // These omit the rebuild argument and so default to false, unlike the rebuild-gated toon
      // ramp and glow groups before them.
      g.Add(new Sellenor{ g="Card lights", tab="SHADER", c=new[]{
        new Ctl("shade.keyDay","key (day)",0,3),new Ctl("shade.rimDay","rim (day)",0,3),new Ctl("shade.ambDay","ambient (day)",0,3),
        new Ctl("shade.keyNight","key (night)",0,3),new Ctl("shade.rimNight","rim (night)",0,3),new Ctl("shade.ambNight","ambient (night)",0,3)}});
      // A group can mix flags: heart hue is rebuild-gated while heart glow and eye shine are not.
      g.Add(new Sellenor{ g="Heart & eyes", tab="SHADER", c=new[]{
        new Ctl("shade.heartHue","heart hue",-180,180,true),new Ctl("shade.heartGlow","heart glow",0,2),new Ctl("shade.eyeShine","eye shine",0,2.5f)}});
      // ── SHAPES + EYES: geometry controls ──
      foreach (string[] sh in new[]{ new[]{"hornCurved","Curved horns"},new[]{"hornStraight","Straight horns"},new[]{"hornSpiral","Spiral horn"} }) { string pre="shapes."+sh[0]+".";
        g.Add(new Sellenor{ g=sh[1], tab="SHAPES", c=new[]{
          Ctl.I(pre+"count","count (0 = own)",0,2,true),new Ctl(pre+"len","length",.3f,3),new Ctl(pre+"width","width",.3f,3),
          new Ctl(pre+"curl","curl",-1,3),new Ctl(pre+"spread","spread",.3f,2),new Ctl(pre+"height","height",.5f,1.5f),new Ctl(pre+"lean","lean",-1,1)}}); }
      // Four ear groups share one control layout; only the middle path segment differs, for
      // example "shapes.earBunny.tilt".
      foreach (string[] sh in new[]{ new[]{"earPointy","Pointy ears"},new[]{"earWide","Wide ears"},new[]{"earBunny","Bunny ears"},new[]{"earRound","Round ears"} }) { string pre="shapes."+sh[0]+".";
        g.Add(new Sellenor{ g=sh[1], tab="SHAPES", c=new[]{
          new Ctl(pre+"w","width",.3f,2.5f),new Ctl(pre+"h","height",.3f,2.5f),new Ctl(pre+"tilt","tilt",-1,1),new Ctl(pre+"size","size",.3f,2.5f)}}); }
      g.Add(new Sellenor{ g="Eyes by count", tab="SHAPES", c=new[]{
        new Ctl("shapes.loneEye","one eye size",.5f,2),new Ctl("shapes.thirdEye","third eye size",.3f,2),
        new Ctl("shapes.spreadMin","spread min",.3f,2),new Ctl("shapes.spreadMax","spread max",.3f,2)}});
      // Pupil groups carry only width and height, again addressed as "shapes.<pupil>.w" and ".h".
      foreach (string[] sh in new[]{ new[]{"pupilRound","Round pupils"},new[]{"pupilSlit","Slit pupils"},new[]{"pupilWide","Wide pupils"} }) { string pre="shapes."+sh[0]+".";
        g.Add(new Sellenor{ g=sh[1], tab="SHAPES", c=new[]{ new Ctl(pre+"w","width",.3f,2.5f),new Ctl(pre+"h","height",.3f,2.5f) }}); }
      // ARCHETYPES: per-body multipliers for every archetype.
      foreach (string n in BuddyTune.Arches.NAMES) { string p = "arch."+n+".";
        g.Add(new Sellenor{ g=n, tab="ARCHETYPES", c=new[]{
          new Ctl(p+"bodyW","body wide",.4f,2.2f),new Ctl(p+"bodyH","body tall",.4f,2.2f),new Ctl(p+"headW","head wide",.4f,2.2f),new Ctl(p+"headH","head tall",.4f,2.2f),
          new Ctl(p+"fur","fur length",.4f,2.2f,true),new Ctl(p+"furDens","fur dense",.4f,2.2f,true),
          new Ctl(p+"ear","ear size",.4f,2.2f),new Ctl(p+"arm","arm length",.4f,2.2f),new Ctl(p+"leg","leg length",.4f,2.2f),
          new Ctl(p+"paw","hand size",.4f,2.2f),new Ctl(p+"foot","foot size",.4f,2.2f),new Ctl(p+"tail","tail size",.4f,2.2f)}}); }
      // EXPRESSION: overall verb strength, arena brows and the battle-mouth cry.
      g.Add(new Sellenor{ g="Expression", root=1, tab="EXPRESSION", c=new[]{
        new Ctl("expr.amount","all verbs",0,2.5f),new Ctl("expr.brow","brows (arena)",0,3),new Ctl("expr.mouth","battle cry",0,3)}});
      // Lives under Anim (root=1), with the on/off toggle first so it leads the group.
      g.Add(new Sellenor{ g="Face (v29.2)", root=1, tab="EXPRESSION", c=new[]{
        Ctl.B("face.on","new face on",true),new Ctl("face.amount","all feeling",0,2),new Ctl("face.mouth","mouth",0,2),
        new Ctl("face.eyes","eyes + lids",0,2),new Ctl("face.brows","brows",0,2.5f),new Ctl("face.blush","blush + puff",0,2),
        new Ctl("face.tears","tears",0,2),new Ctl("face.sweat","sweat",0,2),new Ctl("face.body","body acting",0,2),
        new Ctl("face.bigMouth","big mouths",0,1),new Ctl("face.touches","life touches",0,3)}});
      // IDLE: always-alive motion multipliers.
      g.Add(new Sellenor{ g="Always-alive motion", root=1, tab="IDLE", c=new[]{
        new Ctl("idle.sway","sway",0,4),new Ctl("idle.tilt","head tilt",0,4),new Ctl("idle.bob","head bob",0,4),
        new Ctl("idle.breath","breath",0,4),new Ctl("idle.saccade","eye tremor",0,4),new Ctl("idle.sleepMotion","asleep motion",0,3)}});
      // Also root=1, so the idle paths are looked up on Anim, not on Tune.
      g.Add(new Sellenor{ g="Ears & walk", root=1, tab="IDLE", c=new[]{
        new Ctl("idle.flick","ear flick",0,3),new Ctl("idle.flickEvery","flick period",.3f,4),new Ctl("idle.cadence","walk cadence",.4f,2)}});
      // idle motes and where they show.
      g.Add(new Sellenor{ g="Idle motes", root=2, tab="MOTES", c=new[]{
        Ctl.B("motes.on","motes on",true),Ctl.I("motes.count","count",4,40,true),
        new Ctl("motes.size","size",.2f,4),new Ctl("motes.rise","rise",0,4),new Ctl("motes.drift","drift",0,4),
        new Ctl("motes.life","life",.2f,4),new Ctl("motes.bright","bright",0,4),new Ctl("motes.spread","spread",.3f,3),
        Ctl.I("motes.colour","colour 0 acc 1 glow 2 body",0,2,true)}});
      // Visibility switches and the nearest-N count live on Fx (root=2); the count is an int
      // control and is rounded on write.
      g.Add(new Sellenor{ g="Where motes show", root=2, tab="MOTES", c=new[]{
        Ctl.B("motes.card","card + portrait",true),Ctl.B("motes.vale","vale residents",true),
        Ctl.B("motes.arena","arena fighters",true),Ctl.I("motes.valeNearest","vale: nearest N",0,8,true)}});
      // Freezes the list into the array stored once in GROUPS.
      return g.ToArray();
    }
    /// <summary>
    /// The array reference is readonly, but its elements and each group's control array can still
    /// be changed in place.
    /// </summary>
    public static readonly Sellenor[] GROUPS = Build();

    /// The root object a group's paths address: Tune, Anim or Fx of the stage.
    public static object Root(Sellenor g, BuddyStage st) => g.root == 0 ? (object)st.Tune : (g.root == 1 ? (object)st.Anim : (object)st.Fx);

    /// Resolve a dotted path to (owner object, FieldInfo) under a root. Names are public fields only —
    /// no methods reachable, no reflection invocation of anything but GetField/GetValue/SetValue.
    static bool Walk(object root, string path, out object owner, out FieldInfo field) {
      // Both outs are cleared first, so every early false return leaves owner and field null.
      owner = null; field = null;
      // A null root or an empty path cannot name a field, so both fail at once.
      if (root == null || string.IsNullOrEmpty(path)) return false;   // names are STRICT fields, never methods
      // "arch.X.bodyW" splits into three segments; a doubled or trailing dot yields an empty
      // segment, which matches no field and fails the lookup.
      var seg = path.Split('.');
      object o = root;
      // Every segment but the last names a container to step into; a single-segment path skips
      // this loop and stays on root.
      for (int i = 0; i < seg.Length - 1; i++) {
        // Type.GetField(string) matches public fields by exact, case-sensitive name only, so
        // properties and methods never resolve.
        var f = o.GetType().GetField(seg[i]); if (f == null) return false;
        o = f.GetValue(o); if (o == null) return false;   // null owner counts as "no control"
      }
      // The last segment is looked up on the final owner without any type check; TryGet and TrySet
      // decide whether its type is supported.
      field = o.GetType().GetField(seg[seg.Length - 1]);
      owner = o;
      // Success means only that the field exists; owner is the object the caller reads from or
      // writes to.
      return field != null;
    }
    public static float Get(object root, string path) {
      // Throws both when the path does not resolve and when it ends on a field that is not float,
      // int or bool.
      float v; if (!TryGet(root, path, out v)) throw new ArgumentException("no float control " + path);
      return v;
    }
    public static void Set(object root, string path, float v) {
      // Throws for the same two failures as Get, so callers that may pass stale or unsupported
      // paths should use TrySet.
      if (!TrySet(root, path, v)) throw new ArgumentException("no control " + path);
    }
    public static bool TryGet(object root, string path, out float v) {
      // On any failure v stays 0, which callers cannot tell apart from a real zero without
      // checking the return value.
      v = 0;
      object o; FieldInfo f;
      if (!Walk(root, path, out o, out f)) return false;
      var val = f.GetValue(o);
      // The value's runtime type picks the conversion: ints widen to float, bools become 1 or 0,
      // and any other type fails.
      if (val is float) { v = (float)val; return true; }
      if (val is int) { v = (int)val; return true; }
      if (val is bool) { v = ((bool)val) ? 1f : 0f; return true; }
      return false;
    }
    public static bool TrySet(object root, string path, float v) {
      object o; FieldInfo f;
      if (!Walk(root, path, out o, out f)) return false;
      // Floats are stored exactly as given; nothing here clamps them to the control's min and max.
      if (f.FieldType == typeof(float)) f.SetValue(o, v);
      else if (f.FieldType == typeof(int)) f.SetValue(o, (int)Math.Round(v));
      else if (f.FieldType == typeof(bool)) f.SetValue(o, v >= 0.5f);
      else return false;
      // Ints use Math.Round's default round-half-to-even, so 2.5 becomes 2 and 3.5 becomes 4;
      // bools become true at 0.5 or above.
      return true;
    }

    // the print poses (character portraits).
    public static readonly string[] POSES = { "idle", "walk", "wave", "sleep", "eat" };
  }
}
