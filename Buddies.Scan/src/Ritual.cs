//  NeuroScan.cs — the BLUEPRINT SCAN ritual: the phase sequence, the
//  fragment/CPU collectible minigame, the breach poke, the pristine salvage,
//  and the sense-death fallback.
//
//  The core layer (Senses, the stage renderer and its 3D cluster, Sfx,
//  Haptics) is consumed, never redefined here.
//  Determinism: the ritual keeps its own System.Random seeded by the caller.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Buddies.Data.Circuit;

namespace Buddies.Scan
{
    // ════════════════════════════════════════════════════════════════════
    // THE RITUAL — the whole scan as one object the wrapper panel hosts.
    // ════════════════════════════════════════════════════════════════════
    public sealed class Ritual : IScanContext
    {
        // ---------------------------------------------------------------
        // Consumed core instances
        // ---------------------------------------------------------------
        public readonly Senses Senses;
        /// <summary>
        /// Renderer the ritual writes into every frame: Draw paints its canvas and sets its cluster
        /// and feel fields (Flash, Shake, CA, Breach, Energy, glitch), and the phase lock and
        /// milestone juice pulse its cluster.
        /// </summary>
        public readonly StageRenderer Stage;
        /// <summary>
        /// When true, Update plays the phase with the ScanBot and feeds the bot's sense values in
        /// as an override. It also marks all three senses granted and alive, so SetPhase leaves the
        /// mic and camera off, the sense-death check is skipped and CamActive reads true.
        /// </summary>
        public bool Autopilot;

        /// <summary>
        /// Progress of the current phase, 0 to 1, reset by SetPhase. Family Px phases build it up
        /// inside the ritual (baseline drift, auto-win, assists, pickups, pokes); other phases have
        /// it copied from their own Prog each frame, so writes to it during those phases last one
        /// frame at most.
        /// </summary>
        public float Progress { get; set; }
        public readonly ScanBot Bot = new ScanBot();

        public readonly Blueprint Plan;
        /// <summary>
        /// Soul and Salt are the fixed inputs to SeedMint in Mint; only the sample text changes the
        /// minted seed.
        /// </summary>
        public readonly string Soul;
        public readonly string Salt;
        /// <summary>
        /// Every random draw in the ritual goes through Rnd and this generator. The same seed with
        /// the same sequence of frames and inputs therefore replays the same auto-wins, pokes,
        /// pickups and particles, as long as the draws happen in the same order.
        /// </summary>
        readonly System.Random _rng;

        // ---------------------------------------------------------------
        // Ritual state
        // ---------------------------------------------------------------
        public int Idx;                 // index of the phase being played
        /// <summary>
        /// One Phase per plan entry, in plan order. Swap and a breach escape replace entries in
        /// place, so Idx stays valid while the object at Seq[Idx] can change.
        /// </summary>
        public readonly List<Phase> Seq = new List<Phase>();
        /// <summary>
        /// Crack chips: one per part of every phase, tagged with that phase's index, plus a closing
        /// EXEC chip tagged with Seq.Count. SpendPart refuses the EXEC chip by label.
        /// </summary>
        public readonly List<Chip> Chips = new List<Chip>();
        /// <summary>
        /// Floating notices, capped at 12 by AddPop, which drops the oldest. Draw ages them and
        /// removes each one once T passes Life.
        /// </summary>
        public readonly List<Pop> Pops = new List<Pop>();
        public string Msg = "";
        /// <summary>
        /// Starts at -10 so the message test in Draw (_t - MsgT &lt; 1.6) is false until FlashMsg
        /// first runs.
        /// </summary>
        public float MsgT = -10;
        public float LastLockT = -10;
        float _phT;                     // seconds into the current phase
        float _t;                       // total elapsed seconds
        /// <summary>
        /// Counts Update frames. Every fourth frame a sense sample goes into SampleList.
        /// </summary>
        int _fc;                        // sample snapshot frame counter
        public bool Finished;
        public bool Aborted;
        /// <summary>
        /// In-scan bits earned from locks, pickups, pokes and the final salvage. Abort sets it back
        /// to zero.
        /// </summary>
        public int ScanBits;
        public int Frags;
        /// <summary>
        /// Boost queued by SpendPart during Px phases. Update adds it once and clears it, and Lock
        /// also clears it so a boost never carries into the next phase.
        /// </summary>
        float _assist;
        /// <summary>
        /// Rolled once per phase in SetPhase. While set, Progress rises at 1.15 per second, so the
        /// phase locks in under a second.
        /// </summary>
        bool _autoWin;
        /// <summary>
        /// Highest progress quarter already celebrated by JuiceMilestones. It goes back to 0 on
        /// each new phase and on a breach escape.
        /// </summary>
        int _mb;
        /// <summary>
        /// Sum of the Harm values of Pb-family "compile" phases, added when each locks.
        /// </summary>
        public int HarmTotal;
        /// <summary>
        /// Sense flags that FeltLine and SawSunbeam read. _sMic is also set every frame a mic phase
        /// runs, while _sCam and _sMot are set only when a phase that uses them locks.
        /// </summary>
        bool _sMic, _sCam, _sMot, _sawSun;
        public string FusionTitle;
        public int SalvagePay;
        public int PristineBonus;
        public bool Pristine;
        /// <summary>
        /// Number of chips spent through SpendPart. Lock uses it to work out the salvage pay and
        /// whether the blueprint is pristine.
        /// </summary>
        public int SpentCount;
        public Action<Phase> PhaseStarted;
        public Action<Phase> PhaseLocked;
        public Action Completed;
        /// <summary>
        /// Limits the sense-death warning to one per phase. Swap and Lock clear it so the next
        /// phase can warn again.
        /// </summary>
        bool _deathShown;

        // pointer + autopilot bot state
        Vector2 _down, _last;
        /// <summary>
        /// _down and _last hold the press and latest pointer positions, which the Up branch of
        /// Input uses to tell a swipe from a tap.
        /// </summary>
        bool _isDown;
        int _nTouch;
        /// <summary>
        /// Bot finger state from the previous frame. DriveBot compares against it to turn the bot's
        /// continuous state into Down, Drag and Up edges.
        /// </summary>
        bool _botDown;
        Vector2 _botLast;
        int _botExtra;
        float _botPressT;

        // particle kinds
        const int PDot = 0, PRing = 1, PStar = 2, PNum = 3, PMote = 4;

        // feel
        float _flash;
        /// <summary>
        /// _flash, _shakeT and _ca decay in UpdateFx at 1.3, 1 and 0.03 per second. Every kick uses
        /// Max, so a weaker kick never cuts short a stronger one already running.
        /// </summary>
        float _shakeT;
        float _glitchT;
        float _glitchSeed;
        float _ca;
        bool _clusterSet;
        /// <summary>
        /// _fxc is the last FxCount FxWatch reacted to. _pbMb is the progress quarter already
        /// ringed for non-Px phases.
        /// </summary>
        int _fxc;
        int _pbMb;

        /// <summary>Mints the client seed from the collected samples. With
        /// resonance on, up to two salted alternatives are tried so the
        /// minted biome lands on a seasonal match.</summary>
        public string Mint(Func<string, string> biomeOf, DateTime utcNow,
                           out bool seasonal, bool resonance = true)
        {
            // All collected samples joined with "|". When there are none, the text falls back to
            // "quiet|" plus the current ticks, so an empty scan mints a seed that depends on the
            // time of minting.
            string jlen = string.Join("|", SampleList.ToArray());
            if (jlen.Length == 0) jlen = "quiet|" + utcNow.Ticks;
            string cseed = SeedMint.Seed(Soul, Salt, jlen);
            if (!resonance)
            {
                seasonal = false;
                // Substring(0,12) throws if the minted seed is shorter than 12 characters.
                Debug.Log($"[SCAN] minted the client seed {cseed.Substring(0,12)} from {SampleList.Count} samples ({jlen.Length} chars) -- the Nexus witnesses it");
                return cseed;
            }
            // Seasonal resonance: the base seed is kept when its biome already matches the season.
            // Otherwise salts with "#SZN1" and then "#SZN2" appended are tried, and the first
            // match wins. If neither matches, the base seed comes back with seasonal false.
            seasonal = Seasons.Match(biomeOf(cseed), utcNow);
            if (!seasonal)
            {
                for (int a = 1; a <= 2; a++)
                {
                    string alt = SeedMint.Seed(Soul, Salt + "#SZN" + a, jlen);
                    if (Seasons.Match(biomeOf(alt), utcNow))
                    {
                        cseed = alt; seasonal = true; break;
                    }
                }
            }
            Debug.Log($"[SCAN] minted {cseed.Substring(0,12)} from {SampleList.Count} samples ({jlen.Length} chars){(seasonal ? " SEASONAL" : "")}");
            return cseed;
        }

        public PointerState Ptr { get; } = new PointerState();
        /// <summary>
        /// Raw sample text that Mint joins into the seed input. PushE trims it once it passes 60000
        /// entries.
        /// </summary>
        public readonly List<string> SampleList = new List<string>(4096);
        /// <summary>
        /// Last times Flash and the flicker response ran, used to throttle them to one every 0.07 s
        /// and 0.24 s.
        /// </summary>
        float _lastFlash = -1, _lastFlick = -1;
        readonly List<Vector2> _pts = new List<Vector2>(10);
        readonly List<Particle> _parts = new List<Particle>(512);
        Color _flashCol = Color.white;
        /// <summary>
        /// Countdown seconds to the next fragment and CPU spawn attempts. ResetPickups re-rolls
        /// them at each phase start.
        /// </summary>
        float _fragT = 6, _cpuT = 12;
        readonly List<Frag> _frags = new List<Frag>();
        readonly List<Flyer> _flyers = new List<Flyer>();
        /// <summary>
        /// ChipPop holds a bounce amount per chip index, set to 1 when a flyer lands and decayed at
        /// 1.8 per second, so a bounce lasts about 0.56 s. ChipAt holds chip screen positions and
        /// is only read here; a chip with no entry gets no flyer.
        /// </summary>
        public readonly Dictionary<int, float> ChipPop = new Dictionary<int, float>();
        public readonly Dictionary<int, Vector2> ChipAt = new Dictionary<int, Vector2>();
        /// <summary>
        /// Secondary jackpot waves waiting for their ritual-clock time. UpdateFx fires and removes
        /// them.
        /// </summary>
        readonly List<Delayed> _delayed = new List<Delayed>();
        float _glSnd = -10;
        /// <summary>
        /// Phase time in seconds at which the next breach poke appears. Any value of zero or below
        /// means no poke is scheduled.
        /// </summary>
        float _pokeAt = -1;
        float _pkSnd = -10;

        public SenseValues V => Senses.V;
        public SenseStatus Mic => Senses.Mic;
        public SenseStatus Cam => Senses.Cam;
        public SenseStatus Mot => Senses.Mot;
        public bool CamActive => Autopilot || Senses.CamActive;
        /// <summary>
        /// Uniform float in [0,1) from the seeded generator.
        /// </summary>
        public float Rnd() { return (float)_rng.NextDouble(); }
        public IList<string> Samples => SampleList;
        public int Flicker { get; set; }
        /// <summary>
        /// Null once the final lock has pushed Idx to Seq.Count, which is why Pal and Accent fall
        /// back to fixed values.
        /// </summary>
        public Phase Cur => Idx < Seq.Count ? Seq[Idx] : null;
        public ScenePal Pal => Cur != null ? Cur.Info.Pal : PhaseCatalog.All["compile"].Pal;
        public string Accent => Cur != null ? Cur.Accent : "#7cf0b0";
        public float PhaseTime => _phT;
        public float Time => _t;
        public int PhaseIndex => Idx;
        public int PhaseCount => Seq.Count;

