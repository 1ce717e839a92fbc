/*
 * Converts values from a raw AMS2 shared memory snapshot into Acc.Core enums. Game state, pit mode
 * and session state together give a PlayerContext, and the highest flag colour gives a TrackFlag.
 * Both methods only read fields of the struct passed in, and raw values they don't recognise map
 * to Unknown or None.
 */
using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Maps the raw AMS2 shared memory values into the game-agnostic Acc.Core enums.
/// Used by <see cref="AmsTelemetrySource"/> — everything AMS-specific is confined in here.
/// Extracted to a static class so the mapping can be unit-tested in isolation without a running game.
/// </summary>
public static class AmsStateMapper
{
    /// <summary>
    /// Game state is checked first, and only the in-game states go on to look at pit mode and
    /// session. Replay is reported only for an in-game replay, while a front-end replay counts as
    /// the main menu.
    /// </summary>
    public static PlayerContext ToPlayerContext(AmsSharedMemory data)
    {
        switch ((AmsGameState)data.GameState)
        {
            case AmsGameState.Exited:
            case AmsGameState.FrontEnd:
            case AmsGameState.FrontEndReplay:
                return PlayerContext.MainMenu;
            case AmsGameState.InGameReplay:
                return PlayerContext.Replay;
            case AmsGameState.InGamePlaying:
            case AmsGameState.InGamePaused:
            case AmsGameState.InGameInMenuTimeTicking:
            case AmsGameState.InGameRestarting:
                // Pit modes 2 and 4 take precedence over the session type, so a car in those modes
                // reports InGarage even during a race.
                if (data.PitMode == 2u || data.PitMode == 4u)
                    return PlayerContext.InGarage;

                // An in-game state with an unrecognised session type gives Unknown rather than an
                // on-track context.
                return (AmsSessionState)data.SessionState switch
                {
                    AmsSessionState.Practice or AmsSessionState.Test or AmsSessionState.TimeAttack =>
                        PlayerContext.OnTrackPractice,
                    AmsSessionState.Qualify => PlayerContext.OnTrackQualifying,
                    AmsSessionState.Race or AmsSessionState.FormationLap => PlayerContext.OnTrackRace,
                    _ => PlayerContext.Unknown,
                };
            default:
                return PlayerContext.Unknown;
        }
    }

    /// <summary>
    /// Several raw colours collapse into one flag: both whites become White, both yellows become
    /// Yellow, and BlackAndWhite and Black both become Black.
    /// </summary>
    public static TrackFlag ToTrackFlag(AmsSharedMemory data) =>
        (AmsFlagColour)data.HighestFlagColour switch
        {
            AmsFlagColour.None => TrackFlag.None,
            AmsFlagColour.Green => TrackFlag.Green,
            AmsFlagColour.Blue => TrackFlag.Blue,
            AmsFlagColour.WhiteSlowCar or AmsFlagColour.WhiteFinalLap => TrackFlag.White,
            AmsFlagColour.Red => TrackFlag.Red,
            AmsFlagColour.Yellow or AmsFlagColour.DoubleYellow => TrackFlag.Yellow,
            AmsFlagColour.BlackAndWhite => TrackFlag.Black,
            AmsFlagColour.BlackOrangeCircle => TrackFlag.Orange,
            AmsFlagColour.Black => TrackFlag.Black,
            AmsFlagColour.Chequered => TrackFlag.Checkered,
            _ => TrackFlag.None,
        };
}
