/*
 * Collects many quads into one dynamic mesh that is refilled every frame. Begin clears the quad
 * count and the running bounds. Each Bill or Ribbon call claims the next quad slot through Take,
 * writes its four vertices into parallel arrays and widens the bounds through Grow. End uploads
 * the arrays, rewriting the index buffer only after a capacity change or an empty frame. It also
 * kills leftover quads from the previous upload and switches the renderer on or off. A frame must
 * run Begin, then any fills, then End.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Habitat.Stage;

namespace Buddies.Habitat.Live
{
    // LifeBatch — many dynamic billboard quads in one mesh, ONE draw call, drawn through a
    // Vale mat sharing the particle atlas. Per vertex: uv0 = (cornerOffset.xy, sizePx, shape)
    // and uv1 = (par, 1, 0, 0). A dead/empty corner carries size 0, which the shader clips.
    // The mesh is allocated at a fixed capacity and grown by doubling ONLY when a frame needs
    // more; the index buffer changes only then, so the full rebuild stays off the hot path.
    sealed class LifeBatch
    {
        /// <summary>
        /// These values are written into uv0.w of every corner of a quad, so they select per quad
        /// what the shader draws.
        /// </summary>
        public const float SHAPE_PIXEL = 0f, SHAPE_SOFT = 1f, SHAPE_GLYPH = 3f,
                           SHAPE_GLINT = 4f, SHAPE_RIBBON = 5f;

        /// <summary>
        /// Vertex-only uploads can skip validation and bounds recalculation because the index
        /// buffer is unchanged and End assigns the bounds itself.
        /// </summary>
        const MeshUpdateFlags FAST = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers
                                   | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontRecalculateBounds;
        /// <summary>
        /// Every unused quad gets this in uv0, so its size field is 0.
        /// </summary>
        static readonly Vector4 DEAD = new Vector4(0, 0, 0, 1);

        GameObject _go;
        Mesh _mesh;
        Material _mat;
        MeshRenderer _mr;
        /// <summary>
        /// Parallel vertex arrays with four entries per quad slot, plus six indices per slot.
        /// </summary>
        Vector3[] _p; Color32[] _c; Vector4[] _u0, _u1; int[] _idx;
        /// <summary>
        /// _cap is the number of allocated quad slots, _n is the number of slots filled since
        /// Begin, and _nUp is the slot count sent at the last non-empty End.
        /// </summary>
        int _cap, _n, _nUp;
        /// <summary>
        /// _rebuild forces a full mesh reset on the next End, _used records that a slot was claimed
        /// since Begin, and _on mirrors the renderer's enabled state so it is only set on change.
        /// </summary>
        bool _rebuild, _used, _on;
        Vector3 _min, _max;

        public int Count { get { return _n; } }
        public int Capacity { get { return _cap; } }

        public LifeBatch(Transform parent, string name, Texture2D atlas, int queue, int cap, List<UnityEngine.Object> owned)
        {
            // Capacity never drops below 16 quads, so a requested cap of 0 becomes 16.
            _cap = Mathf.Max(16, cap);
            _go = new GameObject(name);
            _go.transform.SetParent(parent, false);
            _mesh = new Mesh { name = name };
            _mesh.MarkDynamic();
            // The mesh and material go into the caller's owned list, and Destroy does not release
            // them.
            owned.Add(_mesh);
            _mat = ValeMats.Make("ValeWildsFx", name, queue, ValeBlend.AddGlow, true, false, CullMode.Off, owned);
            _mat.SetFloat(ValeIds.Mode, 1f);
            _mat.SetFloat(ValeIds.Opacity, 1f);
            _mat.SetVector(ValeIds.Color, Vector4.one);
            if (atlas != null) _mat.SetTexture(ValeIds.MainTex, atlas);
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _mr = _go.AddComponent<MeshRenderer>();
            _mr.sharedMaterial = _mat;
            _mr.shadowCastingMode = ShadowCastingMode.Off;
            _mr.receiveShadows = false;
            _mr.lightProbeUsage = LightProbeUsage.Off;
            _mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _mr.allowOcclusionWhenDynamic = false;

            // The first End must upload indices, so the constructor sets _rebuild.
            Alloc(_cap, false);
            _rebuild = true;
            // The renderer stays off until an End sees at least one quad.
            _mr.enabled = false;
            _on = false;
        }

        /// <summary>
        /// Allocates arrays for cap quads. With keep set, it copies the old vertex data and marks
        /// the new tail DEAD. It then rebuilds the index buffer with triangles (0,1,2) and (0,2,3)
        /// per quad. Example: 16 to 32 quads keeps 64 vertices, kills vertices 64 to 127 and writes
        /// 192 indices.
        /// </summary>
        void Alloc(int cap, bool keep)
        {
            int v = cap * 4;
            var p = new Vector3[v]; var c = new Color32[v]; var u0 = new Vector4[v]; var u1 = new Vector4[v];
            int kept = 0;
            if (keep && _p != null)
            {
                // Growth only doubles, so this equals the old array length.
                kept = Math.Min(_p.Length, v);
                Array.Copy(_p, p, kept); Array.Copy(_c, c, kept); Array.Copy(_u0, u0, kept); Array.Copy(_u1, u1, kept);
            }
            for (int i = kept; i < v; i++) u0[i] = DEAD;
            _p = p; _c = c; _u0 = u0; _u1 = u1;
            _idx = new int[cap * 6];
            for (int i = 0; i < cap; i++)
            {
                int v0 = i * 4, id = i * 6;
                _idx[id + 0] = v0; _idx[id + 1] = v0 + 1; _idx[id + 2] = v0 + 2;
                _idx[id + 3] = v0; _idx[id + 4] = v0 + 2; _idx[id + 5] = v0 + 3;
            }
            _cap = cap;
        }

        public void Begin()
        {
            _n = 0; _used = false;
            // Sentinel extremes let the first Grow replace both corners.
            _min = new Vector3(1e9f, 1e9f, 1e9f); _max = new Vector3(-1e9f, -1e9f, -1e9f);
        }

        int Take()
        {
            // Full capacity doubles the arrays, and the changed vertex count needs new indices, so
            // the next End does a full rebuild.
            if (_n >= _cap) { Alloc(_cap * 2, true); _rebuild = true; }
            _used = true;
            return _n++;
        }

        /// <summary>
        /// Widens the axis-aligned bounds by a cube of half-side r around p.
        /// </summary>
        void Grow(Vector3 p, float r)
        {
            if (p.x - r < _min.x) _min.x = p.x - r; if (p.y - r < _min.y) _min.y = p.y - r; if (p.z - r < _min.z) _min.z = p.z - r;
            if (p.x + r > _max.x) _max.x = p.x + r; if (p.y + r > _max.y) _max.y = p.y + r; if (p.z + r > _max.z) _max.z = p.z + r;
        }

        // A world-space point sprite: four corners with the same center; the vertex shader
        // expands each into a size*size-px quad facing the camera.
        public void Bill(Vector3 at, float size, float shape, float par, Color32 col)
        {
            // Near-invisible colour and zero, negative or NaN size return before Take, so no slot
            // is used.
            if (col.a < 2 || !(size > 0f)) return;
            int v = Take() * 4;
            _p[v] = at; _p[v + 1] = at; _p[v + 2] = at; _p[v + 3] = at;
            _c[v] = col; _c[v + 1] = col; _c[v + 2] = col; _c[v + 3] = col;
            _u0[v]     = new Vector4(-1, -1, size, shape);
            _u0[v + 1] = new Vector4( 1, -1, size, shape);
            _u0[v + 2] = new Vector4( 1,  1, size, shape);
            _u0[v + 3] = new Vector4(-1,  1, size, shape);
            var pal = new Vector4(par, 1, 0, 0);
            _u1[v] = pal; _u1[v + 1] = pal; _u1[v + 2] = pal; _u1[v + 3] = pal;
            // The bounds are padded by 1.5 times size, so size 2 reaches ±3 on every axis around
            // the center.
            Grow(at, size * 1.5f);
        }

        // A flat ribbon quad through four points, authored in world space.
        public void Ribbon(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Color32 c0, Color32 c1)
        {
            // The quad is skipped only when both edge colours are near-transparent.
            if (c0.a < 2 && c1.a < 2) return;
            int v = Take() * 4;
            _p[v] = p0; _p[v + 1] = p1; _p[v + 2] = p2; _p[v + 3] = p3;
            // Vertices 0 and 3 take c0 and vertices 1 and 2 take c1, so the colour runs across the
            // quad as uv0.x goes from 0 to 1.
            _c[v] = c0; _c[v + 1] = c1; _c[v + 2] = c1; _c[v + 3] = c0;
            _u0[v]     = new Vector4(0, -1, 0, SHAPE_RIBBON);
            _u0[v + 1] = new Vector4(1, -1, 0, SHAPE_RIBBON);
            _u0[v + 2] = new Vector4(1,  1, 0, SHAPE_RIBBON);
            _u0[v + 3] = new Vector4(0,  1, 0, SHAPE_RIBBON);
            var pal = new Vector4(0f, 1f, 0, 0);
            _u1[v] = pal; _u1[v + 1] = pal; _u1[v + 2] = pal; _u1[v + 3] = pal;
            // Only the diagonal corners p0 and p2, padded by 0.05, widen the bounds.
            Grow(p0, 0.05f); Grow(p2, 0.05f);
        }

        public void End()
        {
            // In an empty frame the renderer turns off. Every uploaded quad is killed and a full
            // rebuild is flagged so the next non-empty End resends everything.
            if (!_used || _n == 0)
            {
                if (_on) { _mr.enabled = false; _on = false; }
                if (_nUp > 0)
                {
                    for (int i = 0; i < _nUp * 4; i++) _u0[i] = DEAD;
                    _nUp = 0; _rebuild = true;
                }
                return;
            }
            // Quads sent last time past this frame's count are killed. For example, with _nUp 10
            // and _n 7, quads 7 to 9 become DEAD.
            for (int i = _n; i < _nUp; i++)
            {
                int k = i * 4;
                _u0[k] = DEAD; _u0[k + 1] = DEAD; _u0[k + 2] = DEAD; _u0[k + 3] = DEAD;
            }
            // The whole capacity is uploaded, not just _n quads, because the index buffer always
            // covers every slot.
            int n = _cap * 4;
            if (_rebuild)
            {
                _mesh.Clear();
                // 16-bit indices address at most 65,535 vertices, so 16,384 quads (65,536
                // vertices) switch to 32-bit.
                _mesh.indexFormat = n > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                _mesh.SetVertices(_p, 0, n); _mesh.SetColors(_c, 0, n);
                _mesh.SetUVs(0, _u0, 0, n); _mesh.SetUVs(1, _u1, 0, n);
                // The last argument skips bounds calculation because the bounds are assigned just
                // below.
                _mesh.SetIndices(_idx, MeshTopology.Triangles, 0, false);
                _rebuild = false;
            }
            else
            {
                _mesh.SetVertices(_p, 0, n, FAST); _mesh.SetColors(_c, 0, n, FAST);
                _mesh.SetUVs(0, _u0, 0, n, FAST); _mesh.SetUVs(1, _u1, 0, n, FAST);
            }
            var ext = _max - _min;
            // Each axis is at least 0.5 wide, so a single billboard never yields a zero-sized box.
            _mesh.bounds = new Bounds((_min + _max) * 0.5f,
                new Vector3(Mathf.Max(0.5f, ext.x), Mathf.Max(0.5f, ext.y), Mathf.Max(0.5f, ext.z)));
            _nUp = _n;
            if (!_on) { _mr.enabled = true; _on = true; }
        }

        /// <summary>
        /// Hide only turns the renderer off and resets the count; the mesh data and _nUp stay, so a
        /// later empty End still kills the old quads.
        /// </summary>
        public void Hide()
        {
            _n = 0; _used = false;
            if (_on) { _mr.enabled = false; _on = false; }
        }

        /// <summary>
        /// Only the GameObject is destroyed here; the mesh and material stay in the owned list
        /// passed to the constructor.
        /// </summary>
        public void Destroy() { if (_go != null) UnityEngine.Object.Destroy(_go); }
    }
}
