using System.Collections.Generic;
using System.Linq;

namespace BelvoTo.ContentSystem.DataManagement.Memory
{
    /// <summary>
    /// The memory budget for content: what the platform's reader reports, less what loaders have
    /// reserved for content not yet loaded. Without a reader the budget is unbounded.
    /// </summary>
    public static class MemoryManager
    {
        private static IMemoryReader _memoryReader;
        private static readonly Dictionary<object, long> _preAllocated = new Dictionary<object, long>();

        public static void SetMemoryReader(IMemoryReader memoryReader)
        {
            _memoryReader = memoryReader;
        }

        /// <summary>
        /// Replaces the reservation the owner made before.
        /// </summary>
        public static void SetPreAllocated(object owner, long bytes)
        {
            lock (_preAllocated)
            {
                _preAllocated[owner] = bytes;
            }
        }

        public static long PreAllocated
        {
            get
            {
                lock (_preAllocated)
                {
                    return _preAllocated.Values.Sum();
                }
            }
        }

        public static long AvailableForAllocation()
        {
            return _memoryReader == null ? long.MaxValue : _memoryReader.GetAvailableMemory() - PreAllocated;
        }

        public static bool CanUseSafely(long bytes)
        {
            return bytes <= AvailableForAllocation();
        }

        /// <summary>
        /// The memory the content of a space takes once loaded, by the usage recorded in each
        /// file's metadata.
        /// </summary>
        public static long GetEstimatedUsageForContentSpace(ContentSpaceSetup contentSpaceSetup, bool includeEnvironment)
        {
            long usage = MemoryUtil.GetSizeOfViewers(contentSpaceSetup.PermanentContentViewers);
            if (includeEnvironment)
            {
                usage += MemoryUtil.GetSizeOfViewers(contentSpaceSetup.EnvironmentViewers);
            }

            return usage;
        }
    }
}
