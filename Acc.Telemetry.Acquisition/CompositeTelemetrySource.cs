using System.Collections.Generic;
using System.Linq;
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Microsoft.Extensions.Logging;

namespace Acc.Telemetry.Acquisition
{
    // ITelemetrySource that probes the four game sources in turn and delegates everything to whichever one currently
    // has a running game process. Switches when the player moves between simulators.
    //
    // The active source is reassessed at most once per [ResolveCacheWindow], so the switch happens shortly after the
    // active game goes away without rescanning every source on every call.
    /// <summary>
    /// Single <see cref="ITelemetrySource"/> facade over all four supported games (ACC, ACE, ACR, AMS2) so the
    /// rest of the app (<c>ExtractingTelemetryApproach</c>, the dashboard hosts) stays game-agnostic — it holds
    /// one source regardless of which game the user is currently driving, instead of being constructor-injected
    /// per-game. Per-call routing follows the currently <em>active</em> source (whichever any telemetry-touching
    /// method last resolved to); only <see cref="IsGameProcessAlive"/> polls all of them, since "is any game
    /// running right now" is the one question with no prior answer to route on.
    /// </summary>
    public sealed class CompositeTelemetrySource : ITelemetrySource, IDisposable
    {
        private readonly IReadOnlyList<ITelemetrySource> _sources;
        private readonly ILogger<CompositeTelemetrySource> _logger;
        private readonly Func<DateTime> _utcNow;
        private ITelemetrySource _active;
        private bool _activeAlive;
        private bool _multipleAliveWarned;

        // Minimum time between reassessments: a switch is never late by more than ~200ms, while a caller that uses
        // several methods of the interface per sample does not trigger a reassessment for each of them.
        private static readonly TimeSpan ResolveCacheWindow = TimeSpan.FromMilliseconds(200);

        /// <summary>
        /// Array order matters: the first source (acc) is the initial active source and the
        /// fallback when no game runs.
        /// </summary>
        public CompositeTelemetrySource(
            SharedMemoryReader acc,
            AceTelemetrySource ace,
            AmsTelemetrySource ams2,
            AcrTelemetrySource acr,
            ILogger<CompositeTelemetrySource> logger)
            : this(new ITelemetrySource[] { acc, ace, ams2, acr }, logger, () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// MinValue makes the very first call reassess instead of answering from the cache.
        /// </summary>
        private DateTime _lastResolveUtc = DateTime.MinValue;

        // Internal so tests can inject a fake clock and fake sources instead of real ones.
        internal CompositeTelemetrySource(
            IReadOnlyList<ITelemetrySource> sources,
            ILogger<CompositeTelemetrySource> logger,
            Func<DateTime> utcNow)
        {
            _sources = sources;
            _logger = logger;
            _utcNow = utcNow;
            // Requires at least one source. [_activeAlive] starts false, so the first reassessment
            // scans every source instead of trusting this default.
            _active = sources[0];
        }

        public GameKind Game => _active.Game;

        private ITelemetrySource Resolve()
        {
            // Example: after a reassessment at t=0 ms, a call at t=150 ms is served from the cache
            // and a call at t=200 ms reassesses.
            if (_utcNow() - _lastResolveUtc < ResolveCacheWindow)
            {
                return _active;
            }

            try
            {
                return ResolveNow();
            }
            finally
            {
                // Stamped in finally so a reassessment that throws is still not retried until the
                // window has passed.
                _lastResolveUtc = _utcNow();
            }
        }

        // Uncached reassessment; the only place that can change [_active]. Reached only through [Resolve] (throttled).
        private ITelemetrySource ResolveNow()
        {
            // Fast path: keep the current game while its own alive check agrees instead of rescanning every source
            // every tick.
            if (_activeAlive && _active.IsGameProcessAlive())
            {
                return _active;
            }

            // Materialised once so each source's alive check runs a single time per reassessment.
            List<ITelemetrySource> alive = _sources.Where(s => s.IsGameProcessAlive()).ToList();
            // Reached only when the fast path did not hold; the full scan decides whether the
            // current source still counts as running.
            _activeAlive = alive.Contains(_active);

            if (alive.Count > 1)
            {
                // Two games open at once: staying put is the most defensible answer; the warning is logged once
                // until the ambiguity clears.
                if (!_multipleAliveWarned)
                {
                    _logger.LogWarning(
                        "Multiple game processes running simultaneously ({Games}) — staying on the currently active source ({Active}) rather than switching.",
                        string.Join(", ", alive.Select(s => s.Game)), _active.Game);
                    _multipleAliveWarned = true;
                }
                return _active;
            }

            // Cleared once at most one game runs, so a later overlap logs the warning again.
            _multipleAliveWarned = false;

            // The active game is still running: keep it.
            if (_activeAlive)
            {
                return _active;
            }

            // Active game is gone: switch to the one game still running, or fall back to the first source so every
            // getter stays callable.
            ITelemetrySource previousSource = _active;
            // With nothing running, [_activeAlive] ends false and every getter answers with its
            // no-data value.
            _active = alive.FirstOrDefault() ?? _sources[0];
            _activeAlive = alive.Count > 0;

            // Let the source we're leaving observe its own state once more after the switch.
            if (!ReferenceEquals(previousSource, _active))
            {
                previousSource.GetProcessState();
            }

            return _active;
        }

        // The getters return null instead of calling into a source whose process is not running, so callers get
        // the same "no data" answer whichever game was last active.
        private ITelemetrySource Running()
        {
            ITelemetrySource source = Resolve();
            // [_activeAlive] is only as fresh as the last reassessment, so it can be up to one
            // window old.
            return _activeAlive ? source : null;
        }

        // GetProcessState always goes to the resolved source, running or not: it is the method that reports whether
        // anything is running in the first place.
        public ProcessState GetProcessState() => Resolve().GetProcessState();

        public bool IsGameProcessAlive()
        {
            // Not throttled and never changes [_active]; it may call into every source.
            if (_active.IsGameProcessAlive())
            {
                return true;
            }

            // Active source is not running: report whether ANY source is still running rather than just the
            // current one.
            return _sources.Any(s => s.IsGameProcessAlive());
        }

        public PlayerContext GetPlayerContext() => Running()?.GetPlayerContext() ?? PlayerContext.Unknown;

        public TelemetrySample ReadCurrentSample()
        {
            ITelemetrySource source = Running();
            if (source == null)
            {
                // Nothing running at all: a default sample with only the timestamp set rather than null.
                return new TelemetrySample { TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            }

            return source.ReadCurrentSample();
        }

        public int? GetCurrentLapNumber() => Running()?.GetCurrentLapNumber();

        public LapMetadata GetLapMetadata() => Running()?.GetLapMetadata();

        public TrackFlag GetCurrentFlag() => Running()?.GetCurrentFlag() ?? TrackFlag.None;

        public FuelInfo GetFuelInfo() => Running()?.GetFuelInfo();

        public string GetRawDiagnostics() => Running()?.GetRawDiagnostics();

        public (string First, string Last)? GetPlayerName() => Running()?.GetPlayerName();

        // Disposes every source, not just the active one.
        public void Dispose()
        {
            // Sources that do not implement IDisposable are skipped.
            foreach (var disposable in _sources.OfType<IDisposable>())
            {
                disposable.Dispose();
            }
        }
    }
}
