/*
 * Captures a 360-degree panorama from the camera on the same object and returns it as JPEG bytes.
 * Capture renders the scene into a cube render texture, converts that into an equirectangular
 * texture, reads it into a Texture2D and encodes it. The finally block frees all three textures
 * whether the capture succeeds, returns early or throws. It returns null when no camera is
 * attached.
 */
using UnityEngine;

namespace Synergy.Common.Multiplayer
{
    public class MILAREXPanoramaCapture : MonoBehaviour
    {
        public int _imageWidth = 2048;
        public int _imageHeight = 1024;

        public byte[] Capture()
        {
            RenderTexture cubemap = null;
            RenderTexture equirect = null;
            Texture2D outputTexture = null;

            try
            {
                var cam = GetComponent<Camera>();
                if (cam == null)
                {
                    Debug.LogError("MILAREXPanoramaCapture must be placed on an object with a camera");
                    return null;
                }

                // Each cube face is _imageHeight pixels square with a 24-bit depth buffer, so with
                // the defaults the faces are 1024×1024 and the output is 2048×1024.
                cubemap = new RenderTexture(_imageHeight, _imageHeight, 24);
                if (cubemap == null)
                {
                    return null;
                }

                cubemap.dimension = UnityEngine.Rendering.TextureDimension.Cube;
                cam.RenderToCubemap(cubemap);

                equirect = RenderTexture.GetTemporary(_imageWidth, _imageHeight);
                if (equirect == null)
                {
                    return null;
                }

                cubemap.ConvertToEquirect(equirect);

                // ReadPixels copies from the active render texture, so this must be set before the
                // read.
                RenderTexture.active = equirect;
                outputTexture = new Texture2D(_imageWidth, _imageHeight);
                if (outputTexture == null)
                {
                    return null;
                }

                outputTexture.ReadPixels(new Rect(0, 0, _imageWidth, _imageHeight), 0, 0);

                return outputTexture.EncodeToJPG(100);
            }
            finally
            {
                // Destroy defers removal and is used in play mode; in edit mode DestroyImmediate
                // is used instead.
                if (Application.isPlaying)
                {
                    if (outputTexture != null) Destroy(outputTexture);
                    if (cubemap != null) Destroy(cubemap);
                }
                else
                {
                    if (outputTexture != null) DestroyImmediate(outputTexture);
                    if (cubemap != null) DestroyImmediate(cubemap);
                }

                // The equirect texture came from the temporary pool, so it is released back to
                // that pool rather than destroyed.
                if (equirect != null)
                {
                    RenderTexture.ReleaseTemporary(equirect);
                }
            }
        }
    }
}
