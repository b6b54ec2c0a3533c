/*
 * Writes and reads the optional craft extras of decor items and keepsakes, plus the gift a life
 * carries. Writers emit the extra keys only when a craft is set. Readers accept a craft only when
 * it is a whole, finite number that TrinketDesign.Valid accepts, and otherwise reset every extra
 * to zero. ReadGift builds a decor item from a saved gift object and returns it only when it
 * carries a craft.
 */
using System;

namespace Buddies.Evolution.Organism;

/// <summary>Save codec: optional DecorItem extras (<c>c</c>,<c>m</c>,<c>mk</c>), Keepsake extras and gift items.</summary>
public static partial class CraftJson
{
    /// <summary>The craft and maker extras, written only when set: items without them write
    /// nothing extra.</summary>
    internal static void WriteDecorExtra(Json.W o, DecorItem x)
    {
        // Mats is written only beside Craft, so the reader trusts "m" only when "c" is a valid
        // design.
        if (x.Craft != 0) o.Key("c").Int(x.Craft).Key("m").Int(x.Mats);
        if (x.Maker != null) o.Key("mk").Str(x.Maker);
    }
    internal static void ReadDecorExtra(JObj d, DecorItem x)
    {
        double cr = Json.Num(d["c"]);
        // The Floor test rejects fractions before the cast: 3.5 is refused rather than truncated
        // to 3. NaN and infinities fail IsFinite.
        if (Js.IsFinite(cr) && cr == Math.Floor(cr) && TrinketDesign.Valid((int)cr))
        { x.Craft = (int)cr; x.Mats = Craft.SanMats(I(d["m"], 0, int.MaxValue)); }
        else { x.Craft = 0; x.Mats = 0; }
        // Seed yields a normalized seed only for a 64-digit hex string, so a missing or malformed
        // maker reads as null.
        x.Maker = Seed(d["mk"]);
    }

    internal static void WriteKeepExtra(Json.W o, Keepsake k)
    {
        // Hue is tied to the craft: without one it is neither written nor read back, and
        // ReadKeepExtra sets it to 0.
        if (k.Craft != 0) o.Key("c").Int(k.Craft).Key("m").Int(k.Mats).Key("hue").Int(k.Hue);
    }
    internal static void ReadKeepExtra(JObj d, Keepsake k)
    {
        double cr = Json.Num(d["c"]);
        if (Js.IsFinite(cr) && cr == Math.Floor(cr) && TrinketDesign.Valid((int)cr))
        { k.Craft = (int)cr; k.Mats = Craft.SanMats(I(d["m"], 0, int.MaxValue)); k.Hue = I(d["hue"], 0, 359); }
        else { k.Craft = 0; k.Mats = 0; k.Hue = 0; }
    }

    private static void WriteDecorItem(Json.W o, DecorItem x)
    {
        // A null By is written as an empty string.
        o.Obj().Key("kind").Int(x.Kind).Key("var").Int(x.Var).Key("hue").Int(x.Hue).Key("slot").Int(x.Slot).Key("tick").Int(x.Tick).Key("by").Str(x.By ?? "");
        WriteDecorExtra(o, x);
        o.End();
    }
    private static DecorItem? ReadGift(JObj? d)
    {
        if (d == null) return null;
        double kind = Json.Num(d["kind"]);
        if (!Js.IsFinite(kind) || kind != Math.Floor(kind) || !Hearth.DecorKind((int)kind)) return null;
        // A gift has no slot and no author: Slot is fixed at 0 and By at "", whatever the save
        // holds.
        var x = new DecorItem { Kind = (int)kind, Var = I(d["var"], 0, 2), Hue = I(d["hue"], 0, 359), Slot = 0, Tick = Lg(d["tick"], 0, 1e15, 0), By = "" };
        ReadDecorExtra(d, x); // a gift is only kept when it carries a craft
        return x.Craft != 0 ? x : null;
    }
}
