using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Put on a loaded model: when the model is destroyed, the assets loaded for it go too. With
    /// Destroy that is its meshes, materials and textures; with ComponentsNMaterials only its
    /// materials and textures, as its meshes are shared with copies.
    /// </summary>
    public class ModelCleaner : MonoBehaviour
    {
        public enum CleanupMode
        {
            Destroy,
            ComponentsNMaterials
        }

        private CleanupMode _cleanMode = CleanupMode.Destroy;

        public void SetCleanMode(CleanupMode cleanMode)
        {
            _cleanMode = cleanMode;
        }

        private void OnDestroy()
        {
            ModelViewerUtility.DestroyAssets(gameObject, _cleanMode == CleanupMode.Destroy);
        }
    }
}
