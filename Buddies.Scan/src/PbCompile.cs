/*
 * Runs a seam-linking phase. Enter sets Need to 5, seeds a linear congruential generator from the
 * sample ids, and EnsureSeams uses that generator to place seam angles on an ellipse around the
 * core. Tick links the current seam, indexed by _idx, once the pointer has been held within 22
 * units of it for 0.65 s, and counts a harm for each press made elsewhere. Draw, Boost, the effect
 * properties and AutoPlay all read the same _idx, _hold and _pts state. Several of them call
 * EnsureSeams first, so _pts covers NeedN before it is indexed.
 */
namespace Buddies.Scan
{
	using System;
	using System.Collections.Generic;

	using UnityEngine;

	/// <summary>
	/// Seam weaving — playbackSlot "compile". Guide the seams to link around the core
	/// by holding on each seam for 0.65s; pressing away from the seam counts as a
	/// forced link.
	/// </summary>
	[ScanPhase("compile")]
	public sealed class PbCompile : Phase
	{
		const float W = 300f, H = 310f;

		/// <summary>
		/// Seams in the order they must be linked; _idx is the next one to link.
		/// </summary>
		readonly List<Seam> _pts = new List<Seam>(8);
		/// <summary>
		/// Angles of the linked seams, appended by Tick and Boost and drawn as spark polylines.
		/// </summary>
		readonly List<float> _links = new List<float>(8);
		/// <summary>
		/// Reused for each link's three-point polyline, so Draw builds no new list per link.
		/// </summary>
		readonly List<Vector2> _poly = new List<Vector2>(3);
		/// <summary>
		/// Generator state, seeded in Enter and stepped once per seam created.
		/// </summary>
		uint _lcg;
		/// <summary>
		/// _bSeam is the seam index the bot last pressed on; -1 before any press.
		/// </summary>
		int _idx, _harm, _bSeam = -1;
		/// <summary>
		/// _hold is the time held on the current seam, _linkT the time since all seams linked, and
		/// _bt and _bUp the bot clock and its time of last release.
		/// </summary>
		float _hold, _linkT, _bt, _bUp;
		/// <summary>
		/// Cached harm label, rebuilt only when _harm differs from _harmLblN.
		/// </summary>
		string _harmLbl;
		int _harmLblN;
		bool _bInit;

		sealed class Seam
		{
			public float a;
			public bool linked;
		}

		/// <summary>
		/// Rounds Need with a minimum of 1, so Need 4.6 gives 5 and Need 0 still gives one seam.
		/// </summary>
		int NeedN => Mathf.Max(1, Mathf.RoundToInt(Need));

		public override void Enter()
		{
			Need = 5;
			// seeded from sample ids
			uint s = 0;
			var samples = R.Samples;
			for (int i = 0; i < samples.Count; i++)
			{
				// Hash over the parsed ids, wrapping at 32 bits: ids "12" then "7" give 0*31+12 =
				// 12, then 12*31+7 = 379. A negative parse wraps when cast to uint.
				s = (s * 31u + (uint)JsParseInt(samples[i])) & 0xFFFFFFFFu;
			}

			_lcg = s;
			// Runs after seeding, so the first seams come from this seed.
			EnsureSeams();
		}

		// parseInt slice: optional sign, then digits (0 if none, at most 15 digits)
		static long JsParseInt(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return 0;
			}

			int i = 0;
			while (i < s.Length && char.IsWhiteSpace(s[i]))
			{
				i++;
			}

			bool neg = false;
			if (i < s.Length && (s[i] == '+' || s[i] == '-'))
			{
				neg = s[i] == '-';
				i++;
			}

			long a = 0;
			int n = 0;
			// The 15-digit cap keeps the value far inside long range. " -42x" yields -42, "abc"
			// yields 0.
			while (i < s.Length && n < 15 && s[i] >= '0' && s[i] <= '9')
			{
				a = a * 10 + (s[i] - '0');
				i++;
				n++;
			}

			if (n == 0)
			{
				return 0;
			}

