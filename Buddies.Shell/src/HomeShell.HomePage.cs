/*
 * Draws the home page of the shell with Unity's immediate-mode GUI: the strip of vale tiles, the
 * list of buddies living in the chosen vale, the link card, the activity log, the bottom keys, and
 * the link and update overlays. Each draw method runs once per GUI event. Painting is gated on
 * Repaint, while layout and buttons run on every event so clicks still register. Each scrollable
 * region brackets a clipped GUI group between its list's Begin and End. Items sit at index times
 * step minus the list's offset Y, and items wholly outside the view are skipped. Text measurements
 * are cached in fields and redone only when the input string or the width changes.
 */
using System.Collections.Generic;
using UnityEngine;
using Buddies.Cards;
using Buddies.Net;
using Buddies.UI;

namespace Buddies.Shell
{
    public sealed partial class HomeShell : MonoBehaviour
    {
        // The strip of home vales: one picture tile per deed, arrows when they overflow.
        void DrawVales(Palette P, float s, Rect r)
        {
            // Read once and reused. Only the Repaint pass paints; the other passes still lay out
            // the buttons so they can take clicks.
            var e = Event.current;
            // Kept in a local because the edge fades further down are drawn in this same colour,
            // so they blend into the panel.
            Color plate = Color.Lerp(P.Surface, P.Deep, 0.35f);
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(r, plate, P.Border, 14f, 2f, 0f, 3f);

            float x = r.x + 14f * s;
            float y = r.y + 8f * s;
            float titleH = UIKit.LineH(_oTitle);
            float openW = Mathf.Min(220f * s, r.width * 0.24f);
            float openH = 50f * s;
            // The button is centred vertically, then lifted by 8s to leave room for the deed name
            // caption drawn just below it.
            Rect open = new Rect(r.xMax - openW - 14f * s, r.y + (r.height - openH) / 2f - 8f * s, openW, openH);
            if (UIKit.FitButton(open, "OPEN THE VALE", UIKit.BtnPri))
                LoadSoon("Habitat", "OPENING " + _deedName + " ...");
            Tx(new Rect(open.x, open.yMax + 4f * s, openW, UIKit.LineH(_oSmall)), _deedName, _oSmallC, P.Gold);

            // The tile area runs from the left padding to 14s short of the open button, and from
            // below the title to 8s above the panel bottom.
            Rect area = new Rect(x, y + titleH + 6f * s, open.x - 14f * s - x,
                r.yMax - 8f * s - (y + titleH + 6f * s));
            float bodyH = UIKit.LineH(_oBody);
            float smallH = UIKit.LineH(_oSmall);
            float barH = 4f * s;
            float arrowW = 36f * s;
            float tileGap = 10f * s;
            // The picture gets whatever height remains after the name line, the count line, the
            // scroll bar and 6s of spacing, and never less than 40s.
            float picH = Mathf.Max(40f * s, area.height - bodyH - smallH - barH - 6f * s);
            // Tile width is a fixed multiple of picture height, rounded to whole pixels; for
            // example, picH 65 gives tileW 120.
            float tileW = Mathf.Round(picH * 1.8461539f);
            // Arrows are needed when n tiles plus n-1 gaps are wider than the area; five tiles of
            // 120 with gaps of 10 need 640.
            bool arrows = _tiles.Count * (tileW + tileGap) - tileGap > area.width;
            // With arrows, the view gives up one arrow width plus 6s on each side. Its height
            // holds the picture, the name line, the count line and 2s.
            Rect view = arrows
                ? new Rect(area.x + arrowW + 6f * s, area.y, area.width - 2f * (arrowW + 6f * s), picH + bodyH + smallH + 2f * s)
                : new Rect(area.x, area.y, area.width, picH + bodyH + smallH + 2f * s);
            if (arrows)
            {
                // Size the tiles so half of the next one peeks in at the edge.
                int fit = Mathf.Max(1, Mathf.FloorToInt(view.width / (tileW + tileGap)));
                // Worked example: view 500, tileW 120, gap 10 gives fit 3, and tileW becomes
                // floor(500/3.5 - 10) = 132. Three steps of 142 leave 74, so roughly half the next
                // tile shows.
                tileW = Mathf.Floor(view.width / (fit + 0.5f) - tileGap);
            }
            // Recomputed here because tileW may have just been resized.
            float content = _tiles.Count * (tileW + tileGap) - tileGap;
            // An arrow press moves by as many whole tile steps as fit in the view, and always by
            // at least one.
            float pageStep = (tileW + tileGap) * Mathf.Max(1, Mathf.FloorToInt(view.width / (tileW + tileGap)));

            // Begin must run before Y and Max are read below. The strip's offset along the tiles
            // lives in Y.
            _stripList.Begin(view, content, s);
            // The one-pixel tolerance keeps an arrow from staying lit because of float rounding at
            // either end.
            bool canBack = _stripList.Y > 1f;
            bool canFwd = _stripList.Y < _stripList.Max - 1f;
            if (arrows)
            {
                // Presses are clamped to the range 0 to Max, so a partial last page stops exactly
                // at the end.
                if (ArrowKey(P, s, new Rect(area.x, view.y, arrowW, picH), "<", canBack))
                    _stripList.Y = Mathf.Max(0f, _stripList.Y - pageStep);
                if (ArrowKey(P, s, new Rect(view.xMax + 6f * s, view.y, arrowW, picH), ">", canFwd))
                    _stripList.Y = Mathf.Min(_stripList.Max, _stripList.Y + pageStep);
            }

            // Counts tiles not fully inside the view, with 1px slack. The count is taken before
            // culling, so tiles wholly off-screen are included too.
            int hidden = 0;
            // Inside the group, coordinates are relative to the view and drawing is clipped to it.
            GUI.BeginGroup(view);
            for (int i = 0; i < _tiles.Count; i++)
            {
                Tile tile = _tiles[i];
                float tx = i * (tileW + tileGap) - _stripList.Y;
                if (tx < -1f || tx + tileW > view.width + 1f) hidden++;
                // Tiles wholly outside the view get no drawing and no button.
                if (tx + tileW < 0f || tx > view.width) continue;

                Rect pic = new Rect(tx, 0f, tileW, picH);
                bool chosen = tile.Id == _deedId;
                // Hover is suppressed while the strip is being dragged, so tiles don't flash as
                // they pass under the pointer.
                bool hover = GUI.enabled && !_stripList.Dragging && pic.Contains(e.mousePosition);
                if (e.type == EventType.Repaint)
                {
                    if (chosen)
                    {
                        Color old = GUI.color;
                        GUI.color = new Color(P.Gold.r, P.Gold.g, P.Gold.b, 0.35f);
                        // A gold glow sits behind the chosen tile, reaching 10s past its sides and
                        // 8s past its top and bottom.
                        GUI.DrawTexture(new Rect(pic.x - 10f * s, pic.y - 8f * s, pic.width + 20f * s, pic.height + 16f * s),
                            NavRadial.Soft());
                        GUI.color = old;
                    }
                    UIKit.DrawPanel(pic, new Color(0.04f, 0.07f, 0.13f), chosen ? P.Gold : hover ? P.Teal : P.Border,
                        10f, chosen ? 2.6f : 1.5f, chosen ? 6f : 0f, 0f);
                    // The picture is inset 3s so the panel border stays visible around it.
                    ValePicture(new Rect(pic.x + 3f * s, pic.y + 3f * s, pic.width - 6f * s, pic.height - 6f * s), tile, s);
                    if (chosen)
                    {
                        Rect badge = new Rect(pic.xMax - 64f * s, pic.y + 6f * s, 58f * s, 18f * s);
                        UIKit.DrawPanel(badge, P.Gold, P.Gold, 5f, 1f, 0f, 0f);
                        Tx(badge, "CHOSEN", _oChip, new Color(0.08f, 0.07f, 0.02f));
                    }
                }
                Tx(new Rect(tx, picH + 2f * s, tileW, bodyH), tile.Name, _oBody, chosen ? P.Gold : P.Ink);
                Tx(new Rect(tx, picH + 2f * s + bodyH, tileW, smallH), tile.Count, _oSmall, P.Dim);
                // An invisible button covers the picture and the name line. Its press is ignored
                // on the already chosen tile and during a drag, so releasing a drag does not pick
                // a deed.
                if (UIKit.Button(new Rect(tx, 0f, tileW, picH + bodyH), "", GUIStyle.none) && !chosen && !_stripList.Dragging)
                    ChooseDeed(tile);
            }
            GUI.EndGroup();
            // End gets the same view and content as Begin.
            _stripList.End(view, content, s);

            // Fades and the scroll bar appear only when there is more than a pixel to scroll.
            if (e.type == EventType.Repaint && _stripList.Max > 1f)
            {
                float fadeW = Mathf.Min(48f * s, view.width * 0.2f);
                float fadeH = picH + bodyH + smallH;
                // Each fade sits on a side that still has tiles beyond the edge.
                if (canFwd) Fade(new Rect(view.xMax - fadeW, view.y, fadeW, fadeH), plate, true);
                if (canBack) Fade(new Rect(view.x, view.y, fadeW, fadeH), plate, false);
                Rect bar = new Rect(view.x, view.yMax + 3f * s, view.width, barH);
                Fill(bar, new Color(P.Border.r, P.Border.g, P.Border.b, 0.35f));
                // The thumb is sized to the visible fraction of the strip, with a floor of 28s;
                // view 500 over content 1000 fills half the track.
                float shown = Mathf.Clamp01(view.width / Mathf.Max(1f, content));
                float thumb = Mathf.Max(28f * s, bar.width * shown);
                // The thumb is placed by Y/Max across the free track. The enclosing check
                // guarantees Max > 1, so this never divides by zero.
                Fill(new Rect(bar.x + (bar.width - thumb) * (_stripList.Y / _stripList.Max), bar.y, thumb, barH),
                    _stripList.Dragging ? P.Teal : P.Gold);
            }

            // Label and width are rebuilt only when the hidden count changes; for example, 3 gives
            // "3 MORE  >" and 0 gives an empty label of zero width.
            if (_moreN != hidden)
            {
                _moreN = hidden;
                _moreText = hidden > 0 ? hidden.ToString() + " MORE  >" : "";
                _moreW = hidden > 0 ? UIKit.Width(_moreText, _oTitle) : 0f;
            }
            Tx(new Rect(x, y, 300f * s, titleH), "YOUR HOME VALES", _oTitle, P.Ink);
            // The hint fits between the title (width _wVales plus 12s) and the "more" label, and
            // is clamped to zero width when squeezed.
            float hintW = Mathf.Max(0f, area.xMax - _moreW - 12f * s - (x + _wVales + 12f * s));
            Tx(new Rect(x + _wVales + 12f * s, y, hintW, titleH), _stripList.Max > 1f ? StripHintMore : StripHint, _oSmall, P.Dim);
            if (_moreText.Length > 0)
                Tx(new Rect(area.xMax - _moreW, y, _moreW, titleH), _moreText, _oTitle, P.Gold);
        }

