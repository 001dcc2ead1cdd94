/*
 * Checks the operation-governance plugin through the host that TestHost.StartAsync returns. Each
 * test starts its own host, resolves the gate, the participant or the view model from its
 * container, and then drives machine state, control authority and events. The tests read the
 * effects from outside: the blackboard's MachineRuntimeState and its Sequence, event
 * subscriptions, the console output where log, audit and toast lines land, and view-model
 * notifications. The host's RefusingTokenService always refuses, so licence-dependent commands and
 * mode switches are expected to end in OperationPolicyViolation. That fixed refusal lets the tests
 * see which checks run before the licence check.
 */
using System.IO;
using Plugin.Platform.OperationGovernance.Services;
using Plugin.Platform.OperationGovernance.ViewModels;
using Prism.Events;
using SDM.Core.Blackboard;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Core.Hosting;
using SDM.Equipment.Operation;
using SDM.Equipment.States;
using SDM.Plugin.Abstractions;
using SDM.Plugin.SDK;
using Code = SDM.Equipment.Operation.OperationDecisionReasonCode;

namespace Plugin.Platform.OperationGovernance.Tests;

/// <summary>每个作业一个测试，经由替身宿主加载的真实模块。</summary>
public class JobTests
{
    [Fact]
    public async Task Job1_LoadRegistersGateParticipantViewModelSettingsPageAndResources()
    {
        var host = await TestHost.StartAsync();

        // Passes only if the interface registration hands back the concrete singleton rather than
        // building a second gate; with two instances, authority and mode changes made through one
        // would not be seen through the other.
        Assert.Same(host.Resolve<OperationGate>(), host.Resolve<IOperationGate>());
        // Resolve goes through GetRequiredService, which returns the last registration when
        // several exist, so this checks that the participant registered last carries this plugin's
        // Id.
        Assert.Equal("Plugin.Platform.OperationGovernance", host.Resolve<ISdmRuntimeParticipant>().Descriptor.Id);
        Assert.NotNull(host.Resolve<OperationModeSettingsViewModel>());
        // Assert.Single fails if the module registers no SettingViewRegistration or more than one.
        SettingViewDef page = Assert.Single(host.Resolve<IEnumerable<SettingViewRegistration>>()).Definition;
        Assert.Equal(("OperationMode", "System", OperationMode.Maintenance), (page.SettingId, page.SectionId, page.MinOperationMode));
        // Providers is a dictionary keyed by the name given to RegisterResourceProviders, so a
        // later registration under the same name would replace this assembly and fail the check.
        Assert.Same(typeof(OperationGovernanceModule).Assembly, host.Localization.Providers["OperationGovernance"]);
    }

    [Fact]
    public async Task Job2_ParticipantStartsPublisherAndStopDisposesIt()
    {
        var host = await TestHost.StartAsync();
        var blackboard = host.Resolve<IPlatformBlackboard>();
        // GetRequired throws KeyNotFoundException when nothing of this type was reported, so this
        // line also requires that starting the host already published a MachineRuntimeState.
        long sequence = blackboard.Snapshot.GetRequired<MachineRuntimeState>().Sequence;

        // Stops only the participant, not the host, so the service provider stays alive and the
        // blackboard can still be read afterwards.
        await host.Resolve<ISdmRuntimeParticipant>().StopAsync(CancellationToken.None);
        // This setter publishes EqpStateChangedEvent; if the stopped participant still listened,
        // its republish would raise the sequence and the next assertion would fail.
        host.Machine.EquipmentState = EquipmentState.Running;

        Assert.Equal(sequence, blackboard.Snapshot.GetRequired<MachineRuntimeState>().Sequence);
    }

