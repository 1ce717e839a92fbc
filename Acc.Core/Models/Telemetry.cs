/*
 * Declares immutable positional records for lap metadata and timestamped telemetry events; each of
 * the four event records starts with a millisecond timestamp, and all but the broadcasting update
 * carry a lap number.
 */
namespace Acc.Core.Models;

public sealed record LapMetadata(int LastLapTimeMs, string TrackName, string CarModel, CarSetup Setup, bool IsOnline);
/// <summary>
/// Old and new values are stored as strings, so one record type can describe a change to any
/// parameter.
/// </summary>
public sealed record DiagnosticChangeEvent(long TimestampMs, int LapNumber, int Sector, float NormalizedPosition, string Parameter, string OldValue, string NewValue);

public sealed record TrackLimitsCandidateEvent(long TimestampMs, int LapNumber, int TyresOut, float NormalizedPosition, int Sector);
public sealed record BroadcastingUpdateEvent(long TimestampMs, int Laps, bool LastLapIsInvalid, int LastLapTimeMs, bool CurrentLapIsInvalid, int CurrentLapTimeMs, float SplinePosition, int CarIndex);
public sealed record PipelineMarkerEvent(long TimestampMs, int LapNumber, string Marker, string Detail);
