/*
 * Builds the buddies' attack, hurt, dig and bury animations as keyframe data. VerbAttack and
 * VerbHurt pass groups of variants to VerbGroup, and their key times run from 0 to 1. Each of the
 * six clip methods returns one ActClip, with key times in seconds within its length, plus named
 * events at set times. WdScoop derives eight paired tracks of a repeated scoop from a few numbers,
 * and the three dig clips join it with their own tracks. The bury clips write those same channels
 * out by hand. In every track call, the numbers after the channel are rising time/value pairs.
 */
using System;

namespace Buddies.Body.Kit
{
    // The buddies' original actions, authored one typed clip at a time.
    public static partial class Library
    {
        /// <summary>
        /// Builds three attack variants, "haa", "hyah" and "hnng". Each is a VerbOne with the same
        /// 1.25 value, and each of their lists starts at time 0 and ends at 1. Of the three, only
        /// "hyah" starts Smile high, at 1, and keeps it between 1.1 and 1.3, where the others dip
        /// it below zero. When editing, keep every list ending at 1.0 like its neighbours.
        /// </summary>
        private static void VerbAttack()
        {
            // In "haa", Grit rises to 0.80 by 0.12 and reaches 1 at 0.36, then is back to 0 by
            // 0.90. Open peaks at 0.85 at 0.38 and eases out through 0.90, so both channels crest
            // together near 0.37. Smile starts at 0.3 rather than 0, so the first frame is not
            // neutral.
            VerbGroup("attack", VerbOne("attack", "haa", 1.25,
                VerbSet(A.Grit,  0.000, 0, 0.120, 0.80, 0.300, 1, 0.36, 0, 0.90, 0.0, 1.0, 0),
                VerbSet(A.Open,  0.000, 0, 0.120, 0.15, 0.300, 0.2, 0.38, 0.85, 0.62, 0.75, 0.75, 0.2, 0.90, 0.05, 1.0, 0),
                VerbSet(A.Square, 0.0, 0, 0.300, 0.20, 0.38, 1, 0.62, 0.9, 0.75, 0.2, 1.0, 0),
                VerbSet(A.Wide,  0.000, 0, 0.300, 0.20, 0.38, 0.5, 0.62, 0.45, 0.75, 0.1, 1.0, 0),
                VerbSet(A.BrowIn, 0.000, 0, 0.12, -0.9, 0.38, -1, 0.75, -0.8, 1.0, -0.3),
                VerbAdd(A.BrowKnit, 0.000, 0, 0.12, 0.7, 0.75, 0.6, 1.0, 0),
                VerbSet(A.Lids,   0.000, 0, 0.120, -0.2, 0.300, -0.25, 0.38, 0.35, 0.62, 0.3, 0.80, 0.0, 1.0, 0),
                VerbAdd(A.Lower, 0.000, 0, 0.120, 0.4, 0.300, 0.4, 0.38, 0.0, 0.80, 0.2, 1.0, 0),
                VerbAdd(A.LidTilt, 0.000, 0, 0.12, 0.5, 0.75, 0.5, 1.0, 0),
                VerbSet(A.Smile, 0.000, 0.3, 0.120, -0.2, 0.38, 0.20, 0.75, 0.1, 1.0, 0.4)),
            VerbOne("attack", "hyah", 1.25, // Tooth flash.
                VerbSet(A.Teeth,  0.000, 0, 0.200, 0.40, 0.38, 1, 0.70, 0.8, 0.85, 0.0, 1.0, 0),
                VerbSet(A.Open,  0.000, 0, 0.200, 0.1, 0.38, 0.6, 0.70, 0.5, 0.85, 0.1, 1.0, 0),
                VerbSet(A.Wide,  0.000, 0, 0.38, 0.40, 0.70, 0.35, 0.85, 0, 1.00, 0),
                VerbSet(A.Smile,   0.000, 1, 0.200, 1.1, 0.38, 1.3, 0.70, 1.3, 1.0, 1.1),
                VerbAdd(A.LidTilt, 0.000, 0, 0.15, 0.6, 0.80, 0.5, 1.0, 0),
                VerbSet(A.BrowIn, 0.000, 0, 0.15, -0.7, 0.80, -0.6, 1.0, -0.2),
                VerbSet(A.Lids,  0.000, 0, 0.15, -0.25, 0.38, 0.3, 0.75, 0.2, 1.0, 0),
                VerbAdd(A.Shine, 0.000, 0, 0.38, 0.8, 0.80, 0.6, 1.0, 0)),
            VerbOne("attack", "hnng", 1.25,
                VerbSet(A.Grit,  0.000, 0, 0.120, 0.7, 0.38, 1, 0.60, 0.6, 0.80, 0.0, 1.0, 0),
                VerbSet(A.Open,  0.000, 0, 0.120, 0.12, 0.38, 0.3, 0.60, 0.2, 0.80, 0.0, 1.0, 0),
                VerbSet(A.Wide,  0.000, 0, 0.38, 0.30, 0.60, 0.2, 0.80, 0, 1.00, 0),
                VerbSet(A.Squeeze, 0.000, 0, 0.300, 0, 0.36, 1, 0.52, 1, 0.58, 0.0, 1.0, 0),
                VerbAdd(A.BrowKnit, 0.000, 0, 0.120, 0.9, 0.60, 0.8, 0.85, 0, 1.00, 0),
                VerbSet(A.BrowIn, 0.000, 0, 0.120, -0.8, 0.60, -0.9, 0.85, -0.5, 1.0, -0.3),
                VerbSet(A.Lids,  0.000, 0, 0.120, -0.3, 0.300, -0.3, 0.60, 0.2, 0.85, -0.1, 1.0, 0),
                VerbAdd(A.LidTilt, 0.000, 0, 0.60, 0.7, 0.85, 0.5, 1.0, 0),
                VerbSet(A.Smile, 0.000, 0.2, 0.120, -0.3, 0.38, -0.4, 0.60, -0.1, 0.85, 0.4, 1.0, 0.5),
                VerbAdd(A.Shake, 0.000, 0, 0.120, 0.2, 0.36, 0.3, 0.50, 0, 1.00, 0),
                VerbAdd(A.Sweat,   0.000, 0, 0.30, 0.5, 0.80, 0.4, 1.0, 0)));
        }