    [Fact]
    public async Task Job3_StateIsRepublishedOnEachChange()
    {
        // Motion is marked uninitialised before start so the final state can show
        // IsMotionInitialized false instead of the machine's default true.
        var host = await TestHost.StartAsync(machine: m => m.MotionInitialized = false);
        var blackboard = host.Resolve<IPlatformBlackboard>();
        MachineRuntimeState Current() => blackboard.Snapshot.GetRequired<MachineRuntimeState>();
        long sequence = Current().Sequence;

        host.Machine.EquipmentState = EquipmentState.Fault;
        host.Machine.ActiveAlarm = AlarmLevel.Critical;
        host.Resolve<IOperationGate>().RequestRemote("MES");
        host.Events.GetEvent<PubSubEvent<OperationModeChangedEvent>>().Publish(new OperationModeChangedEvent(OperationMode.Maintenance));
        // EmergencyStop is a plain property on MachineStandIn and publishes no event, so this step
        // adds nothing to the sequence; the flag is only read by the republish that the lifecycle
        // event triggers next.
        host.Machine.EmergencyStop = true;
        host.Events.GetEvent<PubSubEvent<HostLifecycleEvent>>().Publish(new HostLifecycleEvent(HostLifecyclePhase.ApplicationReady));

        MachineRuntimeState state = Current();
        // Five republishes: the equipment state, the alarm, the remote request, the mode event and
        // the lifecycle event each add one, giving sequence + 5; the emergency-stop assignment
        // adds none.
        Assert.Equal(sequence + 5, state.Sequence);
        // The mode is expected to stay Production although the published event carried
        // Maintenance, so that event only triggers a republish and does not set the mode; control
        // mode is Remote from the earlier request.
        Assert.Equal((EquipmentState.Fault, OperationMode.Production, ControlMode.Remote), (state.EquipmentState, state.OperationMode, state.ControlAuthority.Mode));
        // The Critical alarm is expected to count as blocking, and HasSafetyViolation is expected
        // true once the emergency stop is set and the lifecycle event has forced a republish.
        Assert.Equal((true, true, false), (state.HasBlockingAlarm, state.HasSafetyViolation, state.IsMotionInitialized));
    }

    /// <summary>
    /// A configured Maintenance start mode is honoured, while a configured Engineering start mode
    /// is expected to come up as Production.
    /// </summary>
    [Theory]
    [InlineData("Maintenance", OperationMode.Maintenance)]
    [InlineData("Engineering", OperationMode.Production)]
    public async Task Job4_StartModeComesFromConfiguration(string configured, OperationMode expected)
    {
        var host = await TestHost.StartAsync(mode: configured);

        Assert.Equal(expected, host.Resolve<IOperationGate>().CurrentMode);
    }

    [Fact]
    public async Task Job5_GateChecksProjectReadinessThenLicence()
    {
        var host = await TestHost.StartAsync();
        var gate = host.Resolve<IOperationGate>();

        // Emergency stop is expected to pass with its own bypass code even though the licence
        // service refuses.
        Assert.Equal(Code.EmergencyStopBypass, gate.CanExecute(OperationCommand.EmergencyStop).ReasonCode);
        // StopProduction is expected to pass without a licence, while StartProduction is refused
        // on licence grounds with OperationPolicyViolation.
        Assert.True(gate.CanExecute(OperationCommand.StopProduction).Allowed);
        Assert.Equal(Code.OperationPolicyViolation, gate.CanExecute(OperationCommand.StartProduction).ReasonCode);

        // Readiness is a settable property on the machine, and the gate is expected to pass its
        // IsReady and Reason straight through.
        host.Machine.Readiness = new(false, "未加载流程项目。");
        Assert.Equal((false, "未加载流程项目。"), (gate.IsReady, gate.ReadinessReason));
        OperationDecision decision = gate.CanExecute(OperationCommand.StartProduction);
        // The licence would still refuse, yet the code is RuntimeNotReady with the project's
        // reason, which shows readiness is checked before the licence.
        Assert.Equal((Code.RuntimeNotReady, "未加载流程项目。"), (decision.ReasonCode, decision.Message));
    }

