/*
 * Saves one lap's telemetry samples as a single binary file named after the lap id, and loads them
 * back. WriteAsync emits a 12-byte header (magic number, format version, sample count), then one
 * fixed-layout record per sample in the newest layout, built by WriteRecordV5 on top of
 * WriteRecordV4. ReadAsync validates the header, picks one ReadRecordVn for the whole file from
 * the stored version, and calls it count times on the same reader. Records carry no field tags or
 * lengths, so the write order and the read order of fields must stay identical.
 */
using Acc.Core.Models;

namespace Acc.Telemetry.Storage;

/// <summary>
/// Backing store for the per-lap telemetry sample files. One file per lap, written once
/// when the lap is saved and read back on demand.
/// Kept as raw binary rather than a SQLite row per sample: there are tens of thousands of
/// samples per lap and nothing needs to query inside that data.
///
/// Always writes <see cref="FormatVersion"/> (current); <see cref="ReadAsync"/> still
/// understands every older version so files saved by an earlier build stay readable.
/// </summary>
public sealed class BinaryTelemetryStore
{
    /// <summary>
    /// First Int32 of every file; ReadAsync rejects a file whose first four bytes don't read back
    /// as this value, before looking at anything else.
    /// </summary>
    private const int MagicNumber = 0x41434C50;
    /// <summary>
    /// Raising this needs a matching writer, a new ReadRecordVn and a new arm in ReadAsync's
    /// switch, where the catch-all arm currently handles version 5; the existing arms must stay so
    /// older files keep mapping to their own layouts.
    /// </summary>
    private const int FormatVersion = 5;

    private readonly string _dataDirectory;

    /// <summary>
    /// The directory and any missing parents are created up front so paths from GetPathForLap can
    /// be opened later; an existing directory is left as it is.
    /// </summary>
    public BinaryTelemetryStore(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
        Directory.CreateDirectory(_dataDirectory);
    }

    /// <summary>
    /// The N format gives 32 hex digits with no hyphens or braces, so each lap id maps to exactly
    /// one fixed-length file name, and saving the same id again targets the same file.
    /// </summary>
    public string GetPathForLap(Guid lapId) =>
        Path.Combine(_dataDirectory, $"{lapId:N}.acclap");

    public async Task WriteAsync(Guid lapId, IReadOnlyList<TelemetrySample> samples)
    {
        var path = GetPathForLap(lapId);
        // FileMode.Create truncates any earlier file for this lap, so a rewrite replaces it rather
        // than appending; FileShare.None keeps readers out until the file is closed.
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // Declared after the stream, so it is disposed first and flushes its buffered bytes into
        // the stream before the stream itself closes.
        await using var writer = new BinaryWriter(stream);

        writer.Write(MagicNumber);
        writer.Write(FormatVersion);
        // The count goes in the header, so the whole list must be known before writing; an empty
        // list gives a 12-byte file that reads back as zero samples.
        writer.Write(samples.Count);

        foreach (var sample in samples)
        {
            // Every record is written in the v5 layout, so rewriting a lap that was loaded from an
            // older file turns it into v5, with the fields that file lacked written at whatever
            // values the samples hold.
            WriteRecordV5(writer, sample);
        }
    }

