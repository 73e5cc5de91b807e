using UnityEngine;
using BelvoTo.InternalBackend;
using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for websites.
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class WebBrowserViewerSetup : ContentViewerSetup
    {
        /// <summary>
        /// Holds the address and page title directly, alongside any file entries in the base.
        /// </summary>
        public string Url;
        public string WebPageTitle;

        /// <summary>
        /// Leaves Url and WebPageTitle null until they are set.
        /// </summary>
        public WebBrowserViewerSetup()
        {
        }
    }
}
