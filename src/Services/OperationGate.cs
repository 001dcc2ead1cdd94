/*
 * Decides whether an operation command may run by taking the machine runtime state from the
 * blackboard, overlaying the mode and control authority held here, and passing it to
 * OperationRules, then adding project-readiness and license checks. The mode comes from the
 * machine-scoped OperationGovernance.json at construction and is written back by SwitchMode; the
 * authority lives only in memory. Both values are guarded by _stateLock, and each change is
 * published as an event after the lock is released. CanExecute only answers, while
 * EnsureCanExecute also throws and audits license denials.
 */
using System;
using System.Collections.Generic;
using Plugin.Platform.OperationGovernance.Cfg;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Blackboard;
using SDM.Core.Cfg;
using SDM.Equipment.Operation;
using SDM.Equipment.States;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.OperationGovernance.Services;

/// <summary>
/// 操作权限门禁服务实现。
/// 统一校验操作模式、控制权、安全状态、报警状态、设备状态和授权状态。
/// </summary>
[Singleton<IOperationGate>]
public sealed class OperationGate : IOperationGate
{
    private readonly IPlatformBlackboard _blackboard;
    /// <summary>
    /// Resolved on first use, so project activation is only touched when readiness is actually
    /// read.
    /// </summary>
    private readonly Lazy<IFlowProjectActivationService> _project;
    private readonly ICfgFile _cfgFile;
    private readonly ISecurityService _security;
    private readonly ITokenService _token;
    private readonly ISecurityAuditService _audit;
    private readonly IEventAggregator _events;
    private readonly ILogService _logger;

    /// <summary>
    /// Guards _mode and _authority so readers always see a matching pair, and so the locked check
    /// and the replacement in SetAuthority happen as one step.
    /// </summary>
    private readonly object _stateLock = new();
    private OperationMode _mode;
    /// <summary>
    /// Authority is not persisted, so every start begins with local control.
    /// </summary>
    private CtrlAuthoritySnapshot _authority = CtrlAuthoritySnapshot.Local;

    public OperationGate(IPlatformBlackboard blackboard, Lazy<IFlowProjectActivationService> project, ICfgFile cfgFile, ISecurityService security, ITokenService token, ISecurityAuditService audit, IEventAggregator events, ILogService logger)
    {
        _blackboard = blackboard;
        _project = project;
        _cfgFile = cfgFile;
        _security = security;
        _token = token;
        _audit = audit;
        _events = events;
        _logger = logger;

        // TryParse ignores case, so "production" yields Production; IsDefined also rejects numeric
        // text such as "7", which TryParse would accept. Any invalid value throws, so the gate
        // cannot be constructed with a bad config.
        OperationGovernanceOptions options = _cfgFile.Load<OperationGovernanceOptions>("OperationGovernance.json", CfgScope.Machine);
        if (!Enum.TryParse(options.OperationMode, true, out OperationMode parsedMode) || !Enum.IsDefined(parsedMode))
            throw new InvalidOperationException($"操作模式配置无效：{options.OperationMode}。");
        // 工程模式不跨重启保留，启动时按安全优先回落为生产模式。
        _mode = parsedMode == OperationMode.Engineering ? OperationMode.Production : parsedMode;
    }

    /// <summary>
    /// 项目级就绪状态。
    /// </summary>
    public bool IsReady => _project.Value.Readiness.IsReady;

    /// <summary>
    /// Reads readiness separately from IsReady, so each property access goes through the project
    /// service again.
    /// </summary>
    public string ReadinessReason => _project.Value.Readiness.Reason;

    public CtrlAuthoritySnapshot Authority
    {
        get
        {
            lock (_stateLock)
                return _authority;
        }
    }

    public OperationMode CurrentMode
    {
        get
        {
            lock (_stateLock)
                return _mode;
        }
    }

    /// <summary>
    /// Runs the same evaluation as EnsureCanExecute but never writes an audit entry for a license
    /// denial.
    /// </summary>
    public OperationDecision CanExecute(OperationCommand command, CommandSource source = CommandSource.Operator)
    {
        return Evaluate(command, source, auditLicenseDenial: false);
    }

    public void EnsureCanExecute(OperationCommand command, CommandSource source = CommandSource.Operator)
    {
        OperationDecision decision = Evaluate(command, source, auditLicenseDenial: true);
        if (!decision.Allowed)
            throw new OperationPolicyDeniedException(command, decision);
    }

