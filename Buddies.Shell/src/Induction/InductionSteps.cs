using System;
using System.Collections.Generic;

namespace Buddies.Shell.Induction
{
    /// <summary>
    /// One beat of the induction within one scene.
    /// </summary>
    public sealed class StepDef
    {
        /// <summary>the beat's id - "p" and the protocol's digit first, then a dot and a name.</summary>
        public readonly string Id;

        /// <summary>where the beat happens (a scene name).</summary>
        public readonly string Scene;

        /// <summary>what kind of beat it is - one of the kind constants on <see cref="InductionSteps"/>.</summary>
        public readonly string Kind;

        /// <summary>the Handle a beat points at; several are chained with '>'.</summary>
        public readonly string Target;

        /// <summary>the conditions that end the beat, separated by '|'.</summary>
        public readonly string Until;

        /// <summary>a gate on whether the beat is shown at all.</summary>
        public readonly string When;

        /// <summary>a gate to SKIP it.</summary>
        public readonly string Skip;

        /// <summary>the Handles the beat lets through beside its Target, separated by '|'.</summary>
        public readonly string Allow;

        /// <summary>the variant tags the beat may speak, separated by '|'.</summary>
        public readonly string Variants;

        /// <summary>whether the beat carries a next button.</summary>
        public readonly bool Next;

        /// <summary>
        /// Every field but Id, Scene and Kind is optional. A null string means the beat has no such
        /// target, condition, gate, allow list or variants, and the helpers on InductionSteps read
        /// null the same as an empty string.
        /// </summary>
        public StepDef(string id, string scene, string kind, string target = null, string until = null, string @when = null,
                       string skip = null, string allow = null, bool next = false, string variants = null)
        {
            Id = id;
            Scene = scene;
            Kind = kind;
            Target = target;
            Until = until;
            When = @when;
            Skip = skip;
            Allow = allow;
            Next = next;
            Variants = variants;
        }

        /// <summary>the protocol the beat belongs to, read from its id, or -1.</summary>
        public int Protocol =>
            Id.Length > 1 && Id[0] == 'p' && Id[1] >= '0' && Id[1] <= '9' ? Id[1] - '0' : -1;
    }

    /// <summary>
    /// THE RITE.
    ///
    /// One script, every surface: the protocols' beats in order, then the
    /// vocabulary beats that belong to no protocol.
    /// </summary>
    public static class InductionSteps
    {
        /// <summary>
        /// the number of protocols, P0 to P7.
        /// </summary>
        public const int PROTOCOLS = 8;

        // the scenes, spelt once.
        private const string A = "Archive";
        private const string S = "Scan";
        private const string C = "Card";
        private const string R = "Arena";
        private const string H = "Habitat";

        /// <summary>each protocol's name, by its number.</summary>
        public static readonly string[] ProtocolNames =
        {
            "THE TRANSMISSION", "THE RECOVERY", "ITS CARD", "THE FIRST FIGHT",
            "ITS HOME", "THE MARKET", "MAKE IT YOURS", "HOME",
        };

        // ---------------------------------------------------- the Holds

        /// <summary>
        /// every Handle a Hold arc is allowed to declare.
        /// </summary>
        public static readonly string[] Holdable =
        {
            "nav.scan", "nav.catalog", "nav.vale", "nav.battle", "nav.market", "nav.settings",
            "archive.daily", "archive.codex", "sys.codex", "operator.account",
            "market.preview", "card.archive", "card.battle", "card.manage",
            "arena.auto", "arena.back", "arena.lobby.mode", "arena.lobby.rival",
            "arena.lobby.wager", "arena.lobby.deck",
            "vale.back", "vale.stasis", "vale.deeds", "vale.roster", "vale.speed",
        };

