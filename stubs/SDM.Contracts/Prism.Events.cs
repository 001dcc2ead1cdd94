// 替身：Prism 事件聚合器（Prism 不在本机可取的源中），只含插件调用的成员。
using System.Collections.Concurrent;

namespace Prism.Events;

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : new();
}

/// <summary>每种事件类型一个实例。</summary>
public sealed class EventAggregator : IEventAggregator
{
    private readonly ConcurrentDictionary<Type, object> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : new()
        => (TEvent)_events.GetOrAdd(typeof(TEvent), _ => new TEvent());
}

/// <summary>在发布者线程上同步送达每个当前订阅者。</summary>
public class PubSubEvent<TPayload>
{
    private readonly List<Action<TPayload>> _subscribers = [];

    /// <summary>
    /// This stub holds each subscriber strongly, unlike Prism, where Subscribe(action) keeps only a
    /// weak reference by default.
    /// </summary>
    public IDisposable Subscribe(Action<TPayload> action)
    {
        lock (_subscribers) _subscribers.Add(action);
        return new Subscription(() => { lock (_subscribers) _subscribers.Remove(action); });
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] subscribers;
        lock (_subscribers) subscribers = [.. _subscribers];
        foreach (var subscriber in subscribers) subscriber(payload);
    }

    private sealed class Subscription(Action unsubscribe) : IDisposable
    {
        private Action? _unsubscribe = unsubscribe;

        public void Dispose() => Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
    }
}
