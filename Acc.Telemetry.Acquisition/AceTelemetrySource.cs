/*
 * Adapts the game's physics, graphics and static shared-memory pages, all read through one reader,
 * to the telemetry-source contract. GetProcessState has to be polled: it notices the game process
 * starting or stopping, then clears cached session values and replaces the player-car tracker. It
 * reports Running only when the graphics PacketId changes between two successive polls. Each other
 * getter reads the pages fresh, catches every exception, logs a warning and returns a neutral
 * fallback. Track, car, online flag and fuel capacity are cached so lap metadata and fuel still
 * have values when a page read fails briefly. The tracker is handed to sample mapping and reported
 * in the diagnostics dump.
 */
using System;
using System.IO;
using System.Linq;
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;
using Microsoft.Extensions.Logging;

namespace Acc.Telemetry.Acquisition
{
    /// <summary>
    /// ITelemetrySource implementation for Assetto Corsa EVO (AC2).
    /// Reads the physics, graphics and static pages via the SMEvo shared memory.
    /// The slot the player's car occupies within the graphics page's
    /// CarCoordinates block is not self-describing and can change between
    /// sessions; AcePlayerCarTracker resolves it. Diagnostics dump all slots
    /// so this can be examined.
    /// </summary>
    public sealed class AceTelemetrySource : ITelemetrySource, IDisposable
    {
        private static readonly string[] AceProcessNames = new[] { "AssettoCorsaEVO" };

        private readonly ILogger<AceTelemetrySource> _logger;
        private readonly GameProcessProbe _processProbe = new(AceProcessNames);
        private readonly AceMemoryMappedReader _reader = new();
        /// <summary>
        /// Liveness seen on the previous GetProcessState call. It starts false, so the first poll
        /// that finds the game alive also runs the reset branch.
        /// </summary>
        private bool _wasRunning;
        private string? _lastKnownTrackName;
        private string? _lastKnownCarModel;
        private bool _lastKnownIsOnline;
        /// <summary>
        /// Null means there is no baseline yet. The next successful graphics read only records one
        /// and still reports NotRunning.
        /// </summary>
        private int? _lastPacketId;
        private float? _lastKnownMaxFuel;
        /// <summary>
        /// Not readonly because it is replaced rather than mutated on process transitions and track
        /// changes. Between replacements, ReadCurrentSample hands the same instance to the mapper
        /// on every call, so its lock-on state builds up across samples.
        /// </summary>
        private AcePlayerCarTracker _playerCarTracker = new();

        public AceTelemetrySource(ILogger<AceTelemetrySource> logger)
        {
            _logger = logger;
        }

        public GameKind Game => GameKind.Ace;

        /// <inheritdoc />
        public ProcessState GetProcessState()
        {
            var isAlive = IsGameProcessAlive();

            // Either edge, start or stop, drops the reader and every cached session value, so
            // names, fuel capacity and slot tracking from one game run never carry into the next.
            // The online flag is not cleared here.
            if (isAlive != _wasRunning)
            {
                _reader.Dispose();
                _lastKnownTrackName = null;
                _lastKnownCarModel = null;
                _lastKnownMaxFuel = null;
                _lastPacketId = null;
                _playerCarTracker = new AcePlayerCarTracker();
            }

            _wasRunning = isAlive;

            if (!isAlive)
            {
                // While the process stays dead, this keeps the baseline empty, so the first read
                // after it comes back cannot be compared with a stale PacketId.
                _lastPacketId = null;
                return ProcessState.NotRunning;
            }

            try
            {
                var graphics = _reader.ReadGraphics();
                // Example: a poll reads PacketId 100 and the next reads 100 again, giving
                // NotRunning; if the next reads 101, it gives Running. After any reset, at least
                // two successful polls are needed before Running can be reported.
                var packetAdvanced = _lastPacketId is not null && graphics.PacketId != _lastPacketId.Value;
                _lastPacketId = graphics.PacketId;
                return packetAdvanced ? ProcessState.Running : ProcessState.NotRunning;
            }
            catch (Exception ex)
            {
                // Graphics page can be transiently unavailable even while the game is
                // alive. Reset the packet tracker so we don't mis-detect staleness on
                // the next successful read.
                _logger.LogWarning(ex, "Failed to read graphics page for PacketId-based running check (ACE)");
                _lastPacketId = null;
                return ProcessState.NotRunning;
            }
        }

