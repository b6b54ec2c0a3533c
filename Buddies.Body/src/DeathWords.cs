using System;

namespace Buddies.Body
{
    /// <summary>
    /// A death the way a person would say it. Deaths are stored as a cause and
    /// read afterwards, so nothing in here runs while one is being recorded; this
    /// turns a finished record into prose for the people that have to read it:
    /// the soul bank, the time bank, the grave, and the email a recorder gets.
    /// </summary>
    public static class DeathWords
    {
        /// <summary>
        /// A recorded cause, said so a parent would understand it. What the dead
        /// live was how it ended, so the wording is about how long, or from what.
        /// </summary>
        public static string Plain(string cause)
        {
            // A null or empty cause reads as old age.
            if (string.IsNullOrEmpty(cause))
            {
                return "old age";
            }

            string first = cause;
            string rest = null;
            // " -- " splits the cause into what failed and what caused it. Only the first
            // separator splits, and everything after it stays in the cause part.
            int cut = cause.IndexOf(" -- ", StringComparison.Ordinal);
            if (cut >= 0)
            {
                first = cause.Substring(0, cut);
                rest = cause.Substring(cut + 4);
            }

            if (first == "old age")
            {
                return "old age";
            }
            if (first == "toxic shock")
            {
                // A cause beginning with "strain " marks an illness.
                return IsStrain(rest) ? "an illness poisoned its body" : "poison overwhelmed its body";
            }
            if (first == "its wounds")
            {
                return "its wounds were too deep to heal";
            }

            string organ = Organ(first);
            if (rest == null)
            {
                return organ;
            }
            // This special case must come after the bare-organ return, because it needs the cause
            // part.
            if (first == "lung failure" && rest == "water")
            {
                return "its lungs filled with water";
            }
            if (first == "blood failure")
            {
                // The organ wording is the same here, but From is applied to the whole cause part.
                return "lost too much blood" + From(rest);
            }
            return organ + From(rest);
        }

        /// <summary>Name a broken body system for being a system rather than a thing you can touch.</summary>
        static string Organ(string organ)
        {
            switch (organ)
            {
                case "blood failure": return "lost too much blood";
                case "heart failure": return "its heart gave out";
                case "lung failure": return "its lungs gave out";
                case "brain failure": return "its brain gave out";
            }
            // An unknown "X failure" becomes "its X failed". Any other text is returned as it is.
            return organ.EndsWith(" failure", StringComparison.Ordinal)
                ? "its " + organ.Substring(0, organ.Length - " failure".Length) + " failed"
                : organ;
        }

        /// <summary>How the damage that fails the body is spoken of. Word by word, because owners never choose what a recorder sees.</summary>
        static string From(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            if (IsStrain(s))
            {
                return ", from an illness";
            }
            switch (s)
            {
                case "starvation": return ", from hunger";
                case "thirst": return ", from thirst";
                case "toxin":
                case "poison": return ", from poison";
                case "strain": return ", from strain";
                case "old age":
                case "age": return ", from old age";
                case "wounds": return ", from its wounds";
                case "harm": return ", from harm";
                case "a fall": return ", from a fall";
                case "burns": return ", from burns";
                case "cold": return " in the cold";
                case "heat": return " in the heat";
                case "water": return ", from water in its lungs";
                case "venom": return ", from venom";
                case "infection":
                case "infected wounds": return ", from an infected wound";
                case "wear": return ", worn out";
            }
            if (s.StartsWith("a fight with ", StringComparison.Ordinal))
            {
                return ", after a fight";
            }
            // The "a bite of " prefix is 10 characters. The remainder must be an 8-digit lowercase
            // hex id, so "a bite of 0a1b2c3d" becomes ", after a bite in a fight", and any other
            // remainder falls through to ", from ...".
            if (s.StartsWith("a bite of ", StringComparison.Ordinal) && LooksLikeId(s.Substring(10)))
            {
                return ", after a bite in a fight";
            }
            return ", from " + s;
        }

        static bool IsStrain(string s)
        {
            return s != null && s.StartsWith("strain ", StringComparison.Ordinal);
        }

        /// <summary>
        /// A buddy's id inside a cause that names one: eight lowercase hex digits,
        /// which is all an id ever is and exactly what cannot be told in chat.
        /// </summary>
        static bool LooksLikeId(string s)
        {
            if (s.Length != 8)
            {
                return false;
            }
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