        /// <summary>
        /// Builds three hurt variants, "ow", "yelp" and "grit". They use VerbReflex rather than
        /// VerbOne, and each has the same 1.35 value. The reactions are front-loaded: "ow" reaches
        /// full Squeeze by 0.05, "yelp" has Lids at 0.6 by 0.06, and "grit" has BrowKnit at 1 by
        /// 0.06.
        /// </summary>
        private static void VerbHurt()
        {
            // In "ow", Squeeze holds at 1 from 0.05 to 0.50 and drops to 0 by 0.58. Smile already
            // sits at -0.3 at time 0. Round adds only a late blip, from 0 at 0.90 to 0.30 at 0.94
            // and back by 0.98. In "grit", Wink holds at 1 from 0.40 to 0.80 and is 0 by 0.90.
            // Closed is a single flat pair, -0.5 from 0 to 1, so it never changes.
            VerbGroup("hurt", VerbReflex("hurt", "ow", 1.35, // General hit.
                VerbSet(A.Squeeze, 0.000, 0, 0.050, 1, 0.50, 1, 0.58, 0, 1.00, 0),
                VerbSet(A.Open,  0.000, 0, 0.050, 0.2, 0.150, 0.45, 0.30, 0.3, 0.50, 0.2, 0.60, 0.1, 0.80, 0.05, 1.0, 0),
                VerbSet(A.Square, 0.0, 0, 0.10, 0.6, 0.30, 0.5, 0.50, 0.3, 0.65, 0, 1.0, 0),
                VerbSet(A.Wide,  0.000, 0, 0.120, 0.3, 0.30, 0.25, 0.50, 0.15, 0.65, 0.0, 1.0, 0),
                VerbSet(A.Grit,  0.000, 0, 0.250, 0, 0.35, 0.6, 0.50, 0.6, 0.60, 0, 1.0, 0),
                VerbSet(A.Smile, 0.000, -0.3, 0.080, -0.85, 0.50, -0.6, 0.80, -0.45, 1.0, -0.35),
                VerbSet(A.BrowIn, 0.000, 0, 0.060, 0.8, 0.60, 0.75, 0.90, 0.55, 1.0, 0.4),
                VerbAdd(A.BrowKnit, 0.000, 0, 0.060, 0.8, 0.50, 0.7, 0.70, 0.3, 1.0, 0),
                VerbSet(A.Lids,  0.000, 0, 0.500, -0.3, 0.60, -0.3, 0.85, -0.25, 1.0, -0.1),
                VerbAdd(A.Lower,  0.000, 0, 0.55, 0.5, 0.75, 0.4, 0.90, 0.2, 1.0, 0),
                VerbAdd(A.LidTilt, 0.000, 0, 0.55, -0.4, 0.90, -0.4, 1.0, 0),
                VerbAdd(A.Tears,   0.000, 0, 0.50, 0.1, 0.65, 0.40, 0.90, 0.38, 1.0, 0),
                VerbAdd(A.Round,   0.0, 0, 0.90, 0, 0.94, 0.30, 0.98, 0, 1.00, 0)),
            VerbReflex("hurt", "yelp", 1.35, // high pitch ouch
                VerbSet(A.Open,  0.000, 0, 0.04, 0.2, 0.10, 0.5, 0.22, 0.2, 0.30, 0.15, 0.60, 0.18, 0.80, 0.08, 1.0, 0),
                VerbSet(A.Round, 0.0, 0, 0.100, 0.4, 0.220, 0.1, 1.0, 0),
                VerbSet(A.Lids,  0.000, 0, 0.060, 0.6, 0.160, 0.6, 0.22, -0.3, 1.0, -0.2),
                VerbSet(A.Squeeze, 0.0, 0, 0.200, 0, 0.26, 1, 0.70, 1, 0.78, 0.0, 1.0, 0),
                VerbSet(A.Wobble, 0.0, 0, 0.22, 0.3, 0.30, 0.6, 0.80, 0.6, 1.00, 0.3),
                VerbSet(A.Smile, 0.000, -0.2, 0.060, -0.4, 0.30, -0.8, 0.80, -0.75, 1.0, -0.5),
                VerbSet(A.BrowIn, 0.000, 0, 0.060, 0.6, 0.30, 1.0, 0.80, 0.9, 1.0, 0.45),
                VerbAdd(A.BrowUp, 0.000, 0, 0.060, 0.6, 0.20, 0.2, 1.0, 0),
                VerbAdd(A.Pupil, 0.000, 0, 0.060, -0.5, 0.200, -0.3, 0.30, 0.0, 1.0, 0),
                VerbAdd(A.Tears,   0.000, 0, 0.30, 0.3, 0.50, 0.65, 0.85, 0.60, 1.0, 0)),
            VerbReflex("hurt", "grit", 1.35, // Through clenched teeth.
                VerbSet(A.Squeeze, 0.000, 0, 0.060, 1, 0.40, 1, 0.48, 0, 1.00, 0),
                VerbSet(A.Grit,  0.000, 0, 0.060, 1, 0.550, 1, 0.70, 0.4, 0.85, 0, 1.0, 0),
                VerbSet(A.Open,  0.000, 0, 0.060, 0.2, 0.550, 0.2, 0.70, 0.12, 0.85, 0.12, 0.95, 0, 1.0, 0),
                VerbSet(A.Wide,  0.000, 0, 0.060, 0.25, 0.550, 0.25, 0.70, 0.05, 1.0, 0),
                VerbSet(A.Wobble, 0.0, 0, 0.70, 0, 0.80, 0.5, 0.92, 0.4, 1.00, 0.1),
                VerbAdd(A.BrowKnit, 0.000, 0, 0.060, 1, 0.550, 0.9, 0.80, 0.4, 1.0, 0),
                VerbSet(A.BrowIn, 0.000, 0, 0.060, 0.4, 0.550, 0.5, 0.80, 0.6, 1.0, 0.4),
                VerbSet(A.Wink,   0.000, 0, 0.40, 1.0, 0.800, 1d, 0.90, 0, 1.00, 0),
                VerbSet(A.Closed, 0.000, -0.5, 1, -0.5),
                VerbAdd(A.Lower,  0.000, 0, 0.45, 0.5, 0.85, 0.4, 1.0, 0),
                VerbSet(A.Lids,  0.000, 0, 0.45, -0.2, 0.85, -0.2, 1.0, 0),
                VerbSet(A.Smile, 0.000, -0.3, 0.060, -0.6, 0.70, -0.55, 0.85, -0.4, 1.0, -0.3),
                VerbAdd(A.Sweat, 0.000, 0, 0.2, 0.7, 0.9, 0.6, 1.0, 0)));
        }

