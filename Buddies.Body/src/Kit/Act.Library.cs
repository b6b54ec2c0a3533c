/*
 * Builds the clips for talking, falling asleep, waking and pain. The talk clip is generated:
 * VzBabble walks a character pattern and places keys at each character boundary and midpoint. It
 * takes mouth shapes per vowel from VzVow and adds swells at the loop ends from VzAsk, then passes
 * the tracks to VzLoop with a length of characters times seconds per character. The other clips
 * are keyed by hand: each gives VzOne an id, a duration, named event times from VzEv and its
 * tracks, then wraps the result with VzFade.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Body.Kit
{
    /// <summary>발화·수면·통증 표현 클립 생성</summary>
    public static partial class Library
    {
        // ── 발화 (talk) ───────────────────────────────────────────────────
        // 말의 글자 흐름을 프레임으로 보고, 글자마다 입·눈썹·눈꺼풀·머리 키를 찍는다.
        // '_'는 단어 사이의 틈 — 입을 다물어 단어 사이를 드러냄.
        private static ActClip VzBabble(string id, string pat, int style)
        {
            // The pattern must not be empty: with n of 0 the wrap-around index below takes a
            // modulo by zero and throws DivideByZeroException.
            int n = pat.Length;
            // Sets the clip length to n times cs, so a 10-character pattern lasts 2.0 s, or 2.4 s
            // in style 3.
            double cs = style == 3 ? 0.24 : 0.2;                                  // 글자당 초
            // The amplitudes depend on style. Any style other than 1, 2 or 3, for example 5, gets
            // the style-0 values below, but no style-specific tracks are added for it further
            // down.
            double jawAmp = style == 3 ? 0.015 : (style == 2 ? 0.04 : (style == 1 ? 0.02 : 0.025));
            double roundAmp = style == 3 ? 0.1 : (style == 1 ? 0.04 : 0.05);
            // wideAmp, breathAmp and swellAmp only feed VzAsk. Where they are 0.0, VzAsk returns
            // 0, so that style gets no extra movement at the loop ends on BrowUp, HeadRoll or
            // Lids.
            double wideAmp = style == 3 ? 0.15 : (style == 1 ? 0.4 : 0.0);
            double breathAmp = style == 1 ? 0.16 : 0.0;
            double swellAmp = style == 1 ? 0.2 : 0.0;
            // Each list holds a flat run of time,value keys and becomes one track below. pN also
            // adds ActEase.Linear after every pair, which is why the lists are typed object.
            var pO = new List<object>(); var pA = new List<object>(); var pW = new List<object>();
            var pSm = new List<object>(); var pR = new List<object>();
            var pB = new List<object>(); var pK = new List<object>(); var pSw = new List<object>();
            var pN = new List<object>(); var pFx = new List<object>();
            // Runs n+1 times. Every pass adds a boundary key at s*cs, and the break after the
            // boundary keys stops the last pass, at t = n*cs, before any midpoint key.
            for (int s = 0; s <= n; ++s)
            {
                // li wraps to the last character when s is 0, and ri wraps to the first when s
                // equals n. For "ab", both the first and the last boundary see li='b' and ri='a',
                // so the clip ends on the same values it starts with.
                char li = pat[(s + n - 1) % n];
                char ri = pat[s % n];
                double t = s * cs;
                // A boundary next to '_' drops Open to 0. Elsewhere it leaves a small 0.03 gap, so
                // the mouth shuts fully only around word breaks.
                bool rest = (li == '_' || ri == '_');
                pO.Add(t);  pO.Add(rest ? 0.0 : 0.03);       // 입은 거의 닫힌 채 머묾
                // Boundary values are the mean of the two neighbouring characters. Between 'o'
                // (0.7) and 'u' (1.0) the key is 0.85.
                pA.Add(t);  pA.Add((VzVow(li, 1) + VzVow(ri, 1)) * 0.5);
                pW.Add(t);  pW.Add((VzVow(li, 2) + VzVow(ri, 2)) * 0.5);
                pSm.Add(t); pSm.Add((VzVow(li, 3) + VzVow(ri, 3)) * 0.5);
                pB.Add(t);  pB.Add(VzAsk(t, n * cs, wideAmp));
                // HeadPitch sits at 0 on every boundary and rises at each midpoint, so every
                // spoken character gives one small nod.
                pK.Add(t);  pK.Add(0.0);
                pSw.Add(t); pSw.Add(VzAsk(t, n * cs, swellAmp));
                // This is one full cosine period over the clip: -roundAmp at t=0 and at the end,
                // +roundAmp halfway. In style 0 it swings between -0.05 and 0.05, and the VzAsk
                // term adds breathAmp near both ends.
                pN.Add(t);  pN.Add(-roundAmp * Math.Cos(2.0 * Math.PI * t / (n * cs)) + VzAsk(t, n * cs, breathAmp));
                pN.Add(ActEase.Linear);
                // pR feeds a track only in style 0 and pFx only in style 2. Other styles still
                // fill both lists but never use them.
                pR.Add(t);  pR.Add(0.12);
                pFx.Add(t); pFx.Add(0.0);
                if (s == n) break;
                char ch = pat[s];
                // Uppercase marks stress. It adds 0.32 to BrowUp and 0.12 to Lids, multiplies the
                // nod by 2.4, raises pR from 0.16 to 0.24 and pFx from 0.008 to 0.02, and VzVow
                // also enlarges the opening.
                bool up = char.IsUpper(ch);
                bool rest2 = (ch == '_');
                double mid = t + cs * 0.5;
                // At the midpoint the character's own shape applies, and consonants and '_' give 0
                // on all four mouth tracks.
                pO.Add(mid); pO.Add(VzVow(ch, 0));
                pA.Add(mid); pA.Add(VzVow(ch, 1));
                pW.Add(mid); pW.Add(VzVow(ch, 2));
                pSm.Add(mid); pSm.Add(VzVow(ch, 3));
                pB.Add(mid); pB.Add((up ? 0.32 : 0.0) + VzAsk(mid, n * cs, wideAmp));
                // For example, in style 0 'A' gives 2.4 × 0.025 = 0.06, 'a' gives 0.025 and '_'
                // gives 0.
                pK.Add(mid); pK.Add(rest2 ? 0.0 : (up ? 2.4 : 1.0) * jawAmp);
                pSw.Add(mid); pSw.Add((up ? 0.12 : 0.0) + VzAsk(mid, n * cs, swellAmp));
                pN.Add(mid); pN.Add(-roundAmp * Math.Cos(2.0 * Math.PI * mid / (n * cs)) + VzAsk(mid, n * cs, breathAmp));
                pN.Add(ActEase.Linear);
                pR.Add(mid); pR.Add(rest2 ? 0.12 : (up ? 0.24 : 0.16));
                pFx.Add(mid); pFx.Add(rest2 ? 0.0 : (up ? 0.02 : 0.008));
            }
            // The key lists map onto tracks that differ from the VzVow field names: VzVow output 1
            // drives Round, output 2 drives Wide, pSw drives Lids, pK drives HeadPitch and pN
            // drives HeadRoll.
            var tracks = new List<ActTrack>
            {
                VzT(A.Open, pO.ToArray()),
                VzT(A.Round, pA.ToArray()),
                VzT(A.Wide, pW.ToArray()),
                VzP(A.Smile, pSm.ToArray()),
                VzP(A.BrowUp, pB.ToArray()),
                VzP(A.Lids, pSw.ToArray()),
                VzT(A.HeadPitch, pK.ToArray()),
                VzT(A.HeadRoll, pN.ToArray())
            };
            // Each call below with one time,value pair puts a single key at time 0 on that track.
            if (style == 0)
            {
                tracks.Add(VzT(A.NK, 0, 0.5));
                tracks.Add(VzT(A.NY, pR.ToArray()));
                tracks.Add(VzT(A.NZ, 0, 0.15));
                tracks.Add(VzT(A.NX, 0, 0.06));
            }
            else if (style == 2)                              // 짖는 듯한 말투: 아래턱, 귀, 꼬리 흔들림
            {
                tracks.Add(VzP(A.Lower, 0, 0.15));
                tracks.Add(VzT(A.Sy, pFx.ToArray()));
                tracks.Add(VzT(A.EarPerk, 0, 0.3));
                tracks.Add(VzT(A.TailWag, 0, 1.6));
                tracks.Add(VzT(A.TailRate, 0, 3.5));
            }
            else if (style == 3)                               // 낮은 혼잣말, 중간에 시선이 잠시 딴 데로 감
            {
                tracks.Add(VzP(A.BrowAsym, 0, 0.3));
                // The look keys are fractions of the clip length. With n=10 in style 3 (2.4 s),
                // the look starts at 0.72 s, reaches 0.55 at 1.008 s, holds until 1.68 s and is
                // back to 0 by 1.92 s.
                tracks.Add(VzT(A.LookK, 0, 0,
                    n * cs * 0.3, 0,
                    n * cs * 0.42, 0.55, ActEase.OutCubic,
                    n * cs * 0.70, 0.55,
                    n * cs * 0.80, 0, ActEase.OutCubic,
                    n * cs, 0));
                tracks.Add(VzT(A.LookX, 0, 0.4));
                tracks.Add(VzT(A.LookY, 0, -0.35));
            }
            // The duration passed here equals the time of the final boundary key, n*cs.
            return VzLoop(id, n * cs, tracks.ToArray());
        }

        /// <summary>
        /// Returns one of four values for a character: k 0 gives open, 1 gives mouth, 2 gives
        /// swell, and any other k, negative ones included, gives smile.
        /// </summary>
        private static double VzVow(char c, int k)
        {
            double open = 0.0, mouth = 0.0, swell = 0.0, smile = 0.0;
            // The character is lowercased for the lookup, so 'A' and 'a' share a row. Consonants,
            // '_' and any other character fall to default and stay all zero.
            switch (char.ToLowerInvariant(c))
            {
                case 'a': open = 0.38; mouth = 0.0;  swell = 0.05;  smile = 0.10; break;
                case 'o': open = 0.30; mouth = 0.7;  swell = 0.0;   smile = -0.05; break;
                case 'u': open = 0.16; mouth = 1.0;  swell = -0.10; smile = -0.10; break;
                case 'e': open = 0.22; mouth = 0.0;  swell = 0.10;  smile = 0.15; break;
                case 'i': open = 0.14; mouth = 0.0;  swell = 0.12;  smile = 0.25; break;
                default: break;
            }
            // Only open is enlarged for uppercase, and it is capped at 0.45. 'O' gives 0.36, while
            // 'A' would give 0.456 and is clipped to 0.45.
            if (char.IsUpper(c)) open = Math.Min(0.45, open * 1.2);
            switch (k)
            {
                case 0: return open;
                case 1: return mouth;
                case 2: return swell;
                default: return smile;
            }
        }
        /// <summary>
        /// Gives a raised-cosine bump that is full size at both ends of the clip and fades to zero
        /// 0.70 s inside each end. Because t=0 and t=dur get the same value, the loop seam stays
        /// continuous.
        /// </summary>
        private static double VzAsk(double t, double dur, double ask)
        {
            if (ask <= 0.0) return 0.0;
            // edge is the distance from t to the nearer end of the clip.
            double edge = Math.Min(t, dur - t);
            // With ask 0.4: edge 0 gives 0.4, edge 0.35 gives 0.2, and 0.70 or more gives 0. In
            // clips shorter than 1.4 s the two bumps overlap and never reach zero in the middle.
            return edge >= 0.70 ? 0.0 : ask * 0.5 * (1.0 + Math.Cos(Math.PI * edge / 0.70));
        }

        // ── 잠의 경계 (sleep.enter) ────────────────────────────────────────
        // 1) 졸며 고개를 끄덕 — 목에 힘이 빠졌다가 움찔 깨고 다시 잠듦.
        private static ActClip VzSleepNod()
        {
            // The "jerk" event at 2.2 lines up with Lids jumping from -1 to 0.25 by 2.22 and
            // HeadPitch snapping back to -0.05. The "sleep" event at 3.6 comes just after Lids
            // returns to -1 at 3.5. The other key lists in this file run in increasing time, and
            // that order only holds while CF_SWING_T lies between 2.5 (yawn NX) and 2.75 (bleary
            // HeadYaw).
            var c = VzOne("vale.sleep.enter.nod", 4.0, VzEv("jerk", 2.2, "sleep", 3.6),
                VzT(A.Lids, 0,-0.45, 0.8,-0.6, 1.4,-0.8, ActEase.InQuad, 1.9,-1, 2.1,-1,
                    2.22, 0.25, ActEase.OutCubic, 2.5,0.1, 2.9,-0.5, 3.5,-1, ActEase.InQuad, 4,-1),
                VzT(A.Closed, 0, 0.8, 4, 1),
                VzT(A.BrowUp, 0, 0.15, 1.8,-0.1, 2.2, 0.55, ActEase.OutQuad, CF_SWING_T, 0.2, 3.6,-0.1, 4,-0.1),
                VzT(A.Smile, 0, 0.3, 1.9, 0.35, 2.22, 0.1, 2.8, 0.3, 4, 0.5),
                VzT(A.Open, 0, 0, 1.6, 0.08, 2, 0.12, 2.2, 0, 3.4, 0.05, 4, 0),
                VzT(A.Round, 0, 0, 1.6, 0.4, 2.1, 0.4, 2.2, 0, 4, 0),
                VzT(A.Pupil, 0, 0, 2.22,-0.3, 2.8, 0, 4, 0),
                VzT(A.HeadPitch, 0, 0, 0.9, 0.05, 1.8, 0.3, ActEase.InQuad, 2.08, 0.36, // — 고개가 떨어진 직후 움찔
                    2.2,-0.05, ActEase.OutCubic, 2.5, 0.02, 3.2, 0.15, 3.7, 0.1, 4, 0),
                VzT(A.Sy, 0, 0, 1,0.01, 1.5,-0.01, 2,0.01, 2.2,0.03, 2.4,0, 3,0.015, 3.5,-0.015, 4,0),
                VzT(A.Up, 0, 0, 2.1,0, 2.2,0.02, ActEase.OutQuad, 2.35,0, ActEase.InQuad, 4,0),
                VzT(A.EarDroop, 0, 0, 1.8,0.4, 2.1,0.45, 2.2,0, 3.5,0.35, 4,0),
                VzT(A.Lean, 0, 0, 1.2,0.03, 1.9,-0.02, 2.2,0, 4,0));
            // The sleep clips pass 0.2 and 0.4 to VzFade, the wake clips 0.15 and 0.3, and the
            // pain clips 0.04 and 0.2.
            return VzFade(c, 0.2, 0.4);
        }
        // 2) 하품 — 크게 벌어지는 입 → 눈물 → 닫힘, 몸 전체로 번지는 떨림.
        private static ActClip VzSleepYawn()
        {
            // "yawn" at 1.0 falls where Open reaches 0.95 before its hold at 1 from 1.4. "rub" at
            // 2.5 sits inside the second NK rise (0.9 from 2.5 to 3.1). "sleep" at 3.8 follows
            // Lids closing to -1 at 3.7.
            var c = VzOne("vale.sleep.enter.yawn", 4.2, VzEv("yawn", 1.0, "rub", 2.5, "sleep", 3.8),
                VzT(A.Open, 0,0, 0.2,0.05, 1,0.95, ActEase.InOutSine, 1.4,1, 2.2,0.02,
                    2.35,0, 2.45,0.06, 2.55,0, 4.2,0),
                VzT(A.Round, 0,0, 0.6,0.3, 1.4,0.35, 2.2,0.1, 2.4,0, 4.2,0),
                VzT(A.Wide, 0,0, 1,0.15, 1.4,0.15, 2.2,0, 4.2,0),
                VzT(A.Smile, 0,0.3, 1,0.1, 2.2,0.4, 2.5,0.6, 4.2,0.5),
                VzT(A.Tongue, 0,0, 0.9,0.3, 1.5,0.35, 2,0, 4.2,0),
                VzT(A.Lids, 0,-0.4, 0.8,-1, ActEase.InQuad, 2,-1, 2.3,-0.55, // — 벌린 순간 꽉 감김
                    ActEase.OutQuad, 3.2,-0.6, 3.7,-1, ActEase.InQuad, 4.2,-1),
                VzT(A.Closed, 0,-0.3, 2.2,0.3, 4.2,1),
                VzT(A.BrowUp, 0,0, 1,0.45, 1.4,0.5, 2.2,0, 4.2,-0.1),
                VzT(A.BrowIn, 0,0.1, 1,0.4, 1.4,0.45, 2.2,0.1, 4.2,0),
                VzT(A.Tears, 0,0, 1.6,0, 2.2,0.3, 3.5,0.25, 4.2,0.1),
                VzT(A.HeadPitch, 0,0, 1,-0.2, 1.4,-0.22, 2.2,0.05, 2.8,0.08, 3.6,0.14, 4.2,0),
                VzT(A.ChestUp, 0,0, 1,0.06, 1.4,0.06, 2.2,0, 4.2,0),
                VzT(A.Sy, 0,0, 1,0.04, 1.4,0.045, 2.2,-0.02, CF_SWING_T,0, 4.2,0),
                VzT(A.NK, 0,0, 0.4,0, 0.9,0.7, 1.5,0.7, 2,0.2, 2.5,0.9, 3.1,0.9, 3.35,0, 4.2,0),
                VzT(A.NH, 0,0, 2,0, 2.4,1, 3.35,1, 4.2,0),
                VzT(A.NY, 0,0.1, 0.9,0.5, 1.5,0.55, 2,0.2, 2.45,0.05, 2.55,0.08, 2.65,0.03, 2.75,0.08, // — 떨리는 숨
                    2.85,0.03, 2.95,0.08, 3.35,0.05, 4.2,0),
                VzT(A.NX, 0,0.1, 1.5,0.1, 2,0.05, 2.5,0, CF_SWING_T,0.02, 2.8,-0.02, 3,0.02, 3.35,0, 4.2,0),
                VzT(A.NZ, 0,0, 2.3,0.03, 3.35,0.03, 4.2,0),
                VzT(A.FK, 0,0, 0.4,0, 0.9,0.7, 1.5,0.7, 2,0, 4.2,0),
                VzT(A.FY, 0,0.1, 0.9,0.5, 1.5,0.55, 2,0.1, 4.2,0),
                VzT(A.FX, 0,0.1, 2,0.1, 4.2,0),
                VzT(A.EarDroop, 0,0, 2.2,0.2, 3.6,0.4, 4.2,0),
                VzT(A.Crouch, 0,0, 3,0.05, 3.8,0.08, 4.2,0));
            return VzFade(c, 0.2, 0.4);
        }
        // 3) 깊어지는 잠 — 가만히 앉은 채 몸이 졸아 좌우로 흔들림.
        // 가장자리는 0으로 돌아와 이어 붙임.
        private static ActClip VzSleepSway()
        {
            // Roll swings +4 then -4 and HeadRoll +0.1 then -0.12, and both settle at 0 by 3.3,
            // holding there to 3.6. The single key gives Closed a constant 1 for the whole clip.
            var c = VzOne("vale.sleep.enter.sway", 3.6, VzEv("sleep", 3.2),
                VzT(A.Lids, 0,-0.5, 0.5,-0.5, 0.8,-1, ActEase.InQuad, 1.05,-1, 1.5,-0.55, ActEase.OutQuad, 2,-0.6,
                    2.3,-1, ActEase.InQuad, 2.5,-1, 2.9,-0.7, ActEase.OutQuad, 3.2,-1, ActEase.InQuad, 3.6,-1),
                VzT(A.Closed, 0, 1),
                VzT(A.Smile, 0, 0.3, 3, 0.55, 3.6, 0.5),
                VzT(A.BrowUp, 0, 0.1, 1.6, 0.2, 2.2, 0, 3.6, -0.1),
                VzT(A.BrowIn, 0, 0.15, 3.6, 0),
                VzT(A.Open, 0, 0, 1.2, 0.06, 1.8, 0, 3.6, 0),
                VzT(A.Roll, 0, 0, 0.8, 4, 1.7,-4, CF_SWING_T, 3, 3.3, 0, 3.6, 0),
                VzT(A.HeadRoll, 0, 0, 0.8, 0.1, 1.7,-0.12, CF_SWING_T, 0.1, 3.3, 0, 3.6, 0),
                VzT(A.HeadPitch, 0, 0, 1.5, 0.1, 2.4, 0.18, 3.2, 0.1, 3.6, 0),
                VzT(A.Sy, 0, 0, 1.2, 0.015, 2.2,-0.02, 3, 0.01, 3.6, 0),
                VzT(A.EarDroop, 0, 0, 1.5, 0.3, 3, 0.4, 3.6, 0));
            return VzFade(c, 0.2, 0.4);
        }

        // ── 깸의 경계 (sleep.wake) ─────────────────────────────────────────
        // 1) 느릿하게 떴다 감기는 실눈 → 뜸. 뜬 눈으로 좌우를 둘러봄.
        private static ActClip VzWakeFlutter()
        {
            // Lids half-open three times, to -0.6, -0.4 and -0.25, with "wake" at 1.1 on the
            // third, then open fully to 0 at 1.85. After that, LookX moves to -0.5 and then 0.5
            // while HeadYaw follows at -0.25 and 0.25.
            var c = VzOne("vale.sleep.wake.flutter", 3.2, VzEv("wake", 1.1),
                VzT(A.Lids, 0,-1, 0.4,-1, 0.5,-0.6, ActEase.OutQuad, 0.58,-1, ActEase.InQuad, 0.75,-0.4, // — 첫 번 뜸
                    ActEase.OutQuad, 0.85,-1, ActEase.InQuad, 1.1,-0.25, ActEase.OutQuad, 1.6,-0.25,            // — 저항하듯 멈칫
                    1.68,-1, ActEase.InQuad, 1.72,-1, 1.85, 0, ActEase.OutQuad, 3.2,0),             // — 큰 뜸
                VzT(A.Closed, 0,1, 1.2,0.5, 3.2,0),
                VzT(A.Smile, 0,0.5, 1,0.3, 2.4,0.6, 3.2,1),
                VzT(A.BrowUp, 0,-0.1, 1.1,0.25, 1.8,0.3, 3.2,0),
                VzT(A.LookK, 0,0, 1.9,0, 2,0.7, ActEase.OutCubic, 2.9,0.7, 3.2,0),
                VzT(A.LookX, 0,0, 1.9,0, 2,-0.5, ActEase.OutCubic, 2.4,-0.5, // — 왼쪽에서 오른쪽으로
                    2.5,0.5, ActEase.OutCubic, 2.85,0.5, 3.2,0),
                VzT(A.Round, 0,0, 1.8,0, 2,0.3, 2.8,0.25, 3.1,0, 3.2,0),
                VzT(A.Open, 0,0, 2,0.06, 2.8,0.05, 3.1,0, 3.2,0),
                VzT(A.HeadYaw, 0,0, 2,0, 2.15,-0.25, 2.45,-0.25, 2.62,0.25, 2.9,0.2, 3.2,0), // — 돌아보는 머리
                VzT(A.HeadPitch, 0,0.08, 1,0.08, 1.4,-0.04, 3.2,0),                   // 처진 머리 → 몸을 추스름
                VzT(A.EarPerk, 0,0, 1.2,0, 1.6,0.4, 2.8,0.3, 3.2,0),
                VzT(A.EarDroop, 0,0.3, 1.2,0.3, 1.6,0, 3.2,0));
            return VzFade(c, 0.15, 0.3);
        }
        // 2) 길게 한 번 뜸 + 하품 섞인 기지개 → 말간 눈.
        private static ActClip VzWakeStretch()
        {
            // "yawn" at 1.5 falls inside the hold of Open at 1 (1.3–1.7 s). "wake" at 3.1 comes
            // just after a quick blink to -1 at 2.97–3.0 and before Lids reach 0 at 3.12. Smile
            // overshoots to 1.1 at 3.2 and settles at 1.
            var c = VzOne("vale.sleep.wake.stretch", 3.6, VzEv("yawn", 1.5, "wake", 3.1),
                VzT(A.Lids, 0,-1, 0.3,-1, 0.45,-0.5, ActEase.OutQuad, 0.6,-1,
                    ActEase.InQuad, 2.2,-1, 2.5,-0.2, ActEase.OutQuad, 2.9,-0.1, 2.97,-1, ActEase.InQuad, 3,-1,
                    3.12,0, ActEase.OutQuad, 3.6,0),
                VzT(A.Closed, 0,1, 0.7,-0.6, 2.2,-0.6, 3.6,0),
                VzT(A.Open, 0,0, 0.6,0.05, 1.3,0.95, ActEase.InOutSine, 1.7,1, 2.4,0.02, 3.6,0),
                VzT(A.Round, 0,0, 1,0.3, 1.7,0.35, 2.4,0.1, 3.6,0),
                VzT(A.Wide, 0,0, 1.3,0.15, 1.7,0.15, 2.4,0, 3.6,0),
                VzT(A.Smile, 0,0.5, 1.3,0.1, 2.4,0.5, 3.2,1.1, 3.6,1),
                VzT(A.Tongue, 0,0, 1.2,0.3, 1.8,0.35, 2.2,0, 3.6,0),
                VzT(A.BrowUp, 0,-0.1, 1.3,0.5, 1.7,0.55, 2.4,0.1, 3.6,0),
                VzT(A.BrowIn, 0,0, 1.3,0.4, 1.7,0.45, 2.4,0, 3.6,0),
                VzT(A.Tears, 0,0, 2,0, 2.5,0.3, 3.3,0.2, 3.6,0.1),
                VzT(A.NK, 0,0, 0.6,0, 1.2,0.9, 2,0.9, 2.5,0, 3.6,0),
                VzT(A.NY, 0,0.1, 1.2,0.6, 1.8,0.65, 2.5,0.1, 3.6,0),
                VzT(A.NX, 0,0.12, 2.5,0.12, 3.6,0),
                VzT(A.NZ, 0,0.02, 2.5,0.02, 3.6,0),
                VzT(A.FK, 0,0, 0.6,0, 1.2,0.9, 2,0.9, 2.5,0, 3.6,0),
                VzT(A.FY, 0,0.1, 1.2,0.6, 1.8,0.65, 2.5,0.1, 3.6,0),
                VzT(A.FX, 0,0.12, 2.5,0.12, 3.6,0),
                VzT(A.FZ, 0,0.02, 2.5,0.02, 3.6,0),
                VzT(A.ChestUp, 0,0, 1.2,0.08, 1.8,0.09, 2.5,0, 3.6,0),
                VzT(A.Sy, 0,0, 1.2,0.06, 1.8,0.07, 2.4,-0.03, 2.7,0, 3.6,0),
                VzT(A.HeadPitch, 0,0.06, 1.2,-0.2, 1.8,-0.22, 2.5,0.03, 3.6,0),
                VzT(A.EarPerk, 0,0, 1.3,0.6, 2,0.6, 2.5,0.2, 3.6,0),
                VzT(A.Tremble, 0,0, 1.3,0, 1.5,0.004, 1.9,0.004, 2.1,0, 3.6,0)); // — 가느다란 떪
            return VzFade(c, 0.15, 0.3);
        }
        // 3) 눈을 비비다 멍한 눈으로 주위를 휙 둘러봄.
        private static ActClip VzWakeBleary()
        {
            // "rub" at 0.7 falls where NK and FK reach 0.9. During their hold to 1.5, NY and FY
            // alternate between about 0.09 and 0.04 in 0.1 s steps. "wake" at 2.2 follows two
            // quick blinks, just before Lids reach 0.1 at 2.24.
            var c = VzOne("vale.sleep.wake.bleary", 3.4, VzEv("rub", 0.7, "wake", 2.2),
                VzT(A.Lids, 0,-1, 0.5,-1, 0.7,-0.5, ActEase.OutQuad, 1.6,-0.5,         // 뜸 유지
                    1.68,-1, ActEase.InQuad, 1.72,-1, 1.86,-0.1, ActEase.OutQuad, 2,-0.1, 2.07,-1, ActEase.InQuad, 2.1,-1, // 톡·톡
                    2.24,0.1, ActEase.OutQuad, 3.4,0),                                   // 멍한 눈으로 둘러봄
                VzT(A.Closed, 0,1, 0.8,0.3, 3.4,0),
                VzT(A.BrowAsym, 0,0, 0.8,0.35, 2.2,0.4, 2.8,0, 3.4,0),
                VzT(A.BrowKnit, 0,0, 0.8,0.3, 2.2,0.25, CF_SWING_T,0, 3.4,0),
                VzT(A.Smile, 0,0.5, 0.8,0.1, 2.4,0.1, 2.9,1.2, 3.4,1.05),
                VzT(A.Skew, 0,0, 0.8,-0.3, 2.3,-0.25, 2.7,0, 3.4,0),
                VzT(A.LookK, 0,0, 2.2,0, 2.3,0.6, 3,0.6, 3.4,0),
                VzT(A.LookX, 0,0, 2.2,0, 2.3,0.4, ActEase.OutCubic, 2.55,0.4, 2.65,-0.3, ActEase.OutCubic, 3.4,-0.1),
                VzT(A.NK, 0,0, 0.4,0, 0.65,0.9, 1.5,0.9, 1.75,0, 3.4,0),
                VzT(A.NH, 0,1, 1.75,1, 3.4,0),
                VzT(A.NY, 0,0.06, 0.75,0.06, 0.85,0.09, 0.95,0.04, 1.05,0.09, 1.15,0.04, 1.25,0.09, 1.35,0.04, 1.75,0.06, 3.4,0),
                VzT(A.NX, 0,0, 0.8,0.02, 1,-0.02, 1.2,0.02, 1.4,-0.02, 1.75,0, 3.4,0),
                VzT(A.NZ, 0,0.03, 1.75,0.03, 3.4,0),
                VzT(A.FK, 0,0, 0.45,0, 0.7,0.9, 1.5,0.9, 1.75,0, 3.4,0),
                VzT(A.FH, 0,1, 1.75,1, 3.4,0),
                VzT(A.FY, 0,0.06, 0.8,0.04, 0.9,0.09, 1,0.04, 1.1,0.09, 1.2,0.04, 1.3,0.09, 1.75,0.06, 3.4,0),
                VzT(A.FX, 0,0, 0.9,-0.02, 1.1,0.02, 1.3,-0.02, 1.75,0, 3.4,0),
                VzT(A.FZ, 0,0.03, 1.75,0.03, 3.4,0),
                VzT(A.HeadRoll, 0,0, 2.2,0, 2.35,0.15, CF_SWING_T,-0.1, 3,0.05, 3.4,0),
                VzT(A.HeadYaw, 0,0, 2.25,0, 2.4,0.2, CF_SWING_T,0.2, 2.75,-0.15, 3.1,-0.05, 3.4,0),
                VzT(A.HeadPitch, 0,0.06, 0.6,0.1, 1.6,0.06, 2.2,0, 3.4,0));
            return VzFade(c, 0.15, 0.3);
        }

        // ── 통증 (pain) ───────────────────────────────────────────────────

        // 1) 위축 — 짧게 몸을 움츠림. 걱정 속눈썹(Lids↓+BrowIn)으로 참음.
        private static ActClip VzPainWince()
        {
            // "ouch" at 0.05 lands on the peak key of Squeeze (1), Grit (0.9) and BrowKnit (1).
            // Pitch reaches -10 at 0.06, a much larger magnitude than the other tracks use.
            var c = VzOne("vale.pain.wince", 1.3, VzEv("ouch", 0.05),
                VzT(A.Squeeze, 0,0, 0.05,1, ActEase.OutQuad, 0.4,1, 0.75,0.3, 0.9,0, 1.3,0),
                VzT(A.Lower, 0,0, 0.6,0, 0.8,0.4, 1.3,0.3),
                VzT(A.Lids, 0,0, 0.8,-0.2, 1.3,-0.15),                                  // 가늘게
                VzT(A.Smile, 0,-0.3, 0.05,-0.6, 0.5,-0.55, 1.3,-0.35),                // 입꼬리 내려감
                VzT(A.Grit, 0,0, 0.05,0.9, 0.6,0.8, 1,0.4, 1.3,0.2),
                VzT(A.Open, 0,0, 0.05,0.3, 0.5,0.25, 0.9,0.1, 1.3,0),
                VzT(A.Square, 0,0, 0.05,0.5, 0.5,0.4, 0.9,0.1, 1.3,0),
                VzT(A.Wide, 0,0, 0.05,0.3, 0.6,0.25, 1,0.1, 1.3,0),
                VzT(A.BrowKnit, 0,0, 0.05,1, 0.8,0.8, 1.3,0.5),
                VzT(A.BrowIn, 0,0, 0.05,0.4, 0.9,0.55, 1.3,0.45),
                VzT(A.Tears, 0,0, 0.3,0.3, 1.3,0.25),                                    // 눈물 살짝
                VzT(A.Pitch, 0,0, 0.06,-10, ActEase.OutCubic, 0.35,-7, 1,-1, 1.3,0), // — 짧은 비척
                VzT(A.Sy, 0,0, 0.05,-0.08, 0.2,0.02, 0.4,-0.02, 0.7,0, 1.3,0),
                VzT(A.Sx, 0,0, 0.05,0.05, 0.2,-0.01, 0.4,0, 1.3,0),
                VzT(A.HeadPitch, 0,0, 0.06,0.12, 0.6,0.08, 1.3,0),
                VzT(A.EarL, 0,0, 0.05,0.6, 0.8,0.3, 1.3,0),
                VzT(A.EarR, 0,0, 0.05,0.6, 0.8,0.3, 1.3,0),
                VzT(A.ArmTuck, 0,0, 0.08,0.4, 0.8,0.3, 1.3,0),
                // — 아픈 순간 한 번 떨림
                VzT(A.Tremble, 0,0, 0.1,0.006, 0.7,0.002, 1,0, 1.3,0));
            return VzFade(c, 0.04, 0.2);
        }
        // 2) "오우!" — 'w' 모양 입, 한쪽 눈 질끈, 머리/목 뒤로 젖힘.
        private static ActClip VzPainOw()
        {
            // "ouch" at 0.04 lands on the peak of Open (0.55) and Square (0.8). Squeeze holds
            // until 0.35 and is gone by 0.45, which is when Wink rises to 0.95. Skew, BrowAsym and
            // HeadRoll stay one-sided until about 1.1 s, and Closed is held at -1 by a single key.
            var c = VzOne("vale.pain.ow", 1.4, VzEv("ouch", 0.04),
                VzT(A.Squeeze, 0,0, 0.05,0.9, 0.35,0.9, 0.45,0, 1.4,0),
                VzT(A.Wink, 0,0, 0.4,0, 0.45,0.95, 1,0.9, 1.3,0.3, 1.4,0), // 한 짝만 질끈
                VzT(A.Closed, 0,-1),
                VzT(A.Lower, 0,0, 0.45,0.4, 1,0.35, 1.4,0.1),
                VzT(A.Open, 0,0, 0.04,0.55, ActEase.OutQuad, 0.25,0.45, 0.42,0.08, 1.4,0),
                VzT(A.Square, 0,0, 0.04,0.8, 0.3,0.7, 0.45,0.2, 1.4,0),  // 'w' 모양
                VzT(A.Smile, 0,-0.2, 0.04,-0.5, 0.4,-0.5, 0.6,-0.45, 1.4,-0.3), // 입꼬리 내림
                VzT(A.Skew, 0,0, 0.45,0.3, 1.1,0.3, 1.4,0),               // 힘 준 쪽으로 기울임
                VzT(A.Wide, 0,0, 0.04,0.3, 0.35,0.25, 0.5,0, 1.4,0),
                VzT(A.BrowKnit, 0,0, 0.04,0.9, 1,0.7, 1.4,0.4),
                VzT(A.BrowIn, 0,0, 0.04,0.3, 0.5,0.6, 1.4,0.4),
                VzT(A.BrowAsym, 0,0, 0.45,-0.3, 1.1,-0.3, 1.4,0),
                VzT(A.Tears, 0,0, 0.3,0.35, 1.4,0.3),
                VzT(A.Up, 0,0, 0.05,0, 0.18,0.06, ActEase.OutQuad, 0.32,0, ActEase.InQuad, 1.4,0),
                VzT(A.Sy, 0,0, 0.04,-0.06, 0.16,0.05, 0.34,-0.05, 0.5,0, 1.4,0),
                VzT(A.NK, 0,0, 0.15,0.9, ActEase.OutQuad, 1.1,0.9, 1.35,0, 1.4,0),
                VzT(A.NH, 0,1, 1.35,1, 1.4,0),
                VzT(A.NY, 0,0.18, 0.6,0.2, 0.8,0.16, 1,0.2, 1.35,0.18, 1.4,0),
                VzT(A.NZ, 0,-0.05, 1.35,-0.05, 1.4,0),
                VzT(A.NX, 0,0.03, 1.35,0.03, 1.4,0),
                VzT(A.HeadPitch, 0,0, 0.05,0.15, 0.5,0.1, 1.4,0),
                VzT(A.HeadRoll, 0,0, 0.3,-0.12, 1.1,-0.1, 1.4,0),
                VzT(A.EarL, 0,0, 0.05,0.6, 1.4,0),
                VzT(A.EarR, 0,0, 0.05,0.6, 1.4,0));
            return VzFade(c, 0.04, 0.2);
        }
    }
}
