using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Cards.Art;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.UI;

namespace Buddies.Cards
{
    /// <summary>
    /// Every fact a card shows, decided once from (row, rec) by the constructor. Derived rather than
    /// stored where derivable: Tier from Rarity, Days from AddedAt, Serial and the foil from the Id.
    /// </summary>
    public sealed class CardFacts
    {
        static readonly Dictionary<string, Color> _hex = new Dictionary<string, Color>();

        /// <summary>Rarity ink, indexed by Tier.</summary>
        public static readonly Color[] RARC = {
            Hex("#8a93a3"), Hex("#21ab74"), Hex("#3f6dff"), Hex("#8b5cf6"),
            Hex("#dd9e1c"), Hex("#e23b3b"), Hex("#d83bd8"), Hex("#a23ce6")
        };

        // Stat ink.
        public static readonly Color ATK = Hex("#ff4444"), INT = Hex("#4488ff"), SPD = Hex("#44cc44");

        /// <summary>Body stat bar fills.</summary>
        public static readonly Color HP  = Hex("#4488ff");
        public static readonly Color DEF = Hex("#ffaa00");
        public static readonly Color SPR = Hex("#aa44ff");

        /// <summary>hp, atk, def, spd, int, spr ink, in that order.</summary>
        public static readonly Color[] STAT_INK = {
            Hex("#ff8a6a"), Hex("#ff5d6c"), Hex("#53e6ff"), Hex("#ffd23f"), Hex("#c06cff"), Hex("#46e08a")
        };

        public readonly EntityRow Row;
        public readonly Entity E;
        public readonly CardArt.Result Art;
        public readonly BattleRecRow Rec;

        /// <summary>The rarity index from ArchiveTheme.RarityIndex; indexes RARC for the ink.</summary>
        public readonly int Tier;

        /// <summary>The rarity border and corner-bracket ink.</summary>
        public readonly Color Rc;

        /// <summary>Primary, secondary, accent hexes decoded to Unity colours once.</summary>
        public readonly Color P, S, A;

        /// <summary>Days since AddedAt, floored at 0.</summary>
        public readonly long Days;

        /// <summary>0x + the first eight Id characters as two groups of four.</summary>
        public readonly string Serial;

        /// <summary>The Id character at 60 as a hex digit, mod 8.</summary>
        public readonly int FoilKind;

        /// <summary>[0,1): the three hex digits after the kind digit as hue.</summary>
        public readonly float FoilHue;

        /// <summary>Without a saved body: the entity is generated from the Id.</summary>
        public CardFacts(EntityRow row, BattleRecRow rec)
            : this(row, rec, null, -1, null) { }

        /// <summary>
        /// war is the saved body, or null to generate it from the Id; gen and stage are kept as the
        /// holder passed them.
        /// </summary>
        public CardFacts(EntityRow row, BattleRecRow rec, Entity war, int gen, string stage)
        {
            Row = row;
            Rec = rec;

            // Decided before E is filled in, so it records whether the caller gave a body, not
            // whether E ended up non-null.
            Species = war != null;
            E = war ?? Entity.GenerateComplexEntity(row.Id);
            Gen = gen;
            StageWord = stage ?? "";
            Art = CardArt.Art(E, row.Id);

            Tier = ArchiveTheme.RarityIndex(row.Rarity);
            // The clamp keeps an out-of-range index from RarityIndex inside the eight RARC
            // entries, so the ink is always one of them.
            Rc = RARC[Mathf.Clamp(Tier, 0, 7)];
            P = Hex(Art.P); S = Hex(Art.S); A = Hex(Art.A);

            // 86400000 ms is one day; a negative difference, from an AddedAt ahead of the clock,
            // reads as day 0.
            Days = Math.Max(0L, (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - row.AddedAt) / 86400000L);

            // Needs an Id of at least eight characters; a shorter one throws. An Id starting
            // "ab12cd34" gives "0xAB12-CD34".
            Serial = "0x" + row.Id.Substring(0, 4).ToUpperInvariant() + "-" + row.Id.Substring(4, 4).ToUpperInvariant();

            // Needs an Id of at least 64 characters, and characters 60 to 63 must be hex digits or
            // the conversion throws. A digit of "b" (11) gives kind 3.
            FoilKind = System.Convert.ToInt32(row.Id.Substring(60, 1), 16) % 8;
            // Three hex digits span 0..4095, so dividing by 4096 keeps the hue below 1; "800"
            // gives 0.5.
            FoilHue = System.Convert.ToInt32(row.Id.Substring(61, 3), 16) / 4096f;

            // A card with a saved body, or a generated one with no origin text, gets the
            // stat-and-biome line; otherwise the generated origin text is shown as it is.
            Flavour = Species || string.IsNullOrEmpty(E.OriginFragment)
                ? SpeciesFlavour(Art.Dom != null ? Art.Dom.Key : null, E.Biome)
                : E.OriginFragment;
        }

