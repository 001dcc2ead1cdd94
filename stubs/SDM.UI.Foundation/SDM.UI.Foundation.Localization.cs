// 替身：SDM 宿主程序的本地化（宿主不在本仓库）；此处没有语言包，总是返回默认文本。
using System.Reflection;

namespace SDM.UI.Foundation.Localization;

public static class Loc
{
    public static string T(string key, string fallback) => fallback;
}

public interface ILocalizationService
{
    void RegisterResourceProviders(string name, Assembly assembly);
}
