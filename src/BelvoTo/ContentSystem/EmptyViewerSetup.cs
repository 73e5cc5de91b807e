using UnityEngine;
using BelvoTo.InternalBackend;
using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for Empty contents.
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class EmptyViewerSetup : ContentViewerSetup
    {
        /// <summary>
        /// No extra state. The type exists for polymorphic JSON and the content type mapping.
        /// </summary>
        public EmptyViewerSetup()
        {
        }
    }
}
