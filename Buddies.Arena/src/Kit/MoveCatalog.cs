/*
 * Resolves a card's move to a MoveSpec that says which effect to play, how it travels and how
 * long. Of first looks for a fixed named entry by exact name. Otherwise it builds a generic spec:
 * the slot picks the identity, the slot and element together pick the delivery, and the delivery
 * picks the travel time. OfCatalyst builds self-cast specs for catalyst channels. Clip and Feel
 * are separate per-slot lookups used alongside the spec. The named table is built once and its
 * instances are returned directly, while every generic, catalyst and feel result is a new object.
 */
using System;
using System.Collections.Generic;
using Buddies.Evolution.Organism;

namespace Buddies.Arena.Kit
{
    /// <summary>One move as the stage plays it: which effect (Identity), how it travels and how long.</summary>
    public sealed class MoveSpec
    {
        /// <summary>
        /// For named entries Identity is derived from Name. For generic entries it is the slot's
        /// shared generic id, so many different moves end up with one identity.
        /// </summary>
        public string Name, Element, Identity;
        public Delivery Delivery;
        /// <summary>Seconds from release to impact.</summary>
        public float Travel;
    }

    /// <summary>
    /// The registry every move is played from: the named moves with bespoke effects
    /// (MoveFxLib identities), and for any other card the generic effect of its slot, coloured by
    /// its element and delivered the way its element throws.
    /// </summary>
    public static class MoveCatalog
    {
        /// <summary>The animation families, in body-plan order (012's FormGenes).</summary>
        public static readonly string[] Families = FormGenes.FORM_NAMES;

        /// <summary>The catalyst channels a fighter can hold (Battle.CatalystCategory).</summary>
        public static readonly string[] Catalysts = { "overclock", "refract", "regrow", "surge", "phase" };

        /// <summary>
        /// Lookup takes the first entry whose Name matches, so names must stay distinct. Of returns
        /// these instances by reference, which means writing to a returned spec changes it for
        /// every later caller. A travel of 0 marks melee and self moves that land with no flight
        /// time.
        /// </summary>
        static readonly MoveSpec[] _named =
        {
            N("Pulse Strike", "Plasma", Delivery.MeleeBody, 0f),
            N("Kinetic Impact", "Kinetic", Delivery.MeleeBody, 0f),
            N("Static Discharge", "Volt", Delivery.Bolt, 0.12f),
            N("Thermal Singe", "Thermal", Delivery.Projectile, 0.35f),
            N("Cryo Shard", "Cryo", Delivery.Projectile, 0.4f),
            N("Overload Slam", "Volt", Delivery.MeleeBody, 0f),
            N("Tectonic Crush", "Kinetic", Delivery.Area, 0.45f),
            N("Voltage Torrent", "Volt", Delivery.Stream, 0.6f),
            N("Magma Burst", "Thermal", Delivery.Area, 0.5f),
            N("Glacial Spike", "Cryo", Delivery.Area, 0.45f),
            N("Signal Jammer", "Volt", Delivery.Projectile, 0.4f),
            N("Armor Etch", "Corrosive", Delivery.Projectile, 0.45f),
            N("Neural Dampener", "Void", Delivery.Cast, 0.3f),
            N("System Overclock", "Plasma", Delivery.CastSelf, 0.3f),
            N("Repair Protocol", "Kinetic", Delivery.CastSelf, 0.35f),
            N("Singularity Collapse", "Void", Delivery.Cast, 0.6f),
            N("Supernova Flare", "Plasma", Delivery.Projectile, 0.7f),
            N("Absolute Zero", "Cryo", Delivery.Area, 0.6f),
            N("Gigavolt Storm", "Volt", Delivery.Bolt, 0.5f),
            N("Omega Protocol", "Neutral", Delivery.Cast, 0.55f),
            N("Standard Guard", "Neutral", Delivery.CastSelf, 0f),
        };

        /// <summary>Every named move with a bespoke effect.</summary>
        public static IEnumerable<MoveSpec> Named { get { return _named; } }

        /// <summary>
        /// Identity always comes from the name, so renaming an entry also changes the effect
        /// identity it plays, for example "Static Discharge" becomes "static_discharge".
        /// </summary>
        static MoveSpec N(string name, string element, Delivery d, float travel)
        {
            return new MoveSpec { Name = name, Element = element, Identity = IdOf(name), Delivery = d, Travel = travel };
        }

        /// <summary>"Pulse Strike" → "pulse_strike".</summary>
        static string IdOf(string name) { return name.ToLowerInvariant().Replace(' ', '_'); }

        /// <summary>
        /// The spec a card's move plays with: its named entry when it has one, else the slot's
        /// generic effect in the card's element.
        /// </summary>
        public static MoveSpec Of(string move, string slot, string element)
        {
            // This is a linear, case-sensitive exact match on Name. A null or differently cased
            // move falls through to the generic path.
            for (int i = 0; i < _named.Length; i++)
                if (_named[i].Name == move) return _named[i];
            // A null or empty element becomes "Neutral". Example: ("Rock Throw", "heavy", null)
            // resolves to Neutral heavy, which gives MeleeBody, a travel of 0 and identity
            // "generic_heavy". A null move is named "Generic Neutral", but an empty string is kept
            // as the name.
            string el = string.IsNullOrEmpty(element) ? "Neutral" : element;
            Delivery d = GenericDelivery(slot, el);
            return new MoveSpec
            {
                Name = move ?? "Generic " + el,
                Element = el,
                Identity = GenericId(slot),
                Delivery = d,
                Travel = TravelOf(d),
            };
        }

