using System;
using UnityEngine;
using BelvoTo.Synergy.Shared.Tools;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// Blocks the pointer's layer-based hand poses while a tool is held, so the hand keeps its
    /// grip pose whatever the pointer focuses.
    /// </summary>
    public class MRTK_PointerHandPoseBlocker : MonoBehaviour
    {
        public event Action<bool> PoseBlockUpdated;

        private void OnEnable()
        {
            ToolWrapperBase.OnToolGrabbed += OnToolGrabbed;
            ToolWrapperBase.OnToolReleased += OnToolReleased;
        }

        private void OnDisable()
        {
            ToolWrapperBase.OnToolGrabbed -= OnToolGrabbed;
            ToolWrapperBase.OnToolReleased -= OnToolReleased;
        }

        private void OnToolGrabbed()
        {
            PoseBlockUpdated?.Invoke(true);
        }

        private void OnToolReleased()
        {
            PoseBlockUpdated?.Invoke(false);
        }
    }
}
