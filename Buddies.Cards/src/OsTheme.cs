using System;
using System.Collections.Generic;
using Buddies.Data;
using Buddies.Data.Market;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using UiPlain = Buddies.UI.Plain;

namespace Buddies.Cards
{
  /// <summary>The in-game OS THEME list.
  ///
  /// Every kind of look THE MARKET's wardrobe sells can be worn from here: the look
  /// of the uplink, the music, and the frame, border and finish on every card. Each
  /// kind shows what is worn and how many are owned, and CHANGE opens the list of
  /// owned items to wear one.
  /// <para>
  ///   <b>THE CARD OPENS</b> picks FLIP or EXPAND. SysSheet keeps the value; a DEV
  ///   run started with <c>-card-opens</c> may hold its own, and the log says so.
  /// </para></summary>
  public static class OsTheme
  {
    /// <summary>The kind id each row wears.</summary>
    static readonly string[] KIND =
      {"theme", "wall", "chip", "sigil", "lens", "backdrop", "music", "frame", "border", "finish"};

    /// <summary>The word on the row, upper case as the sheet is.</summary>
    static readonly string[] KIND_LBL =
      {"THEME", "WALL", "CHIP", "SIGIL", "LENS", "ARENA SKY", "MUSIC PACK", "FRAME", "BORDER", "FINISH"};

    /// <summary>The same word in its plural, the heading of its list.</summary>
    static readonly string[] KIND_HEAD =
      {"THEMES", "WALLS", "CHIPS", "SIGILS", "LENSES", "ARENA SKIES", "MUSIC PACKS", "FRAMES", "BORDERS", "FINISHES"};

    /// <summary>Which heading a row runs under.</summary>
    static readonly int[] KIND_GROUP = {0, 0, 0, 0, 0, 0, 1, 2, 2, 2};
    static readonly string[] GROUP_LBL = {"THE UPLINK", "THE SOUND", "THE CARDS"};
    static readonly string[] GROUP_NOTE = {"how your uplink looks", "the music everywhere", "on every card"};

    /// <summary>What the plain choice reads as, on kinds where there IS one. Two
    /// rows do not have one: a theme always wears a palette, and music always
    /// plays a pack.</summary>
    static readonly string[] NONE_SUB =
      {null, "the plain blueprint background", "the standard bits chip", "no mark on your operator file",
       "no tint over the recovery", "each arena's own sky", null,
       "no frame around the pictures", "no border on the cards", "no shine on the cards"};

    /// <summary>The two values the browser can hold.</summary>
    static readonly string[] OPENS_OPT  = {"FLIP", "EXPAND"};
    static readonly string[] OPENS_NOTE = {
      "FLIP: a card turns over, and its back shows everything",
      "EXPAND: a card grows into one long page"};

    /// <summary>-1 until built, then 0 = FLIP, 1 = EXPAND.</summary>
    static int _opens = -1;
    // The measured height of the two-choice row, kept until the width or the
    // text reading changes, like every other measured row in this sheet.
    static float _opensH = -1, _opensHW = -1;
    static int _opensHF = -1;

    /// <summary>The host that hands over the signed-in ArchiveStore. When there is
    /// none, or it answers null, the sheet shows a note instead of the lists.</summary>
    public static Func<ArchiveStore> Host;

    const int K_THEME    = 0;
    const int K_MUSIC    = 6;
    const string WEAR_LINE = "Titles and badges are worn in THE OPERATOR FILE. Tokens are worn in THE MARKET's wardrobe.";
    const string NO_HOST   = "Open SYS from your archive or a card to change your looks here.";
    const string NOTHING   = "You do not own any of these yet. Tap GET MORE to find some in THE MARKET.";
    const string WEARING   = "WEARING";
    const string OPENS_LBL = "THE CARD OPENS";

    /// <summary>What is held per kind: the worn id, the item in hand (null for a
    /// theme), the swatch colours of a theme, what it is called, and how many are
    /// owned.</summary>
    sealed class KindRow
    {
      public string Pal;
      public CosItem It;
      public string Worn = "", Name = "", Count = "";
    }
    /// <summary>
    /// The slots stay null until BuildKind fills them. The overview is drawn only after a Build, so
    /// every slot is filled by then.
    /// </summary>
    static readonly KindRow[] _rows = new KindRow[KIND.Length];

    /// <summary>One row of the list being opened.</summary>
    sealed class Item
    {
      public string Id = "", Name = "", Sub = "";
      public bool Worn, None;
      public Color Col;
      /// <summary>0 = the name is painted in Col, 1 = in the palette's ink,
      /// 2 = in the palette's dim colour (the NONE row).</summary>
      public int Role;
      /// <summary>A theme in hand (null for a cosmetic).</summary>
      public Palette Theme;
      public CosItem It;
      public string Pal;
      public string Pack;
      public float H = -1;
      public float HW = -1;
      public int HF = -1;
    }
    static readonly List<Item> _items = new List<Item>();

    /// <summary>
    /// Kind ids and piece ids are compared by exact characters.
    /// </summary>
    static readonly Dictionary<string, string> _eq = new Dictionary<string, string>(StringComparer.Ordinal);
    static readonly HashSet<string> _owned = new HashSet<string>(StringComparer.Ordinal);
    static readonly Dictionary<Palette, string> _palOf = new Dictionary<Palette, string>();

    static ArchiveStore _store;
    static Palette _builtP;
    static bool _dirty = true;
    static int _builtV = int.MinValue;
    /// <summary>
    /// This is an index into the KIND arrays. Every parallel array must keep the same length and
    /// order.
    /// </summary>
    static int _open = -1;                 // -1 = every row, else a kind index
    static string _listLine = "";
    static string _preview;

