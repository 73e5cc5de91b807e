/*
 * Drives the per-step control panel beside a content viewer inside a scenario. Setup hides the
 * panel and waits for the viewer root's ScenarioUIData to finish its own setup through
 * RegisterForSetup. Then SetupScenarioStep subscribes to state, order and permission events. State
 * changes flow into SetState, which clears the button groups first and then reveals only what the
 * state and the cached edit permission allow. Order changes flow into SetNrOrder, which updates
 * the index labels and arrow availability. Button callbacks forward to the scenario viewer,
 * manager or data, and OnDestroy removes the subscriptions.
 */
using System;
using JetBrains.Annotations;
using Microsoft.MixedReality.Toolkit.Input;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using BelvoTo.ContentSystem.MenuSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;

namespace BelvoTo.ContentSystem.Scenarios
{
    public class ScenarioUI : MonoBehaviour, IContentUI
    {

        [SerializeField] private GameObject _uiParent;
        [SerializeField] private Transform _buttonParent;
        
        [SerializeField] private GameObject _scenarioIndexObject;
        [SerializeField] private TMPro.TextMeshProUGUI _scenarioIndexText;

        [SerializeField] private GameObject _editBtns;
        [SerializeField] private GameObject _playBtns;
        [SerializeField] private GameObject _editLockedOverlay;
        
        [Header("Dynamic Buttons")]
        [SerializeField] private Button _btnShiftLeft;
        [SerializeField] private Button _btnShiftRight;
        [SerializeField] private Button _btnOrderLeft;
        [SerializeField] private Button _btnOrderRight;
        [SerializeField] private Button _btnPrev;
        [SerializeField] private Button _btnNext;
        [SerializeField] private Sprite _arrowFilled;
        [SerializeField] private Sprite _arrowHollow;
        
        [Header("States")]
        [SerializeField] private GameObject _collapsedImporting;
        [SerializeField] private TMPro.TextMeshProUGUI _collapsedViewText;
        [SerializeField] private TMPro.TextMeshProUGUI _collapsedImportText;
        
        [Header("Permissions")]
        [SerializeField] private SynergyPermission _editPermissions;
        
        [Header("Anchors")]
        [SerializeField] private Transform _topAnchor;
        [SerializeField] private Transform _bottomAnchor;

        /// <summary>
        /// Local offset of the button row when no animation or document menu is shown; AlignUI
        /// combines it with _pdfAndAnimViewerPos.
        /// </summary>
        [SerializeField] private Vector3 _normalPos;
        [FormerlySerializedAs("_vidAndpdfPosition")] [SerializeField] private Vector3 _pdfAndAnimViewerPos;

        private ScenarioUIData _scenarioData;
        private IContentViewer _iContentViewer;
    
        private ContentScenarioManager _scenarioManager;
        private ContentScenarioViewer _scenarioViewer;
        private MenuAnchorSwitch _menuAnchorSwitch;
        private ViewerRoot ViewerRoot;

        /// <summary>
        /// One-based step position taken from SetNrOrder; BtnDone and BtnPrevious pass it as is,
        /// and BtnMoveToStep converts it to zero-based.
        /// </summary>
        private int _scenarioIndex = 0;
        
        private bool _hasEditPermission = false;
        /// <summary>
        /// Last state received; permission handlers replay it through SetState so the panel can be
        /// rebuilt without a new state event.
        /// </summary>
        private ScenarioStepState _lastState = ScenarioStepState.Locked;
        
        public event Action<int, int> ScenarioIndexUpdatedEvent;
    