        /// <summary>
        /// Builds one phase per plan entry and links each back to this ritual. An entry whose key
        /// PhaseCatalog cannot make throws, so no ritual exists with a gap in its sequence.
        /// </summary>
        public Ritual(Senses senses, StageRenderer stage, Blueprint plan,
                      string soul, string salt, int rngSeed)
        {
            Senses = senses; Stage = stage; Plan = plan; Soul = soul; Salt = salt;
            _rng = new System.Random(rngSeed);
            foreach (SeqEntry e in plan.Phases)
            {
                Phase p = PhaseCatalog.Make(e.Key, e.Parts);
                if (p == null) throw new InvalidOperationException("no ported phase for '" + e.Key + "'");
                p.Resist = e.Resist;
                p.R = this;
                Seq.Add(p);
            }
            // crack chips: one per part of every phase, plus the EXEC chip
            for (int i = 0; i < Seq.Count; i++)
                foreach (string part in Seq[i].Parts)
                    Chips.Add(new Chip { Label = part, Accent = Seq[i].Accent, Phase = i });
            Chips.Add(new Chip { Label = "EXEC", Accent = "#ffd23f", Phase = Seq.Count });
        }

        // ----- samples, sound, toasts ------------------------------------
        public void PushE(params object[] vals)
        {
            // Each value is cut to 8 characters, then a millisecond timestamp from the real-time
            // clock is added. Because of the timestamp, the samples and the minted seed also
            // depend on when the inputs happened, not only on the seeded generator.
            foreach (object v in vals) SampleList.Add(Cut(v));
            SampleList.Add((UnityEngine.Time.realtimeSinceStartupAsDouble * 1000d).ToString("0.0", CultureInfo.InvariantCulture));
            // Past 60000 entries the oldest 10000 are dropped, which bounds memory and the size of
            // the Mint input.
            if (SampleList.Count > 60000) SampleList.RemoveRange(0, 10000);
        }

        /// <summary>
        /// Same cutting as PushE, but with no timestamp and no trimming.
        /// </summary>
        public void PushRaw(params object[] vals)
        {
            foreach (object v in vals) SampleList.Add(Cut(v));
        }

        /// <summary>
        /// Invariant-culture text, at most 8 characters: 123456789 becomes "12345678", and a null
        /// value becomes "".
        /// </summary>
        static string Cut(object v)
        {
            string s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            return s.Length <= 8 ? s : s.Substring(0, 8);
        }

        public int Credit(int amt)
        {
            // Half the amount, rounded away from zero, with a floor of 1. So 5 gives 3, 4 gives 2,
            // 1 gives 1, and 0 or a negative amount still gives 1.
            int got = Math.Max(1, (int)Math.Round(amt / 2.0, MidpointRounding.AwayFromZero));
            ScanBits += got;
            return got;
        }

        public int Num(float x, float y, int bits = 0)
        {
            // bits of 0 means a random amount of 3 to 6. The return value is the amount before
            // halving, while the rising number shows what was credited: Num(x, y, 4) credits 2,
            // shows "+2" and returns 4.
            int amt = bits != 0 ? bits : 3 + (int)(Rnd() * 4);
            int got = Credit(amt);
            _parts.Add(new Particle { Kind = 3, X = x, Y = y, Vy = -1.25f, Life = 1, Dec = 0.7f, Col = Hex.C("#ffce4a"), Txt = "+" + got });
            return amt;
        }

        public void Flash()
        {
            // Throttle: calls less than 0.07 s apart do nothing, so rapid taps don't stack sounds
            // and flashes.
            if (_t - _lastFlash < 0.07f) return;
            _lastFlash = _t;
            Snd("target");
            _flash = Mathf.Max(_flash, 0.06f);
            _flashCol = Hex.C(Accent);
        }

        public void Snd(string name)
        {
            // The play count goes up before playing, so SoundCount also counts plays the Sfx call
            // threw on. Those exceptions are swallowed so a sound failure never stops the ritual.
            int n;
            _sndCount.TryGetValue(name, out n);
            _sndCount[name] = n + 1;
            try { Sfx.Play(name, 1f); } catch (Exception) { }
        }

        public void Buzz(params int[] ms)
        {
            Haptics.Buzz(ms);
        }

        public void Toast(string msg)
        {
            AddPop(msg, Hex.C("#cfe6ff"), 0, 2.4f);
        }

        public void FlashMsg(string msg)
        {
            // Draw shows this message for 1.6 s, fading it linearly from the time stored in MsgT.
            Msg = msg;
            MsgT = _t;
            Haptics.Buzz(new[] { 14, 40, 10 });
            try { Sfx.Play("status", 1f); } catch (Exception) { }
        }

        public void SoftWarn(string msg)
        {
            FlashMsg(msg);
            Snd("settle");
        }

        /// <summary>
        /// Called by a phase while it draws to place the 3D cluster itself. Setting _clusterSet
        /// stops Draw from then overwriting the cluster with the phase's ClusterHint, and Dim is
        /// forced to 1. The t argument is not used.
        /// </summary>
        public void Cluster(float cx, float cy, float s, float glow, float coh, float t)
        {
            _clusterSet = true;
            Cluster3D cl = Stage.Cluster;
            cl.Cx = cx;
            cl.Cy = cy;
            cl.S = s;
            cl.Glow = glow;
            cl.Coh = coh;
            cl.Dim = 1f;
            cl.Visible = true;
        }

        public void AddPop(string text, Color col, int kind, float life)
        {
            Pops.Add(new Pop { Text = text, Col = col, T = 0, Life = life, Kind = kind });
            // The 13th notice pushes out the oldest.
            if (Pops.Count > 12) Pops.RemoveAt(0);
        }

        /// <summary>
        /// Must be called once before the first Update, which assumes Cur is non-null and already
        /// entered.
        /// </summary>
        public void Begin()
        {
            SetPhase();
        }

