// 替身：SDM 插件 SDK 的自动注册标记（宿主不在本仓库）；此处只是标记，由模块手工注册。
namespace SDM.Plugin.SDK.Registration;

[AttributeUsage(AttributeTargets.Class)]
public sealed class AutoRegisterAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class SingletonAttribute<TService> : Attribute;
