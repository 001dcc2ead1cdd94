// 替身：Prism 容器契约（Prism 不在本机可取的源中），由替身宿主实现。
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

public interface IContainerRegistry
{
    /// <summary>
    /// Prism's own IContainerRegistry has no Populate member and takes registrations through its
    /// Register methods, while this stub takes a whole IServiceCollection instead.
    /// </summary>
    void Populate(IServiceCollection services);
}

public interface IContainerProvider
{
    T Resolve<T>();
}
