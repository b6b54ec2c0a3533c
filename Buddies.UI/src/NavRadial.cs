using System;
using Buddies.UI.Kit;
using UnityEngine;
using UnityEngine.SceneManagement;
using Buddies.Scan;

namespace Buddies.UI
{
    /// <summary>
    /// THE NAV: a radial of six keys that fans open from the bottom
    /// dock's centre. A key loads its scene (or opens its sheet), and the
    /// radial speaks its refusals as a short, non-blocking toast.
    /// </summary>
    public static class NavRadial
    {
        public struct Key { public string Id; public string Label; public string Icon; }
        public static readonly Key[] KEYS = {
            new Key { Id = "scan",   Label = "SYNTH",   Icon = "scan" },
            new Key { Id = "catalog",Label = "ARCHIVE", Icon = "catalog" },
            new Key { Id = "vale",   Label = "VALE",    Icon = "vale" },
            new Key { Id = "battle", Label = "ARENA",   Icon = "battle" },
            new Key { Id = "market", Label = "MARKET",  Icon = "market" },
            new Key { Id = "settings",Label = "SYS",    Icon = "settings" },
        };
        /// <summary>
        /// Indexed in step with KEYS; Fire asks Guide about NavIds[i] for key i, so the two arrays
        /// must keep one order and length.
        /// </summary>
        public static readonly string[] NavIds = {
            "nav.scan", "nav.catalog", "nav.vale", "nav.battle", "nav.market", "nav.settings",
        };
        // The plain names of the keys, in the same order.
        public static readonly string[] PLAIN = {
            "find a new buddy", "your buddies", "where they live",
            "battles", "the shop", "settings",
        };

        /// <summary>Where the user IS: "scan", "catalog", "vale",
        /// "battle", "market" or "settings". A key for the current
        /// scan or catalog screen loads nothing.</summary>
        public static string Current = "catalog";

        private static float _openAt = -9f, _closeAt = -9f;
        private static int _hot = -1;
        private static bool _open, _pressing, _held, _going;
        private static float _pressAt;
        private static Vector2 _pressPos;

        public static string PlainOf(string keyId)
        {
            for (int i = 0; i < KEYS.Length; i++)
                if (KEYS[i].Id == keyId) return PLAIN[i];
            return null;
        }

        static readonly Color FabRing = new Color(0.27450982f, 0.8784314f, 0.5411765f);
        static readonly Color KeyRing = new Color(0.42352942f, 0.78431374f, 1f);
        static readonly Color KeyTop = new Color(0.11372549f, 0.27450982f, 0.45490196f);  // shine
        static readonly Color KeyBot = new Color(0.0627451f, 0.15294118f, 0.25882354f);   // depth
        static readonly Color KeyInk = new Color(0.85882354f, 0.91764706f, 1f);
        static readonly Color OnRing = new Color(0.4862745f, 0.9411765f, 0.6901961f);
        static readonly Color GlowBlue = new Color(0.4862745f, 0.8784314f, 1f);        // bloom
        private static Texture2D _wire, _soft;
        private static GUIStyle _lbl;

        public static bool IsOpen { get { return _open; } }

        /// <summary>True while the radial is open or a press is held.</summary>
        public static bool OwnsPointer { get { return _open || _pressing; } }

        /// <summary>
        /// The ARENA DOOR policy. The SCENE installs the predicate; a
        /// false answer keeps the arena closed and says why in a toast.
        /// Unset means the arena is always allowed.
        /// </summary>
        public static Func<bool> ArenaAllowed;

        /// <summary>
        /// The shell's hooks:
        ///
        /// OnKey runs BEFORE the scene switch, with the key id. A
        /// true from it consumes the tap -- the radial is closed and
        /// NOTHING else happens.
        ///
        /// PendingCircuit is a MAIL SLOT: the market key sets "signal"
        /// before loading the archive, which reads and consumes it.
        /// </summary>
        public static Func<string, bool> OnKey;
        public static string PendingCircuit;

