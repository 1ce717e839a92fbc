// A stand-in for the racing games (ACC, AC EVO, AMS2, AC Rally), not a game: it runs under the
// game's process name and rewrites the game's shared-memory pages on a tick, as files in
// GAME_SHARED_MEMORY_DIR (default /dev/shm; named maps on Windows), for one car driving round a
// circular track at a steady speed.
//
//   GameStandIn acc|ace|ams2|acr [--track NAME] [--car NAME] [--driver "FIRST LAST"]
//               [--session practice|qualify|race] [--lap-seconds N] [--speed KMH]
using System.Diagnostics;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using Acc.Telemetry.Acquisition.Interop;

var game = args.FirstOrDefault()?.ToLowerInvariant();
var processName = game switch
{
    "acc" => "AC2-Win64-Shipping",
    "ace" => "AssettoCorsaEVO",
    "ams2" => "AMS2",
    "acr" => "acr",
    _ => null,
};
if (processName is null)
{
    Console.Error.WriteLine("usage: GameStandIn acc|ace|ams2|acr [--track NAME] [--car NAME] [--driver \"FIRST LAST\"] [--session practice|qualify|race] [--lap-seconds N] [--speed KMH]");
    return 2;
}

// Start again under the game's process name, from a copy of this program's launcher.
if (Process.GetCurrentProcess().ProcessName != processName)
{
    var launcher = Path.Combine(AppContext.BaseDirectory, "GameStandIn" + (OperatingSystem.IsWindows() ? ".exe" : ""));
    var renamed = Path.Combine(AppContext.BaseDirectory, processName + (OperatingSystem.IsWindows() ? ".exe" : ""));
    if (!File.Exists(renamed)) File.Copy(launcher, renamed);
    using var child = Process.Start(renamed, args);
    AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (!child.HasExited) child.Kill(); };
    child.WaitForExit();
    return child.ExitCode;
}

