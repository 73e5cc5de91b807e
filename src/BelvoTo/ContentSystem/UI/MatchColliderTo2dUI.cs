/*
 * Keeps a box collider's X size equal to the width of this object's RectTransform. Each frame it
 * checks whether the transform reports a change, and copies the width only when it differs from
 * the last value seen.
 */
using UnityEngine;

namespace BelvoTo.ContentSystem.UI
{
	public class MatchColliderTo2dUI : MonoBehaviour
	{
		[SerializeField]
		private BoxCollider _boxCollider;

		private RectTransform _rectTransform;
		private float _previousWidth;

		private void Awake()
		{
			_rectTransform = GetComponent<RectTransform>();
			_previousWidth = _rectTransform.rect.width;
		}

		private void Update()
		{
			if (transform.hasChanged)
			{
				CheckSizeFix();
			}
		}

		private void CheckSizeFix()
		{
			// The width is recorded in Awake, so the collider is first resized only once the width
			// differs from its starting value.
			if (_previousWidth != _rectTransform.rect.width)
			{
				_previousWidth = _rectTransform.rect.width;
				var size = _boxCollider.size;
				size.x = _rectTransform.rect.width;
				_boxCollider.size = size;
			}
		}
	}
}
