using System;
using System.Collections;
using System.Diagnostics;
using System.Threading.Tasks;
using Buddies.Net;
using UnityEngine;

namespace Buddies.Cards
{
    // The camera READER of tickets: the scanner screen's viewfinder. The image is QrKit's; the
    // ticket on it is CapsuleKit's.
    //
    //   - The BACK camera when there is one, else the first camera found.
    //   - A FRAME at a time on a worker thread -- the luminance walk and decode off the main thread.
    //   - HALF RESOLUTION on every second frame, FULL on the other. The half luminance is a 2x2 mean.
    //
    // The camera may sit rotated and mirrored; we scan the frame RAW and rotate the preview to
    // match in Draw().
    public sealed class CapsuleScanner
    {
        private WebCamTexture _cam;
        /// <summary>
        /// _px, _lum and _half are handed to the worker without copying. Tick only refills them
        /// while _busy is false.
        /// </summary>
        private Color32[] _px;           // the frame as read off the camera.
        private byte[] _lum;             // the full luminance that is decoded.
        private byte[] _half;            // the half luminance that is decoded.
        private int _w, _h;              // of _px.
        private int _tries, _reads;
        private float _lastT;
        /// <summary>
        /// The volatile flags cross the worker and main threads. _busy keeps one decode in flight,
        /// and _found stops further grabs until taken.
        /// </summary>
        private volatile bool _busy;
        private volatile string _found;  // a recognised ticket, waiting for the UI thread.

        // Why the viewfinder has no picture: a human reason with the concrete fix, so a tester
        // without the log reads what went wrong. Null while the viewfinder is live.
        public string Why { get; private set; }
        public bool Asking { get; private set; }

        public bool Running => _cam != null && _cam.isPlaying;
        /// <summary>
        /// Some platforms report a tiny placeholder size before the first real frame. Width above
        /// 32 treats the stream as live.
        /// </summary>
        public bool Live => Running && _cam.width > 32;
        public Texture Texture => _cam;

        private long _decodeTicks;
        private int _decodes;
        /// <summary>
        /// Mean decode time in ms, from Stopwatch ticks, over decodes since the last Stop.
        /// </summary>
        public double DecodeMs => _decodes == 0 ? 0 : (_decodeTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency) / _decodes;

        public IEnumerator Start()
        {
            Why = null;
            _found = null;
            _tries = 0;
            _reads = 0;
            try
            {
                WebCamDevice[] devices = WebCamTexture.devices;
                if (devices == null || devices.Length == 0)
                {
                    Why = "NO CAMERA ON THIS DEVICE - PASTE THE CODE INSTEAD";
                    yield break;
                }
                int pick = -1;
                for (int i = 0; i < devices.Length; i++)
                {
                    // Takes the first camera that is not front facing, else the first listed.
                    if (!devices[i].isFrontFacing) { pick = i; break; }
                }
                if (pick < 0) pick = 0;
                // 1280x720 at 30 fps is a request; the device may deliver another size.
                _cam = new WebCamTexture(devices[pick].name, 1280, 720, 30);
                _cam.Play();
                _lastT = UnityEngine.Time.unscaledTime;
                UnityEngine.Debug.Log("[CAPSULE] scanner: camera " + (devices[pick].isFrontFacing ? "front" : "back") + " started");
            }
            catch (Exception e)
            {
                Why = "THE CAMERA FAILED (" + e.GetType().Name + ")";
                // Stop clears a half-made camera so Running is false after a failure.
                Stop();
            }
        }

        // Polled from Update: grab a frame when one is new and a worker is free, else let go and wait.
        public void Tick()
        {
            // Skips unless live, idle, nothing is waiting to be taken, 0.15 s have passed and the
            // frame is new. That caps decodes near 6-7 a second.
            if (!Live || _busy || _found != null || UnityEngine.Time.unscaledTime - _lastT < 0.15f || !_cam.didUpdateThisFrame) return;

            int w = _cam.width, h = _cam.height;
            // The buffers are resized only when the camera size changes. The half buffer floors
            // odd dimensions.
            if (_px == null || _px.Length != w * h)
            {
                _px = new Color32[w * h];
                _lum = new byte[w * h];
                _half = new byte[(w / 2) * (h / 2)];
            }
            _w = w; _h = h;
            try
            {
                _cam.GetPixels32(_px);
            }
            catch (Exception)
            {
                // A failed read leaves _lastT alone, so the next new frame is tried at once.
                return;
            }
            _lastT = UnityEngine.Time.unscaledTime;
            _busy = true;
            // Even try counts decode at half size, so the first frame is half.
            bool half = (_tries++ & 1) == 0;       // alternate half / full resolution
            Task.Run(() => Work(half));
        }

