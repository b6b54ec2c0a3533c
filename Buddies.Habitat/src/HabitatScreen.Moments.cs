using System;
using Buddies.Cards.Life;
using Buddies.Cards;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Habitat
{
    // THE MOMENTS: a buddy's milestone (born here, grown, named) shown as a card at the top of
    // the free stage, one at a time, three waiting at most; and the other small overlays of the
    // stage: the hand's toast and the console's lens.
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        const float MOMENT_S = 4f;          // a card's time on the stage
        const float MOMENT_GAP = 1.2f;      // the breath between two cards
        const float MOMENT_SAME = 20f;      // one buddy's moments this close together show once

        /// <summary>Queue a moment for the buddy in slot i. Quiet frames (a catch-up's flush),
        /// the knob off, and a second moment of the same buddy within MOMENT_SAME are dropped;
        /// a full queue drops its oldest.</summary>
        private void MomentAdd(int i, string line)
        {
            if (string.IsNullOrEmpty(line) || i < 0 || i >= _views.Count || _showcase) return;
            if (!UiLayout.KB(UiSchema.ValeMoments) || Time.frameCount == _momQuietF) return;
            var r = _views[i].R;
            if (r == null || r.Row == null) return;
            float now = Time.unscaledTime;
            if (_momLast.TryGetValue(r.Seed, out float last) && now - last < MOMENT_SAME) return;
            _momLast[r.Seed] = now;
            if (_momIdx >= _momQ.Length - 1)
            {
                // The oldest waiting moment gives way; the three cards are reused, never made.
                Moment first = _momQ[0];
                for (int k = 0; k < _momQ.Length - 1; k++) _momQ[k] = _momQ[k + 1];
                _momQ[_momQ.Length - 1] = first;
                _momIdx = _momQ.Length - 2;
            }
            Moment m = _momQ[++_momIdx];
            m.Seed = r.Seed; m.Name = r.ShownUpper; m.Line = line;
            m.Ring = ArchiveTheme.Rarity(r.Row.Rarity); m.At = now;
        }

        /// <summary>The milestones among a life's new log entries [from, to) become moments.</summary>
        private void MomentsFrom(int i, Sim s, int from, int to)
        {
            if (s == null || s.LifeLog == null) return;
            for (int k = Math.Max(0, from); k < to && k < s.LifeLog.Count; k++)
            {
                var le = s.LifeLog[k];
                if (le != null && le.Kind == "milestone" && !string.IsNullOrEmpty(le.Note))
                    MomentAdd(i, Buddies.UI.Words.Shown(le.Note));
            }
        }

        /// <summary>Moments added this frame are dropped (a catch-up's burst of grown and named).</summary>
        private void MomentsQuiet() { _momQuietF = Time.frameCount; }

        private void MomentsReset()
        {
            _momIdx = -1;
            _momShown.Seed = null;
            _momLastT = -999f;
            _momLast.Clear();
        }

        /// <summary>The moment on the stage: a card at the top of the free rect, fading in and
        /// out; the next waits for the breath between.</summary>
        private void MomentsDraw(Rect stage)
        {
            if (_run == null || stage.width <= 0f || stage.height <= 0f) return;
            float now = Time.unscaledTime;
            if (_momShown.Seed != null && now - _momShown.At >= MOMENT_S) { _momShown.Seed = null; _momLastT = now; }
            if (_momShown.Seed == null && _momIdx >= 0 && now - _momLastT >= MOMENT_GAP && Event.current.type == EventType.Layout)
            {
                Moment m = _momQ[0];
                _momShown.Seed = m.Seed; _momShown.Name = m.Name; _momShown.Line = m.Line; _momShown.Ring = m.Ring; _momShown.At = now;
                for (int k = 0; k < _momQ.Length - 1; k++) _momQ[k] = _momQ[k + 1];
                _momQ[_momQ.Length - 1] = m;
                _momIdx--;
            }
            if (_momShown.Seed == null || Event.current.type != EventType.Repaint) return;
            float age = now - _momShown.At;
            float a = Mathf.Clamp01(age / 0.35f) * Mathf.Clamp01((MOMENT_S - age) / 0.6f);
            var p = ArchiveTheme.P; float s = UIKit.Scale;
            GUIStyle name = UIKit.Colored(UIKit.Body, p.Ink), line = UIKit.Colored(UIKit.Small, p.Dim);
            name.fontStyle = FontStyle.Bold; name.alignment = TextAnchor.MiddleCenter; line.alignment = TextAnchor.MiddleCenter;
            float nh = UIKit.LineH(name), lh = UIKit.LineH(line);
            float w = Mathf.Min(stage.width - 16f * s, Mathf.Max(UIKit.WidthRaw(_momShown.Name, name), UIKit.WidthRaw(_momShown.Line, line)) + 40f * s);
            float h = nh + lh + 16f * s;
            Rect r = new Rect(stage.center.x - w / 2f, stage.y + 8f * s - (1f - a) * 10f * s, w, h);
            Color was = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            UIKit.DrawPanel(r, A(p.Deep, 0.88f), A(_momShown.Ring, 0.8f), UiSchema.ValeBubble, 10f, 2f);
            UIKit.FitRaw(new Rect(r.x + 10f * s, r.y + 6f * s, r.width - 20f * s, nh), _momShown.Name, name);
            FitLine(new Rect(r.x + 10f * s, r.y + 6f * s + nh, r.width - 20f * s, lh), _momShown.Line, line);
            GUI.color = was;
        }

        /// <summary>The hand's toast: a short line over where the hand acted, fading as its time
        /// runs out, kept inside the free rect.</summary>
        private void DrawHandToast(Rect free)
        {
            if (Event.current.type != EventType.Repaint || _cam == null) return;
            Vector3 sp = WorldToScreen(_htAt + Vector3.up * 0.9f);
            if (sp.z <= 0f) return;
            float s = UIKit.Scale, sx = sp.x, sy = Screen.height - sp.y;
            var p = ArchiveTheme.P;
            GUIStyle st = UIKit.Colored(UIKit.Body, _htCol);
            st.alignment = TextAnchor.MiddleCenter; st.fontStyle = FontStyle.Bold;
            float h = UIKit.LineH(st) + 10f * s;
            float w = Mathf.Min(free.width - 8f * s, UIKit.WidthRaw(_htText, st) + 26f * s);
            Rect at = new Rect(sx - w / 2f, sy - UiLayout.K(UiSchema.ValeHandPillLift) * s - h, w, h);
            at.x = Mathf.Clamp(at.x, free.xMin, Mathf.Max(free.xMin, free.xMax - at.width));
            at.y = Mathf.Clamp(at.y, free.yMin, Mathf.Max(free.yMin, free.yMax - at.height));
            float a = Mathf.Clamp01(_htT / 0.4f);
            Color was = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            UIKit.DrawPanel(at, A(p.Deep, 0.86f), A(_htCol, 0.6f), UiSchema.ValePickTag, LIFT_IN);
            UIKit.FitRaw(new Rect(at.x + 6f * s, at.y + 5f * s, at.width - 12f * s, h - 10f * s), _htText, st);
            GUI.color = was;
        }

        /// <summary>The console in the free stage (docked right in landscape, a bottom sheet in
        /// portrait); returns its top-left corner, which the stage is cut at.</summary>
        private Vector2 DrawLens(Rect stage, bool land)
        {
            Rect cr = DrawConsole(stage.x, stage.width, stage.y, stage.yMax);
            return land ? new Vector2(cr.x, stage.y) : new Vector2(stage.x, cr.y);
        }
    }
}
