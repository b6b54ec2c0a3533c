/*
 * Defines what a scan phase receives from its host: read-only clock and phase position, sensor
 * values and statuses, pointer state, palette and accent. It also offers calls that spawn effects,
 * play sounds and show messages. Progress and Flicker are its only settable properties, so apart
 * from method calls these are the only values a phase writes back.
 */
using System.Collections.Generic;
namespace Buddies.Scan {
/* What a scan phase sees of its host: timing, sensing, pointer, effects and sound. */
public interface IScanContext {
  float Progress { get; set; }
  float PhaseTime { get; }
  float Time { get; }
  int PhaseIndex { get; }
  int PhaseCount { get; }
  SenseValues V { get; }
  SenseStatus Mic { get; }
  SenseStatus Cam { get; }
  SenseStatus Mot { get; }
  bool CamActive { get; }
  PointerState Ptr { get; }
  float Rnd();
  void PushE(params object[] vals);
  void PushRaw(params object[] vals);
  IList<string> Samples { get; }
  void Burst(float x, float y, string[] colors, float n = 12f, float sp = 2.6f);
  void Ring(float x, float y, string color, float sp = 140f);
  void Spark(float x, float y, string color);
  void Jackpot(float x, float y, string[] colors);
  int Num(float x, float y, int bits = 0);
  int Credit(int amt);
  void Flash();
  int Flicker { get; set; }
  void SpawnFragment();
  void VBurst(float x, float y, string[] cols, float n = 8f, float sp = 1.6f);
  void VRing(float x, float y, string col, float sp = 90f);
  void VGlint(float x, float y, string col);
  void Snd(string name);
  void Buzz(params int[] ms);
  void Toast(string msg);
  void FlashMsg(string msg);
  void SoftWarn(string msg);
  void Cluster(float cx, float cy, float s, float glow, float coh, float t);
  ScenePal Pal { get; }
  string Accent { get; }
}
}
