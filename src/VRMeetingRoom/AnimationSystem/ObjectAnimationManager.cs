using System;
using System.Collections.Generic;
using UnityEngine;
using Microsoft.MixedReality.Toolkit.UI;
using Microsoft.MixedReality.Toolkit.UI.BoundsControl;
using BelvoTo.Synergy.Common.MRTKIntegration;
using VRMeetingRoom.AnimationSystem.ContentSystem;
using VRMeetingRoom.AnimationSystem.Easing;
using VRMeetingRoom.AnimationSystem.Serialization;

namespace VRMeetingRoom.AnimationSystem 
{
    /* The manager for controlling animations and keyframes */
    public class ObjectAnimationManager : MonoBehaviour
    {
        /// <summary>
        /// Distances are in world units. The progress threshold is not read anywhere in this class.
        /// </summary>
        [Header("References")]
        [SerializeField] private ReferenceManager _referenceManager;
        [SerializeField] private AnimationObjectSelector _objectSelector;
        [SerializeField] private GameObject _samplePointPrefab;
        [SerializeField] private GameObject _animationPathPrefab;
        [SerializeField] private GameObject _dataContainerPrefab;

        [Header("Keyframe Settings")]
        [SerializeField] private float _samplePointDistanceThreshold = 0.5f;
        [SerializeField] private float _samplePointProgressThreshold = 0.05f;

        private Dictionary<GameObject, int> _animatedObjectMap = new Dictionary<GameObject, int>();
        private List<ObjectAnimationData> _animationDataList = new List<ObjectAnimationData>();
        private GameObject _currentAnimationObject = null;
        private BoundsControl _currentAnimationObjectBounds = null;
        private ObjectManipulator _currentAnimationObjectManipulator = null;
        private BoundsControlOverride _currentAnimationObjectBoundsOverride = null;
        private AnimationViewer _currentAnimationViewer = null;
        private int _currentActiveKeyframeIndex = 0;

        private AnimationSpawner _animationSpawner = null;

        // Animation playback variables
        public bool IsPlaying { get { return _playAnimation; } }
        private bool _playAnimation = false;
        private float _animationInterpolationTime = 0f;
        
        // Data recording variables
        private bool _animationDragActive = false;

        // Event list for UI updates
        public event Action<float> AnimationDurationChangedEvent;
        public event Action<float> AnimationProgressChangedEvent;
        public event Action<int> KeyframeSelectedEvent;
        public event Action KeyframesChangedEvent;

        // Fast lookup support functions
        private int _currentAnimationObjectIndex { get { return _animatedObjectMap[_currentAnimationObject]; } }
        private bool IsObjectAtLastKeyframe 
        {
            get { return (_currentActiveKeyframeIndex == _animationDataList[_currentAnimationObjectIndex].SampledPositions.Length - 1); }
        }

        private void OnEnable()
        {
            // Subscriptions to the event system, HoloLens finger and hand interaction
            _objectSelector.AnimationPointerDownEvent += OnAnimationPointerDown;
            _objectSelector.AnimationPointerUpEvent += OnAnimationPointerUp;
            _objectSelector.AnimationPointerDragEvent += OnAnimationPointerDrag;
            // Only the keyframes that exist at enable time are subscribed. Keyframes created later
            // subscribe themselves in CreateSamplePoint.
            SetKeyframeEventSubscription(true);
        }

        private void OnDisable()
        {
            // Unsubscribe to prevent memory leaks
            _objectSelector.AnimationPointerDownEvent -= OnAnimationPointerDown;
            _objectSelector.AnimationPointerUpEvent -= OnAnimationPointerUp;
            _objectSelector.AnimationPointerDragEvent -= OnAnimationPointerDrag;
            SetKeyframeEventSubscription(false);
        }

        private void Start()
        {
            _animationSpawner = new AnimationSpawner();
            _animationSpawner.Initialize(_referenceManager.ContentBoardSync);
        }

        private void OnDestroy()
        {
            ClearAllAnimationData();
        }

        /* All animation playback is done in the Update method */
        private void Update()
        {
            if (!_playAnimation)
            {
                return;
            }

            if (_currentAnimationObject == null)
            {
                return;
            }

            ObjectAnimationData animationData = _animationDataList[_currentAnimationObjectIndex];
            if (animationData.AnimationPath == null)
            {
                return;
            }

            // Once time passes the duration, the object is drawn at exactly the end time before
            // time wraps to 0. Without this the final pose would be skipped on that frame. The
            // wrap happens whatever IsLooping is set to.
            if (_animationInterpolationTime > animationData.DurationSeconds)
            {
                // Snap the animation to the last keyframe to avoid skipping
                _animationInterpolationTime = animationData.DurationSeconds;
                UpdateAnimationObject(animationData.AnimationPath, true);
                _animationInterpolationTime = 0f; // Reset playback to animation start
            }
            else
            {
                // Step animation object closer to next keyframe
                UpdateAnimationObject(animationData.AnimationPath, true);
                // Time advances after the frame is drawn, so the first frame shows the pose at the
                // current time.
                _animationInterpolationTime += Time.deltaTime; // Calculate the delta time for each step
            }
        }

        /* Enables sampling mode for capturing new animation data */
        public void StartNewAnimation(GameObject activeAnimationObject, AnimationViewer activeAnimationViewer) // Called as a response to clicking the sample mode button
        {
            // Use the selected NV-object to create new animation data
            _currentAnimationObject = activeAnimationObject;
            _currentAnimationObjectBounds = _currentAnimationObject.GetComponent<BoundsControl>();
            _currentAnimationObjectManipulator = _currentAnimationObject.GetComponent<ObjectManipulator>();
            _currentAnimationObjectBoundsOverride = _currentAnimationObject.GetComponent<BoundsControlOverride>();
            _currentAnimationViewer = activeAnimationViewer;

            // Sets up a new animation data container, which handlers all data for this animation
            int objectIndex = _animationDataList.Count;
            ObjectAnimationData currentAnimationData = CreateAnimationData(objectIndex, false);

            _animationDataList.Add(currentAnimationData);
            // Dictionary.Add throws if the object is already mapped. A second start without a
            // clear between them fails here.
            _animatedObjectMap.Add(_currentAnimationObject, objectIndex);
            // The first sample is taken at the object's current pose, at time 0.
            AddSamplePoint(objectIndex);

            KeyframesChangedEvent?.Invoke();
        }

