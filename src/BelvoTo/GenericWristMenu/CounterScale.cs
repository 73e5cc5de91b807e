/*
 * Scales this object by the inverse of its parent's world X scale, on Start and after each
 * reparent, so its world size stays the same.
 */
using UnityEngine;

namespace BelvoTo.GenericWristMenu
{
	public class CounterScale : MonoBehaviour
	{
		void Start() => AdjustScale();
		void OnTransformParentChanged() => AdjustScale();

		void AdjustScale()
		{
			var parent = transform.parent;
			if(parent != null)
			{
				transform.localScale = (1.0f / Mathf.Max(.00001f, parent.lossyScale.x)) * Vector3.one;
			}
		}
	}
}
