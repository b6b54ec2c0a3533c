using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Buddies.Arena.Fighters;
using Buddies.Arena.Kit;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.UI;
using Pixels = Buddies.Evolution.Pixels;

namespace Buddies.Arena
{
    /// <summary>
    /// The arena's species cards: each fighter's prime (its own lived life, the server's sheet or
    /// its seed's founder), the sheets a fight keeps for its replay, the aftermath a fight leaves
    /// on the fighters' lives, and the screen's orientation.
    /// </summary>
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        void CompareWords(Pixels.Entity a, Pixels.Entity b)
        {
            _cmpA = a;     _cmpB = b;
            _cmpNameA = BuddyName.Upper(a);          _cmpNameB = BuddyName.Upper(b);
            _cmpSubA = (a.Rarity ?? "").ToUpperInvariant() + "  " + (a.FormFactor ?? "").ToUpperInvariant();
            _cmpSubB = (b.Rarity ?? "").ToUpperInvariant() + "  " + (b.FormFactor ?? "").ToUpperInvariant();
            _cmpResA  = "RESISTS " + Join(a.Affinities.Resistant);
            _cmpResB  = "RESISTS " + Join(b.Affinities.Resistant);
            _cmpWeakA = "WEAK TO " + Join(a.Affinities.Weak) +
                        (a.Affinities.Immune != null && a.Affinities.Immune.Length > 0 ? "   IMMUNE " + Join(a.Affinities.Immune) : "");
            _cmpWeakB = "WEAK TO " + Join(b.Affinities.Weak) +
                        (b.Affinities.Immune != null && b.Affinities.Immune.Length > 0 ? "   IMMUNE " + Join(b.Affinities.Immune) : "");
            _cmpPasA  = "PASSIVE " + Passives.Of(a).Label.ToUpperInvariant();
            _cmpPasB  = "PASSIVE " + Passives.Of(b).Label.ToUpperInvariant();
        }
        static string Join(string[] v)
        {
            return v != null && v.Length > 0 ? string.Join(", ", v).ToUpperInvariant() : "-";
        }

        // A species arena: a local store that is not the server's ledger.
        bool SpeciesArena => _store != null && !_store.ServerLedger;
        BattleRules NewRules => SpeciesArena ? BattleRules.SpeciesParity
            : BattleRules.VisionParity;

