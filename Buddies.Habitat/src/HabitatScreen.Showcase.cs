/*
 * Draws part of the habitat screen with Unity's immediate-mode GUI and drives the species life
 * effects over the vale. ImmPill and SettingsSheet are redrawn on each GUI pass; each settings row
 * goes through Row, which applies a choice only when it changes, and the choice is stored through
 * PSet or PlayerPrefs before its side effect runs. The showcase path adds residents from the
 * parallel SC_SEEDS and SC_STAGES tables. It then queues one dressing pass on the runner that ends
 * by aiming the camera at the homes. SpeciesOpen resets the per-visit counters and builds _life
 * only when the run has species; SpeciesTick feeds _life through a fixed sequence of passes each
 * frame, and SpeciesClose tears it down.
 */
using System;
using Buddies.Cards.Consoles;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Core.Pixels;
using Buddies.Evolution.Pixels;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using Buddies.Data;
using Buddies.Habitat.Live;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;
using Palette = Buddies.UI.Palette;
using Words = Buddies.UI.Words;
using WordBubbles = Buddies.Evolution.View.WordBubbles;

namespace Buddies.Habitat
{
    /// <summary>The immersive strip, the vale's settings sheet, the showcase
    ///  vale (view only: its residents come from a fixed seed bank, its homes
    ///  and things are dressed in one pass, and nothing is saved) and the
    ///  species' life FX over the vale.</summary>
    public sealed partial class HabitatScreen
    {
        /// <summary>The immersive pill at the bottom: BRAIN, LIFE, SPEAK and
        ///  GIVE for the open buddy, and the speed switch. Drawn at the
        ///  chrome's fade; returns its rect either way.</summary>
        private Rect ImmPill(float x, float w, float bottom)
        {
            Palette pl = ArchiveTheme.P;
            float s = UIKit.Scale;
            // The pill is one button tall plus 5*s padding above and below, capped at 420*s wide
            // and centred in the span, with its bottom edge on the given line. For example, w =
            // 1000 and s = 1 give a 420-wide pill starting 290 in from x.
            float ph = BtnH(UIKit.BtnPri, 30f) + 10f * s;
            float pw = Mathf.Min(w, 420f * s);
            Rect pr = new Rect(x + (w - pw) / 2f, bottom - ph, pw, ph);
            // When the chrome has almost faded, or the Speak or Give sheet covers this spot,
            // nothing is drawn, but the rect is still returned so the caller can lay out around
            // it.
            if (_chromeA <= 0.05f || _sheet == Sheet.Speak || _sheet == Sheet.Give)
            {
                return pr;
            }
            Color wasColor = GUI.color;
            // The alpha tint fades every control drawn below with the chrome; the saved colour is
            // put back before returning.
            GUI.color = new Color(1f, 1f, 1f, _chromeA);
            UIKit.DrawPanel(pr, A(pl.Surface, 0.78f), pl.Border, 20f, 1.8f, 0f, 0f);
            Ui(pr);
            // A buddy counts as open only when _sel indexes both the runner's residents and the
            // views; otherwise open stays null and the four action buttons are disabled.
            ValeRunner.Resident open = _sel >= 0 && _sel < _run.Residents.Count && _sel < _views.Count
                ? _run.Residents[_sel]
                : null;
            // Five equal buttons share the width after 6*s of padding on each side and four 4*s
            // gaps (16*s). For example, pw = 420 and s = 1 give (420 - 28) / 5 = 78.4 per button.
            float bw = (pw - 12f * s - 16f * s) / 5f;
            float bx = pr.x + 6f * s;
            float by = pr.y + 5f * s;
            float bh = ph - 10f * s;
            bool wasEnabled = GUI.enabled;
            // BRAIN, LIFE, SPEAK and GIVE need a live buddy. GUI.enabled is restored before the
            // speed switch, so that switch stays usable with nobody selected.
            GUI.enabled = open != null && open.Sim.Alive;
            if (UIKit.FitButton(new Rect(bx, by, bw, bh), "BRAIN", UIKit.Chip))
            {
                OpenConsole(open, Con.Brain);
                TouchWake();
            }
            if (UIKit.FitButton(new Rect(bx + (bw + 4f * s), by, bw, bh), "LIFE", UIKit.Chip))
            {
                OpenConsole(open, Con.Vitals);
                TouchWake();
            }
            if (UIKit.FitButton(new Rect(bx + 2f * (bw + 4f * s), by, bw, bh), "SPEAK", UIKit.Chip))
            {
                _sheet = Sheet.Speak;
                ValeFeel.Sheet();
                TouchWake();
            }
            if (UIKit.FitButton(new Rect(bx + 3f * (bw + 4f * s), by, bw, bh), "GIVE", UIKit.Chip))
            {
                _sheet = Sheet.Give;
                ValeFeel.Sheet();
                TouchWake();
            }
            GUI.enabled = wasEnabled;
            // The 1.5 threshold splits the two speeds this switch sets. The label shows the
            // current speed, and a click swaps 1 for 8 or 8 for 1.
            bool fast = _run.Speed > 1.5;
            if (UIKit.FitButton(new Rect(bx + 4f * (bw + 4f * s), by, bw, bh), fast ? "8x" : "1x",
                    fast ? UIKit.BtnPri : UIKit.Chip)
                && Guide.Allows("vale.speed"))
            {
                _run.Speed = fast ? 1 : 8;
                // The feel cue gets whether the vale is now fast.
                ValeFeel.Speed(!fast);
                TouchWake();
            }
            GUI.color = wasColor;
            return pr;
        }

