/*
 * Coordinates the scenario boards of the active content space. It keeps the list of loaded
 * ContentScenarioViewer boards and tracks one active board. Open, import, clone, play, step and
 * close requests go either to that board or to the space from MonoSingleton<ContentSpaceManager>.
 * Local changes are raised as plain events, and the NetworkBroadcast events carry the same changes
 * to whatever listens, while incoming state arrives through OnReceivedFullScenarioState and the
 * step methods. Five of its own step events are also wired back to a handler that rescans the
 * steps for the one whose content is shown, caching its index and viewer. Several operations, such
 * as starting play, hiding steps and setting the importing flag, assume an active board; StepTo
 * instead waits for one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;
using Object = UnityEngine.Object;

namespace BelvoTo.ContentSystem.Scenarios
{
    public class ContentScenarioManager : MonoBehaviour
    {
        // ------------ //
        //   Events   //
        // -----------//

        //Scenario board events
        public event Action ScenarioCreated;

        /// <summary>
        /// True from an OpenScenario call until its success or error callback runs; a second
        /// OpenScenario while it is set is ignored.
        /// </summary>
        public bool scenarioIsLoading { get; private set; }
        public event Action<string> ScenarioPlayStarted;
        public event Action<float> ScenarioPlayEnded;
        public event Action ScenarioPlayStopped;
        public event Action ScenarioLoadStarted;
        public event Action ScenarioOpened;
        public event Action ScenarioFailedToOpen;
        public event Action ScenarioClosed;
        public event Action ScenarioImported;
        public event Action<int> ScenarioStepped;

        public event Action<string> NetworkBroadcastDeleteScenario;
        public event Action<int> NetworkBroadcastScenarioStep;
        public event Action<int, int> NetworkBroadcastScenarioStepSwap;
        public event Action<int> NetworkBroadcastDeleteScenarioStep;
        public event Action<string> NetworkBroadcastStepAdded;
        public event Action<BackendFileInfo> NetworkBroadcastScenarioSaved;
        public event Action ActiveScenarioStepChanged;
        public event Action ScenarioDeleted;
        public event Action ScenarioStepIndexesUpdates;

        /// <summary>
        /// Every board added through AddScenario. CloseAllScenarios destroys their GameObjects but
        /// leaves the entries in place, and only ClearAllScenarios replaces the list.
        /// </summary>
        private List<ContentScenarioViewer> _contentSpaceScenarios = new List<ContentScenarioViewer>();
        /// <summary>
        /// The board that step, play and save operations act on. Null means no scenario is open,
        /// which ScenarioInProgress and CurrentActiveScenarioId report.
        /// </summary>
        private ContentScenarioViewer _activeScenario;
        public bool ScenarioInProgress => _activeScenario != null;
        private IContentViewer _activeScenarioContentViewer;
        public IContentViewer ActiveScenarioContentViewer => _activeScenarioContentViewer;
        /// <summary>
        /// Null both when no board is active and when the active board has no FileInfo.
        /// </summary>
        public string CurrentActiveScenarioId => _activeScenario != null && _activeScenario.FileInfo != null ? _activeScenario.FileInfo.id : null;

        /// <summary>
        /// Zero-based index of the step last found showing content, or -1.
        /// GetCurrentlyVisibleScenarioStep compares against it to decide whether
        /// ActiveScenarioStepChanged fires.
        /// </summary>
        private int _currentScenarioStep = -1;

        private void Start()
        {
            // Subscribed here and removed in OnDisable, so the cached step follows local steps as
            // well as broadcast swaps, deletes and additions.
            SubscribeToScenarioStepEvents();
        }

        private void OnDisable()
        {
            UnsubscribeFromScenarioStepEvents();
        }

        private void SubscribeToScenarioStepEvents()
        {
            ScenarioStepped += OnScenarioStepChanged;
            NetworkBroadcastScenarioStep += OnScenarioStepChanged;
            NetworkBroadcastScenarioStepSwap += OnScenarioStepChanged;
            NetworkBroadcastDeleteScenarioStep += OnScenarioStepChanged;
            NetworkBroadcastStepAdded += OnScenarioStepChanged;
        }

        private void UnsubscribeFromScenarioStepEvents()
        {
            ScenarioStepped -= OnScenarioStepChanged;
            NetworkBroadcastScenarioStep -= OnScenarioStepChanged;
            NetworkBroadcastScenarioStepSwap -= OnScenarioStepChanged;
            NetworkBroadcastDeleteScenarioStep -= OnScenarioStepChanged;
            NetworkBroadcastStepAdded -= OnScenarioStepChanged;
        }

        /// <summary>
        /// Three overloads match the signatures of the step events; each ignores its arguments and
        /// rescans.
        /// </summary>
        private void OnScenarioStepChanged(int step)
        {
            SetCurrentScenarioInformation();
        }
        
        private void OnScenarioStepChanged(int step, int oldStep)
        {
            SetCurrentScenarioInformation();
        }
        
        private void OnScenarioStepChanged(string step)
        {
            SetCurrentScenarioInformation();
        }

        private void SetCurrentScenarioInformation()
        {
            // The out parameter writes straight into the cached viewer field, so the index and
            // viewer caches update together.
            _currentScenarioStep = GetCurrentlyVisibleScenarioStep(out _activeScenarioContentViewer);
        }

        public ContentScenarioViewer GetCurrentScenario()
        {
            return _activeScenario;
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes made by callers affect the manager.
        /// </summary>
        public List<ContentScenarioViewer> GetScenarioList()
        {
            return _contentSpaceScenarios;
        }

        /// <summary>
        /// Adding always makes the new board the active one, replacing any previous active board
        /// without closing it.
        /// </summary>
        public void AddScenario(ContentScenarioViewer scenario)
        {
            _contentSpaceScenarios.Add(scenario);
            _activeScenario = scenario;
        }

        /// <summary>
        /// Turns a content viewer GameObject into a step of the active board and numbers it. When
        /// sendToOthers is true, the new step is announced before it is set up locally. The
        /// ScenarioStepped event at the end makes the manager rescan for the visible step.
        /// </summary>
        public void AddScenarioStep(GameObject viewer, bool sendToOthers = true)
        {
            Debug.Log("AddScenarioStep send " + sendToOthers);
            if (_activeScenario == null)
                return;
            var contentViewer = viewer.GetComponent<IContentViewer>();
            var setup = contentViewer.GenerateSetupBasedOnInputFields();
            foreach (ScenarioUIData step in _activeScenario.ScenariostepsUI)
            {
                if (step.GetSetup().UniqueId == setup.UniqueId)
                {
                    Debug.LogException(new ArgumentException("Viewer with ID " + setup.UniqueId + " already exists as a Scenario Viewer!"));
                    break;
                }
            }

            if (sendToOthers)
                BroadcastScenarioStepAdded(contentViewer.UniqueID);

            contentViewer.IsScenarioStep = true;
            _activeScenario.CollapseAllSteps();
            var stepUiScript = viewer.GetComponentInChildren<ScenarioUIData>();
            _activeScenario.ScenariostepsUI.Add(stepUiScript);
            // The position argument is the new zero-based slot, which is Count - 1 after the Add.
            stepUiScript.Setup(this, _activeScenario, setup, viewer, _activeScenario.GetScenarioStepsCount() - 1, false);
            // A ScenarioIndex of 0 means the viewer has no 1-based number yet, so it takes the new
            // count: with three steps already present, the added step becomes number 4.
            if (contentViewer.ScenarioIndex == 0)
            {
                int nextScenario = _activeScenario.ScenariostepsUI.Count;
                contentViewer.ScenarioIndex = nextScenario;
            }

            stepUiScript.SetNrOrder(contentViewer.ScenarioIndex, _activeScenario.ScenariostepsUI.Count);

            // The sort is by 1-based number and is stable. A viewer that already had a nonzero
            // ScenarioIndex is placed by it, and equal numbers keep their insertion order.
            _activeScenario.ScenariostepsUI = _activeScenario.ScenariostepsUI.OrderBy(x => x.ScenarioIndex).ToList();

            // Reapplies each step's own number with the new total, without renumbering from list
            // positions.
            IndexScenario();
            // Converted back to zero-based for the event.
            ScenarioStepped?.Invoke(contentViewer.ScenarioIndex - 1);
        }

        public void CreateScenario()
        {
            ScenarioCreated?.Invoke();
        }

        /// <summary>
        /// Loads a saved scenario into the active content space. onDone and ScenarioOpened run only
        /// after the load succeeds; onError and ScenarioFailedToOpen run after it fails.
        /// </summary>
        public void OpenScenario(BackendFileInfo scenarioFile, Action onDone, Action onError = null)
        {
            Debug.Log("OpenScenario " + scenarioFile.fileName);
            // Returns silently, and the callbacks of the ignored call never run.
            if (scenarioIsLoading) return;
            scenarioIsLoading = true;
            MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.LoadScenario(
                scenarioFile,
                () =>
                {
                    // Records the board's transform as loaded, which expects _activeScenario to
                    // refer to the newly loaded board by the time this callback runs.
                    _activeScenario.LoadedSetup = _activeScenario.GetScenarioSpaceSetup();
                    scenarioIsLoading = false;
                    onDone?.Invoke();
                    ScenarioOpened?.Invoke();
                },
                HttpError =>
                {
                    scenarioIsLoading = false;
                    onError?.Invoke();
                    ScenarioFailedToOpen?.Invoke();
                });

            // Raised after LoadScenario returns, so if the load completes synchronously,
            // ScenarioOpened fires before this.
            ScenarioLoadStarted?.Invoke();
        }

        /// <summary>
        /// Looks the id up among the space's scenario files; First throws InvalidOperationException
        /// when none matches. This overload offers no error callback.
        /// </summary>
        public void OpenScenario(string scenarioId, Action onDone)
        {
            var file = MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.GetScenarioFiles()
                                                         .First(t => t.id == scenarioId);
            OpenScenario(file, onDone);
        }

        public void ImportScenario(ContentScenarioSetup scenarioSetup, Action onDone)
        {
            MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.ImportScenario(scenarioSetup,
                () =>
                {
                    onDone?.Invoke();
                    ScenarioImported?.Invoke();
                });
        }

        /// <summary>
        /// Produces the three JSON strings that OnReceivedFullScenarioState expects, all null when
        /// no board is active.
        /// </summary>
        public void GetScenarioState(out string contentJson, out string spaceJson, out string uiStateJson)
        {
            if (_activeScenario == null)
            {
                contentJson = null;
                spaceJson = null;
                uiStateJson = null;
                return;
            }

            ContentScenarioSetup setup = _activeScenario.GetScenarioSetup();
            ScenarioSpaceSetup spaceSetup = _activeScenario.GetScenarioSpaceSetup();
            List<ScenarioStepState> uiState = _activeScenario.GetUIState();

            contentJson = JsonHelper.ToJson(setup);
            spaceJson = JsonHelper.ToJson(spaceSetup);
            uiStateJson = JsonHelper.ToJson(uiState);
        }

        public void OnReceivedFullScenarioState(string contentJson, 
                                                string spaceJson, 
                                                string uiStateJson)
        {
            // Matches the null output GetScenarioState gives with no active board, so the local
            // scenario is closed instead of loaded. uiStateJson is not checked here.
            if (string.IsNullOrWhiteSpace(contentJson) ||
                string.IsNullOrWhiteSpace(spaceJson))
            {
                ScenarioClosed?.Invoke();
                return;
            }

            StartCoroutine(WaitForActiveSpaceAndLoadScenario(contentJson, 
                                                             spaceJson, 
                                                             uiStateJson));
        }

        private System.Collections.IEnumerator WaitForActiveSpaceAndLoadScenario(string contentJson,
                                                                                 string spaceJson,
                                                                                 string uiStateJson)
        {
            // Polls once per frame, after rendering, until a content space is active, because
            // cloning needs one.
            while (MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace == null)                                               
            {
                yield return new WaitForEndOfFrame();
            }
            
            var setup = ContentScenarioSetup.DecodeFromJson(contentJson);
            var spaceSetup = JsonHelper.FromJson<ScenarioSpaceSetup>(spaceJson);
            var uiState = JsonHelper.FromJson<List<ScenarioStepState>>(uiStateJson);
            
            // The UI state is applied only after the clone finishes. SetUIState reads uiState by
            // step position, so it needs at least one entry per cloned step.
            MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.CloneScenario(setup,
                                                                                         spaceSetup,
                                                                                        () =>
                                                                                        {
                                                                                            _activeScenario.LoadedSetup = spaceSetup;
                                                                                            _activeScenario.SetUIState(uiState);
                                                                                            ScenarioOpened?.Invoke();
                                                                                        });
        }

        /// <summary>
        /// Only relays the save to network listeners; nothing local changes.
        /// </summary>
        public void ScenarioSaved(BackendFileInfo backendFileInfo)
        {
            NetworkBroadcastScenarioSaved?.Invoke(backendFileInfo);
        }

        public void DeleteScenario(string scenarioId)
        {
            // Null-conditionals make this false when no board or file is active, so only the
            // matching open scenario is closed, and without the play-ended events.
            if (_activeScenario?.FileInfo?.id == scenarioId)
            {
                CloseAllScenarios(false);
            }
            MonoSingleton<ContentSpaceManager>.Instance.ActiveContentSpace.RemoveScenarioReference(scenarioId);
            ScenarioDeleted?.Invoke();
        }

        public void CloseAllScenarios(bool sendEvent = true)
        {
            // Destroyed boards compare equal to null in Unity, so entries left from an earlier
            // close are skipped.
            foreach (ContentScenarioViewer board in _contentSpaceScenarios)
            {
                if (board != null)
                {
                    board.DeleteSteps();
                    Destroy(board.gameObject);
                }
            }

            // The step count is read before the active board is cleared. With sendEvent false it
            // stays 0 and is not passed on.
            int numSteps = sendEvent && _activeScenario != null ? _activeScenario.GetScenarioStepsCount() : 0;
            _activeScenario = null;
            ScenarioClosed?.Invoke();
            if(sendEvent) {
                ScenarioPlayStopped?.Invoke();
                ScenarioPlayEnded?.Invoke(numSteps);
            }
            // Unused assets are unloaded two seconds later, after the destroyed objects are gone.
            Invoke(nameof(ClearMemory), 2f);
        }

        public void ClearAllScenarios()
        {
            CloseAllScenarios(false);
            _activeScenario = null;
            // A new list drops the references to the boards CloseAllScenarios just destroyed.
            _contentSpaceScenarios = new List<ContentScenarioViewer>();
        }

        /// <summary>
        /// Coroutine that closes everything, with events, then drops the board whose Title matches
        /// and calls onDone one second later.
        /// </summary>
        public System.Collections.IEnumerator RemoveScenarioFromSpace(string title, Action onDone)
        {
            CloseAllScenarios();
            // FindIndex returns -1 when no title matches, and the indexer on the next line then
            // throws ArgumentOutOfRangeException.
            var scenarioId = _contentSpaceScenarios.FindIndex(s => s.Title == title);
            ContentScenarioViewer selectedScenario = _contentSpaceScenarios[scenarioId];

            _contentSpaceScenarios.Remove(selectedScenario);
            Destroy(selectedScenario.gameObject);
            yield return new WaitForSeconds(1f);
            onDone.Invoke();
        }

        /// <summary>
        /// Finds the first step in list order whose viewer reports ContentShown and returns its
        /// zero-based position. It returns -1 with a null viewer when no board is active or nothing
        /// is shown. ActiveScenarioStepChanged fires only when a found position differs from the
        /// cache, which SetCurrentScenarioInformation updates rather than this method.
        /// </summary>
        public int GetCurrentlyVisibleScenarioStep(out IContentViewer activeViewer)
        {
            activeViewer = null;
            int retval = -1;
            ContentScenarioViewer scenario = GetCurrentScenario();
            if (scenario == null)
            {
                return retval;
            }

            retval = 0;
            for (; retval < scenario.ScenariostepsUI.Count; retval++)
            {
                IContentViewer viewer = scenario.ScenariostepsUI[retval].ViewerObject.GetComponent<IContentViewer>();
                if (viewer.ContentShown)
                {
                    activeViewer = viewer;
                    if (retval != _currentScenarioStep)
                    {
                        ActiveScenarioStepChanged?.Invoke();
                    }
                    return retval;
                }
            }

            retval = -1;
            return retval;
        }

        public bool IsCurrentlyVisibleScenarioViewer(IContentViewer viewer)
        {
            // Compared with the cached viewer, which changes only when one of the step events
            // triggers a rescan.
            return viewer == _activeScenarioContentViewer;
        }

        /// <summary>
        /// Requires an active board. Passing overrideIndexes reorders the steps before play starts,
        /// and the board then steps to 0 without broadcasting. sendEvent false also suppresses
        /// ScenarioOpened and ScenarioPlayStarted, whose id argument is null for a board without
        /// FileInfo.
        /// </summary>
        public void StartPlayActiveScenario(bool sendEvent = true, int[] overrideIndexes = null)
        {
            Debug.Log("StartPlayActiveScenario " + _activeScenario.Title);
            _activeScenario.gameObject.SetActive(true);
            _activeScenario.PlayScenario(overrideIndexes);

            if (sendEvent) {
                ScenarioOpened?.Invoke();
                ScenarioPlayStarted?.Invoke(_activeScenario.FileInfo?.id);
            }
        }

        public void ReplayActiveScenario()
        {
            StartPlayActiveScenario();
        }

        /// <summary>
        /// Like starting play, but leaves the steps collapsed and shows the first one, with no
        /// ScenarioOpened or ScenarioPlayStarted.
        /// </summary>
        public void SetActiveScenarioReady()
        {
            _activeScenario.gameObject.SetActive(true);
            _activeScenario.SetScenarioReady();
        }

        public void BroadcastDeleteScenario(string id)
        {
            NetworkBroadcastDeleteScenario?.Invoke(id);
        }

        /// <summary>
        /// Each of these step broadcasts also reaches the manager's own handler, refreshing the
        /// cached visible step.
        /// </summary>
        public void BroadcastStepChanged(int step)
        {
            NetworkBroadcastScenarioStep?.Invoke(step);
        }

        public void BroadcastStepReorder(int indexA, int indexB)
        {
            NetworkBroadcastScenarioStepSwap?.Invoke(indexA, indexB);
        }

        public void BroadcastStepDelete(int index)
        {
            NetworkBroadcastDeleteScenarioStep?.Invoke(index);
        }

        private void BroadcastScenarioStepAdded(string uniqueID)
        {
            NetworkBroadcastStepAdded?.Invoke(uniqueID);
        }

        /// <summary>
        /// Called by the board after every StepTo.
        /// </summary>
        public void ScenarioSteppedAction(int step)
        {
            ScenarioStepped?.Invoke(step);
        }

        public void UpdateScenarioIndexes()
        {
            ScenarioStepIndexesUpdates?.Invoke();
        }

        /// <summary>
        /// With no active board, a coroutine waits for one and repeats the call, so a step that
        /// arrives before a scenario is loaded is applied once it is.
        /// </summary>
        public void StepTo(int step, bool sendEvent = true)
        {
            if (_activeScenario == null)
            {
                StartCoroutine(WaitForScenario((ContentScenarioViewer scenario) => { StepTo(step, sendEvent); }));
                return;
            }

            _activeScenario.StepTo(step, sendEvent);
        }

        public void CollapseActiveScenario()
        {
            if (_activeScenario == null)
                return;
            _activeScenario.CollapseAllSteps();
        }

        public void HideAllSteps()
        {
            // Requires an active board, as does SetImporting; IsImporting returns false when there
            // is none.
            _activeScenario.HideAllSteps();
        }

        public void SetImporting(bool importing)
        {
            _activeScenario.Importing = importing;
        }

        public bool IsImporting()
        {
            if (_activeScenario == null)
                return false;
            return _activeScenario.Importing;
        }
        

        private void IndexScenario()
        {
            _activeScenario.IndexScenario();
        }

        /// <summary>
        /// Checks once per frame, after rendering, and calls scenarioReady once with the board it
        /// found.
        /// </summary>
        public System.Collections.IEnumerator WaitForScenario(Action<ContentScenarioViewer> scenarioReady)
        {
            while (_activeScenario == null)
            {
                yield return new WaitForEndOfFrame();
            }

            scenarioReady(_activeScenario);
        }

        /// <summary>
        /// Invoked by name, with a delay, from CloseAllScenarios.
        /// </summary>
        private void ClearMemory()
        {
            Debug.Log("Clearing Memory");
            Resources.UnloadUnusedAssets();
        }
    }
}
