using System;
using UnityEngine;
using Buddies.Net;
using Buddies.UI;

namespace Buddies.Shell
{
    /// <summary>
    /// The home vale's account strip: which account is at this home's computer,
    /// and a way back to offline play. The strip re-reads whether an account is
    /// signed in as it draws.
    /// </summary>
    public static class HomeAccount
    {
        /// <summary>
        /// _out is true only while GoOffline is awaiting the sign-out.
        /// </summary>
        static bool _signedIn, _out;
        // The note's wrapped height is recomputed only when the note or the wrap
        // width changes.
        static GUIStyle _head, _main, _small;
        static float _noteH = 0f;
        static string _noteFor = null;

        public static bool SigningOut => _out; // the play-offline exchange has started

        // Busy is EITHER exchange in flight: the signing-out, and the sign-in
        // sheet -- a second tap of either would start a second exchange.
        public static bool Busy => _out || AuthSheet.Busy;

        /// <summary>
        /// Whether an account is signed in, re-read at most twice a second.
        /// </summary>
        public static bool SignedIn { get { Read(); return _signedIn; } }
        static float _readAt = -10f;
        static string _line = "", _note = "";

        private static void Read()
        {
            // Polling the account is throttled to once every half second; setting _readAt to -10
            // forces the next call to read again.
            if (Time.unscaledTime - _readAt < 0.5f) return;
            _readAt = Time.unscaledTime;
            _signedIn = Nexus.SignedIn;
            string who = !string.IsNullOrEmpty(Nexus.Name) ? Nexus.Name : Nexus.MaskedEmail;
            // When no display name is set, the masked email is shown; with neither, the generic
            // label is.
            _line = _signedIn
                ? "SIGNED IN AS " + (string.IsNullOrEmpty(who) ? "YOUR ACCOUNT" : who.ToUpperInvariant()) + "  -  YOUR ACCOUNT'S ARCHIVE"
                : "PLAYING OFFLINE  -  THE OFFLINE ARCHIVE";
            _note = _signedIn
                ? (_out ? "SIGNING OUT - YOUR BUDDIES' LIVES GO UP FIRST ..."
                        : "PLAY OFFLINE SIGNS OUT FIRST: YOUR BUDDIES' LIVES GO UP, THEN THE OFFLINE ARCHIVE OPENS ON THIS PC.")
                : "SIGN IN TO OPEN YOUR ACCOUNT'S ARCHIVE ON THIS PC - OR PLAY ON, OFFLINE.";
        }

