/*
 * Shows a full-screen card when the local archive fails to open. The operator can retry, or set
 * the file aside and open a fresh archive. Fault records the folder, slot and error and puts the
 * card in its fault state. Draw, called each frame, lays out and paints the card, handles the
 * buttons and moves between the fault state, the aside state and closed. All state is static, so
 * one card serves the whole app. Measure caches the text styles and heights that Draw uses to size
 * the card.
 */
using System;
using UnityEngine;
using Buddies.UI;

namespace Buddies.Shell
{
    // Shown when the boot could not open the archive. The operator may TRY AGAIN, or SET IT ASIDE AND
    // START FRESH: the damaged file is renamed and kept beside a new, empty archive. Nothing is deleted.
    // Setting it aside takes two taps: the first arms it and says so, the second performs it.
    public static class ArchiveRescue
    {
        const string H_FAULT = "YOUR ARCHIVE COULD NOT BE OPENED";

        const string B_FAULT =
            "The file that keeps your buddies on this device could not be read. It may be damaged. Nothing has been changed or deleted.\n\n" +
            "TRY AGAIN reads it once more.\n\n" +
            "SET IT ASIDE AND START FRESH keeps the damaged file next to a new, empty archive - it is never deleted. Your online archive, or a backup, can bring your buddies back.";

        const string H_ASIDE = "A FRESH ARCHIVE IS OPEN";
        const string B_ASIDE = "Your old archive file is kept, untouched, here:";
        const string F_ASIDE = "Sign in to bring back the buddies saved in your online archive. Need help? support@studio.example";

        /// <summary>
        /// None means no card is shown; Fault offers the two choices; Aside reports where the old
        /// file was kept.
        /// </summary>
        enum St { None, Fault, Aside }

        static St _st = St.None;
        /// <summary>
        /// _note is an extra line shown under the body after a failed action, and is cleared
        /// whenever the state changes; _aside holds the kept file's path, or empty.
        /// </summary>
        static string _folder, _slot, _err, _aside = "", _note = "";
        static GUIStyle _h, _b, _p;
        static float _hH, _bH, _pH, _nH;
        static St _mSt;
        static string _mNote;
        /// <summary>
        /// At -9 the button is disarmed: unscaledTime is never negative, so the elapsed value is at
        /// least 9, which is past the 4-second window.
        /// </summary>
        static float _armT = -9f;

        public static bool Open { get { return _st != St.None; } }

        // The boot calls this when the opener had to step back. The reason is logged here; nothing
        // is written to the device.
        public static void Fault(string folder, string slot, Exception ex)
        {
            _folder = folder; _slot = slot;
            // Keeps only the exception type and message, for example "IOException: ...", for the
            // log and later retries.
            _err = ex.GetType().Name + ": " + ex.Message;
            // Re-entering the fault state clears any old note and disarms the set-aside button.
            _st = St.Fault; _note = ""; _armT = -9f;
            UnityEngine.Debug.LogError("[ARCHIVE] the archive '" + slot + "' could not be opened (" + _err +
                                       ") -- nothing was changed; the boot asks the operator: " +
                                       "TRY AGAIN or SET IT ASIDE AND START FRESH");
        }

        static void TryAgain()
        {
            try
            {
                // Opening and disposing a store only tests that the archive can be opened; on
                // success Draw returns early from then on.
                new Data.ArchiveStore(_folder, _slot).Dispose();
                UnityEngine.Debug.Log("[ARCHIVE] TRY AGAIN: the archive '" + _slot + "' opened");
                _st = St.None;
            }
            catch (Exception ex)
            {
                _err = ex.GetType().Name + ": " + ex.Message;
                UnityEngine.Debug.LogError("[ARCHIVE] TRY AGAIN: still could not open '" + _slot + "' (" + _err + ")");
                // The card stays in the fault state, so the operator can try again or set the file
                // aside.
                _note = "IT STILL WOULD NOT OPEN.";
            }
        }

