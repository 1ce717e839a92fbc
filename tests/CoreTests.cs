/*
 * Tests SimpleEventBus delivery. Handlers are matched by Publish's type argument, disposing a
 * subscription stops delivery, and handlers may change subscriptions while a publish is running.
 */
using Acc.Core.EventBus;

namespace Acc.Tests;

public class SimpleEventBusTests
{
    [Fact]
    public void PublishReachesSubscribersOfTheCompileTimeTypeOnly()
    {
        var bus = new SimpleEventBus();
        var strings = new List<string>();
        var objects = new List<object>();
        bus.Subscribe<string>(strings.Add);
        bus.Subscribe<object>(objects.Add);

        // The argument type string is inferred, so object subscribers don't receive it.
        bus.Publish("lap");
        bus.Publish<object>("flag");

        Assert.Equal(new[] { "lap" }, strings);
        Assert.Equal(new object[] { "flag" }, objects);
    }

    [Fact]
    public void DisposedSubscriptionStopsDelivery()
    {
        var bus = new SimpleEventBus();
        var seen = 0;
        var subscription = bus.Subscribe<int>(_ => seen++);
        bus.Publish(1);
        subscription.Dispose();
        bus.Publish(2);
        Assert.Equal(1, seen);
    }

    [Fact]
    public void HandlersMaySubscribeAndUnsubscribeWhilePublishRuns()
    {
        var bus = new SimpleEventBus();
        var late = new List<int>();
        IDisposable? self = null;
        self = bus.Subscribe<int>(_ =>
        {
            self!.Dispose();
            bus.Subscribe<int>(late.Add);
        });

        // During this first publish the handler removes itself and adds the late subscriber. The
        // late subscriber is not called for 1, which shows such changes take effect from the next
        // publish.
        bus.Publish(1);
        bus.Publish(2);

        Assert.Equal(new[] { 2 }, late);
    }
}
