using System;
using System.Collections.Generic;

namespace Buddies.Evolution.Organism
{
	/// <summary>
	/// Doors.cs — the WORD, TOUCH, DAYLIGHT, MARK, OBJECT and KEEPER-HAND
	/// doors of the 1-D world (the 2-D twins live in Doors2D.cs).
	///
	/// Like every verb door this is NOT a birth reset class: a creature's
	/// marks, heard words and the keeper's hand are of ITS LIFE, so they
	/// persist. All sit OUTSIDE the clocked body: none advances a clock and
	/// none of them consumes randomness. The milestones are the existing
	/// gated DidHear / DidPet / DidPraise / DidLight / DidHand / DidMark /
	/// DidTake flags; a mark change clears `MarkIn`.
	///
	/// Words are plain lowercase letters a-z.
	/// </summary>
	public static class Doors
	{
		/// <summary>
		/// Ticks a new hearing stays current in sim.Heard; the ring voices last RING_TTL instead.
		/// </summary>
		public const int HEARD_TTL = 12;
		/// <summary>
		/// Hearings closer than this many bio ticks apart are inaudible; Say drains on the same
		/// gate.
		/// </summary>
		public const int HEAR_COOLDOWN = 6;
		/// <summary>
		/// Contact gained per hearing or touch, capped at 255 like the other affect values.
		/// </summary>
		public const int HEAR_CONTACT = 18;
		public const int HEAR_LONELY = 10;
		public const double HEARD_DECAY = 0.995;
		public const int RING_TTL = 96;
		/// <summary>
		/// The ring keeps at most this many distinct word slots; the oldest entry is dropped first.
		/// </summary>
		public const int RING_MAX = 4;
		/// <summary>
		/// Caps both one Say call and the pending queue; it is also the first ledger slot that
		/// eviction may reuse, so slots below it are never evicted.
		/// </summary>
		public const int SAY_MAX = 16;
		public const double PET_DEFAULT = 96;
		public const int TOUCH_COOLDOWN = 6;

		// ---- word ledger helpers ----------------------------------------

		/// <summary>Align `sim.WordsLedger` to the vale's CURRENT size.
		/// Founding slots keep their cells; a ledger on a DIFFERENT size is
		/// rebuilt to fit, carrying over every slot that still fits.</summary>
		public static WordSlot[] EnsureWords(Sim sim)
		{
			WordSlot[] words = sim.WordsLedger;
			// The slot count follows the vale's current size, so a cached ledger can go stale when
			// that size changes.
			int want = Words.SlotsOf(sim);
			if (words != null && words.Length == want)
			{
				return words;
			}
			WordSlot[] old = words;
			words = Words.FoundingFor(sim);
			if (old != null)
			{
				// Only indices below the new size survive; slots past a shrink are lost, and those
				// past a grow stay as founded.
				for (int i = 0; i < old.Length && i < want; i++)
				{
					if (old[i] != null)
					{
						words[i] = old[i];
					}
				}
			}
			sim.WordsLedger = words;
			return words;
		}

		/// <summary>Clear every plastic trace of one word slot: its grammar
		/// row, its column in every author's past tense, every ring voice
		/// carrying it and the recent hearing of it — a slot BECOMING a new
		/// word starts from nothing.</summary>
		public static void ForgetSlot(Sim sim, int slot)
		{
			// Each grammar row is 20 cells wide; the row is cleared only when Assoc is exactly
			// slots*20, and otherwise left as is.
			int n = 20;
			int words = Words.SlotsOf(sim);
			if (sim.Assoc != null && sim.Assoc.Length == words * n)
			{
				for (int c = 0; c < n; c++)
				{
					sim.Assoc[slot * n + c] = 0f;
				}
			}
			// Pword holds one column per slot for each of the g authors; a length that does not
			// divide evenly is skipped.
			if (sim.Pword != null && sim.Pword.Length % words == 0)
			{
				int g = sim.Pword.Length / words;
				for (int i = 0; i < g; i++)
				{
					sim.Pword[i * words + slot] = 0;
				}
			}
			if (sim.Ring != null)
			{
				// Walks backwards so RemoveAt does not shift entries not yet checked.
				for (int j = sim.Ring.Count - 1; j >= 0; j--)
				{
					if (sim.Ring[j].Tok == slot)
					{
						sim.Ring.RemoveAt(j);
					}
				}
			}
			if (sim.Heard != null && sim.Heard.Tok == slot)
			{
				sim.Heard = null;
			}
		}

