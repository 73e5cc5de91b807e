/*
 * Tests AsyncActorBlocker, a lock that ActorWaitForLock hands out as a task of a handle string
 * made of the name and a counter, e.g. "door_0" and then "door_1". ActorReleaseLock passes the
 * lock to the next waiter. Destroy completes every pending waiter with null, and any later request
 * also gets null.
 */
using Synergy.CsharpUtil.AsyncHelpers;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    public class AsyncActorBlockerTests : TestBase
    {
        readonly AsyncActorBlocker _blocker = new AsyncActorBlocker();

        // A released waiter resumes through a pool thread, so frames take real time here.
        public AsyncActorBlockerTests() => Engine.RealTime = true;

        [Fact]
        public void A_second_actor_waits_until_the_first_releases()
        {
            var first = _blocker.ActorWaitForLock("door");
            Assert.Equal("door_0", first.Result);
            var second = _blocker.ActorWaitForLock("door");
            Engine.RunFrames(3);
            Assert.False(second.IsCompleted);

            _blocker.ActorReleaseLock(first.Result);
            Assert.True(Engine.RunUntil(() => second.IsCompleted, 60));
            Assert.Equal("door_1", second.Result);
        }

        [Fact]
        public void An_instant_try_fails_while_held_and_destroying_frees_the_waiters()
        {
            string holder = _blocker.ActorWaitForLock("a").Result;
            // "b" is refused while "a" holds the lock, so requests with different names still wait
            // for the same lock; an instant request gets null instead of waiting.
            Assert.Null(_blocker.ActorWaitForLock("b", instant: true).Result);
            var waiting = _blocker.ActorWaitForLock("c");

            _blocker.Destroy();
            Assert.True(Engine.RunUntil(() => waiting.IsCompleted, 60));
            Assert.Null(waiting.Result);
            Assert.Null(_blocker.ActorWaitForLock("d").Result);
            _blocker.ActorReleaseLock(holder);
        }
    }
}
