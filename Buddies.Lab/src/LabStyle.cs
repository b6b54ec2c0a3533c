/*
 * Builds the window's shared colours, 1x1 and boxed textures and GUIStyles, using ArchiveTheme for
 * the colours and UIKit for the pixel font. Init reads GUI.skin, which Unity allows only inside
 * OnGUI, so it must run from there; until it does, every style field is null. Button gives each
 * button style matching normal, hover, active and focused looks built from one fill and one border
 * colour. The textures come from Solid, Boxed and Track, and are hidden and never saved with the
 * scene. Fill draws a texture only during the repaint pass.
 */
using UnityEngine;
using Buddies.UI;

namespace Buddies.Lab {
    /// One palette for the whole window, taken from ArchiveTheme's hex colours
    /// rather than restated.
    internal static class LabStyle {
        /// <summary>
        /// These colours are resolved once, when the class is first touched, and are not tied to
        /// OnGUI the way the styles are.
        /// </summary>
        static Color Hex(string h) => ArchiveTheme.C(h);

        public static readonly Color Page = Hex("#0a2442");
        public static readonly Color Surface = Hex("#16314f");
        public static readonly Color Deep = Hex("#102a46");
        public static readonly Color Border = Hex("#2f6aa8");
        public static readonly Color Line = Hex("#2b5a92");
        public static readonly Color Ink = Hex("#e4eefc");
        public static readonly Color Dim = Hex("#9fbbe6");
        public static readonly Color Dim2 = Hex("#6c8fc4");
        public static readonly Color Blue = Hex("#2fa0f2");
        public static readonly Color Teal = Hex("#39d8e0");
        public static readonly Color Gold = Hex("#ffc23f");
        public static readonly Color Red = Hex("#ff5d6c");
        public static readonly Color Green = Hex("#46e08a");
        public static readonly Color Amber = Hex("#ffb454");
        public static readonly Color Outline = Hex("#11161f");
        public static readonly Color Night = Hex("#071426");

        /// <summary>
        /// All of these stay null until Init has run.
        /// </summary>
        public static GUIStyle Title, Station, StationOn, Tab, TabOn, Group;
        public static GUIStyle Label, LabelOn, LabelDim, Small, Help, Value, Field;
        public static GUIStyle Btn, BtnOn, BtnPri, BtnWarn, BtnTiny, BtnTinyOff;
        public static GUIStyle Slider, Thumb;
        public static GUIStyle Status, StatusWarn, Mono;
        public static GUIStyle Banner, BannerWarn;
        public static GUIStyle Row, RowOn, Head;
        public static Texture2D TexPage, TexPanel, TexBar, TexDeep, TexLine, TexShade, TexWarn, TexOk;

        /// the pixel font UIKit already builds, taken straight from it rather than rebuilt.
        public static Font Pix;

        /// <summary>
        /// t = 0 gives a and t = 1 gives b; Color.Lerp clamps t into that range.
        /// </summary>
        public static Color Mix(Color a, Color b, float t) => Color.Lerp(a, b, t);

