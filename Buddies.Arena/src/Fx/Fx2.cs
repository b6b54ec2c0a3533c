using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Arena.Fx
{
	/// <summary>
	/// FX2: the second-generation effect engine. It owns a particle pool, a pool of 3D
	/// shapes, dynamic lights and a distortion pass, and ticks them together in arena time.
	/// It also carries the arena-wide FX settings and a seeded random source for effects.
	/// </summary>
	public sealed class Fx2 : IDisposable
	{
		public readonly FxKit Kit;
		public Fx2Particles P { get; private set; } // particle pool
		public readonly Fx2Shapes M;     // 3D shapes (mesh pool)
		public readonly Fx2Lights L;
		public readonly Fx2Distort D;

		private readonly Transform _parent;

		public Fx2(FxKit kit, Transform parent, int budget)
		{
			Kit = kit; _parent = parent;
			Fx2Atlas.Load();
			P = new Fx2Particles(this, parent, budget);
			M = new Fx2Shapes(this, parent);
			M.Prewarm(); // one frame of build-up, once, at boot
			L = new Fx2Lights(this, parent);
			D = new Fx2Distort(this, parent);
		}

		public int Tier;
		public float FloorY;
		public Buddies.Arena.Fighters.FighterView[] Fighters;

		/// <summary>Random value in [0, 1).</summary>
		public float R() => (float)_r.NextDouble();

		/// <summary>Random value in [-1, 1).</summary>
		public float S() => (float)_r.NextDouble() * 2f - 1f;

		/// <summary>Random integer in [0, n).</summary>
		public int Next(int n) => _r.Next(n);

		// arena-wide FX settings
		public float Density = 1f;
		public float Glow = 1f;
		public float Distortion = 1f;
		public float Light = 1f;
		public float Ground = 1f;
		public float Vibrance = 1.4f;

		private readonly System.Random _r = new System.Random(41);

		/// <summary>Rebuilds the particle pool at a new capacity (clamped to 400..4000), keeping its hidden state.</summary>
		public void SetBudget(int budget)
		{
			int clamped = Mathf.Clamp(budget, 400, 4000);
			// Same capacity after clamping keeps the live pool and its particles.
			if (P != null && P.Capacity == clamped) return;
			bool wasHidden = P != null && P.Hidden;
			if (P != null) P.Dispose();
			// The old pool is disposed before its replacement is built; live particles are lost on
			// a resize.
			P = new Fx2Particles(this, _parent, clamped) { Hidden = wasHidden };
		}

		// Takes `arenaDt`, the arena-time step: effect advances are arena-time motion.
		public void Tick(float arenaDt, float realDt)
		{
			// floor height and vibrance globals for the FX shaders
			Shader.SetGlobalFloat(IdFloorY, FloorY);
			Shader.SetGlobalFloat(IdVib, Vibrance);
			// the camera this tick belongs to
			Camera tickCam = Kit != null ? Kit.Eye : null;
			P.Tick(arenaDt, tickCam);
			M.Tick(arenaDt, tickCam);
			L.Tick(arenaDt, tickCam);
			D.Tick(arenaDt, tickCam);
		}

		/// <summary>Full wipe of every live effect.</summary>
		public void Clear()
		{
			P.Clear();
			M.Clear(); L.Clear(); D.Clear();
		}

		public void Dispose()
		{
			if (P != null) P.Dispose();
			if (M != null) M.Dispose();
			if (L != null) L.Dispose();
			if (D != null) D.Dispose();
		}

		private static readonly int IdFloorY = Shader.PropertyToID("_ArenaFloorY");
		private static readonly int IdVib = Shader.PropertyToID("_Fx2Vibrance");
	}

	/// <summary>
	/// Shared FX lookups. The sprite atlas is 16x16 cells of 128px (2048px).
	/// The flip atlas is a 2x2 grid of 1024px tiles, each a 4x4 grid of 256px frames.
	/// The noise atlas is a 512px tiling sheet.
	/// Decal atlas: material textures in a 2x2 grid, cells in DecalKind order.
	/// Palette ramps: one 256-texel row per element, 8 rows, each ending pure white.
	/// </summary>
	public static class Fx2Atlas
	{
		public const int SpriteGrid = 16, SpriteCell = 128, AtlasSize = 2048;
		public const int FlipFrames = 16, FlipFrame = 256;
		public const int NoiseSize = 512;
		public const int RampW = 256, RampRows = 8; // one row per element (see ElementIndex)
		private static Texture2D _ramp;
		private static bool _loaded;

		public static Texture2D Sprites { get; private set; }
		public static Texture2D Flips { get; private set; }
		public static Texture2D Noise { get; private set; }
		public static Texture2D Decals { get; private set; }

		public static void Load()
		{
			// Reloads when any texture is still null, so a missing texture is retried on the next
			// Load.
			bool ready = _loaded && Sprites != null && Flips != null && Noise != null && Decals != null;
			if (ready) { SetGlobals(); return; }
			_loaded = true;
			Sprites = Get("fx2-sprites"); Flips = Get("fx2-flip"); Noise = Get("fx2-noise"); Decals = Get("fx2-decals");
			SetGlobals();
		}

		private static Texture2D Get(string name)
		{
			// baked textures live in Resources/Fx2/
			var t = Resources.Load<Texture2D>("Fx2/" + name);
			if (t == null) Debug.LogError("[FX2] texture Fx2/" + name + " missing from Arena/Resources (tools/fx-forge writes it)");
			return t;
		}

		private static void SetGlobals()
		{
			// Missing textures are replaced with built-in grey and black so the globals are never
			// left unset.
			Shader.SetGlobalTexture(IdNoise, Noise != null ? Noise : Texture2D.grayTexture);
			Shader.SetGlobalTexture(IdDecals, Decals != null ? Decals : Texture2D.blackTexture);
			Shader.SetGlobalTexture(IdRamp, Ramp);
		}

		/// <summary>Offset + scale (z, w) of an atlas sprite cell.</summary>
		public static Vector4 Uv(Spr2 s)
		{
			int i = (int)s, col = i % SpriteGrid, row = i / SpriteGrid;
			// Half-texel inset keeps bilinear sampling from bleeding into neighbour cells; with
			// 2048px that is 1/4096 on each side.
			float cell = 1f / SpriteGrid, inset = 0.5f / AtlasSize;
			// Rows count from the top of the sheet while V counts from the bottom, hence 1 - (row
			// + 1) * cell.
			return new Vector4(col * cell + inset, 1f - (row + 1) * cell + inset, cell - 2f * inset, cell - 2f * inset);
		}

		private static readonly int IdNoise = Shader.PropertyToID("_Fx2Noise");
		private static readonly int IdRamp = Shader.PropertyToID("_Fx2Ramp");
		private static readonly int IdDecals = Shader.PropertyToID("_Fx2Decals");

		/// <summary>Offset + span (z, w) of a flipbook frame.</summary>
		public static Vector4 Frame(Flip book, int f)
		{
			// Flip values are 1-based and clamp to the four tiles; values below 1 map to tile 0,
			// above 4 to tile 3.
			int b = Mathf.Clamp((int)book - 1, 0, 3), col = b % 2, row = b / 2;
			// Double modulo wraps negative frames too; e.g. -1 becomes 15.
			f = ((f % FlipFrames) + FlipFrames) % FlipFrames;
			// Tile origin plus frame offset in pixels; e.g. tile 1, frame 5 gives px 1024 + 256,
			// py 256.
			int px = col * 4 * FlipFrame + (f % 4) * FlipFrame, py = row * 4 * FlipFrame + (f / 4) * FlipFrame;
			float inset = 0.5f / AtlasSize, span = FlipFrame / (float)AtlasSize;
			return new Vector4(px / (float)AtlasSize + inset, 1f - (py + FlipFrame) / (float)AtlasSize + inset,
				span - 2f * inset, span - 2f * inset);
		}

		/// <summary>UV offset+scale of a decal material cell.</summary>
		public static Vector4 DecalUv(DecalKind k)
		{
			int i = (int)k, col = i % 2, row = i / 2;
			float cell = 0.5f;
			return new Vector4(col * cell, 1f - (row + 1) * cell, cell, cell);
		}

		public static bool Loops(Flip book) => book == Flip.Fire || book == Flip.Energy;

		/// <summary>Ramp row of an element; unknown elements take the neutral row 7.</summary>
		public static int ElementIndex(string element)
		{
			switch (element)
			{
				case "Thermal": return 0;
				case "Volt": return 1;
				case "Cryo": return 2;
				case "Corrosive": return 3;
				case "Void": return 4;
				case "Plasma": return 5;
				case "Kinetic": return 6;
				default: return 7;
			}
		}

		/// <summary>V coordinate of an element's ramp row centre; -1 for no element.</summary>
		public static float RampV(int element)
		{
			if (element < 0) return -1f;
			int row = Mathf.Clamp(element, 0, RampRows - 1);
			// Samples the texel-row centre so bilinear filtering does not mix adjacent element
			// rows; e.g. row 2 gives V 0.3125.
			return (row + 0.5f) / RampRows;
		}

		public static Texture2D Ramp
		{
			get
			{
				if (_ramp == null) RebuildRamp();
				return _ramp;
			}
		}

		/// <summary>Ramp is palette-driven: call on theme change or first Draw.</summary>
		public static void RebuildRamp()
		{
			if (_ramp == null)
			{
				// Linear (last argument true) so ramp colours are stored without sRGB conversion.
				_ramp = new Texture2D(RampW, RampRows, TextureFormat.RGBA32, false, true) { name = "fx2-ramp" };
				_ramp.wrapMode = TextureWrapMode.Clamp;
				_ramp.filterMode = FilterMode.Bilinear;
				_ramp.hideFlags = UnityEngine.HideFlags.DontSave;
			}
			for (int row = 0; row < RampRows; row++)
			{
				var pal = PalOf(row);
				pal.Deep = Vivid(pal.Deep, 1.25f); pal.Main = Vivid(pal.Main, 1.2f); // punch the palettes
				for (int x = 0; x < RampW; x++)
				{
					// Normalised so x = 0 gives 0 and x = 255 gives exactly 1, the pure-white end.
					float v = x / (RampW - 1f);
					var c = v < 0.25f ? Color.Lerp(Color.black, pal.Deep, v / 0.25f)
						: v < 0.55f ? Color.Lerp(pal.Deep, pal.Main, (v - 0.25f) / 0.30f)
						: v < 0.80f ? Color.Lerp(pal.Main, pal.Core, (v - 0.55f) / 0.25f)
						: Color.Lerp(pal.Core, Color.white, (v - 0.80f) / 0.20f); // ramp ends white
					c.a = 1f;
					// The shared pixel buffer is reused on every rebuild, so no allocation per
					// theme change.
					_rampPx[row * RampW + x] = (Color32)c;
				}
			}
			_ramp.SetPixels32(_rampPx); _ramp.Apply(false, false);
			Shader.SetGlobalTexture(IdRamp, _ramp);
		}

		// ramps punch palettes: saturation push without brightness shift
		private static Color Vivid(Color c, float k)
		{
			Color.RGBToHSV(c, out float h, out float s, out float v);
			return Color.HSVToRGB(h, Mathf.Clamp01(s * k), v);
		}

		/// <summary>Element palette of a ramp row.</summary>
		private static Pal PalOf(int row)
		{
			// Rows 0..6 are the elements; every other row is neutral.
			switch (row)
			{
				case 0: return ArenaColors.Thermal;
				case 1: return ArenaColors.Volt;
				case 2: return ArenaColors.Cryo;
				case 3: return ArenaColors.Corrosive;
				case 4: return ArenaColors.Void;
				case 5: return ArenaColors.Plasma;
				case 6: return ArenaColors.Kinetic;
				default: return ArenaColors.Neutral;
			}
		}

		private static readonly Color32[] _rampPx = new Color32[RampW * RampRows];
	}
}
