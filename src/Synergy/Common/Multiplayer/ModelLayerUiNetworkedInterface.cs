/*
 * Contract for a model-layer UI whose visibility model converts to and from bytes, and whose layer
 * entries can be toggled by id, optionally without notifying.
 */
using System;

namespace Synergy.Common.Multiplayer
{
    public interface ModelLayerUiNetworkedInterface
    {
        byte[] VisibilityModelToByteArray();
        Action<string, bool> UpdateModelLayerDisplayEntry { get; set; }
        void UpdateMeshModelLayerEntry(string entryId, bool toggleState, bool notify = true);
        object VisibilityModelFromByteArray(byte[] visibilityModelBytes);
        void UpdateMeshModelLayerModel(object visibilityModel);
    }
}
