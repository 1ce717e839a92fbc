/*
 * One session whose properties are all init-only except Phase, which stays reassignable and starts
 * as InProgress.
 */
namespace Acc.Core.Models;

public sealed class Session
{
    public required Guid Id { get; init; }
    public required string TrackName { get; init; }
    public required string CarModel { get; init; }
    public DateTime StartedAtUtc { get; init; }
    public DateTime? EndedAtUtc { get; init; }
    public GameKind GameSource { get; init; }
    public SessionPhase Phase { get; set; } = SessionPhase.InProgress;
}
