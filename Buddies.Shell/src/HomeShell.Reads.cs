using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Buddies.Body;
using Buddies.Core;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.Habitat;
using Buddies.Net;
using Buddies.UI;
using Buddies.UI.Kit;
using Buddies.Cards;
using Buddies.Cards.Codex;
using Buddies.Arena;

namespace Buddies.Shell
{
    /// <summary>
    /// The home OS: the items strip and its send-to-phone sheet, the lifecycle of the home page's own caches,
    /// and the slow reads of the account, the phone link and the owned deeds.
    /// </summary>
    public sealed partial class HomeShell : MonoBehaviour
    {
        /// <summary>Measures the item descriptions at width `w`, once per text version, width and gui scale.</summary>
        private void ItemsMeasure(float w, float s)
        {
            // Measuring wrapped text is costly, so it reruns only when the text version, the width
            // (by half a pixel or more) or the scale changes. For example, a width going from 300
            // to 300.3 keeps the old heights.
            if (_itMeasVer == _itTextVer && Mathf.Abs(_itMeasW - w) < 0.5f && Mathf.Abs(_itMeasK - _itK) < 0.0001f) return;
            _itMeasVer = _itTextVer; _itMeasW = w; _itMeasK = _itK;
            for (int a = 0; a < 3; a++)
            {
                // The "how" text wraps in 40 scaled pixels less than the full width and never
                // reports less than one 26-pixel line, so an empty entry still keeps its row.
                _itHowH[a]  = Mathf.Max(26f * s, UIKit.TextH(_itWrapB, _itHow[a] ?? "", w - 40f * s));
                _itElseH[a] = UIKit.TextH(_itWrap, _itElse[a] ?? "", w);
            }
        }

        /// <summary>One catalogue card: the item picture with its count chip, the name and description beside it,
        /// and the USE button - plus SEND TO PHONE when the card can be sent.</summary>
        private void ItemsDrawCard(Palette P, float s, ItemsCard c, int i, Rect cr, float picS)
        {
            Event e = Event.current;
            Color tone = c.Blueprint ? P.Teal : P.Green;
            Rect rt = new Rect(cr.x + 12 * s, cr.y + 12 * s, picS, picS);
            if (e.type == EventType.Repaint)
            {
                UIKit.DrawPanel(cr, new Color(0.04f, 0.07f, 0.13f, 0.92f), P.Line, 12, 1.4f);
                Fill(new Rect(cr.x + 1.5f * s, cr.y + 12 * s, 3 * s, cr.height - 24 * s), tone);
                UIKit.DrawPanel(rt, new Color(0.040f, 0.070f, 0.125f), tone, 10, 1.6f);
                Rect pr = new Rect(rt.x + 3 * s, rt.y + 3 * s, rt.width - 6 * s, rt.height - 6 * s);
                bool done = MarketArt.Draw(pr, 1, c.Item, null, null);
                if (!done)
                {
                    // a pulsing disc until the picture lands
                    Color pc = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, 0.25f + 0.15f * Mathf.Sin(Time.unscaledTime * 3f));
                    GUI.DrawTexture(new Rect(pr.center.x - pr.width * 0.30f, pr.center.y - pr.width * 0.30f, pr.width * 0.6f, pr.width * 0.6f), UIKit.Disc(P.Line, P.Line, 0.05f));
                    GUI.color = pc;
                }
                // A negative CountW means the count chip has not been measured yet; it is measured
                // on the first repaint and then reused.
                if (c.CountW < 0f) c.CountW = UIKit.Width(c.Count, _oChip) + 14 * s;
                Rect cb = new Rect(rt.xMax - c.CountW - 4 * s, rt.yMax - 24 * s, c.CountW, 20 * s);
                Chip(cb, c.Count, c.Always ? P.Green : P.Gold, true);
            }
            // name + description to the right of the picture
            float ty = rt.xMax + 12 * s;
            float tw = cr.xMax - 12 * s - ty;
            Tx(new Rect(ty, cr.y + 12 * s, tw, UIKit.LineH(_oName)), c.Name, _oName, P.Ink);
            float dy = cr.y + 14 * s + UIKit.LineH(_oName);
            Tx(new Rect(ty, dy, tw, rt.yMax - dy), c.Desc, _itWrap, P.Dim);
            // the buttons: USE, and SEND TO PHONE beside it when the card can be sent
            float by = cr.yMax - 12 * s - 36 * s;
            float bw = cr.width - 24 * s;
            // SEND TO PHONE takes at most 40% of the row, capped at 170 scaled pixels; with a
            // 300-pixel row that is 120, and USE gets the remaining 172 after the 8-pixel gap.
            float sw = c.Sendable ? Mathf.Min(170 * s, bw * 0.40f) : 0f;
            Rect br = new Rect(cr.x + 12 * s, by, bw - (sw > 0 ? sw + 8 * s : 0f), 36 * s);
            // A press that ends a drag of the list must not count as a click, so USE and SEND fire
            // only while the list is not being dragged.
            if (UIKit.FitButton(br, c.Use, UIKit.BtnPri) && !_itList.Dragging) ItemsUse(c);
            if (c.Sendable && UIKit.FitButton(new Rect(br.xMax + 8 * s, by, sw, 36 * s), "SEND TO PHONE", UIKit.Btn) && !_itList.Dragging) ItemsOpenAsk(c, i);
        }