    [Fact]
    public async Task Job6_EnsureThrowsAndAuditsOnlyLicenceDenials()
    {
        var output = new StringWriter();
        var host = await TestHost.StartAsync(output: output);
        var gate = host.Resolve<IOperationGate>();

        // The decision is discarded; only the absence of an audit line matters, so CanExecute on
        // its own must not write to the audit log.
        gate.CanExecute(OperationCommand.StartProduction);
        Assert.DoesNotContain("[审计]", output.ToString());
        // Must not throw, because an allowed command passes EnsureCanExecute silently.
        gate.EnsureCanExecute(OperationCommand.StopProduction);

        // The thrown exception carries the decision, so callers can read the reason code from it.
        var denied = Assert.Throws<OperationPolicyDeniedException>(() => gate.EnsureCanExecute(OperationCommand.StartProduction));
        Assert.Equal(Code.OperationPolicyViolation, denied.Decision.ReasonCode);
        Assert.Contains("[警告] 授权状态阻断操作: Command=StartProduction", output.ToString());
        // ConsoleReporter writes an audit line as user, action, result and detail, so this expects
        // Username tester, Action Operation.StartProduction and Result Failure.
        Assert.Contains("[审计] tester Operation.StartProduction Failure", output.ToString());
    }

    [Fact]
    public async Task Job7_AuthorityChangesArePublishedAndApplied()
    {
        var host = await TestHost.StartAsync();
        var gate = host.Resolve<IOperationGate>();
        var published = new List<ControlMode>();
        // Records the mode of every ControlAuthorityChangedEvent so the final assertion can tell
        // which calls published and which did not.
        host.Events.GetEvent<PubSubEvent<ControlAuthorityChangedEvent>>().Subscribe(e => published.Add(e.Snapshot.Mode));

        gate.RequestRemote("MES");
        // Under remote control an operator command is expected to be refused as Unauthorized,
        // while the same command from HostComputer is allowed.
        Assert.Equal(Code.Unauthorized, gate.CanExecute(OperationCommand.StopProduction).ReasonCode);
        Assert.True(gate.CanExecute(OperationCommand.StopProduction, CommandSource.HostComputer).Allowed);
        gate.Lock("tester", "检修");
        // While locked even the host computer is refused, but the operator's unlock command must
        // stay allowed so the lock can be lifted.
        Assert.Equal(Code.AuthorityLocked, gate.CanExecute(OperationCommand.StopProduction, CommandSource.HostComputer).ReasonCode);
        Assert.True(gate.CanExecute(OperationCommand.UnlockControlAuthority).Allowed);
        // Requesting remote control while locked is expected to throw and to publish nothing.
        Assert.Throws<InvalidOperationException>(() => gate.RequestRemote("MES"));
        gate.Unlock("tester");
        gate.RequestLocal("operator");

        // A blank lock reason or a blank owner is expected to throw ArgumentException and to
        // publish nothing.
        Assert.Throws<ArgumentException>(() => gate.Lock("tester", " "));
        Assert.Throws<ArgumentException>(() => gate.RequestRemote(" "));

        // Four events: Remote from the request, Locked, Local from Unlock and Local again from
        // RequestLocal; the throwing calls add none, and a repeated Local is still published.
        Assert.Equal([ControlMode.Remote, ControlMode.Locked, ControlMode.Local, ControlMode.Local], published);
        // The last successful request sets the owner, so it is operator and not tester from the
        // unlock.
        Assert.Equal("operator", gate.Authority.Owner);
    }

    [Fact]
    public async Task Job8_SwitchModeChecksSameModeStateAuthorityAndLicence()
    {
        // Starts in Maintenance as a PE user; after each denial below, the mode must still be
        // Maintenance, which the last assertion checks.
        var host = await TestHost.StartAsync(roles: ["PE"], mode: "Maintenance");
        var gate = host.Resolve<IOperationGate>();

        // Switching to the current mode is expected to be allowed, not rejected.
        Assert.True(gate.SwitchMode(OperationMode.Maintenance).Allowed);
        host.Machine.EquipmentState = EquipmentState.Running;
        // A running machine is expected to block leaving Maintenance with InvalidState.
        Assert.Equal(Code.InvalidState, gate.SwitchMode(OperationMode.Production).ReasonCode);
        host.Machine.EquipmentState = EquipmentState.Aborted;
        gate.Lock("tester", "检修");
        // With the machine Aborted and authority locked, the expected reason is AuthorityLocked.
        Assert.Equal(Code.AuthorityLocked, gate.SwitchMode(OperationMode.Production).ReasonCode);
        gate.Unlock("tester");
        // Once unlocked, Engineering is expected to be refused on licence grounds with
        // OperationPolicyViolation.
        Assert.Equal(Code.OperationPolicyViolation, gate.SwitchMode(OperationMode.Engineering).ReasonCode);
        Assert.Equal(OperationMode.Maintenance, gate.CurrentMode);
    }

