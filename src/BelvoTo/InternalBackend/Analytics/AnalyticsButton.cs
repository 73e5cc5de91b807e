/*
 * Registers the inherited OnSubmitEvent as a click listener on the required Button once Start
 * runs.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.InternalBackend.Analytics
{
	[RequireComponent(typeof(Button))]
	public class AnalyticsButton : BaseAnalyticsComponent<Button, ButtonPressAnalyticsEvent>
	{
		private void Start()
		{
			component.onClick.AddListener(OnSubmitEvent);
		}
	}
}