        /// <summary>One trip row: the item's picture, its words and line, and a chip in the trip's colour.</summary>
        private void ItemsDrawTrip(Palette P, float s, ItemsTrip t, Rect rr, float viewH)
        {
            // Rows wholly above or below the visible list, and every non-Repaint event, draw
            // nothing; a trip row has no buttons, so skipping layout and input events loses
            // nothing.
            if (rr.yMax < 0f || rr.y > viewH || Event.current.type != EventType.Repaint) return;
            UIKit.DrawPanel(rr, new Color(0.04f, 0.07f, 0.13f, 0.92f), P.Line, 12, 1.4f);
            Fill(new Rect(rr.x + 1.5f * s, rr.y + 10 * s, 3 * s, rr.height - 20 * s), t.Col);
            Rect pr = new Rect(rr.x + 10 * s, rr.y + 7 * s, rr.height - 14 * s, rr.height - 14 * s);
            UIKit.DrawPanel(pr, new Color(0.040f, 0.070f, 0.125f), t.Col, 8, 1.4f);
            MarketArt.Draw(new Rect(pr.x + 2 * s, pr.y + 2 * s, pr.width - 4 * s, pr.height - 4 * s), 1, t.Item, null, null);
            // The chip width is measured once and cached on the trip, then remeasured when the gui
            // scale has moved since the cards were last laid out; a negative width marks it as not
            // yet measured.
            if (t.ChipW < 0f || _itCardK != _itK) t.ChipW = UIKit.Width(t.Chip, _oChip) + 16 * s;
            float lx = pr.xMax + 12 * s;
            float lw = rr.xMax - 12 * s - t.ChipW - 10 * s - lx;
            Tx(new Rect(lx, rr.y + 8 * s, lw, UIKit.LineH(_oBody)), t.Words, _oBody, P.Ink);
            Tx(new Rect(lx, rr.yMax - 8 * s - UIKit.LineH(_oSmall), rr.xMax - 12 * s - lx, UIKit.LineH(_oSmall)), t.Line, _oSmall, P.Dim);
            Chip(new Rect(rr.xMax - 12 * s - t.ChipW, rr.y + 8 * s, t.ChipW, 20 * s), t.Chip, t.Col, true);
        }

