/*
 * Holds shared state for a content space: a load stage with five values from Unloaded through
 * AnchorsSnapped, plus a flag that asks for fast loading.
 */
using Synergy.StateManager;
using Synergy.SynergyAppState;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.Telemetry;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem
{
	public class ContentSpaceManagerState : StateHolder<ContentSpaceManagerState>
	{
		public StateField<SpaceLoadState> LoadState = new StateField<SpaceLoadState>(SpaceLoadState.Unloaded);
		public StateField<bool> ForceFastLoad = new StateField<bool>(false);

		public enum SpaceLoadState
		{
			Unloaded,
			Unloading,
			Loading,
			Loaded,
			AnchorsSnapped
		}

	}
}
