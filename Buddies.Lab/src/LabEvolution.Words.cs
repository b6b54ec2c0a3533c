/*
 * Shows the lab's word system three ways and runs a scripted demo around it. The WORDS tab is a
 * scrolling panel with a summary, a word table and a family tree. An overlay on the 3D vale shows
 * sparks carrying words between buddies and bubbles over speakers, and a key button toggles that
 * overlay through _wdOn. Text widths are cached per word id, meaning kind and tag, so the overlay
 * measures each text once. DriveWordsDemo steps a state machine in _wdState that sets speed, tab
 * and selection, scans the lexicon for new words and calls WdStatus, which reports the counters
 * the overlay increments in _wb.
 */
using System;
using System.Text;
using Buddies.Evolution.Organism;
using Buddies.Evolution.View;
using UnityEngine;

namespace Buddies.Lab
{
    // the WORDS tab, the speech bubbles over the 3D vale, the bubbles key and the scripted words demo
    internal sealed partial class LabEvolution
    {
        /// <summary>
        /// Lays out the tab top to bottom in one scroll view, moving y down by each block's height.
        /// The strings, rows and tree nodes come from fields filled elsewhere, so this method only
        /// places and colours them. The scrollable height is _wdH, so any block added here needs
        /// _wdH to grow with it or the bottom is cut off.
        /// </summary>
        private void DrawWords(Rect r)
        {
            EnsureConStyles();
            EnsureWordStyles();
            // Without words data only the note is shown, and no scroll view is opened, so there is
            // no EndScrollView to pair with it.
            if (!_wdOk)
            {
                GUI.Label(new Rect(r.x, r.y + 4f, r.width, 110f), _wdNote, LabStyle.Help);
                return;
            }
            float w = r.width - 18f;
            _conScroll = GUI.BeginScrollView(r, _conScroll, new Rect(0f, 0f, w, _wdH));
            float y = 0f;
            MdHead(ref y, w, "WORDS  -  coined by the buddies, spread by hearing");
            _line.normal.textColor = LabStyle.Ink;
            GUI.Label(new Rect(0f, y, w, 18f), _wdSum1, _line);
            y += 20f;
            _wrapCon.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(0f, y, w, 32f), _wdSum2, _wrapCon);
            y += 34f;
            _wrapCon.normal.textColor = LabStyle.Gold;
            GUI.Label(new Rect(0f, y, w, 32f), _wdDial, _wrapCon);
            y += 38f;
            for (int i = 0; i < _wdIslLines.Count; i++)
            {
                // The first island line turns teal only when there are at least two lines; a
                // single line stays dim.
                _line.normal.textColor = i == 0 && _wdIslLines.Count > 1 ? LabStyle.Teal : LabStyle.Dim;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), _wdIslLines[i], _line);
                y += 18f;
            }
            y += 10f;

            MdHead(ref y, w, _wdVoiceHead);
            _line.normal.textColor = LabStyle.Ink;
            GUI.Label(new Rect(0f, y, w, 18f), _wdVoice, _line);
            y += 18f;
            _wrapCon.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(0f, y, w, 34f), _wdHolds, _wrapCon);
            y += 46f;

            // the word table
            MdHead(ref y, w, _wdTableHead);
            // These header x positions (10, 68, 120, 206, 244, 312, 366) must match the row labels
            // below or the columns misalign.
            _tiny.normal.textColor = LabStyle.Dim2;
            GUI.Label(new Rect(10f, y, 56f, 16f), "word", _tiny);
            GUI.Label(new Rect(68f, y, 50f, 16f), "means", _tiny);
            GUI.Label(new Rect(120f, y, 88f, 16f), "coiner", _tiny);
            GUI.Label(new Rect(206f, y, 34f, 16f), "know", _tiny);
            GUI.Label(new Rect(244f, y, 66f, 16f), "born", _tiny);
            GUI.Label(new Rect(312f, y, 54f, 16f), "state", _tiny);
            GUI.Label(new Rect(366f, y, 34f, 16f), "said", _tiny);
            y += 18f;
            // Only _wdN rows are drawn; _wdMore counts the rows left out and is reported after the
            // table.
            if (_wdN == 0)
            {
                _line.normal.textColor = LabStyle.Dim2;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), "no word yet", _line);
                y += 20f;
            }
            for (int i = 0; i < _wdN; i++)
            {
                WdRow row = _wdRows[i];
                bool alive = row.W.Alive;
                // A dead word keeps its hue mixed 60% toward night and drops its text to Dim2; the
                // born, state and said columns keep their colours either way.
                Bx(new Rect(0f, y + 3f, 6f, 14f), alive ? row.Hue : LabStyle.Mix(row.Hue, LabStyle.Night, 0.6f));
                _line.normal.textColor = alive ? LabStyle.Ink : LabStyle.Dim2;
                GUI.Label(new Rect(10f, y + 1f, 56f, 18f), row.Tip, _line);
                _line.normal.textColor = alive ? LabStyle.Teal : LabStyle.Dim2;
                GUI.Label(new Rect(68f, y + 1f, 52f, 18f), row.Means, _line);
                _line.normal.textColor = alive ? LabStyle.Dim : LabStyle.Dim2;
                GUI.Label(new Rect(120f, y + 1f, 88f, 18f), row.Coiner, _line);
                _line.normal.textColor = alive ? LabStyle.Ink : LabStyle.Dim2;
                GUI.Label(new Rect(206f, y + 1f, 34f, 18f), row.Knowers, _line);
                _line.normal.textColor = LabStyle.Dim;
                GUI.Label(new Rect(244f, y + 1f, 68f, 18f), row.Born, _line);
                _line.normal.textColor = row.StateHue;
                GUI.Label(new Rect(312f, y + 1f, 56f, 18f), row.State, _line);
                _line.normal.textColor = LabStyle.Dim;
                GUI.Label(new Rect(366f, y + 1f, 34f, 18f), row.Said, _line);
                y += 20f;
            }
            if (_wdMore > 0)
            {
                _line.normal.textColor = LabStyle.Dim2;
                GUI.Label(new Rect(8f, y, w - 8f, 18f), "+" + _wdMore + " more (the dead and the oldest)", _line);
                y += 18f;
            }
            y += 10f;

            // the family tree
            MdHead(ref y, w, _wdTree.Count > 0
                ? "FAMILY TREE  (a variant branches from the word it was misheard from; time runs right)"
                : "FAMILY TREE  (no word yet)");
            if (_wdTree.Count > 0)
            {
                _tiny.normal.textColor = LabStyle.Dim2;
                GUI.Label(new Rect(8f, y, 120f, 16f), _wdAxis0, _tiny);
                _wdTinyR.normal.textColor = LabStyle.Dim2;
                GUI.Label(new Rect(w - 168f, y, 160f, 16f), _wdAxis1, _wdTinyR);
                y += 16f;
                // Bars and labels are drawn only on Repaint, but the y advance after this block
                // runs on every event, so the layout matches across event passes.
                if (Event.current.type == EventType.Repaint)
                {
                    float span = w - 16f;
                    const float left = 8f;
                    const float laneH = 14f;
                    for (int i = 0; i < _wdTree.Count; i++)
                    {
                        WdNode node = _wdTree[i];
                        // Each node has a lane 14 px tall, and X0 and X1 are fractions of the
                        // span. For example, w 400 gives span 384, so X0 0.25 lands at x 8 + 96 =
                        // 104.
                        float ny = y + node.Lane * laneH;
                        float x0 = left + node.X0 * span;
                        // The end is kept at least 0.006 of the span past the start (about 2.3 px
                        // at span 384), so a word that began and ended together still shows a bar.
                        float x1 = left + Mathf.Max(node.X0 + 0.006f, node.X1) * span;
                        Color hue = node.Alive ? node.Hue : LabStyle.Mix(node.Hue, LabStyle.Night, 0.62f);
                        // A variant draws a 1 px connector at its own start x, from its parent's
                        // baseline (lane y + 12) to its own; Min and Abs handle a parent lane
                        // above or below.
                        if (node.ParentLane >= 0)
                        {
                            float py = y + node.ParentLane * laneH + 12f;
                            Bx(new Rect(x0, Mathf.Min(py, ny + 12f), 1f, Mathf.Abs(ny + 12f - py) + 2f), LabStyle.Line);
                        }
                        Bx(new Rect(x0, ny + 11f, Mathf.Max(2f, x1 - x0), 3f), hue);
                        // A dead word gets an end tick at x1. A dialect word gets a gold mark at
                        // the same place, drawn later and so on top.
                        if (!node.Alive)
                            Bx(new Rect(x1, ny + 9f, 1f, 7f), LabStyle.Dim2);
                        if (node.Dialect)
                            Bx(new Rect(x1 - 2f, ny + 9f, 5f, 7f), LabStyle.Gold);
                        // Nodes starting past 78% of the span put a right-aligned label to the
                        // left of the bar start, so the text stays inside the panel.
                        if (node.X0 > 0.78f)
                        {
                            _wdTinyR.normal.textColor = hue;
                            GUI.Label(new Rect(x0 - 64f, ny, 62f, 13f), node.W.Text, _wdTinyR);
                        }
                        else
                        {
                            _tiny.normal.textColor = hue;
                            GUI.Label(new Rect(x0 + 2f, ny, 62f, 13f), node.W.Text, _tiny);
                        }
                    }
                }
                // This 14 must equal laneH above; _wdLanes is the number of lanes the tree
                // occupies.
                y += _wdLanes * 14f + 6f;
                float x = 0f;
                x = LegendWd(x, y, WD_COINED, "coined");
                x = LegendWd(x, y, WD_VARIANT, "variant");
                x = LegendWd(x, y, WD_ARRIVED, "arrived");
                x = LegendWd(x, y, LabStyle.Gold, "dialect tip");
                LegendWd(x, y, LabStyle.Dim2, "dim = dead");
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws one swatch and its name and returns the x 78 px further on, so calls chain left to
        /// right.
        /// </summary>
        private float LegendWd(float x, float y, Color c, string name)
        {
            Bx(new Rect(x, y + 4f, 10f, 10f), c);
            _tiny.normal.textColor = LabStyle.Dim;
            GUI.Label(new Rect(x + 13f, y + 1f, 70f, 16f), name, _tiny);
            return x + 78f;
        }

        // measured once per word id
        private float WdWidthOfWord(LexWord w)
        {
            // The cache is an array indexed by word id, grown to at least id + 1 and usually
            // doubled: id 40 in a 32-slot array makes it 64 slots. A stored 0 means not measured
            // yet.
            if (w.Id >= _wdWordW.Length)
                Array.Resize(ref _wdWordW, Math.Max(_wdWordW.Length * 2, w.Id + 1));
            float width = _wdWordW[w.Id];
            if (width <= 0f)
            {
                _wdGc.text = w.Text;
                // It measures with _wdSt, the style that draws the word in a bubble, so the box
                // fits the text as drawn.
                width = _wdWordW[w.Id] = _wdSt.CalcSize(_wdGc).x;
            }
            return width;
        }

        // measured once per meaning kind (slot 0 for an unknown kind)
        private float WdWidthOfSub(string sub, int kind)
        {
            // Valid kinds shift up one so slot 0 catches anything out of range: kind 2 uses slot 3
            // and kind -1 uses slot 0. The cache is keyed by kind alone, so callers must pass the
            // same sub text for a given kind. _wdSubW needs KIND_INFO.Length + 1 slots.
            int slot = kind >= 0 && kind < Norvanor.KIND_INFO.Length ? kind + 1 : 0;
            float width = _wdSubW[slot];
            if (width <= 0f)
            {
                _wdGc.text = sub;
                width = _wdSubW[slot] = _wdSubSt.CalcSize(_wdGc).x;
            }
            return width;
        }

        private float WdWidthOfTag(string tag)
        {
            // Variant tags are free text, so they are cached in a dictionary keyed by the string
            // itself.
            float width;
            if (_wdTagW.TryGetValue(tag, out width))
                return width;
            _wdGc.text = tag;
            width = _wdTagSt.CalcSize(_wdGc).x;
            _wdTagW[tag] = width;
            return width;
        }

        /// <summary>
        /// LabelVp returns screen positions as fractions of the view, which are scaled by r.
        /// Besides drawing, this method raises the per-draw counters in _wb that WdStatus logs.
        /// </summary>
        private void DrawWordBubbles(Rect r)
        {
            // Nothing is drawn while the bubbles key is off or the 3D view is not built.
            if (!_wdOn || _v == null || _v3 == null || !_v3.Built)
                return;
            WordBubbles wb = _wb;
            if (wb.BubsOn == 0 && wb.SparksOn == 0)
                return;
            EnsureWordStyles();
            float now = Time.unscaledTime;

            // sparks: a word flying from the speaker to the hearer, then a puff on arrival
            Vector2 from = default, to = default;
            // There are 14 fixed spark slots. A slot is skipped if it is off or either end cannot
            // be placed on screen this frame.
            for (int s = 0; s < 14; s++)
            {
                WordBubbles.Spark sp = wb.Sparks[s];
                if (!sp.On || !_v3.LabelVp(sp.From, out from) || !_v3.LabelVp(sp.To, out to))
                    continue;
                float age = now - sp.T0;
                // GUI.color tints every later GUI draw, so the tint is saved here and restored at
                // the end of each spark.
                Color keep = GUI.color;
                float fx = r.x + from.x * r.width;
                float fy = r.y + from.y * r.height + 2f;
                float tx = r.x + to.x * r.width;
                float ty = r.y + to.y * r.height + 2f;
                // Before FX_GAP_S the spark is in flight, and k runs from 0 to 1 over that gap.
                if (age < FX_GAP_S && _dot != null)
                {
                    float k = age / FX_GAP_S;
                    bool drew = false;
                    for (int m = 0; m < 6; m++)
                    {
                        // Six motes trail the head, each 0.085 behind in progress, 0.9 px smaller
                        // and 0.15 less opaque. At k = 0.5, mote 0 sits at the midpoint lifted the
                        // full 22 px by the sine arc; mote 5 sits at p 0.075, 3 px wide at alpha
                        // 0.25. A p outside 0..1 means that mote is not launched yet or has
                        // already landed.
                        float p = k - m * 0.085f;
                        if (p < 0f || p > 1f)
                            continue;
                        float mx = Mathf.Lerp(fx, tx, p);
                        float my = Mathf.Lerp(fy, ty, p) - Mathf.Sin(p * Mathf.PI) * 22f;
                        float size = 7.5f - m * 0.9f;
                        GUI.color = new Color(sp.Hue.r, sp.Hue.g, sp.Hue.b, 1f - m * 0.15f);
                        GUI.DrawTexture(new Rect(mx - size * 0.5f, my - size * 0.5f, size, size), _dot);
                        wb.MoteCalls++;
                        drew = true;
                    }
                    // SparkCalls counts frames in which a spark drew something; SparkSeen counts
                    // each spark once, guarded by its Seen flag.
                    if (drew)
                    {
                        wb.SparkCalls++;
                        if (!sp.Seen)
                        {
                            sp.Seen = true;
                            wb.SparkSeen++;
                        }
                    }
                }
                else if (_dot != null)
                {
                    // After landing, u runs from 0 to 1 over half a second. The puff at the hearer
                    // grows from 10 to 38 px as its alpha falls from 0.55 to 0.
                    float u = Mathf.Clamp01((age - FX_GAP_S) / 0.5f);
                    float size = 10f + 28f * u;
                    GUI.color = new Color(sp.Hue.r, sp.Hue.g, sp.Hue.b, 0.55f * (1f - u));
                    GUI.DrawTexture(new Rect(tx - size * 0.5f, ty - size * 0.5f - 6f, size, size), _dot);
                    wb.SparkCalls++;
                    if (!sp.Seen)
                    {
                        sp.Seen = true;
                        wb.SparkSeen++;
                    }
                    if (sp.Variant != null)
                    {
                        // The tag fades in over the first 0.2 s after landing and out over the
                        // last 0.5 s of the spark's Life; the product of the two gives its alpha.
                        float fade = Mathf.Clamp01((sp.Life - age) / 0.5f) * Mathf.Clamp01((age - FX_GAP_S) / 0.2f);
                        float tagW = WdWidthOfTag(sp.Variant) + 14f;
                        Rect tag = new Rect(tx - tagW * 0.5f, ty - 58f, tagW, 18f);
                        // The tint is reset first so the puff's colour and alpha do not carry into
                        // the tag box and frame.
                        GUI.color = keep;
                        Bx(tag, new Color(0.03f, 0.08f, 0.15f, 0.9f * fade));
                        Frame1(tag, new Color(WD_VARIANT.r, WD_VARIANT.g, WD_VARIANT.b, 0.85f * fade));
                        _wdTagSt.normal.textColor = new Color(WD_VARIANT.r, WD_VARIANT.g, WD_VARIANT.b, fade);
                        GUI.Label(tag, sp.Variant, _wdTagSt);
                        if (!sp.TagSeen)
                        {
                            sp.TagSeen = true;
                            wb.TagSeen++;
                        }
                    }
                }
                GUI.color = keep;
            }

            // bubbles: the word over the speaker's head, rising a little as it ages
            Vector2 at = default;
            // There are five bubble slots. WordBubbles.Alpha gives each bubble's opacity now, and
            // near-invisible bubbles are skipped without counting as drawn.
            for (int b = 0; b < 5; b++)
            {
                WordBubbles.Bub bub = wb.Bubs[b];
                if (!bub.On || bub.Word == null || !_v3.LabelVp(bub.Speaker, out at))
                    continue;
                float age = now - bub.T0;
                float alpha = WordBubbles.Alpha(bub, now);
                if (alpha <= 0.01f)
                    continue;
                float wordW = WdWidthOfWord(bub.Word);
                float subW = bub.Sub != null ? WdWidthOfSub(bub.Sub, bub.Word.Meaning) : 0f;
                // The width covers the wider of word and meaning plus 22 px, never under 56. The
                // height is 38 with a meaning line and 25 without.
                float boxW = Mathf.Max(56f, Mathf.Max(wordW, subW) + 22f);
                float boxH = bub.Sub != null ? 38f : 25f;
                float cx = r.x + at.x * r.width;
                // The bubble rises 15 px per second and stops at 32 px, which takes about 2.1 s.
                float rise = Mathf.Min(age * 15f, 32f);
                float bottom = r.y + at.y * r.height - 27f - rise;
                // Over the selected buddy with the thought card shown, the bubble is lifted above
                // the card by its height plus 18 px.
                if (bub.Speaker == _sel && _thOn && _thShown != null)
                    bottom -= _thH + 18f;
                // The box is kept 4 px inside the view horizontally. The Max stops the upper bound
                // falling below the lower when the box is wider than the view, which pins it left.
                // The box also stays at least 46 px below the top.
                Rect box = new Rect(
                    Mathf.Clamp(cx - boxW * 0.5f, r.x + 4f, Mathf.Max(r.x + 4f, r.xMax - boxW - 4f)),
                    Mathf.Max(r.y + 46f, bottom - boxH), boxW, boxH);
                Color hue = bub.Hue;
                Color bright = Color.Lerp(hue, Color.white, 0.3f);
                Bx(box, new Color(0.03f, 0.08f, 0.15f, 0.9f * alpha));
                Frame1(box, new Color(hue.r, hue.g, hue.b, 0.85f * alpha));
                // The stem and dot use the speaker's x, not the clamped box centre, so they still
                // point at the speaker when the box is pushed aside.
                Bx(new Rect(cx - 0.5f, box.yMax, 1.5f, 5f), new Color(hue.r, hue.g, hue.b, 0.8f * alpha));
                if (_dot != null)
                {
                    Color keep = GUI.color;
                    GUI.color = new Color(hue.r, hue.g, hue.b, 0.8f * alpha);
                    GUI.DrawTexture(new Rect(cx - 2f, box.yMax + 5f, 4f, 4f), _dot);
                    GUI.color = keep;
                }
                _wdSt.normal.textColor = new Color(bright.r, bright.g, bright.b, alpha);
                GUI.Label(new Rect(box.x, box.y + 1f, box.width, 22f), bub.Word.Text, _wdSt);
                if (bub.Sub != null)
                {
                    _wdSubSt.normal.textColor = new Color(LabStyle.Dim.r, LabStyle.Dim.g, LabStyle.Dim.b, alpha);
                    GUI.Label(new Rect(box.x, box.y + 22f, box.width, 14f), bub.Sub, _wdSubSt);
                }
                if (bub.New)
                {
                    Rect badge = new Rect(box.x + 5f, box.y - 7f, 30f, 13f);
                    Bx(badge, new Color(LabStyle.Gold.r, LabStyle.Gold.g, LabStyle.Gold.b, 0.95f * alpha));
                    _wdNewSt.normal.textColor = new Color(0.03f, 0.06f, 0.12f, alpha);
                    GUI.Label(badge, "NEW", _wdNewSt);
                }
                // BubCalls counts every drawn frame; BubSeen and NewSeen count each bubble only
                // once.
                wb.BubCalls++;
                if (!bub.Seen)
                {
                    bub.Seen = true;
                    wb.BubSeen++;
                    if (bub.New)
                        wb.NewSeen++;
                }
            }
        }

        private void DrawWordsKey(Rect r)
        {
            Rect key = new Rect(r.xMax - 96f, r.y + 38f, 86f, 24f);
            // Hover is updated on every event, before the button call, so it stays current
            // whatever event comes next.
            _wdHover = key.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                Color keep = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.8f);
                GUI.DrawTexture(new Rect(key.x - 3f, key.y - 3f, key.width + 6f, key.height + 6f), LabStyle.TexDeep);
                GUI.color = keep;
            }
            if (GUI.Button(key, WordsKeyC, _wdOn ? LabStyle.BtnOn : LabStyle.Btn))
                _wdOn = !_wdOn;
        }

        /// <summary>
        /// Each demo line carries the seconds since _wdT0, which is set when the demo starts, and
        /// passes through LabText.Ascii.
        /// </summary>
        private void WdLog(string msg)
        {
            Debug.Log("[EVO-WORDS] demo +" + (Time.unscaledTime - _wdT0).ToString("0.0", IC) + " s: " + LabText.Ascii(msg));
        }

        /// <summary>
        /// A linear search by genome seed. It returns -1 when the seed is null, no vale is loaded
        /// or no resident matches.
        /// </summary>
        private int WdResident(string seed)
        {
            if (seed == null || _v == null)
                return -1;
            for (int i = 0; i < _v.Residents.Count; i++)
            {
                Sim life = _v.Residents[i];
                if (life != null && life.GenomeSeed == seed)
                    return i;
            }
            return -1;
        }

        private void WdFollow(int ix, string why)
        {
            // An out-of-range index, including the -1 the searches return, leaves the selection
            // unchanged.
            if (ix < 0 || ix >= _v.Residents.Count)
                return;
            _sel = ix;
            _thLife = null;
            Refresh();
            _wdSwitches++;
            if (_v3 != null && _v3.Built)
            {
                _v3.SetSelected(-1, false);
                _v3.SetSelected(_sel, true);
                _v3.ZoomTo(11f, 1.1f);
            }
            // The seed is kept so WdScanLexicon can tell whether a new coiner is already being
            // followed.
            _wdFollowSeed = _v.Residents[ix].GenomeSeed;
            WdLog("following " + NameOf(_wdFollowSeed) + " (" + why + ")");
        }

        /// <summary>
        /// State 0 waits for a living voiced buddy. State 1 runs at speed index 4 until the first
        /// coinage, and state 2 runs at index 2 following coiners. State 3 only logs, and state 4
        /// has stopped. Each state sets what the next relies on, so the block order matters.
        /// </summary>
        private void DriveWordsDemo(float dt)
        {
            if (!WordsDemoArg || _wdState == 4 || _v == null)
                return;
            float now = Time.unscaledTime;
            MindLexicon lex = _v.Lexicon;

            if (_wdState == 0)
            {
                // The wait sums frame time, so the first check comes after 1.5 s, and the vale has
                // 12 s in all to show a voiced buddy before the demo gives up.
                _wdWait += dt;
                if (_wdWait < 1.5f)
                    return;
                int minds = 0;
                for (int i = 0; i < _v.Residents.Count; i++)
                {
                    if (_v.Residents[i] != null && _v.Residents[i].Alive && MindWords.VoiceOf(_v.Residents[i]) != null)
                        minds++;
                }
                if (minds == 0)
                {
                    if (_wdWait > 12f)
                    {
                        _wdState = 4;
                        Debug.Log("[EVO-WORDS] demo: no living MIND buddy in this vale -- the demo stops");
                    }
                    return;
                }
                // The delegate is stored in a field and handed to _wb, so bubble events log
                // through WdLog with the same timestamps.
                _wdLogFn = WdLog;
                _wb.Log = _wdLogFn;
                _wdT0 = now;
                _wdState = 1;
                _speedIx = 4;
                _map = false;
                _con = ConTab.Words;
                _conScroll = Vector2.zero;
                WdLog("mind vale of " + _v.Residents.Count + " founders (" + minds + " living MIND lives), tick "
                    + _v.Tick.ToString(IC)
                    + "; speed MAX until the first coinage, then 10x following the newest coiner; the WORDS tab is open; stops following at tick "
                    + WD_STOP_TICK);
                return;
            }

            // The scan runs before the state checks. In the frame of the first coinage it logs the
            // word while still in state 1, so it does not follow; the state 1 block below does the
            // following.
            WdScanLexicon(lex);

            if (_wdState == 1)
            {
                _speedIx = 4;
                bool coined = lex != null && lex.Coinages > 0;
                long tick = _v.Tick;
                if (!coined)
                {
                    // Either cap ends the fast phase: a tick count, or a wall-clock limit since
                    // the demo began.
                    if (tick >= WD_MAX_TICKS_NO_COIN || now - _wdT0 > WD_REAL_CAP_S)
                    {
                        _speedIx = 2;
                        _wdState = 3;
                        WdLog("no coinage by tick " + tick.ToString(IC) + " (" + (now - _wdT0).ToString("0", IC) + " s) -- speed 10x, the demo only watches");
                    }
                    return;
                }
                _speedIx = 2;
                _wdState = 2;
                _thOn = false;
                _con = ConTab.Words;
                _map = false;
                WdLog("first coinage at tick " + tick.ToString(IC) + " -- speed 10x; the thought card is off so the bubbles read clean; following the coiner");
                int coiner = -1;
                if (lex != null)
                {
                    // Walks back from the newest word to the latest coined one (origin 0) whose
                    // coiner is in the roster; a coined word with an unlisted coiner is passed
                    // over.
                    for (int i = lex.Words.Count - 1; i >= 0 && coiner < 0; i--)
                    {
                        if (lex.Words[i].Origin == 0)
                            coiner = WdResident(lex.Words[i].Coiner);
                    }
                }
                if (coiner >= 0)
                    WdFollow(coiner, "the speaker of the newest coined word");
                else
                    WdLog("the coiner is not in the roster");
                // Zero makes the first status line come out on the next call.
                _wdNextLog = 0f;
                return;
            }

            // Reaching WD_STOP_TICK ends following. The camera frames the whole vale, and later
            // calls only log.
            if (_wdState == 2 && _v.Tick >= WD_STOP_TICK)
            {
                _wdState = 3;
                if (_v3 != null && _v3.Built)
                    _v3.FrameHome();
                WdLog("tick " + _v.Tick.ToString(IC) + " reached -- stopped following; the camera is back on the whole vale; the demo keeps logging");
            }

            if (_wdState == 2)
            {
                Sim followed = PickedLife;
                if (followed == null || !followed.Alive)
                {
                    int next = -1;
                    if (lex != null)
                    {
                        for (int i = lex.Words.Count - 1; i >= 0 && next < 0; i--)
                        {
                            int ix = WdResident(lex.Words[i].Coiner);
                            if (ix >= 0 && _v.Residents[ix].Alive)
                                next = ix;
                        }
                    }
                    for (int i = 0; i < _v.Residents.Count && next < 0; i++)
                    {
                        if (_v.Residents[i].Alive)
                            next = i;
                    }
                    WdFollow(next, "the followed buddy ended");
                }
            }

            float t = now - _wdT0;
            if (t >= _wdNextLog)
            {
                // Status is due every 5 s while following and every 10 s otherwise. State 1 always
                // returns earlier, so this runs in states 2 and 3.
                _wdNextLog = t + (_wdState == 2 ? 5f : 10f);
                WdStatus(t);
            }
        }

        // logs every word the lexicon gained since the last scan; a fresh coinage moves the camera to its coiner
        private void WdScanLexicon(MindLexicon lex)
        {
            // _wdScan is the index of the next unlogged word, so each word is logged once and in
            // order, however many arrive between frames.
            if (lex == null || _wdState < 1)
                return;
            while (_wdScan < lex.Words.Count)
            {
                LexWord w = lex.Words[_wdScan++];
                // Origin 0 means coined and 1 means variant; any other value is reported as
                // arrived.
                string origin = w.Origin == 0 ? "COINED" : w.Origin == 1 ? "VARIANT" : "ARRIVED";
                LexWord parent = w.Parent >= 0 ? lex.ById(w.Parent) : null;
                WdLog(origin + " \"" + w.Text + "\" = " + WdKind(w.Meaning)
                    + " (id " + w.Id + ", tick " + w.Born.ToString(IC)
                    + (w.Coiner != null ? ", by " + NameOf(w.Coiner) : ", coiner unknown")
                    + (parent != null ? ", a variant of \"" + parent.Text + "\"" : "")
                    + ")  lexicon now " + lex.Words.Count + " words");
                if (w.Origin == 0 && _wdState == 2)
                {
                    int ix = WdResident(w.Coiner);
                    // The view switches only for a coinage in state 2 whose coiner is in the
                    // roster and not already followed, so _wdSwitches counts real moves.
                    if (ix >= 0 && w.Coiner != _wdFollowSeed)
                        WdFollow(ix, "coined \"" + w.Text + "\"");
                }
                // The newest coined text is recorded in any state, for the status line.
                if (w.Origin == 0)
                    _wdFollowWord = w.Text;
            }
        }

        private void WdStatus(float t)
        {
            MindLexicon lex = _v.Lexicon;
            WordBubbles wb = _wb;
            var sb = new StringBuilder(520);
            MindWords.Recount(_v, false);
            sb.Append("tick ").Append(_v.Tick.ToString(IC)).Append("  |  lexicon ");
            if (lex == null)
                sb.Append("none yet");
            else
                sb.Append(lex.Words.Count).Append(" words (coined ").Append(lex.Coinages)
                  .Append(", variants ").Append(lex.Variants).Append(", arrived ").Append(lex.Arrived)
                  .Append("; alive ").Append(lex.AliveN).Append(", known by 2+ ").Append(lex.Known2N)
                  .Append(", dialect ").Append(lex.DialectN).Append(")");
            sb.Append("  |  feed written ").Append(_v.Speech != null ? _v.Speech.Written : 0L);
            sb.Append("  |  BUBBLES started ").Append(wb.Started).Append(" (NEW ").Append(wb.NewStarted)
              .Append("), SEEN drawn ").Append(wb.BubSeen).Append(" (NEW ").Append(wb.NewSeen)
              .Append("), skipped ").Append(wb.Skipped).Append(", evicted ").Append(wb.Evicted)
              .Append(", stale ").Append(wb.Stale).Append(", alive now ").Append(wb.BubsOn)
              .Append(" (peak ").Append(wb.PeakBub).Append(" of ").Append(5).Append(")");
            sb.Append("  |  SPARKS started ").Append(wb.SparksStarted).Append(" (variants ").Append(wb.VariantSparks)
              .Append("), SEEN drawn ").Append(wb.SparkSeen).Append(", variant tags drawn ").Append(wb.TagSeen)
              .Append(", dropped ").Append(wb.SparkDropped).Append(", alive now ").Append(wb.SparksOn)
              .Append(" (peak ").Append(wb.PeakSpark).Append(" of ").Append(14).Append(")");
            sb.Append("  |  draw calls: bubbles ").Append(wb.BubCalls).Append(", sparks ").Append(wb.SparkCalls)
              .Append(", motes ").Append(wb.MoteCalls);
            // The followed name shows only in state 2; after following stops, a dash is printed
            // although the seed is still kept.
            sb.Append("  |  following ").Append(_wdState == 2 && _wdFollowSeed != null ? NameOf(_wdFollowSeed) : "-")
              .Append(_wdFollowWord != null ? " (newest coined \"" + _wdFollowWord + "\")" : "")
              .Append(", switches ").Append(_wdSwitches);
            sb.Append("  |  bubbles key ").Append(_wdOn ? "on" : "off").Append(", ")
              .Append(_rateShown.ToString("0", IC)).Append(" ticks/s");
            WdLog(sb.ToString());
        }
    }
}
