using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.UI
{
    /// <summary>
    /// The "support the studio" box on the boot and sign-in pages: a line and a SUPPORT key that
    /// opens the support page. SYS > DISPLAY hides it (<see cref="On"/>, kept in prefs).
    /// </summary>
    public static class SupportBox
    {
        const string PREF = "support_box";
        const string URL = "https://donate.example/support";
        const string LINE = "A.R.C.H.I.V.E. is made by a small studio. If it gives you joy, you can support the work.";

        public static bool On
        {
            get { return PlayerPrefs.GetInt(PREF, 1) == 1; }
            set { PlayerPrefs.SetInt(PREF, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        static float S { get { return UIKit.Scale; } }
        static float KeyH { get { return 34f * S; } }

        /// <summary>The box's height at a width: the wrapped line, the key and the padding.</summary>
        public static float Height(float w)
        {
            float pad = 10f * S;
            float text = UIKit.Dim.CalcHeight(new GUIContent(LINE), Mathf.Max(1f, w - 2f * pad));
            return pad + text + 8f * S + KeyH + pad;
        }

        /// <summary>Draws the box in r; box and key are their layout panels (null for none).</summary>
        public static void Draw(Rect r, UiPanel box, UiPanel key)
        {
            var P = ArchiveTheme.P;
            float pad = 10f * S;
            UIKit.DrawPanel(r, Color.Lerp(P.Surface, P.Deep, 0.5f), new Color(P.Gold.r, P.Gold.g, P.Gold.b, 0.6f), box, 10f, 1.5f, 0f, 0f);
            float text = UIKit.Dim.CalcHeight(new GUIContent(LINE), Mathf.Max(1f, r.width - 2f * pad));
            UIKit.Label(new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, text), LINE, UIKit.Dim);
            float kw = Mathf.Min(r.width - 2f * pad, 180f * S);
            var k = UiLayout.Place(key, new Rect(r.center.x - kw / 2f, r.y + pad + text + 8f * S, kw, KeyH), UiAnchor.Top);
            if (UIKit.FitButton(k, "SUPPORT", UIKit.BtnPri)) Links.Open(URL, "the support page");
        }
    }
}