    [Fact]
    public async Task Job9_ModePageShowsModeAndToastsFailedSwitch()
    {
        var host = await TestHost.StartAsync(roles: ["PE"], mode: "Maintenance");
        var viewModel = host.Resolve<OperationModeSettingsViewModel>();
        var toasts = new List<ToastNotificationEvent>();
        host.Events.GetEvent<PubSubEvent<ToastNotificationEvent>>().Subscribe(toasts.Add);
        var raised = new List<string?>();
        viewModel.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        int commandChanges = 0;
        // Counting starts before the Execute call, so the expected total of one means the failed
        // switch raised no CanExecuteChanged and the refresh raised it once.
        viewModel.ExitToProductionCommand.CanExecuteChanged += (_, _) => commandChanges++;

        Assert.Equal((OperationMode.Maintenance, "维护"), (viewModel.CurrentMode, viewModel.CurrentModeDisplay));
        Assert.True(viewModel.EnterEngineeringCommand.CanExecute(null));
        Assert.False(viewModel.ExitToProductionCommand.CanExecute(null));

        // Called directly rather than through a bound control that would honour CanExecute, so the
        // disabled command still runs and its denial becomes a warning toast.
        viewModel.ExitToProductionCommand.Execute(null);
        ToastNotificationEvent toast = Assert.Single(toasts);
        Assert.Equal(ToastLevel.Warning, toast.Level);
        // Compares against a fresh SwitchMode call, which relies on the same denial giving the
        // same message each time.
        Assert.Equal(host.Resolve<IOperationGate>().SwitchMode(OperationMode.Production).Message, toast.Message);

        viewModel.RefreshModeState();
        Assert.Contains(nameof(viewModel.CurrentModeDisplay), raised);
        Assert.Equal(1, commandChanges);
    }

    [Fact]
    public async Task Job10_AdminChangesEngineeringPassword()
    {
        var host = await TestHost.StartAsync(roles: ["Admin"]);
        var viewModel = host.Resolve<OperationModeSettingsViewModel>();
        var toasts = new List<ToastNotificationEvent>();
        host.Events.GetEvent<PubSubEvent<ToastNotificationEvent>>().Subscribe(toasts.Add);

        viewModel.NewPassword = "first";
        viewModel.ConfirmPassword = "other";
        Assert.False(viewModel.ChangePasswordCommand.CanExecute(null));
        viewModel.ConfirmPassword = "first";
        // No password is configured yet, so InMemoryEngineeringPasswordService accepts the new one
        // without checking an old password.
        viewModel.ChangePasswordCommand.Execute(null);

        Assert.True(viewModel.IsPasswordConfigured);
        // After a successful change, both entry fields are expected to be cleared to empty
        // strings.
        Assert.Equal(("", ""), (viewModel.NewPassword, viewModel.ConfirmPassword));
        Assert.Equal("工程密码已更新。", Assert.Single(toasts).Message);

        viewModel.NewPassword = viewModel.ConfirmPassword = "second";
        // With a password now configured and no old password entered, the command is expected to
        // be disabled.
        Assert.False(viewModel.ChangePasswordCommand.CanExecute(null));
        viewModel.OldPassword = "wrong";
        // The in-memory service refuses a change when a password is configured and the old one
        // differs, so this run is expected to fail and show the failure message.
        viewModel.ChangePasswordCommand.Execute(null);
        Assert.Equal("修改失败：旧密码错误或新密码无效。", viewModel.StatusMessage);
        // The stored password is still first, which shows the failed change left the service
        // untouched.
        Assert.True(host.Resolve<SDM.Core.Abstractions.IEngineeringPasswordService>().Verify("first"));
    }
}
