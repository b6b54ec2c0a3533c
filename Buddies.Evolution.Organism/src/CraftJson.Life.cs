/*
 * Writes a creature's crafting life as one object under the "craft" key, and reads it back from
 * that inner object. Arrays are written with their lengths or fixed positions, and the reader
 * depends on that layout: the twelve counters in "n" and the tuples in "spot", "go", "skip" and
 * "camp" are matched by index. Each field is read on its own. A bad value is clamped, replaced by
 * a default or dropped, and this never invalidates the fields around it. Cross-field rules are
 * reapplied on read: Invented is masked by Known, a plan needs at least one valid step, a gift
 * target needs a gift, and an act that is not owned has no end.
 */
using System;

namespace Buddies.Evolution.Organism;

/// <summary>Save codec — the life half. One malformed field drops what it carries and keeps
/// the rest.</summary>
public static partial class CraftJson
{
    public static void WriteLife(Json.W o, CraftLife L)
    {
        // Glimpse is written as hex, and ReadLife decodes it through Bytes into 23 bytes.
        o.Key("craft").Obj().Key("known").Int(L.Known).Key("invented").Int(L.Invented).Key("glimpse").Hex(L.Glimpse)
            .Key("teachers").Arr();
        for (int i = 0; i < L.Teachers.Count; i++)
        {
            var t = L.Teachers[i];
            o.Obj().Key("seed").Str(t.Seed).Key("bits").Int(t.Bits).Key("n").Int(t.N).End();
        }
        // A missing plan is written as an explicit null, and ReadLife then leaves L.Plan unset.
        o.EndArr().Key("climb").Int(L.Climb).Key("plan");
        var p = L.Plan;
        if (p == null) o.Null();
        else
        {
            o.Obj().Key("goal").Int(p.Goal).Key("target").Int(p.Target).Key("n").Int(p.N).Key("steps").Arr();
            // Only the first N steps are written, so unused slots in the Steps array never reach
            // the save.
            for (int i = 0; i < p.N; i++) o.Int(p.Steps[i]);
            o.EndArr().Key("step").Int(p.Step).Key("since").Int(p.Since).Key("paused").Bool(p.Paused).End();
        }
        o.Key("hunt");
        var h = L.Hunt;
        if (h == null) o.Null();
        else
        {
            // x, y, score and why are parallel arrays of length N, and the reader pairs them by
            // index.
            o.Obj().Key("n").Int(h.N).Key("x").Arr();
            for (int i = 0; i < h.N; i++) o.Dbl(h.X[i]);
            o.EndArr().Key("y").Arr();
            for (int i = 0; i < h.N; i++) o.Dbl(h.Y[i]);
            o.EndArr().Key("score").Arr();
            for (int i = 0; i < h.N; i++) o.Int(h.Score[i]);
            o.EndArr().Key("why").Arr();
            for (int i = 0; i < h.N; i++) o.Int(h.Why[i]);
            o.EndArr().Key("at").Int(h.At).Key("since").Int(h.Since).Key("look").Bool(h.FromLookout);
            // "den" is written only when some entry is nonzero, so a hunt with no dens has no
            // "den" key and reads back with Den left as constructed.
            bool us = false;
            for (int i = 0; i < h.N; i++) if (h.Den[i] != 0) us = true;
            if (us)
            {
                o.Key("den").Arr();
                for (int i = 0; i < h.N; i++) o.Int(h.Den[i]);
                o.EndArr();
            }
            o.End();
        }
        o.Key("act").Int(L.Act).Key("actThing").Int(L.ActThing).Key("actRecipe").Int(L.ActRecipe)
            .Key("actRound").Int(L.ActRound).Key("actEnd").Int(L.ActEnd).Key("actX").Dbl(L.ActX).Key("actY").Dbl(L.ActY)
            .Key("giftFor").Int(L.GiftFor).Key("gift");
        if (L.Gift == null) o.Null(); else WriteDecorItem(o, L.Gift);
        // The order of the "n" array is fixed: ReadLife unpacks c[0]..c[11] into the same twelve
        // counters in this order.
        o.Key("carryThing").Int(L.CarryThing).Key("holding").Int(L.Holding).Key("cupFull").Bool(L.CupFull)
            .Key("n").Arr().Int(L.Made).Int(L.Trinkets).Int(L.Given).Int(L.Studied).Int(L.Taught).Int(L.Watered)
            .Int(L.Slides).Int(L.Swings).Int(L.Kites).Int(L.Hunted).Int(L.Helped).Int(L.Visited).EndArr().Key("firsts").Int(L.Firsts)
            .Key("spot").Arr().Int(L.SpotWhy).Dbl(L.SpotX).Dbl(L.SpotY).EndArr()
            .Key("studyCool").Int(L.StudyCool).Key("studyThing").Int(L.StudyThing).Key("slideUntil").Int(L.SlideUntil).Key("playCool").Int(L.PlayCool)
            .Key("go").Arr().Dbl(L.GoX).Dbl(L.GoY).Dbl(L.GoBest).Int(L.GoSince).EndArr()
            .Key("skip").Arr().Dbl(L.SkipX).Dbl(L.SkipY).Int(L.SkipUntil).EndArr();
        // Camp fields are optional in the payload; omitted when no camp — older saves without them
        // still load (ReadLife defaults missing fields).
        if (L.CampX >= 0) o.Key("camp").Arr().Dbl(L.CampX).Dbl(L.CampY).Int(L.CampSince).Int(L.CampUntil).Int(L.CampWhy).EndArr();
        // A negative CampCool means none; the key is then omitted and ReadLife falls back to -1.
        if (L.CampCool >= 0) o.Key("campCool").Int(L.CampCool);
        // Each remembered camp is a three-element array [x, y, why], and the reader skips any
        // shorter one.
        if (L.CampsN > 0) { o.Key("camps").Arr(); for (int i = 0; i < L.CampsN; i++) o.Arr().Dbl(L.CampsX[i]).Dbl(L.CampsY[i]).Int(L.CampsWhy[i]).EndArr(); o.EndArr(); }
        if (L.Camped > 0) o.Key("camped").Int(L.Camped);
        // Closes the object opened under "craft"; the caller owns the enclosing object.
        o.End();
    }

