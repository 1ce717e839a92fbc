using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Reads AC EVO's physics, graphics and static pages.
/// </summary>
internal sealed class AceMemoryMappedReader : IDisposable
{
    private readonly SharedMemoryPage _physics = new(@"Local\acevo_pmf_physics");
    private readonly SharedMemoryPage _graphics = new(@"Local\acevo_pmf_graphics");
    private readonly SharedMemoryPage _static = new(@"Local\acevo_pmf_static");

    public SMEvoPhysics ReadPhysics() => _physics.Read<SMEvoPhysics>();

    public SMEvoGraphics ReadGraphics() => _graphics.Read<SMEvoGraphics>();

    public SMEvoStatic ReadStatic() => _static.Read<SMEvoStatic>();

    public void Dispose()
    {
        _physics.Dispose();
        _graphics.Dispose();
        _static.Dispose();
    }
}