    public async Task<IReadOnlyList<TelemetrySample>> ReadAsync(Guid lapId)
    {
        var path = GetPathForLap(lapId);
        // FileMode.Open throws if no file exists for this lap; FileShare.Read lets other readers
        // open it at the same time but not a writer.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var reader = new BinaryReader(stream);

        // A file shorter than the 12-byte header makes these reads throw EndOfStreamException, not
        // InvalidDataException.
        var magic = reader.ReadInt32();
        if (magic != MagicNumber)
        {
            throw new InvalidDataException($"'{path}' is not a valid .acclap file (bad magic number).");
        }

        var version = reader.ReadInt32();
        // Accepts 1 through 5 inclusive; for example, a header holding 0 or 6 is rejected here,
        // before any record is read.
        if (version is < 1 or > FormatVersion)
        {
            throw new InvalidDataException($"'{path}' is format version {version}, expected 1-{FormatVersion}.");
        }

        var count = reader.ReadInt32();
        // The stored count presizes the list, so a negative count throws from the List
        // constructor; a file holding fewer records than it claims fails with EndOfStreamException
        // partway through the loop.
        var samples = new List<TelemetrySample>(count);

        for (var i = 0; i < count; i++)
        {
            // The version is fixed for the whole file, so every record goes through the same
            // reader. Record sizes by version are 97, 133, 149, 181 and 217 bytes; for example,
            // 10,000 v5 samples take 12 + 2,170,000 bytes.
            samples.Add(version switch
            {
                1 => ReadRecordV1(reader),
                2 => ReadRecordV2(reader),
                3 => ReadRecordV3(reader),
                4 => ReadRecordV4(reader),
                _ => ReadRecordV5(reader),
            });
        }

        return samples;
    }

    // Format v5 = v4 plus tyre/brake temps and heading — appended at the end of the record
    // so a v3 file (no penalty fields) and v4 file (no temps) still read correctly via the
    // per-version dispatch above.
    private static void WriteRecordV5(BinaryWriter w, TelemetrySample s)
    {
        // The v4 block comes first so a v5 record begins with exactly the bytes ReadRecordV4's
        // field list describes, and ReadRecordV5 reads that same prefix before the nine values
        // that follow.
        WriteRecordV4(w, s);
        w.Write(s.TyreTempFL);
        w.Write(s.TyreTempFR);
        w.Write(s.TyreTempRL);
        w.Write(s.TyreTempRR);
        w.Write(s.BrakeTempFL);
        w.Write(s.BrakeTempFR);
        w.Write(s.BrakeTempRL);
        w.Write(s.BrakeTempRR);
        w.Write(s.Heading);
    }

    // Format v4 = v3 plus the tyres-out count and the raw shared-memory penalty, flag and
    // lap/sector fields — written by WriteRecordV5 above.
    private static void WriteRecordV4(BinaryWriter w, TelemetrySample s)
    {
        // The field order and each property's C# type choose the BinaryWriter overload and so the
        // bytes written; both must match the Read calls one for one, since, for example, a
        // property that became a double would shift every later field by four bytes.
        w.Write(s.TimestampMs);
        w.Write(s.NormalizedCarPosition);
        w.Write(s.DistanceMeters);
        w.Write(s.WorldX);
        w.Write(s.WorldY);
        w.Write(s.WorldZ);
        w.Write(s.SpeedKmh);
        w.Write(s.Rpm);
        w.Write(s.Throttle);
        w.Write(s.Brake);
        w.Write(s.SteerAngle);
        w.Write(s.AccelerationLongitudinal);
        w.Write(s.AccelerationLateral);
        w.Write(s.BrakePressureFrontLeft);
        w.Write(s.BrakePressureFrontRight);
        w.Write(s.BrakePressureRearLeft);
        w.Write(s.BrakePressureRearRight);
        w.Write(s.Gear);
        w.Write(s.AbsLevel);
        w.Write(s.TcLevel);
        w.Write(s.Tc2Level);
        w.Write(s.BrakeBias);
        w.Write(s.EngineMap);
        w.Write(s.IsValidForLap);
        w.Write(s.TyrePressureFL);
        w.Write(s.TyrePressureFR);
        w.Write(s.TyrePressureRL);
        w.Write(s.TyrePressureRR);
        w.Write(s.DamageFront);
        w.Write(s.DamageRear);
        w.Write(s.DamageLeft);
        w.Write(s.DamageRight);
        w.Write(s.DamageChassis);
        w.Write(s.AirTemp);
        w.Write(s.RoadTemp);
        w.Write(s.WindSpeed);
        w.Write(s.WindDirection);
        // Everything above this line is the v3 layout; ReadRecordV4 reads these eight values, each
        // four bytes, after WindDirection.
        w.Write(s.NumberOfTyresOut);
        w.Write(s.RawPenalty);
        w.Write(s.RawPenaltyTime);
        w.Write(s.RawFlag);
        w.Write(s.RawCompletedLaps);
        w.Write(s.RawCurrentSectorIndex);
        w.Write(s.RawCurrentTimeMs);
        w.Write(s.RawLastTimeMs);
    }

