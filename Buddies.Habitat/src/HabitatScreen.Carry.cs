using System;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Cards.Life;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Data;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Live;
using Buddies.Net;
using Buddies.Scan;
using Buddies.UI;
using Buddies.UI.Kit;
using UnityEngine;

namespace Buddies.Habitat
{
    public sealed partial class HabitatScreen : MonoBehaviour, ILifeRows
    {
        // ===============================================================
        // resident carry: a resident lifted off the ground and set down
        // ===============================================================

        private void BeginLift(int i, Vector2 p0)
        {
            // Lifting a dead resident is refused at once; the gesture is marked spent so the rest
            // of the drag does nothing.
            var v = _views[i];
            if (!v.R.Sim.Alive)
            {
                ValeFeel.Refuse();
                _g = G.Spent;
                return;
            }
            // Lifting takes over the view: it stops follow mode, ends any tour and selects this
            // resident.
            _g = G.CarryRes;
            _carry = v;
            _carryT = 0f;
            _follow = false;
            _tour = -1;
            _sel = i;

            // The hand sits on a plane 4.096 above the ground under the pointer; when the pointer
            // ray misses that plane, the resident is held the same height straight above where it
            // stands.
            if (!PlanePoint(p0, 4.096f, out Vector3 hand))
                hand = v.Pos + Vector3.up * 4.096f;
            // The resident is shown held at once, before the Vale answers, so the lift feels
            // immediate.
            v.BeginHeld(hand);

            // The callback may arrive after the player has let go or lifted someone else, so it
            // only clears the carry state if that state still points at this resident.
            _run.Lift(v.R, (ok, fright) =>
            {
                if (!ok)
                {
                    v.EndHeld(v.Pos);
                    if (ReferenceEquals(_carry, v)) { _carry = null; _g = G.Spent; }
                    ValeFeel.Refuse();
                    return;
                }
                v.SetFright(fright);
                ValeFeel.Lift(fright);
                Bubble(v, fright ? "!" : "~ lifted ~", fright ? BubbleWarn : BubbleCare);
                Guide.Mark("vale.lift.ok", fright ? "fright" : "calm");
            });
        }

        /// <summary>
        /// A missed plane hit leaves the resident where it was last held instead of snapping it
        /// elsewhere.
        /// </summary>
        private void CarryResTick(float dt, Vector2 p0)
        {
            if (_carry == null) return;
            if (PlanePoint(p0, 4.096f, out Vector3 hand))
                _carry.MoveHeld(OverPad(hand));

            var land = _carry.LandingPoint;
            // The hand light shows the landing point and is flagged when the ground there is not
            // open.
            _fx.HandLight(land, !GroundOpen(land, -1), 1f);

            // the Vale hears where the resident is carried at a throttled beat
            _carryT -= dt;
            if (_carryT <= 0f)
            {
                // CS_GAP sets the beat, so the Vale hears about the carry at most once per CS_GAP
                // seconds however fast frames come.
                _carryT = CS_GAP;
                ResidentView.UnityToUnit(_W, land, out double ux, out double uy);
                _run.Carry(_carry.R, ux, uy);
            }
            EdgePan(p0, dt);
        }

        private void EndLift()
        {
            // The carry is cleared and the hand light is turned off even when nothing was being
            // carried, so the state is always reset on release.
            var v = _carry;
            _carry = null;
            _fx.HandLight(null, false, 1f);
            if (v == null) return;

            var land = v.LandingPoint;
            ResidentView.UnityToUnit(_W, land, out double ux, out double uy);
            v.EndHeld(land);
            // Fright is read before the async call so the reaction matches the resident's state at
            // the moment it was set down.
            bool fright = v.Fright;
            _run.SetDown(v.R, ux, uy, (ok, x, y) =>
            {
                // the Vale may settle the resident elsewhere than asked
                v.Relocate(ResidentView.UnitToUnity(_W, _terrain, x, y));
                if (ok)
                {
                    v.Expr.Play(fright ? "shakeOff" : "content", 3);
                    Guide.Mark("vale.setdown.ok", fright ? "fright" : "calm");
                }
            });
        }

        // ===============================================================
        // object carry: a thing taken from the ground and dropped again
        // ===============================================================

