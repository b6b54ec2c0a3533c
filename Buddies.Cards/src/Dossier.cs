/*
 * Turns one buddy's archive row and its saved life into the card's tab pages. Tab(name) sends each
 * known tab name to its own builder, which appends DSection objects. The finished list is dressed
 * by CardInk and stored in _tabs, so later calls return the same list. The brain activity,
 * dwelling and floor-plan reports are each fetched once and kept behind a flag, and a read that
 * failed or came back null is never tried again. Most reads sit in try/catch, so one broken report
 * leaves a gap on a page and the card still builds. Static helpers put bio ticks, provenance
 * strings and unix-millisecond stamps into the card's words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Buddies.Data;
using Buddies.Evolution.Organism;
using Buddies.Evolution.Pixels;
using Buddies.UI;

namespace Buddies.Cards
{
    /// <summary>
    /// One buddy's card pages: its row, its saved life and what they say, built into the tabs the
    /// card shows (<see cref="TABS"/>), each a list of <see cref="DSection"/> for a
    /// <see cref="DossierPanel"/> to draw. A tab is built once, when first asked for, and kept.
    /// Reports the instruments draw (brain activity, the home read, the plan) are read once too.
    /// </summary>
    public sealed class Dossier : CardBack.IFileSource
    {
        /// <summary>The card's tabs, in order. The back's panels 1-9 map onto them (CardBackGeo.PanelTab).</summary>
        public static readonly string[] TABS = { "WAR", "VITALS", "MIND", "COGNITION", "GENOME", "HISTORY", "ORIGIN", "HOME", "FAMILY" };

        /// <summary>
        /// The buddy's archive row. It may be null; then E is null too, and the seed, serial and
        /// family rows fall back to empty or generic values.
        /// </summary>
        public readonly EntityRow Row;
        /// <summary>The saved life, or null for a buddy that is only its seed.</summary>
        public readonly Sim Sim;
        /// <summary>The war body the card fights with: the genome's own when it has one, else the seed's.</summary>
        public readonly Entity E;
        /// <summary>The life is running in a vale right now (not a saved copy).</summary>
        public bool Live;

        /// <summary>
        /// The caller sets these after construction. The builders read them only when a tab is
        /// first built, so assigning them after that tab's first Tab call leaves the cached page
        /// without them.
        /// </summary>
        public List<EchoRow> Echoes;
        public BattleRecRow ArenaRec;
        public List<BattleRow> ArenaHistory;
        public Func<string, string> NameLookup;
        public ArchiveStore Store;
        public Func<string, Texture2D> StillOf;

        /// <summary>
        /// Built pages, keyed by tab name; a null name is stored under "".
        /// </summary>
        readonly Dictionary<string, List<DSection>> _tabs = new Dictionary<string, List<DSection>>();
        BrainActivityReport _ba;
        /// <summary>
        /// Each flag means the read was already attempted. It is kept apart from the value because
        /// a read can rightly give null, and null alone could not tell "not asked" from "asked,
        /// nothing".
        /// </summary>
        bool _baRead, _homeRead, _planRead;
        DwellingReport _home;
        HomePlan _plan;

        /// <summary>
        /// Invariant culture keeps the number and date formats the same whatever the device locale.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public Dossier(EntityRow row, Sim sim)
        {
            Row = row;
            Sim = sim;
            // With both a row and a life the body comes from Identity.Prime; with only a row it is
            // generated from the row's id; with no row E is null, even when a life exists.
            E = sim != null && row != null ? Identity.Prime(row, sim)
              : row != null ? Entity.GenerateComplexEntity(row.Id) : null;
        }

        // ------------------------------------------------------------------ reads

        /// <summary>The brain's activity this moment; an empty report without a life.</summary>
        public BrainActivityReport BA
        {
            get
            {
                if (!_baRead)
                {
                    // The flag is set before the read, so a report that throws is not retried on
                    // every later access.
                    _baRead = true;
                    try { _ba = Sim != null ? Reports.BrainActivity(Sim) : null; }
                    catch (Exception e) { Debug.LogWarning("[CARD] brain read: " + e.Message); }
                    // Substituting an empty report means callers such as Cognition and the life
                    // panel can read its fields without null checks.
                    if (_ba == null) _ba = new BrainActivityReport();
                }
                return _ba;
            }
        }

        /// <summary>One chemical level (0..255), 0 without a life.</summary>
        public double Chem(int i)
        {
            // An index outside the array, or a missing array, gives 0 rather than throwing.
            return Sim != null && Sim.Chem != null && i >= 0 && i < Sim.Chem.Length ? Sim.Chem[i] : 0.0;
        }

        /// <summary>The home this life keeps in its vale; null when it never lived in one.</summary>
        public DwellingReport HomeRead()
        {
            if (!_homeRead)
            {
                _homeRead = true;
                // This read is not caught here: Plan and Home wrap HomeRead in try/catch. Because
                // the flag is already set, a read that threw leaves _home null for the rest of
                // this dossier.
                _home = Sim != null ? Reports.Dwelling(Sim) : null;
            }
            return _home;
        }

        /// <summary>The floor plan of its home, or null.</summary>
        public HomePlan Plan()
        {
            if (!_planRead)
            {
                _planRead = true;
                DwellingReport r = null;
                // If HomeRead threw on an earlier call, its flag is set and this now just returns
                // null, so no plan is made.
                try { r = HomeRead(); } catch (Exception) { }
                _plan = r != null ? HomePlan.Of(r) : null;
            }
            return _plan;
        }

        /// <summary>The best friend's name: "" with none yet, null when this buddy keeps no friends (no life).</summary>
        string CardBack.IFileSource.BestFriendName
        {
            get
            {
                // Null and "" differ here: null means no life at all, "" means a life with no best
                // friend yet.
                if (Sim == null) return null;
                SelfReport r = null;
                try { r = Reports.SelfReportOf(Sim); } catch (Exception) { }
                // An invalid report or an empty LovesSeed both read as "no friend yet".
                if (r == null || !r.Valid || string.IsNullOrEmpty(r.LovesSeed)) return "";
                return NameOf(r.LovesSeed);
            }
        }

        string NameOf(string id)
        {
            string n = null;
            // A lookup that throws counts the same as one that found no name.
            if (NameLookup != null) { try { n = NameLookup(id); } catch (Exception) { n = null; } }
            // Fallback when no name is found: for an id such as "a1b2c3d4e5f6" this gives
            // "A1B2C3D4"; a null id or one of 8 characters or fewer gives "A BUDDY".
            return string.IsNullOrEmpty(n) ? (id != null && id.Length > 8 ? id.Substring(0, 8).ToUpperInvariant() : "A BUDDY") : n;
        }

        // ------------------------------------------------------------------ words

        /// <summary>A span of bio time (three ticks a second) in words.</summary>
        public static string Bio(long ticks)
        {
            // Negative spans are shown as zero.
            if (ticks < 0) ticks = 0;
            // Three ticks a second: 270 ticks is 90 s. That is not under 90, so it falls to
            // minutes, 1.5, which Math.Round's default rounding makes "2 min". 600000 ticks is
            // 200000 s, past 48 hours, so it prints "2.3 days".
            double sec = ticks / 3.0;
            if (sec < 90) return Math.Round(sec).ToString(IC) + " s";
            if (sec < 90 * 60) return Math.Round(sec / 60).ToString(IC) + " min";
            if (sec < 48 * 3600) return (sec / 3600).ToString("0.0", IC) + " h";
            return (sec / 86400).ToString("0.0", IC) + " days";
        }

        /// <summary>How a buddy came to its operator, from its row's provenance.</summary>
        public static string HowItCame(string provenance)
        {
            // Provenance is trimmed and lower-cased before matching; null, empty and any unknown
            // value all take the default line.
            switch ((provenance ?? "").Trim().ToLowerInvariant())
            {
                case "born": return "BORN IN YOUR VALE";
                case "starter": case "first": return "YOUR FIRST BUDDY";
                case "market": case "bought": return "BOUGHT ON THE MARKET";
                case "deal": return "THE DEAL OF THE DAY";
                case "curator": return "ADOPTED FROM THE CURATOR";
                case "pack": case "trove": return "FOUND IN A PACK";
                case "showcase": return "FROM THE SHOWCASE";
                case "capsule": case "pb capsule": return "SENT IN A CAPSULE";
                case "web code": return "OPENED FROM A CODE";
                case "cloud": return "BROUGHT BACK FROM THE CLOUD";
                case "wall": return "A PRIZE FROM THE WALL";
                case "dev": return "A TEST BUDDY";
                default: return "RECOVERED FROM THE STATIC";
            }
        }

        // ------------------------------------------------------------------ tabs

        /// <summary>The sections of one tab, built on first ask.</summary>
        public List<DSection> Tab(string name)
        {
            List<DSection> secs;
            // A cached page is returned as the same list instance, so anything that alters it
            // alters what later calls see.
            if (_tabs.TryGetValue(name ?? "", out secs)) return secs;
            secs = new List<DSection>();
            // An unknown or null name matches no case. It still yields an empty list that is
            // dressed and cached.
            switch (name)
            {
                case "WAR": War(secs); break;
                case "VITALS": Vitals(secs); break;
                case "MIND": Mind(secs); break;
                case "COGNITION": Cognition(secs); break;
                case "GENOME": Genome(secs); break;
                case "HISTORY": History(secs); break;
                case "ORIGIN": Origin(secs); break;
                case "HOME": Home(secs); break;
                case "FAMILY": Family(secs); break;
            }
            // Dress runs once per page, on the finished section list, before the list is cached.
            CardInk.Dress(secs);
            _tabs[name ?? ""] = secs;
            return secs;
        }

        static Color Hx(string h) { return CardFacts.Hex(h); }

        /// <summary>A tab that needs a life says so when the buddy has none.</summary>
        bool NoLife(List<DSection> secs, string what)
        {
            // Returns true after adding a notice section; every caller must then return at once,
            // because its later lines use Sim without null checks.
            if (Sim != null) return false;
            secs.Add(new DSection { Title = what, Accent = Hx("#9fbbe6") }
                .Text("This buddy is its seed alone: no life of its own has been lived yet, so there is nothing here to read."));
            return true;
        }

        void War(List<DSection> secs)
        {
            var top = new DSection { Title = "IN BATTLE", Accent = Hx("#ff8a6a") };
            // The WAR page instrument always comes first, before any stats or record.
            top.PageInstrument(Life.PageInstruments.WAR);
            secs.Add(top);
            if (E != null && E.Stats != null)
            {
                var st = new DSection { Title = "THE SIX", Accent = Hx("#ffd23f") };
                Stats s = E.Stats;
                // Stats are read as bytes: a bar shows value/255, so an ATK of 128 fills about
                // half its gauge.
                st.Gauge("HP", s.Hp / 255.0, CardFacts.StatInk("hp"), s.Hp.ToString(IC));
                st.Gauge("ATK", s.Atk / 255.0, CardFacts.StatInk("atk"), s.Atk.ToString(IC));
                st.Gauge("DEF", s.Def / 255.0, CardFacts.StatInk("def"), s.Def.ToString(IC));
                st.Gauge("SPD", s.Spd / 255.0, CardFacts.StatInk("spd"), s.Spd.ToString(IC));
                st.Gauge("INT", s.Int / 255.0, CardFacts.StatInk("int"), s.Int.ToString(IC));
                st.Gauge("SPR", s.Spr / 255.0, CardFacts.StatInk("spr"), s.Spr.ToString(IC));
                secs.Add(st);
            }
            if (E != null && E.Moves != null)
            {
                var mv = new DSection { Title = "ITS MOVES", Accent = Hx("#c6a8ff") };
                // CardInk.SLOT_WORDS is indexed by the same position as this array, so the two
                // must stay in the same order. Empty slots are skipped and their words are not
                // shown.
                string[] slots = { "basic", "heavy", "tactical", "ultimate", "guard" };
                for (int i = 0; i < slots.Length; i++)
                {
                    Move m = E.Moves.Get(slots[i]);
                    if (m == null) continue;
                    mv.Row(CardInk.SLOT_WORDS[i], m.Name + "  -  " + m.Power.ToString(IC) + " power, " + m.Accuracy.ToString(IC) + "% sure"
                        + (string.IsNullOrEmpty(m.Element) ? "" : ", " + m.Element.ToUpperInvariant()));
                }
                if (E.Moves.Passive != null) mv.Row("TRAIT", E.Moves.Passive.Name);
                secs.Add(mv);
            }
            var ar = new DSection { Title = "IN THE ARENA", Accent = Hx("#4ff0c0") };
            BattleRecRow rec = ArenaRec;
            // A record with zero battles is treated the same as no record.
            if (rec == null || rec.Battles == 0) ar.Text("It has not fought in the arena yet.");
            else
            {
                ar.Row("LEVEL", rec.Level.ToString(IC));
                // The draws part appears only when there is at least one draw.
                ar.Row("RECORD", rec.Wins + " WON  -  " + rec.Losses + " LOST" + (rec.Draws > 0 ? "  -  " + rec.Draws + " DRAWN" : ""));
                if (rec.BestStreak > 1) ar.Row("BEST STREAK", rec.BestStreak.ToString(IC));
                if (rec.BitsEarned > 0) ar.Row("BITS WON", rec.BitsEarned.ToString("#,0", IC));
            }
            if (ArenaHistory != null)
                foreach (BattleRow b in ArenaHistory)
                {
                    string vs = string.IsNullOrEmpty(b.RivalName) ? "A RIVAL" : b.RivalName.ToUpperInvariant();
                    // "won" gets an up mark in green; "lost" and "forfeit" get a down mark; any
                    // other result gets a dot. Every result that is not a win is drawn in red.
                    ar.Mark((b.Result ?? "").ToUpperInvariant() + " AGAINST " + vs,
                        b.Result == "won" ? DSection.UP : b.Result == "lost" || b.Result == "forfeit" ? DSection.DOWN : DSection.DOT,
                        b.Result == "won" ? Hx("#46e08a") : Hx("#ff5d6c"), When(b.At));
                }
            secs.Add(ar);
        }

        void Vitals(List<DSection> secs)
        {
            if (NoLife(secs, "ITS BODY")) return;
            // The life panel item is drawn by DossierPanel.LifePanel, which samples the live body.
            secs.Add(new DSection { Title = "ITS BODY, LIVE", Accent = Hx("#46e08a") }.LifePanel());
            var body = new DSection { Title = "SYSTEMS", Accent = Hx("#53e6ff") };
            body.Instrument("body");
            body.Instrument("energy");
            secs.Add(body);
            // BA is never null, so only its M31 health part needs a null check.
            HealthReport h = BA.M31;
            var hs = new DSection { Title = "HEALTH", Accent = Hx("#ff7ad6") };
            if (h == null || !h.Open) hs.Text("Its reserve and its immune system have not opened yet.");
            else
            {
                // The reserve label checks Fed first, so a fed buddy reads "building" even while
                // mobilising; otherwise "falling" needs Mobilising above 0.01.
                hs.Gauge("RESERVE", h.Reserve / 255.0, Hx("#46e08a"), h.Fed ? "building" : h.Mobilising > 0.01 ? "falling" : "steady");
                hs.Gauge("IMMUNE", h.Capacity / 255.0, Hx("#4ff0c0"), h.Load > 0.02 ? "fighting something" : "clear");
                hs.Row("ILLNESSES KNOWN", h.Known.ToString(IC));
            }
            // Sim is non-null here because NoLife returned false.
            hs.Row("ALIVE", Sim.Alive ? "YES" : "ITS LIFE HAS ENDED");
            hs.Row("AGE", CardFacts.PlainStage(Stage()));
            secs.Add(hs);
        }

        void Mind(List<DSection> secs)
        {
            if (NoLife(secs, "ITS MIND")) return;
            var m = new DSection { Title = "ITS BRAIN", Accent = Hx("#c06cff") };
            m.Instrument("holo");
            m.Instrument("cortex");
            secs.Add(m);
            SelfReport r = null;
            // A report that throws is treated like one that is not valid yet.
            try { r = Reports.SelfReportOf(Sim); } catch (Exception) { }
            var self = new DSection { Title = "WHAT IT KNOWS OF ITSELF", Accent = Hx("#ff7ad6") };
            if (r == null || !r.Valid) self.Text("It has not come to know itself yet.");
            else
            {
                self.Row("GOOD AT", Consoles.SelfPlain.GoodAt(r));
                // NameOf is handed over so the seed ids of loved and feared buddies show as names.
                self.Row("LOVES", Consoles.SelfPlain.Loves(r, NameOf));
                self.Row("BELONGS", Consoles.SelfPlain.Belongs(r));
                self.Row("AFRAID OF", Consoles.SelfPlain.Afraid(r, NameOf));
            }
            secs.Add(self);
        }

        void Cognition(List<DSection> secs)
        {
            if (NoLife(secs, "HOW IT THINKS")) return;
            var c = new DSection { Title = "HOW IT LEARNS", Accent = Hx("#53e6ff") };
            c.Instrument("learn");
            secs.Add(c);
            var d = new DSection { Title = "ITS DAY", Accent = Hx("#ffd23f") };
            d.Instrument("rhythm");
            d.Instrument("orbit");
            BrainActivityReport ba = BA;
            // When the brain read failed, BA is the empty report, so these rows show its default
            // values, and an empty action name reads "resting".
            d.Row("CELLS", ba.NeuronCount.ToString("#,0", IC));
            d.Row("DOING", string.IsNullOrEmpty(ba.ActionName) ? "resting" : ba.ActionName);
            secs.Add(d);
        }

        void Genome(List<DSection> secs)
        {
            var g = new DSection { Title = "ITS GENES", Accent = Hx("#4ff0c0") };
            g.PageInstrument(Life.PageInstruments.GENOME);
            // A life without a diploid genome is treated like no life: its look and moves come
            // from the seed key alone.
            if (Sim == null || Sim.Diploid == null) g.Text("A seed buddy: its look and its moves come from its seed key alone.");
            else
            {
                g.Row("GENERATION", Sim.Diploid.Generation.ToString(IC));
                g.Row("EDITION", DiploidGenome.EDITION.ToString(IC));
                RarityReport rr = null;
                // Rarity is optional: a throw or an invalid report only drops the RARITY row.
                try { rr = Identity.Rarity(Sim); } catch (Exception) { }
                if (rr != null && rr.Valid) g.Row("RARITY", rr.Name.ToUpperInvariant());
            }
            secs.Add(g);
            var k = new DSection { Title = "ITS KEY", Accent = Hx("#ffd23f") };
            // Long seed ids are cut to 16 characters plus "...".
            if (Row != null) k.Row("SEED", Row.Id.Length > 16 ? Row.Id.Substring(0, 16) + "..." : Row.Id);
            // Row returns the section, so FORM and MATERIAL chain; a null form or material shows
            // empty.
            if (E != null) k.Row("FORM", (E.FormFactor ?? "").ToUpperInvariant()).Row("MATERIAL", (E.Materiality ?? "").ToUpperInvariant());
            secs.Add(k);
        }

        void History(List<DSection> secs)
        {
            var h = new DSection { Title = "ITS LIFE", Accent = Hx("#9fbbe6") };
            h.PageInstrument(Life.PageInstruments.HISTORY);
            if (Sim != null && Sim.LifeLog != null && Sim.LifeLog.Count > 0)
            {
                // Shows at most the last 12 entries, newest first: with 30 entries, from is 18 and
                // indexes 29 down to 18 are shown.
                int from = Math.Max(0, Sim.LifeLog.Count - 12);
                for (int i = Sim.LifeLog.Count - 1; i >= from; i--)
                {
                    LifeLogEntry e = Sim.LifeLog[i];
                    // Each entry's age is the bio clock now minus the entry's tick, written in
                    // words by Bio.
                    h.Mark(UI.Words.Shown(e.Note), e.Kind == "death" ? DSection.DOWN : e.Kind == "milestone" ? DSection.UP : DSection.DOT,
                        e.Kind == "death" ? Hx("#ff5d6c") : Hx("#9fbbe6"), Bio(Sim.Clocks.Bio - e.T) + " ago");
                }
            }
            else h.Text(Sim == null ? "Its story begins when its first life does." : "Nothing has happened to it yet.");
            // Only an ended life offers rebirth. The third argument is the confirm text, which
            // makes DossierPanel ask for a second tap before it raises "rebirth".
            if (Sim != null && !Sim.Alive)
                h.Button("BEGIN A NEW LIFE", "rebirth", "TAP AGAIN - ITS ENDED LIFE IS KEPT AS AN ECHO");
            secs.Add(h);
            if (Echoes != null && Echoes.Count > 0)
            {
                var ec = new DSection { Title = "ITS ECHOES", Accent = Hx("#c6a8ff") };
                foreach (EchoRow e in Echoes)
                    ec.Entry((e.Name ?? "").ToUpperInvariant(), e.Days + " DAYS", -1, Hx("#c6a8ff"),
                        (string.IsNullOrEmpty(e.Cause) ? e.Reason ?? "" : e.Cause) + "  -  " + When(e.At));
                secs.Add(ec);
            }
        }

        void Origin(List<DSection> secs)
        {
            var o = new DSection { Title = "WHERE IT CAME FROM", Accent = Hx("#ffce4a") };
            o.PageInstrument(Life.PageInstruments.ORIGIN);
            // The origin story is told from the facts gathered by Facts, once, when the tab is
            // first built.
            OriginTale tale = OriginStory.Tell(Facts());
            if (tale.Story != null) foreach (string p in tale.Story) o.Prose(p);
            secs.Add(o);
            if (tale.Where != null && tale.Where.Length > 0)
            {
                var w = new DSection { Title = "ITS RECORD", Accent = Hx("#9fbbe6") };
                foreach (OriginLine l in tale.Where) w.Text(l.Text);
                secs.Add(w);
            }
        }

        /// <summary>What the origin story is told from.</summary>
        OriginFacts Facts()
        {
            var f = new OriginFacts();
            if (Row != null)
            {
                // A missing rarity reads as "Common"; other missing row fields become "".
                f.Id = Row.Id; f.Name = BuddyName.Upper(Row.Name, Row.Id); f.Rarity = Row.Rarity ?? "Common";
                f.Kind = Row.Classification ?? ""; f.Provenance = Row.Provenance ?? "";
                f.Tier = ArchiveTheme.RarityIndex(Row.Rarity);
                // The serial is taken from the first 8 characters of the id: "abcd1234..." becomes
                // "0xABCD-1234". Shorter ids give no serial.
                f.Serial = Row.Id.Length >= 8 ? "0x" + Row.Id.Substring(0, 4).ToUpperInvariant() + "-" + Row.Id.Substring(4, 4).ToUpperInvariant() : "";
            }
            if (E != null)
            {
                f.Form = E.FormFactor ?? ""; f.Place = CardFacts.PlaceName(E.Biome);
                // The ultimate is named only when the body also has combat data.
                if (E.Combat != null && E.Moves != null && E.Moves.Ultimate != null) { f.Ultimate = E.Moves.Ultimate.Name; f.UltElement = E.Moves.Ultimate.Element ?? ""; }
                if (E.Moves != null && E.Moves.Passive != null) f.Trait = E.Moves.Passive.Name;
                // The story's Element is the heavy move's element.
                if (E.Moves != null && E.Moves.Heavy != null) { f.Special = E.Moves.Heavy.Name; f.SpecialElement = E.Moves.Heavy.Element ?? ""; f.Element = f.SpecialElement; }
                if (E.Stats != null) f.Strong = Strongest(E.Stats);
            }
            if (Sim != null)
            {
                // Species marks a life with a diploid genome; seed-only lives and missing lives
                // leave it unset.
                f.Species = Sim.Diploid != null;
                f.Alive = Sim.Alive;
                if (Sim.Diploid != null)
                {
                    f.Gen = Sim.Diploid.Generation;
                    BirthRecord b = Sim.Diploid.Birth;
                    if (b != null)
                    {
                        // Parents are named through NameOf, so an unknown id shows as its
                        // uppercase prefix.
                        if (!string.IsNullOrEmpty(b.CarrierId)) f.Mother = NameOf(b.CarrierId);
                        if (!string.IsNullOrEmpty(b.SireId)) f.Father = NameOf(b.SireId);
                    }
                }
            }
            return f;
        }

        static string Strongest(Stats s)
        {
            string[] k = { "hp", "atk", "def", "spd", "int", "spr" };
            int[] v = { s.Hp, s.Atk, s.Def, s.Spd, s.Int, s.Spr };
            int b = 0;
            // A strict greater-than keeps the first of equal stats: with HP and ATK both highest,
            // "hp" wins.
            for (int i = 1; i < v.Length; i++) if (v[i] > v[b]) b = i;
            return k[b];
        }

        void Home(List<DSection> secs)
        {
            // The header is added before the NoLife check, so a seed buddy still shows the HOME
            // page instrument above the notice.
            var top = new DSection { Title = "WHERE IT LIVES", Accent = Hx("#46e08a") };
            top.PageInstrument(Life.PageInstruments.HOME);
            secs.Add(top);
            if (NoLife(secs, "ITS HOME")) return;
            DwellingReport r = null;
            try { r = HomeRead(); } catch (Exception) { }
            var f = new HomeText.Facts
            {
                Alive = Sim.Alive, R = r, StageIdx = Sim.LifeStageIdx, Log = Sim.LifeLog, NameOf = NameOf,
            };
            // Valence is optional; if it fails, HomeText gets the facts without it.
            try { f.Valence = Reports.ValenceReport(Sim); } catch (Exception) { }
            foreach (HomeText.Part p in HomeText.Parts(f))
            {
                var s = new DSection { Title = p.Title, Accent = HomeHue(p.Hue) };
                foreach (HomeText.Line l in p.Lines)
                    switch (l.Kind)
                    {
                        case HomeText.K_ROW: s.Row(l.Label.ToUpperInvariant(), l.Value); break;
                        // Home gauges use their section's accent, not a colour per stat.
                        case HomeText.K_GAUGE: s.Gauge(l.Label.ToUpperInvariant(), l.G, s.Accent, l.Value); break;
                        // A plan line carries no text: it places the "plan" instrument in its
                        // section.
                        case HomeText.K_PLAN: s.Instrument("plan"); break;
                        default: s.Prose(l.Value); break;
                    }
                secs.Add(s);
            }
        }

        /// <summary>
        /// Any hue HomeText sends that is not listed here gets the default colour.
        /// </summary>
        static Color HomeHue(int hue)
        {
            switch (hue)
            {
                case HomeText.HUE_HOME: return Hx("#46e08a");
                case HomeText.HUE_PLAN: return Hx("#53e6ff");
                case HomeText.HUE_THINGS: return Hx("#ffd23f");
                case HomeText.HUE_BED: return Hx("#c6a8ff");
                case HomeText.HUE_TASTE: return Hx("#ff8a6a");
                case HomeText.HUE_LIFE: return Hx("#ff7ad6");
                default: return Hx("#4ff0c0");
            }
        }

        void Family(List<DSection> secs)
        {
            var s = new DSection { Title = "ITS FAMILY", Accent = Hx("#ff7ad6") };
            var t = new FamilyTree();
            t.Self = Node(Row != null ? Row.Id : "", "THIS BUDDY");
            DiploidGenome d = Sim != null ? Sim.Diploid : null;
            t.Gen = d != null ? d.Generation : 0;
            BirthRecord b = d != null ? d.Birth : null;
            // A buddy counts as a founder only when its birth record names neither a carrier nor a
            // sire; with no life or no record it is a founder too.
            bool hasMum = b != null && !string.IsNullOrEmpty(b.CarrierId), hasDad = b != null && !string.IsNullOrEmpty(b.SireId);
            t.Founder = !hasMum && !hasDad;
            if (hasMum) t.Parents[0] = Node(b.CarrierId, "MOTHER");
            if (hasDad) t.Parents[1] = Node(b.SireId, "FATHER");
            // For parent slot p (0 is the mother, 1 the father), that parent's own parents go to
            // Grand[2p] and Grand[2p+1], so the mother's side fills 0 and 1 and the father's side
            // 2 and 3.
            for (int p = 0; p < 2; p++)
            {
                FamilyNode par = t.Parents[p];
                // Only parents held in the store are opened, and a failed load just leaves that
                // side's grandparents empty.
                if (par == null || !par.Held || Store == null) continue;
                try
                {
                    Sim ps = Store.LoadLife(Store.Get(par.Id));
                    BirthRecord pb = ps != null && ps.Diploid != null ? ps.Diploid.Birth : null;
                    if (pb == null) continue;
                    if (!string.IsNullOrEmpty(pb.CarrierId)) t.Grand[p * 2] = Node(pb.CarrierId, "GRANDMOTHER");
                    if (!string.IsNullOrEmpty(pb.SireId)) t.Grand[p * 2 + 1] = Node(pb.SireId, "GRANDFATHER");
                }
                catch (Exception) { }
            }
            if (Store != null && Row != null)
            {
                List<string> kids = Store.ChildrenOf(Row.Id);
                for (int i = 0; i < kids.Count; i++)
                {
                    // Children past MAX_KIDS are not added as nodes; the count left over goes to
                    // MoreKids instead.
                    if (t.Kids.Count >= FamilyTree.MAX_KIDS) { t.MoreKids = kids.Count - FamilyTree.MAX_KIDS; break; }
                    t.Kids.Add(Node(kids[i], "CHILD"));
                }
            }
            // Make is called only after every node is placed.
            t.Make();
            s.Tree(t);
            if (t.Founder) s.Text("The first of its line - grown from its seed.");
            secs.Add(s);
        }

        FamilyNode Node(string id, string role)
        {
            // A held buddy is named from its store row; otherwise NameOf gives a name or the id
            // fallback.
            EntityRow r = Store != null && !string.IsNullOrEmpty(id) ? Store.Get(id) : null;
            string name = r != null ? BuddyName.Upper(r.Name, r.Id) : NameOf(id);
            return new FamilyNode
            {
                Id = id ?? "", Name = name, Short = name.Length > 10 ? name.Substring(0, 10) : name,
                Role = role, Held = r != null, Gen = -1,
            };
        }

        string Stage()
        {
            int i = Sim != null ? Sim.LifeStageIdx : -1;
            // An ended life always reads "deceased", whatever its stage index.
            if (Sim != null && !Sim.Alive) return "deceased";
            // A missing life, or an index outside Norvanor.LIFE_STAGES, gives "".
            return i >= 0 && i < Norvanor.LIFE_STAGES.Length ? Norvanor.LIFE_STAGES[i] : "";
        }

        static string When(long ms)
        {
            // Zero and negative stamps mean "no time", shown as empty. Other stamps become a local
            // date such as "2024-03-05".
            if (ms <= 0) return "";
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd", IC);
        }
    }
}
