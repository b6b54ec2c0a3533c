using System;
using System.Globalization;

namespace Buddies.Evolution.Organism {
  /// <summary>The one crossing between doubles and the 2^30 fixed-point domain.</summary>
  public static class ExactBoundary {
    const double TWO30 = 1073741824.0;
    const double LIMIT = 4294967296.0;          // 2^32
    const long EXACT = 9007199254740992L;       // 2^53

    public static long FromDouble(double x) {
      if (double.IsNaN(x) || double.IsInfinity(x) || x >= LIMIT || x <= -LIMIT) {
        throw new ArgumentOutOfRangeException("x", "ExactBoundary.FromDouble: " + x.ToString("R", CultureInfo.InvariantCulture));
      }
      // Floor rounds toward negative infinity, so 1.5 gives 1610612736 and a tiny negative value
      // gives -1, not 0.
      return (long)Math.Floor(x * TWO30);
    }

    public static double ToDouble(long q) {
      return q / TWO30;
    }

    public static double Ratio(long num, long den) {
      // Below 2^53 every integer is exact as a double, so these casts lose nothing.
      if (num >= EXACT || num <= -EXACT || den >= EXACT || den <= -EXACT || den == 0) {
        throw new ArgumentOutOfRangeException("num", "ExactBoundary.Ratio outside the exact range");
      }
      return (double)num / (double)den;
    }
  }
}
