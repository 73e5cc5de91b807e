/*
 * Keeps one Agora VideoSurface per remote video user, keyed by player id. Init hooks the manager's
 * add and remove events and then shows a screen for each user already listed, so users present
 * before Init also get one. Showing a user first removes any screen held for that player id, so a
 * repeated add replaces the screen instead of doubling it. OnDestroy unhooks both events.
 */
using System.Collections.Generic;
using Agora.Rtc;
using Modules.RemoteVideoSystem;
using UnityEngine;

namespace Synergy.Common.VideoChat
{
    /// <summary>
    /// Shows one video screen per remote user the remote video manager knows, and removes it when
    /// the user goes.
    /// </summary>
    public class VideoChatScreenController : MonoBehaviour
    {
        [SerializeField] private Transform _screenParent;
        [SerializeField] private VideoSurface _screenPrefab;

        private RemoteVideoManager _remoteVideoManager;
        private readonly Dictionary<string, VideoSurface> _screens = new Dictionary<string, VideoSurface>();

        public void Init(RemoteVideoManager remoteVideoManager)
        {
            _remoteVideoManager = remoteVideoManager;
            if (_remoteVideoManager == null)
            {
                // Without a manager nothing is hooked and no screen appears; OnDestroy then has
                // nothing to unhook.
                return;
            }

            _remoteVideoManager.RemoteUserAdded += ShowScreen;
            _remoteVideoManager.RemoteUserRemoved += RemoveScreen;
            foreach (var remoteUser in _remoteVideoManager.RemoteUsers)
            {
                ShowScreen(remoteUser);
            }
        }

        private void ShowScreen(RemoteVideoManager.RemoteVideoUser remoteUser)
        {
            RemoveScreen(remoteUser);
            // With no parent set in the inspector, screens go under this object.
            var parent = _screenParent != null ? _screenParent : transform;
            var screen = _screenPrefab != null
                ? Instantiate(_screenPrefab, parent)
                : new GameObject("VideoScreen").AddComponent<VideoSurface>();
            // The bare new GameObject gets its parent only here; passing false keeps its local
            // transform rather than its world position.
            screen.transform.SetParent(parent, false);
            screen.name = "VideoScreen " + remoteUser.Nickname;
            // Binds the surface to the remote user's uid in the user's channel.
            screen.SetForUser(remoteUser.Uid, remoteUser.ChannelName, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE);
            screen.SetEnable(true);
            _screens[remoteUser.PlayerId] = screen;
        }

        private void RemoveScreen(RemoteVideoManager.RemoteVideoUser remoteUser)
        {
            if (_screens.TryGetValue(remoteUser.PlayerId, out var screen))
            {
                _screens.Remove(remoteUser.PlayerId);
                Destroy(screen.gameObject);
            }
        }

        private void OnDestroy()
        {
            if (_remoteVideoManager != null)
            {
                _remoteVideoManager.RemoteUserAdded -= ShowScreen;
                _remoteVideoManager.RemoteUserRemoved -= RemoveScreen;
            }
        }
    }
}
