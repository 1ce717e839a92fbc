using Acc.Core.Models;

namespace Acc.Core.Interfaces
{
    /// <summary>
    /// Reads live values from one running racing game, identified by Game. Check the process state
    /// before reading samples.
    /// </summary>
    public interface ITelemetrySource
    {
        GameKind Game { get; }

        /// <summary>
        /// Whether the supported game executable is running.
        /// </summary>
        ProcessState GetProcessState();

        /// <summary>
        /// If the supported game executable is running.
        /// </summary>
        bool IsGameProcessAlive();

        /// <summary>
        /// Unknown is the default value and covers contexts that fit no other member.
        /// </summary>
        PlayerContext GetPlayerContext();

        TelemetrySample ReadCurrentSample();

        /// <summary>
        /// Returns the current lap number, or null when the value is unavailable.
        /// </summary>
        int? GetCurrentLapNumber();

        LapMetadata GetLapMetadata();

        TrackFlag GetCurrentFlag();

        FuelInfo GetFuelInfo();

        /// <summary>
        /// Best-effort raw dump of game fields for diagnostics.
        /// </summary>
        string GetRawDiagnostics();

        /// <summary>
        /// Best-effort first/last name of the player, or null when unavailable.
        /// </summary>
        (string First, string Last)? GetPlayerName();
    }
}