        /// <summary>THE MARKET BADGE: the SCENE installs the predicate,
        /// which answers whether a signal is waiting unread. Polled at most
        /// twice a second; unset means no badge, and a throwing predicate
        /// answers no.</summary>
        public static Func<bool> MarketBadge;
        private static bool _badge;
        private static float _badgeAt = -9f;

        /// <summary>Close the radial if it is open. Safe when shut.</summary>
        public static void Close()
        {
            if (!_open) return;
            _open = false;
            _closeAt = Time.unscaledTime;
            Haptics.Buzz(10);
            // Fire sets _going so a key press plays only "nav.go", not the close sound as well.
            if (!_going) Snd.Play("nav.close");
        }

        private static void OpenNow()
        {
            if (_open) return;
            _open = true;
            _openAt = Time.unscaledTime;
            Haptics.Buzz(8, 16, 8);
            Snd.Play("nav.open");
            Guide.Mark("nav.open");
        }

        /// <summary>
        /// Opens or closes the radial directly -- the hook for tests and
        /// dev tools.
        /// </summary>
        public static void DevOpen(bool open)
        {
            if (open) OpenNow(); else Close();
        }

        private static float S { get { return UIKit.Scale; } }

        // -- the layout ------------------------------------------------------
        //
        // The radial's origin follows the layout: the fab sits above the
        // bottom of the safe area, and the keys keep their fan angles from
        // the fab centre.

        /// <summary>The fab's rect, as placed by the layout; the last one
        /// is kept in LastFab.</summary>
        public static Rect LastFab;
        public static Rect Fab(Rect safe)
        {
            float u = S;
            float size = 60f * u;
            // Under the refit flag, the base is the safe area's top inset flipped (IMGUI y runs
            // down); otherwise it is the safe area's bottom edge.
            float y = UiLayout.KB(UiSchema.NavFabRefit)
                ? Screen.height - safe.yMin
                : Screen.height - (Screen.height - safe.yMax);
            var natural = new Rect(Screen.width * 0.5f - size / 2f,
                y - size - 16f * u, size, size);
            LastFab = UiLayout.Place(UiSchema.NavFab, natural, UiAnchor.Bottom);
            return LastFab;
        }

        private static Vector2 KeyPos(Rect fab, int i, float k)
        {
            float u = S;
            float radius = 118f * u;
            int n = KEYS.Length;
            float arc = 176f;
            // Keys spread over 176 degrees centred on -90 (straight up in IMGUI). Six keys sit
            // from -178 to -2 degrees, 35.2 apart, at radius 118 * scale times k.
            float a = (-90f - arc / 2f
                + arc * (i / (float)(n - 1))) * Mathf.Deg2Rad;
            return fab.center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * k;
        }

        /// <summary>A key's resting centre. out d answers the size the
        /// draw should use: the natural disc, or the one the layout moved
        /// it to.</summary>
        private static Vector2 KeyRest(Rect fab, int i, out float d)
        {
            Vector2 rest = KeyPos(fab, i, 1f);
            d = 56f * S;
            // With no layout active, Place still runs while Guide is on, so Guide can register the
            // key's rect; the natural spot is kept.
            if (!UiLayout.Active)
            {
                if (Guide.On)
                    UiLayout.Place(UiSchema.NavKey,
                        new Rect(rest.x - d / 2f, rest.y - d / 2f, d, d), UiAnchor.Center);
                return rest;
            }
            var r = new Rect(rest.x - d / 2f, rest.y - d / 2f, d, d);
            Rect moved = UiLayout.Place(UiSchema.NavKey, r, UiAnchor.Center);
            // An unmoved rect keeps the exact fan centre, avoiding float drift from rebuilding it
            // through rect.center.
            if (moved == r) return rest;
            d = moved.width;
            return moved.center;
        }