        public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer viewer)
        {
            // May be null, in which case no scenario step setup is registered and the panel stays
            // hidden.
            _scenarioData = viewerRootObject.GetComponent<ScenarioUIData>();
            
            _uiParent.SetActive(false);          
            DisableAllBtns();
        
            if (_scenarioData != null)
            {
                // Runs SetupScenarioStep immediately if the data was already set up, otherwise
                // when its Setup is called later.
                _scenarioData.RegisterForSetup(SetupScenarioStep);
            }

            // Setup requires rootViewer to be a ViewerRoot and the parent to carry a
            // MenuAnchorSwitch; both are dereferenced without checks.
            ViewerRoot = rootViewer as ViewerRoot;
            ViewerRoot.OnLockChanged += OnLockChanged;

            _menuAnchorSwitch = transform.parent.GetComponent<MenuAnchorSwitch>();
            _menuAnchorSwitch.OnAlignPositionChanged += AlignUI;

            // Applies the current alignment now; later changes arrive through
            // OnAlignPositionChanged.
            AlignUI(_menuAnchorSwitch.VerticalAlignPosition);

            if (viewer is ModelViewer m)
            {
                m.OnAnimationUIAdded += OnAnimationAdded;
            }

            // Moves this object one slot earlier in its parent's child order, e.g. index 3 becomes
            // 2; in Unity UI earlier siblings are drawn beneath later ones.
            transform.SetSiblingIndex(transform.GetSiblingIndex() - 1);
        }

        /// <summary>
        /// While the viewer is locked the shift buttons are hidden, not just made non-interactable.
        /// </summary>
        private void OnLockChanged(bool locked)
        {
            _btnShiftLeft.gameObject.SetActive(!locked);
            _btnShiftRight.gameObject.SetActive(!locked);
        }

        /// <summary>
        /// An added animation menu changes hasAnimationMenu in AlignUI, so the offset is
        /// recomputed.
        /// </summary>
        private void OnAnimationAdded()
        {
            AlignUI(_menuAnchorSwitch.VerticalAlignPosition);
        }

        private void AlignUI(MenuAnchorSwitch.AlignPosition alignPosition)
        {
            // && binds tighter than ||, so documents always count as having the extra menu, while
            // models count only when their ModelViewer reports an animation.
            bool hasAnimationMenu = ViewerRoot.MediaType == ContentType.Document || ViewerRoot.MediaType == ContentType.Model && (ViewerRoot.Viewer as ModelViewer).HasAnimation;
            
            switch (alignPosition)
            {
                case MenuAnchorSwitch.AlignPosition.Up:
                    _buttonParent.transform.SetParent(_topAnchor);
                    // At the top anchor the row moves by the negated difference. For example, with
                    // normal (0,-10,0) and menu position (0,-30,0), it sits at (0,20,0) to clear
                    // the menu. Without the menu it stays at zero.
                    _buttonParent.localPosition = hasAnimationMenu ? -(_pdfAndAnimViewerPos - _normalPos) : Vector3.zero;
                    break;
                case MenuAnchorSwitch.AlignPosition.Down:
                    // At the bottom anchor the two serialized positions are used directly as local
                    // positions.
                    _buttonParent.SetParent(_bottomAnchor);
                    _buttonParent.localPosition = hasAnimationMenu ? _pdfAndAnimViewerPos : _normalPos;
                    break;
            }
        }

        private void SetupScenarioStep(ContentScenarioManager scenarioManager, ContentScenarioViewer scenarioViewer, ContentViewerSetup contentSetup, IContentViewer iContentViewer)
        {
            // _iContentViewer must be assigned before the OnStateSet subscription, because
            // ScenarioUIData's add accessor calls the handler at once with its current state and
            // SetState uses the viewer.
            _iContentViewer = iContentViewer;
            _scenarioManager = scenarioManager;
            _scenarioViewer = scenarioViewer;
            
            _scenarioData.OnStateSet += SetState;
            // This add accessor likewise calls SetNrOrder immediately with the current index and
            // total.
            _scenarioData.OnOrderNumberSet += SetNrOrder;

            PermissionManager.PermissionsChanged += OnGlobalPermissionsChanged;
            
            _editPermissions.PermissionStateChanged += OnEditPermissionStateChanged;
            // The handler is attached before Initialize, so a permission state reported during
            // initialization is not missed.
            _editPermissions.Initialize();
        }

