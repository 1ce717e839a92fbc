/*
 * Enumerations for a session's lifecycle and its type, and for where the player currently is, from
 * menus and garage through on-track and replay states.
 */
namespace Acc.Core.Models
{
    public enum SessionPhase
    {
        NotStarted,
        InProgress,
        Ended
    }

    public enum SessionPhaseType
    {
        Practice,
        Qualifying,
        Race
    }

    public enum PlayerContext
    {
        Unknown,
        MainMenu,
        InGarage,
        OnTrackPractice,
        OnTrackQualifying,
        OnTrackRace,
        Replay,
        OnTrackBeforeCrossing,
        OnTrackActive
    }
}
