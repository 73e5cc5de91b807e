/*
 * Converts between bytes and megabytes, and sums the memory that viewers' files record in their
 * metadata. It also reports MemoryManager's budget in megabytes for analytics, including when a
 * MemoryError occurs.
 */
using System.Collections.Generic;
using System.Linq;
using BelvoTo.InternalBackend.Analytics;

namespace BelvoTo.ContentSystem.DataManagement.Memory
{
    public static class MemoryUtil
    {
        /// <summary>
        /// Binary megabytes: 1 MB is 1048576 bytes.
        /// </summary>
        private const double BytesPerMegabyte = 1024d * 1024d;

        public static double ConvertBytesToMegabytes(double bytes)
        {
            return bytes / BytesPerMegabyte;
        }

        public static double ConvertMegabytesToBytes(double megabytes)
        {
            return megabytes * BytesPerMegabyte;
        }

        /// <summary>
        /// The budget figures in megabytes, for analytics events.
        /// </summary>
        public static Dictionary<string, object> AsDictionary()
        {
            // Without a memory reader, AvailableForAllocation is long.MaxValue, so AvailableMb
            // reads about 8.8e12.
            return new Dictionary<string, object>
            {
                { "AvailableMb", ConvertBytesToMegabytes(MemoryManager.AvailableForAllocation()) },
                { "PreAllocatedMb", ConvertBytesToMegabytes(MemoryManager.PreAllocated) }
            };
        }

        public static void LogMemoryErrorAnalytics(MemoryError memoryError)
        {
            // The budget is nested as its own dictionary under "Memory". A missing FileInfo
            // records a null file id.
            new CustomAnalyticsEvent("MemoryError", new Dictionary<string, object>
            {
                { "File", memoryError.FileInfo?.id },
                { "RequiredMb", ConvertBytesToMegabytes(memoryError.RequiredBytes) },
                { "Memory", AsDictionary() }
            });
        }

        /// <summary>
        /// Sum of the memory usage in the metadata of every file of the viewers and their children.
        /// </summary>
        public static long GetSizeOfViewers(List<ContentViewerSetup> viewerSetups)
        {
            if (viewerSetups == null)
            {
                return 0;
            }

            // The sum recurses into child viewers. A viewer whose two files record 10 and 20
            // bytes, with a child whose file records 5, gives 35. Null viewers, null child lists
            // and contents without a file count as 0.
            return viewerSetups.Where(v => v != null).Sum(v =>
                v.ContentSetups.Sum(c => c.File?.MetaData.MemoryUsage ?? 0) + GetSizeOfViewers(v.ChildViewerSetups));
        }
    }
}
