/*
 * Draws the home shell's overlays and pages and rebuilds the cached text and rows those pages
 * show. The pieces are the account overlay, a blocking wait panel, the Buddies list, the Vales
 * grid, page switching and the items page's queued posts. The Buddies and Vales pages each split
 * work into a Read step and a Draw step. The Read step turns store data (_rows, _tiles) into
 * strings and rows (_bRows, _bCounts, _vHead), and the Draw step runs on every IMGUI event, lays
 * those out and passes button clicks to actions. Go clears _readAt so the next gather rereads the
 * new page, and PageOpened closes the transient overlays. Scrolling content sits between a list's
 * Begin and End, and list buttons are ignored while that list is being dragged.
 */
namespace Buddies.Shell
{
    using System;
    using System.Collections.Generic;

    using UnityEngine;
    using UnityEngine.SceneManagement;

    using Buddies.Cards;
    using Buddies.Data;
    using Buddies.Habitat;
    using Buddies.Net;
    using Buddies.UI;

    public sealed partial class HomeShell
    {
        // ACCOUNT - who this is, over the page. It scrolls only when it runs taller than the screen.
        void DrawAccountOverlay(Palette P, float s)
        {
            // The box is 600*s wide, or narrower on a small screen. For example, at 1920 wide with
            // s=1 it is min(1880, 600) = 600, leaving a body width of 568.
            float w = Mathf.Min(Screen.width - 40f * s, 600f * s);
            float bodyW = w - 32f * s;
            float bodyH = HomeAccount.Height(bodyW);
            // The full height needed is the 56*s title strip, plus the body, plus a 16*s bottom
            // margin.
            float want = 56f * s + bodyH + 16f * s;
            // The height is capped at the screen height minus 20*s. When the cap applies, want
            // exceeds h and the scrolling branch below is taken.
            float h = Mathf.Min(want, Screen.height - 20f * s);
            // The top edge is clamped to at least 10*s, so a capped box still starts on screen.
            Rect box = new Rect(Screen.width / 2f - w / 2f, Mathf.Max(10f * s, Screen.height / 2f - h / 2f), w, h);
            Scrim();
            // Only the panel waits for Repaint. The buttons and body run on every event so they
            // can take input.
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(box, P.Surface, P.Border, 16f, 2.5f, 12f, 3f);
            Tx(new Rect(box.x + 16f * s, box.y + 12f * s, w - 160f * s, 30f * s), "YOUR ACCOUNT", _oTitle ?? _h2, P.Ink);
            bool was = GUI.enabled;
            GUI.enabled = was && !HomeAccount.Busy;       // no closing while the account is busy
            if (UIKit.FitButton(new Rect(box.xMax - 128f * s, box.y + 8f * s, 120f * s, 40f * s), "CLOSE", UIKit.Btn)) _showAccount = false;
            GUI.enabled = was;

            // This viewport lies under the title strip and is used only when the body must scroll.
            Rect view = new Rect(box.x + 8f * s, box.y + 56f * s, w - 16f * s, h - 64f * s);
            // The 0.5 tolerance absorbs float rounding from the Min above. Zeroing the scroll
            // offset means a later overflow starts at the top, not at an old position.
            if (want <= h + 0.5f)
            {
                _accList.Y = 0f;
                HomeAccount.Draw(new Rect(box.x + 16f * s, box.y + 56f * s, bodyW, bodyH), () => SceneManager.LoadScene("Archive"));
            }
            else
            {
                // The content height adds 8*s of padding below the body.
                _accList.Begin(view, bodyH + 8f * s, s);
                GUI.BeginGroup(view);
                // Inside the group, coordinates are relative to view, so the body is shifted up by
                // the scroll offset.
                HomeAccount.Draw(new Rect(8f * s, -_accList.Y, bodyW, bodyH), () => SceneManager.LoadScene("Archive"));
                GUI.EndGroup();
                _accList.End(view, bodyH + 8f * s, s);
            }

            // ESCAPE or a click outside closes it - unless the account is busy
            Event ev = Event.current;
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape && !HomeAccount.Busy) { _showAccount = false; ev.Use(); }
            // This runs after the body and the CLOSE button, so a click they already used is no
            // longer MouseDown and does not close the overlay.
            if (ev.isMouse && ev.type != EventType.Used && !box.Contains(ev.mousePosition) && ev.type == EventType.MouseDown && !HomeAccount.Busy) { _showAccount = false; ev.Use(); }
        }

