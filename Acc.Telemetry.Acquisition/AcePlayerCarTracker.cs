using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Identifies the player's own car among the other cars ACE reports and
/// tracks it frame to frame.
///
/// <para>Every frame, <c>CarCoordinates</c> holds (x, y, z) triples for the
/// cars on track; all-zero triples are unused slots and are ignored.</para>
/// <list type="bullet">
/// <item><description>Single-driver session with a single candidate: that
/// candidate is adopted directly.</description></item>
/// <item><description>Locked: the candidate physically reachable from last
/// frame's lock whose implied speed best agrees with the player's measured
/// speed is kept, as long as it also lies near the position recorded for the
/// current NPOS. Too many consecutive misses drop the lock.</description></item>
/// <item><description>Not locked: every candidate is followed over time and
/// its implied speed compared with the player's measured speed; a lock is
/// made once one candidate clearly agrees better than every other.</description></item>
/// </list>
/// </summary>
public sealed class AcePlayerCarTracker
{
    /// <summary>
    /// Upper bound on how fast a car can plausibly move between two reads;
    /// anything farther away is treated as a different car or a garbage sample.
    /// </summary>
    private const float MaxPlausibleSpeedKmh = 300f;

    private const float MaxPlausibleStepSafetyMargin = 1.5f;

    /// <summary>
    /// Wall-clock time of the previous <see cref="Resolve"/> call, so the
    /// hard physical plausibility cap scales with the REAL elapsed
    /// sample interval rather than a hardcoded 30Hz assumption.
    /// </summary>
    private DateTime? _lastResolveUtc;

    private const int BootstrapMinSamples = 20;
    private const double EmaDecay = 0.95;
    private const double BootstrapMaxAvgErrorKmh = 8d;
    private const double BootstrapRunnerUpMargin = 1.5;
    private const float MaxNposPositionDeviationMeters = 30f;
    private const float MaxAcceptableContinuitySpeedErrorKmh = 40f;
    private const float HasMovedThresholdKmh = 15f;
    private const int MaxConsecutiveMisses = 30;

    private (float X, float Y, float Z)? _lockedPosition;
    private int _consecutiveMisses;

    private float ElapsedSecondsSinceLastCall()
    {
        var now = DateTime.UtcNow;
        var elapsed = _lastResolveUtc is { } last
            ? (float)(now - last).TotalSeconds
            : 1f / 30f;
        _lastResolveUtc = now;
        // Clamp absurd values (a stalled poll thread or a clock jump)
        // so a bogus interval can't loosen or tighten the cap into
        // meaninglessness.
        return Math.Clamp(elapsed, 0.01f, 1.0f);
    }

    /// <summary>
    /// Number of NPOS buckets the world map has recorded so far.
    /// </summary>
    public int NposMapPopulatedBuckets => _nposMap.PopulatedBucketCount;

    /// <summary>
    /// How many samples the current passive-speed bootstrap has accumulated,
    /// plus its current EMA speed error, per candidate — for live
    /// diagnostics only (never consulted in identity selection logic).
    /// </summary>
    public IReadOnlyList<(int CandidateIndex, int SampleCount, double AvgSpeedErrorKmh)> DescribeBootstrapProgress()
    {
        var result = new List<(int, int, double)>();
        for (int i = 0; i < _bootstrapTracks.Count; i++)
        {
            var track = _bootstrapTracks[i];
            if (track.SampleCount > 0)
                result.Add((i, track.SampleCount, Math.Sqrt(track.EmaErrorSq)));
        }
        return result;
    }

    public (float X, float Y, float Z)? LockedPosition => _lockedPosition;

    public bool IsLockedOn => _lockedPosition is not null;

    public int ConsecutiveMisses => _consecutiveMisses;

