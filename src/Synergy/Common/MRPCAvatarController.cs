/*
 * Implements IPlayerAvatar for an avatar whose only visible part is a tracked head. With
 * updateFromCamera set, GetTransformValues builds a package from the main camera's pose and the
 * HandInputManager hands. A hand that disappears keeps its last pose until a delay has passed.
 * Without updateFromCamera, the package carries _head's own pose and is flagged invalid for
 * ownership. Packages received from other players move only _head. The hand and model tracker
 * properties return null, and the color, name and model setters do nothing.
 */
using System;
using System.Linq;
using UnityEngine;
using BelvoTo.Multiplayer.PlayerHandling;
using Synergy.Common.Multiplayer;
using Synergy.Common.Multiplayer.Avatars;
using BelvoTo.Utilities;

namespace Synergy.Common
{
	public class MRPCAvatarController : MonoBehaviour, IPlayerAvatar
	{
		/// <summary>
		/// Must be assigned, because HeadTrackerObject, GetTransformValues and
		/// UpdateTransformValues all dereference it.
		/// </summary>
		[SerializeField] private Transform _head = null;
		[SerializeField] private bool updateFromCamera = false;
		
		[SerializeField] private AvatarHand _leftHand;
		[SerializeField] private AvatarHand _rightHand;

		/// <summary>
		/// Number of seconds a hand may stay missing before it is reported as lost. It is compared
		/// against differences of Time.realtimeSinceStartup.
		/// </summary>
		[SerializeField] private float _handTrackingLostEventDelayTime;

		/// <summary>
		/// Per-hand state that persists between calls, so a short tracking dropout keeps the last
		/// pose and the active flag.
		/// </summary>
		private struct HandTrackingData
		{
			public bool trackingActive;
			public float trackingLostTimeStamp;
			public Vector3 position;
			public Quaternion rotation;

			public HandTrackingData(bool trackingActive, Vector3 position, Quaternion rotation)
			{
				this.trackingActive = trackingActive;
				// -1 means no loss is in progress. UpdateHandTrackingData tests for a negative
				// value to start the loss timer.
				this.trackingLostTimeStamp = -1.0f;
				this.position = position;
				this.rotation = rotation;
			}
		}

		private NetworkedPlayer _networkedPlayer;

		/// <summary>
		/// Both hands start as active at the origin, so a hand that is missing from the first frame
		/// only counts as lost after the delay.
		/// </summary>
		private HandTrackingData _leftHandTrackingData = new HandTrackingData(true, Vector3.zero, Quaternion.identity);
		private HandTrackingData _rightHandTrackingData = new HandTrackingData(true, Vector3.zero, Quaternion.identity);

		private Transform _spaceTransform;

		public GameObject CurrentInstantiatedAvatarModel => null;
		public GameObject HeadTrackerObject => _head.gameObject;
		public GameObject LeftHandTrackerObject => null;
		public GameObject RightHandTrackerObject => null;

		public event Action<GameObject> OnAvatarModelSet;

		/// <summary>
		/// Looks up the active content space on every read and caches its transform in
		/// _spaceTransform. It returns null when there is no active space, and in that case the
		/// cached field is left as it was.
		/// </summary>
		private Transform SpaceTransform
		{
			get {
				if (MonoSingleton<BelvoTo.ContentSystem.ContentSpaceManager>.Instance.ActiveContentSpace != null) {
					_spaceTransform = MonoSingleton<BelvoTo.ContentSystem.ContentSpaceManager>.Instance.ActiveContentSpace.transform;
					return _spaceTransform;
				}
				return null;
			}
		}
		
		public AvatarHand leftHand => _leftHand;
		public AvatarHand rightHand => _rightHand;

		public void ControllerPointerDisplayUpdated(bool right, bool show, NetworkedPlayer networkedPlayer = null)
		{
			_networkedPlayer = networkedPlayer;
		}

		public Transform GetTransform()
		{
			return this.transform;
		}

		private void Awake()
		{			
			// The null-conditional calls let either hand be left unassigned. True marks the left
			// hand.
			_leftHand?.Setup(true);
			_rightHand?.Setup(false);
		}

