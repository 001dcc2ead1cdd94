/*
 * Static rule table that judges a command from its source and a runtime state snapshot, returning
 * the first denial it meets. Emergency stop and the two system start/exit commands are settled
 * first; then the lock, safety violation, motion initialization, blocking alarm and equipment
 * state are checked in that order, and last a per-mode allow list. The four command sets group
 * commands for those lists, and IsMachineAction joins them to decide which commands the hardware
 * checks apply to.
 */
using System.Collections.Generic;
using SDM.Equipment.Operation;
using SDM.Equipment.States;

namespace Plugin.Platform.OperationGovernance.Services;

internal static class OperationRules
{
    /// <summary>
    /// Used by the production-mode source check and the engineering-mode allow list;
    /// ResetProduction is the one member maintenance mode also allows.
    /// </summary>
    private static readonly HashSet<OperationCommand> ProductionCommands =
    [
        OperationCommand.StartProduction,
        OperationCommand.PauseProduction,
        OperationCommand.ResumeProduction,
        OperationCommand.StopProduction,
        OperationCommand.ResetProduction
    ];

    /// <summary>
    /// Recovery commands are allowed in every mode, but they count as machine actions, so safety
    /// and alarm checks still apply.
    /// </summary>
    private static readonly HashSet<OperationCommand> RecoveryCommands =
    [
        OperationCommand.ClearAlarm,
        OperationCommand.AcknowledgeSafetyFault
    ];

    /// <summary>
    /// Motion commands are allowed only in Maintenance and Engineering modes; production mode
    /// denies them.
    /// </summary>
    private static readonly HashSet<OperationCommand> MachineMotionCommands =
    [
        OperationCommand.StartJog,
        OperationCommand.ReturnToOrigin,
        OperationCommand.ManualOutput
    ];

    /// <summary>
    /// RestartFlow, EditFlowParameters, ApplyConfiguration and ResetProject pass only in
    /// Engineering mode; Maintenance and Calibration are also listed for maintenance mode.
    /// </summary>
    private static readonly HashSet<OperationCommand> EngineeringCommands =
    [
        OperationCommand.RestartFlow,
        OperationCommand.EditFlowParameters,
        OperationCommand.Maintenance,
        OperationCommand.Calibration,
        OperationCommand.ApplyConfiguration,
        OperationCommand.ResetProject
    ];