        // OPENING - the wait while the Buddies wake. It swallows every click and key.
        void DrawOpening(Palette P, float s)
        {
            // The panel is a fixed 120*s tall and at most 460*s wide, centred on the screen.
            Event ev = Event.current;
            Scrim();
            float w = Mathf.Min(Screen.width - 40f * s, 460f * s);
            float h = 120f * s;
            Rect box = new Rect(Screen.width / 2f - w / 2f, Screen.height / 2f - h / 2f, w, h);
            if (ev.type == EventType.Repaint)
            {
                UIKit.DrawPanel(box, P.Surface, P.Teal, 16f, 2.5f, 12f, 3f);
                // The 72*s picture is vertically centred in the box, and the two text lines start
                // to its right at 100*s.
                if (_hx != null) _hx.Present(new Rect(box.x + 16f * s, box.y + (h - 72f * s) / 2f, 72f * s, 72f * s));
                Tx(new Rect(box.x + 100f * s, box.y + 24f * s, w - 116f * s, UIKit.LineH(_oTitle)), _goWords, _oTitle, P.Ink);
                Tx(new Rect(box.x + 100f * s, box.y + 24f * s + UIKit.LineH(_oTitle) + 8f * s, w - 116f * s, UIKit.LineH(_oSmall) * 2f), "IT TAKES A FEW SECONDS - THE BUDDIES ARE WAKING.", _oSmall, P.Dim);
                // _goShown becomes true only after a Repaint pass, so it records that the panel
                // has actually been drawn.
                _goShown = true;
            }
            // Marking every mouse and key event Used leaves nothing for controls that handle the
            // same event afterwards.
            if (ev.isMouse || ev.type == EventType.KeyDown) ev.Use();
        }

        // ONE PAGE AT A TIME - switching reads the new page at once.
        void Go(Page p)
        {
            // Choosing the current page again does nothing: no sound, no reread and no overlays
            // closed.
            if (_page == p) return;
            _page = p;
            // UpdateItemsPage uses the same -10 to force a regather, and here it makes the new
            // page read at once.
            _readAt = -10f;
            try { Snd.Play("click", 1f, 0f); } catch (Exception) { }       // a missing sound never blocks the page
            PageOpened(p);
        }

        void PageOpened(Page p)
        {
            _showLink = false;
            _showUpdate = false;
            _sendAsk = null;
            // A busy account keeps its overlay open across page changes, just as its CLOSE button,
            // Escape and outside clicks do.
            if (!HomeAccount.Busy) _showAccount = false;
            // ReadValesPage rereads the Deeds when unscaled time minus _deedsAt is at least 5.
            // Unscaled time is never negative, so -100 always passes (at t=2 the gap is 102).
            if (p == Page.Vales) _deedsAt = -100f;         // the Deeds are read on the page's first gather
            if (p == Page.Settings)
            {
                // Any exception from the reset is dropped so the page still opens.
                try { OsTheme.Reset(); } catch (Exception) { }
            }
            // Every real page change closes the card panel.
            CloseCardPanel();
        }

