/*
 * Carries one frame of car telemetry as plain value properties: position and motion, driver
 * inputs, brake pressures, car settings, tyre, damage and weather readings, and raw lap fields.
 * Every property is init-only, so a sample is filled once through an object initializer and cannot
 * change afterwards.
 */
using System.Text.Json.Serialization;

namespace Acc.Core.Models;

/// <summary>
/// No constructor is declared, so any property left out of the initializer keeps its type default:
/// 0 for numbers and false for booleans.
/// </summary>
public sealed class TelemetrySample
{
    /// <summary>
    /// Stored as a long, so millisecond timestamps stay exact well past the roughly 24.8 days an
    /// int could hold.
    /// </summary>
    public long TimestampMs { get; init; }
    public float NormalizedCarPosition { get; init; }
    public float DistanceMeters { get; init; }
    public float WorldX { get; init; }
    public float WorldY { get; init; }
    public float WorldZ { get; init; }
    public float SpeedKmh { get; init; }
    public int Gear { get; init; }
    public float Rpm { get; init; }
    public float Throttle { get; init; }
    public float Brake { get; init; }
    public float SteerAngle { get; init; }
    public float AccelerationLongitudinal { get; init; }
    public float AccelerationLateral { get; init; }

    public float BrakePressureFrontLeft { get; init; }
    public float BrakePressureFrontRight { get; init; }
    public float BrakePressureRearLeft { get; init; }
    public float BrakePressureRearRight { get; init; }

    /// <summary>
    /// An unset level reads as 0, which cannot be told apart from a level that was actually read as
    /// 0.
    /// </summary>
    public int AbsLevel { get; init; }
    public int TcLevel { get; init; }
    public int Tc2Level { get; init; }
    public int BrakeBias { get; init; }
    public int EngineMap { get; init; }
    public float Fuel { get; init; }
    public int NumberOfTyresOut { get; init; }

    public float TyrePressureFL { get; init; }
    public float TyrePressureFR { get; init; }
    public float TyrePressureRL { get; init; }
    public float TyrePressureRR { get; init; }
    public float DamageFront { get; init; }
    public float DamageRear { get; init; }
    public float DamageLeft { get; init; }
    public float DamageRight { get; init; }
    public float DamageChassis { get; init; }
    public float AirTemp { get; init; }
    public float RoadTemp { get; init; }
    public float WindSpeed { get; init; }
    public float WindDirection { get; init; }

    /// <summary>Whether this frame's lap data is valid.</summary>
    public bool IsValidForLap { get; init; }

    // Raw values used by the derived lap analysis: penalty and penalty time, session flag,
    // completed-lap count, current sector index, and current and last lap times in ms.
    // All default to 0 when not read.
    public int RawPenalty { get; init; }
    public float RawPenaltyTime { get; init; }
    public int RawFlag { get; init; }
    public int RawCompletedLaps { get; init; }
    public int RawCurrentSectorIndex { get; init; }
    public int RawCurrentTimeMs { get; init; }
    public int RawLastTimeMs { get; init; }

    // Per-wheel tyre temperatures and brake disc temperatures. Default 0 when not read.
    public float TyreTempFL { get; init; }
    public float TyreTempFR { get; init; }
    public float TyreTempRL { get; init; }
    public float TyreTempRR { get; init; }
    public float BrakeTempFL { get; init; }
    public float BrakeTempFR { get; init; }
    public float BrakeTempRL { get; init; }
    public float BrakeTempRR { get; init; }
    /// <summary>
    /// Placed after the temperatures but not covered by their comment; like them, it defaults to 0
    /// when not set.
    /// </summary>
    public float Heading { get; init; }
}
