using System;
using System.Collections.Generic;
using static Buddies.Evolution.Organism.Js;
using static Buddies.Evolution.Organism.BodyPart;

namespace Buddies.Evolution.Organism
{
	// Wounds and healing: what the world does to a body, how its wounds bleed, fester, knit and scar, and the
	// purge that throws up what an upset gut cannot keep.
	public static class Hurt
	{
		/// <summary>
		/// Null when the sim or its body is missing; callers that post or list treat that as
		/// nothing to do.
		/// </summary>
		public static HurtLife Of(Sim sim) => sim?.Body?.Hurt;

		// The inbox every source fills. When it is full the quietest exposure gives way to a harsher one.
		public static void Post(Sim sim, int kind, int part, double amount, int arg, string by)
		{
			HurtLife h = Of(sim);
			if (h == null || !sim.Alive || sim.Diploid == null || !sim.Diploid.Form) return;
			// Rejects NaN, zero and negative amounts as well as kinds outside 0..17.
			if (!(amount > 0) || kind < 0 || kind >= 18) return;
			int n = h.InboxN;
			if (n >= 16)
			{
				int worst = 0;
				// Scan for the quietest of the sixteen slots; a new exposure replaces it only if
				// strictly harsher, and the drop counter rises either way.
				for (int i = 1; i < 16; i++) if (h.Inbox[i].Amount < h.Inbox[worst].Amount) worst = i;
				h.InboxDropped++;
				// The harsher of the two stands; the quieter one still counts as having happened.
				if (h.Inbox[worst].Amount >= amount) return;
				n = worst;
			}
			else h.InboxN = n + 1;
			// The whole slot is overwritten, so a replaced exposure leaves nothing behind.
			h.Inbox[n].Kind = kind; h.Inbox[n].Part = part; h.Inbox[n].Amount = amount; h.Inbox[n].Arg = arg; h.Inbox[n].By = by;
		}

		// ------------------------------------------------------------------------------------------------ the step ---
		public static void Step(Sim sim)
		{
			BodyLife B = sim.Body;
			HurtLife h = B.Hurt;
			float[] C = sim.Chem;

			Sense(sim, h);
			// Sense posts first so this step's world exposures are handled in the same step, in
			// arrival order.
			for (int k = 0; k < h.InboxN; k++) Take(sim, h, ref h.Inbox[k]);
			// Clears the source names so the inbox holds no strings between steps; the slots
			// themselves are reused.
			for (int k = 0; k < h.InboxN; k++) h.Inbox[k].By = null;
			h.InboxN = 0;

			ReadToxins(sim, B);

			Wounds(sim, h, C);
			Blood(sim, h, C);
			Lungs(sim, h);

			// While heaving, an unsettled gut pushes the purge drive up.
			if (h.Heave > 0)
			{
				double bad = Unsettled(sim, h);
				// The drive rises to at least 64 plus a share of the excess heave; with Heave 128
				// and bad 0.5 it reaches 96.
				if (bad > 0) h.WPurge = Math.Max(h.WPurge, 64 + (h.Heave - 64) * bad);
			}
			// Purge only runs above 64, so a drive held at exactly 64 never purges.
			if (h.WPurge > 64) Purge(sim, C);

			BodyTrack.BloodFailure(sim);
		}

