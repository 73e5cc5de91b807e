using System;
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem
{
    /// <summary>
    /// Sits beside the animation tablet; a viewer's burger menu calls SelectViewerObject to open
    /// the animation editor on that viewer's object.
    /// </summary>
    public class ViewerAnimationTrigger : MonoBehaviour
    {
        public event Action<GameObject> OnViewerObjectSelectedBurgerMenu;

        public void SelectViewerObject(GameObject viewerObject)
        {
            OnViewerObjectSelectedBurgerMenu?.Invoke(viewerObject);
        }
    }
}
