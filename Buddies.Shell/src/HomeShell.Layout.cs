using UnityEngine;
using Buddies.UI;
using Buddies.Body;
using Buddies.Cards;
using Codex = Buddies.Cards.Codex;

namespace Buddies.Shell
{
    /// <summary>HomeShell — the Home app of the OS shell: HEADER -> NAV -> [ HOME | PAGES ].
    /// The NAV is the one front door to every wing, so it lives at the top (under the header),
    /// edge to edge, and HOME is only one of them. HOME is two columns: VALES top full width;
    /// LIFE | LINK, ACTIVITY under it, KEYS bottom.</summary>
    public sealed partial class HomeShell : MonoBehaviour
    {
        void StylesOs()
        {
            // Every cached style and width depends on scale times text scale, so a change in
            // either rebuilds them all; when neither has moved since the last frame nothing is
            // redone.
            float k = UIKit.Scale * UIKit.TextScale;
            if (_oWord != null && Mathf.Abs(k - _oK) < 0.0001f) return;
            _oK = k;
            // Setting these caches to -1 forces their owners to measure again at the new scale on
            // the next draw.
            _chipK = -1f; _emptyW = -1f;
            _navCountW = -1f;
            _moreN = -1;
            _updLineW = -1f;
            foreach (var t in _tiles) t.NameW = -1f;   // measured once per scale, not per frame
            _oWord  = Os(UIKit.H1,     20, TextAnchor.MiddleLeft, bold: true);
            _oTag   = Os(UIKit.Small,  11, TextAnchor.MiddleCenter, bold: true);
            _oTag.normal.textColor = new Color(0.047f, 0.141f, 0.251f);
            _oLine  = Os(UIKit.Small,  11, TextAnchor.MiddleLeft);
            _oTitle = Os(UIKit.H2,     14, TextAnchor.MiddleLeft, bold: true);
            _oName  = Os(UIKit.H2,     15, TextAnchor.MiddleLeft, bold: true);
            _oBody  = Os(UIKit.Body,   12.5f, TextAnchor.MiddleLeft);
            _oSmall = Os(UIKit.Small,  11, TextAnchor.MiddleLeft);
            _oSmallC= Os(UIKit.Small,  11, TextAnchor.MiddleCenter);
            _oChip  = Os(UIKit.Small,  10.5f, TextAnchor.MiddleCenter, bold: true);
            _oTime  = Os(UIKit.Small,  10.5f, TextAnchor.MiddleLeft, bold: true);
            _oNav   = Os(UIKit.H2,     13, TextAnchor.MiddleLeft, bold: true);
            _oArrow = Os(UIKit.H1,     22, TextAnchor.MiddleCenter, bold: true);
            _wWord  = UIKit.Width("A.R.C.H.I.V.E.", _oWord);
            _wTag   = UIKit.Width("pixels", _oTag) + 14f * UIKit.Scale;
            _wVales = UIKit.Width("YOUR HOME VALES", _oTitle);
            _wAcc   = UIKit.Width("ACCOUNT", _oSmall);
            _wLink  = UIKit.Width("LINK", _oSmall);
            // The sound chip is sized to the wider of its two labels, so the header chips do not
            // shift when mute is toggled.
            _wSound = Mathf.Max(UIKit.Width("SOUND ON", _oChip), UIKit.Width("MUTED", _oChip));
            _chipW0 = UIKit.Width(Chip3[0], _oChip) + 16f * UIKit.Scale;
            _chipW1 = UIKit.Width(Chip3[1], _oChip) + 16f * UIKit.Scale;
            _chipW2 = UIKit.Width(Chip3[2], _oChip) + 16f * UIKit.Scale;
            _chipW3 = UIKit.Width(Chip3[3], _oChip) + 16f * UIKit.Scale;
            for (int i = 0; i < PageNames.Length && i < _navW.Length; i++)
                _navW[i] = UIKit.Width(PageNames[i], _oNav) + 32f * UIKit.Scale;
        }

