/*
 * Draws the habitat screen's immediate-mode GUI on every GUI event. It shows a message screen when
 * there is a message or no run. Otherwise it draws a top control bar, a bottom strip of resident
 * chips, a context panel above the strip, and whichever sheet is open. Layout is bounded by the
 * bar's lower edge and the strip's upper edge, and `stripTop` moves upward as each panel above the
 * strip is drawn, so later items stack over earlier ones. Destructive actions use a two-tap
 * `Armed`/`Arm` pattern keyed by string and timed on unscaled time. Chip labels are cached in
 * `ChipLabel` and `FitName` so text is not re-measured each frame.
 */
using System;
using Buddies.Body;
using Buddies.Cards.Codex;
using Buddies.Cards.Life;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;
using Buddies.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        /// <summary>
        /// Draw order follows call order in immediate-mode GUI, so anything drawn later in this
        /// method paints over what came before it.
        /// </summary>
        void DrawGui()
        {
            Palette P = ArchiveTheme.P;
            float S = UIKit.Scale; // deck sizes are design dp, this device's pixels
            // Panel margins clear the notch / Dynamic Island / nav bar.
            Rect SA = Screen.safeArea;
            // `hm` is the left margin: the safe-area left edge plus `LIFT_IN` design units. `rw`
            // takes a fixed 20 units off the safe width, whatever `LIFT_IN` is.
            float hm = SA.x + LIFT_IN * S;
            float rw = SA.width - 20f * S;
            // `Screen.safeArea` has its origin at the bottom left, while GUI rects have theirs at
            // the top left, so the top inset is `Screen.height - SA.yMax`; on a 2400 px screen
            // with `yMax` 2300 that is 100 px, plus 8 units.
            float tb = Screen.height - SA.yMax + 8f * S; // gap above the control bar
            // `Screen.height - SA.y` is the GUI y of the safe area's bottom edge; with `SA.y` at
            // 60 on a 2400 px screen this gives 2340 px, less 8 units.
            float bb = Screen.height - SA.y - 8f * S; // gap below the growth strip

            // A non-empty message wins even when a run exists; with no run and no message, "..."
            // stands in. The early return keeps the code below from reading `_run` here.
            if (!string.IsNullOrEmpty(_msg) || _run == null)
            {
                UIKit.Backdrop();
                {
                GUIStyle st = UIKit.Colored(UIKit.Body, P.Ink);
                st.wordWrap = true;
                st.alignment = TextAnchor.MiddleCenter;
                UIKit.Label(new Rect(hm, Screen.height * 0.35f, rw, Screen.height * 0.3f), string.IsNullOrEmpty(_msg) ? "..." : _msg, st);
                // The technical detail stays reachable below the plain words.
                if (!string.IsNullOrEmpty(_msg) && _msgTech != null)
                {
                    GUIStyle tech = UIKit.Colored(UIKit.Small, P.Dim);
                    tech.wordWrap = true;
                    tech.alignment = TextAnchor.UpperCenter;
                    UIKit.Label(new Rect(hm, Screen.height * 0.66f, rw, Screen.height * 0.2f), _msgTech, tech);
                }
                // The back button here loads the "Archive" scene without asking `Guide`, unlike
                // the bar's back button below.
                if (UIKit.IconButton(new Rect(hm, tb, 34f * S, 34f * S), "back", P.Ink)) SceneManager.LoadScene("Archive");
                }
                return;
            }

            // Bubbles are drawn before the `Classic` check, so both layouts get them.
            DrawBubbles(); // nonverbal cues sit above everyone's head; chrome stays clear
            // Non-classic layouts are drawn entirely by `DrawGuiClearing`.
            if (!Classic) { DrawGuiClearing(); return; }

            BannerTap();
            float headerH = UIKit.LineH(UIKit.H2), statusH = UIKit.LineH(UIKit.Small); // two lines
            // The bar is at least 48 units tall, or taller when both text lines plus `LIFT_IN`
            // padding need it; at S=2, 96 px loses to a 90 px text pair plus 20 px padding, giving
            // 110.
            float barH = Mathf.Max(48f * S, headerH + statusH + LIFT_IN * S);
            // In immersive mode `ImmTop` supplies the rect and the whole bar block below is
            // skipped, but `San` still bounds the sheets opened under it.
            Rect San = _imm ? ImmTop(hm, rw, tb) : new Rect(hm, tb, rw, barH);
            if (!_imm)
            {
                UIKit.DrawPanel(San, A(P.Surface, 0.84f), P.Border, Buddies.UI.Kit.UiSchema.ValeBar, 12f, 2.5f, 0f, 3f);
            Ui(San);
            float center = San.y + barH / 2f; // labels and buttons meet on one centre
            float row = BtnH(UIKit.BtnPri, MEET_S); // meeting row height
            Rect back = new(San.x + 6f * S, center - CF_RAD_MAX * S, 34f * S, 34f * S);
            Guide.Target("vale.back", back);
            Hint.For(back, HN_BACK, HW_BACK);
            // Returning right after `Leave` stops the rest of this pass from drawing.
            if (UIKit.IconButton(back, "back", P.Ink) && Guide.Allows("vale.back")) { Leave(); return; }
            // Controls are placed right to left, each from the one before. At S=1 with `San.xMax`
            // 400 and `JournalSlot` returning 0: `want.x` is 316, `tray.x` 278, `spd.x` 234,
            // `sun.x` 196 and `mineRect.x` 158.
            Rect want = new(San.xMax - 84f * S, center - row / 2f, 76f * S, row);
            Rect tray = new(want.x - 38f * S - JournalSlot(38f * S), center - 16f * S, 32f * S, 32f * S); // 38 pitch: primary row
            Rect spd = new(tray.x - 44f * S, center - row / 2f, 40f * S, row);
            Rect sun = new(spd.x - 38f * S, center - 16f * S, 32f * S, 32f * S);
            Rect mineRect = new(sun.x - 38f * S, center - 16f * S, 32f * S, 32f * S);
            // The name spans from 46 units past the bar's start to the leftmost control, less a
            // 4-unit gap; in the example above, with `San.x` 0, it is 108 wide.
            float nameL = San.x + 46f * S;
            float nameR = mineRect.x;
            float nameW = nameR - nameL - 4f * S;
            float nameH = headerH, settingsH = UIKit.LineH(UIKit.Small);
            float stackTop = San.y + (barH - nameH - settingsH) / 2f; // the pair as one unit
            FitLine(new Rect(nameL, stackTop, nameW, headerH), ValeDeeds.Name(_deed), UIKit.Colored(UIKit.H2, P.Teal));
            // Below 0.25 is NIGHT and from 0.75 up is DAY. Between those, the half of `DayFrac`
            // picks DAWN or GOLDEN HOUR.
            string timeAt = _todT < 0.25 ? "NIGHT"
                          : _todT < 0.75 ? (DayFrac() < 0.5 ? "DAWN" : "GOLDEN HOUR")
                          : "DAY";
            FitLine(new Rect(nameL, stackTop + headerH, nameW, settingsH),
                $"{(_run.Residents.Count == 1 ? "1 RESIDENT" : $"{_run.Residents.Count} RESIDENTS")}{THOUGHT_SELF_SEP}{timeAt}{THOUGHT_SELF_SEP}{ValeDeeds.Blurb(_deed).ToUpperInvariant()}",
                UIKit.Colored(UIKit.Small, P.Dim));
            // Tapping DEEDS toggles the sheet. Nulling `_deedRows` forces a rebuild, and the
            // picture is captured and rows built only when the sheet opens.
            if (UIKit.FitButton(want, "DEEDS", UIKit.Chip) && Guide.Allows("vale.deeds"))
            {
                _sheet = _sheet == Sheet.Deeds ? Sheet.None : Sheet.Deeds;
                _deedRows = null;
                if (_sheet == Sheet.Deeds) { CaptureDeedPicture(); BuildDeedRows(); }
                ValeFeel.Sheet();
            }
            Hint.For(want, HN_DEEDS, HW_DEEDS);
            // The journal key sits one 38-unit pitch left of the DEEDS chip, inside the space
            // `JournalSlot` reserves.
            JournalKeyClassic(new Rect(want.x - 38f * S, center - 16f * S, 32f * S, 32f * S)); // 38 pitch, chip re-centre
            Guide.Target("vale.gear", tray);
            // The gear is registered as a guide target, but its tap is not gated by
            // `Guide.Allows`.
            if (UIKit.IconButton(tray, "gear", _sheet == Sheet.Settings ? P.Teal : P.Ink)) { _sheet = _sheet == Sheet.Settings ? Sheet.None : Sheet.Settings; ValeFeel.Sheet(); }
            Hint.For(tray, HN_GEAR, HW_GEAR);
            if (UIKit.FitButton(mineRect, "?", UIKit.Chip)) { CodexSheet.Show("vale", CodexSection()); ValeFeel.Sheet(); } // notch-safe, uniform chip
            Hint.For(mineRect, HN_HELP, HW_HELP);
            // Any speed above 1.5 counts as hurried: the chip then reads 8x, and a tap sets the
            // speed to 1; otherwise a tap sets it to 8.
            bool hurry = _run.Speed > 1.5;
            if (UIKit.FitButton(spd, hurry ? "8x" : "1x", hurry ? UIKit.BtnPri : UIKit.Chip) && Guide.Allows("vale.speed"))
            { _run.Speed = hurry ? 1 : 8; ValeFeel.Speed(!hurry); Banner(hurry ? "TIME RUNS AT ITS OWN PACE AGAIN (1x)" : "TIME RUNS 8x -- they live, eat and age eight times faster while you watch"); }
            Hint.For(spd, HN_SPEED, _run.Speed > 1.5f ? HW_SLOW : HW_FAST);
            // The marks chip exists only when there are mark names. Its icon is drawn after the
            // empty-labelled button so it sits on top.
            if (_markNames.Count > 0)
            {
                if (UIKit.Button(sun, "", UIKit.Chip)) { _sheet = _sheet == Sheet.Marks ? Sheet.None : Sheet.Marks; ValeFeel.Sheet(); }
                Hint.For(sun, HN_MARKS, HW_MARKS);
                GUI.DrawTexture(new Rect(sun.x + 6f * S, sun.y + 6f * S, sun.width - 12f * S, sun.height - 12f * S), UIKit.Icon("sun"));
            }
            }

            // `_topClear` keeps the y below the banner before the showcase pill claims its own
            // room.
            float topY = BannerTop(San.yMax + 6f * S);
            float pillY = BannerPlace(hm, rw, topY);
            _topClear = pillY;
            pillY = ShowcasePill(hm, rw, pillY); // the showcase ruler makes room for itself
            const float STRIP_H = 50f; // growth progress pill
            float stripH = STRIP_H * S;
            Rect stripRect;
            // Immersive mode takes the strip rect from `ImmPill` and draws no chips or + button.
            if (_imm)
            {
                stripRect = ImmPill(hm, rw, bb);
            }
            else
            {
                stripRect = new Rect(hm, bb - stripH, rw, stripH);
                UIKit.DrawPanel(stripRect, A(P.Surface, 0.84f), P.Border, Buddies.UI.Kit.UiSchema.ValeStrip, 12f, 2.5f, 0f, 3f);
            Ui(stripRect);
            float sx = stripRect.x + 8f * S;
            float chipH = 34f * S;
            float chipY = stripRect.y + (stripH - chipH) / 2f; // vertically centred
            int n = _run.Residents.Count;
            // The chip area is the strip width less 16 units of padding and 44 for the + button;
            // at S=1 and width 380 that leaves 320.
            float chipLeft = stripRect.width - 16f * S - 44f * S; // + button width baked
            // The room is split among n chips with 6-unit gaps, and n of 0 avoids dividing by
            // zero; for 320 units and n=3 that is (320−12)/3 ≈ 102.7 each.
            float baseW = n > 0 ? (chipLeft - (n - 1) * 6f * S) / n : chipLeft; // gap 6
            for (int i = 0; i < n; i++)
            {
                ValeRunner.Resident r = _run.Residents[i];
                // The width is capped at 130 units, so a single resident with 320 units of room
                // still gets a 130-unit chip.
                float w = Mathf.Min(130f * S, baseW); // a name gets room, still two or three fit
                // 28 units are held back for the mood dot; `ChipLabel` also pads the front with
                // four spaces.
                string label = ChipLabel(i, r.Shown, w - 28f * S);
                Rect item = new(sx, chipY, w, chipH);
                Color rc = ArchiveTheme.Rarity(r.Row.Rarity);
                if (i == _sel) UIKit.DrawPanel(new Rect(item.x - 2f * S, item.y - 2f * S, item.width + 4f * S, item.height + 4f * S), new Color(0, 0, 0, 0), rc, 12f, 2.5f, 6f, 0f); // selection glow
                // Tapping the selected chip clears the selection and stops following; tapping any
                // other chip selects it.
                if (UIKit.Button(item, label, UIKit.Chip)) { if (_sel == i) { _sel = -1; _follow = false; } else Select(i); }
                // `DrawTexture` only paints during Repaint. `GUI.color` is reset afterwards so the
                // tint does not leak into later controls.
                if (Event.current.type == EventType.Repaint) // the mood dot, painted over the sprite
                { GUI.color = MoodColor(ThoughtWords.Mood(r.Sim)); GUI.DrawTexture(new Rect(item.x + 9f * S, item.y + chipH / 2f - 4f * S, 8f * S, 8f * S), UIKit.Solid(Color.white)); GUI.color = Color.white; }
                sx += w + 6f * S;
            }
            Rect plus = new Rect(stripRect.xMax - 42f * S, chipY, 34f * S, chipH);
            if (UIKit.Button(plus, "+", UIKit.Chip) && Guide.Allows("vale.roster")) { _sheet = _sheet == Sheet.Roster ? Sheet.None : Sheet.Roster; ValeFeel.Sheet(); }
            Hint.For(plus, HN_WAKE, HW_WAKE);
            if (n == 0 && _sheet != Sheet.Roster) Plain.Act(plus, 1f); // the first teacher's loud verb
            if (!_emptyCardOn) Guide.Target("vale.plus", plus); // the empty-Vale card owns it until chartered
            }

            float stripTop = stripRect.y - 8f * S; // lowest usable edge above the bar
            // The selection must index both `_run.Residents` and `_views`, because either list can
            // be shorter.
            bool consoleUp = _sel >= 0 && _sel < _run.Residents.Count && _sel < _views.Count;
            if (ConsoleOpen) // the console owns the bottom
            {
                Rect cr = DrawConsole(hm, rw, San.yMax + 8f * S, stripTop);
                // The console pushes `stripTop` up only in portrait, where it stacks above the
                // strip.
                if (Screen.height > Screen.width) stripTop = cr.y - 8f * S; // only when stacked
            }
            else if (consoleUp && (_sheet == Sheet.Speak || _sheet == Sheet.Give)) // action sheet over the card
            {
                ValeRunner.Resident sr = _run.Residents[_sel];
                float h = _sheet == Sheet.Speak ? SpeakTrayH() : GiveTrayH(rw);
                Rect sr2 = new(hm, stripTop - h, rw, h);
                if (_sheet == Sheet.Speak) SpeakTray(sr2, sr, _views[_sel]);
                else GiveTray(sr2, sr);
                stripTop = sr2.y - 8f * S;
            }
            else if (consoleUp && _sheet == Sheet.None)
            {
                // The card is skipped while immersive chrome alpha is below 0.05, and fades with
                // `_chromeA` otherwise.
                if (!_imm || _chromeA >= 0.05f)
                {
                // The chrome's single alpha while immersive.
                Color preAlpha = GUI.color;
                if (_imm) GUI.color = new Color(1, 1, 1, _chromeA);
                ValeRunner.Resident sel = _run.Residents[_sel];
                var sim = sel.Sim;
                ResidentView view = _views[_sel];
                Color rc = ArchiveTheme.Rarity(sel.Row.Rarity);
                float mainH = UIKit.LineH(UIKit.Body), careH = BtnH(UIKit.Btn, 32f),
                      careLargeH = BtnH(UIKit.Btn, GLYPH_DP), nameH = Mathf.Max(26f * S, headerH + 4f * S),
                      alertH = Mathf.Max(20f * S, mainH + 2f * S), moveH = Mathf.Max(26f * S, mainH + 8f * S);
                // padding + name + alert + move + care row + second care row + padding
                float cardH = 9f * S + nameH + alertH + moveH + careH + 6f * S + careLargeH + 19f * S;
                // The card height sums padding, name, alert, move and two care rows, and the card
                // hangs from `stripTop`.
                Rect card = new(hm, stripTop - cardH, rw, cardH);
                UIKit.DrawPanel(card, A(P.Surface, 0.9f), rc, Buddies.UI.Kit.UiSchema.ValeCard, 12f, 2.5f, 0f, 3f);
            Ui(card);
                float innerX = card.x + 14f * S;
                float innerW = card.width - GLYPH_DP * S;
                float rowY = card.y + 9f * S;
                string m = ThoughtWords.Mood(sim);
                string st = ThoughtWords.StageMood(sim, m);
                GUIStyle sr3 = RightAligned(UIKit.Colored(UIKit.Small, MoodColor(m)));
                // The mood text is capped at 45% of the inner width so the name keeps room.
                float stW = Mathf.Min(innerW * 0.45f, UIKit.Width(st, sr3)); // never past the head
                FitLine(new Rect(innerX, rowY, innerW - stW - 8f * S, headerH), sel.Shown, UIKit.Colored(UIKit.H2, rc));
                // The smaller status line is dropped by three quarters of the height difference so
                // it sits near the name's baseline.
                FitLine(new Rect(innerX + innerW - stW, rowY + (headerH - statusH) * 0.75f, stW, statusH), st, sr3);
                rowY += nameH;
                if (!sim.Alive)
                {
                    FitLine(new Rect(innerX, rowY, innerW, mainH), $"the life has ended ({DeathWords.Plain(sim.DeathCause)})", UIKit.Colored(UIKit.Body, P.Ink));
                    rowY += alertH;
                    FitLine(new Rect(innerX, rowY, innerW, mainH), "a memorial to the one life it lived", UIKit.Colored(UIKit.Body, P.Dim));
                    rowY += moveH;
                    // Keys carry the row id, so arming one resident's rebirth does not arm
                    // another's.
                    string rebirthKey = $"rebirth:{sel.Row.Id}";
                    bool armed = Armed(rebirthKey);
                    if (UIKit.FitButton(new Rect(innerX, rowY, innerW, careH), armed ? "TAP AGAIN TO BEGIN A NEW LIFE" : "REBIRTH FROM SEED", armed ? UIKit.Btn : UIKit.BtnPri))
                    {
                        if (!armed) Arm(rebirthKey); // a second life is worth one more tap
                        else { _armKey = null; GUI.color = preAlpha; RebirthHere(sel); return; }
                    }
                }
                else
                {
                    // The lesson line shows for 4 s of unscaled time after `LessonT0`, and not
                    // while the resident is carried or asleep.
                    bool lessonGlow = view.LessonLine != null
                                   && Time.unscaledTime - view.LessonT0 < 4f
                                   && (sim.World == null || !sim.World.Carried)
                                   && !Reports.IsAsleep(sim);
                    FitLine(new Rect(innerX, rowY, innerW, mainH), lessonGlow ? view.LessonLine : ThoughtWords.Line(sim), UIKit.Colored(UIKit.Body, lessonGlow ? BubbleMint : P.Ink));
                    rowY += alertH;
                    FitLine(new Rect(innerX, rowY, innerW, mainH), ThoughtWords.Need(sim), UIKit.Colored(UIKit.Body, P.Teal));
                    rowY += moveH;
                    // Three buttons share the inner width less two 8-unit gaps.
                    float careW = (innerW - 16f * S) / 3f;
                    if (Guide.On)
                    {
                        Guide.Target(CARE_TARGETS[0], new Rect(innerX, rowY, careW, careH));
                        Guide.Target(CARE_TARGETS[1], new Rect(innerX + careW + 8f * S, rowY, careW, careH));
                        Guide.Target(CARE_TARGETS[2], new Rect(innerX + 2f * (careW + 8f * S), rowY, careW, careH));
                    }
                    if (UIKit.FitButton(new Rect(innerX, rowY, careW, careH), "SPEAK", UIKit.BtnPri)) { _sheet = Sheet.Speak; ValeFeel.Sheet(); }
                    if (UIKit.FitButton(new Rect(innerX + careW + 8f * S, rowY, careW, careH), "GIVE", UIKit.BtnPri)) { _sheet = Sheet.Give; ValeFeel.Sheet(); }
                    if (UIKit.FitButton(new Rect(innerX + 2f * (careW + 8f * S), rowY, careW, careH), "GOOD BUDDY", UIKit.Btn)) PraiseOnce(sel, view);
                    rowY += careH + 6f * S;
                    float care2W = (innerW - ECHO_LINGER * S) / 4f;
                    if (Guide.On)
                    {
                        Guide.Target("vale.more.pet", new Rect(innerX, rowY, care2W, careLargeH));
                        Guide.Target(CARE_TARGETS[3], new Rect(innerX + (care2W + 8f * S), rowY, care2W, careLargeH));
                        Guide.Target(CARE_TARGETS[4], new Rect(innerX + 2f * (care2W + 8f * S), rowY, care2W, careLargeH));
                    }
                    if (UIKit.FitButton(new Rect(innerX, rowY, care2W, careLargeH), "PET", UIKit.Btn)) PetOnce(sel, view);
                    if (UIKit.FitButton(new Rect(innerX + (care2W + 8f * S), rowY, care2W, careLargeH), "BRAIN", UIKit.Btn)) OpenConsole(sel, Con.Brain);
                    if (UIKit.FitButton(new Rect(innerX + 2f * (care2W + 8f * S), rowY, care2W, careLargeH), "LIFE", UIKit.Btn)) OpenConsole(sel, Con.Vitals);
                    string stasisKey = $"stasis:{sel.Row.Id}";
                    bool toStasis = Armed(stasisKey);
                    if (UIKit.FitButton(new Rect(innerX + 3f * (care2W + 8f * S), rowY, care2W, careLargeH),
                        toStasis ? "TAP AGAIN" : "TO STASIS", toStasis ? UIKit.BtnPri : UIKit.Btn))
                    {
                        // Arming is gated by `Guide.Allows`, but the confirming tap is not.
                        if (!toStasis) { if (Guide.Allows("vale.stasis")) Arm(stasisKey); }
                        else { _armKey = null; GUI.color = preAlpha; ToStasis(sel); return; }
                    }
                }
                // The card's top becomes the new upper limit for hints and captions drawn after
                // it.
                stripTop = card.y - 8f * S;
                GUI.color = preAlpha;
                }
            }
            else if (_sheet == Sheet.Speak || _sheet == Sheet.Give)
            {
                _sheet = Sheet.None; // the resident is gone, so is its tray
            }
            // The pat text fades: `_petFlash` drops 0.8 per second and alpha is `_petFlash`×1.5,
            // clamped, so at 0.5 it is 0.75. The text rises by `MEET_S` units times the spent
            // fraction.
            if (_petFlash > 0f && _petWho >= 0 && _petWho < _views.Count && _cam != null) // the floating pat feedback
            {
                _petFlash -= Time.unscaledDeltaTime * 0.8f;
                Vector3 hp = WorldToScreen(_views[_petWho].Head + Vector3.up * 0.9f);
                // A positive z means the point is in front of the camera; the y is flipped into
                // GUI space.
                if (hp.z > 0f)
                {
                    GUIStyle fl = UIKit.Colored(UIKit.Small, A(BubbleCare, Mathf.Clamp01(_petFlash * 1.5f)));
                    fl.alignment = TextAnchor.MiddleCenter;
                    UIKit.Label(new Rect(hp.x - 120f * S, (Screen.height - hp.y) - MEET_S * S * (1f - _petFlash), 240f * S, Mathf.Max(18f * S, statusH)), "~ you pat them gently ~", fl);
                }
            }
            TourCaption(hm, rw, stripTop); // the gate's words, where the glance lands
            // Resting hint: hides behind whatever is open or being taught,
            // and yields when nobody lives here yet.
            if (_hintT > 0f && _sheet == Sheet.None && _sel < 0 && _tour < 0
                && !Placing && _cardId < 0 && _run.Residents.Count > 0)
            {
                // `_hintT` counts down in unscaled time, and alpha follows it, so the hint fades
                // over its last second.
                _hintT -= Time.unscaledDeltaTime;
                GUIStyle hSt = UIKit.Colored(UIKit.Small, A(P.Dim, Mathf.Clamp01(_hintT)));
                hSt.alignment = TextAnchor.MiddleCenter;
                hSt.wordWrap = true;
                float hH = Mathf.Max(32f * S, WrapH(hSt, HINT, rw));
                UIKit.Label(new Rect(hm, stripTop - hH - 2f * S, rw, hH), HINT, hSt);
            }
            DispenserMenu();
            // Sheets fill the space between the bar and the strip's own top, not `stripTop`, so
            // they ignore the card and trays.
            if (_sheet == Sheet.Roster)
            {
                RosterSheet(hm, San.yMax + 8f * S, rw, stripRect.y - 8f * S - (San.yMax + 8f * S));
            }
            else if (_sheet == Sheet.Deeds)
            {
                DeedSheet(hm, San.yMax + 8f * S, rw, stripRect.y - 8f * S - (San.yMax + 8f * S));
            }
            else if (_sheet == Sheet.Marks)
            {
                MarksSheet(hm, San.yMax + 8f * S, rw, stripRect.y - 8f * S - (San.yMax + 8f * S));
            }
            else if (_sheet == Sheet.Settings)
            {
                SettingsSheet(hm, San.yMax + 8f * S, rw, stripRect.y - 8f * S - (San.yMax + 8f * S));
            }
            else if (_sheet == Sheet.Journal)
            {
                JournalSheet(hm, San.yMax + 8f * S, rw, stripRect.y - 8f * S - (San.yMax + 8f * S));
            }
            else if (_sheet == Sheet.Home)
            {
                HomeSheet(Rect.MinMaxRect(hm, San.yMax + 8f * S, hm + rw, stripRect.y - 8f * S), _hmId);
            }
            // Hand pills are bounded by `stripTop`, so they stay above whatever panel was stacked
            // over the strip.
            HandPills(Rect.MinMaxRect(hm, San.yMax + 8f * S, hm + rw, stripTop));
            // Empty Vale: unmistakable, says where to go.
            EmptyValeCard(Rect.MinMaxRect(hm, pillY, hm + rw, stripTop));
            BannerDraw();
            // The rects gathered this pass become current, and the old list is cleared and reused
            // for the next pass.
            if (Event.current.type == EventType.Repaint) // swap the chrome hit-test rects
            { var sw = _uiRects; _uiRects = _uiRectsNext; _uiRectsNext = sw; _uiRectsNext.Clear(); }
        }

        /// <summary>
        /// Alters the passed style in place and returns that same style.
        /// </summary>
        static GUIStyle RightAligned(GUIStyle g) { g.alignment = TextAnchor.UpperRight; return g; }

        // first tap arms a destructive pill, the second one performs it (3.5 s)
        bool Armed(string key) => _armKey == key && Time.unscaledTime - _armT < 3.5f;
        /// <summary>
        /// Only one key is armed at a time; arming another replaces the first, and the arm lapses
        /// after 3.5 s.
        /// </summary>
        void Arm(string key) { _armKey = key; _armT = Time.unscaledTime; ValeFeel.Chip(); }

        // Cache each chip's label until the roster, its width or the text scale
        // changes, so the strip does not rebuild strings every frame.
        string ChipLabel(int i, string shown, float w)
        {
            // A layout version or text scale change invalidates every cached chip at once.
            if (_chipV != UiLayout.Version || _chipK != UIKit.TextScale)
            { _chipV = UiLayout.Version; _chipK = UIKit.TextScale;
              _chipSrc.Clear(); _chipLbl.Clear(); _chipW.Clear(); }
            // New slots start with a null source and a width of −1, so the check below recomputes
            // them.
            while (_chipSrc.Count <= i) { _chipSrc.Add(null); _chipLbl.Add(""); _chipW.Add(-1f); }
            // `ReferenceEquals` compares identity, so a new string instance with the same text
            // also recomputes. Widths within 0.5 px count as unchanged.
            if (!ReferenceEquals(_chipSrc[i], shown) || Mathf.Abs(_chipW[i] - w) > 0.5f)
            { _chipSrc[i] = shown; _chipW[i] = w; _chipLbl[i] = "    " + FitName(FirstWord(shown), w); }
            return _chipLbl[i];
        }
        /// <summary>
        /// Returns "?" for null or empty input, otherwise the text before the first space (when
        /// that space is not at index 0), capped at 12 characters; "Sunny Day" gives "Sunny".
        /// </summary>
        static string FirstWord(string n) { if (string.IsNullOrEmpty(n)) return "?"; int sp = n.IndexOf(' '); string fw = sp > 0 ? n.Substring(0, sp) : n; return fw.Length > 12 ? fw.Substring(0, 12) : fw; }
        // Cache per name, width and font size; the trailing '.' fallback walks
        // up to the name length in measures, so repeated frames are not free.
        static string FitName(string nm, float width)
        {
            // The key includes the rounded width and the chip font size, so a font change misses
            // the cache.
            string key = (nm ?? "") + "|" + Mathf.RoundToInt(width) + "|" + UIKit.Chip.fontSize;
            if (_fitCache.TryGetValue(key, out string hit)) return hit;
            // Two characters with no dot is the fallback when no longer prefix fits.
            string s = nm.Substring(0, Math.Min(2, nm.Length));
            // If the full name fits it is kept. Otherwise prefixes are tried from length−1 down to
            // 2, each with ".", and the first that fits wins.
            if (UIKit.Chip.CalcSize(new GUIContent(nm)).x <= width) s = nm;
            else for (int u = nm.Length - 1; u >= 2; u--)
                if (UIKit.Chip.CalcSize(new GUIContent(nm.Substring(0, u) + ".")).x <= width) { s = nm.Substring(0, u) + "."; break; }
            // The whole cache is dropped past 256 entries, which bounds its size.
            if (_fitCache.Count > 256) _fitCache.Clear();
            return _fitCache[key] = s;
        }
    }
}
