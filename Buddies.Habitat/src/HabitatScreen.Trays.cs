using UnityEngine;
using Buddies.UI;
using Buddies.Habitat.Live;
using Buddies.UI.Kit;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen
    {
        // ============ SPEAK: one sentence teaches them (2.92, grading rule 10) ============

        private float GiveTrayH(float w)
        {
            float s = UIKit.Scale;
            return 9 * s + TrayHead() + 56 * s
                 + Mathf.Max(18 * s, UIKit.LineH(UIKit.Small) + 2 * s)        // the line under the tabs
                 + Mathf.Max(MEET_S * s, GiveFootH(UIKit.Small, w - GLYPH_DP * s))
                 + 29 * s + 8 * s + BlueprintsH();
        }

        // The GIVE footer wraps over one of THREE texts (home role / nothing left / plenty), and the
        // tray's width changes at runtime, so its height can never be a literal that a long string
        // outgrows. Height is the tallest WrapH answer of the three at the current width; the measure
        // is cached and only redone when the width or the font size moves (2.94).
        private static float GiveFootH(GUIStyle st, float w)
        {
            // The key is only width and font size, because the three footer texts are constants. A
            // tray widening from 300 to 320 forces one re-measure, and every later frame at 320
            // reuses _gfH.
            if (w != _gfW || st.fontSize != _gfF)
            {
                _gfW = w; _gfF = st.fontSize;
                // Taking the tallest of the three keeps the footer's height fixed whichever text
                // is showing, so the blueprints below it do not jump when the stock changes.
                _gfH = Mathf.Max(WrapH(st, GIVE_FOOT, w),
                                 Mathf.Max(WrapH(st, GIVE_FOOT_EMPTY, w),
                                           WrapH(st, GIVE_FOOT_EMPTY_HOME, w)));
            }
            return _gfH;
        }

        private void SpeakTray(Rect r, ValeRunner.Resident res, ResidentView v)
        {
            var pal = ArchiveTheme.P;
            float s = UIKit.Scale;
            UIKit.DrawPanel(r, A(pal.Surface, 0.94f), pal.Teal, UiSchema.ValeTray, GUIDE_ORBIT_MIN, 2.5f, 0, 3);
            Ui(r);

            float hf = UIKit.LineH(UIKit.H2), sm = UIKit.LineH(UIKit.Small), b = BtnH(UIKit.Btn, 32f);
            float x = r.x + 14 * s, w = r.width - GLYPH_DP * s, y = r.y + 9 * s;
            GUI.DrawTexture(new Rect(x, y + (hf - 20 * s) / 2, 20 * s, 20 * s), ValeGlyphs.Get("word"));
            FitLine(new Rect(x + 26 * s, y, w - 70 * s, hf), "SPEAK  -  say anything to " + FirstWord(res.Shown),
                    UIKit.Colored(UIKit.H2, pal.Teal));
            if (UIKit.IconButton(new Rect(r.xMax - 42 * s, r.y + 6 * s, 32 * s, 32 * s), "check", pal.Ink))
            {
                _sheet = Sheet.None;
                ValeFeel.Sheet();
                return;
            }
            y += TrayHead();

            // the words they know, refreshed every two seconds or when the selection changes. The chips
            // SHOW the words they know; tapping one speaks that word to them. A bright chip is a word
            // THEY USE; a dim one is one they have only been taught (2.92).
            if (_wordsFor != _sel || Time.unscaledTime - _wordsT > 2f)
            {
                RefreshWords(res); _wordsFor = _sel; _wordsT = Time.unscaledTime;
            }
            int tap = RoloChips(new Rect(r.x + 6 * s, y, r.width - GUIDE_ORBIT_MIN * s, 44 * s), _roloSpeak, _words, null, _wordBright, 36 * s, _wordIds);
            if (tap >= 0) SpeakTo(res, v, _words[tap]);
            y += 48 * s;
            bool anyKnown = _wordBright.Contains(true);
            FitLine(new Rect(x, y, w, sm),
                    anyKnown ? "the bright chips are words they have heard -- speak, and they learn" : "no words yet -- speak, and they will learn",
                    UIKit.Colored(UIKit.Small, pal.Dim));
            y += Mathf.Max(CON_GRAB * s, sm + 6 * s);

            float gap = 8 * s, inner = w - 2 * gap;
            float wType = inner * 0.42f, wPet = inner * 0.22f, wGood = inner - wType - wPet;
            // Where the platform has a touch-screen keyboard, a button opens the system keyboard and the
            // typed text is spoken once it is done; a cancelled keyboard is simply dropped. Editor / PC
            // has no system keyboard and keeps the text field with its SAY button.
            if (TouchScreenKeyboard.isSupported)
            {
                if (UIKit.FitButton(new Rect(x, y, wType, b), "TYPE A WORD...", UIKit.Btn))
                {
                    _kb = TouchScreenKeyboard.Open("", TouchScreenKeyboardType.Default,
                                                   false, false, false, false, "a word, or a whole sentence");
                    ValeFeel.Chip();
                }
                // The keyboard is polled every frame. _kb is cleared before SpeakTo, so a finished
                // keyboard is spoken exactly once.
                if (_kb != null && _kb.status == TouchScreenKeyboard.Status.Done)
                {
                    var word = _kb.text; _kb = null;
                    if (!string.IsNullOrEmpty(word)) SpeakTo(res, v, word);
                }
                else if (_kb != null && _kb.status != TouchScreenKeyboard.Status.Visible) _kb = null; // cancelled
            }
            else
            {
                float sayW = 52 * s;
                // The field is capped at 60 characters. A null _typed is shown as empty.
                _typed = GUI.TextField(new Rect(x, y, wType - sayW - 4 * s, b), _typed ?? "", 60, UIKit.Field);
                var sayR = new Rect(x + wType - sayW, y, sayW, b);
                if (UIKit.FitButton(sayR, "SAY", UIKit.BtnPri) && !string.IsNullOrEmpty(_typed))
                { SpeakTo(res, v, _typed); _typed = ""; }
                if (!string.IsNullOrEmpty(_typed)) Plain.Act(sayR, 1f); // 2.90: nothing to speak is not ready
            }
            if (UIKit.FitButton(new Rect(x + wType + gap, y, wPet, b), "PET", UIKit.Btn)) PetOnce(res, v);
            if (UIKit.FitButton(new Rect(x + wType + wPet + 2 * gap, y, wGood, b), "GOOD BUDDY", UIKit.BtnPri)) PraiseOnce(res, v);
        }

        // Shared by both keyboards: ONE speak call and ONE show block, so a word spoken on a phone and a
        // word spoken on the desk behave identically.
        private void SpeakTo(ValeRunner.Resident res, ResidentView v, string text)
        {
            if (res == null || string.IsNullOrEmpty(text)) return;
            // up to four words make "a sentence" here; the rest is dropped.
            var parts = text.Trim().ToLowerInvariant().Split(new[] { ' ', ',', '.', '!', '?' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Text made only of spaces or punctuation splits to nothing and is not spoken.
            if (parts.Length == 0) return;
            // With the example above, cut is "hello there friend how". A single word is sent
            // unchanged.
            string cut = string.Join(" ", parts, 0, System.Math.Min(4, parts.Length));
            // Only the first word is passed to the guide mark, and only when they heard it.
            string first = parts[0];
            // The callback gets how much they heard; zero or less shows the "did not catch that"
            // bubble and the refusal feel.
            _run.Say(res, cut, heard =>
            {
                if (heard > 0) { Guide.Mark("vale.say.ok", first); }
                else { Bubble(v, "(they did not catch that)", BubbleWarn); ValeFeel.Refuse(); Guide.Mark("vale.say.no"); }
            });
            // The "you:" bubble is shown at once, without waiting for the answer, so the player's
            // line always appears before any reply bubble.
            Bubble(v, "you: " + cut, BubbleYou);
            ValeFeel.Speak();
        }

        private void PetOnce(ValeRunner.Resident res, ResidentView v)
        {
            // The flash and the resident index are set before the pet is answered, so the flash
            // plays even if the pet is refused.
            _petFlash = 1f; _petWho = _run.IndexOf(res);
            ValeFeel.PatStroke();     // every pat is a stroke; the stop gets the settled pat (2.70b)
            _run.Pet(res, ok =>
            {
                if (ok) { v.Expr.Play("love", 3); _fx.Hearts(v.Head + Vector3.up * 0.5f, 4); }
                else { Bubble(v, "(they are still feeling the last one)", BubbleDim); v.Cue(ValeCue.PetRefused); }
                if (Guide.On) GuidePetAnswer(ok, false);
            });
        }
        private void PraiseOnce(ValeRunner.Resident res, ResidentView v)
        {
            ValeFeel.Praise();
            _run.Praise(res, ok =>
            {
                if (ok) { v.Expr.Play("jump", 3); v.Cue(ValeCue.Praised); _fx.Sparkles(v.Head + Vector3.up * 0.4f, TouchFx.GOLD, 14, LIFT_OUT); Bubble(v, "* you praise them *", BubbleGold); }
                else Bubble(v, "(one kind word at a time)", BubbleDim);
                Guide.Mark(ok ? "vale.praise.ok" : "vale.praise.no");
            });
        }

        // ============ GIVE: from YOUR pod, not the machine (2.92) ============

        // Ids parallel to Provisions.ALL: only the berry's chip carries an id ("vale.chip.berry"),
        // every other chip gets null.
        private static string[] MakeGiveIds()
        {
            var ids = new string[Provisions.ALL.Length];
            for (int i = 0; i < ids.Length; i++) ids[i] = Provisions.ALL[i].Id == "berry" ? "vale.chip.berry" : null;
            return ids;
        }
        private void GiveTray(Rect r, ValeRunner.Resident res)
        {
            var pal = ArchiveTheme.P;
            float s = UIKit.Scale;
            UIKit.DrawPanel(r, A(pal.Surface, 0.94f), pal.Gold, UiSchema.ValeTray, GUIDE_ORBIT_MIN, 2.5f, 0, 3);
            Ui(r);

            float hf = UIKit.LineH(UIKit.H2), sm = UIKit.LineH(UIKit.Small);
            float x = r.x + 14 * s, w = r.width - GLYPH_DP * s, y = r.y + 9 * s;
            GUI.DrawTexture(new Rect(x, y + (hf - 20 * s) / 2, 20 * s, 20 * s), ValeGlyphs.Get("pod"));
            FitLine(new Rect(x + 26 * s, y, w - 70 * s, hf), "GIVE  -  offer " + FirstWord(res.Shown) + " something",
                    UIKit.Colored(UIKit.H2, pal.Gold));
            if (UIKit.IconButton(new Rect(r.xMax - 42 * s, r.y + 6 * s, 32 * s, 32 * s), "check", pal.Ink))
            {
                _sheet = Sheet.None;
                ValeFeel.Sheet();
                return;
            }
            y += TrayHead();

            // Everything offered is yours to give now -- the vale sells nothing (2.92). Labels carry what
            // remains (2.94), and -- since 2.97 -- an empty pod is explained HERE rather than left to
            // fail silently at the refusal.
            if (_giveLabels.Count == 0)
            {
                foreach (var it in Provisions.ALL)
                {
                    _giveLabels.Add(it.Name + (it.Keep ? "  (KEEPSAKE)" : ""));
                    _giveIcons.Add(ValeGlyphs.Get(it.Glyph));
                    _giveBright.Add(true);
                }
            }
            bool allEmpty = false;
            for (int i = 0; i < Provisions.ALL.Length; i++)
            {
                var it = Provisions.ALL[i];
                int left = _store.Inventory(it.Id);
                if (left <= 0) allEmpty = true;
                _giveLabels[i] = it.Name + (it.Keep ? "  (KEEPSAKE)" : "") + (left > 0 ? "  x" + left : "  -  NONE LEFT");
                // A chip is bright only when the vale has no refusal for the item and at least one
                // is left.
                _giveBright[i] = Provisions.Refusal(_run.Vale, it) == null && left > 0;
            }
            string giveFoot = !allEmpty ? GIVE_FOOT : _store.IsHomeRole ? GIVE_FOOT_EMPTY_HOME : GIVE_FOOT_EMPTY;

            float rowsH = 52 * s;
            int tap = RoloChips(new Rect(r.x + 6 * s, y, r.width - GUIDE_ORBIT_MIN * s, rowsH), _roloGive, _giveLabels, _giveIcons, _giveBright, 44 * s, GIVE_IDS);
            // The sheet is closed before GiveBegin, so nothing the give starts draws under an open
            // tray.
            if (tap >= 0) { _sheet = Sheet.None; GiveBegin(res, Provisions.ALL[tap]); }   // closes itself (2.86)
            y += 56 * s;

            // Focus outside the item range shows an empty blurb rather than throwing.
            string blurb = _roloGive.Focus >= 0 && _roloGive.Focus < Provisions.ALL.Length ? Provisions.ALL[_roloGive.Focus].Desc : "";
            FitLine(new Rect(x, y, w, sm), blurb, UIKit.Colored(UIKit.Small, pal.Ink));
            y += Mathf.Max(18 * s, sm + 2 * s);
            var foot = UIKit.Colored(UIKit.Small, pal.Dim); foot.wordWrap = true;
            float footH = Mathf.Max(MEET_S * s, GiveFootH(foot, w));
            UIKit.Label(new Rect(x, y, w, footH), giveFoot, foot);
            y += footH + 8 * s;

            // Blueprints teach a corner of the frontier (2.92, SKINS.md sec 11).
            BlueprintsSection(new Rect(r.x, y, r.width, BlueprintsH()));
        }

        // ============ THE MACHINE: an honest pause menu (2.92) ============

        private void OpenDispenser(Vector2 screen)
        {
            if (_showcase) { ShowcaseNo(); return; }   // the machine is part of the showcase rig too (2.94)
            if (!_run.HasActor) { Banner("NO ONE LIVES HERE YET -- the machine waits for a resident"); return; }
            _dispOpen = true;
            // The screen position has y measured from the bottom, while IMGUI measures y from the
            // top, so it is flipped. With a height of 1080, screen.y 100 becomes 980.
            _dispAt = new Vector2(screen.x, Screen.height - screen.y);
            ValeFeel.Chip();
        }
        private void CloseDispenser() { _dispOpen = false; }

        // A small menu over the machine -- not a tray: three pay-out buttons and the lock.
        private void DispenserMenu()
        {
            if (!_dispOpen) return;
            var pal = ArchiveTheme.P;
            float s = UIKit.Scale;
            float hf = UIKit.LineH(UIKit.H2);
            float rowH = Mathf.Max(36 * s, hf + 16 * s), w = 250 * s;
            float h = rowH + 96 * s;
            // The clamps keep the menu 8 scaled units inside the sides, 60 below the top and 80
            // above the bottom, whatever point the machine was touched at.
            var r = new Rect(Mathf.Clamp(_dispAt.x - w / 2, 8 * s, Screen.width - w - 8 * s),
                             Mathf.Clamp(_dispAt.y - h - MEET_S * s, 60 * s, Screen.height - h - 80 * s), w, h);
            UIKit.DrawPanel(r, A(pal.Surface, 0.96f), pal.Teal, UiSchema.ValeDispenser, GUIDE_ORBIT_MIN, 2.5f, 6, 3);
            Ui(r);
            FitLine(new Rect(r.x + GUIDE_ORBIT_MIN * s, r.y + 8 * s, w - 60 * s, hf), "THE DISPENSER", UIKit.Colored(UIKit.H2, pal.Teal));
            if (UIKit.IconButton(new Rect(r.xMax - 38 * s, r.y + 5 * s, MEET_S * s, MEET_S * s), "check", pal.Ink)) { _dispOpen = false; return; }

            float bw = (w - ECHO_LINGER * s - GUIDE_ORBIT_MIN * s) / 3;
            float by = r.y + rowH;
            string[] things = { "FOOD", "TOY", "HERB" };
            string[] glyphs = { "pod", "orb", "herb" };
            // These are the item indices sent to Dispense. They run parallel to things and glyphs,
            // so all three arrays must keep the same order and length.
            int[] items = { 0, 1, 5 };
            for (int i = 0; i < 3; i++)
            {
                var br = new Rect(r.x + GUIDE_ORBIT_MIN * s + i * (bw + 6 * s), by, bw, 44 * s);
                if (UIKit.Button(br, "", UIKit.Btn))
                {
                    // The index and name are copied to locals so the callback keeps this press's
                    // values rather than reading the shared loop variable i after the loop has
                    // moved on.
                    int idx = items[i]; string name = things[i];
                    _dispOpen = false;
                    _run.Dispense(idx, ok =>
                    {
                        if (ok) { _objects.DispenseFx(idx); ValeFeel.Dispense(); SaveFull("dispensed " + name); }
                        else { Banner("THE MACHINE COULD NOT PAY OUT -- the vale is full of things"); ValeFeel.Refuse(); }
                    });
                }
                GUI.DrawTexture(new Rect(br.x + 8 * s, br.y + LIFT_IN * s, ECHO_LINGER * s, ECHO_LINGER * s), ValeGlyphs.Get(glyphs[i]));
                FitLine(new Rect(br.x + 34 * s, br.y, bw - 36 * s, br.height), things[i], Middle(UIKit.Colored(UIKit.Small, pal.Ink)));
            }

            // LOCK IN PLACE -- the one thing a dispenser item can do at all (grading decision, 2.92)
            int si = _run.DispenserIdx();
            // A negative index means there is no dispenser. It then reads as unlocked, and the &&
            // si >= 0 below makes the press do nothing.
            bool locked = si >= 0 && _run.Vale.Objects[si].Locked;
            var lr = new Rect(r.x + GUIDE_ORBIT_MIN * s, by + 50 * s, w - ECHO_LINGER * s, 34 * s);
            if (UIKit.Button(lr, "", locked ? UIKit.BtnPri : UIKit.Btn) && si >= 0)
            {
                _dispOpen = false;
                // The wanted state comes from what was drawn this frame. The banner reports the
                // state the callback hands back, not the state asked for.
                bool want = !locked;
                _run.Lock(si, want, now =>
                {
                    ValeFeel.Lock(now);
                    Banner(now ? "THE DISPENSER IS LOCKED IN PLACE -- shoves no longer move it (it still pays out)"
                               : "THE DISPENSER IS UNLOCKED");
                });
            }
            GUI.DrawTexture(new Rect(lr.x + LIFT_IN * s, lr.y + 6 * s, CON_GRAB * s, CON_GRAB * s), ValeGlyphs.Get("lock"));
            FitLine(new Rect(lr.x + 38 * s, lr.y, lr.width - 40 * s, lr.height), locked ? "UNLOCK" : "LOCK IN PLACE",
                    Middle(UIKit.Colored(UIKit.Small, locked ? pal.Deep : pal.Ink)));
        }

        /// <summary>
        /// This changes the style passed in and returns that same object.
        /// </summary>
        private static GUIStyle Middle(GUIStyle g) { g.alignment = TextAnchor.MiddleLeft; return g; }

        // ============ THE LANDMARKS: percept familiarity (0008, 2.70b) ============

        // How familiar a mark is to a resident: measured against THAT resident, in words (presenter).
        private static string Familiar(double f)
        {
            // The 0.05 floor here is also the cutoff for the ink colour in MarksSheet and for the
            // "know" count in TourCaption, so all three must move together. For example, 0.4 reads
            // "has visited" and 0.05 itself reads "has never been".
            if (f > 0.66) return "knows it well";
            if (f > 0.33) return "has visited";
            if (f > 0.05) return "has seen it";
            return "has never been";
        }

        private void MarksSheet(float x, float y, float w, float h)
        {
            var pal = ArchiveTheme.P;
            float s = UIKit.Scale;
            var r = new Rect(x, y, w, h);
            UIKit.DrawPanel(r, A(pal.Surface, 0.96f), pal.Border, UiSchema.ValeSheet, GUIDE_ORBIT_MIN, 2.5f, 0, 3);
            Ui(r);
            float hx = r.x + 14 * s, hw = r.width - GLYPH_DP * s, yy = r.y + LIFT_IN * s;
            float hf = UIKit.LineH(UIKit.H2), bf = UIKit.LineH(UIKit.Body), sm = UIKit.LineH(UIKit.Small);
            float b = BtnH(UIKit.BtnPri, 32f);
            UIKit.Label(new Rect(hx, yy, hw, hf), "THE LANDMARKS", UIKit.Colored(UIKit.H2, pal.Teal));
            if (UIKit.IconButton(new Rect(r.xMax - 42 * s, r.y + 8 * s, 32 * s, 32 * s), "check", pal.Ink))
            {
                _sheet = Sheet.None;
                return;
            }
            yy += Mathf.Max(26 * s, hf + 4 * s);
            // wraps over the tray's real width (3.0p): "the great structures of this vale..." overflowed
            // the card on a narrow screen
            var ex = UIKit.Colored(UIKit.Small, pal.Dim); ex.wordWrap = true;
            const string exSay = "the great structures of this vale. a curious, rested buddy sets out to visit the ones it has seen least.";
            float exH = WrapH(ex, exSay, hw);
            UIKit.Label(new Rect(hx, yy, hw, exH), exSay, ex);
            yy += Mathf.Max(34 * s, exH + 4 * s);

            if (_markNames.Count > 0 && UIKit.Button(new Rect(hx, yy, hw, b), "TOUR THE LANDMARKS", UIKit.BtnPri))
            {
                _sheet = Sheet.None;
                StartTour();
                return;
            }
            if (_markNames.Count > 0) Plain.Act(new Rect(hx, yy, hw, b), 0.7f);
            yy += b + 8 * s;

            var inner = new Rect(hx, yy, hw, r.yMax - yy - LIFT_IN * s);
            float rowH = Mathf.Max(20 * s, 2 * s + bf), sub = Mathf.Max(16 * s, sm);
            // Each mark takes one title row plus one line per resident, with room for at least one
            // line so an empty vale keeps its spacing. With rowH 20, sub 16 and 3 residents at a
            // scale of 1, that is 20 + 48 - 2 = 66.
            float block = rowH + sub * System.Math.Max(1, _run.Residents.Count) - 2 * s;
            // Content is never shorter than the view, so a short list still fills the scroll area.
            float contentH = System.Math.Max(inner.height, _markNames.Count * block);
            var content = new Rect(0, 0, hw - 16 * s, contentH);
            _sheetScroll = GUI.BeginScrollView(inner, _sheetScroll, content, GUIStyle.none, GUIStyle.none);
            for (int i = 0; i < _markNames.Count; i++)
            {
                float ry = i * block;
                FitLine(new Rect(4 * s, ry + 2 * s, content.width - 4 * s, bf), _markNames[i], UIKit.Colored(UIKit.Body, pal.Teal));
                for (int v = 0; v < _run.Residents.Count; v++)
                {
                    var rr = _run.Residents[v];
                    var fam = rr.Sim.World != null ? rr.Sim.World.MarkFam : null;
                    // A resident with no world, or with fewer entries than there are marks, counts
                    // as 0 for this mark, which reads "has never been".
                    double f = (fam != null && i < fam.Length) ? fam[i] : 0;
                    FitLine(new Rect(16 * s, ry + rowH + sub * v, content.width - 16 * s, sm),
                            FirstWord(rr.Shown) + "  " + Familiar(f), UIKit.Colored(UIKit.Small, f > 0.05 ? pal.Ink : pal.Dim));
                }
            }
            GUI.EndScrollView(false);
            SheetScrollBar(inner, content);
        }

        private void StartTour()
        {
            if (_markNames.Count == 0) return;
            // Clearing the selection and follow hands the camera to the tour.
            _tour = 0; _tourClock = 0f; _sel = -1; _follow = false;
            ValeFeel.Landmark();      // touch begin (2.70b)
        }

        // The spirit's sight grows on a tour so it can SHOW the place: the radius eases toward its
        // target (no snap), and comes back home when the tour does.
        private void TourSee()
        {
            if (_stage == null) return;
            // A negative _seeBase means no base has been taken yet. It is captured once, so the
            // tour's widened radius is never mistaken for the resting one.
            if (_seeBase < 0) _seeBase = _stage.Fx.seeRadius;
            float want = _tour >= 0 ? System.Math.Max(_seeBase, DEN_CUT) : _seeBase;
            // The step is clamped to 1, so a long frame lands exactly on the target instead of
            // overshooting. At a delta of 0.1 s, 0.4 of the remaining gap is closed.
            _stage.Fx.seeRadius += (want - _stage.Fx.seeRadius) * Mathf.Min(1f, Time.unscaledDeltaTime * 4f);
        }

        private void TourTick(float dt)
        {
            TourSee();
            if (_tour < 0 || _tour >= _markPts.Count) return;
            _tourClock += dt;
            var lift = Vector3.up * LIFT_OUT;          // off the ground
            // This eases the camera target toward the lifted mark with the same clamp, so it
            // cannot pass the mark on a slow frame.
            _tgt += (lift + _markPts[_tour] - _tgt) * Mathf.Min(1f, dt * TALK_VOICE_S);
            _radWant = 23f; _phWant = 0.72f; _th += dt * 0.1f;
            _fx.MarkTour(_tour, 1f);
            // Each mark is shown for six seconds. After the last one, _tour returns to -1 and the
            // view is reset, which also lets TourSee bring the radius home.
            if (_tourClock > 6f)
            {
                _tourClock = 0f;
                _tour++;
                if (_tour < _markPts.Count) { ValeFeel.Landmark(); }
                else { _tour = -1; ResetView(); }
            }
        }

        // The tour's caption: the mark's name with its place in the tour, and how many residents in
        // the vale know the place.
        private void TourCaption(float x, float w, float bottom)
        {
            BuildGui(x, w, bottom);
            // BuildGui runs before the early return, so it happens every frame whether or not a
            // tour is on.
            if (_tour < 0 || _tour >= _markNames.Count) return;
            var pal = ArchiveTheme.P;
            float s = UIKit.Scale;
            int know = 0;
            foreach (var v in _run.Residents)
            {
                var fam = v.Sim.World != null ? v.Sim.World.MarkFam : null;
                if (fam != null && _tour < fam.Length && fam[_tour] > 0.05) know++;
            }
            float hf = UIKit.LineH(UIKit.H2), sm = UIKit.LineH(UIKit.Small);
            float hh = Mathf.Max(50 * s, hf + sm + GUIDE_ORBIT_MIN * s);
            string title = _markNames[_tour] + "   (" + (_tour + 1) + " / " + _markNames.Count + ")";
            string who = (know == 0 ? "no resident has been here yet" : know + " of " + _run.Residents.Count + " residents know this place")
                       + "   -   touch to stop";
            // The panel is as wide as the longer of its two lines plus padding, and never wider
            // than w.
            float rw = GLYPH_DP * s + Mathf.Max(UIKit.Width(title, UIKit.H2), UIKit.Width(who, UIKit.Small));
            var r = UiLayout.Place(UiSchema.ValeTour, new Rect(x, bottom - hh - 8 * s, Mathf.Min(w, rw), hh), UiAnchor.Grid);
            UIKit.DrawPanel(r, A(pal.Deep, 0.9f), pal.Teal, UiSchema.ValeTour, GUIDE_ORBIT_MIN, 2.5f, 4, 0);
            Ui(r);
            float ry = r.y + (hh - hf - sm) / 2;
            FitLine(new Rect(r.x + 14 * s, ry, r.width - GLYPH_DP * s, hf), title, UIKit.Colored(UIKit.H2, pal.Teal));
            FitLine(new Rect(r.x + 14 * s, ry + hf, r.width - GLYPH_DP * s, sm), who, UIKit.Colored(UIKit.Small, pal.Dim));
        }

        private bool AnySheet => _sheet != Sheet.None || _dispOpen;

        // The one back-out path: closes the topmost open thing, in order, and reports whether there
        // was anything to close (2.94).
        private bool CloseTop()
        {
            // The first open thing in this order is closed, and only one per call, so repeated
            // backs peel the layers from the top down.
            if (_con != Con.None) { CloseConsole(); return true; }
            if (_moreOpen) { _moreOpen = false; return true; }     // the more-menu floats above everything (2.91)
            if (_dispOpen) { _dispOpen = false; return true; }
            if (_sheet != Sheet.None) { _sheet = Sheet.None; return true; }
            if (_tour >= 0) { _tour = -1; return true; }
            // The held object is dropped at the terrain height under its point. The terrain is
            // sampled at the negated z.
            if (_heldIdx >= 0) { DropHeld(new Vector3(_heldPoint.x, (float)_terrain.Y(_heldPoint.x, -_heldPoint.z), _heldPoint.z)); return true; }
            if (_sel >= 0) { _sel = -1; _follow = false; return true; }
            return false;
        }

        // The GUI collects every rect that handles a touch this frame; the click gate replays them.
        private void Ui(Rect r) { if (Event.current.type == EventType.Repaint) _uiRectsNext.Add(r); }

        private static Color A(Color c, float a) { c.a = a; return c; }
        // CalcHeight with wordWrap on wraps at word boundaries like the Label draw does. The text is
        // measured after Buddies.UI.Txt.Say, as it is drawn (0007, 3.0p).
        private static float WrapH(GUIStyle st, string text, float w)
        {
            // Measuring the same Txt.Say output the Label draws keeps the measured height matching
            // the drawn text.
            _gcM.text = Buddies.UI.Txt.Say(text ?? "");
            // The caller's wordWrap setting is restored because the style may be shared with other
            // draws.
            bool b = st.wordWrap;
            st.wordWrap = true;
            float v = st.CalcHeight(_gcM, w);
            st.wordWrap = b;
            return v;
        }
        // Fit a line into its own row (2.94, the one law).
        private static void FitLine(Rect r, string text, GUIStyle st)
            => UIKit.Fit(r, text, st, Mathf.Clamp(10.5f * UIKit.Scale / Mathf.Max(1, st.fontSize), 0.62f, 1f));
        // A button row sized for its own label (the buttons wordWrap, so Height is wrong at a width).
        private static float BtnH(GUIStyle st, float dp = 32f)
        {
            bool wasW = st.wordWrap; st.wordWrap = false;
            // Measuring unwrapped at a width of 4000 gives the height of one line of glyphs,
            // whatever the button's real width.
            float glyph = Mathf.Ceil(st.CalcHeight(_gcAg, 4000f));
            st.wordWrap = wasW;
            // A button is never shorter than dp scaled. A larger font grows it to the glyph height
            // plus padding.
            return Mathf.Max(dp * UIKit.Scale, glyph + LIFT_IN * UIKit.Scale);
        }
        private static Color MoodColor(string mood)
        {
            var pal = ArchiveTheme.P;
            switch (mood)
            {
                case "asleep": return pal.Blue;
                case "hurting": return pal.Red;
                case "lively": return pal.Gold;
                case "echo": return pal.Dim;
                default: return pal.Teal;
            }
        }

        private void Bubble(ResidentView v, string text, Color c) => BubbleTo(v, text, c, null);
    }
}
