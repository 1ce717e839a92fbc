/*
 * Reads the game's shared-memory pages (graphics, physics and static) through a memory-mapped
 * reader and turns them into the telemetry source's answers, with a process probe deciding whether
 * the game is up at all. GetProcessState is meant to be polled: it detects start/stop transitions,
 * releases the reader and clears cached values on each one, and reports Running only while the
 * graphics PacketId keeps advancing between polls. Track name, car model, online flag, max fuel
 * and fuel rate are cached from static-page reads in GetPlayerName, GetLapMetadata and
 * GetFuelInfo. Those cached values stand in when a later static read fails. Every page-reading
 * method catches failures, logs a warning and returns a neutral value instead of throwing.
 */
using System;
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;
using Microsoft.Extensions.Logging;

namespace Acc.Telemetry.Acquisition;

public sealed class SharedMemoryReader : ITelemetrySource, IDisposable
{
    private static readonly string[] AccProcessNames = ["AC2-Win64-Shipping"];

    private readonly GameProcessProbe _processProbe;
    private readonly AccMemoryMappedReader _reader;
    private readonly ILogger<SharedMemoryReader> _logger;
    /// <summary>
    /// Liveness seen on the previous poll. It starts false, so the first poll that finds the game
    /// running also counts as a transition and disposes the reader.
    /// </summary>
    private bool _wasRunning;
    private string? _lastKnownTrackName;
    private string? _lastKnownCarModel;
    /// <summary>
    /// Refreshed only by GetPlayerName and GetLapMetadata, and left untouched by the transition
    /// reset in GetProcessState.
    /// </summary>
    private bool _lastKnownIsOnline;
    /// <summary>
    /// Graphics PacketId from the previous poll. Null means there is no baseline yet, so the next
    /// poll can only report NotRunning.
    /// </summary>
    private int? _lastPacketId;
    /// <summary>
    /// Updated only when the static page reports MaxFuel above zero, so a zero reading never
    /// overwrites a good value.
    /// </summary>
    private float? _lastKnownMaxFuel;
    private float? _lastKnownAidFuelRate;

    public SharedMemoryReader(ILogger<SharedMemoryReader> logger)
        : this(logger, new GameProcessProbe(AccProcessNames), new AccMemoryMappedReader())
    {
    }

    /// <summary>
    /// Lets the probe and reader be supplied from outside; the public constructor builds them from
    /// the fixed process-name list.
    /// </summary>
    internal SharedMemoryReader(ILogger<SharedMemoryReader> logger, GameProcessProbe processProbe, AccMemoryMappedReader reader)
    {
        _logger = logger;
        _processProbe = processProbe;
        _reader = reader;
    }

    public GameKind Game => GameKind.Acc;

    public ProcessState GetProcessState()
    {
        var isRunning = IsGameProcessAlive();
        if (isRunning != _wasRunning)
        {
            // Shared memory file handles go stale when ACC restarts, so the
            // reader is released to pick up the fresh memory-mapped file.
            _reader.Dispose();

            // Clear cached car info when the game stops so that a debug
            // snapshot captured between sessions doesn't show stale data
            // from the previous run.
            _lastKnownTrackName = null;
            _lastKnownCarModel = null;
            _lastKnownMaxFuel = null;
            _lastKnownAidFuelRate = null;
            // Dropping the baseline on a transition makes a restarted game need two polls before
            // it can be reported as Running.
            _lastPacketId = null;
        }

        _wasRunning = isRunning;
        if (!isRunning)
        {
            // Also cleared on every not-running poll, so a stale PacketId from before a restart
            // can never make the first poll afterwards look live.
            _lastPacketId = null;
            return ProcessState.NotRunning;
        }

        // The graphics page's PacketId advancing between ticks is used as a heuristic for
        // live driving. A failed graphics read is logged rather than just swallowed, and
        // treated as not running for this tick.
        try
        {
            var gfx = _reader.ReadGraphics();
            // Example: if the previous poll saw 100 and this one sees 105, the result is Running;
            // seeing 105 again means the game stopped producing frames and the result is
            // NotRunning.
            var isLive = _lastPacketId is not null && gfx.PacketId != _lastPacketId.Value;
            _lastPacketId = gfx.PacketId;
            return isLive ? ProcessState.Running : ProcessState.NotRunning;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read graphics page for PacketId-based running check");
            _lastPacketId = null;
            return ProcessState.NotRunning;
        }
    }

