/*
 * Publish/subscribe contract keyed by event type, with subscriptions returned as IDisposable
 * handles.
 */
using System;

namespace Acc.Core.Interfaces
{
    public interface IEventBus
    {
        void Publish<TEvent>(TEvent evt);
        IDisposable Subscribe<TEvent>(Action<TEvent> handler);
    }
}