        private void OnGlobalPermissionsChanged(UserPermission userpermission)
        {
            // Refreshes the UI to account for the correct state based on active permissions.
            SetState(_lastState);
        }

        private void OnEditPermissionStateChanged(bool hasEditPermissions)
        {
            // The permission is cached and the last state replayed, because SetState reads
            // _hasEditPermission rather than querying it.
            _hasEditPermission = hasEditPermissions;
            SetState(_lastState);
        }
    
        /// <summary>
        /// nr is one-based. With nr=1 and nrTotal=3, the left-moving buttons are disabled and the
        /// left order arrow is hollow, while the right-moving ones stay enabled and filled.
        /// </summary>
        private void SetNrOrder(int nr, int nrTotal)
        {
            _scenarioIndexObject.SetActive(true);
            _scenarioIndex = nr;

            string combinedString = $"{nr}/{nrTotal}";
            _scenarioIndexText.text = combinedString;
            
            ScenarioIndexUpdatedEvent?.Invoke(nr, nrTotal);

            if (_collapsedViewText != null)
            {
                _collapsedViewText.text = combinedString;
            }
            if (_collapsedImportText != null)
            {
                _collapsedImportText.text = combinedString;
            }
            
            // With a single step (1/1), both directions are false and all six movement buttons
            // become non-interactable.
            bool moveLeft = nr != 1;
            bool moveRight = nr != nrTotal;
            _btnOrderLeft.interactable = moveLeft;
            _btnShiftLeft.interactable = moveLeft;
            _btnPrev.interactable = moveLeft;
            
            _btnOrderRight.interactable = moveRight;
            _btnShiftRight.interactable = moveRight;
            _btnNext.interactable = moveRight;
            
            Sprite left = moveLeft ? _arrowFilled : _arrowHollow;
            Sprite right = moveRight ? _arrowFilled : _arrowHollow;
            
            // The arrow image is expected on the first child of each order button; only these two
            // buttons swap sprites.
            _btnOrderLeft.transform.GetChild(0).GetComponent<Image>().sprite = left;
            _btnOrderRight.transform.GetChild(0).GetComponent<Image>().sprite = right;
        }
    
        private void SetState(ScenarioStepState state)
        {
            _lastState = state;
            // Clearing first means each case below only has to enable what it shows; _uiParent and
            // _collapsedImporting are not touched by DisableAllBtns.
            DisableAllBtns();
            
            // In delete-only mode just the content visibility changes, and the buttons stay
            // disabled from the call above.
            if (_scenarioData.DeleteModeOnly)
            {
                DeleteModeSetState(state);
                return;
            }

            switch (state)
            {
                case ScenarioStepState.Locked:
                    _uiParent.SetActive(false);
                    _iContentViewer.ShowContent(false);
                    break;
            
                case ScenarioStepState.Ready:
                    // Without edit permission, the edit-locked overlay is shown in place of the
                    // index, play and edit groups.
                    if (_hasEditPermission)
                    {
                        _uiParent.SetActive(true);
                        _iContentViewer.ShowContent(true);
                        _collapsedImporting.SetActive(false);

                        _scenarioIndexObject.SetActive(true);
                        _playBtns.SetActive(true);
                        _editBtns.SetActive(true);
                    }
                    else
                    {
                        _uiParent.SetActive(true);
                        _iContentViewer.ShowContent(true);
                        _collapsedImporting.SetActive(false);
                        _editLockedOverlay.SetActive(true);
                    }
                    break;
                
                case ScenarioStepState.CollapsedManipulation:
                    _uiParent.SetActive(false);
                    _iContentViewer.ShowContent(false);
                    // The panel is hidden while collapsed, but the importing indicator is shown if
                    // the manager is still importing.
                    if (_scenarioManager.IsImporting())
                    {
                        _collapsedImporting.SetActive(true);
                    }
                    break;
                
                case ScenarioStepState.LastStep:
                    //  Last step does not hide anything
                    _uiParent.SetActive(true);
                    _iContentViewer.ShowContent(true);
                    _collapsedImporting.SetActive(false);
                    
                    _scenarioIndexObject.SetActive(true);
                    _playBtns.SetActive(true);
                    // Edit buttons follow the permission here, while play buttons and the index
                    // are always shown.
                    _editBtns.SetActive(_hasEditPermission);
                    break;
            }
        }

