/*
 * Runs the Studio's music tool inside a partial class: immediate-mode GUI methods draw the
 * toolbar, the pack list, the slot cards and the tune/jobs panel, and MusicUpdate polls shared
 * state once per frame. The drawing methods mostly read shared fields (_musRows, _musView,
 * _musSlots, _musJob, _musNote, _musPlayText) and raise request flags such as _musViewDirty and
 * _musRefreshReq, which MusicUpdate acts on in a later frame. MusicUpdate also flushes a pending
 * tune save, completes clip loads, hands a finished build job to MusicJobDone, keeps the player's
 * volume in step with the slider and rebuilds the playing text. Each public draw entry calls
 * Styles and MusicInit before drawing.
 */
using System;
using System.Globalization;
using System.Text;
using Buddies.Scan;
using UnityEngine;

namespace Buddies.Lab
{
    // LabSound -- the Studio's music tool: the pack list, the slot cards, the
    // tune controls (tempo, swing, family) and the render / ship jobs.
    internal sealed partial class LabSound : IPresetHost
    {
        /// <summary>
        /// Called from MusicUpdate once the running job reports Done; it clears the job, writes a
        /// log line and then reports exactly one outcome: cancelled, timed out, failed, rendered or
        /// shipped, checked in that order.
        /// </summary>
        void MusicJobDone(BuildJob j)
        {
            var kind = _musJobKind; var key = _musJobKey;
            var verb = kind.ToUpperInvariant();
            _musJob = null; _musNote = "";
            var tail = j.LinesCopy(40);
            string word = "";      // the verb's closing words: its last [MUSIC] or "done" line, else the last line
            // Scans backwards, so the latest match wins; e.g. tail ["a", "[MUSIC] shipped x",
            // "bye"] gives word "[MUSIC] shipped x". "done" only matches when followed by a space.
            for (int i = tail.Length - 1; i >= 0; i--)
                if (tail[i].StartsWith("[MUSIC]", StringComparison.Ordinal) || tail[i].StartsWith("done ", StringComparison.Ordinal))
                { word = tail[i]; break; }
            // No marker line: fall back to the last line; an empty tail leaves word as "".
            if (word.Length == 0 && tail.Length != 0) word = tail[tail.Length - 1];
            Debug.Log("[LAB] music: " + kind + " " + key + " ended (exit " + j.ExitCode + ") -- " + LabText.Ascii(word));
            // Refreshes before any outcome is reported, so the cards show disk state even after a
            // cancel or failure.
            MusicRefresh();                                 // the card answers with the new facts
            // Cancel wins over timeout and exit code: a cancelled job with a non-zero exit is
            // reported only as CANCELLED.
            if (j.Cancelled) { _app.Say(verb + " " + key + " CANCELLED", MsgKind.Warn); return; }
            if (j.TimedOut) { _app.Say(verb + " " + key + " TIMED OUT after 15 minutes: " + LabText.Ascii(word), MsgKind.Refused); return; }
            if (j.ExitCode != 0)
            {
                // the tool's refusal, verbatim: its last three lines
                string verbatim = "";
                // Joins at most the last three lines with " | "; with a tail of 5 lines this takes
                // indexes 2, 3 and 4, and with 2 lines it starts at 0.
                for (int i = Math.Max(0, tail.Length - 3); i < tail.Length; i++)
                    verbatim += (verbatim.Length > 0 ? " | " : "") + tail[i];
                _app.Say(verb + " " + key + " FAILED (exit " + j.ExitCode + "): " +
                    (verbatim.Length > 0 ? LabText.Ascii(verbatim) : "no words from the tool"), MsgKind.Refused);
                return;
            }
            // Any kind other than "render" falls through to the ship report below.
            if (kind == "render")
            {
                // new files on disk: drop this pack's cached clips so the next play reloads them.
                MusicDropClips(key);
                // the card's own facts are the readback.
                var r0 = CurMusRow();
                var sb = new StringBuilder("RENDERED " + key + " -- ");
                // Slot stats are added only if the selection is still the rendered pack; otherwise
                // the message carries no stats.
                bool all = r0 != null && r0.Key == key;
                // With a single slot the stats get no slot-name prefix; with several they are
                // joined as "NAME stats; NAME stats".
                if (all) for (int i = 0; i < _musNSlots; i++) { if (i > 0) sb.Append("; "); sb.Append(_musNSlots == 1 ? "" : MUS_SLOT[i] + " ").Append(_musSlots[i].Stats); }
                sb.Append(" -- clips reloaded: PLAY to hear it");
                _app.Say(sb.ToString(), MsgKind.Done);
                return;
            }
            // The ship message quotes the tool's own line only when the closing word is a "[MUSIC]
            // shipped" line.
            string note = word.StartsWith("[MUSIC] shipped", StringComparison.Ordinal)
                ? "   (" + LabText.Ascii(word) + ")" : "";
            _app.Say("shipped " + key + " -- BUILD to hear it in the game" + note, MsgKind.Done);
        }

