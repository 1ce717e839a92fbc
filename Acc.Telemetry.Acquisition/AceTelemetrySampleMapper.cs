/*
 * Builds one TelemetrySample from the EVO physics, graphics and static pages. World position comes
 * from an AcePlayerCarTracker, which keeps its lock, timing and NPOS map between calls. The same
 * tracker should therefore be passed once per frame. Every array-backed field goes through
 * SafeGet, so a null or short array yields 0 instead of an exception.
 */
using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Normalizes Assetto Corsa EVO pages into a single system-agnostic telemetry state sample.
/// </summary>
public static class AceTelemetrySampleMapper
{
    public static TelemetrySample ToSample(
        SMEvoPhysics physics,
        SMEvoGraphics graphics,
        SMEvoStatic staticData,
        AcePlayerCarTracker playerCarTracker)
    {
        // Resolve returns (0, 0, 0) whenever it cannot settle on the player's car: no coordinates,
        // still bootstrapping, or a continuity miss. Zero world coordinates therefore mean the
        // position is unknown. Each call also resets the tracker's elapsed-time clock, so an extra
        // call per frame would shrink the interval it measures speeds over.
        var (worldX, worldY, worldZ) = playerCarTracker.Resolve(graphics, physics.SpeedKmh);

        // The timestamp is taken at mapping time, not from the game. DistanceMeters is lap
        // fraction times track length, e.g. 0.25 × 4000 m = 1000 m. AccG index 1 is longitudinal
        // and index 0 is lateral. AbsLevel and TcLevel reflect only the active booleans, so they
        // are 0 or 1. BrakeBias turns a fraction into a rounded percentage, e.g. 0.573 × 100 =
        // 57.3, stored as 57.
        return new TelemetrySample
        {
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            NormalizedCarPosition = graphics.Npos, // Position along lap curve
            DistanceMeters = graphics.Npos * staticData.TrackLengthM,
            WorldX = worldX,
            WorldY = worldY,
            WorldZ = worldZ,
            
            SpeedKmh = physics.SpeedKmh,
            Gear = physics.Gear,
            Rpm = physics.Rpms,
            Throttle = physics.Gas,
            Brake = physics.Brake,
            SteerAngle = physics.SteerAngle,
            AccelerationLongitudinal = SafeGet(physics.AccG, 1),
            AccelerationLateral = SafeGet(physics.AccG, 0),
            
            BrakePressureFrontLeft = graphics.TyreLf.BrakePressure,
            BrakePressureFrontRight = graphics.TyreRf.BrakePressure,
            BrakePressureRearLeft = graphics.TyreLr.BrakePressure,
            BrakePressureRearRight = graphics.TyreRr.BrakePressure,
            AbsLevel = graphics.AbsActive ? 1 : 0,
            TcLevel = graphics.TcActive ? 1 : 0,
            BrakeBias = (int)Math.Round(physics.BrakeBias * 100.0f), // Normalize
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
            IsValidForLap = graphics.IsValidLap,
            RawFlag = graphics.Flag,
            RawCompletedLaps = graphics.TotalLapCount,
            RawCurrentTimeMs = graphics.CurrentLapTimeMs,
            RawLastTimeMs = graphics.LastLaptimeMs,
            // Rubber tyre core temps — distinct from BrakeTemp below (same index ordering: FL/FR/RL/RR).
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
    /// Callers pass fixed indices from 0 to 4. A missing element reads as 0, which looks the same
    /// as a real zero reading.
    /// </summary>
    private static float SafeGet(float[] array, int index)
    {
        if (array == null || index >= array.Length) return 0f;
        return array[index];
    }
}
