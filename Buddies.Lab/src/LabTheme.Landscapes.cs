/*
 * Edits a theme's landscape and produces its previews: an editor panel that edits the landscape's
 * value ranges, a builder for a small ground-map texture, the base seed that derives each slot's
 * seed, and a per-frame job loop that moves every slot through phases. Phase 0 generates a layout,
 * 1 checks it, 2 waits to be drawn, and 3 means drawn or failed. An edit bumps _version; once
 * edits settle, BeginRefresh copies it to _jobVer and resets every slot to phase 0. JobsTick then
 * does at most one unit of work per call, throttled by _cool. One shared stage serves both
 * thumbnail drawing and the big live view, and _stageHolds records which slot it currently holds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using Buddies.Core.Organism;
using Buddies.Evolution.Organism;
using Buddies.Habitat.Kit;
using Buddies.Habitat.Stage;
using ThreeToUnity = Buddies.Evolution.View.Stage.ThreeToUnity;
using DBG = UnityEngine.Debug;

// === THEME === THE LANDSCAPES.
namespace Buddies.Lab
{
	internal sealed partial class LabTheme : IBench
	{
		// ==================== EDITOR: LANDSCAPE ====================

		private void DrawLand()
		{
			// S is the spec being edited and R the reference spec; fields that differ from the
			// reference get the highlighted label style, and the reference values are passed to
			// each row.
			ThemeSpec S = _spec, R = _ref;
			GUILayout.Label("THE LANDSCAPE: hills with lookouts, hollows, a ridge or terraces, the pond's dip, a spring and its stream with ONE ford, puddles, " +
				"the GIANTS (landmarks, groves, mixed), the miniatures and the surreal. Every knob is a RANGE -- each vale's own seed draws inside it: one theme, " +
				"endless vales. The landscapes stand on their relief with their giants, a ground map in the corner (the water, the stream + its ford, the giants).", LabStyle.Help);

			// With no landscape only the recipe buttons show, and the method returns before any
			// knob is drawn; each button sets S.Land, records a named step and asks for a
			// relayout.
			if (S.Land == null)
			{
				GUILayout.Label("this theme has NO landscape: its vales are flat (v44's ground). Start from a recipe:", LabStyle.Small);
				GUILayout.BeginHorizontal();
				if (GUILayout.Button(new GUIContent("+ NATURAL", "the home meadows' recipe: lattice trees, lantern blooms, grass blades, river boulders, fallen leaves"),
					LabStyle.Btn, GUILayout.Height(24f)))
				{
					S.Land = LandSpec.Natural();
					Step("add the natural landscape");
					LabGui.Relayout();
				}
				foreach (string nm in ValeThemes.Names)
				{
					if (GUILayout.Button(new GUIContent("+ " + nm.ToUpperInvariant(),
						"the " + nm + " theme's native recipe (its designed deeds grow their ground from it)"), LabStyle.Btn, GUILayout.Height(24f)))
					{
						S.Land = ValeThemes.LandOf(nm);
						Step("add the " + nm + " landscape");
						LabGui.Relayout();
					}
				}
				GUILayout.EndHorizontal();
				return;
			}

			LandSpec L = S.Land;
			// RL falls back to a fresh LandSpec when there is no reference landscape, so the
			// comparisons below never dereference null.
			LandSpec RL = R != null && R.Land != null ? R.Land : new LandSpec();
			GUILayout.BeginHorizontal();
			GUILayout.Label(new GUIContent("giants' look", "the kit family every giant is drawn in (its theme's trees, blooms, crystals, coral, data-trees ...)"),
				L.Family != RL.Family ? LabStyle.LabelOn : LabStyle.Label, GUILayout.Width(LW));
			// The extra L.Family != i test keeps a click on the already chosen family from
			// recording a step.
			for (int i = 0; i < LandSpec.FamilyNames.Length; i++)
				if (LabGui.Pick(L.Family == i, LandSpec.FamilyNames[i], GUILayout.Height(22f)) && L.Family != i)
				{
					L.Family = i;
					Step("giants' look");
					LabGui.Relayout();
				}
			GUILayout.FlexibleSpace();
			// The removal path closes the horizontal group itself before returning, so IMGUI's
			// Begin/End pairs stay balanced.
			if (GUILayout.Button(new GUIContent("REMOVE", "drop the landscape: this theme's vales grow flat again"),
				LabStyle.BtnTiny, GUILayout.Width(70f), GUILayout.Height(20f)))
			{
				S.Land = null;
				Step("remove the landscape");
				LabGui.Relayout();
				GUILayout.EndHorizontal();
				return;
			}
			GUILayout.EndHorizontal();

			// Knobs are walked in order and grouped by Group; on each group change the previous
			// group's extras are drawn if it was unfolded, then the new fold header. A group whose
			// knobs are not contiguous in LandSpec.Knobs would get a second header.
			string open = null;
			bool folded = false;
			foreach (LandSpec.Knob knob in LandSpec.Knobs)
			{
				if (knob.Group != open)
				{
					if (folded) LandExtras(open, L, RL);
					open = knob.Group;
					folded = Fold("land." + open, open, LandTip(open), open == "RELIEF");
				}
				if (!folded) continue;
				LandRange have = knob.Get(L), re = knob.Get(RL);
				double lo = have.Lo, hi = have.Hi;
				// dp is the number of decimals Row shows, so count knobs move in whole steps.
				int dp = knob.Count ? 0 : 2;  // counts are WHOLE: no 1.84 trees
				// Each knob draws two rows, its lower and its upper bound, keyed ".lo" and ".hi";
				// both slide across the knob's whole Min..Max.
				bool cLo = Row("th.land." + knob.Key + ".lo", knob.Label + (knob.Count ? " (fewest)" : " (from)"),
					knob.Tip + " -- the least a vale draws", ref lo, knob.Min, knob.Max, knob.Min, knob.Max, re.Lo, dp);
				bool cHi = Row("th.land." + knob.Key + ".hi", knob.Label + (knob.Count ? " (most)" : " (to)"),
					knob.Tip + " -- the most a vale draws", ref hi, knob.Min, knob.Max, knob.Min, knob.Max, re.Hi, dp);
				if (cLo || cHi)
				{
					// Keeps lo <= hi by dragging the other bound along with the one just moved: a
					// range of 2..5 with the low bound moved to 7 becomes 7..7, while moving the
					// high bound to 1 gives 1..1. If both changed in one frame, the low bound
					// wins.
					if (hi < lo) { if (cLo) hi = lo; else lo = hi; }
					knob.Set(L, new LandRange(lo, hi));
					Touch(knob.Label);
				}
			}
			// The last group's extras are drawn after the loop, since no later group change
			// triggers them.
			if (folded) LandExtras(open, L, RL);
		}

		/// <summary>
		/// Adds the fields that are not ranges: an odds slider under WATER and SURREAL, and the
		/// nine giant weights under GIANTS; any other group gets nothing.
		/// </summary>
		private void LandExtras(string sellenor, LandSpec L, LandSpec RL)
		{
			if (sellenor == "WATER")
			{
				FT("land.streamOdds", "a spring + stream", "the odds a vale has its spring and its stream bed down to the pond (1 = every vale)",
					ref L.StreamOdds, 0.0, 1.0, 0.0, 1.0, RL.StreamOdds, 2);
			}
			else if (sellenor == "SURREAL")
			{
				FT("land.rimPondOdds", "a rim pond on a rise", "the odds of a pond held up on a hill's flank by a crystal rim",
					ref L.RimPondOdds, 0.0, 1.0, 0.0, 1.0, RL.RimPondOdds, 2);
			}
			else if (sellenor == "GIANTS")
			{
				GUILayout.Label("which giants, by weight (0 = never; the landmarks, the groves and the mixed meadow draw from these):", LabStyle.Small);
				// An absent array, or one of another length, is replaced by nine zeros, which
				// drops its old values.
				if (L.Weights == null || L.Weights.Length != 9) L.Weights = new double[9];
				for (int i = 0; i < 9; i++)
				{
					double have = L.Weights[i];
					// The reference weight reads as 0 when the reference has no weights or fewer
					// than i + 1 of them.
					double re = RL.Weights != null && i < RL.Weights.Length ? RL.Weights[i] : 0.0;
					if (Row("th.land.w" + i, LandSpec.WeightNames[i], "how often " + LandSpec.WeightNames[i] + " are drawn among the giants (0 .. " + 10.0 + ")",
							ref have, 0.0, 10.0, 0.0, 10.0, re, 1))
					{
						L.Weights[i] = have;
						Touch(LandSpec.WeightNames[i]);
					}
				}
			}
		}

		// ==================== LIVE VIEW ====================

		/// <summary>The corner ground map: shaded relief, the water tinted, the streams and fords marked, giants dotted, the heart ringed.</summary>
		private static Texture2D LandMap(ValeLayout L, int wpx)
		{
			// Returns null, so no map is drawn, when the layout, its ground or its terrain env is
			// missing.
			ValeGround g = L == null ? null : L.Ground;
			TerrainEnv te = L == null || L.Env == null ? null : L.Env.Terrain;
			if (g == null || te == null) return null;
			ValeWorld W = ValeMath.WorldOf(te);
			// Width is clamped to 32..512 and height follows the world's depth-to-width ratio,
			// clamped to 16..512: wpx 160 with W.W 80 and W.D 40 gives a 160x80 map.
			int w = Mathf.Clamp(wpx, 32, 512);
			int h = Mathf.Clamp((int)Math.Round(wpx * W.D / Math.Max(1.0, W.W)), 16, 512);
			ValeLand.Levels lev = ValeLand.Levels.Of(g);
			Color32[] px = new Color32[w * h];
			double[] hh = new double[w * h];
			double lo = double.MaxValue, top = double.MinValue;
			// First pass samples the height at each cell centre, x spanning -W/2..W/2 and z
			// spanning Cz-D/2..Cz+D/2, and records the lowest and highest value for the colour
			// ramp.
			for (int pz = 0; pz < h; pz++)
				for (int px2 = 0; px2 < w; px2++)
				{
					double wx = -W.W / 2.0 + (px2 + 0.5) * W.W / w, wz = W.Cz - W.D / 2.0 + (pz + 0.5) * W.D / h;
					double v = ValeLand.Height(g, wx, wz);
					hh[pz * w + px2] = v;
					if (v < lo) lo = v;
					if (v > top) top = v;
				}
			// The range is floored at 0.001 so flat ground does not divide by zero; every cell
			// then gets frac 0.
			double range = Math.Max(0.001, top - lo);
			double cell = W.W / w;  // one map cell, world metres
			for (int pz = 0; pz < h; pz++)
				for (int px2 = 0; px2 < w; px2++)
				{
					int ix = pz * w + px2;
					double wx = -W.W / 2.0 + (px2 + 0.5) * W.W / w, wz = W.Cz - W.D / 2.0 + (pz + 0.5) * W.D / h;
					// Cells outside the footprint get a flat dark colour. Rows are written as
					// h-1-pz because Unity's pixel row 0 is the bottom, so the smallest z lands in
					// the top row.
					if (!ValeMath.InFoot(te, W, wx, wz, 0.0))
					{
						px[(h - 1 - pz) * w + px2] = new Color32(16, 22, 28, 255);
						continue;
					}
					// Central-difference slope in height per metre; at the border the neighbour
					// index is clamped to the cell itself.
					double gx = (hh[pz * w + Math.Min(w - 1, px2 + 1)] - hh[pz * w + Math.Max(0, px2 - 1)]) / (2.0 * cell);
					double gz = (hh[Math.Min(h - 1, pz + 1) * w + px2] - hh[Math.Max(0, pz - 1) * w + px2]) / (2.0 * cell);
					// Flat ground gives shade 0.75; a slope gx of 1 gives 0.40. The colour is then
					// scaled by 0.55 + 0.45 * shade, which is 0.8875 on flat ground.
					double shade = Mathf.Clamp01((float)(0.75 - gx * 0.35 + gz * 0.35));
					double frac = (hh[ix] - lo) / range;
					// Low ground is (0.22, 0.38, 0.24) and the highest ground (0.52, 0.70, 0.44),
					// before shading.
					Color c = new Color((float)(0.22 + 0.30 * frac), (float)(0.38 + 0.32 * frac), (float)(0.24 + 0.20 * frac)) * (float)(0.55 + 0.45 * shade);
					// Usual water is lerped 80% toward deep blue; only cells not under usual water
					// can get the lighter 35% high-water tint.
					if (ValeLand.UnderUsual(g, lev, wx, wz, 0.0)) c = Color.Lerp(c, new Color(0.15f, 0.45f, 0.85f), 0.8f);
					else if (ValeLand.UnderHighWater(g, lev, wx, wz)) c = Color.Lerp(c, new Color(0.45f, 0.70f, 0.90f), 0.35f);
					px[(h - 1 - pz) * w + px2] = c;
				}
			// the marks: stream tracks + their fords, giants by size, the heart.
			System.Func<double, double, int> idx = (wx, wz) =>
			{
				int pxx = (int)Math.Floor((wx + W.W / 2.0) / W.W * w), pzz = (int)Math.Floor((wz - (W.Cz - W.D / 2.0)) / W.D * h);
				return pxx >= 0 && pzz >= 0 && pxx < w && pzz < h ? (h - 1 - pzz) * w + pxx : -1;
			};
			// Fills a disc whose radius is r metres rounded to whole cells, at least one: r 1.4
			// with 0.5 m cells gives 3 cells. Points off the map are skipped.
			System.Action<double, double, double, Color32> dot = (wx, wz, r, col) =>
			{
				int dr = Math.Max(1, (int)Math.Round(r / cell));
				for (int dz = -dr; dz <= dr; dz++)
					for (int dx = -dr; dx <= dr; dx++)
						if (dx * dx + dz * dz <= dr * dr)
						{
							int i2 = idx(wx + dx * cell, wz + dz * cell);
							if (i2 >= 0) px[i2] = col;
						}
			};
			// Channel points are interleaved x,z pairs; each segment is stamped at nine evenly
			// spaced points, the ford point gets a yellow dot and the first point a light-blue
			// one.
			foreach (GroundChannel ch in g.Channels)
				if (ch != null && ch.Pts != null)
				{
					for (int i = 0; i + 1 < ch.N; i++)
						for (int s2 = 0; s2 <= 8; s2++)
						{
							double t2 = s2 / 8.0;
							dot(ch.Pts[2 * i] + (ch.Pts[2 * i + 2] - ch.Pts[2 * i]) * t2,
								ch.Pts[2 * i + 1] + (ch.Pts[2 * i + 3] - ch.Pts[2 * i + 1]) * t2, cell * 0.6, new Color32(60, 130, 230, 255));
						}
					if (ch.FordAt >= 0) dot(ch.Pts[2 * ch.FordAt], ch.Pts[2 * ch.FordAt + 1], 1.4, new Color32(255, 230, 60, 255));
					dot(ch.Pts[0], ch.Pts[1], 1.2, new Color32(150, 230, 255, 255));
				}
			// Each giant is read as an array: [0] kind, [1] and [2] position. A nonzero [6] skips
			// it. The radius is [3], or 0.4 * [9] when [3] is not positive, clamped to 0.9..4
			// metres; the colour is picked by kind.
			foreach (double[] gq in g.Giants)
			{
				int kind = (int)gq[0];
				if (gq[6] != 0) continue;
				Color32 col = kind == 0 ? new Color32(20, 70, 35, 255) : kind == 1 || kind == 6 ? new Color32(220, 90, 190, 255)
					: kind == 7 || kind == 8 ? new Color32(150, 110, 240, 255) : kind == 3 ? new Color32(140, 140, 140, 255)
					: kind == 11 ? new Color32(255, 255, 255, 255) : new Color32(230, 200, 140, 255);
				dot(gq[1], gq[2], Math.Max(0.9, Math.Min(4.0, gq[3] > 0 ? gq[3] : gq[9] * 0.4)), col);
			}
			// The heart is ringed by 48 small dots on a circle of radius 5.6.
			if (L.Heart != null && L.Heart.Length >= 2)
				for (int i = 0; i < 48; i++)
				{
					double a = i / 48.0 * Math.PI * 2.0;
					dot(L.Heart[0] + Math.Cos(a) * 5.6, L.Heart[1] + Math.Sin(a) * 5.6, 0.5, new Color32(255, 200, 40, 255));
				}
			Texture2D tex = new Texture2D(w, h, TextureFormat.RGB24, false);
			tex.name = "lab-theme-groundmap";
			// HideAndDontSave keeps the texture out of the scene and out of saves, so it must be
			// destroyed explicitly; Advance does so before replacing a slot's map.
			tex.hideFlags = HideFlags.HideAndDontSave;
			tex.filterMode = FilterMode.Bilinear;
			tex.wrapMode = TextureWrapMode.Clamp;
			tex.SetPixels32(px);
			// Uploads without mipmaps and keeps the pixels readable.
			tex.Apply(false, false);
			return tex;
		}

		/// <summary>
		/// The inset's width is fraction k of the rect and its height keeps the map's aspect; it
		/// sits 6 px in from the bottom-right corner over a 2 px frame.
		/// </summary>
		private static void DrawMapInset(Rect r, Texture2D map, float k)
		{
			if (map == null) return;
			float W2 = r.width * k, H2 = W2 * map.height / Mathf.Max(1f, map.width);
			Rect q = new Rect(r.xMax - W2 - 6f, r.yMax - H2 - 6f, W2, H2);
			GUI.DrawTexture(new Rect(q.x - 2f, q.y - 2f, q.width + 4f, q.height + 4f), LabStyle.TexLine);
			GUI.DrawTexture(q, map, ScaleMode.StretchToFill, false);
		}

		/// <summary>
		/// Buckets a time of day into three stops, which StopTod maps back to 0, 0.5 and 1: _tod
		/// 0.6 is stop 1, drawn at 0.5. A drawn thumb is redrawn only when the current stop differs
		/// from the one it was drawn at.
		/// </summary>
		private static int StopOf(double t) { return t < 0.25 ? 0 : t < 0.75 ? 1 : 2; }
		private static double StopTod(int s) { return s == 1 ? 0.50 : s == 0 ? 0.0 : 1.0; }

		// ==================== THUMB JOB ====================

		private void ReSeed()
		{
			// Each slot's seed is a hash of a fixed prefix, the base seed and the slot index, so
			// the same base seed always reproduces the same slots.
			for (int i = 0; i < Landscapes; i++)
				if (_slots[i] != null) _slots[i].Seed = JsNum.Sha256Hex("HOLODECK|" + _baseSeed + "-" + i);
		}

		private void SetBaseSeed(string text, bool save)
		{
			// Input is clipped to 40 characters and trimmed; empty input only puts the current
			// seed back into the edit box.
			string s = Cl(text, 40).Trim();
			if (s.Length == 0) { _seedEdit = _baseSeed; return; }
			_baseSeed = s; _seedEdit = s;
			if (save) PlayerPrefs.SetString("lab.theme.seed", s);
			ReSeed();
			_jobVer = -1;       // redo the eight on the next pause
			_editAt = -100f;    // and do it NOW
			_app.Say("LANDSCAPES: base seed '" + s + "' -- the eight are seeds '" + s + "-0' .. '" + s + "-7' (hashed)", false);
		}

		private void Reroll()
		{
			// Unity's int Range excludes its maximum, so the number is 1..999999; invariant
			// culture keeps the seed text the same on every locale.
			SetBaseSeed("holodeck-" + UnityEngine.Random.Range(1, 1000000).ToString(CultureInfo.InvariantCulture), true);
		}

		private void SeedTick(float now)
		{
			// Debounces typing: the edit applies once it differs from the base seed and 0.8 s have
			// passed since _seedAt was set. _seedAt is set negative first, so each edit applies
			// only once.
			if (_seedEdit != _baseSeed && _seedAt > 0f && now - _seedAt > 0.8f)
			{
				_seedAt = -10f;
				SetBaseSeed(_seedEdit, true);
			}
		}

		// ==================== PER FRAME ====================

		internal void Update(float dt, bool active)
		{
			// Does nothing until the bench is active and loaded with its root, spec and view. The
			// big-view tick runs only when the stage holds the big slot.
			if (!active || _root == null || !_loaded || _spec == null || _view == null) return;
			_time += dt;
			float now = Time.realtimeSinceStartup;
			if (_open && now - _idleAt > BracketIdle) CloseBracket();
			AutosaveTick(dt);
			SeedTick(now);
			Rect r = _app.ViewPx;
			float sw = Mathf.Max(1, Screen.width), sh = Mathf.Max(1, Screen.height);
			// Turns the GUI-pixel rect, whose y runs down, into a normalized viewport rect whose y
			// runs up: screen height 1080, rect y 100, height 800 gives y = 180 / 1080 ≈ 0.167.
			_view.Viewport = new Rect(r.x / sw, (sh - r.yMax) / sh, r.width / sw, r.height / sh);
			Keys();
			JobsTick(dt, now);
			if (_big >= 0 && _stage != null && _stage.Built && _stageHolds == _big) BigTick(dt);
		}

		private void Keys()
		{
			UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
			// Keys are ignored while an IMGUI control has keyboard focus. With Ctrl held, Z
			// undoes, Shift+Z or Y redoes, and nothing else is read; F and Esc act only in the big
			// view.
			if (kb == null || GUIUtility.keyboardControl != 0) return;
			bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
			bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
			if (ctrl)
			{
				if (kb.zKey.wasPressedThisFrame) { if (shift) Redo(); else Undo(); }
				else if (kb.yKey.wasPressedThisFrame) Redo();
				return;
			}
			if (_big >= 0 && kb.fKey.wasPressedThisFrame) FrameProj();
			if (_big >= 0 && kb.escapeKey.wasPressedThisFrame) ExitBig();
		}

		// ==================== THE JOBS ====================

		/// <summary>The WORST case a landscape COULD draw -- the sum of every category's base (no ranges) x the footprint area: the heavy-meadow gate's estimate.</summary>
		private static double EstTries(ThemeSpec S)
		{
			// Sums every category's base plus every cover entry that is not Once, then multiplies
			// by S.D and 1.4: bases summing to 50 with D 30 give 2100.
			double n = 0.0;
			if (S.Cats != null) foreach (FillCat cc in S.Cats) if (cc != null && cc.Base > 0) n += cc.Base;
			if (S.Cover != null) foreach (FillCat cc in S.Cover) if (cc != null && !cc.Once && cc.Base > 0) n += cc.Base;
			return n * S.D * 1.4;
		}

		/// <summary>
		/// Above HeavyTries, JobsTick pauses instead of refreshing unless _forceRefresh is set.
		/// </summary>
		private bool Heavy { get { return _spec != null && EstTries(_spec) > HeavyTries; } }

		/// <summary>Start the redo: every slot re-reads the JSON and re-generates its OWN landscape; the draw re-runs behind (keeping the old picture until the new one nests).</summary>
		private void BeginRefresh()
		{
			// Copying _version marks the pending edit as picked up; the JSON is parsed once for
			// all slots. Stale is set only where a thumbnail exists to keep showing.
			_jobVer = _version;
			_paused = false;
			_forceRefresh = false;
			_errSaid = false;
			_gen = ValeThemeJson.Parse(Text(), out _genWarn);
			foreach (Slot s in _slots)
			{
				s.Phase = 0;
				s.Version = _jobVer;
				s.Layout = null;
				s.Report = null;
				s.Verdict = "";
				s.Info = "";
				s.Tip = "";
				s.Error = "";
				s.Stale = s.Thumb != null; // keep the old picture while its renew draws
			}
		}

		private bool NeedsDraw(Slot s)
		{
			// A slot needs drawing when it is checked but not yet drawn, or when it was drawn
			// without error at a stop other than the current one.
			return s.Phase == 2 || (s.Phase == 3 && s.Error.Length == 0 && s.DrawnStop != StopOf(_tod));
		}

		private void JobsTick(float dt, float now)
		{
			// While an edit is pending, the refresh starts once edits have settled and no bracket
			// is open. In the big view it can also start when the stage holds the big slot and at
			// least one second has passed since it was built. Until the refresh starts, the method
			// returns, so nothing advances on an old spec.
			if (_cool > 0f) _cool -= dt;
			if (_version != _jobVer)
			{
				bool quiet = now - _editAt >= (_big >= 0 ? SettleBig : Settle) && !_open;
				bool holding = _big >= 0 && _stageHolds == _big && now - _lastBigAt >= 1f;
				if (quiet || holding)
				{
					if (Heavy && !_forceRefresh) _paused = true;
					else BeginRefresh();
				}
				if (_version != _jobVer) return;
			}
			if (_cool > 0f) return;
			// In the big view the big slot is generated first and its stage rebuilt when it is
			// missing, unbuilt or from an older version; the other slots are still generated, but
			// no thumbnails are drawn.
			if (_big >= 0)
			{
				Slot sb = _slots[_big];
				if (sb.Phase < 2) { Advance(sb); return; }
				if (sb.Layout != null && (_stageHolds != _big || _bigVer != sb.Version || _stage == null || !_stage.Built))
				{ BuildBig(); _cool = 0.05f; return; }
				foreach (Slot s in _slots)
					if (s.Phase < 2) { Advance(s); return; }
			}
			else
			{
				foreach (Slot s in _slots)
				{
					if (s.Phase < 2) { Advance(s); return; }
					if (NeedsDraw(s)) { DrawThumb(s); _cool = 0.08f; return; }
				}
			}
		}

		/// <summary>Phase 0: make the landscape. Phase 1: check it.</summary>
		private void Advance(Slot s)
		{
			// One phase per call. A map failure is only logged and the slot goes on; any other
			// exception ends in phase 3 with an error, which stays until the next BeginRefresh
			// sets phase 0 again.
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				if (s.Phase == 0)
				{
					s.Layout = ValeGen.Generate(s.Seed, _gen);
					// The old map texture is destroyed before a new one replaces it.
					if (s.Map != null) { ThreeToUnity.Kill(s.Map); s.Map = null; }
					try { s.Map = LandMap(s.Layout, 160); }
					catch (Exception mx) { DBG.LogWarning("[LAB] theme ground map: " + (LabText.Ascii(mx.Message))); }
					s.GenMs = sw.Elapsed.TotalMilliseconds;
					s.Phase = 1;
				}
				else if (s.Phase == 1)
				{
					SceneReport rep = SceneCheck.Run(s.Layout, _kits);
					// A fault in the core check becomes a Fail line rather than failing the slot.
					try { LabSceneCheck.AddCore(rep, s.Layout, _kits); }
					catch (Exception mx) { rep.Add(CheckLevel.Fail, "fault", "the game's founding check faulted (" + mx.GetType().Name + ": " + LabText.Ascii(mx.Message) + ")"); }
					s.Report = rep;
					// The verdict is FAIL on any failure, else WARN on any warning, else PASS; the
					// tip lists every line that did not pass.
					bool warns = false, fails = rep.AnyFail;
					StringBuilder tip = new StringBuilder();
					foreach (CheckLine ln in rep.Lines)
					{
						if (ln.Level == CheckLevel.Warn) warns = true;
						else if (ln.Level == CheckLevel.Fail) fails = true;
						if (ln.Level != CheckLevel.Pass) tip.Append(ln.Level == CheckLevel.Fail ? "FAIL  " : "WARN  ").Append(ln.Text).Append('\n');
					}
					s.Verdict = fails ? "FAIL" : warns ? "WARN" : "PASS";
					s.Tip = tip.Length > 0 ? tip.ToString().TrimEnd('\n') : "every check passes";
					s.Info = rep.Placed + " pieces, " + (rep.Tris / 1000) + "k tris";
					s.CheckMs = sw.Elapsed.TotalMilliseconds;
					s.Phase = 2;
				}
			}
			catch (Exception ex)
			{
				s.Error = ex.GetType().Name + ": " + LabText.Ascii(ex.Message);
				s.Verdict = "FAIL";
				s.Tip = "FAIL  this landscape could not be made (" + s.Error + ")";
				s.Info = "not made";
				s.Phase = 3;                  // do not retry a generate that faults every time
				s.Stale = false;
				// Only the first error after a refresh goes on screen; every error is logged.
				if (!_errSaid) { _errSaid = true; _app.Say("a landscape could not be made: " + s.Error, true); }
				DBG.LogError("[LAB] theme landscape " + (s.Index + 1) + ": " + LabText.Ascii(ex.ToString()));
			}
		}

		/// <summary>Stage + draw slot i at 320x180. Every failure inside the slot: phase 3 with the message + a log line.</summary>
		private void DrawThumb(Slot s)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				// The thumb renders off screen at a fixed size, with continuousDay off, at the
				// time of the current stop. _stageHolds becomes -1 because the stage no longer
				// holds the big slot, so BuildBig rebuilds it later.
				EnsureRig();
				ValeStage st = Stg();
				_view.Present = false;
				_view.enabled = false;
				_view.RenderSize = new Vector2Int(RenderW, RenderH);
				ValeFx fx = ValeFx.Detail();
				fx.continuousDay = false;
				st.EditMode = false;
				st.Fx = fx;
				st.SetFamily(Family(_gen != null ? _gen.Kit : "base"));
				int stopD = StopOf(_tod);
				st.Build(s.Layout, StopTod(stopD));
				_view.Stage = st;
				_stageHolds = -1;
				ValeOrbit orb = ValeOrbit.Projection(st.World);
				orb.Apply(_cam);
				st.OrbitRadius = orb.Radius;
				st.Tick(1f, 12.5f, _cam);
				st.Tick(1f, 12.5f, _cam);
				_view.RenderNow();
				byte[] b = _view.ThumbJpg(ThumbW, ThumbH);
				if (b == null || b.Length == 0) throw new InvalidOperationException("no picture came back from the render");
				// The texture is made once per slot at 2x2; LoadImage resizes it to the decoded
				// picture.
				if (s.Thumb == null)
				{
					s.Thumb = new Texture2D(2, 2, TextureFormat.RGB24, false);
					s.Thumb.name = "lab-theme-thumb-" + s.Index;
					s.Thumb.hideFlags = HideFlags.HideAndDontSave;
					s.Thumb.filterMode = FilterMode.Bilinear;
					s.Thumb.wrapMode = TextureWrapMode.Clamp;
				}
				if (!s.Thumb.LoadImage(b, false)) throw new InvalidOperationException("the picture did not decode");
				s.DrawnStop = stopD;
				s.Stale = false;
				s.Phase = 3;
			}
			catch (Exception ex)
			{
				// A failed picture keeps the slot's check verdict, records the error in phase 3
				// and drops the stage.
				s.Error = "the picture failed: " + ex.GetType().Name + ": " + LabText.Ascii(ex.Message);
				s.Phase = 3;
				s.Stale = false;
				if (!_errSaid) { _errSaid = true; _app.Say(s.Error, true); }
				DBG.LogError("[LAB] theme draw " + (s.Index + 1) + ": " + LabText.Ascii(ex.ToString()));
				DropStage();
			}
			// DrawMs is recorded on success and on failure alike.
			s.DrawMs = sw.Elapsed.TotalMilliseconds;
		}

		private void DropStage()
		{
			if (_stage != null)
			{
				// Exceptions from Dispose are swallowed; the stage and its owner are cleared
				// either way.
				try { _stage.Dispose(); } catch { }
				_stage = null;
			}
			_stageHolds = -1;
		}

		// ==================== THE BIG VIEW ====================

		/// <summary>Clicking a thumb opens THAT landscape big, orbit-and-zoom lab controls; edits redraw it live.</summary>
		private void PickLandscape(int i)
		{
			// The index is clamped to 0..7, and the big view is entered only when that slot is not
			// already shown big.
			_sel = Mathf.Clamp(i, 0, 7);
			if (_big != _sel) EnterBig(_sel);
		}

		private void EnterBig(int i)
		{
			// Clearing _orbitSet makes the first build frame the projection; the stage itself is
			// built later by JobsTick, since _stageHolds is -1.
			_big = i; _sel = i;
			_stageHolds = -1;
			_orbitSet = false;
			_gest = 0;
			GoLive();
			_app.Say("LANDSCAPE #" + (i + 1) + ": drag = orbit, right-drag / shift-drag = pan, wheel = zoom, F = frame, Esc = back to the sheet -- edits redraw it live", false);
		}

		private void GoLive()
		{
			if (_view == null) return;
			_view.Present = true;
			_view.RenderSize = default(Vector2Int);
			_view.enabled = true;
			_view.Stage = Stg();
		}

		private void ExitBig()
		{
			if (_big < 0) return;
			_big = -1;
			_gest = 0;
			_stageHolds = -1;
			if (_view != null)
			{
				// Restores the off-screen thumb settings and renders once more if a stage is
				// built, ignoring any failure.
				_view.Present = false;
				_view.RenderSize = new Vector2Int(RenderW, RenderH);
				try { if (_stage != null && _stage.Built) _view.RenderNow(); } catch { }
				_view.enabled = false;
			}
		}

		private void EndGesture() { _gest = 0; }

		private void BuildBig()
		{
			// Builds at the live _tod rather than a stop. _bigVer lets JobsTick spot an older
			// version, and _lastBigAt gates the refresh that runs while holding. Framing happens
			// only when the orbit is not yet set, so later rebuilds keep the user's view. On
			// failure the stage is dropped and the big view closed.
			Slot s = _slots[_big];
			if (s.Layout == null) return;
			try
			{
				EnsureRig();
				ValeStage st = Stg();
				GoLive();
				st.EditMode = false;
				st.Fx = ValeFx.Detail();
				st.SetFamily(Family(_gen != null ? _gen.Kit : "base"));
				st.Build(s.Layout, _tod);
				_view.Stage = st;
				_stageHolds = _big;
				_bigVer = s.Version;
				_lastBigAt = Time.realtimeSinceStartup;
				if (!_orbitSet) FrameProj();
			}
			catch (Exception ex)
			{
				_app.Say("the big view did not build: " + LabText.Ascii(ex.Message), true);
				DBG.LogError("[LAB] theme big: " + (LabText.Ascii(ex.ToString())));
				DropStage();
				ExitBig();
			}
		}

		/// <summary>The slot being shown big (null on the sheet or when it has no piece yet).</summary>
		private ValeLayout CurrentLayout() { return _big < 0 ? null : _slots[_big].Layout; }
	}
}