		// ------------------------------------------------- what the world is doing to it, routed at the body ---
		static void Sense(Sim sim, HurtLife h)
		{
			World w = sim.World;
			ValeShared sh = w?.Shared;

			if (sh != null && Ground.Has(sh) && w.Dim == 2)
			{
				if (Ground.DeepAt(sh, w.X, w.Y)) Post(sim, 9, -2, 1, 0, "deep water");
				if (Ground.LavaAt(sh, w.X, w.Y)) Post(sim, 6, -1, 30, 0, "lava");
				else
				{
					double ht = Ground.HeatAt(sh, w.X, w.Y);
					if (ht > 0.6) Post(sim, 6, -1, (ht - 0.6) * 20, 0, "hot ground");
				}

				// A drop in ground height beyond what the distance walked explains is a fall; the muscles catch part of it.
				double gy = Ground.Y(sh, w.X, w.Y);
				// NaN here skips the fall test and also clears LastH, so landing after being
				// carried is never read as a drop.
				if (w.Carried) gy = double.NaN; // carried is not a fall
				if (!double.IsNaN(h.LastH) && IsFinite(gy))
				{
					double dx = w.X - h.LastX, dy = w.Y - h.LastY;
					double walked = Math.Sqrt(dx * dx + dy * dy) * w.Span;
					// The drop beyond 1.2 per unit walked counts as falling; walking down a slope
					// of that gradient or less is never a fall.
					double dr = h.LastH - gy - walked * 1.2;
					if (dr > 0.06)
					{
						double catch_ = 0.75 * Body.Eff(sim, 32);
						// A 0.16 unexplained drop with catch 0.5 gives (0.16 - 0.06) * 600 * 0.5 =
						// 30 force.
						double force = (dr - 0.06) * 600 * (1 - catch_);
						if (force > 0.5) Post(sim, 13, -1, force, 0, "a fall");
					}
				}
				// Position and height are stored every step, even without a fall, so the next step
				// compares against this one.
				h.LastH = IsFinite(gy) ? gy : double.NaN; h.LastX = w.X; h.LastY = w.Y;
			}

			ThermalExposure(sim, h);
		}

		// Thermal stress beyond comfort is one exposure; a body below its set point takes it as cold, else as heat.
		static void ThermalExposure(Sim sim, HurtLife h)
		{
			// Stress up to 14 counts as comfort; only the excess is posted.
			double amt = sim.ThermStress - 14;
			if (amt <= 0) return;
			bool cold = sim.BodyTemp < Immune.SetPoint(sim);
			Post(sim, cold ? 7 : 8, -2, amt, 0, cold ? "cold" : "heat");
		}

		// ---------------------------------------------------------- one exposure handled, in arrival order ---
		static void Take(Sim sim, HurtLife h, ref Exposure e)
		{
			float[] C = sim.Chem;
			switch (e.Kind)
			{
				case 14: TendedBy(sim, h, e.Amount, false, e.Part); break; // tended by another
				case 16: TendedBy(sim, h, e.Amount, true, e.Part); break;  // tending itself
				case 15: BodyCare.Apply(sim, h, e.Arg, e.Amount); break;
				case 17:
				{
					// A dose straight into one chemical.
					int ci = e.Arg;
					// Chemical indices outside 0..511 are ignored, but the exposure is still
					// counted.
					if (ci >= 0 && ci < 512) C[ci] = (float)Clamp255(C[ci] + e.Amount);
					Count(h, e.Kind);
					break;
				}
				case 9:
				{
					double relief = 0.5 * Body.Eff(sim, 6) + 0.5 * Body.Eff(sim, 8);
					// With both organs at full effect the factor is 0.25, so even a healthy body
					// gathers some water per exposure.
					h.LungWater = Math.Min(255, h.LungWater + 6 * e.Amount * (1.25 - relief));
					if (h.LungWater > 40) Count(h, 9);
					break;
				}
				case 7:
				case 8:
				{
					double wasted = e.Amount * 0.02;
					if (e.Kind == 7)
					{
						Hit(sim, h, 11, 9, wasted * (1.3 - Body.Eff(sim, 34) * 0.6), e.By);
						Hit(sim, h, 5, 9, wasted * 0.4, e.By);
					}
					else
					{
						Hit(sim, h, 0, 10, wasted * 0.5, e.By);
						Hit(sim, h, 7, 10, wasted * 0.5, e.By);
						Hit(sim, h, 5, 10, wasted * 0.3, e.By);
					}
					for (int r = 0; r < 4; r++) Noci(h, r, HURT.NociKind(e.Kind), e.Amount * 4);
					break;
				}
				case 10:
				case 11:
				{
					// The exposure names the chemical it carries; one out of range falls back to chemical 7.
					int organ = e.Arg;
					// Out-of-range indices land on chemical 7 instead of being dropped.
					if (organ < 0 || organ >= 512) organ = 7;
					C[organ] = (float)Clamp255(C[organ] + e.Amount);
					if (e.Kind == 11) { NewWound(sim, h, 2, e.Part, Math.Min(4, e.Amount * 0.1), e.By); Noci(h, Region(sim, e.Part), 3, e.Amount * 6); }
					else { Noci(h, 3, 3, e.Amount * 2); }
					Count(h, e.Kind);
					SetBy(h, 12, Words(e.By, e.Kind));
					if (e.Kind == 11) SetBy(h, 13, Words(e.By, e.Kind));
					break;
				}
				case 13:
				{
					h.Falls++;
					double force = e.Amount;
					int where = e.Part >= 0 ? e.Part : FallPart(sim, force);
					// Only a force above 30 on a limb breaks bone; anything else is a kind 3
					// wound.
					NewWound(sim, h, force > 30 && IsLimb(where) ? 4 : 3, where, force, "a fall");
					if (where == 0) Hit(sim, h, 0, 7, force * 0.05, "a fall");
					break;
				}
				// No break follows this call, so the bite test below runs in the same case.
				default: NewWound(sim, h, e.Kind, e.Part, e.Amount, e.By); // exposure kind == wound kind
					if (e.Kind == 1 && e.By != null) BiteGerms(sim, h, e.By); break;
			}
		}

