/*
 * Pairs a training status with its content kind; both properties are publicly settable.
 */
using UnityEngine;
using Newtonsoft.Json;

namespace Synergy.SynergyAppState
{
    public class LmsTrainingInfo
    {
        public LmsTrainingInfo() { }
        public LmsTrainingStatus TrainingStatus { get; set; }
        public LmsContentType ContentType { get; set; }
    }

}
