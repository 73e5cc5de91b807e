/*
 * Insets a RectTransform from its parent by writing stylesheet spacing into its offsets.
 * ApplyStylesheet runs the base styling first. It stops there if the stylesheet is null, and
 * otherwise applies margins only for the Standard layout. UpdateMargins turns the selected
 * MarginType into a single distance and writes it to each enabled edge whose anchor lies on the
 * matching parent edge.
 */
using UnityEngine;

namespace Common.CVI
{
    [RequireComponent(typeof(RectTransform))]
    public class StylableContainer : StylableComponent
    {
        /// <summary>
        /// Selects the stylesheet value used as the inset: Outer reads Margin, Inner reads Padding,
        /// and None yields zero.
        /// </summary>
        [SerializeField]
        protected MarginType _margin;

        /// <summary>
        /// Per-edge switches. An edge is only touched when its flag is set and its anchor lies on
        /// that parent edge.
        /// </summary>
        [SerializeField]
        protected bool _left = true;

        [SerializeField]
        protected bool _right = true;

        [SerializeField]
        protected bool _top = true;

        [SerializeField]
        protected bool _bottom = true;

        public override void ApplyStylesheet(Stylesheet stylesheet)
        {
            base.ApplyStylesheet(stylesheet);

            if (stylesheet == null)
            {
                return;
            }

            if (_layout == Layout.Standard)
            {
                UpdateMargins(stylesheet);
            }
        }

        private void UpdateMargins(Stylesheet stylesheet)
        {
            // Example: with Inner and a Padding of 12, the enabled stretched edges end up 12 units
            // inside the parent.
            float margin = _margin switch
            {
                MarginType.Outer => stylesheet.Margin,
                MarginType.Inner => stylesheet.Padding,
                _ => 0f,
            };

            if (_left)
            {
                // Only an edge anchored to the parent's left edge is changed, because for other
                // anchors the offset is not a distance from the parent edge.
                if (System.Math.Abs(RectTransform.anchorMin.x - 0) < Mathf.Epsilon)
                {
                    // The 0.1 tolerance skips the write when the offset already matches.
                    if (Mathf.Abs(RectTransform.offsetMin.x - margin) > 0.1f)
                    {
                        RectTransform.offsetMin = new Vector2(margin, RectTransform.offsetMin.y);
                    }
                }
            }

            if (_right)
            {
                if (System.Math.Abs(RectTransform.anchorMax.x - 1) < Mathf.Epsilon)
                {
                    // offsetMax is measured from the top-right anchors, so an inward inset is
                    // negative: a margin of 16 gives offsetMax.x = -16.
                    if (Mathf.Abs(RectTransform.offsetMax.x - -margin) > 0.1f)
                    {
                        RectTransform.offsetMax = new Vector2(-margin, RectTransform.offsetMax.y);
                    }
                }
            }

            if (_top)
            {
                if (System.Math.Abs(RectTransform.anchorMax.y - 1) < Mathf.Epsilon)
                {
                    if (Mathf.Abs(RectTransform.offsetMax.y - -margin) > 0.1f)
                    {
                        RectTransform.offsetMax = new Vector2(RectTransform.offsetMax.x, -margin);
                    }
                }
            }

            if (_bottom)
            {
                if (System.Math.Abs(RectTransform.anchorMin.y - 0) < Mathf.Epsilon)
                {
                    if (Mathf.Abs(RectTransform.offsetMin.y - margin) > 0.1f)
                    {
                        RectTransform.offsetMin = new Vector2(RectTransform.offsetMin.x, margin);
                    }
                }
            }
        }

        /// <summary>
        /// None is also the switch's fallback, so any unlisted value gives a zero inset.
        /// </summary>
        protected enum MarginType
        {
            Outer, Inner, None
        }
    }
}
