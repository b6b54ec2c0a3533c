using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Cards;
using Buddies.Cards.Life;
using Buddies.Habitat.Live;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.UI;
using Buddies.UI.Kit;
using Buddies.Data;
using Buddies.Body;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        /// <summary>
        /// Put the blueprint in hand down here. Returns whether it was placed.
        /// A refusal is a sound and nothing else -- the thing is still in hand,
        /// so there is no second preview to maintain: the ghost under the thumb
        /// already says yes or no, live, every frame.
        /// </summary>
        bool PlaceOpen(double ux, double uy)
        {
            var s = _run.Vale;
            var bp = World2DBuild.Of(_placeKey);
            if (bp == null || s.Grid == null) return false;

            double x = World2D.ClampWall(ux), y = World2D.ClampWall(uy);
            int g = 64;
            // A grid that is not exactly 64x64 reports success without running any of the checks
            // below, so the caller treats the drop as placed.
            if (s.Grid.Length != g * g) return true;

            // The footprint radius is counted in grid cells, rounded up: with Span 128 and R 5,
            // cell is 2 and rad is 3. A zero or negative cell size divides by 1 instead.
            double cell = s.Span / g;
            int rad = (int)Math.Ceiling(bp.R / (cell > 0 ? cell : 1));
            // Positions are fractions of the span, so x 0.5 on a 64 grid lands in column 32. The
            // clamp keeps a point at exactly 1.0 inside the last column.
            int gx = Mathf.Clamp((int)Math.Floor(x * g), 0, g - 1);
            int gy = Mathf.Clamp((int)Math.Floor(y * g), 0, g - 1);
            // a place does not open on top of the wall. A building is one thing,
            // not a fence around the footprint: every cell the blueprint covers
            // has to be open.
            for (int dy = -rad; dy <= rad; dy++)
                for (int dx = -rad; dx <= rad; dx++)
                    if (dx * dx + dy * dy <= rad * rad)
                    {
                        int ny = gy + dy, nx = gx + dx;
                        // The outermost ring of cells is refused outright, so even a footprint
                        // that touches the border is turned away before the grid is read.
                        if (ny < 1 || nx < 1 || ny > g - 2 || nx > g - 2) return false;
                        // Any non-zero cell counts as closed ground; only zero is open.
                        if (s.Grid[ny * g + nx] != 0) return false;
                    }

            // Nothing already standing under it, and it keeps its clear
            // approach: nothing takes a hand to side-step.
            for (int i = 0; i < s.Objects.Count; i++)
            {
                var o = s.Objects[i];
                // Only objects that are present and persist can block a site. Transient ones are
                // ignored, so a passing object never refuses a drop.
                if (o == null || !o.Present || !o.Persist) continue;
                if (World2D.DistU(s.Span, x, y, o.X, o.Y) < 4.0) return false;
            }
            if (s.Structures != null)
                for (int i = 0; i < s.Structures.Count; i++)
                {
                    var st = s.Structures[i];
                    var ob = World2DBuild.Of(st.Bp);
                    // The gap between two structures is both radii plus 2, and never less than 4.
                    // Two blueprints of R 3 need 8 between centres. A structure whose key has no
                    // spec counts its own radius as 0.
                    var gap = Math.Max(4.0, bp.R + (ob != null ? ob.R : 0) + 2.0);
                    if (World2D.DistU(s.Span, x, y, st.X, st.Y) < gap) return false;
                }

            const double OWN = 0.5;
            // The hearth check runs after the object and structure checks, so those cheaper
            // refusals return first.
            if (Hearth.SiteBlocked(s, x, y, bp.R)) return false;

            // The open ground nearest the centre of the map is found from (0.5, 0.5). A site must
            // stay 6 plus its own radius away from it, so R 2 needs a distance of 8.
            double ox = OWN, oy = OWN;
            World2D.SnapOpen(s.Grid, ref ox, ref oy);
            if (World2D.DistU(s.Span, x, y, ox, oy) < 6.0 + bp.R) return false;

            return true;
        }

        void OpenSiteCard(int id)
        {
            var st = StructureById(id);
            if (st == null) return;
            // Opening a card drops the resident selection, follow mode and the display panel,
            // because BuildGui never draws the card while a resident is picked.
            _cardId = id;
            _sel = -1;
            _follow = false;
            _dispOpen = false;
            // The card text is built once here and not every frame. Later changes to the structure
            // show only when the card is opened again.
            MakeSiteCard(st);
            ValeFeel.Chip();
        }

        void CloseSiteCard() { _cardId = -1; }

        /// <summary>Rebuild the words on the card from the live structure, once.</summary>
        void MakeSiteCard(Structure st)
        {
            var bp = World2DBuild.Of(st.Bp);
            // Need[2] is taken as the full piece count. A missing spec gives 0, which shows
            // "PIECES n / 0" and an empty bar.
            int total = bp != null ? bp.Need[2] : 0;
            _cardBp = st.Bp;
            // Without a spec the raw key is shown in upper case, so the card still has a title.
            _cardTitle = bp != null ? bp.Name : st.Bp.ToUpperInvariant();
            // Stage 3 or more counts as finished. The stage line still prints the raw number over
            // 3.
            _cardDone = st.Stage >= 3;
            _cardStageN = st.Stage;
            // Finished wins over the piece count. Zero pieces on an unfinished site reads as a
            // blueprint.
            _cardState = _cardDone ? "FINISHED" : st.Pieces == 0 ? "A BLUEPRINT" : "BEING BUILT";
            _cardStage = "STAGE " + st.Stage + "/3";
            _cardPieces = "PIECES " + st.Pieces + " / " + total;
            // The fill is clamped, so more pieces than needed draws a full bar, not one that runs
            // past the track.
            _cardFill = total > 0 ? Mathf.Clamp01((float)st.Pieces / total) : 0f;
            _cardTakes = "TAKES " + Takes(bp);
            _cardBuilders = "BUILDERS: " + Builders(st, bp);
        }

        /// <summary>What a body has to carry, in short words.</summary>
        static string Takes(BlueprintSpec bp)
        {
            if (bp == null) return "-";
            var l = new List<string>(3);
            // Mats is a bit set: 1 sticks, 2 leaves, 4 pebbles, listed in that order. A spec with
            // no bits set gives an empty string after "TAKES ".
            if ((bp.Mats & 1) != 0) l.Add("sticks");
            if ((bp.Mats & 2) != 0) l.Add("leaves");
            if ((bp.Mats & 4) != 0) l.Add("pebbles");
            return string.Join(", ", l.ToArray());
        }

        /// <summary>The name of a body, without its parts loaded.</summary>
        string NameOfSeed(string seed)
        {
            // This seed is matched before the cache or any lookup and is never stored in the
            // cache.
            if (seed == "curator") return "THE OPERATOR";
            string n;
            if (seed != null && _seedNames.TryGetValue(seed, out n)) return n;
            // a body already in THIS level answers first; the archive is only
            // asked when no resident has the seed.
            n = null;
            foreach (var r in _run.Residents)
                if (r.Seed == seed) { n = r.Name; break; }
            if (n == null && seed != null)
            {
                // a wrong NAME is a far cheaper mistake than a silent TABLE: say so.
                try { var row = _store.Get(seed); if (row != null) n = row.Name; }
                catch (Exception e2) { Debug.Log("[VALE] card name: " + e2.Message); }
            }
            // Both a null name and an empty one become the fallback text. The result is cached
            // under the seed, so a failed or missing archive row is not asked again.
            n = string.IsNullOrEmpty(n) ? "A BUDDY NOW GONE" : BuddyName.Upper(n, seed);
            // A null seed is never cached, so each call with it walks the residents again.
            if (seed != null) _seedNames[seed] = n;
            return n;
        }

        /// <summary>
        /// Who turns up at this site, by the pieces they have certainly put on it.
        /// The ledger is gift-touched truth, so this is exact -- and it never
        /// reads a .parts file.
        /// </summary>
        string Builders(Structure st, BlueprintSpec bp)
        {
            var order = new List<int>(st.By.Count);
            for (int i = 0; i < st.By.Count; i++)
                if (st.By[i].N > 0) order.Add(i);
            if (order.Count == 0)
            {
                string what = bp == null ? "a piece"
                    : (bp.Mats & 1) != 0 ? "a stick"
                    : (bp.Mats & 4) != 0 ? "a pebble" : "a leaf";
                return "none yet -- drop " + what + " on it and they will watch";
            }
            // Sorted by count, highest first, with ties kept in ledger order so the list does not
            // reshuffle between rebuilds.
            order.Sort((a, b) => st.By[b].N != st.By[a].N
                ? st.By[b].N.CompareTo(st.By[a].N) : a.CompareTo(b));
            var names = new List<string>(6);
            // At most six names are shown; the rest become a count, so nine builders read as six
            // names then " +3".
            for (int i = 0; i < order.Count && i < 6; i++)
                names.Add(NameOfSeed(st.By[order[i]].Seed));
            return string.Join(", ", names.ToArray())
                 + (order.Count > 6 ? " +" + (order.Count - 6) : "");
        }

        // ---------------------------------------------------------------- building IMGUI
        // While a blueprint is in hand only the placing bar shows. Otherwise the
        // little site card draws, unless a resident is picked or a sheet is up.
        void BuildGui(float x, float w, float bottom)
        {
            if (_run == null) return;
            DevB8Gui(x, w, bottom);
            if (Placing) { PlacingBar(x, w, bottom); return; }
            // A negative id means no card is open.
            if (_cardId < 0) return;
            // A resident's sheet and this card both answer the thumb: a card under
            // a sheet is a dead control. One or the other, never both.
            if (_sel >= 0) { _cardId = -1; return; }
            if (_sheet != Sheet.None || _dispOpen || ConsoleOpen || _tour >= 0) return;
            SiteCard(x, w, bottom);
        }

        /// <summary>
        /// The bottom bar in placing mode: what is being put down, whether the
        /// ground under the thumb takes it, and the ONE way out.
        /// </summary>
        void PlacingBar(float x, float w, float bottom)
        {
            var P = ArchiveTheme.P;
            float s = UIKit.Scale;
            float th = UIKit.LineH(UIKit.H2), ts = UIKit.LineH(UIKit.Small);
            float bh = BtnH(UIKit.Btn, 32f);
            // layered: title up top, label in the middle, cancel off to the right --
            // a flat row overlapped the 22px key at 320x480 and clipped the wording
            float barH = Mathf.Max(56f * s,
                GUIDE_ORBIT_MIN * s + th + ts + LIFT_IN * s);
            // cancel is pinned to the right and gets a FIXED budget the text is
            // measured AROUND, clamped to the bar.
            float cancelW = Mathf.Min(120f * s, w * 0.30f);
            // The wanted width covers the glyph plus title, or the widest of the three status
            // texts, plus the cancel budget. It is capped at the available width below.
            float wantW = 14f * s
                        + Mathf.Max(GLYPH_DP * s + UIKit.Width(_placeTitle, UIKit.H2),
                          Mathf.Max(Mathf.Max(UIKit.Width(PLACE_HINT, UIKit.Small),
                                              UIKit.Width(PLACE_BLOCKED, UIKit.Small)),
                                    UIKit.Width("setting it down...", UIKit.Small)))
                        + LIFT_IN * s + cancelW + LIFT_IN * s;
            Rect barRt = UiLayout.Place(UiSchema.ValePlacing,
                new Rect(x, bottom - barH, Mathf.Min(w, wantW), barH),
                UiAnchor.BottomLeft);
            UIKit.DrawPanel(barRt, A(P.Deep, 0.93f), _placeOk ? P.Teal : P.Gold,
                UiSchema.ValePlacing, 12f, 2.5f, 4f, 3f);
            Ui(barRt);
            // Cancel is placed first; the text column is whatever width is left to its left.
            Rect cancel = new Rect(barRt.xMax - cancelW - LIFT_IN * s,
                                   barRt.y + (barH - bh) / 2, cancelW, bh);
            float ix = barRt.x + 14f * s;
            float innerW = cancel.x - ix - LIFT_IN * s;
            float tx = ix, tr = ix + innerW;
            float ry = barRt.y + (barH - th - ts) / 2;
            // Textures are drawn only on Repaint. Layout and input passes skip them, but FitLine
            // and the button still run for those passes.
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(tx, ry + (th - CON_GRAB * s) / 2,
                                         CON_GRAB * s, CON_GRAB * s),
                                BlueprintGlyph(_placeKey));
            FitLine(new Rect(tx + GLYPH_DP * s, ry, tr - tx - GLYPH_DP * s, th),
                    _placeTitle, UIKit.Colored(UIKit.H2, P.Teal));
            FitLine(new Rect(tx, ry + th, tr - tx, ts),
                    _placeBusy ? "setting it down..." : (_placeOk ? PLACE_HINT : PLACE_BLOCKED),
                    UIKit.Colored(UIKit.Small, _placeOk ? P.Dim : P.Gold));
            if (UIKit.FitButton(cancel, "CANCEL", UIKit.Btn))
            {
                EndPlacing("cancel");
                ValeFeel.Sheet();
            }
        }

        /// <summary>
        /// The site's words, and a little card under it: title and state, the
        /// three stage lamps, the pieces bar, what it takes and who built it.
        /// </summary>
        void SiteCard(float x, float w, float bottom)
        {
            var P = ArchiveTheme.P;
            float s = UIKit.Scale;
            float th = UIKit.LineH(UIKit.H2);
            float tb = UIKit.LineH(UIKit.Body);
            float ts = UIKit.LineH(UIKit.Small);
            var small = UIKit.Colored(UIKit.Small, P.Ink);
            small.wordWrap = true;
            var right = RightAligned(UIKit.Colored(UIKit.Small, _cardDone ? P.Gold : P.Dim));

            // Width fits the state word in -- it used to be squeezed to whatever the
            // layout had left, and the word ran past the card's glass.
            float lampR = GUIDE_ORBIT_MIN * s;
            // Three lamps at lampR each with two 7px gaps between them.
            float oddR = 3f * lampR + 2 * 7f * s;
            float rulerW = 80f * s;
            // The card takes the widest of its rows. The builders' row counts for no more than
            // 300px, since that text wraps.
            float card = Mathf.Max(GLYPH_DP * s + UIKit.Width(_cardTitle, UIKit.H2) + LIFT_IN * s
                                       + UIKit.Width(_cardState, right) + 48f * s,
                          Mathf.Max(UIKit.Width(_cardStage, UIKit.Body) + GUIDE_ORBIT_MIN * s + oddR,
                          Mathf.Max(UIKit.Width(_cardPieces, UIKit.Body) + GUIDE_ORBIT_MIN * s + rulerW,
                          Mathf.Max(UIKit.Width(_cardTakes, UIKit.Small),
                                    Mathf.Min(UIKit.Width(_cardBuilders, small), 300f * s)))));
            float barwd = Mathf.Min(w, card + GLYPH_DP * s);
            float innerW = barwd - GLYPH_DP * s;
            // the builders' line is clamped to two lines of small text
            float bh = Mathf.Min(UIKit.TextH(small, _cardBuilders, innerW),
                                 2f * ts + 4f * s);
            float rulerH = Mathf.Max(GLYPH_DP * s, th + 6 * s);
            float rowH = Mathf.Max(ECHO_LINGER * s, tb + 6 * s);
            float takes = Mathf.Max(20f * s, ts + 4 * s);
            float height = LIFT_IN * s + rulerH + rowH + rowH + takes + bh + GUIDE_ORBIT_MIN * s;
            Rect rrt = UiLayout.Place(UiSchema.ValeSiteCard,
                new Rect(x, bottom - height, barwd, height),
                UiAnchor.BottomLeft);
            // The placed rect may differ from the asked one, so the inner width is taken again
            // from the real rect.
            innerW = rrt.width - GLYPH_DP * s; // map nudges must not widen the runs
            Color acc = _cardDone ? P.Gold : P.Teal;
            UIKit.DrawPanel(rrt, A(P.Surface, 0.94f), acc, UiSchema.ValeSiteCard, 12f, 2.5f, 0f, 3f);
            Ui(rrt);

            // rows are placed by measure, not index
            float yy = rrt.y + LIFT_IN * s;
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(rrt.x + 14 * s, yy + (th - CON_GRAB * s) / 2,
                                         CON_GRAB * s, CON_GRAB * s),
                                BlueprintGlyph(_cardBp));
            // The state word gets at most half the inner width. The title takes what is left after
            // it and the close button.
            float statew = Mathf.Min(innerW * 0.5f, UIKit.Width(_cardState, right));
            FitLine(new Rect(rrt.x + 14f * s + GLYPH_DP * s, yy,
                             innerW - GLYPH_DP * s - statew - 48 * s, th),
                    _cardTitle, UIKit.Colored(UIKit.H2, acc));
            FitLine(new Rect(rrt.xMax - 52f * s - statew, yy + (th - ts) * 0.75f,
                             statew, ts),
                    _cardState, right);
            Rect closeR = new Rect(rrt.xMax - 42f * s, rrt.y + 6f * s, 32f * s, 32f * s);
            // Closing returns at once, so the rows below are not drawn in the frame the card
            // closed.
            if (UIKit.IconButton(closeR, "check", P.Ink)) { _cardId = -1; ValeFeel.Sheet(); return; }

            yy += rulerH;
            float tagW = Mathf.Min(innerW - oddR, UIKit.Width(_cardStage, UIKit.Body) + GUIDE_ORBIT_MIN * s);
            FitLine(new Rect(rrt.x + 14f * s, yy, tagW, tb), _cardStage, UIKit.Colored(UIKit.Body, P.Ink));
            var dia = lampR;
            float gy = yy + (tb - dia) / 2;
            for (int i = 0; i < 3; i++)
                UIKit.DrawPanel(new Rect(rrt.x + 14f * s + tagW + i * (dia + 7 * s), gy, dia, dia),
                                i < _cardStageN ? acc : A(P.Deep, 0.9f),
                                i < _cardStageN ? acc : P.Border, 3f, 1.2f, 0f, 0f);

            yy += rowH;
            float piecesW = Mathf.Min(innerW - rulerW, UIKit.Width(_cardPieces, UIKit.Body) + GUIDE_ORBIT_MIN * s);
            FitLine(new Rect(rrt.x + 14f * s, yy, piecesW, tb), _cardPieces, UIKit.Colored(UIKit.Body, P.Ink));
            var trk = new Rect(rrt.x + 14 * s + piecesW, yy + (tb - LIFT_IN * s) / 2, innerW - piecesW, LIFT_IN * s);
            UIKit.DrawPanel(trk, A(P.Deep, 0.9f), P.Border, 4f, 1.2f, 0f, 0f);
            // A sliver of fill is skipped, and any visible fill is drawn at least 8px wide so its
            // rounded ends still read.
            if (_cardFill > 0.005f)
                UIKit.DrawPanel(new Rect(trk.x, trk.y, Mathf.Max(8 * s, trk.width * _cardFill), trk.height),
                                acc, acc, 4f, 1f, 0f, 0f);

            yy += rowH;
            FitLine(new Rect(rrt.x + 14 * s, yy, innerW, ts), _cardTakes,
                    UIKit.Colored(UIKit.Small, P.Dim));

            yy += takes;
            if (Event.current.type == EventType.Repaint)
                UIKit.Label(new Rect(rrt.x + 14 * s, yy, innerW, bh), _cardBuilders, small);
        }

        // ---- the blueprint's key, ours and not a debug square ----

        static Texture2D BlueprintGlyph(string key)
        {
            Texture2D t;
            // A null key shares one cache entry with the empty key.
            if (key == null) key = "";
            // A cached texture that has since been destroyed reads as null through Unity's
            // equality and is baked again.
            if (_bpGlyph.TryGetValue(key, out t) && t != null) return t;

            // 64px DISTANCE STROKES, anti-aliased on the shape's own distance
            // field, so a 22px glyph is not a crawl of alpha-tested boxes. A
            // blueprint is paper: the grid faintly through the fill and the
            // shape drawn in a light line above it.
            const int G = 64;
            var px = new Color32[G * G];
            var ink = new Color(0.06f, 0.21f, 0.36f, 1f);
            var grid = new Color(0.14f, 0.38f, 0.56f, 1f);
            var glow = new Color(0.66f, HV_PHI, 1.00f, 1f);
            int i = 0;
            for (int y = 0; y < G; y++)
                for (int x = 0; x < G; x++, i++)
                {
                    // Each pixel centre is mapped to -1..1 on both axes.
                    var u = new Vector2((x + 0.5f) / G * 2f - 1f, (y + 0.5f) / G * 2f - 1f);
                    // Pixels outside the rounded card are left fully transparent. The card's own
                    // coverage becomes the alpha.
                    float a = GCov(GBox(u, Vector2.zero, new Vector2(0.90f, 0.90f), 0.18f));
                    if (a <= 0f) { px[i] = new Color32(0, 0, 0, 0); continue; }
                    // The grid is 3.5 cells across each unit of u. A pixel within 0.06 of a cell
                    // edge takes the lighter grid colour.
                    float gx = Mathf.Abs(Mathf.Repeat(u.x * 3.5f, 1f) - 0.5f);
                    float gy = Mathf.Abs(Mathf.Repeat(u.y * 3.5f, 1f) - 0.5f);
                    var c = Mathf.Max(gx, gy) > 0.44f ? grid : ink;
                    c = Color.Lerp(c, glow, GCov(GShape(key, u)));
                    c.a = a;
                    px[i] = c;
                }
            t = new Texture2D(G, G, TextureFormat.RGBA32, false)
            { name = "vale-blueprint-" + key, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            t.SetPixels32(px);
            // The pixels are uploaded without mipmaps and the CPU copy is released, so the texture
            // cannot be read or edited afterwards.
            t.Apply(false, true);
            _bpGlyph[key] = t;
            return t;
        }

        /// <summary>A 1px coverage ramp around a distance of zero.</summary>
        static float GCov(float d) { return Mathf.Clamp01(0.5f - d / 0.05f); }

        /// <summary>Rounded box: centre, half-extent, corner radius. Negative inside.</summary>
        static float GBox(Vector2 p, Vector2 c, Vector2 half, float rad)
        {
            var q = new Vector2(Mathf.Abs(p.x - c.x), Mathf.Abs(p.y - c.y)) - half + new Vector2(rad, rad);
            var outside = new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude
                          + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - rad;
            return outside;
        }

        /// <summary>A round stroke from a to b, width w.</summary>
        static float GSeg(Vector2 p, Vector2 a, Vector2 b, float w)
        {
            var ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            // The distance from p to the nearest point on the segment, less the half width. The
            // max guards a zero-length segment.
            return (a + ab * t - p).magnitude - w;
        }

        /// <summary>Shape distance fields, negative inside the stroke. One per kind.</summary>
        static float GShape(string key, Vector2 p)
        {
            float d;
            switch (key)
            {
                case "wall":
                    // 9 starts far outside every shape, so the first Min always takes a real
                    // brick.
                    d = 9f;
                    for (int c = 0; c < 3; c++)
                        for (int k = -2; k <= 2; k++)
                        {
                            float ox = k * 0.34f + (c % 2 == 1 ? 0.17f : 0f);
                            // Bricks whose centre lies past 0.62 are skipped, so the offset rows
                            // stay inside the card.
                            if (Mathf.Abs(ox) > 0.62f) continue;
                            d = Mathf.Min(d, GBox(p, new Vector2(ox, -0.42f + c * 0.28f),
                                                  new Vector2(0.14f, 0.10f), 0.04f));
                        }
                    break;
                case "arch":
                    d = Mathf.Min(GBox(p, new Vector2(-0.42f, -0.2f), new Vector2(0.10f, 0.42f), 0.03f),
                                  GBox(p, new Vector2(0.42f, -0.2f), new Vector2(0.10f, 0.42f), 0.03f));
                    d = Mathf.Min(d, GBox(p, new Vector2(0f, 0.34f), new Vector2(0.60f, 0.10f), 0.03f));
                    d = Mathf.Min(d, GSeg(p, new Vector2(-0.66f, -0.64f), new Vector2(0.66f, -0.64f), 0.025f));
                    break;
                case "lantern":
                    d = Mathf.Min(GSeg(p, new Vector2(0f, -0.62f), new Vector2(0f, 0.36f), 0.05f),
                                  GBox(p, new Vector2(0f, 0.48f), new Vector2(0.15f, 0.13f), 0.04f));
                    d = Mathf.Min(d, Mathf.Min(GSeg(p, new Vector2(-0.34f, -0.64f), new Vector2(0f, -0.20f), 0.035f),
                                               GSeg(p, new Vector2(0.34f, -0.64f), new Vector2(0f, -0.20f), 0.035f)));
                    // The ring around the lantern head is an absolute distance, so it draws only
                    // as a line 0.02 thick.
                    d = Mathf.Min(d, Mathf.Abs((p - new Vector2(0f, 0.48f)).magnitude - 0.3f) - 0.02f);
                    break;
                case "shrine":
                    d = Mathf.Min(GSeg(p, new Vector2(-0.38f, -0.62f), new Vector2(-0.40f, 0.32f), 0.055f),
                                  GSeg(p, new Vector2(0.38f, -0.62f), new Vector2(0.40f, 0.32f), 0.055f));
                    d = Mathf.Min(d, GBox(p, new Vector2(0f, 0.44f), new Vector2(0.68f, 0.07f), 0.03f));
                    d = Mathf.Min(d, GBox(p, new Vector2(0f, 0.20f), new Vector2(0.52f, 0.045f), 0.02f));
                    break;
                case "path":
                    d = 9f;
                    for (int i = 0; i < 6; i++)
                    {
                        float cy = -0.6f + i * 0.24f;
                        d = Mathf.Min(d, (p - new Vector2(0.3f * Mathf.Sin(cy * BUB_LIFE) + ((i % 2) == 0 ? 0.13f : -0.13f), cy)).magnitude - 0.11f);
                    }
                    break;
                case "shelter":
                    d = Mathf.Min(GSeg(p, new Vector2(-0.62f, 0.02f), new Vector2(0.62f, 0.42f), 0.06f),
                                  GSeg(p, new Vector2(-0.50f, -0.6f), new Vector2(-0.50f, 0.05f), 0.04f));
                    d = Mathf.Min(d, Mathf.Min(GSeg(p, new Vector2(0.50f, -0.6f), new Vector2(0.50f, 0.37f), 0.04f),
                                               GSeg(p, new Vector2(-0.68f, -0.62f), new Vector2(0.68f, -0.62f), 0.03f)));
                    break;
                case "cairn":
                    d = 9f;
                    for (int i = 0; i < 4; i++)
                    {
                        float w = 0.5f - i * 0.11f;
                        d = Mathf.Min(d, GBox(p, new Vector2(0.03f * (i % 2), -0.5f + i * 0.25f),
                                              new Vector2(w, 0.10f), 0.09f));
                    }
                    break;
                default:
                    // Any key without its own case, the empty key included, draws a crossed
                    // outlined square.
                    d = Mathf.Min(GSeg(p, new Vector2(-0.45f, -0.45f), new Vector2(0.45f, 0.45f), 0.05f),
                                  Mathf.Abs(GBox(p, Vector2.zero, new Vector2(0.52f, 0.52f), 0.08f)) - 0.05f);
                    break;
            }
            return d;
        }

        HabitatScreen.CareKind Care
        {
            get
            {
                if (_careI < 0)
                {
                    // An unknown stored id falls back to the first care. The index is read once
                    // and then cached in _careI.
                    int i = Array.IndexOf(CARE_IDS, PS("vale_care", "halo"));
                    _careI = i < 0 ? 0 : i;
                }
                return (CareKind)_careI;
            }
        }
        bool Classic { get { return Care == CareKind.Classic; } }

        void SetCare(int i)
        {
            // Out-of-range input is clamped, not refused. Choosing the current care does nothing
            // and saves nothing.
            i = UnityEngine.Mathf.Clamp(i, 0, CARE_IDS.Length - 1);
            if (i == _careI) return;
            _careI = i;
            PSet("vale_care", CARE_IDS[i]);
            _moreOpen = false;
            // the HALO never sat in the click path but it DRAWS: its "who is here"
            // line and its status led said nothing until the next tap. Stamp it
            // like the other two care faces.
            _haloOpenT = Time.unscaledTime;
            _haloTouchT = _haloOpenT;
            // the wave changed, so the draw sheet must be rebaked for it.
            _sheetTopPx = -1f;
            if (_cam != null) _cam.ResetProjectionMatrix();
            _lensNdcX = _lensNdcY = 0f;
            _conWinY = -1f;
            if (_fx != null) _fx.SelectRing(null, Vector4.one, 1f, 1f);
            Debug.Log("[VALE] THE CARE -> " + CARE_NAMES[i]);
            Guide.Mark("vale.care", CARE_IDS[i]);
        }

        void ClearingTick(float dt)
        {
            if (Classic)
            {
                // The classic care clears any selection ring once and then skips portraits,
                // thoughts and ring work entirely.
                if (_ringFor != -1) { _ringFor = -1; _fx.SelectRing(null, Vector4.one, 1f, 1f); }
                return;
            }
            PortraitsTick();
            ThoughtTick();
            if (_sel >= 0 && _sel < _views.Count && _sel < _run.Residents.Count
                && UiLayout.KB(UiSchema.ValeRing) && _heldIdx < 0 && _carry != _views[_sel])
            {
                if (_ringFor != _sel)
                {
                    // The rarity colour is looked up only when the selection changes, not every
                    // frame.
                    _ringFor = _sel;
                    var rc = ArchiveTheme.Rarity(_run.Residents[_sel].Row.Rarity);
                    _ringCol = new Vector4(rc.r, rc.g, rc.b, 1f);
                }
                _fx.SelectRing(_views[_sel].Pos, _ringCol, UiLayout.K(UiSchema.ValeRingR), 1f);
            }
            else if (_ringFor != -1)
            {
                _ringFor = -1; _fx.SelectRing(null, _ringCol, 1f, 1f);
            }
        }

        // ---- resident portraits: the tank's own stills, lit off-scene, cached ----

        void PortraitsTick()
        {
            // The stills component is made lazily and only once the kit reports ready. Until then
            // no portraits are made.
            if (_stills == null && _kit != null && _kit.Ok)
            {
                // The LOD is OURS and written shut -- Habitat's .parts is shared
                // with the Egg/Dock, so a value slicing leaves of their body is
                // someone else's regression.
                _stills = gameObject.AddComponent<BuddyStills>();
                // At most 16 bodies are kept loaded and one is worked on each frame.
                _stills.MaxLoaded = 16; _stills.PerFrame = 1;
                _stills.Init(_kit, _tune);
                // Worn STONE is a species fact, told what _kit and _tune are told
                // about a body: the village's own bodies WEAR stone, so the Vale's
                // wearer must load them pelted or _stills meshes them and keeps
                // the signature. Default OFF -- the Habitat's Creators own their
                // own look.
                if (_store != null && _store.SpeciesSlot)
                {
                    _stills.LifeOf = sid => Buddies.Cards.SpeciesLook.Of(_store, sid);
                    _stills.LookKey = sid => Buddies.Cards.SpeciesLook.LookKey(_store, sid);
                }
            }
            if (_stills == null) return;
            _stills.Pump();
            for (int i = 0; i < _run.Residents.Count; i++)
            {
                var seed = _run.Residents[i].Seed;
                // A portrait is made once per seed. Seeds that are not ready yet are asked for
                // again on each tick.
                if (_round.ContainsKey(seed)) continue;
                var still = _stills.Get(seed);
                if (still != null) _round[seed] = MakeRound(still);
            }
        }
    }
}
