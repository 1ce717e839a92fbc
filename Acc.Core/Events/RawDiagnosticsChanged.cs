namespace Acc.Core.Events;

/// <summary>
/// Raised when the raw diagnostics text changes. Carries the latest text, or
/// <c>null</c> when there is none.
/// </summary>
public sealed record RawDiagnosticsChanged(string? Diagnostics);
