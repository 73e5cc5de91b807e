/*
 * Switches a matchmaker between online and offline mode and reports when it is connected in the
 * requested mode. ConnectWithOfflineMode reports at once when the matchmaker is already connected
 * in that mode, and connects directly when it is disconnected in that mode. Otherwise, after one
 * frame, it records the wanted mode and either disconnects or connects. The ConnectionStateChanged
 * handler applies a recorded mode when the state reaches Disconnected and reconnects a frame
 * later. Init must run first, because every path dereferences _matchMaker.
 */
using System;
using System.Collections;
using UnityEngine;
using BelvoTo.Multiplayer;

namespace Synergy.Common.Multiplayer
{
    public class PhotonOfflineModeHandler : MonoBehaviour
    {
        public IMatchMaker matchMaker => _matchMaker;

        public event Action<bool> OnConnectedWithOfflineMode;
        
        private IMatchMaker _matchMaker;

        /// <summary>
        /// The mode to apply at the next disconnect. Null means no switch is pending; the field is
        /// cleared once it is applied or once a connection is reached.
        /// </summary>
        private bool? _connectOfflineOnDisconnect = null;
        /// <summary>
        /// When true, the next transition into Connected from a lower state raises
        /// OnConnectedWithOfflineMode once.
        /// </summary>
        private bool _createOnConnect = false;

        public void Init(IMatchMaker matchMaker)
        {
            _matchMaker = matchMaker;
            _matchMaker.ConnectionStateChanged += MatchMaker_ConnectionStateChanged;
        }

        /// <summary>
        /// Unsubscribes only if Init ran.
        /// </summary>
        protected virtual void OnDestroy()
        {
            if (_matchMaker != null) { 
                _matchMaker.ConnectionStateChanged -= MatchMaker_ConnectionStateChanged;
            }
        }

        public void ConnectWithOfflineMode(bool offline)
        {
            Debug.Log("ConnectWithOfflineMode " + offline);
            _createOnConnect = offline;

            //If we're in the requested state and just disconnected, pass along the connection event
            if (offline == _matchMaker.OfflineMode)
            {
                // Already connected in the requested mode, so the event fires immediately and no
                // later notification is pending.
                if (_matchMaker.State == ConnectionState.Connected)
                {
                    _createOnConnect = false;
                    OnConnectedWithOfflineMode?.Invoke(offline);
                } else
                {
                    // In any state other than Connected or Disconnected, the mode is recorded and
                    // applied when the next disconnect arrives.
                    _connectOfflineOnDisconnect = offline;
                    if (_matchMaker.State == ConnectionState.Disconnected)
                    {
                        //Moving to or back at editor mode, log back in
                        _connectOfflineOnDisconnect = null;
                        _matchMaker.OfflineMode = offline;
                        Debug.Log("Set matchmaker offlinemode " + offline);
                        _matchMaker.Connect();
                    }
                }
            } else
            {
                //We do a coroutine in one frame as UI processing may have destroyed or disabled the script
                StartConnectCoroutine(offline);
            }
            
        }

        private void StartConnectCoroutine(bool offline)
        {
            StartCoroutine(ConnectCoroutine(offline));
        }
        private IEnumerator ConnectCoroutine(bool offline)
        {
            yield return null;
            _connectOfflineOnDisconnect = offline;
            // Any state ordered after Disconnected is first disconnected. The recorded mode is
            // then applied in the Disconnected handler.
            if (_matchMaker.State > ConnectionState.Disconnected)
            {
                _matchMaker.Disconnect();
            } else
            {
                _matchMaker.OfflineMode = offline;
                Debug.Log("Set matchmaker offlinemode " + offline);
                _matchMaker.Connect();
            }
        }
        
        private void MatchMaker_ConnectionStateChanged(ConnectionState state, ConnectionState oldValue)
        {
            switch (state)
            {
                case ConnectionState.Disconnected:
                    // Reacts only when the previous state is ordered at or above Disconnected.
                    if (oldValue >= state)
                    {
                        //We are disconnecting - check if we should connect in a new mode
                        if (_connectOfflineOnDisconnect != null)
                        {
                            _matchMaker.OfflineMode = (bool)_connectOfflineOnDisconnect;
                            Debug.Log("Set matchmaker offline mode on disconnect" + _matchMaker.OfflineMode);
                            _connectOfflineOnDisconnect = null;
                            //We need to delay a tick
                            StartCoroutine(ConnectDelayed());
                        }
                    }
                    break;
                case ConnectionState.Connected:
                    // Reaching Connected makes any recorded mode switch obsolete.
                    _connectOfflineOnDisconnect = null;

                    // Coming from a state ordered after Connected while offline switches the
                    // matchmaker back online. It disconnects, clears offline mode and reconnects a
                    // frame later.
                    if (oldValue > state)
                    {
                        if (_matchMaker.OfflineMode == true)
                        {
                            //check if going back to edit mode
                            _matchMaker.Disconnect();
                            _matchMaker.OfflineMode = false;
                            StartCoroutine(ConnectDelayed());
                            
                        }
                    } else 
                    if (_createOnConnect)
                    {
                        _createOnConnect = false;
                        OnConnectedWithOfflineMode?.Invoke(_matchMaker.OfflineMode);
                    }
                    break;
            }
        }

        /// <summary>
        /// Waits one frame so that Connect runs outside the state-change callback that started it.
        /// </summary>
        private IEnumerator ConnectDelayed()
        {
            yield return null;
            Debug.Log("Offline handler connecting delayed");
            _matchMaker.Connect();
        }
    }
}
