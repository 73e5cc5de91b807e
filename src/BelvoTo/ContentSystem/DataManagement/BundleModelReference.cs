/*
 * Declares a Unity component whose only data is a public, inspector-serialized scene name string.
 */
using UnityEngine;

namespace BelvoTo.ContentSystem.DataManagement
{
    public class BundleModelReference : MonoBehaviour
    {
        public string SceneName;
    }
}