    public (float X, float Y, float Z) Resolve(SMEvoGraphics graphics, float ownSpeedKmh)
    {
        var coordinates = graphics.CarCoordinates;
        if (coordinates == null || coordinates.Length < 3)
            return (0f, 0f, 0f);

        int candidateCount = coordinates.Length / 3;
        var currentPositions = new List<(float X, float Y, float Z)>(candidateCount);
        for (int i = 0; i < candidateCount; i++)
        {
            float x = coordinates[i * 3];
            float y = coordinates[i * 3 + 1];
            float z = coordinates[i * 3 + 2];
            // (0, 0, 0) marks an unused slot, not a real coordinate — skip it.
            if (x == 0f && y == 0f && z == 0f)
                continue;
            currentPositions.Add((x, y, z));
        }

        if (currentPositions.Count == 0)
            return (0f, 0f, 0f);

        var dt = ElapsedSecondsSinceLastCall();
        if (currentPositions.Count == 1 && graphics.TotalDrivers <= 1)
        {
            _lockedPosition = currentPositions[0];
            _consecutiveMisses = 0;
            // Single-driver session with one candidate: no disambiguation
            // needed, so any bootstrap state is discarded.
            _bootstrapTracks.Clear();
            _nposMap.Observe(graphics.Npos, currentPositions[0].X, currentPositions[0].Z);
            return currentPositions[0];
        }

        (float X, float Y, float Z) resolved;
        if (_lockedPosition is { } lockedPosition)
        {
            resolved = TrackByContinuity(currentPositions, lockedPosition, ownSpeedKmh, graphics.Npos, dt);
        }
        else
        {
            resolved = Bootstrap(currentPositions, ownSpeedKmh, graphics.Npos, dt);
        }

        if (resolved.X != 0f || resolved.Y != 0f || resolved.Z != 0f)
            _nposMap.Observe(graphics.Npos, resolved.X, resolved.Z);

        return resolved;
    }

    /// <summary>
    /// Once locked, picks the candidate physically reachable from last
    /// frame's known position whose implied speed best agrees with the
    /// player's measured speed, and which (when the NPOS map knows the
    /// current NPOS) lies near the recorded position for it.
    /// </summary>
    private (float X, float Y, float Z) TrackByContinuity(
        List<(float X, float Y, float Z)> currentPositions,
        (float X, float Y, float Z) anchor,
        float ownSpeedKmh,
        float npos,
        float dtSeconds)
    {
        var lockedModelPoint = _nposMap.TryGetWorldPosition(npos);
        // Hard physical cap: no car can have covered more ground since the
        // previous call than a generous multiple of its maximum plausible
        // speed over the measured elapsed time.
        var maxPlausibleStepMeters = (MaxPlausibleSpeedKmh / 3.6f) * dtSeconds * MaxPlausibleStepSafetyMargin;

        (float X, float Y, float Z)? best = null;
        float chosenError = float.MaxValue;
        foreach (var c in currentPositions)
        {
            var dx = c.X - anchor.X;
            var dy = c.Y - anchor.Y;
            var dz = c.Z - anchor.Z;
            var distanceSq = dx * dx + dy * dy + dz * dz;
            if (distanceSq > maxPlausibleStepMeters * maxPlausibleStepMeters)
                continue;
            if (lockedModelPoint is { } locked)
            {
                var mdx = c.X - locked.X;
                var mdz = c.Z - locked.Z;
                // A candidate more than 30m from the position recorded for
                // this NPOS is out of contention.
                if (mdx * mdx + mdz * mdz > MaxNposPositionDeviationMeters * MaxNposPositionDeviationMeters)
                    continue;
            }

            var speedErrorKmh = MathF.Abs(MathF.Sqrt(distanceSq) / dtSeconds * 3.6f - ownSpeedKmh);
            if (speedErrorKmh < chosenError)
            {
                chosenError = speedErrorKmh;
                best = c;
            }
        }

        if (best is { } found && chosenError <= MaxAcceptableContinuitySpeedErrorKmh)
        {
            _lockedPosition = found;
            _consecutiveMisses = 0;
            return found;
        }

        _consecutiveMisses++;
        if (_consecutiveMisses >= MaxConsecutiveMisses)
        {
            _lockedPosition = null;
            _consecutiveMisses = 0;
        }
        return (0f, 0f, 0f);
    }

