/*
 * When a player build quits, turns Unity's garbage collector off; nothing changes when running in
 * the Editor.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace BelvoTo.UnityHook
{
    public class PreventGCWhenQuitting : MonoBehaviour
    {
        void OnApplicationQuit()
        {
            if (Application.isEditor)
                return;

            Debug.Log("Disabling garbage collection because app is quitting...");

            GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
        }
    }
}