        void DrawOs()
        {
            StylesOs();
            UIKit.Backdrop();
            Palette P = ArchiveTheme.P;
            float s = UIKit.Scale;
            Event e = Event.current;

            // Esc is handled only while no page opening, account overlay or Codex sheet is up, and
            // it closes just one layer per press, the topmost first: send question, update, link,
            // live inspect, card panel, then a settings step back. Each branch consumes the event
            // so nothing behind reacts to the same key.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && _goScene == null && !_showAccount && !Codex.CodexSheet.Visible)
            {
                if (_sendAsk != null) { _sendAsk = null; e.Use(); }
                else if (_showUpdate) { _showUpdate = false; e.Use(); }
                else if (_showLink) { _showLink = false; e.Use(); }      // leave without closing
                else if (_cpOpen && LiveInspecting) { LiveInspect(false); e.Use(); }
                else if (_cpOpen) { CloseCardPanel(); e.Use(); }
                else if (_page == Page.Settings && OsTheme.Back())
                    e.Use();
            }
            // The Codex sheet is modal: Esc is left to it and the page goes still behind it.
            bool codex = Codex.CodexSheet.Visible;
            // Any overlay disables the page beneath, so the tabs, header chips and keys under it
            // show no hover and take no clicks while it is open.
            bool modal = _showLink || _showUpdate || _showAccount || _goScene != null || _sendAsk != null || _cpOpen || codex;
            bool prevEnabled = GUI.enabled;
            if (modal) GUI.enabled = false;

            // ANCHORING: every container here is anchored to the window edges — the header and
            // nav span Screen.width less an inset, and the body is everything below the nav down
            // to the bottom edge, so nothing extends past the screen at any window size.
            const float INSET = 14f;   // edge inset in the 1280-wide design space, scaled like the rest
            const float GUT   = 10f;   // gap between regions
            float inset = INSET * s;
            float gap = GUT * s;
            Rect hdr = new Rect(inset, 10f * s, Screen.width - 2f * inset, 56f * s);   // inset ONCE — everything under hangs off these coords
            DrawHeader(P, s, hdr);
            Rect nav = new Rect(inset, hdr.yMax + 6f * s, Screen.width - 2f * inset, 40f * s);
            // A WORLD-page notice's top strip, measured against the nav's bottom edge.
            DrawNav(P, s, nav);
            // The hint is published only on Repaint, when the nav rect is final for the frame;
            // other event passes leave the last value in place.
            if (e.type == EventType.Repaint) NoticeCard.TopHint(nav.yMax);
            // Body height is the screen height less the bottom inset and everything above it.
            // Example at scale 1 on a 720-high window: nav ends at 10 + 56 + 6 + 40 = 112, plus a
            // gap of 10 gives 122, so body is 720 - 14 - 122 = 584 high.
            Rect body = new Rect(inset, nav.yMax + gap, Screen.width - 2f * inset, Screen.height - inset - (nav.yMax + gap));
            if (_page == Page.Home) DrawHome(P, s, body, gap);
            else                    DrawPage(P, s, body);

            GUI.enabled = prevEnabled;
            // The card panel is drawn after GUI.enabled is restored, so it stays live on its own;
            // its inspect affordances are still switched off when another overlay sits above it.
            if (_cpOpen) DrawCardPanel(P, s, !(_showLink || _showUpdate || _showAccount || _goScene != null || _sendAsk != null || codex));   // the inspect affordances are disabled under a modal
            if (_showLink && _panel != null) DrawLinkOs(P, s);
            if (_showUpdate) DrawUpdateOs(P, s);
            if (_showAccount) DrawAccountOverlay(P, s);
            if (_sendAsk != null) DrawSendAsk(P, s);
            if (_goScene != null) DrawOpening(P, s);
            if (codex)
            {
                bool prev = GUI.enabled;
                // The sheet is drawn after the page and overlays so it sits on top, and it is
                // re-enabled here because GUI.enabled may still be false from the modal state; the
                // previous value is put back afterwards.
                GUI.enabled = true;   // the sheet's own questions must read
                Codex.CodexSheet.Draw();
                GUI.enabled = prev;
            }
            // Toast above everything.
            if (Time.unscaledTime - _toastAt < 3f && _toast.Length > 0)
            {
                Rect t = new Rect(Screen.width / 2f - 260f * s, Screen.height - 70f * s, 520f * s, 44f * s);
                if (e.type == EventType.Repaint) UIKit.DrawPanel(t, P.Deep, P.Gold, 10f, 2f, 6f, 0f);
                Tx(new Rect(t.x + 10f * s, t.y + 10f * s, t.width - 20f * s, 24f * s), _toast, _b, P.Gold);
            }
        }

