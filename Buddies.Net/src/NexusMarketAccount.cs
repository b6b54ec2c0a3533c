/*
 * Merges the wallet's account state into the loaded archive and writes the result into the
 * caller's open object under "inv", "st", "bp", "eq", "wall" and "pc". A home-role archive only
 * filters the cloud counts and echoes them, adopts the account's looks, and keeps cloud-only
 * decoration rows. Any other archive adopts a consumable ledger only if it has never held one and
 * the purchase log flags that ledger, and each count is capped at what was bought. Equips and
 * decoration parts are taken only for slots the archive never chose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using static Buddies.Evolution.Organism.Json;
using Buddies.Data;
using Buddies.Data.Market;

namespace Buddies.Net
{
    public static partial class NexusMarket
    {
        /// Merges the wallet's account state into the loaded archive.
        /// `w` is an object already open in a caller-built document; the
        /// caller ends it.
        public static void MergeAccountState(ArchiveStore st, JObj state, W w)
        {
            // With no purchase log, an archive that has never held a ledger adopts none of the
            // cloud counts; it echoes them back unchanged instead.
            MergeAccountState(st, state, w, null);
        }

        public static void MergeAccountState(ArchiveStore st, JObj state, W w, PurchaseLog log)
        {
            // This branch changes no counts on the archive. It only filters the cloud counts, caps
            // them at 9999 and writes them back.
            if (st.IsHomeRole)
            {
                // A home-role archive keeps the cloud counts as they are and
                // adopts the account's looks.
                foreach (var q in new[] { "inv", "st", "bp" })
                {
                    // A missing state or section still writes an empty object. For example,
                    // {"gem":12000,"bad key":3} writes gem:9999 and drops "bad key", because a
                    // space fails IsCountKey.
                    var m = J.Obj(state == null ? null : state[q]);
                    w.Key(q).Obj();
                    if (m != null)
                        foreach (var k in m.Keys)
                        {
                            int v = J.Int(m, k, 0);
                            if (v > 0 && IsCountKey(k)) w.Key(k).Int(Math.Min(v, 9999));
                        }
                    w.End();
                }
                var seq = J.Obj(state == null ? null : state["eq"]);
                // An empty value is kept on purpose, as long as the key is a look kind. Any other
                // value must be a valid piece id.
                var leader = new Dictionary<string, string>(StringComparer.Ordinal);
                if (seq != null)
                    foreach (var k in seq.Keys)
                    {
                        var v = seq[k] as string ?? "";
                        if (HomeKit.IsLookKind(k) && (v.Length == 0 || NexusMarketKit.IsPieceId(v))) leader[k] = v;
                    }
                st.ApplyLooks(null, leader, false);
                w.Key("eq").Obj();
                foreach (var kv in leader) w.Key(kv.Key).Str(kv.Value);
                w.End();
                // keepCloud is true here, so decoration rows that exist only in the cloud survive
                // the round trip.
                MergeDecorAndWall(st, state, w, true);
                return;
            }
            // prov0 means the cloud inventory is written back as it came, instead of the archive's
            // own inventory.
            Dictionary<string, int> pinv = null; bool prov0 = false;
            var inv = J.Obj(state == null ? null : state["inv"]);
            if (inv != null)
            {
                pinv = new Dictionary<string, int>();
                foreach (var k in inv.Keys)
                {
                    int v = J.Int(inv, k, 0);
                    if (v > 0 && IsCountKey(k)) pinv[k] = Math.Min(v, 9999);
                }
                // Once the archive has held an inventory, the cloud inventory is ignored. The
                // archive's own counts are written at the "inv" write below.
                if (!st.InventoryEverHeld())
                {
                    // Without a flagged Prov ledger nothing is adopted. prov0 becomes true only
                    // when at least one valid count arrived.
                    if (log == null || !log.Prov) prov0 = pinv.Count > 0;
                    else st.AdoptInventory(Capped(st, pinv, "prov:", "provision"));
                }
            }
            Dictionary<string, int> pst = null; bool stim0 = false;
            var stim = J.Obj(state == null ? null : state["st"]);
            if (stim != null)
            {
                pst = new Dictionary<string, int>();
                foreach (var k in StimKeys)
                {
                    // Only the keys in StimKeys are read. The cap of 999 is applied before the
                    // positive check, so zero and negative counts are dropped.
                    int v = Math.Min(999, J.Int(stim, k, 0));
                    if (v > 0) pst[k] = v;
                }
                if (!st.StimsEverHeld())
                {
                    if (log == null || !log.Stim) stim0 = pst.Count > 0;
                    else foreach (var kv in Capped(st, pst, "stim:", "stim")) st.AddFeat("stim:" + kv.Key, kv.Value);
                }
            }
            Dictionary<string, int> pbp = null; bool bp0 = false;
            var blp = J.Obj(state == null ? null : state["bp"]);
            if (blp != null)
            {
                pbp = new Dictionary<string, int>();
                foreach (var k in ArchiveStore.BlueprintKeys)
                {
                    int v = Math.Min(999, J.Int(blp, k, 0));
                    if (v > 0) pbp[k] = v;
                }
                if (!st.BlueprintsEverHeld())
                {
                    if (log == null || !log.Blueprint) bp0 = pbp.Count > 0;
                    else st.AdoptBlueprints(Capped(st, pbp, "blueprint:", "blueprint"));
                }
            }
            // This is a single log line naming every ledger that was held back in this merge.
            if (prov0 || stim0 || bp0)
                Debug.Log("[NEXUS] the account's consumables wait for a whole purchase log (" + (prov0 ? "provisions " : "") + (stim0 ? "stims " : "") + (bp0 ? "blueprints" : "") + ") -- the account's counts go back up unchanged");
            // Equips: an equipped piece this archive never chose rides only
            // when currently owned or free.
            var eq = J.Obj(state == null ? null : state["eq"]);
            if (eq != null)
                foreach (var k in eq.Keys)
                {
                    string id = eq[k] as string ?? "";
                    // Keys longer than 16 chars, malformed piece ids and slots the archive has
                    // already chosen are skipped.
                    if (k.Length > 16 || !NexusMarketKit.IsPieceId(id) || st.EquipChosen(k)) continue;
                    // A piece this archive neither owns nor gets free is not worn, even if the
                    // account wears it.
                    if (st.OwnsPiece(id) || Wardrobe.IsFree(id))
                    {
                        st.Equip(k, id);
                        Debug.Log("[NEXUS] the account's " + J.Ascii(k, 16) + " (" + J.Ascii(id, 48) + ") is worn on this archive -- it had never chosen one");
                    }
                }
            w.Key("inv").Obj();
            // This echoes either the filtered cloud counts or the archive's inventory, matching
            // the choice made when prov0 was set.
            foreach (var kv in prov0 ? pinv : st.InventoryAll()) w.Key(kv.Key).Int(kv.Value);
            w.End();
            w.Key("st").Obj();
            // When stims are not echoed, each of the three stim keys is read back from the
            // archive's "stim:" feats. Only positive values are written.
            if (stim0) foreach (var kv in pst) w.Key(kv.Key).Int(kv.Value);
            else foreach (var k in StimKeys)
            {
                int v = st.Feat("stim:" + k);
                if (v > 0) w.Key(k).Int(v);
            }
            w.End();
            w.Key("bp").Obj();
            foreach (var kv in bp0 ? pbp : st.BlueprintsAll()) w.Key(kv.Key).Int(kv.Value);
            w.End();
            w.Key("eq").Obj();
            foreach (var kv in st.EquippedAll()) w.Key(kv.Key).Str(kv.Value);
            w.End();
            // keepCloud defaults to false here, so only the archive's own decoration rows are
            // written.
            MergeDecorAndWall(st, state, w);
        }

        /// The shared decoration + wall-slot tail of the account-state
        /// merges. `keepCloud` also writes back cloud-only decoration rows.
        static void MergeDecorAndWall(ArchiveStore st, JObj state, W w, bool keepCloud = false)
        {
            var pc = J.Obj(state == null ? null : state["pc"]);
            if (pc != null)
                foreach (var k in pc.Keys)
                {
                    var r = J.Obj(pc[k]);
                    // Only rows of organisms the archive holds ride.
                    if (r == null || !J.IsHex64(k) || st.Get(k) == null) continue;
                    // ch is a bit mask of the parts the archive already chose: 1 frame, 2 border,
                    // 4 finish, 8 nickname, 16 favourite. n collects the parts adopted. For
                    // example, with ch=1 and a cloud row holding an owned border and a nickname,
                    // n=2|8=10.
                    int ch = st.DecorChosen(k);
                    int n = 0;
                    var d = new DecorRow { Seed = k };
                    string df = J.Str(r, "f"), db = J.Str(r, "b"), dn = J.Str(r, "fn"), dk = J.Ascii(J.Str(r, "nk"), 24);
                    if ((ch & 1) == 0 && NexusMarketKit.IsPieceId(df) && st.OwnsPiece(df)) { d.Frame = df; n |= 1; }
                    if ((ch & 2) == 0 && NexusMarketKit.IsPieceId(db) && st.OwnsPiece(db)) { d.Border = db; n |= 2; }
                    if ((ch & 4) == 0 && NexusMarketKit.IsPieceId(dn) && st.OwnsPiece(dn)) { d.Finish = dn; n |= 4; }
                    if ((ch & 8) == 0 && dk.Length > 0) { d.Nick = dk; n |= 8; }
                    if ((ch & 16) == 0 && J.Bool(r, "fav")) { d.Fav = true; n |= 16; }
                    if (n != 0)
                    {
                        st.SetDecor(d, n);
                        // (n & (n-1))==0 holds when a single part was adopted, so the message says
                        // "it". With n=10 it says "them".
                        Debug.Log("[NEXUS] the account's decoration of " + k.Substring(0, 12) + " (" + DecorWords(n) + ") is on this archive's card -- it had never chosen " + ((n & (n - 1)) == 0 ? "it" : "them"));
                    }
                }
            // Wall slots: every imported value is bounded (<=280 slots,
            // <=80 claimed, hex64 seeds).
            var wall = J.Obj(state == null ? null : state["wall"]);
            if (wall != null)
            {
                // Slot entries are kept only when the key is at most 64 chars and the seed is
                // hex64, up to 280 entries. Claims must be 1 to 24 chars, up to 80.
                var cslots = new Dictionary<string, string>(StringComparer.Ordinal);
                var sl0 = J.Obj(wall["sl"]);
                if (sl0 != null)
                    foreach (var e in sl0.Keys)
                    {
                        var sd = sl0[e] as string ?? "";
                        if (e.Length <= 64 && J.IsHex64(sd) && cslots.Count < 280) cslots[e] = sd;
                    }
                var cc = new List<string>();
                foreach (var c in J.Arr(wall["cl"]))
                {
                    var cs = c as string ?? "";
                    if (cs.Length > 0 && cs.Length <= 24 && cc.Count < 80) cc.Add(cs);
                }
                // The archive applies the bounded cloud wall. The wall written next comes from the
                // archive's export, not straight from the cloud.
                st.AdoptWall(cslots, cc);
            }
            var wl = st.WallExport();
            w.Key("wall").Obj().Key("sl").Obj();
            foreach (var kv in wl.Slots) w.Key(kv.Key).Str(kv.Value);
            w.End().Key("cl").Arr();
            foreach (var c in wl.Claimed) w.Str(c);
            w.EndArr().End();
            // The local rows are written first, at most 240 in all.
            w.Key("pc").Obj();
            // emitted stops the cloud pass from rewriting a seed already written from local rows.
            // It also carries the shared 240-row cap into that pass.
            var emitted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in st.Decors().Take(240))
            {
                emitted.Add(r.Seed);
                w.Key(r.Seed).Obj();
                if (!string.IsNullOrEmpty(r.Frame)) w.Key("f").Str(r.Frame);
                if (!string.IsNullOrEmpty(r.Border)) w.Key("b").Str(r.Border);
                if (!string.IsNullOrEmpty(r.Finish)) w.Key("fn").Str(r.Finish);
                if (!string.IsNullOrEmpty(r.Nick)) w.Key("nk").Str(r.Nick);
                if (r.Fav) w.Key("fav").Bool(true);
                w.End();
            }
            if (keepCloud && pc != null)
                foreach (var ck in pc.Keys)
                {
                    var cr = J.Obj(pc[ck]);
                    // Cloud rows fill only whatever space the local rows left under 240. Their
                    // pieces are checked for id format only, not ownership.
                    if (cr == null || !J.IsHex64(ck) || emitted.Contains(ck) || emitted.Count >= 240) continue;
                    emitted.Add(ck);
                    w.Key(ck).Obj();
                    var cf = J.Str(cr, "f"); var cb = J.Str(cr, "b"); var cn = J.Str(cr, "fn"); var cnk = J.Ascii(J.Str(cr, "nk"), 24);
                    if (NexusMarketKit.IsPieceId(cf)) w.Key("f").Str(cf);
                    if (NexusMarketKit.IsPieceId(cb)) w.Key("b").Str(cb);
                    if (NexusMarketKit.IsPieceId(cn)) w.Key("fn").Str(cn);
                    if (cnk.Length > 0) w.Key("nk").Str(cnk);
                    if (J.Bool(cr, "fav")) w.Key("fav").Bool(true);
                    w.End();
                }
            // This closes "pc". The outer object stays open for the caller to end.
            w.End();
        }

        /// The raisable value of each cloud count is capped at the total the
        /// archive's purchase log recorded for it.
        private static Dictionary<string, int> Capped(ArchiveStore st, IDictionary<string, int> cloud, string prefix, string what)
        {
            // For example, a cloud count of 5 with 3 bought adopts 3 and logs a warning. A cloud
            // count of 2 with nothing bought adopts 0, and that key is left out entirely.
            var keep = new Dictionary<string, int>();
            foreach (var kv in cloud)
            {
                int lg = st.BoughtTotal(prefix + kv.Key), g = Math.Min(kv.Value, lg);
                if (g < kv.Value)
                    Debug.LogWarning("[NEXUS] SEC-25: the account's state offers " + kv.Value + " " + what + " " + J.Ascii(kv.Key, 24) + " -- the account bought " + lg + " (" + prefix + J.Ascii(kv.Key, 24) + "): " + g + " adopted");
                if (g > 0) keep[kv.Key] = g;
            }
            return keep;
        }

        /// The decoration parts named, for the adoption log line.
        private static string DecorWords(int parts)
        {
            // For example, parts=10 yields "border, nickname".
            var words = new List<string>(5);
            if ((parts & 1) != 0) words.Add("frame");
            if ((parts & 2) != 0) words.Add("border");
            if ((parts & 4) != 0) words.Add("finish");
            if ((parts & 8) != 0) words.Add("nickname");
            if ((parts & 16) != 0) words.Add("favourite");
            return string.Join(", ", words.ToArray());
        }

        /// Inventory keys are short tokens: ASCII letters, digits, underscore
        /// or hyphen, at most 24 chars.
        private static bool IsCountKey(string k)
        {
            // For example, "gem-2" passes, while "gem 2" and any key over 24 chars fail.
            if (string.IsNullOrEmpty(k) || k.Length > 24) return false;
            foreach (char c in k)
            {
                // A character is rejected only when it falls outside every allowed range. Any
                // non-ASCII character therefore fails.
                if (c < 'a' || c > 'z')
                    if (c < 'A' || c > 'Z')
                        if (c < '0' || c > '9') if (c != '_' && c != '-') return false;
            }
            return true;
        }

    }
}
