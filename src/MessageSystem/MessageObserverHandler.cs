/*
 * Wraps a callback as a message observer bound to the thread that built it. A message arriving on
 * that thread while no handler callback is running runs the callback at once, with exceptions
 * logged. Otherwise the message is queued in MessageBox as an id/payload pair, which
 * MessageObservers.DispatchMessages drains on the owning thread.
 */
using System;
using System.Collections.Generic;
using TorvoLia;
using TorvoLia.Localization;
using Type = System.Type;

namespace MessageSystem {
    public class MessageObserverHandler : IMessageObserver {
        /// <summary>
        /// Static, so shared by every handler: a callback that sends a message which reaches
        /// another handler on the same thread queues it instead of nesting.
        /// </summary>
        private static bool isAlreadyCalling = false;

        public Action<MessageID, object> CurrentAction { get; set; }

        #region IMessageObserver implementation
        public int ThreadID { get; set; }
        public IList<object> MessageBox { get; set; }
        #endregion

        /// <summary>
        /// MessageObserverHandler constructor
        /// </summary>
        public MessageObserverHandler(Action<MessageID, object> action) {
            ThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;        //Save the id of the current thread
            MessageBox = new List<object>();

            if ( action == null )
                throw new ArgumentNullException("#Exception! Action is null.");

            CurrentAction = action;
        }

        /// <summary>
        /// This function will handle the callbacks from the action
        /// </summary>        
        public void OnMessageReceived(MessageID messageID, object messageContent) {
            if ( System.Threading.Thread.CurrentThread.ManagedThreadId == ThreadID && !isAlreadyCalling) {
                isAlreadyCalling = true;
                try {
                    CurrentAction(messageID, messageContent);
                } catch ( Exception e ) {
                    MessageManager.LogException("OnMessageReceived", e, messageID);
                }
                isAlreadyCalling = false;
            } else {

                // The list itself is the lock, since the dispatcher locks the same object while
                // copying and clearing it.
                lock ( MessageBox ) {
                    MessageBox.Add(new KeyValuePair<MessageID, object>(messageID, messageContent));         //add the event to the messages pool                            
                }
            }
        }
    }
}