        static void Styles()
        {
            float k = UIKit.Scale * UIKit.TextScale;
            // Unlike BootWelcome, this cache keys only on scale, not on layout version.
            if (_head != null && Mathf.Abs(k - _styleK) < 0.0001f) return;
            _styleK = k;
            _noteW = -1f; // the note's wrap cache is stale under new metrics
            _head = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(11f), fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false };
            _main = new GUIStyle(UIKit.H2) { fontSize = UIKit.Fs(15f), fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false };
            _small = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(11.5f),
                alignment = TextAnchor.UpperLeft, wordWrap = true, richText = false };
        }
        private static float _styleK = -1f;
        private static float _noteW = -1f;
        static float NoteH(float w)
        {
            // Reference equality is enough here: Read assigns a different string instance whenever
            // the note changes.
            if (!ReferenceEquals(_noteFor, _note) || Mathf.Abs(_noteW - w) > 0.5f)
            { _noteFor = _note; _noteW = w; _noteH = UIKit.TextH(_small, _note, w); }
            return _noteH;
        }

        public static float Height(float w)
        {
            Read();
            Styles();
            float k = UIKit.Scale;
            // Must match Draw's text width, or the height measured here will differ from the
            // layout drawn.
            float pw = w - 28f * k;               // the panel's own text width (14px each side)
            float note = NoteH(pw);
            // The parts add up in the same order Draw lays them out; a change to one must be made
            // to both.
            return 12f * k + UIKit.LineH(_head) + 4f * k + UIKit.LineH(_main) + 4f * k + note + 10f * k
                + (_signedIn ? Mathf.Max(40f * k, UIKit.LineH(UIKit.Btn) + 14f * k)
                             : AuthSheet.InlineHeight(pw)) + 14f * k;
        }

        static void Tx(Rect r, string t, GUIStyle st, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            st.normal.textColor = c; UIKit.Label(r, t, st);
        }

        /// <summary>Draw the strip; afterOffline runs once the exchange has landed.</summary>
        public static void Draw(Rect r, Action afterOffline)
        {
            Read();
            Styles();
            Palette P = ArchiveTheme.P;
            float k = UIKit.Scale;
            var ev = Event.current;
            Color edge = _signedIn ? P.Teal : P.Gold;
            if (ev.type == EventType.Repaint)
            {
                UIKit.DrawPanel(r, Color.Lerp(P.Deep, Color.black, .12f),
                    new Color(edge.r, edge.g, edge.b, .75f), 12f, 1.6f);
                Color old = GUI.color;
                GUI.color = edge;
                GUI.DrawTexture(new Rect(r.x + 1.5f * k, r.y + 10f * k, 3f * k, r.height - 20f * k), Texture2D.whiteTexture);
                GUI.color = old;
            }
            float x = r.x + 14f * k, w = r.width - 28f * k;
            float yy = r.y + 12f * k;
            Tx(new Rect(x, yy, w, UIKit.LineH(_head)), "Y O U R   A C C O U N T", _head, P.Dim);
            yy += UIKit.LineH(_head) + 4f * k;
            if (ev.type == EventType.Repaint)
            {
                // The account's dot: pulsing while busy, solid otherwise.
                float dot = 9f * k;
                float a = 0.55f + 0.45f * Mathf.Cos(Time.unscaledTime * 2.6f);
                Color oldc = GUI.color;
                GUI.color = new Color(edge.r, edge.g, edge.b, Busy ? a : 1f);
                GUI.DrawTexture(new Rect(x, yy + UIKit.LineH(_main) / 2f - dot / 2f, dot, dot), UIKit.Disc(edge, edge, 0.01f));
                GUI.color = oldc;
            }
            Tx(new Rect(x + 16f * k, yy, w - 16f * k, UIKit.LineH(_main)), _line, _main,
                _signedIn ? P.Teal : P.Gold);
            yy += UIKit.LineH(_main) + 4f * k;
            // Wraps at w, the same width as Height's pw, so the cached note height is reused.
            float noteH = NoteH(w);
            Tx(new Rect(x, yy, w, noteH), _note, _small, P.Dim);
            yy += noteH + 10f * k;
            if (_signedIn)
            {
                float bh = Mathf.Max(40f * k, UIKit.LineH(UIKit.Btn) + 14f * k);
                float bw = Mathf.Min(w, 260f * k);
                bool was = GUI.enabled;
                // GUI.enabled is restored afterwards so that later controls are not left disabled.
                GUI.enabled = was && !Busy;
                if (UIKit.FitButton(new Rect(x, yy, bw, bh),
                    _out ? "SIGNING OUT ..." : "PLAY OFFLINE", UIKit.Btn)) GoOffline(afterOffline);
                GUI.enabled = was;
            }
            else
            {
                AuthSheet.DrawInline(new Rect(x, yy, w, AuthSheet.InlineHeight(w)),
                    HomeApp.Enabled);
            }
        }

        public static async void GoOffline(Action after)
        {
            // A second call while the sign-out is under way does nothing.
            if (_out) return;
            // The saved choice flips first: from here the player is a guest.
            PlayerPrefs.SetString("auth_choice", "guest");
            PlayerPrefs.Save();
            if (Nexus.SignedIn)
            {
                _out = true;
                _readAt = -10f; // the strip re-reads the moment Busy clears
                Snd.Play("click", 1f, 0f);
                HomeActivity.Doing("SIGNING OUT - YOUR BUDDIES' LIVES GO UP FIRST ...");
                try { await Nexus.SignOut(); }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[HOME] sign out: " + e.GetType().Name); }
                finally { _out = false; _readAt = -10f; HomeActivity.Doing(""); }
                UnityEngine.Debug.Log("[HOME] PLAY OFFLINE: signed out -- the home vale opens its OFFLINE archive");
            }
            // Runs even when no account was signed in, and after a failed sign-out too.
            after?.Invoke();
        }
    }
}