        /// <summary>
        /// Only Locked and Ready are handled; any other state leaves content visibility as it was.
        /// </summary>
        private void DeleteModeSetState(ScenarioStepState state)
        {
            switch (state)
            {
                case ScenarioStepState.Locked:
                    _iContentViewer.ShowContent(false);
                    break;
            
                case ScenarioStepState.Ready:
                    _iContentViewer.ShowContent(true);
                    break;
            }
        }

        private void DisableAllBtns()
        {
            _scenarioIndexObject.SetActive(false);
            _editLockedOverlay.SetActive(false);

            _editBtns.SetActive(false);
            _playBtns.SetActive(false);
        }
        
        #region Callbacks
        [UsedImplicitly]
        public void BtnShiftLeft()
        {
            _scenarioViewer.ShiftOrderLeft(_scenarioData);
        }

        [UsedImplicitly]
        public void BtnShiftRight()
        {
            _scenarioViewer.ShiftOrderRight(_scenarioData);
        }

        [UsedImplicitly]
        public void BtnDelete()
        {
            _scenarioData.Delete();
        }

        [UsedImplicitly]
        public void BtnDone()
        {
            // Advances from this step's one-based index, then collapses this step for editors or
            // locks it for everyone else.
            _scenarioViewer.CallNextStep(_scenarioIndex);
            
            if (_hasEditPermission)
            {
                _scenarioData.SetState(ScenarioStepState.CollapsedManipulation);
            }
            else
            {
                _scenarioData.SetState(ScenarioStepState.Locked);
            }
        }

        [UsedImplicitly]
        public void BtnPrevious()
        {
            // Mirrors BtnDone but steps backward.
            _scenarioViewer.CallPreviousStep(_scenarioIndex);
            
            if (_hasEditPermission)
            {
                _scenarioData.SetState(ScenarioStepState.CollapsedManipulation);
            }
            else
            {
                _scenarioData.SetState(ScenarioStepState.Locked);
            }
        }

        [UsedImplicitly]
        public void BtnRestart()
        {
            _scenarioManager.ReplayActiveScenario();
        }

        [UsedImplicitly]
        public void BtnCloseScenario()
        {
            _scenarioManager.CloseAllScenarios(true);
        }

        [UsedImplicitly]
        public void BtnMoveToStep()
        {
            // Ignored while an import is running.
            if (_scenarioManager.IsImporting())
            {
                return;
            }
            // Converts to the zero-based index StepTo receives, e.g. step 3 of 5 becomes 2.
            _scenarioViewer.StepTo(_scenarioIndex - 1, true);
        }
        #endregion Callbacks

        protected virtual void OnDestroy()
        {
            // These two removals run unconditionally; removing a handler that was never added has
            // no effect in C#.
            _editPermissions.PermissionStateChanged -= OnEditPermissionStateChanged;
            PermissionManager.PermissionsChanged -= OnGlobalPermissionsChanged;
            
            if (_scenarioData != null)
            {
                _scenarioData.OnStateSet -= SetState;
                _scenarioData.OnOrderNumberSet -= SetNrOrder;
            }  
            
            if (_menuAnchorSwitch != null)
            {
                _menuAnchorSwitch.OnAlignPositionChanged -= AlignUI;
            }
        }
    }
}
