/*
 * Holds one frame's values in slots laid out by the ExprVerbs CH and FX tables, plus an Any flag
 * that gates export through ToVerbCh.
 */
using System;
using System.Collections.Generic;

namespace Buddies.Habitat.Live
{
    // One frame of expression channels + effect channels.
    public sealed class ExprFrame
    {
        public readonly double[] Ch = new double[ExprVerbs.NCH];
        public readonly double[] Fx = new double[ExprVerbs.NFX];
        public bool Any;

        public void Clear()
        {
            Array.Clear(Ch, 0, Ch.Length);
            Array.Clear(Fx, 0, Fx.Length);
            Any = false;
        }
        /// <summary>
        /// Checks channel names before effect names, using exact-case comparison; an unknown name
        /// throws rather than returning 0.
        /// </summary>
        public double Get(string key)
        {
            for (int i = 0; i < ExprVerbs.NCH; i++)
                if (string.Equals(ExprVerbs.CH[i], key)) return Ch[i];
            for (int i = 0; i < ExprVerbs.NFX; i++)
                if (string.Equals(ExprVerbs.FX[i], key)) return Fx[i];
            throw new ArgumentException("ExprFrame has no channel '" + key + "'");
        }
        // fill a channel dict; only nonzero channels appear
        public void ToVerbCh(Dictionary<string, double> d)
        {
            // Clearing comes before the Any check, so an inactive frame yields an empty
            // dictionary; effect slots are never written.
            d.Clear();
            if (!Any) return;
            for (int i = 0; i < ExprVerbs.NCH; i++)
                if (Ch[i] != 0) d[ExprVerbs.CH[i]] = Ch[i];
        }
    }
}
