/*
 * Writes a body's life state as JSON, reads it back with every value range-clamped, and renders a
 * compact text digest. WriteLife emits life force and damage per organ id in the organism's plan,
 * then counters, memory, trip, drink, waste and ageing fields, and passes the immune and hurt
 * sections to ImmuneJson and HurtJson. ReadLife starts from Body.NewLife defaults and overwrites
 * only the fields present. It then lowers any live organ above its saved life force and recomputes
 * the effects before taking a saved effect array. LifeText walks much the same fields in a fixed
 * order into one delimited string.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// Save/load and text digest for the body's life accumulator.
    /// </summary>
    public static class BodyJson
    {
        /// <summary>
        /// Damage is stored flat at Dmg[id * 15 + stage] for organ ids 0 to 63; DMG_KEPT is the
        /// shortest damage array written.
        /// </summary>
        private const int ORGAN_SLOTS = 64, DMG_STAGES = 15, DMG_KEPT = 7;

        /// <summary>The body's saved state: {lt{organId:value},
        /// dmg{organId:[...]}, deadLogged, eaten, refused, ...}.</summary>
        public static void WriteLife(Json.W w, Sim sim)
        {
            BodyLife b = sim.Body;
            // With no plan there are no organs, so lt and dmg are written empty.
            int[] ids = sim.Plan != null ? sim.Plan.OrganIds : new int[0];
            w.Key("body").Obj().Key("lt").Obj();
            foreach (int id in ids)
            {
                // Ids outside 0 to 63 are skipped here, in ReadLife and in LifeText.
                if (id < 0 || id >= ORGAN_SLOTS)
                {
                    continue;
                }
                w.Key(JsNum.IntStr(id)).Dbl(b.LT[id]);
            }
            w.End().Key("dmg").Obj();
            foreach (int id in ids)
            {
                if (id < 0 || id >= ORGAN_SLOTS)
                {
                    continue;
                }
                bool any = false;
                for (int j = 0; j < DMG_STAGES; j++)
                {
                    if (b.Dmg[id * DMG_STAGES + j] != 0)
                    {
                        any = true;
                        break;
                    }
                }
                // Organs whose damage is all zero are left out of dmg.
                if (!any)
                {
                    continue;
                }
                // Trailing zero stages from 7 onward are trimmed: damage only at stage 2 writes 7
                // values, and damage at stage 10 writes 11.
                int end = DMG_KEPT;
                for (int j = DMG_STAGES - 1; j >= DMG_KEPT; j--)
                {
                    if (b.Dmg[id * DMG_STAGES + j] != 0)
                    {
                        end = j + 1;
                        break;
                    }
                }
                w.Key(JsNum.IntStr(id)).Arr();
                for (int j = 0; j < end; j++)
                {
                    w.Dbl(b.Dmg[id * DMG_STAGES + j]);
                }
                w.EndArr();
            }
            // The mem, trip, drinksBy and age arrays are read back by position, so their order
            // must match ReadLife.
            w.End().Key("deadLogged").Str(b.DeadLogged.ToString("x", CultureInfo.InvariantCulture))
             .Key("eaten").Dbl(b.Eaten).Key("refused").Int(b.Refused)
             .Key("waste").Dbl(b.Waste)
             .Key("refusedDrinks").Int(b.RefusedDrinks)
             .Key("mem").Arr().Bool(b.MemOk).Dbl(b.MemX).Dbl(b.MemY).Dbl(b.MemBest).Int(b.MemStall).EndArr()
             .Key("trip").Arr().Int(b.TripMode).Dbl(b.TripX).Dbl(b.TripY).Dbl(b.TripDist).EndArr()
             .Key("drinksBy").Arr().Int(b.DrinksBy[0]).Int(b.DrinksBy[1]).Int(b.DrinksBy[2]).Int(b.DrinksBy[3]).EndArr()
             .Key("wasteBy").Arr();
            foreach (double v in b.WasteBy)
            {
                w.Dbl(v);
            }
            w.EndArr()
             .Key("drinks").Int(b.Drinks).Key("lastDrink").Int(b.LastDrink).Key("didDrink").Bool(b.DidDrink)
             .Key("waterT").Int(b.WaterT).Key("waterOk").Bool(b.WaterOk).Key("waterX").Dbl(b.WaterX).Key("waterY").Dbl(b.WaterY)
             .Key("age").Arr().Dbl(b.BioAge).Dbl(b.AgeRate).Dbl(b.Reserve).Int(b.ReserveN)
             .Dbl(b.CortAvg).Dbl(b.Hormesis).Dbl(b.Size).Int(b.RateClamps).EndArr();
            w.Key("absorbed").Dbl(b.Absorbed);
            ImmuneJson.WriteLife(w, b.Immune);
            HurtJson.Write(w, b.Hurt);
            w.Key("eff").Arr();
            for (int i = 0; i < b.Eff.Length; i++)
            {
                w.Dbl(b.Eff[i]);
            }
            w.EndArr();
            // mob is written only when it differs from 1, the default that ReadLife falls back to.
            if (b.Hurt != null && b.Hurt.Mobility != 1.0)
            {
                w.Key("mob").Dbl(b.Hurt.Mobility);
            }
            w.End();
        }
        /// <summary>
        /// Reads the saved body state, lowers any organ whose life force is
        /// above the saved value, recomputes the effects and then adopts
        /// saved effects of the right length.
        /// </summary>
        public static BodyLife ReadLife(object src, Sim sim)
        {
            // A non-body organism gets null; a source that is not an object gets fresh defaults,
            // and none of the later steps run.
            if (!Body.IsBody(sim))
            {
                return null;
            }
            BodyLife life = Body.NewLife(sim);
            JObj o = Json.AsObj(src);
            if (o == null)
            {
                return life;
            }
            JObj lt = Json.AsObj(o["lt"]);
            if (lt != null)
            {
                foreach (int id in sim.Plan.OrganIds)
                {
                    if (id < 0 || id >= ORGAN_SLOTS)
                    {
                        continue;
                    }
                    // Each stored value is limited to 0 to 255, with the current value as
                    // fallback.
                    life.LT[id] = Json.ClampNum(lt[JsNum.IntStr(id)], 0, 255, life.LT[id]);
                }
            }
            JObj dmg = Json.AsObj(o["dmg"]);
            if (dmg != null)
            {
                foreach (int id in sim.Plan.OrganIds)
                {
                    if (id < 0 || id >= ORGAN_SLOTS)
                    {
                        continue;
                    }
                    List<object> row = Json.AsArr(dmg[JsNum.IntStr(id)]);
                    if (row == null)
                    {
                        continue;
                    }
                    // Missing stages keep their default; entries past 15 are ignored.
                    for (int s = 0; s < DMG_STAGES && s < row.Count; s++)
                    {
                        life.Dmg[id * DMG_STAGES + s] = Json.ClampNum(row[s], 0, 1e12, 0);
                    }
                }
            }
            life.Eaten = Json.ClampNum(o["eaten"], 0, 1e15, 0);
            life.Refused = Json.ClampInt(o["refused"], 0, 1000000000);
            life.Waste = Json.ClampNum(o["waste"], 0, 1e15, 0);
            life.RefusedDrinks = Json.ClampInt(o["refusedDrinks"], 0, 1000000000);
            {
                List<object> mem = Json.AsArr(o["mem"]);
                // The memory array is taken only with at least 5 entries; otherwise all five
                // fields keep their defaults.
                if (mem != null && mem.Count >= 5)
                {
                    life.MemOk = Json.Truthy(mem[0]);
                    life.MemX = Json.ClampNum(mem[1], -1, 2, 0);
                    life.MemY = Json.ClampNum(mem[2], -1, 2, 0);
                    life.MemBest = Json.ClampNum(mem[3], 0, 1e9, 1e9);
                    life.MemStall = Json.ClampInt(mem[4], 0, 1000000000);
                }
                List<object> trip = Json.AsArr(o["trip"]);
                if (trip != null && trip.Count >= 4)
                {
                    life.TripMode = Json.ClampInt(trip[0], 0, 3);
                    life.TripX = Json.ClampNum(trip[1], -1, 2, 0);
                    life.TripY = Json.ClampNum(trip[2], -1, 2, 0);
                    life.TripDist = Json.ClampNum(trip[3], 0, 1e15, 0);
                }
                List<object> dby = Json.AsArr(o["drinksBy"]);
                if (dby != null)
                {
                    // A shorter array fills only the leading entries.
                    for (int k = 0; k < 4 && k < dby.Count; k++)
                    {
                        life.DrinksBy[k] = Json.ClampInt(dby[k], 0, 1000000000);
                    }
                }
                List<object> wby = Json.AsArr(o["wasteBy"]);
                if (wby != null)
                {
                    for (int k = 0; k < life.WasteBy.Length && k < wby.Count; k++)
                    {
                        life.WasteBy[k] = Json.ClampNum(wby[k], 0, 1e15, 0);
                    }
                }
                life.Drinks = Json.ClampInt(o["drinks"], 0, 1000000000);
                life.LastDrink = (long)Json.ClampNum(o["lastDrink"], -1e9, 1e15, -1e6);
                life.DidDrink = Json.Truthy(o["didDrink"]);
                life.WaterT = (long)Json.ClampNum(o["waterT"], -1, 1e15, -1);
                life.WaterOk = Json.Truthy(o["waterOk"]);
                life.WaterX = Json.ClampNum(o["waterX"], -1, 2, 0);
                life.WaterY = Json.ClampNum(o["waterY"], -1, 2, 0);
                List<object> age = Json.AsArr(o["age"]);
                // The whole age array needs 8 entries; without it, age restarts from the bio
                // clock, and size comes from the current life stage, with stage 0 used when the
                // index is out of range.
                if (age != null && age.Count >= 8)
                {
                    life.BioAge = Json.ClampNum(age[0], 0, 1e15, 0);
                    life.AgeRate = Json.ClampNum(age[1], 0, 1000, 1.0);
                    life.Reserve = Json.ClampNum(age[2], 0, 255, 128.0);
                    life.ReserveN = Json.ClampInt(age[3], 0, 2000000000);
                    life.CortAvg = Json.ClampNum(age[4], 0, 255, 0);
                    life.Hormesis = Json.ClampNum(age[5], 0, 1e6, 0);
                    life.Size = Json.ClampNum(age[6], 0, 1000, 0.5);
                    life.RateClamps = Json.ClampInt(age[7], 0, 2000000000);
                }
                else
                {
                    life.BioAge = sim.Clocks.Bio;
                    {
                        int fi = sim.LifeStageIdx;
                        life.Size = Norvanor.STAGE_SCALE[fi >= 0 && fi < Norvanor.STAGE_SCALE.Length ? fi : 0];
                    }
                }
            }
            life.Absorbed = Json.ClampNum(o["absorbed"], 0, 1e15, 0);
            life.Immune = ImmuneJson.ReadLife(o["immune"]);
            life.Hurt = HurtJson.Read(o["hurt"]);
            // Mobility is set on whatever HurtJson.Read returns, and defaults to 1 when mob is
            // absent.
            life.Hurt.Mobility = Json.ClampNum(o["mob"], 0, 1, 1);
            object dl = o["deadLogged"];
            string s0 = dl as string;
            ulong u;
            // The dead log is read back from the hex text WriteLife produces; missing or
            // unparsable text keeps the default.
            if (s0 != null && ulong.TryParse(s0, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u))
            {
                life.DeadLogged = u;
            }
            foreach (int id in sim.Plan.OrganIds)
            {
                double lf;
                if (id < 0 || id >= ORGAN_SLOTS || !sim.OrganLF.TryGetValue(id, out lf))
                {
                    continue;
                }
                // Life force is only ever lowered to the saved value, never raised: live 200 with
                // saved 150 becomes 150, and a saved 0 also makes the organ inactive.
                if (lf > life.LT[id])
                {
                    sim.OrganLF[id] = life.LT[id];
                    sim.Organs[id] = life.LT[id];
                    sim.OrganActive[id] = life.LT[id] > 0;
                }
            }
            // Effects are recomputed first; the saved array replaces them only when its length
            // matches, with each entry limited to 0 to 1.
            Body.RefreshEff(sim, life);
            List<object> effSaved = Json.AsArr(o["eff"]);
            if (effSaved != null && effSaved.Count == life.Eff.Length)
            {
                for (int i = 0; i < effSaved.Count; i++)
                {
                    life.Eff[i] = (float)Json.ClampNum(effSaved[i], 0, 1, life.Eff[i]);
                }
            }
            return life;
        }

        /// <summary>Compact text digest of the body's state.</summary>
        public static string LifeText(Sim sim)
        {
            BodyLife b = sim.Body;
            int[] ids = sim.Plan != null ? sim.Plan.OrganIds : new int[0];
            System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
            foreach (int id in ids)
            {
                if (id < 0 || id >= ORGAN_SLOTS)
                {
                    continue;
                }
                // Each organ appears as its id and life force, then "/stage=value" for each
                // nonzero damage stage, then a comma.
                sb.Append(JsNum.IntStr(id)).Append(':').Append(JsNum.ToFixed(b.LT[id], 4));
                for (int j = 0; j < DMG_STAGES; j++)
                {
                    double d = b.Dmg[id * DMG_STAGES + j];
                    if (d != 0)
                    {
                        sb.Append('/').Append(JsNum.IntStr(j)).Append('=').Append(JsNum.ToFixed(d, 4));
                    }
                }
                sb.Append(',');
            }
            // The hex dead log ends the organ part; '|' then separates the counters and the age
            // section.
            sb.Append(b.DeadLogged.ToString("x", CultureInfo.InvariantCulture));
            sb.Append('|').Append(JsNum.ToFixed(b.Eaten, 4)).Append(',')
              .Append(JsNum.IntStr(b.Refused)).Append(',').Append(JsNum.ToFixed(b.Waste, 4)).Append(',')
              .Append(JsNum.IntStr(b.RefusedDrinks)).Append(',').Append(b.MemOk ? '1' : '0').Append(',').Append(JsNum.ToFixed(b.MemX, 6)).Append(',').Append(JsNum.ToFixed(b.MemY, 6)).Append(',').Append(JsNum.ToFixed(b.MemBest, 4)).Append(',')
              .Append(JsNum.IntStr(b.MemStall)).Append(',').Append(JsNum.IntStr(b.TripMode)).Append(',').Append(JsNum.ToFixed(b.TripX, 6)).Append(',').Append(JsNum.ToFixed(b.TripY, 6)).Append(',')
              .Append(JsNum.IntStr(b.Drinks)).Append(',').Append(JsNum.IntStr(b.LastDrink)).Append(',').Append(b.DidDrink ? '1' : '0').Append(',')
              .Append(JsNum.IntStr(b.WaterT)).Append(',').Append(b.WaterOk ? '1' : '0').Append(',').Append(JsNum.ToFixed(b.WaterX, 6)).Append(',').Append(JsNum.ToFixed(b.WaterY, 6));
            sb.Append("|age:").Append(JsNum.ToFixed(b.BioAge, 6)).Append(',').Append(JsNum.ToFixed(b.AgeRate, 8)).Append(',')
              .Append(JsNum.ToFixed(b.Reserve, 6)).Append(',').Append(JsNum.IntStr(b.ReserveN)).Append(',')
              .Append(JsNum.ToFixed(b.CortAvg, 6)).Append(',').Append(JsNum.ToFixed(b.Hormesis, 6)).Append(',').Append(JsNum.ToFixed(b.Size, 8)).Append(',').Append(JsNum.IntStr(b.RateClamps))
              .Append(',').Append(JsNum.ToFixed(b.Absorbed, 4));
            // The immune and hurt digests are appended without a separator of their own here.
            sb.Append(ImmuneJson.LifeText(b.Immune));
            sb.Append(HurtJson.Text(b.Hurt));
            return sb.ToString();
        }
    }
}
