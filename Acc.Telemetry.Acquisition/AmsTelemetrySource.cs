/*
 * Serves AMS2 telemetry by polling a memory-mapped snapshot reader and a process probe. Every
 * query method reads its own snapshot through ReadSnapshot, maps it, and on an exception logs a
 * warning and returns a neutral value such as null, Unknown or None. GetProcessState tracks
 * process transitions and the snapshot sequence number, so it reports Running only once that
 * number changes between calls. ReadCurrentSample keeps the last good sample and the last lap
 * distance between calls, which smooths over missing snapshots and one-frame zero distances.
 */
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;
using Microsoft.Extensions.Logging;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// AMS2 (Automobilista 2) telemetry source reading the game's shared memory.
/// </summary>
public sealed class AmsTelemetrySource : ITelemetrySource, IDisposable
{
    /// <summary>
    /// The probe treats a process with either of these names as the game.
    /// </summary>
    private static readonly string[] AmsProcessNames = { "AMS2", "AMS2AVX" };

    private readonly ILogger<AmsTelemetrySource> _logger;
    private readonly AmsMemoryMappedReader _reader = new();
    private readonly GameProcessProbe _processProbe = new(AmsProcessNames);
    /// <summary>
    /// Holds the liveness seen on the previous GetProcessState call, so that a change can be
    /// detected.
    /// </summary>
    private bool _wasRunning;
    /// <summary>
    /// This is the sequence-number baseline, and null means there is none yet. It is cleared
    /// whenever the process changes state, is not running, or a read fails.
    /// </summary>
    private uint? _lastSequenceNumber;
    /// <summary>
    /// Returned in place of a fresh sample when a tick yields no snapshot or the read throws.
    /// </summary>
    private TelemetrySample? _lastGoodSample;
    /// <summary>
    /// Holds the previous raw lap distance, which PatchGlitchedDistance uses to replace a single
    /// zero reading.
    /// </summary>
    private float? _lastKnownGoodLapDistance;

    public AmsTelemetrySource(ILogger<AmsTelemetrySource> logger)
    {
        _logger = logger;
    }

    public GameKind Game => GameKind.Ams2;

    public ProcessState GetProcessState()
    {
        bool isRunning = IsGameProcessAlive();

        // On any change in liveness, the reader is disposed and the baseline dropped, so no
        // sequence number from before the change is compared with one read after it.
        if (isRunning != _wasRunning)
        {
            _reader.Dispose();
            _lastSequenceNumber = null;
        }

        _wasRunning = isRunning;

        if (!isRunning)
        {
            _lastSequenceNumber = null;
            return ProcessState.NotRunning;
        }

        try
        {
            AmsSharedMemory? data = _reader.ReadSnapshot();

            // A missing snapshot leaves the baseline untouched and reports Running whenever a
            // baseline exists.
            if (data is null)
                return _lastSequenceNumber is null ? ProcessState.NotRunning : ProcessState.Running; // dropped — transient, not a crash

            // Detect "the file stopped updating" by comparing against the last sequence number read:
            // it keeps increasing while the game writes and holds still once it stops.
            bool advancing = _lastSequenceNumber is not null && data.Value.SequenceNumber != _lastSequenceNumber.Value;

            // For example, reads of 41 then 43 report Running, and 43 then 43 report NotRunning.
            // The first read after a reset always reports NotRunning, because there is nothing to
            // compare it with.
            _lastSequenceNumber = data.Value.SequenceNumber;
            return advancing ? ProcessState.Running : ProcessState.NotRunning;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read shared memory for SequenceNumber-based running check (AMS2)");
            // Clearing the baseline means two more successful reads are needed before Running can
            // be reported again.
            _lastSequenceNumber = null;
            return ProcessState.NotRunning;
        }
    }

    public bool IsGameProcessAlive() => _processProbe.IsAlive();

    public PlayerContext GetPlayerContext()
    {
        try
        {
            AmsSharedMemory? data = _reader.ReadSnapshot();
            return data is null ? PlayerContext.Unknown : AmsStateMapper.ToPlayerContext(data.Value);
        }
        catch (FileNotFoundException)
        {
            // Normal until AMS2 actually creates the shared memory in a session.
            return PlayerContext.Unknown;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read shared memory for player context (AMS2)");
            return PlayerContext.Unknown;
        }
    }

