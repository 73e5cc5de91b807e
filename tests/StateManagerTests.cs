/*
 * State holders, subscriptions, derived StateFuncs, string-named conditions and the OnStateEnabler
 * component are tested together. Every test instance publishes a fresh MeetingRoomState (People 0,
 * Topic null) in its constructor and unpublishes it in Dispose, while LobbyState stays unpublished
 * unless a test publishes it. Conditions name their holder and field as text and resolve them on
 * Init, and subscriptions are keyed by the test object and cleared at the end of each test.
 */
using System.Collections.Generic;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    // Holders as the project declares them (004): public StateFields on a StateHolder<T>.
    public class MeetingRoomState : StateHolder<MeetingRoomState>
    {
        /// <summary>
        /// The initial value is 0.
        /// </summary>
        public StateField<int> People = new StateField<int>(0, null);
        public StateField<string> Topic = new StateField<string>(null, null);
    }

    public class LobbyState : StateHolder<LobbyState>
    {
        public StateField<bool> Open = new StateField<bool>(false, null);
    }

    public class StateManagerTests : TestBase
    {
        readonly MeetingRoomState _room = new MeetingRoomState();

        /// <summary>
        /// xUnit builds a new instance per test, so each test works with its own newly published
        /// room.
        /// </summary>
        public StateManagerTests() => _room.Publish();

        public override void Dispose()
        {
            // Unpublishing before base disposal keeps this room from being found through
            // GetSingleton by later tests.
            _room.UnPublish();
            base.Dispose();
        }

        static StateCondition Condition(params StateConditionTerm[] terms)
        {
            var condition = new StateCondition();
            condition.ConditionTerms.AddRange(terms);
            return condition;
        }

        /// <summary>
        /// MatchValue is text compared with the field's value; the operator defaults to Equal.
        /// </summary>
        static StateConditionTerm Term(string holder, string field, string value, OperatorType op = OperatorType.Equal) =>
            new StateConditionTerm { StateHolderType = holder, FieldName = field, MatchValue = value, MatchType = op };

        [Fact]
        public void Published_field_notifies_subscriber_and_drives_funcs_and_conditions()
        {
            var room = SynergyStateManager.GetSingleton<MeetingRoomState>();
            Assert.Same(_room, room);
            var seen = new List<int>();
            // The subscriber runs once at subscription, giving 0. The second Set(5) changes
            // nothing and adds no call, hence {0, 5}.
            SynergyStateManager.Subscribe(this, () => seen.Add(room.People.Value), room.People);
            var crowded = new StateFunc<bool>(false, () => SynergyStateManager.GetSingleton<MeetingRoomState>().People.Value > 3);
            var full = Condition(Term("MeetingRoomState", "People", "5"));
            // The condition is evaluated only after Init.
            full.Init();

            Assert.False(crowded.Value);
            Assert.False(full.IsTrue);
            room.People.Set(5);
            room.People.Set(5);
            Assert.Equal(new[] { 0, 5 }, seen);
            Assert.True(crowded.Value);
            Assert.True(full.IsTrue);
            // Setting People to 2 turns both the StateFunc and the condition false again.
            room.People.Set(2);
            Assert.False(crowded.Value);
            Assert.False(full.IsTrue);
            SynergyStateManager.ClearAllSubscriptions(this);
            crowded.Dispose();
            full.Dispose();
        }

        [Fact]
        public void Fields_of_an_unpublished_holder_are_refused_and_stay_silent()
        {
            var lobby = new LobbyState();
            int calls = 0;
            SynergyStateManager.Subscribe(this, () => calls++, lobby.Open);
            lobby.Open.Set(true);
            // Fields of an unpublished holder run no callback, not even the one at subscription.
            Assert.Equal(0, calls);
            Assert.Null(SynergyStateManager.GetSingleton<LobbyState>(true));

            lobby.Publish();
            lobby.UnPublish();
            // Unpublishing invalidates the holder's fields, and the singleton lookup returns null
            // again.
            Assert.False(lobby.Open.Valid);
            Assert.Null(SynergyStateManager.GetSingleton<LobbyState>(true));
        }

        [Fact]
        public void Callbacks_inside_CallbackAsOne_run_once_at_its_end()
        {
            int calls = 0;
            SynergyStateManager.Subscribe(this, () => calls++, _room.People, _room.Topic);
            SynergyStateManager.CallbackAsOne(() =>
            {
                _room.People.Set(3);
                _room.Topic.Set("plan");
                // The call made at subscription is the only one so far; the callbacks for both
                // Sets are held back.
                Assert.Equal(1, calls);
            });
            // The two Sets inside the block add one call together, at the block's end.
            Assert.Equal(2, calls);
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        [Fact]
        public void Waiters_get_a_holder_when_it_is_published()
        {
            var task = SynergyStateManager.GetSingletonAsync<LobbyState>(this);
            bool waited = false;
            SynergyStateManager.WaitForSingleton<LobbyState>(this, () => waited = true);
            // Neither the task nor the callback completes while no LobbyState is published.
            Assert.False(task.IsCompleted || waited);

            var lobby = new LobbyState();
            lobby.Publish();
            // The task completes within a few engine frames after publishing, with the published
            // instance as its result.
            Assert.True(Engine.RunUntil(() => task.IsCompleted, 5));
            Assert.Same(lobby, task.Result);
            Assert.True(waited);
            lobby.UnPublish();
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        [Fact]
        public void Condition_groups_are_or_ed_and_unknown_holders_make_it_invalid()
        {
            // The OrOperatorConstant term splits the terms into two groups. At the start, People 0
            // and Topic null make both groups false. After People becomes 1, the second group
            // (People != 0) holds.
            var either = Condition(Term("MeetingRoomState", "People", "1"), Term("MeetingRoomState", "Topic", "x"),
                Term(StateConditionTerm.OrOperatorConstant, "", ""), Term("MeetingRoomState", "People", "0", OperatorType.NotEqual));
            either.Init();
            Assert.False(either.IsTrue);
            _room.People.Set(1);
            Assert.True(either.IsTrue);

            var broken = Condition(Term("NoSuchState", "People", "1"));
            var reports = new List<bool>();
            broken.OnValueChanged += (valid, isTrue) => reports.Add(valid);
            broken.Init();
            // A condition that names an unknown holder reports invalid twice during Init.
            Assert.Equal(new[] { false, false }, reports);
            either.Dispose();
            broken.Dispose();
        }

        [Fact]
        public void OnStateEnabler_shows_its_object_while_the_condition_holds()
        {
            var panel = new GameObject("Panel", typeof(SetupConditionsInChildren));
            var badge = new GameObject("Badge");
            badge.transform.SetParent(panel.transform);
            badge.AddComponent<OnStateEnabler>().Condition.ConditionTerms.Add(Term("MeetingRoomState", "Topic", "plan"));

            // After one frame the enabler has evaluated its condition and hidden the badge, since
            // Topic is still null.
            Engine.Frame();
            Assert.False(badge.activeSelf);
            _room.Topic.Set("plan");
            // The badge shows as soon as Topic is set, without another frame.
            Assert.True(badge.activeSelf);
        }
    }
}
