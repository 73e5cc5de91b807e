/*
 * Drives the avatar's left and right hand poses from MRTK pointer and focus events, received as a
 * global handler. Focus changes keep, per hand, the pointers whose focus target yields a pose
 * configuration, then flag that hand. LateUpdate applies the focus pose of the highest-priority
 * entry, or Idle when there is none. A pointer down whose configuration maps the pressed action
 * sets that pose and locks the hand, so focus changes only update the lists until pointer up
 * unlocks it. SetPose reads the tracker passed to Initialize, so Initialize has to run before any
 * pose is set.
 */
using System;
using System.Collections.Generic;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.Input;
using Microsoft.MixedReality.Toolkit.Utilities;
using Synergy.Common.Multiplayer.Avatars;
using UnityEngine;
using VRMeetingRoom.Avatar;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    public class MRTK_HandPoseTrigger : MonoBehaviour, IMixedRealityPointerHandler, IMixedRealityFocusChangedHandler, IMixedRealityFocusHandler
    {

        /// <summary>
        /// Static, so subscribers receive poses from every instance; the bool is true for the left
        /// hand.
        /// </summary>
        public static event Action<HandPose, bool> OnSetPose;

        private HandSpawnerAndTracker _handSpawnerAndTracker;
        private Multiplayer.IMatchMaker _matchMaker;

        /// <summary>
        /// Subscribes to EventLeftRoom, and OnDestroy unsubscribes; each call adds one more
        /// subscription.
        /// </summary>
        public void Initialize(HandSpawnerAndTracker handSpawnerAndTracker, Multiplayer.IMatchMaker matchMaker)
        {
            _handSpawnerAndTracker = handSpawnerAndTracker;
            _matchMaker = matchMaker;
            _matchMaker.EventLeftRoom += MatchMaker_EventLeftRoom;
        }

        #region Lifecycle

        /// <summary>
        /// Registering with the input system as a global handler delivers pointer and focus events
        /// no matter which object is focused. Without an input system nothing is registered.
        /// </summary>
        private void OnEnable()
        {
            if (CoreServices.InputSystem == null)
                return;
            CoreServices.InputSystem.RegisterHandler<IMixedRealityPointerHandler>(this);
            CoreServices.InputSystem.RegisterHandler<IMixedRealityFocusChangedHandler>(this);
            CoreServices.InputSystem.RegisterHandler<IMixedRealityFocusHandler>(this);
        }

        private void OnDisable()
        {
            if (CoreServices.InputSystem == null)
                return;
            CoreServices.InputSystem.UnregisterHandler<IMixedRealityPointerHandler>(this);
            CoreServices.InputSystem.UnregisterHandler<IMixedRealityFocusChangedHandler>(this);
            CoreServices.InputSystem.UnregisterHandler<IMixedRealityFocusHandler>(this);
        }

        /// <summary>
        /// Several focus or pointer-up events in one frame collapse into one pose change per hand
        /// here. A Locked hand is never UpdateNeeded, so this method leaves it alone.
        /// </summary>
        private void LateUpdate()
        {
            if (_leftFocusChangedUpdate == FocusChangedUpdate.UpdateNeeded)
            {
                _leftFocusChangedUpdate = FocusChangedUpdate.Done;
                var handPoseConfiguration = GetConfiguration(_leftPointers);
                if (handPoseConfiguration != null)
                    SetLeftPose(handPoseConfiguration.focusStayPose);
                else
                    SetLeftPose(HandPose.Idle);
            }

            if (_rightFocusChangedUpdate == FocusChangedUpdate.UpdateNeeded)
            {
                _rightFocusChangedUpdate = FocusChangedUpdate.Done;
                var handPoseConfiguration = GetConfiguration(_rightPointers);
                if (handPoseConfiguration != null)
                    SetRightPose(handPoseConfiguration.focusStayPose);
                else
                    SetRightPose(HandPose.Idle);
            }
        }

        /// <summary>
        /// Picks the highest priority, and ties go to the later entry because of &lt;=. For
        /// example, priorities 2, 5, 5 select the third entry. An empty list returns null, which
        /// LateUpdate turns into Idle.
        /// </summary>
        private HandPoseConfiguration GetConfiguration(List<HandPoseConfigurationsData> list)
        {
            HandPoseConfiguration handPoseConfiguration = null;
            foreach (var handPoseConfigurationsData in list)
                if (handPoseConfiguration == null)
                    handPoseConfiguration = handPoseConfigurationsData.handPoseConfiguration;
                else if (handPoseConfiguration.priority <= handPoseConfigurationsData.handPoseConfiguration.priority)
                    handPoseConfiguration = handPoseConfigurationsData.handPoseConfiguration;

            return handPoseConfiguration;
        }

        private void OnDestroy()
        {
            if (_matchMaker != null)
                _matchMaker.EventLeftRoom -= MatchMaker_EventLeftRoom;
        }

        #endregion

        #region Hand related methods

        /// <summary>
        /// The left list is checked first. Only pointers whose configuration explicitly maps the
        /// pressed action qualify, so an unmapped action leaves the focus pose and the lock
        /// unchanged.
        /// </summary>
        public void OnPointerDown(MixedRealityPointerEventData eventData)
        {
            HandPoseConfiguration handPoseConfiguration;
            if (GetConfiguration(_leftPointers, eventData, out handPoseConfiguration))
            {
                SetLeftPose(handPoseConfiguration.GetPointerDownHandPose(eventData.MixedRealityInputAction));
                _leftFocusChangedUpdate = FocusChangedUpdate.Locked;
            }
            else if (GetConfiguration(_rightPointers, eventData, out handPoseConfiguration))
            {
                SetRightPose(handPoseConfiguration.GetPointerDownHandPose(eventData.MixedRealityInputAction));
                _rightFocusChangedUpdate = FocusChangedUpdate.Locked;
            }
        }

        public void OnPointerDragged(MixedRealityPointerEventData eventData)
        {
        }

        /// <summary>
        /// Unlocks by handedness even if the hand was never locked, so the next LateUpdate
        /// reapplies the current focus pose.
        /// </summary>
        public void OnPointerUp(MixedRealityPointerEventData eventData)
        {
            var handedness = eventData.Handedness;
            if (handedness == Handedness.Left)
                _leftFocusChangedUpdate = FocusChangedUpdate.UpdateNeeded;
            if (handedness == Handedness.Right)
                _rightFocusChangedUpdate = FocusChangedUpdate.UpdateNeeded;
        }

        /// <summary>
        /// Matches the exact pointer instance and skips configurations without the pressed action.
        /// ProcessOnFocusChanged keeps at most one entry per pointer in a list, so at most one
        /// entry can match here.
        /// </summary>
        private bool GetConfiguration(List<HandPoseConfigurationsData> list, MixedRealityPointerEventData mixedRealityPointerEventData, out HandPoseConfiguration handPoseConfiguration)
        {
            handPoseConfiguration = null;
            foreach (var handPoseConfigurationsData in list)
            {
                if (!ReferenceEquals(handPoseConfigurationsData.mixedRealityPointer, mixedRealityPointerEventData.Pointer))
                    continue;

                if (!handPoseConfigurationsData.handPoseConfiguration.HasSpecificPointerDownHandPose(mixedRealityPointerEventData.MixedRealityInputAction))
                    continue;
                if (handPoseConfiguration == null)
                    handPoseConfiguration = handPoseConfigurationsData.handPoseConfiguration;
                else if (handPoseConfiguration.priority <= handPoseConfigurationsData.handPoseConfiguration.priority)
                    handPoseConfiguration = handPoseConfigurationsData.handPoseConfiguration;
            }

            return handPoseConfiguration != null;
        }

        public void OnPointerClicked(MixedRealityPointerEventData eventData)
        {
        }

        public void OnBeforeFocusChange(FocusEventData eventData)
        {
        }

        /// <summary>
        /// The configuration comes from the pointer's new focus. Pointers that are neither left nor
        /// right are ignored. ProcessOnFocusChanged runs before the Locked check in the &amp;&amp;
        /// chain, so the list stays current while locked and pointer up later sees the real focus.
        /// </summary>
        public void OnFocusChanged(FocusEventData eventData)
        {
            var configuration = GetHandPoseConfiguration(eventData.Pointer);
            var handedness = HandPoseUtils.GetHandedness(eventData.Pointer);
            if (handedness == Handedness.Left && ProcessOnFocusChanged(_leftPointers, eventData, configuration) && _leftFocusChangedUpdate != FocusChangedUpdate.Locked)
            {
                _leftFocusChangedUpdate = FocusChangedUpdate.UpdateNeeded;
            }
            else if (handedness == Handedness.Right && ProcessOnFocusChanged(_rightPointers, eventData, configuration) && _rightFocusChangedUpdate != FocusChangedUpdate.Locked)
            {
                _rightFocusChangedUpdate = FocusChangedUpdate.UpdateNeeded;
            }
        }

        /// <summary>
        /// Returns whether the list changed. A null configuration removes every entry for this
        /// pointer; otherwise the pointer's older entries are replaced by a single new entry.
        /// </summary>
        private bool ProcessOnFocusChanged(List<HandPoseConfigurationsData> list, FocusEventData eventData, HandPoseConfiguration configuration)
        {
            if (configuration == null)
                return list.RemoveAll(x => ReferenceEquals(x.mixedRealityPointer, eventData.Pointer)) > 0;

            list.RemoveAll(x => ReferenceEquals(x.mixedRealityPointer, eventData.Pointer));
            list.Add(new HandPoseConfigurationsData
            {
                mixedRealityPointer = eventData.Pointer,
                handPoseConfiguration = configuration
            });
            // Reports a change even when the same configuration replaces itself, so refocusing
            // always triggers re-evaluation.
            return true;
        }

        public void OnFocusEnter(FocusEventData eventData)
        {
        }

        public void OnFocusExit(FocusEventData eventData)
        {
        }

        #endregion

        /// <summary>
        /// The focused object's own component wins. The pointer's component is used only when the
        /// object has none, so an object component that returns null blocks that fallback. Returns
        /// null when nothing is focused or the pointer isn't a MonoBehaviour.
        /// </summary>
        private HandPoseConfiguration GetHandPoseConfiguration(IMixedRealityPointer mixedRealityPointer)
        {
            var focusedObject = mixedRealityPointer?.Result?.Details.Object;
            if (focusedObject == null)
                return null;
            var objectConfiguration = focusedObject.GetComponent<MRTK_IObjectHandPoseConfiguration>();
            if (objectConfiguration == null)
            {
                var mixedRealityPointerMonoBehaviour = mixedRealityPointer as MonoBehaviour;
                if (mixedRealityPointerMonoBehaviour == null)
                    return null;
                var parentConfiguration = mixedRealityPointerMonoBehaviour.GetComponent<MRTK_IPointerHandPoseConfiguration>();
                return parentConfiguration?.GetConfiguration();
            }

            var configuration = objectConfiguration.GetConfiguration(mixedRealityPointer);
            return configuration;
        }

        #region Set Poses

        private void SetLeftPose(HandPose handPose)
        {
            SetPose(handPose, true);
        }

        private void SetRightPose(HandPose handPose)
        {
            SetPose(handPose, false);
        }

        /// <summary>
        /// With no avatar or hand, the pose isn't applied, but OnSetPose is still raised.
        /// </summary>
        private void SetPose(HandPose handPose, bool isLeft)
        {
            if (_handSpawnerAndTracker.avatar != null)
            {
                var hand = isLeft
                    ? _handSpawnerAndTracker.avatar.LeftHand
                    : _handSpawnerAndTracker.avatar.RightHand;
                if (hand != null)
                    hand.SetHandPose(handPose, false, false);
            }

            OnSetPose?.Invoke(handPose, isLeft);
        }

        #endregion

        /// <summary>
        /// Setting Done clears pending updates and locks, so a later LateUpdate doesn't replace
        /// these Idle poses. The tracked pointer lists are kept.
        /// </summary>
        private void MatchMaker_EventLeftRoom()
        {
            _leftFocusChangedUpdate = FocusChangedUpdate.Done;
            _rightFocusChangedUpdate = FocusChangedUpdate.Done;
            SetLeftPose(HandPose.Idle);
            SetRightPose(HandPose.Idle);
        }

        #region Fields

        /// <summary>
        /// Per hand, one entry for each pointer currently focusing something that has a
        /// configuration.
        /// </summary>
        private List<HandPoseConfigurationsData> _leftPointers = new List<HandPoseConfigurationsData>();
        private List<HandPoseConfigurationsData> _rightPointers = new List<HandPoseConfigurationsData>();

        private class HandPoseConfigurationsData
        {
            public IMixedRealityPointer mixedRealityPointer;
            public HandPoseConfiguration handPoseConfiguration;
        }

        private FocusChangedUpdate _leftFocusChangedUpdate = FocusChangedUpdate.Done;
        private FocusChangedUpdate _rightFocusChangedUpdate = FocusChangedUpdate.Done;

        /// <summary>
        /// Done means nothing is pending, UpdateNeeded means LateUpdate re-evaluates, and Locked
        /// holds a pointer-down pose. Only OnPointerUp or leaving the room clears Locked.
        /// </summary>
        private enum FocusChangedUpdate
        {
            Done,
            UpdateNeeded,
            Locked
        }

        #endregion
    }
}