        // ---- HOME: VALES over LIFE | LINK, ACTIVITY, KEYS -----------------------------
        void DrawHome(Palette P, float s, Rect body, float gap)
        {
            // The VALES height tracks the window, clamped so the pictures stay readable and
            // LIFE keeps working room.
            float hVales = Mathf.Clamp(Screen.height / s * 0.3f, 158f, 204f) * s;
            Rect pic = new Rect(body.x, body.y, body.width, hVales);
            DrawVales(P, s, pic);

            float y0 = pic.yMax + gap;
            float yb = body.yMax;
            // LIFE takes 56% of the width left after the gap, rounded to whole pixels so column
            // edges stay crisp. Example: 1252 wide with a 10 gap gives round(1242 * 0.56) = 696.
            float left = Mathf.Round((body.width - gap) * 0.56f);
            DrawLiving(P, s, new Rect(body.x, y0, left, yb - y0));

            float rx = body.x + left + gap;
            float rw = body.xMax - rx;
            float kh = 36f * s;
            // Two stacked key rows plus an 8 unit spacer; zero when the keys already fit on the
            // nav row. This reads the _navKeys value that DrawNav set earlier this frame.
            float keysH = _navKeys ? 0f : 2f * kh + 8f * s;   // the keys on the nav free this row — ACTIVITY reaches the bottom
            float linkH = 124f * s;
            DrawLinkCard(P, s, new Rect(rx, y0, rw, linkH));
            // ACTIVITY fills from below LINK down to the keys block, or to the bottom of the body
            // when there are no keys.
            DrawActivity(P, s, new Rect(rx, y0 + linkH + gap, rw, yb - (keysH > 0f ? keysH + gap : 0f) - (y0 + linkH + gap)));
            if (keysH > 0f) DrawKeys(P, s, new Rect(rx, yb - keysH, rw, keysH), kh);
        }

        static void Fill(Rect r, Color c)
        {
            // The previous GUI.color is restored so the tint does not leak into later drawing.
            Color o = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = o;
        }

        void Chip(Rect r, string t, Color c, bool lit)
        {
            // Chip and Face only paint, so they do nothing outside Repaint.
            if (Event.current.type != EventType.Repaint) return;
            UIKit.DrawPanel(r, new Color(c.r * 0.22f, c.g * 0.22f, c.b * 0.22f, 0.92f), new Color(c.r, c.g, c.b, lit ? 1f : 0.7f), 6f, 1.4f, lit ? 4f : 0f, 0f);
            Tx(r, t, _oChip, c);
        }
        void Face(Palette P, float s, Rect fr, string id, Color ring, bool alive)
        {
            if (Event.current.type != EventType.Repaint) return;
            UIKit.DrawPanel(fr, new Color(0.04f, 0.07f, 0.125f), ring, 9f, 2f, 0f, 0f);
            Texture2D still = _stills != null ? _stills.Get(id) : null;
            Rect inner = new Rect(fr.x + 3f * s, fr.y + 3f * s, fr.width - 6f * s, fr.height - 6f * s);
            if (still != null)
            {
                Color o = GUI.color;
                if (!alive) GUI.color = new Color(0.6f, 0.6f, 0.65f, 1f);
                GUI.DrawTexture(inner, still, ScaleMode.ScaleAndCrop);
                GUI.color = o;
            }
            else
            {
                Color o = GUI.color;
                // With no still image, a pulsing placeholder disc stands in; alpha swings between
                // 0.10 and 0.40.
                GUI.color = new Color(1f, 1f, 1f, 0.25f + 0.15f * Mathf.Sin(Time.unscaledTime * 3f));
                GUI.DrawTexture(new Rect(inner.center.x - inner.width * 0.3f, inner.center.y - inner.width * 0.3f, inner.width * 0.6f, inner.width * 0.6f), UIKit.Disc(P.Line, P.Line, 0.05f));
                GUI.color = o;
            }
        }