        /* Enables edit mode and loads an existing animation into the manager */
        public void StartEditAnimation(GameObject activeAnimationObject, AnimationViewer activeAnimationViewer)
        {
            _currentAnimationObject = activeAnimationObject;
            _currentAnimationObjectBounds = _currentAnimationObject.GetComponent<BoundsControl>();
            _currentAnimationObjectManipulator = _currentAnimationObject.GetComponent<ObjectManipulator>();
            _currentAnimationObjectBoundsOverride = _currentAnimationObject.GetComponent<BoundsControlOverride>();
            _currentAnimationViewer = activeAnimationViewer;

            // Reset object to end state of animation
            if (_currentAnimationViewer == null)
            {
                Debug.LogError("ObjectAnimationManager: Couldn't start edit animation, the AnimationViewer is null", this);
                return;
            }

            int objectIndex = _animationDataList.Count;
            ObjectAnimationData currentAnimationData = CreateAnimationData(objectIndex, true);

            _animationDataList.Add(currentAnimationData);
            _animatedObjectMap.Add(_currentAnimationObject, objectIndex);

            // An edited animation opens at its last keyframe so that dragging appends to it
            // straight away.
            UpdateAnimationObject(currentAnimationData.SampledPositions[currentAnimationData.SampledPositions.Length - 1], 
                                  currentAnimationData.SampledRotations[currentAnimationData.SampledRotations.Length - 1]);
            // Built unconditionally. This assumes the loaded animation has at least two keyframes.
            GenerateAnimationPath(objectIndex);
            _currentActiveKeyframeIndex = currentAnimationData.SampledPositions.Length - 1;
            _animationInterpolationTime = currentAnimationData.DurationSeconds;

            KeyframesChangedEvent?.Invoke();
        }

        /* Sets the animation title */
        public void EditAnimationTitle(string newTitle)
        {
            int objectIndex = _animatedObjectMap[_currentAnimationObject];
            ObjectAnimationData animationData = _animationDataList[objectIndex];
            animationData.AnimationTitle = newTitle;
        }

        /* Gets the current animation duration in seconds */
        public float GetAnimationDuration()
        {
            int objectIndex = _animatedObjectMap[_currentAnimationObject];
            ObjectAnimationData animationData = _animationDataList[objectIndex];
            return animationData.DurationSeconds;
        }

        /* Sets the animation duration in seconds and regenerates the path if it changed */
        public void EditAnimationDuration(float newDuration)
        {
            int objectIndex = _animatedObjectMap[_currentAnimationObject];
            ObjectAnimationData animationData = _animationDataList[objectIndex];

            if (animationData.DurationSeconds != newDuration)
            {
                animationData.DurationSeconds = newDuration;

                if (animationData.AnimationPath != null)
                {
                    GenerateAnimationPath(objectIndex); // Update path with new duration
                }
            }
        }

        /* Sets the mode to use cubic interpolation for splines instead of default linear */
        public void EditAnimationSmoothed(bool shouldSmooth)
        {
            int objectIndex = _animatedObjectMap[_currentAnimationObject];
            ObjectAnimationData animationData = _animationDataList[objectIndex];

            if (animationData.IsSmoothed != shouldSmooth)
            {
                animationData.IsSmoothed = shouldSmooth;

                if (animationData.AnimationPath != null)
                {
                    GenerateAnimationPath(objectIndex); // Update path with new smoothing
                }
            }
        }

        /* Sets the animation to continously repeat from start to finish */
        public void EditAnimationLooping(bool shouldLoop)
        {
            int objectIndex = _animatedObjectMap[_currentAnimationObject];
            ObjectAnimationData animationData = _animationDataList[objectIndex];
            animationData.IsLooping = shouldLoop;

            if (animationData.AnimationPath != null)
            {
                animationData.AnimationPath.IsLooping = shouldLoop; // Adjust looping mode in the animation path
            }
        }
        
        /* Sets the animation to play automatically when opening the content viewer */
        public void EditAnimationAutoPlay(bool shouldAutoPlay)
        {
            int objectIndex = _animatedObjectMap[_currentAnimationObject];
            ObjectAnimationData animationData = _animationDataList[objectIndex];
            animationData.AutoPlayEnabled = shouldAutoPlay;
        }

        /* Sets the easing mode, the path evaluator should use, this won't affect the spline path but instead ease the default linear path */
        public void EditAnimationEasing(EasingFunction.Ease easingValue)
        {
            int objectIndex = _animatedObjectMap[_currentAnimationObject];
            ObjectAnimationData animationData = _animationDataList[objectIndex];
            animationData.EasingMode = easingValue;

            if (animationData.AnimationPath != null)
            {
                animationData.AnimationPath.EasingMode = easingValue; // Adjust the easing mode in the animation path
            }
        }

        /* Saves the animation data to a new animation that belongs to the active scene content */
        public void SaveAnimation()
        {
            int objectIndex = _animatedObjectMap[_currentAnimationObject];
            ObjectAnimationData objectData = _animationDataList[objectIndex];

            // Reset animation objects to their start position to avoid save errors
            ResetAnimationObjects();

            // Create new serializable animation data
            AnimationData newData = AnimationData.CreateNew(objectData.AnimationId, objectData.AnimationTitle, 
                                                            GetLocalizedPositions(objectData.SampledPositions), GetLocalizedRotations(objectData.SampledRotations), objectData.DurationSeconds);
            newData.IsSmoothed = objectData.IsSmoothed;
            newData.IsLooping = objectData.IsLooping;
            newData.AutoPlayEnabled = objectData.AutoPlayEnabled;
            newData.EasingMode = objectData.EasingMode;

            // With no viewer this was a new recording, so a new animation is spawned on the parent
            // content viewer. Otherwise the edited data replaces the viewer's data.
            if (_currentAnimationViewer == null)
            {
                _animationSpawner.SpawnAnimation(objectData.AnimatedObject.GetComponentInParent<BelvoTo.ContentSystem.Viewers.IContentViewer>().UniqueID, newData, objectData.AnimatedObject, null);
            }
            else
            {
                _currentAnimationViewer.SetAnimationData(newData);
            }

            // This destroys all keyframe objects and clears the current object. The manager must
            // be started again before any other edit call.
            ClearAllAnimationData();
        }