        private void BeginCarryObj(int idx, Vector2 p0, bool small)
        {
            // A negative index means nothing was hit, and the gesture is spent.
            if (idx < 0)
            {
                _g = G.Spent;
                return;
            }
            _g = G.CarryObj;
            _heldIdx = idx;
            _giftPending = false;
            _moveT = 0f;
            _offerT = 0f;

            // The index may be past the end of the Vale's list; the kind is then -1 until the Vale
            // says otherwise.
            var obj = idx < _run.Vale.Objects.Count ? _run.Vale.Objects[idx] : null;
            _heldKind = obj is null ? -1 : obj.Kind;

            _heldPoint = PlanePoint(p0, OBJ_CARRY_H, out Vector3 hand) ? hand : _objects.WorldOf(idx);
            _objects.HeldWorld = _heldPoint;

            _run.Take(idx, ok =>
            {
                if (!ok)
                {
                    // A refused take undoes the local hold, but the take feedback below has
                    // already played by then.
                    CancelHeld();
                    ValeFeel.Refuse();
                }
            });
            ValeFeel.Take();
        }

        private void CarryObjTick(float dt, Vector2 p0)
        {
            if (_heldIdx < 0) return;
            if (PlanePoint(p0, OBJ_CARRY_H, out Vector3 hand))
                _heldPoint = OverPad(hand);
            _objects.HeldWorld = _heldPoint;

            // The terrain is sampled at (x, -z) because the Vale's y axis runs opposite to Unity's
            // z.
            var ground = new Vector3(_heldPoint.x, (float)_terrain.Y(_heldPoint.x, -_heldPoint.z), _heldPoint.z);
            // A kind of -1 is clamped to 0 so the open-ground test always gets a valid kind.
            _fx.HandLight(ground, !GroundOpen(ground, Math.Max(0, _heldKind)), 0.8f);
            EdgePan(p0, dt);

            _moveT -= dt;
            if (_moveT <= 0f)
            {
                // The held position is sent to the Vale at most every 0.1 s.
                _moveT = 0.1f;
                ResidentView.UnityToUnit(_W, ground, out double ux, out double uy);
                _run.MoveHeld(ux, uy);
            }
        }

        private void EndCarryObj()
        {
            if (_heldIdx < 0) return;
            DropHeld(new Vector3(_heldPoint.x, (float)_terrain.Y(_heldPoint.x, -_heldPoint.z), _heldPoint.z));
        }

        // Drops the held thing at a ground point; dropped inside a home, it
        // becomes a gift to that home.
        private void DropHeld(Vector3 land)
        {
            ResidentView.UnityToUnit(_W, land, out double ux, out double uy);
            // The index is copied before CancelHeld resets _heldIdx, because the gift callback
            // needs it.
            int idx = _heldIdx;
            _run.Drop(ux, uy, null);

            // Without a hearth there are no homes, and hid stays -1.
            int hid = _run.Vale.Hearth is null ? -1 : Hearth.InsideHome(_run.Vale, ux, uy);
            if (hid >= 0 && idx >= 0)
            {
                _run.GiftHome(idx, hid, ok =>
                {
                    if (ok)
                        Debug.Log("[VALE] the operator's gift (object " + idx + ") placed in home " + hid);
                });
            }
            ValeFeel.Drop();
            CancelHeld();
        }

        private void CancelHeld()
        {
            _heldIdx = -1;
            _giftPending = false;
            _heldKind = -1;
            _objects.HeldWorld = null;
            _objects.OfferGlow = 0f;
            _fx.HandLight(null, false, 1f);
            // Every resident stops reaching, not only the last offer target.
            foreach (var v in _views)
                v.ReachFor(null, 0f);
            _offerTo = null;
        }

