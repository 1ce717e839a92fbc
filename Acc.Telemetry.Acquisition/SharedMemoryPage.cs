using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// One page a game publishes in shared memory, opened on the first read and kept open until
/// Dispose, after which the next read opens it again. On Windows it is the named map; elsewhere,
/// where .NET has no named maps, it is the file of the same name (without <c>Local\</c>) in the
/// folder that GAME_SHARED_MEMORY_DIR names (default /dev/shm), looked up when the page is opened.
/// A page that doesn't exist throws FileNotFoundException.
/// </summary>
internal sealed class SharedMemoryPage : IDisposable
{
    private readonly string _mapName;
    private MemoryMappedFile? _map;
    private MemoryMappedViewAccessor? _view;

    public SharedMemoryPage(string mapName) => _mapName = mapName;

    private static string FilePath(string mapName) =>
        Path.Combine(Environment.GetEnvironmentVariable("GAME_SHARED_MEMORY_DIR") ?? "/dev/shm",
                     mapName.Replace(@"Local\", ""));

    private MemoryMappedViewAccessor View()
    {
        if (_view is not null) return _view;
        _map = OperatingSystem.IsWindows()
            ? MemoryMappedFile.OpenExisting(_mapName, MemoryMappedFileRights.Read)
            : MemoryMappedFile.CreateFromFile(FilePath(_mapName), FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
        return _view = _map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
    }

    public uint ReadUInt32(long offset) => View().ReadUInt32(offset);

    public T Read<T>() where T : struct
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        View().ReadArray(0, bytes, 0, bytes.Length);
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
    }

    public void Dispose()
    {
        _view?.Dispose();
        _map?.Dispose();
        _view = null;
        _map = null;
    }
}

/// <summary>
/// A game's physics, graphics and static pages, named by a common prefix.
/// </summary>
internal abstract class SharedMemoryPages<TPhysics, TGraphics, TStatic>(string prefix) : IDisposable
    where TPhysics : struct where TGraphics : struct where TStatic : struct
{
    private readonly SharedMemoryPage _physics = new(prefix + "physics");
    private readonly SharedMemoryPage _graphics = new(prefix + "graphics");
    private readonly SharedMemoryPage _static = new(prefix + "static");

    public TPhysics ReadPhysics() => _physics.Read<TPhysics>();

    public TGraphics ReadGraphics() => _graphics.Read<TGraphics>();

    public TStatic ReadStatic() => _static.Read<TStatic>();

    public void Dispose()
    {
        _physics.Dispose();
        _graphics.Dispose();
        _static.Dispose();
    }
}
