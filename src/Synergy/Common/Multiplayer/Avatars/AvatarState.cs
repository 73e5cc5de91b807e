/*
 * Groups the avatar list, selection, edit and equipment state in one StateHolder. Reference fields
 * start as null, the edit state starts at None and both avatar choices start at -1, until
 * RPMAvatarManager.Init sets the manager and equipment strings and publishes the state.
 */
using System.Collections.Generic;
using Synergy.SynergyAppState.Avatars;
using Synergy.StateManager;

namespace Synergy.Common.Multiplayer.Avatars
{
    public class AvatarState : StateHolder<AvatarState>
    {
        public StateField<List<RPMAvatarInfo>> AvatarList = new StateField<List<RPMAvatarInfo>>(null);
        public StateField<AvatarEditState> EditState = new StateField<AvatarEditState>(AvatarEditState.None);
        public StateField<RPMAvatarInfo> CurrentAvatar = new StateField<RPMAvatarInfo>(null);
        public StateField<int> CustomAvatarChoice = new StateField<int>(-1);
        public StateField<int> StandardAvatarChoice = new StateField<int>(-1);
        public StateField<SynergyAvatarManager> Manager = new StateField<SynergyAvatarManager>(null);
        public StateField<string> LocalEquipmentString = new StateField<string>(null);
        public StateField<string> PreviewEquipmentString = new StateField<string>(null);
    }
}
