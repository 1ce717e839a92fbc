using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Acc.Core.Models;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Offline counterpart of <see cref="LapTimeResolution.ResolveFinalLapTimeMs"/>, applying
/// settle-aware resolution to already-captured session exports. Given one <c>SessionDiagnostics</c>
/// export, it pairs each lap's <c>LapTimeSource</c> marker with any <c>LastLapTimeMsSettle</c>
/// marker observed within the watch window afterwards, then applies the provisional-vs-settled rule.
///
/// The confident case (a settle was actually observed) is kept apart from the uncertain one
/// (no settle observed), so the uncertain case is flagged as such rather than presented as
/// known-correct.
/// </summary>
public static class SettleReplay
{
    private static readonly Regex LapTimeSourcePattern = new(
        @"isOnline=(?<online>True|False), reportedLapTimeMs=(?<reported>-?\d+), bufferSpanMs=(?<buffer>-?\d+), chosenMs=(?<chosen>-?\d+)",
        RegexOptions.Compiled);

    private static readonly Regex SettlePattern = new(
        @"tSinceFinalizeMs=(?<t>-?\d+), oldValue=(?<old>-?\d+), newValue=(?<new>-?\d+)",
        RegexOptions.Compiled);

    private const long WatchWindowMs = 3000;

    public sealed record LapResolution(
        int LapNumber,
        bool IsOnline,
        int ReportedLapTimeMs,
        int BufferSpanMs,
        int ProvisionalMs,
        // Set only if a matching settle was actually observed during replay.
        long? SettledMs,
        int FinalMs,
        string Source);

    public static IReadOnlyList<LapResolution> Resolve(SessionDiagnostics session)
    {
        var laps = session.Laps;

        // Every settle observation, ordered by marker timestamp, as (timestampMs, oldValue, newValue).
        var settles = new List<(long Timestamp, long Old, long New)>();
        foreach (var lap in laps)
        {
            foreach (var m in lap.PipelineMarkers)
            {
                if (m.Marker != "LapRecorder.LastLapTimeMsSettle") continue;
                var match = SettlePattern.Match(m.Detail);
                if (!match.Success) continue;
                settles.Add((m.TimestampMs, long.Parse(match.Groups["old"].Value), long.Parse(match.Groups["new"].Value)));
            }
        }
        settles.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));

        var results = new List<LapResolution>();
        foreach (var lap in laps)
        {
            var lapTimeSource = lap.PipelineMarkers.FirstOrDefault(m => m.Marker == "LapRecorder.LapTimeSource");
            if (lapTimeSource is null)
            {
                // Laps without this marker just echo the recorded lap time back as-is.
                results.Add(new LapResolution(
                    lap.LapNumber,
                    IsOnline: false,
                    ReportedLapTimeMs: 0,
                    BufferSpanMs: 0,
                    ProvisionalMs: (int)Math.Round(lap.LapTimeSeconds * 1000),
                    SettledMs: null,
                    FinalMs: (int)Math.Round(lap.LapTimeSeconds * 1000),
                    Source: "offline or pre-instrumentation lap - no LapTimeSource marker in export"));
                continue;
            }

            var sourceMatch = LapTimeSourcePattern.Match(lapTimeSource.Detail);
            if (!sourceMatch.Success)
            {
                throw new FormatException($"Circuit LapTimeSource marker didn't match expected shape: '{lapTimeSource.Detail}'");
            }

            var isOnline = bool.Parse(sourceMatch.Groups["online"].Value);
            var reported = int.Parse(sourceMatch.Groups["reported"].Value);
            var bufferSpan = int.Parse(sourceMatch.Groups["buffer"].Value);
            // The previous lap's resolved final time, used to spot a reported value that is
            // just a stale carryover.
            var previousLapMs = results.Count > 0 ? results[^1].FinalMs : (int?)null;

            var provisional = LapTimeResolution.ChooseProvisionalLapTimeMs(isOnline, reported, bufferSpan);

            // Look for a settle arriving within the watch window after this lap's own finalize
            // time. Only an online lap could ever have had one.
            long? settled = null;
            if (isOnline)
            {
                var windowEnd = lapTimeSource.TimestampMs + WatchWindowMs;
                foreach (var (settleTimestamp, oldValue, newValue) in settles)
                {
                    // A settle belongs to this lap only if it arrived within this lap's watch
                    // window and its oldValue equals the reported lap time this lap was chosen on.
                    if (settleTimestamp < lapTimeSource.TimestampMs || settleTimestamp > windowEnd) continue;
                    if (oldValue != reported) continue;
                    settled = newValue;
                    break;
                }
            }

            int final;
            string source;
            if (settled.HasValue)
            {
                final = LapTimeResolution.ResolveFinalLapTimeMs(provisional, settled);
                source = "settled via LastLapTimeMsSettle (game's own value caught up after finalize)";
            }
            else if (isOnline && LapTimeResolution.IsPlausibleLapTimeMs(reported) && reported != previousLapMs)
            {
                // No settle observed - but a plausible reported value that is not just the
                // previous lap's final time carried over is trusted on its own.
                final = reported;
                source = "synchronous read was already correct (not equal to previous lap's own final value)";
            }
            else
            {
                final = provisional;
                source = isOnline
                    ? "provisional (buffer-span) - no matching settle observed in this export, and reported value looked like a stale carryover"
                    : "offline reading trusted outright";
            }

            results.Add(new LapResolution(
                lap.LapNumber,
                IsOnline: isOnline,
                ReportedLapTimeMs: reported,
                BufferSpanMs: bufferSpan,
                ProvisionalMs: provisional,
                SettledMs: settled,
                FinalMs: final,
                Source: source));
        }

        return results;
    }
}