        /// <summary>USE, from the pouch: ask Vale Place for that thing, say so in the activity log, then open the habitat.</summary>
        private void ItemsUse(ItemsCard c)
        {
            ValePlace.Ask(c.Item);
            HomeActivity.Add((c.Blueprint ? "SETTING DOWN " : "GIVING ") + c.Name + " IN " + _deedName, HomeActivity.Kind.Info);
            LoadSoon("Habitat", c.Blueprint ? "OPENING " + _deedName + " - SET DOWN THE " + c.Name + " ..." : "OPENING " + _deedName + " - THE GIVE TRAY ...");
        }

        /// <summary>Opens the send-to-phone sheet for one card, unless a parcel is already being sent.</summary>
        private void ItemsOpenAsk(ItemsCard c, int i)
        {
            // Only one parcel may be in flight at a time; _itSending is cleared by the send's
            // continuation.
            if (_itSending) { Toast("A PARCEL IS BEING SENT - ONE MOMENT"); return; }
            _itAsk = i; _itAskItem = c.Item; _itAskName = c.Name;
            // The ask is capped at 999, so a pouch holding 1500 offers SEND ALL 999 while the line
            // above still shows the full 1500.
            _itAskN = Mathf.Min(c.N, 999);
            _itAskHave = "THIS HOME VALE HOLDS " + c.N;
            _itAskAll = "SEND ALL " + _itAskN;
            _itAskLine = "WHAT YOU SEND LEAVES THIS HOME VALE NOW AND ARRIVES ON YOUR PHONE " + (_itOnline ? "AT ITS NEXT SYNC." : "AT THE NEXT CONNECT.");
            try { Snd.Play("click", 1f, 0f); } catch (Exception) { }
        }

        /// <summary>The ask sheet, over a dim page: the thing, what the vale holds, and three choices - send one, send all, not now.
        /// Esc or a press outside the panel counts as not now.</summary>
        private void ItemsDrawAsk(Palette P, float s, Rect area)
        {
            Event e = Event.current;
            float cw = Mathf.Min(area.width - 40f * s, 560f * s);
            float ch = 236f * s;
            Rect cr = new Rect(area.center.x - cw / 2f, area.center.y - ch / 2f, cw, ch);
            if (e.type == EventType.Repaint)
            {
                Fill(area, new Color(0.020f, 0.04f, 0.080f, 0.75f));
                UIKit.DrawPanel(cr, P.Surface, P.Teal, 16, 2.5f, 12, 3);
            }
            float ix = cr.x + 18 * s, iy = cr.y + 14 * s, iw = cr.width - 36 * s;
            Tx(new Rect(ix, iy, iw, UIKit.LineH(_oTitle)), "SEND TO YOUR PHONE", _oTitle, P.Ink);
            iy += UIKit.LineH(_oTitle) + 8 * s;
            float rh = 72f * s;
            Rect pr = new Rect(ix, iy, rh, rh);
            if (e.type == EventType.Repaint)
            {
                UIKit.DrawPanel(pr, new Color(0.040f, 0.070f, 0.125f), P.Teal, 10, 1.6f);
                MarketArt.Draw(new Rect(pr.x + 3 * s, pr.y + 3 * s, rh - 6 * s, rh - 6 * s), 1, _itAskItem, null, null);
            }
            float tx = pr.xMax + 14 * s, tw = cr.xMax - 18 * s - tx;
            Tx(new Rect(tx, iy, tw, UIKit.LineH(_oName)), _itAskName, _oName, P.Ink);
            Tx(new Rect(tx, iy + UIKit.LineH(_oName) + 2 * s, tw, UIKit.LineH(_oSmall)), _itAskHave, _oSmall, P.Gold);
            Tx(new Rect(tx, iy + UIKit.LineH(_oName) + UIKit.LineH(_oSmall) + 6 * s, tw, rh - UIKit.LineH(_oName) - UIKit.LineH(_oSmall) - 6 * s), _itAskLine, _itWrap, P.Dim);
            float byy = cr.yMax - 16 * s - (44f * s);
            float bh = 44f * s;
            float bw = (iw - 16 * s) / 3f;
            // The buttons form an else-if chain, so at most one choice acts in a single event.
            if (UIKit.FitButton(new Rect(ix, byy, bw, bh), "SEND 1", UIKit.Btn)) { ItemsSend(_itAskItem, 1); _itAsk = -1; }
            else if (UIKit.FitButton(new Rect(ix + bw + 8 * s, byy, bw, bh), _itAskAll, UIKit.BtnPri)) { ItemsSend(_itAskItem, _itAskN); _itAsk = -1; }
            else if (UIKit.FitButton(new Rect(ix + 2 * (bw + 8 * s), byy, bw, bh), "NOT NOW", UIKit.Btn)) _itAsk = -1;
            // Once a button has closed the sheet, the code returns so the close checks below do
            // not consume the same event.
            if (_itAsk < 0) return;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { _itAsk = -1; e.Use(); return; }
            // A press outside the panel closes the sheet only while the GUI is enabled. The event
            // is used so the page beneath never sees it.
            if (e.type == EventType.MouseDown && GUI.enabled && !cr.Contains(e.mousePosition)) { _itAsk = -1; e.Use(); return; }
            // Every other mouse and wheel event is swallowed, which makes the sheet modal over the
            // page.
            if (e.isMouse || e.type == EventType.ScrollWheel) e.Use();
        }

