using System;
using System.Globalization;
using System.Linq;
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
using Buddies.Arena.Kit;
using Buddies.Arena.Moves;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Data;
using Buddies.Habitat.Live;
using UnityEngine;
using static Buddies.Arena.Fx.ArenaColors;

namespace Buddies.Arena.Director
{
    // The animated beats. A beat plays the moment the turn shown ended, on
    // the body it names. These are reactions to an outcome that already
    // happened, so none of them can change it.
    public sealed partial class BattleDirector
    {
        // A defender caught behind his defence. Summoned only when one is
        // out: the action stands on its own without.
        void GuardBeat(Beat b)
        {
            // A summon is checked before the V2 branch, so it plays in both paths.
            var d = F[b.Actor];
            if (d != null && d.HasSummon)
            {
                // The summon lasts as long as the defence does.
                float sp = Mathf.Max(Tune.react.holdGuard, 1f);
                d.SummonTimed(true, CloseRival, F[1 - b.Actor], sp * 0.45f, sp, SummonMove.Guard);
                // log the first few only
                if (_summons++ < 4)
                    Log("[ARENA-SPECIES] summon at the guard: side " + b.Actor + " defence (0.80, gone in " + sp.ToString("0.00", CultureInfo.InvariantCulture) + " s)");
            }
            // The cast first, then the dome rising around her, then the note.
            if (Fx.V2) { GuardBeatV2(b); return; }
            var f = F[b.Actor];
            Base(f, "guard");
            var gs = MoveCatalog.Of("Standard Guard", "guard", "Neutral");
            ScaleFor(gs);
            // The dome is raised under the move's scale; Pop is in finally so a failure in Raise
            // cannot leave the scale pushed.
            FxScale.Push(_mvSize, _mvCount, _mvLife);
            try
            {
                _guardDome[b.Actor] = Guard.Raise(Fx, f, 60f);
            }
            finally
            {
                FxScale.Pop();
            }
            _ctx = new MoveCtx
            {
                Fx = Fx, A = f, D = F[1 - b.Actor], Spec = gs,
                Slot = "guard", Element = "Neutral",
                Pal = PalOf(gs, ArenaColors.Neutral),
                Outcome = "", Power = Tune.Slot("guard").power,
            };
            _move = MoveFxLib.Create(gs.Identity);
            _move.X = _ctx;
            MoveCall(0, 0f);
            MoveCall(1, 0f);
            if (Cam != null) CamShot(Tune.Slot("guard").shot, b.Actor, 1 - b.Actor);
            Fx.Text.Spawn(f.HeadWorld + Vector3.up * 0.6f, "GUARD", PopKind.Status, Neutral.Main);
            // Each side's bar reads its own fields of the beat, Hp0/En0 for side 0 and Hp1/En1 for
            // side 1.
            SetBar(b.Actor, b.Actor == 0 ? b.Hp0 : b.Hp1, b.Actor == 0 ? b.En0 : b.En1, false);
            Feel("guard", b.Actor);
        }

        float CatalystBeat(Beat b)
        {
            var f = F[b.Actor];
            float len;
            Choreo clip = Clip(f, "catalyst", out len);
            var spec = MoveCatalog.OfCatalyst(b.Status);
            Color kind = Catalyst(b.Status);
            _ctx = new MoveCtx
            {
                Fx = Fx, A = f, D = F[1 - b.Actor], Spec = spec,
                Slot = "catalyst", Element = "Neutral",
                // the catalyst's own colour
                Pal = PalOf(spec, new Pal { Core = Color.Lerp(kind, Color.white, 0.6f), Main = kind, Deep = kind * 0.5f }),
                Outcome = "", Damage = b.Amount, Power = Tune.Slot("catalyst").power,
            };
            _move = MoveFxLib.Create(spec.Identity);
            _move.X = _ctx;
            ScaleFor(spec);
            MoveCall(0, 0f);
            // This is the body's own colour: it now fights in it.
            f.EyeColor = _ctx.Pal.Main;
            MoveCall(1, 0f);
            // the reset lands a beat after the cast
            _catalystRelease = ChoreoOn ? f.Until("release")
                : (clip.EventT("release", -1f) >= 0 ? clip.EventT("release", -1f) * len : -1f);
            string word = b.Status.ToUpperInvariant()
                + (b.Amount > 0 ? "  +" + b.Amount : "");
            Fx.Text.Spawn(f.HeadWorld + Vector3.up * 0.9f, word, PopKind.Callout, kind);
            if (Cam != null) CamShot(Tune.Slot("catalyst").shot, b.Actor, 1 - b.Actor);
            SetBar(b.Actor, b.Actor == 0 ? b.Hp0 : b.Hp1, b.Actor == 0 ? b.En0 : b.En1, false);
            Feel("catalyst", b.Actor);
            // The hold is the longer of the tuned floor and a fraction of the clip, so a short
            // clip is never cut early.
            return Mathf.Max(Tune.react.holdCatalyst, len * Tune.react.holdCatalystK);
        }

