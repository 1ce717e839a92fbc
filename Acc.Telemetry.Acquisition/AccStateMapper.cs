/*
 * Converts an Assetto Corsa graphics shared-memory snapshot into the core PlayerContext and
 * TrackFlag values. Both methods are static and stateless, read only the struct they are given,
 * and can be called per frame in any order. Enum values that no case names map to Unknown or None
 * instead of throwing.
 */
using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition;

/// <summary>
/// Maps raw AC graphics state enums to system-agnostic core models.
/// </summary>
public static class AccStateMapper
{
    public static PlayerContext ToPlayerContext(SPageFileGraphics graphics)
    {
        // Status alone decides between menu, replay and driving. Only live and paused states go on
        // to read the pit and session fields.
        switch (graphics.Status)
        {
            case AcStatus.Off:
                return PlayerContext.MainMenu;
            case AcStatus.Replay:
                return PlayerContext.Replay;
            case AcStatus.Live:
            case AcStatus.Pause:
                // The pit test runs before the session switch, so a car in the pit lane during a
                // race maps to InGarage, not OnTrackRace. Either flag being nonzero is enough.
                if (graphics.IsInPitLane != 0 || graphics.IsInPit != 0)
                    return PlayerContext.InGarage;
                // All hotlap-style sessions fold into OnTrackPractice. A session value not listed
                // here yields Unknown.
                return graphics.Session switch
                {
                    AcSessionType.Practice => PlayerContext.OnTrackPractice,
                    AcSessionType.Qualify => PlayerContext.OnTrackQualifying,
                    AcSessionType.Race => PlayerContext.OnTrackRace,
                    AcSessionType.Hotlap or AcSessionType.TimeAttack or
                        AcSessionType.HotStint or AcSessionType.HotLapSuperPole => PlayerContext.OnTrackPractice, // Hotlap modes -> practice context
                    _ => PlayerContext.Unknown,
                };
            default:
                return PlayerContext.Unknown;
        }
    }

    public static TrackFlag ToTrackFlag(SPageFileGraphics graphics)
    {
        // A flag value outside the listed cases maps to None, so it cannot be told apart from
        // having no flag.
        return graphics.Flag switch
        {
            AcFlagType.None => TrackFlag.None,
            AcFlagType.Blue => TrackFlag.Blue,
            AcFlagType.Yellow => TrackFlag.Yellow,
            AcFlagType.Black => TrackFlag.Black,
            AcFlagType.White => TrackFlag.White,
            AcFlagType.Checkered => TrackFlag.Checkered,
            AcFlagType.Penalty => TrackFlag.Penalty,
            AcFlagType.Green => TrackFlag.Green,
            AcFlagType.Orange => TrackFlag.Orange,
            _ => TrackFlag.None,
        };
    }
}
