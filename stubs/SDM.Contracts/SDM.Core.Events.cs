// 替身：SDM 宿主程序的核心事件（宿主不在本仓库）。
using Prism.Events;

namespace SDM.Core.Events;

public sealed class AlarmChangedEvent;

public enum ToastLevel { Information, Warning, Error }

public sealed record ToastNotificationEvent(string Message, ToastLevel Level, int DurationMs);

public static class ToastNotificationPublisher
{
    /// <summary>在聚合器上发布提示事件，由宿主外壳显示。</summary>
    public static void PublishToast(IEventAggregator events, string message, ToastLevel level, int durationMs)
        => events.GetEvent<PubSubEvent<ToastNotificationEvent>>().Publish(new ToastNotificationEvent(message, level, durationMs));
}
