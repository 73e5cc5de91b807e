/*
 * Turns PICO video see-through on by retrying EnableVideoSeeThrough(true) from a coroutine. The
 * coroutine waits _framesDelayOnEnable frames and then calls it every _retryInterval real seconds
 * for _retrySeconds. With the defaults of 5 and 0.2, that is about 25 calls. Disabling or pausing
 * turns see-through off, and SafeSet logs failures instead of throwing.
 */
using System.Collections;
using Unity.XR.PXR;
using UnityEngine;

/// <summary>
/// Keeps VELBEBEX video see-through on while this component is enabled, reapplying it after enable,
/// resume and focus.
/// </summary>
public class VelbebexPassthroughEnabler : MonoBehaviour
{
    [SerializeField] private int _framesDelayOnEnable = 3;
    [SerializeField] private float _retrySeconds = 5f;
    [SerializeField] private float _retryInterval = 0.2f;

    private Coroutine _routine;
    /// <summary>
    /// True from OnEnable until OnDisable. It gates the pause and focus handlers and ends the retry
    /// loop early.
    /// </summary>
    private bool _desired;

    void OnEnable()
    {
        _desired = true;
        StartApplyRoutine();
    }

    void OnDisable()
    {
        _desired = false;
        StopApplyRoutine();
        SafeSet(false);
    }

    void OnApplicationPause(bool paused)
    {
        if (!_desired) return;
        // Pausing leaves _desired set so that unpausing restarts the retries.
        if (paused) { SafeSet(false); }
        else { StartApplyRoutine(); }
    }

    void OnApplicationFocus(bool focus)
    {
        if (!_desired) return;
        if (focus) StartApplyRoutine();
    }

    private void StartApplyRoutine()
    {
        // Stopping first keeps at most one retry coroutine alive.
        StopApplyRoutine();
        _routine = StartCoroutine(ApplyWhenReady());
    }

    private void StopApplyRoutine()
    {
        if (_routine != null) { StopCoroutine(_routine); _routine = null; }
    }

    private IEnumerator ApplyWhenReady()
    {
        // Let XR/Compositor settle a bit after enable/resume.
        for (int f = 0; f < _framesDelayOnEnable; f++) yield return null;

        // Real time is used, so the retry window ignores Time.timeScale.
        float end = Time.realtimeSinceStartup + _retrySeconds;
        while (_desired && Time.realtimeSinceStartup < end)
        {
            SafeSet(true);
            yield return new WaitForSecondsRealtime(_retryInterval);
        }

        // Clearing the handle means a later StopApplyRoutine has nothing left to stop.
        _routine = null;
    }

    private void SafeSet(bool on)
    {
        try
        {
            PXR_MixedReality.EnableVideoSeeThrough(on);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"[VelbebexPassthroughEnabler] EnableVideoSeeThrough({on}) failed: {e.Message}");
        }
    }
}
