/*
 * Runs a cradle phase driven by tilt and voice. Each Tick checks the sensors first: a dead mic or
 * dead motion input sets SwapTo to a phase for the remaining input, with "cradle" when both are
 * dead. An input still unseen once 6 s have passed swaps after a further 3.5 s. Otherwise tilt
 * drives the same spring and half-sway rules as the pointer cradle, but a valid half-sway counts
 * only while voice was heard within the last 1.5 s. Draw shows the cradle, rising motes while
 * voiced and a voice meter.
 */
namespace Buddies.Scan
{
	using System;

	using UnityEngine;

	/// <summary>
	/// Cradle song — playbackSlot "cradlesong". Tilt sway and a sung tone together:
	/// a swing only counts while voice is heard. A dead input swaps to the phase for
	/// the remaining input; inputs still unseen after a grace window swap as well.
	/// </summary>
	[ScanPhase("cradlesong")]
	public sealed class PbCradleSong : Phase
	{
		/// <summary>
		/// Motes live in a fixed array of 48 with _moteN in use; a removed mote is replaced by the
		/// last live one.
		/// </summary>
		struct Mote { public float x, y, vx, vy, life, sz; }

		const float W = 300f, H = 310f;
		readonly Mote[] _motes = new Mote[48];
		int _moteN;

		float _ang, _vel, _target, _lastCross, _peak;
		/// <summary>
		/// _t is the phase clock, _deadT the unseen-input timer, _voicedT the remaining voice
		/// credit, _st the last startle in milliseconds and _fx the time of the last prompt.
		/// </summary>
		float _t, _deadT, _voicedT, _st, _fx;
		/// <summary>
		/// -1 marks that no Draw has run yet, so the first frame moves the motes by zero.
		/// </summary>
		float _lastDrawT = -1f;
		int _swings;
		int _lastSign;
		bool _stSet, _fxSet;
		float _bt;

		public override void Enter() => Need = 5;

		int NeedN => Mathf.Max(1, Mathf.RoundToInt(Need));

