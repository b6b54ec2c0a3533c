/*
 * Runs one summoned effect for a creature through four phases held in _ph: idle (0), conjure (1),
 * act (2) and dismiss (3), with _pt as the clock inside the current phase. SummonLocal and
 * SummonTimed start or restart a run; SummonTimed can also stretch the act so its peak and end
 * land at times a card asks for. Each frame, Tick checks tilt, advances the clock, derives the
 * progress values that drawing reads, anchors the effect box to the floor and then draws it. The
 * draw helpers share _ea, an alpha scale that E sets per element, so Tick resets it to 1 before
 * each group.
 */
using System;
using System.Diagnostics;
using Buddies.Body;
using Buddies.Cards;
using Buddies.Core.Traits;
using Buddies.Evolution.Traits;
using UnityEngine;
using UM = UnityEngine.Mathf;

namespace Buddies.Habitat.Live
{
	public sealed partial class FormSummon
	{
		public void SummonLocal(SummonKind kind, float strength, Vector3 dirLocal, SummonMove move, int variant)
		{
			// Pick runs before the tilt check, so it is called even when the summon is refused.
			int form = ClassOf(kind, strength, move), ver = Pick(form, variant);
			// Too tilted to plant anything under now. Anything already under way
			// carries on and falls away as a whole.
			if (_tilt > UPSET) return;
			ApplyVersion(form, ver);
			// The socket turns on the horizontal, so hand it only that.
			dirLocal.y = 0f;
			// A direction pointing nearly straight up or down flattens to almost nothing, so FWD
			// is used instead.
			if (dirLocal.sqrMagnitude < 1e-8f) dirLocal = FWD;
			_tgt = dirLocal.normalized;
			_kind = kind;
			_str = UM.Clamp(strength, 0.25f, 1f);
			// A standing act length: kind 0 gets a 1.8 base, other kinds 2, plus up to 0.5 for
			// strength; strength 0.1 clamps to 0.25 and gives 1.8 + 0.125 = 1.925 for kind 0.
			_actLen = ((int)kind == 0 ? 1.8f : 2f) + 0.5f * _str;
			_fit = false;
			_cLen = CONJURE; _dLen = DISMISS;
			// Idle or dismissing restarts from a fresh conjure; a running act restarts its own
			// clock; a conjure in progress carries on where it is.
			if (_ph == 0 || _ph == 3) { _ph = 1; _pt = 0f; }
			else if (_ph == 2) _pt = 0f;
			// Clears the busiest-frame record that Tick fills during the act.
			_peakSeen = false; PeakQuads = 0; PeakParticles = 0; PeakMeshes = 0; PeakMs = 0f;
		}

		// A target is fixed by the card: the time the effect peaks and the time it ends.
		// Failing to fit changes nothing: it keeps standing length.
		public void SummonTimed(SummonKind kind, float strength, Vector3 targetDirWorld,
			float peakIn, float endIn)
		{ SummonTimed(kind, strength, targetDirWorld, peakIn, endIn, SummonMove.Auto, -1); }
		public void SummonTimed(SummonKind kind, float strength, Vector3 targetDirWorld,
			float peakIn, float endIn, SummonMove move, int variant)
		{
			// The same gate as SummonLocal, checked here too.
			if (_tilt > UPSET) { Pick(ClassOf(kind, strength, move), variant); return; }
			Summon(kind, strength, targetDirWorld, move, variant);
			// Times that are too short or too close together keep the standing lengths Summon set.
			if (peakIn <= 0.05f || endIn <= peakIn + 0.05f) return;
			float spent = 0f;
			if (_ph == 1)
			{
				// Shortens the conjure so the peak can land in time, but never to or below what
				// has already run, so the phase is not ended by this call; spent is the conjure
				// time still to come, which eats into peakIn.
				_cLen = UM.Max(UM.Min(CONJURE, peakIn * SLAM_L), _pt + 0.02f);
				spent = _cLen - _pt;
			}
			// The dismiss takes half what is left and is capped.
			float dLen = UM.Min(DISMISS, (endIn - peakIn) * 0.5f);
			_fit = true; _dLen = dLen;
			// Example: called in the act with peakIn 1 and endIn 2, spent is 0; if DISMISS is at
			// least 0.5, dLen is 0.5, _preLen 1, _postLen 0.5 and _actLen 1.5, so the peak lands
			// in 1 s and the dismissal ends at 2 s.
			_preLen = UM.Max(0.05f, peakIn - spent);
			_postLen = UM.Max(0.05f, endIn - peakIn - dLen);
			_actLen = _preLen + _postLen;
		}

