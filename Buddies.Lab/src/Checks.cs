/*
 * Gives the style lab four helpers: a scene check, a kit cache, help text for the parameter panel,
 * and a loader for family kits on disk. AddCore builds a layout's world, grid, scenery marks and
 * obstacles once, then founds three seeded sample vales. In each one it asks for the path and
 * shelter and writes levelled lines into a SceneReport. LabKitFiles.Load looks for a family's GLB
 * in three folders in a fixed order, reads it, and stores the result in LabKitCache's static
 * dictionary, where later Get calls find it. LabHelp only reads its tables and turns a parameter
 * path and its label into hover text.
 */
using System.Collections.Generic;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;

namespace Buddies.Lab
{
    // What a vale layout has to establish for the game, reported line by line with a level.
    internal static class LabSceneCheck
    {
        // The game's starter structure work -- path and shelter -- tried on three sample foundings, with the slot hints counted as taken or not.
        public static void AddCore(SceneReport rep, ValeLayout L, ValeKits K)
        {
            // The world, grid, marks and obstacles are built once here and shared by all three
            // sample foundings, so the foundings differ only by their seed.
            var world = ValeMath.WorldOf(L);
            var grid = ValeGridBuilder.Build(L, K, 64);
            // The scenery marks a founding is given.
            var marks = ValeMarks.Of(L, world, null);
            // Spots the structures have to avoid.
            var obstacles = ValeSlots.Avoid(L, world, ValeMarks.Pairs(marks));
            var slotPairs = new List<KeyValuePair<string, double[]>>();
            foreach(var s in L.Slots) { double ux, uz; ValeSpace.WorldToUnit(world, s.X, s.Z, out ux, out uz); slotPairs.Add(new KeyValuePair<string, double[]>(s.Bp, new[] { ux, uz })); }
            // worstRoom starts at int.MaxValue so the first founding's room always replaces it;
            // after the loop it holds the smallest room seen, minus 32.
            int taken = 0, pathMiss = 0, shelterMiss = 0, worstRoom = int.MaxValue, bothFound = 0;
            // Three foundings are hard-coded here and again in the messages and the
            // slotPairs.Count*3 totals below; a change to the count has to touch them all.
            for(int i=1;i<=3;i++)
            {
                // The seed is the SHA-256 hex of a fixed prefix joined with the index, so every
                // run of the check uses the same three seeds. Each founding gets its own list
                // built from marks, so all three start from the same mark set.
                var shared = ValeShared.Found(JsNum.Sha256Hex("HOLODECK_CHECK|"+i), world.Span, grid, new List<WorldMark>(marks));
                World2DBuild.EnsureStructures(shared, obstacles, slotPairs);
                bool path=false, shelter=false;
                // A founding whose Structures is null counts as missing both the path and the
                // shelter.
                if(shared.Structures!=null)foreach(var st in shared.Structures)
                {
                    if(st.Bp=="path")path=true; if(st.Bp=="shelter")shelter=true;
                    // A structure counts as a taken hint only when its blueprint matches the
                    // hint's name and both coordinates match within 1e-9, so a structure the game
                    // moved off the hint is not counted.
                    foreach(var sp in slotPairs) if(sp.Key==st.Bp && System.Math.Abs(st.X-sp.Value[0])<1e-9 && System.Math.Abs(st.Y-sp.Value[1])<1e-9){taken++;}
                }
                // A founding that has both structures counts toward bothFound; otherwise each
                // missing structure adds to its own miss count, so one founding can raise both
                // counts.
                if(path&&shelter) bothFound++; else { if(!path)pathMiss++; if(!shelter)shelterMiss++; }
                worstRoom = System.Math.Min(worstRoom, World2DBuild.RoomFor(shared)-32);
            }
            // Pass needs both structures in all three foundings. Fail needs both missing in all
            // three. Anything else warns: for example, a path missing once and a shelter never
            // missing gives pathMiss 1 and shelterMiss 0, which is a Warn.
            if(bothFound==3) Add(rep, CheckLevel.Pass, "structures", "the starter structures found their places in "+bothFound+" of "+3+" sample foundings"+(slotPairs.Count>0?" ("+taken+" of "+(slotPairs.Count*3)+" slot hints taken)":""));
            else if(pathMiss==3 && shelterMiss==3) Add(rep, CheckLevel.Fail, "structures", "no clearing for PATH STONES or THE SHELTER in any sample founding -- open some ground (or place the slot hints on open ground)");
            else Add(rep, CheckLevel.Warn, "structures", "the starter structures missed in some foundings (path missing "+pathMiss+" of "+3+", shelter "+shelterMiss+" of "+3+") -- open ground near the middle helps");
            // With 2 hints and 3 foundings, 6 takes are possible; 5 or fewer adds this warning as
            // well as the structures line.
            if(slotPairs.Count>0 && taken < slotPairs.Count*3) Add(rep, CheckLevel.Warn, "hints", "a slot hint was not taken in every founding (blocked, too near a landmark, the strip or the pad centre) -- the game chose its own clearing there");
            // The room left for bought blueprints once eight residents' pantry is taken.
            int rooms = System.Math.Max(0, worstRoom)/4;
            // rooms is the non-negative worstRoom divided by 4, rounded down. worstRoom 10 gives 2
            // rooms and Pass; worstRoom 3 gives 0 and a Warn; a negative worstRoom clamps to 0.
            Add(rep, worstRoom>=4?CheckLevel.Pass:CheckLevel.Warn, "room", "with eight residents' pantry the vale has room for "+rooms+" bought blueprint"+(rooms==1?"":"s"));
        }
        /// <summary>
        /// Each call appends one line in order; a Fail sets AnyFail on the report, and nothing here
        /// sets it back to false.
        /// </summary>
        static void Add(SceneReport rep, CheckLevel lv, string key, string text) { rep.Lines.Add(new CheckLine{ Level=lv, Key=key, Text=text }); if(lv==CheckLevel.Fail){ rep.AnyFail = true; } }
    }

