/*
 * Loads the session with the latest start time from SQLite and rebuilds it as a Session, or
 * returns null when none is stored.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Acc.Core.Interfaces;
using Acc.Core.Models;
using Dapper;
using Microsoft.Data.Sqlite;

namespace Acc.Telemetry.Storage
{
    public sealed partial class SqliteTelemetryRepository : ITelemetryRepository, IDisposable
    {
        public async Task<Session?> GetLastSessionAsync() {
            const string sql = "SELECT * FROM Sessions ORDER BY StartedAtUtc DESC LIMIT 1;";
            var row = await _connection.QuerySingleOrDefaultAsync(sql);
            // An empty Sessions table gives a null row, so the caller gets null instead of an
            // exception.
            if (row is null) return null;

            // Dates come back as text and are parsed with RoundtripKind to keep their stored kind,
            // while Phase is unboxed as long because SQLite yields integers as Int64.
            return new Session {
                Id = Guid.Parse((string)row.Id),
                TrackName = (string)row.TrackName,
                CarModel = (string)row.CarModel,
                StartedAtUtc = DateTime.Parse((string)row.StartedAtUtc, null, DateTimeStyles.RoundtripKind),
                EndedAtUtc = row.EndedAtUtc is null ? (DateTime?)null : DateTime.Parse((string)row.EndedAtUtc, null, DateTimeStyles.RoundtripKind),
                Phase = (SessionPhase)(long)row.Phase,
                GameSource = ParseGameSource(row.GameSource)
            };
        }
    }
}
