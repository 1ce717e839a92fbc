using System.Runtime.InteropServices;

namespace Acc.Telemetry.Acquisition.Interop;

/// <summary>
/// These sizes feed the SizeConst values below, so changing one changes the struct size and every
/// later offset.
/// </summary>
public static class AmsConstants
{
    /// <summary>
    /// The layouts below are for this version; a block whose Version field differs may not line up
    /// with them.
    /// </summary>
    public const uint SharedMemoryVersion = 14;

    /// <summary>
    /// This counts chars for ByValTStr fields and bytes for the raw name buffers; under the default
    /// Ansi charset both come to 64 bytes.
    /// </summary>
    public const int StringLengthMax = 64;

    /// <summary>
    /// This sizes every per-participant array, so there are always 64 slots whatever
    /// NumParticipants holds.
    /// </summary>
    public const int StoredParticipantsMax = 64;

    public const int TyreMax = 4;

    public const int VecMax = 3;

    public const int TyreCompoundNameLengthMax = 40;
}

/// <summary>
/// Marshaled size is 100 bytes: IsActive 1, Name 64, three padding bytes to reach offset 68, then
/// 12 for WorldPosition and five 4-byte fields. ParticipantInfo holds 64 of these, 6400 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct AmsParticipantInfo
{
    /// <summary>
    /// I1 keeps the flag to one byte; default bool marshaling uses a 4-byte value and would move
    /// every later field.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool IsActive;

    /// <summary>
    /// This is a fixed 64-byte buffer under the default Ansi charset; setting CharSet.Unicode on
    /// the layout would double it and shift the rest.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AmsConstants.StringLengthMax)]
    public string Name;

    /// <summary>
    /// Reading from native memory creates a new array of exactly VecMax elements each time.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.VecMax)]
    public float[] WorldPosition;

    public float CurrentLapDistance;

    public uint RacePosition;

    public uint LapsCompleted;

    public uint CurrentLap;

    public int CurrentSector;
}

