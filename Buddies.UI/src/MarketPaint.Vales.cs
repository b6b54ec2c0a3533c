/*
 * Draws one biome scene, chosen by the key string, onto the canvas c by painting layers from back
 * to front, so within each case a later call covers an earlier one wherever they overlap.
 * Coordinates are pixels in a scene 200 wide, and most cases put the bottom edge at y 108. Helpers
 * such as Tree, Hut, Crystal and Coral place repeated details, and Hash lookups scatter them. The
 * integers passed to Ridge, Stars and Hash are numbered in blocks, such as 31 to 36 for the grand
 * case and 41 to 46 for the abyssal case, so no two cases share one. Keys with no case of their
 * own go to PubVale along with the tint.
 */
using System;

namespace Buddies.UI
{
    // Pixel-art pour les biomes de la place du marché. Composé en
    // COORDONNÉES PIXEL, paramétré par la couleur de teinte.
    public static partial class MarketPaint
    {
        // Les biomes de l'univers de la Vallée ; toute autre clé passe à PubVale.
        static void PaintVale(Cv c, string key, string tint)
        {
            // w is fixed at 200. h comes from the canvas and is used only by the digital case, so
            // that its ground rectangle reaches the bottom edge whatever height the canvas has.
            float w = 200f, h = c.DH;
            // Matching is an exact, case-sensitive string comparison, and a null key goes to the
            // default branch.
            switch (key)
            {
                // The order runs sky, sun, far ridge, hillside, lake, trees and hut, and ends with
                // the foreground grass ridge, so the grass is painted over everything before it.
                case "vale":
                    // Le Grand Récit donné : lac, soleil, et la vallée sous un ciel serein.
                    c.All(VLin(Hx("#173a66"), Hx("#bfe8d6"), 0f, 70f));
                    c.Circle(150, 30, 9f, Hx("#fff2c0"));
                    // The glow uses the same centre, 150,30, as the sun disc, so it forms a halo
                    // around the disc.
                    c.Glow(150, 30, 40f, Hx("#ffe6a0"), 0.55f);
                    // Ridges painted later sit lower in the picture (baselines 60, then 72, then
                    // 98), which makes each later ridge read as nearer.
                    c.Ridge(60f, 9f, 0.022f, 11, Hx("#4f8f98"), 3, 0f);            // lointaine
                    c.Ridge(72f, 7f, 0.035f, 12, VLin(Hx("#4fb06c"), Hx("#2f7a48"), 62f, 90f), 3, 0f); // coteau
                    // The lake's centre y of 92, plus or minus its 6 px vertical radius, gives
                    // exactly 86 to 98, which is the span passed to VLin.
                    c.Ellipse(70f, 92f, 26f, 6f, VLin(Hx("#8fe0f0"), Hx("#3fa0c8"), 86f, 98f), 0f);   // lac
                    c.Ellipse(64, 90, 10f, 1.2f, WHITE.Al(0.5f), 0f);                 // îles-brume
                    Tree(c, 30, 74, 7f, Hx("#2f8a4a")); Tree(c, 44, 78, 5f, Hx("#3fa05a"));
                    Tree(c, 170, 72, 8f, Hx("#2f8a4a")); Tree(c, 184, 77, 5f, Hx("#3a9a55"));
                    Hut(c, 128, 84, 11f, Hx("#d8c8a0"), Hx("#ffcf6a"));
                    c.Ridge(98f, 2f, 0.08f, 13, Hx("#23663c"), 3, 0f);              // herbe au premier plan
                    break;
                case "small":
                    // Le biome humble (la réserve commence quelque part) : un petit val du Grand Récit.
                    c.All(VLin(Hx("#2a1f4a"), Hx("#f0a070"), 0f, 70f));
                    c.Stars(5, 14, 2f, 30f, WHITE);
                    // The coordinate arrays alternate x and y. The f suffix on the first literal
                    // makes the implicitly typed array a float[], and the int literals that follow
                    // convert to float.
                    c.Poly(VLin(Hx("#2f6048"), Hx("#183a2c"), 20f, 108f), new[] { 0f, 18, 30, 34, 62, 70, 80, 108, 0, 108 });
                    // This polygon mirrors the one above it, starting from x 200 instead of 0, so
                    // the two slopes frame the hut in the middle.
                    c.Poly(VLin(Hx("#2f6048"), Hx("#183a2c"), 20f, 108f), new[] { 200f, 14, 168, 36, 136, 72, 118, 108, 200, 108 });
                    c.Ridge(86f, 3f, 0.05f, 21, VLin(Hx("#4a8a52"), Hx("#2c5a3a"), 80f, 108f), 3, 0f);
                    Hut(c, 100, 88, 14f, Hx("#c8a878"), Hx("#ffb84a"));           // petit habitat humble
                    c.Glow(100, 86, 30f, Hx("#ffb050"), 0.45f);
                    // There are six posts, at x 66, 73, 80, 87, 94 and 101. The rail below runs
                    // from 64 to 102, so it overhangs the first post by 2 px and the last by 1 px.
                    for (int i = 0; i < 6; i++) { float lx = 66 + i * 7; c.Line(lx, 92, lx, 99, 1.2f, Hx("#8a6a48")); } // clôture
                    c.Line(64, 94, 102, 94, 0.8f, Hx("#8a6a48"));                     // lisse
                    // The pole ends at y 90, and the lamp disc and its glow sit at y 89, just on
                    // top of it.
                    c.Line(140, 90, 140, 99, 1f, Hx("#5a4a3a"));                      // lanterne
                    c.Circle(140, 89, 1.8f, Hx("#ffd27a"));
                    c.Glow(140, 89, 12f, Hx("#ffc860"), 0.6f);
                    break;
                case "grand":
                    // La réserve nationale : crêtes + forêt + lac + cascade — la démonstration.
                    c.All(VLin(Hx("#2a64b0"), Hx("#a8e0f6"), 0f, 60f));
                    c.Ellipse(40, 18, 18f, 4f, WHITE.Al(0.7f), 0f);
                    c.Ellipse(52, 15, 10f, 4f, WHITE.Al(0.7f), 0f);
                    c.Ellipse(150, 24, 22f, 4f, WHITE.Al(0.6f), 0f);
                    c.Ridge(50f, 14f, 0.03f, 31, VLin(Hx("#8aa6cc"), Hx("#6a86b0"), 34f, 60f), 3, 0.7f);
                    // SnowCaps repeats the ridge's own arguments (31, 50, 14, 0.03) so that the
                    // caps line up with that ridge. If one call changes, the other has to change
                    // with it.
                    SnowCaps(c, 31, 50f, 14f, 0.03f);
                    c.Ridge(60f, 3f, 0.06f, 32, Hx("#3f7f5a"), 3, 0f);              // forêt lointaine
                    c.Ridge(64f, 2f, 0.05f, 33, VLin(Hx("#7ccf6a"), Hx("#4a9a48"), 62f, 108f), 3, 0f);
                    // This ten-point polygon forms the waterfall, which spans x 76 to 112 from y
                    // 62 to the bottom.
                    c.Poly(VLin(Hx("#bfeaff"), Hx("#5fb0e0"), 62f, 108f), new[] { 98f, 62f, 102, 62, 96, 72, 112, 84, 92, 98, 104, 108, 76, 108, 84, 96, 100, 84, 88, 72 });
                    // Each tree's x is 14 + 21·i plus up to Hash·8, and any x between 70 and 120
                    // is skipped to keep trees off the waterfall. For i = 3 with a Hash of 0.5, x
                    // is 81 and the tree is skipped. For i = 5, a Hash of 0.5 gives 123 and the
                    // tree is kept, while a Hash below 0.125 gives less than 120 and the tree is
                    // skipped.
                    for (int i = 0; i < 9; i++) { float tx = 14 + i * 21 + Hash(i, 34) * 8; if (tx > 70 && tx < 120) continue; Tree(c, tx, 70 + Hash(i, 35) * 24, 3 + Hash(i, 36) * 4, Hx("#2f7a3a")); }
                    break;
                case "abyssal":
                    // La cartographie des profondeurs : abyssal sinistre + bioluminescence.
                    c.All(VLin(Hx("#0b4a78"), Hx("#020c1c"), 0f, 108f));
                    // Four light shafts start at rx 30, 76, 122 and 168. Each is 12 px wide at the
                    // top (rx−6 to rx+6) and runs from rx+4 to rx+26 at the bottom, so every shaft
                    // leans right and widens.
                    for (int i = 0; i < 4; i++) { float rx = 30 + i * 46; c.Poly(WHITE.Al(0.07f), new[] { rx - 6f, 0f, rx + 6f, 0f, rx + 26f, 108f, rx + 4f, 108f }); }
                    c.Ridge(94f, 5f, 0.04f, 41, VLin(Hx("#1a3a4a"), Hx("#0a1a24"), 88f, 108f), 3, 0f);
                    for (int i = 0; i < 7; i++)
                    {
                        // Each of the seven stalks rises from y 100 to its own top, which is 50
                        // plus up to 24 from Hash, and is cut into n = 8 segments.
                        float sx = 12 + i * 30 + Hash(i, 42) * 10, top = 50 + Hash(i, 43) * 24; int n = 8;
                        for (int s = 0; s < n; s++)
                        {
                            // top is a float, so dividing by n stays fractional. With a top of 60,
                            // segment 0 runs from y 100 to 95 and segment 7 from 65 to 60.
                            float y1 = 100 - (100 - top) * s / n, y2 = 100 - (100 - top) * (s + 1) / n;
                            // The end x of segment s uses the same sine term as the start x of
                            // segment s+1, so the segments join into one wavy line. The width
                            // narrows from 2.2 at the base to 2.2 − 7·0.18 = 0.94 at the top.
                            c.Line(sx + (float)Math.Sin(s * 0.9f + i) * 2.5f, y1, sx + (float)Math.Sin((s + 1) * 0.9f + i) * 2.5f, y2, 2.2f - s * 0.18f, Hx("#1f7a62"));
                        }
                    }
                    Jelly(c, 64, 34, 7f, Hx("#ff7ad8")); Jelly(c, 140, 46, 5f, Hx("#7af0ff")); Jelly(c, 168, 24, 4f, Hx("#c08aff"));
                    // These are nine bubbles, with x from 20 plus Hash·160 and y from 10 plus
                    // Hash·70, each getting its own size from a third Hash lookup.
                    for (int i = 0; i < 9; i++) c.Ring(20 + Hash(i, 44) * 160, 10 + Hash(i, 45) * 70, 0.8f + Hash(i, 46) * 1.4f, 0.5f, Hx("#aef0ff", 0.7f));
                    break;
                case "crystal":
                    // La réserve cristalline : étoiles + géologie sacrée + cristaux scintillants.
                    c.All(VLin(Hx("#140a34"), Hx("#6a58b8"), 0f, 90f));
                    c.Stars(51, 26, 2f, 60f, WHITE);
                    c.Ridge(82f, 6f, 0.03f, 52, VLin(Hx("#3a2a6a"), Hx("#1a1036"), 76f, 108f), 3, 0f);
                    // The crystal bases sit at y 96 to 100, below the ridge line at 82, and the
                    // crystals are painted after the ridge so they stand in front of it.
                    Crystal(c, 58, 96, 14f, 58, Hx("#8af0ff"), Hx("#4a9ae0"));
                    Crystal(c, 84, 98, 9f, 38, Hx("#d0a0ff"), Hx("#8a5ad0"));
                    Crystal(c, 128, 98, 16f, 66, Hx("#a8f6ff"), Hx("#5ab0f0"));
                    Crystal(c, 152, 100, 8f, 30, Hx("#ffb0f0"), Hx("#c06ad0"));
                    Crystal(c, 26, 100, 7f, 26, Hx("#c0a0ff"), Hx("#7a5ac8"));
                    c.Sparkle(108, 40, 4f, WHITE); c.Sparkle(40, 50, 3f, Hx("#d8f6ff")); c.Sparkle(170, 56, 3f, Hx("#ffd8ff"));
                    break;
                case "volcanic":
                    // La montagne de feu : ciel de braise + cratère + coulée de lave + braises.
                    c.All(VLin(Hx("#1a0608"), Hx("#d0581e"), 0f, 80f));
                    c.Ellipse(90, 18, 30f, 7f, Hx("#3a1a18", 0.7f), 0f);
                    c.Ellipse(120, 10, 26f, 6f, Hx("#3a1a18", 0.6f), 0f);
                    // The cone's base runs from x 40 to 168 at the bottom edge, and its flat
                    // crater rim runs from 90 to 112 at y 34. The glow on the next line sits at
                    // the rim's midpoint, (90 + 112) / 2 = 101.
                    c.Poly(VLin(Hx("#3a1c16"), Hx("#120808"), 30f, 108f), new[] { 40f, 108f, 90, 34, 112, 34, 168, 108 });
                    c.Glow(101, 34, 26f, Hx("#ff8a2a"), 0.9f);
                    // The lava path starts at 100,35, just under the rim, and ends at the bottom
                    // edge. The VLin span of 34 to 108 covers its whole length.
                    c.Path(3.2f, VLin(Hx("#ffd040"), Hx("#ff5a1a"), 34f, 108f), new[] { 100f, 35f, 96, 52, 104, 66, 94, 82, 100, 108 });
                    c.Glow(98, 70, 30f, Hx("#ff6a1a"), 0.4f);
                    // This dark ridge is painted after the lava, so it covers the flow wherever
                    // the two overlap.
                    c.Ridge(98f, 4f, 0.06f, 61, Hx("#0e0606"), 3, 0f);
                    c.Path(0.8f, Hx("#ff7a2a"), new[] { 20f, 104f, 30, 101, 38, 105 }); c.Path(0.8f, Hx("#ff7a2a"), new[] { 150f, 103f, 162, 100, 176, 104 });
                    // There are 18 embers, with x from 70 plus Hash·70 and y from 6 plus Hash·50,
                    // which keeps them in the sky above the crater. Each ember is a tiny disc with
                    // a 3 px glow centred on it.
                    for (int i = 0; i < 18; i++) { float gx = 70 + Hash(i, 62) * 70, gy = 6 + Hash(i, 63) * 50; c.Circle(gx, gy, 0.5f + Hash(i, 64) * 0.7f, Hx("#ffb040")); c.Glow(gx, gy, 3f, Hx("#ff8a2a"), 0.6f); }
                    break;
                case "digital":
                    // Le HUD du monde : grille néon en perspective, ciel qui crépite d'octets.
                    c.All(VLin(Hx("#04081a"), Hx("#16104a"), 0f, 62f));
                    // The ground starts at the horizon, y 62, with a height of h − 62, so it ends
                    // exactly at the canvas bottom.
                    c.Rect(0f, 62f, w, h - 62, VLin(Hx("#120a36"), Hx("#03040e"), 62f, 108f));
                    // There are 14 columns, at x 8 to 190 in steps of 14, with six dashes each.
                    // The Hash index i·9 + s is different for every dash because s never reaches
                    // 9; for example, i = 1, s = 5 gives 14 and i = 2, s = 0 gives 18.
                    for (int i = 0; i < 14; i++) { float sx = 8 + i * 14; for (int s = 0; s < 6; s++) c.Rect(sx, 6 + Hash(i * 9 + s, 71) * 50, 0.8f, 2.2f, Hx("#39ffb0", 0.25f)); }
                    c.Glow(100, 62, 90f, Hx("#ff3ab0"), 0.5f);
                    c.Line(0, 62, w, 62, 1.2f, Hx("#ff6ad0"));
                    // The 21 grid lines start 4 px apart on the horizon around x 100 and end 34 px
                    // apart at the bottom. For j = −10 the line runs from 60 to −240, and for j =
                    // 10 from 140 to 440, so the outer lines leave the frame, which produces the
                    // perspective fan.
                    for (int j = -10; j <= 10; j++) c.Line(100 + j * 4, 62, 100 + j * 34, 108, 0.7f, Hx("#39e0ff", 0.8f));
                    // The row y is 62 + 46·t², so squaring t crowds the rows toward the horizon: i
                    // = 1 gives 62.7, i = 4 gives 73.5 and i = 7 gives 97.2. Alpha rises from
                    // 0.325 to 0.775. Because i stops at 7, no row is drawn at 108.
                    for (int i = 1; i < 8; i++) { float t = i / 8f, y = 62f + 46 * t * t; c.Line(0, y, w, y, 0.6f, Hx("#39e0ff", 0.25f + 0.6f * t)); }
                    WireCube(c, 46, 36, 10f, Hx("#39e0ff")); WireCube(c, 150, 28, 14f, Hx("#ff6ad0")); WireCube(c, 118, 46, 6f, Hx("#a8ffea"));
                    break;
                case "trench":
                    // Les abysses : faille noire + cheminées chaudes et bulles.
                    c.All(VLin(Hx("#1e6a9a"), Hx("#03101e"), 0f, 108f));
                    c.Glow(100, 104, 60f, Hx("#ff7a3a"), 0.75f);
                    c.Glow(84, 100, 30f, Hx("#3af0ff"), 0.6f);
                    // The left wall's inner edge reaches x 80 at the bottom and the right wall's
                    // reaches 120, which leaves a 40 px floor for the three vents at 84, 94 and
                    // 108.
                    c.Poly(VLin(Hx("#2e5a7e"), Hx("#0a1a2a"), 0f, 108f), new[] { 0f, 30, 30, 34, 52, 50, 62, 70, 72, 92, 80, 108, 0, 108 });
                    c.Poly(VLin(Hx("#2e5a7e"), Hx("#0a1a2a"), 0f, 108f), new[] { 200f, 26, 172, 32, 152, 48, 140, 70, 128, 92, 120, 108, 200, 108 });
                    // The fissure paths reuse vertices of the two wall polygons (30,34 to 62,70
                    // and 172,32 to 140,70), so the cracks follow the wall edges.
                    c.Path(0.8f, Hx("#3a6a8a", 0.7f), new[] { 30f, 34f, 52, 50, 62, 70 }); c.Path(0.8f, Hx("#3a6a8a", 0.7f), new[] { 172f, 32f, 152, 48, 140, 70 }); // fissures
                    Vent(c, 94, 108, Hx("#ff8a3a")); Vent(c, 108, 108, Hx("#ffb040")); Vent(c, 84, 108, Hx("#3af0ff"));
                    // The bubble x is 90 plus Hash·22, which keeps the column over the vents.
                    for (int i = 0; i < 10; i++) c.Ring(90 + Hash(i, 81) * 22, 30 + Hash(i, 82) * 66, 0.7f + Hash(i, 83), 0.45f, Hx("#bff4ff", 0.7f));
                    break;
                case "coral":
                    // Le récif de toutes les eaux : eau de corail turquoise + coraux et poissons.
                    c.All(VLin(Hx("#3ad0d0"), Hx("#0a4a66"), 0f, 108f));
                    for (int i = 0; i < 3; i++) { float rx = 40 + i * 60; c.Poly(WHITE.Al(0.08f), new[] { rx - 5f, 0f, rx + 5f, 0f, rx + 18f, 80f, rx, 80f }); } // rais de soleil
                    // The left reef steps down in three terraces with tops at 44, 60 and 76 and
                    // widths of 60, 84 and 112. Each VLin starts at its own terrace's top.
                    c.Poly(VLin(Hx("#d8a898"), Hx("#a87a78"), 40, 108), new[] { 0f, 44, 60, 44, 60, 60, 0, 60 });
                    c.Poly(VLin(Hx("#c89a8a"), Hx("#966a6a"), 56, 108), new[] { 0f, 60, 84, 60, 84, 76, 0, 76 });
                    c.Poly(VLin(Hx("#b88a80"), Hx("#7a5a5e"), 72, 108), new[] { 0f, 76, 112, 76, 112, 108, 0, 108 });
                    c.Poly(VLin(Hx("#d8a898"), Hx("#a87a78"), 40, 108), new[] { 200f, 50, 150, 50, 150, 70, 200, 70 });
                    c.Poly(VLin(Hx("#b88a80"), Hx("#7a5a5e"), 66, 108), new[] { 200f, 70, 128, 70, 128, 108, 200, 108 });
                    c.Ellipse(124, 100, 30f, 6f, VLin(Hx("#f0ffff"), Hx("#a8e8f0"), 94f, 106f), 0f);   // coquillage
                    c.Ellipse(118, 98, 12f, 1.2f, WHITE.Al(0.7f), 0f);
                    // Each coral's y equals the top of the ledge it stands on, and its x falls
                    // inside that ledge, as in 16 and 40 on the 60-wide ledge at 44. Moving a
                    // ledge means moving its corals too.
                    Coral(c, 16, 44, Hx("#ff7aa8")); Coral(c, 40, 44, Hx("#ffa04a")); Coral(c, 30, 60, Hx("#b06cff"));
                    Coral(c, 66, 60, Hx("#ff6a8a")); Coral(c, 56, 76, Hx("#ffb84a")); Coral(c, 90, 76, Hx("#ff7ad0"));
                    Coral(c, 170, 50, Hx("#ff8ab0")); Coral(c, 186, 50, Hx("#c08aff")); Coral(c, 150, 70, Hx("#ffa060"));
                    Fish(c, 110, 30, 3f, Hx("#ffd23f")); Fish(c, 124, 36, 2.4f, Hx("#ffd23f")); Fish(c, 70, 24, 2.6f, Hx("#7af0ff"));
                    break;
                case "glass":
                    // Le ciel de verre : bleu opalescent pâlissant + vitraux lumineux.
                    c.All(VLin(Hx("#bfe4ff"), Hx("#ffe4f0"), 0f, 60f));
                    c.Poly(VLin(Hx("#9aa8d8"), Hx("#5a6a9a"), 10f, 108f), new[] { 0f, 10, 26, 14, 40, 40, 46, 108, 0, 108 });
                    c.Poly(VLin(Hx("#9aa8d8"), Hx("#5a6a9a"), 10f, 108f), new[] { 200f, 6, 176, 12, 160, 38, 154, 108, 200, 108 });
                    // The nave spans x 40 to 160 and y 70 to 108, and the panes drawn next overlap
                    // its top edge.
                    c.Rect(40f, 70f, 120f, 38f, VLin(Hx("#dce8f4"), Hx("#a8b8d0"), 70f, 108f));           // nef de la cathédrale
                    Pane(c, 56, 54, 18f, 26f); Pane(c, 82, 60, 22f, 22f); Pane(c, 116, 52, 16f, 30f); Pane(c, 132, 64, 20f, 20f);
                    Pane(c, 70, 74, 26f, 22f); Pane(c, 108, 80, 18f, 20f);
                    c.Glow(100, 92, 14f, Hx("#ffd890"), 0.7f); c.Ellipse(100, 94, 4f, 1.2f, Hx("#fff0c0"), 0f);   // cierge
                    break;
                case "geode":
                    // La sphère creuse : une masse géodique avec sa douille cristalline éclatée.
                    c.All(VLin(Hx("#1a1028"), Hx("#0a0612"), 0f, 108f));
                    // These are three ellipses on one centre, each smaller than the last. Each one
                    // overdraws the middle of the one before it and leaves an outer band: 8 px of
                    // rind and then 5 px of light shell.
                    c.Ellipse(100, 30, 104f, 92f, Hx("#4a3a40"), 0f);
                    c.Ellipse(100, 30, 96f, 84f, Hx("#e8e0f0"), 0f);
                    c.Ellipse(100, 30, 91f, 79f, VLin(Hx("#5a2a9a"), Hx("#2a1050"), 0f, 108f), 0f);
                    for (int i = 0; i < 40; i++)
                    {
                        // i / 39.0 spreads the 40 angles from 0.05π for i = 0 to exactly 0.95π for
                        // i = 39. Because sin is positive there, every spike base lies on the
                        // lower arc. The radius of 88, squashed by 0.88 to 77.4 vertically, stays
                        // just inside the 91 by 79 interior.
                        float ang = (float)(Math.PI * (0.05 + 0.9 * i / 39.0)), bx = 100 + (float)Math.Cos(ang) * 88, by = 30 + (float)Math.Sin(ang) * 88 * 0.88f;
                        // The tip is moved inward along the same angle by len, which is 10 plus up
                        // to 12 from Hash, so every spike points toward the centre.
                        float len = 10f + Hash(i, 91) * 12f, tx = 100 + (float)Math.Cos(ang) * (88 - len), ty = 30 + (float)Math.Sin(ang) * (88 - len) * 0.88f;
                        // This is the direction perpendicular to the radius, 3.2 px long, so each
                        // spike is a triangle with a base 6.4 px wide.
                        float px = -(float)Math.Sin(ang) * 3.2f, py = (float)Math.Cos(ang) * 3.2f;
                        // The colour cycles through three shades by i % 3, so neighbouring spikes
                        // always differ.
                        Ink ci = (i % 3 == 0) ? Hx("#c08aff") : (i % 3 == 1) ? Hx("#9a5ae0") : Hx("#e0b8ff");
                        c.Poly(ci, new[] { bx - px, by - py, tx, ty, bx + px, by + py });
                    }
                    c.Ellipse(62, 70, 7f, 5f, Hx("#0e0618"), 0f); c.Ellipse(140, 66, 6f, 4.5f, Hx("#0e0618"), 0f); c.Ellipse(100, 92, 9f, 5f, Hx("#0e0618"), 0f);
                    c.Glow(100, 50, 50f, Hx("#b07af0"), 0.35f); c.Sparkle(80, 50, 3f, WHITE); c.Sparkle(124, 58, 2.5f, WHITE);
                    break;
                case "magma":
                    // Le Magma : voûte braise→cendrée, chambre lac de lave, amas de scories.
                    c.All(VLin(Hx("#0e0608"), Hx("#4a1a10"), 0f, 70f));
                    c.Ellipse(60, 26, 28f, 9f, Hx("#5a4a48", 0.45f), 0f); c.Ellipse(140, 18, 36f, 8f, Hx("#5a4a48", 0.4f), 0f);
                    c.Ridge(60f, 8f, 0.04f, 101, Hx("#1a0e0c"), 3, 0.6f);
                    // The radial fill shares the ellipse's centre of 100,86, and its radius of 90
                    // nearly matches the 92 px horizontal half-width.
                    c.Ellipse(100, 86, 92f, 18f, Rad(Hx("#ffe080"), Hx("#ff4a10"), 100, 86, 90), 0f);
                    c.Glow(100, 84, 90f, Hx("#ff7a2a"), 0.6f);
                    // The scoria blobs are painted after the lake and its glow, so they sit on top
                    // of the lava.
                    c.Poly(Hx("#2a1210"), new[] { 70f, 82, 80, 80, 84, 85, 74, 87 }); c.Poly(Hx("#2a1210"), new[] { 120f, 88, 132, 86, 136, 91, 124, 92 });
                    c.Poly(Hx("#2a1210"), new[] { 96f, 76, 104, 75, 106, 79, 98, 80 });
                    c.Poly(Hx("#0c0606"), new[] { 0f, 72, 20, 74, 34, 92, 26, 108, 0, 108 }); c.Poly(Hx("#0c0606"), new[] { 200f, 70, 180, 76, 168, 96, 176, 108, 200, 108 });
                    c.Poly(Hx("#0c0606"), new[] { 40f, 108, 70, 100, 130, 102, 160, 108 });
                    break;
                case "cinder":
                    // La plaine de cendre : anthracite→peche + cratères éteints.
                    c.All(VLin(Hx("#3a2438"), Hx("#f0a060"), 0f, 58f));
                    c.Ridge(54f, 5f, 0.03f, 111, Hx("#6a4a50"), 3, 0f);
                    c.Ridge(58f, 2f, 0.05f, 112, VLin(Hx("#7a6460"), Hx("#4a3c3a"), 56f, 108f), 3, 0f);
                    Crater(c, 46, 74, 22f, 6f); Crater(c, 132, 68, 16f, 4.5f); Crater(c, 104, 92, 30f, 8f); Crater(c, 172, 88, 14f, 4f);
                    // There are 14 pebbles, with x from Hash·200 across the full width and y from
                    // 62 to 106, below the ridges.
                    for (int i = 0; i < 14; i++) c.Circle(Hash(i, 113) * 200, 62 + Hash(i, 114) * 44, 0.8f + Hash(i, 115), Hx("#2a2020"));
                    break;
                case "latency":
                    // La Latence : soleil couchant au-dessus d'un versant corail et d'aiguilles de roche.
                    {
                        // The braces give this case its own scope. Case sections share the switch
                        // block's scope, and sx is also declared inside loops in the abyssal and
                        // digital cases, so a switch-level sx would conflict with those
                        // declarations.
                        c.All(VLin(Hx("#1a0630"), Hx("#ff7a5a"), 0f, 66f));
                        c.Stars(121, 10, 2f, 26f, WHITE);
                        float sx = 140, sy = 46, sr = 20f;
                        // Fill walks the bounding square of the sun, 120 to 166 by 26 to 66, and
                        // the callback returns 0.45 inside the 20 px circle and 0 outside it.
                        // Pixel 150,46 gives 100 ≤ 400 and is inside, while corner 160,66 gives
                        // 800 and is outside. The VLin span of 26 to 66 matches the disc's height.
                        c.Fill(sx - sr, sy - sr, sx + sr, sy + sr, VLin(Hx("#ffe060"), Hx("#ff4a9a"), sy - sr, sy + sr), (px, py) => { float dx = px - sx, dy = py - sy; return (dx * dx + dy * dy <= sr * sr) ? 0.45f : 0f; });
                        c.Ridge(64f, 6f, 0.025f, 122, Hx("#b0583a"), 3, 0f);                                       // versant montagne
                        // The small peak's apex is at 46,44. The line rises from that apex to 36,
                        // and the dark disc at 35 sits on top of the line.
                        c.Poly(Hx("#c86a42"), new[] { 20f, 66, 46, 44, 74, 66 }); c.Line(46, 44, 46, 36, 0.9f, Hx("#2a0a20")); c.Circle(46, 35, 2.4f, Hx("#2a0a20"));
                        c.Ridge(76f, 5f, 0.03f, 123, VLin(Hx("#e8985a"), Hx("#a8583a"), 70f, 108f), 3, 0f);
                        c.Ridge(92f, 6f, 0.022f, 124, VLin(Hx("#f0b070"), Hx("#c06a40"), 86f, 108f), 3, 0f);
                        Spike(c, 90, 80f, 3f, 26f); Spike(c, 100, 84f, 2f, 16f); Spike(c, 176, 92f, 3.4f, 30f); Spike(c, 16, 96f, 2.4f, 20f);
                    }
                    break;
                case "fragments":
                    // Le Village Fragmenté : l'âme de la Vallée dispersée en îles dans la nue.
                    c.All(VLin(Hx("#04061a"), Hx("#1a1a48"), 0f, 108f));
                    c.Stars(131, 40, 0f, 108f, WHITE);
                    c.Glow(150, 30, 60f, Hx("#7a4aff"), 0.25f); c.Glow(40, 80, 50f, Hx("#3ad0ff"), 0.18f);
                    // Each bridge ends near an island's rim, and its glow sits at the midpoint:
                    // (56 + 100) / 2 and (50 + 70) / 2 give 78,60, and the next bridge gives
                    // 138,56 the same way.
                    c.Line(56, 50, 100, 70, 1.2f, Hx("#7af0ff")); c.Glow(78, 60, 16f, Hx("#7af0ff"), 0.4f);
                    c.Line(118, 70, 158, 42, 1.2f, Hx("#7af0ff")); c.Glow(138, 56, 16f, Hx("#7af0ff"), 0.4f);
                    c.Line(30, 50, 22, 84, 1f, Hx("#a8fff0", 0.8f));
                    Island(c, 40, 50, 18f, Hx("#4ad08a")); Island(c, 108, 70, 14f, Hx("#5ae09a")); Island(c, 166, 42, 16f, Hx("#4ad08a"));
                    Island(c, 20, 86, 8f, Hx("#3ab07a")); Island(c, 180, 92, 6f, Hx("#3ab07a"));
                    break;
                case "jungle":
                    // La jungle : une canopée de verts, un ravin et un pont de corde.
                    c.All(VLin(Hx("#6ad0a0"), Hx("#1a5a3a"), 0f, 50f));
                    // The darker canopy layer is painted first, so the lighter circles on the next
                    // line sit over it.
                    for (int i = 0; i < 26; i++) c.Circle(Hash(i, 141) * 200, 4 + Hash(i, 142) * 30, 8f + Hash(i, 143) * 10f, Hx("#1f5a34"));
                    for (int i = 0; i < 26; i++) { float lx = Hash(i, 144) * 200; c.Circle(lx, 20 + Hash(i, 145) * 30, 7f + Hash(i, 146) * 9f, Hx("#2a7a40")); }
                    // Only 108f is a float literal, but one float is enough to make the whole
                    // array a float[].
                    c.Poly(VLin(Hx("#0c2a1a"), Hx("#020806"), 40f, 108f), new[] { 84, 40, 116, 40, 108f, 108f, 92, 108 });
                    // The two banks end at 86 to 90 on the left and 110 to 114 on the right, which
                    // leaves the ravine open between them.
                    c.Poly(Hx("#3a8a48"), new[] { 0f, 54, 86, 50, 90, 108, 0, 108 }); c.Poly(Hx("#3a8a48"), new[] { 200f, 54f, 114, 50, 110, 108, 200, 108 });
                    // Bushes with x between 76 and 124 are skipped so the ravine and the bridge
                    // stay clear.
                    for (int i = 0; i < 18; i++) { float lx = Hash(i, 147) * 200; if (lx > 76 && lx < 124) continue; c.Circle(lx, 52 + Hash(i, 148) * 8, 5f + Hash(i, 149) * 5f, Hx("#5ab05a")); }
                    // The 13 planks span x 80 to 120, and their y is 52 + 8·sin(πt): 52 at both
                    // ends and 60 at t = 0.5, which makes the bridge sag. Each plank is 2.2 wide
                    // and centred on cx2.
                    for (int i = 0; i <= 12; i++) { float t = i / 12f, cx2 = 80 + 40 * t, cy = 52 + 8 * (float)Math.Sin(Math.PI * t); c.Rect(cx2 - 1.1f, cy, 2.2f, 2.4f, Hx("#a8783a")); }
                    // The rope runs from 49 at the ends to 56 in the middle, so it sags along with
                    // the planks but stays above them.
                    c.Path(0.6f, Hx("#d0b080"), new[] { 80f, 49, 90, 54, 100, 56, 110, 54, 120, 49 });
                    for (int i = 0; i < 7; i++) { float vx = 10 + i * 30 + Hash(i, 150) * 10; c.Path(0.8f, Hx("#2a7a3a"), new[] { vx, 30f, vx + 2, 40, vx - 1, 50, vx + 1, 58 }); }
                    break;
                case "summit":
                    // Le sommet : le ciel le plus haut + pic enneigé + mer de nuages.
                    c.All(VLin(Hx("#2a6ac8"), Hx("#bfe6ff"), 0f, 100f));
                    c.Circle(40, 22, 8f, Hx("#fff6d0")); c.Glow(40, 22, 30f, Hx("#fff0b0"), 0.5f);
                    // The mountain's apex is at 100,16, and the shadow, snow cap and flag that
                    // follow all reuse that point.
                    c.Poly(VLin(Hx("#6a7a9a"), Hx("#3a4a6a"), 20f, 108f), new[] { 100f, 16, 180, 108, 20, 108 });
                    c.Poly(Hx("#2e3c5a", 0.6f), new[] { 100f, 16, 180, 108, 120, 108, 104, 60 });
                    c.Poly(Hx("#f4f8ff"), new[] { 100f, 16, 116, 40, 108, 37, 102, 44, 94, 38, 86, 42 });
                    c.Poly(Hx("#c8d8ee"), new[] { 100f, 16, 116, 40, 108, 37, 104, 26 });
                    // The pole rises from the peak at 16 to 7, and the pennant is a triangle hung
                    // from the pole's top.
                    c.Line(100, 16, 100, 7, 0.8f, Hx("#3a2a2a")); c.Poly(Hx("#ff4a5a"), new[] { 100f, 7f, 108, 9.5f, 100, 12 });
                    c.Ellipse(30, 88, 34f, 8f, WHITE.Al(0.85f), 0f); c.Ellipse(80, 96, 40f, 9f, WHITE.Al(0.9f), 0f);
                    c.Ellipse(150, 90, 38f, 8f, WHITE.Al(0.85f), 0f); c.Ellipse(190, 98, 30f, 8f, WHITE.Al(0.9f), 0f);
                    break;
                // Any key not handled above, including null, goes to PubVale, and this is the only
                // place the tint is used.
                default: PubVale(c, key, tint); break;
            }
        }
    }
}