        /// <summary>all of them — THE RITE, in order.</summary>
        public static readonly StepDef[] All =
        {
            // ---------------------------------------------------------- P0 THE TRANSMISSION
            new StepDef("p0.hello", A, Transmit), // p0.hello
            new StepDef("p0.signal", A, Transmit),  // p0.signal
            new StepDef("p0.fallout", A, Transmit),  // p0.fallout
            new StepDef("p0.stratum", A, Transmit),  // p0.stratum
            new StepDef("p0.soulkey", A, Transmit),  // p0.soulkey
            new StepDef("p0.alone", A, Transmit),  // p0.alone
            new StepDef("p0.operators", A, Transmit),  // p0.operators

            new StepDef("p0.bind", A, Bind, target: "c:nav.fab", variants: "bound"), // p0.bind

            new StepDef("p0.found", A, Read), // p0.found

            new StepDef("p0.synth", A, Do, target: "nav:0", until: "scene:Scan", allow: "nav.scan"), // p0.synth

            // ------------------------------------------------- P1 THE RECOVERY
            new StepDef("p1.chamber", S, Read, target: "i:scan.stage", @when: "scan.chamber"), // p1.chamber
            new StepDef("p1.finish", S, Do, target: "p:recovery.resume", until: "scan.committed", skip: "scan.nopending"), // p1.finish
            new StepDef("p1.grant", S, Do, target: "p:recovery.grant", until: "scan.grantall", skip: "scan.sensed", next: true), // p1.grant
            new StepDef("p1.cost", S, Read, target: "i:scan.bits"), // p1.cost
            new StepDef("p1.begin", S, Do, target: "p:recovery.begin", until: "scan.begin"), // p1.begin
            new StepDef("p1.ritual", S, CoachScan, until: "scan.done",
                        variants: "tuck|rock|cradle|lullaby|pulse|sunbeam|soothe|compile|lock1|lock2|other"), // p1.ritual
            new StepDef("p1.exec", S, Wait, until: "scan.felt", variants: "witness"), // p1.exec
            new StepDef("p1.felt", S, Wait, until: "scan.eyes"), // p1.felt
            new StepDef("p1.eyes", S, Wait, until: "scan.name"), // p1.eyes
            new StepDef("p1.name", S, Wait, until: "scan.commitshown"), // p1.name
            new StepDef("p1.commit", S, Do, target: "p:recovery.commit", until: "scan.committed"), // p1.commit

            // ---------------------------------------------------- P2 ITS CARD
            new StepDef("p2.card", C, Read, target: "c:card.window", @when: "card.ready"), // p2.card
            new StepDef("p2.wake", C, Do, target: "c:card.btn.wake", until: "card.btn=1"), // p2.wake
            new StepDef("p2.inspect", C, Do, target: "c:card.btn.inspect", until: "card.inspect=1"), // p2.inspect
            new StepDef("p2.turn", C, Do, target: "c:card.window", until: "card.turn", next: true), // p2.turn
            new StepDef("p2.zoom", C, Do, target: "c:card.window", until: "card.zoom", next: true), // p2.zoom
            new StepDef("p2.noticed", C, Read), // p2.noticed
            new StepDef("p2.done", C, Do, target: "p:card.done", until: "card.inspect=0"), // p2.done
            new StepDef("p2.expand", C, Do, target: "c:card.btn.expand", until: "card.expand=1", variants: "flip"), // p2.expand
            new StepDef("p2.file", C, Read, target: "i:card.panel.0", skip: "opens=expand"), // p2.file
            new StepDef("p2.rail", C, Do, target: "p:card.back-rail-top", until: "card.tab=0", skip: "opens=expand"), // p2.rail
            new StepDef("p2.war", C, Read, target: "i:card.tab.0"), // p2.war
            new StepDef("p2.origin", C, Do, target: "i:card.tab.6", until: "card.tab=6", variants: "flip"), // p2.origin
            new StepDef("p2.read", C, Read), // p2.read
            new StepDef("p2.vitals", C, Do, target: "i:card.tab.1", until: "card.tab=1", variants: "flip"), // p2.vitals
            new StepDef("p2.body", C, Read), // p2.body
            new StepDef("p2.scroll", C, Do, target: "p:card.back-rail-side", until: "card.scroll", skip: "opens=expand", next: true), // p2.scroll
            new StepDef("p2.close", C, Do, target: "c:card.btn.expand", until: "card.expand=0", variants: "flip"), // p2.close
            new StepDef("p2.battle", C, Do, target: "c:card.btn.battle", until: "scene:Arena", allow: "card.battle"), // p2.battle

            // ------------------------------------------------ P3 THE FIRST FIGHT
            new StepDef("p3.lobby", R, Read, target: "p:lobby.modes", @when: "arena.lobby"), // p3.lobby
            new StepDef("p3.lead", R, Read, target: "p:lobby.deck"), // p3.lead
            new StepDef("p3.rival", R, Read, target: "p:lobby.rival-card"), // p3.rival
            new StepDef("p3.wager", R, Read, target: "p:lobby.wager"), // p3.wager
            new StepDef("p3.engage", R, Do, target: "p:lobby.engage", until: "arena.engage"), // p3.engage
            new StepDef("p3.echo", R, Wait, until: "arena.turn"), // p3.echo
            new StepDef("p3.bout", R, CoachArena, until: "arena.result=*", variants: "basic|heavy|tactical|ultimate|guard|catalyst|weak|crit|miss|ko|full"), // p3.bout
            new StepDef("p3.result", R, Read, variants: "won|lost|draw"), // p3.result
            new StepDef("p3.exit", R, Do, target: "i:arena.result.exit", until: "scene:Archive"), // p3.exit

            // ------------------------------------------------------ P4 ITS HOME
            new StepDef("p4.go", A, Do, target: "nav:2", until: "scene:Habitat", allow: "nav.vale"), // p4.go
            new StepDef("p4.vale", H, Read, @when: "vale.ready"), // p4.vale

            new StepDef("p4.wake", H, Do, target: "i:vale.plus>i:vale.wake", until: "vale.woke",
                        skip: "vale.lived", allow: "vale.roster"), // p4.wake
            new StepDef("p4.look", H, Do, until: "vale.orbit", next: true), // p4.look
            new StepDef("p4.zoom", H, Do, until: "vale.zoom", next: true), // p4.zoom
            new StepDef("p4.follow", H, Do, target: "i:vale.buddy", until: "vale.select"), // p4.follow
            new StepDef("p4.keys", H, Read, target: "i:vale.key.speak"), // p4.keys
            new StepDef("p4.thought", H, Read, target: "p:vale.thought"), // p4.thought
            new StepDef("p4.asleep", H, Read, skip: "vale.awake"), // p4.asleep

            new StepDef("p4.pet", H, Do, target: "i:vale.buddy", until: "vale.pet.ok"), // p4.pet
            new StepDef("p4.petted", H, Read, variants: "first|plain"), // p4.petted

            new StepDef("p4.lift", H, Do, target: "i:vale.buddy", until: "vale.lift.ok", skip: "vale.asleep"), // p4.lift
            new StepDef("p4.carry", H, Do, until: "vale.setdown.ok", skip: "vale.notlifted"), // p4.carry
            new StepDef("p4.lifted", H, Read, variants: "fright|calm", skip: "vale.notlifted"), // p4.lifted

            new StepDef("p4.speak", H, Do, target: "i:vale.buddy>i:vale.key.speak>i:vale.chip.hello",
                        until: "vale.say.ok", skip: "vale.asleep"), // p4.speak

            new StepDef("p4.spoke", H, Read, skip: "vale.notspoken", variants: "first|plain"), // p4.spoke

            new StepDef("p4.feed", H, Do, target: "i:vale.buddy>i:vale.key.give>i:vale.chip.berry",
                        until: "vale.give.ok|vale.eat", skip: "vale.nofood", variants: "hungry|full"), // p4.feed
            new StepDef("p4.praise", H, Do, target: "i:vale.buddy>i:vale.key.praise",
                        until: "vale.praise.ok"), // p4.praise

            new StepDef("p4.care", H, Do, target: "i:vale.gear>i:vale.set.care", until: "vale.care=*", next: true), // p4.care
            new StepDef("p4.cared", H, Read), // p4.cared
            new StepDef("p4.home", H, Read), // p4.home
            new StepDef("p4.back", H, Do, target: "i:vale.back", until: "scene:Archive", allow: "vale.back"), // p4.back

            // ------------------------------------------------------- P5 THE MARKET
            new StepDef("p5.go", A, Do, target: "nav:4", until: "circuit.open=*|market.open=*",
                        allow: "nav.market"),                  // p5.go
            new StepDef("p5.circuit", A, Read, target: "i:circuit.tab.commend",
                        skip: "circuit.hidden"),                // p5.circuit
            new StepDef("p5.commend", A, Do, target: "i:circuit.tab.commend",
                        until: "circuit.tab=commend", skip: "circuit.hidden"), // p5.commend
            new StepDef("p5.claim", A, Do, target: "i:circuit.claim",
                        until: "circuit.claimed=*", skip: "circuit.noclaim", next: true), // p5.claim
            new StepDef("p5.market", A, Do, target: "i:circuit.market",
                        until: "market.open=*", skip: "market.visible"),        // p5.market
            new StepDef("p5.shop", A, Do, target: "i:market.tab.shop",
                        until: "market.tab=shop", skip: "market.onshop"),     // p5.shop
            new StepDef("p5.buy", A, Do, target: "i:market.buy:blueprint:lantern",
                        until: "market.bought=blueprint:lantern", skip: "market.nolantern", next: true), // p5.buy
            new StepDef("p5.stim", A, Do, target: "i:market.buy:stim:focus",
                        until: "market.bought=stim:focus", skip: "market.nostim", next: true), // p5.stim
            new StepDef("p5.packs", A, Do, target: "i:market.tab.packs",
                        until: "market.tab=packs"),                           // p5.packs
            new StepDef("p5.exchange", A, Do, target: "i:market.tab.exchange",
                        until: "market.tab=exchange"),                        // p5.exchange
            new StepDef("p5.desk", A, Read, target: "i:market.extract"),                  // p5.desk

            new StepDef("p5.wardrobe", A, Do, target: "i:market.tab.wardrobe", until: "market.tab=wardrobe"), // p5.wardrobe
            new StepDef("p5.theme", A, Do, target: "i:market.kind.theme>i:market.free",
                        until: "market.equipped=theme", next: true),       // p5.theme
            new StepDef("p5.themed", A, Read),                                          // p5.themed
            new StepDef("p5.close", A, Do, target: "i:market.close", until: "market.close"), // p5.close

            // ---------------------------------- P6 MAKE IT YOURS
            new StepDef("p6.card", A, Do, target: "p:archive.row#0", until: "scene:Card"), // p6.card

            new StepDef("p6.expand", C, Do, target: "c:card.btn.expand", until: "card.expand=1", when: "card.ready", variants: "flip"), // p6.expand
            new StepDef("p6.decorate", C, Do, target: "p:card.decorate", until: "card.decorate", skip: "opens=flip"), // p6.decorate
            new StepDef("p6.backdec", C, Do, target: "p:card.back-decorate", until: "card.decorate", skip: "opens=expand"), // p6.backdec

            new StepDef("p6.nick", C, Do, target: "p:decorate.field", until: "decorate.nick", next: true), // p6.nick
            new StepDef("p6.fav", C, Do, target: "p:decorate.fav", until: "decorate.fav", next: true), // p6.fav
            new StepDef("p6.closedec", C, Do, target: "p:decorate.close", until: "decorate.close"), // p6.closedec

            new StepDef("p6.sys", C, Do, target: "nav:5", until: "sys.open", allow: "nav.settings"), // p6.sys
            new StepDef("p6.codexkey", C, Read, target: "i:sys.codex"), // p6.codexkey
            new StepDef("p6.tabdisplay", C, Do, target: "i:sys.tab.display", until: "sys.tab=display"), // p6.tabdisplay
            new StepDef("p6.text", C, Read, target: "i:sys.row.textsize"), // p6.text
            new StepDef("p6.tabsound", C, Do, target: "i:sys.tab.sound", until: "sys.tab=sound"), // p6.tabsound
            new StepDef("p6.voices", C, Read, target: "i:sys.row.voices"), // p6.voices
            new StepDef("p6.tabtheme", C, Do, target: "i:sys.tab.theme", until: "sys.tab=theme"), // p6.tabtheme
            new StepDef("p6.theme", C, Read, target: "i:sys.row.theme"), // p6.theme
            new StepDef("p6.opens", C, Read, target: "p:sys.theme-opens"), // p6.opens
            new StepDef("p6.closesys", C, Do, target: "i:sys.close", until: "sys.close"), // p6.closesys

            // ---------------------------------------------------------- P7 HOME
            new StepDef("p7.go", C, Do, target: "nav:2", until: "scene:Habitat", allow: "nav.vale"), // p7.go

            new StepDef("p7.arrive", H, Read, @when: "vale.ready"), // p7.arrive
            new StepDef("p7.place", H, Do, target: "i:vale.buddy>i:vale.key.give>i:vale.chip.lantern",
                        until: "vale.blueprint.placed=*", skip: "vale.nolantern", next: true), // p7.place
            new StepDef("p7.build", H, Read, skip: "vale.notplaced"), // p7.build

            // -------------------------------------------- THE LAST BEAT: the page closes.
            new StepDef("p7.end", H, End), // p7.end

            // -------------------------------- VOCABULARY -------
            // These belong to no protocol.
            new StepDef("r.archive", A, Read),                          // r.archive
            new StepDef("r.scan", A, Do, target: "nav:0", allow: "nav.scan"),  // r.scan
            new StepDef("r.card", A, Do, target: "p:archive.row#0"),           // r.card
            new StepDef("r.habitat", A, Do, target: "nav:2", allow: "nav.vale"),  // r.habitat
            new StepDef("r.arena", A, Do, target: "nav:3", allow: "nav.battle"), // r.arena
        };

