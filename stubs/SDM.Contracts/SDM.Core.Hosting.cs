// 替身：SDM 宿主程序的生命周期事件（宿主不在本仓库）。
namespace SDM.Core.Hosting;

public enum HostLifecyclePhase { ApplicationReady }

public sealed record HostLifecycleEvent(HostLifecyclePhase Phase);
