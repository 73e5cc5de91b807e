using UnityEngine;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// Marks a part of a viewer's control UI: a click under it keeps the control's popouts open.
    /// </summary>
    public class ContentControlUiElement : MonoBehaviour
    {
    }
}
