/*
 * Wraps the MeshCollider on a collider object spawned by LineColliderAnchor and records which
 * anchor owns it. It assigns a line mesh, then clears that mesh again when assignment throws or
 * the resulting bounds are near zero.
 */
using System;
using UnityEngine;

namespace BelvoTo.DrawingSystem
{
    [RequireComponent(typeof(MeshCollider))]
    public class LineColliderHolder : MonoBehaviour
    {
        private LineColliderAnchor _mainObject;
        private MeshCollider _collider;

        /// <summary>
        /// Exposes the anchor last passed to SetMeshAndObject.
        /// </summary>
        public LineColliderAnchor MainObject => _mainObject;

        private void Awake()
        {
            _collider = GetComponent<MeshCollider>();
            _collider.cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.UseFastMidphase;
        }

        public void SetMeshAndObject(LineColliderAnchor mainObject, Mesh mesh, int layer)
        {
            _mainObject = mainObject;
            gameObject.layer = layer;

            var col = gameObject.GetComponent<MeshCollider>();
            if (col != null)
            {
                try
                {
                    // These options replace the ones set in Awake, and they are set before
                    // sharedMesh because assigning the mesh is what cooks it with the current
                    // options.
                    col.cookingOptions = MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices;
                    col.sharedMesh = mesh;
                }
                catch (Exception ex)
                {
                    Debug.Log("Failed collider construction " + ex);
                    col.sharedMesh = null;
                    return;
                }

                if (col.bounds.size.magnitude < 0.001f)
                {
                    //Our "collider" is empty/unity can't register it, simply abort
                    Debug.Log("Probably failed meshcollider construction");
                    col.sharedMesh = null;
                }
            }
        }
    }
}
