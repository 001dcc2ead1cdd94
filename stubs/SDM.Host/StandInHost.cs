// 替身：SDM 宿主程序的启动（宿主不在本仓库）：登记宿主服务，加载模块，运行各运行时参与者。
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Core.Blackboard;
using SDM.Core.Cfg;
using SDM.Core.Events;
using SDM.Core.Hosting;
using SDM.Equipment.Parts;
using SDM.Flow.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Plugin.Abstractions;
using SDM.Safety.Abstractions;
using SDM.UI.Foundation.Localization;

namespace SDM.Host;

public sealed class StandInHost : IContainerRegistry, IContainerProvider
{
    private readonly IServiceCollection _services = new ServiceCollection();
    private ServiceProvider? _provider;
    private List<ISdmRuntimeParticipant> _participants = [];

    /// <param name="configRoot">配置目录，按作用域分子目录（如 Machine/）。</param>
    /// <param name="username">当前登录用户。</param>
    /// <param name="roles">当前用户的角色。</param>
    /// <param name="output">控制台输出（日志、审计、提示），默认 Console.Out。</param>
    public StandInHost(string configRoot, string username, IReadOnlyCollection<string> roles, TextWriter? output = null)
    {
        output ??= Console.Out;
        Machine = new MachineStandIn(Events);
        var blackboard = new PlatformBlackboard();
        var reporter = new ConsoleReporter(output);
        _services
            .AddSingleton<IEventAggregator>(Events)
            .AddSingleton<IPlatformBlackboard>(blackboard)
            .AddSingleton<IPlatformBlackboardWriter>(blackboard)
            .AddSingleton<ICfgFile>(new JsonCfgFile(configRoot))
            .AddSingleton<ISecurityService>(new SecurityService(username, roles))
            .AddSingleton<IEngineeringPasswordService>(new InMemoryEngineeringPasswordService())
            .AddSingleton<ILogService>(reporter)
            .AddSingleton<ISecurityAuditService>(reporter)
            .AddSingleton<ITokenService>(new RefusingTokenService())
            .AddSingleton<ILocalizationService>(Localization)
            .AddSingleton<IAlarmSystem>(Machine)
            .AddSingleton<IEmergencyStopLatch>(Machine)
            .AddSingleton<IMotionRuntimeService>(Machine)
            .AddSingleton<IDevicePartTree>(Machine)
            .AddSingleton<IFlowProjectActivationService>(Machine)
            .AddTransient(typeof(Lazy<>), typeof(ServiceLazy<>));
        Events.GetEvent<PubSubEvent<ToastNotificationEvent>>()
            .Subscribe(toast => output.WriteLine($"[提示 {toast.Level}] {toast.Message}"));
    }

    public EventAggregator Events { get; } = new();

    public MachineStandIn Machine { get; }

    public LocalizationRegistry Localization { get; } = new();

    public async Task StartAsync(params IModule[] modules)
    {
        foreach (var module in modules) module.RegisterTypes(this);
        _provider = _services.BuildServiceProvider();
        foreach (var module in modules) module.OnInitialized(this);

        _participants = [.. _provider.GetServices<ISdmRuntimeParticipant>()];
        foreach (var participant in _participants) await participant.InitializeAsync(CancellationToken.None);
        foreach (var participant in _participants) await participant.StartAsync(CancellationToken.None);
        foreach (var participant in _participants) await participant.OnApplicationReadyAsync(CancellationToken.None);
        Events.GetEvent<PubSubEvent<HostLifecycleEvent>>().Publish(new HostLifecycleEvent(HostLifecyclePhase.ApplicationReady));
    }

    public async Task StopAsync()
    {
        foreach (var participant in Enumerable.Reverse(_participants)) await participant.StopAsync(CancellationToken.None);
        _participants = [];
        _provider?.Dispose();
    }

    public void Populate(IServiceCollection services)
    {
        foreach (var descriptor in services) _services.Add(descriptor);
    }

    public T Resolve<T>()
        => (T)(_provider ?? throw new InvalidOperationException("宿主尚未启动。")).GetRequiredService(typeof(T));
}