        static void ValePicture(Rect inner, Tile t, float s)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (t.Thumb != null)
            {
                GUI.DrawTexture(inner, t.Thumb, ScaleMode.ScaleAndCrop);
                return;
            }
            // The order is thumbnail first, then the market painting, then a gradient with a pixel
            // glyph as the last fallback.
            if (MarketArt.Draw(inner, 0, t.Key, t.Tint))
            {
                // a read pixel vale: the market's painting, nothing on top
            }
            else
            {
                GUI.DrawTexture(inner, UIKit.VGradient(Color.Lerp(t.Col, Color.black, 0.65f), Color.Lerp(t.Col, Color.black, 0.15f)));
                float gs = Mathf.Min(inner.height * 0.5f, 34f * s);
                UIKit.DrawPix(new Rect(inner.center.x - gs / 2f, inner.center.y - gs / 2f, gs, gs), "vale", new Color(1f, 1f, 1f, 0.75f), 1f);
            }
        }

        // ---- HEADER: helix icon, pixel-art wordmark, live status dot, chips -----
        void DrawHeader(Palette P, float s, Rect hdr)
        {
            Event e = Event.current;
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(hdr, Color.Lerp(P.Surface, P.Deep, 0.3f), P.Border, 18f, 2.5f, 0f, 3f);

            // Identity is the DNA helix: the little icon on the header's left.
            Rect dna = new Rect(hdr.x + 8f * s, hdr.y + (hdr.height - 44f * s) / 2f, 44f * s, 44f * s);
            if (e.type == EventType.Repaint)
            {
                GUI.DrawTexture(dna, UIKit.Disc(new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.35f), P.Border, 0.05f));
                if (_hx != null)
                {
                    float hs = dna.width * 0.92f;
                    _hx.Present(new Rect(dna.center.x - hs / 2f, dna.center.y - hs / 2f, hs, hs));
                }
            }

            // A.R.C.H.I.V.E. wordmark and its "pixels" tag.
            float wx = dna.xMax + 12f * s;
            float wLineH = UIKit.LineH(_oWord);
            Rect picon = new Rect(wx, hdr.y + 5f * s, 220 * s, wLineH);
            Tx(picon, "A.R.C.H.I.V.E.", _oWord, new Color(0.933f, 0.969f, 1f));
            if (e.type == EventType.Repaint)
            {
                float wordW = _wWord;
                float tagW = _wTag;
                float tagH = UIKit.LineH(_oTag) + 3f * s;
                // The tag straddles the end of the wordmark, about 35% of it over the text and
                // raised 30% of its height, then tilted 9 degrees. The matrix is saved and
                // restored so the rotation touches only the tag.
                Rect tag = new Rect(wx + wordW - tagW * 0.35f, picon.y - tagH * 0.3f, tagW, tagH);
                Matrix4x4 m = GUI.matrix;
                GUIUtility.RotateAroundPivot(9f, tag.center);
                UIKit.DrawPanel(tag, new Color(1f, 1f, 1f), new Color(0.682f, 0.796f, 0.941f), 8f, 1.2f, 3f, 0f);
                UIKit.Label(tag, "pixels", _oTag);
                GUI.matrix = m;
                float statY = picon.yMax + 2f * s;
                float statH = UIKit.LineH(_oLine);
                // The status dot's alpha swings between 0.40 and 1.0 over a 2.2 second period.
                float bob = 0.40f + 0.6f * (0.5f + 0.5f * Mathf.Cos(Time.unscaledTime / 2.2f * Mathf.PI * 2f));
                Color o0 = GUI.color;
                GUI.color = new Color(P.Green.r, P.Green.g, P.Green.b, bob);
                GUI.DrawTexture(new Rect(wx, statY + statH / 2f - 4f * s, 8 * s, 8 * s), UIKit.Disc(P.Green, P.Green, 0.01f));
                GUI.color = o0;
                Tx(new Rect(wx + 14f * s, statY, hdr.width * 0.36f, statH), HomeApp.SaveNote.Length > 0 ? HomeApp.SaveNote : _buildLine, _oLine, HomeApp.SaveNote.Length > 0 ? P.Gold : P.Dim);
            }

