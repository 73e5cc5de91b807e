/*
 * Unity component that only holds a light probe set and a string, with no behaviour of its own.
 */
using UnityEngine;

namespace BelvoTo.ContentSystem.Utilities
{
    public class LightprobeRecorder : MonoBehaviour
    {
        public LightProbes RecordedProbes;
        public string LastRecordedTimeStamp;
    }
}
