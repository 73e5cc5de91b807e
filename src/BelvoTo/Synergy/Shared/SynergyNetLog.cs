/*
 * Sends log records to the backend's debug log endpoint without waiting for a reply. The string
 * overload wraps an action and its details, plus the stored user email, workspace id and client
 * information, into a JSON packet. It encodes the packet as UTF-8 and hands it to the byte
 * overload. That overload walks from the content system manager to its storage manager and
 * backend, builds the URL, and posts through one shared poster. All state is static, so values set
 * earlier apply to every later record.
 */
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
using JsonHelper = BelvoTo.UnityUtil.JsonHelper;

namespace BelvoTo.Synergy.Shared
{
    public class SynergyNetLog
    {        
        [System.Serializable]
        private class LogPacket
        {
            public string User;
            public string WorkSpace;
            public string Action;
            public ClientInformation ClientInfo;
            public object Details;

            public LogPacket(string user, string workSpace, string action, ClientInformation clientInfo, object details)
            {
                User = user;
                WorkSpace = workSpace;
                Action = action;
                ClientInfo = clientInfo;
                Details = details;
            }
        }
        /// <summary>
        /// Created on first use and reused. Its URL is reset before every post, so a changed
        /// backend endpoint is picked up.
        /// </summary>
        private static FireAndForgetPoster _poster = null;
        private const string _serviceURL = "/debug/log";
        private static ClientInformation _clientInformation = null;

        private static string _workspace = null;
        private static string _userEmail = null;

        /// <summary>
        /// Each missing link in the manager, storage, backend and endpoint chain logs an error and
        /// drops the message instead of throwing.
        /// </summary>
        public static void Log(byte[] bytes)
        {
            if (ContentSystemManager.Instance == null)
            {
                Debug.LogError("Cannot netlog because ContentSystemManager does not exist");
                return;
            }

            StorageManager storageManager = ContentSystemManager.Instance.StorageManager;
            if (storageManager == null)
            {
                Debug.LogError("Cannot netlog because StorageManager does not exist");
                return;
            }

            BackendConnection backend = storageManager.GetBackend();
            if (backend == null)
            {
                Debug.LogError("Cannot netlog because backend does not exist");
                return;
            }

            string endpointUrl = backend.GetFullEndpointURL();
            if (string.IsNullOrEmpty(endpointUrl))
            {
                Debug.LogError("Cannot netlog because endpointURL not set");
                return;
            }

            // The service path is appended to whatever base the backend returns; a base ending in
            // /api becomes /api/debug/log.
            endpointUrl += _serviceURL;

            if (_poster == null)
            {
                _poster = FireAndForgetPoster.Create(endpointUrl);
            }

            _poster.SetURL(endpointUrl);
            _poster.PostMessage(bytes);
        }
        
        public static void SetClientInformation(ClientInformation info)
        {
            _clientInformation = info;
        }

        public static void Log(string action, object details)
        {
            // Client information is fetched from the application utility singleton only while none
            // is set and no poster exists yet. Once a post has created the poster, a value that is
            // still null stays null.
            if (_poster == null && _clientInformation == null)
            {
                _clientInformation = MonoSingleton<ApplicationInformationUtility>.Instance.ClientInformation;
            }
 
            // User email and workspace are passed as null until their setters have run.
            string redirectTo = JsonHelper.ToJson(new LogPacket(_userEmail, _workspace, action, _clientInformation, details));
            Log(System.Text.Encoding.UTF8.GetBytes(redirectTo));
        }

        internal static void SetUserEmail(string email)
        {
            _userEmail = email;
        }

        internal static void SetWorkSpace(string workspaceId)
        {
            _workspace = workspaceId;
        }
    }
}