        // A move she cannot pay for.
        void FailBeat(Beat b)
        {
            if (Fx.V2) { FailBeatV2(b); return; }
            var f = F[b.Actor];
            Clip(f, "cast", out float len);
            // She reaches and the reach comes up comically short: no
            // hit frames, deliberately.
            f.Cue(FightCue.NoEnergy);
            Fx.Smoke(f.HandWorld(true), new Color(0.5f, 0.52f, 0.58f), 5, 0.5f, CloseRival);
            Fx.Sparks(f.HandWorld(true), Of(b.Element).Main, 6, 2.0f, Vector3.up, 1.6f, 0.1f, 0.35f);
            Fx.Text.Spawn(f.HeadWorld + Vector3.up * 0.7f, "NO ENERGY", PopKind.Status, Immune);
            Feel("fail", b.Actor);
        }

        // The trap the player set by guarding: the attack comes back.
        void RefractBeat(Beat b)
        {
            if (Fx.V2) { RefractBeatV2(b); return; }
            var att = F[b.Actor]; var victim = F[b.Target];
            Color c = Catalyst("refract");
            Fx.M.Beam(att.ChestWorld, victim.ChestWorld, c, Color.white, 0.35f, 0.35f, FxBlend.Add);
            for (int i = 0; i < 3; i++)
                Fx.M.Bolt(att.ChestWorld, victim.ChestWorld, Color.Lerp(c,
                    UnityEngine.Color.HSVToRGB(i / 3f, 0.6f, 1f), 0.5f), Color.white, 0.07f, 0.25f, 0, 0.18f);
            Fx.ImpactStar(victim.ChestWorld, c, 1.1f, 0.18f);
            Clip(victim, "hurt-light", out _);
            victim.Flash(c, 0.6f, 0.08f);
            victim.Cue(FightCue.HurtLight);
            HitStop(0.06f);
            Fx.Text.Spawn(victim.HeadWorld + Vector3.up * 0.4f, "-" + b.Amount, PopKind.Damage, c);
            Fx.Text.Spawn(att.HeadWorld + Vector3.up * 1.0f, "REFRACT", PopKind.Callout, c);
            // The bar belongs to the side that was hit, not to the one that guarded.
            SetBar(b.Target, b.Target == 0 ? b.Hp0 : b.Hp1, b.Target == 0 ? b.En0 : b.En1, true);
            Feel("refract", b.Target);
        }

        void ApplyBeat(Beat b)
        {
            if (Fx.V2) { ApplyBeatV2(b); return; }
            var f = F[b.Target];
            Color c = ArenaColors.Status(b.Status);
            string name = StatusName(b.Status);
            Fx.Text.Spawn(f.HeadWorld + Vector3.up * 1.2f, name, PopKind.Status, c);
            Fx.Motes(f.CenterWorld, c, 10, 1.6f, 0.6f, 0.14f, 0.6f, 0.5f);
            Fx.Shock(f.FeetWorld, c, 1.6f, 0.35f, true, 0.15f);
            // A persistent look for the status while it lasts, applied once.
            SyncStatusLooks(true);
            Feel("status", b.Target);
        }

        /// <summary>
        /// Unknown statuses fall back to their key in upper case, so a new status still shows a
        /// word.
        /// </summary>
        static string StatusName(string s) => s switch
        {
            "burn" => "BURNING", "freeze" => "FROZEN", "poison" => "POISONED",
            "stun" => "STUNNED", "shock" => "SHOCKED  ACC -",
            "void_drain" => "VOID DRAIN", "atk_up" => "ATK UP", "def_down" => "DEF DOWN",
            "jam" => "JAMMED  ACC -", _ => s.ToUpperInvariant(),
        };