        // A seed is a 64-hex id.
        static bool Hex64(string s)
        {
            if (s == null || s.Length != 64) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Only lowercase hex passes the check. Uppercase ids are rejected.
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'))) return false;
            }
            return true;
        }

        // The lobby card's entity: the seed's species prime, else the seed's generated entity.
        Pixels.Entity LobbyEnt(string seed)
        {
            SpeciesCard card = PrimeCard(seed);
            return card != null ? card.Prime : Pixels.Entity.GenerateComplexEntity(seed);
        }

        // The species card behind a battle seed; a failure degrades to null (the seed's own entity), loud.
        SpeciesCard PrimeCard(string seed)
        {
            if (_store == null || string.IsNullOrEmpty(seed)) return null;
            try
            {
                EntityRow row;
                if (_rowById.TryGetValue(seed, out row))              // the caller's own life
                {
                    // A life with no genome is a non-evo family -> null.
                    if (!_store.SpeciesSlot || _store.GenomeHead(seed) == null) return null;
                    return SpeciesFoes.OfGenome(_store.GenomeOf(seed), seed, row.Name);
                }
                if (!SpeciesArena) return null;
                return Hex64(seed) ? SpeciesFoes.Founder(seed) : null; // a settlement seed -> the founder sheet
            }
            catch (System.Exception e)
            {
                Debug.LogError("[ARENA-SPECIES] the prime of " + Short(seed) + " failed (" + e.GetType().Name + ": " + e.Message + ") -- its seed's entity");
                return null;
            }
        }

        /// <summary>
        /// Logs show at most the first 8 chars of a seed, and "?" for null.
        /// </summary>
        static string Short(string s) { return s != null ? (s.Length <= 8 ? s : s.Substring(0, 8)) : "?"; }

        // A still's body: an own life reads through the zoo's look; a settlement seed reads its founder's look.
        BuddyLife StillLife(string sid)
        {
            if (_store == null) return null;
            if (_rowById.ContainsKey(sid)) return SpeciesLook.Of(_store, sid);
            if (!SpeciesArena) return null;
            SpeciesCard c = Hex64(sid) ? PrimeCard(sid) : null;
            return c != null ? new BuddyLife { Tree = c.Look.Traits, Detail = DetailOf(c.Look) } : null;
        }

        // The still's look key: an own life's key, else "fd" for a founder's seed.
        string StillKey(string sid)
        {
            if (_store == null) return null;
            if (_rowById.ContainsKey(sid)) return SpeciesLook.LookKey(_store, sid);
            if (!SpeciesArena) return null;
            return Hex64(sid) ? "fd" : null;                           // the founder prime
        }

        // Reads the evolved lives of this store's fighters (allies skipped) into _sp: each one's
        // lived entity and its look card. Clears the look and aftermath caches too.
        void ReadSpecies(IList<string> seeds, IList<bool> ally)
        {
            _sp.Clear();
            _looks.Clear();
            _aft.Clear();
            if (!SpeciesArena) return;
            if (!_store.SpeciesSlot) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < seeds.Count; i++)
            {
                string seed = seeds[i];
                // An ally's index counts only when it lies inside the ally list. A shorter list
                // treats the remaining fighters as non-allies.
                if (ally != null && i < ally.Count && ally[i]) continue;
                EntityRow row;
                if (_sp.ContainsKey(seed) || !_rowById.TryGetValue(seed, out row)) continue;
                try
                {
                    if (_store.GenomeHead(seed) == null) continue;     // a non-evo family: the founder path covers it
                    Sim s = _store.LoadLife(row);
                    if (!Buddies.Data.Identity.IsForm(s)) continue;    // a non-evo life: the founder path covers it
                    ContestLife cl = s.Form.Contest;
                    Pixels.Entity lived = Buddies.Data.Identity.Lived(row, s, cl.Uses, Buddies.Evolution.Organism.Contest.Status01(cl.Status));
                    BuddyLife lk = SpeciesLook.FromSim(row, s);
                    FighterLook look = lk == null ? null : new FighterLook
                    { Tree = lk.Tree, Detail = lk.Detail, Form = Buddies.Evolution.Organism.Reports.FormOf(s).Form };
                    // When there is no look, LifeF defaults to 0.35.
                    _sp[seed] = new SpOwn { Row = row, Lived = lived, Look = look, LifeF = lk != null ? lk.Detail.LifeF : 0.35f };
                }
                catch (System.Exception e)
                {
                    Debug.LogError("[ARENA-SPECIES] " + Short(seed) + " could not be read (" + e.GetType().Name + ": " + e.Message + ") -- its seed's card");
                }
            }
            if (_sp.Count > 0)
                Debug.Log("[ARENA-SPECIES] read " + _sp.Count + " species lives (their lived sheets) in " + sw.ElapsedMilliseconds + " ms");
        }

        // A fighter's card: the online prime on the server's ledger; else an own fighter's lived
        // entity; else the seed's species prime.
        Pixels.Entity CardOf(string seed, int side, bool ally)
        {
            if (OnlinePrime)
            {
                SpeciesCard fpc = FightPrime(seed);
                if (fpc == null) return null;
                Remember(fpc);
                return fpc.Prime;
            }
            if (side == 0 && !ally)
            {
                SpOwn own;
                if (_sp.TryGetValue(seed, out own))
                    return own.Lived;
                // An own life that failed to load or has no evolution returns null, so no founder
                // card is shown in its place.
                if (_rowById.ContainsKey(seed)) return null;           // a life that could not be read: no founder stands in
            }
            SpeciesCard c = PrimeCard(seed);
            if (c == null) return null;
            Remember(c);                           // the look card keys by the card's id
            return c.Prime;
        }

        // Is the store the server's ledger?
        bool OnlinePrime => _store != null && _store.ServerLedger;

        // One card's online prime: the server's sheet over the founder, else the genome's own
        // card, else the founder. Null = not resolvable.
        SpeciesCard FightPrime(string seed)
        {
            if (string.IsNullOrEmpty(seed)) return null;
            // The server's sheet is used only for a founder seed with no local genome. An own
            // genome always takes precedence over a fetched sheet.
            if (_store.GenomeHead(seed) == null && Hex64(seed)
                && _srvSheets.TryGetValue(seed, out Buddies.Evolution.Organism.JObj sj))
            {
                // The server's sheet applied onto the founder's prime.
                SpeciesCard card = SpeciesFoes.Founder(seed);
                // Having a sheet but no founder template throws instead of quietly showing the
                // unchanged founder.
                if (card == null) throw new System.InvalidOperationException("no template for the server's sheet of " + Short(seed));
                return new SpeciesCard { Id = card.Id, Prime = SpeciesSheet.Apply(card.Prime, sj), Look = card.Look };
            }
            if (_store.GenomeHead(seed) != null)
            {
                EntityRow row; _rowById.TryGetValue(seed, out row);
                var genome = _store.GenomeOf(seed);
                SpeciesCard online = genome != null ? SpeciesFoes.OfGenome(genome, seed, row != null ? row.Name : null) : null;
                if (online == null) throw new System.InvalidOperationException("the species card " + Short(seed) + " has a genome row that cannot be read for an online fight");
                return online;
            }
            return Hex64(seed) ? SpeciesFoes.Founder(seed) : null;
        }

        // The fight's species sheets in one request: every seed without a genome (at most 16).
        // The response fills the sheet cache; false = not fetched.
        async System.Threading.Tasks.Task<bool> FetchSheets(IList<string> ids)
        {
            // The caches are cleared first, so a failed fetch leaves no sheets from a previous
            // fight behind.
            _srvSheets.Clear();
            _srvText = "";
            var need = new List<string>(8);
            foreach (string sid in ids)
                if (need.Count < 16 && Hex64(sid) && !need.Contains(sid) && _store.GenomeHead(sid) == null) need.Add(sid);
            if (need.Count == 0) return true;      // nothing to fetch
            string json = null;
            for (int attempt = 0; attempt < 2 && json == null; attempt++)   // one retry after a short wait
            {
                try { json = await Buddies.Net.Nexus.SpeciesSheets(need); }
                catch (Buddies.Net.NexusException e)
                {
                    Debug.LogWarning("[ARENA-SPECIES] the server's sheets: " + e.Kind + " " + e.Message);
                    // The delay runs only after the first failure, so a second failure ends the
                    // loop without waiting.
                    if (attempt == 0) await System.Threading.Tasks.Task.Delay(800);
                }
                // A destroyed MonoBehaviour compares equal to null in Unity. Stopping here avoids
                // touching fields of a dead screen after the await.
                if (this == null) return false;                                    // the screen died under the await
            }
            if (json == null) return false;
            foreach (KeyValuePair<string, Buddies.Evolution.Organism.JObj> kv in SpeciesSheet.Read(json)) _srvSheets[kv.Key] = kv.Value;
            _srvText = json;
            Debug.Log("[ARENA-SPECIES] the server's prime sheets for " + _srvSheets.Count + " of " + need.Count + " cards (the rest: their seeds' founders)");
            return true;
        }

        // The look card a card's fight is seen through, keyed by the card's id.
        void Remember(SpeciesCard c)
        {
            if (c == null || _looks.ContainsKey(c.Id)) return;
            _looks[c.Id] = LookFrom(c.Look);
        }

        // A replayed own fighter's look card: the zoo's read of its life, else the template's card.
        void RememberLived(string seed, SpeciesCard tpl)
        {
            if (tpl == null || _looks.ContainsKey(tpl.Id)) return;
            BuddyLife bl = null;
            try { bl = SpeciesLook.Of(_store, seed); }
            catch (System.Exception e)
            { Debug.LogError("[ARENA-SPECIES] the replay's body of " + Short(seed) + " (" + e.Message + ") -- its prime body"); }
            if (bl == null || bl.Tree == null || bl.Detail == null) { Remember(tpl); return; }
            _looks[tpl.Id] = new FighterLook { Tree = bl.Tree, Detail = bl.Detail.Copy(), Form = tpl.Look != null ? tpl.Look.Form : -1 };
        }

        // The look card of a FormReport (null without traits).
        static FighterLook LookFrom(FormReport r)
        {
            return r != null && r.Traits != null
                ? new FighterLook { Tree = r.Traits, Detail = DetailOf(r), Form = r.Form }
                : null;
        }

        // The per-patch detail read off a FormReport (pattern fields, mass, lifeF and up to 16 scars).
        static BuddyDetail DetailOf(FormReport r)
        {
            var bd = new BuddyDetail
            {
                PatKind = r.PatKind, PatHue = r.PatHue, PatFeed = r.PatFeed, PatKill = r.PatKill,
                PatScale = r.PatScale, PatContrast = r.PatContrast, LifeF = r.LifeF,
                Mass = r.Mass, AdultMass = r.AdultMass
            };
            int n = System.Math.Min(r.ScarCount, 16);
            for (int i = 0; i < n; i++)
            {
                FormScar fs = r.Scars[i];
                bd.Scars[i] = new BuddyScar { Part = fs.Part, TexU = fs.U, TexV = fs.V, Size = fs.Size, Healed = fs.Healed };
            }
            bd.ScarCount = n;
            return bd;
        }

        // A fought entity's look card: its lived own look; else the round's look cache; else the
        // founder cache's card. Null -> the single still.
        FighterLook LookOfEntity(Pixels.Entity e)
        {
            if (!_planEvo || e == null || e.Evo == null || string.IsNullOrEmpty(e.SeedKey)) return null; // non-evo -> single still
            // Seed keys are normalised so they match the hex keys used in _sp and _looks.
            string k = Buddies.Evolution.Organism.Rng.NormHex(e.SeedKey);
            SpOwn own;
            if (_sp.TryGetValue(k, out own) && own.Look != null) return own.Look;
            if (_looks.TryGetValue(k, out FighterLook lk)) return lk;
            SpeciesCard c = SpeciesFoes.Cached(k);
            if (c == null) return null;
            lk = LookFrom(c.Look);
            // A null look is cached too, so a miss in the founder cache is not looked up again.
            _looks[k] = lk;
            return lk;
        }

        // Keeps the fight's sheets on its record: online, the server's own sheet text; else the
        // lived entities of the evolved own fighters. Oversize sheets are not kept (loud).
        void SaveSheets()
        {
            // This must come before the local check below, which returns early when _sp is empty.
            // An online fight has nothing in _sp, because ReadSpecies reads only species arenas.
            if (_result != null && _plan != null && _plan.Rules >= BattleRules.SpeciesParity && OnlinePrime)
            {
                // Online, the server's raw sheet text is kept as it is. Text over 65536 chars is
                // replaced by an empty string, not cut short.
                _result.Sheets = _srvText.Length <= 65536 ? _srvText : "";
                return;
            }
            if (_result == null || _plan == null || _plan.Rules < BattleRules.SpeciesParity || _sp.Count == 0) return;
            var items = new List<KeyValuePair<string, Pixels.Entity>>(4);
            foreach (Card c in _plan.Team[0])
                if (!c.Ally && c.E != null && c.E.Evo != null && _sp.ContainsKey(c.Seed))
                    items.Add(new KeyValuePair<string, Pixels.Entity>(c.Seed, c.E));
            if (items.Count == 0) return;                  // nothing evolved: no sheets
            try
            {
                _result.Sheets = SpeciesSheet.Write(items);
                // The sheets stay assigned even when they are over the limit. Only the error is
                // logged here.
                if (_result.Sheets.Length > 65536)
                    Debug.LogError("[ARENA-SPECIES] the battle's sheets are " + _result.Sheets.Length + " chars (> " + 65536 + ") -- not kept; its replay will refuse");
            }
            catch (System.Exception e)
            {
                Debug.LogError("[ARENA-SPECIES] the battle's sheets were not kept (" + e.Message + ") -- its replay will refuse");
            }
        }

        // The replay's card function, from the record's own sheets.
        CardResolver ReplayResolver(BattleRow row)
        {
            Dictionary<string, Buddies.Evolution.Organism.JObj> sheets = SpeciesSheet.Read(row != null ? row.Sheets : null);
            // A replay starts from empty caches, so looks from an earlier fight cannot leak into
            // it.
            _sp.Clear();
            _looks.Clear();
            _aft.Clear();

            if (OnlinePrime)
            {
                // A recorded sheet of a non-ally seed without a genome applies onto its founder.
                return (string seed, int side, bool ally) =>
                {
                    Buddies.Evolution.Organism.JObj bundled;
                    // A recorded sheet replaces the founder only for a 64-hex seed with no genome
                    // on this device. Any other seed falls back to the live card path.
                    if (!ally && sheets.TryGetValue(seed, out bundled) && _store.GenomeHead(seed) == null && Hex64(seed))
                    {
                        SpeciesCard srv = SpeciesFoes.Founder(seed);
                        if (srv != null) { Remember(srv); return SpeciesSheet.Apply(srv.Prime, bundled); }
                    }
                    return CardOf(seed, side, ally);
                };
            }

            return (string seed, int side, bool ally) =>
            {
                if (side == 0 && !ally)
                {
                    Buddies.Evolution.Organism.JObj my;
                    if (sheets.TryGetValue(seed, out my))      // the record's sheet over this device's genome card (or the founder)
                    {
                        var genome = _store.GenomeOf(seed);
                        SpeciesCard at = genome != null ? SpeciesFoes.OfGenome(genome, seed, null) : SpeciesFoes.Founder(seed);
                        if (at == null) throw new System.InvalidOperationException("the species card " + Short(seed) + " has no genome to replay on");
                        RememberLived(seed, at);
                        return SpeciesSheet.Apply(at.Prime, my);
                    }
                    // An own evolved fighter whose record has no sheet cannot be replayed
                    // faithfully, so it throws instead of falling back to the founder.
                    if (_store.SpeciesSlot && _store.GenomeHead(seed) != null)
                        throw new System.InvalidOperationException("the sheets of this species battle are gone (" + Short(seed) + ")");
                    // An own life without evolution has no founder standing in for it, the same as
                    // in CardOf.
                    if (_rowById.ContainsKey(seed)) return null;
                }
                return CardOf(seed, side, ally);
            };
        }

        // Tallies one turn for the acting own fighter: its acting turns, its move kinds and the hits it took.
        void AftermathTurn(BattleState prev, BattleState next, string act)
        {
            if (_plan == null) return;
            Card acting = _plan.Cur(0);
            if (acting.Ally || !_sp.ContainsKey(acting.Seed)) return;
            Aft a;
            if (!_aft.TryGetValue(acting.Seed, out a)) { a = new Aft(); _aft[acting.Seed] = a; }
            int actor = prev.CurrentActorIndex;
            // Slots come from the FormWar.SLOTS order. An unknown act gives -1, and only slots 0
            // to 4 are tallied as uses.
            int slot = System.Array.IndexOf(Buddies.Evolution.Organism.FormWar.SLOTS, act);
            if (actor == 0)
            {
                a.Turns++;
                if (slot >= 0 && slot < 5) a.Uses[slot]++;
            }
            int lost = Buddies.Evolution.Organism.FormWar.HpLost(prev, next, 0);
            // A hit records the striking slot only when actor 1 made it. Any other loss of hp is
            // stored as slot -1, which StruckPart treats as "by its hash".
            if (lost > 0) a.Hits.Add(new AftHit { Lost = lost, MaxHp = next.Participants[0].MaxHp, Slot = actor == 1 ? slot : -1, Turn = prev.Turn });
        }

        // The expected score x1000 against a status gap (opponent minus own), Elo's curve at 400 as
        // 012's Contest.End reckons it (012's Contest has no such member; this is the one the aftermath calls).
        static int Expect1000(int gap) { return (int)System.Math.Round(1000.0 / (1 + System.Math.Pow(10, gap / 400.0))); }

        // Applies the verdict's aftermath to each own fighter's living life (loaded, changed and
        // saved). Returns the first fighter's short line; null = nothing applied.
        string ApplyAftermath(string result)
        {
            // Aftermath is written only to this device's own stored lives. Training, replays, the
            // server's ledger and fighters that were not read are all skipped.
            if (!_planEvo || _plan == null || Training || _replaying || _store == null || _store.ServerLedger || _sp.Count == 0) return null;
            // While a habitat screen is live, the aftermath is skipped entirely rather than
            // writing over lives it has open.
            if (Habitat.HabitatScreen.Live != null)
            {
                // A vale holds the lives open: not applied here.
                Debug.LogError("[ARENA-SPECIES] aftermath NOT applied: a vale holds the lives open");
                return null;
            }
            string first = null;
            int done = 0;
            List<string> wounded = null;           // the members whose bodies got new scars (re-baked below)
            foreach (KeyValuePair<string, string> kv in _plan.PerCard(result))
            {
                SpOwn own;
                if (!_sp.TryGetValue(kv.Key, out own)) continue;
                Aft a; if (!_aft.TryGetValue(kv.Key, out a)) a = new Aft();
                try
                {
                    Sim s = _store.LoadLife(own.Row);
                    // Lives that have died or are not a form are skipped without being saved or
                    // counted.
                    if (!Buddies.Data.Identity.IsForm(s) || !s.Alive) continue;
                    string line = Aftermath(s, a, kv.Value);
                    _store.SaveLife(own.Row, s);
                    done++;
                    // _aftWounds is set by the Aftermath call just above, so it must be read after
                    // that call and before the next fighter's.
                    if (_aftWounds > 0)
                        (wounded ?? (wounded = new List<string>(4))).Add(kv.Key);
                    string name = BuddyName.Upper(own.Row);
                    Debug.Log("[ARENA-SPECIES] aftermath " + name + " (" + Short(kv.Key) + ") " + kv.Value + ": " + line);
                    if (first == null) first = name + ": " + _aftShort;
                }
                catch (System.Exception e)
                {
                    Debug.LogError("[ARENA-SPECIES] aftermath of " + Short(kv.Key) + " FAILED (" + e.GetType().Name + ": " + e.Message + ") -- its life is as it was");
                }
            }

            // The look cache is cleared only if some life was saved, so the next looks read the
            // new scars.
            if (done > 0) SpeciesLook.Clear();
            if (wounded != null) RebakeStills(wounded);
            return first;
        }

        // A wounded member's baked still files are removed and the stills component is rebuilt,
        // so its pictures re-bake with the new scars.
        void RebakeStills(List<string> ids)
        {
            try
            {
                string dir = Path.Combine(Application.persistentDataPath, "stills");
                int removed = 0;
                if (Directory.Exists(dir))
                    foreach (string id in ids)
                        if (Hex64(id))
                            foreach (string fp in Directory.GetFiles(dir, id + "~*.png"))
                            { try { File.Delete(fp); removed++; } catch (System.Exception) { } }
                if (_stills != null)
                {
                    // The field is cleared before Destroy so that nothing reaches the old
                    // component while it is being replaced.
                    BuddyStills old = _stills;
                    _stills = null;
                    Destroy(old);
                    _stills = gameObject.AddComponent<BuddyStills>();
                    _stills.Init(_kit, _tune);
                    _stills.LifeOf = StillLife;
                    _stills.LookKey = StillKey;
                }
                Debug.Log("[ARENA-SPECIES] " + ids.Count + " scarred buddy picture(s) re-bake (" + removed + " old still file(s) removed)");
            }
            catch (System.Exception e)
            {
                Debug.LogError("[ARENA-SPECIES] the scarred pictures were not re-baked (" + e.GetType().Name + ": " + e.Message + ")");
            }
        }

        // One fighter's aftermath: each hit wounds it (a battle deals at most a healthy start's
        // 100, and no more than leaves its injury at 100), the verdict fires its reward, the acting
        // turns exert, the status moves by the verdict and the move tally folds into its uses.
        string Aftermath(Sim s, Aft a, string result)
        {
            double virt = 100, total = 0, dealtTotal = 0, innitial = s.Injury;
            int newWounds = 0; System.Text.StringBuilder who = new System.Text.StringBuilder();
            foreach (AftHit h in a.Hits)
            {
                // Hp is scaled to a percent of full hp; for example, 30 lost of 120 max is 25.
                // MaxHp is floored at 1 so a zero max cannot divide by zero.
                double hp = h.Lost / (double)System.Math.Max(1, h.MaxHp) * 100;   // the hit's share of full hp
                // Room is the lesser of what the battle may still deal (100 minus what it has
                // dealt) and what keeps injury at or below 100. Once injury passes 100, room is
                // negative.
                double room = System.Math.Min(virt - total, 100 - s.Injury);
                // The part of the hit above room is counted as not dealt. A negative room counts
                // the whole hit, because room is floored at 0 in that sum.
                if (hp > room) { dealtTotal += hp - System.Math.Max(0, room); hp = room; }
                if (hp > 0)
                {
                    total += hp;
                    // The stimulus is twice the hp share, and injury rises by half the stimulus.
                    // So injury goes up by exactly the hp share, for example 25 hp gives +25
                    // injury, and the cap is 255.
                    double stim = hp / 0.5;
                    Buddies.Evolution.Organism.BiochemStep.FireStim(s, 2, stim, 0);
                    Buddies.Evolution.Organism.BiochemStep.FireStim(s, 3, stim * 0.7, 0);
                    double was = s.Injury;
                    s.Injury = System.Math.Min(255d, s.Injury + stim * 0.5);
                    int part = StruckPart(s, h.Slot, h.Turn);
                    // The wound's size is the injury actually added after the 255 cap, not the
                    // stimulus.
                    Buddies.Evolution.Organism.FormScars.Wound(s, s.Injury - was, part);
                    // Only the first six part names are listed. The line below appends ", ..."
                    // when there are more.
                    if (newWounds < 6) who.Append(newWounds > 0 ? ", " : "").Append(part >= 0 ? Buddies.Evolution.Organism.FormScars.PartName(part) : "by its hash");
                    newWounds++;
                }
            }
            if (dealtTotal > 0) Buddies.Evolution.Organism.MindTrace.Hit(s.Brain, "arena: a battle's wounds reached WOUND_BATTLE_MAX (" + Buddies.Evolution.Organism.JsNum.ToFixed(dealtTotal, 2) + " not dealt)");
            // The verdict's reward: WIN or LOSE (a forfeit is a loss).
            bool won = result == "won", lost = result == "lost" || result == "forfeit";
            if (won) Buddies.Evolution.Organism.BiochemStep.FireStim(s, 33, 100, 0);
            else if (lost) Buddies.Evolution.Organism.BiochemStep.FireStim(s, 34, 100, 0);
            if (a.Turns > 0) Buddies.Evolution.Organism.BiochemStep.FireStim(s, 7, 3d * a.Turns, 0);

            // The status moves against an opponent at the even status of 1000.
            ContestLife cl = s.Form.Contest; int initialStatus = cl.Status;
            int even = 1000;
            if (won)
            {
                // This is an Elo-like step with K = 32 against an even opponent at 1000.
                // Expect1000 is passed the status gap for the win and the loss cases, and the step
                // is divided by 1000. The integer division truncates toward zero.
                cl.Status = initialStatus + 32 * (1000 - Expect1000(even - initialStatus)) / 1000;
            }
            else if (lost)
            {
                cl.Status = initialStatus - 32 * (1000 - Expect1000(initialStatus - even)) / 1000;
            }
            else
            {
                // A draw uses half the weight (16) around an expectation of 500, so the status
                // rises when below even and falls when above it.
                cl.Status = initialStatus + 16 * (500 - Expect1000(even - initialStatus)) / 1000;
            }

            int bu = 0;
            for (int i = 0; i < 5; i++) { cl.Uses.Uses[i] += a.Uses[i]; bu += a.Uses[i]; }   // the move's per-kind tally
            int statusMove = cl.Status - initialStatus;
            // The short line: new scars, and whether the status rose or fell.
            _aftWounds = newWounds;
            _aftShort = (newWounds > 0 ? newWounds == 1 ? "1 NEW SCAR" : newWounds + " NEW SCARS" : "NOT A SCRATCH") +
                (statusMove > 0 ? " - PROUDER" : statusMove < 0 ? " - HUMBLED" : "");
            return newWounds + " wounds" + (newWounds > 0 ? " (" + who + (newWounds > 6 ? ", ..." : "") + ")" : "") +
                ", injury " + Buddies.Evolution.Organism.JsNum.ToFixed(innitial, 1) + " -> " + Buddies.Evolution.Organism.JsNum.ToFixed(s.Injury, 1) +
                (dealtTotal > 0 ? " (held at " + Buddies.Evolution.Organism.JsNum.ToFixed(100d, 0) + ": " + Buddies.Evolution.Organism.JsNum.ToFixed(dealtTotal, 1) + " not dealt)" : "") +
                ", " + (won ? "WIN " + 100 : lost ? "LOSE " + 100 : "no win / lose") +
                ", EXERT " + Buddies.Evolution.Organism.JsNum.ToFixed(3d * a.Turns, 0) +
                ", status " + initialStatus + " -> " + cl.Status +
                ", uses +" + bu + " (b" + a.Uses[0] + " h" + a.Uses[1] + " t" + a.Uses[2] + " u" + a.Uses[3] + " g" + a.Uses[4] + ")";
        }

        // The body part a hit struck: slot 1 and 2 strike fixed parts; slot 0 picks one of the
        // form's patch parts by a hash of the genome seed, the turn and the wound count; -1 = by its hash.
        static int StruckPart(Sim s, int slot, int turn)
        {
            if (slot == 1) return 1;
            if (slot == 2) return 0;
            if (slot != 0) return -1;
            FormPhen ph = FormPhen.Of(s);
            int count = 0;
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 2; j++)
                    if (ph.Kind[i, j] != 0) count++;
            // A form with no patches has nothing to spread over, so the hit goes to part 0. This
            // also keeps the modulus below from being zero.
            if (count == 0) return 0;
            // The pick ranges over 0 .. 2*count-1, two per patch that has a kind, so it selects
            // one of that patch's two parts. Mixing in the turn and the form's wound count gives a
            // different part to each wound from the same genome.
            int pick = (int)(Buddies.Evolution.Organism.Rng.Fmix32(Fnv(s.GenomeSeed, 2892855406u) ^ (uint)turn ^ (uint)s.Form.Wounds) % (uint)(2 * count));
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 2; j++)
                    if (ph.Kind[i, j] != 0)
                    {
                        // Patch (i, j) owns parts 10 + 2*(2i+j) and the one after it. For example,
                        // patch (1, 0) with pick 1 gives part 10 + 4 + 1 = 15.
                        if (pick < 2) return 10 + 2 * (2 * i + j) + pick;
                        pick -= 2;
                    }
            return 0;
        }

        // FNV-1a over the string's chars, from the given basis.
        static uint Fnv(string s, uint h)
        {
            if (s != null)
                for (int i = 0; i < s.Length; i++)
                {
                    h ^= s[i];
                    h *= 16777619u;
                }
            return h;
        }

        // The screen's orientation on open: the saved choice (landscape by default); the gravity sensor is enabled when present.
        void TurnOpen()
        {
            // Any saved value other than "port" means landscape.
            _wantLand = PlayerPrefs.GetString(ORIENT_PREF, "land") != "port";
            try
            {
                UnityEngine.InputSystem.GravitySensor g = UnityEngine.InputSystem.GravitySensor.current;
                if (g != null)
                {
                    UnityEngine.InputSystem.InputSystem.EnableDevice(g);
                    _gravOk = true;
                }
            }
            catch (System.Exception) { }
            Force(_wantLand);
        }

        // Flips the orientation and saves the choice.
        void Turn()
        {
            _wantLand = !_wantLand;
            PlayerPrefs.SetString(ORIENT_PREF, _wantLand ? "land" : "port");
            PlayerPrefs.Save();
            Force(_wantLand);
            try { Buddies.Scan.Sfx.Play("toggle", 1f); }
            catch (System.Exception) { }
            Buddies.Scan.Haptics.Buzz(new int[] { 10 });
        }

        void Force(bool land)
        {
            // Forcing an orientation stops following the device.
            _following = false;
            Screen.autorotateToPortrait = !land;
            // Upside-down portrait is never allowed.
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToLandscapeLeft = land;
            Screen.autorotateToLandscapeRight = land;
            Screen.orientation = land ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait;
            // The follow check restarts from 0.7.
            _followCheck = 0.7f;
            Debug.Log("[ARENA] " + (land ? "landscape" : "portrait") + " (screen " + Screen.width + "x" + Screen.height + ")");
        }
    }
}