string Option(string name, string fallback)
{
    var at = Array.IndexOf(args, "--" + name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}
var track = Option("track", "monza");
var car = Option("car", "ferrari_296_gt3");
var driver = Option("driver", "Test Driver").Split(' ', 2);
var (first, last) = (driver[0], driver.Length > 1 ? driver[1] : "");
var session = Option("session", "race");
var lapSeconds = double.Parse(Option("lap-seconds", "30"), CultureInfo.InvariantCulture);
var speedKmh = float.Parse(Option("speed", "180"), CultureInfo.InvariantCulture);
var trackLength = (float)(speedKmh / 3.6 * lapSeconds);
var radius = trackLength / (2 * MathF.PI);

var pages = new Dictionary<string, MemoryMappedViewAccessor>();
void Write<T>(string mapName, T page) where T : struct
{
    var bytes = new byte[Marshal.SizeOf<T>()];
    var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
    try { Marshal.StructureToPtr(page, handle.AddrOfPinnedObject(), false); }
    finally { handle.Free(); }
    if (!pages.TryGetValue(mapName, out var view))
    {
        var map = OperatingSystem.IsWindows()
            ? MemoryMappedFile.CreateOrOpen(mapName, bytes.Length)
            : MemoryMappedFile.CreateFromFile(
                Path.Combine(Environment.GetEnvironmentVariable("GAME_SHARED_MEMORY_DIR") ?? "/dev/shm", mapName.Replace(@"Local\", "")),
                FileMode.OpenOrCreate, null, bytes.Length);
        pages[mapName] = view = map.CreateViewAccessor(0, bytes.Length);
    }
    view.WriteArray(0, bytes, 0, bytes.Length);
}

static string Clock(double seconds) => TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss\.fff", CultureInfo.InvariantCulture);

Console.WriteLine($"Stand-in for {game} running as {processName}: {car} at {track} ({session}), {lapSeconds:F1} s laps at {speedKmh:F0} km/h, driver {first} {last}. Ctrl+C stops it.");
var clock = Stopwatch.StartNew();
var lapStart = 0.0;
var packet = 0;
var completedLaps = 0;
var lastLapMs = 0;
while (true)
{
    var lapTime = clock.Elapsed.TotalSeconds - lapStart;
    if (lapTime >= lapSeconds)
    {
        // The car crosses the line part-way through the tick, so the new lap has begun already.
        completedLaps++;
        lastLapMs = (int)(lapSeconds * 1000);
        lapStart += lapSeconds;
        lapTime -= lapSeconds;
        Console.WriteLine($"lap {completedLaps} done in {Clock(lapSeconds)}");
    }
    packet++;
    var npos = (float)(lapTime / lapSeconds);
    var (x, z) = (radius * MathF.Cos(npos * 2 * MathF.PI), radius * MathF.Sin(npos * 2 * MathF.PI));
    var fuel = 100f - completedLaps - npos;

    if (game is "acc" or "acr")
    {
        // Gas, gear, rpm and speed stay fixed here (full throttle, fifth gear, 7000 rpm), and
        // AccG, CarDamage and BrakePressure stay all zero. ACC's physics page, by contrast,
        // changes with how the car is driven.
        var physics = new SPageFilePhysics
        {
            PacketId = packet, Gas = 1f, Fuel = fuel, Gear = 5, Rpm = 7000, SpeedKmh = speedKmh, BrakeBias = 0.56f,
            AccG = new float[3], WheelsPressure = [27.5f, 27.5f, 27.0f, 27.0f], TyreCoreTemperature = [80f, 80f, 78f, 78f],
            BrakeTemp = [300f, 300f, 250f, 250f], CarDamage = new float[5], BrakePressure = new float[4], IsEngineRunning = 1,
            AirTemp = 22f, RoadTemp = 30f, Heading = npos * 2 * MathF.PI,
        };
        var graphics = new SPageFileGraphics
        {
            PacketId = packet, Status = AcStatus.Live,
            Session = session switch { "practice" => AcSessionType.Practice, "qualify" => AcSessionType.Qualify, _ => AcSessionType.Race },
            CurrentTime = Clock(lapTime), LastTime = Clock(lastLapMs / 1000.0), CompletedLaps = completedLaps,
            ICurrentTime = (int)(lapTime * 1000), ILastTime = lastLapMs, NormalizedCarPosition = npos, ActiveCars = 1,
            CarCoordinatesRaw = new float[180], CarIdsBySlot = new int[60], PlayerCarId = 1, Flag = AcFlagType.None,
            IsValidLap = 1, Abs = 3, Tc = 2, EngineMap = 0, SessionTimeLeft = 3_600_000, NumberOfLaps = 0, FuelEstimatedLaps = fuel / 1.5f,
        };
        (graphics.CarIdsBySlot[0], graphics.CarCoordinatesRaw[0], graphics.CarCoordinatesRaw[2]) = (1, x, z);
        var statics = new SPageFileStatic
        {
            SmVersion = "1.9", AcVersion = "1.9", NumCars = 1, CarModel = car, Track = track, PlayerName = first, PlayerSurname = last,
            MaxFuel = 120f, AidFuelRate = 1f, SuspensionMaxTravel = new float[4], TyreRadius = new float[4], TrackSplineLength = trackLength,
        };
        Write(@"Local\acpmf_physics", physics);
        Write(@"Local\acpmf_graphics", graphics);
        Write(@"Local\acpmf_static", statics);
    }
    else if (game == "ace")
    {
        var physics = new SMEvoPhysics
        {
            PacketId = packet, Gas = 1f, Fuel = fuel, Gear = 5, Rpms = 7000, SpeedKmh = speedKmh, BrakeBias = 0.56f, Abs = 3f, Tc = 2f,
            AccG = new float[3], WheelsPressure = [27.5f, 27.5f, 27.0f, 27.0f], TyreCoreTemperature = [80f, 80f, 78f, 78f],
            BrakeTemp = [300f, 300f, 250f, 250f], CarDamage = new float[5], AirTemp = 22f, RoadTemp = 30f,
        };
        var graphics = new SMEvoGraphics
        {
            PacketId = packet, Status = (int)AcEvoStatus.Live, IsValidLap = true, TotalLapCount = completedLaps, Npos = npos,
            CurrentLapTimeMs = (int)(lapTime * 1000), LastLaptimeMs = lastLapMs, MaxFuel = 120f, FuelEstimatedLaps = fuel / 1.5f,
            CarModel = car, DriverName = first, DriverSurname = last, ActiveCars = 1, TotalDrivers = 1, CurrentPos = 1,
            CarCoordinates = new float[180],
        };
        (graphics.CarCoordinates[0], graphics.CarCoordinates[2]) = (x, z);
        var statics = new SMEvoStatic
        {
            Session = (int)(session switch { "practice" => AcEvoSessionType.Practice, "qualify" => AcEvoSessionType.Qualify, _ => AcEvoSessionType.Race }),
            SessionName = session, Track = track, TrackConfiguration = "", TrackLengthM = trackLength,
        };
        Write(@"Local\acevo_pmf_physics", physics);
        Write(@"Local\acevo_pmf_graphics", graphics);
        Write(@"Local\acevo_pmf_static", statics);
    }
    else
    {
        var data = new AmsSharedMemory
        {
            Version = AmsConstants.SharedMemoryVersion, GameState = (uint)AmsGameState.InGamePlaying,
            SessionState = (uint)(session switch { "practice" => AmsSessionState.Practice, "qualify" => AmsSessionState.Qualify, _ => AmsSessionState.Race }),
            NumParticipants = 1, ViewedParticipantIndex = 0, CarName = car, CarClassName = "", TrackLocation = track, TrackVariation = "",
            TrackLength = trackLength, LastLapTime = lastLapMs / 1000f, CurrentTime = (float)lapTime, Speed = speedKmh / 3.6f,
            Rpm = 7000f, Gear = 5, Throttle = 1f, FuelCapacity = 120f, FuelLevel = fuel / 120f, BrakeBias = 0.56f,
            AmbientTemperature = 22f, TrackTemperature = 30f, TranslatedTrackLocation = track, TranslatedTrackVariation = "",
        };
        // Every fixed-size array is laid out in full, as the game's block has it.
        object block = data;
        foreach (var field in typeof(AmsSharedMemory).GetFields().Where(f => f.FieldType.IsArray))
        {
            var size = field.GetCustomAttributes(typeof(MarshalAsAttribute), false).Cast<MarshalAsAttribute>().Single().SizeConst;
            field.SetValue(block, Array.CreateInstance(field.FieldType.GetElementType()!, size));
        }
        data = (AmsSharedMemory)block;
        for (var i = 0; i < data.ParticipantInfo.Length; i++)
            data.ParticipantInfo[i] = new AmsParticipantInfo { Name = "", WorldPosition = new float[3] };
        data.ParticipantInfo[0] = new AmsParticipantInfo
        {
            IsActive = true, Name = $"{first} {last}".Trim(), WorldPosition = [x, 0f, z], CurrentLapDistance = npos * trackLength,
            RacePosition = 1, LapsCompleted = (uint)completedLaps, CurrentLap = (uint)completedLaps + 1,
        };
        // SequenceNumber is odd while the block is written and even once it is whole.
        data.SequenceNumber = (uint)(packet * 2 - 1);
        if (pages.TryGetValue("$pcars2$", out var view))
            view.Write((int)Marshal.OffsetOf<AmsSharedMemory>(nameof(AmsSharedMemory.SequenceNumber)), data.SequenceNumber);
        Write("$pcars2$", data);
        data.SequenceNumber++;
        Write("$pcars2$", data);
    }
    Thread.Sleep(20);
}
