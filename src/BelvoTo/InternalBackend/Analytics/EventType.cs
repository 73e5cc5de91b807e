using Newtonsoft.Json;
using UnityEngine;
using BelvoTo.InternalBackend.Caching;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace BelvoTo.InternalBackend.Analytics
{
    /// <summary>
    /// Uknown is 0, so an EventType left unset reads as Uknown. Each member has an explicit number,
    /// so reordering members keeps its value.
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// Event type that signifies it is undefined
        /// </summary>
        Uknown = 0,

        /// <summary>
        /// Event type for a custom event
        /// </summary>
        Custom = 1,

        /// <summary>
        /// Event type for a button pressed event
        /// </summary>
        Button = 2,

        /// <summary>
        /// Event type for a toggle switch event
        /// </summary>
        Toggle = 3,

        /// <summary>
        /// Event type for an internal event
        /// </summary>
        Internal = 4,

        /// <summary>
        /// Event type for an internal error event
        /// </summary>
        Error = 5,
    }
}
