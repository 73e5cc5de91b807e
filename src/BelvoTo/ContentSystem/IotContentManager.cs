/*
 * Polls the latest IoT values for registered data points and hands each result to the callbacks
 * registered under its composite key. While the component is enabled, a coroutine calls CheckPoll
 * about once a second. CheckPoll starts a request only when none is in flight, the timing rules in
 * IsReadyToPoll allow it, and at least one key is registered. DoPoll sends every key in a single
 * StorageManager request. The success callback dispatches the values, and both callbacks clear the
 * in-flight flag. _lastPollTime and _polling are the shared state that gates the next request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem
{
    public class IotContentManager : MonoBehaviour
    {
        /// <summary>
        /// MinPollInterval is the elapsed time after which IsReadyToPoll always allows a poll.
        /// MaxPollInterval is the elapsed time below which it never does.
        /// </summary>
        [SerializeField] public float MinPollInterval = 60f; // 1 min
        [SerializeField] public float MaxPollInterval = 2f; // 2 seconds
        /// <summary>
        /// Once this many seconds pass, an unanswered request no longer blocks new ones.
        /// </summary>
        [SerializeField] public float PollTimeout = 30f; // 30 seconds

        /// <summary>
        /// One list per composite key. Each AddDataPoint call adds its own entry, so the same
        /// callback can appear more than once under a key.
        /// </summary>
        [SerializeField] Dictionary<string, List<IotDataPointPoller>> DataPointPollers = new();

        private float _lastPollTime;
        private bool _polling;
        private System.Collections.IEnumerator _pollCoroutine;

        private void Awake()
        {
            Debug.Log("Initialized new IoTContentManager");
        }

        private void OnDestroy()
        {
            Debug.Log("Destroyed IoTContentManager");
        }

        private void OnEnable()
        {
            // Stops any earlier coroutine first, so re-enabling never leaves two polling loops
            // running.
            CleanUp();
            _pollCoroutine = PollCoroutine();
            StartCoroutine(_pollCoroutine);
        }

        private void OnDisable()
        {
            CleanUp();
        }

        private void Destroy()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            if (_pollCoroutine != null)
            {
                StopCoroutine(_pollCoroutine);
                _pollCoroutine = null;
            }
        }


        public void ForceUpdate()
        {
            // Zeroing the timestamp makes the elapsed time equal Time.time, so the interval checks
            // usually pass at once. A request that is still in flight blocks it anyway.
            _lastPollTime = 0;
            CheckPoll();
        }

        public void AddDataPoint(IotDataPoint dataPoint, Action<IotDataPoint> onValueUpdated)
        {
            IotDataPointPoller newPoller = new IotDataPointPoller()
            {
                DataPoint = dataPoint,
                OnValueUpdated = onValueUpdated
            };
            if (!DataPointPollers.ContainsKey(dataPoint.CompositeKey))
            {
                DataPointPollers.Add(dataPoint.CompositeKey, new List<IotDataPointPoller>());
            }

            DataPointPollers[dataPoint.CompositeKey].Add(newPoller);
        }
        public void RemoveDataPoint(IotDataPoint dataPoint, Action<IotDataPoint> onValueUpdated)
        {
            if (!DataPointPollers.ContainsKey(dataPoint.CompositeKey))
            {
                // Already doesn't contain it
                return;
            }

            var pollers = DataPointPollers[dataPoint.CompositeKey];
            // Removes only the first poller whose callback is the same delegate. It drops the key
            // when its list empties, so that key is no longer requested.
            for (var i = 0; i < pollers.Count; ++i)
            {
                if (pollers[i].OnValueUpdated != onValueUpdated)
                {
                    continue;
                }
                
                pollers.RemoveAt(i);
                if (pollers.Count == 0)
                {
                    DataPointPollers.Remove(dataPoint.CompositeKey);
                }
                break;
            }
        }
        

        private System.Collections.IEnumerator PollCoroutine()
        {
            while (true)
            {
                yield return new WaitForSeconds(1.0f);
                CheckPoll();
            }
        }

        private void CheckPoll()
        {
            if (IsPolling())
            {
                return;
            }

            if (!IsReadyToPoll())
            {
                return;
            }

            if (GetCompositeKeys().Count == 0)
            {
                // Nothing to poll for
                return;
            }
            
            DoPoll();
        }

        private void DoPoll()
        {
            // The time is stamped when the request is sent, so intervals are measured from
            // sending, not from the answer.
            _lastPollTime = Time.time;
            _polling = true;
            
            MonoSingleton<ContentSpaceManager>.Instance.StorageManager.GetIotLatestValues(
                GetCompositeKeys(),
                OperationPriority.High,
                (dataPoints) =>
                {
                    UpdateValues(dataPoints);
                    OnPollComplete();
                },
                error =>
                {
                    // On error the timestamp is zeroed, so the next tick can retry instead of
                    // waiting out a full interval.
                    _lastPollTime = 0;
                    OnPollComplete();
                    Debug.LogError(error);
                });
        }

        private void UpdateValues(List<IotDataPoint> dataPoints)
        {
            foreach (var dataPoint in dataPoints)
            {
                // Skips results for keys that were removed while the request was out.
                if (!DataPointPollers.ContainsKey(dataPoint.CompositeKey))
                {
                    continue;
                }
                
                foreach (var poller in DataPointPollers[dataPoint.CompositeKey])
                {
                    poller.OnValueUpdated?.Invoke(dataPoint);
                }
            }
        }

        private void OnPollComplete()
        {
            _polling = false;
        }

        private bool IsPolling()
        {
            // _polling alone is not enough: once PollTimeout seconds have passed since the
            // request, it no longer counts as in flight.
            return _polling && Time.time < _lastPollTime + PollTimeout;
        }

        private bool IsReadyToPoll()
        {
            // With the defaults and 1-second ticks, elapsed 1 fails this test. Elapsed 2 is
            // neither below 2 nor above the 2-second poller interval. Elapsed 3 passes the third
            // test, so polls usually land about 3 seconds apart.
            if (GetTimeSinceLastPoll() < MaxPollInterval)
            {
                return false;
            }

            if (GetTimeSinceLastPoll() > MinPollInterval)
            {
                return true;
            }

            if (GetTimeSinceLastPoll() > GetDataPointsPollInterval())
            {
                return true;
            }
            
            return false;
        }

        private float GetTimeSinceLastPoll()
        {
            return Time.time - _lastPollTime;
        }
        

        private float GetDataPointsPollInterval()
        {
            // Returns the smallest PollInterval among all pollers. With no pollers it stays
            // float.MaxValue, which leaves only the MinPollInterval rule able to trigger a poll.
            var interval = float.MaxValue;
            foreach (var pollers in DataPointPollers.Values)
            {
                foreach (var poller in pollers)
                {
                    interval = Mathf.Min(interval, poller.PollInterval);
                }
            }
            return interval;
        }

        private List<string> GetCompositeKeys()
        {
            return DataPointPollers.Keys.ToList();
        }

        [Serializable]
        private class IotDataPointPoller
        {
            public IotDataPoint DataPoint;
            public Action<IotDataPoint> OnValueUpdated;
            public float PollInterval = 2;
        }
    }
}