        /// <summary>The vale's settings: one row of choices per setting, a
        ///  reset for every window, and a note on how time passes; the body
        ///  scrolls by drag or wheel.</summary>
        private void SettingsSheet(float x, float y, float w, float h)
        {
            Palette pl = ArchiveTheme.P;
            float s = UIKit.Scale;
            Rect panel = new Rect(x, y, w, h);
            UIKit.DrawPanel(panel, A(pl.Surface, 0.97f), pl.Border, UiSchema.ValeSheet, 12f, 2.5f, 0f, 3f);
            Ui(panel);
            float left = panel.x + 14f * s;
            float inner = panel.width - 28f * s;
            float titleH = UIKit.LineH(UIKit.H2);
            // The header is at least 44*s tall, or the title line plus 20*s when the title font is
            // larger.
            float head = Mathf.Max(44f * s, titleH + 20f * s);
            FitLine(new Rect(left, panel.y + 10f * s, inner - 34f * s, titleH), "THE VALE  -  SETTINGS",
                UIKit.Colored(UIKit.H2, pl.Teal));
            // Closing returns before the body is drawn, so the rest of the sheet is skipped on
            // this pass.
            if (UIKit.IconButton(new Rect(panel.xMax - 42f * s, panel.y + 8f * s, 32f * s, 32f * s), "check", pl.Ink))
            {
                _sheet = Sheet.None;
                return;
            }
            Rect body = new Rect(panel.x + 4f * s, panel.y + head, panel.width - 8f * s, panel.height - head - 6f * s);
            // The group clips the rows to the body and makes their coordinates body-relative.
            // Starting cy at -_setScroll shifts every row up by the scroll offset.
            GUI.BeginGroup(body);
            float cy = -_setScroll;
            float rw = inner;
            float rx = 10f * s;
            GUIStyle dim = UIKit.Colored(UIKit.Small, pl.Dim);
            dim.wordWrap = true;
            GUIStyle lab = UIKit.Colored(UIKit.Small, pl.Ink);
            // Each Row returns the y under itself, so the rows chain down the body in call order.
            // Only this row passes a guide id, which makes it a guide target.
            cy = Row(cy, rx, rw, "THE CARE  -  how you look after a buddy", CARE_NAMES, (int)Care,
                i => SetCare(i),
                "HALO: keys around the buddy you follow. DOCK: one row of keys at the bottom. CLASSIC: the older card.",
                lab, dim, "vale.set.care");
            cy = Row(cy, rx, rw, "THE LOOK  -  how the vale is drawn", new[] { "DETAIL", "CLASSIC" },
                PS("vale_look", "detail") == "classic" ? 1 : 0,
                i =>
                {
                    PSet("vale_look", i == 1 ? "classic" : "detail");
                    RebuildLook("look");
                },
                "DETAIL: the richest look. CLASSIC: a simpler look.", lab, dim);
            cy = Row(cy, rx, rw, "GLASS  -  the faceted glass ground", new[] { "ON", "OFF" },
                PS("vale_glass", "on") == "off" ? 1 : 0,
                i =>
                {
                    PSet("vale_glass", i == 1 ? "off" : "on");
                    RebuildLook("glass");
                },
                "a shiny cut-glass ground (DETAIL look only).", lab, dim);
            string[] tiers = { "auto", "low", "mid", "high" };
            // A stored tier that is not one of the four names gives -1 from IndexOf and is shown
            // as AUTO.
            int tier = Array.IndexOf(tiers, TierPref());
            if (tier < 0)
            {
                tier = 0;
            }
            cy = Row(cy, rx, rw, "QUALITY  -  how much detail it draws", new[] { "AUTO", "LOW", "MID", "HIGH" }, tier,
                i =>
                {
                    // The chosen name is stored, then read back through TierPref, so the stage
                    // gets the same value later reads will return.
                    PSet("vale_tier", tiers[i]);
                    _stage.SetTier(TierPref());
                },
                "AUTO lowers the detail only if the phone struggles.", lab, dim);
            // Any rate other than 120 lights the 60 Hz button.
            cy = Row(cy, rx, rw, "FRAME RATE", new[] { "60 Hz", "120 Hz" }, FpsPref() == 120 ? 1 : 0,
                i =>
                {
                    PSet("vale_fps", i == 1 ? "120" : "60");
                    ApplyFrameRate();
                },
                "60 keeps the phone cool. 120 is smoother but makes the phone hot and drains the battery fast.",
                lab, dim);
            cy = Row(cy, rx, rw, "HAPTICS  -  the felt touch", new[] { "ON", "OFF" }, Haptics.Enabled ? 0 : 1,
                i =>
                {
                    Haptics.Enabled = i == 0;
                    // A short buzz plays only when haptics are switched on, as a sample of the
                    // effect.
                    if (i == 0)
                    {
                        Haptics.Buzz(new[] { 14 });
                    }
                },
                "a gentle buzz when you pet, give and tap.", lab, dim);
            cy = Row(cy, rx, rw, "MUSIC", new[] { "ON", "OFF" }, Sfx.MusicOn ? 0 : 1,
                i => Sfx.MusicOn = i == 0, null, lab, dim);
            // The 0..1 volume maps to the five steps by rounding a quarter scale. For example, 0.6
            // * 4 = 2.4 rounds to 2, which lights "50"; picking index 3 sets 0.75 and plays a tap
            // at that level as a preview.
            int volume = Mathf.Clamp(Mathf.RoundToInt(Sfx.Volume * 4f), 0, 4);
            cy = Row(cy, rx, rw, "SOUND", new[] { "0", "25", "50", "75", "100" }, volume,
                i =>
                {
                    Sfx.Volume = i / 4f;
                    Sfx.Play("tap", 0.6f);
                },
                null, lab, dim);
            cy = Row(cy, rx, rw, "THE THOUGHT CARD", new[] { "START HIDDEN", "START SHOWN" },
                PS("vale_thought", "hidden") == "shown" ? 1 : 0,
                i => PSet("vale_thought", i == 1 ? "shown" : "hidden"),
                "SHOWN: each visit starts following a buddy, its card up.", lab, dim);
            cy = Row(cy, rx, rw, "BUBBLES", new[] { "ALL", "QUIET" }, BubblesQuiet ? 1 : 0,
                i => PSet("vale_bubbles", i == 1 ? "quiet" : "all"),
                "ALL: words over every buddy. QUIET: only the one you follow.", lab, dim);
            cy = Row(cy, rx, rw, "IMMERSIVE  -  the vale, full-bleed", new[] { "OFF", "ON" }, _imm ? 1 : 0,
                i => SetImmersive(i == 1),
                "the buttons fade after a few still seconds; a touch brings them back.", lab, dim);
            cy = Row(cy, rx, rw, "ROTATE TO ENTER", new[] { "ON", "OFF" },
                PS("vale_imm_rotate", "on") == "on" ? 0 : 1,
                i => PSet("vale_imm_rotate", i == 0 ? "on" : "off"),
                "turn the phone sideways to go full screen.", lab, dim);
            cy = Row(cy, rx, rw, "WHILE YOU ARE AWAY", new[] { "LIVE ON", "ONLY WHILE OPEN" },
                AwayMode() == 1 ? 1 : 0,
                i => SetAwayMode(i == 1 ? 1 : 0),
                "LIVE ON: the vale lives on while the app is closed and catches up when you come back. ONLY WHILE OPEN: it waits for you.",
                lab, dim);
            // The button labels run "1" to "8", so button i stands for a cap of i + 1. A roster
            // cap outside 1..8 lights no button.
            string[] counts = new string[8];
            for (int k = 0; k < counts.Length; k++)
            {
                counts[k] = (k + 1).ToString();
            }
            cy = Row(cy, rx, rw, "HOW MANY BUDDIES LIVE HERE", counts, RosterCap - 1,
                i =>
                {
                    // The cap is saved at once, and it is pushed into the running vale when a
                    // runner exists, so the new limit applies without a reload.
                    PlayerPrefs.SetInt("vale_roster_cap", i + 1);
                    PlayerPrefs.Save();
                    if (_run != null)
                    {
                        _run.AdultCap = i + 1;
                    }
                },
                null, lab, dim);
            float resetH = BtnH(UIKit.Btn, 32f);
            // The reset closes the console, sets the console window's y and the tour to -1, closes
            // the display and this sheet, then confirms with a banner.
            if (UIKit.FitButton(new Rect(rx, cy + 4f * s, rw, resetH), "RESET EVERY WINDOW & OVERLAY", UIKit.Btn))
            {
                CloseConsole();
                _conWinY = -1f;
                _dispOpen = false;
                _tour = -1;
                _sheet = Sheet.None;
                Banner("EVERY WINDOW IS BACK WHERE IT STARTED");
                ValeFeel.Sheet();
            }
            cy += resetH + 10f * s;
            // The footer text follows the away mode, matching the choice in the row above.
            string footer = AwayMode() == 0
                ? "LIVE ON: when you come back the vale catches up on the time you were away (up to an hour of it). the other settings change how the vale looks, never your buddies."
                : "time only passes while you are here -- when you leave, your buddies rest safely in stasis. these settings change how the vale looks, never your buddies.";
            float footerH = WrapH(dim, footer, rw);
            UIKit.Label(new Rect(rx, cy + 4f * s, rw, footerH), footer, dim);
            cy += footerH + 12f * s;
            GUI.EndGroup();
            // cy ends at the content's bottom minus the scroll, so adding _setScroll back gives
            // the full content height whatever the scroll offset is.
            float total = cy + _setScroll;
            Event ev = Event.current;
            if (ev.type == EventType.MouseDrag && body.Contains(ev.mousePosition))
            {
                // A drag moves the content with the finger, so subtracting delta.y scrolls down on
                // an upward drag. The offset is clamped between 0 and the overflow, which is 0
                // when everything fits. Input is handled after the rows are drawn, so a new offset
                // shows on the next pass.
                _setScroll = Mathf.Clamp(_setScroll - ev.delta.y, 0f, Mathf.Max(0f, total - body.height));
                ev.Use();
            }
            else if (ev.type == EventType.ScrollWheel && body.Contains(ev.mousePosition))
            {
                // Each wheel step moves 18 scaled units, clamped to the same range as dragging.
                _setScroll = Mathf.Clamp(_setScroll + UIKit.WheelY(ev) * 18f * UIKit.Scale, 0f,
                    Mathf.Max(0f, total - body.height));
                ev.Use();
            }
            float over = total - body.height;
            if (over > 0f)
            {
                // The bar's size is the visible share and its position is the scroll share. For
                // example, 1200 of content in a 600 body gives frac 0.5, and a scroll of 300 over
                // the 600 overflow gives at = 0.5.
                float frac = body.height / Mathf.Max(1f, total);
                float at = Mathf.Clamp01(_setScroll / over);
                Plain.ScrollBar(new Rect(body.xMax - 7f * s, body.y + 2f * s, 10f * s, body.height - 4f * s), frac, at, false);
                Plain.MoreBelow(body, frac, at);
            }
        }

