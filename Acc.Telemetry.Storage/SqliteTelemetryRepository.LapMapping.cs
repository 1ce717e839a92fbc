/*
 * Rebuilds a Lap domain object, including its nested CarSetup, from one untyped row returned by a
 * Dapper query against the SQLite lap table. Integer columns come back boxed as long, so they are
 * unboxed as long before narrowing to int or an enum, and flag columns are read as 0/1 integers.
 */
using System.Globalization;
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Acc.Telemetry.Storage;

public sealed partial class SqliteTelemetryRepository : ITelemetryRepository, IDisposable
{
    /// <summary>
    /// Expects setup columns flattened with a "Setup_" prefix. Any nonzero flag counts as true.
    /// LapTimeMs 95432 becomes 1:35.432. RecordedAtUtc is parsed with RoundtripKind, so a trailing
    /// "Z" yields DateTimeKind.Utc. A null in any column unboxed as long throws, while string casts
    /// like ReferenceLabel accept null.
    /// </summary>
    private static Lap MapRowToLap(dynamic row) =>
        new()
        {
            Id             = Guid.Parse((string)row.Id),
            SessionId      = Guid.Parse((string)row.SessionId),
            LapNumber      = (int)(long)row.LapNumber,
            LapTime        = TimeSpan.FromMilliseconds((long)row.LapTimeMs),
            IsValid        = (long)row.IsValid != 0,
            IsPersonalBestCandidate = (long)row.IsPersonalBestCandidate != 0,
            IsReference    = (long)row.IsReference != 0,
            ReferenceLabel = (string)row.ReferenceLabel,
            TrackName      = (string)row.TrackName,
            CarModel       = (string)row.CarModel,
            RecordedAtUtc  = DateTime.Parse((string)row.RecordedAtUtc, null, DateTimeStyles.RoundtripKind),
            PhaseType      = (SessionPhaseType)(int)(long)row.PhaseType,
            PhaseNumber    = (int)(long)row.PhaseNumber,
            IsOnline       = (long)row.IsOnline != 0,
            GameSource     = ParseGameSource(row.GameSource),
            Setup          = new CarSetup
            {
                Abs              = (int)(long)row.Setup_Abs,
                TractionControl  = (int)(long)row.Setup_Tc,
                TractionControl2 = (int)(long)row.Setup_Tc2,
                EngineMap        = (int)(long)row.Setup_EngineMap,
                BrakeBias        = (int)(long)row.Setup_BrakeBias,
                TurboBoost       = (int)(long)row.Setup_TurboBoost,
                TyrePressureFL   = ToFloat(row.Setup_TyrePressureFL),
                TyrePressureFR   = ToFloat(row.Setup_TyrePressureFR),
                TyrePressureRL   = ToFloat(row.Setup_TyrePressureRL),
                TyrePressureRR   = ToFloat(row.Setup_TyrePressureRR),
                WingFront        = (int)(long)row.Setup_WingFront,
                WingRear         = (int)(long)row.Setup_WingRear,
                MguKDelivery     = (int)(long)row.Setup_MguKDelivery,
                MguKRecovery     = (int)(long)row.Setup_MguKRecovery,
            },
        };
}