        // THE BUDDIES - one round of the gather.
        void ReadBuddiesPage()
        {
            // Without a store, the rows, counts and texts keep the previous gather's values.
            if (_store == null) return;

            // These three flags are read once per gather and handed to ReadSendBack for every row.
            bool served = _store.ServerLedger, paired = HomeKit.PairedNow(_store), gov = Nexus.Ready;
            // Keyed by id: the previous gather's rows are reused where this gather finds the same Buddy.
            var was = new Dictionary<string, BRow>(StringComparer.Ordinal);
            // If two old rows share an id, the later one wins the slot.
            foreach (var o in _bRows) was[o.R.Id] = o;

            // Clearing after filling was lets the loop below rebuild the list in _rows order while
            // keeping the old objects.
            _bRows.Clear();
            int wait = 0, vale = 0, back = 0;
            foreach (var r in _rows)
            {
                BRow b;
                if (!was.TryGetValue(r.Id, out b)) b = new BRow();
                b.R = r;
                // Not alive wins over InVale, so a Buddy that is both gets Kind 2. Kind 1 means in
                // a Vale, and Kind 0 means waiting.
                b.Kind = !r.Alive ? 2 : r.InVale ? 1 : 0;
                if (b.Kind == 0) wait++; else if (b.Kind == 1) vale++; else back++;
                // An empty Where falls back to the generic Vale line.
                b.Line = b.Kind == 2 ? "THE KEPT LIFE IS ON ITS CARD" : b.Kind == 1 ? r.Where.Length > 0 ? "LIVES IN " + r.Where : "LIVES IN A VALE" : "WAITING HERE - NOT IN A VALE YET";
                ReadSendBack(r, served, paired, gov);
                // SendWhy is read only after ReadSendBack has run for this row with this gather's
                // flags.
                b.Why = r.InVale ? "" : r.SendWhy;      // ONE sentence about the Buddy, from the Buddy
                _bRows.Add(b);
            }

            // GROUPED: WAITING, then IN A VALE, then REMEMBERED - within each group the Buddies that just came home first.
            var ns = new List<BRow>(_bRows.Count);
            // Each pass's number equals a Kind, and the two loops keep _rows order inside each
            // half. For example, [A waiting, B in a Vale and arrived, C waiting and arrived]
            // becomes C, A, B.
            for (int pass = 0; pass < 3; pass++)                    // the three groups above, each arrived-first
            {
                foreach (var b in _bRows) if (b.Kind == pass && b.R.Arrived) ns.Add(b);
                foreach (var b in _bRows) if (b.Kind == pass && !b.R.Arrived) ns.Add(b);
            }
            _bRows.Clear();
            _bRows.AddRange(ns);

            // With 3 rows (2 waiting, 1 in a Vale, none remembered) and no phone Buddies, this
            // gives "3 HERE  -  2 WAITING  -  1 IN A VALE". With no rows and no phone Buddies it
            // is empty.
            _bCounts = _rows.Count == 0 ? _awayCount > 0 ? _awayCount + " ON THE PHONE" : ""
                     : _rows.Count + " HERE  -  " + wait + " WAITING  -  " + vale + " IN A VALE" + (back > 0 ? "  -  " + back + " REMEMBERED" : "")
                     + (_awayCount > 0 ? "  -  " + _awayCount + " ON THE PHONE" : "");
            _bWake = "WAKE INTO " + _deedName;
            // The empty-state hint depends on whether the ledger is served through the account.
            _bEmptyLast = served ? "IT TRAVELS THROUGH YOUR ACCOUNT. IT SHOWS HERE BY ITSELF WITHIN A MINUTE - OR TAP REFRESH." : "PLUG THE PHONE INTO THIS PC, OR KEEP BOTH ON THE SAME WI-FI WITH YOUR PHONE PAIRED. IT ARRIVES HERE BY ITSELF - OR TAP REFRESH.";
        }