		// Eases from the stretch onto the dismissal if the move fit the time it was given.
		// Standalone it is `_pt / _actLen`.
		float ActP(float pt)
		{
			// Untimed runs progress linearly; the fitted case needs _preLen and _postLen, both at
			// least 0.05, so neither division is by zero.
			if (!_fit) return UM.Clamp01(pt / _actLen);
			float peak = PeakAt();
			// Example: peak 0.64 and _preLen 1 give 0.32 at half a second and exactly 0.64 at
			// _preLen; after that the rest of the progress is spread over _postLen.
			if (pt <= _preLen) return peak * (pt / _preLen);
			return peak + (1f - peak) * UM.Clamp01((pt - _preLen) / _postLen);
		}

		// Where the peak is on the clock, for anything holding still until it lands.
		float PeakTime() { return _fit ? _preLen : _actLen * PeakAt(); }

		/// <summary>
		/// Keeps the strongest stir asked for until Tick's decay brings it down.
		/// </summary>
		public void Stir(float s) { _stir = UM.Max(_stir, UM.Clamp01(s)); }

		public void Dismiss()
		{
			// Only a conjure or an act can be sent off; the dismissal starts at its beginning with
			// whatever _dLen is set.
			if (_ph == 1 || _ph == 2) { _ph = 3; _pt = 0f; }
		}

		public void Destroy()
		{
			// Turns the host's effect light off first, if this effect had it on.
			if (_lit && _host != null) { _host.SetFxLight(false, Vector4.zero, Vector4.zero); _lit = false; }
			_p.Destroy();
			if (_box != null) UnityEngine.Object.Destroy(_box.gameObject);
		}

		float PeakAt() { return PeakOf(_kind); }

		/// <summary>
		/// The same length formula as SummonLocal without starting anything; example: kind 0 at
		/// strength 1 has an act of 2.3, so under form 1 the peak comes CONJURE + 1.472 after the
		/// summon.
		/// </summary>
		public float NaturalPeakIn(SummonKind kind, float strength)
		{
			float str = UM.Clamp(strength, 0.25f, 1f);
			float actLen = ((int)kind == 0 ? 1.8f : 2f) + 0.5f * str;
			return CONJURE + actLen * PeakOf(kind);
		}

		/// <summary>
		/// Defence always peaks halfway through the act; other kinds read the current _form, so the
		/// answer follows the form last applied, not the one kind would pick.
		/// </summary>
		float PeakOf(SummonKind kind)
		{
			if (kind == SummonKind.Defence) return 0.5f;
			switch (_form)
			{
				case 1: case 4: return 0.64f;
				case 3: return 0.56f;
				case 6: return 0.52f;
				case 5: return 0.62f;
				case 7: return 0.6f;
				default: return 0.5f;
			}
		}

