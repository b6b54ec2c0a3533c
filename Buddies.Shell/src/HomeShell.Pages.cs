/*
 * DRAWS AND RUNS THE SETTINGS PAGE AND THE STEP-BY-STEP GUIDE, AND HANDS THE SHELL'S PER-PAGE
 * START, UPDATE, READ, RELEASE AND DRAW CALLS TO WHICHEVER PAGE _PAGE NAMES. THE DRAW METHODS ARE
 * IMMEDIATE-MODE GUI CODE RUN ONCE FOR EACH GUI EVENT, SO EACH PASS LAYS EVERYTHING OUT AGAIN,
 * PAINTS ONLY ON REPAINT AND ACTS ON CLICKS AS THEY ARRIVE. THEIR STATE LIVES IN SHELL FIELDS
 * (SCROLL LISTS, CHOSEN OPTION INDEXES, SECTION OFFSETS, CACHED LINE HEIGHTS) THAT ONE PASS WRITES
 * AND A LATER PASS READS. THE GUIDE ALSO TAKES KEYS EACH FRAME AND CAN OPEN ITSELF ONCE ON A FIRST
 * START.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Buddies.Arena;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Core;
using Buddies.Data;
using Buddies.Habitat;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;

namespace Buddies.Shell
{
    public sealed partial class HomeShell : MonoBehaviour
    {
        /// <summary>
        /// DRAWS THE SCROLLING SETTINGS LIST AND, ON A WIDE PANEL, A COLUMN OF SECTION BUTTONS
        /// BESIDE IT. EVERY ROW IS LAID OUT ON EVERY PASS SO THE Y POSITIONS MATCH BETWEEN EVENTS.
        /// SETTING DRAWN TELLS DRAWPAGE TO SKIP ITS FALLBACK PANEL.
        /// </summary>
        private void DrawSettingsPage(Palette P, float s, Rect r, ref bool drawn)
        {
            drawn = true;
            var e = Event.current;
            // WHEN HOMESETTINGS.VERSION HAS MOVED PAST _SETVER, _READAT IS SET TO -10. THIS IS
            // HELD BACK WHILE THE VOLUME SLIDER IS BEING DRAGGED.
            if (_setVer != HomeSettings.Version && !_volDrag) _readAt = -10f;

            // PANELS ARE PAINTED ONLY ON REPAINT. THE LAYOUT AND INPUT PASSES OF THE SAME FRAME
            // RUN THE REST OF THE METHOD WITHOUT DRAWING THEM.
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(r, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, 14f, 2f, 0f, 3f);

            var title = _oTitle ?? _h2;
            float pad = 14f * s;
            Tx(new Rect(r.x + pad, r.y + 8f * s, r.width - 2f * pad, UIKit.LineH(title)),
               "SETTINGS  -  THIS PC", title, P.Ink);

            float top = r.y + 14f * s + UIKit.LineH(title);
            // AT SCALE 1, A PANEL 900 WIDE OR MORE GETS THE 200-WIDE SECTION COLUMN. ANYTHING
            // NARROWER GIVES THE LIST THE FULL WIDTH.
            bool wide = r.width >= 900f * s;
            float left = r.x + 8f * s;
            float lw = wide ? 200f * s : 0f;

            if (wide)
            {
                int cur = 0;
                // THE LIT SECTION IS THE LAST ONE WHOSE RECORDED START IS AT OR ABOVE THE SCROLL
                // POSITION PLUS 24S. _SECY HOLDS THE OFFSETS RECORDED BY THE PREVIOUS PASS,
                // BECAUSE THE LIST BELOW REWRITES THEM LATER IN THIS ONE.
                for (int i = 0; i < _secY.Length; i++) if (_secY[i] <= _setList.Y + 24f * s) cur = i;
                float y = top, bh = 40f * s;
                for (int i = 0; i < SecNames.Length; i++)
                {
                    if (UIKit.FitButton(new Rect(left, y, lw, bh), SecNames[i],
                        i == cur ? UIKit.BtnPri : UIKit.Btn))
                    {
                        // JUMPS BY SETTING THE SCROLL OFFSET DIRECTLY, CLAMPED TO 0..MAX, SO A
                        // SECTION NEAR THE END STOPS AT THE BOTTOM OF THE LIST.
                        _setList.Y = Mathf.Clamp(_secY[i], 0f, Mathf.Max(0f, _setList.Max));
                        // THE CLICK SOUND IS WRAPPED SO THAT A FAILURE IN SND CANNOT STOP THE
                        // JUMP.
                        try { Snd.Play("click"); } catch (Exception) { }
                    }
                    y += bh + 6f * s;
                }
            }

            float cx = wide ? left + lw + 10f * s : r.x + 8f * s;
            var outer = new Rect(cx, top, r.xMax - 8f * s - cx, r.yMax - 8f * s - top);
            // BELOW 40S OF HEIGHT NOTHING IS DRAWN. RETURNING HERE ALSO LEAVES _SETCONTENT AND THE
            // SECTION OFFSETS AS THEY WERE.
            if (outer.height < 40f * s) return;

            // THE VOLUME SLIDER IS CLICKED AND DRAGGED, SO IT IS READ BEFORE
            // THE LIST BESIDE CAN TAKE THE DRAG WITHOUT KNOWING WHAT IT IS ON.
            if (GUI.enabled && _volRect.width > 0f)
            {
                // _VOLRECT IS THE SLIDER TRACK SAVED BY SETDRAWVOLUME ON AN EARLIER PASS. A LEFT
                // PRESS ON IT STARTS THE DRAG AND SETS THE VOLUME AT ONCE. USING THE EVENT KEEPS
                // THE LIST FROM SEEING IT AS A SCROLL DRAG.
                if (e.type == EventType.MouseDown && e.button == 0 && _volRect.Contains(e.mousePosition))
                { _volDrag = true; SetVolumeAt(e.mousePosition.x); e.Use(); }
                else if (_volDrag && e.type == EventType.MouseDrag) { SetVolumeAt(e.mousePosition.x); e.Use(); }
                else if (_volDrag && e.rawType == EventType.MouseUp)
                {
                    // RAWTYPE STILL REPORTS A MOUSE-UP THE GUI HAS MARKED AS USED OR IGNORED, SO
                    // THE DRAG ENDS EVEN WHEN THE BUTTON IS RELEASED OFF THE SLIDER.
                    _volDrag = false; e.Use();
                    // THE VOLUME CHANGES LIVE DURING THE DRAG BUT IS LOGGED ONLY ONCE, ON RELEASE.
                    // FOR EXAMPLE, A VOLUME OF 0.456 ROUNDS TO 46 AND PICKS SETPCT ENTRY 46.
                    HomeActivity.Add("VOLUME " + SetPct[Mathf.RoundToInt(HomeSettings.Volume * 100f)],
                                     HomeActivity.Kind.Info);
                }
            }

            float pad2 = 36f * s, rowH = 62f * s, miniH = 104f * s, gap = 8f * s;
            // A NEGATIVE _SETCONTENT MEANS NO HEIGHT HAS BEEN MEASURED YET. A LARGE GUESS OF 3600S
            // LETS THE LIST SCROLL UNTIL THE FIRST REPAINT STORES THE REAL HEIGHT.
            if (_setContent < 0f) _setContent = 3600f * s;
            _setList.Begin(outer, _setContent, s);

            // THE CONTENT WIDTH LEAVES 16S FOR THE SCROLLBAR WHEN THE LIST CAN SCROLL (MAX ABOVE
            // 1), OTHERWISE ONLY 4S.
            float iw = outer.width - (_setList.Max > 1f ? 16f * s : 4f * s);
            // Y2 IS THE NEXT ROW'S TOP INSIDE THE GROUP. IT STARTS AT MINUS THE SCROLL OFFSET, SO
            // ADDING _SETLIST.Y BACK GIVES A POSITION IN THE CONTENT THAT DOES NOT CHANGE WITH
            // SCROLLING.
            float y2 = -_setList.Y, vh = outer.height;
            GUI.BeginGroup(outer);
            // A PRESS THAT ENDS A DRAG-SCROLL MUST NOT ALSO CHANGE A SETTING. EVERY ACTION BELOW
            // IS GATED ON FIRE, BUT THE KEYS ARE STILL DRAWN.
            bool fire = !_setList.Dragging;
            // EACH SECTION'S CONTENT OFFSET IS SAVED FOR THE SECTION BUTTONS. FOR EXAMPLE, A
            // SECTION DRAWN AT Y2 250 WITH SCROLL 300 IS STORED AS 550.
            _secY[0] = y2 + _setList.Y;
            y2 = SetSection(P, s, y2, iw, pad2, SecNames[0], SecGlyphs[0]);
            // SETVIS SKIPS ROWS OUTSIDE THE VISIBLE HEIGHT. Y2 STILL ADVANCES AFTER EACH ROW, SO
            // THE ROWS BELOW KEEP THEIR PLACE.
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "SCREEN", _stScreenNote),
                    s, 2, 130f), SetScreenOpts, HomeSettings.FullScreen ? 1 : 0, s);
                // SETKEYS RETURNS A NEGATIVE INDEX WHEN NO KEY WAS PRESSED. KEY 1 MEANS FULL
                // SCREEN, AND THE CALL IS MADE ONLY WHEN THAT DIFFERS FROM THE CURRENT STATE.
                if (fire && i >= 0 && (i == 1) != HomeSettings.FullScreen)
                    HomeSettings.SetFullScreen(i == 1);
            }
            y2 += rowH + gap;
            if (SetVis(y2, miniH, vh))
            {
                int i = SetKeys(SetUnder(SetPlate(P, s, y2, iw, miniH, "THE WINDOW'S SIZE", _stSizeNote), s),
                                _stSizes, _stSizeCur, s);
                // THE INDEX IS BOUNDED BY _STSIZEW, SO A SIZE LABEL WITH NO MATCHING WIDTH DOES
                // NOTHING.
                if (fire && i >= 0 && i < _stSizeW.Length) HomeSettings.SetWindow(_stSizeW[i], _stSizeH[i]);
            }
            y2 += miniH + gap;
            if (SetVis(y2, rowH, vh))
            {
                Rect rr = SetPlate(P, s, y2, iw, rowH, "SMOOTH EDGES",
                                   HomeSettings.MsaaWorks
                                       ? "SOFTENS THE JAGGED EDGES OF THE CARDS. HIGHER WORKS THE GRAPHICS CARD HARDER."
                                       : "NOT AVAILABLE ON THIS PC.");
                // WITHOUT MSAA SUPPORT THE ROW SHOWS ONLY ITS NOTE, AND NO KEYS ARE OFFERED.
                if (HomeSettings.MsaaWorks)
                {
                    int i = SetKeys(SetRight(rr, s, 4, 70f), SetMsaaOpts, _stMsaaCur, s);
                    // _STMSAACUR IS THE INDEX INTO HOMESETTINGS.MSAASTEPS. IT IS UPDATED BEFORE
                    // THE CALL SO THE NEW KEY IS LIT ON THE NEXT PASS.
                    if (fire && i >= 0 && i != _stMsaaCur)
                    { _stMsaaCur = i; HomeSettings.SetMsaa(HomeSettings.MsaaSteps[i]); }
                }
            }
            y2 += rowH + gap;
            if (SetVis(y2, miniH, vh))
            {
                int i = SetKeys(SetUnder(SetPlate(P, s, y2, iw, miniH, "FRAME RATE", _stFpsNote), s),
                                _stFps, _stFpsCur, s);
                // THE INDEX MUST ALSO FALL INSIDE _STFPSVAL, THE TABLE OF RATES BEHIND THE _STFPS
                // LABELS.
                if (fire && i >= 0 && i != _stFpsCur && i < _stFpsVal.Length)
                { _stFpsCur = i; HomeSettings.SetFps(_stFpsVal[i]); }
            }
            y2 += miniH + gap;
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "TEXT SIZE",
                    "HOW BIG THE WORDS ARE - HERE AND IN THE VALE."), s, 4, 64f),
                    UIKit.TextSizeNames, _stText, s);
                if (fire && i >= 0 && i != _stText) { _stText = i; HomeSettings.SetTextSize(i); }
            }
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "CARD MOTION",
                    _stMotion == 0 ? "THE LIVE CARD TILTS, FLOATS AND SHINES AS YOU MOVE IT."
                                   : "THE LIVE CARD STAYS CALM AND STILL."), s, 2, 110f),
                    SetMotionOpts, _stMotion, s);
                if (fire && i >= 0 && i != _stMotion)
                {
                    _stMotion = i;
                    // KEY 0 TURNS CARD MOTION ON AND KEY 1 TURNS IT OFF. THE PLATE'S NOTE IS
                    // CHOSEN FROM _STMOTION ON THE NEXT PASS.
                    SysSheet.CardMotion = (i == 0);
                    HomeActivity.Add("CARD MOTION: " + SetMotionOpts[i], HomeActivity.Kind.Info);
                }
            }
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "THE BUTTONS IN THE VALE",
                                                  SetCareNotes[_stCare]), s, 3, 100f),
                                SetCareOpts, _stCare, s);
                if (fire && i >= 0 && i != _stCare)
                {
                    _stCare = i;
                    // THE CHOSEN INDEX IS PASSED TO SYSSHEET.CARESTYLE AS IT IS. SETCARENOTES IS
                    // INDEXED BY THE SAME VALUE FOR THE ROW'S NOTE.
                    SysSheet.CareStyle = i;
                    HomeActivity.Add("THE BUTTONS IN THE VALE: " + SetCareOpts[i], HomeActivity.Kind.Info);
                }
            }
            y2 += rowH + gap;

            _secY[1] = y2 + _setList.Y;
            y2 = SetSection(P, s, y2, iw, pad2, SecNames[1], SecGlyphs[1]);
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "SOUND",
                    HomeSettings.Muted ? "EVERYTHING IS SILENT. THE KEY AT THE TOP DOES THE SAME."
                                       : "THE KEY AT THE TOP MUTES IT TOO."), s, 2, 110f),
                    SetOnOff, HomeSettings.Muted ? 1 : 0, s);
                // KEY 1 IS MUTED, KEY 0 IS SOUND ON. THE SETTING AND THE LOG ENTRY CHANGE ONLY
                // WHEN THE PRESSED KEY DIFFERS FROM THE CURRENT STATE.
                if (fire && i >= 0 && (i == 1) != HomeSettings.Muted)
                { HomeSettings.SetMuted(i == 1); HomeActivity.Add(i == 1 ? "SOUND MUTED" : "SOUND ON", HomeActivity.Kind.Info); }
            }
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
            {
                Rect rr = SetPlate(P, s, y2, iw, rowH, "VOLUME", "THE WHOLE APP - SLIDE IT.");
                // SETDRAWVOLUME IS GIVEN OUTER AS WELL AS THE ROW'S RECT.
                SetDrawVolume(P, s, rr, outer);
            }
            else _volRect = new Rect();
            y2 += rowH + gap;
            if (SetVis(y2, miniH, vh))
            {
                int i = SetKeys(SetUnder(SetPlate(P, s, y2, iw, miniH, "MUSIC", "THE BACKGROUND MUSIC."), s),
                                SetMusicOpts, _stMusic, s);
                if (fire && i >= 0 && i != _stMusic) { _stMusic = i; StMusic(i); }
            }
            y2 += miniH + gap;
            if (SetVis(y2, miniH, vh))
            {
                int i = SetKeys(SetUnder(SetPlate(P, s, y2, iw, miniH, "EFFECTS",
                                  "REWARDS, NEW BUDDIES AND THE LITTLE SOUNDS. OFF SILENCES EVERY EFFECT."), s),
                                SoundPrefs.STEP_NAMES, _stFx, s);
                if (fire && i >= 0 && i != _stFx) { _stFx = i; StEffects(i); }
            }
            y2 += miniH + gap;
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "BUTTONS", "THE CLICKS OF BUTTONS AND MENUS."), s, 5, 62f),
                                SoundPrefs.STEP_NAMES, _stUi, s);
                // THE FIRST ARGUMENT TO STBUS PICKS THE SOUND BUS: 0 HERE, 3 FOR THE VALE AND 4
                // FOR WIND AND WATER. THE STRING IS THE NAME USED FOR THAT BUS.
                if (fire && i >= 0 && i != _stUi) { _stUi = i; StBus(0, i, "BUTTONS"); }
            }
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "THE VALE", "YOUR BUDDIES' SOUNDS IN THE VALE."), s, 5, 62f),
                                SoundPrefs.STEP_NAMES, _stVale, s);
                if (fire && i >= 0 && i != _stVale) { _stVale = i; StBus(3, i, "THE VALE'S SOUNDS"); }
            }
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "WIND AND WATER", "WIND, RAIN AND WATER IN THE VALE."), s, 5, 62f),
                                SoundPrefs.STEP_NAMES, _stAmb, s);
                if (fire && i >= 0 && i != _stAmb) { _stAmb = i; StBus(4, i, "WIND AND WATER"); }
            }
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "VOICES", "YOUR BUDDIES' VOICES."), s, 5, 80f),
                                SetVoiceOpts, _stVoice, s);
                if (fire && i >= 0 && i != _stVoice)
                { _stVoice = i; StVoices(i); _readAt = -10f; }
            }
            y2 += rowH + gap;
            // THE TALK ROW EXISTS ONLY WHILE A VOICE OPTION ABOVE 0 IS CHOSEN.
            if (_stVoice > 0 && SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "HOW MUCH THEY TALK",
                    _stTalk == 0 ? "YOUR BUDDIES CHATTER ALL THE TIME." : "YOUR BUDDIES TALK WHEN YOU PLAY WITH THEM."), s, 2, 150f),
                    SetTalkOpts, _stTalk, s);
                if (fire && i >= 0 && i != _stTalk)
                {
                    _stTalk = i; SysSheet.VoiceMode = i;
                    HomeActivity.Add("THEY TALK " + SetTalkOpts[i], HomeActivity.Kind.Info);
                }
            }
            // THE ROW'S SPACE IS ADDED WHETHER OR NOT IT WAS ON SCREEN, BUT ONLY WHILE VOICES ARE
            // ON. WITH VOICES OFF, THE ROWS BELOW CLOSE UP.
            if (_stVoice > 0) y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "WHEN ANOTHER WINDOW IS IN FRONT",
                    HomeSettings.QuietBehind ? "THE HOME VALE GOES QUIET, AND SPEAKS AGAIN WHEN YOU COME BACK."
                                             : "THE SOUND PLAYS ON BEHIND YOUR OTHER WINDOWS."), s, 2, 130f),
                    SetBehind, HomeSettings.QuietBehind ? 0 : 1, s);
                // THIS ROW IS MAPPED THE OTHER WAY ROUND: KEY 0 IS QUIET BEHIND OTHER WINDOWS AND
                // KEY 1 PLAYS ON.
                if (fire && i >= 0 && (i == 0) != HomeSettings.QuietBehind)
                { HomeSettings.SetQuietBehind(i == 0); HomeActivity.Add(
                    i == 0 ? "QUIET WHEN ANOTHER WINDOW IS IN FRONT" : "THE SOUND PLAYS ON BEHIND OTHER WINDOWS",
                    HomeActivity.Kind.Info); }
            }
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
            {
                int i = SetKeys(SetRight(SetPlate(P, s, y2, iw, rowH, "AUDIO QUALITY",
                    _stQual == 0 ? "THE BEST SOUND. A CHANGE WORKS AFTER A RESTART."
                                 : "LIGHTER SOUND FOR AN OLDER PC. A CHANGE WORKS AFTER A RESTART."), s, 2, 90f),
                    SetQualOpts, _stQual, s);
                if (fire && i >= 0 && i != _stQual)
                {
                    // KEY 0 IS HIGH QUALITY. THE PREFERENCE IS STORED AT ONCE, BUT THE NOTES SAY
                    // IT TAKES EFFECT ONLY AFTER A RESTART.
                    _stQual = i; SoundPrefs.HighQuality = i == 0; SysSheet.Bump();
                    HomeActivity.Add("AUDIO QUALITY " + SetQualOpts[i] + " - AFTER A RESTART", HomeActivity.Kind.Info);
                }
            }
            y2 += rowH + gap;

            _secY[2] = y2 + _setList.Y;
            y2 = SetSection(P, s, y2, iw, pad2, SecNames[2], SecGlyphs[2]);
            // THE LOOK SECTION IS DRAWN BY DRAWLOOK, WHICH IS GIVEN THE DRAG STATE AND RETURNS THE
            // NEXT Y.
            y2 = DrawLook(y2, iw, vh, _setList.Dragging);
            y2 += gap;

            _secY[3] = y2 + _setList.Y;
            y2 = SetSection(P, s, y2, iw, pad2, SecNames[3], SecGlyphs[3]);
            // FITBUTTON IS CALLED BEFORE FIRE IS TESTED, SO THE BUTTON IS DRAWN AND TAKES ITS
            // CLICK EVEN DURING A DRAG. PUTTING FIRE FIRST WOULD SKIP DRAWING IT.
            if (SetVis(y2, rowH, vh) && UIKit.FitButton(SetRight(
                SetPlate(P, s, y2, iw, rowH, "THE CODEX", _stCodex, P.Gold), s, 1, 230f),
                "OPEN THE CODEX", UIKit.BtnPri) && fire)
                OpenCodex(null);
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh) && UIKit.FitButton(SetRight(
                SetPlate(P, s, y2, iw, rowH, "THE GUIDE", "HOW THE HOME VALE WORKS, STEP BY STEP."),
                s, 1, 230f), "OPEN THE GUIDE", UIKit.Btn) && fire)
                Go(Page.Help);
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh) && UIKit.FitButton(SetRight(
                SetPlate(P, s, y2, iw, rowH, "PRIVACY", "WHAT WE KEEP AND HOW TO DELETE IT."),
                s, 1, 230f), "READ", UIKit.Btn) && fire)
                OpenCodex("privacy");

            y2 += rowH + gap;

            _secY[4] = y2 + _setList.Y;
            y2 = SetSection(P, s, y2, iw, pad2, SecNames[4], SecGlyphs[4]);
            if (SetVis(y2, rowH, vh) && UIKit.FitButton(SetRight(
                SetPlate(P, s, y2, iw, rowH, _stAcc, _stAccNote), s, 1, 230f), "OPEN YOUR ACCOUNT",
                UIKit.Btn) && fire)
                OpenAccount();
            y2 += rowH + gap;

            _secY[5] = y2 + _setList.Y;
            y2 = SetSection(P, s, y2, iw, pad2, SecNames[5], SecGlyphs[5]);
            if (SetVis(y2, rowH, vh))
            {
                if (UIKit.FitButton(SetRight(
                    SetPlate(P, s, y2, iw, rowH, _stVersion, "IS THERE A NEWER ONE? THE APP CAN FETCH IT ITSELF."),
                    s, 1, 230f), "CHECK FOR UPDATES", UIKit.Btn) && fire)
                {
                    // _SHOWUPDATE IS SET BEFORE THE CHECK STARTS. WHILE IT IS SET, UPDATEHELPPAGE
                    // IGNORES THE KEYBOARD.
                    _showUpdate = true;
                    UpdateCheck.Check();
                }
            }
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
            {
                Rect rr = SetPlate(P, s, y2, iw, rowH, "YOUR SAVE", _stSave,
                                   _stSaveOk ? P.Dim : P.Gold);
                // THE FOLDER BUTTON IS OFFERED ONLY WHEN _STSAVEOK IS TRUE. OTHERWISE THE NOTE IS
                // SHOWN IN GOLD AND THERE IS NO BUTTON.
                if (_stSaveOk && UIKit.FitButton(SetRight(rr, s, 1, 230f), "OPEN THE FOLDER",
                                                 UIKit.Btn) && fire)
                    SetOpenSave();
            }
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
                SetPlate(P, s, y2, iw, rowH, "IT KEEPS RUNNING",
                    "MINIMISE IT AND YOUR BUDDIES LIVE ON. CLOSE THE WINDOW TO STOP IT - THE VALE CATCHES UP NEXT TIME.");
            y2 += rowH + gap;

            _secY[6] = y2 + _setList.Y;
            y2 = SetSection(P, s, y2, iw, pad2, SecNames[6], SecGlyphs[6]);
            if (SetVis(y2, rowH, vh))
                SetPlate(P, s, y2, iw, rowH, "A.R.C.H.I.V.E. HOME VALE",
                    "THE HOME FOR YOUR BUDDIES ON THIS PC - THE COMPANION TO THE A.R.C.H.I.V.E pixels UPLINK ON YOUR PHONE.");
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
                SetPlate(P, s, y2, iw, rowH, "ONE BUDDY, ONE PLACE",
                    "A BUDDY LIVES HERE OR ON YOUR PHONE, NEVER BOTH. MOVING IT NEVER COPIES IT.");
            y2 += rowH + gap;
            if (SetVis(y2, rowH, vh))
            {
                var rr = SetPlate(P, s, y2, iw, rowH, "SUPPORT THE ARCHIVE", "DONATE SAFELY - THE PAGE OPENS IN YOUR BROWSER.");
                // THE SUPPORT PAGE IS HANDED TO LINKS.OPEN TO BE OPENED IN THE BROWSER.
                if (UIKit.FitButton(SetRight(rr, s, 1, 230f), "OPEN", UIKit.Btn) && fire)
                    Links.Open("https://donate.example/support", "the support page");
            }
            y2 += rowH + gap;

            GUI.EndGroup();
            // TURNS Y2 BACK INTO A CONTENT HEIGHT AND ADDS A 16S MARGIN AT THE BOTTOM.
            float contentH = y2 + _setList.Y + 16f * s;
            // THE HEIGHT IS STORED ONLY ON REPAINT, SO THE SCROLL EXTENT CHANGES ONCE PER DRAWN
            // FRAME RATHER THAN BETWEEN THE EVENTS OF ONE FRAME.
            if (e.type == EventType.Repaint) _setContent = contentH;
            _setList.End(outer, _setContent, s);
        }

        // ================================ THE GUIDE === #H3

#region 3: the guide

        private void StartHelpPage()
        {
            // THE GUIDE ALWAYS STARTS AT STEP 0. IT OPENS BY ITSELF ONLY WHEN
            // UIKLAYOUT.KB(UISCHEMA.HOMEOSON) HOLDS AND GUIDESEENPREF IS NOT YET 1.
            _helpAt = 0;
            if (!UiLayout.KB(UiSchema.HomeOsOn)) return;
            if (PlayerPrefs.GetInt(GuideSeenPref, 0) == 1) return;
            // _HELPFIRST MARKS THE FIRST-RUN GUIDE. IT TURNS THE CLOSING BUTTONS INTO "START".
            _helpFirst = true;
            Go(Page.Help);
        }

        private void UpdateHelpPage()
        {
            // IF THE FIRST-RUN GUIDE WAS LEFT SOME OTHER WAY, FOR EXAMPLE BY ANOTHER PAGE BUTTON,
            // GUIDESEEN IS STILL CALLED.
            if (_helpFirst && _page != Page.Help) GuideSeen();
            // KEYS TURN THE GUIDE'S STEPS ONLY WHILE IT IS THE PAGE SHOWN, NO ACCOUNT, LINK OR
            // UPDATE OVERLAY IS OPEN, AND NO SCENE CHANGE IS PENDING.
            if (_page != Page.Help || _showAccount || _showLink || _showUpdate || _goScene != null) return;
            var k = Keyboard.current;
            // KEYBOARD.CURRENT IS NULL WHEN NO KEYBOARD IS CONNECTED.
            if (k == null) return;
            bool next = k.rightArrowKey.wasPressedThisFrame || k.pageDownKey.wasPressedThisFrame;
            bool back = k.leftArrowKey.wasPressedThisFrame || k.pageUpKey.wasPressedThisFrame;
            bool enter = k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame;
            // IF SEVERAL KEYS ARE PRESSED IN ONE FRAME, NEXT WINS OVER BACK AND BACK WINS OVER
            // ENTER. ENTER ON THE LAST STEP FINISHES THE GUIDE INSTEAD OF TURNING.
            if (next) HelpTurn(1);
            else if (back) HelpTurn(-1);
            else if (enter)
            {
                if (_helpAt >= HelpTitles.Length - 1) GuideDone();
                else HelpTurn(1);
            }
        }

        /// <summary>
        /// THE GUIDE HAS NOTHING TO READ OR RELEASE. THESE EMPTY METHODS FILL ITS PLACE IN
        /// READPAGES AND RELEASEPAGES.
        /// </summary>
        private void ReadHelpPage() { }
        private void ReleaseHelpPage() { }

        /// <summary>
        /// DRAWS THE GUIDE AS A TOPIC LIST, A PICTURE, SCROLLING BULLET TEXT AND FIXED BACK, NEXT
        /// AND DOT NAVIGATION. _HELPAT CAN CHANGE PART WAY THROUGH, SO NOW IS UPDATED WITH IT.
        /// </summary>
        private void DrawHelpPage(Palette P, float s, Rect r, ref bool drawn)
        {
            drawn = true;
            var e = Event.current;
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(r, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, 14f, 2f, 0f, 3f);

            var title = _oTitle ?? _h2;
            var small = _oSmall ?? _s;
            var body = _b;
            float pad = 14f * s, gap = 10f * s, btnH = 42f * s;
            int reals = HelpTitles.Length;
            // THE STEP IS CLAMPED SO AN OUT-OF-RANGE _HELPAT CANNOT INDEX PAST THE HELP TABLES.
            int now = Mathf.Clamp(_helpAt, 0, reals - 1);

            // AT 1920 THE WHOLE GUIDE IS ON THE SCREEN AT ONCE, LIKE THE CODEX AND ACCOUNT PAGES.
            // THE TOPIC LIST MOVES TO A SIDE COLUMN AND THE STEP SHOWS BESIDE IT - NO PAGING.
            bool wide = r.width > 820f * s;
            // THE LIST COLUMN IS 270S OR 28% OF THE WIDTH, WHICHEVER IS SMALLER. FOR EXAMPLE, A
            // 1600-WIDE PANEL AT SCALE 1 GETS 270.
            float listW = wide ? Mathf.Min(270f * s, r.width * 0.28f) : 0f;
            if (wide)
            {
                var col = new Rect(r.x + pad, r.y + pad, listW, r.height - 2f * pad);
                Tx(new Rect(col.x, col.y, col.width, UIKit.LineH(title)), "THE GUIDE", title, P.Ink);
                var la = new Rect(col.x, col.y + UIKit.LineH(title) + 8f * s,
                                  col.width, col.height - UIKit.LineH(title) - 8f * s);
                float leaf = 40f * s, gv = 6f * s, ltotal = reals * (leaf + gv);
                _helpTocList.Begin(la, ltotal, s);
                GUI.BeginGroup(la);
                for (int i = 0; i < reals; i++)
                {
                    // EACH TOPIC TAKES 46S. ROWS WHOLLY ABOVE OR BELOW THE LIST AREA ARE SKIPPED.
                    float ty = i * (leaf + gv) - _helpTocList.Y;
                    if (ty + leaf < 0f || ty > la.height) continue;
                    if (UIKit.FitButton(new Rect(0f, ty, la.width - (_helpTocList.Max > 1f ? 14f * s : 0f), leaf),
                        HelpToc[i], i == now ? UIKit.BtnPri : UIKit.Btn) && !_helpTocList.Dragging && i != now)
                    {
                        // A TOPIC PICKED FROM THE LIST RESETS THE BODY SCROLL. SETTING NOW AS WELL
                        // MEANS THE REST OF THIS PASS DRAWS THE NEW STEP.
                        _helpAt = i; _helpBody.Y = 0f; now = i;
                    }
                }
                GUI.EndGroup();
                _helpTocList.End(la, ltotal, s);
            }

            float bx = r.x + pad + (wide ? listW + gap * 1.5f : 0f);
            var panel = new Rect(bx, r.y + pad, r.width - 2f * pad - (wide ? listW + gap * 1.5f : 0f), r.height - 2f * pad);
            if (e.type == EventType.Repaint)
                UIKit.DrawPanel(panel, new Color(0.04f, 0.07f, 0.13f, 0.92f), P.Line, 14f, 1.6f, 0f, 0f);
            float inW = panel.x + pad, w = panel.width - 2f * pad;

            float navTop = panel.y + 10f * s;
            float pillH = UIKit.LineH(small), capH = UIKit.LineH(_h2);
            float backW = Mathf.Min(200f * s, w * 0.34f);
            if (UIKit.FitButton(new Rect(panel.xMax - pad - backW, navTop, backW, 38f * s),
                _helpFirst ? "START" : "BACK TO HOME", _helpFirst ? UIKit.BtnPri : UIKit.Btn))
            { GuideDone(); return; }
            Tx(new Rect(inW, navTop, w - backW - gap, pillH), HelpStep[now], small, P.Teal);
            Tx(new Rect(inW, navTop + pillH + 2f * s, w - backW - gap, capH), HelpTitles[now], _h2, P.Ink);
            // THE HEADING BLOCK IS AT LEAST AS TALL AS THE 38S BUTTON BESIDE IT.
            float y = navTop + Mathf.Max(38f * s, pillH + capH + 4f * s) + gap;

            // THE PICTURE TAKES 32% OF THE PANEL, KEPT BETWEEN 96S AND 210S. FOR EXAMPLE, A
            // 500-HIGH PANEL AT SCALE 1 GETS 160, AND A 1000-HIGH ONE IS CAPPED AT 210.
            float pict = Mathf.Clamp(panel.height * 0.32f, 96f * s, 210f * s);
            var ax = new Rect(inW, y, w, pict);
            if (e.type == EventType.Repaint)
            {
                UIKit.DrawPanel(ax, new Color(P.Deep.r, P.Deep.g, P.Deep.b, 0.6f),
                                new Color(P.Border.r, P.Border.g, P.Border.b, 0.6f), 12f, 1.2f, 0f, 0f);
                HelpPicture(P, s, ax, now);
            }
            y += pict + gap;

            // WHATEVER IS LEFT BELOW THE STEP IS THE SCROLLING PART. THE BACK BUTTON IS SEPARATE
            // AND FIXED, SO A LONG STEP NEVER PUSHES IT OFF THE WINDOW.
            float navY = panel.yMax - 10f * s - btnH;
            float litH = btnH + 8f * s;
            // THE BODY GETS WHATEVER HEIGHT IS LEFT BETWEEN THE PICTURE AND THE BUTTON STRIP. IT
            // IS SKIPPED ENTIRELY WHEN THAT IS 20S OR LESS.
            var bodyArea = new Rect(inW, y, w, panel.yMax - 10f * s - litH - y);
            if (bodyArea.height > 20f * s)
            {
                float inner = bodyArea.width - 34f * s;

                // THE HEIGHTS ARE MEASURED ONCE PER TOPIC AND CACHED. CALLING TXH ON EVERY LINE OF
                // EVERY FRAME IS THE TEXT WRAPPER WORKING HARDER ON A SCREEN THAT ADDS NOTHING.
                string[] lines = HelpBody[now];
                float how = UIKit.Scale * UIKit.TextScale;       // SO IT REMEASURES WHEN TEXT SIZE CHANGES
                // THE CACHED HEIGHTS ARE RECOMPUTED WHEN THE TOPIC, THE SCALE, THE TEXT SIZE OR
                // THE WRAP WIDTH CHANGES. WIDTH CHANGES OF HALF A PIXEL OR LESS ARE IGNORED.
                if (_helpHFor != now || Mathf.Abs(_helpHK - how) > 0.0001f
                    || Mathf.Abs(_helpHW - inner) > 0.5f)
                {
                    _helpHFor = now; _helpHK = how; _helpHW = inner; _helpHTotal = 0f;
                    // LINES BEYOND THE LENGTH OF _HELPLINEH ARE NEITHER MEASURED NOR DRAWN. EACH
                    // LINE ADDS 8S OF SPACING TO THE TOTAL.
                    for (int i = 0; i < lines.Length && i < _helpLineH.Length; i++)
                    { _helpLineH[i] = UIKit.TextHRaw(body, lines[i], inner); _helpHTotal += _helpLineH[i] + 8f * s; }
                }
                _helpBody.Begin(bodyArea, _helpHTotal, s);
                GUI.BeginGroup(bodyArea);
                float by = -_helpBody.Y;
                for (int i = 0; i < lines.Length && i < _helpLineH.Length; i++)
                {
                    var line = lines[i];
                    float lh = _helpLineH[i];
                    // ONLY LINES THAT OVERLAP THE VISIBLE AREA ARE PAINTED, AND ONLY ON REPAINT.
                    // BY ADVANCES FOR EVERY LINE SO THE LATER ONES KEEP THEIR PLACE.
                    if (by + lh >= 0f && by <= bodyArea.height && e.type == EventType.Repaint)
                    {
                        GUI.DrawTexture(new Rect(4f * s, by + 6f * s, 9f * s, 9f * s),
                                         UIKit.Disc(P.Teal, P.Teal, 0.01f));
                        Tx(new Rect(22f * s, by, inner, lh), line, body, P.Ink);
                    }
                    by += lh + 8f * s;
                }
                GUI.EndGroup();
                _helpBody.End(bodyArea, _helpHTotal, s);
            }

            float navY2 = navY, half = Mathf.Min(170f * s, w * 0.3f);
            // NO BACK BUTTON IS SHOWN ON THE FIRST STEP.
            if (now > 0 && UIKit.FitButton(new Rect(inW, navY2, half, btnH), "< BACK", UIKit.Btn))
                HelpTurn(-1);

            bool last = now >= reals - 1;
            // ON THE LAST STEP THE NEXT BUTTON BECOMES "START" ON A FIRST RUN AND "DONE"
            // OTHERWISE, AND IT CLOSES THE GUIDE.
            if (UIKit.FitButton(new Rect(inW + w - half, navY2, half, btnH),
                last ? (_helpFirst ? "START" : "DONE") : "NEXT >", UIKit.BtnPri))
            { if (last) { GuideDone(); return; } HelpTurn(1); }

            float dot = 12f * s, dgap = 10f * s;
            // CENTRES THE ROW OF DOTS. FOR EXAMPLE, SIX STEPS AT SCALE 1 SPAN 6×12 + 5×10 = 122,
            // SO THE ROW STARTS 61 LEFT OF CENTRE.
            float dx = inW + w / 2f - (reals * dot + (reals - 1) * dgap) / 2f;
            float dy = navY2 + btnH / 2f - dot / 2f;
            for (int i = 0; i < reals; i++)
            {
                var rr = new Rect(dx + i * (dot + dgap), dy, dot, dot);
                if (e.type == EventType.Repaint)
                    GUI.DrawTexture(rr, i == now ? UIKit.Disc(P.Teal, P.Teal, 0.01f)
                                                 : UIKit.Disc(P.Deep, P.Line, 0.2f));
                // THE 12PX DOT IS MADE GENEROUSLY CLICKABLE.
                if (i != now && UIKit.Button(new Rect(rr.x - 4f * s, rr.y - 8f * s,
                    dot + 8f * s, dot + 16f * s), "", GUIStyle.none))
                { _helpAt = i; _helpBody.Y = 0f; }
            }
        }

#endregion

        /// <summary>
        /// STARTS THE ITEMS, SETTINGS AND HELP PAGES IN THAT ORDER. STARTHELPPAGE COMES LAST
        /// BECAUSE IT MAY SWITCH STRAIGHT TO THE GUIDE.
        /// </summary>
        private void StartPages()
        {
            StartItemsPage();
            StartSettingsPage();
            StartHelpPage();
        }

        /// <summary>
        /// UPDATES ALL THREE PAGES EVERY FRAME, WHICHEVER PAGE IS SHOWN. UPDATEHELPPAGE CHECKS FOR
        /// ITSELF WHETHER IT IS ACTIVE.
        /// </summary>
        private void UpdatePages()
        {
            UpdateItemsPage();
            UpdateSettingsPage();
            UpdateHelpPage();
        }

        private void ReleasePages()
        {
            ReleaseItemsPage();
            ReleaseSettingsPage();
            ReleaseHelpPage();
        }

        /// <summary>
        /// ONLY THE PAGE NAMED BY _PAGE IS READ.
        /// </summary>
        private void ReadPages()
        {
            switch (_page)
            {
                case Page.Buddies: ReadBuddiesPage(); break;
                case Page.Vales: ReadValesPage(); break;
                case Page.Items: ReadItemsPage(); break;
                case Page.Settings: ReadSettingsPage(); break;
                case Page.Help: ReadHelpPage(); break;
            }
        }

        private void DrawPage(Palette P, float s, Rect r)
        {
            // EACH PAGE'S DRAW METHOD SETS DRAWN. IF IT STAYS FALSE, A PLAIN PANEL WITH THE PAGE'S
            // NAME IS DRAWN IN ITS PLACE.
            bool drawn = false;
            switch (_page)
            {
                case Page.Buddies: DrawBuddiesPage(P, s, r, ref drawn); break;
                case Page.Vales: DrawValesPage(P, s, r, ref drawn); break;
                case Page.Items: DrawItemsPage(P, s, r, ref drawn); break;
                case Page.Settings: DrawSettingsPage(P, s, r, ref drawn); break;
                case Page.Help: DrawHelpPage(P, s, r, ref drawn); break;
            }
            if (drawn) return;

            if (Event.current.type == EventType.Repaint)
                UIKit.DrawPanel(r, Color.Lerp(P.Surface, P.Deep, 0.35f), P.Border, 14f, 2f, 0f, 3f);
            Tx(new Rect(r.x + 14f * s, r.y + 10f * s, r.width - 28f * s, 30f * s),
               PageNames[(int)_page] + "  -  THIS PAGE IS NOT BUILT YET", _oTitle ?? _h2, P.Dim);
        }

        /// <summary>
        /// BUILDS 101 LABELS, ONE FOR EACH WHOLE PERCENT FROM 0 TO 100. FOR EXAMPLE, INDEX 46 HOLDS
        /// "46%".
        /// </summary>
        private static string[] MakePct()
        {
            var pct = new string[101];
            for (int i = 0; i <= 100; i++) pct[i] = i.ToString() + "%";
            return pct;
        }

    }
}
