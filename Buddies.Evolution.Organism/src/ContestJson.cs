/*
 * Moves a creature's ContestLife record between a positional JSON object and a compact text line,
 * and ContestStat reports how a vale's shared contest totals changed since a snapshot. Write and
 * Read must agree on the order of the eight counters in "n" and the eight fields of each rival
 * entry, since both address them by index. Read clamps every number into a fixed range. It also
 * drops challenge and rival data that name no valid seed or that name the creature itself.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Buddies.Evolution.Organism
{
    public static class ContestJson
    {
        /// <summary>
        /// Emits "contest" as an object whose "n" array runs contests, wins, losses, yields,
        /// withdrew, kos, draws, defeats in a row, the order Read indexes. Exactly five uses and
        /// five watched entries are written, and each rival goes out as an eight-element array with
        /// the seed first.
        /// </summary>
        public static void Write(Json.W w, ContestLife C)
        {
            w.Key("contest").Obj().Key("status").Int(C.Status).Key("n").Arr()
                .Int(C.Contests).Int(C.Wins).Int(C.Losses).Int(C.Yields)
                .Int(C.Withdrew).Int(C.Kos).Int(C.Draws).Int(C.DefeatsInRow).EndArr()
                .Key("cool").Int(C.Cool).Key("chTo").Str(C.ChallengeTo)
                .Key("chRound").Int(C.ChallengeRound).Key("chCause").Int(C.ChallengeCause);
            w.Key("uses").Arr();
            for (var i = 0; i < 5; i++) w.Int(C.Uses.Uses[i]);
            w.EndArr().Key("watched").Arr();
            for (var i = 0; i < 5; i++) w.Int(C.Uses.Watched[i]);
            w.EndArr().Key("rivals").Arr();
            foreach (var r in C.Rivals)
                w.Arr().Str(r.Seed).Int(r.Contests).Int(r.Wins).Int(r.Losses)
                    .Int(r.Yields).Int(r.Fear).Int(r.Cause).Int(r.LastTick).EndArr();
            w.EndArr().End();
        }

        /// <summary>
        /// Accepts only a 64-character string of digits and lowercase a to f; anything else,
        /// uppercase hex included, yields null.
        /// </summary>
        private static string Seed(object o)
        {
            var s = o as string;
            if (s == null || s.Length != 64) return null;
            for (var i = 0; i < 64; i++)
            {
                var c = s[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return null;
            }
            return s;
        }

        /// <summary>
        /// Fills C in place from a parsed object, and a non-object source leaves C untouched.
        /// Fields whose arrays are missing or too short keep their current values.
        /// </summary>
        public static void Read(object src, ContestLife C, string self)
        {
            var o = Json.AsObj(src);
            if (o == null) return;
            C.Status = Json.ClampInt(o["status"], -1000000, 1_000_000);
            var n = Json.AsArr(o["n"]);
            // The counters load only when all eight are present; a shorter array leaves every
            // counter as it was.
            if (n != null && n.Count >= 8)
            {
                C.Contests = Json.ClampInt(n[0], 0, 2_000_000_000); C.Wins = Json.ClampInt(n[1], 0, 2_000_000_000);
                C.Losses = Json.ClampInt(n[2], 0, 2_000_000_000); C.Yields = Json.ClampInt(n[3], 0, 2_000_000_000);
                C.Withdrew = Json.ClampInt(n[4], 0, 2_000_000_000); C.Kos = Json.ClampInt(n[5], 0, 2_000_000_000);
                C.Draws = Json.ClampInt(n[6], 0, 2_000_000_000); C.DefeatsInRow = Json.ClampInt(n[7], 0, 2_000_000_000);
            }
            C.Cool = (long)Json.ClampNum(o["cool"], -1, 1e15, -1);
            C.ChallengeTo = Seed(o["chTo"]);
            C.ChallengeRound = (long)Json.ClampNum(o["chRound"], -1, 1e15, -1);
            C.ChallengeCause = Json.ClampInt(o["chCause"], -1, 3);
            // A challenge is kept only as a whole. With no valid target, or a target equal to
            // self, the target, round and cause reset together to null, -1 and -1.
            if (C.ChallengeTo == null || C.ChallengeTo == self) { C.ChallengeTo = null; C.ChallengeRound = -1; C.ChallengeCause = -1; }
            var u = Json.AsArr(o["uses"]);
            // Reads up to five entries; extra entries are ignored and missing ones keep their
            // previous values.
            if (u != null) for (var i = 0; i < 5 && i < u.Count; i++) C.Uses.Uses[i] = Json.ClampInt(u[i], 0, 2_000_000_000);
            var w = Json.AsArr(o["watched"]);
            if (w != null) for (var i = 0; i < 5 && i < w.Count; i++) C.Uses.Watched[i] = Json.ClampInt(w[i], 0, 2_000_000_000);
            var r = Json.AsArr(o["rivals"]);
            if (r == null) return;
            // Rival entries are appended to whatever C.Rivals already holds, and the 16-entry cap
            // counts those existing entries. Short entries, bad seeds and self-references are
            // skipped without stopping the loop.
            foreach (var e in r)
            {
                var t = Json.AsArr(e);
                if (t == null || t.Count < 8 || C.Rivals.Count >= 16) continue;
                var s = Seed(t[0]);
                if (s == null || s == self) continue;
                C.Rivals.Add(new RivalRecord
                {
                    Seed = s, Contests = Json.ClampInt(t[1], 0, 2_000_000_000), Wins = Json.ClampInt(t[2], 0, 2_000_000_000),
                    Losses = Json.ClampInt(t[3], 0, 2_000_000_000), Yields = Json.ClampInt(t[4], 0, 2_000_000_000),
                    Fear = Json.ClampInt(t[5], 0, 255), Cause = Json.ClampInt(t[6], -1, 3),
                    LastTick = (long)Json.ClampNum(t[7], 0, 1e15, 0),
                });
            }
        }

        /// <summary>
        /// Appends one compact line: status, the eight counters, cool, the target or "-", round and
        /// cause, then ";u" with five uses:watched pairs and a "/"-prefixed record per rival. A
        /// record with status 5, zero counters, cool -1 and no challenge begins
        /// "|c:5,0,0,0,0,0,0,0,0,-1,-,-1,-1;u,0:0".
        /// </summary>
        public static void Text(StringBuilder sb, ContestLife C)
        {
            sb.Append("|c:").Append(JsNum.IntStr(C.Status));
            foreach (var x in new[] { C.Contests, C.Wins, C.Losses, C.Yields, C.Withdrew, C.Kos, C.Draws, C.DefeatsInRow })
                sb.Append(',').Append(JsNum.IntStr(x));
            sb.Append(',').Append(JsNum.IntStr(C.Cool)).Append(',').Append(C.ChallengeTo ?? "-")
                .Append(',').Append(JsNum.IntStr(C.ChallengeRound)).Append(',').Append(JsNum.IntStr(C.ChallengeCause));
            sb.Append(";u");
            for (var i = 0; i < 5; i++)
                sb.Append(',').Append(JsNum.IntStr(C.Uses.Uses[i])).Append(':').Append(JsNum.IntStr(C.Uses.Watched[i]));
            foreach (var r in C.Rivals)
                sb.Append('/').Append(r.Seed).Append(':').Append(JsNum.IntStr(r.Contests)).Append(':').Append(JsNum.IntStr(r.Wins))
                    .Append(':').Append(JsNum.IntStr(r.Losses)).Append(':').Append(JsNum.IntStr(r.Yields))
                    .Append(':').Append(JsNum.IntStr(r.Fear)).Append(':').Append(JsNum.IntStr(r.Cause))
                    .Append(':').Append(JsNum.IntStr(r.LastTick));
        }
    }

    /// <summary>
    /// Snapshots a vale's contest totals at construction so that Line can report counts since then.
    /// With no vale or no totals, the snapshot stays all zero and Line reports the raw totals.
    /// </summary>
    public sealed class ContestStat
    {
        /// <summary>
        /// Index 0 has no label, and Line skips it by printing outcomes 1 to 6.
        /// </summary>
        private static readonly string[] OUT_KEYS = { "", "withdrew", "retreat", "yield", "ko", "draw", "broken" };

        private readonly long _started;
        private readonly long _battles;
        private readonly long _wounds;
        private readonly long _kos;
        private readonly long[] _cause = new long[4];
        private readonly long[] _out = new long[7];

        public ContestStat(ValeShared v)
        {
            var t = v != null ? v.ContestTotals : null;
            if (t == null) return;
            _started = t.Started;
            _battles = t.Battles;
            _wounds = t.Wounds;
            _kos = t.Kos;
            Array.Copy(t.ByCause, _cause, 4);
            Array.Copy(t.ByOutcome, _out, 7);
        }

        /// <summary>
        /// Gives the difference since the snapshot, but a value below the snapshot is reported
        /// whole rather than negative: D(15, 10) is 5, while D(3, 10) is 3.
        /// </summary>
        private static long D(long now, long then) { return now < then ? now : now - then; }

        /// <summary>
        /// Builds one space-separated key=value line holding the counter deltas and the live
        /// contest count. It adds status statistics over living residents that have a Form, and
        /// counts how many of them have a most-feared rival and how many have lost three or more in
        /// a row.
        /// </summary>
        public string Line(ValeShared v)
        {
            var t = v != null ? v.ContestTotals : null;
            // Without vale totals, the current values come from a new ContestTotals.
            if (t == null) t = new ContestTotals();
            var sb = new StringBuilder(256);
            sb.Append("contests=").Append(D(t.Started, _started));
            for (var i = 0; i < 4; i++)
                sb.Append(' ').Append(ContestCause.NAMES[i]).Append('=').Append(D(t.ByCause[i], _cause[i]));
            for (var i = 1; i < 7; i++)
                sb.Append(' ').Append(OUT_KEYS[i]).Append('=').Append(D(t.ByOutcome[i], _out[i]));
            sb.Append(" battles=").Append(D(t.Battles, _battles)).Append(" wounds=").Append(D(t.Wounds, _wounds))
                .Append(" kos=").Append(D(t.Kos, _kos));
            sb.Append(" live=").Append(v != null && v.Contests != null ? v.Contests.Count : 0);
            var xs = new List<int>();
            var afraid = 0;
            var passive = 0;
            if (v != null)
            {
                foreach (var s in v.Residents)
                {
                    if (s == null || !s.Alive || s.Form == null) continue;
                    xs.Add(s.Form.Contest.Status);
                    if (Contest.MostFeared(s) != null) afraid++;
                    if (s.Form.Contest.DefeatsInRow >= 3) passive++;
                }
            }
            // Sorting puts the minimum at the front and the maximum at the end, with the median at
            // Count / 2, the upper middle for even counts: for statuses {-4, 0, 7, 9} it reports
            // 7.
            xs.Sort();
            sb.Append(" status_n=").Append(xs.Count);
            if (xs.Count > 0)
                sb.Append(" status_min=").Append(xs[0]).Append(" status_med=").Append(xs[xs.Count / 2])
                    .Append(" status_max=").Append(xs[xs.Count - 1]);
            else sb.Append(" status_min=- status_med=- status_max=-");
            sb.Append(" afraid=").Append(afraid).Append(" passive=").Append(passive);
            return sb.ToString();
        }
    }
}
