/*
 * Checks OperationRules.Evaluate against a table of command, source and state cases, and checks
 * refusal paths of the operation gate and the mode settings view model. The rule theory builds a
 * MachineRuntimeState from space-separated flags and compares both the allowed result and the
 * reason code. The other tests either construct the gate by hand or start the real module through
 * TestHost with chosen roles or a configured mode.
 */
using System.IO;
using Plugin.Platform.OperationGovernance.Services;
using Plugin.Platform.OperationGovernance.ViewModels;
using Prism.Events;
using SDM.Equipment.Operation;
using SDM.Equipment.States;
using SDM.Flow.Abstractions;
using SDM.Host;
using Code = SDM.Equipment.Operation.OperationDecisionReasonCode;

namespace Plugin.Platform.OperationGovernance.Tests;

/// <summary>作业所依赖的规则分支与门禁的错误路径。</summary>
public class RuleTests
{
    /// <param name="flags">状态标志：设备状态、操作模式、控制权的枚举名，以及 alarm、safety、nomotion。</param>
    [Theory]
    [InlineData(OperationCommand.StopApplicationForSystemExit, CommandSource.Operator, "", Code.Unauthorized)]
    [InlineData(OperationCommand.StopApplicationForSystemExit, CommandSource.System, "Locked", Code.Allowed)]
    [InlineData(OperationCommand.StartApplicationForSystemStartup, CommandSource.System, "safety", Code.SafetyViolation)]
    [InlineData(OperationCommand.StartProduction, CommandSource.Operator, "Locked", Code.AuthorityLocked)]
    [InlineData(OperationCommand.UnlockControlAuthority, CommandSource.Operator, "Maintenance Locked", Code.Allowed)]
    [InlineData(OperationCommand.StartProduction, CommandSource.Operator, "safety", Code.SafetyViolation)]
    [InlineData(OperationCommand.ResetProduction, CommandSource.Operator, "safety", Code.Allowed)]
    [InlineData(OperationCommand.StartJog, CommandSource.Operator, "Maintenance nomotion", Code.RuntimeNotReady)]
    [InlineData(OperationCommand.StartJog, CommandSource.Operator, "Maintenance", Code.Allowed)]
    [InlineData(OperationCommand.StartProduction, CommandSource.Operator, "alarm", Code.BlockingAlarmPresent)]
    [InlineData(OperationCommand.ClearAlarm, CommandSource.Operator, "alarm", Code.Allowed)]
    [InlineData(OperationCommand.StartProduction, CommandSource.Operator, "Paused", Code.InvalidState)]
    [InlineData(OperationCommand.PauseProduction, CommandSource.Operator, "Idle", Code.InvalidState)]
    [InlineData(OperationCommand.ResumeProduction, CommandSource.Operator, "Running", Code.InvalidState)]
    [InlineData(OperationCommand.ResetProduction, CommandSource.Operator, "Running", Code.InvalidState)]
    [InlineData(OperationCommand.ResetProduction, CommandSource.Operator, "Fault", Code.InvalidState)]
    [InlineData(OperationCommand.ClearAlarm, CommandSource.Operator, "Running", Code.InvalidState)]
    [InlineData(OperationCommand.StartJog, CommandSource.Operator, "Engineering Running", Code.InvalidState)]
    [InlineData(OperationCommand.StartProduction, CommandSource.Flow, "", Code.Allowed)]
    [InlineData(OperationCommand.StartProduction, CommandSource.HostComputer, "", Code.Unauthorized)]
    [InlineData(OperationCommand.StopProduction, CommandSource.ProductionControl, "Remote", Code.Allowed)]
    [InlineData(OperationCommand.SetMode, CommandSource.HostComputer, "Remote", Code.Allowed)]
    [InlineData(OperationCommand.Calibration, CommandSource.Operator, "", Code.UnsupportedMode)]
    [InlineData(OperationCommand.Calibration, CommandSource.Operator, "Maintenance Remote", Code.Unauthorized)]
    [InlineData(OperationCommand.StartProduction, CommandSource.Operator, "Maintenance", Code.UnsupportedMode)]
    [InlineData(OperationCommand.EditFlowParameters, CommandSource.Operator, "Engineering Remote", Code.Unauthorized)]
    [InlineData(OperationCommand.EditFlowParameters, CommandSource.Operator, "Engineering", Code.Allowed)]
    public void OperationRules_Decide(OperationCommand command, CommandSource source, string flags, Code expected)
    {
        // An empty flags string yields an empty array, so every state field below falls back to
        // its default.
        string[] set = flags.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Returns the first flag that parses as a member name of T, else fallback; each enum type
        // picks its own flag independently, so "Maintenance Locked" can set the operation mode and
        // the control mode from one string, and flags naming no member of T are skipped.
        T Pick<T>(T fallback) where T : struct, Enum
            => set.Select(flag => Enum.TryParse(flag, out T value) ? value : (T?)null).FirstOrDefault(value => value.HasValue) ?? fallback;
        // Defaults are Idle, Production and Local; alarm, safety and nomotion are matched as exact
        // lowercase words, so "Safety" would not set the safety flag.
        var state = new MachineRuntimeState(
            Pick(EquipmentState.Idle),
            Pick(OperationMode.Production),
            new CtrlAuthoritySnapshot(Pick(ControlMode.Local), "tester", null, DateTimeOffset.Now),
            set.Contains("alarm"),
            set.Contains("safety"),
            1,
            DateTimeOffset.Now,
            IsMotionInitialized: !set.Contains("nomotion"));

        OperationDecision decision = OperationRules.Evaluate(command, source, state);

        // Comparing a tuple makes one assertion check that Allowed is true exactly when the
        // expected code is Allowed, and a failure shows both values together.
        Assert.Equal((expected == Code.Allowed, expected), (decision.Allowed, decision.ReasonCode));
    }

