// 替身：SDM 宿主程序的报警等级（宿主不在本仓库）。
namespace SDM.Core.Enums;

public enum AlarmLevel { Critical }
