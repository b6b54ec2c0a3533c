using System;
using UnityEngine;

namespace Buddies.Evolution.View.Stage
{
    // three.js-style numeric helpers for the stage renderer: JS rounding
    // and toFixed text (via JsNum), truncation, JS remainder and the
    // string-to-unit-float hash.
    public static class ThreeJs
    {
        // Round to the nearest integer per JS Math.round's convention.
        public static double Round(double v) => Buddies.Evolution.Organism.JsNum.MathRound(v);
        // Fixed-point text per JS toFixed(d).
        public static string Fixed(double v, int d) => Buddies.Evolution.Organism.JsNum.ToFixed(v, d);
        // Truncate toward zero, 0 for NaN/Infinity. Round() would differ
        // here (e.g. -89.7 truncates to -89 but rounds to -90).
        public static int Or0(double v)
        {
            // Gives 0 instead of the undefined cast result for NaN or infinite input.
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
            return (int)Math.Truncate(v);
        }
        // JS %: sign of the dividend, fmod semantics.
        public static double Mod(double a, double b) => a % b;
        // String -> 0..1 double.
        public static double H(string s) => Buddies.Habitat.Kit.ValeMath.H01(s);
    }
}