    /// <summary>
    /// Version 1 layout, 97 bytes ending at IsValidForLap; the tyre pressure, damage, weather, raw
    /// and temperature properties are not read here and keep whatever TelemetrySample gives them by
    /// default.
    /// </summary>
    private static TelemetrySample ReadRecordV1(BinaryReader r) => new()
    {
        TimestampMs = r.ReadInt64(),
        NormalizedCarPosition = r.ReadSingle(),
        DistanceMeters = r.ReadSingle(),
        WorldX = r.ReadSingle(),
        WorldY = r.ReadSingle(),
        WorldZ = r.ReadSingle(),
        SpeedKmh = r.ReadSingle(),
        Rpm = r.ReadSingle(),
        Throttle = r.ReadSingle(),
        Brake = r.ReadSingle(),
        SteerAngle = r.ReadSingle(),
        AccelerationLongitudinal = r.ReadSingle(),
        AccelerationLateral = r.ReadSingle(),
        BrakePressureFrontLeft = r.ReadSingle(),
        BrakePressureFrontRight = r.ReadSingle(),
        BrakePressureRearLeft = r.ReadSingle(),
        BrakePressureRearRight = r.ReadSingle(),
        Gear = r.ReadInt32(),
        AbsLevel = r.ReadInt32(),
        TcLevel = r.ReadInt32(),
        Tc2Level = r.ReadInt32(),
        BrakeBias = r.ReadInt32(),
        EngineMap = r.ReadInt32(),
        IsValidForLap = r.ReadBoolean(),
    };

    /// <summary>
    /// Version 2 layout: the v1 fields plus four tyre pressures and five damage values, 133 bytes
    /// per record.
    /// </summary>
    private static TelemetrySample ReadRecordV2(BinaryReader r)
    {
        return new TelemetrySample
        {
            TimestampMs = r.ReadInt64(),
            NormalizedCarPosition = r.ReadSingle(),
            DistanceMeters = r.ReadSingle(),
            WorldX = r.ReadSingle(),
            WorldY = r.ReadSingle(),
            WorldZ = r.ReadSingle(),
            SpeedKmh = r.ReadSingle(),
            Rpm = r.ReadSingle(),
            Throttle = r.ReadSingle(),
            Brake = r.ReadSingle(),
            SteerAngle = r.ReadSingle(),
            AccelerationLongitudinal = r.ReadSingle(),
            AccelerationLateral = r.ReadSingle(),
            BrakePressureFrontLeft = r.ReadSingle(),
            BrakePressureFrontRight = r.ReadSingle(),
            BrakePressureRearLeft = r.ReadSingle(),
            BrakePressureRearRight = r.ReadSingle(),
            Gear = r.ReadInt32(),
            AbsLevel = r.ReadInt32(),
            TcLevel = r.ReadInt32(),
            Tc2Level = r.ReadInt32(),
            BrakeBias = r.ReadInt32(),
            EngineMap = r.ReadInt32(),
            IsValidForLap = r.ReadBoolean(),
            TyrePressureFL = r.ReadSingle(),
            TyrePressureFR = r.ReadSingle(),
            TyrePressureRL = r.ReadSingle(),
            TyrePressureRR = r.ReadSingle(),
            DamageFront = r.ReadSingle(),
            DamageRear = r.ReadSingle(),
            DamageLeft = r.ReadSingle(),
            DamageRight = r.ReadSingle(),
            DamageChassis = r.ReadSingle(),
        };
    }

