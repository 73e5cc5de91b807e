/*
 * Sets up a travel button for a backend file. Null files and anything that is not a content-space
 * save are ignored. For spaces, it sets the required permissions on the PermissionInteractable
 * according to whether the author is in the session, and disables the button with a tooltip when
 * jumping is not allowed. The allow check reads the session singleton and the user's permission
 * flags, not the file.
 */
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.PermissionSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;

namespace BelvoTo.Synergy.Shared.UI
{
    public class JumpButtonCondition : MonoBehaviour
    {
        public Button Button;
        public PermissionInteractable PermissionInteractable;

        public void SetState(BackendFileInfo backendFileInfo, bool authorInSession)
        {
            if (backendFileInfo == null)
            {
                return;
            }

            var type = FileUtilities.GetContentTypeFromFileExtension(backendFileInfo.fileExtension);
            if (type != ContentType.ContentSpaceSave)
            {
                // Cannot travel to non-space types.
                return;
            }
            
            PermissionInteractable.permission.SetUserPermission(UserPermission.MoveContents);
            if (authorInSession)
            {
                PermissionInteractable.permission.SetUserPermission(UserPermission.MovePrivateSpaces | UserPermission.MoveSpaces);
            }
            else
            {
                PermissionInteractable.permission.SetUserPermission(UserPermission.RotateContents | UserPermission.ScaleContents | UserPermission.MovePrivateSpaces | UserPermission.MoveSpaces);
            }
            // The button is only ever disabled here and never re-enabled, so once it is
            // non-interactable it stays that way through later calls.
            if (IsJumpingAllowed(backendFileInfo) == false)
            {
                Button.interactable = false;
                Button.GetComponent<SynergyTooltipTrigger>().SetDisableText(GetJumpNotAllowed(backendFileInfo));
            }
        }

        public bool IsJumpingAllowed(BackendFileInfo backendFileInfo)
        {
            SynergySessionState synergySessionState = SynergyStateManager.GetSingleton<SynergySessionState>(false);
            // Tests the permission value as flags. With the author in session, a value holding
            // MovePrivateSpaces or MoveSpaces (alone or combined) passes.
            if((bool)synergySessionState.AuthorInSession && (PermissionManager.UserPermission & (UserPermission.MovePrivateSpaces | UserPermission.MoveSpaces)) == 0)
            {
                return false;
            }
            // Without the author in session, jumping is allowed whatever the user's permissions
            // are.
            return true;
        }

        public string GetJumpNotAllowed(BackendFileInfo backendFileInfo)
        {
            // SetState calls this only after the check has failed, so the permission message is
            // what users see. The second message is returned only when jumping is allowed.
            if (IsJumpingAllowed(backendFileInfo) == false)
            {
                return "You do not have permission to travel to room";
            }
            return "Cannot travel to room";
        }
    }
}
