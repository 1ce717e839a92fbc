/*
 * One recorded lap as an init-only object; the compiler rejects any initializer that omits Id,
 * SessionId, TrackName or CarModel.
 */
namespace Acc.Core.Models;

public sealed class Lap
{
    public required Guid Id { get; init; }
    public required Guid SessionId { get; init; }
    /// <summary>
    /// Falls back to 1 when the initializer leaves it out.
    /// </summary>
    public int PhaseNumber { get; init; } = 1;
    public int LapNumber { get; init; }
    public TimeSpan LapTime { get; init; }
    public bool IsValid { get; init; }
    public bool IsPersonalBestCandidate { get; init; }
    public bool IsReference { get; init; }
    public string? ReferenceLabel { get; init; }
    public required string TrackName { get; init; }
    public required string CarModel { get; init; }
    public DateTime RecordedAtUtc { get; init; }
    /// <summary>
    /// Starts as an all-zero CarSetup, so a lap built without one still has a setup.
    /// </summary>
    public CarSetup Setup { get; init; } = new();
    public SessionPhaseType PhaseType { get; init; }
    public bool IsOnline { get; init; }
    public GameKind GameSource { get; init; }
}