        private static float KeyK(int i)
        {
            float t = Time.unscaledTime;
            if (_open)
            {
                // Each key starts 0.03 s after the one before and takes 0.26 s. The curve
                // overshoots past 1 (1.56 control), so keys bounce beyond their rest.
                float p = Mathf.Clamp01((t - _openAt - i * 0.03f) / 0.26f);
                return UIKit.Bezier(0.34f, 1.56f, 0.64f, 1f, p);
            }
            float q = Mathf.Clamp01((t - _closeAt - i * 0.03f) / 0.26f);
            // Closing runs the same curve backwards, so k briefly dips below 0 before settling at
            // 0.
            return 1f - UIKit.Bezier(0.34f, 1.56f, 0.64f, 1f, q); // retract: snap out, settle in
        }

        /// <summary>
        /// Polled by a scene before it lays out; the radial claims no
        /// input here.
        /// </summary>
        public static bool PreInput(Rect safe)
        {
            return false;
        }

        private static int HitKey(Rect fab, Vector2 p, float r)
        {
            for (int i = 0; i < KEYS.Length; i++)
            {
                float d;
                Vector2 c = KeyRest(fab, i, out d);
                // Under an active layout the hit radius follows the placed disc plus 11 * scale of
                // slack; otherwise the caller's radius applies.
                if (Vector2.Distance(p, c) <= (UiLayout.Active
                    ? d * .5f + 11f * S : r)) return i;
            }
            return -1;
        }

        /// <summary>A key was chosen: close the radial, let OnKey consume
        /// the tap, or else go where the key leads.</summary>
        private static void Fire(int i)
        {
            // A key Guide does not allow does nothing at all: the radial stays open and there is
            // no sound.
            if (!Guide.Allows(NavIds[i])) return;
            Key key = KEYS[i];
            Guide.Mark("nav.key", key.Id);
            Haptics.Buzz(12);
            Snd.Play("nav.go");
            _going = true;
            Close();
            _going = false;
            // OnKey sees the tap after the radial has closed, so consuming it leaves the radial
            // shut.
            if (OnKey != null && OnKey(key.Id)) return;
            switch (key.Id)
            {
                case "scan":
                    if (Current != "scan") SceneManager.LoadScene("Scan");
                    break;
                case "catalog":
                    if (Current != "catalog") SceneManager.LoadScene("Archive");
                    break;
                case "vale":
                    // Unlike scan and catalog, vale reloads Habitat even when it is the current
                    // screen.
                    SceneManager.LoadScene("Habitat");
                    break;
                case "battle":
                    if (ArenaAllowed == null || ArenaAllowed())
                        SceneManager.LoadScene("Arena");
                    else
                        Toast("THE ARENA NEEDS A BUDDY -- RECOVER ONE FIRST");
                    break;
                case "market":
                    // The slot is set before the load so the Archive scene finds "signal" when it
                    // starts.
                    PendingCircuit = "signal";
                    SceneManager.LoadScene("Archive");
                    break;
                case "settings":
                    SysSheet.Show();
                    break;
            }
        }

        /// <summary>A 64x1 blue gradient strip, built once.</summary>
        private static Texture2D Wire()
        {
            if (_wire != null) return _wire;
            _wire = new Texture2D(64, 1, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, name = "nav-wire" };
            for (int x = 0; x < 64; x++)
            {
                // t runs 0 to 1 across the strip; alpha climbs 0.1 to 0.85 by the middle, then
                // 0.95 with a lighter blue at the end.
                float t = x / 63f;
                Color lo = new Color(0.36078432f, 0.7529412f, 1f, 0.1f);
                Color mid = new Color(0.36078432f, 0.7529412f, 1f, 0.85f);
                Color hi = new Color(0.62352943f, 0.8627451f, 1f, 0.95f);
                _wire.SetPixel(x, 0, t < 0.5f
                    ? Color.Lerp(lo, mid, t * 2f)
                    : Color.Lerp(mid, hi, (t - 0.5f) * 2f));
            }
            _wire.Apply();
            return _wire;
        }

