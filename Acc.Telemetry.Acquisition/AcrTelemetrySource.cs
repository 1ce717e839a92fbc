using System;
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;
using Microsoft.Extensions.Logging;

namespace Acc.Telemetry.Acquisition
{
    /// <summary>
    /// ITelemetrySource implementation for Assetto Corsa Rally (AC Rally / ACR).
    /// Reads the physics, graphics and static pages through the same memory-mapped
    /// reader as ACC. Lap numbers are tracked as a virtual counter driven by the
    /// stage timer resetting at the start/finish crossing.
    /// </summary>
    public sealed class AcrTelemetrySource : ITelemetrySource, IDisposable
    {
        private static readonly string[] AcrProcessNames = new[] { "acr" };

        private readonly ILogger<AcrTelemetrySource> _logger;
        private readonly GameProcessProbe _processProbe = new(AcrProcessNames);
        private readonly AccMemoryMappedReader _reader = new();
        private bool _wasRunning;
        private string? _lastKnownTrackName;
        private string? _lastKnownCarModel;
        private bool _lastKnownIsOnline;
        private int? _lastPacketId;
        private float? _lastKnownMaxFuel;
        private float? _lastKnownAidFuelRate;
        private bool _graphicsUnavailableWarned;

        // Track a monotonic virtual lap number by detecting the CurrentTime
        // full->near-zero jump at start/finish; only a stage-sized elapsed time
        // before the reset counts as a lap boundary.
        private int _virtualLapNumber = 1;
        private float _lastCurrentTimeSeenSeconds;
        private const float StageResetDetectionThresholdSeconds = 5f;

        // Elapsed time of the last completed lap, captured at the detected boundary.
        private int? _lastCompletedStageTimeMs;

        public AcrTelemetrySource(ILogger<AcrTelemetrySource> logger)
        {
            _logger = logger;
        }

        public GameKind Game => GameKind.Acr;

        /// <inheritdoc />
        /// <remarks>Running is detected by the graphics page's PacketId advancing.</remarks>
        public ProcessState GetProcessState()
        {
            var isAlive = IsGameProcessAlive();

            if (isAlive != _wasRunning)
            {
                // Reset PacketId tracking and out-of-game transient state across the game starting/stopping.
                _reader.Dispose();
                _lastKnownTrackName = null;
                _lastKnownCarModel = null;
                _lastKnownMaxFuel = null;
                _lastKnownAidFuelRate = null;
                _lastPacketId = null;
                _virtualLapNumber = 1;
                _lastCurrentTimeSeenSeconds = 0f;
                _lastCompletedStageTimeMs = null;
            }

            _wasRunning = isAlive;

            if (!isAlive)
            {
                _lastPacketId = null;
                return ProcessState.NotRunning;
            }

            try
            {
                var graphics = _reader.ReadGraphics();
                var packetAdvanced = _lastPacketId is not null && graphics.PacketId != _lastPacketId.Value;
                _lastPacketId = graphics.PacketId;
                return packetAdvanced ? ProcessState.Running : ProcessState.NotRunning;
            }
            catch (Exception ex)
            {
                // Graphics page can be transiently unavailable even while the game is
                // alive. Reset the packet tracker so we don't mis-detect staleness on
                // the next successful read; a running-but-unmapped process is still
                // reported as Running.
                LogGraphicsUnavailableOnce(ex, "PacketId-based running check");
                _lastPacketId = null;
                return ProcessState.Running;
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
                return AcrStateMapper.ToPlayerContext(graphics);
            }
            catch (FileNotFoundException ex)
            {
                LogGraphicsUnavailableOnce(ex, "player context");
                return PlayerContext.Unknown;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read graphics page for player context (ACR)");
                return PlayerContext.Unknown;
            }
        }

