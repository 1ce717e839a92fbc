/*
 * Models a track corridor: points with an X/Z center, radius and normalized position, plus the
 * reference lap count.
 */
using System.Collections.Generic;

namespace Acc.Core.Models;

public sealed record TrackCorridor(
    string TrackName,
    int ReferenceLapCount,
    IReadOnlyList<TrackCorridorPoint> Points
);

public sealed record TrackCorridorPoint(
    float NormalizedPosition,
    float CenterX,
    float CenterZ,
    float RadiusMeters
);