			return neg ? -a : a;
		}

		void EnsureSeams()
		{
			int need = NeedN;
			while (_pts.Count < need)
			{
				// 32-bit LCG step; uint arithmetic wraps modulo 2^32.
				_lcg = _lcg * 1664525u + 1013904223u;
				// Divides by 2^32 to get [0,1) and scales it to radians, so a state of 2^31 gives
				// π.
				float a = (float)(_lcg / 4.294967296e9 * (Math.PI * 2.0));
				_pts.Add(new Seam { a = a });
			}
		}

		/// <summary>
		/// Ellipse with vertical radius 34 and horizontal radius 34*0.78 = 26.52 around (150,
		/// 142.6); angle 0 maps to (176.52, 142.6).
		/// </summary>
		static Vector2 PtOf(float a) => new Vector2(
			W * 0.5f + Mathf.Cos(a) * 34f * 0.78f,
			142.6f + Mathf.Sin(a) * 34f);

		public override void Tick(float dt)
		{
			EnsureSeams();
			int need = NeedN;
			// After the last link, Done waits 1.1 s, which matches the span of Draw's fade.
			if (_idx >= need)
			{
				_linkT += dt;
				if (_linkT > 1.1f) Done = true;
				Prog = 1f;
				return;
			}

			Seam s = _pts[_idx];
			Vector2 p = PtOf(s.a);
			PointerState ptr = R.Ptr;
			if (ptr.down)
			{
				float dx = ptr.x - p.x, dy = ptr.y - p.y;
				if (Mathf.Sqrt(dx * dx + dy * dy) < 22f)
				{
					_hold += dt;
					// A link resets _hold, so the next seam starts from zero.
					if (_hold >= 0.65f)
					{
						s.linked = true;
						_links.Add(s.a);
						_idx++;
						_hold = 0f;
						// Records the seam angle in thousandths of a radian and the time in
						// milliseconds modulo 100000.
						R.PushRaw((int)(s.a * 1000f), (int)(R.Time * 1000f) % 100000);
						R.Buzz(12, 30, 20);
					}
				}
				else
				{
					// ptr.harmed makes one off-seam press count a single harm; it is cleared on
					// release.
					if (!ptr.harmed)
					{
						ptr.harmed = true;
						_harm++;
						R.FlashMsg("gently — let them find their way");
					}

					_hold = 0f;
				}
			}
			else
			{
				// Release drains hold at twice real time instead of zeroing it: 0.4 s held reaches
				// 0 after 0.2 s.
				_hold = Mathf.Max(0f, _hold - dt * 2f);
				ptr.harmed = false;
			}

			// Partial holds count as fractions: idx 2, hold 0.325 and need 5 give (2+0.5)/5 = 0.5.
			Prog = Mathf.Clamp01((_idx + _hold / 0.65f) / need);
		}

