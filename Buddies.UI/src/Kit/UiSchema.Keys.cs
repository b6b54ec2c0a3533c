/*
 * Builds, once during static initialization, a single flat table of tunable values. Each panel
 * declaration below appends a fixed run of nineteen dials, and each knob declaration appends one
 * more. A dial's slot is its position in All. Four collections hold the shared state: Def grows
 * _all and _ids together, P fills _panels, and K fills _knobs; nothing ever removes from them.
 * Because slots come purely from declaration order, the panel block always holds the low slots and
 * the knobs follow it. Callers find values with Id by a dial's full name or PanelOf by a panel's
 * id, and Rgba turns a colour dial back into four channels.
 */
using System;
using System.Collections.Generic;

namespace Buddies.UI.Kit
{
    /// <summary>
    /// The tunable layout: every placed panel (19 dials from its <see cref="UiPanel.Base"/>: portrait
    /// left/top/width/height nudges, the same for landscape, then fill role, opacity and custom colour,
    /// border role, opacity and custom colour, border width, radius, glow, lip and plate) and every
    /// single knob, each a <see cref="UDef"/> in <see cref="All"/> at its slot. Defaults are the code's
    /// own values, so an untouched tune changes nothing.
    /// </summary>
    public static class UiSchema
    {
        /// <summary>Paint roles a panel's fill or border may take; 0 keeps the code's paint, the last is a custom colour.</summary>
        public static readonly string[] ROLES = { "CODE", "SURFACE", "DEEP", "BORDER", "LINE", "INK", "DIM", "BLUE", "TEAL", "GOLD", "RED", "GREEN", "SCENE", "CUSTOM" };
        /// <summary>
        /// Choice labels for the mode knobs made by M. A mode knob stores an index into this array,
        /// so M(name, 3) selects "BATTLE" and M(name, 4) selects "VICTORY". Its Max is MODES.Length
        /// - 1, which is 5.
        /// </summary>
        static readonly string[] MODES = { "BOOT", "MENU", "SCAN", "BATTLE", "VICTORY", "OFF" };
        /// <summary>
        /// Suffixes appended to a panel's id to name its dials, in slot order, so
        /// "lobby.rival-card" gets "lobby.rival-card.x" through "lobby.rival-card.plate". P picks
        /// each dial's kind, default and range by its index here, not by its name. Reordering or
        /// inserting entries would therefore pair names with the wrong kinds unless the index tests
        /// in P change with them.
        /// </summary>
        static readonly string[] SLOTS = { "x", "y", "w", "h", "land-x", "land-y", "land-w", "land-h", "fill", "fill-a", "fill-c",
            "border", "border-a", "border-c", "border-w", "radius", "glow", "lip", "plate" };

        /// <summary>
        /// Every dial in slot order; a dial's Id is always its index in this list. These four
        /// collections are declared above the panel and knob fields because static field
        /// initializers run in textual order. If they were moved below, P and the knob helpers
        /// would run against null collections and the type would fail to initialize.
        /// </summary>
        static readonly List<UDef> _all = new List<UDef>();
        /// <summary>
        /// Holds only the single knobs made through K. Panel dials go into _all but never into this
        /// list, so Knobs covers a subset of All.
        /// </summary>
        static readonly List<UiKnob> _knobs = new List<UiKnob>();
        /// <summary>
        /// Maps a dial's full name to its slot, filled alongside _all. Ordinal comparison makes
        /// lookups case-sensitive, so "ARCHIVE.BITS.X" is not found even though "archive.bits.x"
        /// is.
        /// </summary>
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a panel's short id to the panel. P adds a panel only after its dials exist, so
        /// every panel found here already has all nineteen dials in All, starting at its Base.
        /// </summary>
        static readonly Dictionary<string, UiPanel> _panels = new Dictionary<string, UiPanel>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the same list that Def appends to, not a copy, exposed only through the
        /// read-only interface. Reading it touches a static field, so the type's initializers,
        /// including every declaration below, have all run by the time a caller sees it.
        /// </summary>
        public static IReadOnlyList<UDef> All { get { return _all; } }
        /// <summary>
        /// Counts panel dials and knobs together. With 253 panels and 192 knobs below, this is 253
        /// × 19 + 192 = 4999.
        /// </summary>
        public static int Count { get { return _all.Count; } }
        /// <summary>
        /// Lists knobs in declaration order. A knob's Id is its slot in All, not its index here, so
        /// Knobs[0].Id is 4807 while its index in this list is 0.
        /// </summary>
        public static IReadOnlyList<UiKnob> Knobs { get { return _knobs; } }

        /// <summary>The slot of a dial by its name, or -1.</summary>
        public static int Id(string name)
        {
            int i;
            // The null test comes first because a Dictionary throws on a null key. Null and
            // unknown names both give -1, so a caller must check for -1 before indexing All.
            return name != null && _ids.TryGetValue(name, out i) ? i : -1;
        }

        /// <summary>A panel by its id ("lobby.rival-card"), or null.</summary>
        public static UiPanel PanelOf(string id)
        {
            UiPanel p;
            // Uses the same null guard as Id. Panel ids carry no slot suffix, so
            // "lobby.rival-card.x" names a dial rather than a panel and returns null here.
            return id != null && _panels.TryGetValue(id, out p) ? p : null;
        }

        /// <summary>Unpacks a colour dial, 0xRRGGBBAA held as a whole number.</summary>
        public static void Rgba(double packed, out float r, out float g, out float b, out float a)
        {
            // Rounds first so a value that drifted slightly off a whole number still unpacks. It
            // then clamps to the uint range so the cast cannot wrap: a negative value becomes 0,
            // all channels zero, and anything above 4294967295 becomes white at full alpha.
            uint v = (uint)Math.Max(0, Math.Min(4294967295.0, Math.Round(packed)));
            // Each channel is one byte scaled to 0..1, with red in the top byte and alpha in the
            // lowest. For bp.blue, packed from "#2fa0f2" to 0x2fa0f2ff, this gives r = 47/255 ≈
            // 0.18, g = 160/255 ≈ 0.63, b = 242/255 ≈ 0.95 and a = 1.
            r = ((v >> 24) & 255) / 255f; g = ((v >> 16) & 255) / 255f; b = ((v >> 8) & 255) / 255f; a = (v & 255) / 255f;
        }

