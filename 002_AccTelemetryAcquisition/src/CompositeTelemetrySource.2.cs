using Acc.Core.Interfaces;
using Acc.Core.Models;
using Microsoft.Extensions.Logging;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Single <see cref="ITelemetrySource"/> facade over all four supported games (ACC, ACE, ACR, AMS2) so the
/// rest of the app (<c>ExtractingTelemetryApproach</c>, the dashboard hosts) stays game-agnostic — it holds
/// one source regardless of which game the user is currently driving, instead of being constructor-injected
/// per-game. Per-call routing follows the currently <em>active</em> source (whichever any telemetry-touching
/// method last resolved to); only <see cref="IsGameProcessAlive"/> polls all of them, since "is any game
/// running right now" is the one question with no prior answer to route on.
/// </summary>
public sealed class CompositeTelemetrySource : ITelemetrySource
{
	// Short window so a single tick's several Game/GetProcessState()/ReadCurrentSample() calls don't each
	// re-run the alive check independently.
	private static readonly TimeSpan ResolveCacheWindow = TimeSpan.FromMilliseconds(200);

	private readonly SharedMemoryReader _acc;
	private readonly AceTelemetrySource _ace;
	private readonly AmsTelemetrySource _ams2;
	private readonly AcrTelemetrySource _acr;
	private readonly IReadOnlyList<ITelemetrySource> _sources;
	private readonly ILogger<CompositeTelemetrySource> _logger;

	// Starts on ACC, which is also the fallback when no game process is running.
	private ITelemetrySource _active;
	private DateTime _lastResolveUtc = DateTime.MinValue;
	private bool _activeAlive;
	private bool _multipleAliveWarned;

	public CompositeTelemetrySource(
		SharedMemoryReader acc,
		AceTelemetrySource ace,
		AmsTelemetrySource ams2,
		AcrTelemetrySource acr,
		ILogger<CompositeTelemetrySource> logger)
	{
		_acc = acc;
		_ace = ace;
		_ams2 = ams2;
		_acr = acr;
		_sources = new ITelemetrySource[] { acc, ace, ams2, acr };
		_logger = logger;
		_active = acc;
	}

	public GameKind Game => _active.Game;

	/// <summary>
	/// Re-resolves <see cref="_active"/> at most once per <see cref="ResolveCacheWindow"/> — see the
	/// comment on that constant.
	/// </summary>
	private ITelemetrySource Resolve()
	{
		var now = DateTime.UtcNow;
		if (now - _lastResolveUtc < ResolveCacheWindow)
			return _active;
		_lastResolveUtc = now;

		List<ITelemetrySource> alive = _sources.Where(static s => s.IsGameProcessAlive()).ToList();
		_activeAlive = alive.Contains(_active);

		if (alive.Count > 1)
		{
			if (!_multipleAliveWarned)
			{
				_logger.LogWarning(
					"Multiple game processes running simultaneously ({Games}) — staying on the currently active source ({Active}) rather than switching.",
					string.Join(", ", alive.Select(static s => s.Game)), _active.Game);
				_multipleAliveWarned = true;
			}
			return _active;
		}

		_multipleAliveWarned = false;

		if (_activeAlive)
			return _active;

		var previous = _active;
		_active = alive.FirstOrDefault() ?? _sources[0];
		_activeAlive = alive.Count > 0;
		if (!ReferenceEquals(previous, _active))
			_ = previous.GetProcessState(); // lets the outgoing source observe that its process is gone

		return _active;
	}

	/// <summary>
	/// Like <see cref="Resolve"/> but returns null when the active source's game process isn't running,
	/// so the calls routed through it no-op instead of querying a game that isn't there.
	/// Lifetime/reporting conditioning (<see cref="Game"/>, <see cref="GetProcessState"/>,
	/// <see cref="IsGameProcessAlive"/>) still uses <see cref="Resolve"/> directly — that's the path that
	/// drives the swap in the first place and shouldn't be blocked by it.
	/// </summary>
	private ITelemetrySource? Running()
	{
		var source = Resolve();
		return _activeAlive ? source : null;
	}

	public ProcessState GetProcessState() => Resolve().GetProcessState();
	public bool IsGameProcessAlive() => _sources.Any(static s => s.IsGameProcessAlive());

	public PlayerContext GetPlayerContext() => Running()?.GetPlayerContext() ?? PlayerContext.Unknown;

	public TelemetrySample ReadCurrentSample() =>
		Running()?.ReadCurrentSample()
		?? new TelemetrySample { TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };

	public int? GetCurrentLapNumber() => Running()?.GetCurrentLapNumber();

	public LapMetadata? GetLapMetadata() => Running()?.GetLapMetadata();

	public TrackFlag GetCurrentFlag() => Running()?.GetCurrentFlag() ?? TrackFlag.None;

	public FuelInfo? GetFuelInfo() => Running()?.GetFuelInfo();

	public string? GetRawDiagnostics() => Running()?.GetRawDiagnostics();

	public (string FirstName, string LastName)? GetPlayerName() => Running()?.GetPlayerName();

	public void Dispose()
	{
		_acc.Dispose();
		_ace.Dispose();
		_ams2.Dispose();
		_acr.Dispose();
	}
}
