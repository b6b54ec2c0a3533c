
/*
 * Provides a Register entry that receives a put callback but calls nothing.
 */
namespace Buddies.Arena.Kit
{
    public static class Signature
    {
        internal static void Register(System.Action<string, Choreo[]> put)
        {
        }
    }
}