        /// <summary>The flavour line from the dominant stat key and the biome.</summary>
        public static string SpeciesFlavour(string domKey, string biome)
        {
            string kind;
            // A null or unknown key, such as when the art has no dominant stat, falls to
            // "curious".
            switch (domKey)
            {
                case "hp":  kind = "hardy"; break;
                case "atk": kind = "fierce"; break;
                case "def": kind = "sturdy"; break;
                case "spd": kind = "speedy"; break;
                case "int": kind = "clever"; break;
                case "spr": kind = "spirited"; break;
                default: kind = "curious"; break;
            }

            string place = PlaceName(biome);
            // When the biome is missing, the sentence drops the "from the" clause and does not end
            // in a dangling "the".
            return place.Length > 0 ? "A " + kind + " little buddy from the " + place + "." : "A " + kind + " little buddy.";
        }

        /// <summary>A biome id ("ember-crucible") as words ("ember crucible"). Empty when there is none.</summary>
        public static string PlaceName(string biome)
        {
            // Every hyphen becomes a space, so "ember-crucible" reads "ember crucible".
            return string.IsNullOrEmpty(biome) ? "" : biome.Replace('-', ' ').Trim();
        }

        /// <summary>A core life stage as one plain caption word; empty when the stage is unknown.</summary>
        public static string PlainStage(string coreStage)
        {
            switch (coreStage)
            {
                case "baby":
                    return "BABY";
                case "child":
                    return "CHILD";
                case "adolescent":
                    return "TEEN";
                case "youth":
                    return "YOUNG";
                case "adult":
                    return "ADULT";
                case "old":
                    return "OLD";
                case "senile":
                    return "ELDER";
                case "deceased":
                    return "AT REST";
                default:
                    return "";
            }
        }

        /// <summary>Family ink; unknown families fall back to the default.</summary>
        public static Color FamColor(string famName)
        {
            switch (famName)
            {
                case "ABYSSAL": return Hex("#5aa9ff");
                case "CRYSTAL": return Hex("#c9a2ff");
                case "VOLCANIC": return Hex("#ff8a4a");
                case "DIGITAL": return Hex("#4ff0c0");
                default: return Hex("#9fbbe6");
            }
        }

        public static Color Hex(string h)
        {
            // A null key cannot go into the dictionary, so it returns gray before the lookup.
            if (h == null) return Color.gray;
            Color c;
            if (_hex.TryGetValue(h, out c)) return c;
            // A string that fails to parse is cached as gray too, so it is parsed only once.
            if (!ColorUtility.TryParseHtmlString(h, out c)) c = Color.gray;
            // Once the cache holds more than 1024 entries it is emptied entirely, which bounds
            // memory when many distinct strings arrive.
            if (_hex.Count > 1024) _hex.Clear();
            _hex[h] = c;
            return c;
        }

        /// <summary>Element ink; unknown elements fall back to the default.</summary>
        public static Color ElementColor(string el)
        {
            // Matching is case-insensitive, and null is treated like an unknown element.
            switch ((el ?? "").ToLowerInvariant())
            {
                case "thermal": return Hex("#ff7a3a");
                case "volt":    return Hex("#ffe04a");
                case "cryo":    return Hex("#7fe3ff");
                case "corrosive": return Hex("#8ef05a");
                case "void":    return Hex("#b06cff");
                case "plasma":  return Hex("#ff4fd8");
                case "kinetic":return Hex("#e6edf9");
                default:        return Hex("#9fbbe6");
            }
        }

        /// <summary>
        /// Without a battle record the card reads level 1 with no wins and no losses.
        /// </summary>
        public int Level { get { return Rec == null ? 1 : Rec.Level; } }
        public int Wins { get { return Rec == null ? 0 : Rec.Wins; } }
        public int Losses { get { return Rec == null ? 0 : Rec.Losses; } }

        /// <summary>One stat's body ink; unknown keys fall back to a default so a new stat never renders nothing.</summary>
        public static Color StatInk(string key)
        {
            switch (key)
            {
                case "hp":  return STAT_INK[0];
                case "atk": return STAT_INK[1];
                case "def": return STAT_INK[2];
                case "spd": return STAT_INK[3];
                case "int": return STAT_INK[4];
                case "spr": return STAT_INK[5];
                default:    return Hex("#e4eefc");
            }
        }

        public readonly string Flavour;

        public const string NOW_VALE = "Lives in your vale.";

        public string Now;

        /// <summary>The holder's own away total, written over the card's total (Days) once known.</summary>
        public int Away;

        /// <summary>
        /// Species: a saved body was given. Gen and StageWord as the holder passed them; StageWord is ""
        /// when there is none.
        /// </summary>
        public readonly bool Species;
        public readonly int Gen;
        public readonly string StageWord = "";

        /// <summary>-1 means unset.</summary>
        public float BondNow = -1f;
    }
}
