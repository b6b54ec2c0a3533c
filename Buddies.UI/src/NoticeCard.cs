/*
 * Holds one archive notice card and one preset preview in static state, and lays them out and
 * draws them with Unity's immediate-mode GUI. Set and SetPreset store the text and bump _ver.
 * Layout measures again only when that version, the UI layout version, the screen size or the
 * scale has changed, and it places the rects on every pass. Each pass runs Layout first, then
 * Input or Paint. A host can drive this from its own OnGUI through HostBegin and HostEnd;
 * otherwise Own does it. Close clicks are reported through OnClose.
 */
using System;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.UI {
  //Archive notice card (top centre) plus the preset preview, which shrinks to a chip on the right edge after a few seconds.
  public static class NoticeCard {
    /// <summary>
    /// _on needs a count above zero and non-empty text. When it is false, the old text fields stay
    /// as they were but the card is hidden. With count 3, _of becomes "1 OF 3"; with count 1 it is
    /// null and no counter is drawn. _ver++ makes the next Layout call Measure again.
    /// </summary>
    public static void Set(int id, string line, bool problem, DateTime at, int count) {
      _on = count > 0 && !string.IsNullOrEmpty(line);
      _id = id; _problem = problem; _count = count;
      if (_on) {
        string main, detail; Split(line, out main, out detail);
        _title = Txt.Say(problem ? "ARCHIVE PROBLEM" : "ARCHIVE NOTICE");
        _body = Txt.Say(main); _detail = detail != null ? "detail: " + detail : null;
        _when = at.ToString("HH:mm"); _of = count > 1 ? "1 OF " + count : null;
      }
      _ver++;
    }
    public static void SetPreset(string line) {
      _presetLine = string.IsNullOrEmpty(line) ? null : Txt.Say(line);
      // The problem test runs on the raw line, not the Txt.Say result, and a null line gives
      // false.
      _presetProblem = line != null && line.StartsWith("PRESET PROBLEM", StringComparison.Ordinal);
      _presetChip = _presetLine == null ? null : Txt.Say(_presetProblem ? "PRESET PROBLEM" : "PREVIEW");
      // Starts the PRESET_FULL_SECONDS window again, so each new preset is shown full size first.
      _presetT0 = Time.unscaledTime;
      _ver++;
    }
    public const float PRESET_FULL_SECONDS = 5f;
    //Restarts the full-size preset display.
    public static void PresetShown() { _presetT0 = Time.unscaledTime; }
    public static bool Any { get { return _on || _presetLine != null; } }
    public static Action<int> OnClose; //0 = close every notice

    /// <summary>
    /// Scans from the end, counting ')' up and '(' down, to find the '(' that balances the final
    /// ')'. For example, "Save failed (disk (C) full)" gives main "Save failed" and detail "disk
    /// (C) full". If no balancing '(' is found, or the head or the inside is empty (as in "(x)"),
    /// main stays as the whole trimmed line and detail stays null.
    /// </summary>
    public static void Split(string line, out string main, out string detail) {
      main = (line ?? "").Trim(); detail = null;
      if (main.Length < 3 || main[main.Length - 1] != ')') return;
      int level = 0;
      for (int i = main.Length - 1; i >= 0; i--) {
        char c = main[i];
        if (c == ')') { level++; continue; }
        if (c != '(') continue;
        if (--level != 0) continue;
        string head = main.Substring(0, i).TrimEnd();
        string inner = main.Substring(i + 1, main.Length - i - 2).Trim();
        if (head.Length == 0 || inner.Length == 0) return;
        main = head; detail = inner; return;
      }
    }

    /// <summary>
    /// Records a top position that TopY uses only for two frames after this call, so a caller has
    /// to keep sending it each frame.
    /// </summary>
    public static void TopHint(float y) { _hintY = y; _hintFrame = Time.frameCount; }

    private static float TopY(float s) {
      // Screen.safeArea has its origin at the bottom, so height minus yMax gives the top inset in
      // GUI (top-origin) coordinates.
      float canvasTop = Screen.height - Screen.safeArea.yMax;
      // A recent hint comes first, then OsChrome when it is live, and otherwise a fixed offset of
      // 76 scaled pixels below the inset.
      if (Time.frameCount - _hintFrame <= 2) return Mathf.Max(canvasTop + 8f * s, _hintY + 6f * s);
      if (OsChrome.Live) return Mathf.Max(canvasTop + 8f * s, OsChrome.Top + 4f * s);
      return canvasTop + 76f * s;
    }
    //Card rectangle in GUI (top-origin) coordinates; empty unless laid out within the last two frames.
    public static Rect Area { get { return Time.frameCount - _areaFrame <= 2 ? _area : default(Rect); } }
    public static bool Over(Vector2 guiPos) { var r = Area; return r.width > 0f && r.Contains(guiPos); } //zero-size rect must not match the origin point
    public static bool OverInput(Vector2 inputPos) { return Over(new Vector2(inputPos.x, Screen.height - inputPos.y)); } //input space (y upward) to GUI space
    public static float Bottom { get { var r = Area; return r.width > 0f ? r.yMax : 0f; } } //0 = no card shown

    //A host that calls HostBegin/HostEnd runs input and paint inside its own OnGUI; otherwise Own() does both.
    public static bool Hosted { get { return Time.frameCount - _hostFrame <= 1; } }
    /// <summary>
    /// Stamping _hostFrame makes Hosted true for this frame and the next one, so Own stays out of
    /// the way and HostEnd is allowed to paint.
    /// </summary>
    public static void HostBegin() { if (!Any) return; _hostFrame = Time.frameCount; Pass(0); }
    public static void HostEnd() { if (!Any || !Hosted) return; Pass(1); }

    //Called every OnGUI.
    public static void Own() {
      if (!Any || Hosted) return;
      Pass(0); Pass(1);
    }

    //Pass 0 = input, 1 = paint. color/matrix/enabled leave exactly as found.
    private static void Pass(int pass) {
      // Event.current is null outside OnGUI, so nothing happens there.
      var e = Event.current; if (e == null) return;
      var saveColor = GUI.color; var saveMatrix = GUI.matrix; var saveEnabled = GUI.enabled;
      // Resetting the GUI state stops the caller's tint, transform or disabled state from leaking
      // into the card; the finally block puts it back.
      GUI.color = Color.white; GUI.matrix = Matrix4x4.identity; GUI.enabled = true;
      try {
        // Layout runs in both passes so that input and paint see the same rects for the current
        // event.
        Layout();
        if (pass == 0) { if (e.type != EventType.Layout && e.type != EventType.Repaint) Input(e); }
        else { if (e.type == EventType.Repaint) Paint(); }
      } catch (Exception ex) {
        // Errors are logged and not thrown again, so one bad frame doesn't break the host's OnGUI.
        Debug.LogWarning("[NOTICE] " + ex.GetType().Name + ": " + ex.Message);
      } finally {
        GUI.color = saveColor; GUI.matrix = saveMatrix; GUI.enabled = saveEnabled;
      }
    }

    private static void Layout() {
      float s = UIKit.Scale;
      // _stTitle is null before the first Measure, which forces a measure on the first call.
      if (_lVer != _ver || _lUi != UiLayout.Version || _lW != Screen.width || _lH != Screen.height || Mathf.Abs(_lS - s) > 0.0001f || _stTitle == null) {
        _lVer = _ver; _lUi = UiLayout.Version; _lW = Screen.width; _lH = Screen.height; _lS = s;
        Measure(s);
      }
      float topY = TopY(s);
      float cx = Screen.safeArea.x + Screen.safeArea.width * 0.5f;
      _showCard = _on;
      // The full preview needs a preset, no notice card and less than 5 seconds since _presetT0.
      // So a notice pushes the preset down to the chip at once.
      _showPresetFull = _presetLine != null && !_on && Time.unscaledTime - _presetT0 < PRESET_FULL_SECONDS;
      _showChip = _presetLine != null && !_showPresetFull;
      if (_showCard) {
        _card = OnScreen(UiLayout.Place(UiSchema.BootPillLine, new Rect(Mathf.Round(cx - _w * 0.5f), Mathf.Round(topY), _w, _hCard), UiAnchor.Top));
        // Both buttons share the bottom row: card bottom minus the padding and the key height.
        float y0 = _card.yMax - PAD * s - KEY_H * s;
        _close = new Rect(_card.xMax - PAD * s - KEY_W * s, y0, KEY_W * s, KEY_H * s);
        // CLOSE ALL appears only when there are three or more notices. Otherwise its width is
        // zero, which Input and Paint check.
        _all = _count >= 3 ? new Rect(_close.x - 8f * s - ALL_W * s, y0, ALL_W * s, KEY_H * s) : default(Rect);
        // _area is refreshed only while the card is shown, so Area goes empty two frames after the
        // card hides.
        _area = _card; _areaFrame = Time.frameCount;
      }
      if (_showPresetFull) {
        //Same x/w/top as the notice card.
        _presetCard = OnScreen(UiLayout.Place(UiSchema.BootPillLine, new Rect(Mathf.Round(cx - _w * 0.5f), Mathf.Round(topY), _w, _hPreset), UiAnchor.Top));
      }
      if (_showChip) {
        float configuredRight = Screen.safeArea.xMax;
        // The chip sits a third of the way down the screen, 6 scaled pixels in from the right edge
        // of the safe area.
        _chip = OnScreen(UiLayout.Place(UiSchema.BootPillChip, new Rect(configuredRight - _wChip - 6f * s, Screen.height * 0.33f, _wChip, _hChip), UiAnchor.Right));
      }
    }

    private static void Measure(float s) {
      _stTitle = Lab(UIKit.Small, 12f, bold: true, anchor: TextAnchor.MiddleLeft);
      _stMeta = Lab(UIKit.Small, 10.5f, bold: false, anchor: TextAnchor.MiddleRight);
      _stBody = Lab(UIKit.Body, 12.5f, bold: false, wrap: true, anchor: TextAnchor.UpperLeft);
      _stDetail = Lab(UIKit.Small, 10.5f, bold: false, wrap: true, anchor: TextAnchor.UpperLeft);
      _stChip = Lab(UIKit.Small, 10.5f, bold: true, anchor: TextAnchor.MiddleCenter);
      bool landscape = Screen.width > Screen.height;
      // With scale 1 in landscape and a safe width of 800, the width is min(776, 520) = 520, which
      // leaves 492 for text.
      _w = Mathf.Round(Mathf.Min(Screen.safeArea.width - 24f * s, (landscape ? 520f : 420f) * s));
      float inner = _w - 28f * s;
      _hTitle = Mathf.Max(20f * s, UIKit.LineH(_stTitle));
      _gc.text = _of ?? ""; _wOf = _of != null ? _stMeta.CalcSize(_gc).x : 0f;
      _gc.text = _when ?? ""; _wWhen = _stMeta.CalcSize(_gc).x;
      _gc.text = _body ?? ""; _hBody = Mathf.Ceil(_stBody.CalcHeight(_gc, inner));
      _hDetail = 0f;
      if (_detail != null) { _gc.text = _detail; _hDetail = Mathf.Ceil(_stDetail.CalcHeight(_gc, inner)); }
      float pad = PAD * s, gap = 6f * s, keyH = KEY_H * s;
      // With s=1, a title of 20, a body of 40 and no detail: 14+20+6+40+12+40+14 = 146.
      _hCard = pad + _hTitle + gap + _hBody + (_hDetail > 0f ? 4f * s + _hDetail : 0f) + 12f * s + keyH + pad;
      // Capped at 70% of the screen height; Paint then shrinks the body to fit above the buttons.
      _hCard = Mathf.Min(_hCard, Screen.height * 0.70f);
      _gc.text = _presetLine ?? ""; _hPresetBody = _presetLine != null ? Mathf.Ceil(_stBody.CalcHeight(_gc, inner)) : 0f;
      _hPreset = pad + _hTitle + gap + _hPresetBody + pad;
      _gc.text = _presetChip ?? ""; var chipSize = _stChip.CalcSize(_gc);
      _wPresetTitle = chipSize.x;
      _wChip = chipSize.x + 20f * s; _hChip = Mathf.Max(28f * s, chipSize.y + 10f * s);
    }

    /// <summary>
    /// Clamps the size to at least 24x12 and at most the screen, then moves the rect so all of it
    /// stays on screen.
    /// </summary>
    private static Rect OnScreen(Rect r) {
      float w = Mathf.Clamp(r.width, 24f, Screen.width), h = Mathf.Clamp(r.height, 12f, Screen.height);
      return new Rect(Mathf.Clamp(r.x, 0f, Screen.width - w), Mathf.Clamp(r.y, 0f, Screen.height - h), w, h);
    }

    /// <summary>
    /// _pressKey is -1 for no press, 0 for the card body, 1 for CLOSE and 2 for CLOSE ALL. A press
    /// anywhere on the card is consumed so it doesn't reach the GUI underneath.
    /// </summary>
    private static void Input(Event e) {
      if (!_showCard) { _pressKey = -1; return; }
      var p = e.mousePosition;
      switch (e.type) {
        case EventType.MouseDown:
          if (!_card.Contains(p)) return;
          _pressKey = _close.Contains(p) ? 1 : (_all.width > 0f && _all.Contains(p) ? 2 : 0);
          e.Use(); break;
        case EventType.MouseDrag:
          if (_pressKey >= 0) e.Use();
          break;
        case EventType.MouseUp:
          if (_pressKey < 0) return;
          // Any release ends the press, but the action fires only if the release is over the same
          // button that was pressed.
          int pending = _pressKey; _pressKey = -1;
          e.Use();
          if (pending == 1 && _close.Contains(p)) Close(_id);
          else if (pending == 2 && _all.Contains(p)) Close(0);
          break;
        case EventType.ScrollWheel:
          // Scrolling over the card is consumed so that content behind it doesn't scroll.
          if (_card.Contains(p)) e.Use();
          break;
        case EventType.MouseMove:
        case EventType.KeyDown:
        case EventType.KeyUp:
          break;
      }
    }

    /// <summary>
    /// An exception from the OnClose handler is logged, so it can't break the input pass.
    /// </summary>
    private static void Close(int id) { try { if (OnClose != null) OnClose(id); } catch (Exception ex) { Debug.LogWarning("[NOTICE] close: " + ex.GetType().Name + " " + ex.Message); } }

    private static void Paint() {
      var P = ArchiveTheme.P; float s = UIKit.Scale;
      if (_showCard) {
        Color accent = _problem ? Plain.BAD : Plain.INFO;
        var saveG = GUI.color; GUI.color = new Color(P.Deep.r, P.Deep.g, P.Deep.b, 1f);
        // An opaque fill inset by 4 pixels sits behind the 0.97-alpha panel, so the content behind
        // doesn't show through.
        GUI.DrawTexture(new Rect(_card.x + 4f * s, _card.y + 4f * s, _card.width - 8f * s, _card.height - 8f * s), Texture2D.whiteTexture);
        GUI.color = saveG;
        UIKit.DrawPanel(_card, new Color(P.Surface.r, P.Surface.g, P.Surface.b, 0.97f), accent, 12f, 2.5f, 7f, 3f);
        float pad = PAD * s, x = _card.x + pad, w = _card.width - pad * 2f;
        float y = _card.y + pad;
        var dot = new Rect(x, y + _hTitle * 0.5f - 4f * s, 8f * s, 8f * s);
        var saveC = GUI.color; GUI.color = accent;
        GUI.DrawTexture(dot, UIKit.Disc(Color.white, Color.white, 0.09f)); GUI.color = saveC;
        // Space kept on the right of the title row for the time and, when present, the "1 OF n"
        // counter with a 12-pixel gap.
        float groupW = _wWhen + (_of != null ? _wOf + 12f * s : 0f);
        _stTitle.normal.textColor = accent;
        UIKit.LabelRaw(new Rect(x + pad, y, Mathf.Max(10f, w - pad - groupW - 8f * s), _hTitle), _title, _stTitle);
        _stMeta.normal.textColor = P.Dim; UIKit.LabelRaw(new Rect(x + w - _wWhen, y, _wWhen, _hTitle), _when, _stMeta);
        if (_of != null) { _stMeta.normal.textColor = Plain.OKAY; UIKit.LabelRaw(new Rect(x + w - _wWhen - 12f * s - _wOf, y, _wOf, _hTitle), _of, _stMeta); }
        y += _hTitle + 6f * s;
        // Room left for the body above the buttons after the detail block is reserved. The body is
        // drawn at the smaller of its measured height and this limit, but never shorter than one
        // title line.
        float bodyLimit = _close.y - 12f * s - y - (_hDetail > 0f ? 4f * s + _hDetail : 0f);
        _stBody.normal.textColor = P.Ink;
        UIKit.LabelRaw(new Rect(x, y, w, Mathf.Max(_hTitle, Mathf.Min(_hBody, bodyLimit))), _body, _stBody);
        y += Mathf.Min(_hBody, Mathf.Max(_hTitle, bodyLimit));
        if (_hDetail > 0f) { _stDetail.normal.textColor = P.Dim; UIKit.LabelRaw(new Rect(x, y + 4f * s, w, _hDetail), _detail, _stDetail); }
        if (_all.width > 0f) UIKit.FitButton(_all, "CLOSE ALL", UIKit.Btn);
        UIKit.FitButton(_close, "CLOSE", UIKit.BtnPri);
        Plain.Act(_close, 0.55f);
      }
      if (_showPresetFull) {
        Color accent = _presetProblem ? Plain.BAD : Plain.OKAY;
        UIKit.DrawPanel(_presetCard, new Color(P.Surface.r, P.Surface.g, P.Surface.b, 0.95f), accent, 12f, 2.5f, 7f, 3f);
        float pad = PAD * s, x = _presetCard.x + pad, w = _presetCard.width - pad * 2f;
        float y = _presetCard.y + pad;
        _stTitle.normal.textColor = accent;
        UIKit.LabelRaw(new Rect(x, y, w, _hTitle), _presetChip, _stTitle);
        _stBody.normal.textColor = P.Ink;
        UIKit.LabelRaw(new Rect(x, y + _hTitle + 6f * s, w, _hPresetBody), _presetLine, _stBody);
      }
      if (_showChip) {
        Color accent = _presetProblem ? Plain.BAD : Plain.OKAY;
        UIKit.DrawPanel(_chip, new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.92f), accent, 9f, 2f, 4f, 0f);
        _stChip.normal.textColor = accent;
        UIKit.LabelRaw(_chip, _presetChip, _stChip);
      }
    }

    /// <summary>
    /// Copies the base style. Rich text is off so markup in the notice text shows literally, and
    /// clipping keeps long text inside its rect.
    /// </summary>
    private static GUIStyle Lab(GUIStyle baseline, float dp, bool bold, TextAnchor anchor, bool wrap = false) {
      return new GUIStyle(baseline) {
        fontSize = UIKit.Fs(dp), fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
        wordWrap = wrap, richText = false, alignment = anchor, clipping = TextClipping.Clip
      };
    }

    static bool _on, _problem;
    static int _id, _count, _ver;
    static string _detail, _of, _presetLine, _presetChip;
    static bool _presetProblem;
    static string _title = "", _body = "", _when = "";
    /// <summary>
    /// Starts far in the past, so the full-size window has already run out until SetPreset is
    /// called.
    /// </summary>
    static float _presetT0 = -99f;

    static float _hintY;
    /// <summary>
    /// -10 makes the hint and the card area count as stale from the start, because the two-frame
    /// checks fail.
    /// </summary>
    static int _hintFrame = -10, _areaFrame = -10;
    static Rect _area;

    static int _hostFrame = -10;
    /// <summary>
    /// One GUIContent is reused for every measurement in Measure.
    /// </summary>
    static readonly GUIContent _gc = new GUIContent();

    static GUIStyle _stTitle, _stMeta, _stBody, _stDetail, _stChip;
    /// <summary>
    /// -1 can't match real values, so the first Layout call always measures.
    /// </summary>
    static int _lVer = -1, _lUi = -1, _lW = -1, _lH = -1;
    static float _lS = -1f;

    static float _w, _hCard, _hTitle, _hBody, _hDetail, _wOf, _wWhen, _wChip, _hChip, _hPreset, _hPresetBody, _wPresetTitle;
    static Rect _card, _close, _all, _chip, _presetCard;
    static bool _showCard, _showPresetFull, _showChip;
    static int _pressKey = -1;

    const float PAD = 14f, KEY_H = 40f, KEY_W = 104f, ALL_W = 124f;
  }
}
