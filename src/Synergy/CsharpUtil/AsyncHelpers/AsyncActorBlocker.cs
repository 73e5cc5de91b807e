/*
 * Serializes async actors through a single-slot semaphore, so only one actor holds the lock at a
 * time and the rest queue behind it. ActorWaitForLock registers a uniquely suffixed key in the
 * waiter table, then waits on the semaphore, or tries once without waiting when instant is set. A
 * non-null return is the key the caller must later pass to ActorReleaseLock. Destroy cancels every
 * pending wait, and whichever call leaves the waiter table empty after destruction disposes the
 * semaphore and token source.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Synergy.CsharpUtil.AsyncHelpers
{
    public class AsyncActorBlocker
    {
        /// <summary>
        /// Suffix counter that makes each requested key distinct, so two actors with the same name
        /// get separate entries.
        /// </summary>
        private long _nextUniqueKey = 0;
        SemaphoreSlim _useLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds the current lock holder as well as queued actors; an entry is removed only when
        /// its actor gives up or releases.
        /// </summary>
        Dictionary<string, int> _waiters = new Dictionary<string, int>();
        private string? _locker;
        CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _destroyed;

        public override string ToString()
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            result.Append("Actor Blocker ");
            // The holder stays in the table, so the blocker reports Open only when nobody holds or
            // awaits the lock.
            if (_waiters.Count == 0)
            {
                result.Append("Open");
            }
            else
            {
                result.Append($"Locked by {_locker} ");
                result.Append($"Waiting {_waiters.Count}\n");
                foreach (var entry in _waiters)
                {
                    result.Append($"  {entry.Key}: {entry.Value}\n");
                }
            }
            return result.ToString();
        }

        public void Destroy()
        {
            _destroyed = true;
            // Wakes pending WaitAsync calls with OperationCanceledException, and they then clean
            // up in ActorWaitForLock.
            _cts.Cancel();
        }

        public async Task<string> ActorWaitForLock(string actorKey, bool instant = false)
        {
            // For example, "Door" with the counter at 3 becomes "Door_3" and the counter moves to
            // 4.
            actorKey = $"{actorKey}_{_nextUniqueKey++}";
            try
            {
                if (_destroyed)
                {
                    return null;
                }

                if (_waiters.Count > 0)
                {
                    Debug.Log($"[Actor] {actorKey} must wait for \n{this.ToString()}");
                }

                // Registered before waiting, so ToString and the disposal checks count this actor
                // while it is queued.
                AddActorKey(_waiters, actorKey);

                if (instant)
                {
                    // A zero timeout returns false at once if another actor holds the lock, and
                    // the key is then withdrawn.
                    var success = await _useLock.WaitAsync(0, _cts.Token);
                    if (success)
                    {
                        _locker = actorKey;
                        return actorKey;
                    }
                    else
                    {
                        RemoveActorKey(_waiters, actorKey);
                        return null;
                    }
                }
                try
                {
                    await _useLock.WaitAsync(_cts.Token);
                }
                catch (System.OperationCanceledException)
                {
                    RemoveActorKey(_waiters, actorKey);
                    // The last cancelled waiter after Destroy disposes the shared primitives.
                    if (_destroyed && _waiters.Count == 0)
                    {
                        _useLock.Dispose();
                        _cts.Dispose();
                    }
                    return null;
                }
                // The lock was acquired, but destruction happened meanwhile, so it is handed
                // straight back.
                if (_destroyed || _cts.IsCancellationRequested)
                {
                    RemoveActorKey(_waiters, actorKey);
                    ReleaseOrDestroy();
                    return null;
                }

                _locker = actorKey;

                return actorKey;
            }
            catch (System.ObjectDisposedException)
            {
                Debug.LogWarning($"[Actor]WaitForLock called on destroyed AsyncActorBlocker");
                return null;
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[ACTOR] Unexpected exception in ActorWaitForLock: {ex.Message}");
                return null;
            }
        }

        private void AddActorKey(Dictionary<string, int> actors, string actorKey)
        {
            // A missing key starts at zero, so a new key gets the count 1.
            if (!actors.TryGetValue(actorKey, out var waiters)) waiters = 0;
            waiters++;
            actors[actorKey] = waiters;
        }

        private int RemoveActorKey(Dictionary<string, int> actors, string actorKey)
        {
            // An unknown key is logged and reported as 0 without changing the table.
            if (!actors.TryGetValue(actorKey, out var waiters))
            {
                Debug.LogError($"[ACTOR] Trying to remove unknown actor: " + actorKey);
                return 0;
            }
            waiters--;
            if (waiters == 0)
            {
                actors.Remove(actorKey);
            }
            else
            {
                actors[actorKey] = waiters;
            }
            return waiters;
        }

        /// <summary>
        /// Expects the key returned by ActorWaitForLock, not the caller's original name.
        /// </summary>
        public void ActorReleaseLock(string actorKey)
        {
            RemoveActorKey(_waiters, actorKey);
            ReleaseOrDestroy();
        }

        private void ReleaseOrDestroy()
        {
            // After Destroy, this disposes only once no actor remains registered; otherwise it
            // frees the slot for the next waiter.
            if (_destroyed && _waiters.Count == 0)
            {
                _useLock.Dispose();
                _cts.Dispose();
            }
            else
            {
                _locker = null;
                _useLock.Release();
            }
        }
    }
}
