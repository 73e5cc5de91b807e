/*
 * Places a hint tooltip near a point in the world, draws a line from the line renderer's origin to
 * it, and fades both depending on where the camera looks. Start copies materials onto the parent
 * renderer, caches the tooltip's canvas and canvas group, and records the line width. Update then
 * recomputes the tooltip position, the line end point, the visibility and the canvas rotation
 * every frame. A static flag set through ShowControllerHints hides every instance at once.
 */
using UnityEngine;

namespace BelvoTo.Synergy.Shared
{
	public class HintHolder : MonoBehaviour
    {
        [SerializeField] private Material _parentMaterial;
        [SerializeField] private Material _highlightMaterial;
        [SerializeField] private int _highlightIndex = 1;
        [SerializeField] private Transform _cameraTransform;
        [SerializeField] private Transform _hintOrigo;
        [SerializeField] private Vector3 _offsetInCamSpace = new Vector3(0, 0.15f, 0);
        [SerializeField] private RectTransform _tooltipHolder;
        [SerializeField] private LineRenderer _lineHolder;
        [SerializeField] private float _cameraInVisibilityAngle = 45;
        [SerializeField] private float _cameraVisibilityAngle = 20;
        [SerializeField] private float _fadeSpeed = 0.3f;

        /// <summary>
        /// Shared by all instances. When false, AdjustVisibility drives every hint toward fully
        /// hidden whatever the camera angle.
        /// </summary>
        private static bool _showControllerHints = true;

        private Transform _canvasTransform;
        private CanvasGroup _canvasGroup;
        private bool _visible = false;
        private float _lerp = 0;

        /// <summary>
        /// Captured in Start as the width at full visibility. The fade scales it by _lerp.
        /// </summary>
        private float _lineDefaultWidth = 1;

        private void Start()
        {
            // Take parent material and use it for this
            Renderer tr = transform.parent.GetComponentInParent<Renderer>();
            if (tr != null)
            {
                // Renderer.materials returns a copy, so the edits below only take effect when the
                // array is assigned back to the renderer.
                Material[] mats = tr.materials;
                if(_parentMaterial != null)
                {
                    for(int i = 0; i < mats.Length; i++)
                    {
                        mats[i] = _parentMaterial;
                    }
                }
                // The highlight overrides one slot after the bulk copy, and an index at or past
                // the slot count is skipped. Example: with two slots, _highlightIndex 1 and both
                // materials set, slot 0 gets _parentMaterial and slot 1 gets the highlight.
                if(_highlightMaterial != null && _highlightIndex < mats.Length)
                {
                    mats[_highlightIndex] = _highlightMaterial;
                }
                tr.materials = mats;
            }

            _canvasTransform = _tooltipHolder.GetComponentInParent<Canvas>().transform;
            _canvasGroup = _tooltipHolder.GetComponentInChildren<CanvasGroup>();
            // The line starts at the line renderer's own origin. Update only ever moves its second
            // point.
            _lineHolder.SetPosition(0, Vector3.zero);
            _lineDefaultWidth = _lineHolder.startWidth;

            // Force instaneous resizing to match text and stop any UI flickering
            _tooltipHolder.GetComponentInChildren<TooltipDisplay>().ResizeToTextSize();
        }

        public static void ShowControllerHints(bool show)
        {
            _showControllerHints = show;
        }

        private void Update()
        {
            Vector3 position    = _cameraTransform.position;
            Vector3 toHint      = _hintOrigo.position - position;
            
            // Flatten for rotation check
            Vector3 flatDirection = toHint;
            flatDirection.y = 0;
            flatDirection.Normalize();

            // Only the horizontal bearing from camera to hint is used, so the offset turns around
            // the hint as the camera circles it but does not tilt when the camera is higher or
            // lower.
            Quaternion rotation = Quaternion.LookRotation(flatDirection, Vector3.up);

            // Move in the hints in a UI space:
            Vector3 offset = rotation * _offsetInCamSpace;
            // With the default offset (0, 0.15, 0), a rotation about the vertical axis leaves it
            // unchanged, so the tooltip sits 0.15 units above the origin. Any x or z component
            // would swing with the camera's bearing.
            Vector3 hintPosition = _hintOrigo.position + offset;

            _tooltipHolder.position = hintPosition;

            // Update line
            _lineHolder.SetPosition(1, _lineHolder.transform.InverseTransformPoint(hintPosition));
            
            // Fade out hints when camera is circling around the hint origo
            float angleToCamera     = Vector3.Angle(_cameraTransform.forward, toHint.normalized);
            // The angle is 0 when the camera looks straight at the hint origin and grows as the
            // view turns away.
            AdjustVisibility(angleToCamera);
            
            // Rotate the UI to face user
            Vector3 uiDirection = hintPosition - position;
            uiDirection.y = 0;
            uiDirection.Normalize();

            // Avoid lookrotation error margin:
            Vector3 up = Vector3.Cross(Vector3.up, uiDirection);
            Vector3 right = Vector3.Cross(uiDirection, up).normalized;
            
            // For a horizontal unit uiDirection, the vector computed above works out to world up
            // and is exactly perpendicular to it. The canvas forward therefore points horizontally
            // from camera to hint and stays upright.
            Quaternion canvasRotation = Quaternion.LookRotation(uiDirection, right);
            _canvasTransform.rotation = canvasRotation;
        }

        /// <summary>
        /// Uses two thresholds. A hidden hint appears only once the angle drops below
        /// _cameraVisibilityAngle (20 by default), and a visible one hides only after the angle
        /// exceeds _cameraInVisibilityAngle (45). Angles between 20 and 45 keep the current state,
        /// which stops flicker.
        /// </summary>
        private void AdjustVisibility(float angleToCamera)
        {
            if (!_showControllerHints)
            {
                _visible = false;
            }
            else if (!_visible && angleToCamera < _cameraVisibilityAngle)
            {
                _visible = true;
            }
            else if (_visible && angleToCamera > _cameraInVisibilityAngle)
            {
                _visible = false;
            }
            float targetLerp = _visible ? 1.0f : 0.0f;

            // The fade moves at most deltaTime/_fadeSpeed per frame, so a full fade takes
            // _fadeSpeed seconds. With 0.3 at 60 fps, each frame moves about 0.056.
            _lerp = Mathf.MoveTowards(_lerp, targetLerp, Time.deltaTime / _fadeSpeed);
            _lerp = Mathf.Clamp01(_lerp);

            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = _lerp;
            }
            _lineHolder.startWidth = _lineHolder.endWidth = _lerp * _lineDefaultWidth;
        }

        private void OnDrawGizmos()
        {
            // Keeps the line end on the tooltip in the editor outside play mode, where Update does
            // not run.
            _lineHolder.SetPosition(1, _lineHolder.transform.InverseTransformPoint(_tooltipHolder.position));
        }

    }

}