        // The Buddies' page: a head with REFRESH, then one row per Buddy.
        void DrawBuddiesPage(Palette P, float s, Rect r, ref bool drawn)
        {
            // drawn is set before the empty-list early return, so both paths report the page as
            // drawn.
            drawn = true;
            Event ev = Event.current;

            // THE HEAD - the title, the counts and REFRESH.
            float tall = 64f * s;
            Rect head = new Rect(r.x, r.y, r.width, tall);
            if (ev.type == EventType.Repaint)
                UIKit.DrawPanel(head, Color.Lerp(P.Surface, P.Deep, 0.35f), Asking ? P.Teal : P.Border, 14f, 2f, Asking ? 5f : 0f, 3f);
            float refW = Mathf.Min(300f * s, r.width * 0.3f);
            float refH = 40f * s;
            bool was = GUI.enabled;
            GUI.enabled = was && !Asking;       // ONE ask at a time
            // Only this button calls Refresh(true), and the disabled state above stops a second
            // ask.
            if (UIKit.FitButton(new Rect(head.xMax - 14f * s - refW, head.y + (tall - refH) / 2f, refW, refH), Asking ? "ASKING ..." : _refreshWord, UIKit.Btn)) Refresh(true);
            GUI.enabled = was;

            // textW is the left x shared by both head lines, not a width.
            float textW = head.x + 16f * s;
            // With s=1 this is the head width minus the button, minus 44 of spacing: 16 left, 14
            // right and 14 between.
            float occW = head.width - refW - 44f * s;        // the width both lines share
            float H1 = UIKit.LineH(_oTitle);
            Tx(new Rect(textW, head.y + 10f * s, occW, H1), "YOUR BUDDIES AT THE HOME VALE", _oTitle, P.Ink);
            // Live activity text, when present, replaces the counts and turns teal.
            Tx(new Rect(textW, head.y + 12f * s + H1, occW, UIKit.LineH(_oSmall)), _actLive.Length > 0 ? _actLive : _bCounts, _oSmall, _actLive.Length > 0 ? P.Teal : P.Dim);

            Rect bounds = new Rect(r.x, head.yMax + 10f * s, r.width, r.yMax - head.yMax - 10f * s);
            // An empty list hands the whole body to DrawBuddiesEmpty, so _bList is neither begun
            // nor ended this pass.
            if (_bRows.Count == 0) { DrawBuddiesEmpty(P, s, bounds); return; }

            if (ev.type == EventType.Repaint)
                UIKit.DrawPanel(bounds, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, 14f, 2f, 0f, 3f);
            Rect inner = new Rect(bounds.x + 8f * s, bounds.y + 8f * s, bounds.width - 16f * s, bounds.height - 16f * s);
            float rowH = 92f * s, gap = 8f * s;
            // n rows with gaps between them but not after the last. For 3 rows at s=1 that is
            // 3*100-8 = 292.
            float contentH = _bRows.Count * (rowH + gap) - gap;
            _bList.Begin(inner, contentH, s);
            // When _bList.Max is positive, rows give up 14*s on the right.
            float w = inner.width - (_bList.Max > 0f ? 14f * s : 0f);
            float btnH = 40f * s;
            float wS = 96f * s;
            float wU = 220f * s;                                // e.g. "WAKE INTO AUTUMN FRONT YARD"
            float sT = 150f * s;

            GUI.BeginGroup(inner);
            for (int i = 0; i < _bRows.Count; i++)
            {
                BRow b = _bRows[i];
                Row r2 = b.R;
                // yy is in group coordinates after scrolling. Rows wholly above 0 or below the
                // inner height are skipped and get no buttons.
                float yy = i * (rowH + gap) - _bList.Y;
                if (yy + rowH < 0 || yy > inner.height) continue;

                Rect row = new Rect(0f, yy, w, rowH);
                Color st = b.Kind == 2 ? P.Red : b.Kind == 1 ? P.Green : P.Gold;     // three states, three colours: REMEMBERED / IN A VALE / WAITING HERE
                if (ev.type == EventType.Repaint)
                {
                    // An arrived Buddy gets a gold, thicker border with glow, which overrides the
                    // red border a remembered Buddy would otherwise get.
                    UIKit.DrawPanel(row, new Color(0.040f, 0.070f, 0.130f, 0.92f), r2.Arrived ? P.Gold : b.Kind == 2 ? P.Red : P.Line, 12f, r2.Arrived ? 2f : 1.4f, r2.Arrived ? 4f : 0f, 0f);
                    Fill(new Rect(row.x + 1.5f * s, row.y + 12f * s, 3f * s, row.height - 24f * s), st);   // the state stripe
                }

                float faceS = rowH - 14f * s;                              // the big face
                Rect face = new Rect(row.x + 12f * s, row.y + 7f * s, faceS, faceS);
                Face(P, s, face, r2.Id, st, r2.Alive);

                // Buttons are placed from the right edge leftwards. For a waiting row at s=1: SEND
                // BACK at w-160, the wake button at w-388 and CARD at w-492, which is where the
                // text area ends.
                float x0 = row.xMax - 10f * s, by = row.y + (rowH - btnH) / 2f;      // right edge, working left
                // SEND BACK sits only on a Buddy that is waiting here.
                if (b.Kind == 0)
                {
                    x0 -= sT;
                    bool en = GUI.enabled;
                    // SEND BACK is clickable only when the row allows it and no send is running.
                    GUI.enabled = en && r2.SendOk && !_sending;
                    // The Dragging check follows the button call, so a release at the end of a
                    // scroll drag still draws the button but triggers nothing.
                    if (UIKit.FitButton(new Rect(x0, by, sT, btnH), "SEND BACK", UIKit.Btn) && !_bList.Dragging) AskSendBack(r2);
                    GUI.enabled = en;
                    x0 -= 8f * s;
                }
                if (b.Kind != 2)
                {
                    x0 -= wU;
                    if (b.Kind == 0)
                    {
                        // wake the Buddy into the chosen Vale
                        if (UIKit.FitButton(new Rect(x0, by, wU, btnH), _bWake, UIKit.BtnPri) && !_bList.Dragging) WakeOs(r2);
                    }
                    else
                    {
                        // already in a Vale - go to it
                        if (UIKit.FitButton(new Rect(x0, by, wU, btnH), "GO TO IT", UIKit.BtnPri) && !_bList.Dragging) GoToIt(r2);
                    }
                    x0 -= 8f * s;
                }
                x0 -= wS;
                // CARD appears on every row, remembered ones included.
                if (UIKit.FitButton(new Rect(x0, by, wS, btnH), "CARD", UIKit.Btn) && !_bList.Dragging) OpenCardOs(r2.Id);

                // The text column runs from the face to 12*s before the leftmost button.
                float tx = face.xMax + 14f * s, right = x0 - 12f * s - tx;
                float y = row.y + 10f * s;
                float NH = UIKit.LineH(_oName);
                Tx(new Rect(tx, y, right, NH), r2.Name, _oName, P.Ink);
                y += NH + 4f * s;

                // Chips and the line after them: several chips plus a sentence outgrew one line.
                int chipCol = b.Kind == 2 ? 2 : b.Kind == 1 ? 0 : 1;
                float cw = chipCol == 1 ? _chipW1 : chipCol == 0 ? _chipW0 : _chipW2;
                float cx = tx;
                // The state chip is clipped to the column, but cx still advances by its full
                // width.
                Chip(new Rect(cx, y, Mathf.Min(cw, right), 20f * s), Chip3[chipCol], st, false); cx += cw + 6f * s;
                // The arrived chip is drawn only if it fits entirely within the column.
                if (r2.Arrived && cx + _chipW3 <= tx + right) { Chip(new Rect(cx, y, _chipW3, 20f * s), Chip3[3], P.Gold, true); cx += _chipW3 + 6f * s; }
                // The state line takes whatever width is left, never less than zero.
                Tx(new Rect(cx + 2f * s, y, Mathf.Max(0f, tx + right - cx - 2f * s), 20f * s), b.Line, _oSmall, P.Dim);
                y += 24f * s;

                // ONE sentence about this Buddy
                if (b.Why.Length > 0)
                    Tx(new Rect(tx, y, right, UIKit.LineH(_oSmall)), b.Why, _oSmall, new Color(P.Dim.r, P.Dim.g, P.Dim.b, 0.8f));
            }
            GUI.EndGroup();
            // End is called after EndGroup with the same rect and height that Begin received.
            _bList.End(inner, contentH, s);
        }

