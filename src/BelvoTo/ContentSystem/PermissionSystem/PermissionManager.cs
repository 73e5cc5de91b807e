/*
 * Holds the process-wide user permission and a global block flag, and tells subscribers when
 * either changes. The setters and SetPermission fire the change events only when the value
 * differs. Subscribing to either event also calls the new handler at once with the current state,
 * so late subscribers start in sync. HasPermission checks a SynergyPermission's required flags
 * against the current permission, and either block flag vetoes it.
 */
using System;
using UnityEngine;

namespace BelvoTo.ContentSystem.PermissionSystem
{
    public static class PermissionManager
    {
        public delegate void PermissionsChangedHandler(UserPermission userPermission);

        private static bool _globalBlock;
        private static event Action _permissionsChangedNoParams;
        private static event PermissionsChangedHandler _permissionsChanged;
        private static UserPermission _userPermission;

        public static bool GlobalBlock
        {
            get => _globalBlock;
            set
            {
                if (_globalBlock == value)
                    return;
                _globalBlock = value;
                InvokeSettingsChanged();
            }
        }

        public static event Action PermissionsChangedNoParams
        {
            add
            {
                // Called before it is added and without a try block, so a handler that throws here
                // propagates and is never subscribed.
                value.Invoke();
                _permissionsChangedNoParams += value; 
            }
            remove => _permissionsChangedNoParams -= value;
        }

        public static event PermissionsChangedHandler PermissionsChanged
        {
            add
            {
                // Unlike the parameterless event, a throw from this first call is logged and the
                // handler is still added.
                try
                {
                    value.Invoke(_userPermission);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }

                _permissionsChanged += value;
            }
            remove => _permissionsChanged -= value;
        }

        public static UserPermission UserPermission
        {
            get => _userPermission;
            set
            {
                if (value == _userPermission)
                    return;
                _userPermission = value;
                InvokeSettingsChanged();
            }
        }

        private static void InvokeSettingsChanged()
        {
            // Separate try blocks stop a throwing parameterless handler from blocking the typed
            // ones. Within one multicast call, handlers after the one that throws are skipped.
            try
            {
                _permissionsChangedNoParams?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }

            try
            {
                _permissionsChanged?.Invoke(_userPermission);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
        
        public static void SetPermission(UserPermission toUserPermission)
        {
            //To avoid invoking the changes twice
            bool invokeSettingsChanged = _userPermission != toUserPermission;
            _userPermission = toUserPermission;
                
            if(invokeSettingsChanged)
                InvokeSettingsChanged();
        }

        public static SynergyPermission ToPermission()
        {
            return new SynergyPermission(){ UserPermission = UserPermission, OverrideBlockPermission = GlobalBlock };
        }

        public static void SetPermission(SynergyPermission permission)
        {
            SetPermission(permission.UserPermission);
            // Can raise the change events twice, once for the role and once for the block flag, if
            // both differ.
            GlobalBlock = permission.OverrideBlockPermission;
        }

        public static bool HasPermission(SynergyPermission permission)
        {
            // Either block wins, whether it is the global one or the permission's own override,
            // regardless of role.
            if (GlobalBlock || permission.OverrideBlockPermission)
                return false;

            if (UserPermission == UserPermission.None || permission.UserPermission == UserPermission.None)
                return false;
            
            // Admin satisfies an Author requirement: required Author with current Admin returns
            // true here.
            if (permission.UserPermission == UserPermission.Author)
            {
                if (UserPermission.HasFlag(UserPermission.Author) || UserPermission.HasFlag(UserPermission.Admin))
                    return true;
            }
            
            // HasFlag is true when every bit of the current permission is in the required mask, so
            // required Viewer|Author with current Viewer passes. Any on either side also passes.
            return permission.UserPermission == UserPermission.Any || UserPermission == UserPermission.Any || permission.UserPermission.HasFlag(UserPermission);
        }

        public static bool AuthorOrHigher()
        {
            // Exact comparison, so a combined flag value counts as neither Author nor Admin.
            return _userPermission == UserPermission.Author || _userPermission == UserPermission.Admin;
        }
        
        public static bool ViewerOrHigher()
        {
            return _userPermission == UserPermission.Viewer || AuthorOrHigher();
        }
    }
}
