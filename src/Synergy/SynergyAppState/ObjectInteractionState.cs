/*
 * Tracks object interaction. The active object and the pointer-down object are read-only fields
 * not marked for broadcast, gizmo interaction is an aggregated lock, and a callback handler
 * selects objects and answers hit and movement-mode queries.
 */
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;

namespace Synergy.SynergyAppState
{
    public class ObjectInteractionState : StateHolder<ObjectInteractionState>
    {
        public ICallbackHandler CallbackHandler;
        public interface ICallbackHandler
        {
            void SetActiveGameObject(GameObject go, bool ignorePointerUp = true);
            /// <summary>
            /// Returns a bool and hands the matched object back through the out parameter.
            /// </summary>
            bool HasHitObject(GameObject hitGameObject, out GameObject result);
            bool EnableActiveEdgesWhenMovingObject(GameObject gameObject);
            bool EnableNormalCameraMovementWhenMovingObject(GameObject viewerObjectHitWhenClicked, GameObject objectHitWhenClicked);
        }

        public readonly StateField<UnityEngine.GameObject> ActiveObject = new StateField<GameObject>();

        public readonly StateField<UnityEngine.GameObject> PointerDownObject = new StateField<GameObject>();

        public readonly AggregatedLockedStateField IsInteractingWithGizmo = new AggregatedLockedStateField();
    }
}