        /* Deletes the active animation on the AnimationViewer */
        public void DeleteAnimation(AnimationViewer activeAnimationViewer)
        {
            AnimationData animationData = activeAnimationViewer.GetActiveAnimationData();
            activeAnimationViewer.RemoveAnimationData(animationData);
            ClearAnimationData();
        }

        /* Clears the animation data without saving, should be used to reset the manager state */
        public void ClearAnimationData()
        {
            // Reset the animation objects to their first keyframe transform
            ResetAnimationObjects();

            // Destroy all object data
            ClearAllAnimationData();
        }

        /* Plays animation, stats regarding sample times are not recorded during animation playback */
        public void PlayAnimation()
        {
            _playAnimation = true;

            // Disable player control over the animating object and the current keyframe
            _animationDataList[_currentAnimationObjectIndex].SamplePointObjects[_currentActiveKeyframeIndex].SetTrackingEnabled(false);
            SetAnimationObjectInteractionEnabled(false);
        }

        /* Pauses the current animation playback */
        public void PauseAnimation()
        {
            _playAnimation = false;

            // Edit current animation time to match the closest keyframe
            ObjectAnimationData animationData = _animationDataList[_currentAnimationObjectIndex];
            // Snaps the paused time to the nearest keyframe, then moves the object there without
            // easing. The progress bar then shows the keyframe and not the raw playback time.
            SetCurrentActiveKeyframe(animationData, animationData.AnimationPath.GetKeyframeClosestToTime(_animationInterpolationTime));

            // Enable player control over animating object and the current keyframe
            _animationInterpolationTime = animationData.AnimationPath.GetTimeAtKeyframe(_currentActiveKeyframeIndex);
            UpdateAnimationObject(animationData.AnimationPath, false);
            // Divides by DurationSeconds. A zero duration gives NaN before clamping.
            AnimationProgressChangedEvent?.Invoke(Mathf.Clamp01(_animationInterpolationTime / animationData.DurationSeconds));

            // At keyframe 0 the object stays locked. SetCurrentActiveKeyframe above already
            // disabled it.
            if (animationData.AnimationPath == null || _currentActiveKeyframeIndex > 0)
            {
                SetAnimationObjectInteractionEnabled(true);
            }
        }

        /* Returns the normalized animation progress value */
        public float GetAnimationProgress()
        {
            if (_currentAnimationObject == null)
            {
                return 0f;
            }

            ObjectAnimationData animationData = _animationDataList[_currentAnimationObjectIndex];
            // Returns 0 here to avoid dividing by zero while only one sample has been recorded.
            if (animationData.DurationSeconds == 0)
            {
                return 0;
            }

            return Mathf.Clamp01(_animationInterpolationTime / animationData.DurationSeconds);
        }

        /* Jumps animation playback to the new progress time value, can be between 0-1 */
        public void SetAnimationProgress(float progressValue, bool updateKeyframe)
        {
            if (_currentAnimationObject == null)
            {
                return;
            }

            ObjectAnimationData animationData = _animationDataList[_currentAnimationObjectIndex];
            // Progress is clamped to 0-1 and scaled to seconds. Example: 0.25 of 8s gives 2s.
            _animationInterpolationTime = Mathf.Clamp01(progressValue) * animationData.DurationSeconds;

            if (animationData.AnimationPath != null)
            {
                if (updateKeyframe)
                {
                    SetCurrentActiveKeyframe(animationData, animationData.AnimationPath.GetKeyframeClosestToProgress(progressValue));
                }
                else
                {
                    // Scrubbing without a keyframe update hides all handles. After that no
                    // keyframe is active, so dragging will not record.
                    if (_currentActiveKeyframeIndex > 0)
                    {
                        SetAllKeyframesInactive(animationData);
                    }
                }

                UpdateAnimationObject(animationData.AnimationPath, false);
            }

            AnimationProgressChangedEvent?.Invoke(progressValue);
        }

        /* Gets all of the animation progress values for keyframes within ]0-1], used to set keyframe points on the progress bar */
        public float[] GetKeyframeProgressPoints()
        {
            ObjectAnimationData animationData = _animationDataList[_currentAnimationObjectIndex];
            int numberOfKeyframes = animationData.SampledPositions.Length;

            // If the animation path doesn't exist, return 0-1 keyframes for the probably first and last keyframe
            if (animationData.AnimationPath == null)
            {
                // This only returns 0 and 1 for the end points. Middle keyframes have no known
                // times until a path exists.
                if (numberOfKeyframes == 0)
                {
                    Debug.LogError("ObjectAnimationManager: Trying to get keyframe progress points when there are no keyframes", this);
                    return new float[0];
                }

                if (numberOfKeyframes == 1)
                {
                    return new float[1] { 0f };
                }

                return new float[2] { 0f, 1f };
            }

            float[] keyframeProgress = new float[numberOfKeyframes];
            for (int i = 0; i < numberOfKeyframes; i++)
            {
                keyframeProgress[i] = animationData.AnimationPath.GetProgressAtKeyframe(i);
            }

            return keyframeProgress;
        }

