/*
 * Releases the SQLite connection and maps a query row into a Session, parsing text ids and
 * timestamps and converting the stored integer phase to its enum.
 */
using System.Globalization;
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Acc.Telemetry.Storage;

public sealed partial class SqliteTelemetryRepository : ITelemetryRepository, IDisposable
{
    public void Dispose()
    {
        _connection.Dispose();
    }

    private Session MapSession(dynamic row)
    {
        // Phase arrives boxed as a long, so it must be unboxed as long before narrowing to int;
        // RoundtripKind keeps the DateTimeKind that the stored text encodes.
        return new Session
        {
            Id = Guid.Parse((string)row.Id),
            TrackName = (string)row.TrackName,
            CarModel = (string)row.CarModel,
            StartedAtUtc = DateTime.Parse((string)row.StartedAtUtc, null, DateTimeStyles.RoundtripKind),
            EndedAtUtc = row.EndedAtUtc != null ? DateTime.Parse((string)row.EndedAtUtc, null, DateTimeStyles.RoundtripKind) : null,
            Phase = (SessionPhase)(int)(long)row.Phase,
            GameSource = ParseGameSource(row.GameSource)
        };
    }
}
