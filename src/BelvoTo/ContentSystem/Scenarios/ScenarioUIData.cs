using System;
using UnityEngine;
using BelvoTo.ContentSystem.Viewers;

namespace BelvoTo.ContentSystem.Scenarios
{
    /// <summary>
    /// ScenarioUIData keeps track of the viewer's order within a scenario and the scenario UI state.
    /// </summary>
    public class ScenarioUIData : MonoBehaviour
    {
        /// <summary>
        /// Keeps a step's order number, state and setup, and hands them to listeners whether they
        /// register before or after setup.
        /// </summary>
        public bool DeleteModeOnly { get; private set; }
        
        public GameObject ViewerObject { get; private set; }
        public int OriginalIndex { get; private set; }
        public int ScenarioIndex { get; private set; }
        
        private event Action<ScenarioStepState> _onStateSet;
        public event Action<ScenarioStepState> OnStateSet
        {
            add
            {
                // A new subscriber is called at once with the current state, which is Ready if
                // nothing was set yet, and then on every change.
                value(_currentState);
                _onStateSet += value;
            }
            remove
            {
                _onStateSet -= value;
            }
        }
        private event Action<int, int> _onOrderNumberSet;
        public event Action<int, int> OnOrderNumberSet
        {
            add
            {
                // A new subscriber is called at once with the current order; before SetNrOrder
                // runs, that is 0 and 0.
                value(ScenarioIndex, _orderNrTotal);
                _onOrderNumberSet += value;
            }
            remove
            {
                _onOrderNumberSet -= value;
            }
        }
        private IContentViewer _contentViewer;
        
        private ContentScenarioManager _scenarioManager; //Potential object reference, do not save to disk
        private ContentScenarioViewer _scenarioViewer;
        
        private ContentViewerSetup _contentSetup;
        
        private ScenarioStepState _currentState = ScenarioStepState.Ready;
        
        private bool _setupHasBeenCalled = false;
        private int _orderNrTotal = 0;

        private event Action<ContentScenarioManager, ContentScenarioViewer, ContentViewerSetup, IContentViewer> _onSetupCallback;
        
        /// <summary>
        /// The registered setup callbacks run on every call, so calling Setup again runs them
        /// again.
        /// </summary>
        public void Setup(ContentScenarioManager scenarioManager, ContentScenarioViewer scenarioViewer, ContentViewerSetup contentSetup, GameObject viewerObject, int originalIndex, bool deleteBtnOnly = false)
        {
            _scenarioManager = scenarioManager;
            _scenarioViewer = scenarioViewer;
          
            _contentSetup = contentSetup;
            
            ViewerObject = viewerObject;
            OriginalIndex = originalIndex;
            _contentViewer = viewerObject.GetComponent<IContentViewer>();
            DeleteModeOnly = deleteBtnOnly;
            _setupHasBeenCalled = true;
            
            _onSetupCallback?.Invoke(_scenarioManager, _scenarioViewer, _contentSetup, ViewerObject.GetComponent<IContentViewer>());
        }

        /// <summary>
        /// Register a callback Action for when the viewer has been setup, calls the callback immediately if setup has already been called.
        /// </summary>
        /// <param name="callback"> Callback that is invoked upon the viewer has been setup and callback, registered.</param>
        public void RegisterForSetup(Action<ContentScenarioManager, ContentScenarioViewer, ContentViewerSetup, IContentViewer> callback)
        {
            // The callback is stored and still runs on later Setup calls, even when it has already
            // run here.
            _onSetupCallback += callback;
            if (_setupHasBeenCalled)
            {
                callback(_scenarioManager, _scenarioViewer, _contentSetup, ViewerObject.GetComponent<IContentViewer>());
            }
        }

        public void SetNrOrder(int nr, int nrTotal)
        {
            ScenarioIndex = nr;
            _orderNrTotal = nrTotal;
            
            // The order number is also pushed to the content viewer, so it must be set up before
            // this is called.
            _contentViewer.ScenarioIndex = ScenarioIndex;
            
            _onOrderNumberSet?.Invoke(ScenarioIndex, _orderNrTotal);
        }
        
        public void SetState(ScenarioStepState state)
        {
            _currentState = state;
            _onStateSet?.Invoke(_currentState);
        }

        public ScenarioStepState GetState()
        {
            return _currentState;
        }

        /// <summary>
        /// Prepares for destroying a viewer. This unregisters a viewer unique ID, and calls the DestroyViewer function on the content viewer.
        /// </summary>
        public void DestroyViewer()
        {
            ContentViewerUniqueIdManager.Unregister(_contentViewer.UniqueID);
            _contentViewer.DestroyViewer(false);
        }

        public ContentViewerSetup GetSetup()
        {
            return _contentViewer.GenerateSetupBasedOnInputFields();
        }
        
        public void Delete()
        {
            // The step is removed from the scenario before its viewer is destroyed.
            _scenarioViewer.DeleteScenarioStep(this, _contentSetup, true);
            _contentViewer.DestroyViewer(false);
        }
    }
}
