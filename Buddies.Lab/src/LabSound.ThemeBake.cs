/*
 * Resets recipes to their code defaults, auditions recipes and shipped clips, and bakes the whole
 * theme to disk. An audition copies the theme and recipes into an AudJob, renders it on a
 * thread-pool worker (RunAud), and ThemeUpdate later plays each finished buffer through one hidden
 * AudioSource. _audGen stamps each job, so a stop discards renders that are still in flight.
 * _audClips and _audEnd are parallel lists that track clips until their playback ends. A bake has
 * two phases: BakeTheme queues RunBake to write WAVs and a bake.json into the theme's folder, then
 * TickBake starts the Python ship tool and hands its result to AfterThemeBake.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using Buddies.Scan;
using Buddies.Body.Kit;
using Buddies.Scan.Theme;

namespace Buddies.Lab
{
    // The sound lab: every game sound, recipe by recipe, rebuilt live.
    internal sealed partial class LabSound : IPresetHost
    {
        /// <summary>
        /// Replaces the edited recipe with a copy of the code's recipe of the same id, in the same
        /// list slot and under the same key. If the code has no recipe for that id, nothing
        /// changes. The copy keeps later edits off the object CodeRecipe returned.
        /// </summary>
        private void RecipeToCode(Recipe rc)
        {
            Recipe fresh = CodeRecipe(rc.Id);
            if (fresh == null) return;

            Recipe copy = fresh.Copy();
            int i = _rcList.IndexOf(rc);
            // A recipe missing from the list (index -1) is only replaced in the map.
            if (i >= 0) _rcList[i] = copy;
            _rc[rc.Id] = copy;

            LabGui.ForgetEdits();
            ThemeTouched();
            _app.Say("'" + rc.Id + "' is the code's recipe again", false);
            LabGui.Relayout();
        }

        /// <summary>
        /// Rebuilds both the list and the id map from ThemeRecipes.All(), in its enumeration order.
        /// Recipes that are not in All() are dropped. Only recipes are reset, not _th.
        /// </summary>
        private void AllRecipesToCode()
        {
            _rcList.Clear();
            _rc.Clear();
            foreach (KeyValuePair<string, Recipe> kv in ThemeRecipes.All())
            {
                Recipe copy = kv.Value.Copy();
                _rcList.Add(copy);
                _rc[copy.Id] = copy;
            }

            LabGui.ForgetEdits();
            ThemeTouched();
            _app.Say("every recipe is the code's again (the theme is untouched)", false);
            LabGui.Relayout();
        }

        // ---------- the theme audition (shared) ----------

        // A tiny private AudioSource the audition clips play through.
        private void EnsureSource()
        {
            // Builds the source only once; later calls reuse it until ThemeDispose nulls it.
            if (_src != null) return;

            GameObject go = new GameObject("lab-theme-audition");
            // HideAndDontSave keeps the object out of the hierarchy and out of scene unloads, so
            // ThemeDispose must destroy it explicitly.
            go.hideFlags = HideFlags.HideAndDontSave;
            _audGo = go;
            _src = _audGo.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            // A spatialBlend of 0 makes the source fully 2D, so the object's position does not
            // matter.
            _src.spatialBlend = 0f;
            _src.loop = false;
        }

        // Bump the generation first, so a render still in flight is ignored when it finishes.
        private void ThemeStopAudition()
        {
            _audGen++;
            // Workers already queued keep running, but once dropped from the list their results
            // are never played.
            _audJobs.Clear();
            if (_src != null) _src.Stop();
        }

        /// <summary>
        /// Tears down everything the audition created: pending jobs, every audition clip with its
        /// end time, cached shipped clips, and the hidden GameObject. Nulling _src lets a later
        /// EnsureSource build a fresh one.
        /// </summary>
        private void ThemeDispose()
        {
            ThemeStopAudition();
            for (int i = 0; i < _audClips.Count; i++)
                if (_audClips[i] != null) UnityEngine.Object.Destroy(_audClips[i]);
            _audClips.Clear();
            _audEnd.Clear();
            ClearShipCache();
            if (_audGo != null)
            {
                UnityEngine.Object.Destroy(_audGo);
                _audGo = null;
                _src = null;
            }
        }

        /// <summary>
        /// T is the start offset in seconds within a mixed render. Variant 0 means "no variant";
        /// otherwise variants count from 1. Step counts from 0.
        /// </summary>
        private static AudCue Cue(double t, Recipe rc, int variant, int step)
        {
            AudCue c = new AudCue();
            c.T = t;
            c.Rc = rc.Copy();        // a worker thread never reads live recipes
            c.Variant = variant;
            c.Step = step;
            return c;
        }

        // The render runs on a worker thread; the finished buffer returns as one
        // PCM block. Several blocks may render in parallel; ThemeUpdate() plays them
        // as they finish. With eight renders already waiting, a new request is
        // refused with a message.
        private void StartAud(AudCue[] cues, string label)
        {
            // The count includes renders still running and finished ones ThemeUpdate has not yet
            // collected.
            if (_audJobs.Count >= 8) { _app.Say("eight renders are waiting -- a moment", true); return; }

            AudJob job = new AudJob();
            // The worker gets its own theme snapshot, so edits made during the render do not reach
            // it.
            job.Theme = CopyTheme(_th);
            job.Cues = cues;
            job.Label = label;
            // The job carries the generation at request time; ThemeStopAudition bumps _audGen so
            // that ThemeUpdate drops this job.
            job.Gen = _audGen;
            _audJobs.Add(job);
            _audInfo = "rendering " + label + " ...";
            ThreadPool.QueueUserWorkItem(RunAud, job);
        }

        /// <summary>
        /// Plays one cue at t=0, which takes RunAud's single-sound path with loudness figures. For
        /// example, with Variants 3 and _plVar 5, v clamps to 3; with Steps 4 and _plStep -1, s
        /// clamps to 0; the label reads "&lt;id&gt; v3 step 0".
        /// </summary>
        internal void ThemePlay()
        {
            Recipe rc = CurRecipe();
            if (rc == null)
            {
                // CurRecipe gives null both with no selection and for a bed, which has no recipe.
                _app.Say(_selKind == KindBed ? "a bed is real recorded ambience -- it has no theme recipe" : "pick an event in the list first", true);
                return;
            }
            int v = rc.Variants > 1 ? Math.Max(1, Math.Min(rc.Variants, _plVar)) : 0;
            int s = rc.Steps > 0 ? Math.Max(0, Math.Min(rc.Steps - 1, _plStep)) : 0;
            StartAud(new AudCue[] { Cue(0, rc, v, s) }, rc.Id + (v > 0 ? " v" + v : "") + (rc.Steps > 0 ? " step " + s : ""));
        }
        /// <summary>
        /// Stepped recipes play every step 0.2 s apart, all in the chosen variant (Steps 4 gives
        /// cues at 0, 0.2, 0.4 and 0.6 s). Otherwise every variant plays 0.7 s apart. Otherwise a
        /// single cue plays at 0.
        /// </summary>
        private void ThemePlayAll()
        {
            Recipe rc = CurRecipe();
            if (rc == null) { _app.Say("pick an event in the list first", true); return; }
            List<AudCue> cues = new List<AudCue>();
            if (rc.Steps > 0)
                for (int s = 0; s < rc.Steps; s++) cues.Add(Cue(s * 0.2, rc, rc.Variants > 1 ? Math.Max(1, Math.Min(rc.Variants, _plVar)) : 0, s));
            else if (rc.Variants > 1)
                for (int v = 1; v <= rc.Variants; v++) cues.Add(Cue((v - 1) * 0.7, rc, v, 0));
            else cues.Add(Cue(0, rc, 0, 0));
            StartAud(cues.ToArray(), rc.Id + (rc.Steps > 0 ? " all steps" : rc.Variants > 1 ? " all variants" : ""));
        }

        /// <summary>
        /// Walks REEL_ID, REEL_STEP and REEL_GAP by the same index, so the step and gap arrays need
        /// at least as many entries as REEL_ID. Ids missing from _rc are skipped without advancing
        /// the clock. The first cue sits at 0.1 s, so even a one-sound reel goes through the mixing
        /// path.
        /// </summary>
        private void ThemeReel()
        {
            List<AudCue> cues = new List<AudCue>();
            double at = 0.1;
            int voiceN = 0;
            for (int i = 0; i < REEL_ID.Length; i++)
            {
                Recipe rc;
                if (!_rc.TryGetValue(REEL_ID[i], out rc)) continue;
                // voiceN counts only recipes with variants, rotating through them: two 3-variant
                // recipes in a row get v1 and then v2.
                int v = rc.Variants > 1 ? 1 + (voiceN++ % rc.Variants) : 0;
                int s = rc.Steps > 0 ? Math.Min(REEL_STEP[i], rc.Steps - 1) : 0;
                cues.Add(Cue(at, rc, v, s));
                at += REEL_GAP[i];
            }
            StartAud(cues.ToArray(), "the reel");
        }

        /// <summary>
        /// Fills Pcm, Frames and Info, or Err, on the job and sets Done last; ThemeUpdate reads the
        /// job only after Done. It is static and touches nothing but the job and its own copies.
        /// </summary>
        private static void RunAud(object state)
        {
            AudJob j = (AudJob)state;
            CultureInfo inv = CultureInfo.InvariantCulture;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                // A lone cue at t<=0 is rendered and measured on its own; any other request is
                // mixed.
                if (j.Cues.Length == 1 && j.Cues[0].T <= 0)
                {
                    AudCue cu = j.Cues[0];
                    int frames;
                    float[] pcm = ThemeSynth.Render(j.Theme, cu.Rc, cu.Variant, cu.Step, out frames);
                    // The render is interleaved stereo (L, R, L, R ...); frames counts sample
                    // pairs.
                    double[] L = new double[frames], R = new double[frames];
                    double peak = 0;
                    for (int i = 0; i < frames; i++)
                    {
                        L[i] = pcm[2 * i]; R[i] = pcm[2 * i + 1];
                        peak = Math.Max(peak, Math.Max(Math.Abs(L[i]), Math.Abs(R[i])));
                    }
                    double loud = ThemeSynth.Loudest(L, R, frames);
                    // The target level is the bus's BUS_LOUD entry plus the recipe's Level. An
                    // out-of-range bus index is clamped to the first or last entry.
                    double aimed = ThemeSynth.BUS_LOUD[Math.Max(0, Math.Min(ThemeSynth.BUS_LOUD.Length - 1, cu.Rc.Bus))] + cu.Rc.Level;
                    j.Pcm = pcm; j.Frames = frames;
                    // Duration uses integer math at 48 kHz: 24000 frames give 500 ms. The peak
                    // floor of 1e-9 reports pure silence as -180 dB instead of taking the log of
                    // zero.
                    j.Info = j.Label + ":  " + (frames * 1000 / 48000) + " ms,  loudest 50 ms " + loud.ToString("0.0", inv) + " dB (aimed " + aimed.ToString("0.0", inv) + "),  peak " + (20 * Math.Log10(Math.Max(1e-9, peak))).ToString("0.0", inv) + " dB,  rendered in " + sw.ElapsedMilliseconds + " ms";
                }
                else
                {
                    int n = j.Cues.Length;
                    int total = 0;
                    float[][] bufs = new float[n][];
                    int[] frs = new int[n];
                    int[] offs = new int[n];
                    for (int i = 0; i < n; i++)
                    {
                        bufs[i] = ThemeSynth.Render(j.Theme, j.Cues[i].Rc, j.Cues[i].Variant, j.Cues[i].Step, out frs[i]);
                        // Start offsets become frame counts: T 0.2 gives 9600 frames.
                        offs[i] = (int)(j.Cues[i].T * 48000.0);
                        // The mix is as long as the latest cue's end.
                        total = Math.Max(total, offs[i] + frs[i]);
                    }
                    // Overlapping cues are summed into one interleaved buffer; 2*offs converts the
                    // frame offset to a sample index.
                    float[] mix = new float[total * 2];
                    for (int i = 0; i < n; i++)
                        for (int k = 0; k < frs[i] * 2; k++)
                            mix[2 * offs[i] + k] += bufs[i][k];
                    // The soft clip divides tanh(1.05x) by tanh(1.05) (about 0.78), so 1.0 maps to
                    // exactly 1.0. Near zero the gain is about 1.34, and very loud sums level off
                    // near 1.28.
                    double nrm = Math.Tanh(1.05);
                    for (int k = 0; k < mix.Length; k++)
                        mix[k] = (float)(Math.Tanh(mix[k] * 1.05) / nrm);
                    j.Pcm = mix; j.Frames = total;
                    j.Info = j.Label + ":  " + n + " sounds,  " + (total / 48000.0).ToString("0.0", inv) + " s,  rendered in " + sw.ElapsedMilliseconds + " ms";
                }
            }
            catch (Exception e)
            {
                // A failed render still reaches Done, so ThemeUpdate can report it instead of
                // waiting forever.
                j.Err = e.GetType().Name + ": " + e.Message;
            }
            j.Done = true;
        }

        /// <summary>
        /// Called with the current time; it collects finished renders, expires clips, fires a due
        /// autosave and pumps the bake. Iterating backwards keeps RemoveAt from skipping entries.
        /// </summary>
        private void ThemeUpdate(float now, bool active)
        {
            // Play every finished audition render the moment its worker ends.
            for (int i = _audJobs.Count - 1; i >= 0; i--)
            {
                AudJob j = _audJobs[i];
                if (!j.Done) continue;
                // Finished jobs leave the list whether or not they play; a render that finishes
                // while the lab is inactive or out of theme mode is dropped silently.
                _audJobs.RemoveAt(i);
                if (j.Gen != _audGen) continue;                              // the audition was stopped meanwhile
                if (active && _active && _mode == ModeTheme)
                {
                    if (j.Err != null)
                    {
                        _audInfo = "render FAILED";
                        _app.Say("the render of " + j.Label + " failed: " + LabText.Ascii(j.Err), true);
                        continue;
                    }
                    PlayPcm(j.Pcm, j.Frames);
                    _audInfo = j.Info;
                }
            }
            // Drop clips whose playback has ended.
            for (int i = _audClips.Count - 1; i >= 0; i--)
                if (now >= _audEnd[i])
                {
                    if (_audClips[i] != null) UnityEngine.Object.Destroy(_audClips[i]);
                    _audClips.RemoveAt(i);
                    _audEnd.RemoveAt(i);
                }
            // A positive _thAutosaveAt is an armed deadline; resetting it to -1 first makes it
            // fire once.
            if (_thAutosaveAt > 0f && now >= _thAutosaveAt)
            {
                _thAutosaveAt = -1f;
                ThemeAutosave(false);
            }
            TickBake(now);
        }

        // One render into a new clip every time -- no stale buffer.
        private void PlayPcm(float[] pcm, int frames)
        {
            // PlayPcm expects pcm to hold frames*2 interleaved samples at 48 kHz.
            if (pcm == null || frames <= 0) return;
            EnsureSource();
            AudioClip c = AudioClip.Create("lab-theme", frames, 2, 48000, false);
            c.SetData(pcm, 0);
            _src.PlayOneShot(c, Mathf.Clamp01(Sfx.Volume));          // the same user knob the game has
            _audClips.Add(c);
            // The end time is the clip length plus 1.5 s of margin, measured on Time.unscaledTime.
            _audEnd.Add(Time.unscaledTime + frames / 48000f + 1.5f);
        }

        // ---------- play the game's CURRENT sound (the baked name) ----------
        //
        // PlayShipped auditions the clips the game's baked sound names --
        // straight from the theme bake's WAVs, or from this lab's own
        // Resources/Sound build -- preferring the clip that matches the step buttons.
        private void ThemePlayShipped()
        {
            // Plays the clip the game's baked sound currently names for this event, not a fresh
            // render.
            Recipe rc = CurRecipe();
            if (rc == null) { _app.Say("pick an event in the list first", true); return; }

            SoundTune s = null;
            if (BakedSt.Ok)
            {
                string pe;
                // A parse failure leaves s null, and its message is ignored. Reindex runs before
                // Find looks the id up.
                s = SoundTune.Parse(BakedSt.Text, out pe);
                if (s != null) s.Reindex();
            }
            // The cast to object compares the reference itself, bypassing any == overload on
            // SoundTune.
            SoundEvent e = (object)s != null ? s.Find(rc.Id) : null;
            string[] used = null;
            // Takes the first layer whose first clip has the th- prefix.
            if (e != null)
                for (int l = 0; l < e.Layers.Length; l++)
                    if (e.Layers[l].Clips.Length > 0 && e.Layers[l].Clips[0].StartsWith("th-", StringComparison.Ordinal))
                    {
                        used = e.Layers[l].Clips;
                        break;
                    }
            if (used == null)
            {
                _app.Say("the game's baked sound has no theme clip for '" + rc.Id + "' -- BAKE THEME first (PLAY SHIPPED hears what the next APK carries)", true);
                return;
            }

            // Here the variant defaults to 1, not 0. With a single variant the names carry no -v,
            // so PickShipped never compares it.
            int wantV = rc.Variants > 1 ? Math.Max(1, Math.Min(rc.Variants, _plVar)) : 1;
            int wantS = rc.Steps > 0 ? Math.Max(0, Math.Min(rc.Steps - 1, _plStep)) : 0;
            string pick = PickShipped(used, wantV, wantS);
            string from;
            AudioClip c = ShippedClip(pick, out from);
            if (c == null)
            {
                _app.Say("the shipped clip '" + pick + "' is neither in the last bake (D:\\BuddiesAudio\\bake) nor in this lab's build -- rebuild the lab (FILES & BUILD > STYLE LAB) to hear newly shipped clips", true);
                return;
            }
            EnsureSource();
            _src.PlayOneShot(c, Mathf.Clamp01(Sfx.Volume));          // the same knob the game plays through
            _audInfo = "SHIPPED " + pick + "  (" + from + ", " + c.length.ToString("0.00", CultureInfo.InvariantCulture) + " s)";
        }

        // The shipped track names its clips th-<id>, th-<id>-v<n>, th-<id>-s<n>
        // or th-<id>-v<n>-s<n>: prefer the one matched to the step buttons,
        // then whatever the track kept.
        private static string PickShipped(string[] ids, int wantV, int wantS)
        {
            // Strips a trailing -s<digits>, then a -v<digits>, and keeps the first name whose
            // suffixes match. A missing suffix matches anything. For example, th-x-tap-v2-s1 gives
            // s 1 and v 2, and is picked only for wantV 2 and wantS 1. Without a match it returns
            // ids[0]; the caller passes a non-empty list.
            foreach (string id in ids)
            {
                string b = id;
                int sFound = -1, vFound = -1, at;
                at = b.LastIndexOf("-s", StringComparison.Ordinal);
                if (at > 0 && AllDigits(b, at + 2)) { sFound = int.Parse(b.Substring(at + 2), CultureInfo.InvariantCulture); b = b.Substring(0, at); }
                at = b.LastIndexOf("-v", StringComparison.Ordinal);
                if (at > 0 && AllDigits(b, at + 2)) vFound = int.Parse(b.Substring(at + 2), CultureInfo.InvariantCulture);
                if (vFound >= 0 && vFound != wantV) continue;
                if (sFound >= 0 && sFound != wantS) continue;
                return id;
            }
            return ids[0];
        }

        private static bool AllDigits(string s, int from)
        {
            // Accepts one to three digits that run to the string's end, so the int.Parse calls
            // above cannot overflow. "5-tap" fails on the dash.
            if (from >= s.Length || s.Length - from > 3) return false;
            for (int i = from; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Looks up a clip in three places: the cache, the bake WAV (which is then cached), and
        /// Resources "Sound/&lt;id&gt;". Resources clips are not cached, so ClearShipCache never
        /// destroys them.
        /// </summary>
        private AudioClip ShippedClip(string id, out string from)
        {
            from = "";
            AudioClip c;
            // Unity's == also treats destroyed clips as null, so a stale cache entry falls through
            // and is reloaded.
            if (_shipCache.TryGetValue(id, out c) && c != null) { from = "the last bake's WAV"; return c; }
            c = ThemeBakeClip(id);
            if (c != null) { _shipCache[id] = c; from = "the last bake's WAV"; return c; }
            c = Resources.Load<AudioClip>("Sound/" + id);
            if (c != null) from = "this lab's build";
            return c;
        }

        private void ClearShipCache()
        {
            foreach (KeyValuePair<string, AudioClip> kv in _shipCache)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            _shipCache.Clear();
        }

        // <bake root>\<theme id>\<clip id>.wav, as the theme bake writes it.
        private static AudioClip ThemeBakeClip(string id)
        {
            if (id == null || !id.StartsWith("th-", StringComparison.Ordinal)) return null;
            int eTheme = id.IndexOf('-', 3);                       // th-<theme>-...
            if (eTheme < 4) return null;
            string theme = id.Substring(3, eTheme - 3);
            // The theme must pass ValidThemeId before it becomes a folder name.
            if (!ValidThemeId(theme)) return null;
            string file = Path.Combine(Path.Combine(BakeRoot, theme), id + ".wav");
            try
            {
                if (!File.Exists(file)) return null;                // never a directory scan
                string pe;
                // The parse message is ignored, and any I/O or format exception yields null like a
                // missing file.
                return ReadWav(file, id, out pe);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null when a bake may start, or else the first reason against it. The name is
        /// checked first, then the theme id, name reuse, running jobs, Python on PATH and the ship
        /// script.
        /// </summary>
        private string BakeBlock(string name, string id)
        {
            if (!PresetKit.ValidName(name))
                return "the preset name is a-z, 0-9 and '-' (1 to 48 characters, not starting with '-')";
            if (!ValidThemeId(id))
                return "the theme id is a-z and 0-9 (1 to 12 characters) -- it names the clips (th-" + (id.Length > 0 ? id : "id") + "-tap ...)";
            if (File.Exists(LabPaths.HistoryFile("sound", name)))
                return "'" + name + "' was baked before -- a baked name is never reused (BD-27); type a new one";
            if (BakedSt.Ok && BakedSt.Name == name)
                return "'" + name + "' is the game's baked sound now -- type a new name";
            if (File.Exists(LabPaths.PresetFile("sound", name)))
                return "a sound preset '" + name + "' exists already -- type a new name";
            // _bake is set while clips render and _ship while the tool runs; either one blocks a
            // new bake.
            if (_bake != null || (_ship != null && !_ship.Done)) return "a theme bake is running";
            if (LabBuild.Running) return "a build is running (FILES & BUILD) -- one job at a time";
            string exe, pre;
            if (!Pythons.Find(Environment.GetEnvironmentVariable("PATH"), out exe, out pre))
                return "python is not on PATH";
            if (!File.Exists(ShipScript)) return "the ship tool is missing: " + ShipScript;
            return null;
        }

        /// <summary>
        /// Resolves to Docs/tools/sound/theme_ship.py.
        /// </summary>
        private static string ShipScript
        {
            get { return Path.Combine(Path.Combine(Path.Combine(LabKits.Docs, "tools"), "sound"), "theme_ship.py"); }
        }

        internal void BakeTheme()
        {
            EnsureTheme();
            string name = (_bakeName ?? "").Trim();
            string id = _th.Id;
            string why = BakeBlock(name, id);
            if (why != null) { _app.Say("BAKE THEME REFUSED: " + why, MsgKind.Refused); return; }

            // Snapshots the recipes and theme so edits during the render do not reach the worker.
            Recipe[] rcs = new Recipe[_rcList.Count];
            int total = 0;
            for (int i = 0; i < rcs.Length; i++)
            {
                rcs[i] = _rcList[i].Copy();
                // Each recipe gives max(1, Variants) x max(1, Steps) clips: 3 variants and 4 steps
                // give 12, and 0 and 0 give 1. This matches RunBake's loops, so the progress count
                // reaches Total.
                total += Math.Max(1, rcs[i].Variants) * Math.Max(1, rcs[i].Steps);
            }
            ThemeSpec th = CopyTheme(_th);
            th.Id = id;
            BakeJob job = new BakeJob();
            job.Theme = th; job.Recipes = rcs;
            job.Dir = Path.Combine(BakeRoot, id);
            job.Name = name; job.Total = total;
            // A non-null _bake makes TickBake pump this job and makes BakeBlock refuse another.
            _bake = job;
            _bakeNote = "BAKE THEME: rendering 0 / " + total + " clips ...";
            _bakeNoteCount = 0;
            _bakeTickAt = 0;
            ThreadPool.QueueUserWorkItem(RunBake, job);
            _app.Say("BAKE THEME '" + name + "' started: " + total + " clips of the theme '" + id + "' are rendered into " + job.Dir + ", then tools\\sound\\theme_ship.py ships them and writes the sound preset", MsgKind.Info);
        }

        // Render every clip (variants x steps) of every recipe into the bake folder of the theme (raw PCM WAV, 48kHz stereo 16-bit), then write bake.json -- the manifest theme_ship consumes. Runs on a worker thread.
        private static void RunBake(object state)
        {
            BakeJob j = (BakeJob)state;
            try
            {
                ThemeSpec th = j.Theme;
                Directory.CreateDirectory(j.Dir);
                // Old th-*.wav files in the folder are deleted first, so clips from removed
                // recipes or variants do not linger; bake.json is rewritten below.
                foreach (string f in Directory.GetFiles(j.Dir, "th-*.wav")) File.Delete(f);
                StringBuilder json = new StringBuilder();
                json.Append("{\n  \"theme\": \"" + th.Id + "\",\n  \"events\": [");
                int events = 0;
                long frames = 0;
                foreach (Recipe rc in j.Recipes)
                {
                    List<string> names = new List<string>();
                    bool stepped = rc.Steps > 0;
                    int nv = Math.Max(1, rc.Variants), ns = Math.Max(1, rc.Steps);
                    for (int v = 0; v < nv; v++)
                        for (int s = 0; s < ns; s++)
                        {
                            // With theme forest and recipe tap, 3 variants and no steps give
                            // th-forest-tap-v1 to -v3; one variant and 2 steps give
                            // th-forest-tap-s0 and -s1. Variants are numbered from 1, as in the
                            // audition.
                            string id = "th-" + th.Id + "-" + rc.Id + (nv > 1 ? "-v" + (v + 1) : "") + (stepped ? "-s" + s : "");
                            int n;
                            float[] st = ThemeSynth.Render(th, rc, nv > 1 ? v + 1 : 0, s, out n);
                            WavRaw(Path.Combine(j.Dir, id + ".wav"), st, n);
                            names.Add(id);
                            frames += n;
                            // TickBake reads Count from the main thread to show progress.
                            j.Count++;
                        }
                    // Every event entry but the first is preceded by a comma, keeping the
                    // hand-built JSON array valid.
                    json.Append(events++ == 0 ? "\n" : ",\n").Append("    { \"id\": \"" + rc.Id + "\", \"bus\": " + rc.Bus + ", \"stepped\": " + (stepped ? "true" : "false") + ", \"clips\": [");
                    for (int i = 0; i < names.Count; i++) json.Append(i == 0 ? "\"" : ", \"").Append(names[i]).Append('"');
                    json.Append("] }");
                }
                json.Append("\n  ]\n}\n");
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(Path.Combine(j.Dir, "bake.json"), json.ToString(), new UTF8Encoding(false));
                j.Events = events;
                j.Clips = j.Count;
                j.Audio = frames / 48000.0;
            }
            catch (Exception e)
            {
                j.Err = e.GetType().Name + ": " + e.Message;
            }
            // Finished is set last, after Err or the totals, and TickBake waits for it.
            j.Finished = true;
        }

        // 48kHz 16-bit stereo.
        private static void WavRaw(string path, float[] st, int frames)
        {
            using (BinaryWriter wr = new BinaryWriter(File.Create(path)))
            {
                int data = frames * 2 * 2;
                wr.Write("RIFF".ToCharArray()); wr.Write(36 + data);
                wr.Write("WAVE".ToCharArray());
                wr.Write("fmt ".ToCharArray()); wr.Write(16); wr.Write((short)1); wr.Write((short)2);
                wr.Write(48000); wr.Write(192000); wr.Write((short)4); wr.Write((short)16);
                wr.Write("data".ToCharArray()); wr.Write(data);
                for (int i = 0; i < frames * 2; i++)
                    wr.Write((short)Math.Max(-32767, Math.Min(32767, (int)Math.Round(st[i] * 32767.0))));
            }
        }

        // Two-phase pump: the render job, then the ship tool.
        private void TickBake(float now)
        {
            BakeJob b = _bake;
            if (b != null)
            {
                // The note string is rebuilt only when the count has moved.
                if (b.Count != _bakeNoteCount)
                {
                    _bakeNoteCount = b.Count;
                    _bakeNote = "BAKE THEME: rendering " + b.Count + " / " + b.Total + " clips ...";
                }
                if (!b.Finished) return;
                _bake = null;
                if (b.Err != null) { _bakeNote = ""; _app.Say("BAKE THEME FAILED while rendering: " + LabText.Ascii(b.Err), MsgKind.Refused); return; }
                string exe, pre;
                // The result is ignored; BakeBlock already required Python, and a null exe falls
                // back to python.exe. pre is prepended to the arguments.
                Pythons.Find(Environment.GetEnvironmentVariable("PATH"), out exe, out pre);
                BuildJob sj = new BuildJob();
                sj.Kind = "theme-bake";
                sj.Title = "BAKE THEME " + b.Name;
                sj.Exe = exe ?? "python.exe";
                // Backslashes in the bake folder are passed to the tool as forward slashes.
                sj.Args = pre + "-u \"" + ShipScript + "\" --theme " + b.Theme.Id + " --name " + b.Name + " --bake \"" + b.Dir.Replace('\\', '/') + "\"";
                sj.WorkDir = LabKits.Docs;
                // The tool gets ten minutes.
                sj.TimeoutMs = 600000;
                sj.Env["PYTHONUNBUFFERED"] = "1";
                sj.Env["PYTHONIOENCODING"] = "utf-8";
                string pe;
                if (!BuildRunner.TryStart(sj, out pe))
                {
                    _bakeNote = "";
                    _app.Say("BAKE THEME: the clips are rendered (" + b.Clips + " in " + b.Dir + ") but the ship tool could not start: " + pe + " -- run python tools\\sound\\theme_ship.py --theme " + b.Theme.Id + " --name " + b.Name + " by hand", MsgKind.Refused);
                    return;
                }
                _ship = sj;
                _shipName = b.Name;
                _bakeNote = "BAKE THEME: rendered " + b.Clips + " clips (" + b.Audio.ToString("0.0", CultureInfo.InvariantCulture) + " s of audio) -- shipping them ...";
                UnityEngine.Debug.Log("[LAB] sound theme: rendered " + b.Clips + " clips -> " + LabText.Ascii(b.Dir) + "; " + LabText.Ascii(sj.Exe + " " + sj.Args));
                return;
            }
            BuildJob j = _ship;
            if (j == null || !j.Done) return;
            _ship = null;
            _bakeNote = "";
            string last = "";
            // From the last 40 lines of output, it takes the latest [THEME] or Traceback line, or
            // else the final line.
            string[] lines = j.LinesCopy(40);
            for (int i = lines.Length - 1; i >= 0; i--)
                if (lines[i].StartsWith("[THEME]", StringComparison.Ordinal) || lines[i].StartsWith("Traceback", StringComparison.Ordinal)) { last = lines[i]; break; }
            if (last.Length == 0 && lines.Length > 0) last = lines[lines.Length - 1];
            UnityEngine.Debug.Log("[LAB] sound theme: the ship tool ended (exit " + j.ExitCode + ") -- " + LabText.Ascii(last));
            // Outcomes are checked in order: cancelled, timed out, non-zero exit, and otherwise
            // success.
            if (j.Cancelled)
            {
                _app.Say("BAKE THEME CANCELLED while shipping -- the sound preset may be half written; run theme_ship.py again", MsgKind.Warn);
                return;
            }
            if (j.TimedOut) { _app.Say("BAKE THEME TIMED OUT while shipping: " + last, MsgKind.Refused); return; }
            if (j.ExitCode != 0)
            {
                string tail = "";
                // Joins up to the last three output lines with " | ".
                for (int i = Math.Max(0, lines.Length - 3); i < lines.Length; i++) tail += (tail.Length > 0 ? " | " : "") + lines[i];
                _app.Say("BAKE THEME FAILED (exit " + j.ExitCode + ") in the ship tool: " + (tail.Length > 0 ? tail : "no words from the tool"), MsgKind.Refused);
                return;
            }
            AfterThemeBake(_shipName, last);
        }

        private void AfterThemeBake(string name, string shipLine)
        {
            // The game's sound preset is the source of truth now: re-read it, make
            // sure the name has a history image, refresh the working copy -- then
            // load it into the station.
            RefreshBaked();
            // Both clip caches are cleared, so the next play loads the newly shipped clips instead
            // of old ones.
            ClearShipCache();
            SoundBank.ClearClips();
            if (!BakedSt.Ok)
            {
                _app.Say("THEME SHIPPED but the game's sound preset does not read back: " + LabText.Ascii(BakedSt.Problem ?? "unknown") + " -- " + shipLine, MsgKind.Refused);
                return;
            }
            string note = "";
            try
            {
                byte[] shipped = File.ReadAllBytes(LabPaths.GameFile("sound"));
                string img = LabPaths.HistoryFile("sound", BakedSt.Name);
                // A history image is written only when none exists, so an earlier image of this
                // name is kept.
                if (!File.Exists(img))
                {
                    Directory.CreateDirectory(LabPaths.History("sound"));
                    File.WriteAllBytes(img, shipped);
                }
                string pe;
                if (!LabDisk.Save("sound", BakedSt.Name, BakedSt.Text, false, out pe))
                    note = "  (the working copy was not written: " + LabText.Ascii(pe) + ")";
            }
            catch (Exception e)
            {
                note = "  (history / working copy: " + LabText.Ascii(e.Message) + ")";
            }
            string problem;
            // On a successful load, the rows are marked dirty and a check is requested before the
            // relayout.
            if (Load(BakedSt.Text, BakedSt.Name, out problem))
            {
                _needCheck = true; _rowsDirty = true; _rowsAt = 0f; LabGui.Relayout();
            }
            else note = note + "  (the baked sound did not load into the station: " + LabText.Ascii(problem) + ")";
            // Exceptions from Baked listeners are swallowed so the success message still shows.
            try { LabDisk.Baked.Invoke("sound", BakedSt.Name); }
            catch { }
            // Clearing the name means the next bake needs a new one typed.
            _bakeName = "";
            _app.Say("BAKED THEME '" + name + "' -- " + LabText.Ascii(shipLine) + note + " -- the next APK build carries it", MsgKind.Done);
        }

        /// <summary>
        /// Draws one button per mode (events, theme, music), each shown picked when it is the
        /// current mode. SetMode runs for the button LabGui.Pick reports.
        /// </summary>
        private void DrawModeSwitch()
        {
            GUILayout.Label(T_MODE, LabStyle.Head, GUILayout.Width(46));
            if (LabGui.Pick(_mode == ModeEvents, T_EVENTS, GUILayout.Width(80), GUILayout.Height(RowH))) SetMode(ModeEvents);
            if (LabGui.Pick(_mode == ModeTheme, T_THEME, GUILayout.Width(80), GUILayout.Height(RowH))) SetMode(ModeTheme);
            if (LabGui.Pick(_mode == ModeMusic, T_MUSIC, GUILayout.Width(80), GUILayout.Height(RowH))) SetMode(ModeMusic);
        }
    }
}
