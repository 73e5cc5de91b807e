using System;
using System.Collections.Generic;

namespace BelvoTo.ContentSystem
{
    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }

        public static bool HasContent<T>(this ICollection<T> collection)
        {
            return !collection.IsNullOrEmpty();
        }

        /// <summary>
        /// Whether an item matches; found is the first match, or default.
        /// </summary>
        public static bool TryFirstOrDefault<T>(this IEnumerable<T> items, Func<T, bool> predicate, out T found)
        {
            foreach (var item in items)
            {
                if (predicate(item))
                {
                    found = item;
                    return true;
                }
            }

            found = default;
            return false;
        }

        /// <summary>
        /// Appends a segment, after the separator when there is text before it; an empty segment
        /// adds nothing.
        /// </summary>
        public static string Add(this string text, string separator, string segment)
        {
            if (string.IsNullOrEmpty(segment))
            {
                return text;
            }

            return string.IsNullOrEmpty(text) ? segment : text + separator + segment;
        }
    }
}