		public override void Draw(StageCanvas c, float t)
		{
			EnsureSeams();
			int need = NeedN;
			const float cx = W * 0.5f, cy = 142.6f;
			float fade = _idx >= need ? Mathf.Clamp01(_linkT / 1.1f) : 0f;
			if (fade > 0f)
			{
				R.Cluster(cx, cy, 34f, 1f, 1f, t * 0.2f);
				c.Save();
				c.Glow = 1.2f + fade * 1.3f;
				c.FillCircle(cx, cy, 12f + fade * 26f, new Color(1f, 0.9411765f, 0.78431374f, fade * 0.85f));
				c.Restore();
				if (R.Rnd() < 0.4f)
				{
					R.VGlint(cx + (R.Rnd() - 0.5f) * 80f, cy + (R.Rnd() - 0.5f) * 80f, "#ffe9c0");
				}
			}
			else
			{
				// Brightness rises from 0.75 toward 1.0 as _idx approaches need.
				R.Cluster(cx, cy, 34f, 0.5f, 0.75f + (float)_idx / need * 0.25f, t);
				Color spark = Hex.C("");
				c.Save();
				c.Glow = 0.6f;
				for (int i = 0; i < _links.Count; i++)
				{
					float a = _links[i];
					_poly.Clear();
					_poly.Add(new Vector2(cx + Mathf.Cos(a) * 10f, cy + Mathf.Sin(a) * 14f));
					_poly.Add(new Vector2(cx + Mathf.Cos(a) * 24f * 0.78f, cy + Mathf.Sin(a) * 24f));
					_poly.Add(new Vector2(cx + Mathf.Cos(a + 0.3f) * 33f * 0.78f, cy + Mathf.Sin(a + 0.3f) * 33f));
					c.Polyline(_poly, spark, 1.6f, false);
				}
				c.Restore();
				if (_idx < need)
				{
					Vector2 seam = PtOf(_pts[_idx].a);
					float pulse = 0.5f + 0.5f * Mathf.Sin(t * 5f);
					c.Save();
					c.Glow = (12f + pulse * 10f) / 10f;
					c.FillCircle(seam.x, seam.y, 6f + pulse * 2f,
						new Color(1f, 0.8509804f, 0.627451f, 0.5f + pulse * 0.5f));
					c.Restore();
					if (_hold > 0f)
					{
						// The ring starts at -π/2 and covers _hold/0.65 of a full turn.
						c.StrokeArc(seam.x, seam.y, 13f, -Mathf.PI * 0.5f,
							-Mathf.PI * 0.5f + (float)Math.PI * 2f * (_hold / 0.65f), Hex.C("#7cf0b0"), 3f);
					}
				}
			}

			// Rebuilding only on change avoids building a string every frame.
			if (_harm > 0 && _harmLblN != _harm)
			{
				_harmLblN = _harm;
				_harmLbl = "forced links " + _harm.ToString();
			}

			c.Text(W * 0.5f, 285.2f, _harm > 0 ? _harmLbl : "clean build…", 10f,
				Hex.C(_harm > 0 ? "#ffb3a0" : "#9fe8c0"), Align.Center, false);
		}

		public override int FxCount => _idx;
		/// <summary>
		/// Position of the last linked seam, or the core centre before any link.
		/// </summary>
		public override Vector2 FxXY => _idx > 0 && _idx <= _pts.Count
			? PtOf(_pts[_idx - 1].a)
			: new Vector2(W * 0.5f, 142.6f);
		public override int Harm => _harm;

		/// <summary>
		/// Links the current seam at once, with no hold time, and returns false once all are
		/// linked.
		/// </summary>
		public override bool Boost(float frac)
		{
			EnsureSeams();
			if (Done || _idx >= NeedN)
			{
				return false;
			}

			Seam s = _pts[_idx];
			s.linked = true;
			_links.Add(s.a);
			_idx++;
			_hold = 0f;
			return true;
		}

		public override ClusterHint Cluster => ClusterHint.At(W * 0.5f, 142.6f, 34f, 0.8f);

		/// <summary>
		/// The first call only releases and stamps the time. After that, the bot presses 0.45 s
		/// after its last release, just off the seam centre and well inside 22 units. It stays down
		/// while Tick accrues hold time, and releases once _idx moves past _bSeam, so every seam
		/// gets its own press.
		/// </summary>
		public override void AutoPlay(ScanBot bot, float t, float dt)
		{
			_bt += dt;
			if (!_bInit)
			{
				_bInit = true;
				if (bot.Down) bot.Release();
				_bUp = _bt;
				return;
			}

			if (_idx >= NeedN)
			{
				if (bot.Down) bot.Release();
				return;
			}

			if (_idx >= _pts.Count)
			{
				return;
			}

			if (bot.Down)
			{
				if (_bSeam != _idx)
				{
					bot.Release();
					_bUp = _bt;
				}
			}
			else if (_bt - _bUp >= 0.45f)
			{
				Vector2 at = PtOf(_pts[_idx].a);
				bot.Press(at.x + 1.5f, at.y - 1f);
				_bSeam = _idx;
			}
		}
	}
}