    enum Tap { None, Change, Close, More, Wear, Listen, File, Opens }
    static Tap _tap = Tap.None;
    static Item _tapItem;
    static int _tapKind = -1;

    static float _viewH;
    static bool _dragged;

    static GUIStyle _rowS, _wornS, _subS, _nameS, _noteS, _headS, _stateS;

    public static void Reset()
    {
      StopPreview();
      _open = -1;
      _items.Clear();
      _dirty = true;
      // The next Body or Build reads the value again from SysSheet.
      _opens = -1;                         // and it is re-read from the archive
    }
    /// <summary>Back from a list to the rows. False when there is nowhere to go back
    /// to, and SysSheet takes it from there.</summary>
    public static bool Back()
    {
      // This returns false on the overview. Nothing is stopped or cleared in that case.
      if (_open < 0) return false;
      StopPreview();
      _open = -1;
      _items.Clear();
      return true;
    }

    // ------------------------------------------------------------------ body layout

    public static float Body(float y, float w, float viewH, bool dragged)
    {
      Palette P = ArchiveTheme.P;
      float s = UIKit.Scale;
      Styles(P);
      _viewH = viewH;
      _dragged = dragged;

      ArchiveStore st = null;
      if (Host != null)
      {
        try { st = Host(); }
        catch (Exception e) { Debug.LogWarning("[SYS] OS THEME host: " + e.GetType().Name); }
      }
      // Taps are cleared before anything is drawn. The drawing code records at most one tap, and
      // Act runs it only after the whole layout has been placed.
      _tap = Tap.None; _tapKind = -1; _tapItem = null;

      if (st == null)
      {
        // Without a store the sheet still shows THE CARD OPENS, since SysSheet keeps that value
        // and not the archive.
        if (_opens < 0) BuildOpens();
        Note(ref y, w, s, P, NO_HOST);
        OpensRow(ref y, w, s, P);
        Act(null);
        return y;
      }

      // The rows are rebuilt when marked dirty, when the host hands over a different store, when
      // PageLooks reports a new version, or when the active palette object changes. Any one of
      // these can leave the cached names, counts and swatches stale.
      if (_dirty || st != _store || _builtV != PageLooks.Version ||
          !ReferenceEquals(_builtP, P)) Build(st);

      if (_open < 0) Overview(ref y, w, s, P);
      else List(ref y, w, s, P);

      Act(st);
      return y;
    }

    // ------------------------------------------------------------------ data

    /// <summary>Reads the wear table and ownership from the archive, then every
    /// kind's row, THE CARD OPENS and an open list.</summary>
    static void Build(ArchiveStore st)
    {
      // The first build has no previous store, so this only fires on a real switch. The list is
      // closed before Build reaches BuildList at the end, so no list is rebuilt for the new
      // account at the old kind.
      if (_store != null && st != _store)
      {
        // A different account: what was showing was somebody else's list.
        StopPreview();
        _open = -1;
      }
      _store = st;
      _dirty = false;
      _builtV = PageLooks.Version;
      _builtP = ArchiveTheme.P;

      _eq.Clear();
      _owned.Clear();
      try
      {
        // The tables are cleared first. If the archive throws partway, whatever was read so far is
        // kept, and the rest of the build still runs on that partial data.
        foreach (var kv in st.EquippedAll()) _eq[kv.Key] = kv.Value;
        foreach (var p in st.OwnedPieces()) _owned.Add(p);
      }
      catch (Exception e) { Debug.LogWarning("[SYS] OS THEME could not read the archive: " + e.Message); }

      // The kind rows come before THE CARD OPENS and the open list, and all of them read the _eq
      // and _owned tables filled just above.
      for (int k = 0; k < KIND.Length; k++) BuildKind(k);
      BuildOpens();
      // An open list is rebuilt here as well, so a WEAR tap, which sets _dirty, also moves the
      // WEARING mark to the new row on the next frame.
      if (_open >= 0) BuildList(_open);
    }

    /// <summary>Reads THE CARD OPENS from SysSheet, which owns what it means.</summary>
    static void BuildOpens()
    {
      _opens = SysSheet.CardFlip ? 0 : 1;
    }
    static bool Holds(string id)
    {
      return Wardrobe.IsFree(id) || _owned.Contains(id);
    }
    static bool ThemeHeld(Palette p)
    {
      return ArchiveTheme.IsFree(p) || _owned.Contains(ArchiveTheme.PieceIdOf(p));
    }
    static string Worn(int k)
    {
      string id;
      // A kind missing from the wear table and a kind stored with a null id both read as "", which
      // means nothing worn.
      return _eq.TryGetValue(KIND[k], out id) ? (id ?? "") : "";
    }

    static void BuildKind(int k)
    {
      var R = _rows[k] ?? (_rows[k] = new KindRow());
      int owned = 0;
      if (k == K_THEME)
      {
        Palette wear = ArchiveTheme.P;
        foreach (var p in ArchiveTheme.All) if (ThemeHeld(p)) owned++;
        R.Worn = ArchiveTheme.PieceIdOf(wear);
        R.It = null;
        R.Pal = PalOf(wear);
        R.Name = wear.Name;
      }
      else
      {
        // Music with nothing worn plays the default pack.
        string id = Worn(k);
        CosItem it = id.Length > 0 ? Cosmetics.Of(id) : null;
        // Music with nothing worn, or with an id Cosmetics does not know, falls back to
        // "music:circuit". BuildList uses the same id so the overview and the list agree on which
        // pack is worn.
        if (it == null && k == K_MUSIC) it = Cosmetics.Of("music:circuit");
        R.Worn = id;
        R.It = it;
        R.Pal = null;
        R.Name = it != null ? it.Name : "NONE";
        foreach (var q in Cosmetics.OfKind(KIND[k])) if (Holds(q.Id)) owned++;
      }
      // With 3 held items this reads "-  3 OWNED". The theme row counts free palettes too, through
      // ThemeHeld.
      R.Count = owned == 0 ? "-  NONE OWNED YET" : "-  " + owned + " OWNED";
    }

