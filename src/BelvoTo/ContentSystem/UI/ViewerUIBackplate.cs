using UnityEngine;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// Marks the backplate behind a viewer's UI, which the error UI hides while it is shown.
    /// </summary>
    public class ViewerUIBackplate : MonoBehaviour
    {
    }
}
