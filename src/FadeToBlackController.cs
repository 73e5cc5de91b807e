/*
 * Shows a fade-to-black screen by instantiating a prefab under the XR head transform and passing
 * the timings to its TeleportUserFadeoutObject. Fade pings the existing object when it is
 * NotFading or FullBlack, spawns a new one otherwise, then waits out its remaining fade-in time.
 * Spawning uses the device manager found in Awake.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using BelvoTo.Utilities;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Teleport;

public class FadeToBlackController : MonoSingleton<FadeToBlackController>
{
    [SerializeField]
    private GameObject _fadeToBlackScreen = null;

    private TeleportUserFadeoutObject _fadeoutObject;

    private BaseXRDeviceManager _deviceManager;

    private void Awake()
    {
        if (_deviceManager == null)
        {
            _deviceManager = MonoSingleton<BaseXRDeviceManager>.Instance;
        }
    }

    public void Stop()
    {
        _fadeoutObject?.Stop();
    }

    public async Task Fade(float fadeDownTime = 0.2f, float fadeUpTime = 0.2f, float minimumHoldDuration = 0.8f, float maximumHoldDuration = 0.8f)
    {
        if (_fadeoutObject == null)
        {
            SpawnNewFadeObject(fadeDownTime, fadeUpTime, minimumHoldDuration, maximumHoldDuration);
        }
        else if (_fadeoutObject.State == FadeState.NotFading || _fadeoutObject.State == FadeState.FullBlack)
        {
            _fadeoutObject.PingFade();
        }
        else
        {
            SpawnNewFadeObject(fadeDownTime, fadeUpTime, minimumHoldDuration, maximumHoldDuration);
        }

        // A remaining time of 0.2 becomes a 200 ms delay; zero or less completes at once.
        if (_fadeoutObject.RemainingFadeInTime > 0)
            await Task.Delay(TimeSpan.FromSeconds(_fadeoutObject.RemainingFadeInTime));
    }

    private void SpawnNewFadeObject(float fadeDownTime, float fadeUpTime, float minimumHoldDuration, float maximumHoldDuration)
    {
        Transform headCamera = _deviceManager.GetHeadTransform();
        // With worldPositionStays false, the prefab keeps its local pose relative to the head.
        GameObject fadeObject = Instantiate(_fadeToBlackScreen, headCamera, false);

        _fadeoutObject = fadeObject.GetComponent<TeleportUserFadeoutObject>();
        _fadeoutObject.RunFade(fadeDownTime, fadeUpTime, minimumHoldDuration, maximumHoldDuration);
    }
}
