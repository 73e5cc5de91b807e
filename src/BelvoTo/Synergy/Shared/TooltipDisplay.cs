/*
 * Shows one tooltip popup. Init copies the text and options from the manager's TriggerInfo and
 * sizes the rect to fit the text. It then reparents the rect onto the root canvas at a pivot point
 * on the trigger rect, flipping the pivot so the tooltip stays on the canvas. Update fades the
 * CanvasGroup toward visible or hidden and disables itself once fully visible. After fading out,
 * it destroys the object, and OnDestroy reports back through the callback so the manager drops its
 * entries. Close and UpdateInfo set the fade direction and re-enable Update.
 */
using TMPro;
using UnityEngine;

namespace BelvoTo.Synergy.Shared
{
    public class TooltipDisplay : MonoBehaviour
    {
        /// <summary>
        /// Wrapped tooltips start at a fifth of the canvas width, but never under _minTextWidth.
        /// They then widen until their height is below half their width.
        /// </summary>
        const float _canvasWidthFraction = 0.2f;
        const float _minTextWidth = 150;
        const float _maxHeightToWidthRatio = 0.5f;

        CanvasGroup _canvasGroup;
        RectTransform _rectTransform;
        TextMeshProUGUI _text;

        /// <summary>
        /// Sets the fade direction: true fades toward alpha 1, and false fades toward 0 and then
        /// destroys the object.
        /// </summary>
        bool open = true;

        float _alpha;
        float _fadeInSeconds;
        float _fadeOutSeconds;

        System.Action<TooltipManager.TriggerInfo> _onDestroyedCallback;
        TooltipManager.TriggerInfo _triggerInfo;

        RectTransform _originalParentRect;
        Canvas _parentCanvas;
        RectTransform _canvasRect;

        void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            _canvasGroup = GetComponent<CanvasGroup>();
            _text = GetComponentInChildren<TextMeshProUGUI>();

            // The prefab is instantiated under the trigger's rect, so this parent is that rect;
            // PlaceInTopOfCanvas reads its corners for the anchor point.
            _originalParentRect = transform.parent as RectTransform;
            _parentCanvas = _originalParentRect.GetComponentInParent<Canvas>();
            if (_parentCanvas == null)
            {
                Debug.LogError($"TipDisplay {name} under {_originalParentRect.name}is not under a canvas " );
                _canvasRect = null;
                return;
            }
            // Using the root canvas lets the tooltip be measured against the whole canvas and
            // reparented above any nested canvases.
            _parentCanvas = _parentCanvas.rootCanvas;
            _canvasRect = _parentCanvas.GetComponent<RectTransform>();
        }

        internal void Init(float fadeInSeconds, float fadeOutSeconds, TooltipManager.TriggerInfo triggerInfo, System.Action<TooltipManager.TriggerInfo> onDestroyedCallback)
        {
            _triggerInfo = triggerInfo;
            _onDestroyedCallback = onDestroyedCallback;

            _fadeInSeconds = fadeInSeconds;
            _fadeOutSeconds = fadeOutSeconds;

            UpdateInfo();
            PlaceInTopOfCanvas();
        }

        internal void Close(float _fadeOutSeconds)
        {
            open = false;
            // Re-enabling the component lets Update run the fade-out, which ends in Destroy.
            enabled = true;
        }

        internal void UpdateInfo()
        {
            _text.text = _triggerInfo.Tip;
            _text.alignment = _triggerInfo.Trigger.TextAlignment;
            _text.enableWordWrapping = _triggerInfo.Trigger.WordWrap;
            if (_triggerInfo.Trigger.OverrideDefaultFontSize)
            {
                _text.fontSize = _triggerInfo.Trigger.FontSize;
            }

            ResizeToTextSize();

            enabled = true;
            open = true;
            // Calling Update directly applies alpha at once; because it continues from the current
            // alpha, a tooltip that is fading out reverses instead of restarting.
            Update();
        }


        public void ResizeToTextSize()
        {
            // Unwrapped text keeps its natural single-line size.
            if(_triggerInfo != null && !_triggerInfo.Trigger.WordWrap)
            {
                _rectTransform.sizeDelta =_text.GetPreferredValues();
                return;
            }
            float textWidth = Mathf.Max(_minTextWidth, _canvasRect.rect.width * _canvasWidthFraction);
            Vector2 size;

            //Calculate the window width that keeps the aspect ratio close to standard (1:2)
            while (true)
            {
                // A height of 0 leaves height unconstrained, so this returns the wrapped size at
                // the current width.
                size = _text.GetPreferredValues(textWidth, 0);
                if (size.y < textWidth * _maxHeightToWidthRatio)
                {
                    break;
                }

                // For example, width 200 gives height 120, which is not below 100, so the next try
                // is 300 with a limit of 150; if the height is then 80, the loop stops.
                textWidth *= 1.5f;
            }

            //Constrain to longest word
            if (!_text.text.Contains(" "))
            {
                // Text without spaces cannot wrap, so the width grows to fit the whole word.
                textWidth = Mathf.Max(size.x, textWidth);
            }

            // The final width is never wider than the text needs.
            Vector2 finalSize = new Vector2(Mathf.Min(size.x, textWidth), size.y);

            //Set window size
            _rectTransform.sizeDelta = finalSize;
        }

