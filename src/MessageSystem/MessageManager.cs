using System;
using TorvoLia;
using BelvoTo.CSharpUtil;


namespace MessageSystem {
    /// <summary>
    /// Messages are indexed by the integer value of MessageID, so every enum value must stay
    /// between zero and the member count minus one.
    /// </summary>
    public class MessageManager : CSharpSingleton<MessageManager> {


        //When messages are sent from different threads, we need to make sure everything happens correctly..
        private static readonly object threadLock = new object();


        /// <summary>
        /// An array of MessageList objects, indexable with the enum of MessageID
        /// </summary>
        private static MessageObservers[] messageObserverArray = null;

        /// <summary>
        /// Initialize the MessageSystem to receive messages.
        /// NOTE: This should only be called once from main-thread
        /// </summary>
        public static void Initialize() {
            lock ( threadLock ) {
                // Repeated calls keep the existing observers.
                if ( messageObserverArray != null )
                    return;

                // Sized from the member count, so MessageID values must be contiguous from zero;
                // an explicit gap would leave high values out of range.
                int numMessages = Enum.GetNames(typeof(MessageID)).Length;
                messageObserverArray = new MessageObservers[numMessages];
                for ( int i = 0; i < numMessages; ++i ) {
                    messageObserverArray[i] = null;
                }
            }

        }

        /// <summary>
        /// Clears all observers on all messages
        /// NOTE: Only call this from main-thread.
        /// </summary>
        public static void Deinitialize() {
            lock ( threadLock ) {
                if ( messageObserverArray == null )
                    return;

                // Each list is cleared before its slot is dropped, so handlers held elsewhere
                // receive nothing more.
                for ( int i = 0; i < messageObserverArray.Length; ++i ) {
                    if ( messageObserverArray[i] != null ) {
                        messageObserverArray[i].Deinitialize();
                        messageObserverArray[i] = null;
                    }
                }
                messageObserverArray = null;
            }
        }

        /// <summary>
        /// Makes sure MessageSystem is set up properly.
        /// </summary>
        static void EnsureInitialize() {
            // The lock is re-entrant, so calling Initialize while holding it does not deadlock.
            lock ( threadLock ) {
                if ( messageObserverArray == null )
                    Initialize();
            }
        }

        /// <summary>
        /// Checks if a message is valid
        /// </summary>
        /// <param name="messageID">The message enum.</param>
        /// <param name="messageIndex">The int value of the message</param>
        /// <returns>True if message is valid, false otherwise</returns>
        private static bool IsValidMessage(MessageID messageID, out int messageIndex) {
            lock ( threadLock ) {
                messageIndex = (int)messageID;
                // Out-of-range casts such as (MessageID)99 are rejected here rather than throwing
                // on the array index.
                return (messageIndex >= 0 && messageIndex < messageObserverArray.Length);
            }
        }

        /// <summary>
        /// Log an exception to TorvoLia core. Use this for exceptions where message is not directly known.
        /// </summary>
        /// <param name="baseString">Method where the exception was thrown.</param>
        /// <param name="e">The exception that was throw.</param>
        public static void LogException(string baseString, Exception e) {
            // Silently drops the entry when no logger has been assigned.
            if ( Core.Log != null )
                Core.Log.Log(string.Format("#Exception in: {0} \r\nMessage: {1}\r\nStackTrace: {2}", baseString, e.Message, e.StackTrace));
        }

        /// <summary>
        /// Log an exception to TorvoLia core. Use this when the message that caused the exception is known.
        /// </summary>
        /// <param name="baseString">Method where the exception was thrown.</param>
        /// <param name="e">The exception that was throw.</param>
        /// <param name="messageID">The message that caused the exception.</param>
        public static void LogException(string baseString, Exception e, MessageID messageID) {
            if ( Core.Log != null )
                Core.Log.Log(string.Format("#Exception in {0} :\r\nMessageID: {1}\r\nMessage: {2}\r\nStackTrace: {3}", baseString, messageID.ToString(), e.Message, e.StackTrace));
        }

        /// <summary>
        /// Distribute the message to the observers.
        /// NOTE: This function can only be called from main thread
        /// </summary>
        public static void DispatchMessages() {
            try {
                // Reads the array without the lock; a concurrent Deinitialize can null it
                // mid-loop, and the resulting exception is logged rather than thrown.
                if ( messageObserverArray != null ) {
                    for ( int i = 0; i < messageObserverArray.Length; ++i ) {
                        if ( messageObserverArray[i] != null )
                            messageObserverArray[i].DispatchMessages(i);
                    }
                }
            } catch ( Exception e ) {
                // One failing list stops dispatch for all later indices in this pass.
                LogException("DispatchMessages", e);
            }
        }

