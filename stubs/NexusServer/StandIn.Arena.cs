// STAND-IN for the Nexus's arena calls: escrowed battles, duels on fielded defenses, the weekly
// ladder, and rooms for spectated and live bouts with their move records. The real server's
// fight referee (which replays a fight's script) has no stand-in: a fought battle's settle is
// answered as pending (the client keeps it and sends it again); forfeits, voids and live
// forfeits are settled here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Buddies.Data;

namespace NexusServer
{
    public sealed partial class StandIn
    {
        /// <summary>
        /// Arena routes each call name to a handler against the caller's bit ledger and throws a
        /// 404 Refuse for any unknown name. Battles are stored under the user id, a slash and the
        /// client's battle id, so a repeated engage only reports the existing battle. The ante is
        /// spent up front and given back on a void; a settle without a script marks the battle a
        /// lost forfeit with no payout. A duel ticket from duel_draw can be used by engage only
        /// once. mp_join waits until another user queues with the same kind, mode and ante, then
        /// opens a room. Moves are accepted only in sequence and are stored as "side|token|sum". A
        /// room forfeit pays the winner twice the ante, and a room void returns each side's ante.
        /// </summary>
        public static readonly int[] LadderPays = { 500, 300, 200, 100, 50 };
        const string NoReferee = "the referee is away (this server has no fight referee)";

