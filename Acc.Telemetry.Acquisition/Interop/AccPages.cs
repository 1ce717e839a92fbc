/*
 * Gives the ACC pages sequential, 4-byte-packed layouts that SharedMemoryPage.Read copies from the
 * start of each page, so a field's offset is the total size of the fields before it plus any
 * padding. Inline arrays (ByValArray) and UTF-16 strings (ByValTStr with CharSet.Unicode) sit
 * inside the struct, not behind pointers. The three structs are the type arguments of
 * AccMemoryMappedReader. TelemetrySampleMapper.ToSample turns one physics page and one graphics
 * page into a sample.
 */
using System.Runtime.InteropServices;

namespace Acc.Telemetry.Acquisition.Interop;

// ACC's shared-memory pages (Local\acpmf_physics, Local\acpmf_graphics, Local\acpmf_static), which
// AC Rally publishes too. Field order and types follow the game's layout, so every offset matches
// it; each page stops after the last field this code reads, and the game's page runs on past it.

[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct SPageFilePhysics
{
    /// <summary>
    /// Every physics field is 4 bytes wide: an int, a float, or floats in an inline array. So Pack
    /// = 4 adds no padding: the eight scalars fill bytes 0 to 31, Velocity fills 32 to 43, and AccG
    /// begins at byte 44.
    /// </summary>
    public int PacketId;
    public float Gas;
    public float Brake;
    public float Fuel;
    public int Gear;
    public int Rpm;
    public float SteerAngle;
    public float SpeedKmh;
    /// <summary>
    /// When a page is marshalled, each ByValArray field comes back as an array of exactly SizeConst
    /// elements. Only a struct built with default leaves it null, which is why the mapper checks
    /// for null.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] Velocity;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] AccG;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelSlip;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelLoad;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelsPressure;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelAngularSpeed;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreWear;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreDirtyLevel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreCoreTemperature;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] CamberRad;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionTravel;
    public float Drs;
    public float Tc;
    public float Heading;
    public float Pitch;
    public float Roll;
    public float CgHeight;
    /// <summary>Front, rear, left, right, centre.</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public float[] CarDamage;
    public int NumberOfTyresOut;
    public int PitLimiterOn;
    public float Abs;
    public float KersCharge;
    public float KersInput;
    public int AutoShifterOn;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public float[] RideHeight;
    public float TurboBoost;
    public float Ballast;
    public float AirDensity;
    public float AirTemp;
    public float RoadTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalAngularVel;
    public float FinalFf;
    public float PerformanceMeter;
    public int EngineBrake;
    public int ErsRecoveryLevel;
    public int ErsPowerLevel;
    public int ErsHeatCharging;
    public int ErsIsCharging;
    public float KersCurrentKj;
    public int DrsAvailable;
    public int DrsEnabled;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakeTemp;
    public float Clutch;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempI;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempM;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTempO;
    public int IsAiControlled;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactPoint;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactNormal;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)] public float[] TyreContactHeading;
    /// <summary>Front share, 0 to 1.</summary>
    public float BrakeBias;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] LocalVelocity;
    public int P2PActivations;
    public int P2PStatus;
    public int CurrentMaxRpm;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Mz;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Fx;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] Fy;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SlipRatio;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SlipAngle;
    public int TcInAction;
    public int AbsInAction;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionDamage;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreTemp;
    public float WaterTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakePressure;
    public int FrontBrakeCompound;
    public int RearBrakeCompound;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] PadLife;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] DiscLife;
    public int IgnitionOn;
    public int StarterEngineOn;
    public int IsEngineRunning;
}