        /// <summary>SEND N, from the pouch to the phone: signed in -> a parcel POST through the nexus; offline -> sealed
        /// into the link's outbox for the next connect.</summary>
        private void ItemsSend(string item, int n)
        {
            if (_store == null || n < 1) return;
            List<ParcelLine> lines = new List<ParcelLine> { new ParcelLine { Item = item, N = n } };
            string words = n + " " + ArchiveStore.ItemName(item);
            if (_store.ServerLedger)
            {
                _itSending = true; _itNoteGood = false; _itNote = "SENDING " + words + " TO YOUR PHONE ...";
                Task<string> snd;
                // A synchronous throw from starting the send must clear _itSending here, because
                // the continuation is never attached in that case.
                try { snd = Nexus.ParcelSend(_store, lines); }
                catch (Exception e) { _itSending = false; _itNote = "THE PARCEL WAS NOT SENT (" + e.GetType().Name + ")"; return; }
                // The continuation may run off the main thread, so it only sets plain fields that
                // the GUI reads on its next pass.
                snd.ContinueWith(task =>
                {
                    bool ok = task.Status == TaskStatus.RanToCompletion;
                    // A non-null result from ParcelSend is taken as the refusal message. Only a
                    // completed task with a null result counts as sent.
                    bool take = ok && task.Result == null;
                    _itNoteGood = take;
                    _itNote = ok ? (task.Result ?? "SENT " + words + " - IT ARRIVES AT YOUR PHONE'S NEXT SYNC") : "THE PARCEL WAS NOT SENT - SIGN IN AND TRY AGAIN";
                    _itPostBad = take ? 0 : 1;
                    _itPost = take ? "SENT " + words + " TO YOUR PHONE" : "A PARCEL WAS NOT SENT";
                    _itSending = false; _itRefresh = true;
                });
            }
            else
            {
                if (_driver == null) { _itNoteGood = false; _itNote = "THE LINK IS NOT READY - OPEN THE LINK AND TRY AGAIN"; return; }
                string why = _driver.Link.SealParcel(lines, false);
                _itNoteGood = why == null;
                _itNote = why ?? ("PACKED " + words + " - IT TRAVELS TO YOUR PHONE AT THE NEXT CONNECT");
                if (why == null) HomeActivity.Add("PACKED " + words + " FOR YOUR PHONE", HomeActivity.Kind.Good);
                // Clearing _itSig makes the link state be rebuilt whether sealing worked or not;
                // PassSoon asks the link to run its next pass early.
                _driver.PassSoon(); _itSig = "";
            }
            // Setting the read time into the past makes the next read pass run at once, so the
            // counts reflect the send.
            _readAt = -10f;
        }

