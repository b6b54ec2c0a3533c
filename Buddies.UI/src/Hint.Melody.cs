/*
 * Renders the hint bubble that Ask requested this frame. A hidden View component created by Wake
 * runs OnGUI, tracks presses on every event and draws only on Repaint. Draw measures the bubble
 * (cached by text and font size), fades it in whenever the key or words change, and asks Place for
 * a spot. Place tries eight positions around the key and keeps the one that covers the least of
 * the key and of the other keys noted this frame. The ask fields, the noted keys and Touch are
 * shared with the rest of Hint.
 */
using UnityEngine;

namespace Buddies.UI
{
    public static partial class Hint
    {
        // ---- setup + Repaint rendering ----
        sealed class View : MonoBehaviour
        {
            /// <summary>
            /// Draw uses no GUILayout calls, so the layout pass is disabled.
            /// </summary>
            void Awake() { useGUILayout = false; }
            void OnGUI()
            {
                // A lower depth draws on top of other OnGUI scripts, so the bubble sits above the
                // controls it describes.
                GUI.depth = -1100;
                Event e = Event.current;
                // Track sees every event, so press and release are caught even in frames where no
                // control calls For.
                if (e != null) Track(e);
                if (e == null || e.type != EventType.Repaint) return;
                Draw();
            }
        }

        static GUIStyle _nameSt, _wordsSt;

        // Cached measure of the bubble for the current text and font size.
        static int _mFs = -1;
        static string _mName, _mWords;
        static float _mW, _mH, _mNameH, _mWordsH;

        // Fade-in of a new bubble.
        const float FadeIn = 0.12f;
        static Rect _lastKey; static string _lastWords; static float _since;

        static void Draw()
        {
            int frame = Time.frameCount;
            // Clearing _lastWords makes the next bubble after a gap fade in from zero again.
            if (_askFrame != frame) { _lastWords = null; return; } // nobody asking this frame
            Palette P = ArchiveTheme.P;
            float S = UIKit.Scale;
            if (_nameSt == null)
            {
                _nameSt = new GUIStyle(UIKit.Small) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = false };
                _wordsSt = new GUIStyle(UIKit.Small) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Normal, wordWrap = true };
            }
            int fs = UIKit.Fs(11.5f); _nameSt.fontSize = fs; _wordsSt.fontSize = fs;
            _nameSt.normal.textColor = P.Teal; _wordsSt.normal.textColor = P.Ink;
            float padX = 10f * S, padY = 6f * S;
            // Screen.safeArea has its origin at the bottom, so it is flipped to y-down with a 6*S
            // margin: height 1000, safe yMax 950, S 1 gives top 56.
            Rect safe = Screen.safeArea; var screen = new Rect(safe.x + 6f * S, Screen.height - safe.yMax + 6f * S, safe.width - 12f * S, safe.height - 12f * S);
            float w, h, nameH, wordsH;
            // Measure only when the text or the font size changes.
            if (_mFs != fs || ReferenceEquals(_mName, _askName) == false || ReferenceEquals(_mWords, _askWords) == false)
            {
                _mFs = fs; _mName = _askName; _mWords = _askWords;
                // At S 1 on a wide screen, maxW is 240 - 20 = 220 px for the text.
                float maxW = Mathf.Min(240f * S, screen.width) - 2f * padX;
                float wName = string.IsNullOrEmpty(_mName) ? 0f : Mathf.Min(maxW, UIKit.Width(_mName, _nameSt));
                float wWords = string.IsNullOrEmpty(_mWords) ? 0f : Mathf.Min(maxW, UIKit.Width(_mWords, _wordsSt) + 1f);
                float innerW = Mathf.Ceil(Mathf.Max(wName, wWords));
                _mNameH = string.IsNullOrEmpty(_mName) ? 0f : UIKit.LineH(_nameSt);
                // Words are wrapped at innerW, the same width they are drawn at, so the measured
                // height matches the drawn height.
                _mWordsH = string.IsNullOrEmpty(_mWords) ? 0f : UIKit.TextH(_wordsSt, _mWords, innerW);
                _mW = innerW + 2f * padX;
                _mH = _mNameH + _mWordsH + 2f * padY;
            }
            w = _mW; h = _mH; nameH = _mNameH; wordsH = _mWordsH;
            // The fade restarts when the key or the words instance changes. At 0.06 s after the
            // change, t is 0.06 / 0.12 = 0.5 alpha.
            if (_lastWords == null || _lastKey != _askKey || !ReferenceEquals(_lastWords, _askWords ?? ""))
            { _lastKey = _askKey; _lastWords = _askWords ?? ""; _since = Time.unscaledTime; }
            float t = Mathf.Clamp01((Time.unscaledTime - _since) / FadeIn);
            Rect r = Place(_askKey, w, h, screen, 6f * S);

