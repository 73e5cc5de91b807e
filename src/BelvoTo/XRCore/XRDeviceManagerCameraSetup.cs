/*
 * Inspector-assigned holder for one camera rig's root, head, base and main camera, plus any extra
 * cameras. BaseXRDeviceManager copies the first four from whichever setup is active.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.XRCore
{
    public class XRDeviceManagerCameraSetup : MonoBehaviour
    {
        [SerializeField] private Transform _cameraRigRoot;
        [SerializeField] private Transform _cameraRigHead;
        [SerializeField] private Transform _cameraRigBase;
        [SerializeField] private Camera _cameraRigCamera;
        [SerializeField] private List<Camera> _additionalCameras;
            
        public Transform CameraRigRoot => _cameraRigRoot;
        public Transform CameraRigHead => _cameraRigHead;
        public Transform CameraRigBase => _cameraRigBase;
        public Camera CameraRigCamera => _cameraRigCamera;
        public List<Camera> AdditionalCameras => _additionalCameras;
    }
}
