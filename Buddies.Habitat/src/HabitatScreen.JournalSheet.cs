/*
 * Builds and draws the field journal sheet. JournalCamps appends the camps section to a list of
 * JRow records through the JHead, JItem, JNote and JGap helpers. JournalSig folds the vale,
 * journal, homes and craft reports into one 32-bit FNV-style hash, so a change in any mixed value
 * almost always changes the result. JournalSheet draws the panel on each IMGUI event. It
 * remeasures rows through JournalMeasure only when the text width or line heights change, then
 * paints the visible rows with DrawJRow. The _js* styles set in JournalSheet are read by
 * JournalMeasure and DrawJRow, so they must be set before either one runs.
 */
using System;
using System.Collections.Generic;
using Buddies.Cards;
using Buddies.Cards.Life;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Live;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        /// <summary>
        /// Adds nothing unless the vale is a frontier and has Craft data. Otherwise it writes a
        /// header, one item per living camper, optional notes and a closing gap.
        /// </summary>
        void JournalCamps(List<JRow> rows, ValeShared v, Palette P)
        {
            if (!Ground.Frontier(v) || v.Craft == null) return;
            var dim = P.Dim;
            var teal = P.Teal;
            var gold = P.Gold;
            int camps = 0, camping = 0;
            var read = default(CampRead);
            for (var i = 0; i < _run.Residents.Count; i++)
            {
                var sim = _run.Residents[i].Sim;
                if (sim == null) continue;
                // CampOf runs before the Alive check, so read is filled for dead residents too. As
                // a result, camps sums Camped for every resident with a sim, while camping counts
                // only living residents with a current camp.
                if (Reports.CampOf(sim, out read) && sim.Alive) camping++;
                camps += read.Camped;
            }
            JHead(rows, "THE CAMPS", string.Concat(camping.ToString(), " CAMPING"), teal, dim);
            var camp = default(CampRead);
            for (var i = 0; i < _run.Residents.Count; i++)
            {
                var res = _run.Residents[i];
                var sim = res.Sim;
                if (sim == null || !sim.Alive || !Reports.CampOf(sim, out camp)) continue;
                var where = Craft.CampWords(camp.Why);
                // Three states are possible. Set and At gives "camped", Set without At gives "camp
                // set up", and not Set gives "on the way". Only the first two get teal on the
                // right; the third gets gold.
                var state = camp.Set ? (camp.At ? "camped" : "camp set up") : "on the way";
                var line = camp.Set
                    ? string.Concat("camped ", where, " - a bedroll and a little fire", camp.At ? "" : ", waiting for it to come back")
                    : string.Concat("off to camp ", where);
                JItem(rows, res.Shown, state, line, ArchiveTheme.Rarity(res.Row.Rarity), camp.Set ? teal : gold, true, true);
            }
            // With nobody camping, the note depends on history: a short "right now" message if any
            // camp was ever made, otherwise the longer explanation.
            if (camping == 0)
                JNote(rows, camps > 0 ? "no one is camping right now" : "no one has camped yet - a buddy that loves to wander sets up camp in different places: by the lava, on a lookout, by the water", false);
            if (camps > 0)
                JNote(rows, string.Concat(camps.ToString(), camps == 1 ? " camp" : " camps", " made by the buddies here"), false);
            JGap(rows);
        }

        /// <summary>
        /// Kind 0 is a section header. A is on the left and B is right-aligned; a null B lets A use
        /// the full width.
        /// </summary>
        static void JHead(List<JRow> rows, string a, string b, Color ca, Color cb)
        {
            rows.Add(new JRow { Kind = 0, A = a, B = b, ColA = ca, ColB = cb });
        }

        /// <summary>
        /// Kind 1 is an item row: title A, right-hand B and an optional line C under them. rawA
        /// makes the title draw through FitRaw, and wrapC makes C wrap in the note style instead of
        /// fitting one line.
        /// </summary>
        static void JItem(List<JRow> rows, string a, string b, string c, Color ca, Color cb, bool rawA, bool wrapC)
        {
            rows.Add(new JRow { Kind = 1, A = a, B = b, C = c, ColA = ca, ColB = cb, RawA = rawA, WrapC = wrapC });
        }

        /// <summary>
        /// Kind 2 is a dim note and kind 3 is a gold warning. Both are word-wrapped text in C.
        /// </summary>
        static void JNote(List<JRow> rows, string c, bool warn)
        {
            rows.Add(new JRow { Kind = warn ? (byte)3 : (byte)2, C = c });
        }

        /// <summary>
        /// Kind 4 is a fixed 8-unit spacer, and it also ends the current section card in
        /// JournalMeasure.
        /// </summary>
        static void JGap(List<JRow> rows)
        {
            rows.Add(new JRow { Kind = 4 });
        }

        static string VTime(long ticks)
        {
            // Negative tick spans are clamped to zero before formatting.
            return Dossier.Bio(Math.Max(0L, ticks));
        }

        static long VMin(long ticks)
        {
            // Rounds to the nearest 180-tick unit, with halves rounding up, after clamping
            // negatives to zero. For example, 270 becomes (270+90)/180 = 2, 89 becomes 0, and -500
            // becomes 0.
            return (Math.Max(0L, ticks) + 90L) / 180L;
        }

        static string KeepsakeWord(int kind, bool rare)
        {
            // Kind 19 is tested first, so it overrides any table entry. Indexes outside KIND_INFO
            // fall back to "find", so a rare out-of-range kind reads "relic find".
            var word = kind == 19 ? "data shard"
                : kind >= 0 && kind < Norvanor.KIND_INFO.Length ? Norvanor.KIND_INFO[kind].Name
                : "find";
            return rare ? "relic " + word : word;
        }

        static int GrowingBy(JournalReport j, string seed)
        {
            // A null seed, or a seed no gardener matches, gives 0. Otherwise the result is the
            // Plants count of the first matching gardener.
            if (seed == null) return 0;
            for (var i = 0; i < j.Gardeners.Count; i++)
                if (j.Gardeners[i].Seed == seed) return j.Gardeners[i].Plants;
            return 0;
        }

        int ResidentBySeed(string seed)
        {
            // Returns the index of the first resident whose sim has this genome seed, or -1 for a
            // null seed or no match. Residents without a sim are skipped.
            if (seed == null) return -1;
            for (var i = 0; i < _run.Residents.Count; i++)
            {
                var sim = _run.Residents[i].Sim;
                if (sim != null && sim.GenomeSeed == seed) return i;
            }
            return -1;
        }

        /// <summary>
        /// This is one FNV-1a style step using the 32-bit FNV prime. It works on whole 32-bit words
        /// rather than bytes: the low half of x goes in first, then the high half, so values past
        /// 32 bits still change the hash.
        /// </summary>
        static uint JMix(uint h, long x)
        {
            h = (h ^ (uint)x) * 16777619u;
            h = (h ^ (uint)(x >> 32)) * 16777619u;
            return h;
        }

        uint JournalSig(ValeShared v, JournalReport j, HomesReport hr, CraftValeReport cr)
        {
            // Starts from the 32-bit FNV offset basis. Times are mixed as VMin of the span since
            // the wilds were born, so they only count when their 180-tick rounding changes. String
            // fields are mixed through GetHashCode, which .NET does not promise is stable across
            // runs, so signatures are only comparable within one run.
            uint sig = 2166136261u;
            long born = v.Wilds != null ? v.Wilds.Born : 0L;
            sig = JMix(sig, _run.Residents.Count);
            sig = JMix(sig, VMin(v.Tick - born));
            sig = JMix(sig, Wilds.Faulted(v) ? 1 : 0);
            // Without a journal report, the signature covers only the resident count, the elapsed
            // time and the fault flag, closed off with a -1 sentinel.
            if (j == null) return JMix(sig, -1L);

            sig = JMix(sig, j.SeenMask);
            sig = JMix(sig, j.SpellsSeen);
            sig = JMix(sig, j.Theme);
            sig = JMix(sig, j.Night ? 1 : 0);
            // The fixed bounds of 9, 4 by 6 and, later, 23 require those arrays to be at least
            // that long. Otherwise indexing throws.
            for (var i = 0; i < 9; i++)
            {
                sig = JMix(sig, VMin(j.SeenAt[i] - born));
                sig = JMix(sig, j.Pop[i]);
            }
            for (var stage = 0; stage < 4; stage++)
                for (var k = 0; k < 6; k++)
                    sig = JMix(sig, j.ByStage[stage, k]);
            sig = JMix(sig, j.Now.Kind);
            sig = JMix(sig, j.NextKind);
            sig = JMix(sig, j.Now.Blend > 0 ? 1 : 0);
            sig = JMix(sig, j.Now.SpellIndex);
            sig = JMix(sig, VMin(j.Now.SpellEnd - v.Tick));
            sig = JMix(sig, j.LastN);
            // Only the first LastN entries of LastKinds are mixed, after LastN itself, so stale
            // entries past that count do not affect the result.
            for (var i = 0; i < j.LastN; i++) sig = JMix(sig, j.LastKinds[i]);
            sig = JMix(sig, j.HasPond ? 1 : 0);
            sig = JMix(sig, Mathf.RoundToInt(j.PondLevel01 * 100f));
            sig = JMix(sig, j.Puddles);
            sig = JMix(sig, j.Gardeners.Count);
            for (var i = 0; i < j.Gardeners.Count; i++)
            {
                sig = JMix(sig, j.Gardeners[i].Plants);
                sig = JMix(sig, (j.Gardeners[i].Seed ?? "").GetHashCode());
            }
            sig = JMix(sig, j.Companions);
            sig = JMix(sig, j.Sprouts);
            sig = JMix(sig, j.Fruits);
            sig = JMix(sig, j.Burials);
            sig = JMix(sig, j.Finds);
            sig = JMix(sig, j.Keepsakes);
            sig = JMix(sig, j.HandPlanted);
            sig = JMix(sig, j.Withered);
            sig = JMix(sig, j.Rotted);
            sig = JMix(sig, j.Drops);

            // Bounded by both lists, so only their common prefix is mixed. A null entry mixes -2
            // so it differs from an entry whose counts are all zero. For keepsakes, only the count
            // and the newest one are mixed.
            for (var i = 0; i < _jWr.Count && i < _run.Residents.Count; i++)
            {
                var res = _run.Residents[i];
                var wr = _jWr[i];
                sig = JMix(sig, (res.Seed ?? "").GetHashCode());
                sig = JMix(sig, (res.Shown ?? "").GetHashCode());
                if (wr == null)
                {
                    sig = JMix(sig, -2L);
                    continue;
                }
                sig = JMix(sig, wr.Buried);
                sig = JMix(sig, wr.Planted);
                sig = JMix(sig, wr.SproutsSeen);
                sig = JMix(sig, wr.CompanionS);
                sig = JMix(sig, wr.Keepsakes.Count);
                if (wr.Keepsakes.Count > 0)
                {
                    var last = wr.Keepsakes[wr.Keepsakes.Count - 1];
                    sig = JMix(sig, last.ObjId);
                    sig = JMix(sig, VMin(last.Tick - born));
                }
            }

            // Homes are skipped unless both the report and v.Hearth exist. v.Hearth.Born is
            // dereferenced in this block.
            if (hr != null && v.Hearth != null)
            {
                sig = JMix(sig, hr.Rows.Count);
                sig = JMix(sig, hr.Founded);
                sig = JMix(sig, hr.Finished);
                sig = JMix(sig, hr.Pieces);
                sig = JMix(sig, hr.Fumbles);
                sig = JMix(sig, hr.Nights);
                sig = JMix(sig, hr.Visits);
                sig = JMix(sig, hr.Gifts);
                sig = JMix(sig, hr.Arranges);
                sig = JMix(sig, hr.Memorials);
                sig = JMix(sig, hr.NoRoom);
                sig = JMix(sig, hr.Huts);
                for (var i = 0; i < hr.Rows.Count; i++)
                {
                    var home = hr.Rows[i];
                    sig = JMix(sig, home.Id);
                    sig = JMix(sig, home.Form);
                    sig = JMix(sig, home.Stage);
                    sig = JMix(sig, home.PartsSet);
                    sig = JMix(sig, home.Decor);
                    sig = JMix(sig, home.Nights);
                    sig = JMix(sig, home.Guests);
                    sig = JMix(sig, home.Memorial ? 1 : 0);
                    sig = JMix(sig, home.Away ? 1 : 0);
                    sig = JMix(sig, (home.Owner ?? "").GetHashCode());
                    sig = JMix(sig, Hearth.DenOf(v, home.Id));
                }
                sig = JMix(sig, hr.Commons ? 1 : 0);
                sig = JMix(sig, hr.CommonsStage);
                // A negative CommonsLit means the commons has not been lit, and it mixes -1
                // instead of a rounded time.
                sig = JMix(sig, hr.CommonsLit >= 0L ? VMin(hr.CommonsLit - v.Hearth.Born) : -1L);
                sig = JMix(sig, Hearth.Faulted(v) ? 1 : 0);
            }

            var camp = default(CampRead);
            if (Ground.Frontier(v))
            {
                sig = JMix(sig, Ground.Buddies(v));
                sig = JMix(sig, SiteMarks(v));
                sig = JMix(sig, Ground.DenSiteCount(v));
                for (var i = 0; i < _run.Residents.Count; i++)
                {
                    var sim = _run.Residents[i].Sim;
                    // A resident without a sim mixes -3 so the per-resident sequence stays
                    // aligned.
                    if (sim == null)
                    {
                        sig = JMix(sig, -3L);
                        continue;
                    }
                    // All camp fields are mixed even when the resident is not camping, so a change
                    // in Camped history still alters the signature.
                    bool camping = Reports.CampOf(sim, out camp) && sim.Alive;
                    sig = JMix(sig, camping ? 1 : 0);
                    sig = JMix(sig, camp.Set ? 1 : 0);
                    sig = JMix(sig, camp.At ? 1 : 0);
                    sig = JMix(sig, camp.Why);
                    sig = JMix(sig, camp.Camped);
                }
            }

            if (cr != null && cr.Has)
            {
                sig = JMix(sig, Reports.CraftSig(v));
                sig = JMix(sig, cr.Made);
                sig = JMix(sig, cr.Inventions);
                sig = JMix(sig, cr.Glimpses);
                sig = JMix(sig, cr.Studies);
                sig = JMix(sig, cr.Lessons);
                sig = JMix(sig, cr.Trinkets);
                sig = JMix(sig, cr.Gifts);
                sig = JMix(sig, cr.Hunts);
                sig = JMix(sig, cr.Waterings);
                sig = JMix(sig, cr.Weedings);
                sig = JMix(sig, cr.Harvests);
                sig = JMix(sig, cr.Slides);
                sig = JMix(sig, cr.Swings);
                sig = JMix(sig, cr.Kites);
                sig = JMix(sig, cr.Crossings);
                sig = JMix(sig, cr.Visits);
                sig = JMix(sig, cr.Bridges);
                sig = JMix(sig, cr.BridgeForm);
                sig = JMix(sig, cr.Channels);
                for (var i = 0; i < 23; i++)
                {
                    sig = JMix(sig, cr.Knowers[i]);
                    sig = JMix(sig, cr.Standing[i]);
                }
                for (var i = 0; i < cr.Firsts.Count; i++)
                {
                    var first = cr.Firsts[i];
                    sig = JMix(sig, first.Recipe);
                    sig = JMix(sig, first.How);
                    sig = JMix(sig, (first.Maker ?? "").GetHashCode());
                    sig = JMix(sig, VMin(first.Tick - born));
                }
                for (var i = 0; i < _jKnow.Count; i++) sig = JMix(sig, _jKnow[i]);
                var bridge = Craft.BridgeIndex(v);
                // The bridge index is range-checked against Structures before its stage and pieces
                // are read.
                if (bridge >= 0 && v.Structures != null && bridge < v.Structures.Count)
                {
                    sig = JMix(sig, v.Structures[bridge].Stage);
                    sig = JMix(sig, v.Structures[bridge].Pieces);
                }
                sig = JMix(sig, Craft.Faulted(v) ? 1 : 0);
            }
            return sig;
        }

        void JournalSheet(float x, float y, float w, float h)
        {
            var P = ArchiveTheme.P;
            var s = UIKit.Scale;
            var panel = new Rect(x, y, w, h);
            UIKit.DrawPanel(panel, A(P.Surface, 0.97f), P.Border, UiSchema.ValeSheet, 12f, 2.5f, 0f, 3f);
            Ui(panel);
            var tx = panel.x + 14f * s;
            var tw = panel.width - 28f * s;
            var titleH = UIKit.LineH(UIKit.H2);
            var headH = Mathf.Max(44f * s, titleH + 20f * s);
            FitLine(new Rect(tx, panel.y + 10f * s, tw - 34f * s, titleH), "THE FIELD JOURNAL", UIKit.Colored(UIKit.H2, P.Teal));
            // The close button clears the open sheet and returns at once, so nothing below is
            // drawn on that event.
            if (UIKit.IconButton(new Rect(panel.xMax - 42f * s, panel.y + 8f * s, 32f * s, 32f * s), "check", P.Ink))
            {
                _sheet = Sheet.None;
                ValeFeel.Sheet();
                return;
            }
            var rows = _jRows;
            // Without built rows, only the title and close button appear. A body with no height
            // also stops here.
            if (rows == null) return;
            var body = new Rect(panel.x + 4f * s, panel.y + headH, panel.width - 8f * s, panel.height - headH - 6f * s);
            if (body.height <= 0f) return;

            // Styles are rebuilt on every call and before JournalMeasure, because measuring wraps
            // text with _jsNote. Header and item colors are overwritten per row in DrawJRow.
            _jsHead = UIKit.Colored(UIKit.Small, P.Teal);
            _jsHead.fontStyle = FontStyle.Bold;
            _jsHead.alignment = TextAnchor.MiddleLeft;
            _jsRight = UIKit.Colored(UIKit.Small, P.Dim);
            _jsRight.alignment = TextAnchor.MiddleRight;
            _jsA = UIKit.Colored(UIKit.Body, P.Ink);
            _jsA.alignment = TextAnchor.MiddleLeft;
            _jsC = UIKit.Colored(UIKit.Small, P.Dim);
            _jsC.alignment = TextAnchor.MiddleLeft;
            _jsNote = UIKit.Colored(UIKit.Small, P.Dim);
            _jsNote.wordWrap = true;
            _jsNote.alignment = TextAnchor.UpperLeft;
            _jsWarn = UIKit.Colored(UIKit.Small, P.Gold);
            _jsWarn.wordWrap = true;
            _jsWarn.alignment = TextAnchor.UpperLeft;

            var cardW = body.width - 8f * s;
            var textW = cardW - 20f * s;
            var lb = UIKit.LineH(_jsA);
            var ls = UIKit.LineH(_jsC);
            // The cached heights are recomputed only when the text width or either line height
            // differs from the values stored by the last measurement.
            if (_jHW != textW || _jHL != lb || _jHS != ls) JournalMeasure(rows, textW, lb, ls);

            var ev = Event.current;
            var maxScroll = Mathf.Max(0f, _jContentH - body.height);
            if (ev.type == EventType.Repaint)
            {
                // Scroll is clamped at draw time because content height or body height may have
                // shrunk since the last input.
                _jScroll = Mathf.Clamp(_jScroll, 0f, maxScroll);
                // The group clips to the body and makes row coordinates body-relative. The finally
                // block keeps Begin and End balanced if drawing throws.
                GUI.BeginGroup(body);
                try
                {
                    var ry = -_jScroll;
                    var cardX = 4f * s;
                    var textX = cardX + 10f * s;
                    for (var i = 0; i < rows.Count; i++)
                    {
                        var row = rows[i];
                        // A header row also draws its section card behind itself, SecH tall, so
                        // the card covers the whole section. Rows entirely above or below the body
                        // are skipped.
                        if (row.Kind == 0 && ry + row.SecH > 0f && ry < body.height)
                            UIKit.DrawPanel(new Rect(cardX, ry, cardW, row.SecH), A(P.Deep, 0.55f), A(P.Border, 0.8f), UiSchema.ValeJournalCard, 10f, 1.4f, 0f, 0f);
                        if (ry + row.H > 0f && ry < body.height) DrawJRow(row, textX, ry, textW, lb, ls);
                        ry += row.H;
                    }
                }
                finally
                {
                    GUI.EndGroup();
                }
                if (maxScroll > 0f)
                {
                    // For example, a 300-high body and 900 of content give frac 1/3 and maxScroll
                    // 600. A scroll of 300 then gives pos 0.5.
                    var frac = body.height / Mathf.Max(1f, _jContentH);
                    var pos = _jScroll / maxScroll;
                    Plain.ScrollBar(new Rect(body.xMax - 7f * s, body.y + 2f * s, 10f * s, body.height - 4f * s), frac, pos, false);
                    Plain.MoreBelow(body, frac, pos);
                }
            }
            else if (ev.type == EventType.MouseDrag && body.Contains(ev.mousePosition))
            {
                // The vertical delta is subtracted so the content follows the pointer: dragging
                // down moves toward the top.
                _jScroll = Mathf.Clamp(_jScroll - ev.delta.y, 0f, maxScroll);
                ev.Use();
            }
            else if (ev.type == EventType.ScrollWheel && body.Contains(ev.mousePosition))
            {
                // Each wheel unit moves 18 scaled units, clamped to the scroll range.
                _jScroll = Mathf.Clamp(_jScroll + UIKit.WheelY(ev) * 18f * s, 0f, maxScroll);
                ev.Use();
            }
        }

        void JournalMeasure(List<JRow> rows, float tw, float lb, float ls)
        {
            var s = UIKit.Scale;
            var total = 0f;
            // section tracks the latest header whose card is still open. Rows before any header,
            // or after a gap, add to no card.
            JRow section = null;
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                float rh;
                switch (row.Kind)
                {
                    case 0:
                        rh = 8f * s + ls + 4f * s;
                        break;
                    case 1:
                        // An item's height is its title line plus C. Wrapped C is measured with
                        // _jsNote at the full text width, otherwise one small line is allowed, and
                        // nothing is added when C is null.
                        rh = 4f * s + lb + (row.C == null ? 0f : row.WrapC ? UIKit.TextH(_jsNote, row.C, tw) : ls) + 5f * s;
                        break;
                    case 4:
                        rh = 8f * s;
                        break;
                    default:
                        // Notes, warnings and any unknown kind are measured as wrapped text, with
                        // a null C treated as empty.
                        rh = 3f * s + UIKit.TextH(_jsNote, row.C ?? "", tw) + 6f * s;
                        break;
                }
                row.H = rh;
                total += rh;
                if (row.Kind == 0)
                {
                    section = row;
                    // A header starts its card with its own height. Following non-gap rows add
                    // theirs until the next gap or header, and the gap's height is not part of the
                    // card.
                    row.SecH = rh;
                }
                else if (row.Kind == 4) section = null;
                else if (section != null) section.SecH += rh;
            }
            _jContentH = total;
            _jHW = tw;
            _jHL = lb;
            _jHS = ls;
        }

        void DrawJRow(JRow row, float tx, float y, float tw, float lb, float ls)
        {
            var s = UIKit.Scale;
            switch (row.Kind)
            {
                case 0:
                    _jsHead.normal.textColor = row.ColA;
                    // With a right-hand label, the header and that label each take half the width.
                    FitLine(new Rect(tx, y + 8f * s, row.B != null ? tw * 0.5f : tw, ls), row.A, _jsHead);
                    if (row.B != null)
                    {
                        _jsRight.normal.textColor = row.ColB;
                        FitLine(new Rect(tx + tw * 0.5f, y + 8f * s, tw * 0.5f, ls), row.B, _jsRight);
                    }
                    break;
                case 1:
                    _jsA.normal.textColor = row.ColA;
                    var line = new Rect(tx, y + 4f * s, row.B != null ? tw * 0.6f : tw, lb);
                    // Raw titles get a shrink factor of 10.5 scaled units over the font size,
                    // clamped to the range 0.62 to 1. At scale 1 and font size 14, that is 0.75.
                    if (row.RawA) UIKit.FitRaw(line, row.A, _jsA, Mathf.Clamp(10.5f * s / Mathf.Max(1, _jsA.fontSize), 0.62f, 1f));
                    else FitLine(line, row.A, _jsA);
                    if (row.B != null)
                    {
                        _jsRight.normal.textColor = row.ColB;
                        FitLine(new Rect(tx + tw * 0.6f + 4f * s, y + 4f * s, tw * 0.4f - 4f * s, lb), row.B, _jsRight);
                    }
                    if (row.C != null)
                    {
                        // The under-line fills whatever height the measured row leaves after the
                        // title and the 9 units of padding, but never less than one small line.
                        var under = new Rect(tx, y + 4f * s + lb, tw, Mathf.Max(ls, row.H - lb - 9f * s));
                        if (row.WrapC) UIKit.Label(under, row.C, _jsNote);
                        else FitLine(under, row.C, _jsC);
                    }
                    break;
                case 2:
                    // The 9-unit reduction matches the 3 above and 6 below that JournalMeasure
                    // added for these rows. Kind 4 has no case and draws nothing.
                    UIKit.Label(new Rect(tx, y + 3f * s, tw, row.H - 9f * s), row.C, _jsNote);
                    break;
                case 3:
                    UIKit.Label(new Rect(tx, y + 3f * s, tw, row.H - 9f * s), row.C, _jsWarn);
                    break;
            }
        }
    }
}
