using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Buddies.Arena.Kit
{
    /// <summary>The player-chosen moves form a compact text script that can be replayed.
    ///
    /// SCRIPT VOCABULARY:
    ///   move     : b basic h heavy t tactical u ultimate g guard c catalyst
    ///   switch   : T&lt;n&gt; / U&lt;n&gt; = the n-th mate on our / their team
    ///   deploy   : D&lt;n&gt; = the n-th mate in our roster
    ///   frames   : N = next foe; X = cash out; F = forfeit</summary>
    public sealed class BattleScript
    {
        readonly StringBuilder _sb = new StringBuilder(512);

        public void Clear() => _sb.Length = 0;
        public int Length => _sb.Length;
        public override string ToString() => _sb.ToString();

        /// <summary>English action key → script letter; throws on a non-action.</summary>
        public void Action(string action) => _sb.Append(LetterOf(action));

        /// <summary>Switch tag: T for our side (side 0), U for theirs, followed by the mate index.</summary>
        public void Tag(int side, int idx) => _sb.Append(side == 0 ? 'T' : 'U').Append(idx.ToString(CultureInfo.InvariantCulture));

        public void Deploy(int idx) => _sb.Append('D').Append(idx.ToString(CultureInfo.InvariantCulture));

        /// <summary>Boss gauntlet marker: close the current round and load the next team.</summary>
        public void NextFoe() => _sb.Append('N');
        public void CashOut() => _sb.Append('X');
        public void Forfeit() => _sb.Append('F');

        /// <summary>
        /// Must stay the inverse of ActionOf and agree with the letters Parse accepts.
        /// </summary>
        public static char LetterOf(string action) => action switch {
            "basic" => 'b', "heavy" => 'h', "tactical" => 't', "ultimate" => 'u', "guard" => 'g', "catalyst" => 'c',
            _ => throw new ArgumentException("not an engine action: " + action) };
        public static string ActionOf(char k) => k switch {
            'b' => "basic", 'h' => "heavy", 't' => "tactical", 'u' => "ultimate", 'g' => "guard", 'c' => "catalyst", _ => null };

        /// <summary>Split a script into tokens: lowercase action letters and N/X/F markers; T/U/D carry their index as a
        /// 1..2-digit run. Null on a malformed script.</summary>
        public static List<ScriptTok> Parse(string s)
        {
            var toks = new List<ScriptTok>(s != null ? s.Length : 0);
            if (string.IsNullOrEmpty(s)) return toks;
            int i = 0;
            while (i < s.Length) {
                char c = s[i++];
                // N, X and F take no index and are stored with N = -1.
                if ("bhtugcNXF".IndexOf(c) >= 0) { toks.Add(new ScriptTok { K = c, N = -1 }); continue; }
                if (c == 'T' || c == 'U' || c == 'D') {
                    int n = 0, digits = 0;
                    // At most two digits are read, so "T123" parses as T12 followed by an unknown
                    // '3' and yields null.
                    while (i < s.Length && s[i] >= '0' && s[i] <= '9' && digits < 2) { n = n * 10 + (s[i] - '0'); i++; digits++; }
                    // T, U or D without a digit makes the whole script malformed.
                    if (digits == 0) return null;
                    toks.Add(new ScriptTok { K = c, N = n }); continue;
                }
                return null; // unknown byte
            }
            return toks;
        }
    }

    public struct ScriptTok
    {
        public char K;   // b h t u g c actions | T U switch | D deploy | N next foe | X cash | F forfeit
        public int N;    // index for T/U/D, else -1
        public bool IsAction => "bhtugc".IndexOf(K) >= 0;
        public override string ToString() => N < 0 ? K.ToString() : K + N.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Consumes a script's tokens in order.</summary>
    public sealed class ScriptFeed
    {
        readonly List<ScriptTok> _t;
        int _i;
        public readonly bool Ok;
        /// <summary>
        /// A malformed script gives an empty feed with Ok false; an empty script also gives Ok
        /// false.
        /// </summary>
        public ScriptFeed(string script) { _t = BattleScript.Parse(script); Ok = _t != null && _t.Count > 0; if (_t == null) _t = new List<ScriptTok>(); }
        /// <summary>A live feed: empty now, fed one action at a time by the player's choices.</summary>
        public static ScriptFeed LiveFeed() => new ScriptFeed("") { Live = true };
        public bool Live { get; private set; }
        /// <summary>Append an action byte (b/h/t/u/g/c) to a live feed.</summary>
        public bool Append(char k) { if (!Live || "bhtugc".IndexOf(k) < 0) return false; _t.Add(new ScriptTok { K = k, N = -1 }); return true; }
        public int Pos => _i;
        public int Count => _t.Count;
        public bool Done => _i >= _t.Count;
        public bool Peek(out ScriptTok tok) { if (_i < _t.Count) { tok = _t[_i]; return true; } tok = default; return false; }
        /// <summary>
        /// Returns false at the end without advancing; Peek never advances.
        /// </summary>
        public bool Next(out ScriptTok tok) { if (_i < _t.Count) { tok = _t[_i++]; return true; } tok = default; return false; }
    }
}
