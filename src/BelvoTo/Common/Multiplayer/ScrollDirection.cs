/*
 * Direction setting for scrolling, either natural or inverted, with Natural as the zero default.
 */
namespace BelvoTo.Common.Multiplayer
{
    public enum ScrollDirection
    {
        Natural = 0,
        Inverted = 1,
    }
}
