using System.Runtime.InteropServices;
using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Copies AMS2's <c>$pcars2$</c> block. The game makes SequenceNumber odd while it writes and even
/// when done, so a copy is consistent only if the number was even before it and unchanged after.
/// </summary>
internal sealed class AmsMemoryMappedReader : IDisposable
{
    private static readonly int SequenceOffset = (int)Marshal.OffsetOf<AmsSharedMemory>(nameof(AmsSharedMemory.SequenceNumber));

    private readonly SharedMemoryPage _page = new("$pcars2$");

    /// <summary>Null when no consistent copy could be had this tick.</summary>
    public AmsSharedMemory? ReadSnapshot()
    {
        var before = _page.ReadUInt32(SequenceOffset);
        if (before % 2 != 0) return null;
        var snapshot = _page.Read<AmsSharedMemory>();
        return snapshot.SequenceNumber == before && _page.ReadUInt32(SequenceOffset) == before ? snapshot : null;
    }

    public void Dispose() => _page.Dispose();
}
