using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.Utilities;

namespace Synergy.Common
{
    /// <summary>
    /// Publishes the object interaction state and answers its questions: which content viewer an
    /// object belongs to, and how the camera behaves while such an object is moved.
    /// </summary>
    public class ObjectInteractionManager : MonoSingleton<ObjectInteractionManager>, ObjectInteractionState.ICallbackHandler
    {
        private ObjectInteractionState _objectInteractionState;

        protected override void Awake()
        {
            base.Awake();
            _objectInteractionState = new ObjectInteractionState { CallbackHandler = this };
            _objectInteractionState.Publish(true);
        }

        public void SetActiveGameObject(GameObject go, bool ignorePointerUp = true)
        {
            _objectInteractionState.ActiveObject.Set(go);
        }

        public void DeselectActiveGameObject()
        {
            _objectInteractionState.ActiveObject.Set(null);
        }

        /// <summary>
        /// The hit object belongs to a content viewer when one stands in its parents; result is
        /// that viewer's object.
        /// </summary>
        public bool HasHitObject(GameObject hitGameObject, out GameObject result)
        {
            IContentViewer viewer = hitGameObject != null ? hitGameObject.GetComponentInParent<IContentViewer>() : null;
            result = viewer != null ? ((Component)viewer).gameObject : null;
            return result != null;
        }

        /// <summary>
        /// Moving a viewer pans the camera at the screen edges.
        /// </summary>
        public bool EnableActiveEdgesWhenMovingObject(GameObject gameObject)
        {
            return gameObject != null;
        }

        /// <summary>
        /// The camera moves as usual when the click hit no viewer.
        /// </summary>
        public bool EnableNormalCameraMovementWhenMovingObject(GameObject viewerObjectHitWhenClicked, GameObject objectHitWhenClicked)
        {
            return viewerObjectHitWhenClicked == null;
        }
    }
}
