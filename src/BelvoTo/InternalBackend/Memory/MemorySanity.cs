/*
 * Classifies a byte count as Good, Warning or Error against two thresholds. Shared checkers for
 * mesh and general memory both use 200 and 300 megabytes.
 */
namespace BelvoTo.InternalBackend.Memory
{
    public static class MemorySanity
    {
        public enum Result
        {
            Good, 
            Warning, 
            Error
        }

        public static BaseSanityChecker Mesh = new MeshChecker(MbToBytes(200), MbToBytes(300));
        public static BaseSanityChecker Memory = new MemoryChecker(MbToBytes(200), MbToBytes(300));

        /// <summary>
        /// Uses decimal megabytes, so 200 gives 200,000,000 bytes, not 200 × 1,048,576. The cast to
        /// long keeps values above 2147 from overflowing int.
        /// </summary>
        public static long MbToBytes(int mb)
        {
            return (long)mb * 1000000;
        }

        public abstract class BaseSanityChecker
        {
            protected readonly long WarningThreshold;
            protected readonly long ErrorThreshold;
            
            /// <summary>
            /// Example with the static checkers: 150,000,000 is Good, 250,000,000 is Warning, and
            /// 300,000,000 or more is Error, because the error check uses less-than.
            /// </summary>
            public Result GetSanityResult(long usedValue)
            {
                if (usedValue < ErrorThreshold)
                {
                    return usedValue >= WarningThreshold ? Result.Warning : Result.Good;
                }
                
                return Result.Error;
            }

            public Result GetSanityResult(int usedValue)
            {
                return GetSanityResult((long)usedValue);
            }
            
            public BaseSanityChecker(long warningThreshold, long errorThreshold)
            {
                WarningThreshold = warningThreshold;
                ErrorThreshold = errorThreshold;
            }
        }

        public class MeshChecker : BaseSanityChecker
        {
            public MeshChecker(long warningThreshold, long errorThreshold) : base(warningThreshold, errorThreshold) { }
        }

        public class MemoryChecker : BaseSanityChecker
        {
            public MemoryChecker(long warningThreshold, long errorThreshold) : base(warningThreshold, errorThreshold) { }
        }
    }
}