        JsonObject Arena(string fn, User u, JsonObject q)
        {
            ArchiveStore st = Ledger(u);
            switch (fn)
            {
                case "engage": return Engage(u, st, q);
                case "battle_start":
                    {
                        Battle b = Mine(u, q);
                        if (b.Status != "open" && b.Status != "started") throw new Refuse(400, "battle_" + b.Status, "that battle is " + b.Status);
                        if (b.Key.Length == 0) b.Key = RandomHex(32);
                        b.Status = "started";
                        return new JsonObject { ["Key"] = b.Key, ["Rules"] = 29 };
                    }
                case "referee_settle":
                    {
                        Battle b = Mine(u, q);
                        if (b.Status == "settled") return new JsonObject { ["Ok"] = true, ["Already"] = true, ["Result"] = b.Result, ["Payout"] = b.Payout, ["Bits"] = st.Bits };
                        if (b.Status == "void") return new JsonObject { ["Ok"] = false, ["Why"] = "that battle was returned", ["At"] = "the nexus", ["Bits"] = st.Bits };
                        if (Str(q, "Script").Length > 0)
                            return new JsonObject { ["Ok"] = false, ["Pending"] = true, ["Why"] = NoReferee, ["At"] = "the referee", ["Bits"] = st.Bits };
                        b.Status = "settled"; b.Result = "loss"; b.Payout = 0; u.Losses++;
                        return new JsonObject { ["Ok"] = true, ["Result"] = "loss", ["Payout"] = 0, ["Bits"] = st.Bits,
                            ["Verdict"] = new JsonObject { ["Result"] = "loss", ["Result1"] = "win", ["Detail"] = "forfeit", ["By"] = "forfeit" } };
                    }
                case "battle_void":
                    {
                        Battle b = Mine(u, q);
                        if (b.Status == "settled" || b.Status == "void") return new JsonObject { ["Already"] = true, ["Result"] = b.Result, ["Payout"] = b.Payout, ["Bits"] = st.Bits };
                        b.Status = "void"; b.Result = "void"; b.Payout = b.Ante;
                        int bal = b.Ante > 0 ? st.EarnBits(b.Ante, "arena ante back " + b.Id) : st.Bits;
                        return new JsonObject { ["Already"] = false, ["Result"] = "void", ["Payout"] = b.Ante, ["Bits"] = bal };
                    }
                case "species_sheets": return new JsonObject { ["Sheets"] = new JsonObject() };
                case "duel_draw":
                    {
                        User d = _db.Users.Values.Where(x => x.Id != u.Id && x.DefenseSeeds.Count > 0).OrderBy(x => Guid.NewGuid()).FirstOrDefault();
                        if (d == null) return new JsonObject { ["Ok"] = false, ["Why"] = "no operator has fielded a defense yet" };
                        long ticket = ++_db.NextId;
                        _db.Duels[ticket.ToString(CultureInfo.InvariantCulture)] = d.Id;
                        return new JsonObject { ["Ok"] = true, ["Mode"] = Str(q, "Mode"), ["Name"] = d.Name, ["Doctrine"] = d.DefenseDoctrine, ["Ticket"] = ticket,
                            ["Wins"] = d.DefenseWins, ["Losses"] = d.DefenseLosses, ["Team"] = Arr(d.DefenseSeeds) };
                    }
                case "defense_set":
                    {
                        var seeds = Strs(q, "Seeds").Where(s => J64(s) && LifeOf(u.Id, s) != null).Distinct().Take(8).ToList();
                        if (seeds.Count == 0) throw new Refuse(400, "no_defense", "the account holds none of those buddies - sync first");
                        u.DefenseSeeds = seeds; u.DefenseDoctrine = Str(q, "Doctrine");
                        return Defense(u, st);
                    }
                case "defense_get": return Defense(u, st);
                case "ladder_week":
                    {
                        var rows = _db.Users.Values.Where(x => x.Wins + x.Losses > 0).OrderByDescending(x => x.Wins).ThenBy(x => x.Losses).Take(20).ToList();
                        var arr = new JsonArray(); JsonObject mine = null;
                        for (int i = 0; i < rows.Count; i++)
                        {
                            var r = new JsonObject { ["Rank"] = i + 1, ["Name"] = rows[i].Name, ["Wins"] = rows[i].Wins, ["Bouts"] = rows[i].Wins + rows[i].Losses + rows[i].Draws,
                                ["Bits"] = i < LadderPays.Length ? LadderPays[i] : 0, ["Me"] = rows[i].Id == u.Id };
                            arr.Add(r);
                            if (rows[i].Id == u.Id) mine = r.DeepClone() as JsonObject;
                        }
                        var o = new JsonObject { ["Week"] = Week(DateTime.UtcNow), ["Pays"] = new JsonArray(LadderPays.Select(p => (JsonNode)p).ToArray()), ["Rows"] = arr,
                            ["ClaimAmount"] = 0, ["ClaimRank"] = 0 };
                        if (mine != null) o["Mine"] = mine;
                        return o;
                    }
                case "ladder_claim":
                    // The stand-in keeps no closed weeks: there is never a last week's rank to pay.
                    return new JsonObject { ["Paid"] = 0, ["Bits"] = st.Bits, ["Rank"] = 0, ["Week"] = Week(DateTime.UtcNow.AddDays(-7)), ["Already"] = false };
                case "mp_join": return MpJoin(u, st, q);
                case "mp_status":
                case "mp_cancel":
                    {
                        QueueEntry e = _db.Queue.FirstOrDefault(x => x.Id == Long(q, "Queue") && x.Uid == u.Id);
                        if (e == null) return new JsonObject { ["Status"] = "gone", ["Bits"] = st.Bits };
                        if (e.State == "matched") return new JsonObject { ["Status"] = "matched", ["Queue"] = e.Id, ["Room"] = View(_db.Rooms[e.Room], u), ["Bits"] = st.Bits };
                        if (fn == "mp_cancel")
                        {
                            _db.Queue.Remove(e);
                            return new JsonObject { ["Status"] = "cancelled", ["Bits"] = e.Ante > 0 ? st.EarnBits(e.Ante, "stake back") : st.Bits };
                        }
                        return new JsonObject { ["Status"] = "waiting", ["Queue"] = e.Id, ["Bits"] = st.Bits };
                    }
                case "mp_room":
                case "mp_settle":
                case "live_ready":
                case "live_abort":
                    {
                        Room r = RoomOf(u, q);
                        int side = r.Host == u.Id ? 0 : 1;
                        if (fn == "live_ready" && r.Status == "open") { if (side == 0) r.HostReady = true; else r.GuestReady = true; r.Started = r.HostReady && r.GuestReady; }
                        if (fn == "live_abort" && r.Status == "open" && !r.Started && !(side == 0 ? r.GuestReady : r.HostReady)) Void(r, "the opponent never arrived - your stake is yours");
                        return new JsonObject { ["Status"] = r.Status, ["Room"] = View(r, u), ["Bits"] = st.Bits };
                    }
                case "live_moves":
                    {
                        Room r = RoomOf(u, q);
                        int from = Int(q, "Seq");
                        var moves = new JsonArray();
                        for (int i = Math.Max(0, from); i < r.Moves.Count; i++)
                        {
                            string[] m = r.Moves[i].Split('|', 3);
                            moves.Add(new JsonObject { ["Seq"] = i + 1, ["Side"] = int.Parse(m[0]), ["Tok"] = m[1], ["Sum"] = m[2] });
                        }
                        return new JsonObject { ["Moves"] = moves, ["Room"] = View(r, u) };
                    }
                case "live_move":
                    {
                        Room r = RoomOf(u, q);
                        if (r.Status != "open" || !r.Started || r.ForfeitSide >= 0) return new JsonObject { ["Ok"] = false, ["Closed"] = true, ["Why"] = "the room is closed" };
                        int seq = Int(q, "Seq");
                        if (seq != r.Moves.Count + 1) return new JsonObject { ["Ok"] = false, ["Raced"] = true, ["Next"] = r.Moves.Count + 1 };
                        string tok = Str(q, "Tok"), sum = Str(q, "Sum");
                        if (tok.Length == 0 || tok.Length > 64 || tok.Contains('|') || sum.Length > 128) return new JsonObject { ["Ok"] = false, ["Why"] = "not a move" };
                        r.Moves.Add((r.Host == u.Id ? 0 : 1) + "|" + tok + "|" + sum);
                        return new JsonObject { ["Ok"] = true, ["Seq"] = seq };
                    }
                case "live_forfeit":
                    {
                        Room r = RoomOf(u, q);
                        if (r.Status == "open" && r.ForfeitSide < 0) Forfeit(r, r.Host == u.Id ? 0 : 1);
                        return new JsonObject { ["Ok"] = true };
                    }
                case "live_settle":
                    {
                        Room r = RoomOf(u, q);
                        int side = r.Host == u.Id ? 0 : 1;
                        if (r.Status == "void" || r.Status == "settled")
                            return new JsonObject { ["Over"] = r.Status == "settled", ["Already"] = true, ["Room"] = View(r, u), ["Bits"] = st.Bits };
                        return new JsonObject { ["Pending"] = true, ["Why"] = NoReferee, ["ToMove"] = r.Moves.Count % 2, ["Room"] = View(r, u), ["Bits"] = st.Bits };
                    }
            }
            throw new Refuse(404, "not_found", "no such call: " + fn);
        }

