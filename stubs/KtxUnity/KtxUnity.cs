// Stand-in for KtxUnity (KtxUnity, Ktx): LoadFromBytes reads a KTX2 header for real and gives a blank texture of its
// width and height (nothing is transcoded); bytes without the KTX2 signature give a result with no texture.
using System;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;

namespace Ktx
{
    internal static class Ktx2Header
    {
        static readonly byte[] Signature = { 0xAB, 0x4B, 0x54, 0x58, 0x20, 0x32, 0x30, 0xBB, 0x0D, 0x0A, 0x1A, 0x0A };

        // Identifier (12 bytes), vkFormat, typeSize, then pixelWidth at 20 and pixelHeight at 24 (little-endian).
        public static bool TryRead(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data == null || data.Length < 28) return false;
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;
            width = (int)BitConverter.ToUInt32(data, 20);
            height = Math.Max(1, (int)BitConverter.ToUInt32(data, 24));
            return width > 0;
        }
    }
}

namespace KtxUnity
{
    public class TextureResult
    {
        public Texture2D texture;
    }

    public class KtxTexture
    {
        public Task<TextureResult> LoadFromBytes(NativeArray<byte> data, bool linear = false)
        {
            var result = new TextureResult();
            if (Ktx.Ktx2Header.TryRead(data.ToArray(), out int width, out int height))
                result.texture = new Texture2D(width, height, TextureFormat.RGBA32, false, linear);
            return Task.FromResult(result);
        }
    }
}
