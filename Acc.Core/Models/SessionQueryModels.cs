/*
 * Immutable records for aggregate query results, compared by value; only the per-track records
 * carry GameSource, while the per-car, per-day and best-lap records do not.
 */
namespace Acc.Core.Models;

public sealed record TrackLapCount(string TrackName, int LapCount, GameKind GameSource);
public sealed record CarLapCount(string CarModel, int LapCount);
public sealed record DailyLapCount(DateOnly Day, int LapCount);
public sealed record TrackLapTime(string TrackName, TimeSpan TotalTime, GameKind GameSource);
public sealed record CarLapTime(string CarModel, TimeSpan TotalTime);
public sealed record SessionBestLapPoint(DateTime RecordedAtUtc, TimeSpan LapTime);
