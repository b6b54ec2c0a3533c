namespace Buddies.Scan
{
	using System;

	/// <summary>
	/// Small DSP building blocks: band-limited oscillators, analytic envelopes,
	/// frequency sweeps, equal-power panning and biquad filters.
	/// </summary>
	internal static class DspCore
	{
		public const int SampleRate = 48000;
		public const double GainFloor = 0.0001;

		// ------------------------------------------------------------
		// Oscillator waveform
		// ------------------------------------------------------------
		public static double PolyBlep(double t, double dt)
		{
			if (dt <= 0d)
			{
				return 0d;
			}

			if (t < dt)
			{
				double x = t / dt;
				return x + x - x * x - 1;
			}

			if (t > 1d - dt)
			{
				double x = (t - 1d) / dt;
				return x * x + x + x + 1;
			}

			return 0d;
		}

		public static double Sine(double t)
		{
			return Math.Sin(t * 2 * Math.PI);
		}

		public static double Square(double t, double dt)
		{
			double c = (t < 0.5 ? 1 : -1) + PolyBlep(t, dt);
			double tShifted = t + 0.5;
			tShifted -= Math.Floor(tShifted);
			return c - PolyBlep(tShifted, dt);
		}

		public static double Saw(double t, double dt)
		{
			return 2 * t - 1 - PolyBlep(t, dt);
		}

		public static double Triangle(double t)
		{
			return t < 0.5 ? 4 * t - 1 : 3 - 4 * t;
		}

		public static double Wave(string type, double t, double dt)
		{
			switch (type)
			{
				case "sine":
					return Sine(t);
				case "sawtooth":
					return Saw(t, dt);
				case "triangle":
					return Triangle(t);
				default:
					return Square(t, dt);
			}
		}

		// ------------------------------------------------------------
		// Analytic envelopes
		// ------------------------------------------------------------
		/// <summary>
		/// An exponential ramp from <paramref name="v0"/> to <paramref name="v1"/>, sampled
		/// at time <paramref name="t"/> (seconds after the ramp starts), ramping over
		/// <paramref name="dur"/> seconds. Holds <paramref name="v1"/> once
		/// <paramref name="t"/> reaches or passes <paramref name="dur"/>; zero-or-negative
		/// endpoints are nudged up to <see cref="GainFloor"/> so the exponential never hits
		/// its zero singularity.
		/// </summary>
		public static double ExpRamp(double v0, double v1, double t, double dur)
		{
			if (dur <= 0)
			{
				return v1;
			}

			if (t <= 0)
			{
				return v0;
			}

			if (t >= dur)
			{
				return v1;
			}

			if (v0 <= 0)
			{
				v0 = GainFloor;
			}

			if (v1 <= 0)
			{
				v1 = GainFloor;
			}

			return v0 * Math.Pow(v1 / v0, t / dur);
		}

		/// <summary>
		/// Exponential attack from <see cref="GainFloor"/> up to <paramref name="peak"/> over
		/// <paramref name="attack"/> seconds, then an exponential decay from
		/// <paramref name="peak"/> down to <see cref="GainFloor"/> ending at
		/// <paramref name="decayEnd"/> seconds. Holds the silent floor at <c>t</c> &lt;= 0
		/// and once <c>t</c> reaches <paramref name="decayEnd"/>.
		/// </summary>
		public static double AttackDecayEnvelope(double t, double peak, double attack, double decayEnd)
		{
			if (t <= 0)
			{
				return GainFloor;
			}

			if (t < attack)
			{
				return ExpRamp(GainFloor, peak, t, attack);
			}

			if (t < decayEnd)
			{
				return ExpRamp(peak, GainFloor, t - attack, decayEnd - attack);
			}

			return GainFloor;
		}

		/// <summary>
		/// Decay-only envelope: sits at <paramref name="gain"/> from <c>t</c> = 0, then
		/// exponentially decays from <paramref name="gain"/> to <see cref="GainFloor"/> over
		/// <paramref name="dur"/> seconds. Holds the floor once <c>t</c> reaches
		/// <paramref name="dur"/>.
		/// </summary>
		public static double DecayOnlyEnvelope(double t, double gain, double dur)
		{
			if (t <= 0)
			{
				return gain;
			}

			if (t < dur)
			{
				return ExpRamp(gain, GainFloor, t, dur);
			}

			return GainFloor;
		}

		// ------------------------------------------------------------
		// Frequency automation
		// ------------------------------------------------------------
		/// <summary>
		/// Frequency at time <paramref name="t"/> of an exponential sweep from
		/// <paramref name="f0"/> to <paramref name="f1"/> (floored at 20 Hz) over
		/// <paramref name="dur"/> seconds; a constant <paramref name="f0"/> when there is
		/// no sweep target.
		/// </summary>
		public static double FreqAt(double t, double f0, double? f1, double dur)
		{
			if (f1 == null)
			{
				return f0;
			}

			double target = Math.Max(20, f1.Value);
			if (dur <= 0)
			{
				return target;
			}

			if (t <= 0)
			{
				return f0;
			}

			if (t >= dur)
			{
				return target;
			}

			return f0 * Math.Pow(target / f0, t / dur);
		}

		/// <summary>Converts a detune amount in cents to a frequency multiplier.</summary>
		public static double CentsToRatio(double cents)
		{
			return Math.Pow(2, cents / 1200);
		}

		public static double Clamp(double v, double lo, double hi)
		{
			return v < lo ? lo : (v > hi ? hi : v);
		}
	}

	/// <summary>
	/// Equal-power panning of mono and stereo inputs across two output channels.
	/// </summary>
	internal static class Pan
	{
		/// <summary>Distributes a mono input across L/R at a fractional position.</summary>
		/// <param name="x">
		/// Position in -1..1: -1 is hard left, 0 is centered, 1 is hard right. Clamped.
		/// </param>
		public static void MonoToStereo(double x, double input, out double l, out double r)
		{
			x = DspCore.Clamp(x, -1, 1);
			double angle = (x + 1) * 0.5 * Math.PI * 0.5;
			l = input * Math.Cos(angle);
			r = input * Math.Sin(angle);
		}

		/// <summary>
		/// Distributes a stereo input (<paramref name="inL"/>, <paramref name="inR"/>) across
		/// L/R at a fractional position.
		/// </summary>
		/// <param name="x">
		/// Position in -1..1: -1 is hard left, 0 is centered, 1 is hard right. Clamped.
		/// </param>
		public static void StereoToStereo(double x, double inL, double inR, out double l, out double r)
		{
			x = DspCore.Clamp(x, -1, 1);
			if (x <= 0)
			{
				double angle = (x + 1) * Math.PI * 0.5;
				l = inL + inR * Math.Cos(angle);
				r = inR * Math.Sin(angle);
			}
			else
			{
				double angle = x * Math.PI * 0.5;
				l = inL * Math.Cos(angle);
				r = inR + inL * Math.Sin(angle);
			}
		}
	}

	/// <summary>
	/// A transposed Direct-Form-II biquad filter with RBJ cookbook coefficients —
	/// one per channel, kept stateful across samples.
	/// </summary>
	internal sealed class Biquad
	{
		private double _b0, _b1, _b2, _a1, _a2;
		private double _z1, _z2;

		public Biquad(string type, double freq, int sampleRate, double q = 1)
		{
			Configure(type, freq, sampleRate, q);
		}

		public void Configure(string type, double freq, int sampleRate, double q = 1)
		{
			if (freq <= 0)
			{
				freq = 1;
			}

			if (freq >= sampleRate * 0.5)
			{
				freq = sampleRate * 0.5 - 1;
			}

			double omega = 2 * Math.PI * freq / sampleRate;
			double cosw = Math.Cos(omega);
			double alpha = type == "bandpass" ? Math.Max(q, 1e-4) : Math.Pow(10, q / 20.0);
			double sinAlpha = Math.Sin(omega) / (2 * alpha);

			double b0, b1, b2, a0, a1, a2;
			switch (type)
			{
				case "highpass":
					b0 = (1 + cosw) / 2;
					b1 = -(1 + cosw);
					b2 = (1 + cosw) / 2;
					a0 = 1 + sinAlpha;
					a1 = -2 * cosw;
					a2 = 1 - sinAlpha;
					break;
				case "bandpass":
					b0 = sinAlpha;
					b1 = 0;
					b2 = -sinAlpha;
					a0 = 1 + sinAlpha;
					a1 = -2 * cosw;
					a2 = 1 - sinAlpha;
					break;
				default:
					b0 = (1 - cosw) / 2;
					b1 = 1 - cosw;
					b2 = (1 - cosw) / 2;
					a0 = 1 + sinAlpha;
					a1 = -2 * cosw;
					a2 = 1 - sinAlpha;
					break;
			}

			_b0 = b0 / a0;
			_b1 = b1 / a0;
			_b2 = b2 / a0;
			_a1 = a1 / a0;
			_a2 = a2 / a0;
		}

		public void Reset()
		{
			_z1 = 0;
			_z2 = 0;
		}

		public double Process(double x)
		{
			double y = _b0 * x + _z1;
			_z1 = _b1 * x - _a1 * y + _z2;
			_z2 = _b2 * x - _a2 * y;
			return y;
		}
	}
}