        // Both front paws held at depth `z`, scooping between `lo` and `hi`
        // every `dt` seconds from `tIn` to `tOut`, then released. `together`
        // scoops both paws in step; otherwise they alternate.
        private static ActTrack[] WdScoop(double dur, double tIn, double tOut, double z, double lo, double hi, double dt, bool together)
        {
            // tz is the release time: a quarter second after tOut, capped 0.05 before dur so it
            // stays ahead of the final key at dur. For WdDigPaws it is min(2.45, 2.15) = 2.15, and
            // for WdDigEager it is min(2.15, 1.95) = 1.95. Callers must keep tOut below dur -
            // 0.05, so that tz still follows tOut and the keys keep rising.
            double tz = Math.Min(dur - 0.05, tOut + 0.25);
            // mid is where both Y tracks rest before tIn and return at tz, so the scoop starts and
            // ends centred. For lo -0.32 and hi -0.08 it is -0.20.
            double mid = (lo + hi) * 0.5;
            // n counts how many dt steps fit between the first scoop key at tIn + 0.05 and tOut,
            // plus one for that first key. For WdDigPaws, (1.9 - 0.4 - 0.05) / 0.18 = 8.06, which
            // floors to 8, so n = 9 and the last key lands at 0.45 + 8 × 0.18 = 1.89, just inside
            // tOut. For WdDigEager, 1.35 / 0.10 = 13.5, so n = 14. Max(2) keeps at least a lo/hi
            // pair even when the window is shorter than dt or negative.
            int n = Math.Max(2, (int)Math.Floor((tOut - tIn - 0.05) / dt) + 1);
            // NK and FK ramp from 0 to 1 by tIn, hold to tOut and return to 0 at tz. The Z pair
            // holds at z and the X pair at -0.04 until tz, then both reach 0 at dur. The Y pair
            // sits at mid, runs the VzW scoop and returns to mid at tz. When together is false, FY
            // gets lo and hi swapped, so the two Y tracks start on opposite ends and move in
            // alternation.
            return new ActTrack[]
            {
                VzT(A.NK, 0, 0, tIn, 1, tOut, 1, tz, 0, dur, 0),
                VzT(A.FK, 0, 0, tIn, 1, tOut, 1, tz, 0, dur, 0),
                VzT(A.NZ, 0, z, tz, z, dur, 0),
                VzT(A.FZ, 0, z, tz, z, dur, 0),
                VzT(A.NX, 0, -0.04, tz, -0.04, dur, 0),
                VzT(A.FX, 0, -0.04, tz, -0.04, dur, 0),
                VzT(A.NY, 0, mid, tIn, mid, VzW(tIn + 0.05, dt, n, lo, hi), tz, mid, dur, 0),
                VzT(A.FY, 0, mid, tIn, mid, VzW(tIn + 0.05, dt, n, together ? lo : hi, together ? hi : lo), tz, mid, dur, 0)
            };
        }

