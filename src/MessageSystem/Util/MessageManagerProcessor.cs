/*
 * Calls MessageManager.DispatchMessages every frame while enabled.
 */
using MessageSystem;
using UnityEngine;

namespace MessageSystem.Util
{
	public class MessageManagerProcessor : MonoBehaviour
	{
		public void Update()
		{
			MessageManager.DispatchMessages();
		}
	}
}