        void HealBeat(Beat b)
        {
            if (Fx.V2) { HealBeatV2(b); return; }
            var f = F[b.Actor];
            Color c = Heal;
            Fx.Motes(f.CenterWorld, c, 16, 1.2f, 1.6f, 0.15f, 1.0f, 0.6f);
            Fx.M.Ring(f.FeetWorld + Vector3.up * (2.4f), Vector3.up, c, 0.9f, 0.9f, 0.55f,
                FxBlend.Add, 0.16f).OnTick = (s, k) =>
                {
                    // climb up around them
                    s.Pos = f.FeetWorld + Vector3.up * (2.4f * (1f - k));
                };
            Fx.Text.Spawn(f.HeadWorld + Vector3.up * 0.4f, "+" + b.Amount, PopKind.Heal, c);
            f.Flash(c, 0.35f, 0.30f);
            SetBar(b.Actor, b.Actor == 0 ? b.Hp0 : b.Hp1, b.Actor == 0 ? b.En0 : b.En1, false);
            Feel("heal", b.Actor);
        }

        void PassiveBeat(Beat b)
        {
            if (Fx.V2) { PassiveBeatV2(b); return; }
            var f = F[b.Actor];
            var info = Passives.ByKey(b.Status);
            string name = info != null ? info.Label : b.Status;
            switch (b.Status)
            {
                case "regen":
                    Fx.Motes(f.CenterWorld, ArenaColors.Heal, 10, 0.8f, 1.4f, 0.12f, 0.9f, 0.5f);
                    Fx.Text.Spawn(f.HeadWorld + Vector3.up * 0.3f, "+" + b.Amount, PopKind.Heal, ArenaColors.Heal); break;
                case "overclock":
                    Fx.Sparks(f.CenterWorld, ArenaColors.Energy, 8, 3f, Vector3.up, 1.4f, 0.08f, 0.35f);
                    Fx.Text.Spawn(f.HeadWorld + Vector3.up * 0.3f, "+" + b.Amount + " EN", PopKind.Energy, ArenaColors.Energy); break;
                case "lifesteal":
                    { // tendrils from the struck body into herself
                        // With no target on the beat, the opposite side is taken as the struck
                        // one.
                        var dvLs = b.Target >= 0 ? F[b.Target] : F[1 - b.Actor];
                        var tSpec = PSpec.Make(Spr.Heart, FxBlend.Add, Hex(0xFF80C0), Hex(0xFF3A8A), 0.16f, 0.10f, 1.2f, 1.5f);
                        Fx.P.Homing(dvLs.CenterWorld, 10, tSpec, f.Motion, Vector3.up * 1.2f, 9f, 0.5f);
                        Fx.Text.Spawn(f.HeadWorld + Vector3.up * 0.3f, "+" + b.Amount, PopKind.Heal, Hex(0xFF80C0));
                        break;
                    }
                case "laststand":
                    {
                        var dv = b.Target >= 0 ? F[b.Target] : F[1 - b.Actor];
                        // the cost lands on the body it was marked for
                        Fx.Flames(f.FeetWorld, Kinetic, 14, 2.5f, 0.4f, 0.5f, 0.6f, null, 2f);
                        Fx.Text.Spawn(dv.HeadWorld + Vector3.up * 0.6f, "-" + b.Amount, PopKind.Damage, Gold);
                        break;
                    }
                case "bulwark":
                    Fx.M.Glyph(f.CenterWorld, Spr.Hex, Hex(0x88AAFF), 0.5f, 0.45f, false, FxBlend.Add).R1 = 1.6f;
                    Fx.Text.Spawn(f.HeadWorld + Vector3.up * 0.3f, "+" + b.Amount, PopKind.Heal, Hex(0x88AAFF)); break;
                case "thorns":
                    { // a spark back along the way the hit came
                        var dv = b.Target >= 0 ? F[b.Target] : F[1 - b.Actor];
                        for (int i = 0; i < 8; i++)
                        {
                            // Eight chevrons spaced evenly around a 0.9 circle, 45 degrees apart,
                            // in the screen plane.
                            float a = i / 8f * Mathf.PI * 2f;
                            Fx.M.Glyph(f.CenterWorld + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * 0.9f,
                                Spr.Chevron, Hex(0xFF6644), 0.3f, 0.35f, false, FxBlend.Add);
                        }
                        Fx.M.Bolt(f.ChestWorld, dv.ChestWorld, Hex(0xFF6644), Color.white, 0.06f, 0.2f, 0, 0.2f);
                        Fx.Text.Spawn(dv.HeadWorld + Vector3.up * 0.4f, "-" + b.Amount, PopKind.Damage, Hex(0xFF6644));
                        break;
                    }
            }
            Fx.Text.Spawn(f.HeadWorld + Vector3.up * 1.35f, name, PopKind.Status, Hex(0x7CF0B0));
            // What a passive changed is a level: its outcome carries both, so
            // the two rings read them as the turn closes.
            SetBar(0, b.Hp0, b.En0, true);
            SetBar(1, b.Hp1, b.En1, true);
            Feel("passive", b.Actor);
        }

