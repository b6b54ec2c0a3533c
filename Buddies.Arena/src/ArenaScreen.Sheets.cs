/*
 * Draws the arena lobby's modal sheets in immediate-mode GUI: the buddy picker that fills one deck
 * slot, the saved-deck list, the doctrine chooser, and the dialog shown when a buddy will not
 * deploy. Each sheet paints a dim full-screen fill and a centred panel, then lays out rows inside
 * a GUI group shifted up by _pickY. The picker and deck sheets share _pickY, _pickMax and
 * _pickDragged with ListScroll, which turns them into a scrollbar. In those two sheets a row tap
 * is only recorded inside the row loop and acted on once the group is closed. A tap on a resting
 * buddy goes through ShowRefusal, which fills the _refusal fields that DrawRefusal reads on later
 * frames until UNDERSTOOD clears them.
 */
using System;
using System.Linq;
using UnityEngine;
using Buddies.Arena.Kit;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Arena
{
    public sealed partial class ArenaScreen : MonoBehaviour
    {
        /// <summary>
        /// True for exactly the three kinds KDuel, KLive and KSpec; OneCardKind below is the same
        /// set without KDuel.
        /// </summary>
        private static bool CuratorKind(string k) => k == KDuel || k == KLive || k == KSpec;
        // online play shows ONE card a side - not the whole run
        private static bool OneCardKind(string k) => k == KLive || k == KSpec;
        /// <summary>
        /// Online needs a store with ServerLedger set; in demo mode it also needs _demoOnline.
        /// </summary>
        private bool Online => _store != null && _store.ServerLedger && (!_demo || _demoOnline);
        /// <summary>
        /// The rival stays hidden only when online: a random rival, either one-card kind, or a
        /// KDuel rival whose duel is not yet ready.
        /// </summary>
        private bool RivalHidden => Online && (_rivalKind == "random" || OneCardKind(_rivalKind) || (_rivalKind == KDuel && !DuelReady));
        /// <summary>
        /// A duel is ready only when it loaded Ok, belongs to the current mode's key, and its team
        /// holds exactly the mode's cap; a cap of 3 with a team of 2 keeps the rival hidden.
        /// </summary>
        private bool DuelReady => _duel != null && _duel.Ok && _duel.Mode == _def.Key && _duel.Team.Count == _def.Cap;

        // the side this player sits on: the live run's, the watched room's, the replay's,
        // or the one kept for the result screen
        private int Mine
        {
            get
            {
                // Checked in priority order, so a live run wins over a watched room, and both win
                // over a replay.
                if (_live != null) return _live.Side;
                if (_spec != null) return _spec.Side;
                // A replay side of 1 stays 1; any other stored value is read as side 0.
                if (_replayRow != null) return _replayRow.Side == 1 ? 1 : 0;
                // With none of the three sources set, the side is 0 unless the result screen is
                // up, which uses the side saved in _mineAfter.
                return _mode == Mode.Result ? _mineAfter : 0;
            }
        }

        // ---------- the picker ----------

        // one 56px row per buddy, picked by a tap
        private void DrawPicker(float x, float w, float top, float bottom, float s, Palette P, bool land)
        {
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.6f));
            Rect panel = UiLayout.Place(UiSchema.LobbyPicker, SheetRect(x, w, top, bottom, s, land, 620f), UiAnchor.Center);
            UIKit.DrawPanel(panel, A(P.Surface, 0.97f), P.Border, UiSchema.LobbyPicker, 14f, 2.5f, 8f, 3f);
            // Slot 0 is titled as the lead; other slots are shown counted from one, so _pickSlot 2
            // reads "CHOOSE CARD 3".
            Label(new Rect(panel.x + 14f * s, panel.y + 8f * s, panel.width - 150f * s, 26f * s),
                _pickSlot == 0 ? "CHOOSE THE LEAD" : "CHOOSE CARD " + N(_pickSlot + 1), _sBig, P.Ink);
            // Back closes the picker with the deck unchanged; the return skips drawing the rest of
            // the sheet this frame.
            if (UIKit.IconButton(new Rect(panel.xMax - 42f * s, panel.y + 6f * s, 34f * s, 34f * s), "back", P.Ink)) { _picker = false; return; }
            // a card can be dropped from the deck
            if (_pickSlot < _deck.Count
                && UIKit.Button(new Rect(panel.xMax - 136f * s, panel.y + 8f * s, 88f * s, 30f * s),
                    "REMOVE", UIKit.Btn))
            {
                // REMOVE appears only when the slot being picked already exists in the deck; after
                // removal the picker closes.
                RemoveDeckSlot(_pickSlot);
                _picker = false;
                Sfx.Play("back");
                return;
            }
            float row = 56f * s;
            float gap = 6f * s;
            Rect viewR = new Rect(panel.x + 8f * s, panel.y + 44f * s, panel.width - 16f * s, panel.height - 52f * s);
            // every buddy gets a row - not just the showable ones - so a resting row can be
            // TAPPED and explained, never dead
            float content = _rows.Count * (row + gap);
            // _pickMax is how far the list can scroll: 10 rows at s = 1 give 10 * (56 + 6) = 620
            // px, so a 400 px view can scroll 220 px.
            _pickMax = Mathf.Max(0f, content - viewR.height);
            // Re-clamping each frame keeps the offset valid when the row count or panel height
            // changed since the last drag.
            _pickY = Mathf.Clamp(_pickY, 0f, _pickMax);
            // A 16 * s strip on the right is kept free for the scrollbar only when the rows
            // overflow the view.
            float rw = viewR.width - (content > viewR.height ? 16f * s : 0f);
            GUI.BeginGroup(viewR);
            string tip = null;
            for (int i = 0; i < _rows.Count; i++)
            {
                EntityRow e = _rows[i];
                Rect r = UiLayout.Place(UiSchema.LobbyPickerRow, new Rect(0f, i * (row + gap) - _pickY, rw, row), UiAnchor.TopLeft);
                // Rows wholly above or below the view are skipped, so they are neither drawn nor
                // tappable.
                if (r.yMax < 0f || r.y > viewR.height) continue;
                Entity pe = Ent(e.Id);
                // The rarity colour comes from the live entity when Ent finds one, otherwise from
                // the row's own rarity.
                Color rc = ArchiveTheme.Rarity(pe != null ? pe.Rarity : e.Rarity);
                int inDeck = _deck.IndexOf(e.Id);
                // inDeck is -1 for a buddy not in the deck; sel marks the buddy already sitting in
                // the slot being picked.
                bool sel = inDeck == _pickSlot;
                // one_each: this slot's own buddy stays tappable, but a buddy of the form
                // another slot holds is a dead tap
                bool blocked = _def.OneOfEachForm && FormTakenElsewhere(e.Id, _pickSlot);
                UIKit.DrawPanel(r, sel ? A(P.Scene, 0.25f) : P.Deep,
                    sel ? P.Scene : A(rc, blocked ? 0.25f : 0.6f), UiSchema.LobbyPickerRow,
                    10f, 2f, 0f, 2f);
                // body thumb left
                Texture2D still = _stills != null ? _stills.Get(e.Id) : null;
                // The thumb keeps a 256:300 width-to-height ratio: at s = 1 it is 48 px tall and
                // about 41 px wide.
                Rect th = new Rect(r.x + 6f * s, r.y + 4f * s,
                    (row - 8f * s) * 256f / 300f, row - 8f * s);
                // Textures are drawn only on the repaint pass; layout and input passes skip them.
                if (still != null && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(th, still, ScaleMode.ScaleToFit);
                // the name/line strings are cached per row, and the line's width is measured
                // once per text scale rather than per paint
                var pw = PickOf(e, pe);
                FitLabel(new Rect(th.xMax + 10f * s, r.y + 5f * s,
                    r.width - th.width - 120f * s, 22f * s),
                    pw.Name, _sMid, blocked ? A(rc, 0.5f) : rc);
                // the record
                BattleRecRow rec = Rec(e.Id);
                // PickOf sets WFor to -1 whenever it rebuilds an entry, so a fresh or changed line
                // is measured once here and then reused until _stFor changes.
                if (pw.WFor != _stFor) { pw.WFor = _stFor; pw.W = TextW(_sTiny, pw.T); }
                // The type line may take at most 55% of the text area; the record words take what
                // is left to its right.
                float tw = Mathf.Min(pw.W, (r.width - th.width - 20f * s) * 0.55f);
                Label(new Rect(th.xMax + 10f * s, r.y + 29f * s, tw, 18f * s), pw.T, _sTiny, P.Dim);
                RecordWords(new Rect(th.xMax + 10f * s + tw + 10f * s, r.y + 29f * s,
                    r.xMax - (th.xMax + 20f * s + tw) - 8f * s, 18f * s),
                    rec.Level, rec.Wins, rec.Losses, 0, 0, _sTiny, P, false);
                bool resting = Resting(e.Id);
                // RestLeft is only queried for resting buddies; every other state passes 0.
                string where = PickWhere(pw, resting, resting ? RestLeft(e.Id) : 0L, inDeck, blocked);
                // An empty label is not drawn; the colour is red for resting, dim for a form
                // taken, teal for a deck position.
                if (where.Length > 0) FitLabel(new Rect(r.xMax - 110f * s, r.y + 6f * s, 102f * s, 18f * s),
                    where, _sTinyR, resting ? P.Red : blocked ? A(P.Dim, 0.7f) : P.Teal);
                // a row is picked on release, never while the finger is dragging the list
                if (UIKit.Button(r, "", GUIStyle.none) && !_pickDragged) tip = e.Id;
            }
            GUI.EndGroup();
            ListScroll(viewR, content);
            // a resting buddy explains itself - any other fills the slot the picker was opened for
            if (tip != null)
            {
                // A tap on a resting buddy opens the refusal dialog over the picker instead of
                // filling the slot, and the picker stays open.
                if (Resting(tip))
                {
                    ShowRefusal(tip);             // the excuse, not the checklist - this is the buddy's will
                }
                else if (SetDeckSlot(_pickSlot, tip))
                {
                    // The picker closes only when SetDeckSlot accepted the buddy; a rejected pick
                    // leaves it open for another choice.
                    _picker = false; Sfx.Play("confirm");
                }
            }
        }

        // the picker row's name/line, built once per entity
        private PickWords PickOf(EntityRow row, Entity e)
        {
            // Residency is part of the cached line, so an entry built for the other status is
            // rebuilt rather than reused.
            bool res = row.Status == "resident";
            PickWords w;
            if (_pickLine.TryGetValue(row.Id, out w) && w.Res == res) return w;
            // A null entry means the id is not cached yet; a cached entry with the wrong status is
            // rewritten in place.
            if (w == null)
            {
                // The cache is bounded by emptying it completely once it reaches 256 entries,
                // before the new entry is added.
                if (_pickLine.Count >= 256) _pickLine.Clear();
                w = new PickWords();
                _pickLine[row.Id] = w;
            }
            w.Res = res;
            w.WFor = -1f;                       // re-measured on the next paint
            // For a row with rarity "rare" and form "biped" that is resident, the line reads "RARE
            // BIPED   IN THE VALE"; a null rarity or form contributes an empty string.
            w.T = ((e != null ? e.Rarity : row.Rarity) ?? "").ToUpperInvariant() + "  "
                + ((e != null ? e.FormFactor : row.FormFactor) ?? "").ToUpperInvariant()
                + (res ? "   IN THE VALE" : "");
            w.Name = BuddyName.Upper(row.Name ?? "?", row.Id);
            return w;
        }

        // the where-it-is label, cached per state - it changes only on a slot or a rest change
        private string PickWhere(PickWords w, bool resting, long restMs, int at, bool formTaken)
        {
            // All states fold into one number: resting is 1,000,000 plus whole seconds left
            // rounded up, a deck slot is 1000 plus its index, a form taken is 1, otherwise 0. With
            // 2500 ms of rest, (2500 + 999) / 1000 = 3 gives 1000003, so the rest text is rebuilt
            // once a second rather than every paint.
            long k = resting ? 1000000L + Math.Max(0L, (restMs + 999L) / 1000L)
                   : at >= 0 ? 1000L + at : (formTaken ? 1L : 0L);
            if (k == w.WhereK) return w.Where;
            w.WhereK = k;
            // Slot 0 reads LEAD and slot 2 reads "DECK #3"; a buddy in no slot and with no taken
            // form gets the empty string.
            w.Where = resting ? "RESTS " + RestText(restMs)
                : at >= 0 ? (at == 0 ? "LEAD" : "DECK #" + N(at + 1))
                : (formTaken ? "FORM TAKEN" : "");
            return w.Where;
        }

        // a list's own vertical scroller - needless on a list that already fits one page
        private void ListScroll(Rect view, float content)
        {
            // drawn on repaint only
            if (content <= view.height + 0.5f || Event.current.type != EventType.Repaint) return;
            float s = UIKit.Scale;
            // viewF is the visible share of the list and posF how far it is scrolled from 0 to 1:
            // a 400 px view on 620 px of rows gives 0.65, and posF stays 0 when there is no scroll
            // room.
            float viewF = view.height / content;
            float posF = _pickMax > 0f ? _pickY / _pickMax : 0f;
            Plain.ScrollBar(
                new Rect(view.xMax - 12f * s, view.y + 2f * s, 12f * s, view.height - 4f * s),
                viewF, posF, _pickDragged);
            // the fade says a list fills more than one page
            Plain.MoreBelow(view, viewF, posF);
        }

        // some OTHER deck slot already holds the same named form - used only under one_each.
        // The slot being picked is skipped: it may already hold its own form.
        private bool FormTakenElsewhere(string seed, int slot)
        {
            // Only the first slots up to the mode's cap are compared, even if the deck list holds
            // more entries.
            string form = FormOf(seed);
            for (int at = 0; at < _deck.Count && at < _def.Cap; at++)
            {
                // Skipping slots that hold this same seed means a buddy already elsewhere in the
                // deck does not block itself.
                if (at == slot || _deck[at] == seed) continue;
                if (FormOf(_deck[at]) == form) return true;
            }
            return false;
        }

        // ---------- saved decks + doctrine sheets ----------

        // SAVED DECKS: load, rename, and delete - ONE delete arms as "sure?" and a second tap
        // removes, no modal. SAVE CURRENT stores the live deck.
        private void DrawDecksSheet(float x, float w, float top, float bottom,
                                    float s, Palette P, bool land)
        {
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.6f));
            Rect panel = UiLayout.Place(UiSchema.LobbyDecks, SheetRect(x, w, top, bottom, s, land, 560f), UiAnchor.Center);
            UIKit.DrawPanel(panel, A(P.Surface, 0.97f), P.Border, UiSchema.LobbyDecks, 14f, 2.5f, 8f, 3f);
            Label(new Rect(panel.x + 14f * s, panel.y + 8f * s, panel.width - 200f * s, 26f * s),
                "SAVED DECKS", _sBig, P.Ink);
            // Closing the sheet also cancels any rename in progress.
            if (UIKit.IconButton(new Rect(panel.xMax - 42f * s, panel.y + 6f * s, 34f * s, 34f * s), "back", P.Ink))
            { _decksSheet = false; _renameId = -1; return; }
            if (UIKit.Button(new Rect(panel.xMax - 176f * s, panel.y + 8f * s, 126f * s, 30f * s),
                "SAVE CURRENT", UIKit.BtnPri))
                SaveCurrentDeck();
            // The phone keyboard's answer is checked on every draw of the sheet, so a finished
            // rename is applied even before the list is drawn.
            PollRename();

            var decks = DecksList();
            float rowH = 64f * s;
            float gap = 6f * s;
            Rect viewR = new Rect(panel.x + 8f * s, panel.y + 46f * s, panel.width - 16f * s, panel.height - 54f * s);
            // With no saved decks only the hint is shown; the scroll state and the row buttons are
            // not touched.
            if (decks.Count == 0)
            {
                Label(new Rect(viewR.x, viewR.y + 20f * s, viewR.width, 40f * s),
                    "no saved decks yet - build a deck, then SAVE CURRENT", _sDimC, P.Dim);
                return;
            }
            float content = decks.Count * (rowH + gap);
            _pickMax = Mathf.Max(0f, content - viewR.height);
            _pickY = Mathf.Clamp(_pickY, 0f, _pickMax);
            float rw = viewR.width - (content > viewR.height ? 16f * s : 0f);
            // disarm a stale sure
            if (_delArm >= 0 && Time.unscaledTime - _delArmT > 3.5f) _delArm = -1;
            // The armed delete is timed with unscaled time, so it expires after 3.5 s even while
            // the game's time scale is changed.
            GUI.BeginGroup(viewR);
            // The row loop only records which button was hit; if several report a hit in one frame
            // the last one wins, and it is applied after the group closes.
            const int aNone = 0, aLoad = 1, aRename = 2, aDelete = 3, aOk = 4;
            int act = aNone; int actId = -1;
            for (int i = 0; i < decks.Count; i++)
            {
                ArenaDeckRow d = decks[i];
                Rect r = UiLayout.Place(UiSchema.LobbyDeckRow, new Rect(0f, i * (rowH + gap) - _pickY, rw, rowH), UiAnchor.TopLeft);
                if (r.yMax < 0f || r.y > viewR.height) continue;
                UIKit.DrawPanel(r, P.Deep, A(P.Border, 0.9f), UiSchema.LobbyDeckRow, 10f, 2f, 0f, 2f);
                // a member's thumb - which buddies the deck holds, before loading it
                string[] ms = (d.Seeds ?? "").Split(',');
                // The inline name box is used on desktop, or where no touch keyboard is supported;
                // on phones the name label stays while the system keyboard edits.
                if (_renameId == d.Id && (!Application.isMobilePlatform || !TouchScreenKeyboard.isSupported))
                {
                    // The text field caps the new name at 14 characters, the same limit named in
                    // the phone keyboard's placeholder.
                    _renameText = GUI.TextField(new Rect(r.x + 10f * s, r.y + 6f * s, r.width * 0.45f, 24f * s),
                        _renameText ?? "", 14);
                    if (UIKit.Button(new Rect(r.x + 16f * s + r.width * 0.45f, r.y + 6f * s, 50f * s, 24f * s),
                        "OK", UIKit.Btn)) { act = aOk; actId = d.Id; }
                }
                else
                {
                    Label(new Rect(r.x + 10f * s, r.y + 5f * s, r.width * 0.5f, 22f * s),
                        (d.Name ?? "DECK").ToUpperInvariant() + "  (" + N(ms.Length) + ")", _sMid, P.Ink);
                }
                float mx = r.x + 10f * s;
                // At most 8 member thumbs are drawn, each 26 * s apart.
                for (int m = 0; m < ms.Length && m < 8; m++)
                {
                    Rect rm = UiLayout.Place(UiSchema.LobbyDeckMini, new Rect(mx + m * 26f * s, r.y + 32f * s, 24f * s, 26f * s), UiAnchor.TopLeft);
                    // A seed missing from _rowById gets a red border and no thumbnail; Ent is only
                    // asked for buddies that are present.
                    bool have = _rowById.ContainsKey(ms[m]);
                    UIKit.DrawPanel(rm, A(P.Surface, 0.9f), have ? A(ArchiveTheme.Rarity(Ent(ms[m]).Rarity), 0.8f) : A(P.Red, 0.6f),
                        UiSchema.LobbyDeckMini, 4f, 1f, 0f, 0f);
                    Texture2D t = have && _stills != null ? _stills.Get(ms[m]) : null;
                    if (t != null && Event.current.type == EventType.Repaint)
                        GUI.DrawTexture(rm, t, ScaleMode.ScaleToFit);
                }
                // The three buttons are right-aligned as one block: at s = 1 it starts 3 * (74 +
                // 6) = 240 px left of the row's edge.
                float bw = 74f * s, bx = r.xMax - 3f * (bw + 6f * s);
                if (UIKit.Button(new Rect(bx, r.y + 16f * s, bw, 32f * s), "LOAD", UIKit.BtnPri))
                { act = aLoad; actId = d.Id; }
                if (UIKit.Button(new Rect(bx + bw + 6f * s, r.y + 16f * s, bw, 32f * s), "RENAME", UIKit.Btn))
                { act = aRename; actId = d.Id; }
                bool arm = _delArm == d.Id;
                if (UIKit.Button(new Rect(bx + 2f * (bw + 6f * s), r.y + 16f * s, bw, 32f * s),
                    arm ? "SURE?" : "DELETE", UIKit.Btn))
                { act = aDelete; actId = d.Id; }
            }
            GUI.EndGroup();
            ListScroll(viewR, content);
            // A frame in which the list was being dragged applies no action, so scrolling never
            // loads, renames or deletes.
            if (act == aNone || _pickDragged) return;
            // The deck is looked up again by id; if it no longer exists in this frame's list,
            // nothing happens.
            var d0 = decks.FirstOrDefault(z => z.Id == actId);
            if (d0 == null) return;
            switch (act)
            {
                case aLoad:
                    // A locked deck refuses to load and says why with a banner and an error sound.
                    if (_deckLock) { Banner("DECK LOCKED - unlock it to load"); Sfx.Play("error"); break; }
                    LoadDeck(d0);
                    _decksSheet = false; Sfx.Play("confirm");
                    break;
                case aRename:
                    _renameId = d0.Id; _renameText = d0.Name ?? "";
                    // phones have NO rename box: the system keyboard opens instead -
                    // OK accepts, Cancel keeps
                    if (Application.isMobilePlatform && TouchScreenKeyboard.isSupported)
                        _kb = TouchScreenKeyboard.Open(_renameText, TouchScreenKeyboardType.Default,
                            false, false, false, false, "deck name (14)");
                    Sfx.Play("click");
                    break;
                case aDelete:
                    // Delete takes two taps on the same deck: the first arms it and shows SURE?,
                    // the second within 3.5 s deletes and disarms.
                    if (_delArm == d0.Id) { _store.DeleteArenaDeck(d0.Id); DecksChanged(); _delArm = -1; Sfx.Play("back"); Banner("DECK DELETED"); }
                    else { _delArm = d0.Id; _delArmT = Time.unscaledTime; Sfx.Play("toggle"); }
                    break;
                case aOk:
                    // OK saves whatever the inline text box holds, then leaves rename mode.
                    _store.RenameArenaDeck(d0.Id, _renameText); DecksChanged(); _renameId = -1; Sfx.Play("confirm");
                    break;
            }
        }

        // the rename keyboard's answer: OK renames, Cancel keeps
        private void PollRename()
        {
            if (_kb == null) return;
            // Done with a rename target renames to the keyboard's text; while the keyboard is
            // still Visible nothing changes.
            if (_kb.status == TouchScreenKeyboard.Status.Done)
            {
                // A Done arriving with no rename target still closes the keyboard without saving
                // anything.
                if (_renameId >= 0) { _store.RenameArenaDeck(_renameId, _kb.text ?? ""); DecksChanged(); }
                _renameId = -1; _kb = null;
            }
            else if (_kb.status != TouchScreenKeyboard.Status.Visible) { _renameId = -1; _kb = null; }
        }

        // DOCTRINES: the side's battle plan - NO DOCTRINE, the plans earned by winning each
        // mode, and the pages of plans the player owns otherwise
        private void DrawDoctrineSheet(float x, float w, float top, float bottom, float s, Palette P, bool land)
        {
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.6f));
            Rect panel = UiLayout.Place(UiSchema.LobbyDoctrines, SheetRect(x, w, top, bottom, s, land, 560f), UiAnchor.Center);
            UIKit.DrawPanel(panel, A(P.Surface, 0.97f), P.Gold, UiSchema.LobbyDoctrines, 14f, 2.5f, 8f, 3f);
            Label(new Rect(panel.x + 14f * s, panel.y + 6f * s, panel.width - 60f * s, 24f * s),
                "DOCTRINES", _sBig, P.Gold);
            float sheetW = panel.width - 60f * s;
            // The full subtitle is used only when its measured width fits; otherwise the shorter
            // wording is shown.
            Label(new Rect(panel.x + 14f * s, panel.y + 28f * s, sheetW, 16f * s),
                TextW(_sTiny, "a battle plan for your whole side - win each mode once to earn its plan") <= sheetW
                    ? "a battle plan for your whole side - win each mode once to earn its plan"
                    : "win each mode once to earn its plan", _sTiny, P.Dim);
            if (UIKit.IconButton(new Rect(panel.xMax - 42f * s, panel.y + 6f * s, 34f * s, 34f * s), "back", P.Ink))
            { _doctrineSheet = false; return; }

            float y = panel.y + 50f * s;
            // six rows and the pager must fit - so the row shrinks on a short panel
            float rowH = Mathf.Min(44f * s, (panel.yMax - 8f * s - y - 38f * s) / 6f - 4f * s);

            Rect none = UiLayout.Place(UiSchema.LobbyDoctrineNone,
                new Rect(panel.x + 10f * s, y, panel.width - 20f * s, 32f * s), UiAnchor.TopLeft);
            bool nSel = _doctrine == null;
            UIKit.DrawPanel(none, nSel ? A(P.Scene, 0.25f) : P.Deep,
                nSel ? P.Scene : P.Border, UiSchema.LobbyDoctrineNone, 9f, 1.5f, 0f, 0f);
            Label(new Rect(none.x + 10f * s, none.y, none.width, none.height), "NO DOCTRINE",
                _sMid, nSel ? P.Ink : P.Dim);
            // Tapping NO DOCTRINE when it is already chosen does nothing; otherwise the choice is
            // cleared and the preference stored as an empty string.
            if (UIKit.Button(none, "", GUIStyle.none) && !nSel)
            { _doctrine = null; _store.SetPref("arena_doctrine", ""); Sfx.Play("toggle"); }
            y += 38f * s;

            // plans with no mode to win them come from THE MARKET - the owned ones fill the
            // pages after the first
            var all = Doctrines.All.Where(d0 => d0.UnlockMode == null && DoctrineUnlocked(d0.Key)).ToList();
            // There are always at least two pages, even with nothing bought: 7 owned plans give 1
            // + (7 + 5) / 6 = 3 pages.
            int pages = 1 + Math.Max(1, (all.Count + 5) / 6);
            // Clamping keeps the page valid when fewer plans are owned than when the page was last
            // chosen.
            _docPage = Mathf.Clamp(_docPage, 0, pages - 1);
            // page 0 is THE SIX - the plans earned by winning. Pages that follow hold the other
            // plans the player owns, six to a page
            var have = _docPage == 0
                ? Doctrines.All.Where(d0 => d0.UnlockMode != null).ToList()
                : all.Skip((_docPage - 1) * 6).Take(6).ToList();
            // a long plan line cannot fit a small phone's panel (measured at paint, not
            // chars) - fall back to the card's short line rather than clip
            bool useShort = false;
            float descW = panel.width - 20f * s - 136f * s;
            // One description too wide for the text area switches every row on the page to its
            // short line, so the rows stay alike.
            foreach (Doctrine d0 in have) if (TextW(_sTiny, d0.Desc) > descW) { useShort = true; break; }
            // A bought page with no plans shows where more can be found instead of empty rows.
            if (_docPage > 0 && have.Count == 0)
                Label(new Rect(panel.x + 14f * s, y + 8f * s, panel.width - 28f * s, 60f * s),
                    "NONE BOUGHT YET - more wait in THE MARKET (WARDROBE, DOCTRINE)", _sTiny, P.Dim);
            foreach (Doctrine d0 in have)
            {
                Rect r = UiLayout.Place(UiSchema.LobbyDoctrineRow,
                    new Rect(panel.x + 10f * s, y, panel.width - 20f * s, rowH), UiAnchor.TopLeft);
                // Rows on the earned page can still be locked; bought pages hold only unlocked
                // plans.
                bool unlocked = DoctrineUnlocked(d0.Key);
                bool sel = _doctrine == d0.Key;
                UIKit.DrawPanel(r, sel ? A(P.Gold, 0.22f) : P.Deep,
                    sel ? P.Gold : (unlocked ? A(P.Gold, 0.5f) : A(P.Border, 0.6f)), UiSchema.LobbyDoctrineRow,
                    9f, sel ? 2f : 1.5f, sel ? 6f : 0f, 0f);
                Label(new Rect(r.x + 10f * s, r.y + 2f * s, r.width * 0.4f, rowH * 0.5f), d0.Name,
                    _sMid, unlocked ? P.Gold : A(P.Dim, 0.7f));
                Label(new Rect(r.x + 10f * s, r.y + rowH * 0.5f, r.width - 136f * s, rowH * 0.48f),
                    useShort ? d0.Short : d0.Desc, _sTiny,
                    unlocked ? P.Ink : A(P.Dim, 0.7f));
                Rect tag = UiLayout.Place(UiSchema.LobbyDoctrineTag, new Rect(r.xMax - 118f * s, r.y + (rowH - 26f * s) * 0.5f, 110f * s, 26f * s), UiAnchor.TopRight);
                // The tag shows the action for an unlocked plan, and for a locked one how it is
                // earned: a mode win, or the market.
                string label = sel ? "EQUIPPED" : (unlocked ? "EQUIP"
                    : (d0.UnlockMode != null ? "WIN A " + ModeDef.Of(d0.UnlockMode).Label : "THE MARKET"));
                UIKit.DrawPanel(tag, sel ? A(P.Gold, 0.35f) : P.Deep, unlocked ? P.Gold : A(P.Border, 0.6f),
                    UiSchema.LobbyDoctrineTag, 8f, 1.5f, 0f, 0f);
                Label(tag, label, _sTinyC, unlocked ? P.Gold : P.Dim);
                if (UIKit.Button(r, "", GUIStyle.none))
                {
                    // A locked plan refuses with an error and a banner naming how to earn it;
                    // tapping the equipped plan does nothing.
                    if (!unlocked)
                    {
                        Sfx.Play("error");
                        Banner(d0.UnlockMode != null ? "WIN A " + ModeDef.Of(d0.UnlockMode).Label + " TO EARN " + d0.Name
                            : d0.Name + " IS SOLD IN THE MARKET'S WARDROBE");
                    }
                    else if (!sel) { _doctrine = d0.Key; _store.SetPref("arena_doctrine", d0.Key); Sfx.Play("confirm"); }
                }
                y += rowH + 4f * s;
            }
            // the pager sits on the floor - every row above it packs upward, whatever the
            // catalog holds
            Rect pg = new Rect(panel.x + 10f * s, panel.yMax - 38f * s, panel.width - 20f * s, 30f * s);
            // Page 0 shows how many plans are owned, middle pages lead on, and the last page
            // returns to the earned plans.
            string pl = _docPage == 0 ? "BOUGHT (" + all.Count + ")  >"
                : (_docPage < pages - 1 ? "MORE  >" : "<  THE SIX EARNED");
            // Each tap steps 0, 1, and so on up to the last page, then wraps back to 0.
            if (UIKit.FitButton(pg, pl, UIKit.Btn))
                { _docPage = _docPage == 0 ? 1 : (_docPage < pages - 1 ? _docPage + 1 : 0); Sfx.Play("toggle"); }
        }

        // ---------- refusal dialog ----------

        // a refusal names the REAL reason: away on a sortie, or resting
        private void ShowRefusal(string seed)
        {
            Entity e = Ent(seed);
            // the record is read ONCE here - the refusal travels as fields
            BattleRecRow gr = _store.BattleRec(seed);
            long now = NowMs();
            // The seed and name are set before the sortie check, so both kinds of dialog share
            // them.
            _refusal = seed;
            _refusalName = BuddyName.Upper(e.Name ?? "THIS BUDDY", seed);
            // When SortieRefusal returns true, the rest line and time left are not refilled; only
            // the error sound and buzz follow.
            if (SortieRefusal(seed, e, now))
            {
                Sfx.Play("error");
                if (Haptics.Enabled) Haptics.Buzz(new[] { 24 });
                return;
            }
            // The spoken excuse and the time left both come from the one record read above.
            _refusalLine = Excuses.Line(e, seed, now, gr.RestUntil, gr.RestMs);
            _refusalLeft = Fatigue.LeftMs(gr.RestUntil, now);
            Sfx.Play("error");
            if (Haptics.Enabled) Haptics.Buzz(new[] { 24 });
            // The log reports the seconds left, from integer division, with the buddy's voice
            // register and fatigue.
            Debug.Log("[ARENA] " + _refusalName + " refuses to deploy (" + e.Voice.Register
                + ", rests " + (_refusalLeft / 1000L) + " s, fatigue " + gr.Fatigue + ")");
        }

        private void DrawRefusal(float x, float w, float s, Palette P, bool land)
        {
            Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.62f));
            // In landscape the dialog is at most 520 * s wide; in portrait it takes 94% of the
            // width.
            float pw = land ? Mathf.Min(w, 520f * s) : w * 0.94f;
            float rh = 250f * s;
            Rect r = UiLayout.Place(UiSchema.LobbyRefusal,
                new Rect(x + (w - pw) * 0.5f, Screen.height * 0.5f - rh * 0.5f, pw, rh), UiAnchor.Center);
            UIKit.DrawPanel(r, A(P.Surface, 0.98f), P.Gold, UiSchema.LobbyRefusal, 14f, 2.5f, 10f, 3f);
            // the dialog covers the whole screen for the HUD
            HudRect(new Rect(0f, 0f, Screen.width, Screen.height));
            Label(new Rect(r.x, r.y + 10f * s, r.width, 18f * s),
                _refusalSortie ? "AWAY ON A DEEP SIGNAL SORTIE" : "NOT READY",
                _sTinyC, P.Dim);
            FitLabel(new Rect(r.x + 12f * s, r.y + 28f * s, r.width - 24f * s, 24f * s),
                _refusalName + (_refusalSortie ? " CANNOT DEPLOY" : " REFUSES TO DEPLOY"), _sMidC, P.Gold);
            Rect line = new Rect(r.x + 24f * s, r.y + 58f * s, r.width - 48f * s, 70f * s);
            Fill(new Rect(line.x - 10f * s, line.y, 2f * s, line.height), P.Gold);
            Label(line, "\"" + _refusalLine + "\"", _sDim, P.Ink);
            Label(new Rect(r.x + 16f * s, r.y + 134f * s, r.width - 32f * s, 54f * s),
                _refusalSortie
                    ? "It is away on a mission and cannot be called back yet - pick another buddy until it comes home."
                    : "Worn out - it needs " + Fatigue.LeftText(_refusalLeft)
                        + " of rest. The more one buddy fights, the longer it rests, so take turns.",
                _sDimC, P.Dim);
            // UNDERSTOOD clears _refusal, which is what closes the dialog.
            if (UIKit.Button(new Rect(r.center.x - 80f * s, r.yMax - 50f * s, 160f * s, 38f * s),
                "UNDERSTOOD", UIKit.BtnPri))
            { _refusal = null; Sfx.Play("click"); }
        }
    }
}
