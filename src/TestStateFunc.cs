/*
 * Builds three boolean state functions for login readiness, network connection, and
 * network-plus-session presence, and logs their values every 100 frames. The login check is a
 * local StateFunc created in OnEnable. The network check lives in MyStateHolder, which OnEnable
 * publishes as a singleton. The presence check in MySecondStateHolder looks that published holder
 * up, so it depends on OnEnable having run. OnDisable disposes the local function and unpublishes
 * the holder.
 */
using Synergy.StateManager;
using Synergy.SynergyAppState;
using TMPro;
using UnityEngine;

public class TestStateFunc : MonoBehaviour
{
    private StateFunc<bool> _userReady;

    private class MyStateHolder : StateHolder<MyStateHolder>
    {
        public StateFunc<bool> OnNetwork = new StateFunc<bool>(
            false,
            
            () =>
            {
                var synergyUserState = SynergyStateManager.GetSingleton<SynergyUserState>(silent: false);
                if (synergyUserState == null)
                    return false;

                // Uses >= rather than ==, so any connection state ordered after Connected also
                // counts as on the network.
                if (synergyUserState.ConnectionState.Value >= SynergyUserState.NetworkState.Connected)
                    return true;

                return false;
            },
            
            "TestStateFunc OnNetwork");
    }

    private class MySecondStateHolder : FuncStateHolder<MySecondStateHolder>
    {
        public StateFunc<bool> InSpace = new StateFunc<bool>(
            false,
            () =>
            {
                var myStateHolder = SynergyStateManager.GetSingleton<MyStateHolder>(silent: false);
                if (myStateHolder == null)
                    return false;
                
                var sessionState = SynergyStateManager.GetSingleton<SynergySessionState>(silent: false);
                if (sessionState == null)
                    return false;

                // Both conditions must hold: the published holder's OnNetwork and the session's
                // UserInSessionState.
                if (myStateHolder.OnNetwork && sessionState.UserInSessionState)
                    return true;

                return false;
            }, 
            "TestStateFunc InSpace");
    }

    private MyStateHolder _myStateHolder;

    private void OnEnable()
    {
        _userReady = new StateFunc<bool>(
            false,

            () =>
            {
                // silent is true here, unlike the holders' lambdas, which pass false.
                var synergyUserState = SynergyStateManager.GetSingleton<SynergyUserState>(silent: true);
                if (synergyUserState == null)
                    return false;

                // As with the network check, any login state ordered at or after LoggedIn counts
                // as ready.
                if (synergyUserState.UserLoginState.Value >= SynergyUserState.LoginState.LoggedIn)
                    return true;

                return false;
            },
            "TestStateFunc UserReady ");

        _myStateHolder = new MyStateHolder();
        // InSpace finds this instance through GetSingleton, so it must be published as a
        // singleton.
        _myStateHolder.Publish(singleton: true);
    }

    void Update()
    {
        // The modulo check limits logging to frames 100, 200, 300 and so on, instead of every
        // frame.
        if (Time.frameCount % 100 == 0)
        {
            Debug.Log($"UserReady: {_userReady.Value.ToString()}");
            Debug.Log($"OnNetwork: {_myStateHolder.OnNetwork.Value.ToString()}");
            Debug.Log($"InSpace:   {MySecondStateHolder.Instance.InSpace.Value.ToString()}");
        }
    }

    private void OnDisable()
    {
        _userReady?.Dispose();
        _userReady = null;

        // Unpublishing removes the singleton that InSpace looks up.
        _myStateHolder?.UnPublish();
        _myStateHolder = null;
    }
}