        public static void Init() {
            // Every style is assigned in the same call, so a non-null Title means Init has already
            // run; later calls return at once and build no new textures.
            if (Title != null) return;
            // Styles built with a null font fall back to the skin's own font rather than this one.
            Pix = UIKit.Font;

            TexPage = Solid(Page);
            // Mix(Surface, Page, 0.35f) is a blend that is 65% Surface and 35% Page.
            TexPanel = Solid(Mix(Surface, Page, 0.35f));
            TexBar = Solid(Mix(Deep, Outline, 0.35f));
            TexDeep = Solid(Deep);
            TexLine = Solid(Line);
            TexShade = Solid(new Color(0.02f, 0.05f, 0.10f, 0.78f));
            TexWarn = Solid(new Color(0.35f, 0.20f, 0.02f, 0.92f));
            TexOk = Solid(new Color(0.05f, 0.25f, 0.18f, 0.92f));

            Title = Text(Pix, 20, Teal, TextAnchor.MiddleLeft);
            Head = Text(Pix, 15, Teal, TextAnchor.MiddleLeft);
            Label = Text(null, 13, Ink, TextAnchor.MiddleLeft);
            // Clipping cuts a long label off at the width its row gives it, so it cannot push the
            // slider or the buttons over.
            Label.clipping = TextClipping.Clip;
            LabelOn = new GUIStyle(Label); LabelOn.normal.textColor = Amber;
            LabelDim = new GUIStyle(Label); LabelDim.normal.textColor = Dim2;
            Small = Text(null, 11, Dim2, TextAnchor.MiddleLeft); Small.wordWrap = true;
            Help = Text(null, 12, Dim, TextAnchor.UpperLeft); Help.wordWrap = true;
            Value = Text(null, 12, Teal, TextAnchor.MiddleLeft);
            Mono = Text(null, 12, Ink, TextAnchor.UpperLeft); Mono.wordWrap = true;
            Status = Text(null, 12, Dim, TextAnchor.MiddleLeft); Status.clipping = TextClipping.Clip;
            StatusWarn = new GUIStyle(Status); StatusWarn.normal.textColor = Amber;

            Banner = Text(Pix, 14, Ink, TextAnchor.MiddleCenter);
            Banner.normal.background = TexOk;
            Banner.padding = new RectOffset(10, 10, 4, 4); Banner.wordWrap = true;
            BannerWarn = new GUIStyle(Banner); BannerWarn.normal.background = TexWarn;
            BannerWarn.normal.textColor = Gold;

            // The border of 2 below holds the outer pixels of the 8x8 Boxed texture unstretched,
            // so the one-pixel edge stays crisp while the middle stretches to fit the field.
            Field = new GUIStyle(GUI.skin.textField) {
                fontSize = 12, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(5, 5, 3, 3), margin = new RectOffset(2, 2, 3, 3)
            };
            Field.normal.background = Boxed(Deep, Line);
            Field.hover.background = Boxed(Deep, Border);
            Field.focused.background = Boxed(Mix(Deep, Outline, 0.4f), Teal);
            Field.normal.textColor = Field.hover.textColor = Teal;
            Field.focused.textColor = Ink;
            Field.border = new RectOffset(2, 2, 2, 2);

            Btn = Button(Pix, 13, Surface, Border, Ink);
            BtnOn = Button(Pix, 13, Mix(Teal, Deep, 0.25f), Teal, Outline);
            BtnPri = Button(Pix, 13, Mix(Blue, Deep, 0.35f), Blue, Ink);
            BtnWarn = Button(Pix, 13, Mix(Red, Deep, 0.45f), Red, Ink);
            BtnTiny = Button(null, 11, Surface, Border, Amber);
            // The small padding lets the "d" reset label fit inside the 20x18 buttons that LabGui
            // draws.
            BtnTiny.padding = new RectOffset(2, 2, 1, 1); BtnTiny.margin = new RectOffset(2, 2, 4, 4);
            // This is the same button washed toward Page, drawn when a value already sits at its
            // default.
            BtnTinyOff = Button(null, 11, Mix(Surface, Page, 0.6f), Mix(Line, Page, 0.4f),
                Mix(Dim2, Page, 0.4f));
            // RectOffset is a class, so both styles now share the same padding and margin objects,
            // and changing one changes the other.
            BtnTinyOff.padding = BtnTiny.padding; BtnTinyOff.margin = BtnTiny.margin;

            Station = Button(Pix, 16, Mix(Surface, Page, 0.4f), Line, Dim);
            Station.padding = new RectOffset(16, 16, 5, 5);
            StationOn = Button(Pix, 16, Mix(Teal, Deep, 0.2f), Teal, Outline);
            StationOn.padding = Station.padding;
            Tab = Button(Pix, 11, Mix(Surface, Page, 0.5f), Line, Dim);
            Tab.padding = new RectOffset(2, 2, 4, 4); Tab.margin = new RectOffset(1, 1, 1, 1);
            TabOn = Button(Pix, 11, Mix(Teal, Deep, 0.25f), Teal, Outline);
            TabOn.padding = Tab.padding; TabOn.margin = Tab.margin;

            Group = Button(Pix, 13, Deep, Line, Teal);
            Group.alignment = TextAnchor.MiddleLeft;
            Group.padding = new RectOffset(8, 8, 5, 5);
            Group.margin = new RectOffset(0, 0, 3, 2);

            Row = Button(null, 12, Mix(Surface, Page, 0.55f), Mix(Line, Page, 0.3f), Ink);
            Row.alignment = TextAnchor.MiddleLeft;
            Row.padding = new RectOffset(8, 8, 4, 4);
            Row.margin = new RectOffset(0, 0, 1, 1);
            RowOn = Button(null, 12, Mix(Teal, Deep, 0.55f), Teal, Ink);
            RowOn.alignment = TextAnchor.MiddleLeft;
            RowOn.padding = Row.padding; RowOn.margin = Row.margin;

            // A fixed height of 14 matches the 14-pixel height of the Track texture.
            Slider = new GUIStyle(GUI.skin.horizontalSlider) {
                fixedHeight = 14f,
                margin = new RectOffset(4, 4, 6, 6),
                padding = new RectOffset(0, 0, 0, 0),
                border = new RectOffset(3, 3, 0, 0),
                overflow = new RectOffset(0, 0, 0, 0)
            };
            // One track texture serves all four states, so the track looks the same on hover and
            // while dragging.
            Slider.normal.background = Slider.hover.background = Slider.active.background
                = Slider.focused.background = Track(Line);
            Thumb = new GUIStyle(GUI.skin.horizontalSliderThumb) {
                fixedWidth = 12f, fixedHeight = 14f,
                border = new RectOffset(2, 2, 2, 2),
                padding = new RectOffset(0, 0, 0, 0),
                overflow = new RectOffset(0, 0, 0, 0)
            };
            Thumb.normal.background = Boxed(Teal, Outline);
            Thumb.hover.background = Boxed(Mix(Teal, Color.white, 0.35f), Outline);
            Thumb.active.background = Boxed(Gold, Outline);
            // Focus reuses the normal thumb, so a slider with keyboard focus looks no different.
            Thumb.focused.background = Thumb.normal.background;
        }

