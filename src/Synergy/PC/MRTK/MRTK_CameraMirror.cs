/*
 * Every frame, copies the assigned camera's world position and rotation onto this object, so it
 * follows the camera.
 */
using UnityEngine;

namespace Synergy.PC.MRTK
{
    public class MRTK_CameraMirror : MonoBehaviour
    {
        /// <summary>
        /// Must be set in the Inspector, since Update reads it every frame.
        /// </summary>
        [SerializeField] Transform MainCamera;

        void Update()
        {
            transform.position = MainCamera.position; 
            transform.rotation = MainCamera.rotation;
        }
    }
}
