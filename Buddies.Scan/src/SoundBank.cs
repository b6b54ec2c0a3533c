using System;
using System.Collections.Generic;

using Buddies.Body;
using UnityEngine;

namespace Buddies.Scan
{
    /// <summary>THE PLAYER.
    ///
    /// It is one AudioSource pool. A fire resolves an event's recipe into voices: the event's classic
    /// recipe plays through Sfx's cached clip, a Clips layer picks / strings its files with the jitter
    /// the recipe states, delayed layers land on the DSP clock. Every voice belongs to the mixer's bus
    /// and carries the master x the bus. A full pool lets a new sound take the least important voice.
    /// AMBIENCE beds are their own looping sources with fades; DUCK is one gain computed once a frame
    /// that the beds multiply.
    ///
    /// SAFE WHEN ABSENT: Init runs with no preset (the boot image) - every voice silent, every query
    /// answers, the classic recipes of Sfx are the sound.</summary>
    public static class SoundBank
    {
        // ------------------------------------------------------------------ the voice pool

        // The polyphony the pool opens.
        public const int VOICES = 20;
        public const int BEDS = 8;                            // ambient layers loopable (wind over rain over day)

        /// <summary>Where the sound clips are READ from (under Resources).</summary>
        public const string ResourceFolder = "Sound/";

        /// <summary>The platform's installed clip source; null means Resources.Load.</summary>
        public static Func<string, AudioClip> Resolver;

        // THE CLIP CACHE. Resources.Load is the default path: clips ride as Unity assets under
        // Assets/Resources/Sound/, the preset stores the names. A clip that fails to load is logged
        // ONCE (the layer is silent) - missing sound never floods the log.
        private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        private static readonly HashSet<string> _missing = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _firstLogged = new HashSet<string>(StringComparer.Ordinal);
        // A fire's Resources.Load is SYNCHRONOUS, so the queues feed Tick instead: _preload drains
        // through ResourceRequest.isDone, _warm prewarms a classic recipe so its buffer exists before
        // its first fire.
        private static readonly Queue<string> _preload = new Queue<string>();
        private static readonly Queue<string> _warm = new Queue<string>();
        private static readonly List<KeyValuePair<string, ResourceRequest>> _loading = new List<KeyValuePair<string, ResourceRequest>>();
        private static int _warmFrame;

        /// <summary>A pooled voice: its source, the priority of its sound and when it started. A new
        /// sound may only take a voice of lower-or-equal priority.</summary>
        private sealed class Voice { public AudioSource Src; public int Prio; public float T; }
        private static Voice[] _voices;

        // AMBIENCE: each bed is one looping source fading toward its target level.
        private sealed class Bed { public AudioSource Src; public string Id; public SoundBed Def; public float Level, Target, LastSet = -1e9f; }
        private static Bed[] _beds;

        private static GameObject _root;
        public static int Fired { get; private set; }
        public static string Last { get; private set; }

        internal static void Init(GameObject root)
        {
            // Init runs once; a second call keeps the first pool and root.
            if (_voices != null) return;
            _root = root;
            _voices = new Voice[VOICES];
            for (int i = 0; i < VOICES; i++)
            {
                // Voices and beds are separate components on one root, so beds never take part in
                // voice stealing.
                AudioSource s = root.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.loop = false;
                s.spatialBlend = 0f;
                _voices[i] = new Voice { Src = s, Prio = -1, T = -1e9f };
            }
            _beds = new Bed[BEDS];
            for (int i = 0; i < BEDS; i++)
            {
                AudioSource s = root.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.loop = true;
                s.spatialBlend = 0f;
                s.volume = 0f;
                _beds[i] = new Bed { Src = s };
            }
            LoadPreset();
        }

        // A preset that fails to parse leaves Tune null; every event falls back to its classic recipe.
        public static void LoadPreset()
        {
            // While the lab owns the tune, reloading the preset would overwrite the edit under
            // audition.
            if (Lab) return;
            string slot;
            string json = null;
            SoundTune parsed;
            try { json = PresetStore.Text("sound", out slot); }
            catch (Exception e) { Debug.LogError("[SOUND] preset: " + e.Message); slot = ""; }
            parsed = null;
            if (json != null)
            {
                string why;
                parsed = SoundTune.Parse(json, out why);
                if (parsed == null) PresetStore.Fail("sound", slot, why);
                else if (parsed.Dropped > 0) Debug.LogWarning("[SOUND] preset '" + slot + "': " + parsed.Dropped + " values clamped or dropped");
            }
            // Set runs even with a null tune, so a failed preset still stops the beds and bumps
            // the version.
            Set(parsed);
            Debug.Log("[SOUND] tune " + (parsed == null ? "none -- every sound its classic recipe"
                : "'" + parsed.Name + "' " + parsed.Events.Count + " events, " + parsed.Beds.Count + " beds, " + parsed.ClipIds().Count + " clips"));
        }