        /// <summary>One settings row: its label, a button per option (the
        ///  current one lit), an optional note; returns the y below it.</summary>
        private float Row(float y, float x, float w, string label, string[] opts, int cur, Action<int> pick,
            string note, GUIStyle lab, GUIStyle dim, string guideId = null)
        {
            float s = UIKit.Scale;
            float lineH = UIKit.LineH(lab);
            float btnH = BtnH(UIKit.BtnPri, 30f);
            float top = y;
            FitLine(new Rect(x, y + 4f * s, w, lineH), label, lab);
            // The label takes at least 24*s, so the option buttons sit on a steady grid even with
            // small fonts.
            y += Mathf.Max(24f * s, lineH + 8f * s);
            float gap = 5f * s;
            // Buttons share the width equally after the gaps. For example, w = 300 with four
            // options and a 5 gap gives (300 - 15) / 4 = 71.25 each.
            float bw = (w - gap * (opts.Length - 1)) / opts.Length;
            for (int i = 0; i < opts.Length; i++)
            {
                if (UIKit.FitButton(new Rect(x + i * (bw + gap), y, bw, btnH), opts[i],
                        i == cur ? UIKit.BtnPri : UIKit.Chip)
                    && i != cur)
                {
                    ValeFeel.Chip();
                    pick(i);
                }
            }
            y += btnH + 4f * s;
            // A null or empty note adds no height.
            if (!string.IsNullOrEmpty(note))
            {
                float noteH = WrapH(dim, note, w);
                UIKit.Label(new Rect(x, y, w, noteH), note, dim);
                y += noteH + 2f * s;
            }
            if (guideId != null)
            {
                // The guide target spans from the label down through the note, covering the whole
                // row.
                Guide.Target(guideId, new Rect(x, top, w, y - top));
            }
            return y + 8f * s;
        }

