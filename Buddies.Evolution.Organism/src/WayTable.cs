
/*
 * Holds routine and bundle arrays that start empty, plus a KindBundle array and a Key that starts
 * at -1.
 */
namespace Buddies.Evolution.Organism {
public sealed class WayTable {
	public int[] RoutineAct = new int[0];
	public int[][] RoutineVals = new int[0][];
	public int[] BundleId = new int[0];
	public int[][] BundleVals = new int[0][];
	public int[] KindBundle;
	public int Key = -1;
}
}