        /// <summary>
        /// Maps a pivot point on the trigger rect into the root canvas's local space, which has its
        /// origin at the bottom-left. Before reparenting, it flips any pivot axis that would push
        /// the tooltip past a canvas edge. World corners come back in the order bottom-left,
        /// top-left, top-right, bottom-right.
        /// </summary>
        void PlaceInTopOfCanvas()
        {
            Vector2 pivot =_triggerInfo.Trigger.Pivot;
            Vector3[] c = new Vector3[4];
            _canvasRect.GetWorldCorners(c);
            Vector3[] p = new Vector3[4];
            _originalParentRect.GetWorldCorners(p);
            var hEdgeC = c[3] - c[0];
            var hRight = _canvasRect.right;
            var vEdgeC = c[1] - c[0];
            var vUp = _canvasRect.up;
            var cNormal = _canvasRect.forward;

            Vector2 originalPivot = Vector2.zero;
            Vector2 localPos = Vector2.zero;
            int maxAttempts = 3;
            // World-space canvases get a single pass, so no edge flipping is tried.
            if(_parentCanvas.renderMode == RenderMode.WorldSpace)
            {
                maxAttempts = 1;
            }
            float zOffset =0;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                // Bilinear blend of the trigger's corners: pivot (0,0) is its bottom-left and
                // (1,1) is its top-right.
                Vector3 worldPos = Vector3.Lerp(
                    Vector3.Lerp(p[0], p[3], pivot.x),
                    Vector3.Lerp(p[1], p[2], pivot.x),
                    pivot.y);


                // Projects onto the canvas axes and divides by the x scale, turning world distance
                // into canvas units for both axes.
                localPos = new Vector2(Vector3.Dot(worldPos - c[0], hRight), Vector3.Dot(worldPos - c[0], vUp)) * (1 / _canvasRect.lossyScale.x);

                // Distance off the canvas plane, applied again as local z after reparenting.
                zOffset = Vector3.Dot(worldPos - c[0], cNormal);
                // Only the last attempt keeps its position unchecked; an earlier flip makes the
                // next attempt resample the trigger with the new pivot.
                if (attempt != maxAttempts - 1)
                {
                    if (pivot.x > 0.5f)
                    {
                        // For example, with pivot.x 0.8, localPos.x 900, width 300 and a canvas
                        // width of 1000, 900 + 240 exceeds 1000, so pivot.x becomes 0.2 and the
                        // tooltip extends left instead.
                        if (localPos.x + pivot.x * _rectTransform.sizeDelta.x > _canvasRect.rect.width)
                        {
                            pivot.x = 1 - pivot.x;
                        }
                    }
                    else if (pivot.x < 0.5f)
                    {
                        if (localPos.x - (1 - pivot.x) * _rectTransform.sizeDelta.x < 0)
                        {
                            pivot.x = 1 - pivot.x;
                        }
                    }

                    if (pivot.y > 0.5f)
                    {
                        if (localPos.y + pivot.y * _rectTransform.sizeDelta.y > _canvasRect.rect.height)
                        {
                            pivot.y = 1 - pivot.y;
                            continue;
                        }
                    }
                    else if (pivot.y < 0.5f)
                    {
                        if (localPos.y - (1 - pivot.y) * _rectTransform.sizeDelta.y < 0)
                        {
                            pivot.y = 1 - pivot.y;
                            continue;
                        }
                    }
                }
            }

            _rectTransform.SetParent(_canvasRect,false);
            _rectTransform.anchorMin = Vector2.zero;
            _rectTransform.anchorMax = Vector2.zero;
            _rectTransform.anchoredPosition = localPos;
            // The rect pivot mirrors the sampled point, so the tooltip extends away from the
            // trigger: sampling the top-right corner (1,1) puts the tooltip's bottom-left there.
            _rectTransform.pivot = Vector2.one - pivot;

            // move in the forward direction
            var pos = _rectTransform.localPosition;
            // The floor avoids dividing by a zero z scale.
            pos.z = zOffset / Mathf.Max(_canvasRect.localScale.z, 0.0001f);
            _rectTransform.localPosition = pos;
            if (_triggerInfo.Trigger.UseRectRotation)
            {
                // Optionally matches the trigger rect's world rotation.
                _rectTransform.rotation = _triggerInfo.Rect.rotation;
            }
        }

        void Update()
        {
            if (open)
            {
                // Each frame adds deltaTime divided by the fade time, with a 0.001 s floor, so a
                // zero fade time completes in one frame.
                _alpha += Time.deltaTime / Mathf.Max(0.001f, _fadeInSeconds);
                _alpha = Mathf.Clamp01(_alpha);
                if (_alpha == 1)
                {
                    // Once fully visible, Update stops until Close or UpdateInfo re-enables it.
                    enabled = false;
                }
            }
            else
            {
                _alpha -= Time.deltaTime / Mathf.Max(0.001f, _fadeOutSeconds);
                _alpha = Mathf.Clamp01(_alpha);
                if(_alpha == 0)
                {
                    enabled = false;
                    Destroy(gameObject);
                    // Returning skips the alpha write for an object that is being destroyed.
                    return;
                }
            }

            _canvasGroup.alpha = _alpha;
        }

        private void OnDestroy()
        {
            if(_onDestroyedCallback != null)
            {
                // The callback is the manager's OnDestroyDisplay, which forgets this trigger and
                // its pointers.
                _onDestroyedCallback(_triggerInfo);
            }
        }
    }
}