        /* Does a timestamp call when the animated object is first clicked */
        private void OnAnimationPointerDown(GameObject animationObject)
        {
            // Do not allow animation object movement during playback
            if (IsPlaying)
            {
                return;
            }

            // Recording only continues from the last keyframe. A drag that starts while any other
            // keyframe is active moves nothing into the data, and pointer-up then ignores it too.
            _animationDragActive = IsObjectAtLastKeyframe;
            if (!_animationDragActive)
            {
                return;
            }

            _animationDataList[_currentAnimationObjectIndex].LastSampleTimestamp = Time.realtimeSinceStartup;
            _animationDataList[_currentAnimationObjectIndex].DistanceTraveled = 0f;
            _animationDataList[_currentAnimationObjectIndex].LastObjectPosition = animationObject.transform.position;
        }

        /* Sample points are handled when pointer is held down
         * A new sample point is added when the object has moved a certain minimum distance
         */
        private void OnAnimationPointerDrag(GameObject animationObject)
        {
            // Do not allow animation object movement during playback
            if (IsPlaying)
            {
                return;
            }

            if (!_animationDragActive)
            {
                return;
            }

            int objectIndex = _currentAnimationObjectIndex;
            ObjectAnimationData animationData = _animationDataList[objectIndex];
            // Distance is summed along the drag path, not measured in a straight line. A
            // back-and-forth movement of 0.3 + 0.3 still reaches the 0.5 threshold.
            animationData.DistanceTraveled += Vector3.Distance(animationData.LastObjectPosition, animationObject.transform.position);
            animationData.LastObjectPosition = animationObject.transform.position;

            // Do not add more frames if the path has not moved far enough
            if (animationData.DistanceTraveled < _samplePointDistanceThreshold)
            {
                return;
            }

            // Calculate KeyframePoint data
            float currentTimestamp = Time.realtimeSinceStartup;
            // Each sample adds the real time since the previous sample to the duration. The
            // recorded duration is therefore the wall-clock length of the drag. Example: samples
            // at 10.0s and 10.8s add 0.8s.
            float deltaDuration = currentTimestamp - animationData.LastSampleTimestamp;
            animationData.DurationSeconds += deltaDuration;
            animationData.LastSampleTimestamp = currentTimestamp;
            animationData.DistanceTraveled = 0f;

            AddSamplePoint(objectIndex);
            AnimationDurationChangedEvent?.Invoke(animationData.DurationSeconds);
        }

        /* Sample points are saved when the pointer is re-leased, the last sample point is generated on pointer-up, even if the object hasn't moved the minimum distance */
        private void OnAnimationPointerUp(GameObject animationObject)
        {
            // Do not allow animation object movement during playback
            if (IsPlaying)
            {
                return;
            }

            if (!_animationDragActive)
            {
                return;
            }

            _animationDragActive = false;

            // Calculate final keyframe data
            int objectIndex = _currentAnimationObjectIndex;
            ObjectAnimationData animationData = _animationDataList[objectIndex];
            float currentTimestamp = Time.realtimeSinceStartup;
            float deltaDuration = currentTimestamp - animationData.LastSampleTimestamp;
            animationData.DurationSeconds += deltaDuration;
            animationData.LastSampleTimestamp = currentTimestamp;

            // Add end frame to complete the sampling and then remove potential old frame if it was too close to new
            AddSamplePoint(_currentAnimationObjectIndex);
            AnimationDurationChangedEvent?.Invoke(animationData.DurationSeconds);
            int numberOfKeyframes = animationData.SampledPositions.Length;
            // The end frame is always added on release, even after a short final move. If it sits
            // within the distance threshold of the sample before it, that earlier sample is
            // dropped instead. With only two frames both are kept, so a path can still form.
            if (numberOfKeyframes > 2 && Vector3.Distance(animationData.SampledPositions[numberOfKeyframes - 1], animationData.SampledPositions[numberOfKeyframes - 2]) < _samplePointDistanceThreshold)
            {
                animationData.RemoveSampleAt(numberOfKeyframes - 2);
            }

            // Only one keyframe exists when there was no drag. GenerateAnimationPath needs at
            // least two, so this guard must stay.
            if (animationData.SampledPositions.Length > 1) // Don't create curve if there aren't enough points
            {
                GenerateAnimationPath(objectIndex);
            }
            
            // Moves playback to the end and selects the last keyframe. This keeps
            // IsObjectAtLastKeyframe true, so the next drag continues recording.
            SetAnimationProgress(1, true);
            KeyframesChangedEvent?.Invoke();
        }

        private ObjectAnimationData CreateAnimationData(int objectIndex, bool existingAnimation)
        {
            GameObject dataObject = Instantiate(_dataContainerPrefab, transform);
            dataObject.name = _currentAnimationObject.name + "_" + dataObject.name;

            ObjectAnimationData animationData = null;

            if (existingAnimation)
            {
                AnimationData existingData = _currentAnimationViewer.GetActiveAnimationData();
                animationData = new ObjectAnimationData
                {
                    AnimationId = existingData.AnimationId,
                    AnimationTitle = existingData.AnimationTitle,
                    AnimatedObject = _currentAnimationObject,
                    AnimationDataParent = dataObject.transform,
                    DurationSeconds = existingData.DurationSeconds,
                    LastSampleTimestamp = Time.realtimeSinceStartup,
                    SampledPositions = new Vector3[0],
                    SampledRotations = new Quaternion[0],
                    SamplePointObjects = new ObjectAnimationKeyframePoint[0],
                    IsSmoothed = existingData.IsSmoothed,
                    IsLooping = existingData.IsLooping,
                    AutoPlayEnabled = existingData.AutoPlayEnabled,
                    EasingMode = existingData.EasingMode,
                };

                // Setup sampled keyframes for existing animation data, will get default animation path
                for (int i = 0; i < existingData.PositionKeys.Count; i++)
                {
                    BoxCollider objectBounds = _currentAnimationObjectBounds.TargetBounds;
                    // Stored keys are local offsets from the object. They are rebuilt in world
                    // space around the bounds center, transformed by the object's world transform, to
                    // match the bounds-center positions that AddSamplePoint records.
                    Vector3 keyframeWorldPosition = objectBounds.transform.TransformPoint(objectBounds.center) + _currentAnimationObject.transform.TransformVector(existingData.PositionKeys[i]);
                    Quaternion keyframeWorldRotation = _currentAnimationObject.transform.rotation * existingData.RotationKeys[i];
                    ObjectAnimationKeyframePoint newKeyframe = CreateSamplePoint(objectIndex, _currentAnimationObject, i, keyframeWorldPosition, keyframeWorldRotation, dataObject.transform);
                    newKeyframe.SetKeyframeUIMode(ObjectAnimationKeyframePoint.KeyframeUIMode.MiddleKeyframe);

                    animationData.AddSample(newKeyframe);
                }
                // The loop marks every point as middle first, then fixes the ends. This assumes at
                // least one key, since an empty key list would fail at index 0.
                animationData.SamplePointObjects[0].SetKeyframeUIMode(ObjectAnimationKeyframePoint.KeyframeUIMode.FirstKeyframe);
                animationData.SamplePointObjects[animationData.SamplePointObjects.Length - 1].SetKeyframeUIMode(ObjectAnimationKeyframePoint.KeyframeUIMode.LastKeyframe);
            }
            else
            {
                animationData = new ObjectAnimationData
                {
                    AnimationId = Guid.NewGuid(),
                    AnimationTitle = "NewAnimation",
                    AnimatedObject = _currentAnimationObject,
                    AnimationDataParent = dataObject.transform,
                    DurationSeconds = 0f,
                    LastSampleTimestamp = Time.realtimeSinceStartup,
                    SampledPositions = new Vector3[0],
                    SampledRotations = new Quaternion[0],
                    SamplePointObjects = new ObjectAnimationKeyframePoint[0],
                    IsSmoothed = true,
                    IsLooping = false,
                    AutoPlayEnabled = false,
                    EasingMode = EasingFunction.Ease.Linear
                };
            }

            return animationData;
        }

