using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Buddies.Body
{
    public sealed class BuddyStills : MonoBehaviour
    {
        public const int W = 256, H = 300;
        PartsKit _kit;
        BuddyTuneFile _tune;
        string _tuneHash;
        Camera _cam;
        Transform _root;
        RenderTexture _rt;
        public int Rendered, FromDisk;

        const string StillsVersion = "s3";
        public Func<string, BuddyLife> LifeOf;
        public Func<string, string> LookKey;

        string _dir;
        string Dir
        {
            get
            {
                if (_dir == null)
                {
                    _dir = Path.Combine(Application.persistentDataPath, "stills");
                    Directory.CreateDirectory(_dir);
                }
                return _dir;
            }
        }

        public void Init(PartsKit kit, BuddyTuneFile tune)
        {
            _kit = kit;
            _tune = tune;
            _tuneHash = KeyOf(kit, tune);
            PruneStale();

            var go = new GameObject("stills-cam"); go.transform.SetParent(transform, false);
            _cam = go.AddComponent<Camera>();
            _cam.enabled = false; _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = BuddyStage.Background(false).gamma;
            _cam.allowHDR = false; _cam.allowMSAA = true;
            _cam.cullingMask = 1 << 30;
            // Parked where nothing will ever be, so a stray draw can't land in a thumbnail;
            // each buddy is renderered one at a time in its own place
            _root = new GameObject("stills-root").transform;
            _root.SetParent(transform, false);
            _root.position = new Vector3(0, -3000, 0);
            _rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            { antiAliasing = 4, name = "stills-raw" };
            _rt.Create();
            _cam.targetTexture = _rt;
            // What the tile shows IS the whole buddy, nothing trimmed off the edges
            _cam.aspect = (float)W / H;
        }

        string FileOf(string seed)
        {
            string lk = LookKey != null ? LookKey(seed) : null;
            // The look key, when present, follows "~" so different looks of one seed get separate
            // files; every name ends in Suffix so pruning keeps it.
            return Path.Combine(Dir, seed + (lk != null ? "~" + lk : "") + "-" + StillsVersion + "-" + _tuneHash + ".png");
        }
        /// <summary>The file ending every current still carries</summary>
        string Suffix { get { return "-" + StillsVersion + "-" + _tuneHash + ".png"; } }
        /// <summary>Every rendering input that changes how a buddy comes out. Included above so an old render can never be served for a new
        /// character! Tune is hashed separately because the hand-authored default changes without the kit.</summary>
        public static string KeyOf(PartsKit kit, BuddyTuneFile tune)
        {
            // The key covers the tune's form and the kit's Md5; an empty kit hash is used when
            // there is no kit.
            string raw = JsonUtility.ToJson(tune.form) + "|kit:" + (kit != null ? kit.Md5 : "");
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw))).Replace("-", "").Substring(0, 8).ToLowerInvariant();
        }

        /// <summary>Renders are cached as PNG, so everything written under another key is unreachable by name. Once
        /// per start, off the main thread, deleting any still not keyed to the current version and tune.</summary>
        void PruneStale()
        {
            string dir = Dir, keep = Suffix;
            // Runs on a worker thread, so it touches only the captured dir and keep strings, never
            // Unity objects.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    int n = 0;
                    // Any png not ending in the current version and tune hash is deleted,
                    // including stills from other looks of older tunes.
                    foreach (string f in Directory.GetFiles(dir, "*.png"))
                        if (!f.EndsWith(keep, StringComparison.Ordinal))
                        {
                            try
                            {
                                File.Delete(f);
                                n++;
                            }
                            catch (Exception) { /* in use or read only, leave it */ }
                        }
                    if (n > 0) Debug.Log("[STILLS] pruned " + n + " stale stills (key " + keep + ")");
                }
                catch (Exception e) { Debug.Log("[STILLS] prune skipped: " + e.Message); }
            });
        }

        readonly Dictionary<string, Texture2D> _loaded = new Dictionary<string, Texture2D>();
        readonly LinkedList<string> _lru = new LinkedList<string>();
        readonly Dictionary<string, LinkedListNode<string>> _nodes = new Dictionary<string, LinkedListNode<string>>();
        public int MaxLoaded = 104;
        public int PerFrame = 2;
        readonly List<string> _disk = new List<string>();
        readonly HashSet<string> _diskQ = new HashSet<string>();
        readonly List<string> _queue = new List<string>();
        readonly HashSet<string> _queued = new HashSet<string>();

        public Texture2D Get(string seed)
        {
            Texture2D t;
            if (_loaded.TryGetValue(seed, out t)) { Touch(seed); return t; }
            if (_diskQ.Add(seed)) _disk.Add(seed);
            return null;
        }
        static Texture2D NewDisplayTex() { var t = new Texture2D(2, 2, TextureFormat.RGBA32, false, false); t.wrapMode = TextureWrapMode.Clamp; return t; }
        void Touch(string s) { LinkedListNode<string> n; if (_nodes.TryGetValue(s, out n) && n != _lru.First) { _lru.Remove(n); _lru.AddFirst(n); } }
        void Keep(string s, Texture2D t)
        {
            // Callers only reach here for seeds not yet in _loaded, which keeps one LRU node per
            // key.
            _loaded[s] = t; _nodes[s] = _lru.AddFirst(s);
            // Evicts least recently used textures past MaxLoaded, destroying them; a texture
            // handed out earlier by Get becomes invalid once evicted.
            while (_lru.Count > MaxLoaded)
            {
                string old = _lru.Last.Value; _lru.RemoveLast(); _nodes.Remove(old);
                Destroy(_loaded[old]); _loaded.Remove(old);
            }
        }

        public void Pump()
        {
            // Cache hits ride along too, so following a buddy through the dots comes up at once
            for (int i = 0; i < 3 && _disk.Count > 0; i++)
            {
                // Takes from the end of the list, so the most recently requested seed is served
                // first.
                string s = _disk[_disk.Count - 1]; _disk.RemoveAt(_disk.Count - 1); _diskQ.Remove(s);
                // A seed can have been loaded between being requested and being reached here;
                // skipping it keeps Keep from adding a second LRU node for it.
                if (_loaded.ContainsKey(s)) continue;
                string f = FileOf(s);
                if (File.Exists(f))
                {
                    var t = NewDisplayTex();
                    // A file that fails to decode falls through to a fresh render, which
                    // overwrites it.
                    if (ImageConversion.LoadImage(t, File.ReadAllBytes(f))) { Keep(s, t); FromDisk++; continue; }
                    Destroy(t);
                }
                // The HashSet keeps a seed from being queued twice while the list keeps the order.
                if (_queued.Add(s)) _queue.Add(s);
            }
            for (int n = 0; n < PerFrame && _queue.Count > 0; n++)
            {
                string s = _queue[_queue.Count - 1]; _queue.RemoveAt(_queue.Count - 1); _queued.Remove(s);
                if (_loaded.ContainsKey(s)) continue;
                var rt = RenderOne(s);
                // A failed render is dropped rather than requeued, so it is tried again only when
                // Get asks for it once more.
                if (rt == null) continue;
                byte[] png = rt.EncodeToPNG();
                Destroy(rt);
                File.WriteAllBytes(FileOf(s), png);
                var tex = NewDisplayTex();
                tex.LoadImage(png);
                Keep(s, tex);
                Rendered++;
            }
            PumpSleep();
        }

        /// <summary>Queued render getting superseded by another tune</summary>
        public void Forget(string seed) { _queue.Remove(seed); _queued.Remove(seed); _disk.Remove(seed); _diskQ.Remove(seed); }

        Texture2D RenderOne(string seed)
        {
            var stage = new BuddyStage(_kit, _root) { Tune = _tune.form, Anim = _tune.anim, Fx = new BuddyFx { polish = false }, IdleLife = false, Immediate = true };
            try
            {
                BuddyLife life = LifeOf != null ? LifeOf(seed) : null;
                stage.Build(new[] { seed }, new[] { life });
                stage.Step(0.3);
                // Everything the stage built moves to layer 30, the only layer the still camera
                // culls in, including inactive children that may be switched on later.
                foreach (var t in _root.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = 30;
                bool any = false; Bounds b = default(Bounds);
                // Bounds cover only enabled renderers other than "ground", so the floor never
                // widens the framing; if none are found the bounds stay at the default zero size
                // at the origin.
                foreach (var r in _root.GetComponentsInChildren<Renderer>())
                    if (r.enabled && r.gameObject.name != "ground") { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
                // The camera target is the local offset that brings the bounds' center to the
                // stage origin, since the root is parked far below the scene.
                stage.CamTarget = -_root.InverseTransformPoint(b.center);
                // Vertical half-angle of the still camera, 20 degrees in radians, so fy is
                // tan(20°) ≈ 0.364; fx widens it by W/H, 0.364 * 256 / 300 ≈ 0.311.
                float fy = Mathf.Tan(0.34906584f), fx = fy * W / H;
                // Radius that fits the buddy's bounds in both directions with 12% margin, plus the
                // depth extent so the near face is not cut. A buddy 1 wide and 2 tall (extents
                // 0.5, 1) needs max(0.5*1.12/0.311, 1*1.12/0.364) ≈ 3.08 before depth.
                stage.CamRadius = Mathf.Max(b.extents.x * 1.12f / fx, b.extents.y * 1.12f / fy) + b.extents.z;
                // Tilted a little so the shading has some form to it rather than being
                // dead flat!
                stage.CamTheta = 0.35f; stage.CamPhi = Mathf.PI * 0.5f - 0.12f;
                stage.PlaceCamera(_cam);
                // Same lights as a buddy in the arena, because someone deciding whether to
                // keep one judges it there not against a light nobody plays under. Raw again
                // afterwards since the CPU mesh bake reads the same lighting properties.
                bool raw = Shader.GetGlobalFloat("_BL_Raw") > 0.5f;
                BuddyLook.SetLights(false, true, _tune.form.shade);
                _cam.Render();
                BuddyLook.SetRaw(raw);
                var prev = RenderTexture.active;
                var hi = RenderTexture.GetTemporary(W, H, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                // Resolves the multisampled target into a plain temporary so ReadPixels can read
                // it.
                Graphics.Blit(_rt, hi); RenderTexture.active = hi;
                var tex = new Texture2D(W, H, TextureFormat.RGBA32, false, true);
                tex.ReadPixels(new Rect(0, 0, W, H), 0, 0); tex.Apply();
                // Restores the previously active render texture so other rendering is unaffected.
                RenderTexture.active = prev; RenderTexture.ReleaseTemporary(hi);
                return tex;
            }
            catch (Exception e) { Debug.LogError("[STILLS] " + seed + " " + e.Message); return null; }
            finally { stage.Dispose(); }
        }

        public int Queued { get { return _queue.Count; } }
        public int Loaded { get { return _loaded.Count; } }

        // === Asleep ===
        /// <summary>Most asleep renders kept at once.</summary>
        public int SleepMax = 6;
        public Func<string, Transform, Camera, BuddyStage> SleepStage;
        public bool SleepHold;
        public int SleepRendered;
        /// <summary>Live size. Asleep buddies whose render was made at another size are
        /// dropped.</summary>
        public void SleepSize(int w, int h)
        {
            // Sizes are clamped to 16..2048 before comparison, so requests that clamp to the
            // current size keep the existing renders.
            w = Mathf.Clamp(w, 16, 2048); h = Mathf.Clamp(h, 16, 2048);
            if (w == _sleepW && h == _sleepH) return;
            _sleepW = w; _sleepH = h;
            foreach (var k in new List<string>(_sleep.Keys)) DropSleep(k);
        }
        /// <summary>Everything that changes HOW a buddy is dressed throws every asleep render
        /// away, because a still that survives a change of the variation that built it is a
        /// buddy in yesterday's dress.</summary>
        int _sleepKey;
        public void SleepKey(int key)
        {
            if (key == _sleepKey) return;
            _sleepKey = key;
            // With nothing kept there is nothing to drop; the new key is still recorded.
            if (_sleep.Count == 0) return;
            foreach (var k in new List<string>(_sleep.Keys)) DropSleep(k);
        }

        /// <summary>Asleep: the wants the live pass has just declared.</summary>
        public void SleepWants(string a, string b, string c, string d, string e)
        {
            _sleepWant[0] = a; _sleepWant[1] = b; _sleepWant[2] = c; _sleepWant[3] = d; _sleepWant[4] = e;
        }

        readonly Dictionary<string, Sleeping> _sleep = new Dictionary<string, Sleeping>();
        int _sleepTick, _sleepW, _sleepH;
        readonly string[] _sleepWant = new string[5];
        Material _sleepFx, _sleepDecode;

        public RenderTexture GetSleep(string seed)
        {
            Sleeping s;
            if (seed == null || !_sleep.TryGetValue(seed, out s)) return null;
            // A render texture can lose its contents (for example when the device is reset); such
            // an entry is dropped so the still gets made again.
            if (s.Rt == null || !s.Rt.IsCreated()) { DropSleep(seed); return null; }
            s.Used = ++_sleepTick;
            return s.Rt;
        }

        /// <summary>One still per pass, only declared ones.</summary>
        void PumpSleep()
        {
            // Asleep renders wait until SleepSize has set a size and Init has created the camera.
            if (SleepStage == null || SleepHold || _sleepW <= 0 || _cam == null) return;
            for (int i = 0; i < _sleepWant.Length; i++)
            {
                string s = _sleepWant[i];
                if (string.IsNullOrEmpty(s)) continue;
                Sleeping v;
                if (_sleep.TryGetValue(s, out v) && v.Rt != null && v.Rt.IsCreated()) continue;
                var rt = RenderSleep(s);
                if (rt != null) { KeepSleep(s, rt); return; }
                // Only one attempt is made per pass, whether it succeeds or fails.
                _sleepWant[i] = null; // could not be made, so do not retry it every frame
                return;
            }
        }

        bool SleepWanted(string seed)
        {
            for (int i = 0; i < _sleepWant.Length; i++) if (_sleepWant[i] == seed) return true;
            return false;
        }

        void KeepSleep(string seed, RenderTexture rt)
        {
            if (_sleep.ContainsKey(seed)) DropSleep(seed);
            _sleep[seed] = new Sleeping { Rt = rt, Used = ++_sleepTick };
            // At least one still is always kept even if SleepMax is zero or negative.
            while (_sleep.Count > Mathf.Max(1, SleepMax))
            {
                // Eldest goes, EXCEPT anything the current selection wants: a still that
                // was evicted while selected would only be rendered again at once.
                // The cap exists to bound memory, and the wanted set is already bounded.
                string oldest = null; int low = int.MaxValue;
                foreach (var kv in _sleep)
                    if (kv.Value.Used < low && !SleepWanted(kv.Key)) { low = kv.Value.Used; oldest = kv.Key; }
                // Every remaining entry is wanted, so the cap may be exceeded by up to five wanted
                // seeds.
                if (oldest == null) break;
                DropSleep(oldest);
            }
        }
        void DropSleep(string seed)
        {
            Sleeping s;
            if (!_sleep.TryGetValue(seed, out s)) return;
            _sleep.Remove(seed);
            if (s.Rt != null) { s.Rt.Release(); Destroy(s.Rt); }
        }

        RenderTexture RenderSleep(string seed)
        {
            BuddyStage stage = null;
            RenderTexture raw = null, fxA = null, fxB = null;
            // The camera is shared with the small stills, so its target and aspect are saved here
            // and restored in finally.
            RenderTexture was = _cam.targetTexture;
            float wasAspect = _cam.aspect;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                stage = SleepStage(seed, _root, _cam);
                if (stage == null) return null;
                // Set after the stage factory returns so the render uses the stage's state as it
                // is now.
                stage.Immediate = true;
                foreach (var t in _root.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = 30;
                int w = _sleepW, h = _sleepH;
                raw = RenderTexture.GetTemporary(new RenderTextureDescriptor(w, h, RenderTextureFormat.ARGB32, 24)
                { msaaSamples = 4, sRGB = false });
                _cam.targetTexture = raw;
                _cam.aspect = (float)w / h;
                bool wasRaw = Shader.GetGlobalFloat("_BL_Raw") > 0.5f;
                BuddyLook.SetLights(false, true, _tune.form.shade);
                _cam.Render();
                BuddyLook.SetRaw(wasRaw);

                // Production's own UnlitDecode: the render is linear and the same graph is
                // what the live scene writes out, so the still is THE SCENE at a different
                // resolution.
                if (_sleepDecode == null)
                {
                    _sleepDecode = new Material(BuddyLook.Shader("Decode"));
                    _sleepDecode.hideFlags = HideFlags.DontSave;
                }

                // the live bloom pass, verbatim, in linear before the conversion
                var fx = _tune.fx;
                float k = 0;
                if (fx != null && fx.polish && fx.bloomIntensity > 0)
                {
                    if (_sleepFx == null)
                    {
                        _sleepFx = new Material(BuddyLook.Shader("Fx"));
                        _sleepFx.hideFlags = HideFlags.DontSave;
                    }
                    // Bloom runs at a quarter of the live size, never below 8 pixels per side.
                    fxA = RenderTexture.GetTemporary(Mathf.Max(8, w / 4), Mathf.Max(8, h / 4), 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    fxB = RenderTexture.GetTemporary(fxA.width, fxA.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    fxA.filterMode = fxB.filterMode = FilterMode.Bilinear;
                    _sleepFx.SetFloat("_Threshold", fx.bloomThreshold);
                    Graphics.Blit(raw, fxA, _sleepFx, 0);
                    // Two separable blur passes, the second at twice the radius, each horizontal
                    // then vertical, ending back in fxA.
                    for (int i = 0; i < 2; i++)
                    {
                        _sleepFx.SetVector("_Dir", new Vector4(fx.bloomRadius * (1 + i), 0, 0, 0));
                        Graphics.Blit(fxA, fxB, _sleepFx, 1);
                        _sleepFx.SetVector("_Dir", new Vector4(0, fx.bloomRadius * (1 + i), 0, 0));
                        Graphics.Blit(fxB, fxA, _sleepFx, 1);
                    }
                    k = fx.bloomIntensity;
                }

                // Without bloom, a black texture with zero strength makes the decode pass add
                // nothing.
                _sleepDecode.SetTexture("_Bloom", fxA != null ? (Texture)fxA : Texture2D.blackTexture);
                _sleepDecode.SetFloat("_BloomK", k);
                // Decoded already, bloom folded in, so the quad shader has nothing left to do.
                var rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                {
                    name = "stills-sleep",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false,
                };
                rt.Create();
                Graphics.Blit(raw, rt, _sleepDecode);
                SleepRendered++;
                Debug.Log("[STILLS] asleep " + seed.Substring(0, Mathf.Min(12, seed.Length))
                    + " " + w + "x" + h + " in " + sw.ElapsedMilliseconds + " ms");
                return rt;
            }
            catch (Exception e) { Debug.LogError("[STILLS] asleep " + seed + " " + e.Message); return null; }
            finally
            {
                _cam.targetTexture = was;
                _cam.aspect = wasAspect;
                if (raw != null) RenderTexture.ReleaseTemporary(raw);
                if (fxA != null) RenderTexture.ReleaseTemporary(fxA);
                if (fxB != null) RenderTexture.ReleaseTemporary(fxB);
                if (stage != null) stage.Dispose();
                // Clears anything the stage left under the root, immediately, so the next render
                // starts from an empty root.
                for (int i = _root.childCount - 1; i >= 0; i--) DestroyImmediate(_root.GetChild(i).gameObject);
            }
        }

        void OnDestroy()
        {
            foreach (var t in _loaded.Values) Destroy(t);
            if (_rt != null) { _rt.Release(); Destroy(_rt); }
            // Asleep renders are owned here, so they are released along with the cached textures
            // and materials.
            foreach (var s in _sleep.Values) if (s.Rt != null) { s.Rt.Release(); Destroy(s.Rt); }
            _sleep.Clear();
            if (_sleepFx != null) Destroy(_sleepFx);
            if (_sleepDecode != null) Destroy(_sleepDecode);
        }

        sealed class Sleeping { public RenderTexture Rt; public int Used; }
    }
}
