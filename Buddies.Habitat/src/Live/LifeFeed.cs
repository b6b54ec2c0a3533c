/*
 * Write paints the console lines into a CPU pixel buffer and uploads it. Write also records the
 * line count, each line's length and the longest length for Place to read. Place turns that state
 * plus a plane pose, texel size, per-line reveal fractions and alpha into nine quads and the
 * material opacity. Place hides the feed when alpha is too low or Write left no lines, so Write
 * must run before Place can show anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Habitat.Stage;

namespace Buddies.Habitat.Live
{
    // LifeFeed — a small console readout: up to five lines of Vale's 5x7 glyph cells painted
    // into one 160x72 texture, drawn as four corner-tick quads plus one quad per typed line,
    // all in one plane facing the camera. The texture is rewritten only when its words
    // change; nothing allocates in the frame.
    sealed class LifeFeed
    {
        public const int MAXLINES = 5;
        /// <summary>
        /// W and H are texture pixels, CW is the glyph advance (5 lit columns plus a gap), LH is
        /// the line band height, PAD is the margin in texels, and BR is the corner block size in
        /// texels.
        /// </summary>
        public const int W = 160, H = 72, CW = 6, LH = 10, PAD = 7, BR = 8;
        const MeshUpdateFlags FAST = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers
                                   | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontRecalculateBounds;
        /// <summary>
        /// Nine quads: four corner blocks, then one quad per possible line.
        /// </summary>
        const int Q = 9;

        GameObject _go;
        Mesh _mesh;
        Material _mat;
        Texture2D _tex;
        int _lines, _maxLen;
        public bool Busy;
        bool _shown;
        readonly Color32[] _px = new Color32[W * H];
        /// <summary>
        /// Nine quads at four vertices each.
        /// </summary>
        readonly Vector3[] _p = new Vector3[36];
        readonly Vector2[] _uv = new Vector2[36];
        /// <summary>
        /// Per-line character counts written by Write and used by Place to size each reveal.
        /// </summary>
        readonly int[] _len = new int[MAXLINES];

        public LifeFeed(Transform parent, int queue, List<UnityEngine.Object> owned)
        {
            _go = new GameObject("life-fx-feed");
            _go.transform.SetParent(parent, false);
            // The last argument makes the texture linear, and point filtering keeps each glyph
            // pixel crisp.
            _tex = new Texture2D(W, H, TextureFormat.RGBA32, false, true) { name = "life-fx-feed" };
            _tex.filterMode = FilterMode.Point;
            _tex.wrapMode = TextureWrapMode.Clamp;
            owned.Add(_tex);
            _mat = ValeMats.Make("ValeTex", "life-fx-feed", queue, ValeBlend.AddGlow, false, false, CullMode.Off, owned);
            _mat.SetTexture(ValeIds.MainTex, _tex);
            _mat.SetVector(ValeIds.Color, Vector4.one);
            // Opacity stays 0 until Place sets it from alpha.
            _mat.SetFloat(ValeIds.Opacity, 0f);

            _mesh = new Mesh { name = "life-fx-feed" };
            _mesh.MarkDynamic();
            owned.Add(_mesh);
            // Same two-triangle winding per quad as the batch mesh.
            var idx = new int[9 * 6];
            for (int q = 0; q < 9; q++)
            {
                int v = q * 4, i = q * 6;
                idx[i] = v; idx[i + 1] = v + 1; idx[i + 2] = v + 2;
                idx[i + 3] = v; idx[i + 4] = v + 2; idx[i + 5] = v + 3;
            }
            // UV1 is set once to zeros and never touched again.
            _mesh.SetVertices(_p); _mesh.SetUVs(0, _uv); _mesh.SetUVs(1, new Vector4[36]);
            _mesh.SetIndices(idx, MeshTopology.Triangles, 0, false);

            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            var mr = _go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.allowOcclusionWhenDynamic = false;

            // The object stays inactive until Place finds something to show.
            _go.SetActive(false);
        }

        // Repaint the plate: an 11,520-pixel SetPixels32.
        public void Write(string[] lines, Color32[] cols, Color32 frame, Color32 ok)
        {
            // Every pixel is cleared to transparent first, so only lit glyph and tick pixels glow.
            for (int i = 0; i < _px.Length; i++) _px[i] = new Color32(0, 0, 0, 0);
            // Corner ticks, always on.
            for (int t = 0; t < 8; t++) { Dot(0, t, frame); Dot(1, t, frame); Dot(t, 0, frame); Dot(t, 1, frame); }

            // Null input gives zero lines, which makes Place hide the feed.
            _lines = Math.Min(MAXLINES, lines != null ? lines.Length : 0);
            // The longest line counts as at least 1, so the plane never gets zero width.
            _maxLen = 1;
            for (int r = 0; r < _lines; r++)
            {
                string s = lines[r] ?? "";
                // Lines are cut at 26 characters: 26 × 6 = 156 pixels fits inside 160.
                int n = Math.Min(s.Length, 26);
                _len[r] = n;
                if (n > _maxLen) _maxLen = n;
                int base0 = H - 1 - r * LH;     // top row of this line's band
                // A line ending in "OK" draws those two characters in the ok colour.
                bool isOk = n >= 2 && s[n - 2] == 'O' && s[n - 1] == 'K';
                for (int c = 0; c < n; c++)
                {
                    byte[] g = ValeFont.Glyph(s[c]);
                    // Lines without a supplied colour fall back to a fixed light tint.
                    var col = isOk && c >= n - 2 ? ok : (cols != null && r < cols.Length ? cols[r] : new Color32(200, 220, 255, 255));
                    int cx0 = c * CW;
                    for (int y = 0; y < 7; y++)
                        for (int x = 0; x < 5; x++)
                            if ((g[y] & (1 << (4 - x))) != 0) Dot(cx0 + x, base0 - 1 - y, col);
                }
            }
            _tex.SetPixels32(_px);
            // No mipmaps are built, and the pixel data stays readable.
            _tex.Apply(false, false);
        }

        /// <summary>
        /// Writes outside the texture are dropped.
        /// </summary>
        void Dot(int x, int y, Color32 c) { if (x >= 0 && x < W && y >= 0 && y < H) _px[y * W + x] = c; }

        // `center`/`face` place the plane; `typed[r]`/alpha drive the per-line typewriter and
        // the fade.
        public void Place(Vector3 center, Quaternion face, float texel, float[] typed, float alpha)
        {
            // Alpha not above 0.003, including NaN, or no written lines hides the feed and
            // returns.
            if (!(alpha > 0.003f) || _lines == 0) { Hide(); return; }
            if (!_shown) { _go.SetActive(true); _shown = true; }
            // u and v are the plane's right and up axes.
            Vector3 u = face * Vector3.right, v = face * Vector3.up;
            float wW = (_maxLen * CW + 2 * PAD) * texel;     // quad width/height, world units
            float hH = (_lines * LH + 2 * PAD) * texel;
            // o is the plane's top-left corner.
            Vector3 o = center - u * (wW * 0.5f) + v * (hH * 0.5f);
            float br = BR * texel;
            // 8 of 160 pixels is 0.05, and 8 of 72 is 1/9.
            float pu = 0.05f, pv = 1f / 9f;    // uv extent of the 8x8-texel corner tick block
            // R is top-right, L bottom-left and Br bottom-right.
            Vector3 R = o + u * wW, L = o - v * hH, Br = L + u * wW;

            // corner blocks: BL, TL, TR, BR
            Corner(0, L, u * br, v * br, 0f, 0f, pu, pv);
            // The texture holds one tick block at its bottom-left. This corner flips v to mirror
            // it vertically, the next flips both axes and the last flips u.
            Corner(1, o - v * br, u * br, v * br, 0f, pv, pu, 0f);
            Corner(2, R - u * br - v * br, u * br, v * br, pu, pv, 0f, 0f);
            Corner(3, Br - u * br, u * br, v * br, pu, 0f, 0f, pv);

            // typed lines
            for (int r = 0; r < MAXLINES; r++)
            {
                int q = 4 + r;
                // Rows past the written lines or missing typed entries count as unrevealed.
                float t = r < _lines && typed != null && r < typed.Length ? Mathf.Clamp01(typed[r]) : 0f;
                // Any positive fraction shows at least one character. Example: length 20 at 0.3
                // shows ceil(6) = 6 characters.
                int drawn = t <= 0f ? 0 : Mathf.Clamp(Mathf.CeilToInt(_len[r] * t), 1, _len[r]);
                // A hidden line collapses all four vertices to the center, so it covers no pixels.
                if (drawn <= 0) { _p[q*4] = _p[q*4+1] = _p[q*4+2] = _p[q*4+3] = center; continue; }
                Vector3 lo = o + u * (PAD * texel) - v * ((PAD + r * LH) * texel);
                float w = drawn * CW * texel, h = LH * texel;
                int top = H - 1 - r * LH;  // top row of this line's band on the texture
                float u0 = 0f, u1 = (drawn * CW) / (float)W, v0 = (top + 1) / (float)H, v1 = (top + 1 - LH) / (float)H;
                _p[q*4] = lo - v*h; _p[q*4+1] = lo - v*h + u*w; _p[q*4+2] = lo + u*w; _p[q*4+3] = lo;
                _uv[q*4] = new Vector2(u0,v1); _uv[q*4+1] = new Vector2(u1,v1); _uv[q*4+2] = new Vector2(u1,v0); _uv[q*4+3] = new Vector2(u0,v0);
            }
            _mesh.SetVertices(_p, 0, _p.Length, FAST);
            _mesh.SetUVs(0, _uv, 0, _uv.Length, FAST);
            // A loose cube enclosing the plane in any orientation.
            _mesh.bounds = new Bounds(center, new Vector3(wW + hH + 1f, wW + hH + 1f, wW + hH + 1f));
            _mat.SetFloat(ValeIds.Opacity, Mathf.Clamp01(alpha));
        }

        // One corner block: quad q spanning r by u from `o`, sampling uv (ua,va)-(ub,vb).
        void Corner(int q, Vector3 o, Vector3 r, Vector3 u, float ua, float va, float ub, float vb)
        {
            int v = q * 4;
            _p[v] = o; _p[v+1] = o + r; _p[v+2] = o + r + u; _p[v+3] = o + u;
            _uv[v] = new Vector2(ua, va); _uv[v+1] = new Vector2(ub, va); _uv[v+2] = new Vector2(ub, vb); _uv[v+3] = new Vector2(ua, vb);
        }

        /// <summary>
        /// The GameObject is only touched when the shown state actually changes.
        /// </summary>
        public void Hide() { if (_shown) { _go.SetActive(false); _shown = false; } }
        /// <summary>
        /// The texture, mesh and material stay in the owned list.
        /// </summary>
        public void Destroy() { if (_go != null) UnityEngine.Object.Destroy(_go); }
    }
}
