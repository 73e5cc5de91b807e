using UnityEngine;

namespace Synergy.Common.Multiplayer {
    // Required so we don't have to check for existence in Unity
    [RequireComponent(typeof(LineRenderer))]
    public class CastCameraRay : MonoBehaviour {

        // Maximum distance the ray should go
        [SerializeField]
        private float _maxDistance = 25f;
        // The layers the ray shouldn't hit/bounce on
        [SerializeField]
        private LayerMask _exclusionLayers = 0;
        // Reference to the line renderer that will display the ray
        private LineRenderer _lineRenderer;

        // Setup called when started
        private void Start() {
            // If line renderer hasn't been found yet then try to
            // find it
            if(_lineRenderer == null) {
                // SetIsVisible may already have set this before Start runs.
                _lineRenderer = GetComponent<LineRenderer>();
            }
        }

        // Called every frame
        private void Update() {
            // We don't want to waste any processing if the renderer isn't enabled
            if(!_lineRenderer.enabled) {
                // While hidden, the end point keeps its last length until the next visible frame.
                return;
            }

            // Calculate the direction
            Vector3 direction = transform.forward;
            // Setup the ray
            Ray ray = new Ray(transform.position, direction);
            
            // Cast the ray and check if it hit something
            if(Physics.Raycast(ray, out RaycastHit hit, _maxDistance, ~_exclusionLayers)) {
                // Set the line renderer's position to the distance it has traveled.
                // Remember z is forward
                _lineRenderer.SetPosition(1, new Vector3(0, 0, hit.distance));
            }
            else {
                // Else set the line renderer to travel the entire length
                _lineRenderer.SetPosition(1, new Vector3(0, 0, _maxDistance));
            }
        }

        // Attempts to find the renderer and sets its visibility
        public void SetIsVisible(bool visible) {
            // This can run before Start when another script toggles visibility right after
            // spawning, so the renderer is fetched here too.
            if(_lineRenderer == null) {
                _lineRenderer = GetComponent<LineRenderer>();
            }
            // This flag also gates the raycast in Update, so hiding the line stops the per-frame
            // physics work.
            _lineRenderer.enabled = visible;
        }
    }
}
