/*
 * Wraps a SynergyHybridProjectionDrawer in a Unity component. Awake builds the drawer once from
 * the serialized shape, thresholds and materials and the subclass's ParentAnchor. It then
 * re-raises the drawer's surface hit and removal events as this component's own events. Colour
 * changes give each original colour a cloned 2D and 3D material pair, cached in a static table
 * that all instances share, and pass them to the drawer once it exists. Activate and Deactivate
 * switch the indicator and tracing on or off, and do nothing before the drawer is built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.DrawingSystem;

namespace BelvoTo.DrawingSynchronization {
    public abstract class BaseSynchronizedDrawer : MonoBehaviour {
        [SerializeField] private DrawShapeType _extrudeShape = DrawShapeType.Pipe;
        [SerializeField] protected float lineThickness = 0.007f;
        [SerializeField] private float _drawingDistanceThreshold = 0.01f;
        [SerializeField] private float _drawingColliderThreshold = 0.01f;

        [SerializeField] private Material _drawingMaterial3D;
        [SerializeField] private Material _drawingMaterial2D;
        [SerializeField] private Material _indicatorLineMaterial;
        [SerializeField] private GameObject _drawOriginPoint;
        [SerializeField] private DisplayColorModifier _displayColorModifier;

        private bool _allow3D = false;
        protected SynergyHybridProjectionDrawer _drawer;

        protected abstract Transform ParentAnchor { get; }
        
        private ExtrudeShape _shape;
        private bool _isActive;
        public event Action OnHitDrawingSurface;
        public event Action OnRemovedFromDrawingSurface;

        public bool Allow3D {
            get => _allow3D;
            set {
                _allow3D = value;
                // The value is stored even while no drawer exists, and SetupDrawer applies it when
                // the drawer is created.
                _drawer?.SetAllow3D(_allow3D);
            }
        }
        
        public GameObject DrawOriginPoint => _drawOriginPoint;
        public SynergyHybridProjectionDrawer Drawer => _drawer;

        #region GenericMethods
        protected virtual void Awake() {
            Init();
        }

        private void Init() {
            // This guard lets Init run more than once. GetDrawBehaviour can call it before Awake
            // without building a second drawer or subscribing the handlers twice.
            if (_drawer != null) return;

            SetupDrawer();

            _drawer.OnHitDrawingSurface += OnDrawerHitSurface;
            _drawer.OnRemovedFromSurface += OnDrawerRemovedFromSurface;
        }

        private void OnDrawerHitSurface() => OnHitDrawingSurface?.Invoke();

        private void OnDrawerRemovedFromSurface() => OnRemovedFromDrawingSurface?.Invoke();
        
		private void SetupDrawer() {
            if (_drawer != null) {
                Debug.LogError("Destroying existing drawer");
                _drawer.Destroy();
                _drawer = null;
            }
            
            _shape = ExtrudeShape.GetShape(_extrudeShape, lineThickness);
            // The drawer gets a copy instead of the assigned asset. Each setup replaces the field
            // with a fresh clone.
            _drawingMaterial3D = new Material(_drawingMaterial3D);
            _drawer = new SynergyHybridProjectionDrawer(_drawOriginPoint.transform, _shape, _drawingDistanceThreshold,
                _drawingColliderThreshold, _drawingMaterial2D, true, _indicatorLineMaterial, _drawingMaterial3D,
                ParentAnchor);
            _drawer.SetAllow3D(_allow3D);
            _drawer.SetShowDrawingIndicator(true);
        }

        public BaseTransformDrawBehaviour GetDrawBehaviour() {
            Init();
            return _drawer;
        }

        /// <summary>
        /// The key is the colour before modification. The table is static and never cleared, so
        /// every instance shares one material pair per original colour. The tuple order is (2D,
        /// 3D).
        /// </summary>
        private static readonly Dictionary<Color, (Material, Material)> _colorDictionary = new Dictionary<Color, (Material, Material)>();

        public void UpdateColors(Color color) =>
            UpdateColors(color, _displayColorModifier != null ? _displayColorModifier.GetColor(color) : color);

        protected virtual void UpdateColors(Color originalColor, Color finalColor) {
            // On a cache hit the stored pair is reused as it is, and finalColor only reaches the
            // indicator.
            if (_colorDictionary.TryGetValue(originalColor, out var colorTuple)) {
                _drawingMaterial3D = colorTuple.Item2;
                _drawingMaterial2D = colorTuple.Item1;
            } else {
                // The clone is made from whatever material is current, which may be a cached one,
                // so cached instances are never recoloured in place.
                _drawingMaterial3D = new Material(_drawingMaterial3D);
                _drawingMaterial3D.SetColor(DrawingCollection.BASE_COLOR_PROPERTY, finalColor);
                _drawingMaterial2D = new Material(_drawingMaterial2D);
                _drawingMaterial2D.SetColor(DrawingCollection.BASE_COLOR_PROPERTY, finalColor);
                
                _colorDictionary[originalColor] = (_drawingMaterial2D, _drawingMaterial3D);
            }
            
            // Before the drawer exists only the fields change. SetupDrawer reads them later, so
            // colours set earlier still take effect.
            if(_drawer == null) return;
            _drawer.SetMaterial(_drawingMaterial2D, _drawingMaterial3D);
            _drawer.SetDrawingIndicatorColor(finalColor);
        }

        public Material GetMaterial() => _drawingMaterial3D;

        public ExtrudeShape GetShape() => _shape;

        protected virtual void OnDestroy() {
            _drawer.Destroy();
            // Clearing the field makes later calls to Activate, Deactivate and UpdateColors skip
            // the drawer.
            _drawer = null;
        }

        #endregion
        #region PainterMethods

        public virtual void Activate() {
            // This returns early until Init has built the drawer. The cast reaches StartTracing
            // through the BaseTransformDrawBehaviour type.
            if (_drawer == null) return;
            _isActive = true;
            _drawer.SetShowDrawingIndicator(true);
            ((BaseTransformDrawBehaviour)_drawer).StartTracing();
        }

        public virtual void Deactivate() {
            if (_drawer == null) return;
            _isActive = false;
            _drawer.SetShowDrawingIndicator(false);
            ((BaseTransformDrawBehaviour)_drawer).StopTracing();
        }
        #endregion
    }
}
