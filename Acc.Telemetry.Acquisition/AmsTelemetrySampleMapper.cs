using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Maps the raw (partial) AMS2 shared memory data into the shared <see cref="TelemetrySample"/> the
/// rest of the app consumes. AMS exposes no per-corner tyre wear or per-tyre "tyre core" temperature,
/// so the tyre-wear-derived fields stay at zero here. Extracted to a static class so the mapping can be
/// unit-tested in isolation without a running game.
/// </summary>
public static class AmsTelemetrySampleMapper
{
    /// <summary>
    /// A null or short array yields 0 instead of throwing. Only the upper bound is checked, so
    /// callers pass non-negative indices.
    /// </summary>
    private static float SafeGet(float[] array, int index) =>
        array is not null && index < array.Length ? array[index] : 0f;

    /// <summary>
    /// TimestampMs is the wall-clock time at mapping, not game time.
    /// </summary>
    public static TelemetrySample ToSample(AmsSharedMemory data)
    {
        // The viewed index must be non-negative, below NumParticipants and inside the array, since
        // the count and the array length can differ. Otherwise viewed is null, and position,
        // distance, world coordinates and lap count all fall back to 0.
        AmsParticipantInfo? viewed = data.ViewedParticipantIndex >= 0
            && data.ViewedParticipantIndex < data.NumParticipants
            && data.ParticipantInfo is not null
            && data.ViewedParticipantIndex < data.ParticipantInfo.Length
                ? data.ParticipantInfo[data.ViewedParticipantIndex]
                : null;

        // NormalizedCarPosition is lap distance over track length, clamped to [0, 1]. For example,
        // 2500 m on a 5000 m track gives 0.5. A zero track length yields 0 instead of dividing.
        // Fuel is fraction times capacity, so 0.25 × 100 = 25. BrakeBias 0.57 becomes 57.
        return new TelemetrySample
        {
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            NormalizedCarPosition = viewed is not null && data.TrackLength > 0f
                ? Math.Clamp(viewed.Value.CurrentLapDistance / data.TrackLength, 0f, 1f)
                : 0f,
            DistanceMeters = viewed?.CurrentLapDistance ?? 0f,
            WorldX = viewed?.WorldPosition is { Length: >= 1 } wpos ? wpos[0] : 0f,
            WorldY = viewed?.WorldPosition is { Length: >= 2 } wpos2 ? wpos2[1] : 0f,
            WorldZ = viewed?.WorldPosition is { Length: >= 3 } wpos3 ? wpos3[2] : 0f,
            SpeedKmh = data.Speed * 3.6f, // AMS2 reports mSpeed in m/s
            Gear = data.Gear,
            Rpm = data.Rpm,
            Throttle = data.Throttle,
            Brake = data.Brake,
            SteerAngle = data.Steering,
            AccelerationLongitudinal = SafeGet(data.LocalAcceleration, 2), // [2] = local Z (longitudinal)
            AccelerationLateral = SafeGet(data.LocalAcceleration, 0), // [0] = local X (lateral)
            AbsLevel = data.AntiLockSetting,
            TcLevel = data.TractionControlSetting,
            BrakeBias = (int)Math.Round(data.BrakeBias * 100f), // 0..1 fraction -> %
            Fuel = data.FuelLevel * data.FuelCapacity,
            TyrePressureFL = SafeGet(data.AirPressure, 0),
            TyrePressureFR = SafeGet(data.AirPressure, 1),
            TyrePressureRL = SafeGet(data.AirPressure, 2),
            TyrePressureRR = SafeGet(data.AirPressure, 3),
            DamageFront = 0, // AMS2 reports NO per-corner car/suspension damage — only this aero body-kit value
            DamageChassis = data.AeroDamage, // 0..1 aerodynamics damage ("0=perfect 1=destroyed")
            AirTemp = data.AmbientTemperature,
            RoadTemp = data.TrackTemperature,
            IsValidForLap = !data.LapInvalidated,
            RawFlag = (int)data.HighestFlagColour,
            RawCompletedLaps = (int?)viewed?.LapsCompleted ?? 0,
            RawCurrentTimeMs = (int)(data.CurrentTime * 1000f), // seconds -> ms
            RawLastTimeMs = (int)(data.LastLapTime * 1000f), // seconds -> ms

            TyreTempFL = SafeGet(data.TyreTemp, 0),
            TyreTempFR = SafeGet(data.TyreTemp, 1),
            TyreTempRL = SafeGet(data.TyreTemp, 2),
            TyreTempRR = SafeGet(data.TyreTemp, 3),
            BrakeTempFL = SafeGet(data.BrakeTempCelsius, 0), // AMS2 brakes are in Celsius, not Kelvin
            BrakeTempFR = SafeGet(data.BrakeTempCelsius, 1),
            BrakeTempRL = SafeGet(data.BrakeTempCelsius, 2),
            BrakeTempRR = SafeGet(data.BrakeTempCelsius, 3),
            Heading = SafeGet(data.Orientation, 1), // [1] = world Yaw in [-π, π]

            // GlobalTyreWear / TyreCoreTemp*: AMS2 has no whole-tyre wear and no per-tyre core temp — stay 0
        };

    }
}
