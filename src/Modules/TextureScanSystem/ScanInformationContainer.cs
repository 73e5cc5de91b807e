/*
 * Records one capture's camera pose and its view and projection matrices under an id, along with
 * meshes attached to it. It also tests whether bounds lie in front of that camera and within
 * range. The pose and matrices are fixed at construction; only the mesh list changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Modules.TextureScanSystem
{
    /// <summary>
    /// As a struct it is copied by value, but copies share one mesh list, so meshes added through
    /// any copy are seen by all of them.
    /// </summary>
    public struct ScanInformationContainer
    {
        private readonly Vector3 _cameraPosition;
        private readonly Quaternion _cameraRotation;
        private readonly Matrix4x4 _viewMatrix;
        private readonly Matrix4x4 _projectionMatrix;
        private readonly int _containerId;
        private List<Mesh> _meshes;

        public ScanInformationContainer(Vector3 cameraPosition, Quaternion cameraRotation, Matrix4x4 viewMatrix,
            Matrix4x4 projectionMatrix, int containerId, List<Mesh> meshes = null)
        {
            _cameraPosition = cameraPosition;
            _cameraRotation = cameraRotation;
            _viewMatrix = viewMatrix;
            _projectionMatrix = projectionMatrix;
            _containerId = containerId;
            // A fresh list is always allocated and the given meshes are copied into it, so later
            // changes to the caller's list are not reflected here.
            _meshes = new List<Mesh>();
            if (meshes == null)
            {
                return;
            }

            foreach (var mesh in meshes)
            {
                _meshes.Add(mesh);
            }
        }

        public static ScanInformationContainer Empty()
        {
            // An id of int.MaxValue with zero matrices marks the container returned when a lookup
            // finds nothing.
            return new ScanInformationContainer(Vector3.zero, Quaternion.identity, Matrix4x4.zero, Matrix4x4.zero,
                int.MaxValue);
        }

        /// <summary>
        /// Appends to the current meshes rather than replacing them.
        /// </summary>
        public void SetMeshes(List<Mesh> meshes)
        {
            foreach (var mesh in meshes)
            {
                _meshes.Add(mesh);
            }
        }

        public void AddMesh(Mesh mesh)
        {
            _meshes.Add(mesh);
        }

        public void AddMesh(Vector3[] vertices, int[] triangles)
        {
            var mesh = new Mesh();

            mesh.vertices = vertices;
            mesh.triangles = triangles;

            _meshes.Add(mesh);
        }

        public void AddMesh(Vector3[] vertices, int[] triangles, Vector2[] uvs)
        {
            var mesh = new Mesh();

            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.uv = uvs;

            _meshes.Add(mesh);
        }

        public void DeleteAllButFirstMesh()
        {
            if (_meshes.Count <= 1)
            {
                return;
            }
            
            // Moves the last mesh into the first slot before trimming, so the most recently added
            // mesh survives; for example, [a, b, c] becomes [c].
            _meshes[0] = _meshes[_meshes.Count - 1];
            _meshes.RemoveRange(1, _meshes.Count - 1);
        }

        public List<Mesh> GetMeshes()
        {
            // Returns the live list, so callers can change this container's meshes through it.
            return _meshes;
        }

        public void ClearMeshes()
        {
            // The null-conditional covers a default-constructed struct, whose list was never
            // allocated.
            _meshes?.Clear();
        }

        public Matrix4x4 GetViewMatrix()
        {
            return _viewMatrix;
        }

        public Matrix4x4 GetProjectionMatrix()
        {
            return _projectionMatrix;
        }

        public int GetContainerId()
        {
            return _containerId;
        }

        public bool CheckVisible(Bounds bounds, float maxDistance)
        {
            // check to see if the visual wits into the range of the camera. This allows us to avoid
            // projecting a bunch of colors onto places we weren't visible from.
            Vector3 cameraForward = _cameraRotation * Vector3.forward;
            // Measures from the camera to the point of the bounds nearest a spot 0.1 units ahead
            // along its forward. Comparing squared lengths avoids a square root; for example,
            // maxDistance 5 rejects a squared distance above 25.
            Vector3 dirToClosestVisual = bounds.ClosestPoint(_cameraPosition + cameraForward * 0.1f) - _cameraPosition;
            if(dirToClosestVisual.sqrMagnitude > maxDistance * maxDistance)
            {
                return false;
            }

            // The camera's forward is negative to the direction from camera to the target
            // if the target is behind the camera. You can use this to check to see if a target is in front
            // or behind the camera.
            if(Vector3.Dot(cameraForward, dirToClosestVisual) < 0)
            {
                return false;
            }

            // Reached when the nearest point is within range and not behind the camera; a dot
            // product of exactly zero still counts as visible.
            return true;
        }
    }
}
