/*
 * Contract for a component that tracks the player's car and answers lap-validity and lap-time
 * queries by lap number. Callers supply the player name, the current lap and the normalized track
 * position, and the nullable results allow for laps that have no answer.
 */
using System.Collections.Generic;
using Acc.Core.Models;

namespace Acc.Core.Interfaces
{
    public interface IBroadcastingValiditySource
    {
        bool IsConnected { get; }

        void SetPlayerName(string firstName, string lastName);

        void SetCurrentLapNumber(int? lapNumber);

        string StartupError { get; }

        int? CarIndexResolvedAtLapNumber { get; }

        void ResetCarResolution();

        void SetLiveNormalizedPosition(float normalizedPosition);

        string CarResolutionMethod { get; }

        IReadOnlyList<BroadcastingUpdateEvent> PeekRecentUpdates();

        bool? TryGetLastLapInvalidForLapNumber(int lapNumber);

        string GetDiagnostics();

        BroadcastingLapCheckSnapshot GetLapCheckSnapshot(int requestedLapNumber);

        bool? TryGetExactLapVerdict(int lapNumber);

        int? TryGetExactLapTimeMs(int lapNumber);
    }
}
