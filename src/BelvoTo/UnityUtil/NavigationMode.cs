/*
 * Two values that choose between automatic and manual navigation.
 */
namespace BelvoTo.UnityUtil
{
    public enum NavigationMode
    {
        Auto,
        Manual
    }
}