		// One on the list: sized into (depth, size) by what arrived, and felt by the parts under it.
		public static void NewWound(Sim sim, HurtLife h, int kind, int part, double injury, string by)
		{
			// Both -1 and -2 mean no part was given.
			if (part == -1 || part == -2) part = AnyPart(sim, h);
			double depth = Math.Min(255, injury * 5);
			double size = Math.Min(255, injury * 4);
			// Injuries below 0.2 make no wound at all.
			if (depth < 1 && size < 1) return;
			Wound w = new Wound { Kind = kind, Part = part, Depth = depth, Size = size, Born = sim.Clocks.Bio, By = by };
			// Full depth and size give 2 * 255 / 64, about 8 per step before clotting; burns bleed
			// a fifth as much.
			if (HURT.Opens(kind)) w.Bleed = (kind == 6 ? 0.2 : 1) * 2 * (depth / 255) * (size / 255) * 255 / 64;
			if (kind == 6) w.Infect = 4;
			h.Wounds.Add(w); Count(h, kind);
			// The list is held to 12 by folding the two smallest together after each addition.
			if (h.Wounds.Count > 12) MergeSmallest(h);

			// The story names the thing that did it where it is known.
			int R = RegionOf(part);
			// Burns report under source 8; falls that break, bruise or strain under 7; everything
			// else under 5.
			int srcW = kind == 6 ? 8 : kind == 4 || kind == 3 || kind == 5 ? by == "a fall" ? 7 : 5 : 5;
			SetBy(h, srcW, Words(by, kind));

			// The parts under the wound's region take organ hits, the deeper the wound the further down.
			int[] unders = UNDER[R];
			// Depth 127.5 on a region with four parts under it gives reach 2, so the first two
			// parts take full hits and the third none.
			double reach = depth / 255 * unders.Length;
			double under = depth * 0.12;
			int kMax = unders.Length;
			for (int k = 0; k < kMax && k < reach + 1; k++)
			{
				// The last part reached takes only the fractional remainder of the reach.
				double w2 = k + 1 <= reach ? 1.0 : reach - k;
				if (w2 <= 0) break;
				int p = unders[k];
				if (kind == 5 && p != 33) continue;
				if (kind == 4 && p != 12 && p != 8 && p != 11) continue;
				if (kind == 6 && p != 11 && p != 34 && p != 9) continue;
				Hit(sim, h, p, srcW, under * w2 / (1 + k * 0.5), by);
			}
			Noci(h, R, HURT.NociKind(kind), depth + size * 0.5);
			h.Reflex = Math.Max(h.Reflex, depth);
		}

