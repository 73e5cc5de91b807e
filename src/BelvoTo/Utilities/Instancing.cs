using System.Linq;
using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// Looks up a loaded component by type, which may also be an interface the component
    /// implements.
    /// </summary>
    public static class Instancing
    {
        /// <summary>
        /// The first active component of type T, or null (default) when none is loaded.
        /// </summary>
        public static T Find<T>() where T : class
        {
            return Object.FindObjectsOfType<MonoBehaviour>().OfType<T>().FirstOrDefault();
        }
    }
}
