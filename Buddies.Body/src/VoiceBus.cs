using System;
using UnityEngine;
using Buddies.Body.Kit;

namespace Buddies.Body
{
    /// <summary>
    /// The voices' way out: one <see cref="VoiceRouter"/> every creature's <see cref="VoiceActor"/>
    /// speaks through, rendered into a streaming clip on one AudioSource that lives for the whole
    /// run. The voices sound with the baked "voice" preset; with none baked the game stays silent
    /// (the Lab hands in its own tune with <see cref="UseLab"/>).
    /// </summary>
    public static class VoiceBus
    {
        /// <summary>The rate the synths render at; the resampler takes it to the device's.</summary>
        public const int SynthRate = 48000;
        public const int Channels = 8;

        /// <summary>The shared router, or null while the bus is not running.</summary>
        public static VoiceRouter Router { get; private set; }
        /// <summary>The tune buddy voices are built from: the Lab's while it listens, else the
        /// baked one (null when none is).</summary>
        public static VoiceTune Tune { get { return _lab ?? _game; } }

        /// <summary>The voices' bus level in the game's mix (the sound tune's VOICES bus).</summary>
        public static float BusGain = 1f;
        /// <summary>How far the voices are ducked under other sound, 0..1.</summary>
        public static float Duck;
        /// <summary>The Lab's own listening level.</summary>
        public static float LabVolume = 1f;

        /// <summary>True while any voice is sounding.</summary>
        public static bool Speaking
        {
            get
            {
                var r = Router;
                if (r == null) return false;
                for (int i = 0; i < r.Channels.Length; i++) if (r.Channels[i].Busy) return true;
                return false;
            }
        }

        static VoiceTune _game, _lab;
        static bool _gameRead, _classic;
        static VoiceMaster _master;
        static VoiceResampler _rs;
        static GameObject _host;
        static readonly object _render = new object();

        /// <summary>Start the bus when it can sound: a tune to speak with and an AudioSource to
        /// speak through. False when there is no voice tune.</summary>
        public static bool Ensure()
        {
            if (Router != null) return true;
            if (!_gameRead)
            {
                _gameRead = true;
                string text = PresetStore.Text("voice", out string name);
                if (text != null)
                {
                    VoiceTune t = VoiceTune.FromJson(text, out string why);
                    if (why != null) PresetStore.Fail("voice", name, why);
                    else { t.Sanitize(); _game = t; }
                }
            }
            VoiceTune tune = Tune;
            if (tune == null) return false;
            lock (_render)
            {
                Router = new VoiceRouter(SynthRate, Channels, _classic ? VoiceTune.Defaults() : tune);
                _master = new VoiceMaster(SynthRate);
                _rs = new VoiceResampler(SynthRate, AudioSettings.outputSampleRate);
            }
            _host = new GameObject("voice-bus");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            var src = _host.AddComponent<AudioSource>();
            int outRate = AudioSettings.outputSampleRate;
            src.clip = AudioClip.Create("voices", outRate, 2, outRate, true, Read);
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            src.Play();
            return true;
        }

        /// <summary>A new voice on the bus, or null while the bus is not running.</summary>
        public static VoiceActor MakeActor(VoiceIdentity id)
        {
            return Router != null ? new VoiceActor(id, Router) : null;
        }

        /// <summary>The Lab's tune: the bus speaks with it from now on (and starts if it was
        /// not running).</summary>
        public static void UseLab(VoiceTune t)
        {
            _lab = t;
            if (Router != null) { if (!_classic) Router.SetTune(Tune); }
            else Ensure();
        }

        /// <summary>The sound tune says the voices bus plays its classic sound: the voices speak
        /// with the factory voice numbers instead of the baked preset.</summary>
        public static void UseClassic(bool on)
        {
            if (_classic == on) return;
            _classic = on;
            if (Router != null) Router.SetTune(on ? VoiceTune.Defaults() : Tune);
        }

        // The audio thread: every channel renders its block at the synth rate, the master shapes
        // the sum, and the resampler hands it to the device at its rate.
        static void Read(float[] data)
        {
            Array.Clear(data, 0, data.Length);
            lock (_render)
            {
                var r = Router;
                if (r == null || _rs == null) return;
                float level = BusGain * (1f - Mathf.Clamp01(Duck)) * (_lab != null ? LabVolume : 1f);
                _rs.Pull(data, data.Length / 2, 2, (buf, frames, ch) =>
                {
                    for (int i = 0; i < r.Channels.Length; i++) r.Channels[i].Render(buf, frames, ch);
                    _master.Process(buf, 0, frames, ch, r.Tune);
                });
                for (int i = 0; i < data.Length; i++) data[i] *= level;
            }
        }
    }
}