        /// <summary>A catalyst channel's effect (catalyst_&lt;channel&gt;).</summary>
        public static MoveSpec OfCatalyst(string channel)
        {
            // A null or empty channel falls back to "phase". The channel is not checked against
            // Catalysts, so any string produces "catalyst_" plus that string, and "surge" gets the
            // name "Catalyst SURGE".
            string c = string.IsNullOrEmpty(channel) ? "phase" : channel;
            return new MoveSpec
            {
                Name = "Catalyst " + c.ToUpperInvariant(),
                Element = "Neutral",
                Identity = "catalyst_" + c,
                Delivery = Delivery.CastSelf,
                Travel = 0f,
            };
        }

        /// <summary>
        /// Guard, catalyst and every unlisted or null slot all share "generic_self".
        /// </summary>
        static string GenericId(string slot)
        {
            switch (slot)
            {
                case "basic": return "generic_basic";
                case "heavy": return "generic_heavy";
                case "tactical": return "generic_tactical";
                case "ultimate": return "generic_ultimate";
                default: return "generic_self";
            }
        }

        /// <summary>
        /// Worked cases: ultimate Volt gives Area, ultimate Plasma gives Cast, heavy Corrosive
        /// gives Projectile, basic Volt gives Bolt and tactical Thermal gives Projectile.
        /// </summary>
        static Delivery GenericDelivery(string slot, string element)
        {
            switch (slot)
            {
                case "guard": case "catalyst": return Delivery.CastSelf;
                case "ultimate": return element == "Void" || element == "Plasma" ? Delivery.Cast : Delivery.Area;
                case "heavy":
                    switch (element)
                    {
                        case "Kinetic": case "Thermal": case "Cryo": return Delivery.Area;
                        case "Volt": case "Plasma": return Delivery.Stream;
                        case "Void": return Delivery.Cast;
                        case "Neutral": return Delivery.MeleeBody;
                        default: return Delivery.Projectile;
                    }
                // Basic, tactical and any unknown slot land here and use the lighter element
                // mapping.
                default:
                    switch (element)
                    {
                        case "Kinetic": case "Neutral": return Delivery.MeleeBody;
                        case "Volt": return Delivery.Bolt;
                        case "Void": return Delivery.Cast;
                        default: return Delivery.Projectile;
                    }
            }
        }

        /// <summary>
        /// Generic travel depends only on the delivery, so it can differ from a named move with the
        /// same delivery. For example, the named Voltage Torrent stream uses 0.6, while a generic
        /// stream uses 0.45. MeleeBody, CastSelf, Contact and any other delivery get 0.
        /// </summary>
        static float TravelOf(Delivery d)
        {
            switch (d)
            {
                case Delivery.Projectile: return 0.35f;
                case Delivery.Bolt: return 0.12f;
                case Delivery.Stream: return 0.45f;
                case Delivery.Area: return 0.4f;
                case Delivery.Cast: return 0.3f;
                default: return 0f;
            }
        }

        /// <summary>The body clip (ChoreoLib) a slot plays for a delivery.</summary>
        public static string Clip(string slot, Delivery d)
        {
            // These three slots choose their clip without looking at the delivery.
            switch (slot)
            {
                case "guard": return ChoreoLib.Guard;
                case "catalyst": return ChoreoLib.Catalyst;
                case "ultimate": return ChoreoLib.Ultimate;
            }
            // Heavy only changes the clip for melee deliveries, and basic and tactical always
            // share clips.
            bool heavy = slot == "heavy";
            switch (d)
            {
                case Delivery.Contact: return heavy ? ChoreoLib.HeavyMelee : ChoreoLib.StrikeMelee;
                case Delivery.MeleeBody: return heavy ? ChoreoLib.HeavyMelee : ChoreoLib.StrikeBody;
                case Delivery.Projectile: case Delivery.Bolt: return ChoreoLib.StrikeRanged;
                case Delivery.Stream: return ChoreoLib.Stream;
                case Delivery.Area: return ChoreoLib.HeavyArea;
                // Cast, CastSelf and any other delivery use the cast clip.
                default: return ChoreoLib.Cast;
            }
        }

        /// <summary>A slot's shipped reaction feel: hit-stop and hold in seconds, camera trauma 0..1, knockback.</summary>
        public static SlotFeel Feel(string slot)
        {
            // Each call returns a new SlotFeel. Basic and unknown slots take the default. Guard
            // and catalyst have zero hit-stop and knockback, so they never jolt the target.
            switch (slot)
            {
                case "heavy": return new SlotFeel { HitStop = 0.09f, Trauma = 0.45f, Knock = 0.8f, Hold = 0.45f };
                case "tactical": return new SlotFeel { HitStop = 0.05f, Trauma = 0.25f, Knock = 0.35f, Hold = 0.4f };
                case "ultimate": return new SlotFeel { HitStop = 0.16f, Trauma = 0.8f, Knock = 1.4f, Hold = 0.8f };
                case "guard": return new SlotFeel { HitStop = 0f, Trauma = 0.1f, Knock = 0f, Hold = 0.3f };
                case "catalyst": return new SlotFeel { HitStop = 0f, Trauma = 0.15f, Knock = 0f, Hold = 0.4f };
                default: return new SlotFeel { HitStop = 0.05f, Trauma = 0.25f, Knock = 0.45f, Hold = 0.3f };
            }
        }
    }
}
