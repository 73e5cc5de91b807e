/*
 * Keeps one shared session flag, whether 3D drawing is allowed, in step across a multiplayer
 * session and pushes it to every wrist menu. Start subscribes to the change and request events of
 * MultiplayerStateManager and to the wrist menu update event, then applies the default State. It
 * then waits for a live session and asks once for the current state. When a request arrives, the
 * master client answers by broadcasting its State as JSON, and every client that receives JSON
 * replaces its State and refreshes the menus. OnDestroy removes the subscriptions.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Synergy.Common.Multiplayer;
using Photon.Pun;
using BelvoTo.UnityUtil;
using BelvoTo.Synergy.Shared.WristMenu;
using BelvoTo.Multiplayer.PhotonImplementation;
using Synergy.Common;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Currently only supports the MasterClient setting the state. 
    /// </summary>
    public class SharedSessionStateManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Start and null before that, which is why OnDestroy checks it before
        /// unsubscribing.
        /// </summary>
        private MultiplayerStateManager _multiplayerStateManager;
        public State State = new State();

        private void Start()
        {
            // Start needs a MultiplayerStateManager in the scene, because the next lines
            // dereference the result.
            _multiplayerStateManager = FindObjectOfType<MultiplayerStateManager>();
            _multiplayerStateManager.SharedSessionStateChangedEvent += this.OnSharedSessionStateChanged;
            _multiplayerStateManager.SharedSessionStateRequestedEvent += this.OnSharedSessionStateRequested;
            // This is a static event, so it is removed in OnDestroy to keep a destroyed instance
            // from being called.
            WristMenuFunctions.OnUpdateWristMenu += this.UpdateWristMenuState;
            // Pushes the default State (drawing allowed) to the menus before any network state has
            // arrived.
            UpdateWristMenuState();

            StartCoroutine(this.RequestStateWhenNetworkReady());

            Debug.Log("Initialized SessionSharedStateManager");
        }

        private void OnDestroy()
        {
            if (_multiplayerStateManager != null)
            {
                _multiplayerStateManager.SharedSessionStateChangedEvent -= this.OnSharedSessionStateChanged;
                _multiplayerStateManager.SharedSessionStateRequestedEvent -= this.OnSharedSessionStateRequested;
            }
            WristMenuFunctions.OnUpdateWristMenu -= this.UpdateWristMenuState;
        }

        /// <summary>
        /// Checks every 0.1 seconds whether a MultiplayerManager exists and reports being in
        /// session, then sends one request and ends. Without a session it keeps polling for as long
        /// as the coroutine runs.
        /// </summary>
        IEnumerator RequestStateWhenNetworkReady()
        {
            while (true)
            {
                MultiplayerManager mpManager = MultiplayerStateManager.MultiplayerManager;
                if (mpManager != null && mpManager.InSession())
                {
                    Debug.Log("Requesting shared session state...");
                    this._multiplayerStateManager.SendSharedSessionStateRequestedMessage();
                    yield break;
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// If parsing throws, the previous State is kept, but the wrist menus are refreshed in
        /// either case.
        /// </summary>
        public void OnSharedSessionStateChanged(string stateJson)
        {
            try
            {
                this.State = State.FromJson(stateJson);
            }
            catch (System.Exception)
            {

            }
            UpdateWristMenuState();
        }

        public void OnSharedSessionStateRequested()
        {
            // If there is a sender who is not the session host, then don't update their state; they simply might not know who the session host is.
            if (PhotonNetwork.IsMasterClient)
                this.BroadcastState();
        }

        public void BroadcastState()
        {
            this._multiplayerStateManager.SendSharedSessionStateChangedMessage(this.State.ToJson());
        }

        private void UpdateWristMenuState()
        {
            // Passing true includes inactive menus, so a hidden menu already has the right flag
            // when it is shown.
            WristMenuFunctions[] allInstances = FindObjectsOfType<WristMenuFunctions>(true);
            foreach (var wristMenuFunction in allInstances)
                wristMenuFunction?.UpdateGlobal3DDrawingAllowedState(this.State.ThreeDeeDrawingAllowed);
        }

    }

    [System.Serializable]
    public class State
    {
        /// <summary>
        /// Defaults to true, so drawing stays allowed until a received state says otherwise.
        /// </summary>
        public bool ThreeDeeDrawingAllowed = true;

        public static State FromJson(string json)
        {
            return JsonHelper.FromJson<State>(json);
        }

        public string ToJson()
        {
            return JsonHelper.ToJson<State>(this);
        }
    }

}