        /// <summary>The layout a deed is drawn with: the showcase wears the
        ///  grand layout, every other deed its own.</summary>
        private static string LayoutDeed(string deed)
        {
            if (!ValeDeeds.IsShowcase(deed))
            {
                return deed;
            }
            return SHOWCASE_LAYOUT;
        }

        /// <summary>Stocks the showcase vale from the seed bank: one resident
        ///  per seed, each at its code stage, while the vale holds fewer
        ///  than eight.</summary>
        private void ShowcaseArrive()
        {
            // The loop stops at eight residents or at the end of the seed bank. Count is rechecked
            // each time because ArriveAt may add a resident. SC_STAGES is read at the same index,
            // so it must be at least as long as SC_SEEDS.
            for (int i = 0; i < SC_SEEDS.Length && _run.Residents.Count < 8; i++)
            {
                // One normalised seed feeds the entity, the trait tree, the row's Id and vault
                // key, and the sim, so every derived part of a showcase resident agrees.
                string seed = Rng.NormHex(ArchiveStore.SeedFromText(SC_SEEDS[i]));
                Entity e = Entity.GenerateComplexEntity(seed);
                TraitTree tt = TraitsFor.Compute(seed);
                EntityRow row = new EntityRow
                {
                    Id = seed, Name = e.Name, Rarity = e.Rarity,
                    Classification = e.Classification, FormFactor = e.FormFactor,
                    Provenance = "showcase",
                    Archetype = tt.archetype, Style = tt.style,
                    Hue = tt.hue, Status = "archived", Bond = 0.0,
                    AddedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    VaultKey = "v:" + seed
                };
                Sim s = Sim.Create(seed);
                // The sim is created first, then its life stage is overwritten with the stage
                // fixed for this seed.
                s.LifeStageIdx = SC_STAGES[i];
                // The resident is offered the next roster slot, and the log line appears only when
                // it arrives. The log's Substring needs a seed of at least 12 characters.
                if (ArriveAt(row, s, _run.Residents.Count))
                {
                    Debug.Log("[SHOWCASE] resident " + (i + 1) + ": "
                              + seed.Substring(0, 12) + " " + row.Name
                              + " -- " + Words.Stage(Norvanor.LIFE_STAGES[SC_STAGES[i]]));
                }
            }
        }