        // ----- phase switch ---------------------------------------------
        void SetPhase()
        {
            // Per-phase reset: progress, milestone trackers, assist, the poke and its count, FX
            // counter, cluster flag, pickups and harm mark. It then starts or stops the sensors,
            // enters the phase and rolls its random twists.
            Phase ph = Cur;
            Progress = 0; _phT = 0; _mb = 0; _assist = 0;
            _poke = null; _pokeN = 0; _fxc = 0; _pbMb = 0;
            _clusterSet = false;
            ResetPickups();
            Ptr.harmed = false;

            // sensors
            if (ph.Info.UsesMic && !Autopilot) Senses.StartMic(); else Senses.StopMic();
            // Each sensor runs only while the phase needs it and a person is playing; otherwise it
            // is stopped.
            if (ph.Info.UsesCam && !Autopilot) Senses.StartCam(); else Senses.StopCam();

            // Enter runs before the resist scaling, so whatever Need Enter leaves is the base that
            // gets scaled.
            ph.Enter();
            // entity resists: the need grows
            if (ph.Resist)
            {
                // Resisting phases need 1.6 times as much, rounded: Need 10 becomes 16, and 7
                // becomes 11.2, which rounds to 11.
                ph.Need = Mathf.Round(ph.Need * 1.6f);
                Toast("! entity resists -- " + ph.Parts[0] + " hardened");
            }
            Stage.SetPalette(ph.Info.Pal, false);

            // the entity capitulates on its own — reading comes easy
            bool isPx = ph.Info.Fam == Family.Px;
            // Auto-win has an 8% chance, only for Px phases other than cryst, idle and breach. The
            // && short-circuit means Rnd is drawn only for those phases, which keeps the draw
            // order tied to the phase sequence.
            _autoWin = isPx && ph.Key != "cryst" && ph.Key != "idle" && ph.Key != "breach" && Rnd() < 0.08f;
            if (_autoWin) AddPop("* " + ph.Parts[0] + " compiles willingly", Hex.C("#9fe8c0"), 0, 2.2f);
            // Breach phases get a poke half the time, between 1.5 and 4.5 s in. Other eligible Px
            // phases that did not auto-win get one 22% of the time, between 2.5 and 6.5 s in.
            // Everything else gets -1, meaning no poke.
            _pokeAt = (isPx && ph.Key == "breach") ? (Rnd() < 0.5f ? 1.5f + Rnd() * 3f : -1f)
                    : (isPx && ph.Key != "cryst" && ph.Key != "idle" && !_autoWin && Rnd() < 0.22f) ? 2.5f + Rnd() * 4f : -1f;

            // arrival juice
            float cx = 150, cy = 130.2f;
            if (ph.Info.Pool == "fus") { Snd("catalyst"); Buzz(8, 20, 8, 20, 16); }
            else Snd("phasestart");
            VRing(cx, cy, ph.Accent, 150); VRing(cx, cy, "#ffffff", 95);
            VBurst(cx, cy, new[] { ph.Accent, "#ffffff" }, 16, 2.6f);
            if (ph.Info.Pool == "fus")
            {
                VBurst(cx, cy, new[] { ph.Info.Pal.a1, ph.Info.Pal.a2 }, 14, 2.2f);
                VRing(cx, cy, ph.Info.Pal.a2, 120);
            }
            Stage.Cluster.Pulse = 1f;

            // Clears the bot and the edge tracking so the new phase starts with no finger held.
            Bot.Reset(); _botDown = false; _botExtra = 0;

            PhaseStarted?.Invoke(ph);
            Debug.Log($"[SCAN] phase {Idx + 1}/{Seq.Count} {ph.Key}{(ph.Resist ? " (resist)" : "")}{(_autoWin ? " (auto-win)" : "")} need {ph.Need.ToString("0.##", CultureInfo.InvariantCulture)}");
        }

        // ----- per-frame orchestration ----------------------------------
        public void Update(float dt)
        {
            // After finish or abort the ritual ignores updates. TickAfterFinish keeps effects
            // moving instead.
            if (Finished || Aborted) return;
            Phase ph = Cur;
            _t += dt;

            // The bot plays first and its presses go through Input before Senses.Update, so the
            // phase sees bot touches and bot sense values in the same frame.
            if (Autopilot)
            {
                ph.AutoPlay(Bot, _t, dt);
                DriveBot(ph);
                Senses.Override = Bot.V;
                foreach (SenseStatus s in new[] { Senses.Mic, Senses.Cam, Senses.Mot })
                { s.Granted = s.Ok = s.Seen = true; s.Dead = false; }
            }
            else Senses.Override = null;

            Senses.Update(dt);
            _clusterSet = false;
            ph.Tick(dt);

            bool isPx = ph.Info.Fam == Family.Px;
            if (!isPx)
            {
                // A pending swap replaces the phase and returns at once. The rest of this frame
                // (phase time, samples, FX decay) is skipped, and SetPhase has already reset the
                // new phase.
                if (ph.SwapTo != null) { Swap(ph); return; }
                Progress = Mathf.Clamp01(ph.Prog);
                FxWatch(ph);
                // Non-Px phases lock when they report Done; Progress itself plays no part in that.
                if (ph.Done) { Lock(); return; }
            }
            else
            {
                if (_autoWin) Progress = Mathf.Min(1f, Progress + 1.15f * dt);
                else Progress = Mathf.Min(1f, Progress + (ph.Key == "cryst" ? 0f : 0.012f) * dt);
                JuiceMilestones(ph);
                UpdatePoke(dt, ph);
                TickGlitch(dt, ph);
                // The assist is added once, on the next frame, and then cleared.
                if (_assist > 0f && ph.Key != "cryst" && Progress < 1f)
                {
                    Progress = Mathf.Min(1f, Progress + _assist);
                    _assist = 0f;
                }
                if (ph.Key != "cryst" && ph.Key != "idle")
                {
                    // The fragment timer re-rolls to 9 to 16 s and the CPU timer to 20 to 32 s
                    // after each attempt. A refused spawn (pickup already on screen or quota used)
                    // still uses up the timer.
                    _fragT -= dt;
                    if (_fragT <= 0f) { SpawnFragment(); _fragT = 9f + Rnd() * 7f; }
                    if (ph.Info.Fam == Family.Px)
                    {
                        _cpuT -= dt;
                        if (_cpuT <= 0f) { SpawnCpu(); _cpuT = 20f + Rnd() * 12f; }
                    }
                }
            }

            _phT += dt;
            // Phases raise Flicker to ask for a breach jolt. The request is always cleared, but
            // the jolt plays at most once every 0.24 s.
            if (Flicker > 0)
            {
                if (_t - _lastFlick > 0.24f)
                {
                    _lastFlick = _t;
                    Snd("breach"); Buzz(8, 14, 6);
                    _shakeT = Mathf.Max(_shakeT, 0.22f);
                }
                Flicker = 0;
            }

            _fc++;
            if (_fc % 4 == 0)
                PushE((int)(V.mic * 99), (int)(V.shake * 99), (int)(V.tiltX * 50), (int)(V.bright * 99), (int)V.hue);
            if (ph.Info.UsesMic) _sMic = true;

            UpdateFx(dt);
            // Sense death is only checked for a person; the autopilot marks every sense alive.
            if (!Autopilot) SenseDeathCheck(ph);
            // Px phases lock here at full progress, after the frame's FX have updated.
            if (isPx && Progress >= 1f) Lock();
        }

        // SENSE DEATH: a sense the phase needs went dead — warn once.
        void SenseDeathCheck(Phase ph)
        {
            // The senses are checked in order mic, camera, motion, and only the first dead one the
            // phase uses is reported.
            if (_deathShown) return;
            string why = null;
            if (ph.Info.UsesMic && Mic.Dead) why = "MIC " + Mic.Why.ToUpperInvariant();
            else if (ph.Info.UsesCam && Cam.Dead) why = "CAMERA " + Cam.Why.ToUpperInvariant();
            else if (ph.Info.UsesMot && Mot.Dead) why = "MOTION " + Mot.Why.ToUpperInvariant();
            if (why == null) return;

            _deathShown = true;
            AddPop(why + " -- touch carries this phase", Hex.C("#ffc23f"), 3, 4f);
            Debug.Log("[SCAN] sense down: " + why);
            // immune phases get swapped for one the hand can carry
            if (ph.Info.Fam == Family.Pb && ph.SwapTo == null) ph.SwapTo = "";
        }

        void Swap(Phase ph)
        {
            // Keys of every other phase, so that SwapTarget can avoid a phase already in the
            // sequence.
            var have = new HashSet<string>();
            for (int i = 0; i < Seq.Count; i++) if (i != Idx) have.Add(Seq[i].Key);
            string next = SequenceBuilder.SwapTarget(ph.SwapTo, ph.Info.Pool, have);
            string said = ph.Info.Pool == "fus" ? "the braid loosens -- one thread carries on"
                        : ph.Info.Pool == "cam" ? "the sensor stays dark -- your steady hand carries it"
                        : ph.Info.Pool == "mot" ? "the cradle never stirred -- your hand rocks it instead"
                        : "the chamber stays quiet -- your steady hand carries it";
            FlashMsg(said);
            Snd("settle");
            Phase np = PhaseCatalog.Make(next, ph.Parts);
            // If the target cannot be made, SwapTo is cleared so Update does not retry every
            // frame, and the current phase keeps playing.
            if (np == null) { Debug.LogError("[SCAN] swap target missing: " + next); ph.SwapTo = null; return; }
            np.R = this;
            Seq[Idx] = np;
            // Chips of this phase take the replacement's accent so the crack bar matches the new
            // phase.
            foreach (Chip c in Chips) if (c.Phase == Idx) c.Accent = np.Accent;
            Debug.Log("[SCAN] swap " + ph.Key + " -> " + next);
            _deathShown = false;
            SetPhase();
        }

        // PHASE LOCK
        void Lock()
        {
            Phase done = Cur;
            // Only a Pb-family phase keyed "compile" adds its Harm to the total.
            if (done.Info.Fam == Family.Pb && done.Key == "compile") HarmTotal += done.Harm;
            if (done.Info.UsesCam) _sawSun = true;
            if (done.Info.UsesMic) _sMic = true;
            if (done.Info.UsesCam) _sCam = true;
            if (done.Info.UsesMot) _sMot = true;
            if (done.Info.Pool == "fus") FusionTitle = done.Info.Title;

            // fly this phase's crack chips home
            for (int i = 0; i < Chips.Count; i++)
                if (Chips[i].Phase == Idx)
                    FlyToChip(i, new Vector2(Stage.Cluster.Cx, Stage.Cluster.Cy), Hex.C(Chips[i].Accent));

            Idx++;
            _assist = 0f;
            LastLockT = _t;
            Stage.Cluster.Pulse = 1f;
            float cx = 150, cy = 139.5f;

            // Final lock: salvage pays 2 bits per phase whose chip count was not matched by
            // spends, plus 15 when nothing was spent. Example: 6 phases and 0 spent gives 12 + 15
            // = 27 and a pristine blueprint; 2 spent gives 8. The Max keeps the pay at zero when
            // more chips were spent than there are phases.
            if (Idx >= Seq.Count)
            {
                Snd("reveal");
                int spent = SpentCount, kept = Mathf.Max(0, Seq.Count - spent);
                SalvagePay = kept * 2 + (spent == 0 ? 15 : 0);
                Pristine = (spent == 0);
                ScanBits += SalvagePay;
                AddPop("BLUEPRINT COMPLETE", Hex.C("#ffce4a"), 2, 2.2f);
                if (SalvagePay > 0)
                    AddPop((Pristine ? "* PRISTINE BLUEPRINT " : "") + "+" + SalvagePay + " BITS PART SALVAGE",
                        Pristine ? Hex.C("#ffd23f") : Hex.C("#7cf0c0"), 1, 2.6f);
                // Finish stops the live sensors before Completed runs, and Finished makes Update
                // and Input no-ops from here on.
                Senses.StopMic(); Senses.StopCam();
                Finished = true;
                Debug.Log($"[SCAN] complete: bits {ScanBits} frags {Frags} salvage {SalvagePay}{(Pristine ? " PRISTINE" : "")} harm {HarmTotal} samples {SampleList.Count}");
                Completed?.Invoke();
                return;
            }

            // Idx has already moved forward, so the first lock uses Idx 1: (4+1)/2 = 2.5 rounds to
            // 3 bits. Each later lock pays about half a bit more.
            int bits = Mathf.Max(1, (int)Math.Round((4 + Idx) / 2.0, MidpointRounding.AwayFromZero));
            int fr = 2 + (int)(Rnd() * 3);
            // Two to four fragments, plus half as many bits again, rounded away from zero: 3
            // fragments add 2 bits. The notice shows only the lock bits and the fragment count.
            ScanBits += bits + (int)Math.Round(fr / 2.0, MidpointRounding.AwayFromZero);
            Frags += fr;
            Snd("partlock");
            Buzz(12, 26, 12);
            _flash = Mathf.Max(_flash, 0.55f); _flashCol = Hex.C("#dffff7");
            _shakeT = Mathf.Max(_shakeT, 0.42f);
            Jackpot(cx, cy, new[] { "#ffd23f", "#ffce4a", "#46e08a", "#ffffff", "#7fd0ff" });
            VRing(cx, cy, done.Accent, 110);
            VBurst(cx, cy, new[] { done.Accent, "#ffffff" }, 10, 2f);
            AddPop("+" + bits + " BITS  -  " + done.Parts[0] + " LOCKED  -  +" + fr + " FRAG", Hex.C("#ffce4a"), 1, 1.8f);

            PhaseLocked?.Invoke(done);
            _deathShown = false;
            SetPhase();
        }

        // DEV: skip the current phase.
        public void DevSkip()
        {
            if (Finished) return;
            PushE("SKIP", Idx);
            Phase ph = Cur;
            // Pb phases are marked complete so their own state agrees; Lock then moves on
            // regardless of the phase's state.
            if (ph.Info.Fam == Family.Pb) { ph.Prog = 1f; ph.Done = true; }
            Progress = 1f;
            Lock();
        }

        // LEAVE QUIETLY: stop the senses and drop the in-scan bits.
        public void Abort()
        {
            // Makes Update and Input no-ops and drops the in-scan bits. Sensors started for the
            // phase are stopped.
            Aborted = true;
            Senses.StopMic(); Senses.StopCam();
            Debug.Log($"[SCAN] left quietly at phase {Idx + 1} (in-scan bits {ScanBits} dropped)");
            ScanBits = 0;
        }

        // Spend a locked part from a past phase to boost the current phase.
        // Returns the Label of the spent part, or null when it can't be spent.
        public string SpendPart(int chipIndex, Action<string> onStim)
        {
            // A chip can be spent only if its phase has already locked (Phase below Idx), it is
            // unspent, and it is not EXEC.
            if (Finished || chipIndex < 0 || chipIndex >= Chips.Count) return null;
            Chip c = Chips[chipIndex];
            if (c.Phase >= Idx || c.Spent || c.Label == "EXEC") return null;
            Phase ph = Cur;
            // Checked before the family test, so cryst refuses boosts whichever family it is in.
            if (ph.Key == "cryst") { Toast("nothing to boost right now"); return null; }
            if (ph.Info.Fam == Family.Pb)
            {
                // Pb phases take the boost directly and may refuse it, in which case the chip
                // stays unspent. Px phases queue 15% that Update adds on the next frame.
                if (!ph.Boost(0.15f)) { Toast("the gentle phase needs your hands"); return null; }
            }
            else _assist += 0.15f;
            c.Spent = true; SpentCount++;
            // On a 6% roll one of three stim kinds is passed to the caller's callback.
            if (Rnd() < 0.06f)
            {
                string[] kinds = { "overclock", "plating", "focus" };
                string kind = kinds[(int)(Rnd() * 3) % 3];
                onStim?.Invoke(kind);
            }
            Snd("partlock"); Snd("coin"); Buzz(10, 22, 10);
            AddPop(c.Label + " DEPLOYED  -  +15% PHASE SURGE", Hex.C("#7cf0c0"), 1, 1.6f);
            Stage.Cluster.Pulse = 1f;
            return c.Label;
        }

        public string FeltLine()
        {
            // "held" always comes last, so with no sense flags the result is just "held". With mic
            // and motion it is "sung to, rocked and held".
            var parts = new List<string>();
            if (_sMic) parts.Add("sung to");
            if (_sCam) parts.Add("bathed in light");
            if (_sMot) parts.Add("rocked");
            parts.Add("held");
            if (parts.Count <= 1) return parts[0];
            return string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1];
        }

        public bool SawSunbeam => _sawSun;

        // ---------- pointer input: fragments and pokes take taps first ----------
        public void Input(PtrKind kind, Vector2 primary, IList<Vector2> all)
        {
            if (Finished || Aborted) return;
            Phase ph = Cur;
            _pts.Clear();
            if (all != null) _pts.AddRange(all);
            if (kind == PtrKind.Down)
            {
                if (HitFragments(primary)) return;
                if (PokeTap(primary.x, primary.y)) return;
                _isDown = true;
                _down = _last = primary;
                Ptr.down = true;
                Ptr.x = primary.x;
                Ptr.y = primary.y;
                Ptr.dx = 0;
                Ptr.dy = 0;
                // A press always counts at least one touch, even if the caller passed no point
                // list.
                V.touchN = Math.Max(1, _pts.Count);
                ph.Points(_pts, PtrKind.Down);
                ph.Pointer(primary.x, primary.y, PtrKind.Down);
                PushE("TCH", (int)primary.x, (int)primary.y);
                return;
            }
            if (kind == PtrKind.Drag)
            {
                Ptr.dx = primary.x - Ptr.x;
                Ptr.dy = primary.y - Ptr.y;
                Ptr.x = primary.x;
                Ptr.y = primary.y;
                _last = primary;
                ph.Points(_pts, PtrKind.Drag);
                // A drag with no matching press is passed to the phase as Up.
                ph.Pointer(primary.x, primary.y, _isDown ? PtrKind.Drag : PtrKind.Up);
                return;
            }
            if (kind == PtrKind.Up)
            {
                Vector2 d = _last - _down;
                // A release more than 40 units from the press counts as a swipe in the direction
                // of the larger axis. Screen y grows downward, so a delta of (-60, 20) is 'L' and
                // (10, 55) is 'D'.
                if (_isDown && d.magnitude > 40f)
                {
                    char dir = Mathf.Abs(d.x) > Mathf.Abs(d.y) ? (d.x > 0 ? 'R' : 'L') : (d.y > 0 ? 'D' : 'U');
                    ph.Gesture(dir);
                    PushE("SW" + dir);
                }
                // With fingers still on the glass (multi-touch) the pointer stays down. Only the
                // last lift clears it.
                if (_pts.Count == 0)
                {
                    _isDown = false;
                    Ptr.down = false;
                    Ptr.harmed = false;
                }
                V.touchN = _pts.Count;
                ph.Points(_pts, PtrKind.Up);
                ph.Pointer(_last.x, _last.y, PtrKind.Up);
            }
        }