        /// <summary>THE SOUND LAB. Audition is free BY CONSTRUCTION: what is in the tune is what the
        /// fire resolves.</summary>
        public static bool Lab { get; private set; }
        public static void UseLab(SoundTune t)
        {
            // Leaving the lab reloads the stored preset; Lab is cleared first so LoadPreset is not
            // blocked.
            if (t == null) { Lab = false; LoadPreset(); return; }
            Lab = true;
            Set(t);
        }

        // A lab edit: the index rebuilds and the bus gains recompute.
        public static void Touched()
        {
            if (Tune != null) Tune.Reindex();
            // Bumping TuneVersion makes the next BusGain call recompute every bus.
            TuneVersion++;
        }

        /// <summary>
        /// Emptying _missing lets clips that failed earlier be tried again on their next Clip call.
        /// </summary>
        public static void ClearClips() { _clips.Clear(); _missing.Clear(); }

        public static SoundTune Tune { get; private set; }
        public static int TuneVersion { get; private set; }

        private static void Set(SoundTune t)
        {
            Tune = t;
            TuneVersion++;
            // Beds are stopped on every tune change because their definitions belong to the
            // previous tune.
            StopBeds();
            if (t == null) return;
            // Every clip the tune names is queued here and fetched by Tick, never in a fire.
            foreach (string c in t.ClipIds()) if (!_clips.ContainsKey(c)) _preload.Enqueue(c);
            // Every classic recipe the tune names warms too.
            foreach (SoundEvent e in t.Events) if (e.Classic.Length > 0 && !_warm.Contains(e.Classic)) _warm.Enqueue(e.Classic);
        }

        // ------------------------------------------------------------------ the bus gain (cached)

        private static readonly float[] _busLin = new float[SoundBuses.COUNT];
        /// <summary>
        /// Starting both versions at -1 forces the first BusGain call to compute the table.
        /// </summary>
        private static int _busPrefsVer = -1, _busTuneVer = -1;

        /// <summary>The bus's COMPUTED gain: the mixer's SoundPrefs slider x the tune's BusGain model.
        /// Cached - a prefs change and a tune change are the only movers; a fire costs one array read.</summary>
        public static float BusGain(int bus)
        {
            // The table recomputes only when the prefs or the tune version moved; otherwise a call
            // is one array read.
            if (_busPrefsVer != UI.SoundPrefs.Version || _busTuneVer != TuneVersion)
            {
                _busPrefsVer = UI.SoundPrefs.Version;
                _busTuneVer = TuneVersion;
                for (int i = 0; i < SoundBuses.COUNT; i++)
                    _busLin[i] = UI.SoundPrefs.Gain(i) * (Tune != null ? Db(Tune.BusGain[i]) : 1f);
                // The voices bus is handed to VoiceBus: its gain and whether it plays classic.
                VoiceBus.BusGain = Tune != null ? Db(Tune.BusGain[SoundBuses.VOICES]) : 1f;
                VoiceBus.UseClassic(Tune != null && Tune.BusClassic[SoundBuses.VOICES]);
            }
            // A bus outside 0..COUNT-1 gets unity gain rather than an exception.
            return bus >= 0 && bus < SoundBuses.COUNT ? _busLin[bus] : 1f;
        }

        /// <summary>dB -> linear; -60 and below is silence.</summary>
        public static float Db(float db) { return db <= -60f ? 0f : Mathf.Pow(10f, db / 20f); }

        // ------------------------------------------------------------------ DUCK

        // An event triggers DUCK here; one smoothed level per frame, computed by Tick. DUCK.DEPTH 0 is
        // the untouched gain.
        private static float _duck, _duckTo, _duckUntil;

        public static void Duck(float depth, float holdMs)
        {
            // Depth only deepens and hold only extends: a lighter or shorter duck inside a
            // stronger one changes nothing.
            if (depth <= 0f) return;
            float now = Time.unscaledTime;
            if (depth > _duckTo) _duckTo = Mathf.Clamp01(depth);
            // Holds below 50 ms are raised to 50 ms, so the dip still has time to reach its depth.
            float until = now + Mathf.Max(0.05f, holdMs / 1000f);
            if (until > _duckUntil) _duckUntil = until;
        }

        public static float DuckLevel { get { return _duck; } }

        // ------------------------------------------------------------------ the fire door (Sfx -> here)

        /// <summary>Plays an event by id with the Sfx call site's volume and pan; the classic recipe is
        /// the fallback when the tune does not name the event.
        /// UI.SoundPrefs is applied inside (by the bus), the Sfx gates stay in Sfx.</summary>
        internal static void Fire(string id, float vol, float pan, string classic = null)
        {
            // A tune event always wins over the classic name; with no tune event the recipe named
            // by classic, or else by id itself, plays on its classic bus at priority 1. A name
            // that is no recipe plays nothing and logs nothing.
            SoundTune t = Tune;
            SoundEvent e = t != null ? t.Find(id) : null;
            if (e != null) { FireEvent(e, vol, pan, false); return; }
            string name = classic ?? id;
            if (IsRecipe(name)) PlayClassic(name, vol, SoundTune.ClassicBus(name), pan, 1, 0f);
        }