        // Both front paws held at (x, y, z) with weight `k` between `tIn` and
        // `tOut`, released by `tz`.
        private static ActTrack[] WdArms(double dur, double tIn, double tOut, double tz, double k, double x, double y, double z)
        {
            // Uses the same eight-channel layout as WdScoop, but with no scoop. NK and FK ramp to
            // k by tIn, hold to tOut and fall to 0 at tz, while the X, Y and Z pairs hold fixed
            // values until tz and reach 0 at dur. Here tz is passed in rather than derived, so the
            // caller must keep tIn < tOut < tz < dur for the keys to rise.
            return new ActTrack[]
            {
                VzT(A.NK, 0, 0, tIn, k, tOut, k, tz, 0, dur, 0),
                VzT(A.FK, 0, 0, tIn, k, tOut, k, tz, 0, dur, 0),
                VzT(A.NX, 0, x, tz, x, dur, 0),
                VzT(A.FX, 0, x, tz, x, dur, 0),
                VzT(A.NY, 0, y, tz, y, dur, 0),
                VzT(A.FY, 0, y, tz, y, dur, 0),
                VzT(A.NZ, 0, z, tz, z, dur, 0),
                VzT(A.FZ, 0, z, tz, z, dur, 0)
            };
        }

        // "scuffle the opening" (~2.5s): a low crouch at the spot, body pitched
        // forward, head aimed at the target, the front paws scooping it out.
        private static ActClip WdDigPaws()
        {
            // The "dig" event at 0.45 coincides with the first scoop key (tIn 0.4 + 0.05). "found"
            // at 2.05 falls after scooping ends at 1.9 and before release at 2.15, the stretch
            // where Shine and Pupil rise and Smile peaks at 1.35. The body tracks hold from 0.35
            // to 1.95, which wraps the scoop's 0.4 to 1.9 window. The scoop alternates, with nine
            // keys 0.18 s apart between -0.32 and -0.08.
            return VzOne("wilds.dig.paws", 2.5, VzEv(
                    "dig", 0.45, "found", 2.05),
                AX.Join(
                    AX.Tr(
                        VzT(A.Crouch, 0, 0, 0.35, 0.38, 1.95, 0.38, 2.25, 0.04, 2.5, 0),
                        VzT(A.Pitch,  0, 0, 0.35, 14,  1.95, 14,   2.2,  -2,   2.5, 0),
                        VzT(A.Lean,   0, 0, 0.35, 0.10, 1.95, 0.10, 2.25, 0,  2.5, 0),
                        VzT(A.HeadPitch, 0, 0, 0.35, 0.30, 1.95, 0.30, 2.15, -0.12, 2.5, 0),
                        VzT(A.EarPerk, 0, 0, 0.35, 0.45, 1.95, 0.45, 2.1, 0.85, 2.5, 0),
                        VzT(A.TailWag, 0, 0, 0.30, 1.8, 2.0, 1.8, 2.4, 0, 2.5, 0),
                        VzT(A.TailRate, 0, 0, 0.30, 7, 2.0, 7, 2.4, 0, 2.5, 0),
                        VzT(A.Smile,  0, 1, 0.35, 0.9, 1.95, 0.9, 2.15, 1.35, 2.5, 1.2),
                        VzT(A.Tongue, 0, 0, 0.45, 0.40, 1.85, 0.40, 2.05, 0),
                        VzT(A.BrowKnit, 0, 0, 0.45, 0.25, 1.85, 0.25, 2.05, 0),
                        VzT(A.Lids, 0, 0, 0.40, -0.1, 1.95, -0.1, 2.15, 0.3, 2.5, 0.1),
                        VzT(A.LookY,  0, 0, 0.35, 0.7, 1.95, 0.7, 2.15, 0),
                        VzT(A.LookK, 0, 0, 0.35, 0.7, 1.95, 0.7, 2.25, 0),
                        VzT(A.Shine, 0, 0, 1.95, 0, 2.15, 0.65, 2.5, 0.35),
                        VzT(A.Pupil, 0, 0, 1.95, 0, 2.15, 0.35, 2.5, 0.15)
                    ),
                    WdScoop(2.5, 0.4,  1.9, 0.34, -0.32, -0.08, 0.18, false)
                ));
        }

