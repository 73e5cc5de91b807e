using UnityEngine;

namespace BelvoTo.Synergy.Shared.UI
{
    /// <summary>
    /// Item of a recycling list view; the list sets the row the item currently shows.
    /// </summary>
    public class RecyclingListViewItem : MonoBehaviour
    {
        public int CurrentRow { get; set; }

        protected virtual void Awake()
        {
        }
    }
}