        // autopilot: turn the bot's fingers into pointer events
        void DriveBot(Phase ph)
        {
            var pts = new List<Vector2>();
            if (Bot.Down) pts.Add(new Vector2(Bot.X, Bot.Y));
            pts.AddRange(Bot.Extra);
            Vector2 at = new Vector2(Bot.X, Bot.Y);
            // A new press is sent when the bot's finger goes down, or when it is still down but
            // the pointer has been released (for example a tap taken by a fragment) and 0.15 s
            // have passed since the last press.
            if (Bot.Down && (!_botDown || (!Ptr.down && _t - _botPressT > 0.15f)))
            {
                _botPressT = _t;
                Input(PtrKind.Down, at, pts);
            }
            else if (Bot.Down && (at != _botLast || Bot.Extra.Count != _botExtra))
                Input(Bot.Extra.Count > _botExtra ? PtrKind.Down : PtrKind.Drag, at, pts);
            else if (!Bot.Down && _botDown)
                Input(PtrKind.Up, _botLast, pts);
            _botDown = Bot.Down;
            _botLast = at;
            _botExtra = Bot.Extra.Count;
        }

        // sound play counts
        readonly Dictionary<string, int> _sndCount = new Dictionary<string, int>();
        /// <summary>
        /// Times Snd was asked to play this name; 0 if never.
        /// </summary>
        public int SoundCount(string name) { int n; return _sndCount.TryGetValue(name, out n) ? n : 0; }

        // ════════════════════════════════════════════════════════════════
        // JUICE
        // ════════════════════════════════════════════════════════════════
        int Cap { get { return Stage.Tier < 2 ? (Stage.Tier == 1 ? 150 : 60) : 260; } }

        // ---------- flyers: locked part arcs into its crack chip ----------
        public void FlyToChip(int chip, Vector2 from, Color col)
        {
            Vector2 to;
            if (!ChipAt.TryGetValue(chip, out to)) return; // chip not laid out
            // Each flyer already in flight adds 0.06 s, so chips locked together land one after
            // another instead of all at once.
            _flyers.Add(new Flyer { A = from, B = to, T = 0, Dur = 0.55f + _flyers.Count * 0.06f, Col = col, Chip = chip });
        }

        // ---------- particle emitters ----------
        public void Shockwave(float x, float y, string col, float speed)
        {
            // Sz of -1 tells DrawParticles to draw the ring unclipped and thicker, from 4 to 10 px
            // as it fades.
            _parts.Add(new Particle { Kind = 1, X = x, Y = y, R = 6, Vr = speed, Life = 1, Dec = 0.8f, Col = Hex.C(col), Glow = true, Sz = -1 });
            _parts.Add(new Particle { Kind = 1, X = x, Y = y, R = 3, Vr = speed * 0.6f, Life = 1, Dec = 1.1f, Col = Color.white, Glow = true, Sz = -1 });
        }
        public void Burst(float x, float y, string[] colors, float n = 12, float sp = 2.6f)
        {
            // n = 12 gives round(28.8) + 8 = 37 bits. Above the tier cap a burst is cut to 6 so
            // effects still show without growing the pool. A zero or negative n or sp falls back
            // to the defaults.
            int want = Mathf.RoundToInt((n <= 0 ? 12f : n) * 2.4f) + 8;
            float boost = (sp <= 0 ? 2.6f : sp) * 1.5f;
            if (_parts.Count > Cap) want = Mathf.Min(want, 6);
            for (int i = 0; i < want; i++)
            {
                float a = Rnd() * 6.2832f, v = boost * (0.4f + Rnd() * 1.3f);
                _parts.Add(new Particle
                {
                    Kind = 0, X = x, Y = y, Vx = Mathf.Cos(a) * v, Vy = Mathf.Sin(a) * v - 0.6f,
                    Life = 1, Dec = 1.05f + Rnd() * 0.8f, Col = Hex.C(colors[(int)(Rnd() * colors.Length) % colors.Length]),
                    Sz = 2 + Rnd() * 4.2f, Glow = true,
                });
            }
        }
        public void Ring(float x, float y, string color, float sp = 140)
        {
            _parts.Add(new Particle { Kind = 1, X = x, Y = y, R = 5, Vr = sp <= 0 ? 140f : sp, Life = 1, Dec = 1.9f, Col = Hex.C(color), Glow = true });
            _parts.Add(new Particle { Kind = 1, X = x, Y = y, R = 2, Vr = (sp <= 0 ? 140f : sp) * 0.55f, Life = 1, Dec = 2.4f, Col = Color.white });
        }
        public void Spark(float x, float y, string color)
        {
            _parts.Add(new Particle { Kind = 2, X = x, Y = y, Life = 1, Dec = 2.3f, Col = Hex.C(color), Rot = Rnd() * 6.28f, Sz = 9 + Rnd() * 5 });
            _parts.Add(new Particle { Kind = 2, X = x, Y = y, Life = 1, Dec = 3.0f, Col = Color.white, Rot = Rnd() * 6.28f, Sz = 5 + Rnd() * 3 });
        }
        public void Jackpot(float x, float y, string[] cols)
        {
            // Above 230 particles a jackpot shrinks to one small burst. Otherwise extra waves are
            // added by tier: none on tier 0, one on tier 1, two on tier 2 and up.
            if (_parts.Count > 230) { Burst(x, y, cols, 10, 3); Snd("lock"); return; }
            int waves = Stage.Tier <= 0 ? 1 : Stage.Tier == 1 ? 2 : 3;
            Burst(x, y, cols, 26, 4.2f);
            Ring(x, y, cols[0], 195);
            Spark(x, y, "#ffffff");
            Snd("lock");
            // secondary waves 110ms apart (mid/high), stamped with the ritual clock
            for (int w = 1; w < waves; w++)
                _delayed.Add(new Delayed { At = _t + w * 0.11f, X = x, Y = y, Cols = cols, W = w });
        }
        // phase-specific juice: vapor bursts, glints, soft rings
        public void VBurst(float x, float y, string[] cols, float n = 8, float sp = 1.6f)
        {
            // Decorative effects are dropped entirely over the cap, unlike Burst, which shrinks.
            if (_parts.Count > Cap) return;
            int want = Mathf.Max(2, Mathf.RoundToInt(n <= 0 ? 8f : n));
            if (sp <= 0) sp = 1.6f;
            for (int i = 0; i < want; i++)
            {
                float a = Rnd() * 6.2832f, v = sp * (0.3f + Rnd() * 1.1f);
                _parts.Add(new Particle
                {
                    Kind = 4, X = x, Y = y, Vx = Mathf.Cos(a) * v, Vy = Mathf.Sin(a) * v - 0.5f,
                    Life = 1, Dec = 1.1f + Rnd() * 0.9f,
                    Col = Hex.C(cols[(int)(Rnd() * cols.Length) % cols.Length]), Sz = 1.4f + Rnd() * 2.6f,
                });
            }
        }
        public void VRing(float x, float y, string col, float sp = 90)
        {
            if (_parts.Count > Cap + 6) return;
            _parts.Add(new Particle { Kind = 1, X = x, Y = y, R = 4, Vr = sp <= 0 ? 90f : sp, Life = 1, Dec = 1.7f, Col = Hex.C(col), Glow = true });
        }
        public void VGlint(float x, float y, string col)
        {
            if (_parts.Count > Cap + 6) return;
            _parts.Add(new Particle { Kind = 2, X = x, Y = y, Life = 1, Dec = 2.2f, Col = Hex.C(col), Rot = Rnd() * 6.28f, Sz = 6 + Rnd() * 4 });
        }

        // ---------- per-frame: delayed waves, flyers, corner ambient, decay ----------
        void UpdateFx(float dt)
        {
            // Motion values are in units per frame at 60 fps. f scales them so speed holds at any
            // frame rate, while life and ring radius use seconds.
            float f = dt * 60f; // frame scale (60fps reference)
            for (int i = _delayed.Count - 1; i >= 0; i--)
            {
                Delayed d = _delayed[i];
                // Waves are always removed once due, but above 260 particles the wave is skipped
                // rather than delayed.
                if (_t < d.At) continue;
                _delayed.RemoveAt(i);
                if (_parts.Count <= 260)
                {
                    Burst(d.X + Rnd() * 44 - 22, d.Y + Rnd() * 32 - 16, d.Cols, 18, 3.4f);
                    Ring(d.X, d.Y, d.Cols[d.W % d.Cols.Length], 150 + d.W * 45);
                    Spark(d.X + Rnd() * 34 - 17, d.Y + Rnd() * 26 - 13, d.Cols[(d.W + 1) % d.Cols.Length]);
                }
            }
            for (int i = _parts.Count - 1; i >= 0; i--)
            {
                Particle p = _parts[i];
                p.Life -= dt * (p.Dec <= 0 ? 1.6f : p.Dec);
                if (p.Life <= 0) { _parts.RemoveAt(i); continue; }
                // Rings grow by Vr per second; numbers rise and slow down; bits fall under
                // gravity; motes drift with a light pull. Stars stay in place and only fade.
                if (p.Kind == 1) p.R += dt * p.Vr;
                else if (p.Kind == 3) { p.Y += p.Vy * f; p.Vy *= Mathf.Pow(0.97f, f); }
                else if (p.Kind == 0) { p.X += p.Vx * f; p.Y += p.Vy * f; p.Vy += 0.14f * f; }
                else if (p.Kind == 4) { p.X += p.Vx * f; p.Y += p.Vy * f; p.Vy += 0.02f * f; }
                // Particle is a struct, so the changed copy has to be written back.
                _parts[i] = p;
            }
            // subtle ambient motes rising from the bottom edge — cheap, capped
            Phase cur = Cur;
            if (cur != null)
            {
                float rate = Stage.Tier <= 0 ? 0.4f : Stage.Tier == 1 ? 1.1f : 2.2f;
                // Roughly 0.4, 1.1 or 2.2 motes per second by tier, rising from near the bottom
                // edge and only while under the cap.
                if (Rnd() < dt * rate && _parts.Count < Cap)
                    _parts.Add(new Particle
                    {
                        Kind = 4, X = 20 + Rnd() * 260, Y = 304, Vx = (Rnd() - 0.5f) * 0.3f,
                        Vy = -0.35f - Rnd() * 0.5f, Life = 1, Dec = 0.28f,
                        Col = Hex.C(Rnd() < 0.5f ? cur.Info.Pal.a1 : cur.Info.Pal.a2), Sz = 1 + Rnd() * 1.8f,
                    });
            }
            // flyers: on arrival the chip bounces
            for (int i = _flyers.Count - 1; i >= 0; i--)
            {
                Flyer fl = _flyers[i];
                fl.T += dt;
                // When a flyer lands, its chip is set to bounce and a tick plays.
                if (fl.T >= fl.Dur) { _flyers.RemoveAt(i); ChipPop[fl.Chip] = 1f; Snd("tick"); }
                else _flyers[i] = fl;
            }
            var keys = new List<int>(ChipPop.Keys);
            foreach (int k in keys)
            {
                float nv = ChipPop[k] - dt * 1.8f;
                if (nv <= 0) ChipPop.Remove(k); else ChipPop[k] = nv;
            }
            // collectible lifetime
            for (int i = _frags.Count - 1; i >= 0; i--)
            {
                Frag fr = _frags[i];
                fr.T += dt;
                if (fr.T >= fr.Dur) _frags.RemoveAt(i);
                else _frags[i] = fr;
            }
            _flash = Mathf.Max(0, _flash - dt * 1.3f);
            _shakeT = Mathf.Max(0, _shakeT - dt);
            _ca = Mathf.Max(0, _ca - dt * 0.03f);
        }

