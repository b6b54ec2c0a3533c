/*
 * Lays out and draws a buddy's lineage in immediate-mode GUI as stacked bands: an optional
 * grandparent row, a parent row or a founder caption, the buddy itself, and a row of children. The
 * caller fills Parents, Grand, Kids, Self, MoreKids, Gen and Founder, then calls Make before
 * Height or Draw, because Make derives the flags and captions both depend on. Height and Draw add
 * up the same per-band height functions, so the measured height matches what is drawn. The label
 * styles are static and are rebuilt whenever UIKit.Small changes.
 */
using System.Collections.Generic;
using System.Globalization;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Cards
{
    /// <summary>
    /// One buddy in the lineage: who it is, its short label, and whether it is held in the archive.
    /// </summary>
    public sealed class FamilyNode
    {
        public string Id = "", Name = "", Short = "", Role = "";
        public int Gen = -1;
        /// <summary>
        /// Decides how a tile looks: held nodes may show a face and inked labels, while others get
        /// a dim translucent tile with a "?".
        /// </summary>
        public bool Held;
        /// <summary>
        /// For parents this is overwritten by FamilyTree.Make, so values set before Make do not
        /// survive.
        /// </summary>
        public string Line2 = "";
    }

    /// <summary>
    /// The lineage, drawn: grandparents, parents, the buddy itself and its children, joined by lines
    /// with a travelling light on each trunk.
    /// </summary>
    public sealed class FamilyTree
    {
        public const int MAX_KIDS = 5;

        public readonly FamilyNode[] Parents = new FamilyNode[2];   // [0] mother, [1] father
        /// <summary>
        /// Draw reads pair b (0 = mother's side, 1 = father's side) from indices 2b and 2b+1,
        /// ringing the first of each pair in the mother's colour and the second in the father's.
        /// </summary>
        public readonly FamilyNode[] Grand = new FamilyNode[4];     // mother's parents, then father's
        /// <summary>
        /// Each child gets its own equal-width column; a "+N" tile takes one extra column when
        /// MoreKids is above zero.
        /// </summary>
        public readonly List<FamilyNode> Kids = new List<FamilyNode>();
        public FamilyNode Self;
        /// <summary>
        /// Children counted here are not drawn one by one; they appear only as the "+N" tile after
        /// the listed kids.
        /// </summary>
        public int MoreKids;
        public int Gen;
        /// <summary>
        /// Replaces the parent row with a caption, and makes the self caption read generation 0
        /// whatever Gen holds.
        /// </summary>
        public bool Founder;

        /// <summary>
        /// Set by Make to true when any of the four grandparent slots is non-null; it switches the
        /// grandparent band on in both Height and Draw.
        /// </summary>
        private bool _grand;
        private string _selfLine = "", _more = "";

        /// <summary>
        /// If parsing fails, the out value is left at default(Color), which is fully transparent
        /// black.
        /// </summary>
        static Color Hex(string h) { ColorUtility.TryParseHtmlString(h, out Color c); return c; }
        static readonly Color MUM = Hex("#ff7ad6"), DAD = Hex("#6cc7ff"), KID = Hex("#46e08a"), ME = Plain.ACT;

        /// <summary>
        /// Must run after the public fields are filled and before Height and Draw, otherwise _grand
        /// and the captions are stale. A held parent's second line is its Role; an unheld one reads
        /// "not in your archive".
        /// </summary>
        public void Make()
        {
            _grand = false;
            for (int i = 0; i < 4; i++) if (Grand[i] != null) _grand = true;
            _selfLine = Founder ? "GENERATION 0  -  THE FIRST" : "GENERATION " + Gen.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < 2; i++)
                if (Parents[i] != null) Parents[i].Line2 = Parents[i].Held ? Parents[i].Role : "not in your archive";
            // For example, MoreKids = 3 gives "+3", and 0 gives an empty label, which Draw never
            // shows because it adds no extra column.
            _more = MoreKids > 0 ? "+" + MoreKids.ToString(CultureInfo.InvariantCulture) : "";
        }

        // label heights never smaller than the measured font needs
        float LS(float s) { return Mathf.Max(15f * s, _hSmall); }
        float LN(float s) { return Mathf.Max(17f * s, _hName); }
        float LB(float s) { return Mathf.Max(20f * s, _hBold); }
        /// <summary>
        /// Each band adds any excess of the measured label height over its design size, so larger
        /// fonts push later bands down. At s = 1 with _hSmall = 18, LS is 18 and GrandH is 58 + 3 =
        /// 61.
        /// </summary>
        float GrandH(float s) { return _grand ? 58f * s + (LS(s) - 15f * s) : 0f; }
        /// <summary>
        /// A founder's band is only the caption: at s = 1 with LS = 15 it is max(30, 29) = 30.
        /// Otherwise it covers the parent tiles plus a name line and a second line.
        /// </summary>
        float ParentsH(float s) { return Founder ? Mathf.Max(30f * s, 6f * s + LS(s) + 8f * s) : 96f * s + (LN(s) - 17f * s) + (LS(s) - 15f * s); }
        float SelfH(float s) { return 108f * s + (LB(s) - 20f * s) + (LS(s) - 15f * s); }
        /// <summary>
        /// Zero without children; Draw also skips both the child band and the trunk under the buddy
        /// in that case.
        /// </summary>
        float KidsH(float s) { return Kids.Count > 0 ? 74f * s + (LS(s) - 15f * s) : 0f; }

        /// <summary>
        /// The width argument is not used. Styles runs first so the measured heights are ready
        /// before the band functions read them. For example, at s = 1 with no grandparents, no
        /// kids, not a founder, and fonts that fit: 6 + 0 + 96 + 108 + 0 + 4 = 214.
        /// </summary>
        public float Height(float w, float s)
        {
            Styles();
            return 6f * s + GrandH(s) + ParentsH(s) + SelfH(s) + KidsH(s) + 4f * s;
        }

        static GUIStyle _name, _small, _bold, _q;
        static GUIStyle _for;                       // the theme they were derived from
        static float _hName, _hSmall, _hBold;       // required label heights, measured once per theme
        /// <summary>
        /// The styles are rebuilt only when UIKit.Small no longer matches the style they were
        /// derived from. Label heights are then measured once, through UIKit.LineH.
        /// </summary>
        static void Styles()
        {
            if (_name != null && _for == UIKit.Small) return;
            _for = UIKit.Small;
            _name = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(11.5f), alignment = TextAnchor.UpperCenter, wordWrap = false, clipping = TextClipping.Clip, richText = false, fontStyle = FontStyle.Bold };
            _small = new GUIStyle(UIKit.Small) { fontSize = UIKit.Fs(10.5f), alignment = TextAnchor.UpperCenter, wordWrap = false, clipping = TextClipping.Clip, richText = false };
            // No font size is fixed here; Tile sets it for each tile from that tile's height.
            _q = new GUIStyle(UIKit.Small) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow, richText = false, fontStyle = FontStyle.Bold };
            _bold = new GUIStyle(UIKit.H2) { fontSize = UIKit.Fs(15f), alignment = TextAnchor.UpperCenter, wordWrap = false, clipping = TextClipping.Clip, richText = false, fontStyle = FontStyle.Bold };
            _hName = UIKit.LineH(_name);
            _hSmall = UIKit.LineH(_small);
            _hBold = UIKit.LineH(_bold);
        }

        /// <summary>
        /// Multiplies the colour's alpha by the current GUI.color alpha, so fades applied by the
        /// caller still take effect. The previous GUI.color is restored afterwards.
        /// </summary>
        static void Line(Rect r, Color c)
        {
            var prev = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * prev.a);
            GUI.DrawTexture(r, UIKit.Solid(Color.white));
            GUI.color = prev;
        }
        /// <summary>
        /// The endpoints are swapped if reversed, and the rectangle extends by the thickness t
        /// beyond x1.
        /// </summary>
        static void HLine(float x0, float x1, float y, float t, Color c)
        {
            if (x1 < x0) { float tmp = x0; x0 = x1; x1 = tmp; }
            Line(new Rect(x0, y - t * 0.5f, x1 - x0 + t, t), c);
        }
        /// <summary>
        /// The line is centred horizontally on x, and its endpoints are swapped if they are given
        /// in reverse.
        /// </summary>
        static void VLine(float x, float y0, float y1, float t, Color c)
        {
            if (y1 < y0) { float tmp = y0; y0 = y1; y1 = tmp; }
            Line(new Rect(x - t * 0.5f, y0, t, y1 - y0), c);
        }

        /// <summary>One light travelling a line, fading in and out at its ends.</summary>
        static void Pulse(float x, float y0, float y1, float k, Color c, float s)
        {
            // The phase p wraps from 0 to 1 every 1 / 0.55, about 1.82 seconds, of unscaled time,
            // so the light keeps moving even when the time scale is zero. The offset k staggers
            // lights on different trunks; Draw uses 0, 0.33, 0.66 and 0.9 upward.
            float p = Frac01(Time.unscaledTime * 0.55f - k);
            float y = Mathf.Lerp(y0, y1, p);
            float r = 7f * s;
            // sin(p * PI) is 0 at both ends of the line and 1 at the midpoint, so the light fades
            // in, peaks halfway and fades out.
            float env = Mathf.Sin(p * Mathf.PI);
            var prev = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, env * 0.35f * prev.a);
            GUI.DrawTexture(new Rect(x - r, y - r, r * 2f, r * 2f), UIKit.Disc(Color.white, Color.white, 0.09f));  // halo
            GUI.color = new Color(c.r, c.g, c.b, env * prev.a);
            GUI.DrawTexture(new Rect(x - r * 0.3f, y - r * 0.3f, r * 0.6f, r * 0.6f), UIKit.Disc(Color.white, Color.white, 0.09f));
            GUI.color = prev;
        }
        /// <summary>
        /// Keeps the fractional part within [0, 1) for negative inputs too, since Floor rounds
        /// down: -0.33 gives 0.67.
        /// </summary>
        static float Frac01(float v) { return v - Mathf.Floor(v); }

        /// <summary>
        /// A face is requested only for held nodes with a non-empty Id and a non-null callback; any
        /// exception from the callback is treated as "no face". A held node without a face gets
        /// only its panel, while an unheld or null node also gets a "?".
        /// </summary>
        static void Tile(Rect r, FamilyNode n, Color ring, Palette P, System.Func<string, Texture2D> still, float s)
        {
            Texture2D face = null;
            bool held = n != null && n.Held;
            if (held && still != null && n.Id.Length > 0) { try { face = still(n.Id); } catch { face = null; } }
            UIKit.DrawPanel(r,
                held ? new Color(0.04f, 0.08f, 0.14f, 1f) : new Color(P.Line.r, P.Line.g, P.Line.b, 0.18f),
                held ? ring : new Color(ring.r, ring.g, ring.b, 0.35f),
                9f,
                2f, held ? 4f : 0f, 0f);
            if (face != null)
            {
                var fr = new Rect(r.x + 3f * s, r.y + 3f * s, r.width - 6f * s, r.height - 6f * s);
                // Drawing the texture from v = crop to 1 drops that fraction from the bottom of
                // the image, because Unity texture coordinates start at the bottom.
                float crop = 0.14666665f;
                GUI.DrawTextureWithTexCoords(fr, face, new Rect(0f, crop, 1f, 1f - crop));
                return;
            }
            if (held) return;
            Styles();
            // The "?" is 42% of the tile height but never smaller than the small label font.
            _q.fontSize = Mathf.Max(_small.fontSize, Mathf.RoundToInt(r.height * 0.42f));
            _q.normal.textColor = P.Dim;
            UIKit.LabelRaw(r, "?", _q);
        }

        /// <summary>
        /// Walks the bands from the top, starting 6s below r.y to match Height, and advances y by
        /// the same band heights that Height sums.
        /// </summary>
        public void Draw(Rect r, float s, Palette P, System.Func<string, Texture2D> still)
        {
            Styles();
            float w = r.width, cx = r.center.x;
            float y = r.y + 6f * s;
            // Lines stay at least 1.5 pixels thick at small scales.
            float th = Mathf.Max(1.5f, 2f * s);
            var stem = new Color(P.Line.r, P.Line.g, P.Line.b, 0.9f);

            // The parent columns sit at 27% and 73% of the width, and each grandparent pair sits
            // at ±11% of the width around its parent column.
            float pcx0 = r.x + w * 0.27f, pcx1 = r.x + w * 0.73f;
            float pt = 44f * s, gt = 26f * s, st = 60f * s, kt = 36f * s;

            // GRANDPARENTS.
            if (_grand)
            {
                for (int b = 0; b < 2; b++)
                {
                    float ccx = b == 0 ? pcx0 : pcx1;
                    var gx = new float[2] { ccx - w * 0.11f, ccx + w * 0.11f };
                    // A pair is drawn if either slot is filled; its empty slot gets an outlined
                    // blank panel instead of a tile.
                    if (Grand[b * 2] != null || Grand[b * 2 + 1] != null)
                    {
                        for (int k = 0; k < 2; k++)
                        {
                            var g = Grand[b * 2 + k];
                            var gr = new Rect(gx[k] - gt * 0.5f, y, gt, gt);
                            if (g == null) UIKit.DrawPanel(gr, new Color(0, 0, 0, 0), new Color(P.Line.r, P.Line.g, P.Line.b, 0.35f), 7f, 1f, 0f, 0f);
                            else
                            {
                                Tile(gr, g, k == 0 ? MUM : DAD, P, still, s);
                                _small.normal.textColor = g.Held ? P.Ink : P.Dim;
                                UIKit.FitRaw(new Rect(gx[k] - w * 0.105f, y + gt + 2f * s, w * 0.21f, LS(s)), g.Short, _small, 0.62f);
                            }
                        }
                        // A spouse line joins the pair at tile mid-height, and a trunk runs from
                        // its middle down to the bottom of the band, where the parent tiles begin.
                        HLine(gx[0] + gt * 0.5f, gx[1] - gt * 0.5f, y + gt * 0.5f, th, stem);
                        VLine(ccx, y + gt * 0.5f, y + GrandH(s), th, stem);
                        Pulse(ccx, y + gt * 0.5f, y + GrandH(s), 0f, b == 0 ? MUM : DAD, s);
                    }
                }
                y += GrandH(s);
            }

            // PARENTS: one spouse line, then the single trunk down from its middle.
            if (Founder)
            {
                _small.normal.textColor = P.Dim;
                UIKit.Fit(new Rect(r.x, y + 4f * s, w, Mathf.Max(16f * s, LS(s))), "THE FIRST OF ITS LINE", _small, 0.62f);
                // The trunk starts just below the caption and ends at the bottom of the band,
                // where the buddy's tile begins.
                VLine(cx, y + 6f * s + LS(s) + 1f * s, y + ParentsH(s), th, new Color(ME.r, ME.g, ME.b, 0.6f));
                Pulse(cx, y + 6f * s + LS(s) + 1f * s, y + ParentsH(s), 0.33f, ME, s);
                y += ParentsH(s);
            }
            else
            {
                for (int k = 0; k < 2; k++)
                {
                    var p = Parents[k];
                    var tint = k == 0 ? MUM : DAD;
                    float ccx = k == 0 ? pcx0 : pcx1;
                    // A null parent still gets a tile, because Tile treats null as not held and
                    // shows "?"; its name shows as "-".
                    Tile(new Rect(ccx - pt * 0.5f, y, pt, pt), p, tint, P, still, s);
                    _name.normal.textColor = p != null && p.Held ? P.Ink : P.Dim;
                    UIKit.FitRaw(new Rect(ccx - w * 0.22f, y + pt + 3f * s, w * 0.44f, LN(s)), p != null ? p.Name : "-", _name, 0.62f);
                    _small.normal.textColor = p != null && p.Held ? tint : P.Dim;
                    UIKit.Fit(new Rect(ccx - w * 0.22f, y + pt + 3f * s + LN(s), w * 0.44f, LS(s)), p != null ? p.Line2 : "", _small, 0.62f);
                }
                HLine(pcx0 + pt * 0.5f, pcx1 - pt * 0.5f, y + pt * 0.5f, th, stem);
                VLine(cx, y + pt * 0.5f, y + ParentsH(s), th, stem);
                Pulse(cx, y + pt * 0.5f, y + ParentsH(s), 0.33f, ME, s);
                y += ParentsH(s);
            }

            // SELF.
            var sr = new Rect(cx - st * 0.5f, y, st, st);
            // Called only for Repaint events, not for layout or input passes.
            if (Event.current.type == EventType.Repaint) Plain.Act(sr, 0.55f);
            Tile(sr, Self, ME, P, still, s);
            _bold.normal.textColor = ME;
            UIKit.FitRaw(new Rect(r.x + w * 0.1f, y + st + 4f * s, w * 0.8f, LB(s)), Self != null ? Self.Name : "", _bold, 0.62f);
            _small.normal.textColor = P.Dim;
            UIKit.Fit(new Rect(r.x, y + st + 5f * s + LB(s), w, LS(s)), _selfLine, _small, 0.62f);
            if (Kids.Count > 0)
            {
                VLine(cx, y + st + 7f * s + LB(s) + LS(s), y + SelfH(s), th, stem);
                Pulse(cx, y + st + 7f * s + LB(s) + LS(s), y + SelfH(s), 0.66f, KID, s);
            }
            y += SelfH(s);

            // KIDS.
            if (Kids.Count > 0)
            {
                // For example, 3 kids with MoreKids = 2 gives n = 4 columns centred at 12.5%,
                // 37.5%, 62.5% and 87.5% of the width; the last column holds the "+2" tile.
                int n = Kids.Count + (MoreKids > 0 ? 1 : 0);
                float ccw = w / n, kty = y + 6f * s;
                float kcx0 = r.x + ccw * 0.5f, kcx1 = r.x + ccw * (n - 0.5f);
                // The crossbar runs from the first column centre to the last, and it is drawn only
                // when there is more than one column.
                if (n > 1) HLine(kcx0, kcx1, kty, th, stem);
                for (int i = 0; i < n; i++)
                {
                    float ccx = r.x + ccw * (i + 0.5f);
                    VLine(ccx, kty, kty + 8f * s, th, stem);
                    // Each child's drop has its own light, offset by 0.07 per column; the "+N"
                    // column gets none.
                    if (i < Kids.Count) Pulse(ccx, kty, kty + 8f * s, 0.9f + i * 0.07f, KID, s);
                    var kr = new Rect(ccx - kt * 0.5f, kty + 8f * s, kt, kt);
                    if (i < Kids.Count)
                    {
                        var k = Kids[i];
                        Tile(kr, k, KID, P, still, s);
                        _small.normal.textColor = k.Held ? P.Ink : P.Dim;
                        UIKit.FitRaw(new Rect(ccx - ccw * 0.5f + 2f * s, kr.yMax + 2f * s, ccw - 4f * s, LS(s)), k.Short, _small, 0.62f);
                    }
                    else
                    {
                        // MORE: an outlined panel in the children's green, with the count.
                        UIKit.DrawPanel(kr, new Color(KID.r, KID.g, KID.b, 0.15f), KID, 9f, 1.5f, 0f, 0f);
                        _name.normal.textColor = KID;
                        UIKit.LabelRaw(new Rect(kr.x, kr.y + kr.height * 0.25f, kr.width, kr.height * 0.6f), _more, _name);
                    }
                }
            }
        }
    }
}
