/*
 * Holds two flags recording whether the first and second arm are set.
 */
namespace Buddies.Body
{
    public struct ArmMemo
    {
        public bool FirstArmSet;
        public bool SecondArmSet;
    }
}
