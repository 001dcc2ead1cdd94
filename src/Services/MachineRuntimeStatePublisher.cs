using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Blackboard;
using SDM.Core.Events;
using SDM.Core.Hosting;
using SDM.Equipment.Events;
using SDM.Equipment.Operation;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Safety.Abstractions;
using System.Threading;
using SDM.Motion.Abstractions;

namespace Plugin.Platform.OperationGovernance.Services;

/// <summary>
/// Keeps a MachineRuntimeState on the blackboard, rebuilt in full on every subscribed event.
/// </summary>
[Singleton]
public sealed class MachineRuntimeStatePublisher : IDisposable
{
    private readonly IOperationGate _operations;
    private readonly IPlatformBlackboardWriter _blackboard;
    /// <summary>
    /// Lazy services resolve on the first report. Start reports at once, so both must be resolvable
    /// when Start runs.
    /// </summary>
    private readonly Lazy<SDM.Equipment.Parts.IDevicePartTree> _deviceTree;
    private readonly Lazy<IMotionRuntimeService> _motion;
    private readonly IAlarmSystem _alarms;
    private readonly IEmergencyStopLatch _emergencyStop;
    private readonly IEventAggregator _events;
    private readonly List<IDisposable> _subscriptions = [];
    private long _sequence;

    public MachineRuntimeStatePublisher(
        IOperationGate operations,
        IPlatformBlackboardWriter blackboard,
        Lazy<SDM.Equipment.Parts.IDevicePartTree> deviceTree,
        Lazy<IMotionRuntimeService> motion,
        IAlarmSystem alarms,
        IEmergencyStopLatch emergencyStop,
        IEventAggregator events)
    {
        _operations = operations;
        _blackboard = blackboard;
        _deviceTree = deviceTree;
        _motion = motion;
        _alarms = alarms;
        _emergencyStop = emergencyStop;
        _events = events;
    }

    public void Start()
    {
        // A second Start while subscribed does nothing. After Dispose the list is empty, so Start
        // subscribes again.
        if (_subscriptions.Count > 0) return;
        _subscriptions.Add(_events.GetEvent<PubSubEvent<EqpStateChangedEvent>>().Subscribe(_ => ReportCurrentState()));
        _subscriptions.Add(_events.GetEvent<PubSubEvent<AlarmChangedEvent>>().Subscribe(_ => ReportCurrentState()));
        _subscriptions.Add(_events.GetEvent<PubSubEvent<ControlAuthorityChangedEvent>>().Subscribe(_ => ReportCurrentState()));
        _subscriptions.Add(_events.GetEvent<PubSubEvent<OperationModeChangedEvent>>().Subscribe(_ => ReportCurrentState()));
        _subscriptions.Add(_events.GetEvent<PubSubEvent<HostLifecycleEvent>>().Subscribe(OnHostLifecycleChanged));
        // Initial report, so the blackboard holds a state before any event arrives.
        ReportCurrentState();
    }

    private void OnHostLifecycleChanged(HostLifecycleEvent lifecycle)
    {
        if (lifecycle.Phase == HostLifecyclePhase.ApplicationReady)
            ReportCurrentState();
    }

    /// <summary>
    /// Sequence starts at 1 and rises by one per report, e.g. the third report carries 3. The
    /// emergency-stop latch fills HasSafetyViolation, and only Critical alarms count as blocking.
    /// </summary>
    private void ReportCurrentState()
        => _blackboard.Report(new MachineRuntimeState(
            _deviceTree.Value.Current.StateMachine.CurrentState,
            _operations.CurrentMode,
            _operations.Authority,
            _alarms.HasAlarm(SDM.Core.Enums.AlarmLevel.Critical),
            _emergencyStop.IsActive,
            Interlocked.Increment(ref _sequence),
            DateTimeOffset.Now,
            IsMotionInitialized: _motion.Value.IsInitialized));
    /// <summary>
    /// Clearing after disposal makes a repeated Dispose a no-op and allows Start to resubscribe.
    /// </summary>
    public void Dispose()
    {
        foreach (var s in _subscriptions) s.Dispose(); _subscriptions.Clear();
    }
}