/// <summary>
/// Field order and types must match the shared block exactly. With sequential layout each offset is
/// the sum of everything before it, so inserting, removing or reordering a field misreads every
/// field after it. No field is wider than 4 bytes, so Pack = 4 changes nothing today; an added
/// 8-byte field would sit on a 4-byte boundary.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct AmsSharedMemory
{
    public uint Version;

    public uint BuildVersionNumber;

    public uint GameState;

    public uint SessionState;

    public uint RaceState;

    public int ViewedParticipantIndex;

    public int NumParticipants;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public AmsParticipantInfo[] ParticipantInfo;

    /// <summary>
    /// Not clamped, and potentially uncalibrated depending on the backing device
    /// </summary>
    public float UnfilteredThrottle;

    /// <summary>
    /// Not clamped, and potentially uncalibrated depending on the backing device
    /// </summary>
    public float UnfilteredBrake;

    /// <summary>
    /// -1 to 1
    /// Note that while this is filtered it is not dampened by the steering wheel percentage ffb setting, except in cars without hydraulics
    /// </summary>
    public float UnfilteredSteering;

    /// <summary>
    /// 0 to 1
    /// 1 is fully disengaged
    /// </summary>
    public float UnfilteredClutch;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AmsConstants.StringLengthMax)]
    public string CarName;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AmsConstants.StringLengthMax)]
    public string CarClassName;

    public uint LapsInEvent;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AmsConstants.StringLengthMax)]
    public string TrackLocation;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AmsConstants.StringLengthMax)]
    public string TrackVariation;

    public float TrackLength;

    public int NumSectors;

    /// <summary>
    /// One byte is followed by three padding bytes, since BestLapTime aligns to 4.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool LapInvalidated;

    public float BestLapTime;

    public float LastLapTime;

    public float CurrentTime;

    public float SplitTimeAhead;

    public float SplitTimeBehind;

    public float SplitTime;

    public float EventTimeRemaining;

    public float PersonalFastestLapTime;

    public float WorldFastestLapTime;

    public float CurrentSector1Time;

    public float CurrentSector2Time;

    public float CurrentSector3Time;

    public float FastestSector1Time;

    public float FastestSector2Time;

    public float FastestSector3Time;

    public float PersonalFastestSector1Time;

    public float PersonalFastestSector2Time;

    public float PersonalFastestSector3Time;

    public float WorldFastestSector1Time;

    public float WorldFastestSector2Time;

    public float WorldFastestSector3Time;

    public uint HighestFlagColour;

    public uint HighestFlagReason;

    public uint PitMode;

    public uint PitSchedule;

    public uint CarFlags;

    public float OilTempCelsius;

    public float OilPressureKPa;

    public float WaterTempCelsius;

    public float WaterPressureKPa;

    public float FuelPressureKPa;

    /// <summary>
    /// 0 to 1
    /// </summary>
    public float FuelLevel;

    public float FuelCapacity;

    public float Speed;

    public float Rpm;

    public float MaxRPM;

    /// <summary>
    /// Standard range: 0 to 1
    /// Extended range: 0 to BrakeMax (defined by the car, currently not exposed via physics)
    /// </summary>
    public float Brake;

    /// <summary>
    /// 0 to 1
    /// </summary>
    public float Throttle;

    /// <summary>
    /// 0 to 1
    /// </summary>
    public float Clutch;

    /// <summary>
    /// -1 to 1
    /// </summary>
    public float Steering;

    public int Gear;

    public int NumGears;

    public float OdometerKM;

    [MarshalAs(UnmanagedType.I1)]
    public bool AntiLockActive;

    public int LastOpponentCollisionIndex;

    public float LastOpponentCollisionMagnitude;

    [MarshalAs(UnmanagedType.I1)]
    public bool BoostActive;

    public float BoostAmount;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.VecMax)]
    public float[] Orientation;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.VecMax)]
    public float[] LocalVelocity;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.VecMax)]
    public float[] WorldVelocity;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.VecMax)]
    public float[] AngularVelocity;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.VecMax)]
    public float[] LocalAcceleration;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.VecMax)]
    public float[] WorldAcceleration;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.VecMax)]
    public float[] ExtentsCentre;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public uint[] TyreFlags;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public uint[] Terrain;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreY;

    /// <summary>
    /// Negative value indicates a lockup
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreRPS;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreSlipSpeed;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreTemp;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreGrip;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreHeightAboveGround;

    /// <summary>
    /// Lateral stiffness divided by longitudinal stiffness
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreLateralStiffness;

    /// <summary>
    /// Per-tyre wear prior to Mechanical Sympathy multiplier application
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreWear;

    /// <summary>
    /// Per-tyre brake damage
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] BrakeDamage;

    /// <summary>
    /// Per-tyre suspension damage
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] SuspensionDamage;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] BrakeTempCelsius;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreTreadTemp;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreLayerTemp;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreCarcassTemp;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreRimTemp;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreInternalAirTemp;

    public uint CrashState;

    /// <summary>
    /// Bulk Aero damage, even per wing it seems
    /// </summary>
    public float AeroDamage;

    public float EngineDamage;

    public float AmbientTemperature;

    public float TrackTemperature;

    public float RainDensity;

    public float WindSpeed;

    public float WindDirectionX;

    public float WindDirectionY;

    public float CloudBrightness;

    public uint SequenceNumber;

    /// <summary>
    /// Suspension point in car-local space
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] WheelLocalPositionY;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] SuspensionTravel;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] SuspensionVelocity;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] AirPressure;

    public float EngineSpeed;

    public float EngineTorque;

    /// <summary>
    /// This holds two values, not TyreMax.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public float[] Wings;

    /// <summary>
    /// 0 to 1
    /// </summary>
    public float HandBrake;

    /// <summary>
    /// Note: Current and last sector times will always represent the best possible representation of sector times for the currently
    /// running lap. When a new lap is started current sector times will revert to '0', and last sector times will retain the completed
    /// lap sector times. If a sector is not completed on a given lap, due to pitting or invalidation, then last lap time sectors will
    /// retain whatever valid sector times were set on the previous lap.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public float[] CurrentSector1Times;

    /// <summary>
    /// Note: Current and last sector times will always represent the best possible representation of sector times for the currently
    /// running lap. When a new lap is started current sector times will revert to '0', and last sector times will retain the completed
    /// lap sector times. If a sector is not completed on a given lap, due to pitting or invalidation, then last lap time sectors will
    /// retain whatever valid sector times were set on the previous lap.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public float[] CurrentSector2Times;

    /// <summary>
    /// Note: Current and last sector times will always represent the best possible representation of sector times for the currently
    /// running lap. When a new lap is started current sector times will revert to '0', and last sector times will retain the completed
    /// lap sector times. If a sector is not completed on a given lap, due to pitting or invalidation, then last lap time sectors will
    /// retain whatever valid sector times were set on the previous lap.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public float[] CurrentSector3Times;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public float[] FastestSector1Times;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public float[] FastestSector2Times;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public float[] FastestSector3Times;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public float[] FastestLapTimes;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public float[] LastLapTimes;

    /// <summary>
    /// ArraySubType I1 stores each flag in one byte, 64 bytes in total; without it each element
    /// would marshal as 4 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax, ArraySubType = UnmanagedType.I1)]
    public bool[] LapsInvalidated;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public uint[] RaceStates;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public uint[] PitModes;

    /// <summary>
    /// This is a flat array of three floats per participant, where participant i uses elements i*3
    /// to i*3+2. Participant 2 is therefore at 6, 7 and 8.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax * AmsConstants.VecMax)]
    public float[] Orientations;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public float[] Speeds;

    /// <summary>
    /// ByValTStr has no array form, so the 64 names share one raw buffer of 4096 bytes. Participant
    /// i's name is bytes i*64 to i*64+63.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax * AmsConstants.StringLengthMax)]
    public byte[] CarNamesRaw;

    /// <summary>
    /// This uses the same layout as CarNamesRaw, 64 bytes per participant.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax * AmsConstants.StringLengthMax)]
    public byte[] CarClassNamesRaw;

    /// <summary>
    /// 0 if no stop is enforced
    /// </summary>
    public int EnforcedPitStopLap;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AmsConstants.StringLengthMax)]
    public string TranslatedTrackLocation;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AmsConstants.StringLengthMax)]
    public string TranslatedTrackVariation;

    /// <summary>
    /// 0.5 = neutral, &lt; 0.5 = forward, &gt; 0.5 = rear
    /// </summary>
    public float BrakeBias;

    /// <summary>
    /// 0-3bar. Only populated when TurboBoostPressure mode set to do so in ViewSettings.ini
    /// </summary>
    public float TurboBoostPressure;

    /// <summary>
    /// The buffer is 160 bytes, 40 per tyre, with tyre t starting at byte t*40.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax * AmsConstants.TyreCompoundNameLengthMax)]
    public byte[] TyreCompoundRaw;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public uint[] PitSchedules;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public uint[] HighestFlagColours;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public uint[] HighestFlagReasons;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.StoredParticipantsMax)]
    public uint[] Nationalities;

    /// <summary>
    /// From 0.0 (no snow cover) to 1.0 (completely covered)
    /// </summary>
    public float SnowDensity;

    public float SessionDuration;

    public int SessionAdditionalLaps;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreTempLeft;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreTempCenter;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] TyreTempRight;

    public uint DrsState;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AmsConstants.TyreMax)]
    public float[] RideHeight;

    public uint JoyPad0;

    public uint DPad;

    public int AntiLockSetting;

    public int TractionControlSetting;

    public int ErsDeploymentMode;

    [MarshalAs(UnmanagedType.I1)]
    public bool ErsAutoModeEnabled;

    public float ClutchTemp;

    public float ClutchWear;

    /// <summary>
    /// Two one-byte flags sit side by side, and two padding bytes follow before YellowFlagState.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool ClutchOverheated;

    [MarshalAs(UnmanagedType.I1)]
    public bool ClutchSlipping;

    public int YellowFlagState;

    /// <summary>
    /// Three padding bytes follow so that LaunchStage starts on a 4-byte boundary.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool SessionIsPrivate;

    public int LaunchStage;
}