        /// <summary>Opens the showcase: the banner, then one queued pass that
        ///  dresses the vale (homes grown, every recipe known, things made,
        ///  trinkets strewn, a bridge where a ford fits) and frames it.</summary>
        private void ShowcaseOpen()
        {
            ValeShared vale = _run.Vale;
            // The log needs ShowcaseSeed to be at least 12 characters long.
            Debug.Log("[SHOWCASE] open: the grand layout, seed "
                      + ShowcaseSeed.Substring(0, 12) + ", residents " + _run.Residents.Count
                      + ", ground "
                      + (Ground.Has(vale)
                         ? Ground.ChannelCount(vale) + " channel(s), " + Ground.GiantCount(vale) + " giant(s)"
                         : "none")
                      + " -- view only, nothing saved");
            Banner("THE SHOWCASE - FOUR BUDDIES AT FOUR CODE STAGES, THEIR HOMES + "
                   + "WHAT THEY MAKE - VIEW ONLY, NOTHING HERE IS SAVED");
            // The dressing runs on the runner's queue, then frames the homes.
            _run.Enqueue(() =>
            {
                // The counts these dressing calls return are used only for the log line below.
                int gran = HearthDev.Grow(vale, 3, 8, false, false);
                int learned = CraftDev.KnowAll(vale);
                int made = CraftDev.MakeAll(vale, false);
                int pebbles = CraftDev.Trinkets(vale);
                bool span = CraftDev.Bridge(vale, 3);
                Debug.Log("[SHOWCASE] dressed: homes " + Hearth.HomeCount(vale)
                          + " (" + gran + " founded, finished + decorated), know every recipe "
                          + learned + ", things " + Craft.ThingCount(vale) + " (" + made + " made), trinkets "
                          + pebbles + ", bridge " + (span ? "built" : "none (no ford fits)"));
                // Framing runs last, inside the same queued pass, so it sees the homes that were
                // just grown.
                ShowcaseFrame(vale);
            });
        }

        /// <summary>The orbit's centre and radius over the homes; follow,
        ///  the open card and the tour are cut.</summary>
        private void ShowcaseFrame(ValeShared vale)
        {
            Vector3 c = Vector3.zero;
            int n = 0;
            // The centre is the mean Unity position of the homes that HomeAt yields. With no
            // homes, the camera targets are left as they were.
            for (int i = 0; i < Hearth.HomeCount(vale); i++)
            {
                if (Hearth.HomeAt(vale, i, out DwellingView d))
                {
                    c += ResidentView.UnitToUnity(_W, _terrain, d.X, d.Y);
                    n++;
                }
            }
            if (n == 0)
            {
                return;
            }
            c /= n;
            float ext = 0f;
            // The extent is the distance from the centre to the farthest home.
            for (int i = 0; i < Hearth.HomeCount(vale); i++)
            {
                if (Hearth.HomeAt(vale, i, out DwellingView d))
                {
                    ext = Mathf.Max(ext, (ResidentView.UnitToUnity(_W, _terrain, d.X, d.Y) - c).magnitude);
                }
            }
            // Selection, follow and the tour are cleared so none of them takes the camera away
            // from the framed view.
            _sel = -1;
            _follow = false;
            _tour = -1;
            _tgt = c + Vector3.up * 1.5f;
            // The radius widens with the spread of the homes and is clamped between CON_GRAB and
            // 90. For example, an extent of 20 gives 20 * 1.6 + 14 = 46, while 60 gives 110, which
            // clamps to 90.
            _radWant = Mathf.Clamp(ext * 1.6f + 14f, CON_GRAB, 90f);
            _phWant = 0.95f;
        }

