/*
 * Repeatedly removes named GameObjects from the scene at build index 3 after the user's connection
 * state becomes Connected, and only on platforms that are not 2D. Start awaits the platform and
 * user state singletons, subscribes to connection changes and caches that scene. Each Connected
 * notification restarts the cleanup coroutine, and Disconnected stops it. The coroutine waits a
 * fixed delay before each of a configured number of passes, and each pass destroys active objects
 * whose name is in the list and whose scene is the cached one.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Microsoft.MixedReality.Toolkit.Utilities;
using Microsoft.MixedReality.Toolkit;
using Synergy.StateManager;
using Synergy.SynergyAppState;

namespace VRMeetingRoom.Lobby
{
    public class LobbyContentCleaner : MonoBehaviour
    {
        /// <summary>
        /// Entries are compared with string equality against GameObject.name, so matching is exact
        /// and case-sensitive; an empty list makes each pass only wait and log.
        /// </summary>
        [SerializeField] private List<string> _gameObjectsToDeleteOnLobbyCleanup = new List<string>();
        [SerializeField] private float _timeInSecondsBeforeCleanup = 10.0f;
        /// <summary>
        /// With the defaults of 10 and 2, passes run about 10 s and 20 s after Connected; a value
        /// of zero or less ends the coroutine at once.
        /// </summary>
        [SerializeField] private int _numberOfCleanups = 2;

        // Member variables for app state
        private PlatformState _platformState;
        private SynergyUserState _userState;
        private Coroutine _cleanupCoroutine = null;

        private Scene _receptionScene;

        private async void Start()
        {
            // Populate member variables and then bind states to state management system
            _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
            // On a 2D platform _userState stays null and nothing is subscribed, so
            // OnConnectionStateChanged returns early if it is ever called.
            if (!_platformState.Is2dPlatform)
            {
                _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);

                SynergyStateManager.Subscribe<LobbyContentCleaner>(this, OnConnectionStateChanged, _userState.ConnectionState);

                // The scene handle is taken once here, and every later pass compares objects
                // against it.
                _receptionScene = SceneManager.GetSceneByBuildIndex(3);
            }
        }

        private void OnDisable()
        {
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        private void OnConnectionStateChanged()
        {
            if (_userState == null)
                return;

            if (_userState.ConnectionState.Value == SynergyUserState.NetworkState.Connected)
            {
                // Stopping the running coroutine first means repeated Connected notifications
                // restart the delay instead of running overlapping passes.
                if (_cleanupCoroutine != null)
                {
                    StopCoroutine(_cleanupCoroutine);
                    _cleanupCoroutine = null;
                }

                _cleanupCoroutine = StartCoroutine(CleanupReception());
            }
            else if (_userState.ConnectionState.Value == SynergyUserState.NetworkState.Disconnected)
            {
                // Disconnecting cancels passes that have not run yet; objects already destroyed
                // stay destroyed.
                if (_cleanupCoroutine != null)
                {
                    StopCoroutine(_cleanupCoroutine);
                    _cleanupCoroutine = null;
                }
            }
        }

        private IEnumerator CleanupReception()
        {
            for (int i = 0; i < _numberOfCleanups; ++i)
            {
                yield return new WaitForSeconds(_timeInSecondsBeforeCleanup);

                Debug.Log($"Performing Reception scene cleanup iteration {i + 1}...");
                if (_gameObjectsToDeleteOnLobbyCleanup.Count > 0)
                {
                    // FindObjectsOfType returns only active objects, and every pass scans them all
                    // again.
                    GameObject[] objects = GameObject.FindObjectsOfType<GameObject>();
                    foreach (GameObject go in objects)
                    {
                        // The inner loop runs once for each list entry equal to the object's name,
                        // and only when the object belongs to the cached scene.
                        foreach (var objectToDeleteName in _gameObjectsToDeleteOnLobbyCleanup.Where(objectToDeleteName => go.name == objectToDeleteName).Where(objectToDeleteName => go.scene == _receptionScene))
                        {
                            Destroy(go);
                        }
                    }

                    // Destroy completes at the end of the frame, so this wait lets the removals
                    // finish before the next delay starts.
                    yield return new WaitForEndOfFrame();
                }
                Debug.Log($"Finished Reception scene cleanup iteration {i + 1}");
            }

            Debug.Log("Finished all Reception scene cleanups");
        }
    }
}
