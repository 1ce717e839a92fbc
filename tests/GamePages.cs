/*
 * Tests depend on the readers opening their pages from the folder in GAME_SHARED_MEMORY_DIR and on
 * a running process carrying the game's name. That variable is process-wide, so tests that use
 * this class share one xUnit collection and never run at the same time. Dispose kills processes
 * still running, clears the variable and deletes the folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Acc.Tests;

/// <summary>
/// Writes game pages as files into a temp folder that GAME_SHARED_MEMORY_DIR names, and starts
/// stand-in processes under a game's process name.
/// </summary>
public sealed class GamePages : IDisposable
{
    private readonly List<Process> _games = new();

    public string Dir { get; } = Directory.CreateTempSubdirectory("acc-shm-").FullName;

    public GamePages() => Environment.SetEnvironmentVariable("GAME_SHARED_MEMORY_DIR", Dir);

    /// <summary>A page whose fixed-size arrays and strings are all in place.</summary>
    public static T New<T>() where T : struct => (T)New(typeof(T));

    private static object New(Type type)
    {
        // The page is boxed here, and SetValue changes that same box, so the cast in the generic
        // New unboxes the filled-in struct.
        var page = Activator.CreateInstance(type)!;
        foreach (var field in type.GetFields())
        {
            // Fields without MarshalAs get size 0.
            var size = field.GetCustomAttribute<MarshalAsAttribute>()?.SizeConst ?? 0;
            if (field.FieldType == typeof(string)) field.SetValue(page, "");
            else if (field.FieldType.IsArray)
            {
                var array = Array.CreateInstance(field.FieldType.GetElementType()!, size);
                // Struct element arrays are filled recursively, so nested entries such as
                // ParticipantInfo[1].Name can be set directly.
                if (!field.FieldType.GetElementType()!.IsPrimitive)
                    for (var i = 0; i < size; i++) array.SetValue(New(field.FieldType.GetElementType()!), i);
                field.SetValue(page, array);
            }
        }
        return page;
    }

    public void Write<T>(string mapName, T page) where T : struct
    {
        // The struct is marshalled into a pinned byte buffer first and then written to the file in
        // one call.
        var bytes = new byte[Marshal.SizeOf<T>()];
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(page, handle.AddrOfPinnedObject(), false); }
        finally { handle.Free(); }
        // Rewritten in place, never truncated, as a game rewrites its map.
        using var file = new FileStream(Path.Combine(Dir, mapName), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
        file.Write(bytes);
    }

    public Process StartGame(string processName)
    {
        var path = Path.Combine(Dir, processName);
        // A link to /bin/sleep gives the process the game's name; an existing link is reused.
        if (!File.Exists(path)) File.CreateSymbolicLink(path, "/bin/sleep");
        // The "60" argument keeps the process alive for 60 seconds, long enough for any test.
        var game = Process.Start(path, "60");
        _games.Add(game);
        return game;
    }

    public static void Stop(Process game)
    {
        game.Kill();
        game.WaitForExit();
    }

    public void Dispose()
    {
        // Only processes that are still running are stopped, because tests may already have
        // stopped some.
        foreach (var game in _games.Where(g => !g.HasExited)) Stop(game);
        Environment.SetEnvironmentVariable("GAME_SHARED_MEMORY_DIR", null);
        Directory.Delete(Dir, recursive: true);
    }
}
