/*
 * Reads the platform and anchor-alignment state singletons at start, then decides whether QR
 * camera access is available and writes that into the alignment state. If RunTest throws, the
 * error is logged, built into an analytics event with the message under "Issue", and recorded as
 * no access.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.InternalBackend.Analytics;

public class QRReadyTest : MonoBehaviour
{
    private PlatformState _platformState;
    private AnchorAlignmentState _anchorAlignmentState;
    
    private async void Start()
    {
        // Both singletons are awaited one after the other, outside the try, so a failure while
        // getting them is not handled by the catch below.
        _platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);
        _anchorAlignmentState = await SynergyStateManager.GetSingletonAsync<AnchorAlignmentState>(this);
        
        try
        {
            await RunTest();
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[QRReadyTest] Error during test: {e.Message}");
            new CustomAnalyticsEvent("VelbebexQRTestFailed", new Dictionary<string, object>
            {
                ["Issue"] = "Error during test: " + e.Message
            });
            SetTestResult(false);
        }
    }
    
    /// <summary>
    /// True means QR camera access is allowed; the value goes into the anchor alignment state's
    /// QrCamAccess.
    /// </summary>
    private void SetTestResult(bool camAccessAllowed)
    {
        _anchorAlignmentState.QrCamAccess.Set(camAccessAllowed, forceTrigger: false);
    }
    
    /// <summary>
    /// Nothing inside is awaited, so the returned task is already finished when Start awaits it.
    /// </summary>
    private async Task RunTest()
    {
        // Velbebex and visionOS headsets are marked as having no QR camera access; on other platforms
        // nothing is set here.
        if (_platformState.IsVelbebexHeadset)
        {
            SetTestResult(false);
            return;
        }

        if (_platformState.IsVisionOS)
        {
            SetTestResult(false);
            return;
        }
    }
}