    /// <summary>
    /// Version 3 layout: the v2 fields plus air temperature, road temperature, wind speed and wind
    /// direction, 149 bytes per record.
    /// </summary>
    private static TelemetrySample ReadRecordV3(BinaryReader r)
    {
        return new TelemetrySample
        {
            TimestampMs = r.ReadInt64(),
            NormalizedCarPosition = r.ReadSingle(),
            DistanceMeters = r.ReadSingle(),
            WorldX = r.ReadSingle(),
            WorldY = r.ReadSingle(),
            WorldZ = r.ReadSingle(),
            SpeedKmh = r.ReadSingle(),
            Rpm = r.ReadSingle(),
            Throttle = r.ReadSingle(),
            Brake = r.ReadSingle(),
            SteerAngle = r.ReadSingle(),
            AccelerationLongitudinal = r.ReadSingle(),
            AccelerationLateral = r.ReadSingle(),
            BrakePressureFrontLeft = r.ReadSingle(),
            BrakePressureFrontRight = r.ReadSingle(),
            BrakePressureRearLeft = r.ReadSingle(),
            BrakePressureRearRight = r.ReadSingle(),
            Gear = r.ReadInt32(),
            AbsLevel = r.ReadInt32(),
            TcLevel = r.ReadInt32(),
            Tc2Level = r.ReadInt32(),
            BrakeBias = r.ReadInt32(),
            EngineMap = r.ReadInt32(),
            IsValidForLap = r.ReadBoolean(),
            TyrePressureFL = r.ReadSingle(),
            TyrePressureFR = r.ReadSingle(),
            TyrePressureRL = r.ReadSingle(),
            TyrePressureRR = r.ReadSingle(),
            DamageFront = r.ReadSingle(),
            DamageRear = r.ReadSingle(),
            DamageLeft = r.ReadSingle(),
            DamageRight = r.ReadSingle(),
            DamageChassis = r.ReadSingle(),
            AirTemp = r.ReadSingle(),
            RoadTemp = r.ReadSingle(),
            WindSpeed = r.ReadSingle(),
            WindDirection = r.ReadSingle(),
        };
    }

    // Format v4: read by ReadAsync's per-version dispatch above; fields added after the v3
    // block so a v3 file (which stops at WindDirection) still reads cleanly.
    private static TelemetrySample ReadRecordV4(BinaryReader r)
    {
        // Object initializer members run in written order, so these Read calls consume the file
        // top to bottom; moving a line here misreads every field after it.
        return new TelemetrySample
        {
            TimestampMs = r.ReadInt64(),
            NormalizedCarPosition = r.ReadSingle(),
            DistanceMeters = r.ReadSingle(),
            WorldX = r.ReadSingle(),
            WorldY = r.ReadSingle(),
            WorldZ = r.ReadSingle(),
            SpeedKmh = r.ReadSingle(),
            Rpm = r.ReadSingle(),
            Throttle = r.ReadSingle(),
            Brake = r.ReadSingle(),
            SteerAngle = r.ReadSingle(),
            AccelerationLongitudinal = r.ReadSingle(),
            AccelerationLateral = r.ReadSingle(),
            BrakePressureFrontLeft = r.ReadSingle(),
            BrakePressureFrontRight = r.ReadSingle(),
            BrakePressureRearLeft = r.ReadSingle(),
            BrakePressureRearRight = r.ReadSingle(),
            Gear = r.ReadInt32(),
            AbsLevel = r.ReadInt32(),
            TcLevel = r.ReadInt32(),
            Tc2Level = r.ReadInt32(),
            BrakeBias = r.ReadInt32(),
            EngineMap = r.ReadInt32(),
            IsValidForLap = r.ReadBoolean(),
            TyrePressureFL = r.ReadSingle(),
            TyrePressureFR = r.ReadSingle(),
            TyrePressureRL = r.ReadSingle(),
            TyrePressureRR = r.ReadSingle(),
            DamageFront = r.ReadSingle(),
            DamageRear = r.ReadSingle(),
            DamageLeft = r.ReadSingle(),
            DamageRight = r.ReadSingle(),
            DamageChassis = r.ReadSingle(),
            AirTemp = r.ReadSingle(),
            RoadTemp = r.ReadSingle(),
            WindSpeed = r.ReadSingle(),
            WindDirection = r.ReadSingle(),
            NumberOfTyresOut = r.ReadInt32(),
            RawPenalty = r.ReadInt32(),
            RawPenaltyTime = r.ReadSingle(),
            RawFlag = r.ReadInt32(),
            RawCompletedLaps = r.ReadInt32(),
            RawCurrentSectorIndex = r.ReadInt32(),
            RawCurrentTimeMs = r.ReadInt32(),
            RawLastTimeMs = r.ReadInt32(),
        };
    }