        // SfxSynth.Names is the recipe list, cached in one HashSet for the unknown-name probe.
        private static HashSet<string> _recipes;
        public static bool IsRecipe(string name)
        {
            if (_recipes == null) _recipes = new HashSet<string>(SfxSynth.Names, StringComparer.Ordinal);
            return name != null && _recipes.Contains(name);
        }

        /// <summary>Plays an event from its definition - the editor's audition (audition true) and
        /// the player's (audition false). A classic bus plays its recipe alone.</summary>
        public static void FireEvent(SoundEvent e, float vol, float pan, bool audition)
        {
            if (e == null || _voices == null) return;
            SoundTune t = Tune;
            // A bus set to classic skips the layers, ration, streak and duck, and plays the recipe
            // alone; an event without a recipe is then silent.
            if (t != null && t.BusClassic[e.Bus])
            {
                if (e.Classic.Length > 0) PlayClassic(e.Classic, vol, e.Bus, pan, e.Prio, 0f);
                return;
            }
            float now = Time.unscaledTime * 1000f;
            float since = now - e.LastT;
            // The ration check returns before LastT is written, so a cut fire does not restart the
            // ration clock; a steady flood still lets one fire through per Ration ms. Audition
            // skips the cut but still moves the streak and the clock.
            if (!audition && e.Ration > 0f && since < e.Ration) return;      // the flood cut - silence, not a truncated voice
            // THE STREAK. Every same-event fire inside the window climbs one step; an idle window
            // restarts the climb. The step's line is read below from the CURRENT count.
            if (e.StreakMax > 0 && since <= e.StreakWindow)
            { if (e.Streak < e.StreakMax) e.Streak++; }
            else e.Streak = 0;
            // LastT is stamped before the silence check below, so a fire too quiet to play still
            // counts for the ration and the streak.
            e.LastT = now;
            float baseLin = vol * BusGain(e.Bus) * Db(e.Gain) * Sfx.Volume;
            if (baseLin <= 0.0001f) return;
            // Example: Streak 3 with StreakStep 2 gives 6 semitones, a pitch of about 1.414.
            float stepSemis = e.Streak * e.StreakStep;
            Fired++;
            Last = e.Id;
            // THE CLASSIC VOICE: the event's recipe via the cached Sfx path - the fallback a
            // layer-less event rests on and the companion under a layered one.
            if (e.Classic.Length > 0 && e.ClassicGain > -60f)
            {
                AudioClip cc = Sfx.ClassicClip(e.Classic);
                if (cc != null) PlayClip(cc, baseLin * Db(e.ClassicGain), stepSemis, pan, 0f, 0f, e.Prio);
            }
            for (int l = 0; l < e.Layers.Length; l++)
            {
                SoundLayer ly = e.Layers[l];
                if (ly.Clips.Length == 0) continue;
                // Chance is a per-layer roll: 0.25 plays the layer on roughly a quarter of fires;
                // 1 or more always plays.
                if (ly.Chance < 1f && UnityEngine.Random.value > ly.Chance) continue;
                // A stepped layer indexes its clips by Streak and holds the last one: Streak 5
                // over 3 clips plays clip 2.
                AudioClip ac = Clip(ly.Stepped ? ly.Clips[Math.Min(e.Streak, ly.Clips.Length - 1)] : Pick(ly));
                if (ac == null) continue;
                float lg = ly.Gain + (ly.GainRand > 0f ? UnityEngine.Random.Range(-ly.GainRand, ly.GainRand) : 0f);
                // A STEPPED layer's pitch is the ladder's own; a step past the last note clamps there.
                float ps = (ly.Stepped ? 0f : stepSemis) + ly.Pitch + (ly.PitchRand > 0f ? UnityEngine.Random.Range(-ly.PitchRand, ly.PitchRand) : 0f);
                float lp = pan + ly.Pan + (ly.PanRand > 0f ? UnityEngine.Random.Range(-ly.PanRand, ly.PanRand) : 0f);
                PlayClip(ac, baseLin * Db(lg), ps, lp, ly.Delay, ly.Start, e.Prio);
            }
            // The duck is asked only once the event has passed the ration and silence checks.
            if (e.Duck > 0f) Duck(e.Duck, e.DuckHold);
        }

        // A layer's fixed clip, or a random one that never repeats the last pick.
        private static string Pick(SoundLayer l)
        {
            int n = l.Clips.Length;
            if (n == 1) return l.Clips[0];
            // Range(int, int) excludes its upper bound, so i is one of n-1 slots; shifting past
            // LastPick skips the previous pick. Example: n 3, LastPick 1 gives 0 or 2, never 1
            // twice in a row.
            int i = UnityEngine.Random.Range(0, n - 1);
            if (l.LastPick >= 0 && i >= l.LastPick) i++;
            // Guards a LastPick left over from a longer clip list, which could push i to n.
            if (i >= n) i = 0;
            l.LastPick = i;
            return l.Clips[i];
        }

