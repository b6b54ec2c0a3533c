using System;
using System.Collections.Generic;
using System.IO;
using Buddies.Arena.Director;
using Buddies.Arena.Kit;
using Buddies.Body;
using Buddies.Evolution.Pixels;
using Buddies.Evolution.Traits;
using Buddies.Habitat.Kit;
using UnityEngine;

namespace Buddies.Arena
{
    /// <summary>
    /// The arena's bench, for the style lab's MOVES station: the arena rig with two fighters, ONE
    /// exchange staged at a time (BenchStaging finds the battle whose engine turn gives the picked
    /// outcome) and played by the director one step at a time (BenchStage, then the attacker's
    /// turn), once or in a loop. The layers switch the presentation's parts off one by one.
    /// </summary>
    public sealed class ArenaBench : IDisposable
    {
        /// <summary>A move the bench can stage in a slot.</summary>
        public struct Pick
        {
            public string Name, Label, Element, Identity;
            /// <summary>The attacker's own move in this slot.</summary>
            public bool Own;
        }

        const string SOUL = "ARENA_BENCH";
        /// <summary>How long a knockout's fall is shown before the exchange rests (real seconds).</summary>
        const float KO_HOLD = 2.5f;

        public MoveTune Tune;
        public Entity Attacker { get; private set; }
        public Entity Defender { get; private set; }
        public string SeedA { get; private set; }
        public string SeedB { get; private set; }
        public string BattleId { get; private set; }
        /// <summary>What the staged battle changed on its fighters' copies, or null.</summary>
        public string CopyNote { get; private set; }
        public string Status { get; private set; }
        public bool Staged { get; private set; }
        public string StagedSlot { get; private set; }
        public string StagedMove { get; private set; }
        public string StagedOutcome { get; private set; }
        public bool Loop, Paused;
        public float Speed = 1f;
        public bool ShowChoreo = true, ShowParticles = true, ShowShapes = true, ShowScreen = true, ShowCamera = true, ShowText = true;

        readonly Transform _root;
        readonly ValeKits _kits;
        readonly PartsKit _kit;
        readonly BuddyTuneFile _buddy;
        string _theme;
        float _tod;
        ArenaRig _rig;
        BenchStaging.Recipe _recipe;
        bool _playing;
        float _doneT;
        readonly Dictionary<string, List<Pick>> _moves = new Dictionary<string, List<Pick>>();

        ArenaBench(Transform root, ValeKits kits, PartsKit kit, BuddyTuneFile buddy, string theme, float tod, MoveTune tune)
        {
            _root = root; _kits = kits; _kit = kit; _buddy = buddy; _theme = theme; _tod = tod;
            Tune = tune ?? MoveTune.Defaults();
        }

        public static string[] Slots => MoveTune.SLOTS;

        /// <summary>The outcomes a slot can be staged for: a self-targeting slot only acts on itself.</summary>
        public static string[] OutcomesFor(string slot)
        {
            return slot == "guard" || slot == "catalyst" ? new[] { "self" } : BenchStaging.Outcomes;
        }

        /// <summary>The bench's two stock buddies: a 64-hex seed for each side.</summary>
        public static string DefaultSeed(string side)
        {
            return Buddies.Evolution.Organism.JsNum.Sha256Hex("BUDDIES_ARENA_BENCH|" + side);
        }

        /// <summary>The arena's content as the arena screen reads it: the vale kits off StreamingAssets
        /// (a kit that fails its pin only warns, as there), and the buddy kit already loaded, if any.</summary>
        public static bool LoadContent(out ValeKits kits, out PartsKit kit, out string why)
        {
            var problems = new List<string>();
            kits = ValeContent.LoadKits(Path.Combine(Application.streamingAssetsPath, ValeContent.StreamingFolder), problems);
            kit = PartsKit.Cached;
            why = null;
            if (kits == null || kits.Vale == null || kits.Vale.Pieces.Count == 0)
            {
                why = "THE ARENA CONTENT DID NOT LOAD: " + string.Join(" | ", problems.ToArray());
                kits = null;
                return false;
            }
            foreach (string w in problems) Debug.LogWarning("[ARENA-BENCH] " + w);
            return true;
        }

