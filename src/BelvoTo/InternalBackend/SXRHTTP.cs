/*
 * Builds HttpClient instances for the backend, either connecting directly or through the system
 * web proxy. The proxy flag lives in a ProxyState created in Awake, so IsUsingProxy, EnableProxy
 * and GetProxyAddress need the singleton to have woken first. The client factories instead treat
 * missing state as no proxy. Each factory finishes its client with USBackendTools.SetupRestClient.
 */
namespace BelvoTo.InternalBackend {

    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading;

    using global::Synergy.StateManager;

    using UnityEngine;

    using BelvoTo.UnityUtil;
    using BelvoTo.Utilities;

    using Debug = UnityEngine.Debug;
    public class SXRHTTP : MonoSingleton<SXRHTTP> {
        public class ProxyState : StateHolder<ProxyState> {
            public readonly StateField<bool> UseProxy = new StateField<bool>(false);
        }
        private static ProxyState _proxyState;

        private const string VersionCheckEndpoint = "https://storage.backend.example//api/v3/users/version-check";

        /// <summary>
        /// Dereferences _proxyState directly, so reading it before Awake throws
        /// NullReferenceException.
        /// </summary>
        public static bool IsUsingProxy => _proxyState.UseProxy.Value;

        /// <summary>
        /// Replaces any earlier state with a fresh one set to no proxy, publishes it, then logs the
        /// client version.
        /// </summary>
        void Awake() {
            _proxyState = new ProxyState();
            _proxyState.UseProxy.Set(false);
            ((StateHolderBase)_proxyState).Publish(true);
            var info = ApplicationInformationUtility.Instance.ClientInformation;
            Debug.Log($"[HTTP] App version: {info.Version}");
        }

        /// <summary>
        /// Sets the flag first, because GetProxyAddress returns null unless IsUsingProxy is true.
        /// Turning the proxy off therefore clears SocketWebTcp.ProxyUrl. Turning it on passes only
        /// the resolved URI's host and port.
        /// </summary>
        public static void EnableProxy(bool enabled) {
            Debug.Log($"[HTTP] Turning proxy {(enabled ? "on" : "off")}");
            _proxyState.UseProxy.Set(enabled);

            // Hack: Socket.IO doesn't read the system web proxy, so we'll pass it over here
            string proxyUrl = GetProxyAddress();
            if (!string.IsNullOrEmpty(proxyUrl)) {
                try {
                    // A proxy string that Uri cannot parse is logged and leaves ProxyUrl
                    // unchanged.
                    ExitGames.Client.Photon.SocketWebTcp.ProxyUrl = new Uri(proxyUrl).Authority;
                } catch (Exception e) {
                    Debug.LogException(e);
                }                    
            } else {
                ExitGames.Client.Photon.SocketWebTcp.ProxyUrl = null;
            }
        }

        /// <summary>
        /// The branches differ only in whether certificate options are set and whether the handler
        /// routes through the system proxy; the flag is read once, at creation.
        /// </summary>
        public static HttpClient NewHttpClient(ClientCertificateOption? certificateOption = null, bool addInfoHeaders = true) {
            bool useProxy = _proxyState?.UseProxy?.Value == true;
            if (certificateOption == null) {
                HttpClient httpClient;
                 if (!useProxy) {
                     httpClient = new HttpClient(new HttpClientHandler());
                 } else {
                     httpClient = new HttpClient(new HttpClientHandler() {
                         UseProxy = true,
                         Proxy = WebRequest.GetSystemWebProxy()
                     });
                 }

                USBackendTools.SetupRestClient(httpClient, false, addInfoHeaders);
                return httpClient;
            }
            else {
                HttpClient httpClient;
                 if (!useProxy) {
                     httpClient = new HttpClient(new HttpClientHandler() {
                         ClientCertificateOptions = certificateOption.Value
                     });
                 } else {
                     httpClient = new HttpClient(new HttpClientHandler() {
                         ClientCertificateOptions = certificateOption.Value,
                         UseProxy = true,
                         Proxy = WebRequest.GetSystemWebProxy()
                     });
                 }

                USBackendTools.SetupRestClient(httpClient, false, addInfoHeaders);
                return httpClient;
            }

            
        }

        /// <summary>
        /// Wraps the network handler in TimeoutHandler so each request gets its own timeout: ten
        /// seconds by default, or the value set with SetTimeout.
        /// </summary>
        public static HttpClient NewHttpClientWithTimeout(bool addInfoHeaders = true) {
            bool useProxy = _proxyState?.UseProxy?.Value == true;
            TimeoutHandler handler;

            if (!useProxy) {
                handler = new TimeoutHandler() {
                    InnerHandler = new HttpClientHandler()
                };
            }
            else {
                HttpClientHandler clientHandler = new HttpClientHandler() {
                    UseProxy = true,
                    Proxy = WebRequest.GetSystemWebProxy()
                };
                
                handler = new TimeoutHandler() {
                    InnerHandler = clientHandler
                };
            }
            
            // Judges proxy use by whether the inner handler's Proxy was assigned, which only the
            // proxy branch does.
            Debug.Log($"[HTTP] Instantiating new HTTP client {(((HttpClientHandler)handler.InnerHandler).Proxy != null ? "using" : "not using")} proxy");

            // If HttpClient's default of 100 seconds stayed in place, longer per-request timeouts
            // would be cut short and end as a cancellation rather than TimeoutException.
            var httpClient = new HttpClient(handler) {
                // Overriding timeout with infinity since handling Timeouts client side
                Timeout = Timeout.InfiniteTimeSpan
            };

            USBackendTools.SetupRestClient(httpClient, false, addInfoHeaders);
            return httpClient;
        }

        public static string GetProxyAddress() {
            if (!IsUsingProxy) {
                return null;
            }

            var proxy = WebRequest.GetSystemWebProxy();
            return GetProxyAddress(proxy);
        }

        /// <summary>
        /// IWebProxy.GetProxy returns the destination itself when that address bypasses the proxy,
        /// so that result becomes null; the endpoint serves only as a probe address.
        /// </summary>
        private static string GetProxyAddress(IWebProxy proxy) {
            if (proxy == null) {
                return null;
            }

            string testEndpoint = VersionCheckEndpoint;
            string proxyPath = proxy?.GetProxy(new Uri(testEndpoint))?.ToString();
            proxyPath = proxyPath == testEndpoint ? null : proxyPath;
            Debug.Log($"Proxy url: {proxyPath}");
            return proxyPath;
        }
    }
}
