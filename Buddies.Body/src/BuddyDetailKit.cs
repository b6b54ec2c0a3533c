using UnityEngine;

namespace Buddies.Body
{
    // the render plumbing for the detail look: body look flag, fur shader and shared pattern textures per gene set
    public static class BuddyDetailKit
    {
        public const string FurName = "EvoFur";
        public const float TILES = 0.36f;

        static bool _enabled = true;
        static bool _argsRead;
        static int _key;

        // -body-detail=off|on overrides
        public static bool Enabled
        {
            get { ReadArgs(); return _enabled; }
            // Flipping the flag bumps Key so anything cached against the old look can notice and
            // rebuild.
            set { ReadArgs(); if (_enabled != value) { _enabled = value; _key++; } }
        }

        public static int Key { get { ReadArgs(); return _key; } }

        static void ReadArgs()
        {
            // The command line is read once; a later setter change wins over the argument.
            if (_argsRead) return;
            _argsRead = true;
            try
            {
                foreach (string a in System.Environment.GetCommandLineArgs())
                    if (a.StartsWith("-body-detail=", System.StringComparison.Ordinal))
                        _enabled = !a.EndsWith("off", System.StringComparison.Ordinal);
            }
            catch { }
        }

        // shaders are cached: a null result is never remembered, so a late bundle asset still heals
        static Shader _fur;
        static bool _furTried;
        public static Shader FurShader
        {
            get
            {
                // Once a shader has been found, it is returned without another lookup.
                if (_furTried && _fur != null) return _fur;
                _furTried = true;
                _fur = BuddyLook.Shader(FurName);
                if (_fur != null && !_fur.isSupported)
                {
                    // a GPU that cannot compile the fur is not broken: the coat keeps the live shader
                    Debug.LogError("[BODY] shader BuddyView/EvoFur is not supported on this GPU: the coat keeps the live fur");
                    _fur = null;
                }
                return _fur;
            }
        }

        /// <summary>
        /// Detail draws only when it is enabled and the fur shader exists and is supported.
        /// </summary>
        public static bool Active { get { return Enabled && FurShader != null; } }

        static readonly System.Collections.Generic.Dictionary<BuddyPattern, Texture2D> _tex
            = new System.Collections.Generic.Dictionary<BuddyPattern, Texture2D>();

        // pattern texture: the field as linear grey, opaque
        public static Texture2D TextureOf(BuddyPattern p)
        {
            Texture2D t;
            // A texture destroyed by Unity compares equal to null, so it is rebuilt rather than
            // returned.
            if (_tex.TryGetValue(p, out t) && t != null) return t;
            const int n = 64;
            // Linear colour space so the grey field values reach the shader unchanged; DontSave
            // keeps these textures out of saved scenes.
            t = new Texture2D(n, n, TextureFormat.RGBA32, false, true) { name = "buddy-pattern", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave };
            Color32[] px = new Color32[n * n];
            for (int i = 0; i < px.Length; i++)
            {
                // The field is indexed as 64×64; values are clamped to 0..1, then rounded to a
                // byte.
                byte c = (byte)(Mathf.Clamp01(p.Field[i]) * 255f + 0.5f);
                px[i] = new Color32(c, c, c, 255);
            }
            t.SetPixels32(px);
            // Makes the texture no longer readable, freeing its CPU copy after upload.
            t.Apply(false, true);
            _tex[p] = t;
            return t;
        }

        public static string Summary()
        {
            return "detail " + (Enabled ? "on" : "off") + " shader " + (FurShader != null ? "ok" : "MISSING")
                 + " patterns " + BuddyPattern.CacheCount + " textures " + _tex.Count;
        }
    }
}
