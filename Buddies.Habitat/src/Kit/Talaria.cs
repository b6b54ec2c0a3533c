/*
 * Two plain data holders with public fields and no behaviour. FrontierGiant carries a name,
 * integer kind, shape and triangle counts, a glow string and many float sizes and positions.
 * FrontierFlora carries the same identifying fields with a smaller set of radius, height and lift
 * values.
 */
using System;
using UnityEngine;

namespace Buddies.Habitat.Kit
{
    public sealed class FrontierGiant
    {
        public string Name = "";
        public int Kind;
        public int Shape;
        public int LitTris;
        public int GlowTris;
        public string Glow = "";
        public float W, H, D;
        public float X0, X1, Y0, Z0b, Z1b;
        public float Trunk, Canopy;
        public float Z0, Z1;
        public float MouthX, MouthZ;
        public float DenX, DenZ, DenR, RoofY;
        public float FootDx, FootR;
        public float Span;
        public float GapH;
        public float Natural;
    }

    public sealed class FrontierFlora
    {
        public string Name = "";
        public int Kind;
        public int Shape;
        public int LitTris;
        public int GlowTris;
        public string Glow = "";
        public float R, H, Y0;
        public float Lift;
        public float Natural;
    }
}
