using Prism.Ioc;
using Prism.Modularity;

namespace Pegasus.Client.Modules.Protein
{
    public class ProteinModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {

        }
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {

        }

    }
}
