/*
 * Keeps a local copy of the backend user display name and can write a new name back. Init waits
 * until the SynergyBackendUserSettings singleton exists, then subscribes so each change to
 * UserDisplayName refreshes the cached copy. Subscriptions are dropped when the component is
 * destroyed.
 */
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;

namespace BelvoTo.Synergy.Shared.Network
{
    public class UserNameManager : MonoBehaviour
    {
        /// <summary>
        /// Last display name read from the backend settings; only FindAndSetUsername updates it.
        /// </summary>
        private string _backendSavedUsername = "";
        private SynergyBackendUserSettings _backendUserSettings;

        public void Init()
        {
            SynergyStateManager.WaitForSingleton<SynergyBackendUserSettings>(this, SubscribeToBackend);
        }

        private void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        private void SubscribeToBackend()
        {
            _backendUserSettings = SynergyStateManager.GetSingleton<SynergyBackendUserSettings>(false);
            SynergyStateManager.Subscribe(this, OnDisplayNameChanged, _backendUserSettings.UserDisplayName);
        }

        private void OnDisplayNameChanged()
        {
            FindAndSetUsername();
        }

        private void FindAndSetUsername()
        {
            if (_backendUserSettings != null)
            {
                _backendSavedUsername = _backendUserSettings.UserDisplayName.Value;
            }
        }

        private void SaveUserName(string username)
        {
            // When the settings singleton is available, the name goes through the shared state.
            // Otherwise it is sent straight to the storage manager, unless it matches the cached
            // name.
            if (_backendUserSettings != null)
            {
                _backendUserSettings.UserDisplayName.Set(username, false);
            }
            else
            {
                if (_backendSavedUsername == username)
                {
                    return;
                }

                ContentSystem.ContentSystemManager.Instance.StorageManager.UpdatePlayerUsername(
                    username,
                    InternalBackend.OperationPriority.Medium,
                    () => SynergyNetLog.Log("UserName saved to backend", username),
                    error => SynergyNetLog.Log("Saving username to backend failed with error:", error.ErrorText)
                );
            }
        }
    }
}
