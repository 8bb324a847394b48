// Stand-in for Prism (Prism.Unity): written for this project from its callers, not Prism's code.
using System;
using System.Collections.Generic;
using CommonServiceLocator;
using Prism.Ioc;
using Unity;

namespace Prism.Unity
{
    public class UnityContainerExtension : IContainerExtension
    {
        public UnityContainerExtension()
        {
            Instance = new UnityContainer();
            Instance.RegisterInstance<IContainerExtension>(this);
            Instance.RegisterInstance<IContainerProvider>(this);
            Instance.RegisterInstance<IContainerRegistry>(this);
        }

        public IUnityContainer Instance { get; }

        public IContainerRegistry RegisterInstance<TInterface>(TInterface instance)
        {
            Instance.RegisterInstance<TInterface>(instance);
            return this;
        }

        public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterSingleton<TFrom, TTo>();
            return this;
        }

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterType<TFrom, TTo>();
            return this;
        }

        public IContainerRegistry Register<TFrom, TTo>(string name) where TTo : TFrom
        {
            Instance.RegisterType<TFrom, TTo>(name);
            return this;
        }

        public IContainerRegistry Register(Type from, Type to, string name)
        {
            Instance.RegisterType(from, to, name);
            return this;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T), null);
        public object Resolve(Type type) => Resolve(type, null);
        public object Resolve(Type type, string name) => Instance.Resolve(type, name);
    }

    public class UnityServiceLocatorAdapter : ServiceLocatorImplBase
    {
        private readonly IUnityContainer _container;

        public UnityServiceLocatorAdapter(IUnityContainer container)
        {
            _container = container;
        }

        protected override object DoGetInstance(Type serviceType, string key) => _container.Resolve(serviceType, key);
        protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => _container.ResolveAll(serviceType);
    }
}
