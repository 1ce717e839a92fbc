using System;
using System.Globalization;
using Acc.Core.Models;
using Acc.Telemetry.Acquisition.Interop;

namespace Acc.Telemetry.Acquisition
{
    /// <summary>
    /// Maps ACR native shared-memory values to our Core domain enums.
    /// </summary>
    public static class AcrStateMapper
    {
        /// <summary>
        /// Maps the ACR graphics page to a PlayerContext: pit box or pit lane first,
        /// then the stage timer decides whether the player is actively running.
        /// </summary>
        public static PlayerContext ToPlayerContext(SPageFileGraphics graphics)
        {
            if (graphics.IsInPit != 0 || graphics.IsInPitLane != 0)
            {
                return PlayerContext.InGarage;
            }

            if (CurrentStageTimeSeconds(graphics) <= 0f)
            {
                return PlayerContext.OnTrackBeforeCrossing;
            }

            return PlayerContext.OnTrackActive;
        }

        /// <summary>Flag values match the ACC shared memory layout.</summary>
        public static TrackFlag ToTrackFlag(SPageFileGraphics graphics) => AccStateMapper.ToTrackFlag(graphics);

        /// <summary>
        /// SPageFileGraphics.CurrentTime is a "MM:SS.mmm" string (e.g. "01:23.456") — returns 0 for a
        /// null/empty/unparseable value so the decision defaults to OnTrackBeforeCrossing rather than
        /// falsely reporting an active stage.
        /// </summary>
        public static float CurrentStageTimeSeconds(SPageFileGraphics graphics)
        {
            var s = graphics.CurrentTime;
            if (string.IsNullOrWhiteSpace(s)) return 0f;
            var parts = s.Split(':');
            if (parts.Length != 2) return 0f;
            if (!float.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)) return 0f;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) return 0f;
            return minutes * 60f + seconds;
        }
    }
}
