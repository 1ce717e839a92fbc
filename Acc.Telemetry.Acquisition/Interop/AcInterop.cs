/*
 * Integer enumerations that name numeric states for flags, session types, run status, penalties,
 * rain intensity and track grip, with a parallel Evo set for flags, sessions and status.
 */
namespace Acc.Telemetry.Acquisition.Interop;

public enum AcEvoFlagType
{
    None = 0,

    Blue = 1,

    Yellow = 2,

    Black = 3,

    White = 4,

    Checkered = 5,

    Penalty = 6,

    Green = 7,

    Orange = 8
}

public enum AcEvoSessionType
{
    Practice = 0,

    Qualify = 1,

    Race = 2
}

public enum AcEvoStatus
{
    Off = 0,

    Replay = 1,

    Live = 2,

    Pause = 3
}

/// <summary>
/// The implicit numbering starts at None = 0, so Blue = 1 through Orange = 8, matching
/// AcEvoFlagType value for value.
/// </summary>
public enum AcFlagType
{
    None = 0,

    Blue,

    Yellow,

    Black,

    White,

    Checkered,

    Penalty,

    Green,

    Orange
}

/// <summary>
/// The values follow declaration order from 0, so DriveThrough_PitSpeeding is 7. Inserting or
/// reordering a member shifts every later value.
/// </summary>
public enum AcPenaltyType
{
    None,

    DriveThrough_Cutting,

    StopAndGo10_Cutting,

    StopAndGo20_Cutting,

    StopAndGo30_Cutting,

    Disqualified_Cutting,

    RemoveBestLaptime_Cutting,

    DriveThrough_PitSpeeding,

    StopAndGo10_PitSpeeding,

    StopAndGo20_PitSpeeding,

    StopAndGo30_PitSpeeding,

    Disqualified_PitSpeeding,

    RemoveBestLaptime_PitSpeeding,

    Disqualified_IgnoredMandatoryPit,

    PostRaceTime,

    Disqualified_Trolling,

    Disqualified_PitEntry,

    Disqualified_PitExit,

    Disqualified_WrongWay,

    DriveThrough_IgnoredDriverStint,

    Disqualified_IgnoredDriverStint,

    Disqualified_ExceededDriverStintLimit
}

public enum AcRainIntensity
{
    NoRain = 0,

    Drizzle = 1,

    LightRain = 2,

    MediumRain = 3,

    HeavyRain = 4,

    Thunderstorm = 5
}

/// <summary>
/// Unknown = -1 sits below Practice, and Practice, Qualify and Race keep the 0 to 2 values of
/// AcEvoSessionType.
/// </summary>
public enum AcSessionType
{
    Unknown = -1,

    Practice = 0,

    Qualify = 1,

    Race = 2,

    Hotlap = 3,

    TimeAttack = 4,

    Drift = 5,

    Drag = 6,

    HotStint = 7,

    HotLapSuperPole = 8
}

public enum AcStatus
{
    Off = 0,

    Replay = 1,

    Live = 2,

    Pause = 3
}

public enum AcTrackGripStatus
{
    Green = 0,

    Fast = 1,

    Optimum = 2,

    Greasy = 3,

    Damp = 4,

    Wet = 5,

    Flooded = 6
}
