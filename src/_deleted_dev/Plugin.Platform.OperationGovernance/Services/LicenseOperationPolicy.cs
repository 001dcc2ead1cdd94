/*
 * Sits outermost in the operation policy chain and adds a license check on top of the vendor
 * policy. It asks the inner policy first and returns any denial unchanged. A fixed set of stop,
 * pause and alarm-clearing commands then skips the license check. All other commands are checked
 * against the token service's current license snapshot. CanExecute only evaluates, while
 * EnsureCanExecute evaluates, writes a log and security-audit record for license denials, and
 * throws. When no token service is injected, or it reports no snapshot, nothing is blocked for
 * license reasons.
 */
using SDM.Core.Abstractions;
using SDM.Core.Blackboard;
using SDM.Equipment.Operation;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.OperationGovernance.Services;

/// <summary>
/// 授权运行门禁策略包装器。
/// 依赖注入顺序：
/// - IOperationPolicyService = 最顶层的 LicenseOperationPolicy
/// - covers VendorOperationPolicy
/// - which covers DefaultOperationPolicyService
/// 
/// 只有在当前授权快照未授权时阻断。
/// 急停、暂停、停止、清除报警等基础操作不被阻断。
/// </summary>
[Singleton]
[Singleton<IOperationPolicyService>]
public sealed class LicenseOperationPolicy : IOperationPolicyService
{
    /// <summary>
    /// These commands skip only the license check; the inner policy can still deny them.
    /// </summary>
    private static readonly HashSet<OperationCommand> LicenseBypassCommands =
    [
        OperationCommand.EmergencyStop,
        OperationCommand.StopProduction,
        OperationCommand.PauseProduction,
        OperationCommand.ClearAllAlarms
    ];

    private readonly VendorOperationPolicy _inner;
    /// <summary>
    /// Optional dependencies stay null when not injected, and every use below goes through a
    /// null-conditional access.
    /// </summary>
    private readonly ITokenService? _tokenService;
    private readonly ISecurityAuditService? _auditService;
    private readonly ISecurityService? _securityService;
    private readonly IPlatformBlackboard _blackboard;
    private readonly ILogService? _logger;

    public LicenseOperationPolicy(
        VendorOperationPolicy inner,
        IPlatformBlackboard blackboard,
        ITokenService? tokenService = null,
        ISecurityAuditService? auditService = null,
        ISecurityService? securityService = null,
        ILogService? logger = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _blackboard = blackboard ?? throw new ArgumentNullException(nameof(blackboard));
        _tokenService = tokenService;
        _auditService = auditService;
        _securityService = securityService;
        _logger = logger;
    }

    public OperationDecision CanExecute(OperationCommand command, CommandSource source)
    {
        // License denials from this query path are not audited, so repeated checks leave no audit
        // trail.
        return Evaluate(command, source, auditDeniedLicense: false);
    }

    public void EnsureCanExecute(OperationCommand command, CommandSource source)
    {
        // Audit is enabled here because this is the gate that actually starts an operation.
        OperationDecision decision = Evaluate(command, source, auditDeniedLicense: true);
        if (!decision.Allowed)
        {
            throw new OperationPolicyDeniedException(command, decision);
        }
    }

    private OperationDecision Evaluate(OperationCommand command, CommandSource source, bool auditDeniedLicense)
    {
        // 1. 先评估内层策略和底层状态
        OperationDecision innerDecision = _inner.CanExecute(command, source);
        // An inner denial wins, so its reason code is reported instead of a license reason.
        if (!innerDecision.Allowed)
        {
            return innerDecision;
        }

        // 2. 检查是否在白名单中
        if (LicenseBypassCommands.Contains(command))
        {
            return innerDecision;
        }

        // 3. 检查实时授权快照
        LicenseAuthorizationSnapshot? snapshot = _tokenService?.CurrentSnapshot;
        // A missing snapshot counts as authorized, so the license gate stays open until a snapshot
        // exists.
        if (snapshot is null || snapshot.IsAuthorized)
        {
            return innerDecision;
        }

        // 4. 生成阻断结果
        string message = CreateDeniedMessage(snapshot);
        // Every unauthorized status maps to LicenseRuntimeExpired; the specific status or reason
        // is only in the message text.
        OperationDecision deniedDecision = OperationDecision.Deny(
            OperationDecisionReasonCode.LicenseRuntimeExpired, 
            message);

        // 5. 如果是真实发起执行的门禁点（EnsureCanExecute），审计阻断原因
        if (auditDeniedLicense)
        {
            AuditLicenseBlock(command, source, snapshot, deniedDecision);
        }

        return deniedDecision;
    }

    private void AuditLicenseBlock(
        OperationCommand command,
        CommandSource source,
        LicenseAuthorizationSnapshot snapshot,
        OperationDecision decision)
    {
        // The audit entry below reads MachineRuntimeState through GetRequired, so the blackboard
        // must hold that state whenever a license denial is audited. The username falls back to
        // "System" when there is no security service, no current user, or the name is blank.
        _logger?.Warn($"授权状态阻断操作: Command={command}, Status={snapshot.Status}, Reason={snapshot.Reason}");

        // 关键安全审计
        _auditService?.Log(new SecurityAuditEntry
        {
            Timestamp = DateTime.Now,
            Username = string.IsNullOrWhiteSpace(_securityService?.CurrentUser?.Username) ? "System" : _securityService.CurrentUser.Username,
            Action = $"Operation.{command}",
            Target = command.ToString(),
            Result = AuditResult.Failure,
            Detail = decision.Message,
            Context = new Dictionary<string, object>
            {
                ["ReasonCode"] = decision.ReasonCode.ToString(),
                ["CommandSource"] = source.ToString(),
                ["EquipmentState"] = _blackboard.Snapshot.GetRequired<MachineRuntimeState>().EquipmentState.ToString(),
                ["OperationMode"] = _blackboard.Snapshot.GetRequired<MachineRuntimeState>().OperationMode.ToString(),
                ["LicenseStatus"] = snapshot.Status.ToString(),
                ["LicenseId"] = snapshot.LicenseId,
                ["CustomerName"] = snapshot.CustomerName,
                ["DeviceId"] = snapshot.DeviceId,
                ["ExpirationTime"] = snapshot.ExpirationTime,
                ["MaxAppRuntimeSeconds"] = snapshot.MaxAppRuntimeSeconds,
                ["AccumulatedAppRuntimeSeconds"] = snapshot.AccumulatedAppRuntimeSeconds,
                ["RemainingAppRuntimeSeconds"] = snapshot.RemainingAppRuntimeSeconds
            }
        });
    }

    private static string CreateDeniedMessage(LicenseAuthorizationSnapshot snapshot)
    {
        // A blank Reason is replaced by the Status enum name, so the message always names a cause.
        string reason = string.IsNullOrWhiteSpace(snapshot.Reason) ? snapshot.Status.ToString() : snapshot.Reason;
        // The localized text is used as a format string whose {0} receives the reason; the second
        // argument is the default text used by Loc.T.
        return string.Format(Loc.T("OperationGovernance.License.DeniedFormat", "授权状态不允许执行该受控操作：{0}"), reason);
    }
}