        void ExpireBeat(Beat b)
        {
            if (Fx.V2) { ExpireBeatV2(b); return; }
            var f = F[b.Actor];
            Color c = ArenaColors.Status(b.Status);
            Fx.Motes(f.CenterWorld, c, 6, 1.2f, 0.4f, 0.1f, 0.5f, 0.5f);
            // Drop the looks whose status has run out.
            SyncStatusLooks(true);
        }

        void KoBeat(Beat b)
        {
            if (Fx.V2) { KoBeatV2(b); return; }
            var att = F[b.Actor]; var dv = F[b.Target];
            var k = Tune.react;
            // The slow motion lasts 0.45 s longer than the tuned value, covering the flash and
            // burst below.
            SlowMo(k.koSlow, k.koSlowSec + 0.45f);
            if (Present != null) { Present.ImpactFrame(2); Present.Desaturate(0.45f); Present.Zoom(Fx.Uv(dv.CenterWorld), 0.22f, 0.12f); }
            if (Cam != null) { Cam.Go(Cam.Ko(b.Target)); Cam.Punch(k.koPunch); Cam.Trauma(k.koTrauma); }
            dv.Cue(FightCue.KoFall);
            Clip(dv, "ko", out _);
            // a hard flash over the strike, then the eruption of light
            dv.Flash(Color.white, 0.8f, 0.10f);
            // The burst is sized to the fallen body's growth; Pop sits in finally so an exception
            // cannot leave the scale stack pushed.
            FxScale.Push(GrowOf(b.Target));
            try
            {
            Fx.Shock(dv.CenterWorld, Lost, 3.2f, 0.5f);
            Fx.M.Orb(dv.CenterWorld, Hex(0x7FE8FF), Color.white, 0.2f, 0.95f, 1.6f);
            }
            finally
            {
                FxScale.Pop();
            }
            Fx.Text.ShowBanner("K.O.", null, Lost, 1.0f, 1.25f, true, 0.4f);
            Stage.Ring.Pulse(1f);
            ClearStatusLooksFor(b.Target);
            Feel("ko", b.Target);
            // The winner and time are kept for the round end that follows the knockout.
            _koWinner = b.Actor; _koAt = ArenaT;
        }

        // The body quits before the moves run out. It is shown like a KO,
        // but under its own name and in a muted colour.
        void YieldBeat(Beat b)
        {
            int d = b.Target;
            // A side outside 0..1 cannot be yielded, so the beat falls back to a plain KO of the
            // actor's foe.
            if (d < 0 || d > 1) { b.Target = 1 - b.Actor; KoBeat(b); return; }
            var f = F[d];
            YieldedSide = d;
            if (Cam != null) Cam.Go(Cam.Ko(d));
            if (Fx.V2)
            {
                // Fold the globe first so the way is clear, then sink.
                Guard.DropV2(d);
                _guardGlobe[d] = null;
            }
            else if (_guardDome[d] != null)
            {
                _guardDome[d].Kill();
                _guardDome[d] = null;
            }
            if (f != null)
            {
                Base(f, "lose");
                f.Cue(FightCue.RoundLost);
                FxScale.Push(f.Growth);
                try
                {
                    Fx.Motes(f.CenterWorld, YieldInk, 10, 0.9f, 0.8f, 0.08f, 0.9f, 0.4f);
                }
                finally
                {
                    FxScale.Pop();
                }
            }
            Fx.Text.ShowBanner(BuddyName.Upper(E[d]) + " YIELDS", "IT GIVES UP - NO KNOCKOUT",
                YieldInk, 1.1f, 0.8f, false, 0.4f);
            ClearStatusLooksFor(d);
            Feel("yield", d);
            // Winner and time are stored just as a KO stores them, so the round end follows the
            // same path.
            _koWinner = b.Actor; _koAt = ArenaT;
        }