		/// <summary>
		/// Will send transform information from your own player to the other player(s). 
		/// Position and rotation of your head and your hands are considered.
		/// The transform information is only considered valid if the player is the owner
		/// and the optional boolean trackingActive is set to true.
		/// </summary>
		/// <returns> Returns a TransformPackage containing information about the local players position and rotation. </returns>
		public TransformPackage GetTransformValues()
		{
			// Don't send transform values if the avatar controller does not control the player.
			if (!updateFromCamera)
			{
				// Reports _head's current pose and clears the owner flag, so the package is not
				// treated as a valid owner update.
				TransformPackage transformPackage = TransformPackage.CreateNew();
				transformPackage.HeadPosition = this._head.transform.position;
				transformPackage.HeadRotation = this._head.transform.rotation;
				transformPackage.SetValid(TransformPackage.InvalidFlagsEnum.InvalidOwner, false);
				return transformPackage;
			}
			else
			{
                
				// Without a main camera, the whole package starts out invalid.
				if (Camera.main != null)
				{
					// Gather current information on head and hands
					Transform centerEye = Camera.main.transform;
					TransformPackage transformPackage = TransformPackage.CreateNew();
					
					// Each hand is updated before its flag is read, because the update may switch
					// trackingActive off.
					this.UpdateHandTrackingData(MonoSingleton<HandInputManager>.Instance.LeftHand, ref _leftHandTrackingData);
					transformPackage.SetValid(TransformPackage.InvalidFlagsEnum.LeftHand, _leftHandTrackingData.trackingActive);

					// Passing true gives the right hand a +90 degree roll instead of -90.
					this.UpdateHandTrackingData(MonoSingleton<HandInputManager>.Instance.RightHand, ref _rightHandTrackingData, true);
					transformPackage.SetValid(TransformPackage.InvalidFlagsEnum.RightHand, _rightHandTrackingData.trackingActive);

					transformPackage.HeadPosition = centerEye.position;
					transformPackage.HeadRotation = centerEye.rotation;
					// While a hand is missing but still inside the delay, the last known pose is
					// sent.
					transformPackage.LeftHandPosition = _leftHandTrackingData.position;
					transformPackage.RightHandPosition = _rightHandTrackingData.position;
					transformPackage.LeftHandRotation = _leftHandTrackingData.rotation;
					transformPackage.RightHandRotation = _rightHandTrackingData.rotation;

					return transformPackage;
				}
				else
				{
					return TransformPackage.CreateNew(startInvalid: true);
				}
				
			}
		}

		/// <summary>
		/// Example with a delay of 0.5: the hand vanishes at t=10 and the first missing call stores
		/// 10 while the hand stays active. At 10.3 the difference of 0.3 is not above 0.5, so the
		/// hand is still active. At 10.6 it turns inactive. It stays inactive until the hand is
		/// seen again, which resets the stamp to -1.
		/// </summary>
		private void UpdateHandTrackingData(Transform hand, ref HandTrackingData handTrackingData, bool right = false)
		{
			if (hand != null)
			{
				// Multiplying on the right applies the roll around the hand's own Z axis.
				var rot = right ? Quaternion.Euler(0.0f, 0.0f, 90.0f) : Quaternion.Euler(0.0f, 0.0f, -90.0f);
				handTrackingData.trackingActive = true;
				handTrackingData.trackingLostTimeStamp = -1.0f;
				handTrackingData.position = hand.position;
				handTrackingData.rotation = hand.rotation * rot;
			}
			else 
			{
				if (handTrackingData.trackingActive)
				{
					if (handTrackingData.trackingLostTimeStamp < 0.0f)
					{
						handTrackingData.trackingActive = true;
						handTrackingData.trackingLostTimeStamp = Time.realtimeSinceStartup;
					}
					else if (Time.realtimeSinceStartup - handTrackingData.trackingLostTimeStamp > _handTrackingLostEventDelayTime)
					{
						handTrackingData.trackingActive = false;
					}
				}
			}
		}

		public void SetColor(Color color)
		{
		}

		public void SetNewAvatarModel(GameObject model)
		{
		}

		public void SetPlayerName(string name)
		{
		}

		/// <summary>
		/// Updates the head of the attached player, new values were received from another player.
		/// </summary>
		/// <param name="newTransformValues">Three value pairs, head position/rotation and hand position/rotation values.</param>
		public void UpdateTransformValues(TransformPackage newTransformValues)
		{
			// Only the head is applied, and any hand values in the package are ignored.
			this._head.transform.position = newTransformValues.HeadPosition;
			this._head.transform.rotation = newTransformValues.HeadRotation;
		}
		/// <summary>
		/// Reads the SpaceTransform property first, so _spaceTransform holds the current space
		/// before it is used.
		/// </summary>
		private Vector3 ConvertToRelativeSpacePos(Vector3 position)
		{
            if (SpaceTransform != null)
            {
                return _spaceTransform.InverseTransformPoint(position);
            }
            else
            {
                return position;
            }
        }

		private Quaternion ConvertToRelativeSpaceRot(Quaternion rotation)
		{
            if (SpaceTransform != null)
            {
                // The inverse space rotation times the world rotation gives the rotation relative
                // to the content space.
                return Quaternion.Inverse(_spaceTransform.rotation) * rotation;
            }
            else
            {
                return rotation;
            }
        }
	}
}