        private void ResetAnimationObjects()
        {
            for (int i = 0; i < _animationDataList.Count; i++)
            {
                ResetAnimationObject(i);
            }
        }

        private void ResetAnimationObject(int objectIndex)
        {
            if (objectIndex < 0 || objectIndex >= _animationDataList.Count)
            {
                Debug.LogError($"ObjectAnimationManager: Cannot reset animation object at index {objectIndex}, the index is invalid", this);
                return;
            }
            
            ObjectAnimationData animationData = _animationDataList[objectIndex];
            // This assumes at least one sample. It is called for every data entry on save and
            // clear.
            UpdateAnimationObject(animationData.SampledPositions[0], animationData.SampledRotations[0]);
        }

        private void ClearAllAnimationData()
        {
            foreach (ObjectAnimationData animationData in _animationDataList)
            {
                foreach (ObjectAnimationKeyframePoint keyframePoint in animationData.SamplePointObjects)
                {
                    // Handlers are removed before the parent is destroyed, so keyframe events can
                    // no longer reach this manager.
                    SetKeyframeEventSubscription(keyframePoint, false);
                }
                Destroy(animationData.AnimationDataParent.gameObject);
            }

            _animationDataList.Clear();
            _animatedObjectMap.Clear();

            // Called before the current object is cleared. The check inside needs the object to
            // still be set, so it can unlock that object.
            SetAnimationObjectInteractionEnabled(true);
            _currentAnimationObject = null;
            _currentAnimationObjectBounds = null;
            _currentAnimationObjectManipulator = null;
            _currentAnimationObjectBoundsOverride = null;
            _currentAnimationViewer = null;

            _playAnimation = false;
            _animationInterpolationTime = 0f;
            _animationDragActive = false;
            _currentActiveKeyframeIndex = 0;
        }

        private void UpdateAnimationObject(AnimationPath animationPath, bool useEasingMethod)
        {
            UpdateAnimationObject(animationPath.EvaluatePositionTime(_animationInterpolationTime, useEasingMethod), animationPath.EvaluateRotationTime(_animationInterpolationTime, useEasingMethod));
        }

        /// <summary>
        /// Places the object so that the bounds-collider center lands on worldPosition with
        /// worldRotation. The current pivot-to-bounds-center offset is rotated by the change in
        /// rotation and added on. Example: pivot at (0,0,0), bounds center at (0,1,0), then offset
        /// (0,-1,0); with no rotation change and target (2,1,0), the pivot goes to (2,0,0).
        /// </summary>
        private void UpdateAnimationObject(Vector3 worldPosition, Quaternion worldRotation)
        {
            /* Unfortunately, adding a normal bounds control to the editor object will cause the relationship between the object and bounds to change.
             * When the object is rotated the bounds stay raw, which causes the axis non-right-angle.
             * Therefore the object needs to be slightly offset to account for this. */
            BoxCollider objectBounds = _currentAnimationObjectBounds.TargetBounds;
            Vector3 boundsWorldPosition = objectBounds.transform.TransformPoint(objectBounds.center);
            Vector3 localPositionOffset = _currentAnimationObject.transform.position - boundsWorldPosition;
            Quaternion worldRotationOffset = worldRotation * Quaternion.Inverse(_currentAnimationObject.transform.rotation);
            Vector3 offsetWorldPosition = worldPosition + (worldRotationOffset * localPositionOffset);
            
            // Update object position and rotation based on keyframes
            _currentAnimationObject.transform.SetPositionAndRotation(offsetWorldPosition, worldRotation);
        }