		public override void Tick(float dt)
		{
			_t += dt;
			SenseStatus mic = R.Mic;
			SenseStatus mot = R.Mot;
			if (mic.Dead)
			{
				SwapTo = !mot.Dead ? "rock" : "cradle";
				return;
			}

			if (mot.Dead)
			{
				SwapTo = !mic.Dead ? "lullaby" : "cradle";
				return;
			}

			// an input still unseen after a grace window → swap to what works
			if (_t > 6f && (!mot.Seen || !mic.Seen))
			{
				// With both conditions held, the earliest swap comes about 9.5 s into the phase.
				_deadT += dt;
			}
			else
			{
				_deadT = 0f;
			}

			if (_deadT > 3.5f)
			{
				SwapTo = mic.Seen ? "lullaby" : (mot.Seen ? "rock" : "cradle");
				return;
			}

			float lvl = R.V.micLevel;
			if (lvl > 0.035f)
			{
				// A level above 0.035 grants 1.5 s of credit, so short breaths between notes keep
				// swings counting.
				_voicedT = 1.5f;
			}
			else
			{
				_voicedT = Mathf.Max(0f, _voicedT - dt);
			}

			// Shake decays by 0.8 per second; anything still above 0.6 startles.
			R.V.pbShake = Mathf.Max(0f, R.V.pbShake - dt * 0.8f);
			if (R.V.pbShake > 0.6f)
			{
				Startle();
			}

			// Full tilt ±1 maps to ±0.65 rad, the same range the pointer cradle uses.
			_target = Mathf.Clamp(R.V.pbTilt, -1f, 1f) * 0.65f;
			float k = (_target - _ang) * 6f - _vel * 1.6f;
			if (Mathf.Abs(k) > 14f)
			{
				Startle();
				k = Mathf.Clamp(k, -14f, 14f);
			}

			_vel += k * dt;
			_ang += _vel * dt;
			_peak = Mathf.Max(_peak, Mathf.Abs(_ang));
			int sign = _ang > 0.02f ? 1 : _ang < -0.02f ? -1 : 0;
			if (sign != 0 && _lastSign != 0 && sign != _lastSign)
			{
				float now = R.Time;
				float half = now - _lastCross;
				if (_lastCross > 0f && half > 0.55f && half < 2.6f && _peak > 0.16f && _peak < 0.78f)
				{
					if (_voicedT > 0f)
					{
						_swings++;
						// Records the half-sway in milliseconds and the mic level scaled by 1000.
						R.PushRaw((int)(half * 1000f), (int)(lvl * 1000f));
						R.Buzz(8);
					}
					else if (!_fxSet || _t - _fx > 2.2f)
					{
						// A silent valid sway shows the prompt at most once every 2.2 s.
						_fxSet = true;
						_fx = _t;
						R.FlashMsg("they sway… sing to them");
					}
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
			float lvl = R.V.micLevel;
			bool voiced = _voicedT > 0f;
			const float cx = W * 0.5f, py = 111.6f;
			c.Save();
			c.Translate(cx, py);
			c.Rotate(_ang);
			c.StrokeArc(0f, 30f, 74f, 0.35f, Mathf.PI - 0.35f, Hex.C(""), 2f);
			c.Glow = 0.5f;
			c.StrokeArc(0f, 30f, 66f, 0.5f, Mathf.PI - 0.5f, Hex.C(""), 6f);
			c.Restore();
			float bx = cx - 66f * Mathf.Sin(_ang), by = py + 66f * Mathf.Cos(_ang);
			R.Cluster(bx, by, 26f, 0.3f + Prog * 0.5f, 0.25f + Prog * 0.3f, t);
			// Clamping to 0.1 s keeps a long gap between draws from making motes jump.
			float fdt = _lastDrawT < 0f ? 0f : Mathf.Clamp(t - _lastDrawT, 0f, 0.1f);
			_lastDrawT = t;
			// While voiced, each frame has a 30% chance to spawn a mote if a slot is free.
			if (voiced && R.Rnd() < 0.3f && _moteN < _motes.Length)
			{
				float px = cx + (R.Rnd() - 0.5f) * 120f;
				_motes[_moteN++] = new Mote
				{
					x = px,
					y = py + 40f,
					vx = (R.Rnd() - 0.5f) * 0.3f,
					vy = -0.7f - R.Rnd() * 0.4f,
					life = 1f,
					sz = 1.6f + R.Rnd() * 1.4f
				};
			}

			DrawMotes(c, fdt);
			// voice meter
			const float top = 241.8f, hgt = 7f, bw = 180f;
			float x = (W - bw) * 0.5f;
			c.FillRect(x, top, bw, hgt, Hex.C(""));
			// The level is tripled, so 0.07 fills 0.21*180 = 37.8 units and 0.334 or more fills
			// the bar.
			float fill = Mathf.Clamp01(lvl * 3f) * bw;
			c.Save();
			if (voiced)
			{
				c.Glow = 0.5f;
			}

			if (fill > 0f)
			{
				c.FillRect(x, top, fill, hgt, Hex.C(voiced ? "#9fe8c0" : "#8fb8ff"));
			}

			c.Restore();
			c.Text(cx, 232.5f, voiced ? "the song carries them" : "sing to them…", 10f,
				Hex.C("#cfe2ff"), Align.Center, false);
			StageDraw.Pips(c, _swings, NeedN, 279f);
		}

		void DrawMotes(StageCanvas c, float fdt)
		{
			// m rescales the per-frame velocities to elapsed time, with one unit per 1/60 s.
			float m = fdt * 60f;
			Color col = Hex.C("#b0b8ff");
			// Iterating backward means the mote moved in by a removal has already been updated
			// this frame.
			for (int i = _moteN - 1; i >= 0; i--)
			{
				Mote mt = _motes[i];
				mt.life -= fdt * 0.7f;
				if (mt.life <= 0f)
				{
					_motes[i] = _motes[--_moteN];
					continue;
				}

				mt.x += mt.vx * m;
				mt.y += mt.vy * m;
				// Downward pull that gradually slows and reverses the rise.
				mt.vy += 0.02f * m;
				_motes[i] = mt;
				float l = Mathf.Clamp01(mt.life);
				c.Save();
				c.Alpha *= l * 0.85f;
				c.Glow = 0.4f;
				c.FillCircle(mt.x, mt.y, mt.sz * Mathf.Max(0.4f, l), col);
				c.Restore();
			}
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

		public override ClusterHint Cluster => ClusterHint.At(
			150f - 66f * Mathf.Sin(_ang), 111.6f + 66f * Mathf.Cos(_ang), 26f, 0.8f);

		// drives the sensed tilt, shake and voice level directly
		public override void AutoPlay(ScanBot bot, float t, float dt)
		{
			// Releases the pointer and writes sensor values directly. Tilt swings ±0.4 at 0.4 Hz
			// (0.26 rad target, 1.25 s half-sways), shake stays 0, and a mic level of 0.06–0.08
			// stays above the 0.035 voice threshold.
			_bt += dt;
			if (bot.Down)
			{
				bot.Release();
			}

			const float peak = 0.4f;
			bot.V.pbTilt = peak * Mathf.Min(1f, _bt / 1.5f) * Mathf.Sin(_bt * (float)Math.PI * 2f * 0.4f);
			bot.V.beta = 35f;
			bot.V.pbShake = 0f;
			bot.V.micLevel = 0.07f + 0.01f * Mathf.Sin(_bt * 2.3f);
		}
	}
}
