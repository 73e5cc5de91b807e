/*
 * Captures photos, encodes them, stores them in a per-app folder and reads them back as textures.
 * CreateCapturedImagesDirectory must run before any save, since it resolves the folder path and
 * empties or creates the folder; SaveConvertedImage does not resolve the path itself. Subclasses
 * implement the capture cycle through PrepareToTakePhotos, TakePhoto and StopPhotoCapture, and
 * OnDestroy stops capture. Saving and loading both build file names from _imageFormat and an
 * integer identifier, so a saved image is found again only while the format is unchanged.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using BelvoTo.Utilities;
using Debug = UnityEngine.Debug;

namespace Modules.TextureScanSystem
{
    public abstract class BaseImageManager : MonoBehaviour
    {
        public enum PhotoTakerState
        {
            None,
            Stopped,
            Stopping,
            CreatingCapture,
            StartingPhotoMode,
            ReadyToTakePhoto
        }

        public enum ImageFormat
        {
            JPG,
            PNG,
            EXR,
            TGA,
            RAW
        }

        [Header("Saved image properties")]
        [SerializeField] protected string _imageSaveSubfolder = "CapturedImages";
        [SerializeField] protected TextureFormat _rawTextureFormat = TextureFormat.RGB24;
        [SerializeField] protected Vector2Int _imageDimensions = new Vector2Int(1024, 1024);

        protected ScanInformationManager _scanInformationManager;
        protected Stopwatch _stopwatch = new Stopwatch();
        protected ImageFormat _imageFormat;
        protected PhotoTakerState _state;
        protected bool _isCapturingPhoto;

        public Action<ScanInformationContainer> NewImageCaptured;

        protected string _absoluteImagePath = "";

        protected bool IsReadyToCapturePhoto => _state == PhotoTakerState.ReadyToTakePhoto;

        public PhotoTakerState State
        {
            get => _state;
            private set => _state = value;
        }

        protected virtual void Start()
        {
            // A manager that is already assigned is kept, and the singleton instance is used only
            // when none is set.
            if (_scanInformationManager == null)
            {
                _scanInformationManager = MonoSingleton<ScanInformationManager>.Instance;
            }
        }

        protected virtual void OnDestroy()
        {
            StopPhotoCapture();
        }

        public abstract IEnumerator PrepareToTakePhotos();

        public abstract void TakePhoto();

        public abstract void StopPhotoCapture();

        public void CreateCapturedImagesDirectory()
        {
            GenerateAbsoluteImagePath();

            // Existing files are deleted so the folder starts with no files in it; subdirectories
            // are left in place.
            if (Directory.Exists(_absoluteImagePath))
            {
                foreach (var file in Directory.GetFiles(_absoluteImagePath))
                {
                    new FileInfo(file).Delete();
                }
            }

            // Creates the folder when it is missing and does nothing when it already exists.
            Directory.CreateDirectory(_absoluteImagePath);
        }

        private void GenerateAbsoluteImagePath()
        {
            // An empty string marks the path as unresolved; once it is set, it is kept for the
            // lifetime of the component.
            if (_absoluteImagePath == "")
            {
                _absoluteImagePath = Application.persistentDataPath + "/" + _imageSaveSubfolder;
            }
        }

        /// <summary>
        /// Load a texture stored on disk.
        /// Takes as input the ID of a texture, and returns a Texture when loading was successful or false when not.
        /// </summary>
        /// <param name="imageIdentifier"></param>
        /// <param name="loadedTexture"></param>
        /// <returns>Boolean value indicating whether the loading was successful or not</returns>
        public bool LoadImageFromDisk(int imageIdentifier, out Texture2D loadedTexture)
        {
            GenerateAbsoluteImagePath();

            // The path follows the save pattern format_identifier.extension. For example, PNG with
            // identifier 3 and the default subfolder gives
            // persistentDataPath/CapturedImages/PNG_3.png.
            var filePath = $"{_absoluteImagePath}/{_imageFormat}_{imageIdentifier}.{_imageFormat.ToString().ToLower()}";
            byte[] loadedFile;

            try
            {
                loadedFile = File.ReadAllBytes(filePath);
            }
            catch (Exception e)
            {
                // Any read failure, such as a missing file, is logged and reported as false with a
                // null texture.
                Debug.LogError("Could not load image " + imageIdentifier + ":" + e);
                loadedTexture = null;
                return false;
            }

            // RAW bytes carry no size header, so the texture must already have the configured
            // dimensions and format. Encoded formats start at 1x1 because LoadImage resizes the
            // texture to fit the decoded image.
            loadedTexture = _imageFormat == ImageFormat.RAW
                ? new Texture2D(_imageDimensions.x, _imageDimensions.y, _rawTextureFormat, false)
                : new Texture2D(1, 1, _rawTextureFormat, false);

            if (_imageFormat == ImageFormat.RAW)
            {
                loadedTexture.LoadRawTextureData(loadedFile);
                return true;
            }

            // LoadImage returns false when the bytes cannot be decoded.
            return loadedTexture.LoadImage(loadedFile);
        }

        /// <summary>
        /// Clears the in-progress capture flag directly and leaves State unchanged.
        /// </summary>
        public void ForceResetIsCapturingFlag()
        {
            _isCapturingPhoto = false;
        }

        /// <summary>
        /// RAW returns the texture's pixel bytes as stored, with no header; LoadImageFromDisk can
        /// read these back only with the same dimensions and texture format.
        /// </summary>
        protected byte[] ConvertTextureToImageFormat(Texture2D textureToConvert, ImageFormat imageFormat)
        {
            byte[] encodedImage;

            switch (imageFormat)
            {
                case ImageFormat.JPG:
                    encodedImage = textureToConvert.EncodeToJPG();
                    break;
                case ImageFormat.PNG:
                    encodedImage = textureToConvert.EncodeToPNG();
                    break;
                case ImageFormat.EXR:
                    encodedImage = textureToConvert.EncodeToEXR();
                    break;
                case ImageFormat.TGA:
                    encodedImage = textureToConvert.EncodeToTGA();
                    break;
                case ImageFormat.RAW:
                    encodedImage = textureToConvert.GetRawTextureData();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(imageFormat), imageFormat,
                        "No valid image format chosen for texture conversion operation.");
            }

            return encodedImage;
        }

        /// <summary>
        /// The method contains no await, so the write runs synchronously on the caller and the
        /// returned task is already complete.
        /// </summary>
        protected async Task<bool> SaveConvertedImage(byte[] encodedImage, int identifier)
        {
            if (encodedImage == null)
            {
                Debug.LogError("Can't store image because encoded image is null");
                return false;
            }

            // Fails when the folder was not created first; with an unresolved, empty path this
            // check also fails.
            if (!Directory.Exists(_absoluteImagePath))
            {
                Debug.LogError("Can't store image because save location " + _absoluteImagePath + " does not exist.");
                return false;
            }

            // The leading slash joins the name to the folder path, and the name must match the
            // pattern that LoadImageFromDisk builds.
            var filename = $"/{_imageFormat}_{identifier}.{_imageFormat.ToString().ToLower()}";
            // WriteAllBytes overwrites any existing file with the same identifier.
            File.WriteAllBytes(_absoluteImagePath + filename, encodedImage);
            Debug.Log("Image successfully saved");
            return true;
        }
    }
}