        // Every frame while something is held: find who it was taken by, or
        // the nearest free resident to reach for it and offer it to them.
        private void HeldTick(float dt)
        {
            if (_heldIdx < 0) return;
            var vale = _run.Vale;
            var obj = _heldIdx < vale.Objects.Count ? vale.Objects[_heldIdx] : null;
            // The thing counts as in hand only while it still exists, is present and is the Vale's
            // held thing.
            bool inHand = !(obj is null) && obj.Present && vale.Held == _heldIdx;

            // it left the hand toward the one it was offered to: eaten or taken to play
            if (!inHand && _offerTo != null && _heldIdx >= 0)
            {
                int k = _run.IndexOf(_offerTo);
                if (k >= 0 && k < _views.Count)
                {
                    var v = _views[k];
                    // When the thing is gone or no longer present, it was eaten; when it still
                    // exists, it was taken to play.
                    bool eaten = obj is null || !obj.Present;
                    Bubble(v, eaten ? "they eat from your hand!" : "they take it to play", BubbleCare);
                    _fx.Sparkles(v.Head + Vector3.up * 0.3f, TouchFx.MINT, 12, LIFT_OUT);
                    v.Expr.Play("jump", 3);
                    v.Cue(eaten ? ValeCue.Fed : ValeCue.Gift);
                    ValeFeel.EatFromHand();
                    if (eaten) Guide.Mark("vale.eat", null);
                }
                // The gesture state is read before CancelHeld, and the gesture is marked spent
                // only if an object carry was the active gesture.
                bool carrying = _g == G.CarryObj;
                CancelHeld();
                if (carrying) _g = G.Spent;
                return;
            }
            // This catches a thing that slipped out of hand while no carry and no pending gift is
            // holding it here.
            if (!inHand && vale.Held != _heldIdx && _g != G.CarryObj && !_giftPending)
            {
                CancelHeld();
                return;
            }

            // the nearest living resident, neither held nor carried, within reach
            ValeRunner.Resident best = null;
            // 21.16 is a squared distance, so the reach limit is 4.6 units (4.6 × 4.6 = 21.16).
            float bestD = 21.16f;
            int bestI = -1;
            for (int i = 0; i < _views.Count; i++)
            {
                var v = _views[i];
                if (!v.R.Sim.Alive || v.Held || v.R.Sim.World.Carried) continue;
                float d = (v.Head - _heldPoint).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = v.R;
                    bestI = i;
                }
            }
            _offerTo = best;

            float reach = 0f;
            if (best != null)
            {
                _offerT -= dt;
                // Offers repeat every CS_GAP seconds, and only while the Vale still holds this
                // thing.
                if (_offerT <= 0f && vale.Held == _heldIdx)
                {
                    _offerT = CS_GAP;
                    _run.Offer(best, _heldIdx);
                }
                reach = (float)Reports.Reach(best.Sim);
                // An awake resident with little reach still sways a little around LIFT_PH_MIN,
                // about ±0.1 at 2 rad/s, so the offer looks alive.
                if (reach < LIFT_PH_MIN && !Reports.IsAsleep(best.Sim))
                    reach = LIFT_PH_MIN + 0.1f * Mathf.Sin(Time.time * 2f);
            }
            for (int i = 0; i < _views.Count; i++)
                _views[i].ReachFor(i == bestI ? _heldPoint : (Vector3?)null, i == bestI ? reach * OBJ_CARRY_H : 0f);

            // The glow starts at 0.35 once anyone is in reach and grows with reach, capped at 1.
            _objects.OfferGlow = best != null ? Mathf.Clamp01(0.35f + reach) : 0f;
            _objects.HeldWorld = _heldPoint;
            if (_giftPending)
                _fx.HandLight(new Vector3(_heldPoint.x, (float)_terrain.Y(_heldPoint.x, -_heldPoint.z), _heldPoint.z), false, 0.55f);
        }