        // ------------------------------------------------------------------ queries + the direct lanes

        /// <summary>One clip, one-shot, no event behind it (the editor's layer audition of a Clips layer).</summary>
        public static void PlayClipId(string clipId, float gainDb, float semis, float pan = 0f)
        {
            AudioClip ac = Clip(clipId);
            // Direct auditions use priority 9 and skip the bus gain; only the master Sfx volume
            // applies.
            if (ac != null) PlayClip(ac, Db(gainDb) * Sfx.Volume, semis, pan, 0f, 0f, 9);
        }

        // A classic recipe alone on a bus. True when the recipe is real and it played.
        public static bool PlayClassicAlone(string name, int bus, float pan = 0f)
        {
            // Returns false before the pool exists, for an unknown recipe, or when Sfx yields no
            // clip.
            if (_voices == null || !IsRecipe(name)) return false;
            AudioClip c = Sfx.ClassicClip(name);
            if (c == null) return false;
            Fired++;
            Last = name;
            PlayClip(c, BusGain(bus) * Sfx.Volume, 0f, pan, 0f, 0f, 9);
            return true;
        }

        public static void StopAll()
        {
            if (_voices == null) return;
            for (int i = 0; i < _voices.Length; i++) if (_voices[i].Src.isPlaying) _voices[i].Src.Stop();
        }

        private static void PlayClassic(string name, float vol, int bus, float pan, int prio, float semis)
        {
            float lin = vol * BusGain(bus) * Sfx.Volume;
            if (lin <= 0.0001f) return;
            AudioClip c = Sfx.ClassicClip(name);
            if (c != null) { Fired++; Last = name; PlayClip(c, lin, semis, pan, 0f, 0f, prio); }
        }

        private static void PlayClip(AudioClip clip, float lin, float semis, float pan, float delayMs, float startMs, int prio)
        {
            // 0.0001 linear is the floor under which no voice is spent.
            if (clip == null || lin <= 0.0001f) return;
            // The voice is taken after the silence check, so an inaudible sound never steals.
            Voice v = Grab(prio);
            if (v == null) return;
            AudioSource s = v.Src;
            s.clip = clip;
            // AudioSource volume tops out at 1; gains above it, from a boosted bus or layer,
            // flatten here.
            s.volume = lin > 1f ? 1f : lin;
            // Semitones to playback rate: +12 doubles it, -12 halves it; the clamp to ±36 keeps
            // the rate between 0.125 and 8.
            s.pitch = semis == 0f ? 1f : Mathf.Pow(2f, Mathf.Clamp(semis, -36f, 36f) / 12f);
            s.panStereo = pan < -1f ? -1f : pan > 1f ? 1f : pan;
            float from = startMs / 1000f;
            // A start offset outside the clip falls back to the beginning instead of seeking past
            // the end.
            s.time = from > 0f && from < clip.length ? from : 0f;
            // Delays of 1 ms or less play at once; longer ones are scheduled on the DSP clock, so
            // the layer lands sample-timed even when frames stall.
            if (delayMs > 1f) s.PlayScheduled(AudioSettings.dspTime + delayMs / 1000d);
            else s.Play();
            // Priority and start time are stamped even for a scheduled voice, so a waiting delayed
            // layer can be stolen like a playing one.
            v.Prio = prio;
            v.T = Time.unscaledTime;
        }

        // The voice policy: a free voice first; else the lowest-priority one at or under the
        // request's priority (the oldest among equals).
        private static Voice Grab(int prio)
        {
            Voice worst = null;
            for (int i = 0; i < _voices.Length; i++)
            {
                Voice v = _voices[i];
                // The first idle voice wins at once; stealing is considered only when every voice
                // is busy.
                if (!v.Src.isPlaying) return v;
                // Lowest priority is the victim; among equal priorities the one started earliest.
                // Fresh voices start at priority -1 and an ancient time, so they lose first.
                if (worst == null || v.Prio < worst.Prio || (v.Prio == worst.Prio && v.T < worst.T)) worst = v;
            }
            // A request never steals a voice of higher priority; the new sound is dropped instead.
            if (worst == null || worst.Prio > prio) return null;
            // The victim is stopped before its source is reused so the old clip cannot bleed into
            // the new settings.
            worst.Src.Stop();
            return worst;
        }

        // ------------------------------------------------------------------ the clip cache

        public static AudioClip Clip(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            AudioClip c;
            if (_clips.TryGetValue(id, out c)) return c;
            // A known missing id returns null without another load attempt or warning, until
            // ClearClips empties the sets.
            if (_missing.Contains(id)) return null;
            // THE RESOLVER DOOR: the platform's installed source when one is set, else
            // Resources.Load as it always was.
            try { c = Resolver != null ? Resolver(id) : Resources.Load<AudioClip>(ResourceFolder + id); }
            catch (Exception e) { Debug.LogWarning("[SOUND] clip '" + id + "': " + e.Message); c = null; }
            // Both a null result and a throwing resolver land here, so a failing id is logged and
            // then marked missing.
            if (c == null)
            {
                _missing.Add(id);
                Debug.LogWarning("[SOUND] clip '" + id + "' missing -- its layer is silent");
                return null;
            }
            _clips[id] = c;
            return c;
        }

