// Stand-in for Photon Voice (Photon.Voice.Unity): the recorder and speaker components keep their settings; no audio
// is recorded, sent or played.
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public bool TransmitEnabled { get; set; }
    }

    public class Speaker : MonoBehaviour
    {
        public bool IsPlaying => false;
    }
}