        // Gives an item from the store to a resident: it appears in front of
        // them, held, and is offered to them.
        public void GiveBegin(ValeRunner.Resident to, Provisions.Item item)
        {
            if (to is null || item is null) return;
            // a held gift wins the hand: let it land where the hand is NOW,
            // so the new thing goes next.
            if (_heldIdx >= 0)
                DropHeld(new Vector3(_heldPoint.x,
                    (float)_terrain.Y(_heldPoint.x, -_heldPoint.z), _heldPoint.z));

            string refusal = Provisions.Refusal(_run.Vale, item);
            if (refusal != null)
            {
                Banner(refusal);
                ValeFeel.Refuse();
                Guide.Mark("vale.give.no", item.Id);
                return;
            }
            if (_store.Inventory(item.Id) <= 0)
            {
                // nothing remains of it: name the right place to get more
                Banner(item.Name + ": NONE LEFT -- " +
                    (_store.IsHomeRole ? "BUY MORE ON YOUR PHONE AND SEND IT HERE" : "BUY MORE AT THE MARKET (THE PROVISIONER)"));
                ValeFeel.Refuse();
                Guide.Mark("vale.give.no", item.Id);
                return;
            }

            int i = _run.IndexOf(to);
            if (i < 0 || i >= _views.Count) return;
            var v = _views[i];

            // a point one arm's length IN FRONT of them (toward the camera),
            // held above the ground
            Vector3 away = -_cam.transform.forward; away.y = 0f;
            // When the camera looks straight down, the flattened forward vector is near zero, so a
            // fixed back direction is used instead.
            if (away.sqrMagnitude < 0.0001f) away = Vector3.back;
            var land = v.Pos + away.normalized * 2.3f;
            land.y = (float)_terrain.Y(land.x, -land.z) + OBJ_CARRY_H + CARE_HOLD_S;
            ResidentView.UnityToUnit(_W, land, out double gx, out double gy);

            _heldPoint = land;
            _objects.HeldWorld = land;

            _run.Give(to, item.Kind, item.Keep, gx, gy, idx =>
            {
                if (idx < 0)   // the Vale is full of things
                { _objects.HeldWorld = null; Banner("THE VALE COULD NOT TAKE THE " + item.Name + " -- it is full of things");
                    ValeFeel.Refuse(); Guide.Mark("vale.give.no", item.Id); return; }
                // Stock is spent only after the Vale has accepted the thing, so a full Vale costs
                // the player nothing.
                _store.SpendInventory(item.Id);
                NoteHandFed(item);
                // The save runs at once so a spent item is never lost to a later failure.
                SaveFull("gift " + item.Id);   // the hand that gave it: keep it whatever else fails

                // _giftPending keeps HeldTick from cancelling the hold before the Vale reports it
                // as held.
                _heldIdx = idx; _heldKind = item.Kind; _giftPending = true;
                // Starting _offerT at CS_GAP delays the first repeat offer by one beat.
                _offerTo = to; _offerT = CS_GAP;
                Bubble(v, "you offer the " + item.Name.ToLowerInvariant(), BubbleYou);
                // it leaves the operator's hand (the Vale Fx)
                ValeFeel.Give();
                Guide.Mark("vale.give.ok", item.Id);
            });
        }

        // ===============================================================
        // the field journal (one sheet)
        // ===============================================================

        // Off where it has no business to open (no wilds, a fault) or where
        // the layout leaves it no room.
        private bool JournalKeyOn => _run != null && _run.Vale.Wilds != null
            && !_jFault && UiLayout.KB(UiSchema.ValeJournal);

        private float JournalSlot(float w) => JournalKeyOn ? w : 0f;

        // The journal key: a disc with a journal glyph, centred on my and
        // ending at rx. Returns the x the row continues at.
        private float JournalKey(float rx, float my, float key)
        {
            if (!JournalKeyOn) return rx;
            var r = new Rect(rx - key, my - key / 2, key, key);
            JournalKeyDraw(r, false);
            return r.x - 6f * UIKit.Scale;
        }

        // The same key drawn as a chip in the classic layout.
        private void JournalKeyClassic(Rect r) { if (JournalKeyOn) JournalKeyDraw(r, true); }

        // ONE key, two laid positions. On gets the sheet's teal, off the line
        // colour. pad is the glyph's margin: a fifth of the key keeps the book
        // legible.
        private void JournalKeyDraw(Rect r, bool classic)
        {
            var p = ArchiveTheme.P;
            bool open = _sheet == Sheet.Journal;
            Guide.Target("vale.journal", r);
            bool pressed = UIKit.Button(r, "", classic ? UIKit.Chip : GUIStyle.none);
            Hint.For(r, HN_JOURNAL, HW_JOURNAL);
            if (Event.current.type == EventType.Repaint)
            {
                if (!classic)
                    GUI.DrawTexture(r, UIKit.Disc(A(p.Deep, 0.9f), open ? p.Teal : p.Line, 0.09f));
                var old = GUI.color;
                var ink = open ? p.Teal : p.Ink;
                GUI.color = new Color(ink.r, ink.g, ink.b, old.a);
                // With pad at a fifth of the key, a 40 px key leaves a 24 px glyph.
                float pad = r.width * 0.2f;
                GUI.DrawTexture(new Rect(r.x + pad, r.y + pad, r.width - 2 * pad, r.height - 2 * pad), JournalGlyph());
                GUI.color = old;
            }
            if (pressed && Guide.Allows("vale.journal")) ToggleJournal();
        }