        static string Week(DateTime d)
        {
            return ISOWeek.GetYear(d) + "-W" + ISOWeek.GetWeekOfYear(d).ToString("00", CultureInfo.InvariantCulture);
        }

        Battle Mine(User u, JsonObject q)
        {
            Battle b;
            if (!_db.Battles.TryGetValue(u.Id + "/" + Str(q, "Battle"), out b)) throw new Refuse(400, "no_battle", "no such battle");
            return b;
        }

        JsonObject Engage(User u, ArchiveStore st, JsonObject q)
        {
            string id = Str(q, "Battle");
            if (id.Length == 0 || id.Length > 40) throw new Refuse(400, "bad_battle", "not a battle id");
            Battle b;
            if (_db.Battles.TryGetValue(u.Id + "/" + id, out b))
                return new JsonObject { ["Already"] = true, ["Status"] = b.Status, ["Bits"] = st.Bits, ["Rival"] = Arr(b.Rival) };
            var team = Strs(q, "Team").Where(J64).ToList();
            int ante = Math.Max(0, Math.Min(12000, Int(q, "Ante")));
            if (team.Count == 0) throw new Refuse(400, "no_team", "no team");
            string kind = Str(q, "Kind");
            List<string> rival;
            string doct = "";
            if (kind == "mirror") rival = new List<string>(team);
            else if (kind == "duel")
            {
                string def;
                if (!_db.Duels.TryGetValue(Long(q, "Ticket").ToString(CultureInfo.InvariantCulture), out def) || !_db.Users.ContainsKey(def)) throw new Refuse(400, "no_duel", "that duel was drawn away");
                _db.Duels.Remove(Long(q, "Ticket").ToString(CultureInfo.InvariantCulture));
                rival = _db.Users[def].DefenseSeeds.Take(team.Count).ToList();
                doct = _db.Users[def].DefenseDoctrine;
            }
            else
            {
                var pool = _db.Users.Keys.Where(x => x != u.Id).SelectMany(x => LivesOf(x)).ToList();
                rival = pool.OrderBy(x => Guid.NewGuid()).Take(team.Count).ToList();
            }
            if (rival.Count < team.Count) throw new Refuse(400, "no_rival", "no rival line can be fielded yet");
            if (ante > 0 && !st.SpendBits(ante, "arena ante " + id)) throw new Refuse(400, "insufficient", "insufficient bits for that wager");
            b = new Battle { Id = id, Uid = u.Id, Mode = Str(q, "Mode"), Kind = kind, Ante = ante, Team = team, Rival = rival };
            _db.Battles[u.Id + "/" + id] = b;
            return new JsonObject { ["Already"] = false, ["Status"] = "open", ["Bits"] = st.Bits, ["Rival"] = Arr(rival), ["RivalDoctrine"] = doct };
        }

        JsonObject Defense(User u, ArchiveStore st)
        {
            return new JsonObject { ["Doctrine"] = u.DefenseDoctrine, ["Wins"] = u.DefenseWins, ["Losses"] = u.DefenseLosses, ["Bits"] = u.DefenseBits, ["Seeds"] = Arr(u.DefenseSeeds) };
        }