        /// <summary>A 64x64 soft white disc that fades to clear at its
        /// edge, built once.</summary>
        public static Texture2D Soft()
        {
            if (_soft != null) return _soft;
            _soft = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, name = "nav-soft" };
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Distance from the texel centre to the disc centre, as a fraction of the
                    // 32-pixel radius; corners go past 1 and clamp to clear.
                    float r = new Vector2(x + 0.5f - 32f, y + 0.5f - 32f).magnitude / 32f;
                    float a = Mathf.Clamp01(1f - r);
                    // Smoothstep softens the linear fall-off, so alpha eases in at both the centre
                    // and the rim.
                    a = a * a * (3f - 2f * a);
                    _soft.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            _soft.Apply();
            return _soft;
        }

        private static bool Badge()
        {
            if (MarketBadge == null) return false;
            // The predicate is polled at most every 0.5 s of unscaled time; between polls the
            // cached answer is shown.
            if (Time.unscaledTime - _badgeAt > 0.5f)
            {
                _badgeAt = Time.unscaledTime;
                try { _badge = MarketBadge(); }
                catch { _badge = false; }
            }
            return _badge;
        }

        /// <summary>The yellow badge dot, at the given alpha.</summary>
        private static void Dot(Rect r, float a)
        {
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(r, UIKit.Disc(new Color(1f, 0.82f, 0.25f),
                new Color(0.42f, 0.27f, 0.03f), 0.2f));
            GUI.color = prev;
        }


        private static float _toastAt = -9f;
        private static string _toast;

        /// <summary>One-line non-blocking speak -- the nav radial's own
        /// voice, drawn by Draw for a few seconds.</summary>
        public static void Toast(string msg) { _toast = msg; _toastAt = Time.unscaledTime; }

        public static void Draw(Rect safe)
        {
            if (UnityEngine.Event.current != null
                && UnityEngine.Event.current.type == EventType.Repaint)
                DrawToast();
        }

        /// <summary>The speak's glass, on whichever pass calls it.</summary>
        public static void DrawToast()
        {
            // Event.current is read with no null check, so this must be called from inside OnGUI.
            if (string.IsNullOrEmpty(_toast) || UnityEngine.Event.current.type != EventType.Repaint) return;
            float age = Time.unscaledTime - _toastAt;
            // The toast lives 3.55 s and is cleared here; it is freed only if a Repaint runs after
            // it expires.
            if (age > 3.55f) { _toast = null; return; }
            // Fades in over the first 0.25 s and out over the last 0.25 s; at age 1 s the alpha is
            // 1.
            float a = Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((3.55f - age) / 0.25f);
            Palette c = ArchiveTheme.P;
            float u = S;
            // Derived from UIKit.Body so the face settings flow, then state set.
            if (_ts == null)
                _ts = new GUIStyle(UIKit.Body) { alignment = TextAnchor.MiddleCenter,
                    wordWrap = true, fontStyle = FontStyle.Bold };
            _ts.fontSize = UIKit.Fs(13f);
            _ts.normal.textColor = new Color(0.92f, 0.99f, 1f, a);
            Rect sa = Screen.safeArea;
            // The width fits inside the safe area with 12 * scale each side, capped at 400 *
            // scale.
            float bw = Mathf.Min(sa.width - 24f * u, 400f * u);
            float bh = UIKit.TextH(_ts, _toast, bw - 32f * u) + 18f * u;
            Rect bar = UiLayout.Place(UiSchema.NavToast, new Rect(
                Screen.width / 2f - bw / 2f, Screen.height - sa.yMax + 70f * u, bw, bh), UiAnchor.Top);
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            UIKit.DrawPanel(bar, c.Surface, c.Border, UiSchema.NavToast, 14f, 2f, 10f, 0f);
            GUI.color = prev;
            UIKit.Label(new Rect(bar.x + 16f * u, bar.y, bar.width - 32f * u, bar.height), _toast, _ts);
        }

        private static GUIStyle _ts;
    }
}