/// <summary>
/// CharSet.Unicode makes each ByValTStr field SizeConst UTF-16 units long, so CurrentTime takes 30
/// bytes and the four 15-unit strings in a row take 120. A read stops at the first null character.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct SPageFileGraphics
{
    public int PacketId;
    public AcStatus Status;
    public AcSessionType Session;
    /// <summary>"MM:SS.mmm".</summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string CurrentTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string LastTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string BestTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string Split;
    public int CompletedLaps;
    public int Position;
    /// <summary>
    /// The mapper reads these integer times (ICurrentTime, ILastTime) and never parses the strings
    /// above.
    /// </summary>
    public int ICurrentTime;
    public int ILastTime;
    public int IBestTime;
    public float SessionTimeLeft;
    public float DistanceTraveled;
    public int IsInPit;
    public int CurrentSectorIndex;
    public int LastSectorTime;
    public int NumberOfLaps;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TyreCompound;
    public float ReplayTimeMultiplier;
    public float NormalizedCarPosition;
    public int ActiveCars;
    /// <summary>carCoordinates[60][3] flattened: slot i is at i*3 to i*3+2.</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 180)] public float[] CarCoordinatesRaw;
    /// <summary>carID[60]: the car id in each coordinate slot.</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)] public int[] CarIdsBySlot;
    /// <summary>
    /// Example: with PlayerCarId 7 held in CarIdsBySlot[2], the player's x, y and z are
    /// CarCoordinatesRaw[6], [7] and [8].
    /// </summary>
    public int PlayerCarId;
    public float PenaltyTime;
    /// <summary>
    /// Enum fields are marshalled as their underlying integer, so a value the enum does not name
    /// still reads back unchanged. The mapper passes Flag and Penalty on as plain ints.
    /// </summary>
    public AcFlagType Flag;
    public AcPenaltyType Penalty;
    public int IdealLineOn;
    public int IsInPitLane;
    public float SurfaceGrip;
    public int MandatoryPitDone;
    public float WindSpeed;
    public float WindDirection;
    public int IsSetupMenuVisible;
    public int MainDisplayIndex;
    public int SecondaryDisplayIndex;
    public int Tc;
    public int TcCut;
    /// <summary>
    /// The mapper adds one to this when it builds a sample, so a page value of 0 becomes engine map
    /// 1 there.
    /// </summary>
    public int EngineMap;
    public int Abs;
    public float FuelXLap;
    public int RainLights;
    public int FlashingLights;
    public int LightsStage;
    public float ExhaustTemperature;
    public int WiperLv;
    public int DriverStintTotalTimeLeft;
    public int DriverStintTimeLeft;
    public int RainTyres;
    public int SessionIndex;
    public float UsedFuel;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string DeltaLapTime;
    public int IDeltaLapTime;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string EstimatedLapTime;
    public int IEstimatedLapTime;
    public int IsDeltaPositive;
    public int ISplit;
    /// <summary>
    /// The mapper counts any nonzero value as a valid lap.
    /// </summary>
    public int IsValidLap;
    public float FuelEstimatedLaps;
}

/// <summary>
/// Strings here are 33 UTF-16 units (66 bytes), which can leave a field off the 4-byte grid.
/// PlayerNick runs from byte 332 to 397, so two padding bytes put SectorCount at 400.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct SPageFileStatic
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string SmVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)] public string AcVersion;
    public int NumberOfSessions;
    public int NumCars;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string CarModel;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string Track;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerSurname;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string PlayerNick;
    public int SectorCount;
    public float MaxTorque;
    public float MaxPower;
    public int MaxRpm;
    public float MaxFuel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] SuspensionMaxTravel;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreRadius;
    public float MaxTurboBoost;
    /// <summary>
    /// Deprecated1 and Deprecated2 each hold 4 bytes in the layout. Dropping them would move every
    /// later field, from PenaltiesEnabled on, 8 bytes too early.
    /// </summary>
    public float Deprecated1;
    public float Deprecated2;
    public int PenaltiesEnabled;
    public float AidFuelRate;
    public float AidTireRate;
    public float AidMechanicalDamage;
    public float AllowTyreBlankets;
    public float AidStability;
    public int AidAutoClutch;
    public int AidAutoBlip;
    public int HasDrs;
    public int HasErs;
    public int HasKers;
    public float KersMaxJ;
    public int EngineBrakeSettingsCount;
    public int ErsPowerControllerCount;
    public float TrackSplineLength;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TrackConfiguration;
    public float ErsMaxJ;
    public int IsTimedRace;
    public int HasExtraLap;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string CarSkin;
    public int ReversedGridPositions;
    public int PitWindowStart;
    public int PitWindowEnd;
    /// <summary>
    /// IsOnline is the last field, so Marshal.SizeOf of this struct ends with it, and so does the
    /// number of bytes Read copies.
    /// </summary>
    public int IsOnline;
}