        // ----- lifecycle --------------------------------------------------------------------------------------

        /// <summary>The home OS's boot: installs the activity log, sets the build line and, when the OS is on,
        /// starts the title helix and the row stills.</summary>
        private void StartOs()
        {
            HomeActivity.Install();
            HomeActivity.Doing("");
            HomeActivity.NamesArrivals = true;
            _buildLine = "H O M E   V A L E     v50.12";

            // When the home OS is switched off, the helix and the stills are never created; code
            // that uses them checks them for null.
            if (!UiLayout.KB(UiSchema.HomeOsOn)) return;

            _hx = new DnaHelix();
            StartCoroutine(LoadStills());
        }

        /// <summary>The home's own face cache: loads the parts kit, sets up the stills component with the card's
        /// look and sleep bindings, then loads the dress kit. A failure leaves the rows without stills.</summary>
        private IEnumerator LoadStills()
        {
            PartsKit kit = null;
            yield return PartsKit.Load(delegate (PartsKit k) { kit = k; });
            // Without a ready kit or a store there are no stills, and _stills stays null; UpdateOs
            // skips its pump in that case.
            if (kit == null || !kit.Ok || _store == null)
            {
                Debug.LogWarning("[HOME] the faces: the kit is not ready -- the rows keep their frames");
                yield break;
            }
            try
            {
                _stills = gameObject.AddComponent<BuddyStills>();
                _stills.MaxLoaded = 64;
                _stills.PerFrame = 1;
                BuddyTuneFile tuneStill = BuddyTuneFile.LoadBaked();
                _stills.Init(kit, tuneStill);

                _stills.LifeOf = sid => SpeciesLook.Of(_store, sid);
                _stills.LookKey = sid => SpeciesLook.LookKey(_store, sid);
                // the card body builds with the same kit and tune as the row stills
                _cpKit = kit; _cpTune = tuneStill;
                _stills.SleepMax = 4;
                // The lambda reads _cpDress at call time, so sleep stages built before the dress
                // kit has loaded receive whatever value it holds then.
                _stills.SleepStage = (sid, root, cam) => CardScreen.SleepingOf(_cpKit, _cpTune, _cpDress, _store, sid, root, cam, null);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[HOME] the faces could not start: " + e.GetType().Name + ": " + e.Message);
                _stills = null;
            }
            // The dress kit is loaded only when the stills started, after the try block, because a
            // yield cannot sit inside a try that has a catch.
            if (_stills != null) yield return WarDressKit.Load(delegate (WarDressKit k) { _cpDress = k; });
        }

        private void UpdateOs()
        {
            if (_stills != null) _stills.Pump();
            if (_hx != null) _hx.Tick(UnityEngine.Mathf.RoundToInt(40f * UIKit.Scale));
            CardLooks.Pump();
            UpdateCardPanel();
            // The scene loads only after the banner words have been shown once. The pending scene
            // is cleared first, so a second frame cannot load it again.
            if (_goScene != null && _goShown) { string scene = _goScene; _goScene = null; SceneManager.LoadScene(scene); }
        }

        private void ReleaseOs()
        {
            HomeActivity.NamesArrivals = false;
            ReleaseCardPanel();
            // Release errors are swallowed so that teardown still reaches the helix and tile
            // cleanup below.
            try { CardLooks.Release(); CodexSheet.Release(); }
            catch (Exception) { }
            if (_hx != null) { _hx.Release(); }
            _hx = null;
            // The tile thumbnails are textures created at runtime, so they are destroyed here.
            foreach (Tile t in _tiles) if (t.Thumb != null) Destroy(t.Thumb);
            _tiles.Clear();
        }