        /* Creates a new animation sample point and adds to correct lists with stats */
        private void AddSamplePoint(int objectIndex)
        {
            ObjectAnimationData animationData = _animationDataList[objectIndex];

            BoxCollider objectBounds = _currentAnimationObjectBounds.TargetBounds;
            Vector3 keyframeWorldPosition = objectBounds.transform.TransformPoint(objectBounds.center);
            ObjectAnimationKeyframePoint keyframePoint = CreateSamplePoint(objectIndex, animationData.AnimatedObject, 
                                                                        animationData.SamplePointObjects.Length, keyframeWorldPosition, 
                                                                        _currentAnimationObject.transform.rotation,
                                                                        animationData.AnimationDataParent);

            // A missing prefab component skips the sample, so the arrays stay consistent with the
            // keyframe objects.
            if (keyframePoint == null)
            {
                return;
            }

            // Setting the UI mode must happen before AddSample, because Length still counts the
            // points without the new one.
            if (animationData.SamplePointObjects.Length == 0) // First keyframe
            {
                keyframePoint.SetKeyframeUIMode(ObjectAnimationKeyframePoint.KeyframeUIMode.FirstKeyframe);
            }
            else // Middle or last frame depended on if there are other objects
            {
                keyframePoint.SetKeyframeUIMode(ObjectAnimationKeyframePoint.KeyframeUIMode.LastKeyframe);

                // With only one existing point, that point is the first keyframe and keeps its
                // mode. Only a previous last keyframe gets moved down to middle.
                if (animationData.SamplePointObjects.Length > 1) // Edit an existing last keyframe, move down to middle
                {
                    animationData.SamplePointObjects[animationData.SamplePointObjects.Length - 1].SetKeyframeUIMode(ObjectAnimationKeyframePoint.KeyframeUIMode.MiddleKeyframe);
                }
            }

            animationData.AddSample(keyframePoint);
        }

        /* Creates a new animation sample keyframe object */
        private ObjectAnimationKeyframePoint CreateSamplePoint(int objectIndex, GameObject animatedObject, int keyframeIndex, Vector3 position, Quaternion rotation, Transform dataParent)
        {
            // Create the sample point object and modify the script un-initialized values
            GameObject samplePoint = Instantiate(_samplePointPrefab, position, rotation, dataParent);
            ObjectAnimationKeyframePoint keyframePoint = samplePoint.GetComponent<ObjectAnimationKeyframePoint>();
            if (keyframePoint == null)
            {
                Debug.LogError("ObjectAnimationManager: Could not add sample point, prefab object does not contain a ObjectAnimationKeyframePoint component", this);
                Destroy(samplePoint);
                return null;
            }

            keyframePoint.Initialize(objectIndex, keyframeIndex, animatedObject);

            // Add custom events for new keyframe object
            SetKeyframeEventSubscription(keyframePoint, true);

            return keyframePoint;
        }

        /* Generates a new the animation curve that the animated object can follow */
        private void GenerateAnimationPath(int objectIndex)
        {
            ObjectAnimationData animationData = _animationDataList[objectIndex];

            // The renderer object is made once per data entry and reused. Only the path data is
            // rebuilt on each change.
            if (animationData.AnimationPath == null)
            {
                // Create new instace of animation path to play animations
                GameObject animationPath = Instantiate(_animationPathPrefab, animationData.AnimationDataParent);
                animationData.PathRenderer = animationPath.GetComponent<AnimationPathRenderer>();
                if (animationData.PathRenderer == null)
                {
                    Debug.LogError("ObjectAnimationManager: AnimationPath object doesn't have an AnimationPathRenderer", this);
                }
                else
                {
                    // Drawing only happens through DrawPath calls from here, after every
                    // regeneration.
                    animationData.PathRenderer.SetDrawOnUpdate(false);
                }
            }

            animationData.AnimationPath = AnimationPathGenerator.GetAnimationPath(animationData.SampledPositions, animationData.SampledRotations, animationData.DurationSeconds, animationData.IsSmoothed);
            // A regenerated path gets its looping and easing from the data, so values set earlier
            // on the old path carry over.
            animationData.AnimationPath.IsLooping = animationData.IsLooping;
            animationData.AnimationPath.EasingMode = animationData.EasingMode;

            if (animationData.PathRenderer != null)
            {
                animationData.PathRenderer.DrawPath(animationData.AnimationPath);
            }
        }

        private void SetCurrentActiveKeyframe(ObjectAnimationData animationData, int closestKeyframe)
        {
            // Set all keyframe points to be untracked (will hide them)
            SetAllKeyframesInactive(animationData);

            // Enable tracking for closest keyframe and disable control over the animation object if needed
            if (closestKeyframe > 0 && closestKeyframe < animationData.SamplePointObjects.Length - 1)
            {
                animationData.SamplePointObjects[closestKeyframe].SetTrackingEnabled(true);
            }
            else if (closestKeyframe == 0)
            {
                SetAnimationObjectInteractionEnabled(false);
            }

            // Make sure user can control the animation object when the active keyframe is anything but the first keyframe
            if (!IsPlaying && closestKeyframe != 0)
            {
                SetAnimationObjectInteractionEnabled(true);
            }

            _currentActiveKeyframeIndex = closestKeyframe;
        }

        private void SetAllKeyframesInactive(ObjectAnimationData animationData)
        {
            int numberOfKeyframes = animationData.SamplePointObjects.Length;
            for (int i = 0; i < numberOfKeyframes; i++)
            {
                animationData.SamplePointObjects[i].SetTrackingEnabled(false);
            }
            // Index reset here. SetAnimationProgress without updateKeyframe relies on this, so the
            // next drag does not count as being at the last keyframe.
            _currentActiveKeyframeIndex = 0;
        }

        /* Converts NV-world space position values to animation origin local position */
        private Vector3[] GetLocalizedPositions(Vector3[] worldPositions)
        {
            Vector3[] localPositions = new Vector3[worldPositions.Length];

            for (int i = 0; i < worldPositions.Length; i++)
            {
                BoxCollider objectBounds = _currentAnimationObjectBounds.TargetBounds;
                Vector3 localBoundsCenter = objectBounds.transform.TransformPoint(objectBounds.center);

                // Keyframes are stored at the bounds center, so shifting by (pivot - bounds
                // center) turns them back into pivot positions before they are made local to the
                // object. This is the reverse of the offset added when an existing animation is
                // loaded in CreateAnimationData.
                localPositions[i] = _currentAnimationObject.transform.InverseTransformPoint(worldPositions[i] + (_currentAnimationObject.transform.position - localBoundsCenter));
            }

            return localPositions;
        }