        // one flyer's interpolated position (ease-in-out, control point arc up)
        static Vector2 FlyPos(Vector2 a, Vector2 b, float u)
        {
            // Quadratic ease-in-out: u of 0.25 gives 0.125, and u of 0.75 gives 0.875. The eased
            // value moves along a quadratic Bezier whose control point is 60 units above the
            // midpoint and shifted by 15% of the horizontal distance, so the arc bows upward.
            float e = u < 0.5f ? 2 * u * u : 1 - Mathf.Pow(-2 * u + 2, 2) / 2;
            Vector2 m = (a + b) * 0.5f + new Vector2((b.x - a.x) * 0.15f, -60f);
            float om = 1 - e;
            return om * om * a + 2 * om * e * m + e * e * b;
        }

        // ---------- draw: flyers (behind chips), particles, message ----------
        void DrawFlyers(StageCanvas c)
        {
            foreach (Flyer fl in _flyers)
            {
                float u = Mathf.Clamp01(fl.T / fl.Dur);
                c.Save();
                c.Unclipped = true;
                c.Additive = true;
                var pts = new List<Vector2>(10);
                // Ten samples, each 0.035 of the flight behind the one before, clamped at the
                // start. pts[0] is the head.
                for (int j = 0; j < 10; j++)
                {
                    float v = Mathf.Max(0, u - j * 0.035f);
                    pts.Add(FlyPos(fl.A, fl.B, v));
                }
                // trail fade head->tail, dot head
                for (int j = 0; j < 9; j++)
                {
                    c.Alpha = (1 - j / 9f) * 0.8f;
                    c.Glow = 1.2f;
                    c.Line(pts[j].x, pts[j].y, pts[j + 1].x, pts[j + 1].y, fl.Col, 3.2f * (1 - j / 10f));
                }
                Vector2 head = pts[0];
                c.Alpha = 1;
                c.Glow = 2.2f;
                c.Star4(head.x, head.y, 9 + 3 * Mathf.Sin(fl.T * 30), fl.T * 9, fl.Col, 1.6f);
                c.Glow = 1.4f;
                c.FillCircle(head.x, head.y, 3.2f, Color.white);
                c.Restore();
            }
        }
        void DrawParticles(StageCanvas c)
        {
            foreach (Particle p in _parts)
            {
                float al = Mathf.Max(0, p.Life);
                c.Save();
                c.Additive = true;
                switch (p.Kind)
                {
                    // Rings with negative Sz are the shockwave kind: unclipped, with a stroke that
                    // thins as they fade.
                    case 1: // ring
                        c.Alpha = al * 0.85f;
                        c.Glow = p.Glow ? 1f : 0.3f;
                        if (p.Sz < 0) { c.Unclipped = true; c.StrokeCircle(p.X, p.Y, p.R, p.Col, 4 + 6 * al); }
                        else c.StrokeCircle(p.X, p.Y, p.R, p.Col, 2.5f);
                        break;
                    case 2: // spark glint
                        c.Alpha = al;
                        c.Glow = 0.8f;
                        c.Star4(p.X, p.Y, p.Sz * al, p.Rot, p.Col, 1.1f);
                        break;
                    case 0: // burst bit
                        c.Alpha = al;
                        c.Glow = 0.6f;
                        float s = p.Sz * Mathf.Max(0.4f, al);
                        c.FillRect(p.X - s / 2, p.Y - s / 2, s, s, p.Col);
                        break;
                    case 4: // motes / vapor
                        c.Alpha = al * 0.85f;
                        c.Glow = 0.5f;
                        c.FillCircle(p.X, p.Y, p.Sz * Mathf.Max(0.4f, al), p.Col);
                        break;
                    case 3: // rising number (multiply, readable)
                        // Numbers are drawn without additive blending, with a dark offset copy
                        // first, so they stay readable on bright effects.
                        c.Additive = false;
                        c.Alpha = al;
                        c.Text(p.X + 1, p.Y + 1, p.Txt, 15f, Hex.C("#06213a"), Align.Center, true);
                        c.Glow = 0.8f;
                        c.Text(p.X, p.Y, p.Txt, 15f, p.Col, Align.Center, true);
                        break;
                }
                c.Restore();
            }
        }

        // ---------- juice milestones (quarters -> part milestone) ----------
        void JuiceMilestones(Phase ph)
        {
            // Example: Progress 0.53 gives seg 2, so the quarter-2 burst fires once. Below 0.02,
            // which happens after a breach escape, the tracker resets so the quarters can fire
            // again. At full progress no milestone fires, as the lock takes over.
            int seg = Mathf.FloorToInt(Progress * 4f);
            if (Progress < 0.02f) { _mb = 0; return; }
            if (seg > _mb && Progress < 1f)
            {
                _mb = seg;
                Snd("partlock"); Buzz(12);
                Burst(150, 155, new[] { ph.Accent, "#fff" }, 9, 3f);
                Ring(150, 155, ph.Accent, 130);
                Stage.Cluster.Pulse = 0.7f;
            }
        }

        // ---------- phase FX watcher (per-phase cues on their own clock) ----------
        void FxWatch(Phase ph)
        {
            // each new phase cue gets a glint + vapor burst
            int fx = ph.FxCount;
            // A negative FxCount turns the cue watcher off. A count that goes down (for example a
            // phase restarting its cues) resyncs without playing.
            if (fx >= 0)
            {
                if (fx > _fxc)
                {
                    _fxc = fx;
                    Snd(ph.Key == "compile" ? "heal" : "tick");
                    Vector2 at = ph.FxXY;
                    VGlint(at.x, at.y, ph.Accent);
                    VGlint(at.x, at.y, "#ffffff");
                    VBurst(at.x, at.y, new[] { ph.Accent, ph.Info.Pal.a2, "#ffffff" }, 8, 2.2f);
                    VRing(at.x, at.y, ph.Accent, 70);
                    if (ph.Key == "compile")
                        VBurst(at.x, at.y, new[] { "#7cf0b0", "#ffd23f", "#dfe9f7" }, 12, 2.6f);
                    Stage.Cluster.Pulse = 0.8f;
                }
                else if (fx < _fxc) _fxc = fx;
            }
            // 25% progress marks build a soft phase ring
            float p = ph.Prog;
            int pseg = Mathf.FloorToInt(p * 4f);
            if (p < 0.02f) { _pbMb = 0; return; }
            if (pseg > _pbMb && p < 1f)
            {
                _pbMb = pseg;
                Snd("heal"); Buzz(8);
                VRing(150, 139.5f, ph.Accent, 110);
                VRing(150, 139.5f, ph.Info.Pal.a2, 80);
                VBurst(150, 139.5f, new[] { ph.Accent, ph.Info.Pal.a2, "#ffffff" }, 14, 2.8f);
            }
        }

        // ---------- glitch overlay hits, more frequent for breach ----------
        void TickGlitch(float dt, Phase ph)
        {
            // While a glitch runs it only counts down, so glitches never overlap.
            if (_glitchT > 0) { _glitchT -= dt; return; }
            // Chance per second: 0.55 during breach, about one every 1.8 s, and 0.07 elsewhere.
            // Sound comes with 35% of hits, at most once every 1.4 s.
            float rate = ph.Key == "breach" ? 0.55f : 0.07f;
            if (Rnd() < dt * rate)
            {
                _glitchT = 0.09f + Rnd() * 0.22f;
                _glitchSeed = (int)(Rnd() * 9999);
                if (Rnd() < 0.35f && _t - _glSnd > 1.4f)
                {
                    _glSnd = _t; Snd("breach"); Buzz(8);
                }
            }
        }

        // ---------- the breach code-poke (scripted crack→escape→restart) ----------
        sealed class Poke
        {
            /// <summary>
            /// T is age in seconds, PulseT the countdown to the next crack spread, Grow goes 0 to 1
            /// as the mouth opens, Esc is how far the cracks span the stage (0 to 1), R is the hit
            /// and draw radius, and Taps is the number of taps still needed.
            /// </summary>
            public float X, Y, T, PulseT, Grow, Esc;     // grow = 0..1 ritual-mouth eases open
            public float R;
            public int Taps;
            public List<List<Vector2>> Cracks;           // growing polylines around the mouth
            /// <summary>
            /// Parallel to Cracks: Ang[k] is the heading at the tip of Cracks[k], so both lists
            /// must always grow together.
            /// </summary>
            public List<float> Ang;                       // per-crack growth angle
        }
        Poke _poke;
        int _pokeN;

        List<List<Vector2>> GenCracks(float x, float y, List<float> angs)
        {
            var cr = new List<List<Vector2>>();
            // 8 to 11 cracks, spread evenly around the mouth with a jittered angle. Each one
            // wanders in steps of 5 to 14 units until it is between 24 and 56 long.
            int n = 8 + (int)(Rnd() * 4);
            for (int k = 0; k < n; k++)
            {
                float a = k / (float)n * 6.2832f + (Rnd() - 0.5f) * 0.8f;
                var path = new List<Vector2> { new Vector2(x, y) };
                float px = x, py = y, aa = a, drawn = 0, gl = CW + Rnd() * 32;
                while (drawn < gl)
                {
                    float st = 5 + Rnd() * 9;
                    aa += (Rnd() - 0.5f) * 1.0f;
                    px += Mathf.Cos(aa) * st;
                    py += Mathf.Sin(aa) * st;
                    drawn += st;
                    path.Add(new Vector2(px, py));
                    // After the first 10 units each step has a 22% chance to split off a short
                    // branch of 8 to 24 units. The branch is added before its parent, and its
                    // heading goes into angs in the same order, which keeps the two lists aligned.
                    if (drawn > 10 && Rnd() < 0.22f)
                    {
                        // a branch, drawn in one go at the point it splits
                        var br = new List<Vector2> { new Vector2(px, py) };
                        float bx = px, by = py, baa = aa + (Rnd() < 0.5f ? 1 : -1) * (0.7f + Rnd() * 0.6f);
                        float bd = 0, bl = 8 + Rnd() * 16;
                        while (bd < bl)
                        {
                            float bst = 4 + Rnd() * 6;
                            baa += (Rnd() - 0.5f) * 0.8f;
                            bx += Mathf.Cos(baa) * bst;
                            by += Mathf.Sin(baa) * bst;
                            bd += bst;
                            br.Add(new Vector2(bx, by));
                        }
                        cr.Add(br);
                        angs.Add(baa);
                    }
                }
                cr.Add(path);
                angs.Add(aa);
            }
            return cr;
        }

        void ExtendCracks(Poke pk)
        {
            // each crack advances a few segments — cracks VISIBLY spread outward
            for (int k = 0; k < pk.Cracks.Count; k++)
            {
                List<Vector2> path = pk.Cracks[k];
                // Every crack and branch grows 18 to 34 units from its tip, continuing the stored
                // heading, and the new heading is saved. Paths shorter than two points are
                // skipped.
                if (path.Count < 2) continue;
                Vector2 tip = path[path.Count - 1];
                float aa = pk.Ang[k], px = tip.x, py = tip.y;
                float drawn = 0, gl = 18 + Rnd() * 16;
                while (drawn < gl)
                {
                    float st = 6 + Rnd() * 8;
                    aa += (Rnd() - 0.5f) * 0.9f;
                    px += Mathf.Cos(aa) * st;
                    py += Mathf.Sin(aa) * st;
                    drawn += st;
                    path.Add(new Vector2(px, py));
                }
                pk.Ang[k] = aa;
            }
            // Until there are 26 cracks, a 60% roll starts a new split at a random point of a
            // random crack, with a random heading.
            if (pk.Cracks.Count < 26 && Rnd() < 0.6f)
            {
                // plus one new split that grows over the next few pulses
                List<Vector2> path = pk.Cracks[(int)(Rnd() * pk.Cracks.Count) % pk.Cracks.Count];
                Vector2 sp = path[(int)(Rnd() * path.Count) % path.Count];
                var np = new List<Vector2> { sp };
                float px = sp.x, py = sp.y, aa = Rnd() * 6.2832f, drawn = 0, gl = 14 + Rnd() * 18;
                while (drawn < gl)
                {
                    float st = 5 + Rnd() * 7;
                    aa += (Rnd() - 0.5f) * 0.8f;
                    px += Mathf.Cos(aa) * st;
                    py += Mathf.Sin(aa) * st;
                    drawn += st;
                    np.Add(new Vector2(px, py));
                }
                pk.Cracks.Add(np);
                pk.Ang.Add(aa);
            }
        }

