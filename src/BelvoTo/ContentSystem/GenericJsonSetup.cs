using UnityEngine;
using BelvoTo.InternalBackend;
using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Generic implementation of <see cref="ContentViewerSetup"/> used for JSON Backed experiences.
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class GenericJsonSetup : ContentViewerSetup
    {
        /// <summary>
        /// A subclass that overrides Migrate must call this method to get the lock default.
        /// </summary>
        public override void Migrate()
        {
            // The check must run before base.Migrate, which overwrites Version with the current
            // one.
            if (IsVersionLessThan("2.4.0"))
            {
                //previous versions had no lock state via menu and were locked by default
                LockedState = true;
            }

            // Stamps the current version last.
            base.Migrate();
        }
    }
}
