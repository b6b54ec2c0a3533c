/*
 * Holds a fixed, in-memory catalogue of cosmetic items and decides which of them a shop shows on a
 * given date. Lookups go through Of, which builds an ordinal id dictionary on first use, or
 * through OfKind, which scans the table in order. Items with a non-null Rot are gated by hashing
 * the item id together with a time key: the ISO week, the month, or the calendar day. The modulus
 * of that hash decides whether the item is available in that period, and owned items bypass the
 * gate. WeeklySpecial hashes only the ISO week to pick one rotating, non-hidden row. OnShelf
 * combines the hidden, price and availability checks. The two lazily built caches, _by and
 * _rotPool, are derived from Rows and never rebuilt, so no call order is required.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Buddies.Data.Market;

namespace Buddies.Data.Market
{
    /// <summary>Cosmetic catalogue plus shelf-rotation helpers.</summary>
    public static class Cosmetics
    {
        /// <summary>
        /// Declared as 720, which matches the number of entries written in Rows below. Nothing in
        /// this class compares it with Rows.Length, so adding or removing a row means editing this
        /// value too.
        /// </summary>
        public const int Count = 720;

        /// <summary>
        /// The whole catalogue, one CosItem per row. Row order matters in two places. Of keeps the
        /// first row when two rows share an Id. WeeklySpecial builds its pool in this order and
        /// indexes into it by hash, so inserting, removing or reordering rotating rows changes
        /// which item every future week maps to. Ids are matched exactly and case-sensitively by Of
        /// and Available, so renaming an Id also reshuffles that item's rotation schedule, because
        /// the Id is part of the hashed key.
        /// </summary>
        private static readonly CosItem[] Rows = new CosItem[]
        {
            new CosItem("frame:circuit", "frame", "circuit", "CIRCUIT FRAME", 540, "PCB traces + corner vias around the card.", null, null, null, null, false, false),
            new CosItem("frame:ornate", "frame", "ornate", "ORNATE FRAME", 1080, "Gilded filigree corners, Balatro-style.", null, null, null, null, false, false),
            new CosItem("frame:holo", "frame", "holo", "HOLO FRAME", 1800, "Iridescent foil edge that shifts hue.", null, null, null, null, false, false),
            new CosItem("frame:neon", "frame", "neon", "NEON TUBE FRAME", 1440, "Glowing neon-tube border that hums.", null, null, null, null, false, false),
            new CosItem("frame:rune", "frame", "rune", "RUNE FRAME", 1620, "Etched glyph-runes along every edge.", null, null, null, null, false, false),
            new CosItem("frame:thermal", "frame", "thermal", "THERMAL FRAME", 1260, "Molten heat-shimmer edge -- Thermal-class.", null, null, null, null, false, false),
            new CosItem("frame:cryo", "frame", "cryo", "CRYO FRAME", 1260, "Frost-lattice crystals creeping inward -- Cryo-class.", null, null, null, null, false, false),
            new CosItem("frame:volt", "frame", "volt", "VOLT FRAME", 1350, "Arcing electric border that crackles -- Volt-class.", null, null, null, null, false, false),
            new CosItem("frame:voidf", "frame", "voidf", "VOID FRAME", 1980, "An event-horizon ring that devours light -- Void-class.", null, null, null, null, false, false),
            new CosItem("frame:plasma", "frame", "plasma", "PLASMA FRAME", 1620, "A superheated plasma corona -- Plasma-class.", null, null, null, null, false, false),
            new CosItem("frame:corrosive", "frame", "corrosive", "CORROSIVE FRAME", 1440, "Acid-etched, dripping corrosion -- Corrosive-class.", null, null, null, null, false, false),
            new CosItem("frame:kinetic", "frame", "kinetic", "KINETIC FRAME", 1350, "Velocity chevrons + motion streaks -- Kinetic-class.", null, null, null, null, false, false),
            new CosItem("frame:gilded", "frame", "gilded", "GILDED RELIC", 2160, "Heavy museum-relic gold with jewelled corners.", null, null, null, null, false, false),
            new CosItem("frame:glitch", "frame", "glitch", "DATAMOSH FRAME", 1800, "An RGB-split corrupted-signal border.", null, null, null, null, false, false),
            new CosItem("frame:bioform", "frame", "bioform", "BIOFORM FRAME", 1530, "Living tendrils that creep around the card.", null, null, null, null, false, false),
            new CosItem("border:gild", "border", "gild", "GILDED VAULT BORDER", 1560, "Museum-grade gold picture frame around the WHOLE card — filigree rails + corner medallions.", "#ffce4a", null, null, null, false, false),
            new CosItem("border:hazard", "border", "hazard", "HAZARD PLATE BORDER", 1140, "Industrial chevron rails + corner bolts framing the whole card.", "#ffd23f", null, null, null, false, false),
            new CosItem("border:holo", "border", "holo", "HOLO RIM BORDER", 1920, "A hue-shifting iridescent rim wrapping the entire card.", "#7cf0ff", null, null, null, false, false),
            new CosItem("border:circuitb", "border", "circuitb", "DEEP CIRCUIT BORDER", 1380, "Live PCB traces + vias running the full card perimeter.", "#39d8e0", null, null, null, false, false),
            new CosItem("border:voidglass", "border", "voidglass", "VOIDGLASS BORDER", 2100, "Obsidian bevel with an event-horizon glow around the card.", "#b06cff", null, null, null, false, false),
            new CosItem("border:laurel", "border", "laurel", "CURATOR'S LAUREL", 1740, "Engraved laurel corners in jade + gold — the collector’s mark.", "#34d99a", null, null, null, false, false),
            new CosItem("theme:vapor", "theme", "vapor", "VAPOR THEME", 1350, "Synthwave magenta + cyan palette.", null, "#2a1040|#ff4fd8|#36e0ff", null, null, false, false),
            new CosItem("theme:mono", "theme", "mono", "MONO BLUEPRINT", 1350, "Cold blueprint cyan-on-navy palette.", null, "#081826|#1f9bd6|#7fe3ff", null, null, false, false),
            new CosItem("theme:ember", "theme", "ember", "EMBER THEME", 1530, "Volcanic amber + ember-red palette.", null, "#2a0f08|#ff7a3c|#ffce4a", null, null, false, false),
            new CosItem("theme:toxic", "theme", "toxic", "TOXIC THEME", 1530, "Corrosive acid-green + violet palette.", null, "#0a1f10|#8ae84e|#b06cff", null, null, false, false),
            new CosItem("theme:abyssal", "theme", "abyssal", "ABYSSAL THEME", 1710, "Deep-sea teal + bioluminescent glow.", null, "#04141c|#1fb0c8|#7cf0e0", null, null, false, false),
            new CosItem("theme:solar", "theme", "solar", "SOLAR FLARE", 1620, "Warm gold + sunburst orange UI.", null, "#241400|#ffae2e|#ffe08a", null, null, false, false),
            new CosItem("theme:glacier", "theme", "glacier", "GLACIER THEME", 1620, "Pale arctic ice-blue + white frost.", null, "#0a1a24|#5fd0ff|#dff4ff", null, null, false, false),
            new CosItem("theme:sakura", "theme", "sakura", "SAKURA THEME", 1710, "Soft blossom pink + plum dusk.", null, "#1f0f1c|#ff8ad0|#ffd0ec", null, null, false, false),
            new CosItem("theme:mecha", "theme", "mecha", "MECHA THEME", 1800, "Industrial gunmetal + hazard yellow.", null, "#16191e|#9aa7b4|#ffd23f", null, null, false, false),
            new CosItem("theme:void", "theme", "voidt", "VOID THEME", 1890, "Near-black with violet event-horizon glow.", null, "#08060f|#7c5cff|#c9a3ff", null, null, false, false),
            new CosItem("theme:crimson", "theme", "crimson", "CRIMSON THEME", 1800, "Blood-red command palette, high alert.", null, "#1c0608|#ff5d6c|#ffb3ba", null, null, false, false),
            new CosItem("theme:jade", "theme", "jade", "JADE THEME", 1710, "Imperial jade-green palette.", null, "#06140e|#34d99a|#bff0d8", null, null, false, false),
            new CosItem("badge:core", "badge", "core", "CORE SIGIL", 720, "A pulsing reactor mark beside your handle.", "#46e08a", null, "◉", null, false, false),
            new CosItem("badge:skull", "badge", "skull", "BREACH SKULL", 1260, "Earned-look corruption crest for your profile.", "#ff5d6c", null, "☠", null, false, false),
            new CosItem("badge:crown", "badge", "crown", "ARCHON CROWN", 2340, "Gilded crown for operators who hoard rarities.", "#ffce4a", null, "♛", null, false, false),
            new CosItem("badge:bolt", "badge", "bolt", "VOLT MARK", 990, "A charged lightning sigil.", "#ffd23f", null, "⚡", null, false, false),
            new CosItem("badge:star", "badge", "star", "NOVA STAR", 1800, "A radiant collapsing-star crest.", "#7cf0ff", null, "✹", null, false, false),
            new CosItem("badge:flame", "badge", "flame", "EMBER CREST", 1440, "A burning ember mark for veterans.", "#ff7a3c", null, "♨", null, false, false),
            new CosItem("badge:snow", "badge", "snow", "CRYO SIGIL", 1440, "A frozen lattice crest.", "#7cf0ff", null, "❄", null, false, false),
            new CosItem("badge:nucleus", "badge", "nucleus", "NUCLEUS MARK", 1620, "An orbiting nucleus crest.", "#46e08a", null, "⚛", null, false, false),
            new CosItem("badge:balance", "badge", "balance", "BALANCE CREST", 1890, "A duality sigil for the disciplined.", "#dff1ff", null, "☯", null, false, false),
            new CosItem("badge:flower", "badge", "flowerb", "BLOOM CREST", 1530, "A blossoming crest of renewal.", "#ff8ad0", null, "❀", null, false, false),
            new CosItem("token:cube", "token", "cube", "DATA CUBE", 450, "A spinning collectible token for your shelf.", "#39d8e0", null, "⬛", null, false, false),
            new CosItem("token:prism", "token", "prism", "PRISM SHARD", 810, "Refractive shard token — pure flair.", "#b06cff", null, "◆", null, false, false),
            new CosItem("token:gear", "token", "gear", "COG TOKEN", 630, "A turning brass cog for the collector.", "#ffce4a", null, "⚙", null, false, false),
            new CosItem("token:atom", "token", "atom", "ATOM CORE", 1170, "An orbiting atom token, ever-spinning.", "#46e08a", null, "⚛", null, false, false),
            new CosItem("token:eye", "token", "eye", "WATCHER EYE", 1350, "An all-seeing sentinel token.", "#ff5d6c", null, "◉", null, false, false),
            new CosItem("token:hex", "token", "hex", "HEX CHIP", 540, "A hexagonal circuit chip token.", "#39d8e0", null, "⬢", null, false, false),
            new CosItem("token:nova", "token", "nova", "NOVA TOKEN", 990, "A glittering star shard token.", "#ffce4a", null, "✸", null, false, false),
            new CosItem("token:bloom", "token", "bloom", "BLOOM TOKEN", 900, "A slow-blooming blossom token.", "#ff8ad0", null, "❀", null, false, false),
            new CosItem("token:moon", "token", "moon", "LUNAR TOKEN", 1080, "A waxing crescent token.", "#9fd0ff", null, "☾", null, false, false),
            new CosItem("token:charge", "token", "charge", "CHARGE TOKEN", 810, "A crackling charge token.", "#ffd23f", null, "⚡", null, false, false),
            new CosItem("music:sunrise", "music", "sunrise", "SUNRISE PACK", 1080, "Uplifting synthpop — bright major plucks + chords.", "#ffce4a", null, null, null, false, false),
            new CosItem("music:arcade", "music", "arcade", "ARCADE PACK", 1170, "Happy chiptune — bouncy square-wave melodies.", "#46e08a", null, null, null, false, false),
            new CosItem("music:tropic", "music", "tropic", "TROPIC PACK", 1260, "Tropical house — swung marimba + warm bass.", "#39d8e0", null, null, null, false, false),
            new CosItem("music:pfunk", "music", "pfunk", "P-FUNK PACK", 1290, "Deep parliament groove — fat sub bass, lazy swing, talkbox squares.", "#c77bff", null, null, null, false, false),
            new CosItem("music:discof", "music", "discof", "DISCO FUNK PACK", 1320, "Four-on-the-floor mirrorball funk — octave bass + string stabs.", "#ff8ad0", null, null, null, false, false),
            new CosItem("music:acidf", "music", "acidf", "ACID FUNK PACK", 1350, "Squelchy 303-style resonant funk — fast, wet and weird.", "#8ae84e", null, null, null, false, false),
            new CosItem("music:slowjam", "music", "slowjam", "SLOW JAM PACK", 1290, "Late-night boom bap — dusty keys, soft vinyl, a lazy flute hook.", "#ff9a6a", null, null, null, false, false),
            new CosItem("music:electrof", "music", "electrof", "ELECTRO FUNK PACK", 1380, "Robot street funk — snapping squares over vocoder pads.", "#39e0d0", null, null, null, false, false),
            new CosItem("music:galaxy", "music", "galaxy", "GALAXY PACK", 1440, "Euphoric trance — soaring supersaw leads.", "#b06cff", null, null, null, false, false),
            new CosItem("music:funk", "music", "funk", "FUNK PACK", 1350, "Funky bounce — syncopated bass + bright stabs.", "#ff5d6c", null, null, null, false, false),
            new CosItem("music:crystal", "music", "crystal", "CRYSTAL PACK", 1440, "Crystal bells — airy sine chimes, bright + open.", "#7cf0ff", null, null, null, false, false),
            new CosItem("music:retro", "music", "retro", "RETRO PACK", 1440, "Happy synthwave — nostalgic major-key drive.", "#ff8ad0", null, null, null, false, false),
            new CosItem("music:bounce", "music", "bounce", "BOUNCE PACK", 1530, "Bouncy hip hop — swung drums, marimba and a xylophone hook.", "#8ae84e", null, null, null, false, false),
            new CosItem("music:aurora", "music", "aurora", "AURORA PACK", 1530, "Dreamy ambient-pop — soft, warm, soothing.", "#9fd0ff", null, null, null, false, false),
            new CosItem("music:cosmic", "music", "cosmic", "COSMIC PACK", 1710, "Cosmic uplift — soaring, wide, euphoric.", "#b06cff", null, null, null, false, false),
            new CosItem("border:ember", "border", "ember", "MOLTEN RAIL BORDER", 1320, "A cooling magma seam runs the card perimeter.", "#ff7a3c", null, null, null, false, false),
            new CosItem("border:frost", "border", "frost", "PERMAFROST BORDER", 1320, "Crystalline ice growth frames the whole card.", "#9fdcff", null, null, null, false, false),
            new CosItem("border:serpent", "border", "serpent", "SCALEBOUND BORDER", 1680, "Overlapping serpent scales armour the card edge.", "#46e08a", null, null, null, false, false),
            new CosItem("border:onyx", "border", "onyx", "ONYX EXECUTIVE", 1860, "Minimal black-and-gold pinstripe — quiet luxury.", "#ffce4a", null, null, null, false, false),
            new CosItem("badge:sigma", "badge", "sigma", "SIGMA SEAL", 780, "Sum-of-all-parts operator mark.", "#7fd0ff", null, "Σ", null, false, false),
            new CosItem("badge:omega", "badge", "omega", "OMEGA MARK", 1560, "The last word in any argument.", "#ff5d6c", null, "Ω", null, false, false),
            new CosItem("badge:delta", "badge", "delta", "DELTA WING", 900, "For operators who only move forward.", "#46e08a", null, "Δ", null, false, false),
            new CosItem("badge:aegis", "badge", "aegis", "AEGIS PLATE", 1440, "Shield crest of the unbreachable.", "#39d8e0", null, "⛨", null, false, false),
            new CosItem("badge:maltese", "badge", "maltese", "VOID CROSS", 1260, "Order of the deep archive.", "#b06cff", null, "✠", null, false, false),
            new CosItem("badge:anchor", "badge", "anchor", "ABYSSAL ANCHOR", 1020, "Holds fast in any signal storm.", "#5b8cff", null, "⚓", null, false, false),
            new CosItem("badge:comet", "badge", "comet", "COMET TRAIL", 1140, "Arrived fast. Leaving faster.", "#ffce4a", null, "☄", null, false, false),
            new CosItem("badge:yin", "badge", "yin", "EQUILIBRIUM", 1320, "Perfectly balanced win rate energy.", "#dff0ff", null, "☯", null, false, false),
            new CosItem("badge:knight", "badge", "knight", "GAMBIT KNIGHT", 1500, "Moves nobody sees coming.", "#ff9e4a", null, "♞", null, false, false),
            new CosItem("badge:jove", "badge", "jove", "JOVIAN CREST", 2100, "Planetary-scale collector energy.", "#ffd23f", null, "♃", null, false, false),
            new CosItem("token:die", "token", "die", "QUANTUM DIE", 570, "Every face at once until you look.", "#7fd0ff", null, "⚄", null, false, false),
            new CosItem("token:swords", "token", "swords", "DUELIST MARK", 840, "Crossed blades of the arena regular.", "#ff5d6c", null, "⚔", null, false, false),
            new CosItem("token:note", "token", "note", "RESONANCE NOTE", 510, "A frozen bar of synthesis music.", "#b06cff", null, "♫", null, false, false),
            new CosItem("token:leaf", "token", "leaf", "LUCK LEAF", 690, "Statistically insignificant. Emotionally vital.", "#46e08a", null, "☘", null, false, false),
            new CosItem("token:king", "token", "king", "SOVEREIGN PIECE", 960, "The board bows eventually.", "#ffce4a", null, "♚", null, false, false),
            new CosItem("token:florette", "token", "florette", "DATA FLORETTE", 600, "Ornamental bloom grown from stray bits.", "#ff8ad8", null, "❀", null, false, false),
            new CosItem("token:spool", "token", "spool", "TAPE SPOOL", 630, "Backup of a backup of a backup.", "#8fa8c8", null, "✇", null, false, false),
            new CosItem("token:benzene", "token", "benzene", "HEX RING", 720, "Aromatic. Stable. Collectible.", "#39d8e0", null, "⌬", null, false, false),
            new CosItem("token:sol", "token", "sol", "SOL MARK", 780, "A pocket sun for dark habitats.", "#ffd23f", null, "☉", null, false, false),
            new CosItem("token:crescent", "token", "crescent", "CRESCENT SHARD", 660, "Moonlight, archived.", "#c8d8ff", null, "☽", null, false, false),
            new CosItem("music:midnight", "music", "midnight", "MIDNIGHT PACK", 1140, "Slow neon noir — deep subs + airy pads.", "#7c6cff", null, null, null, false, false),
            new CosItem("music:circuit", "music", "circuit", "CIRCUIT PACK", 1200, "Precise techno pulses — machine groove.", "#39d8e0", null, null, null, false, false),
            new CosItem("music:meadow", "music", "meadow", "MEADOW PACK", 1050, "Soft pastoral plucks — a calm biome.", "#8ae84e", null, null, null, false, false),
            new CosItem("music:vandal", "music", "vandal", "VANDAL PACK", 1260, "Gritty breakbeat swagger.", "#ff8a3f", null, null, null, false, false),
            new CosItem("music:cathedral", "music", "cathedral", "CATHEDRAL PACK", 1350, "Vast reverberant organ-space.", "#c9a3ff", null, null, null, false, false),
            new CosItem("music:tide", "music", "tide", "TIDE PACK", 1080, "Rolling ocean swells in minor sevenths.", "#5b8cff", null, null, null, false, false),
            new CosItem("music:ronin", "music", "ronin", "RONIN PACK", 1290, "Pentatonic wanderer — koto-like plucks.", "#ff5d6c", null, null, null, false, false),
            new CosItem("music:parade", "music", "parade", "PARADE PACK", 1110, "Marching brass-adjacent celebration.", "#ffd23f", null, null, null, false, false),
            new CosItem("music:hollow", "music", "hollow", "HOLLOW PACK", 1230, "Sparse dark ambient — for deep archives.", "#8fa8c8", null, null, null, false, false),
            new CosItem("music:comet2", "music", "comet2", "COMET PACK", 1320, "Accelerating arps that never quite land.", "#7fd0ff", null, null, null, false, false),
            new CosItem("theme:noir", "theme", "noir", "NOIR THEME", 1380, "Ink black + silver rain.", null, "#07080c|#8fa0b8|#e8f0ff", null, null, false, false),
            new CosItem("theme:reef", "theme", "reef", "REEF THEME", 1350, "Warm coral shallows + lagoon teal.", null, "#241012|#ff7a68|#3be0c8", null, null, false, false),
            new CosItem("theme:royal", "theme", "royal", "ROYAL THEME", 1440, "Deep violet velvet + gold leaf.", null, "#160a2e|#8b5cf6|#ffce4a", null, null, false, false),
            new CosItem("theme:harvest", "theme", "harvest", "HARVEST THEME", 1290, "Amber fields + late-sun bronze.", null, "#1e1206|#e09a2a|#ffe08a", null, null, false, false),
            new CosItem("theme:mint", "theme", "mint", "MINT THEME", 1260, "Cool spearmint + porcelain white.", null, "#08201a|#3be0a8|#e8fff6", null, null, false, false),
            new CosItem("theme:storm", "theme", "storm", "STORM THEME", 1410, "Thundercloud slate + lightning gold.", null, "#10141e|#5b7cb8|#ffd23f", null, null, false, false),
            new CosItem("theme:rust", "theme", "rust", "RUST THEME", 1320, "Oxidised iron + salvage teal.", null, "#1c0e08|#c05a2a|#3bc8b0", null, null, false, false),
            new CosItem("theme:orchid", "theme", "orchid", "ORCHID THEME", 1380, "Hothouse magenta + leaf shadow.", null, "#1a0a1e|#e04fd8|#8ae84e", null, null, false, false),
            new CosItem("theme:aurora2", "theme", "aurora2", "BOREALIS THEME", 1500, "Polar night + curtain green-violet.", null, "#050d18|#46e08a|#b06cff", null, null, false, false),
            new CosItem("theme:paper", "theme", "paper", "BLUEPRINT PAPER", 1470, "Drafting-table indigo + chalk white.", null, "#0e1c3a|#4a7cc8|#eef4ff", null, null, false, false),
            new CosItem("frame:lace", "frame", "lace", "FILAMENT LACE FRAME", 900, "Fine dotted double-rail lace.", null, null, null, null, false, false),
            new CosItem("frame:shatter", "frame", "shatter", "SHATTERGLASS FRAME", 1140, "Angular fracture lines around the window.", null, null, null, null, false, false),
            new CosItem("frame:scanline", "frame", "scanline", "SCANLINE FRAME", 1020, "Live CRT scanlines sweep the portrait.", null, null, null, null, false, false),
            new CosItem("frame:dune", "frame", "dune", "DUNE FRAME", 960, "Layered desert strata rise from the base.", null, null, null, null, false, false),
            new CosItem("frame:coil", "frame", "coil", "INDUCTION COIL FRAME", 1080, "Copper coil loops wind the side rails.", null, null, null, null, false, false),
            new CosItem("frame:starfld", "frame", "starfld", "STARFIELD FRAME", 1260, "A twinkling starfield rims the window.", null, null, null, null, false, false),
            new CosItem("frame:brutal", "frame", "brutal", "BRUTALIST FRAME", 1050, "Massive poured-concrete corner slabs.", null, null, null, null, false, false),
            new CosItem("frame:ink", "frame", "ink", "INKBRUSH FRAME", 1170, "A single confident brush stroke wraps the window.", null, null, null, null, false, false),
            new CosItem("frame:pulse", "frame", "pulse", "PULSE FRAME", 1290, "A breathing glow ring synced to the archive.", null, null, null, null, false, false),
            new CosItem("frame:ticker", "frame", "ticker", "TICKER FRAME", 1110, "Marching-ants dashes circulate the border.", null, null, null, null, false, false),
            new CosItem("finish:foil", "finish", "foil", "FOIL FINISH", 1020, "Classic rainbow foil sweep across the entity window.", null, null, null, null, false, false),
            new CosItem("finish:holo", "finish", "holo", "HOLO FINISH", 1560, "Conic hologram shimmer that rotates as it breathes.", null, null, null, null, false, false),
            new CosItem("finish:chrome", "finish", "chrome", "CHROME FINISH", 1290, "Liquid-metal sheen banding, cold and mirror-bright.", null, null, null, null, false, false),
            new CosItem("finish:ember", "finish", "ember", "EMBER FINISH", 1440, "Smouldering heat-haze glow rising off the portrait.", null, null, null, null, false, false),
            new CosItem("finish:frost", "finish", "frost", "FROST FINISH", 1440, "Crystalline frost glare with a slow aurora drift.", null, null, null, null, false, false),
            new CosItem("finish:voidf", "finish", "voidf", "VOID FINISH", 1920, "Light-swallowing violet sheen from beyond the grid.", null, null, null, null, false, false),
            new CosItem("finish:aurum", "finish", "aurum", "AURUM FINISH", 2100, "Molten gold leaf — the collector’s flex.", null, null, null, null, false, false),
            new CosItem("finish:prism", "finish", "prism", "PRISMATIC FINISH", 2700, "Full-spectrum prismatic wash with drifting sparkle.", null, null, null, null, false, false),
            new CosItem("music:subsonic", "music", "subsonic", "SUBSONIC DEPTH", 1440, "Halftime wobble over a sub you feel in the chassis.", "#6a8cff", null, null, null, false, false),
            new CosItem("music:nightjazz", "music", "nightjazz", "NIGHT CIRCUIT JAZZ", 1380, "Swung walking bass for late-night curation.", "#ffd9a0", null, null, null, false, false),
            new CosItem("music:voidamb", "music", "voidamb", "VOID AMBIENCE", 1320, "Beatless deep-space pads. Pure drift.", "#b08cff", null, null, null, false, false),
            new CosItem("music:anthem", "music", "anthem", "STARFORGE ANTHEM", 1500, "Four-on-the-floor heroics for win streaks.", "#ff8d5c", null, null, null, false, false),
            new CosItem("music:tribal", "music", "tribal", "TRIBAL RELAY", 1380, "Dense ritual percussion from the organic habitats.", "#7cf0c0", null, null, null, false, false),
            new CosItem("doctrine:ironclad", "doctrine", "ironclad", "IRONCLAD DOCTRINE", 1560, "+10% max HP on your entity in every battle.", null, null, "▦", null, false, false),
            new CosItem("doctrine:overch", "doctrine", "overch", "OVERCHARGE DOCTRINE", 1560, "Start every battle with +20 energy banked.", null, null, "⚡\uFE0E", null, false, false),
            new CosItem("doctrine:berserk", "doctrine", "berserk", "BERSERKER DOCTRINE", 1920, "+6% max HP and +12 starting energy. All in.", null, null, "⚔\uFE0E", null, false, false),
            new CosItem("doctrine:warden", "doctrine", "warden", "WARDEN DOCTRINE", 1800, "+14% max HP, -8 starting energy. Outlast them.", null, null, "⛨\uFE0E", null, false, false),
            new CosItem("doctrine:tempo", "doctrine", "tempo", "TEMPO DOCTRINE", 1800, "+28 starting energy, -4% max HP. Strike first.", null, null, "⏱\uFE0E", null, false, false),
            new CosItem("doctrine:balanced", "doctrine", "balanced", "EQUILIBRIUM DOCTRINE", 1680, "+5% max HP and +10 energy. The Curator’s pick.", null, null, "⚖\uFE0E", null, false, false),
            new CosItem("abk:reactor", "backdrop", "reactor", "REACTOR DECK", 900, "Pulsing core-light behind the combatants.", null, null, null, null, false, false),
            new CosItem("abk:abyss", "backdrop", "abyss", "ABYSSAL TRENCH", 900, "Crushing deep-sea gloom with drifting motes.", null, null, null, null, false, false),
            new CosItem("abk:forge", "backdrop", "forge", "VOLCANIC FORGE", 960, "Ember-lit foundry haze.", null, null, null, null, false, false),
            new CosItem("abk:aurora", "backdrop", "aurora", "AURORA FIELD", 1020, "Sheets of polar light over the chamber.", null, null, null, null, false, false),
            new CosItem("abk:gridwar", "backdrop", "gridwar", "WAR GRID", 1020, "Tactical lattice floor, straight from WAR mode.", null, null, null, null, false, false),
            new CosItem("abk:eclipse", "backdrop", "eclipse", "ECLIPSE CHAMBER", 1140, "A ringed black sun presiding over every duel.", null, null, null, null, false, false),
            new CosItem("abk:resonance", "backdrop", "resonance", "RESONANCE CHAMBER", 2970, "Living stage: samples BOTH fighters’ seeds and paints the arena from their palettes — every duel gets its own scene.", null, null, null, null, false, false),
            new CosItem("music:metal", "music", "metal", "IRON LATTICE", 1260, "Phrygian gallop riffs from the foundry decks. Heavy.", "#ff6a4a", null, null, null, false, false),
            new CosItem("music:doom", "music", "doom", "MONOLITH DOOM", 1380, "Crushing half-speed riffs. The monoliths approve.", "#b06aff", null, null, null, false, false),
            new CosItem("music:classical", "music", "classical", "CHAMBER PROTOCOL", 1260, "String-chamber elegance for refined curation.", "#ffd9a0", null, null, null, false, false),
            new CosItem("music:baroque", "music", "baroque", "CLOCKWORK FUGUE", 1380, "Harpsichord runs in strict counterpoint.", "#9fe8c8", null, null, null, false, false),
            new CosItem("wall:circuit", "wall", "circuit", "CIRCUIT BOARD", 780, "Etched trace lattice humming beneath everything.", null, null, null, null, false, false),
            new CosItem("wall:constel", "wall", "constel", "CONSTELLATION", 780, "A star map of every entity never scanned.", null, null, null, null, false, false),
            new CosItem("wall:hexgrid", "wall", "hexgrid", "HEX LATTICE", 840, "Honeycomb containment field, mid-shimmer.", null, null, null, null, false, false),
            new CosItem("wall:waveform", "wall", "waveform", "WAVEFORM", 840, "The entropy pool, visualised as standing waves.", null, null, null, null, false, false),
            new CosItem("wall:orbitals", "wall", "orbitals", "ORBITALS", 900, "Electron shells of an impossible element.", null, null, null, null, false, false),
            new CosItem("wall:glyphrain", "wall", "glyphrain", "GLYPH RAIN", 960, "Falling columns of derivation kernel output.", null, null, null, null, false, false),
            new CosItem("wall:geodesic", "wall", "geodesic", "GEODESIC", 960, "A dome of triangulated void, holding.", null, null, null, null, false, false),
            new CosItem("wall:spores", "wall", "spores", "SPORE DRIFT", 1020, "Organic motes riding thermal columns.", null, null, null, null, false, false),
            new CosItem("wall:bluegrid", "wall", "bluegrid", "DEEP BLUEPRINT", 1020, "Draughtsman’s grid from the first archive.", null, null, null, null, false, false),
            new CosItem("wall:nebula", "wall", "nebula", "NEBULA VEIL", 1140, "Soft ion clouds from the abyssal habitat.", null, null, null, null, false, false),
            new CosItem("badge:bolted", "badge", "bolted", "LIVE-WIRE BADGE", 630, "Do not ground yourself near this operator.", "#ffd23f", null, "⚡\uFE0E", null, false, false),
            new CosItem("badge:eye", "badge", "eye", "ALL-SEEING BADGE", 690, "Nothing in the catalogue escapes you.", "#b08cff", null, "◉", null, false, false),
            new CosItem("token:dice", "token", "dice", "ENTROPY DIE", 510, "Every face reads differently each time.", null, null, "⚄", null, false, false),
            new CosItem("token:key", "token", "key", "SOUL KEY TOKEN", 570, "A keepsake cast from your first derivation.", null, null, "⸙", null, false, false),
            new CosItem("token:moth", "token", "moth", "GRID MOTH", 630, "Drawn to the brightest wordmark.", null, null, "⧗", null, false, false),
            new CosItem("token:core", "token", "core", "CORE SHARD", 690, "A splinter of somebody’s soul core. Ethically sourced.", null, null, "◈", null, false, false),
            new CosItem("token:crownt", "token", "crownt", "TARNISHED CROWN", 780, "Whoever wore it last cashed out at streak nine.", null, null, "♕", null, false, false),
            new CosItem("title:warlordx", "title", "warlordx", "WARLORD", 0, "Earned: 100 victories.", null, null, null, null, true, false),
            new CosItem("title:singularis", "title", "singularis", "SINGULARIS", 0, "Earned: own a Singularity.", null, null, null, null, true, false),
            new CosItem("finish:eclipse", "finish", "eclipse", "ECLIPSE FINISH", 0, "Earned: SURVIVAL chain VI.", null, null, null, null, true, false),
            new CosItem("title:centurion", "title", "centurion", "CENTURION-X", 0, "Earned: 250 victories.", null, null, null, null, true, false),
            new CosItem("title:seedlord", "title", "seedlord", "SEED LORD", 0, "Earned: 100 entities archived.", null, null, null, null, true, false),
            new CosItem("title:octarch", "title", "octarch", "OCTARCH", 0, "Earned: all eight forms held at once.", null, null, null, null, true, false),
            new CosItem("title:gridrunner", "title", "gridrunner", "GRIDRUNNER", 450, "You move through the lattice like it owes you bits.", null, null, null, null, false, false),
            new CosItem("title:archivist", "title", "archivist", "THE ARCHIVIST", 660, "Steward of substrates. Operator of the deep index.", null, null, null, null, false, false),
            new CosItem("title:seedbreaker", "title", "seedbreaker", "SEEDBREAKER", 780, "Entropy bends around your scans.", null, null, null, null, false, false),
            new CosItem("title:voidwalker", "title", "voidwalker", "VOIDWALKER", 900, "Abyssal habitats file complaints when you visit.", null, null, null, null, false, false),
            new CosItem("title:mythhunter", "title", "mythhunter", "MYTH HUNTER", 1020, "Rarity bands brighten when you walk past.", null, null, null, null, false, false),
            new CosItem("title:chainbreaker", "title", "chainbreaker", "CHAINBREAKER", 1140, "SURVIVAL streaks fear the cash-out.", null, null, null, null, false, false),
            new CosItem("title:blitzking", "title", "blitzking", "BLITZ SOVEREIGN", 1140, "Sixteen moves is fifteen more than you need.", null, null, null, null, false, false),
            new CosItem("title:wavelord", "title", "wavelord", "WAVELORD", 1260, "The entropy kernel hums your name.", null, null, null, null, false, false),
            new CosItem("title:sentinel", "title", "sentinel", "ORBITAL SENTINEL", 1380, "Always watching the deck from high ground.", null, null, null, null, false, false),
            new CosItem("title:curatorx", "title", "curatorx", "ARCHIVE-CLASS", 1560, "The A.R.C.H.I.V.E. itself defers to your taxonomy.", null, null, null, null, false, false),
            new CosItem("frame:gxconduitazure", "frame", "gxconduitazure", "AZURE CONDUIT FRAME", 720, "A dashed energy conduit ringing the portrait.", null, null, null, null, false, true),
            new CosItem("frame:gxconduitjade", "frame", "gxconduitjade", "JADE CONDUIT FRAME", 960, "A dashed energy conduit ringing the portrait.", null, null, null, null, false, true),
            new CosItem("frame:gxconduitviolet", "frame", "gxconduitviolet", "VIOLET CONDUIT FRAME", 1200, "A dashed energy conduit ringing the portrait.", null, null, null, null, false, true),
            new CosItem("frame:gxconduitorchid", "frame", "gxconduitorchid", "ORCHID CONDUIT FRAME", 2015, "A dashed energy conduit ringing the portrait.", null, null, null, "weekly", false, true),
            new CosItem("frame:gxconduitsolflare", "frame", "gxconduitsolflare", "SOLFLARE CONDUIT FRAME", 1680, "A dashed energy conduit ringing the portrait.", null, null, null, null, false, true),
            new CosItem("frame:gxlatticeazure", "frame", "gxlatticeazure", "AZURE LATTICE FRAME", 1260, "Twin-wall lattice ring, engineering grade.", null, null, null, "monthly", false, true),
            new CosItem("frame:gxlatticejade", "frame", "gxlatticejade", "JADE LATTICE FRAME", 1140, "Twin-wall lattice ring, engineering grade.", null, null, null, null, false, true),
            new CosItem("frame:gxlatticeviolet", "frame", "gxlatticeviolet", "VIOLET LATTICE FRAME", 1931, "Twin-wall lattice ring, engineering grade.", null, null, null, "mystery", false, true),
            new CosItem("frame:gxlatticeorchid", "frame", "gxlatticeorchid", "ORCHID LATTICE FRAME", 1620, "Twin-wall lattice ring, engineering grade.", null, null, null, null, false, true),
            new CosItem("frame:gxlatticesolflare", "frame", "gxlatticesolflare", "SOLFLARE LATTICE FRAME", 1860, "Twin-wall lattice ring, engineering grade.", null, null, null, null, false, true),
            new CosItem("frame:gxhaloazure", "frame", "gxhaloazure", "AZURE HALO FRAME", 1512, "A soft radiant halo around the window.", null, null, null, "weekly", false, true),
            new CosItem("frame:gxhalojade", "frame", "gxhalojade", "JADE HALO FRAME", 1320, "A soft radiant halo around the window.", null, null, null, null, false, true),
            new CosItem("frame:gxhaloviolet", "frame", "gxhaloviolet", "VIOLET HALO FRAME", 1560, "A soft radiant halo around the window.", null, null, null, null, false, true),
            new CosItem("frame:gxhaloorchid", "frame", "gxhaloorchid", "ORCHID HALO FRAME", 1800, "A soft radiant halo around the window.", null, null, null, null, false, true),
            new CosItem("frame:gxhalosolflare", "frame", "gxhalosolflare", "SOLFLARE HALO FRAME", 2040, "A soft radiant halo around the window.", null, null, null, null, false, true),
            new CosItem("frame:gxrivetazure", "frame", "gxrivetazure", "AZURE RIVETED FRAME", 1260, "Riveted service plating, dotted seam.", null, null, null, null, false, true),
            new CosItem("frame:gxrivetjade", "frame", "gxrivetjade", "JADE RIVETED FRAME", 2100, "Riveted service plating, dotted seam.", null, null, null, "monthly", false, true),
            new CosItem("frame:gxrivetviolet", "frame", "gxrivetviolet", "VIOLET RIVETED FRAME", 2436, "Riveted service plating, dotted seam.", null, null, null, "weekly", false, true),
            new CosItem("frame:gxrivetorchid", "frame", "gxrivetorchid", "ORCHID RIVETED FRAME", 1980, "Riveted service plating, dotted seam.", null, null, null, null, false, true),
            new CosItem("frame:gxrivetsolflare", "frame", "gxrivetsolflare", "SOLFLARE RIVETED FRAME", 2220, "Riveted service plating, dotted seam.", null, null, null, null, false, true),
            new CosItem("frame:gxprismazure", "frame", "gxprismazure", "AZURE PRISM FRAME", 2015, "Hard prismatic edge with a deep inner glow.", null, null, null, "mystery", false, true),
            new CosItem("frame:gxprismjade", "frame", "gxprismjade", "JADE PRISM FRAME", 1680, "Hard prismatic edge with a deep inner glow.", null, null, null, null, false, true),
            new CosItem("frame:gxprismviolet", "frame", "gxprismviolet", "VIOLET PRISM FRAME", 1920, "Hard prismatic edge with a deep inner glow.", null, null, null, null, false, true),
            new CosItem("frame:gxprismorchid", "frame", "gxprismorchid", "ORCHID PRISM FRAME", 2160, "Hard prismatic edge with a deep inner glow.", null, null, null, null, false, true),
            new CosItem("frame:gxprismsolflare", "frame", "gxprismsolflare", "SOLFLARE PRISM FRAME", 3360, "Hard prismatic edge with a deep inner glow.", null, null, null, "weekly", false, true),
            new CosItem("frame:gxpulseazure", "frame", "gxpulseazure", "AZURE PULSE FRAME", 1620, "A breathing ring — fades and returns.", null, null, null, null, false, true),
            new CosItem("frame:gxpulsejade", "frame", "gxpulsejade", "JADE PULSE FRAME", 1860, "A breathing ring — fades and returns.", null, null, null, null, false, true),
            new CosItem("frame:gxpulseviolet", "frame", "gxpulseviolet", "VIOLET PULSE FRAME", 2940, "A breathing ring — fades and returns.", null, null, null, "monthly", false, true),
            new CosItem("frame:gxpulseorchid", "frame", "gxpulseorchid", "ORCHID PULSE FRAME", 2340, "A breathing ring — fades and returns.", null, null, null, null, false, true),
            new CosItem("frame:gxpulsesolflare", "frame", "gxpulsesolflare", "SOLFLARE PULSE FRAME", 2580, "A breathing ring — fades and returns.", null, null, null, null, false, true),
            new CosItem("frame:gxscoreazure", "frame", "gxscoreazure", "AZURE SCORELINE FRAME", 1800, "Etched twin scorelines around the pane.", null, null, null, null, false, true),
            new CosItem("frame:gxscorejade", "frame", "gxscorejade", "JADE SCORELINE FRAME", 2856, "Etched twin scorelines around the pane.", null, null, null, "weekly", false, true),
            new CosItem("frame:gxscoreviolet", "frame", "gxscoreviolet", "VIOLET SCORELINE FRAME", 2280, "Etched twin scorelines around the pane.", null, null, null, null, false, true),
            new CosItem("frame:gxscoreorchid", "frame", "gxscoreorchid", "ORCHID SCORELINE FRAME", 3528, "Etched twin scorelines around the pane.", null, null, null, "mystery", false, true),
            new CosItem("frame:gxscoresolflare", "frame", "gxscoresolflare", "SOLFLARE SCORELINE FRAME", 2760, "Etched twin scorelines around the pane.", null, null, null, null, false, true),
            new CosItem("frame:gxvaultazure", "frame", "gxvaultazure", "AZURE VAULTRING FRAME", 1980, "Heavy vault-door ring. It means business.", null, null, null, null, false, true),
            new CosItem("frame:gxvaultjade", "frame", "gxvaultjade", "JADE VAULTRING FRAME", 2220, "Heavy vault-door ring. It means business.", null, null, null, null, false, true),
            new CosItem("frame:gxvaultviolet", "frame", "gxvaultviolet", "VIOLET VAULTRING FRAME", 2460, "Heavy vault-door ring. It means business.", null, null, null, null, false, true),
            new CosItem("frame:gxvaultorchid", "frame", "gxvaultorchid", "ORCHID VAULTRING FRAME", 3779, "Heavy vault-door ring. It means business.", null, null, null, "weekly", false, true),
            new CosItem("frame:gxvaultsolflare", "frame", "gxvaultsolflare", "SOLFLARE VAULTRING FRAME", 2940, "Heavy vault-door ring. It means business.", null, null, null, null, false, true),
            new CosItem("border:gxauralinecrimson", "border", "gxauralinecrimson", "CRIMSON AURA LINE", 840, "A clean aura tracing the whole card.", null, null, null, null, false, true),
            new CosItem("border:gxauralineaurum", "border", "gxauralineaurum", "AURUM AURA LINE", 1100, "A clean aura tracing the whole card.", null, null, null, null, false, true),
            new CosItem("border:gxauralinecyan", "border", "gxauralinecyan", "CYAN AURA LINE", 1360, "A clean aura tracing the whole card.", null, null, null, null, false, true),
            new CosItem("border:gxauralinecobalt", "border", "gxauralinecobalt", "COBALT AURA LINE", 1620, "A clean aura tracing the whole card.", null, null, null, null, false, true),
            new CosItem("border:gxauralineaurora", "border", "gxauralineaurora", "AURORA AURA LINE", 1880, "A clean aura tracing the whole card.", null, null, null, null, false, true),
            new CosItem("border:gxemberedgecrimson", "border", "gxemberedgecrimson", "CRIMSON EMBER EDGE", 1400, "Edges that smoulder softly.", null, null, null, "weekly", false, true),
            new CosItem("border:gxemberedgeaurum", "border", "gxemberedgeaurum", "AURUM EMBER EDGE", 1764, "Edges that smoulder softly.", null, null, null, "mystery", false, true),
            new CosItem("border:gxemberedgecyan", "border", "gxemberedgecyan", "CYAN EMBER EDGE", 1520, "Edges that smoulder softly.", null, null, null, null, false, true),
            new CosItem("border:gxemberedgecobalt", "border", "gxemberedgecobalt", "COBALT EMBER EDGE", 1780, "Edges that smoulder softly.", null, null, null, null, false, true),
            new CosItem("border:gxemberedgeaurora", "border", "gxemberedgeaurora", "AURORA EMBER EDGE", 2856, "Edges that smoulder softly.", null, null, null, "monthly", false, true),
            new CosItem("border:gxdualrailcrimson", "border", "gxdualrailcrimson", "CRIMSON DUAL RAIL", 1160, "Two-tone rail around the chassis.", null, null, null, null, false, true),
            new CosItem("border:gxdualrailaurum", "border", "gxdualrailaurum", "AURUM DUAL RAIL", 1420, "Two-tone rail around the chassis.", null, null, null, null, false, true),
            new CosItem("border:gxdualrailcyan", "border", "gxdualrailcyan", "CYAN DUAL RAIL", 2352, "Two-tone rail around the chassis.", null, null, null, "weekly", false, true),
            new CosItem("border:gxdualrailcobalt", "border", "gxdualrailcobalt", "COBALT DUAL RAIL", 1940, "Two-tone rail around the chassis.", null, null, null, null, false, true),
            new CosItem("border:gxdualrailaurora", "border", "gxdualrailaurora", "AURORA DUAL RAIL", 2200, "Two-tone rail around the chassis.", null, null, null, null, false, true),
            new CosItem("border:gxghostrimcrimson", "border", "gxghostrimcrimson", "CRIMSON GHOST RIM", 1320, "A rim that is barely there — until it is.", null, null, null, null, false, true),
            new CosItem("border:gxghostrimaurum", "border", "gxghostrimaurum", "AURUM GHOST RIM", 1580, "A rim that is barely there — until it is.", null, null, null, null, false, true),
            new CosItem("border:gxghostrimcyan", "border", "gxghostrimcyan", "CYAN GHOST RIM", 1840, "A rim that is barely there — until it is.", null, null, null, null, false, true),
            new CosItem("border:gxghostrimcobalt", "border", "gxghostrimcobalt", "COBALT GHOST RIM", 2100, "A rim that is barely there — until it is.", null, null, null, null, false, true),
            new CosItem("border:gxghostrimaurora", "border", "gxghostrimaurora", "AURORA GHOST RIM", 3304, "A rim that is barely there — until it is.", null, null, null, "weekly", false, true),
            new CosItem("border:gxhardlinecrimson", "border", "gxhardlinecrimson", "CRIMSON HARDLINE", 2072, "Thick industrial banding.", null, null, null, "monthly", false, true),
            new CosItem("border:gxhardlineaurum", "border", "gxhardlineaurum", "AURUM HARDLINE", 1740, "Thick industrial banding.", null, null, null, null, false, true),
            new CosItem("border:gxhardlinecyan", "border", "gxhardlinecyan", "CYAN HARDLINE", 2000, "Thick industrial banding.", null, null, null, null, false, true),
            new CosItem("border:gxhardlinecobalt", "border", "gxhardlinecobalt", "COBALT HARDLINE", 2260, "Thick industrial banding.", null, null, null, null, false, true),
            new CosItem("border:gxhardlineaurora", "border", "gxhardlineaurora", "AURORA HARDLINE", 2520, "Thick industrial banding.", null, null, null, null, false, true),
            new CosItem("border:gxsoftglowcrimson", "border", "gxsoftglowcrimson", "CRIMSON SOFT GLOW", 1640, "Gentle bloom the whole way round.", null, null, null, null, false, true),
            new CosItem("border:gxsoftglowaurum", "border", "gxsoftglowaurum", "AURUM SOFT GLOW", 2660, "Gentle bloom the whole way round.", null, null, null, "weekly", false, true),
            new CosItem("border:gxsoftglowcyan", "border", "gxsoftglowcyan", "CYAN SOFT GLOW", 2160, "Gentle bloom the whole way round.", null, null, null, null, false, true),
            new CosItem("border:gxsoftglowcobalt", "border", "gxsoftglowcobalt", "COBALT SOFT GLOW", 2420, "Gentle bloom the whole way round.", null, null, null, null, false, true),
            new CosItem("border:gxsoftglowaurora", "border", "gxsoftglowaurora", "AURORA SOFT GLOW", 2680, "Gentle bloom the whole way round.", null, null, null, null, false, true),
            new CosItem("border:gxetchedcrimson", "border", "gxetchedcrimson", "CRIMSON ETCHED", 1800, "Fine etched inner channel.", null, null, null, null, false, true),
            new CosItem("border:gxetchedaurum", "border", "gxetchedaurum", "AURUM ETCHED", 2884, "Fine etched inner channel.", null, null, null, "monthly", false, true),
            new CosItem("border:gxetchedcyan", "border", "gxetchedcyan", "CYAN ETCHED", 3248, "Fine etched inner channel.", null, null, null, "mystery", false, true),
            new CosItem("border:gxetchedcobalt", "border", "gxetchedcobalt", "COBALT ETCHED", 3611, "Fine etched inner channel.", null, null, null, "weekly", false, true),
            new CosItem("border:gxetchedaurora", "border", "gxetchedaurora", "AURORA ETCHED", 2840, "Fine etched inner channel.", null, null, null, null, false, true),
            new CosItem("border:gxstormcrimson", "border", "gxstormcrimson", "CRIMSON STORMWALL", 1960, "A charged perimeter field.", null, null, null, null, false, true),
            new CosItem("border:gxstormaurum", "border", "gxstormaurum", "AURUM STORMWALL", 2220, "A charged perimeter field.", null, null, null, null, false, true),
            new CosItem("border:gxstormcyan", "border", "gxstormcyan", "CYAN STORMWALL", 2480, "A charged perimeter field.", null, null, null, null, false, true),
            new CosItem("border:gxstormcobalt", "border", "gxstormcobalt", "COBALT STORMWALL", 2740, "A charged perimeter field.", null, null, null, null, false, true),
            new CosItem("border:gxstormaurora", "border", "gxstormaurora", "AURORA STORMWALL", 3000, "A charged perimeter field.", null, null, null, null, false, true),
            new CosItem("border:gxregalcrimson", "border", "gxregalcrimson", "CRIMSON REGALIA", 2968, "Ceremonial trim for decorated operators.", null, null, null, "weekly", false, true),
            new CosItem("border:gxregalaurum", "border", "gxregalaurum", "AURUM REGALIA", 2380, "Ceremonial trim for decorated operators.", null, null, null, null, false, true),
            new CosItem("border:gxregalcyan", "border", "gxregalcyan", "CYAN REGALIA", 3695, "Ceremonial trim for decorated operators.", null, null, null, "monthly", false, true),
            new CosItem("border:gxregalcobalt", "border", "gxregalcobalt", "COBALT REGALIA", 2900, "Ceremonial trim for decorated operators.", null, null, null, null, false, true),
            new CosItem("border:gxregalaurora", "border", "gxregalaurora", "AURORA REGALIA", 3160, "Ceremonial trim for decorated operators.", null, null, null, null, false, true),
            new CosItem("finish:gxsheenazure", "finish", "gxsheenazure", "AZURE SHEEN FINISH", 1344, "A single clean light-sweep coat.", null, null, null, "mystery", false, true),
            new CosItem("finish:gxsheenviolet", "finish", "gxsheenviolet", "VIOLET SHEEN FINISH", 1240, "A single clean light-sweep coat.", null, null, null, null, false, true),
            new CosItem("finish:gxsheenorchid", "finish", "gxsheenorchid", "ORCHID SHEEN FINISH", 2128, "A single clean light-sweep coat.", null, null, null, "weekly", false, true),
            new CosItem("finish:gxsheenaurora", "finish", "gxsheenaurora", "AURORA SHEEN FINISH", 1800, "A single clean light-sweep coat.", null, null, null, null, false, true),
            new CosItem("finish:gxsheensolflare", "finish", "gxsheensolflare", "SOLFLARE SHEEN FINISH", 2080, "A single clean light-sweep coat.", null, null, null, null, false, true),
            new CosItem("finish:gxglazeazure", "finish", "gxglazeazure", "AZURE GLAZE FINISH", 1130, "Wet-look glaze over the face.", null, null, null, null, false, true),
            new CosItem("finish:gxglazeviolet", "finish", "gxglazeviolet", "VIOLET GLAZE FINISH", 1410, "Wet-look glaze over the face.", null, null, null, null, false, true),
            new CosItem("finish:gxglazeorchid", "finish", "gxglazeorchid", "ORCHID GLAZE FINISH", 1690, "Wet-look glaze over the face.", null, null, null, null, false, true),
            new CosItem("finish:gxglazeaurora", "finish", "gxglazeaurora", "AURORA GLAZE FINISH", 2758, "Wet-look glaze over the face.", null, null, null, "monthly", false, true),
            new CosItem("finish:gxglazesolflare", "finish", "gxglazesolflare", "SOLFLARE GLAZE FINISH", 3150, "Wet-look glaze over the face.", null, null, null, "weekly", false, true),
            new CosItem("finish:gxscanfoilazure", "finish", "gxscanfoilazure", "AZURE SCANFOIL FINISH", 1300, "Horizontal scan-foil banding.", null, null, null, null, false, true),
            new CosItem("finish:gxscanfoilviolet", "finish", "gxscanfoilviolet", "VIOLET SCANFOIL FINISH", 1580, "Horizontal scan-foil banding.", null, null, null, null, false, true),
            new CosItem("finish:gxscanfoilorchid", "finish", "gxscanfoilorchid", "ORCHID SCANFOIL FINISH", 1860, "Horizontal scan-foil banding.", null, null, null, null, false, true),
            new CosItem("finish:gxscanfoilaurora", "finish", "gxscanfoilaurora", "AURORA SCANFOIL FINISH", 2996, "Horizontal scan-foil banding.", null, null, null, "mystery", false, true),
            new CosItem("finish:gxscanfoilsolflare", "finish", "gxscanfoilsolflare", "SOLFLARE SCANFOIL FINISH", 2420, "Horizontal scan-foil banding.", null, null, null, null, false, true),
            new CosItem("finish:gxpetroazure", "finish", "gxpetroazure", "AZURE PETROLEUM FINISH", 1470, "Oily two-tone slick.", null, null, null, null, false, true),
            new CosItem("finish:gxpetroviolet", "finish", "gxpetroviolet", "VIOLET PETROLEUM FINISH", 2450, "Oily two-tone slick.", null, null, null, "weekly", false, true),
            new CosItem("finish:gxpetroorchid", "finish", "gxpetroorchid", "ORCHID PETROLEUM FINISH", 2030, "Oily two-tone slick.", null, null, null, null, false, true),
            new CosItem("finish:gxpetroaurora", "finish", "gxpetroaurora", "AURORA PETROLEUM FINISH", 2310, "Oily two-tone slick.", null, null, null, null, false, true),
            new CosItem("finish:gxpetrosolflare", "finish", "gxpetrosolflare", "SOLFLARE PETROLEUM FINISH", 3625, "Oily two-tone slick.", null, null, null, "monthly", false, true),
            new CosItem("finish:gxstarfallazure", "finish", "gxstarfallazure", "AZURE STARFALL FINISH", 1640, "A drift of tiny bright points.", null, null, null, null, false, true),
            new CosItem("finish:gxstarfallviolet", "finish", "gxstarfallviolet", "VIOLET STARFALL FINISH", 1920, "A drift of tiny bright points.", null, null, null, null, false, true),
            new CosItem("finish:gxstarfallorchid", "finish", "gxstarfallorchid", "ORCHID STARFALL FINISH", 2200, "A drift of tiny bright points.", null, null, null, null, false, true),
            new CosItem("finish:gxstarfallaurora", "finish", "gxstarfallaurora", "AURORA STARFALL FINISH", 3472, "A drift of tiny bright points.", null, null, null, "weekly", false, true),
            new CosItem("finish:gxstarfallsolflare", "finish", "gxstarfallsolflare", "SOLFLARE STARFALL FINISH", 2760, "A drift of tiny bright points.", null, null, null, null, false, true),
            new CosItem("finish:gxemberglzazure", "finish", "gxemberglzazure", "AZURE EMBERGLOW FINISH", 1810, "Heat rising from the lower edge.", null, null, null, null, false, true),
            new CosItem("finish:gxemberglzviolet", "finish", "gxemberglzviolet", "VIOLET EMBERGLOW FINISH", 2926, "Heat rising from the lower edge.", null, null, null, "mystery", false, true),
            new CosItem("finish:gxemberglzorchid", "finish", "gxemberglzorchid", "ORCHID EMBERGLOW FINISH", 2370, "Heat rising from the lower edge.", null, null, null, null, false, true),
            new CosItem("finish:gxemberglzaurora", "finish", "gxemberglzaurora", "AURORA EMBERGLOW FINISH", 2650, "Heat rising from the lower edge.", null, null, null, null, false, true),
            new CosItem("finish:gxemberglzsolflare", "finish", "gxemberglzsolflare", "SOLFLARE EMBERGLOW FINISH", 2930, "Heat rising from the lower edge.", null, null, null, null, false, true),
            new CosItem("finish:gxcrossfoilazure", "finish", "gxcrossfoilazure", "AZURE CROSSFOIL FINISH", 2772, "Diagonal cross-hatched foil.", null, null, null, "weekly", false, true),
            new CosItem("finish:gxcrossfoilviolet", "finish", "gxcrossfoilviolet", "VIOLET CROSSFOIL FINISH", 2260, "Diagonal cross-hatched foil.", null, null, null, null, false, true),
            new CosItem("finish:gxcrossfoilorchid", "finish", "gxcrossfoilorchid", "ORCHID CROSSFOIL FINISH", 2540, "Diagonal cross-hatched foil.", null, null, null, null, false, true),
            new CosItem("finish:gxcrossfoilaurora", "finish", "gxcrossfoilaurora", "AURORA CROSSFOIL FINISH", 2820, "Diagonal cross-hatched foil.", null, null, null, null, false, true),
            new CosItem("finish:gxcrossfoilsolflare", "finish", "gxcrossfoilsolflare", "SOLFLARE CROSSFOIL FINISH", 3100, "Diagonal cross-hatched foil.", null, null, null, null, false, true),
            new CosItem("finish:gxhalationazure", "finish", "gxhalationazure", "AZURE HALATION FINISH", 2150, "A breathing corner bloom.", null, null, null, null, false, true),
            new CosItem("finish:gxhalationviolet", "finish", "gxhalationviolet", "VIOLET HALATION FINISH", 2430, "A breathing corner bloom.", null, null, null, null, false, true),
            new CosItem("finish:gxhalationorchid", "finish", "gxhalationorchid", "ORCHID HALATION FINISH", 3793, "A breathing corner bloom.", null, null, null, "weekly", false, true),
            new CosItem("finish:gxhalationaurora", "finish", "gxhalationaurora", "AURORA HALATION FINISH", 2990, "A breathing corner bloom.", null, null, null, null, false, true),
            new CosItem("finish:gxhalationsolflare", "finish", "gxhalationsolflare", "SOLFLARE HALATION FINISH", 4578, "A breathing corner bloom.", null, null, null, "mystery", false, true),
            new CosItem("finish:gxveilazure", "finish", "gxveilazure", "AZURE VEIL FINISH", 2320, "A near-invisible tinted veil.", null, null, null, null, false, true),
            new CosItem("finish:gxveilviolet", "finish", "gxveilviolet", "VIOLET VEIL FINISH", 3639, "A near-invisible tinted veil.", null, null, null, "monthly", false, true),
            new CosItem("finish:gxveilorchid", "finish", "gxveilorchid", "ORCHID VEIL FINISH", 2880, "A near-invisible tinted veil.", null, null, null, null, false, true),
            new CosItem("finish:gxveilaurora", "finish", "gxveilaurora", "AURORA VEIL FINISH", 3160, "A near-invisible tinted veil.", null, null, null, null, false, true),
            new CosItem("finish:gxveilsolflare", "finish", "gxveilsolflare", "SOLFLARE VEIL FINISH", 4816, "A near-invisible tinted veil.", null, null, null, "weekly", false, true),
            new CosItem("theme:gxazuredusk", "theme", "gxazuredusk", "AZURE DUSK THEME", 1350, "Full Azure recolour — dusk mood across every screen.", null, "#123a66|#3fa8ff|#7fd0ff", null, null, false, true),
            new CosItem("theme:gxazurenoir", "theme", "gxazurenoir", "AZURE NOIR THEME", 1368, "Full Azure recolour — noir mood across every screen.", null, "#123a66|#3fa8ff|#7fd0ff", null, null, false, true),
            new CosItem("theme:gxcrimsondusk", "theme", "gxcrimsondusk", "CRIMSON DUSK THEME", 1386, "Full Crimson recolour — dusk mood across every screen.", null, "#5a1220|#ff4f5e|#ff9aa4", null, null, false, true),
            new CosItem("theme:gxcrimsonnoir", "theme", "gxcrimsonnoir", "CRIMSON NOIR THEME", 1404, "Full Crimson recolour — noir mood across every screen.", null, "#5a1220|#ff4f5e|#ff9aa4", null, null, false, true),
            new CosItem("theme:gxjadedusk", "theme", "gxjadedusk", "JADE DUSK THEME", 1422, "Full Jade recolour — dusk mood across every screen.", null, "#0e4a34|#34d99a|#8af0c8", null, null, false, true),
            new CosItem("theme:gxjadenoir", "theme", "gxjadenoir", "JADE NOIR THEME", 1440, "Full Jade recolour — noir mood across every screen.", null, "#0e4a34|#34d99a|#8af0c8", null, null, false, true),
            new CosItem("theme:gxaurumdusk", "theme", "gxaurumdusk", "AURUM DUSK THEME", 2041, "Full Aurum recolour — dusk mood across every screen.", null, "#5a4210|#ffce4a|#ffe6a0", null, "weekly", false, true),
            new CosItem("theme:gxaurumnoir", "theme", "gxaurumnoir", "AURUM NOIR THEME", 2066, "Full Aurum recolour — noir mood across every screen.", null, "#5a4210|#ffce4a|#ffe6a0", null, "monthly", false, true),
            new CosItem("theme:gxvioletdusk", "theme", "gxvioletdusk", "VIOLET DUSK THEME", 1494, "Full Violet recolour — dusk mood across every screen.", null, "#32205a|#a06cff|#cfa8ff", null, null, false, true),
            new CosItem("theme:gxvioletnoir", "theme", "gxvioletnoir", "VIOLET NOIR THEME", 1512, "Full Violet recolour — noir mood across every screen.", null, "#32205a|#a06cff|#cfa8ff", null, null, false, true),
            new CosItem("theme:gxcyandusk", "theme", "gxcyandusk", "CYAN DUSK THEME", 1530, "Full Cyan recolour — dusk mood across every screen.", null, "#0e4a4e|#39d8e0|#a0f0f4", null, null, false, true),
            new CosItem("theme:gxcyannoir", "theme", "gxcyannoir", "CYAN NOIR THEME", 1548, "Full Cyan recolour — noir mood across every screen.", null, "#0e4a4e|#39d8e0|#a0f0f4", null, null, false, true),
            new CosItem("theme:gxmagmadusk", "theme", "gxmagmadusk", "MAGMA DUSK THEME", 1566, "Full Magma recolour — dusk mood across every screen.", null, "#5a2410|#ff7a3c|#ffb08a", null, null, false, true),
            new CosItem("theme:gxmagmanoir", "theme", "gxmagmanoir", "MAGMA NOIR THEME", 2217, "Full Magma recolour — noir mood across every screen.", null, "#5a2410|#ff7a3c|#ffb08a", null, "weekly", false, true),
            new CosItem("theme:gxorchiddusk", "theme", "gxorchiddusk", "ORCHID DUSK THEME", 1602, "Full Orchid recolour — dusk mood across every screen.", null, "#5a1c48|#ff6ad5|#ffa8e8", null, null, false, true),
            new CosItem("theme:gxorchidnoir", "theme", "gxorchidnoir", "ORCHID NOIR THEME", 1620, "Full Orchid recolour — noir mood across every screen.", null, "#5a1c48|#ff6ad5|#ffa8e8", null, null, false, true),
            new CosItem("theme:gxlimedusk", "theme", "gxlimedusk", "LIME DUSK THEME", 1638, "Full Lime recolour — dusk mood across every screen.", null, "#3a5210|#a8e84e|#d4f8a0", null, null, false, true),
            new CosItem("theme:gxlimenoir", "theme", "gxlimenoir", "LIME NOIR THEME", 1656, "Full Lime recolour — noir mood across every screen.", null, "#3a5210|#a8e84e|#d4f8a0", null, null, false, true),
            new CosItem("theme:gxcobaltdusk", "theme", "gxcobaltdusk", "COBALT DUSK THEME", 2343, "Full Cobalt recolour — dusk mood across every screen.", null, "#18246a|#4f6cff|#a0b0ff", null, "monthly", false, true),
            new CosItem("theme:gxcobaltnoir", "theme", "gxcobaltnoir", "COBALT NOIR THEME", 1692, "Full Cobalt recolour — noir mood across every screen.", null, "#18246a|#4f6cff|#a0b0ff", null, null, false, true),
            new CosItem("theme:gxrustdusk", "theme", "gxrustdusk", "RUST DUSK THEME", 2394, "Full Rust recolour — dusk mood across every screen.", null, "#4a2410|#d0703c|#eaa87f", null, "weekly", false, true),
            new CosItem("theme:gxrustnoir", "theme", "gxrustnoir", "RUST NOIR THEME", 1728, "Full Rust recolour — noir mood across every screen.", null, "#4a2410|#d0703c|#eaa87f", null, null, false, true),
            new CosItem("theme:gxpearldusk", "theme", "gxpearldusk", "PEARL DUSK THEME", 1746, "Full Pearl recolour — dusk mood across every screen.", null, "#48586e|#dfe8f2|#ffffff", null, null, false, true),
            new CosItem("theme:gxpearlnoir", "theme", "gxpearlnoir", "PEARL NOIR THEME", 1764, "Full Pearl recolour — noir mood across every screen.", null, "#48586e|#dfe8f2|#ffffff", null, null, false, true),
            new CosItem("theme:gxonyxdusk", "theme", "gxonyxdusk", "ONYX DUSK THEME", 1782, "Full Onyx recolour — dusk mood across every screen.", null, "#1a2230|#6c7a98|#a8b8d0", null, null, false, true),
            new CosItem("theme:gxonyxnoir", "theme", "gxonyxnoir", "ONYX NOIR THEME", 1800, "Full Onyx recolour — noir mood across every screen.", null, "#1a2230|#6c7a98|#a8b8d0", null, null, false, true),
            new CosItem("theme:gxauroradusk", "theme", "gxauroradusk", "AURORA DUSK THEME", 1818, "Full Aurora recolour — dusk mood across every screen.", null, "#1c5a44|#7cf0c0|#c0ffe6", null, null, false, true),
            new CosItem("theme:gxauroranoir", "theme", "gxauroranoir", "AURORA NOIR THEME", 2570, "Full Aurora recolour — noir mood across every screen.", null, "#1c5a44|#7cf0c0|#c0ffe6", null, "weekly", false, true),
            new CosItem("theme:gxplasmadusk", "theme", "gxplasmadusk", "PLASMA DUSK THEME", 1854, "Full Plasma recolour — dusk mood across every screen.", null, "#5a2a56|#ff9df5|#ffd0fb", null, null, false, true),
            new CosItem("theme:gxplasmanoir", "theme", "gxplasmanoir", "PLASMA NOIR THEME", 2620, "Full Plasma recolour — noir mood across every screen.", null, "#5a2a56|#ff9df5|#ffd0fb", null, "monthly", false, true),
            new CosItem("theme:gxiondusk", "theme", "gxiondusk", "ION DUSK THEME", 1890, "Full Ion recolour — dusk mood across every screen.", null, "#1c4260|#7fd0ff|#c8ecff", null, null, false, true),
            new CosItem("theme:gxionnoir", "theme", "gxionnoir", "ION NOIR THEME", 1908, "Full Ion recolour — noir mood across every screen.", null, "#1c4260|#7fd0ff|#c8ecff", null, null, false, true),
            new CosItem("wall:gxgridjade", "wall", "gxgridjade", "JADE GRIDWORK", 1080, "Jade-toned gridwork ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxgridcyan", "wall", "gxgridcyan", "CYAN GRIDWORK", 1861, "Cyan-toned gridwork ambient wallpaper.", null, null, null, "mystery", false, true),
            new CosItem("wall:gxgridcobalt", "wall", "gxgridcobalt", "COBALT GRIDWORK", 2212, "Cobalt-toned gridwork ambient wallpaper.", null, null, null, "weekly", false, true),
            new CosItem("wall:gxgridplasma", "wall", "gxgridplasma", "PLASMA GRIDWORK", 1830, "Plasma-toned gridwork ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxgridion", "wall", "gxgridion", "ION GRIDWORK", 2080, "Ion-toned gridwork ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxstarsjade", "wall", "gxstarsjade", "JADE STARFIELD", 1230, "Jade-toned starfield ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxstarscyan", "wall", "gxstarscyan", "CYAN STARFIELD", 1480, "Cyan-toned starfield ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxstarscobalt", "wall", "gxstarscobalt", "COBALT STARFIELD", 1730, "Cobalt-toned starfield ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxstarsplasma", "wall", "gxstarsplasma", "PLASMA STARFIELD", 2772, "Plasma-toned starfield ambient wallpaper.", null, null, null, "monthly", false, true),
            new CosItem("wall:gxstarsion", "wall", "gxstarsion", "ION STARFIELD", 3122, "Ion-toned starfield ambient wallpaper.", null, null, null, "weekly", false, true),
            new CosItem("wall:gxrainjade", "wall", "gxrainjade", "JADE DATARAIN", 1380, "Jade-toned datarain ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxraincyan", "wall", "gxraincyan", "CYAN DATARAIN", 1630, "Cyan-toned datarain ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxraincobalt", "wall", "gxraincobalt", "COBALT DATARAIN", 1880, "Cobalt-toned datarain ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxrainplasma", "wall", "gxrainplasma", "PLASMA DATARAIN", 2130, "Plasma-toned datarain ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxrainion", "wall", "gxrainion", "ION DATARAIN", 3332, "Ion-toned datarain ambient wallpaper.", null, null, null, "mystery", false, true),
            new CosItem("wall:gxringsjade", "wall", "gxringsjade", "JADE ECHO RINGS", 1530, "Jade-toned echo rings ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxringscyan", "wall", "gxringscyan", "CYAN ECHO RINGS", 2492, "Cyan-toned echo rings ambient wallpaper.", null, null, null, "weekly", false, true),
            new CosItem("wall:gxringscobalt", "wall", "gxringscobalt", "COBALT ECHO RINGS", 2030, "Cobalt-toned echo rings ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxringsplasma", "wall", "gxringsplasma", "PLASMA ECHO RINGS", 2280, "Plasma-toned echo rings ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxringsion", "wall", "gxringsion", "ION ECHO RINGS", 3542, "Ion-toned echo rings ambient wallpaper.", null, null, null, "monthly", false, true),
            new CosItem("wall:gxdiamondjade", "wall", "gxdiamondjade", "JADE DIAMONDPLATE", 1680, "Jade-toned diamondplate ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxdiamondcyan", "wall", "gxdiamondcyan", "CYAN DIAMONDPLATE", 1930, "Cyan-toned diamondplate ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxdiamondcobalt", "wall", "gxdiamondcobalt", "COBALT DIAMONDPLATE", 2180, "Cobalt-toned diamondplate ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxdiamondplasma", "wall", "gxdiamondplasma", "PLASMA DIAMONDPLATE", 3402, "Plasma-toned diamondplate ambient wallpaper.", null, null, null, "weekly", false, true),
            new CosItem("wall:gxdiamondion", "wall", "gxdiamondion", "ION DIAMONDPLATE", 2680, "Ion-toned diamondplate ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxscanlinejade", "wall", "gxscanlinejade", "JADE SCANLINES", 1830, "Jade-toned scanlines ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxscanlinecyan", "wall", "gxscanlinecyan", "CYAN SCANLINES", 2080, "Cyan-toned scanlines ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxscanlinecobalt", "wall", "gxscanlinecobalt", "COBALT SCANLINES", 3262, "Cobalt-toned scanlines ambient wallpaper.", null, null, null, "mystery", false, true),
            new CosItem("wall:gxscanlineplasma", "wall", "gxscanlineplasma", "PLASMA SCANLINES", 2580, "Plasma-toned scanlines ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxscanlineion", "wall", "gxscanlineion", "ION SCANLINES", 2830, "Ion-toned scanlines ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxwavesjade", "wall", "gxwavesjade", "JADE CARRIER WAVES", 2772, "Jade-toned carrier waves ambient wallpaper.", null, null, null, "weekly", false, true),
            new CosItem("wall:gxwavescyan", "wall", "gxwavescyan", "CYAN CARRIER WAVES", 2230, "Cyan-toned carrier waves ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxwavescobalt", "wall", "gxwavescobalt", "COBALT CARRIER WAVES", 2480, "Cobalt-toned carrier waves ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxwavesplasma", "wall", "gxwavesplasma", "PLASMA CARRIER WAVES", 2730, "Plasma-toned carrier waves ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxwavesion", "wall", "gxwavesion", "ION CARRIER WAVES", 2980, "Ion-toned carrier waves ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxcheckerjade", "wall", "gxcheckerjade", "JADE CHECKPLATE", 2130, "Jade-toned checkplate ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxcheckercyan", "wall", "gxcheckercyan", "CYAN CHECKPLATE", 2380, "Cyan-toned checkplate ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxcheckercobalt", "wall", "gxcheckercobalt", "COBALT CHECKPLATE", 3681, "Cobalt-toned checkplate ambient wallpaper.", null, null, null, "weekly", false, true),
            new CosItem("wall:gxcheckerplasma", "wall", "gxcheckerplasma", "PLASMA CHECKPLATE", 2880, "Plasma-toned checkplate ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxcheckerion", "wall", "gxcheckerion", "ION CHECKPLATE", 3130, "Ion-toned checkplate ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxdotsjade", "wall", "gxdotsjade", "JADE NODE FIELD", 3192, "Jade-toned node field ambient wallpaper.", null, null, null, "mystery", false, true),
            new CosItem("wall:gxdotscyan", "wall", "gxdotscyan", "CYAN NODE FIELD", 3542, "Cyan-toned node field ambient wallpaper.", null, null, null, "monthly", false, true),
            new CosItem("wall:gxdotscobalt", "wall", "gxdotscobalt", "COBALT NODE FIELD", 2780, "Cobalt-toned node field ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxdotsplasma", "wall", "gxdotsplasma", "PLASMA NODE FIELD", 3030, "Plasma-toned node field ambient wallpaper.", null, null, null, null, false, true),
            new CosItem("wall:gxdotsion", "wall", "gxdotsion", "ION NODE FIELD", 4592, "Ion-toned node field ambient wallpaper.", null, null, null, "weekly", false, true),
            new CosItem("backdrop:gxnebulaazure", "backdrop", "gxnebulaazure", "AZURE NEBULA DRIFT", 1140, "Nebula Drift arena scene in azure tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxnebulamagma", "backdrop", "gxnebulamagma", "MAGMA NEBULA DRIFT", 1400, "Nebula Drift arena scene in magma tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxnebularust", "backdrop", "gxnebularust", "RUST NEBULA DRIFT", 1660, "Nebula Drift arena scene in rust tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxnebulaviolet", "backdrop", "gxnebulaviolet", "VIOLET NEBULA DRIFT", 1920, "Nebula Drift arena scene in violet tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxnebulaaurora", "backdrop", "gxnebulaaurora", "AURORA NEBULA DRIFT", 2180, "Nebula Drift arena scene in aurora tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxhorizonazure", "backdrop", "gxhorizonazure", "AZURE EVENT HORIZON", 1300, "Event Horizon arena scene in azure tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxhorizonmagma", "backdrop", "gxhorizonmagma", "MAGMA EVENT HORIZON", 2184, "Event Horizon arena scene in magma tones.", null, null, null, "weekly", false, true),
            new CosItem("backdrop:gxhorizonrust", "backdrop", "gxhorizonrust", "RUST EVENT HORIZON", 2548, "Event Horizon arena scene in rust tones.", null, null, null, "monthly", false, true),
            new CosItem("backdrop:gxhorizonviolet", "backdrop", "gxhorizonviolet", "VIOLET EVENT HORIZON", 2912, "Event Horizon arena scene in violet tones.", null, null, null, "mystery", false, true),
            new CosItem("backdrop:gxhorizonaurora", "backdrop", "gxhorizonaurora", "AURORA EVENT HORIZON", 2340, "Event Horizon arena scene in aurora tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxcitadelazure", "backdrop", "gxcitadelazure", "AZURE CITADEL NIGHT", 1460, "Citadel Night arena scene in azure tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxcitadelmagma", "backdrop", "gxcitadelmagma", "MAGMA CITADEL NIGHT", 1720, "Citadel Night arena scene in magma tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxcitadelrust", "backdrop", "gxcitadelrust", "RUST CITADEL NIGHT", 1980, "Citadel Night arena scene in rust tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxcitadelviolet", "backdrop", "gxcitadelviolet", "VIOLET CITADEL NIGHT", 3136, "Citadel Night arena scene in violet tones.", null, null, null, "weekly", false, true),
            new CosItem("backdrop:gxcitadelaurora", "backdrop", "gxcitadelaurora", "AURORA CITADEL NIGHT", 2500, "Citadel Night arena scene in aurora tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxreefazure", "backdrop", "gxreefazure", "AZURE SIGNAL REEF", 1620, "Signal Reef arena scene in azure tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxreefmagma", "backdrop", "gxreefmagma", "MAGMA SIGNAL REEF", 1880, "Signal Reef arena scene in magma tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxreefrust", "backdrop", "gxreefrust", "RUST SIGNAL REEF", 2140, "Signal Reef arena scene in rust tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxreefviolet", "backdrop", "gxreefviolet", "VIOLET SIGNAL REEF", 3360, "Signal Reef arena scene in violet tones.", null, null, null, "monthly", false, true),
            new CosItem("backdrop:gxreefaurora", "backdrop", "gxreefaurora", "AURORA SIGNAL REEF", 2660, "Signal Reef arena scene in aurora tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxstormfrtazure", "backdrop", "gxstormfrtazure", "AZURE STORM FRONT", 2492, "Storm Front arena scene in azure tones.", null, null, null, "weekly", false, true),
            new CosItem("backdrop:gxstormfrtmagma", "backdrop", "gxstormfrtmagma", "MAGMA STORM FRONT", 2856, "Storm Front arena scene in magma tones.", null, null, null, "mystery", false, true),
            new CosItem("backdrop:gxstormfrtrust", "backdrop", "gxstormfrtrust", "RUST STORM FRONT", 2300, "Storm Front arena scene in rust tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxstormfrtviolet", "backdrop", "gxstormfrtviolet", "VIOLET STORM FRONT", 2560, "Storm Front arena scene in violet tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxstormfrtaurora", "backdrop", "gxstormfrtaurora", "AURORA STORM FRONT", 2820, "Storm Front arena scene in aurora tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxcalderaazure", "backdrop", "gxcalderaazure", "AZURE CALDERA", 1940, "Caldera arena scene in azure tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxcalderamagma", "backdrop", "gxcalderamagma", "MAGMA CALDERA", 2200, "Caldera arena scene in magma tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxcalderarust", "backdrop", "gxcalderarust", "RUST CALDERA", 3444, "Caldera arena scene in rust tones.", null, null, null, "weekly", false, true),
            new CosItem("backdrop:gxcalderaviolet", "backdrop", "gxcalderaviolet", "VIOLET CALDERA", 2720, "Caldera arena scene in violet tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxcalderaaurora", "backdrop", "gxcalderaaurora", "AURORA CALDERA", 4172, "Caldera arena scene in aurora tones.", null, null, null, "monthly", false, true),
            new CosItem("backdrop:gxmeridianazure", "backdrop", "gxmeridianazure", "AZURE MERIDIAN", 2100, "Meridian arena scene in azure tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxmeridianmagma", "backdrop", "gxmeridianmagma", "MAGMA MERIDIAN", 2360, "Meridian arena scene in magma tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxmeridianrust", "backdrop", "gxmeridianrust", "RUST MERIDIAN", 2620, "Meridian arena scene in rust tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxmeridianviolet", "backdrop", "gxmeridianviolet", "VIOLET MERIDIAN", 2880, "Meridian arena scene in violet tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxmeridianaurora", "backdrop", "gxmeridianaurora", "AURORA MERIDIAN", 4396, "Meridian arena scene in aurora tones.", null, null, null, "weekly", false, true),
            new CosItem("backdrop:gxundergridazure", "backdrop", "gxundergridazure", "AZURE UNDERGRID", 2260, "Undergrid arena scene in azure tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxundergridmagma", "backdrop", "gxundergridmagma", "MAGMA UNDERGRID", 2520, "Undergrid arena scene in magma tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxundergridrust", "backdrop", "gxundergridrust", "RUST UNDERGRID", 2780, "Undergrid arena scene in rust tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxundergridviolet", "backdrop", "gxundergridviolet", "VIOLET UNDERGRID", 3040, "Undergrid arena scene in violet tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxundergridaurora", "backdrop", "gxundergridaurora", "AURORA UNDERGRID", 3300, "Undergrid arena scene in aurora tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxhalcyonazure", "backdrop", "gxhalcyonazure", "AZURE HALCYON FIELD", 3388, "Halcyon Field arena scene in azure tones.", null, null, null, "monthly", false, true),
            new CosItem("backdrop:gxhalcyonmagma", "backdrop", "gxhalcyonmagma", "MAGMA HALCYON FIELD", 3751, "Halcyon Field arena scene in magma tones.", null, null, null, "weekly", false, true),
            new CosItem("backdrop:gxhalcyonrust", "backdrop", "gxhalcyonrust", "RUST HALCYON FIELD", 2940, "Halcyon Field arena scene in rust tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxhalcyonviolet", "backdrop", "gxhalcyonviolet", "VIOLET HALCYON FIELD", 3200, "Halcyon Field arena scene in violet tones.", null, null, null, null, false, true),
            new CosItem("backdrop:gxhalcyonaurora", "backdrop", "gxhalcyonaurora", "AURORA HALCYON FIELD", 3460, "Halcyon Field arena scene in aurora tones.", null, null, null, null, false, true),
            new CosItem("badge:gxb0", "badge", "gxb0", "SENTINEL BADGE", 660, "The Sentinel service mark in azure.", "#3fa8ff", null, "✤", null, false, true),
            new CosItem("badge:gxb1", "badge", "gxb1", "WARDEN BADGE", 726, "The Warden service mark in crimson.", "#ff4f5e", null, "✦", null, false, true),
            new CosItem("badge:gxb2", "badge", "gxb2", "ARCHIVIST BADGE", 1108, "The Archivist service mark in jade.", "#34d99a", null, "✫", "mystery", false, true),
            new CosItem("badge:gxb3", "badge", "gxb3", "PATHFINDER BADGE", 1201, "The Pathfinder service mark in aurum.", "#ffce4a", null, "✵", "weekly", false, true),
            new CosItem("badge:gxb4", "badge", "gxb4", "VANGUARD BADGE", 924, "The Vanguard service mark in violet.", "#a06cff", null, "✸", null, false, true),
            new CosItem("badge:gxb5", "badge", "gxb5", "ORACLE BADGE", 990, "The Oracle service mark in cyan.", "#39d8e0", null, "✺", null, false, true),
            new CosItem("badge:gxb6", "badge", "gxb6", "SPECTRE BADGE", 1478, "The Spectre service mark in magma.", "#ff7a3c", null, "❂", "monthly", false, true),
            new CosItem("badge:gxb7", "badge", "gxb7", "HERALD BADGE", 1122, "The Herald service mark in orchid.", "#ff6ad5", null, "❈", null, false, true),
            new CosItem("badge:gxb8", "badge", "gxb8", "STEWARD BADGE", 1188, "The Steward service mark in lime.", "#a8e84e", null, "❋", null, false, true),
            new CosItem("badge:gxb9", "badge", "gxb9", "NOMAD BADGE", 1254, "The Nomad service mark in cobalt.", "#4f6cff", null, "☀\uFE0E", null, false, true),
            new CosItem("badge:gxb10", "badge", "gxb10", "CIPHER BADGE", 1847, "The Cipher service mark in rust.", "#d0703c", null, "♥\uFE0E", "weekly", false, true),
            new CosItem("badge:gxb11", "badge", "gxb11", "RELAY BADGE", 1386, "The Relay service mark in pearl.", "#dfe8f2", null, "♦\uFE0E", null, false, true),
            new CosItem("badge:gxb12", "badge", "gxb12", "BEACON BADGE", 1452, "The Beacon service mark in onyx.", "#6c7a98", null, "♣\uFE0E", null, false, true),
            new CosItem("badge:gxb13", "badge", "gxb13", "ANCHOR BADGE", 1518, "The Anchor service mark in aurora.", "#7cf0c0", null, "♠\uFE0E", null, false, true),
            new CosItem("badge:gxb14", "badge", "gxb14", "TALON BADGE", 1584, "The Talon service mark in plasma.", "#ff9df5", null, "♟\uFE0E", null, false, true),
            new CosItem("badge:gxb15", "badge", "gxb15", "AEGIS BADGE", 2310, "The Aegis service mark in ion.", "#7fd0ff", null, "♞", "mystery", false, true),
            new CosItem("badge:gxb16", "badge", "gxb16", "LUMEN BADGE", 1716, "The Lumen service mark in frost.", "#cfeaff", null, "♜", null, false, true),
            new CosItem("badge:gxb17", "badge", "gxb17", "VECTOR BADGE", 2494, "The Vector service mark in solflare.", "#ffae2e", null, "♛", "weekly", false, true),
            new CosItem("badge:gxb18", "badge", "gxb18", "HALCYON BADGE", 1848, "The Halcyon service mark in azure.", "#3fa8ff", null, "⚡\uFE0E", null, false, true),
            new CosItem("badge:gxb19", "badge", "gxb19", "MERIDIAN BADGE", 1914, "The Meridian service mark in crimson.", "#ff4f5e", null, "⚙\uFE0E", null, false, true),
            new CosItem("badge:gxb20", "badge", "gxb20", "ZENITH BADGE", 1980, "The Zenith service mark in jade.", "#34d99a", null, "⚔\uFE0E", null, false, true),
            new CosItem("badge:gxb21", "badge", "gxb21", "NADIR BADGE", 2046, "The Nadir service mark in aurum.", "#ffce4a", null, "⛨\uFE0E", null, false, true),
            new CosItem("badge:gxb22", "badge", "gxb22", "QUASAR BADGE", 2112, "The Quasar service mark in violet.", "#a06cff", null, "⚛\uFE0E", null, false, true),
            new CosItem("badge:gxb23", "badge", "gxb23", "PULSAR BADGE", 2178, "The Pulsar service mark in cyan.", "#39d8e0", null, "♾\uFE0E", null, false, true),
            new CosItem("badge:gxb24", "badge", "gxb24", "NEXUS BADGE", 3141, "The Nexus service mark in magma.", "#ff7a3c", null, "⦿", "weekly", false, true),
            new CosItem("badge:gxb25", "badge", "gxb25", "CONDUIT BADGE", 2310, "The Conduit service mark in orchid.", "#ff6ad5", null, "⦾", null, false, true),
            new CosItem("badge:gxb26", "badge", "gxb26", "BASTION BADGE", 2376, "The Bastion service mark in lime.", "#a8e84e", null, "⧉", null, false, true),
            new CosItem("badge:gxb27", "badge", "gxb27", "FULCRUM BADGE", 2442, "The Fulcrum service mark in cobalt.", "#4f6cff", null, "⬢", null, false, true),
            new CosItem("badge:gxb28", "badge", "gxb28", "APEX BADGE", 3511, "The Apex service mark in rust.", "#d0703c", null, "⬡", "monthly", false, true),
            new CosItem("badge:gxb29", "badge", "gxb29", "ONSET BADGE", 2574, "The Onset service mark in pearl.", "#dfe8f2", null, "◈", null, false, true),
            new CosItem("badge:gxb30", "badge", "gxb30", "ECHO BADGE", 2640, "The Echo service mark in onyx.", "#6c7a98", null, "◉", null, false, true),
            new CosItem("badge:gxb31", "badge", "gxb31", "TRACE BADGE", 3788, "The Trace service mark in aurora.", "#7cf0c0", null, "◎", "weekly", false, true),
            new CosItem("badge:gxb32", "badge", "gxb32", "SHARD BADGE", 2772, "The Shard service mark in plasma.", "#ff9df5", null, "▣", null, false, true),
            new CosItem("badge:gxb33", "badge", "gxb33", "EMBER BADGE", 2838, "The Ember service mark in ion.", "#7fd0ff", null, "◆", null, false, true),
            new CosItem("badge:gxb34", "badge", "gxb34", "FROSTMARK BADGE", 2904, "The Frostmark service mark in frost.", "#cfeaff", null, "✖\uFE0E", null, false, true),
            new CosItem("badge:gxb35", "badge", "gxb35", "TIDEMARK BADGE", 2970, "The Tidemark service mark in solflare.", "#ffae2e", null, "✚", null, false, true),
            new CosItem("badge:gxb36", "badge", "gxb36", "SKYMARK BADGE", 3036, "The Skymark service mark in azure.", "#3fa8ff", null, "†", null, false, true),
            new CosItem("badge:gxb37", "badge", "gxb37", "DEEPMARK BADGE", 3102, "The Deepmark service mark in crimson.", "#ff4f5e", null, "‡", null, false, true),
            new CosItem("badge:gxb38", "badge", "gxb38", "VOIDMARK BADGE", 4435, "The Voidmark service mark in jade.", "#34d99a", null, "§", "weekly", false, true),
            new CosItem("badge:gxb39", "badge", "gxb39", "SUNMARK BADGE", 4527, "The Sunmark service mark in aurum.", "#ffce4a", null, "※", "monthly", false, true),
            new CosItem("token:gxt0", "token", "gxt0", "GEODE TOKEN", 600, "A collectible geode for the operator shelf.", "#ffce4a", null, "✸", null, false, true),
            new CosItem("token:gxt1", "token", "gxt1", "RELIC TOKEN", 940, "A collectible relic for the operator shelf.", "#a8e84e", null, "♦\uFE0E", "mystery", false, true),
            new CosItem("token:gxt2", "token", "gxt2", "FUSE TOKEN", 744, "A collectible fuse for the operator shelf.", "#7cf0c0", null, "⚡\uFE0E", null, false, true),
            new CosItem("token:gxt3", "token", "gxt3", "CORE SAMPLE TOKEN", 816, "A collectible core sample for the operator shelf.", "#3fa8ff", null, "⦾", null, false, true),
            new CosItem("token:gxt4", "token", "gxt4", "PRISM SHARD TOKEN", 888, "A collectible prism shard for the operator shelf.", "#39d8e0", null, "▣", null, false, true),
            new CosItem("token:gxt5", "token", "gxt5", "DATA BEAD TOKEN", 1344, "A collectible data bead for the operator shelf.", "#d0703c", null, "※", "weekly", false, true),
            new CosItem("token:gxt6", "token", "gxt6", "SIGNET TOKEN", 1032, "A collectible signet for the operator shelf.", "#7fd0ff", null, "❂", null, false, true),
            new CosItem("token:gxt7", "token", "gxt7", "COG TOKEN", 1104, "A collectible cog for the operator shelf.", "#34d99a", null, "♠\uFE0E", null, false, true),
            new CosItem("token:gxt8", "token", "gxt8", "VIAL TOKEN", 1176, "A collectible vial for the operator shelf.", "#ff6ad5", null, "⚔\uFE0E", null, false, true),
            new CosItem("token:gxt9", "token", "gxt9", "LENS BEAD TOKEN", 1248, "A collectible lens bead for the operator shelf.", "#6c7a98", null, "⬢", null, false, true),
            new CosItem("token:gxt10", "token", "gxt10", "SPOOL TOKEN", 1847, "A collectible spool for the operator shelf.", "#ffae2e", null, "✖\uFE0E", "monthly", false, true),
            new CosItem("token:gxt11", "token", "gxt11", "KEYSTONE TOKEN", 1392, "A collectible keystone for the operator shelf.", "#a06cff", null, "✦", null, false, true),
            new CosItem("token:gxt12", "token", "gxt12", "RESISTOR TOKEN", 2049, "A collectible resistor for the operator shelf.", "#4f6cff", null, "❋", "weekly", false, true),
            new CosItem("token:gxt13", "token", "gxt13", "DIODE TOKEN", 1536, "A collectible diode for the operator shelf.", "#ff9df5", null, "♞", null, false, true),
            new CosItem("token:gxt14", "token", "gxt14", "CAPSULE TOKEN", 2251, "A collectible capsule for the operator shelf.", "#ff4f5e", null, "⚛\uFE0E", "mystery", false, true),
            new CosItem("token:gxt15", "token", "gxt15", "INGOT TOKEN", 1680, "A collectible ingot for the operator shelf.", "#ff7a3c", null, "◈", null, false, true),
            new CosItem("token:gxt16", "token", "gxt16", "RUNESTONE TOKEN", 1752, "A collectible runestone for the operator shelf.", "#dfe8f2", null, "†", null, false, true),
            new CosItem("token:gxt17", "token", "gxt17", "ORBIT STONE TOKEN", 1824, "A collectible orbit stone for the operator shelf.", "#cfeaff", null, "✵", null, false, true),
            new CosItem("token:gxt18", "token", "gxt18", "MICROCELL TOKEN", 1896, "A collectible microcell for the operator shelf.", "#ffce4a", null, "♥\uFE0E", null, false, true),
            new CosItem("token:gxt19", "token", "gxt19", "FILAMENT TOKEN", 2755, "A collectible filament for the operator shelf.", "#a8e84e", null, "♛", "weekly", false, true),
            new CosItem("token:gxt20", "token", "gxt20", "SPROCKET TOKEN", 2040, "A collectible sprocket for the operator shelf.", "#7cf0c0", null, "⦿", null, false, true),
            new CosItem("token:gxt21", "token", "gxt21", "BOBBIN TOKEN", 2956, "A collectible bobbin for the operator shelf.", "#3fa8ff", null, "◎", "monthly", false, true),
            new CosItem("token:gxt22", "token", "gxt22", "CHARM TOKEN", 2184, "A collectible charm for the operator shelf.", "#39d8e0", null, "§", null, false, true),
            new CosItem("token:gxt23", "token", "gxt23", "TOTEM TOKEN", 2256, "A collectible totem for the operator shelf.", "#d0703c", null, "✺", null, false, true),
            new CosItem("token:gxt24", "token", "gxt24", "MARBLE TOKEN", 2328, "A collectible marble for the operator shelf.", "#7fd0ff", null, "♣\uFE0E", null, false, true),
            new CosItem("token:gxt25", "token", "gxt25", "DIE TOKEN", 2400, "A collectible die for the operator shelf.", "#34d99a", null, "⚙\uFE0E", null, false, true),
            new CosItem("token:gxt26", "token", "gxt26", "COMPASS ROSE TOKEN", 3460, "A collectible compass rose for the operator shelf.", "#ff6ad5", null, "⧉", "weekly", false, true),
            new CosItem("token:gxt27", "token", "gxt27", "HOURGLASS TOKEN", 3561, "A collectible hourglass for the operator shelf.", "#6c7a98", null, "◆", "mystery", false, true),
            new CosItem("token:gxt28", "token", "gxt28", "TUNING FORK TOKEN", 2616, "A collectible tuning fork for the operator shelf.", "#ffae2e", null, "✤", null, false, true),
            new CosItem("token:gxt29", "token", "gxt29", "MAGNET TOKEN", 2688, "A collectible magnet for the operator shelf.", "#a06cff", null, "❈", null, false, true),
            new CosItem("token:gxt30", "token", "gxt30", "QUILL TOKEN", 2760, "A collectible quill for the operator shelf.", "#4f6cff", null, "♟\uFE0E", null, false, true),
            new CosItem("token:gxt31", "token", "gxt31", "ANVIL CHIP TOKEN", 2832, "A collectible anvil chip for the operator shelf.", "#ff9df5", null, "⛨\uFE0E", null, false, true),
            new CosItem("token:gxt32", "token", "gxt32", "BALLAST TOKEN", 4065, "A collectible ballast for the operator shelf.", "#ff4f5e", null, "⬡", "monthly", false, true),
            new CosItem("token:gxt33", "token", "gxt33", "GYRO TOKEN", 4166, "A collectible gyro for the operator shelf.", "#ff7a3c", null, "✚", "weekly", false, true),
            new CosItem("token:gxt34", "token", "gxt34", "PENDULUM TOKEN", 3048, "A collectible pendulum for the operator shelf.", "#dfe8f2", null, "✫", null, false, true),
            new CosItem("token:gxt35", "token", "gxt35", "SUNDIAL TOKEN", 3120, "A collectible sundial for the operator shelf.", "#cfeaff", null, "☀\uFE0E", null, false, true),
            new CosItem("token:gxt36", "token", "gxt36", "ASTROLABE TOKEN", 3192, "A collectible astrolabe for the operator shelf.", "#ffce4a", null, "♜", null, false, true),
            new CosItem("token:gxt37", "token", "gxt37", "SEXTANT TOKEN", 3264, "A collectible sextant for the operator shelf.", "#a8e84e", null, "♾\uFE0E", null, false, true),
            new CosItem("token:gxt38", "token", "gxt38", "ODOMETER TOKEN", 3336, "A collectible odometer for the operator shelf.", "#7cf0c0", null, "◉", null, false, true),
            new CosItem("token:gxt39", "token", "gxt39", "METRONOME TOKEN", 3408, "A collectible metronome for the operator shelf.", "#3fa8ff", null, "‡", null, false, true),
            new CosItem("title:gxti0", "title", "gxti0", "NIGHT AUDITOR", 1260, "Worn under your name: Night Auditor.", null, null, null, "weekly", false, true),
            new CosItem("title:gxti1", "title", "gxti1", "GRID RUNNER", 984, "Worn under your name: Grid Runner.", null, null, null, null, false, true),
            new CosItem("title:gxti2", "title", "gxti2", "SUBSTRATE DIVER", 1068, "Worn under your name: Substrate Diver.", null, null, null, null, false, true),
            new CosItem("title:gxti3", "title", "gxti3", "ENTROPY FARMER", 1612, "Worn under your name: Entropy Farmer.", null, null, null, "monthly", false, true),
            new CosItem("title:gxti4", "title", "gxti4", "SIGNAL SHEPHERD", 1236, "Worn under your name: Signal Shepherd.", null, null, null, null, false, true),
            new CosItem("title:gxti5", "title", "gxti5", "VESSEL WRIGHT", 1320, "Worn under your name: Vessel Wright.", null, null, null, null, false, true),
            new CosItem("title:gxti6", "title", "gxti6", "SEED WHISPERER", 1404, "Worn under your name: Seed Whisperer.", null, null, null, null, false, true),
            new CosItem("title:gxti7", "title", "gxti7", "LATTICE WALKER", 2083, "Worn under your name: Lattice Walker.", null, null, null, "weekly", false, true),
            new CosItem("title:gxti8", "title", "gxti8", "PACKET COURIER", 1572, "Worn under your name: Packet Courier.", null, null, null, null, false, true),
            new CosItem("title:gxti9", "title", "gxti9", "CACHE RAIDER", 1656, "Worn under your name: Cache Raider.", null, null, null, null, false, true),
            new CosItem("title:gxti10", "title", "gxti10", "VAULT TENDER", 1740, "Worn under your name: Vault Tender.", null, null, null, null, false, true),
            new CosItem("title:gxti11", "title", "gxti11", "STATIC MONK", 1824, "Worn under your name: Static Monk.", null, null, null, null, false, true),
            new CosItem("title:gxti12", "title", "gxti12", "FLUX PILGRIM", 1908, "Worn under your name: Flux Pilgrim.", null, null, null, null, false, true),
            new CosItem("title:gxti13", "title", "gxti13", "HELIX DANCER", 2788, "Worn under your name: Helix Dancer.", null, null, null, "mystery", false, true),
            new CosItem("title:gxti14", "title", "gxti14", "PHOTON SCRIBE", 2906, "Worn under your name: Photon Scribe.", null, null, null, "weekly", false, true),
            new CosItem("title:gxti15", "title", "gxti15", "VOLTAGE POET", 2160, "Worn under your name: Voltage Poet.", null, null, null, null, false, true),
            new CosItem("title:gxti16", "title", "gxti16", "CIRCUIT CARTOGRAPHER", 2244, "Worn under your name: Circuit Cartographer.", null, null, null, null, false, true),
            new CosItem("title:gxti17", "title", "gxti17", "DEEP-STACK DIVER", 2328, "Worn under your name: Deep-Stack Diver.", null, null, null, null, false, true),
            new CosItem("title:gxti18", "title", "gxti18", "KERNEL GARDENER", 2412, "Worn under your name: Kernel Gardener.", null, null, null, null, false, true),
            new CosItem("title:gxti19", "title", "gxti19", "BUFFER BARON", 2496, "Worn under your name: Buffer Baron.", null, null, null, null, false, true),
            new CosItem("title:gxti20", "title", "gxti20", "LAG SLAYER", 2580, "Worn under your name: Lag Slayer.", null, null, null, null, false, true),
            new CosItem("title:gxti21", "title", "gxti21", "PING LORD", 3729, "Worn under your name: Ping Lord.", null, null, null, "weekly", false, true),
            new CosItem("title:gxti22", "title", "gxti22", "FRAME PERFECT", 2748, "Worn under your name: Frame Perfect.", null, null, null, null, false, true),
            new CosItem("title:gxti23", "title", "gxti23", "CLUTCH OPERATOR", 2832, "Worn under your name: Clutch Operator.", null, null, null, null, false, true),
            new CosItem("title:gxti24", "title", "gxti24", "OVERCLOCKED", 2916, "Worn under your name: Overclocked.", null, null, null, null, false, true),
            new CosItem("title:gxti25", "title", "gxti25", "UNDERVOLTED", 4200, "Worn under your name: Undervolted.", null, null, null, "monthly", false, true),
            new CosItem("title:gxti26", "title", "gxti26", "HOTFIX HERO", 4317, "Worn under your name: Hotfix Hero.", null, null, null, "mystery", false, true),
            new CosItem("title:gxti27", "title", "gxti27", "COLD BOOT", 3168, "Worn under your name: Cold Boot.", null, null, null, null, false, true),
            new CosItem("title:gxti28", "title", "gxti28", "WARM RESTART", 4552, "Worn under your name: Warm Restart.", null, null, null, "weekly", false, true),
            new CosItem("title:gxti29", "title", "gxti29", "ROOT ACCESS", 3336, "Worn under your name: Root Access.", null, null, null, null, false, true),
            new CosItem("title:gxti30", "title", "gxti30", "SUDO SAINT", 3420, "Worn under your name: Sudo Saint.", null, null, null, null, false, true),
            new CosItem("title:gxti31", "title", "gxti31", "NULL POINTER", 3504, "Worn under your name: Null Pointer.", null, null, null, null, false, true),
            new CosItem("title:gxti32", "title", "gxti32", "STACK SAGE", 3588, "Worn under your name: Stack Sage.", null, null, null, null, false, true),
            new CosItem("title:gxti33", "title", "gxti33", "HEAP HERMIT", 3672, "Worn under your name: Heap Hermit.", null, null, null, null, false, true),
            new CosItem("title:gxti34", "title", "gxti34", "THREAD WEAVER", 3756, "Worn under your name: Thread Weaver.", null, null, null, null, false, true),
            new CosItem("title:gxti35", "title", "gxti35", "MUTEX MONARCH", 5376, "Worn under your name: Mutex Monarch.", null, null, null, "weekly", false, true),
            new CosItem("title:gxti36", "title", "gxti36", "ASYNC ASCETIC", 5493, "Worn under your name: Async Ascetic.", null, null, null, "monthly", false, true),
            new CosItem("title:gxti37", "title", "gxti37", "QUANTUM COURIER", 4008, "Worn under your name: Quantum Courier.", null, null, null, null, false, true),
            new CosItem("title:gxti38", "title", "gxti38", "TACHYON TOURIST", 4092, "Worn under your name: Tachyon Tourist.", null, null, null, null, false, true),
            new CosItem("title:gxti39", "title", "gxti39", "GRAVITON GRADUATE", 5846, "Worn under your name: Graviton Graduate.", null, null, null, "mystery", false, true),
            new CosItem("title:gxti40", "title", "gxti40", "DARK-MODE DEACON", 4260, "Worn under your name: Dark-Mode Deacon.", null, null, null, null, false, true),
            new CosItem("title:gxti41", "title", "gxti41", "PIXEL PROVOST", 4344, "Worn under your name: Pixel Provost.", null, null, null, null, false, true),
            new CosItem("title:gxti42", "title", "gxti42", "SPRITE MARSHAL", 6199, "Worn under your name: Sprite Marshal.", null, null, null, "weekly", false, true),
            new CosItem("title:gxti43", "title", "gxti43", "VOXEL VICAR", 4512, "Worn under your name: Voxel Vicar.", null, null, null, null, false, true),
            new CosItem("title:gxti44", "title", "gxti44", "MESH MAGNATE", 4596, "Worn under your name: Mesh Magnate.", null, null, null, null, false, true),
            new CosItem("title:gxti45", "title", "gxti45", "SHADER SHERIFF", 4680, "Worn under your name: Shader Sheriff.", null, null, null, null, false, true),
            new CosItem("title:gxti46", "title", "gxti46", "RASTER RANGER", 4764, "Worn under your name: Raster Ranger.", null, null, null, null, false, true),
            new CosItem("title:gxti47", "title", "gxti47", "VECTOR VISCOUNT", 6787, "Worn under your name: Vector Viscount.", null, null, null, "monthly", false, true),
            new CosItem("title:gxti48", "title", "gxti48", "POLYGON PALADIN", 4932, "Worn under your name: Polygon Paladin.", null, null, null, null, false, true),
            new CosItem("title:gxti49", "title", "gxti49", "TEXEL TEMPLAR", 7022, "Worn under your name: Texel Templar.", null, null, null, "weekly", false, true),
            new CosItem("doctrine:gxbulwarknorthern", "doctrine", "gxbulwarknorthern", "NORTHERN BULWARK DOCTRINE", 1500, "Combat bias: +12% max HP and -4 energy.", null, null, "⚔\uFE0E", null, false, true),
            new CosItem("doctrine:gxbulwarkashen", "doctrine", "gxbulwarkashen", "ASHEN BULWARK DOCTRINE", 1620, "Combat bias: +12% max HP and -4 energy.", null, null, "⛨\uFE0E", null, false, true),
            new CosItem("doctrine:gxbulwarktidal", "doctrine", "gxbulwarktidal", "TIDAL BULWARK DOCTRINE", 2436, "Combat bias: +12% max HP and -4 energy.", null, null, "♟\uFE0E", "mystery", false, true),
            new CosItem("doctrine:gxbulwarksolar", "doctrine", "gxbulwarksolar", "SOLAR BULWARK DOCTRINE", 1860, "Combat bias: +12% max HP and -4 energy.", null, null, "⚙\uFE0E", null, false, true),
            new CosItem("doctrine:gxsurgenorthern", "doctrine", "gxsurgenorthern", "NORTHERN SURGE DOCTRINE", 1590, "Combat bias: +24 energy.", null, null, "⚔\uFE0E", null, false, true),
            new CosItem("doctrine:gxsurgeashen", "doctrine", "gxsurgeashen", "ASHEN SURGE DOCTRINE", 1710, "Combat bias: +24 energy.", null, null, "⛨\uFE0E", null, false, true),
            new CosItem("doctrine:gxsurgetidal", "doctrine", "gxsurgetidal", "TIDAL SURGE DOCTRINE", 2562, "Combat bias: +24 energy.", null, null, "♟\uFE0E", "weekly", false, true),
            new CosItem("doctrine:gxsurgesolar", "doctrine", "gxsurgesolar", "SOLAR SURGE DOCTRINE", 1950, "Combat bias: +24 energy.", null, null, "⚙\uFE0E", null, false, true),
            new CosItem("doctrine:gxskirmishnorthern", "doctrine", "gxskirmishnorthern", "NORTHERN SKIRMISH DOCTRINE", 2352, "Combat bias: +4% max HP and +14 energy.", null, null, "⚔\uFE0E", "monthly", false, true),
            new CosItem("doctrine:gxskirmishashen", "doctrine", "gxskirmishashen", "ASHEN SKIRMISH DOCTRINE", 1800, "Combat bias: +4% max HP and +14 energy.", null, null, "⛨\uFE0E", null, false, true),
            new CosItem("doctrine:gxskirmishtidal", "doctrine", "gxskirmishtidal", "TIDAL SKIRMISH DOCTRINE", 1920, "Combat bias: +4% max HP and +14 energy.", null, null, "♟\uFE0E", null, false, true),
            new CosItem("doctrine:gxskirmishsolar", "doctrine", "gxskirmishsolar", "SOLAR SKIRMISH DOCTRINE", 2040, "Combat bias: +4% max HP and +14 energy.", null, null, "⚙\uFE0E", null, false, true),
            new CosItem("doctrine:gxphalanxnorthern", "doctrine", "gxphalanxnorthern", "NORTHERN PHALANX DOCTRINE", 1770, "Combat bias: +10% max HP and +2 energy.", null, null, "⚔\uFE0E", null, false, true),
            new CosItem("doctrine:gxphalanxashen", "doctrine", "gxphalanxashen", "ASHEN PHALANX DOCTRINE", 2646, "Combat bias: +10% max HP and +2 energy.", null, null, "⛨\uFE0E", "weekly", false, true),
            new CosItem("doctrine:gxphalanxtidal", "doctrine", "gxphalanxtidal", "TIDAL PHALANX DOCTRINE", 2010, "Combat bias: +10% max HP and +2 energy.", null, null, "♟\uFE0E", null, false, true),
            new CosItem("doctrine:gxphalanxsolar", "doctrine", "gxphalanxsolar", "SOLAR PHALANX DOCTRINE", 2982, "Combat bias: +10% max HP and +2 energy.", null, null, "⚙\uFE0E", "mystery", false, true),
            new CosItem("doctrine:gxraidernorthern", "doctrine", "gxraidernorthern", "NORTHERN RAIDER DOCTRINE", 1860, "Combat bias: -2% max HP and +22 energy.", null, null, "⚔\uFE0E", null, false, true),
            new CosItem("doctrine:gxraiderashen", "doctrine", "gxraiderashen", "ASHEN RAIDER DOCTRINE", 1980, "Combat bias: -2% max HP and +22 energy.", null, null, "⛨\uFE0E", null, false, true),
            new CosItem("doctrine:gxraidertidal", "doctrine", "gxraidertidal", "TIDAL RAIDER DOCTRINE", 2100, "Combat bias: -2% max HP and +22 energy.", null, null, "♟\uFE0E", null, false, true),
            new CosItem("doctrine:gxraidersolar", "doctrine", "gxraidersolar", "SOLAR RAIDER DOCTRINE", 3108, "Combat bias: -2% max HP and +22 energy.", null, null, "⚙\uFE0E", "monthly", false, true),
            new CosItem("doctrine:gxaegisfxnorthern", "doctrine", "gxaegisfxnorthern", "NORTHERN AEGIS DOCTRINE", 2730, "Combat bias: +14% max HP and -10 energy.", null, null, "⚔\uFE0E", "weekly", false, true),
            new CosItem("doctrine:gxaegisfxashen", "doctrine", "gxaegisfxashen", "ASHEN AEGIS DOCTRINE", 2070, "Combat bias: +14% max HP and -10 energy.", null, null, "⛨\uFE0E", null, false, true),
            new CosItem("doctrine:gxaegisfxtidal", "doctrine", "gxaegisfxtidal", "TIDAL AEGIS DOCTRINE", 2190, "Combat bias: +14% max HP and -10 energy.", null, null, "♟\uFE0E", null, false, true),
            new CosItem("doctrine:gxaegisfxsolar", "doctrine", "gxaegisfxsolar", "SOLAR AEGIS DOCTRINE", 2310, "Combat bias: +14% max HP and -10 energy.", null, null, "⚙\uFE0E", null, false, true),
            new CosItem("doctrine:gxtempestnorthern", "doctrine", "gxtempestnorthern", "NORTHERN TEMPEST DOCTRINE", 2040, "Combat bias: +2% max HP and +18 energy.", null, null, "⚔\uFE0E", null, false, true),
            new CosItem("doctrine:gxtempestashen", "doctrine", "gxtempestashen", "ASHEN TEMPEST DOCTRINE", 2160, "Combat bias: +2% max HP and +18 energy.", null, null, "⛨\uFE0E", null, false, true),
            new CosItem("doctrine:gxtempesttidal", "doctrine", "gxtempesttidal", "TIDAL TEMPEST DOCTRINE", 2280, "Combat bias: +2% max HP and +18 energy.", null, null, "♟\uFE0E", null, false, true),
            new CosItem("doctrine:gxtempestsolar", "doctrine", "gxtempestsolar", "SOLAR TEMPEST DOCTRINE", 3360, "Combat bias: +2% max HP and +18 energy.", null, null, "⚙\uFE0E", "weekly", false, true),
            new CosItem("doctrine:gxsiegenorthern", "doctrine", "gxsiegenorthern", "NORTHERN SIEGE DOCTRINE", 2982, "Combat bias: +8% max HP and +6 energy.", null, null, "⚔\uFE0E", "mystery", false, true),
            new CosItem("doctrine:gxsiegeashen", "doctrine", "gxsiegeashen", "ASHEN SIEGE DOCTRINE", 2250, "Combat bias: +8% max HP and +6 energy.", null, null, "⛨\uFE0E", null, false, true),
            new CosItem("doctrine:gxsiegetidal", "doctrine", "gxsiegetidal", "TIDAL SIEGE DOCTRINE", 3318, "Combat bias: +8% max HP and +6 energy.", null, null, "♟\uFE0E", "monthly", false, true),
            new CosItem("doctrine:gxsiegesolar", "doctrine", "gxsiegesolar", "SOLAR SIEGE DOCTRINE", 2490, "Combat bias: +8% max HP and +6 energy.", null, null, "⚙\uFE0E", null, false, true),
            new CosItem("doctrine:gxphantomnorthern", "doctrine", "gxphantomnorthern", "NORTHERN PHANTOM DOCTRINE", 2220, "Combat bias: -4% max HP and +26 energy.", null, null, "⚔\uFE0E", null, false, true),
            new CosItem("doctrine:gxphantomashen", "doctrine", "gxphantomashen", "ASHEN PHANTOM DOCTRINE", 2340, "Combat bias: -4% max HP and +26 energy.", null, null, "⛨\uFE0E", null, false, true),
            new CosItem("doctrine:gxphantomtidal", "doctrine", "gxphantomtidal", "TIDAL PHANTOM DOCTRINE", 3444, "Combat bias: -4% max HP and +26 energy.", null, null, "♟\uFE0E", "weekly", false, true),
            new CosItem("doctrine:gxphantomsolar", "doctrine", "gxphantomsolar", "SOLAR PHANTOM DOCTRINE", 2580, "Combat bias: -4% max HP and +26 energy.", null, null, "⚙\uFE0E", null, false, true),
            new CosItem("doctrine:gxbastionnorthern", "doctrine", "gxbastionnorthern", "NORTHERN BASTION DOCTRINE", 2310, "Combat bias: +11% max HP.", null, null, "⚔\uFE0E", null, false, true),
            new CosItem("doctrine:gxbastionashen", "doctrine", "gxbastionashen", "ASHEN BASTION DOCTRINE", 2430, "Combat bias: +11% max HP.", null, null, "⛨\uFE0E", null, false, true),
            new CosItem("doctrine:gxbastiontidal", "doctrine", "gxbastiontidal", "TIDAL BASTION DOCTRINE", 2550, "Combat bias: +11% max HP.", null, null, "♟\uFE0E", null, false, true),
            new CosItem("doctrine:gxbastionsolar", "doctrine", "gxbastionsolar", "SOLAR BASTION DOCTRINE", 2670, "Combat bias: +11% max HP.", null, null, "⚙\uFE0E", null, false, true),
            new CosItem("doctrine:gxvanguardfxnorthern", "doctrine", "gxvanguardfxnorthern", "NORTHERN VANGUARD DOCTRINE", 2400, "Combat bias: +6% max HP and +10 energy.", null, null, "⚔\uFE0E", null, false, true),
            new CosItem("doctrine:gxvanguardfxashen", "doctrine", "gxvanguardfxashen", "ASHEN VANGUARD DOCTRINE", 3528, "Combat bias: +6% max HP and +10 energy.", null, null, "⛨\uFE0E", "weekly", false, true),
            new CosItem("doctrine:gxvanguardfxtidal", "doctrine", "gxvanguardfxtidal", "TIDAL VANGUARD DOCTRINE", 2640, "Combat bias: +6% max HP and +10 energy.", null, null, "♟\uFE0E", null, false, true),
            new CosItem("doctrine:gxvanguardfxsolar", "doctrine", "gxvanguardfxsolar", "SOLAR VANGUARD DOCTRINE", 2760, "Combat bias: +6% max HP and +10 energy.", null, null, "⚙\uFE0E", null, false, true),
            new CosItem("music:glasswork", "music", "glasswork", "GLASSWORK PACK", 1440, "Adaptive score pack — glasswork.", "#ff4f5e", null, null, null, false, true),
            new CosItem("music:lowtide", "music", "lowtide", "LOW TIDE PACK", 1536, "Adaptive score pack — low tide.", "#a06cff", null, null, null, false, true),
            new CosItem("music:neonrush", "music", "neonrush", "NEON RUSH PACK", 1632, "Adaptive score pack — neon rush.", "#ff6ad5", null, null, null, false, true),
            new CosItem("music:clocktower", "music", "clocktower", "CLOCKTOWER PACK", 1728, "Adaptive score pack — clocktower.", "#d0703c", null, null, null, false, true),
            new CosItem("music:static9", "music", "static9", "STATIC-9 PACK", 2553, "Dark trap — booming 808s and rattling hat rolls.", "#7cf0c0", null, null, "weekly", false, true),
            new CosItem("music:lullbyte", "music", "lullbyte", "LULLBYTE PACK", 1920, "Adaptive score pack — lullbyte.", "#cfeaff", null, null, null, false, true),
            new CosItem("music:ironworks", "music", "ironworks", "IRONWORKS PACK", 2016, "Industrial metal — machine-tight chugs and a synth lead.", "#ff4f5e", null, null, null, false, true),
            new CosItem("music:driftline", "music", "driftline", "DRIFTLINE PACK", 2112, "Adaptive score pack — driftline.", "#a06cff", null, null, null, false, true),
            new CosItem("music:sunspire", "music", "sunspire", "SUNSPIRE PACK", 3091, "Adaptive score pack — sunspire.", "#ff6ad5", null, null, "monthly", false, true),
            new CosItem("music:depthgate", "music", "depthgate", "DEPTHGATE PACK", 2304, "Adaptive score pack — depthgate.", "#d0703c", null, null, null, false, true),
            new CosItem("music:gearfunk", "music", "gearfunk", "GEARFUNK PACK", 3360, "G-funk hip hop — rolling bass and a sliding whistle lead.", "#7cf0c0", null, null, "mystery", false, true),
            new CosItem("music:palegrid", "music", "palegrid", "PALE GRID PACK", 3494, "Adaptive score pack — pale grid.", "#cfeaff", null, null, "weekly", false, true),
            new CosItem("music:warcall", "music", "warcall", "WARCALL PACK", 2592, "Adaptive score pack — warcall.", "#ff4f5e", null, null, null, false, true),
            new CosItem("music:mistvale", "music", "mistvale", "MISTVALE PACK", 2688, "Adaptive score pack — mistvale.", "#a06cff", null, null, null, false, true),
            new CosItem("music:arclight", "music", "arclight", "ARCLIGHT PACK", 2784, "Adaptive score pack — arclight.", "#ff6ad5", null, null, null, false, true),
            new CosItem("music:undertow", "music", "undertow", "UNDERTOW PACK", 2880, "Adaptive score pack — undertow.", "#d0703c", null, null, null, false, true),
            new CosItem("music:gilded", "music", "gilded", "GILDED HALL PACK", 2976, "Adaptive score pack — gilded hall.", "#7cf0c0", null, null, null, false, true),
            new CosItem("music:rustbelt", "music", "rustbelt", "RUSTBELT PACK", 3072, "Sludge metal — slow swung riffs, organ and grit.", "#cfeaff", null, null, null, false, true),
            new CosItem("music:polaris", "music", "polaris", "POLARIS PACK", 4435, "Adaptive score pack — polaris.", "#ff4f5e", null, null, "weekly", false, true),
            new CosItem("music:finalboss", "music", "finalboss", "FINAL BOSS PACK", 4569, "Power metal — double kicks, twin guitars and strings.", "#a06cff", null, null, "monthly", false, true),
            new CosItem("lens:gxvignettejade", "lens", "gxvignettejade", "JADE VIGNETTE LENS", 780, "Tints the synthesis ritual — vignette optics in jade.", "#34d99a", null, null, null, false, true),
            new CosItem("lens:gxvignettecyan", "lens", "gxvignettecyan", "CYAN VIGNETTE LENS", 1000, "Tints the synthesis ritual — vignette optics in cyan.", "#39d8e0", null, null, null, false, true),
            new CosItem("lens:gxvignettefrost", "lens", "gxvignettefrost", "FROST VIGNETTE LENS", 1220, "Tints the synthesis ritual — vignette optics in frost.", "#cfeaff", null, null, null, false, true),
            new CosItem("lens:gxbloomjade", "lens", "gxbloomjade", "JADE BLOOM LENS", 1288, "Tints the synthesis ritual — bloom optics in jade.", "#34d99a", null, null, "mystery", false, true),
            new CosItem("lens:gxbloomcyan", "lens", "gxbloomcyan", "CYAN BLOOM LENS", 1140, "Tints the synthesis ritual — bloom optics in cyan.", "#39d8e0", null, null, null, false, true),
            new CosItem("lens:gxbloomfrost", "lens", "gxbloomfrost", "FROST BLOOM LENS", 1903, "Tints the synthesis ritual — bloom optics in frost.", "#cfeaff", null, null, "weekly", false, true),
            new CosItem("lens:gxgridjade", "lens", "gxgridjade", "JADE GRIDSIGHT LENS", 1060, "Tints the synthesis ritual — gridsight optics in jade.", "#34d99a", null, null, null, false, true),
            new CosItem("lens:gxgridcyan", "lens", "gxgridcyan", "CYAN GRIDSIGHT LENS", 1280, "Tints the synthesis ritual — gridsight optics in cyan.", "#39d8e0", null, null, null, false, true),
            new CosItem("lens:gxgridfrost", "lens", "gxgridfrost", "FROST GRIDSIGHT LENS", 1500, "Tints the synthesis ritual — gridsight optics in frost.", "#cfeaff", null, null, null, false, true),
            new CosItem("lens:gxpulsejade", "lens", "gxpulsejade", "JADE PULSESIGHT LENS", 1200, "Tints the synthesis ritual — pulsesight optics in jade.", "#34d99a", null, null, null, false, true),
            new CosItem("lens:gxpulsecyan", "lens", "gxpulsecyan", "CYAN PULSESIGHT LENS", 1987, "Tints the synthesis ritual — pulsesight optics in cyan.", "#39d8e0", null, null, "monthly", false, true),
            new CosItem("lens:gxpulsefrost", "lens", "gxpulsefrost", "FROST PULSESIGHT LENS", 1640, "Tints the synthesis ritual — pulsesight optics in frost.", "#cfeaff", null, null, null, false, true),
            new CosItem("lens:gxslitjade", "lens", "gxslitjade", "JADE SLITSCAN LENS", 1875, "Tints the synthesis ritual — slitscan optics in jade.", "#34d99a", null, null, "weekly", false, true),
            new CosItem("lens:gxslitcyan", "lens", "gxslitcyan", "CYAN SLITSCAN LENS", 1560, "Tints the synthesis ritual — slitscan optics in cyan.", "#39d8e0", null, null, null, false, true),
            new CosItem("lens:gxslitfrost", "lens", "gxslitfrost", "FROST SLITSCAN LENS", 1780, "Tints the synthesis ritual — slitscan optics in frost.", "#cfeaff", null, null, null, false, true),
            new CosItem("lens:gxiridjade", "lens", "gxiridjade", "JADE IRIDESCENT LENS", 1480, "Tints the synthesis ritual — iridescent optics in jade.", "#34d99a", null, null, null, false, true),
            new CosItem("lens:gxiridcyan", "lens", "gxiridcyan", "CYAN IRIDESCENT LENS", 2380, "Tints the synthesis ritual — iridescent optics in cyan.", "#39d8e0", null, null, "mystery", false, true),
            new CosItem("lens:gxiridfrost", "lens", "gxiridfrost", "FROST IRIDESCENT LENS", 1920, "Tints the synthesis ritual — iridescent optics in frost.", "#cfeaff", null, null, null, false, true),
            new CosItem("lens:gxdeepjade", "lens", "gxdeepjade", "JADE DEEPFIELD LENS", 1620, "Tints the synthesis ritual — deepfield optics in jade.", "#34d99a", null, null, null, false, true),
            new CosItem("lens:gxdeepcyan", "lens", "gxdeepcyan", "CYAN DEEPFIELD LENS", 2576, "Tints the synthesis ritual — deepfield optics in cyan.", "#39d8e0", null, null, "weekly", false, true),
            new CosItem("lens:gxdeepfrost", "lens", "gxdeepfrost", "FROST DEEPFIELD LENS", 2060, "Tints the synthesis ritual — deepfield optics in frost.", "#cfeaff", null, null, null, false, true),
            new CosItem("lens:gxsparkjade", "lens", "gxsparkjade", "JADE SPARKFIELD LENS", 2464, "Tints the synthesis ritual — sparkfield optics in jade.", "#34d99a", null, null, "monthly", false, true),
            new CosItem("lens:gxsparkcyan", "lens", "gxsparkcyan", "CYAN SPARKFIELD LENS", 1980, "Tints the synthesis ritual — sparkfield optics in cyan.", "#39d8e0", null, null, null, false, true),
            new CosItem("lens:gxsparkfrost", "lens", "gxsparkfrost", "FROST SPARKFIELD LENS", 2200, "Tints the synthesis ritual — sparkfield optics in frost.", "#cfeaff", null, null, null, false, true),
            new CosItem("lens:gxhazejade", "lens", "gxhazejade", "JADE HAZE LENS", 1900, "Tints the synthesis ritual — haze optics in jade.", "#34d99a", null, null, null, false, true),
            new CosItem("lens:gxhazecyan", "lens", "gxhazecyan", "CYAN HAZE LENS", 2120, "Tints the synthesis ritual — haze optics in cyan.", "#39d8e0", null, null, null, false, true),
            new CosItem("lens:gxhazefrost", "lens", "gxhazefrost", "FROST HAZE LENS", 3276, "Tints the synthesis ritual — haze optics in frost.", "#cfeaff", null, null, "weekly", false, true),
            new CosItem("sigil:gxs0", "sigil", "gxs0", "DAWN SIGIL", 720, "Your mark on every boot screen — the dawn sigil in jade.", "#34d99a", null, "❂", null, false, true),
            new CosItem("sigil:gxs1", "sigil", "gxs1", "OATH SIGIL", 824, "Your mark on every boot screen — the oath sigil in cobalt.", "#4f6cff", null, "♛", null, false, true),
            new CosItem("sigil:gxs2", "sigil", "gxs2", "HELIX SIGIL", 1299, "Your mark on every boot screen — the helix sigil in frost.", "#cfeaff", null, "⬡", "mystery", false, true),
            new CosItem("sigil:gxs3", "sigil", "gxs3", "VOW SIGIL", 1032, "Your mark on every boot screen — the vow sigil in cyan.", "#39d8e0", null, "※", null, false, true),
            new CosItem("sigil:gxs4", "sigil", "gxs4", "IRON SIGIL", 1136, "Your mark on every boot screen — the iron sigil in onyx.", "#6c7a98", null, "♥\uFE0E", null, false, true),
            new CosItem("sigil:gxs5", "sigil", "gxs5", "TIDE SIGIL", 1736, "Your mark on every boot screen — the tide sigil in crimson.", "#ff4f5e", null, "⛨\uFE0E", "monthly", false, true),
            new CosItem("sigil:gxs6", "sigil", "gxs6", "ASH SIGIL", 1881, "Your mark on every boot screen — the ash sigil in lime.", "#a8e84e", null, "▣", "weekly", false, true),
            new CosItem("sigil:gxs7", "sigil", "gxs7", "STAR SIGIL", 1448, "Your mark on every boot screen — the star sigil in ion.", "#7fd0ff", null, "✵", null, false, true),
            new CosItem("sigil:gxs8", "sigil", "gxs8", "ROOT SIGIL", 1552, "Your mark on every boot screen — the root sigil in violet.", "#a06cff", null, "♟\uFE0E", null, false, true),
            new CosItem("sigil:gxs9", "sigil", "gxs9", "CROWN SIGIL", 1656, "Your mark on every boot screen — the crown sigil in pearl.", "#dfe8f2", null, "⦾", null, false, true),
            new CosItem("sigil:gxs10", "sigil", "gxs10", "GATE SIGIL", 1760, "Your mark on every boot screen — the gate sigil in azure.", "#3fa8ff", null, "†", null, false, true),
            new CosItem("sigil:gxs11", "sigil", "gxs11", "WELL SIGIL", 1864, "Your mark on every boot screen — the well sigil in orchid.", "#ff6ad5", null, "❈", null, false, true),
            new CosItem("sigil:gxs12", "sigil", "gxs12", "PATH SIGIL", 1968, "Your mark on every boot screen — the path sigil in plasma.", "#ff9df5", null, "⚡\uFE0E", null, false, true),
            new CosItem("sigil:gxs13", "sigil", "gxs13", "KEY SIGIL", 2900, "Your mark on every boot screen — the key sigil in aurum.", "#ffce4a", null, "◈", "weekly", false, true),
            new CosItem("sigil:gxs14", "sigil", "gxs14", "LANTERN SIGIL", 2176, "Your mark on every boot screen — the lantern sigil in rust.", "#d0703c", null, "✤", null, false, true),
            new CosItem("sigil:gxs15", "sigil", "gxs15", "ANCHOR SIGIL", 3192, "Your mark on every boot screen — the anchor sigil in solflare.", "#ffae2e", null, "♦\uFE0E", "mystery", false, true),
            new CosItem("sigil:gxs16", "sigil", "gxs16", "ARROW SIGIL", 3337, "Your mark on every boot screen — the arrow sigil in magma.", "#ff7a3c", null, "⚛\uFE0E", "monthly", false, true),
            new CosItem("sigil:gxs17", "sigil", "gxs17", "SHIELD SIGIL", 2488, "Your mark on every boot screen — the shield sigil in aurora.", "#7cf0c0", null, "◆", null, false, true),
            new CosItem("sigil:gxs18", "sigil", "gxs18", "FLAME SIGIL", 2592, "Your mark on every boot screen — the flame sigil in jade.", "#34d99a", null, "✸", null, false, true),
            new CosItem("sigil:gxs19", "sigil", "gxs19", "LEAF SIGIL", 2696, "Your mark on every boot screen — the leaf sigil in cobalt.", "#4f6cff", null, "♞", null, false, true),
            new CosItem("sigil:gxs20", "sigil", "gxs20", "BOLT SIGIL", 3919, "Your mark on every boot screen — the bolt sigil in frost.", "#cfeaff", null, "⧉", "weekly", false, true),
            new CosItem("sigil:gxs21", "sigil", "gxs21", "MOON SIGIL", 2904, "Your mark on every boot screen — the moon sigil in cyan.", "#39d8e0", null, "‡", null, false, true),
            new CosItem("sigil:gxs22", "sigil", "gxs22", "PEAK SIGIL", 3008, "Your mark on every boot screen — the peak sigil in onyx.", "#6c7a98", null, "❋", null, false, true),
            new CosItem("sigil:gxs23", "sigil", "gxs23", "RIVER SIGIL", 3112, "Your mark on every boot screen — the river sigil in crimson.", "#ff4f5e", null, "⚙\uFE0E", null, false, true),
            new CosItem("sigil:gxs24", "sigil", "gxs24", "FORGE SIGIL", 3216, "Your mark on every boot screen — the forge sigil in lime.", "#a8e84e", null, "◉", null, false, true),
            new CosItem("sigil:gxs25", "sigil", "gxs25", "VEIL SIGIL", 3320, "Your mark on every boot screen — the veil sigil in ion.", "#7fd0ff", null, "✦", null, false, true),
            new CosItem("sigil:gxs26", "sigil", "gxs26", "OMEGA SIGIL", 3424, "Your mark on every boot screen — the omega sigil in violet.", "#a06cff", null, "♣\uFE0E", null, false, true),
            new CosItem("chip:gxlumeaurum", "chip", "gxlumeaurum", "AURUM LUME CHIP", 923, "Re-plates your bits chip in the header — aurum lume.", "#ffce4a", null, null, "weekly", false, true),
            new CosItem("chip:gxlumecobalt", "chip", "gxlumecobalt", "COBALT LUME CHIP", 1218, "Re-plates your bits chip in the header — cobalt lume.", "#4f6cff", null, null, "mystery", false, true),
            new CosItem("chip:gxlumeaurora", "chip", "gxlumeaurora", "AURORA LUME CHIP", 1080, "Re-plates your bits chip in the header — aurora lume.", "#7cf0c0", null, null, null, false, true),
            new CosItem("chip:gxbandaurum", "chip", "gxbandaurum", "AURUM BANDED CHIP", 790, "Re-plates your bits chip in the header — aurum banded.", "#ffce4a", null, null, null, false, true),
            new CosItem("chip:gxbandcobalt", "chip", "gxbandcobalt", "COBALT BANDED CHIP", 1000, "Re-plates your bits chip in the header — cobalt banded.", "#4f6cff", null, null, null, false, true),
            new CosItem("chip:gxbandaurora", "chip", "gxbandaurora", "AURORA BANDED CHIP", 1210, "Re-plates your bits chip in the header — aurora banded.", "#7cf0c0", null, null, null, false, true),
            new CosItem("chip:gxglowcaurum", "chip", "gxglowcaurum", "AURUM GLOW CHIP", 920, "Re-plates your bits chip in the header — aurum glow.", "#ffce4a", null, null, null, false, true),
            new CosItem("chip:gxglowccobalt", "chip", "gxglowccobalt", "COBALT GLOW CHIP", 1582, "Re-plates your bits chip in the header — cobalt glow.", "#4f6cff", null, null, "weekly", false, true),
            new CosItem("chip:gxglowcaurora", "chip", "gxglowcaurora", "AURORA GLOW CHIP", 1340, "Re-plates your bits chip in the header — aurora glow.", "#7cf0c0", null, null, null, false, true),
            new CosItem("chip:gxetchaurum", "chip", "gxetchaurum", "AURUM ETCHED CHIP", 1050, "Re-plates your bits chip in the header — aurum etched.", "#ffce4a", null, null, null, false, true),
            new CosItem("chip:gxetchcobalt", "chip", "gxetchcobalt", "COBALT ETCHED CHIP", 1260, "Re-plates your bits chip in the header — cobalt etched.", "#4f6cff", null, null, null, false, true),
            new CosItem("chip:gxetchaurora", "chip", "gxetchaurora", "AURORA ETCHED CHIP", 2058, "Re-plates your bits chip in the header — aurora etched.", "#7cf0c0", null, null, "monthly", false, true),
            new CosItem("chip:gxdualaurum", "chip", "gxdualaurum", "AURUM DUALTONE CHIP", 1180, "Re-plates your bits chip in the header — aurum dualtone.", "#ffce4a", null, null, null, false, true),
            new CosItem("chip:gxdualcobalt", "chip", "gxdualcobalt", "COBALT DUALTONE CHIP", 1390, "Re-plates your bits chip in the header — cobalt dualtone.", "#4f6cff", null, null, null, false, true),
            new CosItem("chip:gxdualaurora", "chip", "gxdualaurora", "AURORA DUALTONE CHIP", 2240, "Re-plates your bits chip in the header — aurora dualtone.", "#7cf0c0", null, null, "weekly", false, true),
            new CosItem("chip:gxmirroraurum", "chip", "gxmirroraurum", "AURUM MIRROR CHIP", 1310, "Re-plates your bits chip in the header — aurum mirror.", "#ffce4a", null, null, null, false, true),
            new CosItem("chip:gxmirrorcobalt", "chip", "gxmirrorcobalt", "COBALT MIRROR CHIP", 1520, "Re-plates your bits chip in the header — cobalt mirror.", "#4f6cff", null, null, null, false, true),
            new CosItem("chip:gxmirroraurora", "chip", "gxmirroraurora", "AURORA MIRROR CHIP", 1730, "Re-plates your bits chip in the header — aurora mirror.", "#7cf0c0", null, null, null, false, true),
            new CosItem("chip:gxcircaurum", "chip", "gxcircaurum", "AURUM CIRCUIT CHIP", 1440, "Re-plates your bits chip in the header — aurum circuit.", "#ffce4a", null, null, null, false, true),
            new CosItem("chip:gxcirccobalt", "chip", "gxcirccobalt", "COBALT CIRCUIT CHIP", 1650, "Re-plates your bits chip in the header — cobalt circuit.", "#4f6cff", null, null, null, false, true),
            new CosItem("chip:gxcircaurora", "chip", "gxcircaurora", "AURORA CIRCUIT CHIP", 1860, "Re-plates your bits chip in the header — aurora circuit.", "#7cf0c0", null, null, null, false, true),
            new CosItem("chip:gxghostaurum", "chip", "gxghostaurum", "AURUM GHOST CHIP", 2198, "Re-plates your bits chip in the header — aurum ghost.", "#ffce4a", null, null, "weekly", false, true),
            new CosItem("chip:gxghostcobalt", "chip", "gxghostcobalt", "COBALT GHOST CHIP", 2492, "Re-plates your bits chip in the header — cobalt ghost.", "#4f6cff", null, null, "monthly", false, true),
            new CosItem("chip:gxghostaurora", "chip", "gxghostaurora", "AURORA GHOST CHIP", 1990, "Re-plates your bits chip in the header — aurora ghost.", "#7cf0c0", null, null, null, false, true),
            new CosItem("chip:gxregalaurum", "chip", "gxregalaurum", "AURUM REGAL CHIP", 1700, "Re-plates your bits chip in the header — aurum regal.", "#ffce4a", null, null, null, false, true),
            new CosItem("chip:gxregalcobalt", "chip", "gxregalcobalt", "COBALT REGAL CHIP", 1910, "Re-plates your bits chip in the header — cobalt regal.", "#4f6cff", null, null, null, false, true),
            new CosItem("chip:gxregalaurora", "chip", "gxregalaurora", "AURORA REGAL CHIP", 2120, "Re-plates your bits chip in the header — aurora regal.", "#7cf0c0", null, null, null, false, true),
            new CosItem("title:gxhcent", "title", "gxhcent", "CENTURION-OMEGA", 0, "1200 arena victories — earned, never sold.", null, null, null, null, true, true),
            new CosItem("title:gxhyear", "title", "gxhyear", "WARDEN OF THE YEAR", 0, "a 365-day daily signal streak.", null, null, null, null, true, true),
            new CosItem("title:gxhvault", "title", "gxhvault", "MASTER OF THE VAULT", 0, "75 mystery caches opened.", null, null, null, null, true, true),
            new CosItem("title:gxhsing", "title", "gxhsing", "SINGULARITY SHEPHERD", 0, "hold a Singularity-class entity.", null, null, null, null, true, true),
            new CosItem("badge:gxhwall", "badge", "gxhwall", "WALL OF LEGENDS", 0, "own three Legendary-or-better entities.", "#ffce4a", null, "❖", null, true, true),
            new CosItem("badge:gxhfull", "badge", "gxhfull", "FULL DRESS", 0, "own 400 marketplace pieces.", "#ffce4a", null, "❖", null, true, true),
            new CosItem("badge:gxhcur", "badge", "gxhcur", "CURATOR’S FRIEND", 0, "donate 200 entities to the vault.", "#ffce4a", null, "❖", null, true, true),
            new CosItem("badge:gxhera", "badge", "gxhera", "ERA COLLECTOR", 0, "complete any full cosmetic category.", "#ffce4a", null, "❖", null, true, true),
        };

        /// <summary>
        /// Id-to-item cache for Of. It stays null until the first Of call, is then filled once from
        /// Rows and is never rebuilt. Any later change to the rows reached through All is not
        /// reflected in which Ids it knows.
        /// </summary>
        static Dictionary<string, CosItem> _by;
        /// <summary>
        /// Returns the backing array itself, typed as IList, not a copy. Add, Remove and Insert
        /// throw NotSupportedException because arrays are fixed size. A write through the indexer
        /// replaces the row that OfKind, Available and callers see. It does not update the already
        /// built _by or _rotPool caches.
        /// </summary>
        public static IList<CosItem> All => Rows;

        /// <summary>
        /// Looks up one item by exact Id. It returns null both for a null id and for an id not in
        /// the catalogue, so callers must handle null rather than expect an exception. The first
        /// call pays for building the dictionary over all rows, and every later call is a single
        /// hash lookup.
        /// </summary>
        public static CosItem Of(string id)
        {
            // Lazy initialisation with no lock. Two threads making their first call together may
            // each build a dictionary. Both are built from the same rows and the last assignment
            // wins, so lookups give the same answers either way.
            if (_by == null)
            {
                // StringComparer.Ordinal makes lookups case-sensitive and culture-independent, so
                // "Frame:holo" does not find "frame:holo".
                var d = new Dictionary<string, CosItem>(StringComparer.Ordinal);
                // The ContainsKey guard means that for a duplicate Id the earliest row in Rows
                // wins and later rows are silently skipped, rather than throwing the
                // ArgumentException that Dictionary.Add would raise. A duplicate Id would still be
                // reached through OfKind and All.
                foreach (var it in Rows)
                    if (!d.ContainsKey(it.Id)) d[it.Id] = it;
                // The dictionary is filled in a local and only then published. As a result _by is
                // either null or complete, never half-built when the next lookup reads it.
                _by = d;
            }
            // The null check has to come first because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key. Any miss yields null through the conditional.
            return id != null && _by.TryGetValue(id, out var c) ? c : null;
        }

        /// <summary>
        /// Filters the catalogue by Kind using ordinary string equality, which is ordinal and
        /// case-sensitive. Passing null returns rows whose Kind is null, and an unknown kind gives
        /// an empty sequence, not null. It is an iterator, so nothing runs until the result is
        /// enumerated. Each enumeration rescans all rows, and the matches come back in table order.
        /// </summary>
        public static IEnumerable<CosItem> OfKind(string kind)
        {
            // This is a full linear scan on every enumeration, with no index. Callers that
            // enumerate the same kind repeatedly can materialise it once with ToList.
            foreach (var c in Rows)
                if (c.Kind == kind) yield return c;
        }

        // ---- rotation gating ----
        // FNV-1a 32-bit.
        public static uint CosHash(string s)
        {
            // The multiply overflows on almost every step by design. Unchecked makes it wrap
            // modulo 2^32 even if the project is compiled with checked arithmetic. Without it,
            // that build setting would make the method throw OverflowException.
            unchecked
            {
                // Starting value of the 32-bit FNV-1a hash. This is also the result for a null or
                // empty string: 0x811c9dc5, which is 2166136261.
                uint h = 0x811c9dc5;
                // A null string skips the loop, so null and "" hash identically. In Available and
                // WeeklySpecial the input is always a concatenation, so it is never null there.
                if (s != null)
                    for (int i = 0; i < s.Length; i++)
                    {
                        // XORs the whole 16-bit UTF-16 char, not a byte. For ASCII text this
                        // matches byte-wise FNV-1a. For non-ASCII text the result differs from
                        // FNV-1a computed over UTF-8 bytes, so any other code that must reproduce
                        // these values has to hash the same char units.
                        h ^= s[i];
                        // FNV-1a order: XOR first, then multiply by the 32-bit FNV prime,
                        // wrapping. Swapping the two steps would give FNV-1 and change every
                        // rotation result.
                        h *= 0x01000193;
                    }
                // Worked example: for "a" (0x61), 0x811c9dc5 ^ 0x61 = 0x811c9da4. Multiplied by
                // 0x01000193 and wrapped, that gives 0xe40c292c, the standard FNV-1a test value.
                return h;
            }
        }

        /// <summary>
        /// Returns the ISO 8601 week of the calendar date in local, packed as year*100 + week,
        /// where the year is the ISO week-year and not always local.Year. It is the time key for
        /// weekly rotation and for WeeklySpecial. The number only changes at the start of a Monday,
        /// so weekly results stay fixed from Monday through Sunday.
        /// </summary>
        public static int IsoWeek(DateTime local)
        {
            // Rebuilding from Year, Month and Day drops the time of day, so later subtractions
            // give whole days. The Kind is stamped Utc without any conversion, so the week follows
            // the date as written in local, whatever Kind local carries.
            var d = new DateTime(local.Year, local.Month, local.Day, 0, 0, 0, DateTimeKind.Utc);
            // Thu of the same ISO week
            int dow = ((int)d.DayOfWeek + 6) % 7;
            // This is a shift to the Thursday of the same Monday-based week. The dow expression
            // maps Monday to 0 and Sunday to 6. Example: Monday 2024-12-30 has dow 0 and moves +3
            // days to Thursday 2025-01-02. Sunday 2024-12-29 has dow 6 and moves −3 days to
            // Thursday 2024-12-26.
            d = d.AddDays(-dow + 3);
            // Under the ISO rule, 4 January always falls in week 1 of its year. It is taken in the
            // Thursday's year, which is the ISO week-year, so the anchor is right even when the
            // input date lies in late December or early January.
            var w1 = new DateTime(d.Year, 1, 4, 0, 0, 0, DateTimeKind.Utc);
            // Signed whole days from 4 January to the Thursday. This is negative when the Thursday
            // falls before 4 January. Example: from Thursday 2025-01-02 to 2025-01-04 it is −2.
            double weeks = (d - w1).TotalDays;
            // The ISO week-year is the year of that week's Thursday. That is why 2024-12-30
            // reports year 2025, and 2021-01-01 reports year 2020.
            int yy = d.Year;
            // Subtracting 3 and adding the Monday-based weekday of 4 January turns the day count
            // into days since the Thursday of week 1. That count is an exact multiple of 7, so the
            // rounding in MarketRules.JsRound only absorbs floating-point error. Example:
            // 2025-01-04 is a Saturday, giving 5, so (−2 − 3 + 5) / 7 = 0 and wk = 1.
            int wk = 1 + MarketRules.JsRound((weeks - 3 + ((int)w1.DayOfWeek + 6) % 7) / 7.0);
            // Packed as yyyyww. 2024-12-30 gives 202501, and years with 53 ISO weeks produce
            // values like 202053. The value is only used as part of a hash key, so it is not meant
            // for date arithmetic.
            return yy * 100 + wk;
        }

        /// <summary>
        /// Daily rotation key. InvariantCulture keeps digits and the Gregorian calendar fixed
        /// whatever the current culture, for example 2025-03-07. A culture-dependent format would
        /// let two machines compute different daily schedules for the same date.
        /// </summary>
        static string Day(DateTime local) =>
            local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Decides whether an item can be bought or shown on the date in local. Items with no
        /// rotation are always available. Rotating items pass when the caller's owns callback
        /// reports the Id, or when their hash for the current period hits the modulus. The check is
        /// deterministic: the same item and date always give the same answer, with no stored state.
        /// owns may be null, and it is called at most once, only for rotating items.
        /// </summary>
        public static bool Available(CosItem it, DateTime local, Func<string, bool> owns = null)
        {
            // Null yields false rather than throwing. That lets OnShelf and callers pass the
            // result of Of straight in without a separate null check.
            if (it == null) return false;
            // A null Rot means the item is not rotation-gated at all. It is on offer every day,
            // and neither ownership nor the hash is consulted.
            if (it.Rot == null) return true;
            // Ownership is checked before the rotation hash, so an owned rotating item counts as
            // available even in periods when its hash misses. Removing this line would make owned
            // items vanish from OnShelf outside their rotation window.
            if (owns != null && owns(it.Id)) return true;
            // Weekly gate, with a key such as "frame:gxconduitorchid|W202501". Putting the Id in
            // the key gives each item its own schedule. The item is available in weeks whose hash
            // is divisible by 3, which is roughly one week in three if the hash spreads evenly.
            if (it.Rot == "weekly") return CosHash(it.Id + "|W" + IsoWeek(local)) % 3 == 0;
            // Monthly gate. The month is written 0-based and unpadded, so March 2025 gives the key
            // "<id>|M2025-2". Switching to a 1-based or padded month would reshuffle every monthly
            // item's schedule. An item passes in months whose hash is divisible by 4.
            if (it.Rot == "monthly") return CosHash(it.Id + "|M" + local.Year + "-" + (local.Month - 1)) % 4 == 0;
            // Any other non-null Rot falls to this daily gate, keyed by the invariant date string,
            // for example "<id>|D2025-03-07". It passes when the hash is divisible by 9. A
            // misspelt "weekly" or "monthly" ends up here and silently becomes daily.
            return CosHash(it.Id + "|D" + Day(local)) % 9 == 0;
        }

        /// <summary>
        /// Cached pool of rows that WeeklySpecial chooses from. It is built on the first call, kept
        /// in Rows order, and never rebuilt afterwards.
        /// </summary>
        static List<CosItem> _rotPool;
        /// <summary>
        /// Picks one item for the ISO week of local. Every caller gets the same item for the whole
        /// Monday-to-Sunday week. The pick uses only the week number and the pool order. It does
        /// not call Available or look at ownership, so the chosen item is not required to pass its
        /// own rotation gate that week. It returns null only when no row qualifies for the pool.
        /// </summary>
        public static CosItem WeeklySpecial(DateTime local)
        {
            // Lazy and unlocked, like Of. Concurrent first calls may each build a pool, but the
            // pools are identical, so the choice does not depend on which one is stored.
            if (_rotPool == null)
            {
                // Filled into a local before publishing, so _rotPool is never observed partly
                // built.
                var pool = new List<CosItem>();
                // Every row with any non-null Rot qualifies, whether weekly, monthly or another
                // value, as long as it is not Hidden. Cost is not checked here, unlike OnShelf.
                foreach (var x in Rows)
                    if (x.Rot != null && !x.Hidden) pool.Add(x);
                // Published once. Rows changed later through All do not alter this pool.
                _rotPool = pool;
            }
            // The guard prevents a divide-by-zero in the modulus below when no row has a rotation,
            // or when every rotating row is hidden.
            if (_rotPool.Count == 0) return null;
            // The key is "WKSP|" plus the packed week, for example "WKSP|202501". The uint
            // remainder is always below Count, so the cast to int cannot overflow and the index is
            // always in range. Because the index depends on pool position, changing the order or
            // membership of rotating rows remaps past and future weeks alike.
            return _rotPool[(int)(CosHash("WKSP|" + IsoWeek(local)) % (uint)_rotPool.Count)];
        }

        /// <summary>
        /// Discounted price: 65% of Cost, rounded by MarketRules.JsRound. Example: Cost 2015 gives
        /// 1309.75, which rounds to 1310. Cost 2436 gives 1583.4, which rounds to 1583. A null item
        /// prices at 0 rather than throwing. It does not check whether the item is the current
        /// WeeklySpecial.
        /// </summary>
        public static int WeeklyPrice(CosItem it) => it == null ? 0 : MarketRules.JsRound(it.Cost * 0.65);

        /// <summary>
        /// An item is on the shelf only when it exists, is not Hidden, has a Cost above 0, and
        /// passes Available for that date. Zero-cost rows therefore never appear, even though
        /// Available alone would accept them. owns is passed through, so an owned rotating item
        /// stays listed outside its window. A null owns is accepted because Available tolerates it.
        /// </summary>
        public static bool OnShelf(CosItem it, DateTime local, Func<string, bool> owns) =>
            it != null && !it.Hidden && it.Cost > 0 && Available(it, local, owns);
    }
}
