/*
 * Eight role values, numbered 0 (Body) to 7 (Pad).
 */
namespace Buddies.Body.Print
{
    public enum PrintRole
    {
        Body,
        Head,
        Solid,
        Thin,
        Carve,
        Post,
        Scar,
        Pad,
    }
}
