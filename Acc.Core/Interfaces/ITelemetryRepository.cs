using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acc.Core.Models;

namespace Acc.Core.Interfaces
{
    /// <summary>
    /// Stores sessions, laps and telemetry samples and answers per-track and per-car statistics
    /// queries. Each optional gameSource defaults to null, which the query documentation describes
    /// as no filtering by game.
    /// </summary>
    public interface ITelemetryRepository
    {
        /// <summary>
        /// The returned id is the key for EndSessionAsync, GetLapsForSessionAsync,
        /// UpdateSessionTrackAndCarAsync and DeleteSessionAsync.
        /// </summary>
        Task<Guid> StartSessionAsync(Session session);
        /// <summary>
        /// The end time is UTC, matching the sinceUtc parameters of the statistics queries.
        /// </summary>
        Task EndSessionAsync(Guid sessionId, DateTime endedAtUtc);
        /// <summary>
        /// Samples are handed over together with their lap, and GetSamplesForLapAsync reads them
        /// back by that lap's id.
        /// </summary>
        Task SaveLapAsync(Lap lap, IReadOnlyList<TelemetrySample> samples);
        /// <summary>
        /// Session lap counts are also available for all sessions at once through
        /// GetLapCountsBySessionAsync.
        /// </summary>
        Task<IReadOnlyList<Lap>> GetLapsForSessionAsync(Guid sessionId);
        /// <summary>
        /// Lap ids here are the same ones used by the reference, validity and lap-time update
        /// methods.
        /// </summary>
        Task DeleteLapAsync(Guid lapId);
        /// <summary>
        /// Takes an id returned by StartSessionAsync.
        /// </summary>
        Task DeleteSessionAsync(Guid sessionId);

        /// <summary>
        /// Lap times elsewhere in this interface are whole milliseconds, as UpdateLapTimeAsync
        /// takes an int.
        /// </summary>
        Task<IReadOnlyList<TelemetrySample>> GetSamplesForLapAsync(Guid lapId);

        /// <summary>
        /// Returns the most recently created session, or null if no sessions exist yet.
        /// </summary>
        Task<Session?> GetLastSessionAsync();

        /// <summary>
        /// Updates the session's track and car.
        /// </summary>
        Task UpdateSessionTrackAndCarAsync(Guid sessionId, string trackName, string carModel);

        /// <summary>
        /// Returns all sessions in the repository.
        /// </summary>
        Task<IReadOnlyList<Session>> GetAllSessionsAsync();

        /// <summary>
        /// Returns the valid laps for the given track and car combination.
        /// When a game source is provided, filters to laps from that game only.
        /// </summary>
        Task<IReadOnlyList<Lap>> GetValidLapsForTrackAndCarAsync(
            string trackName,
            string carModel,
            GameKind? gameSource = null);

        /// <summary>
        /// Returns all laps, valid and invalid, for the given track and car combination.
        /// When a game source is provided, filters to laps from that game only.
        /// </summary>
        Task<IReadOnlyList<Lap>> GetAllLapsForTrackAndCarAsync(
            string trackName,
            string carModel,
            GameKind? gameSource = null);

        /// <summary>
        /// Returns the valid laps for the given track across all cars.
        /// When a game source is provided, filters to laps from that game only.
        /// </summary>
        Task<IReadOnlyList<Lap>> GetValidLapsForTrackAsync(
            string trackName,
            GameKind? gameSource = null);

        /// <summary>
        /// Marks (or unmarks) a lap as the reference lap.
        /// </summary>
        Task SetLapReferenceAsync(Guid lapId, bool isReference, string label);

        /// <summary>
        /// Persists a corrected validity flag for a stored lap.
        /// </summary>
        Task UpdateLapValidityAsync(Guid lapId, bool isValid);

        /// <summary>
        /// Persists a corrected lap time for a stored lap.
        /// </summary>
        Task UpdateLapTimeAsync(Guid lapId, int lapTimeMs);

        /// <summary>
        /// Returns the reference laps for the given track and car combination.
        /// </summary>
        Task<IReadOnlyList<Lap>> GetReferenceLapsAsync(
            string trackName,
            string carModel,
            GameKind? gameSource = null);

        /// <summary>
        /// Counts laps grouped by track name.
        /// </summary>
        Task<IReadOnlyList<TrackLapCount>> GetLapCountsByTrackAsync();

        /// <summary>
        /// Counts laps grouped by track name, starting from the specified date.
        /// </summary>
        Task<IReadOnlyList<TrackLapCount>> GetLapCountsByTrackSinceAsync(
            DateTime sinceUtc);

        /// <summary>
        /// Counts laps grouped by session ID.
        /// </summary>
        Task<IReadOnlyDictionary<Guid, int>> GetLapCountsBySessionAsync();

        /// <summary>
        /// Counts laps grouped by car model.
        /// </summary>
        Task<IReadOnlyList<CarLapCount>> GetLapCountsByCarAsync();

        /// <summary>
        /// Counts laps grouped by day, starting from the specified date.
        /// </summary>
        Task<IReadOnlyList<DailyLapCount>> GetLapCountsByDayAsync(
            DateTime sinceUtc);

        /// <summary>
        /// Returns lap times grouped by track name.
        /// </summary>
        Task<IReadOnlyList<TrackLapTime>> GetLapTimeByTrackAsync();

        /// <summary>
        /// Returns lap times grouped by track name, starting from the specified date.
        /// </summary>
        Task<IReadOnlyList<TrackLapTime>> GetLapTimeByTrackSinceAsync(
            DateTime sinceUtc);

        /// <summary>
        /// Returns lap times grouped by car model.
        /// </summary>
        Task<IReadOnlyList<CarLapTime>> GetLapTimeByCarAsync();

        /// <summary>
        /// Returns the best lap time per session at the given track.
        /// Optionally filtered by game source.
        /// </summary>
        Task<IReadOnlyList<SessionBestLapPoint>> GetBestLapTimePerSessionForTrackAsync(
            string trackName,
            GameKind? gameSource = null);
    }
}
