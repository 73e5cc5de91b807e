/*
 * Controls one avatar's voice playback from whether a content space is active and whether players
 * render in AR. Start hooks content-space events, Photon room callbacks and the platform
 * sub-state, and each of these leads to UpdateAudioOutputState, which turns the AudioSource off
 * while no space is active or while both the local player and this avatar's controlling player are
 * in AR. For the locally owned avatar, microphone transmission is turned off and PlayerAudio
 * changes are held back until a content space activates. AdjustSpatialFalloff sets the AudioSource
 * range by space type, and OnDestroy removes every registration Start made.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using Synergy.Common.Multiplayer;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;
using BelvoTo.VRVoiceConnector;

[RequireComponent(typeof(AudioSource))]
[RequireComponent(typeof(PhotonView))]
public class AvatarVoiceManager : MonoBehaviour, IInRoomCallbacks
{
    /// <summary>
    /// Audio max distance used in spaces that are not physical.
    /// </summary>
    [SerializeField]
    private int _standardSpatialFalloff = 40;

    private ContentSpaceManager _contentSpaceManager;
    private AudioSource _audioSource;
    private PhotonView _photonView;
    private PlatformState _platformState;
    async void Start()
    {
        _contentSpaceManager = MonoSingleton<ContentSpaceManager>.Instance;

        _audioSource = GetComponent<AudioSource>();
        _photonView = GetComponent<PhotonView>();

        _contentSpaceManager.OnContentSpaceActivatedEvent += OnContentSpaceActivated;
        _contentSpaceManager.ContentSpaceLoadFailed += ContentSpaceManager_ContentSpaceLoadFailed;

        PhotonNetwork.NetworkingClient.AddCallbackTarget(this);

        // Start is async void, so events registered above can arrive before this await completes;
        // IsLocalPlayerInArMode treats a null platform state as not AR.
        _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
        SynergyStateManager.Subscribe<AvatarVoiceManager>(this, UpdateAudioOutputState, _platformState.PlatformSubState);
        // Applies the output state right away once the platform state is known, instead of waiting
        // for its first change.
        UpdateAudioOutputState();

        if (_photonView.IsMine)
        {
            // Mute local player until content space join has finished (startup room is not a real space)
            if (_contentSpaceManager.ActiveContentSpace == null)
            {
                PlayerAudio.SuppressChanges = true;
                // Stops sending the local microphone; OnContentSpaceActivated later lifts the
                // suppression and asks PlayerAudio to recompute the voice state.
                GetComponent<Recorder>().TransmitEnabled = false;               
            }
        }
        AdjustSpatialFalloff();
    }

    private void OnDestroy()
    {
        // Start may not have run before destruction, so the manager reference can still be null.
        if (_contentSpaceManager != null)
        {
            _contentSpaceManager.OnContentSpaceActivatedEvent -= OnContentSpaceActivated;
            _contentSpaceManager.ContentSpaceLoadFailed -= ContentSpaceManager_ContentSpaceLoadFailed;
        }

        SynergyStateManager.ClearAllSubscriptions<AvatarVoiceManager>(this);
        PhotonNetwork.NetworkingClient.RemoveCallbackTarget(this);
    }

    private void OnContentSpaceActivated()
    {
        if (_photonView.IsMine)
        {
            PlayerAudio.SuppressChanges = false;
            PlayerAudio.UpdateVoiceEnabledState();
        }

        UpdateAudioOutputState();

        AdjustSpatialFalloff();
    }

    private void ContentSpaceManager_ContentSpaceLoadFailed(ContentSpaceManager.ContentSpaceLoadFailedReason reason, string error, string message)
    {
        // Clears the suppression flag so later voice-state updates apply again, even though no
        // space was activated.
        PlayerAudio.SuppressChanges = false;
    }

    private void UpdateAudioOutputState()
    {
        bool disableAudioOutput = _contentSpaceManager.ActiveContentSpace == null;
        // Example: local AR and remote AR disables output; local AR and remote Virtual keeps it
        // enabled.
        disableAudioOutput = disableAudioOutput || (IsLocalPlayerInArMode() && IsRemotePlayerInArMode());

        _audioSource.enabled = !disableAudioOutput;
    }

    public void OnPlayerEnteredRoom(Player newPlayer)
    {
    }

    public void OnPlayerLeftRoom(Player otherPlayer)
    {
    }

    public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
    {
    }

    public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
    {
        // The own avatar follows the platform sub-state subscription; remote avatars react only to
        // property changes of their controlling player.
        if (_photonView.IsMine)
        {
            return;
        }

        // With no controller the right side is null, so the comparison is false and nothing
        // updates.
        if (targetPlayer.ActorNumber == GetControllingPlayer()?.ActorNumber)
        {
            UpdateAudioOutputState();
        }
    }

    public void OnMasterClientSwitched(Player newMasterClient)
    {
    }

    /// <summary>
    /// Is local player currently rendering AR content?
    /// </summary>
    private bool IsLocalPlayerInArMode()
    {
        return _platformState != null && _platformState.PlatformSubState.Value == PlatformState.SubState.AR;
    }

    /// <summary>
    /// Is remote player currently rendering AR content?
    /// </summary>
    private bool IsRemotePlayerInArMode()
    {
        return GetRemotePlayerPlatformMode() == PlatformState.SubState.AR;
    }

    private PlatformState.SubState GetRemotePlayerPlatformMode()
    {
        if (GetControllingPlayer() != null &&
            GetControllingPlayer().CustomProperties.TryGetValue(MultiplayerManager.GetUserMetaDataKey(MultiplayerManager.UserDataKey.PlatformMode), out object value))
        {
            // Assumes the stored property converts to SubState; a missing controller or key yields
            // Virtual.
            return (PlatformState.SubState)value;
        }

        return PlatformState.SubState.Virtual;
    }

    private Player GetControllingPlayer()
    {
        return _photonView.Controller;
    }

    private void AdjustSpatialFalloff()
    {
        if (_contentSpaceManager.ActiveContentSpace == null)
        {
            return;
        }

        if (_contentSpaceManager.ActiveContentSpace.IsPhysicalSpace)
        {
            // Physical spaces get a range of 9999, so distance barely limits voice there.
            _audioSource.maxDistance = 9999f;
        }
        else
        {
            _audioSource.maxDistance = _standardSpatialFalloff;
        }
    }
}