            float cs = UIKit.Scale * UIKit.TextScale;
            // Chip widths are measured again only when the scale changes or the account or link
            // value text changes, not on every frame.
            if (Mathf.Abs(cs - _chipK) > 0.0001f || _chipAccFor != _chipAcc || _chipLinkFor != _chipLink)
            {
                _chipK = cs; _chipAccFor = _chipAcc; _chipLinkFor = _chipLink;
                _chipAccW  = _wAcc  + 10f * s + UIKit.Width(_chipAcc, _oChip) + 30f * s;
                _chipLinkW = _wLink + 10f * s + UIKit.Width(_chipLink, _oChip) + 30f * s;
            }
            float cH = 32f * s;
            float cY = hdr.y + (hdr.height - cH) / 2f;
            float cx = hdr.xMax - 10f * s;
            // Chips are laid out right to left from the header's right edge, each 8 units left of
            // the one before: link, then account, then mute.
            Rect rLink = new Rect(cx - _chipLinkW, cY, _chipLinkW, cH); cx = rLink.x - 8f * s;
            // The account chip is capped at 32% of the header width so a long account value cannot
            // push the other chips off screen.
            float accCap = Mathf.Min(_chipAccW, hdr.width * 0.32f);
            Rect rAcc = new Rect(cx - accCap, cY, accCap, cH); cx = rAcc.x - 8f * s;
            float muteW = cH + _wSound + 18f * s;
            Rect rMute = new Rect(cx - muteW, cY, muteW, cH);

