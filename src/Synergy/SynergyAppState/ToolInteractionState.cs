using UnityEngine;
using Synergy.StateManager;

namespace Synergy.SynergyAppState
{
	// Note: this state doesn't have any callbacks
	public class ToolInteractionState : StateHolder<ToolInteractionState>
	{
		//true if any tool (pen, eraser, laser pointer) is in hand
		public StateField<bool> AnyToolGrabbed = new StateField<bool>(false, null);

		//assigned to nonNull when the tool is grabbed
		public StateField<MonoBehaviour> EraserToolGrabbed = new StateField<MonoBehaviour>(null, null);
		/// <summary>
		/// This follows the same pattern as the eraser: the field holds the grabbing component
		/// while the tool is held.
		/// </summary>
		public StateField<MonoBehaviour> DrawingPenToolGrabbed = new StateField<MonoBehaviour>(null, null);
		public StateField<MonoBehaviour> LaserPointerToolGrabbed = new StateField<MonoBehaviour>(null, null);
	}
}