        private void Work(bool half)
        {
            try
            {
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                string text = DecodeFrame(_px, _w, _h, _lum, _half, half);
                // These counters are written only here, with one worker at a time. Readers on the
                // main thread may see a slightly stale mean.
                _decodeTicks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
                _decodes++;
                if (text != null)
                {
                    _reads++;
                    // Only text that CapsuleKit recognises as a ticket is kept. Any other QR
                    // counts as a read and is skipped.
                    if (CapsuleKit.Read(text).Kind != CapsuleKind.None) _found = text;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared in finally so an exception in the decode cannot stall Tick forever.
                _busy = false;
            }
        }

        // The luminance of a frame, full or as a 2x2 mean, handed to the QR decoder.
        public static string DecodeFrame(Color32[] px, int w, int h, byte[] lum, byte[] halfBuf, bool half)
        {
            if (half)
            {
                int hw = w / 2, hh = h / 2;
                for (int y = 0; y < hh; y++)
                {
                    int row0 = 2 * y * w;
                    int row1 = row0 + w;
                    int dst = y * hw;
                    for (int x = 0; x < hw; x++)
                    {
                        Color32 p00 = px[row0 + 2 * x];
                        Color32 p01 = px[row0 + 2 * x + 1];
                        Color32 p10 = px[row1 + 2 * x];
                        Color32 p11 = px[row1 + 2 * x + 1];
                        // The weights 77/150/29 sum to 256, so >>8 turns one pixel into 0-255.
                        int l00 = p00.r * 77 + p00.g * 150 + p00.b * 29;
                        int l01 = p01.r * 77 + p01.g * 150 + p01.b * 29;
                        int l10 = p10.r * 77 + p10.g * 150 + p10.b * 29;
                        int l11 = p11.r * 77 + p11.g * 150 + p11.b * 29;
                        // Four pixels sum to at most 4*255*256, and >>10 divides by 4*256 to get
                        // their mean.
                        halfBuf[dst + x] = (byte)((l00 + l01 + l10 + l11) >> 10);
                    }
                }
                return QrKit.Decode(halfBuf, hw, hh);
            }
            for (int i = 0; i < w * h; i++)
            {
                Color32 p = px[i];
                lum[i] = (byte)((p.r * 77 + p.g * 150 + p.b * 29) >> 8);
            }
            return QrKit.Decode(lum, w, h);
        }

        /// <summary>
        /// Does not clear _found, so scanning stays paused and repeated calls return the same
        /// ticket.
        /// </summary>
        public string TakeFound()
        {
            string found = _found;
            if (found == null) return null;
            UnityEngine.Debug.Log("[CAPSULE] scanner: read a capsule after " + _tries + " frames ("
                + DecodeMs.ToString("0.0") + " ms a decode, " + _w + "x" + _h + ")");
            return found;
        }

        public void Draw(UnityEngine.Rect r)
        {
            if (Event.current.type != EventType.Repaint || !Live) return;

            // A rotated camera image: rotate the GUI about the view centre so the VERTICAL
            // edges of the frame come out normal.
            float a = _cam.videoRotationAngle;
            // Within 1 degree of 90 or 270 counts as a quarter turn, which swaps width and height.
            bool rot90 = Mathf.Abs(Mathf.DeltaAngle(a, 90f)) < 1f || Mathf.Abs(Mathf.DeltaAngle(a, 270f)) < 1f;

            // The frame's SHAPE, cropped so the stream fills the window rather than squashing.
            float wd = rot90 ? _cam.height : _cam.width, ht = rot90 ? _cam.width : _cam.height;
            float auto_ = wd / Mathf.Max(1f, ht);
            // Crops the wider axis to a centred square of texture, e.g. aspect 1.6 keeps the
            // middle 0.625 of u.
            Rect uv = auto_ > 1f ? new Rect((1f - 1f / auto_) / 2f, 0, 1f / auto_, 1)
                                 : new Rect(0, (1f - auto_) / 2f, 1, auto_);
            if (rot90) uv = new Rect(uv.y, uv.x, uv.height, uv.width);
            // A negative height flips the sampling vertically from the top edge down.
            if (_cam.videoVerticallyMirrored) uv = new Rect(uv.x, uv.yMax, uv.width, -uv.height);
            // The GUI matrix is saved and restored so the rotation does not leak into later
            // controls.
            UnityEngine.Matrix4x4 m = UnityEngine.GUI.matrix;
            UnityEngine.GUIUtility.RotateAroundPivot(-a, r.center);
            UnityEngine.GUI.DrawTextureWithTexCoords(r, _cam, uv, false);
            UnityEngine.GUI.matrix = m;
        }

        // Release the camera. Safe to call repeatedly.
        public void Stop()
        {
            try
            {
                if (_cam != null)
                {
                    if (_cam.isPlaying) _cam.Stop();
                    UnityEngine.Object.Destroy(_cam);
                }
            }
            catch (Exception) { }
            _cam = null;
            if (_decodes > 0)
                UnityEngine.Debug.Log("[CAPSULE] scanner: stopped after " + _tries + " frames, " + _reads + " QR reads, "
                    + DecodeMs.ToString("0.0") + " ms a decode");
            // Only the timing resets. _tries and _reads are cleared by Start.
            _decodes = 0; _decodeTicks = 0;
        }

        // Paints n random tickets into a noisy 1280x720 frame and decodes them, half first and
        // full if that misses; reports how many came back exactly and the mean decode time.
        public static string SelfTest(int n)
        {
            // A fixed seed makes every run paint the same tickets and noise.
            var rng = new System.Random(26);
            int ok = 0;
            long ticks = 0;
            int frames = 0;
            const int W = 1280, H = 720;
            const string hex = "0123456789ABCDEF";
            var px = new Color32[W * H];
            var lum = new byte[W * H];
            var halfBuf = new byte[(W / 2) * (H / 2)];
            for (int t = 0; t < n; t++)
            {
                string first = "", second = "";
                for (int i = 0; i < 16; i++) first += hex[rng.Next(16)].ToString();
                for (int i = 0; i < 32; i++) second += hex[rng.Next(16)].ToString();
                string ticket = CapsuleKit.MakeTicket(first, second);
                QrKit.Symbol sym = QrKit.Encode(ticket);
                // Module sizes cycle from 5 to 9 pixels. The 8 extra modules give a 4-module quiet
                // zone on each side.
                int cell = 5 + t % 5;
                int span = (sym.Size + 8) * cell;
                // The symbol must fit inside the frame; rng.Next throws if span exceeds it.
                int ox = rng.Next(0, W - span);
                int oy = rng.Next(0, H - span);
                for (int i = 0; i < px.Length; i++)
                {
                    byte g = (byte)(40 + rng.Next(12));
                    px[i] = new Color32(g, g, g, 255);
                }
                for (int y = 0; y < span; y++)
                {
                    for (int x = 0; x < span; x++)
                    {
                        int v = (sym.Dark(x / cell - 4, y / cell - 4) ? 30 : 210) + rng.Next(-15, 16);
                        byte c = (byte)Mathf.Clamp(v, 0, 255);
                        px[(oy + y) * W + ox + x] = new Color32(c, c, (byte)Mathf.Clamp(v + 8, 0, 255), 255);
                    }
                }
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                string got = DecodeFrame(px, W, H, lum, halfBuf, true);
                // A failed half decode falls back to full, and the timing covers both.
                if (got == null) got = DecodeFrame(px, W, H, lum, halfBuf, false);
                ticks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
                frames++;
                if (got == ticket) ok++;
            }
            return ok + " / " + n + " read, "
                + (ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency / Math.Max(1, frames)).ToString("0.0") + " ms a frame";
        }
    }
}