        /* Converts NV-world space rotation values to animation origin local rotation */
        private Quaternion[] GetLocalizedRotations(Quaternion[] worldRotations)
        {
            Quaternion[] localRotations = new Quaternion[worldRotations.Length];

            for (int i = 0; i < worldRotations.Length; i++)
            {
                localRotations[i] = Quaternion.Inverse(_currentAnimationObject.transform.rotation) * worldRotations[i];
            }

            return localRotations;
        }

        private void SetAnimationObjectInteractionEnabled(bool enabled)
        {
            if (_currentAnimationObject != null)
            {
                _currentAnimationObjectBoundsOverride.enabled = enabled;
                _currentAnimationObjectBounds.enabled = enabled;
                _currentAnimationObjectManipulator.enabled = enabled;
            }
        }

        /* Set the event subscription on all sampled keyframe points */
        private void SetKeyframeEventSubscription(bool subscribe)
        {
            foreach (ObjectAnimationData animationData in _animationDataList)
            {
                foreach (ObjectAnimationKeyframePoint keyframePoint in animationData.SamplePointObjects)
                {
                    SetKeyframeEventSubscription(keyframePoint, subscribe);
                }
            }
        }

        private void SetKeyframeEventSubscription(ObjectAnimationKeyframePoint keyframePoint, bool subscribe)
        {
            if (subscribe)
            {
                keyframePoint.OnKeyframePointChanged += KeyframePointChangedHandler;
                keyframePoint.OnKeyframePointDelete += KeyframePointDeleteHandler;
                keyframePoint.OnKeyframePointAdd += KeyframePointAddHandler;
                keyframePoint.OnKeyframePointSelected += KeyframePointSelectedHandler;
            }
            else
            {
                keyframePoint.OnKeyframePointChanged -= KeyframePointChangedHandler;
                keyframePoint.OnKeyframePointDelete -= KeyframePointDeleteHandler;
                keyframePoint.OnKeyframePointAdd -= KeyframePointAddHandler;
                keyframePoint.OnKeyframePointSelected -= KeyframePointSelectedHandler;
            }
        }

        /* Event handlers for keyframe tweak, delete, add and select */
        private void KeyframePointChangedHandler(int objectIndex, int keyframeIndex)
        {
            if (objectIndex >= _animationDataList.Count)
            {
                return;
            }

            ObjectAnimationData animationData = _animationDataList[objectIndex];
            if (keyframeIndex >= animationData.SampledPositions.Length)
            {
                return;
            }

            // Update positional and rotational data for the keyframe
            ObjectAnimationKeyframePoint keyframePoint = animationData.SamplePointObjects[keyframeIndex];
            animationData.SampledPositions[keyframeIndex] = keyframePoint.transform.position;
            animationData.SampledRotations[keyframeIndex] = keyframePoint.transform.rotation;

            if (animationData.SampledPositions.Length > 1)
            {
                // Regenerate path
                GenerateAnimationPath(objectIndex);

                // Update progress bar and arms to match change
                float newProgress = animationData.AnimationPath.GetProgressAtKeyframe(keyframeIndex);
                _animationInterpolationTime = newProgress * animationData.DurationSeconds;
                AnimationProgressChangedEvent?.Invoke(newProgress);
            }

            KeyframesChangedEvent?.Invoke();
        }

        private void KeyframePointAddHandler(int objectIndex, int keyframeIndex, bool addAfter)
        {
            ObjectAnimationData animationData = _animationDataList[objectIndex];
            // Adding after the last keyframe has no next keyframe to interpolate toward, so it is
            // refused.
            if (addAfter && keyframeIndex == animationData.SamplePointObjects.Length - 1)
            {
                Debug.LogError($"ObjectAnimationManager: Keyframe {keyframeIndex} is trying to add new keyframe after the last keyframe, this shouldn't be possible", this);
                return;
            }

            // Calculate the position and rotation of the new data point
            int sampledIndex = keyframeIndex;
            Vector3 newPointPosition;
            Quaternion newPointRotation;

            // Depending on where the sample point is added relative to keyframe, the position and rotation will differ
            if (addAfter)
            {
                sampledIndex = keyframeIndex + 1;

                if (animationData.AnimationPath == null)
                {
                    ObjectAnimationKeyframePoint currentKeyframePoint = animationData.SamplePointObjects[keyframeIndex];
                    ObjectAnimationKeyframePoint nextKeyframePoint = animationData.SamplePointObjects[keyframeIndex + 1];
                    newPointPosition = Vector3.Lerp(currentKeyframePoint.transform.position, nextKeyframePoint.transform.position, 0.5f);
                    newPointRotation = Quaternion.Slerp(currentKeyframePoint.transform.rotation, nextKeyframePoint.transform.rotation, 0.5f);
                }
                else
                {
                    float currentKeyframeTime = animationData.AnimationPath.GetTimeAtKeyframe(keyframeIndex);
                    float nextKeyframeTime = animationData.AnimationPath.GetTimeAtKeyframe(keyframeIndex + 1);
                    // The new point goes at the time midpoint between the two keyframes on the
                    // current path, with easing. Example: keys at 2s and 4s give 3s.
                    float timeBetweenKeyframes = currentKeyframeTime + ((nextKeyframeTime - currentKeyframeTime) / 2);
                    newPointPosition = animationData.AnimationPath.EvaluatePositionTime(timeBetweenKeyframes, true);
                    newPointRotation = animationData.AnimationPath.EvaluateRotationTime(timeBetweenKeyframes, true);
                }
            }
            else
            {
                // Adding before keyframe 0 would read index -1. The handler relies on the keyframe
                // UI never offering that.
                if (animationData.AnimationPath == null)
                {
                    ObjectAnimationKeyframePoint keyframePoint = animationData.SamplePointObjects[keyframeIndex];
                    ObjectAnimationKeyframePoint prevKeyframePoint = animationData.SamplePointObjects[keyframeIndex - 1];
                    newPointPosition = Vector3.Lerp(prevKeyframePoint.transform.position, keyframePoint.transform.position, 0.5f);
                    newPointRotation = Quaternion.Slerp(prevKeyframePoint.transform.rotation, keyframePoint.transform.rotation, 0.5f);
                }
                else
                {
                    float currentKeyframeTime = animationData.AnimationPath.GetTimeAtKeyframe(keyframeIndex);
                    float prevKeyframeTime = animationData.AnimationPath.GetTimeAtKeyframe(keyframeIndex - 1);
                    float timeBetweenKeyframes = prevKeyframeTime + ((currentKeyframeTime - prevKeyframeTime) / 2);
                    newPointPosition = animationData.AnimationPath.EvaluatePositionTime(timeBetweenKeyframes, true);
                    newPointRotation = animationData.AnimationPath.EvaluateRotationTime(timeBetweenKeyframes, true);
                }
            }

            // Create keyframe for new point and add it to the animation data list
            ObjectAnimationKeyframePoint newPoint = CreateSamplePoint(objectIndex, animationData.AnimatedObject, sampledIndex, newPointPosition, newPointRotation, animationData.AnimationDataParent);
            if (newPoint == null)
            {
                return;
            }
            newPoint.SetKeyframeUIMode(ObjectAnimationKeyframePoint.KeyframeUIMode.MiddleKeyframe);
            animationData.InsertSample(newPoint, sampledIndex);

            // Regenerate the path based on the new keyframe
            if (animationData.SampledPositions.Length > 1)
            {
                GenerateAnimationPath(objectIndex);

                // If the newly added keyframe is behind the current then re-validate the active keyframe
                if (keyframeIndex < _currentActiveKeyframeIndex || (keyframeIndex == _currentActiveKeyframeIndex && !addAfter))
                {
                    SetCurrentActiveKeyframe(animationData, animationData.AnimationPath.GetKeyframeClosestToTime(_animationInterpolationTime));
                }
            }

            KeyframesChangedEvent?.Invoke();
        }