		/// <summary>The slot a word lives in: an already known word keeps
		/// its slot, else the first blank slot learns it, else the oldest
		/// slot from SAY_MAX on is forgotten and relearned. -1 when the
		/// word sanitizes to nothing or no slot can take it.</summary>
		public static int WordSlotOf(Sim sim, string word)
		{
			string w = Words.Sanitize(word);
			if (w.Length == 0)
			{
				return -1;
			}
			WordSlot[] l = EnsureWords(sim);
			int blank = -1;
			int old = -1;
			// Eviction picks the smallest learn/hear time T, so the least recently heard slot from
			// SAY_MAX on goes first; ties keep the lower index.
			double oldT = double.PositiveInfinity;
			for (int i0 = 0; i0 < l.Length; i0++)
			{
				if (l[i0] != null && l[i0].W == w)
				{
					return i0;                                               // already known
				}
				if (l[i0] == null && blank < 0)
				{
					blank = i0;
				}
			}
			if (blank >= 0)
			{
				l[blank] = new WordSlot
				{
					W = w,
					C = Words.CellsFor(sim, w),
					T = (int)sim.Clocks.Bio,
					N = 0
				};
				return blank;                                       // a blank slot learns it
			}
			// Slots below SAY_MAX are never evicted, so with every slot from SAY_MAX on empty no
			// slot is found and the result is -1.
			for (int i1 = SAY_MAX; i1 < l.Length; i1++)
			{
				if (l[i1] != null && l[i1].T < oldT)
				{
					oldT = l[i1].T;
					old = i1;
				}
			}
			if (old < 0)
			{
				return -1;
			}
			// The evicted slot's traces are cleared before the new word moves in, so it starts
			// from nothing.
			ForgetSlot(sim, old);
			l[old] = new WordSlot
			{
				W = w,
				C = Words.CellsFor(sim, w),
				T = (int)sim.Clocks.Bio,
				N = 0
			};
			return old;
		}

		public static string WordOfSlot(Sim sim, int slot)
		{
			WordSlot[] l = sim.WordsLedger;
			WordSlot e = (l != null && slot >= 0 && slot < l.Length) ? l[slot] : null;
			return e == null ? null : e.W;
		}

		// ---- the hearing door -------------------------------------------

		/// <summary>A word spoken TO the creature. Inaudible inside the
		/// 6-second hearing cooldown. Returns whether it was heard.</summary>
		public static bool Hear(Sim sim, int slot)
		{
			if (sim == null || !sim.Alive)
			{
				return false;
			}
			if (slot < 0 || slot >= Words.SlotsOf(sim))
			{
				return false;
			}
			// Resizes the ledger first so the slot index checked against SlotsOf is valid in it.
			EnsureWords(sim);
			if (sim.WordsLedger[slot] == null)
			{
				return false;                               // nothing learned under that slot
			}
			return HearSlot(sim, slot);
		}

		public static bool Hear(Sim sim, string word)
		{
			if (sim == null || !sim.Alive)
			{
				return false;
			}
			if (word == null)
			{
				return false;
			}
			// Learning happens here even when the cooldown then refuses the hearing, so a word can
			// take a slot without being heard.
			int slot = WordSlotOf(sim, word);
			if (slot < 0)
			{
				return false;
			}
			return HearSlot(sim, slot);
		}