        /// <summary>The view-only banner, at most once every four seconds.</summary>
        private void ShowcaseNo()
        {
            // Unscaled time keeps the four-second throttle independent of the game's time scale.
            // _scNoT holds the last time the banner was shown.
            if (Time.unscaledTime - _scNoT < 4f)
            {
                return;
            }
            _scNoT = Time.unscaledTime;
            Banner(SC_NO);
        }

        /// <summary>The showcase pill under the top buttons; returns the y
        ///  the caller continues under.</summary>
        private float ShowcasePill(float x, float w, float by)
        {
            if (!_showcase)
            {
                // Outside the showcase the y comes back unchanged, so the caller's layout does not
                // shift.
                return by;
            }
            Palette pl = ArchiveTheme.P;
            float s = UIKit.Scale;
            GUIStyle lbl = UIKit.Colored(UIKit.Small, pl.Gold);
            lbl.alignment = TextAnchor.MiddleCenter;
            float pw = Mathf.Min(w, 230f * s);
            float ph = UIKit.LineH(UIKit.Small) + 10f * s;
            Rect pr = new Rect(x + (w - pw) / 2f, by, pw, ph);
            UIKit.DrawPanel(pr, A(pl.Deep, 0.88f), pl.Gold, 10f, 1.6f, 0f, 0f);
            Ui(pr);
            UIKit.Label(pr, SC_PILL, lbl);
            return pr.yMax + 6f * s;
        }

        /// <summary>The showcase's deed card: always held, always free.</summary>
        private DeedCard ShowcaseCard()
        {
            return new DeedCard
            {
                Id = "_showcase", Cur = _showcase, Held = true,
                Name = ValeDeeds.Name("_showcase"),
                Sub = ValeDeeds.Blurb("_showcase").ToUpperInvariant()
                      + "  -  FREE",
                Who = "four buddies at four code stages, their homes and what"
                      + " they make - a look at what is to come",
                Tint = new Color(0.45f, 0.38f, 0.16f),
                Pic = "SHOWCASE"
            };
        }

        /// <summary>True while the species' life FX is up over this vale.</summary>
        private bool SpeciesVale
        {
            get { return _life != null; }
        }

        /// <summary>The genome seed of the vale's resident at a roster index,
        ///  or null.</summary>
        private string SeedAtRoster(int i)
        {
            ValeShared vale = _run != null ? _run.Vale : null;
            // Returns null with no runner, no vale, no resident list, an index out of range or an
            // empty slot. The life FX receives this method as its seed lookup.
            if (vale == null || vale.Residents == null || i < 0 || i >= vale.Residents.Count)
            {
                return null;
            }
            Sim sim = vale.Residents[i];
            if (sim == null)
            {
                return null;
            }
            return sim.GenomeSeed;
        }

        /// <summary>Starts the life FX and the word bubbles afresh when the
        ///  run has species on, and hands contest strikes to the move player
        ///  if there is one.</summary>
        private void SpeciesOpen()
        {
            // Any earlier FX is torn down first, so reopening never leaves two instances or a
            // stale strike hook.
            SpeciesClose();
            // The counters and contest flags are reset before the species check, so even a run
            // without species starts the visit clean.
            _spOff = false;
            _spFaults = 0;
            _csHead = _csCount = 0;
            _csLast = -99f;
            _cfVale = null;
            _cfSeen = 0L;
            _ilN = 0;
            _gmN = 0;
            for (int i = 0; i < _csTuss.Length; i++)
            {
                _csTuss[i] = false;
            }
            // Returning here leaves _life null, so SpeciesVale is false and SpeciesTick skips its
            // passes.
            if (_run == null || !_run.Species)
            {
                return;
            }
            try
            {
                _life = new SpeciesFx(_world, _views, SeedAtRoster);
                _wbub = new WordBubbles();
                _wbub.HueOf = SeedHue;
            }
            catch (Exception e)
            {
                Debug.LogError("[SPECIES] the life FX failed to start: " + e.GetType().Name + ": " + e.Message);
                _life = null;
                _wbub = null;
                return;
            }
            // The strike hook is set only when the registered move implementation supports species
            // moves.
            ISpeciesMoves moves = ValeMoves.Impl as ISpeciesMoves;
            if (moves != null)
            {
                moves.Strike = OnSpeciesStrike;
            }
            Debug.Log("[SPECIES] vale look ready: "
                      + (moves != null
                          ? "the move player takes contests (summon at the strike)"
                          : "no move player -- a contest turn shows the summon alone"));
        }