		public void Tick(float dt, float t, Rig rig, Vector3 eyeLocal, float worldScale, float camDist)
		{
			long t0 = Stopwatch.GetTimestamp();
			// Tilted runs before the clock so a creature that has just tipped over is moved into
			// its fade this same frame.
			_t = t; _dt = dt; _ws = worldScale > 0.0001f ? worldScale : 1f; _eye = eyeLocal; Tilted();
			// A held move stops its clock once it reaches the peak.
			if (!(_hold && _ph == 2 && _pt >= PeakTime())) _pt += dt;
			// Each change of phase carries over the surplus time, and the checks run in order, so
			// one long frame can pass through more than one phase.
			if (_ph == 1 && _pt >= _cLen) { _ph = 2; _pt -= _cLen; }
			if (_ph == 2 && _pt >= _actLen) { _ph = 3; _pt -= _actLen; }
			// Back to idle, the timed fitting is dropped and the standing conjure and dismiss
			// lengths come back.
			if (_ph == 3 && _pt >= _dLen) { _ph = 0; _pt = 0f; _fit = false; _cLen = CONJURE; _dLen = DISMISS; }
			// Conjure progress reads 1 in the act and dismiss, since the build is complete, and 0
			// only when idle.
			_cp = _ph == 1 ? UM.Clamp01(_pt / UM.Max(0.0001f, _cLen)) : _ph == 0 ? 0f : 1f;
			_dp = _ph == 3 ? UM.Clamp01(_pt / UM.Max(0.0001f, _dLen)) : 0f;
			_ap = _ph == 2 ? ActP(_pt) : _ph == 3 ? 1f : 0f;
			// Presence eases in over the conjure, holds at 1 through the act and eases out over
			// the dismissal.
			_pres = _ph == 1 ? Smooth(_cp) : _ph == 2 ? 1f : _ph == 3 ? 1f - Smooth(_dp) : 0f;
			_stir *= Mathf.Exp(-dt * 1.2f); if (_stir < 0.004f) _stir = 0f;
			// Without a rig the measurements from the last frame are kept.
			if (rig != null)
			{
				_Ht=(float)rig.Ht;_rH=(float)rig.rH;_bw=(float)rig.bodyW;_bh=(float)rig.bodyH;_floor=(float)rig.floorY;
				_O = new Vector3((float)rig.cxb, _floor, 0f); _head = new Vector3((float)rig.headX, (float)rig.headCy, 0f); _body = new Vector3((float)rig.cxb, (float)rig.bodyCy, 0f);
			}
			Stand();
			// LOD begins at 14x the creature's size from the camera and is full by 36x.
			float creatureSize = _Ht * _ws;
			// Example: a camera 25 creature sizes away gives (25 - 14) / 22 = 0.5.
			_lod = camDist > 0f && creatureSize > 0.0001f ? UM.Clamp01((camDist / creatureSize - 14f) / 22f) : 0f;
			// Strength scales size and alpha; the lowest strength, 0.25, gives 0.895 and 0.775.
			_sz = 0.82f + 0.30f * _str; _al = 0.7f + 0.3f * _str;
			_hw = _Ht * 0.0095f * (1f + DISMISS * _lod);
			_np = 0; _p.Begin(t, _eye, _ws, 1f);
			// The idle hint shows only while the effect is not present, rises with stir and fades
			// out with _upK as the creature tips.
			float stillThreat = (1f - _pres) * (0.55f + SLAM_L * _stir) * _upK;
			if (stillThreat > 0.01f)
			{
				_ea = 1f;
				Hint(stillThreat);
			}
			if (_ph != 0)
			{
				// Any form number not listed, 0 included, is drawn as Armour.
				switch (_form)
				{
					case 1: Beast(); break;
					case 2: Winged(); break;
					case 3: Serpent(); break;
					case 4: Spider(); break;
					case 5: Shards(); break;
					case 6: Titan(); break;
					case 7: Gravity(); break;
					default: Armour(); break;
				}
				if (_va != 0) { _ea = 1f; VersionAct(); }
				_ea = 1f; ConjureFx(); _ea = 1f; GroundSigil(); _ea = 1f; Motes();
			}
			_ea = 1f; Lighting(); if (_statusK > 0.004f) { _ea = 1f; StatusFx(); }
			_p.End();
			Quads = _p.LastQuads; Particles = _np; Meshes = Quads > 0 ? 1 : 0;
			Ms = (float)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
			// Book the busiest frame of the act.
			if (_ph == 2 && Quads >= PeakQuads) { PeakQuads = Quads; PeakParticles = Particles; PeakMeshes = Meshes; PeakMs = Ms; }
			if (AtPeak) _peakSeen = true;
		}


