using System.Collections.Concurrent;
using System.Collections.Generic;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Cards.Codex;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Buddies.Scan
{
public static class Sfx
{
    private const int PITCH_VOICES = 6;
    private static AudioSource[] _pitched;
    private static int _pitchNext;
    private static int _pitchRr;

    // A name keeps a few rendered takes, and each play picks one of them at random, so the same
    // sound is not the same sample every time. Takes are kept per name, never shared between names.
    private const int VariantsPerName = 3;
    private const int SampleRate = 48000;
    private const string VolumePrefKey = "sfx_vol";

    private static GameObject _root;
    private static SfxRunner _runner;
    private static AudioSource _musicSource;
    private static AudioClip _musicClip;
    private static MusicGen _musicGen;
    private static bool _muted;
    private static float _duckTarget;

    private static readonly Dictionary<string, ClipSet> _cache = new Dictionary<string, ClipSet>();
    private static readonly ConcurrentQueue<PendingClip> _completed = new ConcurrentQueue<PendingClip>();
    private static readonly HashSet<string> _dropLogged = new HashSet<string>();
    private static float _volume = -1f;
    private static int _musicOn = -1;
    private static int _sysVer = -1;
    private static int _soundVer = -1;
    private static bool _soundOn = true;

    internal static AudioClip ClassicClip(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;

        ClipSet set;
        // The set is created on the first request for a name and never removed, so every name
        // asked for stays cached.
        if (!_cache.TryGetValue(name, out set)) { set = new ClipSet(); _cache[name] = set; }
        // The first request only starts rendering and plays nothing; later requests are dropped
        // until all takes are ready.
        if (!set.RenderStarted)
        {
            set.RenderStarted = true;
            KickOffRender(name, set);
            return null;
        }
        if (set.ReadyCount < VariantsPerName)
        {
            // Each name is logged once, however often it is dropped.
            if (_dropLogged.Add(name)) Debug.Log("[SFX] '" + name + "' still rendering -- dropped (prewarm it)");
            return null;
        }
        return set.Clips[Random.Range(0, VariantsPerName)];
    }

    // Start rendering the variants before the first play asks for them, so that play is not
    // dropped. Safe to call repeatedly and safe outside play mode.
    public static void Prewarm(params string[] names)
    {
        if (!Application.isPlaying || names == null) return;
        EnsureRunner();
        for (int i = 0; i < names.Length; i++)
        {
            var n = names[i];
            if (!string.IsNullOrEmpty(n))
            {
                ClipSet set;
                if (!_cache.TryGetValue(n, out set)) { set = new ClipSet(); _cache[n] = set; }
                if (!set.RenderStarted) { set.RenderStarted = true; KickOffRender(n, set); }
            }
        }
    }

    private static void KickOffRender(string name, ClipSet set)
    {
        // Rendering runs off the main thread; results only pass back through _completed and become
        // clips in PumpMainThread.
        System.Threading.Tasks.Task.Run(() =>
        {
            for (int v = 0; v < VariantsPerName; v++)
            {
                try
                {
                    int frames;
                    var pcm = SfxSynth.Render(name, v, out frames);
                    _completed.Enqueue(new PendingClip { Name = name, Variant = v, Pcm = pcm, Frames = frames, Set = set });
                }
                catch { /* one variant missing just means fewer takes to roll between */ }
            }
        });
    }
    // AudioClip.Create must run on the main thread, so finished renders are turned into clips here.
    private static void PumpMainThread()
    {
        // At most three clips are built per frame to spread the cost of clip creation; the rest
        // wait for later frames.
        int budget = 3;                                  // a handful per frame
        PendingClip p;
        while (budget-- > 0 && _completed.TryDequeue(out p))
        {
            var clip = AudioClip.Create(p.Name + "_v" + p.Variant, p.Frames, 2, SampleRate, false);
            clip.SetData(p.Pcm, 0);
            // Each take lands in its own slot, so ReadyCount counts finished takes for this name.
            p.Set.Clips[p.Variant] = clip;
            p.Set.ReadyCount++;
        }
    }

    // Plays `id` re-clocked by `semis` semitones on one of a small pool of voices.
    // `step` >= 0 picks the take in order (clamped to the last one); `step` < 0 lets the
    // round-robin pick it.
    public static void PlayPitched(string id, int step, float semis, float volume, int bus, float pan = 0f)
    {
        if (!Application.isPlaying || _muted || string.IsNullOrEmpty(id) || !SoundOn) return;
        EnsureRunner();

        float eventGain;
        var clip = PitchedClip(id, step, out eventGain);
        if (clip == null) return;

        var amp = Mathf.Clamp01(volume) * eventGain * SoundBank.BusGain(bus) * Volume;
        if (amp <= 0.0001f) return;

        if (_pitched == null)
        {
            _pitched = new AudioSource[PITCH_VOICES];
            for (int i = 0; i < PITCH_VOICES; i++)
            {
                var s = _root.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.loop = false;
                s.spatialBlend = 0f;
                _pitched[i] = s;
            }
        }
        // a voice that is FREE, else the oldest -- a long tick must not go silent mid-climb
        AudioSource src = null;
        for (int i = 0; i < PITCH_VOICES; i++)
        {
            // The search starts at _pitchNext so free voices are reused in turn rather than always
            // the first one.
            var s = _pitched[(_pitchNext + i) % PITCH_VOICES];
            if (!s.isPlaying) { src = s; _pitchNext = (_pitchNext + i + 1) % PITCH_VOICES; break; }
        }
        // With all voices busy the one at _pitchNext is cut, which the rotation makes the one
        // started longest ago.
        if (src == null) { src = _pitched[_pitchNext]; _pitchNext = (_pitchNext + 1) % PITCH_VOICES; src.Stop(); }

        src.clip = clip;
        src.volume = amp > 1f ? 1f : amp;
        // semis is clamped to three octaves each way; e.g. +12 gives pitch 2, -12 gives 0.5.
        src.pitch = semis == 0f ? 1f : Mathf.Pow(2f, Mathf.Clamp(semis, -36f, 36f) / 12f);
        src.panStereo = Mathf.Clamp(pan, -1f, 1f);
        src.time = 0f;
        src.Play();
    }

    private static AudioClip PitchedClip(string id, int step, out float eventGain)
    {
        eventGain = 1f;
        var tune = SoundBank.Tune;
        var ev = tune != null ? tune.Find(id) : null;
        // Events on a classic bus skip the bank and go straight to the classic recipe below.
        if (ev != null && !tune.BusClassic[ev.Bus])
        {
            eventGain = SoundBank.Db(ev.Gain);
            foreach (var layer in ev.Layers)
            {
                var pool = layer.Clips;
                if (pool.Length == 0) continue;
                int k = step >= 0 ? (step < pool.Length ? step : pool.Length - 1)
                                  : (_pitchRr++ & 0x7fffffff) % pool.Length;
                var c = SoundBank.Clip(pool[k]);
                if (c != null) return c;
            }
        }

        // The event's classic recipe name wins; otherwise the id itself is tried as a recipe.
        var classic = ev != null && ev.Classic.Length > 0 ? ev.Classic : id;
        if (!SoundBank.IsRecipe(classic)) return null;
        return ClassicClip(classic);
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void HookPitched()
    {
        Jackpot.Voice = (id, step, semi, vol, bus) =>
        {
            // Exceptions are swallowed so a sound failure can never break the caller of the voice
            // hook.
            try { PlayPitched(id, step, semi, vol, bus); }
            catch { }
        };
    }

    // the player's effects volume, PlayerPrefs-backed
    public static float Volume
    {
        get
        {
            LoadVolumeIfNeeded();
            return _volume;
        }
        set
        {
            _volume = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat(VolumePrefKey, _volume);
        }
    }

    // how far the music is pulled down under cues, 0..1
    public static float Duck
    {
        get { return _duckTarget; }
        set { _duckTarget = Mathf.Clamp01(value); }
    }

    private static string _pack;
    public const string DefaultPack = "circuit";

    const float SWITCH_S = 0.2f;       // same place, new mode: a short fade
    const float LISTEN_RISE_S = 0.3f;  // a listen preview's rise
    const float DIP_ATTACK_S = 0.25f;  // how fast the music yields to her voice...
    const float DIP_RELEASE_S = 0.8f;  // ...against how fast it comes back after she stops
    static string _scenePlace;         // the scene's place, or null (not in music)
    static string _place;              // where the score is NOW: the open sheet, else the scene
    static string _hushBase;           // the place StopMusic silenced; moving elsewhere ends the hush
    static string _forced;             // a mode chosen outright with Music(mode); the next place ends it
    static int _holdScene = int.MinValue; // a scene's handle the score is held silent in, if any
    const float HOLD_MAX_S = 15f;      // the longest a hold lasts
    static float _holdLeft;
    static bool _previewing;           // true while a LISTEN pack overrides the score's chosen mode
    static int _listenVer;             // the last Score.ListenVersion applied
    static float _fadeRate;
    static bool _stopAtZero;
    static string _logPlace, _logMode, _logPack;
    static bool _logged;
    static string _sheetWas;
    static string _sceneWas;
    static bool _tracksWas;

    // the mode names by knob value; the last one plays nothing
    static readonly string[] MODE_OF = { "boot", "menu", "scan", "battle", "victory", null };

    // the score's visible state
    public static string MusicState
    {
        get
        {
            if (!(MusicOn || _previewing)) return "off";
            if (MusicTracks.Playing) return "track " + MusicTracks.Now + (_duckMul < 0.99f ? " ducked " + _duckMul.ToString("0.00") : "");
            if (_musicSource != null && _musicSource.isPlaying && _musicGen != null)
                return _musicGen.Mode + (_duckMul < 0.99f ? " ducked " + _duckMul.ToString("0.00") : "");
            return "stopped";
        }
    }

    static readonly float[] _outL = new float[512], _outR = new float[512];

    // whether the soundtrack plays at all: a player toggle, default ON, PlayerPrefs-backed
    public static bool MusicOn
    {
        get
        {
            // read per frame, so keyed to SysSheet.Version: the PlayerPrefs read happens only
            // when the sheet has moved or it was never read
            if (_musicOn < 0 || _sysVer != SysSheet.Version)
            {
                _sysVer = SysSheet.Version;
                _musicOn = PlayerPrefs.GetInt("music_on", 1) == 0 ? 0 : 1;
            }
            return _musicOn == 1;
        }
        set
        {
            _musicOn = value ? 1 : 0;
            PlayerPrefs.SetInt("music_on", _musicOn);
        }
    }

    // The OUTPUT level: root RMS of BOTH channels of what the listener is hearing.
    public static float OutputRms()
    {
        if (!Application.isPlaying || _root == null) return 0f;
        try { AudioListener.GetOutputData(_outL, 0); AudioListener.GetOutputData(_outR, 1); }
        catch { return 0f; }
        double s = 0;
        for (int i = 0; i < _outL.Length; i++) s += _outL[i] * _outL[i] + _outR[i] * _outR[i];
        return (float)System.Math.Sqrt(s / (2 * _outL.Length));
    }

    // whether sound effects play at all: the player's toggle (default on)
    public static bool SoundOn
    {
        get
        {
            if (_soundVer != SysSheet.Version) { _soundVer = SysSheet.Version; _soundOn = PlayerPrefs.GetInt("sfx_on", 1) != 0; }
            return _soundOn;
        }
    }

    public static bool Muted
    {
        get { return _muted; }
        set { _muted = value; }
    }

    public static float Intensity
    {
        get
        {
            if (_musicGen != null) return _musicGen.Intensity;
            // Before a generator exists the last intensity set is reported, or 1 when none was set
            // yet.
            return _intSet > 0f ? _intSet : 1f;
        }
        set { Score.Lift = value; }
    }

    // the chosen music pack, stored as "music:<key>"; unknown keys fall back to the default
    public static string MusicPack
    {
        get
        {
            if (_pack == null)
            {
                var stored = "";
                try { stored = PlayerPrefs.GetString("eq_music", ""); }
                catch { }
                _pack = PackKey(stored);
            }
            return _pack;
        }
        set
        {
            var key = PackKey(value);
            // Compared against the getter so the first set still loads the stored value before
            // judging a change.
            var changed = key != MusicPack;
            _pack = key;
            // A null or empty value clears the stored key, so the default is used without being
            // saved.
            var stored = string.IsNullOrEmpty(value) ? "" : "music:" + key;
            try
            {
                if (PlayerPrefs.GetString("eq_music", "") != stored)
                {
                    if (stored.Length == 0) PlayerPrefs.DeleteKey("eq_music");
                    else PlayerPrefs.SetString("eq_music", stored);
                    PlayerPrefs.Save();
                }
            }
            catch { }
            // During a preview the generator keeps the listened pack; ApplyListen restores this
            // one afterwards.
            if (_musicGen != null && !_previewing) _musicGen.Pack = key;
            if (changed && Application.isPlaying) Debug.Log("[SFX] music pack " + key);
        }
    }

    static string PackKey(string v)
    {
        if (string.IsNullOrEmpty(v)) return DefaultPack;
        // Stored values carry a "music:" prefix; bare keys are accepted too.
        if (v.StartsWith("music:", System.StringComparison.Ordinal)) v = v.Substring(6);
        if (System.Array.IndexOf(MusicPacks.Keys, v) < 0) return DefaultPack;
        return v;
    }

    public static void Play(string name, float volume = 1f)
    {
        PlayAt(name, volume, 0f);
    }

    public static void PlayAt(string name, float volume, float pan)
    {
        if (!Application.isPlaying || _muted || string.IsNullOrEmpty(name) || !SoundOn) return;
        EnsureRunner();
        SoundBank.Fire(name, Mathf.Clamp01(volume), pan, null);
    }

    // plays `id`, falling back to the `classic` recipe when the bank has nothing for it
    public static void PlayAs(string id, string classic, float volume = 1f, float pan = 0f)
    {
        if (!Application.isPlaying || _muted || string.IsNullOrEmpty(id) || !SoundOn) return;
        EnsureRunner();
        SoundBank.Fire(id, Mathf.Clamp01(volume), pan, classic);
    }

    // choose a mode outright for this screen; an unknown mode clears the choice
    public static void Music(string mode)
    {
        if (!Application.isPlaying) return;
        EnsureRunner();
        _hushBase = null;
        // Only modes from MODE_OF are accepted; anything else, including null, clears the forced
        // mode.
        _forced = mode != null && System.Array.IndexOf(MODE_OF, mode) >= 0 ? mode : null;
    }

    // silence the score at once until the player moves to another place
    public static void StopMusic()
    {
        if (!Application.isPlaying) return;
        _hushBase = BasePlace();
        _forced = null;
        // A preview keeps playing; the hush applies once the preview ends.
        if (!_previewing) Silence();
    }

    public static void FadeOutMusic(float seconds)
    {
        if (!Application.isPlaying) return;
        _hushBase = BasePlace();
        _forced = null;
        // Nothing to fade when the score is not playing; the hush is still recorded.
        if (_previewing || _musicSource == null || !(_musicSource.isPlaying || MusicTracks.Playing)) return;
        if (seconds <= 0f) { Silence(); return; }
        FadeTo(0f, seconds, true);
    }

    public static bool WinSting()
    {
        if (!Application.isPlaying || !MusicOn || _muted) return false;
        EnsureRunner();
        return MusicTracks.Sting(MusicPack);
    }

    internal static void Wake()
    {
        if (Application.isPlaying) EnsureRunner();
    }

    // Hold the score silent while `sceneHandle` is the active scene, for at most HOLD_MAX_S;
    // ReleaseScore ends the hold.
    public static void HoldScore(int sceneHandle) { _holdScene = sceneHandle; _holdLeft = HOLD_MAX_S; }
    public static void ReleaseScore() { _holdScene = int.MinValue; }

    // the per-frame music director: follows the scene and open sheet, eases fades, and ducks
    // under cues and voice
    private static void Direct()
    {
        if (_musicSource == null) return;
        var dt = Time.unscaledDeltaTime;

        var sc = SceneManager.GetActiveScene();
        var h = sc.handle;
        // Scene handles, not names, are compared, so reloading the same scene still counts as a
        // new scene and resets the moment, lift and both ducks.
        if (h != _sceneHandle)
        {
            // a new scene drops what the old one laid down
            _sceneHandle = h;
            _scenePlace = ScenePlace(sc.name);
            Score.Moment = null;
            Score.Lift = 1f;
            _duckTarget = 0f;
            VoiceBus.Duck = 0f;
        }

        // LISTEN: a listen pack shadows the chosen mode until it is cleared
        if (Score.ListenVersion != _listenVer) ApplyListen();
        if (Score.ListenPack != null)
        {
            Score.TickListen(dt);
            if (Score.ListenVersion != _listenVer) ApplyListen();   // a piece may end itself on its tick
        }

        // where the score is: the open sheet over the scene, else the scene's own place
        var basePlace = BasePlace();
        var overPlace = SheetPlace();
        // Only the transitions from no sheet and to no sheet make a sound; switching between two
        // open sheets is silent.
        if (!string.Equals(overPlace, _sheetWas))
        {
            if (_sheetWas == null)      Play("sheet.open", DIP_RELEASE_S);
            else if (overPlace == null) Play("sheet.close", .7f);
            _sheetWas = overPlace;
        }
        if (!string.Equals(_scenePlace, _sceneWas))
        {
            // Entering the card scene from another scene plays its cue; the very first scene
            // (_sceneWas null) does not.
            if (_scenePlace == "card" && _sceneWas != null) Play("card.open", .9f);
            _sceneWas = _scenePlace;
        }
        var full = overPlace ?? basePlace;
        // The hush is tied to the base place, not the sheet, so opening and closing a panel over
        // the same scene does not lift it; a hushed score still plays under an open sheet because
        // hushed also requires overPlace to be null.
        if (_hushBase != null && !string.Equals(basePlace, _hushBase)) _hushBase = null;   // the player MOVED: the hush is over
        var changed = !string.Equals(full, _place);
        // Clearing _forced here means Music(mode) lasts only until the place string changes,
        // including a sheet opening over the scene.
        if (changed) { _place = full; _forced = null; }   // a choice is for the screen it was made on
        Score.Now = full;
        Knobs();
        var k = KnobOf(full);
        // A place with no knobs (k < 0) maps to the last mode, which is null and plays nothing;
        // knob values outside the table are clamped into it rather than throwing.
        var mode = k < 0 ? MODE_OF.Length - 1 : Mathf.Clamp(UiLayout.KI(_modeK[k]), 0, MODE_OF.Length - 1);
        var scale = k < 0 ? 1f : UiLayout.K(_levelK[k]);

        var on = MusicOn;
        var hushed = _hushBase != null && overPlace == null;
        var held  = _holdScene == h;
        if (held)
        {
            _holdLeft -= dt;
            // The hold runs on unscaled time and ends by itself after HOLD_MAX_S even without
            // ReleaseScore.
            if (_holdLeft <= 0f) { _holdScene = int.MinValue; held = false; }   // the score never holds for ever
        }
        string want;
        // Precedence: the player's toggle, a hush and a scene hold all silence the score before a
        // forced mode is considered; only then does the place's own knob mode apply.
        if (!_previewing) want = !on || hushed || held ? null : (_forced ?? MODE_OF[mode]);
        else want = "menu";            // a LISTENED pack plays alone
        var packNow = PlayingPack;

        // switch between the track engine and the generator exactly once per change
        bool traksPlay = MusicTracks.On(packNow);
        if (traksPlay != _tracksWas)
        {
            _tracksWas = traksPlay;
            if (traksPlay) { if (_musicSource.isPlaying) _musicSource.Stop(); }
            else MusicTracks.Stop();
        }
        // A pending fade-to-zero counts as not playing, so a new want during a fade-out restarts
        // the rise instead of being ignored while the stop is still queued.
        var playing = (traksPlay ? MusicTracks.Playing : _musicSource.isPlaying && _musicGen != null) && !_stopAtZero;
        if (want != null)
        {
            if (!playing) Rise(want, FadeS());
            else if (traksPlay) MusicTracks.Want(packNow, want, 1.2f);
            else if (_musicGen != null && !string.Equals(_musicGen.Mode, want)) _musicGen.Mode = want;
        }
        else if (playing) FadeTo(0f, changed ? FadeS() : SWITCH_S, true);
        // Re-aims a fade that was heading down (or was cut short) back to full once music is
        // wanted again; without it a want that arrives mid-fade would stay quiet.
        if (want != null && playing && _fadeTo < 1f && !_stopAtZero) FadeTo(1f, FadeS(), false);

        // the cue duck, eased
        var dT = 1f - _duckTarget;
        // The cue duck eases over 0.35 s for a full 0..1 swing, e.g. Duck going 0 to 0.5 takes
        // about 0.175 s to settle at 0.5.
        if (_duckMul != dT) _duckMul = Mathf.MoveTowards(_duckMul, dT, dt / 0.35f);
        // the voice dip: fast attack while she speaks, slow release after
        var speaking = VoiceBus.Speaking;
        var dipIn = speaking ? 1f - Mathf.Clamp01(UiLayout.K(UiSchema.ScoreVoiceDip)) : 1f;
        if (_dipMul != dipIn)
            _dipMul = Mathf.MoveTowards(_dipMul, dipIn, dt / (dipIn < _dipMul ? DIP_ATTACK_S : DIP_RELEASE_S));
        // the player's music level step, re-read only when the sheet moved
        var levelVer = SysSheet.Version;
        if (levelVer != _levelVer) { _levelVer = levelVer; _levelStep = SysSheet.MusicLevel; }
        // Step 4 and above means no reduction; steps 0..2 pick their own knob and any other step
        // below 4 shares the mid knob.
        var levelScale = _levelStep >= 4 ? 1f : Mathf.Clamp01(UiLayout.K(MusicKnob(_levelStep)));
        if (_fadeMul != _fadeTo)
        {
            _fadeMul = Mathf.MoveTowards(_fadeMul, _fadeTo, _fadeRate * dt);
            // The stop waits for the eased gain to actually reach 0, so the fade-out is heard in
            // full before the source and tracks are stopped.
            if (_fadeMul <= 0f && _stopAtZero)
            {
                _stopAtZero = false;
                _musicSource.Stop();
                MusicTracks.Stop();
            }
        }
        // Score.Lift is read only while no sheet is open and no preview plays
        var lift = Mathf.Clamp(scale * (overPlace != null || _previewing ? 1f : Score.Lift), 0.4f, 1.6f);
        var letter = (_muted ? 0f : Volume) * levelScale * SoundBank.BusGain(6);
        var vol = letter * _duckMul * _dipMul * _fadeMul
                  * (1f - SoundBank.DuckLevel);
        if (traksPlay)
            vol *= Mathf.Lerp(0.7f, 1f, Mathf.InverseLerp(0.4f, 1f, lift));
        // The volume is pushed only when it changes; writing -1 into _volSet elsewhere forces the
        // next frame to apply it.
        if (vol != _volSet)
        {
            _volSet = vol;
            if (traksPlay) MusicTracks.SetVolume(vol);
            else _musicSource.volume = vol;
        }
        // The sting follows the player's music toggle and level but not the duck, dip or fade.
        MusicTracks.SetStingVolume(MusicOn ? letter : 0f);
        MusicTracks.Tick(dt);
        if (_musicGen != null && !traksPlay && lift != _intSet) { _intSet = lift; _musicGen.Intensity = lift; }

        // one log line, only on change
        var modeNow = want ?? (!on ? "off" : k < 0 ? "none" : hushed ? "hushed" : held ? "held (the title)" : "silent");
        var packNow0 = traksPlay ? packNow : _musicGen != null ? _musicGen.Pack : MusicPack;
        // Logs once at start and then only when place, mode or pack differ, so a steady score
        // writes nothing per frame.
        if (!_logged || !string.Equals(full, _logPlace) || !string.Equals(modeNow, _logMode) || !string.Equals(packNow0, _logPack))
        { _logged = true; _logPlace = full; _logMode = modeNow; _logPack = packNow0;
            Debug.Log("[SFX] music " + modeNow + " (" + packNow0 + ") at " + (full ?? "none") + (_previewing ? " -- LISTEN" : "") + (traksPlay ? " -- TRACKS" : "")); }
    }

    static string BasePlace()
    {
        // Outside the score there is no base place, which also means no sheet place and no hush
        // can match.
        if (_scenePlace == null) return null;
        // the scene's own refinement (Score.Moment) when it names a known place, else the scene's default
        var m = Score.Moment;
        // A Moment with no knobs is ignored so it can never select a place the tables do not
        // cover.
        return m != null && KnobOf(m) >= 0 ? m : _scenePlace;
    }

    // The OPEN SHEET's place, frontmost first, or null when none is open.
    static string SheetPlace()
    {
        if (_scenePlace == null) return null;
        // Checked in this order so the frontmost sheet wins when several are visible.
        if (SysSheet.Visible)                                              return "sys";
        if (CodexSheet.Visible)                                            return "codex";
        if (MarketSheet.Visible || WallSheet.Visible)                      return "market";
        if (OperatorFile.Visible)                                          return "operator";
        if (CircuitSheet.Visible)                                          return DefaultPack;
        return null;
    }

    // Map a scene to its place, or null outside the score.
    static string ScenePlace(string scene)
    {
        switch (scene)
        {
            case "Boot":    return "boot";
            case "Archive": return "archive";
            case "Card":    return "card";
            case "Scan":    return "scan";
            case "Habitat": return "vale";
            case "Arena":   return "arena";
            default:        return null;
        }
    }

    // a place's index into the knob tables, or -1 for a place with no knobs
    static int KnobOf(string place)
    {
        switch (place)
        {
            case "boot":       return 0;
            case "archive":    return 1;
            case "card":       return 2;
            case "codex":      return 3;
            case "market":     return 4;
            case "sys":        return 5;
            case "operator":   return 6;
            case DefaultPack:  return 7;
            case "vale":       return 8;
            case "vale-night": return 9;
            case "scan":       return 10;
            case "victory":    return 11;
            case "arena":      return 12;
            case "battle":     return 13;
            default:           return -1;
        }
    }

    // Each place's score knobs: (mode, level), in KnobOf order.
    static UiKnob[] _modeK, _levelK;
    static void Knobs()
    {
        // Built once on first use; the two arrays must stay in the exact order of KnobOf, since
        // its index reads both.
        if (_modeK != null) return;
        _modeK = new UiKnob[]
        {
            UiSchema.ScoreBootMode,      UiSchema.ScoreArchiveMode, UiSchema.ScoreCardMode,  UiSchema.ScoreCodexMode,
            UiSchema.ScoreMarketMode,    UiSchema.ScoreSysMode,     UiSchema.ScoreOperatorMode, UiSchema.ScoreCircuitMode,
            UiSchema.ScoreValeMode,      UiSchema.ScoreValeNightMode, UiSchema.ScoreScanMode, UiSchema.ScoreVictoryMode,
            UiSchema.ScoreArenaMode,     UiSchema.ScoreBattleMode,
        };
        _levelK = new UiKnob[]
        {
            UiSchema.ScoreBootLevel,      UiSchema.ScoreArchiveLevel,      UiSchema.ScoreCardLevel,      UiSchema.ScoreCodexLevel,
            UiSchema.ScoreMarketLevel,    UiSchema.ScoreSysLevel,          UiSchema.ScoreOperatorLevel,  UiSchema.ScoreCircuitLevel,
            UiSchema.ScoreValeLevel,      UiSchema.ScoreValeNightLevel,    UiSchema.ScoreScanLevel,      UiSchema.ScoreVictoryLevel,
            UiSchema.ScoreArenaLevel,     UiSchema.ScoreBattleLevel,
        };
    }
    static float FadeS()
    {
        return Mathf.Max(0f, UiLayout.K(UiSchema.ScoreFadeIn));
    }
    // the player's music level steps -> the knob holding each step's level
    static UiKnob MusicKnob(int step)
    {
        switch (step)
        {
            case 0: return UiSchema.ScoreLevelFaint;
            case 1: return UiSchema.ScoreLevelQuiet;
            case 2: return UiSchema.ScoreLevelSoft;
            default: return UiSchema.ScoreLevelMid;
        }
    }

    // start `mode` under the held silence and rise the gain to 1: the volume IS the crossfade
    static void Rise(string mode, float seconds)
    {
        var pk = PlayingPack;
        if (MusicTracks.On(pk))
        {
            var was = MusicTracks.Playing;
            MusicTracks.Want(pk, mode, 0f);
            // Only a fresh start is pinned to zero gain; an engine already playing keeps its
            // current level and fades from there.
            if (!was) { _fadeMul = 0f; _volSet = -1f; MusicTracks.SetVolume(0f); }   // a FRESH start rises
            FadeTo(1f, seconds, false);
            return;
        }
        EnsureMusicClip();
        _musicGen.Mode = mode;
        // A source that is already playing is not restarted, so a mode change under a running
        // generator is seamless.
        if (!_musicSource.isPlaying) { _fadeMul = 0f; _volSet = -1f; _musicSource.volume = 0f; _musicSource.Play(); }
        FadeTo(1f, seconds, false);
    }

    // ease the fade toward `to` at a constant rate (seconds = the whole trip); `stop` stops the
    // music the frame the fade lands at 0
    static void FadeTo(float to, float seconds, bool stop)
    {
        _fadeTo = to;
        _stopAtZero = stop && to <= 0f;
        var span = Mathf.Abs(_fadeMul - to);
        // Rate is per second over the remaining span, e.g. from 0.4 to 1 over 0.3 s gives 2 per
        // second; a zero or tiny duration jumps in one frame.
        _fadeRate = seconds > 0.0001f ? span / seconds : 1e6f;
        // When already at 0 no frame would see the fade land, so the stop is done here instead.
        if (span <= 0f && _stopAtZero) { _stopAtZero = false; if (_musicSource != null && _musicSource.isPlaying) _musicSource.Stop(); MusicTracks.Stop(); }
    }

    // stop the music at once
    static void Silence()
    {
        _fadeTo = 0f; _fadeMul = 0f; _stopAtZero = false;
        if (_musicSource != null && _musicSource.isPlaying) _musicSource.Stop();
        MusicTracks.Stop();
    }

    static string PlayingPack
    {
        get { return _previewing && Score.ListenPack != null ? Score.ListenPack : MusicPack; }
    }

    // the listen row changed: apply the newest request, or leave preview when it clears
    static void ApplyListen()
    {
        _listenVer = Score.ListenVersion;
        var pk = Score.ListenPack;
        if (pk != null)
        {
            // "default" is accepted even though it is not a pack key; any other unknown pack is
            // refused and preview is not entered.
            if (pk != "default" && System.Array.IndexOf(MusicPacks.Keys, pk) < 0)
            { Debug.LogWarning("[SFX] LISTEN: no score pack '" + pk + "' -- nothing plays"); return; }
            _previewing = true;
            if (MusicTracks.On(pk))
            {
                if (_musicSource.isPlaying) _musicSource.Stop();
                var was = MusicTracks.Playing;
                // Tracks already playing cross over in LISTEN_RISE_S; a fresh start switches
                // instantly and the fade does the rise.
                MusicTracks.Want(pk, "menu", was ? LISTEN_RISE_S : 0f);     // a fresh pack RISES from 0
                if (!was) { _fadeMul = 0f; _volSet = -1f; MusicTracks.SetVolume(0f); }
                FadeTo(1f, LISTEN_RISE_S, false);
                return;
            }
            MusicTracks.Stop();
            EnsureMusicClip();
            _musicGen.Pack = pk;
            _musicGen.Mode = "menu";
            if (!_musicSource.isPlaying) { _fadeMul = 0f; _volSet = -1f; _musicSource.volume = 0f; _musicSource.Play(); }
            FadeTo(1f, LISTEN_RISE_S, false);
        }
        else if (_previewing)
        {
            _previewing = false;
            // Leaving preview restores the player's pack to the generator; the next Direct frame
            // picks the mode again.
            if (_musicGen != null) _musicGen.Pack = MusicPack;
        }
    }

    // the generated music: a looping streamed clip filled by the generator
    static void EnsureMusicClip()
    {
        if (_musicClip != null) return;
        _musicGen = new MusicGen(SampleRate, System.Environment.TickCount);
        _musicGen.Mode = "menu";
        _musicGen.Pack = MusicPack;
        int rate = SampleRate;
        // A two-second streamed, looping clip; its buffer is filled on demand by OnMusicRead from
        // the audio thread.
        _musicClip = AudioClip.Create("BuddiesMusic", rate * 2, 2, rate, true, OnMusicRead, OnMusicSetPosition);
        _musicSource.clip = _musicClip;
        _musicSource.loop = true;
    }

    static void OnMusicRead(float[] data)
    {
        // Copied to a local so a reassignment mid-callback cannot change the generator between the
        // check and the fill.
        var gen = _musicGen;
        if (gen == null) { System.Array.Clear(data, 0, data.Length); return; }
        // The buffer is interleaved stereo, so frames are half the sample count.
        gen.Fill(data, data.Length / 2);
    }

    static void OnMusicSetPosition(int newPosition)
    {
    }

    static void EnsureRunner()
    {
        // The runner is the one guard: everything built below is created together exactly once and
        // survives scene loads.
        if (_runner != null) return;
        _root = new GameObject("sfx");
        Object.DontDestroyOnLoad(_root);
        _runner = _root.AddComponent<SfxRunner>();
        _musicSource = _root.AddComponent<AudioSource>();
        _musicSource.playOnAwake = false;
        _musicSource.loop = true;
        _musicSource.Stop();
        // Starts silent with fade state at 0 so the first Rise always fades in from nothing.
        _musicSource.volume = 0f;
        _volSet = 0f;
        _fadeMul = 0f;
        _fadeTo = 0f;
        SoundBank.Init(_root);
        MusicTracks.Init(_root);
    }

    static void LoadVolumeIfNeeded()
    {
        if (_volume >= 0f) return;
        _volume = Mathf.Clamp01(PlayerPrefs.GetFloat(VolumePrefKey, 1f));
    }

    static float _duckMul = 1f;
    static int _sceneHandle = int.MinValue;
    static float _fadeMul = 1f, _fadeTo = 1f;   // 0 = held silent; eased toward the target
    static float _dipMul = 1f;                  // the voice dip, eased
    static float _volSet = -1f;                 // the music volume actually applied
    static float _intSet = -1f;                 // the last intensity handed to the generator
    static int _levelVer = int.MinValue;        // the last SysSheet.Version whose level was read
    static int _levelStep = 4;

    private sealed class ClipSet
    {
        public bool RenderStarted;
        public int ReadyCount;
        public readonly AudioClip[] Clips = new AudioClip[VariantsPerName];
    }

    private sealed class PendingClip
    {
        public string Name;
        public int Variant;
        public float[] Pcm;
        public int Frames;
        public ClipSet Set;
    }

    private sealed class SfxRunner : MonoBehaviour
    {
        private void Update()
        {
            PumpMainThread();
            SoundBank.Tick(Time.unscaledDeltaTime);
            Direct();
        }
    }
}
}