        static void SetAsideFresh()
        {
            string ark = null;
            try
            {
                // A null result means there was no file to move; the logs and _aside treat it that
                // way.
                ark = Data.ArchiveStore.SetAside(_folder, _slot, DateTime.UtcNow);
                UnityEngine.Debug.Log("[ARCHIVE] SET ASIDE (the operator's choice): '" + _slot + "' -> " +
                                      (ark ?? "(there was no file)") + " -- renamed, never deleted");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[ARCHIVE] SET ASIDE FAILED (" + ex.GetType().Name + ": " + ex.Message +
                                           ") -- nothing was moved or deleted");
                _note = "THE FILE COULD NOT BE MOVED - NOTHING WAS CHANGED.";
                // A fresh archive is not attempted unless the old file was moved first.
                return;
            }
            try
            {
                new Data.ArchiveStore(_folder, _slot).Dispose();
                UnityEngine.Debug.Log("[ARCHIVE] a fresh archive '" + _slot + "' is open (the old one kept at " + (ark ?? "-") + ")");
                // The card switches to Aside only once the new archive has opened; a null path
                // shows as an empty line.
                _aside = ark ?? ""; _st = St.Aside; _note = "";
            }
            catch (Exception ex)
            {
                _err = ex.GetType().Name + ": " + ex.Message;
                UnityEngine.Debug.LogError("[ARCHIVE] the fresh archive '" + _slot + "' did not open either (" + _err + ") -- the old one is kept at " + (ark ?? "-"));
                _note = "A NEW ARCHIVE COULD NOT BE MADE EITHER. THE OLD FILE IS KEPT.";
            }
        }

        // A FULL-SCREEN CARD. Called once per frame.
        public static void Draw()
        {
            if (_st == St.None) return;
            Palette P = ArchiveTheme.P; float S = UIKit.Scale;
            Event ev = Event.current; Rect safe = Screen.safeArea;
            // Card width is the safe width less a 16-unit margin on each side, capped at 560
            // units; for example, at scale 1 with a 400-wide safe area it is 368, leaving 332 for
            // text.
            float Lo = Mathf.Min(safe.width - 32 * S, 560 * S), Cp = 18 * S;
            float Cw = Lo - 2 * Cp;
            float Bh = Mathf.Max (48 * S, UIKit.LineH (UIKit.Btn) + 18 * S);

            Measure(S, Cw);
            bool Fl = _st == St.Fault;
            float Nx = _note.Length > 0 ? _nH + 8 * S : 0;
            // Card height adds the padding, title, body, the path and footer in the aside state,
            // the note if any, and one button (two in the fault state).
            float Ib = Cp + _hH + 10 * S + _bH
                     + ( Fl ? 0 : 6*S + _pH + 10*S + _nH )
                     + Nx + 16 * S + ( Fl ? 2 * Bh + 10 * S : Bh ) + Cp;
            float Cb = safe.height - 24 * S;
            // On short screens the card is clipped to the safe height less 24 units, and its
            // content may run past the bottom.
            if (Ib > Cb)
            {
                Ib = Cb;
            }

            // Screen.safeArea measures from the bottom while GUI measures from the top, so the
            // card's top is Screen.height minus safe.yMax, plus half the spare height to centre
            // it.
            Rect Cr = new Rect(safe.x + (safe.width - Lo) * 0.5f,
                               Screen.height - safe.yMax + (safe.height - Ib) * 0.5f, Lo, Ib);
            // The dimmed backdrop and the panel are drawn only on Repaint, while labels and
            // buttons run on every event so clicks register.
            if (ev.type == EventType.Repaint)
            {
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), UIKit.Solid(new Color(0f, 0f, 0f, 0.74f)));
                UIKit.DrawPanel(Cr, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Gold, 14f, 2.5f, 8f, 3f);
            }

            // THE CONTENT IS INSET; THE BUTTONS GO AT THE CARD'S FOOT.
            float y = Cr.y + Cp; float x = Cr.x + Cp;
            UIKit.Label(new Rect(x, y, Cw, _hH), Fl ? H_FAULT : H_ASIDE, _h);
            y += _hH + 10 * S;
            UIKit.Label(new Rect(x, y, Cw, _bH), Fl ? B_FAULT : B_ASIDE, _b);
            y += _bH;
            if (!Fl)
            {
                y += 6 * S;
                UIKit.LabelRaw(new Rect(x, y, Cw, _pH), _aside, _p);
                y += _pH + 10 * S;
                UIKit.Label(new Rect(x, y, Cw, _nH), F_ASIDE, _b);
                y += _nH;
            }
            // The note is tinted gold, and the previous content colour is restored so later GUI is
            // unaffected.
            if (_note.Length > 0) { y += 8 * S; Color oldColor = GUI.contentColor; GUI.contentColor = P.Gold; UIKit.Label(new Rect(x, y, Cw, _nH), _note, _b); GUI.contentColor = oldColor; y += _nH; }