        /// <summary>The bench on its stock fighters, standing ready; null with the why when the rig did not build.</summary>
        public static ArenaBench Create(Transform root, ValeKits kits, PartsKit kit, BuddyTuneFile buddy,
            string theme, float tod, MoveTune tune, out string why)
        {
            why = null;
            var b = new ArenaBench(root, kits, kit, buddy, theme, tod, tune);
            try
            {
                b.SeedA = DefaultSeed("A");
                b.SeedB = DefaultSeed("B");
                b.Attacker = Entity.GenerateComplexEntity(b.SeedA);
                b.Defender = Entity.GenerateComplexEntity(b.SeedB);
                b.Build();
            }
            catch (Exception e)
            {
                why = e.GetType().Name + ": " + e.Message;
                b.Dispose();
                return null;
            }
            return b;
        }

        void Build()
        {
            _rig = ArenaRig.Build(_root, _root.gameObject, _kits, _kit, _buddy, _theme, _tod,
                Attacker, TraitsFor.Compute(SeedA), 0.35f, Defender, TraitsFor.Compute(SeedB), 0.35f,
                SOUL, "BENCH", 1, Tune);
            // the bench hears the arena from its own eye
            _rig.MainCam.gameObject.AddComponent<AudioListener>();
            Rest();
        }

        public void ApplyTune() { if (_rig != null) _rig.ApplyTune(Tune); }

        public bool SetFighters(string seedA, string seedB, out string why)
        {
            why = null;
            if (string.IsNullOrEmpty(seedA) || string.IsNullOrEmpty(seedB)) { why = "two seeds are needed"; return false; }
            Entity a = Entity.GenerateComplexEntity(seedA), d = Entity.GenerateComplexEntity(seedB);
            SeedA = seedA; SeedB = seedB; Attacker = a; Defender = d;
            _moves.Clear();
            _recipe = null; Staged = false; CopyNote = null; BattleId = null;
            _rig.SetFighters(a, TraitsFor.Compute(seedA), 0.35f, d, TraitsFor.Compute(seedB), 0.35f);
            Rest();
            return true;
        }

        /// <summary>The moves a slot offers: the attacker's own card first, then every named move with
        /// its own effect and the generic move of each element (a lab copy of the attacker carries
        /// them); a catalyst slot offers every channel, a guard slot the guard.</summary>
        public IReadOnlyList<Pick> MovesFor(string slot)
        {
            if (_moves.TryGetValue(slot ?? "", out List<Pick> l)) return l;
            l = new List<Pick>();
            if (Attacker != null)
            {
                if (slot == "catalyst")
                {
                    string own = Battle.CatalystCategory(Attacker.Classification);
                    foreach (string c in MoveCatalog.Catalysts)
                    {
                        MoveSpec s = MoveCatalog.OfCatalyst(c);
                        l.Add(new Pick { Name = c, Label = s.Name, Element = s.Element, Identity = s.Identity, Own = c == own });
                    }
                }
                else if (slot == "guard")
                {
                    MoveSpec s = MoveCatalog.Of("Standard Guard", slot, "Neutral");
                    Move g = Attacker.Moves.Guard;
                    l.Add(new Pick { Name = s.Name, Label = g != null ? g.Name : s.Name, Element = s.Element, Identity = s.Identity, Own = true });
                }
                else if (Attacker.Moves.Get(slot) != null)
                {
                    Move mv = Attacker.Moves.Get(slot);
                    MoveSpec own = MoveCatalog.Of(mv.Name, slot, mv.Element);
                    l.Add(new Pick { Name = mv.Name, Label = mv.Name, Element = own.Element, Identity = own.Identity, Own = true });
                    foreach (MoveSpec s in MoveCatalog.Named)
                        if (s.Name != mv.Name && s.Name != "Standard Guard")
                            l.Add(new Pick { Name = s.Name, Label = s.Name, Element = s.Element, Identity = s.Identity });
                    foreach (string e in MoveTune.ELEMS)
                    {
                        MoveSpec s = MoveCatalog.Of("Generic " + e, slot, e);
                        l.Add(new Pick { Name = s.Name, Label = s.Name, Element = e, Identity = s.Identity });
                    }
                }
            }
            _moves[slot ?? ""] = l;
            return l;
        }

