using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Buddies.Cards;
using Buddies.Data;
using Buddies.Net;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Shell
{
    /// <summary>
    /// The returning player's welcome, drawn on the boot splash: the buddy they
    /// favoured or last watched, where it is now, and a round still where the
    /// photo is. Read-only -- nothing here changes a row.
    /// </summary>
    public sealed class BootWelcome
    {
        public string Name;
        public string Line;
        public Texture2D Face;
        private string _initial = "";
        private float _styled = -1f;
        private int _styledV = -1;
        public const float HDp = 60f;

        // The greeting and the texts of the line under the name.
        public const string GREET = "WELCOME BACK";
        public const string IN_VALE = "In your vale when you left.";
        public const string ON_CARD = "Safe on its card in your archive.";
        public const string AT_HOME = "Safe at your home vale.";
        public const string HOME_VALE = "Living in your home vale.";
        GUIStyle _greet, _name, _line, _initialS;

        public static BootWelcome Make()
        {
            // The boot-screen welcome switch: off, the splash shows no welcome.
            if (!UiLayout.KB(UiSchema.BootWelcomeOn)) return null;
            // The home vale's computer has its own welcome.
            if (HomeApp.Enabled) return MakeHome();
            ArchiveStore store = null;
            try
            {
                // Nobody has signed in or chosen to play as a guest yet: no welcome.
                if (!AuthSheet.Chosen && !Nexus.SignedIn) return null;
                // Practice has no welcome.
                if (ArchiveSlot.IsPractice) return null;
                // Only the slot chosen here is opened and named in the log; the store is disposed
                // in finally even on an early return.
                string slot = ArchiveSlot.Active;
                store = new ArchiveStore(Application.persistentDataPath, slot);
                var all = store.All();
                if (all.Count == 0) return null;
                string last = BuddyFocus.LastWatched(slot);
                // Falls back to the saved pref's last space-separated word: "x y abc" gives "abc".
                // A value with no space, a leading space or a trailing space leaves last null.
                if (last == null) // first boot on this build: last period's slot row
                {
                    string period = store.Pref("vale_watched", "") ?? "";
                    int sp = period.LastIndexOf(' ');
                    if (sp > 0 && sp < period.Length - 1) last = period.Substring(sp + 1);
                }
                EntityRow fav = null;
                foreach (var r in all)
                    if (r.Id == last) { fav = r; break; }
                EntityRow pick = null;
                DecorRow pickDecor = null;
                var decors = store.Decors();
                // The last-watched buddy's own favourite wins; otherwise the most
                // recently added favourite whose buddy is in the archive.
                foreach (var dr in decors)
                {
                    if (!dr.Fav) continue;
                    EntityRow seed = null;
                    foreach (var r in all)
                        if (r.Id == dr.Seed) { seed = r; break; }
                    if (seed == null) continue;
                    // Breaking here makes the last-watched buddy's favourite beat any newer one,
                    // whatever order the decor rows come in.
                    if (seed == fav) { pick = seed; pickDecor = dr; break; } // the last watched buddy's own favourite
                    // A strict greater-than keeps the earlier row on an AddedAt tie.
                    if (pick == null || seed.AddedAt > pick.AddedAt) { pick = seed; pickDecor = dr; }
                }
                if (pick == null) pick = fav; // no favourite: the last watched buddy
                if (pick == null) return null; // untouched slot, nobody of it watched yet
                // A pick reached without a favourite still looks up its first decor row, so a
                // nickname can still be shown.
                if (pickDecor == null)
                {
                    foreach (var dr in decors)
                        if (dr.Seed == pick.Id) { pickDecor = dr; break; }
                }
                // Whether the pick lives in a vale, and whether it is held at home.
                bool inVale = pick.Status == "resident";
                bool homeKept = false;
                // A failing home list only loses the "at home" line; it does not cancel the
                // welcome.
                try
                {
                    foreach (var r in store.HomeHeld())
                        if (r.Id == pick.Id) { homeKept = true; break; }
                }
                catch (Exception) { homeKept = false; }
                // A resident whose vault key matches no head keeps its welcome; only a head found
                // dead stops it.
                if (inVale)
                {
                    // A resident whose vault head has died gets no welcome.
                    foreach (var hd in store.VaultHeads())
                        if (hd.Key == pick.VaultKey)
                        {
                            if (!hd.Alive) return null;
                            break;
                        }
                }

                var w = new BootWelcome();
                // The nickname from its decor row, else the buddy's shown name.
                string label = pickDecor != null ? CardLooks.Ascii(pickDecor.Nick) : "";
                w.Name = !string.IsNullOrEmpty(label) ? label : BuddyName.Shown(pick);
                // A name that is still empty would make the Substring below throw, so there is no
                // welcome.
                if (string.IsNullOrEmpty(w.Name)) return null;
                w._initial = w.Name.Substring(0, 1).ToUpperInvariant();
                // Held at home, on its card, or in the vale -- there with the
                // player's own words about leaving, when there are any.
                w.Line = homeKept ? AT_HOME : !inVale ? ON_CARD
                    : (BuddyFocus.LeftWords(slot, pick.Id) ?? IN_VALE);
                w.Face = RoundFace(pick.Id); // null if there is no still yet
                // Only the first 12 characters of the id are logged; an id shorter than that
                // throws here and lands in the catch, so there is no welcome.
                UnityEngine.Debug.Log("[BOOT] welcome back: " + pick.Id.Substring(0, 12)
                    + " (" + (pickDecor != null && pickDecor.Fav ? "favourite" : "last watched")
                    + ", " + (homeKept ? "home" : inVale ? "vale" : "card")
                    + (w.Face != null ? ", face" : ", no still yet") + ")");
                return w;
            }
            catch (Exception e)
            {
                // Any failure while building the welcome only skips it; boot continues with no
                // welcome.
                UnityEngine.Debug.Log("[BOOT] welcome back skipped: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
            finally { try { store?.Dispose(); } catch (Exception) { } }
        }

        /// <summary>
        /// The home vale's welcome: among the home-held buddies whose vault head
        /// is not dead, the last watched buddy's favourite, else the newest
        /// favourite, else the last watched, else the first. No welcome while the
        /// pick has no still.
        /// </summary>
        static BootWelcome MakeHome()
        {
            ArchiveStore store = null;
            try
            {
                if (ArchiveSlot.IsPractice) return null;
                string slot = ArchiveSlot.Active;
                store = new ArchiveStore(Application.persistentDataPath, slot);
                var cand = new List<EntityRow>();
                foreach (var r in store.HomeHeld())
                {
                    var hd = store.VaultHead(r);
                    // A buddy with no vault head still counts as a candidate.
                    if (hd == null || hd.Alive) cand.Add(r); // a grave leaves the vale: no welcome
                }
                if (cand.Count == 0) return null;
                string last = BuddyFocus.LastWatched(slot);
                if (last == null) // first boot on this build: last period's slot row
                {
                    string period = store.Pref("vale_watched", "") ?? "";
                    int sp = period.LastIndexOf(' ');
                    if (sp > 0 && sp < period.Length - 1) last = period.Substring(sp + 1);
                }
                EntityRow fav = null;
                foreach (var r in cand)
                    if (r.Id == last) { fav = r; break; }
                EntityRow pick = null;
                DecorRow pickDecor = null;
                var decors = store.Decors();
                foreach (var dr in decors) // the last added favourite among the home's guests
                {
                    if (!dr.Fav) continue;
                    EntityRow seed = null;
                    foreach (var r in cand)
                        if (r.Id == dr.Seed) { seed = r; break; }
                    if (seed == null) continue;
                    if (seed == fav) { pick = seed; pickDecor = dr; break; } // the last watched buddy's own favourite
                    if (pick == null || seed.AddedAt > pick.AddedAt) { pick = seed; pickDecor = dr; }
                }
                // Unlike Make, there is always a pick here: with no favourite and no last watched,
                // the first home-held buddy is used.
                if (pick == null) pick = fav ?? cand[0];
                if (pickDecor == null)
                {
                    foreach (var dr in decors)
                        if (dr.Seed == pick.Id) { pickDecor = dr; break; }
                }
                // The still is loaded before the name check, so every return after this point must
                // destroy it or hand it over.
                var face = RoundFace(pick.Id);
                // No still yet: no welcome.
                if (face == null)
                {
                    UnityEngine.Debug.Log("[BOOT] welcome back (home): " + pick.Id.Substring(0, 12) + " has no still yet -- no row");
                    return null;
                }
                bool inVale = pick.Status == "resident";
                var w = new BootWelcome();
                string label = pickDecor != null ? CardLooks.Ascii(pickDecor.Nick) : "";
                w.Name = !string.IsNullOrEmpty(label) ? label : BuddyName.Shown(pick);
                // The still was made for this welcome; it is destroyed so the texture does not
                // leak.
                if (string.IsNullOrEmpty(w.Name)) { UnityEngine.Object.Destroy(face); return null; }
                w._initial = w.Name.Substring(0, 1).ToUpperInvariant();
                w.Line = inVale ? (BuddyFocus.LeftWords(slot, pick.Id) ?? HOME_VALE) : AT_HOME;
                w.Face = face;
                UnityEngine.Debug.Log("[BOOT] welcome back (home): " + pick.Id.Substring(0, 12)
                    + " (" + (pickDecor != null && pickDecor.Fav ? "favourite" : pick == fav ? "last watched" : "first")
                    + ", " + (inVale ? "vale" : "waiting") + ")");
                return w;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[BOOT] welcome back (home) skipped: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
            finally { try { store?.Dispose(); } catch (Exception) { } }
        }

        // A 128px round still off the newest saved render of this buddy: a tall
        // render keeps its top square, and the square is masked to a circle.
        // Null when there is no render -- the screen draws the initial instead.
        static Texture2D RoundFace(string seed)
        {
            string dir = Path.Combine(Application.persistentDataPath, "stills");
            if (!Directory.Exists(dir)) return null;
            string photo = null; DateTime photoT = DateTime.MinValue;
            // The pattern is the id plus any suffix, so an id that starts another id also picks up
            // that buddy's renders. The newest write time wins.
            foreach (var f in Directory.GetFiles(dir, seed + "*.png"))
            {
                var t = File.GetLastWriteTimeUtc(f);
                if (photo == null || t > photoT) { photo = f; photoT = t; }
            }
            if (photo == null) return null;
            // The 2x2 size is only a placeholder; LoadImage resizes the texture. The source is
            // destroyed in finally on every path.
            var src = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            try
            {
                if (!src.LoadImage(File.ReadAllBytes(photo))) return null;
                const int S = 128;
                var px = new Color32[S * S];
                // The part of a tall render skipped from the bottom in UV, which leaves the top
                // square. For 100x200, crop = 0.5 and v runs over 0.5..1. A wide or square render
                // gives 0 and is squashed rather than cropped.
                float crop = 1f - Mathf.Clamp01((float)src.width / Mathf.Max(1, src.height));
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float u = (x + 0.5f) / S, v = crop + (y + 0.5f) / S * (1f - crop);
                        var c = src.GetPixelBilinear(u, v);
                        float cx = (x + 0.5f) / S * 2f - 1f, cy = (y + 0.5f) / S * 2f - 1f;
                        // The alpha falls from 1 to 0 over about one pixel at the circle's edge,
                        // so the round edge is anti-aliased: a radius of 1 maps to S/2 pixels.
                        float a = Mathf.Clamp01((1f - Mathf.Sqrt(cx * cx + cy * cy)) * S * 0.5f);
                        px[y * S + x] = new Color(c.r, c.g, c.b, a);
                    }
                var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "boot-welcome" };
                tex.SetPixels32(px);
                // makeNoLongerReadable frees the CPU copy; the pixels cannot be read back after
                // this.
                tex.Apply(false, true);
                return tex;
            }
            finally { UnityEngine.Object.Destroy(src); }
        }

        // The styles are rebuilt only when the scale or the layout version changes.
        void Styles()
        {
            float k = UIKit.Scale * UIKit.TextScale;
            // The cache key also holds UiLayout.Version, so a layout change restyles even when the
            // scale does not.
            if (_greet != null && Mathf.Abs(_styled - k) < 0.001f && _styledV == UiLayout.Version) return;
            _styled = k; _styledV = UiLayout.Version;
            _greet = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(10f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false };
            _greet.normal.textColor = new Color(0.47f, 0.58f, 0.77f, 1f);
            _name = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(15f), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false };
            _name.normal.textColor = new Color(0.93f, 0.97f, 1f, 1f);
            _initialS = new GUIStyle(_name) { alignment = TextAnchor.MiddleCenter };
            _line = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(11.5f), fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false };
            _line.normal.textColor = new Color(0.62f, 0.86f, 0.98f, 1f);
        }

        public void Draw(Rect r, Palette P)
        {
            // This only paints, so it runs on Repaint alone; other IMGUI events go by untouched.
            if (Event.current.type != EventType.Repaint) return;
            Styles();
            float k = UIKit.Scale;
            // The face keeps 3 scaled pixels of margin top and bottom, and never grows past 52
            // scaled pixels.
            float face = Mathf.Min(r.height - 6f * k, 52f * k);
            UIKit.DrawPanel(r,
                new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.55f),
                new Color(P.Border.r, P.Border.g, P.Border.b, 0.7f), UiSchema.BootWelcome, 14f, 1.5f);
            var fr = new Rect(r.x + 8f * k, r.y + (r.height - face) / 2f, face, face);
            // The ring is 2 scaled pixels larger on every side, drawn behind the face.
            GUI.DrawTexture(new Rect(fr.x - 2f * k, fr.y - 2f * k, face + 4f * k, face + 4f * k),
                UIKit.Disc(Color.Lerp(P.Deep, P.Surface, .5f), P.Green, 1f / 14f));
            if (Face != null) GUI.DrawTexture(fr, Face);
            else UIKit.LabelRaw(fr, _initial, _initialS);
            float x0 = fr.xMax + 12f * k, w = r.xMax - 10f * k - x0;
            // Greeting, name and line in three rows across the band's height.
            float row = r.height / 3f;
            UIKit.Fit(new Rect(x0, r.y + 3f * k, w, row), GREET, _greet, 0.62f);
            UIKit.FitRaw(new Rect(x0, r.y + row, w, row), Name, _name, 0.62f);
            UIKit.Fit(new Rect(x0, r.y + 2f * row - 3f * k, w, row), Line, _line, Mathf.Min(1f, 0.8695652f));
        }
        /// <summary>
        /// The owner must call this; the round still is a runtime texture that is not collected on
        /// its own.
        /// </summary>
        public void Release()
        {
            if (Face != null) { UnityEngine.Object.Destroy(Face); Face = null; }
        }
    }

    /// <summary>
    /// The build's identity and the version CODE a buddy.json was stamped with.
    /// The LABEL (vMAJOR.MINOR) is what a player reads.
    /// </summary>
    public static class BuildTag
    {
        /// <summary>The named milestone of this build.</summary>
        public const string Milestone = "buddies-b22";

        /// <summary>
        /// The label shown in the boot-screen identity block and About.
        /// </summary>
        public const string Label = "v50.12";
        /// <summary>
        /// The major of Label. VersionCode also takes in the minor.
        /// </summary>
        public const int Version = 50;
        /// <summary>Stamped when this build's line shipped -- NOT a build-time clock: the same source yields the same tag, always.</summary>
        public const string Date = "2026-11-11";
        /// <summary>
        /// The human-readable line: milestone + label + date.
        /// </summary>
        public const string Tag = Milestone + " · " + Label + " · " + Date;
        /// <summary>
        /// The flavour compiled into this build.
        /// </summary>
        public const string Flavour = "BUDDIES-FLAVOUR-PLAYER";

        // Version as a comparable CODE: v49.7 -> 4907 (a two-digit MINOR).
        public static readonly int VersionCode = CodeOf(Label);

        /// <summary>
        /// The code of a label -- v49.7 -> 4907 -- returning 0 for anything
        /// that is not a well-formed label.
        /// </summary>
        public static int CodeOf(string label)
        {
            // Longer than 9 characters or no leading v/V gives 0. Nine fits "v" plus a 4-digit
            // major, a dot and a 2-digit minor.
            if (string.IsNullOrEmpty(label) || label.Length > 9
                || (label[0] != 'v' && label[0] != 'V')) return 0;
            int i = 1, major = 0, minor = 0, n = 0;
            while (i < label.Length && label[i] >= '0' && label[i] <= '9')
            { major = major * 10 + (label[i] - '0'); i++; n++; }
            // The major takes one to four digits.
            if (n == 0 || n > 4 || major < 1) return 0;
            // A label with no dot is valid with minor 0: "v50" gives 5000.
            if (i < label.Length)
            {
                if (label[i] != '.') return 0;
                i++;
                n = 0;
                while (i < label.Length && label[i] >= '0' && label[i] <= '9')
                { minor = minor * 10 + (label[i] - '0'); i++; n++; }
                // Trailing text after the minor, or a minor of three or more digits, gives 0;
                // "v50.12" gives 5012.
                if (n == 0 || n > 2 || i != label.Length) return 0;
            }
            return major * 100 + minor;
        }
    }
}
