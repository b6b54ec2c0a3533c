/*
 * A stereo feedback echo: each frame reads two delayed taps from a pair of circular history
 * buffers, mixes the send with scaled tap values back into those buffers, and pans the taps into a
 * wet pair. Both taps read both channels, so left and right history feed into each other. The wet
 * pair then goes through a per-channel Biquad low-pass and a fixed wet gain. Process carries the
 * write position and filter state from one call to the next, so blocks are expected in order.
 */
using System;

namespace Buddies.Scan
{
    /// <summary>A stereo feedback delay with a low-passed wet output. L and R delay times
    /// differ so the echo "walks".</summary>
    internal sealed class EchoNetwork
    {
        private readonly int _sampleRate;
        /// <summary>
        /// Delay lengths in frames, rounded from the seconds constants; at 48000 Hz these are 10080
        /// and 13920.
        /// </summary>
        private readonly int _nL;
        private readonly int _nR;
        /// <summary>
        /// The longest lag plus 1024 spare slots, so both taps always land inside the buffer; at
        /// 48000 Hz this is 14944.
        /// </summary>
        private readonly int _bufLen;
        private readonly double[] _histL;
        private readonly double[] _histR;
        private int _widx;
        private readonly Biquad _lpL, _lpR;
        /// <summary>
        /// Cosine and sine weights for 36° and 54°, computed once here so the per-frame loop only
        /// multiplies.
        /// </summary>
        private readonly double _panLCos, _panLSin, _panRCos, _panRSin;

        private const double DelayLSeconds = 0.210d;   // 210 ms
        private const double DelayRSeconds = 0.290d;   // 290 ms - offbeat, so it reads as a trail
        private const double Feedback = 0.34d;
        private const double LowpassHz = 2600d;
        private const double Wet = 0.50d;

        public EchoNetwork(int sampleRate)
        {
            _sampleRate = sampleRate;
            _nL = (int)Math.Round(DelayLSeconds * sampleRate);
            _nR = (int)Math.Round(DelayRSeconds * sampleRate);
            _bufLen = Math.Max(_nL, _nR) + 1024;
            _histL = new double[_bufLen]; _histR = new double[_bufLen];
            _widx = 0;
            _lpL = new Biquad("lowpass", LowpassHz, sampleRate, 1d);
            _lpR = new Biquad("lowpass", LowpassHz, sampleRate, 1d);
            const double ang = 36.0d * Math.PI / 180d;
            _panLCos = Math.Cos(ang); _panLSin = Math.Sin(ang);
            const double angR = 54.0d * Math.PI / 180d;
            _panRCos = Math.Cos(angR); _panRSin = Math.Sin(angR);
        }

        /// <summary>
        /// Returns the buffer index written `lag` frames ago. C# `%` keeps the sign of the
        /// dividend, so a negative result is wrapped up by one length: with _widx 5, lag 10080 and
        /// length 14944, -10075 becomes 4869.
        /// </summary>
        private int Tap(int lag)
        {
            int idx = (_widx - lag) % _bufLen;
            if (idx < 0) idx += _bufLen;
            return idx;
        }

        public void Process(double[] sendL, double[] sendR, double[] wetL, double[] wetR, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // Both taps are read before this frame's write, so a lag of n returns the value
                // written exactly n frames earlier.
                int r0 = Tap(_nL);
                int r1 = Tap(_nR);
                double a0 = _histL[r0]; double a1 = _histR[r0];
                double b0 = _histL[r1]; double b1 = _histR[r1];
                // Each channel's feedback sums its own history at both lags, scaled by 0.34,
                // before it is added to the new send.
                double fbL = Feedback * (a0 + b0);
                double fbR = Feedback * (a1 + b1);
                double wL = sendL[i] + fbL;
                double wR = sendR[i] + fbR;
                _histL[_widx] = wL; _histR[_widx] = wR;
                // Advance after the write so the next Tap call measures lags from the following
                // slot.
                _widx++; if (_widx >= _bufLen) _widx = 0;
                double sL = a0 + a1 * _panLCos;
                double sLd = a1 * _panLSin;
                double sR = b0 * _panRCos;
                double sRd = b1 + b0 * _panRSin;
                double rawL = sL + sR;
                double rawR = sLd + sRd;
                double fL = _lpL.Process(rawL);
                double fR = _lpR.Process(rawR);
                wetL[i] = fL * Wet;
                wetR[i] = fR * Wet;
            }
        }
    }
}