		private static bool HearSlot(Sim sim, int slot)
		{
			long bio = sim.Clocks.Bio;
			// A never-heard creature counts as last heard at -1e9, which always passes the
			// cooldown.
			double last = sim.LastHeardT == null ? -1e9 : sim.LastHeardT.Value;
			if (bio - last < HEAR_COOLDOWN)
			{
				return false;
			}
			WordSlot[] words = EnsureWords(sim);
			words[slot].T = (int)bio;
			// The hearing count saturates at 65535 instead of growing without limit.
			words[slot].N = Math.Min(65535, words[slot].N + 1);
			sim.Heard = new RingEntry { Tok = slot, Ttl = HEARD_TTL };
			if (sim.Ring == null)
			{
				sim.Ring = new List<RingEntry>();
			}
			// Re-hearing a word moves it to the newest end of the ring instead of making a
			// duplicate; trimming from index 0 then drops the oldest.
			for (int i = sim.Ring.Count - 1; i >= 0; i--)
			{
				if (sim.Ring[i].Tok == slot)
				{
					sim.Ring.RemoveAt(i);
				}
			}
			sim.Ring.Add(new RingEntry { Tok = slot, Ttl = RING_TTL });
			while (sim.Ring.Count > RING_MAX)
			{
				sim.Ring.RemoveAt(0);
			}
			sim.LastHeardT = bio;
			sim.HeardRecency = 255.0;
			sim.HeardTotal++;
			sim.SocialContact = Math.Min(255.0, sim.SocialContact + HEAR_CONTACT);
			// A hearing lowers chemical 20 by HEAR_LONELY, floored at 0.
			sim.Chem[20] = (float)Math.Max(0.0, sim.Chem[20] - HEAR_LONELY);
			if (!sim.DidHear)
			{
				sim.DidHear = true;
				WorldStep.LogLife(sim, "milestone", "first word heard");
			}
			return true;
		}

		// ---- the saying door --------------------------------------------

		/// <summary>Queue words from free text. Returns how many queued.
		/// Non-letters are separators; at most SAY_MAX kept; the progressive
		/// drain happens here and on every hearing-cooldown expiry.</summary>
		public static int Say(Sim sim, string text)
		{
			if (sim == null || !sim.Alive)
			{
				return 0;
			}
			if (text == null)
			{
				return 0;
			}
			List<string> queue = new List<string>();
			string lower = text.ToLowerInvariant();
			System.Text.StringBuilder run = new System.Text.StringBuilder();
			List<string> lexed = new List<string>();
			for (int i1 = 0; i1 < lower.Length; i1++)
			{
				char ch = lower[i1];
				if (ch >= 'a' && ch <= 'z')
				{
					run.Append(ch);
				}
				else if (run.Length > 0)
				{
					lexed.Add(run.ToString());
					run.Length = 0;
				}
			}
			if (run.Length > 0)
			{
				lexed.Add(run.ToString());
			}
			// Only the first SAY_MAX lexed words are considered; anything after is dropped.
			for (int i = 0; i < lexed.Count && queue.Count < SAY_MAX; i++)
			{
				string w = Words.Sanitize(lexed[i]);
				if (w.Length > 0)
				{
					queue.Add(w);
				}
			}
			if (queue.Count == 0)
			{
				return 0;
			}
			if (sim.SayQ == null)
			{
				sim.SayQ = new List<string>();
			}
			// Words beyond what fits in the pending queue are silently dropped, yet the return
			// value still counts them.
			for (int i2 = 0; i2 < queue.Count && sim.SayQ.Count < SAY_MAX; i2++)
			{
				sim.SayQ.Add(queue[i2]);
			}
			// At most one word is spoken now; the rest wait for later DrainSay calls past the
			// cooldown.
			DrainSay(sim);
			return queue.Count;
		}