    [Fact]
    public void Gate_RefusesWithoutRuntimeState()
    {
        var events = new EventAggregator();
        var reporter = new ConsoleReporter(TextWriter.Null);
        // Built by hand rather than through TestHost so that nothing writes a runtime state into
        // the fresh blackboard; the same reporter fills both reporter parameters.
        var gate = new OperationGate(
            new PlatformBlackboard(),
            new Lazy<IFlowProjectActivationService>(new MachineStandIn(events)),
            new JsonCfgFile(Directory.CreateTempSubdirectory("og-tests-").FullName),
            new SecurityService("tester", []),
            new RefusingTokenService(),
            reporter,
            events,
            reporter);

        // With no runtime state, even a stop command is expected to be refused as RuntimeNotReady
        // instead of being judged by the rules.
        Assert.Equal(Code.RuntimeNotReady, gate.CanExecute(OperationCommand.StopProduction).ReasonCode);
    }

    [Fact]
    public async Task Gate_InvalidConfiguredModeThrowsAtStart()
    {
        // The mode is written to the config file before the module starts, so the exception is
        // expected from startup itself, not from a later call.
        await Assert.ThrowsAsync<InvalidOperationException>(() => TestHost.StartAsync(mode: "Turbo"));
    }

    [Fact]
    public async Task Gate_SwitchModeNeedsPeOrVendorRole()
    {
        // Admin alone lacks the PE or vendor role that the test name requires for switching modes.
        var host = await TestHost.StartAsync(roles: ["Admin"]);

        Assert.Equal(Code.Unauthorized, host.Resolve<IOperationGate>().SwitchMode(OperationMode.Maintenance).ReasonCode);
    }

    [Fact]
    public async Task ViewModel_OnlyAdminMayChangePassword()
    {
        var host = await TestHost.StartAsync(roles: ["PE"]);
        var viewModel = host.Resolve<OperationModeSettingsViewModel>();

        // Both fields get the same value so a password mismatch cannot be why the command is
        // disabled; only the PE role should block it.
        viewModel.NewPassword = viewModel.ConfirmPassword = "first";

        Assert.False(viewModel.ChangePasswordCommand.CanExecute(null));
    }
}
