/*
 * Battle, duel, ladder and room calls on Nexus. Each builds a body from Body(), sends it through
 * Rpc under a named server function, reads the answer with J.Read, and for calls that move
 * currency copies the answer's Bits into the shared Bits. Referee settles that did not go through
 * are kept in PlayerPrefs under one key as a JSON array of {"id","script"} lines, one per battle
 * id. FlushSettles resends them, and a successful RefereeSettle removes its own line, so a settle
 * can be retried across sessions without being sent twice once it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Buddies.Data;
using Buddies.Evolution.Organism;

namespace Buddies.Net
{
    public static partial class Nexus
    {
        /// <summary>
        /// PlayerPrefs key for the settle queue, a JSON array of strings.
        /// </summary>
        const string SettlesPref = "nexus_settles";

        // ---------------------------------------------------------------- the refereed battle

        public static async Task<Engage2Answer> Engage2(string bid, string mode, int ante, IList<string> team, IList<int> allies,
            string kind, DateTime day, string doct, string stim, long ticket)
        {
            // The day is written with invariant digits in yyyy-MM-dd form, whatever the device's
            // locale.
            Json.W w = Body().Key("Battle").Str(bid ?? "").Key("Mode").Str(mode ?? "").Key("Ante").Int(ante)
                .Key("Kind").Str(kind ?? "").Key("Day").Str(day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
                .Key("Doctrine").Str(doct ?? "").Key("Stim").Str(stim ?? "").Key("Ticket").Int(ticket).Key("Team").Arr();
            // A null team or ally list is sent as an empty array.
            foreach (string s in team ?? new List<string>()) w.Str(s);
            w.EndArr().Key("Allies").Arr();
            foreach (int i in allies ?? new List<int>()) w.Int(i);
            var a = J.Read<Engage2Answer>(await Rpc("engage", w.EndArr().End().ToString()));
            // The balance is taken from every engage answer, not only from successful ones.
            Bits = a.Bits;
            return a;
        }

        public static Task<BattleStartAnswer> BattleStart(string bid)
        { return Rpc<BattleStartAnswer>("battle_start", Body().Key("Battle").Str(bid ?? "").End().ToString()); }

        /// <summary>The fight's script goes to the referee; an empty script forfeits the battle.</summary>
        public static async Task<RefereeAnswer> RefereeSettle(string bid, string script)
        {
            var a = J.Read<RefereeAnswer>(await Rpc("referee_settle", Body().Key("Battle").Str(bid ?? "").Key("Script").Str(script ?? "").End().ToString(), 60));
            // Only a successful settle updates the balance and removes any queued copy of this
            // battle, so FlushSettles will not send it again.
            if (a.Ok) { Bits = a.Bits; ForgetSettle(bid); }
            return a;
        }

        /// <summary>The per-card records the referee's answer carries.</summary>
        public static List<ServerCard> Cards(RefereeAnswer a) { return a != null ? a.Records : new List<ServerCard>(); }

        public static async Task<SettleAnswer> BattleVoid(string bid)
        {
            var a = J.Read<SettleAnswer>(await Rpc("battle_void", Body().Key("Battle").Str(bid ?? "").End().ToString()));
            Bits = a.Bits;
            return a;
        }

        public static Task<string> SpeciesSheets(IList<string> seeds)
        {
            Json.W w = Body().Key("Seeds").Arr();
            foreach (string s in seeds ?? new List<string>()) w.Str(s);
            return SheetsOf(w.EndArr().End().ToString());
        }

        static async Task<string> SheetsOf(string body)
        {
            JObj a = await Rpc("species_sheets", body);
            JObj sheets = J.Obj(a["Sheets"]);
            // An answer that lacks Sheets is raised as a server failure with status 200, even
            // though the request itself went through.
            if (sheets == null) throw new NexusException(NexusFail.Server, 200, "", "species sheets: none came");
            Json.W w = J.W(1024).Obj();
            // The sheets are rebuilt as a flat object of string values; a value that is not a
            // string becomes "".
            foreach (string k in sheets.Keys) w.Key(k).Str(sheets[k] as string ?? "");
            return w.End().ToString();
        }

        // ---------------------------------------------------------------- settles that wait

        static List<string> Queued()
        {
            var o = new List<string>();
            // Stored text that cannot be parsed gives an empty queue, and items that are not
            // strings are skipped.
            try { foreach (object x in J.Arr(J.Parse(PlayerPrefs.GetString(SettlesPref, "[]")))) if (x is string s) o.Add(s); }
            catch (Exception) { }
            return o;
        }

        static void Keep(List<string> q)
        {
            Json.W w = J.W(256).Arr();
            foreach (string s in q) w.Str(s);
            PlayerPrefs.SetString(SettlesPref, w.EndArr().ToString());
            // Save writes the preferences to disk at once, so the queue survives an exit right
            // after.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Capacity is sized from the script's length to limit buffer growth.
        /// </summary>
        static string LineOf(string id, string script)
        { return J.W(128 + (script ?? "").Length).Obj().Key("id").Str(id ?? "").Key("script").Str(script ?? "").End().ToString(); }

        /// <summary>
        /// A line that cannot be parsed has the id "", so it matches no real battle.
        /// </summary>
        static string IdOf(string line) { try { return J.Str(J.Obj(J.Parse(line)), "id"); } catch (Exception) { return ""; } }

        /// <summary>A settle the referee did not take yet: kept, and sent again at the next sync.</summary>
        public static void QueueReferee(string id, string script)
        {
            List<string> q = Queued();
            // Queueing an id that is already waiting does nothing, so the first script stored for
            // a battle is the one that gets sent.
            if (q.Any(l => IdOf(l) == id)) return;
            // NexusQueue.Add returns how many of the oldest lines it dropped to make room.
            int dropped = NexusQueue.Add(q, LineOf(id, script));
            if (dropped > 0) Debug.LogWarning("[NEXUS] the settle queue is full -- " + dropped + " oldest dropped");
            Keep(q);
        }

        public static bool SettleQueued(string id) { return Queued().Any(l => IdOf(l) == id); }

        static void ForgetSettle(string id)
        {
            List<string> q = Queued();
            if (q.RemoveAll(l => IdOf(l) == id) > 0) Keep(q);
        }

        /// <summary>Sends every waiting settle; returns how many still wait.</summary>
        public static async Task<int> FlushSettles()
        {
            List<string> q = Queued();
            // With nothing waiting, or when not signed in, nothing is sent and the whole count is
            // returned.
            if (q.Count == 0 || !SignedIn) return q.Count;
            var settled = new HashSet<string>();
            foreach (string line in q)
            {
                // A line that cannot be parsed can never be sent, so it is marked settled and
                // discarded.
                JObj o; try { o = J.Obj(J.Parse(line)); } catch (Exception) { settled.Add(line); continue; }
                try
                {
                    var a = J.Read<RefereeAnswer>(await Rpc("referee_settle", Body().Key("Battle").Str(J.Str(o, "id")).Key("Script").Str(J.Str(o, "script")).End().ToString(), 60));
                    // A line leaves the queue when the referee took it or when the referee says it
                    // is no longer pending; a pending answer keeps it for the next pass.
                    if (a.Ok || !a.Pending) settled.Add(line);
                    if (a.Ok) Bits = a.Bits;
                }
                catch (NexusException e)
                {
                    // A permanent failure drops the line. Any other failure ends the pass and
                    // leaves this line and the rest for the next sync.
                    if (NexusQueue.Permanent(e)) settled.Add(line);
                    else break;
                }
            }
            // The queue is read again instead of reusing q, because QueueReferee and ForgetSettle
            // may have changed the stored list while the awaits ran.
            List<string> left = NexusQueue.AfterPass(Queued(), settled);
            Keep(left);
            return left.Count;
        }

        // ---------------------------------------------------------------- duels, defense, ladder

        public static Task<DuelTicket> DuelDraw(string mode) { return Rpc<DuelTicket>("duel_draw", Body().Key("Mode").Str(mode ?? "").End().ToString()); }

        public static Task<DefenseInfo> DefenseSet(IList<string> seeds, string doct)
        {
            Json.W w = Body().Key("Doctrine").Str(doct ?? "").Key("Seeds").Arr();
            foreach (string s in seeds ?? new List<string>()) w.Str(s);
            return Rpc<DefenseInfo>("defense_set", w.EndArr().End().ToString());
        }

        /// <summary>
        /// Sends a bare empty object rather than a body from Body().
        /// </summary>
        public static Task<DefenseInfo> DefenseGet() { return Rpc<DefenseInfo>("defense_get", "{}"); }

        public static Task<LadderInfo> LadderWeek() { return Rpc<LadderInfo>("ladder_week", "{}"); }

        public static async Task<LadderClaimAnswer> LadderClaim()
        {
            var a = await Rpc<LadderClaimAnswer>("ladder_claim", "{}");
            Bits = a.Bits;
            return a;
        }

        // ---------------------------------------------------------------- rooms (spectated and live)

        public static async Task<MpAnswer> MpJoin(string kind, string mode, int ante, string lead, string doct)
        {
            var a = await Rpc<MpAnswer>("mp_join", Body().Key("Kind").Str(kind ?? "").Key("Mode").Str(mode ?? "").Key("Ante").Int(ante)
                .Key("Lead").Str(lead ?? "").Key("Doctrine").Str(doct ?? "").End().ToString());
            Bits = a.Bits;
            return a;
        }

        /// <summary>
        /// Shared by the room calls below: sends the id under the given key ("Queue" or "Room") and
        /// always copies the answer's Bits into the balance.
        /// </summary>
        static async Task<MpAnswer> Room(string fn, string key, long id)
        {
            var a = await Rpc<MpAnswer>(fn, Body().Key(key).Int(id).End().ToString());
            Bits = a.Bits;
            return a;
        }

        public static Task<MpAnswer> MpCancel(long queue) { return Room("mp_cancel", "Queue", queue); }
        public static Task<MpAnswer> MpStatus(long queue) { return Room("mp_status", "Queue", queue); }
        public static Task<MpAnswer> MpRoom(long room) { return Room("mp_room", "Room", room); }
        public static Task<MpAnswer> MpSettle(long room) { return Room("mp_settle", "Room", room); }
        public static Task<MpAnswer> LiveReady(long room) { return Room("live_ready", "Room", room); }
        public static Task<MpAnswer> LiveAbort(long room) { return Room("live_abort", "Room", room); }

        public static Task<LiveMovesAnswer> LiveMoves(long room, int seq)
        { return Rpc<LiveMovesAnswer>("live_moves", Body().Key("Room").Int(room).Key("Seq").Int(seq).End().ToString()); }

        public static Task<LiveMoveAnswer> LiveMove(long room, int seq, string tok, string sum)
        {
            return Rpc<LiveMoveAnswer>("live_move", Body().Key("Room").Int(room).Key("Seq").Int(seq).Key("Tok").Str(tok ?? "")
                .Key("Sum").Str(sum ?? "").End().ToString());
        }

        public static async Task<LiveSettleAnswer> LiveSettle(long room)
        {
            var a = await Rpc<LiveSettleAnswer>("live_settle", Body().Key("Room").Int(room).End().ToString());
            Bits = a.Bits;
            return a;
        }

        /// <summary>
        /// The answer is ignored, so a failure shows only as an exception from Rpc.
        /// </summary>
        public static Task LiveForfeit(long room) { return Rpc("live_forfeit", Body().Key("Room").Int(room).End().ToString()); }
    }
}
