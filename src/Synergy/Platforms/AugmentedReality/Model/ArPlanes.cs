/*
 * Collects AR Foundation plane change events into a serializable batch keyed by trackable id
 * strings. Each Add call folds one event into the batch. Added and updated planes become
 * ArPlaneModel copies of their transform and mesh, while removed planes keep only their id. A
 * later update to a plane replaces its earlier snapshot. HasAny reports whether the batch holds
 * any change.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARFoundation;

namespace Synergy.Platforms.AugmentedReality.Model
{
    [System.Serializable]
    public class ArPlanesUpdate
    {
        public List<ArPlaneModel> UpdatedOrAddedPlanes = new List<ArPlaneModel>();
        public HashSet<string> RemovedPlanes = new HashSet<string>();

        public void Add(ARPlanesChangedEventArgs planeUpdates)
        {
            // Added and updated planes go through the same replace path, so a plane that is added
            // and then updated keeps only one snapshot.
            foreach (var plane in planeUpdates.added)
            {
                AddUpdate(plane);
            }
            foreach (var plane in planeUpdates.updated)
            {
                AddUpdate(plane);
            }
            foreach (var plane in planeUpdates.removed)
            {
                RemovedPlanes.Add(plane.trackableId.ToString());
            }
        }

        private void AddUpdate(ARPlane plane)
        {
            ArPlaneModel existingPlane = null;
            // This is a linear scan by id string. Removing the old entry and appending a new one
            // moves a re-updated plane to the end of the list.
            foreach (var planeModel in UpdatedOrAddedPlanes)
            {
                if (planeModel.TrackableId == plane.trackableId.ToString())
                {
                    existingPlane = planeModel;
                    break;
                }
            }
            if (existingPlane != null)
            {
                UpdatedOrAddedPlanes.Remove(existingPlane);
            }

            UpdatedOrAddedPlanes.Add(new ArPlaneModel(plane));
        }
        public bool HasAny()
        {
            return (UpdatedOrAddedPlanes.Count != 0 || RemovedPlanes.Count != 0);
        }
    }

    [System.Serializable]
    public class ArPlaneModel
    {
        public string TrackableId;
        public Vector3 Position;
        /// <summary>
        /// These are Euler angles in degrees from eulerAngles. Position is in world space, but
        /// Scale is the local scale.
        /// </summary>
        public Vector3 Rotation;
        public Vector3 Scale;
        public Vector3[] Vertices;
        public Vector3[] Normals;
        public Vector4[] Tangents;
        public int[] Triangles;
        public Vector2[] Uv;

        public ArPlaneModel()
        {

        }

        public ArPlaneModel(ARPlane arPlane)
        {
            var mesh = arPlane.gameObject.GetComponent<MeshFilter>();
            TrackableId = arPlane.trackableId.ToString();
            Position = arPlane.gameObject.transform.position;
            Rotation = arPlane.gameObject.transform.eulerAngles;
            Scale = arPlane.gameObject.transform.localScale;
            Vertices = mesh.mesh.vertices;
            Normals = mesh.mesh.normals;
            Tangents = mesh.mesh.tangents;
            Triangles = mesh.mesh.triangles;
            Uv = mesh.mesh.uv;
        }
    }
}
