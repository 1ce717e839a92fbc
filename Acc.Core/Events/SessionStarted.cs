/*
 * Sealed event record that carries one Session value, set through its constructor.
 */
using Acc.Core.Models;

namespace Acc.Core.Events;

public sealed record SessionStarted(Session Session);