        void SpawnPoke()
        {
            _pokeN++;
            // The mouth appears somewhere in 50 to 250 by 70 to 230, needs 2 or 3 taps, and its
            // first crack spread comes after 0.9 s.
            float px = 50 + Rnd() * 200, py = 70 + Rnd() * 160;
            var angs = new List<float>();
            _poke = new Poke { X = px, Y = py, Taps = 2 + (int)(Rnd() * 2), R = 44, T = 0, PulseT = 0.9f, Cracks = GenCracks(px, py, angs), Ang = angs };
            Snd("breach");
            Buzz(60, 35, 80, 35, 60);
            Flash();
            _shakeT = Mathf.Max(_shakeT, 0.26f);
            _ca = Mathf.Max(_ca, 0.012f);
            Haptics.Rumble(260, 200);
        }

        // re-arm one more poke on a breach phase (at most two per phase)
        void PokeRearm()
        {
            Phase cur = Cur;
            // Only breach phases re-arm, at most two pokes per phase, with a 45% chance, 1.5 to
            // 3.5 s from now.
            if (cur != null && cur.Key == "breach" && _pokeN < 2 && Rnd() < 0.45f)
                _pokeAt = _phT + 1.5f + Rnd() * 2f;
        }

        bool PokeTap(float x, float y)
        {
            Poke pk = _poke;
            if (pk == null) return false;
            // Taps within R + 10 (54 units) of the mouth count. Anything farther falls through to
            // the phase.
            if (Vector2.Distance(new Vector2(x, y), new Vector2(pk.X, pk.Y)) > pk.R + 10) return false;
            pk.Taps--;
            Buzz(30);
            Snd("click");
            Burst(x, y, new[] { "#7cf0ff", "#fff" }, 10, 3f);
            // The last tap seals the breach: +6% progress and a Num of 4, which credits 2 bits,
            // followed by a chance of one more poke.
            if (pk.Taps <= 0)
            {
                _poke = null;
                Snd("lock");
                Buzz(15, 30, 15);
                Flash();
                Ring(pk.X, pk.Y, "#7cf0ff", 170);
                Burst(pk.X, pk.Y, new[] { "#7cf0ff", "#ffd23f", "#fff" }, 22, 4);
                Progress = Mathf.Min(1f, Progress + 0.06f);
                Num(pk.X, pk.Y, 4);
                Toast("breach repelled -- +6% surge");
                PokeRearm();
            }
            else pk.PulseT = Mathf.Max(pk.PulseT, 1.15f);
            PushE("POKE", (int)x, (int)y);
            return true;
        }

        static readonly string[] POKE_ESCAPE = {
            "fragment capture failed -- code escaped",
            "capture failed -- the code slipped away",
            "breach uncontained -- fragments scattered",
            "code escaped -- phase capture reset",
        };

        void UpdatePoke(float dt, Phase ph)
        {
            // A scheduled poke appears only if none is active and the phase is under 90% progress.
            // Otherwise the schedule waits.
            if (_pokeAt > 0 && _poke == null && _phT >= _pokeAt && Progress < 0.9f)
            {
                _pokeAt = -1;
                SpawnPoke();
            }
            Poke pk = _poke;
            if (pk == null) return;
            pk.T += dt;
            pk.PulseT -= dt;
            pk.Grow = Mathf.Min(1f, pk.Grow + dt * 2.2f); // ritual-mouth grows in
            // Every 0.85 s the cracks spread and the escape measure is recomputed from the
            // bounding box of all crack points.
            if (pk.PulseT <= 0)
            {
                pk.PulseT = 0.85f;
                Buzz(20, 40, 20);
                if (_t - _pkSnd > 0.82f) { _pkSnd = _t; Snd("breach"); } // alarm re-drive
                // each pulse visibly SPREADS the cracks outward
                ExtendCracks(pk);
                float mnx = 1e9f, mny = 1e9f, mxx = -1e9f, mxy = -1e9f;
                foreach (var path in pk.Cracks)
                    foreach (var q in path)
                    {
                        if (q.x < mnx) mnx = q.x;
                        if (q.y < mny) mny = q.y;
                        if (q.x > mxx) mxx = q.x;
                        if (q.y > mxy) mxy = q.y;
                    }
                // Span relative to the stage: a box 136 wide and 90 tall gives Esc = max(0.5,
                // 0.32) = 0.5.
                pk.Esc = Mathf.Max((mxx - mnx) / 272f, (mxy - mny) / 282f); // 0..1 escape
                _ca = Mathf.Max(_ca, 0.006f + pk.Esc * 0.01f);
                // Escape needs the cracks to reach within 14 units of the left, top and right
                // edges and to pass y 296 at the bottom.
                if (mnx <= 14 && mny <= 14 && mxx >= 286 && mxy >= 296)
                {
                    // ESCAPE: cracks reached every edge — capture failed
                    _poke = null;
                    Snd("error");
                    Buzz(80, 40, 120);
                    Flash();
                    Burst(pk.X, pk.Y, new[] { "#ff5d6c", "#ff9aa4", "#fff" }, 26, 4.5f);
                    Ring(pk.X, pk.Y, "#ff5d6c", 210);
                    Progress = 0;
                    _mb = 0;
                    // restart capture on the same phase (seq object replaced so
                    // its state resets cleanly)
                    Phase np = PhaseCatalog.Make(ph.Key, ph.Parts);
                    if (np != null)
                    {
                        np.R = this;
                        np.Resist = ph.Resist;
                        Seq[Idx] = np;
                        np.Enter();
                        if (np.Resist) np.Need = Mathf.Round(np.Need * 1.6f);
                    }
                    Toast(POKE_ESCAPE[(int)(Rnd() * POKE_ESCAPE.Length) % POKE_ESCAPE.Length]);
                    _shakeT = Mathf.Max(_shakeT, 0.3f);
                    PokeRearm();
                    return;
                }
            }
            // While a poke is open, each frame has a 25% chance of a spark near the mouth, within
            // the cap.
            if (Rnd() < 0.25f && _parts.Count < Cap)
                _parts.Add(new Particle
                {
                    Kind = 0, X = pk.X + (Rnd() - 0.5f) * FW, Y = pk.Y + (Rnd() - 0.5f) * FW,
                    Vx = (Rnd() - 0.5f) * 1.4f, Vy = -0.6f - Rnd(), Life = 0.7f, Dec = 1.8f, Col = Hex.C("#9fe8ff"), Sz = 1.4f + Rnd() * 1.8f, Glow = true,
                });
        }

        void DrawPoke(StageCanvas c)
        {
            Poke pk = _poke;
            if (pk == null) return;
            float pulse = (Mathf.Sin(pk.T * 9f) + 1f) / 2f;
            // Doubled so the mouth is fully opaque once Grow reaches 0.5, about 0.23 s after
            // spawning.
            float grow = Mathf.Min(1f, pk.Grow * 2f); // ritual mouth eases OPEN
            c.Save();
            c.Alpha = 0.92f * grow;

            // ink-mouth: two outward waves + slowly turning dark triangles
            for (int k = 0; k < 2; k++)
            {
                // Two rings cycle outward every 108 units of radius, offset by 46, fading as they
                // spread.
                float off = (pk.T * 64 + k * 46) % 108;
                float wa = Mathf.Max(0, 0.5f - off / 210f) * grow;
                c.Save();
                c.Alpha = wa;
                c.Glow = 0.8f;
                c.StrokeCircle(pk.X, pk.Y, pk.R * 0.4f + off, Hex.C(k == 1 ? "#9fe8ff" : "#ff7a7a"), 1.8f);
                c.Restore();
            }
            for (int k = 0; k < 3; k++)
            {
                float a = pk.T * 0.4f + k * 2.09f;
                float rr = 0.6f + pk.Grow * 0.4f;
                c.FillTri(pk.X, pk.Y,
                    pk.X + Mathf.Cos(a) * pk.R * rr, pk.Y + Mathf.Sin(a) * pk.R * rr,
                    pk.X + Mathf.Cos(a + 0.5f) * pk.R * 0.7f * rr, pk.Y + Mathf.Sin(a + 0.5f) * pk.R * 0.7f * rr,
                    new Color(4 / 255f, 10 / 255f, 20 / 255f, 0.42f));
            }
            for (int k = 0; k < pk.Cracks.Count; k++)
            {
                float glow = 0.65f + 0.35f * Mathf.Sin(pk.T * 7f + k * 1.7f);
                c.Save();
                c.Alpha = 0.92f * glow * grow;
                c.Glow = 0.8f;
                c.Polyline(pk.Cracks[k], k % 2 == 1 ? new Color(159 / 255f, 232 / 255f, 1f, 0.85f) : new Color(1f, 1f, 1f, 0.9f), k % 3 == 0 ? 2.1f : 1.4f, false);
                c.Restore();
            }
            // escape tell: the ring thickens and glows as the cracks spread
            float tight = Mathf.Min(1f, pk.Esc * 1.2f);
            c.Save();
            c.Glow = 1.4f + pulse + tight * 0.8f;
            c.StrokeCircle(pk.X, pk.Y, pk.R * (0.85f + pulse * 0.15f), Hex.C("#ff5d6c"), 2.5f + tight);
            c.Restore();

            // intent glyph: heartbeat blink that quickens as it escapes
            float period = 0.9f - 0.55f * tight;
            if (pk.T % period < period * 0.62f)
            {
                c.Save();
                c.Glow = 1f + tight;
                c.Text(pk.X, pk.Y + 6f, "TAP", CH, Color.white, Align.Center, true);
                c.Restore();
            }
            // Past 40% escape a pulsing warning banner blinks near the top of the stage.
            if (pk.Esc > 0.4f && pk.T % 0.5f < 0.34f)
            {
                float p = (Mathf.Sin(pk.T * 10f) + 1f) / 2f;
                c.Save();
                c.Alpha = (0.55f + 0.45f * p) * grow;
                c.Glow = 0.8f + p;
                c.Text(150f, 22f, "! CODE ESCAPING !", 12f + p * 2.5f, Hex.C("#ff5d6c"), Align.Center, true);
                c.Restore();
            }
            c.Restore();
        }

        // ---------- collectible fragments and CPU chips ----------
        const float FW = 40f, FH = 13f, CW = 24f, CH = 17f;
        /// <summary>
        /// Quotas per phase; ResetPickups clears them.
        /// </summary>
        public const int MAX_FRAGS = 2, MAX_CPUS = 1;
        int _phaseFrags, _phaseCpus;

        const string FRAGHEX = "0123456789ABCDEF";

