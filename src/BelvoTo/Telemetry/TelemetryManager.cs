/*
 * Caches telemetry for a set of devices and serves it to callers, fetching from a pluggable
 * endpoint and parser only what is not yet held. Initialize picks both from inspector-assigned
 * components by type name and starts a callback chain: the endpoint becomes ready, the parser is
 * primed, the newest readings for all devices are stored, history is preloaded, and then the calls
 * queued during startup are replayed. Each device's TelemetrySpan holds its readings plus a sorted
 * list of date ranges already fetched, and GetMissingSpans reads that list so time-span requests
 * download only the gaps. A coroutine then polls newest readings and alarms at the update
 * interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.Telemetry
{
    public class TelemetryManager : MonoBehaviour
    {
        //Interfaces
        [SerializeField] private List<Component> Endpoints = new List<Component>();
        /// <summary>
        /// Initialize picks one entry from Endpoints and one from Parsers by comparing
        /// GetType().ToString(), which is the namespace-qualified type name, against the configured
        /// class strings. The `as` cast yields null for a component that does not implement the
        /// interface.
        /// </summary>
        [SerializeField] private List<Component> Parsers = new List<Component>();

        private ITelemetryEndpoint _telemetryEndpoint;
        private ITelemetryParser _telemetryParser;
        /// <summary>
        /// Holds public calls made before EndpointInitialized is set; RunQueuedCalls replays them
        /// in the order they were added.
        /// </summary>
        private List<Action> ActionQueue = new List<Action>();

        //Observable Events
        public Action NewTelemetryAvailable;


        //Telemetry
        private InstallationTelemetry _installationData;

        //Optionals
        [SerializeField] private float _updateFrequencyInSeconds;
        /// <summary>
        /// Sets the polling interval. It is also the sample frequency passed to the endpoint for
        /// span downloads and the padding UpdateDataSpansForId adds on each side of a fetched
        /// range.
        /// </summary>
        private TimeSpan _endpointUpdateFrequenzy;
        /// <summary>
        /// Gives the hours of history PreloadTelemetry downloads for each known device; 0 skips the
        /// preload.
        /// </summary>
        [SerializeField] private int _initializeWithHoursData;


        //DebugSettings
        [HideInInspector] public bool TelemetryInitialized = new bool();
        /// <summary>
        /// Becomes true once the parser is primed, which is earlier than TelemetryInitialized;
        /// after that, public calls run directly instead of being queued.
        /// </summary>
        private bool EndpointInitialized;


        //Private vars
        private string Endpoint, UserName, Password, Token, EndpointClass, ParserClass;
        /// <summary>
        /// Maps one GetTelemetryForTimeSpan download batch, keyed by a fresh Guid, to the number of
        /// its span downloads that have not yet returned.
        /// </summary>
        private Dictionary<Guid, int> remainingCallsRecievedForSpan = new Dictionary<Guid, int>();


        #region Public

        private void Start()
        {
        }

        /// <summary>
        /// Must run before any data arrives: it stores the settings, resolves the endpoint and
        /// parser, and ends by starting the asynchronous initialization chain.
        /// </summary>
        public void Initialize(string endpointUri, string userName, string password, string accessToken, string endpointClass, string parserClass, float updateFrequency)
        {
            Endpoint = endpointUri;
            UserName = userName;
            Password = password;
            Token = accessToken;
            EndpointClass = endpointClass;
            ParserClass = parserClass;
            _updateFrequencyInSeconds = updateFrequency;

            // For example, an updateFrequency of 1 becomes 5 seconds, while 2 stays 2 seconds
            // because the check is strictly less than.
            _endpointUpdateFrequenzy = TimeSpan.FromSeconds(_updateFrequencyInSeconds);
            //if telemetry is less than 2 seconds, then it should default to 5 seconds
            if (_endpointUpdateFrequenzy < TimeSpan.FromSeconds(2))
            {
                _endpointUpdateFrequenzy = TimeSpan.FromSeconds(5);
            }

            _installationData = new InstallationTelemetry();

            // If several components match, the last one wins; if none match, _telemetryEndpoint
            // stays null and the call at the end of Initialize throws NullReferenceException.
            foreach (Component comp in Endpoints)
            {
                Debug.Log(comp.GetType().ToString());
                if (comp.GetType().ToString() == EndpointClass) _telemetryEndpoint = comp as ITelemetryEndpoint;
            }

            foreach (Component comp in Parsers)
            {
                Debug.Log(comp.GetType().ToString());
                if (comp.GetType().ToString() == ParserClass) _telemetryParser = comp as ITelemetryParser;
            }


            // OnEndpointInitialized continues the chain once the endpoint reports success.
            _telemetryEndpoint.Initialize(UserName, Password, Token, Endpoint, OnEndpointInitialized);
        }

        /// <summary>
        /// Skips the cache, the queue and the initialization check; the parsed reading goes
        /// straight to the caller and is not stored.
        /// </summary>
        public void GetNewestTelemetryForIdDirect(string id, Action<Telemetry> OnTelemetryRecieved)
        {
            _telemetryEndpoint.GetNewestTelemetryForSingleData(id, (data) => { _telemetryParser.ParseNewestTelemetryForSingleData(data, OnTelemetryRecieved); });
        }


        /// <summary>
        /// A cached device gets the last entry of its list. Otherwise one newest-for-all download
        /// runs and the method retries with CallHasAlreadyBeenMade set, so a device that is still
        /// unknown gets null instead of triggering endless downloads.
        /// </summary>
        public void GetNewestTelemetryForID(string id, Action<Telemetry> OnTelemetryRecieved, bool CallHasAlreadyBeenMade = false)
        {
            if (!EndpointInitialized)
            {
                ActionQueue.Add(() => { GetNewestTelemetryForID(id, OnTelemetryRecieved, CallHasAlreadyBeenMade); });
                return;
            }

            if (_installationData.AllTelemetry.ContainsKey(id))
            {
                OnTelemetryRecieved?.Invoke(GetTelemetryListForId(id)[GetTelemetrySpanCountForId(id) - 1]);
                return;
            }

            if (CallHasAlreadyBeenMade)
            {
                OnTelemetryRecieved?.Invoke(null);
                return;
            }

            DownloadNewestTelemetryForAll((() => { GetNewestTelemetryForID(id, OnTelemetryRecieved, true); }));
        }


        /// <summary>
        /// Builds the result from the last entry of each cached device's list. Only when nothing is
        /// cached does it download once; if the retry, made with dontDownload set, still finds
        /// nothing, the callback gets null.
        /// </summary>
        public void GetNewestTelemetryForAll(Action<List<Telemetry>> OnTelemetryRecieved, bool dontDownload = false)
        {
            if (!EndpointInitialized)
            {
                ActionQueue.Add(() => { GetNewestTelemetryForAll(OnTelemetryRecieved, dontDownload); });
                return;
            }


            var newestTelemetry = new List<Telemetry>();
            foreach (string key in _installationData.AllTelemetry.Keys)
            {
                if (_installationData.AllTelemetry.ContainsKey(key)) newestTelemetry.Add(GetTelemetryListForId(key)[GetTelemetrySpanCountForId(key) - 1]);
            }

            if (newestTelemetry.Count > 0)
            {
                OnTelemetryRecieved?.Invoke(newestTelemetry);
                return;
            }


            if (dontDownload)
            {
                OnTelemetryRecieved?.Invoke(null);
                return;
            }

            DownloadNewestTelemetryForAll((() => { GetNewestTelemetryForAll(OnTelemetryRecieved, true); }));
        }

        /// <summary>
        /// onlyDownload fetches and parses the range without touching the cache. Otherwise the
        /// cache answers once GetMissingSpans reports no gaps, and the missing ranges are
        /// downloaded first when it does.
        /// </summary>
        public void GetTelemetryForTimeSpan(string id, DateTime fromTime, DateTime toTime, Action<List<Telemetry>> OnTelemetryRecieved, bool dontDownload = false, bool onlyDownload = false)
        {
            if (!EndpointInitialized)
            {
                ActionQueue.Add(() => { GetTelemetryForTimeSpan(id, fromTime, toTime, OnTelemetryRecieved, dontDownload); });
                return;
            }

            if (onlyDownload)
            {
                _telemetryEndpoint.GetTimespanForSingleData(id, fromTime, toTime, _endpointUpdateFrequenzy, (s) => { _telemetryParser.ParseTimespanForSingleData(s, (t) => { OnTelemetryRecieved.Invoke(t); }); });
                return;
            }


            var returnTelemetry = new List<Telemetry>();
            var missingSpans = GetMissingSpans(id, fromTime, toTime);

            Debug.Log("We need " + missingSpans.Count + " spans to get data.");

            if (missingSpans.Count == 0 | dontDownload)
            {
                // An unknown device yields an empty list rather than null. The bounds are strict,
                // so readings stamped exactly at fromTime or toTime are left out.
                foreach (var tel in GetTelemetryListForId(id) ?? new List<Telemetry>())
                {
                    if (tel.UtcTimeStamp > fromTime & tel.UtcTimeStamp < toTime) returnTelemetry.Add(tel);
                }

                OnTelemetryRecieved?.Invoke(returnTelemetry);
                return;
            }


            if (missingSpans.Count > 0)
            {
                // With three missing spans the counter starts at 3, each returning download lowers
                // it, and only the third callback, which brings it to 0, answers the caller.
                var callID = System.Guid.NewGuid();
                remainingCallsRecievedForSpan.Add(callID, missingSpans.Count);

                foreach (var span in missingSpans)
                {
                    Debug.Log("Downloading span: " + span.FromTime + "  -  " + span.ToTime);

                    DownloadSpanForId(id, span.FromTime, span.ToTime, _endpointUpdateFrequenzy, () =>
                    {
                        remainingCallsRecievedForSpan[callID]--;
                        if (remainingCallsRecievedForSpan[callID] < 0) Debug.LogError("Remaining call recieved counter negative");
                        if (remainingCallsRecievedForSpan[callID] == 0)
                        {
                            // The re-entry passes dontDownload, so the answer comes from the cache
                            // even if gaps remain, and no second round of downloads starts.
                            GetTelemetryForTimeSpan(id, fromTime, toTime, OnTelemetryRecieved, true);
                            remainingCallsRecievedForSpan.Remove(callID);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Returns the list stored by the latest alarm poll; this method itself never downloads.
        /// </summary>
        public void GetActiveAlarms(Action<List<TelemetryAlarm>> OnAlarmsRecieved)
        {
            if (!EndpointInitialized)
            {
                ActionQueue.Add(() => { GetActiveAlarms(OnAlarmsRecieved); });
                return;
            }

            OnAlarmsRecieved.Invoke(_installationData.ActiveAlarms);
        }


        /// <summary>
        /// Lists only devices already seen in downloaded readings.
        /// </summary>
        public List<string> GetDeviceList()
        {
            return _installationData.AllTelemetry.Keys.ToList();
        }


        #endregion


        #region Internal

        private void OnEndpointInitialized()
        {
            // Endpoint data is handed to the parser before any telemetry can be parsed;
            // OnParserinitialized follows.
            _telemetryEndpoint.LoadParserRequiredData((s) => { _telemetryParser.InitializeParser(s, OnParserinitialized); });
        }

        /// <summary>
        /// Sets EndpointInitialized before the first download returns, so calls made during preload
        /// run directly. It also starts the polling coroutine right away, without waiting for the
        /// preload to finish.
        /// </summary>
        private void OnParserinitialized()
        {
            Debug.Log("parser Initialized");

            EndpointInitialized = true;
            // PreloadTelemetry runs only after this first batch is stored, because it needs the
            // device list that batch fills.
            _telemetryEndpoint.GetNewetsTelemetryForAll((s) => { _telemetryParser.ParseNewestTelemetryForAll(s, (t) => { RecieveDataNewestForAll(t, PreloadTelemetry); }); });



            //Endpoint and parser are Initialized, so now we start other stuff

            USCoroutines.StartCoroutine(ContinouslyGetNewestTelemetry(), ThreadType.UnityThread);
        }

        /// <summary>
        /// For example, with 24 hours and 3 devices it starts 3 downloads from now minus 24 h to
        /// now, and OnEndpointReady fires when the shared counter drops from 3 to 0. With no
        /// devices or 0 hours it finishes at once.
        /// </summary>
        private void PreloadTelemetry()
        {
            if (_initializeWithHoursData == 0 || _installationData.AllTelemetry.Count == 0)
            {
                OnEndpointReady();
                return;
            }

            // This local is captured by every download callback, so they all count down the same
            // value.
            var remainingPreloads = _installationData.AllTelemetry.Count;
            foreach (string id in _installationData.AllTelemetry.Keys)
            {
                // OnEndpointReady, and every queued call, runs once after the last device's
                // download returns.
                DownloadSpanForId(id, DateTime.UtcNow - TimeSpan.FromHours(_initializeWithHoursData), DateTime.UtcNow, _endpointUpdateFrequenzy, () =>
                {
                    remainingPreloads--;
                    if (remainingPreloads == 0) OnEndpointReady();
                });
            }
        }

        private void OnEndpointReady()
        {
            // Queued callers are answered before TelemetryInitialized turns true.
            RunQueuedCalls();
            TelemetryInitialized = true;
        }


        /// <summary>
        /// EndpointInitialized is already true here, so replayed calls do not add to ActionQueue
        /// again, and the foreach never sees the list change.
        /// </summary>
        private void RunQueuedCalls()
        {
            foreach (var action in ActionQueue)
            {
                action.Invoke();
            }
        }

        /// <summary>
        /// Waits first and then polls, forever. Readings are merged into the cache, while alarms
        /// replace the stored list.
        /// </summary>
        System.Collections.IEnumerator ContinouslyGetNewestTelemetry()
        {
            Debug.Log("Starting Continous telemetry");
            while (true)
            {
                yield return new WaitForSeconds((float)_endpointUpdateFrequenzy.TotalSeconds);

                _telemetryEndpoint.GetNewetsTelemetryForAll((s) => { _telemetryParser.ParseNewestTelemetryForAll(s, (t) => { RecieveDataNewestForAll(t, null); }); });
                _telemetryEndpoint.GetActiveAlarms(s => { _telemetryParser.ParseActiveAlarms(s, a => { RecieveNewestAlarms(a, null); }); });
            }
        }

        /// <summary>
        /// Merges each reading under its DeviceName, creating a TelemetrySpan for a device seen for
        /// the first time. NewTelemetryAvailable fires after every batch, even an empty one, and
        /// before the caller's callback.
        /// </summary>
        private void RecieveDataNewestForAll(List<Telemetry> telemetry, Action onNewDataAvailable)
        {
            foreach (Telemetry t in telemetry)
            {
                if (_installationData.AllTelemetry.ContainsKey(t.DeviceName))
                {
                    _installationData.AllTelemetry[t.DeviceName].AddTelemetry(t);
                }
                else //add new data source
                {
                    _installationData.AllTelemetry.Add(t.DeviceName, new TelemetrySpan());
                    _installationData.AllTelemetry[t.DeviceName].DeviceName = t.DeviceName;
                    _installationData.AllTelemetry[t.DeviceName].AddTelemetry(t);
                }

                // Marks a padded window around a single reading as fetched; for example, 12:00:00
                // with a 5-second interval records 11:59:55 to 12:00:05.
                UpdateDataSpansForId(t.DeviceName, t.UtcTimeStamp, t.UtcTimeStamp);
            }

            NewTelemetryAvailable?.Invoke();

            onNewDataAvailable?.Invoke();
        }

        /// <summary>
        /// Stores a downloaded range. An unknown device whose response is empty is neither added
        /// nor given a recorded range, so a later request downloads that range again.
        /// </summary>
        private void RecieveDataSpanForId(List<Telemetry> telemetry, string id, DateTime from, DateTime to, Action onNewDataAvailable)
        {
            // For a known device, records the requested range as fetched even when the response
            // is empty, so the same range is not asked for again.
            if (_installationData.AllTelemetry.ContainsKey(id)) UpdateDataSpansForId(id, from, to);

            if (telemetry.Count < 1)
            {
                onNewDataAvailable?.Invoke();
                return;
            }


            if (_installationData.AllTelemetry.ContainsKey(id))
            {
                _installationData.AllTelemetry[id].AddTelemetry(telemetry);
            }
            else //add new data source
            {
                _installationData.AllTelemetry.Add(id, new TelemetrySpan());
                _installationData.AllTelemetry[id].DeviceName = id;
                _installationData.AllTelemetry[id].AddTelemetry(telemetry);
                // Needed because the early range update above skipped this device, which did not
                // exist yet.
                UpdateDataSpansForId(id, from, to);
            }


            onNewDataAvailable?.Invoke();
        }


        /// <summary>
        /// Each download helper chains three steps: the endpoint returns a raw string, the parser
        /// turns it into objects, and a receive method stores them and calls onward.
        /// </summary>
        private void DownloadNewestTelemetryForAll(Action onNewDataAvailable)
        {
            _telemetryEndpoint.GetNewetsTelemetryForAll((s) => { _telemetryParser.ParseNewestTelemetryForAll(s, (t) => { RecieveDataNewestForAll(t, onNewDataAvailable); }); });
        }

        private void DownloadSpanForId(string id, DateTime fromTime, DateTime toTime, TimeSpan Frequency, Action onNewDataAvailable)
        {
            _telemetryEndpoint.GetTimespanForSingleData(id, fromTime, toTime, Frequency, (s) => { _telemetryParser.ParseTimespanForSingleData(s, (t) => { RecieveDataSpanForId(t, id, fromTime, toTime, onNewDataAvailable); }); });
        }

        private void DownloadNewestAlarms(Action onNewAlarmsAvailable)
        {
            _telemetryEndpoint.GetActiveAlarms(s => { _telemetryParser.ParseActiveAlarms(s, a => { RecieveNewestAlarms(a, onNewAlarmsAvailable); }); });
        }

        /// <summary>
        /// Replaces the stored alarms wholesale rather than merging them.
        /// </summary>
        private void RecieveNewestAlarms(List<TelemetryAlarm> alarms, Action onNewAlarmsAvailable)
        {
            _installationData.ActiveAlarms = alarms;
            onNewAlarmsAvailable?.Invoke();
        }
        #endregion

        #region Helpers

        private TelemetrySpan GetSpanForId(string id)
        {
            // The indexer throws KeyNotFoundException for an unknown id, so callers check
            // ContainsKey first.
            return _installationData.AllTelemetry[id];
        }

        /// <summary>
        /// Unknown ids give null here and -1 from GetTelemetrySpanCountForId.
        /// </summary>
        private List<Telemetry> GetTelemetryListForId(string id)
        {
            if (_installationData.AllTelemetry.ContainsKey(id)) return _installationData.AllTelemetry[id].GetTelemetry();
            return null;
        }

        private int GetTelemetrySpanCountForId(string id)
        {
            if (_installationData.AllTelemetry.ContainsKey(id)) return GetTelemetryListForId(id).Count;
            return -1;
        }

        /// <summary>
        /// Keeps AvailableDateSpans a list of non-overlapping ranges ordered by start. The new
        /// range, padded by the update interval, absorbs every stored range it overlaps and is
        /// reinserted in order. For example, with stored ranges 10:00–10:10 and 10:20–10:30, a
        /// padded range of 10:08–10:22 overlaps both, so both are removed and 10:00–10:30 is added.
        /// </summary>
        private void UpdateDataSpansForId(string id, DateTime from, DateTime to)
        {
            var currentSpan = new DateTimeSpan(from - _endpointUpdateFrequenzy, to + _endpointUpdateFrequenzy);

            var newSpans = GetSpanForId(id);

            var availableDateSpans = newSpans.AvailableDateSpans;
            if (availableDateSpans.Count < 1) //first Time;
            {
                availableDateSpans.Add(currentSpan);
                newSpans.AvailableDateSpans = availableDateSpans;
                return; //Nothing to do here = first time
            }


            var allJoinSpans = new List<DateTimeSpan>();
            var joinSpanIndeces = new List<int>();
            for (var i = 0; i < availableDateSpans.Count; i++)
            {
                // Ranges that only touch, where one ends exactly when the other starts, still
                // count as overlapping and are merged.
                if (availableDateSpans[i].ToTime < currentSpan.FromTime) continue;
                if (availableDateSpans[i].FromTime > currentSpan.ToTime) continue;
                joinSpanIndeces.Add(i);
                allJoinSpans.Add(availableDateSpans[i]);
            }

            var newSpan = currentSpan;
            foreach (var span in allJoinSpans)
            {
                if (span.FromTime < newSpan.FromTime) newSpan.FromTime = span.FromTime;
                if (span.ToTime > newSpan.ToTime) newSpan.ToTime = span.ToTime;
            }

            // Removing from the highest index down keeps the lower indices still to be removed
            // valid.
            for (var i = joinSpanIndeces.Count - 1; i >= 0; i--)
            {
                availableDateSpans.RemoveAt(joinSpanIndeces[i]);
            }

            var inserted = false;
            if (availableDateSpans.Count == 0)
            {
                availableDateSpans.Add(newSpan);
            }
            else if (newSpan.ToTime < availableDateSpans[0].FromTime)
            {
                availableDateSpans.Insert(0, newSpan);
                Debug.Log("Joinspan is first in list");
                inserted = true;
            }
            else
            {
                for (var i = 0; i < availableDateSpans.Count - 1; i++) //dont check last one, as we would insert after that, we check whether we need to merge later
                {
                    if (inserted) break;
                    // The merged range goes into the first gap between neighbours i and i+1 that
                    // holds it entirely.
                    if (availableDateSpans[i].ToTime < newSpan.FromTime & newSpan.ToTime < availableDateSpans[i + 1].FromTime)
                    {
                        inserted = true;
                        availableDateSpans.Insert(i + 1, newSpan);
                    }
                }

                if (!inserted)
                {
                    // Otherwise the span goes in after the last element.
                    availableDateSpans.Add(newSpan);
                }
            }


            // Assigns the merged list back to the device's span.
            _installationData.AllTelemetry[id].AvailableDateSpans = availableDateSpans;
        }

        /// <summary>
        /// Returns the parts of from–to not covered by stored ranges. An unknown device, no stored
        /// ranges, or a request wholly before or after them yields the whole request.
        /// </summary>
        private List<DateTimeSpan> GetMissingSpans(string id, DateTime from, DateTime to)
        {
            List<DateTimeSpan> returnSpans = new List<DateTimeSpan>();


            if (!_installationData.AllTelemetry.ContainsKey(id))
            {
                returnSpans.Add(new DateTimeSpan(from, to));
                return returnSpans;
            }

            var availableSpans = _installationData.AllTelemetry[id].AvailableDateSpans;

            if (!availableSpans.Any())
            {
                returnSpans.Add(new DateTimeSpan(from, to));
                return returnSpans;
            }

            //We don't have any of the data
            if (to < availableSpans[0].FromTime)
            {
                returnSpans.Add(new DateTimeSpan(from, to));
                return returnSpans;
            }

            if (from > availableSpans[availableSpans.Count - 1].ToTime)
            {
                returnSpans.Add(new DateTimeSpan(from, to));
                return returnSpans;
            }

            // An incomplete span is a gap that opens where a stored range ends inside the request
            // and closes at the next range start inside it, or at `to`. For example, with stored
            // ranges 10:00–10:10 and 10:20–10:30, a request for 09:50–10:40 yields 09:50–10:00,
            // 10:10–10:20 and 10:30–10:40. A request of 10:02–10:08 yields nothing.
            bool hasIncompleteSpanActive = false;
            DateTime incompleteSpanStart = DateTime.MinValue;
            bool hasAdded = false;
            for (var i = 0; i < availableSpans.Count; i++)
            {
                if (availableSpans[i].FromTime > from &
                    availableSpans[i].FromTime < to)
                {
                    // Only the first range that starts inside the request adds the leading gap
                    // from `from`.
                    if (!hasAdded)
                        returnSpans.Add(new DateTimeSpan(from, availableSpans[i].FromTime));
                    hasAdded = true;

                    if (hasIncompleteSpanActive)
                    {
                        returnSpans.Add(
                            new DateTimeSpan(incompleteSpanStart, availableSpans[i].FromTime));
                        hasIncompleteSpanActive = false;
                    }
                }

                if (availableSpans[i].ToTime > from &
                    availableSpans[i].ToTime < to)
                {
                    hasIncompleteSpanActive = true;
                    hasAdded = true;
                    incompleteSpanStart = availableSpans[i].ToTime;
                }
            }

            if (hasIncompleteSpanActive) returnSpans.Add(new DateTimeSpan(incompleteSpanStart, to));


            return returnSpans;
        }

        #endregion
    }
}
