/*
 * Guides the user toward the current scenario step with on-screen arrows while a scenario is in
 * progress, and fades in popups when a scenario opens or closes. Awake awaits the alignment and
 * user state singletons, subscribes UpdateEnabledState to their values, then hooks the scenario
 * manager's events. Those handlers and UpdateEnabledState switch the component's enabled flag, and
 * OnEnable/OnDisable start or stop a coroutine. Every 0.2 seconds the coroutine compares the
 * camera's heading with the direction to the step's transform and shows one left/right or one
 * up/down arrow. _currentScenarioStep is shared by every handler: -1 means no step, and guides
 * start only when it is 0 or more.
 */
using System.Collections;
using System.Threading.Tasks;
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared.Scenarios
{
    public class ScenarioUiGuides : MonoBehaviour
    {
        [Space(5)]
        [Header("General Settings")]
        [SerializeField]
        private ContentScenarioManager _scenarioManager = default;
        [SerializeField]
        private Canvas _canvas = default;
        
        [SerializeField]
        private ScenarioUiGuidesArrow _leftArrow = default;
        [SerializeField]
        private ScenarioUiGuidesArrow _rightArrow = default;
        [SerializeField]
        private ScenarioUiGuidesArrow _upArrow = default;
        [SerializeField]
        private ScenarioUiGuidesArrow _downArrow = default;

        /// <summary>
        /// Half-width in degrees of the heading cone; while the target's flat direction is inside
        /// it, the left/right arrows are hidden and only vertical guidance is considered.
        /// </summary>
        [SerializeField]
        private float _insideFowAngleHorizontal = 15.0f;
        /// <summary>
        /// Minimum vertical angle in degrees between the target direction and the camera's pitch
        /// before an up or down arrow is shown.
        /// </summary>
        [SerializeField]
        private float _insideFowAngleVertical = 7.0f;
        
        /// <summary>
        /// Handle of the running guide coroutine, kept so it can be stopped before a new one
        /// starts; null when none runs.
        /// </summary>
        private Coroutine _guideRoutine = null;
        /// <summary>
        /// Index into the current scenario's ScenariostepsUI list, or -1 when no step is known; set
        /// from the first visible step, from ScenarioStepped, or reset on close.
        /// </summary>
        private int _currentScenarioStep = -1;

        private string _scenarioCreatedPopupMsg = "Scenario opened";
        private string _scenarioClosedPopupMsg = "Scenario closed";

        private AnchorAlignmentState _anchorAlignmentState;
        private SynergyUserState _userState;

        /// <summary>
        /// Static, so every instance shares the one "opened" popup and can close it before another
        /// is shown.
        /// </summary>
        private static SynergyPopup _scenarioCreatedPopup = null;
        
        /// <summary>
        /// As an async void method, Awake returns at its first await, so Start and other callbacks
        /// can run before the states and manager events are hooked up.
        /// </summary>
        private async void Awake()
        {
            _anchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
            SynergyStateManager.Subscribe(this, UpdateEnabledState, _anchorAlignmentState.AlignmentState);
            
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
            SynergyStateManager.Subscribe(this, UpdateEnabledState, _userState.UserLoadingBoxState);

            // If no manager is assigned in the inspector, polls every 100 ms until the
            // ContentSpaceManager singleton exists, then takes its scenario manager.
            if (_scenarioManager == null)
            {
                while (MonoSingleton<ContentSpaceManager>.SafeInstance == null)
                {
                    await Task.Delay(100);
                }
                _scenarioManager = MonoSingleton<ContentSpaceManager>.SafeInstance.GetScenarioManager();
            }

            _scenarioManager.ScenarioCreated += ScenarioManager_ScenarioOpened;
            // Creating and opening a scenario share one handler, so both show the same popup and
            // enable the guides.
            _scenarioManager.ScenarioOpened += ScenarioManager_ScenarioOpened;
            _scenarioManager.ScenarioClosed += ScenarioManager_ScenarioClosed;
            _scenarioManager.ScenarioImported += ScenarioManager_ScenarioImported;
            _scenarioManager.ScenarioStepped += ScenarioManager_ScenarioStepped;
        }

        private void Start()
        {
            // Turning the component off here runs OnDisable, which stops any coroutine and hides
            // the arrows. UpdateEnabledState then switches it back on only if its conditions hold.
            enabled = false;
            _canvas.enabled = false;
            UpdateEnabledState();
        }

        private void OnDestroy()
        {
            if (_scenarioManager != null)
            {
                _scenarioManager.ScenarioCreated -= ScenarioManager_ScenarioOpened;
                _scenarioManager.ScenarioOpened -= ScenarioManager_ScenarioOpened;
                _scenarioManager.ScenarioClosed -= ScenarioManager_ScenarioClosed;
                _scenarioManager.ScenarioImported -= ScenarioManager_ScenarioImported;
                _scenarioManager.ScenarioStepped -= ScenarioManager_ScenarioStepped;
            }
        }

        private void OnEnable()
        {
            TryStartContinousUpdateGuides();
        }

        private void OnDisable()
        {
            StopContinousUpdateGuides();
            HideGuides();
        }

        private void UpdateEnabledState()
        {
            // Recomputed from the first visible step, so a re-enable starts guides for whatever
            // step is currently shown.
            _currentScenarioStep = GetCurrentlyVisibleScenarioStep();

            var prevEnabled = enabled;
            
            // Don't show if not aligned or while loading
            enabled = _scenarioManager != null && _scenarioManager.ScenarioInProgress &&
                _anchorAlignmentState?.AlignmentState?.Value != AnchorAlignmentState.EAlignmentState.None
                && _userState?.UserLoadingBoxState?.Value != SynergyUserState.LoadingBoxState.InsideLoadingBox;
            
            // The popup appears only on a change from disabled to enabled; staying enabled,
            // staying disabled or turning off shows nothing.
            if (prevEnabled || !enabled) return;
            
            ShowScenarioCreatedPopup();
        }
        
        private void ScenarioManager_ScenarioOpened()
        {
            // While the user is inside the loading box, the open event is ignored and the
            // component stays as it is.
            if (_userState.UserLoadingBoxState.Value == SynergyUserState.LoadingBoxState.InsideLoadingBox)
                return;
            
            _currentScenarioStep = GetCurrentlyVisibleScenarioStep(); 
            // The popup is shown only when the guides were off and the object is active, so
            // repeated open events don't stack popups.
            if (!enabled && gameObject.activeInHierarchy)
            {
                ShowScenarioCreatedPopup();
            }

            // Enabling runs OnEnable, which starts the guide coroutine if a visible step was
            // found.
            enabled = true;
        }

        private void ScenarioManager_ScenarioClosed()
        {
            _currentScenarioStep = -1;
            // The "closed" popup appears only if guides were actually running, so closing an
            // already closed scenario is silent.
            if (enabled && gameObject.activeInHierarchy)
            {
                PopupManager.Instance.CallFadePopup(new PopupSettings
                {
                    Message = _scenarioClosedPopupMsg,
                    MessageType = PopupManager.MessageType.message,
                });       
            }

            HideGuides();
            enabled = false;
        }

        private void ScenarioManager_ScenarioImported()
        {
            if (gameObject.activeInHierarchy)
            {
                // An import shows the "opened" popup but leaves the guides off; a later open event
                // or state change can turn them on.
                ShowScenarioCreatedPopup();
            }

            enabled = false;
        }

        private void ScenarioManager_ScenarioStepped(int stepIndex)
        {
            // Step events raised during an import are ignored, so the guides don't jump through
            // each imported step.
            if (_scenarioManager.IsImporting())
                return;
            
            // UpdateEnabledState may turn the component on, and OnEnable then starts guides for
            // the first visible step. The event's own index replaces that step, and the guides
            // restart for it.
            UpdateEnabledState();
            _currentScenarioStep = stepIndex;
            TryStartContinousUpdateGuides();
        }
        
        private void TryStartContinousUpdateGuides()
        {
            // Guides start only when enabled and a step is known, so a step of -1 leaves the
            // canvas hidden.
            if (enabled && _currentScenarioStep >= 0)
            {
                // Any exception thrown while resolving the step, such as an index past the end of
                // ScenariostepsUI or a missing scenario, is swallowed. The canvas is then left as
                // it was.
                try
                {
                    // Guides
                    if (_guideRoutine != null)
                    {
                        StopCoroutine(_guideRoutine);   
                    }
                    // The coroutine follows the step's UI transform; it ends by itself if that
                    // object is destroyed.
                    _guideRoutine = StartCoroutine(ContinousUpdateGuides(_scenarioManager.GetCurrentScenario().ScenariostepsUI[_currentScenarioStep].gameObject.transform)); 
                    _canvas.enabled = true;
                }
                catch
                {
                    // ignored
                }
            }
        }

        private void StopContinousUpdateGuides()
        {
            if (_guideRoutine != null)
            {
                StopCoroutine(_guideRoutine);
                _guideRoutine = null;
            }

            _canvas.enabled = false;
        }

        /// <summary>
        /// Scans the steps in order and returns the index of the first one whose viewer reports
        /// ContentShown. With steps 0 and 1 hidden and step 2 shown, the result is 2. It returns -1
        /// if there is no manager, no current scenario, or no shown step.
        /// </summary>
        private int GetCurrentlyVisibleScenarioStep()
        {
            var result = -1;
            if (_scenarioManager == null)
            {
                return result;
            }

            var currentScenario = _scenarioManager.GetCurrentScenario();
            if (currentScenario == null)
            {
                return result;
            }

            // Get the first step that is visible
            result = 0;
            while (result < currentScenario.ScenariostepsUI.Count)
            {
                // Each step's ViewerObject is expected to carry an IContentViewer component.
                if (currentScenario.ScenariostepsUI[result].ViewerObject.GetComponent<IContentViewer>().ContentShown)
                {
                    return result;
                }
                result++;
            }
            
            result = -1;
            return result;
        }

        private IEnumerator ContinousUpdateGuides(Transform targetPosition)
        {
            var yieldInstruction = new WaitForSeconds(0.2f);
            // A destroyed target compares equal to null in Unity, which ends the loop and leaves
            // the arrows in their last state.
            while (targetPosition != null)
            {
                var cameraForwardDir = Camera.main.transform.forward;
                // Dropping the y component keeps only the camera's heading; Vector3.Angle does not
                // need the vector normalized.
                var cameraForwardFlatDir = new Vector3(cameraForwardDir.x, 0 ,cameraForwardDir.z);
                var targetPositionDir = (targetPosition.position - Camera.main.transform.position);
                targetPositionDir.Normalize();
                var targetPositionFlatDir = new Vector3(targetPositionDir.x, 0, targetPositionDir.z);

                // With the default 15 degrees, a target 10 degrees to one side falls in the
                // vertical branch, and one 20 degrees away falls in the horizontal branch.
                if (Vector3.Angle(cameraForwardFlatDir, targetPositionFlatDir) < _insideFowAngleHorizontal)
                {
                    // Show vertical arrows?
                    HideHorizontalGuides();
                    // This copies the target's horizontal part and takes the camera's forward y.
                    // The angle between it and the real target direction grows as the target's
                    // elevation departs from the camera's pitch.
                    var targetPositionFlatVerticalDir = new Vector3(targetPositionDir.x, cameraForwardDir.y, targetPositionDir.z);
                    if (Vector3.Angle(targetPositionFlatVerticalDir, targetPositionDir) >= _insideFowAngleVertical)
                    {
                        // showDown is true when the target direction points higher than the
                        // camera's forward; in that case the up arrow is the one made visible.
                        var showDown = targetPositionDir.y > targetPositionFlatVerticalDir.y;
                        _upArrow.SetVisible(showDown);
                        _downArrow.SetVisible(!showDown);
                    }
                    else
                    {
                        HideVerticalGuides();
                    }
                }
                else
                {
                    // Show horizontal arrows?
                    HideVerticalGuides();
                    // Unity's cross product is left-handed. Facing +z with the target at +x,
                    // Cross((1,0,0),(0,0,1)).y is -1, so showRight is true and the right arrow
                    // shows.
                    var showRight =Vector3.Cross(targetPositionFlatDir, cameraForwardFlatDir).y < 0;
                    _rightArrow.SetVisible(showRight);
                    _leftArrow.SetVisible(!showRight);
                }
                yield return yieldInstruction;
            }
        }

        private void HideGuides()
        {
            HideHorizontalGuides();
            HideVerticalGuides();
        }
        
        private void HideHorizontalGuides()
        {
            _leftArrow.SetVisible(false);
            _rightArrow.SetVisible(false);
        }

        private void HideVerticalGuides()
        {
            _upArrow.SetVisible(false);
            _downArrow.SetVisible(false);
        }

        private void ShowScenarioCreatedPopup()
        {
            // Hack: Ensure fixed timing of popup.. old one needs to dissapear first
            if (_scenarioCreatedPopup != null)
            {
                _scenarioCreatedPopup.ClosePopup();
                _scenarioCreatedPopup = null;                
            }
            
            _scenarioCreatedPopup = PopupManager.Instance.CallFadePopup(new PopupSettings
            {
                Message = _scenarioCreatedPopupMsg,
                MessageType = PopupManager.MessageType.message,
            });
        }
    }
}
