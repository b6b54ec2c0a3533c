using System;
using UnityEngine;
using Buddies.UI;

namespace Buddies.Arena.Fx
{
	/// <summary>
	/// World-anchored combat text + big banners: damage that pops, crits that punch and shake,
	/// weak/resist/immune that colour, MISS, healing, status procs, CALLOUT titles.
	/// Pops drift up under a fast pop-in curve, stacking upward when they collide; banners
	/// scale in (stamp-mode slams), hold, fade and drift. Everything is shadowed by an
	/// 8-direction dark outline, so it reads on any palette.
	///
	/// `Tick` advances the animation once per frame; `Draw` paints during the HUD's OnGUI pass.
	/// </summary>
	public sealed class FxText
	{
		public const float TALL = 2.4f;
		private readonly Pop[] _pops = new Pop[24];
		private readonly Banner[] _banners = new Banner[3];
		private readonly System.Random _r = new System.Random(5);
		private GUIStyle _style;
		private GUIStyle _banner;

		/// <summary>Skips drawing while set.</summary>
		public bool Hidden;

		/// <summary>
		/// HUD canvas rect this pass draws into; with a zero size the text is drawn in screen pixels.
		/// </summary>
		public Rect View;

		// shared content for measuring, so no allocation per call
		private static readonly GUIContent _gc = new GUIContent();

		private static float W(GUIStyle st, string t)
		{
			_gc.text = Txt.Say(t);
			return st.CalcSize(_gc).x;
		}

		private GUIStyle Style()
		{
			if (_style == null)
			{
				_style = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
					clipping = TextClipping.Overflow, wordWrap = false };
				if (UIKit.Font != null) _style.font = UIKit.Font;
				_banner = new GUIStyle(_style); // banners share the bold style
			}
			return _style;
		}

		public void Spawn(Vector3 world, string text, PopKind kind, Color col)
		{
			// reap slot = free, else the oldest
			int slot = -1; float oldest = -1f;
			// A free slot wins at once; with all 24 pops alive the one with the greatest Age is
			// overwritten, so a new pop always gets a slot.
			for (int i = 0; i < _pops.Length; i++)
			{
				if (!_pops[i].Alive) { slot = i; break; }
				if (_pops[i].Age > oldest) { oldest = _pops[i].Age; slot = i; }
			}
			// stack fresh pops near the same spot upward at a 0.48u pitch
			int nearby = 0;
			// Counts only young pops (under 0.35s) within 2 world units (squared distance 4), so a
			// burst of hits on one fighter stacks while older pops are ignored.
			for (int i = 0; i < _pops.Length; i++) if (_pops[i].Alive && _pops[i].Age < 0.35f && (_pops[i].World - world).sqrMagnitude < 4f) nearby++;
			// Stack offset is capped at 3 steps: the fifth near pop lands at 1.44u, the same
			// height as the fourth.
			_pops[slot] = new Pop { Text = text, World = world + Vector3.up * (0.48f * Math.Min(3, nearby)), Col = col, Kind = kind,
				Alive = true, Jit = (float)(_r.NextDouble() * 2 - 1) * 0.15f };
			switch (kind)
			{
				case PopKind.Crit: _pops[slot].PopPeak = 1.6f; _pops[slot].Pop0 = 1.35f; _pops[slot].Hold = 0.65f; _pops[slot].Rise = 0.45f; _pops[slot].Life = 1.15f; _pops[slot].Size = 1.35f; _pops[slot].Shake = true; break;
				case PopKind.Weak: _pops[slot].PopPeak = 1.35f; _pops[slot].Pop0 = 1.15f; _pops[slot].Hold = 0.55f; _pops[slot].Rise = 0.4f; _pops[slot].Life = 1.0f; _pops[slot].Size = 1.2f; break;
				case PopKind.Resist: case PopKind.Immune: _pops[slot].PopPeak = 1.0f; _pops[slot].Pop0 = 0.85f; _pops[slot].Hold = 0.35f; _pops[slot].Rise = 0.25f; _pops[slot].Life = 0.7f; _pops[slot].Size = 0.9f; break;
				case PopKind.Miss: _pops[slot].PopPeak = 1.0f; _pops[slot].Pop0 = 1.0f; _pops[slot].Hold = 0.35f; _pops[slot].Rise = 0.1f; _pops[slot].Life = 0.75f; _pops[slot].Size = 0.95f; break;
				case PopKind.Heal: case PopKind.Energy: _pops[slot].PopPeak = 1.1f; _pops[slot].Pop0 = 1.0f; _pops[slot].Hold = 0.6f; _pops[slot].Rise = 0.5f; _pops[slot].Life = 1.1f; _pops[slot].Size = 1.0f; break;
				case PopKind.Status: _pops[slot].PopPeak = 1.1f; _pops[slot].Pop0 = 0.95f; _pops[slot].Hold = 0.7f; _pops[slot].Rise = 0.3f; _pops[slot].Life = 1.1f; _pops[slot].Size = 0.85f; break;
				case PopKind.Callout: _pops[slot].PopPeak = 1.5f; _pops[slot].Pop0 = 1.15f; _pops[slot].Hold = 0.6f; _pops[slot].Rise = 0.2f; _pops[slot].Life = 1.0f; _pops[slot].Size = 1.25f; _pops[slot].Shake = true; break;
				case PopKind.Combo: _pops[slot].PopPeak = 1.4f; _pops[slot].Pop0 = 1.0f; _pops[slot].Hold = 0.45f; _pops[slot].Rise = 0.15f; _pops[slot].Life = 0.8f; _pops[slot].Size = 1.0f; break;
				// Plain damage and any kind without its own case fall back to these values.
				default: _pops[slot].PopPeak = 1.25f; _pops[slot].Pop0 = 1.0f; _pops[slot].Hold = 0.45f; _pops[slot].Rise = 0.35f; _pops[slot].Life = 0.85f; _pops[slot].Size = 1.0f; break;
			}
			// settings pop scale, captured at spawn
			if (PopScale != 1f) _pops[slot].Size *= PopScale;
		}

