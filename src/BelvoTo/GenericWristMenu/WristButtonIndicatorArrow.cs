/*
 * Shows this object only while the button's children are hidden. Start syncs it to the current
 * state, because the event fires only when children are shown or hidden.
 */
using UnityEngine;

namespace BelvoTo.GenericWristMenu
{
    public class WristButtonIndicatorArrow : MonoBehaviour
	{
		[SerializeField]
		private WristButton _wristButton;

		protected virtual void Awake()
		{
			_wristButton.OnChildrenVisibleStateChanged += WristButton_OnChildrenVisibleStateChanged;
		}

		protected virtual void OnDestroy()
		{
			if(_wristButton != null)
			{
				_wristButton.OnChildrenVisibleStateChanged -= WristButton_OnChildrenVisibleStateChanged;
			}
		}

		protected virtual void Start()
		{
			WristButton_OnChildrenVisibleStateChanged(_wristButton.isShowingChildren);
		}

		private void WristButton_OnChildrenVisibleStateChanged(bool visible)
		{
			gameObject.SetActive(!visible);
		}
	}
}
