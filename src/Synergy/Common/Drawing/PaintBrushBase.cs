using UnityEngine;
using BelvoTo.Synergy.Shared.Tools;

namespace Synergy.Common.Drawing
{
    /// <summary>
    /// A drawing pen tool: the colour it draws with and, on flat screens, the place it shrinks back
    /// to when put away.
    /// </summary>
    public class PaintBrushBase : ToolWrapperBase
    {
        public Color DrawingColor { get; set; } = Color.black;

        public Transform LerpBackToPosition { get; set; }
    }
}
