// 替身：SDM 宿主程序的流程项目契约（宿主不在本仓库）。
using SDM.Flow.Models;

namespace SDM.Flow.Abstractions;

public interface IFlowProjectActivationService
{
    FlowProjectReadiness Readiness { get; }
}