    // Format v5: the full v4 record followed by the tyre/brake temp and heading block.
    private static TelemetrySample ReadRecordV5(BinaryReader r)
    {
        // Repeats the whole v4 field list rather than calling ReadRecordV4, so any change to the
        // v4 part of the layout must be made in both readers; 217 bytes per record.
        return new TelemetrySample
        {
            TimestampMs = r.ReadInt64(),
            NormalizedCarPosition = r.ReadSingle(),
            DistanceMeters = r.ReadSingle(),
            WorldX = r.ReadSingle(),
            WorldY = r.ReadSingle(),
            WorldZ = r.ReadSingle(),
            SpeedKmh = r.ReadSingle(),
            Rpm = r.ReadSingle(),
            Throttle = r.ReadSingle(),
            Brake = r.ReadSingle(),
            SteerAngle = r.ReadSingle(),
            AccelerationLongitudinal = r.ReadSingle(),
            AccelerationLateral = r.ReadSingle(),
            BrakePressureFrontLeft = r.ReadSingle(),
            BrakePressureFrontRight = r.ReadSingle(),
            BrakePressureRearLeft = r.ReadSingle(),
            BrakePressureRearRight = r.ReadSingle(),
            Gear = r.ReadInt32(),
            AbsLevel = r.ReadInt32(),
            TcLevel = r.ReadInt32(),
            Tc2Level = r.ReadInt32(),
            BrakeBias = r.ReadInt32(),
            EngineMap = r.ReadInt32(),
            IsValidForLap = r.ReadBoolean(),
            TyrePressureFL = r.ReadSingle(),
            TyrePressureFR = r.ReadSingle(),
            TyrePressureRL = r.ReadSingle(),
            TyrePressureRR = r.ReadSingle(),
            DamageFront = r.ReadSingle(),
            DamageRear = r.ReadSingle(),
            DamageLeft = r.ReadSingle(),
            DamageRight = r.ReadSingle(),
            DamageChassis = r.ReadSingle(),
            AirTemp = r.ReadSingle(),
            RoadTemp = r.ReadSingle(),
            WindSpeed = r.ReadSingle(),
            WindDirection = r.ReadSingle(),
            NumberOfTyresOut = r.ReadInt32(),
            RawPenalty = r.ReadInt32(),
            RawPenaltyTime = r.ReadSingle(),
            RawFlag = r.ReadInt32(),
            RawCompletedLaps = r.ReadInt32(),
            RawCurrentSectorIndex = r.ReadInt32(),
            RawCurrentTimeMs = r.ReadInt32(),
            RawLastTimeMs = r.ReadInt32(),
            TyreTempFL = r.ReadSingle(),
            TyreTempFR = r.ReadSingle(),
            TyreTempRL = r.ReadSingle(),
            TyreTempRR = r.ReadSingle(),
            BrakeTempFL = r.ReadSingle(),
            BrakeTempFR = r.ReadSingle(),
            BrakeTempRL = r.ReadSingle(),
            BrakeTempRR = r.ReadSingle(),
            Heading = r.ReadSingle(),
        };
    }
}
