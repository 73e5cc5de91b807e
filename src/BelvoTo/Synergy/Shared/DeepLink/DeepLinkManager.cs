/*
 * Turns a deep link into a space id that listeners can read, and later joins that space. Awake
 * publishes a DeepLinkStateHolder with this object as its handler, then waits for the session and
 * user state singletons. GetQRCodeResult runs a single flow at a time. The flow reads the
 * workspaceid and spaceid query parameters, waits for login, switches workspace, checks for viewer
 * permission, waits for PhotonState to connect and stores the space id. StartSessionWithQRResult
 * reads that space id, fetches the file info through the StorageManager given to Init, and starts
 * the session. Every wait polls its condition and throws ConditionNotMetException when it times
 * out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Synergy.Modules.PopupSystem;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.Networking;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using UnityUtil.Debugging;
using UnityEngine.Serialization;

namespace BelvoTo.Synergy.Shared.DeepLink
{
    /// <summary>
    /// Thrown by WaitUntilConditionMet when a polled condition is still false when its timeout
    /// ends.
    /// </summary>
    public class ConditionNotMetException : Exception
    {
        public ConditionNotMetException(string message)
            : base(message)
        {
        }
    }

    public class DeepLinkManager : MonoBehaviour, DeepLinkStateHolder.ICallbackHandler
    {
        /// <summary>
        /// A link goes on only if all of these keys are present. The dictionary uses the default
        /// comparer, so the match is case-sensitive: a query with "WorkspaceId=" does not satisfy
        /// "workspaceid".
        /// </summary>
        private static readonly string[] MANDATORY_QUERY_PARAMETERS = new[] { "workspaceid", "spaceid" };
        /// <summary>
        /// Used when a wait gives no timeout of its own. At 100 ms between checks, this allows
        /// about 100 checks.
        /// </summary>
        private static readonly double POLLING_TIMEOUT_IN_SECONDS = 10;
        private static readonly int POLLING_RATE_IN_MS = 100;

        private DeepLinkStateHolder _deepLinkState;
        private SynergySessionState _sessionState;
        private SynergyUserState _userState;
        private StorageManager _storageManager;

        /// <summary>
        /// The flow that is running now. GetQRCodeResult uses it to refuse overlapping starts, and
        /// DoGetDeepLinkResult sets it back to null when it finishes.
        /// </summary>
        private Task _getDeepLinkResultTask;

        /// <summary>
        /// This function is supposed to be public to make the one deterministic point where the StorageManager is initialized.
        /// </summary>
        public void Init(StorageManager storageManager)
        {
            _storageManager = storageManager;
        }

        private async void Awake()
        {
            await InitializeStateHolders();
        }

        /// <summary>
        /// The holder is published before the awaits below, so GetQRCodeResult can be called while
        /// _sessionState and _userState are still null. WaitForStateHolders covers that gap.
        /// </summary>
        private async Task InitializeStateHolders()
        {
            _deepLinkState = new DeepLinkStateHolder
            {
                CallbackHandler = this,
            };
            _deepLinkState.Publish();

            _sessionState = await SynergyStateManager.GetSingletonAsync<SynergySessionState>(this);
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
        }

        private void OnDestroy()
        {
            SynergyStateManager.ClearAllSubscriptions<DeepLinkManager>(this);
        }

        /// <summary>
        /// If a flow is still running, the new link is ignored and the caller awaits the running
        /// flow instead. Exceptions from the flow, such as ConditionNotMetException, reach whoever
        /// awaits the returned task.
        /// </summary>
        public async Task GetQRCodeResult(string link)
        {
            if (_getDeepLinkResultTask != null && !_getDeepLinkResultTask.IsCompleted)
            {
                Debug.Log("[DEEPLINK] Deeplink flow is already running. Wait for it to complete.");
            }
            else
            {
                _getDeepLinkResultTask = DoGetDeepLinkResult(link);
            }
            await _getDeepLinkResultTask;
        }
        
        public async Task GetCmdParamResult(string link)
        {
            await WaitForStateHolders();
            GetQueryParametersFromCMDArgs(link, out Dictionary<string, string> queryParameters);
        }

        private async Task DoGetDeepLinkResult(string link)
        {
            try
            {
                // One settings object serves both failure popups below; only Message changes, and
                // the popup shows for 5 seconds in the upper left.
                PopupSettings popupSettings = new PopupSettings();
                popupSettings.ActiveTime = 5f;
                popupSettings.OverridePosition = CanvasPosition.UpperLeft;
                DebugFileLogger.Log("[DEEPLINK] Starting DeepLinkFlow...", printToConsole: true);
                
                await WaitForStateHolders();
                
                // Parsing comes before the state waits, so a link without the required keys
                // returns at once.
                if (!GetQueryParametersFromQRLink(link, out Dictionary<string, string> queryParameters))
                {
                    return;
                }

                Debug.Log("[DEEPLINK] Checking (and waiting) that app is in correct state...");
                await WaitForCorrectAppState();
                
                Debug.Log("[DEEPLINK] Checking (and waiting) for correct user state...");
                // Login has to finish before the workspace step, because FindCorrectWorkspace
                // reads the user's organization info.
                await WaitForCorrectUserState();
                
                Debug.Log("[DEEPLINK] Checking (and waiting) for correct workspace...");
                // The indexer cannot throw here, because GetQueryParametersFromQRLink has
                // confirmed that both mandatory keys are present.
                if (!await SelectCorrectWorkspace(queryParameters["workspaceid"]))
                {
                    Debug.Log("[DEEPLINK] Could not select correct workspace.");
                    popupSettings.Message = "You do not have access to the workspace the QR code links to";
                    PopupManager.Instance.CallFadePopup(popupSettings);
                    return;
                }
                
                Debug.Log("[DEEPLINK] Checking user permission...");
                if (!UserHasCorrectPermissions())
                {
                    Debug.Log("[DEEPLINK] User does not have necessary permissions. Aborting...");
                    popupSettings.Message = "You do not have the required permission level to enter the space the QR code links to";
                    PopupManager.Instance.CallFadePopup(popupSettings);
                    return;
                }
                // After this log, the flow waits for PhotonState to reach Connected and only then
                // stores spaceid in DeepLinkSpaceIdResult, which StartSessionWithQRResult reads. A
                // timeout in that wait throws before anything is stored.
                Debug.Log("[DEEPLINK] User has correct permissions.");

                ////This could fail as well when the internet connection is too slow.
                await WaitUntilConnected();

                ////Pass over this result to the listening party.
                _deepLinkState.DeepLinkSpaceIdResult.Set(queryParameters["spaceid"]);
            }
            finally
            {
                // This runs on every exit, including early returns and ConditionNotMetException,
                // so a failed flow does not block later links.
                _getDeepLinkResultTask = null;
            }
        }

        private async Task WaitForStateHolders()
        {
            DebugFileLogger.Log("[DEEPLINK] Waiting for StateHolders to be ready...", printToConsole: true);
            // The session CallbackHandler is part of the condition because WaitForCorrectUserState
            // may call LeaveCurrentSpace on it.
            await WaitUntilConditionMet(() =>
                _sessionState != null &&
                _sessionState.CallbackHandler != null &&
                _userState != null
            );
            DebugFileLogger.Log("[DEEPLINK] Relevant StateHolders ready.", printToConsole: true);
        }

        /// <summary>
        /// Returns true with both mandatory keys present. On false, the out dictionary still holds
        /// whatever pairs were parsed, possibly none.
        /// </summary>
        private bool GetQueryParametersFromQRLink(string link, out Dictionary<string, string> queryParameters)
        {
            DebugFileLogger.Log("[DEEPLINK] Extracting query parameters...", printToConsole: true);
            queryParameters = ExtractQueryParameters(link);
            if (!ContainsRelevantQueryParameters(queryParameters))
            {
                DebugFileLogger.Log("[DEEPLINK] Activated deep link does not contain mandatory query parameters. Aborting...", printToConsole: true);
                return false;
            }
            DebugFileLogger.Log("[DEEPLINK] Found relevant query parameters.", printToConsole: true);
            return true;
        }
        
        private bool GetQueryParametersFromCMDArgs(string link, out Dictionary<string, string> queryParameters)
        {
            DebugFileLogger.Log("[DEEPLINK] Extracting query parameters...", printToConsole: true);
            queryParameters = ExtractQueryParameters(link);
            if (!ContainsRelevantQueryParameters(queryParameters))
            {
                DebugFileLogger.Log("[DEEPLINK] Activated deep link does not contain mandatory query parameters. Aborting...", printToConsole: true);
                return false;
            }
            DebugFileLogger.Log("[DEEPLINK] Found relevant query parameters.", printToConsole: true);
            return true;
        }

        /// <summary>
        /// Parses the query into unescaped key and value pairs. For example,
        /// "?workspaceid=a&amp;spaceid=b%20c" gives workspaceid "a" and spaceid "b c". A string
        /// that is not a valid absolute URI gives an empty dictionary, and so does an empty query.
        /// A pair with no '=' or with more than one, such as "flag" or "a=b=c", is skipped. A
        /// repeated key makes Add throw ArgumentException, which this method does not catch.
        /// </summary>
        public Dictionary<string, string> ExtractQueryParameters(string link)
        {
            Uri uri;
            try
            {
                uri = new Uri(link);
            }
            catch (Exception e)
            {
                DebugFileLogger.Log($"[DEEPLINK] Could not create URI with provided link: {e}", printToConsole: true);
                return new Dictionary<string, string>();
            }

            var query = uri.Query.TrimStart('?');
            var parameters = new Dictionary<string, string>();

            foreach (var param in query.Split('&'))
            {
                var pair = param.Split('=');
                if (pair.Length == 2)
                {
                    var key = UnityWebRequest.UnEscapeURL(pair[0]);
                    var value = UnityWebRequest.UnEscapeURL(pair[1]);
                    parameters.Add(key, value);
                }
            }
            return parameters;
        }

        public bool ContainsRelevantQueryParameters(Dictionary<string, string> queryParameters)
        {
            // Returns false for an empty dictionary, because every mandatory key must be present.
            return MANDATORY_QUERY_PARAMETERS.All(queryParameters.ContainsKey);
        }

        private async Task WaitForCorrectAppState()
        {
            // Only needs the state past None; a full login is checked later.
            await WaitUntilConditionMet(() =>
                _userState.UserLoginState.Value > SynergyUserState.LoginState.None
            );
            DebugFileLogger.Log("[DEEPLINK] App is in correct state.", printToConsole: true);
        }

        /// <summary>
        /// Works in three stages. If the user is in a space, it leaves and waits for Connected. If
        /// the user is logged out with no refresh token, it waits up to 90 seconds for Connected
        /// together with HasAppSettings. In every case it ends by waiting for a login state of
        /// LoggedIn or later in the enum's order.
        /// </summary>
        private async Task WaitForCorrectUserState()
        {
            ////Start over if the user is already in a space.
            if (_userState.ConnectionState.Value == SynergyUserState.NetworkState.Joined)
            {
                DebugFileLogger.Log("[DEEPLINK] Waiting for user to leave space...", printToConsole: true);
                // Leaving first makes the later workspace switch and join start from Connected.
                _sessionState.CallbackHandler.LeaveCurrentSpace();
                await WaitUntilConditionMet(() =>
                    _userState.ConnectionState.Value == SynergyUserState.NetworkState.Connected
                );
                DebugFileLogger.Log("[DEEPLINK] Successfully left space", printToConsole: true);
            }

            if (_userState.UserLoginState.Value == SynergyUserState.LoginState.LoggedOutWithoutRefreshToken)
            {
                DebugFileLogger.Log("[DEEPLINK] Waiting for user to log in...", printToConsole: true);
                await WaitUntilConditionMet(
                    () => _userState.ConnectionState.Value == SynergyUserState.NetworkState.Connected &&
                          _userState.UserLoginState.Value == SynergyUserState.LoginState.HasAppSettings,
                    timeoutOverride: 90 // Login flow can take a while
                );
                DebugFileLogger.Log("[DEEPLINK] User has successfully logged in", printToConsole: true);
            }

            DebugFileLogger.Log("[DEEPLINK] Ensuring user is at least logged in", printToConsole: true);
            DebugFileLogger.Log($"[DEEPLINK] Current condition is {_userState.UserLoginState.Value}", printToConsole: true);
            // The >= test relies on the order of the LoginState values. Any state declared after
            // LoggedIn, such as HasAppSettings, passes.
            await WaitUntilConditionMet(() => _userState.UserLoginState.Value >= SynergyUserState.LoginState.LoggedIn);
            DebugFileLogger.Log("[DEEPLINK] Confirmed that user is logged in", printToConsole: true);
        }

        private async Task WaitUntilConnected()
        {
            // Waits the default 10 seconds. The space id is published only after this wait
            // returns.
            await WaitUntilConditionMet(() => _userState.PhotonState.Value == SynergyUserState.PhotonConnectionState.Connected);
        }

        /// <summary>
        /// Returns true at once if the user is already in the workspace, and false if no access
        /// entry has this id. Otherwise it asks the user state to switch, then waits until the
        /// selected id matches and the user is Connected with HasAppSettings. A timeout throws
        /// rather than returning false.
        /// </summary>
        public async Task<bool> SelectCorrectWorkspace(string workspaceId)
        {
            if (await CheckIfAlreadyInCorrectWorkspace(workspaceId))
            {
                DebugFileLogger.Log("[DEEPLINK] User already in correct Workspace.", printToConsole: true);
                return true;
            }

            DebugFileLogger.Log("[DEEPLINK] User not in correct Workspace.", printToConsole: true);
            DebugFileLogger.Log("[DEEPLINK] Attempting to find correct workspace...", printToConsole: true);

            var (correctWorkspaceFound, workspaceAccess) = FindCorrectWorkspace(workspaceId);
            if (!correctWorkspaceFound || workspaceAccess == null)
            {
                DebugFileLogger.Log("[DEEPLINK] Unable to find correct workspace.", printToConsole: true);
                return false;
            }

            DebugFileLogger.Log("[DEEPLINK] Successfully found desired workspace. Attempting to select it...", printToConsole: true);
            _userState.CallbackHandler.UserSelectWorkSpace(workspaceAccess);
            await WaitUntilConditionMet(() =>
                _userState.SelectedWorkSpace.Value.WorkspaceId == workspaceId
                && _userState.ConnectionState.Value == SynergyUserState.NetworkState.Connected
                && _userState.UserLoginState.Value == SynergyUserState.LoginState.HasAppSettings);
            DebugFileLogger.Log("[DEEPLINK] Successfully selected desired Workspace.", printToConsole: true);
            return true;
        }

        private async Task<bool> CheckIfAlreadyInCorrectWorkspace(string workspaceId)
        {
            DebugFileLogger.Log("[DEEPLINK] Checking if already in correct Workspace.", printToConsole: true);
            // Waits up to the default 10 seconds for a selected workspace to exist, and throws
            // ConditionNotMetException if none appears.
            await WaitUntilConditionMet(() =>
                _userState.SelectedWorkSpace != null &&
                _userState.SelectedWorkSpace.Value != null);
            return _userState.SelectedWorkSpace.Value.WorkspaceId == workspaceId;
        }

        /// <summary>
        /// Searches each organization's workspaces in order and returns the first entry whose id
        /// matches. The organization info is read without null checks, so it must already be
        /// loaded.
        /// </summary>
        private (bool WorkspaceFound, WorkspaceAccess WorkspaceAccess) FindCorrectWorkspace(string workspaceId)
        {
            foreach (OrganizationAccess organizationAccess in _userState.UserOrganizationInfo.Value.UserAccessResponse.organizationAccess)
            {
                foreach (WorkspaceAccess workspaceAccess in organizationAccess.Workspaces)
                {
                    if (workspaceAccess.WorkspaceId != workspaceId)
                    {
                        continue;
                    }

                    return (true, workspaceAccess);
                }
            }

            return (false, null);
        }

        private bool UserHasCorrectPermissions()
        {
            return BelvoTo.ContentSystem.PermissionSystem.PermissionManager.ViewerOrHigher();
        }

        ////Simple polling loop that tests some Condition - Useful for testing state-changes.
        ////The Condition can never be null - At all - Has to be positively/explicitly provided otherwise an error is raised
        private async Task WaitUntilConditionMet(Func<bool> condition, double timeoutOverride = 0)
        {
            // A timeout of 0 means the 10-second default; any other value is taken as seconds. For
            // example, 90 allows about 900 checks at 100 ms each.
            double timeout = (timeoutOverride == 0) ? POLLING_TIMEOUT_IN_SECONDS : timeoutOverride;
            var cts = new System.Threading.CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                // The condition is checked before any delay, so one that is already true returns
                // without waiting. An exception thrown by the condition reaches the caller.
                while (!condition() && !cts.IsCancellationRequested)
                {
                    // When the token is cancelled during this delay, it throws
                    // TaskCanceledException, which the catch below turns into
                    // ConditionNotMetException.
                    await Task.Delay(POLLING_RATE_IN_MS, cts.Token);
                }
            }
            catch (TaskCanceledException)
            {
                DebugFileLogger.Log("[DEEPLINK] - Condition was not met within specified timespan", printToConsole: true);
                throw new ConditionNotMetException($"Condition was not met within specified timespan - {timeout} seconds");
            }
        }

        private async Task<(BackendFileInfo fileInfo, SynergyHttpError error)> GetFileInfoFromSpaceId(string spaceId)
        {
            // Requires Init to have run first, since _storageManager is set only there.
            return await _storageManager.GetNewestFileInfoAsync(spaceId, OperationPriority.High);
        }

        /// <summary>
        /// Will return false if processed DeeplinkURL does not contain relevant data or could not join space.
        /// </summary>
        public async Task<bool> StartSessionWithQRResult()
        {
            // Returns false when no space id has been stored, or when the backend reports an
            // error. Otherwise it joins the space and returns true. A ConditionNotMetException
            // from the join waits reaches the caller.
            if (_deepLinkState.DeepLinkSpaceIdResult?.Value == null)
            {
                DebugFileLogger.Log("[DEEPLINK] No deep link result acquired. Get a result instance before attempting to start a session.", printToConsole: true);
                return false;
            }

            var (fileInfo, error) = await GetFileInfoFromSpaceId(_deepLinkState.DeepLinkSpaceIdResult?.Value);
            if (error != null)
            {
                return false;
            }

            await JoinDeepLinkSpace(fileInfo);
            return true;
        }

        private async Task JoinDeepLinkSpace(BackendFileInfo fileInfo)
        {
            DebugFileLogger.Log("[DEEPLINK] Found Backend File Info.", printToConsole: true);
            DebugFileLogger.Log("[DEEPLINK] Ensuring app is ready to join space.", printToConsole: true);
            DebugFileLogger.Log($"[DEEPLINK] Current app network state == {_userState.ConnectionState.Value}", printToConsole: true);
            // Uses >= on the NetworkState order, so any state from Connected onward passes,
            // provided app settings are loaded.
            await WaitUntilConditionMet(() => _userState.ConnectionState.Value >= SynergyUserState.NetworkState.Connected &&
                                              _userState.UserLoginState.Value == SynergyUserState.LoginState.HasAppSettings);

            DebugFileLogger.Log("[DEEPLINK] Joining space...", printToConsole: true);

            _sessionState.CallbackHandler.StartExistingContentSpaceSession(fileInfo,
                "DEEPLINK Session - " + fileInfo.MetaData.Title);
                
            // Returns once the join has started, meaning a TryingToCreate or later state with the
            // loading box shown, not once the join has finished.
            await WaitUntilConditionMet(() => _userState.ConnectionState.Value >= SynergyUserState.NetworkState.TryingToCreate &&
                                              _userState.UserLoadingBoxState.Value == SynergyUserState.LoadingBoxState.InsideLoadingBox);

            DebugFileLogger.Log("[DEEPLINK] Started space join flow. Deep Link flow completed successfully.", printToConsole: true);
        }
    }
}
