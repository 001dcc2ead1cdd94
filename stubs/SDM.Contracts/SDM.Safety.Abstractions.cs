// 替身：SDM 宿主程序的安全契约（宿主不在本仓库）。
namespace SDM.Safety.Abstractions;

public interface IEmergencyStopLatch
{
    bool IsActive { get; }
}
