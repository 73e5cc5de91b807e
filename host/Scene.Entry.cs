// The scene's entry point managers (Unity's part: scenes are not in the sources): deep links, the
// space preview a link or PIN names, and PINs, beside the command-line manager and special-state
// entry point; CommonSetupScript hands them the backend client.
using BelvoTo.Synergy.Shared.DeepLink;
using BelvoTo.Synergy.Shared.PinManager;
using UnityEngine;

namespace Host
{
    public static partial class Scene
    {
        static partial void EntryParts(ScenePart scene)
        {
            scene.Entry.AddComponent<DeepLinkManager>();
            scene.Entry.AddComponent<PinManager>();
            // A space without a thumbnail shows the fallback: a blank placeholder for the missing art.
            var fetcher = scene.Entry.AddComponent<SpacePreviewInfoFetcher>();
            Set(fetcher, "_fallbackThumbnail", Blank());
        }
    }
}
