using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Buddies.Body;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Habitat.Stage;
using Buddies.UI;
using UIKitStyled = Buddies.UI.UIKit;
using Buddies.Cards.Life;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen
    {
        // ---- the world kept turning while the habitat was shut ------------------
        //
        // With LIVE ON the vale is advanced for the real hours away, ON A WORKER
        // THREAD BEHIND A PROGRESS CARD -- never inside a frame, never on the main thread.
        // The cap is 10,800 ticks = 1 h of vale life.
        public const long CATCHUP_CAP = 10800L;

        private volatile bool _catchBusy;
        private volatile bool _catchStop;
        private bool _catchPending;
        private long _catchOwed;
        private long _catchDone;
        private string _catchErr;
        private float _catchT0;
        private WildAway.Before _awayBefore;
        private List<string> _awayLines;
        private Func<Sim, string> _awayNames;

        private static int AwayMode()
        {
            return PS("vale_away", "open") == "open" ? 1 : 0;
        }
        private static void SetAwayMode(int m)
        {
            PSet("vale_away", m == 1 ? "open" : "live");
        }

        // start the catch-up: drain + flush on the main thread (the loop must be idle), then
        // hand the dt loop to a worker behind Frozen. Returns true when a catch-up is running.
        private bool StartCatchUp(double awaySecs, string why)
        {
            if (_run == null || _showcase || _catchBusy || _catchPending || !(awaySecs > 0)) return false;
            // Owed ticks come from the away mode, whole seconds away, 3 ticks per second and the
            // cap; for example, 2 h away gives 21,600 ticks, which the cap cuts to 10,800.
            long owed = WildAway.Owed(AwayMode(), (long)awaySecs, 3, CATCHUP_CAP);
            if (owed <= 0) return false;

            // The order matters: the pending save is joined, the backlog flushed and the baseline
            // snapped before Frozen is set, while the loop is still idle on this thread.
            JoinSave();                                  // no stale save lands after the catch-up
            _run.Flush();                                // pop the backlog BEFORE the snapshot baseline
            _awayBefore = WildAway.Snap(_run.Vale);
            _awayEvents.Clear();
            _run.Collect = _awayEvents;
            _catchOwed = owed;
            // Reset atomically because the card and the finish read this counter while the worker
            // writes it.
            Interlocked.Exchange(ref _catchDone, 0);
            _catchStop = false;
            _catchErr = null;
            _catchT0 = Time.realtimeSinceStartup;
            _run.Deferring = true;                       // handlers run after the whole catch-up
            _run.Frozen = true;                          // a worker owns the sim until done
            _catchBusy = true;
            _catchPending = true;
            // The worker captures these locals, so it keeps the same run and target even if the
            // fields change afterwards.
            var rr = _run;
            long target = owed;
            UnityEngine.Debug.Log("[VALE] LIVE ON: catching up " + owed + " ticks (" + why
                + ", " + awaySecs.ToString("0") + " s away, cap " + CATCHUP_CAP + ") on a worker -- from vale tick "
                + rr.Vale.Tick);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The worker reads the stop flag through a Volatile read and publishes progress
                // through a Volatile write, so the main thread and the card see current values
                // without a lock.
                try { rr.CatchUp(target, () => Volatile.Read(ref _catchStop), i => Volatile.Write(ref _catchDone, i)); }
                catch (Exception e) { _catchErr = e.ToString(); }
                finally { _catchBusy = false; }
            });
            return true;
        }

        // the main-thread tail: drain the worker's events, then report + save once.
        private bool CatchUpFrame()
        {
            // While the worker runs, the sim stays Frozen and nothing else may touch it; returning
            // true tells the caller the frame is still owned by the catch-up.
            if (_catchBusy) return true;
            if (_catchPending) FinishCatchUp();
            return false;
        }

        private void FinishCatchUp()
        {
            // Runs at most once per catch-up, and only after the worker has cleared _catchBusy, so
            // the flush below never races the worker.
            if (!_catchPending || _catchBusy || _run == null) return;
            // Cleared first so a throwing handler further down cannot cause a second finish on the
            // next frame.
            _catchPending = false;
            _run.Deferring = false;
            _run.Frozen = false;
            int popped = 0;
            MomentsQuiet();                              // grown/named noise stays across the whole catch-up
            // A failing handler is logged and the tail goes on, so Collect is still reset and the
            // save still happens.
            try { popped = _run.FlushDeferred(); }
            catch (Exception e) { UnityEngine.Debug.LogError("[VALE] catch-up: an event's handler failed: " + e); }
            _run.Collect = null;
            long done = Interlocked.Read(ref _catchDone);
            if (_catchErr != null)
            {
                UnityEngine.Debug.LogError("[VALE] CATCH-UP FAILED after " + done + " ticks: " + _catchErr);
                Banner("THE VALE STOPPED CATCHING UP - " + _catchErr);
            }
            UnityEngine.Debug.Log("[VALE] LIVE ON: caught up " + done + " of " + _catchOwed
                + " ticks in " + ((Time.realtimeSinceStartup - _catchT0) * 1000f).ToString("0") + " ms, " + popped
                + " events, now vale tick " + _run.Vale.Tick);
            if (_awayNames == null) _awayNames = AwayName;
            // The report compares against the snapshot taken before the first tick; with zero
            // ticks done there is nothing to report and nothing to save.
            if (done > 0) _awayLines = WildAway.Report(_run.Vale, _awayBefore, _awayEvents, _awayNames);
            _awayEvents.Clear();
            if (done > 0) Save("caught up", false);
        }

        // leaving mid-catch-up STOPS it (never blocks the scene change for long): join up to
        // 30 s, then pop whatever the worker managed so no event is ever lost silently.
        private void StopCatchUp()
        {
            if (!_catchBusy && !_catchPending) return;
            _catchStop = true;
            var sw = Stopwatch.StartNew();
            while (_catchBusy && sw.ElapsedMilliseconds < 30000) Thread.Sleep(4);
            if (_catchBusy)
            {
                // Returning leaves Frozen and Deferring set and _catchPending true, so the
                // deferred events stay queued instead of being flushed under a live worker.
                UnityEngine.Debug.LogError("[VALE] the catch-up did not stop in 30 s -- the vale is left held");
                return;
            }
            FinishCatchUp();
        }

        // lowest generation (counted from 1) among the living residents;
        // 0 while nothing living is in the vale.
        private int EldestGen()
        {
            // int.MaxValue stands for "nothing living found" and is turned into 0 on return.
            int best = int.MaxValue;
            for (int i = 0; i < _run.Residents.Count; i++)
            {
                var sm = _run.Residents[i].Sim;
                if (sm == null || !sm.Alive) continue;
                // A Sim without a Diploid counts as generation 1.
                int g = (sm.Diploid != null ? sm.Diploid.Generation : 0) + 1;
                if (g < best) best = g;
            }
            return best == int.MaxValue ? 0 : best;
        }

        // a Sim's name for the report: the current resident's shown name, or null
        // when the Sim is not among the residents.
        private string AwayName(Sim s)
        {
            if (_run == null || s == null) return null;
            for (int i = 0; i < _run.Residents.Count; i++)
                if (_run.Residents[i].Sim == s) return _run.Residents[i].Shown;
            return null;
        }

        // ---- the progress card (immediate mode) --------------------------------
        private bool CatchUpGui()
        {
            if (!_catchBusy && !_catchPending) return false;
            var pal = ArchiveTheme.P;
            float s = UIKitStyled.Scale;
            float w = Mathf.Min(Screen.width - 32f * s, 520f * s);
            float h = 210f * s;
            var card = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            UIKitStyled.DrawPanel(card, A(pal.Surface, 0.97f), pal.Border, 12f, 2.5f, 0f, 3f);
            float x = card.x + 16f * s; float cw = card.width - 32f * s;
            float head = UIKitStyled.LineH(UIKitStyled.H2);
            FitLine(new Rect(x, card.y + 14f * s, cw, head), "THE VALE IS CATCHING UP",
                UIKitStyled.Colored(UIKitStyled.H2, pal.Teal));
            long done = Interlocked.Read(ref _catchDone);
            // With nothing owed the bar shows full rather than dividing by zero.
            float f = _catchOwed > 0 ? Mathf.Clamp01(done / (float)_catchOwed) : 1f;
            var sub = UIKitStyled.Colored(UIKitStyled.Small, pal.Dim);
            sub.wordWrap = true;
            UIKitStyled.Label(new Rect(x, card.y + 22f * s + head, cw, 48f * s),
                "time went on while you were away (LIVE ON). "
                + Mathf.RoundToInt(f * 100f) + "% -- about "
                + Mathf.CeilToInt((_catchOwed - done) / 3f / 60f) + " vale-minutes left.", sub);
            var bar = new Rect(x, card.y + 78f * s + head, cw, 10f * s);
            UIKitStyled.DrawPanel(bar, A(pal.Deep, 0.9f), pal.Border, 5f, 1.5f);
            if (f > 0f) UIKitStyled.DrawPanel(new Rect(bar.x, bar.y, bar.width * f, bar.height), pal.Teal, pal.Teal, 5f);
            if (UIKitStyled.FitButton(new Rect(x, card.yMax - 52f * s, cw, 40f * s), "WATCH FROM HERE",
                UIKitStyled.Btn))
            {
                // Only asks the worker to stop; the card stays up until the worker exits and
                // CatchUpFrame finishes.
                _catchStop = true;               // leave it where it is
            }
            return true;
        }
    }
}
