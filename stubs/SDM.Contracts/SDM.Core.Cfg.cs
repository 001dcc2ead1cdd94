// 替身：SDM 宿主程序的配置文件契约（宿主不在本仓库）。
namespace SDM.Core.Cfg;

[AttributeUsage(AttributeTargets.Class)]
public sealed class CfgPathAttribute(string path) : Attribute
{
    public string Path { get; } = path;
}

public enum CfgScope { Machine }

public interface ICfgFile
{
    T Load<T>(string fileName, CfgScope scope) where T : new();
    void Save<T>(string fileName, T value, CfgScope scope);
}