        /// <summary>
        /// Turns a "#" colour literal into the whole number that Rgba reads. It runs only while the
        /// static fields initialize, so a malformed literal in a C call makes the whole type fail
        /// to initialize.
        /// </summary>
        static double Pack(string hex)
        {
            // Substring(1) drops the leading '#'. Convert.ToUInt32 with base 16 throws on
            // characters that are not hex digits and on values wider than eight digits.
            uint v = Convert.ToUInt32(hex.Substring(1), 16);
            // A six-digit colour is shifted up one byte and given alpha 255, so "#ffffff" becomes
            // 0xffffffff, or 4294967295, the default for the custom colour dials. Any other length
            // is taken as already carrying its own alpha byte.
            return hex.Length == 7 ? (double)((v << 8) | 255u) : v;
        }

        /// <summary>
        /// Appends one dial and registers its name. The name must contain a dot, because IndexOf
        /// would return -1 and Substring(0, -1) would throw.
        /// </summary>
        static UDef Def(string name, UKind kind, double def, double min, double max, string[] choices = null)
        {
            // Only the first dot splits the name. For the panel dial "archive.bits.land-x", Screen
            // is "ARCHIVE" and Label is "BITS.LAND X". For the knob "archive.hdr-dna", Label is
            // "HDR DNA".
            int dot = name.IndexOf('.');
            // Id is read from _all.Count before the add, which keeps every dial's Id equal to its
            // index in All. Panel and Group start empty, and only P fills them in, for panel
            // dials.
            var d = new UDef
            {
                Id = _all.Count, Name = name, Screen = name.Substring(0, dot).ToUpperInvariant(),
                Panel = "", Group = "", Label = name.Substring(dot + 1).Replace('-', ' ').ToUpperInvariant(), Help = "",
                Kind = kind, Def = def, Min = min, Max = max, Choices = choices
            };
            // The dial goes into the list before its name is mapped, so _ids only ever points at
            // entries that already exist in _all.
            _all.Add(d);
            // The indexer overwrites an existing key. A repeated name would leave two entries in
            // All while Id returns only the later slot.
            _ids[name] = d.Id;
            // Returns the dial so P can set its Panel and Group afterwards and K can wrap it as a
            // knob.
            return d;
        }

        /// <summary>
        /// Registers a panel and appends its nineteen dials in SLOTS order. Base is read before the
        /// loop, so dial i of the panel sits at slot Base + i. For example, the first panel's "x"
        /// is slot 0 and its "plate" is slot 18.
        /// </summary>
        static UiPanel P(string id)
        {
            int dot = id.IndexOf('.');
            // Index is the panel's position among panels, 0 for archive.bits. Base is the slot of
            // its first dial, which equals Index × 19 because every panel is declared before any
            // knob.
            var p = new UiPanel { Index = _panels.Count, Base = _all.Count, Id = id, Screen = id.Substring(0, dot).ToUpperInvariant(),
                Label = id.Substring(dot + 1).Replace('-', ' ').ToUpperInvariant(), Help = "" };
            for (int i = 0; i < SLOTS.Length; i++)
            {
                UDef d;
                // The branches go by index. Slots 0–7 are position and size nudges, default 0
                // within ±4000. Slots 8 and 11 are role choices defaulting to 0, "CODE". Slots 9
                // and 12 are opacities, default 1 within 0–4. Slots 10 and 13 are custom colours,
                // default opaque white. Slot 14 is the border width, default 1 within 0–8. Slot 18
                // is a bool that starts on. Slots 15–17 fall through to the last branch.
                if (i < 8) d = Def(id + "." + SLOTS[i], UKind.Float, 0, -4000, 4000);
                else if (i == 8 || i == 11) d = Def(id + "." + SLOTS[i], UKind.Choice, 0, 0, ROLES.Length - 1, ROLES);
                else if (i == 10 || i == 13) d = Def(id + "." + SLOTS[i], UKind.Color, Pack("#ffffff"), 0, 4294967295.0);
                else if (i == 9 || i == 12) d = Def(id + "." + SLOTS[i], UKind.Float, 1, 0, 4);
                else if (i == 14) d = Def(id + "." + SLOTS[i], UKind.Float, 1, 0, 8);
                else if (i == 18) d = Def(id + "." + SLOTS[i], UKind.Bool, 1, 0, 1);
                else d = Def(id + "." + SLOTS[i], UKind.Float, -1, -1, 200);   // radius, glow, lip: -1 keeps the code's
                // Dials 0–7 are grouped "PLACE" and the rest "LOOK". This runs after Def has
                // registered the dial, so only the stored UDef changes and its slot stays the
                // same.
                d.Panel = id; d.Group = i < 8 ? "PLACE" : "LOOK";
            }
            // The panel is registered only after its whole dial run exists. A repeated id would
            // replace the earlier panel here while both dial runs stay in All.
            _panels[id] = p;
            // Returned into the public fields below, so callers can read a panel's Base and Index
            // without going through PanelOf.
            return p;
        }

        /// <summary>
        /// Wraps an already registered dial as a knob. Id is copied from the dial, so a knob and
        /// its dial share one slot. D is the dial's default narrowed to float.
        /// </summary>
        static UiKnob K(UDef d)
        {
            var k = new UiKnob { Id = d.Id, Def = d, D = (float)d.Def };
            _knobs.Add(k);
            return k;
        }
        /// <summary>
        /// Each helper registers the dial through Def first and then wraps it with K. Every knob is
        /// therefore also in All and can be found with Id by its name.
        /// </summary>
        static UiKnob F(string name, double def, double min, double max) { return K(Def(name, UKind.Float, def, min, max)); }
        /// <summary>
        /// Int knobs keep whole-number bounds; vale.wilds-rain-n is the only one declared below.
        /// </summary>
        static UiKnob I(string name, int def, int min, int max) { return K(Def(name, UKind.Int, def, min, max)); }
        /// <summary>
        /// A bool is stored as 1 or 0 within the range 0..1, so B(name, true) gives Def 1 and D 1f.
        /// </summary>
        static UiKnob B(string name, bool on) { return K(Def(name, UKind.Bool, on ? 1 : 0, 0, 1)); }
        /// <summary>
        /// Colour knobs take their default through Pack, and their range spans every packed value,
        /// from 0 to 4294967295.
        /// </summary>
        static UiKnob C(string name, string hex) { return K(Def(name, UKind.Color, Pack(hex), 0, 4294967295.0)); }
        /// <summary>
        /// The default is an index into MODES: 0 is "BOOT", 1 is "MENU", 2 is "SCAN", 3 is "BATTLE"
        /// and 4 is "VICTORY".
        /// </summary>
        static UiKnob M(string name, int mode) { return K(Def(name, UKind.Choice, mode, 0, MODES.Length - 1, MODES)); }

