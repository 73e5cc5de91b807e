/*
 * Awaits the AnchorAlignmentState singleton in Awake and then follows its AnchorGuidance value.
 * The mesh collider is enabled only while guidance is LookingForQr or HoldStill, and it is
 * disabled for any other value.
 */
using System;
using Synergy.Common;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;

public class VelbebexMeshColliderSwitch : MonoBehaviour
{
    [SerializeField] private MeshCollider _meshCollider;

    private AnchorAlignmentState _anchorAlignmentState;

    private async void Awake()
    {
        _anchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
        SynergyStateManager.Subscribe(this, QrStateChanged, _anchorAlignmentState.AnchorGuidance);
    }

    private void OnDestroy()
    {
        // Drops every subscription made by this component, so the callback never touches a
        // destroyed collider.
        SynergyStateManager.ClearAllSubscriptions(this);
    }
    private void QrStateChanged()
    {
        if (_anchorAlignmentState == null)
        {
            return;
        }

        var anchorGuidance = _anchorAlignmentState.AnchorGuidance.Value;
        switch (anchorGuidance)
        {
            case AnchorAlignmentState.EAnchorGuidance.LookingForQr:
            case AnchorAlignmentState.EAnchorGuidance.HoldStill:
                _meshCollider.enabled = true;
                break;
            // Any other guidance value disables the collider.
            default:
                _meshCollider.enabled = false;
                break;
        }
    }
}
