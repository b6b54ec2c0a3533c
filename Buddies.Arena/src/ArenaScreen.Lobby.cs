using System;
using System.Collections.Generic;
using System.Linq;
using Buddies.Arena.Kit;
using Buddies.Arena.Stage;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Arena
{
    /// <summary>THE ARENA lobby: deck slots, stims and doctrine, the rival and
    /// its team, the wager and the engage button. Everything here is code - no
    /// Unity UI assets.</summary>
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        // =========================================================================
        private void DeckSlot(Rect r, int i, float s, Palette P)
        {
            r = UiLayout.Place(UiSchema.LobbySlot, r, UiAnchor.TopLeft);
            string seed = i < _pick.Seeds.Count ? _pick.Seeds[i] : null;
            bool ally = seed != null && i < _pick.Ally.Count && _pick.Ally[i];
            bool inDeck = seed != null && i < _deck.Count && _deck[i] == seed;
            Entity e = seed != null ? Ent(seed) : null;
            Color border = e != null ? ArchiveTheme.Rarity(e.Rarity) : P.Border;
            UIKit.DrawPanel(r, A(P.Deep, 0.92f), A(border, e != null ? 0.85f : 0.5f), UiSchema.LobbySlot, 9, 2f);

            // THE NATIVE BUDDY FILLS THE POCKET: the still takes the slot above
            // a name band inset along the bottom edge.
            Rect still = new Rect(r.x + 3f * s, r.y + 3f * s, r.width - 6f * s, r.height - 32f * s);
            if (seed != null)
            {
                Texture2D art = _stills != null ? _stills.Get(seed) : null;
                if (art != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(still, art, ScaleMode.ScaleToFit);
            }
            else Label(still, "EMPTY", _sTinyC, A(P.Dim, 0.6f));
            Rect band = new Rect(r.x + 2f * s, r.yMax - 29f * s, r.width - 4f * s, 27f * s);
            Fill(band, A(P.Deep, 0.9f));
            Label(new Rect(band.x, band.y, band.width, 13f * s), _slotTag[i] ?? "", _sTinyC,
                inDeck ? P.Teal : (ally ? P.Teal : P.Dim));
            FitLabel(new Rect(band.x + 3f * s, band.y + 13f * s, band.width - 6f * s, 13f * s), _slotLbl[i] ?? "", _sTinyC,
                inDeck ? P.Ink : A(P.Ink, 0.75f));

            if (seed != null && !ally && Resting(seed))
            {
                // RESTED KEEPS ITS RECOVERING SHADE over the whole still, with
                // the seconds left under it.
                Fill(still, new Color(0.35f, 0.02f, 0.05f, 0.55f));
                Label(new Rect(still.x, still.center.y - 16f * s, still.width, 14f * s), "RESTING", _sTinyC, P.Red);
                // Remaining milliseconds round up to whole seconds, so 1500 ms shows 2 and never 0
                // while still resting; the cast is capped at ushort.MaxValue.
                Label(new Rect(still.x, still.center.y, still.width, 16f * s),
                    HS(10, (int)Mathf.Min(ushort.MaxValue, (RestLeft(seed) + 999) / 1000), 0, 0), _sMidC, P.Ink);
            }

            // Tapping opens the picker on this slot - the grid IS the roster now,
            // so each slot picks for itself.
            if (UIKit.Button(r, "", GUIStyle.none) && Guide.Allows("arena.lobby.deck"))
            {
                if (_deckLock) { Banner("DECK LOCKED - unlock it to edit"); Sfx.Play("error"); return; }
                _picker = true; _pickSlot = i; _pickY = 0f; _pickFling.Stop();
                Sfx.Play("click");
            }
        }

        /// <summary>The kit picker's slot labels, built only when the pick
        /// changes (tracked by _pickVer) instead of every frame.</summary>
        private void SlotLabels()
        {
            // The length check forces the first build even when both versions start equal, since
            // the title is empty until built once.
            if (_slotsVer == _pickVer && _deckTitle.Length > 0) return;
            _slotsVer = _pickVer;
            int cap = _def.Cap;
            // With cap 4 and 6 buddies in the deck the title reads "DECK  4 / 4   +2 BENCHED"; the
            // count shown never exceeds the cap.
            _deckTitle = cap == 1 ? "ONE BUDDY FIGHTS"
                : "DECK  " + N(Mathf.Min(_deck.Count, cap)) + " / " + N(cap) +
                  (_deck.Count > cap ? "   +" + N(_deck.Count - cap) + " BENCHED" : "");
            for (int i = 0; i < _slotLbl.Length; i++)
            {
                string seed = i < _pick.Seeds.Count ? _pick.Seeds[i] : null;
                bool ally = seed != null && i < _pick.Ally.Count && _pick.Ally[i];
                bool inDeck = seed != null && i < _deck.Count && _deck[i] == seed;
                // An empty slot is tagged only at index 0, as LEAD. A filled non-ally slot not
                // matching the deck at that index reads AUTO, except slot 0, which always reads
                // LEAD.
                string tag = seed == null ? (i == 0 ? "LEAD" : "") : ally ? "ALLY"
                    : (inDeck ? (i == 0 ? "LEAD" : "#" + N(i + 1)) : (i == 0 ? "LEAD" : "AUTO"));
                Entity e = seed != null ? Ent(seed) : null;
                _slotTag[i] = tag;
                _slotLbl[i] = e != null ? BuddyName.Upper(e) : "";
            }
        }

        // ---- decks + stims + doctrine --------------------------------

        private void SaveCurrentDeck()
        {
            List<string> seeds = _deck.Count > 0
                ? _deck.ToList()
                : Enumerable.Where(_pick.Seeds, (sd, i) => !_pick.Ally[i]).ToList();
            // The deck is named from the current count plus one, and DecksChanged runs even when
            // the save fails, before the error banner.
            string err = _store.SaveArenaDeck("DECK " + (DecksCount() + 1), seeds);
            DecksChanged();
            if (err != null) { Banner(err.ToUpperInvariant()); Sfx.Play("error"); return; }
            Banner("DECK SAVED - " + seeds.Count + " BUDDIES"); Sfx.Play("confirm");
        }

        private void StimsAndDoctrine(Rect r, float s, Palette P)
        {
            float x = r.x;
            float span = 0f;
            // Visible width of the stim row alone; each pill's width is measured
            // again only when its count or the scale changes.
            for (int k = 0; k < Stims.All.Length && k < _stimW.Length; k++)
            {
                int n = StimN(Stims.All[k]);
                // A cached width is reused until that stim's count changes or the scale version
                // (_stFor) moves. The scale stamp is refreshed only after the loop, so every pill
                // is remeasured on a scale change.
                if (_stimWN[k] != n || _stimWFor != _stFor) { _stimWN[k] = n; _stimW[k] = TextW(_sTinyC, HS(14 + k, n)) + 14f * s; }
                // Only pills that will be drawn count towards the span: ones with stock, or the
                // selected one even at zero.
                if (n > 0 || _stim == Stims.All[k]) span += _stimW[k] + 6f * s;
            }
            _stimWFor = _stFor;
            // The doctrine chip gets whatever the stims leave, held between 120 and 190 scaled
            // units, so it always has room.
            float dw = Mathf.Clamp(r.width - span, 120f * s, 190f * s);
            Rect doct = UiLayout.Place(UiSchema.LobbyDoctrine, new Rect(r.xMax - dw, r.y, dw, r.height), UiAnchor.TopRight);

            int pills = 0;
            foreach (string stim in Stims.All)
            {
                int n = StimN(stim);
                if (n <= 0 && _stim != stim) continue;
                pills++;
                int stimIndex = Array.IndexOf(Stims.All, stim);
                string text = HS(14 + stimIndex, n);
                float w = stimIndex < _stimW.Length ? _stimW[stimIndex] : (TextW(_sTinyC, text) + 14f * s);
                // Pills that would run into the doctrine chip are dropped along with everything
                // after them; pills already counted stay counted, so the empty-row copy does not
                // show.
                if (x + w > doct.x - 6f * s) break;
                Rect pill = UiLayout.Place(UiSchema.LobbyStim, new Rect(x, r.y, w, r.height), UiAnchor.TopLeft);
                bool on = _stim == stim;
                UIKit.DrawPanel(pill, on ? A(P.Teal, 0.32f) : P.Deep, on ? P.Teal : P.Border,
                    UiSchema.LobbyStim, 8f, on ? 2f : 1.5f, on ? 5f : 0f);
                Label(pill, text, _sTinyC, on ? P.Ink : P.Dim);
                if (UIKit.Button(pill, "", GUIStyle.none) && Guide.Allows("arena.lobby.deck"))
                {
                    _stim = on ? null : stim;
                    _store.SetPref("arena_stim", _stim ?? "");
                    Sfx.Play("toggle");
                    // The banner NAMES the chosen stim, so choosing one visibly
                    // changes something.
                    if (_stim != null) Banner(Stims.Name(stim) + " READY FOR YOUR LEAD - "
                        + Stims.Desc(stim).ToUpperInvariant());
                }
                x += w + 6f * s;
            }
            // An empty row explains what stims are; the doctrine chip never goes
            // missing - the stim copy yields first.
            if (pills == 0)
            {
                // If the long explanation is wider than the gap before the chip, the shorter text
                // is used.
                float copyW = doct.x - r.x - 6f * s;
                Label(new Rect(r.x, r.y, copyW, r.height),
                    TextW(_sTiny, "STIMS: boosts you find when recovering buddies") <= copyW
                        ? "STIMS: boosts you find when recovering buddies" : "NO STIMS YET", _sTiny, A(P.Dim, 0.8f));
            }

            // DOCTRINE - one chip that opens the doctrine sheet.
            Doctrine dc = Doctrines.Of(_doctrine);
            // Doctrines are loaded lazily the first time the chip is drawn.
            if (_docOpen == null) RefreshDoctrines();
            int earned = _docEarned;
            UIKit.DrawPanel(doct, dc != null ? A(P.Gold, 0.22f) : P.Deep, dc != null ? P.Gold : P.Border, UiSchema.LobbyDoctrine, 8f, dc != null ? 2f : 1.5f);
            FitLabel(new Rect(doct.x + 4f * s, doct.y, doct.width - 8f * s, doct.height), dc != null ? DoctrineChip(dc)
                : (earned > 0 ? "CHOOSE A DOCTRINE" : "NO DOCTRINE YET"), _sTinyC,
                dc != null ? P.Gold : (earned > 0 ? P.Teal : P.Dim));
            if (UIKit.Button(doct, "", GUIStyle.none) && Guide.Allows("arena.lobby.deck"))
            {
                _doctrineSheet = true; Sfx.Play("toggle");
            }
        }

        /// <summary>THE CHIP TEXT, memoised per doctrine.</summary>
        private string DoctrineChip(Doctrine d)
        {
            // The cache compares by reference, so a different Doctrine instance with the same name
            // rebuilds the string.
            if (!ReferenceEquals(_chipFor, d)) { _chipFor = d; _chipS = "DOCTRINE  " + d.Name; }
            return _chipS;
        }

        // ---- the rival and its deck ----------------------------------

        /// <summary>THE RIVAL ZONE: kind picker, who you face, then the rival's
        /// team row, the turf line and the season line.</summary>
        private void RivalBlock(Rect zone, float cardH, bool season, float s, Palette P)
        {
            zone = UiLayout.Place(UiSchema.LobbyRival, zone, UiAnchor.TopLeft);
            ZoneWidths();
            Color ink = RivalInk(P);
            float ty = ZonePlate(zone, UiSchema.LobbyRival, ink, ZoneRival, _zoneRivalW, s, P);
            Rect body = new Rect(zone.x + 8f * s, zone.y + 8f * s, zone.width - 16f * s, zone.height - 16f * s);
            float y = body.y;
            // The kind select starts to the right of the zone plate's title.
            float selTop = ty + 8f * s;
            if (Online && Land)
            {
                // LAND ONLY: the offline and online kinds share the row, half
                // each.
                float rcol = (body.xMax - selTop - 10f * s) * 0.5f;
                RivalKinds(new Rect(selTop, y, rcol, ZoneHead * s), s, P);
                RivalKindsOnline(new Rect(selTop + rcol + 10f * s, y, rcol, ZoneHead * s), s, P);
                y += ZoneHead * s;
            }
            else
            {
                RivalKinds(new Rect(selTop, y, body.xMax - selTop, ZoneHead * s), s, P);
                y += ZoneHead * s;
                if (Online)
                {
                    y += 6 * s;
                    // The online kinds get their own row under the offline ones.
                    RivalKindsOnline(new Rect(selTop, y, body.xMax - selTop, ZoneHead * s), s, P);
                    y += ZoneHead * s;
                }
            }
            y += 6 * s;

            if (RivalHiddenNow)
            {
                // A hidden rival gets its own plate instead of the card.
                RivalHiddenBlock(new Rect(body.x, y, body.width, body.yMax - y), cardH, s, P);
                return;
            }

            // The card always lands below the kind rows, whose height depends on Online and Land
            // above.
            Rect cr = UiLayout.Place(UiSchema.LobbyRivalCard, new Rect(body.x, y, body.width, cardH), UiAnchor.TopLeft);
            string title = _def.Survival ? "THE CHAIN'S FIRST FOE" : _rivalKind == "daily" ? "TODAY'S RIVAL"
                : _rivalKind == "mirror" ? "YOUR MIRROR" : "A WANDERING RIVAL";
            FighterCard(cr, _rivalSeed, _rivalE, title, false, s, P);
            if (UIKit.Button(cr, "", GUIStyle.none)) { _compare = true; Sfx.Play("toggle"); } // the two-card read
            y += cardH;

            if (_def.Cap > 1)
            {
                y += 6 * s;
                // Each mini is at most 40 units wide, shrinking so Cap minis plus 4-unit gaps fit
                // the body width. With Cap 3 on a 100-wide body that is (100 - 8) / 3, about 30.7.
                float mw = Mathf.Min(40f * s, (body.width - (_def.Cap - 1) * 4 * s) / _def.Cap);
                for (int i = 0; i < _rivalTeam.Count; i++)
                {
                    Rect mr = UiLayout.Place(UiSchema.LobbyMini, new Rect(body.x + i * (mw + 4 * s), y, mw, 40f * s), UiAnchor.TopLeft);
                    Entity me = Ent(_rivalTeam[i]);
                    // The first rival member gets a full-strength, thicker rim to mark it as the
                    // lead.
                    UIKit.DrawPanel(mr, A(P.Deep, 0.9f), A(ArchiveTheme.Rarity(me.Rarity), i == 0 ? 1f : 0.6f), UiSchema.LobbyMini, 6, i == 0 ? 2f : 1f);
                    Texture2D still = _stills != null ? _stills.Get(_rivalTeam[i]) : null;
                    if (still != null && Event.current.type == EventType.Repaint)
                        GUI.DrawTexture(new Rect(mr.x + 2 * s, mr.y + 2 * s, mr.width - 4 * s, mr.height - 4 * s), still, ScaleMode.ScaleToFit);
                    Label(new Rect(mr.x + 2 * s, mr.y, 14f * s, 12f * s), N(i + 1), _sTiny, P.Dim);
                }
                y += 40f * s;
            }

            SeasonLines();
            y += 6 * s;
            // Turf on its own line below the rival's team, never inline with it.
            FitLabel(new Rect(body.x, y, body.width, 14f * s), _turfLine, _sTinyC,
                _turfFeatured ? P.Gold : ArenaStageAccent(Turf.ThemeOf(_rivalSeed)));
            y += 16f * s;
            if (season) FitLabel(new Rect(body.x, y, body.width, 14f * s), _seasonLine, _sTinyC, P.Dim);
        }

        /// <summary>The three casts: daily (fixed), mirror (yours), wild (random).</summary>
        private void RivalKinds(Rect r, float s, Palette P)
        {
            r = UiLayout.Place(UiSchema.LobbyKinds, r, UiAnchor.TopLeft);
            float bw = (r.width - 12f * s) / 3f;
            Color ink = RivalInk(P);
            for (int i = 0; i < 3; i++)
            {
                Rect b = new Rect(r.x + i * (bw + 6f * s), r.y, bw, r.height);
                bool on = _rivalKind == KINDS[i];
                UIKit.DrawPanel(b, on ? A(ink, 0.3f) : P.Deep, on ? ink : P.Border, UiSchema.LobbyKinds, 10, 2f, lip: 2f);
                FitLabel(new Rect(b.x + 3f * s, b.y, b.width - 6f * s, b.height), KIND_LBL[i], _sMidC, on ? P.Ink : P.Dim);
                if (UIKit.Button(b, "", GUIStyle.none))
                {
                    // Reopening the current random kind always rolls again;
                    // switching to a fixed cast scouts it once.
                    if (!on || KINDS[i] == "random")
                    {
                        if (Guide.Allows("arena.lobby.rival")) { _rivalKind = KINDS[i]; if (_rivalKind == "random") Reroll(); else ScoutRival(); Sfx.Play("toggle"); }
                    }
                }
            }
        }

        private static Color ArenaStageAccent(string theme)
        {
            // An unknown theme falls back to white instead of throwing from the dictionary.
            return ArenaStage.Accents.ContainsKey(theme) ? ArenaStage.Accents[theme] : Color.white;
        }

        // ONE COMPOSITION for both faces: your lead's card and the rival's use
        // the same layout - same language, different facts.
        private void FighterCard(Rect r, string seed, Entity e, string title, bool mine, float s, Palette P)
        {
            Color ink = ArchiveTheme.Rarity(e.Rarity);
            UIKit.DrawPanel(r, A(P.Surface, 0.92f), ink, UiSchema.LobbyRivalCard, 14f, 2.5f, lip: 3f);
            Texture2D still = _stills != null ? _stills.Get(seed) : null;
            // The still keeps a 256:300 aspect, so a 150-tall still inside 16 units of padding is
            // 128 wide.
            Rect st = UiLayout.Place(UiSchema.LobbyStill, new Rect(r.x + 8 * s, r.y + 8 * s, (r.height - 16 * s) * 256f / 300f, r.height - 16 * s), UiAnchor.TopLeft);
            UIKit.DrawPanel(st, P.Deep, A(ink, 0.7f), UiSchema.LobbyStill, 10f, 1.5f);
            if (still != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(st, still, ScaleMode.ScaleToFit); // whole character, no crop
            float cx = st.xMax + 10 * s, cw = r.xMax - cx - 8 * s;
            // WHOLE-BLOCK vcenter: 15+23+16+16+16 = 86 of content, centred in the
            // card; lines that would overflow the bottom are skipped. The fixed
            // lines are memoised per seed.
            float y = r.y + Mathf.Max(7f * s, (r.height - 86f * s) * 0.5f);
            float end = r.yMax - 3f * s;
            CardText ct = CardTextOf(seed, e, mine);
            FitLabel(new Rect(cx, y, cw, 14f * s), title, _sTiny, P.Dim); y += 15 * s;
            FitLabel(new Rect(cx, y, cw, 22f * s), ct.Name, _sBig, ink); y += 23 * s;
            // The skip guards only the draw. The y advance always runs, so later lines keep their
            // positions.
            if (y + 14f * s <= end) FitLabel(new Rect(cx, y, cw, 16f * s), ct.Line, _sTiny, P.Ink); y += 16 * s;
            if (y + 14f * s <= end)
            {
                if (mine) { BattleRecRow rd = Rec(seed);
                    RecordWords(new Rect(cx, y, cw, 16f * s), rd.Level, rd.Wins, rd.Losses, 0, 0, _sTiny, P, false); }
                else FitLabel(new Rect(cx, y, cw, 16f * s), ct.Aff, _sTiny, P.Gold);
            }
            y += 16 * s;
            if (y + 14f * s <= end) FitLabel(new Rect(cx, y, cw, 16f * s), ct.Pas, _sTiny, P.Teal);
        }

        private CardText CardTextOf(string seed, Entity e, bool mine)
        {
            CardText ct;
            // A null seed is cached under "", so all null seeds share one entry.
            if (!_cardText.TryGetValue(seed ?? "", out ct))
            {
                // The cache is wiped whole once it reaches 32 entries rather than evicting one.
                if (_cardText.Count >= 32) _cardText.Clear(); // bounded: distinct chips over a session
                ct = new CardText
                {
                    Name = BuddyName.Upper(e),
                    Line = (e.Rarity ?? "").ToUpperInvariant() + "  " + (e.FormFactor ?? "").ToUpperInvariant(),
                    Aff = e.Affinities != null && e.Affinities.Weak != null && e.Affinities.Weak.Length > 0
                        ? "WEAK TO " + e.Affinities.Weak[0].ToUpperInvariant() : "",
                    Pas = "PASSIVE  " + Passives.Of(e).Label.ToUpperInvariant(),
                };
                _cardText[seed ?? ""] = ct;
            }
            if (mine)
            {
                BattleRecRow rec = Rec(seed);
                // The record string is rebuilt only when level, wins or losses differ from what
                // the cached entry last saw.
                if (rec.Level != ct.Lv || rec.Wins != ct.W || rec.Losses != ct.L)
                {
                    ct.Lv = rec.Level; ct.W = rec.Wins; ct.L = rec.Losses;
                    ct.Rec = "LV " + N(rec.Level) + "   W " + N(rec.Wins) + "  L " + N(rec.Losses);
                }
            }
            return ct;
        }

        // ---- wager, engage -------------------------------------------

        private void Wager(Rect wr, float s, Palette P)
        {
            int bal = BitsNow();
            wr = UiLayout.Place(UiSchema.LobbyWager, wr, UiAnchor.BottomLeft);
            UIKit.DrawPanel(wr, A(P.Surface, 0.9f), _wagerLock ? P.Green : P.Border, UiSchema.LobbyWager, 12f, 2f, lip: 2f);
            float ry = wr.y + (wr.height - 34f * s) * 0.5f;
            Label(new Rect(wr.x + 12 * s, wr.y, 86f * s, wr.height), "WAGER", _sMid, P.Dim);

            Rect minus = UiLayout.Place(UiSchema.LobbyStep, new Rect(wr.x + 92 * s, ry, 40f * s, 34f * s), UiAnchor.TopLeft);
            Rect plus = UiLayout.Place(UiSchema.LobbyStep, new Rect(wr.x + 206 * s, ry, 40f * s, 34f * s), UiAnchor.TopLeft);
            Rect max = UiLayout.Place(UiSchema.LobbyMax, new Rect(wr.xMax - 64 * s, ry, 56f * s, 34f * s), UiAnchor.TopRight);
            // The lock sits left of MAX, offset by HiddenPlateH; it is drawn only if it clears the
            // plus button by 4 units, so narrow rows hide it.
            Rect @lock = UiLayout.Place(UiSchema.LobbyWagerLock, new Rect(max.x - HiddenPlateH * s, ry, 64f * s, 34f * s), UiAnchor.TopLeft);

            // WAGER LOCKED refuses the steppers with the same banner and error
            // sound as DECK LOCKED.
            if (!_wagerLock) Stepper(minus, plus, bal);
            else if (Event.current.type == EventType.MouseDown
                && (minus.Contains(Event.current.mousePosition) || plus.Contains(Event.current.mousePosition)))
            {
                Banner("WAGER LOCKED - tap LOCKED to change it"); Sfx.Play("error");
                Event.current.Use();
            }
            UIKit.DrawPanel(minus, P.Deep, P.Border, UiSchema.LobbyStep, lip: 2f);
            Label(minus, "-", _sBigC, _wagerLock ? P.Dim : P.Ink);
            UIKit.DrawPanel(plus, P.Deep, P.Border, UiSchema.LobbyStep, lip: 2f);
            Label(plus, "+", _sBigC, _wagerLock ? P.Dim : P.Ink);

            Icon(new Rect(wr.x + 138 * s, wr.center.y - 9f * s, 18f * s, 18f * s), "bits", P.Gold);
            FitLabel(new Rect(wr.x + 158 * s, wr.y, 46f * s, wr.height), N(_ante), _sBig, P.Gold);
            // LOCK: pin an amount so an accidental +/- can't change it (persists).
            if (@lock.x > plus.xMax + 4f * s)
            {
                UIKit.DrawPanel(@lock, _wagerLock ? A(P.Green, 0.3f) : P.Deep, _wagerLock ? P.Green : P.Border, UiSchema.LobbyWagerLock, lip: 2f);
                Label(@lock, _wagerLock ? "LOCKED" : "LOCK", _sTinyC, _wagerLock ? P.Green : P.Dim);
                if (UIKit.Button(@lock, "", GUIStyle.none) && Guide.Allows("arena.lobby.wager"))
                {
                    _wagerLock = !_wagerLock;
                    _store.SetPref("arena_wager_lock", _wagerLock ? "1" : "0");
                    // The current amount is saved with the lock toggle, so a locked amount
                    // survives a restart.
                    _store.SetPref("arena_ante", _ante.ToString());
                    Sfx.Play(_wagerLock ? "confirm" : "toggle");
                    Banner(_wagerLock ? "WAGER LOCKED AT " + N(_ante) : "WAGER UNLOCKED");
                }
            }
            if (UIKit.Button(max, "MAX", UIKit.Btn) && Guide.Allows("arena.lobby.wager"))
            {
                if (_wagerLock) { Banner("WAGER LOCKED - tap LOCKED to change it"); Sfx.Play("error"); return; }
                // MAX asks for int.MaxValue and lets ArenaEconomy.Clamp cut it to what the balance
                // allows.
                _ante = ArenaEconomy.Clamp(int.MaxValue, bal); _store.SetPref("arena_ante", _ante.ToString()); Sfx.Play("coins");
            }
        }

        // Hold to repeat: after a 0.45s delay the step repeats, growing from 10
        // to 50 to 250 the longer you hold.
        private void Stepper(Rect minus, Rect plus, int bal)
        {
            Event ev = Event.current;
            if (ev.type == EventType.MouseDown)
            {
                if (minus.Contains(ev.mousePosition) || plus.Contains(ev.mousePosition))
                {
                    if (!Guide.Allows("arena.lobby.wager")) { ev.Use(); return; }
                    _stepDir = plus.Contains(ev.mousePosition) ? 1 : -1;
                    _stepHeld = 0f; _stepNext = 0.45f;
                    // The press itself steps by 10 at once; holding then waits 0.45s before
                    // repeating.
                    _ante = ArenaEconomy.Clamp(_ante + _stepDir * 10, bal);
                    Sfx.Play("tick", 0.6f);
                    ev.Use();
                }
            }
            // A release ends the held series; the wager is saved only when a
            // series was in flight.
            if (ev.rawType == EventType.MouseUp)
            {
                if (_stepDir != 0) _store.SetPref("arena_ante", _ante.ToString());
                _stepDir = 0;
            }
            // Hold time advances only on Repaint, once per frame, so extra input events do not
            // speed the repeat.
            if (_stepDir != 0 && ev.type == EventType.Repaint)
            {
                _stepHeld += Time.unscaledDeltaTime;
                if (_stepHeld >= _stepNext)
                {
                    // Steps are 10 up to 1.2s held, 50 up to 2.4s, then 250, repeating every
                    // 0.09s. Each step is clamped to the balance.
                    int step = _stepHeld > 2.4f ? 250 : _stepHeld > 1.2f ? 50 : 10;
                    _ante = ArenaEconomy.Clamp(_ante + _stepDir * step, bal);
                    _stepNext = _stepHeld + 0.09f;
                    Sfx.Play("tick", 0.4f);
                }
            }
        }

        private void EngageButton(Rect eg, float s, Palette P)
        {
            eg = UiLayout.Place(UiSchema.LobbyEngage, eg, UiAnchor.BottomRight);
            // The button still takes taps when disabled; Engage is called either way, only the
            // sound differs.
            bool enabled = _pick.Missing == 0 && _pick.Resting == null;
            string label = EngageLabel();

            GUIStyle style = enabled ? UIKit.BtnPri : UIKit.Btn;
            // A non-zero stake shows a bits icon beside the label.
            bool staked = enabled && _ante > 0;
            if (UIKit.Button(eg, "", style))
            {
                Sfx.Play(enabled ? "confirm" : "click");
                Engage();
            }
            // The plate highlight plays only while nothing covers the button.
            if (enabled && !_picker && !_decksSheet && !_doctrineSheet
                && _refusal == null && !_compare) Plain.Act(eg, 0.8f);
            // The label's width is measured only when the label or the scale changes.
            if ((object)_engWOf != label || _engWFor != _stFor)
            { _engWOf = label; _engWFor = _stFor; _engW = TextW(_sBtnLbl, label); }
            float glyph = staked ? 28f * s : 0f;
            // The label width is capped so the text plus the 28-unit bits glyph stays 24 units
            // inside the button.
            float tw = Mathf.Min(_engW + 2f * s, eg.width - 24f * s - glyph);
            FitLabel(new Rect(eg.center.x - (tw + glyph) * 0.5f, eg.y, tw, eg.height - 3f * s),
                label, _sBtnLbl, style.normal.textColor);
            if (staked) Icon(new Rect(eg.center.x - (tw + glyph) * 0.5f + tw + 8f * s,
                eg.center.y - 11f * s, 20f * s, 20f * s), "bits", P.Ink);
        }

        /// <summary>The entry ACTION as text. Memoised on its inputs so the
        /// string joins don't run every frame.</summary>
        private string EngageLabel()
        {
            if (_nexusBusy || _mpBusy) return "ENGAGING...";
            // Milliseconds round up to whole seconds, so 1 ms left reads as 1 second and 1001 ms
            // as 2; no resting buddy gives 0.
            long c = _pick.Resting != null ? (RestLeft(_pick.Resting) + 999) / 1000 : 0;
            bool duel = DuelReady;
            // The label is rebuilt only when pick version, wager, rounded rest seconds, rival kind
            // or duel readiness changes; the busy case returns first, so it never touches the
            // memo.
            if (_engVer == _pickVer && _engAnte == _ante && _engSec == c
                && _engKind == _rivalKind && _engDuel == duel) return _engS;
            _engVer = _pickVer; _engAnte = _ante; _engSec = c; _engKind = _rivalKind; _engDuel = duel;
            // Online one-card kinds show "FIND AN OPERATOR": that drops the
            // player into a visible lobby instead of silently casting the match.
            if (_pick.Missing > 0) _engS = "NEEDS " + N(_pick.Missing) + " RESTED BUDDIES";
            else if (_pick.Resting != null)
            {
                Entity re = Ent(_pick.Resting);
                _engS = (_pick.Seeds.Count > 0 && _pick.Seeds[0] == _pick.Resting ? "LEAD"
                    : BuddyName.Upper(re.Name ?? "?", _pick.Resting)) + " RESTING  " + RestText(c * 1000);
            }
            else if (Online && OneCardKind(_rivalKind)) _engS = _ante > 0 ? "FIND AN OPERATOR   " + N(_ante) : "FIND AN OPERATOR   (FRIENDLY)";
            // A duel that isn't ready yet offers to draw an opponent first.
            else if (Online && _rivalKind == KDuel && !duel) _engS = "DRAW AN OPERATOR";
            else if (Online && _rivalKind == KDuel) _engS = _ante > 0 ? "DUEL   " + N(_ante) : "DUEL   (NO WAGER)";
            else _engS = _ante > 0 ? "ENGAGE   " + N(_ante) : "ENGAGE   (NO WAGER)";
            return _engS;
        }


        /// <summary>The rectangle of a picker sheet: in portrait it spans the
        /// full width below a top margin; in landscape it is centred and at most
        /// maxW (scaled) wide.</summary>
        private Rect SheetRect(float x, float w, float top, float bottom, float s, bool land, float maxW = 620f)
        {
            float body = land ? Mathf.Min(w, maxW * s) : w;
            // In portrait the height drops FindSec scaled units from the bottom, and the maxW cap
            // is ignored.
            if (!land) return new Rect(x, top + 40f * s, w, bottom - top - FindSec * s);
            return new Rect(x + (w - body) * 0.5f, top + 6 * s, body, bottom - top - 12 * s);
        }
    }
}