    // The lab's in-memory KitSets, keyed by family id.
    internal static class LabKitCache
    {
        /// <summary>
        /// The comparer is ordinal, so ids differ by case: "Ember" and "ember" are two entries.
        /// </summary>
        static readonly Dictionary<string,KitSet> _sets = new Dictionary<string,KitSet>(System.StringComparer.Ordinal);
        /// <summary>
        /// A null id or an id not in the cache returns null instead of throwing, so callers check
        /// for null and then go to disk.
        /// </summary>
        public static KitSet Get(string id){ KitSet k; return id!=null && _sets.TryGetValue(id, out k)? k : null; }
        /// <summary>
        /// A null or empty id, or a null kit, is ignored; a second Put for the same id replaces the
        /// first kit.
        /// </summary>
        public static void Put(string id, KitSet k){ if(!string.IsNullOrEmpty(id) && k!=null) _sets[id]=k; }
        // Forget one family so it is read again from disk.
        public static void Forget(string id){ if(id!=null) _sets.Remove(id); }
        /// <summary>
        /// The live key view of the dictionary; calling Put or Forget while enumerating it makes
        /// the enumeration throw.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> Ids { get { return _sets.Keys; } }
    }

    // Plain-language help for the parameter panel: what each tab is, what each group means, and what each slider moves.
    // Keyed by the full paramKey string ("body.w"). ASCII only.
    internal static class LabHelp
    {
        /// <summary>
        /// Tab names map to one-line descriptions; Tab returns an empty string for a name not in
        /// this table.
        /// </summary>
        static readonly Dictionary<string,string> TABS = new Dictionary<string,string>
        {
            {"FORM","The body plan every buddy shares: the size and place of body, head, eyes, mouth, arms, legs, ears, tail and heart."},
            {"ANIM","Idle life: how often a buddy glances around, how its gaze eases, how it blinks."},
            {"FX","The phone's polish: the soft glow on the brightest parts and the contact shadow under the feet."},
            {"FUR","The fur: how many shell layers, how strands taper, fade and droop, the bare face and flat belly, markings, and the fur's own light."},
            {"SHADER","The toon shading steps, how much each part glows, the portrait / card lights by day and night, the heart and the eye shine."},
            {"SHAPES","How each seeded TYPE is drawn: curved / straight / spiral horns, the ear kinds, one / three eyes, pupil shapes. A buddy's types come from its seed and never change."},
            {"ARCHETYPES","A nudge on the shared form for each archetype, weighted by each buddy's own blend (a 60% gremlin gets 60% of the nudge). 1 = no change."},
            {"EXPRESSION","How strongly the body-language verbs play, how often each idle verb is chosen, the arena's face overlays. > plays a verb here."},
            {"IDLE","The always-alive motion between verbs: sway, head tilt and bob, breathing, ear flicks, eye tremor, the asleep motion, the walk cadence."},
            {"PRINT","THE 3D PRINT (lab only, never baked): the first SEEDS buddy -- or the one you pick -- as ONE watertight solid for a resin printer, shown grey. Fur as thick tufts, the eyes marked, the heart on the chest, every part tied on. SAVE STL writes it to StyleLab\\prints."},
            {"MOTES","Idle particles by each buddy's material: plasma wisps, crystal glints, organic pollen, ceramic dust, metal sparks. OFF until you bake them on."},
        };