    static void BuildList(int k)
    {
      _items.Clear();
      int owned = 0;
      if (k == K_THEME)
      {
        Palette wear = ArchiveTheme.P;
        // Only palettes the player holds are listed. A palette with no piece id gets "" as Id, and
        // that reaches Wear unchanged.
        foreach (var p in ArchiveTheme.All) if (ThemeHeld(p))
        {
          string id = ArchiveTheme.PieceIdOf(p);
          CosItem it = id.Length > 0 ? Cosmetics.Of(id) : null;
          _items.Add(new Item {
            Id = id, It = it, Theme = p, Name = p.Name,
            Sub = it != null ? it.Desc : BuiltIn(p),
            Pal = PalOf(p), Worn = ReferenceEquals(p, wear), Col = p.Blue,
          });
          owned++;
        }
      }
      else
      {
        string wear = Worn(k);
        string kind = KIND[k];
        // NONE takes the kind off. A theme and a music pack always wear something,
        // so they have no NONE row.
        if (NONE_SUB[k] != null)
          _items.Add(new Item {
            None = true, Name = "NONE", Sub = NONE_SUB[k], Worn = wear.Length == 0, Role = 2,
          });
        foreach (var q in Cosmetics.OfKind(kind))
        {
          if (!Holds(q.Id)) continue;
          // Music has no NONE row, so when nothing is worn the default pack's row carries the
          // WEARING mark instead.
          bool worn = q.Id == wear ||
                      (k == K_MUSIC && wear.Length == 0 && q.Id == "music:circuit");
          // The name is tinted with the item's colour, or its palette's second one.
          string colHex = q.Col;
          // A piece with no colour of its own takes the second entry of its palette. When neither
          // exists the name keeps Role 1 and is painted in the palette's ink, not in Col.
          if (colHex == null && q.Palette != null && q.Palette.Length >= 2) colHex = q.Palette[1];
          _items.Add(new Item {
            Id = q.Id, It = q, Name = q.Name, Sub = q.Desc,
            Pack = k == K_MUSIC ? q.Val : null,
            Worn = worn, Col = colHex != null ? CardFacts.Hex(colHex) : Color.white,
            Role = colHex != null ? 0 : 1,
          });
          owned++;
        }
      }
      // The count leaves out the NONE row. Music with no packs held still shows "NONE OWNED YET".
      _listLine = owned == 0 ? "NONE OWNED YET" : owned + " OWNED";
    }

    static string BuiltIn(Palette p)
    {
      switch (p.Id)
      {
        case "blueprint":              return "the uplink's own blueprint blue";
        case ArchiveTheme.SNOW_ID:     return "a bright, light page";
        case "terminal":               return "green glowing text on black, like an old computer";
        case "amber":                  return "warm amber text, like an old screen";
        default: return "";
      }
    }

    /// <summary>The swatch's three colours as "frame|accent|ink": the piece's own
    /// palette when it has one, else built from the palette's fields.</summary>
    static string PalOf(Palette p)
    {
      // A null palette gets a fixed swatch string, and that string is not cached.
      if (p == null) return "#16314f|#2fa0f2|#39d8e0";
      string h;
      if (_palOf.TryGetValue(p, out h)) return h;
      string id = ArchiveTheme.PieceIdOf(p);
      CosItem it = id.Length > 0 ? Cosmetics.Of(id) : null;
      // A piece's own "frame|accent|ink" string wins. Otherwise the string is built from Bg, Blue
      // and Ink, for example "#102030|#2fa0f2|#ffffff".
      h = it != null && !string.IsNullOrEmpty(it.Pal) ? it.Pal
        : "#" + ColorUtility.ToHtmlStringRGB(p.Bg) + "|#" + ColorUtility.ToHtmlStringRGB(p.Blue) +
          "|#" + ColorUtility.ToHtmlStringRGB(p.Ink);
      // The cache is keyed by palette object and is never cleared here, so a piece whose Pal
      // changes later keeps the first string built for it.
      _palOf[p] = h;
      return h;
    }

    // ------------------------------------------------------------------ overview

