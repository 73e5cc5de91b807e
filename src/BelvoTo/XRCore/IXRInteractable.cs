/*
 * Contract for a grabbable XR object: allowed interaction kinds, grab state, the current
 * interactor pose, grab and release events, and calls to grab or force a release.
 */
using System;
using UnityEngine;

namespace BelvoTo.XRCore
{
    public interface IXRInteractable
    {
        bool IsGrabbable { get; }
        bool IsDirectInteractable { get; }
        bool IsRemoteInteractable { get; }
        bool IsGrabbed { get; }

        Vector3 GetCurrentInteractorPosition();
        Quaternion GetCurrentInteractorRotation();

        event Action OnGrabbed;
        event Action OnReleased;
        void GrabNextFrame(Transform controllerTransform);
        void ForceRelease();
    }
}
