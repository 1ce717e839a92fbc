/*
 * Converts Assetto Corsa EVO graphics and static pages into the same core PlayerContext and
 * TrackFlag values. Status and flag arrive as raw numbers and are cast to the EVO enums. The
 * session type is taken from the static page rather than the graphics page. Unnamed values fall
 * back to Unknown or None.
 */
using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Maps raw Assetto Corsa EVO graphics/static state enums to system-agnostic
/// core models.
/// </summary>
public static class AceStateMapper
{
    public static PlayerContext ToPlayerContext(SMEvoGraphics graphics, SMEvoStatic staticData)
    {
        // The cast does not validate. A number with no matching AcEvoStatus member reaches the
        // default case and returns Unknown.
        var status = (AcEvoStatus)graphics.Status;
        switch (status)
        {
            case AcEvoStatus.Off:
                return PlayerContext.MainMenu;
            case AcEvoStatus.Replay:
                return PlayerContext.Replay;
            case AcEvoStatus.Live:
            case AcEvoStatus.Pause:
                // Being in either the pit box or the pit lane wins over the session type, so pit
                // time during a race reports InGarage.
                if (graphics.IsInPitBox || graphics.IsInPitLane)
                    return PlayerContext.InGarage;

                // Only practice, qualify and race are named. Any other session value yields
                // Unknown rather than a practice context.
                return ((AcEvoSessionType)staticData.Session) switch
                {
                    AcEvoSessionType.Practice => PlayerContext.OnTrackPractice,
                    AcEvoSessionType.Qualify => PlayerContext.OnTrackQualifying,
                    AcEvoSessionType.Race => PlayerContext.OnTrackRace,
                    _ => PlayerContext.Unknown,
                };
            default:
                return PlayerContext.Unknown;
        }
    }

    public static TrackFlag ToTrackFlag(SMEvoGraphics graphics)
    {
        // The raw flag number is cast before matching. Unknown values fall to None.
        return (AcEvoFlagType)graphics.Flag switch
        {
            AcEvoFlagType.None => TrackFlag.None,
            AcEvoFlagType.Blue => TrackFlag.Blue,
            AcEvoFlagType.Yellow => TrackFlag.Yellow,
            AcEvoFlagType.Black => TrackFlag.Black,
            AcEvoFlagType.White => TrackFlag.White,
            AcEvoFlagType.Checkered => TrackFlag.Checkered,
            AcEvoFlagType.Penalty => TrackFlag.Penalty,
            AcEvoFlagType.Green => TrackFlag.Green,
            AcEvoFlagType.Orange => TrackFlag.Orange,
            _ => TrackFlag.None,
        };
    }
}