        /// <summary>
        /// Group names that are missing here fall back to the archetype rule in Group, then to the
        /// name itself.
        /// </summary>
        static readonly Dictionary<string,string> GROUPS = new Dictionary<string,string>
        {
            {"Body & fur","the torso's size and the fur's length, skirt and density"},
            {"Head","where the head sits and how big it is"},
            {"Eyes","eye size, spacing and placement on the face"},
            {"Mouth","where the mouth sits"},
            {"Arms","arm reach, length, thickness, hands and the walk swing"},
            {"Legs","leg length, stance, thickness, feet and the walk stride"},
            {"Ears & tail","ear size and placement, tail size"},
            {"Heart","the glowing chest heart: size, height, how proud it stands"},
            {"Look-around (glance)","how often and how far the buddy looks around"},
            {"Gaze response","how quickly the gaze follows"},
            {"Blink","how blinks close and how often they come"},
            {"Effects (polish)","the phone's bloom and contact shadow"},
            {"Shells","the fur layers and the strands' shape"},
            {"Softness","how opaque and soft the fur is at its edges"},
            {"Masks","where the fur thins: the bare face, the flat underside, the skirt band"},
            {"Markings & surface","markings on the coat and the stitch / scan / wire looks"},
            {"Fur light","the fur's own light, or the scene's light on the fur"},
            {"Toon ramp","the three light levels of the toon shading and where they step"},
            {"Glow","how much toon parts, horns, crests, wings and antennae glow"},
            {"Card lights","the lights of the portrait, the card and this lab (not the vale / arena)"},
            {"Heart & eyes","the heart's colour and brightness, the eyes' catchlights"},
            {"Eyes by count","one-eyed and three-eyed buddies, and how far eyes may spread"},
            {"Expression","every verb at once, and the arena's brow / mouth overlays"},
            {"Always-alive motion","the small motions a buddy always makes"},
            {"Ears & walk","ear flicks and the walking rhythm"},
            {"Idle motes","the particles themselves: how many, how big, how they rise and drift"},
            {"Where motes show","which screens draw motes"},
            {"Curved horns","how every buddy whose seed gave it CURVED horns draws them"},
            {"Straight horns","how every buddy whose seed gave it STRAIGHT horns draws them"},
            {"Spiral horn","how every buddy whose seed gave it a SPIRAL horn draws it"},
            {"Pointy ears","how POINTY ears are drawn (every buddy whose seed gave it pointy ears)"},
            {"Wide ears","how WIDE ears are drawn"},
            {"Bunny ears","how BUNNY ears are drawn"},
            {"Round ears","how ROUND ears are drawn"},
            {"Round pupils","how ROUND pupils are drawn"},
            {"Slit pupils","how SLIT pupils are drawn"},
            {"Wide pupils","how WIDE pupils are drawn"},
        };

