// 替身：SDM 宿主程序的运动控制契约（宿主不在本仓库）。
namespace SDM.Motion.Abstractions;

public interface IMotionRuntimeService
{
    bool IsInitialized { get; }
}