    public TelemetrySample ReadCurrentSample()
    {
        try
        {
            AmsSharedMemory? data = _reader.ReadSnapshot();
            // The fallback is the last good sample if there is one, otherwise an empty sample
            // carrying only the current timestamp.
            if (data is null)
            {
                // No consistent snapshot this tick — return the last good sample rather than an
                // all-zero one.
                return _lastGoodSample
                       ?? new TelemetrySample { TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            }

            // The struct copy shares the ParticipantInfo array, so the in-place patch below is
            // seen by the mapper.
            AmsSharedMemory viewedSnapshot = data.Value;
            // This must run before mapping, because the mapper derives NormalizedCarPosition and
            // DistanceMeters from CurrentLapDistance.
            PatchGlitchedDistance(viewedSnapshot);
            var sample = AmsTelemetrySampleMapper.ToSample(viewedSnapshot);
            _lastGoodSample = sample;
            return sample;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read a telemetry sample (AMS2)");
            // A stale sample keeps its original timestamp.
            return _lastGoodSample
                   ?? new TelemetrySample { TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        }
    }

    /// <summary>
    /// AMS2's <c>mCurrentLapDistance</c> can read as 0 for a single frame mid-lap. When that happens after
    /// a known distance beyond 10 m, the last known good distance is written back in its place so the
    /// sample doesn't jump backward.
    /// </summary>
    private void PatchGlitchedDistance(AmsSharedMemory data)
    {
        if (data.ViewedParticipantIndex < 0
            || data.ViewedParticipantIndex >= data.NumParticipants
            || data.ParticipantInfo is null)
        {
            return;
        }

        float raw = data.ParticipantInfo[data.ViewedParticipantIndex].CurrentLapDistance;
        // Example: a stored value of 1500 followed by a raw 0 writes 1500 back and stores 0. If
        // the next frame is 0 again, the stored 0 is not above 10, so the zero passes through.
        if (raw == 0f && _lastKnownGoodLapDistance is > 10f)
        {
            data.ParticipantInfo[data.ViewedParticipantIndex].CurrentLapDistance = _lastKnownGoodLapDistance.Value;
            _lastKnownGoodLapDistance = raw; // patched once: a zero that stays is a real reset
            return;
        }

        // Any other reading is stored as is, including a zero after a distance of 10 m or less, so
        // a zero near the start line is never patched.
        _lastKnownGoodLapDistance = raw;
    }

    /// <summary>
    /// Returns null in the garage, in replays and in menus, because only the three on-track
    /// contexts are accepted.
    /// </summary>
    public int? GetCurrentLapNumber()
    {
        try
        {
            AmsSharedMemory? data = _reader.ReadSnapshot();
            if (data is null)
                return null;

            // Only trust the lap count once the player is actually driving a session.
            AmsSharedMemory snapshot = data.Value;
            PlayerContext context = AmsStateMapper.ToPlayerContext(snapshot);
            bool inSession = context == PlayerContext.OnTrackPractice
                             || context == PlayerContext.OnTrackQualifying
                             || context == PlayerContext.OnTrackRace;

            if (!inSession || snapshot.ViewedParticipantIndex < 0
                           || snapshot.ViewedParticipantIndex >= snapshot.NumParticipants
                           || snapshot.ParticipantInfo is null)
            {
                return null;
            }

            return (int)snapshot.ParticipantInfo[snapshot.ViewedParticipantIndex].CurrentLap;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read lap number (AMS2)");
            return null;
        }
    }

    /// <summary>
    /// Builds setup values scaled from fractions and rounded. Brake bias 0.58 gives 58, and a
    /// pressure of 27.64 gives 27.6.
    /// </summary>
    public LapMetadata? GetLapMetadata()
    {
        try
        {
            AmsSharedMemory? nullableData = _reader.ReadSnapshot();
            if (nullableData is null)
                return null;

            AmsSharedMemory data = nullableData.Value;
            var setup = new CarSetup
            {
                Abs = data.AntiLockSetting,
                TractionControl = data.TractionControlSetting,
                BrakeBias = (int)Math.Round(data.BrakeBias * 100f),
                TurboBoost = (int)Math.Round(data.TurboBoostPressure * 100f),
                TyrePressureFL = (float)Math.Round(SafeGet(data.AirPressure, 0), 1),
                TyrePressureFR = (float)Math.Round(SafeGet(data.AirPressure, 1), 1),
                TyrePressureRL = (float)Math.Round(SafeGet(data.AirPressure, 2), 1),
                TyrePressureRR = (float)Math.Round(SafeGet(data.AirPressure, 3), 1),
            };

            // A last lap of 90.5 s becomes 90500 ms. A blank track or car name becomes "Unknown",
            // and IsOnline is always false.
            return new LapMetadata(
                LastLapTimeMs: (int)(data.LastLapTime * 1000f), // seconds -> ms
                TrackName: string.IsNullOrWhiteSpace(data.TrackLocation) ? "Unknown" : data.TrackLocation,
                CarModel: string.IsNullOrWhiteSpace(data.CarName) ? "Unknown" : data.CarName,
                Setup: setup,
                IsOnline: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read lap metadata (AMS2)");
            return null;
        }
    }

    public TrackFlag GetCurrentFlag()
    {
        try
        {
            AmsSharedMemory? data = _reader.ReadSnapshot();
            return data is null ? TrackFlag.None : AmsStateMapper.ToTrackFlag(data.Value);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read track flag (AMS2)");
            return TrackFlag.None;
        }
    }

    /// <summary>
    /// Converts remaining event time from milliseconds, so 600000 becomes 600 seconds. AidFuelRate
    /// is fixed at 1.0 and AccEstimatedLapsRemaining at 0.
    /// </summary>
    public FuelInfo? GetFuelInfo()
    {
        try
        {
            AmsSharedMemory? data = _reader.ReadSnapshot();
            if (data is null)
                return null;

            AmsSharedMemory snapshot = data.Value;
            return new FuelInfo(
                MaxLiters: snapshot.FuelCapacity,
                SessionTimeLeftSeconds: snapshot.EventTimeRemaining / 1000f, // ms -> seconds
                NumberOfLaps: (int)snapshot.LapsInEvent,
                AidFuelRate: 1.0f,
                AccEstimatedLapsRemaining: 0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read fuel info (AMS2)");
            return null;
        }
    }

    public (string First, string Last)? GetPlayerName()
    {
        try
        {
            AmsSharedMemory? data = _reader.ReadSnapshot();
            if (data is null)
                return null;

            AmsSharedMemory snapshot = data.Value;
            if (snapshot.ViewedParticipantIndex < 0
                || snapshot.ViewedParticipantIndex >= snapshot.NumParticipants
                || snapshot.ParticipantInfo is null)
            {
                return null;
            }

            string name = snapshot.ParticipantInfo[snapshot.ViewedParticipantIndex].Name;
            if (string.IsNullOrWhiteSpace(name))
                return null;

            // Splits at the first space only, so "A B C" gives ("A", "B C") and a single word
            // "Driver" gives ("Driver", "").
            int firstSpace = name.IndexOf(' ');
            return firstSpace < 0 ? (name, "") : (name[..firstSpace], name[(firstSpace + 1)..]);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read player name (AMS2)");
            return null;
        }
    }

    /// <summary>
    /// Builds one pipe-separated line of raw fields, with speed shown in km/h. When the viewed
    /// index is out of range, the viewed-participant fields are empty. A missing snapshot returns a
    /// fixed message rather than null.
    /// </summary>
    public string? GetRawDiagnostics()
    {
        try
        {
            AmsSharedMemory? nullableData = _reader.ReadSnapshot();
            if (nullableData is null)
                return "No consistent snapshot this tick";

            AmsSharedMemory data = nullableData.Value;
            AmsParticipantInfo? viewed = data.ViewedParticipantIndex >= 0
                && data.ViewedParticipantIndex < data.NumParticipants
                && data.ParticipantInfo is not null
                    ? data.ParticipantInfo[data.ViewedParticipantIndex]
                    : null;

            return string.Join(" | ",
                $"Version={data.Version}",
                $"SequenceNumber={data.SequenceNumber}",
                $"GameState={data.GameState}",
                $"SessionState={data.SessionState}",
                $"PitMode={data.PitMode}",
                $"HighestFlagColour={data.HighestFlagColour}",
                $"CarName={data.CarName}",
                $"TrackLocation={data.TrackLocation}",
                $"Speed={data.Speed * 3.6f:F1}",
                $"Gear={data.Gear}",
                $"Rpm={data.Rpm:F0}",
                $"NumParticipants={data.NumParticipants}",
                $"ViewedParticipantIndex={data.ViewedParticipantIndex}",
                $"ViewedLapsCompleted={viewed?.LapsCompleted}",
                $"ViewedCurrentSector={viewed?.CurrentSector}",
                $"AirTemp={data.AmbientTemperature:F1}",
                $"RoadTemp={data.TrackTemperature:F1}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read raw diagnostics (AMS2)");
            return null;
        }
    }

    /// <summary>
    /// A null array or an index at or past its length yields 0 instead of throwing. Callers pass
    /// indices 0 to 3, one per corner.
    /// </summary>
    private static float SafeGet(float[] array, int index) =>
        array is not null && index < array.Length ? array[index] : 0f;

    /// <summary>
    /// Releases both the reader and the process probe.
    /// </summary>
    public void Dispose()
    {
        _reader.Dispose();
        _processProbe.Dispose();
    }
}
