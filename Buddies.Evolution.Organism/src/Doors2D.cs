using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
	/// <summary>
	/// The headless 2-D verb doors: the ports the shell drives on the
	/// PLAY LINE apart from the 1-D Doors.cs, which these mirror. A 2-D
	/// sim's X/Y live on sim.World; vale effects land in the vale's ONE
	/// store (`world.Shared`) where there is one.
	///
	/// Every door is gated by `Live2D(sim)` (a 1-D sim never reaches a
	/// 2-D drive).
	/// </summary>
	public static class Doors2D
	{
		private static bool Live2D(Sim sim)
		{
			return sim != null && sim.Alive && sim.World != null && sim.World.Dim == 2;
		}

		/// <summary>The drive's target iff the raw index names a PRESENT
		/// object.</summary>
		private static WorldObject PresentAt(World w, int idx)
		{
			if (idx < 0 || idx >= w.Objects.Count)
			{
				return null;
			}
			WorldObject o = w.Objects[idx];
			return (o == null || !o.Present) ? null : o;
		}

		/// <summary>True when the object at idx is a build SITE — verbs
		/// refuse sites.</summary>
		private static bool IsSite(World w, int idx)
		{
			// A site belongs to the vale's build store; without a shared store nothing counts as a
			// site.
			return w.Shared != null && World2DBuild.StructureOfSite(w.Shared, idx) >= 0;
		}

		/// <summary>The curator's hand on the field; MIRRORS the 1-D SetHand.</summary>
		public static bool SetHand2(Sim sim, double x, double y)
		{
			if (!Live2D(sim))
			{
				return false;
			}
			// Validate BOTH coordinates before ANY write — a NaN must leave
			// HandX/HandY untouched (the pair).
			if (!Js.IsFinite(x) || !Js.IsFinite(y))
			{
				return false;
			}
			// Both coordinates are clamped to [0,1] only after the finite check, so a refused call
			// writes neither.
			sim.HandX = Js.Clamp01(x);
			sim.HandY = Js.Clamp01(y);
			sim.HandT = sim.Clocks.Bio;
			sim.HandTotal++;
			if (!sim.DidHand)
			{
				sim.DidHand = true;
				if (sim.LifeLog != null && sim.LifeLog.Count < 512)
				{
					sim.LifeLog.Add(new LifeLogEntry { T = sim.HandT.Value, Kind = "milestone", Note = "the curator's hand entered its world" });
				}
			}
			return true;
		}

		/// <summary>MIRRORS the 1-D SetMarks: the vale's store takes the
		/// sanitized marks, and an unchanged set is a no-op; a changed set
		/// resets the mark familiarity and clears MarkIn.</summary>
		public static bool SetMarks2(Sim sim, IList<WorldMark> marks)
		{
			if (!Live2D(sim) || marks == null)
			{
				return false;
			}
			World w = sim.World;
			// The shared store gets its own copy of the marks, written even when the local set is
			// unchanged.
			List<WorldMark> next = ValeShared.SanMarks(marks);
			WorldStep.EnsureMarks(w);
			if (w.Shared != null)
			{
				w.Shared.Marks = new List<WorldMark>(next);
			}
			bool same = w.Marks.Count == next.Count;
			if (same)
			{
				for (int i = 0; i < next.Count; i++)
				{
					if (Math.Abs(w.Marks[i].X - next[i].X) > 1e-6 || Math.Abs(w.Marks[i].Y - next[i].Y) > 1e-6 || w.Marks[i].Kind != next[i].Kind)
					{
						same = false;
						break;
					}
				}
			}
			if (same)
			{
				return true;
			}
			w.Marks = next;
			w.MarkFam = new float[8];
			sim.MarkIn = -1;
			if (next.Count > 0 && !sim.DidMark)
			{
				sim.DidMark = true;
				WorldStep.LogLife(sim, "milestone", "learned the lie of the land");
			}
			return true;
		}

		/// <summary>Placing rebuilds the store's spatial feet FIRST, then
		/// places.</summary>
		public static bool Place2(Sim sim, int kind, double x, double y, bool persist = false, bool fresh = false)
		{
			if (!Live2D(sim))
			{
				return false;
			}
			if (sim.World.Shared != null)
			{
				// The spatial feet are rebuilt so the placement tests against the store's current
				// objects.
				World2DFoot.Rebuild(sim.World.Shared);
			}
			return World2DStep.PlaceAt2D(sim, kind, x, y, persist, fresh);
		}

		/// <summary>Lift a present, non-site object into the hold.</summary>
		public static bool TakeObject2(Sim sim, int idx)
		{
			if (!Live2D(sim))
			{
				return false;
			}
			World w = sim.World;
			if (PresentAt(w, idx) == null || IsSite(w, idx))
			{
				return false;
			}
			World2DStep.SetHeld(w, idx);
			if (!sim.DidTake)
			{
				sim.DidTake = true;
				WorldStep.LogLife(sim, "milestone", "the first time something was lifted");
			}
			return true;
		}

		/// <summary>Writes the target (clamped to 0.05..0.95 per component,
		/// non-finite keeps the current value), then SNAP-OPENS when it is
		/// not the held object.</summary>
		public static bool MoveObject2(Sim sim, int idx, double x, double y)
		{
			if (!Live2D(sim))
			{
				return false;
			}
			World w = sim.World;
			WorldObject o = PresentAt(w, idx);
			if (o == null || IsSite(w, idx))
			{
				return false;
			}
			if (!Js.IsFinite(x))
			{
				x = o.X;
			}
			if (!Js.IsFinite(y))
			{
				y = o.Y;
			}
			if (x < 0.05)
			{
				x = 0.05;
			}
			else if (x > 0.95)
			{
				x = 0.95;
			}
			if (y < 0.05)
			{
				y = 0.05;
			}
			else if (y > 0.95)
			{
				y = 0.95;
			}
			// The held object is written unsnapped, so it follows the hand freely; only objects on
			// the floor are snapped to an open cell.
			if (idx != World2DStep.HeldRaw(w))
			{
				World2D.SnapOpen(World2D.GridOf(w), ref x, ref y);
				// A snap CHANGES the value, so the foot mirror re-reads
				// BEFORE the write and uses the SNAPPED coordinates.
				if (w.Shared != null)
				{
					World2DFoot.Rebuild(w.Shared);
					World2DFoot.ThingAt(w.Shared, o.Kind, idx, ref x, ref y);
				}
			}
			o.X = x;
			o.Y = y;
			return true;
		}

		/// <summary>Drop the held object WITH explicit placement.
		/// Writes the target, SNAP-OPENS, writes, clears the held slot.</summary>
		public static bool DropObject2(Sim sim, double x, double y)
		{
			if (!Live2D(sim))
			{
				return false;
			}
			World w = sim.World;
			// The hold is read once, so the same index is used for the snap, the release and the
			// home check.
			int i = w.HeldIdx();
			if (i < 0)
			{
				World2DStep.SetHeld(w, -1);   // tidy a stale hold
				return false;
			}
			WorldObject o = w.Objects[i];
			if (!Js.IsFinite(x))
			{
				x = o.X;
			}
			if (!Js.IsFinite(y))
			{
				y = o.Y;
			}
			if (x < 0.05)
			{
				x = 0.05;
			}
			else if (x > 0.95)
			{
				x = 0.95;
			}
			if (y < 0.05)
			{
				y = 0.05;
			}
			else if (y > 0.95)
			{
				y = 0.95;
			}
			// A NaN drop keeps the current spot but still clamps and snaps it, so "drop where it
			// is" can shift slightly.
			World2D.SnapOpen(World2D.GridOf(w), ref x, ref y);
			o.X = x;
			o.Y = y;
			o.Vx = 0;
			o.Vy = 0;
			World2DStep.SetHeld(w, -1);
			if (w.Shared != null)
			{
				// When a home takes the object the foot mirror is not rebuilt and the snapped spot
				// stands.
				if (World2DBuild.CuratorSetIn(w.Shared, i))
				{
					return true;                    // a home keeps what was placed in it
				}
				World2DFoot.Rebuild(w.Shared);
				double px = o.X;
				double py = o.Y;
				World2DFoot.ThingAt(w.Shared, o.Kind, i, ref px, ref py);
				o.X = px;
				o.Y = py;                       // the mirror gated the drop spot
			}
			return true;
		}

		/// <summary>The NaN-as-default sibling: NaN means "drop where it
		/// is".</summary>
		public static bool DropObject2(Sim sim)
		{
			return DropObject2(sim, double.NaN, double.NaN);
		}

		/// <summary>Lock or unlock a present, non-site object; null toggles.</summary>
		public static bool LockObject2(Sim sim, int idx, bool? on = null)
		{
			if (!Live2D(sim))
			{
				return false;
			}
			WorldObject o = PresentAt(sim.World, idx);
			if (o == null || IsSite(sim.World, idx))
			{
				return false;
			}
			o.Locked = on == null ? !o.Locked : on.Value;
			return true;
		}

		/// <summary>Remove a present, non-site object, releasing the hold
		/// on it.</summary>
		public static bool RemoveObject2(Sim sim, int idx)
		{
			if (!Live2D(sim))
			{
				return false;
			}
			World w = sim.World;
			WorldObject o = PresentAt(w, idx);
			if (o == null || IsSite(w, idx))
			{
				return false;
			}
			if (World2DStep.HeldRaw(w) == idx)
			{
				World2DStep.SetHeld(w, -1);
			}
			o.Present = false;
			o.Ttl = -1;
			o.Persist = false;
			return true;
		}

		// ---- lift / carry / set-down -------------------------------------

		/// <summary>Whether the NEXT lift startles — a look at the startle
		/// term's two inputs.</summary>
		public static bool LiftWouldStartle(Sim sim)
		{
			if (sim == null || sim.Chem == null)
			{
				return false;
			}
			float[] c = sim.Chem;
			// Startle when chemical 19 is at least 90, or when chemical 20 is below 30 and the
			// hand moved fast (HandFast 120 or more).
			return c[19] >= 90.0 || (c[20] < 30.0 && sim.HandFast >= 120.0);
		}

		/// <summary>The curator LIFTS the creature: it leaves the world and
		/// its position FREEZES until it is set down. Refused while already
		/// carried.</summary>
		public static bool Lift(Sim sim)
		{
			if (!Live2D(sim))
			{
				return false;
			}
			if (sim.World.Carried)
			{
				return false;
			}
			long bt = sim.Clocks.Bio;
			// The startle reads the affect BEFORE the stim lands.
			bool effort = LiftWouldStartle(sim);
			// Dropping from the build store happens before Carried is set, so the creature leaves
			// any build before it is marked carried.
			World2DBuild.Drop(sim);
			sim.Soc.LiftFright = effort;
			sim.World.Carried = true;
			if (effort)
			{
				BiochemStep.FireStim(sim, 12, 200.0, 0);
			}
			else
			{
				BiochemStep.FireStim(sim, 13, 160.0, 0);
				sim.SocialContact = Math.Min(255.0, sim.SocialContact + 20.0);
			}
			sim.Lifts++;
			sim.LastLiftT = bt;
			WorldStep.Milestone(sim, ref sim.DidLift, "the first time it was lifted");
			return true;
		}

		/// <summary>New carry position: clamp into the walls and snap to the
		/// pad grid.</summary>
		public static bool Carry(Sim sim, double x, double y)
		{
			if (!Live2D(sim) || !sim.World.Carried)
			{
				return false;
			}
			if (!Js.IsFinite(x) || !Js.IsFinite(y))
			{
				return false;
			}
			x = World2D.ClampWall(x);
			y = World2D.ClampWall(y);
			// While carried, the spot is snapped to the pad grid, not the open-cell grid used for
			// objects.
			World2D.SnapPad(World2D.GridOf(sim.World), ref x, ref y);
			sim.World.X = x;
			sim.World.Y = y;
			return true;
		}

		/// <summary>Set the creature DOWN: a non-finite coordinate keeps the
		/// current one, both are clamped into the walls, then the landing
		/// test settles the spot.</summary>
		public static bool SetDown(Sim sim, double x, double y)
		{
			if (!Live2D(sim) || !sim.World.Carried)
			{
				return false;
			}
			World w = sim.World;
			if (!Js.IsFinite(x))
			{
				x = w.X;
			}
			if (!Js.IsFinite(y))
			{
				y = w.Y;
			}
			x = World2D.ClampWall(x);
			y = World2D.ClampWall(y);
			// The foot mirror rebuilds BEFORE the landing so it reads
			// the PROPOSED spot.
			if (w.Shared != null)
			{
				World2DFoot.Rebuild(w.Shared);
			}
			World2DStep.Landing2D(sim, ref x, ref y);
			w.X = x;
			w.Y = y;
			w.Carried = false;
			// Lv is zeroed on landing so no carried velocity carries over into the next step.
			w.Lv = 0;
			BiochemStep.FireStim(sim, 6, 12.0, 0);
			WorldStep.Milestone(sim, ref sim.DidSetDown, "set down gently");
			// A gentle carry needs no fright at lift and chemical 19 still under 90 at set-down;
			// the fright flag is cleared either way.
			if (!sim.Soc.LiftFright && sim.Chem[19] < 90.0)
			{
				sim.Soc.GentleCarries++;
				if (!sim.Soc.DidGentle)
				{
					sim.Soc.DidGentle = true;
					WorldStep.LogLife(sim, "milestone", "carried without fear");
				}
			}
			sim.Soc.LiftFright = false;
			return true;
		}

		/// <summary>The curator SHOWS an action on a kind: kind and action
		/// range-validate, vs and x/y must be finite; the rest lives in
		/// World2DSoc.CuratorShows.</summary>
		public static bool Demonstrate(Sim sim, int kind, int action, double vs, double x, double y)
		{
			if (!Live2D(sim) || sim.World.Shared == null)
			{
				return false;
			}
			// Kind must be below 20 and action an index into Norvanor.ACTIONS; the 1-D word grammar
			// also uses 20 columns per row.
			if (kind < 0 || kind >= 20 || action < 0 || action >= Norvanor.ACTIONS.Length)
			{
				return false;
			}
			if (!Js.IsFinite(vs) || !Js.IsFinite(x) || !Js.IsFinite(y))
			{
				return false;
			}
			World2DSoc.CuratorShows(sim.World.Shared, action, kind, vs, x, y);
			return true;
		}

		/// <summary>Blueprint placement into THIS curator's store; returns
		/// the accepted floor index, or -1.</summary>
		public static int PlaceBlueprint(Sim sim, string key, double x, double y)
		{
			string why;
			return PlaceBlueprint(sim, key, x, y, out why);
		}

		/// <summary>As above, with the NAMED reason a raise was refused,
		/// exactly as the build store returns it.</summary>
		public static int PlaceBlueprint(Sim sim, string key, double x, double y, out string why)
		{
			// Set before the gate so a refused call still hands back a reason in why.
			why = "THE VALE IS NOT RUNNING";
			if (!Live2D(sim) || sim.World.Shared == null)
			{
				return -1;
			}
			return World2DBuild.PlaceBlueprint(sim.World.Shared, key, x, y, out why);
		}

		/// <summary>The 2-D OFFER: only the object the sim currently holds
		/// can be offered.</summary>
		public static bool Offer(Sim sim, int idx)
		{
			if (!Live2D(sim))
			{
				return false;
			}
			// A negative index is refused here, so a creature holding nothing can never make an
			// offer.
			if (idx < 0 || idx != sim.World.HeldIdx())
			{
				return false;
			}
			sim.OfferIdx = idx;
			sim.OfferT = sim.Clocks.Bio;
			return true;
		}

		/// <summary>The vale's light: rounded half-up (floor(x+0.5)) and
		/// clamped to [0,255]; non-finite rejected.</summary>
		public static bool SetValeLight(ValeShared v, double level)
		{
			if (v == null || v.Wilds == null || !Js.IsFinite(level))
			{
				return false;
			}
			// Rounds half up: 2.5 gives 3 and -0.5 gives 0; the result is then clamped to 0..255.
			int n = (int)Math.Floor(level + 0.5);
			v.Wilds.Light = n < 0 ? 0 : (n > 255 ? 255 : n);
			return true;
		}

		/// <summary>Plant the HELD object; gates inside Wilds.PlantHeld.</summary>
		public static bool PlantHeld(Sim actor, int objIdx)
		{
			if (!Live2D(actor) || actor.World.Shared == null)
			{
				return false;
			}
			ValeShared v = actor.World.Shared;
			bool ok = Wilds.PlantHeld(v, objIdx);
			if (ok)
			{
				// Feet are rebuilt only after a successful plant, so a refusal leaves the mirror
				// as it was.
				World2DFoot.Rebuild(v);
			}
			return ok;
		}

		/// <summary>Hand a wild home to a named mortal (ownership only).</summary>
		public static bool GiftHome(ValeShared v, int objIdx, int homeId)
		{
			// No Live2D gate here: the gift acts on the shared store directly, with no creature
			// involved.
			bool ok = Hearth.CuratorGift(v, objIdx, homeId);
			if (ok)
			{
				World2DFoot.Rebuild(v);
			}
			return ok;
		}

		/// <summary>A wild prop becomes a keepsake of the giver.</summary>
		public static bool TakeKeepsake(Sim giver, int objIdx)
		{
			if (!Live2D(giver) || giver.World.Shared == null)
			{
				return false;
			}
			bool ok = Wilds.TakeKeepsake(giver, objIdx);
			if (ok)
			{
				World2DFoot.Rebuild(giver.World.Shared);
			}
			return ok;
		}
	}
}
