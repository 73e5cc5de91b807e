/*
 * Tests the message bus's threading. A message sent on another thread is queued until a frame
 * dispatches it on the thread that dispatches. On that thread itself, a message is delivered at
 * once unless its id is disabled or the observer has unsubscribed. Each test instance adds a
 * processor object and subscribes a handler that collects ScenarioUpdated payloads. Dispose undoes
 * the subscription and the enable flag because MessageManager is reached statically and outlives
 * the instance. A stress test drives one MessageObservers list directly from two threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MessageSystem;
using MessageSystem.Util;
using TorvoLia;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    public class MessageBusTests : TestBase
    {
        /// <summary>
        /// Payloads delivered to the ScenarioUpdated subscription made in the constructor.
        /// </summary>
        readonly List<object> _received = new List<object>();
        readonly MessageObserverHandler _handler;

        public MessageBusTests()
        {
            UnityLog.Install();
            // Engine.Frame is what delivers queued cross-thread messages in the tests below,
            // through this processor object.
            new GameObject("System", typeof(MessageManagerProcessor));
            _handler = MessageManager.SubscribeToMessage(MessageID.ScenarioUpdated, (id, payload) => _received.Add(payload));
        }

        public override void Dispose()
        {
            MessageManager.UnsubscribeFromMessage(MessageID.ScenarioUpdated, _handler);
            // One test disables ScenarioUpdated, and re-enabling it here keeps a later test from
            // starting with the id switched off.
            MessageManager.SetEnableState(MessageID.ScenarioUpdated, true);
            base.Dispose();
        }

        [Fact]
        public void A_message_from_another_thread_waits_for_the_subscribers_thread_to_dispatch()
        {
            var sender = new Thread(() => MessageManager.SendMessage(MessageID.ScenarioUpdated, 7));
            sender.Start();
            // Join guarantees that the send has finished, so the empty list shows the message is
            // held rather than still in flight.
            sender.Join();
            Assert.Empty(_received);
            Engine.Frame();
            Assert.Equal(new object[] { 7 }, _received);
            // A second frame must not deliver the same message again.
            Engine.Frame();
            Assert.Single(_received);
        }

        [Fact]
        public void Messages_queued_from_another_thread_arrive_each_under_its_own_id()
        {
            var received = new List<(MessageID, object)>();
            var handler = new MessageObserverHandler((id, payload) => received.Add((id, payload)));
            MessageManager.SetSubscribeToMessageState(MessageID.ScenarioLoaded, true, handler);
            MessageManager.SetSubscribeToMessageState(MessageID.ScenarioFinished, true, handler);
            var sender = new Thread(() =>
            {
                MessageManager.SendMessage(MessageID.ScenarioLoaded, "loaded");
                MessageManager.SendMessage(MessageID.ScenarioFinished, "finished");
            });
            sender.Start();
            sender.Join();
            Engine.Frame();
            // Order is kept across the two ids, and each payload comes with the id it was sent
            // under.
            Assert.Equal(new[] { (MessageID.ScenarioLoaded, (object)"loaded"), (MessageID.ScenarioFinished, "finished") }, received);
        }

        [Fact]
        public void Messages_sent_from_another_thread_while_the_owning_thread_dispatches_all_arrive()
        {
            const int count = 20000, index = (int)MessageID.ScenarioLoaded;
            var observers = new MessageObservers(); // one message's list, as MessageManager keeps it
            var received = new List<object>();
            var subscribed = new ManualResetEventSlim();
            bool sent = false;
            // This thread subscribes and dispatches first, then keeps dispatching until the sender
            // is done. The last DispatchMessages call collects messages queued after the final
            // check of sent.
            var dispatcher = new Thread(() =>
            {
                observers.SetSubscribeToMessageState(true, new MessageObserverHandler((id, payload) => received.Add(payload)));
                observers.DispatchMessages(index);
                subscribed.Set();
                while (!Volatile.Read(ref sent))
                    observers.DispatchMessages(index);
                observers.DispatchMessages(index);
            }) { IsBackground = true };
            var sender = new Thread(() =>
            {
                // Sending waits until the dispatcher has subscribed, so every one of the count
                // messages has an observer.
                subscribed.Wait();
                var late = new MessageObserverHandler((id, payload) => { });
                for (int i = 0; i < count; i++)
                {
                    observers.SetSubscribeToMessageState(true, late); // a subscription pending at each send
                    observers.SendMessage(index, i);
                }
                Volatile.Write(ref sent, true);
            }) { IsBackground = true };
            dispatcher.Start();
            sender.Start();
            // The timeouts turn a deadlock between the two threads into a failure instead of a
            // hung run.
            Assert.True(sender.Join(TimeSpan.FromSeconds(60)) && dispatcher.Join(TimeSpan.FromSeconds(5)), "the two threads wait on each other");
            // All 20000 payloads must arrive, none lost and in sending order, even with a
            // subscription pending at each send.
            Assert.Equal(Enumerable.Range(0, count).Cast<object>(), received);
        }

        [Fact]
        public void On_its_own_thread_a_message_arrives_at_once_unless_disabled_or_unsubscribed()
        {
            MessageManager.SendMessage(MessageID.ScenarioUpdated, "a");
            MessageManager.SetEnableState(MessageID.ScenarioUpdated, false);
            // While the id is disabled the message is dropped, not queued: the frame below
            // delivers nothing.
            MessageManager.SendMessage(MessageID.ScenarioUpdated, "dropped");
            MessageManager.SetEnableState(MessageID.ScenarioUpdated, true);
            Engine.Frame();
            MessageManager.UnsubscribeFromMessage(MessageID.ScenarioUpdated, _handler);
            MessageManager.SendMessage(MessageID.ScenarioUpdated, "late");
            // Only the message sent while enabled and subscribed arrives; "late" goes unseen after
            // unsubscribing.
            Assert.Equal(new object[] { "a" }, _received);
        }

        [Fact]
        public void A_null_observer_is_reported_and_removed_at_dispatch()
        {
            var errors = new List<string>();
            Application.LogCallback log = (text, trace, type) => errors.Add(text);
            Application.logMessageReceived += log;
            MessageManager.SetSubscribeToMessageState(MessageID.ScenarioUpdated, true, null);
            // Over two frames exactly one error is expected, which shows the null entry is removed
            // after it is first reported.
            Engine.RunFrames(2);
            Application.logMessageReceived -= log;
            Assert.Single(errors, e => e.Contains("was not unsubscribed correctly"));
        }
    }
}
