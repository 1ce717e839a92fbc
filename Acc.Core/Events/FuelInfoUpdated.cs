using Acc.Core.Models;

namespace Acc.Core.Events;

/// <summary>
/// Raised when the fuel information is updated.
/// </summary>
public sealed record FuelInfoUpdated(FuelInfo Info);
