// Stand-in for Prism (Prism.Ioc): written for this project from its callers, not Prism's code.
using System;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        /// <summary>
        /// Resolve&lt;T&gt; is an interface member in this stub; in Prism it is an extension method
        /// over Resolve(Type).
        /// </summary>
        T Resolve<T>();
        object Resolve(Type type);
        object Resolve(Type type, string name);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry RegisterInstance<TInterface>(TInterface instance);
        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry Register<TFrom, TTo>(string name) where TTo : TFrom;
        IContainerRegistry Register(Type from, Type to, string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
    }

    public static class IContainerRegistryExtensions
    {
        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string name = null)
        {
            RegisterViewWithViewModel(registry, typeof(TView), typeof(TViewModel), name);
        }

        public static void RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string name = null)
            where TViewModel : IDialogAware
        {
            RegisterViewWithViewModel(registry, typeof(TView), typeof(TViewModel), name);
        }

        public static void RegisterDialogWindow<TWindow>(this IContainerRegistry registry) where TWindow : IDialogWindow
        {
            registry.Register<IDialogWindow, TWindow>();
        }

        private static void RegisterViewWithViewModel(IContainerRegistry registry, Type viewType, Type viewModelType, string name)
        {
            registry.Register(typeof(object), viewType, string.IsNullOrEmpty(name) ? viewType.Name : name);
            ViewModelLocationProvider.Register(viewType.ToString(), viewModelType);
        }
    }
}