        public void SpawnFragment()
        {
            // Fragments and CPU chips share one list, and only one pickup is on screen at a time.
            if (_frags.Count >= 1 || _phaseFrags >= MAX_FRAGS) return;
            string label = "";
            // Four random hex digits label the fragment; the same text is pushed as a sample when
            // it is caught.
            for (int k = 0; k < 4; k++) label += FRAGHEX[(int)(Rnd() * 16) % 16];
            _frags.Add(NewPickup(false, label));
            _phaseFrags++;
            LogPickup("fragment 0x" + label, _frags[_frags.Count - 1], _phaseFrags + "/" + MAX_FRAGS);
        }
        void SpawnCpu()
        {
            if (_frags.Count >= 1 || _phaseCpus >= MAX_CPUS) return;
            _frags.Add(NewPickup(true, null));
            _phaseCpus++;
            LogPickup("CPU chip", _frags[_frags.Count - 1], _phaseCpus + "/" + MAX_CPUS);
        }
        void LogPickup(string what, Frag f, string quota)
        {
        }
        void ResetPickups()
        {
            _frags.Clear();
            _phaseFrags = 0;
            _phaseCpus = 0;
            // First fragment try after 4 to 9 s, first CPU try after 8 to 18 s.
            _fragT = 4 + Rnd() * 5;
            _cpuT = 8 + Rnd() * 10;
        }
        Frag NewPickup(bool cpu, string code)
        {
            // Walls 0 and 1 drift left-to-right and right-to-left, and walls 2 and 3 top-to-bottom
            // and bottom-to-top, on the 300 by 310 stage. CPUs last 9 to 12 s and fragments 6.5 to
            // 9 s.
            float w = cpu ? CW : FW, h = cpu ? CH : FH, W = 300f, H = 310f;
            var f = new Frag { Cpu = cpu, Code = code, T = 0, Dur = cpu ? 9f + Rnd() * 3f : 6.5f + Rnd() * 2.5f, Wob = 5 + Rnd() * 7, Ph = Rnd() * 6.2832f };
            int wall = (int)(Rnd() * 4) % 4; // drift edge-to-edge
            if (wall < 2)
            {
                f.Y0 = CW + Rnd() * (H - 70);
                f.Y1 = CW + Rnd() * (H - 70);
                f.X0 = wall == 0 ? 4 : W - w - 4;
                f.X1 = wall == 0 ? W - w - 4 : 4;
            }
            else
            {
                f.X0 = 8 + Rnd() * (W - w - 16);
                f.X1 = 8 + Rnd() * (W - w - 16);
                f.Y0 = wall == 2 ? 14 : H - h - 30;
                f.Y1 = wall == 2 ? H - h - 30 : 14;
            }
            return f;
        }
        static Vector2 PosOf(Frag f)
        {
            float u = Mathf.Clamp01(f.T / f.Dur);
            // The drift is 35% smoothstep and 65% linear, so it starts and ends a little slower
            // without stopping. At u = 0.5 it is halfway.
            float e = u * u * (3 - 2 * u) * 0.35f + u * 0.65f; // ease-in-out drift
            float dx = f.X1 - f.X0, dy = f.Y1 - f.Y0;
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            float s = Mathf.Sin(f.T * 1.3f + f.Ph) * f.Wob;
            // The sine wobble is applied perpendicular to the path. A zero-length path gets no
            // wobble, avoiding a divide by zero.
            float nx = len > 1e-3f ? -dy / len : 0, ny = len > 1e-3f ? dx / len : 0;
            return new Vector2(f.X0 + dx * e + nx * s, f.Y0 + dy * e + ny * s);
        }
        static float AlphaOf(Frag f)
        {
            // Fades in over the first 0.7 s and out over the last 1 s. At T = 0.35 the alpha is
            // 0.5.
            return Mathf.Clamp01(f.T / 0.7f) * Mathf.Clamp01((f.Dur - f.T) / 1f);
        }

        // A TAP on empty space falls through to the cluster; only hit valid alpha
        bool HitFragments(Vector2 p)
        {
            // Checks the newest pickup first. One under 0.35 alpha can't be caught, and the box is
            // padded by 8 units on every side.
            for (int i = _frags.Count - 1; i >= 0; i--)
            {
                Frag f = _frags[i];
                if (AlphaOf(f) < 0.35f) continue;
                Vector2 v = PosOf(f);
                float w = f.Cpu ? CW : FW, h = f.Cpu ? CH : FH;
                if (p.x < v.x - 8 || p.x > v.x + w + 8 || p.y < v.y - 8 || p.y > v.y + h + 8) continue;
                _frags.RemoveAt(i);
                float px = v.x + w / 2, py = v.y + h / 2;
                Frags++;
                Snd("coin");
                if (f.Cpu)
                {
                    Burst(px, py, new[] { "#4a6cc0", "#7cf0c0", "#fff" }, 12, 3.5f);
                    // A CPU credits 2 bits (Credit(3)) and adds 3% progress. A fragment credits 1
                    // bit and adds 6%. During non-Px phases that progress is overwritten by the
                    // phase's own Prog on the next Update.
                    int amt = Credit(3);
                    Progress = Mathf.Min(1f, Progress + 0.03f);
                    _parts.Add(new Particle { Kind = 3, X = px, Y = v.y, Vy = -1.25f, Life = 1, Dec = 0.7f, Col = Hex.C("#7cf0c0"), Txt = "+" + amt });
                    PushE("CPU");
                }
                else
                {
                    Burst(px, py, new[] { "#7c6cff", "#3f6dff", "#fff" }, 10, 3f);
                    int amt = Credit(1);
                    Progress = Mathf.Min(1f, Progress + 0.06f);
                    _parts.Add(new Particle { Kind = 3, X = px, Y = v.y, Vy = -1.25f, Life = 1, Dec = 0.7f, Col = Hex.C("#9d7cff"), Txt = "+" + amt });
                    PushE("FRAG", f.Code);
                }
                return true;
            }
            return false;
        }

        void DrawFragments(StageCanvas c)
        {
            foreach (Frag f in _frags)
            {
                Vector2 v = PosOf(f);
                float al = AlphaOf(f);
                c.Save();
                c.Alpha = al;
                if (!f.Cpu)
                {
                    c.Save();
                    c.Glow = 0.8f;
                    c.FillRoundRect(v.x, v.y, FW, FH, 4, new Color(20 / 255f, 40 / 255f, 80 / 255f, 0.9f));
                    c.Restore();
                    c.Save();
                    c.Glow = 1 + 0.4f * Mathf.Sin(_t * 6);
                    c.StrokeRoundRect(v.x, v.y, FW, FH, 4, Hex.C("#9d7cff"), 1.2f);
                    c.Restore();
                    c.Text(v.x + 20, v.y + 9.5f, "0x" + f.Code, 8.5f, Hex.C("#d4e3ff"), Align.Center, true);
                }
                else
                {
                    float x = v.x, y = v.y;
                    c.FillRoundRect(x, y, CW, CH, 3, new Color(14 / 255f, 30 / 255f, 58 / 255f, 0.95f));
                    c.Save();
                    c.Glow = 0.9f;
                    c.StrokeRoundRect(x, y, CW, CH, 3, Hex.C("#4a6cc0"), 1.2f);
                    c.Restore();
                    for (int k = 0; k < 4; k++)
                    {
                        c.FillRect(x + 3.5f + k * 5.3f, y - 2, 2, 2, Hex.C("#7cf0c0"));
                        c.FillRect(x + 3.5f + k * 5.3f, y + CH, 2, 2, Hex.C("#7cf0c0"));
                    }
                    c.Save();
                    c.Glow = 1;
                    c.FillRect(x + 8, y + 5, 8, 7, Hex.C("#7cf0c0"));
                    c.Restore();
                }
                c.Restore();
            }
        }

        // ---------- grid backdrop ----------
        void DrawBackdrop(StageCanvas c, Phase ph)
        {
            // Px phases get the procedural grid. Other phases draw their own backdrop.
            if (ph.Info.Fam != Family.Px) return; // only measure phases draw the grid backdrop
            float W = 300f, H = 310f, t = _t, cx = W / 2, cy = H / 2;
            Color acc = Hex.C(ph.Accent);
            int r = Mathf.RoundToInt(acc.r * 255), g = Mathf.RoundToInt(acc.g * 255), b = Mathf.RoundToInt(acc.b * 255);
            // The second accent rotates the channels (g into red, b into green, r into blue), each
            // shifted and wrapped at 256.
            Color acc2 = new Color(((g + 40) % 256) / 255f, ((b + 30) % 256) / 255f, ((r + 60) % 256) / 255f);
            Func<float, Color> ca = a => new Color(acc.r, acc.g, acc.b, a);
            Func<float, Color> c2 = a => new Color(acc2.r, acc2.g, acc2.b, a);

            c.RadialGradientFill(cx, cy, 8, W * 0.78f,
                new[] { ca(0.12f), ca(0.045f), ca(0) }, new float[] { 0, 0.55f, 1 });

            c.Save();
            c.Translate(cx, cy);
            c.Rotate(t * 0.5f);
            c.Glow = 0.7f;
            for (int k = 0; k < 6; k++)
            {
                c.Rotate(Mathf.PI / 3f);
                float R = 30 + Mathf.Sin(t * 2) * 8;
                c.Polyline(new List<Vector2> { new Vector2(0, -R), new Vector2(R * 0.5f, R * 0.5f), new Vector2(-R * 0.5f, R * 0.5f) }, ca(0.28f), 2, true);
            }
            c.Restore();

            // blueprint point grid: waypoints + straight legs + small anchor darts
            Func<float, float> h1 = n => { float v = Mathf.Sin(n * 127.1f + 3117f) * 43758.5453f; return v - Mathf.Floor(v); };
            Vector2[] wp = new Vector2[14];
            for (int k = 0; k < 14; k++)
                wp[k] = new Vector2(Mathf.Round(12 + h1(k * 2) * (W - 24)), Mathf.Round(14 + h1(k * 2 + 1) * (H - 28)));
            var quad = new List<Vector2>(3);
            // Each of the 13 legs goes across and then down or up, making an L between
            // neighbouring waypoints.
            for (int k = 0; k < 13; k++)
            {
                quad.Clear();
                quad.Add(wp[k]); quad.Add(new Vector2(wp[k + 1].x, wp[k].y)); quad.Add(wp[k + 1]);
                c.Polyline(quad, c2(0.17f), 1.5f, false);
            }
            for (int k = 0; k < 14; k++)
            {
                c.FillRect(wp[k].x - 2, wp[k].y - 2, 4, 4, c2(0.22f));
                c.StrokeRect(wp[k].x - 3.5f, wp[k].y - 3.5f, 7, 7, c2(0.28f), 1f);
            }
            for (int k = 0; k < 2; k++)
            {
                Vector2 v = wp[2 + k * 6];
                float ww = 24, hh = 16;
                c.StrokeRect(v.x - ww / 2, v.y - hh / 2, ww, hh, c2(0.2f), 1.5f);
                for (int j = 0; j < 4; j++)
                {
                    float ax = v.x - ww / 2 + 4 + j * 5.5f;
                    c.FillRect(ax, v.y - hh / 2 - 3, 2, 3, c2(0.18f));
                    c.FillRect(ax, v.y + hh / 2, 2, 3, c2(0.18f));
                }
            }

            // scan beam traces an L-path along the grid, leaving a lit run
            int n = 13;
            // The beam covers 0.16 × 13 legs per second, so a full loop takes 6.25 s. prog 4.3
            // means leg 4, 30% along.
            float prog = (t * 0.16f * n) % n, seg0i = Mathf.Floor(prog), fr = prog - seg0i;
            int seg0 = (int)seg0i;
            Vector2 p0 = wp[seg0], p1 = wp[seg0 + 1];
            List<Vector2> trail = new List<Vector2> { wp[0] };
            for (int k = 0; k < seg0; k++) { trail.Add(new Vector2(wp[k + 1].x, wp[k].y)); trail.Add(wp[k + 1]); }
            trail.Add(new Vector2(p1.x, p0.y));
            c.Polyline(trail, ca(0.42f), 2, false);
            for (int k = 0; k <= seg0; k++)
            {
                Vector2 v = wp[k];
                c.FillRect(v.x - 2.5f, v.y - 2.5f, 5, 5, ca(0.7f));
            }
            float hlen = Mathf.Abs(p1.x - p0.x) + Mathf.Abs(p1.y - p0.y);
            // Position along the L by Manhattan length: first the horizontal run, then the
            // vertical. A zero-length leg is treated as length 1.
            float hd = Mathf.Max(1, hlen), hdot = fr * hd;
            float dotX, dotY;
            if (hdot < Mathf.Abs(p1.x - p0.x))
            {
                dotX = p0.x + Mathf.Sign(p1.x - p0.x) * hdot;
                dotY = p0.y;
            }
            else
            {
                dotX = p1.x;
                dotY = p0.y + Mathf.Sign(p1.y - p0.y) * (hdot - Mathf.Abs(p1.x - p0.x));
            }
            c.Save();
            c.Glow = 1.2f;
            c.FillRect(Mathf.Round(dotX) - 2, Mathf.Round(dotY) - 2, 4, 4, ca(0.95f));
            c.FillRect(p1.x - 3, p1.y - 3, 6, 6, ca(0.9f));
            c.Restore();

            // soft vignette lifts the grid off the black
            c.RadialGradientFill(cx, cy, W * 0.3f, W * 0.74f,
                new[] { new Color(8 / 255f, 14 / 255f, 26 / 255f, 0), new Color(8 / 255f, 14 / 255f, 26 / 255f, 0.18f) }, new float[] { 0, 1 });

            DrawFlair(c, ph, t, ca);
        }