        // ------------------------------------------------------------------ ambient beds

        // ONE door for every ambient surface. Level is 0..1 against the bed's own Gain; a bed whose
        // surface stops calling for BED_IDLE_S eases to zero and retires.

        private const float BED_IDLE_S = 1.5f;
        private const float DUCK_ATTACK_S = 0.04f;   // the gain dips fast
        private const float DUCK_RELEASE_S = 0.6f;   // and rises slowly
        public static void BedLevel(string id, float level)
        {
            if (_beds == null || Tune == null || string.IsNullOrEmpty(id)) return;
            Bed free = null;
            for (int i = 0; i < _beds.Length; i++)
            {
                Bed b = _beds[i];
                if (b.Id == null) { if (free == null) free = b; }
                else if (string.Equals(b.Id, id, StringComparison.Ordinal))
                { b.Target = Mathf.Clamp01(level); b.LastSet = Time.unscaledTime; return; }
            }
            // A new bed needs a free slot and an audible level; a zero call for an unknown bed
            // starts nothing. Without a free slot the call is ignored.
            if (free == null || level <= 0.001f) return;
            SoundBed def = Tune.FindBed(id);
            if (def == null || def.Clips.Length == 0) return;
            free.Id = def.Id;
            free.Def = def;
            // A new bed starts from level 0 and fades up in Tick; its source is started there, not
            // here.
            free.Level = 0f;
            free.Target = Mathf.Clamp01(level);
            free.LastSet = Time.unscaledTime;
        }

        public static float BedNow(string id)
        {
            if (_beds == null) return 0f;
            // The level returned is the faded current level, not the target asked for.
            for (int i = 0; i < _beds.Length; i++) if (_beds[i].Id != null && string.Equals(_beds[i].Id, id, StringComparison.Ordinal)) return _beds[i].Level;
            return 0f;
        }

        // Every bed stops and frees its slot.
        private static void StopBeds()
        {
            if (_beds == null) return;
            for (int i = 0; i < _beds.Length; i++) { Bed b = _beds[i]; if (b.Src.isPlaying) b.Src.Stop(); b.Id = null; b.Def = null; b.Level = b.Target = 0f; }
        }

        // ------------------------------------------------------------------ the per-frame tick

