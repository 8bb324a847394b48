// Stand-in for Prism (Prism.Regions): written for this project from its callers, not Prism's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    public class NavigationParameters : ParametersBase
    {
    }

    public class NavigationContext
    {
        public NavigationContext(string uri, NavigationParameters parameters)
        {
            Uri = uri;
            Parameters = parameters ?? new NavigationParameters();
        }

        public string Uri { get; }

        public NavigationParameters Parameters { get; }
    }

    /// <summary>
    /// Prism's NavigationResult also carries a bool? Result; this one has only Context and Error,
    /// so a declined confirmation reaches the callback looking like a success with Error null.
    /// </summary>
    public class NavigationResult
    {
        public NavigationResult(NavigationContext context, Exception error = null)
        {
            Context = context;
            Error = error;
        }

        public NavigationContext Context { get; }

        public Exception Error { get; }
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IConfirmNavigationRequest : INavigationAware
    {
        void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback);
    }

    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
        bool Contains(object value);
    }

    public interface IRegion
    {
        string Name { get; }
        IViewsCollection Views { get; }
        IViewsCollection ActiveViews { get; }
        void Add(object view);
        void Remove(object view);
        void RemoveAll();
        void Activate(object view);
    }

    internal class ViewsCollection : IViewsCollection
    {
        public ViewsCollection()
        {
            Items.CollectionChanged += (sender, e) => CollectionChanged?.Invoke(this, e);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();

        public bool Contains(object value) => Items.Contains(value);
        public IEnumerator<object> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Region : IRegion
    {
        private readonly ViewsCollection _views = new ViewsCollection();
        private readonly ViewsCollection _activeViews = new ViewsCollection();

        public Region(string name) => Name = name;

        public string Name { get; }

        public IViewsCollection Views => _views;
        public IViewsCollection ActiveViews => _activeViews;

        internal Func<object, object> ViewModelLookup { get; set; }

        /// <summary>
        /// Adding a view that is already present adds it again here; Prism's Region throws
        /// InvalidOperationException instead.
        /// </summary>
        public void Add(object view) => _views.Items.Add(view);

        public void Remove(object view)
        {
            // A view not in the region is ignored here, whereas Prism's Region.Remove throws
            // ArgumentException.
            if (!_views.Contains(view))
            {
                return;
            }
            object viewModel = ViewModelLookup != null ? ViewModelLookup(view) : RegionManager.GetDataContext(view);
            if (viewModel is INavigationAware aware)
            {
                aware.OnNavigatedFrom(new NavigationContext(null, new NavigationParameters()));
            }
            _activeViews.Items.Remove(view);
            _views.Items.Remove(view);
        }

        public void RemoveAll()
        {
            foreach (object view in _views.Items.ToList())
            {
                Remove(view);
            }
        }

        /// <summary>
        /// In Prism, Activate throws ArgumentException for a view not in the region, and a plain
        /// Region can have several active views; this stub adds the view and always leaves it as
        /// the only active one.
        /// </summary>
        public void Activate(object view)
        {
            if (!_views.Contains(view))
            {
                Add(view);
            }
            foreach (object other in _activeViews.Items.Where(v => !Equals(v, view)).ToList())
            {
                _activeViews.Items.Remove(other);
            }
            if (!_activeViews.Contains(view))
            {
                _activeViews.Items.Add(view);
            }
        }
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }
        void Add(IRegion region);
    }

    internal class RegionCollection : IRegionCollection
    {
        private readonly List<IRegion> _regions = new List<IRegion>();
        private readonly Func<object, object> _viewModelLookup;

        public RegionCollection(Func<object, object> viewModelLookup) => _viewModelLookup = viewModelLookup;

        public IRegion this[string regionName]
        {
            get
            {
                lock (_regions)
                {
                    // An unknown name creates and registers an empty region here; Prism's region
                    // collection throws KeyNotFoundException for a name that was never registered.
                    IRegion region = _regions.FirstOrDefault(r => r.Name == regionName);
                    if (region == null)
                    {
                        region = new Region(regionName);
                        Add(region);
                    }
                    return region;
                }
            }
        }

        public void Add(IRegion region)
        {
            lock (_regions)
            {
                if (region is Region concrete && concrete.ViewModelLookup == null)
                {
                    concrete.ViewModelLookup = _viewModelLookup;
                }
                _regions.Add(region);
            }
        }

        public IEnumerator<IRegion> GetEnumerator()
        {
            lock (_regions)
            {
                return _regions.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
        void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
    }

    public class RegionManager : IRegionManager
    {
        private readonly IContainerProvider _container;
        private readonly ConditionalWeakTable<object, object> _viewModels = new ConditionalWeakTable<object, object>();

        public RegionManager(IContainerProvider container)
        {
            _container = container;
            Regions = new RegionCollection(GetViewModel);
        }

        public IRegionCollection Regions { get; }

        private object GetViewModel(object view)
        {
            if (view == null)
            {
                return null;
            }
            return _viewModels.TryGetValue(view, out object viewModel) ? viewModel : GetDataContext(view);
        }

        internal static object GetDataContext(object view) => view?.GetType().GetProperty("DataContext")?.GetValue(view);

        public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            NavigationContext context = new NavigationContext(source, navigationParameters ?? new NavigationParameters());
            Run(context, navigationCallback, () =>
            {
                IRegion region = Regions[regionName];
                object target = FindExistingView(region, source, context) ?? CreateView(source);
                object current = region.ActiveViews.FirstOrDefault();
                if (current == null || Equals(current, target))
                {
                    return Complete(region, target, null, context);
                }
                if (GetViewModel(current) is IConfirmNavigationRequest confirm)
                {
                    confirm.ConfirmNavigationRequest(context, ok =>
                        Run(context, navigationCallback, () => ok ? Complete(region, target, current, context) : false));
                    return null;
                }
                return Complete(region, target, current, context);
            });
        }

        private static void Run(NavigationContext context, Action<NavigationResult> callback, Func<bool?> step)
        {
            bool? result;
            try
            {
                result = step();
            }
            catch (Exception ex)
            {
                if (callback == null)
                {
                    throw;
                }
                callback(new NavigationResult(context, ex));
                return;
            }
            if (result.HasValue)
            {
                callback?.Invoke(new NavigationResult(context));
            }
        }

        /// <summary>
        /// Only views whose view model implements INavigationAware and accepts the context are
        /// reused; Prism also reuses a view of matching name with no INavigationAware view or view
        /// model, so here such a view is created anew each time.
        /// </summary>
        private object FindExistingView(IRegion region, string source, NavigationContext context)
        {
            return region.Views.FirstOrDefault(view => view.GetType().Name == source
                && GetViewModel(view) is INavigationAware aware
                && aware.IsNavigationTarget(context));
        }

        private object CreateView(string source)
        {
            object view = _container.Resolve(typeof(object), source);
            if (view == null || view.GetType() == typeof(object))
            {
                throw new InvalidOperationException("No view is registered for navigation as '" + source + "'.");
            }
            Type viewModelType = ViewModelLocationProvider.GetViewModelType(view.GetType());
            if (viewModelType != null)
            {
                object viewModel = _container.Resolve(viewModelType);
                view.GetType().GetProperty("DataContext")?.SetValue(view, viewModel);
                _viewModels.AddOrUpdate(view, viewModel);
            }
            return view;
        }

        private bool? Complete(IRegion region, object target, object current, NavigationContext context)
        {
            if (current != null && GetViewModel(current) is INavigationAware leaving)
            {
                leaving.OnNavigatedFrom(context);
            }
            if (!region.Views.Contains(target))
            {
                region.Add(target);
            }
            region.Activate(target);
            if (GetViewModel(target) is INavigationAware arriving)
            {
                arriving.OnNavigatedTo(context);
            }
            return true;
        }
    }
}
