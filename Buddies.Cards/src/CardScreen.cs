/*
 * Runs the card scene. Start opens the archive, builds the list of ids and creates a CardDeck,
 * which gets facts, stills, decor and gestures through the callbacks wired here. The id list is
 * the carried Deck without ids no longer in the archive, or else every buddy, newest first.
 * Settled is where a newly topped card reloads its Dossier and file. Steps, rebirth, redecoration
 * paths and leaving all end there, and they clear _shownId first when the same card must be read
 * again. Update pumps the stills, times the wake glimpse and keeps the back's look current. OnGUI
 * draws the top line, the back or the opened pages, the sheets and the last message. The static
 * helpers build facts and files for any store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using Buddies.Body;
using Buddies.Data;
using Buddies.Evolution.Organism;
using Buddies.Evolution.Pixels;
using Buddies.Scan;
using Buddies.UI;

namespace Buddies.Cards
{
    /// <summary>
    /// The "Card" scene's root. It opens the archive, lays out the deck of cards in the order the
    /// home screen showed them (<see cref="Deck"/>, opened on <see cref="OpenId"/>), answers the
    /// card's buttons, draws the turned card's panels or the opened card's pages, and the sheets
    /// over the card: DECORATE and MANAGE (sell, send in a capsule, extract).
    /// Its statics are the card's facts and file, read by the home screen's own card too.
    /// </summary>
    public sealed partial class CardScreen : MonoBehaviour
    {
        /// <summary>The cards in the order they were shown; null opens every buddy of the archive.</summary>
        public static List<string> Deck;
        /// <summary>The card the scene opens on.</summary>
        public static string OpenId;
        /// <summary>The camera round the card's creature, about it and over it (radians), as the card left it.</summary>
        public static float FaceThetaNow;
        /// <summary>
        /// The camera starts level at the side of the creature, at π/2.
        /// </summary>
        public static float FacePhiNow = Mathf.PI * 0.5f;
        /// <summary>A key of the face's angle: a still made at another angle is made again.</summary>
        public static int FaceKeyNow { get { return Mathf.RoundToInt(FaceThetaNow * 20f) * 1000 + Mathf.RoundToInt(FacePhiNow * 20f); } }

        ArchiveStore _store;
        CardDeck _deck;
        BuddyStills _stills;
        readonly List<string> _ids = new List<string>();
        /// <summary>
        /// The id whose pages and file are loaded. Settled compares the top card against it to skip
        /// repeated loads.
        /// </summary>
        string _shownId;
        Dossier _d;
        CardBack.FileFacts _file;
        CardView _view;
        bool _manage;
        /// <summary>
        /// -1 while at rest. While awake it counts seconds since the wake began, and Update ends
        /// the glimpse at 6.2.
        /// </summary>
        float _wakeT = -1f;
        string _toast;
        /// <summary>
        /// When the last message was said, in unscaled time. OnGUI shows the message for 2.8
        /// seconds from then.
        /// </summary>
        float _toastAt;
        bool _toastBad;
        /// <summary>
        /// The pages' height measured on the last draw. It sizes the next frame's rectangle and the
        /// scroll limit.
        /// </summary>
        float _viewH;
        /// <summary>
        /// True while a mouse drag is scrolling the pages. It also counts as covering the card, so
        /// the deck ignores that gesture.
        /// </summary>
        bool _viewDrag;
        Vector2 _viewPrev;
        GUIStyle _title, _line;

        /// <summary>
        /// Numbers in marks and dates are written with the invariant culture, whatever the device's
        /// locale.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // ------------------------------------------------------------------ the scene

        void Start()
        {
            // If the store fails to open, _store stays null and no deck is built. OnGUI then shows
            // that the archive did not open.
            try { _store = new ArchiveStore(Application.persistentDataPath, ArchiveSlot.Active) { Log = Debug.Log }; }
            catch (Exception e) { Debug.LogError("[CARD] the archive did not open: " + e.Message); return; }
            // The deck the home screen carried, less any card no longer in the archive; with none,
            // every buddy the archive holds, newest first.
            if (Deck != null)
                foreach (string id in Deck) if (!string.IsNullOrEmpty(id) && _store.Get(id) != null) _ids.Add(id);
            // An empty or missing carried deck falls back to the whole archive.
            if (_ids.Count == 0)
            {
                var all = _store.All();
                // Sorted newest first, by AddedAt descending.
                all.Sort((a, b) => b.AddedAt.CompareTo(a.AddedAt));
                foreach (EntityRow r in all) _ids.Add(r.Id);
            }
            Debug.Log("[CARD] deck of " + _ids.Count + (OpenId != null ? ", opening " + Short(OpenId) : ""));
            // With no buddies there is no deck. OnGUI shows the empty message and a way back.
            if (_ids.Count == 0) return;

            MarketSheet.CardOpen(_store);
            var go = new GameObject("card-deck");
            go.transform.SetParent(transform, false);
            _deck = go.AddComponent<CardDeck>();
            _deck.Ids = new List<string>(_ids);
            // IndexOf gives -1 for a null or missing OpenId, and Max turns that into the first
            // card.
            _deck.Index = Mathf.Max(0, _ids.IndexOf(OpenId));
            _deck.DeckView = SysSheet.DeckView;
            // The deck's facts read the species body, so a card shows the genome's stats when
            // there is one.
            _deck.FactsOf = id => MakeFacts(_store, id, true);
            // Returns null until LoadStills has made _stills. The card window stays blank until
            // then.
            _deck.StillOf = id => _stills != null ? _stills.Get(id) : null;
            _deck.DecorOf = id => CardLooks.Applied(_store, id);
            // Battle is refused while the archive is running inside the home app.
            _deck.CanBattle = () => !ArchiveStore.AtHomeApp;
            _deck.OnButton = OnButton;
            // A triple tap acts as the inspect key.
            _deck.OnTripleTap = () => OnButton(CardPainter.BTN_INSPECT);
            _deck.OnWindowDrag = Turn;
            _deck.OnSettled = i => Settled();
            _deck.OnFlipLanded = Landed;
            // While a sheet, a modal or a page drag covers the card, the deck takes no gestures.
            _deck.Blocked = () => Covered;
            _deck.Init();
            // Loads the first card's pages now. The deck's own settle callback covers later moves.
            Settled();
            // The stills load in the background. The deck is already usable without them.
            StartCoroutine(LoadStills());
        }

        /// <summary>The card's faces: the parts kit, then the stills of each buddy (a blank card window until they come).</summary>
        IEnumerator LoadStills()
        {
            // The kit arrives through the callback, so a failed load leaves it null.
            PartsKit kit = null;
            yield return PartsKit.Load(k => kit = k);
            // Without a kit, or if the store is gone, no stills are made. The cards keep showing
            // their vector art.
            if (kit == null || !kit.Ok || _store == null) { Debug.LogWarning("[CARD] no parts kit -- the cards keep their art"); yield break; }
            try
            {
                // If anything here throws, _stills is set back to null, so every StillOf keeps
                // returning null and nothing uses a half-made component.
                _stills = gameObject.AddComponent<BuddyStills>();
                _stills.Init(kit, BuddyTuneFile.LoadBaked());
                _stills.LifeOf = sid => SpeciesLook.Of(_store, sid);
                _stills.LookKey = sid => SpeciesLook.LookKey(_store, sid);
            }
            catch (Exception e) { Debug.LogWarning("[CARD] the faces could not start: " + e.Message); _stills = null; }
        }

        /// <summary>
        /// Releases the back's and the pages' resources, shuts any market or decorate sheet still
        /// open, and disposes the store last.
        /// </summary>
        void OnDestroy()
        {
            CardBack.Release();
            if (_view != null) _view.Release();
            MarketSheet.CardListClose();
            MarketSheet.CardSendClose();
            if (DecorateSheet.Visible) DecorateSheet.Hide();
            if (_store != null) { _store.Dispose(); _store = null; }
        }

        /// <summary>A sheet is over the card: the card takes no gesture.</summary>
        bool Covered
        {
            get
            {
                // Any open sheet or modal covers the card, and so does an active page drag on an
                // opened card.
                return _manage || DecorateSheet.Visible || MarketSheet.CardListVisible || MarketSheet.CardSendVisible
                    || Modal.Any || (_deck != null && _deck.Expanded && _viewDrag);
            }
        }

        /// <summary>
        /// Null when there is no deck or the deck's index is outside the id list.
        /// </summary>
        string Id { get { return _deck != null && _deck.Index >= 0 && _deck.Index < _ids.Count ? _ids[_deck.Index] : null; } }

        /// <summary>A new card is on top: its pages and its file are read again.</summary>
        void Settled()
        {
            string id = Id;
            // Repeated calls for the same card do nothing. Callers that must force a reload set
            // _shownId to null first.
            if (id == _shownId) return;
            _shownId = id;
            // OpenId follows the top card, so coming back to the scene opens on the card last
            // seen.
            OpenId = id;
            _d = null; _file = null;
            if (_view != null) { _view.Release(); _view = null; }
            // Every new card starts shut, unscrolled, not inspecting and at rest.
            _deck.Expanded = false; _deck.ScrollY = 0f; _deck.Inspect = false; _deck.Waking = false; _wakeT = -1f;
            if (id == null) return;
            EntityRow row = _store.Get(id);
            if (row == null) return;
            try
            {
                // If the pages cannot be built, _d stays null. The expand key then opens no view.
                _d = new Dossier(row, _store.LoadLife(row))
                {
                    Echoes = _store.Echoes(id), ArenaRec = _store.BattleRec(id), ArenaHistory = _store.BattlesOf(id, 8),
                    NameLookup = x => NameIn(_store, x), Store = _store,
                    StillOf = x => _stills != null && !string.IsNullOrEmpty(x) ? _stills.Get(x) : null,
                };
            }
            catch (Exception e) { Debug.LogError("[CARD] the card's pages: " + e); _d = null; }
            // The file is built even when _d is null, because BuildFile only reads the birth
            // record when the pages exist.
            try { _file = BuildFile(_store, row, _d, x => MakeFacts(_store, x, true), x => ValeIn(_store, x), x => NameIn(_store, x), ""); }
            catch (Exception e) { Debug.LogError("[CARD] the card's file: " + e); _file = null; }
            // Failing to mark the card seen is ignored, so it never stops the card from showing.
            try { _store.MarkSeen(id); } catch (Exception) { }
            Debug.Log("[CARD] card " + (_deck.Index + 1) + " / " + _ids.Count + ": " + BuddyName.Upper(row.Name, row.Id));
        }

        // ------------------------------------------------------------------ the buttons

        /// <summary>One of the card's six buttons (CardPainter.BTN_*).</summary>
        public void OnButton(int b)
        {
            // Nothing happens without a deck or a top card.
            string id = Id;
            if (_deck == null || id == null) return;
            EntityRow row = _store.Get(id);
            switch (b)
            {
                case CardPainter.BTN_ARCHIVE:
                    Debug.Log("[CARD] back to the archive");
                    SceneManager.LoadScene("Archive");
                    break;
                case CardPainter.BTN_WAKE:
                    _deck.Waking = !_deck.Waking;
                    // Waking starts the glimpse timer at 0. Putting the buddy to rest sets it back
                    // to -1.
                    _wakeT = _deck.Waking ? 0f : -1f;
                    Say(_deck.Waking ? BuddyName.Upper(row) + " IS AWAKE" : BuddyName.Upper(row) + " RESTS AGAIN", false);
                    break;
                case CardPainter.BTN_INSPECT:
                    _deck.Inspect = !_deck.Inspect;
                    Snd.Play(_deck.Inspect ? "card.expand" : "click", 1f, 0f);
                    break;
                case CardPainter.BTN_BATTLE:
                    // When battle is refused, a red message explains and the scene stays.
                    if (!_deck.CanBattle()) { Say("THE ARENA IS IN THE ARCHIVE ON YOUR PHONE", true); break; }
                    // The arena reads this preference to know which buddy leads.
                    _store.SetPref("arena_last_lead", id);
                    SceneManager.LoadScene("Arena");
                    break;
                case CardPainter.BTN_EXPAND:
                    // The system setting chooses between turning the card over and opening its
                    // pages.
                    if (SysSheet.CardFlip) _deck.BeginFlip(!_deck.Flipped);
                    else
                    {
                        _deck.Expanded = !_deck.Expanded;
                        _deck.ScrollY = 0f;
                        // The view is made the first time the card opens and then kept until the
                        // card changes.
                        if (_deck.Expanded && _view == null && _d != null && row != null) _view = NewView(row);
                        Snd.Play(_deck.Expanded ? "card.expand" : "click", 1f, 0f);
                    }
                    break;
                case CardPainter.BTN_MANAGE:
                    _manage = true;
                    Snd.Play("panel.open", 1f, 0f);
                    break;
            }
            // Every key press is marked for the guide, with the key number written in the
            // invariant culture.
            Guide.Mark("card.btn", b.ToString(IC), 0);
        }

        /// <summary>
        /// The pages' view carries the applied decoration: the favourite flag, the nickname or ""
        /// when undecorated, and the real name. Its decorate and action callbacks come back to this
        /// screen.
        /// </summary>
        CardView NewView(EntityRow row)
        {
            CardDecor deco = CardLooks.Applied(_store, row.Id);
            var v = new CardView(row, _d)
            {
                Fav = deco != null && deco.Fav, Nick = deco != null ? deco.Nick : "", RealName = BuddyName.Upper(row),
                OnDecorate = Decorate,
            };
            v.OnAction = Action;
            return v;
        }

        void Decorate()
        {
            EntityRow row = Id != null ? _store.Get(Id) : null;
            if (row == null) return;
            // The manage sheet is shut first, so the decorate sheet is the only one open.
            _manage = false;
            DecorateSheet.Show(_store, row.Id, BuddyName.Upper(row), Redecorated);
        }

        /// <summary>A saved decoration: the card is painted again with it.</summary>
        void Redecorated()
        {
            // The decoration cache is cleared before the faces are baked again, so the new bake
            // reads the saved look.
            CardLooks.Invalidate();
            if (_deck != null) { _deck.Rebake(0); _deck.RebakeBack(); }
            EntityRow row = Id != null ? _store.Get(Id) : null;
            if (row != null && _d != null)
            {
                // The file is rebuilt so the back shows the new nickname. An open view is replaced
                // so its pages show it too.
                _file = BuildFile(_store, row, _d, x => MakeFacts(_store, x, true), x => ValeIn(_store, x), x => NameIn(_store, x), "");
                if (_view != null) { _view.Release(); _view = NewView(row); }
            }
        }

        /// <summary>A page's button: a life that has ended begins again (its ended life kept as an echo).</summary>
        void Action(string action)
        {
            // Only "rebirth" is handled. Other actions, or no top card, do nothing.
            if (action != "rebirth" || Id == null) return;
            EntityRow row = _store.Get(Id);
            EchoRow echo; string why;
            // A null result means no new life began. The reason, when one is given, is added to
            // the red message in upper case.
            if (_store.Rebirth(row, out echo, out why) == null) { Say("A NEW LIFE COULD NOT BEGIN" + (string.IsNullOrEmpty(why) ? "" : " - " + why.ToUpperInvariant()), true); return; }
            Say(BuddyName.Upper(row) + " BEGINS A NEW LIFE", false);
            // Clearing _shownId makes Settled reload the pages and file for the same card, then
            // the face is baked again.
            _shownId = null;
            Settled();
            _deck.Rebake(0);
        }

        void Turn(Vector2 v)
        {
            // Dragging turns the creature by 0.01 radians per pixel, so a 100-pixel drag sideways
            // is 1 radian.
            FaceThetaNow += v.x * 0.01f;
            // The tilt is kept between 0.35 and 2.8 radians, so the camera never reaches straight
            // over or under the creature. Dragging down lowers phi.
            FacePhiNow = Mathf.Clamp(FacePhiNow - v.y * 0.01f, 0.35f, 2.8f);
        }

        void Landed(bool back)
        {
            // The back records which face landed. The guide is only marked when the back lands.
            CardBack.Landed = back;
            if (back) Guide.Mark("card.flip", "back", 0);
        }

        /// <summary>Step through the deck (the arrow keys).</summary>
        public void Step(int dir)
        {
            // Steps are ignored while the deck is moving or the card is covered.
            if (_deck == null || _deck.Busy || Covered) return;
            // The index is clamped at both ends, so stepping never wraps around. A step at an end
            // does nothing.
            int to = Mathf.Clamp(_deck.Index + dir, 0, _ids.Count - 1);
            if (to == _deck.Index) return;
            _deck.JumpTo(to);
            Snd.Play("card.land", 1f, 0f);
            Settled();
        }

        /// <summary>Back: the sheet over the card first, then the open, turned or inspected card, then the archive.</summary>
        public void Back()
        {
            // Each press closes one thing only, from the top down: a sheet first, then the manage
            // sheet, then the turned, opened or inspected card. Only with nothing open does it
            // leave for the archive.
            if (DecorateSheet.Visible) { DecorateSheet.Hide(); return; }
            if (MarketSheet.CardListVisible) { MarketSheet.CardListClose(); return; }
            if (MarketSheet.CardSendVisible) { MarketSheet.CardSendClose(); return; }
            if (_manage) { _manage = false; return; }
            if (_deck != null && _deck.Flipped) { _deck.BeginFlip(false); return; }
            if (_deck != null && _deck.Expanded) { _deck.Expanded = false; _deck.ScrollY = 0f; return; }
            if (_deck != null && _deck.Inspect) { _deck.Inspect = false; return; }
            SceneManager.LoadScene("Archive");
        }

        void Update()
        {
            // The stills are pumped even before a deck exists, so loading keeps going.
            if (_stills != null) _stills.Pump();
            if (_deck == null) return;
            float dt = Time.unscaledDeltaTime;
            // A glimpse lasts as long as the home card's: then it rests again.
            if (_wakeT >= 0f && (_wakeT += dt) > 6.2f) { _wakeT = -1f; _deck.Waking = false; }
            // The back only runs its timing while it faces up.
            if (_deck.Flipped) CardBack.Tick(dt, _d);
            if (_view != null) _view.Tick(dt);
            // The back's look is rebuilt every frame but only handed over when its key changes.
            BackLook();
        }

        /// <summary>The back's look, replaced whole when any of it changes.</summary>
        void BackLook()
        {
            // Without a file there is nothing to show on the back.
            if (_file == null) return;
            // The remembered panel is clamped to the panels that exist before it is used as an
            // index into the names.
            int p = Mathf.Clamp(CardBack.PanelMem, 0, CardBackGeo.Panels - 1);
            var look = new CardBackLook
            {
                Panel = p, PanelName = CardBackGeo.PanelNames[p], Name = _file.Nick.Length > 0 ? _file.Nick.ToUpperInvariant() : _file.Name,
                ClassLine = _file.ClassRow, Where = _file.Where, WhereTag = _file.WhereTag, Serial = _file.Serial,
                Away = CardPainter.AwayOfTag(_file.WhereTag),
            };
            // Comparing keys means the deck only gets a new look, and bakes the back again, when
            // something it shows has changed.
            if (_deck.BackLook == null || _deck.BackLook.Key() != look.Key()) _deck.BackLook = look;
        }

        /// <summary>
        /// A message replaces any earlier one and is also written to the log.
        /// </summary>
        void Say(string t, bool bad) { _toast = t; _toastAt = Time.unscaledTime; _toastBad = bad; Debug.Log("[CARD] " + t); }

        // ------------------------------------------------------------------ drawing

        void OnGUI()
        {
            Styles();
            var P = ArchiveTheme.P;
            float s = UIKit.Scale;
            Event e = Event.current;
            // Without a deck the screen shows only why, and a button back to the archive.
            if (_deck == null)
            {
                Rect m = new Rect(0f, Screen.height * 0.4f, Screen.width, 40f * s);
                _title.normal.textColor = P.Ink;
                UIKit.Label(m, _store == null ? "THE ARCHIVE DID NOT OPEN" : "NO BUDDIES IN THIS ARCHIVE YET", _title);
                if (UIKit.FitButton(new Rect(Screen.width / 2f - 110f * s, m.yMax + 16f * s, 220f * s, 44f * s), "BACK TO THE ARCHIVE", UIKit.BtnPri))
                    SceneManager.LoadScene("Archive");
                return;
            }
            // Keys are read before anything is drawn, so a step this frame changes what is drawn.
            if (e.type == EventType.KeyDown) Keys(e);

            // the top line: whose card, and where in the deck
            string id = Id;
            EntityRow row = id != null ? _store.Get(id) : null;
            _line.normal.textColor = P.Dim;
            UIKit.Label(new Rect(12f * s, 8f * s, Screen.width - 24f * s, 20f * s),
                (row != null ? BuddyName.Upper(row) : "") + "   " + (_deck.Index + 1) + " / " + _ids.Count, _line);

            bool sheet = DecorateSheet.Visible || MarketSheet.CardListVisible || MarketSheet.CardSendVisible || _manage;
            // The back takes taps only when no sheet is over it. Its flip tap turns the card over,
            // and its decorate tap opens the sheet.
            if (_deck.Flipped && !sheet)
            {
                switch (CardBack.Draw(_deck, _d, _file))
                {
                    case CardBack.Tap.Flip: _deck.BeginFlip(false); break;
                    case CardBack.Tap.Decorate: Decorate(); break;
                }
            }
            else if (_deck.Expanded && _view != null && !sheet) DrawView(e, s);

            if (_manage) DrawManage(row, P, s);
            if (DecorateSheet.Visible) DecorateSheet.Draw();
            if (MarketSheet.CardListVisible) MarketSheet.CardListDraw();
            if (MarketSheet.CardSendVisible) MarketSheet.CardSendDraw();

            // what was said last
            bool bad;
            string said = MarketSheet.CardSaid(out bad);
            // The market's own message wins. This screen's message only shows for its first 2.8
            // seconds.
            if (said == null && _toast != null && Time.unscaledTime - _toastAt < 2.8f) { said = _toast; bad = _toastBad; }
            if (said != null)
            {
                Rect t = new Rect(20f * s, Screen.height - 60f * s, Screen.width - 40f * s, 40f * s);
                // The panel is drawn only on repaint. The label is placed on every event.
                if (e.type == EventType.Repaint) UIKit.DrawPanel(t, P.Deep, bad ? P.Red : P.Teal, 12f, 2f, 0f, 0f);
                _title.normal.textColor = bad ? P.Red : P.Ink;
                UIKit.Fit(t, said, _title);
            }
        }

        void Keys(Event e)
        {
            switch (e.keyCode)
            {
                case KeyCode.LeftArrow: Step(-1); e.Use(); break;
                case KeyCode.RightArrow: Step(1); e.Use(); break;
                case KeyCode.Escape: Back(); e.Use(); break;
                // F turns the card over unless something covers it. The key is left unused when
                // covered.
                case KeyCode.F: if (!Covered) { _deck.BeginFlip(!_deck.Flipped); e.Use(); } break;
            }
        }

        /// <summary>The opened card's pages, under its window, scrolled with the card.</summary>
        void DrawView(Event e, float s)
        {
            // The pages start 312 card units below the resting card's top, which is the plate's
            // top on the front. They are scaled by the deck's pixels per unit and shifted up by
            // the scroll.
            Rect rest = _deck.RestRect;
            float k = _deck.PxPerUnit;
            float top = rest.y + 312f * k - _deck.ScrollY;
            // The pages are drawn with last frame's height and then measured again for the next
            // frame.
            _view.Draw(new Rect(rest.x, top, rest.width, _viewH), k, false);
            _viewH = _view.ContentHeight(rest.width, k);
            // The scroll can go as far as showing the pages' end 40·s above the screen's bottom.
            // For example, pages ending at 1400 on a 1000 screen with s 1 allow 440.
            float max = Mathf.Max(0f, top + _deck.ScrollY + _viewH - Screen.height + 40f * s);
            // Each wheel step scrolls 30·s, clamped to 0..max. A drag starts only when the panel
            // under the pointer does not claim the gesture. Dragging up moves the pages up.
            // Letting go ends the drag.
            if (e.type == EventType.ScrollWheel) { _deck.ScrollY = Mathf.Clamp(_deck.ScrollY + UIKit.WheelY(e) * 30f * s, 0f, max); e.Use(); }
            else if (e.type == EventType.MouseDown && !_view.PanelOwnsGesture) { _viewDrag = true; _viewPrev = e.mousePosition; }
            else if (e.type == EventType.MouseDrag && _viewDrag) { _deck.ScrollY = Mathf.Clamp(_deck.ScrollY - (e.mousePosition.y - _viewPrev.y), 0f, max); _viewPrev = e.mousePosition; }
            else if (e.type == EventType.MouseUp) _viewDrag = false;
        }

        /// <summary>MANAGE: what can be done with the card.</summary>
        void DrawManage(EntityRow row, Palette P, float s)
        {
            // The sheet is at most 360·s wide and leaves 20·s on each side. It is 56·s tall plus
            // five rows of a button and a gap each.
            float w = Mathf.Min(360f * s, Screen.width - 40f * s), bh = 46f * s, gap = 8f * s;
            float h = 56f * s + 5f * (bh + gap);
            Rect r = new Rect(Screen.width / 2f - w / 2f, Screen.height / 2f - h / 2f, w, h);
            if (Event.current.type == EventType.Repaint) UIKit.DrawPanel(r, P.Deep, P.Gold, 16f, 2.5f, 8f, 0f);
            _title.normal.textColor = P.Gold;
            UIKit.Label(new Rect(r.x, r.y + 8f * s, r.width, 36f * s), "MANAGE " + (row != null ? BuddyName.Upper(row) : ""), _title);
            float y = r.y + 52f * s, x = r.x + 16f * s, bw = r.width - 32f * s;
            // If the card is gone, the sheet shuts after its title is drawn.
            if (row == null) { _manage = false; return; }
            if (UIKit.FitButton(new Rect(x, y, bw, bh), "SELL THIS BUDDY", UIKit.Btn)) { _manage = false; MarketSheet.CardListOpen(_store, row); }
            y += bh + gap;
            if (UIKit.FitButton(new Rect(x, y, bw, bh), "SEND IN A CAPSULE", UIKit.Btn)) { _manage = false; MarketSheet.CardSendOpen(_store, row); }
            y += bh + gap;
            // Extracting takes two taps. The first arms the "x:"-keyed button and turns it red;
            // the second extracts.
            bool armed = MarketSheet.CardArmed("x:" + row.Id);
            if (UIKit.FitButton(new Rect(x, y, bw, bh), armed ? "TAP AGAIN TO EXTRACT" : "EXTRACT BUDDY", armed ? UIKit.BtnDanger : UIKit.Btn))
            {
                // If the extract succeeds and the row has really left the store, the card leaves
                // the deck too.
                if (MarketSheet.CardExtract(_store, row)) { _manage = false; if (_store.Get(row.Id) == null) Leaving(row.Id); }
            }
            y += bh + gap;
            if (UIKit.FitButton(new Rect(x, y, bw, bh), "DECORATE", UIKit.Btn)) Decorate();
            y += bh + gap;
            if (UIKit.FitButton(new Rect(x, y, bw, bh), "CLOSE", UIKit.BtnPri)) _manage = false;
        }

        /// <summary>A card that left the archive leaves the deck.</summary>
        void Leaving(string id)
        {
            // An id that is not in the deck changes nothing.
            int i = _ids.IndexOf(id);
            if (i < 0) return;
            _ids.RemoveAt(i);
            // When the last card leaves, the scene goes back to the archive.
            if (_ids.Count == 0) { SceneManager.LoadScene("Archive"); return; }
            _deck.Ids = new List<string>(_ids);
            // The deck stays at the same place, or at the new last card when the last one left.
            // Clearing _shownId makes Settled reload.
            _deck.JumpTo(Mathf.Min(i, _ids.Count - 1));
            _shownId = null;
            Settled();
        }

        void Styles()
        {
            // The styles are made once, on the first OnGUI, because UIKit's base styles need the
            // GUI to be running.
            if (_title != null) return;
            _title = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            _line = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
        }

        /// <summary>
        /// Keeps the first 8 characters of an id for log lines. Null gives "".
        /// </summary>
        static string Short(string id) { return id == null ? "" : id.Length > 8 ? id.Substring(0, 8) : id; }

        // ------------------------------------------------------------------ the statics

        /// <summary>Every fact one card shows; null when the buddy is not in the archive. species reads its
        /// saved body (the genome's) when it has one.</summary>
        public static CardFacts MakeFacts(ArchiveStore store, string id, bool species)
        {
            // A null store, an empty id or a missing row all give null facts.
            if (store == null || string.IsNullOrEmpty(id)) return null;
            EntityRow row = store.Get(id);
            if (row == null) return null;
            BattleRecRow rec = store.BattleRec(id);
            // The species body is only read when asked for. The generation is only looked up when
            // that body exists; otherwise it is -1.
            Entity war = species ? SpeciesLook.War(store, id) : null;
            int gen = war != null ? SpeciesLook.GenOf(store, id) : -1;
            int st = SpeciesLook.StageIfLoaded(store, id);
            // A stage number outside LIFE_STAGES leaves the stage word null.
            string stage = st >= 0 && st < Norvanor.LIFE_STAGES.Length ? CardFacts.PlainStage(Norvanor.LIFE_STAGES[st]) : null;
            var f = new CardFacts(row, rec, war, gen, stage);
            string tag = store.ShelfTag(id);
            f.Away = CardPainter.AwayOfTag(tag);
            // A resident buddy shows the vale note. Any other status shows the store's custody
            // note.
            f.Now = row.Status == "resident" ? CardFacts.NOW_VALE : store.CustodyNote(id);
            return f;
        }

        /// <summary>A buddy's shown name in this archive; null when it is not here.</summary>
        public static string NameIn(ArchiveStore store, string id)
        {
            // A null store, an empty id or a missing row gives null.
            EntityRow row = store != null && !string.IsNullOrEmpty(id) ? store.Get(id) : null;
            return row == null ? null : BuddyName.Upper(row);
        }

        /// <summary>The vale a buddy lives in: "" when it lives in none.</summary>
        public static string ValeIn(ArchiveStore store, string id)
        {
            EntityRow row = store != null && !string.IsNullOrEmpty(id) ? store.Get(id) : null;
            // Only a resident buddy lives in a vale. All others get "".
            if (row == null || row.Status != "resident") return "";
            string deed = store.Pref("vale_deed", ArchiveStore.StarterDeed);
            Buddies.Data.Market.DeedRow d = DeedShelf.Of(deed);
            // The vale takes the name of the deed held in preferences, falling back to the starter
            // deed. A deed with no name reads THE VALE.
            return d != null && !string.IsNullOrEmpty(d.Name) ? d.Name.ToUpperInvariant() : "THE VALE";
        }

        /// <summary>THE FILE: the buddy's papers, from its row, its pages and its facts.</summary>
        public static CardBack.FileFacts BuildFile(ArchiveStore st, EntityRow row, Dossier d, Func<string, CardFacts> factsOf,
                                                   Func<string, string> valeIn, Func<string, string> nameIn, string worth)
        {
            // Without a row there is no file.
            if (row == null) return null;
            var f = new CardBack.FileFacts();
            CardFacts cf = factsOf != null ? factsOf(row.Id) : null;
            CardDecor deco = st != null ? CardLooks.Applied(st, row.Id) : null;
            f.Name = BuddyName.Upper(row);
            f.Nick = deco != null ? deco.Nick : "";
            f.Fav = deco != null && deco.Fav;
            string form = cf != null && cf.E != null ? cf.E.FormFactor : null;
            // The classification in upper case, plus the form factor from the facts when there is
            // one.
            f.ClassRow = (row.Classification ?? "").ToUpperInvariant() + (string.IsNullOrEmpty(form) ? "" : "  -  " + form.ToUpperInvariant());
            f.Worth = worth ?? "";
            f.Species = cf != null && cf.Species;
            // A generation below zero is written as "".
            f.Gen = cf != null && cf.Gen >= 0 ? cf.Gen.ToString(IC) : "";
            f.Stage = cf != null ? cf.StageWord : "";
            f.Tier = (row.Rarity ?? "Common").ToUpperInvariant();
            // Parents are read from the pages' birth record. Without pages, a sim or a diploid
            // record, the file names none.
            BirthRecord b = d != null && d.Sim != null && d.Sim.Diploid != null ? d.Sim.Diploid.Birth : null;
            if (b != null)
            {
                if (!string.IsNullOrEmpty(b.CarrierId)) f.Carrier = Named(nameIn, b.CarrierId);
                if (!string.IsNullOrEmpty(b.SireId)) f.Sire = Named(nameIn, b.SireId);
            }
            string tag = st != null ? st.ShelfTag(row.Id) : null;
            // The shelf tag decides where the buddy is. IN A CAPSULE and ON THE MARKET map to
            // their places, and any other tag means home. With no tag, a resident buddy is in the
            // vale, and any other is in the archive.
            f.Where = tag == "IN A CAPSULE" ? CardWhere.Capsule : tag == "ON THE MARKET" ? CardWhere.Market
                    : tag != null ? CardWhere.Home : row.Status == "resident" ? CardWhere.Vale : CardWhere.Archive;
            // The store's own tag is kept as shown. Only a missing tag is worded from the place.
            f.WhereTag = tag ?? CardBack.WhereWords(f.Where);
            f.ValeName = valeIn != null ? valeIn(row.Id) ?? "" : "";
            f.Meaning = st != null ? st.CustodyNote(row.Id) ?? "" : "";
            f.Serial = cf != null ? cf.Serial : "";
            f.Soul = CardReadout.Group8(row.Id);
            // The short id keeps the first 12 characters.
            f.SoulShort = row.Id.Length > 12 ? row.Id.Substring(0, 12) : row.Id;
            // A zero AddedAt leaves the secured date unset. The sealed date likewise needs a vault
            // head with a saved time.
            if (row.AddedAt > 0) f.Secured = Day(row.AddedAt);
            VaultRow v = st != null ? st.VaultHead(row) : null;
            if (v != null && v.SavedAt > 0) f.Sealed = Day(v.SavedAt);
            if (cf != null && cf.E != null)
            {
                // The biome and catalyst only come from facts that carry an entity. Without them
                // they stay unset.
                f.Biome = CardFacts.PlaceName(cf.E.Biome).ToUpperInvariant();
                f.Catalyst = (cf.E.Catalyst ?? "").ToUpperInvariant();
            }
            return f;
        }

        static string Named(Func<string, string> nameIn, string id)
        {
            string n = nameIn != null ? nameIn(id) : null;
            // A parent not in this archive shows its id's first 8 characters in upper case with a
            // note. For example, "abcdef123456" gives "ABCDEF12 (NOT IN YOUR ARCHIVE)".
            return !string.IsNullOrEmpty(n) ? n : (id.Length > 8 ? id.Substring(0, 8) : id).ToUpperInvariant() + " (NOT IN YOUR ARCHIVE)";
        }

        /// <summary>
        /// Turns Unix milliseconds into the device's local date, written as yyyy-MM-dd.
        /// </summary>
        static string Day(long ms) { return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd", IC); }
    }
}