		// ------------------------------------------------------------------------- the list, step by step ---
		static void Wounds(Sim sim, HurtLife h, float[] C)
		{
			bool resting = Mind.IsAsleep(sim);
			// True for one bio tick after RestT, giving a 1.5x knit just after rest.
			bool out_ = sim.Clocks.Bio - h.RestT <= 1;
			double o2 = C[113];
			double gly = C[240];
			double clot = 0.02 + 0.06 * o2 / (o2 + 40) + 0.08 * h.WClot / 255;
			double knit = (0.04 + 0.25 * gly / (gly + 30) + 0.2 * h.WKnit / 255) * (resting ? 3 : out_ ? 1.5 : 1) * (0.4 + 0.6 * Body.Eff(sim, 11));
			double clean = 0.03 * Body.Eff(sim, 10) * (0.5 + 0.5 * Body.Eff(sim, 23)) + 0.1 * h.WCleanse / 255;
			bool moving = sim.World != null && sim.World.Dim == 2 && sim.LastAction != 0 && !resting;
			h.Bleeding = 0; h.OpenArea = 0; h.InfectLoad = 0;
			h.Fractured = false; h.AnyOpen = false;
			double extraMove = 0, survive = 0;
			// Walks backwards so a healed wound removed at j leaves the unvisited indices
			// unchanged.
			for (int j = h.Wounds.Count - 1; j >= 0; j--)
			{
				Wound w = h.Wounds[j];
				// Bleeding, until the clot holds or the flow is negligible.
				if (w.Stage == 0 && w.Bleed > 0)
				{
					w.Clot = Math.Min(1, w.Clot + clot);
					double b = w.Bleed * (1 - w.Clot);
					h.Bleeding += b;
					// Once here a wound never bleeds again; the clot value stays for any later
					// tending.
					if (w.Clot >= 0.98 || b < 0.002) w.Stage = 1;
					survive += 0.02 * clot;
				}
				else if (w.Stage == 0) w.Stage = 1; // a bleedless wound born open resolves on its first step

				// Infection grows on open wounds, faster out in the world, and the immune system cleans it.
				if (w.Open)
				{
					h.AnyOpen = true; h.OpenArea += w.Size;
					double travel = sim.World != null && sim.World.Dim == 2 ? 0.04 : 0;
					// Infection grows 1.5% of itself plus travel dirt, and cleaning bites harder
					// on heavier infection; the result stays in 0..255.
					w.Infect = Math.Max(0, Math.Min(255, w.Infect + 0.015 * w.Infect + travel * w.Size / 255 - clean * (1 + w.Infect / 64)));
					h.InfectLoad += w.Infect;
					if (w.Infect > 1 && w.Infect > 37.5) Noci(h, RegionOf(w.Part), 3, w.Infect * 0.3);
				}

				// Fractures set, crookedly when a limb is strained before it has set.
				if (w.Kind == 4 && w.Stage < 4)
				{
					h.Fractured = true; extraMove += 0.45;
					w.Set = Math.Min(1, w.Set + 0.0006 * (resting ? 3 : 1) * (0.5 + 0.5 * gly / (gly + 30)));
					// Strain only undoes setting below 0.6; once the set falls under 0.3 the bone
					// is crooked for good.
					if (moving && w.Set < 0.6 && IsLimb(w.Part))
					{
						w.Set = Math.Max(0, w.Set - 0.0015);
						if (w.Set < 0.3) w.Crooked = true;
					}
					// A set fracture keeps a residual size, larger when crooked.
					if (w.Set >= 1) { w.Stage = 4; w.Size = w.Crooked ? 40 : 8; }
				}
				else if (w.Kind == 5 && w.Stage < 4)
				{
					extraMove += 0.25 * w.Size / 255 + 0.05;
					w.Size = Math.Max(0, w.Size - 0.06 * (moving ? 1 : 4));
					if (w.Size <= 0) { w.Stage = 4; w.Size = 0; }
				}
				else
				{
					if (w.Stage >= 1 && w.Stage < 4)
					{
						// Infection slows the closing.
						double g = knit * (w.Infect > 32 ? 0.3 : 1);
						w.Size = Math.Max(0, w.Size - g);
						w.Depth = Math.Max(0, w.Depth - g * 0.5);
						survive += 0.02 * g;
						if (w.Stage == 1 && w.Size < w.Depth * 0.9) w.Stage = 2;
						if (w.Stage == 2 && w.Infect < 8) w.Stage = 3;
						// A closed wound leaves a scar of up to a tenth of its depth, capped at
						// 16.
						if (w.Size <= 0.5) { w.Stage = 4; w.Size = Math.Min(16, w.Depth * 0.1); h.Healed++; }
					}
					if (w.Stage == 4)
					{
						if (w.Crooked && IsLimb(w.Part)) extraMove += 0.12;
						w.Size = Math.Max(0, w.Size - 0.002 * (1 + h.WKnit / 255));
						// Crooked wounds are never removed, so their mobility cost stays.
						if (w.Size <= 0 && !w.Crooked) h.Wounds.RemoveAt(j);
					}
				}
			}
			// Healing and clotting draw on chemical 240 after the loop, summed over all wounds.
			if (survive > 0) C[240] = (float)Math.Max(0, C[240] - survive);
			if (h.Bleeding > 0) C[392] = (float)Math.Max(0, C[392] - h.Bleeding);
			if (h.InfectLoad > 150)
			{
				double s = (h.InfectLoad - 150) / 255 * 0.25;
				Hit(sim, h, 22, 14, s, "infected wounds"); Hit(sim, h, 11, 14, s, "infected wounds");
				C[51] = (float)Clamp255(C[51] + s * 4);
			}
			// Mobility never drops below 0.25 of the muscle-scaled figure.
			h.Mobility = Math.Max(0.25, 1 - extraMove) * (0.6 + 0.4 * Body.Eff(sim, 33));
		}

