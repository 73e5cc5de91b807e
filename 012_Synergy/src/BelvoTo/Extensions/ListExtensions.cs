using System.Collections.Generic;

namespace BelvoTo.utilities
{
    public static class ListExtensions
    {
        /// <summary>
        /// The items as text, comma separated, for logging.
        /// </summary>
        public static string ToStringList<T>(this IEnumerable<T> list)
        {
            return string.Join(", ", list);
        }
    }
}
