/*
 * Turns a match's opposing Entities into a versioned JSON document and rebuilds them from it.
 * Write emits each card's identity strings, its stat, move, passive and affinity arrays by fixed
 * position, and its EvoWar strategy when it has one. Read parses the document back into one JSON
 * object per card key, and Apply lays one such object over a BattleCopy of a template Entity. The
 * positions written by Ent, Mv and Strs must stay in step with the indices read by Apply, M and
 * Ss.
 */
namespace Buddies.Arena.Kit
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Buddies.Core.Organism;
    using Buddies.Evolution.Organism;
    using Buddies.Core.Pixels;
    using Buddies.Evolution.Pixels;
    using W = Buddies.Evolution.Organism.Json.W;

    /// <summary>
    /// Every opposing body of a match as one replayable value — identity, combat sheet,
    /// calibration and elemental recipes.
    /// </summary>
    public static class SpeciesSheet
    {
        /// <summary>
        /// Read rejects any document whose v differs from this, so a change to the layout below
        /// needs a new value here.
        /// </summary>
        public const int VERSION = 1;

        /// <summary>`{"v":1,"cards":{"&lt;key&gt;":{…}}}` in the order the cards were held.</summary>
        public static string Write(IList<KeyValuePair<string, Entity>> cards)
        {
            var w = new W(new StringBuilder(2048));
            w.Obj().Key("v").Int((uint)VERSION).Key("cards").Obj();
            // Cards are written in list order, each key followed directly by that card's object.
            foreach (KeyValuePair<string, Entity> kv in cards) { w.Key(kv.Key); Ent(w, kv.Value); }
            w.End().End();
            return w.ToString();
        }

        private static void Ent(W w, Entity e)
        {
            Stats s = e.Stats; Moves mv = e.Moves;
            w.Obj().Key("name").Str(e.Name).Key("rarity").Str(e.Rarity)
                   .Key("cls").Str(e.Classification).Key("form").Str(e.FormFactor)
                   .Key("cat").Str(e.Catalyst);
            // Eight slots by position: hp, atk, def, spd, int, spr, crit multiplier, resilience.
            // Apply reads them back at the same indices 0..7.
            w.Key("stats").Arr()
             .Int(s.Hp).Int(s.Atk).Int(s.Def).Int(s.Spd).Int(s.Int).Int(s.Spr)
             .Dbl(s.CritMultiplier).Int(s.Resilience)
             .EndArr();
            // Five slots in the order basic, heavy, tactical, ultimate, guard. A missing move is
            // written as null so the later positions stay in place.
            w.Key("moves").Arr(); Mv(w, mv.Basic); Mv(w, mv.Heavy); Mv(w, mv.Tactical);
                                  Mv(w, mv.Ultimate); Mv(w, mv.Guard); w.EndArr();
            // Name, then description; each is null when there is no passive.
            w.Key("passive").Arr().Str(mv.Passive != null ? mv.Passive.Name : null)
                                 .Str(mv.Passive != null ? mv.Passive.Description : null).EndArr();
            Affinities af = e.Affinities;
            // Resistant, weak, immune, in that order; when Affinities is missing, three nulls are
            // written.
            w.Key("aff").Arr(); Strs(w, af != null ? af.Resistant : null);
            Strs(w, af != null ? af.Weak : null); Strs(w, af != null ? af.Immune : null); w.EndArr();
            EvoWar ev = e.Evo;
            // With no strategy the evo key is left out, which Apply turns into a null Evo.
            if (ev != null)
            {
                w.Key("evo").Obj().Key("passive").Str(ev.Passive).Key("bold").Dbl(ev.Boldness)
                    .Key("prefer").Str(ev.Prefer).Key("yield").Dbl(ev.YieldBelow)
                    .Key("energy").Dbl(ev.EnergyStart)
                    .Key("ai").Dbls(ev.Ai).Key("el").Dbls(ev.Elements).Key("raw").Dbls(ev.Raw)
                    .Key("gen").Dbls(ev.Gen).Key("state").Dbls(ev.State);
                w.Key("labels").Arr();
                // Every label is written, but Apply keeps only as many as its own Labels array
                // holds.
                foreach (string l in ev.Labels) { w.Str(l); }
                w.EndArr().End();
            }
            w.End();
        }

        private static void Mv(W w, Move m)
        {
            if (m == null) { w.Null(); return; }
            w.Arr().Str(m.Name).Str(m.Element).Str(m.Description)
                   .Int(m.Power).Int(m.Accuracy).Int(m.Energy).EndArr();
        }

        private static void Strs(W w, string[] a)
        {
            if (a == null) { w.Null(); return; }
            w.Arr(); foreach (string s in a) { w.Str(s); } w.EndArr();
        }

        /// <summary>cardKey -> its body object; an unreadable document is simply empty.</summary>
        public static Dictionary<string, JObj> Read(string text)
        {
            var r = new Dictionary<string, JObj>();
            // Empty or null text, a non-object root, a wrong version or a missing cards object all
            // give an empty map instead of an error.
            if (string.IsNullOrEmpty(text)) { return r; }
            JObj o = Json.AsObj(Json.Parse(text));
            if (o == null || Json.Num(o["v"]) != VERSION) { return r; }
            JObj cards = Json.AsObj(o["cards"]);
            if (cards == null) { return r; }
            foreach (string k in cards.Keys)
            {
                JObj c = Json.AsObj(cards[k]);
                // Card entries that are not objects are skipped without notice.
                if (c != null) { r[k] = c; }
            }
            return r;
        }

        /// <summary>The template body carrying this sheet's identity, sheet and calibration.</summary>
        public static Entity Apply(Entity template, JObj o)
        {
            // Works on a battle copy, so the template is left unchanged; fields this method does
            // not overwrite keep the copy's values.
            Entity e = template.BattleCopy();
            // The identity strings are always overwritten: a missing or non-string value becomes
            // null rather than keeping the template's value.
            e.Name = Str(o["name"]);
            e.Rarity = Str(o["rarity"]);
            e.Classification = Str(o["cls"]);
            e.FormFactor = Str(o["form"]);
            e.Catalyst = Str(o["cat"]);
            List<object> st = Json.AsArr(o["stats"]);
            // Stats and moves are required: fewer than eight stat entries or five move entries
            // throws FormatException.
            if (st == null || st.Count < 8) { throw new FormatException("a species sheet without its stats"); }
            e.Stats = new Stats
            {
                Hp = (int)Json.Num(st[0]), Atk = (int)Json.Num(st[1]), Def = (int)Json.Num(st[2]),
                Spd = (int)Json.Num(st[3]), Int = (int)Json.Num(st[4]), Spr = (int)Json.Num(st[5]),
                CritMultiplier = Json.Num(st[6]), Resilience = (int)Json.Num(st[7]),
            };
            List<object> mv = Json.AsArr(o["moves"]);
            if (mv == null || mv.Count < 5) { throw new FormatException("a species sheet without its moves"); }
            List<object> pa = Json.AsArr(o["passive"]);
            // A passive pair with fewer than two entries falls back to the template's passive, or
            // to null when the template has no moves.
            e.Moves = new Moves
            {
                Basic = M(mv[0]), Heavy = M(mv[1]), Tactical = M(mv[2]), Ultimate = M(mv[3]), Guard = M(mv[4]),
                Passive = pa != null && pa.Count >= 2
                    ? new PassiveMove { Name = Str(pa[0]), Description = Str(pa[1]) }
                    : (template.Moves != null ? template.Moves.Passive : null),
            };
            List<object> af = Json.AsArr(o["aff"]);
            // Affinities are replaced only when all three lists are present; otherwise the copy
            // keeps what BattleCopy gave it.
            if (af != null && af.Count >= 3)
            {
                e.Affinities = new Affinities { Resistant = Ss(af[0]), Weak = Ss(af[1]), Immune = Ss(af[2]) };
            }
            JObj ev = Json.AsObj(o["evo"]);
            // An absent evo object clears the strategy rather than keeping the template's.
            if (ev == null) { e.Evo = null; return e; }
            var w = new EvoWar
            {
                Passive = Str(ev["passive"]), Boldness = Json.Num(ev["bold"]),
                Prefer = Str(ev["prefer"]), YieldBelow = Json.Num(ev["yield"]),
                EnergyStart = Json.Num(ev["energy"]),
            };
            // Ds fills the fixed-size arrays of the new EvoWar. Extra values are dropped, and
            // positions the sheet does not reach keep their initial contents.
            Ds(ev["ai"], w.Ai); Ds(ev["el"], w.Elements); Ds(ev["raw"], w.Raw);
            Ds(ev["gen"], w.Gen); Ds(ev["state"], w.State);
            List<object> lab = Json.AsArr(ev["labels"]);
            if (lab != null)
            {
                for (int i = 0; i < lab.Count && i < w.Labels.Length; i++) { w.Labels[i] = Str(lab[i]); }
            }
            e.Evo = w;
            return e;
        }

        /// <summary>
        /// Any value that is not a string, a number included, reads as null.
        /// </summary>
        private static string Str(object v) { return v as string; }
        /// <summary>
        /// Any fractional part is dropped toward zero, so 12.9 becomes 12 and -1.5 becomes -1.
        /// </summary>
        private static int I(object v) { return (int)Json.Num(v); }

        private static Move M(object v)
        {
            List<object> a = Json.AsArr(v);
            // A move entry that is null or shorter than six becomes a null move, which matches how
            // Mv writes a missing one.
            if (a == null || a.Count < 6) { return null; }
            return new Move { Name = Str(a[0]), Element = Str(a[1]), Description = Str(a[2]),
                               Power = I(a[3]), Accuracy = I(a[4]), Energy = I(a[5]) };
        }

        private static string[] Ss(object v)
        {
            List<object> a = Json.AsArr(v);
            // A null list stays null rather than becoming empty, mirroring how Strs writes it.
            if (a == null) { return null; }
            var r = new string[a.Count];
            for (int i = 0; i < a.Count; i++) { r[i] = Str(a[i]); }
            return r;
        }

        private static void Ds(object v, double[] into)
        {
            List<object> a = Json.AsArr(v);
            if (a == null) { return; }
            for (int i = 0; i < a.Count && i < into.Length; i++) { into[i] = Json.Num(a[i]); }
        }
    }
}