        // ---- panels ----------------------------------------------------
        public static readonly UiPanel ArchiveBits = P("archive.bits");
        /// <summary>
        /// This is the second panel, Index 1, so its dials run from slot 19, its x, to slot 37, its
        /// plate.
        /// </summary>
        public static readonly UiPanel ArchiveDna = P("archive.dna");
        public static readonly UiPanel ArchiveHeader = P("archive.header");
        public static readonly UiPanel ArchiveMode = P("archive.mode");
        public static readonly UiPanel ArchivePicture = P("archive.picture");
        public static readonly UiPanel ArchivePixelsTag = P("archive.pixels-tag");
        public static readonly UiPanel ArenaAuto = P("arena.auto");
        public static readonly UiPanel ArenaBack = P("arena.back");
        public static readonly UiPanel ArenaBadgesOwn = P("arena.badges-own");
        public static readonly UiPanel ArenaBadgesRival = P("arena.badges-rival");
        public static readonly UiPanel ArenaBanner = P("arena.banner");
        public static readonly UiPanel ArenaBench = P("arena.bench");
        public static readonly UiPanel ArenaBenchRow = P("arena.bench-row");
        public static readonly UiPanel ArenaChipOwn = P("arena.chip-own");
        public static readonly UiPanel ArenaChipRival = P("arena.chip-rival");
        public static readonly UiPanel ArenaCompare = P("arena.compare");
        public static readonly UiPanel ArenaCue = P("arena.cue");
        public static readonly UiPanel ArenaForfeit = P("arena.forfeit");
        public static readonly UiPanel ArenaLoading = P("arena.loading");
        public static readonly UiPanel ArenaMoveEffect = P("arena.move-effect");
        public static readonly UiPanel ArenaMoveElement = P("arena.move-element");
        public static readonly UiPanel ArenaMoves = P("arena.moves");
        public static readonly UiPanel ArenaPip = P("arena.pip");
        public static readonly UiPanel ArenaPlateOwn = P("arena.plate-own");
        public static readonly UiPanel ArenaPlateRival = P("arena.plate-rival");
        public static readonly UiPanel ArenaRound = P("arena.round");
        public static readonly UiPanel ArenaSpeed = P("arena.speed");
        public static readonly UiPanel ArenaStripOwn = P("arena.strip-own");
        public static readonly UiPanel ArenaStripRival = P("arena.strip-rival");
        public static readonly UiPanel ArenaSurvival = P("arena.survival");
        public static readonly UiPanel ArenaSurvivalPay = P("arena.survival-pay");
        public static readonly UiPanel ArenaTag = P("arena.tag");
        public static readonly UiPanel ArenaTopBar = P("arena.top-bar");
        public static readonly UiPanel ArenaTurn = P("arena.turn");
        /// <summary>
        /// Index 34, so Base is 34 × 19 = 646, and Id("auth.card.border") is 646 + 11 = 657.
        /// </summary>
        public static readonly UiPanel AuthCard = P("auth.card");
        public static readonly UiPanel AuthContact = P("auth.contact");
        public static readonly UiPanel AuthField = P("auth.field");
        public static readonly UiPanel AuthGuest = P("auth.guest");
        public static readonly UiPanel AuthPrimary = P("auth.primary");
        public static readonly UiPanel AuthQuit = P("auth.quit");
        public static readonly UiPanel AuthSupport = P("auth.support");
        public static readonly UiPanel AuthTabs = P("auth.tabs");
        public static readonly UiPanel AuthTag = P("auth.tag");
        public static readonly UiPanel BootBuild = P("boot.build");
        public static readonly UiPanel BootContact = P("boot.contact");
        public static readonly UiPanel BootFeedPanel = P("boot.feed-panel");
        public static readonly UiPanel BootGo = P("boot.go");
        public static readonly UiPanel BootPanel = P("boot.panel");
        public static readonly UiPanel BootPillChip = P("boot.pill-chip");
        public static readonly UiPanel BootPillLine = P("boot.pill-line");
        public static readonly UiPanel BootSupport = P("boot.support");
        public static readonly UiPanel BootSupportBtn = P("boot.support-btn");
        public static readonly UiPanel BootTag = P("boot.tag");
        public static readonly UiPanel BootUpdate = P("boot.update");
        public static readonly UiPanel BootUpdateBox = P("boot.update-box");
        public static readonly UiPanel BootWelcome = P("boot.welcome");
        /// <summary>
        /// Index 56, Base 1064. Its landscape width, slot 6, is 1070.
        /// </summary>
        public static readonly UiPanel CardBody = P("card.body");
        public static readonly UiPanel CardDecorate = P("card.decorate");
        public static readonly UiPanel CardTabs = P("card.tabs");
        public static readonly UiPanel CircuitAllBonus = P("circuit.all-bonus");
        public static readonly UiPanel CircuitAway = P("circuit.away");
        public static readonly UiPanel CircuitBands = P("circuit.bands");
        public static readonly UiPanel CircuitBar = P("circuit.bar");
        public static readonly UiPanel CircuitBits = P("circuit.bits");
        public static readonly UiPanel CircuitBody = P("circuit.body");
        public static readonly UiPanel CircuitClose = P("circuit.close");
        public static readonly UiPanel CircuitCommend = P("circuit.commend");
        public static readonly UiPanel CircuitCommendHead = P("circuit.commend-head");
        public static readonly UiPanel CircuitDaily = P("circuit.daily");
        public static readonly UiPanel CircuitDebrief = P("circuit.debrief");
        public static readonly UiPanel CircuitFrame = P("circuit.frame");
        public static readonly UiPanel CircuitHours = P("circuit.hours");
        public static readonly UiPanel CircuitLog = P("circuit.log");
        public static readonly UiPanel CircuitMarketKey = P("circuit.market-key");
        public static readonly UiPanel CircuitNote = P("circuit.note");
        public static readonly UiPanel CircuitOdds = P("circuit.odds");
        public static readonly UiPanel CircuitReplay = P("circuit.replay");
        public static readonly UiPanel CircuitSeason = P("circuit.season");
        public static readonly UiPanel CircuitSignal = P("circuit.signal");
        public static readonly UiPanel CircuitSquad = P("circuit.squad");
        public static readonly UiPanel CircuitTabs = P("circuit.tabs");
        public static readonly UiPanel CircuitTask = P("circuit.task");
        public static readonly UiPanel CircuitTitle = P("circuit.title");
        public static readonly UiPanel CircuitToast = P("circuit.toast");
        public static readonly UiPanel DecorateBody = P("decorate.body");
        public static readonly UiPanel DecorateClose = P("decorate.close");
        public static readonly UiPanel DecorateFav = P("decorate.fav");
        public static readonly UiPanel DecorateField = P("decorate.field");
        public static readonly UiPanel DecorateFrame = P("decorate.frame");
        public static readonly UiPanel DecorateSwatch = P("decorate.swatch");
        public static readonly UiPanel DecorateTile = P("decorate.tile");
        public static readonly UiPanel DecorateToast = P("decorate.toast");
        public static readonly UiPanel InductionChip = P("induction.chip");
        public static readonly UiPanel InductionEnd = P("induction.end");
        /// <summary>
        /// Inserting a panel anywhere in this block moves every later panel's Base, and every
        /// knob's slot, up by 19. Lookups by name through Id and PanelOf still find them.
        /// </summary>
        public static readonly UiPanel InductionMenu = P("induction.menu");
        public static readonly UiPanel InductionMenuKey = P("induction.menu-key");
        public static readonly UiPanel InductionNext = P("induction.next");
        public static readonly UiPanel InductionRing = P("induction.ring");
        public static readonly UiPanel InductionStrip = P("induction.strip");
        public static readonly UiPanel InductionTag = P("induction.tag");
        public static readonly UiPanel InductionTransmission = P("induction.transmission");
        public static readonly UiPanel LobbyBits = P("lobby.bits");
        public static readonly UiPanel LobbyDeck = P("lobby.deck");
        public static readonly UiPanel LobbyDeckMini = P("lobby.deck-mini");
        public static readonly UiPanel LobbyDeckRow = P("lobby.deck-row");
        public static readonly UiPanel LobbyDecks = P("lobby.decks");
        public static readonly UiPanel LobbyDefenseKey = P("lobby.defense-key");
        public static readonly UiPanel LobbyDoctrine = P("lobby.doctrine");
        public static readonly UiPanel LobbyDoctrineNone = P("lobby.doctrine-none");
        public static readonly UiPanel LobbyDoctrineRow = P("lobby.doctrine-row");
        public static readonly UiPanel LobbyDoctrineTag = P("lobby.doctrine-tag");
        public static readonly UiPanel LobbyDoctrines = P("lobby.doctrines");
        public static readonly UiPanel LobbyEngage = P("lobby.engage");
        public static readonly UiPanel LobbyHeader = P("lobby.header");
        public static readonly UiPanel LobbyHidden = P("lobby.hidden");
        public static readonly UiPanel LobbyKinds = P("lobby.kinds");
        public static readonly UiPanel LobbyKindsOnline = P("lobby.kinds-online");
        public static readonly UiPanel LobbyLadder = P("lobby.ladder");
        public static readonly UiPanel LobbyLadderKey = P("lobby.ladder-key");
        public static readonly UiPanel LobbyLadderMe = P("lobby.ladder-me");
        public static readonly UiPanel LobbyLock = P("lobby.lock");
        public static readonly UiPanel LobbyMax = P("lobby.max");
        public static readonly UiPanel LobbyMini = P("lobby.mini");
        public static readonly UiPanel LobbyModeDot = P("lobby.mode-dot");
        public static readonly UiPanel LobbyModes = P("lobby.modes");
        public static readonly UiPanel LobbyMp = P("lobby.mp");
        public static readonly UiPanel LobbyPicker = P("lobby.picker");
        public static readonly UiPanel LobbyPickerRow = P("lobby.picker-row");
        public static readonly UiPanel LobbyRefusal = P("lobby.refusal");
        public static readonly UiPanel LobbyRival = P("lobby.rival");
        /// <summary>
        /// Index 130, Base 2470. So PanelOf("lobby.rival-card").Base is 2470 and
        /// Id("lobby.rival-card.fill") is 2478.
        /// </summary>
        public static readonly UiPanel LobbyRivalCard = P("lobby.rival-card");
        public static readonly UiPanel LobbyRule = P("lobby.rule");
        public static readonly UiPanel LobbySave = P("lobby.save");
        public static readonly UiPanel LobbySaved = P("lobby.saved");
        public static readonly UiPanel LobbySlot = P("lobby.slot");
        public static readonly UiPanel LobbyStep = P("lobby.step");
        public static readonly UiPanel LobbyStill = P("lobby.still");
        public static readonly UiPanel LobbyStim = P("lobby.stim");
        public static readonly UiPanel LobbyWager = P("lobby.wager");
        public static readonly UiPanel LobbyWagerLock = P("lobby.wager-lock");
        public static readonly UiPanel MarketBits = P("market.bits");
        public static readonly UiPanel MarketBody = P("market.body");
        public static readonly UiPanel MarketCapsuleCode = P("market.capsule-code");
        public static readonly UiPanel MarketCapsuleMake = P("market.capsule-make");
        public static readonly UiPanel MarketCapsuleRedeem = P("market.capsule-redeem");
        public static readonly UiPanel MarketCapsuleScan = P("market.capsule-scan");
        public static readonly UiPanel MarketCircuitKey = P("market.circuit-key");
        public static readonly UiPanel MarketClose = P("market.close");
        public static readonly UiPanel MarketFrame = P("market.frame");
        public static readonly UiPanel MarketKinds = P("market.kinds");
        public static readonly UiPanel MarketListClose = P("market.list-close");
        public static readonly UiPanel MarketListFrame = P("market.list-frame");
        public static readonly UiPanel MarketListen = P("market.listen");
        public static readonly UiPanel MarketNote = P("market.note");
        public static readonly UiPanel MarketPiece = P("market.piece");
        public static readonly UiPanel MarketPreview = P("market.preview");
        public static readonly UiPanel MarketPreviewClose = P("market.preview-close");
        public static readonly UiPanel MarketPreviewKey = P("market.preview-key");
        public static readonly UiPanel MarketPreviewStage = P("market.preview-stage");
        public static readonly UiPanel MarketQr = P("market.qr");
        public static readonly UiPanel MarketRow = P("market.row");
        public static readonly UiPanel MarketSection = P("market.section");
        public static readonly UiPanel MarketSell = P("market.sell");
        public static readonly UiPanel MarketSwatch = P("market.swatch");
        public static readonly UiPanel MarketTabs = P("market.tabs");
        public static readonly UiPanel MarketTitle = P("market.title");
        public static readonly UiPanel MarketToast = P("market.toast");
        public static readonly UiPanel NavFab = P("nav.fab");
        public static readonly UiPanel NavKey = P("nav.key");
        public static readonly UiPanel NavToast = P("nav.toast");
        public static readonly UiPanel OperatorAccount = P("operator.account");
        public static readonly UiPanel OperatorAccountStrip = P("operator.account-strip");
        public static readonly UiPanel OperatorBody = P("operator.body");
        public static readonly UiPanel OperatorBoot = P("operator.boot");
        public static readonly UiPanel OperatorCard = P("operator.card");
        public static readonly UiPanel OperatorClose = P("operator.close");
        public static readonly UiPanel OperatorField = P("operator.field");
        public static readonly UiPanel OperatorFrame = P("operator.frame");
        public static readonly UiPanel OperatorHolding = P("operator.holding");
        public static readonly UiPanel OperatorMode = P("operator.mode");
        public static readonly UiPanel OperatorPickRow = P("operator.pick-row");
        public static readonly UiPanel OperatorPicture = P("operator.picture");
        public static readonly UiPanel OperatorRecord = P("operator.record");
        public static readonly UiPanel OperatorRename = P("operator.rename");
        public static readonly UiPanel OperatorSection = P("operator.section");
        public static readonly UiPanel OperatorSetPicture = P("operator.set-picture");
        public static readonly UiPanel OperatorSignIn = P("operator.sign-in");
        public static readonly UiPanel OperatorSignOut = P("operator.sign-out");
        public static readonly UiPanel OperatorStat = P("operator.stat");
        public static readonly UiPanel OperatorSwitch = P("operator.switch");
        public static readonly UiPanel OperatorSync = P("operator.sync");
        public static readonly UiPanel OperatorTitleChip = P("operator.title-chip");
        public static readonly UiPanel OperatorToast = P("operator.toast");
        public static readonly UiPanel OperatorVale = P("operator.vale");
        public static readonly UiPanel OperatorWear = P("operator.wear");
        public static readonly UiPanel OperatorWearChip = P("operator.wear-chip");
        /// <summary>
        /// Index 196, Base 3724. Its plate bool, slot 18 of the run, is 3742.
        /// </summary>
        public static readonly UiPanel OsBadge = P("os.badge");
        public static readonly UiPanel OsHdrFab = P("os.hdr-fab");
        public static readonly UiPanel OsPlace = P("os.place");
        public static readonly UiPanel ResultCard = P("result.card");
        public static readonly UiPanel ResultPayout = P("result.payout");
        public static readonly UiPanel ResultUnlocked = P("result.unlocked");
        public static readonly UiPanel SysCard = P("sys.card");
        public static readonly UiPanel SysCodex = P("sys.codex");
        public static readonly UiPanel SysDelete = P("sys.delete");
        public static readonly UiPanel SysDeleteField = P("sys.delete-field");
        public static readonly UiPanel SysFrame = P("sys.frame");
        public static readonly UiPanel SysRow = P("sys.row");
        public static readonly UiPanel SysTab = P("sys.tab");
        public static readonly UiPanel SysTabs = P("sys.tabs");
        public static readonly UiPanel SysThemeItem = P("sys.theme-item");
        public static readonly UiPanel SysThemeOpens = P("sys.theme-opens");
        public static readonly UiPanel SysThemeRow = P("sys.theme-row");
        public static readonly UiPanel ValeBanner = P("vale.banner");
        public static readonly UiPanel ValeBar = P("vale.bar");
        public static readonly UiPanel ValeBubble = P("vale.bubble");
        public static readonly UiPanel ValeCard = P("vale.card");
        public static readonly UiPanel ValeDispenser = P("vale.dispenser");
        public static readonly UiPanel ValeDock = P("vale.dock");
        public static readonly UiPanel ValeDockKey = P("vale.dock-key");
        public static readonly UiPanel ValeHaloKey = P("vale.halo-key");
        public static readonly UiPanel ValeHandPill = P("vale.hand-pill");
        public static readonly UiPanel ValeHomeCard = P("vale.home-card");
        public static readonly UiPanel ValeJournalCard = P("vale.journal-card");
        public static readonly UiPanel ValeMore = P("vale.more");
        public static readonly UiPanel ValeNeed = P("vale.need");
        public static readonly UiPanel ValePickTag = P("vale.pick-tag");
        public static readonly UiPanel ValePill = P("vale.pill");
        public static readonly UiPanel ValePlacing = P("vale.placing");
        public static readonly UiPanel ValeResidents = P("vale.residents");
        public static readonly UiPanel ValeSheet = P("vale.sheet");
        public static readonly UiPanel ValeSiteCard = P("vale.site-card");
        public static readonly UiPanel ValeStrip = P("vale.strip");
        public static readonly UiPanel ValeTag = P("vale.tag");
        public static readonly UiPanel ValeThought = P("vale.thought");
        public static readonly UiPanel ValeTour = P("vale.tour");
        public static readonly UiPanel ValeTray = P("vale.tray");
        public static readonly UiPanel WallBar = P("wall.bar");
        public static readonly UiPanel WallBits = P("wall.bits");
        public static readonly UiPanel WallBody = P("wall.body");
        public static readonly UiPanel WallCategory = P("wall.category");
        public static readonly UiPanel WallClose = P("wall.close");
        public static readonly UiPanel WallFrame = P("wall.frame");
        public static readonly UiPanel WallPickNone = P("wall.pick-none");
        public static readonly UiPanel WallPickRow = P("wall.pick-row");
        public static readonly UiPanel WallReplace = P("wall.replace");
        public static readonly UiPanel WallReward = P("wall.reward");
        public static readonly UiPanel WallRewardRow = P("wall.reward-row");
        public static readonly UiPanel WallRewards = P("wall.rewards");
        public static readonly UiPanel WallSlot = P("wall.slot");
        public static readonly UiPanel WallSlotHidden = P("wall.slot-hidden");
        public static readonly UiPanel WallToast = P("wall.toast");
        /// <summary>
        /// This is the last panel, Index 252, with dials 4788 through 4806. The knob slots start
        /// right after it.
        /// </summary>
        public static readonly UiPanel WallTotals = P("wall.totals");

