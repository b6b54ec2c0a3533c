using System;
using System.IO;
using Buddies.Data;
using Buddies.Net;
using Buddies.UI;
using UnityEngine;
using Modal = Buddies.UI.Modal;

namespace Buddies.Cards
{
    /// <summary>
    /// ARCHIVE · OS · HOME VALE: the meeting place as a SLIDE-UP sheet, opened from
    /// ARCHIVE · OS pages.
    ///
    /// It holds one driver per archive store and the panel drawn over it. Inside the home
    /// app this sheet drives; elsewhere HomePump carries the offline archive.
    /// </summary>
    public static class HomeSheet
    {
        private static HomeDriver _d;
        private static HomePanel _p;
        private static ArchiveStore _store;
        private static float _at;

        public static bool Visible
        {
            get { return Modal.IsOpen(Modal.HOME); }
            private set { Modal.Set(Modal.HOME, value); }
        }

        public static HomeDriver Driver(ArchiveStore store)
        {
            if (store == null) return null;
            // A new STORE is a new archive: build a fresh driver and panel for it.
            if (_d == null || _store != store)
            {
                _store = store;
                // The home app's driver and the background pump's use separate boxes.
                string box = Path.Combine(Application.persistentDataPath,
                    ArchiveStore.AtHomeApp ? "home-box" : "home");
                _d = new HomeDriver(store, ArchiveStore.AtHomeApp, box, "") { Log = e => UnityEngine.Debug.Log(e) };
                _p = new HomePanel(_d);
            }
            return _d;
        }
        static string _entry = "HOME VALE";
        static float _entryAt = -10f;

        public static string EntryLabel(ArchiveStore store)
        {
            // Recompute the entry label at most every two seconds.
            if (Time.realtimeSinceStartup - _entryAt < 2f) return _entry;
            _entryAt = Time.realtimeSinceStartup;

            try
            {
                Driver(store);
                // Moves still waiting and moves already sent both count as on the way.
                int away = store.MovesWaiting().Count + store.MovesSent().Count;
                int words = store.WaitingForHome().Count;
                var custody = store.CustodyManifest();
                int living = 0;
                foreach (var line in custody) if (line.Holder == CustodyHolder.Home) living++;
                _entry = "HOME VALE"
                       + (HomeKit.PairedNow(store) ? "" : " - SET UP")
                       + (living > 0 ? "  -  " + living + " LIVING THERE" : "")
                       + (away > 0 ? "  -  " + away + " ON THE WAY" : "")
                       + (words > 0 ? "  -  " + words + " WAITING" : "");
            }
            catch (Exception) { _entry = "HOME VALE"; }
            return _entry;
        }

        public static void Draw()
        {
            Rect sa = Screen.safeArea;
            Draw(ArchiveTheme.P, UIKit.Scale, new Rect(sa.x, sa.y, sa.width, sa.height));
        }

        public static void Open(ArchiveStore store)
        {
            if (Driver(store) == null) return;
            Visible = true;
            _at = Time.unscaledTime;
            // Inside the home app the driver passes soon; elsewhere it takes the road soon.
            if (ArchiveStore.AtHomeApp) _d.PassSoon();
            else _d.RoadSoon();
        }

        public static void Hide()
        {
            Visible = false;
        }

        /// <summary>
        /// The sheet's driver while its store is still open; null otherwise.
        /// </summary>
        internal static HomeDriver Live
        {
            get
            {
                var d = _d;
                return (d != null && !d.Store.Disposed) ? d : null;
            }
        }

        /// <summary>Enough set up to sit: with the flag false the worker stays asleep.</summary>
        internal static bool Armed { get { return _d != null; } }

        public static void Tick()
        {
            // Only the home app drives from here; elsewhere HomePump carries.
            if (_d == null || !ArchiveStore.AtHomeApp) return;
            try { _d.Tick(Visible); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[HOME] tick: " + e.Message); }
        }

        public static void Draw(Palette P, float s, Rect sa)
        {
            if (!Visible || _p == null) return;

            Event e = Event.current;
            // t eases from 0 to 1 over 0.22 seconds after Open; it fades the scrim and card and
            // slides the card up from 60 scaled units below.
            float t = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, Mathf.Clamp01((Time.unscaledTime - _at) / 0.22f));

            // Scrim: the page behind simply stays there.
            if (e.type == EventType.Repaint)
            {
                var prev = GUI.color;
                GUI.color = new Color(0.015686275f, 0.039215688f, 0.078431375f, 0.72f * t);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = prev;
            }

            // Centred and contained card, sliding up from its bottom edge.
            const float M = 20f, Top = 24f;
            // Width keeps a margin of 20 scaled units inside the safe area and never exceeds 460;
            // at scale 2 on a 1080-wide area that is min(1040, 920) = 920.
            float w = Mathf.Min(sa.width - M * s, 460f * s);
            float h = Mathf.Min(Screen.height - sa.y - Top * s, 640f * s);
            float x = Screen.width / 2f - w / 2f;
            // With the OS chrome shown, the sheet's bottom edge is the band's bottom edge.
            float bottom = Screen.height - sa.y - 12f * s;
            // The band's top edge caps the height as well, leaving an 8-unit gap so the card does
            // not cover the chrome.
            if (OsChrome.Shown) { OsChrome.Band(out float top, out float band); bottom = band; h = Mathf.Min(h, band - top - 8f * s); }
            var r = new Rect(x, bottom - h + (1f - t) * 60f * s, w, h);
            if (e.type == EventType.Repaint)
            {
                var prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, t);
                UIKit.DrawPanel(r, P.Surface, P.Border, 16f, 2.5f, 12f, 3f);
                GUI.color = prev;
            }

            // The close is a pixel icon; a press outside the card also closes it.
            Rect close = new Rect(r.xMax - 50f * s, r.y + 8f * s, 40f * s, 40f * s);
            // The button is checked before the outside-press test so a press on the close icon is
            // not also counted as a press outside.
            if (UIKit.Button(close, "", UIKit.Btn)) { Hide(); e.Use(); return; }
            UIKit.DrawPix(close, "close", P.Ink, 0.5f);
            // Returning after Use skips drawing the panel for the frame in which the sheet closes.
            if (e.type == EventType.MouseDown && !r.Contains(e.mousePosition)) { Hide(); e.Use(); return; }

            GUI.BeginGroup(r);
            _p.Draw(P, s, new Rect(0, 0, r.width, r.height));
            GUI.EndGroup();
            // Contain every mouse event and scroll wheel IN the card so none reach the page behind it.
            if (e.isMouse || e.type == EventType.ScrollWheel) { if (e.type != EventType.Used) e.Use(); }
        }
    }
}