            var prevM = GUI.matrix; var prevC = GUI.color;
            // The rects are already in screen space, so the identity matrix stops any GUI scaling
            // from moving the bubble.
            GUI.matrix = Matrix4x4.identity; GUI.color = new Color(1, 1, 1, t);
            UIKit.DrawPanel(r, P.Surface, P.Border, 9f, 2f, 6f, 0f);
            if (nameH > 0f) UIKit.Label(new Rect(r.x + padX, r.y + padY, r.width - 2f * padX, nameH), _mName, _nameSt);
            if (wordsH > 0f) UIKit.Label(new Rect(r.x + padX, r.y + padY + nameH, r.width - 2f * padX, wordsH), _mWords, _wordsSt);
            GUI.color = prevC; GUI.matrix = prevM;
        }

        // Candidates in preference order - above, beside, below - scored by overlap with the key
        // (weighted) and with the other keys noted this frame.
        static readonly Vector2[] _slots =
        {
            new Vector2(0, -1), new Vector2(-1, -1), new Vector2(1, -1),
            new Vector2(-1, 0), new Vector2(1, 0),
            new Vector2(0, 1), new Vector2(-1, 1), new Vector2(1, 1),
        };

        /// <summary>
        /// Each slot places the bubble by its direction: (0,-1) centres it above the key, (-1,0)
        /// sets it to the left at gap distance, and (1,1) aligns its left edge with the key's left
        /// edge below it. Overlap with the key costs eight times as much as overlap with other
        /// keys. Under touch, any slot below the key costs half the bubble's area.
        /// </summary>
        static Rect Place(Rect key, float w, float h, Rect screen, float gap)
        {
            Rect best = default; float bestS = float.MaxValue;
            for (int i = 0; i < _slots.Length; i++)
            {
                Vector2 d = _slots[i];
                float x = d.y == 0
                    ? (d.x < 0 ? key.x - gap - w : key.xMax + gap)
                    : d.x == 0 ? key.center.x - w / 2 : (d.x < 0 ? key.xMax - w : key.x);
                float y = d.y < 0 ? key.y - gap - h : d.y > 0 ? key.yMax + gap : key.center.y - h / 2;
                // Mathf.Max keeps the clamp range valid when the bubble is wider or taller than
                // the screen, pinning it to the left or top edge.
                x = Mathf.Clamp(x, screen.x, Mathf.Max(screen.x, screen.xMax - w));
                y = Mathf.Clamp(y, screen.y, Mathf.Max(screen.y, screen.yMax - h));
                Rect r = new Rect(Mathf.Round(x), Mathf.Round(y), w, h);
                float s = Overlap(r, key) * 8f;
                // Keys are compared by value, so a noted rect equal to the asked key is not
                // counted twice.
                for (int k = 0; k < _nKeys; k++) if (_keys[k] != key) s += Overlap(r, _keys[k]);
                if (d.y > 0 && Touch) s += w * h * 0.5f; // the finger covers what is below - penalize those places
                // The small index term breaks ties in favour of the earlier slot in the list.
                s += i * 0.01f;
                if (s < bestS) { bestS = s; best = r; }
            }
            return best;
        }

        static float Overlap(Rect a, Rect b)
        {
            float ow = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.x, b.x);
            float oh = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.y, b.y);
            // Edges that only touch, or rects that are apart, give 0.
            return ow > 0f && oh > 0f ? ow * oh : 0f;
        }
    }
}
