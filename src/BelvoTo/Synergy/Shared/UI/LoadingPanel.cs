using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    /// <summary>
    /// Panel shown over a view while it waits for work to finish.
    /// </summary>
    public class LoadingPanel : MonoBehaviour
    {
        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
