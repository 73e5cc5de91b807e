/*
 * Turns world-space scan meshes and the camera images taken during the scan into a GameObject
 * whose children are textured copies of the scanned surface. ProcessScan first has ScanUvMapping
 * repack every triangle into at most _maxMapTextures uv atlases. For each resulting atlas mesh,
 * RenderOneMap projects each visible scan image onto the atlas on the GPU, using a depth pass of
 * the source meshes from that scan's camera, and reads the result back into a Texture2D.
 * AllocBuffers must run before any map render; CleanupBuffers then releases the shared render
 * textures, materials and reused render mesh. Callers release a finished result with
 * CleanupMeshesMaterialsAndTextures.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

using BelvoTo.ContentSystem.DataManagement.Memory;

using Debug = UnityEngine.Debug;

namespace Modules.TextureScanSystem
{
    /// <summary>
    /// Derives from MonoBehaviour so the buffers can be released in OnDestroy and destroyed through
    /// Destroy/DestroyImmediate.
    /// </summary>
    public class ScanProcessor : MonoBehaviour
    {
        /// <summary>
        /// When false, CalculateMaxNumberOfMapTextures only logs and keeps _maxMapTextures as set.
        /// </summary>
        [SerializeField]
        private bool _useDynamicNumberOfMapTextures = false;

        /// <summary>
        /// Upper bound on the number of atlas meshes, and so on the textures and child objects,
        /// that ProcessScan produces.
        /// </summary>
        [SerializeField]
        private int _maxMapTextures = 5;

        [SerializeField]
        private Material _finalModelMaterial;

        [SerializeField]
        private Shader _depthShader;

        [SerializeField]
        private Shader _mapShader;

        /// <summary>
        /// Side in pixels of each square output texture and of the map buffer; ScanUvMapping also
        /// combines it with _pixelsPerMeter to size uv squares.
        /// </summary>
        [SerializeField]
        private int _mapTextureWidth = 1024;

        [SerializeField]
        private float _pixelsPerMeter = 50.0f;

        /// <summary>
        /// Side in pixels of the square depth buffer used for each scan's depth pass.
        /// </summary>
        [SerializeField]
        private int _scanImageWidth = 1024;

        /// <summary>
        /// Used both for CheckVisible culling of scans and depth meshes and as _MaxCameraDistance
        /// on the map material.
        /// </summary>
        [SerializeField]
        private float _maxCameraDistance = 4.0f;

        /// <summary>
        /// RenderOneMap clears the map buffer to this colour with alpha forced to 0.
        /// </summary>
        [SerializeField]
        private Color _mapDefaultColor = Color.gray;

        /// <summary>
        /// AllocBuffers replaces these four fields and CleanupBuffers destroys and nulls them, so
        /// Inspector assignments to them are not kept.
        /// </summary>
        [SerializeField]
        private RenderTexture _depthBuffer;

        [SerializeField]
        private RenderTexture _mapBuffer;

        [SerializeField]
        private Material _depthMaterial;

        [SerializeField]
        private Material _mapMaterial;

        private bool _debugMode = false;

        private const long _millisecs_per_yield = 50; // Yield every 50 milliseconds.

        /// <summary>
        /// ReduceUvSize runs only when _extendSampleTriangleSize is off, so at most one of the two
        /// uv-shrinking paths applies to a mesh.
        /// </summary>
        private bool _reduceUvSize = false;
        private bool _extendSampleTriangleSize = true;

        /// <summary>
        /// One mesh reused for every atlas mesh; CreateRenderMesh clears and refills it, which
        /// works because each RenderOneMap finishes before the next one is built.
        /// </summary>
        private Mesh _reusedRenderMesh;

        /// <summary>
        /// Scratch lists kept between CreateRenderMesh calls so large meshes do not allocate new
        /// lists each time.
        /// </summary>
        private List<Vector2> _create_uvs = new List<Vector2>();
        private List<Vector3> _create_verts = new List<Vector3>();
        private List<Vector2> _create_smaller_uvs = new List<Vector2>();
        private List<Vector3> _create_greater_verts = new List<Vector3>();
        private List<int> _create_indices = new List<int>();

        public float MaxCameraDistance => _maxCameraDistance;

        // process scan returns null if there is nothing to process / return
        // worldSpaceMeshes have vertices and normals in world space and will no longer be needed after call
        //scanInformationContainers contains matrixs and image-ids (which getImageFromIdFunc should understand)
        public async Task<GameObject> ProcessScan(
            List<Mesh> worldSpaceMeshes,
            List<ScanInformationContainer> scanInformationContainers,
            System.Func<int, Task<Texture2D>> getImageFromIdFunc,
            System.Action<int, Texture2D> releaseImageWithId,
            System.Action<float> onProgress)
        {
            Debug.Log("ProcessScan");

            // Bounds drive CheckVisible culling in RenderOneMap, and these same meshes are the
            // occluders drawn in every depth pass.
            foreach (Mesh m in worldSpaceMeshes)
            {
                m.RecalculateBounds();
                m.RecalculateNormals();
            }

            // split meshes as necessary to fit within the number of textures...assign textures to submeshes and update uvs.
            List<Mesh> mappedMeshes = await ScanUvMapping.AssignMapUvs(worldSpaceMeshes, _maxMapTextures, _mapTextureWidth,
                                                                        _pixelsPerMeter, (p =>
                                                                            {
                                                                                // UV packing reports 0..1 and takes the first
                                                                                // quarter of the overall progress range.
                                                                                onProgress.Invoke(p * 0.25f);
                                                                            }));
            Debug.Log("Mapped to " + mappedMeshes.Count +  " meshes");
            // An empty result, for example when _maxMapTextures is 0 and packing produces no mesh,
            // returns before any GameObject or GPU buffer is created.
            if (mappedMeshes.Count == 0)
            {
                return null;
            }

            GameObject collectedGo = new GameObject("scanGo");
            Transform collectedT = collectedGo.transform;

            // Buffers and materials are shared by every RenderOneMap call in the loop below and
            // released once after it.
            AllocBuffers();
            Debug.Log("AllocedBuffers");

            // Each atlas mesh gets an equal slice of the remaining 0.75; with 2 meshes, mesh 1 at
            // half done reports 0.25 + 0.75 * (0.5 + 0.5 * 0.5) = 0.8125.
            float progressFactor = 1.0f / Mathf.Max(1, mappedMeshes.Count);
            // for each of these meshes, render them in original position...save out the resulting textures...
            for (int i = 0; i < mappedMeshes.Count; i++)
            {
                Debug.Log("starting process mesh " + (i) + " of " + mappedMeshes.Count);

                Mesh drawMesh = mappedMeshes[i];
                Mesh renderMesh = drawMesh;
                // CreateRenderMesh also rewrites drawMesh's uvs in place, so the final object
                // samples a slightly shrunken uv triangle while the enlarged render mesh fills
                // texels around it.
                if (_extendSampleTriangleSize)
                {
                    CreateRenderMesh(ref drawMesh, ref _reusedRenderMesh);
                    renderMesh = _reusedRenderMesh;
                }

                float progress = progressFactor * i;
                Texture2D tex = await RenderOneMap(renderMesh, worldSpaceMeshes, scanInformationContainers, getImageFromIdFunc, releaseImageWithId, (p =>
                {
                    onProgress.Invoke(0.25f + 0.75f * (progress + (progressFactor * p)));
                }));

                Debug.Log("constructing object mesh " + i);

                // drawMesh, not the reused render mesh, goes on the child, because the render mesh
                // is refilled for the next atlas.
                GameObject meshGo = new GameObject("mappedMesh", typeof(MeshFilter), typeof(MeshRenderer));
                meshGo.GetComponent<MeshFilter>().mesh = drawMesh;

                // A copy of the template per atlas mesh, since each child needs its own texture;
                // the copy and texture are later destroyed by CleanupMeshesMaterialsAndTextures.
                Material mapMat = new Material(_finalModelMaterial);
                mapMat.mainTexture = tex;
                mapMat.SetTexture("_BaseMap", tex);

                // Runs after the map was rendered, so only the uvs used to display the texture
                // shrink, not the area that was rendered.
                if (_reduceUvSize && !_extendSampleTriangleSize)
                {
                    ReduceUvSize(ref drawMesh);
                }

                // in editor you'll need to use a material instance or will leek current painting
                meshGo.GetComponent<MeshRenderer>().material = mapMat;

                meshGo.transform.SetParent(collectedT, false);

                Debug.Log("completed mesh " + i + " of " + mappedMeshes.Count);
            }
            
            // Also destroys the reused render mesh, so the next ProcessScan starts by building a
            // new one.
            CleanupBuffers();
            return collectedGo;
        }

        // shrinks each uv triangle by moving every corner 10% towards the two other corners.
        private static void ReduceUvSize(ref Mesh m)
        {
            // Expects uvs in unshared triples, one per triangle, as AssignMapUvs produces them.
            List<Vector2> uvs = new List<Vector2>();
            m.GetUVs(0, uvs);

            List<Vector2> smaller_uvs = new List<Vector2>();
            // Each corner moves by 0.1 times the sum of its vectors to the other two corners; uvs
            // (0,0),(1,0),(0,1) become (0.1,0.1),(0.8,0.1),(0.1,0.8).
            for (int j = 0; j < uvs.Count; j += 3)
            {
                Vector2 uvCorner = uvs[j + 0];
                Vector2 uvAlongA = uvs[j + 1];
                Vector2 uvAlongB = uvs[j + 2];

                Vector2 uvAlong1 = uvAlongA - uvCorner;
                Vector2 uvAlong2 = uvAlongB - uvCorner;
                Vector2 uvBeside = uvAlongA - uvAlongB;

                Vector2 uvAlong2_negged = -uvAlong2;
                Vector2 uvBeside_negged = -uvBeside;
                Vector2 uvAlong1_negged = -uvAlong1;

                Vector2 cornerShift = uvAlong1 + uvAlong2;
                Vector2 alongAShift = uvAlong1_negged + uvBeside_negged;
                Vector2 alongBShift = uvBeside + uvAlong2_negged;

                float factor = 0.1f;

                uvCorner += factor * cornerShift;
                uvAlongA += factor * alongAShift;
                uvAlongB += factor * alongBShift;
                smaller_uvs.Add(uvCorner); smaller_uvs.Add(uvAlongA); smaller_uvs.Add(uvAlongB);
            }
            m.SetUVs(0, smaller_uvs);
        }

        // constructs meshes with uvs shifted, and specifically overlapping the origional...to fix errors at the edges
        private void CreateRenderMesh(ref Mesh drawMesh, ref Mesh renderMesh)
        {
            // The render mesh uses 32-bit indices so meshes with more than 65535 vertices fit.
            if (renderMesh == null)
            {
                renderMesh = new Mesh();
                renderMesh.indexFormat = IndexFormat.UInt32;
            }
            else
            {
                renderMesh.Clear();
            }

            List<Vector2> uvs = _create_uvs;
            List<Vector3> verts = _create_verts;

            List<Vector2> smaller_uvs = _create_smaller_uvs;
            List<Vector3> greater_verts = _create_greater_verts;

            List<int> indices = _create_indices;

            // drawMesh must have unshared vertices in triples with the uv right-angle corner
            // third, as AssignMapUvs lays them out; only submesh 0 is read.
            drawMesh.GetUVs(0, uvs);
            drawMesh.GetVertices(verts);
            drawMesh.GetIndices(indices, 0);

            // Only the two output lists are cleared here because the loop only appends to them.
            smaller_uvs.Clear();
            greater_verts.Clear();

            // iterate over in 3's calculate a new center, new larger triangle, and smaller uvs

            for (int j = 0; j < verts.Count; j += 3)
            {
                Vector3 corner = verts[j + 2];
                Vector2 cornerUv = uvs[j + 2];

                Vector3 alongA = verts[j + 0];
                Vector2 alongAUv = uvs[j + 0];

                Vector3 alongB = verts[j + 1];
                Vector2 alongBUv = uvs[j + 1];
                
                // original triangle
                Vector2 alongAUv_relative = alongAUv - cornerUv;
                Vector2 alongBUv_relative = alongBUv - cornerUv;

                Vector3 alongA_relative = alongA - corner;
                Vector3 alongB_relative = alongB - corner;

                float uvA_mag = alongAUv_relative.magnitude;
                float uvB_mag = alongBUv_relative.magnitude;

                // sA = 0.125 pulls the corner inward and sB ≈ 0.3016 pulls the far ends back, so
                // the shrunken uv triangle has legs of 1 - sA - sB ≈ 0.573 of the original in the
                // triangle's own edge coordinates.
                float s = .125f;
                float sA = s;
                float sB = 2.41242f * s;

                // In edge coordinates (a, b) the new uv corners sit at (0.125, 0.125), (0.698,
                // 0.125) and (0.125, 0.698).
                Vector2 newUvCorner = cornerUv + ((alongAUv_relative + alongBUv_relative) * sA);
                Vector2 newUvAlongA = cornerUv + alongAUv_relative * (1.0f - sB) + alongBUv_relative * (sA);
                Vector2 newUvAlongB = cornerUv + alongAUv_relative * (sA) + alongBUv_relative * (1.0f - sB);

                // new larger triangle
                float otherMult = (1.0f - sA - sB);
                // The uv magnitudes cancel in the ratios below, so the world multipliers are -sA /
                // otherMult ≈ -0.218 and (1 - sA) / otherMult ≈ 1.526.
                float otherAMult = otherMult * uvA_mag;
                float otherBMult = otherMult * uvB_mag;

                // These invert the uv shrink: coefficient x maps to (x - sA) / otherMult, so the
                // enlarged world triangle paired with the original uvs covers the same surface as
                // the original triangle paired with the shrunken uvs, plus a margin beyond its
                // edges.
                float defaultCornerAMult = -uvA_mag * sA / otherAMult;
                float cornerAMult = uvA_mag * (1.0f - sA) / otherAMult;
                float cornerBMult = defaultCornerAMult;

                float defaultCornerBMult = -uvB_mag * sA / otherBMult;
                float cornerABMult = defaultCornerBMult;
                float alongBMult = uvB_mag * (1.0f - sA) / otherBMult;

                Vector3 newCornerLargeV = corner + (defaultCornerAMult * alongA_relative) + (defaultCornerBMult * alongB_relative);
                Vector3 newAlongALargeV = corner + (cornerAMult * alongA_relative) + (cornerABMult * alongB_relative);
                Vector3 newAlongBLargeV = corner + (cornerBMult * alongA_relative) + (alongBMult * alongB_relative);

                // Appended as alongA, alongB, corner to keep the source order j+0, j+1, j+2 so the
                // copied indices still match.
                smaller_uvs.Add(newUvAlongA); smaller_uvs.Add(newUvAlongB); smaller_uvs.Add(newUvCorner);
                greater_verts.Add(newAlongALargeV); greater_verts.Add(newAlongBLargeV); greater_verts.Add(newCornerLargeV);
            }

            // The render mesh pairs enlarged positions with the original uvs and indices; the map
            // shader draws it over the full original uv triangle.
            renderMesh.SetVertices(greater_verts);
            renderMesh.SetUVs(0, uvs);
            renderMesh.SetIndices(indices, MeshTopology.Triangles, 0, true, 0);
            // Replacing drawMesh's uvs here is what makes the displayed mesh read only the inner
            // part of each rendered uv triangle.
            drawMesh.SetUVs(0, smaller_uvs);
        }

        // note this does not account for fill
        public float EstimateMaptextureUse(Mesh mesh)
        {
            // Turns the estimated fraction of one texture into a fraction of Max(1,
            // _maxMapTextures - 1) textures; an estimate of 2.0 with a cap of 5 gives 0.5.
            return ScanUvMapping.EstimateUvUse(mesh, _mapTextureWidth, _pixelsPerMeter) / Mathf.Max(1, _maxMapTextures - 1);
        }

        public void CleanupMeshesMaterialsAndTextures(GameObject go)
        {
            if (go != null)
            {
                // Destroys each child's shared mesh, then each material together with its main
                // texture, then the object itself.
                MeshFilter[] mfs = go.GetComponentsInChildren<MeshFilter>();
                foreach (MeshFilter mf in mfs)
                {
                    if (mf != null)
                    {
                        if (mf.sharedMesh != null)
                        {
                            DestroyImmediate(mf.sharedMesh);
                            mf.sharedMesh = null;
                        }
                    }
                }
                MeshRenderer[] mrs = go.GetComponentsInChildren<MeshRenderer>();
                foreach (MeshRenderer mr in mrs)
                {
                    if (mr != null)
                    {
                        if (mr.sharedMaterial != null)
                        {
                            Material m = mr.sharedMaterial;
                            // The texture is read before the material is destroyed because it is
                            // only reachable through the material.
                            Texture t = m.mainTexture;
                            if (t != null)
                            {
                                DestroyImmediate(t);
                            }
                            DestroyImmediate(m);
                            mr.sharedMaterial = null;
                        }
                    }
                }
                DestroyImmediate(go);
                go = null;
            }
        }

        /// <summary>
        /// Releases GPU buffers and materials if the component is destroyed while they are still
        /// allocated; CleanupBuffers' null checks make a repeat call do nothing.
        /// </summary>
        private void OnDestroy()
        {
            CleanupBuffers();
        }

        // render one map renders one mesh, the mesh must have uvs...
        private async Task<Texture2D> RenderOneMap(Mesh mapMesh,
            List<Mesh> depthMeshes,
            List<ScanInformationContainer> scanInformationContainers,
            System.Func<int, Task<Texture2D>> getImageFromIdFunc,
            System.Action<int, Texture2D> releaseImageWithId,
            System.Action<float> onProgress)
        {
            // Measures time since the last yield so long runs of scans hand control back to the
            // main loop about every 50 ms.
            Stopwatch timer = new Stopwatch();
            timer.Start();
            long last_millisecs = 0;

            // set the map buffer to active
            RenderTexture.active = _mapBuffer;
            Color c = _mapDefaultColor;
            c.a = 0; // so we know when we got fill
            // Cleared only once, so each scan draws over what earlier scans left in the map
            // buffer; how they combine is decided by the map shader.
            GL.Clear(true, true, c);

            // Property ids are looked up once per map rather than per scan.
            int depthTexId = Shader.PropertyToID("_DepthTex");
            int mainTexId = Shader.PropertyToID("_MainTex");
            // render the depth map...
            float progressFactor = 0.75f / Mathf.Max(1, scanInformationContainers.Count);
            // Scans share the first 0.75 of this map's progress; after the loop 0.9 is reported
            // before readback and 1.0 after it.
            for (int i = 0; i < scanInformationContainers.Count; i++)
            {
                ScanInformationContainer scanInfo = scanInformationContainers[i];
                // culling test one, is our map mesh visible from this container?...
                if (scanInfo.CheckVisible(mapMesh.bounds, MaxCameraDistance))
                {
                    // Yields are checked only for scans that pass the visibility test.
                    if (timer.ElapsedMilliseconds > last_millisecs + _millisecs_per_yield)
                    {
                        await Task.Yield();
                        last_millisecs = timer.ElapsedMilliseconds;
                    }
                    onProgress?.Invoke(progressFactor * i);

                    int containerId = scanInfo.GetContainerId();

                    // An image that comes back null skips both passes and is not released.
                    Texture2D image = await getImageFromIdFunc.Invoke(containerId);
                    if (image != null)
                    {
                        // Depth pass: all visible source meshes are drawn from this scan's camera
                        // so the map shader can compare against the depth buffer.
                        RenderTexture.active = _depthBuffer;
                        GL.Clear(true, true, Color.red);

                        // get the camera view and projection matrixs...from the scan position...
                        GL.PushMatrix();

                        GL.modelview = scanInfo.GetViewMatrix();
                        GL.LoadProjectionMatrix(scanInfo.GetProjectionMatrix());

                        // SetPass must come after the matrices are loaded and before DrawMeshNow
                        // so the draws use the depth material.
                        _depthMaterial.SetPass(0);

                        // Culling each source mesh separately keeps meshes out of range or out of
                        // view out of the depth buffer.
                        for (int j = 0; j < depthMeshes.Count; j++)
                        {
                            Mesh m = depthMeshes[j];
                            if (scanInfo.CheckVisible(m.bounds, MaxCameraDistance))
                            {
                                Graphics.DrawMeshNow(m, Matrix4x4.identity);
                            }
                        }
                        GL.PopMatrix();

                        // draw mesh into the map buffer
                        RenderTexture.active = _mapBuffer;
                        // The map material receives this scan's depth buffer and camera image,
                        // then the map mesh is drawn with the same camera matrices.
                        _mapMaterial.SetTexture(depthTexId, _depthBuffer);
                        _mapMaterial.SetTexture(mainTexId, image);

                        GL.PushMatrix();
                        GL.LoadIdentity();
                        GL.modelview = scanInfo.GetViewMatrix();

                        GL.LoadProjectionMatrix(scanInfo.GetProjectionMatrix());

                        _mapMaterial.SetPass(0);

                        // With the extend path on this is the enlarged render mesh from
                        // CreateRenderMesh.
                        Graphics.DrawMeshNow(mapMesh, Matrix4x4.identity);

                        GL.PopMatrix();

                        // clean up
                        releaseImageWithId?.Invoke(containerId, image);

                    }
                }
            }
            onProgress?.Invoke(0.9f);
            await Task.Yield();

            // construct the Texture2D
            Texture2D finalTex = new Texture2D(_mapTextureWidth, _mapTextureWidth, TextureFormat.RGB24, false);
            // ReadPixels copies from the active render texture, so the map buffer is made active
            // again here; RGB24 drops the alpha used to mark filled texels.
            RenderTexture.active = _mapBuffer;
            finalTex.ReadPixels(new Rect(0, 0, _mapTextureWidth, _mapTextureWidth), 0, 0, false);
            finalTex.Apply();
            onProgress?.Invoke(1.0f);


            timer.Stop();
            return finalTex;
        }

        private void AllocBuffers()
        {
            // create a buffer that we will use for the depth maps...
            _depthBuffer = new RenderTexture(_scanImageWidth, _scanImageWidth, 24, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
            // Point filtering avoids blending depth values between neighbouring texels.
            _depthBuffer.filterMode = FilterMode.Point;
            _depthBuffer.autoGenerateMips = false;
            _depthBuffer.MarkRestoreExpected();

            // create a buffer as RGBA...use it in our combine role.
            _mapBuffer = new RenderTexture(_mapTextureWidth, _mapTextureWidth, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // RFloat holds one float per texel for the depth pass, while the ARGB32 map buffer
            // keeps the alpha fill marker.
            _mapBuffer.filterMode = FilterMode.Bilinear;
            _mapBuffer.autoGenerateMips = false;
            _mapBuffer.MarkRestoreExpected();

            // New material instances per ProcessScan, so setting textures on them does not touch
            // shared material assets.
            _depthMaterial = new Material(_depthShader);
            _mapMaterial = new Material(_mapShader);

            // Set once here because the value does not change between scans.
            int maxCameraDistId = Shader.PropertyToID("_MaxCameraDistance");
            _mapMaterial.SetFloat(maxCameraDistId, _maxCameraDistance);
        }

        private void CleanupBuffers()
        {
            // Each resource is nulled after Destroy, so this can run both at the end of
            // ProcessScan and again in OnDestroy.
            if (_reusedRenderMesh != null)
            {
                Destroy(_reusedRenderMesh);
                _reusedRenderMesh = null;
            }
            if (_mapBuffer != null)
            {
                Destroy(_mapBuffer);
                _mapBuffer = null;
            }
            if (_depthBuffer != null)
            {
                Destroy(_depthBuffer);
                _depthBuffer = null;
            }
            if (_mapMaterial != null)
            {
                Destroy(_mapMaterial);
                _mapMaterial = null;
            }
            if (_depthMaterial != null)
            {
                Destroy(_depthMaterial);
                _depthMaterial = null;
            }
        }

        public void CalculateMaxNumberOfMapTextures(bool accountForMipMaps = false)
        {
            if (!_useDynamicNumberOfMapTextures)
            {
                Debug.Log($"Using pre-defined max number of map textures. Max set to {_maxMapTextures}");
                return;
            }

            Debug.Log("Using dynamic max number of map textures.");

            // Bytes and megabytes use the decimal factor 1e-6.
            const float bytesToMBFactor = 1e-06f;
            var availableMemoryInMB = MemoryManager.AvailableForAllocation() * bytesToMBFactor;
            // Calculate how many MB each map texture uses
            var mapTextureSizeInMB = _mapTextureWidth * _mapTextureWidth * 4 * bytesToMBFactor;
            // Each texture costs width * width * 4 bytes; 1024 gives about 4.19 MB, or about 5.58
            // MB with the 1.33 mipmap factor.
            if (accountForMipMaps)
            {
                mapTextureSizeInMB *= 1.33f; // Mipmaps could be taking 33% more memory
            }

            try
            {
                // With 2000 MB available and 1024-pixel textures: 2000 / 4.19 ≈ 477, times 0.06 ≈
                // 28.6, floored to 28; a result below 1 floors to 0 and ProcessScan then returns
                // null.
                var calculatedMax = availableMemoryInMB / mapTextureSizeInMB;
                calculatedMax *= 0.06f; // Only use a small share of the available memory for map textures.
                _maxMapTextures = Mathf.FloorToInt(calculatedMax);
                Debug.Log($"Calculated max number of map textures to be {_maxMapTextures}");
            }
            catch (System.Exception exception)
            {
                Debug.Log($"Could not calculate max number of map textures. Exception: {exception}");
            }
        }
    }
} // namespace Modules.TextureScanSystem
