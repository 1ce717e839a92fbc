using System.Collections.Generic;

namespace Acc.Telemetry.Acquisition.Broadcasting;

/// <summary>
/// Lightweight projection of one broadcast car update: race number, driver,
/// position, pace and flags.
/// </summary>
public sealed record LiveCar(
    int CarIndex,
    int RaceNumber,
    string DriverName,
    int CarModel,
    int Position,
    float SplinePosition,
    int Laps,
    int Kmh,
    bool InPits,
    int? LastLapMs,
    int? BestLapMs,
    bool LastLapInvalid,
    bool CurrentLapInvalid);

/// <summary>
/// Lightweight projection of one broadcast realtime update: the session
/// header (track, session kind/phase/clock) plus one <see cref="LiveCar"/>
/// per car, with optional session index and weather.
/// </summary>
public sealed record LiveSnapshot(
    string TrackName,
    string SimTrackName,
    int? TrackMeters,
    int? SessionType,
    int? SessionPhase,
    int? SessionTimeMs,
    int? SessionEndTimeMs,
    IReadOnlyList<LiveCar> Cars,
    int? SessionIndex = null,
    LiveWeather? Weather = null);

/// <summary>
/// Lightweight projection of the broadcast track environment block: air /
/// track temperature, cloud cover, rain and wetness.
/// </summary>
public sealed record LiveWeather(
    int AirTempC,
    int TrackTempC,
    float Clouds,
    float Rain,
    float Wetness);
