/*
 * Seeds an ExampleState with a name, a grey texture and unmuted audio, publishes it, then starts a
 * coroutine that changes those three fields once a second; on destroy the state is unpublished and
 * released.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Synergy.StateManager.Examples
{
    // Publishes example state and changes it once a second so subscribers get notified.
    public class ExamplePublisher : MonoBehaviour
    {
        public void Init()
        {
            State.UserName.Set("Joe", false);
            State.UserMugshot.Set(Texture2D.grayTexture, false);
            State.AudioMuted.Set(false, false);
            State.Publish();

            StartCoroutine(MakeStateChanges());
        }

        public ExampleState State {get; private set;} = new ExampleState();


        private void OnDestroy()
        {
            State?.UnPublish();
            State = null;
        }
        

        IEnumerator MakeStateChanges()
        {
            int counter = 0;
            while(true)
            {
                yield return new WaitForSeconds(1f);

            counter++;
                
                // The low three bits of counter drive the fields, so the pattern repeats every
                // eight ticks; for example, counter 5 is 101 in binary, giving muted audio, the
                // white texture and the name Burt.
                State.AudioMuted.Set((counter & 1) != 0);
                State.UserMugshot.Set((counter & 2) != 0 ? Texture2D.grayTexture : Texture2D.whiteTexture);
                State.UserName.Set((counter & 4) != 0  ? "Burt" : "Joe");
}
        }
        

    }
}
