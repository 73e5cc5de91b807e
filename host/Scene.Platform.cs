// The platform's part of the start's scene: the object interaction manager the PC camera and the AR
// manager ask, and the headset's parts (QR and manual alignment, AR space creation, pointers and
// locomotion, hands and passthrough, room scan).
using Synergy.Common;
using Synergy.SynergyAppState;
using UnityEngine;

namespace Host
{
    public static partial class Scene
    {
        static partial void PlatformParts(ScenePart scene)
        {
            Add(scene.Root, "ObjectInteraction", typeof(ObjectInteractionManager));
        }
    }
}