		void Tilted()
		{
			// How far this form is leaning, from its own up axis.
			Transform seat = _host != null ? _host.Root : null;
			// World up seen in the host root's local space; with no host it is zero and the tilt
			// counts as none.
			Vector3 up = seat != null ? seat.InverseTransformVector(Vector3.up) : Vector3.zero;
			_tilt = up.sqrMagnitude > 1e-12f ? Vector3.Angle(UP, up) : 0f;
			bool over = _tilt > UPSET;
			// Eased rather than cut.
			_upK += ((over ? 0f : 1f) - _upK) * UM.Min(1f, _dt * 12f);
			if (!over) return;
			// Nothing new starts now, and something being built goes as it is - whatever
			// progress came through sits inside what is left of the fade.
			if (_ph == 1) { _ph = 3; _dLen = FADE_UPSET; _pt = (1f - _cp) * _dLen; }
			else if (_ph == 2) { _ph = 3; _dLen = FADE_UPSET; _pt = 0f; }
			else if (_ph == 3 && _dLen > FADE_UPSET) { _pt = _pt / UM.Max(0.0001f, _dLen) * FADE_UPSET; _dLen = FADE_UPSET; }
		}
		// The effect's up axis follows the creature's own up. The pivot is the floor anchor,
		// kept on the plane of the space it stands in.
		void Stand()
		{
			// With no host root or box these stay identity and zero, and the points stay in rig
			// space.
			_bq = Quaternion.identity; _bp = Vector3.zero;
			Transform root = _host != null ? _host.Root : null;
			if (root == null || _box == null) return;
			Vector3 up = root.InverseTransformVector(Vector3.up);
			if (up.sqrMagnitude > 1e-12f) _bq = Quaternion.FromToRotation(UP, up.normalized);
			Vector3 anchor = root.TransformPoint(_O);
			Transform space = _host.Space != null ? _host.Space.parent : null;
			Transform stage = space != null ? space.parent : null;
			if (stage != null)
			{
				// The stage is the grandparent of the host's space; the anchor is dropped onto the
				// stage's y = 0 plane.
				Vector3 onStage = stage.InverseTransformPoint(anchor);
				onStage.y = 0f;
				anchor = stage.TransformPoint(onStage);
			}
			// Chosen so that _bq * _O + _bp lands on the anchor, which means _O keeps its value
			// inside the box.
			_bp = root.InverseTransformPoint(anchor) - _bq * _O;
			_box.localRotation = _bq;
			_box.localPosition = _bp;
			Quaternion inv = Quaternion.Inverse(_bq);
			// Head, body and eye are moved into the box's frame; a zero eye is left alone.
			_head = inv * (_head - _bp);
			_body = inv * (_body - _bp);
			if (_eye.sqrMagnitude > 1e-6f) _eye = inv * (_eye - _bp);
		}

		void ConjureFx()
		{
			float size = _Ht * _sz;
			if (_ph == 1)
			{
				int n = N(28);
				for (int i = 0; i < n; i++)
				{
					// Each particle has its own phase offset, so the swarm does not move in step.
					float f = Frac(_cp * 1.25f + R(i * 3 + 7) * 0.6f);
					// Successive particles are turned by about 2.4 radians, which spreads them
					// evenly around the spiral.
					float ang = i * 2.39996f + _t * 3f + f * 4f;
					Vector3 to = _centre + RandDir(i + 90) * (size * 0.6f);
					Vector3 q = Vector3.Lerp(_body, to, Smooth(f)) + new Vector3(UM.Cos(ang), 0f, UM.Sin(ang)) * (size * 0.45f * UM.Sin(f * PI));
					Px(q, _Ht * 0.016f, (i & 1) == 0 ? _core : _accent, 0.9f * (1f - f * 0.6f));
				}
				_p.Glow(_body, _Ht * (0.25f + 0.35f * _cp), _core, 0.45f * _cp * _al);
			}
			// For the first 0.35 s of the act a ring on the ground grows from 0.4 to 2.2 times the
			// size while it fades.
			if (_ph == 2 && _pt < 0.35f)
			{
				float f = _pt / 0.35f, r = size * (0.4f + 1.8f * f), a = (1f - f) * 0.8f * _al;
				Vector3 prev = default(Vector3);
				for (int k = 0; k <= 20; k++)
				{
					float ang = k * TAU / 20f;
					Vector3 q = _O + new Vector3(UM.Cos(ang) * r, -_Ht * 0.01f, UM.Sin(ang) * r);
					if (k > 0) _p.Line(prev, q, _hw * 1.4f, _core, a, a);
					prev = q;
				}
				_p.Glow(_centre, size * (0.8f + 0.8f * f), _ghost, 0.3f * (1f - f) * _al);
			}
			if (_ph == 3)
			{
				float f = _dp;
				for (int k = 0; k < 5; k++)
					_p.Glow(_centre + RandDir(k + 300) * (size * (0.5f + 0.9f * f)) + UP * (f * size * 0.5f), size * (0.45f + 0.5f * f), _main, 0.16f * (1f - f) * _al);
			}
		}