            if (HeaderChip(P, s, rAcc, "ACCOUNT", _wAcc, _chipAcc, _accOn ? P.Teal : P.Gold)) OpenAccount();
            if (HeaderChip(P, s, rLink, "LINK", _wLink, _chipLink, _linkPairing ? P.Gold : _linkOn ? P.Green : P.Dim))
            {
                _showLink = true; _showAccount = false;
                // The link list opens scrolled back to the top each time.
                _linkList.Y = 0;
            }
            if (MuteKey(P, s, rMute))   // a one-tap switch
            {
                HomeSettings.ToggleMute();
                HomeActivity.Add(HomeSettings.Muted ? "SOUND OFF - THE HOME VALE IS MUTED" : "SOUND ON", HomeActivity.Kind.Info);
            }
        }

        // A header chip: a dim label, then its value in the chip's colour; the whole chip is one button.
        bool HeaderChip(Palette P, float s, Rect r, string label, float lw, string val, Color c)
        {
            Event e = Event.current;
            // Hover is suppressed while GUI is disabled, so no highlight shows under an overlay.
            bool hot = GUI.enabled && r.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                UIKit.DrawPanel(r, hot ? Color.Lerp(P.Deep, c, 0.18f) : new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.7f), new Color(c.r, c.g, c.b, 0.85f), 8f, 1.5f, hot ? 5f : 0f, 0f);
                Tx(new Rect(r.x + 10f * s, r.y, lw, r.height), label, _oSmall, P.Dim);
                Tx(new Rect(r.x + 10f * s + lw + 10f * s, r.y, r.width - lw - 30f * s, r.height), val, _oChip, c);
            }
            // An invisible button covers the whole chip, so any click on it counts; it returns
            // false while GUI is disabled.
            return UIKit.Button(r, "", GUIStyle.none);
        }

        /// <summary>The sound switch (2026-07-12): a speaker cone that LOOKS on (waves) or off
        /// (an X), and says which in words — gold when muted, green when sound is on. The
        /// whole chip is the one switch; it reads as a control at a glance, not a status blob.</summary>
        bool MuteKey(Palette P, float s, Rect r)
        {
            Event e = Event.current;
            bool m = HomeSettings.Muted;
            bool hot = GUI.enabled && r.Contains(e.mousePosition);
            Color accent = m ? P.Gold : P.Green;
            if (e.type == EventType.Repaint)
            {
                UIKit.DrawPanel(r, hot ? Color.Lerp(P.Deep, accent, 0.18f) : new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.7f), new Color(accent.r, accent.g, accent.b, 0.85f), 8f, 1.5f, hot ? 5f : 0f, 0f);
                // The speaker glyph is a square inset from the chip's left; the label starts one
                // chip height in.
                Rect g = new Rect(r.x + 6f * s, r.y + 4f * s, r.height - 8f * s, r.height - 8f * s);
                Speaker(g, accent, m, s);
                Tx(new Rect(r.x + r.height, r.y, r.width - r.height - 6f * s, r.height), m ? "MUTED" : "SOUND ON", _oChip, accent);
            }
            return UIKit.Button(r, "", GUIStyle.none);
        }

        // Speaker cone: a handle then four widening bars, so it never reads as a bare blob;
        // two wave bars when sound's on, an X when muted.
        static void Speaker(Rect g, Color c, bool muted, float s)
        {
            float cy = g.center.y, w = g.width;
            Fill(new Rect(g.x + w * 0.10f, cy - g.height * 0.15f, w * 0.18f, g.height * 0.30f), c);   // the handle
            for (int h = 0; h < 4; h++)                                                               // the widening bars
            {
                float bh = g.height * (0.30f + h * 0.15f);
                Fill(new Rect(g.x + w * (0.28f + h * 0.075f), cy - bh / 2f, w * 0.08f, bh), c);
            }
            if (!muted)
            {
                Color wc = new Color(c.r, c.g, c.b, 0.8f);
                Fill(new Rect(g.x + w * 0.66f, cy - g.height * 0.16f, Mathf.Max(1.5f * s, w * 0.06f), g.height * 0.32f), wc);
                Fill(new Rect(g.x + w * 0.80f, cy - g.height * 0.30f, Mathf.Max(1.5f * s, w * 0.06f), g.height * 0.60f), wc);
            }
            else
            {
                // Two thin bars ROTATED (GUIUtility.RotateAroundPivot) into the X.
                Matrix4x4 m = GUI.matrix;
                Vector2 pc = new Vector2(g.x + w * 0.80f, cy);
                float len = w * 0.34f, th = Mathf.Max(2f, 2.4f * s);
                // Each bar is rotated from the saved matrix, one at +45 and one at -45 degrees, so
                // the two rotations never compound.
                GUIUtility.RotateAroundPivot(45f, pc);
                Fill(new Rect(pc.x - len / 2f, pc.y - th / 2f, len, th), c);
                GUI.matrix = m;
                GUIUtility.RotateAroundPivot(-45f, pc);
                Fill(new Rect(pc.x - len / 2f, pc.y - th / 2f, len, th), c);
                GUI.matrix = m;
            }
        }

        // ---- THE NAV: one tab per page — the one way between wings; tabs, not an
        // accumulating stack.
        void DrawNav(Palette P, float s, Rect r)
        {
            Event e = Event.current;
            if (_navCountW < 0f)
                _navCountW = _navCount.Length > 0 ? UIKit.Width(_navCount, _oChip) + 14f * s : 0f;   // measured once, not per frame
            float x = r.x, hh = r.height;
            for (int i = 0; i < PageNames.Length && i < _navW.Length; i++)
            {
                // Index 1 is the LIFE tab. Tab index i maps straight onto Page by cast, so
                // PageNames must follow the Page enum order.
                bool lifeTab = i == 1 && _navCountW > 0f;                      // the LIFE count badge
                float wItem = _navW[i] + (lifeTab ? _navCountW + 6f * s : 0f);
                Rect bRect = new Rect(x, r.y, wItem, hh);
                bool on = _page == (Page)i, hot = GUI.enabled && bRect.Contains(e.mousePosition);   // disabled under a modal — no teal flash behind it
                if (e.type == EventType.Repaint)
                {
                    if (on)
                    {
                        UIKit.DrawPanel(bRect, Color.Lerp(P.Deep, P.Teal, 0.32f), P.Teal, 10f, 2.2f, 6f, 0f);
                        Fill(new Rect(bRect.x + 12f * s, bRect.yMax - 5f * s, bRect.width - 24f * s, 3f * s), P.Gold);   // gold thumb under the lit tab
                    }
                    else
                    {
                        UIKit.DrawPanel(bRect, hot ? Color.Lerp(P.Deep, P.Teal, 0.14f) : new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.55f), hot ? new Color(P.Teal.r, P.Teal.g, P.Teal.b, 0.8f) : P.Border, 10f, 1.4f);
                    }
                    Tx(new Rect(bRect.x + 16f * s, bRect.y, _navW[i] - 20f * s, hh), PageNames[i], _oNav, on ? new Color(0.94f, 0.97f, 1f) : hot ? P.Ink : P.Dim);
                    if (lifeTab)
                    {
                        Color bc = _waitN > 0 ? P.Gold : P.Teal;                          // gold = something is waiting on you
                        // The badge overlaps the tab label's trailing 8 units of padding.
                        Rect badge = new Rect(bRect.x + _navW[i] - 8f * s, bRect.y + (hh - 20f * s) / 2f, _navCountW, 20f * s);
                        UIKit.DrawPanel(badge, new Color(bc.r * 0.25f, bc.g * 0.25f, bc.b * 0.25f, 0.95f), bc, 8f, 1.2f);
                        Tx(badge, _navCount, _oChip, bc);
                    }
                    if (i == 1 && _waitN > 0)                                              // the glint — something is waiting on you
                    {
                        float glint = 10f * s;
                        float op = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 4f);
                        Color o0 = GUI.color;
                        GUI.color = new Color(P.Gold.r, P.Gold.g, P.Gold.b, op);
                        GUI.DrawTexture(new Rect(bRect.xMax - glint * 0.8f, bRect.y - glint * 0.2f, glint, glint), UIKit.Disc(P.Gold, P.Gold, 0.01f));
                        GUI.color = o0;
                    }
                }
                if (UIKit.Button(bRect, "", GUIStyle.none)) Go((Page)i);
                x += wItem + 8f * s;
            }
            // When the three keys don't fit beside the tabs, they drop to the bottom of HOME
            // as the stacked KEYS instead of hanging off the window edge.
            float qW = 72f * s, uW = 104f * s, rfW = 112f * s, gp = 8f * s;
            // The three keys stay on the nav only if the room left after the last tab holds their
            // widths, two gaps and a spacer: 112 + 104 + 72 + 16 + 8 = 312 units at scale 1.
            // Otherwise DrawHome stacks them at the bottom.
            _navKeys = r.xMax - x >= rfW + uW + qW + 2f * gp + 8f * s;   // quit, updates, refresh before this row stacks
            if (_navKeys)
            {
                float nh = r.y + 2f * s, nhh = hh - 4f * s;
                // The boxes scale with the theme along with their labels, so "REFRESH" no
                // longer runs off its own edge at an off-reference scale.
                Rect rq = new Rect(r.xMax - qW, nh, qW, nhh);
                if (UIKit.FitButton(rq, "QUIT", UIKit.Btn)) Application.Quit();
                Rect ru = new Rect(rq.x - uW - gp, nh, uW, nhh);
                if (UIKit.FitButton(ru, "UPDATES", UIKit.Btn))
                {
                    _showUpdate = true; _showAccount = false; _updList.Y = 0;
                    UpdateCheck.Check();
                }
                // REFRESH: pull by hand; disabled while a question is being asked.
                Rect rf = new Rect(ru.x - rfW - gp, nh, rfW, nhh);
                bool prevEnabled = GUI.enabled;
                // REFRESH is disabled while a question is being asked, and the enabled state is
                // restored afterwards so QUIT and UPDATES are unaffected.
                GUI.enabled = prevEnabled && !Asking;
                if (UIKit.FitButton(rf, Asking ? "ASKING ..." : "REFRESH", UIKit.Btn))
                    Refresh(true);
                GUI.enabled = prevEnabled;
            }
        }
    }
}
