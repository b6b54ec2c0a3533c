/*
 * Turns a WildsState and a per-life WildsLife into JSON through a Json.W writer, and rebuilds them
 * from parsed JSON objects. The writers emit fixed keys, and the readers look those keys up by
 * name. Text and LifeText rent a writer, fill it and release it. Read trusts nothing: it clamps
 * every number, skips malformed entries, caps each list, keeps the first of any duplicate, and
 * fills defaults for absent fields. The order of loading matters: anchors are checked against the
 * flora already loaded, NextId is pushed past the highest flora and cache id, and startle, perch
 * and bond rows are deduplicated through Critters lookups against the lists still being built.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
    public static class WildsJson
    {
        /// <summary>
        /// Omits the anchors section, so a reload keeps whatever anchors the new state starts with.
        /// </summary>
        public static void Write(Json.W o, WildsState w) { Write(o, w, false); }

        /// <summary>
        /// Writes one complete object from Obj() to the End() at the close. The caller supplies a
        /// writer positioned where a value may go, for example just after a Key.
        /// </summary>
        public static void Write(Json.W o, WildsState w, bool anchors)
        {
            // "v" is written, but Read ignores it and always sets V to 1.
            o.Obj().Key("v").Int((long)w.V).Key("born").Int(w.Born).Key("theme").Int((long)w.Theme)
             .Key("light").Int((long)w.Light).Key("ecoLight").Int((long)w.EcoLight)
             .Key("spell").Int(w.Spell).Key("eco").Int(w.Eco).Key("ecoTick").Int(w.EcoTick).Key("shore").Int((long)w.ShoreLevel);
            o.Key("pond");
            // A null pond is written as JSON null; Read builds a pond only when this value reads
            // as an object.
            if (w.Pond == null) o.Null();
            else o.Obj().Key("x").Dbl(w.Pond.X).Key("y").Dbl(w.Pond.Y).Key("rx").Dbl(w.Pond.Rx).Key("ry").Dbl(w.Pond.Ry).Key("level").Int((long)w.Pond.Level).End();
            o.Key("flora").Arr();
            for (int i = 0; i < w.Flora.Count; i++)
            {
                Flora F = w.Flora[i];
                // A null By is written as "", and By() reads it back as "".
                o.Obj().Key("id").Int((long)F.Id).Key("fam").Int((long)F.Fam).Key("stage").Int((long)F.Stage).Key("grow").Int((long)F.Grow)
                 .Key("water").Int((long)F.Water).Key("hp").Int((long)F.Hp).Key("dry").Int((long)F.Dry).Key("age").Int((long)F.Age).Key("life").Int((long)F.Life)
                 .Key("pollen").Int((long)F.Pollen).Key("trample").Int((long)F.Trample).Key("fruitT").Int((long)F.FruitT).Key("dorm").Int((long)F.Dorm)
                 .Key("x").Dbl(F.X).Key("y").Dbl(F.Y).Key("born").Int(F.Born).Key("by").Str(F.By ?? "").Key("seen").Bool(F.Seen);
                // Bounded-variant genome (opaque).
                WildJson.WriteHeld(o, F.Gen, F.PollenGen, (WildGenome)null, F.N, F.E);
                if (F.Cause >= 0) o.Key("cause").Int((long)F.Cause);   // omitted when unset (-1)
                o.End();
            }
            // Each list is closed with EndArr before the next key is chained on.
            o.EndArr().Key("caches").Arr();
            for (int i = 0; i < w.Caches.Count; i++)
            {
                CacheSpot C = w.Caches[i];
                o.Obj().Key("id").Int((long)C.Id).Key("kind").Int((long)C.Kind).Key("x").Dbl(C.X).Key("y").Dbl(C.Y)
                 .Key("by").Str(C.By ?? "").Key("tick").Int(C.Tick).Key("larder").Bool(C.Larder).Key("planted").Bool(C.Planted);
                // A cache holds only one genome; Read drops the other two slots.
                WildJson.WriteHeld(o, C.Gen, (WildGenome)null, (WildGenome)null, C.N, C.E);
                o.End();
            }
            o.EndArr().Key("puddles").Arr();
            // Puddles with water 0 are discarded on read, so such a puddle does not survive a
            // round-trip.
            for (int i = 0; i < w.Puddles.Count; i++) { Puddle P = w.Puddles[i]; o.Obj().Key("x").Dbl(P.X).Key("y").Dbl(P.Y).Key("water").Int((long)P.Water).End(); }
            o.EndArr().Key("wild").Arr();
            for (int i = 0; i < w.Wild.Count; i++)
            {
                WildThing T = w.Wild[i];
                o.Obj().Key("obj").Int((long)T.ObjId).Key("kind").Int((long)T.Kind).Key("tick").Int(T.Tick).Key("rot").Int((long)T.Rot).Key("still").Int((long)T.Still)
                 .Key("x").Dbl(T.X).Key("y").Dbl(T.Y).Key("offered").Bool(T.Offered).Key("giver").Str(T.Giver).Key("offerRound").Int(T.OfferRound);
                // Bounded-variant genomes (opaque).
                WildJson.WriteHeld(o, T.Gen, T.Dad, T.Kid, T.N, T.E);
                o.End();
            }
            // Read demands exactly 256, 1024 and 256 bytes, that is 512, 2048 and 512 hex digits.
            // Any other length loads as all zeros. Pop is read back as 9 clamped slots.
            o.EndArr().Key("soil").Hex(w.Soil).Key("wear").Hex(w.Wear).Key("turned").Hex(w.Turned)
             .Key("pop").Ints(w.Pop);
            o.Key("startles").Arr();
            for (int i = 0; i < w.Startles.Count; i++)
            {
                CritterStartle S = w.Startles[i];
                o.Obj().Key("s").Int(S.S).Key("i").Int(S.I).Key("until").Int(S.Until).Key("dx").Dbl(S.Dx).Key("dy").Dbl(S.Dy)
                 .Key("held").Bool(S.Held).Key("by").Str(S.By).End();
            }
            o.EndArr().Key("perches").Arr();
            for (int i = 0; i < w.Perches.Count; i++)
            {
                CritterPerch P = w.Perches[i];
                o.Obj().Key("s").Int(P.S).Key("i").Int(P.I).Key("seed").Str(P.Seed).Key("until").Int(P.Until)
                 .Key("px").Dbl(P.PX).Key("py").Dbl(P.PY).End();
            }
            o.EndArr().Key("bonds").Arr();
            for (int i = 0; i < w.Bonds.Count; i++)
            {
                CritterBond B = w.Bonds[i];
                o.Obj().Key("s").Int(B.S).Key("i").Int(B.I).Key("seed").Str(B.Seed).Key("value").Int(B.Value)
                 .Key("companion").Bool(B.Companion).End();
            }
            o.EndArr().Key("seen").Int(w.SeenMask).Key("seenAt").Arr();
            // Always nine entries, one per bit of the 9-bit seen mask that Read reconciles them
            // against.
            for (int i = 0; i < 9; i++) o.Int(w.SeenAt[i]);
            // The counters go in a nested "counts" object; Read substitutes an empty object when
            // it is missing.
            o.EndArr().Key("spellsSeen").Int(w.SpellsSeen).Key("counts").Obj().Key("sprouts").Int(w.Sprouts)
             .Key("fruits").Int(w.Fruits).Key("burials").Int(w.Burials).Key("finds").Int(w.Finds)
             .Key("keepsakes").Int(w.Keepsakes).Key("handPlanted").Int(w.HandPlanted).Key("withered").Int(w.Withered)
             .Key("rotted").Int(w.Rotted).Key("drops").Int(w.Drops)
             .End().Key("nextId").Int(w.NextId);
            // Lineage anchors survive a round-trip only when the caller asks: a record written
            // while growth sampled would otherwise lose its lineage across a reload.
            if (anchors && w.AnchorsAt >= 0)
            {
                // All four arrays use AnchorKind's length, and Read ignores the section unless
                // every array matches its own state's AnchorKind length.
                int n = w.AnchorKind.Length;
                o.Key("anchors").Obj().Key("at").Int(w.AnchorsAt).Key("kind").Ints(w.AnchorKind).Key("idx").Ints(w.AnchorIdx).Key("x").Arr();
                for (int i = 0; i < n; i++) o.Dbl(w.AnchorX[i]);
                o.EndArr().Key("y").Arr();
                for (int i = 0; i < n; i++) o.Dbl(w.AnchorY[i]);
                o.EndArr().End();
            }
            // Web and change are written only when present, and Read hands whatever sits under
            // these keys to WildJson.
            if (w.Web != null) { o.Key("web"); WildJson.Write(o, w.Web); }
            // Omitted when no change is running.
            if (w.Change != null) { o.Key("change"); WildJson.WriteChange(o, w.Change); }
            // Closes the object opened at the top.
            o.End();
        }

        /// <summary>
        /// A finite number goes through Js.Clamp01; a non-finite one gives the default d. For
        /// example, NaN with d = 0.5 yields 0.5.
        /// </summary>
        private static double U(object v, double d) { double x = Json.Num(v); return Js.IsFinite(x) ? Js.Clamp01(x) : d; }
        /// <summary>
        /// Clamps within lo..hi, with default d, then truncates to long. The bounds of 1e15 stay
        /// well inside long range.
        /// </summary>
        private static long Lg(object v, double lo, double hi, double d) { return (long)Json.ClampNum(v, lo, hi, d); }
        /// <summary>
        /// Integer clamp to lo..hi, used for every int field below.
        /// </summary>
        private static int I(object v, int lo, int hi) { return Json.ClampInt(v, lo, hi); }
        // Kinds 6 and 4 are never loaded.
        private static bool Poison(int kind) { return kind == 6 || kind == 4; }

        // An optional record hash: a 64-char hex string or absent.
        private static bool Hex64(string s)
        {
            // The length test runs first, so the loop only ever indexes strings of exactly 64
            // characters; both letter cases pass.
            if (s == null || s.Length != 64) return false;
            for (int i = 0; i < 64; i++)
            {
                char c = s[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F')) return false;
            }
            return true;
        }
        // A giver need not be a record (the curator gives too); normalize case so the
        // duplicate-refusal set compares one spelling.
        private static string By(object v)
        {
            string s = v as string;
            if (s == null || s.Length == 0) return "";
            // Only the exact lowercase spelling is kept; "Curator" fails Hex64 and becomes "".
            if (s == "curator") return s;
            return Hex64(s) ? Rng.NormHex(s) : "";
        }
        // A record hash: normalized, null when malformed or absent.
        private static string Seed(object v)
        {
            string s = v as string;
            // Returns null rather than "" on failure, so callers can test for a missing seed with
            // == null.
            return Hex64(s) ? Rng.NormHex(s) : null;
        }

        // Hex decode; a wrong length or a bad digit gives all zeros.
        private static byte[] HexBytes(object v, int n)
        {
            // n zero bytes; a string whose length isn't exactly 2n returns these unchanged.
            byte[] o = new byte[n];
            string s = v as string;
            if (s == null || s.Length != 2 * n) return o;
            for (int i = 0; i < n; i++)
            {
                int hi = HexV(s[2 * i]), lo = HexV(s[2 * i + 1]);
                // A bad digit discards the partial result and returns a fresh zero array. For
                // example, n = 2 with "0aZZ" gives {0, 0}, not {10, 0}.
                if (hi < 0 || lo < 0) return new byte[n];
                // High nibble first: "1f" gives 1*16 + 15 = 31.
                o[i] = (byte)(hi * 16 + lo);
            }
            return o;
        }
        private static int HexV(char c)
        {
            // Returns -1 for a non-hex character, which HexBytes treats as failure.
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        /// <summary>Accepts null (no such section); returns null when not an object. Every field is clamped.</summary>
        public static WildsState Read(object raw)
        {
            // Null or any non-object gives null, so the caller sees no section at all.
            JObj o = Json.AsObj(raw);
            if (o == null) return null;
            // V is forced to 1 whatever the input carried.
            WildsState w = new WildsState {
                V = 1, Born = Lg(o["born"], 0, 1e15, 0), Theme = I(o["theme"], 0, 4),
                Light = I(o["light"], 0, 255), EcoLight = I(o["ecoLight"], 0, 255),
                Spell = Lg(o["spell"], -1, 1e15, -1), Eco = Lg(o["eco"], 0, 1e15, 0), EcoTick = Lg(o["ecoTick"], 0, 1e15, 0),
                // absent: defaulted below
                ShoreLevel = I(o["shore"], 120, 1000),
            };
            // This must run before the next line: with both light and ecoLight absent, Light
            // becomes 221 first and EcoLight then copies 221.
            if (Json.IsNull(o["light"])) w.Light = 221;
            if (Json.IsNull(o["ecoLight"])) w.EcoLight = w.Light;
            // An absent shore becomes 620 instead of whatever the 120..1000 clamp produced.
            if (Json.IsNull(o["shore"])) w.ShoreLevel = 620;

            JObj p = Json.AsObj(o["pond"]);
            if (p != null)
            {
                // Radii are kept within 0.01..0.25, with 0.08 as the fallback.
                double rx = Json.ClampNum(p["rx"], 0.01, 0.25, 0.08);
                double ry = Json.ClampNum(p["ry"], 0.01, 0.25, 0.08);
                w.Pond = new PondState {
                    X = U(p["x"], 0.5), Y = U(p["y"], 0.5), Rx = rx, Ry = ry,
                    // absent: defaulted below
                    Level = I(p["level"], 120, 1000),
                };
                if (Json.IsNull(p["level"])) w.Pond.Level = 620;
            }
            // Highest id among the flora and caches kept; it feeds NextId at the end. Wild ObjIds
            // are not counted.
            int maxId = 0;
            List<object> fl = Json.AsArr(o["flora"]);
            // The 4096 cap counts kept entries, so skipped or duplicate rows do not use it up.
            if (fl != null) for (int n = 0; n < fl.Count && w.Flora.Count < 4096; n++)
            {
                JObj f = Json.AsObj(fl[n]);
                if (f == null) continue;
                // fam and stage must be whole numbers in range; NaN and infinities are rejected.
                double ffam = Json.Num(f["fam"]), fstage = Json.Num(f["stage"]);
                // Examples: fam 2.5 fails the floor test, fam 4 and stage 6 are out of range, and
                // a missing value fails IsFinite only if Json.Num returns NaN for it.
                if (!Js.IsFinite(ffam) || ffam < 0 || ffam >= 4
                            || ffam != Math.Floor(ffam) || !Js.IsFinite(fstage) || fstage < 0
                            || fstage >= 6 || fstage != Math.Floor(fstage)) continue;
                Flora F = new Flora {
                    Id = I(f["id"], 1, 1000000000), Fam = (int)ffam, Stage = (int)fstage,
                    Grow = I(f["grow"], 0, 1000), Water = I(f["water"], 0, 255),
                    Hp = I(f["hp"], 0, 255), Dry = I(f["dry"], 0, 1000000), Age = I(f["age"], 0, 100000000),
                    Life = I(f["life"], 1, 100000000), Pollen = I(f["pollen"], 0, 255),
                    Trample = I(f["trample"], 0, 1000000), FruitT = I(f["fruitT"], 0, 1000000),
                    Dorm = I(f["dorm"], 0, 100000000),
                    X = U(f["x"], 0.5), Y = U(f["y"], 0.5), Born = Lg(f["born"], 0, 1e15, 0),
                    By = By(f["by"]), Seen = Json.Truthy(f["seen"]),
                };
                // A missing hp means full health (255), so it is not taken for dead on the next
                // line.
                if (Json.IsNull(f["hp"])) F.Hp = 255;
                if (F.Hp == 0) continue;               // dead things are not kept
                WildGenome nodna;
                // The third genome slot is read into nodna and thrown away.
                WildJson.ReadHeld(f["web"], out F.Gen, out F.PollenGen, out nodna, out F.N, out F.E);
                // The genome is kept only if its kind matches the one WildKinds.OfFam gives for
                // this family.
                if (F.Gen != null && F.Gen.Kind != WildKinds.OfFam(F.Fam)) F.Gen = null;  // genome of another kind is dropped
                // An absent cause stays -1, matching Write omitting it; any other value is clamped
                // to -1..10.
                F.Cause = Json.IsNull(f["cause"]) ? -1 : I(f["cause"], -1, 10);
                // A duplicate id keeps the first entry.
                bool dup = false;
                // The dead check comes first, so a dead first entry does not block a later live
                // entry with the same id.
                for (int i = 0; i < w.Flora.Count; i++) if (w.Flora[i].Id == F.Id) { dup = true; break; }
                if (!dup)
                {
                    w.Flora.Add(F);
                    // Only flora actually added raise maxId.
                    if (F.Id > maxId) maxId = F.Id;
                }
            }
            List<object> caches = Json.AsArr(o["caches"]);
            if (caches != null) for (int n = 0; n < caches.Count && w.Caches.Count < 4096; n++)
            {
                JObj c = Json.AsObj(caches[n]);
                if (c == null) continue;
                double ck = Json.Num(c["kind"]);
                // Kind must be a whole number from 0 to 19, excluding the kinds Poison rejects.
                if (!Js.IsFinite(ck) || ck != Math.Floor(ck)
                            || ck < 0 || ck >= 20 || Poison((int)ck)) continue;
                CacheSpot C = new CacheSpot {
                    Id = I(c["id"], 1, 1000000000), Kind = (int)ck, X = U(c["x"], 0.5), Y = U(c["y"], 0.5),
                    By = By(c["by"]), Tick = Lg(c["tick"], 0, 1e15, 0), Larder = Json.Truthy(c["larder"]),
                    Planted = Json.Truthy(c["planted"]),
                };
                // "" and "curator" have other lengths, so only a normalized record hash keeps
                // Larder set.
                if (C.By.Length != 64) C.Larder = false;   // larder needs a record
                // A dream (dad/kid) is meaningless on a cache; ignored if the record carries one.
                WildGenome gd, gk;
                // The dad and kid slots are read into gd and gk and discarded.
                WildJson.ReadHeld(c["web"], out C.Gen, out gd, out gk, out C.N, out C.E);
                bool dup = false;
                // Duplicates are checked only among caches; a cache may share an id with a flora,
                // though both raise maxId.
                for (int i = 0; i < w.Caches.Count; i++) if (w.Caches[i].Id == C.Id) { dup = true; break; }
                if (!dup)
                {
                    w.Caches.Add(C);
                    if (C.Id > maxId) maxId = C.Id;
                }
            }
            List<object> puddles = Json.AsArr(o["puddles"]);
            // At most 8 puddles with water are kept, and dry rows do not count toward the cap.
            if (puddles != null) for (int n = 0; n < puddles.Count && w.Puddles.Count < 8; n++)
            {
                JObj pd = Json.AsObj(puddles[n]);
                if (pd == null) continue;
                Puddle P = new Puddle { X = U(pd["x"], 0.5), Y = U(pd["y"], 0.5), Water = I(pd["water"], 0, 255) };
                // Water 0 means the puddle is gone, so it is not added.
                if (P.Water > 0) w.Puddles.Add(P);
            }
            List<object> wild = Json.AsArr(o["wild"]);
            // Same 4096 cap on kept entries, and the same kind rule as caches.
            if (wild != null) for (int n = 0; n < wild.Count && w.Wild.Count < 4096; n++)
            {
                JObj it = Json.AsObj(wild[n]);
                if (it == null) continue;
                double kind = Json.Num(it["kind"]);
                if (!Js.IsFinite(kind) || kind != Math.Floor(kind)
                            || kind < 0 || kind >= 20 || Poison((int)kind)) continue;
                WildThing T = new WildThing {
                    ObjId = I(it["obj"], 1, 1000000000), Kind = (int)kind, Tick = Lg(it["tick"], 0, 1e15, 0),
                    Rot = I(it["rot"], -1, 1000000), Still = I(it["still"], 0, 100000000),
                    X = U(it["x"], 0.5), Y = U(it["y"], 0.5),
                    Offered = Json.Truthy(it["offered"]), Giver = Seed(it["giver"]), OfferRound = Lg(it["offerRound"], -1, 1e15, -1),
                };
                // A missing rot becomes 400; otherwise rot is clamped to -1..1000000.
                if (Json.IsNull(it["rot"])) T.Rot = 400;  // pre-rot save
                // The order matters. Not offered clears the giver first, then an offer without a
                // valid giver is cancelled. Afterwards Offered is true exactly when Giver is
                // non-null, and OfferRound is -1 whenever it is false.
                if (!T.Offered) { T.Giver = null; T.OfferRound = -1; }
                if (T.Offered && T.Giver == null) { T.Offered = false; T.OfferRound = -1; }
                // Bounded-variant genomes (opaque).
                WildJson.ReadHeld(it["web"], out T.Gen, out T.Dad, out T.Kid, out T.N, out T.E);
                bool dup = false;
                for (int i = 0; i < w.Wild.Count; i++) if (w.Wild[i].ObjId == T.ObjId) { dup = true; break; }
                // Deduplicated by ObjId, with the first kept; these ids do not affect NextId.
                if (!dup) w.Wild.Add(T);
            }
            // Each grid falls back to all zeros on a wrong length or any bad digit.
            w.Soil = HexBytes(o["soil"], 256);
            w.Wear = HexBytes(o["wear"], 1024);
            w.Turned = HexBytes(o["turned"], 256);
            // Turned is kept as flags: any byte above 1 becomes 1.
            for (int i = 0; i < w.Turned.Length; i++) if (w.Turned[i] > 1) w.Turned[i] = 1;
            List<object> pop = Json.AsArr(o["pop"]);
            // Always nine slots. Each is clamped to its own POP_CAP entry, and missing entries are
            // 0.
            for (int k = 0; k < 9; k++) w.Pop[k] = pop == null || k >= pop.Count ? 0 : I(pop[k], 0, WildsTune.POP_CAP[k]);
            List<object> st = Json.AsArr(o["startles"]);
            if (st != null) for (int n = 0; n < st.Count && w.Startles.Count < 16; n++)
            {
                JObj q = Json.AsObj(st[n]);
                if (q == null) continue;
                double sp = Json.Num(q["s"]);
                // s must be a whole number from 0 to 8, because it indexes POP_CAP on the next
                // line.
                if (!Js.IsFinite(sp) || sp < 0 || sp >= 9 || sp != Math.Floor(sp)) continue;
                // i is clamped within the population cap for that species.
                int sk = (int)sp, si = I(q["i"], 0, WildsTune.POP_CAP[sk] - 1);
                // Missing components default to the direction (1, 0).
                double dx = Json.ClampNum(q["dx"], -1, 1, 1), dy = Json.ClampNum(q["dy"], -1, 1, 0);
                double m = Math.Sqrt(dx * dx + dy * dy);
                // A near-zero vector falls back to (1, 0); otherwise it is scaled to unit length.
                // For example, (0.6, 0.6) has m ≈ 0.849 and becomes about (0.707, 0.707).
                if (!(m > 1e-9)) { dx = 1; dy = 0; } else if (Math.Abs(m - 1) > 1e-9) { dx /= m; dy /= m; }
                CritterStartle S = new CritterStartle { S = sk, I = si, Until = Lg(q["until"], 0, 1e15, 0), Dx = dx, Dy = dy,
                    Held = Json.Truthy(q["held"]), By = Seed(q["by"]) };
                // Together with the next line, this makes Held true exactly when By holds a
                // normalized record hash.
                if (S.By == null) S.Held = false; // a recordless release has no obligation to ignore
                if (!S.Held) S.By = null;         // never a dangling obligation
                // Critters.Startled looks in w, which already holds the rows added so far, so only
                // the first startle for a body is kept.
                if (Critters.Startled(w, sk, si) < 0) w.Startles.Add(S);
            }
            List<object> pv = Json.AsArr(o["perches"]);
            if (pv != null) for (int n = 0; n < pv.Count && w.Perches.Count < 8; n++)
            {
                JObj q = Json.AsObj(pv[n]);
                if (q == null) continue;
                double sp = Json.Num(q["s"]);
                // A perch needs a record seed; normalized for the compare.
                string seed = Seed(q["seed"]);
                // A row with a bad species or no valid seed is skipped before anything else is
                // looked at.
                if (!Js.IsFinite(sp) || sp < 0 || sp >= 9 || sp != Math.Floor(sp)
                              || seed == null) continue;
                int sk = (int)sp, si = I(q["i"], 0, WildsTune.POP_CAP[sk] - 1);
                // Checked against the perches already added, so the first perch for a body wins.
                if (Critters.PerchOf(w, sk, si) >= 0) continue;     // one body, one perch
                bool dup = false;
                // A record may perch only one body; seeds are normalized, so plain string equality
                // is enough.
                for (int i = 0; i < w.Perches.Count; i++) if (w.Perches[i].Seed == seed) { dup = true; break; }
                if (!dup) w.Perches.Add(new CritterPerch {
                    S = sk, I = si, Seed = seed,
                    Until = Lg(q["until"], 0, 1e15, 0), PX = U(q["px"], 0.5), PY = U(q["py"], 0.5) });
            }
            List<object> bd = Json.AsArr(o["bonds"]);
            if (bd != null) for (int n = 0; n < bd.Count && w.Bonds.Count < 16; n++)
            {
                JObj q = Json.AsObj(bd[n]);
                if (q == null) continue;
                double sp = Json.Num(q["s"]);
                string cseed = Seed(q["seed"]);
                int cval = I(q["value"], 0, 255);
                // A zero-value row carries no state, so it is not kept.
                if (!Js.IsFinite(sp) || sp < 0 || sp >= 9 || sp != Math.Floor(sp)
                              || cseed == null || cval == 0) continue;
                int sk = (int)sp, si = I(q["i"], 0, WildsTune.POP_CAP[sk] - 1);
                // BondOf is keyed on the body and the seed together, so the same record may hold
                // bonds with different bodies.
                if (Critters.BondOf(w, sk, si, cseed) >= 0) continue;   // one pair, one standing
                CritterBond cb = new CritterBond { S = sk, I = si, Seed = cseed, Value = cval,
                    Companion = Json.Truthy(q["companion"]) };
                // Companion is demoted here rather than the bond dropped: the bond still loads,
                // just without the companion flag.
                if (cb.Companion)   // a second companion claim on the same record or body is dropped
                    for (int i = 0; i < w.Bonds.Count; i++)
                        if (w.Bonds[i].Companion && (w.Bonds[i].Seed == cseed || (w.Bonds[i].S == sk && w.Bonds[i].I == si)))
                        { cb.Companion = false; break; }
                w.Bonds.Add(cb);
            }
            // 511 allows nine bits, one per SeenAt slot.
            w.SeenMask = I(o["seen"], 0, 511);
            List<object> seenAt = Json.AsArr(o["seenAt"]);
            for (int k = 0; k < 9; k++)
            {
                // missing -> 0 (unstamped) when seen; -1 when not seen
                w.SeenAt[k] = seenAt == null || k >= seenAt.Count ? 0 : Lg(seenAt[k], -1, 1e15, -1);
                // Example: mask 0b101 with seenAt [5, 7, -1] gives slot 0 = 5, slot 1 = -1 because
                // it is not seen, and slot 2 = 0 because it is seen but had a negative stamp.
                if ((w.SeenMask & (1 << k)) == 0) w.SeenAt[k] = -1;
                else if (w.SeenAt[k] < 0) w.SeenAt[k] = 0;
            }
            w.SpellsSeen = I(o["spellsSeen"], 0, 255);
            // With counts missing, an empty object stands in, so each counter takes the clamp's
            // default.
            JObj cnt = Json.AsObj(o["counts"]) ?? new JObj();
            w.Sprouts = I(cnt["sprouts"], 0, 1000000000); w.Fruits = I(cnt["fruits"], 0, 1000000000);
            w.Burials = I(cnt["burials"], 0, 1000000000); w.Finds = I(cnt["finds"], 0, 1000000000);
            w.Keepsakes = I(cnt["keepsakes"], 0, 1000000000); w.HandPlanted = I(cnt["handPlanted"], 0, 1000000000);
            w.Withered = I(cnt["withered"], 0, 1000000000);
            w.Rotted = I(cnt["rotted"], 0, 1000000000);
            w.Drops = I(cnt["drops"], 0, 1000000000);
            w.NextId = I(o["nextId"], 1, 1000000000);
            // Example: with maxId 40 and a stored nextId of 12, NextId becomes 41.
            if (w.NextId <= maxId) w.NextId = maxId + 1;  // ids monotonic across reloads (never recycled)

            // Lineage anchors survive a save round-trip only through the explicit anchors section:
            // a reloaded record keeps its lineage instead of growing a fresh tree. Validated against what loaded.
            JObj an = Json.AsObj(o["anchors"]);
            if (an != null)
            {
                // Every array must match the state's anchor count; otherwise the section is ignored.
                int n = w.AnchorKind.Length;
                List<object> ak = Json.AsArr(an["kind"]), ai = Json.AsArr(an["idx"]), ax = Json.AsArr(an["x"]), ay = Json.AsArr(an["y"]);
                if (ak != null && ai != null && ax != null && ay != null && ak.Count == n && ai.Count == n && ax.Count == n && ay.Count == n)
                {
                    for (int i = 0; i < n; i++)
                    {
                        // Kinds are clamped to 0..2 and coordinates to -1..2, with 0 as the
                        // fallback.
                        w.AnchorKind[i] = I(ak[i], 0, 2);
                        w.AnchorIdx[i] = I(ai[i], -1, 4096);
                        w.AnchorX[i] = Json.ClampNum(ax[i], -1, 2, 0);
                        w.AnchorY[i] = Json.ClampNum(ay[i], -1, 2, 0);
                        // A flora anchor whose index no longer resolves is reset.
                        if (w.AnchorKind[i] == 1 && (w.AnchorIdx[i] < 0 || w.AnchorIdx[i] >= w.Flora.Count))
                        { w.AnchorKind[i] = 0; w.AnchorIdx[i] = -1; }
                    }
                    // AnchorsAt is set only when all four arrays pass. Write emits anchors only
                    // when it is at least 0.
                    w.AnchorsAt = Lg(an["at"], -1, 1e15, -1);
                }
            }
            // Both are delegated to WildJson, which receives the raw value whether or not it is
            // present.
            w.Web = WildJson.Read(o["web"]);
            w.Change = WildJson.ReadChange(o["change"]);
            return w;
        }

        /// <summary>Text form.</summary>
        public static string Text(WildsState w) { return Text(w, false); }
        public static string Text(WildsState w, bool anchors)
        {
            // The rented writer is released in finally even if Write throws; ToString is taken
            // before the release.
            Json.W o = Json.W.Rent();
            try { Write(o, w, anchors); return o.ToString(); }
            finally { o.Release(); }
        }

        // ---------------- per-life memory: errands, keepsakes ----

        /// <summary>
        /// The life-disc writer, in the same style as Write(WildsState).
        /// </summary>
        public static void WriteLife(Json.W o, WildsLife L)
        {
            // Emits a "wilds" key, so the caller must already have an object open, as LifeText
            // does. ReadLife expects the value under that key, not the outer object.
            o.Key("wilds").Obj().Key("cacheIds").Arr();
            for (int i = 0; i < L.CacheIds.Count; i++) o.Int(L.CacheIds[i]);
            // Key names must match the lookups in ReadLife one for one.
            o.EndArr().Key("garden").Int((long)L.Garden).Key("wet").Int((long)L.Wet).Key("pollen").Int((long)L.Pollen)
             .Key("mud").Int((long)L.Mud).Key("snow").Int((long)L.Snow)
             .Key("burr").Int((long)L.Burr)
             .Key("cell").Int((long)L.Cell).Key("act").Int((long)L.Act).Key("actS").Int((long)L.ActS).Key("actI").Int((long)L.ActI)
             .Key("actRound").Int(L.ActRound).Key("actEnd").Int(L.ActEnd).Key("actX").Dbl(L.ActX).Key("actY").Dbl(L.ActY)
             .Key("chaseCool").Int(L.ChaseCool).Key("buryCool").Int(L.BuryCool).Key("keepRound").Int(L.KeepRound)
             .Key("shelterSpell").Int(L.ShelterSpell).Key("huddleSpell").Int(L.HuddleSpell)
             .Key("buryFaked").Bool(L.BuryFaked).Key("splashCool").Int(L.SplashCool)
             .Key("buryX").Dbl(L.BuryX).Key("buryY").Dbl(L.BuryY).Key("buryBest").Int((long)L.BuryBest)
             .Key("buryGo").Int(L.BuryGoSince)
             .Key("known").Int((long)L.KnownSpecies).Key("knownFlora").Int((long)L.KnownFlora)
             .Key("companionS").Int((long)L.CompanionS);
            o.Key("keepsakes").Arr();
            for (int i = 0; i < L.Keepsakes.Count; i++)
            {
                Keepsake K = L.Keepsakes[i];
                o.Obj().Key("kind").Int((long)K.Kind).Key("rare").Bool(K.Rare).Key("tick").Int(K.Tick)
                 .Key("obj").Int((long)K.ObjId).Key("day").Int((long)K.Day);
                // CraftJson adds its own extra fields inside the same keepsake object before it
                // closes.
                CraftJson.WriteKeepExtra(o, K);
                o.End();
            }
            // A positional array of 18 counters whose order must match ReadLife's nv[0]..nv[17]
            // assignments exactly.
            o.EndArr().Key("n").Arr().Int((long)L.Buried).Int((long)L.Dug).Int((long)L.Forgot).Int((long)L.Faked)
             .Int((long)L.Raided).Int((long)L.Shared).Int((long)L.SproutsSeen).Int((long)L.Planted)
             .Int((long)L.Chases).Int((long)L.Pounces).Int((long)L.Studies).Int((long)L.Catches).Int((long)L.Splashes)
             .Int((long)L.Sheltered).Int((long)L.Huddles).Int((long)L.Shakes)
             .Int((long)L.Finds).Int((long)L.Gifts)
             .EndArr().Key("firsts").Int((long)L.Firsts);
            if (L.Web != null) { o.Key("web"); WildJson.WriteLife(o, L.Web); }
            // Closes only the "wilds" object; the outer one belongs to the caller.
            o.End();
        }

        /// <summary>
        /// The life-disc reader: accepts null (a record whose disc carries no wilds section), with every
        /// field clamped/whitelisted. Keepsakes are capped at 12 and restricted to the known decoration
        /// and find kinds; anything else is dropped on load.
        /// </summary>
        public static WildsLife ReadLife(object raw)
        {
            JObj o = Json.AsObj(raw);
            if (o == null) return null;
            WildsLife L = new WildsLife();
            List<object> cids = Json.AsArr(o["cacheIds"]);
            // Up to 12 distinct ids. Repeats are skipped without counting, and each id is clamped
            // to 1..1e9.
            if (cids != null) for (int i = 0; i < cids.Count && L.CacheIds.Count < 12; i++)
            {
                int id = I(cids[i], 1, 1000000000);
                if (!L.CacheIds.Contains(id)) L.CacheIds.Add(id);
            }
            L.Garden = I(o["garden"], 0, 255);
            L.Wet = I(o["wet"], 0, 255);
            L.Pollen = I(o["pollen"], 0, 255);
            L.Mud = I(o["mud"], 0, 255);
            L.Snow = I(o["snow"], 0, 255);
            L.Burr = Json.IsNull(o["burr"]) ? -1 : I(o["burr"], -1, 19);
            // Any value other than -1 or 2 becomes -1.
            if (L.Burr >= 0 && L.Burr != 2) L.Burr = -1;   // only the burr state persists
            // Absent means -1; otherwise the cell is clamped to -1..1023.
            L.Cell = Json.IsNull(o["cell"]) ? -1 : I(o["cell"], -1, 1023);
            L.Act = I(o["act"], 0, 17);
            L.ActS = Json.IsNull(o["actS"]) ? -1 : I(o["actS"], -1, 1000000000);
            // ActS and ActI use -1 for absent; ActI is capped at 64.
            L.ActI = Json.IsNull(o["actI"]) ? -1 : I(o["actI"], -1, 64);
            L.ActRound = Lg(o["actRound"], -1, 1e15, -1);
            L.ActEnd = Lg(o["actEnd"], -1, 1e15, -1);
            // Fractions default to 0, not 0.5 as in the world reader.
            L.ActX = U(o["actX"], 0);
            L.ActY = U(o["actY"], 0);
            L.ChaseCool = Lg(o["chaseCool"], -1, 1e15, -1);
            L.BuryCool = Lg(o["buryCool"], -1, 1e15, -1);
            L.KeepRound = Lg(o["keepRound"], -1, 1e15, -1);
            L.ShelterSpell = Lg(o["shelterSpell"], -1, 1e15, -1);
            L.HuddleSpell = Lg(o["huddleSpell"], -1, 1e15, -1);
            L.BuryFaked = Json.Truthy(o["buryFaked"]);
            L.SplashCool = Lg(o["splashCool"], -1, 1e15, -1);
            L.BuryX = U(o["buryX"], 0);
            L.BuryY = U(o["buryY"], 0);
            // Clamped to -1..100000 before the int cast, so the cast cannot overflow.
            L.BuryBest = (int)Lg(o["buryBest"], -1, 1e5, -1);
            L.BuryGoSince = Lg(o["buryGo"], -1, 1e15, -1);
            // Bit masks: species in 0..511, flora in 0..15.
            L.KnownSpecies = I(o["known"], 0, 511);
            L.KnownFlora = I(o["knownFlora"], 0, 15);
            // -1 for none; otherwise the companion species is clamped to -1..8.
            L.CompanionS = Json.IsNull(o["companionS"]) ? -1 : I(o["companionS"], -1, 8);
            List<object> ka = Json.AsArr(o["keepsakes"]);
            if (ka != null) for (int i = 0; i < ka.Count && L.Keepsakes.Count < 12; i++)
            {
                JObj q = Json.AsObj(ka[i]);
                if (q == null) continue;
                double kindD = Json.Num(q["kind"]);
                // Only wholeness is checked here; the range is decided by the filter after
                // ReadKeepExtra.
                if (!Js.IsFinite(kindD) || kindD != Math.Floor(kindD)) continue;
                Keepsake K = new Keepsake {
                    Kind = (int)kindD, Rare = Json.Truthy(q["rare"]), Tick = Lg(q["tick"], 0, 1e15, 0),
                    ObjId = I(q["obj"], 0, 1000000000), Day = I(q["day"], 0, 1000000000),
                };
                // This must run before the filter, which reads K.Craft.
                CraftJson.ReadKeepExtra(q, K);
                // Only crafted decor kinds and the three base find kinds are kept.
                if (!(K.Craft != 0 ? Hearth.DecorKind(K.Kind)
                                   : kindD == 17 || kindD == 18 || kindD == 19)) continue;
                L.Keepsakes.Add(K);
            }
            List<object> nArr = Json.AsArr(o["n"]);
            // Missing or short "n" arrays give 0 for each absent slot.
            int[] nv = new int[18];
            for (int i = 0; i < 18; i++) nv[i] = nArr == null || i >= nArr.Count ? 0 : I(nArr[i], 0, 1000000000);
            L.Buried = nv[0]; L.Dug = nv[1]; L.Forgot = nv[2]; L.Faked = nv[3];
            L.Raided = nv[4]; L.Shared = nv[5]; L.SproutsSeen = nv[6]; L.Planted = nv[7];
            L.Chases = nv[8]; L.Pounces = nv[9]; L.Studies = nv[10]; L.Catches = nv[11]; L.Splashes = nv[12];
            L.Sheltered = nv[13]; L.Huddles = nv[14]; L.Shakes = nv[15];
            L.Finds = nv[16]; L.Gifts = nv[17];
            // Clamped to 0..int.MaxValue.
            L.Firsts = I(o["firsts"], 0, int.MaxValue);
            // Delegated to WildJson with whatever sits under "web", including nothing.
            L.Web = WildJson.ReadLife(o["web"]);
            return L;
        }

        /// <summary>The life-disc section text.</summary>
        public static string LifeText(WildsLife L)
        {
            Json.W o = Json.W.Rent();
            // Wraps WriteLife in an outer object, so the text reads {"wilds":{...}}.
            try { o.Obj(); WriteLife(o, L); o.End(); return o.ToString(); }
            finally { o.Release(); }
        }
    }
}
