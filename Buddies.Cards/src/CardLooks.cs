/*
 * Works out which frame, border and finish each card seed shows, and bakes and caches the textures
 * those looks need. Applied resolves a seed's looks from its own decor row or the store's equipped
 * pieces, keeping only pieces the store reports as held, and caches the answers in a snapshot
 * re-read at most every REFRESH seconds. Queue hands bake jobs to one background worker, or runs
 * them inline outside play mode or when no thread could start. Pump and Land turn finished jobs
 * into textures and run their callbacks. Trim and Picture evict least recently used textures, and
 * Release destroys them all and bumps the generation so in-flight jobs are dropped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Buddies.Cards.Looks;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.UI;
using UnityEngine;

namespace Buddies.Cards {
    public static class CardLooks {
        /// <summary>
        /// Cached view of one store: its equipped ids, decor rows by seed, memoised ownership
        /// answers and resolved decors. Applied replaces it when a different store is passed.
        /// </summary>
        private sealed class Snap {
            public ArchiveStore Store;
            /// <summary>
            /// Starts far in the past, so the first Applied call always refreshes: now - (-999)
            /// exceeds 1.5.
            /// </summary>
            public float        At = -999f;
            public string       EqFrame = "";
            public string       EqBorder = "";
            public string       EqFinish = "";
            public readonly Dictionary<string, DecorRow> Decors = new Dictionary<string, DecorRow>(System.StringComparer.Ordinal);
            /// <summary>
            /// Memoised HoldsPiece answers by piece id, cleared on every refresh so ownership is
            /// asked again at most once per id per refresh.
            /// </summary>
            public readonly Dictionary<string, bool>     Holds = new Dictionary<string, bool>(System.StringComparer.Ordinal);
            /// <summary>
            /// Resolved decors by seed, returned as-is until a refresh finds a change or a lost or
            /// gained piece.
            /// </summary>
            public readonly Dictionary<string, CardDecor> Resolved = new Dictionary<string, CardDecor>(System.StringComparer.Ordinal);
        }
        /// <summary>
        /// The single snapshot. Release sets it to null.
        /// </summary>
        private static Snap _snap;
        // The wardrobe is re-read at most once every 1.5 s.
        private const float REFRESH = 1.5f;

        /// <summary>
        /// Started lazily by the first threaded Queue call. The _wake event lets it sleep while the
        /// job queue is empty.
        /// </summary>
        private static System.Threading.Thread _worker;
        private static System.Threading.AutoResetEvent _wake;
        /// <summary>
        /// Set once thread creation fails, and from then on every bake runs inline.
        /// </summary>
        private static bool _noThread;
        /// <summary>
        /// Generation copied into each job. Release increments it so Land ignores jobs queued
        /// before.
        /// </summary>
        private static int _gen;
        /// <summary>
        /// Moves the timestamp back so the next Applied call refreshes whatever the elapsed time.
        /// </summary>
        public static void Invalidate() { if (_snap != null) _snap.At = -999f; }

        /// <summary>
        /// Returns null for a null store or an empty seed. Otherwise it returns the cached decor or
        /// builds one. Each slot takes the row's own id if Valid, else the equipped id if Valid,
        /// else null. Example: the row has no frame and the equipped frame "x" is a known frame
        /// spec the store holds, so the decor's Frame is "x".
        /// </summary>
        public static CardDecor Applied(ArchiveStore store, string seed) {
            if (store == null || string.IsNullOrEmpty(seed)) return null;
            Snap s = _snap;
            // Compared by reference, so passing another store discards all cached answers.
            if (s == null || s.Store != store) _snap = s = new Snap { Store = store };
            float now = Time.unscaledTime;
            // Refreshes once more than 1.5 s has passed, or when the clock reads earlier than the
            // stamp. Example: At = 10, now = 11.6 refreshes, now = 11.4 does not.
            if (now - s.At > REFRESH || now < s.At) Refresh(s, now);
            CardDecor v;
            if (s.Resolved.TryGetValue(seed, out v)) return v;
            DecorRow row;
            s.Decors.TryGetValue(seed, out row);
            string fr = Pick(s, row != null ? row.Frame : null, s.EqFrame, "frame");
            string bd = Pick(s, row != null ? row.Border : null, s.EqBorder, "border");
            string fn = Pick(s, row != null ? row.Finish : null, s.EqFinish, "finish");
            // ++_stamp gives the new decor the next number of the counter that RebuildResolved
            // also advances.
            v = new CardDecor(seed, fr, bd, fn,
                row != null ? Ascii(row.Nick) : "",
                row != null && row.Fav, ++_stamp);
            s.Resolved[seed] = v;
            return v;
        }

        /// <summary>
        /// Stamps the time first, so a store that throws is retried only after another REFRESH. If
        /// the equipped ids or any row changed, the rows are replaced and the cached decors
        /// rebuilt. If not, only decors whose pieces were lost or gained are dropped.
        /// </summary>
        private static void Refresh(Snap s, float now) {
            s.At = now;
            try {
                ArchiveStore st = s.Store;
                string eqF = st.Equipped("frame"), eqB = st.Equipped("border"), eqN = st.Equipped("finish");
                List<DecorRow> mine = st.Decors();
                // Duplicate seeds in the list collapse in Decors, so the counts then always differ
                // and every refresh counts as a change.
                bool changed =
                    eqF != s.EqFrame || eqB != s.EqBorder || eqN != s.EqFinish || mine.Count != s.Decors.Count;
                // Only runs when the counts match, and stops at the first new seed or differing
                // field.
                if (!changed) foreach (DecorRow r in mine) {
                    DecorRow old;
                    if (!s.Decors.TryGetValue(r.Seed, out old) || old.Frame != r.Frame || old.Border != r.Border ||
                        old.Finish != r.Finish || old.Nick != r.Nick || old.Fav != r.Fav) {
                        changed = true;
                        break;
                    }
                }
                // Cleared in both branches, before RecheckHolds or RebuildResolved use it, so
                // ownership reflects the store's current state.
                s.Holds.Clear();
                if (!changed) { RecheckHolds(s); return; }
                s.EqFrame = eqF; s.EqBorder = eqB; s.EqFinish = eqN;
                s.Decors.Clear();
                // If a seed appears twice, the later row wins.
                foreach (DecorRow r in mine) s.Decors[r.Seed] = r;
                RebuildResolved(s);
            } catch (System.Exception e) {
                UnityEngine.Debug.LogWarning("[LOOKS] the wardrobe snapshot failed: " + e.Message);
            }
        }
        /// <summary>
        /// Runs when no row or equipped id changed. A decor goes stale if a piece it shows is no
        /// longer held, or if an empty slot would now resolve to something. Stale seeds are only
        /// removed, and Applied rebuilds them on their next request with a new stamp. Keys are
        /// gathered first because a dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static void RecheckHolds(Snap s) {
            List<string> gone = null;
            foreach (KeyValuePair<string, CardDecor> kvp in s.Resolved) {
                CardDecor d = kvp.Value;
                bool stale = (d.Frame != null && !Holds(s, d.Frame)) || (d.Border != null && !Holds(s, d.Border)) ||
                             (d.Finish != null && !Holds(s, d.Finish));
                if (!stale) {
                    DecorRow row;
                    s.Decors.TryGetValue(kvp.Key, out row);
                    stale = (d.Frame == null &&
                             Pick(s, row != null ? row.Frame : null, s.EqFrame, "frame") != null) ||
                            (d.Border == null &&
                             Pick(s, row != null ? row.Border : null, s.EqBorder, "border") != null) ||
                            (d.Finish == null &&
                             Pick(s, row != null ? row.Finish : null, s.EqFinish, "finish") != null);
                }
                if (stale) (gone ?? (gone = new List<string>())).Add(kvp.Key);
            }
            if (gone != null) foreach (string k in gone) s.Resolved.Remove(k);
        }
        /// <summary>
        /// Re-resolves only the seeds already cached, so seeds never requested are not added. A
        /// decor is kept as the same object when Same reports no difference, otherwise replaced by
        /// a new one with a new stamp.
        /// </summary>
        private static void RebuildResolved(Snap s) {
            // Copied before Clear, because the loop refills the same dictionary.
            List<CardDecor> existing = new List<CardDecor>(s.Resolved.Values);
            s.Resolved.Clear();
            foreach (CardDecor d in existing) {
                DecorRow row;
                s.Decors.TryGetValue(d.Seed, out row);
                string fr = Pick(s, row != null ? row.Frame : null, s.EqFrame, "frame");
                string bd = Pick(s, row != null ? row.Border : null, s.EqBorder, "border");
                string fn = Pick(s, row != null ? row.Finish : null, s.EqFinish, "finish");
                string nk = row != null ? Ascii(row.Nick) : "";
                bool fav = row != null && row.Fav;
                s.Resolved[d.Seed] = d.Same(fr, bd, fn, nk, fav) ? d : new CardDecor(d.Seed, fr, bd, fn, nk, fav, ++_stamp);
            }
        }
        /// <summary>
        /// Pre-incremented, so the first decor built gets 2.
        /// </summary>
        private static int _stamp = 1;
        /// <summary>
        /// Example: own is a border id while kind is "frame", so own is invalid and the equipped id
        /// is tried, and null is returned if that fails too.
        /// </summary>
        private static string Pick(Snap s, string own, string equipped, string kind) {
            if (Valid(s, own, kind)) return own;
            return Valid(s, equipped, kind) ? equipped : null;
        }
        /// <summary>
        /// An id counts only if it is non-empty, has a spec of exactly this kind, and is held.
        /// </summary>
        private static bool Valid(Snap s, string id, string kind) {
            if (string.IsNullOrEmpty(id)) return false;
            CardLookSpec sp = CardLookData.Of(id);
            return sp != null && sp.Kind == kind && Holds(s, id);
        }
        private static bool Holds(Snap s, string id) {
            bool v;
            if (s.Holds.TryGetValue(id, out v)) return v;
            // A store exception counts as not held and is memoised as false until the next refresh
            // clears Holds.
            try { v = s.Store.HoldsPiece(id); } catch { v = false; }
            s.Holds[id] = v;
            return v;
        }
        /// <summary>
        /// Keeps only printable ASCII (space to '~'), stops once 24 characters are kept, then trims
        /// spaces. Example: "  Ünicorn  " drops Ü, giving "  nicorn  ", then "nicorn". Trimming
        /// after the cap can leave fewer than 24.
        /// </summary>
        public static string Ascii(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            System.Text.StringBuilder b = new System.Text.StringBuilder(System.Math.Min(24, s.Length));
            foreach (char c in s) { if (c >= ' ' && c < 127) b.Append(c); if (b.Length >= 24) break; }
            return b.ToString().Trim();
        }

        // ---- Compositor: baking + the upload cache ------------------------
        public sealed class Layer {
            public string      Key;
            public Texture2D   Tex;
            public float X, Y, W, H;
            /// <summary>
            /// R is (xMin, yMin, xMax, yMax) of the baked rect, filled in by CardLayer's done
            /// callback.
            /// </summary>
            public Vector4     R;
            public Vector4     A, B, C;  // shader uniforms
            public int         Painted;
            /// <summary>
            /// Frame number of the last request, which Trim compares to choose victims.
            /// </summary>
            public int         LastUse;
            public bool        Evicted;
            public bool        Ready { get { return Tex != null; } }
            public void        Use()   { LastUse = Time.frameCount; }
            public LookFx      Fx = LookFx.NoFx;
        }
        /// <summary>
        /// Ready once every needed texture has landed, so a finish without coat or sheet is Ready
        /// at once. B and C are filled while the sheet bakes.
        /// </summary>
        public sealed class FinishLayer {
            public string     Key;
            public LookFinish F;
            public Texture2D  Coat, Sheet;
            public int        LastUse;
            public Vector4    CoatR, A, B, C;
            public bool       NeedCoat, NeedSheet, Evicted;
            public void       Use() { LastUse = Time.frameCount; }
            public bool       Ready { get { return (!NeedCoat || Coat != null) && (!NeedSheet || Sheet != null); } }
        }
        /// <summary>
        /// Result or Error is filled by Run on the baking thread. Land reads them later.
        /// </summary>
        private sealed class Job {
            public string Key;
            public System.Func<LookCanvas, LookBakeResult> Bake;
            public System.Action<LookBakeResult, Texture2D> Done;
            public bool   Linear;
            public LookBakeResult Result;
            public string Error;
            public int    Gen;
        }
        /// <summary>
        /// Incremented after each successful upload in Land.
        /// </summary>
        public static int Version { get; private set; }
        private static readonly Dictionary<string, Layer>       _layers = new Dictionary<string, Layer>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, FinishLayer> _fins   = new Dictionary<string, FinishLayer>(System.StringComparer.Ordinal);
        /// <summary>
        /// Guards only the two job queues shared with the worker thread.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly Queue<Job> _todo = new Queue<Job>(), _done = new Queue<Job>();
        /// <summary>
        /// Canvas for inline bakes. The worker makes its own, so the two never share one.
        /// </summary>
        private static readonly LookCanvas _mainCanvas = new LookCanvas();

        /// <summary>
        /// Rounds to the nearest quarter and clamps to 1..2.25, so layers use only six scales.
        /// Example: 1.6 becomes 6.4, then 6, then 1.5. 3 gives 2.25 and 0.5 gives 1.
        /// </summary>
        public static float QuantK(float k) { return Mathf.Clamp(Mathf.Round(k * 4f) / 4f, 1f, 2.25f); }

        /// <summary>
        /// Returns null for an unknown id, a spec of another kind, or an Fx part of a spec that is
        /// not animated. Otherwise it returns the cached layer for a key like "frame|id|base|1.50",
        /// or a new layer whose bake is queued. The new layer is not Ready until Land runs its
        /// callback. With inline baking that happens before this returns.
        /// </summary>
        public static Layer CardLayer(string kind, string id, LookPart part, float k) {
            CardLookSpec spec = CardLookData.Of(id);
            if (spec == null || spec.Kind != kind) return null;
            if (part == LookPart.Fx && !LookPaint.Animated(spec)) return null;
            k = QuantK(k);
            string key = kind + "|" + id + "|" + (part == LookPart.Fx ? "fx" : "base") +
                         "|" + k.ToString("0.00", CultureInfo.InvariantCulture);
            Layer L;
            if (_layers.TryGetValue(key, out L)) { L.LastUse = Time.frameCount; return L; }
            L = new Layer { Key = key, LastUse = Time.frameCount };
            // Fx layers get their shader uniforms at once from the spec, before any texture
            // exists.
            if (part == LookPart.Fx)
                SetFx(L, kind == "frame" ? LookPaint.FrameFx(spec, LookPaint.CardFrameBox) : LookPaint.BorderFx(spec));
            _layers[key] = L;
            float kk = k;
            Queue(key, canvas => kind == "frame" ? LookBake.CardFrame(canvas, spec, part, kk)
                                                 : LookBake.CardBorder(canvas, spec, part, kk),
                (r, tex) => {
                    L.Tex = tex; L.X = r.X; L.Y = r.Y; L.W = r.Wu; L.H = r.Hu; L.Painted = r.Painted;
                    L.LastUse = Time.frameCount;
                    L.R = new Vector4(r.X, r.Y, r.X + r.Wu, r.Y + r.Hu);
                }, true);
            // The new layer's LastUse is this frame, so Trim's two-frame guard keeps it. Older
            // layers may go.
            Trim();
            return L;
        }

        // Packs the effect's parameters into the layer's shader uniforms.
        private static void SetFx(Layer L, LookFx f) {
            L.Fx = f;
            // The period is floored at 0.05.
            L.A = new Vector4(f.Mode, Mathf.Max(0.05f, f.Period), f.A0, f.A1);
            // Modes other than 1, 3, 4 and 5 leave B and C unchanged.
            switch (f.Mode) {
                case 1:  L.B = new Vector4(f.Steps, 0f, 0f, 0f); break;
                case 3:  L.B = new Vector4(f.Nx, f.Ny, f.StripeP, f.Phase0);
                         L.C = new Vector4(f.On0, f.On1, f.Speed, 0f); break;
                case 4:  L.B = new Vector4(f.Cx, f.Cy, 0f, 0f); break;
                // Mode 5 with no Jit array uses six zeros, and its step count is at least 1.
                case 5:{ float[] j = f.Jit ?? new float[6];
                         L.B = new Vector4(j[0], j[1], j[2], j[3]);
                         L.C = new Vector4(j[4], j[5], Mathf.Max(1, f.Steps), 0f); break; }
            }
        }

        /// <summary>
        /// Returns null unless the id is a finish. The finish layer is cached under "finish|id". A
        /// coat and a sheet bake are queued only when the finish has them, each under a key with
        /// its own suffix. Pulse values go into A right away.
        /// </summary>
        public static FinishLayer CardFinish(string id) {
            CardLookSpec spec = CardLookData.Of(id);
            if (spec == null || spec.Kind != "finish") return null;
            string key = "finish|" + id;
            FinishLayer F;
            if (_fins.TryGetValue(key, out F)) { F.LastUse = Time.frameCount; return F; }
            LookFinish f = LookPaint.Finish(spec);
            F = new FinishLayer { Key = key, F = f, LastUse = Time.frameCount,
                                  NeedCoat = f.Coat, NeedSheet = f.Sheet != null };
            F.A = new Vector4(1f, f.PulsePeriod, f.PulseA0, f.PulseA1);
            _fins[key] = F;
            if (f.Coat) Queue(key + "|coat", c => LookBake.CardCoat(c, spec, 1f),
                (r, tex) => { F.Coat = tex; F.CoatR = new Vector4(r.X, r.Y, r.X + r.Wu, r.Y + r.Hu); F.LastUse = Time.frameCount; }, true);
            // This bake function also writes the sheet uniforms B and C on whichever thread runs
            // it.
            if (f.Sheet != null) Queue(key + "|sheet", c => {
                    float dx, dy, ds; bool tile;
                    var res = LookBake.CardSheet(spec, out dx, out dy, out ds, out tile);
                    const float REF_W = 1064f;
                    const float REF_H = 1915.2f;
                    // Sums the drift scaled to a 1064 by 1915.2 reference. Example: dx = 0.01, dy
                    // = -0.02 gives 10.64 + 38.304 = 48.944.
                    float n = Mathf.Abs(REF_W * dx) + Mathf.Abs(REF_H * dy);
                    F.B = new Vector4(dx, dy, Mathf.Max(0.001f, ds), tile ? 1f : 0f);
                    F.C = new Vector4(f.SheetPeriod, n, 0f, 0f);
                    return res;
                },
                (r, tex) => { tex.wrapMode = F.B.w > 0.5f ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                              F.Sheet = tex; F.LastUse = Time.frameCount; }, true);
            Trim();
            return F;
        }

        /// <summary>
        /// Bakes inline and lands at once when not playing or after a thread failure. Then the done
        /// callback has run before Queue returns. Otherwise it starts the worker on first use,
        /// enqueues under the lock and signals it.
        /// </summary>
        private static void Queue(string key, System.Func<LookCanvas, LookBakeResult> bake,
                                  System.Action<LookBakeResult, Texture2D> done, bool linear) {
            Job j = new Job { Key = key, Bake = bake, Done = done, Linear = linear, Gen = _gen };
            if (!Application.isPlaying || _noThread) { Run(j, _mainCanvas); Land(j); return; }
            if (_worker == null) {
                try {
                    _wake = new AutoResetEvent(false);
                    _worker = new System.Threading.Thread(Work) { IsBackground = true, Name = "card-looks", Priority = System.Threading.ThreadPriority.BelowNormal };
                    _worker.Start();
                } catch (System.Exception e) { _noThread = true;
                    UnityEngine.Debug.LogWarning("[LOOKS] no worker thread (" + e.Message + ") -- baking on the main thread");
                    Run(j, _mainCanvas); Land(j); return; }
            }
            lock (_lock) _todo.Enqueue(j);
            _wake.Set();
        }
        /// <summary>
        /// Loops for the life of the process, on a background thread. A Set that comes between the
        /// empty check and WaitOne leaves the event signalled, so the wait returns at once and no
        /// job is missed.
        /// </summary>
        private static void Work() {
            LookCanvas can = new LookCanvas();
            while (true) {
                Job j = null;
                lock (_lock) { if (_todo.Count > 0) j = _todo.Dequeue(); }
                if (j == null) { _wake.WaitOne(); continue; }
                Run(j, can);
                lock (_lock) _done.Enqueue(j);
            }
        }
        /// <summary>
        /// Exceptions become "Type: message" in Error, so a failing bake does not end the worker
        /// loop.
        /// </summary>
        private static void Run(Job j, LookCanvas c) {
            try { j.Result = j.Bake(c); } catch (System.Exception e) { j.Error = e.GetType().Name + ": " + e.Message; }
        }
        /// <summary>
        /// Lands at most two finished jobs per call, which caps the uploads done in one call.
        /// </summary>
        public static void Pump() {
            for (int n = 0; n < 2; n++) {
                Job j = null;
                lock (_lock) { if (_done.Count > 0) j = _done.Dequeue(); }
                if (j == null) break;
                Land(j);
            }
        }
        /// <summary>
        /// Drops jobs from an older generation and logs failed or empty bakes. Otherwise it uploads
        /// the RGBA32 pixels without mipmaps. Apply(false, true) makes the texture non-readable,
        /// and the CPU copy is released by nulling Rgba. Only linear jobs (card layers and
        /// finishes) trigger Trim. Swatch pictures are non-linear and are trimmed in Picture.
        /// </summary>
        private static void Land(Job j) {
            if (j.Gen != _gen) return;   // released while it was baking
            if (j.Error != null || j.Result == null) {
                UnityEngine.Debug.LogWarning("[LOOKS] bake " + j.Key + " failed: " + (j.Error ?? "no result"));
                return;
            }
            LookBakeResult r = j.Result;
            try {
                Texture2D tex = new Texture2D(r.W, r.H, TextureFormat.RGBA32, false, j.Linear) {
                    name = "look " + j.Key, filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                // Needs Rgba to hold exactly W * H * 4 bytes, or the upload throws and is logged
                // below.
                tex.LoadRawTextureData(r.Rgba);
                tex.Apply(false, true);
                r.Rgba = null;
                j.Done(r, tex);
                Version++;
                if (j.Linear) Trim();
                // Only bakes over 80 ms are logged.
                if (r.Ms > 80) UnityEngine.Debug.Log("[LOOKS] baked " + j.Key + " " + r.W + "x" + r.H + " in " + r.Ms + " ms");
            } catch (System.Exception e) { UnityEngine.Debug.LogWarning("[LOOKS] upload " + j.Key + ": " + e.Message); }
        }

        /// <summary>
        /// Counts 4 bytes per pixel. Example: a 1024 x 1024 layer adds 4 MiB.
        /// </summary>
        private static long LayerBytes() {
            long n = 0;
            foreach (Layer L in _layers.Values) if (L.Tex != null) n += (long)L.Tex.width * L.Tex.height * 4;
            return n;
        }
        /// <summary>
        /// Layers over 16 or over 48 MiB are evicted oldest first until both limits hold. The loop
        /// stops at any layer used in the last two frames and skips layers still baking. Finishes
        /// over 6 lose only the single oldest Ready one per call, and only if it is older than two
        /// frames.
        /// </summary>
        private static void Trim() {
            if (_layers.Count > MAX_LAYERS || LayerBytes() > MAX_LAYER_BYTES) {
                List<KeyValuePair<string, int>> order = new List<KeyValuePair<string, int>>();
                foreach (KeyValuePair<string, Layer> kvp in _layers) order.Add(new KeyValuePair<string, int>(kvp.Key, kvp.Value.LastUse));
                order.Sort((a, b) => a.Value.CompareTo(b.Value));
                for (int n = 0; n < order.Count && (_layers.Count > MAX_LAYERS || LayerBytes() > MAX_LAYER_BYTES); n++) {
                    // The list is sorted by ascending LastUse, so every later entry is at least as
                    // recent and the loop can stop.
                    if (order[n].Value >= Time.frameCount - 2) break;
                    Layer L = _layers[order[n].Key];
                    if (L.Tex == null) continue;
                    Kill(L.Tex); L.Tex = null; L.Evicted = true; _layers.Remove(order[n].Key);
                }
            }
            if (_fins.Count > MAX_FINS) {
                string oldest = null; int age = int.MaxValue;
                foreach (KeyValuePair<string, FinishLayer> kvp in _fins)
                    if (kvp.Value.LastUse < age && kvp.Value.Ready) { age = kvp.Value.LastUse; oldest = kvp.Key; }
                if (oldest != null && age < Time.frameCount - 2) {
                    FinishLayer F = _fins[oldest]; Kill(F.Coat); Kill(F.Sheet);
                    F.Coat = F.Sheet = null; F.Evicted = true; _fins.Remove(oldest);
                }
            }
        }
        /// <summary>
        /// Object.Destroy does not work outside play mode, so edit-mode cleanup uses
        /// DestroyImmediate.
        /// </summary>
        private static void Kill(Object o) {
            if (o == null) return;
            if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o);
        }

        // Destroys every baked texture and drops pending and finished bakes.
        public static void Release() {
            foreach (Layer L in _layers.Values) Kill(L.Tex);
            foreach (FinishLayer F in _fins.Values) { Kill(F.Coat); Kill(F.Sheet); }
            foreach (Pic P in _pics.Values) Kill(P.Tex);
            _layers.Clear(); _fins.Clear(); _pics.Clear(); _picKeys.Clear();
            lock (_lock) { _todo.Clear(); _done.Clear(); }
            _gen++; _snap = null;
        }

        // ---- Swatches and IMGUI helpers -----------------------------------
        private static readonly Dictionary<PicKey, Pic> _pics = new Dictionary<PicKey, Pic>();
        private static readonly List<PicKey> _picKeys = new List<PicKey>();
        /// <summary>
        /// Lets Picture call Pump at most once per frame, however many swatches are drawn.
        /// </summary>
        private static int _pumpFrame = -1;
        /// <summary>
        /// Memoised LookPaint.Finish results by id. Release does not clear this.
        /// </summary>
        private static readonly Dictionary<string, LookFinish> _finSpecs = new Dictionary<string, LookFinish>(System.StringComparer.Ordinal);
        /// <summary>
        /// H4 and R4 are row height and corner radius in quarter units. Equality compares all five
        /// fields, with the id compared ordinally.
        /// </summary>
        private struct PicKey : System.IEquatable<PicKey> {
            public string Id; public int Px; public int Kind; public int H4, R4;
            public bool Equals(PicKey o) { return Px == o.Px && Kind == o.Kind && H4 == o.H4 && R4 == o.R4 && string.Equals(Id, o.Id, System.StringComparison.Ordinal); }
            public override bool Equals(object o) { return o is PicKey && Equals((PicKey)o); }
            public override int GetHashCode() { return (((((Id != null ? System.StringComparer.Ordinal.GetHashCode(Id) : 0) * 397) ^ Px) * 31 + Kind) * 397 ^ H4) * 31 + R4; }
        }
        /// <summary>
        /// Pending stays true until the bake lands. Eviction skips pending pictures.
        /// </summary>
        private sealed class Pic { public Texture2D Tex; public int LastUse; public bool Pending; }

        private static Texture2D Picture(CardLookSpec spec, int px, bool ring) { return Picture(spec, px, ring ? 1 : 0, 0, 0); }
        /// <summary>
        /// Returns null until the picture's bake lands. The first request queues it. Row kinds get
        /// hu and ru from the quarter units, for example h4 = 130 gives 32.5. The job key feeds
        /// only log lines and the texture name.
        /// </summary>
        private static Texture2D Picture(CardLookSpec spec, int px, int kind, int h4, int r4) {
            if (_pumpFrame != Time.frameCount) { _pumpFrame = Time.frameCount; Pump(); }
            PicKey key = new PicKey { Id = spec.Id, Px = px, Kind = kind, H4 = h4, R4 = r4 };
            Pic p;
            if (!_pics.TryGetValue(key, out p)) {
                p = new Pic { LastUse = Time.frameCount, Pending = true };
                _pics[key] = p;
                _picKeys.Add(key);
                Pic ph = p;
                float hu = h4 / 4f, ru = r4 / 4f;
                System.Func<LookCanvas, LookBakeResult> bk;
                string jb;
                switch (kind) {
                    case 1: bk = c => LookBake.Ring(c, spec, px); jb = "ring|"; break;
                    case 2: bk = c => LookBake.RowBorder(c, spec, px, hu, ru); jb = "rowborder|"; break;
                    case 3: bk = c => LookBake.RowCoat(c, spec, px, hu, ru); jb = "rowcoat|"; break;
                    case 4: bk = c => LookBake.RowSheet(c, spec, px, hu); jb = "rowsheet|"; break;
                    default: bk = c => LookBake.Swatch(c, spec, px); jb = "swatch|"; break;
                }
                Queue(jb + spec.Id + "|" + px + (kind >= 2 ? "x" + h4 : ""), bk,
                    (r, tex) => { ph.Tex = tex; ph.Pending = false; }, false);
                // Over 240 pictures, it sorts by age and removes the oldest until 120 remain. It
                // stops at pictures used this or last frame and skips pending ones. Example: 241
                // pictures means 121 to remove. The key list is then rebuilt from what is left.
                if (_pics.Count > MAX_PICS) {
                    _picKeys.Sort((a, b) => _pics[a].LastUse.CompareTo(_pics[b].LastUse));
                    for (int n = _pics.Count - 120, i = 0; i < _picKeys.Count && n > 0; i++) {
                        PicKey k = _picKeys[i]; Pic old = _pics[k];
                        if (old.LastUse >= Time.frameCount - 1) break;
                        if (old.Pending) continue;   // still baking
                        Kill(old.Tex); _pics.Remove(k); n--;
                    }
                    _picKeys.Clear(); _picKeys.AddRange(_pics.Keys);
                }
            } else p.LastUse = Time.frameCount;
            return p.Tex;
        }
        private const int MAX_LAYERS = 16, MAX_FINS = 6, MAX_PICS = 240;
        private const long MAX_LAYER_BYTES = 48L * 1024 * 1024;
        /// <summary>
        /// Height of the liner band in CardPanel units, used at the panel's top and bottom in
        /// DrawLinerGui.
        /// </summary>
        public const float LinerDepth = 44f;
        /// <summary>
        /// Kind codes for the switch in Picture.
        /// </summary>
        private const int PIC_SWATCH = 0, PIC_RING = 1, PIC_ROW_BORDER = 2, PIC_ROW_COAT = 3, PIC_ROW_SHEET = 4;

        // A catalogue tile's swatch. False when the item has no visual.
        public static bool DrawSwatch(Rect r, CosItem it) {
            // Only frames, borders and finishes with a known spec count. Outside Repaint it
            // returns true without drawing.
            if (it == null || (it.Kind != "frame" && it.Kind != "border" && it.Kind != "finish")) return false;
            CardLookSpec spec = CardLookData.Of(it.Id);
            if (spec == null) return false;
            if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != EventType.Repaint) return true;
            // Rounds the larger side up to a multiple of 8 within 16..256. Example: 70 x 50 gives
            // 72. The picture is drawn in a centred square on the smaller side, with a 60%
            // placeholder panel while it bakes.
            int px = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(r.width, r.height) / 8f) * 8, 16, 256);
            Texture2D tex = Picture(spec, px, false);
            float d = Mathf.Min(r.width, r.height);
            Rect g = new Rect(r.center.x - d / 2f, r.center.y - d / 2f, d, d);
            if (tex != null) { UnityEngine.GUI.DrawTexture(g, tex, ScaleMode.StretchToFill, true); return true; }
            UIKit.DrawPanel(new Rect(g.x + d * 0.20f, g.y + d * 0.20f, d * 0.60f, d * 0.60f),
                new UnityEngine.Color(0.04f, 0.08f, 0.14f), new UnityEngine.Color(0.25f, 0.40f, 0.60f), 6f, 1.5f, 0f, 0f);
            return true;
        }

        /// <summary>
        /// Draws only the resolved frame, as a ring. The size is the thumb width rounded up to a
        /// multiple of 16 within 32..320. The ring reaches 0.625 widths past each side. Example:
        /// width 48 gives o = 30 and a 108-wide rect.
        /// </summary>
        public static void DrawRowRing(Rect thumb, string seed, ArchiveStore store) {
            if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != EventType.Repaint || store == null) return;
            CardDecor d = Applied(store, seed);
            if (d == null || d.Frame == null) return;
            CardLookSpec spec = CardLookData.Of(d.Frame);
            if (spec == null) return;
            int px = Mathf.Clamp(Mathf.CeilToInt(thumb.width / 16f) * 16, 32, 320);
            Texture2D tex = Picture(spec, px, true);
            if (tex == null) return;
            float o = 0.625f * thumb.width;
            UnityEngine.GUI.DrawTexture(new Rect(thumb.x - o, thumb.y - o, thumb.width + 2 * o, thumb.height + 2 * o),
                tex, ScaleMode.StretchToFill, true);
        }

        // The row's own look on its own card: a pulsing coat and/or a drifting
        // sheet for the finish, then the border drawn around the row.
        public static void DrawRowDecor(Rect row, Rect inner, string seed, ArchiveStore store,
                                        float restW, float restH, float radiusPx) {
            if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != EventType.Repaint ||
                store == null || row.width < 8f) return;
            CardDecor d = Applied(store, seed);
            if (d == null || (d.Border == null && d.Finish == null)) return;
            // Example: restW = 166 gives 166/16 = 10.375, rounded to 10, so px = 160.
            int px = Mathf.Clamp(Mathf.RoundToInt(restW / 16f) * 16, 64, 2048);
            float rpx = 332f / Mathf.Max(1f, restW);       // restW ref-wide is 332 ref px
            // Height and radius in quarter reference pixels. Example: restW = 166 gives rpx = 2,
            // and restH = 40 gives h4 = 320, which is 80 ref px.
            int h4 = Mathf.RoundToInt(restH * rpx * 4f), r4 = Mathf.RoundToInt(radiusPx * rpx * 4f);
            // Under 8 means the row is less than 2 reference pixels tall.
            if (h4 < 8) return;
            Color keep = UnityEngine.GUI.color;
            if (d.Finish != null) {
                CardLookSpec fsp = CardLookData.Of(d.Finish);
                LookFinish F = fsp != null ? FinishOf(fsp) : null;
                if (F != null) {
                    float t = UnityEngine.Time.unscaledTime, pulse = 1f;
                    // Cosine pulse from PulseA0 at phase 0 to PulseA1 at half a period. Example:
                    // period 2 at t = 1 gives phase 0.5 and cos π = -1, so pulse = PulseA1. It
                    // scales the GUI alpha.
                    if (F.PulsePeriod > 0.001f)
                        pulse = Mathf.Lerp(F.PulseA0, F.PulseA1, 0.5f - 0.5f *
                            Mathf.Cos(2f * Mathf.PI * Mathf.Repeat(t / F.PulsePeriod, 1f)));
                    UnityEngine.GUI.color = new Color(keep.r, keep.g, keep.b, keep.a * pulse);
                    if (F.Coat) {
                        Texture2D ct = Picture(fsp, Mathf.Min(px, 512), PIC_ROW_COAT, h4, r4);
                        if (ct != null) UnityEngine.GUI.DrawTexture(row, ct, ScaleMode.StretchToFill, true);
                    }
                    if (F.Sheet != null && F.SheetPeriod > 0.001f) {
                        // Passes radius 0, so rows that differ only in radius share one sheet
                        // picture.
                        Texture2D st = Picture(fsp, Mathf.Min(px, 768), PIC_ROW_SHEET, h4, 0);
                        if (st != null) {
                            // At phase 0 the sheet, 2.8 times the row size, starts at the row
                            // origin. As phase nears 1 it slides up and left by 1.8 row sizes,
                            // then wraps. Coordinates are relative to inner because the group
                            // moves the GUI origin there.
                            float ph = Mathf.Repeat(t / F.SheetPeriod, 1f);
                            // Clipped to the inner rect by a GUI group.
                            float travel = 1.8f;
                            UnityEngine.GUI.BeginGroup(inner);
                            UnityEngine.GUI.DrawTexture(new Rect(row.x - inner.x - row.width * 1.8f * ph,
                                                                 row.y - inner.y - row.height * 1.8f * ph,
                                                                 row.width * (1f + travel),
                                                                 row.height * (1f + travel)),
                                                        st, ScaleMode.StretchToFill, true);
                            UnityEngine.GUI.EndGroup();
                        }
                    }
                    // Restored before the border so the border is not faded by the pulse.
                    UnityEngine.GUI.color = keep;
                }
            }
            if (d.Border != null) {
                CardLookSpec bsp = CardLookData.Of(d.Border);
                if (bsp != null) {
                    Texture2D bt = Picture(bsp, px, PIC_ROW_BORDER, h4, r4);
                    if (bt != null) {
                        // A 16 reference-pixel outset scaled to the row width. Example: width 166
                        // gives 8.
                        float o = 16f * row.width / 332f;
                        UnityEngine.GUI.DrawTexture(new Rect(row.x - o, row.y - o, row.width + 2 * o, row.height + 2 * o),
                            bt, ScaleMode.StretchToFill, true);
                    }
                }
            }
        }
        private static LookFinish FinishOf(CardLookSpec spec) {
            LookFinish v;
            if (_finSpecs.TryGetValue(spec.Id, out v)) return v;
            v = LookPaint.Finish(spec); _finSpecs[spec.Id] = v; return v;
        }
        // Draws a liner layer in two parts: the band between the face bottom and
        // the panel's liner band, squeezed to fit, and the part below at scale k.
        public static void DrawLinerGui(Layer L, float x0, float faceBottom, float panelBottom, float k) {
            if (L == null || L.Tex == null || UnityEngine.Event.current == null ||
                UnityEngine.Event.current.type != EventType.Repaint) return;
            // topS and botS bound the panel's middle slice in layer units. That slice is squeezed
            // by R so topS lands at topBand and botS at botBand. Example: panel Y 0 to 500 gives
            // topS 44 and botS 456. With faceBottom 300, panelBottom 600 and k 1, botBand is 556
            // and R = 256/412 ≈ 0.62.
            RR r = LookPaint.CardPanel;
            float band = LinerDepth, topS = r.Y + band, botS = r.YMax - band;
            float botBand = panelBottom - band * k, topBand = faceBottom;   // the two surviving bands
            float x = x0 + L.X * k, w = L.W * k;
            if (botBand > topBand && botS > topS) {
                float R = (botBand - topBand) / (botS - topS);
                Canvas2D.PresentTexture(L.Tex,
                    new Rect(x, topBand - (topS - L.Y) * R, w, L.H * R),
                    new Rect(x, topBand, w, botBand - topBand), 1f);
            }
            // Unsqueezed placement at scale k, put so source y botS lands at botBand.
            Rect whole = new Rect(x, botBand - (botS - L.Y) * k, w, L.H * k);
            // lo is the layer's bottom edge on screen. plateBtm starts the lower part no higher
            // than the squeezed band's end, so the two parts do not overlap.
            float lo = botBand + (L.Y + L.H - botS) * k, plateBtm = UnityEngine.Mathf.Max(botBand, topBand);
            if (lo > plateBtm)
                Canvas2D.PresentTexture(L.Tex, whole, new Rect(x, plateBtm, w, lo - plateBtm), 1f);
        }
    }
}
