/*
 * Warning and error thresholds for a procedure, each a nullable int pair: download size, memory
 * estimate, triangle count and draw calls.
 */
using MeltaTro.ContentProcessingModule.Validation;

namespace MeltaTro.ContentProcessingModule.Validation
{
    public class ProcedureEvaluationLimits
    {
        public WarningErrorValues<int?> DownloadSizeMb { get; set; }
        public WarningErrorValues<int?> MemoryEstimateMb { get; set; }
        public WarningErrorValues<int?> TriangleCnt { get; set; }
        public WarningErrorValues<int?> DrawcallCnt { get; set; }
    }
}
