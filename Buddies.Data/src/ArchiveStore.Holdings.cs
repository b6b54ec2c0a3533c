using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data.Market;
using SQLite;
using UnityEngine;

namespace Buddies.Data
{
    public sealed partial class ArchiveStore : IDisposable
    {
        #region v43 escalation — capacity + pieces

        #region v46 NEST BOARD — habitat queries (paused/alive are game state)

        // Drops one entity from every roster, deck, decor row, vault row and listing.
        private void RemoveEverywhere(EntityRow row)
        {
            foreach (var home in Habitats())
            {
                var ids = (home.Roster ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (ids.Remove(row.Id))
                {
                    home.Roster = string.Join(",", ids);
                    _db.InsertOrReplace(home);
                }
            }
            foreach (var deck in _db.Table<ArenaDeckRow>().ToList())
            {
                var seeds = (deck.Seeds ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (seeds.Remove(row.Id)) { deck.Seeds = string.Join(",", seeds); _db.Update(deck); }
            }
            _db.Delete<DecorRow>(row.Id);
            _db.Execute("delete from prefs where Key = ?", DecorMarkKey(row.Id));
            _db.Delete<VaultRow>(row.VaultKey);
            _db.Delete<EntityRow>(row.Id);
            SetListed(row.Id, false);              // drop from sale if it was listed
            _db.Execute("delete from prefs where Key = ?", "sealed:" + row.Id);   // a vanished seed owes nothing
        }

        #endregion
        // v56 THE HEARTBEAT — the last purchase sequence this archive applied.
        public long BuySeq { get { lock (Gate) { long n; return long.TryParse(Pref("buy_seq", "0"), out n) ? Math.Max(0L, n) : 0L; } } }

        #region v56 THE HEARTBEAT — apply one purchase (the autograder's application)

        // Credit one ledger purchase, at most once (a known purchase id only advances
        // the sequence; a mid-grant crash rolls back together and the next sweep redoes
        // the whole purchase). mine: this archive's own charge, so provisions, stims and
        // plans are credited here.
        public bool ApplyPurchase(MarketGrant g, IDictionary<string, KeyValuePair<byte[], Sim>> lives = null, bool mine = true)
        { lock (Gate) return ApplyPurchase(g, lives, mine, null); }

        public bool ApplyPurchase(MarketGrant g, IDictionary<string, KeyValuePair<byte[], Sim>> lives, bool mine, ICollection<string> owned)
        {
            lock (Gate)
            {
                if (!ServerLedger)
                    // v62 AUTHORITY — an offline archive buys with its own ledger; one side at a time.
                    throw new InvalidOperationException("ApplyPurchase: an offline archive buys with its own ledger");
                if (g == null || string.IsNullOrEmpty(g.Id)) return false;
            // fresh is read after the transaction, so it stays false when the purchase id was
            // already recorded or when the transaction throws and rolls back.
            bool fresh = false;
            _db.RunInTransaction(() =>
            {
                // An already recorded purchase credits nothing again; only the sequence may move
                // forward, so a replayed grant can never double the food, stims, plans or buddies
                // it carried.
                if (_db.Find<MarketBuyRow>(g.Id) != null) { if (g.Seq > BuySeq) SetPref("buy_seq", g.Seq.ToString()); return; }
                fresh = true;
                bool mineNow = mine;
                // Provisions, stims and plans are credited only when mine is set and N is above
                // zero; pieces, seeds and deeds below are applied whatever mine says.
                if (mineNow && g.Prov.Length > 0 && g.N > 0)
                {
                    // The key is cleaned to 24 characters here, and Inventory cleans the id the
                    // same way, so the read and the write land on one key.
                    string pk = "inv:" + Clean(g.Prov, 24);
                    // This adds to the current count with no upper bound; the offline FoodMax cap
                    // is never checked on this path.
                    int a = Inventory(g.Prov) + g.N;
                    SetPref(pk, a.ToString());
                }
                if (mineNow && g.Stim.Length > 0 && g.N > 0) AddFeat("stim:" + Clean(g.Stim, 24), g.N);
                // v59T playtest — a purchased plan joins the archive's own plans.
                if (mineNow && !string.IsNullOrEmpty(g.Blueprint) && g.N > 0)
                    AddBlueprint(g.Blueprint, g.N);
                // A piece already owned is written again with the same value, so a repeated piece
                // in one grant does no harm.
                foreach (string p in g.Pieces) SetPref("owned:" + Clean(p, 64), "1");
                foreach (string s in g.Seeds)
                {
                    // Seeds that fail IsHex64 are skipped without a word, though they still show
                    // up in the purchase log entry below.
                    if (!IsHex64(s)) continue;
                    // v59T — a seed acts on the grant only while the account still holds it right now;
                    //     a grant queued before a Release might apply to an account that dropped it meanwhile.
                    if (owned != null && !owned.Contains(s) && Get(s) == null)
                    { Log("[MARKET] " + s.Substring(0, 12) + " came with purchase " + g.Id + " but the account no longer holds it -- not re-created"); continue; }
                    // A living body shipped with the grant is used only when its Sim is present;
                    // if the dictionary entry has no Sim, the seed is hatched fresh instead.
                    if (lives != null && lives.TryGetValue(s, out var L) && L.Value != null)
                    {
                        // P1 — the entity ARRIVES LIVING. With a shipped gzip body the vault row
                        // keeps it as given; otherwise the record is packed from the Sim.
                        var row = AddEntity(s, ProvOf(g.Item), L.Value, true);
                        VaultRow vr;
                        if (L.Key != null)
                        {
                            // The stored Gz is kept exactly as shipped, and the hash and byte
                            // count come from its unzipped text, so the row describes the body it
                            // actually holds.
                            byte[] body = Encoding.UTF8.GetBytes(Unzip(L.Key));
                            vr = new VaultRow { Key = row.VaultKey, Gz = L.Key,
                                Sha = Sha(body), JsonBytes = body.Length,
                                SavedAt = NowMs(), Bio = L.Value.Clocks.Bio, Alive = L.Value.Alive };
                        }
                        else
                        {
                            // With no shipped body, the record is packed from the Sim, so Gz, Sha
                            // and JsonBytes all come from one pack call.
                            VaultBytes vb = VaultPack.Pack(L.Value);
                            vr = new VaultRow { Key = row.VaultKey, Gz = vb.Gz, Sha = vb.Sha,
                                JsonBytes = vb.JsonBytes, SavedAt = NowMs(),
                                Bio = L.Value.Clocks.Bio, Alive = L.Value.Alive };
                        }
                        // InsertOrReplace overwrites any vault row already under this key with the
                        // arriving body.
                        _db.InsertOrReplace(vr);
                    }
                    else AddEntity(s, ProvOf(g.Item), Hatch(s), true);   // v58 — bought fore provenance
                }
                // v62 AUTHORITY — a purchased deed adds to this archive's own set.
                if (g.Deed.Length > 0) SetDeeds(OwnedDeeds().Concat(new[] { g.Deed }));
                // v60 CAPSULE LEG — one entry per entitlement kind that actually applied; the
                //     purchase is logged even when none did.
                var picks = new List<string>();
                // The log entry records what the grant listed, not what was applied: skipped or
                // no-longer-held seeds still appear, and prov, stim and blueprint appear even when
                // mine is false.
                if (g.Seeds.Count > 0) picks.Add("seeds=" + string.Join(",", g.Seeds));
                if (g.Pieces.Count > 0) picks.Add("pieces=" + string.Join(",", g.Pieces));
                if (g.Slots > 0) picks.Add("slots=" + g.Slots);
                if (g.Deed.Length > 0) picks.Add("deed=" + g.Deed);
                if (g.Prov.Length > 0) picks.Add("prov=" + g.Prov + ";n=" + g.N);
                if (g.Stim.Length > 0) picks.Add("stim=" + g.Stim + ";n=" + g.N);
                if (!string.IsNullOrEmpty(g.Blueprint)) picks.Add("blueprint=" + g.Blueprint + ";n=" + g.N);   // v59T
                if (g.Salvage > 0) picks.Add("salvage=" + g.Salvage);
                // The purchase row is written inside the same transaction as the credits, so if a
                // crash lands mid-grant, both the credit and the row are lost together.
                LogBuy(g.Id, g.Item, g.Qty, g.Total, string.Join(";", picks), true, g.Seq);
                // The sequence only moves forward, so an out-of-order older grant never lowers
                // BuySeq.
                if (g.Seq > BuySeq) SetPref("buy_seq", g.Seq.ToString());
            });
            if (fresh) Log("[MARKET] applied " + g.Item + " (" + g.Id + ")" + (g.Seeds.Count > 0 ? " +" + g.Seeds.Count + " buddies" : "") + (g.Pieces.Count > 0 ? " +" + g.Pieces.Count + " pieces" : ""));
            return fresh;
            }   // gate
        }

        #endregion
        // The provenance a bought entity arrives with, by the item that was bought.
        private static string ProvOf(string item)
        {
            // A null item counts as a plain market purchase.
            if (item == null) return "market";
            // v62 — an offer's :deal has its own provenance; the asking post stays market.
            if (item.StartsWith("offer:", StringComparison.Ordinal))
                return item.EndsWith(":deal", StringComparison.Ordinal) ? "deal" : "market";
            if (item.StartsWith("pack:", StringComparison.Ordinal)) return "pack";
            return item == "reclaim" ? "curator"
                : item == "listing" ? "listing"
                : item == "capsule" ? "capsule"
                : "market";
        }

        // v43 escalation: the wire is the source of truth on a connected archive; this only
        // keeps the local slot count in step with it.
        public void MirrorCapacity(int capacity)
        {
            lock (Gate)
            {
                if (!ServerLedger)
                    throw new InvalidOperationException("MirrorCapacity: an offline archive buys its own slots");
                // The slots beyond base are clamped to the range 0 to BaseCapacity. With
                // BaseCapacity 10, a capacity of 25 gives 10 extra, 14 gives 4, and 7 gives 0.
                int extra = Math.Max(0, Math.Min(BaseCapacity, capacity - BaseCapacity));
                // The pref is written only when the value changes, so repeated mirrors of the same
                // capacity cost no write.
                if (extra != ExtraSlots) SetPref(SlotsPref, extra.ToString());
            }
        }

        // The wire's pieces are the truth on a connected archive: the local set is made
        // to match them. An offline archive owns its own pieces and refuses the mirror.
        public void MirrorPieces(IEnumerable<string> pieces)
        {
            lock (Gate)
            {
                if (!ServerLedger)
                    throw new InvalidOperationException("MirrorPieces: an offline archive owns its own pieces");
            // Both sets are built before the transaction, so the additions and removals below are
            // worked out from one snapshot.
            var want = new HashSet<string>(pieces.Where(p => !string.IsNullOrEmpty(p)).Select(p => Clean(p, 64)));
            // The 6 stripped characters are the "owned:" prefix. Deed pieces stored as
            // owned:deed:* are included too, so a wire set without them removes them.
            var have = new HashSet<string>(_db.QueryScalars<string>("select Key from prefs where Key like 'owned:%'").Select(k => k.Substring(6)));
            _db.RunInTransaction(() =>
            {
                foreach (var p in want) if (!have.Contains(p)) SetPref("owned:" + p, "1");
                // Any local piece missing from the wire set is deleted, so an empty pieces list
                // clears every owned:* key.
                foreach (var p in have) if (!want.Contains(p)) _db.Execute("delete from prefs where Key = ?", "owned:" + p);
            });
            }   // gate
        }

        // Whether this account owns a piece (a non-empty id).
        public bool OwnsPiece(string id)
        {
            // An empty id is never owned, so the lookup never runs against the bare "owned:" key.
            lock (Gate) return !string.IsNullOrEmpty(id) && Pref("owned:" + id, "") == "1";
        }

        // Every piece this account holds, in one read.
        public List<string> OwnedPieces()
        {
            lock (Gate)
                return _db.QueryScalars<string>("select Key from prefs where Key like 'owned:%'").Select(k => k.Substring(6)).ToList();
        }

        // v61 — the wire set on a connected archive, the local one offline; the starter vale
        //     is always present — no account stands with nothing.
        public List<string> OwnedDeeds()
        {
            lock (Gate)
            {
                if (!ServerLedger) return OfflineDeeds();
                // An account with no stored list starts from the starter deed alone.
                var owned = Pref("deeds_owned", StarterDeed).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => Clean(s, 24)).ToList();
                // The starter deed is put first if missing, so the list is never empty.
                if (!owned.Contains(StarterDeed)) owned.Insert(0, StarterDeed);
                return owned;
            }
        }

        public bool HoldsDeed(string deed)
        { lock (Gate) return OwnedDeeds().Contains(deed); }

        // Wire answers only: an offline archive keeps its own deeds, so the call is ignored there.
        public void SetDeeds(IEnumerable<string> deeds)
        {
            lock (Gate)
            {
                if (!ServerLedger) return;
                // Ids are cleaned, de-duplicated and sorted ordinally before storing, so the same
                // set always yields the same stored string.
                var owned = deeds.Where(d => !string.IsNullOrEmpty(d)).Select(d => Clean(d, 24)).Distinct().OrderBy(d => d, StringComparer.Ordinal).ToList();
                if (!owned.Contains(StarterDeed)) owned.Insert(0, StarterDeed);
                SetPref("deeds_owned", string.Join(",", owned));
            }
        }

        public int Inventory(string provId)
        {
            lock (Gate)
            {
                // Offline, the first read of any food count puts the starter food in place, so a
                // fresh archive never reads zero before its first stocking.
                if (!ServerLedger) EnsureOfflineFood();
                int n;
                // An unparsable or negative stored count reads as 0.
                return int.TryParse(Pref("inv:" + Clean(provId, 24), "0"), out n) ? Math.Max(0, n) : 0;
            }
        }

        public bool SpendInventory(string provId)
        {
            lock (Gate)
            {
                // Inventory already clamps to zero and up, so a bad stored count can never be
                // spent.
                int count = Inventory(provId);
                if (count <= 0) return false;
                SetPref("inv:" + Clean(provId, 24), (count - 1).ToString());
                return true;
            }
        }

        // v61 — every provision id this account holds (count > 0).
        public Dictionary<string, int> InventoryAll()
        {
            lock (Gate)
            {
                var o = new Dictionary<string, int>();
                foreach (var k in _db.QueryScalars<string>("select Key from prefs where Key like 'inv:%'"))
                {
                    int n;
                    // Keys whose value is zero or unparsable are left out; the 4 stripped
                    // characters are the "inv:" prefix.
                    if (int.TryParse(Pref(k, "0"), out n) && n > 0) o[k.Substring(4)] = n;
                }
                return o;
            }
        }

        /// <summary>
        /// Once, on a connected archive: an account that has never held any provision
        /// adopts the given counts (each above zero and below 100000).
        /// </summary>
        public void AdoptInventory(IDictionary<string, int> inv)
        {
            lock (Gate)
            {
                // Adoption happens only once: any inv:* key at all, even one at zero, blocks it
                // for good.
                if (!ServerLedger || inv == null || InventoryEverHeld()) return;
                foreach (var kv in inv)
                    if (kv.Value > 0 && kv.Value < 100000) SetPref("inv:" + Clean(kv.Key, 24), kv.Value.ToString());
            }
        }

        public bool InventoryEverHeld()
        {
            // This counts keys, not stock, so an account that spent everything down to 0 still
            // counts as having held food.
            lock (Gate) return _db.ExecuteScalar<int>("select count(*) from prefs where Key like 'inv:%'") > 0;
        }

        // v58 — any stim product ever credited to this account (the feat:stim:* keys).
        public bool StimsEverHeld()
        {
            lock (Gate) return _db.ExecuteScalar<int>("select count(*) from prefs where Key like 'feat:stim:%'") > 0;
        }

        #endregion
        #region v42 phone market — the listing mark (server-the-truth)

        // One indelible mark per buddy on the wire; local is a mirror, kept idempotent
        // for the v41 reconnect rule (MirrorLocal without PushMine must still converge).
        public bool IsListed(string seed)
        {
            lock (Gate) return Pref("listed:" + Rng.NormHex(seed), "") == "1";
        }

        public HashSet<string> ListedSeeds()
        {
            lock (Gate)
                return new HashSet<string>(
                    _db.QueryScalars<string>("select Key from prefs where Key like 'listed:%'").Select(k => k.Substring("listed:".Length)));
        }

        public void SetListed(string seed, bool on)
        {
            lock (Gate)
            {
                // The seed is normalized through NormHex so that IsListed and SetListed agree on
                // the key whatever case the caller uses.
                var key = "listed:" + Rng.NormHex(seed);
                if (on) SetPref(key, "1");
                else _db.Execute("delete from prefs where Key = ?", key);
            }
        }

        public void MirrorListed(IEnumerable<string> seeds)
        {
            lock (Gate)
            {
                // Entries that fail IsHex64 never count as wanted, so they are unlisted if they
                // were listed locally.
                var want = new HashSet<string>(seeds.Where(IsHex64));
                var have = ListedSeeds();
                // The loop runs over a copy, since SetListed changes the prefs that ListedSeeds
                // reads.
                foreach (var s in have.ToList()) if (!want.Contains(s)) SetListed(s, false);
                // A seed is listed only if the entity exists locally; listings for buddies this
                // archive doesn't hold are ignored.
                foreach (var s in want) if (Get(s) != null && !IsListed(s)) SetListed(s, true);
            }
        }
        #endregion

        #region v59T COURIER — equipped wardrobe (server-the-truth)
        //     One piece per kind, kept as a local mirror beside its wire original like Listed() above.
        public string Equipped(string kind)
        {
            lock (Gate) return Pref("eq:" + Clean(kind, 16), "");
        }

        // v59T rehearsal P2 — CLEAR (empty id) is a REAL choice now, recorded: eqset:<kind>
        //     marks "I chose" even with nothing worn.
        public void Equip(string kind, string pieceId)
        {
            var k = Clean(kind, 16);
            lock (Gate) _db.RunInTransaction(() =>
            {
                // Clearing deletes the eq row, but eqset below is still written, so the clear is
                // remembered as a choice.
                if (string.IsNullOrEmpty(pieceId)) _db.Execute("delete from prefs where Key = ?", "eq:" + k);
                else SetPref("eq:" + k, Clean(pieceId, 64));
                SetPref("eqset:" + k, "1");
            });
        }

        // Has this archive chosen ANYTHING for the kind (incl. "none")? The connect/boot read
        //     uses it to split an empty Equipped(): chosen-none stays none, untouched falls back.
        public bool EquipChosen(string kind)
        {
            // An older archive that has eq:<kind> but no eqset mark still counts as chosen.
            lock (Gate) { var k = Clean(kind, 16); return Pref("eqset:" + k, "") == "1" || Pref("eq:" + k, "").Length > 0; }
        }

        public Dictionary<string, string> EquippedAll()
        {
            lock (Gate)
            {
                var o = new Dictionary<string, string>();
                foreach (var k in _db.QueryScalars<string>("select Key from prefs where Key like 'eq:%'"))
                {
                    var v = Pref(k, "");
                    if (v.Length > 0) o[k.Substring("eq:".Length)] = v;
                }
                return o;
            }
        }

        // decset: one chosen-bit per part — a deliberate "clear" is otherwise
        // indistinguishable from "never chose" (the wire row is gone either way).
        // frame=1 | border=2 | finish=4 | nick=8 | fav=16
        private static string DecorMarkKey(string seed) { return "decset:" + seed; }

        private int DecorMarks(string seed)
        {
            int m;
            // An unparsable mark reads as 0, and any bits outside DecorAll are masked away.
            return !int.TryParse(Pref(DecorMarkKey(seed), "0"),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out m) ? 0 : m & DecorAll;
        }
        #endregion

        #region v44 cosmetics — the local CHOICE marks (the interview's write points)

        public DecorRow Decor(string seed)
        {
            lock (Gate) return _db.Find<DecorRow>(Rng.NormHex(seed));
        }

        #endregion

        public void SetDecor(DecorRow d)
        { SetDecor(d, DecorAll); }

        // Writes only the asked parts; each part that changed is marked as chosen.
        // A row left with nothing on it is deleted.
        public void SetDecor(DecorRow d, int parts)
        {
            lock (Gate)
            {
                // Rows with a bad seed are ignored without a word, and the seed is not normalized
                // here.
                if (d == null || !IsHex64(d.Seed)) return;
                string seed = d.Seed;
                var old = _db.Find<DecorRow>(seed);
                // The new row starts from the stored values, so parts not asked for keep what they
                // had.
                var n = new DecorRow
                {
                    Seed = seed,
                    Frame = old == null ? "" : old.Frame ?? "",
                    Border = old == null ? "" : old.Border ?? "",
                    Finish = old == null ? "" : old.Finish ?? "",
                    Nick = old == null ? "" : old.Nick ?? "",
                    Fav = old != null && old.Fav,
                };
                int changed = 0;
                if ((parts & 1) != 0)
                {
                    // The caller's row is changed in place to its cleaned value.
                    d.Frame = Clean(d.Frame ?? "", 64);
                    if (d.Frame != n.Frame) { n.Frame = d.Frame; changed |= 1; }
                }
                if ((parts & 2) != 0)
                {
                    d.Border = Clean(d.Border ?? "", 64);
                    if (d.Border != n.Border) { n.Border = d.Border; changed |= 2; }
                }
                if ((parts & 4) != 0)
                {
                    d.Finish = Clean(d.Finish ?? "", 64);
                    if (d.Finish != n.Finish) { n.Finish = d.Finish; changed |= 4; }
                }
                if ((parts & 8) != 0)
                {
                    d.Nick = Clean(d.Nick ?? "", 24);
                    if (d.Nick != n.Nick) { n.Nick = d.Nick; changed |= 8; }
                }
                // Fav has no text to clean; it counts as changed only when the flag actually
                // flips.
                if ((parts & DecorFav) != 0 && d.Fav != n.Fav) { n.Fav = d.Fav; changed |= DecorFav; }
                // When nothing changed, neither the row nor the marks are touched.
                if (changed == 0) return;
                _db.RunInTransaction(() =>
                {
                    // A row with nothing left on it is deleted, while the marks below still record
                    // the clear as a choice.
                    if (string.IsNullOrEmpty(n.Frame) && string.IsNullOrEmpty(n.Border) && string.IsNullOrEmpty(n.Finish)
                        && string.IsNullOrEmpty(n.Nick) && !n.Fav) _db.Delete<DecorRow>(seed);
                    else _db.InsertOrReplace(n);
                    // Marks are only ever added, never removed. For example, old marks of 1 plus a
                    // changed border of 2 store 3.
                    SetPref(DecorMarkKey(seed), (DecorMarks(seed) | changed).ToString(CultureInfo.InvariantCulture));
                });
            }
        }

        // The parts chosen for a seed: the marks plus every part the row still carries.
        public int DecorChosen(string seed)
        {
            lock (Gate)
            {
                var id = Rng.NormHex(seed);
                int m = DecorMarks(id);
                var row = _db.Find<DecorRow>(id);
                if (row != null)
                {
                    // Parts the row carries count as chosen even without a mark, which covers rows
                    // from before the marks existed.
                    if (!string.IsNullOrEmpty(row.Frame)) m |= 1;
                    if (!string.IsNullOrEmpty(row.Border)) m |= 2;
                    if (!string.IsNullOrEmpty(row.Finish)) m |= 4;
                    if (!string.IsNullOrEmpty(row.Nick)) m |= 8;
                    if (row.Fav) m |= DecorFav;
                }
                return m;
            }
        }

        public List<DecorRow> Decors()
        {
            lock (Gate) return _db.Table<DecorRow>().ToList();
        }

        public static bool IsDeedPiece(string id)
        {
            return id != null && id.StartsWith(DeedPiecePrefix, StringComparison.Ordinal);
        }

        // Owned pieces without the deed pieces.
        public List<string> OwnedWardrobePieces()
        {
            lock (Gate) return OwnedPieces().Where(id => !IsDeedPiece(id)).ToList();
        }

        // v61 — the offline deed set, in shelf order, the starter vale first when missing.
        private List<string> OfflineDeeds()
        {
            EnsureOfflineKeep();
            // The starter deed is always taken as owned offline, whatever the prefs say.
            var owned = new HashSet<string>(StringComparer.Ordinal) { StarterDeed };
            foreach (var k in _db.QueryScalars<string>("select Key from prefs where Key like 'owned:deed:%'"))
                owned.Add(k.Substring(OwnedDeedPref.Length));
            var o = new List<string>();
            // The order comes from DeedShelf, so any owned id that is not on the shelf is dropped
            // from the result.
            foreach (var id in DeedShelf.Ids()) if (owned.Contains(id)) o.Add(id);
            if (!o.Contains(StarterDeed)) o.Insert(0, StarterDeed);
            return o;
        }

        // Once per archive, when the offline economy begins: founded vales and worn
        // pieces become owned, so nothing is taken away.
        private void EnsureOfflineKeep()
        {
            // The unlocked check is a fast path; the flag is checked again under the lock.
            if (_ecoKept || ServerLedger) return;
            lock (Gate)
            {
                if (_ecoKept) return;
                // The KeptPref marker makes this run once per archive, not once per process.
                if (Pref(KeptPref, "").Length > 0) { _ecoKept = true; return; }
                var deeds = new List<string>();
                var pieces = new List<string>();
                _db.RunInTransaction(() =>
                {
                    var founded = new List<string>(FoundedDeedIds());
                    string vale = Pref("vale_deed", StarterDeed);
                    if (DeedShelf.Of(vale) != null) founded.Add(vale);
                    foreach (var f in founded)
                    {
                        string id = Clean(f, 24);
                        // The starter deed, blanks and deeds already owned are skipped, so only
                        // newly kept deeds are counted.
                        if (id.Length != 0 && id != StarterDeed && !deeds.Contains(id) && Pref(OwnedDeedPref + id, "") != "1")
                        {
                            SetPref(OwnedDeedPref + id, "1");
                            deeds.Add(id);
                        }
                    }
                    foreach (var kv in EquippedAll())
                    {
                        string p = kv.Value;
                        // Free pieces and deed pieces are never written as owned.
                        if (!string.IsNullOrEmpty(p) && !IsDeedPiece(p) && !Wardrobe.IsFree(p) && !OwnsPiece(p))
                        {
                            SetPref("owned:" + Clean(p, 64), "1");
                            pieces.Add(p);
                        }
                    }
                    // The marker is written in the same transaction as the grants, so a crash in
                    // between leaves neither, and the whole step runs again.
                    SetPref(KeptPref, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + " deeds=" + string.Join(",", deeds) + " pieces=" + string.Join(",", pieces));
                });
                _ecoKept = true;
                Log("[MARKET] THE KEEP (once): the offline economy began -- " + deeds.Count + " founded vale" + (deeds.Count == 1 ? "" : "s")
                    + " kept as yours" + (deeds.Count > 0 ? " (" + string.Join(" ", deeds) + ")" : "")
                    + ", " + pieces.Count + " worn piece" + (pieces.Count == 1 ? "" : "s") + " kept; nothing taken away");
            }
        }

        /// <summary>
        /// A connected archive has no food cap, while an offline one stops at FoodMax.
        /// </summary>
        private int FoodCap { get { return ServerLedger ? int.MaxValue : FoodMax; } }

        // Once per archive, offline: the starter food goes into the satchel (the home role gets none).
        private void EnsureOfflineFood()
        {
            if (_ecoFood || ServerLedger) return;
            lock (Gate)
            {
                if (_ecoFood) return;
                if (Pref(FoodPref, "").Length > 0) { _ecoFood = true; return; }
                string now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                // The home role gets no starter food but is still marked done, so this check never
                // runs again for it.
                if (_homeRole)
                {
                    SetPref(FoodPref, now + " home: none (the phone sends food)");
                    _ecoFood = true;
                    return;
                }
                _db.RunInTransaction(() =>
                {
                    foreach (var kv in StarterFood)
                    {
                        int n;
                        int had = int.TryParse(Pref("inv:" + kv.Key, "0"), out n) ? Math.Max(0, n) : 0;
                        // The stored count is capped at FoodMax, so any extra beyond the cap is
                        // lost.
                        SetPref("inv:" + kv.Key, Math.Min(FoodMax, had + kv.Value).ToString(CultureInfo.InvariantCulture));
                    }
                    SetPref(FoodPref, now + " " + string.Join(",", StarterFood.Select(kv => kv.Key + "=" + kv.Value).ToArray()));
                });
                _ecoFood = true;
                Log("[MARKET] the starter food (once): " + string.Join(", ", StarterFood.Select(kv => kv.Value + " " + kv.Key).ToArray())
                    + " in the satchel -- THE PROVISIONER sells more");
            }
        }

        // Offline food purchase paid in bits; Why carries the refusal.
        public MarketResult BuyProvisionOffline(string key, int qty)
        {
            lock (Gate)
            {
                // Closed is called before anything is checked; what it does on a closed market is
                // not shown here.
                Closed("provisions");
                var r = new MarketResult();
                if (_homeRole) { r.Why = "buy food on your phone - the home vale spends no bits"; return r; }
                MarketItem m = string.IsNullOrEmpty(key) ? null : MarketItems.Of("prov:" + key);
                if (m == null || m.Kind != "prov") { r.Why = "unknown food"; return r; }
                if (qty < 1 || qty > m.QtyMax) { r.Why = "food is bought 1 to " + m.QtyMax + " at a time"; return r; }
                int have = Inventory(m.Key);
                int total = m.Price * qty;
                // The sum is worked out in long so that have plus qty cannot overflow before the
                // cap is compared.
                if ((long)have + qty > FoodMax) { r.Why = "the satchel is full of " + m.Name.ToLowerInvariant(); return r; }
                _db.RunInTransaction(() =>
                {
                    // A refused spend returns from the lambda, which ends the transaction with
                    // nothing written, and r.Why tells the caller.
                    if (!SpendBits(total, "food " + m.Key + " x" + qty)) { r.Why = "not enough bits"; return; }
                    SetPref("inv:" + m.Key, (have + qty).ToString(CultureInfo.InvariantCulture));
                    LogBuy(NewBuyId(), m.Item, qty, total, "prov=" + m.Key + ";n=" + qty, false, 0L);
                    r.Paid = -total;
                    // The balance is read after the spend, inside the same transaction.
                    r.Balance = Bits;
                });
                Log("[MARKET] food " + m.Key + " x" + qty + " -> "
                    + (r.Why ?? "-" + total + " = " + r.Balance + ", " + (have + qty) + " in the satchel"));
                return r;
            }
        }

        // Offline deed purchase paid in bits; Why carries the refusal.
        public MarketResult BuyDeedOffline(string deed)
        {
            lock (Gate)
            {
                Closed("deeds");
                var r = new MarketResult();
                if (_homeRole) { r.Why = "buy it on your phone - the home vale spends no bits"; return r; }
                string id = Clean(deed, 24);
                // The starter deed can't be bought, since it is always owned; it falls through to
                // "not on the market".
                MarketItem m = id.Length > 0 && id != StarterDeed ? MarketItems.Of(DeedPiecePrefix + id) : null;
                if (m == null || m.Kind != "deed" || DeedShelf.Of(id) == null) { r.Why = "that vale is not on the market"; return r; }
                // Ownership is checked through OfflineDeeds, which also runs the one-time keep
                // first, so a kept vale is never sold back.
                if (OfflineDeeds().Contains(id)) { r.Why = "that vale is already yours"; return r; }
                // A negative price is treated as free rather than as a credit.
                int price = Math.Max(0, m.Price);
                _db.RunInTransaction(() =>
                {
                    if (!SpendBits(price, "deed " + id)) { r.Why = "not enough bits"; return; }
                    SetPref(OwnedDeedPref + id, "1");
                    LogBuy(NewBuyId(), m.Item, 1, price, "deed=" + id, false, 0L);
                    r.Paid = -price;
                    r.Balance = Bits;
                });
                Log("[MARKET] deed " + id + " -> " + (r.Why ?? "-" + price + " = " + r.Balance + ", the vale is yours"));
                return r;
            }
        }

        #region operator picture (v43)

        public string OperatorPicture
        {
            get
            {
                lock (Gate)
                {
                    string seed = Pref(PicturePref, "");
                    // A stored value that fails IsHex64 reads as no picture.
                    return IsHex64(seed) ? seed : "";
                }
            }
        }

        public void SetOperatorPicture(string seed)
        {
            lock (Gate)
            {
                string s = (seed ?? "").Trim().ToLowerInvariant();
                // Bad input clears the picture instead of being refused.
                if (!IsHex64(s)) s = "";
                // Writing the same value again is skipped, so repeated sets cost no write.
                if (Pref(PicturePref, "") == s) return;
                SetPref(PicturePref, s);
            }
        }

        #endregion
    }
}