		// Blood is made from protein while the body calls for it; a low pool does harm, more so below a second level.
		static void Blood(Sim sim, HurtLife h, float[] C)
		{
			if (h.WBloodMake > 0)
			{
				double ask = 0.3 * h.WBloodMake / 255 * Body.Eff(sim, 24);
				double got = C[47];
				double floor = ask * 0.5;
				// When protein is short the blood made shrinks in proportion; with no protein none
				// is made.
				if (got < floor) ask *= got / Math.Max(1e-9, floor);
				// Only half the blood made is taken from protein.
				C[47] = (float)Math.Max(0, got - ask * 0.5);
				C[392] = (float)Clamp255(C[392] + ask);
			}
			double b = C[392];
			// Harm grows linearly below 110 and a second harm adds below 70, so at 0 both apply at
			// full rate.
			if (b < 110) Hit(sim, h, 22, 5, (110 - b) / 110 * 0.8, null);
			if (b < 70) Hit(sim, h, 5, 5, (70 - b) / 70 * 0.8 * 0.5, null);
		}

		// Water in the lungs does harm and is cleared over time.
		static void Lungs(Sim sim, HurtLife h)
		{
			if (h.LungWater <= 0) return;
			Hit(sim, h, 6, 11, h.LungWater / 255 * 0.05 * 255 / 16, "water");
			h.LungWater = Math.Max(0, h.LungWater - 10 * Body.Eff(sim, 6));
		}

		// ------------------------------------------------------------------------------------ the toxin list ---
		static void ReadToxins(Sim sim, BodyLife B)
		{
			int[] tox = BodyTrack.Cache(sim).Toxins;
			float[] C = sim.Chem;
			HurtLife h = B.Hurt;
			// The table holds triples: chemical, organ hit, and strength.
			for (int k = 0; k < tox.Length; k += 3)
			{
				int a = tox[k]; double v = C[a];
				if (v <= 0.5) continue;
				// Two of the chemicals are reported under their own damage source.
				int src = a == 7 || a == 49 ? 2 : 12;
				Hit(sim, h, tox[k + 1], src, v * tox[k + 2] * 0.0015, null);
			}
		}

		public static double Unsettled(Sim sim, HurtLife h)
		{
			double heave = Math.Min(1, Math.Max(0, h.WPurge) / 64);
			double gut = Body.GutSig(sim) / 255;
			// Nausea starts only above 90% of the gut signal and reaches 1 at the top.
			double nausea = gut > 0.9 ? Math.Min(1, (gut - 0.9) / (1 - 0.9)) : 0;
			return Math.Max(heave, nausea);
		}

