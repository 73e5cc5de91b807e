/*
 * Reads Application.persistentDataPath once, on first use of the class, into StoragePath.
 */
using UnityEngine;

namespace BelvoTo.UnityReferences
{
    public static class Paths
    {
        public static readonly string StoragePath;

        static Paths()
        {
            StoragePath = Application.persistentDataPath;
        }
    }
}
