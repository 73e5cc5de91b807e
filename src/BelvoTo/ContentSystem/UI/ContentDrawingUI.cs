/*
 * Gates and sizes a box collider that covers this UI rect for drawing on viewer content. Setup
 * waits for the ToolInteractionState singleton, then keeps the collider enabled only while any
 * tool is grabbed. It also listens once for the root viewer's media load. On that load, the child
 * DrawingSurface is told whether the viewer is drawable, and the collider is fitted to the rect.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Synergy;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.UI
{
    public class ContentDrawingUI : UIBehaviour, IContentUI
    {
        [SerializeField] private BoxCollider _drawingCollider = default;

        private ToolInteractionState _toolState;
        private IContentViewer _rootViewer;
        private GameObject _viewerRootObject;
        private IViewer _viewer;

        public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer viewer)
        {
            // The subscription is made only once the singleton exists, so the callback may run
            // after Setup returns.
            SynergyStateManager.WaitForSingleton<ToolInteractionState>(this, () =>
            {
                _toolState = SynergyStateManager.GetSingleton<ToolInteractionState>(silent: true);
                SynergyStateManager.Subscribe<ContentDrawingUI>(this, OnAnyToolGrabbedChanged, _toolState.AnyToolGrabbed);
            });
            _rootViewer = rootViewer;
            _viewerRootObject = viewerRootObject;
            _viewer = viewer;
            _rootViewer.OnMediaContentLoaded += OnMediaContentLoaded;
        }

        private void OnAnyToolGrabbedChanged()
        {
            if (_toolState == null || _drawingCollider == null)
            {
                return;
            }
            _drawingCollider.enabled = _toolState.AnyToolGrabbed.Value;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SynergyStateManager.ClearAllSubscriptions<ContentDrawingUI>(this);
        }

        public IContentViewer GetRootViewer()
        {
            return _rootViewer;
        }

        private void OnMediaContentLoaded(ContentType obj)
        {
            // Unsubscribes first, so this runs once per Setup.
            _rootViewer.OnMediaContentLoaded -= OnMediaContentLoaded;

            var drawSurface = GetComponentInChildren<DrawingSurface>();
            drawSurface.IsDrawingAllowed = _viewer.IsDrawable();
            
            OnRectTransformDimensionsChange();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            var rectTransform = transform as RectTransform;
            // The collider matches the rect's width and height with depth 1; an 800 by 600 rect
            // gives 800 × 600 × 1.
            _drawingCollider.size = new Vector3(rectTransform.rect.width, rectTransform.rect.height, 1);
        }
    }
}
