using System.Collections;
using System.Collections.Generic;

namespace MessageSystem
{
	/// <summary>
	/// Any class that require MessageManager needs to implement this interface
	/// </summary>
	public interface IMessageObserver
	{
		/// <summary>
		/// Gets or sets the thread ID.
		/// </summary>
		/// <value>The thread ID.</value>
		int ThreadID { get; set; }

		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>The message.</value>
		IList<object> MessageBox { get; set; }
		
		/// <summary>
		/// Event to be received for the messages that has been subscribed by this class.
		/// NOTE: This function is not forced to be executed on main thread..
		/// </summary>
		/// <param name="messageID">Message index.</param>
		/// <param name="eventObject">Event object.</param>
		void OnMessageReceived (MessageID messageID, object eventObject);
	}
}