    static void Overview(ref float y, float w, float s, Palette P)
    {
      int group = -1;
      // The row is at least 58 px scaled. At s = 1 with 20 px and 16 px lines it is max(58,
      // 10+20+16+10) = 58.
      float rowH = Mathf.Max(58f * s, 10f * s + UIKit.LineH(_rowS) + UIKit.LineH(_wornS) + 10f * s);
      for (int k = 0; k < KIND.Length; k++)
      {
        // A heading is written whenever the group changes. KIND_GROUP must therefore stay sorted,
        // or a group's heading would appear twice.
        if (KIND_GROUP[k] != group) { group = KIND_GROUP[k]; Heading(ref y, w, s, GROUP_LBL[group], GROUP_NOTE[group]); }
        var R = _rows[k];
        Rect full = UiLayout.Place(UiSchema.SysThemeRow, new Rect(0, y, w, rowH), UiAnchor.RightArc);
        y += full.height + 6 * s;
        // y has already moved past the row, so a row scrolled out of view still takes up its
        // height in the layout.
        if (Off(full.y, full.height)) continue;
        if (k == K_THEME && Guide.On) Guide.Target("sys.row.theme", full);
        if (Event.current.type == EventType.Repaint)
          UIKit.DrawPanel(full, P.Deep, P.Line, UiSchema.SysThemeRow, 12, 2f);

        float sw = Mathf.Min(40f * s, full.height - 12f * s);
        Rect sr = new Rect(full.x + 10 * s, full.y + (full.height - sw) / 2, sw, sw);
        if (Event.current.type == EventType.Repaint) Swatch(sr, k, R.It, R.Pal, P);

        // The change key is reserved BEFORE the row's text places: Fit sizes the
        // label against the space it is GIVEN, so a laid-out button and a text block
        // both handed the same right edge leave the label painted under the button.
        Rect bk = new Rect(full.xMax - 12 * s - 96 * s, full.y + (full.height - 36 * s) / 2, 96 * s, 36 * s);
        float tx = sr.xMax + 10 * s, tw = bk.x - 8 * s - tx;
        float labelH = UIKit.LineH(_rowS), nameH = UIKit.LineH(_wornS);
        UIKit.Fit(new Rect(tx, full.y + 8 * s, tw, labelH), KIND_LBL[k], _rowS);
        float nameW = UIKit.Width(R.Name, _wornS), countW = UIKit.Width(R.Count, _subS);
        if (nameW + 6 * s + countW <= tw)
        {
          UIKit.Fit(new Rect(tx, full.y + 8 * s + labelH, nameW, nameH), R.Name, _wornS);
          UIKit.Fit(new Rect(tx + nameW + 6 * s, full.y + 8 * s + labelH, countW, nameH), R.Count, _subS);
        }
        else UIKit.Fit(new Rect(tx, full.y + 8 * s + labelH, tw, nameH), R.Name, _wornS);

        // CHANGE opens the list. An empty kind still opens one.
        if (k == K_THEME && Guide.On) Guide.Target("sys.theme.change", bk);
        // A press that ends a drag of the sheet is not taken as a tap. The same _dragged test
        // guards every key on this sheet.
        if (UIKit.FitButton(bk, "CHANGE", UIKit.BtnPri) && !_dragged)
        {
          _tap = Tap.Change; _tapKind = k;
        }
      }
      OpensRow(ref y, w, s, P);
      bool hasFile = SysSheet.OpenOperatorFile != null;
      // The note column gives up 108 px scaled only when the OPEN key is drawn, so its wrap height
      // is measured against the width it is painted in.
      float canW = w - 24 * s - (hasFile ? 108 * s : 0);
      float canH = UIKit.TextH(_noteS, WEAR_LINE, canW);
      Rect noteR = UiLayout.Place(UiSchema.SysThemeRow,
        new Rect(0, y + 4 * s, w, Mathf.Max(48 * s, canH + 20 * s)), UiAnchor.RightArc);
      y += 4 * s + noteR.height + 6 * s;
      if (Off(noteR.y, noteR.height)) return;
      if (Event.current.type == EventType.Repaint)
        UIKit.DrawPanel(noteR, P.Deep, P.Line, UiSchema.SysThemeRow, 12, 1.5f);
      UIKit.Label(new Rect(noteR.x + 12 * s, noteR.y + (noteR.height - canH) / 2, canW, canH),
        WEAR_LINE, _noteS);
      if (hasFile &&
          UIKit.FitButton(new Rect(noteR.xMax - 108 * s, noteR.y + (noteR.height - 36 * s) / 2, 96 * s, 36 * s),
            "OPEN >", UIKit.Btn) && !_dragged) _tap = Tap.File;
    }

    static void Heading(ref float y, float w, float s, string title, string note)
    {
      float h = UIKit.LineH(_headS) + 10 * s;
      y += 6 * s;
      if (!Off(y, h))
      {
        UIKit.Label(new Rect(6 * s, y, w, h), title, _headS);
        float x = 6 * s + UIKit.Width(title, _headS) + 12 * s;
        // The grey note beside a heading is shown only when more than 70 px scaled remain after
        // the title. Otherwise it is dropped, not squeezed.
        if (w - x > 70 * s)
          UIKit.Fit(new Rect(x, y, w - x - 6 * s, h), note, _subS);
      }
      y += h;
    }

    /// <summary>"THE CARD OPENS" — FLIP or EXPAND. No swatch: what it changes is
    /// a card's layout, which takes the whole sheet to show rather than four pixels.</summary>
    static void OpensRow(ref float y, float w, float s, Palette P)
    {
      int n = OPENS_OPT.Length;
      // Any value other than 1, including the unbuilt -1, reads as FLIP.
      int cur = _opens == 1 ? 1 : 0;
      // Each key is at most 64 px scaled and the pair takes at most 46% of the width. At w = 400
      // and s = 1 that is min(64, 400*0.46/2-4 = 88) = 64, so bkRow = 64*2+4 = 132.
      float bkW = Mathf.Max(1f, Mathf.Min(64f * s, w * 0.46f / n - 4f * s));
      float bkRow = (bkW + 4f * s) * n - 4f * s;
      // The text column runs beside the buttons it never overlaps, so its estimate
      // and its paint are measured against the same width.
      float colW = Mathf.Max(1f, w - 32f * s - bkRow);
      // The height is a MEASUREMENT, redone only when the width it is measured
      // against or the reading size changes.
      if (_opensHW != colW || _opensHF != _noteS.fontSize)
      {
        float lineH = Mathf.Max(UIKit.TextH(_noteS, OPENS_NOTE[0], colW),
                                UIKit.TextH(_noteS, OPENS_NOTE[1], colW));
        _opensH = Mathf.Max(58f * s, 8f * s + UIKit.LineH(_rowS) + lineH + 10f * s);
        _opensHW = colW; _opensHF = _noteS.fontSize;
      }
      Rect full = UiLayout.Place(UiSchema.SysThemeOpens,
        new Rect(0, y, w, _opensH), UiAnchor.RightArc);
      // SysSheet is told where this row sits even when it is off screen, since Reveal is called
      // before the Off test.
      SysSheet.Reveal(UiSchema.SysThemeOpens, full.y, full.height);
      y += full.height + 6 * s;
      if (Off(full.y, full.height)) return;
      if (Event.current.type == EventType.Repaint)
        UIKit.DrawPanel(full, P.Deep, P.Line, UiSchema.SysThemeOpens, 12, 2f);

      // The buttons' width is taken off BEFORE the text: Fit sizes a label against
      // the width it is handed.
      float labelH = UIKit.LineH(_rowS);
      float tx = full.x + 12 * s, canTw = Mathf.Max(0, full.width - 32 * s - bkRow);
      UIKit.Fit(new Rect(tx, full.y + 8 * s, canTw, labelH), OPENS_LBL, _rowS);
      if (Event.current.type == EventType.Repaint)
      {
        UIKit.Label(new Rect(tx, full.y + 8 * s + labelH, canTw, full.height - labelH - 10 * s),
          OPENS_NOTE[cur], _noteS);
      }
      float bx = full.xMax - 12 * s - bkRow;
      for (int i = 0; i < n; i++)
      {
        Rect br = new Rect(bx + (bkW + 4 * s) * i, full.y + (full.height - 36 * s) / 2, bkW, 36 * s);
        if (UIKit.FitButton(br, OPENS_OPT[i], i == cur ? UIKit.BtnPri : UIKit.Btn) && !_dragged)
        { _tap = Tap.Opens; _tapKind = i; }
      }
    }