        // "snuffle after it" (~2.4s): he drops his nose well in, working low
        // and inspecting side to side, then both-paw scoops fling the dirt clear.
        private static ActClip WdDigNose()
        {
            // Runs in two phases. First, HeadPitch takes a VzW whose arguments follow the same
            // start, step, count, low, high order WdScoop uses: six keys 0.09 s apart from 0.35,
            // between 0.42 and 0.32. HeadYaw swings to 0.15 at 0.5 and to -0.15 at 0.7. The scoop
            // only starts at tIn 1.0, matching the "dig" event, with together true so both Y
            // tracks move in step. Release comes at min(2.35, 2.10) = 2.10.
            return VzOne("wilds.dig.nose", 2.4, VzEv(
                    "sniff", 0.30, "dig", 1.0),
                AX.Join(
                    AX.Tr(
                        VzT(A.Crouch,    0, 0, 0.30, 0.30, 1.9,  0.42, 2.2, 0,    2.4, 0),
                        VzT(A.Pitch,     0, 0, 0.30, 16, 1.9,  16,  2.2, 0,    2.4, 0),
                        VzT(A.HeadPitch, 0, 0, 0.25, 0.38, VzW(0.35, 0.09, 6, 0.42, 0.32), 0.90, 0.36, 1.9, 0.30, 2.15, -0.08, 2.4, 0),
                        VzT(A.HeadYaw,   0, 0, 0.30, 0, 0.5, 0.15, 0.7, -0.15, 0.9, 0, 2.4, 0),
                        VzT(A.EarPerk,   0, 0, 0.30, 0.6, 1.9, 0.5, 2.4, 0),
                        VzT(A.TailWag,   0, 0, 0.30, 1.2, 1.9, 2.2, 2.3, 0, 2.4, 0),
                        VzT(A.TailRate,  0, 0, 0.30, 5, 1.9, 9, 2.3, 0, 2.4, 0),
                        VzT(A.Smile,     0, 1, 0.30, 0.95, 1.9, 1.05, 2.2, 1.3, 2.4, 1.15),
                        VzT(A.Round,     0, 0, 0.30, 0.25, 0.9, 0.25, 1.05, 0),
                        VzT(A.Lids,      0, 0, 0.30, -0.2, 0.9, -0.2, 1.1, 0.05, 2.4, 0.05),
                        VzT(A.LookY,     0, 0, 0.30, 0.8, 1.9, 0.7, 2.15, 0),
                        VzT(A.LookK,     0, 0, 0.30, 0.75, 1.9, 0.75, 2.2, 0),
                        VzT(A.BrowKnit,  0, 0, 0.9, 0.1, 1.0, 0.25, 1.8, 0.25, 2.0, 0),
                        VzT(A.Shine, 0, 0, 1.9, 0, 2.15, 0.5, 2.4, 0.3)
                    ),
                    WdScoop(2.4, 1.0,  1.85, 0.30, -0.30, -0.10, 0.16, true)
                ));
        }