        /// <summary>Queues a scene change; it loads once the banner words have been shown.</summary>
        private void LoadSoon(string scene, string words)
        {
            // Only the first queued scene wins; later requests are ignored until that one loads.
            if (_goScene != null) return;
            _goScene = scene; _goWords = words; _goShown = false;
            HomeActivity.Doing(words);
        }

        /// <summary>Opens the account screen at the top, with the sign-in sheet reset.</summary>
        private void OpenAccount()
        {
            AuthSheet.ResetInline();
            _showAccount = true; _showLink = false; _showUpdate = false; _accList.Y = 0f;
        }

        // =========================================================================================================
        /// <summary>The reads: the living counts, the account chip, the link note, the owned deeds and the activity log.</summary>
        private void ReadOs()
        {
            HomeActivity.Poll(_driver);

            int awake = 0, idle = 0;
            foreach (Row r in _rows)
            {
                // A row in the vale counts as awake. A row outside it counts as waiting only while
                // alive.
                if (r.InVale) {
                    awake++;
                } else if (r.Alive)
                    idle++;
            }
            _waitN = idle;
            // The navigation badge text is rebuilt only when the row count changes; a width of -1
            // marks it for remeasuring.
            if (_navN != _rows.Count) { _navN = _rows.Count; _navCount = _navN > 0 ? _navN.ToString() : ""; _navCountW = -1f; }
            _livingTitle = "LIVING HERE  (" + _rows.Count + ")";
            _countLine = _rows.Count == 0
                ? (_awayCount > 0 ? _awayCount + " ON THE PHONE" : "")
                : awake + " IN THE VALE  -  " + (_rows.Count - awake) + " WAITING" + (_awayCount > 0 ? "  -  " + _awayCount + " ON THE PHONE" : "");

            _accOn = Nexus.SignedIn;
            string who = !string.IsNullOrEmpty(Nexus.Name) ? Nexus.Name.ToUpperInvariant() : "YOUR ACCOUNT";
            _chipAcc = _accOn ? (Nexus.Syncing ? "SYNCING  -  " + who : "ONLINE  -  " + who) : "OFFLINE";
            _refreshWord = (_accOn && _store.ServerLedger) ? "REFRESH  -  ASK YOUR ACCOUNT" : "REFRESH  -  LOOK FOR YOUR PHONE";

            // the link note, re-read once a second
            if (_driver != null && Time.unscaledTime - _linkAt >= 1f)
            {
                _linkAt = Time.unscaledTime;
                _linkOn = _driver.Paired;
                _linkPairing = _driver.PairingOpen;
                _chipLink = _linkPairing ? "PAIRING ..." : (_linkOn ? "PAIRED" : "NOT PAIRED");
                _lkState = _linkPairing
                    ? (_driver.Pairing.Glyphs != null ? "A PHONE IS PAIRING - CHECK THE GLYPHS" : "WAITING FOR YOUR PHONE TO PAIR")
                    : (_linkOn ? "PAIRED WITH YOUR PHONE" : "NOT PAIRED YET");
                _lkArchive = _store.ServerLedger ? "ON YOUR ACCOUNT'S ARCHIVE" : "ON THE OFFLINE ARCHIVE";
                _lkRoad = !_linkOn
                    ? (_store.ServerLedger
                        ? "MOVES TRAVEL THROUGH YOUR ACCOUNT"
                        : (_linkPairing ? "ON YOUR PHONE: THE HOME VALE, THEN PAIR" : "OPEN THE LINK TO PAIR YOUR PHONE"))
                    : (_store.ServerLedger ? "MOVES TRAVEL THROUGH YOUR ACCOUNT" : PhoneHeardLine(_driver));
                // buddy moves and parcels on the way, in one line
                int inFlight = _store.MovesWaiting().Count + _store.MovesSent().Count;
                int parcels = _store.ParcelsOnTheWay();
                _lkWaitOn = (inFlight + parcels) > 0;
                _lkWait = !_lkWaitOn
                    ? "NOTHING ON THE WAY"
                    : ((inFlight > 0 ? inFlight + (inFlight == 1 ? " BUDDY" : " BUDDIES") + " ON THE WAY" : "") +
                       (inFlight > 0 && parcels > 0 ? "  -  " : "") +
                       (parcels > 0 ? parcels + " PARCEL" + (parcels == 1 ? "" : "S") + " ON THE WAY" : ""));
                // A link error overrides the road line that was computed above.
                if (_driver.Error.Length > 0)
                    _lkRoad = "THE LINK STUMBLED - IT TRIES AGAIN BY ITSELF";
            }

            // the owned deeds as shelf tiles, re-read every twenty seconds
            if (Time.unscaledTime - _deedsAt >= 20f)
            {
                _deedsAt = Time.unscaledTime;
                ReadDeeds();
            }
            AssignWhere();

            // the activity log lines and their colours, rebuilt only when the log changes
            if (_actVer != HomeActivity.Version)
            {
                _actVer = HomeActivity.Version;
                _actAt.Clear(); _actText.Clear(); _actCol.Clear();
                Palette P = ArchiveTheme.P;
                foreach (HomeActivity.Item it in HomeActivity.Items)
                {
                    _actAt.Add(it.At); _actText.Add(it.Text);
                    _actCol.Add(it.K == HomeActivity.Kind.Good ? Plain.GOOD : (it.K == HomeActivity.Kind.Warn ? Plain.OKAY
                             : (it.K == HomeActivity.Kind.Bad ? Plain.BAD : P.Ink)));
                }
                _actLive = HomeActivity.Live;
            }

            if (_cpOpen) ReadCardPanel();
        }