    // ------------------------------------------------------------------ a list

    static void List(ref float y, float w, float s, Palette P)
    {
      bool rp = Event.current.type == EventType.Repaint;
      // One Rect both paths read, so the paint and the hit-test stay together.
      float hdrLine = UIKit.LineH(_rowS), hdrLine2 = UIKit.LineH(_subS);
      Rect headR = UiLayout.Place(UiSchema.SysThemeRow,
        new Rect(0, y, w, Mathf.Max(56 * s, 8 * s + hdrLine + hdrLine2 + 8 * s)), UiAnchor.RightArc);
      y += headR.height + 8 * s;
      if (!Off(headR.y, headR.height))
      {
        if (_open == K_THEME && Guide.On) Guide.Target("sys.row.theme", headR);
        if (rp)
          UIKit.DrawPanel(headR, P.Deep, P.Teal, UiSchema.SysThemeRow, 12, 2f);

        Rect backR = new Rect(headR.x + 8 * s, headR.y + (headR.height - 36 * s) / 2, 74 * s, 36 * s);
        Rect moreR = new Rect(headR.xMax - 8 * s - 116 * s, headR.y + (headR.height - 36 * s) / 2, 116 * s, 36 * s);
        if (UIKit.FitButton(backR, "< ALL", UIKit.Btn) && !_dragged) _tap = Tap.Close;
        if (Guide.On) Guide.Target("sys.theme.more", moreR);
        // Inside the home app the GET MORE key is not drawn, so Tap.More can only come from
        // outside it.
        if (!ArchiveStore.AtHomeApp && UIKit.FitButton(moreR, "GET MORE >", UIKit.BtnPri) && !_dragged) _tap = Tap.More;

        float tx = backR.xMax + 10 * s, tw = Mathf.Max(0, moreR.x - 8 * s - tx);
        UIKit.Fit(new Rect(tx, headR.y + 8 * s, tw, hdrLine), KIND_HEAD[_open], _rowS);
        UIKit.Fit(new Rect(tx, headR.y + 8 * s + hdrLine, tw, hdrLine2), _listLine, _subS);
      }

      // A MUSIC PACK has a second thing to do with a row, and it is to HEAR it: a
      // person deciding between two packs cannot decide from the description. The
      // key lights while its pack is going. Every other kind's row ends at WEAR, so
      // none of them is made room for.
      bool music = _open == K_MUSIC;
      float swW = 40 * s;
      // The right-hand block is the 96 px WEAR key plus an 8 px gap, and music adds 50 px for the
      // PLAY key. At s = 1 that is 104 px, or 154 px for music.
      float wearW = 96 * s + 8 * s + (music ? 50 * s : 0);
      // The swatch and the keys on the right are fixed, so THEIR half of the row is
      // known before any text is measured: the column the name and its blurb wrap
      // in is the width BOTH the layout and the paint use.
      float colW = Mathf.Max(1f, w - 20f * s - swW - wearW);
      int owned = 0;
      for (int i = 0; i < _items.Count; i++)
      {
        var it = _items[i];
        // The NONE row is not an owned item, so a list holding only NONE still ends with the
        // NOTHING note.
        if (!it.None) owned++;
        // Measured against the same column the row is laid out with, and redone
        // when that width or the reading size changes; TextH costs as much as the
        // wrap Unity paints, so it is never run once per frame per row.
        if (it.HW != colW || it.HF != _noteS.fontSize)
        {
          it.H = Mathf.Max(58f * s, 10f * s + UIKit.LineH(_rowS) +
                           (it.Sub.Length > 0 ? UIKit.TextH(_noteS, it.Sub, colW) : 0) + 10f * s);
          it.HW = colW; it.HF = _noteS.fontSize;
        }
        Rect full = UiLayout.Place(UiSchema.SysThemeItem, new Rect(0, y, w, it.H), UiAnchor.RightArc);
        y += full.height + 6 * s;
        if (Off(full.y, full.height)) continue;
        if (rp)
          UIKit.DrawPanel(full, P.Deep, it.Worn ? UiPlain.GOOD : P.Line,
                          UiSchema.SysThemeItem, 12, it.Worn ? 2.5f : 1.5f, it.Worn ? 6 : 0, 0);

        float sw = Mathf.Min(swW, full.height - 12 * s);
        Rect sr = new Rect(full.x + 10 * s, full.y + (full.height - sw) / 2, sw, sw);
        if (rp) { if (it.None) NoneSwatch(sr, P); else Swatch(sr, _open, it.It, it.Pal, P); }

        // Everything on the right of the row is laid out BEFORE the name, and the
        // paint below reads these same Rects.
        Rect wearR = new Rect(full.xMax - 96 * s, full.y + (full.height - 36 * s) / 2, 84 * s, 36 * s);
        float tx = full.x + 20 * s + swW, tw = Mathf.Max(0, full.width - 20 * s - swW - wearW);

        if (rp)
        {
          Color was = GUI.contentColor;
          GUI.contentColor = it.Role == 1 ? P.Ink : it.Role == 2 ? P.Dim : it.Col;
          UIKit.Fit(new Rect(tx, full.y + 8 * s, tw, hdrLine), it.Name, _nameS);
          GUI.contentColor = was;
          if (it.Sub.Length > 0)
            UIKit.Label(new Rect(tx, full.y + 8 * s + hdrLine, tw, full.height - hdrLine - 10 * s),
                        it.Sub, _noteS);
        }

        if (music && !it.None)
          ListenKey(new Rect(wearR.x - 46 * s, full.y + (full.height - 38 * s) / 2, 38 * s, 38 * s), it, s, P);

        // A worn row has no WEAR key to press. It shows a WEARING plate instead, so tapping the
        // worn item again does nothing.
        if (it.Worn)
        {
          // The row carries the word; this only has to keep it worded.
          if (rp) UIKit.DrawPanel(wearR, new Color(UiPlain.GOOD.r * 0.22f, UiPlain.GOOD.g * 0.22f,
                                                   UiPlain.GOOD.b * 0.22f, 0.9f),
                                  UiPlain.GOOD, 10, 1.5f);
          UIKit.Fit(new Rect(wearR.x + 4 * s, wearR.y, wearR.width - 8 * s, wearR.height), WEARING, _stateS);
        }
        else if (UIKit.FitButton(wearR, "WEAR", UIKit.BtnPri) && !_dragged)
        { _tap = Tap.Wear; _tapItem = it; }
      }
      // This also appears when the only row is NONE, because owned never counts it.
      if (owned == 0) Note(ref y, w, s, P, NOTHING);
    }