    /// <summary>
    /// Check order matters: emergency stop first, then the runtime snapshot, the static rules,
    /// project readiness, and the license last, so a rule denial is returned without touching the
    /// license or the audit log.
    /// </summary>
    private OperationDecision Evaluate(OperationCommand command, CommandSource source, bool auditLicenseDenial)
    {
        // 急停是唯一允许绕过一切控制策略的软件命令。
        if (command == OperationCommand.EmergencyStop)
            return OperationDecision.Allow(OperationDecisionReasonCode.EmergencyStopBypass, "急停在任何模式和控制权下允许执行。");

        // With no MachineRuntimeState on the blackboard, every command except EmergencyStop is
        // denied.
        if (!_blackboard.Snapshot.TryGet(out MachineRuntimeState? state) || state is null)
            return OperationDecision.Deny(OperationDecisionReasonCode.RuntimeNotReady, "设备运行状态尚未就绪。");

        lock (_stateLock)
        {
            // The with-expression builds a new state value, leaving the blackboard snapshot
            // unchanged while the rules see this gate's mode and authority.
            state = state with
            {
                OperationMode = _mode,
                ControlAuthority = _authority
            };
        }

        OperationDecision decision = OperationRules.Evaluate(command, source, state);
        if (!decision.Allowed) return decision;

        // Only these four commands also need a ready project; the check runs after the rules, so a
        // rule denial takes precedence over the readiness reason.
        if (command is OperationCommand.StartProduction or OperationCommand.ResumeProduction
            or OperationCommand.RestartFlow or OperationCommand.AcknowledgeSafetyFault)
        {
            // 生产与流程相关动作仅在项目已就绪时允许。
            FlowProjectReadiness projectReadiness = _project.Value.Readiness;
            if (!projectReadiness.IsReady)
                return OperationDecision.Deny(OperationDecisionReasonCode.RuntimeNotReady, projectReadiness.Reason);
        }

        // Pause, stop and unlock skip the license check, so a running machine can still be halted
        // or unlocked while unlicensed.
        if (command is OperationCommand.PauseProduction or OperationCommand.StopProduction
            or OperationCommand.UnlockControlAuthority)
        {
            return decision;
        }

        LicenseAuthorizationSnapshot license = _token.CurrentSnapshot;
        if (license.IsAuthorized)
            return decision;

        // An empty or whitespace reason falls back to the status name, so the denial message
        // always carries something.
        string licenseReason = string.IsNullOrWhiteSpace(license.Reason)
            ? license.Status.ToString()
            : license.Reason;
        decision = OperationDecision.Deny(
            OperationDecisionReasonCode.OperationPolicyViolation,
            string.Format(Loc.T("OperationGovernance.License.DeniedFormat", "授权状态不允许执行该受控操作：{0}"), licenseReason));
        // Only the EnsureCanExecute path reaches here with auditing on.
        if (auditLicenseDenial)
            AuditLicenseBlock(command, source, license, decision);
        return decision;
    }

    /// <summary>
    /// RequestLocal and RequestRemote refuse to replace a locked authority, while Lock and Unlock
    /// use the default and always overwrite it.
    /// </summary>
    public CtrlAuthoritySnapshot RequestLocal(string owner, string? reason = null)
    {
        return SetAuthority(ControlMode.Local, owner, reason, overridesLock: false);
    }

    public CtrlAuthoritySnapshot RequestRemote(string owner, string? reason = null)
    {
        return SetAuthority(ControlMode.Remote, owner, reason, overridesLock: false);
    }

    public CtrlAuthoritySnapshot Lock(string owner, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return SetAuthority(ControlMode.Locked, owner, reason);
    }

    /// <summary>
    /// Always ends in Local, so unlocking never restores a previous remote owner.
    /// </summary>
    public CtrlAuthoritySnapshot Unlock(string owner, string? reason = null)
    {
        return SetAuthority(ControlMode.Local, owner, reason);
    }

    /// <summary>
    /// The snapshot and its timestamp are built before locking; the locked check and the assignment
    /// share one lock, so two requests cannot both slip past a lock. On refusal it throws and no
    /// event is published; otherwise the event is raised outside the lock.
    /// </summary>
    private CtrlAuthoritySnapshot SetAuthority(ControlMode mode, string owner, string? reason, bool overridesLock = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        var snapshot = new CtrlAuthoritySnapshot(mode, owner, reason, DateTimeOffset.Now);
        lock (_stateLock)
        {
            if (!overridesLock && _authority.Mode == ControlMode.Locked)
                throw new InvalidOperationException("控制权已锁定，请先解锁再申请控制权。");
            _authority = snapshot;
        }

        _events.GetEvent<PubSubEvent<ControlAuthorityChangedEvent>>().Publish(new ControlAuthorityChangedEvent(snapshot));
        return snapshot;
    }