    public static OperationDecision Evaluate(OperationCommand command, CommandSource source, MachineRuntimeState state)
    {
        // 急停不能被控制权锁或模式规则阻断。
        if (command == OperationCommand.EmergencyStop)
        {
            return OperationDecision.Allow(OperationDecisionReasonCode.EmergencyStopBypass, "急停在任何模式和控制权下允许执行。");
        }

        // The exit command returns before the lock, alarm, state and mode checks, so only a
        // non-System source or a safety violation can block it.
        if (command == OperationCommand.StopApplicationForSystemExit)
        {
            if (source != CommandSource.System)
            {
                return OperationDecision.Deny(OperationDecisionReasonCode.Unauthorized, "软件关闭流程只允许由系统退出入口启动。");
            }

            if (state.HasSafetyViolation)
            {
                return OperationDecision.Deny(OperationDecisionReasonCode.SafetyViolation, "存在安全违规，软件关闭流程不得绕过硬安全边界执行设备动作。");
            }

            return OperationDecision.Allow(OperationDecisionReasonCode.Allowed);
        }

        // The startup command follows the same rule as the exit command, and it also returns
        // before the lock check.
        if (command == OperationCommand.StartApplicationForSystemStartup)
        {
            if (source != CommandSource.System)
            {
                return OperationDecision.Deny(OperationDecisionReasonCode.Unauthorized, "软件启动流程只允许由系统启动入口执行。");
            }

            if (state.HasSafetyViolation)
            {
                return OperationDecision.Deny(OperationDecisionReasonCode.SafetyViolation, "存在安全违规，软件启动流程不得执行设备动作。");
            }

            return OperationDecision.Allow(OperationDecisionReasonCode.Allowed);
        }

        // Runs after the system commands, so those still pass while control is locked.
        if (state.ControlAuthority.Mode == ControlMode.Locked)
        {
            // 解锁是解除锁定的唯一入口，不能被锁定本身阻断。
            return command == OperationCommand.UnlockControlAuthority
                ? OperationDecision.Allow(OperationDecisionReasonCode.Allowed)
                : OperationDecision.Deny(OperationDecisionReasonCode.AuthorityLocked, "当前控制权已锁定，拒绝普通控制动作。");
        }

        // Non-machine commands such as SetMode or EditFlowParameters pass this check;
        // ResetProduction is exempt as the way to recover.
        if (state.HasSafetyViolation && IsMachineAction(command) && command != OperationCommand.ResetProduction)
        {
            return OperationDecision.Deny(OperationDecisionReasonCode.SafetyViolation, "存在安全违规，拒绝真机动作。");
        }

        // Unlike the safety and alarm checks, this one has no exemption, so ResetProduction is
        // also refused until motion is initialized.
        if (!state.IsMotionInitialized && IsMachineAction(command))
        {
            return OperationDecision.Deny(OperationDecisionReasonCode.RuntimeNotReady, "运动控制未完成初始化，禁止生产动作。");
        }

        // Example: with a blocking alarm, ClearAlarm and ResetProduction pass on, but
        // AcknowledgeSafetyFault, being a recovery command, is denied.
        if (state.HasBlockingAlarm && IsMachineAction(command) &&
            command is not OperationCommand.ResetProduction and not OperationCommand.ClearAlarm)
        {
            return OperationDecision.Deny(OperationDecisionReasonCode.BlockingAlarmPresent, "存在阻塞报警，拒绝真机动作。");
        }

        OperationDecision stateDecision = ValidateEquipmentState(command, state.EquipmentState);
        if (!stateDecision.Allowed)
        {
            return stateDecision;
        }

        // The default arm denies any mode value outside the three handled here.
        return state.OperationMode switch
        {
            OperationMode.Production => ValidateProductionMode(command, source, state),
            OperationMode.Maintenance => ValidateMaintenanceMode(command, state),
            OperationMode.Engineering => ValidateEngineeringMode(command, state),
            _ => OperationDecision.Deny(OperationDecisionReasonCode.UnsupportedMode, "未知操作模式，拒绝执行。")
        };
    }

    /// <summary>
    /// Arms are tried in order, so ResetProduction in Running gets the specific message and in
    /// Fault falls to the next arm; the when guard covers all three motion commands, and commands
    /// with no arm are allowed.
    /// </summary>
    private static OperationDecision ValidateEquipmentState(OperationCommand command, EquipmentState equipmentState)
    {
        return command switch
        {
            OperationCommand.StartProduction when equipmentState != EquipmentState.Idle =>
                OperationDecision.Deny(OperationDecisionReasonCode.InvalidState, "启动生产仅允许在 Idle 状态执行。"),
            OperationCommand.PauseProduction when equipmentState != EquipmentState.Running =>
                OperationDecision.Deny(OperationDecisionReasonCode.InvalidState, "暂停生产仅允许在 Running 状态执行。"),
            OperationCommand.ResumeProduction when equipmentState != EquipmentState.Paused =>
                OperationDecision.Deny(OperationDecisionReasonCode.InvalidState, "恢复生产仅允许在 Paused 状态执行。"),
            OperationCommand.ResetProduction when equipmentState is EquipmentState.Running =>
                OperationDecision.Deny(OperationDecisionReasonCode.InvalidState, "Running 状态禁止复位生产。"),
            OperationCommand.ResetProduction when equipmentState is not (EquipmentState.Idle or EquipmentState.Paused or EquipmentState.Aborted) =>
                OperationDecision.Deny(OperationDecisionReasonCode.InvalidState, "复位生产仅允许在 Idle、Paused 或 Aborted 状态执行。"),
            OperationCommand.ClearAlarm when equipmentState is not (EquipmentState.Idle or EquipmentState.Paused or EquipmentState.Aborted) =>
                OperationDecision.Deny(OperationDecisionReasonCode.InvalidState, "报警处置仅允许在 Idle、Paused 或 Aborted 状态执行。"),
            OperationCommand.StartJog or OperationCommand.ReturnToOrigin or OperationCommand.ManualOutput when equipmentState == EquipmentState.Running =>
                OperationDecision.Deny(OperationDecisionReasonCode.InvalidState, "Running 状态禁止点动、回零和 IO 输出动作。"),
            _ => OperationDecision.Allow(OperationDecisionReasonCode.Allowed)
        };
    }