        // THE VALES PAGE - every Vale the player has: its picture, whether it is founded, its Buddies' faces,
        // and CHOOSE / OPEN on each.
        void ReadValesPage()
        {
            if (_store == null) return;

            // The Deeds are reread at most once every five seconds of unscaled time, however often
            // the page is gathered.
            if (Time.unscaledTime - _deedsAt >= 5f) { _deedsAt = Time.unscaledTime; ReadDeeds(); }

            int founded = 0;
            foreach (var t in _tiles) if (t.Founded) founded++;
            // One tile reads "1 VALE", and any other count takes the plural.
            _vHead = _tiles.Count + (_tiles.Count == 1 ? " VALE" : " VALES") + "  -  " + founded + " FOUNDED  -  CHOSEN: " + _deedName;
        }

        void DrawValesPage(Palette P, float s, Rect r, ref bool drawn)
        {
            drawn = true;
            Event ev = Event.current;

            // _vK re-derives the chip widths when the text scale moves.
            float k = UIKit.Scale * UIKit.TextScale;
            // The chip widths are cached until the combined scale changes. Each width is the
            // measured text plus 16*s of padding.
            if (Mathf.Abs(k - _vK) > 0.0001f) { _vK = k; _wFounded = UIKit.Width("FOUNDED", _oChip) + 16f * s; _wNotFounded = UIKit.Width("NOT FOUNDED YET", _oChip) + 16f * s; }

            float bandH = 58f * s;
            Rect band = new Rect(r.x, r.y, r.width, bandH);
            if (ev.type == EventType.Repaint)
                UIKit.DrawPanel(band, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, 14f, 2f, 0f, 3f);
            float H1 = UIKit.LineH(_oTitle);
            Tx(new Rect(band.x + 16f * s, band.y + 8f * s, band.width - 32f * s, H1), "YOUR HOME VALES", _oTitle, P.Ink);
            Tx(new Rect(band.x + 16f * s, band.y + 10f * s + H1, band.width - 32f * s, UIKit.LineH(_oSmall)), _vHead, _oSmall, P.Dim);

            Rect bounds = new Rect(r.x, band.yMax + 10f * s, r.width, r.yMax - band.yMax - 10f * s);
            if (ev.type == EventType.Repaint)
                UIKit.DrawPanel(bounds, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, 14f, 2f, 0f, 3f);

            if (_tiles.Count == 0)
            {
                Tx(new Rect(bounds.x + 20f * s, bounds.y + 16f * s, bounds.width - 40f * s, UIKit.LineH(_oBody)), "READING YOUR VALES ...", _oBody, P.Dim);
                return;
            }

            Rect inner = new Rect(bounds.x + 10f * s, bounds.y + 10f * s, bounds.width - 20f * s, bounds.height - 20f * s);
            float gap = 12f * s;
            float innerW = inner.width - 14f * s;               // the scroll bar's lane
            // Columns are as many 215*s cells as fit, at least one. At innerW=900, s=1 and gap 12:
            // 912/227 floors to 4, and cellW is (900-36)/4 = 216.
            int per = Mathf.Max(1, Mathf.FloorToInt((innerW + gap) / (215f * s + gap)));
            float cellW = (innerW - (per - 1) * gap) / per;
            // The picture keeps a 24:13 shape, so a 216-wide cell gets a 117-high picture.
            float picH = Mathf.Round(cellW * (13f / 24f));
            float NH = UIKit.LineH(_oName), SH = UIKit.LineH(_oSmall);
            float faceS = 34f * s;                              // a face of the Buddy FOUNDED in this Vale
            float btnH = 38f * s;
            // The cell height is the sum of the stacked parts: picture, name, chip, faces,
            // last-open line and buttons, each with its spacing.
            float cellH = 8f * s + picH + 8f * s + NH + 4f * s + 20f * s + 8f * s + faceS + 6f * s + SH + 10f * s + btnH + 10f * s;
            // Integer division rounds the row count up, so 5 tiles at 4 per row make 2 rows.
            float contentH = (_tiles.Count + per - 1) / per * (cellH + gap) - gap;
            _vList.Begin(inner, contentH, s);

            GUI.BeginGroup(inner);
            for (int i = 0; i < _tiles.Count; i++)
            {
                Tile t = _tiles[i];
                int row = i / per, col = i % per;
                // Tiles fill row by row, left to right, and cells outside the scrolled viewport
                // are skipped.
                float x0 = col * (cellW + gap), y0 = row * (cellH + gap) - _vList.Y;
                if (y0 + cellH < 0f || y0 > inner.height) continue;

                Rect cell = new Rect(x0, y0, cellW, cellH);
                // Only the tile whose id matches _deedId is drawn as chosen.
                bool chosen = t.Id == _deedId;
                if (ev.type == EventType.Repaint)
                    UIKit.DrawPanel(cell, new Color(0.040f, 0.070f, 0.130f, 0.94f), chosen ? P.Gold : P.Line, 12f, chosen ? 2.4f : 1.4f, chosen ? 6f : 0f, 0f);

                Rect pic = new Rect(cell.x + 8f * s, cell.y + 8f * s, cellW - 16f * s, picH);
                if (ev.type == EventType.Repaint)
                {
                    UIKit.DrawPanel(pic, new Color(0.040f, 0.070f, 0.130f), chosen ? P.Gold : P.Border, 10f, chosen ? 2.2f : 1.4f, 0f, 0f);
                    ValePicture(new Rect(pic.x + 3f * s, pic.y + 3f * s, pic.width - 6f * s, pic.height - 6f * s), t, s);
                    if (chosen)
                    {
                        Rect tag = new Rect(pic.xMax - 70f * s, pic.y + 8f * s, 62f * s, 20f * s);
                        UIKit.DrawPanel(tag, P.Gold, P.Gold, 5f, 1f, 0f, 0f);
                        Tx(tag, "CHOSEN", _oChip, new Color(0.080f, 0.070f, 0.020f));
                    }
                }

                float tx = cell.x + 14f * s, right = cellW - 28f * s;
                float y = pic.yMax + 8f * s;
                Tx(new Rect(tx, y, right, NH), t.Name, _oName, chosen ? P.Gold : P.Ink);
                y += NH + 4f * s;
                Chip(new Rect(tx, y, Mathf.Min(t.Founded ? _wFounded : _wNotFounded, right), 20f * s), t.Founded ? "FOUNDED" : "NOT FOUNDED YET", t.Founded ? P.Green : P.Dim, false);
                y += 20f * s + 8f * s;
                if (t.Faces.Count > 0)
                {
                    float fx = tx;
                    for (int i2 = 0; i2 < t.Faces.Count; i2++)
                    {
                        Face(P, s, new Rect(fx, y, faceS, faceS), t.Faces[i2], P.Green, true);
                        // An invisible button over each face opens that Buddy's card, unless the
                        // grid is being dragged.
                        if (UIKit.Button(new Rect(fx, y, faceS, faceS), "", GUIStyle.none)) if (!_vList.Dragging) OpenCardOs(t.Faces[i2]);   // the Buddy's card
                        fx += faceS + 6f * s;
                    }
                    if (t.MoreFaces.Length > 0) Tx(new Rect(fx + 2f * s, y, right - (fx - tx), faceS), t.MoreFaces, _oName, P.Dim);
                }
                else Tx(new Rect(tx, y, right, faceS), t.Founded ? t.Count : "OPEN IT TO FOUND IT", _oSmall, P.Dim);
                y += faceS + 6f * s;
                Tx(new Rect(tx, y, right, SH), t.LastOpen, _oSmall, P.Dim);
                y += SH + 10f * s;

                float hw = (right - 8f * s) / 2f;
                // CHOOSE acts only on a tile that is not already chosen. OPEN acts on every tile.
                if (UIKit.FitButton(new Rect(tx, y, hw, btnH), chosen ? "CHOSEN" : "CHOOSE", chosen ? UIKit.BtnPri : UIKit.Btn) && !_vList.Dragging && !chosen) ChooseDeed(t);
                if (UIKit.FitButton(new Rect(tx + hw + 8f * s, y, hw, btnH), "OPEN", chosen ? UIKit.BtnPri : UIKit.Btn) && !_vList.Dragging) OpenVale(t);
            }
            GUI.EndGroup();
            _vList.End(inner, contentH, s);
        }

        // ITEMS - the words under each keeper start empty; posts and refreshes arrive from the listener.
        void StartItemsPage() { for (int i = 0; i < 3; i++) { _itHow[i] = ""; _itElse[i] = ""; } }

        /// <summary>
        /// This passes on one queued post and one refresh request from the listener, clearing each
        /// flag first so neither is handled twice.
        /// </summary>
        void UpdateItemsPage()
        {
            string post = _itPost;
            // A nonzero _itPostBad logs the post as Bad, and zero logs it as Good.
            if (post.Length > 0) { _itPost = ""; HomeActivity.Add(post, _itPostBad != 0 ? HomeActivity.Kind.Bad : HomeActivity.Kind.Good); }
            if (_itRefresh) { _itRefresh = false; _itSig = ""; _readAt = -10f; }   // the next gather restarts the watch
        }
    }
}
