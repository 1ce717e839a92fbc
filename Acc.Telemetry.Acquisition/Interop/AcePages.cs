/*
 * Gives the AC EVO pages sequential, 4-byte-packed layouts that SharedMemoryPage.Read copies from
 * the start of each page for AceMemoryMappedReader. Unlike the ACC pages, Status, Flag and Session
 * are plain ints, and the layouts contain one-byte bools and 8-byte ulongs. The four per-wheel
 * SMEvoTyre values are nested structs laid inline.
 */
using System.Runtime.InteropServices;

namespace Acc.Telemetry.Acquisition.Interop;

// AC EVO's shared-memory pages (Local\acevo_pmf_physics, Local\acevo_pmf_graphics,
// Local\acevo_pmf_static), holding the members that this library reads in one fixed layout.

[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct SMEvoPhysics
{
    public int PacketId;
    public float Gas;
    public float Brake;
    public float Fuel;
    public int Gear;
    public int Rpms;
    public float SteerAngle;
    public float SpeedKmh;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public float[] AccG;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] WheelsPressure;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] TyreCoreTemperature;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public float[] BrakeTemp;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public float[] CarDamage;
    public int NumberOfTyresOut;
    public float Abs;
    public float Tc;
    public float TurboBoost;
    public float BrakeBias;
    public float AirTemp;
    public float RoadTemp;
    public float Heading;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct SMEvoTyre
{
    public float BrakePressure;
}

[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct SMEvoGraphics
{
    public int PacketId;
    /// <summary>An <see cref="AcEvoStatus"/>.</summary>
    public int Status;
    /// <summary>An <see cref="AcEvoFlagType"/>, for the player's car.</summary>
    public int Flag;
    public int GlobalFlag;
    /// <summary>
    /// Each I1 bool takes one byte, so the five flags fill bytes 16 to 20. Three padding bytes then
    /// put TotalLapCount at byte 24.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)] public bool IsInPitBox;
    [MarshalAs(UnmanagedType.I1)] public bool IsInPitLane;
    [MarshalAs(UnmanagedType.I1)] public bool IsValidLap;
    [MarshalAs(UnmanagedType.I1)] public bool AbsActive;
    [MarshalAs(UnmanagedType.I1)] public bool TcActive;
    public int TotalLapCount;
    public float Npos;
    public int CurrentLapTimeMs;
    public int LastLaptimeMs;
    public int BestLaptimeMs;
    public float MaxFuel;
    public float FuelEstimatedLaps;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string CarModel;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string DriverName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string DriverSurname;
    /// <summary>
    /// Each SMEvoTyre is a single float, so the four tyres take 16 bytes in the order LF, RF, LR,
    /// RR.
    /// </summary>
    public SMEvoTyre TyreLf;
    public SMEvoTyre TyreRf;
    public SMEvoTyre TyreLr;
    public SMEvoTyre TyreRr;
    public int ActiveCars;
    public int TotalDrivers;
    public int CurrentPos;
    /// <summary>
    /// Pack = 4 aligns these ulongs on 4 bytes rather than their natural 8.
    /// </summary>
    public ulong PlayerCarIdA;
    public ulong PlayerCarIdB;
    public ulong FocusedCarIdA;
    public ulong FocusedCarIdB;
    /// <summary>(x, y, z) per car slot; an all-zero triple is an unused slot.</summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 180)] public float[] CarCoordinates;
}

[StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
public struct SMEvoStatic
{
    /// <summary>An <see cref="AcEvoSessionType"/>.</summary>
    public int Session;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string SessionName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string Track;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string TrackConfiguration;
    public float TrackLengthM;
    /// <summary>
    /// IsOnline is one byte at offset 208, after TrackLengthM at 204. Marshal.SizeOf rounds the
    /// struct up to 212, so Read copies 212 bytes.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)] public bool IsOnline;
}
