using UnityEngine;
using BelvoTo.DrawingSynchronization;
using BelvoTo.Synergy.Shared.Tools;

namespace Synergy.Common.Drawing
{
    /// <summary>
    /// An eraser tool; _eraser is the networked eraser while the tool is spawned.
    /// </summary>
    public class EraseBrushBase : ToolWrapperBase
    {
        protected DrawingEraser _eraser;

        protected override void OnToolSpawned(GameObject obj)
        {
            base.OnToolSpawned(obj);
            _eraser = obj.GetComponent<DrawingEraser>();
        }

        protected override void OnToolDespawned(GameObject obj)
        {
            base.OnToolDespawned(obj);
            _eraser = null;
        }
    }
}