		public void ShowBanner(string text, string sub, Color col, float hold, float size = 1f, bool stamp = false,
			float at = 0.4f)
		{
			// Same reaping rule as pops: first free banner, else the oldest of the three is
			// replaced.
			int slot = 0; float worstAge = -1f;
			for (int i = 0; i < _banners.Length; i++)
			{
				if (!_banners[i].Alive) { slot = i; break; }
				if (_banners[i].Age > worstAge) { worstAge = _banners[i].Age; slot = i; }
			}
			_banners[slot] = new Banner { Text = text, Sub = sub, Col = col, Hold = hold, Size = size, Alive = true,
				Stamp = stamp, At = Mathf.Clamp(at, 0.1f, 0.9f) };
		}

		public void Clear()
		{
			for (int i = 0; i < _pops.Length; i++) _pops[i].Alive = false;
			for (int i = 0; i < _banners.Length; i++) _banners[i].Alive = false;
		}

		public bool BannerUp { get { for (int i = 0; i < _banners.Length; i++) if (_banners[i].Alive) return true; return false; } }

		// ---- lifecycle: Tick once per frame, Draw once per OnGUI pass ---------------

		public void Tick(float arenaDt, float realDt)
		{
			for (int i = 0; i < _pops.Length; i++)
				if (_pops[i].Alive) { _pops[i].Age += arenaDt; if (_pops[i].Age >= _pops[i].Life) _pops[i].Alive = false; }
			for (int i = 0; i < _banners.Length; i++)
				if (_banners[i].Alive) { _banners[i].Age += realDt; if (_banners[i].Age >= _banners[i].Hold + 0.35f) _banners[i].Alive = false; }
		}