		/// <summary>Speak the next queued word if the cooldown allows.
		/// Returns whether a word was spoken.</summary>
		public static bool DrainSay(Sim sim)
		{
			if (sim == null || !sim.Alive || sim.SayQ == null || sim.SayQ.Count == 0)
			{
				return false;
			}
			long bio = sim.Clocks.Bio;
			double last = sim.LastHeardT == null ? -1e9 : sim.LastHeardT.Value;
			if (bio - last < HEAR_COOLDOWN)
			{
				return false;
			}
			string w = sim.SayQ[0];
			// The word leaves the queue even when Hear then refuses it, so a refused word is not
			// retried.
			sim.SayQ.RemoveAt(0);
			return Hear(sim, w);
		}

		// ---- the petting door -------------------------------------------

		/// <summary>The shared body of Pet/Praise: ONE
		/// FireStim(9|10) through the chemistry door.
		/// Returns whether it fired.</summary>
		private static bool TouchDoor(Sim sim, double? strength, int stimId, ref bool flag, string note)
		{
			if (sim == null || !sim.Alive)
			{
				return false;
			}
			// An omitted strength means PET_DEFAULT (96); an infinite or NaN value refuses without
			// touching the cooldown.
			double raw = strength == null ? PET_DEFAULT : strength.Value;
			double s = raw;
			if (!Js.IsFinite(s))
			{
				return false;
			}
			if (s < 0.0)
			{
				s = 0.0;
			}
			else if (s > 255.0)
			{
				s = 255.0;
			}
			long bio = sim.Clocks.Bio;
			double last = sim.LastTouchT == null ? -1e9 : sim.LastTouchT.Value;
			// Pet and Praise share one cooldown clock, so a pet blocks a praise for TOUCH_COOLDOWN
			// ticks.
			if (bio - last < TOUCH_COOLDOWN)
			{
				return false;
			}
			sim.LastTouchT = bio;
			sim.TouchTotal++;
			sim.SocialContact = Math.Min(255.0, sim.SocialContact + HEAR_CONTACT);
			sim.HeardRecency = 255.0;
			BiochemStep.FireStim(sim, stimId, s, 0);
			if (!flag)
			{
				flag = true;
				WorldStep.LogLife(sim, "milestone", note);
			}
			return true;
		}

		/// <summary>ONE FireStim(9): PET (default strength 96).</summary>
		public static bool Pet(Sim sim, double? strength = null)
		{
			return TouchDoor(sim, strength, 9, ref sim.DidPet,
				"first time it was touched kindly");
		}

		/// <summary>ONE FireStim(10): PRAISE.</summary>
		public static bool Praise(Sim sim, double? strength = null)
		{
			return TouchDoor(sim, strength, 10, ref sim.DidPraise,
				"first time it was told it did well");
		}

		// ---- the daylight door -------------------------------------------

		/// <summary>The keeper's DAYLIGHT: the level is CLAMPED to [0,255]
		/// (non-finite rejected). Returns whether it accepted.</summary>
		public static bool SetDaylight(Sim sim, double level)
		{
			if (sim == null || !sim.Alive)
			{
				return false;
			}
			if (!Js.IsFinite(level))
			{
				return false;
			}
			if (level < 0.0)
			{
				level = 0.0;
			}
			else if (level > 255.0)
			{
				level = 255.0;
			}
			sim.Light = level;
			sim.LightT = sim.Clocks.Bio;
			sim.LightTotal++;
			if (!sim.DidLight)
			{
				sim.DidLight = true;
				// The first daylight is written straight into LifeLog, at most 512 entries, with
				// no entry once it is full.
				if (sim.LifeLog != null && sim.LifeLog.Count < 512)
				{
					sim.LifeLog.Add(new LifeLogEntry { T = sim.LightT.Value, Kind = "milestone", Note = "first daylight" });
				}
			}
			return true;
		}

		// ---- the keeper's hand -------------------------------------------

