/*
 * Loads image files and byte arrays into Unity Texture2D objects. LoadImageAsync compares the
 * first bytes of the file with _ktxSignature. On a match it decodes the file with KtxUnity from a
 * NativeArray copy. Otherwise a coroutine on the Unity thread fetches the file through
 * UnityWebRequest with a file URI and decodes it with LoadImage, and a TaskCompletionSource turns
 * that coroutine's callback into the awaited result. Both routes report failure as (false, null)
 * and apply the shared filter mode, plus the mipmap bias when asked.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using BelvoTo.Utilities;

using KtxUnity;
namespace BelvoTo.ContentSystem.DataManagement
{
    public static class LoaderUtilities
    {
        /// <summary>
        /// Loads a texture from a byte array of image data.
        /// </summary>
        /// <param name="bytes"></param>
        public static Texture2D LoadImageFromMemory(byte[] bytes)
        {
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // decoded image's dimensions.
            Texture2D tex = new Texture2D(2, 2);

            // A failed decode is only logged, and the same texture object is returned either way.
            if (!tex.LoadImage(bytes))
            {
                Debug.LogError("Failed to load image from bytes. Array length: " + bytes.Length);
            }
            return tex;
        }

        /// <summary>
        /// Compared byte for byte with the start of a file or buffer to pick KTX decoding. Its
        /// length of 12 also sets how many header bytes are read.
        /// </summary>
        private static readonly byte[] _ktxSignature = new byte[] { 0xAB, 0x4B, 0x54, 0x58, 0x20, 0x32, 0x30, 0xBB, 0x0D, 0x0A, 0x1A, 0x0A };

        // config on loaded textures:
        const float _mipmapBias = -1f;
        /// <summary>
        /// A bias of -1 is set only when shiftMipmapBias is true. The filter mode is set on KTX
        /// results and on the mipmapped regular result. LoadImageFromMemory and the non-mipmapped
        /// regular path keep the texture's default filter.
        /// </summary>
        const FilterMode _filterMode = FilterMode.Trilinear;


        /// <summary>
        /// Loads a texture from a file path, autmatically detecting KTX2 format with signature.
        /// </summary> 
        public async static Task<(bool, Texture2D)> LoadImageAsync(string path, CancellationToken cancellationToken, Action<float> onProgress = null, bool generateMipMaps = false, bool shiftMipmapBias = false)
        {
            Debug.Log($"LoadImageAsync {path}");

            // The header check opens the file synchronously on the calling thread. generateMipMaps
            // is not passed to the KTX branch, and that branch always decodes with linear set to
            // false.
            if (CheckForKTX2Header(path))
            {
                return await PerformLoadKTXAsync(path, cancellationToken, onProgress, linear: false, shiftMipmapBias );
            }
            else
            {
                var tcs = new TaskCompletionSource<(bool, Texture2D)>();

                // Runs on the Unity thread because the coroutine creates UnityWebRequest and
                // Texture2D objects, which Unity limits to its main thread.
                USCoroutines.StartCoroutine(PerformLoadImage(path, cancellationToken, (success, texture) =>
                {
                    // Each branch of PerformLoadImage that finishes normally calls onCompleted
                    // once, which completes this task. A second SetResult would throw.
                    tcs.SetResult((success, texture));
                }, onProgress, generateMipMaps, shiftMipmapBias), ThreadType.UnityThread);

                return await tcs.Task;
            }
        }

        /// <summary>
        /// Returns false when the file is shorter than the signature, when the bytes differ, or on
        /// any logged I/O exception. A missing file therefore falls through to the regular path,
        /// which reports it as not found.
        /// </summary>
        static bool CheckForKTX2Header(string path)
        {
            int sigLen = _ktxSignature.Length;
            byte[] head = new byte[sigLen];
            FileStream source = null;

            try
            {
                source = File.OpenRead(path);
                // A short read is treated as "not KTX" rather than retried.
                int count = source.Read(head, 0, sigLen);
                source.Dispose();
                if (count != sigLen)
                {
                    return false;
                }
                for (int i = 0; i < sigLen; i++)
                {
                    if (head[i] != _ktxSignature[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                if (source != null)
                {
                    try
                    {
                        source.Dispose();
                    }
                    catch { }
                }
                return false;
            }


        }


        /// <summary>
        /// Returns true only to say that the signature matched. DoKtxLoad is started without
        /// awaiting, and the texture, or null on failure, arrives later through callback.
        /// </summary>
        static bool PerformLoadKTXCallback(byte[] ktxBytes, bool linear, System.Action<Texture2D> callback)
        {
            if (ktxBytes == null || ktxBytes.Length < _ktxSignature.Length)
            {
                return false;
            }

            // check signature
            for (int index = 0; index < _ktxSignature.Length; index++)
            {
                if (ktxBytes[index] != _ktxSignature[index])
                {
                    return false;
                }
            }

            // defer the rest of the load
            DoKtxLoad(ktxBytes, linear, callback);

            return true;
        }

        /// <summary>
        /// As an async void method it catches its own exceptions, so callers learn the outcome only
        /// through callback.
        /// </summary>
        private async static void DoKtxLoad(byte[] ktxBytes, bool linear, System.Action<Texture2D> callback, bool shiftMipmapBias = false)
        {
            NativeArray<byte> rawNat = default(NativeArray<byte>);
            TextureResult res = null;
            try
            {
                var ktxTexture = new KtxUnity.KtxTexture();

                // Allocated as Persistent so the buffer outlives the await. It is disposed on both
                // the success and the exception paths.
                rawNat = new NativeArray<byte>(ktxBytes, Allocator.Persistent);

                res = await ktxTexture.LoadFromBytes(rawNat, linear: linear);

                if (shiftMipmapBias) res.texture.mipMapBias = _mipmapBias;

                res.texture.filterMode = _filterMode;
            }
            catch (Exception ex)
            {
                rawNat.Dispose();
                Debug.LogException(ex);
                callback?.Invoke(null);
                return;
            }

            rawNat.Dispose();

            var texture = res?.texture;

            callback?.Invoke(texture);
        }

        static async Task<(bool, Texture2D)> PerformLoadKTXAsync(string path, CancellationToken cancellationToken, Action<float> onProgress, bool linear, bool shiftMipmapBias = false)
        {
            KtxUnity.KtxTexture ktxTexture = null;

            try
            {
                // The file is read on a worker thread so the caller is not blocked.
                var rawBytes = await Task.Run(() =>
                {
                    return File.ReadAllBytes(path);
                });

                // Cancellation is checked only here. Once decoding starts, it runs to completion.
                if (cancellationToken.IsCancellationRequested) return (false, null);

                ktxTexture = new KtxUnity.KtxTexture();

                NativeArray<byte> rawNat = new NativeArray<byte>(rawBytes, Allocator.Persistent);
                var res = await ktxTexture.LoadFromBytes(rawNat, linear: linear);
                rawNat.Dispose();

                if (res != null && res.texture != null)
                {
                    Debug.Log("KTX loaded texture format " + res.texture.format.ToString() + " gfx " + res.texture.graphicsFormat.ToString());

                    if (shiftMipmapBias) res.texture.mipMapBias = _mipmapBias;

                    res.texture.filterMode = _filterMode;

                    return (true, res.texture);
                }
                else
                {
                    // Thrown into this method's own catch, so a null decode result is logged and
                    // returned as (false, null) like any other error.
                    throw new Exception("Could not decode ktx from " + path);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return (false, null);
            }
        }
        /// <summary>
        /// Calls onCompleted with (false, null) when the file is missing, on request error, on
        /// decode failure, or on cancellation during the download.
        /// </summary>
        static IEnumerator PerformLoadImage(string path, CancellationToken cancellationToken, Action<bool, Texture2D> onCompleted, Action<float> onProgress = null, bool generateMipMaps = false, bool shiftMipmapBias = false)
        {
            if (File.Exists(path))
            {

                //for frem disk
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1);
                }

                string escapedPath = Uri.EscapeDataString(path);
                escapedPath = "file:///" + escapedPath;

                UnityWebRequest loader = UnityWebRequest.Get(escapedPath);
                UnityWebRequestAsyncOperation asyncOp = loader.SendWebRequest();
                // The frame-by-frame loop is needed only to report progress or watch a token.
                // CancellationToken.None can never be cancelled, so in that case the coroutine
                // simply waits on the operation.
                if (onProgress != null || cancellationToken != CancellationToken.None)
                {
                    while (!asyncOp.isDone)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            onCompleted(false, null);
                            yield break;
                        }

                        // Reports progress from 0 to 1 once per frame while the request is still
                        // running.
                        onProgress?.Invoke(asyncOp.progress);
                        yield return null;
                    }
                }
                else
                {
                    yield return asyncOp;
                }

                if (loader.isNetworkError || loader.isHttpError)
                {
                    Debug.LogError("Returning null texture. Image file not found at " + escapedPath);
                    onCompleted(false, null);
                    Debug.Log(loader.error);
                }
                else
                {
                    byte[] bytes = loader.downloadHandler.data;
                    // The 1x1 size is a placeholder that LoadImage replaces with the image's real
                    // size.
                    Texture2D temp = new Texture2D(1, 1);

                    if (!temp.LoadImage(bytes))
                    {
                        Debug.LogError("Error loading texture. Possible Invalid image or corrupt cache. Returning null Texture.");
                        onCompleted(false, null);
                    }
                    else if (generateMipMaps)
                    {
                        // LoadImage produces no mip chain. A same-size mipmapped texture is
                        // created, level 0 is copied in, and Apply with updateMipmaps builds the
                        // remaining levels and drops the CPU-side copy.
                        Texture2D tempMip = new Texture2D(temp.width, temp.height, temp.format, true);

                        Graphics.CopyTexture(temp, 0, 0, tempMip, 0, 0);

                        tempMip.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                        tempMip.filterMode = _filterMode;
                        tempMip.anisoLevel = 3;

                        if (shiftMipmapBias) tempMip.mipMapBias = _mipmapBias;

                        // Destroy is deferred and allowed only in play mode, so edit mode has to
                        // use DestroyImmediate for the unused source texture.
                        if (Application.isPlaying)
                        {
                            Object.Destroy(temp);
                        }
                        else
                        {
                            Object.DestroyImmediate(temp);
                        }
                        onCompleted(true, tempMip);

                    }
                    else
                    {
                        // The texture is uploaded without mipmaps and made unreadable. Its filter
                        // mode and bias are left unchanged.
                        temp.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                        onCompleted(true, temp);
                    }
                }
            }
            else
            {
                Debug.LogError("Returning null texture. Image file not found at " + path);
                onCompleted(false, null);
            }
        }
    }
}