        /// <summary>Smooths the per-bed levels toward their targets, manages the stream sources
        /// (retired streams stop after their fade), recomputes the duck. One call per frame (Main).</summary>
        internal static void Tick(float dt)
        {
            if (_voices == null) return;
            float now = Time.unscaledTime;
            // THE ASYNC DRAIN: finished loads land in the cache (a null asset - a missing file - is
            // logged once and never asked again), the queue keeps three in flight.
            for (int i = _loading.Count - 1; i >= 0; i--)
            {
                KeyValuePair<string, ResourceRequest> r = _loading[i];
                if (!r.Value.isDone) continue;
                AudioClip c = r.Value.asset as AudioClip;
                if (c != null) _clips[r.Key] = c;
                else if (_missing.Add(r.Key)) Debug.LogWarning("[SOUND] clip '" + r.Key + "' missing -- its layer is silent");
                _loading.RemoveAt(i);
            }
            // A set Resolver loads directly; otherwise the clip is requested asynchronously.
            while (_loading.Count < 3 && _preload.Count > 0)
            {
                string q = _preload.Dequeue();
                // Ids that arrived by another path since queuing are skipped.
                if (_clips.ContainsKey(q) || _missing.Contains(q)) continue;
                if (Resolver != null) Clip(q);
                else _loading.Add(new KeyValuePair<string, ResourceRequest>(q, Resources.LoadAsync<AudioClip>(ResourceFolder + q)));
            }
            // THE CLASSIC WARMUP: one classic recipe prewarmed through Sfx while the preload queue
            // is empty - no event's ration clock, streak, layers or duck.
            if (_warm.Count > 0 && _preload.Count == 0)
            {
                // ONE PER FOUR FRAMES, so the warmup never stalls a frame.
                if (++_warmFrame >= 4) { _warmFrame = 0; Sfx.Prewarm(_warm.Dequeue()); }
            }
            // The duck: the level settles FAST (the ducked gain holds while a dip is asked for), the
            // add-back RELEASES slowly.
            if (now > _duckUntil) _duckTo = 0f;
            // MoveTowards covers the whole 0..1 range in DUCK_ATTACK_S when dipping and
            // DUCK_RELEASE_S when recovering: at 60 fps a full dip takes about 3 frames, a full
            // release about 36.
            if (_duck != _duckTo) _duck = Mathf.MoveTowards(_duck, _duckTo, dt / (_duckTo > _duck ? DUCK_ATTACK_S : DUCK_RELEASE_S));
            // The mixer's GLOBAL MUTE silences the BED levels here.
            bool lin = Sfx.SoundOn && !Sfx.Muted;
            for (int i = 0; i < BEDS; i++)
            {
                Bed b = _beds[i];
                if (b.Id == null) continue;
                // A bed not called for BED_IDLE_S seconds is aimed at zero and fades out.
                if (now - b.LastSet > BED_IDLE_S) b.Target = 0f;
                // Fade is seconds for a full 0..1 swing, floored at 0.05: Fade 2 moves 0.5 per
                // second.
                float step = 1f / Mathf.Max(0.05f, b.Def.Fade) * dt;
                if (b.Level != b.Target) b.Level = Mathf.MoveTowards(b.Level, b.Target, step);
                // A bed retires only once both level and target reach zero; its slot is then free
                // for BedLevel.
                if (b.Level <= 0f && b.Target <= 0f) { if (b.Src.isPlaying) b.Src.Stop(); b.Id = null; b.Def = null; continue; }
                if (!b.Src.isPlaying)
                {
                    // a new stream: pick its clip, resolve, start muted
                    AudioClip ac = Clip(b.Def.Clips[b.Def.Clips.Length == 1 ? 0 : UnityEngine.Random.Range(0, b.Def.Clips.Length)]);
                    // A bed whose clip cannot resolve frees its slot; the next BedLevel call may
                    // claim it again.
                    if (ac == null) { b.Id = null; b.Def = null; continue; }
                    b.Src.clip = ac;
                    b.Src.loop = true;
                    b.Src.pitch = b.Def.Pitch == 0f ? 1f : Mathf.Pow(2f, b.Def.Pitch / 12f);
                    // A random start within the first 90% of the clip keeps repeated beds from
                    // sounding the same opening.
                    b.Src.time = UnityEngine.Random.value * ac.length * 0.9f;
                    b.Src.volume = 0f;
                    b.Src.Play();
                }
                // Beds take half the duck depth: a full duck of 1 halves them. Mute or sound off
                // zeroes the volume while the level keeps fading, so unmuting resumes at the
                // current level.
                float gain = lin ? b.Level * Db(b.Def.Gain) * BusGain(b.Def.Bus) * Sfx.Volume * (1f - 0.5f * _duck) : 0f;   // the beds duck at half depth
                if (gain > 1f) gain = 1f;
                // Written only on change to avoid setting the same volume every frame.
                if (b.Src.volume != gain) b.Src.volume = gain;
            }
        }
    }

    /// <summary>THE SOUND CATALOG. One row per id with the classic recipe it inherits and the note
    /// where it is served from - the validation and the editor's layer list read it.</summary>
    public static class SoundCatalog
    {
        public struct Entry
        {
            public string Id;
            /// <summary>
            /// An empty Classic means the event is silent when the tune does not define it.
            /// </summary>
            public string Classic;    // the classic recipe via SfxSynth ("" = no classic fallback)
            public string Where;      // the catalog's note: where the sound is served from
            public int Bus;
            public Entry(string id, int bus, string classic, string where) { Id = id; Bus = bus; Classic = classic; Where = where; }
        }

        private const int UI = SoundBuses.UI, FX = SoundBuses.FX, BAT = SoundBuses.BATTLE, VALE = SoundBuses.VALE;

        /// <summary>
        /// Linear ordinal search over the table; -1 for an unknown id.
        /// </summary>
        public static int IndexOf(string id) { for (int i = 0; i < ALL.Length; i++) if (ALL[i].Id == id) return i; return -1; }

