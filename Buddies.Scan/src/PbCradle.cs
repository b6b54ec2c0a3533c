/*
 * Runs a cradle-rocking phase: pointer x sets a target angle, and a damped spring pulls the cradle
 * angle toward it. Each change of sign of the angle ends a half-sway, which counts as a swing when
 * it lasts 0.55–2.6 s and peaks between 0.16 and 0.78 rad. Swinging too wide or too quickly, or a
 * spring force above 14, calls Startle, which removes one swing no more than once per 900 ms. Done
 * is set once the swings reach Need, which Enter sets to 6.
 */
namespace Buddies.Scan
{
	using System;

	using UnityEngine;

	/// <summary>
	/// Cradle sway — playbackSlot "cradle". Drag left/right to rock the cradle.
	/// Each steady half-sway counts; too-fast or too-wide motion triggers a startle
	/// that costs a swing.
	/// </summary>
	[ScanPhase("cradle")]
	public sealed class PbCradle : Phase
	{
		const float W = 300f, H = 310f;

		float _ang, _vel, _target, _lastCross, _peak, _bt;
		int _swings;
		int _lastSign;
		bool _stSet;
		float _st;

		public override void Enter() => Need = 6;

		int NeedN => Mathf.Max(1, Mathf.RoundToInt(Need));

		public override void Tick(float dt)
		{
			PointerState ptr = R.Ptr;
			if (ptr.down)
			{
				// 90 units from centre gives the full ±0.65 rad; x = 195 gives 0.5*0.65 = 0.325.
				_target = Mathf.Clamp((ptr.x - W * 0.5f) / 90f, -1f, 1f) * 0.65f;
			}
			else
			{
				// With the pointer up, the target shrinks 1.5% per tick toward rest.
				_target *= 0.985f;
			}

			// Spring stiffness 6 and damping 1.6; the velocity is updated before the angle.
			float k = (_target - _ang) * 6f - _vel * 1.6f;
			if (Mathf.Abs(k) > 14f)
			{
				Startle();
				k = Mathf.Clamp(k, -14f, 14f);
			}

			_vel += k * dt;
			_ang += _vel * dt;
			_peak = Mathf.Max(_peak, Mathf.Abs(_ang));
			// The ±0.02 rad dead band stops jitter near zero from counting as crossings; a zero
			// sign leaves _lastSign unchanged.
			int sign = _ang > 0.02f ? 1 : _ang < -0.02f ? -1 : 0;
			if (sign != 0 && _lastSign != 0 && sign != _lastSign)
			{
				float now = R.Time;
				float half = now - _lastCross;
				// _lastCross > 0 skips the first crossing, which has no start time.
				if (_lastCross > 0f && half > 0.55f && half < 2.6f && _peak > 0.16f && _peak < 0.78f)
				{
					_swings++;
					R.PushRaw((int)(half * 1000f), (int)(_peak * 100f));
					R.Buzz(8);
				}
				else if (_lastCross > 0f)
				{
					if (_peak >= 0.78f || half <= 0.4f)
					{
						Startle();
					}
					// merely-shallow cadence: ignore quietly (no stroke/startle)
				}

				_lastCross = now;
				_peak = 0f;
			}

			if (sign != 0)
			{
				_lastSign = sign;
			}

			// Need is a float, so this division is not an integer division.
			Prog = Mathf.Clamp01(_swings / Need);
			if (_swings >= Need)
			{
				Done = true;
			}
		}

		void Startle()
		{
			float now = R.Time * 1000f;
			if (_stSet && now - _st < 900f)
			{
				return;
			}

			_stSet = true;
			_st = now;
			_swings = Mathf.Max(0, _swings - 1);
			R.SoftWarn("too rough — the fragments scatter… slower");
		}

		public override void Draw(StageCanvas c, float t)
		{
			const float cx = W * 0.5f;
			const float py = 105.4f;
			c.Save();
			c.Translate(cx, py);
			c.Rotate(_ang);
			c.StrokeArc(0f, 30f, 74f, 0.35f, Mathf.PI - 0.35f, Hex.C(""), 2f);
			c.Glow = 0.5f;
			c.StrokeArc(0f, 30f, 66f, 0.5f, Mathf.PI - 0.5f, Hex.C(""), 6f);
			c.Restore();
			float bx = cx - 66f * Mathf.Sin(_ang), by = py + 66f * Mathf.Cos(_ang);
			R.Cluster(bx, by, 26f, 0.3f + Prog * 0.5f, 0.25f + Prog * 0.25f, t);
			StageDraw.Pips(c, _swings, NeedN, 272.8f);
		}

		public override int FxCount => _swings;

		public override bool Boost(float frac)
		{
			if (Done || _swings >= Need)
			{
				return false;
			}

			_swings++;
			return true;
		}

		// follows the core along the sway path
		public override ClusterHint Cluster => ClusterHint.At(
			150f - 66f * Mathf.Sin(_ang), 105.4f + 66f * Mathf.Cos(_ang), 26f, 0.8f);

		public override void AutoPlay(ScanBot bot, float t, float dt)
		{
			_bt += dt;
			const float peak = 36f;
			// The 0.4 Hz sine gives 1.25 s half-sways, inside the 0.55–2.6 s window. The 36-unit
			// amplitude ramps in over 1.5 s and maps to 36/90*0.65 = 0.26 rad.
			float target = peak * Mathf.Min(1f, _bt / 1.5f) * Mathf.Sin(_bt * (float)Math.PI * 2f * 0.4f);
			float px = 150f + target;
			float py = 192.2f;
			if (!bot.Down)
			{
				bot.Press(px, py);
			}
			else
			{
				bot.MoveTo(px, py);
			}
		}
	}
}