    // ------------------------------------------------------------------ swatch

    /// <summary>The PLAY key: a play icon, or while its pack plays a ring of dots
    /// that fills as the preview runs and a filled square. Immediate mode repaints
    /// every frame, so the audio clock is asked each frame.</summary>
    static void ListenKey(Rect lb, Item it, float s, Palette P)
    {
      // The same test the taps below make, so the key a listener presses is the
      // one that reads as already playing.
      bool on = _preview != null && _preview == it.Pack && Score.ListenPack != null &&
                Score.ListenPack == it.Pack;
      if (Event.current.type == EventType.Repaint)
      {
        Color was = GUI.color;
        GUI.DrawTexture(lb, UIKit.Disc(on ? Color.Lerp(P.Deep, P.Teal, 0.30f) : P.Deep,
                                       on ? P.Teal : P.Line, 0.09f));
        if (on)
        {
          float frac = Score.ListenFrac;
          float rr = lb.width * 0.5f + 5 * s, dotW = 3.4f * s;
          var dot = UIKit.Disc(Color.white, Color.white, 0.09f);
          const int n = 24;
          for (int i = 0; i < n; i++)
          {
            float a = (-90f + 360f * i / n) * Mathf.Deg2Rad;
            float cx = lb.center.x + Mathf.Cos(a) * rr, cy = lb.center.y + Mathf.Sin(a) * rr;
            // With 24 dots and frac = 0.5, dot i is lit when (i + 0.5)/24 <= 0.5, so dots 0 to 11
            // are lit. The dots start at the top, because the angle starts at -90 degrees, and go
            // clockwise on screen.
            GUI.color = new Color(P.Teal.r, P.Teal.g, P.Teal.b,
              ((i + 0.5f) / n <= frac ? 1f : 0.25f) * was.a);
            GUI.DrawTexture(new Rect(cx - dotW / 2, cy - dotW / 2, dotW, dotW), dot);
          }
          float sq = lb.width * 0.30f;
          GUI.color = new Color(P.Ink.r, P.Ink.g, P.Ink.b, was.a);
          GUI.DrawTexture(new Rect(lb.center.x - sq / 2, lb.center.y - sq / 2, sq, sq), Texture2D.whiteTexture);
        }
        else
        {
          float ic = lb.width * 0.5f;
          GUI.color = new Color(P.Ink.r, P.Ink.g, P.Ink.b, was.a);
          GUI.DrawTexture(new Rect(lb.center.x - ic / 2 + lb.width * 0.04f, lb.center.y - ic / 2, ic, ic), UIKit.Icon("play"));
        }
        GUI.color = was;
      }
      // The invisible button is laid over the painted disc. It runs on every event, not only on
      // Repaint, so that presses are caught.
      if (UIKit.Button(lb, "", GUIStyle.none) && !_dragged) { _tap = Tap.Listen; _tapItem = it; }
    }

    /// <summary>Paints one row's swatch. The card's own preview first, then the
    /// page's; when neither takes it, the NONE swatch.</summary>
    static void Swatch(Rect r, int k, CosItem it, string pal, Palette P)
    {
      if (k == K_THEME)
      {
        PageLooks.DrawSwatch(r, "theme", null, null, pal, null, null);
        return;
      }
      if (it != null)
      {
        if (CardLooks.DrawSwatch(r, it)) return;
        if (PageLooks.DrawSwatch(r, it.Kind, it.Val, it.Col, it.Pal, it.Glyph, it.Name)) return;
      }
      NoneSwatch(r, P);
    }

