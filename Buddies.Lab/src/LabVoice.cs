/*
 * Runs the lab's voice station, which lets you edit, hear, save and export the creature voice. It
 * keeps two slider sets: A (Tune) is what the controls edit, and B is a fixed copy to compare
 * against. Whichever one is heard goes to the voice bus and to every take. Takes are planned onto
 * a claimed voice channel about 0.6 s ahead of its clock, so a slider moved during playback
 * reaches the next notes. Update drives the throttled dirty check, the delayed autosave, the
 * delayed rebuild of the buddies' voices, the end of an acting clip, the take feeding and the
 * export thread's message. Every edit runs BeginEdit then Touched, and CheckDirty compares the
 * sliders with the working preset and the baked voice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Buddies.Body;
using Buddies.Body.Kit;

namespace Buddies.Lab {

/// <summary>
/// VOICE — every slider of the creature voice, what each one does, heard LIVE: your sliders
/// (A), or B (your sliders as held, the baked voice as it ships, or prototype 2's defaults).
/// PLAY takes through it (coo / blip / bloop / squeak / babble / mumble / giggle / laugh ...,
/// prototype 2's reel and conversation, the buddies' own voices); the MOMENTS tab plays the
/// game's acting moments on a lab buddy; PRESETS saves / pushes / bakes. The schema is
/// VoiceSchema, the same table the game reads (VoiceTune / VoiceBus).
/// </summary>
internal sealed class LabVoice : IPresetHost {
    /// <summary>
    /// The owning app, used for messages, presets, adb and the buddy stage.
    /// </summary>
    private readonly StyleLabApp _app;

    // ---- the two voices (every slider of them is shown and saved) ----
    internal readonly VoiceTune Tune = new VoiceTune();            // A: the sliders
    /// <summary>
    /// Only whole copies are written into B (HoldB, BProto, BBaked). The controls never touch it,
    /// so B stays fixed while A changes.
    /// </summary>
    private readonly VoiceTune _b = new VoiceTune();               // B: what A/B listens to
    internal bool OnB { get { return _onB; } }                     // listening to B instead of A
    private bool _onB;
    internal string BWhat { get { return _bWhat; } }
    /// <summary>
    /// Starts matching what _b holds, since a fresh VoiceTune carries the schema defaults.
    /// </summary>
    private string _bWhat = "prototype 2 (the defaults)";
    /// <summary>
    /// An empty name means there is no working preset. SAVE then needs a typed name, and
    /// PreviewOnPhone refuses to send.
    /// </summary>
    private string _workingName = "";
    /// <summary>
    /// The working preset's values as last loaded, saved or restored. CheckDirty compares Tune.V
    /// with this for the 'unsaved' flag. An empty array never equals the sliders, so the voice then
    /// reads as unsaved.
    /// </summary>
    private double[] _workingV;
    internal BakedState BakedSt = new BakedState { Kind = "voice" };
    /// <summary>
    /// The baked voice's values, or a fresh VoiceTune's defaults when nothing valid is baked.
    /// RefreshBaked replaces it on each disk read.
    /// </summary>
    private double[] _bakedV;
    internal bool ChangedVsBaked { get { return _dirtyBaked; } }   // differs from the shipped voice (set by CheckDirty)

    /// <summary>
    /// Takes, the bus, exports, Act and buddy identities all read this rather than Tune. So while B
    /// is heard, new notes follow B until Touched flips back to A.
    /// </summary>
    private VoiceTune Active { get { return _onB ? _b : Tune; } }
    private bool _dirtyBaked, _dirtyWorking;
    /// <summary>
    /// A dirty check is only requested here. Update runs CheckDirty at most once every 0.3 s, using
    /// _checkAt as the earliest time for the next run.
    /// </summary>
    private bool _needCheck = true;
    private float _checkAt;

    // ---- the take: what PLAY hears ----
    internal readonly VoiceIdentity[] Proto = VoiceReel.ProtoVoices();
    internal int Pick;                  // 0..3 = prototype 2's four; 4.. = a lab buddy (buddy = Pick - 4)
    internal string Take = "babble:chatter";
    internal bool Loop;                 // repeat the take
    internal bool Vary;                 // OFF: the same take each play; ON: a new one each time
    internal string Sounding = "";      // the label now sounding (for the read-out)

    /// <summary>
    /// The channel claimed by the last StartTake. It is kept after the take ends so Stop can still
    /// clear it.
    /// </summary>
    private VoiceChannel _ch;
    private VoiceReel _reel;
    private double _t0;                 // the take's start on the channel's own clock
    /// <summary>
    /// A scratch buffer reused for each planning step of the reel. It is cleared before every Next
    /// so no note is posted twice.
    /// </summary>
    private readonly NoteSink _sink = new NoteSink(2048);
    /// <summary>
    /// Counts VARY plays so each one gets its own seed.
    /// </summary>
    private int _takeN;

    // ---- how you hear it ----
    internal bool GameLaw;              // OFF hears in the lab: every sound, the buddies' idle touches quiet. ON the pacing law the phone runs (PACING tab)
    private float _restUntil = -1f;     // looping: the rest between two plays
    private float _actUntil = -1f;      // when the buddies' own acting sound has ended (then the lab listens to itself again)

    // ---- the buddies' own voices ----
    private float _rebuildVoicesAt = -1f;

    // ---- edits ----
    private const float LabelW = 172f;
    /// <summary>
    /// Index into VoiceSchema.TABS of the tab shown.
    /// </summary>
    private int _tab;
    private Vector2 _scroll;
    /// <summary>
    /// Whole-slider snapshots, oldest first. PushUndo caps the list at 64.
    /// </summary>
    private readonly List<double[]> _undo = new List<double[]>();
    /// <summary>
    /// Taken by BeginEdit at the start of a gesture and pushed to undo only by the first Touched. A
    /// click that changes nothing therefore leaves no undo step.
    /// </summary>
    private double[] _snap;
    /// <summary>
    /// The two-click reset confirm stores the armed button's key here ('all:p2', '&lt;tab&gt;:p2'
    /// or '&lt;tab&gt;:baked'). A second click counts only before _confirmUntil, 4 s after arming.
    /// </summary>
    private string _confirm;
    private float _confirmUntil;
    /// <summary>
    /// Each Touched moves this 3 s ahead, so the autosave lands 3 s after the last edit.
    /// </summary>
    private float _autosaveAt = -1f;
    /// <summary>
    /// An autosave found at Begin that differs from the opening sliders, and its readable note.
    /// Null JSON means there is nothing to offer.
    /// </summary>
    private string _restoreJson, _restoreNote;

    // ---- export (WAV on a thread; the sliders are copied first) ----
    internal bool Exporting { get { return _exporting; } }
    /// <summary>
    /// The export thread writes these and Update reads them on the main thread, with volatile
    /// instead of a lock. Update shows the message only after _exporting has gone false.
    /// </summary>
    private volatile string _exportMsg;
    private volatile bool _exportWarn;
    private volatile bool _exporting;

    // ---- derived tables ----
    private static List<string>[] _groups;                    // per tab: the schema's group names, in order
    /// <summary>
    /// Maps a 'tab|group' key to the slider ids of that group, in schema order.
    /// </summary>
    private static Dictionary<string, List<int>> _ids;
    /// <summary>
    /// The tooltip text for each slider, indexed by slider id.
    /// </summary>
    private static string[] _tips;
    /// <summary>
    /// Created on first use by the Green property.
    /// </summary>
    private static GUIStyle _green;

    public LabVoice(StyleLabApp app) { _app = app; }
    /// <summary>
    /// The key used for the preset and baked files through LabDisk and LabPaths.
    /// </summary>
    public string Kind { get { return "voice"; } }
    public string Title { get { return "VOICE"; } }
    public string WorkingName { get { return _workingName; } }
    public bool Unsaved { get { return _dirtyWorking; } }

    // ======================================================================== life

    internal void Begin() {
        // The baked values are read first because the sliders are opened from them.
        RefreshBaked();
        Array.Copy(_bakedV, Tune.V, Tune.V.Length);       // open on the voice the game ships
        _workingName = BakedSt.Ok ? BakedSt.Name : "";
        // The working reference starts equal to the sliders, so nothing reads as unsaved at open.
        _workingV = Copy(Tune.V);
        VoiceBus.UseLab(Tune);                            // the preview routes the LAB's tune, never the game's
        // Applies the lab's listening rules to the router before anything plays.
        Listening();
        // Runs after the sliders are set, because it offers a restore only when the autosave
        // differs from them.
        CheckAutosave();
        // Without a router the station stays silent. StartTake reports that when PLAY is pressed.
        if (VoiceBus.Router == null) {
            Debug.LogWarning("[LAB] the voice bus did not start -- the VOICE station cannot sound");
            return;
        }
        Debug.Log("[LAB] voice: " + (BakedSt.Ok ? "the baked '" + BakedSt.Name + "'"
            : BakedSt.Problem != null ? "PROBLEM with the baked voice (" + LabText.Ascii(BakedSt.Problem) + ") -- prototype 2"
            : "nothing baked -- prototype 2 (the defaults)"));
    }

    /// <summary>
    /// Rereads the baked voice from disk on every call. If the baked text does not parse, the
    /// reason is kept as Problem, the text is dropped, and a fresh VoiceTune's defaults stand in
    /// for the values.
    /// </summary>
    internal void RefreshBaked() {
        BakedSt = LabDisk.ReadBaked(Kind);
        var t = new VoiceTune();
        if (BakedSt.Ok) {
            string why; var parsed = VoiceTune.FromJson(BakedSt.Text, out why);
            if (why == null) t = parsed;
            else { BakedSt.Problem = why; BakedSt.Text = null; }
        }
        _bakedV = Copy(t.V);
        // The sliders now compare against new baked values, so the flags need a recheck.
        _needCheck = true;
    }

    internal void Update() {
        // The timers use unscaled time, so a paused or slowed game clock does not stall them. A
        // value of -1 means the timer is off.
        float now = Time.unscaledTime;
        // CheckDirty runs after a request, with at least 0.3 s between runs.
        if (_needCheck && now >= _checkAt) { _checkAt = now + 0.3f; _needCheck = false; CheckDirty(); }
        if (_autosaveAt > 0f && now >= _autosaveAt) { _autosaveAt = -1f; Autosave(false); }
        if (_rebuildVoicesAt > 0f && now >= _rebuildVoicesAt) { _rebuildVoicesAt = -1f; RebuildVoices(); }
        // When an acting clip's time is up, Listening puts the lab's floor back.
        if (_actUntil > 0f && now >= _actUntil) { _actUntil = -1f; Listening(); }
        // Feed runs every frame. It tops up the playing take, or restarts a LOOP after its rest.
        Feed();
        // The message is shown once the thread has cleared _exporting, and then cleared so it
        // appears only once.
        if (_exportMsg != null && !_exporting) { _app.Say(_exportMsg, _exportWarn); _exportMsg = null; }
    }

    internal void Leave() { Stop(); }
    /// <summary>
    /// Stops the take, then releases what the router holds under this owner.
    /// </summary>
    internal void Dispose() { Stop(); if (VoiceBus.Router != null) VoiceBus.Router.Release(this); }

    /// <summary>
    /// The lab's listening rules put on the bus, owned by VOICE. Called at entry, when
    /// GAME / LAB flips, and when the buddies' own acting clip has ended.
    /// </summary>
    internal void Listening() {
        // The router may not exist; the rules are then skipped.
        var r = VoiceBus.Router;
        if (r == null) return;
        r.Audition = !GameLaw;                                   // the buddies' idle touches are quiet while you hear YOUR take
        // Floor is 1 only in LAB listening with no acting clip running. GAME listening, or an Act
        // in progress, sets it to 0.
        r.Floor = (GameLaw || _actUntil > 0f) ? 0 : 1;
        r.Mode = 0;
    }

    // ======================================================================== the take

    internal BuddyStage Stage { get { return _app.Buddy == null ? null : _app.Buddy.Stage; } }

    /// <summary>
    /// Zero when there is no buddy app or stage.
    /// </summary>
    internal int BuddyCount { get { var s = Stage; return s == null ? 0 : s.Creatures.Count; } }

    /// <summary>
    /// Bounds-checked: a missing stage or an index out of range returns null instead of throwing.
    /// </summary>
    internal BuddyStage.Creature Creature(int i) {
        var s = Stage;
        return s == null || i < 0 || i >= s.Creatures.Count ? null : s.Creatures[i];
    }

    /// <summary>
    /// A buddy with a live voice returns that voice's identity. Otherwise an identity is built from
    /// its seed, stature, girth and tempo (1.0 each when it has no traits), its material, its
    /// register, the stage's life stage and the heard tune.
    /// </summary>
    internal VoiceIdentity BuddyIdentity(int i) {
        var c = Creature(i);
        if (c == null) return null;
        if (c.Voice != null) return c.Voice.Id;   // the real thing when it has one
        var tr = c.T;
        // Passing Active means that while B is heard, the built identity follows B's sliders.
        return VoiceIdentity.Of(c.Seed,
            tr != null ? tr.stature : 1.0, tr != null ? tr.girth : 1.0, tr != null ? tr.tempo : 1.0,
            c.VoiceMat, c.VoiceReg, Stage.LifeF, Active);
    }

    /// <summary>
    /// Picks below 4 are clamped into the four prototype voices, so a negative pick gives the first
    /// one. Higher picks name buddy Pick - 4, and fall back to the first prototype when that buddy
    /// is gone, for example after the stage is rebuilt smaller.
    /// </summary>
    internal VoiceIdentity Picked() {
        if (Pick < 4) return Proto[Mathf.Clamp(Pick, 0, 3)];
        return BuddyIdentity(Pick - 4) ?? Proto[0];
    }

    /// <summary>A short name for the picked voice (the read-out and the exports).</summary>
    internal string VoiceName(int pick) {
        // PROTO_NAMES entries hold a double space. Collapsing it turns 'A  coo' into "prototype
        // 2's A coo".
        if (pick < 4)
            return "prototype 2's " + PROTO_NAMES[Mathf.Clamp(pick, 0, 3)].Replace("  ", " ");
        var c = Creature(pick - 4);
        // Seeds over 12 characters are cut to their first 8 plus '...'. A 64-character seed shows
        // as 11 characters.
        return c == null ? "?" : (c.Seed.Length > 12 ? c.Seed.Substring(0, 8) + "..." : c.Seed);
    }

    internal static string ProtoName(int i) { return PROTO_NAMES[i]; }

    /// <summary>
    /// Returns at most four voices, taken in stage order, skipping any buddy that gives no
    /// identity.
    /// </summary>
    private VoiceIdentity[] BuddyVoices() {
        var list = new List<VoiceIdentity>();
        for (int i = 0; i < BuddyCount && list.Count < 4; i++) {
            var v = BuddyIdentity(i);
            if (v != null) list.Add(v);
        }
        return list.ToArray();
    }

    /// <summary>Rebuild the buddies' voices — call when the sliders that reach them change.
    /// Cheap enough to do on edit, never per frame.</summary>
    private void RebuildVoices() {
        // Nothing to rebuild without a stage.
        var s = Stage;
        if (s == null) return;
        // Exceptions from the rebuild are logged, not thrown, so Update keeps running.
        try { s.RebuildVoices(); }
        catch (Exception e) { Debug.LogWarning("[LAB] voice rebuild: " + LabText.Ascii(e.Message)); }
    }

    /// <summary>
    /// True while a reel is assigned. Feed clears it shortly after the reel ends, and Stop clears
    /// it at once.
    /// </summary>
    internal bool Playing { get { return _reel != null; } }

    internal void Play(string take) {
        // A null take replays the current one.
        Take = take ?? Take;
        StartTake(true);
    }

    /// <summary>
    /// Claims a channel under this owner and builds the reel for the current take. The say flag is
    /// false for LOOP restarts and Act, so those print no 'playing' message.
    /// </summary>
    private void StartTake(bool say) {
        var r = VoiceBus.Router;
        if (r == null) { _app.Say("the voice bus is not running -- no sound device?", true); return; }
        var ch = r.Claim(this, 5, Time.unscaledTimeAsDouble);
        if (ch == null) { _app.Say("no voice channel free", true); return; }
        _ch = ch;
        // If no reel can be built, the fresh channel stays in _ch with no reel, and Feed posts
        // nothing to it.
        _reel = MakeReel(Take);
        if (_reel == null) { _app.Say("nothing to play for '" + Take + "'", true); return; }
        // The take starts 0.05 s after the channel's clock, so the notes posted by the Feed below
        // are queued before the first is due.
        _t0 = ch.Now + 0.05;
        // Cancels any LOOP rest left from the previous take.
        _restUntil = -1f;
        // Posts the first stretch at once instead of waiting for the next Update.
        Feed();
        if (say) _app.Say("playing " + TakeName(Take) + " in " + VoiceName(Pick) + (_onB ? "  [B: " + _bWhat + "]" : "") + (Loop ? "   -- LOOP: move sliders while it plays" : ""), false);
    }

    /// <summary>
    /// Asks the channel to clear the notes already posted. Dropping the reel and the rest timer
    /// stops Feed from posting or restarting. Loop is left as it is, so STOP and Space clear it
    /// before calling this.
    /// </summary>
    internal void Stop() {
        if (_ch != null) _ch.RequestClear();
        _reel = null;
        _restUntil = -1f;
        Sounding = "";
    }

    /// <summary>
    /// 'reel' and single takes use the picked voice. 'talk' always uses the prototype voices.
    /// 'talk-lab' uses up to four buddy voices, or the prototypes when the stage gives none.
    /// </summary>
    private VoiceReel MakeReel(string take) {
        var v = Picked();
        if (take == "reel") return VoiceReel.Proto(v);
        if (take == "talk") return VoiceReel.Conversation(Proto);             // prototype 2's own four
        if (take == "talk-lab") { var bv = BuddyVoices(); return VoiceReel.Conversation(bv.Length > 0 ? bv : Proto); }
        // Without VARY the seed is the voice's seed XOR a fixed constant, so every play repeats
        // the same take. With VARY the counter is advanced first and the constant times the
        // counter goes into the XOR instead, so each play differs.
        uint seed = Vary ? v.Seed ^ (uint)(unchecked((int)0x9E3779B9) * ++_takeN) : v.Seed ^ 0x9E3779B9u;
        return VoiceReel.One(take, v, seed);
    }

    /// <summary>
    /// Does nothing until a channel has been claimed.
    /// </summary>
    private void Feed() {
        if (_ch == null) return;
        // Keep the take on the channel about 0.6 s ahead and hold the channel past its end.
        if (_reel != null) {
            // Read once per call, so all notes planned in this pass use the tune heard right now.
            var T = Active;
            // Plans step after step until the reel is done or its next step starts at least 0.6 s
            // ahead of the channel clock. For example, with _t0 = 10.0, At = 1.2 and Now = 10.7,
            // 11.2 - 10.7 = 0.5 is below 0.6, so one more step is planned.
            while (!_reel.Done && _t0 + _reel.At - _ch.Now < 0.6) {
                _sink.Clear();
                _reel.Next(_sink, T);
                for (int k = 0; k < _sink.Count; k++) {
                    var n = _sink.Items[k];
                    // Notes come back timed from the reel's start. Adding _t0 moves them onto the
                    // channel's clock.
                    n.Start += _t0;
                    _ch.Post(n);
                }
                // The read-out shows the moment last planned, which can run up to 0.6 s ahead of
                // what is heard.
                Sounding = _reel.Current;
            }
            // Renewed every frame, always to the reel's end plus 0.2 s.
            _ch.Hold(_t0 + _reel.Length + 0.2);               // past the end when it is done
            // The take counts as over 0.15 s after its end on the channel clock, inside the 0.2 s
            // hold. LOOP then schedules its rest from the PC_LOOPGAP slider, with at least 0.05 s.
            if (_reel.Done && _ch.Now > _t0 + _reel.Length + 0.15) {
                _reel = null;
                Sounding = "";
                if (Loop) _restUntil = Time.unscaledTime + Mathf.Max(0.05f, (float)Active.V[VoiceSchema.PC_LOOPGAP]);
            }
        } else if (Loop && _restUntil > 0f && Time.unscaledTime >= _restUntil) {
            _restUntil = -1f;
            StartTake(false);
        }
    }

    /// <summary>
    /// Turns a take code into its read-out. 'babble:muse' gives "babble (muse)" and 'word:hi' gives
    /// "the word 'hi'". A schema sound name gives its label in quotes, and anything else is
    /// returned unchanged.
    /// </summary>
    internal static string TakeName(string take) {
        if (take == "reel") return "prototype 2's reel (41 moments)";
        if (take == "talk") return "prototype 2's conversation";
        if (take == "talk-lab") return "the conversation in the lab buddies' voices";
        if (take.StartsWith("babble:", StringComparison.Ordinal)) return "babble (" + take.Substring(7) + ")";
        if (take.StartsWith("word:", StringComparison.Ordinal)) return "the word '" + take.Substring(5) + "'";
        var s = VoiceSchema.Sound(take);
        return s == null ? take : "'" + s.Label + "'";
    }

    // ========================================================== the acting moments (MOMENTS tab)

    private readonly Dictionary<string, int> _actVar = new Dictionary<string, int>();

    /// <summary>
    /// Play ONE of a moment's acting clips through the game's OWN path on the picked lab
    /// buddy: its face and its voice together (BuddyActor.PlayClip), the clip carrying its
    /// own sound in the schema's terms, the actor resolving it through the shaped voice.
    /// With a prototype voice picked, just its sound. The next listed variant each click.
    /// </summary>
    internal void Act(string group) {
        // The clip library is loaded before its groups are searched.
        Library.EnsureLoaded();
        ActClip clip = null;
        // Uses the first group with this name that has at least one variant. With 3 variants,
        // clicks 1 to 4 play variants 0, 1, 2 and 0.
        foreach (var d in Library.Groups)
            if (d.Name == group && d.Variants.Length > 0) {
                int n; _actVar.TryGetValue(group, out n);
                clip = d.Variants[n % d.Variants.Length];
                _actVar[group] = n + 1;
                break;
            }
        if (clip == null) { _app.Say("no acting clip '" + group + "'", true); return; }
        // Resolves under the heard tune to a sound index (negative means silent), an onset and a
        // priority.
        var e = VoiceMap.Resolve(clip, Active);
        var soundName = e.Sound >= 0 ? "'" + VoiceSchema.Sounds[e.Sound].Name + "'" : "no sound";
        if (Pick < 4) {                                   // a prototype voice has no body: just its sound
            if (e.Sound < 0) { _app.Say(clip.Id + " makes no sound (its MOMENTS choice resolves to silent)", false); return; }
            // The resolved sound becomes the take, so PLAY and LOOP afterwards repeat it.
            Take = VoiceSchema.Sounds[e.Sound].Name;
            StartTake(false);                             // one play, regardless of LOOP
            _app.Say(clip.Id + " -> " + soundName + " in " + VoiceName(Pick) + "   (a prototype voice has no body: pick a lab buddy to see it act)", false);
            return;
        }
        // Only a lab buddy with an actor can act. Otherwise the user is told how to turn acting
        // on.
        var c = Creature(Pick - 4);
        if (c == null || c.Actor == null) { _app.Say("that lab buddy is not acting -- turn 'new face on' on (BUDDY > EXPRESSION > Face)", true); return; }
        // The clip still plays without a voice; only the warning is added.
        if (c.Voice == null) _app.Say("that lab buddy has no voice yet (the bus rebuilds it) -- try again", true);
        // Face-only clips go to the Talk slot, all others to Override.
        c.Actor.PlayClip(clip, clip.FaceOnly ? ActSlot.Talk : ActSlot.Override);
        // The floor stays lifted for the clip's length divided by the buddy's tempo (at least
        // 0.25), plus 0.6 s. A 2 s clip at tempo 2 gives 1.6 s.
        _actUntil = Time.unscaledTime + clip.Dur / Mathf.Max(0.25f, (float)(c.T != null ? c.T.tempo : 1.0)) + 0.6f;   // the lab's link owns the bus until the action is over
        // Listening now sees _actUntil above zero and sets Floor to 0. Update calls it again when
        // the time runs out.
        Listening();
        if (c.Voice != null)
            _app.Say(clip.Id + " on " + c.Seed + " -> " + soundName
                + (e.Sound >= 0 ? " at " + Mathf.RoundToInt(e.Onset * 100f) + "% of the clip (priority " + e.Priority + ")" : "")
                + (GameLaw ? "   [the pacing law decides]" : ""), false);
    }

    internal int UndoCount { get { return _undo.Count; } }

    // ======================================================================== A / B

    internal void SetB(bool on, bool quiet = false) {
        // Does nothing when already on the requested side, so the call Touched makes on every edit
        // costs nothing while on A.
        if (_onB == on) return;
        _onB = on;
        var r = VoiceBus.Router;
        // Points the bus at the newly heard tune.
        if (r != null) r.SetTune(Active);
        // Buddy identities are built from Active, so they are rebuilt 0.05 s later.
        _rebuildVoicesAt = Time.unscaledTime + 0.05f;
        if (!quiet) _app.Say(on ? "listening to B: " + _bWhat + "   (the sliders still edit A -- the next slider move switches back to A)" : "listening to A: your sliders", false);
    }

    internal void HoldB() {
        // Copies A's values into B, so later edits to A leave B alone.
        Array.Copy(Tune.V, _b.V, _b.V.Length);
        // The time of day labels the held snapshot.
        _bWhat = "your sliders as held at " + DateTime.Now.ToString("HH:mm:ss");
        BChanged();
        _app.Say("B = " + _bWhat, false);
    }

    internal void BProto() {
        Array.Copy(new VoiceTune().V, _b.V, _b.V.Length);   // ONE place for the schema defaults
        _bWhat = "prototype 2 (the defaults)";
        BChanged();
        _app.Say("B = " + _bWhat, false);
    }

    internal void BBaked() {
        // Rereads the disk first, so B is what is baked now and not what was read at Begin.
        RefreshBaked();
        Array.Copy(_bakedV, _b.V, _b.V.Length);
        _bWhat = BakedSt.Ok ? "the baked '" + BakedSt.Name + "'" : "the baked voice (nothing baked: prototype 2)";
        BChanged();
        _app.Say("B = " + _bWhat, false);
    }

    /// <summary>
    /// Only matters while B is heard: the bus gets B's new values and the buddies' voices rebuild.
    /// While on A, nothing heard has changed.
    /// </summary>
    private void BChanged() {
        if (_onB) {
            var r = VoiceBus.Router;
            if (r != null) r.SetTune(_b);
            _rebuildVoicesAt = Time.unscaledTime + 0.05f;
        }
    }

    // ======================================================================== the tune (what PresetCodec serialises)

    internal void BeginEdit() { _snap = Copy(Tune.V); }

    /// <summary>
    /// The common path after any change to A. It pushes the gesture's snapshot to undo once, leaves
    /// B, schedules the dirty check and autosave, and runs the follow-ups the slider's tab needs. A
    /// null d means a bulk change (undo, reset, load, save) and triggers every follow-up.
    /// </summary>
    internal void Touched(VDef d) {
        if (_snap != null) { PushUndo(_snap); _snap = null; }
        if (_onB) SetB(false, true);                      // A speaks while you move it
        _needCheck = true;
        _autosaveAt = Time.unscaledTime + 3f;
        // IDENTITY sliders shape the buddies' voices, so those rebuild 0.25 s after the last such
        // edit.
        if (d == null || d.Tab == "IDENTITY") _rebuildVoicesAt = Time.unscaledTime + 0.25f;
        if (d == null || d.Tab == "MOMENTS" || d.Id == VoiceSchema.ON)   // the lab's clip links read the tune live
            { var rr = VoiceBus.Router; if (rr != null) rr.SetTune(Active); }
        // The take itself re-plans on its very next Feed (about 0.6 s ahead): the sentence in
        // the air keeps the pitch it was planned with, every NEW note sounds the fresh slider.
    }

    /// <summary>
    /// A null snapshot, or one equal to the newest entry, is skipped so bulk calls do not stack
    /// duplicate steps. Past 64 entries the oldest is dropped.
    /// </summary>
    private void PushUndo(double[] s) {
        if (s == null || (_undo.Count > 0 && Same(_undo[_undo.Count - 1], s))) return;
        _undo.Add(s);
        if (_undo.Count > 64) _undo.RemoveAt(0);
    }

    /// <summary>
    /// Pops the newest snapshot into the sliders. It is not kept anywhere afterwards, so an undo
    /// cannot be redone.
    /// </summary>
    internal void Undo() {
        if (_undo.Count == 0) { _app.Say("nothing to undo", false); return; }
        var s = _undo[_undo.Count - 1]; _undo.RemoveAt(_undo.Count - 1);
        Array.Copy(s, Tune.V, Tune.V.Length);
        // Clearing the gesture snapshot keeps the Touched below from pushing the pre-undo state
        // back onto the list.
        _snap = null;
        LabGui.ForgetEdits();
        Touched(null);
        _app.Say("undone (" + _undo.Count + " more steps)", false);
    }

    /// <summary>
    /// A null tab means every tab. Only sliders that differ from src are written and counted: a tab
    /// of 5 sliders with 2 off reports '2 sliders changed'. The state before the reset is pushed
    /// first, so UNDO can bring it back.
    /// </summary>
    internal void Reset(string tab, double[] src, string what) {
        PushUndo(Copy(Tune.V));
        int n = 0;
        foreach (var d in VoiceSchema.All)
            if ((tab == null || d.Tab == tab) && Tune.V[d.Id] != src[d.Id]) { Tune.V[d.Id] = src[d.Id]; n++; }
        LabGui.ForgetEdits();
        // Cleared for the same reason as in Undo.
        _snap = null;
        Touched(null);
        _app.Say((tab ?? "every tab") + " reset to " + what + " (" + n + " sliders changed) -- UNDO brings it back", false);
    }

    /// <summary>
    /// A new array on every call, so callers can keep or change it.
    /// </summary>
    internal double[] Defaults() { return new VoiceTune().V; }
    /// <summary>
    /// Rereads the disk and returns the field itself. Reset only reads it.
    /// </summary>
    internal double[] BakedValues() { RefreshBaked(); return _bakedV; }

    // ======================================================================== dirty / save

    private void CheckDirty() {
        // Exact element-by-element comparison. The empty array left by Forget counts as different.
        _dirtyBaked = !Same(Tune.V, _bakedV);
        _dirtyWorking = !Same(Tune.V, _workingV);
        // The per-tab counters refresh on the same 0.3 s throttle.
        CountTabs();
    }

    /// <summary>
    /// Cloning an array of doubles gives independent values.
    /// </summary>
    private static double[] Copy(double[] a) { return (double[])a.Clone(); }

    /// <summary>
    /// No tolerance here, unlike the 1e-9 used by the change counts. Null or a length mismatch
    /// counts as different.
    /// </summary>
    private static bool Same(double[] a, double[] b) {
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// Works on a clone, so whatever Sanitize changes goes only into the text and never into the
    /// sliders on screen.
    /// </summary>
    public string Serialize(string name) {
        var t = Tune.Clone();
        t.Sanitize();
        return t.ToJson(name ?? "");
    }

    /// <summary>Null when the text is a valid voice preset, else why not.</summary>
    public string Check(string json) { string why; VoiceTune.FromJson(json, out why); return why; }

    /// <summary>Load a preset into your sliders (never to disk; nothing live or baked changes).</summary>
    public bool Load(string json, string name, out string why) {
        // Parses first and changes nothing when the text is not a voice preset.
        var t = VoiceTune.FromJson(json, out why);
        if (why != null) { why = "not a voice preset: " + why; return false; }
        // The current sliders go onto undo, so a load can be taken back.
        PushUndo(Copy(Tune.V));
        Array.Copy(t.V, Tune.V, Tune.V.Length);
        _workingName = name ?? "";
        // The loaded values become the working reference.
        _workingV = Copy(t.V);
        Touched(null);
        // Cleared right away so the header does not show 'unsaved' until the throttled check runs.
        _dirtyWorking = false;
        return true;
    }

    /// <summary>
    /// Called after the preset is written. If the saved JSON parses, it becomes the working
    /// reference, and sliders that differ from it are brought into line through Touched. Otherwise
    /// the current sliders become the reference.
    /// </summary>
    public void Saved(string name, string json) {
        _workingName = name;
        string why; var t = VoiceTune.FromJson(json, out why);
        if (why == null) { _workingV = Copy(t.V); if (!Same(t.V, Tune.V)) { Array.Copy(t.V, Tune.V, Tune.V.Length); Touched(null); } }
        else _workingV = Copy(Tune.V);
        _dirtyWorking = false;
        // A saved voice makes the autosave stale. It is deleted, any error is ignored, and the
        // restore offer is withdrawn.
        try { System.IO.File.Delete(AutosavePath); } catch { }
        _restoreJson = null;
        _needCheck = true;
    }

    /// <summary>
    /// Acts only when the forgotten preset is the working one. The empty reference left behind
    /// makes the sliders read as unsaved.
    /// </summary>
    public void Forget(string name) {
        if (_workingName != name) return;
        _workingName = "";
        _workingV = new double[0];
        _dirtyWorking = true;
        _needCheck = true;
    }

    // ---- autosave + restore (one level back) ----

    private static string AutosavePath { get { return System.IO.Path.Combine(LabPaths.Autosave, "voice.json"); } }

    /// <summary>
    /// Skipped when nothing is unsaved, unless quitting. It is also skipped whenever the sliders
    /// equal the working reference, so quitting unchanged writes nothing. Failures are only logged.
    /// </summary>
    internal void Autosave(bool quitting) {
        if (!_dirtyWorking && !quitting) return;
        // A null reference does not stop the write.
        if (_workingV != null && Same(Tune.V, _workingV)) return;
        try {
            System.IO.Directory.CreateDirectory(LabPaths.Autosave);
            // Writes the sanitized sliders under the working name, in UTF-8.
            System.IO.File.WriteAllBytes(AutosavePath, LabDisk.Utf8.GetBytes(Serialize(_workingName)));
        } catch (Exception e) { Debug.LogWarning("[LAB] voice autosave failed: " + LabText.Ascii(e.Message)); }
    }

    /// <summary>
    /// Offers a restore only for an autosave that exists, parses, and differs from the opening
    /// sliders. Any read or parse error means no offer.
    /// </summary>
    private void CheckAutosave() {
        try {
            if (!System.IO.File.Exists(AutosavePath)) return;
            var json = LabDisk.Decode(System.IO.File.ReadAllBytes(AutosavePath));
            string why; var t = VoiceTune.FromJson(json, out why);
            if (why != null || Same(t.V, Tune.V)) return;
            _restoreJson = json;
            _restoreNote = "unsaved voice work from " + System.IO.File.GetLastWriteTime(AutosavePath).ToString("yyyy-MM-dd HH:mm")
                + (t.Name.Length > 0 ? " (on '" + t.Name + "')" : "");
        } catch { }
    }

    /// <summary>
    /// Null when there is no offer, even if a note was built before.
    /// </summary>
    internal string RestoreNote { get { return _restoreJson == null ? null : _restoreNote; } }

    /// <summary>
    /// Loads the autosave, then picks the working reference so 'unsaved' compares against the right
    /// thing. With a named preset file it uses that file's values. Otherwise it keeps the earlier
    /// reference when the name is unchanged, or uses an empty array that marks everything unsaved.
    /// </summary>
    internal void Restore() {
        if (_restoreJson == null) return;
        // Reads the name stored inside the autosave text.
        string nm, why2; LabDisk.Fields(_restoreJson, out nm, out why2);
        string err;
        // Load overwrites the working values and name, so both are saved first.
        var baseV = _workingV;
        var baseName = _workingName;
        if (Load(_restoreJson, nm, out err)) {
            _workingName = nm;
            var f = nm.Length > 0 ? LabPaths.PresetFile(Kind, nm) : null;
            if (f != null && System.IO.File.Exists(f)) {
                string whyF;
                var t = VoiceTune.FromJson(LabDisk.Decode(System.IO.File.ReadAllBytes(f)), out whyF);
                // A preset file that does not parse falls back to the earlier reference.
                _workingV = whyF == null ? Copy(t.V) : baseV;
            } else _workingV = nm == baseName ? baseV : new double[0];
            _needCheck = true;
            _app.Say("restored " + _restoreNote + " -- SAVE it to keep it", false);
        } else _app.Say("restore failed: " + err, true);
        // The offer goes either way. The autosave file stays on disk until a save or DISCARD
        // deletes it.
        _restoreJson = null;
    }

    /// <summary>
    /// Withdraws the offer and deletes the file, ignoring errors.
    /// </summary>
    internal void DropRestore() { _restoreJson = null; try { System.IO.File.Delete(AutosavePath); } catch { } }

    // ======================================================================== export (WAV)

    /// <summary>
    /// Offline-render takes to WAVs in the lab's voice\&lt;stamp&gt;\ folder — on a thread,
    /// with the sliders copied first so the file is the one the panel showed at the click
    /// even if you move one while it renders.
    /// </summary>
    internal void Export(bool allReels) {
        // One export at a time. The thread clears the flag when it finishes.
        if (_exporting) { _app.Say("an export is still running ...", false); return; }
        var T = Active.Clone();                            // the sliders: as they are now, pinned
        var jobs = new List<KeyValuePair<string, VoiceReel>>();   // (file name, the reel to render)
        // All reels means one file per prototype voice plus their conversation: five files with
        // the four voices.
        if (allReels) {
            foreach (var p in Proto)
                jobs.Add(new KeyValuePair<string, VoiceReel>("voicebox-" + p.Label, VoiceReel.Proto(p)));
            jobs.Add(new KeyValuePair<string, VoiceReel>("voicebox-conversation", VoiceReel.Conversation(Proto)));
        } else {
            var reel = MakeReel(Take);
            if (reel == null) { _app.Say("nothing to export", true); return; }
            // The file name joins the voice name and take name through FileName. "prototype 2's A
            // coo" and "babble (chatter)" give 'prototype-2-s-a-coo-babble-chatter'.
            jobs.Add(new KeyValuePair<string, VoiceReel>(FileName(VoiceName(Pick)) + "-" + FileName(TakeName(Take)), reel));
        }
        // Each export gets a fresh stamped folder under the lab's voice folder.
        var dir = System.IO.Path.Combine(System.IO.Path.Combine(LabPaths.Lab, "voice"), LabDisk.Stamp());
        var name = _workingName.Length > 0 ? _workingName : "lab";
        _exporting = true;
        _exportMsg = null;
        _app.Say("exporting " + jobs.Count + " WAV (48 kHz mono) ...", false);
        // The background thread renders from T, jobs, dir and name captured above, never the live
        // sliders. It reports only through the volatile fields, and IsBackground keeps it from
        // holding the process open at exit.
        new System.Threading.Thread(() => {
            string msg; bool warn = false;
            try {
                System.IO.Directory.CreateDirectory(dir);
                foreach (var j in jobs)
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, j.Key + ".wav"), VoiceReel.Wav(VoiceReel.Render(j.Value, T, 48000), 48000));
                // The tune that made the WAVs is saved beside them.
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "voice.json"), LabDisk.Utf8.GetBytes(T.ToJson(name)));
                msg = "exported " + jobs.Count + " WAV -> " + dir;
            } catch (Exception e) { msg = "export failed: " + e.Message; warn = true; }
            // Warn and message are set before _exporting drops, so Update never sees the flag
            // cleared without the message.
            _exportWarn = warn;
            _exportMsg = msg;
            _exporting = false;
        }) { IsBackground = true, Name = "lab-voice-export" }.Start();
    }

    internal void OpenExports() { LabPaths.Open(System.IO.Path.Combine(LabPaths.Lab, "voice")); }

    /// <summary>
    /// Lowercases the text and turns every character except a-z and 0-9 into '-'. Runs of '-' are
    /// then collapsed and trimmed from the ends; null gives an empty string.
    /// </summary>
    private static string FileName(string s) {
        var sb = new System.Text.StringBuilder();
        var low = (s ?? "").ToLowerInvariant();
        for (int i = 0; i < low.Length; i++) {
            char c = low[i];
            sb.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '-');
        }
        var x = sb.ToString();
        while (x.Contains("--")) x = x.Replace("--", "-");
        return x.Trim('-');
    }

    /// <summary>Push the WORKING voice (unbaked) to the phone over adb as a DEV preview: saves the sliders as the working preset first, a DEV build plays it from the next screen it opens. Nothing baked, no APK.</summary>
    internal void PreviewOnPhone() {
        // One adb step at a time.
        if (_app.Adb.Busy) { _app.Say("the phone is busy -- wait for the last adb step", true); return; }
        if (_workingName.Length == 0) { _app.Say("SAVE AS a name first -- the phone previews a named voice preset", true); return; }
        // An unsaved voice is saved under the working name first.
        if (_dirtyWorking) _app.Presets.Save(this, _workingName);
        // A successful save goes through Saved, which clears the flag. A flag still set means the
        // save was refused, so nothing is sent.
        if (_dirtyWorking) return;                 // a refused save
        string file = LabPaths.PresetFile(Kind, _workingName);
        // The pushed file must exist at the working preset's path.
        if (!System.IO.File.Exists(file)) { _app.Say("the working preset file is missing: " + file, true); return; }
        _app.Adb.Push(file, Kind, _workingName);
        _app.Say("sending the voice '" + _workingName + "' to the phone ... (a DEV build plays it from the next screen it opens)", false);
    }

    // ======================================================================== the layout (built once, from the schema)

    private static void BuildLayout() {
        // Built once per process and shared by all instances. A non-null _groups means the tables
        // exist.
        if (_groups != null) return;
        _groups = new List<string>[VoiceSchema.TABS.Length];
        for (int t = 0; t < _groups.Length; t++) _groups[t] = new List<string>();
        _ids = new Dictionary<string, List<int>>();
        _tips = new string[VoiceSchema.Count];
        foreach (var d in VoiceSchema.All) {
            // Sliders whose tab is not in TABS get no group and no tooltip.
            int t = Array.IndexOf(VoiceSchema.TABS, d.Tab);
            if (t < 0) continue;
            // Keyed by tab and group, so the same group name on two tabs stays two groups. A
            // group's place in its tab follows its first slider in schema order.
            var key = d.Tab + "|" + d.Group;
            List<int> ids;
            if (!_ids.TryGetValue(key, out ids)) {
                ids = new List<int>();
                _ids[key] = ids;
                _groups[t].Add(d.Group);
            }
            ids.Add(d.Id);
            // The range part of the tip: 'on / off', the number of choices, or min .. max
            // formatted against the slider's own range.
            string range = d.Kind == VKind.Bool ? "on / off"
                : d.Kind == VKind.Choice ? d.Choices.Length + " choices"
                : LabGui.Fmt((float)d.Min, (float)d.Min, (float)d.Max) + " .. " + LabGui.Fmt((float)d.Max, (float)d.Min, (float)d.Max);
            // The schema help, or the label when help is empty, followed by the name, range and
            // prototype 2 value in brackets.
            _tips[d.Id] = (d.Help.Length > 0 ? d.Help : d.Label)
                + "      [" + d.Name + "   " + range + "   prototype 2: " + DefText(d) + "]";
        }
    }

    /// <summary>
    /// Bool defaults use 0.5 as the threshold. Choice and int defaults are rounded, and a choice
    /// default indexes its list.
    /// </summary>
    private static string DefText(VDef d) {
        if (d.Kind == VKind.Bool) return d.Def >= 0.5 ? "ON" : "OFF";
        if (d.Kind == VKind.Choice) return d.Choices[(int)Math.Round(d.Def)];
        if (d.Kind == VKind.Int) return ((int)Math.Round(d.Def)).ToString();
        return LabGui.Fmt((float)d.Def, (float)d.Min, (float)d.Max);
    }

    /// <summary>
    /// Counts sliders more than 1e-9 from their default. The tab stars and the header total both
    /// read these counts.
    /// </summary>
    private void CountTabs() {   // per tab: sliders away from prototype 2
        for (int t = 0; t < _tabChanged.Length; t++) _tabChanged[t] = 0;
        foreach (var d in VoiceSchema.All)
            if (Math.Abs(Tune.V[d.Id] - d.Def) > 1e-9) {
                int t = Array.IndexOf(VoiceSchema.TABS, d.Tab);
                if (t >= 0) _tabChanged[t]++;
            }
    }

    /// <summary>
    /// Same 1e-9 test as CountTabs, for one group's ids.
    /// </summary>
    private int Changed(List<int> ids) {
        int n = 0;
        foreach (int id in ids)
            if (Math.Abs(Tune.V[id] - VoiceSchema.All[id].Def) > 1e-9) n++;
        return n;
    }

    /// <summary>
    /// Being in _open means toggled away from the default. For a default-open group, membership
    /// means closed: the first group of a tab starts open, one click adds its key, and Open then
    /// returns false.
    /// </summary>
    private bool Open(string key, bool byDefault = false) { return _open.Contains(key) != byDefault; }

    /// <summary>
    /// Toggles membership and asks LabGui for a relayout.
    /// </summary>
    private void Flip(string key, bool byDefault = false) {
        if (!_open.Remove(key)) _open.Add(key);
        LabGui.Relayout();
    }

    private readonly HashSet<string> _open = new HashSet<string>();
    private readonly int[] _tabChanged = new int[VoiceSchema.TABS.Length];
    private string _saveName = "";
    private string _find = "";
    private string _word = "hello";
    private string _chooser = "";                          // the choice group expanded to show every choice

    /// <summary>A one-click tour: show one tab.</summary>
    internal void TourTab(int i) {
        // An out-of-range index is ignored. The search is cleared so the chosen tab shows.
        if (i < 0 || i >= VoiceSchema.TABS.Length) return;
        _tab = i;
        _scroll = Vector2.zero;
        _find = "";
        LabGui.ForgetEdits();
    }

    // ======================================================================== tool-band content

    internal void DrawTool(Rect r) {
        // The tool band has two rows: the voice picker, REAL SEEDS and volume; then play, A/B and
        // listening controls.
        GUILayout.BeginArea(new Rect(r.x + 10, r.y + 5, r.width - 20, r.height - 8));
        GUILayout.BeginHorizontal();
        GUILayout.Label(new GUIContent("VOICE OF", "whose voice PLAY uses: prototype 2's four voices exactly as the curator heard them, or a lab buddy's own (its seed, size, material, life stage, register)"), LabStyle.Head, GUILayout.Width(80));
        for (int i = 0; i < 4; i++) {
            if (LabGui.Pick(Pick == i, new GUIContent(ProtoName(i), "prototype 2's voice " + Proto[i].Label + ": " + Line(Proto[i])),
                    GUILayout.Height(26), GUILayout.MinWidth(70))) { Pick = i; LabGui.Relayout(); }
        }
        GUILayout.Space(10);
        // Only the first eight buddies get a button.
        for (int i = 0; i < BuddyCount && i < 8; i++) {
            var c = Creature(i);
            if (LabGui.Pick(Pick == 4 + i, new GUIContent(Short(c.Seed), "the lab buddy " + c.Seed + "'s own voice -- ACT (MOMENTS) plays its acting with it"), GUILayout.Height(26), GUILayout.MinWidth(70))) { Pick = 4 + i; LabGui.Relayout(); }
        }
        if (GUILayout.Button(new GUIContent("REAL SEEDS", "four new lab buddies with 64-character seeds like a real recovery's -- their material, register and accent vary as the game's do (a word seed like 'aurora-7' reads as one material, one register and a flat accent)"), LabStyle.Btn, GUILayout.Width(96), GUILayout.Height(26))) { RealSeeds(); LabGui.Relayout(); }
        GUILayout.FlexibleSpace();
        GUILayout.Label(new GUIContent("volume", "the lab's listening volume (never baked; the game's level is MASTER + PACING)"), LabStyle.Small, GUILayout.Width(44));
        // The lab volume runs from 0 to 2 and shows as a percent, so 1.0 reads 100%.
        VoiceBus.LabVolume = GUILayout.HorizontalSlider(VoiceBus.LabVolume, 0f, 2f, LabStyle.Slider, LabStyle.Thumb, GUILayout.Width(90));
        GUILayout.Label(Mathf.RoundToInt(VoiceBus.LabVolume * 100f) + "%", LabStyle.Value, GUILayout.Width(40));
        GUILayout.EndHorizontal();
        GUILayout.Space(3);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(new GUIContent(Playing ? "AGAIN" : "PLAY", "play the take: " + TakeName(Take) + "  (Space)"), LabStyle.BtnPri, GUILayout.Width(62), GUILayout.Height(26)))
            Play(Take);
        if (LabGui.Pick(Loop, new GUIContent("LOOP", "repeat the take (a short rest between) -- move sliders while it plays"),
                GUILayout.Width(56), GUILayout.Height(26))) { Loop = !Loop; if (Loop && !Playing) Play(Take); }
        if (LabGui.Pick(Vary, new GUIContent("VARY", "OFF: every play is the SAME take (hear only what a slider does).  ON: a new take each time (its pitch variety, its babble)"),
                GUILayout.Width(56), GUILayout.Height(26))) Vary = !Vary;
        // Clears Loop first so Feed does not restart the take after its rest.
        if (GUILayout.Button(new GUIContent("STOP", "stop the take (Space)"), LabStyle.Btn, GUILayout.Width(56), GUILayout.Height(26))) { Loop = false; Stop(); }
        GUILayout.Space(10);
        if (GUILayout.Button(new GUIContent("REEL", "prototype 2's reel in this voice: its 41 moments, 0.5 s apart (in A-D at the defaults it IS what the curator heard)"),
                Take == "reel" && Playing ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Width(56), GUILayout.Height(26))) Play("reel");
        if (GUILayout.Button(new GUIContent("TALK", "prototype 2's conversation: its four voices babbling, then giggles and laughs"),
                Take == "talk" && Playing ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Width(56), GUILayout.Height(26))) Play("talk");
        if (GUILayout.Button(new GUIContent("BUDDIES TALK", "the same conversation in the lab buddies' own voices"),
                Take == "talk-lab" && Playing ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Width(112), GUILayout.Height(26))) Play("talk-lab");
        GUILayout.Space(10);
        GUILayout.Label(new GUIContent("A/B", "A = your sliders, B = " + _bWhat), LabStyle.Head, GUILayout.Width(34));
        if (LabGui.Pick(!_onB, new GUIContent("A", "hear your sliders"), GUILayout.Width(30), GUILayout.Height(26))) SetB(false);
        if (LabGui.Pick(_onB, new GUIContent("B", "hear B: " + _bWhat), GUILayout.Width(30), GUILayout.Height(26))) SetB(true);
        if (GUILayout.Button(new GUIContent("HOLD AS B", "B = your sliders as they are now (then change A and flip between them)"), LabStyle.Btn, GUILayout.Width(86), GUILayout.Height(26))) HoldB();
        if (GUILayout.Button(new GUIContent("B = P2", "B = prototype 2 (the defaults)"), LabStyle.Btn, GUILayout.Width(62), GUILayout.Height(26))) BProto();
        if (GUILayout.Button(new GUIContent("B = BAKED", "B = the voice the game ships now (read from disk)"), LabStyle.Btn, GUILayout.Width(84), GUILayout.Height(26))) BBaked();
        GUILayout.Space(10);
        GUILayout.Label(new GUIContent("HEAR", "how the lab listens (never baked)"), LabStyle.Head, GUILayout.Width(44));
        // Each switch reapplies Listening so the router follows it at once.
        if (LabGui.Pick(!GameLaw, new GUIContent("LAB", "every sound plays (no pacing); the buddies' idle touches stay quiet so the take is heard alone"), GUILayout.Width(46), GUILayout.Height(26))) { GameLaw = false; Listening(); }
        if (LabGui.Pick(GameLaw, new GUIContent("GAME", "the pacing law exactly as the phone runs it (PACING tab): gaps, the idle budget, repeats softening -- the buddies' idle sounds too"), GUILayout.Width(56), GUILayout.Height(26))) { GameLaw = true; Listening(); }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    /// <summary>
    /// The same shortening as VoiceName; null passes through.
    /// </summary>
    private static string Short(string seed) { return seed == null || seed.Length <= 12 ? seed : seed.Substring(0, 8) + "..."; }

    /// <summary>Four fresh lab buddies with full-length seeds (64 hex, like a real recovery's): each one's material / register / accent / traits follow its own seed the way the game's do.</summary>
    internal void RealSeeds() {
        // Does nothing without a buddy app.
        var buddy = _app.Buddy;
        if (buddy == null) return;
        // Seeded from the tick count, so each click gives new seeds.
        var rng = new System.Random(Environment.TickCount);
        var seeds = new List<string>();
        for (int i = 0; i < 4; i++) {
            var sb = new System.Text.StringBuilder(64);
            // Each seed is 64 lowercase hex characters.
            for (int k = 0; k < 64; k++) sb.Append("0123456789abcdef"[rng.Next(16)]);
            seeds.Add(sb.ToString());
        }
        buddy.Seeds = string.Join(", ", seeds.ToArray());
        // Rebuilds the stage from the new seed list. Pick 4 then names the first new buddy.
        buddy.Rebuild(true);
        Pick = 4;
        _app.Say("four real-shaped seeds on the stage (BUDDY > SEEDS shows them) -- each speaks with its own material, register and accent", false);
    }

    /// <summary>One voice in a line: a tone and the main shape numbers.</summary>
    private static string Line(VoiceIdentity v) {
        // Tone, base pitch, range, syllable rate, brightness and vibrato in fixed formats. The
        // rolled r appears only when Roll is above zero.
        return v.Tone.ToString().ToLowerInvariant() + ", " + v.F0.ToString("0") + " Hz, range x" + v.Range.ToString("0.00")
            + ", " + v.Rate.ToString("0.0") + " syllables/s, bright " + v.Bright.ToString("0.00") + ", vibrato " + v.Vib.ToString("0.00")
            + (v.Roll > 0f ? ", a rolled r " + v.Roll.ToString("0.00") : "");
    }

    /// <summary>The voice's accent: its syllables, by name.</summary>
    private static string Accent(VoiceIdentity v) {
        // Accent entries are indexes into the schema's syllable list. Any out of range show as
        // '?', and a null accent gives an empty string.
        if (v.Accent == null) return "";
        var names = new string[v.Accent.Length];
        for (int i = 0; i < names.Length; i++) {
            int j = v.Accent[i];
            names[i] = j >= 0 && j < VoiceSchema.SYLLABLES.Length ? VoiceSchema.SYLLABLES[j] : "?";
        }
        return string.Join(" ", names);
    }

    internal void DrawViewOverlay(Rect vr) {
        var v = Picked();
        // Three fixed lines plus one per buddy, at most eight.
        int lines = 3 + Math.Min(8, BuddyCount);
        // The box moves down 36 px while the buddy preview bar is on and 34 px while a verb plays.
        // It is at most 760 px wide and 18 px per line plus 14 tall.
        var box = new Rect(vr.x + 10, vr.y + 10 + (_app.Buddy != null && _app.Buddy.PreviewOn ? 36 : 0) + (_app.Buddy != null && _app.Buddy.PlayingVerb >= 0 ? 34 : 0), Mathf.Min(vr.width - 20, 760), 18 * lines + 14);
        LabStyle.Fill(box, LabStyle.TexShade);
        float y = box.y + 6;
        GUI.Label(new Rect(box.x + 10, y, box.width - 20, 18), "VOICE OF " + VoiceName(Pick).ToUpperInvariant() + ":  " + Line(v), LabStyle.Value); y += 18;
        GUI.Label(new Rect(box.x + 10, y, box.width - 20, 18), "its accent (its name's syllables):  " + Accent(v), LabStyle.Small); y += 18;
        var heard = (_onB ? "hearing B: " + _bWhat : "hearing A: your sliders") + (GameLaw ? "   |   the pacing law ON (GAME)" : "   |   LAB: every sound");
        // Shows what is sounding, a Space hint when idle, or only the listening mode between a
        // take's notes.
        GUI.Label(new Rect(box.x + 10, y, box.width - 20, 18), (Sounding.Length > 0 ? "now: " + Sounding + "      " : Playing ? "" : "Space = play " + TakeName(Take) + "      ") + heard, Sounding.Length > 0 ? LabStyle.LabelOn : LabStyle.Small); y += 18;
        for (int i = 0; i < BuddyCount && i < 8; i++) {
            var c = Creature(i);
            var said = c.Voice == null ? "(no voice yet)" : (c.Voice.LastSound.Length > 0 ? "last said '" + c.Voice.LastSound + "'" : "has said nothing yet")
                + (c.Voice.LastRefusal.Length > 0 ? "   -- held back: " + c.Voice.LastRefusal : "");
            GUI.Label(new Rect(box.x + 10, y, box.width - 20, 18), Short(c.Seed) + ":  " + said, Pick == 4 + i ? LabStyle.Label : LabStyle.Small); y += 18;
        }
        // The heard tune's own master gate: when it is off the game makes no sound with
        // this preset, whatever the buddies or the tab buttons say.
        if (!Active.On(VoiceSchema.ON))
            GUI.Label(new Rect(vr.x + 10, box.yMax + 6, Mathf.Min(vr.width - 20, 640), 30),
                "THE VOICES ARE SWITCHED OFF (TONE > the voice > voices on) -- the game makes no sound with this preset",
                LabStyle.BannerWarn);
    }

    /// <summary>
    /// The letter and tone of each prototype voice, indexed like Proto.
    /// </summary>
    private static readonly string[] PROTO_NAMES = { "A  coo", "B  blip", "C  bloop", "D  squeak" };

    // ======================================================================== panel

    internal void DrawPanel(Rect pr) {
        // Must run before any drawing below reads _groups, _ids or _tips.
        BuildLayout();
        var ev = Event.current;
        // Shortcuts act only when no text field has keyboard focus, so typing in FIND, WORD or the
        // save name is not taken as undo or play. Any other mouse-down in the panel, or key-down,
        // takes a BeginEdit snapshot, so a control's change in that event becomes one undo step.
        if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Z && (ev.control || ev.command)
            && GUIUtility.keyboardControl == 0) { Undo(); ev.Use(); }
        else if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Space && GUIUtility.keyboardControl == 0) {
            if (Playing) { Loop = false; Stop(); } else Play(Take);
            ev.Use();
        } else if ((ev.type == EventType.MouseDown && pr.Contains(ev.mousePosition)) || ev.type == EventType.KeyDown)
            BeginEdit();

        // Space reserved at the bottom for the tooltip read-out.
        const float footerH = 64f;
        GUILayout.BeginArea(new Rect(pr.x + 10, pr.y + 8, pr.width - 18, pr.height - 16 - footerH));
        DrawHeader();
        DrawTry();
        GUILayout.BeginHorizontal();
        GUILayout.Label(new GUIContent("FIND", "type part of a slider's name -- every tab is searched"), LabStyle.Head, GUILayout.Width(44));
        GUI.SetNextControlName("voice-find");
        var f = GUILayout.TextField(_find, LabStyle.Field, GUILayout.ExpandWidth(true), GUILayout.Height(24));
        // A changed search scrolls back to the top.
        if (f != _find) { _find = f; _scroll = Vector2.zero; }
        if (_find.Length > 0 && GUILayout.Button("x", LabStyle.Btn, GUILayout.Width(26), GUILayout.Height(24))) { _find = ""; GUIUtility.keyboardControl = 0; LabGui.Relayout(); }
        GUILayout.EndHorizontal();
        // A non-blank search replaces the tabs with one flat list across every tab.
        if (_find.Trim().Length > 0) { DrawFound(_find.Trim()); } else {
            DrawTabs();
            _scroll = GUILayout.BeginScrollView(_scroll, false, true);
            var tab = VoiceSchema.TABS[_tab];
            if (tab == "MOMENTS") {
                DrawMoments();
            } else {
                if (tab == "IDENTITY") DrawVoices();
                // The first group of each tab opens by default, except on SOUNDS, where every
                // sound starts closed.
                for (int gi = 0; gi < _groups[_tab].Count; gi++) DrawGroup(tab, _groups[_tab][gi], gi == 0 && tab != "SOUNDS");
            }
            GUILayout.Space(10);
            GUILayout.EndScrollView();
        }
        GUILayout.EndArea();

        var foot = new Rect(pr.x + 10, pr.yMax - footerH - 4, pr.width - 20, footerH);
        LabStyle.Fill(foot, LabStyle.TexDeep);
        // The tooltip of the control under the pointer this pass. With none, a fixed help line
        // shows.
        var tip = GUI.tooltip;
        GUI.Label(new Rect(foot.x + 8, foot.y + 5, foot.width - 16, foot.height - 8),
            string.IsNullOrEmpty(tip) ? "point at any slider for what it does.   amber label = away from prototype 2 (d = back to it).   Space = play / stop the take.   ctrl+z = undo.   LOOP a take and move sliders while it plays." : tip, LabStyle.Help);
    }

    private void DrawHeader() {
        GUILayout.BeginHorizontal();
        GUILayout.Label("VOICE", LabStyle.Title, GUILayout.Width(86));
        GUILayout.Label("every slider of the voice, heard live -- it opens on prototype 2", LabStyle.Small, GUILayout.Height(28));
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label(new GUIContent("working: " + (_workingName.Length > 0 ? "'" + _workingName + "'" : "(not saved yet)"), "the working voice preset SAVE writes to (PRESETS lists them all)"), LabStyle.Value, GUILayout.ExpandWidth(false));
        GUILayout.Space(8);
        // Baked status is one of three: nothing baked, changed from the baked voice, or equal to
        // it.
        if (!BakedSt.Ok) {
            GUILayout.Label(new GUIContent("nothing baked: the game is SILENT", BakedSt.Label + " -- SAVE AS a name, then BAKE it (FILES & BUILD > SHIP IT, or the bar)"), LabStyle.LabelOn, GUILayout.ExpandWidth(false));
        } else if (_dirtyBaked) {
            GUILayout.Label(new GUIContent("changed vs BAKED", "differs from what the next APK ships (" + BakedSt.Label + ")"), LabStyle.LabelOn, GUILayout.ExpandWidth(false));
        } else {
            GUILayout.Label(new GUIContent("= BAKED", "equals what the next APK ships (" + BakedSt.Label + ")"), Green, GUILayout.ExpandWidth(false));
        }
        if (_dirtyWorking) { GUILayout.Space(8); GUILayout.Label(new GUIContent("unsaved", "changes not in the working preset file yet -- SAVE keeps them"), LabStyle.LabelOn, GUILayout.ExpandWidth(false)); }
        GUILayout.FlexibleSpace();
        // Sums CountTabs' counts, so it follows the throttled check.
        int ch = 0;
        foreach (var n in _tabChanged) ch += n;
        GUILayout.Label(ch == 0 ? "= prototype 2" : ch + " of " + VoiceSchema.Count + " away from prototype 2", ch == 0 ? Green : LabStyle.Small, GUILayout.ExpandWidth(false));
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        // Writes the working preset when there is one. Otherwise it falls back to the typed name,
        // like SAVE AS.
        if (GUILayout.Button(new GUIContent("SAVE", _workingName.Length > 0 ? "write the sliders into '" + _workingName + "'" : "type a name, then SAVE AS"), LabStyle.BtnPri, GUILayout.Width(62), GUILayout.Height(26))) {
            if (_workingName.Length > 0) _app.Presets.Save(this, _workingName);
            else if (_saveName.Trim().Length > 0) _app.Presets.Save(this, _saveName);
            else _app.Say("type a name in the box, then SAVE AS", true);
            LabGui.Relayout();
        }
        GUI.SetNextControlName("voice-savename");
        _saveName = GUILayout.TextField(_saveName, LabStyle.Field, GUILayout.MinWidth(100), GUILayout.ExpandWidth(true), GUILayout.Height(24));
        if (GUILayout.Button(new GUIContent("SAVE AS", "save the sliders as a NEW working voice preset (a-z, 0-9, '-'); the name goes inside the file"), LabStyle.Btn, GUILayout.Width(80), GUILayout.Height(26))) {
            if (_saveName.Trim().Length == 0) _app.Say("type a name in the box first", true);
            else _app.Presets.Save(this, _saveName);
            LabGui.Relayout();
        }
        if (GUILayout.Button(new GUIContent("UNDO " + UndoCount, "take back the last change (ctrl+z) -- 64 steps"),
                UndoCount > 0 ? LabStyle.Btn : LabStyle.BtnTinyOff, GUILayout.Width(74), GUILayout.Height(26))) { Undo(); LabGui.Relayout(); }
        if (LabDev.PhonePreview) {
            // Disabled while adb is busy. GUI.enabled is restored right after, so later controls
            // stay live.
            GUI.enabled = !_app.Adb.Busy;
            if (GUILayout.Button(new GUIContent("PREVIEW ON PHONE", "save, then push this voice (unbaked) to the phone over USB: a DEV build plays it from the next screen, with an amber NOT BAKED pill. BAKE it in PRESETS for the next APK."), LabStyle.BtnPri, GUILayout.Width(140), GUILayout.Height(26))) { PreviewOnPhone(); LabGui.Relayout(); }
            GUI.enabled = true;
        }
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        // Both export buttons are disabled while an export runs.
        GUI.enabled = !Exporting;
        if (GUILayout.Button(new GUIContent("EXPORT WAV", "render the take (" + TakeName(Take) + ") in " + VoiceName(Pick) + " to a WAV in StyleLab\\voice\\ (with the sliders that made it)"), LabStyle.Btn, GUILayout.Height(24))) Export(false);
        if (GUILayout.Button(new GUIContent("EXPORT THE 5 REELS", "prototype 2's four reels + its conversation with these sliders -- side by side with D:\\Buddies\\logs\\voice-demo2 (what the curator heard)"), LabStyle.Btn, GUILayout.Height(24))) Export(true);
        GUI.enabled = true;
        if (GUILayout.Button(new GUIContent("OPEN", "open StyleLab\\voice\\ (the exports)"), LabStyle.Btn, GUILayout.Width(56), GUILayout.Height(24))) OpenExports();
        // Reset buttons arm on the first click and act on a second within 4 s. _confirm holds one
        // key, so arming another reset disarms this one.
        var all = _confirm == "all:p2" && Time.unscaledTime < _confirmUntil;
        if (GUILayout.Button(new GUIContent(all ? "CLICK AGAIN: ALL TO PROTOTYPE 2" : "ALL TO PROTOTYPE 2", "every slider back to prototype 2 -- two clicks; UNDO brings it back"),
                all ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(24))) {
            if (all) { _confirm = null; Reset(null, Defaults(), "prototype 2"); LabGui.Relayout(); }
            else { _confirm = "all:p2"; _confirmUntil = Time.unscaledTime + 4f; }
        }
        GUILayout.EndHorizontal();
        // The restore row appears only while an autosave is on offer.
        var note = RestoreNote;
        if (note != null) {
            GUILayout.BeginHorizontal();
            GUILayout.Label("found " + note, LabStyle.LabelOn, GUILayout.ExpandWidth(true));
            if (GUILayout.Button("RESTORE", LabStyle.BtnPri, GUILayout.Width(82))) { Restore(); LabGui.Relayout(); }
            if (GUILayout.Button("DISCARD", LabStyle.Btn, GUILayout.Width(80))) { DropRestore(); LabGui.Relayout(); }
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>
    /// Built on first use from LabStyle.Label, then cached for all instances.
    /// </summary>
    private static GUIStyle Green {
        get { if (_green == null) { _green = new GUIStyle(LabStyle.Label); _green.normal.textColor = LabStyle.Green; } return _green; }
    }

    private void DrawTry() {
        GUILayout.BeginHorizontal();
        GUILayout.Label(new GUIContent("TRY", "play one of these in the voice picked above (it becomes the take: LOOP repeats it)"), LabStyle.Head, GUILayout.Width(36));
        for (int i = 0; i < TRY.Length; i++) {
            // After the sixth button a second row starts, indented under the label.
            if (i == 6) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); GUILayout.Space(40); }
            if (GUILayout.Button(new GUIContent(TRY_LABEL[i], TakeName(TRY[i])), Take == TRY[i] ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Height(24), GUILayout.MinWidth(54)))
                Play(TRY[i]);
        }
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label(new GUIContent("WORD", "a word as a buddy says it when its bubble shows it (creature-speak shaped by the word, in the voice's accent)"), LabStyle.Head, GUILayout.Width(52));
        GUI.SetNextControlName("voice-word");
        _word = GUILayout.TextField(_word, LabStyle.Field, GUILayout.Width(120), GUILayout.Height(24));
        if (GUILayout.Button(new GUIContent("SAY", "say the word (a-z, '?' asks)"), Take == "word:" + _word ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Width(52), GUILayout.Height(24))) {
            string w = CleanWord(_word);
            // CleanWord can leave nothing ('123' for example), and that is refused.
            if (w.Length > 0) Play("word:" + w); else _app.Say("type a word (a-z)", true);
        }
        GUILayout.Space(8);
        GUILayout.Label("take: " + TakeName(Take), LabStyle.Small, GUILayout.ExpandWidth(true));
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Keeps only a-z and '?', lowercased, and cuts to 24 characters. 'Hello, World?' becomes
    /// 'helloworld?'.
    /// </summary>
    private static string CleanWord(string w) {
        var sb = new System.Text.StringBuilder();
        var low = (w ?? "").ToLowerInvariant();
        for (int i = 0; i < low.Length; i++) {
            char c = low[i];
            if ((c >= 'a' && c <= 'z') || c == '?') sb.Append(c);
        }
        return sb.Length > 24 ? sb.ToString(0, 24) : sb.ToString();
    }

    /// <summary>
    /// Tabs sit in rows of four, with a star on each tab that has sliders away from prototype 2.
    /// </summary>
    private void DrawTabs() {
        GUILayout.Space(4);
        const int per = 4;
        var names = VoiceSchema.TABS;
        for (int row = 0; row * per < names.Length; row++) {
            GUILayout.BeginHorizontal();
            for (int i = row * per; i < Math.Min(names.Length, (row + 1) * per); i++) {
                if (GUILayout.Button(new GUIContent(names[i] + (_tabChanged[i] > 0 ? " *" : ""),
                        TAB_HELP[i] + (_tabChanged[i] > 0 ? "   (* " + _tabChanged[i] + " away from prototype 2)" : "")),
                        i == _tab ? LabStyle.TabOn : LabStyle.Tab, GUILayout.Height(26)) && _tab != i) {
                    // Switching tabs resets the scroll and closes any open choice list.
                    _tab = i; _scroll = Vector2.zero; _chooser = ""; LabGui.ForgetEdits(); LabGui.Relayout();
                }
            }
            GUILayout.EndHorizontal();
        }
        var tab = names[_tab];
        GUILayout.Label(TAB_HELP[_tab], LabStyle.Help);
        GUILayout.BeginHorizontal();
        var tabAll = _confirm == tab + ":p2" && Time.unscaledTime < _confirmUntil;
        var tabBaked = _confirm == tab + ":baked" && Time.unscaledTime < _confirmUntil;
        if (GUILayout.Button(new GUIContent(tabAll ? "CLICK AGAIN: " + tab + " TO PROTOTYPE 2" : "TAB TO PROTOTYPE 2",
                "every slider on this tab back to prototype 2 -- two clicks; UNDO brings it back"),
                tabAll ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(24))) {
            if (tabAll) { _confirm = null; Reset(tab, Defaults(), "prototype 2"); LabGui.Relayout(); }
            else { _confirm = tab + ":p2"; _confirmUntil = Time.unscaledTime + 4f; }
        }
        if (GUILayout.Button(new GUIContent(tabBaked ? "CLICK AGAIN: " + tab + " TO BAKED" : "TAB TO BAKED",
                "every slider on this tab back to the game's baked voice (read from disk) -- two clicks; UNDO brings it back"),
                tabBaked ? LabStyle.BtnWarn : LabStyle.Btn, GUILayout.Height(24))) {
            // BakedValues rereads the disk, so this reset uses what is baked now.
            if (tabBaked) { _confirm = null; Reset(tab, BakedValues(), BakedSt.Ok ? "the baked '" + BakedSt.Name + "'" : "the baked (nothing baked: prototype 2)"); LabGui.Relayout(); }
            else { _confirm = tab + ":baked"; _confirmUntil = Time.unscaledTime + 4f; }
        }
        GUILayout.EndHorizontal();
        GUILayout.Space(2);
    }

    /// <summary>
    /// Draws one collapsible group. On SOUNDS it also gets play and loop buttons, and its sliders
    /// are split by note.
    /// </summary>
    private void DrawGroup(string tab, string group, bool openByDefault) {
        var key = tab + "|" + group;
        var ids = _ids[key];
        const int indent = 14;
        bool sounds = tab == "SOUNDS";
        SoundT snd = null;
        // On SOUNDS a group is a sound, found by its label, which supplies the buttons and help.
        if (sounds) foreach (var s in VoiceSchema.Sounds) if (s.Label == group) { snd = s; break; }
        bool open = Open(key, openByDefault);
        int changed = Changed(ids);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(new GUIContent((open ? "v   " : ">   ") + (sounds ? group : group.ToUpperInvariant()) + (changed > 0 ? "      * " + changed + " changed" : ""),
                snd != null ? snd.Help : TAB_HELP[_tab]), LabStyle.Group, GUILayout.Height(26), GUILayout.ExpandWidth(true)))
            Flip(key, openByDefault);
        if (snd != null) {
            if (GUILayout.Button(new GUIContent(">", "play '" + snd.Label + "' in " + VoiceName(Pick)), Take == snd.Name && Playing ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Width(30), GUILayout.Height(24))) Play(snd.Name);
            // On the take already looping, this turns LOOP off and the take plays out. Otherwise
            // it sets LOOP and plays this sound.
            if (GUILayout.Button(new GUIContent("loop", "loop '" + snd.Label + "' -- move its sliders while it plays"), Take == snd.Name && Loop ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.Width(44), GUILayout.Height(24))) { if (Take == snd.Name && Loop) Loop = false; else { Loop = true; Play(snd.Name); } }
        }
        GUILayout.EndHorizontal();
        if (!open) return;
        if (snd != null && snd.Help.Length > 0) GUILayout.Label(snd.Help, LabStyle.Help);
        if (!sounds) {
            foreach (int id in ids) DrawControl(VoiceSchema.All[id], null);
            GUILayout.Space(4);
            return;
        }
        // A sound's sliders group as its named notes (start / mid / end are the note's own parts).
        var subs = new List<string>();
        // Labels of the form 'x: rest' are gathered under note 'x', so 'x: a' and 'x: b' share one
        // row. Labels without ': ' are drawn directly.
        foreach (int id in ids) {
            var d = VoiceSchema.All[id];
            int sp = d.Label.IndexOf(": ", StringComparison.Ordinal);
            if (sp < 0) { DrawControl(d, null); continue; }
            var sub = d.Label.Substring(0, sp);
            if (!subs.Contains(sub)) subs.Add(sub);
        }
        foreach (var sub in subs) {
            var skey = key + "|" + sub;
            int n = 0;
            var with = new List<int>();
            foreach (int id in ids) {
                var d = VoiceSchema.All[id];
                if (!d.Label.StartsWith(sub + ": ", StringComparison.Ordinal)) continue;
                with.Add(id);
                if (Math.Abs(Tune.V[id] - d.Def) > 1e-9) n++;
            }
            // Note rows start closed.
            bool sopen = Open(skey, false);
            GUILayout.BeginHorizontal();
            GUILayout.Space(indent);
            if (GUILayout.Button(new GUIContent((sopen ? "v  " : ">  ") + "note " + sub + (n > 0 ? "    * " + n : ""),
                    "this note's start, length, pitch (start / middle / end), colour, loudness, attack, release, scoop, vibrato, trill, tick, tone"), LabStyle.Btn, GUILayout.Height(22)))
                Flip(skey, false);
            GUILayout.EndHorizontal();
            if (!sopen) continue;
            // A cut of the note name's length plus 2 drops the 'x: ' prefix from each label.
            foreach (int id in with) DrawControl(VoiceSchema.All[id], sub.Length + 2);
        }
        GUILayout.Space(4);
    }

    /// <summary>One slider / switch / choice: prototype 2's value beside it, the schema's
    /// help on the label. Every change goes through BeginEdit/Touched so ctrl+z reaches
    /// it from the same gesture.</summary>
    private void DrawControl(VDef d, int? cut) {
        // The label is shortened by the cut when one is given, and the schema tip goes on it.
        var gc = new GUIContent(cut != null && d.Label.Length > cut.Value ? d.Label.Substring(cut.Value) : d.Label, _tips[d.Id]);
        var key = "v:" + d.Id;
        double val = Tune.V[d.Id];
        GUILayout.BeginHorizontal();
        if (cut != null) GUILayout.Space(14);
        switch (d.Kind) {
        case VKind.Float: {
            float v = (float)val;
            if (LabGui.Float(key, gc, ref v, (float)d.Min, (float)d.Max, (float)d.Def, LabelW - (cut != null ? 14 : 0))) {
                // A float within 1e-7 of its default snaps to the exact default, so Same and the
                // change counts see no drift from float rounding.
                Tune.V[d.Id] = Math.Abs(v - (float)d.Def) < 1e-7f ? d.Def : v;
                Touched(d);
            }
            break; }
        case VKind.Int: {
            // Ints and bools are stored as doubles. Ints are rounded on read; bools read with 0.5
            // as the threshold and are written as 0 or 1.
            int v = (int)Math.Round(val);
            if (LabGui.Int(key, gc, ref v, (int)Math.Round(d.Min), (int)Math.Round(d.Max), (int)Math.Round(d.Def), LabelW - (cut != null ? 14 : 0))) { Tune.V[d.Id] = v; Touched(d); }
            break; }
        case VKind.Bool: {
            bool v = val >= 0.5;
            if (LabGui.Bool(key, gc, ref v, d.Def >= 0.5, LabelW - (cut != null ? 14 : 0))) { Tune.V[d.Id] = v ? 1 : 0; Touched(d); LabGui.Relayout(); }
            break; }
        case VKind.Choice:
            DrawChoice(d, gc, LabelW - (cut != null ? 14 : 0));
            break;
        }
        GUILayout.EndHorizontal();
        // The full list shows below the row when this choice is the expanded one.
        if (d.Kind == VKind.Choice && _chooser == d.Name) DrawChooser(d);
    }

    /// <summary>
    /// A choice as the lab's compact cycle box (the current choice in the box, prototype 2's
    /// one a click away) — go back to prototype 2 without opening the list, and
    /// the list expands with every choice when you need one you have not seen.
    /// </summary>
    private void DrawChoice(VDef d, GUIContent gc, float labelW) {
        int n = d.Choices.Length;
        // The stored value is rounded and clamped into the list, so 7.0 with 5 choices shows the
        // last one.
        int cur = Mathf.Clamp((int)Math.Round(Tune.V[d.Id]), 0, n - 1);
        int def = (int)Math.Round(d.Def);
        int pick = cur;
        GUILayout.Label(gc, cur != def ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(labelW));
        // '<' wraps around: from 0 with 5 choices it goes to 4.
        if (GUILayout.Button("<", LabStyle.Btn, GUILayout.Width(24), GUILayout.Height(20))) pick = (cur - 1 + n) % n;
        if (GUILayout.Button(new GUIContent(d.Choices[cur], "every choice"), _chooser == d.Name ? LabStyle.BtnOn : LabStyle.Btn,
                GUILayout.MinWidth(80), GUILayout.ExpandWidth(true), GUILayout.Height(20))) { _chooser = _chooser == d.Name ? "" : d.Name; LabGui.Relayout(); }
        if (GUILayout.Button(">", LabStyle.Btn, GUILayout.Width(24), GUILayout.Height(20))) pick = (cur + 1) % n;
        if (GUILayout.Button(new GUIContent("d", "back to prototype 2: " + d.Choices[Mathf.Clamp(def, 0, n - 1)]),
                cur != def ? LabStyle.BtnTiny : LabStyle.BtnTinyOff, GUILayout.Width(20), GUILayout.Height(18))) pick = def;
        // Only a real change writes the slider and calls Touched.
        if (pick != cur) { Tune.V[d.Id] = pick; Touched(d); }
    }

    /// <summary>A choice's full list: every choice, wrapped in rows of five.</summary>
    private void DrawChooser(VDef d) {
        // Choices sit in rows of five, indented 86 px. Picking one writes it and closes the list.
        int cur = (int)Math.Round(Tune.V[d.Id]);
        for (int i = 0; i < d.Choices.Length; i += 5) {
            GUILayout.BeginHorizontal();
            GUILayout.Space(86);
            for (int j = i; j < Math.Min(d.Choices.Length, i + 5); j++)
                if (LabGui.Pick(cur == j, d.Choices[j], GUILayout.Height(20), GUILayout.MinWidth(56))) { Tune.V[d.Id] = j; Touched(d); _chooser = ""; LabGui.Relayout(); }
            GUILayout.EndHorizontal();
        }
        GUILayout.Space(3);
    }

    /// <summary>
    /// A read-out of the four fixed prototype voices and up to eight buddies. Each buddy line shows
    /// its material, the bucket WarDressRecipe.Bucket gives for it, and its register when set.
    /// </summary>
    private void DrawVoices() {
        GUILayout.Label("THE VOICES  (prototype 2's four are fixed -- exactly what the curator heard; a lab buddy's follows these sliders)", LabStyle.Head);
        for (int i = 0; i < 4; i++)
            GUILayout.Label(ProtoName(i).Replace("  ", " ") + ":  " + Line(Proto[i]), LabStyle.Small);
        for (int i = 0; i < BuddyCount && i < 8; i++) {
            var v = BuddyIdentity(i);
            var c = Creature(i);
            if (v != null && c != null)
                GUILayout.Label(Short(c.Seed) + " (" + (c.VoiceMat ?? "?") + " = " + WarDressRecipe.Bucket(c.VoiceMat)
                    + (string.IsNullOrEmpty(c.VoiceReg) ? "" : ", " + c.VoiceReg) + "):  " + Line(v) + "   accent: " + Accent(v), LabStyle.Small);
        }
        GUILayout.Space(6);
    }

    /// <summary>
    /// MOMENTS: the game's acting moments (VoiceMap.GroupNames) grouped by their name's
    /// prefix, with ACT per row — what sound each one makes in the current tune (auto,
    /// silent, or any single sound) and its level, two lines per moment.
    /// </summary>
    private void DrawMoments() {
        // The auto-hint cache is cleared whenever the fingerprint of the moment sound choices
        // changes.
        int rev = ChangedMoments();
        if (rev != _hintRev) { _autoHint.Clear(); _hintRev = rev; }
        GUILayout.Label("ACT plays the moment's acting clip on the picked lab buddy (the next variant each click): its face and its voice together, through the game's own path. With a prototype voice picked, ACT plays just its sound.", LabStyle.Help);
        var names = new List<string>();
        // A prefix is the part of a name before its second dot, or the whole name when it has
        // fewer. 'a.b.c' and 'a.b.d' share 'a.b', and 'a.b' is its own prefix.
        foreach (var name in VoiceMap.GroupNames) {
            var d1 = name.IndexOf('.');
            var d2 = d1 >= 0 ? name.IndexOf('.', d1 + 1) : -1;
            var prefix = d2 > 0 ? name.Substring(0, d2) : name;
            if (!names.Contains(prefix)) names.Add(prefix);
        }
        foreach (var prefix in names) {
            var key = "m|" + prefix;
            int n = 0, chg = 0;
            foreach (var name in VoiceMap.GroupNames) {
                // A name belongs to the prefix when it equals it or extends it after a dot.
                if (name != prefix && !name.StartsWith(prefix + ".", StringComparison.Ordinal)) continue;
                n++;
                int g = VoiceMap.GroupSlider(name);
                int lv = VoiceMap.GroupLevelSlider(name);
                // A moment counts as changed when its sound choice or its level differs exactly
                // from the default.
                if (Tune.V[g] != VoiceSchema.All[g].Def || Tune.V[lv] != VoiceSchema.All[lv].Def) chg++;
            }
            var opened = Open(key, false);
            if (GUILayout.Button(new GUIContent((opened ? "v   " : ">   ") + prefix + "   (" + n + ")"
                    + (chg > 0 ? "      * " + chg + " changed" : ""), "the acting moments under '" + prefix + "'"),
                    LabStyle.Group, GUILayout.Height(24))) Flip(key, false);
            if (!opened) continue;
            foreach (var name in VoiceMap.GroupNames) {
                if (name != prefix && !name.StartsWith(prefix + ".", StringComparison.Ordinal)) continue;
                var gs = VoiceMap.GroupSlider(name);
                var ls = VoiceMap.GroupLevelSlider(name);
                var gd = VoiceSchema.All[gs];
                var ld = VoiceSchema.All[ls];
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(new GUIContent("ACT", "play " + name + " on " + VoiceName(Pick) + " (the next variant each click)"), LabStyle.Btn, GUILayout.Width(42), GUILayout.Height(20))) Act(name);
                int pk = (int)Math.Round(Tune.V[gs]);
                // Choice 0 is auto, shown with the sounds auto resolves to.
                var shown = pk == 0 ? "auto: " + AutoHint(name) : gd.Choices[Mathf.Clamp(pk, 0, gd.Choices.Length - 1)];
                GUILayout.Label(new GUIContent(name, _tips[gs]), pk != 0 ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(190));
                if (GUILayout.Button(new GUIContent(shown, "which sound " + name + " makes -- click for every choice"),
                        _chooser == gd.Name ? LabStyle.BtnOn : LabStyle.Btn, GUILayout.ExpandWidth(true), GUILayout.Height(20))) { _chooser = _chooser == gd.Name ? "" : gd.Name; LabGui.Relayout(); }
                GUILayout.EndHorizontal();
                if (_chooser == gd.Name) DrawChooser(gd);
                GUILayout.BeginHorizontal();
                GUILayout.Space(46);
                float lv = (float)Tune.V[ls];
                if (LabGui.Float("v:" + ls, new GUIContent("level (x)", _tips[ls]), ref lv, (float)ld.Min, (float)ld.Max, (float)ld.Def, 140)) {
                    // Snaps to the exact default within 1e-7, as DrawControl does.
                    Tune.V[ls] = Math.Abs(lv - (float)ld.Def) < 1e-7f ? ld.Def : lv;
                    Touched(ld);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(4);
        }
    }

    /// <summary>
    /// A rolling value over every moment's rounded sound choice: times 31, plus the next choice. It
    /// only tells DrawMoments that a choice moved.
    /// </summary>
    private int ChangedMoments() {
        int n = 0;
        foreach (var name in VoiceMap.GroupNames) {
            int g = VoiceMap.GroupSlider(name);
            n = n * 31 + (int)Math.Round(Tune.V[g]);
        }
        return n;
    }

    /// <summary>What auto makes for a group's clips in this tune: the sound names the Resolve step picks across the clip variants.</summary>
    private string AutoHint(string group) {
        // Cached per group until DrawMoments clears the cache.
        string s;
        if (_autoHint.TryGetValue(group, out s)) return s;
        Library.EnsureLoaded();
        var seen = new List<string>();
        foreach (var d in Library.Groups)
            if (d.Name == group)
                foreach (var clip in d.Variants) {
                    // Resolves every variant under A's sliders (Tune, not the heard tune) and
                    // keeps each sound name once, in first-seen order.
                    var e = VoiceMap.Resolve(clip, Tune);
                    var sn = e.Sound >= 0 ? VoiceSchema.Sounds[e.Sound].Name : "silent";
                    if (!seen.Contains(sn)) seen.Add(sn);
                }
        // No variants at all also gives 'silent'.
        s = seen.Count == 0 ? "silent" : string.Join(", ", seen.ToArray());
        _autoHint[group] = s;
        return s;
    }

    private readonly Dictionary<string, string> _autoHint = new Dictionary<string, string>();
    /// <summary>
    /// Starts at -1 so the first DrawMoments pass clears the cache.
    /// </summary>
    private int _hintRev = -1;

    /// <summary>
    /// Matches label, name or group without regard to case. It draws at most 60 matches but counts
    /// them all, so the last line can say how many more there are.
    /// </summary>
    private void DrawFound(string q) {
        _scroll = GUILayout.BeginScrollView(_scroll, false, true);
        int shown = 0, found = 0;
        foreach (var d in VoiceSchema.All) {
            if (d.Label.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && d.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                && d.Group.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
            found++;
            if (shown >= 60) continue;
            shown++;
            GUILayout.Label(d.Tab + "  >  " + d.Group, LabStyle.Small);
            DrawControl(d, null);
        }
        if (found == 0) GUILayout.Label("no slider matches '" + q + "'", LabStyle.Help);
        else if (found > shown) GUILayout.Label("... and " + (found - shown) + " more -- type more of the name", LabStyle.Help);
        GUILayout.Space(10);
        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Each entry is shown for the tab at the same index in VoiceSchema.TABS.
    /// </summary>
    private static readonly string[] TAB_HELP = {
        "the six tones a note can play (COO / BLIP / BLOOP / SQUEAK / PURR / CLICK) and what every note shares -- prototype 2's voice box",
        "what prototype 2 did not have, born OFF: the octave below (depth), detune, softness, the MURMUR voice, the PURR BED, NOISE, the MASTER chain (level, cuts, warmth, room) -- turn one up to hear it",
        "who sounds like what: pitch from body size and seed, speed, brightness, vibrato, the tone from the material, life stage and register (the voices' read-out below follows live)",
        "talk-back babble, mumbles + hums, the bubble's word in creature-speak, and THE ACCENT: how each syllable of a buddy's Pixels name sounds (a buddy babbles in the sounds of its name)",
        "every sound (38): its notes -- start, length, pitch at its start / middle / end, colour, loudness, attack, release, scoop, vibrato, trill, tick, tone. PLAY / LOOP each",
        "which sound each acting moment makes (126 groups): auto = by the clip's own name, silent, or any sound -- and its level. ACT plays the moment on the picked lab buddy: its face and its voice",
        "the pacing law the phone runs: voices at once, the gaps, the idle budget, repeats softening, distance, night, the voices' level in the game's mix. LAB listening plays every sound; GAME applies these",
    };
    /// <summary>
    /// Take codes for the TRY buttons. TRY_LABEL holds their captions at the same index.
    /// </summary>
    private static readonly string[] TRY = { "babble:chatter", "babble:ask", "babble:excited", "babble:muse", "mumble", "giggle", "laugh", "purr", "coo", "hum", "yay", "eep" };
    private static readonly string[] TRY_LABEL = { "babble", "ask", "excited", "muse", "mumble", "giggle", "laugh", "purr", "coo", "hum", "yay", "eep" };
}
}
