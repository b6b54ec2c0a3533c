/*
 * Draws the effects of a ground-target ultimate: glyphs and homing particles gather on the
 * attacker while charging, a beam and orb appear above the target's ground point on release, and
 * impact brings a downward column or beam, shockwaves, a dome and a delayed shatter. There are two
 * parallel paths: Begin calls BeginV2 when Fx.V2 is set, which sets V2Show, and each later hook
 * then runs its V2 version only if Fx.X2 is non-null, otherwise drawing nothing. Begin or BeginV2
 * must run first, because it sets _f (the ground point), _sky (6.5 units above it) and Imp, which
 * every later stage reads. Ti is set to T at impact, and the per-frame streams and the
 * charge-circle light only run while Ti is negative.
 */
using UnityEngine;
using Buddies.Arena.Fighters;
using Buddies.Arena.Fx;
namespace Buddies.Arena.Moves{internal sealed class OmegaProtocolFx:UltimateFx{Vector3 _f,_sky;float _dur;Buddies.Arena.Fx.FxShape _dome;float _accConv,_accSky;Buddies.Arena.Fx.PSpec _hex,_code;float _domeT=-1;int _ltCircle=-1;float _uConv,_uSky,_uMote;int _uConvN,_uSkyN;Buddies.Arena.Fx.Fx2Shape _uDome,_uLat;bool _uShat;Buddies.Arena.Fx.P2Spec _uhex,_ucode,_upx,_umote;public override float Linger=>0.72f;public override void Begin(){if(Fx.V2){BeginV2();return;}ReadClock();_dur=Mathf.Max(.2f,X.Travel);Imp=Rel+_dur;Pal a=Pal;_f=X.Missed?MissGround:X.D.FeetWorld;_sky=_f+Vector3.up*6.5f;_hex=PSpec.Make(Spr.Hex,FxBlend.Add,a.Main,BespokeFx.Clear(a.Deep),.16f,.08f,.7f,1.8f);_hex.Spin=120;_code=PSpec.Make(Spr.Code1,FxBlend.Add,a.Core,BespokeFx.Clear(a.Main),.16f,.1f,.7f,1.8f);}

/// <summary>
/// hold keeps the underfoot rings until 0.2 s after release; with t0 = 0.1 and Rel = 1 it is 1.1.
/// The helix and core stay at alpha 0 until tal (40% of Rel), then grow in. The helix alpha is 0.5
/// before release and rises to 0.95 at impact. The glyph rings start at 45% of Rel and end 0.35 s
/// after impact: with Rel = 1 and Imp = 1.5 they start at 0.45 and live 1.4 s.
/// </summary>
public override void OnCharge(){if(V2Show){if(Fx.X2!=null)ChargeV2();return;}Pal a=Pal;FighterView v=X.A;float t0=T,rel=Rel,imp=Imp;float hold=Mathf.Max(.2f,rel-t0+.2f);FxShape ring=BespokeFx.Underfoot(Fx.M.Glyph(v.FeetWorld,Spr.Sigil,a.Main,.4f,hold,true,FxBlend.Add),v);ring.R1=1.5f;ring.Spin=90;ring.A0=DOME_R;ring.Fade=.25f;FxShape ring2=BespokeFx.Underfoot(Fx.M.Glyph(v.FeetWorld,Spr.Hex,a.Core,.3f,hold,true,FxBlend.Add),v);ring2.R1=1.05f;ring2.Spin=-150;ring2.A0=.8f;ring2.Fade=.25f;float tal=rel*.4f;float liveDur=Mathf.Max(.3f,imp-t0+.75f);FxShape helix=Fx.M.Vortex(_f+Vector3.up*.04f,Vector3.up,a.Main,Color.white,.01f,.01f,liveDur,28,FxBlend.Glow);helix.Mat.SetFloat("_Mode",0);helix.Mat.SetFloat("_Hex",5);helix.Fade=.35f;helix.A0=0;helix.OnTick=(s,k)=>{float now=t0+s.Age;float alpha=now<rel?.5f:Mathf.Lerp(.5f,.95f,(now-rel)/Mathf.Max(.05f,imp-rel));s.R0=s.R1=Mathf.Max(.01f,1.55f*BespokeFx.OutCubic((now-tal)/.35f));s.A0=now<tal?0f:alpha;};FxShape core=Fx.M.Glyph(_f+Vector3.up*.06f,Spr.Sigil,a.Core,.01f,liveDur,true,FxBlend.Add);core.Spin=-70;core.A0=0;core.Fade=.35f;core.OnTick=(s,k)=>{float now=t0+s.Age;s.R0=s.R1=Mathf.Max(.01f,1.25f*BespokeFx.OutCubic((now-tal-.1f)/.3f));s.A0=now<tal+.1f?0f:.75f;};float rl=Mathf.Max(.3f,imp-rel*.45f+.35f);FighterView d=X.D;At(rel*.45f,()=>GlyphRings(d,rl));}
private void GlyphRings(FighterView d,float life){Pal a=Pal;
PSpec halo=PSpec.Make(Spr.Hex,FxBlend.Add,a.Main,BespokeFx.Clear(a.Deep),.2f,.16f,life,0);halo.LifeJit=0;halo.FadeIn=.15f;Fx.P.Orbiting(d.Motion,Vector3.up*.25f,10,in halo,1f,1.8f,0);halo.Sprite=Spr.Rune;halo.C0=a.Core;halo.Size0=.18f;halo.Size1=.14f;Fx.P.Orbiting(d.Motion,Vector3.up*1.25f,9,in halo,DOME_R,-2.3f,0);halo.Sprite=Spr.Code0;halo.C0=a.Main;halo.Size0=.16f;halo.Size1=.12f;Fx.P.Orbiting(d.Motion,Vector3.up*2.25f,8,in halo,.7f,2.9f,0);}

/// <summary>
/// For the first 60% of the time to release, each frame streams hex or code sprites at random
/// toward the attacker's chest. Both sprites share the _accConv accumulator, passed by ref so it
/// persists between frames. From release until impact, hex sprites stream toward _sky instead.
/// </summary>
protected override void Frame(float dt){if(V2Show){if(Fx.X2!=null)FrameV2(dt);return;}FighterView a=X.A;if(T/Rel<.6f){Vector3 tp=a.ChestWorld;if(Fx.R()<.5f)HomeStream(ref _accConv,70,dt,tp,in _hex,a.Motion,tp-a.Motion.position,6,1.6f);else HomeStream(ref _accConv,70,dt,tp,in _code,a.Motion,tp-a.Motion.position,6,1.6f);}if(T>=Rel&&Ti<0)HomeStream(ref _accSky,60,dt,_sky,in _hex,null,_sky,5,1.4f);}

/// <summary>
/// The gather beam is re-anchored every tick to the midpoint of both hands, and its top extends 12
/// units up over 0.08 s. The orb, omega glyph and sky-to-ground beam live for dur plus 0.06 s, so
/// they outlast impact slightly. The beam width flickers between 0.05 and 0.09.
/// </summary>
public override void OnRelease(){if(V2Show){if(Fx.X2!=null)ReleaseV2();return;}Pal a=Pal;FighterView v=X.A;float dur=_dur;Vector3 paws=BespokeFx.Paws(v);FxShape gather=Fx.M.Beam(paws,paws,a.Main,a.Core,.7f,.36f,FxBlend.Add);gather.Fade=.5f;gather.OnTick=(s,k)=>{Vector3 p=(v.HandWorld(true)+v.HandWorld(false))*.5f;s.A=p;s.B=p+Vector3.up*(12*BespokeFx.OutCubic(s.Age/.08f));};Fx.Shock(paws,a.Core,1.2f,.25f,false,.2f);Fx.Sparks(paws,a.Core,14,6,Vector3.up,.8f,.1f,.35f);float life=dur+.06f;FxShape balls=Fx.M.Orb(_sky,a.Main,Color.white,.1f,.5f,life,FxBlend.Add,1.5f,DOME_R);balls.GrowEase=Grow.InQuad;balls.Fade=.05f;FxShape core=Fx.M.Glyph(_sky,Spr.Omega,a.Main,.3f,life,false,FxBlend.Add);core.R1=1.3f;core.GrowEase=Grow.OutCubic;core.Fade=.05f;core.A0=.9f;FxShape beam=Fx.M.Beam(_sky,_f,a.Core,Color.white,.07f,life,FxBlend.Add);beam.Fade=.05f;beam.OnTick=(s,k)=>s.Width=.05f+.04f*Mathf.Abs(Mathf.Sin(s.Age*40));Lit(a.Main,.2f,dur);}

/// <summary>
/// On the V2 path without Fx.X2, Ti is still recorded, so the frame streams stop even though
/// nothing is drawn.
/// </summary>
public override void OnImpact(){if(V2Show){if(Fx.X2!=null){ImpactV2();return;}Ti=T;return;}Ti=T;Pal a=OPal;Vector3 ground=_f;Vector3 tgt=X.Missed?ground+Vector3.up*1f:X.HitPoint;
// The immune branch returns before the dome and stamp are made and before Shatter is scheduled.
if(X.Immune){Fx.M.Beam(_sky,ground,ArenaColors.Immune,Color.white,.3f,.2f,FxBlend.Add).Fade=.6f;Fizzle(tgt);Fx.Shock(ground,ArenaColors.Immune,1.4f,.3f,true,.2f);Lit(a.Main,.15f,.3f);return;}
// Effect sizes scale with the square root of K, or of 0.8 on a miss: K = 4 gives sk = 2, and a
// miss gives about 0.894.
bool miss=X.Missed;float eg=miss?.8f:K;float sk=Mathf.Sqrt(eg);Vector3 toCam=ToEye(tgt);
Vector3 o=_sky,p=ground;
// The beam starts with zero length at _sky, and its lower end eases down to the ground in 0.06 s.
FxShape beam=Fx.M.Beam(o,o,a.Main,a.Core,1.3f*sk,.45f,FxBlend.Add);beam.Fade=.5f;beam.OnTick=(s,k)=>{s.A=o;s.B=Vector3.Lerp(o,p,BespokeFx.OutCubic(s.Age/.06f));s.Width=1.3f*sk*(.9f+.1f*Mathf.Sin(s.Age*50));};
Fx.M.Pillar(ground,a.Main,a.Core,1f*sk,5,.55f,FxBlend.Add);
// _domeT records when the dome spawned, so Shatter can tell whether it is still young.
_dome=Fx.M.Dome(ground,a.Main,a.Core,.3f,1.45f*sk,.4f,true,FxBlend.Add);_dome.GrowEase=Grow.OutBack;_dome.A0=.9f;_dome.Fade=.2f;_domeT=T;
ScreenFlash(Color.Lerp(a.Core,Color.white,.5f),.65f,4.5f);ImpactFrame(2);ZoomAt(tgt,.22f,.15f);
Fx.Shock(ground,a.Core,1.8f*sk,.3f,true,.2f);Fx.Shock(ground,a.Main,2.8f*sk,.45f,true,.3f);Fx.Shock(ground,a.Deep,3.6f*sk,.6f,true,.4f);
Fx.Sparks(tgt,a.Core,N(30),8,toCam+Vector3.up,1.8f,.12f,.4f);Lit(a.Main,.55f,.8f);RingPulse(1);
if(!miss){Fx.ImpactStar(tgt,a.Core,1.7f*sk,.18f);if(X.Crit)CritAccent(tgt,sk);if(X.Weak)WeakAccent(tgt,sk);if(X.Guarded)Guard.Block(X,tgt);}
// The stamp is invisible for 0.25 s, the same delay as Shatter, then grows to 2.6 × sk over 0.3 s.
FxShape stamp=Fx.M.Glyph(tgt+Vector3.up*.3f,Spr.Omega,a.Main,.01f,.75f,false,FxBlend.Add);stamp.A0=0;stamp.Fade=.6f;stamp.OnTick=(s,k)=>{float u=s.Age-.25f;s.A0=u>=0?1:0;s.R0=s.R1=Mathf.Max(.01f,2.6f*sk*BespokeFx.OutCubic(u/.3f));};
After(.25f,Shatter);}
/// <summary>
/// Only a live dome younger than 0.39 s is killed early; either way the reference is cleared.
/// </summary>
private void Shatter(){Pal a=OPal;Vector3 p=_f;Vector3 ct=p+Vector3.up*1.2f;if(_dome!=null&&_dome.Alive&&T-_domeT<.39f)_dome.Kill();_dome=null;
PSpec plates=PSpec.Make(Spr.HexFill,FxBlend.Add,a.Main,BespokeFx.Clear(a.Deep),.2f,.1f,.7f,5.5f);plates.Drag=1.6f;plates.Gravity=2;plates.Spin=300;Fx.P.Burst(ct,30,in plates,Vector3.up,2,.5f);
// lines is a local copy of _code with new motion; the second burst changes only the sprite.
PSpec lines=_code;lines.Speed=4;lines.Gravity=2.5f;lines.Drag=1.2f;lines.Life=.9f;Fx.P.Burst(ct,15,in lines,Vector3.up,1.8f,.3f);lines.Sprite=Spr.Code0;Fx.P.Burst(ct,15,in lines,Vector3.up,1.8f,.3f);
Fx.Shock(ct,Color.white,2.4f,.3f,false,.4f);Fx.Shock(p,a.Main,2.6f,.4f,true,.3f);Lit(a.Core,.3f,.35f);}
/// <summary>
/// Same timing and anchor math as Begin, with Imp = Rel + max(0.2, Travel); a Travel of 0.1 gives
/// Imp = Rel + 0.2. It also builds the four V2 particle specs.
/// </summary>
private void BeginV2(){V2Show=true;ReadClock();_dur=Mathf.Max(.2f,X.Travel);Imp=Rel+_dur;Pal a=Pal;_f=X.Missed?MissGround:X.D.FeetWorld;_sky=_f+Vector3.up*6.5f;_uhex=P2Spec.Make(Spr2.Hex,FxBlend.Add,a.Main,BespokeFx.Clear(a.Deep),.17f,.08f,.7f,1.8f);_uhex.Spin=120;_ucode=P2Spec.Make(Spr2.Code1,FxBlend.Add,a.Core,BespokeFx.Clear(a.Main),.16f,.1f,.7f,1.8f);_upx=P2Spec.Make(Spr2.PxSquare,FxBlend.Add,a.Core,BespokeFx.Clear(a.Main),.08f,.04f,.6f,1.6f);_upx.Flicker=.5f;_umote=P2Spec.Make(Spr2.Bokeh,FxBlend.Add,a.Main,BespokeFx.Clear(a.Deep),.1f,.05f,1,.4f);_umote.Up=1.5f;_umote.Swirl=2;_umote.Flicker=.3f;_umote.Drag=1;_umote.Gravity=-.3f;}
/// <summary>
/// OnTick re-pins the sigil 0.04 above the fighter's feet each tick, so it follows the fighter's
/// movement.
/// </summary>
private void UnderSigil(FighterView f,Spr2 glyph,Color c,float size,float life,float spin,float alpha){Fx2Shape s=Fx.X2.M.Sigil(f.FeetWorld,glyph,c,size,life,true);s.Spin=spin;s.A0=alpha;s.Fade=.25f;s.OnTick=(sh,k)=>sh.Pos=f.FeetWorld+Vector3.up*.04f;}
private void ChargeV2(){Fx2 fx=Fx.X2;Pal a=Pal;FighterView v=X.A;float t0=T,rel=Rel,imp=Imp;float hold=Mathf.Max(.2f,rel-t0+.2f);
UnderSigil(v,Spr2.SigilOmega,a.Main,1.6f,hold,60,.9f);UnderSigil(v,Spr2.SigilHex,a.Core,1.1f,hold,-110,.8f);UnderSigil(v,Spr2.HexLattice,a.Deep,2f,hold,20,.5f);
fx.L.Add(v.ChestWorld,a.Main,.6f,1.9f,hold,.12f,v.Motion);
// The circle appears at 40% of Rel and the glyph rings at 45%, with the same lifetime math as
// OnCharge.
At(rel*.4f,CircleV2);float rl=Mathf.Max(.3f,imp-rel*.45f+.35f);FighterView d=X.D;At(rel*.45f,()=>GlyphRingsV2(d,rl));
// The dome is scheduled 0.15 s before impact; ImpactV2 creates it if it is still missing.
if(!X.Immune)At(imp-.15f,DomeV2);}
/// <summary>
/// This exits if impact has already been recorded, so a late timer cannot draw the circle
/// afterwards.
/// </summary>
private void CircleV2(){Fx2 fx=Fx.X2;if(fx==null||Ti>=0)return;Pal a=Pal;float t0=T,rel=Rel,imp=Imp;float lifeLeft=Mathf.Max(.3f,imp-t0+.8f);
// The lattice brightness is 0.65 until release, then ramps to 1.5 at impact; Clamp01 holds it
// there afterwards.
_uLat=fx.M.Sigil(_f,Spr2.HexLattice,a.Main,3.1f,lifeLeft,true);_uLat.Spin=28;_uLat.Fade=.3f;_uLat.OnTick=(s,k)=>{float now=t0+s.Age;s.Bright=now<rel?.65f:Mathf.Lerp(.65f,1.5f,Mathf.Clamp01((now-rel)/Mathf.Max(.05f,imp-rel)));};
Fx2Shape chev=fx.M.Sigil(_f,Spr2.SigilHex,a.Core,1.35f,lifeLeft,true);chev.Spin=-70;chev.Fade=.3f;chev.A0=.8f;
fx.M.Ring(_f+Vector3.up*.05f,Vector3.up,a.Main,Color.white,.4f,1.6f,.45f,.1f);
// The light has infinite life. FrameV2 drives its intensity, and ImpactV2 fades it out through the
// stored handle.
_ltCircle=fx.L.Add(_f+Vector3.up*.5f,a.Main,.3f,2.6f,float.PositiveInfinity,.08f,null);}
private void GlyphRingsV2(FighterView d,float life){Fx2 fx=Fx.X2;if(fx==null)return;Pal a=Pal;
P2Spec halo=P2Spec.Make(Spr2.Hex,FxBlend.Add,a.Main,BespokeFx.Clear(a.Deep),.2f,.16f,life,0);halo.LifeJit=0;halo.FadeIn=.15f;fx.P.Orbiting(d.Motion,Vector3.up*.25f,10,in halo,1,1.8f,0);halo.Sprite=Spr2.Rune;halo.Upright=true;halo.C0=a.Core;halo.Size0=.18f;halo.Size1=.14f;fx.P.Orbiting(d.Motion,Vector3.up*1.25f,9,in halo,DOME_R,-2.3f,0);halo.Sprite=Spr2.Code0;halo.C0=a.Main;halo.Size0=.16f;halo.Size1=.12f;fx.P.Orbiting(d.Motion,Vector3.up*2.25f,8,in halo,.7f,2.9f,0);
// The fourth ring uses pixel squares and resets Upright, which the rune ring had turned on.
halo.Sprite=Spr2.PxSquare;halo.Upright=false;halo.C0=a.Core;halo.Size0=.07f;halo.Size1=.05f;halo.Flicker=.6f;fx.P.Orbiting(d.Motion,Vector3.up*.75f,14,in halo,1.25f,-1.4f,0);}
/// <summary>
/// The guards allow at most one dome, and none after the shatter, because both the timer and
/// ImpactV2 may call this.
/// </summary>
private void DomeV2(){Fx2 fx=Fx.X2;if(fx==null||_uDome!=null||_uShat)return;Pal a=Pal;FighterView d=X.D;
float h=Mathf.Max(.8f,d.StandHeight);float sk=Mathf.Sqrt(Mathf.Max(.05f,X.Missed?.8f:K));
// Radius = max(0.62h, 1.3 × half-width) × max(1, 0.92 × sk) + 0.12. For h = 2, half-width 0.5 and
// sk = 1, this is 1.24 + 0.12 = 1.36.
float r=Mathf.Max(.62f*h,1.3f*d.HalfWidth)*Mathf.Max(1,sk*.92f)+.12f;
// The radius is divided by FxScale.W times the clamped Size. ShatterV2 gets a world radius back by
// multiplying R1 by W and SizeK.
_uDome=fx.M.Globe(_f+Vector3.up*(.46f*h),r/(Buddies.Arena.Fx.FxScale.W*Mathf.Max(.05f,Buddies.Arena.Fx.FxScale.Size)),a.Main,a.Core,1.2f,GlobeStyle.Shield);_uDome.Bright=1.3f;
}

private void FrameV2(float dt){Fx2 fx=Fx.X2;FighterView a=X.A;
// _uConvN++ % 3 cycles the sprites frame by frame: hex, then code, then pixel. Motes also stream
// upward from the feet.
if(T/Rel<.6f){Vector3 p=a.ChestWorld;int k=_uConvN++%3;UHome(ref _uConv,80,dt,p,k==1?_ucode:(k==0?_uhex:_upx),a.Motion,p-a.Motion.position,6,1.6f);UStream(ref _uMote,18,dt,a.FeetWorld+Vector3.up*.1f,in _umote,Vector3.up,.6f,.6f);}
// Circle light intensity goes from 0.3 at 40% of Rel to 1.5 at Imp, times a 0.76–1.0 flicker. For
// Rel = 1, Imp = 1.5 and T = 0.95, the ramp is 0.3 + 1.2 × 0.5 = 0.9.
if(Ti<0)fx.L.Fade(_ltCircle,(.3f+1.2f*Mathf.Clamp01((T-Rel*.4f)/Mathf.Max(.1f,Imp-Rel*.4f)))*(.88f+.12f*Mathf.Sin(T*23)),0);
// Sky-bound sprites alternate between hex and code.
if(T>=Rel&&Ti<0){int k=_uSkyN++%2;UHome(ref _uSky,64,dt,_sky,k==0?_uhex:_ucode,null,_sky,5,1.4f);}}

private void ReleaseV2(){Fx2 fx=Fx.X2;Pal a=Pal;FighterView v=X.A;float dur=_dur;int seed=Rmp;Vector3 paws=BespokeFx.Paws(v);
Fx2Shape gather=fx.M.Beam(paws,paws,a.Core,a.Main,.7f,.36f);gather.Fade=.5f;gather.OnTick=(s,k)=>{Vector3 pp=(v.HandWorld(true)+v.HandWorld(false))*.5f;s.A=pp;s.B=pp+Vector3.up*(12*BespokeFx.OutCubic(s.Age/.08f));};
UShock(paws,a.Core,Color.white,1.2f,.25f,false,.12f,.02f);USparks(paws,a.Core,a.Main,14,6,Vector3.up,.8f,.1f,.35f,.2f);fx.L.Add(paws,a.Main,1,2,.3f,.2f);
float life=dur+.06f;
// The iris grows from 0.8 to 2.4 over dur with InQuad easing, so it accelerates into impact.
Fx2Shape iris=fx.M.Billboard(_sky,Buddies.Arena.Fx.Flip.Energy,.8f,life,FxBlend.Add,seed);iris.Fade=.05f;iris.OnTick=(s,k)=>s.R0=s.R1=Mathf.Lerp(.8f,2.4f,BespokeFx.InQuad(s.Age/Mathf.Max(.05f,dur)));
Fx2Shape balls=fx.M.Globe(_sky,.5f,a.Main,a.Core,life,GlobeStyle.Orb,seed);balls.R0=.1f;balls.GrowTime=-1;balls.GrowEase=Grow.InQuad;balls.Fade=.05f;
Fx2Shape stamp=fx.M.Sigil(_sky,Spr2.Omega,a.Main,1.3f,life,false);stamp.R0=.3f;stamp.GrowEase=Grow.OutCubic;stamp.GrowTime=-1;stamp.Fade=.05f;stamp.A0=.95f;
Fx2Shape mono=fx.M.Sigil(_sky-ToEye(_sky)*.1f,Spr2.SigilOmega,a.Core,2.2f,life,false);mono.Spin=90;mono.Fade=.05f;mono.A0=.6f;
Fx2Shape beam=fx.M.Beam(_sky,_f,a.Core,Color.white,.07f,life);beam.Fade=.05f;beam.OnTick=(s,k)=>s.Width=.05f+.04f*Mathf.Abs(Mathf.Sin(s.Age*40));
Lit(a.Main,.15f,dur);}

private void ImpactV2(){Fx2 fx=Fx.X2;Ti=T;Pal a=OPal;Vector3 ground=_f;Vector3 tgt=X.Missed?ground+Vector3.up*1f:X.HitPoint;int seed=ORmp;
// The handle is set to -1 once its light fades.
fx.L.Fade(_ltCircle,0,.06f);_ltCircle=-1;
// The immune path still dissolves the lattice, after 0.1 s.
if(X.Immune){fx.M.Beam(_sky,ground,Color.white,ArenaColors.Immune,.3f,.2f).Fade=.6f;Fizzle(tgt);UShock(ground,ArenaColors.Immune,Color.white,1.4f,.3f,true,.1f,.0f);fx.L.Add(tgt,a.Main,.3f,1.4f,.3f,0);Lit(a.Main,.15f,.3f);DissolveV2(.1f);return;}
bool miss=X.Missed;float sk=Mathf.Sqrt(miss?.8f:K);Vector3 toCam=ToEye(tgt);
// colH is the sky-to-ground gap divided by the same scale factor DomeV2 uses.
float colH=(_sky.y-ground.y)/(Buddies.Arena.Fx.FxScale.W*Mathf.Max(.05f,Buddies.Arena.Fx.FxScale.Size));
// The column hangs downward from _sky, starting at 70% of its height and growing the rest over
// 0.06 s.
Fx2Shape cap=fx.M.Column(_sky,.9f*sk,colH,a.Main,a.Core,.45f,ColumnStyle.Energy,seed);cap.Up=Vector3.down;cap.GrowTime=.06f;cap.GrowEase=Grow.OutCubic;cap.H0=colH*.7f;cap.Col.a=.75f;
fx.M.Beam(_sky,ground+Vector3.up*.2f,Color.white,a.Core,.35f*sk,.2f).Fade=.6f;
fx.D.Ring(ground+Vector3.up*1.2f,.3f,3.4f*sk,.05f,.45f,false);
ScreenFlash(Color.Lerp(a.Core,Color.white,.5f),.65f,4.5f);ImpactFrame(2);ZoomAt(tgt,.22f,.15f);
UShock(ground,a.Core,Color.white,1.8f*sk,.3f,true,.12f,.0f);UShock(ground,a.Main,a.Core,2.8f*sk,.45f,true,.16f,.03f);UShock(ground,a.Deep,a.Main,3.6f*sk,.6f,true,.2f,.0f);
USparks(tgt,a.Core,a.Main,N(30),8,toCam+Vector3.up,1.8f,.12f,.4f,.3f);fx.L.Add(tgt,Color.Lerp(a.Main,Color.white,.25f),1.4f,4.2f,.5f,.1f);Lit(a.Main,.3f,.8f);RingPulse(1);
if(!miss){UGlint(tgt,a.Core,1.1f*sk);if(X.Crit)CritAccent(tgt,sk);if(X.Weak)WeakAccent(tgt,sk);if(X.Guarded)Guard.Block(X,tgt);}
// If the scheduled DomeV2 call has not produced a dome, it is made here so there is one to hit and
// shatter.
if(_uDome==null)DomeV2();
if(_uDome!=null&&_uDome.Alive)_uDome.Hit(_uDome.Pos+Vector3.up*10);
// The shatter follows at 0.25 s and the lattice dissolve at 0.45 s.
After(.25f,ShatterV2);After(.45f,()=>DissolveV2(.35f));}
/// <summary>
/// _uShat makes this run once and also blocks any later DomeV2 call.
/// </summary>
private void ShatterV2(){Fx2 fx=Fx.X2;if(fx==null||_uShat)return;_uShat=true;Pal a=OPal;Vector3 ground=_f;float sk=Mathf.Sqrt(Mathf.Max(.05f,X.Missed?.8f:K));int seed=ORmp;
// If no dome is alive, shards use a point 1.2 above the ground and a radius of 1.4.
Vector3 dp=ground+Vector3.up*1.2f;float dr=1.4f;if(_uDome!=null&&_uDome.Alive){dp=_uDome.Pos;dr=_uDome.R1*Buddies.Arena.Fx.FxScale.W*_uDome.SizeK;_uDome.Kill();}
_uDome=null;
Vector3 toEye=ToEye(dp);
// Ten shards step 0.628 rad apart, about one full turn in total, with up to 0.4 rad of jitter.
// Their elevation is between 0.05 and 0.8 rad.
for(int i=0;i<10;i++){float az=i*.628f+fx.R()*.4f;float el=.05f+.75f*fx.R();Vector3 n=(BespokeFx.Round(toEye,az)*Mathf.Cos(el)+Vector3.up*Mathf.Sin(el));
// Each shard spawns at 92% of the radius and moves outward at 2.4–4.2, plus 1.2 upward.
Fx2Shape sh=fx.M.Shard(dp+n*(dr*.92f),n*(2.4f+1.8f*fx.R())+Vector3.up*1.2f,a.Main,.16f+.08f*fx.R(),1.5f);sh.Col2=a.Core;sh.Col3=Color.white;}
var plates=P2Spec.Make(Spr2.HexFill,FxBlend.Add,a.Main,BespokeFx.Clear(a.Deep),.22f,.1f,.75f,5.5f);plates.Drag=1.6f;plates.Gravity=2;plates.Spin=300;plates.Hot=.4f;fx.P.Burst(dp,N(34),in plates,Vector3.up,2,.5f);
var papers=P2Spec.Make(Spr2.MetalShard,FxBlend.Add,a.Core,BespokeFx.Clear(a.Main),.16f,.1f,.8f,6);papers.Drag=1.2f;papers.Gravity=5;papers.Spin=500;papers.Floor=FloorHit.Bounce;papers.Bounce=.35f;fx.P.Burst(dp,N(18),in papers,Vector3.up,2,.4f);
// px and lines are local copies of the stored specs, changed only for these bursts.
var px=_upx;px.Speed=5;px.Gravity=2.5f;px.Drag=1.4f;px.Life=.9f;fx.P.Burst(dp,N(26),in px,Vector3.up,2,.5f);
var lines=_ucode;lines.Speed=4;lines.Gravity=2.5f;lines.Drag=1.2f;lines.Life=.9f;fx.P.Burst(dp,N(14),in lines,Vector3.up,1.8f,.3f);lines.Sprite=Spr2.Code0;fx.P.Burst(dp,N(14),in lines,Vector3.up,1.8f,.3f);
Vector3 stamp=dp-toEye*.8f;
Fx2Shape sig=fx.M.Sigil(stamp+Vector3.up*.2f,Spr2.Omega,a.Main,2.6f*sk,.6f,false);sig.R0=.8f*sk;sig.GrowEase=Grow.OutCubic;sig.Fade=.6f;
fx.M.Billboard(stamp,Buddies.Arena.Fx.Flip.Energy,2.4f*sk,.36f,FxBlend.Add,seed).Col=OTint;
fx.M.Rays(stamp,a.Core,2.6f*sk,14,.5f);
UShock(dp,Color.white,a.Core,2.4f*sk,.3f,false,.14f,.045f);
UShock(ground,a.Main,Color.white,2.6f*sk,.4f,true,.14f,.0f);
fx.D.Bulge(dp,.9f*sk,.03f,.2f);
fx.L.Add(dp,Color.Lerp(a.Main,Color.white,.3f),1.6f,4.4f,.6f,.05f);
Lit(a.Core,.2f,.35f);}
/// <summary>
/// seconds sets how long the ring and lattice fade take; the lattice ends over seconds + 0.25.
/// </summary>
private void DissolveV2(float seconds){Fx2 fx=Fx.X2;if(fx==null)return;if(_uLat!=null&&_uLat.Alive)_uLat.End(seconds+.25f);Pal a=Pal;fx.M.Ring(_f+Vector3.up*.05f,Vector3.up,a.Main,Color.white,.2f,1.6f,seconds+.3f,.12f).GrowEase=Grow.InOutQuad;
// Two rings of 22 and 12 pixel squares drift upward under negative gravity.
var px=_upx;px.Speed=.6f;px.Up=1.2f;px.Drag=1.2f;px.Life=.9f;px.Gravity=-.4f;px.Flicker=.8f;px.Size0=.09f;fx.P.RingBurst(_f+Vector3.up*.06f,22,in px,Vector3.up,1.3f);fx.P.RingBurst(_f+Vector3.up*.06f,12,in px,Vector3.up,.7f);
// m copies px, so the line sprites keep the same motion and change only sprite and size.
var m=px;m.Sprite=Spr2.PxLine;m.Size0=.18f;m.Size1=.08f;fx.P.RingBurst(_f+Vector3.up*.06f,10,in m,Vector3.up,1f);}}}