        /// <summary>
        /// Cause a message to be sent.
        /// NOTE: This is valid to call from any thread.
        /// </summary>
        /// <param name="messageID">Message ID.</param>
        /// <param name="eventObject">Event object.</param>
        public static void SendMessage(MessageID messageID, object eventObject = null) {
            try {
                EnsureInitialize();

                int messageIndex;
                MessageObservers subscribers = null;
                if ( IsValidMessage(messageID, out messageIndex) )
                    subscribers = messageObserverArray[messageIndex];

                // Disabled messages are dropped, not queued, so they are lost rather than
                // delivered when re-enabled.
                if ( subscribers != null && subscribers.EnableState == true )
                    subscribers.SendMessage(messageIndex, eventObject);
            } catch ( Exception e ) {
                // Errors are logged instead of thrown, so callers on worker threads never see a
                // failure.
                LogException("SendMessage", e, messageID);
            }
        }

        /// <summary>
        /// Subscribes the observer to a message.
        /// NOTE: This is valid to call from any thread.
        /// </summary>
        /// <param name="messageID">Message ID.</param>
        /// <param name="subscribe">Type of subscription.</param>
        /// <param name="observer">Observer.</param>
        public static void SetSubscribeToMessageState(MessageID messageID, bool subscribe, IMessageObserver observer) {
            try {
                EnsureInitialize();

                int messageIndex;
                if ( IsValidMessage(messageID, out messageIndex) ) {
                    MessageObservers subscribers = null;
                    // The null check is outside the lock, so two threads can each create a list
                    // and the later one replaces the first, losing whatever was queued on it.
                    if ( messageObserverArray[messageIndex] == null ) {
                        lock ( threadLock ) {
                            messageObserverArray[messageIndex] = new MessageObservers();
                        }

                    }
                    subscribers = messageObserverArray[messageIndex];
                    // Subscriptions are only queued here; they take effect on the next SendMessage
                    // or DispatchMessages.
                    if( subscribers != null)
                        subscribers.SetSubscribeToMessageState(subscribe, observer);                    
                }
            } catch ( Exception e ) {
                LogException("SetSubscribeToMessageState", e, messageID);
            }
        }


        /// <summary>
        /// Subscribe to a message with action
        /// NOTE: This is valid to call from any thread.
        /// </summary>
        /// <param name="messageID">Message ID.</param>
        /// <param name="callback">Callback.</param>
        public static MessageObserverHandler SubscribeToMessage(MessageID messageID, Action<MessageID, object> callback) {
            // The handler records the calling thread, so callbacks run on the thread that
            // subscribes.
            MessageObserverHandler handler = new MessageObserverHandler(callback);
            SetSubscribeToMessageState(messageID, true, handler);
            // Keep the returned handler; it is the only key for UnsubscribeFromMessage.
            return handler;
        }

        /// <summary>
        /// Unsubscribe to a message with action
        /// NOTE: This is valid to call from any thread.
        /// </summary>
        /// <param name="messageID">Message ID.</param>
        /// <param name="handler">Message observer handler</param>
        public static void UnsubscribeFromMessage(MessageID messageID, MessageObserverHandler handler) {
            // An unsubscribe queued before its matching subscribe is applied is ignored, because
            // subscribes are processed first.
            SetSubscribeToMessageState(messageID, false, handler);
        }

        /// <summary>
        /// Sets the enable state of a message. If a message is disable, all subscribers will ignore the event, 
        /// but still be subscribed. Messages are enable by default.
        /// NOTE: This is valid to call from any thread.
        /// </summary>
        /// <param name="messageID">Message ID.</param>
        /// <param name="enableState">Enable state.</param>
        public static void SetEnableState(MessageID messageID, bool enableState) {
            try {
                EnsureInitialize();
                int messageIndex;
                // A message that nobody has subscribed to has no list yet, so its enable state
                // cannot be set and stays enabled.
                if ( IsValidMessage(messageID, out messageIndex) && messageObserverArray[messageIndex] != null )
                    messageObserverArray[messageIndex].EnableState = enableState;
            } catch ( Exception e ) {
                LogException("SetEnableState", e, messageID);
            }
        }
    }
}
