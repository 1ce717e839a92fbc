using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Reads ACC's physics, graphics and static pages (AC Rally publishes the same ones).
/// </summary>
internal sealed class AccMemoryMappedReader : IDisposable
{
    private readonly SharedMemoryPage _physics = new(@"Local\acpmf_physics");
    private readonly SharedMemoryPage _graphics = new(@"Local\acpmf_graphics");
    private readonly SharedMemoryPage _static = new(@"Local\acpmf_static");

    public SPageFilePhysics ReadPhysics() => _physics.Read<SPageFilePhysics>();

    public SPageFileGraphics ReadGraphics() => _graphics.Read<SPageFileGraphics>();

    public SPageFileStatic ReadStatic() => _static.Read<SPageFileStatic>();

    public void Dispose()
    {
        _physics.Dispose();
        _graphics.Dispose();
        _static.Dispose();
    }
}