        /// <summary>
        /// how many transmit beats THE TRANSMISSION holds.
        /// </summary>
        public static readonly int Transmissions = CountTransmissions();

        /// <summary>
        /// This is counted once, from the static initializer of Transmissions. All must therefore
        /// be initialised first, and it is, because it is declared above Transmissions. Moving
        /// Transmissions above All would make this loop run over a null array.
        /// </summary>
        static int CountTransmissions()
        {
            // Only protocol 0 beats of the transmit kind count. Seven transmit beats open the
            // script, so this gives 7. Adding a transmit beat to P0 changes the count.
            int n = 0;
            foreach (var s in All)
                if (s.Protocol == 0 && s.Kind == Transmit) n++;
            // Beats of the same kind in other protocols never add to the count.
            return n;
        }

        /// <summary>
        /// WHERE each protocol's beats begin in <see cref="All"/>, or -1.
        /// </summary>
        public static int FirstOf(int p) => Array.FindIndex(All, s => s.Protocol == p);

        /// <summary>
        /// the conditions a beat waits on — one, or several split on '|'.
        /// </summary>
        public static string[] UntilOf(StepDef s) =>
            string.IsNullOrEmpty(s.Until) ? new string[0] : s.Until.Split('|');

        /// <summary>THE ORDERED CHAIN a beat's Target walks — one Handle, or the
        /// '>'-chained ones.</summary>
        public static string[] ChainOf(StepDef s) =>
            string.IsNullOrEmpty(s.Target) ? new string[0] : s.Target.Split('>');