        /// <summary>
        /// Per-frame driver; now is a time in seconds, compared against the deadline fields
        /// _tuneSaveAt, _musNoteAt and _musTextAt.
        /// </summary>
        void MusicUpdate(float now)
        {
            // A positive _tuneSaveAt is a pending save deadline. It is checked before the _musInit
            // guard, so a due save flushes even while the tool is not initialised.
            if (_tuneSaveAt > 0f && now >= _tuneSaveAt) MusicFlushTune();
            if (!_musInit) return;
            if (_musRefreshReq) MusicRefresh();
            if (_musViewDirty) MusicRebuildView();
            // a finished clip load answers here.
            {
                // The field is read once into a local, so the Done check and the MusicLoaded call
                // see the same object.
                MusLoad ml = _musLoad;
                if (ml != null && ml.Done) MusicLoaded(ml);
            }
            var j = _musJob;
            if (j != null)
            {
                // A finished job is handled at once; while it runs, its note is refreshed at most
                // every 0.5 s by pushing _musNoteAt forward.
                if (j.Done) MusicJobDone(j);
                // the running job's note, twice a second
                else if (now >= _musNoteAt) { _musNoteAt = now + 0.5f; MusicJobNote(j); }
            }
            if (_musSrc != null && _musPlayId != null)
            {
                // the volume slider's value, read live every Update.
                float vv = Mathf.Clamp01(Sfx.Volume);
                // Writes only when the values differ by more than 0.001, so the source is not
                // touched every frame; this runs only while a play id is set.
                if (Mathf.Abs(_musSrc.volume - vv) > 0.001f) _musSrc.volume = vv;
            }
            if (_musSrc != null && _musPlayId != null && now >= _musTextAt)
            {
                // The text is rebuilt four times a second. A non-looping clip that has stopped
                // clears _musPlayId, which ends both this block and the volume sync above.
                _musTextAt = now + 0.25f;
                if (_musPlayClassic)
                    _musPlayText = "PLAYING " + _musPlayId + " -- the synth, streaming";
                else if (!_musPlayLoop && !_musSrc.isPlaying)
                { _musPlayId = null; _musPlayText = ""; }
                else _musPlayText = "PLAYING " + _musPlayId + "   "
                    + _musSrc.time.ToString("0.0", CultureInfo.InvariantCulture) + " / "
                    + (_musSrc.clip != null ? _musSrc.clip.length : 0f).ToString("0.0", CultureInfo.InvariantCulture) + " s"
                    + (_musPlayLoop ? "   (loop)" : "");
            }
        }

        /// <summary>
        /// Builds the family picker contents once and caches them in a static field. Labels are
        /// upper-cased family names, and each tooltip quotes the name as written.
        /// </summary>
        static GUIContent[] MusFamGc()
        {
            if (_musFamGc != null) return _musFamGc;
            var a = new GUIContent[MUS_FAMILY.Length];
            for (int i = 0; i < a.Length; i++)
                a[i] = new GUIContent(MUS_FAMILY[i].ToUpperInvariant(), "compose this pack as a '" + MUS_FAMILY[i] + "' piece (its key, scale and progression stay)");
            return _musFamGc = a;
        }

