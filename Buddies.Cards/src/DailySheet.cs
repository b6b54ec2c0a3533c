/*
 * Shows the daily reward sheet: Show turns a DailyResult into cached strings and opens the modal,
 * and Draw renders it each GUI pass until it is dismissed. Draw fades in a dim backdrop, slides
 * the panel up, shows a glowing disc, lists the day, tag, reward and breakdown, and then offers
 * two buttons. On the first draw it records a start time that drives the entrance animation, and
 * 0.45 seconds later it fires a one-shot reward burst. All state is static, so a later Show
 * overwrites the previous one.
 */
using System;
using UnityEngine;
using Buddies.Data;
using Buddies.Data.Circuit;
using Buddies.Data.Market;
using Buddies.UI;
using Buddies.UI.Kit;
using Buddies.Scan;
using BUI = Buddies.UI.UIKit;
using AC = Buddies.UI.ArchiveTheme;

// The once-a-day berry, presented as a moment: ignition behind
// the number and a burst on the reward.
namespace Buddies.Cards
{
    public static class DailySheet
    {
        static DailyResult _r;
        /// <summary>
        /// A value of -1 means Draw has not run since Show, so the next draw stamps the time and
        /// plays the opening haptic and sound.
        /// </summary>
        static float _shownAt;
        static ArchiveStore _store;
        static GUIStyle _t, _num, _mid, _small;
        /// <summary>
        /// Cache keys for the styles below; the -1 values force a rebuild on the first draw.
        /// </summary>
        static float _styled = -1f; static int _styledV = -1;
        static bool _tHot;
        static string _tDay = "", _tTag = "", _tReward = "", _tBreak = "", _tFree = "";
        /// <summary>
        /// _jackDone true means no burst is pending; _jackBefore is the balance the burst starts
        /// counting from.
        /// </summary>
        static bool _jackDone = true; static int _jackBefore = -1;

        /// <summary>
        /// Visibility lives in the shared Modal registry, not in a field of this class.
        /// </summary>
        public static bool Visible { get { return Modal.IsOpen(Modal.DAILY); } private set { Modal.Set(Modal.DAILY, value); } }

        public static void Show(ArchiveStore store, DailyResult r)
        {
            _store = store; _r = r; Visible = true; _shownAt = -1f;
            // A burst is queued only for a paid reward greater than zero.
            _jackDone = !r.Paid || r.Reward <= 0; _jackBefore = -1;
            // Backs the reward out of the current balance, floored at 0: with Bits 150 and Reward
            // 40 this gives 110. If the read throws, the value stays -1.
            try { if (!_jackDone && store != null) _jackBefore = Math.Max(0, store.Bits - r.Reward); } catch { }
            _tDay = "DAY " + r.Streak;
            // Checked in order, so a milestone that is also spliced gets the combined tag;
            // otherwise the streak count picks between the last two.
            _tTag = r.IsMilestone && r.Spliced ? "WEEKLY PRIZE  -  A MISSED DAY FORGIVEN"
                  : r.IsMilestone ? "WEEKLY PRIZE"
                  : r.Spliced ? "a missed day forgiven this month"
                  : r.Streak == 1 ? "a new streak begins" : "the streak holds";
            _tHot = r.IsMilestone || r.Spliced;
            _tReward = "+" + r.Reward + " BITS";
            // Zero bonuses are left out: with Base 10 and StreakBonus 5 only, this gives "10
            // signal  +5 streak".
            _tBreak = r.Base + " signal"
                + (r.StreakBonus > 0 ? "  +" + r.StreakBonus + " streak" : "")
                + (r.Milestone > 0 ? "  +" + r.Milestone + " milestone" : "")
                + (r.TokenBonus > 0 ? "  +" + r.TokenBonus + " tokens" : "")
                + (r.BadgeBonus > 0 ? "  +" + r.BadgeBonus + " badge" : "");
            var fc = string.IsNullOrEmpty(r.FreePiece) ? null : Cosmetics.Of(r.FreePiece);
            // Stays empty when there is no piece or the lookup returns null, which hides the line
            // in Draw.
            _tFree = fc != null ? "+ A FREE PIECE: " + fc.Name + " (" + fc.Kind.ToUpperInvariant() + ")" : "";
        }
        public static void Hide() { Visible = false; }

        public static bool Draw()
        {
            if (!Visible) return false;
            Event e = Event.current; var c = AC.P; float s = UIKit.Scale;
            Rect saf = Screen.safeArea;
            if (_shownAt < 0f) {
                _shownAt = Time.unscaledTime;
                Haptics.Buzz(12);
                if (CircuitSheet.Sound != null) { try { CircuitSheet.Sound("reveal"); } catch { } }
            }
            // Eases from 0 to 1 over 0.30 seconds; both the backdrop alpha and the 30*s slide
            // offset follow it.
            float rise = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, Mathf.Clamp01((Time.unscaledTime - _shownAt) / 0.30f));