        /// <summary>
        /// Besides full paths such as "body.w", bare leaves such as "count", "len", "w" and "size"
        /// are listed; Tip uses them for any "shapes." path that has no entry of its own.
        /// </summary>
        static readonly Dictionary<string,string> TIPS = new Dictionary<string,string>
        {
            {"body.w","how wide the body is"},
            {"body.h","how tall the body is"},
            {"body.depth","how deep the body is, front to back"},
            {"fur.lenK","fur length (all buddies)"},
            {"fur.skirt","the fur skirt round the lower body"},
            {"fur.density","how dense the fur strands are"},

            {"head.z","the head forward (+) or back (-)"},
            {"head.w","head width"},
            {"head.h","head height"},
            {"head.depth","head depth, front to back"},

            {"eye.size","eye size"},
            {"eye.spread","how far apart the eyes sit"},
            {"eye.y","eye height on the face"},
            {"eye.z","how deep the eyes sit in the face"},

            {"mouth.y","mouth height"},
            {"mouth.z","how far forward the mouth sits"},

            {"arm.side","how far the arms reach out to the side"},
            {"arm.shoulderX","how wide the shoulders are"},
            {"arm.len","arm length"},
            {"arm.y","shoulder height"},
            {"arm.z","arms forward (+) or back (-)"},
            {"arm.swing","how much the arms swing when walking"},
            {"arm.segW","arm thickness"},
            {"arm.paw","hand size"},

            {"leg.len","leg length"},
            {"leg.outX","how wide the stance is"},
            {"leg.segW","leg thickness"},
            {"leg.foot","foot size"},
            {"leg.stride","how long the walking stride is"},

            {"ear.scale","ear size (all ear types)"},
            {"ear.x","ears out (+) or in (-)"},
            {"ear.y","ear height"},
            {"ear.z","how deep the ears sit"},

            {"tail.size","tail size"},
            {"tail.depth","how far back the tail sits"},

            {"heart.size","the heart's size"},
            {"heart.y","the heart's height on the chest"},
            {"heart.proud","how far the heart stands out of the chest"},

            {"glance.period","seconds between glances"},
            {"glance.ampX","how far it looks left / right"},
            {"glance.ampY","how far it looks up / down"},
            {"glance.saccade","how fast the eyes dart to a new spot"},
            {"glance.strength","how much the head follows the eyes"},

            {"gaze.ease","how quickly the gaze eases to its target"},
            {"gaze.pointerWins","(nothing in the game reads this yet)"},
            {"gaze.decay","(nothing in the game reads this yet)"},

            {"blink.close","how long a blink takes (seconds)"},
            {"blink.min","the shortest time between blinks"},
            {"blink.rand","random extra time between blinks"},

            {"bloomThreshold","how bright a part must be to glow"},
            {"bloomIntensity","how strong the glow is"},
            {"bloomRadius","how wide the glow spreads"},
            {"shadowOpacity","how dark the contact shadow is"},
            {"shadowSize","how big the contact shadow is"},

            {"coat.shells","fur layers per furred part (20 = today). Fewer draws faster on low-end phones and looks less soft."},
            {"coat.core","how far strands reach before they stop (higher = fuller fur)"},
            {"coat.taper","how much a strand narrows toward its tip"},
            {"coat.tipGain","how strongly the lighter tip colour shows"},
            {"coat.droopGain","how much long fur hangs down"},
            {"coat.alpha","fur opacity"},
            {"coat.softEdge","how soft each strand's edge is"},
            {"coat.outerFade","how much the outer layers fade away"},
            {"coat.rimFade","how much the fur fades at the silhouette"},
            {"coat.faceMask","how bare the face is (1 = fully bare)"},
            {"coat.faceLo","where the bare face begins (how squarely a surface faces forward)"},
            {"coat.faceHi","where the bare face is complete"},
            {"coat.floorDamp","how flat the fur lies on the underside"},
            {"coat.floorLo","where the flat underside begins"},
            {"coat.floorHi","where the flat underside is complete"},
            {"coat.skirtLo","where the skirt band begins (height on the body)"},
            {"coat.skirtHi","where the skirt band ends"},
            {"coat.markScale","how dense the marking pattern is"},
            {"coat.markSize","the marking dots' size"},
            {"coat.markMix","how strongly the markings show"},
            {"coat.stitchDark","how dark stitched seams are (stitched buddies)"},
            {"coat.scanGlow","the scan-line glow (holo buddies)"},
            {"coat.wireGlow","the wire glow (holo-wire buddies)"},
            {"coat.lightBase","the fur's own light: its base level"},
            {"coat.lightGain","the fur's own light: how much shape it shows"},
            {"coat.sceneLight","0 = the fur keeps its own fixed light (today); 1 = the scene's key light lights the fur, so day and night show on it"},

            {"shade.rampLo","the toon shadow level (0-255)"},
            {"shade.rampMid","the toon middle level (0-255)"},
            {"shade.rampHi","the toon light level (0-255)"},
            {"shade.step1","where shadow turns to middle"},
            {"shade.step2","where middle turns to light"},
            {"shade.emissive","the self-glow of toon parts"},
            {"shade.glowHorn","how much horns glow"},
            {"shade.glowCrest","how much crests glow"},
            {"shade.glowWing","how much wing stubs glow"},
            {"shade.glowAntenna","how much antenna tips glow"},
            {"shade.keyDay","the main light by day (portrait, card, this lab)"},
            {"shade.rimDay","the back rim light by day"},
            {"shade.ambDay","the fill light by day"},
            {"shade.keyNight","the main light by night"},
            {"shade.rimNight","the back rim light by night"},
            {"shade.ambNight","the fill light by night"},
            {"shade.heartHue","turn the heart's colour (degrees round the colour wheel)"},
            {"shade.heartGlow","the heart's brightness"},
            {"shade.eyeShine","the size of the eyes' catchlights"},

            {"count","how many horns this type has (0 = the type's own: 2 / 2 / 1)"},
            {"len","horn length"},
            {"width","width"},
            {"curl","how much the horn curls"},
            {"spread","how far apart the horns sit"},
            {"height","how high on the head the horns sit"},
            {"lean","horns lean forward (+) or back (-)"},
            {"w","width"},
            {"h","height"},
            {"tilt","tilt"},
            {"size","overall size"},

            {"shapes.loneEye","the size of a one-eyed buddy's eye"},
            {"shapes.thirdEye","the size of a three-eyed buddy's third eye"},
            {"shapes.spreadMin","how close together eyes may sit"},
            {"shapes.spreadMax","how far apart eyes may sit"},

            {"expr.amount","every verb's strength at once (1 = the parent's keyframes)"},
            {"expr.brow","the arena's brow overlay"},
            {"expr.mouth","the arena's battle-cry mouth"},

            {"idle.sway","the gentle side-to-side sway"},
            {"idle.tilt","the head's slow tilt"},
            {"idle.bob","the head's small bob"},
            {"idle.breath","the breathing"},
            {"idle.saccade","the tiny eye tremor"},
            {"idle.sleepMotion","how much a sleeping buddy still moves"},
            {"idle.flick","how far an ear flicks"},
            {"idle.flickEvery","how long between ear flicks (x the 2.3 s of today)"},
            {"idle.cadence","the walking rhythm"},

            {"motes.on","idle particles on / off (OFF = the game's default)"},
            {"motes.count","motes per buddy"},
            {"motes.size","mote size"},
            {"motes.rise","how fast motes rise"},
            {"motes.drift","how much motes drift sideways"},
            {"motes.life","how long a mote lives"},
            {"motes.bright","mote brightness"},
            {"motes.spread","how far round the buddy motes appear"},
            {"motes.colour","the motes' colour: the buddy's accent, its glow hue or its body colour"},
            {"motes.card","motes on the card and the portrait (and in this lab)"},
            {"motes.vale","motes on vale residents"},
            {"motes.arena","motes on arena fighters at rest"},
            {"motes.valeNearest","in a vale, only this many residents nearest the camera carry motes"},
        };

