/*
 * Holds the entity generator's fixed lookup data as static arrays, dictionaries and hex-keyed
 * OrderedTables, all built once when the class is first used. Hex2 and Hex1 turn a plain list of
 * values into a table keyed by each index written in hex, so a list's order fixes what each key
 * selects. BuildSil draws the silhouette grids from a few shapes through Draw. Several tables are
 * tied by position or key: the elements, the first seven catalysts and the elemental arsenals
 * share one order, and the voice register names key the lore's voice lines and closings.
 * Reordering or inserting an entry changes what every existing index or key picks.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;

namespace Buddies.Evolution.Pixels
{
    /// <summary>
    /// The entity generator's game data: the tables a seed's nibbles and bytes index (Evolution
    /// and Entity), the arsenals the battles draw their moves from, the words of the synthesis
    /// log and the lore, and the coarse silhouettes the pixel synth draws from. Position is
    /// meaning: the elements line up with the catalysts, the hex-keyed tables take their family
    /// from the key's first digit, and the tiers run from the commonest up.
    /// </summary>
    public static class Tables
    {
        // ---- the entity's traits ----
        public static readonly string[] PERSONALITY_TABLE = { "AGGRESSIVE", "DEFENSIVE", "TACTICAL", "BALANCED" };

        /// <summary>Elements in FormWar order (E_THERMAL..E_KINETIC).</summary>
        public static readonly string[] ELEMENTS_GEN2 = { "Thermal", "Volt", "Cryo", "Corrosive", "Void", "Plasma", "Kinetic" };
        /// <summary>Catalyst k shifts toward element k; the last five shift toward none.</summary>
        public static readonly string[] CATALYSTS_GEN2 =
        {
            "Thermal Singularity", "Volt Torrent", "Cryo-Shard", "Corrosive Mist", "Void Pulse", "Plasma Flare",
            "Kinetic Impact", "Aetheric Wave", "Ancient Echo", "Digital Glitch", "Magnetic Flux", "Solar Burst",
        };
        /// <summary>Body plans in FormGenes order.</summary>
        public static readonly string[] FORM_FACTORS_GEN2 = FormGenes.FORM_NAMES;
        /// <summary>The tiers, commonest first (also Reports.RARITY_TIER_NAMES).</summary>
        public static readonly string[] RARITIES_GEN2 = { "Common", "Uncommon", "Rare", "Epic", "Legendary", "Mythic", "Transcendent", "Singularity" };
        /// <summary>
        /// Sixteen classifications, like the sixteen syllables below, so one hex digit from 0 to F
        /// reaches every entry; a seventeenth entry could not be reached by a single digit.
        /// </summary>
        public static readonly string[] CLASSIFICATIONS_GEN2 =
        {
            "Abyssal-Anomaly", "Aetheric-Spirit", "Ancient-Guardian", "Crystalline-Entity", "Deep-Sea-Horror",
            "Digital-Ghost", "Floating-Colossus", "Frozen-Wraith", "Neon-Automaton", "Orbital-Sentinel",
            "Organic-Hybrid", "Radioactive-Mutant", "Spectral-Ether", "Synthetic-Being", "Techno-Construct",
            "Volcanic-Elemental",
        };
        /// <summary>
        /// Sixteen syllables, one per hex digit, mostly two letters long, with "sha" and "qua" the
        /// only three-letter ones.
        /// </summary>
        public static readonly string[] PHONETICS = { "ka", "zu", "mi", "ro", "te", "vi", "no", "sha", "lo", "qua", "ze", "ri", "xo", "pa", "ny", "de" };

        /// <summary>
        /// Six tasks, each a short tag and a sentence; the [TASK] and [TASKDESC] slots in the lore
        /// lines below pair with these two parts.
        /// </summary>
        public static readonly TaskInfo[] TASKS =
        {
            new TaskInfo("BREACH", "Breaching sealed systems and hardened perimeters"),
            new TaskInfo("RECON", "Mapping unknown sectors and reporting what moves there"),
            new TaskInfo("PURGE", "Purging corrupted code from the archive"),
            new TaskInfo("BATTLE", "Holding the line in open combat"),
            new TaskInfo("GUARD", "Guarding the archive's vaults and their keepers"),
            new TaskInfo("SYNTH", "Synthesising new matter from salvaged fragments"),
        };

        /// <summary>
        /// Eight families whose two numbers run end to end from 0 to 360, each starting where the
        /// one before stops. Gold covers 60 to 90, thirty wide, and Verdant and Magenta are the
        /// widest at sixty. The last field of each family is a hex colour string.
        /// </summary>
        public static readonly HueFamily[] HUE_FAMILIES =
        {
            new HueFamily("Crimson", 0, 30, "#e0304a"), new HueFamily("Amber", 30, 60, "#f0a030"),
            new HueFamily("Gold", 60, 90, "#e8d040"), new HueFamily("Verdant", 90, 150, "#40c060"),
            new HueFamily("Cyan", 150, 200, "#30d0e0"), new HueFamily("Azure", 200, 250, "#3070f0"),
            new HueFamily("Violet", 250, 300, "#9050e0"), new HueFamily("Magenta", 300, 360, "#e040b0"),
        };

        // ---- the voice ----
        public static readonly string[] VOICE_REGISTER_TABLE = { "CLINICAL", "POETIC", "MILITARY", "WHIMSICAL", "ARCHAIC", "GLITCHED" };
        /// <summary>
        /// Cadence and emphasis hold four entries each, so two bits are enough to choose one. Each
        /// voice table is indexed on its own.
        /// </summary>
        public static readonly string[] VOICE_CADENCE_TABLE = { "CLIPPED", "FLOWING", "STACCATO", "MEASURED" };
        public static readonly string[] VOICE_EMPHASIS_TABLE = { "CAPS", "ELLIPSES", "REPETITION", "QUESTIONS" };
        /// <summary>
        /// Each opener carries its own punctuation, a colon or a full stop.
        /// </summary>
        public static readonly string[] VOICE_OPENER_TABLE = { "Query:", "Note:", "Listen.", "Status:", "Hm.", "Signal:" };
        /// <summary>
        /// Eight stock sign-off lines, each a full sentence with its own stop.
        /// </summary>
        public static readonly string[] VOICE_SIGNATURE_TABLE =
        {
            "The archive remembers.", "Still compiling.", "No data lost.", "Signal holds.",
            "I was written for this.", "End of line.", "Checksum clean.", "Running, always running.",
        };

        // ---- the arsenals ----
        public static readonly MoveDef[] ARSENAL_BASIC =
        {
            new MoveDef("Thermal Jab", 40, 95, 0, "A quick searing strike.", "Thermal"),
            new MoveDef("Volt Tap", 40, 95, 0, "A crackling touch that jumps the gap.", "Volt"),
            new MoveDef("Cryo Nip", 40, 95, 0, "A biting chill that numbs on contact.", "Cryo"),
            new MoveDef("Acid Flick", 40, 95, 0, "A flick of caustic fluid.", "Corrosive"),
            new MoveDef("Null Touch", 40, 95, 0, "A touch that takes a little away.", "Void"),
            new MoveDef("Plasma Lash", 40, 95, 0, "A whip of ionised light.", "Plasma"),
            new MoveDef("Kinetic Strike", 40, 95, 0, "A plain, hard blow.", "Kinetic"),
        };
        /// <summary>
        /// One heavy move per element, in ELEMENTS_GEN2 order, as in ARSENAL_BASIC and
        /// ARSENAL_ULTIMATE, so index k of any of the three is the element-k move. All seven share
        /// one set of numbers, so moves within a tier differ only by element and text.
        /// </summary>
        public static readonly MoveDef[] ARSENAL_HEAVY =
        {
            new MoveDef("Magma Slam", 80, 80, 15, "A crushing blow of molten weight.", "Thermal"),
            new MoveDef("Arc Hammer", 80, 80, 15, "A hammer of discharged current.", "Volt"),
            new MoveDef("Glacier Crush", 80, 80, 15, "A falling weight of ice.", "Cryo"),
            new MoveDef("Caustic Wave", 80, 80, 15, "A wave that eats through plating.", "Corrosive"),
            new MoveDef("Void Maul", 80, 80, 15, "A blow from the space between.", "Void"),
            new MoveDef("Plasma Cannon", 80, 80, 15, "A bolt of contained star-stuff.", "Plasma"),
            new MoveDef("Seismic Drop", 80, 80, 15, "The whole body brought down at once.", "Kinetic"),
        };
        /// <summary>The five on-target and self tactics (StatusEffects and FormWar name them).</summary>
        public static readonly MoveDef[] ARSENAL_TACTICAL =
        {
            new MoveDef("Armor Etch", 60, 90, 10, "Etches the target's plating; its defence falls.", "Corrosive"),
            new MoveDef("Signal Jammer", 60, 90, 10, "Jams the target's signals.", "Volt"),
            new MoveDef("Neural Dampener", 60, 90, 10, "Dampens the target's nerves with a shock.", "Void"),
            new MoveDef("System Overclock", 60, 90, 10, "Drives its own systems past their limits.", "Plasma"),
            new MoveDef("Repair Protocol", 60, 90, 10, "Runs a repair cycle on itself.", "Kinetic"),
        };
        /// <summary>
        /// Passives carry only a name and a description, with no element and no numbers.
        /// </summary>
        public static readonly PassiveDef[] ARSENAL_PASSIVE =
        {
            new PassiveDef("Self-Repair", "Mends a little of itself at the end of its turn."),
            new PassiveDef("Overclocked", "Runs hot, gaining energy each turn."),
            new PassiveDef("Retaliation Plating", "Throws part of each blow back at the striker."),
            new PassiveDef("Vampiric Routine", "Heals for part of the damage it deals."),
            new PassiveDef("Adaptive Armor", "Absorbs part of every incoming blow."),
            new PassiveDef("Adrenaline Surge", "Strikes harder when badly hurt."),
        };
        /// <summary>
        /// Ultimates keep the element order too. Their third number, 100, stands against 0 for
        /// basic moves and 15 for heavy ones.
        /// </summary>
        public static readonly MoveDef[] ARSENAL_ULTIMATE =
        {
            new MoveDef("Solar Singularity", 150, 100, 100, "Collapses a sun into a single point of heat.", "Thermal"),
            new MoveDef("Thunder Lattice", 150, 100, 100, "Weaves the air into a cage of lightning.", "Volt"),
            new MoveDef("Absolute Zero", 150, 100, 100, "Stops every motion in its tracks.", "Cryo"),
            new MoveDef("Entropy Bloom", 150, 100, 100, "Lets decay flower through the target.", "Corrosive"),
            new MoveDef("Event Horizon", 150, 100, 100, "Opens a dark that nothing leaves.", "Void"),
            new MoveDef("Star Forge", 150, 100, 100, "Forges a new star and throws it.", "Plasma"),
            new MoveDef("Tectonic Break", 150, 100, 100, "Splits the ground beneath the foe.", "Kinetic"),
        };
        /// <summary>
        /// Guard moves are Neutral, have 0 as their first number unlike every other arsenal, and
        /// number four, so they do not line up with the elements.
        /// </summary>
        public static readonly MoveDef[] ARSENAL_GUARD =
        {
            new MoveDef("Aegis Shell", 0, 100, 0, "Closes into a hardened shell.", "Neutral"),
            new MoveDef("Phase Veil", 0, 100, 0, "Slips half out of phase.", "Neutral"),
            new MoveDef("Bulwark Stance", 0, 100, 0, "Braces against the coming blow.", "Neutral"),
            new MoveDef("Static Barrier", 0, 100, 0, "Raises a field of static.", "Neutral"),
        };

        /// <summary>
        /// Keyed by lowercase effect names that are not the catalyst names in CATALYSTS_GEN2; each
        /// message opens with its key in capitals.
        /// </summary>
        public static readonly Dictionary<string, string> CATALYST_MESSAGES = new Dictionary<string, string>
        {
            ["overclock"] = "OVERCLOCK: its next strike hits 45% harder",
            ["refract"] = "REFRACT: the next hit it takes is thrown back",
            ["surge"] = "SURGE: its next strike hits harder and may crit",
            ["phase"] = "PHASE: the next attack may pass straight through it",
        };

        // ---- the hex-keyed tables ----
        static OrderedTable Hex2(int first, string[] values)
        {
            // Each key is first + i in two uppercase hex digits. MATERIALS_GEN2 therefore runs 00
            // to 3F and BIOMES_GEN2 C0 to FF. For example, key D3 is 0xD3 - 0xC0 = 19 into the
            // biome list, the fourth crystal entry, Diamond-Dust-Plain, and 0xD3 = 211 leaves 19
            // modulo 64 as well.
            var keys = new string[values.Length];
            for (int i = 0; i < values.Length; i++) keys[i] = (first + i).ToString("X2");
            // Keys and values go in as parallel arrays of equal length, key i naming value i.
            return new OrderedTable(keys, values);
        }
        static OrderedTable Hex1(string[] values)
        {
            var keys = new string[values.Length];
            // One hex digit per index, 0 to F, as long as the list holds at most sixteen values; a
            // seventeenth would get the two-digit key "10".
            for (int i = 0; i < values.Length; i++) keys[i] = i.ToString("X");
            return new OrderedTable(keys, values);
        }

        /// <summary>
        /// Sixty-four materials in alphabetical order, keyed 00 to 3F; any key above 3F has no
        /// entry here.
        /// </summary>
        public static readonly OrderedTable MATERIALS_GEN2 = Hex2(0, new[]
        {
            "Adipose-Insulation", "Adrenaline-Pump", "Aerogel-Composite", "Aether-Vapor", "Anti-Hydrogen", "Beryllium-Copper",
            "Bio-Polymer-Skin", "Bismuth-Telluride", "Bone-Marrow-Matrix", "Boron-Nitride", "Calcium-Phosphate", "Chitinous-Shell",
            "Cobalt-Chrome", "Crystalline-Ferrofluid", "Dark-Matter-Slurry", "Depleted-Uranium", "Dopamine-Buffer", "Entropy-Foam",
            "Enzymatic-Plastic", "Flux-Shielding", "Fused-Quartz", "Gallium-Core", "Graphene-Mesh", "Graviton-Dust",
            "HE-Ceramic", "Hafnium-Silicate", "Hemoglobin-Coolant", "Ionic-Plasma", "Iridium-Lattice", "Keratin-Reinforcement",
            "Liquid-Crystal-Polymer", "Liquid-Mercury", "Magnesium-Lithium", "Memory-Shape-Nitinol", "Metamaterial-Glass",
            "Mycelium-Wiring", "Nanite-Resin", "Neural-Fiber-Optic", "Neuro-Elastic", "Neutronium-Sliver", "Niobium-Tin",
            "Osmium-Plating", "Palladium-Foam", "Phase-Carbon", "Photon-Crystal", "Photosynthetic-Film", "Quark-Gluon-Plasma",
            "Reactive-Polymer", "Rhodium-Mirror", "Singularity-Shard", "Solenoid-Copper", "Super-Alloy-X", "Superconducting-Yttrium",
            "Synaptic-Gold", "Synthetic-Diamond", "Tachyon-Glass", "Tantalum-Capacitor", "Titanium-Aluminide", "Tungsten-Carbide",
            "Vantablack-Coating", "Vitreous-Carbon", "Void-Residue", "Zero-Point-Solid", "Zirconium-Dioxide",
        });

        /// <summary>Keys C0..FF: the first digit is the family (C abyssal, D crystal, E volcanic,
        /// F digital), so a key's value modulo 64 falls in its family's sixteen (Nature.Group).</summary>
        public static readonly OrderedTable BIOMES_GEN2 = Hex2(0xC0, new[]
        {
            "Abyssal-Trench", "Bioluminescent-Shelf", "Brine-Pool", "Coral-Graveyard", "Deep-Scrap-Heap", "Hydrothermal-Vent",
            "Kelp-Forest-Echo", "Methane-Ice-Flow", "Obsidian-Shore", "Oceanic-Rift", "Pressure-Ridge", "Salt-Flat-Void",
            "Sulfuric-Vent", "Sunless-Sea", "Thermal-Plume", "Tidal-Null-Zone",
            "Amethyst-Grotto", "Crystal-Womb", "Crystalline-Spires", "Diamond-Dust-Plain", "Emerald-Basin", "Fractal-Forest",
            "Geode-Cavern", "Glass-Canyon", "Mirror-Lake", "Obsidian-Plateau", "Prism-Desert", "Quartz-Valley",
            "Refractive-Peak", "Ruby-Mountain", "Sapphire-Crag", "Silica-Storm",
            "Ash-Desert", "Basalt-Column", "Cinder-Crater", "Ember-Plain", "Igneous-Rock", "Lava-Tube",
            "Magma-Lake", "Obsidian-Flow", "Pumice-Field", "Pyroclastic-Flow", "Slag-Heap", "Soot-Canopy",
            "Sulfur-Coast", "Sulfur-Spring", "Thermal-Spring", "Volcanic-Rift",
            "Binary-Graveyard", "Buffer-Zone", "Cache-Dump", "Corrupted-Sector", "Data-Ghost-Town", "Empty-Server-Room",
            "Fragmented-Sectors", "Ghost-Outpost", "Irradiated-Tundra", "Latency-Desert", "Logic-Void", "Packet-Loss-Plain",
            "Ping-Spike-Valley", "Signal-Lost-Zone", "Static-Mist", "System-Error-Wilds",
        });

        /// <summary>
        /// Sixteen jitters, keyed 0 to F and also alphabetical; the synthesis lines name two of
        /// them, as [#jitA#] and [#jitB#].
        /// </summary>
        public static readonly OrderedTable JITTERS_GEN2 = Hex1(new[]
        {
            "Buffer-Overflow", "Chromatic-Aberration", "Clock-Sync-Drift", "FPS-Drop", "Frame-Rate-Drop", "L3-Cache-Desync",
            "Limb-Lag", "Logic-Loop", "Memory-Leak", "Packet-Burst", "Shadow-Leak", "Texture-Smear", "Thermal-Throttling",
            "V-Sync-Tear", "Vertex-Explosion", "Voltage-Spike",
        });

        // ---- the synthesis log ----
        public static readonly OrderedTable SYNTH_POOL_GEN2 = Hex1(new[]
        {
            "Synthesis: a [#mat#] lattice is laid down in [#p_hex#].",
            "The shell takes on [#mat#], tinted [#s_hex#].",
            "Trace colour [#a_hex#] settles into the seams.",
            "A [#jitA#] ripples through the first frames.",
            "The frame steadies despite a [#jitB#].",
            "Stability check: [#mat#] holds under load.",
            "Sensors calibrate against the [#bio#].",
            "Resonance locks at [#p_hex#].",
            "The outer layer cures to [#s_hex#].",
            "Core temperature falls; [#mat#] sets.",
            "A stray [#jitA#] is quarantined.",
            "Signal from the [#bio#] threads the nerves.",
            "The limbs answer, slowed by a [#jitB#].",
            "Pigment pass: [#a_hex#] over [#p_hex#].",
            "Integrity verified in [#mat#].",
            "The entity opens its eyes on the [#bio#].",
        });

        /// <summary>
        /// Extra synthesis lines exist for four body plans only, each a four-line Hex1 table keyed
        /// 0 to 3. For any other form the dictionary indexer throws KeyNotFoundException, so a
        /// lookup needs TryGetValue or ContainsKey, and keys must match form names exactly, case
        /// included.
        /// </summary>
        public static readonly Dictionary<string, OrderedTable> SYNTH_POOL_BY_FORM_GEN2 = new Dictionary<string, OrderedTable>
        {
            ["Aerial"] = Hex1(new[]
            {
                "Wing membranes of [#mat#] unfold, veined [#s_hex#].",
                "Lift test over the [#bio#]: stable.",
                "A [#jitA#] shivers along the flight feathers.",
                "The glide settles at [#p_hex#].",
            }),
            ["Serpentine"] = Hex1(new[]
            {
                "Segment after segment of [#mat#] links into a spine.",
                "The coil tightens, banded [#s_hex#].",
                "A [#jitB#] runs the length of the body.",
                "Scales catch the light of the [#bio#].",
            }),
            ["Monolithic"] = Hex1(new[]
            {
                "Slabs of [#mat#] settle into one mass.",
                "The bulk cools to [#p_hex#].",
                "A [#jitA#] cracks and is sealed.",
                "It stands like a stone of the [#bio#].",
            }),
            ["Amorphous"] = Hex1(new[]
            {
                "[#mat#] flows without a fixed shape.",
                "The mass pulses [#s_hex#] and [#a_hex#].",
                "A [#jitB#] blurs its edges.",
                "It pools like the waters of the [#bio#].",
            }),
        };

        /// <summary>
        /// Each template pairs a mild line with a severe one for the same slot, the second worded
        /// as an escalation of the first. Only four slot keys have a template.
        /// </summary>
        public static readonly Dictionary<string, LogTemplate> LOG_TEMPLATES_GEN2 = new Dictionary<string, LogTemplate>
        {
            ["S3"] = new LogTemplate("Diagnostic: minor [#jitA#] logged.", "WARNING: [#jitA#] cascading through the frame."),
            ["S6"] = new LogTemplate("Environment: the [#bio#] is quiet.", "Environment: the [#bio#] presses hard on the shell."),
            ["S7"] = new LogTemplate("Secondary fault: [#jitB#], contained.", "Secondary fault: [#jitB#] spreading; rerouting."),
            ["S9"] = new LogTemplate("Material audit: [#mat#] within tolerance.", "Material audit: [#mat#] strained past tolerance."),
        };

        // ---- the lore (Lore.LoreSynth) ----
        public static readonly string[] LORE_GENESIS =
        {
            "[NAME] was compiled in the [BIOME] from a shard of [MATERIAL], a [RARITY] [CLASS] no archive had listed before.",
            "When the [CATALYST] swept the [BIOME], [NAME] woke inside a shell of [MATERIAL].",
            "The archive first heard [NAME] as static from the [BIOME]; the [CATALYST] gave the static a body.",
            "[NAME], a [CLASS] of [RARITY] stock, rose out of the [BIOME] already knowing its name.",
        };
        /// <summary>
        /// LORE_GENESIS, LORE_BODY, LORE_FLAW and LORE_COMBAT hold four templates each, and
        /// LORE_HAB and LORE_DOC three. Their slots are capital words in brackets such as [FORM]
        /// and [JITA], unlike the [#mat#] style of the synthesis lines.
        /// </summary>
        public static readonly string[] LORE_BODY =
        {
            "Its [FORM] frame is wrapped in [MATERIAL].",
            "It moves on a [FORM] frame that hums when it thinks.",
            "Its [FORM] body was shaped for [TASKDESC].",
            "Every joint of its [FORM] body carries a trace of the [CATALYST].",
        };
        public static readonly string[] LORE_FLAW =
        {
            "A [JITA] still flickers in its oldest code.",
            "It has never shaken off a [JITB].",
            "Under strain a [JITA] and a [JITB] fight for its attention.",
            "Its makers left a [JITB] they could not patch.",
        };
        /// <summary>
        /// Combat lines end without a stop, and each LORE_IMMUNELINE entry opens with a comma or
        /// semicolon and ends with one, so joined they read as one sentence, e.g. "It fights
        /// [PERS], resistant to [RESIST], exposed to [WEAK], immune to [IMMUNE]."
        /// </summary>
        public static readonly string[] LORE_COMBAT =
        {
            "In a fight it is [PERS], shrugging off [RESIST] but wary of [WEAK]",
            "It fights [PERS], resistant to [RESIST], exposed to [WEAK]",
            "Rivals learn that it is [PERS] and that [WEAK] is its weakness, [RESIST] its shield",
            "It meets every challenge [PERS], trusting its [RESIST] hide and fearing [WEAK]",
        };
        public static readonly string[] LORE_IMMUNELINE =
        {
            ", and [IMMUNE] passes through it harmlessly.",
            "; [IMMUNE] does not touch it at all.",
            ", immune to [IMMUNE].",
        };
        /// <summary>
        /// Keyed by every name in VOICE_REGISTER_TABLE, with two lines each, all ending in a quoted
        /// [SIG]. A new register needs an entry here and in LORE_CLOSE, or the indexer throws for
        /// it.
        /// </summary>
        public static readonly Dictionary<string, string[]> LORE_VOICE_FP = new Dictionary<string, string[]>
        {
            ["CLINICAL"] = new[] { "It reports on itself in short, exact lines: \"[SIG]\"", "Its logs read like a lab's: precise, cold, complete. \"[SIG]\"" },
            ["POETIC"] = new[] { "It speaks in images, half song: \"[SIG]\"", "Its words drift like the [BIOME] at dusk: \"[SIG]\"" },
            ["MILITARY"] = new[] { "It speaks in orders and confirmations: \"[SIG]\"", "Its every report ends the same: \"[SIG]\"" },
            ["WHIMSICAL"] = new[] { "It chatters and hums between tasks: \"[SIG]\"", "It tells jokes nobody taught it: \"[SIG]\"" },
            ["ARCHAIC"] = new[] { "It speaks like an old manuscript: \"[SIG]\"", "Its speech carries the weight of older archives: \"[SIG]\"" },
            ["GLITCHED"] = new[] { "Its voice skips and repeats: \"[SIG]\"", "Half its words arrive corrupted: \"[SIG]\"" },
        };
        /// <summary>
        /// One closing line per register, under the same six keys as LORE_VOICE_FP.
        /// </summary>
        public static readonly Dictionary<string, string> LORE_CLOSE = new Dictionary<string, string>
        {
            ["CLINICAL"] = "Observation continues.",
            ["POETIC"] = "The song is not finished.",
            ["MILITARY"] = "Standing by.",
            ["WHIMSICAL"] = "It waves, probably.",
            ["ARCHAIC"] = "So it was written.",
            ["GLITCHED"] = "Transmission end-end-end.",
        };
        /// <summary>
        /// Habitat lines pair [BIOME] with either [CATALYST] or [MATERIAL].
        /// </summary>
        public static readonly string[] LORE_HAB =
        {
            "It keeps to the [BIOME], where the ground remembers the [CATALYST].",
            "Its habitat is the [BIOME]; it marks its range with [MATERIAL] fragments.",
            "Out in the [BIOME] it rests in the lee of old [MATERIAL] ruins.",
        };
        /// <summary>
        /// Only the first line uses both [TASK] and [TASKDESC]; the other two use [TASK] alone.
        /// </summary>
        public static readonly string[] LORE_DOC =
        {
            "Directive on file: [TASK] ([TASKDESC]).",
            "Archive note: assigned to [TASK]; field reports pending.",
            "Filed under [TASK]. Handle with the usual care.",
        };

        // ---- the silhouettes (PixelSynth): 32 rows of 32, 'X' filled ----
        public static readonly Dictionary<string, string[]> SIL = BuildSil();

        /// <summary>
        /// Builds the eight silhouettes once, when Tables is first used. Every entry is 32 strings
        /// of 32 characters, read as rows[y][x] with y growing downward, and 'X' marks a filled
        /// cell and '.' an empty one.
        /// </summary>
        static Dictionary<string, string[]> BuildSil()
        {
            var d = new Dictionary<string, string[]>();
            // Each form is a few ellipses (cx, cy, rx, ry) and bars (x0, y0, x1, y1) on the coarse grid.
            d["Bipedal"] = Draw(new[] { E(16, 8, 4, 4), E(16, 16, 6, 6), B(11, 20, 13, 30), B(19, 20, 21, 30), B(9, 13, 11, 20), B(21, 13, 23, 20) });
            // Quadrupedal has a wide body ellipse, a head to the right at x 26, and four leg bars,
            // each three columns wide from row 18 to row 28.
            d["Quadrupedal"] = Draw(new[] { E(16, 15, 10, 5), E(26, 11, 4, 3), B(8, 18, 10, 28), B(13, 18, 15, 28), B(18, 18, 20, 28), B(23, 18, 25, 28) });
            // The wing ellipses, rx 7 centred at x 7 and x 25, reach column 0 and column 31 on row
            // 14, so the wings touch both edges of the grid.
            d["Aerial"] = Draw(new[] { E(16, 15, 4, 6), E(16, 8, 3, 3), E(7, 14, 7, 3), E(25, 14, 7, 3), B(15, 20, 17, 26) });
            // Serpentine is four overlapping ellipses climbing from lower left to upper right,
            // with no bars.
            d["Serpentine"] = Draw(new[] { E(8, 22, 5, 3), E(14, 18, 5, 3), E(20, 14, 5, 3), E(25, 9, 4, 4) });
            // Eight leg bars, each two rows tall, four on each side of the body ellipse.
            d["Arachnoid"] = Draw(new[] { E(16, 16, 6, 5), E(16, 9, 3, 3), B(4, 12, 10, 13), B(22, 12, 28, 13), B(3, 17, 10, 18), B(22, 17, 29, 18), B(4, 22, 10, 23), B(22, 22, 28, 23), B(5, 26, 11, 27), B(21, 26, 27, 27) });
            // Geometric uses bars only. Bars include both corners, so B(9, 9, 23, 23) is a square
            // of 15 cells each way, with smaller bars above and below it.
            d["Geometric"] = Draw(new[] { B(9, 9, 23, 23), B(13, 5, 19, 9), B(13, 23, 19, 27) });
            // Two overlapping bars: a tall slab and a wider band across its middle.
            d["Monolithic"] = Draw(new[] { B(10, 4, 22, 29), B(8, 10, 24, 24) });
            d["Amorphous"] = Draw(new[] { E(16, 18, 11, 8), E(12, 12, 5, 4), E(21, 13, 5, 4) });
            return d;
        }
        /// <summary>
        /// An ellipse is tagged 0. In Bipedal the head E(16, 8, 4, 4) fills columns 12 to 19 on row
        /// 8. Cell 12 has its centre at 12.5, so dx = (12.5 - 16) / 4 = -0.875, and dx² + dy² ≈
        /// 0.78 ≤ 1; cell 11 gives dx = -1.125 and stays empty.
        /// </summary>
        static int[] E(int cx, int cy, int rx, int ry) { return new[] { 0, cx, cy, rx, ry }; }
        /// <summary>
        /// A bar is tagged 1 and gives its corners as cell indices, both ends included.
        /// </summary>
        static int[] B(int x0, int y0, int x1, int y1) { return new[] { 1, x0, y0, x1, y1 }; }
        static string[] Draw(int[][] shapes)
        {
            // A single line buffer is reused for every row, and new string copies it, so filling a
            // later row leaves earlier rows unchanged.
            var rows = new string[32];
            var line = new char[32];
            // Only cells 0 to 31 are visited, so any part of a shape beyond the grid's edge is not
            // drawn.
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    bool on = false;
                    foreach (int[] s in shapes)
                    {
                        // For an ellipse, the cell's centre (x + 0.5, y + 0.5) is offset from the
                        // shape's centre and scaled by the radii; the cell is filled when that
                        // point lies on or inside the unit circle.
                        if (s[0] == 0)
                        {
                            double dx = (x + 0.5 - s[1]) / s[3], dy = (y + 0.5 - s[2]) / s[4];
                            if (dx * dx + dy * dy <= 1) on = true;
                        }
                        else if (x >= s[1] && x <= s[3] && y >= s[2] && y <= s[4]) on = true;
                        // The first shape that covers the cell settles it, so overlaps and the
                        // order of shapes never change the drawing.
                        if (on) break;
                    }
                    line[x] = on ? 'X' : '.';
                }
                rows[y] = new string(line);
            }
            return rows;
        }
    }
}
