/*
 * Picks a hand-pose configuration for whatever the pointer on this object focuses. An
 * MRTK_HandPoseOverrider on the focused object or one of its parents takes precedence and is
 * turned into a new configuration. Otherwise, unless the sibling blocker has switched layer checks
 * off, the entries whose layer mask contains the focused object's layer compete by priority. The
 * blocker's PoseBlockUpdated event is the only writer of the skip flag, hooked in Awake and
 * unhooked in OnDestroy.
 */
using System;
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using UnityEngine;
using BelvoTo.Synergy.Common.MRTKIntegration;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    [RequireComponent(typeof(IMixedRealityPointer))]
    public class MRTK_PointerHandPoseConfigurations : MonoBehaviour, MRTK_IPointerHandPoseConfiguration
    {
        /// <summary>
        /// Override pointer-down poses are registered only under this action, so the trigger uses
        /// them only when the pressed action compares equal to it.
        /// </summary>
        private readonly MixedRealityInputAction _grabbableAction =
            new MixedRealityInputAction(7, "Grip Press", AxisType.SingleAxis);

        #region Lifecycle

        private void Awake()
        {
            _handPoseBlocker = GetComponent<MRTK_PointerHandPoseBlocker>();
            if (_handPoseBlocker != null)
                _handPoseBlocker.PoseBlockUpdated += OnPoseBlockUpdated;
        }

        private void OnDestroy()
        {
            if (_handPoseBlocker != null)
                _handPoseBlocker.PoseBlockUpdated -= OnPoseBlockUpdated;
        }

        #endregion

        public HandPoseConfiguration GetConfiguration()
        {
            var mixedRealityPointer = GetComponent<IMixedRealityPointer>();
            if (mixedRealityPointer == null)
                return null;
            var focusedObject = mixedRealityPointer.Result.Details.Object;

            var overrideConfiguration = CheckForOverride(focusedObject, mixedRealityPointer);
            if (overrideConfiguration != null)
                return overrideConfiguration;

            // While blocked, overrides still apply, but layer-based entries are ignored.
            if (_skipLayerCheck)
                return null;

            HandPoseConfiguration result = null;
            // Strict > keeps the earlier entry on ties. For example, priorities 3, 3 return the
            // first, unlike the trigger's own tie rule.
            foreach (var data in _data)
            {
                if (!IsCorrectLayer(focusedObject, data))
                    continue;

                if (result == null)
                    result = data.handPoseConfiguration;
                else if (data.handPoseConfiguration.priority > result.priority)
                    result = data.handPoseConfiguration;
            }

            return result;
        }

        #region LayerHandling

        [Serializable]
        private class Data
        {
            [Header("Conditions")]
            [SerializeField] private LayerMask _layerMask;

            public LayerMask layerMask => _layerMask;

            [Header("Pose")]
            [SerializeField] private HandPoseConfiguration _handPoseConfiguration;

            public HandPoseConfiguration handPoseConfiguration => _handPoseConfiguration;
        }

        [SerializeField] private List<Data> _data;

        /// <summary>
        /// The mask contains the layer exactly when OR-ing its bit changes nothing. With layer 5,
        /// mask 32 gives 32|32 == 32, which is true, while mask 1 gives 33 != 1, which is false.
        /// With nothing focused, only an empty mask matches.
        /// </summary>
        private bool IsCorrectLayer(GameObject focusedObject, Data data)
        {
            if (focusedObject == null)
                return data.layerMask == 0;
            return data.layerMask == (data.layerMask | (1 << focusedObject.layer));
        }

        #endregion

        #region Override Handling

        /// <summary>
        /// A new configuration is built on every call. Its pointer-down list gets an entry only
        /// when the overrider supplies a pointer-down pose, and an overrider being destroyed is
        /// ignored.
        /// </summary>
        private HandPoseConfiguration CheckForOverride(GameObject focusedObject, IMixedRealityPointer mixedRealityPointer)
        {
            HandPoseConfiguration result = null;
            // When the pointer focuses nothing there is no override to look up.
            var handPoseOverride = focusedObject != null
                ? focusedObject.GetComponentInParent<MRTK_HandPoseOverrider>()
                : null;
            if (handPoseOverride != null && !handPoseOverride.BeingDestroyed &&
                handPoseOverride.GetHandPoseConfiguration(mixedRealityPointer, out var configurationTuple))
            {
                var pointerDownPoseConfigurations = new List<PointerDownHandPoseConfiguration>();
                result = new HandPoseConfiguration
                {
                    priority = configurationTuple.priority,
                    focusStayPose = configurationTuple.focusStayPose,
                    PointerDownHandPoses = pointerDownPoseConfigurations
                };
                if (configurationTuple.pointerDownHandPose != null)
                    pointerDownPoseConfigurations.Add(new PointerDownHandPoseConfiguration
                    {
                        mixedRealityInputAction = _grabbableAction,
                        pointerDownHandPose = configurationTuple.pointerDownHandPose.Value
                    });
            }

            return result;
        }

        #endregion

        private MRTK_PointerHandPoseBlocker _handPoseBlocker;

        private void OnPoseBlockUpdated(bool block)
        {
            _skipLayerCheck = block;
        }

        private bool _skipLayerCheck;
    }
}