    /// <summary>
    /// raw is the object stored under "craft". Returns null when raw is not an object. self is the
    /// creature's own seed and is excluded from its teachers.
    /// </summary>
    public static CraftLife? ReadLife(object? raw, string self)
    {
        var root = Json.AsObj(raw);
        if (root == null) return null;
        var L = new CraftLife();
        L.Known = I(root["known"], 0, 8388607);
        // The mask keeps only inventions that are also known: Known 0b101 with invented 0b111
        // gives 0b101.
        L.Invented = I(root["invented"], 0, 8388607) & L.Known; // can't invent unknown
        // Bytes returns 23 zero bytes when the value is missing, not a string or contains a
        // non-hex pair.
        L.Glimpse = Bytes(root["glimpse"], 23);

        var arr = Json.AsArr(root["teachers"]);
        if (arr != null)
            for (int i = 0; i < arr.Count && L.Teachers.Count < 8; i++)
            {
                var d = Json.AsObj(arr[i]);
                if (d == null) continue;
                string? seed = Seed(d["seed"]);
                if (seed == null || seed == self) continue;
                bool dup = false;
                for (int k = 0; k < L.Teachers.Count; k++) if (L.Teachers[k].Seed == seed) { dup = true; break; }
                if (dup) continue;
                L.Teachers.Add(new CraftTeacher { Seed = seed, Bits = I(d["bits"], 0, 8388607), N = I(d["n"], 0, 1_000_000_000) });
            }

        L.Climb = I(root["climb"], 0, 255);

        var pd = Json.AsObj(root["plan"]);
        if (pd != null)
        {
            double goal = Json.Num(pd["goal"]);
            // A plan is read only when its goal is a whole number from 1 to 10; otherwise the
            // whole plan is ignored.
            if (Js.IsFinite(goal) && goal == Math.Floor(goal) && goal > 0 && goal < 11)
            {
                var p = new Plan { Goal = (int)goal, Target = I(pd["target"], -1, 1_000_000_000),
                    Since = Lg(pd["since"], 0, 1e15, 0), Paused = Json.Truthy(pd["paused"]) };
                var steps = Json.AsArr(pd["steps"]);
                // At most the first 6 saved steps are examined. Steps that SanStep maps to 0 are
                // dropped and later ones shift down: [5, bad, 7] becomes Steps [5, 7] with N 2.
                int m = steps != null ? Math.Min(steps.Count, 6) : 0;
                int k = 0;
                for (int i = 0; i < m; i++)
                {
                    int s = Plans.SanStep(I(steps![i], 0, int.MaxValue));
                    if (s != 0) p.Steps[k++] = s;
                }
                p.N = k;
                // Step is clamped into the surviving steps, 0..k-1, so it cannot index past N.
                p.Step = k == 0 ? 0 : I(pd["step"], 0, k - 1);
                // A plan with no surviving steps is discarded.
                if (k > 0) L.Plan = p;
            }
        }

        var hd = Json.AsObj(root["hunt"]);
        if (hd != null)
        {
            var xs = Json.AsArr(hd["x"]); var ys = Json.AsArr(hd["y"]);
            var sc = Json.AsArr(hd["score"]); var wh = Json.AsArr(hd["why"]);
            // The hunt length is the smallest of n (clamped to 0..5) and the x and y counts. For
            // example, n 5 with three x values and four y values gives 3.
            int m = Math.Min(I(hd["n"], 0, 5), Math.Min(xs != null ? xs.Count : 0, ys != null ? ys.Count : 0));
            if (m > 0)
            {
                var h = new Hunt { N = m, At = 0, Since = Lg(hd["since"], 0, 1e15, 0), FromLookout = Json.Truthy(hd["look"]) };
                for (int i = 0; i < m; i++)
                {
                    // U clamps coordinates into 0..1 and puts a non-finite one at the centre, 0.5.
                    h.X[i] = U(xs![i], 0.5); h.Y[i] = U(ys![i], 0.5);
                    h.Score[i] = sc != null && i < sc.Count && !Json.IsNull(sc[i]) ? I(sc[i], -1, 1_000_000) : -1; // null = unprobed, not 0 = probed-and-bad
                    h.Why[i] = wh != null && i < wh.Count ? I(wh[i], 0, 8) : 0; // optional: saves without it say none
                }
                // At is clamped to 0..m.
                h.At = I(hd["at"], 0, m);
                var den = Json.AsArr(hd["den"]);
                if (den != null) for (int i = 0; i < m && i < den.Count; i++) h.Den[i] = I(den[i], 0, 5); // optional like score/why: older saves keep none
                L.Hunt = h;
            }
        }

        var actRaw = Json.Num(root["act"]);
        // An act that is fractional, non-finite or rejected by CraftAct.Valid becomes 0.
        L.Act = Js.IsFinite(actRaw) && actRaw == Math.Floor(actRaw) && CraftAct.Valid((int)actRaw) ? (int)actRaw : 0;
        L.ActThing = Json.IsNull(root["actThing"]) ? -1 : I(root["actThing"], -1, 1_000_000_000);
        if (L.ActThing == 0) L.ActThing = -1; // 0 is never a session thing id
        // The allowed recipe range depends on the act just read, so this must follow L.Act:
        // 0..1048576 when the act holds a resident, 0..22 otherwise.
        L.ActRecipe = Json.IsNull(root["actRecipe"]) ? -1 : I(root["actRecipe"], -1, CraftAct.HoldsResident(L.Act) ? 1048576 : 22);
        L.ActRound = Lg(root["actRound"], -1, 1e15, -1);
        L.ActEnd = Lg(root["actEnd"], -1, 1e15, -1);
        L.ActX = U(root["actX"], 0); L.ActY = U(root["actY"], 0);
        // An act that is not owned keeps no end time.
        if (!CraftAct.Owned(L.Act)) L.ActEnd = -1;
        L.GiftFor = Json.IsNull(root["giftFor"]) ? -1 : I(root["giftFor"], -1, 1048576);
        L.Gift = ReadGift(Json.AsObj(root["gift"]));
        // A gift target without a gift is meaningless, so it is cleared when ReadGift returned
        // null.
        if (L.Gift == null) L.GiftFor = -1;

        // CarryThing alone admits -2 as well as -1.
        L.CarryThing = Json.IsNull(root["carryThing"]) ? -1 : I(root["carryThing"], -2, 1_000_000_000);
        if (L.CarryThing == 0) L.CarryThing = -1; // 0 is never a session thing id
        L.Holding = Json.IsNull(root["holding"]) ? -1 : I(root["holding"], -1, 1_000_000_000);
        if (L.Holding == 0) L.Holding = -1;
        L.CupFull = L.Holding >= 0 && Json.Truthy(root["cupFull"]); // a cup says nothing while it isn't one

        var n = Json.AsArr(root["n"]);
        var c = new int[12];
        // Missing or short "n" arrays leave the trailing counters at 0, and each value is clamped
        // to 0..1_000_000_000.
        for (int i = 0; i < 12; i++) c[i] = n != null && i < n.Count ? I(n[i], 0, 1_000_000_000) : 0;
        L.Made = c[0]; L.Trinkets = c[1]; L.Given = c[2]; L.Studied = c[3]; L.Taught = c[4]; L.Watered = c[5];
        L.Slides = c[6]; L.Swings = c[7]; L.Kites = c[8]; L.Hunted = c[9]; L.Helped = c[10]; L.Visited = c[11];
        L.Firsts = I(root["firsts"], 0, int.MaxValue);

        // The spot, the study's cooldown and its quarry are optional: a save written before them
        // has none.
        var sp = Json.AsArr(root["spot"]);
        if (sp != null && sp.Count >= 3)
        {
            int why = Json.IsNull(sp[0]) ? -1 : I(sp[0], -1, 8);
            double sx = Json.Num(sp[1]), sy = Json.Num(sp[2]);
            // The spot is taken only as a whole: a non-negative why and both coordinates in 0..1.
            // Otherwise every spot field keeps the value a new CraftLife gives it.
            if (why >= 0 && Js.IsFinite(sx) && Js.IsFinite(sy) && sx >= 0 && sx <= 1 && sy >= 0 && sy <= 1) { L.SpotWhy = why; L.SpotX = sx; L.SpotY = sy; }
        }
        L.StudyCool = Lg(root["studyCool"], -1, 1e15, -1);
        L.StudyThing = Json.IsNull(root["studyThing"]) ? -1 : I(root["studyThing"], -1, 1_000_000_000);
        if (L.StudyThing == 0) L.StudyThing = -1;
        L.SlideUntil = Lg(root["slideUntil"], -1, 1e15, -1);
        L.PlayCool = Lg(root["playCool"], -1, 1e15, -1);
        // The target, the skip's mark, the camp, its cooldown and the remembered camps are optional
        // too: a save written before them has none.
        var go = Json.AsArr(root["go"]);
        if (go != null && go.Count >= 4)
        {
            double gx = Json.Num(go[0]), gy = Json.Num(go[1]), gb = Json.Num(go[2]);
            if (Js.IsFinite(gx) && Js.IsFinite(gy) && gx >= 0 && gx <= 1 && gy >= 0 && gy <= 1)
                { L.GoX = gx; L.GoY = gy; L.GoBest = Js.IsFinite(gb) && gb >= 0 && gb <= 1e6 ? gb : -1; L.GoSince = Lg(go[3], -1, 1e15, -1); }
        }
        var skp = Json.AsArr(root["skip"]);
        if (skp != null && skp.Count >= 3)
        {
            double kx = Json.Num(skp[0]), ky = Json.Num(skp[1]);
            if (Js.IsFinite(kx) && Js.IsFinite(ky) && kx >= 0 && kx <= 1 && ky >= 0 && ky <= 1)
                { L.SkipX = kx; L.SkipY = ky; L.SkipUntil = Lg(skp[2], -1, 1e15, -1); }
        }
        var camp = Json.AsArr(root["camp"]);
        if (camp != null && camp.Count >= 5)
        {
            double cx = Json.Num(camp[0]), cy = Json.Num(camp[1]);
            if (Js.IsFinite(cx) && Js.IsFinite(cy) && cx >= 0 && cx <= 1 && cy >= 0 && cy <= 1)
            {
                L.CampX = cx; L.CampY = cy;
                L.CampSince = Lg(camp[2], -1, 1e15, -1); L.CampUntil = Lg(camp[3], -1, 1e15, -1);
                if (L.CampSince < 0 || L.CampUntil < L.CampSince) { L.CampSince = -1; L.CampUntil = -1; } // a garbled span is no span
                L.CampWhy = Json.IsNull(camp[4]) ? -1 : I(camp[4], -1, 9);
            }
        }
        L.CampCool = Lg(root["campCool"], -1, 1e15, -1);
        var camps = Json.AsArr(root["camps"]);
        if (camps != null)
            for (int i = 0; i < camps.Count && L.CampsN < 4; i++)
            {
                var d = Json.AsArr(camps[i]);
                if (d == null || d.Count < 3) continue;
                double x = Json.Num(d[0]), y = Json.Num(d[1]);
                if (Js.IsFinite(x) && Js.IsFinite(y) && x >= 0 && x <= 1 && y >= 0 && y <= 1)
                    { L.CampsX[L.CampsN] = x; L.CampsY[L.CampsN] = y; L.CampsWhy[L.CampsN] = I(d[2], 0, 9); L.CampsN++; }
            }
        L.Camped = I(root["camped"], 0, 1_000_000_000); // optional: an old save's count starts over
        return L;
    }

    /// <summary>
    /// WriteLife writes a key into an already open object, so this opens the outer object around
    /// it. The finally block releases the rented writer even if writing throws.
    /// </summary>
    public static string LifeText(CraftLife L) { var w = Json.W.Rent(); try { w.Obj(); WriteLife(w, L); w.End(); return w.ToString(); } finally { w.Release(); } }
}
