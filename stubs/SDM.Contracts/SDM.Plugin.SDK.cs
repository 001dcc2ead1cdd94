// 替身：SDM 插件 SDK（宿主不在本仓库），只含插件调用的成员。
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Operation;

namespace SDM.Plugin.SDK;

public sealed record OperationModeChangedEvent(OperationMode Mode);

public sealed class SettingViewDef
{
    public string SettingId { get; init; } = string.Empty;
    public string SettingName { get; init; } = string.Empty;
    public string NameKey { get; init; } = string.Empty;
    public string Icon { get; init; } = string.Empty;
    public int Order { get; init; }
    public string SectionId { get; init; } = string.Empty;
    public OperationMode MinOperationMode { get; init; }
}

/// <summary>设置页及其视图工厂，供宿主设置外壳列出并创建。</summary>
public sealed record SettingViewRegistration(SettingViewDef Definition, Func<IServiceProvider, object> CreateView);

public static class ServiceCollectionExtensions
{
    /// <summary>别名解析为同一个单例。</summary>
    public static IServiceCollection AddSingletonAlias<TAlias, TService>(this IServiceCollection services)
        where TAlias : class
        where TService : class, TAlias
        => services.AddSingleton<TAlias>(provider => provider.GetRequiredService<TService>());

    public static IServiceCollection RegisterSettingView(this IServiceCollection services, SettingViewDef definition, Func<IServiceProvider, object> createView)
        => services.AddSingleton(new SettingViewRegistration(definition, createView));
}
