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
    }
}
