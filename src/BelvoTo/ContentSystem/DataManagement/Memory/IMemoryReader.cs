using System;

namespace BelvoTo.ContentSystem.DataManagement.Memory
{
    /// <summary>
    /// Tells how many bytes the app may still allocate on this platform.
    /// </summary>
    public interface IMemoryReader
    {
        long GetAvailableMemory();
    }

    /// <summary>
    /// A fixed budget less the memory the app already uses.
    /// </summary>
    public class DefaultMemoryReader : IMemoryReader
    {
        private readonly double _budgetInBytes;

        public DefaultMemoryReader(double budgetInBytes)
        {
            _budgetInBytes = budgetInBytes;
        }

        public long GetAvailableMemory()
        {
            return (long)_budgetInBytes - GC.GetTotalMemory(false);
        }
    }

    /// <summary>
    /// The memory the system leaves the app, less the app's use and a reserve kept free so the
    /// system does not kill the app.
    /// </summary>
    public class AndroidMemoryReader : IMemoryReader
    {
        private readonly long _reserveInBytes;

        public AndroidMemoryReader(long reserveInBytes)
        {
            _reserveInBytes = reserveInBytes;
        }

        public long GetAvailableMemory()
        {
            return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false) - _reserveInBytes;
        }
    }

    /// <summary>
    /// The memory the system leaves the app, less the app's use.
    /// </summary>
    public class IosMemoryReader : IMemoryReader
    {
        public long GetAvailableMemory()
        {
            return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false);
        }
    }
}