    /// <summary>
    /// Production and recovery commands need a source matching the authority: Operator or Flow
    /// under Local, HostComputer or ProductionControl under Remote, System under either. Example:
    /// HostComputer under Local authority is denied.
    /// </summary>
    private static OperationDecision ValidateProductionMode(OperationCommand command, CommandSource source, MachineRuntimeState state)
    {
        if (ProductionCommands.Contains(command) || RecoveryCommands.Contains(command))
        {
            if (state.ControlAuthority.Mode == ControlMode.Local &&
                source is CommandSource.Operator or CommandSource.Flow or CommandSource.System)
            {
                return OperationDecision.Allow(OperationDecisionReasonCode.Allowed);
            }

            if (state.ControlAuthority.Mode == ControlMode.Remote &&
                source is CommandSource.HostComputer or CommandSource.ProductionControl or CommandSource.System)
            {
                return OperationDecision.Allow(OperationDecisionReasonCode.Allowed);
            }

            return OperationDecision.Deny(OperationDecisionReasonCode.Unauthorized, "当前命令来源不拥有生产控制权。");
        }

        // These three pass for any source in production mode.
        if (command is OperationCommand.SetMode or OperationCommand.RequestControlAuthority or OperationCommand.UnlockControlAuthority)
        {
            return OperationDecision.Allow(OperationDecisionReasonCode.Allowed);
        }

        return OperationDecision.Deny(OperationDecisionReasonCode.UnsupportedMode, "生产模式不允许该操作。 ");
    }

    /// <summary>
    /// Any source is accepted, but authority must be Local; so under Remote authority even SetMode
    /// is denied, and the mode cannot be switched back.
    /// </summary>
    private static OperationDecision ValidateMaintenanceMode(OperationCommand command, MachineRuntimeState state)
    {
        if (state.ControlAuthority.Mode != ControlMode.Local)
        {
            return OperationDecision.Deny(OperationDecisionReasonCode.Unauthorized, "维护模式只允许本地控制权执行操作。");
        }

        // Production commands other than ResetProduction are not in this list, so starting
        // production is denied in maintenance mode.
        bool allow =
            command is OperationCommand.Maintenance or OperationCommand.Calibration or OperationCommand.ResetProduction ||
            MachineMotionCommands.Contains(command) ||
            RecoveryCommands.Contains(command) ||
            command is OperationCommand.SetMode or OperationCommand.RequestControlAuthority or OperationCommand.UnlockControlAuthority;

        return allow
            ? OperationDecision.Allow(OperationDecisionReasonCode.Allowed)
            : OperationDecision.Deny(OperationDecisionReasonCode.UnsupportedMode, "维护模式不允许该操作。 ");
    }

    /// <summary>
    /// Allows everything the other two modes allow plus the engineering set, but again only under
    /// Local authority.
    /// </summary>
    private static OperationDecision ValidateEngineeringMode(OperationCommand command, MachineRuntimeState state)
    {
        if (state.ControlAuthority.Mode != ControlMode.Local)
        {
            return OperationDecision.Deny(OperationDecisionReasonCode.Unauthorized, "工程模式只允许本地控制权执行操作。");
        }

        bool allow = EngineeringCommands.Contains(command) ||
                     ProductionCommands.Contains(command) ||
                     MachineMotionCommands.Contains(command) ||
                     RecoveryCommands.Contains(command) ||
                     command is OperationCommand.SetMode or OperationCommand.RequestControlAuthority or OperationCommand.UnlockControlAuthority;
        return allow
            ? OperationDecision.Allow(OperationDecisionReasonCode.Allowed)
            : OperationDecision.Deny(OperationDecisionReasonCode.UnsupportedMode, "工程模式不允许该操作。 ");
    }

    /// <summary>
    /// Decides which commands the safety, motion-initialization and alarm checks apply to; mode and
    /// authority commands are not machine actions.
    /// </summary>
    private static bool IsMachineAction(OperationCommand command)
    {
        return ProductionCommands.Contains(command) ||
               RecoveryCommands.Contains(command) ||
               MachineMotionCommands.Contains(command) ||
               command is OperationCommand.RestartFlow or OperationCommand.StartApplicationForSystemStartup;
    }
}