		/// <summary>The keeper's hand on the 1-D line: clamped to [0,1]
		/// (non-finite rejected); a 2-D sim refuses.</summary>
		public static bool SetHand(Sim sim, double x)
		{
			if (sim == null || !sim.Alive)
			{
				return false;
			}
			if (sim.World != null && sim.World.Dim == 2)
			{
				return false;
			}
			if (!Js.IsFinite(x))
			{
				return false;
			}
			if (x < 0.0)
			{
				x = 0.0;
			}
			else if (x > 1.0)
			{
				x = 1.0;
			}
			sim.HandX = x;
			sim.HandT = sim.Clocks.Bio;
			sim.HandTotal++;
			if (!sim.DidHand)
			{
				sim.DidHand = true;
				if (sim.LifeLog != null && sim.LifeLog.Count < 512)
				{
					sim.LifeLog.Add(new LifeLogEntry { T = sim.HandT.Value, Kind = "milestone", Note = "the keeper's hand entered its world" });
				}
			}
			return true;
		}

		// ---- the mark door -----------------------------------------------

		/// <summary>The lie of the land: at most 8 finite marks, X clamped to
		/// [0,1] and kind to [0,31]. An unchanged set is a no-op; a changed
		/// set resets the mark familiarity and clears MarkIn.</summary>
		public static bool SetMarks(Sim sim, IList<WorldMark> arr)
		{
			if (sim == null || !sim.Alive || sim.World == null)
			{
				return false;
			}
			if (sim.World.Dim == 2)
			{
				return false;
			}
			if (arr == null)
			{
				return false;
			}
			World w = sim.World;
			List<WorldMark> next = new List<WorldMark>();
			// Non-finite marks are dropped before the cap, so the cap counts only kept marks; a
			// list of 10 with 2 NaNs keeps the first 8 finite ones.
			for (int i = 0; i < arr.Count && next.Count < 8; i++)
			{
				WorldMark m = arr[i];
				if (Js.IsFinite(m.X))
				{
					next.Add(new WorldMark { X = Js.Clamp01(m.X), Kind = JsNum.ClampInt(m.Kind, 0, 31) });
				}
			}
			WorldStep.EnsureMarks(w);
			bool same = w.Marks.Count == next.Count;
			if (same)
			{
				for (int i = 0; i < next.Count; i++)
				{
					// Marks are compared in order with a 1e-6 tolerance; the same marks in another
					// order count as changed.
					if (Math.Abs(w.Marks[i].X - next[i].X) > 1e-6 || w.Marks[i].Kind != next[i].Kind)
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
			// Familiarity is per mark index, so it is reset to 8 zeros whenever the set changes.
			w.MarkFam = new float[8];
			sim.MarkIn = -1;
			// An empty set still replaces the marks but does not earn the milestone.
			if (next.Count > 0 && !sim.DidMark)
			{
				sim.DidMark = true;
				WorldStep.LogLife(sim, "milestone", "learned the lie of the land");
			}
			return true;
		}

		// ---- the object doors --------------------------------------------

		public static bool Place(Sim sim, int kind, double x, bool persist = false, bool fresh = false)
		{
			return WorldStep.Place(sim, kind, x, persist, fresh);
		}

		/// <summary>Lift a present object into the keeper's hold.</summary>
		public static bool TakeObject(Sim sim, int idx)
		{
			if (sim == null || !sim.Alive || sim.World == null)
			{
				return false;
			}
			if (sim.World.Dim == 2)
			{
				return false;
			}
			World w = sim.World;
			if (idx < 0 || idx >= w.Objects.Count)
			{
				return false;
			}
			WorldObject o = w.Objects[idx];
			if (o == null || !o.Present)
			{
				return false;
			}
			// Held records the raw object index, so it stays correct only while the object list
			// keeps its order.
			w.Held = idx;
			if (!sim.DidTake)
			{
				sim.DidTake = true;
				WorldStep.LogLife(sim, "milestone", "the first time something was lifted");
			}
			return true;
		}

		/// <summary>Move a present object; the target is clamped to
		/// 0.05..0.95 and a non-finite one keeps the current value.</summary>
		public static bool MoveObject(Sim sim, int idx, double x)
		{
			if (sim == null || !sim.Alive || sim.World == null)
			{
				return false;
			}
			if (sim.World.Dim == 2)
			{
				return false;
			}
			World w = sim.World;
			if (idx < 0 || idx >= w.Objects.Count)
			{
				return false;
			}
			WorldObject o = w.Objects[idx];
			if (o == null || !o.Present)
			{
				return false;
			}
			if (!Js.IsFinite(x))
			{
				// A non-finite target keeps the current X, which is still clamped below, so an
				// out-of-range object is pulled back into 0.05..0.95.
				x = o.X;
			}
			if (x < 0.05)
			{
				x = 0.05;
			}
			else if (x > 0.95)
			{
				x = 0.95;
			}
			o.X = x;
			return true;
		}

		/// <summary>Drop the held object, optionally moving it first.</summary>
		public static bool DropObject(Sim sim, double? x = null)
		{
			if (sim == null || !sim.Alive || sim.World == null)
			{
				return false;
			}
			if (sim.World.Dim == 2)
			{
				return false;
			}
			// HeldIdx may reject a stale Held, and the hold is cleared then so it stops lingering.
			int h = sim.World.HeldIdx();
			if (h < 0)
			{
				sim.World.Held = -1;
				return false;
			}
			if (x != null)
			{
				// The move's result is ignored; the hold is released even if the move failed.
				MoveObject(sim, h, x.Value);
			}
			sim.World.Held = -1;
			return true;
		}

		/// <summary>Lock or unlock a present object; null toggles.</summary>
		public static bool LockObject(Sim sim, int idx, bool? on = null)
		{
			if (sim == null || !sim.Alive || sim.World == null)
			{
				return false;
			}
			if (sim.World.Dim == 2)
			{
				return false;
			}
			World w = sim.World;
			if (idx < 0 || idx >= w.Objects.Count)
			{
				return false;
			}
			WorldObject o = w.Objects[idx];
			if (o == null || !o.Present)
			{
				return false;
			}
			o.Locked = on == null ? !o.Locked : on.Value;
			return true;
		}

		/// <summary>Remove a present object, releasing the hold on it.</summary>
		public static bool RemoveObject(Sim sim, int idx)
		{
			if (sim == null || !sim.Alive || sim.World == null)
			{
				return false;
			}
			if (sim.World.Dim == 2)
			{
				return false;
			}
			World w = sim.World;
			if (idx < 0 || idx >= w.Objects.Count)
			{
				return false;
			}
			WorldObject o = w.Objects[idx];
			if (o == null || !o.Present)
			{
				return false;
			}
			if (w.Held == idx)
			{
				w.Held = -1;
			}
			o.Present = false;
			// The object is retired rather than spliced out, so the indices of the others and of
			// Held stay valid.
			o.Ttl = -1;
			o.Persist = false;
			return true;
		}

		/// <summary>The held object's target; a 2-D sim asks its own world.</summary>
		public static Target HeldObject(Sim sim)
		{
			if (sim != null && sim.World != null && sim.World.Dim == 2)
			{
				return World2DStep.HeldObject2D(sim);
			}
			World w = sim == null ? null : sim.World;
			int h = w == null ? -1 : w.HeldIdx();
			if (h < 0)
			{
				return null;
			}
			WorldObject o = w.Objects[h];
			// The 1-D target distance is measured from the creature's position w.X; Dir is always
			// 0 here.
			return new Target { Idx = h, Kind = o.Kind, Dist = Math.Abs(o.X - w.X), Dir = 0 };
		}
	}
}
