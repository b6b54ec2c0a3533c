using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism;

/// <summary>
/// What a made thing is made of: each category names a primitive, and the thing's feature
/// record is built from that primitive and the properties of its parts.
/// </summary>
public static class CraftMaterials
{
    // ── the primitives ───────────────────────────────────────────────────

    /// <summary>The primitive a category's product is made of; bark when no other applies.</summary>
    public static int PrimOf(int cat) => cat switch
    {
        (int)Cat.Vessel or (int)Cat.Bottle => (int)Prim.Shell,
        (int)Cat.PlantBed or (int)Cat.Brew => (int)Prim.Reed,
        _ => (int)Prim.Bark,
    };

    /// <summary>A made thing's feature record (sixteen values, 0..255), built from the
    /// properties of its recipe's parts and the category's primitive. Zeros when the recipe
    /// has no parts.</summary>
    public static int[] FeaturesOf(int recipe)
    {
        var spec = CraftRecipes.Of(recipe);
        // Recipes with no parts, or unknown ones, give sixteen zeros.
        if (spec == null || spec.Parts == null || spec.Parts.Length == 0) return new int[16];
        var vs = new int[spec.Parts.Length][];
        for (int p = 0; p < vs.Length; p++)
        {
            var pp = MindBehave.Props(spec.Parts[p]);
            var qq = new int[16];
            // Only the first twelve properties are taken, each scaled from 0..1 to 0..255 (e.g.
            // 0.5 → 128); the last four stay 0.
            for (int q = 0; q < 12 && pp != null; q++) qq[q] = (int)Math.Round(255.0 * pp[q]);
            vs[p] = qq;
        }
        return MindWays.Product(vs, PrimOf(spec.Cat));
    }

    /// <summary>The same, measured on the thing once it exists.</summary>
    public static int[] FeaturesOf(Thing? t) => t == null ? new int[16] : FeaturesOf(t.Recipe);

    /// <summary>The feature record, bundled through the sim.</summary>
    public static int KindTo(Sim sim, Thing t)
    {
        var f = FeaturesOf(t);
        var rec = new float[16];
        // Copies the integer features to floats for bundling; the values keep their 0..255 range.
        for (int q = 0; q < 16; q++) rec[q] = f[q];
        return MindWays.BundleOf(sim, rec, 0);
    }

    /// <summary>Does this recipe make something pointed: feature 9 at least 96 and feature 7
    /// at least 128.</summary>
    public static bool Pointed(int recipe)
    {
        // Features are rebuilt from the recipe on every call; nothing is cached.
        var f = FeaturesOf(recipe);
        return f[9] >= 96 && f[7] >= 128;
    }

    /// <summary>Does this recipe make bedding: feature 8 at least 192 and feature 7 below 128.</summary>
    public static bool Bedding(int recipe)
    {
        var f = FeaturesOf(recipe);
        return f[8] >= 192 && f[7] < 128;
    }

    // ── the mark ─────────────────────────────────────────────────────────

    /// <summary>Stores the thing's feature record under its object id, each value clamped to
    /// 0..255.</summary>
    public static void Mark(ValeShared v, int objectId, int[] features)
    {
        if (v == null || features == null) return;
        // The map is created on first use; a later mark for the same id replaces the earlier
        // record.
        v.MadeFeat ??= new Dictionary<int, int[]>();
        var q = new int[16];
        // A shorter input leaves the remaining entries 0; extra values past sixteen are ignored.
        for (int i = 0; i < q.Length && i < features.Length; i++)
            q[i] = features[i] < 0 ? 0 : features[i] > 255 ? 255 : features[i];
        v.MadeFeat[objectId] = q;
    }
}
