/*
 * Places the first-level RectTransform children of this object one after another along a chosen
 * direction, rerunning every frame in play mode and in the editor. Each Update rebuilds the child
 * list from the transform, then walks it with a running distance that starts at the padding and
 * grows by each active child's scaled size plus spacing, so inactive children take no room. On the
 * cross axis every child is set to the parent's local origin. OnLayoutUpdated fires after each
 * pass, even one with no children. GetCalculatedSize and GetAnchoredPosition read the children
 * directly and need no prior layout pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.UnityUtil
{
    [ExecuteInEditMode]
    public class DirectionalLayoutGroup : MonoBehaviour
    {
        /// <summary>
        /// Up starts at the parent's bottom edge and stacks upward, Down starts at the top edge,
        /// Left starts at the right edge, and Right starts at the left edge.
        /// </summary>
        public enum LayoutDirection
        {
            Up,
            Down,
            Left,
            Right,
        }

        [SerializeField] private float _spacing;

        /// <summary>
        /// Added once before the first active child during layout, and at both ends of the axis in
        /// GetCalculatedSize.
        /// </summary>
        [SerializeField] private float _padding;

        [SerializeField] private LayoutDirection _layoutDirection;

        /// <summary>
        /// Written onto every positioned child each frame, replacing whatever pivot the child had.
        /// </summary>
        [SerializeField] private Vector2 _pivot = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Read only by GetAnchoredPosition, which returns zero when this is false.
        /// </summary>
        [SerializeField] private bool _offsetFirstElement;

        /// <summary>
        /// Applied once in Awake, in play mode only, by reordering siblings; in edit mode the
        /// layout follows the current hierarchy order.
        /// </summary>
        [SerializeField] private bool _reverseOrder;

        /// <summary>
        /// Cleared and refilled at the start of every Update, so added, removed or reordered
        /// children are picked up.
        /// </summary>
        private readonly List<RectTransform> _childRects = new List<RectTransform>();


        public float Spacing => _spacing;

        public LayoutDirection Direction => _layoutDirection;

        /// <summary>
        /// Raised at the end of every layout pass, so once per frame.
        /// </summary>
        public event Action OnLayoutUpdated;

        private void Awake()
        {
            if (Application.isPlaying && _reverseOrder)
            {
                // Each step moves the current first child to the slot just before the children
                // already moved. With A, B, C: A goes to index 2 (B, C, A), B goes to index 1 (C,
                // B, A), and C goes to index 0, leaving C, B, A.
                for (var i = 0; i < transform.childCount; i++)
                {
                    transform.GetChild(0).SetSiblingIndex(transform.childCount - 1 - i);
                }
            }
        }

        private void Update()
        {
            UpdateChildrenRects();
            ExecuteLayout();
        }

        /// <summary>
        /// Sets the direction for the layout.
        /// </summary>
        /// <param name="direction">Direction in which the element will be going</param>
        public void SetLayoutDirection(LayoutDirection direction)
        {
            // Takes effect on the next Update, which lays out all children again.
            _layoutDirection = direction;
        }

        /// <summary>
        /// Positions every first level child transform in chain going in a specified direction.
        /// </summary>
        private void ExecuteLayout()
        {
            if (_childRects.Count <= 0)
            {
                OnLayoutUpdated?.Invoke();
                return;
            }

            var parentCorners = new Vector3[4];
            var parentRect = transform as RectTransform;
            // GetLocalCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order; GetNewPosition reads the corner on the edge where the direction starts.
            parentRect.GetLocalCorners(parentCorners);

            var distance = 0f;
            // Stays true until the first active child is placed, so the padding goes before that
            // child even when earlier children are inactive.
            var paddingUsed = true;
            for (var i = 0; i < _childRects.Count; i++)
            {
                var childRect = _childRects[i];

                if (!childRect.gameObject.activeSelf)
                {
                    continue;
                }

                DoExecuteLayout(childRect, ref parentCorners, ref distance, paddingUsed);
                paddingUsed = false;
            }

            OnLayoutUpdated?.Invoke();
        }

        private void DoExecuteLayout(RectTransform rect, ref Vector3[] localCorners, ref float distance, bool padElement = false)
        {
            rect.pivot = _pivot;

            // Multiplying by localScale makes a scaled child take up its scaled extent in the
            // chain.
            var childScaledSize = new Vector2(rect.sizeDelta.x * rect.localScale.x,
                rect.sizeDelta.y * rect.localScale.y);

            rect.transform.localPosition = GetNewPosition(ref localCorners, childScaledSize, ref distance, padElement);
        }

        /// <summary>
        /// The returned point is where the child's pivot goes: the start edge, plus the distance so
        /// far, plus half the child's size on the axis. Distance then moves past the child and one
        /// spacing. For Up with a parent 100 high (bottom at -50), padding 5, spacing 2 and
        /// children 10 and 20 high, the first child gets y = -50 + 5 + 5 = -40 and distance becomes
        /// 17. The second gets y = -50 + 17 + 10 = -23 and distance becomes 39.
        /// </summary>
        private Vector3 GetNewPosition(ref Vector3[] localCorners, Vector2 childSize, ref float distance, bool pad)
        {
            if (pad)
            {
                distance += _padding;
            }

            switch (_layoutDirection)
            {
                case LayoutDirection.Up:
                    var startPositionUp = new Vector3(0, localCorners[3].y + distance + childSize.y * 0.5f, 0);
                    distance += _spacing + childSize.y;
                    return startPositionUp;
                case LayoutDirection.Down:
                    // Down and Left measure from the top or right edge, so the offset is negated
                    // to move toward the opposite edge.
                    var startPositionDown = new Vector3(0, localCorners[1].y + (distance + childSize.y * 0.5f) * -1, 0);
                    distance += _spacing + childSize.y;
                    return startPositionDown;
                case LayoutDirection.Left:
                    var startPositionLeft = new Vector3(localCorners[2].x + (distance + childSize.x * 0.5f) * -1, 0, 0);
                    distance += _spacing + childSize.x;
                    return startPositionLeft;
                case LayoutDirection.Right:
                    var startPositionRight = new Vector3(localCorners[0].x + distance + childSize.x * 0.5f, 0, 0);
                    distance += _spacing + childSize.x;
                    return startPositionRight;
                // An unknown value logs the exception and places the child at the origin without
                // advancing the distance.
                default:
                    Debug.LogException(new ArgumentOutOfRangeException(nameof(LayoutDirection), _layoutDirection,
                        "Unexpected enum value"));
                    return Vector3.zero;
            }
        }

        private void UpdateChildrenRects()
        {
            _childRects.Clear();

            foreach (Transform childTransform in transform)
            {
                _childRects.Add(childTransform as RectTransform);
            }
        }

        /// <summary>
        /// Adds up each active child's scaled size plus spacing along the axis and keeps the
        /// largest size on the cross axis. It then adds padding at both ends and drops the trailing
        /// spacing. For Right with widths 30 and 40, spacing 5 and padding 10, the sum runs 35,
        /// then 80; adding 20 gives 100 and subtracting 5 gives 95. With no active children the
        /// axis length is 2 × padding − spacing and the cross size is 0.
        /// </summary>
        public Vector2 GetCalculatedSize()
        {
            var calculatedSize = Vector2.zero;

            foreach (Transform childTransform in transform)
            {
                if (!childTransform.gameObject.activeSelf)
                {
                    continue;
                }

                var childRect = childTransform as RectTransform;
                var childScaledSize = new Vector2(childRect.sizeDelta.x * childRect.localScale.x,
                    childRect.sizeDelta.y * childRect.localScale.y);

                switch (_layoutDirection)
                {
                    case LayoutDirection.Left:
                    case LayoutDirection.Right:
                        calculatedSize = new Vector2(calculatedSize.x + childScaledSize.x + Spacing, Mathf.Max(calculatedSize.y, childScaledSize.y));
                        break;
                    case LayoutDirection.Up:
                    case LayoutDirection.Down:
                        calculatedSize = new Vector2(Mathf.Max(calculatedSize.x, childScaledSize.x), calculatedSize.y + childScaledSize.y + Spacing);
                        break;
                }
            }

            switch (_layoutDirection)
            {
                case LayoutDirection.Left:
                case LayoutDirection.Right:
                    calculatedSize.x += _padding * 2;
                    calculatedSize.x -= Spacing;
                    break;
                case LayoutDirection.Up:
                case LayoutDirection.Down:
                    calculatedSize.y += _padding * 2;
                    calculatedSize.y -= Spacing;
                    break;
            }

            return calculatedSize;
        }

        /// <summary>
        /// Returns the first active child's scaled size plus margin along the layout axis: positive
        /// for Right and Up, negative for Left and Down. For Left with a first child 40 wide and
        /// margin 4 this gives (-44, 0). The result is zero when the offset option is off or no
        /// child is active.
        /// </summary>
        public Vector2 GetAnchoredPosition(float margin = 0f)
        {
            if (!_offsetFirstElement)
            {
                return Vector2.zero;
            }

            foreach (Transform childTransform in transform)
            {
                if (!childTransform.gameObject.activeSelf)
                {
                    continue;
                }

                var childRect = childTransform as RectTransform;
                var size = new Vector2(childRect.sizeDelta.x * childRect.localScale.x,
                    childRect.sizeDelta.y * childRect.localScale.y);

                switch (_layoutDirection)
                {
                    case LayoutDirection.Left:
                    case LayoutDirection.Right:
                        return new Vector2((size.x + margin) * (_layoutDirection == LayoutDirection.Right ? 1 : -1), 0);
                    case LayoutDirection.Up:
                    case LayoutDirection.Down:
                        return new Vector2(0, (size.y + margin) * (_layoutDirection == LayoutDirection.Up ? 1 : -1));
                }
            }

            return Vector2.zero;
        }
    }
}
