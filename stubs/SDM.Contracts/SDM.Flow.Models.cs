// 替身：SDM 宿主程序的流程项目就绪状态（宿主不在本仓库）。
namespace SDM.Flow.Models;

public sealed record FlowProjectReadiness(bool IsReady, string Reason);