        /// <summary>Tears the life FX down and unhooks the move player.</summary>
        private void SpeciesClose()
        {
            // The hook is unhooked first so no strike reaches a half-torn-down FX. Calling this
            // again when already closed only re-clears the hook and _wbub.
            ISpeciesMoves moves = ValeMoves.Impl as ISpeciesMoves;
            if (moves != null)
            {
                moves.Strike = null;
            }
            // An error from Clear is logged, an error from Dispose is ignored, and _life is
            // dropped either way.
            if (_life != null)
            {
                try
                {
                    _life.Clear();
                }
                catch (Exception e)
                {
                    Debug.LogError("[SPECIES] life fx clear: " + e.Message);
                }
                try
                {
                    _life.Dispose();
                }
                catch (Exception)
                {
                }
                _life = null;
            }
            _wbub = null;
        }

        /// <summary>A resident's bubble tint from its trait hue (200 when
        ///  unknown).</summary>
        private Color SeedHue(string seed)
        {
            int i = RosterOf(seed);
            // The trait hue in degrees, 200 when the seed's roster index or traits are missing, is
            // turned into a 0..1 fraction. Subtracting the floor wraps it into [0, 1): 400 gives
            // 1.111 and then 0.111, and -30 gives 0.917.
            float hue = (i >= 0 && i < _views.Count && _views[i].R.T != null ? _views[i].R.T.hue : 200f) / 360f;
            return Color.HSVToRGB(hue - Mathf.Floor(hue), 0.45f, 1f);
        }

