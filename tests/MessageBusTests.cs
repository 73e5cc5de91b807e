using System.Collections.Generic;
using System.Threading;
using MessageSystem;
using MessageSystem.Util;
using TorvoLia;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// Each test subscribes to ScenarioUpdated with a fresh handler. MessageManager is called
    /// statically, so its subscriptions and enable states outlive a test instance, and Dispose
    /// undoes them.
    /// </summary>
    public class MessageBusTests : TestBase
    {
        readonly List<object> _received = new List<object>();
        readonly MessageObserverHandler _handler;

        public MessageBusTests()
        {
            UnityLog.Install();
            // The first test needs a frame to deliver the other thread's message, and frames run
            // this processor's object.
            new GameObject("System", typeof(MessageManagerProcessor));
            // Payloads are recorded in arrival order, so the asserts check both which payloads
            // arrived and their order.
            _handler = MessageManager.SubscribeToMessage(MessageID.ScenarioUpdated, (id, payload) => _received.Add(payload));
        }

        public override void Dispose()
        {
            MessageManager.UnsubscribeFromMessage(MessageID.ScenarioUpdated, _handler);
            // Re-enabled here as well, so a test that fails between disabling and enabling leaves
            // no disabled ID behind.
            MessageManager.SetEnableState(MessageID.ScenarioUpdated, true);
            base.Dispose();
        }

        [Fact]
        public void A_message_from_another_thread_waits_for_the_subscribers_thread_to_dispatch()
        {
            var sender = new Thread(() => MessageManager.SendMessage(MessageID.ScenarioUpdated, 7));
            sender.Start();
            // Join makes sure the send has returned before the list is checked.
            sender.Join();
            Assert.Empty(_received);
            Engine.Frame();
            Assert.Equal(new object[] { 7 }, _received);
            // A second frame adds nothing, so the queued message is handed over once.
            Engine.Frame();
            Assert.Single(_received);
        }

        [Fact]
        public void On_its_own_thread_a_message_arrives_at_once_unless_disabled_or_unsubscribed()
        {
            // Sent on the subscriber's own thread, this is delivered before any frame.
            MessageManager.SendMessage(MessageID.ScenarioUpdated, "a");
            MessageManager.SetEnableState(MessageID.ScenarioUpdated, false);
            MessageManager.SendMessage(MessageID.ScenarioUpdated, "dropped");
            MessageManager.SetEnableState(MessageID.ScenarioUpdated, true);
            // The frame shows that "dropped" was discarded rather than held back until the ID was
            // re-enabled.
            Engine.Frame();
            MessageManager.UnsubscribeFromMessage(MessageID.ScenarioUpdated, _handler);
            MessageManager.SendMessage(MessageID.ScenarioUpdated, "late");
            Assert.Equal(new object[] { "a" }, _received);
        }

        [Fact]
        public void A_null_observer_is_reported_and_removed_at_dispatch()
        {
            var errors = new List<string>();
            Application.LogCallback log = (text, trace, type) => errors.Add(text);
            Application.logMessageReceived += log;
            MessageManager.SetSubscribeToMessageState(MessageID.ScenarioUpdated, true, null);
            // The null observer is caught when dispatch runs, so frames are needed. After two
            // frames there is still one report, which shows it was removed after the first.
            Engine.RunFrames(2);
            Application.logMessageReceived -= log;
            Assert.Single(errors, e => e.Contains("was not unsubscribed correctly"));
        }
    }
}
