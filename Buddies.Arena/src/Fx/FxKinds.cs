namespace Buddies.Arena.Fx
{
    /// <summary>
    /// A v1 atlas sprite. The value is the atlas cell (FxAtlas.Uv), so the 32 drawn shapes keep
    /// FxAtlas.Shape's order; Star names the five-point star cell.
    /// </summary>
    public enum Spr
    {
        Soft, Dot, Streak, Star4, Ring, Hex, HexFill, Shard, Diamond, Flame, Bubble, Snow, Smoke, Leaf,
        Code0, Code1, Omega, Gear, ArrowUp, ArrowDown, Shield, Cracked, Cross, Plus, StarPt, Heart, Bolt,
        Spiral, Drop, Sigil, Chevron, Rune,
        Star = StarPt,
    }

    /// <summary>An FX2 sprite-sheet cell (Fx2Atlas.Uv: a 16 x 16 grid, so at most 256 cells).</summary>
    public enum Spr2
    {
        Glow, GlowHot, Disc, Dot, Spark, SparkFat, Glint, Flare, Bokeh, Ray, Star, Star4, Star6,
        Hex, HexFill, HexStroke, HexLattice, RingThin, RingHexStroke, Code0, Code1, Bracket, Chevron, Gap,
        PxSquare, PxTiny, PxLine, PxSlab, PxCluster, PxDiamond, PxLead,
        Ember, FlameA, FlameB, FlameC, Fireball, HeatWisp, Steam, SmokeA, SmokeB, SmokeC, Dust, Puff, Mist, Breath,
        SnowA, SnowB, SnowC, IceGlint, Icicle, Frost, FrostRing, ShardA, ShardB, ShardC, MetalShard,
        RockA, RockB, RockC, Pebble, Drip, Splash, Bubble, BubblePop, Goo, GooDrip, AcidSplat,
        VoidWisp, VoidStar, EnergyWisp, Spiral, Bolt, Omega, Rune, Sigil, SigilHex, SigilOmega, SigilRune,
        SigilSyncharge, WarHex, Gear, Shield, Cracked, Cross, Plus, Heart, Leaf, Pollen, ArrowUp, ArrowDown,
    }

    /// <summary>
    /// Particle and shape blend. The value picks the FX2 particle layer (Fx2Particles.MeshOf:
    /// 0 additive glow, 1 normal glow, 2 normal); Alpha and Opaque are the names 011's warm-up
    /// gives the normal and glow layers.
    /// </summary>
    public enum FxBlend
    {
        Add, Glow, Normal,
        Alpha = Normal,
        Opaque = Glow,
    }

    /// <summary>A flipbook tile of fx2-flip; 1-based (Fx2Atlas.Frame), None for a plain sprite.</summary>
    public enum Flip
    {
        None, Fire, Energy, Smoke, Explosion,
    }

    /// <summary>What a falling mote does on the arena floor (Fx2Particles.Contact).</summary>
    public enum FloorHit
    {
        None, Bounce, Settle, Die, Splash,
    }

    /// <summary>Grow-in curve of a v1 mesh shape or an FX2 shape.</summary>
    public enum Grow
    {
        Linear, InQuad, OutQuad, InOutQuad, OutCubic, OutBack,
    }

    /// <summary>v1 mesh-shape kinds (FxMeshes).</summary>
    public enum Shape
    {
        Ring, Dome, Disc, Vortex, Spike, Shell, Pillar, Orb, Glyph, Trail, Bolt, Beam,
    }

    /// <summary>Surface look of an FX2 globe (the shader's _Style).</summary>
    public enum GlobeStyle
    {
        Orb, Shield, Field, Frost, Void, Sun, Circuit,
    }

    /// <summary>Surface look of an FX2 column (the shader's _Style).</summary>
    public enum ColumnStyle
    {
        Energy, Fire, Frost, Light,
    }

    /// <summary>A floor decal cell of fx2-decals (a 2 x 2 grid, Fx2Atlas.DecalUv).</summary>
    public enum DecalKind
    {
        Scorch, Cracks, Frost, Acid,
    }

    /// <summary>Floating-number styles of FxText.</summary>
    public enum PopKind
    {
        Damage, Crit, Weak, Resist, Immune, Miss, Heal, Energy, Status, Combo, Callout,
    }
}
