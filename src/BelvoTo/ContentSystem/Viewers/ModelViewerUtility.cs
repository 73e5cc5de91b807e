/*
 * DestroyModelObject destroys a model and clears the caller's reference. DestroyAssets, which
 * ModelCleaner also calls from its OnDestroy, destroys the materials and textures of every
 * renderer and, when asked, the meshes too. All these assets pass through DestroyOnce with one
 * shared set, so an asset used by several renderers is destroyed a single time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BelvoTo.ContentSystem.Viewers
{
    public static class ModelViewerUtility
    {
        /// <summary>
        /// Unloads an environment scene loaded from a bundle.
        /// </summary>
        public static void UnloadScene(string sceneName)
        {
            // The unload is asynchronous, and this method returns without waiting for it to
            // finish.
            SceneManager.UnloadSceneAsync(sceneName);
        }

        /// <summary>
        /// Destroys a loaded model and clears the reference. A model without a ModelCleaner takes
        /// its assets with it only when destroyAssets is set.
        /// </summary>
        public static void DestroyModelObject(ref GameObject model, bool destroyAssets = false)
        {
            if (model == null)
            {
                model = null;
                return;
            }

            // A model carrying a ModelCleaner is left out here because its OnDestroy frees the
            // assets in its own mode.
            if (destroyAssets && model.GetComponent<ModelCleaner>() == null)
            {
                DestroyAssets(model, true);
            }

            Object.Destroy(model);
            model = null;
        }

        internal static void DestroyAssets(GameObject model, bool destroyMeshes)
        {
            var destroyed = new HashSet<Object>();
            // Passing true includes inactive children, so hidden parts free their assets too.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null)
                    {
                        continue;
                    }

                    // Each texture slot the material's shader declares is visited, and empty slots
                    // are skipped by DestroyOnce.
                    foreach (var property in material.GetTexturePropertyNames())
                    {
                        DestroyOnce(material.GetTexture(property), destroyed);
                    }

                    DestroyOnce(material, destroyed);
                }
            }

            // Without destroyMeshes, the meshes are kept, for copies that share them.
            if (!destroyMeshes)
            {
                return;
            }

            foreach (var meshFilter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                DestroyOnce(meshFilter.sharedMesh, destroyed);
            }

            foreach (var skinnedMesh in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                DestroyOnce(skinnedMesh.sharedMesh, destroyed);
            }
        }

        private static void DestroyOnce(Object asset, HashSet<Object> destroyed)
        {
            // Add returns false for an asset already in the set, so an asset shared between
            // materials or renderers is destroyed only once.
            if (asset != null && destroyed.Add(asset))
            {
                Object.Destroy(asset);
            }
        }
    }
}