        // The toolbar: the pack's title, the volume slider at the right end, and
        // under it the play buttons for the pack's slots, the classic synth and STOP,
        // with the playing note beside them.
        internal void DrawMusicTool(Rect r)
        {
            Styles(); MusicInit();
            GUILayout.BeginArea(new Rect(r.x + 10f, r.y + 5f, r.width - 20f, r.height - 8f));
            GUILayout.BeginHorizontal();
            GUILayout.Label(M_PACK, LabStyle.Head, GUILayout.Width(56f));
            GUILayout.Label(_musTitle, LabStyle.Value, GUILayout.Width(450f), GUILayout.Height(RowH));
            GUILayout.FlexibleSpace();
            DrawModeSwitch();
            GUILayout.Space(10f);
            GUILayout.Label(G_VOL, LabStyle.Small, GUILayout.Width(50f));
            // The slider is compared with the value read this frame, and Sfx.Volume is written
            // only when it moved. The percent label shows that read value, e.g. 0.734 gives "73%".
            var svol = Sfx.Volume;
            float nvol = GUILayout.HorizontalSlider(svol, 0f, 1f, LabStyle.Slider, LabStyle.Thumb, GUILayout.Width(90f));
            if (Mathf.Abs(nvol - svol) > 0.0001f) Sfx.Volume = nvol;
            GUILayout.Label(Mathf.RoundToInt(svol * 100f).ToString() + "%", LabStyle.Value, GUILayout.Width(40f));
            GUILayout.EndHorizontal();
            GUILayout.Space(3f);
            GUILayout.BeginHorizontal();
            var row = CurMusRow();
            bool canE = GUI.enabled;
            // A shared pack gets one play button for slot 0. Other packs get three buttons for
            // slots 0, 1 and 2, each enabled only when that slot has a rendered wav.
            if (row != null && row.Shared) { // the shared songs: ONE song slot, not three composed tunes
                GUI.enabled = canE && _musSlots[0].HasWav;
                if (GUILayout.Button(M_PLAYS, LabStyle.BtnPri, GUILayout.Width(120f), GUILayout.Height(26f))) MusicPlayRender(0);
            } else {
                GUI.enabled = canE && row != null && _musSlots[0].HasWav;
                if (GUILayout.Button(M_PLAYM, LabStyle.BtnPri, GUILayout.Width(104f), GUILayout.Height(26f))) MusicPlayRender(0);
                GUI.enabled = canE && row != null && _musSlots[1].HasWav;
                if (GUILayout.Button(M_PLAYB, LabStyle.BtnPri, GUILayout.Width(116f), GUILayout.Height(26f))) MusicPlayRender(1);
                GUI.enabled = canE && row != null && _musSlots[2].HasWav;
                if (GUILayout.Button(M_PLAYV, LabStyle.BtnPri, GUILayout.Width(124f), GUILayout.Height(26f))) MusicPlayRender(2);
            }
            GUI.enabled = canE && row != null;              // the game's own synth for the same slot
            // For non-shared packs the classic label is picked by _musPlaySlot, clamped to 0..2 so
            // the M_CLASSIC index stays in range.
            if (GUILayout.Button(row != null && row.Shared ? M_CLASSICS : M_CLASSIC[Mathf.Clamp(_musPlaySlot, 0, 2)],
                LabStyle.Btn, GUILayout.Width(row != null && row.Shared ? 118f : 188f), GUILayout.Height(26f))) MusicPlayClassic();
            GUI.enabled = canE;
            if (GUILayout.Button(M_STOP, LabStyle.Btn, GUILayout.Width(62f), GUILayout.Height(26f))) MusicStop();
            GUILayout.Space(10f);
            // A running job's note takes the label's place over the playing text.
            GUILayout.Label(_musNote.Length > 0 ? _musNote : _musPlayText,
                LabStyle.Small, GUILayout.MinWidth(120f), GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        internal void DrawMusicView(Rect vr)
        {
            Styles(); MusicInit();
            LabStyle.Fill(vr, LabStyle.TexPage);
            // The list takes 46% of the width, clamped to 340..560; e.g. a width of 1000 gives 460
            // and a width of 600 gives 340.
            float listW = Mathf.Clamp(vr.width * 0.46f, 340f, 560f);
            Rect lst = new Rect(vr.x + 8f, vr.y + 8f, listW, vr.height - 16f);
            float cx = lst.xMax + 8f, cw = vr.xMax - 8f - cx;
            // The cards get width - 24 - listW; at a width of 580 that is 216, under 220, so the
            // list alone fills the view, while at 600 it is 236 and the cards show.
            if (cw < 220f) { DrawMusicList(new Rect(vr.x + 8f, vr.y + 8f, vr.width - 16f, vr.height - 16f)); return; }
            DrawMusicList(lst);
            DrawMusicCards(new Rect(cx, vr.y + 8f, cw, vr.height - 16f));
        }

        // The list: the find box, REFRESH, the head line and the rows.
        void DrawMusicList(Rect r)
        {
            LabStyle.Fill(r, LabStyle.TexPanel);
            float x = r.x + 8f, w = r.width - 16f; float by = r.y + 6f;
            GUI.Label(new Rect(x, by, 46f, RowH), M_FIND, LabStyle.Head);
            GUI.SetNextControlName("music-find");
            // The find field loses 30 px while the clear button is shown beside it.
            string nf = GUI.TextField(new Rect(x + 48f, by, w - 48f - 92f - (_musFind.Length > 0 ? 30f : 0f), RowH),
                _musFind, LabStyle.Field);
            // Typing only marks the view dirty and scrolls to the top; MusicUpdate rebuilds
            // _musView on a later frame.
            if (nf != _musFind) { _musFind = nf; _musViewDirty = true; _musListScroll = Vector2.zero; }
            if (_musFind.Length > 0 && GUI.Button(new Rect(x + w - 92f - 28f, by, 26f, RowH), "x", LabStyle.Btn))
            { _musFind = ""; GUIUtility.keyboardControl = 0; _musViewDirty = true; }
            // The refresh is only requested here; MusicUpdate performs it.
            if (GUI.Button(new Rect(x + w - 88f, by, 88f, RowH), M_REFRESH, LabStyle.Btn)) _musRefreshReq = true;
            by += 30f;
            GUI.Label(new Rect(x, by, w, 20f), _musHead, LabStyle.Small);
            by += RowH;
            Rect lr = new Rect(r.x + 4f, by, r.width - 8f, r.yMax - by - 4f);
            float cw = lr.width - 18f;
            // The content height is one RowH per visible row, so the scrollbar covers the whole
            // filtered list.
            _musListScroll = GUI.BeginScrollView(lr, _musListScroll, new Rect(0, 0, cw, _musView.Count * RowH));
            // only the rows the visible band crosses, plus a margin
            int first = Mathf.Max(0, (int)(_musListScroll.y / RowH) - 1);
            // With an empty view, last is -1 and the loop draws nothing.
            int last = Mathf.Min(_musView.Count - 1, (int)((_musListScroll.y + lr.height) / RowH) + 1);
            int pick = -1;
            for (int i = first; i <= last; i++)
            {
                // _musView holds indexes into _musRows, so pick stores the row index, not the view
                // position.
                int ri = _musView[i]; var rr = _musRows[ri];
                Rect rt = new Rect(0f, i * RowH, cw, LibRowH);
                if (GUI.Button(rt, rr.Text, ri == _musSel ? LabStyle.RowOn : LabStyle.Row)) pick = ri;
                GUI.Label(new Rect(rt.xMax - 84f, rt.y, 80f, rt.height), rr.Shipped ? "SHIPPED" : "not shipped",
                    rr.Shipped ? _stLayered : _stSilent);
                GUI.Label(new Rect(rt.xMax - 172f, rt.y, 84f, rt.height), rr.Rendered ? "RENDERED" : "no render",
                    rr.Rendered ? _stLayered : _stSilent);
                if (_tuneRoot.ContainsKey(rr.Key))
                    GUI.Label(new Rect(rt.xMax - 224f, rt.y, 50f, rt.height), "TUNED", _stClassic);
            }
            GUI.EndScrollView();
            // The selection is applied after EndScrollView, so the list is not changed while it is
            // still being drawn.
            if (pick >= 0) MusicSelect(pick);
        }

        // The cards: the selected pack's slots, each with its head, render and ship
        // state, stats and where / shipped lines; the guide below them.
        void DrawMusicCards(Rect r)
        {
            LabStyle.Fill(r, LabStyle.TexPanel);
            float x = r.x + 10f, w = r.width - 20f; float by = r.y + 8f;
            var row = CurMusRow();
            GUI.Label(new Rect(x, by, w, RowH), row == null ? "pick a pack in the list" : _musTitle, LabStyle.Head);
            by += 28f;
            if (row == null) return;
            GUI.Label(new Rect(x, by, w, 34f), _musFamHead, LabStyle.Small);
            by += 38f;
            // Each card is 88 px tall, and the next one starts 94 px lower, leaving a 6 px gap.
            for (int i = 0; i < _musNSlots; i++)
            {
                var sl = _musSlots[i];
                LabStyle.Fill(new Rect(x, by, w, 88f), LabStyle.TexDeep);
                GUI.Label(new Rect(x + 8f, by + 4f, Mathf.Max(60f, w - 190f), LibRowH), sl.Head, LabStyle.Head);
                GUI.Label(new Rect(x + w - 180f, by + 4f, 84f, LibRowH), sl.HasWav ? "RENDERED" : "no render", sl.HasWav ? _stLayered : _stSilent);
                GUI.Label(new Rect(x + w - 92f, by + 4f, 84f, LibRowH), sl.HasOgg ? "SHIPPED" : "not shipped", sl.HasOgg ? _stLayered : _stSilent);
                GUI.Label(new Rect(x + 8f, by + 28f, w - 16f, LibRowH), sl.Stats, LabStyle.Value);
                GUI.Label(new Rect(x + 8f, by + 50f, w - 16f, 18f), sl.Where, LabStyle.Small);
                GUI.Label(new Rect(x + 8f, by + 68f, w - 16f, 18f), sl.Shipped, LabStyle.Small);
                by += 94f;
            }
            by += 4f;
            // The guide is drawn only when at least 40 px remain below the cards.
            if (by < r.yMax - 40f)
                GUI.Label(new Rect(x, by, w, r.yMax - by - 8f), M_GUIDE, LabStyle.Help);
        }

        // The panel: the pack's title, the recipe (or the shared songs' note), the
        // jobs, and the note pinned at the bottom.
        internal void DrawMusicPanel(Rect pr)
        {
            Styles(); MusicInit();
            var row = CurMusRow();
            // The layout area stops 64 px short so it never overlaps the note pinned below it.
            GUILayout.BeginArea(new Rect(pr.x + 10f, pr.y + 8f, pr.width - 18f, pr.height - 16f - 64f));  // 64px = the note's room
            GUILayout.BeginHorizontal();
            GUILayout.Label(M_MUSIC, LabStyle.Title, GUILayout.Width(90f));
            GUILayout.Label("compose, render, hear, tune, ship", LabStyle.Small, GUILayout.Height(28f));
            GUILayout.EndHorizontal();
            GUILayout.Label(_musTitle, LabStyle.Value);
            _musPanelScroll = GUILayout.BeginScrollView(_musPanelScroll, false, true);
            if (row == null)
                GUILayout.Label("pick a pack in the list at the left", LabStyle.Help);
            else
            {
                GUILayout.Space(4f);
                GUILayout.Label(M_TUNEHEAD, LabStyle.Head);
                if (row.Shared) GUILayout.Label(M_SHARED_NOTE, LabStyle.Help);   // the shared songs: no pack recipe
                else DrawMusicTune(row);

                // JOBS: render and ship.
                GUILayout.Space(10f);
                GUILayout.Label(M_JOBS, LabStyle.Head);
                GUILayout.BeginHorizontal();
                bool canJ = GUI.enabled;
                // At most one job runs at a time: RENDER and SHIP are live only with no job, and
                // CANCEL only while one runs.
                GUI.enabled = canJ && _musJob == null;
                if (GUILayout.Button(M_RENDER, LabStyle.BtnPri, GUILayout.Width(110f), GUILayout.Height(28f)))
                    MusicRunJob("render");
                if (GUILayout.Button(M_SHIP, LabStyle.Btn, GUILayout.Width(90f), GUILayout.Height(28f)))
                    MusicRunJob("ship");
                GUI.enabled = canJ && _musJob != null;
                if (GUILayout.Button(M_CANCEL, LabStyle.BtnWarn, GUILayout.Width(90f), GUILayout.Height(28f)))
                    MusicCancelJob();
                GUI.enabled = canJ;
                GUILayout.EndHorizontal();
                GUILayout.Label(_musJob != null ? _musNote : " ", LabStyle.Small);
            }
            GUILayout.Space(10f);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // the note pinned at the BOTTOM of the panel.
            var nr = new Rect(pr.x + 10f, pr.yMax - 64f - 4f, pr.width - 20f, 64f);
            LabStyle.Fill(nr, LabStyle.TexDeep);
            // the control the player is pointing at (Unity's own tooltip), else the workflow line.
            string tipM = GUI.tooltip;
            GUI.Label(new Rect(nr.x + 8f, nr.y + 5f, nr.width - 16f, nr.height - 8f),
                string.IsNullOrEmpty(tipM) ? "point at any control for what it does.   amber label = away from the table (d = back to it).   every change is saved to tools\\music\\tune.json as it settles; RENDER to hear it." : tipM, LabStyle.Help);
        }

        // The recipe: the menu and battle tempo rows, swing, the family picker,
        // NEW MELODY / RESET and the overrides line.
        void DrawMusicTune(MusRow row)
        {
            bool e = GUI.enabled;
            if (_tuneBad != null)
                GUILayout.Label(_tuneBad, LabStyle.LabelOn);
            GUI.enabled = e && _tuneBad == null;
            MusicTempoRow(row.Key, 0, "bpm_menu", "mus:tempoMenu", M_TEMPOM, M_NO_MENU);
            MusicTempoRow(row.Key, 1, "bpm_battle", "mus:tempoBattle", M_TEMPOB, M_NO_BATTLE);
            double sw;            // swing: one value for the pack
            bool swset = TuneNum(row.Key, "swing", out sw);
            // msw is the pack's base swing, and sw0 is the stored override if one exists,
            // otherwise the base.
            float msw = (float)MusBaseSwing(row.Key), sw0 = swset ? (float)sw : msw;
            if (LabGui.Float("mus:swing", M_SWING, ref sw0, 0f, 0.4f, msw, LabelW))
            {
                // The value is rounded to two decimals, and anything within 0.005 of base clears
                // the override. With base 0.12, a slider at 0.1241 rounds to 0.12 and clears the
                // field, while 0.15 is stored.
                sw0 = (float)Math.Round(sw0, 2);
                if (Math.Abs(sw0 - msw) < 0.005f) TuneClear(row.Key, "swing"); else TuneSet(row.Key, "swing", (double)sw0);
            }

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(M_FAMHEAD, LabStyle.Label, GUILayout.Width(LabelW));
            GUILayout.Label(_musFamLine, LabStyle.Small);
            GUILayout.EndHorizontal();
            var mf = MusFamGc();
            // Without a stored family, the default pick is the highlighted one.
            string curFam; bool hasFam = TuneStr(row.Key, "family", out curFam);
            GUILayout.BeginHorizontal();
            if (LabGui.Pick(!hasFam, M_FAMDEF, GUILayout.ExpandWidth(true), GUILayout.Height(RowH)))
                TuneClear(row.Key, "family");
            for (int i = 0; i < MUS_FAMILY.Length; i++)
            {
                // The default button takes the first cell, so breaks fall before indexes 3, 7, 11
                // and so on. That gives rows of default + families 0..2, then families 3..6, then
                // four per row.
                if ((i + 1) % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (LabGui.Pick(hasFam && curFam == MUS_FAMILY[i], mf[i], GUILayout.ExpandWidth(true), GUILayout.Height(RowH)))
                    TuneSet(row.Key, "family", MUS_FAMILY[i]);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(M_NEWMEL, LabStyle.BtnPri, GUILayout.Width(130f), GUILayout.Height(26f)))
                MusicNewMelody();
            if (GUILayout.Button(M_RESET, LabStyle.Btn, GUILayout.Width(80f), GUILayout.Height(26f)))
                MusicReset();
            GUILayout.EndHorizontal();
            GUI.enabled = e;
            GUILayout.Label(_musOverrides, LabStyle.Small);
        }

        // One slot's tempo row: a slider from 75% to 125% of the slot's base tempo;
        // a value back at the base clears the field.
        void MusicTempoRow(string key, int slot, string field, string ctl, GUIContent gc, string none)
        {
            // A NaN base tempo means the slot has none, and the row shows the none text instead of
            // a slider.
            double bm = MusBaseBpm(key, slot);
            // no base tempo for this slot: the row says so
            if (double.IsNaN(bm))
            {
                GUILayout.Label(none, LabStyle.Small);
                return;
            }
            double d; bool def = TuneNum(key, field, out d);
            float b = (float)bm, v = def ? (float)d : b;
            // The range is 75%..125% of base: base 120 gives 90..150. A value of 120.03 rounds to
            // 120.0 and clears the field, while 131.26 is stored as 131.3.
            if (LabGui.Float(ctl, gc, ref v, b * 0.75f, b * 1.25f, b, LabelW))
            {
                v = (float)Math.Round(v, 1);
                if (Math.Abs(v - b) < 0.05f) TuneClear(key, field);
                else TuneSet(key, field, (double)v);
            }
        }
    }
}