        void RoundOver(int winner)
        {
            if (Present != null) Present.Desaturate(0f);
            // The plan decides what comes next and may settle the winner, so everything below uses
            // its Winner, not the argument.
            _nx = Plan.OnEnd(winner, St);
            int resolved = _nx.Winner;
            Nov.RoundEnd(resolved, St);
            for (int i = 0; i < 2; i++)
            {
                if (resolved < 0) Base(F[i], "stance");
                else if (i == resolved) Base(F[i], "win");
                else if (F[i].Base != "ko") Base(F[i], "lose");
                if (resolved >= 0)
                    F[i].Cue(i == resolved ? FightCue.RoundWon : FightCue.RoundLost);
            }
            // The fight was seen from a chosen viewer's corner; the reading
            // is theirs: the round is theirs or not.
            int res = resolved < 0 ? -1 : (Viewer == 1 ? 1 - resolved : resolved);
            Color rc = res < 0 ? Draw : (res == 0 ? Won : Lost);
            // Seen from the far corner the words are mirrored; the plan
            // itself is unchanged. A result with a bout to follow goes up
            // a little later.
            bool hasNext = resolved >= 0 && (_nx.Kind == NextKind.Over ? Plan.Result >= 0 : resolved != MineSide);
            Fx.Text.ShowBanner(Viewer == 1 ? MirrorLabel(_nx.Label) : _nx.Label,
                Viewer == 1 ? MirrorSub(_nx.Sub) : _nx.Sub, rc, 1.2f, 0.9f, false,
                hasNext ? 0.68f : 0.4f);
            if (Cam != null && resolved >= 0) Cam.Go(Cam.Win(resolved));
            Feel(res < 0 ? "round-draw" : res == 0 ? "round-won" : "round-lost", resolved);
            _roundWinner = resolved;
            if (_nx.Kind == NextKind.Over)
            {
                MatchResult = Plan.Result;
                Phase = Phase.MatchEnd; _phaseT = 0;
                // The match result is flipped for a viewer on side 1, like the round result above;
                // a draw (-1) stays as it is.
                int mr = Viewer == 1 && MatchResult >= 0 ? 1 - MatchResult : MatchResult;
                Feel(mr < 0 ? "match-draw" : mr == 0 ? "match-won" : "match-lost", MatchResult);
                Log("[ARENA] " + Plan.Def.Key + " over: " + Plan.ResultWord + " (" + Plan.Detail() + ")");
                BeginEndShow();
                // A finished match starts the end show and skips the round transition below.
                return;
            }
            Phase = Phase.Transition; _phaseT = 0;
            RoundCloseUp(resolved);
            TransitionBegin();
        }

        // Words about "who" survive the mirror: a round banner reads "X WON",
        // and seen from the far corner the subject changes and the verb with
        // it. Labels without either word pass through untouched.
        static string MirrorLabel(string label)
        {
            if (label == null) return label;
            // A label ending in " WON" becomes "... LOST" for the far corner, e.g. "RED WON" (7
            // chars) keeps "RED" and reads "RED LOST".
            if (label.EndsWith(" WON")) return label.Substring(0, label.Length - 4) + " LOST";
            // Checked after " WON", so a label can flip only once; labels with neither ending come
            // back unchanged.
            if (label.EndsWith(" LOST")) return label.Substring(0, label.Length - 5) + " WON";
            return label;
        }