        /// <summary>One frame of the life FX. Three throws in a row shelve it
        ///  for the rest of the visit.</summary>
        private void SpeciesTick(float dt)
        {
            // SpLifeTick runs every frame before the guard, even when the FX is shelved or absent.
            SpLifeTick(dt);
            if (_life == null || _spOff || _run == null)
            {
                return;
            }
            try
            {
                // The passes push the current sim state into _life before _life.Tick advances and
                // draws it with the frame's time, camera and terrain.
                SimLife();
                IllnessPass(dt);
                GroomPass(dt);
                BodyHurtPass(dt);
                ContestFxPass();
                ContestShowPass(dt);
                WordsPass();
                _life.Tick(dt, _t, _cam, _terrain);
                // A clean frame zeroes the fault count, so only consecutive throws count toward
                // shelving.
                _spFaults = 0;
            }
            catch (Exception e)
            {
                _spFaults++;
                // The full exception is logged only on the first throw of a run, which keeps the
                // log from flooding.
                if (_spFaults == 1)
                {
                    Debug.LogError("[SPECIES] the vale look threw: " + e);
                }
                // After the third throw in a row the FX stays off until SpeciesOpen resets _spOff,
                // and it is cleared on a best-effort basis.
                if (_spFaults >= 3)
                {
                    _spOff = true;
                    Debug.LogError("[SPECIES] the vale look is OFF (three throws in a row)");
                    try
                    {
                        _life.Clear();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>Links, compiles and first executions of the vale's
        ///  residents, passed to the life FX.</summary>
        private void SimLife()
        {
            ValeShared vale = _run.Vale;
            if (vale == null || !vale.Vivarium)
            {
                return;
            }
            for (int i = 0; i < vale.Residents.Count; i++)
            {
                LinkView lv = Link.ViewOf(vale, i);
                // A link is drawn only from the asking side, so each pair is sent once.
                if (lv.Partner >= 0 && lv.Asker)
                {
                    _life.Link(i, lv.Partner, lv.LinkT);
                }
                if (lv.Compiling)
                {
                    LinkLife link = vale.Residents[i].Link;
                    float failAt = -1f;
                    // failAt is the fraction of the compile window at which the compile fails, or
                    // -1 when it does not fail or the window has no length, which also prevents a
                    // division by zero. For example, start 1000, end 3000 and fail 2500 give 0.75.
                    if (link != null && link.CompileFail >= 0L && link.CompileEnd > link.CompileStart)
                    {
                        failAt = (float)((double)(link.CompileFail - link.CompileStart)
                                         / (link.CompileEnd - link.CompileStart));
                    }
                    _life.Compile(i, lv.CompileT, lv.ChildSeed, failAt);
                }
                // A first execution is shown only while the boot time is not negative.
                if (lv.BootT >= 0f)
                {
                    _life.FirstExecution(i, vale.Residents[i].GenomeSeed, lv.BootT);
                }
            }
        }

        /// <summary>The illness look: each resident's immune signal, fever and
        ///  strongest strain, sampled every quarter second and eased toward.</summary>
        private void IllnessPass(float dt)
        {
            ValeShared vale = _run.Vale;
            if (vale == null || !vale.Vivarium || !vale.BodyVale)
            {
                return;
            }
            int n = _views.Count;
            // The slot arrays grow to at least n, at least doubling their length. For example, a
            // length of 4 with five views grows to 8.
            if (n > _ilLvl.Length)
            {
                GrowIllSlots(Math.Max(n, _ilLvl.Length * 2));
            }
            // The easing is frame-rate independent. At dt = 1/60 it is about 0.049, so values
            // cover about 95% of the gap to their targets in one second, since e^-3 is about 0.05.
            float ease = 1f - Mathf.Exp(-dt * 3f);
            for (int i = 0; i < n; i++)
            {
                ResidentView view = _views[i];
                if (view == null || view.R == null || view.R.Sim == null)
                {
                    continue;
                }
                // Slots follow roster position. When a different view lands in a slot, including
                // the null left by growing, its values reset so the old buddy's illness does not
                // carry over.
                if (_ilWho[i] != view)
                {
                    _ilWho[i] = view;
                    _ilAsk[i] = 0f;
                    _ilLvl[i] = _ilFev[i] = _ilTir[i] = 0f;
                    _ilTL[i] = _ilTF[i] = _ilTT[i] = 0f;
                    _ilPat[i] = 0ul;
                    _ilHue[i] = 200f;
                }
                Sim sim = view.R.Sim;
                ImmuneLife immune = Immune.Of(sim);
                // A dead resident, or one with no immune state, gets zero targets, so its look
                // eases out rather than vanishing.
                if (immune == null || !sim.Alive)
                {
                    _ilTL[i] = _ilTF[i] = _ilTT[i] = 0f;
                }
                else
                {
                    _ilAsk[i] -= dt;
                    if (_ilAsk[i] <= 0f)
                    {
                        // Each slot is resampled about every quarter second, with a stagger of 0,
                        // 13, 26 or 39 ms by index so the samples spread across frames.
                        _ilAsk[i] = 0.25f + (i & 3) * 0.013f;
                        float signal = immune.Signal;
                        // Level runs from 0 at signal 4 to 1 at signal 204 (104 gives 0.5).
                        // Tiredness reaches 1 near signal 196. Fever runs from 0 at a set point of
                        // 128 to 1 at 140 (134 gives 0.5).
                        _ilTL[i] = Mathf.Clamp01((signal - 4f) / 200f);
                        _ilTT[i] = Mathf.Clamp01(signal / 255f * 1.3f);
                        _ilTF[i] = Mathf.Clamp01((float)(Immune.SetPoint(sim) - 128d) / 12f);
                        // The strain shown is the infection with the highest load, with ties going
                        // to the earlier one. With no infection, the last pattern and hue are
                        // kept.
                        Infection worst = null;
                        for (int k = 0; k < immune.Inf.Length; k++)
                        {
                            Infection inf = immune.Inf[k];
                            if (inf != null && (worst == null || inf.Load > worst.Load))
                            {
                                worst = inf;
                            }
                        }
                        if (worst != null)
                        {
                            _ilPat[i] = StrainLook.Pattern(worst.G);
                            _ilHue[i] = StrainLook.HueDeg(worst.G);
                        }
                    }
                }
                _ilLvl[i] += (_ilTL[i] - _ilLvl[i]) * ease;
                _ilFev[i] += (_ilTF[i] - _ilFev[i]) * ease;
                _ilTir[i] += (_ilTT[i] - _ilTir[i]) * ease;
                // Only residents with a visible level above 0.02 are sent, so looks that have
                // faded out cost nothing.
                if (_ilLvl[i] > 0.02f || _ilFev[i] > 0.02f || _ilTir[i] > 0.02f)
                {
                    _life.Ill(i, _ilLvl[i], _ilFev[i], _ilTir[i], _ilPat[i], _ilHue[i]);
                }
            }
        }

        /// <summary>Grows every illness slot array to m.</summary>
        private void GrowIllSlots(int m)
        {
            // All ten arrays are resized together because IllnessPass checks only _ilLvl's length.
            // Resizing keeps the existing entries, and the new slots start null or zero.
            Array.Resize(ref _ilWho, m);
            Array.Resize(ref _ilAsk, m);
            Array.Resize(ref _ilLvl, m);
            Array.Resize(ref _ilFev, m);
            Array.Resize(ref _ilTir, m);
            Array.Resize(ref _ilHue, m);
            Array.Resize(ref _ilTL, m);
            Array.Resize(ref _ilTF, m);
            Array.Resize(ref _ilTT, m);
            Array.Resize(ref _ilPat, m);
        }
    }
}
