using UnityEngine;
using UnityEngine.Rendering;

namespace BelvoTo.UnityUtil
{
    public static class Platform
    {
        /// <summary>
        /// True when Unity renders through Direct3D, where render textures run top-down.
        /// </summary>
        public static bool IsDirectX()
        {
            var device = SystemInfo.graphicsDeviceType;
            return device == GraphicsDeviceType.Direct3D11 || device == GraphicsDeviceType.Direct3D12;
        }

        /// <summary>
        /// True on devices with less than 4 GB of memory, where large spaces may fail to load.
        /// </summary>
        public static bool IsLowEndDevice()
        {
            return SystemInfo.systemMemorySize < 4096;
        }
    }
}
