/*
 * Lets the sound lab pick an event or a bed, resolve it to something editable, fill it from the
 * clip library and audition it, and draws the tool strip and viewport that drive all of this. A
 * row click in DrawList goes through Select to SelectNow, which resets the per-selection fields;
 * CurEvent and CurBed then return either the tune's own entry or a cached ghost that has not been
 * added to the tune. Edits are made on whatever those return, and Edited or EditedBed adds a ghost
 * to the tune on its first change. RebuildRows builds the grouped, filtered event and bed list
 * from the catalogue plus the tune's extra entries; BuildFacets and RebuildLibView do the same for
 * the library. _rowsDirty with _rowsAt, and _libViewDirty, mark when those lists must be rebuilt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Buddies.Lab
{
    internal sealed partial class LabSound : IPresetHost
    {
        /// <summary>
        /// Builds the right-aligned state-column styles only once: the single null check on
        /// _stLayered guards all four, since they are always created together.
        /// </summary>
        static void Styles()
        {
            if (_stLayered != null) return;
            _stLayered = new GUIStyle(LabStyle.Label) { alignment = TextAnchor.MiddleRight };
            _stLayered.normal.textColor = LabStyle.Green;
            _stClassic = new GUIStyle(LabStyle.Label) { alignment = TextAnchor.MiddleRight };
            _stClassic.normal.textColor = LabStyle.Amber;
            _stSilent = new GUIStyle(LabStyle.Label) { alignment = TextAnchor.MiddleRight };
            _stSilent.normal.textColor = LabStyle.Dim2;
            _stGreen = new GUIStyle(LabStyle.Label);
            _stGreen.normal.textColor = LabStyle.Green;
        }

        /// <summary>
        /// Clears everything tied to the previous pick (ghosts, scroll, target layer, open picker,
        /// pending confirm) before the branch on kind, so nothing carries over from it. Kind 1 is
        /// the event branch and kind 2 the bed branch, as in the rows built below.
        /// </summary>
        void SelectNow(int kind, string id)
        {
            _selKind = kind;
            _selId = id;
            _ghost = null;
            _ghostBed = null;
            _scroll = Vector2.zero;
            _addLayer = 0;
            _classicOpen = false;
            _confirm = null;
            if (kind == 1)
            {
                int slot = Scan.SoundCatalog.IndexOf(id);
                var cls = slot >= 0 ? Scan.SoundCatalog.ALL[slot].Classic : "";
                // The default classic gain follows the catalogue alone, matching MakeGhost. An id
                // missing from the catalogue gives slot -1, so cls is "" and the default is -60.
                _defClassicGain = cls.Length > 0 ? 0f : -60f;
                _selTitle = id + "   --   " + (slot >= 0 ? Scan.SoundCatalog.ALL[slot].Where : "(not in the catalogue)");
                // A classic recipe set in the tune takes precedence over the catalogue's when it
                // is non-empty.
                var ev = Tune.Find(id);
                // prewarm whichever recipe is in effect so the A/B has no cold beat
                string rec = ev != null && ev.Classic.Length > 0 ? ev.Classic : cls;
                if (rec.Length > 0 && Application.isPlaying) Scan.Sfx.Prewarm(rec);
            }
            else if (kind == 2)
            {
                // BED_WHERE is indexed in step with BED_IDS but may be shorter, so both bounds are
                // checked before reading it.
                int bed = Array.IndexOf(Scan.SoundTune.BED_IDS, id);
                _selTitle = id + "   --   " + (bed >= 0 && bed < Scan.SoundCatalog.BED_WHERE.Length
                    ? Scan.SoundCatalog.BED_WHERE[bed] : "(not a vale bed: nothing plays it)");
            }
            else _selTitle = "(nothing selected)";
            // Runs last, so the theme code sees the new _selKind, _selId and title.
            ThemeSelected();
        }

        /// <summary>
        /// The interactive path: on top of SelectNow, it drops LabGui's pending edits and asks for
        /// a fresh layout.
        /// </summary>
        void Select(int kind, string id)
        {
            SelectNow(kind, id);
            LabGui.ForgetEdits();
            LabGui.Relayout();
        }

        /// <summary>
        /// Returns null unless an event is selected. An id the tune lacks gets a ghost, which is
        /// rebuilt only when the selected id changes, so repeated calls return the same object and
        /// edits build up on it until Edited adds it to the tune.
        /// </summary>
        Scan.SoundEvent CurEvent()
        {
            if (_selKind != KindEvent) return null;
            var ev = Tune.Find(_selId);
            if (ev != null) return ev;
            if (_ghost == null || _ghost.Id != _selId) _ghost = MakeGhost(_selId);
            return _ghost;
        }

        /// <summary>
        /// Same scheme as CurEvent for beds: the tune's bed if present, otherwise an empty cached
        /// ghost keyed by the selected id.
        /// </summary>
        Scan.SoundBed CurBed()
        {
            if (_selKind != KindBed) return null;
            var bed = Tune.FindBed(_selId);
            if (bed != null) return bed;
            if (_ghostBed == null || _ghostBed.Id != _selId) _ghostBed = new Scan.SoundBed { Id = _selId };
            return _ghostBed;
        }

        /// <summary>
        /// Builds an event that is not in the tune, taking bus and classic recipe from the
        /// catalogue entry when there is one.
        /// </summary>
        static Scan.SoundEvent MakeGhost(string id)
        {
            int slot = Scan.SoundCatalog.IndexOf(id);
            var ev = new Scan.SoundEvent { Id = id };
            if (slot >= 0)
            {
                ev.Bus = Scan.SoundCatalog.ALL[slot].Bus;
                ev.Classic = Scan.SoundCatalog.ALL[slot].Classic;
            }
            // a recipe-less (new) moment plays nothing: open at silence, one drag
            // up is its first sound
            ev.ClassicGain = ev.Classic.Length > 0 ? 0f : -60f;
            return ev;
        }

        /// <summary>
        /// Adds a ghost to the tune only when Tune.Find does not already return this very instance.
        /// It clears _ghost so CurEvent then finds the tune copy, and reindexes so Find can see it.
        /// At 512 events nothing is added and Touched is not called.
        /// </summary>
        void Edited(Scan.SoundEvent ev)
        {
            if (Tune.Find(ev.Id) != ev)
            {
                if (Tune.Events.Count >= 512)
                {
                    _app.Say("the tune holds " + 512 + " events at most", true);
                    return;
                }
                Tune.Events.Add(ev);
                if (_ghost == ev) _ghost = null;
                Tune.Reindex();
            }
            Touched();
        }

        /// <summary>
        /// Bed version of Edited, capped at 32 beds: the ghost is added, dropped from _ghostBed and
        /// indexed before Touched.
        /// </summary>
        void EditedBed(Scan.SoundBed bed)
        {
            if (Tune.FindBed(bed.Id) != bed)
            {
                if (Tune.Beds.Count >= 32)
                {
                    _app.Say("the tune holds " + 32 + " beds at most", true);
                    return;
                }
                Tune.Beds.Add(bed);
                if (_ghostBed == bed) _ghostBed = null;
                Tune.Reindex();
            }
            Touched();
        }

        /// <summary>
        /// Returns a new array one longer, with s at the end, and leaves a as it is. Callers must
        /// store the result.
        /// </summary>
        static string[] Append(string[] a, string s)
        {
            var n = new string[a.Length + 1];
            Array.Copy(a, n, a.Length);
            n[a.Length] = s;
            return n;
        }

        /// <summary>
        /// Copies every element except index i into an array one shorter. It expects 0 &lt;= i &lt;
        /// a.Length.
        /// </summary>
        static string[] RemoveAt(string[] a, int i)
        {
            var n = new string[a.Length - 1];
            int k = 0;
            for (int j = 0; j < a.Length; j++) if (j != i) n[k++] = a[j];
            return n;
        }

        /// <summary>
        /// Appends an empty layer, up to 6, and points _addLayer at it so the next library clip
        /// lands there. It does not call Edited: the caller does.
        /// </summary>
        void AddLayer(Scan.SoundEvent ev)
        {
            if (ev.Layers.Length >= 6)
            {
                _app.Say("an event holds " + 6 + " layers at most", true);
                return;
            }
            var n = new Scan.SoundLayer[ev.Layers.Length + 1];
            Array.Copy(ev.Layers, n, ev.Layers.Length);
            n[n.Length - 1] = new Scan.SoundLayer();
            ev.Layers = n;
            _addLayer = n.Length - 1;
        }

        /// <summary>
        /// Keeps _addLayer in range after the removal. With three layers and _addLayer 2, removing
        /// one leaves two layers, so _addLayer becomes 1. Removing the last layer sets it to 0.
        /// </summary>
        void RemoveLayer(Scan.SoundEvent ev, int i)
        {
            var n = new Scan.SoundLayer[ev.Layers.Length - 1];
            int k = 0;
            for (int j = 0; j < ev.Layers.Length; j++) if (j != i) n[k++] = ev.Layers[j];
            ev.Layers = n;
            if (_addLayer >= n.Length) _addLayer = Math.Max(0, n.Length - 1);
        }

        // the library's "ADD A CLIP HERE": into the selection, one click
        void AddFromLibrary(LibClip c)
        {
            // For a bed, the duplicate check comes before the size cap, so a clip already present
            // is reported as such even when the bed is full.
            if (_selKind == KindBed)
            {
                var bed = CurBed();
                if (Array.IndexOf(bed.Clips, c.Id) >= 0) { _app.Say("'" + c.Id + "' is already in this bed", true); return; }
                if (bed.Clips.Length >= MaxG) { _app.Say("a bed holds " + MaxG + " clips at most", true); return; }
                bed.Clips = Append(bed.Clips, c.Id);
                EditedBed(bed);
                _app.Say("added '" + c.Id + "' to the bed " + bed.Id, false);
            }
            else if (_selKind == KindEvent)
            {
                var ev = CurEvent();
                // An event without layers gets its first one here; AddLayer cannot refuse, since
                // the count is 0.
                if (ev.Layers.Length == 0) AddLayer(ev);
                // Clamps the target layer in case layers were removed since it was set. _addLayer
                // 4 with two layers gives layer index 1, shown to the user as "layer 2".
                int it = Mathf.Clamp(_addLayer, 0, ev.Layers.Length - 1);
                var lay = ev.Layers[it];
                if (Array.IndexOf(lay.Clips, c.Id) >= 0) { _app.Say("'" + c.Id + "' is already in layer " + (it + 1), true); return; }
                if (lay.Clips.Length >= MaxG) { _app.Say("a layer holds " + MaxG + " clips at most", true); return; }
                lay.Clips = Append(lay.Clips, c.Id);
                // Edited adds a ghost event to the tune on this first real change.
                Edited(ev);
                _app.Say("added '" + c.Id + "' to " + ev.Id + " layer " + (it + 1), false);
            }
            else
            {
                _app.Say("pick an event or a bed in the list first", true);
                return;
            }
            // Clip counts and states shown in the list have changed. Setting _rowsAt to 0 asks for
            // the rebuild at once rather than after the find-as-you-type pause.
            _rowsDirty = true; _rowsAt = 0f;
            LabGui.Relayout();
        }

        // a library clip alone, with the knobs
        void AuditionClip(string id, float gainDb, float semis, float pan)
        {
            Scan.Sfx.Prewarm();
            // SoundBank.Clip returning null means the id resolves to nothing. The extra note is
            // added when _libWhy is set.
            if (Scan.SoundBank.Clip(id) == null)
            {
                _app.Say("clip '" + id + "' is neither a shipped clip nor in the library" + (_libWhy != null ? " (the library is not readable yet)" : ""), true);
                return;
            }
            Scan.SoundBank.PlayClipId(id, gainDb, semis, pan);
        }

        /// <summary>
        /// For a bed this toggles between silence and full level. For an event it fires once, or
        /// arms a burst when burst is true.
        /// </summary>
        internal void Play(bool burst)
        {
            if (_selKind == KindBed)
            {
                var bed = CurBed();
                if (bed.Clips.Length == 0) { _app.Say("this bed has no clip yet -- ADD one from the library", true); return; }
                // Any level above zero counts as on, so a bed playing at a partial level is
                // switched off, not raised.
                SetBedLevel(bed.Id, BedLevelOf(bed.Id) > 0f ? 0f : 1f);
                return;
            }
            var ev = CurEvent();
            if (ev == null) { _app.Say("pick an event in the list first", true); return; }
            Scan.Sfx.Prewarm();
            if (burst)
            {
                // Arms a five-play run by storing the event, the count left and the next time in
                // fields, rather than playing anything here.
                _burstEv = ev;
                _burstLeft = 5;
                _burstNext = 0f;
            }
            else Scan.SoundBank.FireEvent(ev, 1f, 0f, true);  // EXACT: skip the ration
        }

        // the A: today's synth recipe of the selection, alone, at its bus
        internal void PlayClassic()
        {
            var ev = CurEvent();
            if (ev == null) { _app.Say("pick an event in the list first", true); return; }
            if (ev.Classic.Length == 0)
            {
                _app.Say("'" + ev.Id + "' has no classic recipe (a new moment: silent today) -- pick one under 'classic recipe' to hear it", true);
                return;
            }
            Scan.Sfx.Prewarm();
            // PlayClassicAlone returns false while the recipe is still being rendered. The message
            // is informational (flag false) and invites a second press.
            if (!Scan.SoundBank.PlayClassicAlone(ev.Classic, ev.Bus, 0f))
                _app.Say("the recipe '" + ev.Classic + "' is still rendering -- press PLAY CLASSIC again", false);
        }

        /// <summary>
        /// Returns early when nothing changes, so repeated clicks on the already-active choice
        /// neither reapply flags nor repeat the message. The choice lives only in _abClassic and
        /// never calls Touched.
        /// </summary>
        void SetAB(bool classic)
        {
            if (_abClassic == classic) return;
            _abClassic = classic;
            ApplyFlags();
            _app.Say(classic ? "hearing ALL CLASSIC: every bus plays today's synth (the tune is untouched; this is never saved)"
                             : "hearing THE TUNE: your buses and layers", false);
        }

        /// <summary>
        /// Builds, once, an ordinal set of every catalogue id, which RebuildRows uses to spot tune
        /// events outside the catalogue.
        /// </summary>
        static void CatSet()
        {
            if (_catIds != null) return;
            _catIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in Scan.SoundCatalog.ALL) _catIds.Add(e.Id);
        }

        /// <summary>
        /// Returns 2 for layered, 1 for classic and 0 for silent. Only layers that hold clips
        /// count: an event with layers of 0 and 2 clips gives live 1, so LAYERED_TXT[1] and state
        /// 2. Classic counts only above -60 dB, so the silent default reads as SILENT. With no tune
        /// entry, the catalogue recipe decides.
        /// </summary>
        static int StateOf(Scan.SoundEvent e, string catClassic, out string text)
        {
            if (e != null)
            {
                int live = 0;
                for (int i = 0; i < e.Layers.Length; i++)
                    if (e.Layers[i].Clips.Length > 0) live++;
                if (live > 0) { text = LAYERED_TXT[live]; return 2; }
                if (e.Classic.Length > 0 && e.ClassicGain > -60f) { text = "CLASSIC"; return 1; }
                text = "SILENT";
                return 0;
            }
            if (catClassic.Length > 0) { text = "CLASSIC"; return 1; }
            text = "SILENT";
            return 0;
        }

        /// <summary>
        /// The query is matched case-insensitively against id, location and state text, so typing a
        /// state word such as SILENT lists those rows. The tune's bus is used only in events mode;
        /// otherwise the catalogue bus is used, and any out-of-range bus falls into group 0.
        /// </summary>
        void AddEventRow(List<Row>[] per, string id, string where, string catClassic, int catBus, Scan.SoundEvent e, string q)
        {
            int st = _mode == ModeTheme ? ThemeStateOf(id, out var txt) : StateOf(e, catClassic, out txt);
            if (q.Length > 0 && id.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                && where.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                && txt.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) return;
            int bus = e != null && _mode == ModeEvents ? e.Bus : catBus;
            if (bus < 0 || bus >= per.Length) bus = 0;
            per[bus].Add(new Row { Kind = 1, Id = id, Where = where, State = st, StateText = txt });
        }

        /// <summary>
        /// The clip count is capped at MaxG before indexing CLIPS_TXT. A bed missing from the tune
        /// reads as NO CLIPS with state 0.
        /// </summary>
        void AddBedRow(List<Row> into, string id, string where, string q)
        {
            var bed = Tune.FindBed(id);
            int clips = bed != null ? bed.Clips.Length : 0;
            string txt = clips > 0 ? CLIPS_TXT[Math.Min(clips, MaxG)] : "NO CLIPS";
            if (q.Length > 0 && id.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                && where.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                && txt.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) return;
            into.Add(new Row { Kind = 2, Id = id, Where = where, State = clips > 0 ? 2 : 0, StateText = txt });
        }

        void RebuildRows()
        {
            _rowsDirty = false;
            _rowsAt = Time.unscaledTime + 0.2f;   // while find-as-you-type rests
            CatSet();
            string q = _find.Trim();
            // One list per bus, indexed like SoundBuses.LABELS and _realClassic.
            var per = new List<Row>[7];
            for (int i = 0; i < per.Length; i++) per[i] = new List<Row>();
            bool theme = _mode == ModeTheme;
            if (theme) _edCount = 0;
            for (int i = 0; i < Scan.SoundCatalog.ALL.Length; i++)
            {
                var c = Scan.SoundCatalog.ALL[i];
                // In theme mode no tune event is passed, so the tune never affects the theme
                // view's states or buses.
                AddEventRow(per, c.Id, c.Where, c.Classic, c.Bus, theme ? null : Tune.Find(c.Id), q);
            }
            // Tune events absent from the catalogue are listed only outside theme mode, under
            // their own bus.
            if (!theme)
            {
                for (int i = 0; i < Tune.Events.Count; i++)
                {
                    var e = Tune.Events[i];
                    if (!_catIds.Contains(e.Id))
                        AddEventRow(per, e.Id, "(not in the catalogue)", e.Classic, e.Bus, e, q);
                }
            }
            _rows.Clear();
            _groupY.Clear();
            _groupName.Clear();
            for (int b = 0; b < per.Length; b++)
            {
                if (per[b].Count == 0) continue;
                // Each group's header offset in pixels is its row index times RowH. After a first
                // group of one header and five rows, the next header is row 6, at 6 * RowH.
                // DrawList's tabs scroll to these offsets.
                _groupY.Add(_rows.Count * RowH);
                _groupName.Add(Scan.SoundBuses.LABELS[b]);
                _rows.Add(new Row { Kind = 0, Text = Scan.SoundBuses.LABELS[b] + "  (" + per[b].Count + ")" + (!theme && _realClassic[b] ? "      CLASSIC SWITCH ON" : "") });
                _rows.AddRange(per[b]);
            }
            // Theme mode lists events only, with no beds group.
            if (theme) return;
            var beds = new List<Row>();
            for (int i = 0; i < Scan.SoundTune.BED_IDS.Length; i++)
                AddBedRow(beds, Scan.SoundTune.BED_IDS[i],
                    i < Scan.SoundCatalog.BED_WHERE.Length ? Scan.SoundCatalog.BED_WHERE[i] : "", q);
            // Tune beds whose ids are not in BED_IDS still get a row, marked as unplayed.
            for (int i = 0; i < Tune.Beds.Count; i++)
                if (Array.IndexOf(Scan.SoundTune.BED_IDS, Tune.Beds[i].Id) < 0)
                    AddBedRow(beds, Tune.Beds[i].Id, "(not a vale bed: nothing plays it)", q);
            if (beds.Count > 0)
            {
                _groupY.Add(_rows.Count * RowH);
                _groupName.Add("BEDS");
                _rows.Add(new Row { Kind = 0, Text = "BEDS  (" + beds.Count + ")      looped ambience the vale fades by the sky" });
                _rows.AddRange(beds);
            }
        }

        /// <summary>
        /// Remembers the current slot and kind picks by name, rebuilds both lists sorted and
        /// de-duplicated with the "all" entry at 0, then restores each pick by name. A name that
        /// has vanished gives IndexOf -1, clamped to 0, which is "all".
        /// </summary>
        void BuildFacets()
        {
            string oldSlot = _slotIdx > 0 && _slotIdx < _slots.Count ? _slots[_slotIdx] : null;
            string oldCat = _catIdx > 0 && _catIdx < _cats.Count ? _cats[_catIdx] : null;
            var slots = new SortedDictionary<string, bool>(StringComparer.Ordinal);
            var cats = new SortedDictionary<string, bool>(StringComparer.Ordinal);
            for (int i = 0; i < _lib.Count; i++)
            {
                for (int s = 0; s < _lib[i].Slots.Length; s++) slots[_lib[i].Slots[s]] = true;
                if (_lib[i].Category.Length > 0) cats[_lib[i].Category] = true;
            }
            _slots.Clear();
            _slots.Add("all slots");
            _slots.AddRange(slots.Keys);
            _cats.Clear();
            _cats.Add("all kinds");
            _cats.AddRange(cats.Keys);
            _slotIdx = oldSlot != null ? Math.Max(0, _slots.IndexOf(oldSlot)) : 0;
            _catIdx = oldCat != null ? Math.Max(0, _cats.IndexOf(oldCat)) : 0;
        }

        /// <summary>
        /// _libView holds indices into _lib for the clips that pass the kind, slot and text filters
        /// together.
        /// </summary>
        void RebuildLibView()
        {
            _libViewDirty = false;
            _libView.Clear();
            string q = _libFind.Trim().ToLowerInvariant();
            string slot = _slotIdx > 0 && _slotIdx < _slots.Count ? _slots[_slotIdx] : null;
            string cat = _catIdx > 0 && _catIdx < _cats.Count ? _cats[_catIdx] : null;
            for (int i = 0; i < _lib.Count; i++)
            {
                var c = _lib[i];
                if (cat != null && c.Category != cat) continue;
                if (slot != null && Array.IndexOf(c.Slots, slot) < 0) continue;
                // The query is lowered and matched ordinally, so it finds text stored in lower
                // case in Search.
                if (q.Length > 0 && c.Search.IndexOf(q, StringComparison.Ordinal) < 0) continue;
                _libView.Add(i);
            }
            // A selection past the end of the library is dropped to -1.
            if (_libSel >= _lib.Count) _libSel = -1;
            _libHead = _lib.Count == 0 ? "" : _libView.Count + " of " + _lib.Count + " clips" + (_libSkipped > 0 ? "   (" + _libSkipped + " rows skipped)" : "");
        }

        // -- the strip and the viewport --

        internal void DrawTool(Rect r)
        {
            Styles();
            if (_mode == ModeMusic) { DrawMusicTool(r); return; }
            if (_mode == ModeTheme) { DrawThemeTool(r); return; }
            // The last-played text is refreshed only on Layout events, so it stays the same
            // between the Layout and Repaint passes of one frame.
            if (Scan.SoundBank.Fired != _firedSeen && Event.current.type == EventType.Layout)
            {
                _firedSeen = Scan.SoundBank.Fired;
                _lastText = "last played: " + Scan.SoundBank.Last;
            }
            GUILayout.BeginArea(new Rect(r.x + 10f, r.y + 5f, r.width - 20f, r.height - 8f));
            GUILayout.BeginHorizontal();
            GUILayout.Label(G_SELECTED, LabStyle.Head, GUILayout.Width(86));
            GUILayout.Label(_selTitle, LabStyle.Value, GUILayout.Width(520), GUILayout.Height(RowH));
            GUILayout.FlexibleSpace();
            DrawModeSwitch();
            GUILayout.Space(10);
            GUILayout.Label(G_VOL, LabStyle.Small, GUILayout.Width(50));
            float v = Scan.Sfx.Volume, w = GUILayout.HorizontalSlider(v, 0f, 1f, LabStyle.Slider, LabStyle.Thumb, GUILayout.Width(90));
            // The volume is written back only when the slider actually moved, not on every frame.
            if (Mathf.Abs(w - v) > 0.0001f) Scan.Sfx.Volume = w;
            GUILayout.Label(Mathf.RoundToInt(v * 100f) + "%", LabStyle.Value, GUILayout.Width(40));
            GUILayout.EndHorizontal();
            GUILayout.Space(3);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent(_selKind == KindBed ? "BED ON/OFF" : "PLAY", _selKind == KindBed
                ? "start / stop this bed at full level (the vale would set the level)  (Space)"
                : "play the selected event as the game does (the ration is skipped)  (Space)"),
                LabStyle.BtnPri, GUILayout.Width(_selKind == KindBed ? 100 : 70), GUILayout.Height(26))) Play(false);
            if (GUILayout.Button(new GUIContent("PLAY x5", "five plays, 120 ms apart: hear the round robin (never the same clip twice running) and the streak ladder"), LabStyle.Btn, GUILayout.Width(80), GUILayout.Height(26)))
                Play(true);
            if (GUILayout.Button(new GUIContent("PLAY CLASSIC", "today's synth recipe of this event, alone (at its bus) -- the A in an A/B"), LabStyle.Btn, GUILayout.Width(LabelW), GUILayout.Height(26)))
                PlayClassic();
            if (GUILayout.Button(new GUIContent("STOP", "silence every voice and every bed audition"), LabStyle.Btn, GUILayout.Width(62), GUILayout.Height(26)))
                StopAudition();
            GUILayout.Space(14);
            GUILayout.Label(new GUIContent("HEAR", "A/B: every sound through the tune, or every bus switched to today's synth (lab only, never saved)"), LabStyle.Head, GUILayout.Width(46));
            if (LabGui.Pick(!_abClassic, new GUIContent("THE TUNE", "your layers and buses"), GUILayout.Width(88), GUILayout.Height(26))) SetAB(false);
            if (LabGui.Pick(_abClassic, new GUIContent("ALL CLASSIC", "every bus plays today's synth alone -- compare, then flip back"), GUILayout.Width(110), GUILayout.Height(26))) SetAB(true);
            GUILayout.FlexibleSpace();
            GUILayout.Label(_lastText, LabStyle.Small, GUILayout.Width(210));
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Music mode takes over the whole viewport. Other modes share a list on the left with
        /// panes on the right.
        /// </summary>
        internal void DrawViewport(Rect vr)
        {
            Styles();
            if (_mode == ModeMusic) { DrawMusicView(vr); return; }
            var ev = Event.current;
            // A click inside the viewport or any key press opens an edit through BeginEdit, before
            // anything is drawn.
            if ((ev.type == EventType.MouseDown && vr.Contains(ev.mousePosition)) || ev.type == EventType.KeyDown)
                BeginEdit();
            LabStyle.Fill(vr, LabStyle.TexPage);
            // The list takes 42% of the width, clamped to 320–540 px: a 1000 px viewport gives
            // 420.
            float listW = Mathf.Clamp(vr.width * 0.42f, 320f, 540f);
            var list = new Rect(vr.x + 8f, vr.y + 8f, listW, vr.height - 16f);
            float rx = list.xMax + 8f;
            float rw = vr.xMax - 8f - rx;
            // When the right side would be narrower than 200 px, only the list is drawn, at full
            // width.
            if (rw < 200f)
            {
                DrawList(new Rect(vr.x + 8f, vr.y + 8f, vr.width - 16f, vr.height - 16f));
                return;
            }
            if (_mode == ModeTheme) { DrawList(list); DrawThemePane(new Rect(rx, vr.y + 8f, rw, vr.height - 16f)); return; }
            // The bus panel gets the height left after 186 px, clamped to 120–246: a 600 px
            // viewport gives 246 and a 250 px one gives 120.
            float busH = Mathf.Min(246f, Mathf.Max(120f, vr.height - 16f - 170f));
            var buses = new Rect(rx, vr.y + 8f, rw, busH);
            DrawList(list);
            DrawBuses(buses);
            DrawLibrary(new Rect(rx, buses.yMax + 8f, rw, vr.yMax - 8f - (buses.yMax + 8f)));
        }

        void DrawList(Rect r)
        {
            LabStyle.Fill(r, LabStyle.TexPanel);
            float x = r.x + 8f, inner = r.width - 16f, y = r.y + 6f;
            GUI.Label(new Rect(x, y, 46f, RowH), G_FIND, LabStyle.Head);
            GUI.SetNextControlName("sound-find");
            // The field gives up 30 px while the clear button is shown.
            string f = GUI.TextField(new Rect(x + 48f, y, inner - 48f - (_find.Length > 0 ? 30 : 0), RowH), _find, LabStyle.Field);
            if (f != _find)
            {
                _find = f;
                _rowsDirty = true;
                _rowsAt = 0f;
                // New find text restarts the list at the top and rebuilds it with no wait.
                _listScroll = Vector2.zero;
            }
            if (_find.Length > 0 && GUI.Button(new Rect(x + inner - 26f, y, 26f, RowH), "x", LabStyle.Btn))
            {
                _find = "";
                // Dropping keyboard focus lets the field show the cleared text, because a focused
                // IMGUI text field keeps its own edit buffer.
                GUIUtility.keyboardControl = 0;
                _rowsDirty = true;
                _rowsAt = 0f;
            }
            y += RowH + 6f;
            int groups = _groupName.Count;
            if (groups > 0)
            {
                // One equal-width tab per group; a click scrolls the list to that group's header
                // offset.
                float gw = inner / groups;
                for (int i = 0; i < groups; i++)
                    if (GUI.Button(new Rect(x + i * gw, y, gw - 2f, LibRowH), _groupName[i], LabStyle.Tab))
                        if (i < _groupY.Count) _listScroll.y = _groupY[i];
                y += RowH + 2f;
            }
            var view = new Rect(r.x + 4f, y, r.width - 8f, r.yMax - y - 4f);
            float contentW = view.width - 18f;
            _listScroll = GUI.BeginScrollView(view, _listScroll, new Rect(0f, 0f, contentW, _rows.Count * RowH));
            // Only the visible rows, plus one row of margin on each side, are drawn. If RowH were
            // 20, a scroll of 100 would start at row 4.
            int first = Mathf.Max(0, (int)(_listScroll.y / RowH) - 1);
            int last = Mathf.Min(_rows.Count - 1, (int)((_listScroll.y + view.height) / RowH) + 1);
            int nk = -1;
            string nid = null;
            for (int i = first; i <= last; i++)
            {
                var it = _rows[i];
                var rr = new Rect(0f, i * RowH, contentW, LibRowH);
                if (it.Kind == 0)
                {
                    GUI.Label(rr, it.Text, LabStyle.Head);
                    continue;
                }
                bool on = it.Kind == _selKind && it.Id == _selId;
                // The click is only recorded here. Select runs after the scroll view has been
                // closed.
                if (GUI.Button(rr, it.Id, on ? LabStyle.RowOn : LabStyle.Row)) { nk = it.Kind; nid = it.Id; }
                GUI.Label(new Rect(rr.x + 196f, rr.y, Mathf.Max(10f, rr.width - 196f - 98f), rr.height), it.Where, LabStyle.LabelDim);
                // The state column is coloured by state: 2 is green, 1 amber, anything else dim.
                GUI.Label(new Rect(rr.xMax - 98f, rr.y, 92f, rr.height), it.StateText, it.State == 2 ? _stLayered : it.State == 1 ? _stClassic : _stSilent);
            }
            GUI.EndScrollView();
            if (nid != null) Select(nk, nid);
        }

        void DrawBuses(Rect r)
        {
            LabStyle.Fill(r, LabStyle.TexPanel);
            GUILayout.BeginArea(new Rect(r.x + 8f, r.y + 6f, r.width - 16f, r.height - 10f));
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("THE BUSES", "seven buses: a gain each (on top of the operator's SYS level) and a CLASSIC switch that plays that bus's events as today's synth alone -- the one-switch revert"), LabStyle.Head, GUILayout.Width(110));
            GUILayout.Label(_abClassic ? "hearing: ALL CLASSIC (A/B)" : "hearing: the tune", _abClassic ? LabStyle.LabelOn : LabStyle.Small, GUILayout.ExpandWidth(true));
            if (LabGui.Pick(!_abClassic, new GUIContent("A  THE TUNE", "A/B: hear your layers"), GUILayout.Width(100), GUILayout.Height(RowH))) SetAB(false);
            if (LabGui.Pick(_abClassic, new GUIContent("B  CLASSIC", "A/B: every bus plays today's synth alone (lab only, never saved)"), GUILayout.Width(100), GUILayout.Height(RowH))) SetAB(true);
            GUILayout.EndHorizontal();
            // One row per bus: its gain in the tune, and its CLASSIC switch.
            for (int i = 0; i < 7; i++)
            {
                GUILayout.BeginHorizontal();
                if (LabGui.Float(BUS_KEY[i], BUS_GC[i], ref Tune.BusGain[i], -24f, 12f, 0f, 100f)) Touched();
                bool c = _realClassic[i];
                if (LabGui.Pick(c, c ? "CLASSIC ON" : "classic off", GUILayout.Width(96), GUILayout.Height(LibRowH)))
                {
                    // Unlike the A/B choice, the per-bus switch calls Touched, so it counts as a
                    // change to the tune. ApplyFlags runs first so the change is heard at once.
                    _realClassic[i] = !c;
                    ApplyFlags();
                    Touched();
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndArea();
        }
    }
}