		float Vis(int salt)
		{
			if (_ph==2) return 1f;
			// A per-element delay, so elements appear and vanish one after another rather than all
			// at once.
			float o = 0.6f*R(salt*7+1031);
			if (_ph==1) return UM.Clamp01((_cp-o)/CONJURE);
			if (_ph==3) return 1f-UM.Clamp01((_dp-o)/CONJURE);
			return 0;
		}
		bool E(int salt, Vector3 at)
		{
			// Leaves _ea set for every helper called after it, which is why Tick resets it between
			// groups.
			float v = Vis(salt); _ea = v*_al;
			if (v > 0.001f && v < 0.999f)
			{
				// While an element fades in, two pixels arc up from the body and settle on it;
				// while it fades out, two rise and scatter away from it.
				if (_ph==1) { for (int s=0;s<2;s++){ float q=UM.Clamp01(v*1.2f-s*0.2f); Vector3 from=_body+RandDir(salt*3+s)*(_Ht*0.12f); Vector3 pp=Vector3.Lerp(from,at,Smooth(q))+UP*(UM.Sin(q*PI)*_Ht*0.22f); _p.Pixel(pp,_Ht*0.014f,_core,(0.35f+0.6f*(1-q))*_al); _np++; } }
				else if (_ph==3)
				{ float e=1f-v; for (int s=0;s<2;s++){ Vector3 from=at+UP*(e*_Ht*(0.35f+0.4f*R(salt*5+s)))+RandDir(salt*5+s+77)*(e*_Ht*0.22f); _p.Pixel(from,_Ht*0.013f,s==0?_core:_accent,v*0.9f*_al); _np++; } }
			}
			// False means the element is too faint, and its caller draws nothing more for it.
			return _ea > 0.003f;
		}

		void L(Vector3 a, Vector3 b, float hw, Vector4 c, float al)
		{
			float k = al * _ea;
			if (k > 0.004f) _p.Line(a, b, hw, c, k, k);
		}
		void L(Vector3 a, Vector3 b, float hw, Vector4 c, float a0, float a1)
		{
			if ((a0 + a1) * _ea > 0.008f) _p.Line(a, b, hw, c, a0 * _ea, a1 * _ea);
		}
		void Bd(Vector3 a, Vector3 b, float hw0, float hw1, Vector4 c0, float a0, Vector4 c1, float a1)
		{
			if ((a0 + a1) * _ea > 0.008f) _p.Band(a, b, hw0, hw1, c0, a0 * _ea, c1, a1 * _ea);
		}
		void Rim(Vector3 a, Vector3 b, float hw, float al)
		{
			L(a, b, hw * 3.6f, _main, al * 0.38f);
			L(a, b, hw, _core, al);
		}
		/// <summary>
		/// Unlike L and X, G and Y draw even at near-zero alpha.
		/// </summary>
		void G(Vector3 p, float size, Vector4 c, float al) { _p.Glow(p, size, c, al * _ea); }
		void Y(Vector3 p, float size, int salt, Vector4 c, float al) { _p.Glyph(p, size, salt, c, al * _ea); }
		void Tw(Vector3 p, float size, Vector4 c, float al, float off)
		{
			if (al * _ea > 0.004f) { _p.Glint(p, size, c, al * _ea, off); _np++; }
		}
		void X(Vector3 p, float size, Vector4 c, float al)
		{
			if (al * _ea > 0.004f) { _p.Pixel(p, size, c, al * _ea); _np++; }
		}
		void Px(Vector3 p, float size, Vector4 c, float al)
		{
			// Scaled by _al but not by _ea, so it draws even when no element has been set.
			if (al > 0.004f) { _p.Pixel(p, size, c, al * _al); _np++; }
		}

