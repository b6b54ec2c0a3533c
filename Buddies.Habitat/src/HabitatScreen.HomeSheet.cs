/*
 * Builds and draws a scrollable sheet about one dwelling, and sets up the orbit camera that frames
 * the settlement. HomeBuild finds the home whose Id is _hmId and merges its hearth view into a
 * DwellingReport. It then gathers the decorations, the owner's taste, the residents standing
 * inside and optional craft facts, and hashes all of them into a signature. It rebuilds the
 * _hmRows list only when that signature or the palette changes. HomeDraw paints those cached rows,
 * calling HomeMeasure whenever the width or line heights differ from the stored ones, and
 * DrawHmRow draws only the rows in view. ResetView, RosterCentre, PlaceCamera and OrbitClears keep
 * the camera target, radius and angles.
 */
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
    // THE HOME picked from the home page: one read of a dwelling — its
    // scheme and timeline, the craft of the pieces, and who is in it now.
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        // THE HOME — its skeleton, the craft of its pieces, who is in it
        private bool HomeBuild()
        {
            var v = _run.Vale; var pal = ArchiveTheme.P;
            // These fields record which vale, tick and home id the current rows were built from,
            // and clear the dirty flag; _hmT comes from the schema rate but is never below a
            // quarter.
            _hmVale = v; _hmTick = v.Tick; _hmRowsId = _hmId; _hmDirty = false;
            _hmT = Mathf.Max(0.25f, UiLayout.K(UiSchema.ValeHomeRate));
            // the named home, found where its book keeps it
            int hi = -1;
            DwellingView d = default;
            DwellingView got = default;
            // A linear scan by Id; the index hi found here is what every later Hearth call
            // (PartAt, DecorAt, MemorialBlossoms, TrinketFields) addresses the home by.
            for (int i = 0; i < Hearth.HomeCount(v); i++)
                if (Hearth.HomeAt(v, i, out got) && got.Id == _hmId) { hi = i; d = got; break; }
            // The home is gone, so the rows are dropped, the sheet is closed if it was showing the
            // home, and false tells the caller nothing was built.
            if (hi < 0) { _hmRows = null; if (_sheet == Sheet.Home) _sheet = Sheet.None; return false; }
            // The owner may not be a current resident (index -1) or may lack a Sim; then the
            // report starts empty and every owner-based field below falls back.
            int oi = ResidentBySeed(d.Owner);
            var owner = oi >= 0 ? _run.Residents[oi] : null;
            bool ownerKnown = owner != null && owner.Sim != null;
            var rep = ownerKnown ? Reports.Dwelling(owner.Sim) : new DwellingReport();
            // Maps slot to the giver's name from the owner's own report; it must be read here,
            // before rep.Decor is cleared and refilled from the hearth's book below.
            var pick = new Dictionary<int, string>();
            for (int i = 0; i < rep.Decor.Count; i++) pick[rep.Decor[i].Slot] = rep.Decor[i].By;
            // The shared hearth view overwrites the report's shape fields, so the sheet shows the
            // home as the book holds it; the owner's report still supplies fields such as Skill
            // and Builders.
            rep.Has = true; rep.Form = d.Form; rep.Group = d.Group;
            rep.Hue = d.Hue; rep.Door = d.Door; rep.Window = d.Window;
            rep.Stage = d.Stage; rep.Parts = d.Parts; rep.PartsSet = d.PartsSet;
            rep.Softness = d.Softness; rep.Nights = d.Nights; rep.Guests = d.Guests;
            rep.Rw = d.Rw; rep.Done = d.Done;
            // Bit i is set when part i is non-zero, and parts past 64 are not recorded; with Parts
            // 5 and only parts 0 and 2 set, mask is binary 101, that is 5.
            ulong mask = 0;
            for (int i = 0; i < d.Parts && i < 64; i++) if (Hearth.PartAt(v, hi, i) != 0) mask |= 1UL << i;
            rep.Mask = mask;
            // the decorations, each with its words and, when the craft made
            // one of them, its own facts — the one book, not a second look
            rep.Decor.Clear();
            {
                DecorView it = default;
                for (int i = 0; i < Hearth.DecorCount(v, hi); i++)
                    if (Hearth.DecorAt(v, hi, i, ref it))
                    {
                        // ByKind 0 gives no giver, 2 the curator, any other kind "friend"; for
                        // kind 1 the owner's report may name the friend for that slot, e.g. slot 3
                        // picked by a named buddy shows that name instead of "friend".
                        string by = it.ByKind == 0 ? "" : it.ByKind == 2 ? "curator" : "friend";
                        if (it.ByKind == 1 && pick.TryGetValue(it.Slot, out var who)
                            && !string.IsNullOrEmpty(who) && who != "curator") by = who;
                        var item = new DecorItem { Kind = it.Kind, Var = it.Var, Hue = it.Hue,
                            Slot = it.Slot, Tick = it.Tick, By = by };
                        // Adds the craft facts for decoration i, read by the same index hi and i
                        // used for DecorAt.
                        TrinketFields(v, hi, i, item);
                        rep.Decor.Add(item);
                    }
            }
            // the taste the home's own name names — so the words can say
            // the twist reads the owner's taste, from the one machine
            {
                // The taste comes from the owner's seed alone, so it is shown even when the owner
                // is not a resident.
                var tz = Taste.OfSeed(d.Owner);
                rep.TasteColour = tz.Colour; rep.TasteOrder = tz.Order; rep.TasteHue = tz.Hue;
                rep.TasteWords = Taste.Words(tz);
            }
            // who is in it now
            List<int> insiders = new List<int>(); List<string> doing = new List<string>();
            HearthActView act = default;
            // A resident counts as inside when its world shares this vale and its position falls
            // in this home's id; insiders keeps the index into Residents and doing holds the
            // matching activity text at the same position.
            for (int i = 0; i < _run.Residents.Count; i++)
            {
                var r = _run.Residents[i]; var w = r.Sim != null ? r.Sim.World : null;
                if (w == null || w.Shared != v || Hearth.InsideHome(v, w.X, w.Y) != _hmId) continue;
                Reports.HearthActOf(r.Sim, out act);
                insiders.Add(i); doing.Add(HomeDoing(act, Reports.IsAsleep(r.Sim)));
            }
            // Blossoms are counted only for memorials; for any other home memo stays 0.
            int memo = d.Memorial ? Hearth.MemorialBlossoms(v, hi) : 0;
            CraftText.Facts cf = null;
            // Craft facts are built only when the vale has craft state and the schema flag is on;
            // if that throws, the error is logged and the sheet is built without craft rows.
            if (v.Craft != null && UiLayout.KB(UiSchema.ValeHomeCraft)) try { cf = HomeCraft(v, d, ownerKnown ? owner.Sim : null, rep); }
                catch (System.Exception cx) { cf = null; Debug.LogError("[VALE] THE HOME panel's craft rows: " + cx.Message); }
            // the signature — what the rows are made of, so the book is
            // measured only when one of these facts moves
            uint s = 2166136261;
            // Every fact the rows are made from is folded into s, so an unchanged home gives an
            // unchanged signature and the rows are reused.
            s = JMix(s, d.Id); s = JMix(s, d.Form); s = JMix(s, d.Stage);
            s = JMix(s, d.PartsSet); s = JMix(s, d.Softness); s = JMix(s, d.Nights);
            s = JMix(s, d.Guests); s = JMix(s, d.Memorial ? 1 : 0);
            s = JMix(s, d.Away ? 1 : 0); s = JMix(s, d.OwnerHome ? 1 : 0);
            // The 64-bit part mask is folded to one long by xoring its high half into its low half
            // before mixing.
            s = JMix(s, memo); s = JMix(s, (long)mask ^ (long)(mask >> 32));
            s = JMix(s, ownerKnown ? 1 : 0); s = JMix(s, ownerKnown && owner.Sim.Alive ? 1 : 0);
            s = JMix(s, rep.Skill); s = JMix(s, rep.Builders.Count);
            for (int i = 0; i < rep.Decor.Count; i++)
            { var it = rep.Decor[i]; s = JMix(s, it.Kind); s = JMix(s, it.Var); s = JMix(s, it.Hue); s = JMix(s, it.Slot); s = JMix(s, (it.By ?? "").GetHashCode()); }
            for (int i = 0; i < insiders.Count; i++) { s = JMix(s, insiders[i]); s = JMix(s, (doing[i] ?? "").GetHashCode()); }
            s = JMix(s, (d.Owner ?? "").GetHashCode());
            s = JMix(s, ownerKnown ? (owner.Shown ?? "").GetHashCode() : 0);
            s = JMix(s, Hearth.Faulted(v) ? 1 : 0);
            // Craft fields are mixed only when cf exists; CraftSig mixes a fixed marker when it
            // does not.
            s = CraftSig(s, cf, v);
            // The rows are reused when the signature matches and the palette is the same object,
            // so a theme change forces a rebuild even with identical facts.
            if (_hmRows != null && s == _hmSig && (object)pal == (object)_hmPal) return true;
            _hmSig = s; _hmPal = pal;
            var rows = new System.Collections.Generic.List<JRow>(64);
            Color ink = pal.Ink, dim = pal.Dim, teal = pal.Teal, gold = pal.Gold;
            // THE TIMELINE — the scheme's own life, planned to the finish
            if (Hearth.Faulted(v)) JNote(rows, "THE HEARTH IS PAUSED THIS SESSION - the home shows as it stood when it stopped", true);
            // The craft pause note appears only when craft facts were built for this sheet.
            if (cf != null && Buddies.Evolution.Organism.Craft.Faulted(v)) JNote(rows, "THE CRAFT IS PAUSED THIS SESSION - its things show as they stood when it stopped", true);
            // Without a known owner, Alive falls back to "not a memorial" and the life stage index
            // to 4.
            var facts = new HomeText.Facts { R = rep, Alive = ownerKnown ? owner.Sim.Alive : !d.Memorial,
                StageIdx = ownerKnown ? owner.Sim.LifeStageIdx : 4, Knows = true, Sheet = true, NameOf = HomeName, Craft = cf };
            // A failure while reading the valence leaves it null rather than stopping the build.
            if (ownerKnown) try { facts.Valence = Reports.ValenceReport(owner.Sim); } catch (System.Exception) { facts.Valence = null; }
            // Memorial and away outrank the building stage; otherwise Stage 3 or more reads
            // FINISHED and Stage 2 reads ROOF GOING ON.
            string stage = d.Memorial ? "A MEMORIAL" : d.Away ? "AWAY"
                : d.Stage >= 3 ? "FINISHED" : d.Stage >= 2 ? "ROOF GOING ON" : d.Stage >= 1 ? "WALLS GOING UP" : "A PLAN";
            var sc = (d.Memorial || d.Away) ? dim : d.Stage >= 3 ? teal : gold;
            // The same two parts HomeText gives the life card — its
            // sentences and its notes — so the book cannot tell a
            // second story.
            var parts = HomeText.Parts(facts);
            // Each part gets a heading row; only the first carries the stage label, the owner row
            // and the IN IT NOW block after its lines.
            for (int p = 0; p < parts.Count; p++)
            {
                var part = parts[p];
                JHead(rows, part.Title, p == 0 ? stage : null, teal, sc);
                if (p == 0)
                {
                    string who = d.Memorial ? "its life has ended" : d.Away ? "away" : d.OwnerHome ? "at home" : "out";
                    var wc = ownerKnown ? ArchiveTheme.Rarity(owner.Row.Rarity) : dim;
                    var nm = ownerKnown ? owner.Shown : HomeName(d.Owner);
                    // real records whether any name was found before the fallback wording replaces
                    // a null name.
                    bool real = nm != null;
                    if (nm == null) nm = "a buddy no longer here";
                    JItem(rows, nm, who, null, wc, d.OwnerHome ? teal : dim, real, false);
                }
                for (int i = 0; i < part.Lines.Count; i++)
                {
                    var ln = part.Lines[i];
                    // Kind 0 with a label becomes a label row with the value as its detail,
                    // without one a note; kind 1 is a note; kind 2 a label and right-hand value;
                    // other kinds add no row.
                    switch (ln.Kind)
                    {
                        case 0:
                            if (string.IsNullOrEmpty(ln.Label)) JNote(rows, ln.Value, false);
                            else JItem(rows, ln.Label, null, ln.Value, ink, dim, false, true);
                            break;
                        case 1: JNote(rows, ln.Value, false); break;
                        case 2: JItem(rows, ln.Label, ln.Value, null, ink, teal, false, false); break;
                    }
                }
                JGap(rows);
                // WHO IS IN IT NOW — opens the faces of who is here
                if (p == 0)
                {
                    // The heading's right side shows how many residents are inside.
                    JHead(rows, "IN IT NOW", insiders.Count.ToString(), teal, dim);
                    for (int i = 0; i < insiders.Count; i++)
                    {
                        var r = _run.Residents[insiders[i]];
                        // A resident whose genome seed equals the home's owner seed "lives here";
                        // anyone else inside is "visiting".
                        bool pres = r.Sim != null && r.Sim.GenomeSeed == d.Owner;
                        JItem(rows, r.Shown, pres ? "lives here" : "visiting", doing[i],
                              ArchiveTheme.Rarity(r.Row.Rarity), pres ? teal : gold, true, false);
                    }
                    if (insiders.Count == 0) JNote(rows, d.Memorial
                        ? "nobody - a memorial is left alone, but for the friends who bring blossoms"
                        : d.Away ? "nobody - its owner is away and the home waits, its windows dark"
                        : "nobody is in it now", false);
                    JItem(rows, "visits so far", d.Guests.ToString(),
                          d.Guests > 0 ? "friends who came in while it was home" : "no guest has come in yet",
                          ink, d.Guests > 0 ? teal : dim, false, false);
                    // a memorial's door — what its friends left there
                    if (d.Memorial) JItem(rows, "blossoms at the door", memo.ToString(),
                        memo > 0 ? "laid by its friends; each fades in time" : "none laid yet", ink, memo > 0 ? gold : dim, false, false);
                    JGap(rows);
                }
            }
            // _hmHW is reset to -1 so HomeDraw sees a width mismatch and measures the new rows
            // before drawing them.
            _hmRows = rows; _hmHW = -1f; return true;
        }

        // THE HOME's fields for one trinket, read from the book beside its
        // word — the same two facts the Craft place phrases the line with.
        private static void TrinketFields(ValeShared v, int hi, int di, DecorItem item)
        {
            var h = v.Hearth;
            // Each guard returns with item unchanged: no hearth, a home index out of range, a
            // decoration index out of range, or a decoration the craft did not make (Craft 0).
            if (h == null || hi < 0 || hi >= h.Homes.Count) return;
            var list = h.Homes[hi].Decor;
            if (di < 0 || di >= list.Count) return;
            var d = list[di];
            if (d == null || d.Craft == 0) return;
            item.Craft = d.Craft; item.Mats = d.Mats; item.Maker = d.Maker;
        }

        // The home's craft the words are told from — its owner's skill,
        // reading, and favourite thing, and its own pieces, read from the
        // one facts book.
        private CraftText.Facts HomeCraft(ValeShared v, DwellingView d, Sim owner, DwellingReport rep)
        {
            // Without a known owner, Alive falls back to "not a memorial", as in HomeBuild.
            var cf = new CraftText.Facts { HasHome = true, Sheet = true, NameOf = HomeName,
                Owner = d.Owner, Form = d.Form, Alive = owner != null ? owner.Alive : !d.Memorial };
            if (owner != null)
            {
                // A null craft report is replaced by an empty one so CraftSig can read cf.R
                // unconditionally.
                cf.R = Buddies.Evolution.Organism.Reports.CraftOf(owner) ?? new CraftReport();
                cf.StageIdx = owner.LifeStageIdx;
                cf.Log = owner.LifeLog;
                // A failure reading the owner's nature leaves FavFam at -1.
                try { cf.FavFam = Nature.Of(owner).FavFam; } catch (System.Exception) { cf.FavFam = -1; }
            }
            else cf.SpotKnown = false;          // a stranger's life is not read
            // its pieces, one sweep in book order (the one home's culling)
            var st = v.Craft;
            // Every thing in the vale is scanned and only those whose Home is this home's Id are
            // kept; a thing the owner made records Maker as null.
            int n = Buddies.Evolution.Organism.Craft.ThingCount(v);
            ThingView th = default;
            for (int i = 0; i < n; i++)
                if (Buddies.Evolution.Organism.Craft.ThingAt(v, i, out th) && th.Home == d.Id)
                {
                    cf.Things.Add(new CraftText.Item { Recipe = th.Recipe, Place = th.Place,
                        Neat = th.Neat, Variant = th.Variant, Stage = th.Stage, PartsSet = th.PartsSet, Parts = th.Parts, State = th.State,
                        Contents = th.Contents, Maker = th.Maker == d.Owner ? null : th.Maker, Live = true });
                    // Helpers are copied from the vale's craft list at the same index i that
                    // ThingAt used, checked against that list's length first.
                    if (st != null && i < st.Things.Count)
                        for (int k = 0; k < st.Things[i].Helpers.Count; k++) cf.Things[cf.Things.Count - 1].Helpers.Add(st.Things[i].Helpers[k]);
                }
            // its craft-made trinkets, the facts beside their place words
            for (int i = 0; i < rep.Decor.Count; i++) if (rep.Decor[i].Craft != 0) cf.Trinkets.Add(rep.Decor[i]);
            // Trinkets are the craft-made decorations HomeBuild already filled through
            // TrinketFields.
            return cf;
        }

        // The craft fields mix into the signature only when the panel
        // shows them, so a stale reply's fault line cannot freeze the book.
        private uint CraftSig(uint sig, CraftText.Facts cf, ValeShared v)
        {
            // -7 marks "no craft facts"; when the spot is not known, -3 takes the place of
            // SpotWhy.
            if (cf == null) return JMix(sig, -7L);
            sig = JMix(sig, cf.SpotKnown ? cf.R.SpotWhy : -3); sig = JMix(sig, cf.R.Hunted);
            sig = JMix(sig, cf.FavFam); sig = JMix(sig, cf.Things.Count);
            sig = JMix(sig, cf.Trinkets.Count);
            for (int i = 0; i < cf.Things.Count; i++)
            {
                var t = cf.Things[i];
                sig = JMix(sig, t.Recipe); sig = JMix(sig, t.Place); sig = JMix(sig, t.Stage);
                sig = JMix(sig, t.PartsSet); sig = JMix(sig, t.Neat); sig = JMix(sig, t.State);
                sig = JMix(sig, t.Contents);
                sig = JMix(sig, (t.Maker ?? "").GetHashCode());
                // A helper is hashed by the name HomeName gives it when there is one, else by its
                // raw value, so a renamed helper rebuilds the rows.
                for (int k = 0; k < t.Helpers.Count; k++) sig = JMix(sig, (HomeName(t.Helpers[k]) ?? t.Helpers[k] ?? "").GetHashCode());
            }
            for (int i = 0; i < cf.Trinkets.Count; i++) { var it = cf.Trinkets[i]; sig = JMix(sig, it.Craft); sig = JMix(sig, it.Mats); sig = JMix(sig, (it.Maker ?? "").GetHashCode()); }
            return JMix(sig, Buddies.Evolution.Organism.Craft.Faulted(v) ? 1 : 0);
        }

        // THE HOME panel — shares the arriving letter's sheet space
        private bool HomeDraw(Rect r)
        {
            var pal = ArchiveTheme.P; float s = UIKit.Scale;
            // The panel is always drawn, even before rows exist, so the title and close button
            // stay usable.
            UIKit.DrawPanel(r, A(pal.Surface, 0.97f), pal.Border, UiSchema.ValeSheet, 12f, 2.5f, 0f, 3f);
            Ui(r);
            float pad = 14f * s;
            float tx = r.x + pad, tw = r.width - 28f * s;
            // the title and the shut
            float hh = UIKit.LineH(UIKit.H2);
            float head = Mathf.Max(44f * s, hh + 20f * s);
            FitLine(new Rect(tx, r.y + 10f * s, tw - 34f * s, hh), "THE HOME", UIKit.Colored(UIKit.H2, pal.Teal));
            // Pressing the check button returns true, telling the caller to close the sheet.
            if (UIKit.IconButton(new Rect(r.xMax - 42f * s, r.y + 8f * s, 32f * s, 32f * s), "check", pal.Ink)) return true;
            var rows = _hmRows;
            if (rows == null) return false;
            // every row carries its height, so the scroll never measures
            var view = new Rect(r.x + 4f * s, r.y + head, r.width - 8f * s, r.height - head - 6f * s);
            // A panel too short to show any list area draws only its title.
            if (view.height <= 0f) return false;
            // The row styles are refreshed on every call so they follow the current palette;
            // HomeMeasure and DrawHmRow both read them.
            _hmsHead = UIKit.Colored(UIKit.Small, pal.Teal); _hmsHead.fontStyle = FontStyle.Bold; _hmsHead.alignment = TextAnchor.MiddleLeft;
            _hmsRight = UIKit.Colored(UIKit.Small, pal.Dim); _hmsRight.alignment = TextAnchor.MiddleRight;
            _hmsA = UIKit.Colored(UIKit.Body, pal.Ink); _hmsA.alignment = TextAnchor.MiddleLeft;
            _hmsC = UIKit.Colored(UIKit.Small, pal.Dim); _hmsC.alignment = TextAnchor.MiddleLeft;
            _hmsNote = UIKit.Colored(UIKit.Small, pal.Dim); _hmsNote.wordWrap = true; _hmsNote.alignment = TextAnchor.UpperLeft;
            _hmsWarn = UIKit.Colored(UIKit.Small, pal.Gold); _hmsWarn.wordWrap = true; _hmsWarn.alignment = TextAnchor.UpperLeft;
            float hw = view.width - 8f * s, tw2 = hw - 20f * s;
            float lbh = UIKit.LineH(_hmsA), lsh = UIKit.LineH(_hmsC);
            // Measurement is cached against the text width and the two line heights; a resize or
            // font change triggers a fresh pass.
            if (_hmHW != tw2 || _hmHL != lbh || _hmHS != lsh) HomeMeasure(rows, tw2, lbh, lsh);
            // Showing another home starts its list at the top.
            if (_hmScrollId != _hmId) { _hmScrollId = _hmId; _hmScroll = 0f; }
            var ev = Event.current;
            float maxScroll = Mathf.Max(0f, _hmContentH - view.height);
            // Rows are drawn only on Repaint; on other events, a drag over the list subtracts the
            // pointer's vertical delta from the scroll and a wheel adds 18 scaled pixels per step,
            // each clamped and then consumed.
            if (ev.type == EventType.Repaint)
            {
                _hmScroll = Mathf.Clamp(_hmScroll, 0f, maxScroll);
                GUI.BeginGroup(view);
                try
                {
                    float ry = -_hmScroll, rx = 4f * s;
                    float bodyX = rx + 10f * s;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var q = rows[i];
                        // A heading row paints the card for its whole section, SecH tall, behind
                        // that section's rows, unless the card lies wholly outside the view.
                        if (q.Kind == 0 && ry + q.SecH > 0f && ry < view.height)
                            UIKit.DrawPanel(new Rect(rx, ry, hw, q.SecH), A(pal.Deep, 0.55f), A(pal.Border, 0.8f), UiSchema.ValeHomeCard, 10f, 1.4f, 0f, 0f);
                        // Rows wholly above or below the view are skipped, yet each still advances
                        // ry by its measured height.
                        if (ry + q.H > 0f && ry < view.height) DrawHmRow(q, bodyX, ry, tw2, lbh, lsh);
                        ry += q.H;
                    }
                }
                finally { GUI.EndGroup(); }
                if (maxScroll > 0f)
                {
                    // vf is the visible fraction and pos the scroll position from 0 to 1; with
                    // 1000 of content in a 400 view, maxScroll is 600, so a scroll of 300 gives vf
                    // 0.4 and pos 0.5.
                    float vf = view.height / Mathf.Max(1f, _hmContentH), pos = _hmScroll / maxScroll;
                    Plain.ScrollBar(new Rect(view.xMax - 7f * s, view.y + 2f * s, 10f * s, view.height - 4f * s), vf, pos, false);
                    Plain.MoreBelow(view, vf, pos);       // the downward hint, drawn once
                }
            }
            else
            {   // the same rule as the other panels: a drag or a scroll wheel
                // over the list is spent on the list
                if (ev.type == EventType.MouseDrag && view.Contains(ev.mousePosition))
                { _hmScroll = Mathf.Clamp(_hmScroll - ev.delta.y, 0f, maxScroll); ev.Use(); }
                else if (ev.type == EventType.ScrollWheel && view.Contains(ev.mousePosition))
                { _hmScroll = Mathf.Clamp(_hmScroll + UIKit.WheelY(ev) * 18f * s, 0f, maxScroll); ev.Use(); }
            }
            return false;
        }

        // The book's rows measured at the words' own style — what every
        // draw and every scroll read.
        private void HomeMeasure(System.Collections.Generic.List<JRow> rows, float tw, float lb, float ls)
        {
            // Each row's height is stored on the row itself, so drawing and scrolling never
            // measure text again.
            float s = UIKit.Scale, total = 0f;
            JRow sec = null;
            for (int i = 0; i < rows.Count; i++)
            {
                var q = rows[i]; float h;
                // Kind 0 is a heading, 1 a label row, 4 a gap, and any other kind a wrapped note;
                // a label row without detail at scale 1 is 4 + lb + 5 high.
                switch (q.Kind)
                {
                    //                                     the head rule
                    case 0: h = 8f * s + ls + 4f * s; break;
                    case 1: h = 4f * s + lb + (q.C == null ? 0f : q.WrapC ? UIKit.TextH(_hmsNote, q.C, tw) : ls) +
                            5f * s; break;
                    case 4: h = 8f * s; break;                 // a step's gap
                    default: h = 3f * s + UIKit.TextH(_hmsNote, q.C ?? "", tw) + 6f * s; break;
                }
                // A heading opens a section and the following rows add to its SecH until a gap row
                // closes it; the gap itself is left outside the card.
                q.H = h; total += h;
                // the card paints behind itself only — a page section's gap
                // stays page
                if (q.Kind == 0) { sec = q; q.SecH = h; }
                else if (q.Kind == 4) sec = null;
                else if (sec != null) sec.SecH += h;
            }
            // These stored keys are what HomeDraw compares to decide whether to measure again.
            _hmContentH = total; _hmHW = tw; _hmHL = lb; _hmHS = ls;
        }

        // one row, from its recorded top edge — chrome, headings, the word
        // exactly over the measured height
        private void DrawHmRow(JRow q, float tx, float y, float tw, float lb, float ls)
        {
            float s = UIKit.Scale;
            switch (q.Kind)
            {
                case 0:                                                // heading (+ right side)
                    _hmsHead.normal.textColor = q.ColA;
                    // With a right-hand text, the heading and that text each take half the width.
                    FitLine(new Rect(tx, y + 8f * s, q.B != null ? tw * 0.5f : tw, ls), q.A, _hmsHead);
                    if (q.B != null)
                    {
                        _hmsRight.normal.textColor = q.ColB;
                        FitLine(new Rect(tx + tw * 0.5f, y + 8f * s, tw * 0.5f, ls), q.B, _hmsRight);
                    }
                    break;
                // The label takes six tenths of the width when a value stands beside it.
                case 1:                                                // label — value
                    _hmsA.normal.textColor = q.ColA;
                    // the label takes six tenths of the row when a value
                    // stands beside it, the value the rest
                    var labR = new Rect(tx, y + 4f * s, q.B != null ? tw * 0.6f : tw, lb);
                    // the owner's own name keeps its raw form
                    if (q.RawA) UIKit.FitRaw(labR, q.A, _hmsA, Mathf.Clamp(10.5f * s / Mathf.Max(1, _hmsA.fontSize), 0.62f, 1f));
                    else FitLine(labR, q.A, _hmsA);
                    if (q.B != null)
                    {
                        _hmsRight.normal.textColor = q.ColB;
                        FitLine(new Rect(tx + tw * 0.6f + 4f * s, y + 4f * s, tw * 0.4f - 4f * s, lb), q.B, _hmsRight);
                    }
                    if (q.C != null)
                    {
                        // The detail fills what remains of the measured height below the label,
                        // but is never shorter than one small line.
                        var detR = new Rect(tx, y + 4f * s + lb, tw, Mathf.Max(ls, q.H - lb - 9f * s));
                        if (q.WrapC) UIKit.Label(detR, q.C, _hmsNote); else FitLine(detR, q.C, _hmsC);
                    }
                    break;
                // Kind 2 draws a dim note and kind 3 a gold warning; a gap row (kind 4) draws
                // nothing.
                case 2: UIKit.Label(new Rect(tx, y + 3f * s, tw, q.H - 9f * s), q.C, _hmsNote); break;
                case 3: UIKit.Label(new Rect(tx, y + 3f * s, tw, q.H - 9f * s), q.C, _hmsWarn); break;
            }
        }

        // the home view: the settlement's middle, framed wider on a tall screen
        private void ResetView()
        {
            // The target sits 1.5 above the residents' centre; a portrait screen gets radius 30
            // instead of 26 and a slightly smaller polar angle.
            _tgt = RosterCentre() + Vector3.up * 1.5f;
            bool tall = Screen.height > Screen.width;
            _rad = tall ? 30f : 26f;
            // -1 cancels any radius easing still pending in PlaceCamera.
            _radWant = -1f;
            _th = 0.35f;
            _ph = tall ? 1f : 1.1f;
            _follow = false;
            _cfFly = -1;
        }

        // the middle of everyone who lives here, or the valley's centre when nobody does
        private Vector3 RosterCentre()
        {
            // With no residents, the fallback point is x 0 and z = -Cz, on the terrain height at
            // (0, Cz), the same z sign flip OrbitClears uses when reading terrain.
            if (_run == null || _run.Residents.Count == 0)
                return new Vector3(0f, _terrain != null ? (float)_terrain.Y(0d, _W.Cz) : 0f, -(float)_W.Cz);
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (var res in _run.Residents)
            {
                var w = res.Sim != null ? res.Sim.World : null;
                if (w == null) continue;
                // Only residents with a world position count toward the average.
                sum += ResidentView.UnitToUnity(_W, _terrain, w.X, w.Y); n++;
            }
            // Residents exist but none has a world position, so the same fallback point is used.
            if (n == 0)
                return new Vector3(0f, _terrain != null ? (float)_terrain.Y(0d, _W.Cz) : 0f, -(float)_W.Cz);
            sum /= (float)n;
            return sum;
        }

        // the orbit camera, eased toward its wanted radius and tilt each frame
        private void PlaceCamera()
        {
            if (_cam == null) return;
            // Any non-finite target, radius or angle resets the view instead of placing the camera
            // at an invalid position.
            if (!Finite(_tgt) || !float.IsFinite(_rad) || !float.IsFinite(_th) || !float.IsFinite(_ph))
            {
                Debug.LogError("[VALE] camera guard: a non-finite framing (" + _tgt.ToString() + " r " + _rad.ToString() + ") -- back to the home view");
                ResetView();
            }
            if (_radWant > 0f)
            {
                // Each frame closes min(1, dt·3) of the gap; at 50 frames a second that is 6
                // percent per frame, and within 0.05 the easing stops.
                _rad += (_radWant - _rad) * Mathf.Min(1f, Time.unscaledDeltaTime * 3f);
                if (Mathf.Abs(_rad - _radWant) < 0.05f) _radWant = -1f;
            }
            if (_phWant > 0f)
            {
                _ph += (_phWant - _ph) * Mathf.Min(1f, Time.unscaledDeltaTime * 3f);
                if (Mathf.Abs(_ph - _phWant) < 0.005f) _phWant = -1f;
            }
            float dt = Time.unscaledDeltaTime;
            // While the pan timer runs and the camera is not following, the target height eases
            // toward _panY at rate 4 but never drops below _panY minus 1.2; following cancels the
            // timer.
            if (_panYT > 0f)
            {
                _panYT -= dt;
                if (_follow) _panYT = 0f;
                else
                {
                    _tgt.y += (_panY - _tgt.y) * Mathf.Min(1f, dt * 4f);
                    float floor = _panY - 1.5f + 0.3f;
                    if (_tgt.y < floor) _tgt.y = floor;
                }
            }
            CameraLift(dt);
            // CameraLift's offsets are subtracted from the angle and radius for this frame only;
            // the stored values are left as they were.
            float ph = _ph - _liftPh;
            float rad = _rad - _liftRad;
            float sp = Mathf.Sin(ph), cp = Mathf.Cos(ph);
            // ph is measured from straight up and th around the vertical; with ph 1 and radius 26
            // the camera sits about 14 above the target and about 21.9 out, toward -z when th is
            // 0.
            _cam.transform.position = _tgt + rad * new Vector3(sp * Mathf.Sin(_th), cp, -sp * Mathf.Cos(_th));
            _cam.transform.LookAt(_tgt, Vector3.up);
            // Portrait screens get the wider field of view.
            _cam.fieldOfView = Screen.height > Screen.width ? 52f : 42f;
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 320f;
        }

        // whether the line from the target out to the camera stays above the ground
        private bool OrbitClears(Vector3 t, float th, float ph, float rad)
        {
            float sp = Mathf.Sin(ph);
            float dx = rad * sp * Mathf.Sin(th);
            float dy = rad * Mathf.Cos(ph);
            float dz = -rad * sp * Mathf.Cos(th);
            // Nine points are sampled along the line from target to camera; each must be 0.35
            // above the terrain and the camera point itself 1 above, with the terrain read at (x,
            // -z).
            for (int k = 1; k <= 9; k++)
            {
                float f = k / 9f;
                float x = t.x + dx * f;
                float y = t.y + dy * f;
                float z = t.z + dz * f;
                if (y < (float)_terrain.Y(x, -z) + (k == 9 ? 1f : 0.35f)) return false;
            }
            return true;
        }
    }
}
