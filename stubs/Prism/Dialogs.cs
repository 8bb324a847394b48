// Stand-in for Prism (Prism.Services.Dialogs): written for this project from its callers, not Prism's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs
{
    /// <summary>
    /// Only four of Prism's values are declared here, with Prism's numbers; Prism also has Abort,
    /// Retry, Ignore and Yes.
    /// </summary>
    public enum ButtonResult
    {
        Cancel = 2,
        No = 7,
        None = 0,
        OK = 1
    }

    public interface IDialogParameters
    {
        void Add(string key, object value);
        bool ContainsKey(string key);
        T GetValue<T>(string key);
        bool TryGetValue<T>(string key, out T value);
    }

    public class DialogParameters : ParametersBase, IDialogParameters
    {
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }
        IDialogParameters Parameters { get; }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult()
            : this(ButtonResult.None)
        {
        }

        public DialogResult(ButtonResult result)
            : this(result, null)
        {
        }

        public DialogResult(ButtonResult result, IDialogParameters parameters)
        {
            Result = result;
            Parameters = parameters ?? new DialogParameters();
        }

        public ButtonResult Result { get; }

        public IDialogParameters Parameters { get; }
    }

    public interface IDialogAware
    {
        bool CanCloseDialog();
        void OnDialogClosed();
        void OnDialogOpened(IDialogParameters parameters);
        string Title { get; }
        event Action<IDialogResult> RequestClose;
    }

    public interface IDialogWindow
    {
        object Content { get; set; }
        object DataContext { get; set; }
        IDialogResult Result { get; set; }
        void Show();
        bool? ShowDialog();
        void Close();
        event EventHandler Closed;
    }

    public interface IDialogService
    {
        void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback);
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    public class DialogService : IDialogService
    {
        private readonly IContainerExtension _containerExtension;

        public DialogService(IContainerExtension containerExtension)
        {
            _containerExtension = containerExtension;
        }

        public void Show(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            ShowCore(name, parameters, callback, false);
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            ShowCore(name, parameters, callback, true);
        }

        private void ShowCore(string name, IDialogParameters parameters, Action<IDialogResult> callback, bool modal)
        {
            object view = _containerExtension.Resolve(typeof(object), name);
            Type viewModelType = ViewModelLocationProvider.GetViewModelType(view.GetType());
            object resolved = viewModelType == null ? null : _containerExtension.Resolve(viewModelType);
            if (!(resolved is IDialogAware viewModel))
            {
                throw new InvalidOperationException("The view model of dialog '" + name + "' must implement IDialogAware.");
            }
            viewModel.OnDialogOpened(parameters ?? new DialogParameters());

            IDialogWindow window = _containerExtension.Resolve<IDialogWindow>();
            window.Content = view;
            window.DataContext = viewModel;

            Action<IDialogResult> requestClose = r =>
            {
                // In this stub CanCloseDialog is asked only on RequestClose. Prism also asks it
                // when the window itself is closing and cancels that close.
                if (viewModel.CanCloseDialog())
                {
                    window.Result = r;
                    window.Close();
                }
            };
            EventHandler closed = null;
            closed = (sender, e) =>
            {
                // Content and DataContext stay set on the window after closing; Prism clears both
                // after invoking the callback.
                window.Closed -= closed;
                viewModel.RequestClose -= requestClose;
                viewModel.OnDialogClosed();
                callback?.Invoke(window.Result ?? new DialogResult());
            };
            viewModel.RequestClose += requestClose;
            window.Closed += closed;

            if (modal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }
        }
    }
}