        /// <inheritdoc />
        public bool IsGameProcessAlive() => _processProbe.IsAlive();

        /// <inheritdoc />
        public PlayerContext GetPlayerContext()
        {
            try
            {
                var graphics = _reader.ReadGraphics();
                var statics = _reader.ReadStatic();
                // Context mapping needs both pages, so a failure reading either one falls through
                // to Unknown.
                return AceStateMapper.ToPlayerContext(graphics, statics);
            }
            catch (FileNotFoundException)
            {
                // Shared memory not registered — the game is running but not in a session.
                return PlayerContext.Unknown;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read graphics/static page for player context (ACE)");
                return PlayerContext.Unknown;
            }
        }

        /// <inheritdoc />
        public TelemetrySample ReadCurrentSample()
        {
            try
            {
                var physics = _reader.ReadPhysics();
                var graphics = _reader.ReadGraphics();
                var statics = _reader.ReadStatic();
                // The mapper receives the live tracker, so each sample can feed the player-slot
                // resolution.
                return AceTelemetrySampleMapper.ToSample(physics, graphics, statics, _playerCarTracker);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read a telemetry sample (ACE)");
                // The fallback sample carries only the current timestamp; every other field keeps
                // its default.
                return new TelemetrySample { TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            }
        }

        /// <inheritdoc />
        public int? GetCurrentLapNumber()
        {
            try
            {
                var graphics = _reader.ReadGraphics();
                var statics = _reader.ReadStatic();
                var playerContext = AceStateMapper.ToPlayerContext(graphics, statics);
                // Lap numbers are reported only in the three on-track contexts. Menus, garage and
                // unknown states give null.
                if (playerContext is not (PlayerContext.OnTrackPractice
                                       or PlayerContext.OnTrackQualifying
                                       or PlayerContext.OnTrackRace))
                {
                    return null;
                }

                // Converts completed laps into the lap in progress. Example: TotalLapCount 3 gives
                // lap 4, and 0 at the start of a stint gives lap 1.
                return graphics.TotalLapCount + 1;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read lap number (ACE)");
                return null;
            }
        }

        /// <inheritdoc />
        public LapMetadata? GetLapMetadata()
        {
            try
            {
                var graphics = _reader.ReadGraphics();
                var physics = _reader.ReadPhysics();

                // A blank car model never overwrites a known one, so a momentary empty read
                // doesn't turn the model into "Unknown".
                if (!string.IsNullOrWhiteSpace(graphics.CarModel))
                {
                    _lastKnownCarModel = graphics.CarModel;
                }

                // Static page can momentarily fail while graphics page is still up — in that
                // case reuse the last known track name so the just-completed lap is still
                // attributed correctly.
                try
                {
                    var statics = _reader.ReadStatic();
                    // Only a non-blank track that differs from the cached one counts as a change.
                    // Example: with the cache null, "A" is just recorded, and the tracker stays as
                    // created at process start. A later "B" replaces the tracker and then records
                    // "B".
                    if (!string.IsNullOrWhiteSpace(statics.Track) && statics.Track != _lastKnownTrackName)
                    {
                        // Track change = new session: restart the player-car tracker so the
                        // new session re-bootstraps from scratch (slot layout can change per-session).
                        if (_lastKnownTrackName is not null)
                        {
                            _playerCarTracker = new AcePlayerCarTracker();
                        }
                        _lastKnownTrackName = statics.Track;
                    }
                    // The online flag follows every successful static read, whether or not the
                    // track changed.
                    _lastKnownIsOnline = statics.IsOnline;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to read static page for track name (ACE) — using last known value");
                }

                // Brake bias arrives as a fraction and is scaled to a whole percentage; for
                // example, 0.56 becomes 56. Tyre pressures are rounded to one decimal, and a
                // missing pressure array or wheel index yields 0.
                return new LapMetadata(
                    LastLapTimeMs: graphics.LastLaptimeMs,
                    TrackName: _lastKnownTrackName ?? "Unknown",
                    CarModel: _lastKnownCarModel ?? "Unknown",
                    Setup: new CarSetup
                    {
                        Abs = (int)Math.Round(physics.Abs),
                        TractionControl = (int)Math.Round(physics.Tc),
                        BrakeBias = (int)Math.Round(physics.BrakeBias * 100f),
                        TurboBoost = (int)Math.Round(physics.TurboBoost),
                        TyrePressureFL = (float)Math.Round(SafeGet(physics.WheelsPressure, 0), 1),
                        TyrePressureFR = (float)Math.Round(SafeGet(physics.WheelsPressure, 1), 1),
                        TyrePressureRL = (float)Math.Round(SafeGet(physics.WheelsPressure, 2), 1),
                        TyrePressureRR = (float)Math.Round(SafeGet(physics.WheelsPressure, 3), 1),
                    },
                    IsOnline: _lastKnownIsOnline);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read lap metadata (ACE)");
                return null;
            }
        }

        /// <inheritdoc />
        public TrackFlag GetCurrentFlag()
        {
            try
            {
                var graphics = _reader.ReadGraphics();
                return AceStateMapper.ToTrackFlag(graphics);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read track flag (ACE)");
                return TrackFlag.None;
            }
        }

        /// <inheritdoc />
        /// <remarks>Fuel capacity comes from the graphics page's MaxFuel; the remaining fuel fields
        /// are not available for ACE.</remarks>
        public FuelInfo? GetFuelInfo()
        {
            try
            {
                var graphics = _reader.ReadGraphics();
                // MaxFuel lives on the graphics page rather than the static page, so the last
                // known positive value is kept across reads.
                if (graphics.MaxFuel > 0) _lastKnownMaxFuel = graphics.MaxFuel;
                // Only capacity and estimated laps come from the game. The other three arguments
                // are fixed constants.
                return new FuelInfo(_lastKnownMaxFuel ?? 0f, 0f, 0, 1f, graphics.FuelEstimatedLaps);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read fuel info (ACE)");
                return null;
            }
        }

        /// <inheritdoc />
        /// <remarks>Driver name fields are read from the graphics page.</remarks>
        public (string First, string Last)? GetPlayerName()
        {
            try
            {
                var graphics = _reader.ReadGraphics();
                // Null is returned only when both name parts are blank. If just one part is
                // present, the missing one becomes an empty string.
                if (string.IsNullOrWhiteSpace(graphics.DriverName) && string.IsNullOrWhiteSpace(graphics.DriverSurname))
                {
                    return null;
                }
                return (graphics.DriverName ?? "", graphics.DriverSurname ?? "");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read player name (ACE)");
                return null;
            }
        }

        /// <remarks>Shown in the connection verification so the user can see the game is actually
        /// publishing its live state.</remarks>
        public string? GetRawDiagnostics()
        {
            try
            {
                var physics = _reader.ReadPhysics();
                var graphics = _reader.ReadGraphics();
                var statics = _reader.ReadStatic();
                // Values are joined on one line separated by " | ". Fields marked raw are printed
                // unmapped, exactly as the pages hold them.
                var main = string.Join(" | ", new[]
                {
                    $"Status(raw int)={graphics.Status}",
                    $"Session(raw int, static)={statics.Session}",
                    $"SessionName={statics.SessionName}",
                    $"IsInPitBox={graphics.IsInPitBox}",
                    $"IsInPitLane={graphics.IsInPitLane}",
                    $"TotalLapCount={graphics.TotalLapCount}",
                    $"Npos={graphics.Npos:F3}",
                    $"CurrentLapTimeMs={graphics.CurrentLapTimeMs}",
                    $"LastLaptimeMs={graphics.LastLaptimeMs}",
                    $"BestLaptimeMs={graphics.BestLaptimeMs}",
                    $"IsValidLap={graphics.IsValidLap}",
                    $"Flag(raw)={graphics.Flag}",
                    $"GlobalFlag(raw)={graphics.GlobalFlag}",
                    $"AirTemp(raw physics)={physics.AirTemp:F1}",
                    $"RoadTemp(raw physics)={physics.RoadTemp:F1}",
                    $"SpeedKmh={physics.SpeedKmh:F1}",
                    $"Gear={physics.Gear}",
                    $"Rpms={physics.Rpms}",
                    $"PacketId(graphics)={graphics.PacketId}",
                    $"PacketId(physics)={physics.PacketId}",
                    $"Track={statics.Track} ({statics.TrackConfiguration}) {statics.TrackLengthM:F0}m",
                    $"CarModel={graphics.CarModel}",
                    $"BrakeBias(raw physics)={physics.BrakeBias:F3}",
                    $"NumberOfTyresOut={physics.NumberOfTyresOut}",
                });
                // Multi-car slot diagnostics: show whether the player's slot is locked on
                // and which slots are populated.
                string position;
                // A locked position means the tracker has settled on the player's slot. Its
                // coordinates are printed so they can be matched against the slot list below.
                if (_playerCarTracker.LockedPosition is { } locked)
                {
                    // The "/30" and "/400" denominators here and below are literal text, not
                    // values read from the tracker.
                    position = $"ResolvedPlayerPosition(locked)=({locked.X:F1}, {locked.Y:F1}, {locked.Z:F1})" +
                               $"  misses={_playerCarTracker.ConsecutiveMisses}/30" +
                               $" — should match one of the slots below";
                }
                else
                {
                    position = "ResolvedPlayerPosition=not locked on yet — bootstrapping (see progress below)";
                }
                position += $"  NposMap={_playerCarTracker.NposMapPopulatedBuckets}/400 buckets";

                // Bootstrap progress is appended only while the tracker has not locked on.
                var bootstrapBlock = _playerCarTracker.IsLockedOn
                    ? string.Empty
                    : $"\n{DescribeBootstrapProgress()}";

                // Layout: the main line, a blank line, a header, the tracker status with optional
                // bootstrap lines, then the car identity and slot lines.
                return main + "\n\n--- MULTI-CAR SLOT DUMP (for online-map bug) ---\n" +
                       position + bootstrapBlock + "\n" + DescribeCarIdentity(graphics);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read raw diagnostics (ACE)");
                return null;
            }
        }

        private string DescribeBootstrapProgress()
        {
            var progress = _playerCarTracker.DescribeBootstrapProgress();
            if (progress.Count == 0)
            {
                return "  (no bootstrap samples yet)";
            }
            // Sorted ascending by speed error, so the candidate whose speed fits best is listed
            // first.
            return string.Join("\n", progress
                .OrderBy(p => p.AvgSpeedErrorKmh)
                .Select(p => $"  track[{p.CandidateIndex}]: samples={p.SampleCount}  rmsSpeedErrorKmh={p.AvgSpeedErrorKmh:F1}"));
        }

        private static string DescribeCarIdentity(SMEvoGraphics g)
        {
            var lines = new List<string>
            {
                $"ActiveCars={g.ActiveCars}  TotalDrivers={g.TotalDrivers}  CurrentPos={g.CurrentPos}",
                $"PlayerCarId=0x{g.PlayerCarIdA:X16}{g.PlayerCarIdB:X16}",
                $"FocusedCarId=0x{g.FocusedCarIdA:X16}{g.FocusedCarIdB:X16}",
            };
            if (g.CarCoordinates is { } coords)
            {
                // The coordinates are a flat x, y, z array. Integer division drops any trailing
                // partial triple; for example, 10 floats give 3 slots.
                var slotCount = coords.Length / 3;
                for (var slot = 0; slot < slotCount; slot++)
                {
                    var x = coords[slot * 3];
                    var y = coords[slot * 3 + 1];
                    var z = coords[slot * 3 + 2];
                    // Slots that are exactly (0, 0, 0) are skipped, so the printed slot indices
                    // can have gaps.
                    if (x != 0f || y != 0f || z != 0f)
                    {
                        lines.Add($"  slot[{slot}] = ({x:F1}, {y:F1}, {z:F1})");
                    }
                }
            }
            return string.Join("\n", lines);
        }

        private static float SafeGet(float[]? array, int index)
        {
            // Returns 0 for a null array or an index past its end, so a short pressure array
            // doesn't throw.
            return array is null || index >= array.Length ? 0f : array[index];
        }

        public void Dispose()
        {
            // Releases the reader and the process probe; neither is recreated here.
            _reader.Dispose();
            _processProbe.Dispose();
        }
    }
}
