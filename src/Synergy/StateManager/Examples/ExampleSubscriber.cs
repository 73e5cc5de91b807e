/*
 * Fetches the shared ExampleState from SynergyStateManager, registers one callback for the mute
 * field and another for name and mugshot together, and logs the current values when either fires.
 */
using System;
using Synergy.StateManager.Examples;
using UnityEngine;


namespace Synergy.StateManager.Examples
{
    // Attach this script to any object that needs to use state that is published elsewhere.
    public class ExampleSubscriber : MonoBehaviour
    {

        [SerializeField]StateCondition _switchOnWhen = new StateCondition();

        
        ExampleState _relevantState;
        public void Init(ExamplePublisher stuffOfInterestToMe)
        {

            // The publisher is only checked for null here; the state itself comes from the
            // manager, so Init must run after the publisher has published.
            if (stuffOfInterestToMe == null)
					return;
            _relevantState = SynergyStateManager.GetSingleton<ExampleState>();
            SynergyStateManager.Subscribe(this, OnMuteStateChanged, _relevantState.AudioMuted);
            // A single callback covers both fields, so it reads both values whichever one changed.
            SynergyStateManager.Subscribe(this, OnUserStateChanged, _relevantState.UserName, _relevantState.UserMugshot);

            // Optional - use a convenience wrapper to auto-enable its own GameObject
            foreach (var x in this.gameObject.GetComponentsInChildren<OnStateEnabler>(true))
                x.Init();

        }


        private void OnUserStateChanged()
        {
            var texture = (Texture2D)_relevantState.UserMugshot;
            Debug.Log("User is " + (string)_relevantState.UserName + " with texture " + texture.name);
        
        }


        private void OnMuteStateChanged()
        {
            Debug.Log(" Mute state changed to " + _relevantState.AudioMuted.Value);
        }


        void OnDestroy()
        {
            // Drops every subscription registered for this component, so no callback runs against
            // a destroyed object.
            SynergyStateManager.ClearAllSubscriptions(this);
        }
    }
}