        // "go at it" (~2.2s): he dips at the spot, wags wide and bright, then
        // runs a rapid ground pour, the paws a fast scoop at the dirt.
        private static ActClip WdDigEager()
        {
            // The fastest dig: the scoop uses dt 0.10, giving 14 keys from 0.35 to 1.65, and
            // releases at 1.95. Roll rocks between 4 and -4 over twelve keys 0.12 s apart from
            // 0.35, and reaches 0 at 1.8, the same time as the "found" event. Smile has no track
            // of its own here; PlGrin(2.2, 0.2) is joined in instead. TailWag's level comes from
            // CF_SWING_T.
            return VzOne("wilds.dig.eager", 2.2, VzEv(
                    "dig", 0.30, "found", 1.8),
                AX.Join(
                    AX.Tr(
                        VzT(A.Crouch,    0, 0, 0.25, 0.35, 1.75, 0.35, 2.0, 0,    2.2, 0),
                        VzT(A.Pitch,     0, 0, 0.25, 12, 1.75, 12,  2.0, 0,    2.2, 0),
                        VzT(A.Roll,      0, 0, 0.30, 0, VzW(0.35, 0.12, 12, 4, -4), 1.8, 0.0, 2.2, 0),
                        VzT(A.HeadPitch, 0, 0, 0.25, 0.25, 1.75, 0.25, 2.0, -0.10, 2.2, 0),
                        VzT(A.TailWag,   0, 0, 0.20, CF_SWING_T, 1.9, CF_SWING_T, 2.15, 0, 2.2, 0),
                        VzT(A.TailRate,  0, 0, 0.20, 10, 1.9, 10, 2.15, 0, 2.2, 0),
                        VzT(A.EarPerk,   0, 0, 0.25, 0.7, 1.9, 0.8, 2.2, 0),
                        VzT(A.LookY,     0, 0, 0.25, 0.6, 1.75, 0.6, 2.0, 0),
                        VzT(A.LookK,     0, 0, 0.25, 0.6, 1.75, 0.6, 2.05, 0)
                    ),
                    PlGrin(2.2, 0.2),
                    WdScoop(2.2, 0.30, 1.7,  0.32, -0.34, -0.06, 0.10, false)
                ));
        }

        // A pat over the finished hole, front paws pressing the top down twice.
        private static ActClip WdBuryPat()
        {
            // Skips WdScoop, so the channel tracks can carry two presses. NY and FY run a five-key
            // VzW from 0.35 with swapped lo/hi, so they alternate, and it finishes before "place"
            // at 1.1. A single reach follows at 1.50: Z goes from 0.30 to 0.14 and X from -0.04 to
            // 0.12, both back by 1.7. Y then drops to -0.34 exactly at 1.85 and 2.1, the two "pat"
            // times. NK and FK hold 1 until 2.15, so the release comes after the second pat.
            return VzOne("wilds.bury.pat", 2.5, VzEv(
                    "dig", 0.35, "place", 1.1, "pat", 1.85, "pat", 2.1),
                AX.Join(
                    AX.Tr(
                        VzT(A.Crouch,    0, 0, 0.30, 0.38, 2.15, 0.38, 2.4, 0, 2.5, 0),
                        VzT(A.Pitch,     0, 0, 0.30, 13, 2.15, 13, 2.4, 0, 2.5, 0),
                        VzT(A.HeadPitch, 0, 0, 0.30, 0.30, 2.1, 0.30, 2.25, 0.42, 2.35, 0.20, 2.5, 0),
                        VzT(A.NK,        0, 0, 0.3, 1, 2.15, 1, 2.4, 0, 2.5, 0),
                        VzT(A.FK,        0, 0, 0.3, 1, 2.15, 1, 2.4, 0, 2.5, 0),
                        VzT(A.NZ,        0, 0.30, 1.25, 0.30, 1.50, 0.14, 1.7, 0.30, 2.4, 0.30, 2.5, 0),
                        VzT(A.FZ,        0, 0.30, 1.25, 0.30, 1.50, 0.14, 1.7, 0.30, 2.4, 0.30, 2.5, 0),
                        VzT(A.NX,        0, -0.04, 1.25, -0.04, 1.50, 0.12, 1.7, -0.04, 2.4, -0.04, 2.5, 0),
                        VzT(A.FX,        0, -0.04, 1.25, -0.04, 1.50, 0.12, 1.7, -0.04, 2.4, -0.04, 2.5, 0),
                        VzT(A.NY,        0, -0.20, VzW(0.35, 0.16, 5, -0.32, -0.10), 1.1, -0.30, 1.3, -0.30, 1.5, -0.24, 1.75, -0.18, 1.85, -0.34, 1.95, -0.18, 2.1, -0.34, 2.2, -0.18, 2.4, -0.20, 2.5, 0),
                        VzT(A.FY,        0, -0.20, VzW(0.35, 0.16, 5, -0.10, -0.32), 1.1, -0.30, 1.3, -0.30, 1.5, -0.24, 1.75, -0.18, 1.85, -0.34, 1.95, -0.18, 2.1, -0.34, 2.2, -0.18, 2.4, -0.20, 2.5, 0),
                        VzT(A.TailWag,   0, 0, 0.30, 1.2, 2.2, 1.6, 2.45, 0, 2.5, 0),
                        VzT(A.TailRate,  0, 0, 0.30, 5, 2.2, 6, 2.45, 0, 2.5, 0),
                        VzT(A.Smile,     0, 1, 0.30, 0.95, 1.8, 1d, 2.25, 1.3, 2.5, 1.25),
                        VzT(A.Tongue,    0, 0, 0.4, 0.35, 1.2, 0.35, 1.35, 0),
                        VzT(A.BrowKnit,  0, 0, 0.4, 0.20, 1.3, 0.20, 1.50, 0),
                        VzT(A.LookY,     0, 0, 0.3, 0.75, 2.2, 0.75, 2.4, 0.1),
                        VzT(A.LookK,     0, 0, 0.3, 0.75, 2.25, 0.75, 2.5, 0.2),
                        VzT(A.Lids,      0, 0, 2.15, 0, 2.3, -0.35, 2.5, -0.2),
                        VzT(A.Closed,    0, -0.4)
                    )
                ));
        }

