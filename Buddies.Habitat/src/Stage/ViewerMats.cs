/*
 * Creates the vale's materials and caches shader property ids. Shader loads shaders by name from
 * Resources, caches them, and records in Missing the names that fail to load. Make and Plain build
 * a material on that shader, or on Unity's error shader when it is absent, set its render queue
 * and add it to the caller's owned list. Make also sets blend factors through SetBlend, plus
 * depth, cull, fog and bloom floats. ValeIds resolves each property name to an int id once, at
 * class initialisation.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Habitat.Stage
{
    // Shader and material registry for the vale. The render queues fix
    // the draw order: opaque first, then dome, void, atmosphere, windows,
    // grid, glows, motes, walls and finally text.
    public static class ValeMats
    {
        /// <summary>
        /// Unity draws lower queues first. 2000 is the standard geometry queue; queues above 2500
        /// count as transparent and are sorted back to front within a queue. QDomeStars (2601)
        /// sorts between QDome and QVoidNeb, even though it is declared after the void queues.
        /// </summary>
        public const int QOpaque = 2000;
        public const int QDome = 2600;
        public const int QVoidNeb = 2610;
        public const int QVoid0 = 2611;
        public const int QVoid1 = 2612;
        public const int QVoid2 = 2613;
        public const int QDomeStars = 2601;
        public const int QAtmos = 2620;
        public const int QRings = 2622;
        public const int QRain = 2624;
        public const int QWindows = 2630;
        public const int QGrid = 2700;
        public const int QTraces = 2701;
        public const int QNodes = 2702;
        public const int QRiver = 2703;
        public const int QPulses = 2704;
        public const int QGlow = 2710;
        public const int QMotes = 2720;
        public const int QSwarm = 2721;
        public const int QDrizzle = 2722;
        public const int QWall = 2730;
        public const int QWire = 2731;
        public const int QPillars = 2732;
        public const int QText = 2800;

        /// <summary>
        /// Cache keyed by shader name; it also stores null for names that failed to load.
        /// </summary>
        static readonly Dictionary<string, Shader> _sh = new Dictionary<string, Shader>();
        public static readonly List<string> Missing = new List<string>();

        public static Shader Shader(string name)
        {
            // Unity's bool conversion on a Shader is false for null or a destroyed object, so a
            // cached null or unloaded entry falls through and is loaded again. A missing shader is
            // therefore retried and logged on every call, while Missing lists its name only once.
            if(_sh.TryGetValue(name, out Shader s) && s) return s;
            s = Resources.Load<Shader>(name);
            if(!s)
            {
                Debug.LogError("[VALE] shader " + name + " missing from Habitat/Stage/Resources");
                if(!Missing.Contains(name)) Missing.Add(name);
            }
            _sh[name] = s;
            return s;
        }

        /// <summary>
        /// Ten shader names, in the form Shader takes.
        /// </summary>
        public static readonly string[] AllShaders =
        {
            "ValeLit", "ValeGlow", "ValeLine", "ValePoints",
            "ValeTex", "ValeSky", "ValeNeb", "ValePlanet", "ValePost",
            "ValeDecode"
        };

        public static Material Make(string shader, string name, int queue,
            ValeBlend blend, bool fog, bool zwrite, CullMode cull,
            List<UnityEngine.Object> owned)
        {
            var sh = Shader(shader);
            // Falls back to Unity's built-in error shader, so a material is still created when the
            // named shader did not load.
            var mat = new Material(sh ? sh : UnityEngine.Shader.Find("Hidden/InternalErrorShader"));
            mat.name = name;
            mat.renderQueue = queue;
            SetBlend(mat, blend);
            // These floats take effect only if the shader declares and reads properties with these
            // names. _Cull receives the CullMode value (Off 0, Front 1, Back 2).
            mat.SetFloat("_ZWrite", zwrite ? 1 : 0);
            mat.SetFloat("_Cull", (int)cull);
            mat.SetFloat("_Fog", fog ? 1 : 0);
            // Bloom is flagged on only for the two glow blends, NormalGlow and AddGlow.
            mat.SetFloat("_Bloom", (blend == ValeBlend.NormalGlow ||
                blend == ValeBlend.AddGlow) ? 1f : 0f);
            // When a list is given, the material is added to owned, which leaves its lifetime to
            // whoever holds that list. With null, the returned reference is the only one.
            owned?.Add(mat);
            return mat;
        }

        // Material with only shader, name and queue set; blend, depth and
        // cull stay at the shader's defaults.
        public static Material Plain(string shader, string name, int queue,
            List<UnityEngine.Object> owned)
        {
            var sh = Shader(shader);
            var mat = new Material(sh ? sh : UnityEngine.Shader.Find("Hidden/InternalErrorShader"));
            mat.name = name;
            mat.renderQueue = queue;
            owned?.Add(mat);
            return mat;
        }

        /// <summary>
        /// Writes separate colour and alpha factors, as BlendMode values in floats, into
        /// _SrcBlend/_DstBlend and _SrcBlendA/_DstBlendA. Any value the switch does not list keeps
        /// One/Zero, which overwrites the target.
        /// </summary>
        public static void SetBlend(Material m, ValeBlend b)
        {
            BlendMode src = BlendMode.One, dst = BlendMode.Zero;
            BlendMode asrc = BlendMode.One, adst = BlendMode.Zero;
            switch(b)
            {
                // Normal and NormalGlow blend colour the same way. Normal accumulates destination
                // alpha as srcA + dstA·(1 - srcA), while NormalGlow only lowers it to dstA·(1 -
                // srcA).
                case ValeBlend.Normal:
                    src = BlendMode.SrcAlpha; dst = BlendMode.OneMinusSrcAlpha;
                    asrc = BlendMode.One; adst = BlendMode.OneMinusSrcAlpha; break;
                case ValeBlend.NormalGlow:
                    src = BlendMode.SrcAlpha; dst = BlendMode.OneMinusSrcAlpha;
                    asrc = BlendMode.Zero; adst = BlendMode.OneMinusSrcAlpha; break;
                // Add leaves destination alpha unchanged, while AddGlow scales it by (1 - srcA),
                // as NormalGlow does.
                case ValeBlend.Add:
                    src = BlendMode.SrcAlpha; dst = BlendMode.One;
                    asrc = BlendMode.Zero; adst = BlendMode.One; break;
                case ValeBlend.AddGlow:
                    src = BlendMode.SrcAlpha; dst = BlendMode.One;
                    asrc = BlendMode.Zero; adst = BlendMode.OneMinusSrcAlpha; break;
                case ValeBlend.Screen:
                    // 1 - (1 - src)(1 - dst): lightens without ever blowing out.
                    src = BlendMode.One; dst = BlendMode.OneMinusSrcColor;
                    asrc = BlendMode.Zero; adst = BlendMode.One; break;
                case ValeBlend.ScreenStrong:
                    // Plain additive colour: the same 0.6 over 0.7 gives 1.3 before the target
                    // format limits it.
                    src = BlendMode.One; dst = BlendMode.One;
                    asrc = BlendMode.Zero; adst = BlendMode.One; break;
                case ValeBlend.SoftAdd:
                    // Adds less where the target is already bright.
                    src = BlendMode.OneMinusDstColor; dst = BlendMode.One;
                    asrc = BlendMode.Zero; adst = BlendMode.One; break;
                case ValeBlend.Premul:
                    // For colours already multiplied by their alpha: colour becomes src + dst·(1 -
                    // srcA), and alpha accumulates as in Normal.
                    src = BlendMode.One; dst = BlendMode.OneMinusSrcAlpha;
                    asrc = BlendMode.One; adst = BlendMode.OneMinusSrcAlpha; break;
                case ValeBlend.Alpha:
                    // Colour blends as in Normal, but destination alpha is left unchanged.
                    src = BlendMode.SrcAlpha; dst = BlendMode.OneMinusSrcAlpha;
                    asrc = BlendMode.Zero; adst = BlendMode.One; break;
            }
            m.SetFloat("_SrcBlend", (int)src);
            m.SetFloat("_DstBlend", (int)dst);
            m.SetFloat("_SrcBlendA", (int)asrc);
            m.SetFloat("_DstBlendA", (int)adst);
        }
    }

    /// <summary>
    /// Property ids are computed once through Shader.PropertyToID when the class is first used, so
    /// per-frame code can set values by int id instead of by name.
    /// </summary>
    public static class ValeIds
    {
        /// <summary>
        /// Ids depend only on the name, so each one works for any material or global set call that
        /// uses that name.
        /// </summary>
        public static readonly int KeyDir = Shader.PropertyToID("_ValeKeyDir");
        public static readonly int KeyCol = Shader.PropertyToID("_ValeKeyCol");
        public static readonly int RimDir = Shader.PropertyToID("_ValeRimDir");
        public static readonly int RimCol = Shader.PropertyToID("_ValeRimCol");
        public static readonly int Amb = Shader.PropertyToID("_ValeAmb");
        public static readonly int FogCol = Shader.PropertyToID("_ValeFogCol");
        public static readonly int FogNF = Shader.PropertyToID("_ValeFogNF");
        public static readonly int Time = Shader.PropertyToID("_ValeTime");
        public static readonly int Wind = Shader.PropertyToID("_ValeWind");
        public static readonly int BendK = Shader.PropertyToID("_ValeBendK");
        public static readonly int Buddies = Shader.PropertyToID("_ValeBuddies");
        public static readonly int Trail = Shader.PropertyToID("_ValeTrail");
        public static readonly int BuddyCount = Shader.PropertyToID("_ValeBuddyCount");
        public static readonly int GlowK = Shader.PropertyToID("_ValeGlowK");
        public static readonly int Haze = Shader.PropertyToID("_ValeHaze");
        public static readonly int Surf = Shader.PropertyToID("_ValeSurf");
        public static readonly int SheenCol = Shader.PropertyToID("_ValeSheenCol");
        public static readonly int RimTint = Shader.PropertyToID("_ValeRimTint");
        public static readonly int FaceSign = Shader.PropertyToID("_ValeFaceSign");
        public static readonly int PxScale = Shader.PropertyToID("_ValePxScale");
        public static readonly int NebOp = Shader.PropertyToID("_ValeNebOp");
        // material props
        public static readonly int Color = Shader.PropertyToID("_Color");
        public static readonly int ColorB = Shader.PropertyToID("_ColorB");
        public static readonly int Opacity = Shader.PropertyToID("_Opacity");
        public static readonly int Mix = Shader.PropertyToID("_Mix");
        public static readonly int MainTex = Shader.PropertyToID("_MainTex");
        public static readonly int SkyB = Shader.PropertyToID("_SkyB");
        public static readonly int Scroll = Shader.PropertyToID("_Scroll");
        public static readonly int Drift = Shader.PropertyToID("_Drift");
        public static readonly int Shape = Shader.PropertyToID("_Shape");
        public static readonly int Mode = Shader.PropertyToID("_Mode");
        public static readonly int Glass = Shader.PropertyToID("_Glass");
        public static readonly int Rim = Shader.PropertyToID("_Rim");
        public static readonly int SeeThrough = Shader.PropertyToID("_SeeThrough");
        /// <summary>
        /// SeeK and SeeT carry the _Vale prefix even though they sit among the material properties.
        /// </summary>
        public static readonly int SeeK = Shader.PropertyToID("_ValeSeeK");
        public static readonly int SeeT = Shader.PropertyToID("_ValeSeeT");
        public static readonly int StopW = Shader.PropertyToID("_StopW");
        public static readonly int Fade = Shader.PropertyToID("_Fade");
        public static readonly int MaxCss = Shader.PropertyToID("_MaxCss");
        /// <summary>
        /// The _BL_ ids repeat the names of KeyDir, RimDir, KeyCol, RimCol and Amb under a _BL_
        /// prefix, and add BL_Raw.
        /// </summary>
        public static readonly int BL_KeyDir = Shader.PropertyToID("_BL_KeyDir");
        public static readonly int BL_RimDir = Shader.PropertyToID("_BL_RimDir");
        public static readonly int BL_KeyCol = Shader.PropertyToID("_BL_KeyCol");
        public static readonly int BL_RimCol = Shader.PropertyToID("_BL_RimCol");
        public static readonly int BL_Amb = Shader.PropertyToID("_BL_Amb");
        public static readonly int BL_Raw = Shader.PropertyToID("_BL_Raw");
    }
}
