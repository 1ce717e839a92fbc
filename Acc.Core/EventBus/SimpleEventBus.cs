/*
 * Delivers each published event synchronously, in subscription order, to the handlers registered
 * under its exact static type TEvent. Per-type handler lists sit in a concurrent dictionary, and
 * every read or write of a list takes the same lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Acc.Core.Interfaces;

namespace Acc.Core.EventBus
{
    public sealed class SimpleEventBus : IEventBus
    {
        private readonly ConcurrentDictionary<Type, List<Delegate>> _handlers = new();
        private readonly object _lock = new();

        public void Publish<TEvent>(TEvent evt)
        {
            if (!_handlers.TryGetValue(typeof(TEvent), out var list))
                return;

            Delegate[] snapshot;
            // Handlers run on this copy outside the lock, so they can subscribe or unsubscribe
            // during dispatch without changing what is being enumerated.
            lock (_lock)
                snapshot = list.ToArray();

            foreach (var del in snapshot)
                ((Action<TEvent>)del)(evt);
        }

        public IDisposable Subscribe<TEvent>(Action<TEvent> handler)
        {
            var list = _handlers.GetOrAdd(typeof(TEvent), _ => new List<Delegate>());
            lock (_lock)
                list.Add(handler);

            return new Subscription(() =>
            {
                lock (_lock)
                    list.Remove(handler);
            });
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Action _onDispose;

            public Subscription(Action onDispose) => _onDispose = onDispose;

            public void Dispose() => _onDispose();
        }
    }
}
