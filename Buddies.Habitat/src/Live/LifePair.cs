/*
 * Builds deterministic looks for a pair and for a single child. Each one seeds a LifeRng from a
 * hash of the ids and draws every parameter in a fixed sequence, so the same ids and hues always
 * give the same look. Each draw advances the generator, so reordering, adding or removing a draw
 * changes every value after it for existing ids. Colours come from the given hues through
 * LifePal.Lin.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Buddies.Habitat.Stage;

namespace Buddies.Habitat.Live
{
    // PairLook — everything the pair's life reads, derived from the two ids and their hues.
    sealed class PairLook
    {
        public ulong H;
        public float HueA, HueB, HueMid;
        public Vector4 CA, CB, CMid, CCore, CAccent;
        public int Family, SigilA, SigilB, Lattice;
        public float SigilSize, SpinDeg, SigilPhase;
        public int Rings;
        public readonly float[] RingSpeed = new float[3];
        public float RingTilt, RingDensity, RingLift;
        public float BeamHz, BeamW; public int BeamPulses;
        public int FlowN; public float FlowSpeed, FlowTwist;
        public float BraidTwist, BraidH, BraidRise, BraidSpin, Braid0; public int BraidN;
        public float BeatHz;
        public int SparkN;
        public byte[] DigitsA, DigitsB;

        public static PairLook Of(string seedA, int hueA, string seedB, int hueB)
        {
            var p = new PairLook();
            // Pair sorts its ids, so swapping seeds gives the same H and draws. HueA/HueB,
            // SigilA/SigilB and DigitsA/DigitsB still follow argument order.
            p.H = LifeHash.Pair(seedA, seedB);
            var r = new LifeRng(p.H);

            // MidHue takes the shorter arc, so hues 350 and 10 meet at 0, not 180.
            p.HueA = hueA; p.HueB = hueB; p.HueMid = LifePal.MidHue(hueA, hueB);
            p.CA = LifePal.Lin(hueA, 0.82f, 0.62f);
            p.CB = LifePal.Lin(hueB, 0.82f, 0.62f);
            p.CMid = LifePal.Lin(p.HueMid, 0.78f, 0.66f);
            // The core colour sits 60% of the way from the mid colour to white.
            p.CCore = Vector4.Lerp(p.CMid, new Vector4(1, 1, 1, 1), 0.6f);
            // The accent is a picked hue delta from the mid hue rather than a free hue, which
            // keeps it in a sibling relation to the pair.
            float[] deg = { 150f, 180f, 210f, -35f, 35f };
            p.CAccent = LifePal.Lin(p.HueMid + deg[r.I(deg.Length)], 0.72f, 0.62f);

            p.Family = r.I(LifePal.FAMILIES.Length);
            string q;
            // The sigils come from each seed alone, not from r, so they consume no draws; the name
            // out-parameter is discarded.
            p.SigilA = LifePal.OwnSigil(seedA, out q);
            p.SigilB = LifePal.OwnSigil(seedB, out q);
            p.Lattice = LifePal.Lattice(r.I(3));
            p.SigilSize = r.R(1.9f, 2.4f);
            p.SpinDeg = r.R(14f, 42f) * r.Sign();
            p.SigilPhase = r.R(0f, 360f);

            // Rings falls between 1 and 3.
            p.Rings = 1 + r.I(3);
            float dir = r.Sign();
            // All three speeds are drawn whatever Rings is, which keeps later draws stable. Even
            // rings spin one way and odd rings the other.
            for (int i = 0; i < 3; i++) p.RingSpeed[i] = r.R(0.05f, 0.16f) * ((i & 1) == 0 ? dir : -dir);
            p.RingTilt = r.R(-9f, 9f);
            p.RingDensity = r.R(3.2f, 5.2f);
            p.RingLift = r.R(0.85f, 1.15f);

            p.BeamHz = r.R(0.6f, 1.4f);
            // BeamPulses falls between 2 and 5.
            p.BeamPulses = 2 + r.I(4);
            p.BeamW = r.R(0.05f, 0.085f);

            // FlowN falls between 10 and 20.
            p.FlowN = 10 + r.I(11);
            p.FlowSpeed = r.R(0.35f, 0.7f);
            p.FlowTwist = r.R(1f, 2.5f);

            p.BraidTwist = r.R(1.6f, 3.6f);
            p.BraidH = r.R(2.4f, 3.6f);
            p.BraidRise = r.R(0.1f, 0.22f);
            p.BraidSpin = r.R(0.8f, 2f) * r.Sign();
            // BraidN falls between 20 and 36.
            p.BraidN = 20 + r.I(17);
            p.Braid0 = r.R(0.3f, 0.38f);

            p.BeatHz = r.R(1.05f, 1.6f);

            // SparkN falls between 8 and 16.
            p.SparkN = 8 + r.I(9);

            p.DigitsA = LifeHash.Digits(seedA);
            p.DigitsB = LifeHash.Digits(seedB);
            return p;
        }
    }

    // ChildLook — the child's look, composed from its own id and the hue and iris hue given.
    sealed class ChildLook
    {
        public string Seed;      // the child's id — the sigil and digits derive from it
        public ulong H;
        public byte[] Digits;
        public float Hue, IrisHue;
        public Vector4 C, CAccent, CCore, CEye;
        public int Sigil;
        public string SigilName;
        public float SpinDeg, SigilSize, SigilPhase;
        public float PulsePeriod;
        public bool DoubleBeat;
        public int Orbits;
        public float OrbitSpeed, OrbitTilt;
        public int Strands, ScanRings;
        public float Turns, HelixR;

        public static ChildLook Of(string seed, int hue, int irisHue)
        {
            var c = new ChildLook();
            // A null seed becomes empty, so hashing, digits and sigil all see the same string.
            c.Seed = seed ?? "";
            // The id hash is XORed with a constant before Fin, so the child stream differs from
            // the raw id hash.
            c.H = LifeHash.Fin(LifeHash.Of(c.Seed) ^ 7640891576956012809UL);
            var r = new LifeRng(c.H);
            c.Digits = LifeHash.Digits(c.Seed);

            c.Hue = hue; c.IrisHue = irisHue;
            c.C = LifePal.Lin(hue, 0.8f, 0.62f);
            c.CAccent = LifePal.Lin(irisHue, 0.78f, 0.62f);
            c.CCore = Vector4.Lerp(c.C, new Vector4(1, 1, 1, 1), 0.6f);
            c.CEye = LifePal.Lin(irisHue, 0.85f, 0.66f);

            // The sigil comes from the seed, not r, and its name is kept for display.
            c.Sigil = LifePal.OwnSigil(c.Seed, out c.SigilName);
            c.SpinDeg = r.R(16f, 40f) * r.Sign();
            c.SigilSize = r.R(1.9f, 2.3f);
            c.SigilPhase = r.R(0f, 360f);
            c.PulsePeriod = r.R(2.3f, 3.6f);
            // DoubleBeat is true on about 70% of ids.
            c.DoubleBeat = r.F() < 0.7f;

            // Orbits is 1 or 2, Strands below is 2 or 3, and ScanRings falls between 1 and 3.
            c.Orbits = 1 + r.I(2);
            c.OrbitSpeed = r.R(0.6f, 1.3f) * r.Sign();
            c.OrbitTilt = r.R(-28f, 28f);

            c.Strands = 2 + r.I(2);
            c.Turns = r.R(2f, 4.2f);
            c.HelixR = r.R(0.62f, 0.86f);

            c.ScanRings = 1 + r.I(3);
            return c;
        }
    }
}
