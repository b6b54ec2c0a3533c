/*
 * Turns the wild web's state into JSON through a Json.W writer and rebuilds it from parsed
 * objects. A compact genome form, with genes as hex, is shared by the web's animals and bank, the
 * held key and a life's record. Several sections are positional arrays: the ledger, the log rows,
 * and the meal and counter arrays. For these, the write order and the read indexes must stay in
 * step. Each Read builds a fresh state and returns null when its section is not an object.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    /// <summary>
    /// The wild web's save sections, in the style of WildsJson: the web itself (soil and litter
    /// banks, the animals, the ledger, the seed bank and the lineage log), the genomes a plant,
    /// cache or thing holds, the change layer, and a life's web record. Every value read back is
    /// clamped or dropped, so a damaged save still loads.
    /// </summary>
    public static class WildJson
    {
        /// <summary>
        /// Clamps through Json.ClampNum, then truncates to long. The fallback d is a double, so one
        /// helper serves ticks, counters and the ledger's signed values.
        /// </summary>
        private static long Lg(object v, double lo, double hi, double d) { return (long)Json.ClampNum(v, lo, hi, d); }
        private static int I(object v, int lo, int hi) { return Json.ClampInt(v, lo, hi); }
        private static double D(object v, double lo, double hi, double d) { return Json.ClampNum(v, lo, hi, d); }
        /// <summary>A unit coordinate: a non-finite value falls back, a finite one is held to 0..1.</summary>
        private static double U(object v, double d) { double x = Json.Num(v); return Js.IsFinite(x) ? Js.Clamp01(x) : d; }

        // ---------------- genomes ----------------

        private static void WriteGenome(Json.W o, WildGenome g)
        {
            // Short keys keep the save compact. The genes travel as one hex string from Hex. The
            // kind is written beside it because ReadGenome needs the kind to call FromHex.
            o.Obj().Key("k").Int(g.Kind).Key("id").Int(g.Id).Key("m").Int(g.Mother).Key("f").Int(g.Father)
             .Key("g").Int(g.Gen).Key("b").Int(g.Born).Key("mu").Int(g.Muts).Key("x").Str(g.Hex()).End();
        }

        /// <summary>Null when absent or when no gene reads.</summary>
        private static WildGenome ReadGenome(object raw)
        {
            JObj o = Json.AsObj(raw);
            if (o == null) return null;
            // The kind is held to 0..63 before decoding. A missing or non-string "x" passes null.
            // When FromHex returns null, the genome is dropped rather than kept half-read.
            WildGenome g = WildGenome.FromHex(I(o["k"], 0, 63), o["x"] as string);
            if (g == null) return null;
            // Lineage numbers are clamped to 0..1000000000. The birth tick is clamped to 0..1e15,
            // falling back to 0.
            g.Id = I(o["id"], 0, 1000000000);
            g.Mother = I(o["m"], 0, 1000000000);
            g.Father = I(o["f"], 0, 1000000000);
            g.Gen = I(o["g"], 0, 1000000000);
            g.Born = Lg(o["b"], 0, 1e15, 0);
            g.Muts = I(o["mu"], 0, 1000000000);
            return g;
        }

        /// <summary>
        /// The "web" key of a plant, cache or thing: its genome, a second (pollen or father) and a
        /// third (the seed inside), with the N and E it holds. Nothing is written when all are
        /// empty, and ReadHeld reads an absent key as all empty.
        /// </summary>
        public static void WriteHeld(Json.W o, WildGenome gen, WildGenome dad, WildGenome kid, int n, int e)
        {
            if (gen == null && dad == null && kid == null && n == 0 && e == 0) return;
            o.Key("web").Obj().Key("n").Int(n).Key("e").Int(e);
            if (gen != null) { o.Key("gen"); WriteGenome(o, gen); }
            if (dad != null) { o.Key("dad"); WriteGenome(o, dad); }
            if (kid != null) { o.Key("kid"); WriteGenome(o, kid); }
            o.End();
        }

        public static void ReadHeld(object raw, out WildGenome gen, out WildGenome dad, out WildGenome kid, out int n, out int e)
        {
            JObj o = Json.AsObj(raw);
            // Every out parameter is assigned before the null check, as C# requires. An absent or
            // non-object key therefore still yields the empty state.
            gen = dad = kid = null; n = 0; e = 0;
            if (o == null) return;
            n = I(o["n"], 0, 1000000000);
            e = I(o["e"], 0, 1000000000);
            // Each genome reads on its own. A damaged one becomes null without touching the others
            // or the N and E values.
            gen = ReadGenome(o["gen"]);
            dad = ReadGenome(o["dad"]);
            kid = ReadGenome(o["kid"]);
        }

        /// <summary>
        /// Copies a parsed array into a fixed-size target, clamping each element. The target's
        /// length decides how many entries are filled, so extra saved entries are ignored.
        /// </summary>
        private static void Fill(int[] to, object raw, int lo, int hi)
        {
            List<object> a = Json.AsArr(raw);
            // A short or missing array leaves the rest at 0.
            for (int i = 0; i < to.Length; i++) to[i] = a == null || i >= a.Count ? 0 : I(a[i], lo, hi);
        }
        /// <summary>
        /// The long overload takes no range; every element is held to 0..1e15.
        /// </summary>
        private static void Fill(long[] to, object raw)
        {
            List<object> a = Json.AsArr(raw);
            for (int i = 0; i < to.Length; i++) to[i] = a == null || i >= a.Count ? 0 : Lg(a[i], 0, 1e15, 0);
        }
        private static void FillHex(byte[] to, object raw)
        {
            // Hex decode; a wrong length or a bad digit leaves all zeros.
            string s = raw as string;
            // Cleared first, so each early return leaves zeros rather than stale bytes.
            Array.Clear(to, 0, to.Length);
            // Two hex digits per byte: a 3-byte target needs exactly 6 characters.
            if (s == null || s.Length != 2 * to.Length) return;
            for (int i = 0; i < to.Length; i++)
            {
                int hi = HexV(s[2 * i]), lo = HexV(s[2 * i + 1]);
                if (hi < 0 || lo < 0) { Array.Clear(to, 0, to.Length); return; }
                // Example: "0aFF" into a 2-byte target gives 0*16+10 = 10, then 15*16+15 = 255.
                to[i] = (byte)(hi * 16 + lo);
            }
        }
        /// <summary>
        /// Accepts upper- and lower-case digits. It returns -1 for anything else, which makes
        /// FillHex reject the whole string.
        /// </summary>
        private static int HexV(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        // ---------------- the web ----------------

        public static void Write(Json.W o, WebState web)
        {
            // Fixed-length arrays go out as int arrays and the two byte maps as hex. This matches
            // the Fill and FillHex calls in Read.
            o.Obj().Key("v").Int(web.V).Key("nextLife").Int(web.NextLife)
             .Key("soilN").Ints(web.SoilN).Key("litterN").Ints(web.LitterN).Key("litterE").Ints(web.LitterE)
             .Key("soilSeen").Hex(web.SoilSeen).Key("scent").Hex(web.Scent)
             .Key("births").Ints(web.Births).Key("deaths").Ints(web.Deaths).Key("alive").Ints(web.Alive)
             .Key("deathBy").Ints(web.DeathBy).Key("lastPart").Int(web.LastPart).Key("lastEvent").Int(web.LastEvent);
            // The ledger: every counter the audit balances against, so a reload still balances.
            o.Key("ledger").Arr().Int(web.FoundN).Int(web.OutsideInN).Int(web.OutsideOutN).Int(web.ToBuddiesN)
             .Int(web.FoundE).Int(web.LightE).Int(web.HeatE).Int(web.ToBuddiesE).Int(web.BodiesE)
             .Int(web.Audits).Int(web.AuditFails).Int(web.LastGapN).Int(web.LastGapE)
             .Int(web.Kills).Int(web.BuddyHunts).Int(web.BuddyBites).Int(web.Mobbings).Int(web.Alarms).Int(web.CountAt).EndArr();
            // Written element by element. Read takes it back through the long overload of Fill, so
            // each value is held to 0..1e15.
            o.Key("interact").Arr();
            for (int i = 0; i < web.Interact.Length; i++) o.Int(web.Interact[i]);
            o.EndArr().Key("epochInteract").Ints(web.EpochInteract).Key("ops").Ints(web.Ops);
            o.Key("animals").Arr();
            for (int i = 0; i < web.Animals.Count; i++)
            {
                WildAnimal a = web.Animals[i];
                // The dead are removed each round; one caught between is not kept.
                if (!a.Alive || a.Gen == null) continue;
                o.Obj().Key("id").Int(a.Id).Key("x").Dbl(a.X).Key("y").Dbl(a.Y).Key("hx").Dbl(a.Hx).Key("hy").Dbl(a.Hy)
                 .Key("hp").Int(a.Hp).Key("e").Int(a.E).Key("n").Int(a.N).Key("age").Int(a.Age)
                 .Key("mode").Int(a.Mode).Key("target").Int(a.Target).Key("cool").Int(a.Cool).Key("warn").Int(a.AvoidWarn)
                 .Key("load").Int(a.Load).Key("host").Int(a.Host).Key("young").Int(a.Young).Key("kills").Int(a.Kills)
                 .Key("seedT").Int(a.SeedT);
                // The germ strain is saved only while the animal carries a load. Read restores the
                // load only when a germ string parses, so the two travel together.
                if (a.Load > 0) o.Key("germ").Str(a.G.Hex());
                // Neu is optional. Read fills it only when NewAnimal created one, clamping each
                // value to 0..255.
                if (a.Neu != null) o.Key("neu").Ints(a.Neu);
                o.Key("gen"); WriteGenome(o, a.Gen);
                if (a.Pollen != null) { o.Key("pollen"); WriteGenome(o, a.Pollen); }
                if (a.Seed != null) { o.Key("seed"); WriteGenome(o, a.Seed); }
                o.End();
            }
            o.EndArr().Key("bank").Arr();
            // Empty slots are written as null so every genome keeps its slot index. Read relies on
            // that index to check the genome's kind.
            for (int i = 0; i < web.Bank.Length; i++) { if (web.Bank[i] == null) o.Null(); else WriteGenome(o, web.Bank[i]); }
            o.EndArr().Key("logHead").Int(web.LogHead).Key("log").Arr();
            // The lineage log in ring order, oldest first.
            for (int k = 0; k < web.LogCount; k++)
            {
                // Walks forward from the oldest record. With 8 slots, head 3 and count 5, k = 0..4
                // gives indexes 6, 7, 0, 1, 2. Adding the length keeps the left operand
                // non-negative before %.
                int i = (web.LogHead - web.LogCount + k + web.Log.Length) % web.Log.Length;
                WildRec r = web.Log[i];
                // Each record is a ten-value positional array; Read skips any row with fewer than
                // ten values.
                o.Arr().Int(r.Tick).Int(r.Kind).Int(r.Id).Int(r.Mother).Int(r.Father).Int(r.Gen).Int(r.Ev)
                 .Int(r.Cause).Int(r.Muts).Int(r.Hash).EndArr();
            }
            o.EndArr().End();
        }

        /// <summary>Accepts null (no web); returns null when not an object.</summary>
        public static WebState Read(object raw)
        {
            JObj o = Json.AsObj(raw);
            if (o == null) return null;
            WebState web = new WebState();
            // NextLife is at least 1 here. It is raised further below past every restored animal's
            // id.
            web.NextLife = I(o["nextLife"], 1, 1000000000);
            Fill(web.SoilN, o["soilN"], 0, 1000000000);
            Fill(web.LitterN, o["litterN"], 0, 1000000000);
            Fill(web.LitterE, o["litterE"], 0, 1000000000);
            FillHex(web.SoilSeen, o["soilSeen"]);
            FillHex(web.Scent, o["scent"]);
            Fill(web.Births, o["births"], 0, int.MaxValue);
            Fill(web.Deaths, o["deaths"], 0, int.MaxValue);
            Fill(web.Alive, o["alive"], 0, int.MaxValue);
            Fill(web.DeathBy, o["deathBy"], 0, int.MaxValue);
            // A null stays -1; a present value is clamped to -1..11.
            web.LastPart = Json.IsNull(o["lastPart"]) ? -1 : I(o["lastPart"], -1, 11);
            // Same -1 for null; otherwise held within the climate event range.
            web.LastEvent = Json.IsNull(o["lastEvent"]) ? -1 : I(o["lastEvent"], -1, ClimateEvent.COUNT - 1);
            List<object> led = Json.AsArr(o["ledger"]);
            // The ledger is positional: L[i] must match the i-th Int that Write emits, so a new
            // counter must be appended at the end of both. Values may be negative, hence the
            // -1e15..1e15 range.
            long[] L = new long[19];
            for (int i = 0; i < L.Length; i++) L[i] = led == null || i >= led.Count ? 0 : Lg(led[i], -1e15, 1e15, 0);
            web.FoundN = L[0]; web.OutsideInN = L[1]; web.OutsideOutN = L[2]; web.ToBuddiesN = L[3];
            web.FoundE = L[4]; web.LightE = L[5]; web.HeatE = L[6]; web.ToBuddiesE = L[7]; web.BodiesE = L[8];
            web.Audits = L[9]; web.AuditFails = L[10]; web.LastGapN = L[11]; web.LastGapE = L[12];
            web.Kills = L[13]; web.BuddyHunts = L[14]; web.BuddyBites = L[15]; web.Mobbings = L[16]; web.Alarms = L[17];
            // CountAt is -1 unless all 19 entries are present. A short ledger's other missing
            // entries read as 0.
            web.CountAt = led == null || led.Count < 19 ? -1 : L[18];
            Fill(web.Interact, o["interact"]);
            Fill(web.EpochInteract, o["epochInteract"], 0, int.MaxValue);
            Fill(web.Ops, o["ops"], 0, int.MaxValue);
            List<object> an = Json.AsArr(o["animals"]);
            // At most 256 animals are restored; entries past that cap are not read.
            if (an != null) for (int n = 0; n < an.Count && web.Animals.Count < 256; n++)
            {
                JObj q = Json.AsObj(an[n]);
                WildGenome g = q == null ? null : ReadGenome(q["gen"]);
                // An animal of no known animal kind is not kept.
                if (g == null || WildKinds.ClassOf(g.Kind) < 1) continue;
                // A missing or non-finite position falls back to the middle, 0.5.
                WildAnimal a = WildWeb.NewAnimal(g, U(q["x"], 0.5), U(q["y"], 0.5));
                a.Id = I(q["id"], 1, 1000000000);
                bool dup = false;
                // The first animal with a given id wins; a later one sharing that id is dropped,
                // so restored ids stay unique.
                for (int i = 0; i < web.Animals.Count; i++) if (web.Animals[i].Id == a.Id) { dup = true; break; }
                if (dup) continue;
                // The home point defaults to the animal's own restored position.
                a.Hx = U(q["hx"], a.X); a.Hy = U(q["hy"], a.Y);
                a.Hp = I(q["hp"], 0, 255);
                // A missing hp means full health, 255, rather than the clamp's fallback. This
                // keeps such an entry from being taken for dead on the next line.
                if (Json.IsNull(q["hp"])) a.Hp = 255;
                if (a.Hp == 0) continue;                     // the dead are not kept
                a.E = I(q["e"], 0, 1000000000); a.N = I(q["n"], 0, 1000000000); a.Age = I(q["age"], 0, 100000000);
                // Mode is held to the named modes; Target is bounded only by the int range.
                a.Mode = I(q["mode"], 0, WildMode.NAMES.Length - 1); a.Target = I(q["target"], int.MinValue, int.MaxValue);
                a.Cool = I(q["cool"], 0, 100000); a.AvoidWarn = I(q["warn"], 0, 255);
                a.Host = I(q["host"], -1000, 1000000000); a.Young = I(q["young"], 0, 1000000000);
                a.Kills = I(q["kills"], 0, 1000000000); a.SeedT = I(q["seedT"], 0, 1000);
                Strain s;
                // Load is read only together with a parsed germ, and the strain is clamped.
                // Otherwise G and Load keep the values NewAnimal gave.
                if (Strain.TryParse(q["germ"] as string, out s)) { a.G = s.Clamped(); a.Load = I(q["load"], 0, WildGerms.LOAD_MAX); }
                if (a.Neu != null) Fill(a.Neu, q["neu"], 0, 255);
                a.Pollen = ReadGenome(q["pollen"]);
                a.Seed = ReadGenome(q["seed"]);
                // A host that is not an animal id must name a resident (negative), else it lets go.
                if (a.Mode == WildMode.ATTACHED && a.Host == 0) a.Mode = WildMode.IDLE;
                web.Animals.Add(a);
                // Keeps the next id past every restored one, so new animals cannot reuse an id.
                // Example: ids 4 and 9 with nextLife 5 leave NextLife at 10.
                if (a.Id >= web.NextLife) web.NextLife = a.Id + 1;
            }
            List<object> bank = Json.AsArr(o["bank"]);
            for (int i = 0; i < web.Bank.Length; i++)
            {
                // Missing entries, null entries and slots past the saved array all read as null.
                WildGenome g = bank == null || i >= bank.Count ? null : ReadGenome(bank[i]);
                // A banked genome must be of the slot's own kind.
                web.Bank[i] = g != null && g.Kind == i ? g : null;
            }
            List<object> log = Json.AsArr(o["log"]);
            if (log != null)
            {
                // Only the newest Log.Length rows are kept: 12 saved rows into 8 slots start at
                // row 4.
                int start = log.Count > web.Log.Length ? log.Count - web.Log.Length : 0;
                for (int k = start; k < log.Count; k++)
                {
                    List<object> r = Json.AsArr(log[k]);
                    if (r == null || r.Count < 10) continue;
                    // Rows are packed from slot 0 upward. The oldest kept row lands in slot 0,
                    // matching the oldest-first order Write produced.
                    ref WildRec w = ref web.Log[web.LogCount];
                    w.Tick = Lg(r[0], 0, 1e15, 0); w.Kind = I(r[1], 0, 63); w.Id = I(r[2], 0, 1000000000);
                    w.Mother = I(r[3], 0, 1000000000); w.Father = I(r[4], 0, 1000000000); w.Gen = I(r[5], 0, 1000000000);
                    w.Ev = I(r[6], 0, 1); w.Cause = I(r[7], -1, WildCause.COUNT - 1); w.Muts = I(r[8], 0, 1000000000);
                    // Clamped to the uint range before the cast, so the hash comes back unsigned.
                    w.Hash = (uint)Lg(r[9], 0, uint.MaxValue, 0);
                    web.LogCount++;
                }
                // Rows sit in slots 0..count-1, so the head is the next free slot. A full log
                // gives count % length = 0, and the next record overwrites the oldest.
                web.LogHead = web.LogCount % web.Log.Length;
            }
            return web;
        }

        // ---------------- the change layer ----------------

        public static void WriteChange(Json.W o, ChangeState ch)
        {
            // Delta goes out as ints; ReadChange clamps each value to ±DELTA_MAX before narrowing
            // it to short.
            o.Obj().Key("delta").Ints(ch.Delta).Key("disturbed").Arr();
            for (int i = 0; i < ch.Disturbed.Length; i++) o.Int(ch.Disturbed[i]);
            o.EndArr().Key("erosions").Int(ch.Erosions).Key("slips").Int(ch.Slips).Key("digs").Int(ch.Digs).Key("dens").Arr();
            for (int i = 0; i < ch.Dens.Count; i++)
            {
                DenSpot d = ch.Dens[i];
                // A null owner is written as an empty string, which is also what ReadChange gives
                // a missing owner.
                o.Obj().Key("x").Dbl(d.X).Key("y").Dbl(d.Y).Key("kind").Int(d.Kind).Key("owner").Str(d.Owner ?? "")
                 .Key("animal").Int(d.Animal).Key("made").Int(d.Made).End();
            }
            o.EndArr().End();
        }

        /// <summary>Accepts null (nothing has changed); returns null when not an object.</summary>
        public static ChangeState ReadChange(object raw)
        {
            JObj o = Json.AsObj(raw);
            if (o == null) return null;
            ChangeState ch = new ChangeState();
            List<object> d = Json.AsArr(o["delta"]);
            for (int i = 0; i < ch.Delta.Length; i++)
                ch.Delta[i] = (short)(d == null || i >= d.Count ? 0 : I(d[i], -WildChange.DELTA_MAX, WildChange.DELTA_MAX));
            List<object> t = Json.AsArr(o["disturbed"]);
            // A missing stamp stays -1, never disturbed.
            for (int i = 0; i < ch.Disturbed.Length; i++)
                if (t != null && i < t.Count) ch.Disturbed[i] = Lg(t[i], -1, 1e15, -1);
            ch.Erosions = I(o["erosions"], 0, int.MaxValue);
            ch.Slips = I(o["slips"], 0, int.MaxValue);
            ch.Digs = I(o["digs"], 0, int.MaxValue);
            List<object> dens = Json.AsArr(o["dens"]);
            // Dens stop at MAX_DENS. Non-object entries are skipped and do not count toward the
            // cap.
            if (dens != null) for (int i = 0; i < dens.Count && ch.Dens.Count < WildChange.MAX_DENS; i++)
            {
                JObj q = Json.AsObj(dens[i]);
                if (q == null) continue;
                ch.Dens.Add(new DenSpot {
                    X = U(q["x"], 0.5), Y = U(q["y"], 0.5),
                    Kind = I(q["kind"], WildChange.DEN_BURROW, WildChange.DEN_PREDATOR),
                    Owner = q["owner"] as string ?? "", Animal = I(q["animal"], 0, 1000000000),
                    Made = Lg(q["made"], 0, 1e15, 0) });
            }
            return ch;
        }

        // ---------------- a life's web record ----------------

        public static void WriteLife(Json.W o, WebLife L)
        {
            // meal is positional: five small values, then the tick, read back by index in
            // ReadLife.
            o.Obj().Key("meal").Arr().Int(L.MealTox).Int(L.MealToxK).Int(L.MealMed).Int(L.MealMedK).Int(L.MealSweet)
             .Int(L.MealTick).EndArr()
             .Key("alarm").Int(L.Alarm).Key("alarmTick").Int(L.AlarmTick)
             .Key("act").Int(L.Act).Key("actX").Dbl(L.ActX).Key("actY").Dbl(L.ActY)
             .Key("actRound").Int(L.ActRound).Key("actEnd").Int(L.ActEnd)
             .Key("den").Bool(L.Den).Key("denX").Dbl(L.DenX).Key("denY").Dbl(L.DenY)
             .Key("helper").Bool(L.Helper).Key("caste").Int(L.Caste).Key("tended").Int(L.Tended).Key("fed").Int(L.Fed)
             .Key("hungerN").Int(L.HungerN).Key("hungerSum").Int(L.HungerSum).Key("helpsAt").Str(L.HelpsAt ?? "")
             .Key("returned").Bool(L.Returned)
             .Key("hunted").Int(L.HuntedTick).Key("bitten").Int(L.BittenTick).Key("safe").Int(L.SafeTick)
             .Key("n").Arr().Int(L.Alarms).Int(L.Mobs).Int(L.Digs).Int(L.Marks).Int(L.Escapes).Int(L.Bites).EndArr();
            // Written only when present; ReadLife reads an absent key as null.
            if (L.MealGen != null) { o.Key("mealGen"); WriteGenome(o, L.MealGen); }
            o.End();
        }

        /// <summary>Accepts null (no record); returns null when not an object.</summary>
        public static WebLife ReadLife(object raw)
        {
            JObj o = Json.AsObj(raw);
            if (o == null) return null;
            WebLife L = new WebLife();
            List<object> m = Json.AsArr(o["meal"]);
            int[] mv = new int[5];
            // The first five meal values are held to 0..255; a missing one reads as 0.
            for (int i = 0; i < 5; i++) mv[i] = m == null || i >= m.Count ? 0 : I(m[i], 0, 255);
            // & 3 keeps the low two bits, so MealToxK is 0..3 even after the 0..255 clamp: a saved
            // 6 reads as 2.
            L.MealTox = mv[0]; L.MealToxK = mv[1] & 3; L.MealMed = mv[2]; L.MealMedK = mv[3]; L.MealSweet = mv[4];
            // The tick sits at index 5. A shorter array gives -1, which is also the fallback for
            // an unreadable value.
            L.MealTick = m == null || m.Count < 6 ? -1 : Lg(m[5], -1, 1e15, -1);
            L.MealGen = ReadGenome(o["mealGen"]);
            L.Alarm = I(o["alarm"], 0, 255);
            L.AlarmTick = Lg(o["alarmTick"], -1, 1e15, -1);
            L.Act = I(o["act"], 0, 255);
            // Action and den positions fall back to 0, not to the middle as animal positions do.
            L.ActX = U(o["actX"], 0); L.ActY = U(o["actY"], 0);
            L.ActRound = Lg(o["actRound"], -1, 1e15, -1);
            L.ActEnd = Lg(o["actEnd"], -1, 1e15, -1);
            L.Den = Json.Truthy(o["den"]);
            L.DenX = U(o["denX"], 0); L.DenY = U(o["denY"], 0);
            L.Helper = Json.Truthy(o["helper"]);
            L.Caste = I(o["caste"], 0, 255);
            L.Tended = I(o["tended"], 0, 1000000000); L.Fed = I(o["fed"], 0, 1000000000);
            L.HungerN = I(o["hungerN"], 0, 1000000000);
            L.HungerSum = Lg(o["hungerSum"], 0, 1e15, 0);
            L.HelpsAt = o["helpsAt"] as string ?? "";
            L.Returned = Json.Truthy(o["returned"]);
            L.HuntedTick = Lg(o["hunted"], -1, 1e15, -1);
            L.BittenTick = Lg(o["bitten"], -1, 1e15, -1);
            L.SafeTick = Lg(o["safe"], -1, 1e15, -1);
            List<object> n = Json.AsArr(o["n"]);
            int[] nv = new int[6];
            // The six counters are positional, in the same order as the n array that WriteLife
            // emits.
            for (int i = 0; i < 6; i++) nv[i] = n == null || i >= n.Count ? 0 : I(n[i], 0, 1000000000);
            L.Alarms = nv[0]; L.Mobs = nv[1]; L.Digs = nv[2]; L.Marks = nv[3]; L.Escapes = nv[4]; L.Bites = nv[5];
            return L;
        }
    }
}
