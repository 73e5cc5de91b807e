/*
 * Marked obsolete, and its only runtime effect is an error logged in Start. The error names the
 * host object and passes it as context, so the object can be selected from the console.
 */
using System;
using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    [Obsolete("There should be no need for this script anymore. If there are render order issues, solve them with different materials/shaders.")]
    public class RenderQueueHandler : MonoBehaviour
    {
        [Tooltip("default renderqueue of ui/default shader = 3000, of LWRP/Lit or Simple Lit = 3050")]
        [SerializeField]
        private int _renderQueue = 3000;
        void Start()
        {
            Debug.LogError("This script should not be called! Called on object " + gameObject.name, gameObject);
        }
    }
}
