/*
 * Rewrites fixed phrases from older wording into the shown vocabulary, and turns core life-stage
 * keys into display labels, falling back to upper case.
 */
using UnityEngine;

namespace Buddies.UI
{
    // Maps older in-game wording and core life stages to the shown vocabulary.
    public static class Words
    {
        const string ServerOld = "no curator has a defense deck";
        const string ServerNew = "no operator has a defense deck";

        public static string Shown(string s)
        {
            // Null and any string under nine characters pass through unchanged. The shortest exact
            // case, "A CURATOR", is nine characters long.
            if (s == null || s.Length < 9) return s;
            switch (s)
            {
                case "the keeper's hand entered its world":
                case "the curator's hand entered its world":
                case "the keepers hand entered its world":
                case "the curators hand entered its world":
                    return "the operator's hand entered its world";
                case "came to the keeper for company":
                case "came to the curator for company":
                    return "came to the operator for company";
                case "A CURATOR":
                    return "AN OPERATOR";
                default:
                    // The fallback replaces the old phrase anywhere inside a longer string. It
                    // skips Replace when the string is too short or lacks the phrase, and then
                    // returns the same instance.
                    if (s.Length < ServerOld.Length || s.IndexOf(ServerOld, System.StringComparison.Ordinal) < 0) return s;
                    return s.Replace(ServerOld, ServerNew);
            }
        }

        // deceased = halted; senile = legacy. Stage matching is exact: a
        // suffix match would print "DECEASED CODE" for the deceased stage.
        public static string Stage(string coreStage)
        {
            switch (coreStage)
            {
                case "baby": return "NEW CODE";
                case "child": return "LEARNING CODE";
                case "adolescent": return "BRANCHING CODE";
                case "youth": return "BETA CODE";
                case "adult": return "STABLE CODE";
                case "old": return "OLD CODE";
                case "senile": return "LEGACY CODE";
                case "deceased": return "HALTED";
                // Null or empty stages give an empty label, and unknown stages are shown
                // upper-cased unchanged.
                case "": case null: return "";
                default: return coreStage.ToUpperInvariant();
            }
        }
    }
}
