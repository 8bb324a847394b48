// Stand-in for Prism (Prism.Modularity): written for this project from its callers, not Prism's code.
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        void OnInitialized(IContainerProvider containerProvider);
        void RegisterTypes(IContainerRegistry containerRegistry);
    }
}
