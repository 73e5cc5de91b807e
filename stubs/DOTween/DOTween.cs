// Stand-in for DOTween (DG.Tweening), an own small implementation: tweens move their value over frames on the
// engine loop (a hidden "[DOTween]" object's Update, scaled time), sequences run their parts one after another
// under the sequence's own ease, OnComplete is called at the end, Kill stops a tween where it is.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    public enum Ease { Linear = 1, OutQuad = 6, OutCubic = 9, InOutCubic = 10, InOutBack = 28 }

    public abstract partial class Tween
    {
        internal float _duration, _elapsed;
        internal Ease _ease = Ease.OutQuad;
        internal Action _onComplete;
        internal bool _nested;
        internal bool active = true;

        internal abstract void Goto(float t);

        // Advances by dt; true when done.
        internal bool Step(float dt)
        {
            _elapsed += dt;
            float t = _duration <= 0 ? 1 : Mathf.Clamp01(_elapsed / _duration);
            Goto(Eval(_ease, t));
            return t >= 1;
        }

        /// <summary>
        /// Kill takes no complete flag here, and a killed tween's OnComplete never runs; DOTween's
        /// Kill(true) completes the tween first.
        /// </summary>
        public void Kill() => active = false;

        internal static float Eval(Ease e, float t)
        {
            switch (e)
            {
                case Ease.Linear: return t;
                case Ease.OutCubic: return 1 - (1 - t) * (1 - t) * (1 - t);
                case Ease.InOutCubic: return t < 0.5f ? 4 * t * t * t : 1 - Mathf.Pow(-2 * t + 2, 3) / 2;
                case Ease.InOutBack:
                    const float s = 1.70158f * 1.525f;
                    return t < 0.5f ? Mathf.Pow(2 * t, 2) * ((s + 1) * 2 * t - s) / 2 : (Mathf.Pow(2 * t - 2, 2) * ((s + 1) * (t * 2 - 2) + s) + 2) / 2;
                default: return 1 - (1 - t) * (1 - t);
            }
        }
    }

    public abstract partial class Tweener : Tween { }

    sealed class Tweener<T> : Tweener
    {
        readonly DOGetter<T> _getter;
        readonly DOSetter<T> _setter;
        readonly Func<T, T, float, T> _lerp;
        readonly T _end;
        T _start;
        bool _started;

        public Tweener(DOGetter<T> getter, DOSetter<T> setter, T end, float duration, Func<T, T, float, T> lerp) =>
            (_getter, _setter, _end, _duration, _lerp) = (getter, setter, end, duration, lerp);

        // The start value is read when the tween first moves.
        internal override void Goto(float t)
        {
            if (!_started) { _start = _getter(); _started = true; }
            _setter(_lerp(_start, _end, t));
        }
    }

    public sealed partial class Sequence : Tween
    {
        readonly List<(float at, Tween tween)> _parts = new List<(float, Tween)>();
        readonly HashSet<Tween> _done = new HashSet<Tween>();

        internal Sequence() { _ease = Ease.Linear; }

        public Sequence Append(Tween t)
        {
            t._nested = true;
            _parts.Add((_duration, t));
            _duration += t._duration;
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            _duration += interval;
            return this;
        }

        // A part moves once the sequence's (eased) time reaches it; a passed part ends at its end value.
        internal override void Goto(float t)
        {
            float time = t * _duration;
            foreach (var (at, tween) in _parts)
            {
                if (_done.Contains(tween) || !tween.active || time < at) continue;
                float local = tween._duration <= 0 ? 1 : Mathf.Clamp01((time - at) / tween._duration);
                tween.Goto(Eval(tween._ease, local));
                // A part that finishes inside a sequence never has its own OnComplete called here,
                // while DOTween still calls the callbacks of nested tweens.
                if (local >= 1) _done.Add(tween);
            }
        }
    }

    public static partial class DOTween
    {
        static Runner _runner;
        static readonly List<Tween> _tweens = new List<Tween>();

        sealed class Runner : MonoBehaviour
        {
            void Update()
            {
                foreach (var t in _tweens.ToArray())
                {
                    if (!t.active || t._nested) { _tweens.Remove(t); continue; }
                    bool done;
                    try { done = t.Step(Time.deltaTime); }
                    catch (Exception e)
                    {
                        Debug.LogWarning("DOTween: a tween's target failed and the tween is killed: " + e.Message);
                        t.active = false;
                        continue;
                    }
                    if (!done) continue;
                    t.active = false;
                    _tweens.Remove(t);
                    try { t._onComplete?.Invoke(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        static T Add<T>(T t) where T : Tween
        {
            if (!_runner)
            {
                var g = new GameObject("[DOTween]");
                UnityEngine.Object.DontDestroyOnLoad(g);
                _runner = g.AddComponent<Runner>();
                _tweens.Clear();
            }
            _tweens.Add(t);
            return t;
        }

        public static Sequence Sequence() => Add(new Sequence());
        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            Add(new Tweener<float>(getter, setter, endValue, duration, Mathf.LerpUnclamped));
        public static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration) =>
            Add(new Tweener<Vector3>(getter, setter, endValue, duration, Vector3.LerpUnclamped));

        // Moves only the alpha of the colour.
        public static Tweener ToAlpha(DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration) =>
            Add(new Tweener<float>(() => getter().a, a => { var c = getter(); c.a = a; setter(c); }, endValue, duration, Mathf.LerpUnclamped));
    }

    public static partial class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t._ease = ease; return t; }
        public static T OnComplete<T>(this T t, Action action) where T : Tween { t._onComplete = action; return t; }
    }

    public static partial class TweenExtensions
    {
        public static T Play<T>(this T t) where T : Tween => t;
    }
}
