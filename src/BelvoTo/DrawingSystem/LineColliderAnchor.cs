/*
 * Keeps a separate collider object in step with a drawn line. Each anchor spawns an unparented
 * object carrying a MeshCollider and a LineColliderHolder, copies its own world pose onto it, and
 * enables, disables or destroys it along with itself. A static registry groups anchors by the
 * parent GameObject they had at Awake, so UpdateAnchors can reposition all of one parent's
 * colliders at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.DrawingSystem
{
    public class LineColliderAnchor : MonoBehaviour
    {
        /// <summary>
        /// Shared by all anchors, and a parent's entry is removed when its last anchor is
        /// destroyed.
        /// </summary>
        private static Dictionary<GameObject, List<LineColliderAnchor>> _allAnchors = new Dictionary<GameObject, List<LineColliderAnchor>>();
        private LineColliderHolder _colliderHolder;
        private Transform _transform;
        private GameObject _parentGo;
        private bool _didAwake;

        /// <summary>
        /// The guard makes this run once whether Unity or other code calls it first, and the anchor
        /// must have a parent when it runs.
        /// </summary>
        internal void Awake()
        {
            if (_didAwake)
                return;
            _didAwake = true;

            _parentGo = transform.parent.gameObject;
            if (!_allAnchors.TryGetValue(_parentGo, out var anchors))
                _allAnchors[_parentGo] = anchors = new List<LineColliderAnchor>();
            anchors.Add(this);

            _transform = transform;
            // The object is created without a parent, so UpdatePosition can write world scale
            // straight into localScale.
            _colliderHolder = new GameObject(name + "collider", typeof(MeshCollider), typeof(LineColliderHolder)).GetComponent<LineColliderHolder>();

        }

        private void OnTransformParentChanged()
        {
            UpdatePosition();
        }

        private void OnDestroy()
        {
            if (_colliderHolder != null)
                Destroy(_colliderHolder.gameObject);
            if (_allAnchors.TryGetValue(_parentGo, out var anchors))
            {
                anchors.Remove(this);
                if (anchors.Count == 0)
                    _allAnchors.Remove(_parentGo);
            }
        }

        private void OnEnable()
        {
            if (_colliderHolder != null)
                _colliderHolder.gameObject.SetActive(true);
        }

        private void OnDisable()
        {
            if (_colliderHolder != null)
                _colliderHolder.gameObject.SetActive(false);
        }

        public void UpdatePosition()
        {
            if (_colliderHolder != null)
            {
                var colliderTransform = _colliderHolder.transform;
                colliderTransform.position = _transform.position;
                colliderTransform.rotation = _transform.rotation;
                colliderTransform.localScale = _transform.lossyScale;
            }
        }

        public void SetupMesh(Mesh sharedMesh, int layer)
        {
            _colliderHolder.SetMeshAndObject(this, sharedMesh, layer);
        }

        public static void UpdateAnchors(GameObject parentGo)
        {
            if (_allAnchors.TryGetValue(parentGo, out var anchors))
                foreach (var anchor in anchors)
                    anchor.UpdatePosition();
        }

    }
}
