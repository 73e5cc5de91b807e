using System;

namespace BelvoTo.UnityEnumFlags.EnumExtenstions
{
    /// <summary>
    /// Bit operations on [Flags] enums; each returns a new value and leaves the argument as it is.
    /// </summary>
    public static class EnumFlagsExtensions
    {
        public static bool IsFlagSet<T>(this T value, T flag) where T : struct, Enum
        {
            long bits = Convert.ToInt64(flag);
            return (Convert.ToInt64(value) & bits) == bits;
        }

        public static T SetFlags<T>(this T value, T flags) where T : struct, Enum
        {
            return (T)Enum.ToObject(typeof(T), Convert.ToInt64(value) | Convert.ToInt64(flags));
        }

        public static T ClearFlags<T>(this T value, T flags) where T : struct, Enum
        {
            return (T)Enum.ToObject(typeof(T), Convert.ToInt64(value) & ~Convert.ToInt64(flags));
        }
    }
}