		/// <summary>
		/// Draws an ellipsoid with centre c and half-axes A, B and Cz; n must be above zero, as it
		/// divides the circle.
		/// </summary>
		void Blob(Vector3 c, Vector3 A, Vector3 B, Vector3 Cz, int n, float al, float fill, int sparks, int salt)
		{
			if (!E(salt, c)) return;
			Vector3 toEye = _eye - c;
			float aa = UM.Max(A.sqrMagnitude, 1e-10f), bb = UM.Max(B.sqrMagnitude, 1e-10f), cc = UM.Max(Cz.sqrMagnitude, 1e-10f);
			// The direction to the eye in the ellipsoid's own unit-sphere frame; the circle at
			// right angles to it there, mapped back, gives the outline seen from the eye.
			Vector3 view = new Vector3(Vector3.Dot(A, toEye) / aa, Vector3.Dot(B, toEye) / bb, Vector3.Dot(Cz, toEye) / cc);
			Vector3 u = view.sqrMagnitude > 1e-12f ? view.normalized : new Vector3(0f, 0f, 1f);
			Vector3 e1 = Vector3.Cross(u, UM.Abs(u.y) < 0.9f ? new Vector3(0f, 1f, 0f) : new Vector3(1f, 0f, 0f)).normalized;
			Vector3 e2 = Vector3.Cross(u, e1);
			Vector3 prev = default(Vector3);
			for (int k = 0; k <= n; k++)
			{
				float ang = k * TAU / n;
				Vector3 m = e1 * UM.Cos(ang) + e2 * UM.Sin(ang);
				Vector3 q = c + A * m.x + B * m.y + Cz * m.z;
				if (k > 0) Rim(prev, q, _hw, al);
				prev = q;
			}
			// A ring of latitude along B bobs with time; r = sqrt(1 - y * y) keeps it on the
			// surface, and it is skipped at far LOD.
			if (n >= P_ORBIT && _lod < 0.7f)
			{
				float y = UM.Sin(_t * 1.3f + salt * 0.7f) * 0.8f, r = UM.Sqrt(1f - y * y);
				prev = default(Vector3);
				for (int k = 0; k <= P_ORBIT; k++)
				{
					float ang = k * TAU / P_ORBIT;
					Vector3 q = c + B * y + (A * UM.Cos(ang) + Cz * UM.Sin(ang)) * r;
					if (k > 0) L(prev, q, _hw * 0.7f, _main, al * 0.38f);
					prev = q;
				}
			}
			Fill(c, A, B, Cz, UM.Max(fill, 0.14f) * al);
			Sparks(c, A, B, Cz, sparks, al, salt);
		}

		void Sparks(Vector3 c, Vector3 A, Vector3 B, Vector3 Cz, int sparks, float al, int salt)
		{
			// Integer math: 5 sparks become 8 before N.
			int n = N(sparks * 8 / 5);
			for (int i = 0; i < n; i++)
			{
				Vector3 d = RandDir(salt * 31 + i);
				float f = Frac(_t * (0.3f + 0.35f * R(salt * 17 + i)) + R(salt * 13 + i));
				Vector3 q = c + A * d.x + B * d.y + Cz * d.z + UP * (f * _Ht * 0.3f);
				float a = UM.Sin(f * PI) * al;
				// Every fourth spark is a glint; the rest are pixels in the two colours.
				if ((i & 3) == 0) Tw(q, _Ht * 0.03f, _core, a, R(salt + i));
				else X(q, _Ht * 0.011f, (i & 1) == 0 ? _core : _accent, a);
			}
		}

		void Limb(Vector3 a, Vector3 b, float ra, float rb, float al, int sparks, int salt)
		{
			Vector3 mid = (a + b) * 0.5f;
			if (!E(salt, mid)) return;
			// The rims go to each side of the limb as seen from the eye; if the limb points at the
			// eye RT is used instead.
			Vector3 side = Vector3.Cross(b - a, _eye - mid);
			float len = side.magnitude;
			side = len > 1e-6f ? side / len : RT;
			Rim(a + side * ra, b + side * rb, _hw, al);
			Rim(a - side * ra, b - side * rb, _hw, al);
			L(a, b, _hw * 0.9f, _main, al * 0.3f);
			G(a, ra * 1.7f, _main, 0.12f * al);
			G(b, rb * 1.7f, _main, 0.12f * al);
			for (int k = 1; k <= 3; k++)
			{
				float f = k * 0.25f;
				G(Vector3.Lerp(a, b, f), UM.Lerp(ra, rb, f) * 2.1f, (k & 1) == 0 ? _ghost : _main, 0.15f * al);
			}
			int n = N(sparks * 8 / 5);
			for (int i = 0; i < n; i++)
			{
				float s = R(salt * 19 + i), f = Frac(_t * 0.5f + R(salt * 23 + i));
				Vector3 q = Vector3.Lerp(a, b, s) + side * ((R(salt * 29 + i) * 2f - 1f) * UM.Lerp(ra, rb, s)) + UP * (f * _Ht * 0.22f);
				X(q, _Ht * 0.01f, (i & 1) == 0 ? _core : _accent, UM.Sin(f * PI) * al);
			}
		}