        // Per-side advice swaps the word before the dash with the single
        // word after it; anything else passes through.
        static string MirrorSub(string sub)
        {
            if (sub == null) return sub;
            // Ordinal search, so the dash is found the same way under every culture.
            int s = sub.IndexOf(" - ", StringComparison.Ordinal);
            // No dash, or a dash at the very start, leaves nothing to swap, so the text passes
            // through.
            if (s <= 0) return sub;
            // The subject is the single word just before the dash: for "GO ON BLUE - RED", lead is
            // "GO ON " and who is "BLUE".
            int b = sub.LastIndexOf(' ', s - 1);
            string lead = b >= 0 ? sub.Substring(0, b + 1) : "";
            string who = sub.Substring(lead.Length, s - lead.Length);
            // The 3 skips the " - " itself, so rest starts right after it.
            string rest = sub.Substring(s + 3);
            // only one word may follow the dash; plain advice passes through
            if (rest.IndexOf(' ') >= 0) return sub;
            // The same example comes back as "GO ON RED - BLUE".
            return lead + rest + " - " + who;
        }

        void MatchEndTick(float dt)
        {
            if (EndShowTick()) return;
            if (Cam != null && MatchResult >= 0) Cam.Go(Cam.WinResult(MatchResult));
        }

        void ReadyPoses()
        {
            if (Fx.V2) { ReadyPosesV2(); return; }
            for (int i = 0; i < 2; i++)
            {
                bool g = St.Participants[i].Guarding;
                // Entering the guard pose waits for choreography; leaving it below does not.
                if (g && F[i].Base != "guard" && ChoreoOn) F[i].SetBase("guard");
                if (!g && F[i].Base == "guard")
                {
                    F[i].SetBase("stance");
                    // The dome has done its job once the defence is spent.
                    if (_guardDome[i] != null && _guardDome[i].Alive)
                        _guardDome[i].Life = _guardDome[i].Age + 0.25f;
                    _guardDome[i] = null;
                }
            }
            // -1 means no unphase is pending; the flag is reset once the time has passed.
            if (_unphaseAt > 0 && ArenaT > _unphaseAt)
            {
                F[0].Phased = F[1].Phased = false;
                _unphaseAt = -1f;
            }
        }

        // ------------------------------------------------------------------
        // Ultimate cut-in
        // ------------------------------------------------------------------

        void UltBegin(Beat b, float dur, string shot)
        {
            if (Fx.V2) { UltBeginV2(b, dur, shot); return; }
            _ultSide = b.Actor; _ultT = 0f;
            // Set.Add is true only for the first cast of a move name; a missing name counts as
            // "?".
            bool firstTime = _ultSeen.Add(b.Move ?? "?");
            _ultLong = firstTime ? 0.62f : 0.30f;
            var f = F[b.Actor];
            // A first cast is held longer; a repeat only reminds.
            if (shot == "cutin") { Cam.Go(Cam.CutIn(b.Actor), true); f.LookAtCamera = true; }
            else CamShot(shot, b.Actor, b.Target);
            // The screen edges close in and the word hits.
            if (Present != null)
            {
                Present.SpeedLines(Fx.Uv(f.HeadWorld), 1.00f, _ultLong + 0.2f);
                Present.Vignette(UnityEngine.Color.black, 0.45f);
            }
            // A tuned move may recolour the banner to its own colour.
            var pt = _ctx != null ? Tune.Move(_ctx.Spec.Identity) : null;
            var ultCol = pt != null && pt.recolor ? _ctx.Pal.Main : Of(b.Element).Main;
            Fx.Text.ShowBanner((b.Move ?? "ULTIMATE").ToUpperInvariant(),
                firstTime ? "ULTIMATE" : null, ultCol, _ultLong + 0.35f, 0.9f, false,
                // landscape shows the banner later than portrait
                Cam != null && Cam.Landscape ? 0.7f : 0.4f);
            Feel("ult-cutin", b.Actor);
        }

        void UltTick(float real, float dt)
        {
            _ultT += dt;
            var f = F[_ultSide];
            // LookAtCamera is set only for the "cutin" shot, so other shots never pull back here.
            if (_ultT > _ultLong && f.LookAtCamera)
            {
                f.LookAtCamera = false;
                // pulls back a beat after the shout
                if (Cam != null) Cam.Go(Cam.UltWide(_ultSide), true);
            }
            // Once the impact lands the vignette is released and _ultT is set to -1, so this fires
            // once per cut-in.
            if (_fImpact && _ultT > 0)
            {
                // the effect landed: the edges let go
                if (Present != null) Present.Vignette(UnityEngine.Color.black, 0f);
                _ultT = -1f;
            }
        }