        // A smug settled cat-like tuck over the covered hole: the paws pat the
        // dirt, swing out and back, and the eyes close.
        private static ActClip WdBuryTuck()
        {
            // NY and FY alternate through a four-key VzW from 0.4 with steps of 0.2, then settle
            // at -0.34 around the "place" event at 1.2. From 1.65, the X pair swings through three
            // keys 0.12 apart, with FX getting the swapped values, and stays at -0.06 through the
            // "pat" at 2.0. Squash pulses to 0.06 at 2.1, just after that pat. Closed holds at 1
            // by one pair. Blush is the only track here built with VzP instead of VzT.
            return VzOne("wilds.bury.tuck", 2.5, VzEv(
                    "dig", 0.30, "place", 1.2, "pat", 2d),
                AX.Join(
                    AX.Tr(
                        VzT(A.Crouch,    0, 0, 0.35, 0.42, 2.1,  0.42, 2.4, 0, 2.5, 0),
                        VzT(A.Pitch,     0, 0, 0.35, 15, 2.1,  15, 2.4, 0, 2.5, 0),
                        VzT(A.Lean,      0, 0, 0.35, 0.08, 2.1, 0.08, 2.4, 0, 2.5, 0),
                        VzT(A.Squash,    0, 0, 2d, 0, 2.1, 0.06, 2.25, 0, 2.5, 0),
                        VzT(A.HeadPitch, 0, 0, 0.35, 0.32, 2.1, 0.32, 2.35, 0, 2.5, 0),
                        VzT(A.HeadTilt,  0, 0, 1d, 0, 1.3, 0.12, 2d, 0.12, 2.3, 0, 2.5, 0),
                        VzT(A.NK,        0, 0, 0.35, 1, 2.1,  1, 2.4, 0, 2.5, 0),
                        VzT(A.FK,        0, 0, 0.35, 1, 2.1,  1, 2.4, 0, 2.5, 0),
                        VzT(A.NZ,        0, 0.32, 2.4, 0.32, 2.5, 0),
                        VzT(A.FZ,        0, 0.32, 2.4, 0.32, 2.5, 0),
                        VzT(A.NY,        0, -0.22, VzW(0.4, 0.2, 4, -0.3, -0.12), 1.2, -0.34, 1.5, -0.34, 1.6, -0.26, 2d, -0.26, 2.4, -0.22, 2.5, 0),
                        VzT(A.FY,        0, -0.22, VzW(0.4, 0.2, 4, -0.12, -0.3), 1.2, -0.34, 1.5, -0.34, 1.6, -0.26, 2d, -0.26, 2.4, -0.22, 2.5, 0),
                        VzT(A.NX,        0, -0.06, 1.6, -0.06, VzW(1.65, 0.12, 3, 0.10, -0.06), 2.4, -0.06, 2.5, 0),
                        VzT(A.FX,        0, -0.06, 1.6, -0.06, VzW(1.65, 0.12, 3, -0.06, 0.10), 2.4, -0.06, 2.5, 0),
                        VzT(A.Smile,     0, 1, 0.35, 1d, 2d,  1.05, 2.2, 1.3, 2.5, 1.2),
                        VzT(A.Cat,       0, 0, 0.4, 0.30, 2d,  0.30, 2.3, 0.4, 2.5, 0.2),
                        VzT(A.Lids,      0, 0, 0.35, -0.15, 2d, -0.15, 2.2, -0.45, 2.5, -0.20),
                        VzT(A.Closed,    0, 1),
                        VzT(A.LookY,     0, 0, 0.35, 0.75, 2.1, 0.75, 2.4, 0),
                        VzT(A.LookK,     0, 0, 0.35, 0.75, 2.1, 0.75, 2.45, 0),
                        VzP(A.Blush,     0, 0, 2d, 0, 2.2, 0.3, 2.5, 0)
                    )
                ));
        }