    /// <summary>
    /// Checks run in order: valid enum, unchanged mode, PE or Vendor role, static equipment state,
    /// then the full gate for SetMode, and only then the mode is saved and applied.
    /// </summary>
    public OperationDecision SwitchMode(OperationMode targetMode)
    {
        if (!Enum.IsDefined(targetMode))
            return OperationDecision.Deny(OperationDecisionReasonCode.UnsupportedMode, "操作模式无效。");
        // An unchanged target returns Allow before the role check, so any user gets success
        // without the config being written.
        if (targetMode == CurrentMode)
            return OperationDecision.Allow(OperationDecisionReasonCode.Allowed, Loc.T("OperationGovernance.Authority.ModeUnchanged", "目标模式与当前一致，无需切换。"));
        // 切换操作模式需要 PE 或 Vendor 角色。
        if (!_security.HasRole("PE") && !_security.HasRole("Vendor"))
            return OperationDecision.Deny(OperationDecisionReasonCode.Unauthorized, Loc.T("OperationGovernance.Authority.ModeSwitchDeniedByRole", "切换操作模式需要工艺工程师（PE）或更高权限。"));

        // Example: a machine in Running or Paused is refused here even for a user with the PE
        // role.
        if (!_blackboard.Snapshot.TryGet(out MachineRuntimeState? state) || state is null
            || state.EquipmentState is not (EquipmentState.Idle or EquipmentState.Fault or EquipmentState.Aborted))
        {
            return OperationDecision.Deny(OperationDecisionReasonCode.InvalidState, Loc.T("OperationGovernance.Authority.ModeSwitchDeniedNotStatic", "仅可在就绪、停机或故障停机状态下切换操作模式，请先停止当前动作。"));
        }

        // Uses the Operator source, so a locked authority denies the switch and an unauthorized
        // license blocks it too.
        OperationDecision controlDecision = CanExecute(OperationCommand.SetMode);
        if (!controlDecision.Allowed)
            return controlDecision;

        // The file is saved before _mode changes, so if saving throws the in-memory mode stays as
        // it was; a saved Engineering mode still comes back as Production after a restart.
        OperationGovernanceOptions options = _cfgFile.Load<OperationGovernanceOptions>("OperationGovernance.json", CfgScope.Machine);
        options.OperationMode = targetMode.ToString();
        _cfgFile.Save("OperationGovernance.json", options, CfgScope.Machine);

        lock (_stateLock)
        {
            _mode = targetMode;
        }

        _events.GetEvent<PubSubEvent<OperationModeChangedEvent>>().Publish(new OperationModeChangedEvent(targetMode));
        _logger.Info($"操作模式已切换为 {targetMode}。");
        return OperationDecision.Allow(OperationDecisionReasonCode.Allowed, string.Format(Loc.T("OperationGovernance.Authority.ModeSwitchSuccessFormat", "已切换到 {0} 模式。"), targetMode));
    }

    /// <summary>
    /// Writes a failed audit entry carrying the license details, with "System" as the username when
    /// nobody is logged in.
    /// </summary>
    private void AuditLicenseBlock(
        OperationCommand command,
        CommandSource source,
        LicenseAuthorizationSnapshot license,
        OperationDecision decision)
    {
        _logger.Warn($"授权状态阻断操作: Command={command}, Status={license.Status}, Reason={license.Reason}");
        string? username = _security.CurrentUser?.Username;
        _audit.Log(new SecurityAuditEntry
        {
            Timestamp = DateTime.Now,
            Username = string.IsNullOrWhiteSpace(username) ? "System" : username,
            Action = $"Operation.{command}",
            Target = command.ToString(),
            Result = AuditResult.Failure,
            Detail = decision.Message,
            Context = new Dictionary<string, object?>
            {
                ["ReasonCode"] = decision.ReasonCode.ToString(),
                ["CommandSource"] = source.ToString(),
                ["LicenseStatus"] = license.Status.ToString(),
                ["LicenseId"] = license.LicenseId,
                ["CustomerName"] = license.CustomerName,
                ["DeviceId"] = license.DeviceId,
                ["ExpirationTime"] = license.ExpirationTime,
                ["MaxAppRuntimeSeconds"] = license.MaxAppRuntimeSeconds,
                ["AccumulatedAppRuntimeSeconds"] = license.AccumulatedAppRuntimeSeconds,
                ["RemainingAppRuntimeSeconds"] = license.RemainingAppRuntimeSeconds
            }
        });
    }
}
