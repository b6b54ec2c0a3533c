using System;
using Buddies.Data;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Cards
{
    // One entity's full card: a frame (rails, liner, a header), the section tabs, and a scrolling panel. Each card has its own Dossier
    // and its own Fav.
    public sealed class CardView
    {
        public Dossier D { get; private set; }
        public readonly EntityRow Row;
        public readonly int Tier;
        public int Tab;
        public Rect Window;                 // GUI coords, set by Cards before Draw
        public Action OnDecorate;           // the DECORATE button
        public bool Fav;                    // shows the heart before the header line
        public CardLooks.Layer Liner;
        public CardLooks.Layer LinerFx;
        public string Nick = "", RealName = "";

        // The nickname + real name line at the top of the card. Memoised: the string is rebuilt only when its parts change instead of
        // being concatenated per frame.
        private string _lineNick, _lineName;
        private bool _lineFav;
        private string DecoLine()
        {
            // Compared by reference, not by value: a new string with the same text still rebuilds
            // the line, which only costs one concatenation.
            if (!ReferenceEquals(_lineNick, Nick) || !ReferenceEquals(_lineName, RealName) || _lineFav != Fav)
            {
                _lineNick = Nick; _lineName = RealName; _lineFav = Fav;
                // With no nickname the real name is not shown; the line falls back to a fixed
                // label chosen by Fav.
                _line = Nick.Length > 0 ? "\"" + Nick + "\"  -  " + RealName : Fav ? "FAVOURITE" : "THIS CARD'S OWN LOOK";
            }
            return _line;
        }

        private readonly DossierPanel _panel = new DossierPanel();
        private static GUIStyle _decoS;
        private static float _decoFor = -1f;            // scale the header style was built for
        private static int _decoVer = -1;               // layout version the header style was built for
        private float _decoH => Mathf.Max(38 * UIKit.Scale, UIKit.LineH(UIKit.Btn) + 12 * UIKit.Scale);
        private float _panelH = 600f;          // last drawn content height; the window reads it the frame after
        private string _line = "";

        public CardView(EntityRow row, Dossier d)
        {
            Row = row; D = d; Tier = ArchiveTheme.RarityIndex(row.Rarity); Tab = TabMem; _panel.ExternalOffset = 0f;
            if (Tab < 0 || Tab >= Dossier.TABS.Length) Tab = 0;
        }

        // The tabs are laid out four on the first row and the rest on the second. The last chosen tab is remembered across opens,
        // so a card reopens where the player had it.
        public static int TabMem = 0;
        private float TabH => Mathf.Max(34 * UIKit.Scale, UIKit.LineH(UIKit.Tab) + 14 * UIKit.Scale);
        // Height of the whole card: header, both tab rows, the panel and the bottom margin.
        public float ContentHeight(float cardW, float k)
        {
            float s = UIKit.Scale;
            return 10 * s + _decoH + 8 * s + (TabH + 6 * s) * 2 + 6 * s + _panelH + 18 * s + 60 * k + _extra;
        }

        // Extra height the layout needed over the stock header and tab rows. One frame stale because Draw measures first.
        private float _extra;
        private static readonly string[] GuideTabIds = { "card.tab.0", "card.tab.1", "card.tab.2", "card.tab.3", "card.tab.4", "card.tab.5", "card.tab.6", "card.tab.7", "card.tab.8" };
        private static readonly string[] GuideTabArgs = { "0", "1", "2", "3", "4", "5", "6", "7", "8" };
        private static int GuideNo(int tab) { int g = tab + 1; return g < 1 || g >= 10 ? -1 : CardBackGeo.PanelTab[g]; }
        public Action<string> OnAction { set => _panel.OnAction = value; }
        public bool PanelOwnsGesture => _panel.OwnsGesture;
        public float HoloZoom => _panel.HoloZoom;
        public Rect HoloRect => _panel.HoloScreenRect;
        public void Release() => _panel.Release();
        public void Replace(Dossier d) { D = d; _panel.ResetScroll(); }
        public void Tick(float dt) => _panel.Tick(dt, D);

        public void Draw(Rect r, float k, bool navEvent)
        {
            var p = ArchiveTheme.P;
            float s = UIKit.Scale;
            float height = ContentHeight(r.width, k);
            var cardRect = new Rect(r.x, r.y, r.width, height);
            // Cards that lie wholly above or below the screen draw nothing and take no clicks;
            // this return comes before the header and tabs, so those are not updated either.
            if (cardRect.y > Screen.height || cardRect.yMax < 0) return;
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(UiLayout.Place(UiSchema.CardBody, new Rect(r.x + 24 * k, r.y - 2, r.width - 48 * k, height - 50 * k + 2), UiAnchor.TopLeft), UIKit.VGradient(CardFacts.Hex("#0a1322"), CardFacts.Hex("#060c16")));
                CardPainter.DrawRailsGui(cardRect, Tier, k, true);
                if (Liner != null) Liner.Use();
                if (LinerFx != null) LinerFx.Use();
                CardLooks.DrawLinerGui(Liner, r.x, r.y, r.y + height - 50 * k, k);
                CardLooks.DrawLinerGui(LinerFx, r.x, r.y, r.y + height - 50 * k, k);
            }

            float x = r.x + 35 * k, w = r.width - 70 * k;
            float y = r.y + 10 * s;

            float headH = 0;
            // The header style is shared by all cards and rebuilt only when the text scale or the
            // layout version changes, so a rescale takes effect on the next draw.
            if (_decoS == null || Mathf.Abs(_decoFor - UIKit.Scale * UIKit.TextScale) > 0.0001f || _decoVer != UiLayout.Version)
            {
                _decoFor = UIKit.Scale * UIKit.TextScale;
                _decoVer = UiLayout.Version;
                _decoS = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleLeft, wordWrap = false, fontSize = UIKit.Fs(12), richText = false };
            }

            var decorateHit = UiLayout.Place(UiSchema.CardDecorate, new Rect(x, y, w, _decoH), UiAnchor.TopLeft);
            // Any height the placed header gained over the stock height goes into _extra, so
            // ContentHeight grows to match on the next frame.
            headH = decorateHit.height - _decoH;
            // The button takes at most 150 scaled units and never more than 45% of the header,
            // which leaves the rest for the name line.
            float DECO_W = Mathf.Min(150 * s, decorateHit.width * 0.45f);
            var deco = new Rect(decorateHit.xMax - DECO_W, decorateHit.y, DECO_W, decorateHit.height);
            // Clicks are not handled on navigation events; the event is then used only for layout
            // and hit geometry.
            if (!navEvent && UIKit.FitButton(deco, "DECORATE", UIKit.BtnPri) && OnDecorate != null) { Haptics.Buzz(8); Snd.Play("click"); OnDecorate(); }
            float nx = decorateHit.x;
            if (Fav)
            {
                if (Event.current.type == EventType.Repaint) UIKit.DrawPix(new Rect(nx, decorateHit.center.y - 11 * s, 22 * s, 22 * s), "heart", p.Gold);
                nx += 28 * s;
            }
            _decoS.normal.textColor = Nick.Length > 0 ? p.Ink : p.Dim; UIKit.Fit(new Rect(nx, decorateHit.y, Mathf.Max(10, deco.x - 8 * s - nx), decorateHit.height), DecoLine(), _decoS, 0.62f);
            y += decorateHit.height + 8 * s;

            float gap = 5 * s, tabH = TabH;
            var tabsSrc = new Rect(x, y, w, (tabH + 6 * s) * 2 - 6 * s);
            var tabsHit = UiLayout.Place(UiSchema.CardTabs, tabsSrc, UiAnchor.TopLeft);
            // For example, if the layout adds 20 to the tab block, each row grows by 10 and the
            // row spacing stays 6 * s.
            tabH += (tabsHit.height - tabsSrc.height) / 2f; // both rows share the extra height evenly
            _extra = headH + (tabsHit.height - tabsSrc.height);
            float cw = (tabsHit.width - 3 * gap) / 4;
            for (int i = 0; i < Dossier.TABS.Length; i++)
            {
                // Row 0 always holds four tabs; row 1 holds whatever remains, split across the
                // full width, so with 9 tabs row 1 has five narrower tabs.
                int row = i < 4 ? 0 : 1, col = row == 0 ? i : i - 4, rowN = row == 0 ? 4 : Dossier.TABS.Length - 4;
                float ncw = row == 0 ? cw : (tabsHit.width - (rowN - 1) * gap) / rowN;
                var tr = new Rect(tabsHit.x + col * (ncw + gap), tabsHit.y + row * (tabH + 6 * s), ncw, tabH);
                if (tr.yMax < 0 || tr.y > Screen.height) continue; // a row scrolled off-screen is skipped
                // GuideNo returns -1 for tabs with no tour mapping; those tabs register no tour
                // target and leave no tour mark.
                int go = GuideNo(i);
                if (Guide.On && go >= 0 && GuideTabIds != null && (uint)go < (uint)GuideTabIds.Length) Guide.Target(GuideTabIds[go], tr);
                if (!navEvent && UIKit.FitButton(tr, Dossier.TABS[i], i == Tab ? UIKit.TabOn : UIKit.Tab))
                {
                    // Switching tabs resets the panel scroll and also stores the tab in TabMem, so
                    // the next card opened starts on it.
                    Tab = i; TabMem = i; _panel.ResetScroll(); Haptics.Buzz(6); Snd.Play("card.page");
                    if (go >= 0 && GuideTabArgs != null && (uint)go < (uint)GuideTabArgs.Length) Guide.Mark("card.tab", GuideTabArgs[go]);
                }
            }
            y += (tabH + 6 * s) * 2 + 6 * s;

            // The panel region: from here down, clipped to the screen.
            float contentTop = y;
            float panelTop = Mathf.Max(0, contentTop);
            // The panel gets at least 40 scaled units, even before its first measurement.
            float panelBottom = Mathf.Min(Screen.height, contentTop + Mathf.Max(_panelH, 40 * s));
            if (panelBottom > panelTop)
            {
                // When the panel top is above the screen, the hidden part is passed in as an
                // offset so the panel can draw from that point.
                _panel.ExternalOffset = Mathf.Max(0, panelTop - contentTop);
                _panel.Draw(new Rect(x, panelTop, w, panelBottom - panelTop), D.Tab(Dossier.TABS[Tab]), D);
                if (!navEvent) _panel.HandleDrag();
            }
            // The panel height is read after drawing and is used by ContentHeight on the next
            // frame, never below 80 scaled units; this is why a card's height lags its content by
            // one frame.
            _panelH = Mathf.Max(80 * s, _panel.ContentHeight);
        }
    }
}