        JsonObject MpJoin(User u, ArchiveStore st, JsonObject q)
        {
            string kind = Str(q, "Kind"), mode = Str(q, "Mode"), lead = Str(q, "Lead");
            int ante = Math.Max(0, Math.Min(12000, Int(q, "Ante")));
            if (!J64(lead)) throw new Refuse(400, "no_lead", "no lead buddy");
            if (_db.Queue.Any(x => x.Uid == u.Id && x.State == "waiting")) throw new Refuse(409, "queued", "you are in the queue already");
            if (ante > 0 && !st.SpendBits(ante, "room stake")) throw new Refuse(400, "insufficient", "insufficient bits for that stake");
            QueueEntry other = _db.Queue.FirstOrDefault(x => x.State == "waiting" && x.Uid != u.Id && x.Kind == kind && x.Mode == mode && x.Ante == ante);
            if (other == null)
            {
                var e = new QueueEntry { Id = ++_db.NextId, Uid = u.Id, Kind = kind, Mode = mode, Lead = lead, Doctrine = Str(q, "Doctrine"), Ante = ante };
                _db.Queue.Add(e);
                return new JsonObject { ["Status"] = "waiting", ["Queue"] = e.Id, ["Bits"] = st.Bits };
            }
            var r = new Room { Id = ++_db.NextId, Kind = kind, Mode = mode, Ante = ante, Host = other.Uid, Guest = u.Id, HostLead = other.Lead, GuestLead = lead,
                HostDoctrine = other.Doctrine, GuestDoctrine = Str(q, "Doctrine"), Battle = "R" + RandomHex(6) };
            _db.Rooms[r.Id] = r;
            other.State = "matched"; other.Room = r.Id;
            return new JsonObject { ["Status"] = "matched", ["Room"] = View(r, u), ["Bits"] = st.Bits };
        }

        Room RoomOf(User u, JsonObject q)
        {
            Room r;
            if (!_db.Rooms.TryGetValue(Long(q, "Room"), out r) || (r.Host != u.Id && r.Guest != u.Id)) throw new Refuse(404, "no_room", "no such room");
            return r;
        }

        void Void(Room r, string why)
        {
            r.Status = "void"; r.Why = why; r.Payout0 = r.Payout1 = r.Ante;
            foreach (string uid in new[] { r.Host, r.Guest })
            { User x; if (r.Ante > 0 && _db.Users.TryGetValue(uid, out x)) Ledger(x).EarnBits(r.Ante, "room " + r.Id + " void"); }
        }

        void Forfeit(Room r, int side)
        {
            r.ForfeitSide = side; r.Status = "settled"; r.Why = "side " + side + " forfeited";
            string winner = side == 0 ? r.Guest : r.Host, loser = side == 0 ? r.Host : r.Guest;
            if (side == 0) { r.Payout1 = 2 * r.Ante; r.Payout0 = 0; } else { r.Payout0 = 2 * r.Ante; r.Payout1 = 0; }
            User w, l;
            if (_db.Users.TryGetValue(winner, out w)) { w.Wins++; if (r.Ante > 0) Ledger(w).EarnBits(2 * r.Ante, "room " + r.Id + " won"); }
            if (_db.Users.TryGetValue(loser, out l)) l.Losses++;
        }

        JsonObject View(Room r, User u)
        {
            int side = r.Host == u.Id ? 0 : 1;
            User them; _db.Users.TryGetValue(side == 0 ? r.Guest : r.Host, out them);
            var o = new JsonObject
            {
                ["Room"] = r.Id, ["Kind"] = r.Kind, ["Mode"] = r.Mode, ["Status"] = r.Status, ["Role"] = side == 0 ? "host" : "guest", ["Why"] = r.Why,
                ["Battle"] = r.Battle, ["Soul"] = "", ["Script"] = r.Script, ["TheirName"] = them != null ? them.Name : "",
                ["HostLead"] = r.HostLead, ["GuestLead"] = r.GuestLead, ["HostDoctrine"] = r.HostDoctrine, ["GuestDoctrine"] = r.GuestDoctrine,
                ["Side"] = side, ["Ante"] = r.Ante, ["Payout"] = side == 0 ? r.Payout0 : r.Payout1, ["Rules"] = 29, ["ForfeitSide"] = r.ForfeitSide,
                ["HostReady"] = r.HostReady, ["GuestReady"] = r.GuestReady, ["Started"] = r.Started,
            };
            if (r.ForfeitSide >= 0)
                o["Verdict"] = new JsonObject { ["Result"] = r.ForfeitSide == 0 ? "loss" : "win", ["Result1"] = r.ForfeitSide == 0 ? "win" : "loss", ["Detail"] = "forfeit", ["By"] = "forfeit" };
            return o;
        }
    }
}
