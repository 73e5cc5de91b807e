// Stand-in for the Unity engine (UnityEngine): Transform (hierarchy, local and world pose through the
// parent chain) and the basics of RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;
        [NonSerialized] bool _hasChanged = true;

        internal void Take(Transform o)
        {
            (_localPosition, _localRotation, _localScale, _parent) = (o._localPosition, o._localRotation, o._localScale, o._parent);
            _children.AddRange(o._children);
            foreach (var c in _children) c._parent = this;
            if (_parent is object) _parent._children[_parent._children.IndexOf(o)] = this;
        }

        void Changed()
        {
            _hasChanged = true;
            foreach (var c in _children) c.Changed();
        }

        public bool hasChanged { get => _hasChanged; set => _hasChanged = value; }
        public Vector3 localPosition { get => _localPosition; set { _localPosition = value; Changed(); } }
        public Quaternion localRotation { get => _localRotation; set { _localRotation = Quaternion.Normalize(value); Changed(); } }
        public Vector3 localScale { get => _localScale; set { _localScale = value; Changed(); } }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Local scales are multiplied axis by axis up the parent chain, and rotations are ignored;
        /// Unity derives lossyScale from the full world rotation and scale. The two agree for
        /// unrotated parents, but can differ under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent is null ? m : _parent.localToWorldMatrix * m;
            }
        }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => localToWorldMatrix.inverse.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => localToWorldMatrix.inverse.MultiplyVector(v);

        // The world-space box around a box of this transform's space (its eight corners transformed).
        internal Bounds ToWorld(Bounds b)
        {
            var w = new Bounds(TransformPoint(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++) w.Encapsulate(TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(i & 1, i >> 1 & 1, i >> 2 & 1) * 2 - Vector3.one)));
            return w;
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public void Rotate(Vector3 eulers) => localRotation = _localRotation * Quaternion.Euler(eulers);

        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }


        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent is null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
        public int GetSiblingIndex() => _parent is null ? Engine.RootIndex(this) : _parent._children.IndexOf(this);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            // A transform without a parent returns here and keeps its place, unlike Unity, which
            // also reorders root objects within their scene when SetSiblingIndex or
            // SetAsLastSibling is called on them.
            if (_parent is null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is object; t = t._parent) if (t == parent) return true;
            return false;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.Find(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is object && p.IsChildOf(this)) { Debug.LogError("SetParent: the new parent is a child of " + name); return; }
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            bool was = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Changed();
            if (was != gameObject.activeInHierarchy) Engine.Activate(gameObject, !was);
            foreach (var g in gameObject.Tree(false))
                foreach (var c in g._components.ToArray()) Engine.Send(c, "OnTransformParentChanged");
        }

        static float Div(float a, float b) => b == 0 ? a : a / b;
    }

    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _sizeDelta = new Vector2(100, 100), _pivot = new Vector2(0.5f, 0.5f);

        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : Vector2.zero;

        // Where anchoredPosition is measured from, in the parent's space.
        Vector2 AnchorPoint
        {
            get
            {
                var p = parent as RectTransform;
                var pr = p is null ? default : p.rect;
                var a = _anchorMin + Vector2.Scale(_anchorMax - _anchorMin, _pivot);
                return pr.position + Vector2.Scale(pr.size, a);
            }
        }

        // Anchors, pivot and size keep the anchored position, as in Unity.
        void Keep(Action change) { var ap = anchoredPosition; change(); anchoredPosition = ap; }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint;
            set { var v = value + AnchorPoint; localPosition = new Vector3(v.x, v.y, localPosition.z); }
        }

        public Vector3 anchoredPosition3D
        {
            get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPosition.z); }
            set { anchoredPosition = value; localPosition = new Vector3(localPosition.x, localPosition.y, value.z); }
        }

        public Vector2 anchorMin { get => _anchorMin; set => Keep(() => _anchorMin = value); }
        public Vector2 anchorMax { get => _anchorMax; set => Keep(() => _anchorMax = value); }
        public Vector2 pivot { get => _pivot; set => Keep(() => _pivot = value); }
        public Vector2 sizeDelta { get => _sizeDelta; set => Keep(() => _sizeDelta = value); }

        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentSize, _anchorMax - _anchorMin) + _sizeDelta;
                return new Rect(-Vector2.Scale(_pivot, size), size);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set { var d = value - offsetMin; var ap = anchoredPosition; _sizeDelta -= d; anchoredPosition = ap + Vector2.Scale(d, Vector2.one - _pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set { var d = value - offsetMax; var ap = anchoredPosition; _sizeDelta += d; anchoredPosition = ap + Vector2.Scale(d, _pivot); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var s = _sizeDelta;
            s[i] = size - ParentSize[i] * (_anchorMax[i] - _anchorMin[i]);
            sizeDelta = s;
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin);
            corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax);
            corners[3] = new Vector3(r.xMax, r.yMin);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
    }
}
