// 替身：SDM 宿主程序的操作治理契约（宿主不在本仓库），只含插件调用的成员。
using SDM.Equipment.States;

namespace SDM.Equipment.Operation;

/// <summary>操作模式，按权限由低到高排列（设置页的 MinOperationMode 依此比较）。</summary>
public enum OperationMode { Production, Maintenance, Engineering }

public enum ControlMode { Local, Remote, Locked }

public enum CommandSource { Operator, Flow, System, HostComputer, ProductionControl }

public enum OperationCommand
{
    EmergencyStop,
    StartApplicationForSystemStartup,
    StopApplicationForSystemExit,
    StartProduction,
    PauseProduction,
    ResumeProduction,
    StopProduction,
    ResetProduction,
    ClearAlarm,
    AcknowledgeSafetyFault,
    StartJog,
    ReturnToOrigin,
    ManualOutput,
    RestartFlow,
    EditFlowParameters,
    Maintenance,
    Calibration,
    ApplyConfiguration,
    ResetProject,
    SetMode,
    RequestControlAuthority,
    UnlockControlAuthority
}

public enum OperationDecisionReasonCode
{
    Allowed,
    EmergencyStopBypass,
    RuntimeNotReady,
    AuthorityLocked,
    SafetyViolation,
    BlockingAlarmPresent,
    InvalidState,
    Unauthorized,
    UnsupportedMode,
    OperationPolicyViolation
}

public sealed record OperationDecision(bool Allowed, OperationDecisionReasonCode ReasonCode, string Message)
{
    public static OperationDecision Allow(OperationDecisionReasonCode reasonCode, string message = "") => new(true, reasonCode, message);

    public static OperationDecision Deny(OperationDecisionReasonCode reasonCode, string message) => new(false, reasonCode, message);
}

public sealed class OperationPolicyDeniedException(OperationCommand command, OperationDecision decision)
    : InvalidOperationException(decision.Message)
{
    public OperationCommand Command { get; } = command;
    public OperationDecision Decision { get; } = decision;
}

public sealed record CtrlAuthoritySnapshot(ControlMode Mode, string Owner, string? Reason, DateTimeOffset Timestamp)
{
    public static CtrlAuthoritySnapshot Local { get; } = new(ControlMode.Local, "System", null, DateTimeOffset.MinValue);
}

public sealed record ControlAuthorityChangedEvent(CtrlAuthoritySnapshot Snapshot);

/// <summary>整机运行状态，由操作治理发布到黑板。</summary>
public sealed record MachineRuntimeState(
    EquipmentState EquipmentState,
    OperationMode OperationMode,
    CtrlAuthoritySnapshot ControlAuthority,
    bool HasBlockingAlarm,
    bool HasSafetyViolation,
    long Sequence,
    DateTimeOffset Timestamp,
    bool IsMotionInitialized);

public interface IOperationGate
{
    bool IsReady { get; }
    string ReadinessReason { get; }
    CtrlAuthoritySnapshot Authority { get; }
    OperationMode CurrentMode { get; }
    OperationDecision CanExecute(OperationCommand command, CommandSource source = CommandSource.Operator);
    void EnsureCanExecute(OperationCommand command, CommandSource source = CommandSource.Operator);
    CtrlAuthoritySnapshot RequestLocal(string owner, string? reason = null);
    CtrlAuthoritySnapshot RequestRemote(string owner, string? reason = null);
    CtrlAuthoritySnapshot Lock(string owner, string reason);
    CtrlAuthoritySnapshot Unlock(string owner, string? reason = null);
    OperationDecision SwitchMode(OperationMode targetMode);
}
