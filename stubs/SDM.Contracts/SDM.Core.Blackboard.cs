// 替身：SDM 宿主程序的平台黑板契约（宿主不在本仓库）。
namespace SDM.Core.Blackboard;

public interface IPlatformBlackboard
{
    IBlackboardSnapshot Snapshot { get; }
}

public interface IBlackboardSnapshot
{
    bool TryGet<T>(out T? value);
    T GetRequired<T>();
}

public interface IPlatformBlackboardWriter
{
    void Report<T>(T value) where T : notnull;
}