    /// <summary>NONE's swatch, shared between the overview and the list's rows.</summary>
    static void NoneSwatch(Rect r, Palette P)
    {
      UIKit.DrawPanel(r, P.Deep, P.Line, 8, 1.5f);
      UIKit.DrawPix(r, "close", P.Line, 0.45f);
    }

    // ------------------------------------------------------------------ shared bits

    static void Note(ref float y, float w, float s, Palette P, string text)
    {
      float h = UIKit.TextH(_noteS, text, w - 24 * s);
      Rect full = UiLayout.Place(UiSchema.SysThemeRow,
        new Rect(0, y, w, h + 20 * s), UiAnchor.RightArc);
      y += full.height + 6 * s;
      if (Off(full.y, full.height)) return;
      if (Event.current.type == EventType.Repaint)
        UIKit.DrawPanel(full, P.Deep, P.Line, UiSchema.SysThemeRow, 12, 1.5f);
      UIKit.Label(new Rect(full.x + 12 * s, full.y + 10 * s, full.width - 24 * s, h), text, _noteS);
    }

    /// <summary>Off the sheet's visible band: a row outside it is skipped rather
    /// than painted.</summary>
    static bool Off(float y, float h)
    {
      // A 4 px slack on both sides keeps rows that just touch the band edges painted.
      return y + h < -4 || y > _viewH + 4;
    }

    // ------------------------------------------------------------------ action

    static void Act(ArchiveStore st)
    {
      Tap tap = _tap;
      Item it = _tapItem;
      int k = _tapKind;
      // The tap is consumed before it runs, so a handler that throws or returns early cannot fire
      // the same tap again on the next event.
      _tap = Tap.None; _tapItem = null; _tapKind = -1;

      switch (tap)
      {
        case Tap.Change:
          // A Change tap always sets a kind, so this guards only against a tap recorded without
          // one.
          if (k < 0) return;
          StopPreview();
          _open = k;
          BuildList(k);
          SysSheet.ScrollTop();
          Play("toggle");
          Guide.Mark("sys.theme.open", KIND[k], 0);
          break;
        case Tap.Close:
          StopPreview();
          _open = -1;
          _items.Clear();
          SysSheet.ScrollTop();
          Play("back");
          break;
        case Tap.More:
          GetMore(st);
          break;
        case Tap.Wear:
          Wear(st, it);
          break;
        case Tap.Listen:
          Listen(it);
          break;
        case Tap.Opens:
          SetOpens(k);
          break;
        case Tap.File:
          Action open = SysSheet.OpenOperatorFile;
          if (open == null) break;
          SysSheet.Hide();
          try { open(); } catch (Exception e) { Debug.LogError("[SYS] THE OPERATOR FILE: " + e); }
          break;
      }
    }

    /// <summary>WEAR. The store equips the item, the wear is mirrored onto the open
    /// pages, and the server hears of it when it keeps the ledger.</summary>
    static void Wear(ArchiveStore st, Item it)
    {
      // A null item, an item already worn, or no open list are all ignored. A theme row whose
      // palette is missing is dropped below.
      if (it == null || it.Worn || _open < 0) return;
      string kind = KIND[_open];
      try
      {
        if (_open == K_THEME)
        {
          // Only a row built from a palette can change the theme.
          if (it.Theme == null) return;
          st.Equip("theme", it.Id);
          Mirror("theme", it.Id);
        }
        else
        {
          st.Equip(kind, it.Id);
          Mirror(kind, it.Id);
          // FRAME, BORDER and FINISH are cached by CardLooks, so their swatch has to
          // be looked up again before Build repaints it.
          if (kind == "frame" || kind == "border" || kind == "finish") CardLooks.Invalidate();
        }
        // The server is told only when the store keeps the ledger there. A failure anywhere in
        // this try block stops before the log, sound and rebuild below.
        if (st.ServerLedger) global::Buddies.Net.Nexus.UplinkStateSoon();
      }
      catch (Exception e)
      {
        Debug.LogError("[SYS] OS THEME could not wear " + kind + " '" + it.Id + "': " + e);
        return;
      }
      Debug.Log("[SYS] OS THEME: " + kind + " = " + (it.Id.Length > 0 ? it.Id : (it.Theme != null ? it.Theme.Name : "none")));
      SysSheet.Bump();
      Play("equip");
      global::Buddies.Scan.Haptics.Buzz(12);
      Guide.Mark("sys.set", KIND[_open], 0);
      // The next Body rebuilds the rows and the open list from the store, so the WEARING mark
      // follows what the store now holds.
      _dirty = true;                       // repaint the swatches and the names
    }

    /// <summary>THE CARD OPENS. SysSheet keeps the value; when a DEV run's
    /// -card-opens holds its own, the value read back differs and the log says so.</summary>
    static void SetOpens(int k)
    {
      if (k < 0 || k >= OPENS_OPT.Length) return;
      if (k != _opens)
      {
        bool flip = k == 0;
        SysSheet.CardFlip = flip;
        // The value is read back, not assumed. A DEV run's -card-opens can keep the old value, and
        // the log then says the choice was kept.
        _opens = SysSheet.CardFlip ? 0 : 1;
        Debug.Log("[SYS] OS THEME: the card opens " + OPENS_OPT[k] +
                  (SysSheet.CardFlip == flip ? "" : " (kept; this DEV run's -card-opens holds)"));
        Play("toggle");
        global::Buddies.Scan.Haptics.Buzz(8);
      }
      // The guide is marked even when the tapped choice was already the current one.
      Guide.Mark("sys.set", "opens", 0);
    }

