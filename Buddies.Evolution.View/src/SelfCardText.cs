using System.Text;
using Buddies.Evolution.Organism;

namespace Buddies.Evolution.View
{
    // The one-line self-description on a creature's card: what it is good at, whom it
    // loves, where it belongs and what it fears, joined by " -- ". The line is rebuilt
    // only when one of those parts changes.
    public sealed class SelfCardText
    {
        public const string EMPTY = "still getting to know itself";

        private Sim _for;
        /// <summary>
        /// -2 never matches a report value, since a missing part is -1, so the first call for a
        /// creature always builds the line.
        /// </summary>
        private int _good = -2, _land = -2;
        private bool _home;
        private int _afraid = -2;
        private string _loves;
        private string _text;

        // the line, EMPTY when the creature has learned nothing to say yet, or null when
        // there is no valid report
        public string Text(Sim sim, System.Func<string, string> nameOf)
        {
            if (sim == null) return null;
            SelfReport r = Reports.SelfReportOf(sim);
            if (!r.Valid) return null;
            // The loved seed is compared by reference, so a new string with the same text rebuilds
            // the line.
            if (_for == sim && _text != null
                && _good == r.GoodAtAct && _land == r.BelongsLandmark && _home == r.BelongsHome
                && _afraid == r.AfraidKind && ReferenceEquals(_loves, r.LovesSeed))
            {
                return _text;
            }

            _for = sim;
            _good = r.GoodAtAct;
            _land = r.BelongsLandmark;
            _home = r.BelongsHome;
            _afraid = r.AfraidKind;
            // The name function isn't part of the key; a changed name for the same seed shows only
            // after another part changes.
            _loves = r.LovesSeed;

            StringBuilder sb = new StringBuilder(96);
            int n = 0;
            if (r.GoodAtAct >= 0) { sb.Append(SelfWords.Skill(r.GoodAtAct)); n++; }
            // n++ > 0 puts the separator before every part except the first one written.
            if (r.LovesSeed != null) { if (n++ > 0) sb.Append(" -- "); sb.Append("loves ").Append(nameOf != null ? nameOf(r.LovesSeed) : r.LovesSeed); }
            if (r.BelongsLandmark >= 0 || r.BelongsHome) { if (n++ > 0) sb.Append(" -- "); sb.Append("belongs ").Append(SelfWords.Place(r.BelongsLandmark, r.BelongsHome)); }
            if (r.AfraidKind >= 0) { if (n++ > 0) sb.Append(" -- "); sb.Append("afraid of ").Append(SelfWords.Plural(r.AfraidKind)); }

            // The name comes from nameOf unfiltered, so the whole line is cleaned to ASCII here.
            _text = n > 0 ? ToAscii(sb.ToString()) : EMPTY;
            return _text;
        }

        // any character outside printable ASCII becomes '?', so the card's font can draw it
        private static string ToAscii(string s)
        {
            for (int i = 0; i < s.Length; i++) if (s[i] > 126 || s[i] < 32)
            {
                StringBuilder sb = new StringBuilder(s.Length);
                for (int j = 0; j < s.Length; j++) sb.Append(s[j] <= 126 && s[j] >= 32 ? s[j] : '?');
                return sb.ToString();
            }

            return s;
        }

        // how many of the four parts the report has something to say about
        public static int Parts(SelfReport r)
        {
            return (r.GoodAtAct >= 0 ? 1 : 0) + (r.LovesSeed != null ? 1 : 0)
                + (r.BelongsLandmark >= 0 || r.BelongsHome ? 1 : 0) + (r.AfraidKind >= 0 ? 1 : 0);
        }
    }
}