        // The journal glyph: white cells on a clear 66x66 texture, each cell
        // 4 px, tinted when drawn.
        private static Texture2D JournalGlyph()
        {
            // The glyph is built once and then cached.
            if (_jGlyph != null) return _jGlyph;
            // cells: x, y, w, h (top-down rows)
            var rle = new[] { 1,3,6,2, 9,3,6,2, 1,3, 2,11,13,3, 2,11, 1,12,6,2, 9,12,6,2, 7,4, 2,10,3,6, 3,
                1, 3,9,3,1, 10,6,3,1, 10,9,3,1 };
            var px = new Color32[66 * 66];
            // The i + 3 bound skips a trailing group shorter than four numbers.
            for (int i = 0; i + 3 < rle.Length; i += 4)
                for (int y = rle[i + 1] * 4; y < (rle[i + 1] + rle[i + 3]) * 4; y++)
                    for (int x = rle[i] * 4; x < (rle[i] + rle[i + 2]) * 4; x++)
                    {
                        // Each cell is shifted one pixel right and the rows are flipped, because
                        // texture rows run from the bottom up.
                        int X = x + 1, iy = 65 - (y + 1);
                        if (X < 0 || X >= 66 || iy < 0 || iy >= 66) continue;
                        px[iy * 66 + X] = new Color32(255, 255, 255, 255);
                    }
            _jGlyph = new Texture2D(66, 66, TextureFormat.RGBA32, false) { name = "ui-pix-journal", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            _jGlyph.SetPixels32(px);
            // Apply with true frees the CPU copy; the pixels cannot be read back after this.
            _jGlyph.Apply(false, true);
            return _jGlyph;
        }

        private void ToggleJournal()
        {
            if (_sheet == Sheet.Journal) { _sheet = Sheet.None; ValeFeel.Sheet(); return; }
            OpenJournal();
            ValeFeel.Sheet();
        }

        private void OpenJournal()
        {
            _sheet = Sheet.Journal;
            // -1 lets the sheet's top be laid out fresh.
            _sheetTopPx = -1f;
            // Build right NOW, not on the next Update: the overlay pass reads
            // _jRows in this same Gui pass, and stale or empty rows would
            // draw NOTHING for a frame.
            _jRows = null;
            try { JournalBuild(); }
            catch (System.Exception e) { JournalFault(e); }
        }

        // A snapshot that throws must not ride OUT of a Gui pass and must not
        // be retried every frame. Stop the writer, close an open sheet, speak
        // one calm line.
        private void JournalFault(Exception e)
        {
            _jFault = true;
            _jRows = null;
            if (_sheet == Sheet.Journal) _sheet = Sheet.None;
            Debug.LogError("[VALE] THE FIELD JOURNAL stopped: " + e);
            Banner("THE FIELD JOURNAL STOPPED - " + e.GetType().Name);
        }

        // Called from Update. The snapshot refreshes while the sheet is open
        // and the day has turned enough to change an answer.
        private void JournalTick(float dt)
        {
            HomeSheetTick(dt);   // the Home sheet's own deadline
            if (_run == null || _jFault) return;
            if (_sheet != Sheet.Journal) return;
            try
            {
                var v = _run.Vale;
                // no wilds: nothing to show, close it
                if (v.Wilds == null)
                {
                    _sheet = Sheet.None;
                    return;
                }
                // A new Vale object or a new palette forces a rebuild even between turns.
                bool obj = !ReferenceEquals(v, _jVale), col = !ReferenceEquals(ArchiveTheme.P, _jPal);
                _jT -= dt;
                if (_jRows != null && !obj && !col && !_jDirty)
                {
                    // same world and skin: refresh only at the turn, and only
                    // when the Vale has ticked since
                    if (_jT > 0f || v.Tick == _jTick) return;
                }
                // Rows from another world are dropped before the rebuild so none of them survive
                // it.
                if (obj) _jRows = null;   // the rows belong to the world
                JournalBuild();
            }
            catch (System.Exception e) { JournalFault(e); }
        }
    }
}
