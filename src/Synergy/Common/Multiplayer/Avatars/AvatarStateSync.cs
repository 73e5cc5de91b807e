/*
 * Keeps an avatar's hand visibility and hand poses in step across clients by joining its
 * AvatarHand components to the AvatarStateSynchronizer on the same object. On the owning client,
 * hand visibility and pose events go to the synchronizer, which sends them to the other clients.
 * On remote copies, the synchronizer's callbacks apply the received states to the hands and to the
 * SynergyAvatar. A remote copy that found hands also asks the owner once at start for the current
 * visibility, so it does not wait for the next change. OnDestroy undoes the wiring made in Start.
 */
using MessageSystem;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using BelvoTo.Multiplayer.PhotonImplementation;
using BelvoTo.Multiplayer.Scripts.PlayerHandling.Implementations;
using VRMeetingRoom.Avatar;

namespace Synergy.Common.Multiplayer.Avatars
{
public class AvatarStateSync : MonoBehaviourPun
{
    private SynergyAvatar _avatar;
    private AvatarHand _leftHand;
    private AvatarHand _rightHand;
    private AvatarStateSynchronizer _stateSync;
    private UserVoiceIndicator2D _muteIndicator;

    /// <summary>Initialize "remote" avatars with current synchronized values.</summary>
    void Start()
    {
        // The synchronizer must sit on this same object, because the delegate wiring just below
        // uses _stateSync without a null check.
        _stateSync = GetComponent<AvatarStateSynchronizer>();
        _avatar = GetComponentInChildren<SynergyAvatar>();

        // These are plain assignments, not +=, so they replace any handler set earlier. The first
        // answers an owner-side state request, the second applies the reply, and the third applies
        // single-hand updates.
        _stateSync.GetHandStateDelegate = GetHandStateDelegate;
        _stateSync.OnReceivedHandState = SetHandsState;
        _stateSync.OnVisibilityChanged = VisibilityChanged;
        _stateSync.OnHandPoseChanged += AvatarStateSynchronizer_OnHandPoseChanged;

        _muteIndicator = GetComponentInChildren<UserVoiceIndicator2D>();

        // Passing true includes inactive hands, so hands that start hidden are still found.
        AvatarHand[] avatarHands = GetComponentsInChildren<AvatarHand>(true);
        if (photonView.IsMine)
        {
            // An owned avatar with no hands of its own falls back to the tracked avatar of its
            // DecoupledAvatar; that search omits the true flag, so only active hands are found
            // there.
            if (avatarHands == null || avatarHands.Length == 0)
            {

                var decoupled = GetComponentInChildren<DecoupledAvatar>();
                if (decoupled != null && decoupled.GetTrackedAvatar() != null)
                {
                    avatarHands = decoupled.GetTrackedAvatar().GetComponentsInChildren<AvatarHand>();
                }
            }
        }

        if (avatarHands == null || avatarHands.Length == 0)
        {
            Debug.Log("No Hands found on " + GetInstanceID());
        }
        else
        {
            // Any hand whose IsLeftHand is false is treated as the right hand. Visibility events
            // go straight to the synchronizer's send methods; pose events go through the handlers
            // below, which add the left/right flag.
            foreach (AvatarHand avatarHand in avatarHands)
            {
                if (avatarHand.IsLeftHand)
                {
                    _leftHand = avatarHand;
                    avatarHand.OnVisibilityChanged += _stateSync.OnVisibilityChangedLeft;

                    if (_leftHand.AvatarHandPoseHandler != null)
                    {
                        _leftHand.AvatarHandPoseHandler.OnHandPoseChanged += AvatarHandPoseHandler_OnLeftHandPoseChanged;
                    }
                }
                else
                {
                    _rightHand = avatarHand;
                    avatarHand.OnVisibilityChanged += _stateSync.OnVisibilityChangedRight;

                    if (_rightHand.AvatarHandPoseHandler != null)
                    {
                        _rightHand.AvatarHandPoseHandler.OnHandPoseChanged += AvatarHandPoseHandler_OnRightHandPoseChanged;
                    }
                }
            }

            // The owner answers through GetHandStateDelegate, and the reply arrives in
            // SetHandsState.
            if (!photonView.IsMine)
            {
                _stateSync.RequestHandState();
            }
        }
    }