    /// <summary>Hands one kind's worn item to MarketSheet's equip hook, or to
    /// PageLooks when there is no hook or it fails, so every open page agrees with
    /// what this sheet just wore.</summary>
    static void Mirror(string kind, string id)
    {
      if (MarketSheet.Equipped != null)
      {
        // On success PageLooks is skipped. It is used only when the hook is missing or throws.
        try { MarketSheet.Equipped(kind, id); return; }
        catch (Exception e) { Debug.LogError("[SYS] OS THEME equip hook " + kind + ": " + e.GetType().Name); }
      }
      PageLooks.Mirror(kind, id);
    }

    static void Listen(Item it)
    {
      if (it == null || string.IsNullOrEmpty(it.Pack)) return;
      // A second tap on the pack that is playing stops it. A tap on any other pack starts that
      // pack, replacing the current one.
      if (_preview == it.Pack && Score.ListenPack == it.Pack) { Score.StopListen(); _preview = null; Play("toggle"); return; }
      Score.Listen(it.Pack, ListenSeconds());
      _preview = it.Pack;
      Guide.Mark("sys.listen", it.Pack, 0);
    }

    /// <summary>How long this page's preview should run, from the "score.listen-s"
    /// knob, or 0 for Score's default.</summary>
    static UiKnob _listenKnob;
    static bool _listenLooked;

    static float ListenSeconds()
    {
      // The knob list is searched once. If no knob is named "score.listen-s", the null result is
      // kept, and Score's default is used from then on.
      if (!_listenLooked)
      {
        _listenLooked = true;
        foreach (var k in UiSchema.Knobs)
          if (k.Def != null && k.Def.Name == "score.listen-s") { _listenKnob = k; break; }
      }
      return _listenKnob == null ? 0 : UiLayout.K(_listenKnob);
    }

    static void StopPreview()
    {
      if (_preview == null) return;
      // Only if it is still OUR pack going: Score.Listen is shared with the arena, and
      // leaving this sheet must not cut off a preview somebody else has started.
      if (Score.ListenPack != null && Score.ListenPack == _preview) Score.StopListen();
      _preview = null;
    }

    /// <summary>Opens THE MARKET at its wardrobe, at the kind the user is setting.
    /// Keeping the kind is a preference, quiet to lose.</summary>
    static void GetMore(ArchiveStore st)
    {
      // Nothing happens with no open list, or when the guide does not allow going to the market.
      if (_open < 0 || !Guide.Allows("nav.market")) return;
      string kind = KIND[_open];
      StopPreview();
      try { st.SetPref("wardrobe_kind", kind); }
      catch (Exception e) { Debug.LogWarning("[SYS] OS THEME: the wardrobe's kind was not kept: " + e.Message); }
      Guide.Mark("sys.getmore", kind, 0);
      Play("toggle");
      SysSheet.Hide();
      // In the Archive scene the market opens straight away. From any other scene the wardrobe is
      // left pending and the Archive scene is loaded.
      if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Archive")
        MarketSheet.Show(st, "wardrobe");
      else
      {
        ArchiveScreen.PendingMarket = "wardrobe";
        UnityEngine.SceneManagement.SceneManager.LoadScene("Archive");
      }
    }

    static void Play(string k)
    {
      if (MarketSheet.Sound == null) return;
      // A failing sound hook is ignored, so a tap's action never depends on its sound playing.
      try { MarketSheet.Sound(k); } catch { }
    }

    // ------------------------------------------------------------------ styles

    static float _styled = -1;
    static int _styledV = int.MinValue;
    static Palette _styledP;

    static void Styles(Palette P)
    {
      float t = UIKit.Scale * UIKit.TextScale;
      // Styles are rebuilt only when the text scale moves by more than 0.0001, when the layout
      // version changes, or when the palette object changes.
      if (_rowS != null && Mathf.Abs(t - _styled) < 0.0001f && _styledV == UiLayout.Version &&
          ReferenceEquals(_styledP, P)) return;
      _styled = t; _styledV = UiLayout.Version; _styledP = P;
      _rowS = new GUIStyle(UIKit.Body) { wordWrap = false, alignment = TextAnchor.MiddleLeft,
        fontStyle = FontStyle.Bold, fontSize = UIKit.Fs(13.5f) };
      _rowS.normal.textColor = P.Ink;
      _nameS = new GUIStyle(_rowS);
      _nameS.normal.textColor = Color.white;
      _wornS = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.MiddleLeft,
        fontStyle = FontStyle.Bold, fontSize = UIKit.Fs(12) };
      _wornS.normal.textColor = P.Ink;
      _subS = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.MiddleLeft,
        fontSize = UIKit.Fs(12) };
      _subS.normal.textColor = P.Dim;
      _noteS = new GUIStyle(UIKit.Small) { wordWrap = true, alignment = TextAnchor.UpperLeft,
        fontSize = UIKit.Fs(12) };
      _noteS.normal.textColor = P.Dim;
      _headS = new GUIStyle(UIKit.H2) { alignment = TextAnchor.MiddleLeft, fontSize = UIKit.Fs(16) };
      _headS.normal.textColor = P.Teal;
      _stateS = new GUIStyle(UIKit.Small) { wordWrap = false, alignment = TextAnchor.MiddleCenter,
        fontStyle = FontStyle.Bold, fontSize = UIKit.Fs(12) };
      _stateS.normal.textColor = UiPlain.GOOD;
      // Clearing HW makes every row re-measure against the new font on its next layout.
      foreach (var it in _items) it.HW = -1;   // the blurb's height goes with the font
      _opensHW = -1;                           // and so does the two-choice row's
    }
  }
}