		void Poly(Vector3 c, Vector3 ax, Vector3 ay, float r, int n, float spin, float hw, Vector4 col, float al)
		{
			Vector3 prev = default(Vector3);
			// n + 1 points so that the last edge closes back on the first.
			for (int k = 0; k <= n; k++)
			{
				float ang = spin + k * TAU / n;
				Vector3 q = c + (ax * UM.Cos(ang) + ay * UM.Sin(ang)) * r;
				if (k > 0) L(prev, q, hw, col, al);
				prev = q;
			}
		}

		void RuneRing(Vector3 c, Vector3 ax, Vector3 ay, float r, int n, float spin, float gs, int salt, float al)
		{
			Vector3 prev = default(Vector3), first = default(Vector3);
			for (int k = 0; k < n; k++)
			{
				float ang = spin + k * TAU / n;
				Vector3 q = c + (ax * UM.Cos(ang) + ay * UM.Sin(ang)) * r;
				Y(q, gs, salt + k, k % 3 == 0 ? _core : _accent, al * (0.7f + 0.3f * Flick(salt + k)));
				if (k > 0) L(prev, q, _hw * 0.6f, _main, al * 0.35f);
				else first = q;
				prev = q;
			}
			// Closes the ring from the last glyph back to the first.
			L(prev, first, _hw * 0.6f, _main, al * 0.35f);
		}

		void Fill(Vector3 c, Vector3 A, Vector3 B, Vector3 Cz, float al)
		{
			float la = A.magnitude, lb = B.magnitude, lc = Cz.magnitude;
			float big = UM.Max(la, UM.Max(lb, lc));
			G(c, big * 1.05f, _main, al);
			G(c, big * 0.55f, _ghost, al * 0.9f);
			// At far LOD only the two central glows are drawn, not the six off-centre lobes.
			if (_lod > 0.6f) return;
			float sa = UM.Max(lb, lc) * 0.75f, sb = UM.Max(la, lc) * 0.75f, sc = UM.Max(la, lb) * 0.75f;
			G(c + A * 0.45f, sa, _main, al * 0.55f);
			G(c - A * 0.45f, sa, _main, al * 0.55f);
			G(c + B * 0.45f, sb, _main, al * 0.55f);
			G(c - B * 0.45f, sb, _main, al * 0.55f);
			G(c + Cz * 0.45f, sc, _main, al * 0.55f);
			G(c - Cz * 0.45f, sc, _main, al * 0.55f);
		}

		void Lighting()
		{
			float glow = 0f, hit = 0f;
			if (_ph == 1) glow = 0.28f * _cp;
			else if (_ph == 2)
			{
				glow = 0.3f;
				// Kind 0 gets a flash around the peak of its act, from 0.12 before it to 0.14
				// after; other kinds get a steady flicker.
				if ((int)_kind == 0) { hit = Bump(_ap, PeakAt() - 0.12f, PeakAt() + 0.14f); glow += 0.3f * hit; }
				else glow += 0.1f * (0.5f + 0.5f * UM.Sin(_t * 7f));
			}
			else if (_ph == 3) glow = 0.3f * (1f - _dp);
			glow *= _al;
			Vector4 tint = Vector4.Lerp(_main, _white, 0.5f * hit);
			if (glow > 0.01f && _host != null && _box != null)
			{
				Vector3 dir = _box.TransformPoint(_centre) - _box.TransformPoint(_body);
				dir = dir.sqrMagnitude > 1e-8f ? dir.normalized : Vector3.up;
				// The light points from the body toward the effect's centre, both converted to
				// world space.
				_host.SetFxLight(true, new Vector4(tint.x * glow, tint.y * glow, tint.z * glow, 0.5f), new Vector4(dir.x, dir.y, dir.z, 0.6f));
				_lit = true;
			}
			else if (_lit && _host != null)
			{
				_host.SetFxLight(false, Vector4.zero, Vector4.zero);
				_lit = false;
			}
			if (glow <= 0.01f) return;
			Vector3 floor = _O + UP * (_Ht * 0.02f);
			_p.Glow(floor, _Ht * 1.3f, tint, 0.22f * glow);
			_p.Glow(floor, _Ht * 0.7f, _ghost, 0.25f * glow);
			_p.Glow((floor + _centre) * 0.5f, _Ht * 1.1f, _main, 0.1f * glow);
			if (_ph == 1)
			{
				_p.Glow(_body, _Ht * (0.2f + 0.3f * _cp), _white, 0.5f * _cp * _al);
				for (int k = 0; k < 6; k++)
				{
					float ang = _t * 6f + k * 1.047f;
					_p.Line(_body + new Vector3(UM.Cos(ang), 0f, UM.Sin(ang)) * (_Ht * 0.5f * (1f - _cp)), _body, _hw * 1.2f, _core, 0.6f * _al, 0f);
				}
			}
			if (hit > 0.05f)
			{
				_p.Glow(_centre, _Ht * 1.4f, _white, 0.35f * hit * _al);
				_p.Glow(_body, _Ht * 0.6f, _white, 0.35f * hit * _al);
			}
			// A Defence act adds two pulsing rings turning opposite ways around the body.
			if (_ph == 2 && _kind == SummonKind.Defence)
			{
				float pulse = 0.45f + 0.35f * UM.Sin(_t * 7f);
				Poly(_body, RT, FWD, _Ht * 0.62f, 28, _t * 0.8f, _hw * 1.6f, _ghost, pulse * _al);
				Poly(_body + UP * (_Ht * 0.25f), RT, FWD, _Ht * 0.5f, 24, -_t, _hw * 1.2f, _core, pulse * 0.6f * _al);
			}
		}