        /// <summary>The sound list - one row per event id. Every id is literal; names resolve
        /// through IndexOf.</summary>
        public static readonly Entry[] ALL =
        {
            new Entry("tap",     UI, "tap",     "small taps"),
            new Entry("click",   UI, "click",   "buttons"),
            new Entry("hover",   UI, "hover",   "a hover"),
            new Entry("swipe",   UI, "swipe",   "a swipe"),
            new Entry("back",    UI, "back",    "back / cancel"),
            new Entry("toggle",  UI, "toggle",  "switches, tabs"),
            new Entry("error",   UI, "error",   "a refusal"),
            new Entry("confirm", UI, "confirm", "a yes"),
            new Entry("coin",    UI, "coin",    "a bit paid / won"),
            new Entry("coins",   UI, "coins",   "a payout"),
            new Entry("equip",   UI, "equip",   "wear a piece"),
            new Entry("fav",     UI, "fav",     "a favourite"),
            new Entry("deal",    UI, "deal",    "a card dealt"),
            new Entry("swish",   UI, "swish",   "a quick move / a miss"),
            new Entry("settle",  UI, "settle",  "a thing set down"),
            new Entry("flip",    UI, "flip",    "the card turns"),
            new Entry("nav",     UI, "nav",     "navigation"),
            new Entry("fan",     UI, "fan",     "a banner / cards fanned"),
            new Entry("swap",    UI, "swap",    "a swap"),
            new Entry("tick",    UI, "tick",    "a count tick"),
            new Entry("model",   UI, "model",   "the model view"),
            new Entry("print",   UI, "print",   "the 3D print"),
            new Entry("status",  UI, "status",  "a status note"),

            // the UI family:
            new Entry("nav.open",  UI, "", "the fingerprint's menu opens"),
            new Entry("nav.close", UI, "", "the menu closes"),
            new Entry("nav.go",    UI, "", "a menu key is taken"),
            new Entry("sheet.open",  UI, "", "a sheet slides over (SYS, the codex, the market ...)"),
            new Entry("sheet.close", UI, "", "the sheet goes"),
            new Entry("card.open",  UI, "", "a card opens from the archive"),
            new Entry("deck.tick",  UI, "", "the scrolladex: a card passes the focus"),
            new Entry("card.page",   UI, "", "a card's panel / tab slides in"),
            new Entry("card.bump",   UI, "", "the panels' end reached"),
            new Entry("card.expand", UI, "", "the card opens out (EXPAND)"),
            new Entry("card.grab",   UI, "", "a swipe takes the card"),
            new Entry("card.fling",  UI, "", "the card is flung"),
            new Entry("card.land",   UI, "", "the next card lands"),
            new Entry("card.edge",   UI, "", "the flip passes edge-on"),
            new Entry("panel.open",  UI, "", "a panel opens (MANAGE, the card list)"),

            // THE INDUCTION:
            new Entry("guide.beat",  UI, "", "THE INDUCTION: the bind's heartbeat (climbs)"),
            new Entry("guide.bound", UI, "", "THE INDUCTION: the uplink is bound"),
            new Entry("guide.step",  UI, "", "THE INDUCTION: a step done"),
            new Entry("guide.hold",  UI, "", "THE INDUCTION: a key the guide holds"),

            // THE BOOT:
            new Entry("boot.init",   FX, "",       "INITIALIZE HUB"),
            new Entry("boot.off",    FX, "",       "the boot's power key"),
            new Entry("boot.static", FX, "",       "SIGNAL LOCK: the static"),
            new Entry("boot.lock",   FX, "",       "SIGNAL LOCK: the signal locks"),
            new Entry("boot.glide",  FX, "",       "SIGNAL LOCK: the helix glides home"),

            // FX (sense / reveal - the arena's scans in):
            new Entry("scantick",    FX, "scantick",  "the recovery's tick"),
            new Entry("target",      FX, "target",    "a target / the arena's intro"),
            new Entry("lock",        FX, "lock",      "a lock"),
            new Entry("sift",        FX, "sift",      "the sift"),
            new Entry("partlock",    FX, "partlock",  "a part locks"),
            new Entry("phasestart",  FX, "phasestart", "a phase starts"),
            new Entry("breach",      FX, "breach",    "the breach / FIGHT!"),
            new Entry("reveal",      FX, "reveal",    "a reveal"),
            new Entry("secure",      FX, "secure",    "secured"),

            // BATTLE:
            new Entry("move_basic",  BAT, "move_basic",   "a basic move"),
            new Entry("move_heavy",  BAT, "move_heavy",   "a heavy move"),
            new Entry("move_tactic", BAT, "move_tactic",  "a tactical move"),
            new Entry("move_ult",    BAT, "move_ult",     "an ultimate"),
            new Entry("hit",         BAT, "hit",          "a blow lands"),
            new Entry("crit",        BAT, "crit",         "a critical blow"),
            new Entry("guard",       BAT, "guard",        "the guard"),
            new Entry("heal",        BAT, "heal",         "a heal"),
            new Entry("catalyst",    BAT, "catalyst",     "the catalyst"),
            new Entry("block",       BAT, "block",        "a guarded blow"),
            new Entry("ko",          BAT, "ko",           "the knockout"),
            new Entry("victory",     BAT, "victory",      "the match won"),
            new Entry("defeat",      BAT, "defeat",       "the match lost"),

            // THE FIGHT, THE PERFORMANCE (2.5D):
            new Entry("arena.cast.thermal",    BAT, "", "a THERMAL move's cast"),
            new Entry("arena.cast.volt",       BAT, "", "a VOLT move's cast"),
            new Entry("arena.cast.cryo",       BAT, "", "a CRYO move's cast"),
            new Entry("arena.cast.corrosive",  BAT, "", "a CORROSIVE move's cast"),
            new Entry("arena.cast.void",       BAT, "", "a VOID move's cast"),
            new Entry("arena.cast.plasma",     BAT, "", "a PLASMA move's cast"),
            new Entry("arena.cast.kinetic",    BAT, "", "a KINETIC move's cast"),
            new Entry("arena.impact.thermal",  BAT, "", "a THERMAL blow lands"),
            new Entry("arena.impact.volt",     BAT, "", "a VOLT blow lands"),
            new Entry("arena.impact.cryo",     BAT, "", "a CRYO blow lands"),
            new Entry("arena.impact.corrosive",BAT, "", "a CORROSIVE blow lands"),
            new Entry("arena.impact.void",     BAT, "", "a VOID blow lands"),
            new Entry("arena.impact.plasma",   BAT, "", "a PLASMA blow lands"),
            new Entry("arena.impact.kinetic",  BAT, "", "a KINETIC blow lands"),
            new Entry("arena.release",    BAT, "", "a strike leaves the fighter"),
            new Entry("arena.ult.cutin",  BAT, "", "the ultimate's cut-in"),
            new Entry("arena.round.won",   BAT, "", "a round won"),
            new Entry("arena.round.lost",  BAT, "", "a round lost"),
            new Entry("arena.round.draw",  BAT, "", "a round drawn"),

            // VALE (select, touch, feed):
            new Entry("vale.select",   VALE, "", "a buddy chosen"),
            new Entry("vale.focus",    VALE, "", "the rolodex focus"),
            new Entry("vale.pet",      VALE, "", "a stroke of the fur"),
            new Entry("vale.heart",    VALE, "", "a heart from a pat"),
            new Entry("vale.chip",     VALE, "tap",     "a care key"),
            new Entry("vale.lift",     VALE, "swish",   "the buddy lifted"),
            new Entry("vale.lift.fright", VALE, "error", "lifted, frightened"),
            new Entry("vale.setdown",  VALE, "settle",  "set down"),
            new Entry("vale.take",     VALE, "click",   "a thing taken"),
            new Entry("vale.drop",     VALE, "tick",    "a thing dropped"),
            new Entry("vale.give",     VALE, "confirm", "a thing given"),
            new Entry("vale.eat",      VALE, "heal",    "a meal from the hand"),
            new Entry("vale.praise",   VALE, "confirm", "praise"),
            new Entry("vale.speak",    VALE, "toggle",  "a word said"),
            new Entry("vale.dispense", VALE, "coin",    "food dispensed"),
            new Entry("vale.lock",     VALE, "lock",    "a thing locked"),
            new Entry("vale.unlock",   VALE, "toggle",  "a thing unlocked"),
            new Entry("vale.refuse",   VALE, "error",   "a refusal"),
            new Entry("vale.landmark", VALE, "status",  "a landmark"),
            new Entry("vale.lesson",   VALE, "status",  "a lesson learned"),
            new Entry("vale.sheet",    VALE, "swish",   "a vale sheet / console opens"),
            new Entry("vale.sheet.close", VALE, "swish", "a vale sheet / console closes"),
            new Entry("vale.speed",    VALE, "toggle",  "the vale's speed"),
            new Entry("vale.death",    VALE, "error",   "a life ended"),
            new Entry("vale.rebirth",  VALE, "confirm", "a rebirth"),

            // THE WILDS:
            new Entry("wilds.dig",       VALE, "", "a dig / a bury"),
            new Entry("wilds.splash",    VALE, "", "a splash in the water"),
            new Entry("wilds.ripple",    VALE, "", "a critter touches the water"),
            new Entry("wilds.fireflies", VALE, "", "the fireflies' hum"),

            // CRAFTS:
            new Entry("craft.chime",  VALE, "", "a wind chime"),
            new Entry("craft.splash", VALE, "", "a wading step"),
            new Entry("craft.slide",  VALE, "", "a slide down a slope"),
            new Entry("craft.swing",  VALE, "", "the swing / a push"),
            new Entry("craft.kite",   VALE, "", "the kite flies"),
            new Entry("craft.make",   VALE, "", "making a thing"),
        };

