using System.Linq;
using UnityEngine;

namespace BelvoTo.Utilities
{
    public static class Instancing
    {
        /// <summary>
        /// The first live component in the scene that is a T; T may be an interface.
        /// </summary>
        public static T Find<T>() where T : class
        {
            return Object.FindObjectsOfType<MonoBehaviour>().OfType<T>().FirstOrDefault();
        }
    }
}
