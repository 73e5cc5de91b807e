using UnityEngine;
using BelvoTo.InternalBackend;
using System;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Implementation of <see cref="ContentViewerSetup"/> specific for PDF documents.
    /// This class should not be used directly. Instead the <see cref="ContentViewerSetup"/>-base class should be used directly.
    /// </summary>
    [Serializable]
    public class PdfViewerSetup : ContentViewerSetup
    { 
        /// <summary>
        /// The PDF page on which the user has left the content
        /// </summary>
        public int Page;

        
    }
}
