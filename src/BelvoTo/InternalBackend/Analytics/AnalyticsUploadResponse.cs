using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;


using BelvoTo.InternalBackend;

namespace BelvoTo.InternalBackend.Analytics
{
    //internal classes responsible for analytics implementation

    //Class for analytics uploading response
    internal class AnalyticsUploadResponse
    {
        public bool UploadSuccess;
        public bool NetworkCongestion;
        public bool OtherException;
    }
}
