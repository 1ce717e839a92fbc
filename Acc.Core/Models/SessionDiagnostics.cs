/*
 * Groups a session's track and car names with per-lap diagnostics and optional pending pipeline
 * markers, null by default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Acc.Core.Models;

public sealed record SessionDiagnostics(
    string Track,
    string Car,
    List<CompletedLapDiagnostics> Laps,
    List<PipelineMarkerEvent>? PendingPipelineMarkers = null
);
