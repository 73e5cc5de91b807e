/*
 * Runs one texture-scan session. While a scan runs it tracks which generated mesh pieces the
 * captured images can see, estimates the map texture each piece would need, and stops once that
 * estimate or the image count reaches its cap. The mesh-manager and image-manager callbacks, wired
 * in Awake, both feed TryToAddTouchedMesh and UpdateLimits, which share the _meshesTouchedByImages
 * dictionary. StartTextureScanAcquisition awaits mesh generation and then runs the TakePhoto
 * coroutine. StopTextureScanAcquisition copies the touched meshes into _sourceMeshes.
 * ProcessCapturedScanData stops acquisition, passes those meshes and all images to
 * ScanProcessor.ProcessScan, and then clears the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Utilities;
using Random = UnityEngine.Random;

namespace Modules.TextureScanSystem
{
    /// <summary>
    /// Needs a ScanProcessor on the same GameObject; Awake fetches it, and it supplies the camera
    /// distance limit, the texture-use estimates and the final processing.
    /// </summary>
    [RequireComponent(typeof(ScanProcessor))]
    public class TextureScanManager : MonoBehaviour
    {
        /// <summary>
        /// Raised by UpdateLimits after every recalculation, carrying ProgressTowardsLimits capped
        /// at 1.
        /// </summary>
        public event Action<float> OnScanProgress;

        /// <summary>
        /// Seconds TakePhoto waits before each photo, including the first one.
        /// </summary>
        [Header("Settings")] [SerializeField] private float _timeBetweenImages = 2f;

        /// <summary>
        /// Image cap: TakePhoto stops once this many containers are stored, and UpdateLimits
        /// measures the image count as a fraction of it.
        /// </summary>
        [SerializeField] private int _maxImageCount = 200;

        [SerializeField] private int _minTriangleCountInMesh = 10;

        /// <summary>
        /// Wire colour written to the material's _WireColor for a piece that no captured image sees
        /// after an update.
        /// </summary>
        [SerializeField] private Color _untexturedColor = Color.gray;

        /// <summary>
        /// Wire colour for pieces that at least one image sees.
        /// </summary>
        [SerializeField] private Color _texturedColor = Color.yellow;

        [Header("References")] [SerializeField]
        private BaseMeshManager _meshManager;

        [SerializeField] private BaseImageManager _imageManager;

        private ScanProcessor _scanProcessor;
        private ScanInformationManager _scanInformationManager;

        /// <summary>
        /// Estimated map-texture use for each piece that at least one image sees. UpdateLimits sums
        /// the values as the texture side of the limit, and the keys become _sourceMeshes when
        /// acquisition stops.
        /// </summary>
        private Dictionary<MeshFilter, float> _meshesTouchedByImages = new();
        /// <summary>
        /// Shared meshes copied by StopTextureScanAcquisition; this list is the mesh input
        /// ProcessScan receives.
        /// </summary>
        private List<Mesh> _sourceMeshes = new List<Mesh>();

        /// <summary>
        /// Set by ProcessCapturedScanData and reset by ClearScanData, so a second call made while
        /// processing is awaited returns null.
        /// </summary>
        private bool _isProcessing;
        private Coroutine _takePhotoRoutine;

        /// <summary>
        /// Gates the mesh callbacks and both Start and Stop. StopTextureScanAcquisition returns
        /// early when this is clear, so repeated stops do nothing.
        /// </summary>
        private bool _textureScanRunning;

        /// <summary>
        /// The larger of the summed map usage and imageCount / _maxImageCount, capped at 1.
        /// </summary>
        [HideInInspector] public float ProgressTowardsLimits;
        [HideInInspector] public bool LimitsReached;

        // Cached collections to avoid allocations
        private List<Vector3> _reusedVerts = new List<Vector3>();
        private List<int> _reusedIndices = new List<int>();

        private void Awake()
        {
            InitializeReferences();
            AssignMeshManagerActions();
            AssignImageManagerActions();
        }

        private void InitializeReferences()
        {
            _scanProcessor = GetComponent<ScanProcessor>();
            _scanInformationManager = ScanInformationManager.Instance;
        }

        private void AssignMeshManagerActions()
        {
            if (_meshManager == null)
            {
                Debug.LogError("MeshManager instance is null!");
                return;
            }

            // Plain assignment rather than +=, so these handlers replace any earlier ones on the
            // mesh manager.
            _meshManager.MeshAdded = OnMeshManagerMeshesAdded;
            _meshManager.MeshUpdated = OnMeshManagerMeshesUpdated;
            _meshManager.MeshRemoved = OnMeshManagerMeshesRemoved;
        }

        /// <summary>
        /// A piece that arrives outside a running scan is ignored and never enters the touched set.
        /// </summary>
        private void OnMeshManagerMeshesAdded(MeshFilter meshFilter)
        {
            if (!(_textureScanRunning))
            {
                Debug.Log("Skipping add to mesh, because not scanning ");
                return;
            }

            UpdateMeshVisibilityAgainstImages(meshFilter);
        }

        private void OnMeshManagerMeshesUpdated(MeshFilter meshFilter)
        {
            if (!(_textureScanRunning))
            {
                Debug.Log("Skipping update to mesh, because not scanning ");
                return;
            }


            UpdateMeshVisibilityAgainstImages(meshFilter);
        }

        private void OnMeshManagerMeshesRemoved(MeshFilter meshFilter)
        {
            if (!(_textureScanRunning))
            {
                Debug.Log("Mesh removed af texture scan stopped ");
                return;
            }


            // Dropping the entry lowers the summed map usage, so progress can go down.
            _meshesTouchedByImages.Remove(meshFilter);
            UpdateLimits();
        }

        private void AssignImageManagerActions()
        {
            if (_imageManager == null)
            {
                Debug.LogError("ImageManager instance is null!");
                return;
            }

            // Not gated on _textureScanRunning, so an image that arrives after a stop still marks
            // meshes and recomputes the limits.
            _imageManager.NewImageCaptured = OnImageCaptured;
        }

        private void OnImageCaptured(ScanInformationContainer scanInformationContainer)
        {
            UpdateImageVisibilityAgainstMeshes(scanInformationContainer);
            UpdateLimits();
        }

        /// <summary>
        /// Only the new image is tested here. Each piece is checked against every earlier image
        /// when it is added or updated.
        /// </summary>
        private void UpdateImageVisibilityAgainstMeshes(ScanInformationContainer scanInformationContainer)
        {
            float maxCameraDistance = _scanProcessor.MaxCameraDistance;
            IEnumerable<MeshFilter> meshes = _meshManager.GetGeneratedMeshes();
            foreach (MeshFilter meshFilter in meshes)
            {
                Bounds meshBounds = GetWorldMeshBounds(meshFilter);

                if (scanInformationContainer.CheckVisible(meshBounds, maxCameraDistance))
                {
                    // The colour is set before the limit check, so a piece rejected for reaching
                    // the limit stays coloured as textured.
                    MarkVisible(meshFilter, _texturedColor);

                    if (!TryToAddTouchedMesh(meshFilter))
                    {
                        // Skips the remaining meshes once the limit is hit or an estimate fails.
                        return;
                    }
                }
            }
        }

        private Bounds GetWorldMeshBounds(MeshFilter meshFilter)
        {
            // Fallback is a zero-size box centred at (10000, 10000, 10000), returned when there is
            // no mesh or no renderer.
            Bounds bounds = new Bounds(Vector3.one * 10000, Vector3.zero);
            if (meshFilter != null && meshFilter.sharedMesh != null)
            {
                MeshRenderer meshRenderer = meshFilter.GetComponent<MeshRenderer>();
                if (meshRenderer != null)
                {
                    // Renderer bounds are already in world space, unlike sharedMesh.bounds, which
                    // are local.
                    return meshRenderer.bounds;
                }
            }

            return bounds;
        }

        private void MarkVisible(MeshFilter meshFilter, Color col)
        {
            MeshRenderer meshRenderer = meshFilter.GetComponent<MeshRenderer>();
            if (meshRenderer != null)
            {
                // Accessing .material gives the renderer its own material instance, so only this
                // piece changes colour.
                meshRenderer.material.SetColor("_WireColor", col);
            }
        }

        // return bool indicating whether we should continue looping
        private bool TryToAddTouchedMesh(MeshFilter meshFilter)
        {
            // If the estimate fails, the piece stays out of the touched set and the caller is told
            // to stop looping.
            float map_pix_used = 0;
            try
            {
                map_pix_used = _scanProcessor.EstimateMaptextureUse(meshFilter.sharedMesh);
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to estimate map texture size " + e);
                return false;
            }

            // The indexer overwrites an earlier estimate when an updated piece is seen again, so
            // no piece is counted twice.
            _meshesTouchedByImages[meshFilter] = map_pix_used;

            UpdateLimits();
            // UpdateLimits has already called StopTextureScanAcquisition, which copied this piece
            // into _sourceMeshes. Both removals undo that, so the piece that crossed the limit is
            // left out of processing.
            if (LimitsReached)
            {
                _meshesTouchedByImages.Remove(meshFilter);
                _sourceMeshes.Remove(meshFilter.sharedMesh);
                return false;
            }

            MarkVisible(meshFilter, _texturedColor);
            return true;
        }

        private void UpdateLimits()
        {
            float map_usage = CalculateBitmapAllocation();

            int numImages = _scanInformationManager.GetScanInformationContainerCount();
            // Example: 50 images with a cap of 200 give 0.25; with a map usage of 0.4, progress is
            // 0.4.
            float count_used = (float)numImages / (float)_maxImageCount;

            ProgressTowardsLimits = Mathf.Max(map_usage, count_used);

            if (ProgressTowardsLimits >= 1f)
            {
                ProgressTowardsLimits = 1f;
                LimitsReached = true;

                // After the first call, later calls return early inside
                // StopTextureScanAcquisition.
                StopTextureScanAcquisition();
            }

            OnScanProgress?.Invoke(ProgressTowardsLimits);
        }

        private float CalculateBitmapAllocation()
        {
            float map_usage = 0;

            foreach (float meshMapUsage in _meshesTouchedByImages.Values)
            {
                map_usage += meshMapUsage;
            }

            return map_usage;
        }

        public async Task StartTextureScanAcquisition()
        {

            if (_textureScanRunning)
            {
                Debug.LogError("Cannot start texture scan. Another scan in progress");
                return;
            }


            _textureScanRunning = true;

            // Resets the usage and limit state before the new session begins counting.
            _meshesTouchedByImages.Clear();

            _scanProcessor.CalculateMaxNumberOfMapTextures(false);
            ProgressTowardsLimits = 0;
            LimitsReached = false;


            _scanInformationManager.Init();
            _imageManager.ForceResetIsCapturingFlag();
            await _meshManager.StartMeshGeneration();

            // StopTextureScanAcquisition may run while mesh generation is starting; in that case
            // no photo routine is started.
            if (!_textureScanRunning)
            {
                return;
            }
            
            // Stops any leftover routine so that only one TakePhoto runs at a time.
            if (_takePhotoRoutine != null)
            {
                StopCoroutine(_takePhotoRoutine);
                _takePhotoRoutine = null;
            }

            _takePhotoRoutine = StartCoroutine(TakePhoto());

        }

        private System.Collections.IEnumerator TakePhoto()
        {
            yield return StartCoroutine(_imageManager.PrepareToTakePhotos());
            // PrepareToTakePhotos can leave the state in transition. None means preparation
            // failed, and then no photo is taken and the scan stops.
            while (_imageManager.State != BaseImageManager.PhotoTakerState.ReadyToTakePhoto &&
                   _imageManager.State != BaseImageManager.PhotoTakerState.None)
            {
                yield return null;
            }

            if (_imageManager.State == BaseImageManager.PhotoTakerState.ReadyToTakePhoto)
            {
                Debug.Log(_imageManager.name + " is ready to take photo.");

                // The loop ends only when the stored container count reaches the cap; each pass
                // waits the interval and then requests a photo.
                while (_scanInformationManager.GetScanInformationContainerCount() < _maxImageCount)
                {
                    yield return new WaitForSeconds(_timeBetweenImages);
                    _imageManager.TakePhoto();
                }
            }

            // Cleared before the stop call, so StopTextureScanAcquisition doesn't call
            // StopCoroutine on the routine that is running this code.
            _takePhotoRoutine = null;
            StopTextureScanAcquisition();
        }

        public void StopTextureScanAcquisition()
        {
            if (!_textureScanRunning)
            {
                return;
            }

            // Cleared first, so the mesh callbacks ignore later changes and any repeat call
            // returns early.
            _textureScanRunning = false;

            ClearSourceMeshes();

            Debug.Log("cloning " +_meshesTouchedByImages.Count +" meshes");

            foreach (KeyValuePair<MeshFilter, float> kvp in _meshesTouchedByImages)
            {
                MeshFilter meshFilter = kvp.Key;
                // A destroyed filter compares equal to null in Unity, so pieces destroyed since
                // they were touched are skipped with a warning.
                if (meshFilter != null && meshFilter.sharedMesh != null)
                {
                    _sourceMeshes.Add(meshFilter.sharedMesh); // Original mesh is used as the source
                }
                else
                {
                    Debug.LogWarning("Disappeared meshfilter ");
                }
            }

            _meshManager.StopMeshGeneration();

            if (_takePhotoRoutine != null)
            {
                StopCoroutine(_takePhotoRoutine);
                _takePhotoRoutine = null;
            }

            _imageManager.StopPhotoCapture();
        }

        private void ClearSourceMeshes()
        {
            _sourceMeshes.Clear();
        }
        /// <summary>
        /// Builds a new Mesh from the source's positions and submesh 0 indices as triangles,
        /// reusing the cached lists; no other vertex data is copied.
        /// </summary>
        private Mesh CloneMesh(Mesh mesh)
        {
            if (mesh == null)
            {
                Debug.Log("Disappeared mesh");
                return null;
            }


            Mesh clonedMesh = new Mesh();
            
            mesh.GetVertices(_reusedVerts);

            // A mesh with no vertices is only logged; an empty clone is still returned.
            if (_reusedVerts.Count == 0)
            {
                Debug.Log("Mesh with zero verts");
            }

            clonedMesh.SetVertices(_reusedVerts);
            mesh.GetIndices(_reusedIndices, 0);
            clonedMesh.SetIndices(_reusedIndices, MeshTopology.Triangles, 0);

            return clonedMesh;
        }

        public async Task<GameObject> ProcessCapturedScanData(Action<float> progress)
        {
            if (_isProcessing)
            {
                Debug.LogError("Unable to texture mesh. There is already an active processing session.");
                return null;
            }
            
            Debug.Log("ProcessCapturedScanData");
            // Stopping first fills _sourceMeshes from the touched set; a scan still running at
            // this point would otherwise leave nothing to process.
            StopTextureScanAcquisition();

            _isProcessing = true;

            GameObject result = await ProcessMeshesAndTextures(progress);
            // Runs even when processing returned null, resetting _isProcessing and the generated
            // meshes for the next session.
            ClearScanData();

            return result;
        }

        private async Task<GameObject> ProcessMeshesAndTextures(Action<float> progress)
        {
            Debug.Log("ProcessMeshesAndTextures");
            List<ScanInformationContainer> scanContainers = _scanInformationManager.GetScanInformationContainers();
            Debug.Log("Found " + _sourceMeshes.Count +" source meshes");

            // With no source meshes nothing is processed, and null is returned after the error
            // log.
            if (_sourceMeshes.Count > 0)
            {
              
                if (_scanProcessor == null)
                {
                    Debug.LogError("Could not find ScanProcessor on the TextureManager GameObject");
                    return null;
                }

                try
                {
                    Debug.Log($"Collected a total of {scanContainers.Count} ScanContainers.");

                    foreach (ScanInformationContainer scanInformationContainer in scanContainers)
                    {
                        Debug.Log($"ScanContainer ID: {scanInformationContainer.GetContainerId()}. \n");
                    }

                    // ScanProcessor gets loader and releaser callbacks, so it reads images from
                    // disk by id and destroys them through this class.
                    return await _scanProcessor.ProcessScan(
                        _sourceMeshes,
                        scanContainers,
                        GetTextureById,
                        ReleaseTextureById,
                        progress);

                }
                catch (Exception e)
                {
                    Debug.LogError("failed to process scan: " + e);
                    return null;
                }
            }

            Debug.LogError("No meshes found to process");

            return null;
        }

        /// <summary>
        /// Declared async but awaits nothing, so it completes synchronously. When a load fails, any
        /// texture it still produced is destroyed and null is returned.
        /// </summary>
        private async Task<Texture2D> GetTextureById(int id)
        {
            if (_imageManager.LoadImageFromDisk(id, out Texture2D tex))
            {
                tex.wrapMode = TextureWrapMode.Clamp;
            }
            else if (tex != null)
            {
                Destroy(tex);
                tex = null;
            }

            return tex;
        }

        private void ReleaseTextureById(int id, Texture2D tex)
        {
            Destroy(tex);
        }

        public void CleanupAfterScan(GameObject scanParent)
        {
            if (scanParent != null)
            {
                ModelViewerUtility.DestroyModelObject(ref scanParent, true);
            }

            ClearScanData();
        }

        private void ClearScanData()
        {
            Debug.Log("ClearScanData called");
            if (_textureScanRunning)
            {
                StopTextureScanAcquisition();
            }

            _meshManager.ClearGeneratedMeshes();
            ClearSourceMeshes();
            _imageManager.CreateCapturedImagesDirectory();
            _isProcessing = false;
        }

        private void UpdateMeshVisibilityAgainstImages(MeshFilter meshFilter)
        {
            if(meshFilter == null)
            {
                Debug.LogError("Trying to update mesh visibility on NULL MeshFilter"); 
                return;
            }

            // A filter whose mesh is gone stops counting toward texture usage.
            if (meshFilter.sharedMesh == null)
            {
                _meshesTouchedByImages.Remove(meshFilter); // Remove it from the list of touched mesh
                UpdateLimits();
                Debug.Log("Trying to update mesh visibility with NULL SharedMesh");
                return;
            }

            // Bounds are recalculated from the current mesh data before the renderer bounds are
            // read.
            meshFilter.sharedMesh.RecalculateBounds();
            Bounds worldMeshBounds = GetWorldMeshBounds(meshFilter);
            
            
            List<ScanInformationContainer> scanContainers = _scanInformationManager.GetScanInformationContainers();          
            float maxCameraDistance = _scanProcessor.MaxCameraDistance;

            int num_images = scanContainers.Count;
            // The first image that sees the piece is enough; the piece is added or its estimate
            // refreshed, and the method returns.
            for (int j = 0; j < num_images; j++)
            {
                if (scanContainers[j].CheckVisible(worldMeshBounds, maxCameraDistance))
                {
                    TryToAddTouchedMesh(meshFilter);
                    return;
                }
            }

            // No image sees the updated piece, so its usage is dropped and it is shown as
            // untextured.
            _meshesTouchedByImages.Remove(meshFilter);
            MarkVisible(meshFilter, _untexturedColor);

            UpdateLimits();
        }
    }
}