/// <summary>
/// Members are numbered implicitly from 0 to match the raw uint in HighestFlagColour and
/// HighestFlagColours, so Yellow is 6 and Chequered 11. Inserting or reordering members renumbers
/// everything after them.
/// </summary>
public enum AmsFlagColour : uint
{
    None = 0,

    Green,

    Blue,

    WhiteSlowCar,

    WhiteFinalLap,

    Red,

    Yellow,

    DoubleYellow,

    BlackAndWhite,

    BlackOrangeCircle,

    Black,

    Chequered,
}

/// <summary>
/// Numbering is implicit, Exited 0 to FrontEndReplay 7, as read from GameState; keep the members in
/// this order.
/// </summary>
public enum AmsGameState : uint
{
    Exited = 0,

    FrontEnd,

    InGamePlaying,

    InGamePaused,

    InGameInMenuTimeTicking,

    InGameRestarting,

    InGameReplay,

    FrontEndReplay
}

/// <summary>
/// Dnf is 6. Casting RaceState or a RaceStates entry gives a name only for 0 to 6; other values
/// stay unnamed numbers.
/// </summary>
public enum AmsRaceState : uint
{
    Invalid = 0,

    NotStarted,

    Racing,

    Finished,

    Disqualified,

    Retired,

    Dnf
}

/// <summary>
/// Race is 5 here, not the 10 that SessionField compares against for the broadcasting feed.
/// </summary>
public enum AmsSessionState : uint
{
    Invalid = 0,

    Practice,

    Test,

    Qualify,

    FormationLap,

    Race,

    TimeAttack
}
