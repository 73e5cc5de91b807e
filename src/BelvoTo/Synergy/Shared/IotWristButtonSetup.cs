/*
 * Shows this wrist button only when the active app settings enable IoT, and hides it when any step
 * of that lookup is null.
 */
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared
{
    public class IotWristButtonSetup : WristButtonSetup
    {
        public override void Setup()
        {
            var iotEnabled = MonoSingleton<ContentSpaceManager>.Instance?.ContentSystemManager?.AppSettings?.iotEnabled ?? false;
            gameObject.SetActive(iotEnabled);
        }
    }
}
