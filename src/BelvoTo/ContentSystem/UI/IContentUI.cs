using UnityEngine;
using BelvoTo.ContentSystem.Viewers;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// A UI module spawned under a viewer root's UI; Setup hands it the root and the viewer.
    /// </summary>
    public interface IContentUI
    {
        void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer contentViewer);
    }
}
