/*
 * Relays scenario and content space activity between the local scenario manager and the session.
 * Each scenario event from ContentScenarioManager is forwarded to MultiplayerStateManager only
 * while InSession is true. Play start, stop, step and swap also write into the session metadata.
 * The public methods apply actions received from other members, passing false as the last argument
 * to the scenario and space managers. Step edits run inside the scenario manager's WaitForScenario
 * coroutine, which hands them the scenario. Three readiness flags make a client request the full
 * scenario state from the host once it has joined and its space is loaded and enabled.
 */
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer
{
    public class NetworkedScenarioController : MonoSingleton<NetworkedScenarioController>
    {
        [SerializeField]
        private MultiplayerStateManager _multiplayerStateManager;
        [SerializeField]
        private MultiplayerManager _multiplayerManager;

        private ContentSpaceManager _contentSpaceManager;
        private ContentScenarioManager _scenarioManager;

        /// <summary>
        /// These readiness flags are set by the session and content space events;
        /// CheckIfSpaceAndSessionReady acts only when all three are true.
        /// </summary>
        private bool _loadedSpace;
        private bool _enabledSpace;
        private bool _joinedSession;

        private readonly WaitForSeconds _waitOneSecond = new WaitForSeconds(1);

        /// <summary>
        /// Both managers come from serialized fields; if either is unset, the method logs and
        /// returns before making any subscription.
        /// </summary>
        void OnEnable()
        {
            if (_multiplayerManager == null)
            {
                    Debug.LogError("NetworkedScenarioController: No MultiplayerManager has been set");
                return;
            }

            if (_multiplayerStateManager == null)
            {
                    Debug.LogError("NetworkedScenarioController: No MultiplayerStateManager has been set");
                return;
            }

            if (_contentSpaceManager == null)
            {
                // The space and scenario managers are cached on first enable, and later enables
                // reuse them.
                _contentSpaceManager = MonoSingleton<ContentSpaceManager>.Instance;
            }

            if (_scenarioManager == null)
            {
                _scenarioManager = MonoSingleton<ContentSpaceManager>.Instance.GetScenarioManager();
            }

            _scenarioManager.ScenarioPlayStarted += OnScenarioPlayStarted;
            _scenarioManager.ScenarioPlayStopped += OnScenarioPlayStopped;
            _scenarioManager.NetworkBroadcastDeleteScenario += OnScenarioDeleted;
            _scenarioManager.NetworkBroadcastScenarioStep += OnScenarioStepped;
            _scenarioManager.NetworkBroadcastScenarioStepSwap += OnScenarioStepsSwapped;
            _scenarioManager.NetworkBroadcastDeleteScenarioStep += OnDeleteScenarioStep;
            _scenarioManager.NetworkBroadcastStepAdded += OnScenarioStepAdded;
            _scenarioManager.NetworkBroadcastScenarioSaved += ScenarioManager_NetworkBroadcastScenarioSaved;

            _multiplayerManager.JoinedSession += OnJoinedSession;
            _multiplayerManager.LeftSession += OnLeftSession;

            _contentSpaceManager.ScenarioDescriptionChanged += OnScenarioDescriptionChanged;

            _contentSpaceManager.ContentSpaceLoaded += OnContentSpaceLoaded;
            _contentSpaceManager.ContentSpaceEnabled += OnContentSpaceEnabled;
            _contentSpaceManager.ContentSpaceUnloaded += OnContentSpaceUnloaded;
        }

        void OnDisable()
        {
            // Stops pending WaitForScenario callbacks, so no queued remote edit runs after the
            // handlers below are removed.
            StopAllCoroutines();

            _contentSpaceManager.ContentSpaceUnloaded -= OnContentSpaceUnloaded;
            _contentSpaceManager.ContentSpaceEnabled -= OnContentSpaceEnabled;
            _contentSpaceManager.ContentSpaceLoaded -= OnContentSpaceLoaded;

            _contentSpaceManager.ScenarioDescriptionChanged -= OnScenarioDescriptionChanged;

            _multiplayerManager.JoinedSession -= OnJoinedSession;
            _multiplayerManager.LeftSession -= OnLeftSession;
            
            _scenarioManager.ScenarioPlayStarted -= OnScenarioPlayStarted;
            _scenarioManager.ScenarioPlayStopped -= OnScenarioPlayStopped;
            _scenarioManager.NetworkBroadcastDeleteScenario -= OnScenarioDeleted;
            _scenarioManager.NetworkBroadcastScenarioStep -= OnScenarioStepped;
            _scenarioManager.NetworkBroadcastScenarioStepSwap -= OnScenarioStepsSwapped;
            _scenarioManager.NetworkBroadcastDeleteScenarioStep -= OnDeleteScenarioStep;
            _scenarioManager.NetworkBroadcastStepAdded -= OnScenarioStepAdded;
            _scenarioManager.NetworkBroadcastScenarioSaved -= ScenarioManager_NetworkBroadcastScenarioSaved;
        }

        /// <summary>
        /// Opens the scenario first and starts play only in the open callback; overrideIndexes
        /// defaults to null and is passed on unchanged.
        /// </summary>
        public void StartScenarioPlay(string scenarioId, int[] overrideIndexes = null)
        {
            _scenarioManager.OpenScenario(scenarioId, () =>
            {
                _scenarioManager.StartPlayActiveScenario(false, overrideIndexes);
            });
        }

        public void ChangeScenarioDescription(string scenarioDescription)
        {
            MonoSingleton<ContentSpaceManager>.Instance.SetScenarioDescription(scenarioDescription, false);
        }

        /// <summary>
        /// Unlike the scenario event handlers, this forwards description changes without an
        /// InSession check.
        /// </summary>
        void OnScenarioDescriptionChanged(string scenarioDescription)
        {
            _multiplayerStateManager.ChangeScenarioDescription(scenarioDescription);
        }

        #region Scenario

        public void DeleteScenario(string scenarioId)
        {
            _scenarioManager.DeleteScenario(scenarioId);
        }

        public void StopScenarioPlay()
        {
            _scenarioManager.CloseAllScenarios(false);
        }
        
        public void StepScenarioPlay(int scenarioStep)
        {
            Debug.Log($"NetworkedScenarioController: Step scenario to {scenarioStep}");

            _scenarioManager.StepTo(scenarioStep, false);
        }

        /// <summary>
        /// stepACheckId protects against mismatched lists. The sender sends the id it finds at
        /// indexB after its own swap. Example: a sender that swapped 0 and 2 now holds [Z,Y,X] and
        /// sends X's id; a receiver still holding [X,Y,Z] finds X at index 0 and swaps. If the step
        /// at indexA has any other id, the swap is skipped.
        /// </summary>
        public void SwapScenarioSteps(int indexA, int indexB, string stepACheckId)
        {
            Debug.Log($"NetworkedScenarioController: Swap scenario Steps {indexA} to {indexB}");

            // The check and the swap both run inside the WaitForScenario callback, so they see the
            // step list as it is when the callback runs.
            StartCoroutine(_scenarioManager.WaitForScenario((scenario) =>
            {
                //double check that we're swapping the right ContentViewers
                if (scenario.GetAllSteps()[indexA].UniqueId != stepACheckId)
                {
                    return;
                }

                scenario.SwapSteps(indexA, indexB, false);
            }));
        }

        /// <summary>
        /// Deletes by index alone, with no id check like the swap's, so it removes whatever step
        /// sits at that index when the callback runs.
        /// </summary>
        public void DeleteScenarioStep(int index)
        {
            Debug.Log($"NetworkedScenarioController: Delete scenario Step {index}");

            StartCoroutine(_scenarioManager.WaitForScenario((scenario) =>
            {
                scenario.DeleteScenarioStep(index, false);
            }));
        }

        public void AddScenarioStep(string uniqueId)
        {
            Debug.Log($"NetworkedScenarioController: Add scenario Step {uniqueId}");

            // If a step with this unique id is already in the scenario, the callback ends, so a
            // repeated add message never adds a second step.
            StartCoroutine(_scenarioManager.WaitForScenario(scenario =>
            {
                // Check if we have already a step with the uniqueId
                foreach (var step in scenario.GetAllSteps())
                {
                    if (uniqueId == step.UniqueId)
                    {
                        return;
                    }
                }

                GameObject go = ContentViewerUniqueIdManager.GetGameObjectImmediately(uniqueId);
                _scenarioManager.AddScenarioStep(go, false);
            }));
        }

        public void ScenarioSaved(BackendFileInfo backendFileInfo)
        {
            Debug.Log($"NetworkedScenarioController: Scenario Saved {backendFileInfo.id}");
            //Needed because a message to save the scenario can come in before we load the space. then the FileInfo is null
            //but the space will still contain the fileId so its never set to be resaved again.  We send this right after
            //we send a message to load a space
            StartCoroutine(_scenarioManager.WaitForScenario((scenario) =>
            {
                // When either the active space or the current scenario is missing, the callback
                // logs and ends without setting the file info.
                if (_contentSpaceManager.ActiveContentSpace == null)
                {
                    Debug.Log($"NetworkedScenarioController: ActiveContentSpace is null.");
                    return;
                }

                var spaceScenario = _scenarioManager.GetCurrentScenario();

                if (spaceScenario == null)
                {
                    Debug.Log($"NetworkedScenarioController: Current ContentScenarioViewer is null.");
                    return;
                }

                // The received file info is stored on the scenario before the scenario is
                // registered with the active space.
                spaceScenario.FileInfo = backendFileInfo;
                _contentSpaceManager.ActiveContentSpace.AddScenarioReference(spaceScenario);
            }));
        }
        #endregion

        #region Lifetime Management
        void OnJoinedSession()
        {
            _joinedSession = true;
            CheckIfSpaceAndSessionReady();
        }

        /// <summary>
        /// Leaving clears only the session flag; the space flags stay set, so rejoining while the
        /// same space is loaded and enabled triggers the request at once.
        /// </summary>
        void OnLeftSession()
        {
            _joinedSession = false;
        }

        void OnContentSpaceLoaded(ContentSpace space)
        {
            _loadedSpace = true;
            CheckIfSpaceAndSessionReady();
        }

        void OnContentSpaceEnabled(ContentSpace space)
        {
            _enabledSpace = true;
            CheckIfSpaceAndSessionReady();
        }

        void OnContentSpaceUnloaded(ContentSpace space)
        {
            _enabledSpace = false;
            _loadedSpace = false;
        }

        /// <summary>
        /// Each of the three setters calls this, so event order does not matter: for join, then
        /// load, then enable, the request goes out on enable. Unloading clears only the space
        /// flags, so a later load and enable in the same session requests the state again. A host
        /// never makes the request.
        /// </summary>
        void CheckIfSpaceAndSessionReady()
        {
            if (_joinedSession && _loadedSpace && _enabledSpace)
            {
                if (!_multiplayerManager.IsHost())
                {
                    _multiplayerStateManager.RequestFullScenarioStateFromHost();
                }
            }
        }
        #endregion

        void OnScenarioPlayStarted(string scenarioId)
        {
            if (!_multiplayerManager.InSession())
            {
                return;
            }
            // The metadata is updated as a read-modify-write: the whole dictionary is fetched, one
            // key is set and the dictionary is written back, leaving other keys unchanged.
            var metaDataDictionary = _multiplayerManager.GetActiveSessionMetaData();
            var scenarioKey = MultiplayerManager.GetSessionMetaDataKey(MultiplayerManager.SessionDataKey.ScenarioId);
            metaDataDictionary[scenarioKey] = scenarioId;
            _multiplayerManager.SetActiveSessionMetaData(metaDataDictionary);

            // The ?. here and in the handlers below skips only the send when no state manager is
            // set; the metadata write above still happens.
            _multiplayerStateManager?.StartScenarioPlay(scenarioId);
        }

        void OnScenarioPlayStopped()
        {
            if (!_multiplayerManager.InSession())
            {
                return;
            }

            var metaDataDictionary = _multiplayerManager.GetActiveSessionMetaData();
            var scenarioKey = MultiplayerManager.GetSessionMetaDataKey(MultiplayerManager.SessionDataKey.ScenarioId);
            var stepKey = MultiplayerManager.GetSessionMetaDataKey(MultiplayerManager.SessionDataKey.ScenarioStep);
            // Stopping blanks the scenario id and resets the step to -1 in the same write.
            metaDataDictionary[scenarioKey] = "";
            metaDataDictionary[stepKey] = -1;
            _multiplayerManager.SetActiveSessionMetaData(metaDataDictionary);

            _multiplayerStateManager?.StopScenarioPlay();
        }

        void OnScenarioDeleted(string scenario)
        {
            if (!_multiplayerManager.InSession())
            {
                return;
            }

            _multiplayerStateManager?.DeleteScenario(scenario);
        }

        void OnScenarioStepped(int scenarioStep)
        {
            if (!_multiplayerManager.InSession())
            {
                return;
            }
            UpdateStepMetaData(scenarioStep);

            _multiplayerStateManager?.StepScenarioPlay(scenarioStep);
        }

        private void UpdateStepMetaData(int scenarioStep)
        {
            var metaDataDictionary = _multiplayerManager.GetActiveSessionMetaData();
            var stepKey = MultiplayerManager.GetSessionMetaDataKey(MultiplayerManager.SessionDataKey.ScenarioStep);
            metaDataDictionary[stepKey] = scenarioStep;
            _multiplayerManager.SetActiveSessionMetaData(metaDataDictionary);
        }

        void OnScenarioStepsSwapped(int indexA, int indexB)
        {
            if (!_multiplayerManager.InSession())
            {
                return;
            }
            // indexB is recorded as the session's current step before the swap is sent.
            UpdateStepMetaData(indexB);

            if (_scenarioManager.GetCurrentScenario() == null)
                return;

            // This is the id sent with the indexes. A null id, like a missing scenario, cancels
            // the send while the step metadata stays updated.
            string originalUniqueId = _scenarioManager.GetCurrentScenario().GetStep(indexB).UniqueId;

            if (originalUniqueId == null)
                return;

            _multiplayerStateManager?.SwapScenarioSteps(indexA, indexB, originalUniqueId);
        }

        void OnDeleteScenarioStep(int index)
        {
            if (!_multiplayerManager.InSession())
            {
                return;
            }

            _multiplayerStateManager?.DeleteScenarioStep(index);
        }

        void OnScenarioStepAdded(string uniqueId)
        {
            if (!_multiplayerManager.InSession())
            {
                return;
            }

            _multiplayerStateManager?.AddScenarioStep(uniqueId);
        }

        private void ScenarioManager_NetworkBroadcastScenarioSaved(BackendFileInfo backendFileInfo)
        {
            if (!_multiplayerManager.InSession())
            {
                return;
            }

            _multiplayerStateManager?.ScenarioSaved(backendFileInfo);
        }
    }
}
