// 替身：SDM 插件运行时参与者契约（宿主不在本仓库）。
namespace SDM.Plugin.Abstractions;

public enum RuntimeCriticality { Required }

public sealed record RuntimeParticipantDescriptor(string Id, string Name, RuntimeCriticality Criticality, IReadOnlyList<string> DependsOn);

public interface ISdmRuntimeParticipant
{
    RuntimeParticipantDescriptor Descriptor { get; }
    Task InitializeAsync(CancellationToken ct);
    Task StartAsync(CancellationToken ct);
    Task OnApplicationReadyAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
}
