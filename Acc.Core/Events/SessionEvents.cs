/*
 * Immutable event records: one holds an ended session's Guid, the other a telemetry sample.
 */
using System;
using Acc.Core.Models;

namespace Acc.Core.Events
{
    public sealed record SessionEnded(Guid SessionId);

    public sealed record LiveTelemetryUpdated(TelemetrySample Sample);
}
