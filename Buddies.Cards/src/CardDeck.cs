/*
 * Shows a swipeable stack of collection cards in 3D through its own camera. Each frame, Update
 * lays out the rest rectangle and rebinds five pooled slots to the ids around Index. It then reads
 * pointer gestures, advances the turn and the spring motion, and bakes at most one card face into
 * a render texture. Last, it poses every slot's quad, shadow and shader parameters. A committed
 * swipe rotates the slot array instead of rebuilding objects, and Init must run first because
 * Update does nothing until the camera exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Buddies.UI;
using Buddies.UI.Kit;
using Buddies.Scan;
using Buddies.Cards.Looks;

namespace Buddies.Cards
{
	/// The triptych: the top card with its neighbours at true depth behind it,
	/// collection order, swipe settle, one card ever taking input.
	public sealed class CardDeck : MonoBehaviour
	{
		// ---------------------------------------------------- configuration
		public List<string> Ids = new List<string>();
		/// <summary>
		/// Position in Ids of the top card; JumpTo clamps it, and each committed swipe steps it by
		/// one.
		/// </summary>
		public int Index;
		public bool DeckView = true;             // off: exactly one card
		/// <summary>
		/// Hosts supply card data and stills looked up by id through these delegates, and hear
		/// about settles, button taps, triple taps and window drags.
		/// </summary>
		public Func<string, CardFacts> FactsOf;
		public Func<string, Texture2D> StillOf;
		public Func<string, Texture> WindowStillOf;
		public Func<bool> CanBattle;
		public Action<int> OnSettled;
		public Action<int> OnButton;
		public Action OnTripleTap;
		public Action<Vector2> OnWindowDrag;
		public Func<bool> Blocked;               // a modal is up: no gestures at all
		public Func<string, CardDecor> DecorOf;
		/// <summary>
		/// Inspect, Waking and InspectLook feed the top face's bake key. Expanded hides every slot
		/// but the top, bakes it open and scrolls it by ScrollY. Calm halves sway, tilt and light
		/// drift and turns off turn lift and glint.
		/// </summary>
		public bool Inspect;
		public bool Waking;
		public bool Expanded;
		public bool Calm;
		public bool InspectLook;
		private bool InspectOn { get { return Inspect || InspectLook; } }
		/// Scroll of the expanded top card, in screen pixels.
		public float ScrollY;
		/// Told which face a turn has come to rest on (true: the back).
		public Action<bool> OnFlipLanded;
		/// <summary>
		/// When LiveReady and BuddyRT are set, the top card's shader gets the render texture;
		/// LivePortrait picks the back (true) or the front (false) for it. LiveWin and LiveRadius
		/// are in card units.
		/// </summary>
		public bool LivePortrait;
		public RenderTexture BuddyRT;
		public RenderTexture BuddyBloom;
		public float BloomK;
		public bool LiveReady;
		public Rect LiveWin = new Rect(59f, 104f, 262f, 194f);
		public float LiveRadius = 10f;
		public Vector4 LivePic = new Vector4(1f, 1f, 0f, 0f);
		public Vector4 PortraitPic = new Vector4(1f, 1f, 0f, 0f);
		public CardBackLook BackLook = new CardBackLook();

		/// <summary>
		/// Only the card camera renders this layer, and every quad and shadow is put on it.
		/// </summary>
		public const int LAYER = 29;

		private Camera _cam;
		private Material _foilProto;
		private Material _shadowProto;
		/// <summary>
		/// _rest is the top card's resting rect in GUI pixels and _px is screen pixels per card
		/// unit; Layout recomputes both every frame.
		/// </summary>
		private Rect _rest;
		private float _px;
		/// <summary>
		/// Face bakes draw with 4x multisampling, the half-size masks with none.
		/// </summary>
		private readonly Canvas2D _bakeC = new Canvas2D { Msaa = 4 };
		private readonly Canvas2D _bakeM = new Canvas2D { Msaa = 1 };
		/// <summary>
		/// Slot 0 is the top card, 1 to 3 the following cards, 4 the previous one. BAKE_ORDER bakes
		/// top, next and previous before the farther two.
		/// </summary>
		private readonly Slot[] _s = new Slot[5];
		private static readonly int[] BAKE_ORDER = { 0, 1, 4, 2, 3 };

		// gesture state
		private bool _down;
		/// <summary>
		/// _p0 is where the press began and _pLast the latest pointer; _uv0 is the press point in
		/// quad UV and _vx a smoothed horizontal velocity in screen pixels per second. _pressBtn is
		/// the button a tap will fire, _pressedBtn the one the face draws as held.
		/// </summary>
		private bool _captured;
		private bool _onCard;
		private bool _inWindow;
		private Vector2 _p0;
		private Vector2 _pLast;
		private float _t0;
		private Vector2 _uv0;
		private float _vx;
		private int _pressBtn = -1;
		private int _pressedBtn = -1;
		private readonly List<float> _taps = new List<float>();
		private Vector2 _tapAt;
		/// <summary>
		/// Records whether any pointer was down last frame; a gesture starts only after a frame
		/// where it was false.
		/// </summary>
		private bool _wasDown;

		// fling and deal
		private int _fling;
		/// <summary>
		/// _fling is 0 at rest, -1 while the top flies off toward the next card, +1 toward the
		/// previous.
		/// </summary>
		private float _flingT;
		private bool _committed;
		private float _dealT = -1f;
		private int _dealDir;

		private Vector2 _grav;
		private bool _gravOn;
		/// <summary>
		/// Frame in which BeginFlip baked the back; BakeOne does nothing more in that frame.
		/// </summary>
		private int _bakeFrame = -1;

		// the turn and the back face
		private bool _flipTo;
		/// <summary>
		/// _flipTo is the face the turn heads for, and _flipT its progress from 0 (front) to 1
		/// (back).
		/// </summary>
		private float _flipT;
		private RenderTexture _back;
		private RenderTexture _backMask;
		private bool _backOk;
		private bool _backWant;
		private string _backId;
		/// <summary>
		/// _backId and _backKey record what the back texture was baked for; BackDue compares them
		/// with the current top card.
		/// </summary>
		private int _backKey;
		private UnityEngine.Rendering.LocalKeyword _kwBack;
		/// <summary>
		/// The PortraitCrop result is cached per still texture and recomputed only when the
		/// reference changes.
		/// </summary>
		private Texture _stillFor;
		private Vector4 _stillUv;

		private static readonly int P_Back = Shader.PropertyToID("_Back");
		private static readonly int P_BackMask = Shader.PropertyToID("_BackMask");
		private static readonly int P_PortStill = Shader.PropertyToID("_PortStill");
		private static readonly int P_PortStillUv = Shader.PropertyToID("_PortStillUv");
		private static readonly int P_Scr = Shader.PropertyToID("_Scr");
		private static readonly int P_Port = Shader.PropertyToID("_Port");
		private static readonly int P_PortPic = Shader.PropertyToID("_PortPic");
		private static readonly Vector4 SCR_UV = new Vector4(0.08026316f, 0.08333331f, 0.91973686f, 0.9013158f);
		private static readonly int P_FxF = Shader.PropertyToID("_FxF");
		private static readonly int P_FxFR = Shader.PropertyToID("_FxFR");
		private static readonly int P_FxFA = Shader.PropertyToID("_FxFA");
		private static readonly int P_FxFB = Shader.PropertyToID("_FxFB");
		private static readonly int P_FxFC = Shader.PropertyToID("_FxFC");
		private static readonly int P_FxB = Shader.PropertyToID("_FxB");
		private static readonly int P_FxBR = Shader.PropertyToID("_FxBR");
		private static readonly int P_FxBA = Shader.PropertyToID("_FxBA");
		private static readonly int P_FxBB = Shader.PropertyToID("_FxBB");
		private static readonly int P_FxBC = Shader.PropertyToID("_FxBC");
		private static readonly int P_Coat = Shader.PropertyToID("_Coat");
		private static readonly int P_Sheet = Shader.PropertyToID("_Sheet");
		private static readonly int P_FinA = Shader.PropertyToID("_FinA");
		private static readonly int P_FinB = Shader.PropertyToID("_FinB");
		private static readonly int P_WinPic = Shader.PropertyToID("_WinPic");
		private static readonly Vector4 IDENT_PIC = new Vector4(1f, 1f, 0f, 0f);
		private static readonly int P_FinC = Shader.PropertyToID("_FinC");
		private static readonly int P_FinR = Shader.PropertyToID("_FinR");
		private static readonly int P_Body = Shader.PropertyToID("_Body");
		private static readonly int P_Card = Shader.PropertyToID("_Card");

		public bool Flipped { get { return _flipTo || _flipT > 0f; } }
		/// The turn has finished on the back face.
		public bool BackLanded { get { return _flipTo && _flipT >= 1f; } }
		/// The turn's progress, 0 front, 1 back.
		public float FlipT { get { return _flipT; } }
		/// <summary>
		/// True until the progress reaches the end value that belongs to the current target.
		/// </summary>
		private bool Turning { get { return _flipT != (_flipTo ? 1f : 0f); } }
		// ------------------------------------------------------ one card
		/// Start turning the top card. Refused toward the back while a card
		/// is flying; a reversal from mid-air continues from where it is.
		public void BeginFlip(bool toBack)
		{
			// Before Init there is no top slot, and asking for the target already set does
			// nothing.
			if (_s[0] == null || _flipTo == toBack)
				return;
			if (toBack && _fling != 0)
			{
				UnityEngine.Debug.LogWarning("[CARD] turn refused: a card is flying");
				return;
			}
			// Kept only for the log line, which notes a turn reversed part-way.
			float wasT = _flipT;
			_flipTo = toBack;
			// Outside the GUI pass the back is baked at once, and BakeOne
			// skips this frame so the fresh bake survives.
			if (toBack && Event.current == null && _s[0].Baked && BackDue())
			{
				BakeBack();
				_bakeFrame = Time.frameCount;
			}
			// Sound failures are swallowed, so a broken sound hook cannot stop the turn.
			if (MarketSheet.Sound != null)
			{
				try { MarketSheet.Sound("flip"); }
				catch { }
			}
			UnityEngine.Debug.Log("[CARD] turn to the " + (toBack ? "back" : "front")
				+ (wasT > 0f && wasT < 1f ? " (reversed at t " + wasT.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ")" : ""));
		}
		/// Mark the back face's paper stale so the next pass bakes it again.
		public void RebakeBack() { _backOk = false; _backWant = true; }
		/// Where a rectangle of the back face's own space lands on the screen now.
		public Rect BackRectOf(Rect cu)
		{
			// The back face is seen mirrored, so its x range is flipped before projecting through
			// the top card's pose.
			return ScreenRectOf(new Rect(CardBackGeo.MirrorX(cu.x, cu.width), cu.y, cu.width, cu.height));
		}
		/// A screen point on the top card, in the back face's own card space.
		public bool BackPointOf(Vector2 gui, out Vector2 cu)
		{
			Vector2 seen;
			bool hit = HitTop(gui, out seen);
			float cux, cuy;
			// The UV is converted even on a miss, so cu is always filled; callers check the
			// returned bool.
			CardBackGeo.SeenOfQuadUv(seen.x, seen.y, out cux, out cuy);
			cu = new Vector2(cux, cuy);
			return hit;
		}
		/// Throw away a half-turned card's state without animating back
		/// (a jump, or a forced close of the sheet mid-flip).
		public void ForgetFlip()
		{
			// Listeners hear false only if a back or a half-turn was actually showing.
			bool wasShowing = Flipped;
			_flipTo = false;
			_flipT = 0f;
			_backWant = false;
			LivePortrait = false;
			if (wasShowing && OnFlipLanded != null)
			{
				try { OnFlipLanded(false); }
				catch (Exception ex) { UnityEngine.Debug.LogError("[CARD] flip forgotten: " + ex); }
			}
		}
		// -------------------------------------------------------- geometry
		public Rect RestRect { get { return _rest; } }
		public Camera Camera { get { return _cam; } }
		/// Screen pixels per card unit at the rest rect.
		public float PxPerUnit { get { return _px; } }
		/// A swipe, tap or turn is in flight.
		public bool Busy { get { return CardLock.Busy(_fling != 0, _down, Turning); } }
		// ---------------------------------------------------------- build
		public void Init()
		{
			// The camera sits at the origin looking down +z with a 20 degree field of view. Place
			// puts cards at the depth where one world unit is one screen pixel. Depth -50 draws it
			// before cameras with higher depth.
			GameObject co = new GameObject("card-cam");
			co.transform.SetParent(transform, false);
			_cam = co.AddComponent<Camera>();
			_cam.clearFlags = CameraClearFlags.SolidColor;
			_cam.backgroundColor = Color.black;
			_cam.depth = -50f;
			_cam.cullingMask = 1 << LAYER;
			_cam.fieldOfView = 20f;
			_cam.nearClipPlane = 10f;
			_cam.farClipPlane = 100000f;
			_cam.allowHDR = false;
			_cam.allowMSAA = true;
			_cam.transform.position = Vector3.zero;
			_cam.transform.rotation = Quaternion.identity;
			_foilProto = new Material(Resources.Load<Shader>("CardFoil")) { hideFlags = HideFlags.HideAndDontSave };
			_shadowProto = new Material(Resources.Load<Shader>("CardShadow")) { hideFlags = HideFlags.HideAndDontSave };
			// Every slot material is copied from _foilProto, so a keyword built from the proto's
			// shader applies to all of them.
			_kwBack = new UnityEngine.Rendering.LocalKeyword(_foilProto.shader, "CARD_BACK");
			if (!_kwBack.isValid)
				UnityEngine.Debug.LogWarning("[CARD] CardFoil has no CARD_BACK variant -- a turned card would show its front");
			for (int i = 0; i < 5; i++)
				_s[i] = MakeSlot(i);
			// The gravity sensor is optional; any failure here leaves tilt at zero.
			try
			{
				GravitySensor g = GravitySensor.current;
				if (g != null)
				{
					InputSystem.EnableDevice(g);
					_gravOn = true;
				}
			}
			catch { }
			Layout();
			ResetPoses();
		}
		private Slot MakeSlot(int i)
		{
			Slot s = new Slot();
			s.Go = Prims.Quad("card-" + i);
			s.Go.layer = LAYER;
			s.Go.transform.SetParent(transform, false);
			s.Mr = s.Go.GetComponent<MeshRenderer>();
			s.Mat = new Material(_foilProto) { hideFlags = HideFlags.HideAndDontSave };
			s.Mr.sharedMaterial = s.Mat;
			s.Mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			s.Mr.receiveShadows = false;
			s.Sh = Prims.Quad("card-shadow-" + i);
			s.Sh.layer = LAYER;
			s.Sh.transform.SetParent(transform, false);
			s.Smr = s.Sh.GetComponent<MeshRenderer>();
			s.SMat = new Material(_shadowProto) { hideFlags = HideFlags.HideAndDontSave };
			s.Smr.sharedMaterial = s.SMat;
			s.Smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			s.Smr.receiveShadows = false;
			s.S.Set(1f);
			return s;
		}
		/// Where the card lives this frame, in GUI pixels (origin top left).
		public void Layout()
		{
			float s = UIKit.Scale;
			Rect safe = Screen.safeArea;
			float top = Screen.height - safe.yMax + 50f * s;
			float bottom = Screen.height - safe.yMax + safe.height - 96f * s;
			// When OsChrome.Live, the band and foot it reports replace the safe-area margins.
			if (OsChrome.Live)
			{
				float band, foot; OsChrome.BandTarget(out band, out foot);
				top = band + 40f * s; bottom = foot;
			}
			// Example: a safe width of 1080 at Scale 2 gives w = min(1028, 800) = 800 and h = 800
			// * 684 / 380 = 1440. If only 1200 pixels fit, h becomes 1200 and w about 667. Spare
			// height is split 40% above and 60% below.
			float w = Mathf.Min(safe.width - 26f * s, 400f * s);
			float h = w * 684f / 380f;
			if (h > bottom - top) { h = bottom - top; w = h * 380f / 684f; }
			_rest = new Rect(Screen.width / 2f - w / 2f, top + Mathf.Max(0f, (bottom - top - h) * 0.4f), w, h);
			// Card units are 380 wide, so _px converts card units to screen pixels at rest.
			_px = w / 380f;
		}
		private void ResetPoses()
		{
			for (int i = 0; i < 5; i++)
			{
				Slot s = _s[i];
				s.X.Set(0f); s.Y.Set(RestY(i));
				s.Rx.Set(0f); s.Ry.Set(0f); s.Rz.Set(0f);
				s.S.Set(RestScale(i));
				s.Lift.Set(0f);
			}
		}
		/// <summary>
		/// Rest offsets in card units and rest scales per slot. Slot 4 shares slot 1's values, and
		/// with DeckView off every slot rests exactly on the top.
		/// </summary>
		private float RestY(int i) { return (!DeckView || i == 0) ? 0f : (i == 1 ? 24f : i == 2 ? 44f : i == 3 ? 62f : 24f); }
		private float RestScale(int i) { return (!DeckView || i == 0) ? 1f : (i == 1 ? 0.965f : i == 2 ? 0.93f : i == 3 ? 0.895f : 0.965f); }
		/// <summary>
		/// Brightness ignores DeckView.
		/// </summary>
		private float RestBright(int i) { return i == 0 ? 1f : (i == 1 ? 0.95f : i == 2 ? 0.86f : i == 3 ? 0.78f : 0.95f); }
		private string IdAt(int slot)
		{
			// Slot 4 takes the card before Index and slots 1 to 3 the cards after it. With Index
			// 5, slots 0..4 map to 5, 6, 7, 8, 4. Out of range gives null, and that slot stays
			// hidden.
			int i = slot == 0 ? Index : (slot == 4 ? Index - 1 : Index + slot);
			return (i < 0 || i >= Ids.Count) ? null : Ids[i];
		}
		public void Rebake(int slot = 0) { _s[slot].Baked = false; }
		/// Show a different collection position.
		public void JumpTo(int index)
		{
			// An empty Ids list clamps to 0.
			Index = Mathf.Clamp(index, 0, Mathf.Max(0, Ids.Count - 1));
			// Clearing Id makes the next Update rebind every slot, dropping its facts and
			// recomputing its glint phase.
			for (int i = 0; i < 5; i++) { _s[i].Baked = false; _s[i].Id = null; }
			ForgetFlip();
			ResetPoses();
		}
		// ------------------------------------------------------------ tick
		private void Update()
		{
			if (_cam == null) return;
			// Clamped so that a stalled frame cannot make the springs or the fling take one huge
			// step.
			float dt = Mathf.Clamp(Time.unscaledDeltaTime, 1f / 240f, 1f / 30f);
			float now = Time.unscaledTime;
			float s = UIKit.Scale;
			// Run every frame so that safe-area or UI-scale changes take effect at once.
			Layout();
			// Gravity is sampled, not owned: every mode reads the same sensor.
			if (_gravOn)
			{
				try
				{
					GravitySensor g = GravitySensor.current;
					if (g != null && g.enabled)
					{
						Vector3 gr = g.gravity.ReadValue();
						Vector3 n = gr.sqrMagnitude > 1e-6f ? gr.normalized : Vector3.zero;
						// Tilt uses gravity's x and z components, eased toward each reading at
						// rate dt * 4.
						_grav = Vector2.Lerp(_grav, new Vector2(Mathf.Clamp(n.x, -1f, 1f), Mathf.Clamp(n.z, -1f, 1f)), dt * 4f);
					}
				}
				catch { }
			}
			// Streaming rebinds: cards arrive whole, never through a placeholder.
			for (int i = 0; i < 5; i++)
			{
				// A slot whose wanted id changed after a swipe, jump or list change drops its
				// facts and bake. Place then hides it until BakeOne has baked the new face.
				string want = IdAt(i);
				if (_s[i].Id != want)
				{
					// If the top card changes under a turn, the turn is dropped.
					if (i == 0 && Flipped) ForgetFlip();
					_s[i].Id = want;
					// Deterministic per card, not drawn fresh each visit:
					// the glint is the same wherever they see that card.
					_s[i].GlintPh = GlintPhase(want);
					_s[i].F = null; _s[i].Baked = false;
				}
			}
			// The order matters. Gestures can start a fling, Animate advances it and can Commit
			// and rotate the slots, and only after that are faces baked and quads placed.
			Gestures(dt, now, s);
			FlipStep(dt);
			Animate(dt, now, s);
			CardLooks.Pump();
			BakeOne();
			for (int i = 0; i < 5; i++) Place(i, now, s);
		}
		// --------------------------------------------------------- gestures
		private void Gestures(float dt, float now, float s)
		{
			if (_fling != 0) return;                 // the top card is away; nothing else acts
			// Blocked ends an active press with no tap or swipe result.
			bool blocked = Blocked != null && Blocked();
			Vector2 press;
			int count = Pointers(out press);
			if (!_down)
			{
				// A pointer only begins a gesture on a fresh press, with the
				// finger up first.
				if (count == 1 && !blocked && !_wasDown && !Guide.Over(press) && !OsChrome.Over(press))
				{
					_down = true; _captured = false; _pLast = _p0 = press; _t0 = now; _vx = 0f; _pressBtn = -1;
					_onCard = HitTop(press, out _uv0);
					// UV y runs up while card units run down from the top, so y is flipped into
					// the 380 by 684 card space.
					Vector2 seen0 = new Vector2(_uv0.x * 380f, (1f - _uv0.y) * 684f);
					_inWindow = _onCard && LiveWin.Contains(seen0);
					// Button hit rects grow 6 units left, right and up and 10 below. Where they
					// overlap, the highest index wins, because the loop keeps the last match.
					if (_onCard && CardLock.FaceKeys(InspectOn, Flipped))
						for (int b = 0; b < 6; b++)
						{
							Rect hit = CardPainter.ButtonRect(b, Expanded); hit.xMin -= 6f; hit.xMax += 6f; hit.yMin -= 6f; hit.yMax += 10f;
							if (hit.Contains(seen0))
							{
								_pressBtn = b; SetPressed(b);
							}
						}
				}
				_wasDown = count > 0;
				return;
			}
			_wasDown = count > 0;
			// A release, or a modal appearing, ends the gesture; what follows depends on whether
			// it was captured as a swipe.
			if (count == 0 || blocked)
			{
				_down = false; SetPressed(-1);
				if (blocked) { return; }
				Vector2 d = _pLast - _p0;
				float dragPx = d.magnitude / s;
				float pressDur = now - _t0;
				if (_captured)
				{
					// dv is the drag in scaled units and vv the velocity in thousands of units per
					// second. Example: a 200-unit drag left, or a leftward flick faster than 1000
					// units/s, flings to the next card unless the top is already the last.
					float dv = (_pLast.x - _p0.x) / s, vv = (_vx / s) / 1000f; // per second
					if ((dv < -150f || vv < -1f) && Index < Ids.Count - 1) { Fling(-1); return; }
					if ((dv > 150f || vv > 1f) && Index > 0) { Fling(1); return; }
					// Came loose by less than one card length, snaps home.
					Haptics.Buzz(4);
					return;
				}
				// A tap is a press on the card that moved under 12 units and lasted under 0.6 s.
				if (_onCard && dragPx < 12f && pressDur < 0.6f)
				{
					if (_pressBtn >= 0)
					{
						Haptics.Buzz(10);
						Snd.Play("click", 1f, 0f);
						if (OnButton != null) OnButton(_pressBtn);
					}
					else if (_inWindow && CardLock.TripleTap(Flipped))
					{
						// A gap over 0.45 s, or a move over 40 units from the last tap, restarts
						// the count.
						if (_taps.Count > 0 && (now - _taps[_taps.Count - 1] > 0.45f || (_pLast - _tapAt).magnitude > 40f * s)) _taps.Clear();
						_taps.Add(now); _tapAt = _pLast;
						if (_taps.Count >= 3)
						{
							_taps.Clear();
							Haptics.Buzz(8, 16, 8);
							if (OnTripleTap != null) OnTripleTap();
						}
					}
				}
				return;
			}
			Vector2 mv = press - _pLast;
			float ddx = dt > 0f ? mv.x / dt : 0f;
			// Velocity is an exponential average of per-frame speed, so one jittery frame cannot
			// trigger a fling.
			_vx = Mathf.Lerp(_vx, ddx, 0.35f);
			_pLast = press;
			if (CardLock.WindowDrag(Inspect, Flipped) && _inWindow)
			{
				if (mv.sqrMagnitude > 0f && OnWindowDrag != null) OnWindowDrag(new Vector2(mv.x, mv.y));
				return;
			}
			if (!CardLock.Swipes(Expanded, Inspect, Flipped) || !_onCard) return;
			// Horizontal travel past 9 units captures the swipe and cancels any button press and
			// tap count.
			if (!_captured && Mathf.Abs(press.x - _p0.x) > 9f * s)
			{
				_captured = true; _taps.Clear(); SetPressed(-1); _pressBtn = -1; Haptics.Buzz(4);
				Snd.Play("card.grab", 1f, 0f);
			}
		}
		/// <summary>
		/// The held button is drawn into the face, so changing it marks the top for rebake.
		/// </summary>
		private void SetPressed(int b) { if (_pressedBtn != b) { _pressedBtn = b; _s[0].Baked = false; } }
		/// The overlay button the press is currently on, or -1.
		public int PressedButton { get { return _pressedBtn; } }
		/// How many pointers are down, and where the first is in GUI pixels.
		private static int Pointers(out Vector2 p)
		{
			p = Vector2.zero;
			int n = 0;
			Touchscreen ts = Touchscreen.current;
			if (ts != null)
			{
				// Touches come first: p is the first pressed touch, converted to GUI coordinates
				// with y down.
				foreach (TouchControl tc in ts.touches)
				{
					if (!tc.press.isPressed) continue;
					if (n == 0)
					{
						Vector2 v = tc.position.ReadValue();
						p = new Vector2(v.x, Screen.height - v.y);
					}
					n++;
				}
			}
			// The mouse is read only when no touch is down, and it counts as one pointer.
			if (n == 0)
			{
				Mouse m = Mouse.current;
				if (m != null && m.leftButton.isPressed)
				{
					Vector2 v = m.position.ReadValue();
					p = new Vector2(v.x, Screen.height - v.y);
					n = 1;
				}
			}
			return n;
		}
		// ---------------------------------------------------- geometry queries
		/// Whether the finger is on the top card at all, and where on it.
		public bool HitTop(Vector2 gui, out Vector2 uv)
		{
			uv = Vector2.zero;
			Transform t = _s[0].Go.transform;
			// ScreenPointToRay takes y up from the bottom left; GUI coordinates
			// put y down from the top, so the one flip happens here.
			Ray r = _cam.ScreenPointToRay(new Vector3(gui.x, Screen.height - gui.y, 0f));
			Plane pl = new Plane(t.forward, t.position);
			float d;
			if (!pl.Raycast(r, out d)) return false;
			// The quad spans -0.5..0.5 locally, so adding 0.5 gives UV in 0..1. A point outside
			// returns false, but uv is still set.
			Vector3 l = t.InverseTransformPoint(r.GetPoint(d));
			uv = new Vector2(l.x + 0.5f, l.y + 0.5f);
			return uv.x >= 0f && uv.x <= 1f && uv.y >= 0f && uv.y <= 1f;
		}
		/// The GUI rectangle (y down from the top left) of a rectangle laid out
		/// on the top card's face in card units (0..380 wide, 0..684 high),
		/// projected through the card's current pose.
		public Rect ScreenRectOf(Rect cu)
		{
			Transform t = _s[0].Go.transform;
			// Projects the four corners and keeps their bounding box, so a tilted card gives the
			// axis-aligned box around it.
			Vector2 minP = new Vector2(1e9f, 1e9f), maxP = new Vector2(-1e9f, -1e9f);
			for (int i = 0; i < 4; i++)
			{
				// Bit 0 of i picks left or right and bit 1 top or bottom; card y runs down while
				// quad y runs up.
				float cx = ((i & 1) == 0 ? cu.xMin : cu.xMax) / 380f - 0.5f;
				float cy = 0.5f - ((i & 2) == 0 ? cu.yMin : cu.yMax) / 684f;
				Vector3 p = t.TransformPoint(new Vector3(cx, cy, 0f));
				Vector3 sp = _cam.WorldToScreenPoint(p);
				Vector2 g = new Vector2(sp.x, Screen.height - sp.y);
				minP = Vector2.Min(minP, g);
				maxP = Vector2.Max(maxP, g);
			}
			return new Rect(minP, maxP - minP);
		}
		// ------------------------------------------------------ motion
		private void Fling(int dir)
		{
			// While a card flies, only Animate moves it, and Gestures ignores input until Commit
			// sets _fling back to 0.
			_fling = dir;
			_flingT = 0f;
			_committed = false;
			Haptics.Buzz(15);
			Snd.Play("card.fling", 1f, 0f);
		}
		private void Animate(float dt, float now, float s)
		{
			float calm = Calm ? 0.5f : 1f;
			Slot top = _s[0];
			// Stiffness and damping for every slot. With k at 260, critical damping is about 32,
			// so c at 18 leaves a slight overshoot.
			float k = 260f;
			float c = 18f;
			if (_fling != 0)
			{
				_flingT += dt;
				// The top card eases over 0.3 s along a cubic Bezier. Each step lerps from the
				// current value, so the motion compounds toward the target.
				float e = UIKit.Bezier(0.22f, 0.61f, 0.36f, 1f, Mathf.Clamp01(_flingT / 0.3f));
				// Screen width in scaled units plus 160, enough to carry the card off screen from
				// the centre.
				float away = (Screen.width / s + 160f) * _fling;
				top.X.V = Mathf.Lerp(top.X.V, away, e);
				top.Y.V = Mathf.Lerp(top.Y.V, 30f, e);
				top.Rz.V = Mathf.Lerp(top.Rz.V, _fling * 14f, e);
				top.Ry.V = Mathf.Lerp(top.Ry.V, _fling * 22f * calm, e);
				top.Rx.V = Mathf.Lerp(top.Rx.V, 0f, e);
				top.S.V = Mathf.Lerp(top.S.V, 0.94f, e);
				top.Lift.V = Mathf.Lerp(top.Lift.V, 0.4f, e);
				// The card coming up is slot 1 for a forward fling and slot 4 for a backward one.
				Slot next = _s[_fling < 0 ? 1 : 4];
				if (DeckView)
				{
					next.Y.V = Mathf.Lerp(next.Y.V, 0f, e);
					next.S.V = Mathf.Lerp(next.S.V, 1f, e);
					next.Bright = Mathf.Lerp(next.Bright, 1f, e);
					next.Rx.V = Mathf.Lerp(next.Rx.V, 0f, e);
				}
				// Committing just before the ease ends lets the slots rotate while the flown card
				// is already off screen.
				if (!_committed && _flingT >= 0.285f)
				{
					_committed = true;
					Commit(_fling);
				}
				return;
			}
			float x = 0f, y = 0f, rx = 0f, ry = 0f, rz = 0f, sc = 1f, lift = 0f;
			if (CardLock.Sways(Expanded, Flipped))
			{
				// The idle sway is a 1.5-unit vertical bob with a 3.8 s period, plus tilt from
				// gravity.
				y = Mathf.Sin(now * Mathf.PI * 2f / 3.8f) * 1.5f * calm;
				ry = _grav.x * 4f * calm;
				rx = -_grav.y * 3f * calm;
				if (_down && _onCard && (!Inspect || !_inWindow))
				{
					if (_captured)
					{
						// While captured, the card follows the drag at 55% horizontally and 8%
						// vertically, rolls with the offset, and yaws against velocity up to 14
						// degrees.
						float dx = (_pLast.x - _p0.x) / s;
						float dy = (_pLast.y - _p0.y) / s;
						x = dx * 0.55f;
						y = dy * 0.08f;
						rz = x * 0.03f;
						ry = -Mathf.Clamp(_vx / s * 0.012f, -14f, 14f) * calm;
						sc = Calm ? 1.01f : 1.03f;
						lift = 0.8f;
					}
					else if (!Inspect)
					{
						Vector2 uv;
						HitTop(_pLast, out uv);
						// A held press tilts the card toward the finger: 7 degrees at the edges,
						// none at the centre.
						rx = (uv.y - 0.5f) * 2f * 7f * calm;
						ry = -(uv.x - 0.5f) * 2f * 7f * calm;
						sc = Calm ? 1.015f : 1.035f;
						lift = 1f;
					}
				}
				if (Inspect)
				{
					rx = 0f; ry = 0f; y = 0f; sc = 1f; lift = 0.3f;
				}
			}
			top.X.To(x, k, c, dt);
			top.Y.To(y, k, c, dt);
			top.Rx.To(rx, k, c, dt);
			top.Ry.To(ry, k, c, dt);
			top.Rz.To(rz, k, c, dt);
			top.S.To(sc, k * 1.2f, c, dt);
			top.Lift.To(lift, 120f, 16f, dt);
			top.Bright = 1f;
			// A positive drag heads for the previous card (slot 4), and anything else for the next
			// (slot 1).
			float drag = _down && _captured ? (_pLast.x - _p0.x) / s : 0f;
			bool toPrev = drag > 0f && Index > 0;
			// pull reaches 1 at 170 units of drag, at which point that neighbour has fully risen
			// to the top's pose.
			float pull = Mathf.Min(1f, Mathf.Abs(drag) / 170f);
			for (int i = 1; i < 5; i++)
			{
				Slot sl = _s[i];
				float ty = RestY(i);
				float ts = RestScale(i);
				float tb = RestBright(i);
				// The neighbour the drag is heading for rises toward the top.
				if ((toPrev && i == 4 || !toPrev && i == 1) && _captured)
				{
					ty = Mathf.Lerp(ty, 0f, pull);
					ts = Mathf.Lerp(ts, 1f, pull);
					tb = Mathf.Lerp(tb, 1f, pull);
				}
				sl.X.To(0f, k, c, dt);
				sl.Y.To(ty, k, c, dt);
				sl.S.To(ts, k, c, dt);
				sl.Rx.To(0f, k, c, dt);
				sl.Ry.To(0f, k, c, dt);
				sl.Rz.To(0f, k, c, dt);
				sl.Lift.To(0f, k, c, dt);
				// Brightness eases with a plain lerp instead of a spring.
				sl.Bright = Mathf.Lerp(sl.Bright, tb, Mathf.Min(1f, dt * 12f));
			}
			if (_dealT >= 0f)
			{
				_dealT += dt;
				if (_dealT > 0.5f) _dealT = -1f;
			}
		}
		private void Commit(int dir)
		{
			// dir < 0 moves forward: the old top goes to slot 4, the old previous card to slot 3
			// where it will be rebound, and Index grows. dir > 0 rotates the other way.
			if (dir < 0)
			{
				Slot top = _s[0], prev = _s[4];
				_s[0] = _s[1]; _s[1] = _s[2]; _s[2] = _s[3]; _s[3] = prev; _s[4] = top;
				Index++;
			}
			else
			{
				Slot prev = _s[4];
				_s[4] = _s[3]; _s[3] = _s[2]; _s[2] = _s[1]; _s[1] = _s[0]; _s[0] = prev;
				Index--;
			}
			// The card that just left the top now sits at the previous or next position. It snaps
			// to that slot's rest pose so that it drops its fling pose.
			int at = dir < 0 ? 4 : 1;
			Slot moved = _s[at];
			moved.X.Set(0f);
			moved.Y.Set(RestY(at));
			moved.Rx.Set(0f);
			moved.Ry.Set(0f);
			moved.Rz.Set(0f);
			moved.S.Set(RestScale(at));
			moved.Lift.Set(0f);
			moved.Bright = RestBright(at);
			// With a single card showing, the new top starts 120 units to the side and rolled 8
			// degrees, and the springs bring it home.
			if (!DeckView)
			{
				Slot dealt = _s[0];
				_dealT = 0f;
				_dealDir = dir;
				dealt.X.Set(dir < 0 ? 120f : -120f);
				dealt.Rz.Set(dir < 0 ? 8f : -8f);
				dealt.S.Set(0.96f);
			}
			// The press that caused the fling is over, so input state is cleared here.
			_fling = 0;
			_down = false;
			_captured = false;
			ForgetFlip();
			Haptics.Buzz(7, 18);
			Snd.Play("card.land", 1f, 0f);
			// Listeners get the new Index after the slots have rotated; the new slots' ids rebind
			// on the next Update.
			if (OnSettled != null) OnSettled(Index);
		}
		// ------------------------------------------------------ the turn
		private void FlipStep(float dt)
		{
			if (!Turning) return;
			float was = _flipT;
			float t = CardFlip.Step(was, _flipTo, dt, CardFlip.Dur(UiLayout.K(UiSchema.CardFlipTime), UiLayout.K(UiSchema.CardFlipCalm), Calm));
			_flipT = t;
			// Haptics and sound fire as the card passes edge-on.
			if (CardFlip.EdgeCrossed(was, t))
			{
				Haptics.Buzz(8);
				Snd.Play("card.edge", 1f, 0f);
			}
			if (Turning) return;
			// Landing on the back snaps the top card flat so that the back is read square on.
			if (_flipTo)
			{
				Slot top = _s[0];
				top.X.Set(0f);
				top.Y.Set(0f);
				top.Rx.Set(0f);
				top.Ry.Set(0f);
				top.Rz.Set(0f);
				top.S.Set(1f);
				top.Lift.Set(0f);
			}
			UnityEngine.Debug.Log("[CARD] the " + (_flipTo ? "back" : "front") + " has landed");
			if (OnFlipLanded != null)
			{
				try { OnFlipLanded(_flipTo); }
				catch (Exception ex) { UnityEngine.Debug.LogError("[CARD] flip landed: " + ex); }
			}
		}
		private float FlipLift { get { return Calm ? 0f : UiLayout.K(UiSchema.CardFlipLift); } }
		private bool FlipGlint { get { return !Calm && UiLayout.KB(UiSchema.CardFlipGlint); } }
		private static bool FlipMode { get { return SysSheet.CardFlip; } }
		private bool Frozen { get { return false; } }
		// ------------------------------------------------------ baking
		/// At most one bake per frame: the back first when it is due, then the
		/// faces in BAKE_ORDER.
		private void BakeOne()
		{
			if (_bakeFrame == Time.frameCount) return;
			// A due top face is baked before the back.
			bool topDue = _s[0].Id != null && !_s[0].Baked;
			bool turning = Turning && !Frozen;
			if (!topDue && BackDue())
			{
				BakeBack();
				return;
			}
			foreach (int i in BAKE_ORDER)
			{
				Slot sl = _s[i];
				if (sl.Id == null) continue;
				// With DeckView off, only the top card and its two swipe neighbours are baked.
				if (!(i == 0 || DeckView || i == 1 || i == 4)) continue;
				// During a turn, slots that are already baked are not refreshed; only first bakes
				// go ahead.
				if (turning && sl.Baked) continue;
				bool open = i == 0 && Expanded;
				// The two farther cards are baked at half resolution.
				float scale = i == 2 || i == 3 ? 0.5f : 1f;
				Decorate(sl);
				// Only the top card puts interaction state into its key. Every key also folds in
				// DecoKey, so a decoration finishing its load causes a rebake.
				int look = (i == 0 ? LookKey() : FlipMode ? 128 : 0) * 31 + DecoKey(sl);
				// WindowStillOf takes precedence over StillOf when it is set.
				Texture still = WindowStillOf != null ? WindowStillOf(sl.Id) : (StillOf != null ? StillOf(sl.Id) : null);
				bool stillArrived = still != null && !sl.HadStill;
				// A slot is skipped only when nothing drawn into its face has changed: same open
				// state, enough resolution, same key, no newly arrived still, and a pixel width
				// that matches the current rest rect.
				if (sl.Baked && sl.BakedOpen == open && sl.BakedScale >= scale && sl.BakedLook == look && !stillArrived && sl.BakedPx == FacePx(sl.BakedScale))
					continue;
				if (sl.F == null && FactsOf != null)
				{
					// A facts lookup that throws is logged and the slot is skipped; the next slot
					// in order may bake instead.
					try { sl.F = FactsOf(sl.Id); }
					catch (Exception ex)
					{
						UnityEngine.Debug.LogError("[CARD] facts " + sl.Id + ": " + ex);
						continue;
					}
				}
				if (sl.F == null) continue;
				// Returning after one bake spreads the cost over frames.
				Bake(sl, open, scale, i == 0, still);
				sl.BakedLook = look;
				sl.HadStill = still != null;
				return;
			}
		}
		private int LookKey()
		{
			// Bit 0 is inspect and bit 1 waking. Bits 2 to 4 hold the held button plus one (0 for
			// none), 64 marks battle allowed and 128 flip mode.
			return (InspectOn ? 1 : 0) | (Waking ? 2 : 0) | ((_pressedBtn + 1) << 2)
				| (CanBattle != null && CanBattle() ? 64 : 0) | (FlipMode ? 128 : 0);
		}
		private float FaceK { get { return _rest.width * 1.05f / 380f; } }
		private void Decorate(Slot s)
		{
			CardDecor deco = DecorOf != null && s.Id != null ? DecorOf(s.Id) : null;
			// Layers are keyed on a quantized face scale, so small layout changes reuse them.
			float k = CardLooks.QuantK(FaceK);
			// With the same decor object and scale, the existing layers are kept.
			if (ReferenceEquals(deco, s.Deco) && k == s.DecoK) return;
			s.Deco = deco;
			s.DecoK = k;
			s.FrBase = s.FrFx = s.BdBase = s.BdFx = null;
			s.Fin = null;
			if (deco == null) return;
			if (deco.Frame != null)
			{
				s.FrBase = CardLooks.CardLayer("frame", deco.Frame, LookPart.Base, k);
				s.FrFx = CardLooks.CardLayer("frame", deco.Frame, LookPart.Fx, k);
			}
			if (deco.Border != null)
			{
				s.BdBase = CardLooks.CardLayer("border", deco.Border, LookPart.Base, k);
				s.BdFx = CardLooks.CardLayer("border", deco.Border, LookPart.Fx, k);
			}
			if (deco.Finish != null)
				s.Fin = CardLooks.CardFinish(deco.Finish);
		}
		private static int DecoKey(Slot s)
		{
			if (s.Deco == null) return 0;
			// The ready flags change the key when a base layer finishes loading, which forces a
			// rebake that includes it.
			return s.Deco.Stamp * 4
				+ (s.FrBase != null && s.FrBase.Ready ? 1 : 0)
				+ (s.BdBase != null && s.BdBase.Ready ? 2 : 0);
		}
		private int FacePx(float scale)
		{
			// Must follow Bake's size rule, because the result is compared with BakedPx. Example:
			// a rest height of 1200 gives 1260 pixels; a height clamped at 2048 makes the width
			// 2048 * 380 / 684 ≈ 1138.
			int w = Mathf.Clamp(Mathf.RoundToInt(_rest.width * scale * 1.05f), 64, 2048);
			int h = Mathf.Clamp(Mathf.RoundToInt(_rest.height * scale * 1.05f), 64, 2048);
			return h < 2048 ? w : Mathf.RoundToInt(2048f * 380f / 684f);
		}
		private void Bake(Slot s, bool open, float scale, bool top, Texture still)
		{
			int w = Mathf.Clamp(Mathf.RoundToInt(_rest.width * scale * 1.05f), 64, 2048);
			int h = Mathf.Clamp(Mathf.RoundToInt(_rest.height * scale * 1.05f), 64, 2048);
			if (h >= 2048) w = Mathf.RoundToInt(2048f * 380f / 684f);
			s.BakedPx = w;
			EnsureRt(ref s.Face, w, h, "card-face");
			// Masks are half size, with a floor of 32 pixels.
			EnsureRt(ref s.Mask, Mathf.Max(32, w / 2), Mathf.Max(32, h / 2), "card-mask");
			CardPainter.Look look = new CardPainter.Look
			{
				Open = open,
				Inspect = top && InspectOn,
				InspectWin = top && InspectOn,
				Waking = top && Waking,
				Pressed = top ? _pressedBtn : -1,
				Still = still,
				CanBattle = CanBattle == null || CanBattle(),
				Flip = FlipMode
			};
			if (s.FrBase != null && s.FrBase.Ready)
			{
				look.FrameTex = s.FrBase.Tex;
				look.FrameRect = new Rect(s.FrBase.X, s.FrBase.Y, s.FrBase.W, s.FrBase.H);
			}
			if (s.BdBase != null && s.BdBase.Ready)
			{
				look.BorderTex = s.BdBase.Tex;
				look.BorderRect = new Rect(s.BdBase.X, s.BdBase.Y, s.BdBase.W, s.BdBase.H);
			}
			if (s.Deco != null) look.Nick = s.Deco.Nick;
			Stopwatch sw = Stopwatch.StartNew();
			// Both passes paint in card units onto a transparent canvas and then copy into the
			// slot's own textures, so every bake shares the two canvases.
			if (_bakeC.Begin(380f, 684f, w, h, new Color(0f, 0f, 0f, 0f)))
			{
				CardPainter.Paint(_bakeC, s.F, false, look);
				_bakeC.End();
				Graphics.Blit(_bakeC.Texture, s.Face);
			}
			if (_bakeM.Begin(380f, 684f, s.Mask.width, s.Mask.height, new Color(0f, 0f, 0f, 0f)))
			{
				CardPainter.Paint(_bakeM, s.F, true, look);
				_bakeM.End();
				Graphics.Blit(_bakeM.Texture, s.Mask);
			}
			s.Baked = true;
			s.BakedOpen = open;
			s.BakedScale = scale;
			s.Mat.SetTexture("_Face", s.Face);
			s.Mat.SetTexture("_Mask", s.Mask);
			// Bakes that take over 30 ms are logged.
			if (sw.ElapsedMilliseconds > 30L)
				UnityEngine.Debug.Log("[CARD] baked " + s.F.Row.Name + " " + w + "x" + h + " in " + sw.ElapsedMilliseconds + " ms");
		}
		private static void EnsureRt(ref RenderTexture rt, int w, int h, string name)
		{
			// An existing texture of the same size is reused; otherwise it is released and
			// recreated.
			if (rt != null && rt.width == w && rt.height == h) return;
			if (rt != null)
			{
				rt.Release();
				Destroy(rt);
			}
			rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
			{
				name = name,
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp,
				useMipMap = false
			};
			rt.Create();
		}
		private static float PortR { get { return CardBackGeo.PortRadius(UiLayout.K(UiSchema.CardBackPortraitR)); } }
		private bool BackDue()
		{
			// Matters only while a turn is showing or a rebake has been asked for.
			if (!Flipped && !_backWant) return false;
			Slot sl = _s[0];
			if (sl == null || sl.Id == null) return false;
			if (sl.F == null && FactsOf != null)
			{
				try { sl.F = FactsOf(sl.Id); }
				catch (Exception ex)
				{
					UnityEngine.Debug.LogError("[CARD] facts " + sl.Id + ": " + ex);
					return false;
				}
			}
			if (sl.F == null) return false;
			Decorate(sl);
			// The back is rebaked if it was never baked, was baked for another card, or any input
			// to BackKey changed.
			return !_backOk || _backId != sl.Id || _backKey != BackKey(sl);
		}
		private int BackKey(Slot s)
		{
			// Mixes look, decor, portrait radius, text and layout versions, theme, text scale and
			// rest width by multiplying by 31 at each step.
			int k = BackLook != null ? BackLook.Key() : 0;
			k = k * 31 + DecoKey(s);
			k = k * 31 + Mathf.RoundToInt(PortR * 8f);
			k = k * 31 + Txt.Version;
			k = k * 31 + UiLayout.Version;
			k = k * 31 + (ArchiveTheme.P != null ? ArchiveTheme.P.GetHashCode() : 0);
			k = k * 31 + Mathf.RoundToInt(UIKit.TextScale * 100f);
			k = k * 31 + Mathf.RoundToInt(_rest.width);
			return k;
		}
		private void BakeBack()
		{
			Slot sl = _s[0];
			int w = Mathf.Clamp(Mathf.RoundToInt(_rest.width * 1.05f), 64, 2048);
			int h = Mathf.Clamp(Mathf.RoundToInt(_rest.height * 1.05f), 64, 2048);
			if (h >= 2048) w = Mathf.RoundToInt(2048f * 380f / 684f);
			EnsureRt(ref _back, w, h, "card-back");
			EnsureRt(ref _backMask, Mathf.Max(32, w / 2), Mathf.Max(32, h / 2), "card-back-mask");
			// The back is always painted unpressed, battle-ready and in flip mode, and it uses the
			// border but not the frame.
			CardPainter.Look look = new CardPainter.Look { Pressed = -1, CanBattle = true, Flip = true };
			if (sl.BdBase != null && sl.BdBase.Ready)
			{
				look.BorderTex = sl.BdBase.Tex;
				look.BorderRect = new Rect(sl.BdBase.X, sl.BdBase.Y, sl.BdBase.W, sl.BdBase.H);
			}
			if (sl.Deco != null) look.Nick = sl.Deco.Nick;
			CardBackLook back = BackLook ?? new CardBackLook();
			float portR = PortR;
			Stopwatch sw = Stopwatch.StartNew();
			if (_bakeC.Begin(380f, 684f, w, h, new Color(0f, 0f, 0f, 0f)))
			{
				CardPainter.PaintBack(_bakeC, sl.F, false, look, back, portR);
				_bakeC.End();
				Graphics.Blit(_bakeC.Texture, _back);
			}
			if (_bakeM.Begin(380f, 684f, _backMask.width, _backMask.height, new Color(0f, 0f, 0f, 0f)))
			{
				CardPainter.PaintBack(_bakeM, sl.F, true, look, back, portR);
				_bakeM.End();
				Graphics.Blit(_bakeM.Texture, _backMask);
			}
			_backOk = true;
			_backId = sl.Id;
			_backKey = BackKey(sl);
			_backWant = false;
			// back.Panel is logged one-based.
			UnityEngine.Debug.Log("[CARD] back baked: panel " + (back.Panel + 1) + " / 10, " + back.Where + ", " + w + "x" + h + " in " + sw.ElapsedMilliseconds + " ms");
		}
		/// A centred square crop of a still, anchored at its top.
		private static Vector4 PortraitCrop(Texture t)
		{
			// Example: a 400 by 600 still gives side 400, u 1, v 0.667 and the vector (0, 0.333,
			// 1, 0.667), an offset then a scale. UV y runs up, so the crop keeps the top of the
			// image.
			float w = Mathf.Max(1, t.width);
			float h = Mathf.Max(1, t.height);
			float side = Mathf.Min(w, h);
			float u = side / w;
			float v = side / h;
			return new Vector4(0.5f - u * 0.5f, 1f - v, u, v);
		}
		private void SetBackSide(Slot sl, bool on)
		{
			// The keyword is set only on change.
			if (sl.BackSide == on) return;
			sl.BackSide = on;
			if (_kwBack.isValid)
				sl.Mat.SetKeyword(_kwBack, on);
		}
		// ------------------------------------------------------ placing
		private void Place(int i, float now, float s)
		{
			Slot sl = _s[i];
			// A slot shows only once baked, so a rebound slot stays hidden until its new face
			// exists.
			bool show = sl.Id != null && sl.Baked;
			// The previous card shows while dragging right with a card to go back to, or while
			// flinging toward it. Slots 1 to 3 then hide, so it sits alone behind the top.
			bool prevShows = _down && _captured && _pLast.x - _p0.x > 0f && Index > 0 || _fling > 0;
			if (i != 0 && !DeckView) show = false;
			if (i == 4 && !prevShows) show = false;
			if (i >= 1 && i <= 3 && prevShows) show = false;
			if (i != 0 && Expanded) show = false;
			sl.Go.SetActive(show);
			sl.Sh.SetActive(show);
			if (!show) return;
			float w = _rest.width;
			float h = _rest.height;
			// The distance at which one world unit is one screen pixel.
			float dist = Screen.height * 0.5f / Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
			float cx = _rest.center.x + sl.X.V * s;
			float cy = _rest.center.y + sl.Y.V * s - (i == 0 && Expanded ? ScrollY : 0f);
			// Slot 4 shares slot 3's depth because the two never show together; each step back is
			// 4 units deeper.
			int depth = i == 4 ? 3 : i;
			float z = dist + depth * 4f;
			// The screen centre is the world origin, and GUI y down becomes world y up.
			Vector3 pos = new Vector3(cx - Screen.width * 0.5f, Screen.height * 0.5f - cy, z);
			bool midTurn = i == 0 && _flipT > 0f && _flipT < 1f;
			float yaw = sl.Ry.V;
			// While progress is above 0, CardFlip.Yaw is added to the spring yaw, and it stays
			// applied at 1.
			if (i == 0 && _flipT > 0f) yaw += CardFlip.Yaw(_flipT);
			Quaternion rot = Quaternion.Euler(sl.Rx.V, yaw, -sl.Rz.V);
			float sc = sl.S.V;
			if (midTurn) sc *= CardFlip.Lift(_flipT, FlipLift);
			Transform t = sl.Go.transform;
			t.localPosition = pos;
			t.localRotation = rot;
			t.localScale = new Vector3(w * sc, h * sc, 1f);
			float lift = Mathf.Clamp01(sl.Lift.V);
			if (midTurn && FlipLift > 0f)
				lift = Mathf.Max(lift, 0.6f * (float)Math.Sin(Math.PI * CardFlip.Ease(_flipT)));
			Transform st = sl.Sh.transform;
			// The shadow drops 8 to 22 scaled units as lift grows and sits 2 units behind the
			// card.
			st.localPosition = pos + new Vector3(0f, -(8f + 14f * lift) * s, 2f);
			st.localRotation = Quaternion.Euler(0f, 0f, -sl.Rz.V);
			float spread = 1.35f;
			if (!midTurn)
			{
				// tall makes the shadow's extra height equal its extra width. For a 380 by 684
				// card the width grows by 0.35 × 380 ≈ 133, and tall ≈ 1.194 adds the same 133 in
				// height.
				float tall = 1f + (spread - 1f) * w / h;
				st.localScale = new Vector3(w * sc * spread, h * sc * tall, 1f);
				sl.SMat.SetVector("_Shadow", new Vector4(0.5f / spread, 0.5f / tall, 0.018f + 0.03f * lift, (0.42f + 0.18f * lift) * (i == 0 ? 1f : 0.55f)));
				sl.SMat.SetVector("_Aspect", new Vector4(w / h * spread / tall, 0f, 0f, 0f));
			}
			else
			{
				// Mid-turn, the shadow's width follows CardFlip.Shadow and is not dimmed for
				// depth.
				float across = CardFlip.Shadow(_flipT);
				float tall = 1f + (spread - 1f) * w / h;
				float shH = h * sc * tall;
				float shW = w * sc * (across + spread - 1f);
				st.localScale = new Vector3(shW, shH, 1f);
				sl.SMat.SetVector("_Shadow", new Vector4(0.5f * across / (across + spread - 1f), 0.5f / tall, 0.018f + 0.03f * lift, 0.42f + 0.18f * lift));
				sl.SMat.SetVector("_Aspect", new Vector4(shW / shH, 0f, 0f, 0f));
			}
			// Draw order is top 5, previous 4, then slots 1, 2 and 3 as 3, 2 and 1, so queues run
			// from 3020 down to 3004. Each shadow draws just before its card.
			int order = i == 0 ? 5 : (i == 4 ? 4 : 4 - i);
			sl.Mat.renderQueue = 3000 + order * 4;
			sl.SMat.renderQueue = sl.Mat.renderQueue - 1;
			// View and light directions are brought into card space with z negated.
			Vector3 vl = t.InverseTransformDirection((_cam.transform.position - t.position).normalized);
			Vector3 view = new Vector3(vl.x, vl.y, -vl.z).normalized;
			float calm = Calm ? 0.5f : 1f;
			// The light sits upper left and drifts with gravity, half as far when Calm.
			Vector3 lw = new Vector3(-0.45f + _grav.x * 0.9f * calm, 0.55f - _grav.y * 0.7f * calm, -1f).normalized;
			Vector3 ll = t.InverseTransformDirection(lw);
			Vector3 light = new Vector3(ll.x, ll.y, -ll.z).normalized;
			Material m = sl.Mat;
			m.SetVector("_View", new Vector4(view.x, view.y, view.z, now));
			m.SetVector("_Light", new Vector4(light.x, light.y, light.z, Calm ? 0.65f : 1f));
			CardFacts f = sl.F;
			// The glint sweeps from -0.6 to 2.2 every 6.5 s, offset per card by its phase.
			float glint = Mathf.Repeat(now / 6.5f + sl.GlintPh, 1f) * 2.8f - 0.6f;
			if (midTurn && FlipGlint)
			{
				float g = CardFlip.Glint(_flipT);
				if (!float.IsNaN(g)) glint = g;
			}
			m.SetVector("_Look", new Vector4(f != null ? f.Tier : 0, f != null ? f.FoilKind : 0, f != null ? f.FoilHue : 0f, glint));
			// Only the top card uses the live window rect and radius; the others use the painter's
			// fixed window.
			Rect win = i == 0 ? LiveWin : CardPainter.Window;
			m.SetVector("_Win", new Vector4(win.xMin / 380f, 1f - win.yMax / 684f, win.xMax / 380f, 1f - win.yMin / 684f));
			m.SetVector("_WinR", new Vector4((i == 0 ? LiveRadius : 10f) / 684f, 380f / 684f, 0f, 0f));
			m.SetVector(P_WinPic, i == 0 ? LivePic : IDENT_PIC);
			bool live = i == 0 && LiveReady && BuddyRT != null;
			if (live)
			{
				m.SetTexture("_Buddy", BuddyRT);
				m.SetTexture("_Bloom", BuddyBloom != null ? (Texture)BuddyBloom : Texture2D.blackTexture);
			}
			// The back texture is used only when the quad's forward vector points toward the
			// camera, which happens once the card has turned past edge-on, and only if the back
			// was baked for this very card.
			bool back = i == 0 && _flipT > 0f && _backOk && _backId == sl.Id && _kwBack.isValid
				&& Vector3.Dot(t.forward, _cam.transform.position - t.position) > 0f;
			SetBackSide(sl, back);
			if (back) BackParams(m, sl);
			// The live feed shows on the back only with LivePortrait set, and on the front only
			// without it.
			bool liveShown = live && (back ? LivePortrait : !LivePortrait);
			m.SetVector("_Live", new Vector4(BloomK, liveShown ? 1f : 0f, sl.Alpha, sl.Bright));
			Wardrobe(m, sl, i == 0);
		}
		private void BackParams(Material mat, Slot sl)
		{
			mat.SetTexture(P_Back, _back);
			mat.SetTexture(P_BackMask, _backMask);
			mat.SetVector(P_Scr, SCR_UV);
			mat.SetVector(P_Port, new Vector4(0.19473684f, 0.8377193f, PortR / 684f, 0.014619883f));
			mat.SetVector(P_PortPic, PortraitPic);
			Texture2D still = StillOf != null && sl.Id != null ? StillOf(sl.Id) : null;
			if (still != null)
			{
				if (!ReferenceEquals(still, _stillFor))
				{
					_stillFor = still;
					_stillUv = PortraitCrop(still);
				}
				mat.SetTexture(P_PortStill, still);
				mat.SetVector(P_PortStillUv, _stillUv);
				return;
			}
			// A zero crop vector is sent when there is no still.
			mat.SetVector(P_PortStillUv, Vector4.zero);
		}
		private static float GlintPhase(string id)
		{
			// FNV-1a over the id's characters. The low 16 bits become a phase in [0, 1), so the
			// same id always gets the same phase.
			if (string.IsNullOrEmpty(id)) return 0f;
			uint h = 2166136261u;
			for (int i = 0; i < id.Length; i++)
			{
				h ^= id[i];
				h *= 16777619u;
			}
			return (h & 0xFFFFu) / 65536f;
		}
		private void Wardrobe(Material mat, Slot sl, bool top)
		{
			// Use() runs on each layer every frame the slot is placed. An evicted layer clears
			// Deco, so the next Decorate rebuilds all the slot's layers.
			if (sl.FrBase != null)
			{
				sl.FrBase.Use();
				if (sl.FrBase.Evicted) sl.Deco = null;
			}
			if (sl.FrFx != null)
			{
				sl.FrFx.Use();
				if (sl.FrFx.Evicted) sl.Deco = null;
			}
			if (sl.BdBase != null)
			{
				sl.BdBase.Use();
				if (sl.BdBase.Evicted) sl.Deco = null;
			}
			if (sl.BdFx != null)
			{
				sl.BdFx.Use();
				if (sl.BdFx.Evicted) sl.Deco = null;
			}
			if (sl.Fin != null)
			{
				sl.Fin.Use();
				if (sl.Fin.Evicted) sl.Deco = null;
			}
			mat.SetVector(P_Card, new Vector4(380f, 684f, 0f, 0f));
			FxParams(mat, sl.FrFx, P_FxF, P_FxFR, P_FxFA, P_FxFB, P_FxFC);
			FxParams(mat, sl.BdFx, P_FxB, P_FxBR, P_FxBA, P_FxBB, P_FxBC);
			CardLooks.FinishLayer fin = sl.Fin;
			if (fin != null && fin.Ready)
			{
				mat.SetTexture(P_Coat, fin.Coat != null ? fin.Coat : Texture2D.blackTexture);
				mat.SetTexture(P_Sheet, fin.Sheet != null ? fin.Sheet : Texture2D.blackTexture);
				mat.SetVector(P_FinA, fin.A);
				mat.SetVector(P_FinB, fin.NeedSheet ? fin.B : Vector4.zero);
				mat.SetVector(P_FinC, fin.NeedSheet ? fin.C : Vector4.zero);
				mat.SetVector(P_FinR, fin.NeedCoat ? fin.CoatR : Vector4.zero);
				Rect body = CardPainter.Body;
				// When the top card is expanded, the body area extends to the full card height.
				mat.SetVector(P_Body, new Vector4(body.xMin, body.yMin, body.xMax, top && Expanded ? 684f : body.yMax));
				return;
			}
			// Without a ready finish, only FinA is zeroed.
			mat.SetVector(P_FinA, Vector4.zero);
		}
		private static void FxParams(Material mat, CardLooks.Layer layer, int tex, int r, int a, int b, int c)
		{
			// When a layer is not ready, only its A vector is cleared; the other parameters keep
			// whatever they held.
			if (layer == null || !layer.Ready)
			{
				mat.SetVector(a, Vector4.zero);
				return;
			}
			mat.SetTexture(tex, layer.Tex);
			mat.SetVector(r, layer.R);
			mat.SetVector(a, layer.A);
			mat.SetVector(b, layer.B);
			mat.SetVector(c, layer.C);
		}
		private void OnDestroy()
		{
			// Releases the sensor, textures, materials and canvases that Init and the bakes
			// created; failures disabling the sensor are ignored.
			try
			{
				GravitySensor g = GravitySensor.current;
				if (g != null && g.enabled)
					InputSystem.DisableDevice(g);
			}
			catch { }
			for (int i = 0; i < 5; i++)
			{
				Slot sl = _s[i];
				if (sl == null) continue;
				if (sl.Face != null)
				{
					sl.Face.Release();
					Destroy(sl.Face);
				}
				if (sl.Mask != null)
				{
					sl.Mask.Release();
					Destroy(sl.Mask);
				}
				if (sl.Mat != null) Destroy(sl.Mat);
				if (sl.SMat != null) Destroy(sl.SMat);
			}
			_bakeC.Release();
			_bakeM.Release();
			if (_back != null)
			{
				_back.Release();
				Destroy(_back);
			}
			if (_backMask != null)
			{
				_backMask.Release();
				Destroy(_backMask);
			}
			if (_foilProto != null) Destroy(_foilProto);
			if (_shadowProto != null) Destroy(_shadowProto);
		}
		// ------------------------------------------------------ data
		private sealed class Slot
		{
			/// <summary>
			/// Per-slot state: the card and shadow quads with their materials, the baked textures,
			/// the bound id and decor layers, the bake cache keys, and the springs that pose it.
			/// Slots move between array positions, so this state travels with them.
			/// </summary>
			public GameObject Go;
			public GameObject Sh;
			public MeshRenderer Mr;
			public MeshRenderer Smr;
			public Material Mat;
			public Material SMat;
			public RenderTexture Face;
			public RenderTexture Mask;
			public string Id;
			public CardFacts F;
			public CardDecor Deco;
			public float DecoK;
			public CardLooks.Layer FrBase;
			public CardLooks.Layer FrFx;
			public CardLooks.Layer BdBase;
			public CardLooks.Layer BdFx;
			public CardLooks.FinishLayer Fin;
			/// <summary>
			/// The bake cache: what the current face was baked for, compared against in BakeOne.
			/// </summary>
			public bool Baked;
			public bool BakedOpen;
			public bool HadStill;
			public float BakedScale;
			public int BakedLook;
			public int BakedPx;
			public bool BackSide;
			public float GlintPh;
			public Spring X;
			public Spring Y;
			public Spring Rx;
			public Spring Ry;
			public Spring Rz;
			public Spring S;
			public Spring Lift;
			public float Z;
			public float Bright = 1f;
			public float Alpha = 1f;
		}
		/// A damped spring, stepped by semi-implicit Euler.
		private struct Spring
		{
			/// <summary>
			/// V is the value and Vel its velocity. As a struct, a spring is stepped in place
			/// through the slot's field. To updates velocity first and then position with the new
			/// velocity, which is steadier than plain Euler at the clamped dt.
			/// </summary>
			public float V;
			public float Vel;
			public void To(float target, float k, float c, float dt)
			{
				float acc = k * (target - V) - c * Vel;
				Vel += acc * dt;
				V += Vel * dt;
			}
			/// <summary>
			/// Jumps straight to a value with zero velocity, so nothing springs back.
			/// </summary>
			public void Set(float v)
			{
				V = v;
				Vel = 0f;
			}
		}
	}
}
