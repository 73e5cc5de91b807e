/*
 * Produces a JPEG thumbnail and panorama bytes of the current scene by spawning short-lived camera
 * clones. TakeThumbnail and TakePanorama pick a camera position in the same order: a dedicated
 * spawn point, then the room spawn point lifted to a fixed height, then the world origin at that
 * height. The thumbnail camera renders once into a temporary render texture whose pixels are read
 * back and encoded, after which the camera, buffer and texture are destroyed. The panorama clone's
 * capture component returns the bytes, which stay available through PanoThumbnailImage. In the
 * editor with debug enabled, a key press retakes the thumbnail and keeps a decoded copy for
 * inspection.
 */
using System.Collections;
using Synergy.Common.Multiplayer;
using UnityEngine;

/// <summary>
/// Class to handle spawning the VR specific panorama camera
/// </summary>
public class SpawnVRPanorama : MonoBehaviour
{
    [Header("Camera References")]
    public GameObject _VRPanoramaCamera;
    public GameObject _thumbnailCamera;

    [Header("Regular Thumbnail Settings (Only for non-panorama)")]
    [SerializeField]
    private int _thumbnailWidth = 640;

    [SerializeField]
    private int _thumbnailHeight = 360;

    [Header("Debug")]
    [SerializeField] private bool _activateDebug = false;

    // Keyboard key to capture a thumbnail to evaluate thumbnail texture
    [SerializeField] KeyCode _takeDebugThumbnailKey = KeyCode.F6;
    /// <summary>
    /// Serialized so the decoded debug thumbnail can be viewed in the Inspector; replaced on each
    /// debug capture and destroyed in OnDestroy.
    /// </summary>
    [SerializeField] Texture2D _thumbnailVisualization;

    Coroutine _takeThumbnailDebugCoroutine = null;

    GameObject _thumbnailCameraClone;
    GameObject _panoramaCameraClone;

    Texture2D _panotexture;

    /// <summary>
    /// Replaces the y of fallback spawn positions, so cameras sit 1.5 units up.
    /// </summary>
    float _defualtHeight = 1.5f;
    Vector3 _defualtPosition;

    byte[] _thumbnailImage;
    byte[] _panoThumbnailImage;

    /// <summary>
    /// Debug is active only when the flag is set and the app runs in the editor; builds ignore the
    /// flag.
    /// </summary>
    private bool ActivateDebug => _activateDebug && Application.isEditor;

    public byte[] PanoThumbnailImage => _panoThumbnailImage;

    void Update()
    {
        if (!ActivateDebug)
        {
            return;
        }

        if (Input.GetKeyDown(_takeDebugThumbnailKey))
        {
            // Stops any earlier debug coroutine before starting another, so only one is tracked at
            // a time.
            if (_takeThumbnailDebugCoroutine != null)
            {
                StopCoroutine(_takeThumbnailDebugCoroutine);
                _takeThumbnailDebugCoroutine = null;
            }
            _takeThumbnailDebugCoroutine = StartCoroutine(TakeThumbnailDebugMethod());
        }
    }

    /// <summary>
    /// For testing purposes only
    /// </summary>
    private IEnumerator TakeThumbnailDebugMethod()
    {
        TakeThumbnail();
        yield return null;
    }