        /// <summary>Sets each row's place to the deed it lives in; a row whose deed is gone has its place cleared.</summary>
        private void AssignWhere()
        {
            foreach (Row r in _rows)
            {
                string deed, name;
                if (_livesIn.TryGetValue(r.Id, out deed) && _deedNames.TryGetValue(deed, out name))
                {
                    if (r.WhereId != deed || r.Where != name) { r.WhereId = deed; r.Where = name; r.WhereLine = "LIVES IN " + name; }
                }
                else if (r.WhereId.Length > 0) { r.WhereId = ""; r.Where = ""; r.WhereLine = ""; }
            }
        }

        /// <summary>The owned deeds as the shelf's tiles: name, tint, residents, thumbnail and last-open line. Existing tiles
        /// are refilled in place; tiles of deeds no longer owned have their thumbnails destroyed.</summary>
        private void ReadDeeds()
        {
            List<string> ids = _store.OwnedDeeds();
            HashSet<string> founded = new HashSet<string>(_store.FoundedDeedIds());
            HashSet<string> living = new HashSet<string>();
            foreach (Row r in _rows) living.Add(r.Id);

            // The existing tiles are kept by id so their thumbnails and cached widths survive a
            // reread; anything left in keep at the end belongs to a deed no longer owned.
            Dictionary<string, Tile> keep = new Dictionary<string, Tile>();
            foreach (Tile t in _tiles) keep[t.Id] = t;
            _tiles.Clear();
            // _livesIn and _deedNames are rebuilt from scratch here; AssignWhere depends on both.
            _livesIn.Clear();
            _deedNames.Clear();
            List<Tile>[] groups = new List<Tile>[4];
            for (int g = 0; g < 4; g++) groups[g] = new List<Tile>();
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            foreach (string id in ids)
            {
                Tile t;
                if (!keep.TryGetValue(id, out t)) t = new Tile { Id = id };
                else keep.Remove(id);

                DeedRow d = DeedShelf.Of(id);
                t.Name = (d != null && !string.IsNullOrEmpty(d.Name) ? d.Name : id).ToUpperInvariant();
                _deedNames[id] = t.Name;
                t.Tint = d != null ? d.Tint : null;
                // Deeds that are built in, or that have no shelf row, use their bare id as the art
                // key; the others use a "pub:" prefix.
                t.Key = d == null || d.BuiltIn ? id : "pub:" + id;
                Color col;
                t.Col = !string.IsNullOrEmpty(t.Tint) && ColorUtility.TryParseHtmlString(t.Tint, out col)
                    ? col : ArchiveTheme.P.Teal;

                // the living in it, and up to four faces
                int n = 0;
                t.Faces.Clear();
                t.Founded = founded.Contains(id);
                t.LastOpen = "NEVER OPENED YET";
                if (t.Founded)
                {
                    HabitatRow hab = _store.Habitat(id);
                    if (hab != null)
                    {
                        if (!string.IsNullOrEmpty(hab.Roster))
                            foreach (string s0 in hab.Roster.Split(','))
                            {
                                string s = s0.Trim();
                                // Roster ids that are not among the current rows are skipped, so
                                // departed buddies are neither counted nor shown.
                                if (!living.Contains(s)) continue;
                                n++; _livesIn[s] = id;
                                if (t.Faces.Count < 4) t.Faces.Add(s);
                            }
                        // The thumbnail is decoded again only when the habitat's save time
                        // changes; the old texture is destroyed first so it does not leak.
                        if (hab.Thumb != null && hab.Thumb.Length > 0 && hab.SavedAt != t.ThumbAt)
                        {
                            if (t.Thumb != null) Destroy(t.Thumb);
                            t.Thumb = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "home-vale-thumb" };
                            // If decoding fails, the texture is destroyed and the thumbnail is set
                            // to null, but ThumbAt is still updated so the same bad bytes are not
                            // retried.
                            if (!ImageConversion.LoadImage(t.Thumb, hab.Thumb)) { Destroy(t.Thumb); t.Thumb = null; }
                            t.ThumbAt = hab.SavedAt;
                        }
                        t.LastOpen = Ago(hab.SavedAt, now);
                    }
                    t.Count = n > 0 ? (n == 1 ? "1 BUDDY LIVES HERE" : n + " BUDDIES LIVE HERE") : "NOBODY HERE YET";
                }
                else t.Count = "NOT FOUNDED YET";
                t.Living = n;
                t.MoreFaces = n > t.Faces.Count ? "+" + (n - t.Faces.Count) : "";
                t.NameW = -1f;
                // sort: this pass's deed first, then founded with residents, then founded but empty, then not founded
                int group = id == _deedId ? 0 : (!t.Founded ? 3 : (n > 0 ? 1 : 2));
                groups[group].Add(t);

                MarketArt.Want(0, t.Key, t.Tint, null);
            }
            for (int g = 0; g < 4; g++) _tiles.AddRange(groups[g]);
            foreach (Tile dead in keep.Values) if (dead.Thumb != null) Destroy(dead.Thumb);
        }

        /// <summary>A relative word for a UTC-ms moment against the given clock.</summary>
        private static string Ago(long ms, long nowMs)
        {
            // A zero or negative time means the habitat was never saved.
            if (ms <= 0) return "NEVER OPENED YET";
            // For example, 90 minutes gives "AN HOUR AGO", 300 minutes gives "5 HOURS AGO", and
            // 4320 minutes gives "3 DAYS AGO". A clock running behind the save time gives a
            // negative value, which reads as "JUST NOW".
            double mins = (nowMs - ms) / 60000.0;
            if (mins < 2) return "OPEN JUST NOW";
            if (mins < 60) return "LAST OPEN " + (int)mins + " MINUTES AGO";
            if (mins < 120) return "LAST OPEN AN HOUR AGO";
            if (mins < 1440) return "LAST OPEN " + (int)(mins / 60.0) + " HOURS AGO";
            if (mins < 2880) return "LAST OPEN YESTERDAY";
            return "LAST OPEN " + (int)(mins / 1440.0) + " DAYS AGO";
        }

    } // HomeShell
} // namespace Buddies.Shell
