/*
 * Keeps the local player's wanted microphone state in static fields, applies it to the local
 * Recorder, raises it as an event and publishes it as a Photon player custom property. The wanted
 * value is always stored, but while SuppressChanges is true nothing is applied. Clearing
 * suppression, or calling UpdateVoiceEnabledState once a recorder exists, replays the stored
 * value.
 */
using Photon;
using ExitGames.Client.Photon;
using Photon.Voice.Unity;
using Photon.Pun;
using System;
using UnityEngine;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PlayerHandling;
using Photon.Realtime;

namespace BelvoTo.VRVoiceConnector
{
    public static class PlayerAudio
    {
        private static bool _suppressChanges = false;
        private static bool _wantedVoiceEnabled = true;
        private static Coroutine _waitForPlayerCoroutine = null;

        public const string PLAYERAUDIOKEY_MICON = "MicOn";
        public const string PLAYERAUDIOKEY_MICLEVEL = "MicLevel";

        public static event Action<bool> OnMicToggleEvent;

        /// <summary>
        /// The setter re-applies the wanted state, so setting this to false restores the mic at
        /// once; setting it to true stops at the early return.
        /// </summary>
        public static bool SuppressChanges
        {
            get { return _suppressChanges; }
            set 
            { 
                _suppressChanges = value;
                UpdateVoiceEnabledState();
            }
        }

        public static bool GetIsVoiceEnabled()
        {
            return _wantedVoiceEnabled;
        }

        public static void SetIsVoiceEnabled(bool enabled)
        {
            _wantedVoiceEnabled = enabled;

            if (SuppressChanges)
                return;

            bool success = false;
            Recorder rec = GetVoiceRecorder();
            if (rec != null)
            {
                rec.TransmitEnabled = enabled;
                // success is true only when a recorder was found and enabled is true; with no
                // recorder it stays false, so listeners and other players see the mic as off.
                success = enabled;
            }

            OnMicToggleEvent?.Invoke(success);

            // Notify other players through the network as well
            Player myPlayer = PhotonNetwork.LocalPlayer;
            if (myPlayer != null)
            {
                Hashtable props = new Hashtable();
                props[PLAYERAUDIOKEY_MICON] = success;
                // Only the MicOn key is sent; other clients read it from the player's
                // CustomProperties to show a mute icon.
                myPlayer.SetCustomProperties(props);
            }
        }

        public static void UpdateVoiceEnabledState()
        {
            SetIsVoiceEnabled(_wantedVoiceEnabled);
        }

        private static Recorder GetVoiceRecorder()
        {
            IMatchMaker implementation = MatchMakerReference.Implementation;
            if (implementation == null)
                return null;

            NetworkedPlayer localPlayer = implementation.LocalPlayer;
            if (localPlayer == null)
                return null;

            // Searches the local NetworkedPlayer's children, where the spawner parents voice
            // objects; returns null while the matchmaker or the local player is not ready yet.
            return localPlayer.GetComponentInChildren<Recorder>();
        }
    }
}
