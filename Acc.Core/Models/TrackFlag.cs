/*
 * Flag state that a telemetry source's current-flag query reports.
 */
namespace Acc.Core.Models
{
    public enum TrackFlag
    {
        None,
        Blue,
        Yellow,
        Black,
        White,
        Checkered,
        Penalty,
        Green,
        Orange,
        Red
    }
}
