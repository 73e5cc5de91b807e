/*
 * Provides reusable value tweens that run as coroutines through Runnable and call back with an
 * interpolated value each frame. Tweener<T> drives the loop and leaves the interpolation to
 * subclasses, here linear blends of Vector2 and Vector3. TweenerData carries the endpoints for one
 * run. TweenerOptions is a fluent helper that sets the owning tweener's duration and curve, with
 * defaults of 0.4 seconds and a linear curve.
 */
using System.Collections;
using UnityEngine;

namespace BelvoTo.Utilities.Animation
{
	public abstract class Tweener<T>
	{
		public float Duration;
		public AnimationCurve AnimationCurve;

		private readonly TweenerOptions<T> _tweenerOptions;
		private bool _isWaitingForStop;
		private int _routineID = -1;
		
		protected abstract T GetLerpValue(TweenerData<T> data, float evaluation);

		protected Tweener()
		{
			_tweenerOptions = new TweenerOptions<T>(this);
		}

		public TweenerOptions<T> WithOptions()
		{
			return _tweenerOptions;
		}

		public TweenerOptions<T> Start(T from, T to, System.Action<T> onProgress, System.Action onFinished = null)
		{
			// Any earlier run is stopped first. The flag is then cleared so the new run's progress
			// callbacks are delivered.
			Stop();
			_isWaitingForStop = false;

			TweenerData<T> data = new TweenerData<T>(from, to);
			// A zero or negative duration skips the coroutine. The end value is reported once and
			// onFinished fires synchronously.
			if (Duration <= 0)
			{
				onProgress(to);
				onFinished?.Invoke();

				return _tweenerOptions;
			}
			
			_routineID = Runnable.Run(Update(data, onProgress, onFinished));
			return _tweenerOptions;
		}
		
		private IEnumerator Update(TweenerData<T> data, System.Action<T> onProgress, System.Action onFinished = null)
		{
			WaitForEndOfFrame waitForFrame = new WaitForEndOfFrame();
			
			float step = 0;

			while (step < 1)
			{
				// When From equals To the loop exits before any progress call, but onFinished is
				// still invoked.
				if (data.Skip)
				{
					break;
				}
				
				// With Duration 0.4 and a 0.02 s frame, step grows 0.05 per pass, giving about 20
				// progress calls.
				step += Time.deltaTime / Duration;
				float evaluation = AnimationCurve.Evaluate(step);
				
				var value = GetLerpValue(data, evaluation);
				// Suppresses progress once Stop has been called.
				if (!_isWaitingForStop)
				{
					onProgress.Invoke(value);
				}

				yield return waitForFrame;
			}

			onFinished?.Invoke();
		}

		public void Stop()
		{
			_isWaitingForStop = true;
			Runnable.Stop(_routineID);
		}
	}

	public class TweenerData<T>
	{
		public bool Skip { get; private set; }
		public T From { get; private set; }
		public T To { get; private set; }
		
		public TweenerData(T from, T to)
		{
			From = from;
			To = to;
			
			// Equal endpoints mark the run as skippable, which makes Update end without reporting
			// progress.
			Skip = From!.Equals(To);
		}
	}

	public class TweenerOptions<T>
	{
		private readonly Tweener<T> _tweener;

		public TweenerOptions(Tweener<T> tweener)
		{
			_tweener = tweener;
			// Every Tweener builds one options object in its constructor, so these defaults apply
			// until changed.
			_tweener.Duration = 0.4f;
			_tweener.AnimationCurve = AnimationCurve.Linear(0, 0, 1, 1);
		}

		/// <summary>
		/// Each setter returns the same instance so calls can be chained.
		/// </summary>
		public TweenerOptions<T> WithDuration(float duration)
		{
			_tweener.Duration = duration;
			return this;
		}

		public TweenerOptions<T> EvaluatedBy(AnimationCurve animationCurve)
		{
			_tweener.AnimationCurve = animationCurve;
			return this;
		}
	}

	public sealed class Vector2Tweener : Tweener<Vector2>
	{
		protected override Vector2 GetLerpValue(TweenerData<Vector2> data, float evaluation)
		{
			return Vector2.Lerp(data.From, data.To, evaluation);
		}
	}
	
	public sealed class Vector3Tweener : Tweener<Vector3>
	{
		protected override Vector3 GetLerpValue(TweenerData<Vector3> data, float evaluation)
		{
			return Vector3.Lerp(data.From, data.To, evaluation);
		}
	}
}