    /// <summary>
    /// Function to capture a thumbnail image by rendering through the thumbnailCamera onto a renderTexture, which is then encoded into an byte array
    /// </summary>
    public byte[] TakeThumbnail()
    {
        _thumbnailCameraClone = null;
        ThumbnailSpawnPoint thumbnailSpawnpoint = FindObjectOfType<ThumbnailSpawnPoint>();

        if (thumbnailSpawnpoint != null)
        {
            _thumbnailCameraClone = Instantiate(_thumbnailCamera, thumbnailSpawnpoint.transform);
            // Parenting to the spawn point gives the camera its position and rotation before it is
            // aimed at the look-at point.
            _thumbnailCameraClone.transform.LookAt(thumbnailSpawnpoint._spawnLookAtPoint);

        }

        if(_thumbnailCameraClone == null)
        {
            RoomSpawnPoints roomSpawnpoints = FindObjectOfType<RoomSpawnPoints>();
            if (roomSpawnpoints != null)
            {
                _defualtPosition = roomSpawnpoints.transform.position;
                // Example: a room spawn at (4, 0, -2) places the camera at (4, 1.5, -2), facing
                // the spawn's rotation.
                _defualtPosition.y = _defualtHeight;
                _thumbnailCameraClone = Instantiate(_thumbnailCamera, _defualtPosition, roomSpawnpoints.transform.rotation);
                _thumbnailCameraClone.transform.LookAt(roomSpawnpoints._spawnLookAtPoint);

            }
        }

        if(_thumbnailCameraClone == null)
        {
            _defualtPosition = Vector3.zero;
            _defualtPosition.y = _defualtHeight;
            _thumbnailCameraClone = Instantiate(_thumbnailCamera, _defualtPosition, Quaternion.identity);
        }

        // 16-bit depth buffer; the size comes from the serialized width and height.
        RenderTexture renderTexture = new RenderTexture(_thumbnailWidth, _thumbnailHeight, 16);
        Camera cameraThumbnail = _thumbnailCameraClone.GetComponent<Camera>();
        cameraThumbnail.targetTexture = renderTexture;
        // ReadPixels reads from the active render texture, so it must be set before reading and
        // reset to null afterwards.
        RenderTexture.active = renderTexture;
        cameraThumbnail.Render();
        Texture2D buffer = new Texture2D(renderTexture.width, renderTexture.height);
        buffer.ReadPixels(new Rect(0, 0, buffer.width, buffer.height), 0, 0);
        RenderTexture.active = null;
        // EncodeToJPG with no argument uses the default quality.
        _thumbnailImage = buffer.EncodeToJPG();

        if (ActivateDebug)
        {
            if (_thumbnailVisualization != null)
            {
                // Destroys the previous debug texture so each capture does not leave an extra
                // texture behind.
                Destroy(_thumbnailVisualization);
            }
            _thumbnailVisualization = new Texture2D(renderTexture.width, renderTexture.height);
            _thumbnailVisualization.LoadImage(_thumbnailImage);
        }

        Debug.Log("Thumbnail Image taken");
        // All temporary objects are destroyed here; only the encoded bytes survive in
        // _thumbnailImage.
        Destroy(_thumbnailCameraClone);
        Destroy(buffer);
        renderTexture.Release();
        Destroy(renderTexture);

        return _thumbnailImage;
    }

    public void TakePanorama(System.Action callback = null)
    {
        _panoramaCameraClone = null;

        PanoramaSpawnpoint panoramaSpawnPoint = FindObjectOfType<PanoramaSpawnpoint>();

        if (panoramaSpawnPoint != null)
        {
            //Note that this spawning method is not ideal for creating panoramas. It is prefered to NOT use this method when an async callback is done after panorama creation
            _panoramaCameraClone = Instantiate(_VRPanoramaCamera, panoramaSpawnPoint.transform);

        }

        if(_panoramaCameraClone == null)
        {
            RoomSpawnPoints roomSpawnpoints = FindObjectOfType<RoomSpawnPoints>();
            if (roomSpawnpoints != null)
            {
                _defualtPosition = roomSpawnpoints.transform.position;
                _defualtPosition.y = _defualtHeight;
                _panoramaCameraClone = Instantiate(_VRPanoramaCamera, _defualtPosition, roomSpawnpoints.transform.rotation);
            }
        }

        if(_panoramaCameraClone == null)
        {
            _defualtPosition = Vector3.zero;
            _defualtPosition.y = _defualtHeight;
            _panoramaCameraClone = Instantiate(_VRPanoramaCamera, _defualtPosition, Quaternion.identity);
        }

        // Capture returns synchronously, so the clone can be destroyed and the callback run right
        // after.
        var bytes = _panoramaCameraClone.GetComponent<MILAREXPanoramaCapture>().Capture();

        _panoThumbnailImage = bytes;

        Destroy(_panoramaCameraClone);

        callback?.Invoke();
    }

    void OnDestroy()
    {
        if (_thumbnailVisualization != null)
        {
            Destroy(_thumbnailVisualization);
        }
    }
}
