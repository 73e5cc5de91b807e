using System;
using System.Collections.Generic;
using System.Linq;
using TorvoLia;
using System.Threading;

namespace MessageSystem
{
	/// <summary>
	/// Observer list for one MessageID. Subscribe and unsubscribe requests are queued under their
	/// own locks and merged into observerList later.
	/// </summary>
	public class MessageObservers
	{        
		//We don't need to run a dispatch on a separate thread, but we do need to collect all the messages and execute them on the correct threads.
		private readonly object ThreadLockObserverList = new object();
		/// <summary>
		/// Field names are spelled as they stand; the lists they guard match.
		/// </summary>
		private readonly object ThreadLockSubcribeList= new object();
		private readonly object ThreadLockUnsubcribeList = new object();        
                
		public void ProcessSubscribe()
		{
			lock(ThreadLockObserverList)
			lock(ThreadLockSubcribeList)
			{
				if(subcribeList.Count > 0) {
					foreach(IMessageObserver iMessageObserver in subcribeList)
					{
						// The observer-list lock is taken first, as DispatchMessages takes it, so
						// lock order is always observer list first, then queue list.
						DeferredSetSubscribeToMessageState(true, iMessageObserver);
					}
					subcribeList.Clear();
				}
			}
		}

		public void ProcessUnsubscribe()
		{
			lock(ThreadLockObserverList)
			lock(ThreadLockUnsubcribeList)
			{
				if(unsubcribeList.Count > 0){
					foreach(IMessageObserver iMessageObserver in unsubcribeList)
					{
						DeferredSetSubscribeToMessageState(false, iMessageObserver);
					}					
					unsubcribeList.Clear();
				}
			}
		}		

		        
        /// <summary>
        /// List of observers.
        /// </summary>
        private IList<IMessageObserver> observerList = new List<IMessageObserver>();
	
		/// <summary>
		/// List of observers.
		/// </summary>
		private IList<IMessageObserver> subcribeList = new List<IMessageObserver>();

		/// <summary>
		/// List of observers.
		/// </summary>
		private IList<IMessageObserver> unsubcribeList = new List<IMessageObserver>();


		/// <summary>
		/// Distribute messages on the main thread
		/// </summary>
		/// <param name="messageIndex">MessageObject.</param> 
		public void DispatchMessages(int messageIndex) {
			lock(ThreadLockObserverList)
			{
				// Subscribes are applied before unsubscribes, so a subscribe and unsubscribe of
				// one observer in the same batch ends unsubscribed.
				ProcessSubscribe();
				ProcessUnsubscribe();

				//Find current thread ID
				int currentThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
				bool unsubscriberFound = false;
				//iterate through observers to dispatch message on correct thread
				foreach(IMessageObserver observer in observerList)
				{
					if(observer != null) //Lets be defensive to unsubscribers..
					{
						//Check if Thread ID match, call OnMessageReceive for all messages
						if(observer.ThreadID == currentThreadID)
						{
							int messagesInMailbox = 0;
							object[] objectArray = null;
							// The mailbox list itself is the lock, as MessageObserverHandler fills it.
							lock(observer.MessageBox)
							{
								messagesInMailbox = observer.MessageBox.Count;
								// Copied and cleared so callbacks that send new messages add to an
								// empty mailbox instead of the one being drained.
								objectArray = observer.MessageBox.ToArray<object>();
								observer.MessageBox.Clear();
							}
							if(messagesInMailbox > 0)
							{
								for(int i = 0; i < messagesInMailbox; ++i)
								{
									// Each queued payload is delivered once, in arrival order, under the id it was sent with.
									var queued = (KeyValuePair<MessageID, object>)objectArray[i];
									observer.OnMessageReceived(queued.Key, queued.Value); //call the OnMessageReceived function with main thread.
								}                           
							}
						}
					}
					else
					{
						unsubscriberFound = true;
					}
				}
				if(unsubscriberFound)
				{
					Core.Log.LogError("Error: Observer for event '" + (MessageID)messageIndex +"' was not unsubscribed correctly from MessageManager.");
					// Walks backward so RemoveAt does not shift entries not yet checked.
					for(int i = observerList.Count - 1; i >= 0; --i)
					{
						if(observerList[i] == null)
							observerList.RemoveAt(i);
					}           
					//Something has probably destroyed an object without unsubscribing to message manager
				}
			}
		}

		/// <summary>
		/// Sends the message to all observers
		/// </summary>
		/// <param name="messageIndex">Message ID.</param>
		/// <param name="eventObject">Event object.</param>
		public void SendMessage(int messageIndex, object eventObject)
		{
			// Pending subscriptions are applied first, so an observer subscribed before this call
			// receives this message.
			ProcessSubscribe();
			ProcessUnsubscribe();
			
			//Create copy of observer list so that it can't change while sending message
			IMessageObserver[] objArray = null;
			lock(ThreadLockObserverList)
			{
				// Snapshot taken so callbacks can subscribe or unsubscribe without changing the
				// array being looped over.
				objArray = observerList.ToArray<IMessageObserver>();
			}
			if(objArray != null){
				foreach(IMessageObserver obj in objArray)
				{
					// Not null-checked; a null observer throws here and later observers miss the
					// message.
					obj.OnMessageReceived((MessageID)messageIndex, eventObject);                
				}
			}
		}

		/// <summary>
		/// Sets the observer as subscribed to message
		/// </summary>
		/// <param name="subscribe">If the observer should be subscribing(true) or unsubscribing (false).</param>
		/// <param name="observer">Game Object to affect.</param>
		public void SetSubscribeToMessageState(bool subscribe, IMessageObserver observer)
		{			
			object lockObject;
			if(subscribe)
			{
				lockObject = ThreadLockSubcribeList;
			}
			else
			{
				lockObject = ThreadLockUnsubcribeList;
			}
			// Only the queue for the requested direction is locked, so subscribes and unsubscribes
			// from different threads do not block each other.
			lock(lockObject)
			{
				if(subscribe)
				{
					subcribeList.Add(observer);
				}
				else
				{
					unsubcribeList.Add(observer);
				}
			}
		}

		/// <summary>
		/// Deinitializes the observer list.
		/// </summary>
		public void Deinitialize()
		{
			lock(ThreadLockObserverList)
			{
				observerList.Clear();
			}
		}

		//Utility SUBSCRIBE / UNSUBSCRIBE function
		/// <summary>
		/// Sets the observer as subscribed to message. Helper function of SetSubscribeToMessageState.
		/// </summary>
		/// <param name="subscribe">If the observer should be subscribing(true) or unsubscribing (false).</param>
		/// <param name="observer">Game Object to affect.</param>
		void DeferredSetSubscribeToMessageState(bool subscribe, IMessageObserver observer)
		{			
			lock(ThreadLockObserverList)
			{
				// Ignores duplicate subscribes and unsubscribes of observers that are not present,
				// so each observer appears at most once.
				if(subscribe == observerList.Contains(observer))
				{
					//Should not happen under normal scenarios.
					//Observer is already subscribed
					//Observer is not registered and trying to unsubscribe
					return;
				}
				if(subscribe)
				{	
					observerList.Add(observer);               
				}
				else
				{
					observerList.Remove(observer);
				}
			}
		}

		/// <summary>
		/// Should we allow the message system to send messages?
		/// </summary>
		public bool EnableState = true;

	}
}
