/*
 * Builds one TelemetrySample per tick from an ACC-layout physics page and graphics page. Scalars
 * are copied straight across, per-wheel and per-axis arrays are indexed through SafeGet, and the
 * player's world position comes from SharedMemoryReader.GetPlayerCoordinate. Nothing is kept
 * between calls, so each sample depends only on the two pages passed in and the wall clock.
 */
using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Normalizes ACC's (and AC Rally's) physics and graphics pages into one telemetry sample. A
/// default graphics page, whose arrays are null, gives zeros for its fields.
/// </summary>
public static class TelemetrySampleMapper
{
    /// <summary>
    /// Wheel arrays are read in the order front-left, front-right, rear-left, rear-right. CarDamage
    /// index 4 goes to DamageChassis.
    /// </summary>
    public static TelemetrySample ToSample(SPageFilePhysics physics, SPageFileGraphics graphics)
    {
        // TimestampMs is the wall clock at mapping time, not a game time. BrakeBias turns the
        // 0-to-1 share into a rounded percentage: 0.5625 gives 56.25, which rounds to 56.
        // EngineMap adds one, so a page value of 0 becomes map 1.
        return new TelemetrySample
        {
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            NormalizedCarPosition = graphics.NormalizedCarPosition,
            // The player's world position is the coordinate slot that holds PlayerCarId.
            WorldX = SharedMemoryReader.GetPlayerCoordinate(graphics, 0),
            WorldY = SharedMemoryReader.GetPlayerCoordinate(graphics, 1),
            WorldZ = SharedMemoryReader.GetPlayerCoordinate(graphics, 2),
            SpeedKmh = physics.SpeedKmh,
            Gear = physics.Gear,
            Rpm = physics.Rpm,
            Throttle = physics.Gas,
            Brake = physics.Brake,
            SteerAngle = physics.SteerAngle,
            AccelerationLongitudinal = SafeGet(physics.AccG, 2), // [2] = z, along the car
            AccelerationLateral = SafeGet(physics.AccG, 0),
            BrakePressureFrontLeft = SafeGet(physics.BrakePressure, 0),
            BrakePressureFrontRight = SafeGet(physics.BrakePressure, 1),
            BrakePressureRearLeft = SafeGet(physics.BrakePressure, 2),
            BrakePressureRearRight = SafeGet(physics.BrakePressure, 3),
            AbsLevel = graphics.Abs,
            TcLevel = graphics.Tc,
            Tc2Level = graphics.TcCut,
            BrakeBias = (int)Math.Round(physics.BrakeBias * 100f),
            EngineMap = graphics.EngineMap + 1,
            Fuel = physics.Fuel,
            NumberOfTyresOut = physics.NumberOfTyresOut,
            TyrePressureFL = SafeGet(physics.WheelsPressure, 0),
            TyrePressureFR = SafeGet(physics.WheelsPressure, 1),
            TyrePressureRL = SafeGet(physics.WheelsPressure, 2),
            TyrePressureRR = SafeGet(physics.WheelsPressure, 3),
            DamageFront = SafeGet(physics.CarDamage, 0),
            DamageRear = SafeGet(physics.CarDamage, 1),
            DamageLeft = SafeGet(physics.CarDamage, 2),
            DamageRight = SafeGet(physics.CarDamage, 3),
            DamageChassis = SafeGet(physics.CarDamage, 4),
            AirTemp = physics.AirTemp,
            RoadTemp = physics.RoadTemp,
            WindSpeed = graphics.WindSpeed,
            WindDirection = graphics.WindDirection,
            IsValidForLap = graphics.IsValidLap != 0,
            RawPenalty = (int)graphics.Penalty,
            RawPenaltyTime = graphics.PenaltyTime,
            RawFlag = (int)graphics.Flag,
            RawCompletedLaps = graphics.CompletedLaps,
            RawCurrentSectorIndex = graphics.CurrentSectorIndex,
            RawCurrentTimeMs = graphics.ICurrentTime,
            RawLastTimeMs = graphics.ILastTime,
            TyreTempFL = SafeGet(physics.TyreCoreTemperature, 0),
            TyreTempFR = SafeGet(physics.TyreCoreTemperature, 1),
            TyreTempRL = SafeGet(physics.TyreCoreTemperature, 2),
            TyreTempRR = SafeGet(physics.TyreCoreTemperature, 3),
            BrakeTempFL = SafeGet(physics.BrakeTemp, 0),
            BrakeTempFR = SafeGet(physics.BrakeTemp, 1),
            BrakeTempRL = SafeGet(physics.BrakeTemp, 2),
            BrakeTempRR = SafeGet(physics.BrakeTemp, 3),
            Heading = physics.Heading,
        };
    }

    /// <summary>
    /// A null array (a default page) or an index past the array's end gives 0 instead of throwing.
    /// For example, SafeGet(null, 2) and SafeGet(new float[2], 2) both return 0.
    /// </summary>
    private static float SafeGet(float[]? array, int index) =>
        array is null || index >= array.Length ? 0f : array[index];
}
