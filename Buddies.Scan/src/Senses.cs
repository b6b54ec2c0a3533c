/*
 * Reads the microphone, camera and motion sensors into one shared SenseValues object and tracks
 * each channel's health in its own SenseStatus. The constructor settles microphone and camera
 * availability from the device lists. The Start methods open a device, Update routes each frame to
 * ReadMic, ReadCam and ReadMot for whichever are running, and the Stop methods or Dispose shut
 * them down. ReadMic removes an estimate of the game's own sound (SelfOut, set by the caller)
 * before gating, gain and onset detection. ReadCam shrinks frames to 48x36 for colour and motion,
 * and ReadMot derives shake, tilt, flip and heading. A non-null Override replaces the computed
 * values at the end of every Update.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using Gyroscope = UnityEngine.InputSystem.Gyroscope;
using Unity.Collections;

namespace Buddies.Scan
{
    /// <summary>Live senses, read each frame, normalised 0..1. One class so every
    /// mode pulls the same numbers — mic for blow/shout, camera for hide /
    /// point, accelerometer for shake and tilt. Update() must be called once per
    /// frame while any of these is needed; Dispose() keeps the mic/cam off.</summary>
    public sealed class Senses : IDisposable
    {
        public PermState MicPerm = PermState.Unknown;
        public PermState CamPerm = PermState.Unknown;
        /// <summary>
        /// Output values shared by every mode; Update and the Read methods write into this one
        /// instance rather than replacing it.
        /// </summary>
        public readonly SenseValues V = new SenseValues();
        /// <summary>
        /// Per-channel health: Granted comes from the constructor or SetPerm, Ok means data has
        /// arrived since the last Start, Seen means a non-trivial signal was observed, and Dead/Why
        /// record why the channel gave up.
        /// </summary>
        public readonly SenseStatus Mic = new SenseStatus();
        public readonly SenseStatus Cam = new SenseStatus();
        public readonly SenseStatus Mot = new SenseStatus();
        public bool Phone;
        /// <summary>
        /// -1 means no reading yet; ReadMot overwrites these only when the light or magnetic sensor
        /// exists and is enabled.
        /// </summary>
        public float Lux = -1f, Mag = -1f;
        public SenseValues Override;           // desk scenario: wins over real sensors when set

        // mic --------------------------------------------------------------
        private const int MicRate = 16000;
        private string _micDev;
        private AudioClip _clip;
        private bool _micOn;
        private float _micStartT;
        private float _micAvg = 0.02f, _env = 0.01f;   // baseline and breath envelope
        public readonly System.Text.StringBuilder Log = new System.Text.StringBuilder();
        /// <summary>
        /// _rmsP50 holds a running sum of raw mic RMS, divided by _rmsN when the 2 s log line is
        /// written, so it is an average; all of these reset after each log line.
        /// </summary>
        private float _rmsP50, _rmsMax; private int _rmsN; private float _logT;
        /// <summary>
        /// Holds the latest 1024-sample mic window; Pitch reads it in place, so it must not be
        /// touched between ReadMic's fill and the Pitch call.
        /// </summary>
        private readonly float[] _buf = new float[2048];
        public float SelfOut;                  // the game's own output, set from outside — the mic hears it
        private float _selfHeld, _selfHeldT;   // decaying peak of self-sound: the tap's thud outlives the moment
        /// <summary>
        /// _selfPrev is last frame's SelfOut, used to spot sudden jumps in the game's own output;
        /// _onsetHold is the remaining time (seconds) during which mic onsets are refused.
        /// </summary>
        private float _selfPrev, _onsetHold;
        private float _voiceSum, _voiceMax, _selfSum; private int _onsetsN, _refusedN;
        /// <summary>
        /// _gain multiplies gated mic headroom into a level and stays within 3..8 once adapted;
        /// _floor is the tracked noise floor of the echo-cancelled signal.
        /// </summary>
        private float _gain = 5f, _floor = 0.004f;
        private float _k = 0.6f;               // estimated ratio of mic level to the game's own output

        // camera -----------------------------------------------------------
        private WebCamTexture _cam;
        private RenderTexture _small;
        private bool _camOn;
        private float _camStartT;
        private int _camFrames;
        private bool _readPending;
        /// <summary>
        /// Holds the RGBA bytes of the last analysed 48x36 frame; null right after StartCam, so the
        /// first frame after a restart produces no motion value.
        /// </summary>
        private byte[] _prev;                  // previous small frame for motion

        // motion -----------------------------------------------------------
        private bool _motOn;
        private float _motStartT;
        private Vector3 _lastAcc;
        private bool _haveAcc;
        private float _lastBeta;
        private bool _haveBeta;
        private float _flipDecay;
        /// <summary>
        /// Input System timestamp of the last accelerometer sample consumed; a repeated timestamp
        /// means no new sample arrived this frame.
        /// </summary>
        private double _lastAccTime;

        public Senses()
        {
            // Phone is true on mobile platforms and also on any platform where an accelerometer is
            // present.
            Phone = Application.isMobilePlatform || Accelerometer.current != null;
            Mot.Granted = Accelerometer.current != null;
            if (!Mot.Granted) { Mot.Dead = true; Mot.Why = "no motion sensors"; }
            // We never ask for a device we haven't enumerated — Microphone.Start/WebCamTexture
            // with no matching device asserts inside Unity and kills the game.
            MicPerm = Microphone.devices != null && Microphone.devices.Length > 0 ? PermState.Granted : PermState.Denied;
            CamPerm = WebCamTexture.devices != null && WebCamTexture.devices.Length > 0 ? PermState.Granted : PermState.Denied;
            Mic.Granted = MicPerm == PermState.Granted;
            Cam.Granted = CamPerm == PermState.Granted;
            if (MicPerm == PermState.Denied) Mic.Why = "no microphone";
            if (CamPerm == PermState.Denied) Cam.Why = "no camera";
        }
        /// <summary>
        /// A sense is offered to modes only while it is both granted and not dead, so any runtime
        /// failure in a Read method removes it from the mask.
        /// </summary>
        public SenseMask Mask => new SenseMask
        {
            Mic = Mic.Granted && !Mic.Dead, Cam = Cam.Granted && !Cam.Dead,
            Mot = Mot.Granted && !Mot.Dead, Phone = Phone,
        };

        /// <summary>Permissions are settled in the constructor from the device lists;
        /// this only yields a frame.</summary>
        public IEnumerator Request(string which) { yield return null; }
        /// <summary>
        /// Any value of which other than "mic" is applied to the camera. Granting clears Dead and
        /// Why; Denied and DeniedForever mark the channel dead, and other states change only
        /// Granted.
        /// </summary>
        private void SetPerm(string which, PermState s)
        {
            var st = which == "mic" ? Mic : Cam;
            if (which == "mic") MicPerm = s; else CamPerm = s;
            st.Granted = s == PermState.Granted;
            if (st.Granted) { st.Dead = false; st.Why = ""; }
            else if (s == PermState.Denied || s == PermState.DeniedForever)
            { st.Dead = true; st.Why = s == PermState.DeniedForever ? "blocked in settings" : "denied"; }
        }
        /// <summary>Jump to this app's system settings page. Currently a no-op.</summary>
        public static void OpenAppSettings() { }

        // lifecycle --------------------------------------------------------
        public void StartMic()
        {
            // Repeated calls are ignored while running, and a channel without a granted device is
            // never opened.
            if (_micOn || !Mic.Granted) return;
            try
            {
                var devs = Microphone.devices;
                if (devs == null || devs.Length == 0) { Mic.Dead = true; Mic.Why = "no microphone"; return; }
                _micDev = devs[0];
                // Looping with a length of 1 s at 16 kHz makes the clip a 16000-sample ring buffer
                // that ReadMic reads backwards from the write position.
                _clip = Microphone.Start(_micDev, true, 1, MicRate);
                if (_clip == null) { Mic.Dead = true; Mic.Why = "mic did not start"; return; }
                _micOn = true; _micStartT = Time.realtimeSinceStartup;
                // Clearing Ok makes ReadMic wait again for a positive write position before
                // trusting the data.
                Mic.Ok = false; Mic.Seen = false;
            }
            catch (Exception e) { Mic.Dead = true; Mic.Why = "mic error " + e.GetType().Name; }
        }
        public void StopMic()
        {
            if (!_micOn) return;
            try { if (Microphone.IsRecording(_micDev)) Microphone.End(_micDev); } catch { }
            _micOn = false; _clip = null; Mic.Ok = false;
            // Output values are zeroed so modes never act on a stale level after the mic stops.
            V.mic = 0f; V.micLevel = 0f; V.pitch = 0f; V.onset = 0f;
        }

        public void StartCam()
        {
            if (_camOn || !Cam.Granted) return;
            try
            {
                var devs = WebCamTexture.devices;
                if (devs == null || devs.Length == 0) { Cam.Dead = true; Cam.Why = "no camera"; return; }
                int pick = -1;
                // The first device that is not front-facing is preferred; if every camera faces
                // the user, device 0 is used.
                for (int i = 0; i < devs.Length; i++) if (!devs[i].isFrontFacing) { pick = i; break; }
                if (pick < 0) pick = 0;
                _cam = new WebCamTexture(devs[pick].name, 640, 480, 30);
                _cam.Play();
                _camOn = true; _camStartT = Time.realtimeSinceStartup; _camFrames = 0; _prev = null;
                Cam.Ok = false; Cam.Seen = false;
                // The 48x36 target is created once and reused across camera restarts; only Dispose
                // releases it.
                if (_small == null)
                {
                    _small = new RenderTexture(48, 36, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    _small.name = "cam-small"; _small.filterMode = FilterMode.Bilinear; _small.Create();
                }
            }
            catch (Exception e) { Cam.Dead = true; Cam.Why = "camera error " + e.GetType().Name; }
        }
        public void StopCam()
        {
            if (!_camOn) return;
            try { if (_cam != null) { if (_cam.isPlaying) _cam.Stop(); UnityEngine.Object.Destroy(_cam); } } catch { }
            // _readPending is cleared so the next StartCam can issue a readback even if an older
            // request never called back.
            _cam = null; _camOn = false; Cam.Ok = false; _readPending = false;
        }
        /// <summary>True when frames are flowing right now (after the first decode), not merely
        /// when the webcam was started.</summary>
        public bool CamActive => _camOn && _cam != null && _cam.isPlaying && _camFrames > 0;

        public void StartMot()
        {
            if (_motOn || !Mot.Granted) return;
            // Each available sensor is enabled, so ReadMot can find gravity, gyro, light and
            // magnetic readings; failures on individual devices are swallowed so the rest still
            // start.
            foreach (var d in new InputDevice[] { Accelerometer.current, GravitySensor.current,
                Gyroscope.current, LightSensor.current, MagneticFieldSensor.current })
                try { if (d != null && !d.enabled) InputSystem.EnableDevice(d); } catch { }
            _motOn = true; _motStartT = Time.realtimeSinceStartup;
            _haveAcc = false; _haveBeta = false;
            Mot.Ok = false; Mot.Seen = false;
        }
        public void StopMot()
        {
            if (!_motOn) return;
            foreach (var d in new InputDevice[] { Accelerometer.current, GravitySensor.current,
                Gyroscope.current, LightSensor.current, MagneticFieldSensor.current })
                try { if (d != null && d.enabled) InputSystem.DisableDevice(d); } catch { }
            _motOn = false; Mot.Ok = false;
        }

        // per-frame --------------------------------------------------------
        public void Update(float dt)
        {
            // Each reader runs only while its channel is on; a reader that marks its channel dead
            // stops it, so later frames skip it.
            if (_micOn) ReadMic(dt);
            if (_camOn) ReadCam();
            if (_motOn) ReadMot(dt);
            // pulses decay on their own
            V.shake = Mathf.Max(0f, V.shake - dt * 0.8f);
            _flipDecay = Mathf.Max(0f, _flipDecay - dt * 2f);
            V.flip = _flipDecay;
            if (V.onset > 0f) V.onset = Mathf.Max(0f, V.onset - dt * 4f);
            // touch count from the polling backend (input manager owns gestures;
            // this is only "how many fingers are down")
            int td = 0;
            foreach (var d in InputSystem.devices)
            {
                if (d is Touchscreen ts)
                    foreach (var t in ts.touches) if (t.isInProgress) td++;
            }
            V.touchN = td;
            // Done last, so an override wins over every value computed above, including the decays
            // and touch count.
            if (Override != null) V.CopyFrom(Override);
        }

        private void ReadMic(float dt)
        {
            if (_clip == null) return;
            int pos;
            try { pos = Microphone.GetPosition(_micDev); } catch { Mic.Dead = true; Mic.Why = "mic lost"; StopMic(); return; }
            // Until the first positive write position arrives the mic gets 4 s of grace; after
            // that it is declared silent and stopped.
            if (pos <= 0 && !Mic.Ok)
            {   // Android grants the OS permission async — wait out the first seconds
                if (Time.realtimeSinceStartup - _micStartT > 4f) { Mic.Dead = true; Mic.Why = "mic silent"; StopMic(); }
                return;
            }
            Mic.Ok = true;
            int n = _clip.samples; const int win = 1024;
            // Takes the last 1024 samples before the write position, wrapping around the ring
            // buffer. With n = 16000 and pos = 500, start = 15476; that passes the end, so 524
            // samples come from 15476 and 500 from 0.
            int start = (pos - win + n) % n;
            if (start + win <= n) _clip.GetData(_buf, start);
            else
            {
                var a = new float[n - start]; var b = new float[win - (n - start)];
                _clip.GetData(a, start); _clip.GetData(b, 0);
                Array.Copy(a, 0, _buf, 0, a.Length); Array.Copy(b, 0, _buf, a.Length, b.Length);
            }
            // RMS uses only the newest 512 of the 1024 samples, which keeps the level responsive
            // while Pitch still gets the full window.
            double s = 0; for (int i = win - 512; i < win; i++) s += _buf[i] * _buf[i];
            float radio = (float)Math.Sqrt(s / 512.0);
            float selfo = SelfOut; float now = Time.realtimeSinceStartup;
            // A jump in the game's own output of more than 1.8x above 0.006 opens a 0.25 s window
            // in which mic onsets are refused, so the game's own sounds do not trigger onsets.
            if (selfo > _selfPrev * 1.8f && selfo > 0.006f) _onsetHold = 0.25f;
            _selfPrev = selfo; _onsetHold = Mathf.Max(0f, _onsetHold - dt);
            // The self-output peak is held for 0.30 s, then decays with a 0.12 s time constant but
            // never below the current SelfOut.
            if (selfo >= _selfHeld) { _selfHeld = selfo; _selfHeldT = now; }
            else if (now - _selfHeldT > 0.30f) _selfHeld = Mathf.Max(selfo, _selfHeld * Mathf.Exp(-dt / 0.12f));
            if (_selfHeld > 0.004f && radio > 0.0005f)
            {
                // The observed ratio of mic level to self output is capped at 8. _k falls toward
                // it with a 0.30 s time constant but rises with 5 s, so a burst of real voice
                // during game sound only slowly inflates the echo estimate.
                float obs = Mathf.Min(radio / _selfHeld, 8f);
                _k = Mathf.Lerp(_k, obs, 1f - Mathf.Exp(-dt / (obs < _k ? 0.30f : 5.0f)));
            }
            // Echo estimate is padded by 30%; with _k 0.6 and a held self level of 0.05, echo =
            // 0.039.
            float echo = _k * _selfHeld * 1.3f;
            // the mic observes radio ~ sqrt(K*selfHeard² + voiceheard²): power subtracts, not level
            float rms = radio; radio = Mathf.Sqrt(Mathf.Max(0f, radio*radio - echo*echo));
            // chase downward fast, upward slowly — so held voice can't drag the floor up
            _floor = radio < _floor ? Mathf.Lerp(_floor, radio, 0.25f) : Mathf.Lerp(_floor, radio, dt * 0.08f);
            // Only signal above 2.5x the floor plus 0.0015 counts; e.g. floor 0.004 and radio 0.02
            // give headroom 0.02 - 0.01 - 0.0015 = 0.0085.
            float headroom = Mathf.Max(0f, radio - _floor * 2.5f - 0.0015f);
            // The envelope follows rises instantly and decays with a 1.5 s time constant.
            _env = Mathf.Max(headroom, _env * Mathf.Exp(-dt / 1.5f));
            if (_env > 0.02f)
            {   // slow, multiplicative, and held during decay: the envelope leans between blasts,
                // which would otherwise read as "gain creeping up" within a second.
                float target = Mathf.Clamp(0.16f / _env, 3f, 8f);
                _gain = Mathf.Lerp(_gain, target, 1f - Mathf.Exp(-dt / (target < _gain ? 0.30f : 2.5f)));
            }
            float lvl = headroom * _gain;
            if (rms > 0.005f) Mic.Seen = true;
            V.micLevel = lvl;
            // mic saturates at 1 once the level reaches 0.2.
            float t = Mathf.Min(1f, lvl * 5f);
            V.mic = t;
            // An onset is a jump of more than 0.12 above the slow average of t, which itself moves
            // 10% toward t each frame.
            bool onset = t - _micAvg > 0.12f;
            if (onset && _onsetHold > 0f) { onset = false; _refusedN++; }
            // report once per crossing — the envelope stays at 1 through a sustained blow, so
            // re-firing would flood the log; firing again needs a quiet gap first.
            if (onset && V.onset < 0.5f) _onsetsN++;
            // A fresh onset sets the pulse to 1, and otherwise it shrinks by 40% each mic frame,
            // on top of the 4-per-second decay in Update.
            V.onset = Mathf.Max(0f, onset ? 1f : V.onset * 0.6f);
            _micAvg = _micAvg * 0.9f + t * 0.1f;
            // Pitch runs only while the level is clearly above quiet, so background noise reports
            // 0 Hz.
            V.pitch = t > 0.12f ? Pitch(_buf, win) : 0f;
            _rmsMax = Mathf.Max(_rmsMax, rms); _rmsP50 += rms; _rmsN++;
            _voiceSum += radio; _voiceMax = Mathf.Max(_voiceMax, radio); _selfSum += selfo;
            _logT += dt;
            // Every 2 s of accumulated dt one summary line is appended to Log, and all the rollup
            // counters restart.
            if (_logT > 2f)
            {   // per-2s rollups
                // Guards against division by zero when no frames were counted.
                float d = Mathf.Max(1, _rmsN);
                Log.Append("[SCAN-MIC] rms avg ").Append((_rmsP50 / d).ToString("0.0000"))
                   .Append(" max ").Append(_rmsMax.ToString("0.0000"))
                   .Append(" | voice avg ").Append((_voiceSum / d).ToString("0.0000")).Append(" max ").Append(_voiceMax.ToString("0.0000"))
                   .Append(" | self avg ").Append((_selfSum / d).ToString("0.0000"))
                   .Append(" k ").Append(_k.ToString("0.00"))
                   .Append(" | floor ").Append(_floor.ToString("0.0000"))
                   .Append(" gain ").Append(_gain.ToString("0.0"))
                   .Append(" level ").Append(V.micLevel.ToString("0.000"))
                   .Append(" onsets ").Append(_onsetsN).Append(" refused ").Append(_refusedN)
                   .Append(" pitch ").Append(V.pitch.ToString("0")).Append('\n');
                _logT = 0f; _rmsMax = 0f; _rmsP50 = 0f; _rmsN = 0; _voiceSum = 0; _voiceMax = 0; _selfSum = 0; _onsetsN = 0; _refusedN = 0;
            }
        }
        /// <summary>
        /// Shared scratch array, indexed by lag; only entries from lo to hi are written and read on
        /// each call.
        /// </summary>
        private static readonly float[] _nsdf = new float[1024];
        /// <summary>McLeod-lite: normalised autocorrelation over roughly 70–1230 Hz, first strong peak.</summary>
        private static float Pitch(float[] x, int n)
        {
            // Lags 13..228 at 16 kHz cover 16000/228 ≈ 70 Hz up to 16000/13 ≈ 1231 Hz; hi also
            // stays under half the window so each lag has enough overlapping pairs.
            int lo = 13, hi = Math.Min(n / 2, 228);
            int best = -1;
            var nsdf = _nsdf;
            for (int tau = lo; tau <= hi; tau++)
            {
                double m = 0, acf = 0;
                // Every other sample is used to halve the cost; the normalised value 2m/acf lies
                // in -1..1, with 1 meaning a perfect repeat at that lag.
                for (int i = 0; i + tau < n; i += 2) { m += x[i] * x[i + tau]; acf += x[i] * x[i] + x[i + tau] * x[i + tau]; }
                nsdf[tau] = acf > 1e-9 ? (float)(2.0 * m / acf) : 0f;
            }
            float peak = 0; for (int tau = lo; tau <= hi; tau++) peak = Mathf.Max(peak, nsdf[tau]);
            // Frames whose best correlation is below 0.55 are treated as unpitched and report 0.
            if (peak < 0.55f) return 0f;
            // Picks the first local maximum within 85% of the overall peak rather than the peak
            // itself, which keeps the shortest lag and avoids jumping to a multiple of the period.
            for (int tau = lo + 1; tau < hi; tau++)
                if (nsdf[tau] > nsdf[tau - 1] && nsdf[tau] >= nsdf[tau + 1] && nsdf[tau] > peak * 0.85f)
                { best = tau; break; }
            if (best < 0) return 0f;
            float y0 = nsdf[best - 1], y1 = nsdf[best], y2 = nsdf[best + 1];
            float d = y0 - 2f * y1 + y2;
            // Parabolic interpolation through three points gives a sub-lag offset, clamped to ±1.
            float off = Mathf.Abs(d) > 1e-6f ? 0.5f * (y0 - y2) / d : 0f;
            // Example: best = 100 with offset 0.2 gives 16000 / 100.2 ≈ 159.7 Hz.
            return MicRate / (best + Mathf.Clamp(off, -1f, 1f));
        }

        private void ReadCam()
        {
            if (_cam == null) return;
            // Only real decoded frames wider than 16 pixels count; before that the webcam may
            // report a placeholder size.
            if (_cam.didUpdateThisFrame && _cam.width > 16) { _camFrames++; Cam.Ok = true; }
            if (!Cam.Ok)
            {   // some builds block without ever prompting-and-throwing
                // Six seconds without a frame marks the camera dead and stops it.
                if (Time.realtimeSinceStartup - _camStartT > 6f) { Cam.Dead = true; Cam.Why = "camera gave no frames"; StopCam(); }
                return;
            }
            // Odd-numbered frames are skipped, so analysis runs on every second decoded frame.
            if (!_cam.didUpdateThisFrame || (_camFrames & 1) != 0) return;   // ~15 fps is plenty
            if (SystemInfo.supportsAsyncGPUReadback)
            {
                // Only one readback is in flight at a time; frames arriving while one is pending
                // are dropped rather than queued.
                if (_readPending) return;
                Graphics.Blit(_cam, _small);
                _readPending = true;
                AsyncGPUReadback.Request(_small, 0, TextureFormat.RGBA32, r =>
                {
                    _readPending = false;
                    // The callback arrives on a later frame, so it checks that the camera is still
                    // on before writing values.
                    if (r.hasError || !_camOn) return;
                    var data = r.GetData<byte>();
                    // ToArray gives Analyze its own copy, which is then kept as _prev for the next
                    // motion comparison.
                    Analyze(data.ToArray(), 48 * 36);
                });
            }
            else
            {   // blocking copy — Android without async readback is rare
                int fw = _cam.width, fh = _cam.height;
                if (_px == null || _px.Length != fw * fh) _px = new Color32[fw * fh];
                _cam.GetPixels32(_px);
                var small = new byte[48 * 36 * 4];
                for (int y = 0; y < 36; y++)
                    for (int x = 0; x < 48; x++)
                    {
                        // Point-samples the centre of each of the 48x36 cells from the full frame;
                        // e.g. with a 640-wide frame, x = 0 reads column (int)(0.5*640/48) = 6.
                        var c = _px[(int)((y + 0.5f) * fh / 36f) * fw + (int)((x + 0.5f) * fw / 48f)];
                        int i = (y * 48 + x) * 4; small[i] = c.r; small[i + 1] = c.g; small[i + 2] = c.b; small[i + 3] = 255;
                    }
                Analyze(small, 48 * 36);
            }
        }
        private Color32[] _px;
        /// <summary>
        /// Averages colour over all n pixels and compares each channel with the previous frame for
        /// motion. Hue, saturation and brightness describe the mean colour, not individual pixels.
        /// </summary>
        private void Analyze(byte[] img, int n)
        {   // img is n RGBA pixels, top row first (Unity: devices usually come upright already)
            double sr = 0, sg = 0, sb = 0, lum = 0, diff = 0;
            for (int i = 0; i < n * 4; i += 4)
            {
                sr += img[i]; sg += img[i + 1]; sb += img[i + 2];
                // Brightness uses the standard Rec. 601 luma weights on gamma-encoded bytes.
                lum += img[i] * .299 + img[i + 1] * .587 + img[i + 2] * .114;
                if (_prev != null) diff += Math.Abs(img[i] - _prev[i]) + Math.Abs(img[i + 1] - _prev[i + 1]) + Math.Abs(img[i + 2] - _prev[i + 2]);
            }
            V.bright = Mathf.Min(1f, (float)(lum / n / 255.0));
            V.camLevel = V.bright;   // same luma, named as a general camera level: picture quality, dimming, light alarm
            double r = sr / n / 255, g = sg / n / 255, b = sb / n / 255;
            double mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            V.sat = mx > 0 ? (float)((mx - mn) / mx) : 0f;
            double h = 0;
            // HSV hue of the mean colour in degrees, 0..360; a grey mean (max equals min) leaves
            // hue at 0.
            if (mx != mn)
            {
                if (mx == r) h = ((g - b) / (mx - mn)) % 6;
                else if (mx == g) h = (b - r) / (mx - mn) + 2;
                else h = (r - g) / (mx - mn) + 4;
                h *= 60; if (h < 0) h += 360;
            }
            V.hue = (float)h;
            // Motion is the mean per-channel absolute change divided by 40: an average change of
            // 20 levels reads 0.5, and 40 or more saturates at 1.
            if (_prev != null) V.motion = Mathf.Min(1f, (float)(diff / (n * 3) / 40.0));
            _prev = img;
            if (V.camLevel > 0.02f) Cam.Seen = true;
        }

        private void ReadMot(float dt)
        {
            var acc = Accelerometer.current;
            // This can only happen if the accelerometer disappears after start; the channel is
            // marked dead but not stopped.
            if (acc == null) { Mot.Dead = true; Mot.Why = "no accelerometer"; return; }
            double t = acc.lastUpdateTime;
            // A new sample is processed when its timestamp changes or none has been seen yet, so
            // shake reacts once per sample rather than once per frame.
            if (!_haveAcc || t != _lastAccTime)
            {
                var a = acc.acceleration.ReadValue() * 9.80665f;     // Unity reports g
                V.ax = a.x; V.ay = a.y; V.az = a.z;
                if (_haveAcc)
                {
                    // Shake input is the L1 change between successive samples in m/s²; a change of
                    // 10 adds 0.6 to shake and 0.5 to pbShake.
                    float d = Mathf.Abs(a.x - _lastAcc.x) + Mathf.Abs(a.y - _lastAcc.y) + Mathf.Abs(a.z - _lastAcc.z);
                    V.shake = Mathf.Min(1f, V.shake * 0.6f + d * 0.06f);
                    V.pbShake = Mathf.Min(1f, V.pbShake * 0.7f + d * 0.05f);
                }
                _lastAcc = a; _haveAcc = true; _lastAccTime = t;
                Mot.Ok = true; Mot.Seen = true;
            }
            else if (!Mot.Ok && Time.realtimeSinceStartup - _motStartT > 3f)
            { Mot.Dead = true; Mot.Why = "motion gave no samples"; return; }

            // gravity sensor gives orientation cleanly; fall back to raw accel
            var grav = GravitySensor.current;
            // Without a gravity sensor, raw acceleration is used, so shaking also moves the
            // orientation angles.
            var g = (grav != null && grav.enabled) ? grav.gravity.ReadValue() : acc.acceleration.ReadValue();
            // Near-zero vectors (free fall or missing data) are skipped so normalising never
            // divides by zero.
            if (g.sqrMagnitude > 1e-4f)
            {
                g.Normalize();
                float beta = Mathf.Atan2(-g.y, -g.z) * Mathf.Rad2Deg;   // nod: face nose AWAY when phone normal
                float gamma = Mathf.Asin(Mathf.Clamp(g.x, -1f, 1f)) * Mathf.Rad2Deg; // tilt around the long axis
                V.oriB = beta; V.oriG = gamma; V.beta = beta;
                V.tiltX = Mathf.Clamp(gamma / 45f, -1f, 1f);
                // tiltY is 0 at the 30° reading angle and reaches ±1 at 75° and -15°; tiltX
                // reaches ±1 at ±45° of roll, and pbTilt at ±28°.
                V.tiltY = Mathf.Clamp((beta - 30f) / 45f, -1f, 1f);   // 30° = hand-held reading angle
                V.pbTilt = Mathf.Clamp(gamma / 28f, -1f, 1f);
                // A jump of more than 70° between samples reads as a flip and fires a pulse that
                // Update decays.
                if (_haveBeta && Mathf.Abs(beta - _lastBeta) > 70f) _flipDecay = 1f;
                _lastBeta = beta; _haveBeta = true;
                // heading: gyro around gravity, so it holds when the phone is on the floor
                var gyro = Gyroscope.current;
                if (gyro != null && gyro.enabled)
                {
                    // Angular velocity projected onto the unit gravity vector gives the spin rate
                    // around the vertical in rad/s, which is integrated over dt into degrees.
                    float spin = -Vector3.Dot(gyro.angularVelocity.ReadValue(), g) * Mathf.Rad2Deg * dt;
                    // Double modulo wraps negatives into 0..360: -30 becomes 330.
                    V.heading = ((V.heading + spin) % 360f + 360f) % 360f;
                    V.oriA = V.heading;
                }
            }
            var light = LightSensor.current;
            if (light != null && light.enabled) Lux = light.lightLevel.ReadValue();
            var mag = MagneticFieldSensor.current;
            if (mag != null && mag.enabled) Mag = mag.magneticField.ReadValue().magnitude;
        }

        /// <summary>
        /// Stops every channel and releases the shared 48x36 render texture; StartCam creates a new
        /// one if it is called again.
        /// </summary>
        public void Dispose() { StopMic(); StopCam(); StopMot(); if (_small != null) { _small.Release(); UnityEngine.Object.Destroy(_small); _small = null; } }
        public bool MicLive => _micOn;
        public Texture CamTexture => _cam;
        /// <summary>
        /// Rotation and mirroring come from the live webcam so callers can orient CamTexture; both
        /// fall back to neutral values when no camera is open.
        /// </summary>
        public int CamRotation => _cam != null ? _cam.videoRotationAngle : 0;
        public bool CamMirror => _cam != null && _cam.videoVerticallyMirrored;
    }
}