            // The buttons are placed from the card's bottom edge, independent of where the text
            // ended.
            y = Cr.yMax - Cp - ( Fl ? 2 * Bh + 10 * S : Bh );
            if (Fl)
            {
                // Retrying also disarms a pending set-aside, so a later tap must arm it again.
                if (UIKit.FitButton(new Rect(x, y, Cw, Bh), "TRY AGAIN", UIKit.BtnPri)) { _armT = -9f; TryAgain(); }
                y += Bh + 10 * S;
                // One tap arms it for four seconds and says so; only a second tap sets the archive aside.
                bool armed = Time.unscaledTime - _armT < 4f;
                if (UIKit.FitButton(new Rect(x, y, Cw, Bh),
                        armed ? "TAP AGAIN TO SET IT ASIDE"
                              :"SET IT ASIDE AND START FRESH",
                        UIKit.Btn))
                {
                    // The first tap only records the time; within four seconds the label changes
                    // and the next tap performs the set-aside.
                    if (!armed) { _armT = Time.unscaledTime;
                        UnityEngine.Debug.Log("[ARCHIVE] SET IT ASIDE armed (a second tap confirms)"); }
                    else { _armT = -9f; SetAsideFresh (); }
                }
            }
            else if (UIKit.FitButton(new Rect(x, y, Cw, Bh), "OK", UIKit.BtnPri))
            { UnityEngine.Debug.Log("[ARCHIVE] the operator read where the old archive is kept"); _st = St.None; }

            // Mouse and scroll events are consumed so nothing underneath the card reacts to them.
            if (ev.type != EventType.Repaint && ev.type != EventType.Layout)
            {
                // Skips events that are already used, so each one is consumed only once.
                if (ev.isMouse || ev.type == EventType.ScrollWheel) { if (ev.type != EventType.Used) ev.Use(); }
            }
        }

        /// <summary>
        /// Cache keys for Measure: the font scale for the styles, the content width for the
        /// heights, and the layout version; the start values force a first build.
        /// </summary>
        static float _k = -1, _w = -1;
        static int _v = int.MinValue;

        static void Measure(float s, float iw)
        {
            float fs = s * UIKit.TextScale;
            // Styles are rebuilt when they have never been built, when the text scale changes by
            // more than 0.001, or when the layout version changes.
            if (_h == null || Mathf.Abs(_k - fs) > 0.001f || _v != UiLayout.Version)
            {
                Palette P = ArchiveTheme.P;
                _h = new GUIStyle(UIKit.H2) { fontSize = UIKit.Fs(18f), wordWrap = true,
                    alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold };
                _h.normal.textColor = P.Gold;
                _b = new GUIStyle(UIKit.Body) { fontSize = UIKit.Fs(14f), wordWrap = true, alignment = TextAnchor.UpperLeft };
                _b.normal.textColor = P.Ink;
                _p = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(12f), wordWrap = true, alignment = TextAnchor.UpperLeft };
                _p.normal.textColor = Color.white;
                // Resetting _w makes the height pass below run after any style rebuild.
                _k = fs; _v = UiLayout.Version; _w = -1;
            }
            // Heights are recomputed when the width moves by more than half a unit, or when the
            // state or note text changes.
            if (Mathf.Abs(_w - iw) > 0.5f || _mSt != _st || _mNote != _note)
            {
                _w = iw; _mSt = _st; _mNote = _note;
                bool Fl = _st == St.Fault;
                _hH = UIKit.TextH(_h, Fl ? H_FAULT : H_ASIDE, iw);
                _bH = UIKit.TextH(_b, Fl ? B_FAULT : B_ASIDE, iw);
                // The path the OS handed us can be long, so it is measured as text rather than hoped short.
                _pH = Fl ? 0 : Mathf.Max(UIKit.LineH(_p), _p.CalcHeight(new GUIContent(_aside), iw));
                // _nH serves both rows: in the fault state it is the note's height, and in the
                // aside state the footer's.
                _nH = UIKit.TextH(_b, Fl ? _note : F_ASIDE, iw);
                // In the aside state a note uses the same height, so _nH is raised to fit
                // whichever of the two is taller.
                if (!Fl && _note.Length > 0) _nH = Mathf.Max(_nH, UIKit.TextH(_b, _note, iw));
            }
        }
    }
}