		// Up and out: the stomach's contents, part of one chemical and of every toxin in the table, and some of what was
		// being taken in.
		static void Purge(Sim sim, float[] C)
		{
			// A drive of 192 or more purges at full strength, scaled by organ 17.
			double f = Math.Min(1, (sim.Body.Hurt.WPurge - 64) / 128) * Body.Eff(sim, 17);
			if (f <= 0) return;
			double had = (double)C[42] + C[43] + C[44] + C[45];
			C[42] = (float)(C[42] * (1 - f)); C[43] = (float)(C[43] * (1 - f)); C[44] = (float)(C[44] * (1 - f)); C[45] = (float)(C[45] * (1 - f));
			C[7] = (float)(C[7] * (1 - 0.5 * f));
			int[] tox = BodyTrack.Cache(sim).Toxins;
			for (int k = 0; k < tox.Length; k += 3) { int a = tox[k]; C[a] = (float)(C[a] * (1 - 0.5 * f)); }
			// Intake drops by at most 8 times f, and less when the stomach held under 32.
			C[41] = (float)Math.Max(0, C[41] - 8 * f * Math.Min(1, had / 32));
			BiochemStep.FireStim(sim, 3, 20 * f, 0);
			LogPurge(sim);
		}

		static void LogPurge(Sim sim)
		{
			List<LifeLogEntry> log = sim.LifeLog; if (log == null) return;
			long now = sim.Clocks.Bio;
			// Entries are scanned newest first, stopping past 1800 ticks, so vomiting is logged at
			// most once in that window.
			for (int i = log.Count - 1; i >= 0; i--) { LifeLogEntry e = log[i]; if (e.T < now - 1800) break; if (e.Kind == "body" && e.Note == "it vomited") return; }
			WorldStep.LogLife(sim, "body", "it vomited");
		}

		// ---------------------------------------------------------------------------- the verbs the tools carry ---
		static void TendedBy(Sim sim, HurtLife h, double amount, bool self, int part)
		{
			// One tending is capped at 64; parts outside the named region get a third.
			double m = Math.Min(64, amount);
			int R = part >= 0 ? RegionOf(part) : -1;
			for (int i = 0; i < h.Wounds.Count; i++)
			{
				Wound w = h.Wounds[i];
				if (w.Stage >= 4) continue;
				double f = R < 0 || RegionOf(w.Part) == R ? m : m / 3;
				w.Infect = Math.Max(0, w.Infect - f * (self ? 0.3 : 0.6));
				w.Clot = Math.Min(1, w.Clot + f * 0.004);
				// Bleeding wounds are not shrunk, only clotted and cleaned.
				if (w.Stage >= 1) w.Size = Math.Max(0, w.Size - f * (self ? 0.02 : 0.05));
			}
			if (!self) { h.Tended++; h.TendedT = sim.Clocks.Bio; sim.Chem[26] = (float)Clamp255(sim.Chem[26] + m * 0.2); }
			sim.Chem[274] = (float)Clamp255(sim.Chem[274] + m * (self ? 0.05 : 0.15));
		}

		static void BiteGerms(Sim sim, HurtLife h, string bySeed)
		{
			ValeShared sh = sim.World?.Shared; if (sh == null) return;
			Sim by = null;
			// The biter is found by its genome seed among living residents; none found means no
			// germs pass on.
			for (int i = 0; i < sh.Residents.Count; i++) { Sim s = sh.Residents[i]; if (s != null && s.Alive && s.GenomeSeed == bySeed) { by = s; break; } }
			ImmuneLife mine = Immune.Of(by); if (mine == null) return;
			for (int i = 0; i < mine.Inf.Length; i++)
			{
				Infection inf = mine.Inf[i]; if (inf == null) continue;
				// A tenth of the biter's load goes over, and infections under 10 load pass none.
				int d = (int)(inf.Load * 0.1); if (d < 1) continue;
				if (Immune.Infect(sim, inf.Id, inf.G, d)) h.WoundInfections++;
			}
		}

		// -------------------------------------------------------------------------------------------- helpers ---
		internal static void Hit(Sim sim, HurtLife h, int organ, int src, double d, string by)
		{
			if (!(d > 0)) return;
			Body.Damage(sim, organ, src, d);
			if (by != null) SetBy(h, src, Words(by, -1));
		}

		static void SetBy(HurtLife h, int src, string words) { if (src >= 0 && src < h.LastBy.Length && words != null) h.LastBy[src] = words; }
		static void Count(HurtLife h, int kind) { if (kind >= 0 && kind < h.Taken.Length) h.Taken[kind]++; }