    /// <summary>
    /// Passive, speed-only identification: with nothing locked yet, follow
    /// every candidate over consecutive samples (nearest reachable pairs
    /// first, one-to-one) and keep an exponential average of how far each
    /// one's implied speed is from the player's measured speed. A lock is
    /// made only once a candidate that has moved has enough samples, a low
    /// enough average error and a clear margin over the runner-up.
    /// </summary>
    private (float X, float Y, float Z) Bootstrap(
        List<(float X, float Y, float Z)> currentPositions,
        float ownSpeedKmh,
        float npos,
        float dtSeconds)
    {
        var maxPlausibleStepMeters = (MaxPlausibleSpeedKmh / 3.6f) * dtSeconds * MaxPlausibleStepSafetyMargin;
        var positionClaimed = new bool[currentPositions.Count];
        var trackMatched = new bool[_bootstrapTracks.Count];
        var pairs = new List<(int TrackIndex, int PositionIndex, float DistanceSq)>();

        for (int t = 0; t < _bootstrapTracks.Count; t++)
        {
            var track = _bootstrapTracks[t];
            for (int p = 0; p < currentPositions.Count; p++)
            {
                var position = currentPositions[p];
                var dx = position.X - track.LastPosition.X;
                var dy = position.Y - track.LastPosition.Y;
                var dz = position.Z - track.LastPosition.Z;
                var distanceSq = dx * dx + dy * dy + dz * dz;
                if (distanceSq <= maxPlausibleStepMeters * maxPlausibleStepMeters)
                    pairs.Add((t, p, distanceSq));
            }
        }

        foreach (var (trackIndex, positionIndex, distanceSq) in pairs.OrderBy(pair => pair.DistanceSq))
        {
            if (trackMatched[trackIndex] || positionClaimed[positionIndex])
                continue;

            var track = _bootstrapTracks[trackIndex];
            var position = currentPositions[positionIndex];
            var candidateSpeedKmh = MathF.Sqrt(distanceSq) / dtSeconds * 3.6f;
            var speedDeltaKmh = candidateSpeedKmh - ownSpeedKmh;
            double errorSq = speedDeltaKmh * speedDeltaKmh;
            track.EmaErrorSq = track.SampleCount == 0
                ? errorSq
                : EmaDecay * track.EmaErrorSq + (1 - EmaDecay) * errorSq;
            track.SampleCount++;
            track.LastPosition = position;
            if (candidateSpeedKmh >= HasMovedThresholdKmh)
                track.HasMoved = true;
            trackMatched[trackIndex] = true;
            positionClaimed[positionIndex] = true;
            track.Matched = true;
        }

        for (int t = 0; t < _bootstrapTracks.Count; t++)
        {
            if (!trackMatched[t])
                _bootstrapTracks[t].Matched = false;
        }
        _bootstrapTracks.RemoveAll(track => !track.Matched);

        for (int p = 0; p < currentPositions.Count; p++)
        {
            if (!positionClaimed[p])
                _bootstrapTracks.Add(new BootstrapTrack { LastPosition = currentPositions[p] });
        }

        var modelPoint = _nposMap.TryGetWorldPosition(npos);
        BootstrapTrack? best = null;
        double bestError = double.MaxValue;
        double runnerUpError = double.MaxValue;
        foreach (var track in _bootstrapTracks)
        {
            if (track.SampleCount < BootstrapMinSamples || !track.HasMoved)
                continue;
            if (modelPoint is { } point)
            {
                var mdx = track.LastPosition.X - point.X;
                var mdz = track.LastPosition.Z - point.Z;
                if (mdx * mdx + mdz * mdz > MaxNposPositionDeviationMeters * MaxNposPositionDeviationMeters)
                    continue;
            }

            var avgErrorKmh = Math.Sqrt(track.EmaErrorSq);
            if (avgErrorKmh < bestError)
            {
                runnerUpError = bestError;
                bestError = avgErrorKmh;
                best = track;
            }
            else if (avgErrorKmh < runnerUpError)
            {
                runnerUpError = avgErrorKmh;
            }
        }

        if (best != null
            && bestError <= BootstrapMaxAvgErrorKmh
            && bestError * BootstrapRunnerUpMargin <= runnerUpError
            && runnerUpError - bestError >= 1.0)
        {
            var lockedPosition = best.LastPosition;
            _lockedPosition = lockedPosition;
            _bootstrapTracks.Clear();
            return lockedPosition;
        }

        return (0f, 0f, 0f);
    }

    private readonly NposWorldMap _nposMap = new();
    private readonly List<BootstrapTrack> _bootstrapTracks = new();

    private sealed class BootstrapTrack
    {
        public (float X, float Y, float Z) LastPosition;
        public double EmaErrorSq;
        public int SampleCount;
        public bool Matched;
        public bool HasMoved;
    }
}