            float tex = UIKit.Scale * UIKit.TextScale;
            // Styles are rebuilt only when the effective text scale or the layout version changes.
            if (_t == null || Mathf.Abs(tex - _styled) > 0.0001f || _styledV != UiLayout.Version) {
                _styled = tex; _styledV = UiLayout.Version;
                _t = new GUIStyle(UIKit.H2)  { alignment = TextAnchor.MiddleCenter, wordWrap = false };
                _num = new GUIStyle(UIKit.H1) { alignment = TextAnchor.MiddleCenter, wordWrap = false, fontStyle = FontStyle.Bold };
                _mid = new GUIStyle(UIKit.Body){ alignment = TextAnchor.MiddleCenter, wordWrap = true, fontStyle = FontStyle.Bold };
                _small = new GUIStyle(UIKit.Small){ alignment = TextAnchor.MiddleCenter, wordWrap = true };
                _t.fontSize = UIKit.Fs(16); _num.fontSize = UIKit.Fs(40); _mid.fontSize = UIKit.Fs(15); _small.fontSize = UIKit.Fs(11.5f);
            }

            // Backdrop dim
            if (e.type == EventType.Repaint) {
                var prev = GUI.color;
                GUI.color = new Color(0.015686275f, 0.039215688f, 0.078431375f, 0.7f * rise);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = prev;
            }

            // Width is the smaller of the safe area minus 40*s and 380*s; with s=1 and a safe
            // width of 360 this gives 320.
            float w = Mathf.Min(saf.width - 40f * s, 380f * s), h = 372f * s;
            float cy = Screen.height / 2f;
            // While the OS chrome is shown, the panel centres within its band instead of the full
            // screen.
            if (OsChrome.Shown) { float ot, ob; OsChrome.Band(out ot, out ob); cy = (ot + ob) / 2f; }
            Rect rcd0 = new Rect(Screen.width / 2f - w / 2f, cy - h / 2f + (1f - rise) * 30f * s, w, h);
            var box = UiLayout.Place(UiSchema.CircuitDaily, rcd0, UiAnchor.Center);
            // Place may resize the rect, so all later positions use the placed width.
            w = box.width;
            UIKit.DrawPanel(box, c.Surface, c.Gold, UiSchema.CircuitDaily, 18, 2.5f, 14f, 3f);

            // Ignition behind the number - the berry's signature bloom
            if (e.type == EventType.Repaint) {
                // Scales the glow radius between 0.7 and 1.0 of 64*s.
                float pulse = 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 2.4f);
                float gr = 64f * s * pulse; var prev = GUI.color;
                GUI.color = new Color(1f, 0.8f, 0.3f, 0.45f);
                GUI.DrawTexture(new Rect(box.center.x - gr, box.y + 44f * s - gr, 2f * gr, 2f * gr), NavRadial.Soft());
                GUI.color = prev;
                GUI.DrawTexture(new Rect(box.center.x - 22f * s, box.y + 22f * s, 44f * s, 44f * s), UIKit.Disc(new Color(1f, 0.83f, 0.3f), new Color(1f, 0.95f, 0.75f), 0.10f));
            }

            float y = box.y + 76f * s;
            _Line(new Rect(box.x, y, w, 24f * s), "DAILY SIGNAL", _t, c.Teal);
            y += 26f * s;
            _Line(new Rect(box.x, y, w, 48f * s), _tDay, _num, c.Gold);
            y += 50f * s;
            _Line(new Rect(box.x + 12f * s, y, w - 24f * s, 20f * s), _tTag, _small, _tHot ? c.Gold : c.Dim);
            y += 24f * s;
            _Line(new Rect(box.x, y, w, 30f * s), _tReward, _mid, c.Gold);
            // Fires once, after a 0.45-second delay, and is anchored to the centre of the reward
            // line.
            if (!_jackDone && Time.unscaledTime - _shownAt > 0.45f) {
                _jackDone = true;
                Jackpot.Burst(new Vector2(box.center.x, y + 15f * s), _r.Reward, _jackBefore, 1);
            }
            y += 30f * s;
            _Line(new Rect(box.x + 12f * s, y, w - 24f * s, 18f * s), _tBreak, _small, c.Dim);
            y += 24f * s;
            if (_tFree.Length > 0) {
                // Drawn 4*s higher and adds only 16*s, so the following line moves down less than
                // a full row.
                _Line(new Rect(box.x + 12f * s, y - 4f * s, w - 24f * s, 18f * s), _tFree, _small, c.Teal);
                y += 16f * s;
            }
            _Line(new Rect(box.x + 12f * s, y, w - 24f * s, 34f * s), "three new tasks are waiting for you in THE CIRCUIT", _small, c.Ink);

            // Buttons: open the circuit, or close
            float hw = (w - 36f * s) / 2f, hy = box.yMax - 56f * s;
            if (UIKit.FitButton(new Rect(box.x + 12f * s, hy, hw, 44f * s), "THE CIRCUIT", UIKit.BtnPri)) { Visible = false; CircuitSheet.Show(_store, "signal"); return true; }
            if (UIKit.FitButton(new Rect(box.x + 24f * s + hw, hy, hw, 44f * s), "CLOSE", UIKit.Btn)) { Visible = false; return true; }
            // A press outside the panel dismisses it and consumes the event.
            if (e.type == EventType.MouseDown && !box.Contains(e.mousePosition)) { Visible = false; e.Use(); return true; }
            // Consumes all other mouse events so the UI underneath does not react while the sheet
            // is open.
            if (e.isMouse && e.type != EventType.Layout) e.Use();
            return true;
        }

        static void _Line(Rect r, string t, GUIStyle st, Color col)
        {
            var prev = GUI.contentColor; GUI.contentColor = col;
            // The base text stays white, so GUI.contentColor alone decides the final colour.
            st.normal.textColor = Color.white; // contentColor is the single owner of the hue
            UIKit.Label(r, t, st);
            GUI.contentColor = prev;
        }
    }
}
