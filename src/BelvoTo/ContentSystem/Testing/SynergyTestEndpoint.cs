/*
 * Fetches telemetry over HTTP: Initialize stores the app ID, key and base URL, and
 * LoadParserRequiredData downloads the device ID list and keeps a copy. The Get methods build
 * query URLs from that list or from a device-key name. Every request gets the same headers from
 * SetAuthorizationHeaders and runs through ExecuteWebrequest, which hands the raw body to the
 * caller. Single-data methods put the key and a '¤' separator before the body so the parser knows
 * which value was asked for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using BelvoTo.Telemetry;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Testing
{
    public class SynergyTestEndpoint : MonoBehaviour, ITelemetryEndpoint
    {
        private readonly string _appHeader = "US-App";

        private readonly string _appKeyHeader = "US-Key";

        private readonly string _appCUAHeader = "User-Agent";

        private readonly string _CUAid = "YOUR_CLIENT_USER_AGENT_ID";

        private readonly string _idRequest = "/deviceids";

        private readonly string _latestRequest = "/latest";

        private readonly string _latestTimespanRequest = "/timespan";

        private List<string> _devices = new List<string>();

        private string _apiKey;

        private string _appID;

        private string _endpoint;

        private bool debug;

        /// <summary>
        /// Makes no request: it stores the credentials and base URL and calls OnInitialized before
        /// returning. The other methods read these fields, so Initialize must run first.
        /// </summary>
        public void Initialize(string username, string password, string token, string endpoint, Action OnInitialized)
        {
            _appID = username;
            _apiKey = password;
            _endpoint = endpoint;
            OnInitialized();
        }

        /// <summary>
        /// The body, a JSON list of device ID strings, is appended to _devices and then passed
        /// unchanged to OnParserDataReady. Calling this again appends again, so IDs can repeat in
        /// later queries.
        /// </summary>
        public void LoadParserRequiredData(Action<string> OnParserDataReady)
        {
            if (debug)
                Debug.Log("Sending get id request" + _endpoint + _idRequest);

            UnityWebRequest request = UnityWebRequest.Get(_endpoint + _idRequest);
            SetAuthorizationHeaders(ref request);

            USCoroutines.StartCoroutine(ExecuteWebrequest(request, delegate (UnityWebRequest webRequest)
            {
                if (debug)
                    Debug.Log(webRequest.downloadHandler.text);

                // Start following all the different devices
                if (debug) Debug.Log("Recieved request parser data ");

                _devices.AddRange(JsonHelper.FromJson<List<string>>(webRequest.downloadHandler.text));

                OnParserDataReady(webRequest.downloadHandler.text);

            }), ThreadType.BackgroundThread);
        }

        /// <summary>
        /// Names every known device in one query, the first with '?' and the rest with '&amp;'.
        /// With devices a and b the URL ends '/latest?deviceIds=a&amp;deviceIds=b'. With no devices
        /// it is plain '/latest'.
        /// </summary>
        public void GetNewetsTelemetryForAll(Action<string> dataRecieved)
        {
            var url = _endpoint + _latestRequest;
            var first = true;
            foreach (var device in _devices)
            {
                if (first)
                {
                    first = false;
                    url += "?deviceIds=" + device;
                }
                else
                    url += "&deviceIds=" + device;

            }
            if (debug)
                Debug.Log("Sending get all");

            var request = UnityWebRequest.Get(url);
            SetAuthorizationHeaders(ref request);

            USCoroutines.StartCoroutine(ExecuteWebrequest(request, delegate (UnityWebRequest webRequest)
            {
                if (debug)
                    Debug.Log("get all returned " + webRequest.downloadHandler.text);

                dataRecieved(webRequest.downloadHandler.text);
            }), ThreadType.BackgroundThread);

        }

        /// <summary>
        /// The name is split on '-'. Element 0 is the device ID sent in the query, and element 1 is
        /// the key put before the body as 'key¤body'. A name without '-' throws when element 1 is
        /// read.
        /// </summary>
        public void GetNewestTelemetryForSingleData(string telemetryName, Action<string> dataRecieved)
        {
            var deviceName = telemetryName.Split('-').ToList();

            var request = UnityWebRequest.Get(_endpoint + _latestRequest + "?deviceIds=" +deviceName[0]);
            SetAuthorizationHeaders(ref request);

            USCoroutines.StartCoroutine(ExecuteWebrequest(request, delegate (UnityWebRequest webRequest)
            {

                dataRecieved(deviceName[1] + "¤" + webRequest.downloadHandler.text);
            }), ThreadType.BackgroundThread);
        }

        public void GetTimespanForSingleData(string telemetryName, DateTime fromTime, DateTime toTime, TimeSpan telementryFrequency, Action<string> dataRecieved)
        {
            var deviceName = telemetryName.Split('-').ToList();
            // Date and time parts have no zero padding, so month 3 and minute 7 appear as '3' and
            // '7'. The '+' is the URL form of the space between date and time.
            var url = _endpoint + _latestTimespanRequest;
            url += "?deviceId=" + deviceName[0];
            url += "&StartTime=" + fromTime.Year.ToString() + "-" + fromTime.Month.ToString() + "-" + fromTime.Day.ToString() + "+"
                + fromTime.Hour.ToString() + ":" + fromTime.Minute.ToString() + ":" + fromTime.Second.ToString();
            url += "&EndTime=" + toTime.Year.ToString() + "-" + toTime.Month.ToString() + "-" + toTime.Day.ToString() + "+"
                + toTime.Hour.ToString() + ":" + toTime.Minute.ToString() + ":" + toTime.Second.ToString();

            var request = UnityWebRequest.Get(url);
            SetAuthorizationHeaders(ref request);


            USCoroutines.StartCoroutine(ExecuteWebrequest(request, delegate (UnityWebRequest webRequest)
            {
                dataRecieved(deviceName[1] + "¤" + webRequest.downloadHandler.text);
            }), ThreadType.BackgroundThread);
        }

        /// <summary>
        /// Answers at once with an empty string and sends no request.
        /// </summary>
        public void GetActiveAlarms(Action<string> dataRecieved)
        {
            dataRecieved("");
        }

        /// <summary>
        /// The callback runs only when the request succeeded; callers read
        /// downloadHandler.text without checking the result.
        /// </summary>
        private IEnumerator ExecuteWebrequest(UnityWebRequest request, Action<UnityWebRequest> onRequestComplete)
        {
            yield return request.SendWebRequest();

            // A transport error or any status outside 200-299 is logged and ends the coroutine.
            // The callback then never runs, so the caller gets no signal of the failure.
            if (!string.IsNullOrEmpty(request.error) || request.responseCode < 200 || request.responseCode >= 300)
            {
                Debug.LogWarning("Request failed (" + request.responseCode + "): " + request.error);
                yield break;
            }

            onRequestComplete(request);
        }

        /// <summary>
        /// Adds the app ID, key and user-agent headers, which every request in this class carries.
        /// </summary>
        private void SetAuthorizationHeaders(ref UnityWebRequest request)
        {
            request.SetRequestHeader(_appHeader, _appID);
            request.SetRequestHeader(_appKeyHeader, _apiKey);
            request.SetRequestHeader(_appCUAHeader, _CUAid);
        }
    }
}