        // These two do nothing in the running game yet -- the hover and the sidebar say so instead of promising an effect.
        static readonly HashSet<string> DEAD = new HashSet<string> {"gaze.pointerWins","gaze.decay"};

        // the arch.* field names, as words for the tip sentence
        static readonly Dictionary<string,string> ARCH_FIELDS = new Dictionary<string,string>
        {
            {"bodyW","body width"},{"bodyH","body height"},{"headW","head width"},{"headH","head height"},
            {"fur","fur length"},{"furDens","fur density"},
            {"ear","ear size"},{"arm","arm length"},{"leg","leg length"},{"paw","hand size"},{"foot","foot size"},{"tail","tail size"},
        };

        /// <summary>
        /// A null tab is looked up as the empty string, which has no entry, so the result is "".
        /// </summary>
        public static string Tab(string tab) { string s; return TABS.TryGetValue(tab ?? "", out s) ? s : ""; }

        public static string Group(string g)
        {
            // A null group name becomes "" here and in the archetype search below.
            string s; if(GROUPS.TryGetValue(g ?? "", out s)) return s;
            // Every archetype has its own nudge group -- one rule covers them instead of a table to maintain.
            int k = System.Array.IndexOf(Buddies.Body.BuddyTune.Arches.NAMES, g ?? "");
            // The index is checked against the ARCH length as well, so a name found in NAMES at a
            // position past the end of ARCH falls through to the plain name instead of throwing.
            if(k>=0 && k<Buddies.Evolution.Traits.Archetypes.ARCH.Length) return "nudges for every "+Buddies.Evolution.Traits.Archetypes.ARCH[k].n.ToUpperInvariant()+" (1 = no change), weighted by each buddy's own blend";
            // An unknown group returns its own name, so the panel still shows some text.
            return g ?? "";
        }

        /// <summary>
        /// Only exact, case-sensitive paths count as dead; null is treated as "".
        /// </summary>
        public static bool IsDead(string path) { return DEAD.Contains(path ?? ""); }

