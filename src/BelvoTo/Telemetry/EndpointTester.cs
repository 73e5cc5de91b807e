/*
 * Exercises a TelemetryManager on the same GameObject from the Unity editor. Start initializes the
 * manager with the inspector's connection settings and class names, then a coroutine polls once
 * per second until TelemetryInitialized is true. After that it logs the newest values for all
 * devices once and, every two seconds, requests the last three hours for the first device in
 * GetDeviceList. Ticking GetTelemtrySpan in the inspector triggers a single extra newest-for-all
 * request on the next frame.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

namespace BelvoTo.Telemetry
{
    public class EndpointTester : MonoBehaviour
    {
        public TelemetryManager telemetryManager;
        public bool printRecievedValues;
        public string Endpoint;
        public string UserName;
        public string Password;
        public string Token;
        public string EndpointClass;
        public string ParserClass;
        public string telemetryName;
        public float from;
        public float to;
        public bool GetTelemtrySpan;
        private string runningTelemetryName;

        private void Start()
        {
            // Replaces any manager assigned in the inspector; if the component is missing, the
            // next line throws.
            telemetryManager = GetComponent<TelemetryManager>();
             telemetryManager.Initialize(Endpoint, UserName, Password, Token, EndpointClass, ParserClass, 5);
             StartCoroutine(WaitForReady());
             runningTelemetryName = telemetryName;
        }

        private void Update()
        {
            if (GetTelemtrySpan)
            {
                // Resetting the flag first makes each tick of the checkbox send exactly one
                // request.
                GetTelemtrySpan = false;
                if (telemetryManager.TelemetryInitialized)
                    telemetryManager.GetNewestTelemetryForAll(delegate(List<Telemetry> list)
                    {
                        foreach (Telemetry tel in list)
                        {
                            Debug.Log(tel.DeviceName + " - " + tel.Value);
                        }
                    });
                else
                {
                    Debug.Log("Endpoint is not ready");
                }
            }
        }

        void GotData(List<Telemetry> tel)
        {
            Debug.Log("Got telemetry: Number of dataPoints: " + tel.Count);
            PrintOutTelemetry(tel);
        }

        IEnumerator WaitForReady()
        {
            // The do-while waits at least one second even if the manager is already initialized.
            do
            {
                yield return new WaitForSeconds(1);
            } while (!telemetryManager.TelemetryInitialized);
            StartTest();
        }

        void StartTest()
        {
            StartCoroutine(runningUpdate());
            telemetryManager.GetNewestTelemetryForAll(PrintOutTelemetry);
        }
        
        IEnumerator runningUpdate()
        {
            while (true)
            {
                // Both bounds are taken from UtcNow at call time, so each request covers a sliding
                // three-hour window.
                telemetryManager.GetTelemetryForTimeSpan(telemetryManager.GetDeviceList()[0], System.DateTime.UtcNow - System.TimeSpan.FromHours(3), System.DateTime.UtcNow - System.TimeSpan.FromHours(0), PrintOutTelemetry);

                yield return new WaitForSeconds(2);
            }
        }

        void PrintOutAlarms(List<TelemetryAlarm> alarms)
        {
            string debug = "";

            foreach (TelemetryAlarm tel in alarms)
            {
                debug = debug + tel.ConditionName +" - "+ tel.Infotext+" - "+tel.InstallationTimeStamp+" - "+tel.Severity+" - "+tel.Text1+" - "+tel.Text2;
                debug += "\n";
            }

            Debug.Log(debug);
        }

        void PrintOutTelemetry(Telemetry telemetry)
        {
            // printRecievedValues gates all value logging; the null-conditionals let a null entry
            // log empty fields instead of throwing.
            if (printRecievedValues)
                Debug.Log(telemetry?.UtcTimeStamp  + " -- " +telemetry?.Value + " -- "+ telemetry?.DeviceName + " -- "+telemetry?.Unit);
        }

        void PrintOutTelemetry(List<Telemetry> telemetry)
        {
            foreach (Telemetry tel in telemetry)
            {
                PrintOutTelemetry(tel);
            }
        }
    }
}
