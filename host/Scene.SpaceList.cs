// The scene's space list (Unity's part: scenes and prefabs are not in the sources): the lobby's
// manager of the space and room lists, which answers the space list state's callbacks.
using Synergy.Common.Setup;

namespace Host
{
    public static partial class Scene
    {
        static partial void SpaceListParts(ScenePart scene)
        {
            Add(scene.Root, "SpaceList", typeof(SpaceListManager));
        }
    }
}
