using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// A list in the object JSON that JsonUtility reads and writes: {"List":[...]}.
    /// </summary>
    [Serializable]
    public class JsonList<T>
    {
        public List<T> List = new List<T>();

        /// <summary>
        /// An empty list for empty text.
        /// </summary>
        public static List<T> FromJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return new List<T>();
            }

            return JsonUtility.FromJson<JsonList<T>>(json)?.List ?? new List<T>();
        }
    }

    public static class JsonListExtenstions
    {
        public static string ToJson<T>(List<T> list)
        {
            return JsonUtility.ToJson(new JsonList<T> { List = list });
        }
    }
}