        void ClearStatusLooks()
        {
            for (int i = 0; i < 2; i++) ClearStatusLooksFor(i);
        }

        void ClearStatusLooksFor(int i)
        {
            // The V2 looks are cleared too, but the plain flags and tint below are reset in both
            // paths.
            if (Fx.V2) ClearStatusLooksV2(i);
            for (int k = 0; k < StatusOrder.Length; k++)
            {
                _look[i, k] = false;
                if (_lookShape[i, k] != null) { _lookShape[i, k].Kill(); _lookShape[i, k] = null; }
            }
            if (F[i] != null)
            {
                F[i].Frozen = F[i].Stunned = F[i].Shocked = F[i].Poisoned = F[i].Burning = F[i].Jammed = false;
                F[i].Tint(Color.black, 0f);
                Fx.P.KillOrbit(F[i].Motion, StunOrbitAt);
            }
        }

        void SyncStatusLooks(bool cue = false)
        {
            if (Fx.V2) { SyncStatusLooksV2(cue); return; }
            if (St == null) return;
            for (int i = 0; i < 2; i++)
            {
                var p = St.Participants[i];
                var f = F[i];
                for (int k = 0; k < StatusOrder.Length; k++)
                {
                    // A status is never shown on a body with no HP left.
                    bool on = StatusEffects.Has(p, StatusOrder[k]) && p.CurrentHp > 0;
                    // Only changes are acted on, so a look is built once and not rebuilt every
                    // sync.
                    if (on == _look[i, k]) continue;
                    _look[i, k] = on;
                    if (cue) CueStatus(f, StatusOrder[k], on);
                    if (_lookShape[i, k] != null) { _lookShape[i, k].Kill(); _lookShape[i, k] = null; }
                    if (StatusOrder[k] == "stun") Fx.P.KillOrbit(f.Motion, StunOrbitAt);
                    if (!on) continue;
                    switch (StatusOrder[k])
                    {
                        case "freeze":
                        {
                            var sh = Fx.M.Shell(f.FeetWorld + Vector3.up * 0.55f,
                                ArenaColors.Cryo.Main, ArenaColors.Cryo.Core, 1.05f, 0.75f, 600f);
                            sh.A0 = 0.55f; sh.Follow = f.Motion; sh.FollowOffset = Vector3.up * 0.55f;
                            _lookShape[i, k] = sh;
                            break;
                        }
                        case "def_down":
                        {
                            var g = Fx.M.Glyph(f.HeadWorld + Vector3.up * 0.9f, Spr.Cracked,
                                ArenaColors.Status("def_down"), 0.5f, 600f);
                            g.Follow = f.Motion; g.FollowOffset = Vector3.up * 3.3f; g.A0 = 0.85f;
                            _lookShape[i, k] = g;
                            break;
                        }
                        case "stun":
                        {
                            var sp = PSpec.Make(Spr.StarPt, FxBlend.Add,
                                ArenaColors.Status("stun"), ArenaColors.Status("stun"), 0.28f, 0.28f, 600f, 0f);
                            // The stun orbit is not stored in _lookShape: the lines above and
                            // ClearStatusLooksFor end it by its centre and offset.
                            Fx.P.Orbiting(f.Motion, StunOrbitAt, 3, sp, 0.55f, 4.5f);
                            break;
                        }
                    }
                }
                // These indices must match the positions in StatusOrder: burn 0, freeze 1, poison
                // 2, stun 3, shock 4, jam 8.
                f.Frozen = _look[i, 1];
                f.Stunned = _look[i, 3];
                f.Shocked = _look[i, 4];
                f.Poisoned = _look[i, 2];
                f.Burning = _look[i, 0];
                f.Jammed = _look[i, 8];
                // a damage-over-time also tints the body faintly while it runs
                Color dot = f.Burning ? ArenaColors.Status("burn")
                    : f.Frozen ? ArenaColors.Status("freeze")
                    : f.Poisoned ? ArenaColors.Status("poison") : Color.black;
                f.Tint(dot * 0.5f, (f.Burning || f.Frozen || f.Poisoned) ? 0.35f : 0f);
            }
        }
    }
}
