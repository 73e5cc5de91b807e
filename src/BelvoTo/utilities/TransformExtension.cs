using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BelvoTo.utilities
{
    public static class TransformExtension
    {
        /// <summary>
        /// The first transform of that name in the hierarchy below parent (depth first), or null.
        /// </summary>
        public static Transform FindRecursive(this Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name)
                {
                    return child;
                }
                var found = FindRecursive(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Every transform below parent whose name is one of names.
        /// </summary>
        public static List<Transform> FindAllRecursive(this Transform parent, params string[] names)
        {
            return parent.GetComponentsInChildren<Transform>(true).Where(t => t != parent && names.Contains(t.name)).ToList();
        }
    }
}
