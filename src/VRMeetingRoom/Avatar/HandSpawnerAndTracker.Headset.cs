using System;
using UnityEngine;
using BelvoTo.XRCore;

namespace VRMeetingRoom.Avatar {
    public partial class HandSpawnerAndTracker {
        /// <summary>
        /// Spawns the user's own avatar once a headset is there; its hands wait for the
        /// controllers, and unless equipment shows on self, the parts only others should see are
        /// hidden.
        /// </summary>
        private void OnHeadsetAdded() {
            if (_avatar != null || !_avatarManager.TrySpawnAvatarModel(_settings, out _avatar)) {
                return;
            }
            _avatar.SetIsLocal(true);
            if (!_equipmentVisibleOnSelf) {
                _avatar.SetFinalModifications(SetFinalModifications);
            }
            _avatar.SetLeftHandEnabled(false);
            _avatar.SetRightHandEnabled(false);

            _xrDeviceManager.DeviceDisappeared += new Action<BaseXRDeviceManager.XRDeviceType>(this.OnControllerRemoved);
            _controllerListenerAdded = true;
        }
    }
}
