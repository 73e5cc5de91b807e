using System;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// The running application as the backend and analytics see it: name, version, platform and
    /// installation id, and an id that is new for every launch.
    /// </summary>
    public class ApplicationInformationUtility : MonoSingleton<ApplicationInformationUtility>
    {
        private ClientInformation _clientInformation;
        private readonly string _uniqueLaunchId = Guid.NewGuid().ToString();

        public string VersionString => Application.version;

        public string UniqueLaunchId => _uniqueLaunchId;

        /// <summary>
        /// Built on first use from Application.version ("major.minor.build") and productName.
        /// </summary>
        public ClientInformation ClientInformation
        {
            get
            {
                if (_clientInformation == null)
                {
                    var version = new Version(Application.version);
                    _clientInformation = new ClientInformation(version.Major, version.Minor, version.Build < 0 ? 0 : version.Build, Application.productName);
                }
                return _clientInformation;
            }
        }
    }
}
