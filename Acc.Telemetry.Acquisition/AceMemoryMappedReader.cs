using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Reads AC EVO's pages Local\acevo_pmf_physics, Local\acevo_pmf_graphics and Local\acevo_pmf_static.
/// </summary>
internal sealed class AceMemoryMappedReader()
    : SharedMemoryPages<SMEvoPhysics, SMEvoGraphics, SMEvoStatic>(@"Local\acevo_pmf_");
