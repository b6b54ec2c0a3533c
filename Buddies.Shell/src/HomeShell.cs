/*
 * Part of the home screen's MonoBehaviour that handles two jobs: sending a buddy from the home
 * vale back to the phone, and the card panel that shows one buddy's file and dossier. ReadSendBack
 * stamps each row with SendOk and SendWhy. AskSendBack parks a row in _sendAsk, DrawSendAsk shows
 * the confirmation each GUI pass, and SendBack moves it either through the account with the async
 * SendOnline or through the link's SealMove. OpenCardPanel builds the deck and calls LoadCard,
 * which fills the _cp fields from the store; BuildFileSecs turns the file facts into sections, and
 * ReadCardPanel refreshes the panel's texts from the matching row in _rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using UnityEngine;

using Buddies.Body;
using Buddies.Data;
using Buddies.Net;
using Buddies.UI;
using Buddies.Cards;

using Debug = UnityEngine.Debug;

namespace Buddies.Shell
{
    /// <summary>
    /// The home screen.
    /// </summary>
    public sealed partial class HomeShell : MonoBehaviour
    {
        /// <summary>
        /// Row waiting for a yes or no in the send-back dialog; null means no dialog. Cleared by
        /// SendBack, by NOT NOW, or by a click outside the box.
        /// </summary>
        Row _sendAsk;
        /// <summary>
        /// Set while an online move is in flight so a second press cannot start another; SendOnline
        /// clears it in its finally block.
        /// </summary>
        bool _sending;
        float _sendBodyH;
        /// <summary>
        /// String instance last used to measure step three of the empty panel; it is compared by
        /// reference, so a new instance forces a re-measure.
        /// </summary>
        string _bStep3For;

        bool _cpOpen;
        string _cpId;
        /// <summary>
        /// Index in _cpDeck of the card shown now; ReadCardPanel shows it one-based as "n OF
        /// count".
        /// </summary>
        int _cpAt;
        string _cpPending;
        bool _cpFirst;
        float _cpPendAt;
        int _cpShotMode;
        EntityRow _cpRow;
        CardFacts _cpFacts;
        Dossier _cpD;
        CardBack.FileFacts _cpFile;
        CardDecor _cpDeco;
        float _cpTabMax;
        RenderTexture _cpFace;
        RenderTexture _cpOut;
        Material _cpFoil;
        PartsKit _cpKit;
        BuddyTuneFile _cpTune;
        WarDressKit _cpDress;
        Texture _cpBakedStill;
        string _cpWantsFor;
        bool _cpBaked;
        string _cpBakedId;
        int _cpBakedW;
        int _cpBakedH;
        int _cpBakedDeco;
        int _cpBakedLook;
        int _cpWantW;
        int _cpWantH;
        CardLooks.Layer _cpFr;
        CardLooks.Layer _cpBd;
        /// <summary>
        /// Kind of the shown buddy as set by ReadCardPanel: 0 waiting here, 1 lives in a vale, 2
        /// life ended.
        /// </summary>
        const int CpKeys = 6;
        int _cpKind;
        bool _cpSendOk;
        bool _cpArrived;
        string _cpHintFor;
        const string CpMore = "MORE BELOW  -  SCROLL OR ENLARGE THE WINDOW";

        GameObject _lvGo;
        Camera _lvCam;
        BuddyView _lvView;
        Transform _lvWorld;
        BuddyStage _lvStage;
        string _lvId;
        bool _lvInspect;
        bool _lvHold;
        int _lvFit;
        Rect _lvRect;
        Material _lvDecode;
        RenderTexture _lvOut;
        bool _lvDrag;
        Vector2 _lvLast;
        const float LvHandover = 0.72f;
        const float LvHoldClock = 3.2f;

        const string GuideSeenPref = "home.guide.seen";
        int _helpAt;
        bool _helpFirst;
        float _helpHTotal;

        bool _itOnline;
        bool _itShowHow;
        bool _itWayOn;
        int _itTextVer;
        GUIStyle _itWrap;
        GUIStyle _itWrapB;
        int _itAskN;
        volatile bool _itSending;
        volatile bool _itRefresh;
        volatile int _itPostBad;
        volatile bool _itNoteGood;

        bool _showAccount;
        BuddyStills _stills;
        DnaHelix _hx;
        bool _accOn;
        bool _linkOn;
        bool _linkPairing;
        string _chipAccFor;
        string _chipLinkFor;
        bool _lkWaitOn;
        float _emptyH;
        string _emptyFor;
        string _goScene;
        bool _goShown;

        GUIStyle _oWord;
        GUIStyle _oTag;
        GUIStyle _oLine;
        GUIStyle _oTitle;
        GUIStyle _oName;
        GUIStyle _oBody;
        GUIStyle _oSmall;
        GUIStyle _oSmallC;
        GUIStyle _oChip;
        GUIStyle _oTime;
        GUIStyle _oNav;
        GUIStyle _oArrow;
        float _chipW0;
        float _chipW1;
        float _chipW2;
        float _chipW3;
        float _wWord;
        float _wTag;
        float _wAcc;
        float _wLink;
        float _wVales;
        float _wSound;
        int _waitN;
        float _navCountW;
        float _moreW;

        const string StripHint = "TAP ONE TO CHOOSE IT";
        const string StripHintMore = "TAP ONE TO CHOOSE IT  -  THE WHEEL, A DRAG OR THE ARROWS SHOW THE REST";

        float _updLineH;
        string _updLineFor;
        bool _navKeys;
        Page _page;

        int _stFpsCur;
        int _stMsaaCur;
        int _stText;
        int _stMusic;
        int _stFx;
        int _stVale;
        int _stVoice;
        int _stUi;
        int _stAmb;
        int _stTalk;
        int _stCare;
        int _stMotion;
        int _stQual;
        bool _stSaveOk;
        bool _stAccOn;
        bool _stCodexWas;
        Rect _volRect;
        bool _volDrag;
        Func<ArchiveStore> _themeHost;
        bool _lookErr;
        float _wFounded;
        float _wNotFounded;

        ArchiveStore _store;
        HomeDriver _driver;
        HomePanel _panel;
        int _awayCount;
        int _total;
        bool _showLink;
        bool _showUpdate;
        Vector2 _scroll;
        GUIStyle _h1;
        GUIStyle _h2;
        GUIStyle _b;
        GUIStyle _s;

        Ask _asking;
        Ask _askDone;
        bool _askByHand;
        bool _askEnded;
        bool _roadWasBusy;
        float _askFrom;
        int _askArrived;
        string _askFail;
        const float AskEvery = 60f;
        const float AskGap = 20f;
        const float ArrivedFor = 600f;
        static float _nextAskAt;
        static string _heldSlot;
        static DateTime _baseSync;
        static bool _baseSettled;
        const float BaseFor = 20f;
        const string PhoneWait = "WAITING FOR YOUR PHONE - OPEN THE APP ON YOUR PHONE, IT CONNECTS BY ITSELF";

        void ReadSendBack(Row r, bool online, bool paired, bool ready)
        {
            // Reasons are checked in a fixed order and the first one found wins: custody note,
            // shelf tag, phone refusal, then account or pairing state.
            string why = null;
            if (!r.InVale)
            {
                // CustodyNote is read with .Length, so it must return an empty string rather than
                // null when there is nothing to say.
                string custody = _store.CustodyNote(r.Id);
                string shelf = _store.ShelfTag(r.Id);
                string notToPhone = _store.WhyNotToPhone(r.Id);
                if (custody.Length > 0)
                    why = custody;
                else if (shelf != null)
                    why = r.Name + " IS " + shelf;
                else if (notToPhone != null)
                    why = notToPhone;
                else if (online)
                {
                    if (!ready)
                        why = "YOUR ACCOUNT CANNOT BE REACHED NOW - IT CAN GO BACK ONCE IT ANSWERS";
                }
                else if (!paired)
                    why = "PAIR YOUR PHONE FIRST (THE LINK) - THEN IT CAN GO BACK";
            }
            // A buddy living in a vale never gets SendOk, and its SendWhy stays empty because the
            // checks above are skipped. Example: offline, not paired, no notes gives the pairing
            // message and SendOk false.
            r.SendOk = !r.InVale && why == null;
            r.SendWhy = why ?? "";
        }

        void DrawBuddiesEmpty(Palette P, float s, Rect r)
        {
            Event ev = Event.current;
            // The backing panel is painted only on Repaint, while the text calls below run on
            // every event.
            if (ev.type == EventType.Repaint)
                UIKit.DrawPanel(r, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, 14f, 2f, 0f, 3f);

            float x = r.x + 24f * s;
            // Width is capped at 760 scaled units. Example at s = 1 and r.width 900: w = min(852,
            // 760) = 760, so textW = 760 - 34 - 16 = 710.
            float w = Mathf.Min(r.width - 48f * s, 760f * s);
            float y = r.y + 18f * s;
            float titleH = UIKit.LineH(_oTitle);
            Tx(new Rect(x, y, w, titleH), "NOBODY LIVES AT THE HOME VALE YET", _oTitle, P.Ink);
            y += titleH + 4f * s;
            Tx(new Rect(x, y, w, UIKit.LineH(_oBody)), "SEND A BUDDY HOME FROM YOUR PHONE IN THREE STEPS:", _oBody, P.Dim);
            y += UIKit.LineH(_oBody) + 14f * s;

            float disc = 34f * s;
            float textW = w - disc - 16f * s;
            // Step heights are re-measured only when the text width moves by more than half a
            // pixel or step three's text is a different string, so steady frames reuse _bStepH.
            if (Mathf.Abs(_bStepW - textW) > 0.5f || !ReferenceEquals(_bStep3For, _bEmptyLast))
            {
                _bStepW = textW;
                _bStep3For = _bEmptyLast;
                for (int i = 0; i < 3; i++)
                    _bStepH[i] = Mathf.Max(disc, UIKit.TextH(_b, i == 2 ? _bEmptyLast : BSteps[i], textW));
            }
            for (int i = 0; i < 3; i++)
            {
                if (ev.type == EventType.Repaint)
                {
                    Rect dr = new Rect(x, y, disc, disc);
                    GUI.DrawTexture(dr, UIKit.Disc(Color.Lerp(P.Deep, P.Gold, 0.25f), P.Gold, 0.08f));
                    Tx(dr, StepNum[i], _oChip, P.Gold);
                }
                Tx(new Rect(x + disc + 16f * s, y + 4f * s, textW, _bStepH[i]), i == 2 ? _bEmptyLast : BSteps[i], _b, P.Ink);
                y += _bStepH[i] + 14f * s;
            }
        }

        void GoToIt(Row r)
        {
            if (_store == null) return;
            // If the home holds the deed of the buddy's vale, that vale becomes the chosen one:
            // saved as a pref, copied into the deed fields, and an invite is asked for.
            if (r.WhereId.Length > 0 && _store.HoldsDeed(r.WhereId))
            {
                _store.SetPref("vale_deed", r.WhereId);
                _deedId = r.WhereId;
                _deedName = r.Where;
                _deedsAt = -100f;
                ValeInvite.Ask(r.Id);
            }
            Seen(r.Id);
            // If the row has no vale name, the name of the current deed is used in the activity
            // line and the loading text.
            string vale = r.Where.Length > 0 ? r.Where : _deedName;
            HomeActivity.Add("FOLLOWING " + r.Name + " IN " + vale, HomeActivity.Kind.Info);
            LoadSoon("Habitat", "OPENING " + vale + " - FOLLOWING " + r.Name + " ...");
        }

        void AskSendBack(Row r)
        {
            // Rows that ReadSendBack did not mark as sendable never open the dialog.
            if (_store == null || !r.SendOk) return;
            _sendAsk = r;
            _sendTitle = "SEND " + r.Name + " BACK TO THE PHONE?";
            _sendBody = _store.ServerLedger
                ? "IT MOVES THROUGH YOUR ACCOUNT: IT LEAVES THIS HOME VALE NOW AND SHOWS ON YOUR PHONE AT ITS NEXT SYNC. NOTHING IS COPIED - ONE PLACE HOLDS IT."
                : "IT IS SEALED NOW AND SHOWS ON THE PHONE AT ONCE. THE CABLE OR THE WI-FI CARRIES IT WHEN YOUR PHONE CONNECTS.";
            // A width of -1 forces DrawSendAsk to re-measure the new body text on its next pass.
            _sendBodyW = -1f;
        }

        void DrawSendAsk(Palette P, float s)
        {
            Event ev = Event.current;
            Scrim();
            // The dialog is at most 560 scaled units wide. Example at s = 1 on a 1280 wide screen:
            // boxW 560, textW 520, and each button (520 - 10) / 2 = 255 wide.
            float boxW = Mathf.Min(Screen.width - 40f * s, 560f * s);
            float textW = boxW - 40f * s;
            if (Mathf.Abs(_sendBodyW - textW) > 0.5f)
            {
                _sendBodyW = textW;
                _sendBodyH = UIKit.TextH(_b, _sendBody, textW);
            }
            float btnH = 48f * s;
            // The box height adds top padding, title, gap, body, gap, buttons and bottom padding,
            // so the box is centred around its real content.
            float boxH = 20f * s + UIKit.LineH(_oTitle) + 12f * s + _sendBodyH + 18f * s + btnH + 18f * s;
            Rect box = new Rect(Screen.width / 2f - boxW / 2f, Screen.height / 2f - boxH / 2f, boxW, boxH);
            if (ev.type == EventType.Repaint)
                UIKit.DrawPanel(box, P.Surface, P.Gold, 16f, 2.5f, 10f, 3f);

            float x = box.x + 20f * s;
            float y = box.y + 20f * s;
            Tx(new Rect(x, y, textW, UIKit.LineH(_oTitle)), _sendTitle, _oTitle, P.Ink);
            y += UIKit.LineH(_oTitle) + 12f * s;
            Tx(new Rect(x, y, textW, _sendBodyH), _sendBody, _b, P.Dim);
            y += _sendBodyH + 18f * s;

            float half = (textW - 10f * s) / 2f;
            // The row is copied first because SendBack clears _sendAsk; the yes button acts only
            // while a row is still asked.
            Row asked = _sendAsk;
            if (UIKit.FitButton(new Rect(x, y, half, btnH), "YES, SEND IT BACK", UIKit.BtnPri) && asked != null)
                SendBack(asked);
            if (UIKit.FitButton(new Rect(x + half + 10f * s, y, half, btnH), "NOT NOW", UIKit.Btn))
                _sendAsk = null;
            // A mouse press outside the box dismisses the dialog and consumes the event, so the
            // click does not reach controls behind the scrim.
            if (ev.type == EventType.MouseDown && !box.Contains(ev.mousePosition))
            {
                _sendAsk = null;
                ev.Use();
            }
        }

        void SendBack(Row r)
        {
            // The dialog closes before any check, so a refused or repeated send still leaves no
            // dialog open.
            _sendAsk = null;
            if (_store == null || !r.SendOk) return;
            if (_store.ServerLedger)
            {
                // Online path: only one move at a time; the result arrives later through
                // SendOnline.
                if (_sending) return;
                _sending = true;
                HomeActivity.Doing("SENDING " + r.Name + " BACK TO THE PHONE ...");
                SendOnline(r.Id, r.Name);
                return;
            }
            if (_driver == null) return;
            // Local path: SealMove returns null on success or a failure text, which is shown in
            // upper case.
            string fail = _driver.Link.SealMove(r.Id, false);
            if (fail != null)
                HomeActivity.Add(r.Name + ": " + fail.ToUpperInvariant(), HomeActivity.Kind.Bad);
            else
            {
                HomeActivity.Add(r.Name + " IS ON THE PHONE NOW - IT ARRIVES WHEN YOUR PHONE CONNECTS", HomeActivity.Kind.Good);
                // On success the driver is asked to pass the change on soon.
                _driver.PassSoon();
            }
            _readAt = -10f;
        }

        /// <summary>
        /// Declared async void, so nothing awaits it; every exception is caught here, and the
        /// finally block always releases _sending and clears the busy line.
        /// </summary>
        async void SendOnline(string id, string nm)
        {
            try
            {
                string fail = await Nexus.CustodyMove(_store, id, false);
                HomeActivity.Add(fail != null ? nm + ": " + fail : nm + " IS ON THE PHONE NOW - IT SHOWS THERE AT ITS NEXT SYNC",
                                 fail != null ? HomeActivity.Kind.Bad : HomeActivity.Kind.Good);
            }
            catch (NexusException e)
            {
                // An auth failure asks the user to sign in again; any other server failure says
                // that nothing moved.
                HomeActivity.Add(nm + ": " + (e.Kind == NexusFail.Auth ? "SIGN IN AGAIN" : "THE SERVER DID NOT ANSWER - NOTHING MOVED"), HomeActivity.Kind.Warn);
            }
            catch (Exception e)
            {
                Debug.LogError("[HOME] send back: " + e);
                HomeActivity.Add(nm + ": THE MOVE FAILED - NOTHING MOVED", HomeActivity.Kind.Bad);
            }
            finally
            {
                _sending = false;
                HomeActivity.Doing("");
                _readAt = -10f;
            }
        }

        static string[] MakeCpTabs()
        {
            // Tab 0 is the buddy's file, and each dossier tab sits one place later, so the array
            // holds one more entry than Dossier.TABS.
            string[] tabs = new string[Dossier.TABS.Length + 1];
            tabs[0] = "THE FILE";
            for (int i = 0; i < Dossier.TABS.Length; i++)
                tabs[i + 1] = Dossier.TABS[i];
            return tabs;
        }

        bool CardPanelOpen { get { return _cpOpen; } }

        void OpenCardPanel(string id, List<string> deck)
        {
            // The panel opens only for buddies present in _rows; RowOf returns null for any other
            // id.
            if (_store == null || string.IsNullOrEmpty(id)) return;
            if (RowOf(id) == null)
            {
                Toast("THAT BUDDY IS NOT AT THE HOME VALE");
                return;
            }
            _cpDeck.Clear();
            if (deck != null) _cpDeck.AddRange(deck);
            _cpAt = _cpDeck.IndexOf(id);
            // If the id is not in the given deck, it is put at the front so stepping still has a
            // place to start.
            if (_cpAt < 0)
            {
                _cpDeck.Insert(0, id);
                _cpAt = 0;
            }
            // The panel opens only if the card loaded; LoadCard shows its own toast when it fails.
            if (!LoadCard(id)) return;
            _cpOpen = true;
            // Sound failures are swallowed so audio cannot stop the panel from opening.
            try { Snd.Play("card.expand", 1f, 0f); } catch (Exception) { }
        }

        void CloseCardPanel()
        {
            if (!_cpOpen) return;
            // Any live view is stopped before the card state is cleared.
            LiveStop();
            _cpOpen = false;
            _cpId = null;
            _cpRow = null;
            _cpD = null;
            _cpFacts = null;
            _cpFile = null;
            _cpDeco = null;
            _cpFr = _cpBd = null;
            _cpDecoK = -1f;
            _cpFileSecs.Clear();
            _cpBaked = false;
            // Passing nulls drops the still requests the panel made.
            if (_stills != null) _stills.SleepWants(null, null, null, null, null);
            _cpWantsFor = null;
            try { Snd.Play("click", 1f, 0f); } catch (Exception) { }
        }

        bool LoadCard(string id)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The row comes from the store here, while RowOf searches _rows; a buddy can be in one
            // and not the other.
            EntityRow row = _store.Get(id);
            if (row == null)
            {
                Toast("THAT BUDDY IS NOT IN THIS ARCHIVE");
                return false;
            }
            // The live view is stopped only when switching to another buddy, so reloading the same
            // card keeps it running.
            if (_cpId != id) LiveStop();
            _cpId = id;
            _cpRow = row;
            Seen(id);
            _cpFacts = CardScreen.MakeFacts(_store, id, true);
            _cpDeco = null;
            _cpFr = _cpBd = null;
            _cpDecoK = -1f;
            // Decoration, dossier and file are each built in their own try block, so one failure
            // leaves the other two; a failed part stays null.
            try
            {
                _cpDeco = CardLooks.Applied(_store, id);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[HOME] the card's decoration: " + e.Message);
            }

            _cpD = null;
            try
            {
                ArchiveStore st = _store;
                _cpD = new Dossier(row, st.LoadLife(row))
                {
                    Echoes = st.Echoes(id),
                    ArenaRec = st.BattleRec(id),
                    ArenaHistory = st.BattlesOf(id, 8),
                    NameLookup = x => CardScreen.NameIn(st, x)
                };
                _cpD.Store = st;
                _cpD.StillOf = x => _stills == null || string.IsNullOrEmpty(x) ? null : _stills.Get(x);
                // Every dossier tab is asked for once here, when the card loads.
                for (int i = 0; i < Dossier.TABS.Length; i++)
                    _cpD.Tab(Dossier.TABS[i]);
            }
            catch (Exception e)
            {
                Debug.LogError("[HOME] the card's dossier: " + e);
                _cpD = null;
            }

            try
            {
                ArchiveStore st = _store;
                CardFacts mine = _cpFacts;
                // The facts lambda reuses the facts already made for this card and builds fresh
                // ones only for other ids; if the dossier failed, it is passed as null.
                _cpFile = CardScreen.BuildFile(st, row, _cpD,
                    x => x == id ? mine : CardScreen.MakeFacts(st, x, true),
                    x => CardScreen.ValeIn(st, x),
                    x => CardScreen.NameIn(st, x),
                    "");
            }
            catch (Exception e)
            {
                Debug.LogError("[HOME] the card's file: " + e);
                _cpFile = null;
            }

            BuildFileSecs();
            _cpPanel.OnAction = CpAction;
            // Both lists scroll back to the top, and -1 heights make them re-measure for the new
            // card.
            _cpPageList.Y = 0f;
            _cpFileList.Y = 0f;
            _cpPageH = _cpFileH = -1f;
            _cpName = BuddyName.Upper(row.Name, row.Id);
            _cpBaked = false;
            _cpHintW = -1f;
            try { _store.MarkSeen(id); } catch (Exception) { }
            BuddyFocus.Watched(ArchiveSlot.Active, id);
            ReadCardPanel();
            // The id in the log is cut to at most 12 characters.
            Debug.Log("[HOME] card panel " + id.Substring(0, Math.Min(12, id.Length)) + " " + _cpName + " read in " + watch.ElapsedMilliseconds + " ms");
            return true;
        }

        void CpStep(int dir)
        {
            int count = _cpDeck.Count;
            // With fewer than two cards there is nothing to step to.
            if (count < 2) return;
            for (int step = 1; step < count; step++)
            {
                // The double modulo keeps the index in range for negative steps. Example: count 5,
                // _cpAt 0, dir -1, step 1 gives ((-1 % 5) + 5) % 5 = 4.
                int at = ((_cpAt + dir * step) % count + count) % count;
                // Cards whose buddy has left _rows are skipped; if every other card is gone, the
                // position stays where it was.
                if (RowOf(_cpDeck[at]) != null)
                {
                    _cpAt = at;
                    LoadCard(_cpDeck[at]);
                    try { Snd.Play("click", 1f, 0f); } catch (Exception) { }
                    return;
                }
            }
        }

        Row RowOf(string id)
        {
            if (id == null) return null;
            // Linear search that returns the first row with the id.
            foreach (Row r in _rows)
                if (r.Id == id) return r;
            return null;
        }

        void CpAction(string action)
        {
            // Only the "rebirth" action is handled; any other action does nothing.
            if (action != "rebirth" || _cpRow == null || _store == null) return;
            EchoRow echo;
            string why;
            // Rebirth returns null when it refuses, and why may then give the reason.
            if (_store.Rebirth(_cpRow, out echo, out why) == null)
            {
                Debug.Log("[HOME] rebirth refused: " + why);
                HomeActivity.Add(_cpName + ": A NEW LIFE COULD NOT BEGIN" + (string.IsNullOrEmpty(why) ? "" : " - " + why.ToUpperInvariant()), HomeActivity.Kind.Warn);
                return;
            }
            try { Snd.Play("vale.rebirth", 1f, 0f); } catch (Exception) { }
            HomeActivity.Add(_cpName + " BEGINS A NEW LIFE - THE ENDED ONE IS KEPT", HomeActivity.Kind.Good);
            _readAt = -10f;
            LiveStop();
            // The card is rebuilt so the panel shows the new life.
            LoadCard(_cpId);
        }

        void BuildFileSecs()
        {
            _cpFileSecs.Clear();
            CardBack.FileFacts f = _cpFile;
            if (f == null) return;

            // The order of sections here is the order they are shown: identity, family for species
            // only, where it is, then its number.
            DSection identity = new DSection { Title = "IDENTITY", Accent = CpMint };
            identity.Row("NAME", f.Name);
            identity.Row("NICKNAME", f.Nick.Length > 0 ? f.Nick : "-");
            identity.Row("FAVOURITE", f.Fav ? "YES" : "-");
            Ink(identity, "CLASS", f.ClassRow, 1);
            if (f.Worth.Length > 0) identity.Row("WORTH", f.Worth);
            _cpFileSecs.Add(identity);

            if (f.Species)
            {
                DSection family = new DSection { Title = "ITS FAMILY", Accent = CpPink };
                Ink(family, "GENERATION", f.Gen, 1);
                if (f.Stage.Length > 0) Ink(family, "AGE", f.Stage, 1);
                if (f.Tier.Length > 0) Ink(family, "RARITY", f.Tier, 4);
                if (f.Carrier.Length > 0) family.Row("MOTHER", f.Carrier);
                if (f.Sire.Length > 0) family.Row("FATHER", f.Sire);
                if (f.Carrier.Length == 0 && f.Sire.Length == 0)
                    family.Text("The first of its line -- grown from its seed. Its whole family is on the FAMILY page.");
                _cpFileSecs.Add(family);
            }

            Color whereInk = f.Where == CardWhere.None ? ArchiveTheme.P.Dim : CardBack.WhereColor(f.Where);
            DSection where = new DSection { Title = "WHERE IT IS", Accent = whereInk };
            where.Row("NOW", f.WhereTag);
            if (f.ValeName.Length > 0) where.Row("VALE", f.ValeName);
            // A null best-friend name leaves the row out; an empty one shows "NO FRIEND YET".
            string friend = _cpD != null ? ((CardBack.IFileSource)_cpD).BestFriendName : null;
            if (friend != null) where.Row("BEST FRIEND", friend.Length > 0 ? friend : "NO FRIEND YET");
            if (f.Meaning.Length > 0) where.Text(f.Meaning);
            _cpFileSecs.Add(where);

            DSection number = new DSection { Title = "ITS NUMBER", Accent = CpGold };
            Ink(number, "No.", f.Serial, 2);
            // The full soul key is shown when present; otherwise the short form is used.
            Ink(number, "SOUL KEY", f.Soul.Length > 0 ? f.Soul : f.SoulShort, 2);
            if (f.Secured.Length > 0) Ink(number, "JOINED YOU", f.Secured, 1);
            if (f.Sealed.Length > 0) Ink(number, "LAST SAVED", f.Sealed, 1);
            Ink(number, "FROM", f.Biome, 1);
            Ink(number, "SPECIAL", f.Catalyst, 3);
            _cpFileSecs.Add(number);
        }

        static void Ink(DSection sec, string label, string value, byte look)
        {
            // A null value becomes empty text. The rich text is built later with the palette
            // passed in, and if that throws or returns nothing, the plain value is shown.
            string v = value ?? "";
            sec.RowRich(label, v, P =>
            {
                string rich = null;
                try { rich = CardReadout.FileValue(v, look, P); } catch (Exception) { }
                return string.IsNullOrEmpty(rich) ? v : rich;
            }, 0f);
        }

        void ReadCardPanel()
        {
            // Nothing to read if the panel is closed and no card is held.
            if (!_cpOpen && _cpId == null) return;
            Row r = RowOf(_cpId);
            if (r == null)
            {
                // If the buddy has left the home vale, an open panel logs it and closes itself.
                if (_cpOpen)
                {
                    HomeActivity.Add(_cpName + " IS NOT AT THE HOME VALE ANY MORE", HomeActivity.Kind.Info);
                    CloseCardPanel();
                }
                return;
            }
            ReadSendBack(r, _store.ServerLedger, HomeKit.PairedNow(_store), Nexus.Ready);
            // An ended life takes precedence over living in a vale.
            _cpKind = !r.Alive ? 2 : r.InVale ? 1 : 0;
            _cpSendOk = r.SendOk;
            _cpArrived = r.Arrived;
            _cpWake = "GO LIVE IN " + _deedName;
            _cpWhere = _cpKind == 2 ? "ITS LIFE HAS ENDED - ITS STORY IS KEPT ON ITS CARD"
                     : _cpKind == 1 ? (r.Where.Length > 0 ? "LIVES IN " + r.Where : "LIVES IN A VALE")
                     : "WAITING HERE - NOT IN A VALE YET";
            string keys = _cpKind == 2 ? "" : "  THE CARD'S OWN KEYS: WAKE SAYS HELLO, INSPECT LETS YOU LOOK IT OVER.";
            // For a waiting buddy the hint is either the go-live line or the reason it cannot be
            // sent back; ended lives get no key hint.
            _cpHint = (_cpKind == 0 ? (r.SendOk ? "GO LIVE IN " + _deedName + " MOVES IT INTO THE VALE TO LIVE THERE." : r.SendWhy)
                     : _cpKind == 1 ? "GO TO IT OPENS " + (r.Where.Length > 0 ? r.Where : "ITS VALE") + " AND FOLLOWS " + _cpName + "."
                     : "ITS LIFE HAS ENDED. EVERYTHING IT LIVED IS KEPT ON THE PAGES BESIDE ITS CARD.") + keys;
            // One-based count. Example: _cpAt 2 in a deck of 5 shows "3 OF 5".
            _cpCount = (_cpAt + 1) + " OF " + _cpDeck.Count;
        }
    }
}
