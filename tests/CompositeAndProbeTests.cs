/*
 * Tests CompositeTelemetrySource, which holds one source per GameKind and serves whichever game is
 * running. It also tests GameProcessProbe, which decides from a cached process scan whether a
 * named game is alive. Both take an injected clock, so the tests advance time by hand instead of
 * sleeping. The probe also takes an injected process lookup whose calls are counted. FakeSource
 * answers with values derived from its GameKind number, so each assertion shows which source was
 * chosen.
 */
using System.Diagnostics;
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Acc.Telemetry.Acquisition;
using Microsoft.Extensions.Logging.Abstractions;

namespace Acc.Tests;

public class CompositeTelemetrySourceTests
{
    /// <summary>
    /// Speed is 100 plus the kind's number and the lap is 1 plus it. GameKind.Ams2, number 2,
    /// answers 102 and lap 3.
    /// </summary>
    private sealed class FakeSource(GameKind game) : ITelemetrySource, IDisposable
    {
        public bool Alive;
        public bool Disposed;
        public GameKind Game => game;
        public ProcessState GetProcessState() => Alive ? ProcessState.Running : ProcessState.NotRunning;
        public bool IsGameProcessAlive() => Alive;
        public PlayerContext GetPlayerContext() => PlayerContext.OnTrackRace;
        public TelemetrySample ReadCurrentSample() => new() { SpeedKmh = 100 + (int)game };
        public int? GetCurrentLapNumber() => 1 + (int)game;
        public LapMetadata GetLapMetadata() => new(90_000, game.ToString(), "car", new CarSetup(), false);
        public TrackFlag GetCurrentFlag() => TrackFlag.Green;
        public FuelInfo GetFuelInfo() => new(100, 0, 0, 1, 0);
        public string GetRawDiagnostics() => game.ToString();
        public (string First, string Last)? GetPlayerName() => (game.ToString(), "");
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// One fake per GameKind in enum order, so an array index here is also the kind's number: 0 is
    /// Acc, 1 Ace, 2 Ams2 and 3 Acr.
    /// </summary>
    private readonly FakeSource[] _games = Enum.GetValues<GameKind>().Select(g => new FakeSource(g)).ToArray();
    private DateTime _now = new(2026, 1, 1);
    private readonly CompositeTelemetrySource _composite;

    public CompositeTelemetrySourceTests() =>
        _composite = new CompositeTelemetrySource(_games, NullLogger<CompositeTelemetrySource>.Instance, () => _now);

    /// <summary>
    /// One second is longer than the 200 ms cache, so the next call checks the sources again.
    /// </summary>
    private void Tick() => _now += TimeSpan.FromSeconds(1);

    [Fact]
    public void FollowsTheOneRunningGame()
    {
        _games[2].Alive = true;
        Assert.Equal(ProcessState.Running, _composite.GetProcessState());
        Assert.Equal(GameKind.Ams2, _composite.Game);
        Assert.Equal((102f, 3, "Ams2"), (_composite.ReadCurrentSample().SpeedKmh, _composite.GetCurrentLapNumber(), _composite.GetLapMetadata()!.TrackName));

        _games[2].Alive = false;
        _games[1].Alive = true;
        Assert.Equal(GameKind.Ams2, _composite.Game); // answered from the cache within 200 ms
        // After the cache expires, the next call finds Ace alive and switches to it.
        Tick();
        Assert.Equal(PlayerContext.OnTrackRace, _composite.GetPlayerContext());
        Assert.Equal(GameKind.Ace, _composite.Game);

        // Disposal reaches every fake, not only the selected one.
        _composite.Dispose();
        Assert.All(_games, g => Assert.True(g.Disposed));
    }

    [Fact]
    public void StaysPutWhileTwoGamesRun()
    {
        _games[3].Alive = true;
        _composite.GetProcessState();
        // Acc comes alive after Acr has been chosen; the composite keeps Acr instead of switching.
        _games[0].Alive = true;
        Tick();
        Assert.Equal(TrackFlag.Green, _composite.GetCurrentFlag());
        Assert.Equal(GameKind.Acr, _composite.Game);
    }

    [Fact]
    public void WithNothingRunningFallsBackToTheFirstSourceAndAnswersNoData()
    {
        _games[1].Alive = true;
        _composite.GetProcessState();
        _games[1].Alive = false;
        Tick();

        Assert.Equal(ProcessState.NotRunning, _composite.GetProcessState());
        Assert.Equal(GameKind.Acc, _composite.Game);
        Assert.False(_composite.IsGameProcessAlive());
        Assert.Equal(PlayerContext.Unknown, _composite.GetPlayerContext());
        // The Acc fake would answer speed 100 and lap 1, so these zeros and nulls show the
        // composite gives empty answers itself when no game runs.
        Assert.Equal(0f, _composite.ReadCurrentSample().SpeedKmh);
        Assert.Null(_composite.GetCurrentLapNumber());
        Assert.Null(_composite.GetLapMetadata());
        Assert.Null(_composite.GetFuelInfo());
        Assert.Null(_composite.GetPlayerName());
        Assert.Null(_composite.GetRawDiagnostics());
        Assert.Equal(TrackFlag.None, _composite.GetCurrentFlag());
    }
}

public class GameProcessProbeTests
{
    private DateTime _now = new(2026, 1, 1);
    private int _lookups;

    /// <summary>
    /// The probe looks for one name, rescans at most every 2 s and counts each lookup in _lookups.
    /// </summary>
    private GameProcessProbe Probe(Func<Process[]> running) =>
        new(new[] { "game" }, TimeSpan.FromSeconds(2), _ => { _lookups++; return running(); }, () => _now);

    [Fact]
    public void FindsARunningProcessAndKeepsItWithoutRescanning()
    {
        using var probe = Probe(() => new[] { Process.GetCurrentProcess() });

        Assert.True(probe.IsAlive());
        // A found process that is still running is kept, so 10 s later there is no second scan.
        _now += TimeSpan.FromSeconds(10);
        Assert.True(probe.IsAlive());
        Assert.Equal((1, 1), (probe.ScanCount, _lookups));
    }

    [Fact]
    public void AnswersFromItsSnapshotWithinTheRescanInterval()
    {
        var running = Array.Empty<Process>();
        using var probe = Probe(() => running);

        Assert.False(probe.IsAlive());
        running = new[] { Process.GetCurrentProcess() };
        _now += TimeSpan.FromSeconds(1.5);
        // At 1.5 s the empty snapshot still answers, even though a process now exists.
        Assert.False(probe.IsAlive());
        _now += TimeSpan.FromSeconds(0.5);
        // At exactly 2 s the rescan happens and finds the process.
        Assert.True(probe.IsAlive());
        Assert.Equal(2, probe.ScanCount);
    }

    [Fact]
    public void DropsAProcessThatExitedAndRescansAtOnce()
    {
        // A real short-lived process is used so that it can actually exit.
        var game = Process.Start("/bin/sleep", "60");
        var found = new[] { game };
        using var probe = Probe(() => found);
        Assert.True(probe.IsAlive());

        game.Kill();
        game.WaitForExit();
        found = Array.Empty<Process>();
        // The clock has not moved, yet the exited process forces an immediate second scan.
        Assert.False(probe.IsAlive());
        Assert.Equal(2, probe.ScanCount);
    }
}
