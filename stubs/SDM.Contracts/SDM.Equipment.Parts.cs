// 替身：SDM 宿主程序的设备部件树契约（宿主不在本仓库），只含插件读取的当前设备状态。
using SDM.Equipment.States;

namespace SDM.Equipment.Parts;

public interface IDevicePartTree
{
    IDevicePart Current { get; }
}

public interface IDevicePart
{
    IEquipmentStateMachine StateMachine { get; }
}

public interface IEquipmentStateMachine
{
    EquipmentState CurrentState { get; }
}
