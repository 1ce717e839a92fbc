// Joins the libraries as a host app would: the four game sources behind one composite, an event
// bus, and SQLite storage. Polls the running game for a number of seconds, prints what it sees,
// stores each lap driven in full, then prints the lap counts and the theoretical best.
//
//   LiveExample DATA_FOLDER [SECONDS]
using System.Globalization;
using Acc.Core.EventBus;
using Acc.Core.Events;
using Acc.Core.Models;
using Acc.Telemetry.Acquisition;
using Acc.Telemetry.Processing;
using Acc.Telemetry.Storage;
using Microsoft.Extensions.Logging.Abstractions;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: LiveExample DATA_FOLDER [SECONDS]");
    return 2;
}
// SECONDS is parsed with the invariant culture, so 1.5 means a second and a half on any machine. A
// value that does not parse throws before anything is opened.
var seconds = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 60;

using var composite = new CompositeTelemetrySource(
    new SharedMemoryReader(NullLogger<SharedMemoryReader>.Instance),
    new AceTelemetrySource(NullLogger<AceTelemetrySource>.Instance),
    new AmsTelemetrySource(NullLogger<AmsTelemetrySource>.Instance),
    new AcrTelemetrySource(NullLogger<AcrTelemetrySource>.Instance),
    NullLogger<CompositeTelemetrySource>.Instance);
var bus = new SimpleEventBus();
// The data folder must exist before the repository opens telemetry.db in it. Lap samples go to a
// laps subfolder through BinaryTelemetryStore.
Directory.CreateDirectory(args[0]);
using var repository = new SqliteTelemetryRepository(
    Path.Combine(args[0], "telemetry.db"), new BinaryTelemetryStore(Path.Combine(args[0], "laps")));

var state = ProcessState.NotRunning;
int? lap = null;
var lastPrint = DateTime.MinValue;
bus.Subscribe<LiveTelemetryUpdated>(e =>
{
    // Prints at most once a second. lastPrint starts at DateTime.MinValue, so the first sample
    // prints. state and lap are read as they stand when the handler runs.
    if (DateTime.UtcNow - lastPrint < TimeSpan.FromSeconds(1)) return;
    lastPrint = DateTime.UtcNow;
    var s = e.Sample;
    Console.WriteLine($"{composite.Game} {state} {composite.GetPlayerContext()} lap {lap} " +
                      $"flag {composite.GetCurrentFlag()} {s.SpeedKmh:F0} km/h at ({s.WorldX:F1}, {s.WorldZ:F1})");
});
bus.Subscribe<LapCompleted>(e =>
    Console.WriteLine($"lap {e.Lap.LapNumber} saved: {e.Lap.GameSource} {e.Lap.TrackName} {e.Lap.CarModel} {e.Lap.LapTime:m\\:ss\\.fff}, {e.Samples.Count} samples"));

Session? session = null;
GameKind? game = null;
// Set at the first lap change seen, so the lap under way at startup, whose start was missed, is
// never saved.
var lapSeenFromStart = false;
var samples = new List<TelemetrySample>();
var sawGame = false;
var deadline = DateTime.UtcNow.AddSeconds(seconds);
while (DateTime.UtcNow < deadline)
{
    await Task.Delay(100);
    state = composite.GetProcessState();
    if (composite.IsGameProcessAlive())
    {
        sawGame = true;
        var sample = composite.ReadCurrentSample();
        bus.Publish(new LiveTelemetryUpdated(sample));
        // No lap number (off track, or no whole page this tick) leaves the lap as it was.
        if (composite.GetCurrentLapNumber() is not { } current) continue;
        // While lap is null, the lifted comparisons current < lap and current > lap are both
        // false. So on the first tick only a change of game can reset the buffer.
        if (game != composite.Game || current < lap)
        {
            // Another game, or the laps counted anew: the lap under way is not one driven in full.
            (game, lapSeenFromStart) = (composite.Game, false);
            samples.Clear();
        }
        else if (current > lap)
        {
            // Example: going from lap 3 to lap 4, samples holds lap 3's ticks, saved as LapNumber
            // 3 with the game's last lap time. This happens only if the change from lap 2 to lap 3
            // was also seen.
            if (lapSeenFromStart && composite.GetLapMetadata() is { } metadata)
            {
                if (session is null || session.TrackName != metadata.TrackName || session.CarModel != metadata.CarModel || session.GameSource != game)
                {
                    if (session is not null) await repository.EndSessionAsync(session.Id, DateTime.UtcNow);
                    session = new Session { Id = Guid.NewGuid(), TrackName = metadata.TrackName, CarModel = metadata.CarModel, StartedAtUtc = DateTime.UtcNow, GameSource = game.Value };
                    await repository.StartSessionAsync(session);
                }
                // IsValid needs every sample of the lap to be flagged valid; All on an empty list
                // would give true.
                var saved = new Lap
                {
                    Id = Guid.NewGuid(), SessionId = session.Id, LapNumber = lap!.Value, LapTime = TimeSpan.FromMilliseconds(metadata.LastLapTimeMs),
                    IsValid = samples.All(s => s.IsValidForLap), TrackName = metadata.TrackName, CarModel = metadata.CarModel,
                    RecordedAtUtc = DateTime.UtcNow, Setup = metadata.Setup, IsOnline = metadata.IsOnline, GameSource = game.Value,
                };
                // The repository and the event each get their own copy of samples, since the list
                // is cleared just below and reused for the next lap.
                await repository.SaveLapAsync(saved, samples.ToList());
                bus.Publish(new LapCompleted(saved, samples.ToList()));
            }
            lapSeenFromStart = true;
            samples.Clear();
        }
        // Added after the boundary check, so the first sample of a new lap starts the fresh list.
        samples.Add(sample);
        lap = current;
    }
}

if (!sawGame)
{
    Console.WriteLine("No game is running: nothing stored.");
    return 0;
}
if (session is not null) await repository.EndSessionAsync(session.Id, DateTime.UtcNow);
foreach (var count in await repository.GetLapCountsByTrackAsync())
    Console.WriteLine($"{count.GameSource} {count.TrackName}: {count.LapCount} laps stored");
if (session is not null)
{
    var laps = new List<IReadOnlyList<TelemetrySample>>();
    foreach (var stored in await repository.GetLapsForSessionAsync(session.Id))
        laps.Add(await repository.GetSamplesForLapAsync(stored.Id));
    // The theoretical best uses only the laps stored under the last session.
    var best = TheoreticalBestBuilder.Build(laps);
    Console.WriteLine(best is null
        ? "No lap to build a theoretical best from."
        : $"Theoretical best at {session.TrackName} from {laps.Count} laps: {best.Count} points, {TimeSpan.FromMilliseconds(best[^1].TimestampMs):m\\:ss\\.fff} to the line");
}
return 0;
