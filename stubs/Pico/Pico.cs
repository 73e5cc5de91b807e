// Stand-in for the PICO XR SDK (Unity.XR.PXR): no headset is attached; the video see-through switch is kept and shows nothing.
namespace Unity.XR.PXR
{
    public static class PXR_MixedReality
    {
        public static bool VideoSeeThroughEnabled { get; private set; }
        public static void EnableVideoSeeThrough(bool enable) => VideoSeeThroughEnabled = enable;
    }
}
