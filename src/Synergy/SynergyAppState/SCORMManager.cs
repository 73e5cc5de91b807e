/*
 * Declares zero-based LMS training status and type enums and a struct grouping SCORM package and
 * learner strings.
 */
using Modules.VeltaRio.Scripts;

namespace Synergy.SynergyAppState
{
    public enum LmsTrainingStatus
    {
        Disabled = 0,
        /// <summary>
        /// Implicitly 1; Completed follows as 2.
        /// </summary>
        InProgress,
        Completed,
    }

    public enum LmsTrainingType
    {
        None = 0,
        Procedure,
    }

    public struct ScormPackageInfo
    {
        public string SpaceVersion;
        public string PackageId;
        public string PackageVersion;
        public string LmsHost;

        public string LearnerId;
        public string LearnerName;
    }
}