        // The named beds: where each bed is served (for the editor's bed list and the catalog's notes).
        public static readonly string[] BED_WHERE =
        {
            "the day (the meadow)", "the night (insects)", "the wind", "the rain", "heavy rain",
            "the water (the pond, the stream)", "the fireflies (by night)",
        };
    }

    /// <summary>THE MIXER'S BUSES. Ids are the wire's; order is the preset's BusGain/BusClassic
    /// arrays and the editor's tabs.</summary>
    public static class SoundBuses
    {
        /// <summary>
        /// These values index the tune's BusGain and BusClassic arrays and IDS; reordering them
        /// reassigns every stored bus setting.
        /// </summary>
        public const int UI = 0, FX = 1, BATTLE = 2, VALE = 3, AMBIENT = 4, VOICES = 5, MUSIC = 6;
        public const int COUNT = 7;
        public static readonly string[] IDS = { "ui", "fx", "battle", "vale", "ambient", "voices", "music" };
        public static readonly string[] LABELS =
        { "INTERFACE", "EFFECTS", "BATTLE", "VALE", "AMBIENCE", "VOICES", "MUSIC" };
        /// <summary>
        /// An unknown or null id gives -1, which BusGain answers with unity gain.
        /// </summary>
        public static int Of(string id) { return id == null ? -1 : Array.IndexOf(IDS, id); }
    }
}
