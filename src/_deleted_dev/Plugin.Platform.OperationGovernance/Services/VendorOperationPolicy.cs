/*
 * Wraps DefaultOperationPolicyService with vendor exemptions based on the current
 * MachineRuntimeState read from the blackboard. Reset commands blocked by alarms or the safety
 * chain are evaluated a second time with those flags cleared. Only a remaining ResetRequired
 * denial can be overridden, depending on the operation mode. Every other result is passed through
 * unchanged.
 */
using SDM.Core.Blackboard;
using SDM.Equipment.Operation;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.OperationGovernance.Services;

/// <summary>
/// 厂商策略包装器。
/// 负责在维护/工程模式下放行整机复位，并在工程模式下放行整机运行/停止/复位。
/// </summary>
[Singleton]
public sealed class VendorOperationPolicy : IOperationPolicyService
{
    /// <summary>
    /// A ResetRequired denial for these commands is overridden only in EngineeringMode.
    /// </summary>
    private static readonly HashSet<OperationCommand> VendorProductionCommands =
    [
        OperationCommand.StartProduction,
        OperationCommand.StopProduction,
        OperationCommand.ResetMachine
    ];

    private readonly DefaultOperationPolicyService _inner;
    private readonly IPlatformBlackboard _blackboard;

    public VendorOperationPolicy(DefaultOperationPolicyService inner, IPlatformBlackboard blackboard)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _blackboard = blackboard ?? throw new ArgumentNullException(nameof(blackboard));
    }

    public OperationDecision CanExecute(OperationCommand command, CommandSource source)
    {
        // One state read serves every evaluation below, so the re-evaluation sees the same mode
        // and flags as the first pass.
        MachineRuntimeState state = _blackboard.Snapshot.GetRequired<MachineRuntimeState>();

        // 1. 基线策略评估
        OperationDecision decision = _inner.Evaluate(command, source, state);

        // 2. 复位类命令忽略报警/安全违规后重新评估
        if (command == OperationCommand.ResetMachine
            && decision.ReasonCode is OperationDecisionReasonCode.BlockingAlarmActive or OperationDecisionReasonCode.SafetyChainOpen)
        {
            // Example: ResetMachine while the safety chain is open is evaluated again with both
            // flags false. Any reason from that pass, such as ResetRequired, replaces the original
            // one.
            decision = _inner.Evaluate(command, source, state with { HasBlockingAlarm = false, HasSafetyViolation = false });
        }
        else if (command == OperationCommand.ServoAlarmReset
            && decision.ReasonCode == OperationDecisionReasonCode.BlockingAlarmActive)
        {
            // Servo alarm reset clears only the blocking-alarm flag, so a safety violation still
            // leads to a denial.
            decision = _inner.Evaluate(command, source, state with { HasBlockingAlarm = false });
        }

        // 3. 只对需要复位的拦截做厂商豁免
        if (decision.Allowed || decision.ReasonCode != OperationDecisionReasonCode.ResetRequired)
        {
            // Allowed results and denials other than ResetRequired are returned as-is.
            return decision;
        }

        if (command == OperationCommand.ResetMachine
            && state.OperationMode is OperationMode.MaintenanceMode or OperationMode.EngineeringMode)
        {
            // The whole-machine reset is exempted in both maintenance and engineering mode.
            return OperationDecision.Allow(OperationDecisionReasonCode.Allowed, "维护/工程模式放行整机复位。");
        }

        // Outside engineering mode, or for commands outside the vendor set, the ResetRequired
        // denial stands.
        if (state.OperationMode != OperationMode.EngineeringMode || !VendorProductionCommands.Contains(command))
        {
            return decision;
        }

        return OperationDecision.Allow(OperationDecisionReasonCode.Allowed, "厂商模式（工程模式）放行整机运行/停止/复位。");
    }

    public void EnsureCanExecute(OperationCommand command, CommandSource source)
    {
        // This path throws on denial but writes no audit record.
        OperationDecision decision = CanExecute(command, source);
        if (!decision.Allowed)
        {
            throw new OperationPolicyDeniedException(command, decision);
        }
    }
}
