/*
 * Drives the lab's 3D-print view. You pick a seed or a captured .pin source; the main thread
 * builds a PrintInput from it, a background thread forges it, and the result is shown as a mesh in
 * place of the stage's figures. Update is the per-frame hub: it hides or restores the figures,
 * starts a forge once the deadline set by Invalidate has passed and no job runs, and collects
 * finished forge and zip jobs through volatile fields. DrawPanel edits the knobs, saves them and
 * queues a delayed re-forge. SaveStl and SaveZip write Last only after their checks pass, and
 * Headless repeats capture, forge and save for each seed in a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using UnityEngine;
using Buddies.Body;
using Buddies.Body.Print;

namespace Buddies.Lab {
/// <summary>
/// 3D PRINT. Given a buddy seed it captures the real creature's body and
/// forges it into a watertight STL. A scene SOURCE (a captured print input)
/// replaces the recipe, so the lab can forge exactly what a device holds.
///
/// THE SCREEN NEVER WAITS ON THE FORGE. The forge runs on a BACKGROUND
/// THREAD, so the stage, the figure spin and Unity's own events keep running
/// while it works. A finished job is STASHED (_done) and collected in the
/// NEXT Update.
/// </summary>
internal sealed class LabPrint {
  /// <summary>
  /// Seconds a knob edit waits before re-forging. Each edit calls Invalidate again and overwrites
  /// the deadline, so a slider being dragged keeps pushing the forge later instead of starting one
  /// per step.
  /// </summary>
  public const float DELAY = 0.8f;

  private readonly StyleLabApp _app;
  private readonly LabBuddy _lab;

  /// <summary>SOURCE: null = capture the seed; otherwise the path of
  /// a captured .pin (title/sub ride in it too).</summary>
  internal string Source;
  /// <summary>
  /// Parallel lists filled together by ListSources: _sources[i] is a full .pin path and
  /// _srcNames[i] is its label. Both stay null until the first DrawPanel lists them.
  /// </summary>
  private List<string> _sources;
  private List<string> _srcNames;

  /// <summary>SEED whose print is in the scene + the last result.</summary>
  internal string Seed = "";
  /// <summary>
  /// The live knobs the panel edits. Each job takes clones, so edits made during a forge never
  /// reach a running worker.
  /// </summary>
  internal PrintKnobs K = new PrintKnobs();
  internal PrintResult Last;
  /// <summary>
  /// Label of what Last was forged from: a seed, or a source's title. It is compared with Shown to
  /// tell whether the preview belongs to the current selection.
  /// </summary>
  internal string LastSeed;

  /// <summary>
  /// Set in Start when a source is read; it stays empty until a source has been forged.
  /// </summary>
  private string _srcTitle = "";
  /// <summary>
  /// Time.unscaledTime at which the next forge may start; -1 means none is pending.
  /// </summary>
  private float _forgeAt = -1f;
  /// <summary>
  /// Whether the print view currently owns the stage. Update flips it once per switch, so figures
  /// are hidden or restored once per transition.
  /// </summary>
  private bool _shown;

  // The job in flight: result computed by the background thread, read on the main thread.
  /// <summary>A forge job is in flight -- the panel reads it to show "forging ...".</summary>
  internal bool Busy { get { return _job != null; } }
  private Thread _job;
  private volatile PrintResult _done;   // stashed by the job thread, collected by the next Update's _done null-check
  private PrintInput _jobIn;            // the input the job was FORGED from (the zip reuses it)
  private string _jobSeed;              // ...and its seed
  private PrintKnobs _jobK;             // ...and its knobs

  // SAVE COLOUR ZIP, off the main thread too: a worker thread forges the
  // one-colour piece and writes the zip, and the result line reports back
  // through the next Update.
  private Thread _zipJob;
  /// <summary>
  /// A non-null value is a message waiting for the next Update. The worker writes _zipBad before
  /// it, so the flag is already current when the message is seen.
  /// </summary>
  private volatile string _zipSaid;
  private volatile bool _zipBad;

  // the render model
  private Material[] _mats;
  private GameObject _go;
  private Mesh _mesh;
  private Material _mat;
  private const float LW = 150f;
  private Vector2 _scroll;
  /// <summary>
  /// One word-wrapping copy per source style, so Wrap does not allocate a GUIStyle on every GUI
  /// pass.
  /// </summary>
  private static readonly Dictionary<GUIStyle, GUIStyle> _wrap =
    new Dictionary<GUIStyle, GUIStyle>();

  internal LabPrint(StyleLabApp app, LabBuddy lab) {
    _app = app;
    _lab = lab;
    // Loading here means K holds the saved values before the first panel draw or forge.
    LoadKnobs();
  }

  internal static string Dir { get { return Path.Combine(LabPaths.Lab, "prints"); } }
  internal static string SourceDir { get { return Path.Combine(Dir, "sources"); } }

  /// <summary>
  /// Rebuilds both lists, newest file first. A .pin whose read throws is still listed, marked
  /// unreadable. A directory-level failure is reported and leaves whatever was added so far.
  /// </summary>
  private void ListSources() {
    _sources = new List<string>();
    _srcNames = new List<string>();
    try {
      Directory.CreateDirectory(SourceDir);
      var di = new DirectoryInfo(SourceDir);
      var fs = di.GetFiles("*.pin");
      // The comparison runs b against a, which sorts descending by last write time.
      Array.Sort(fs, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
      foreach (FileInfo f in fs) {
        string name = Path.GetFileNameWithoutExtension(f.Name);
        try {
          PrintInput pi = PrintInputIO.Read(f.FullName);
          // The label becomes the title, two spaces and the sub line when a title exists;
          // otherwise the file name stands.
          if (!string.IsNullOrEmpty(pi.Title)) name = pi.Title + "  " + pi.Sub;
        } catch { name += " (unreadable)"; }
        _sources.Add(f.FullName);
        _srcNames.Add(LabText.Ascii(name));
      }
    } catch (Exception e) { _app.Say("print sources: " + e.Message, true); }
  }

  private static string KnobFile { get { return Path.Combine(Dir, "print-knobs.json"); } }

  /// <summary>
  /// If the file is missing, the defaults stay. Parsed knobs are clamped before they replace K, and
  /// a parse failure is only logged.
  /// </summary>
  private void LoadKnobs() {
    try {
      if (File.Exists(KnobFile)) {
        var k = JsonUtility.FromJson<PrintKnobs>(File.ReadAllText(KnobFile));
        if (k != null) { k.Clamp(); K = k; }
      }
    } catch (Exception e) {
      Debug.LogWarning("[LAB] print knobs unreadable, the defaults stand: " + LabText.Ascii(e.Message));
    }
  }

  /// <summary>
  /// Creates the folder first; on failure the user is told, and K stays unchanged in memory.
  /// </summary>
  private void SaveKnobs() {
    try {
      Directory.CreateDirectory(Dir);
      File.WriteAllText(KnobFile, JsonUtility.ToJson(K, true));
    } catch (Exception e) { _app.Say("print knobs not saved: " + e.Message, true); }
  }

  // ============ background frame ============

  internal void Update(bool on) {
    BuddyStage st = _lab.Stage;
    if (on && st != null) {
      List<string> seeds = _lab.SeedList();
      // With no source selected and a seed that is empty or gone from the list, the first seed is
      // taken and an immediate forge is queued.
      if (Source == null && (Seed.Length == 0 || !seeds.Contains(Seed))) {
        Seed = seeds[0]; Invalidate(0f);
      }
      // the fitted figures go, the print comes in its place
      foreach (BuddyStage.Creature c in st.Creatures) {
        if (c.Fig != null && c.Fig.Space != null && c.Fig.Space.gameObject.activeSelf)
          c.Fig.Space.gameObject.SetActive(false);
        if (c.Shadow != null && c.Shadow.gameObject.activeSelf) c.Shadow.gameObject.SetActive(false);
      }
      if (_go != null && !_go.activeSelf) _go.SetActive(true);
      // First frame after switching on: if Last was forged from something other than the
      // selection, a forge is queued; otherwise the camera only reframes the existing mesh.
      if (!_shown) {
        _shown = true;
        if (Last == null || LastSeed != Shown) Invalidate(0f);
        else Frame();
      }
      // The deadline is cleared only when a forge actually starts. An edit made during a running
      // job therefore waits and starts on the first Update after the job has been collected.
      if (_forgeAt > 0f && Time.unscaledTime >= _forgeAt && _job == null) {
        _forgeAt = -1f; Start();
      }
    } else if (_shown) {
      _shown = false;
      if (st != null) foreach (BuddyStage.Creature c in st.Creatures) {
        if (c.Fig != null && c.Fig.Space != null) c.Fig.Space.gameObject.SetActive(true);
        if (c.Shadow != null) c.Shadow.gameObject.SetActive(true);
      }
      if (_go != null) _go.SetActive(false);
      if (st != null) st.FrameAll();
    }

    // Collection runs whether or not the view is on, so a job that finishes while hidden still
    // lands in Last.
    if (_done != null) Finish();
    if (_zipSaid != null) {
      // Clearing _zipJob here is what lets SaveZip accept the next request.
      string note = _zipSaid; _zipSaid = null; _zipJob = null;
      _app.Say(note, _zipBad);
    }
  }

  /// <summary>
  /// Example: at unscaledTime 12.0, Invalidate(DELAY) lets a forge start at 12.8 or later. Any
  /// later call replaces the deadline.
  /// </summary>
  internal void Invalidate(float delay) { _forgeAt = Time.unscaledTime + delay; }
  /// <summary>
  /// The label of the current selection: the seed, or the source's title once one has been read.
  /// </summary>
  private string Shown { get { return Source == null ? Seed : _srcTitle; } }

  /// <summary>
  /// Reading or capturing happens here on the main thread; only PrintForge.Run goes to the worker.
  /// </summary>
  private void Start() {
    PrintInput pi;
    // Update has already reset _forgeAt, so with no stage nothing is re-queued until the next
    // Invalidate.
    if (_lab.Stage == null) return;
    try {
      pi = Source != null ? PrintInputIO.Read(Source) : Capture(_app, _lab, Seed, K);
    } catch (Exception e) {
      _app.Say("PRINT: the " + (Source != null ? "source" : "capture") + " failed: " + e.Message, true);
      Debug.LogError("[LAB] print capture " + LabText.Ascii(e.ToString()));
      // No job is created, so Busy stays false and Last keeps the previous result.
      return;
    }
    // This has to come before _jobSeed is taken from Shown, which reads _srcTitle for a source.
    if (Source != null)
      _srcTitle = !string.IsNullOrEmpty(pi.Title) ? pi.Title : Path.GetFileNameWithoutExtension(Source);
    // the forge's sample cap
    PrintForge.MAXN = 250000000L;
    // the work runs on a background thread: the lab window, the figure spin and Unity's own
    // events keep running while it forges (the poll in Update collects it)
    _jobIn = pi;
    _jobSeed = Shown;
    // Two separate clones: kcopy goes to the worker, and _jobK is kept for SaveZip. Neither
    // aliases K.
    PrintKnobs kcopy = K.Clone();
    _jobK = K.Clone();   // zip saves reuse this job's knobs
    // The worker writes _done only once, when Run returns; the next Update sees it and calls
    // Finish.
    _job = new Thread(() => { _done = PrintForge.Run(pi, kcopy); }) { IsBackground = true, Name = "print-forge" };
    _job.Start();
  }

  /// <summary>The finished forge, back on the main thread: log, preview, last result.</summary>
  private void Finish() {
    // Reads the volatile field once into a local, then clears it and _job so Busy turns false.
    // Update checks the deadline before collecting, so a queued re-forge starts one frame after
    // this.
    PrintResult res = _done;
    _done = null;
    _job = null;
    Last = res;
    LastSeed = _jobSeed;
    Debug.Log("[LAB] print " + LabText.Ascii(_jobSeed) + ": " + LabText.Ascii(PrintForge.Summary(res)));
    // On an error the old mesh stays on screen while Last holds the failed result.
    if (res.Error == null) Show(res);
    else _app.Say("PRINT: the forge failed -- " + res.Error, true);
  }

  /// <summary>
  /// The game object, mesh, renderer and grey material are built on the first call only; later
  /// calls refill the same mesh.
  /// </summary>
  private void Show(PrintResult r) {
    if (_go == null) {
      _go = new GameObject("print-model");
      _go.transform.SetParent(_lab.Stage.Parent, false);
      _go.transform.localScale = new Vector3(-1f, -1f, -1f);
      // UInt32 indices let the mesh exceed Unity's 65535-vertex limit of the default 16-bit
      // format. DontSave keeps it out of scene saving.
      _mesh = new Mesh { name = "print", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                         hideFlags = HideFlags.DontSave };
      _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
      _mat = new Material(BuddyLook.Shader("Clay"));
      _mat.SetVector("_Color", new Vector4(0.42f, 0.43f, 0.45f, 1f));
      MeshRenderer rend = _go.AddComponent<MeshRenderer>();
      rend.sharedMaterial = _mat;
      rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
    // Model is a flat x,y,z float array, so 9 floats give 3 vertices.
    var vs = new Vector3[r.Model.Length / 3];
    for (int i = 0; i < vs.Length; i++)
      vs[i] = new Vector3(r.Model[i * 3], r.Model[i * 3 + 1], r.Model[i * 3 + 2]);
    // Clearing first drops the old triangles, so they never index past a shorter new vertex array.
    _mesh.Clear();
    _mesh.vertices = vs;
    var rene = _go.GetComponent<MeshRenderer>();
    // The previous colour materials go before either branch assigns new ones.
    DropMats();
    int C = r.Colours.Count, tris = r.Tri.Length / 3;
    // The colour path needs at least one colour and exactly one colour index per triangle;
    // otherwise the whole mesh draws with the grey material.
    if (C > 0 && r.TriColour != null && r.TriColour.Length == tris) {
      // the print's colours as submeshes, each tinted its own colour
      var count = new int[C];
      // First pass counts triangles per colour, and an out-of-range index falls into colour 0.
      // With C=2 and TriColour {0,1,5}, the counts are {2,1}.
      for (int t = 0; t < tris; t++) count[r.TriColour[t] < C ? r.TriColour[t] : 0]++;
      var groups = new int[C][];
      var fill = new int[C];
      for (int c = 0; c < C; c++) groups[c] = new int[count[c] * 3];
      // Second pass copies each triangle's three indices into its colour's array; fill[c] is the
      // next free slot.
      for (int t = 0; t < tris; t++) {
        int c = r.TriColour[t] < C ? r.TriColour[t] : 0;
        int j = fill[c];
        groups[c][j] = r.Tri[t * 3]; groups[c][j + 1] = r.Tri[t * 3 + 1];
        groups[c][j + 2] = r.Tri[t * 3 + 2];
        fill[c] = j + 3;
      }
      _mesh.subMeshCount = C;
      _mats = new Material[C];
      for (int c = 0; c < C; c++) {
        // Bounds are skipped per submesh here because RecalculateBounds runs once after all are
        // set.
        _mesh.SetTriangles(groups[c], c, false);
        int rgb = r.Colours[c].Rgb;
        _mats[c] = new Material(BuddyLook.Shader("Clay"));
        // Rgb is packed with red in bits 16-23, green in 8-15 and blue in 0-7. Each channel is
        // divided by 255 and converted to linear, so 0x808080 gives about 0.22 per channel.
        _mats[c].SetVector("_Color", new Vector4(
          Mathf.GammaToLinearSpace(((rgb >> 16) & 255) / 255f),
          Mathf.GammaToLinearSpace(((rgb >> 8) & 255) / 255f),
          Mathf.GammaToLinearSpace((rgb & 255) / 255f), 1f));
      }
      rene.sharedMaterials = _mats;
    } else {
      _mesh.triangles = r.Tri;
      rene.sharedMaterials = new Material[] { _mat };
    }
    _mesh.RecalculateNormals();
    _mesh.RecalculateBounds();
    // Visibility follows _shown, so a result that arrives while the view is off stays hidden.
    _go.SetActive(_shown);
    Frame();
  }

  /// <summary>
  /// Aims the stage camera at the mesh bounds. The radius uses only x and y, so bounds of 2 by 3
  /// give 3*1.3+1.5 = 5.4.
  /// </summary>
  private void Frame() {
    if (_mesh == null || _lab.Stage == null) return;
    Bounds b = _mesh.bounds;
    _lab.Stage.CamTarget = b.center;
    _lab.Stage.CamRadius = Mathf.Max(b.size.x, b.size.y) * 1.3f + 1.5f;
  }

  private void DropMats() {
    if (_mats == null) return;
    foreach (Material m in _mats) if (m != null) UnityEngine.Object.Destroy(m);
    _mats = null;
  }

  /// <summary>
  /// Destroys the Unity objects this class created: the colour materials, the model object, its
  /// mesh and the grey material.
  /// </summary>
  internal void Dispose() {
    DropMats();
    if (_go != null) UnityEngine.Object.Destroy(_go);
    if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
    if (_mat != null) UnityEngine.Object.Destroy(_mat);
  }

  // ============ forge (shared with the headless batch) ============

  /// <summary>Capture the seed's print input; the parts that could only be
  /// printed as plain solids are logged.</summary>
  internal static PrintInput Capture(StyleLabApp app, LabBuddy lab, string seed, PrintKnobs K) {
    var killed = new List<string>();
    PrintInput input = PrintCapture.Capture(app.Kit, lab.Tune, lab.Anim, lab.Fx,
      lab.Preview, seed, killed, null);
    if (killed.Count > 0) {
      Debug.Log("[LAB] print: parts printed as plain solids: " + LabText.Ascii(string.Join(", ", killed.ToArray())));
    }
    return input;
  }

  /// <summary>SAVE STL: binary .stl in MILLIMETRES (Z up) to StyleLab/prints,
  /// only when the solid is watertight. Returns the path, or null.</summary>
  internal string SaveStl() {
    // Checked in this order: nothing forged or a failed forge first, then a solid that is not
    // watertight. Neither writes a file.
    if (Last == null || Last.Error != null) { _app.Say("nothing forged yet", true); return null; }
    if (!Last.Watertight) {
      _app.Say("REFUSED: the solid is not watertight (" + PrintForge.Summary(Last) + ") -- nothing written", true);
      return null;
    }
    try {
      Directory.CreateDirectory(Dir);
      // File name: the ASCII seed with spaces and invalid file-name characters turned to
      // underscores, cut to 40 characters, plus a stamp. For example, "my seed" gives
      // my_seed-<stamp>.stl.
      string safe = LabText.Ascii(LastSeed).Replace(' ', '_');
      foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
      if (safe.Length > 40) safe = safe.Substring(0, 40);
      string path = Path.Combine(Dir, safe + "-" + LabDisk.Stamp() + ".stl");
      PrintForge.WriteStl(path, Last, LastSeed + " " + K.heightMm.ToString("0.0")
        + "mm " + K.voxelMm.ToString("0.00") + "mm");
      _app.Say("STL saved (" + LabText.Bytes(new FileInfo(path).Length) + "): " + path, false);
      return path;
    } catch (Exception e) {
      _app.Say("STL not saved: " + e.Message, true);
      return null;
    }
  }

  /// <summary>SAVE COLOUR ZIP: the print ZIP as a file -- only when the print
  /// is colour AND proven. A background job forges the one-colour piece from
  /// the last job's own input and knobs, then writes the zip.</summary>
  internal void SaveZip() {
    // Refuses while either a forge or a zip job runs, so only one zip is written at a time and it
    // is never built from a half-finished forge.
    if (_zipJob != null || Busy) {
      _app.Say("still working -- try again in a moment", true); return;
    }
    PrintResult r = Last;
    // The input and knobs of the job that produced Last, not the live K, so the zip matches what
    // was forged.
    PrintInput pi = _jobIn;
    PrintKnobs K = _jobK;
    if (r == null || r.Error != null || pi == null || K == null) {
      _app.Say("nothing forged yet", true); return;
    }
    // A print with no colours was forged as one piece.
    if (r.Colours.Count == 0) {
      _app.Say("this is a one-piece print: set kind to 1 (COLOUR) first", true); return;
    }
    if (!r.ColourReady) {
      _app.Say("REFUSED: the colour print is not proven (" + PrintForge.ColourSummary(r)
        + ") -- nothing written", true);
      return;
    }
    // every input the files hold is a snapshot the worker owns
    string safe = LabText.Ascii(LastSeed).Replace(' ', '_');
    foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
    if (safe.Length > 40) safe = safe.Substring(0, 40);
    string path = Path.Combine(Dir, safe + "-" + LabDisk.Stamp() + "-colour.zip");
    string title = !string.IsNullOrEmpty(pi.Title) ? pi.Title : LastSeed;
    string sub = pi.Sub ?? "";
    // The height is written with invariant culture and no decimals, so 50.8 becomes "51" and the
    // base name is like abc-51mm.
    string fileBase = safe + "-" + K.heightMm.ToString("0", CultureInfo.InvariantCulture) + "mm";
    _app.Say("COLOUR ZIP: forging the one-colour piece, then writing ...", false);
    _zipJob = new Thread(() => {
      try {
        Directory.CreateDirectory(Dir);
        // one one-colour forge -- its OWN clone of the knobs
        PrintKnobs k1 = K.Clone();
        // The same knobs with colours forced to 1 give the one-colour filament piece.
        k1.colours = 1;
        PrintResult one = PrintForge.Run(pi, k1);
        bool oneOk = one.Error == null && one.Watertight;
        // When the one-colour forge fails or is not watertight, null is passed, and the message
        // says what stands in its place.
        PrintFiles.WriteZip(path, r, oneOk ? one : null, fileBase, title, sub, K.heightMm);
        // The flag is set before the volatile message, so Update never pairs a new message with a
        // stale flag.
        _zipBad = false;
        _zipSaid = "COLOUR ZIP saved ("
          + LabText.Bytes(new FileInfo(path).Length)
          + (oneOk ? "" : "; the one-colour piece did not build -- the colour print's outer surface is in its place")
          + "): " + path;
      } catch (Exception e) {
        _zipBad = true;
        _zipSaid = "COLOUR ZIP not saved: " + e.Message;
      }
    }) { IsBackground = true, Name = "print-zip" };
    _zipJob.Start();
  }

  // ============ panel ============

  internal void DrawPanel() {
    List<string> seeds = _lab.SeedList();

    GUILayout.BeginHorizontal();
    GUILayout.Label("SEED", LabStyle.Head, GUILayout.Width(44f));
    foreach (string s in seeds) {
      // Labels longer than 14 characters show their first 12 plus "..". Picking a seed leaves
      // Source as it is, so while a source is selected the re-forge still reads the source.
      if (LabGui.Pick(s == Seed, s.Length > 14 ? s.Substring(0, 12) + ".." : s,
                      GUILayout.Height(24f))) { Seed = s; Invalidate(0f); }
    }
    GUILayout.EndHorizontal();

    PrintResult r = Last;
    // The sources are listed lazily on the first draw; REFRESH lists them again.
    if (_sources == null) ListSources();
    GUILayout.BeginHorizontal();
    GUILayout.Label("SOURCE", LabStyle.Head, GUILayout.Width(60f));
    if (LabGui.Pick(Source == null, "THE SEED", GUILayout.Height(22f))) {
      Source = null; Invalidate(0f);
    }
    if (GUILayout.Button(new GUIContent("REFRESH",
      "read StyleLab\\prints\\sources again (tools/print/pull_sources.py fills it from the phone)"),
      LabStyle.Btn, GUILayout.Height(22f))) ListSources();
    GUILayout.EndHorizontal();
    // At most 24 sources get buttons.
    for (int i = 0; i < _sources.Count && i < 24; i++) {
      if (LabGui.Pick(Source == _sources[i], _srcNames[i], GUILayout.Height(22f))) {
        Source = _sources[i]; Invalidate(0f);
      }
    }
    if (_sources.Count == 0)
      GUILayout.Label("no print sources yet -- open a buddy's 3D PRINT on the phone, then run "
        + "tools\\print\\pull_sources.py", LabStyle.Small);

    // Shows forging while a job runs, then "not forged yet" before any result. Otherwise it shows
    // the summary, prefixed with the result's own label when that differs from the selection.
    string line = Busy ? "forging " + Shown + " ..."
      : r == null ? "not forged yet"
      : (LastSeed != Shown ? "(" + LastSeed + ")  " : "") + PrintForge.Summary(r);
    bool colour = r != null && r.Error == null && r.Colours.Count > 0;
    // Styled as a value only when the result is watertight and no job is running.
    GUILayout.Label(line, Wrap(r != null && r.Watertight && !Busy ? LabStyle.Value : LabStyle.LabelOn));
    if (r != null && r.Error == null && !Busy) {
      GUILayout.Label(r.Watertight
        ? "ONE PIECE, WATERTIGHT: every edge closed, one shell"
          + (r.Struts > 0 ? ", " + r.Struts + " strut(s) tie loose parts on" : "")
          + "  -- ready for the slicer"
        : "NOT printable yet: " + (r.Shells != 1 ? r.Shells + " shells " : "")
          + (r.OpenEdges > 0 ? r.OpenEdges + " open edges" : ""),
        r.Watertight ? LabStyle.Small : LabStyle.LabelOn);
    }
    // The stand line counts as good when it starts with "STANDS" or "on its", compared ordinally.
    if (r != null && r.Error == null && !Busy && r.Stand.Length > 0)
      GUILayout.Label(r.Stand, Wrap(r.Stand.StartsWith("STANDS", StringComparison.Ordinal)
        || r.Stand.StartsWith("on its", StringComparison.Ordinal) ? LabStyle.Value : LabStyle.LabelOn));
    if (r != null && r.Error == null && !Busy)
      foreach (string note in r.Notes) GUILayout.Label(note, LabStyle.Small);
    if (colour && !Busy) {
      GUILayout.Label((r.ColourReady ? "COLOUR PRINT, PROVEN: " : "COLOUR PRINT, NOT PROVEN: ")
        + PrintForge.ColourSummary(r), Wrap(r.ColourReady ? LabStyle.Value : LabStyle.LabelOn));
      foreach (string note in r.ColourNotes) GUILayout.Label(note, LabStyle.Small);
    }

    GUILayout.BeginHorizontal();
    if (colour && GUILayout.Button(new GUIContent("SAVE COLOUR ZIP",
      "write the zip a player downloads (the read-me, the two .3mf files, one .stl per "
      + "filament, the one-colour .stl) to StyleLab\\prints -- only when the colour print is proven"),
      LabStyle.BtnPri, GUILayout.Height(26f))) SaveZip();
    if (GUILayout.Button(new GUIContent("SAVE STL",
      "write the solid as a binary STL in millimetres (Z up) to StyleLab\\prints -- only when it is watertight"),
      LabStyle.BtnPri, GUILayout.Height(26f))) SaveStl();
    if (GUILayout.Button(new GUIContent("FORGE NOW", "re-forge this seed now"),
      LabStyle.Btn, GUILayout.Height(26f))) Invalidate(0f);
    if (GUILayout.Button(new GUIContent("OPEN FOLDER", "StyleLab\\prints in Explorer"),
      LabStyle.Btn, GUILayout.Height(26f))) {
      try {
        Directory.CreateDirectory(Dir);
        System.Diagnostics.Process.Start("explorer.exe", "\"" + Dir + "\"");
      } catch (Exception e) { _app.Say(e.Message, true); }
    }
    if (GUILayout.Button(new GUIContent("DEFAULTS", "every print knob back to its default"),
      LabStyle.Btn, GUILayout.Height(26f))) {
      // Replaces every knob, saves them and forges at once rather than after DELAY.
      K = new PrintKnobs(); SaveKnobs(); Invalidate(0f);
    }
    GUILayout.EndHorizontal();

    // A fresh default set whose fields give each widget its default value.
    var d = new PrintKnobs();
    bool ch = false;
    Head("SIZE + DETAIL");
    // The |= on bools does not short-circuit, so every knob row is still drawn after an earlier
    // one reports a change.
    ch |= F("print.h", "height (mm)",
      "the print's height: 50.8 mm = 2 inches (the slicer can still scale it); the colour print's sizes go up to 150", ref K.heightMm, 15f, LW, d.heightMm);
    ch |= F("print.v", "detail (mm)", "the solid's cell size: smaller = finer + slower (0.15-0.25 for a 2 inch print)", ref K.voxelMm, 0.1f, 0.6f, d.voxelMm);
    ch |= I("print.s", "smoothing", "smoothing passes over the surface (0 = the raw cells)", ref K.smooth, 0, 12, d.smooth);

    Head("COLOUR PRINT (FILAMENT)");
    ch |= I("print.kind", "kind (0 / 1)", "0 = ONE PIECE (the grey print, any printer); 1 = COLOUR: the same buddy for a filament printer, one closed part per filament, always on a base", ref K.kind, 0, 1, d.kind);
    ch |= I("print.cols", "colours", "the filaments (the phone offers 2 / 4 / 8); 1 = the one-colour filament piece (the face as relief)", ref K.colours, 1, 8, d.colours);
    ch |= F("print.cd", "colour depth (mm)", "how deep a surface colour (the pattern, the eyes, the belly) runs into the body", ref K.colourDepthMm, 0.4f, 3f, d.colourDepthMm);
    ch |= F("print.cp2", "smallest patch (mm)", "a colour patch smaller than this takes the colour round it", ref K.patchMm, 0.4f, 3f, d.patchMm);
    ch |= F("print.fw", "filament wall (mm)", "on a filament print a thin part is at least this thick", ref K.fdmWallMm, 0.4f, 2f, d.fdmWallMm);
    ch |= F("print.ff", "free part (mm)", "on a filament print a free-standing thin part (a horn's tip, a whisker) is at least this thick", ref K.fdmFreeMm, 0.6f, 3f, d.fdmFreeMm);
    ch |= F("print.fg", "filament groove (mm)", "on a filament print a groove or an engraved line is at least this wide", ref K.fdmGrooveMm, 0.3f, 1.5f, d.fdmGrooveMm);

    Head("FUR");
    ch |= B("print.fur", "fur on", "the coat as thick tufts (off = the bare body)", ref K.fur, d.fur);
    ch |= F("print.fl", "length x", "x the seed's own coat length", ref K.furLen, 0.2f, 2.5f, d.furLen);
    ch |= F("print.ft", "thickness x", "x the tuft's thickness -- thicker clumps print stronger and read better small", ref K.furThick, 0.4f, 2.5f, d.furThick);
    ch |= F("print.fd", "density x", "x the tufts per area", ref K.furDensity, 0.2f, 2.5f, d.furDensity);
    ch |= F("print.fdr", "droop x", "x the seed's droop (how the tufts hang)", ref K.furDroop, 0f, 3f, d.furDroop);
    ch |= F("print.fc", "face clear (deg)", "no fur within this cone around the face", ref K.faceClear, 0f, 120f, d.faceClear);

    Head("THE GRAIN (v48.2)");
    ch |= I("print.coat", "coat (2 / 3)", "3 = THE GRAIN: the coat the genes pick (locks / carved strands / spikes / a ruff); 2 = v42's even tufts", ref K.coat, 2, 3, d.coat);
    ch |= F("print.fv", "variation x", "x the coat's length + density changes over the body (regions, the seeded field)", ref K.furVar, 0f, 3f, d.furVar);
    ch |= F("print.fk", "clumping x", "x how far the lock tips gather into clumps", ref K.furClump, 0f, 3f, d.furClump);
    ch |= F("print.fm", "combing x", "x the crown whorl, the spine's part, the cowlicks", ref K.furComb, 0f, 3f, d.furComb);
    ch |= F("print.fp", "pattern x", "x the coat pattern on the print (raised patches; longer locks in the pattern)", ref K.furPattern, 0f, 3f, d.furPattern);
    ch |= B("print.fpt", "fur on parts", "ear tufts, the tail's brush, the legs' cuffs", ref K.furParts, d.furParts);
    ch |= F("print.sw", "strand (mm)", "a sleek coat's carved strand: its width", ref K.strandMm, 0.2f, 1.5f, d.strandMm);
    ch |= F("print.sd", "strand depth (mm)", "a sleek coat's carved strand: its depth", ref K.strandDepthMm, 0f, 1.2f, d.strandDepthMm);
    ch |= B("print.dt", "detail", "the species' detail in relief: scars, horn bands, claws, pads, lashes, the iris collar", ref K.detail, d.detail);
    ch |= F("print.scd", "scar depth (mm)", "a scar's groove", ref K.scarDepthMm, 0f, 1.5f, d.scarDepthMm);
    ch |= F("print.pad", "pads (mm)", "a paw pad stands at least this far off the paw", ref K.padMm, 0f, 1.5f, d.padMm);
    ch |= I("print.pl", "base (0/1/2)", "0 = AUTO (only when it would tip), 1 = ROUND, 2 = THE NAME PLATE (a source's name + GEN + id engraved)", ref K.plate, 0, 2, d.plate);
    ch |= F("print.plt", "plate text (mm)", "the name line's height at 50 mm (it scales with the size)", ref K.plateTextMm, 1.5f, 8f, d.plateTextMm);
    ch |= F("print.pld", "plate depth (mm)", "the letters' depth", ref K.plateDepthMm, 0.2f, 1.2f, d.plateDepthMm);

    Head("FACE");
    ch |= I("print.em", "eye marks (0/1)", "0 = RAISED (the game's iris + pupil as layers), 1 = ENGRAVED (an iris ring + a pupil dimple)", ref K.eyeMarks, 0, 1, d.eyeMarks);
    ch |= F("print.eg", "iris ring (mm)", "the iris ring's width", ref K.grooveMm, 0.1f, 1.5f, d.grooveMm);
    ch |= F("print.ed", "ring depth (mm)", "the iris ring's depth", ref K.eyeDepthMm, 0.05f, 1.5f, d.eyeDepthMm);
    ch |= F("print.pd", "pupil depth (mm)", "the pupil dimple's depth", ref K.pupilDepthMm, 0.05f, 2f, d.pupilDepthMm);
    ch |= B("print.mc", "mouth engraved", "the mouth cut in (off = raised as drawn)", ref K.mouthCarve, d.mouthCarve);
    ch |= F("print.md", "mouth depth (mm)", "how deep the mouth's cut runs", ref K.mouthDepthMm, 0f, 2f, d.mouthDepthMm);
    ch |= F("print.mw", "mouth width x", "x the mouth groove's width", ref K.mouthWidth, 0.4f, 3f, d.mouthWidth);
    ch |= F("print.cp", "cheeks x", "x the cheeks' size", ref K.cheekPuff, 0.3f, 2f, d.cheekPuff);
    ch |= F("print.ci", "cheeks in (mm)", "move the cheeks toward the head's centre (less poking out); minus = out", ref K.cheekInMm, -2f, 8f, d.cheekInMm);
    ch |= F("print.cu", "cheeks up (mm)", "move the cheeks up the face (minus = down)", ref K.cheekUpMm, -3f, 3f, d.cheekUpMm);
    ch |= F("print.bt", "brows x", "x the brows' size", ref K.browThick, 0.5f, 3f, d.browThick);
    ch |= F("print.bi", "brows in (mm)", "move the brows toward the head (less poking out); minus = out", ref K.browInMm, -2f, 4f, d.browInMm);
    ch |= F("print.bd", "brows down (mm)", "move the brows down onto the eyes (minus = up)", ref K.browDownMm, -3f, 3f, d.browDownMm);
    ch |= F("print.hr", "heart relief (mm)", "the chest heart stands this far off the body", ref K.heartReliefMm, 0f, 3f, d.heartReliefMm);
    ch |= F("print.hs", "heart size x", "x the heart's size", ref K.heartSize, 0.3f, 2.5f, d.heartSize);

    Head("STRENGTH + ONE PIECE");
    ch |= F("print.mw", "min wall (mm)", "a thin part (brows, ears, horns, fur tips) is at least this thick", ref K.minWallMm, 0.3f, 3f, d.minWallMm);
    ch |= F("print.br", "bridge gaps (mm)", "parts closer than this fuse together", ref K.bridgeMm, 0f, 3f, d.bridgeMm);
    ch |= F("print.se", "seat (mm)", "a face part / ear / horn grows a root up to this far into the head", ref K.seatMm, 0f, 6f, d.seatMm);
    ch |= F("print.st", "strut (mm)", "the thickness of a strut that ties a still-loose piece on", ref K.strutMm, 0.6f, 4f, d.strutMm);

    Head("STAND + BASE");
    ch |= F("print.so", "flat sole (mm)", "the flat underside: cut this far up from the feet's lowest point -- hair hanging lower is trimmed level so it stands", ref K.soleMm, 0f, 3f, d.soleMm);
    ch |= B("print.ab", "auto base", "add a base by itself when the centre of mass is not safely over the footprint (it would tip)", ref K.autoBase, d.autoBase);
    ch |= B("print.bo", "base always", "always a round base under the feet (else only when it would tip, with auto base)", ref K.baseOn, d.baseOn);
    ch |= F("print.bh", "base height (mm)", "the base's thickness", ref K.baseMm, 0.5f, 8f, d.baseMm);
    ch |= F("print.bm", "base margin (mm)", "how far the base reaches past the figure", ref K.baseMarginMm, 0f, 15f, d.baseMarginMm);

    // Any change in this pass clamps the knobs, saves them and queues one delayed forge.
    if (ch) { K.Clamp(); SaveKnobs(); Invalidate(DELAY); }
  }

  /// <summary>
  /// Returns the cached wrapping copy of st, creating it on the first request.
  /// </summary>
  private static GUIStyle Wrap(GUIStyle st) {
    GUIStyle w;
    if (!_wrap.TryGetValue(st, out w)) {
      w = new GUIStyle(st) { wordWrap = true };
      _wrap[st] = w;
    }
    return w;
  }

  private static void Head(string t) {
    GUILayout.Space(6f);
    GUILayout.Label(t, LabStyle.Group, GUILayout.Height(22f));
  }

  // shared label width: the strings don't fit the default label column
  private static bool F(string key, string l, string tip, ref float v, float lo, float hi, float d) {
    return LabGui.Float(key, new GUIContent(l, tip), ref v, lo, hi, d, LW);
  }
  private static bool I(string key, string l, string tip, ref int v, int lo, int hi, int d) {
    return LabGui.Int(key, new GUIContent(l, tip), ref v, lo, hi, d, LW);
  }
  private static bool B(string key, string l, string tip, ref bool v, bool d) {
    return LabGui.Bool(key, new GUIContent(l, tip), ref v, d, LW);
  }

  // ============ headless ============

  /// <summary>Headless batch: forge each seed's print, and SAVE the STL into
  /// StyleLab/prints when it is watertight. Each forge runs on a worker
  /// thread while the coroutine yields frames until it is done.</summary>
  internal IEnumerator Headless(string seeds) {
    yield return null;   // let the window pass its first frames
    yield return null;
    int ok = 0, n = 0;
    foreach (string sraw in seeds.Split(',')) {
      string seed = sraw.Trim();
      if (seed.Length == 0) continue;
      n++;
      PrintInput pi;
      try { pi = Capture(_app, _lab, seed, K); }
      catch (Exception e) {
        Debug.LogError("[LAB] print " + LabText.Ascii(seed) + " capture FAILED: " + LabText.Ascii(e.Message));
        continue;
      }
      // the forge runs on a worker thread; the frames keep coming while it works
      PrintResult res = null;
      // The worker writes res; the coroutine yields frames until the thread ends, and only then
      // reads it.
      var t = new Thread(() => { res = PrintForge.Run(pi, K.Clone()); }) { IsBackground = true };
      t.Start();
      while (t.IsAlive) yield return null;
      Last = res;
      LastSeed = seed;
      Debug.Log("[LAB] print " + LabText.Ascii(seed) + ": "
        + LabText.Ascii(PrintForge.Summary(Last)) + "  parts " + pi.Parts.Count
        + "  eyes " + pi.Eyes.Count + (pi.Heart != null ? "  heart" : ""));
      foreach (string note in Last.Notes)
        Debug.Log("[LAB] print " + LabText.Ascii(seed) + "   " + LabText.Ascii(note));
      // SaveStl repeats its own checks and reports; ok counts only seeds whose file was written.
      if (Last.Watertight && SaveStl() != null) ok++;
      yield return null;   // one beat between seeds, so the window stays alive
    }
    // PASS only when every non-blank seed was forged watertight and saved.
    Debug.Log("[LAB] print headless: " + ok + " / " + n + " watertight + saved"
      + (ok == n ? "  PASS" : "  FAIL"));
  }
}
}
