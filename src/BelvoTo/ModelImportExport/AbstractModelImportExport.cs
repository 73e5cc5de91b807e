using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BelvoTo.ModelImportExport
{
    /// <summary>
    /// Reports how far a load or export is, 0 to 1, with an optional message.
    /// </summary>
    public delegate void ProgressDelegate(string message, float progress);

    /// <summary>
    /// Base of the model importers; the scene holds one and hands it to ModelImportExportSingleton.
    /// </summary>
    public abstract class AbstractModelImportExport : MonoBehaviour
    {
        public class ExportOptions
        {
            /// <summary>
            /// Turns a texture into the one written to the file; without it textures are written
            /// as they are.
            /// </summary>
            public Func<Texture, Task<Texture2D>> CustomTextureExport;
        }

        /// <summary>
        /// Loads the model file at inputPath. A failed load answers false and no object, with the
        /// exception when there was one.
        /// </summary>
        public abstract Task<(bool success, GameObject importedGameObject, Exception lastException)> LoadModelAsync(
            string inputPath,
            ProgressDelegate onProgress = null,
            bool prioritizeFrameRate = false,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes exportObject to fullExportFileName; importers that cannot export answer false.
        /// </summary>
        public virtual Task<bool> ExportModelAsync(
            GameObject exportObject,
            string fullExportFileName,
            ProgressDelegate onProgress = null,
            CancellationToken cancellationToken = default,
            ExportOptions exportOptions = null)
        {
            Debug.LogError(GetType().Name + " cannot export models");
            return Task.FromResult(false);
        }
    }
}