        /// <summary>
        /// does the beat let this Handle through beside its Target?
        /// </summary>
        public static bool Allows(StepDef s, string id)
        {
            // A null beat, or one with no Allow, lets nothing through. The Target does not need to
            // be in the Allow list for this answer.
            if (s == null || string.IsNullOrEmpty(s.Allow)) return false;
            // The match is ordinal and exact, so case matters and no trimming is done. An allow
            // list of "nav.scan|nav.vale" allows "nav.vale" but not " nav.vale".
            foreach (var a in s.Allow.Split('|'))
                if (string.Equals(a, id, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>may a Hold arc name this Handle?</summary>
        public static bool IsHoldable(string id) => Array.IndexOf(Holdable, id) >= 0;

        /// <summary>is a variant tag one this script speaks?</summary>
        public static bool Declares(StepDef s, string tag) =>
            s != null && !string.IsNullOrEmpty(s.Variants) && tag != null &&
            Array.Exists(s.Variants.Split('|'), v => string.Equals(v, tag, StringComparison.Ordinal));

        // the two modes a card can open in.
        public const string FlipVariant = "flip";
        /// <summary>
        /// This names the same modes that the "opens=" skips use. InWalk compares its mode against
        /// "opens=" plus the mode, so any new mode must match those skip strings exactly.
        /// </summary>
        public static readonly string[] OpensModes = { "flip", "expand" };

        /// <summary>
        /// does this beat belong in a walk over THIS mode? Only a skip naming the
        /// other opening mode leaves it out.
        /// </summary>
        public static bool InWalk(StepDef s, string mode) =>
            s != null && !string.Equals(s.Skip, "opens=" + mode, StringComparison.Ordinal);

        // the kinds a beat can be.
        public const string Transmit = "transmit";
        /// <summary>
        /// These kind strings must match the Kind values used in All. Transmit and the others are
        /// read there before they are declared below, which is legal because they are constants.
        /// </summary>
        public const string Bind = "bind";
        public const string Read = "read";
        public const string Do = "do";
        public const string Wait = "wait";
        public const string CoachScan = "coach-scan";
        public const string CoachArena = "coach-arena";
        public const string End = "end";

        // memoised on the first read.
        private static Dictionary<string, int> _index;

        /// <summary>The All index for <paramref name="id"/>, or -1.</summary>
        public static int IndexOf(string id)
        {
            // The map is built lazily on the first call and is never rebuilt. Static arrays are
            // mutable, so a change made to All after the first call would not be seen here.
            if (_index == null)
            {
                // If two beats in All shared an id, the later index would win with no error.
                var m = new Dictionary<string, int>(StringComparer.Ordinal);
                // For example, "p0.hello" maps to 0 and "p0.signal" maps to 1.
                for (var i = 0; i < All.Length; i++) m[All[i].Id] = i;
                _index = m;
            }
            // A null id, or an id not in the script, gives -1 and never throws.
            return id != null && _index.TryGetValue(id, out var k) ? k : -1;
        }
    }
}
