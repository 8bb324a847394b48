// Stand-in for Prism (Prism.Mvvm): written for this project from its callers, not Prism's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public static class ViewModelLocationProvider
    {
        private static readonly Dictionary<string, Type> _viewModels = new Dictionary<string, Type>();

        public static void Register(string viewTypeName, Type viewModelType)
        {
            lock (_viewModels)
            {
                _viewModels[viewTypeName] = viewModelType;
            }
        }

        /// <summary>
        /// Only registered views, keyed by full type name, are found; Prism also falls back to a
        /// naming convention, but here an unregistered view gives null.
        /// </summary>
        public static Type GetViewModelType(Type viewType)
        {
            lock (_viewModels)
            {
                return _viewModels.TryGetValue(viewType.ToString(), out Type viewModelType) ? viewModelType : null;
            }
        }
    }
}