        // "arch.gremlin.bodyW" -> "a nudge on the body width of every gremlin (1 = no change), weighted by each buddy's own blend".
        // rebuild appends that the change shows after the buddies rebuild.
        public static string Tip(string path, string label, bool rebuild)
        {
            // s stays null unless a lookup below finds text. A failed TryGetValue also leaves it
            // null, and the label then stands in for it.
            string s = null;
            path = path ?? "";
            if(!TIPS.TryGetValue(path, out s))
            {
                // The leaf is the text after the last dot, or the whole path when there is no dot:
                // "shapes.curved.len" gives "len".
                int dot = path.LastIndexOf('.');
                string leaf = dot>=0 ? path.Substring(dot+1) : path;
                if(path.StartsWith("arch.", System.StringComparison.Ordinal))
                {
                    // For "arch.gremlin.bodyW", f[1] is "gremlin" and the leaf "bodyW" reads as
                    // "body width". A field missing from ARCH_FIELDS shows as its raw leaf.
                    string[] f = path.Split('.');
                    string what; ARCH_FIELDS.TryGetValue(leaf, out what);
                    s = "a nudge on the "+(what ?? leaf)+" of every "+(f.Length>1 ? f[1] : "")+" (1 = no change), weighted by each buddy's own blend";
                }
                else if(path.StartsWith("shapes.", System.StringComparison.Ordinal)) TIPS.TryGetValue(leaf, out s);
            }
            // When nothing matched, the label also serves as the text: path "foo.bar" with label
            // "Bar" gives "Bar:  Bar".
            if(string.IsNullOrEmpty(s)) s = label;
            // Two spaces follow the colon; the rebuild note is added after the text, whichever
            // table supplied it.
            return label+":  "+s+(rebuild ? "   (rebuilds the buddies)" : "");
        }
    }

    // Where this lab looks for a family's KitSet on disk: the lab's own output, then the shipped vale kits, then staging.
    internal static class LabKitFiles
    {
        /// <summary>
        /// The folders are built from LabPaths and LabPublish each time the property is read, so
        /// they follow any change to those roots.
        /// </summary>
        public static string ParamsDir { get { return System.IO.Path.Combine(LabPaths.Lab, "kits"); } }
        /// <summary>
        /// The lab's own output comes first in FamilyGlb's search, so a kit built here shadows the
        /// shipped and staged copies of the same id.
        /// </summary>
        public static string OutDir { get { return System.IO.Path.Combine(ParamsDir, "out"); } }
        public static string Staging { get { return System.IO.Path.Combine(System.IO.Path.Combine(LabPaths.Root, "Staging"), "kits"); } }
        public static string Shipped { get { return System.IO.Path.Combine(LabPublish.Vale, "kits"); } }

        // The family GLB for an id, or null ("base" has none).
        public static string FamilyGlb(string id)
        {
            // Both a null or empty id and "base" return null before any disk access, so Load
            // reports them as having no GLB.
            if(string.IsNullOrEmpty(id) || id=="base") return null;
            // Search order: lab output, then shipped vale kits, then staging; the first existing
            // file wins.
            string[] homes = new[]{ OutDir, Shipped, Staging };
            // An exception in one folder, for example from an id holding characters a path can't
            // hold, is swallowed and the next folder is tried.
            foreach(var h in homes) { try {
                string p = System.IO.Path.Combine(h, id+".glb");
                if(System.IO.File.Exists(p))return p;
            } catch {} }
            return null;
        }
        /// <summary>
        /// Always reads from disk and never checks LabKitCache first, so calling it again after a
        /// GLB changes picks up the new file and overwrites the cached kit.
        /// </summary>
        public static KitSet Load(string id, out string why)
        {
            // why is cleared first, so a successful load with no warning leaves it null.
            why = null;
            string p = FamilyGlb(id); if(p==null) { why="no GLB for the family '"+id+"' on this PC"; return null; }
            try
            {
                // The kit is named "family-" plus the id; the whole file is read into memory
                // before parsing.
                var k = ValeGlb.Read(System.IO.File.ReadAllBytes(p), "family-"+id, false);
                // A kit with no pieces is treated the same as one that did not read, and it is not
                // cached.
                if(k==null || k.Pieces.Count==0) { why="the family's GLB did not read ("+p+")"; return null; }
                // A warning is passed back through why while the kit is still returned and cached,
                // so a non-null why does not always mean failure; callers check the returned kit.
                if(!string.IsNullOrEmpty(k.Warning)) why=k.Warning;
                // Caching happens only on success, so a failed load leaves any earlier cached kit
                // for that id in place.
                LabKitCache.Put(id,k);
                return k;
            } catch(System.Exception e) { why="the family's GLB failed: "+e.Message; return null; }
        }
    }
}
