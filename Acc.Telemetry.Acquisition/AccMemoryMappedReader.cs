using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Reads ACC's pages Local\acpmf_physics, Local\acpmf_graphics and Local\acpmf_static (AC Rally
/// publishes the same ones).
/// </summary>
internal sealed class AccMemoryMappedReader()
    : SharedMemoryPages<SPageFilePhysics, SPageFileGraphics, SPageFileStatic>(@"Local\acpmf_");
