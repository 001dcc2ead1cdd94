// 替身：SDM 宿主程序为插件提供的服务（宿主不在本仓库），朴素的真实实现；授权服务除外，它总是拒绝。
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SDM.Core.Abstractions;
using SDM.Core.Blackboard;
using SDM.Core.Cfg;
using SDM.UI.Foundation.Localization;

namespace SDM.Host;

/// <summary>黑板：每种类型保存最新的一份值。</summary>
public sealed class PlatformBlackboard : IPlatformBlackboard, IPlatformBlackboardWriter
{
    private readonly ConcurrentDictionary<Type, object> _values = new();

    public IBlackboardSnapshot Snapshot => new BlackboardSnapshot(new Dictionary<Type, object>(_values));

    public void Report<T>(T value) where T : notnull => _values[typeof(T)] = value;

    private sealed class BlackboardSnapshot(Dictionary<Type, object> values) : IBlackboardSnapshot
    {
        public bool TryGet<T>(out T? value)
        {
            bool found = values.TryGetValue(typeof(T), out object? stored);
            value = found ? (T)stored! : default;
            return found;
        }

        public T GetRequired<T>()
            => TryGet(out T? value) ? value! : throw new KeyNotFoundException($"黑板中没有 {typeof(T).Name}。");
    }
}

/// <summary>配置文件：配置目录下按作用域分目录的 JSON 文件。</summary>
public sealed class JsonCfgFile(string root) : ICfgFile
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    public T Load<T>(string fileName, CfgScope scope) where T : new()
    {
        string path = PathOf(fileName, scope);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T();
    }

    public void Save<T>(string fileName, T value, CfgScope scope)
    {
        string path = PathOf(fileName, scope);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, WriteOptions));
    }

    private string PathOf(string fileName, CfgScope scope) => Path.Combine(root, scope.ToString(), fileName);
}

public sealed class SecurityService(string username, IReadOnlyCollection<string> roles) : ISecurityService
{
    public SecurityUser? CurrentUser { get; } = new(username);

    public bool HasRole(string role) => roles.Contains(role);
}

/// <summary>工程密码保存在内存中：设置后即为已配置，修改时旧密码必须一致，新密码不能为空。</summary>
public sealed class InMemoryEngineeringPasswordService : IEngineeringPasswordService
{
    private string? _password;

    public bool IsConfigured => _password is not null;

    public bool Verify(string password) => _password is not null && password == _password;

    public bool TryChangePassword(string? oldPassword, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(newPassword) || (IsConfigured && oldPassword != _password)) return false;
        _password = newPassword;
        return true;
    }
}

/// <summary>日志与审计写到控制台。</summary>
public sealed class ConsoleReporter(TextWriter output) : ILogService, ISecurityAuditService
{
    public void Info(string message) => output.WriteLine($"[信息] {message}");

    public void Warn(string message) => output.WriteLine($"[警告] {message}");

    public void Log(SecurityAuditEntry entry)
        => output.WriteLine($"[审计] {entry.Username} {entry.Action} {entry.Result}：{entry.Detail}");
}

/// <summary>授权服务替身：这里拿不到任何授权，始终拒绝。</summary>
public sealed class RefusingTokenService : ITokenService
{
    public LicenseAuthorizationSnapshot CurrentSnapshot { get; } = new()
    {
        IsAuthorized = false,
        Status = LicenseStatus.Unlicensed,
        Reason = "替身宿主没有授权服务，未授权。"
    };
}

/// <summary>本地化服务：记下各插件登记的资源程序集。</summary>
public sealed class LocalizationRegistry : ILocalizationService
{
    public Dictionary<string, Assembly> Providers { get; } = [];

    public void RegisterResourceProviders(string name, Assembly assembly) => Providers[name] = assembly;
}

/// <summary>宿主容器对 Lazy&lt;T&gt; 的解析：首次取值时才解析服务。</summary>
public sealed class ServiceLazy<T>(IServiceProvider services) : Lazy<T>(() => services.GetRequiredService<T>())
    where T : notnull;
