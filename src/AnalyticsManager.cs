/*
 * Initializes Unity Gaming Services on Start and then ties Unity Analytics data collection to the
 * user's login state and backend opt-out setting. Once initialization is awaited, the user state
 * and backend settings singletons are fetched and login changes are observed. A login state at or
 * after LoggedIn starts collection unless opted out, and it also watches the opt-out flag. Any
 * lower state except None stops collection and drops that watch. Opting out requests deletion and
 * then stops. Every collection call returns early unless services are Initialized.
 */
using System.Threading.Tasks;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using Unity.Services.Analytics;
using Unity.Services.Core;
using UnityEngine;

public class AnalyticsManager: MonoBehaviour
{
    private SynergyUserState _userState;
    private SynergyBackendUserSettings _backendSettings;

    /// <summary>
    /// Set only by StartDataCollection and StopDataCollection, so repeated start or stop requests
    /// reach the service once.
    /// </summary>
    private bool _dataCollectionRunning;

    private async void Start()
    {
        await InitializeAnalyticsService();
        // Runs after initialization is awaited so the first login callback already sees the
        // Initialized state that StartDataCollection requires. If initialization failed, every
        // collection call simply returns.
        await SetupStateHolders();
    }

    /// <summary>
    /// Subscribes only after _backendSettings is fetched, because the subscription calls back at
    /// once and a login callback reads the settings holder.
    /// </summary>
    private async Task SetupStateHolders()
    {
        if (_userState == null)
        {
            _userState = await SynergyStateManager.GetSingletonAsync<SynergyUserState>(this);
        }

        if (_backendSettings == null)
        {
            _backendSettings = await SynergyStateManager.GetSingletonAsync<SynergyBackendUserSettings>(this);
        }
        SynergyStateManager.Subscribe(this, OnUserLoginStateChanged, _userState.UserLoginState);
    }

    private void OnApplicationQuit()
    {
        StopDataCollection();
    }

    private async Task<bool> InitializeAnalyticsService()
    {
        // Initializing is also treated as done, so a second call during startup neither waits nor
        // starts another initialization.
        if (UnityServices.State is ServicesInitializationState.Initialized
            or ServicesInitializationState.Initializing)
        {
            Debug.Log("UGS Analytics already initialized");
            return false;
        }

        try
        {
            await UnityServices.InitializeAsync();
        }
        catch (System.Exception e)
        {
            Debug.LogError($"UGS Analytics can't be initialized. {e}");
            return false;
        }

        // Reports true only if the service actually reached Initialized after the await.
        return AnalyticsInitialized();
    }

    private void OnUserLoginStateChanged()
    {
        // State manager will be destroyed and all state changes will be fired. As user is logged it does not makes sense to
        // analyze state manager shutting down.
        if (_userState.UserLoginState.Value == SynergyUserState.LoginState.None)
        {
            return;
        }

        // Relies on enum order, so every state declared at or after LoggedIn counts as logged in.
        if (_userState.UserLoginState.Value >= SynergyUserState.LoginState.LoggedIn)
        {
            if (!_backendSettings.OptedOutOfUnityAnalytics.Value)
            {
                StartDataCollection();
            }
            SynergyStateManager.Subscribe(this, OnOptOutSettingsChanged, _backendSettings.OptedOutOfUnityAnalytics);
        }
        else
        {
            StopDataCollection();
            SynergyStateManager.Unsubscribe(this, OnOptOutSettingsChanged);
        }
    }

    private void OnOptOutSettingsChanged()
    {
        if (_backendSettings.OptedOutOfUnityAnalytics.Value)
        {
            // Must run before StopDataCollection, because FlushAnalyticsData skips the deletion
            // request once the running flag is cleared.
            FlushAnalyticsData();
            StopDataCollection();
        }
        else
        {
            StartDataCollection();
        }
    }

    // make sure to clean all the data
    private void FlushAnalyticsData()
    {
        if (!AnalyticsInitialized())
        {
            return;
        }

        // Deletion is requested only while collection is running.
        if (!_dataCollectionRunning)
        {
            return;
        }

        AnalyticsService.Instance.RequestDataDeletion();
    }

    private void StartDataCollection()
    {
        if (!AnalyticsInitialized())
        {
            return;
        }

        if (_dataCollectionRunning)
        {
            return;
        }
        
        AnalyticsService.Instance.StartDataCollection();
        _dataCollectionRunning = true;
    }

    private void StopDataCollection()
    {
        if (!AnalyticsInitialized())
        {
            return;
        }

        if (!_dataCollectionRunning)
        {
            return;
        }

        AnalyticsService.Instance.StopDataCollection();
        _dataCollectionRunning = false;
    }

    private static bool AnalyticsInitialized()
    {
        return UnityServices.State == ServicesInitializationState.Initialized;
    }
}
