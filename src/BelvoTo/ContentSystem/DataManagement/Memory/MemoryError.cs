/*
 * Describes content refused for lack of memory, with the figures that led to it, and turns it into
 * a readable message or a SynergyHttpError with the NotEnoughMemory status.
 */
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.DataManagement.Memory
{
    /// <summary>
    /// Content that was refused because it does not fit in the memory budget.
    /// </summary>
    public class MemoryError
    {
        public BackendFileInfo FileInfo { get; }
        public long RequiredBytes { get; }
        public long AvailableBytes { get; }

        public MemoryError(BackendFileInfo fileInfo, long requiredBytes)
        {
            FileInfo = fileInfo;
            RequiredBytes = requiredBytes;
            // The available figure is captured here, so it shows the budget at the moment of
            // refusal even if reservations change later.
            AvailableBytes = MemoryManager.AvailableForAllocation();
        }

        public SynergyHttpError ToHttpError()
        {
            return new SynergyHttpError(SynergyErrorStatus.NotEnoughMemory, ToString(), false);
        }

        public override string ToString()
        {
            // For a 52428800-byte need this gives "needs 50.0 MB". A null FileInfo leaves the
            // quoted title empty.
            return $"Not enough memory for '{FileInfo?.GetDisplayTitle()}': needs {MemoryUtil.ConvertBytesToMegabytes(RequiredBytes):F1} MB, " +
                   $"{MemoryUtil.ConvertBytesToMegabytes(AvailableBytes):F1} MB available";
        }
    }
}
