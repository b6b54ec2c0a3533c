using System;
using Buddies.Cards.Life;
using Buddies.Core;
using Buddies.Habitat.Live;
using Buddies.Scan;
using Buddies.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Habitat
{
    using UI = Buddies.UI.UIKit;
    using Codex = Buddies.Cards.Codex;
    using UKit = Buddies.UI.Kit;

    /// <summary>The room with its residents in it: the spoken lines, thoughts and
    /// care glyphs drawn over their heads, and the hosting of the room's interface
    /// and the codex over it.</summary>
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        /// <summary>Put a spoken line over a resident, keeping at most three of hers
        /// at once: the oldest beyond the newest two is dropped before the new one
        /// is added.</summary>
        private void BubbleTo(ResidentView v, string text, Color c, ResidentView to = null)
        {
            if (v == null || string.IsNullOrEmpty(text)) return;
            int n = 0;
            for (int i = _bubs.Count - 1; i >= 0; i--)
                if (_bubs[i].V == v && ++n >= 3) _bubs.RemoveAt(i);
            _bubs.Add(new Bub { V = v, To = to, Text = text, C = c, T0 = Time.unscaledTime });
        }

        /// <summary>The wedge under a spoken line, as a white coverage mask that is
        /// tinted when drawn; one pointing right and its mirror pointing left.</summary>
        private static Texture2D TailTex(bool right)
        {
            // Both tails are built together on first use and then shared by every bubble. They are
            // only ever tested through _tailR.
            if (_tailR == null)
            {
                const int S = 24;
                var r = new Color32[S * S];
                var l = new Color32[S * S];
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float d = (x + 0.5f) / S, dy = ((y + 0.5f) / S) * 2f - 1f;
                        // Coverage is 1 - x - |dy|: a wedge that is widest at the left edge and
                        // comes to a point at the right middle. The factor of 6 sharpens the edge
                        // to about a sixth of the texture.
                        float a = Mathf.Clamp01((1f - d - Mathf.Abs(dy)) * 6f);
                        r[y * S + x] = new Color32(255, 255, 255, (byte)(a * 255));
                        // The left tail is the same mask with x mirrored, so the two point in
                        // opposite directions.
                        l[y * S + (S - 1 - x)] = new Color32(255, 255, 255, (byte)(a * 255));
                    }
                _tailR = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "bubble-tail-r", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                // Apply with makeNoLongerReadable frees the CPU copy; the pixels cannot be read
                // back after this.
                _tailR.SetPixels32(r); _tailR.Apply(false, true);
                _tailL = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "bubble-tail-l", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                _tailL.SetPixels32(l); _tailL.Apply(false, true);
            }
            return right ? _tailR : _tailL;
        }

        private void DrawBubbles()
        {
            // IMGUI draws from the top-left, so a world point is turned over the
            // screen height rather than placed as it comes.
            if (_cam == null || Event.current.type != EventType.Repaint) return;
            float s = UI.Scale;
            float now = Time.unscaledTime;
            // The care glyphs first, so the spoken lines sit over them.
            DrawGlyphs(now, s);
            // And the passing thoughts.
            DrawThought(now, s);
            for (int i = _bubs.Count - 1; i >= 0; i--)
                if (now - _bubs[i].T0 > BUB_LIFE || !_views.Contains(_bubs[i].V)) _bubs.RemoveAt(i);
            var stacked = _bubStack; stacked.Clear();
            // Newest first, so the latest line sits lowest and older ones stack
            // above it.
            for (int i = _bubs.Count - 1; i >= 0; i--)
            {
                var b = _bubs[i];
                float age = now - b.T0;
                // n counts the lines of this resident already placed this pass, so it is the stack
                // slot: 0 for the newest, 1 for the next, and so on.
                stacked.TryGetValue(b.V, out int n);
                stacked[b.V] = n + 1;
                // The lift grows with age (0.35 world units a second), so a line rises as it
                // fades; HV_PHI sets the base height over the head.
                Vector3 w = WorldToScreen(b.V.Head + Vector3.up * (HV_PHI + age * 0.35f));
                // A point behind the camera gives z at or below zero; its projected x and y would
                // be mirrored, so it is skipped. It has still taken its stack slot.
                if (w.z <= 0f) continue;
                // Fades in over 0.18 s and out over the last 0.7 s of BUB_LIFE. With a BUB_LIFE of
                // 3, an age of 0.09 gives 0.5 and an age of 2.65 gives 0.5.
                float alpha = Mathf.Clamp01(age / 0.18f) * Mathf.Clamp01((BUB_LIFE - age) / 0.7f);
                var bubbleStyle = UI.Colored(UI.Body, A(b.C, alpha));
                bubbleStyle.alignment = TextAnchor.MiddleCenter;
                // The bubble: deep field, a hairline in the speaker's colour, and the
                // corner the schema names.
                float w0 = Mathf.Min(Screen.width * 0.8f, UI.Width(b.Text, bubbleStyle) + GLYPH_DP * s);
                float h0 = Mathf.Max(GLYPH_DP * s, UI.LineH(bubbleStyle) + 8f * s);
                // Screen y is flipped for IMGUI. Each older line is raised by one bubble height
                // plus a 4-unit gap, and then further to clear any glyph or thought over the same
                // resident.
                var r = new Rect(w.x - w0 / 2f, Screen.height - w.y - h0 - n * (h0 + 4f * s) - GlyphLift(b.V, now, s) - ThoughtLift(b.V, s), w0, h0);
                // Where a top band is reserved, a bubble that would run into it is pinned just
                // under the band. It keeps its stack slot, so bubbles pinned this way still stack.
                if (_topClear > 0 && r.y < _topClear) r.y = _topClear + n * (h0 + 4 * s);
                GUI.color = new Color(1f, 1f, 1f, alpha * 0.88f);
                UI.DrawPanel(r, A(ArchiveTheme.P.Deep, 0.82f), A(b.C, 0.55f), UKit.UiSchema.ValeBubble, 9f, 1.5f);
                GUI.color = Color.white;
                FitLine(r, b.Text, bubbleStyle);
                // A remark is the same bubble with a tail under it turned at the resident
                // it is said to. A thought has none.
                if (b.To != null)
                {
                    Vector3 t = WorldToScreen(b.To.Head);
                    if (t.z > 0f)
                    {
                        // The tail points toward whichever side the listener is on. If both are at
                        // the same x, it points right.
                        bool right = t.x >= w.x;
                        // A small pointed shape in the bubble's colour, drawn inset so it
                        // nestles under the panel rather than hanging off its corner.
                        float len = Mathf.Max(LIFT_IN * s, r.height * 0.5f);
                        GUI.color = new Color(b.C.r, b.C.g, b.C.b, alpha * 0.8f);
                        // The tail overlaps the panel edge by one scaled unit, so no gap shows
                        // between them.
                        GUI.DrawTexture(new Rect(right ? r.xMax - 1 * s : r.x - len + 1 * s,
                            r.y + (r.height - len) * 0.5f, len, len), TailTex(right));
                        GUI.color = Color.white;
                    }
                }
            }
        }
        private static float GlyphAlpha(float age) =>
            Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((GLYPH_LIFE - age) / CARE_HOLD_S);

        /// <summary>How far a bubble over this resident is lifted to clear her glyph —
        /// zero when she has none showing.</summary>
        private static float GlyphLift(ResidentView v, float now, float s)
        {
            if (v.GlyphTex == null) return 0f;
            float age = now - v.GlyphT0;
            if (age < 0f || age >= GLYPH_LIFE) return 0f;
            // The lift follows the glyph's own fade, so the bubbles settle as the glyph goes.
            return 46f * s * GlyphAlpha(age);
        }

        /// <summary>The glyph each of the room's residents is carrying, over its head: warm
        /// for a care that went well, and grey for one that did not. A glyph past its life
        /// is cleared.</summary>
        private void DrawGlyphs(float now, float s)
        {
            // The caller's tint is put back once all glyphs are drawn.
            var keep = GUI.color;
            Color deep = A(ArchiveTheme.P.Deep, 0.82f);
            for (int i = 0; i < _views.Count; i++)
            {
                var v = _views[i];
                if (v.GlyphTex == null) continue;
                float age = now - v.GlyphT0;
                // A glyph that has expired, or that carries a future start time, is cleared here.
                // This is why GlyphLift can rely on GlyphTex alone to tell if a glyph is showing.
                if (age < 0f || age >= GLYPH_LIFE) { v.GlyphTex = null; continue; }
                Vector3 w = WorldToScreen(v.Head + Vector3.up * HV_PHI);
                if (w.z <= 0f) continue;
                float a = GlyphAlpha(age);
                // The glyph grows from 78% to full size over READY_S.
                float size = GLYPH_DP * s * (0.78f + 0.22f * Mathf.Clamp01(age / READY_S));
                float lift = Mathf.Min(1f, age / GLYPH_LIFE) * 14f * s;
                var r = new Rect(w.x - size / 2f, Screen.height - w.y - size - lift - ThoughtLift(v, s), size, size);
                GUI.color = new Color(1f, 1f, 1f, a * 0.9f);
                if (v.GlyphBad) UI.DrawPanel(r, deep, A(GlyphGrey, 0.7f), 9f, 1.5f);
                else UI.DrawPanel(r, deep, A(GlyphWarm, 0.85f), 9f, GLYPH_LIFE, 5f);
                GUI.color = new Color(1f, 1f, 1f, a);
                float m = size * 0.13f;
                GUI.DrawTexture(new Rect(r.x + m, r.y + m, size - 2 * m, size - 2 * m), v.GlyphTex);
            }
            GUI.color = keep;
        }

        private void OnGUI()
        {
            NoticeCard.HostBegin();
            try
            {
                // The catch-up card covers the room, so nothing else is drawn with it;
                // the guide is hosted around the room's own drawing, and the away board
                // goes over it.
                if (CatchUpGui()) return;
                Guide.HostBegin();
                try { OnGUIHosted(); }
                finally { Guide.HostEnd(); }
                AwayGui();
            }
            finally { NoticeCard.HostEnd(); }
        }

        private void OnGUIHosted()
        {
            // A clean studio capture draws no interface.
            if (Studio.Clean) return;
            UiPerf.Begin();
            try
            {
                // The room's own inputs are off while the Codex is up, so its
                // controls cannot be clicked through it.
                bool codex = Codex.CodexSheet.Visible;
                if (!Codex.CodexSheet.Covering)
                {
                    // The enabled state is restored even if DrawGui throws, so the codex and later
                    // GUI are not left disabled.
                    bool on = GUI.enabled;
                    if (codex) GUI.enabled = false;
                    try { DrawGui(); }
                    finally { GUI.enabled = on; }
                }
                // The codex draws over the room when it is up.
                if (codex) Codex.CodexSheet.Draw();
            }
            finally
            {
                // Visibility is read again here because the codex may have closed during Draw. The
                // label goes to whichever panel was last on top.
                UiPerf.End(Codex.CodexSheet.Visible ? Codex.CodexSheet.PerfLabel
                    : _sheet == Sheet.Deeds ? "vale/deeds"
                    : _sheet == Sheet.Journal ? "vale/journal"
                    : _sheet == Sheet.Home ? "vale/home" : "vale");
            }
        }

        /// <summary>Which codex section belongs to the open sheet; the consoles
        /// section while a console is open, and null when none does.</summary>
        private string CodexSection()
        {
            switch (_sheet)
            {
                case Sheet.Deeds: return "deeds";
                case Sheet.Settings: return "settings";
                case Sheet.Speak: return "words";
                case Sheet.Give: return "gifts";
                case Sheet.Marks: return "marks";
                case Sheet.Roster: return "residents";
            }
            // A sheet that has its own section takes it over an open console.
            return ConsoleOpen ? "consoles" : null;
        }
    }
}
