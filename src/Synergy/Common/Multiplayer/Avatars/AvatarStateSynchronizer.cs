/*
 * Carries hand state between clients as Photon RPCs sent through PhotonMessageManager, and passes
 * incoming RPCs to the delegates that AvatarStateSync assigns. Pose and visibility changes go to
 * all other clients. A state request goes to the view's owner, who replies only to the requester.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using BelvoTo.Multiplayer.PhotonImplementation;

namespace Synergy.Common.Multiplayer.Avatars
{
public class AvatarStateSynchronizer : MonoBehaviourPun
{
    public event Action<HandPose, bool> OnHandPoseChanged;
    public Action<bool, bool> OnReceivedHandState;
    public Action<bool, bool> OnVisibilityChanged;

    public GetHandState GetHandStateDelegate;

    public void RequestHandState()
    {
        // The local player goes along as the argument, so the owner knows whom to answer in
        // RequestHandsState.
        PhotonMessageManager.SendMessage<Player>(photonView, RequestHandsState, photonView.Owner, PhotonNetwork.LocalPlayer);
    }
    public void OnVisibilityChangedRight(bool visible)
    {
        // The second argument is the isLeftHand flag, false here for the right hand.
        PhotonMessageManager.SendMessage<bool, bool>(photonView, RpcSendVisibilityChanged, RpcTarget.Others, visible, false);

    }
    public void OnVisibilityChangedLeft(bool visible)
    {
        PhotonMessageManager.SendMessage<bool, bool>(photonView, RpcSendVisibilityChanged, RpcTarget.Others, visible, true);
    }

    public void HandPoseChanged(HandPose handPose, bool leftHand)
    {
        PhotonMessageManager.SendMessage<HandPose, bool>(photonView, RPC_OnHandPoseChanged, RpcTarget.Others, handPose, leftHand);
    }

    public delegate void GetHandState(out bool leftVisible, out bool rightVisible);

    [PunRPC]
    private void RPC_OnHandPoseChanged(HandPose handPose, bool leftHand)
    {
        OnHandPoseChanged?.Invoke(handPose, leftHand);
    }

    [PunRPC]
    private void RequestHandsState(Player requestingPlayer)
    {
        // Both values stay false when no GetHandStateDelegate is set, so the requester is told
        // both hands are hidden.
        bool leftVisible = false;
        bool rightVisible = false;
        GetHandStateDelegate?.Invoke(out leftVisible, out rightVisible);
        PhotonMessageManager.SendMessage<bool, bool>(photonView, SendHandsState, requestingPlayer, leftVisible, rightVisible);
    }

    [PunRPC]
    private void SendHandsState(bool leftHandState, bool rightHandState)
    {
        OnReceivedHandState?.Invoke(leftHandState, rightHandState);
    }

    [PunRPC]
    private void RpcSendVisibilityChanged(bool visible, bool isLeftHand)
    {
        OnVisibilityChanged?.Invoke(visible, isLeftHand);
    }
}
}