        // per-phase texture drawn ON the backdrop
        void DrawFlair(StageCanvas c, Phase ph, float t, Func<float, Color> ac)
        {
            string key = ph.Key;
            if (key == "cryst" || key == "idle") return;
            float W = 300f, H = 310f, cx = W / 2, cy = H / 2;
            // Same hash idea as the grid, seeded by the key length, so each phase's decoration is
            // stable from frame to frame.
            Func<float, float> h1 = n => { float v = Mathf.Sin(n * 173.3f + key.Length * 57.7f) * 43758.5453f; return v - Mathf.Floor(v); };

            // Mic phases and hold get equaliser bars and a rising ring. Camera phases get corner
            // brackets and arcs, motion phases orbit ellipses, touch phases ripple, and signal,
            // sigil and breach get their own motifs. Other keys get no flair.
            if (key.StartsWith("mic_") || key == "hold")
            {
                int nb = 13; float bw = W / nb;
                for (int k = 0; k < nb; k++)
                {
                    float bh = 6 + Mathf.Abs(Mathf.Sin(t * (1.4f + h1(k) * 2.2f) + k * 0.9f)) * 26;
                    c.FillRect(k * bw + 2, H - bh, bw - 4, bh, ac(0.14f + h1(k + 40) * 0.08f));
                }
                float rr = (t * 34) % 110;
                c.StrokeCircle(cx, cy, 18 + rr, ac(Mathf.Max(0, 0.3f - rr / 360f)), 2);
            }
            else if (key.StartsWith("cam_"))
            {
                float arm = 16, m = 10;
                foreach (Vector4 k in new[] { new Vector4(m, m, 1, 1), new Vector4(W - m, m, -1, 1), new Vector4(m, H - m, 1, -1), new Vector4(W - m, H - m, -1, -1) })
                    c.Polyline(new List<Vector2> { new Vector2(k.x + k.z * arm, k.y), new Vector2(k.x, k.y), new Vector2(k.x, k.y + k.w * arm) }, ac(0.34f), 2, false);
                c.StrokeArc(cx, cy, 64, t * 0.9f, t * 0.9f + Mathf.PI * 0.7f, ac(0.2f), 3);
                c.StrokeArc(cx, cy, 74, -t * 0.6f, -t * 0.6f + Mathf.PI * 0.45f, ac(0.2f), 3);
                for (int k = 0; k < 8; k++)
                {
                    float u = Mathf.Floor(t * 7);
                    c.FillRect(h1(k * 3 + u) * W, h1(k * 3 + 1 + u) * H, 2, 2, ac(0.12f));
                }
            }
            else if (key.StartsWith("mot_"))
            {
                c.Save(); c.Translate(cx, cy); c.Rotate(t * 0.7f);
                c.StrokeEllipse(0, 0, 86, 30, 0, ac(0.22f), 2); c.Restore();
                c.Save(); c.Translate(cx, cy); c.Rotate(-t * 0.5f + 1.1f);
                c.StrokeEllipse(0, 0, 70, 44, 0, ac(0.16f), 2); c.Restore();
                for (int k = 0; k < 10; k++)
                {
                    float x = (h1(k) * W + t * (6 + h1(k + 9) * 14)) % W, y = h1(k + 20) * H;
                    c.FillRect(x, y, 1.6f, 1.6f, ac(0.2f));
                }
            }
            else if (key.StartsWith("tch_"))
            {
                for (int k = 0; k < 3; k++)
                {
                    float rr = (t * 30 + k * 36) % 108;
                    c.StrokeCircle(cx, cy, 14 + rr, ac(Mathf.Max(0, 0.26f - rr / 420f)), 1.6f);
                }
                for (int k = 0; k < 5; k++)
                    c.StrokeArc(W - 14, H - 14, 12 + k * 7, Mathf.PI * 0.95f, Mathf.PI * 1.62f, ac(0.17f), 1.4f);
            }
            else if (key == "signal")
            {
                for (float rr = 32; rr <= 110; rr += 26) c.StrokeCircle(cx, cy, rr, ac(0.16f), 1.4f);
                float sw = t * 1.4f;
                c.FillWedge(cx, cy, 112, sw, sw + 0.6f, ac(0.22f), ac(0)); // sweeping radar wedge, fading to the edge
            }
            else if (key == "sigil")
            {
                Vector2[] pts = new Vector2[8];
                for (int k = 0; k < 8; k++)
                {
                    pts[k] = new Vector2(20 + h1(k * 2) * (W - FW), CW + h1(k * 2 + 1) * (H - 48));
                    c.FillRect(pts[k].x - 1, pts[k].y - 1, 2, 2, ac(0.18f));
                }
                for (int k = 0; k < 7; k++) c.Line(pts[k].x, pts[k].y, pts[k + 1].x, pts[k + 1].y, ac(0.11f), 1);
            }
            else if (key == "breach")
            {
                float pulse = 0.1f + Mathf.Abs(Mathf.Sin(t * 4.6f)) * 0.14f;
                c.RadialGradientFill(cx, cy, H * 0.34f, H * 0.72f,
                    new[] { new Color(1f, 60 / 255f, 60 / 255f, 0), new Color(1f, 60 / 255f, 60 / 255f, pulse) }, new float[] { 0, 1 });
                for (int k = 0; k < 10; k++)
                {
                    float y = (k * 97 + t * 40) % H;
                    c.FillRect(0, y, W, 1 + (k * 13) % 3, ac(0.06f + (k * 37 % 10) / 60f));
                }
                c.Save(); c.Glow = 0.6f;
                c.StrokeRect(6, 6, W - 12, H - 12, ac(0.32f), 2); c.Restore();
            }
        }

        // ---------- public draw: owns the whole 300x310 canvas this frame ----------
        public void Draw()
        {
            // Redraws the whole canvas, then feeds this frame's state to the cluster and stage.
            StageCanvas c = Stage.Canvas;
            c.Clear();
            c.PxPerUnit = Stage.PxPerUnit;

            Phase cur = Cur;
            if (cur != null && !Finished)
            {
                DrawBackdrop(c, cur);
                // Cleared just before the phase draws, so only a Cluster call made during this
                // phase draw counts.
                _clusterSet = false;
                c.Save();
                cur.Draw(c, _t);   // the phase draws itself and may place the cluster
                c.Restore();
                if (!_clusterSet)
                {
                    ClusterHint h = cur.Cluster;
                    Cluster3D cl = Stage.Cluster;
                    cl.Visible = h.Visible;
                    cl.Cx = h.Cx;
                    cl.Cy = h.Cy;
                    cl.S = h.S;
                    cl.Dim = h.Dim;
                    cl.Glow = 0.4f;
                    // Coherence follows overall progress: phase 2 of 4 at half progress gives
                    // 2.5/4, so 0.15 + 0.75 × 0.625 ≈ 0.62.
                    cl.Coh = Mathf.Lerp(0.15f, 0.9f, (Idx + Progress) / Mathf.Max(1, Seq.Count));
                }
                DrawFragments(c);
                DrawPoke(c);
            }
            DrawParticles(c);
            DrawFlyers(c);
            if (Msg.Length > 0 && _t - MsgT < 1.6f)
                c.Text(150f, 24.8f, Msg, 11f,
                    new Color(1f, 0.7450981f, 0.627451f, Mathf.Clamp01(1f - (_t - MsgT) / 1.6f)), Align.Center, true);

            // the 3D cluster is a sibling component — feed it this frame's state
            Cluster3D cl3 = Stage.Cluster;
            cl3.Accent = Hex.C(Accent);
            cl3.Accent2 = Hex.C(Pal.a2);
            Stage.Flash = _flash;
            Stage.FlashCol = _flashCol;
            // Shake stays at full strength (±6 units) until the last 0.25 s, then fades.
            if (_shakeT > 0) Stage.Shake = new Vector2((Rnd() - 0.5f) * 12, (Rnd() - 0.5f) * 12) * Mathf.Clamp01(_shakeT * 4);
            else Stage.Shake = Vector2.zero;
            Stage.GlitchT = _glitchT > 0 ? 1 : 0;
            Stage.GlitchSeed = _glitchSeed;
            float targCa = (cur != null && cur.Key == "breach") ? 0.004f + 0.002f * Mathf.Sin(_t * 9f) : 0f;
            Stage.CA = Mathf.Max(_ca, targCa);
            bool inBreach = cur != null && cur.Key == "breach" && !Finished;
            // The breach tint eases in and out at 3 per second of unscaled time, so it keeps
            // moving when game time is paused.
            Stage.Breach = Mathf.MoveTowards(Stage.Breach, inBreach ? 1f : 0f, UnityEngine.Time.unscaledDeltaTime * 3f);
            // Breach adds a small constant tremor whenever no stronger shake is running.
            if (inBreach && _shakeT <= 0f) Stage.Shake = new Vector2((Rnd() - 0.5f) * 4, (Rnd() - 0.5f) * 4);
            Stage.Energy = Finished ? 1f : (Idx + Progress) / Mathf.Max(1, Seq.Count);
            Stage.T = _t;

            for (int i = Pops.Count - 1; i >= 0; i--)
            {
                // Notices age here on unscaled time, so they keep expiring even when Update is not
                // called.
                Pops[i].T += UnityEngine.Time.unscaledDeltaTime;
                if (Pops[i].T > Pops[i].Life) Pops.RemoveAt(i);
            }
        }

        // ---------- external feel kick ----------
        public void Flare(float flash, float shake, float ca)
        {
            // Kicks from outside the ritual only raise the current effects, never lower them, and
            // the flash is white.
            _flash = Mathf.Max(_flash, flash);
            _flashCol = Color.white;
            _shakeT = Mathf.Max(_shakeT, shake);
            _ca = Mathf.Max(_ca, ca);
        }

        // advance decaying FX after the scan has finished
        public void TickAfterFinish(float dt)
        {
            // Update returns early once Finished, so after the scan this keeps particles, flyers
            // and chip bounces decaying on the ritual clock.
            _t += dt; // keep the ambient motion alive
            UpdateFx(dt);
        }

        // ---------- value types for the juice ----------
        struct Delayed
        {
            /// <summary>
            /// A pending jackpot wave: At is its due time on the ritual clock and W its wave
            /// number, which picks colours from Cols.
            /// </summary>
            public float At, X, Y;
            public string[] Cols;
            public int W;
        }

        struct Flyer
        {
            /// <summary>
            /// A chip flyer from A to B. T counts up to Dur and Chip is the index whose bounce
            /// starts when it lands.
            /// </summary>
            public Vector2 A, B;
            public float T, Dur;
            public Color Col;
            public int Chip;
        }

        struct Frag
        {
            /// <summary>
            /// A drifting pickup from (X0, Y0) to (X1, Y1). Wob and Ph shape the sideways wobble,
            /// and Code is the hex label, null for CPUs.
            /// </summary>
            public float X0, Y0, X1, Y1, T, Dur, Wob, Ph;
            public string Code;
            public bool Cpu;
        }

        struct Particle
        {
            public int Kind;
            /// <summary>
            /// Dec is life lost per second, with 0 treated as 1.6. R and Vr are used by rings; Vx
            /// and Vy move the other kinds, in units per 60 fps frame.
            /// </summary>
            public float X, Y, Vx, Vy, Life, Dec, Sz, Rot, R, Vr;
            public Color Col;
            public string Txt;
            public bool Glow;
        }
    }
}
