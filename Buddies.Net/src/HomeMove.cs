using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;

namespace Buddies.Net
{
    /// <summary>
    /// One archive, two bodies: the phone carries a buddy to the home vale, or carries one back.
    /// A move travels inside one capsule file, and a receipt comes back. The sender settles the
    /// move when the receipt says it was taken, and aborts it when the receipt says it was
    /// refused. Parcels of achievement pieces travel the same way with their own receipts.
    /// Both sides also exchange a custody manifest on every pass; moves and parcels the other
    /// side has not taken are reopened after a while so they are sent again.
    /// </summary>
    public sealed class HomeLink
    {
        public readonly ArchiveStore Store;
        public readonly bool IsHome;
        public readonly IMailbox Local;
        public const long ResendAfterMs = 600000L;
        public string Curator = "";
        public Action<string> Log = s => { };

        public HomeLink(ArchiveStore store, bool isHome, IMailbox local)
        {
            Store = store; IsHome = isHome; Local = local;
        }

        string In => IsHome ? "to-home" : "to-phone";
        string Out => IsHome ? "to-phone" : "to-home";
        string Role => IsHome ? "home" : "phone";
        string OtherRole => IsHome ? "phone" : "home";

        public bool Paired => HomeKit.PairedNow(Store);

        static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s ?? ""); }
        static string Text(byte[] b) { return b == null ? null : Encoding.UTF8.GetString(b); }

        /// <summary>
        /// Seal one life into a move and write it to the other side. Returns null when it is
        /// away, or the reason it was not.
        /// </summary>
        public string SealMove(string seed, bool toHome)
        {
            if (!Paired) return "NOT PAIRED YET - PAIR THE PHONE AND THE HOME VALE FIRST";
            if (IsHome == toHome)
                return IsHome ? "THE HOME VALE ONLY SENDS BUDDIES TO THE PHONE" : "THE PHONE ONLY SENDS BUDDIES TO THE HOME VALE";
            var key = HomeKit.KeyOf(Store);
            string checkWhy;
            // The move id is fresh for every seal, so a resend of the same life is never confused
            // with an earlier move that the other side may already have taken.
            var parts = Store.HomeMovePartsOf(seed, toHome, HomeKit.NewId(), Store.HomePairId, out checkWhy, true, false);
            if (parts == null) return Upper(checkWhy);
            var wire = HomeKit.MakeMove(parts, Curator, Now(), key);
            if (wire == null)
                return "THE MOVE COULD NOT BE SEALED (ITS LIFE OR ITS LINEAGE IS TOO LARGE TO CARRY)";
            // Read it back before anyone acts on it: what arrives has to be what was sealed.
            var back = HomeKit.ReadMove(wire, key);
            if (!back.Ok)
                return "THE SEALED MOVE DID NOT READ BACK (" + Upper(back.Why) + ") - NOTHING CHANGED";
            string ljson, lwhy;
            if (LifeBlob.Accept(new CloudLife { Seed = back.Seed, Gz = back.Read.Gz, Sha = back.Read.Sha },
                               Store.GenomeOf, out var backGz, out ljson, out lwhy) == null)
                return "THE SEALED LIFE DID NOT READ BACK (" + Upper(lwhy) + ") - NOTHING CHANGED";
            // Genome count, move count and move id must all survive the round trip; a mismatch
            // here stops before the store is touched.
            if (back.Genomes.Count != parts.Genomes.Count || back.Moves != parts.Moves ||
                back.MoveId != parts.MoveId)
                return "THE SEALED MOVE DID NOT READ BACK WHOLE - NOTHING CHANGED";
            // The life leaves the archive before the file is written, so a failed write below
            // leaves the move waiting and the next pass stages it again.
            var gone = Store.CommitMoveOut(parts, wire, server: false);
            if (gone != null) return Upper(gone);
            // Only once the life is away does the file travel.
            if (Local.Write(Out, HomeKit.MoveName(parts.MoveId), Utf8(wire)))
                Store.MarkMoveSent(parts.MoveId);
            // Substring(0, 12) assumes every seed is at least twelve characters long, or it throws
            // after the move is already committed.
            Log("[HOME] sealed " + parts.Seed.Substring(0, 12) + " -> " +
                (toHome ? "the home vale" : "the phone") + " (" + wire.Length + " chars)");
            return null;
        }

        static string Upper(string s) { return (s ?? "").ToUpperInvariant(); }

        /// <summary>
        /// Seal a parcel of achievement pieces into one file and write it to the other side.
        /// Returns null when it is away, or the reason it was not.
        /// </summary>
        public string SealParcel(IList<ParcelLine> lines, bool toHome)
        {
            if (!Paired) return "NOT PAIRED YET - PAIR THE PHONE AND THE HOME VALE FIRST";
            // An online archive keeps its counts on the server, so its pieces do not travel here.
            if (Store.ServerLedger) return "AN ONLINE ARCHIVE SENDS ITS ITEMS THROUGH THE ACCOUNT";
            if (IsHome == toHome)
                return IsHome ? "THE HOME VALE ONLY SENDS ITEMS TO THE PHONE" : "THE PHONE ONLY SENDS ITEMS TO THE HOME VALE";
            var key = HomeKit.KeyOf(Store);
            var parcelId = HomeKit.NewId();
            var wire = HomeKit.MakeParcel(parcelId, Store.HomePairId, toHome, lines, Curator, Now(), key);
            if (wire == null) return "THOSE ITEMS CANNOT TRAVEL";
            var back = HomeKit.ReadParcel(wire, key);
            // The parcel id and the line count have to match what was sealed before the store
            // seals anything.
            if (!back.Ok || back.ParcelId != parcelId || back.Lines.Count != lines.Count)
                return "THE PARCEL DID NOT READ BACK (" + Upper(back.Why) + ") - NOTHING CHANGED";
            var gone = Store.SealParcel(parcelId, back.Lines, toHome, wire, server: false);
            if (gone != null) return gone.ToUpperInvariant();
            if (Local.Write(Out, HomeKit.ParcelName(parcelId), Utf8(wire)))
                Store.MarkParcelSent(parcelId);
            return null;
        }

        /// <summary>
        /// One sweep on this side: it stages what has not gone, takes what arrived, reads the
        /// answers, and writes back the manifest and either the postcard or the looks.
        /// </summary>
        public HomeReport Process(Func<string, int> health = null)
        {
            var rep = new HomeReport();
            if (!Paired) return rep;
            var key = HomeKit.KeyOf(Store);
            var pair = Store.HomePairId;

            // STAGE what has not gone yet, so a lost pass heals itself.
            var outFiles = new List<string>(Local.List(Out));
            foreach (var m in Store.MovesWaiting())
            {
                var nm = HomeKit.MoveName(m.MoveId);
                if (!outFiles.Contains(nm) && !string.IsNullOrEmpty(m.Text) &&
                    Local.Write(Out, nm, Utf8(m.Text))) { rep.Staged++; Store.MarkMoveSent(m.MoveId); }
            }
            foreach (var q in Store.ParcelsWaiting(server: false))
            {
                var nm = HomeKit.ParcelName(q.Id);
                if (!outFiles.Contains(nm) && !string.IsNullOrEmpty(q.Text) &&
                    Local.Write(Out, nm, Utf8(q.Text))) { rep.Staged++; Store.MarkParcelSent(q.Id); }
            }

            HomeManifest theirManifest = null;
            // Each inbound file is deleted once handled, except a move or parcel whose receipt
            // could not be written, which stays to be tried on the next pass.
            foreach (var f in Local.List(In))
            {
                if (HomeKit.IdOf(f, "move-", ".homemove").Length > 0) TakeIn(f, key, pair, rep);
                else if (HomeKit.IdOf(f, "receipt-", ".homereceipt").Length > 0) Receipt(f, key, rep);
                else if (f == HomeKit.ManifestName(OtherRole))
                {
                    var m = HomeKit.ReadManifest(Text(Local.Read(In, f)), key);
                    // A manifest with an empty pair is accepted as well as one of this pairing;
                    // any other manifest counts as bad and is dropped.
                    if (m.Ok && (m.Pair == pair || m.Pair.Length == 0)) theirManifest = m;
                    else rep.Bad++;
                    Local.Delete(In, f);
                }
                else if (HomeKit.IdOf(f, "parcel-", ".homeparcel").Length > 0) TakeInParcel(f, key, pair, rep);
                else if (HomeKit.IdOf(f, "preceipt-", ".homepreceipt").Length > 0) ParcelReceipt(f, key, rep);
                else if (IsHome && f == HomeKit.LooksName())
                {
                    var lk = HomeKit.ReadLooks(Text(Local.Read(In, f)), key);
                    // Only this pairing's looks are applied.
                    if (lk.Ok && lk.Pair == pair)
                        Store.ApplyLooks(lk.Owned, lk.Worn, copyOwned: !Store.ServerLedger);
                    else rep.Bad++;
                    Local.Delete(In, f);
                }
                // The PHONE keeps the vale's last postcard, so it can still say what the vale held.
                else if (!IsHome && f == HomeKit.PostcardName())
                {
                    var card = Text(Local.Read(In, f));
                    var parsed = HomeKit.ReadPostcard(card, key);
                    if (parsed.Ok && card.Length < 400000)
                        Store.SetPref(PostcardPref, card);
                    else rep.Bad++;
                    Local.Delete(In, f);
                }
            }
            // Settling and reopening wait for the other side's manifest; without one, nothing sent
            // is ever reopened on this pass.
            if (theirManifest != null)
            {
                rep.Merged += Store.MergeCustody(theirManifest.Lines);
                var now = Now();
                foreach (var m in Store.MovesSent())
                {
                    if (theirManifest.Taken.Contains(m.MoveId))
                    {
                        // Settled with this row's own seed and moves, not by the id alone.
                        if (Store.SettleMoveOut(m.MoveId, m.Seed, m.Moves)) rep.Settled++;
                    }
                    else if (now - m.SentAt > ResendAfterMs) { Store.ReopenMove(m.MoveId); rep.Reopened++; }
                }
                foreach (var q in Store.ParcelsSent(server: false))
                {
                    if (theirManifest.Taken.Contains(q.Id)) { if (Store.SettleParcel(q.Id)) rep.Settled++; }
                    else if (now - q.SentAt > ResendAfterMs) { Store.ReopenParcel(q.Id); rep.Reopened++; }
                }
            }

            // Answer what arrived: the newest moves and parcels taken in are named in the manifest.
            var acks = new List<string>();
            // Only the newest 60 moves and 40 parcels are named, so an id older than that can no
            // longer be settled through the manifest and waits on its receipt.
            foreach (var m in Store.MovesTakenIn(60)) acks.Add(m.MoveId);
            foreach (var q in Store.ParcelsTakenIn(40)) acks.Add(q.Id);
            // The manifest is rewritten on every pass, even when nothing arrived, so the other
            // side always has a current list of what was taken.
            Local.Write(Out, HomeKit.ManifestName(Role), Utf8(HomeKit.MakeManifest(
                Role, pair, Now(), Store.CustodyManifest(), acks, key)));
            if (IsHome)
                Local.Write(Out, HomeKit.PostcardName(), Utf8(BuildPostcardText(key, pair, health)));
            else
                Local.Write(Out, HomeKit.LooksName(), Utf8(HomeKit.MakeLooks(
                    pair, Now(), Store.OwnedPieces(), Store.LooksWorn(), key)));
            if (rep.Any) Log("[HOME] pass: " + rep.Line());
            return rep;
        }

        void TakeIn(string name, string key, string pair, HomeReport rep)
        {
            var file = HomeKit.ReadMove(Text(Local.Read(In, name)), key);
            if (!file.Ok) { rep.Bad++; Log("[HOME] a move file was refused: " + file.Why); Local.Delete(In, name); return; }
            // One pairing, one rule: another pairing's capsule is never acted on here.
            if (file.Pair != pair) { rep.Bad++; Log("[HOME] a move of another pairing was refused"); Local.Delete(In, name); return; }
            string why = null;
            HomeMoveResult result = null;
            // A move headed the wrong way is refused without importing its genomes or checking its
            // life.
            if (IsHome != file.ToHome) why = "it came the wrong way";
            else
            {
                if (file.Genomes.Count > 0)
                {
                    var g = new ArchiveStore.BackupGenome[file.Genomes.Count];
                    for (int i = 0; i < g.Length; i++)
                        g[i] = new ArchiveStore.BackupGenome
                        {
                            id = file.Genomes[i].Id, block = file.Genomes[i].Block,
                            hash = file.Genomes[i].Hash, gen = file.Genomes[i].Gen
                        };
                    // Genomes are imported before the life check, because LifeBlob.Accept resolves
                    // lineage through Store.GenomeOf.
                    Store.ImportGenomes(g);
                }
                string fileWhy;
                var sim = LifeBlob.Accept(new CloudLife { Seed = file.Seed, Gz = file.Read.Gz, Sha = file.Read.Sha },
                                          Store.GenomeOf, out var gz, out var json, out fileWhy);
                if (sim == null) why = "its life did not pass the check (" + fileWhy + ")";
                else
                {
                    result = Store.TakeInMove(new HomeMoveIn
                    {
                        Seed = file.Seed, MoveId = file.MoveId, Pair = file.Pair, Name = file.Name,
                        Nick = file.Nick, From = file.From, Moves = file.Moves, HomeOnly = file.HomeOnly,
                        Weight = file.Weight, Wins = file.Read.Wins, Losses = file.Read.Losses,
                        Draws = file.Read.Draws, Battles = file.Read.Battles, Gz = gz, Sha = file.Read.Sha,
                        JsonBytes = Encoding.UTF8.GetByteCount(json), Life = sim
                    });
                    if (result.Why != null) why = result.Why;
                }
            }
            // "already" reports a repeat of a move taken earlier; the sender settles it just as it
            // would "taken".
            var result2 = why != null ? "refused" : (result != null && result.Already ? "already" : "taken");
            var receipt = HomeKit.MakeReceipt(file.MoveId, file.Pair, file.Seed, file.Moves, result2,
                                              why ?? "", Now(), key);
            if (!Local.Write(Out, HomeKit.ReceiptName(file.MoveId), Utf8(receipt)))
                { Log("[HOME] the receipt could not be written: " + Local.Error); return; }
            // Only after the reply is written is the capsule spent - a lost reply retries clean.
            Local.Delete(In, name);
            // Refused moves are still answered and deleted, so the sender can abort rather than
            // wait for a resend.
            if (why != null) { rep.Refused++; Log("[HOME] move " + file.MoveId + " refused: " + why); return; }
            rep.Taken++;
        }

        void Receipt(string name, string key, HomeReport rep)
        {
            var file = HomeKit.ReadReceipt(Text(Local.Read(In, name)), key);
            if (!file.Ok) { rep.Bad++; Local.Delete(In, name); return; }
            // A refusal aborts the move; anything else settles it.
            if (file.Result == "refused") { if (Store.AbortMoveOut(file.MoveId, file.Reason)) rep.Aborted++; }
            else if (Store.SettleMoveOut(file.MoveId, file.Seed, file.Moves)) rep.Settled++;
            Local.Delete(In, name);
        }

        void TakeInParcel(string name, string key, string pair, HomeReport rep)
        {
            var file = HomeKit.ReadParcel(Text(Local.Read(In, name)), key);
            if (!file.Ok) { rep.Bad++; Log("[HOME] a parcel was refused: " + file.Why); Local.Delete(In, name); return; }
            if (file.Pair != pair) { rep.Bad++; Log("[HOME] a parcel of another pairing was refused"); Local.Delete(In, name); return; }
            bool already;
            // Unlike moves, the parcel's direction is left to the store to check.
            var why = Store.TakeInParcel(file.ParcelId, file.Lines, file.ToHome, false, out already);
            var receipt = HomeKit.MakeParcelReceipt(file.ParcelId, file.Pair,
                why != null ? "refused" : already ? "already" : "taken", why ?? "", Now(), key);
            if (!Local.Write(Out, HomeKit.ParcelReceiptName(file.ParcelId), Utf8(receipt)))
                { Log("[HOME] the parcel receipt could not be written: " + Local.Error); return; }
            Local.Delete(In, name);
            if (why != null) { rep.Refused++; Log("[HOME] parcel " + file.ParcelId + " refused: " + why); return; }
            rep.Taken++;
        }

        void ParcelReceipt(string name, string key, HomeReport rep)
        {
            var file = HomeKit.ReadParcelReceipt(Text(Local.Read(In, name)), key);
            if (!file.Ok) { rep.Bad++; Local.Delete(In, name); return; }
            // A refused parcel is returned to the sender's archive, which is counted as an abort.
            if (file.Result == "refused") { if (Store.ReturnParcel(file.ParcelId, file.Reason)) rep.Aborted++; }
            else if (Store.SettleParcel(file.ParcelId)) rep.Settled++;
            Local.Delete(In, name);
        }

        /// <summary>
        /// CARRIAGE BETWEEN TWO BOXES. Whatever is waiting is copied across and removed only
        /// once the copy is written. A failed write stops the carry and leaves the source untouched.
        /// </summary>
        public HomeReport Carry(IMailbox remote)
        {
            var rep = new HomeReport();
            foreach (var f in Local.List(Out))
            {
                var b = Local.Read(Out, f);
                if (b == null) continue;
                // A failed push breaks out before the delete, so the file stays in the local
                // outbox, and nothing is pulled on this carry.
                if (!remote.Write(Out, f, b))
                    { rep.Error = remote.Error.Length > 0 ? remote.Error : "the other side could not be written"; break; }
                Local.Delete(Out, f);
                rep.Pushed++;
                var mid = HomeKit.IdOf(f, "move-", ".homemove");
                // Carrying a move file marks it sent too, which restarts its resend clock from
                // when it reached the other box.
                if (mid.Length > 0) Store.MarkMoveSent(mid);
            }
            if (rep.Error.Length == 0)
                foreach (var f in remote.List(In))
                {
                    var b = remote.Read(In, f);
                    if (b == null) continue;
                    if (!Local.Write(In, f, b))
                        { rep.Error = Local.Error; break; }
                    remote.Delete(In, f);
                    rep.Pulled++;
                }
            // A remote error raised during a successful listing still surfaces when no earlier
            // error was kept.
            if (rep.Error.Length == 0 && remote.Error.Length > 0) rep.Error = remote.Error;
            if (rep.Any) Log("[HOME] carry over " + remote.Label + ": " + rep.Line());
            return rep;
        }

        public string BuildPostcardText(string key, string pair, Func<string, int> health)
        {
            return PostcardFor(Store, key, pair, health);
        }

        /// <summary>
        /// THE VALE'S POSTCARD, as text: who is aboard, and the births and departures logged
        /// within the last thirty days.
        /// </summary>
        public static string PostcardFor(ArchiveStore Store, string key, string pair, Func<string, int> health)
        {
            var now = Now();
            var aboard = new List<PostcardResident>();
            foreach (var b in Store.HomeHeld())
            {
                var head = Store.VaultHead(b);
                // A body whose vault head is dead is noted as a death and reported without health.
                var alive = head == null || head.Alive;
                // Writing the postcard records each dead resident as a home death, so building it
                // changes the store.
                if (!alive) Store.NoteHomeDeath(b.Id, b.Name, "");
                aboard.Add(new PostcardResident
                {
                    Seed = b.Id, Name = b.Name, Alive = alive, Bio = head?.Bio ?? 0L,
                    Health = alive ? health?.Invoke(b.Id) ?? 100 : 0
                });
            }
            var born = new List<PostcardNote>();
            var gone = new List<PostcardNote>();
            // Thirty days in ms: 30 × 24 × 3600000 = 2592000000.
            foreach (var r in Store.HomeLogSince(now - 30L * 24L * 3600000L))
            {
                var note = new PostcardNote { Seed = r.Seed, Name = r.Name, Note = r.Note ?? "", At = r.At };
                // Any log kind but "birth" is listed as a departure.
                if (r.Kind == "birth") born.Add(note); else gone.Add(note);
            }
            Store.MarkPostcard(now);
            return HomeKit.MakePostcard(pair ?? "", now, aboard, born, gone, key);
        }

        /// <summary>The vale's last postcard, if this phone has carried one home.</summary>
        public static HomePostcard LastPostcard(ArchiveStore store)
        {
            var raw = store.Pref(PostcardPref, "");
            if (raw.Length == 0) return null;      // nothing carried yet
            var p = HomeKit.ReadPostcard(raw, HomeKit.KeyOf(store));
            return p.Ok ? p : null;
        }

        const string PostcardPref = "home:postcard";

        /// <summary>
        /// THE ACCOUNT'S LAST POSTCARD, kept whole in one pref value if it verifies.
        /// </summary>
        const string PostcardAccountPref = "home:postcard:account";

        public static void KeepPostcard(ArchiveStore store, string text)
        {
            // Texts of 400000 characters or more are never kept, matching the limit applied to the
            // vale's postcard.
            if (string.IsNullOrEmpty(text) || text.Length >= 400000) return;
            // The account postcard is read with a null key, unlike the vale's postcard, which is
            // read with the pairing key.
            var p = HomeKit.ReadPostcard(text, null);
            if (p == null || !p.Ok) return;
            store.SetPref(PostcardAccountPref, text);
        }

        public static HomePostcard LastAccountPostcard(ArchiveStore store)
        {
            var raw = store.Pref(PostcardAccountPref, "");
            if (raw.Length == 0) return null;
            var p = HomeKit.ReadPostcard(raw, null);
            return p.Ok ? p : null;
        }
    }

    /// <summary>
    /// One live PAIRING at a time, both ends. It owns the secrets only in memory until both
    /// sides have said the four glyphs are the same; only then is the pair kept.
    /// </summary>
    public sealed class HomePairing
    {
        public enum Step
        {
            Idle,       // nothing in hand
            Waiting,    // looking for its partner, or (on the home side) for a ringing phone
            Glyphs,     // the four glyphs are paired in hand - NOTHING IS KEPT YET
            Confirmed,  // I said same; waiting for the other side
            Paired,     // both said same and the pair is kept on THIS end
            Failed      // someone said no, or the answer did not carry the pairing's key
        }

        public Step State { get; private set; }
        public int[] Glyphs { get; private set; }
        public string Note { get; private set; }

        public string Session => _session;
        public string MyPublic => _pub;
        public string Host => _host;
        public string MyAnswer => !_mineAnswered ? "" : (_mineOk ? "1" : "0");
        /// <summary>
        /// The phone's MAC is offered only after it has answered same; a NO carries no MAC.
        /// </summary>
        public string MyMac => _mineAnswered && _mineOk ? HomeCrypto.SameMac(_pair, "phone") : "";

        readonly bool _home;
        readonly ArchiveStore _store;
        string _session = "";           // the session, or on the home side whatever was heard
        string _pub = "";
        string _host = "";
        byte[] _sk;
        HomePairSecrets _pair;
        bool _mineOk, _theirOk;
        bool _mineAnswered;
        public bool Revealed;
        public bool OwesNo;

        public HomePairing(ArchiveStore store, bool isHome)
        {
            _store = store; _home = isHome;
            State = Step.Idle;
            Note = "";
        }

        /// <summary>
        /// Start looking. STARTING ALWAYS CLEARS WHAT WAS THERE, including any pairing files
        /// left in the mailboxes.
        /// </summary>
        public void Begin(IMailbox local)
        {
            // Starting drops every secret and flag, so nothing from an earlier attempt can
            // complete this one.
            _session = _pub = _host = "";
            _sk = null;
            _pair = null;
            _mineOk = _theirOk = _mineAnswered = false;
            Revealed = OwesNo = false;
            Glyphs = null;
            // PairName is used for steps 1 to 4 and both roles, in both directions.
            if (local != null)
                for (int i = 1; i <= 4; i++)
                    foreach (var r in new[] { "phone", "home" })
                    {
                        local.Delete("to-home", HomeKit.PairName(i, r));
                        local.Delete("to-phone", HomeKit.PairName(i, r));
                    }
            State = Step.Waiting;

            if (_home)
            {
                Note = "WAITING FOR THE PHONE - OPEN THE HOME VALE ON THE PHONE AND TAP PAIR WITH A HOME VALE";
                return;
            }
            // Only the phone makes a key pair; its session is the commitment to its public key,
            // sent before the home's key is known.
            HomeCrypto.NewKeyPair(out _sk, out var pub);
            _pub = HomeCrypto.Hex(pub);
            _session = HomeCrypto.CommitOf(_pub);
            Note = "LOOKING FOR THE HOME VALE ON YOUR WI-FI ...";
        }

        public void Cancel(IMailbox local)
        {
            // A cancelled pairing clears what was in hand and goes back to idle.
            Begin(local);
            State = Step.Idle;
            Note = "";
        }

        public void Pump(IMailbox local) { }

        public void Say(string why)
        {
            if (State == Step.Waiting && !string.IsNullOrEmpty(why)) Note = why.ToUpperInvariant();
        }

        // PHONE ------------------------------------------------------------------
        public bool PhoneGot(string pkHome, string host, string name)
        {
            if (_home || State != Step.Waiting || _sk == null) return false;
            // The private key is dropped as soon as the shared secrets exist, so PhoneGot can
            // succeed only once per Begin.
            var pair = HomeCrypto.DerivePair(_sk, _pub, pkHome, asSide: true);
            if (pair == null) return false;
            _pair = pair; _sk = null; _host = host ?? "";
            Glyphs = pair.Glyphs;
            State = Step.Glyphs;
            var who = J.Ascii(name, 24).ToUpperInvariant();
            Note = "FOUND " + (who.Length > 0 ? who : "A HOME VALE") + " AT " + J.Ascii(_host, 40) +
                ". IF THAT IS YOUR PC AND BOTH SCREENS SHOW THE SAME FOUR GLYPHS, TAP SAME HERE " +
                "AND CLICK SAME ON THE PC";
            return true;
        }

        /// <summary>
        /// THE HOME ANSWERED. `state` is its own account of the pairing; `homeMac` is the home's
        /// key-bound statement that it said same. A refusal needs no MAC.
        /// </summary>
        public void PhoneHeard(string state, string homeMac)
        {
            if (_home || (State != Step.Glyphs && State != Step.Confirmed) || _pair == null) return;
            if (state == "refused")
            {
                Fail("THE PC SAID THE GLYPHS DID NOT MATCH - NOTHING WAS PAIRED");
                return;
            }
            // Without a MAC nothing is decided yet.
            if (!string.IsNullOrEmpty(homeMac))
            {
                // A MAC that does not match this pairing's "home" MAC fails the pairing outright
                // instead of being ignored.
                if (!HomeCrypto.SameHex(homeMac, HomeCrypto.SameMac(_pair, "home")))
                {
                    Fail("THE PC'S ANSWER DID NOT CARRY THIS PAIRING'S KEY - NOTHING WAS PAIRED");
                    return;
                }
                _theirOk = true;
            }
            if (_mineOk && _theirOk) Keep();
        }

        /// <summary>Phone: the PC stopped this pairing - nothing is paired.</summary>
        public void PhoneLost(string why)
        {
            if (_home) return;
            if (State == Step.Glyphs || State == Step.Confirmed)
                Fail((string.IsNullOrEmpty(why) ? "THE PC STOPPED THIS PAIRING" : why.ToUpperInvariant()) + " - NOTHING WAS PAIRED");
        }

        // HOME -------------------------------------------------------------------
        public void HomeGot(string c, HomePairSecrets s, string from)
        {
            if (!_home || s == null) return;
            _session = c; _pair = s;
            // Each phone heard resets both answers, so a confirmation given to an earlier phone
            // never carries over.
            _mineOk = _theirOk = _mineAnswered = false;
            Glyphs = s.Glyphs;
            State = Step.Glyphs;
            Note = "A PHONE" + (string.IsNullOrEmpty(from) ? "" : " AT " + J.Ascii(from, 40)) +
                " WANTS TO PAIR. IF BOTH SCREENS SHOW THE SAME FOUR GLYPHS, CLICK SAME HERE AND TAP SAME ON THE PHONE";
        }

        public void HomeFinish()
        {
            // The home keeps the pair only after its own same; a finish heard before that is
            // ignored.
            if (_home && State == Step.Confirmed && _mineOk && _pair != null)
            {
                _theirOk = true;
                Keep();
            }
        }

        public void HomeTheyRefused()
        {
            if (_home && (State == Step.Glyphs || State == Step.Confirmed))
                Fail("THE PHONE SAID THE GLYPHS DID NOT MATCH - NOTHING WAS PAIRED");
        }


        // BOTH
        public void Answer(bool same)
        {
            if (State != Step.Glyphs) return;
            _mineAnswered = true;
            _mineOk = same;
            if (!same)
            {
                // The phone owes the other side its NO.
                OwesNo = !_home;
                Fail("YOU SAID THE GLYPHS DID NOT MATCH - NOTHING WAS PAIRED");
                return;
            }
            State = Step.Confirmed;
            Note = _home ? "WAITING FOR THE PHONE - TAP SAME ON THE PHONE TOO"
                         : "WAITING FOR THE PC - CLICK SAME ON THE PC TOO";
            // Keep can run here or in PhoneHeard, whichever answer comes second.
            if (_theirOk) Keep(); // the other side's answer was already here
        }

        void Keep()
        {
            // The pair is kept only here, once both answers are same; a failure never writes it.
            HomeKit.KeepPair(_store, _pair);
            State = Step.Paired;
            Note = "PAIRED - " + (_home ? "THIS PHONE" : "THIS HOME VALE") + " IS YOURS";
        }

        void Fail(string why)
        {
            State = Step.Failed;
            Note = why;
            // Failing clears the glyphs, but the secrets stay until the next Begin.
            Glyphs = null;
        }
    }
}
