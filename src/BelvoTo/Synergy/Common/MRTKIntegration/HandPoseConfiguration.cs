/*
 * A serializable set of hand-pose settings. It holds a priority, a pose to show while a pointer
 * focuses something, and a list that maps input actions to poses for pointer down. Both action
 * lookups scan that list in order and compare actions with ==.
 */
using System;
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit.Input;
using Synergy.Common.Multiplayer.Avatars;
using UnityEngine;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    [Serializable]
    public class HandPoseConfiguration
    {
        [SerializeField, Tooltip("In case multiple pointers send events, the one with the highest priority will be chosen.")]
        private int _priority;

        public int priority
        {
            get => _priority;
            set => _priority = value;
        }

        [SerializeField]
        private HandPose _focusStayPose;

        public HandPose focusStayPose
        {
            get => _focusStayPose;
            set => _focusStayPose = value;
        }

        [SerializeField]
        private List<PointerDownHandPoseConfiguration> _pointerDownHandPoses;

        public List<PointerDownHandPoseConfiguration> PointerDownHandPoses
        {
            get => _pointerDownHandPoses;
            set => _pointerDownHandPoses = value;
        }

        /// <summary>
        /// Returns the first matching action's pose, or Idle when the action is not configured.
        /// Throws if the list was never assigned.
        /// </summary>
        public HandPose GetPointerDownHandPose(MixedRealityInputAction mixedRealityInputAction)
        {
            var index = _pointerDownHandPoses.FindIndex(x => x.mixedRealityInputAction == mixedRealityInputAction);
            if (index < 0)
                return HandPose.Idle;
            return _pointerDownHandPoses[index].pointerDownHandPose;
        }

        public bool HasSpecificPointerDownHandPose(MixedRealityInputAction mixedRealityInputAction)
        {
            // Uses the same comparison as GetPointerDownHandPose, so true here means that method
            // returns a configured pose rather than the Idle fallback.
            return _pointerDownHandPoses.Exists(x => x.mixedRealityInputAction == mixedRealityInputAction);
        }
    }
}