    /// <summary>
    /// Applies a pose received from another client to _avatar's hand through SetPoseWithoutNotify.
    /// In Start, pose-change events are wired to send poses out again, so applying the pose with
    /// notification could echo it back. Returns quietly when the avatar or its pose handler is
    /// missing.
    /// </summary>
    private void AvatarStateSynchronizer_OnHandPoseChanged(HandPose handPose, bool leftHand)
    {
        if (_avatar == null)
        {
            return;
        }
        AvatarHand avatarHand = leftHand ? _avatar.LeftHand : _avatar.RightHand;
        if (avatarHand.AvatarHandPoseHandler == null)
        {
            return;
        }
        avatarHand.AvatarHandPoseHandler.SetPoseWithoutNotify(handPose, false, false);
    }

    private void AvatarHandPoseHandler_OnLeftHandPoseChanged(HandPose handPose)
    {
        _stateSync.HandPoseChanged(handPose, true);
    }

    private void AvatarHandPoseHandler_OnRightHandPoseChanged(HandPose handPose)
    {
        _stateSync.HandPoseChanged(handPose, false);
    }

    /// <summary>
    /// The synchronizer callbacks are cleared first so no late network message reaches this
    /// destroyed component; the hand subscriptions made in Start are then detached.
    /// </summary>
    private void OnDestroy()
    {
        if (_stateSync != null)
        {
            _stateSync.OnHandPoseChanged -= AvatarStateSynchronizer_OnHandPoseChanged;
            _stateSync.GetHandStateDelegate = null;
            _stateSync.OnReceivedHandState = null;
            _stateSync.OnVisibilityChanged = null;
        }

        if (_leftHand != null)
        {
            _leftHand.OnVisibilityChanged -= _stateSync.OnVisibilityChangedLeft;

            if (_leftHand.AvatarHandPoseHandler != null)
            {
                _leftHand.AvatarHandPoseHandler.OnHandPoseChanged -= AvatarHandPoseHandler_OnLeftHandPoseChanged;
            }
        }

        if (_rightHand != null)
        {
            _rightHand.OnVisibilityChanged -= _stateSync.OnVisibilityChangedRight;

            if (_rightHand.AvatarHandPoseHandler != null)
            {
                _rightHand.AvatarHandPoseHandler.OnHandPoseChanged -= AvatarHandPoseHandler_OnRightHandPoseChanged;
            }
        }
    }

    /// <summary>
    /// A hand that was not found is reported as false, so the requester disables it.
    /// </summary>
    private void GetHandStateDelegate(out bool leftVisible, out bool rightVisible)
    {
        leftVisible = _leftHand != null ? _leftHand.HandVisible : false;
        rightVisible = _rightHand != null ? _rightHand.HandVisible : false;
    }

    /// <summary>
    /// Applies the owner's reply to both hands. It sets each AvatarHand's visibility when that hand
    /// exists, and sets the avatar's per-hand enabled flag even when it does not.
    /// </summary>
    private void SetHandsState(bool leftHandState, bool rightHandState)
    {
        if (_leftHand != null)
        {
            _leftHand.SetHandVisibility(leftHandState, true);
        }
        _avatar?.SetLeftHandEnabled(leftHandState);

        if (_rightHand != null)
        {
            _rightHand.SetHandVisibility(rightHandState, true);
        }
        _avatar?.SetRightHandEnabled(rightHandState);
    }

    /// <summary>
    /// Same as SetHandsState but for one hand, picked by isLeftHand; false means the right hand.
    /// </summary>
    private void VisibilityChanged(bool visible, bool isLeftHand)
    {
        if (isLeftHand)
        {
            if (_leftHand != null)
            {
                _leftHand.SetHandVisibility(visible, true);
            }
            _avatar?.SetLeftHandEnabled(visible);
        }
        else
        {
            if (_rightHand != null)
            {
                _rightHand.SetHandVisibility(visible, true);
            }
            _avatar?.SetRightHandEnabled(visible);
        }
    }
}
}
