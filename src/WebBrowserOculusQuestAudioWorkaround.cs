using Microsoft.MixedReality.Toolkit;
using UnityEngine;
using Vuplex.WebView;
using BelvoTo.Utilities;

/// <summary>
/// Oculus Quest audio recording workaround:
/// The Vuplex Web Browser does not correctly notify the web audio system that audio recording should initialize.
/// This class enables camera and microphone access in the web browser and creates an off-screen web view
/// so that the web audio system is notified to start recording.
/// </summary>
internal class WebBrowserOculusQuestAudioWorkaround : MonoBehaviour
{
    private IWebView _offScreenWebView;
    
    private async void Start()
    {
        // A failure here is logged and does not stop the off-screen view from being created.
        try
        {
            Web.SetCameraAndMicrophoneEnabled(true);
        }
        catch (System.Exception e)
        {
            Debug.LogError("Could not enable camera in web browser: " + e);
        }
        // This view is never displayed; it exists only to start the web audio system, and its
        // 100x100 size does not matter.
        _offScreenWebView = Web.CreateWebView();
        await _offScreenWebView.Init(100, 100);

        Debug.Log("Started Oculus Audio Workaround Browser");
    }
}