        /// <summary>
        /// With rich text off, angle brackets in a label print as they are; hover keeps the same
        /// colour, so plain text does not flicker under the mouse.
        /// </summary>
        static GUIStyle Text(Font f, int size, Color c, TextAnchor a) => new GUIStyle(GUI.skin.label) {
            font = f, fontSize = size, alignment = a, wordWrap = false, richText = false,
            normal = { textColor = c }, hover = { textColor = c }
        };

        static GUIStyle Button(Font f, int size, Color fill, Color border, Color ink) {
            var s = new GUIStyle(GUI.skin.button) {
                font = f, fontSize = size, alignment = TextAnchor.MiddleCenter,
                padding = new RectOffset(8, 8, 4, 4), margin = new RectOffset(2, 2, 2, 2),
                border = new RectOffset(2, 2, 2, 2), wordWrap = false, richText = false
            };
            s.normal.background = Boxed(fill, border);
            s.normal.textColor = ink;
            // Hover lightens the fill 10% and the border 25% toward white; a pressed button
            // darkens 35% toward Outline and takes a teal border.
            s.hover.background = Boxed(Mix(fill, Color.white, 0.10f), Mix(border, Color.white, 0.25f));
            s.hover.textColor = ink;
            s.active.background = Boxed(Mix(fill, Outline, 0.35f), Teal);
            s.active.textColor = ink;
            s.focused.background = s.normal.background; s.focused.textColor = ink;
            // The on* states share these same state objects, so a toggled button draws like an
            // untoggled one; LabGui shows the state by picking BtnOn or Btn instead.
            s.onNormal = s.normal; s.onHover = s.hover; s.onActive = s.active; s.onFocused = s.focused;
            return s;
        }

        /// a 1x1 texture of one colour, kept out of the scene and never saved.
        public static Texture2D Solid(Color c) {
            // No mipmaps are made, and SetPixel only reaches the GPU after Apply.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) {
                name = "lab-solid", hideFlags = HideFlags.HideAndDontSave
            };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// border around an even fill   - one 9-slice texture for fields, buttons,
        /// rows, stations and the slider thumb.
        static Texture2D Boxed(Color fill, Color border) {
            // With S = 8, pixels at 0 and 7 on either axis form a one-pixel border ring around a
            // 6x6 fill; point filtering and clamping keep that edge sharp when the texture
            // stretches.
            const int S = 8;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, false) {
                name = "lab-box", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            var px = t;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                    px.SetPixel(x, y, x == 0 || y == 0 || x == S - 1 || y == S - 1 ? border : fill);
            px.Apply();
            return t;
        }

        /// a hairline down the slider's middle, colour-less rim either side of it
        static Texture2D Track(Color line) {
            // H / 2 is 7, so rows 5 through 8 carry the line colour, a band four pixels thick, and
            // every other row is fully transparent.
            const int W = 8, H = 14;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) {
                name = "lab-track", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            var px = t;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    px.SetPixel(x, y, y >= H / 2 - 2 && y <= H / 2 + 1 ? line : new Color(0, 0, 0, 0));
            px.Apply();
            return t;
        }

        public static void Fill(Rect r, Texture2D t) {
            // Layout and input passes skip the draw, so Fill can be called on every pass; it reads
            // Event.current, so it only works inside OnGUI.
            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(r, t);
        }
    }
}