		/// <summary>
		/// Paints the live pops and banners; only acts on the Repaint event.
		/// </summary>
		public void Draw(Camera cam, float k)
		{
			// IMGUI calls OnGUI for layout and input events too; drawing only on Repaint avoids
			// painting several times a frame.
			if (Event.current.type != EventType.Repaint || cam == null) return;
			if (Hidden) return;
			// With a View set, draw in camera pixels mapped onto the View rect.
			float sw = Screen.width, sh = Screen.height;
			bool onView = View.width > 0f && View.height > 0f;
			var gui = GUI.matrix;
			// Camera pixels are floored at 1 so the View scale below never divides by zero.
			if (onView) { sw = Mathf.Max(1, cam.pixelWidth); sh = Mathf.Max(1, cam.pixelHeight);
				GUI.matrix = gui * Matrix4x4.TRS(new Vector3(View.x, View.y, 0f), Quaternion.identity,
					new Vector3(View.width / sw, View.height / sh, 1f)); }
			var st = Style();

			float baseSize = 30f * k;
			for (int i = 0; i < _pops.Length; i++)
			{
				if (!_pops[i].Alive) continue;
				var p = _pops[i];
				float t = p.Age;
				// scale: elastic pop-in → settle
				float sc = t < 0.07f ? Mathf.Lerp(0f, p.PopPeak, OutBack(t / 0.07f))
					: t < 0.15f ? Mathf.Lerp(p.PopPeak, p.Pop0, (t - 0.07f) / 0.08f) : p.Pop0;
				// Fades linearly over the last 0.2s of life; full opacity before that.
				float alpha = Mathf.Clamp01((p.Life - t) / 0.20f);
				// ease-out cubic rise over the pop's life
				float rise = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / p.Life), 3f);
				Vector3 wp = p.World + Vector3.up * (p.Rise * TALL * rise);
				// MISS drifts sideways along the camera's right
				if (p.Kind == PopKind.Miss) wp += cam.transform.right * (0.3f * rise);
				Vector3 ap = cam.WorldToScreenPoint(wp);
				// Points behind or very near the camera are skipped, since their projected
				// position is not meaningful.
				if (ap.z < 0.1f) continue;
				float x = ap.x + p.Jit * 30f * k;
				// WorldToScreenPoint is bottom-up while GUI space is top-down, hence the flip.
				float y = sh - ap.y;
				// Shake jitters only in the first 0.06s and uses the shared seeded source, so a
				// random draw per frame.
				if (p.Shake && t < 0.06f) { x += (float)(_r.NextDouble() * 2 - 1) * 4f * k; y += (float)(_r.NextDouble() * 2 - 1) * 3f * k; }
				int fs = Mathf.Max(UIKit.MinPx, Mathf.RoundToInt(baseSize * p.Size * sc));
				st.fontSize = fs;
				// measure the text so wide pops stay fully on screen
				float halfW = W(st, p.Text) * 0.5f + 6f * k;
				float margin = sw * 0.03f;
				// The upper bound is at least the lower bound, so a pop wider than the screen pins
				// to the left margin instead of inverting the clamp.
				x = Mathf.Clamp(x, margin + halfW, Mathf.Max(margin + halfW, sw - margin - halfW));
				y = Mathf.Clamp(y, fs + 8f * k, sh - fs - 8f * k);
				// A rect two screens wide centred on x lets MiddleCenter alignment centre the text
				// on x without clipping.
				var r = new Rect(x - sw, y - fs, sw * 2f, fs * 2);
				Outline(r, p.Text, st, new Color(0.02f, 0.03f, 0.06f, 0.92f * alpha), Mathf.Max(1f, 2.2f * k));
				st.normal.textColor = new Color(p.Col.r, p.Col.g, p.Col.b, alpha);
				UIKit.Label(r, p.Text, st);
			}
			for (int i = 0; i < _banners.Length; i++)
			{
				if (!_banners[i].Alive) continue;
				var b = _banners[i];
				float t = b.Age;
				float scale = b.Stamp
					? (t < 0.15f ? Mathf.Lerp(1.9f, 1f, OutBack(t / 0.15f)) : 1f)
					: (t < 0.12f ? Mathf.Lerp(1.6f, 1f, t / 0.12f) : 1f);
				// Fades in over 0.08s, then fades out across the 0.35s after Hold, matching the
				// lifetime in Tick.
				float alpha = t < 0.08f ? t / 0.08f : Mathf.Clamp01((b.Hold + 0.35f - t) / 0.35f);
				// After the hold the banner drifts upward at 60 px per second times k.
				float drift = t > b.Hold ? (t - b.Hold) * 60f * k : 0f;
				int fs = Mathf.RoundToInt(58f * k * b.Size * scale);
				_banner.fontSize = fs;
				// shrink to fit 92% of the width (lays out at any aspect)
				float w = W(_banner, b.Text);
				float maxW = sw * 0.92f;
				// Font size shrinks in proportion; e.g. width 2000 against a 1000 limit halves the
				// size, floored at UIKit.MinPx.
				if (w > maxW) { fs = Mathf.Max(UIKit.MinPx, Mathf.FloorToInt(fs * maxW / w)); _banner.fontSize = fs; }
				float y = sh * b.At - drift;
				var r = new Rect(0, y - fs, sw, fs * 2);
				Outline(r, b.Text, _banner, new Color(0.02f, 0.03f, 0.06f, 0.9f * alpha), 3f * k);
				_banner.normal.textColor = new Color(b.Col.r, b.Col.g, b.Col.b, alpha);
				UIKit.Label(r, b.Text, _banner);
				if (!string.IsNullOrEmpty(b.Sub))
				{
					int sfs = Mathf.RoundToInt(22f * k * scale);
					_banner.fontSize = sfs;
					float sw2 = W(_banner, b.Sub);
					if (sw2 > maxW) { sfs = Mathf.Max(UIKit.MinPx, Mathf.FloorToInt(sfs * maxW / sw2)); _banner.fontSize = sfs; }
					var sr = new Rect(0, y + fs * 0.75f, sw, sfs * 2);
					Outline(sr, b.Sub, _banner, new Color(0.02f, 0.03f, 0.06f, 0.9f * alpha), 2f * k);
					_banner.normal.textColor = new Color(0.9f, 0.95f, 1f, alpha);
					UIKit.Label(sr, b.Sub, _banner);
				}
			}
			// Restores the matrix saved before the View transform so later OnGUI drawing is
			// unaffected.
			if (onView) GUI.matrix = gui;
		}

		private static float OutBack(float u)
		{
			// Standard back-out easing: overshoots past 1 before settling at 1 when u reaches 1.
			const float c = 2.70158f, c1 = 1.70158f;
			float v = u - 1f;
			return 1f + c * v * v * v + c1 * v * v;
		}

		/// <summary>8-direction dark shadow drawn behind the text.</summary>
		private static void Outline(Rect r, string text, GUIStyle st, Color c, float w)
		{
			// The style is shared with the main text, so its colour is put back after the eight
			// shadow copies.
			var saved = st.normal.textColor;
			st.normal.textColor = c;
			for (int ox = -1; ox <= 1; ox++)
				for (int oy = -1; oy <= 1; oy++)
					if (ox != 0 || oy != 0)
						UIKit.Label(new Rect(r.x + ox * w, r.y + oy * w, r.width, r.height), text, st);
			st.normal.textColor = saved;
		}

		/// <summary>Settings pop scale, applied at spawn so a live pop keeps its size
		/// while new pops pick up the current setting.</summary>
		public float PopScale = 1f;

		private struct Pop
		{
			public string Text; public Vector3 World; public float Age, Jit, Life, Size;
			public Color Col; public float Rise, Pop0, PopPeak, Hold; public PopKind Kind;
			public bool Alive, Shake;
		}
		private struct Banner
		{
			public string Text, Sub;
			public Color Col;
			public float Age, Hold, Size, At; // At = screen Y as fraction of height
			public bool Alive, Stamp;
		}
	}
}