        // A proud finish: a pat to the buried hole, then the chest rolls up,
        // the head looks about and the tail wags.
        private static ActClip WdBuryProud()
        {
            // The single pat presses Y to -0.34 at 1.2 and lifts it back to -0.18 by the "pat"
            // event at 1.3. NK and FK drop from 1 at 1.45 to 0 at 1.7, the "proud" time. Crouch
            // and Pitch then overshoot past zero, to -0.05 and -4 at 1.75, before settling at 0 by
            // 2.2, while ChestUp peaks at 0.16. TailWag and TailRate stay at 0 until 1.5, so the
            // tail moves only in the finish.
            return VzOne("wilds.bury.proud", 2.4, VzEv(
                    "dig", 0.30, "pat", 1.3, "proud", 1.7),
                AX.Join(
                    AX.Tr(
                        VzT(A.Crouch,    0, 0, 0.30, 0.36, 1.45, 0.36, 1.75, -0.05, 2.2, 0, 2.4, 0),
                        VzT(A.Pitch,     0, 0, 0.30, 12, 1.45, 12, 1.75, -4, 2.2, 0, 2.4, 0),
                        VzT(A.ChestUp,   0, 0, 1.45, 0, 1.75, 0.16, 2.1, 0.14, 2.4, 0),
                        VzT(A.HeadPitch, 0, 0, 0.30, 0.30, 1.45, 0.30, 1.75, -0.12, 2.2, -0.05, 2.4, 0),
                        VzT(A.HeadYaw,   0, 0, 1.75, 0, 1.95, 0.4, 2.15, -0.3, 2.4, 0),
                        VzT(A.NK,        0, 0, 0.30, 1, 1.45, 1, 1.7, 0, 2.4, 0),
                        VzT(A.FK,        0, 0, 0.30, 1, 1.45, 1, 1.7, 0, 2.4, 0),
                        VzT(A.NZ,        0, 0.30, 1.7, 0.30, 2.4, 0),
                        VzT(A.FZ,        0, 0.30, 1.7, 0.30, 2.4, 0),
                        VzT(A.NY,        0, -0.20, VzW(0.35, 0.16, 4, -0.32, -0.10), 1d, -0.30, 1.1, -0.18, 1.2, -0.34, 1.3, -0.18, 1.45, -0.20, 1.7, -0.20, 2.4, 0),
                        VzT(A.FY,        0, -0.20, VzW(0.35, 0.16, 4, -0.10, -0.32), 1d, -0.30, 1.1, -0.18, 1.2, -0.34, 1.3, -0.18, 1.45, -0.20, 1.7, -0.20, 2.4, 0),
                        VzT(A.TailWag,   0, 0, 1.5, 0, 1.75, 2.4, 2.3, 2, 2.4, 0),
                        VzT(A.TailRate,  0, 0, 1.5, 0, 1.75, 8, 2.3, 8, 2.4, 0),
                        VzT(A.Smile,     0, 1, 0.30, 0.95, 1.45, 1d, 1.75, 1.4, 2.4, 1.3),
                        VzT(A.BrowUp,    0, 0, 1.45, 0, 1.75, 0.4, 2.4, 0.25),
                        VzT(A.Shine,     0, 0, 1.45, 0, 1.75, 0.65, 2.4, 0.4),
                        VzT(A.Lids,      0, 0, 1.45, 0, 1.75, 0.2, 2.4, 0.1),
                        VzT(A.LookY,     0, 0, 0.30, 0.7, 1.45, 0.7, 1.7, 0),
                        VzT(A.LookK,     0, 0, 0.30, 0.7, 1.45, 0.7, 1.75, 0),
                        VzT(A.Tongue,    0, 0, 0.35, 0.3, 1d, 0.3, 1.15, 0)
                    )
                ));
        }
    }
}
