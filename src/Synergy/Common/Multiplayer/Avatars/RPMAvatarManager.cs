/*
 * Loads avatar models from a download URL through the backend connection. RequestAvatar derives
 * cache and unpack names from the URL's last path segment and gives UnpackModel to the backend as
 * the step that turns the cached file into a GameObject. Init must run first, since it sets the
 * backend, the avatar cache folder and a published AvatarState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Synergy.SynergyAppState.Avatars;
using UnityEngine;
using BelvoTo.InternalBackend;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.ModelImportExport;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer.Avatars
{
    public class RPMAvatarManager : MonoBehaviour
    {
        private BackendConnection _backend;
        private string _avatarCachePath;
        private List<GameObject> _avatarInstances = new List<GameObject>();
        public AvatarState _state;

        public void Init(BackendConnection backend, SynergyAvatarManager manager)
        {
            _backend = backend;
            _avatarCachePath = _backend.Cache.CachePath + "Avatars/";
            _state = new AvatarState();
            _state.Manager.Set(manager);
            // The equipment strings start as "[]" rather than the null default from AvatarState.
            _state.LocalEquipmentString.Set("[]");
            _state.PreviewEquipmentString.Set("[]");
            _state.Publish();
        }
        
        public async Task<GameObject> RequestAvatar(string downloadURL, CancellationToken token)
        {
            //Defining a name for the file
            string fileName = downloadURL.Split('/')[^1];
            // For example, for a URL ending in /abc.glb, fileName is abc.glb, the hash becomes
            // abc, the unpack name becomes avatar_abc, and the file is cached at the avatar folder
            // plus abc.glb.
            string fileWithOutExt = Path.GetFileNameWithoutExtension(fileName);
            //Downloading behind the scene through Core backend
            string hash = fileWithOutExt;
            string path = _avatarCachePath + fileName;
            string unpackPath = "avatar_" + hash;
            UnityEngine.Object tempObject = default;
            var (value, syncHttpResult) = await _backend.GetUnityObject(
                downloadURL,
                path,
                unpackPath,
                OperationPriority.High,
                new ProgressHolder("avatarProgress"),
                UnpackModel,
                token
            );
            tempObject = value;

            // Any backend error returns null to the caller; on success, a value that is not a
            // GameObject also comes back as null from the cast.
            if (syncHttpResult != null)
            {
                return null;
            }

            return tempObject as GameObject;
        }
      
        private async Task<(UnityEngine.Object value, SynergyHttpError error)> UnpackModel(string cachePath)
        {
            (bool success, GameObject loadedModel, Exception error) = await ModelImportExportSingleton.Instance.Importer.LoadModelAsync(cachePath, (path, progress) => { });

            //extract result to ReferenceObject
            GameObject referenceObject = loadedModel;
            // On failure, the importer's exception becomes a FileContentInconsistent error, and
            // any partly loaded model is destroyed before returning.
            if (success == false)
            {
                Debug.Log("Error unpacking avatar: " + error);
                SynergyHttpError temperror = new SynergyHttpError(SynergyErrorStatus.FileContentInconsistent, error?.ToString());
                if (referenceObject != null)
                    ModelViewerUtility.DestroyModelObject(ref referenceObject);
                return (null, temperror);
            }

            if (referenceObject != null)
            {
                // The model is active only while ModelCleaner is added and set to
                // ComponentsNMaterials, and is then returned inactive to the caller.
                referenceObject.SetActive(true);
                var cleaner = referenceObject.AddComponent<ModelCleaner>();
                cleaner.SetCleanMode(ModelCleaner.CleanupMode.ComponentsNMaterials);
                referenceObject.SetActive(false);
            }

            return (referenceObject, null);
        }
    }
}