        private void KeyframePointDeleteHandler(int objectIndex, int keyframeIndex)
        {
            // Do not allow deletion of the first keyframe
            if (keyframeIndex <= 0)
            {
                return;
            }

            // Remove unwanted keyframe from the animation data lists
            ObjectAnimationData animationData = _animationDataList[objectIndex];
            ObjectAnimationKeyframePoint keyframeToDestroy = animationData.SamplePointObjects[keyframeIndex];
            SetKeyframeEventSubscription(keyframeToDestroy, false);

            // Compared before RemoveSampleAt, while the arrays still hold the keyframe being
            // deleted.
            bool deletingLastKeyframe = keyframeIndex == animationData.SampledPositions.Length - 1;
            if (deletingLastKeyframe)
            {
                // If the animation object is at the current last keyframe then reset animation object to avoid weird update issues that appear
                if (animationData.AnimationPath != null)
                {
                    // Divides by DurationSeconds. With a duration of 0, Clamp01 of NaN gives 0.
                    float progress = Mathf.Clamp01(_animationInterpolationTime / animationData.DurationSeconds);
                    float nextKeyframeProgress = animationData.AnimationPath.GetProgressAtKeyframe(keyframeIndex - 1);
                    if (progress > nextKeyframeProgress)
                    {
                        UpdateAnimationObject(animationData.SampledPositions[keyframeIndex - 1], animationData.SampledRotations[keyframeIndex - 1]);
                        // This sets 1 second, not progress 1. It is overwritten a few lines below
                        // once the path is regenerated, or reset to 0 when only one keyframe
                        // remains.
                        _animationInterpolationTime = 1f;
                    }
                }
                else
                {
                    ResetAnimationObject(objectIndex);
                    _animationInterpolationTime = 0f;
                }

                // Update previous keyframe UI mode
                if (animationData.SamplePointObjects.Length > 2)
                {
                    animationData.SamplePointObjects[keyframeIndex - 1].SetKeyframeUIMode(ObjectAnimationKeyframePoint.KeyframeUIMode.LastKeyframe);
                }
            }

            animationData.RemoveSampleAt(keyframeIndex);

            // Regenerate path with removed keyframe if possible
            if (animationData.SampledPositions.Length > 1)
            {
                GenerateAnimationPath(objectIndex);

                if (deletingLastKeyframe)
                {
                    // Re-assign interpolation time to match last keyframe after path regeneration
                    _animationInterpolationTime = animationData.AnimationPath.GetTimeAtKeyframe(Mathf.Min(_currentActiveKeyframeIndex, animationData.SampledPositions.Length - 1));
                }

                // Reselects when the deleted keyframe was at or before the active one, or just
                // after it, since those indices shift or the active point can change its
                // neighbors.
                if (keyframeIndex <= _currentActiveKeyframeIndex || keyframeIndex == _currentActiveKeyframeIndex + 1)
                {
                    SetCurrentActiveKeyframe(animationData, animationData.AnimationPath.GetKeyframeClosestToTime(_animationInterpolationTime));
                }
                
                AnimationProgressChangedEvent?.Invoke(animationData.AnimationPath.GetProgressAtKeyframe(_currentActiveKeyframeIndex));
            }
            else
            {
                if (animationData.PathRenderer != null)
                {
                    Destroy(animationData.PathRenderer.gameObject);
                }
                animationData.PathRenderer = null;
                animationData.AnimationPath = null;
                _currentActiveKeyframeIndex = 0;
                _animationInterpolationTime = 0f;
            }

            KeyframesChangedEvent?.Invoke();
        }

        private void KeyframePointSelectedHandler(int objectIndex, int keyframeIndex)
        {
            ObjectAnimationData animationData = _animationDataList[objectIndex];

            // Update current interpolation time and update animation object if possible
            _animationInterpolationTime = animationData.AnimationPath.GetTimeAtKeyframe(keyframeIndex);
            SetCurrentActiveKeyframe(animationData, keyframeIndex);
            UpdateAnimationObject(animationData.SampledPositions[keyframeIndex], animationData.SampledRotations[keyframeIndex]);

            float progress = Mathf.Clamp01(_animationInterpolationTime / animationData.DurationSeconds);
            AnimationProgressChangedEvent?.Invoke(progress);

            KeyframeSelectedEvent?.Invoke(keyframeIndex);
        }
    }
}
