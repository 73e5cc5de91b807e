/*
 * Warning and error thresholds for a space. It has the same download, memory, triangle and
 * draw-call pairs as a procedure, plus an Fps pair.
 */
using MeltaTro.ContentProcessingModule.Validation;

namespace MeltaTro.ContentProcessingModule.Validation
{
    public class SpaceEvaluationLimits
    {
        public WarningErrorValues<int?> DownloadSizeMb { get; set; }
        public WarningErrorValues<int?> MemoryEstimateMb { get; set; }
        public WarningErrorValues<int?> TriangleCnt { get; set; }
        public WarningErrorValues<int?> DrawcallCnt { get; set; }
        public WarningErrorValues<int?> Fps { get; set; }
    }
}
