// 替身：机台（报警、急停、运动、设备状态、流程项目就绪），都是可设置的朴素状态；默认是健康的空闲机台。
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Equipment.Events;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using SDM.Motion.Abstractions;
using SDM.Safety.Abstractions;

namespace SDM.Host;

public sealed class MachineStandIn(IEventAggregator events)
    : IAlarmSystem, IEmergencyStopLatch, IMotionRuntimeService, IDevicePartTree, IDevicePart, IEquipmentStateMachine, IFlowProjectActivationService
{
    private EquipmentState _equipmentState = EquipmentState.Idle;
    private AlarmLevel? _activeAlarm;

    /// <summary>设备状态，改变时发布 EqpStateChangedEvent。</summary>
    public EquipmentState EquipmentState
    {
        get => _equipmentState;
        set
        {
            _equipmentState = value;
            events.GetEvent<PubSubEvent<EqpStateChangedEvent>>().Publish(new EqpStateChangedEvent(value));
        }
    }

    /// <summary>当前报警等级，改变时发布 AlarmChangedEvent。</summary>
    public AlarmLevel? ActiveAlarm
    {
        get => _activeAlarm;
        set
        {
            _activeAlarm = value;
            events.GetEvent<PubSubEvent<AlarmChangedEvent>>().Publish(new AlarmChangedEvent());
        }
    }

    public bool EmergencyStop { get; set; }

    public bool MotionInitialized { get; set; } = true;

    public FlowProjectReadiness Readiness { get; set; } = new(true, "流程项目已就绪。");

    public bool HasAlarm(AlarmLevel level) => _activeAlarm == level;

    bool IEmergencyStopLatch.IsActive => EmergencyStop;
    bool IMotionRuntimeService.IsInitialized => MotionInitialized;
    IDevicePart IDevicePartTree.Current => this;
    IEquipmentStateMachine IDevicePart.StateMachine => this;
    EquipmentState IEquipmentStateMachine.CurrentState => _equipmentState;
}
