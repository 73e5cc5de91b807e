using System;
using System.Collections.Generic;

namespace BelvoTo.CSharpUtil
{
    /// <summary>
    /// A List used as a priority queue: Peek and Pop give the greatest item (the first one added
    /// among equals), AddOrdered keeps the list sorted greatest first.
    /// </summary>
    public static class ListExtensions
    {
        public static void AddOrdered<T>(this List<T> list, T item) where T : IComparable<T>
        {
            int index = 0;
            while (index < list.Count && list[index].CompareTo(item) >= 0)
            {
                index++;
            }
            list.Insert(index, item);
        }

        public static T Peek<T>(this List<T> list) where T : IComparable<T>
        {
            return list[IndexOfGreatest(list)];
        }

        public static T Pop<T>(this List<T> list) where T : IComparable<T>
        {
            int index = IndexOfGreatest(list);
            T item = list[index];
            list.RemoveAt(index);
            return item;
        }

        public static string ToStringList<T>(this IEnumerable<T> list)
        {
            return string.Join(", ", list);
        }

        private static int IndexOfGreatest<T>(List<T> list) where T : IComparable<T>
        {
            int best = 0;
            for (int i = 1; i < list.Count; i++)
            {
                if (list[i].CompareTo(list[best]) > 0)
                {
                    best = i;
                }
            }
            return best;
        }
    }
}
