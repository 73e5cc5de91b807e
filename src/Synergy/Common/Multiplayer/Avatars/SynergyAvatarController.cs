/*
 * Drives one player's avatar in a Photon room. It holds a swappable SynergyAvatar model parented
 * under this object, applies received head and hand poses, and builds outgoing poses from the same
 * transforms. Visibility, tablet display, hands and equipment are derived from the remote player's
 * Photon custom properties (platform, platform mode, alignment state, equipment JSON) combined
 * with local state singletons. UpdateAvatarVisibility runs again when subscribed local state
 * changes, when this player's properties change, and after each SetAvatar. Until Start's awaits
 * complete, the state fields are null, so the local checks read as false and visibility updates
 * return early.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.SceneManagement;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.Multiplayer.Utilities;
using BelvoTo.UnityUtil;
using VRMeetingRoom.Avatar;

namespace Synergy.Common.Multiplayer.Avatars
{
	public class SynergyAvatarController : MonoBehaviour, IPlayerAvatar, IInRoomCallbacks
	{
		/// <summary>
		/// Filled by InitializePointers from the hand trackers; Update mirrors each tracker's
		/// active flag into its pointer's State.
		/// </summary>
		private WandPointerNetworked _leftWandPointer;
		private WandPointerNetworked _rightWandPointer;
		private Scene _origScene;
		private Transform _origParent;

		[SerializeField]
		private UserVoiceIndicator2D _voiceIndicatorPrefab;

		/// <summary>
		/// Cached so a name or title set before any model exists is applied when SetAvatar attaches
		/// one.
		/// </summary>
		private string _playerName = "";
		private string _playerTitle = "";

		private PlatformState _platformState;
		private AnchorAlignmentState _anchorAlignmentState;
		private AvatarState _avatarState;

		public SynergyAvatar Avatar { get; private set; }
		public GameObject CurrentInstantiatedAvatarModel { get; private set; }
		/// <summary>
		/// The head tracker is this object itself, which SetHeadTransform moves and yaws.
		/// </summary>
		public GameObject HeadTrackerObject => gameObject;
		public GameObject LeftHandTrackerObject => Avatar?.LeftHandTrackerObject;
		public GameObject RightHandTrackerObject => Avatar?.RightHandTrackerObject;

		public Player PhotonPlayer { get; set; }

		public event Action<GameObject> OnAvatarModelSet;

		private void Awake()
{
    _origScene = gameObject.scene;
    _origParent = transform.parent;
}

		private async void Start()
		{
			// Registration is what makes OnPlayerPropertiesUpdate fire; OnDestroy removes it
			// together with all state subscriptions.
			PhotonNetwork.NetworkingClient.AddCallbackTarget(this);

			// The awaits run in sequence, so platform and equipment subscriptions exist before the
			// alignment state is fetched; UpdateAvatarVisibility returns early while _avatarState
			// is still null.
			_platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
			_avatarState = await SynergyStateManager.GetSingletonAsync<AvatarState>(this);
			SynergyStateManager.Subscribe(this, UpdateAvatarVisibility, _platformState.PlatformSubState);
			SynergyStateManager.Subscribe(this, UpdateAvatarVisibility, _avatarState.LocalEquipmentString);

			_anchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
			SynergyStateManager.Subscribe(this, UpdateAvatarVisibility, _anchorAlignmentState.AlignmentState);
		}

		private void OnDestroy()
		{
			PhotonNetwork.NetworkingClient.RemoveCallbackTarget(this);
			SynergyStateManager.ClearAllSubscriptions(this);
		}

		private void Update()
		{
			if (Avatar == null)
			{
				return;
			}

			// Update controller pointers
			if (LeftHandTrackerObject != null)
			{
				// The tracker's active flag is set by SetTransform from NaN, invalid and distance
				// checks, so the pointer shows only while the hand has a usable pose.
				_leftWandPointer.State = LeftHandTrackerObject.gameObject.activeSelf;
				
				// Remote player using AR tablet - manage their hands from their AR state instead of sensor tracking, because their sensor are tracking is very unstable.
				if(GetRemotePlayerPlatform() == PlatformState.Type.iOS) 
				{
					// For iOS players this overrides the tracker-based state: the hand is shown
					// exactly when the remote player reports AR mode.
					Avatar.SetLeftHandEnabled(IsRemotePlayerInArMode());
				}
			}

			if (RightHandTrackerObject != null)
			{
				_rightWandPointer.State = RightHandTrackerObject.gameObject.activeSelf;

				// Remote player using AR tablet - manage their hands from their AR state instead of sensor tracking, because their sensor are tracking is very unstable.
				if(GetRemotePlayerPlatform() == PlatformState.Type.iOS) 
				{
					Avatar.SetRightHandEnabled(IsRemotePlayerInArMode());
				}
			}

			// Remote player on mobile or desktop - always disable hands, they don't have sensor
			if (GetRemotePlayerPlatform() == PlatformState.Type.Mac || GetRemotePlayerPlatform() == PlatformState.Type.PC) 
			{
				// Players whose platform is Unknown or iOS fall through both checks, so their
				// hands are left as set above.
				Avatar.EnableHands(false);
			}

			// Remote player on VR - always have hands
			if (GetRemotePlayerPlatform() == PlatformState.Type.VR) 
			{
				Avatar.EnableHands(true);
			}
		}

		/// <summary>
		/// A null model is ignored and the current model stays. Otherwise the old model is
		/// destroyed and the new one is adopted.
		/// </summary>
		public void SetAvatar(SynergyAvatar avatarModel)
		{
			if (avatarModel == null)
			{
				return;
			}

			// Destroy previous avatar model
			if (Avatar != null)
			{
				Destroy(Avatar.gameObject);
			}

			// Set new avatar model
			Avatar = avatarModel;
			// Zeroing the local pose under this object makes the model follow the head transform
			// that network updates move.
			Avatar.transform.SetParent(transform);
			Avatar.transform.localPosition = Vector3.zero;
			Avatar.transform.localRotation = Quaternion.identity;
			CurrentInstantiatedAvatarModel = Avatar.gameObject;

			// Update the new model with the latest values
			SetPlayerName(_playerName);
			SetPlayerTitle(_playerTitle);

			// Add user voice indicator
			var indicator = Instantiate(_voiceIndicatorPrefab);
			// worldPositionStays is false, so the indicator keeps its prefab-local layout under
			// IconParent.
			indicator.transform.SetParent(Avatar.IconParent, false);

			// Must run before the next Update, which writes to the wand pointers whenever the new
			// model exposes hand trackers.
			InitializePointers();
			UpdateAvatarVisibility();
		}

		public void SetPlayerTitle(string newTitle)
		{
			_playerTitle = newTitle;
			if (Avatar == null)
			{
				return;
			}

			Avatar.SetTitle(newTitle);
		}

		/// <summary>
		/// Returns the transform values of the player
		/// </summary>
		public TransformPackage GetTransformValues()
		{
			// Head pitch comes from the model's unclamped head rotation while yaw and roll come
			// from this transform, matching how SetHeadTransform splits them. For example, yaw 90
			// and head pitch 20 give Euler(20, 90, roll). A missing hand tracker leaves that
			// hand's position at its default value.
			var transformValues = new TransformPackage();

			var headRotation = transform.rotation;
			float headX = 0;
			if (Avatar != null)
			{
				headX = Avatar.GetUnclampedHeadLocalRotation().eulerAngles.x;
			}
			transformValues.HeadPosition = transform.position;
			transformValues.HeadRotation = Quaternion.Euler(headX, headRotation.eulerAngles.y, headRotation.eulerAngles.z);

			// Set explicitly because a default Quaternion is all zeros, which is not a valid
			// rotation.
			transformValues.LeftHandRotation = Quaternion.identity;
			transformValues.RightHandRotation = Quaternion.identity;
			if (LeftHandTrackerObject != null)
			{
				transformValues.LeftHandPosition = LeftHandTrackerObject.transform.position;
				transformValues.LeftHandRotation = LeftHandTrackerObject.transform.rotation;
			}

			if (RightHandTrackerObject != null)
			{
				transformValues.RightHandPosition = RightHandTrackerObject.transform.position;
				transformValues.RightHandRotation = RightHandTrackerObject.transform.rotation;
			}

			return transformValues;
		}

		/// <summary>
		/// Sets the transform values of the player
		/// </summary>
		/// <param name="newTransformValues"></param>
		public void UpdateTransformValues(TransformPackage newTransformValues)
		{
			// Without a model, incoming poses are dropped, not buffered.
			if (Avatar == null)
			{
				return;
			}

			// Update latest transform values
			SetHeadTransform(transform, newTransformValues.HeadPosition, newTransformValues.HeadRotation, newTransformValues.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.Head));

			if (LeftHandTrackerObject != null)
			{
				// A hand more than 1.5 units from the head is treated as invalid and hidden. For
				// example, head (0,1.6,0) and hand (0,0,0) are 1.6 apart, so the hand is
				// deactivated.
				bool leftHandDisabled = Vector3.Distance(newTransformValues.HeadPosition, newTransformValues.LeftHandPosition) > 1.5f;
				SetTransform(LeftHandTrackerObject.transform, newTransformValues.LeftHandPosition, newTransformValues.LeftHandRotation, newTransformValues.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.LeftHand) || leftHandDisabled);
			}

			if (RightHandTrackerObject != null)
			{
				bool rightHandDisabled = Vector3.Distance(newTransformValues.HeadPosition, newTransformValues.RightHandPosition) > 1.5f;
				SetTransform(RightHandTrackerObject.transform, newTransformValues.RightHandPosition, newTransformValues.RightHandRotation, newTransformValues.InvalidFlags.HasFlag(TransformPackage.InvalidFlagsEnum.RightHand) || rightHandDisabled);
			}

			if (LeftHandTrackerObject != null && RightHandTrackerObject != null)
			{
				// Both hands receive the midpoint of the two trackers as the tablet position, each
				// with its own tracker rotation.
				Vector3 centerPos = (LeftHandTrackerObject.transform.position + RightHandTrackerObject.transform.position) / 2.0f;
				Avatar.LeftHand?.SetTabletTransform(centerPos, LeftHandTrackerObject.transform.rotation);
				Avatar.RightHand?.SetTabletTransform(centerPos, RightHandTrackerObject.transform.rotation);
			}
		}

		/// <summary>
		/// Sets the transform for a head transform. This function sets the y rotation component for the parent and clamps the x rotation value in the head rotation.
		/// </summary>
		private void SetHeadTransform(Transform transform, Vector3 position, Quaternion rotation, bool disabled)
		{
			// hide avatar on NAN rotation
			if (!float.IsNaN(position.x) && !float.IsNaN(position.y) && !float.IsNaN(position.z))
			{
				// DecomposeRotation splits the pose into a hip rotation for this transform, a
				// local head rotation and a local offset for the model. A NaN component skips the
				// whole update, so the previous pose stays as it was.
				Avatar.DecomposeRotation(position, rotation, out var decomposedHipRotation, out var decomposedPosition, out var decomposedHeadRotation);

				// Update the transforms
				SetTransform(transform, position, decomposedHipRotation, disabled);
				Avatar.SetHeadLocalRotation(decomposedHeadRotation);
				Avatar.transform.localPosition = decomposedPosition;
			}
		}

		/// <summary>
		/// Any NaN component or the disable flag deactivates the object without moving it.
		/// Otherwise the pose is applied and the object is reactivated.
		/// </summary>
		private void SetTransform(Transform transform, Vector3 position, Quaternion rotation, bool disable)
		{
			if (!float.IsNaN(position.x) && !float.IsNaN(position.y) && !float.IsNaN(position.z) && !disable)
			{
				transform.position = position;
				transform.rotation = rotation;
				transform.gameObject.SetActive(true);
				return;
			}

			transform.gameObject.SetActive(false);
		}

		public Transform GetTransform()
		{
			return transform;
		}

		public void SetPlayerName(string newName)
		{
			_playerName = newName;
			Avatar?.SetName(newName);
		}

		public void SetNewAvatarModel(GameObject model)
		{
		}

		public void SetColor(Color color)
		{
		}

		public void ControllerPointerDisplayUpdated(bool right, bool show, NetworkedPlayer networkedPlayer = null)
		{
		}

		/// <summary>
		/// Getting an existing component before adding one keeps a model that already carries
		/// pointers from ending up with two.
		/// </summary>
		private void InitializePointers()
		{
			// Left Hand Controller
			if (LeftHandTrackerObject != null)
			{
				_leftWandPointer = LeftHandTrackerObject.GetComponent<WandPointerNetworked>();
				if (_leftWandPointer == null)
				{
					_leftWandPointer = LeftHandTrackerObject.AddComponent<WandPointerNetworked>();
				}
			}

			// Right Hand Controller
			if (RightHandTrackerObject != null)
			{
				_rightWandPointer = RightHandTrackerObject.GetComponent<WandPointerNetworked>();
				if (_rightWandPointer == null)
				{
					_rightWandPointer = RightHandTrackerObject.AddComponent<WandPointerNetworked>();
				}
			}
		}

		private void UpdateAvatarVisibility()
		{
			// Only remote players are handled. A null PhotonPlayer also returns, which is what
			// lets the remote-property helpers below read PhotonPlayer without checking it.
			if (PhotonPlayer is not {IsLocal:false}) 
				return;
			if (Avatar == null)
				return;
			if (_avatarState == null)
				return;
			
			// The tablet is shown only for iOS players in AR mode.
			Avatar.SetTabletVisibility(IsRemotePlayerTabletEnabled());

			// Do not render avatar because of alignment mode
			if (IsLocalPlayerInAlignmentMode() || IsRemotePlayerInAlignmentMode()) 
			{
				// Alignment on either side takes priority over the AR check below, so an aligning
				// AR pair is hidden, not reduced to info.
				Avatar.SetVisibility(SynergyAvatar.VisibilityState.Hidden);
			}
			// If local player is in AR and remote player is AR - only show players information
			else if (IsLocalPlayerInArMode() && IsRemotePlayerInArMode()) 
			{
				Avatar.SetVisibility(SynergyAvatar.VisibilityState.OnlyInfoVisible);
			}
			// Otherwise, render everything
			else 
			{
				Avatar.SetVisibility(SynergyAvatar.VisibilityState.FullyVisible);
			}

			// Update pieces of equipment
			Avatar.UpdateEquipment(GetRemotePlayerEquipmentIds());
		}

		private bool IsLocalPlayerInArMode()
		{
			// Reads false until Start has fetched the platform state.
			return _platformState != null && _platformState.PlatformSubState.Value == PlatformState.SubState.AR;
		}
		
		private bool IsRemotePlayerInArMode()
		{
			if (PhotonPlayer == null) 
				return false;
			return GetRemotePlayerPlatformMode() == PlatformState.SubState.AR;
		}
		
		private bool IsRemotePlayerTabletEnabled() 
		{
			if (PhotonPlayer == null) 
				return false;
			return GetRemotePlayerPlatform() == PlatformState.Type.iOS && IsRemotePlayerInArMode();
		}

		private bool IsLocalPlayerInAlignmentMode()
		{
			return _anchorAlignmentState != null && _anchorAlignmentState.AlignmentState.Value == AnchorAlignmentState.EAlignmentState.Aligning;
		}
		
		private bool IsRemotePlayerInAlignmentMode()
		{
			// Requires a non-null PhotonPlayer; its only caller, UpdateAvatarVisibility, has
			// already checked.
			return GetRemotePlayerAnchorAlignmentState() == AnchorAlignmentState.EAlignmentState.Aligning;
		}

		private PlatformState.Type GetRemotePlayerPlatform()
		{
			// The property value is cast straight to the enum, and a missing key gives Unknown.
			// PhotonPlayer must already be set, including when Update calls this.
			if (PhotonPlayer.CustomProperties.TryGetValue(MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.Platform), out var platform))
			{
				return (PlatformState.Type) platform;
			}

			return PlatformState.Type.Unknown;
		}
		
		private PlatformState.SubState GetRemotePlayerPlatformMode()
		{
			if (PhotonPlayer.CustomProperties.TryGetValue(MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.PlatformMode), out var platformMode))
			{
				return (PlatformState.SubState) platformMode;
			}

			// A missing mode defaults to Virtual, so the remote player counts as not being in AR.
			return PlatformState.SubState.Virtual;
		}

		private AnchorAlignmentState.EAlignmentState GetRemotePlayerAnchorAlignmentState()
		{
			if (PhotonPlayer.CustomProperties.TryGetValue(MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.AnchorAlignmentState), out var alignment))
			{
				return (AnchorAlignmentState.EAlignmentState) alignment;
			}

			// A missing value gives None, so the remote player is not treated as aligning.
			return AnchorAlignmentState.EAlignmentState.None;
		}

		private List<string> GetRemotePlayerEquipmentIds()
		{
			if (PhotonPlayer.CustomProperties.TryGetValue(MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.AvatarEquipment), out var equipment))
			{
				// Equipment is stored as a JSON string holding a list of ids. A missing key yields
				// an empty list, which is passed to UpdateEquipment.
				return JsonHelper.FromJson<List<string>>(equipment as string);
			}

			return new List<string>();
		}

		void IInRoomCallbacks.OnPlayerEnteredRoom(Player newPlayer)
		{
		}

		void IInRoomCallbacks.OnPlayerLeftRoom(Player otherPlayer)
		{
		}

		void IInRoomCallbacks.OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
		{
		}

		void IInRoomCallbacks.OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
		{
			// Property changes for other players are ignored; only the player this avatar
			// represents triggers a visibility refresh.
			if (targetPlayer.ActorNumber != PhotonPlayer.ActorNumber)
				return;
			
			UpdateAvatarVisibility();
		}

		void IInRoomCallbacks.OnMasterClientSwitched(Player newMasterClient)
		{
		}
	}
}
