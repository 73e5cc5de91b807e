/*
 * Sends a chosen message with this GameObject when the component is enabled or disabled.
 * MessageID.None turns off that side.
 */
using MessageSystem;
using UnityEngine;

namespace MessageSystem.Util
{
	public class EnableStateMessageSender : MonoBehaviour
	{
		[SerializeField]
		private MessageID onEnableMessage;
		[SerializeField]
		private MessageID onDisableMessage;

		private void OnEnable()
		{
			if(onEnableMessage != MessageID.None)
			{
				MessageManager.SendMessage(onEnableMessage, gameObject);
			}
		}

		private void OnDisable()
		{
			if(onDisableMessage != MessageID.None)
			{
				MessageManager.SendMessage(onDisableMessage, gameObject);
			}
		}
	}
}
