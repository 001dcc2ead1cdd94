// 替身：SDM 宿主程序的设备事件契约（宿主不在本仓库）。
using SDM.Equipment.States;

namespace SDM.Equipment.Events;

public sealed record EqpStateChangedEvent(EquipmentState State);
