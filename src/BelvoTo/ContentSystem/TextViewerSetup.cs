using UnityEngine;
using BelvoTo.InternalBackend;
using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for pure text.
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class TextViewerSetup : ContentViewerSetup
    {
        /// <summary>
        /// Defaults are empty text at size 50, so a new text viewer never starts with null text.
        /// </summary>
        public string TextContent;
        public float TextSize;
        /// <summary>
        /// Stored separately from the base Scale.
        /// </summary>
        public Vector2 RectSizeDelta;

        public TextViewerSetup()
        {
            TextContent = "";
            TextSize = 50;
        }
    }
}
