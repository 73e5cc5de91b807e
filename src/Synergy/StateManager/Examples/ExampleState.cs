using UnityEngine;

namespace Synergy.StateManager.Examples
{
    // Here's the state the publisher will set, and others can then read.
    public class ExampleState : StateHolder<ExampleState>
    {
        /// <summary>
        /// Separate fields let each subscriber listen only to the fields it cares about.
        /// </summary>
        public StateField<bool> AudioMuted = new StateField<bool>();
        public StateField<string> UserName = new StateField<string>();
        public StateField<Texture2D> UserMugshot = new StateField<Texture2D>();
    }

}