		void GroundSigil()
		{
			float a = _pres * _al;
			if (a < 0.02f) return;
			Vector3 c = _O + UP * (_Ht * 0.012f);
			Vector4 ring = (int)_kind == 0 ? _accent : _main;
			// The inner ring grows from 55% to full size over the conjure; the outer ring is
			// always 1.38 times it.
			float inner = _Ht * 0.62f * (0.55f + 0.45f * Smooth(_cp));
			float outer = inner * 1.38f;
			float spin = _t * 0.35f;
			Poly(c, RT, FWD, inner, 36, 0f, _hw * 1.3f, _core, 0.8f * a);
			Poly(c, RT, FWD, outer, SN, 0f, _hw * 1.5f, ring, 0.75f * a);
			Poly(c, RT, FWD, outer * 1.06f, SN, 0f, _hw * 4f, _main, 0.18f * a);
			RuneRing(c, RT, FWD, (inner + outer) * 0.5f, 18, spin, _Ht * 0.035f, 1500 + _form * 20, 0.85f * a);
			Poly(c, RT, FWD, inner * 0.92f, 3, -spin * 1.5f, _hw * 1.1f, _accent, 0.8f * a);
			// The second triangle is turned by PI, and together they make a six-pointed star.
			Poly(c, RT, FWD, inner * 0.92f, 3, -spin * 1.5f + PI, _hw * 1.1f, _accent, 0.8f * a);
			Poly(c, RT, FWD, inner * 0.46f, 6, spin * 2f, _hw, _core, 0.7f * a);
			for (int k = 0; k < 24; k++)
			{
				float ang = k * TAU / 24f - spin * 0.5f;
				Vector3 d = new Vector3(UM.Cos(ang), 0f, UM.Sin(ang));
				// Tick marks alternate between two lengths.
				L(c + d * (outer * 1.1f), c + d * (outer * ((k & 1) == 0 ? 1.2f : 1.15f)), _hw, ring, 0.6f * a);
			}
			// Glyph salts are offset by _form, so each form shows its own runes.
			_p.Glyph(c, _Ht * 0.07f, 1499 + _form, _white, 0.8f * a);
		}

		void Motes()
		{
			int n = N(28);
			for (int i = 0; i < n; i++)
			{
				float f = Frac(_t * (0.18f + 0.2f * R(i + 1600)) + R(i + 1610));
				Vector3 c = (i & 1) == 0 ? _centre : _body;
				float r = _Ht * (0.5f + 0.9f * R(i + 1620));
				float ang = f * TAU + i;
				// Motes sink from 0.45 to -0.45 of the height while they circle, fading in and out
				// over that path.
				Vector3 q = c + new Vector3(UM.Cos(ang) * r, -(f - 0.5f) * _Ht * 0.9f, UM.Sin(ang) * r);
				X(q, _Ht * (0.009f + 0.006f * (i % 3)), i % 3 == 0 ? _white : (i & 1) == 0 ? _core : _accent, 0.85f * UM.Sin(f * PI) * _pres);
			}
		}

		public void SetStatus(int status, float strength)
		{
			_status = UM.Clamp(status, 0, 5);
			// Status 0 always means no strength, whatever strength is passed.
			_statusK = _status == 0 ? 0f : UM.Clamp01(strength);
		}

		public int Status { get { return _status; } }
	}
}
