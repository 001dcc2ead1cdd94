// 替身：SDM 宿主程序的设备状态契约（宿主不在本仓库）。
namespace SDM.Equipment.States;

public enum EquipmentState { Idle, Running, Paused, Aborted, Fault }
