/*
 * Places the local XR rig, and the local player's copies seen by others, at the point chosen by
 * the base loader. On non-VR platforms in a room with no environment it also spawns one teleport
 * plane so the player can still move. Awake fetches the platform and anchor alignment states
 * asynchronously, and until those awaits finish the fields stay null, so no plane is made.
 * CleanupAfterLeftRoom destroys the plane when the room is left.
 */
#region

using System;
using Microsoft.MixedReality.Toolkit;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.XRCore;
using Synergy.Common.Multiplayer;
using Synergy.Common.ToolsBase;
using Synergy.SynergyAppState;
using BelvoTo.ContentSystem;
using BelvoTo.Synergy.Common.MRTKIntegration;
using BelvoTo.Utilities;
using Object = UnityEngine.Object;

#endregion

namespace VRMeetingRoom.ContentSystem
{
    public class ContentSystemLoader : ContentSystemLoaderBase
    {
        [SerializeField] GameObject _teleportPlanePrefab;
        
        private PlatformState _platformState;
        private AnchorAlignmentState _anchorAlignmentState;
        private GameObject _teleportPlane;

        private async void Awake()
        {            
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            _anchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
        }

        protected override void PlacePlayer(Vector3 position, Vector3 direction, bool isFoot = false, bool hasEnvironment = true)
        {
            base.PlacePlayer(position, direction, isFoot, hasEnvironment);
            
            // isFoot chooses between placing by foot position alone or by position plus facing
            // direction.
            if (isFoot) MonoSingleton<BaseXRDeviceManager>.Instance.SetFootPosition(position);
            else MonoSingleton<BaseXRDeviceManager>.Instance.SetPositionAndRotation(position, direction);

            //Desktop app needs a teleport plane to be able to move around.
            if (_platformState != null && 
                _platformState.PlatformType.Value != PlatformState.Type.VR && 
                !hasEnvironment &&
                _teleportPlane == null)
            {
                Debug.Log("Making 'fake' teleport plane, since we have no real environment");
                // With a locked coordinate system the plane goes to the origin, and because
                // position itself is reassigned, the placement of the other players below also
                // uses the origin.
                if (_anchorAlignmentState != null && (bool)_anchorAlignmentState.LockCoordinateSystem) position = new Vector3(0, 0, 0);
                _teleportPlane = Instantiate(_teleportPlanePrefab, position, Quaternion.identity);
            }

            if (_matchMaker.LocalPlayer != null)
                _matchMaker.LocalPlayer.SetOthersAtPositionAndRotation(position, Quaternion.LookRotation(direction));
        }
        
        protected override void CleanupAfterLeftRoom()
        {
            base.CleanupAfterLeftRoom();
            
            if (_teleportPlane != null)
            {
                Destroy(_teleportPlane);
                // Nulling the field lets the next placement without an environment create a fresh
                // plane.
                _teleportPlane = null;
            }
        }
    }
}
