/*
 * Holds learning-management training state as broadcast fields: status starting Disabled, training
 * type starting None, plus package info, training info and mode. TrainingInfo is a plain holder
 * for the target space, multiuser training id and whether a completed popup shows.
 */
using Synergy.StateManager;

namespace Synergy.SynergyAppState
{
    public class TrainingInfo
    {
        public string TargetSpaceId;
        public string MultiuserTrainingId;
        public bool ShowCompletedPopup = true;
    }

    public class LmsStateHolder : StateHolder<LmsStateHolder>
    {
        [SetAndBroadcast]
        public StateField<LmsTrainingStatus> TrainingStatus =
            new StateField<LmsTrainingStatus>(LmsTrainingStatus.Disabled, null);

        [SetAndBroadcast]
        public StateField<LmsTrainingType> TrainingType = new StateField<LmsTrainingType>(LmsTrainingType.None, null);

        [SetAndBroadcast]
        public StateField<ScormPackageInfo> ScormPackageInfo = new StateField<ScormPackageInfo>();

        [SetAndBroadcast]
        public StateField<TrainingInfo> TrainingInfo = new StateField<TrainingInfo>();

        [SetAndBroadcast]
        public StateField<LmsMode> LmsMode = new StateField<LmsMode>();
    }
}