    /// <summary>
    /// This has no exception handling, so a failure inside the probe propagates out of
    /// GetProcessState.
    /// </summary>
    public bool IsGameProcessAlive() => _processProbe.IsAlive();

    public bool LastKnownIsOnline => _lastKnownIsOnline;
    public string? LastKnownTrackName => _lastKnownTrackName;

    public PlayerContext GetPlayerContext()
    {
        try
        {
            var gfx = _reader.ReadGraphics();
            return AccStateMapper.ToPlayerContext(gfx);
        }
        catch (FileNotFoundException)
        {
            // ACC not running or shared memory not available — return Unknown silently.
            return PlayerContext.Unknown;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read graphics page for player context");
            return PlayerContext.Unknown;
        }
    }

    public TelemetrySample ReadCurrentSample()
    {
        try
        {
            var physics = _reader.ReadPhysics();
            var graphics = _reader.ReadGraphics();
            return TelemetrySampleMapper.ToSample(physics, graphics);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read a telemetry sample");
            // The fallback sample carries only the current wall-clock time; every other field
            // keeps its default.
            return new TelemetrySample { TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        }
    }

    public int? GetCurrentLapNumber()
    {
        try
        {
            var gfx = _reader.ReadGraphics();
            var playerCtx = AccStateMapper.ToPlayerContext(gfx);
            // Menus, replays and other off-track contexts have no lap in progress, so they yield
            // null.
            if (playerCtx is not (PlayerContext.OnTrackPractice or PlayerContext.OnTrackQualifying or PlayerContext.OnTrackRace))
                return null;
            // The lap being driven is one past the completed count: 3 completed laps gives lap 4.
            return gfx.CompletedLaps + 1;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read lap number");
            return null;
        }
    }

    public void Dispose()
    {
        _reader.Dispose();
        _processProbe.Dispose();
    }

    /// <summary>
    /// Reads the local player's <c>PlayerName</c> and <c>PlayerSurname</c> from the Static page,
    /// refreshing the cached online flag and track name on the way.
    /// Returns null if the read fails or if both fields are empty.
    /// </summary>
    public (string First, string Last)? GetPlayerName()
    {
        try
        {
            var statics = _reader.ReadStatic();
            // The online flag is refreshed even when both name fields turn out to be empty.
            _lastKnownIsOnline = statics.IsOnline != 0;
            if (!string.IsNullOrWhiteSpace(statics.Track))
                _lastKnownTrackName = statics.Track;
            if (!string.IsNullOrWhiteSpace(statics.PlayerName) || !string.IsNullOrWhiteSpace(statics.PlayerSurname))
                return (statics.PlayerName ?? "", statics.PlayerSurname ?? "");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read player name from static page");
            return null;
        }
    }

    /// <summary>
    /// Coordinates are stored flat as x, y, z per slot, and the slot is found by looking up
    /// PlayerCarId in CarIdsBySlot. Example: slot 2 with component 1 reads index 7. Missing arrays,
    /// an unknown car id or an out-of-range index all give 0.
    /// </summary>
    internal static float GetPlayerCoordinate(SPageFileGraphics graphics, int component)
    {
        var playerCarId = graphics.PlayerCarId;
        if (graphics.CarCoordinatesRaw is null || graphics.CarIdsBySlot is null) return 0f;
        var slot = Array.IndexOf(graphics.CarIdsBySlot, playerCarId);
        if (slot < 0) return 0f;
        var index = slot * 3 + component;
        if (index < 0 || index >= graphics.CarCoordinatesRaw.Length) return 0f;
        return graphics.CarCoordinatesRaw[index];
    }

    /// <summary>
    /// Gives -1 when the slot table is missing or the player's car id is not in it; it is used only
    /// in the diagnostics line.
    /// </summary>
    private static int GetDiagSlot(SPageFileGraphics graphics)
    {
        if (graphics.CarIdsBySlot is null) return -1;
        return Array.IndexOf(graphics.CarIdsBySlot, graphics.PlayerCarId);
    }

    /// <summary>
    /// Gives 0 when the array is null or the index lies past its end, so a short pressure array
    /// still produces a setup.
    /// </summary>
    private static float SafeGet(float[]? array, int index) =>
        array is null || index >= array.Length ? 0f : array[index];

    public TrackFlag GetCurrentFlag()
    {
        try
        {
            var graphics = _reader.ReadGraphics();
            return AccStateMapper.ToTrackFlag(graphics);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read track flag");
            return TrackFlag.None;
        }
    }

    public LapMetadata? GetLapMetadata()
    {
        try
        {
            var gfx = _reader.ReadGraphics();
            var phy = _reader.ReadPhysics();

            // A nested try keeps a static-page failure from failing the whole call; the cached
            // names are used instead.
            try
            {
                var statics = _reader.ReadStatic();
                if (!string.IsNullOrWhiteSpace(statics.Track))
                    _lastKnownTrackName = statics.Track;
                if (!string.IsNullOrWhiteSpace(statics.CarModel))
                    _lastKnownCarModel = statics.CarModel;
                _lastKnownIsOnline = statics.IsOnline != 0;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read static page for track/car names — using last known values");
            }

            // "Unknown" appears only until the first successful static read after the caches were
            // cleared.
            var trackName = _lastKnownTrackName ?? "Unknown";
            var carModel = _lastKnownCarModel ?? "Unknown";

            // EngineMap is shifted by one, so a raw 0 shows as map 1. BrakeBias is scaled to a
            // whole percentage (0.6 becomes 60). Tyre pressures are rounded to one decimal.
            var setup = new CarSetup
            {
                Abs = gfx.Abs,
                TractionControl = gfx.Tc,
                TractionControl2 = gfx.TcCut,
                EngineMap = gfx.EngineMap + 1,
                BrakeBias = (int)Math.Round(phy.BrakeBias * 100),
                TurboBoost = (int)Math.Round(phy.TurboBoost),
                TyrePressureFL = (float)Math.Round(SafeGet(phy.WheelsPressure, 0), 1),
                TyrePressureFR = (float)Math.Round(SafeGet(phy.WheelsPressure, 1), 1),
                TyrePressureRL = (float)Math.Round(SafeGet(phy.WheelsPressure, 2), 1),
                TyrePressureRR = (float)Math.Round(SafeGet(phy.WheelsPressure, 3), 1),
            };

            // If the static read above failed, the online flag passed here is the last known
            // value.
            return new LapMetadata(gfx.ILastTime, trackName, carModel, setup, _lastKnownIsOnline);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read lap metadata");
            return null;
        }
    }

    public FuelInfo? GetFuelInfo()
    {
        try
        {
            var gfx = _reader.ReadGraphics();

            // MaxFuel/AidFuelRate are cached from the last successful Static-page read, so a
            // single failed read degrades to the last-known values rather than emitting zeros.
            try
            {
                var statics = _reader.ReadStatic();
                if (statics.MaxFuel > 0)
                {
                    _lastKnownMaxFuel = statics.MaxFuel;
                    _lastKnownAidFuelRate = statics.AidFuelRate;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read static page for fuel info — using last known values");
            }

            // SessionTimeLeft is converted from milliseconds to seconds (90000 becomes 90). Before
            // any good static read, max fuel is 0 and the aid rate defaults to 1.
            return new FuelInfo(
                MaxLiters: _lastKnownMaxFuel ?? 0f,
                SessionTimeLeftSeconds: gfx.SessionTimeLeft / 1000f,
                NumberOfLaps: gfx.NumberOfLaps,
                AidFuelRate: _lastKnownAidFuelRate ?? 1f,
                AccEstimatedLapsRemaining: gfx.FuelEstimatedLaps);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read fuel info");
            return null;
        }
    }

    /// <summary>
    /// The integer flags from both pages are converted to booleans by testing for non-zero.
    /// </summary>
    public (bool IsPaused, float SpeedKmh, int Rpm, bool IsEngineRunning, bool IsInPit)? ReadChatSafety()
    {
        try
        {
            var gfx = _reader.ReadGraphics();
            var phy = _reader.ReadPhysics();

            return (
                IsPaused: gfx.IsSetupMenuVisible != 0,
                SpeedKmh: phy.SpeedKmh,
                Rpm: phy.Rpm,
                IsEngineRunning: phy.IsEngineRunning != 0,
                IsInPit: gfx.IsInPit != 0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read chat safety state");
            return null;
        }
    }

    /// <summary>
    /// Reads each page once and flattens the chosen raw fields into one line of name=value pairs
    /// joined by " | ".
    /// </summary>
    public string? GetRawDiagnostics()
    {
        try
        {
            var gfx = _reader.ReadGraphics();
            var phy = _reader.ReadPhysics();

            var lines = new[]
            {
                $"Status(raw int)={(int)gfx.Status}",
                $"Session(raw int)={(int)gfx.Session}",
                $"IsInPit={gfx.IsInPit}",
                $"IsInPitLane={gfx.IsInPitLane}",
                $"IsSetupMenuVisible={gfx.IsSetupMenuVisible}",
                $"CompletedLaps={gfx.CompletedLaps}",
                $"NormalizedCarPosition={gfx.NormalizedCarPosition:F3}",
                $"CurrentSectorIndex={gfx.CurrentSectorIndex}",
                $"Abs={gfx.Abs}",
                $"Tc={gfx.Tc}",
                $"TcCut={gfx.TcCut}",
                $"EngineMap={gfx.EngineMap}",
                $"BrakeBias(raw physics)={phy.BrakeBias:F3}",
                $"NumberOfTyresOut={phy.NumberOfTyresOut}",
                $"IsValidLap(raw graphics)={gfx.IsValidLap}",
                $"Penalty(raw)={gfx.Penalty}",
                $"Penalty(alt.hypothesis, = current Flag bytes as int)={(int)gfx.Flag}",
                $"PenaltyTime={gfx.PenaltyTime:F1}",
                $"AirTemp(raw physics)={phy.AirTemp:F1}",
                $"RoadTemp(raw physics)={phy.RoadTemp:F1}",
                $"WindSpeed(raw graphics)={gfx.WindSpeed:F1}",
                $"WindDirection(raw graphics)={gfx.WindDirection:F1}",
                $"CarDamage[0..4]={string.Join(",", phy.CarDamage ?? [])}",
                $"SpeedKmh={phy.SpeedKmh:F1}",
                $"Gear={phy.Gear}",
                $"Rpm={phy.Rpm}",
                $"PacketId(graphics)={gfx.PacketId}",
                $"PacketId(physics)={phy.PacketId}",
                $"PlayerCarId={gfx.PlayerCarId}",
                $"ActiveCars={gfx.ActiveCars}",
                $"ResolvedSlot={GetDiagSlot(gfx)}",
                $"WorldX/Y/Z={GetPlayerCoordinate(gfx, 0):F1}/{GetPlayerCoordinate(gfx, 1):F1}/{GetPlayerCoordinate(gfx, 2):F1}",
                $"Heading(raw physics)={phy.Heading:F3}",
            };
            return string.Join(" | ", lines);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read raw diagnostics");
            return null;
        }
    }
}
