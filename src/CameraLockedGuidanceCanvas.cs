/*
 * Keeps this object a set distance in front of a camera, offset in the camera's own axes, and can
 * also copy the camera's rotation. The placement runs in LateUpdate and, when
 * _useBeforeRenderUpdate is set, again through Application.onBeforeRender, so it uses the camera
 * pose of the frame about to be drawn. When no camera is assigned, Camera.main is used.
 */
using UnityEngine;

public class CameraLockedGuidanceCanvas : MonoBehaviour
{   
    [Header("Target")]
    [SerializeField] private Camera _targetCamera;

    [Header("Placement")]
    [SerializeField] private float _distanceFromCamera = 1.5f;
    [SerializeField] private Vector3 _localOffset = Vector3.zero;

    [Header("Behavior")]
    [SerializeField] private bool _matchCameraRotation = true;
    [SerializeField] private bool _useBeforeRenderUpdate = true;

    private void OnEnable()
    {
        ResolveCamera();

        if (_useBeforeRenderUpdate)
        {
            Application.onBeforeRender += FollowCamera;
        }
    }

    private void OnDisable()
    {
        if (_useBeforeRenderUpdate)
        {
            Application.onBeforeRender -= FollowCamera;
        }
    }

    private void LateUpdate()
    {
        FollowCamera();
    }

    private void FollowCamera()
    {
        ResolveCamera();

        if (_targetCamera == null)
        {
            return;
        }

        Transform camTransform = _targetCamera.transform;
        
        // The target is the camera position, plus _distanceFromCamera along its forward, plus
        // _localOffset turned into world space by TransformVector, which also applies the camera's
        // scale. With distance 1.5 and offset (0, 0.2, 0) on an unscaled camera, the object sits
        // 1.5 units ahead and 0.2 units along the camera's up.
        transform.position =
            camTransform.position +
            (camTransform.forward * _distanceFromCamera) +
            camTransform.TransformVector(_localOffset);

        if (_matchCameraRotation)
        {
            transform.rotation = camTransform.rotation;
        }
    }

    /// <summary>
    /// Called on every follow, so a camera that is later destroyed, and so compares equal to null
    /// in Unity, is replaced by Camera.main. If Camera.main is also null, FollowCamera returns
    /// without moving anything.
    /// </summary>
    private void ResolveCamera()
    {
        if (_targetCamera != null)
        {
            return;
        }
        
        _targetCamera = Camera.main;
    }
}