		// A long hex seed stands for another creature and is shortened into a phrase; anything else is said as it is.
		static string Words(string by, int kind)
		{
			if (string.IsNullOrEmpty(by)) return null;
			if (by.Length >= 32 && Rng.NormHex(by).Length >= 32)
			{
				string lead = kind == 11 ? "the venom of " : kind == 1 ? "a bite of " : "a fight with ";
				return lead + by.Substring(0, 8);
			}
			return by;
		}

		static void Noci(HurtLife h, int region, int kind, double v)
		{
			int i = region * 4 + kind;
			if (i < 0 || i >= h.Noci.Length) return;
			// Pain per region and kind keeps the strongest signal of the step, capped at 255.
			if (v > h.Noci[i]) h.Noci[i] = Math.Min(255, v);
		}

		static int Region(Sim sim, int part) => part < 0 ? 1 : RegionOf(part);

		// An exposure with no part of its own lands on one picked from the seed and the count taken so far, so two
		// in a row can land in different places.
		static int AnyPart(Sim sim, HurtLife h)
		{
			int n = 0;
			for (int i = 0; i < h.Taken.Length; i++) n += h.Taken[i];
			// Mixing the total count into the hash makes each new wound pick again, while the same
			// seed and count give the same part.
			uint k = Rng.Fmix32(Rng.Fnv1a("VB-HURT|" + sim.GenomeSeed) ^ unchecked((uint)(n * -1640531527)));
			if (sim.Form == null)
			{
				switch ((int)(k % 4)) { case 2: return 10; case 1: return 1; case 0: return 0; default: return 30; }
			}
			// Seven in eight land on parts 1 or 10..14, the rest on 0.
			int r = (int)(k % 8); if (r != 0) return r >= 3 ? 10 + (r - 3) : 1;
			return 0;
		}

		static int FallPart(Sim sim, double force)
		{
			// Fall parts vary with the bio clock, so repeated falls at different times land
			// differently.
			uint k = Rng.Fmix32(unchecked((uint)sim.Clocks.Bio * 2246822507u) ^ Rng.Fnv1a(sim.GenomeSeed ?? ""));
			switch ((int)(k % 5)) { case 1: return 1; case 0: return 0; default: return 10 + (int)(k >> 8) % 4; }
		}

		// On a full list the two smallest wounds become one.
		static void MergeSmallest(HurtLife h)
		{
			int a = -1, b = -1;
			for (int i = 0; i < h.Wounds.Count; i++)
			{
				// The old smallest is pushed down to second place whenever a new smallest turns
				// up.
				if (a < 0 || h.Wounds[i].Size < h.Wounds[a].Size) { b = a; a = i; }
				else if (b < 0 || h.Wounds[i].Size < h.Wounds[b].Size) b = i;
			}
			if (a < 0 || b < 0) return;
			Wound s = h.Wounds[a], d = h.Wounds[b];
			d.Size = Math.Min(255, d.Size + s.Size);
			d.Depth = Math.Max(d.Depth, s.Depth);
			d.Bleed += s.Bleed;
			d.Infect = Math.Max(d.Infect, s.Infect);
			// The smaller is folded into the second and removed, so the count drops by exactly
			// one.
			h.Wounds.RemoveAt(a);
		}

		// --------------------------------------------------------------------------------------------------- map ---
		public static List<string> WoundLines(Sim sim)
		{
			List<string> L = new List<string>();
			HurtLife h = Of(sim);
			if (h == null) return L;
			for (int i = 0; i < h.Wounds.Count; i++)
			{
				Wound w = h.Wounds[i];
				// Fractures show setting progress; other stages out of 0..4 are shown as stage 0.
				string stage = w.Kind == 4 ? w.Stage >= 4 ? w.Crooked ? "set crooked" : "set straight" : "setting " + (int)(w.Set * 100) + "%" : Wound.STAGES[w.Stage < 0 || w.Stage > 4 ? 0 : w.Stage];
				L.Add(HURT.Name(w.Kind) + " on the " + Name(w.Part) + " -- " + stage + ", size " + (int)w.Size + (w.Infect >= 1 ? ", infection " + (int)w.Infect : "") + (w.By != null ? " (" + Words(w.By, w.Kind) + ")" : ""));
			}
			return L;
		}
	}
}
