using UnityEngine;

namespace BelvoTo.Synergy.Common.MRTKIntegration
{
    /// <summary>
    /// Put on an object that can be moved with the manipulation gizmo; names the gizmo that moves
    /// it.
    /// </summary>
    public class ObjectManipulatorGizmo : MonoBehaviour
    {
        [SerializeField] private ObjectManipulatorGizmoController _objectManipulatorGizmoController;

        public ObjectManipulatorGizmoController ObjectManipulatorGizmoController => _objectManipulatorGizmoController;
    }
}