        // ---- knobs -----------------------------------------------------
        public static readonly UiKnob ArchiveHdrDna = F("archive.hdr-dna", 38, 0, 120);
        /// <summary>
        /// Knob slots continue from the panels: archive.hdr-dna just above is slot 4807 and this
        /// one is 4808.
        /// </summary>
        public static readonly UiKnob ArchiveHdrFloor = F("archive.hdr-floor", 64, 0, 200);
        public static readonly UiKnob ArchiveHdrPad = F("archive.hdr-pad", 18, 0, 80);
        public static readonly UiKnob ArchiveHeaderRefit = B("archive.header-refit", true);
        public static readonly UiKnob ArenaResultMaxHFrac = F("arena.result-max-h-frac", 0.9, 0.2, 1);
        public static readonly UiKnob ArenaResultMaxW = F("arena.result-max-w", 420, 160, 900);
        public static readonly UiKnob ArenaResultRefit = B("arena.result-refit", true);
        public static readonly UiKnob BootPanelFade = F("boot.panel-fade", 36, 0, 200);
        public static readonly UiKnob BootSplashHold = F("boot.splash-hold", 1.6, 0, 10);
        public static readonly UiKnob BootSplashLinger = F("boot.splash-linger", 0.4, 0, 5);
        public static readonly UiKnob BootSplashOn = B("boot.splash-on", true);
        public static readonly UiKnob BootWelcomeOn = B("boot.welcome-on", true);
        /// <summary>
        /// Pack turns this into 0x06121fff, and Rgba returns r = 6/255, g = 18/255, b = 31/255 and
        /// a = 1.
        /// </summary>
        public static readonly UiKnob BpBg = C("bp.bg", "#06121f");
        public static readonly UiKnob BpBgTop = C("bp.bg-top", "#0c2440");
        public static readonly UiKnob BpBlue = C("bp.blue", "#2fa0f2");
        public static readonly UiKnob BpBorder = C("bp.border", "#2f6aa8");
        public static readonly UiKnob BpDeep = C("bp.deep", "#081a30");
        public static readonly UiKnob BpDim = C("bp.dim", "#8fb4d6");
        public static readonly UiKnob BpDim2 = C("bp.dim2", "#5d82a6");
        public static readonly UiKnob BpGold = C("bp.gold", "#ffce4a");
        public static readonly UiKnob BpGreen = C("bp.green", "#46e08a");
        public static readonly UiKnob BpGrid = C("bp.grid", "#16314f");
        public static readonly UiKnob BpInk = C("bp.ink", "#e6f4ff");
        public static readonly UiKnob BpLine = C("bp.line", "#1c416a");
        public static readonly UiKnob BpOutline = C("bp.outline", "#03080f");
        public static readonly UiKnob BpRed = C("bp.red", "#ff5d6c");
        public static readonly UiKnob BpScene = C("bp.scene", "#7fd0ff");
        public static readonly UiKnob BpSurface = C("bp.surface", "#0f2a48");
        public static readonly UiKnob BpTeal = C("bp.teal", "#39d8e0");
        public static readonly UiKnob CardBackDotsW = F("card.back-dots-w", 0, 0, 200);
        public static readonly UiKnob CardBackPortraitR = F("card.back-portrait-r", 0, 0, 200);
        public static readonly UiKnob CardBackStripGap = F("card.back-strip-gap", 0, 0, 60);
        public static readonly UiKnob CardBackStripW = F("card.back-strip-w", 0, 0, 400);
        public static readonly UiKnob CardFlipCalm = F("card.flip-calm", 0.9, 0, 3);
        public static readonly UiKnob CardFlipGlint = B("card.flip-glint", true);
        public static readonly UiKnob CardFlipLift = F("card.flip-lift", 0.06, 0, 0.5);
        public static readonly UiKnob CardFlipTime = F("card.flip-time", 0.45, 0.05, 3);
        public static readonly UiKnob CircuitHeaderRefit = B("circuit.header-refit", true);
        public static readonly UiKnob CircuitKeyGap = F("circuit.key-gap", 8, 0, 60);
        public static readonly UiKnob CircuitKeyH = F("circuit.key-h", 34, 16, 80);
        public static readonly UiKnob CircuitKeyW = F("circuit.key-w", 110, 40, 300);
        public static readonly UiKnob CircuitTabsGap = F("circuit.tabs-gap", 10, 0, 60);
        public static readonly UiKnob HomeOsOn = B("home.os-on", true);
        public static readonly UiKnob HouseBody = F("house.body", 13.5, 6, 48);
        public static readonly UiKnob HouseBtn = F("house.btn", 13, 6, 48);
        public static readonly UiKnob HouseBtnBorder = F("house.btn-border", 2.5, 0, 8);
        public static readonly UiKnob HouseBtnLip = F("house.btn-lip", 3, 0, 10);
        public static readonly UiKnob HouseBtnRadius = F("house.btn-radius", 10, 0, 30);
        public static readonly UiKnob HouseChip = F("house.chip", 11, 6, 48);
        public static readonly UiKnob HouseDim = F("house.dim", 12, 6, 48);
        public static readonly UiKnob HouseField = F("house.field", 13, 6, 48);
        /// <summary>
        /// The house.* text sizes all share the 6–48 range. The button border, lip, radius and
        /// house.text have their own bounds.
        /// </summary>
        public static readonly UiKnob HouseH1 = F("house.h1", 26, 6, 48);
        public static readonly UiKnob HouseH2 = F("house.h2", 15, 6, 48);
        public static readonly UiKnob HouseMono = F("house.mono", 11.5, 6, 48);
        public static readonly UiKnob HouseSmall = F("house.small", 11, 6, 48);
        public static readonly UiKnob HouseTab = F("house.tab", 11.5, 6, 48);
        public static readonly UiKnob HouseText = F("house.text", 1, 0.5, 2);
        public static readonly UiKnob InductionBindSeconds = F("induction.bind-seconds", 1.2, 0.3, 6);
        public static readonly UiKnob InductionHintAt = F("induction.hint-at", 8, 0, 60);
        public static readonly UiKnob InductionRingPulse = F("induction.ring-pulse", 0.8, 0, 4);
        public static readonly UiKnob InductionSkipAt = F("induction.skip-at", 14, 0, 120);
        public static readonly UiKnob InductionStripMaxW = F("induction.strip-max-w", 560, 200, 1200);
        public static readonly UiKnob InductionTypeRate = F("induction.type-rate", 48, 0, 400);
        public static readonly UiKnob MarketHeaderRefit = B("market.header-refit", true);
        public static readonly UiKnob MarketKeyGap = F("market.key-gap", 8, 0, 60);
        public static readonly UiKnob MarketKeyH = F("market.key-h", 34, 16, 80);
        public static readonly UiKnob MarketKeyW = F("market.key-w", 110, 40, 300);
        /// <summary>
        /// Packs to the same number as bp.blue, 0x2fa0f2ff, as market.kinds-sound does with
        /// bp.gold. Each is still its own slot, so tuning one leaves the other unchanged.
        /// </summary>
        public static readonly UiKnob MarketKindsCards = C("market.kinds-cards", "#2fa0f2");
        public static readonly UiKnob MarketKindsColour = B("market.kinds-colour", true);
        public static readonly UiKnob MarketKindsOperator = C("market.kinds-operator", "#c8a0ff");
        public static readonly UiKnob MarketKindsSound = C("market.kinds-sound", "#ffce4a");
        public static readonly UiKnob MarketKindsUplink = C("market.kinds-uplink", "#39d8e0");
        public static readonly UiKnob MarketTabsGap = F("market.tabs-gap", 10, 0, 60);
        public static readonly UiKnob MarketTabsRows2 = B("market.tabs-rows2", true);
        public static readonly UiKnob NavFabRefit = B("nav.fab-refit", true);
        public static readonly UiKnob NavPlainOn = B("nav.plain-on", true);
        public static readonly UiKnob NavPlainSize = F("nav.plain-size", 11, 8, 24);
        public static readonly UiKnob OsBandGap = F("os.band-gap", 10, 0, 80);
        public static readonly UiKnob OsChromeRefit = B("os.chrome-refit", true);
        public static readonly UiKnob OsFabSize = F("os.fab-size", 52, 24, 120);
        public static readonly UiKnob OsHdrSlide = F("os.hdr-slide", 0.35, 0, 2);
        public static readonly UiKnob OsHdrSpin = F("os.hdr-spin", 0.6, 0, 3);
        public static readonly UiKnob ScoreArchiveLevel = F("score.archive-level", 1, 0, 1.5);
        /// <summary>
        /// Default 1 is "MENU", which most per-screen mode knobs below use. The battle, boot, scan
        /// and victory modes default to 3, 0, 2 and 4.
        /// </summary>
        public static readonly UiKnob ScoreArchiveMode = M("score.archive-mode", 1);
        public static readonly UiKnob ScoreArenaLevel = F("score.arena-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreArenaMode = M("score.arena-mode", 1);
        public static readonly UiKnob ScoreBattleLevel = F("score.battle-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreBattleMode = M("score.battle-mode", 3);
        public static readonly UiKnob ScoreBootLevel = F("score.boot-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreBootMode = M("score.boot-mode", 0);
        public static readonly UiKnob ScoreCardLevel = F("score.card-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreCardMode = M("score.card-mode", 1);
        public static readonly UiKnob ScoreCircuitLevel = F("score.circuit-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreCircuitMode = M("score.circuit-mode", 1);
        public static readonly UiKnob ScoreCodexLevel = F("score.codex-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreCodexMode = M("score.codex-mode", 1);
        /// <summary>
        /// Each per-screen level ranges from 0 to 1.5, while the shared level-faint, level-mid,
        /// level-quiet and level-soft knobs below are capped at 1.
        /// </summary>
        public static readonly UiKnob ScoreFadeIn = F("score.fade-in", 1.5, 0, 10);
        public static readonly UiKnob ScoreLevelFaint = F("score.level-faint", 0.25, 0, 1);
        public static readonly UiKnob ScoreLevelMid = F("score.level-mid", 1, 0, 1);
        public static readonly UiKnob ScoreLevelQuiet = F("score.level-quiet", 0.5, 0, 1);
        public static readonly UiKnob ScoreLevelSoft = F("score.level-soft", 0.75, 0, 1);
        public static readonly UiKnob ScoreListenS = F("score.listen-s", 20, 0, 120);
        public static readonly UiKnob ScoreMarketLevel = F("score.market-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreMarketMode = M("score.market-mode", 1);
        public static readonly UiKnob ScoreOperatorLevel = F("score.operator-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreOperatorMode = M("score.operator-mode", 1);
        public static readonly UiKnob ScoreScanLevel = F("score.scan-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreScanMode = M("score.scan-mode", 2);
        public static readonly UiKnob ScoreSysLevel = F("score.sys-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreSysMode = M("score.sys-mode", 1);
        public static readonly UiKnob ScoreValeLevel = F("score.vale-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreValeMode = M("score.vale-mode", 1);
        public static readonly UiKnob ScoreValeNightLevel = F("score.vale-night-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreValeNightMode = M("score.vale-night-mode", 1);
        public static readonly UiKnob ScoreVictoryLevel = F("score.victory-level", 1, 0, 1.5);
        public static readonly UiKnob ScoreVictoryMode = M("score.victory-mode", 4);
        public static readonly UiKnob ScoreVoiceDip = F("score.voice-dip", 0.5, 0, 1);
        public static readonly UiKnob SysCodexGlow = B("sys.codex-glow", true);
        public static readonly UiKnob SysCodexPulse = F("sys.codex-pulse", 2, 0.5, 10);
        public static readonly UiKnob ValeCamCut = B("vale.cam-cut", true);
        public static readonly UiKnob ValeCraft = B("vale.craft", true);
        public static readonly UiKnob ValeCraftGlow = F("vale.craft-glow", 1, 0, 2);
        public static readonly UiKnob ValeCraftKite = F("vale.craft-kite", 1, 0, 2);
        public static readonly UiKnob ValeCraftLamps = F("vale.craft-lamps", 1, 0, 2);
        public static readonly UiKnob ValeCraftOrnaments = B("vale.craft-ornaments", true);
        public static readonly UiKnob ValeCraftSwing = F("vale.craft-swing", 1, 0, 2);
        public static readonly UiKnob ValeCraftWire = F("vale.craft-wire", 1, 0, 2);
        public static readonly UiKnob ValeCraftWonky = F("vale.craft-wonky", 1, 0, 2);
        public static readonly UiKnob ValeDockH = F("vale.dock-h", 56, 24, 160);
        public static readonly UiKnob ValeDockLandW = F("vale.dock-land-w", 420, 160, 900);
        public static readonly UiKnob ValeFaceGo = B("vale.face-go", true);
        public static readonly UiKnob ValeFrameEase = F("vale.frame-ease", 6, 0.5, 30);
        public static readonly UiKnob ValeHaloD = F("vale.halo-d", 36, 12, 120);
        public static readonly UiKnob ValeHaloIdle = F("vale.halo-idle", 3, 0, 30);
        public static readonly UiKnob ValeHaloR = F("vale.halo-r", 70, 20, 240);
        public static readonly UiKnob ValeHandPillLift = F("vale.hand-pill-lift", 40, 0, 160);
        public static readonly UiKnob ValeHandPills = B("vale.hand-pills", true);
        public static readonly UiKnob ValeHandPlantS = F("vale.hand-plant-s", 2.5, 0, 20);
        public static readonly UiKnob ValeHandToastS = F("vale.hand-toast-s", 2, 0.5, 10);
        public static readonly UiKnob ValeHandTwoTap = B("vale.hand-two-tap", true);
        public static readonly UiKnob ValeHearth = B("vale.hearth", true);
        public static readonly UiKnob ValeHearthCutH = F("vale.hearth-cut-h", 1.2, 0, 5);
        public static readonly UiKnob ValeHearthDecor = B("vale.hearth-decor", true);
        public static readonly UiKnob ValeHearthFire = F("vale.hearth-fire", 1, 0, 2);
        public static readonly UiKnob ValeHearthGlow = F("vale.hearth-glow", 1, 0, 2);
        public static readonly UiKnob ValeHearthGrass = B("vale.hearth-grass", true);
        public static readonly UiKnob ValeHearthNeat = F("vale.hearth-neat", 1, 0, 2);
        public static readonly UiKnob ValeHearthPainting = B("vale.hearth-painting", true);
        public static readonly UiKnob ValeHearthWire = F("vale.hearth-wire", 1, 0, 2);
        public static readonly UiKnob ValeHoloPulse = B("vale.holo-pulse", true);
        public static readonly UiKnob ValeHoloPulseSpeed = F("vale.holo-pulse-speed", 1, 0, 4);
        public static readonly UiKnob ValeHomeCraft = B("vale.home-craft", true);
        public static readonly UiKnob ValeHomeRate = F("vale.home-rate", 1, 0.25, 10);
        public static readonly UiKnob ValeJournal = B("vale.journal", true);
        public static readonly UiKnob ValeJournalCraft = B("vale.journal-craft", true);
        public static readonly UiKnob ValeJournalRate = F("vale.journal-rate", 1, 0, 10);
        public static readonly UiKnob ValeLandPillW = F("vale.land-pill-w", 360, 120, 900);
        public static readonly UiKnob ValeMoments = B("vale.moments", true);
        public static readonly UiKnob ValeNightGlow = B("vale.night-glow", true);
        public static readonly UiKnob ValeNightGlowA = F("vale.night-glow-a", 0.6, 0, 1);
        public static readonly UiKnob ValeObjectsOrb = B("vale.objects-orb", true);
        public static readonly UiKnob ValeOpenBuddy = B("vale.open-buddy", true);
        public static readonly UiKnob ValeOpenFrac = F("vale.open-frac", 0.5, 0.05, 1);
        public static readonly UiKnob ValePillA = F("vale.pill-a", 0.9, 0, 1);
        public static readonly UiKnob ValePillH = F("vale.pill-h", 40, 20, 120);
        public static readonly UiKnob ValeResD = F("vale.res-d", 52, 20, 160);
        public static readonly UiKnob ValeResGap = F("vale.res-gap", 8, 0, 60);
        public static readonly UiKnob ValeRing = B("vale.ring", true);
        public static readonly UiKnob ValeRingR = F("vale.ring-r", 0.9, 0.1, 5);
        public static readonly UiKnob ValeSeeHold = B("vale.see-hold", true);
        public static readonly UiKnob ValeSeeHoldStrength = F("vale.see-hold-strength", 0.8, 0, 1);
        public static readonly UiKnob ValeSeeSecs = F("vale.see-secs", 3, 0, 20);
        public static readonly UiKnob ValeSeeStrength = F("vale.see-strength", 0.45, 0, 1);
        public static readonly UiKnob ValeSheetH = F("vale.sheet-h", 0.45, 0.1, 0.95);
        public static readonly UiKnob ValeSheetLandW = F("vale.sheet-land-w", 0.38, 0.1, 0.9);
        public static readonly UiKnob ValeStageFrac = F("vale.stage-frac", 0.6, 0.05, 1);
        public static readonly UiKnob ValeStageUp = B("vale.stage-up", true);
        public static readonly UiKnob ValeTagA = F("vale.tag-a", 0.85, 0, 1);
        public static readonly UiKnob ValeTagGap = F("vale.tag-gap", 18, 0, 120);
        public static readonly UiKnob ValeThoughtHold = F("vale.thought-hold", 1.2, 0, 10);
        public static readonly UiKnob ValeThoughtMin = F("vale.thought-min", 3, 0, 20);
        public static readonly UiKnob ValeThoughtPlan = B("vale.thought-plan", true);
        public static readonly UiKnob ValeWilds = B("vale.wilds", true);
        public static readonly UiKnob ValeWildsCritters = B("vale.wilds-critters", true);
        public static readonly UiKnob ValeWildsFlora = F("vale.wilds-flora", 1, 0, 3);
        public static readonly UiKnob ValeWildsFragments = F("vale.wilds-fragments", 1, 0, 3);
        public static readonly UiKnob ValeWildsGlow = F("vale.wilds-glow", 1, 0, 3);
        public static readonly UiKnob ValeWildsLattice = F("vale.wilds-lattice", 1, 0, 3);
        /// <summary>
        /// Whole-number default 240 within 0–960. Like every dial, it is still held as a double in
        /// UDef, and as 240f in the knob's D.
        /// </summary>
        public static readonly UiKnob ValeWildsRainN = I("vale.wilds-rain-n", 240, 0, 960);
        public static readonly UiKnob ValeWildsReact = F("vale.wilds-react", 1, 0, 3);
        public static readonly UiKnob ValeWildsTidy = B("vale.wilds-tidy", true);
        /// <summary>
        /// This is the last declaration, at slot 4998, so Count is 4999. A knob appended below
        /// would take slot 4999 without moving anything. One inserted higher up shifts every later
        /// knob's slot by one.
        /// </summary>
        public static readonly UiKnob ValeWildsWeather = F("vale.wilds-weather", 1, 0, 3);
    }
}
