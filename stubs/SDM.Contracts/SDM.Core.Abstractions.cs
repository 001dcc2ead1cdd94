// 替身：SDM 宿主程序的核心服务契约（宿主不在本仓库），只含插件调用的成员。
using SDM.Core.Enums;

namespace SDM.Core.Abstractions;

public interface ISecurityService
{
    SecurityUser? CurrentUser { get; }
    bool HasRole(string role);
}

public sealed record SecurityUser(string Username);

public interface IEngineeringPasswordService
{
    bool IsConfigured { get; }
    bool Verify(string password);
    bool TryChangePassword(string? oldPassword, string newPassword);
}

public interface ITokenService
{
    LicenseAuthorizationSnapshot CurrentSnapshot { get; }
}

public enum LicenseStatus { Unlicensed }

public sealed class LicenseAuthorizationSnapshot
{
    public bool IsAuthorized { get; init; }
    public LicenseStatus Status { get; init; }
    public string? Reason { get; init; }
    public string? LicenseId { get; init; }
    public string? CustomerName { get; init; }
    public string? DeviceId { get; init; }
    public DateTimeOffset? ExpirationTime { get; init; }
    public long? MaxAppRuntimeSeconds { get; init; }
    public long? AccumulatedAppRuntimeSeconds { get; init; }
    public long? RemainingAppRuntimeSeconds { get; init; }
}

public interface ISecurityAuditService
{
    void Log(SecurityAuditEntry entry);
}

public enum AuditResult { Failure }

public sealed class SecurityAuditEntry
{
    public DateTime Timestamp { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Action { get; init; } = string.Empty;
    public string Target { get; init; } = string.Empty;
    public AuditResult Result { get; init; }
    public string Detail { get; init; } = string.Empty;
    public Dictionary<string, object?> Context { get; init; } = [];
}

public interface ILogService
{
    void Info(string message);
    void Warn(string message);
}

public interface IAlarmSystem
{
    bool HasAlarm(AlarmLevel level);
}
