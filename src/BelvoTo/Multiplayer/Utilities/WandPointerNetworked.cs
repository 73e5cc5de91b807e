/*
 * Draws a pointer ray for a hand: a thin cube stretched along the object's forward axis, plus a
 * small sphere where the ray hits. Awake builds both as children with their colliders removed and
 * gives them one shared material. Each frame while State is true, Update raycasts up to 50 units
 * and AdjustPointerObjects resizes the line and places the sphere. State, OnEnable and OnDisable
 * show or hide the two children together.
 */
using UnityEngine;

namespace BelvoTo.Multiplayer.Utilities
{
    public class WandPointerNetworked : MonoBehaviour
    {
        public enum Hand
        {
            Left,
            Right,
            UnAssigned
        }

        /// <summary>
        /// When set before Awake, no pointer objects are built, and every later step skips them
        /// through its null checks.
        /// </summary>
        public bool disablePointers = false;
        public float LineThickness = .002f;
        public float HitPointScale = .02f;

        /// <summary>
        /// Write-only; it recolours only when the colour actually changes.
        /// </summary>
        public Color Color {
            set {
                if (value != _color) {
                    _color = value;
                    SetPointerColor();
                }
            }
        }

        public Hand AssignedHand => _assignedHand;

        [SerializeField]
        private Hand _assignedHand;

        /// <summary>
        /// Shows or hides both children; Update skips the raycast while this is false.
        /// </summary>
        public bool State {
            get => _state;
            set {
                if (_state == value) return;

                _state = value;

                if (_pointerHitPoint != null) {
                    _pointerHitPoint.SetActive(_state);
                }
                if (_pointerLine != null) {
                    _pointerLine.SetActive(_state);
                }
            }
        }

        [SerializeField]
        private Color _color = Color.magenta;

        private bool _state = true;

        private GameObject _pointerLine;
        private GameObject _pointerHitPoint;

        public LayerMask ExclusionLayers;

        void Awake() {
            // The line check stops the objects from being built twice when SetPointerColor calls
            // Awake again.
            if (disablePointers || _pointerLine != null) {
                return;
            }

            CreatePointerLine();
            CreatePointerHitPoint();
            SetPointerMaterials();
        }

        void OnEnable() {
            if (_pointerHitPoint != null) {
                _pointerHitPoint.SetActive(_state);
            }
            if (_pointerLine != null) {
                _pointerLine.SetActive(_state);
            }
        }

        void OnDisable() {
            if (_pointerHitPoint != null) {
                _pointerHitPoint.SetActive(false);
            }
            if (_pointerLine != null) {
                _pointerLine.SetActive(false);
            }
        }

        private void CreatePointerLine() {
            _pointerLine = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _pointerLine.layer = gameObject.layer;
            _pointerLine.transform.SetParent(transform, false);
            // A unit cube scaled to 100 in z and centred at 50 spans from the origin out to 100
            // units until the first Update resizes it.
            _pointerLine.transform.localScale = new Vector3(LineThickness, LineThickness, 100);
            _pointerLine.transform.localPosition = new Vector3(0f, 0f, 50f);

            // Colliders are removed so the pointer's own raycast cannot hit its line or sphere.
            DestroyImmediate(_pointerLine.GetComponent<BoxCollider>());
        }

        private void CreatePointerHitPoint() {
            _pointerHitPoint = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _pointerHitPoint.layer = gameObject.layer;
            _pointerHitPoint.transform.SetParent(transform, false);
            _pointerHitPoint.transform.localScale = new Vector3(HitPointScale, HitPointScale, HitPointScale);
            _pointerHitPoint.transform.localPosition = new Vector3(0f, 0f, 100f);
            _pointerHitPoint.SetActive(false);

            DestroyImmediate(_pointerHitPoint.GetComponent<SphereCollider>());
        }

        private void SetPointerColor() {
            if (_pointerLine == null) {
                // Builds the pointer if a colour is set before Awake has run. With disablePointers
                // set, Awake returns early and the null checks below skip everything.
                Awake();
            }

            if (_pointerLine != null) {
                var renderer = _pointerLine.GetComponent<MeshRenderer>();
                if (renderer != null) {
                    // Renderer.material gives this renderer its own material instance, so the
                    // colour change does not spread to other objects.
                    renderer.material.color = _color;
                }
            }
            if (_pointerHitPoint != null) {
                var renderer = _pointerHitPoint.GetComponent<MeshRenderer>();
                if (renderer != null) {
                    renderer.material.color = _color;
                }
            }
        }

        private void SetPointerMaterials() {
            var shaderpath = "BelvoTo/Unlit/Transparent/HighlightBehindSolids";
            var shader = Shader.Find(shaderpath);
            // Without the shader, the primitives keep Unity's default material and colour.
            if (shader == null) {
                Debug.LogWarning("Unable to find Shader " + shaderpath);
                return;
            }

            if (_pointerHitPoint != null || _pointerLine != null) {
                var mat = new Material(shader);
                mat.SetColor("_Color", _color);

                if (_pointerLine != null) {
                    _pointerLine.GetComponent<MeshRenderer>().material = mat;
                }
                if (_pointerHitPoint != null) {
                    _pointerHitPoint.GetComponent<MeshRenderer>().material = mat;
                }
            }
        }

        private void Update() {
            if (!_state) {
                return;
            }

            var ray = new Ray(transform.position, transform.forward);
            RaycastHit hit;

            // ~ExclusionLayers inverts the mask, so the layers listed in it are the ones the ray
            // ignores.
            if (Physics.Raycast(ray, out hit, 50f, ~ExclusionLayers)) {
                AdjustPointerObjects(hit.distance, true);
            }
            else {
                AdjustPointerObjects(50f, false);
            }
        }

        private void AdjustPointerObjects(float distance, bool isHit) {
            // Example: a hit at 4 units scales the line to length 4 and centres it at 2, so it
            // ends exactly at the hit.
            var scale = new Vector3(LineThickness, LineThickness, distance);
            if (_pointerLine != null) {
                _pointerLine.transform.localScale = scale;
                var position = new Vector3(0f, 0f, distance * .5f);
                _pointerLine.transform.localPosition = position;

                if (!_pointerLine.activeSelf) {
                    _pointerLine.SetActive(true);
                }
            }

            if (_pointerHitPoint != null) {
                if (isHit) {
                    _pointerHitPoint.SetActive(true);

                    var position = new Vector3(0f, 0f, distance);
                    _pointerHitPoint.transform.localPosition = position;
                    // Size grows with ln(distance + 1), and Mathf.Lerp clamps that to 1. From
                    // about 1.72 units out, the sphere is full HitPointScale; at 0.5 units it is
                    // about 0.0093 with the default sizes.
                    _pointerHitPoint.transform.localScale = Vector3.one * Mathf.Lerp(LineThickness, HitPointScale, Mathf.Log(distance + 1));
                }
                else {
                    _pointerHitPoint.SetActive(false);
                }
            }
        }
    }
}
