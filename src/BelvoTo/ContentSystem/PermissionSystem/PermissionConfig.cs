/*
 * Keeps PermissionManager's global permission in line with the user's role in the selected
 * workspace. Awake publishes the serialized default at once, then waits for the SynergyUserState
 * singleton. Once that singleton exists, a subscription to its SelectedWorkSpace maps each
 * workspace change to a UserPermission and pushes it through RefreshUserPermission. The latest
 * instance to wake becomes the static instance.
 */
using System;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.PermissionSystem
{
    public class PermissionConfig : MonoBehaviour
    {
        [SerializeField]
        UserPermission _defaultUserPermission = UserPermission.Any;
        UserPermission _workspaceUserPermission = UserPermission.Any;
        
        static PermissionConfig _instance;
        SynergyUserState _userState;
        
        void Awake()
        {
            // Seeded from the default so RefreshUserPermission publishes the default until a
            // workspace role arrives.
            _workspaceUserPermission = _defaultUserPermission;
            
            if (_instance == null)
                _instance = this;
            else
            {
                // Destroy removes the earlier component, not its GameObject, so the most recently
                // awakened config becomes the instance.
                Destroy(_instance);
                _instance = this;
            }

            PermissionManager.SetPermission(_defaultUserPermission);
            
            SynergyStateManager.WaitForSingleton<SynergyUserState>(this, UserStateLoaded);
        }

        private void UserStateLoaded()
        {
            _userState = SynergyStateManager.GetSingleton<SynergyUserState>();
            // Needs _userState from the line above, because the parameterless handler reads
            // SelectedWorkSpace from it.
            SynergyStateManager.Subscribe<PermissionConfig>(this, OnUserLoggedIntoWorkspace, _userState.SelectedWorkSpace);
        }

        void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions<PermissionConfig>(this);
        }
        
        void OnUserLoggedIntoWorkspace()
        {
            OnUserLoggedIntoWorkspace("", _userState.SelectedWorkSpace);
        }

        void OnUserLoggedIntoWorkspace(string arg1, InternalBackend.WorkspaceAccess workspaceAccess)
        {
            
            // A missing workspace access falls back to None. None maps to Viewer below, as does
            // any role not listed.
            InternalBackend.SynergyRole nextState = workspaceAccess?.Role ?? InternalBackend.SynergyRole.None;
            
            switch (nextState)
            {
                case InternalBackend.SynergyRole.Guest:
                    _workspaceUserPermission = UserPermission.Guest;
                    break;
                case InternalBackend.SynergyRole.None:
                    _workspaceUserPermission = UserPermission.Viewer;
                    break;
                case InternalBackend.SynergyRole.Author:
                    _workspaceUserPermission = UserPermission.Author;
                    break;
                case InternalBackend.SynergyRole.Admin:
                    _workspaceUserPermission = UserPermission.Admin;
                    break;
                default:
                    _workspaceUserPermission = UserPermission.Viewer;
                    break;
            }

            RefreshUserPermission();
        }

        public void RefreshUserPermission()
        {
            PermissionManager.SetPermission(_workspaceUserPermission);
        }
    }
}
