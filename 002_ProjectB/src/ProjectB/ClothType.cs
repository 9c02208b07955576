/*
 * Lists the three cloth kinds: Flag, Sail and BackSail.
 */
namespace ProjectB
{
    public enum ClothType
    {
        Flag,
        Sail,
        BackSail,
    };
}
