/*
 * Registers the operation-governance services and its settings page with the host, and ties a
 * state publisher to the runtime lifecycle. RegisterTypes builds a Microsoft ServiceCollection and
 * copies it into the Prism container in one Populate call. The settings view's factory resolves
 * the singleton view model, which reads mode state from the gate registered alongside it.
 * OperationGovernanceRuntimeParticipant starts MachineRuntimeStatePublisher during initialization
 * and disposes it on stop.
 */
using Plugin.Platform.OperationGovernance.Services;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Equipment.Operation;
using SDM.Plugin.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.OperationGovernance;

[AutoRegister]
public class OperationGovernanceModule : IModule
{
    /// <summary>
    /// Registers this assembly's localized resources under the "OperationGovernance" prefix. If no
    /// localization service resolves, the step is skipped rather than failing module start-up.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        var locService = containerProvider.Resolve<ILocalizationService>();
        locService?.RegisterResourceProviders("OperationGovernance", typeof(OperationGovernanceModule).Assembly);
    }

    /// <summary>
    /// ConfigureManual must run before Populate, because the collection is copied into the Prism
    /// container only once. Anything added to it afterwards would never reach the container.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        var services = new ServiceCollection();
        services.AddSingleton<MachineRuntimeStatePublisher>();
        services.AddSingleton<OperationGate>();
        services.AddSingletonAlias<IOperationGate, OperationGate>();

        ConfigureManual(services);

        containerRegistry.Populate(services);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        services.AddSingleton<OperationGovernanceRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, OperationGovernanceRuntimeParticipant>();

        // The view model is built by an explicit factory. Each of its four dependencies is
        // required, so a missing registration throws on first resolve.
        services.AddSingleton<ViewModels.OperationModeSettingsViewModel>(ctx => new ViewModels.OperationModeSettingsViewModel(
            ctx.GetRequiredService<IOperationGate>(),
            ctx.GetRequiredService<IEngineeringPasswordService>(),
            ctx.GetRequiredService<ISecurityService>(),
            ctx.GetRequiredService<IEventAggregator>()));

        // SettingName is computed by Loc.T here, during registration, which Prism runs before
        // OnInitialized registers the resources. NameKey keeps the raw key.
        services.RegisterSettingView(
            new SettingViewDef
            {
                SettingId = "OperationMode",
                SettingName = Loc.T("OperationGovernance.SettingsTitle", "操作模式"),
                NameKey = "OperationGovernance.SettingsTitle",
                Icon = "Auto",
                Order = 5,
                SectionId = "System",
                MinOperationMode = OperationMode.Maintenance
            },
            ctx =>
            {
                var vm = ctx.GetRequiredService<ViewModels.OperationModeSettingsViewModel>();
                // The event bus is optional. When it is null, the view is built without a
                // mode-change subscription.
                var eventBus = ctx.GetService<IEventAggregator>();
                return new Views.OperationModeSettingsView(vm, eventBus);
            });
    }

}

/// <summary>
/// Declares this plugin as a required runtime participant that depends on the six listed platform
/// plugins.
/// </summary>
internal sealed class OperationGovernanceRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly MachineRuntimeStatePublisher _runtimeStatePublisher;

    public OperationGovernanceRuntimeParticipant(MachineRuntimeStatePublisher runtimeStatePublisher)
    {
        _runtimeStatePublisher = runtimeStatePublisher;
        Descriptor = new RuntimeParticipantDescriptor(
            "Plugin.Platform.OperationGovernance",
            "操作治理",
            RuntimeCriticality.Required,
            DependsOn: [
                "Plugin.Platform.Flow",
                "Plugin.Platform.Equipment",
                "Plugin.Platform.Motion",
                "Plugin.Platform.Safety",
                "Plugin.Platform.Alarm",
                "Plugin.Platform.Security"]);
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct)
    {
        // The publisher is started here, in the first lifecycle stage. StartAsync and
        // OnApplicationReadyAsync do nothing.
        _runtimeStatePublisher.Start();
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

    public Task StopAsync(CancellationToken ct)
    {
        // Stopping disposes the shared singleton publisher.
        _runtimeStatePublisher.Dispose();
        return Task.CompletedTask;
    }
}