        /// <summary>
        /// Draws one strip arrow, lit when scrolling that way is possible. Returns true only on a
        /// press while lit, because GUI.enabled is forced off otherwise.
        /// </summary>
        bool ArrowKey(Palette P, float s, Rect r, string glyph, bool lit)
        {
            var e = Event.current;
            bool hover = lit && GUI.enabled && r.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                Color edge = lit ? P.Gold : P.Border;
                UIKit.DrawPanel(r,
                    lit ? Color.Lerp(P.Deep, P.Gold, hover ? 0.32f : 0.18f) : new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.5f),
                    edge, 10f, lit ? 2f : 1.2f, lit ? 5f : 0f, 0f);
                Tx(r, glyph, _oArrow, lit ? P.Gold : new Color(P.Dim.r, P.Dim.g, P.Dim.b, 0.45f));
            }
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled & lit;
            bool pressed = UIKit.Button(r, "", GUIStyle.none);
            // Restores the caller's enabled state so controls drawn after this one are not left
            // disabled.
            GUI.enabled = wasEnabled;
            return pressed;
        }

        /// <summary>
        /// Paints eight slices whose alpha rises from 0.1125 to 0.9 toward the edge named by
        /// toRight. Each slice is 0.5 wider than its step, so neighbours overlap and no seams show.
        /// </summary>
        static void Fade(Rect r, Color plate, bool toRight)
        {
            float step = r.width / 8f;
            for (int i = 0; i < 8; i++)
            {
                float alpha = (i + 1) / 8f * 0.9f;
                Fill(new Rect(toRight ? r.x + i * step : r.xMax - (i + 1) * step, r.y, step + 0.5f, r.height),
                    new Color(plate.r, plate.g, plate.b, alpha));
            }
        }

        void ChooseDeed(Tile t)
        {
            // Without a store, nothing is saved and nothing else changes either.
            if (_store == null) return;
            _store.SetPref("vale_deed", t.Id);
            _readAt = -10f;
            _deedId = t.Id;
            _deedName = t.Name;
            _deedsAt = -100f;
            // The strip scrolls back to its start after a new choice.
            _stripList.Y = 0f;
            Snd.Play("click", 1f, 0f);
            HomeActivity.Add("CHOSEN: " + t.Name, HomeActivity.Kind.Info);
        }

        // Who lives in the chosen vale: one row per buddy with its state chips and actions.
        void DrawLiving(Palette P, float s, Rect r)
        {
            var e = Event.current;
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(r, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, 14f, 2f, 0f, 3f);

            float x = r.x + 14f * s;
            float y = r.y + 8f * s;
            float titleH = UIKit.LineH(_oTitle);
            float textW = r.width - 28f * s;
            Tx(new Rect(x, y, textW, titleH), _livingTitle, _oTitle, P.Ink);
            Tx(new Rect(x, y + titleH, textW, UIKit.LineH(_oSmall)), _countLine, _oSmall, P.Dim);
            float listTop = y + titleH + UIKit.LineH(_oSmall) + 8f * s;
            Rect list = new Rect(r.x + 8f * s, listTop, r.width - 16f * s, r.yMax - 10f * s - listTop);

            // The empty message depends on _total: one text when it is zero, a different one when
            // the archive shows buddies that are still on the phone.
            if (_rows.Count == 0)
            {
                string empty = _total == 0
                    ? "NOTHING LIVES HERE YET. ON YOUR PHONE OPEN A BUDDY'S CARD, MANAGE, MOVE TO HOME VALE - THEN PLUG IN OR USE WI-FI. IT ARRIVES HERE."
                    : "NOTHING LIVES HERE YET. THE BUDDIES THIS ARCHIVE SHOWS ARE ON THE PHONE - MOVE ONE HOME FROM ITS CARD.";
                GUIStyle style = _b;
                // Both messages are string literals, so reference equality tells them apart. Text
                // height is remeasured only when the message switches or the width moves by more
                // than half a pixel.
                if (!ReferenceEquals(_emptyFor, empty) || Mathf.Abs(_emptyW - list.width) > 0.5f)
                {
                    _emptyFor = empty;
                    _emptyW = list.width;
                    _emptyH = UIKit.TextH(style, empty, list.width - 12f * s);
                }
                Tx(new Rect(list.x + 6f * s, list.y + 6f * s, list.width - 12f * s, _emptyH), empty, style, P.Dim);
                // Returns before Begin, so the living list's scroll state is not touched while
                // there are no rows.
                return;
            }

            float rowH = 66f * s;
            float rowGap = 6f * s;
            float content = _rows.Count * (rowH + rowGap) - rowGap;
            _livingList.Begin(list, content, s);
            float keyW = 84f * s;
            float keyH = 36f * s;
            // Leaves 14s for the scroll bar whenever the rows overflow the list.
            float rowW = list.width - (_livingList.Max > 0f ? 14f * s : 0f);
            GUI.BeginGroup(list);
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                float ry = i * (rowH + rowGap) - _livingList.Y;
                // Rows wholly above or below the list are skipped.
                if (ry + rowH < 0f || ry > list.height) continue;

                Rect box = new Rect(0f, ry, rowW, rowH);
                // Tone is red when not alive, green when in the vale, and gold otherwise. The
                // state index below follows the same order as 2, 0 and 1.
                Color tone = !row.Alive ? P.Red : row.InVale ? P.Green : P.Gold;
                if (e.type == EventType.Repaint)
                {
                    UIKit.DrawPanel(box, new Color(0.04f, 0.07f, 0.13f, 0.92f),
                        row.Arrived ? P.Gold : row.Alive ? P.Line : P.Red, 12f,
                        row.Arrived ? 2f : 1.4f, row.Arrived ? 4f : 0f, 0f);
                    Fill(new Rect(box.x + 1.5f * s, box.y + 10f * s, 3f * s, box.height - 20f * s), tone);
                }
                float faceSize = rowH - 12f * s;
                Rect face = new Rect(box.x + 10f * s, box.y + 6f * s, faceSize, faceSize);
                Face(P, s, face, row.Id, tone, row.Alive);

                float nameX = face.xMax + 12f * s;
                // Living buddies outside the vale get two keys, WAKE and CARD; everyone else gets
                // CARD only. The name column shrinks to match.
                float keysW = (row.Alive && !row.InVale ? 2 : 1) * (keyW + 8f * s);
                float nameW = box.xMax - keysW - 8f * s - nameX;
                Tx(new Rect(nameX, box.y + 8f * s, nameW, UIKit.LineH(_oName)), row.Name, _oName, P.Ink);

                int state = !row.Alive ? 2 : row.InVale ? 0 : 1;
                // The state picks both the chip label in Chip3 and its pre-measured width.
                float chipW = state == 0 ? _chipW0 : state == 1 ? _chipW1 : _chipW2;
                float chipY = box.yMax - 8f * s - 20f * s;
                float cx = nameX;
                // The state chip is clipped to the name column if it is wider.
                Chip(new Rect(cx, chipY, Mathf.Min(chipW, nameW), 20f * s), Chip3[state], tone, false);
                cx += chipW + 6f * s;
                // The "arrived" chip is shown only when it fits inside the name column.
                if (row.Arrived && cx + _chipW3 <= nameX + nameW)
                {
                    Chip(new Rect(cx, chipY, _chipW3, 20f * s), Chip3[3], P.Gold, true);
                    cx += _chipW3 + 6f * s;
                }
                // The location text takes whatever width is left after the chips, never less than
                // zero.
                string where = !row.Alive ? "THE KEPT LIFE IS ON ITS CARD" : row.WhereLine;
                if (where.Length > 0)
                    Tx(new Rect(cx + 2f * s, chipY, Mathf.Max(0f, nameX + nameW - cx - 2f * s), 20f * s), where, _oSmall, P.Dim);

                // Keys are laid out from the right: WAKE goes rightmost when present, and CARD
                // steps left of it.
                float kx = box.xMax - 8f * s - keyW;
                float ky = box.y + (rowH - keyH) / 2f;
                if (row.Alive && !row.InVale)
                {
                    // As with the tiles, a press is ignored while the list is being dragged.
                    if (UIKit.FitButton(new Rect(kx, ky, keyW, keyH), "WAKE", UIKit.BtnPri) && !_livingList.Dragging)
                        WakeOs(row);
                    kx -= keyW + 8f * s;
                }
                if (UIKit.FitButton(new Rect(kx, ky, keyW, keyH), "CARD", UIKit.Btn) && !_livingList.Dragging)
                    OpenCardOs(row.Id);
            }
            GUI.EndGroup();
            _livingList.End(list, content, s);
        }

        /// <summary>
        /// Builds the ids the card panel can step through: the Buddies page rows when that page is
        /// open and not empty, otherwise the living rows. The buddy is marked seen before the panel
        /// opens.
        /// </summary>
        void OpenCardOs(string id)
        {
            var ids = new List<string>();
            if (_page == Page.Buddies && _bRows.Count > 0)
            {
                foreach (BRow b in _bRows) ids.Add(b.R.Id);
            }
            else
            {
                foreach (Row row in _rows) ids.Add(row.Id);
            }
            Seen(id);
            OpenCardPanel(id, ids);
        }

        /// <summary>
        /// Sends the invite for this buddy, marks it seen, logs the wake, then loads the Habitat
        /// scene with a wake caption.
        /// </summary>
        void WakeOs(Row r)
        {
            ValeInvite.Ask(r.Id);
            Seen(r.Id);
            HomeActivity.Add(r.Name + " WAKES INTO " + _deedName, HomeActivity.Kind.Good);
            LoadSoon("Habitat", "WAKING " + r.Name + " INTO " + _deedName + " ...");
        }

        /// <summary>
        /// Only delegates to HomePanel.PhoneHeardLine.
        /// </summary>
        static string PhoneHeardLine(HomeDriver d)
        {
            return HomePanel.PhoneHeardLine(d);
        }

        void DrawLinkCard(Palette P, float s, Rect r)
        {
            var e = Event.current;
            // Pairing takes priority for the tone, then link on; otherwise the tone is dim.
            Color tone = _linkPairing ? P.Gold : _linkOn ? P.Green : P.Dim;
            if (e.type == EventType.Repaint)
            {
                UIKit.DrawPanel(r, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, 14f, 2f, 0f, 3f);
                Fill(new Rect(r.x + 2f * s, r.y + 12f * s, 3f * s, r.height - 24f * s), tone);
            }
            float x = r.x + 14f * s;
            float y = r.y + 8f * s;
            float titleH = UIKit.LineH(_oTitle);
            float lineH = UIKit.LineH(_oSmall) + 2f * s;
            float keyW = Mathf.Min(150f * s, r.width * 0.36f);
            float keyH = 36f * s;
            float textW = r.width - 28f * s - keyW - 10f * s;
            Tx(new Rect(x, y, textW, titleH), "THE LINK", _oTitle, P.Ink);
            y += titleH + 2f * s;
            Tx(new Rect(x, y, textW, UIKit.LineH(_oBody)), _lkState, _oBody, tone);
            y += UIKit.LineH(_oBody) + 2f * s;
            Tx(new Rect(x, y, textW, lineH), _lkArchive, _oSmall, P.Dim);
            y += lineH;
            Tx(new Rect(x, y, textW, lineH), _lkWait, _oSmall, _lkWaitOn ? P.Gold : P.Dim);
            y += lineH;
            Tx(new Rect(x, y, r.width - 28f * s, lineH), _lkRoad, _oSmall, P.Dim);
            // The button is drawn as the primary style while pairing. A press opens the link
            // overlay, hides the account overlay and scrolls the link view back to the top.
            if (UIKit.FitButton(new Rect(r.xMax - 14f * s - keyW, r.y + 12f * s, keyW, keyH), "OPEN THE LINK",
                    _linkPairing ? UIKit.BtnPri : UIKit.Btn))
            {
                _showLink = true;
                _showAccount = false;
                _linkList.Y = 0f;
            }
        }

        void DrawActivity(Palette P, float s, Rect r)
        {
            var e = Event.current;
            // A panel shorter than 40s is skipped entirely.
            if (r.height < 40f * s) return;

            // The log counts as live whenever _actLive holds text.
            bool live = _actLive.Length > 0;
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(r, Color.Lerp(P.Surface, P.Deep, 0.35f), live ? P.Teal : P.Border, 14f, 2f, live ? 5f : 0f, 3f);

            float x = r.x + 14f * s;
            float y = r.y + 8f * s;
            float w = r.width - 28f * s;
            float titleH = UIKit.LineH(_oTitle);
            float lineH = UIKit.LineH(_oSmall) + 4f * s;
            Tx(new Rect(x, y, w, titleH), "WHAT IS HAPPENING", _oTitle, P.Ink);
            y += titleH + 4f * s;
            float bodyH = UIKit.LineH(_oBody);

            if (e.type == EventType.Repaint)
            {
                if (live)
                {
                    // Three pulsing dots while something runs.
                    float now = Time.unscaledTime;
                    for (int i = 0; i < 3; i++)
                    {
                        // Each dot's alpha pulses between 0.25 and 1 at 5 radians a second. Each
                        // dot lags the one before by 0.9 radians, so the pulse travels along the
                        // three.
                        float alpha = 0.25f + 0.75f * Mathf.Clamp01(0.5f + 0.5f * Mathf.Sin(now * 5f - i * 0.9f));
                        float dot = 7f * s;
                        Color old = GUI.color;
                        GUI.color = new Color(P.Teal.r, P.Teal.g, P.Teal.b, alpha);
                        GUI.DrawTexture(new Rect(x + i * 10f * s, y + bodyH / 2f - dot / 2f, dot, dot), UIKit.Disc(P.Teal, P.Teal, 0.01f));
                        GUI.color = old;
                    }
                }
                else
                {
                    Color old = GUI.color;
                    GUI.color = new Color(P.Green.r, P.Green.g, P.Green.b, 0.8f);
                    GUI.DrawTexture(new Rect(x + 8f * s, y + bodyH / 2f - 4f * s, 8f * s, 8f * s), UIKit.Disc(P.Green, P.Green, 0.01f));
                    GUI.color = old;
                }
            }
            // The text starts 36s in to clear the dots or the green disc.
            Tx(new Rect(x + 36f * s, y, w - 36f * s, bodyH), live ? _actLive : "ALL QUIET - NOTHING RUNNING NOW", _oBody, live ? P.Teal : P.Dim);
            y += bodyH + 6f * s;
            // The separator line is drawn 3s above where the log entries begin.
            if (e.type == EventType.Repaint)
                Fill(new Rect(x, y - 3f * s, w, 1f * s), new Color(P.Border.r, P.Border.g, P.Border.b, 0.5f));

            // With no entries, the placeholder line is drawn only if it fits in the panel.
            if (_actText.Count == 0)
            {
                if (y + lineH <= r.yMax)
                    Tx(new Rect(x, y, w, lineH), "WHAT THE HOME VALE DOES SHOWS HERE.", _oSmall, P.Dim);
                return;
            }

            // The log is always at least one line tall.
            Rect list = new Rect(x - 4f * s, y, w + 8f * s, Mathf.Max(lineH, r.yMax - 6f * s - y));
            float content = _actText.Count * lineH;
            float timeW = 44f * s;
            _actList.Begin(list, content, s);
            float textW = list.width - 4f * s - (_actList.Max > 0f ? 14f * s : 0f);
            GUI.BeginGroup(list);
            for (int i = 0; i < _actText.Count; i++)
            {
                float ly = i * lineH - _actList.Y;
                if (ly + lineH < 0f || ly > list.height) continue;
                // _actAt, _actText and _actCol are read with the same index, so they must hold the
                // same number of entries.
                Tx(new Rect(4f * s, ly, timeW, lineH), _actAt[i], _oTime, P.Dim);
                Tx(new Rect(4f * s + timeW, ly, textW - timeW, lineH), _actText[i], _oSmall, _actCol[i]);
            }
            GUI.EndGroup();
            _actList.End(list, content, s);
        }

        void DrawKeys(Palette P, float s, Rect r, float kh)
        {
            float halfW = (r.width - 8f * s) / 2f;
            bool wasEnabled = GUI.enabled;
            // Refresh is disabled while a request is out, and its label changes to show that.
            GUI.enabled = wasEnabled && !Asking;
            if (UIKit.FitButton(new Rect(r.x, r.y, r.width, kh), Asking ? "ASKING ..." : _refreshWord, UIKit.Btn))
                Refresh(true);
            GUI.enabled = wasEnabled;
            // Opens the update overlay, hides the account overlay, resets the notes scroll and
            // starts a check.
            if (UIKit.FitButton(new Rect(r.x, r.yMax - kh, halfW, kh), "CHECK FOR UPDATES", UIKit.Btn))
            {
                _showUpdate = true;
                _showAccount = false;
                _updList.Y = 0f;
                UpdateCheck.Check();
            }
            if (UIKit.FitButton(new Rect(r.x + halfW + 8f * s, r.yMax - kh, halfW, kh), "QUIT", UIKit.Btn))
                Application.Quit();
        }

        /// <summary>
        /// Paints a full-screen dim layer on Repaint only. It draws a texture and handles no input.
        /// </summary>
        void Scrim()
        {
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            GUI.color = new Color(0.02f, 0.04f, 0.08f, 0.8f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = old;
        }

        void DrawLinkOs(Palette P, float s)
        {
            // The overlay is centred, at most 560s by 700s, and keeps at least 20s of margin on
            // each side.
            float w = Mathf.Min(Screen.width - 40f * s, 560f * s);
            float h = Mathf.Min(Screen.height - 40f * s, 700f * s);
            Rect box = new Rect(Screen.width / 2f - w / 2f, Screen.height / 2f - h / 2f, w, h);
            Scrim();
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(box, P.Surface, P.Border, 16f, 2.5f, 12f, 3f);
            Tx(new Rect(box.x + 16f * s, box.y + 12f * s, w - 160f * s, 30f * s), "THE LINK", _oTitle, P.Ink);
            if (UIKit.FitButton(new Rect(box.xMax - 128f * s, box.y + 8f * s, 120f * s, 40f * s), "CLOSE", UIKit.Btn))
                _showLink = false;

            Rect view = new Rect(box.x + 4f * s, box.y + 52f * s, box.width - 8f * s, box.height - 60f * s);
            _linkList.Begin(view, _linkH, s);
            GUI.BeginGroup(view);
            // The panel draws into a very tall rect shifted up by the scroll offset and returns
            // the height it used.
            float used = _panel.Draw(P, s, new Rect(0f, -_linkList.Y, view.width - 14f * s, 4000f * s));
            GUI.EndGroup();
            // The height is updated only on Repaint, so Begin and End work from the height
            // measured on the last repaint.
            if (Event.current.type == EventType.Repaint)
                _linkH = used + 16f * s;
            _linkList.End(view, _linkH, s);
        }

        void DrawUpdateOs(Palette P, float s)
        {
            float w = Mathf.Min(Screen.width - 40f * s, 560f * s);
            float h = Mathf.Min(Screen.height - 40f * s, 420f * s);
            Rect box = new Rect(Screen.width / 2f - w / 2f, Screen.height / 2f - h / 2f, w, h);
            Scrim();
            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(box, P.Surface, P.Border, 16f, 2.5f, 12f, 3f);

            float x = box.x + 20f * s;
            float y = box.y + 16f * s;
            float textW = box.width - 40f * s;
            float keyH = 48f * s;
            Tx(new Rect(x, y, textW, 28f * s), "UPDATES", _oTitle, P.Ink);
            y += 32f * s;
            Tx(new Rect(x, y, textW, 24f * s), "YOU HAVE " + UpdateCheck.Mine, _oBody, P.Dim);
            y += 26f * s;

            // A null status line becomes empty. Its height is cached as in the empty-list message
            // and is zero when the line is empty.
            string line = UpdateCheck.Line ?? "";
            if (!ReferenceEquals(_updLineFor, line) || Mathf.Abs(_updLineW - textW) > 0.5f)
            {
                _updLineFor = line;
                _updLineW = textW;
                _updLineH = line.Length > 0 ? UIKit.TextH(_b, line, textW) : 0f;
            }
            Tx(new Rect(x, y, textW, _updLineH), line, _b, UpdateCheck.State == UpdateCheck.Phase.Failed ? P.Red : P.Ink);
            y += _updLineH + 8f * s;

            float keyY = box.yMax - keyH - 14f * s;
            float keyW = (textW - 10f * s) / 2f;
            float noteH = UIKit.LineH(_oSmall) + 4f * s;
            // Null notes are treated as an empty list.
            string[] notes = UpdateCheck.Notes ?? new string[0];
            Rect list = new Rect(x - 4f * s, y, textW + 8f * s, Mathf.Max(noteH, keyY - 8f * s - y));
            float content = notes.Length * noteH;
            _updList.Begin(list, content, s);
            GUI.BeginGroup(list);
            for (int i = 0; i < notes.Length; i++)
            {
                float ny = i * noteH - _updList.Y;
                if (ny + noteH < 0f || ny > list.height) continue;
                Tx(new Rect(4f * s, ny, list.width - 18f * s, noteH), notes[i], _oSmall, P.Dim);
            }
            GUI.EndGroup();
            _updList.End(list, content, s);

            // The left key depends on the phase: UPDATE when a newer build is known or after a
            // failure, CLOSE AND UPDATE once ready. Other phases show no left key, since the
            // second FitButton runs only when the phase is Ready.
            if (UpdateCheck.State == UpdateCheck.Phase.Newer || UpdateCheck.State == UpdateCheck.Phase.Failed)
            {
                if (UIKit.FitButton(new Rect(x, keyY, keyW, keyH), "UPDATE", UIKit.BtnPri))
                    UpdateCheck.Download();
            }
            else if (UpdateCheck.State == UpdateCheck.Phase.Ready
                     && UIKit.FitButton(new Rect(x, keyY, keyW, keyH), "CLOSE AND UPDATE", UIKit.BtnPri))
            {
                UpdateCheck.ApplyAndQuit();
            }
            // NOT YET only hides the overlay.
            if (UIKit.FitButton(new Rect(x + keyW + 10f * s, keyY, keyW, keyH), "NOT YET", UIKit.Btn))
                _showUpdate = false;
        }
    }
}
