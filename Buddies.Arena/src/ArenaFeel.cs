using Buddies.Arena.Director;
using Buddies.Scan;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Buddies.Arena
{
    /// <summary>
    /// What the arena's moments sound and feel like: the director and the screen name a moment
    /// (a move, a hit, a knockout, a round's verdict) and the side it belongs to; this plays its
    /// cue, buzzes the curator's hand on the ones that land on their side, and holds the score
    /// under an ultimate's cut-in.
    /// </summary>
    public static class ArenaFeel
    {
        /// <summary>The element the last move was cast in (a heavy hit's flash reads it).</summary>
        public static string Element = "";

        static readonly string[] Cues =
        {
            "move_basic", "move_heavy", "move_tactic", "move_ult", "hit", "crit", "guard", "heal",
            "catalyst", "victory", "defeat", "swish", "block", "ko", "status", "swap", "reveal", "tick", "error", "coin",
        };

        static bool _held;

        /// <summary>Synthesises every arena cue before the first bout, so none stalls mid-fight.</summary>
        public static void Prewarm() { Sfx.Prewarm(Cues); }

        /// <summary>One moment; side 0 is the curator's, 1 the rival's, -1 both.</summary>
        public static void On(string what, int side)
        {
            if (string.IsNullOrEmpty(what)) return;
            float pan = side == 0 ? -0.25f : side == 1 ? 0.25f : 0f;
            string cue = CueOf(what);
            if (cue != null) Sfx.PlayAt(cue, VolumeOf(what), pan);
            if (side == 0 && Haptics.Enabled)
            {
                switch (what)
                {
                    case "crit": case "ko": Haptics.Rumble(120, 200); break;
                    case "hit": case "block": Haptics.Buzz(18); break;
                    case "match-lost": case "round-lost": Haptics.Buzz(40, 60, 40); break;
                }
            }
        }

        static string CueOf(string what)
        {
            if (what.StartsWith("move:"))
            {
                switch (what.Substring(5))
                {
                    case "basic": return "move_basic";
                    case "heavy": return "move_heavy";
                    case "tactical": return "move_tactic";
                    case "ultimate": return "move_ult";
                    default: return "move_basic";
                }
            }
            if (what.StartsWith("tick:")) return "status";
            if (what.StartsWith("release:")) return "swish";
            switch (what)
            {
                case "hit": return "hit";
                case "crit": return "crit";
                case "block": return "block";
                case "miss": return "swish";
                case "guard": return "guard";
                case "heal": case "passive": return "heal";
                case "catalyst": case "catalyst-burst": return "catalyst";
                case "refract": return "crit";
                case "status": case "skip": return "status";
                case "fail": return "error";
                case "ko": case "yield": return "ko";
                case "ult-cutin": return "move_ult";
                case "banner": case "fight": case "first": case "extra": return "reveal";
                case "tag": case "deploy": case "materialise": case "card-down": case "foe-down": return "swap";
                case "round-won": case "match-won": return "victory";
                case "round-lost": case "match-lost": return "defeat";
                case "cash-out": return "coin";
                case "choose": return "tick";
                default: return null;
            }
        }

        static float VolumeOf(string what)
        {
            switch (what)
            {
                case "crit": case "ko": case "match-won": case "match-lost": return 1f;
                case "tick": case "choose": case "materialise": return 0.5f;
                default: return 0.8f;
            }
        }

        /// <summary>Per frame: the score holds its breath while an ultimate plays, and comes back after.</summary>
        public static void Score(BattleDirector d, bool ultPlaying)
        {
            if (d == null) return;
            if (ultPlaying && !_held)
            {
                _held = true;
                Sfx.HoldScore((int)SceneManager.GetActiveScene().handle);
            }
            else if (!ultPlaying && _held)
            {
                _held = false;
                Sfx.ReleaseScore();
            }
        }
    }
}