        /// <inheritdoc />
        public TelemetrySample ReadCurrentSample()
        {
            try
            {
                var physics = _reader.ReadPhysics();
                SPageFileGraphics graphics;
                try
                {
                    graphics = _reader.ReadGraphics();
                }
                catch (Exception ex)
                {
                    LogGraphicsUnavailableOnce(ex, "telemetry sample");
                    graphics = default;
                }

                return TelemetrySampleMapper.ToSample(physics, graphics);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read a telemetry sample (ACR)");
                return new TelemetrySample { TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            }
        }

        /// <inheritdoc />
        /// <remarks>ACR's lap count is a virtual counter advanced when the stage timer resets.</remarks>
        public int? GetCurrentLapNumber()
        {
            try
            {
                var graphics = _reader.ReadGraphics();
                var playerContext = AcrStateMapper.ToPlayerContext(graphics);
                if (playerContext is not (PlayerContext.OnTrackActive
                                       or PlayerContext.OnTrackBeforeCrossing))
                {
                    return null;
                }

                // The advance requires the prior sample to show a real clock AND the
                // current one to have dropped near zero — exactly one tick per lap.
                var currentStageTime = AcrStateMapper.CurrentStageTimeSeconds(graphics);
                if (_lastCurrentTimeSeenSeconds > StageResetDetectionThresholdSeconds && currentStageTime < 1f)
                {
                    _lastCompletedStageTimeMs = (int)(_lastCurrentTimeSeenSeconds * 1000f);
                    _virtualLapNumber++;
                }

                _lastCurrentTimeSeenSeconds = currentStageTime;
                return _virtualLapNumber;
            }
            catch (Exception ex)
            {
                LogGraphicsUnavailableOnce(ex, "lap number");
                return null;
            }
        }

        /// <inheritdoc />
        /// <remarks>
        /// Uses ILastTime when the game reports it; otherwise falls back to the elapsed
        /// time captured at the last detected lap boundary, or to the last seen stage time.
        /// </remarks>
        public LapMetadata? GetLapMetadata()
        {
            try
            {
                var graphics = _reader.ReadGraphics();
                var physics = _reader.ReadPhysics();

                // Static page is supplementary — track/car names and online flag.
                try
                {
                    var statics = _reader.ReadStatic();
                    if (!string.IsNullOrWhiteSpace(statics.Track))
                    {
                        _lastKnownTrackName = statics.Track;
                    }
                    if (!string.IsNullOrWhiteSpace(statics.CarModel))
                    {
                        _lastKnownCarModel = statics.CarModel;
                    }
                    _lastKnownIsOnline = statics.IsOnline != 0;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to read static page for track/car names (ACR) — using last known values");
                }

                var completedLapTimeMs = graphics.ILastTime == 0
                    ? _lastCompletedStageTimeMs ?? (int)(_lastCurrentTimeSeenSeconds * 1000f)
                    : graphics.ILastTime;

                return new LapMetadata(
                    LastLapTimeMs: completedLapTimeMs,
                    TrackName: _lastKnownTrackName ?? "Unknown",
                    CarModel: _lastKnownCarModel ?? "Unknown",
                    Setup: new CarSetup
                    {
                        Abs = graphics.Abs,
                        TractionControl = graphics.Tc,
                        TractionControl2 = graphics.TcCut,
                        EngineMap = graphics.EngineMap + 1,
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
                LogGraphicsUnavailableOnce(ex, "lap metadata");
                return null;
            }
        }

        /// <inheritdoc />
        public TrackFlag GetCurrentFlag()
        {
            try
            {
                var graphics = _reader.ReadGraphics();
                return AcrStateMapper.ToTrackFlag(graphics);
            }
            catch (Exception ex)
            {
                LogGraphicsUnavailableOnce(ex, "track flag");
                return TrackFlag.None;
            }
        }

        /// <inheritdoc />
        public FuelInfo? GetFuelInfo()
        {
            try
            {
                var graphics = _reader.ReadGraphics();
                // MaxFuel/AidFuelRate are near-constant per session but live on the static
                // page, which can be unavailable. Cache the last good read so those values
                // don't go missing the moment the static page is momentarily unmapped.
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
                    _logger.LogWarning(ex, "Failed to read static page for fuel info (ACR) — using last known values");
                }
                return new FuelInfo(
                    _lastKnownMaxFuel ?? 0f,
                    graphics.SessionTimeLeft / 1000f,
                    graphics.NumberOfLaps,
                    _lastKnownAidFuelRate ?? 1f,
                    graphics.FuelEstimatedLaps);
            }
            catch (Exception ex)
            {
                LogGraphicsUnavailableOnce(ex, "fuel info");
                return null;
            }
        }

        /// <inheritdoc />
        /// <remarks>Player name fields are read from the static page.</remarks>
        public (string First, string Last)? GetPlayerName()
        {
            try
            {
                var statics = _reader.ReadStatic();
                if (string.IsNullOrWhiteSpace(statics.PlayerName) && string.IsNullOrWhiteSpace(statics.PlayerSurname))
                {
                    return null;
                }
                return (statics.PlayerName ?? "", statics.PlayerSurname ?? "");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read player name from static page (ACR)");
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
                string graphicsPart;
                try
                {
                    var graphics = _reader.ReadGraphics();
                    graphicsPart = $"Status(raw int)={(int)graphics.Status} Session(raw int)={(int)graphics.Session} CompletedLaps={graphics.CompletedLaps} NormalizedCarPosition={graphics.NormalizedCarPosition:F3}";
                }
                catch (Exception graphicsEx)
                {
                    graphicsPart = $"Graphics unavailable ({graphicsEx.GetType().Name})";
                }

                return string.Join(" | ", new[]
                {
                    graphicsPart,
                    $"SpeedKmh={physics.SpeedKmh:F1}",
                    $"Gear={physics.Gear}",
                    $"Rpm={physics.Rpm}",
                    $"PacketId(physics)={physics.PacketId}",
                    $"NumberOfTyresOut={physics.NumberOfTyresOut}",
                    $"BrakeBias(raw physics)={physics.BrakeBias:F3}",
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read raw diagnostics (ACR)");
                return null;
            }
        }

        /// <remarks>The graphics page can fail repeatedly on every poll; the full exception is
        /// logged once per app run and subsequent failures are silent.</remarks>
        private void LogGraphicsUnavailableOnce(Exception ex, string context)
        {
            if (_graphicsUnavailableWarned)
            {
                return;
            }
            _graphicsUnavailableWarned = true;
            _logger.LogWarning(
                ex,
                "Local\\acpmf_graphics read failed while reading {Context} (ACR) — degrading gracefully. Logged once per app run.",
                context);
        }

        private static float SafeGet(float[]? array, int index)
        {
            return array is null || index >= array.Length ? 0f : array[index];
        }

        public void Dispose()
        {
            _reader.Dispose();
            _processProbe.Dispose();
        }
    }
}