        /// <summary>Stage one exchange: the battle whose engine turn gives the outcome, its fighters
        /// standing ready for it. False with the why when the engine gives none.</summary>
        public bool Stage(string slot, string move, string outcome, out string why)
        {
            BenchStaging.Recipe r = BenchStaging.Find(Attacker, Defender, slot, move, outcome, BenchStaging.SEARCH, out why);
            if (r == null) return false;
            _recipe = r;
            Staged = true;
            StagedSlot = r.Slot; StagedMove = r.Move; StagedOutcome = r.Outcome;
            BattleId = r.Id;
            CopyNote = r.Note;
            Rest();
            Status = "staged: " + r.Slot + " / " + r.Move + " -> " + r.Outcome.ToUpperInvariant();
            return true;
        }

        /// <summary>Play the staged exchange from its start.</summary>
        public void Play()
        {
            if (_rig == null || _recipe == null) return;
            Fresh();
            _rig.Dir.DevTurn(_recipe.Slot);
            _playing = true;
            _doneT = 0f;
            Status = "playing: " + StagedSlot + " / " + StagedMove + " -> " + StagedOutcome.ToUpperInvariant();
        }

        public void Stop()
        {
            if (_rig == null) return;
            _rig.Fx.Clear();
            Rest();
        }

        /// <summary>One frame forward (the caller pauses first).</summary>
        public void Step()
        {
            if (_rig == null) return;
            Frame(1f / 60f);
        }

        public void Tick(float dt)
        {
            if (_rig == null) return;
            Frame(Paused ? 0f : dt * Speed);
        }

        /// <summary>Rebuild the arena on another turf or time of day: the fighters and the stage stay.</summary>
        public void SetScene(string theme, float tod)
        {
            _theme = theme; _tod = tod;
            if (_rig != null) _rig.Dispose();
            _rig = null;
            _playing = false;
            Build();
        }

        public byte[] SnapshotPng() { return _rig != null && _rig.Present != null ? _rig.Present.SnapshotPng() : null; }

        public Rect Viewport
        {
            get { return _rig != null ? _rig.View.Viewport : new Rect(0f, 0f, 1f, 1f); }
            set { if (_rig != null) _rig.View.Viewport = value; }
        }

        /// <summary>The damage and outcome pops over the arena's viewport (call from OnGUI).</summary>
        public void DrawText()
        {
            if (_rig == null) return;
            Rect vp = _rig.View.Viewport;
            float sw = Screen.width, sh = Screen.height;
            Matrix4x4 m = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            _rig.Fx.Text.View = new Rect(vp.x * sw, (1f - vp.yMax) * sh, vp.width * sw, vp.height * sh);
            _rig.Fx.Text.Draw(_rig.MainCam, 1f);
            GUI.matrix = m;
        }

        void Frame(float real)
        {
            Layers();
            _rig.Frame(real);
            if (!_playing) return;
            BattleDirector d = _rig.Dir;
            if (d.TurnsPlayed == 0 || d.Phase == Phase.Playing) return;
            // The exchange is over: the rival would answer next, so the bench rests (or plays it
            // again) now; a knockout's fall is shown first.
            _doneT += real;
            bool ko = d.Phase != Phase.AwaitInput && d.Phase != Phase.Think;
            if (ko && _doneT < KO_HOLD) return;
            if (Loop) { Play(); return; }
            Rest();
            Status = "played: " + StagedSlot + " / " + StagedMove + " -> " + StagedOutcome.ToUpperInvariant() + " (PLAY again)";
        }

        /// <summary>The fighters stand ready for the staged exchange (or a plain one), nothing playing.</summary>
        void Rest()
        {
            _playing = false;
            Fresh();
            Status = "";
        }

        void Fresh()
        {
            BattleState st = _recipe != null ? BenchStaging.MakeState(_recipe, _recipe.Id)
                : Battle.InitBattle(Attacker, Defender, SOUL, 1, "BENCH", BattleRules.Deferred);
            _rig.Dir.BattleId = _recipe != null ? _recipe.Id : "BENCH";
            _rig.Dir.BenchStage(st);
        }

        void Layers()
        {
            _rig.Dir.ChoreoOn = ShowChoreo;
            _rig.Fx.P.Hidden = !ShowParticles;
            _rig.Fx.M.Hidden = !ShowShapes;
            if (_rig.Fx.X2 != null) { _rig.Fx.X2.P.Hidden = !ShowParticles; _rig.Fx.X2.M.Hidden = !ShowShapes; }
            _rig.Present.Muted = !ShowScreen;
            _rig.Cam.Hold = !ShowCamera;
            _rig.Fx.Text.Hidden = !ShowText;
        }

        public void Dispose()
        {
            if (_rig != null) _rig.Dispose();
            _rig = null;
        }
    }
}
